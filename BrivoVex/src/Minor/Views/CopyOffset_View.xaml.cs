/*
 * Code-behind for a window whose bindings come from the offset-copy view model passed to its
 * constructor.
 */
using BrivoVex.Views.Windows;

namespace BrivoVex.Minor.Views;

public sealed partial class CopyOffset_View : CommonAppWindow
{
    public CopyOffset_View(ViewModels.CopyOffset_ViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
