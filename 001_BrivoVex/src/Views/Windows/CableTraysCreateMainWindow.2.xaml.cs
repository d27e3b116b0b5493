using System.Windows;
using BrivoVex.ViewModels;

namespace BrivoVex.Views.Windows;

/// <summary>
/// Interaction logic for CableTraysCreateMainWindow.xaml
/// </summary>
public partial class CableTraysCreateMainWindow
{
    public CableTraysCreateMainWindow()
    {
        Loaded += OnLoaded;
        
        InitializeComponent();
    }

    /// <summary>
    /// DataContext is read only once, at Loaded, so it must already be a CableTraysCreateMainVM by
    /// then; the view model then decides how closing proceeds.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
    {
        CableTraysCreateMainVM? dataContext = DataContext as CableTraysCreateMainVM;
        Closing += dataContext.OnWindowClosing;
    }
}
