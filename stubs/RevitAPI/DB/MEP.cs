// Stands in for the host's API (connectors, MEP models, MEP curves, family instances): connectors follow their owners.
using System.Collections;

namespace Autodesk.Revit.DB;

public enum ConnectorType { End = 1, Curve = 2, Reference = 4, Logical = 64 }
public enum Domain { Undefined = 0, DomainHvac = 1, DomainPiping = 3, DomainCableTrayConduit = 4 }

/// <summary>One connector of an element; where it is comes from its owner (a curve end or the instance's placement).</summary>
public partial class Connector
{
    private readonly List<Connector> _refs = new();
    private readonly Func<Transform> _frame;

    internal Connector(Element owner, int id, Func<Transform> frame, Domain domain, ConnectorType type = ConnectorType.End)
    {
        Owner = owner;
        Id = id;
        _frame = frame;
        Domain = domain;
        ConnectorType = type;
    }

    public Element Owner { get; }
    public int Id { get; }
    public bool IsValidObject => Owner.IsValidObject;
    public Domain Domain { get; }
    public ConnectorType ConnectorType { get; }

    public Transform CoordinateSystem => _frame();

    public XYZ Origin
    {
        get => _frame().Origin;
        set
        {
            if (Owner is MEPCurve curve && curve.Location is LocationCurve lc && lc.Curve is Line)
            {
                var start = Id == 0 ? value : lc.Curve.GetEndPoint(0);
                var end = Id == 1 ? value : lc.Curve.GetEndPoint(1);
                lc.Curve = Line.CreateBound(start, end);
                return;
            }
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector's origin cannot be set.");
        }
    }

    public double Width
    {
        get => WidthOverride ?? (Owner as MEPCurve)?.Width ?? 0;
        set => WidthOverride = value;
    }

    public double Height
    {
        get => HeightOverride ?? (Owner as MEPCurve)?.Height ?? 0;
        set => HeightOverride = value;
    }

    internal double? WidthOverride, HeightOverride;

    public bool IsConnected => _refs.Count > 0;
    public ConnectorSet AllRefs => new(_refs);
    public bool IsConnectedTo(Connector connector) => _refs.Contains(connector);

    public void ConnectTo(Connector connector)
    {
        if (connector is null || connector == this || connector.Owner == Owner)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The connectors cannot be connected.");
        if (_refs.Contains(connector))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are already connected.");
        Link(this, connector);
    }

    public void DisconnectFrom(Connector connector)
    {
        if (!_refs.Contains(connector))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are not connected.");
        Unlink(this, connector);
    }

    internal static void Link(Connector a, Connector b)
    {
        a.Owner.Modify(() => a._refs.Remove(b));
        b.Owner.Modify(() => b._refs.Remove(a));
        a._refs.Add(b);
        b._refs.Add(a);
    }

    internal static void Unlink(Connector a, Connector b)
    {
        var ia = a._refs.IndexOf(b);
        var ib = b._refs.IndexOf(a);
        a.Owner.Modify(() => a._refs.Insert(Math.Min(ia, a._refs.Count), b));
        b.Owner.Modify(() => b._refs.Insert(Math.Min(ib, b._refs.Count), a));
        a._refs.Remove(b);
        b._refs.Remove(a);
    }

    internal void DisconnectAll()
    {
        foreach (var other in _refs.ToList())
            Unlink(this, other);
    }

    internal IReadOnlyList<Connector> Refs => _refs;
}

public partial class ConnectorSet : IEnumerable
{
    private readonly List<Connector> _items;
    internal ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
    public int Size => _items.Count;
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class ConnectorManager
{
    private readonly Func<IReadOnlyList<Connector>> _connectors;
    internal ConnectorManager(Element owner, Func<IReadOnlyList<Connector>> connectors) { Owner = owner; _connectors = connectors; }

    public Element Owner { get; }
    public ConnectorSet Connectors => new(_connectors());
    public Connector Lookup(int index) => _connectors().FirstOrDefault(c => c.Id == index)
        ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No connector with that index.");
}

public abstract partial class MEPModel
{
    private protected MEPModel(FamilyInstance owner) { Owner = owner; }
    internal FamilyInstance Owner { get; }
    public ConnectorManager? ConnectorManager => Owner.Connectors.Count == 0 ? null : new ConnectorManager(Owner, () => Owner.Connectors);
}

/// <summary>The MEP model of an instance that is not a fitting.</summary>
internal sealed class GenericMEPModel : MEPModel
{
    internal GenericMEPModel(FamilyInstance owner) : base(owner) { }
}

public partial class MEPSystem : Element { }

public abstract partial class MEPCurveType : ElementType
{
    /// <summary>Stand-in setup API: the fitting types the host uses to join curves of this type (its routing preferences).</summary>
    public void StandInSetFittings(FamilySymbol? union = null, FamilySymbol? elbow = null)
    {
        if (union is not null) UnionFittingId = union.Id;
        if (elbow is not null) ElbowFittingId = elbow.Id;
    }

