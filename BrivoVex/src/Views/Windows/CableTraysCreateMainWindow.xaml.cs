/*
 * Window that subscribes its view model's OnWindowClosing to the Closing event once it has loaded.
 */
using BrivoVex.ViewModels;
using System.Windows;

namespace BrivoVex.Views.Windows;

public partial class CableTraysCreateMainWindow : CommonAppWindow {
    public CableTraysCreateMainWindow() {
        Loaded += OnLoaded;

        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs routedEventArgs) {
        // DataContext is read only at load, so it must be set before then.
        var viewModel = DataContext as CableTraysCreateMainVM;
        Closing += viewModel.OnWindowClosing;
    }
}
