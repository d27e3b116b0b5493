/*
 * Shows the value transfer dialog once; no work happens here after it closes, and telemetry is set
 * to Cancelled only when apply was not requested, otherwise left unchanged.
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
    public class TransferValueCommand : TelemetryExternalCommand
    {
        protected override void ExecuteCore()
        {
            TransferValue_Model model = new TransferValue_Model(Document, UiDocument, UiApplication);
            TransferValue_ViewModel viewModel = new TransferValue_ViewModel(model);

            TransferValue_View view = new TransferValue_View(viewModel);

            viewModel.CloseRequest += (_, _) => view.Close();
            view.ShowDialog();

            if (!viewModel.IsApplyRequested)
                TelemetryScope?.SetResult(Result.Cancelled);
        }
    }
}
