// Stands in for the host's API (views and levels): not the host's own code.
namespace Autodesk.Revit.DB;

public enum ViewType { Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6 }

public partial class View : Element
{
    public ViewType ViewType { get; internal set; } = ViewType.FloorPlan;
    public bool IsTemplate => false;
    public Level? GenLevel => Document.GetElement(LevelId) as Level;
    public XYZ ViewDirection => ViewType == ViewType.ThreeD ? new XYZ(-1, 1, -1).Normalize() : XYZ.BasisZ.Negate();
    public XYZ UpDirection => ViewType == ViewType.ThreeD ? new XYZ(-1, 1, 2).Normalize() : XYZ.BasisY;
    public XYZ RightDirection => ViewType == ViewType.ThreeD ? new XYZ(1, 1, 0).Normalize() : XYZ.BasisX;
    public XYZ Origin => XYZ.Zero;
    public SketchPlane? SketchPlane { get; set; }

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

    public void UnhideElements(ICollection<ElementId> elementIds)
    {
        var old = HiddenIds.ToHashSet();
        Modify(() => HiddenIds = old);
        HiddenIds.ExceptWith(elementIds);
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

    public double ProjectElevation => _elevation;

    public static Level Create(Document document, double elevation)
    {
        var level = new Level { _elevation = elevation, BuiltInCategory = BuiltInCategory.OST_Levels };
        document.Add(level);
        level.Name = "Level " + document.Elements.Values.OfType<Level>().Count();
        return level;
    }
}

public partial class SketchPlane : Element
{
    public Plane GetPlane() => Plane;
    internal Plane Plane { get; set; } = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero);

    public static SketchPlane Create(Document document, Plane plane) => document.Add(new SketchPlane { Plane = plane });
}
