/*
 * Removes the cap instances tied to the cable trays the user picks, and switches off the cap
 * parameter on those trays and their fittings. Picked elements are split into prefixed trays and
 * fittings. Each cap instance in the model is matched to a tray by comparing its tray-id parameter
 * with the tray's id as text. TrsManager then resets the parameter and removes the matched caps,
 * and a failure in either ends the command as Failed.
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
    /// Manual transaction mode means Revit opens no transaction for this command, so every model
    /// change goes through the TrsManager calls below.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class DeleteCapCommand : TelemetryExternalCommandBase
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
                // Pressing Esc during the pick throws OperationCanceledException, which ends the
                // command as Cancelled with no message.
                references = uiSelection.PickObjects(ObjectType.Element, cableTrayTypeAndFittingBimFilter, "Выберите трассу (лотки)");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            if (references == null)
            {
                NotificationManager.Show("Крышки", "Лотки не выбраны.", NotificationType.Warning);
                return Result.Cancelled;
            }

            List<Element> selectedCableTrays = new List<Element>();
            List<Element> selectedCableTrayFittings = new List<Element>();

            // The loop sorts the picked elements itself by class and category, keeping only trays
            // and cable tray fittings and ignoring anything else.
            foreach (Reference reference in references)
            {
                Element element = uiDoc.Document.GetElement(reference);
                if (element is CableTray)
                {
                    // Trays without the prefix are dropped entirely: they neither lose caps nor
                    // have their parameter reset.
                    if (element.Name.Contains(StaticAppSettings.SYNONIX_PREFICS))
                        selectedCableTrays.Add(element);
                }
                else if (element is FamilyInstance && element.Category.Id.Value == (int)BuiltInCategory.OST_CableTrayFitting)
                {
                    // Fittings are kept only for the parameter reset, because caps are matched to
                    // trays alone.
                    selectedCableTrayFittings.Add(element);
                }
            }

            //Все крышки в модели
            List<Element> capsInModel = new FilteredElementCollector(rDoc)
                .OfCategory(BuiltInCategory.OST_SpecialityEquipment)
                .WhereElementIsNotElementType()
                .Where(el => el is FamilyInstance fs && fs.Symbol.FamilyName == StaticAppSettings.CABLE_TRAY_CAP_NAME)
                .ToList();


            List<ElementId> ctCAPsToDelete = new List<ElementId>();
            foreach (CableTray cableTray in selectedCableTrays)
            {
                string cableTrayId = cableTray.Id.ToString();

                // Every tray is compared with every collected cap, so the work grows as trays
                // times caps. A cap is taken when its tray-id parameter exists and its string
                // equals the text form of this tray's id.
                foreach (Element el in capsInModel)
                {
                    Parameter par = el.LookupParameter(StaticAppSettings.SYNONIX_ID_CableTray);
                    if (par != null && par.AsString() == cableTrayId)
                    {
                        ctCAPsToDelete.Add(el.Id);
                    }
                }
            }

            // Distinct keeps each cap id once, so the count reported below matches the ids handed
            // to RemoveElementsTrs.
            ctCAPsToDelete = ctCAPsToDelete.Distinct().ToList();

            //выключить крышки trs
            IEnumerable<Element> eCableTrays = selectedCableTrays.Concat(selectedCableTrayFittings);

            // выключение параметров крышек
            TrsManager trsMan = new TrsManager(rDoc);
            List<string> parameterNames = new List<string>() { StaticAppSettings.CABLE_TRAY_PARAM_CAP_NAME };
            try
            {
                // The reset runs first, so if it throws, no cap is removed.
                trsMan.ResetBoolParamersTrs(eCableTrays, parameterNames, "Выключение параметра крышки");
                //удаляем крышки
                trsMan.RemoveElementsTrs(ctCAPsToDelete, "Удаление элементов - 'Крышка'");
            }
            catch (Exception ex)
            {
                NotificationManager.Show("Крышки", ex.Message, NotificationType.Error);
                return Result.Failed;
            }

            // The count shown is the number of ids passed for removal, not a figure returned by
            // TrsManager.
            if (ctCAPsToDelete.Count > 0)
            {
                NotificationManager.Show("Крышки", $"Удалено крышек: {ctCAPsToDelete.Count}.");
            }
            else
            {
                NotificationManager.Show("Крышки", "На выбранной трассе крышки не найдены.", NotificationType.Warning);
            }

            return Result.Succeeded;
        }
    }
}
