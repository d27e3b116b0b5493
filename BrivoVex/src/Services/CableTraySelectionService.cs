/*
 * Gathers the SYNONIX cable trays a command should work on. It takes them from the current Revit
 * selection or, when that is empty or manual picking is forced, asks the user to pick elements.
 * Either way, results are limited to CableTray elements whose name contains SYNONIX_PREFICS.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;
using BrivoVex.Infrastructure.Filters;
using BrivoVex.Settings;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.Services
{
    internal sealed class CableTraySelectionService
    {
        private readonly Document _document;
        private readonly Selection _selection;

        public CableTraySelectionService(Document document, Selection selection)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _selection = selection ?? throw new ArgumentNullException(nameof(selection));
        }

        public IList<CableTray> Collect(string prompt, bool forceManualSelection = false, bool promptIfNoSelection = true)
        {
            var selectedIds = _selection.GetElementIds() ?? new List<ElementId>();
            var result = new List<CableTray>();

            // forceManualSelection ignores the current selection entirely and goes straight to
            // picking.
            if (!forceManualSelection && selectedIds.Count > 0)
            {
                result.AddRange(selectedIds
                    .Select(id => _document.GetElement(id))
                    .OfType<CableTray>()
                    .Where(IsSupportedCableTray));

                // A selection with no SYNONIX trays does not fall back to picking; it returns
                // empty.
                if (result.Count > 0)
                    return result;

                // promptIfNoSelection also controls this error notification, so with false the
                // empty result comes back silently.
                if (promptIfNoSelection)
                    NotificationManager.Show("Выбор лотков", "Выбранные элементы не являются лотками SYNONIX.", NotificationType.Error);

                return result;
            }

            // With nothing selected and prompting turned off, the user is never asked to pick.
            if (!promptIfNoSelection)
                return new List<CableTray>();

            try
            {
                var references = _selection.PickObjects(
                    ObjectType.Element,
                    new CableTrayTypeBimFilter(),
                    prompt);

                // Picked elements go through the same type and name check as selected ones.
                result.AddRange(references
                    .Select(reference => _document.GetElement(reference.ElementId))
                    .OfType<CableTray>()
                    .Where(IsSupportedCableTray));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }

            // If the user cancels picking, the cancellation exception is caught and the list
            // collected so far, which is empty, is returned.
            return result;
        }

        private static bool IsSupportedCableTray(CableTray tray)
        {
            // The name match uses the current culture and is case-sensitive; a null tray is
            // rejected.
            return tray is not null
                && tray.Name.IndexOf(StaticAppSettings.SYNONIX_PREFICS, StringComparison.CurrentCulture) >= 0;
        }
    }
}
