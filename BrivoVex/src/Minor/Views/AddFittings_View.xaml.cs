/*
 * Code-behind for a window that shows the fittings view model it is given and closes when Escape
 * is pressed.
 */
using BrivoVex.Views.Windows;
using System.Windows.Input;

namespace BrivoVex.Minor.Views;

public sealed partial class AddFittings_View : CommonAppWindow
{
    public AddFittings_View(ViewModels.AddFittings_ViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The base handler runs first, so Escape closes the window even after other handling of
        // the key.
        if (e.Key == Key.Escape)
            Close();
    }
}
