/*
 * Opens the mount window for the active Revit document and keeps at most one instance alive at a
 * time. A repeat call on a loaded window brings it forward and refreshes its view model with tray
 * types from the current selection and the requested location. Otherwise the call builds app
 * state, a view model, tray types and an owned window. The external event and its handler are
 * created once and reused by every window built later.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrivoVex.Core;
using BrivoVex.Services;
using BrivoVex.Settings;
using BrivoVex.ViewModels;
using BrivoVex.Views.Windows;
using EvleTra.Utils.Services;
using System.Linq;
using System.Windows;


namespace BrivoVex.Views.Managers
{
    internal static class MountUIManager
    {
        #region Точка входа
        /// <summary>
        /// Static state shared across calls; _window is set to null when the window closes, which
        /// is what sends the next call down the rebuild path.
        /// </summary>
        private static MountsWindow? _window;
        private static UnifiedMountVM? _viewModel;
        private static ExternalEvent? _externalEvent;
        private static MountExternalEventHandler? _handler;

        public static void Show(
            ExternalCommandData commandData,
            MountLocation initialLocation = MountLocation.Ceiling
            )
        {
            UIApplication uiApp = commandData.Application;
            Document revitDoc = uiApp.ActiveUIDocument.Document;

            var selection = uiApp.ActiveUIDocument.Selection;
            var trayCollector = new CableTraySelectionService(revitDoc, selection);

            var trayInfoService = new TraySelectionInfoService(revitDoc);

            // Сценарий 1: Окно уже открыто
            if (_window is not null && _window.IsLoaded)
            {
                _window.Show();
                _window.Activate();
                if (_viewModel is not null)
                {
                    // Re-reads trays from the current Revit selection so the reopened window shows
                    // what is selected now rather than at first opening.
                    var selectedTrays = trayCollector.Collect(string.Empty, false, false);

                    var foundInfo = trayInfoService.Collect(selectedTrays);

                    _viewModel.UpdateTrayTypes(foundInfo.Articles.ToList());
                    _viewModel.SelectedMountLocation = initialLocation;
                }
                return;
            }

            // Created only on the first call; later windows get the same event and handler, even
            // after earlier windows were closed.
            if (_externalEvent is null)
            {
                _handler = new();
                _externalEvent = ExternalEvent.Create(_handler);
            }

            var appState = new InitAppStateMount(
                revitDoc,
                StaticAppSettings.MOUNT_FAMILY_NAME_STR_PART
                );

            _viewModel = new UnifiedMountVM(
                initialLocation,
                appState,
                _externalEvent,
                _handler,
                revitDoc
                );

            var initialTrays = trayCollector.Collect(string.Empty, false, false);
            var initialTrayInfo = trayInfoService.Collect(initialTrays);

            _viewModel.UpdateTrayTypes(initialTrayInfo.Articles.ToList());

            var revitWindowService = new GetRevitWindowService(commandData);
            var revitWindow = revitWindowService.Get();

            // Owning the window to Revit's main window lets it open centered over Revit.
            _window = new MountsWindow()
            {
                DataContext = _viewModel,
                Owner = revitWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            _viewModel.AssociatedWindow = _window;

            // Only the window reference is cleared, so the view model stays in its field until the
            // next call replaces it.
            _window.Closed += (s, e) => _window = null;
            _window.Show();
        }
        #endregion
    }
}
