/*
 * Shows the copy-with-offset dialog repeatedly, letting the user pick supported elements between
 * showings. It then copies the selection using the chosen offset, direction and count, and reports
 * the outcome. The selected-element count shown in the dialog comes from the model before the
 * first showing and after every pick.
 */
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
    public class CopyOffsetCommand : TelemetryExternalCommand
    {
        protected override void ExecuteCore()
        {
            CopyOffset_Model model = new CopyOffset_Model(Document, UiDocument, UiApplication);
            CopyOffset_ViewModel viewModel = new CopyOffset_ViewModel(model);
            // Seeds the count before the first showing so the dialog opens with the model's
            // current figure.
            viewModel.RefreshSelectionInfo(model.GetSupportedSelectedElementCount());

            while (true)
            {
                CopyOffset_View view = new CopyOffset_View(viewModel);
                void OnCloseRequested(object? _, EventArgs __) => view.Close();
                viewModel.CloseRequest += OnCloseRequested;
                view.ShowDialog();
                viewModel.CloseRequest -= OnCloseRequested;

                // The loop continues only when the dialog closed for a selection request; any
                // other close falls through to the apply check.
                if (!viewModel.TryTakeSelectionRequest())
                    break;

                bool selectionSucceeded = model.TryPickSupportedElements(out string failureMessage);
                // The count is refreshed even when picking fails, so the dialog always reflects
                // the model; a failure with a blank message shows no notification.
                viewModel.RefreshSelectionInfo(model.GetSupportedSelectedElementCount());

                if (!selectionSucceeded && !string.IsNullOrWhiteSpace(failureMessage))
                    NotificationManager.Show("Копирование с отступом", failureMessage, NotificationType.None);
            }

            if (!viewModel.IsApplyRequested)
            {
                TelemetryScope?.SetResult(Result.Cancelled);
                return;
            }

            CopyOffsetResult result = model.ExecuteCopyOffset(viewModel.OffsetValueMm, viewModel.DirectionValue, viewModel.CopyCount);

            string title = result.IsSuccess ? "Копирование с отступом" : "Ошибка";
            NotificationType notificationType = result.IsSuccess ? NotificationType.Success : NotificationType.Error;

            // Only a failed result changes telemetry; a success leaves the default result.
            if (!result.IsSuccess)
                TelemetryScope?.SetResult(Result.Failed);

            NotificationManager.Show(
                title,
                result.Message,
                notificationType);
        }
    }
}
