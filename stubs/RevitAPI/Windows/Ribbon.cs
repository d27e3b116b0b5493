// Stands in for the host's UI framework ribbon (Autodesk.Windows): only what add-ins set on a button.
namespace Autodesk.Windows;

public partial class RibbonItem
{
    public string? Id { get; set; }
    public string? Text { get; set; }
    public object? ToolTip { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool IsVisible { get; set; } = true;
}

public partial class RibbonButton : RibbonItem
{
    public bool ShowText { get; set; } = true;
    public bool ShowImage { get; set; } = true;
}

public partial class RibbonToolTip
{
    public string? Title { get; set; }
    public object? Content { get; set; }
    public object? ExpandedContent { get; set; }
    public Uri? ExpandedVideo { get; set; }
    private object? _expandedImage; // untyped so the type loads without the UI framework
    public System.Windows.Media.ImageSource? ExpandedImage { get => (System.Windows.Media.ImageSource?)_expandedImage; set => _expandedImage = value; }
}