    internal ElementId UnionFittingId { get; set; } = ElementId.InvalidElementId;
    internal ElementId ElbowFittingId { get; set; } = ElementId.InvalidElementId;
}

/// <summary>A straight run (cable tray, pipe, duct) with a connector at each end of its location line.</summary>
public abstract partial class MEPCurve : Element
{
    private LocationCurve _location = null!;
    private List<Connector> _ends = new();
    private double _width, _height, _diameter;

    public override Location? Location => _location;
    public ConnectorManager ConnectorManager => new(this, () => _ends);
    /// <summary>
    /// This is always null here, whereas Revit gives the system the curve belongs to, or null only
    /// when it is in no system.
    /// </summary>
    public MEPSystem? MEPSystem => null;

    public Level? ReferenceLevel
    {
        get => Document.GetElement(LevelId) as Level;
        set => LevelId = value?.Id ?? ElementId.InvalidElementId;
    }

    /// <summary>Height of the middle of the run above its reference level.</summary>
    public double LevelOffset
    {
        get => MiddleZ - (ReferenceLevel?.Elevation ?? 0);
        set => _location.Apply(Transform.CreateTranslation(new XYZ(0, 0, (ReferenceLevel?.Elevation ?? 0) + value - MiddleZ)));
    }

    public double Width
    {
        get => _width;
        set { var old = _width; Modify(() => _width = old); _width = value; }
    }

    public double Height
    {
        get => _height;
        set { var old = _height; Modify(() => _height = old); _height = value; }
    }

    public double Diameter
    {
        get => _diameter;
        set { var old = _diameter; Modify(() => _diameter = old); _diameter = value; }
    }

    internal Line Line => (Line)_location.Curve;
    private double MiddleZ => (Line.GetEndPoint(0).Z + Line.GetEndPoint(1).Z) / 2;

    /// <summary>The "up" of the run's cross-section.</summary>
    internal XYZ UpVector { get; set; } = XYZ.BasisZ;

    internal void Init(Line line, ElementId typeId, ElementId levelId, BuiltInCategory category)
    {
        BuiltInCategory = category;
        TypeId = typeId;
        LevelId = levelId;
        _location = new LocationCurve(line) { Owner = this };
        UpVector = DefaultUp(line.Direction);
        MakeEnds();
        AddComputed("Length", BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, e => ((MEPCurve)e).Line.Length, dataType: SpecTypeId.Length);
        AddComputed("Length", BuiltInParameter.RBS_CURVE_LENGTH_PARAM, StorageType.Double, e => ((MEPCurve)e).Line.Length, dataType: SpecTypeId.Length);
        AddComputed("Reference Level", BuiltInParameter.RBS_START_LEVEL_PARAM, StorageType.ElementId, e => e.LevelId,
            (e, v) => ((MEPCurve)e).ChangeLevelKeepingHeight((ElementId)v!));
        AddComputed("Middle Elevation", BuiltInParameter.RBS_OFFSET_PARAM, StorageType.Double, e => ((MEPCurve)e).LevelOffset,
            (e, v) => ((MEPCurve)e).LevelOffset = (double)v!, SpecTypeId.Length);
        foreach (var binding in Document.Bindings)
            binding.ApplyTo(this);
    }

    private void ChangeLevelKeepingHeight(ElementId levelId) => LevelId = levelId;

    private void MakeEnds()
    {
        _ends = [new Connector(this, 0, () => EndFrame(0), CurveDomain), new Connector(this, 1, () => EndFrame(1), CurveDomain)];
    }

    private protected abstract Domain CurveDomain { get; }

    private Transform EndFrame(int end)
    {
        var line = Line;
        var outward = end == 0 ? line.Direction.Negate() : line.Direction;
        var up = UpVector.Subtract(outward.Multiply(UpVector.DotProduct(outward)));
        up = up.IsZeroLength() ? DefaultUp(outward) : up.Normalize();
        var frame = Transform.Identity;
        frame.Origin = line.GetEndPoint(end);
        frame.BasisZ = outward;
        frame.BasisY = up;
        frame.BasisX = up.CrossProduct(outward);
        return frame;
    }

    internal static XYZ DefaultUp(XYZ direction)
    {
        var d = direction.Normalize();
        var up = XYZ.BasisZ.Subtract(d.Multiply(d.Z));
        return up.GetLength() < 1e-6 ? XYZ.BasisY : up.Normalize();
    }

    internal override void OnDeleting()
    {
        foreach (var c in _ends) c.DisconnectAll();
    }

    internal override void OnRotated(Transform transform)
    {
        var old = UpVector;
        Modify(() => UpVector = old);
        UpVector = transform.OfVector(UpVector);
    }

    internal override void AfterClone(Element source)
    {
        _location = new LocationCurve(((MEPCurve)source)._location.Curve) { Owner = this };
        MakeEnds();
    }
}

public enum FamilyPlacementType { OneLevelBased = 0, OneLevelBasedHosted = 1, WorkPlaneBased = 4, Adaptive = 8 }

public partial class FamilyInstance : Element
{
    private LocationPoint? _location;
    private Transform _basis = Transform.Identity; // orientation only, origin unused
    private List<Connector> _connectors = new();
    private List<Transform> _connectorFrames = new(); // in the instance's own coordinates

