// Stands in for the host's API (Location, LocationCurve, LocationPoint): changes go through the owner's undo journal.
namespace Autodesk.Revit.DB;

public abstract partial class Location
{
    internal Element? Owner { get; set; }

    public virtual bool Move(XYZ translation) => Apply(Transform.CreateTranslation(translation));

    public virtual bool Rotate(Line axis, double angle)
    {
        var transform = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.IsBound ? axis.GetEndPoint(0) : axis.Origin);
        Apply(transform);
        Owner?.OnRotated(transform);
        return true;
    }

    internal abstract bool Apply(Transform transform);
    internal abstract Location Copy();
}

public partial class LocationCurve : Location
{
    private Curve _curve;

    internal LocationCurve(Curve curve) { _curve = curve; }

    public Curve Curve
    {
        get => _curve;
        set
        {
            var old = _curve;
            Owner?.Modify(() => { _curve = old; Owner.OnLocationChanged(); });
            _curve = value;
            Owner?.OnLocationChanged();
        }
    }

    internal override bool Apply(Transform transform)
    {
        Curve = _curve.CreateTransformed(transform);
        return true;
    }

    internal override Location Copy() => new LocationCurve(_curve);
}

public partial class LocationPoint : Location
{
    private XYZ _point;
    private double _rotation;

    internal LocationPoint(XYZ point, double rotation = 0) { _point = point; _rotation = rotation; }

    public XYZ Point
    {
        get => _point;
        set => Set(value, _rotation);
    }

    public double Rotation => _rotation;

    public override bool Rotate(Line axis, double angle)
    {
        var center = axis.IsBound ? axis.GetEndPoint(0) : axis.Origin;
        var transform = Transform.CreateRotationAtPoint(axis.Direction, angle, center);
        var about = axis.Direction.Normalize();
        // Rotation about a vertical axis turns the instance in plan; other axes only move its point.
        var turn = Math.Abs(Math.Abs(about.Z) - 1) < 1e-9 ? angle * Math.Sign(about.Z) : 0;
        Set(transform.OfPoint(_point), _rotation + turn);
        Owner?.OnRotated(transform);
        return true;
    }

    internal override bool Apply(Transform transform)
    {
        Set(transform.OfPoint(_point), _rotation);
        return true;
    }

    internal void Set(XYZ point, double rotation)
    {
        var oldPoint = _point;
        var oldRotation = _rotation;
        Owner?.Modify(() => { _point = oldPoint; _rotation = oldRotation; Owner.OnLocationChanged(); });
        _point = point;
        _rotation = rotation;
        Owner?.OnLocationChanged();
    }

    internal override Location Copy() => new LocationPoint(_point, _rotation);
}
