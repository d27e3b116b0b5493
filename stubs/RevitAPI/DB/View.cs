// Stands in for the host's API (views and levels): not the host's own code.
namespace Autodesk.Revit.DB;

public enum ViewType { FloorPlan = 1, Schedule = 5 }

public partial class View : Element
{
    public ViewType ViewType { get; internal set; } = ViewType.FloorPlan;
    /// <summary>
    /// This is always false here, unlike the host, where it is true for view templates.
    /// </summary>
    public bool IsTemplate => false;

    internal HashSet<ElementId> HiddenIds { get; private set; } = new();

    public void HideElements(ICollection<ElementId> elementIds)
    {
        var ids = elementIds.ToList();
        foreach (var id in ids)
            if (!(Document.GetElement(id)?.CanBeHidden(this) ?? false))
                throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be hidden in this view.");
        var old = HiddenIds.ToHashSet();
        Modify(() => HiddenIds = old);
        HiddenIds.UnionWith(ids);
    }

    internal override void AfterClone(Element source) => HiddenIds = ((View)source).HiddenIds.ToHashSet();
}

public partial class Level : Element
{
    private double _elevation;

    public double Elevation
    {
        get => _elevation;
        set { var old = _elevation; Modify(() => _elevation = old); _elevation = value; }
    }
}
