using BrivoVex.Minor.ViewModels;
using BrivoVex.Views.Windows;

namespace BrivoVex.Minor.Views
{
    public sealed partial class CopyOffset_View : CommonAppWindow
    {
        
        public CopyOffset_View(CopyOffset_ViewModel viewModel)
        {
            // The view model is assigned before the XAML loads, so bindings resolve while
            // InitializeComponent runs.
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
