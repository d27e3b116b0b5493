// Stands in for the host's API (Autodesk.Revit.UI ribbon): panels and buttons are recorded so a host stand-in can list them.
using System.Windows.Media;

namespace Autodesk.Revit.UI;

public abstract partial class RibbonItemData
{
    protected RibbonItemData(string name) { Name = name; }
    public string Name { get; }
    public string? ToolTip { get; set; }
    public string? LongDescription { get; set; }
    // Images are kept in untyped fields so that a type holding none does not need the UI framework loaded.
    private object? _toolTipImage;
    public ImageSource? ToolTipImage { get => (ImageSource?)_toolTipImage; set => _toolTipImage = value; }
}

public abstract partial class ButtonData : RibbonItemData
{
    protected ButtonData(string name, string text) : base(name) { Text = text; }
    public string Text { get; set; }
    private object? _image, _largeImage;
    public ImageSource? Image { get => (ImageSource?)_image; set => _image = value; }
    public ImageSource? LargeImage { get => (ImageSource?)_largeImage; set => _largeImage = value; }
}

public partial class PushButtonData : ButtonData
{
    public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
    {
        AssemblyName = assemblyName;
        ClassName = className;
    }

    public string AssemblyName { get; set; }
    public string ClassName { get; set; }
    public string? AvailabilityClassName { get; set; }
}

public abstract partial class RibbonItem
{
    private readonly Autodesk.Windows.RibbonButton _adWindowsItem;

    private protected RibbonItem(RibbonItemData data, RibbonPanel panel)
    {
        Name = data.Name;
        ToolTip = data.ToolTip;
        LongDescription = data.LongDescription;
        Panel = panel;
        _adWindowsItem = new Autodesk.Windows.RibbonButton { Id = data.Name, Text = (data as ButtonData)?.Text };
    }

    public string Name { get; }
    public string? ToolTip { get; set; }
    public string? LongDescription { get; set; }

    /// <summary>Stand-in record: the panel the item was added to.</summary>
    public RibbonPanel Panel { get; }

    // The host keeps this accessor non-public; add-ins reach the UI-framework button through reflection.
    internal Autodesk.Windows.RibbonItem getRibbonItem() => _adWindowsItem;
}

public abstract partial class RibbonButton : RibbonItem
{
    private protected RibbonButton(ButtonData data, RibbonPanel panel) : base(data, panel)
    {
        ItemText = data.Text;
    }

    public string ItemText { get; set; }
}

public partial class PushButton : RibbonButton
{
    internal PushButton(PushButtonData data, RibbonPanel panel) : base(data, panel)
    {
        AssemblyName = data.AssemblyName;
        ClassName = data.ClassName;
        AvailabilityClassName = data.AvailabilityClassName;
    }

    public string AssemblyName { get; }
    public string ClassName { get; }
    public string? AvailabilityClassName { get; set; }
}

public partial class RibbonPanel
{
    private readonly List<RibbonItem> _items = new();
    private readonly List<string> _layout = new();
    private bool _slideOutAdded;

    internal RibbonPanel(string tabName, string name)
    {
        TabName = tabName;
        Name = name;
        Title = name;
    }

    public string Name { get; }
    public string Title { get; set; }

    /// <summary>Stand-in record: the tab that holds the panel.</summary>
    public string TabName { get; }

    /// <summary>Stand-in record: the panel in order, one entry an item: a button's name, "|" for a separator,
    /// "--slide-out--" for the slide-out mark, "[a, b]" for stacked buttons.</summary>
    public IReadOnlyList<string> StandInLayout => _layout;

    public RibbonItem AddItem(RibbonItemData itemData)
    {
        var item = Create(itemData);
        _layout.Add(item.Name);
        return item;
    }

    public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) => Stack(item1, item2);
    public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) => Stack(item1, item2, item3);

    public void AddSeparator() => _layout.Add("|");

    public void AddSlideOut()
    {
        if (_slideOutAdded)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The panel already has a slide-out.");
        _slideOutAdded = true;
        _layout.Add("--slide-out--");
    }

    public IList<RibbonItem> GetItems() => _items.ToList();

    private IList<RibbonItem> Stack(params RibbonItemData[] data)
    {
        var items = data.Select(Create).ToList();
        _layout.Add("[" + string.Join(", ", items.Select(i => i.Name)) + "]");
        return items;
    }

    private RibbonItem Create(RibbonItemData data)
    {
        if (_items.Any(i => i.Name == data.Name))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"An item named '{data.Name}' already exists in the panel.");
        RibbonItem item = data switch
        {
            PushButtonData push => new PushButton(push, this),
            _ => throw new Autodesk.Revit.Exceptions.ArgumentException("Unsupported ribbon item data.")
        };
        _items.Add(item);
        return item;
    }
}
