// Stands in for the host's API (Autodesk.Revit.DB.Electrical cable trays and their sizes): not the host's own code.
using System.Collections;

namespace Autodesk.Revit.DB.Electrical;

public partial class CableTrayType : MEPCurveType
{
    /// <summary>Stand-in setup API: the width (feet) a new tray of this type gets.</summary>
    public double StandInDefaultWidth { get; set; } = 0.5;

    /// <summary>Stand-in setup API: the height (feet) a new tray of this type gets.</summary>
    public double StandInDefaultHeight { get; set; } = 0.25;
}

public partial class CableTray : MEPCurve
{
    public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId)
    {
        if (document.GetElement(cableTrayType) is not CableTrayType type)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The cable tray type is not valid.");
        if (document.GetElement(levelId) is not Level)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The level is not valid.");
        var line = Line.CreateBound(startPoint, endPoint);
        var tray = new CableTray();
        document.Add(tray);
        tray.Init(line, type.Id, levelId, BuiltInCategory.OST_CableTray);
        tray.Width = type.StandInDefaultWidth;
        tray.Height = type.StandInDefaultHeight;
        tray.AddSizeParameters();
        return tray;
    }

    public XYZ CurveNormal => UpVector.Subtract(Line.Direction.Multiply(UpVector.DotProduct(Line.Direction))).Normalize();

    private protected override Domain CurveDomain => Domain.DomainCableTrayConduit;

    internal void AddSizeParameters()
    {
        AddComputed("Width", BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, StorageType.Double, e => ((MEPCurve)e).Width, (e, v) => ((MEPCurve)e).Width = (double)v!, SpecTypeId.Length);
        AddComputed("Height", BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, StorageType.Double, e => ((MEPCurve)e).Height, (e, v) => ((MEPCurve)e).Height = (double)v!, SpecTypeId.Length);
        AddComputed("Width", BuiltInParameter.RBS_SIZE_WIDTH_PARAM, StorageType.Double, e => ((MEPCurve)e).Width, dataType: SpecTypeId.Length);
        AddComputed("Height", BuiltInParameter.RBS_SIZE_HEIGHT_PARAM, StorageType.Double, e => ((MEPCurve)e).Height, dataType: SpecTypeId.Length);
        AddComputed("Offset", BuiltInParameter.RBS_OFFSET_FROM_LEVEL, StorageType.Double, e => ((MEPCurve)e).LevelOffset, (e, v) => ((MEPCurve)e).LevelOffset = (double)v!, SpecTypeId.Length);
    }
}

public partial class CableTraySizes : Element
{
    private List<MEPSize> _sizes = new();

    public static CableTraySizes GetCableTraySizes(Document document) => document.Elements.Values.OfType<CableTraySizes>().First();

    public void AddSize(MEPSize size)
    {
        if (_sizes.Any(s => Math.Abs(s.NominalDiameter - size.NominalDiameter) < 1e-9))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A size with this nominal diameter already exists.");
        var old = _sizes.ToList();
        Modify(() => _sizes = old);
        _sizes.Add(size);
        _sizes.Sort((a, b) => a.NominalDiameter.CompareTo(b.NominalDiameter));
    }

    public CableTraySizeIterator GetCableTraySizesIterator() => new(_sizes.ToList());

    internal override void AfterClone(Element source) => _sizes = ((CableTraySizes)source)._sizes.ToList();
}

public partial class CableTraySizeIterator : IEnumerator
{
    private readonly List<MEPSize> _items;
    private int _index = -1;
    internal CableTraySizeIterator(List<MEPSize> items) { _items = items; }
    public MEPSize Current => _items[_index];
    object IEnumerator.Current => Current;
    public bool MoveNext() => ++_index < _items.Count;
    public void Reset() => _index = -1;
}
