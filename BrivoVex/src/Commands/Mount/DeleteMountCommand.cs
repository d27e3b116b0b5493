/*
 * Deletes the mount instances tied to cable trays the user picks. After the family state check and
 * the tray selection, it gathers generic-model instances whose family name contains both
 * configured substrings. It keeps those whose tray-id parameter lists a picked tray's id among its
 * semicolon-separated entries. The matches are de-duplicated and removed in one call, and the
 * deleted count is reported.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using EvleTra.Telemetry;
using BrivoVex.Core;
using BrivoVex.Infrastructure;
using BrivoVex.Services;
using BrivoVex.Settings;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;

namespace BrivoVex.Commands.Mount;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal class DeleteMountCommand : TelemetryExternalCommandBase
{
    protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
        var doc = uidoc.Document;

        RDocHelper rDocHelper = new RDocHelper(doc);
        // If the family state check reports an error, the command fails before asking the user for
        // anything.
        if (rDocHelper.IsOnFamilyStateErr())
            return Result.Failed;

        var selection = uidoc.Selection;

        var selectionService = new CableTraySelectionService(doc, selection);
        var selectedCableTrays = selectionService.Collect("Выберите лоток для удаления креплений");

        // A null or empty selection counts as the user backing out, so the result is Cancelled.
        if (selectedCableTrays == null || selectedCableTrays.Count == 0)
            return Result.Cancelled;

        // Mounts are collected once and filtered in memory, then reused for every selected tray.
        var allMounts = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_GenericModel)
            .WhereElementIsNotElementType()
            .Where(el =>
            {
                if (el is FamilyInstance fi)
                {
                    return fi.Symbol.FamilyName.Contains(StaticAppSettings.SYNONIX_PREFICS)
                        && fi.Symbol.FamilyName.Contains(StaticAppSettings.MOUNT_FAMILY_NAME_STR_PART);
                }
                return false;
            })
            .ToList();

        var mountsToDelete = new List<ElementId>();

        foreach (var cableTray in selectedCableTrays)
        {
            // Matching is by whole token after splitting on ';', so a parameter "123;4567" matches
            // tray 123 but not tray 12 or 456.
            string cableTrayIdStr = cableTray.Id.ToString();

            foreach (var mount in allMounts)
            {
                var param = mount.LookupParameter(StaticAppSettings.SYNONIX_ID_CableTray);
                if (param == null)
                    continue;

                // A null parameter value becomes an empty string, which splits to one empty token
                // and matches no tray.
                string idsRaw = param.AsString() ?? "";
                var ids = idsRaw.Split(';');

                if (ids.Contains(cableTrayIdStr))
                {
                    mountsToDelete.Add(mount.Id);
                }
            }
        }

        if (mountsToDelete.Count == 0)
        {
            NotificationManager.Show("Крепления", 
                "На выбранных лотках крепления не найдены.",
                NotificationType.WARNING);
            return Result.Succeeded;
        }

        // A mount listing two selected trays is added once per tray, so duplicates are removed
        // before deletion and before the count is shown.
        mountsToDelete = mountsToDelete.Distinct().ToList();

        TrsManager trsManager = new(doc);
        try
        {
            trsManager.RemoveElementsTrs(mountsToDelete, "Удаление элементов");
        }
        catch (Exception ex)
        {
		    // Any exception from the removal is shown to the user, and the command reports Failed.
		    NotificationManager.Show("Крепления", ex.Message, NotificationType.ERROR);

            return Result.Failed;
        }

        NotificationManager.Show("Крепления", 
            $"Удалено креплений: {mountsToDelete.Count}.",
            NotificationType.MESSAGE);
        return Result.Succeeded;
    }
}
