/*
 * Shows the feedback dialog once and, unless the view-model reports a successful action, sets
 * telemetry to Failed when it has errors and Cancelled otherwise.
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
    public class FeedBackCommand : TelemetryExternalCommand
    {
        protected override void ExecuteCore()
        {
            FeedBack_Model model = new FeedBack_Model(Document, UiDocument, UiApplication);
            FeedBack_ViewModel viewModel = new FeedBack_ViewModel(model);
            FeedBack_View view = new FeedBack_View(viewModel);

            // A lambda without unsubscription is enough here because the view is shown only once.
            viewModel.CloseRequest += (_, _) => view.Close();
            view.ShowDialog();

            if (viewModel.HasSuccessfulAction)
                return;

            TelemetryScope?.SetResult(viewModel.HasErrors ? Result.Failed : Result.Cancelled);
        }
    }
}
