using System.Windows;

namespace BrivoVex.Views.Windows;

/// <summary>
/// Interaction logic for CreateSimilarTrayWindow.xaml
/// </summary>
public partial class CreateSimilarTrayWindow : CommonAppWindow
{
    /// <summary>
    /// The XAML root must stay CommonAppWindow, matching this base class.
    /// </summary>
    public CreateSimilarTrayWindow()
    {
        InitializeComponent();
    }
}
