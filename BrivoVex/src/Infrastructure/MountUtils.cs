/*
 * Helpers for placing mount families on cable trays: they compute and apply rotations about
 * vertical or horizontal axes through an element's insertion point, and resolve which family type
 * of a chosen mount family fits a given tray. The type is found by building its name from two
 * parameters of the tray type, then checking the type's compatibility code against the tray
 * series; each failure throws with a message describing the problem.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;

using BrivoVex.Models;
using BrivoVex.Settings;

using System;
using System.Linq;

namespace BrivoVex.Infrastructure
{
    internal class MountUtils
    {
        internal static double GetMountRotateAngle(XYZ direction, bool isRotate = false)
        {
            // The angle from the direction to the X axis, measured in the horizontal plane around
            // Z, lies in [0, 2π). For dir_angle π/2 the result is 3π/2, or π/2 when isRotate is
            // set; the two options always differ by half a turn.
            double dir_angle = direction.AngleOnPlaneTo(XYZ.BasisX, XYZ.BasisZ);

            //Получить угол доворота
            return !isRotate ? (Math.PI * 2 - dir_angle) : (Math.PI - dir_angle);
        }

        internal static void RotateVerticalMount(Element element)
        {
            // The element must have a point location, otherwise the cast fails. The axis runs
            // parallel to Y through that point, and the turn is three quarters (3π/2).
            XYZ locationPoint = ((LocationPoint)element.Location).Point;
            Line axis = Line.CreateBound(locationPoint, locationPoint + XYZ.BasisY);
            element.Location.Rotate(axis, Math.PI / 2 * 3);
        }

        internal static void RotateMount(Element element, double rotateAngle)
        {
            // Same as above but about a vertical axis, so the element turns in plan by rotateAngle
            // radians.
            XYZ locationPoint = ((LocationPoint)element.Location).Point;
            Line axis = Line.CreateBound(locationPoint, locationPoint + XYZ.BasisZ);
            element.Location.Rotate(axis, rotateAngle);
        }

        internal static FamilySymbol GetMountSymbol(Document RDoc, MountOnRvtModel mountParams, CableTray cableTray)
        {
            // FamilyUniqueId is looked up as a unique id and must resolve to a family, not a
            // family type.
            if (RDoc.GetElement(mountParams.FamilyUniqueId) is not Family family)
            {
                throw new ArgumentException("Не удалось получить семейство креплений");
            }
            if (
                RDoc.GetElement(cableTray.GetTypeId()) is not ElementType elementType)
            {
                throw new ArgumentException("Не удалось получить тип кабельного лотка");
            }



            #region --- Вычисление названия типоразмера крепления ---

            // 1. Получаем параметр типа покрытия из типа лотка
            string coatingType = elementType.LookupParameter(StaticAppSettings.CABLE_TRAY_COATING_TYPE)?.AsString();
            if (coatingType == null)
                throw new InvalidOperationException("Нет параметра типа покрытия");
            else
            {
                // 2. Получаем параметр "SYNONIX_Марка" из типа лотка
                string tagType = elementType.LookupParameter("SYNONIX_Марка")?.AsString();
                if (tagType == null) throw new InvalidOperationException("Нет параметра марки");

                // 3. Формируем имя типоразмера крепления
                string mountTypeName = $"{tagType}_{coatingType}";

                // 4. Проверяем наличие типоразмера в семействе
                FamilySymbol mount_FS = family.GetFamilySymbolIds()
                    .Select(id => RDoc.GetElement(id) as FamilySymbol)
                    .FirstOrDefault(fs => fs != null && fs.Name.Equals(mountTypeName, StringComparison.OrdinalIgnoreCase));
                if (mount_FS == null)
                    throw new InvalidOperationException($"Типоразмер крепления \"{mountTypeName}\" не найден в семействе.");

                // A missing compatibility parameter counts as 6, which accepts all three series.
                // Example: a LESTA tray whose mount type has code 3 fails, and the message says
                // the mount fits NESTA.
                int mountAppropriateTag = (mount_FS).LookupParameter("SYNONIX_Крепление_Число")?.AsInteger() ?? 6;
                bool isMarkCorrect = tagType switch
                {
                    "ESCA" => mountAppropriateTag is 1 or 4 or 5 or 6,
                    "LESTA" => mountAppropriateTag is 2 or 4 or 6,
                    "NESTA" => mountAppropriateTag is 3 or 5 or 6,
                    _ => false
                };
                if (!isMarkCorrect)
                {
                    string tagTypeStr = mountAppropriateTag switch
                    {
                        1 => "ESCA",
                        2 => "LESTA",
                        3 => "NESTA",
                        4 => "ESCA или LESTA",
                        5 => "ESCA или NESTA",
                        6 => "ESCA, LESTA или NESTA",
                        _ => "Неизвестный тип"
                    };
                    throw new InvalidOperationException($"Выбранное крепление (код {mountAppropriateTag}) предназначено для лотков: {tagTypeStr}.\n" +
                                                         $"Оно не подходит для текущего лотка серии \"{tagType}\".");
                }

                return mount_FS;
            }
            #endregion
        }
    }
}
