using BrivoVex.Minor.ViewModels;
using BrivoVex.Views.Windows;

namespace BrivoVex.Minor.Views
{
    public sealed partial class TransferValue_View : CommonAppWindow
    {
        public TransferValue_View(TransferValue_ViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // Closing is driven by the view model through CloseRequest.
            viewModel.CloseRequest += (s, e) => Close();
        }
    }
}
