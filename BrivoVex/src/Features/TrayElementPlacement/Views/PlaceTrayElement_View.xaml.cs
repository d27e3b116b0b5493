/*
 * Code-behind for a window that places tray elements: it binds a supplied view model as the data
 * context and closes when Escape is pressed.
 */
using BrivoVex.Features.TrayElementPlacement.ViewModels;
using BrivoVex.Views.Windows;

using System.Windows;
using System.Windows.Input;

namespace BrivoVex.Features.TrayElementPlacement.Views
{
    public sealed partial class PlaceTrayElement_View : CommonAppWindow
    {
        internal PlaceTrayElement_View(PlaceTrayElement_ViewModel viewModel)
        {
            InitializeComponent();

            DataContext = viewModel;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Base handling runs first, then Escape closes the window.
            base.OnKeyDown(e);
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
