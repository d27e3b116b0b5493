/*
 * Ceiling mount strategy: the mount is rotated from the tray direction and IsLeft, and after the
 * common parameters it writes the height from the ceiling to the tray and the tray's absolute
 * elevation. IsTrayValid rejects a tray unless the mount level exists and lies above the tray, and
 * the previous-state ids also include the tray level, whose name this config writes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;
using BrivoVex.Infrastructure;
using BrivoVex.Models;
using BrivoVex.Settings;
using EvleTra;

namespace BrivoVex.Services.Strategies
{
    internal class CeilingMountStrategy : BaseMountStrategy
    {
        public override string MountSearchName => "SYNONIX_Потолок_";
        public override string FamilyFileName => "SYNONIX_Потолок_ATR-RF-01";
        public override bool OnlyVertical => false;

        public override MountCreationConfig CreateConfig(MountOnRvtModel mountParams, CableTray tray)
        {
            return new MountCreationConfig(
                (t, dir, normal, mp) => MountUtils.GetMountRotateAngle(dir, mp.IsLeft),
                MountUtils.RotateMount,
                (instance, t, mp, groupIds) =>
                {
                    // Common parameters go first, so the tray level name written last replaces the
                    // mount level name in SYNONIX_Уровень.
                    SetCommonParameters(instance, t, mp, groupIds);

                    // The direct cast throws if the id does not resolve to a Level, the case
                    // IsTrayValid reports. Example: level at 12 ft, mount offset 300 mm (about
                    // 0.984 ft), tray at 9 ft absolute gives 12 - 0.984 - 9 ≈ 2.016 ft to the
                    // ceiling.
                    var level = (Level)instance.Document.GetElement(mp.LevelOfSetMountUniqueId);

                    // находим уровень лотка и его смещение
                    var trayOffsetFromLevel = t.get_Parameter(BuiltInParameter.RBS_OFFSET_PARAM).AsDouble();

                    // находим абсолютный уровень лотка
                    var trayTrueLevel = t.ReferenceLevel.Elevation + trayOffsetFromLevel;

                    //переводим смещение крепления из мм во внутренние
                    var offsetInFeets = MeasureUnit.MmToFeet(mp.OffsetFromLevel);

                    // расчёт высоты от уровня потолка до лотка
                    var calcCeilingOffset = (level.Elevation - offsetInFeets) - trayTrueLevel;

                    // записываем рассчитанную высоту до потолка
                    TrySetParameter(instance, "Высота до потолка", calcCeilingOffset);

                    // записываем абсолютный уровень лотка
                    TrySetParameter(instance, BuiltInParameter.INSTANCE_ELEVATION_PARAM, trayTrueLevel);

                    if (instance.Document.GetElement(mp.TrayLevelUniqueId) is Level trayLevel)
                        TrySetParameter(instance, "SYNONIX_Уровень", trayLevel.Name);
                });
        }

        public override bool IsTrayValid(CableTray tray, MountOnRvtModel mountParams, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (tray.Document.GetElement(mountParams.LevelOfSetMountUniqueId) is not Level mountLevel)
            {
                errorMessage = "Уровень крепления не найден в документе.";
                return false;
            }

            var offsetFromLevel = tray.get_Parameter(BuiltInParameter.RBS_OFFSET_PARAM).AsDouble();
            var trayTrueLevel = tray.ReferenceLevel.Elevation + offsetFromLevel;

            // Equal elevations also fail, and only the level elevation is compared, not
            // mp.OffsetFromLevel: a mount level at 3.0 ft with a tray at 0 + 3.0 ft is rejected.
            if (mountLevel.Elevation <= trayTrueLevel)
            {
                errorMessage = "Потолочное крепление находится в уровне пола или ниже него!";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds the tray level id, since this config also writes that level's name.
        /// </summary>
        public override string[] GetPrevStateIds(MountOnRvtModel m)
        {
            return new[] { m.FamilyUniqueId, m.LevelOfSetMountUniqueId, m.TrayLevelUniqueId };
        }
    }
}
