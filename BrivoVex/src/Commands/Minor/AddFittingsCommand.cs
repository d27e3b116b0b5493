/*
 * Runs a modal dialog loop in which the user can pick cable trays or reset the tray filter and get
 * the window back, then loads the chosen fitting families into the project and reports the counts
 * in a notification. The model keeps the tray selection across passes, while the view-model holds
 * request flags that are cleared before each showing. The telemetry result becomes Cancelled when
 * apply was not requested or nothing was loaded, and Failed when any load error occurred.
 */
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrivoVex.Minor.Models;
using BrivoVex.Minor.ViewModels;
using BrivoVex.Minor.Views;
using EvleTra.Telemetry;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;

namespace BrivoVex.Commands.Minor
{
    [Transaction(TransactionMode.Manual)]
    public class AddFittingsCommand : TelemetryExternalCommand
    {
        protected override void ExecuteCore()
        {
            AddFittings_Model model = new AddFittings_Model(Document, UiDocument, UiApplication);
            AddFittings_ViewModel viewModel = new AddFittings_ViewModel(model);

            // A new view is built on each pass because a closed WPF window cannot be shown again;
            // the loop ends only when neither tray selection nor filter reset was requested.
            while (true)
            {
                // Clears the flags from the previous pass so a stale request cannot send control
                // back into a branch below.
                viewModel.ResetRequestState();

                AddFittings_View view = new AddFittings_View(viewModel);
                // A named local handler lets the same delegate be removed after closing, so
                // handlers bound to earlier, closed views do not pile up.
                void OnCloseRequested(object? _, EventArgs __) => view.Close();
                viewModel.CloseRequest += OnCloseRequested;

                view.ShowDialog();

                viewModel.CloseRequest -= OnCloseRequested;

                if (viewModel.IsTraySelectionRequested)
                {
                    // A successful pick rebuilds the catalog for the new trays; a failed or
                    // cancelled pick only refreshes the selection text.
                    if (model.SelectCableTrays())
                        viewModel.ReloadCatalog();
                    else
                        viewModel.RefreshSelectionInfo();

                    continue;
                }

                if (viewModel.IsTrayFilterResetRequested)
                {
                    model.ResetTrayFilter();
                    viewModel.ReloadCatalog();
                    viewModel.RefreshSelectionInfo();
                    continue;
                }

                break;
            }

            if (!viewModel.IsApplyRequested)
            {
                TelemetryScope?.SetResult(Result.Cancelled);
                return;
            }

            IReadOnlyList<AddFittingsCatalogItem> selectedFittings = viewModel.GetSelectedFittings();
            AddFittingsLoadResult loadResult = model.LoadFamiliesToProject(selectedFittings);

            (string title, string text, NotificationType notificationType) = BuildResultNotification(loadResult);

            // For example, Loaded 0, AlreadyLoaded 3 and Errors 0 leaves the telemetry result
            // unchanged.
            if (loadResult.Errors.Count > 0)
                TelemetryScope?.SetResult(Result.Failed);
            else if (loadResult.Errors.Count == 0 && loadResult.Loaded.Count == 0 && loadResult.AlreadyLoaded.Count == 0)
                TelemetryScope?.SetResult(Result.Cancelled);

            NotificationManager.Show(title, text, notificationType);
        }

        /// <summary>
        /// When all three counts are zero it returns the nothing-selected message; otherwise it
        /// joins three count lines, with type Error if any error, Success if anything loaded, else
        /// None.
        /// </summary>
        private static (string Title, string Text, NotificationType Type) BuildResultNotification(AddFittingsLoadResult loadResult)
        {
            if (loadResult.Errors.Count == 0 && loadResult.Loaded.Count == 0 && loadResult.AlreadyLoaded.Count == 0)
                return ("Добавление фитингов", "Не выбрано ни одного семейства для загрузки.", NotificationType.None);

            List<string> lines = new List<string>
            {
                $"Загружено: {loadResult.Loaded.Count}.",
                $"Уже было в проекте: {loadResult.AlreadyLoaded.Count}.",
                $"Ошибок: {loadResult.Errors.Count}."
            };

            NotificationType type = loadResult.Errors.Count > 0
                ? NotificationType.Error
                : loadResult.Loaded.Count > 0
                    ? NotificationType.Success
                    : NotificationType.None;

            return ("Добавление фитингов", string.Join(Environment.NewLine, lines), type);
        }
    }
}