    public override Location? Location => _location;
    public FamilySymbol Symbol
    {
        get => (FamilySymbol)Document.GetElement(GetTypeId())!;
        set => ChangeTypeId(value.Id);
    }

    public Element? Host => Document.GetElement(HostId);

    public Autodesk.Revit.DB.Structure.StructuralType StructuralType { get; internal set; }

    public MEPModel? MEPModel => BuiltInCategory is BuiltInCategory.OST_CableTrayFitting or BuiltInCategory.OST_PipeFitting or BuiltInCategory.OST_DuctFitting
        ? new Autodesk.Revit.DB.Mechanical.MechanicalFitting(this)
        : _connectors.Count > 0 ? new GenericMEPModel(this) : null;

    public Transform GetTransform()
    {
        var t = new Transform(_basis) { Origin = _location?.Point ?? XYZ.Zero };
        return t;
    }

    internal ElementId HostId { get; set; } = ElementId.InvalidElementId;
    internal ElementId SuperComponentId { get; set; } = ElementId.InvalidElementId;
    internal IReadOnlyList<Connector> Connectors => _connectors;

    internal void Init(FamilySymbol symbol, XYZ point, Transform basis)
    {
        TypeId = symbol.Id;
        BuiltInCategory = symbol.Family.BuiltInCategory;
        _location = new LocationPoint(point) { Owner = this };
        _basis = new Transform(basis) { Origin = XYZ.Zero };
        _connectorFrames = symbol.ConnectorFrames.Select(f => new Transform(f)).ToList();
        MakeConnectors(symbol.ConnectorDomain);
        // Instance parameters the family defines start with its default values.
        foreach (var p in symbol.Family.InstanceParameters)
            OwnParameters.Add(p.CloneFor(this));
        AddComputed("Level", BuiltInParameter.FAMILY_LEVEL_PARAM, StorageType.ElementId, e => e.LevelId,
            (e, v) => ((FamilyInstance)e).ChangeLevelKeepingOffset((ElementId)v!));
        AddComputed("Elevation from Level", BuiltInParameter.INSTANCE_ELEVATION_PARAM, StorageType.Double,
            e => ((FamilyInstance)e).ElevationFromLevel,
            (e, v) => ((FamilyInstance)e).ElevationFromLevel = (double)v!, SpecTypeId.Length);
        foreach (var binding in Document.Bindings)
            binding.ApplyTo(this);
    }

    private double LevelElevation => (Document.GetElement(LevelId) as Level)?.Elevation ?? 0;

    private double ElevationFromLevel
    {
        get => (_location?.Point.Z ?? 0) - LevelElevation;
        set
        {
            var p = _location!.Point;
            _location.Set(new XYZ(p.X, p.Y, LevelElevation + value), _location.Rotation);
        }
    }

    private void ChangeLevelKeepingOffset(ElementId levelId)
    {
        var offset = ElevationFromLevel;
        LevelId = levelId;
        ElevationFromLevel = offset;
    }

    private void MakeConnectors(Domain domain)
    {
        _connectors = _connectorFrames.Select((_, i) => new Connector(this, i + 1, () => WorldFrame(i), domain)).ToList();
    }

    private Transform WorldFrame(int index) => GetTransform().Multiply(_connectorFrames[index]);

    /// <summary>Fixes connector <paramref name="index"/> (0-based) at a frame given in model coordinates.</summary>
    internal void PinConnector(int index, Transform world, double width, double height)
    {
        var local = GetTransform().Inverse.Multiply(world);
        var old = _connectorFrames[index];
        Modify(() => _connectorFrames[index] = old);
        _connectorFrames[index] = local;
        _connectors[index].WidthOverride = width;
        _connectors[index].HeightOverride = height;
    }

    private void Orient(Transform basis)
    {
        var old = _basis;
        Modify(() => _basis = old);
        _basis = new Transform(basis) { Origin = XYZ.Zero };
    }

    internal void Mirror(Transform reflection)
    {
        Orient(new Transform(reflection.Multiply(_basis)) { Origin = XYZ.Zero });
        _location!.Set(reflection.OfPoint(_location.Point), _location.Rotation);
    }

    internal override void OnRotated(Transform transform) =>
        Orient(new Transform(transform.Multiply(_basis)) { Origin = XYZ.Zero });

    internal override void OnDeleting()
    {
        foreach (var c in _connectors) c.DisconnectAll();
    }

    internal override void AfterClone(Element source)
    {
        var s = (FamilyInstance)source;
        _location = (LocationPoint?)s._location?.Copy();
        if (_location is not null) _location.Owner = this;
        _connectorFrames = s._connectorFrames.Select(f => new Transform(f)).ToList();
        MakeConnectors(s._connectors.FirstOrDefault()?.Domain ?? Domain.Undefined);
        for (var i = 0; i < _connectors.Count; i++)
        {
            _connectors[i].WidthOverride = s._connectors[i].WidthOverride;
            _connectors[i].HeightOverride = s._connectors[i].HeightOverride;
        }
    }

    internal override bool DependsOn(Element other) =>
        base.DependsOn(other) || HostId == other.Id || SuperComponentId == other.Id;
}
