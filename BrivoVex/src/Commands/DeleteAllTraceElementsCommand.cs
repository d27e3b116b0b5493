/*
 * Lets the user pick cable trays and fittings, then gathers every element connected to the picked
 * trays. It switches off the cap and partition flags on the picked elements, deletes the gathered
 * elements and reports the result by notification. Generic model instances from the whole document
 * are passed to the connection search. Both edits go through TrsManager, and a failure in either
 * ends the command with Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BrivoVex.Core;
using BrivoVex.Infrastructure.Filters;
using BrivoVex.Models;
using BrivoVex.Settings;
using EvleTra.Telemetry;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class DeleteAllTraceElementsCommand : TelemetryExternalCommandBase
    {
        protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            Selection selection = uidoc.Selection;

            // Допустим, лоток и соединители
            ISelectionFilter filter = new CableTrayTypeAndFittingBimFilter();
            IList<Reference> references;
            try
            {
                references = selection.PickObjects(
                    ObjectType.Element,
                    filter,
                    "Выберите трассу (лотки)"
                );
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Pressing Escape during picking ends the command quietly as Cancelled, with no
                // notification.
                return Result.Cancelled;
            }
            if (references == null)
            {
                NotificationManager.Show("Трасса", "Лотки не выбраны.", NotificationType.Info);
                return Result.Cancelled;
            }

            // Разделим на лотки и соединители
            List<Element> cableTrays = new List<Element>();
            List<Element> connFittings = new List<Element>();

            foreach (Reference reference in references)
            {
                Element el = uidoc.Document.GetElement(reference);
                if (el is Autodesk.Revit.DB.Electrical.CableTray)
                {
                    // Only trays whose name contains the prefix are kept, while fittings are kept
                    // on category alone, without a name check.
                    if (el.Name.Contains(StaticAppSettings.SYNONIX_PREFICS))
                        cableTrays.Add(el);
                }
                else if (el is FamilyInstance && el.Category.Id.Value == (long)BuiltInCategory.OST_CableTrayFitting)
                {
                    connFittings.Add(el);
                }
            }

            // Every non-type generic model instance in the document, not just the selection, is
            // handed to the connection search for each tray.
            IEnumerable<Element> labelMarks = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_GenericModel)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(el => el is not null);

            // Собираем все связанные элементы
            List<ElementId> allConnectedIds = new List<ElementId>();
            // Each tray contributes its own connected set, so trays on one run can report the same
            // ids.
            foreach (Autodesk.Revit.DB.Electrical.CableTray tray in cableTrays)
            {
                allConnectedIds.AddRange(CableTray.GetAllConnectedElements(doc, tray, labelMarks));
            }

            // Убираем дубли
            allConnectedIds = allConnectedIds.Distinct().ToList();

            // Лотки + фитинги, которым сбрасываем параметры
            IEnumerable<Element> elementsToReset = cableTrays.Concat(connFittings);

            TrsManager tm = new(doc);
            // Names of the cap and partition parameters that the reset turns off on each picked
            // tray and fitting.
            var boolToResetFalse = new List<string> { StaticAppSettings.CABLE_TRAY_PARAM_CAP_NAME, StaticAppSettings.CABLE_TRAY_PARAM_PARTITION_NAME };
            // The reset runs before removal because the picked trays and fittings may themselves
            // be among the removed ids, and the reset needs them still present.
            try
            {
                // 2) Сбрасываем boolean-параметры (Крышка/Перегородка) у всех элементов
                tm.ResetBoolParamersTrs(elementsToReset, boolToResetFalse, "Выключение параметров трассы");

                // 3) Удаляем все найденные элементы
                tm.RemoveElementsTrs(allConnectedIds, "Удаление элементов");
            }
            catch (Exception ex)
            {
                NotificationManager.Show("Трасса", ex.Message, NotificationType.Error);
                return Result.Failed;
            }

            // Показать окно с результатом
            if (allConnectedIds.Count > 0)
            {
                // The count is taken after deduplication, so tray A reporting ids 1, 2, 3 and tray
                // B reporting 1, 2, 3, 4 gives 4, not 7.
                NotificationManager.Show(
                    "Трасса",
                    $"Удалено элементов трассы: {allConnectedIds.Count}.",
                    NotificationType.Success
                );
            }
            else
            {
                // Reached when the picked trays yield no connected ids, for example when no picked
                // tray matched the name prefix. The flag reset has still run on any fittings that
                // were picked.
                NotificationManager.Show(
                    "Трасса",
                    "На выбранной трассе удаляемые элементы не найдены.",
                    NotificationType.Info
                );
            }

            return Result.Succeeded;
        }
    }
}
