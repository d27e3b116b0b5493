// Stands in for the host's UI framework ribbon (Autodesk.Windows): only what add-ins set on a button.
namespace Autodesk.Windows;

public partial class RibbonItem
{
    public string? Id { get; set; }
    public string? Text { get; set; }
    public object? ToolTip { get; set; }
}

public partial class RibbonButton : RibbonItem { }

public partial class RibbonToolTip
{
    public string? Title { get; set; }
    public object? Content { get; set; }
    public object? ExpandedContent { get; set; }
    public Uri? ExpandedVideo { get; set; }
}
