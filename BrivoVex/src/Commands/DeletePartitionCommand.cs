/*
 * Removes the partition instances bound to the cable trays the user picks, and clears the
 * partition parameter on those trays and their fittings. After the pick, prefixed trays and cable
 * tray fittings are kept apart. Partitions are found among the model's speciality equipment by
 * family name and linked to a tray through a parameter holding that tray's id as text. TrsManager
 * first resets the parameter on trays and fittings, then deletes the linked partitions. Any
 * exception from either call is shown to the user and returns Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;

using EvleTra.Telemetry;

using BrivoVex.Infrastructure.Filters;
using BrivoVex.Core;
using BrivoVex.Settings;

using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;

namespace BrivoVex.Commands
{
    /// <summary>
    /// With manual transaction mode, the command itself must open transactions, which TrsManager
    /// does for each of its two calls.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DeletePartitionCommand : TelemetryExternalCommandBase
    {
        protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document rDoc = uiDoc.Document;

            Selection uiSelection = uiDoc.Selection;
            IList<Reference> references;

            ISelectionFilter cableTrayTypeAndFittingBimFilter = new CableTrayTypeAndFittingBimFilter();
            //Выбераем треассы
            try
            {
                // Cancelling the pick raises OperationCanceledException, turned here into a silent
                // Cancelled result.
                references = uiSelection.PickObjects(ObjectType.Element, cableTrayTypeAndFittingBimFilter, "Выберите трассу (лотки)");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            if (references == null)
            {
                NotificationManager.Show("Перегородки", "Лотки не выбраны.", NotificationType.Warning);
                return Result.Cancelled;
            }

            List<Element> selectedCableTrays = new List<Element>();
            List<Element> selectedCableTrayFittings = new List<Element>();

            // Picked elements are sorted by their own class and category; elements that are
            // neither trays nor cable tray fittings are skipped.
            foreach (Reference reference in references)
            {
                Element element = uiDoc.Document.GetElement(reference);
                if (element is CableTray)
                {
                    // A tray whose name lacks the prefix is ignored completely, so its partitions
                    // stay and its parameter is untouched.
                    if (element.Name.Contains(StaticAppSettings.SYNONIX_PREFICS))
                        selectedCableTrays.Add(element);
                }
                else if (element is FamilyInstance && element.Category.Id.Value == (int)BuiltInCategory.OST_CableTrayFitting)
                {
                    // Fittings only take part in the parameter reset; no partition is linked to a
                    // fitting.
                    selectedCableTrayFittings.Add(element);
                }
            }

            //Все перегородки в модели
            List<Element> collectorCableTrayPartition = new FilteredElementCollector(rDoc)
                .OfCategory(BuiltInCategory.OST_SpecialityEquipment)
                .WhereElementIsNotElementType()
                .Where(el => el is FamilyInstance fs && fs.Symbol.FamilyName == StaticAppSettings.CABLE_TRAY_PARTITION_NAME)
                .ToList();


            List<ElementId> ctPartsToDelete = new List<ElementId>();
            foreach (CableTray cableTray in selectedCableTrays)
            {
                string cableTrayId = cableTray.Id.ToString();

                // Each selected tray is checked against each partition, so the cost is trays times
                // partitions. A partition matches when its tray-id parameter is present and its
                // string equals this tray's id as text.
                foreach (Element el in collectorCableTrayPartition)
                {
                    Parameter par = el.LookupParameter(StaticAppSettings.SYNONIX_ID_CableTray);
                    if (par != null && par.AsString() == cableTrayId)
                    {
                        ctPartsToDelete.Add(el.Id);
                    }
                }
            }

            // Duplicate ids are removed so the reported count equals the number of ids sent for
            // deletion.
            ctPartsToDelete = ctPartsToDelete.Distinct().ToList();

            //выключить перегородки trs
            IEnumerable<Element> eCableTrays = selectedCableTrays.Concat(selectedCableTrayFittings);

            // выключение параметров перегородок
            TrsManager trsMan = new TrsManager(rDoc);
            List<string> parameterNames = new List<string>() { StaticAppSettings.CABLE_TRAY_PARAM_PARTITION_NAME };
            try
            {
                // Because the reset comes first, an exception there leaves all partitions in
                // place.
                trsMan.ResetBoolParamersTrs(eCableTrays, parameterNames, "Выключение параметра перегородки");
                //удаляем перегородки
                trsMan.RemoveElementsTrs(ctPartsToDelete, "Удаление элементов - 'перегородки'");
            }
            catch (Exception ex)
            {
                NotificationManager.Show("Перегородки", ex.Message, NotificationType.Error);
                return Result.Failed;
            }

            // The number shown counts the ids passed to RemoveElementsTrs, not a value confirmed
            // by it.
            if (ctPartsToDelete.Count > 0)
            {
                NotificationManager.Show("Перегородки", $"Удалено перегородок: {ctPartsToDelete.Count}.");
            }
            else
            {
                NotificationManager.Show("Перегородки", "На выбранной трассе перегородки не найдены.", NotificationType.Warning);
            }

            return Result.Succeeded;
        }
    }
}
