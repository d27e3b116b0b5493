/*
 * Shows the schedule export dialog once and, unless export succeeded, sets telemetry to Failed
 * when the view-model has errors and Cancelled otherwise.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrivoVex.Minor.Models;
using BrivoVex.Minor.ViewModels;
using BrivoVex.Minor.Views;
using EvleTra.Telemetry;

namespace BrivoVex.Commands.Minor
{
    [Transaction(TransactionMode.Manual)]
    public class ScheduleExportCommand : TelemetryExternalCommand
    {
        protected override void ExecuteCore()
        {
            ScheduleExport_Model model = new ScheduleExport_Model(Document, UiDocument, UiApplication);
            ScheduleExport_ViewModel viewModel = new ScheduleExport_ViewModel(model);
            ScheduleExport_View view = new ScheduleExport_View(viewModel);

            // A lambda without unsubscription is enough because this single view is shown once.
            viewModel.CloseRequest += (_, _) => view.Close();
            view.ShowDialog();

            if (viewModel.ExportSucceeded)
                return;

            TelemetryScope?.SetResult(viewModel.HasErrors ? Result.Failed : Result.Cancelled);
        }
    }
}
