/*
 * Runs tray element placement as a Revit command built around a loop that reopens a modal dialog.
 * One model and one view model live for the whole command, and each pass shows a new view. After
 * the dialog closes, the flags the view model recorded decide the next step. A tray pick or a
 * filter reset reloads data and reopens the dialog. A placement request goes to the model, and its
 * result is shown as a notification. Success ends the command, while a cancelled or failed
 * placement reopens the dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using BrivoVex.Features.TrayElementPlacement.Models;
using BrivoVex.Features.TrayElementPlacement.ViewModels;
using BrivoVex.Features.TrayElementPlacement.Views;
using EvleTra.Telemetry;

using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System;
using System.Windows;

namespace BrivoVex.Features.TrayElementPlacement.Commands;

/// <summary>
/// Manual mode leaves transactions to the command's own code, and the mount strategy opens its own.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class PlaceTrayElementCommand : TelemetryExternalCommand
{
    protected override void ExecuteCore()
    {
        var model = new PlaceTrayElement_Model(Document, UiDocument, UiApplication);
        var viewModel = new PlaceTrayElement_ViewModel(model);
        var hadError = false;

        while (true)
        {
            viewModel.ResetRequestState();
            // A new view is built on every pass because a closed WPF window cannot be shown again.
            var view = new PlaceTrayElement_View(viewModel);
            BindToRevitWindow(UiApplication, view);

            // The view model outlives each view, so the handler is removed after ShowDialog
            // returns and never closes a window that is already gone.
            EventHandler closeHandler = (_, _) => view.Close();
            viewModel.CloseRequest += closeHandler;

            view.ShowDialog();
            viewModel.CloseRequest -= closeHandler;

            if (viewModel.IsTraySelectionRequested)
            {
                // False means nothing was picked, so the catalog stays as it was and only the
                // selection info is refreshed.
                if (model.SelectCableTrays())
                {
                    viewModel.ReloadCatalog();
                }
                else
                {
                    viewModel.RefreshSelectionInfo();
                }

                continue;
            }

            if (viewModel.IsTrayFilterResetRequested)
            {
                model.ResetTrayFilter();
                viewModel.ReloadCatalog();
                viewModel.RefreshSelectionInfo();
                continue;
            }

            // Closing without a place request ends the command as Failed if an earlier placement
            // in this run failed, otherwise as Cancelled.
            if (!viewModel.IsPlaceRequested || viewModel.PendingRequest == null)
            {
                TelemetryScope?.SetResult(hadError ? Result.Failed : Result.Cancelled);
                break;
            }

            var executionResult = model.PlaceCatalogItem(viewModel.PendingRequest);
            // A cancelled placement shows only an info message, does not set hadError, and reopens
            // the dialog.
            if (executionResult.Status == TrayPlacementExecutionStatus.Cancelled)
            {
                NotificationManager.Show(
                    "Установка элемента",
                    executionResult.Message,
                    NotificationType.Info);
                viewModel.RefreshSelectionInfo();
                continue;
            }

            var notificationType = executionResult.Status == TrayPlacementExecutionStatus.Succeeded
                ? NotificationType.Success
                : NotificationType.Error;
            NotificationManager.Show(
                "Установка элемента",
                executionResult.Message,
                notificationType);

            if (executionResult.Status == TrayPlacementExecutionStatus.Succeeded)
            {
                break;
            }

            // Failure is remembered, so closing the dialog later reports Failed even if no further
            // attempt is made.
            hadError = true;
            viewModel.RefreshSelectionInfo();
        }
    }

    /// <summary>
    /// Makes the dialog owned by Revit's main window so it stays above it. When the handle maps to
    /// a WPF root Window, that window becomes the Owner. Otherwise the raw handle is set as native
    /// owner, and a zero handle leaves the dialog unowned.
    /// </summary>
    private static void BindToRevitWindow(Autodesk.Revit.UI.UIApplication uiApplication, Window view)
    {
        if (uiApplication == null || view == null)
        {
            return;
        }

        var mainWindowHandle = uiApplication.MainWindowHandle;
        if (mainWindowHandle != System.IntPtr.Zero)
        {
            var parentWindow = System.Windows.Interop.HwndSource.FromHwnd(mainWindowHandle)?.RootVisual as Window;
            if (parentWindow != null)
            {
                view.Owner = parentWindow;
                return;
            }
        }

        var helper = new System.Windows.Interop.WindowInteropHelper(view);
        helper.Owner = mainWindowHandle;
    }
}
