// Stands in for the host's API (XYZ, curves, transforms, planes) with real vector math; not the host's own code.
namespace Autodesk.Revit.DB;

public partial class XYZ
{
    public static XYZ Zero { get; } = new(0, 0, 0);
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);

    public XYZ() : this(0, 0, 0) { }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public XYZ Add(XYZ source) => new(X + source.X, Y + source.Y, Z + source.Z);
    public XYZ Subtract(XYZ source) => new(X - source.X, Y - source.Y, Z - source.Z);
    public XYZ Multiply(double value) => new(X * value, Y * value, Z * value);
    public XYZ Divide(double value) => new(X / value, Y / value, Z / value);
    public XYZ Negate() => new(-X, -Y, -Z);
    public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
    public XYZ CrossProduct(XYZ source) => new(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
    public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));
    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public double DistanceTo(XYZ source) => Subtract(source).GetLength();
    public bool IsZeroLength() => GetLength() < 1e-9;

    public XYZ Normalize()
    {
        var length = GetLength();
        return length < 1e-12 ? Zero : Divide(length);
    }

    public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
    public bool IsAlmostEqualTo(XYZ source, double tolerance) =>
        Math.Abs(X - source.X) <= tolerance && Math.Abs(Y - source.Y) <= tolerance && Math.Abs(Z - source.Z) <= tolerance;

    public double AngleTo(XYZ source)
    {
        var denominator = GetLength() * source.GetLength();
        if (denominator < 1e-12) return 0;
        return Math.Acos(Math.Clamp(DotProduct(source) / denominator, -1.0, 1.0));
    }

    /// <summary>Counter-clockwise angle (0..2π) from this vector to <paramref name="right"/> about <paramref name="normal"/>.</summary>
    public double AngleOnPlaneTo(XYZ right, XYZ normal)
    {
        var n = normal.Normalize();
        var a = Subtract(n.Multiply(DotProduct(n)));
        var b = right.Subtract(n.Multiply(right.DotProduct(n)));
        var angle = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }

    public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
    public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
    public static XYZ operator -(XYZ a) => a.Negate();
    public static XYZ operator *(XYZ a, double value) => a.Multiply(value);

    public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
}

public abstract partial class GeometryObject { }

public abstract partial class Curve : GeometryObject
{
    public abstract bool IsBound { get; }
    public abstract double Length { get; }
    public abstract XYZ GetEndPoint(int index);
    public abstract double GetEndParameter(int index);
    public abstract XYZ Evaluate(double parameter, bool normalized);
    public abstract IntersectionResult Project(XYZ point);
    public abstract Transform ComputeDerivatives(double parameter, bool normalized);
    public abstract Curve CreateTransformed(Transform transform);
}

public partial class Line : Curve
{
    private readonly XYZ _origin;
    private readonly XYZ _direction; // unit
    private readonly double _start, _end; // parameters along the unit direction, from the origin
    private readonly bool _bound;

    private Line(XYZ origin, XYZ direction, double start, double end, bool bound)
    {
        _origin = origin;
        _direction = direction;
        _start = start;
        _end = end;
        _bound = bound;
    }

    internal const double ShortCurveTolerance = 0.0025602645572916664; // the host's Application.ShortCurveTolerance, in feet

    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        var length = endpoint1.DistanceTo(endpoint2);
        if (length < ShortCurveTolerance)
            throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
        return new Line(endpoint1, endpoint2.Subtract(endpoint1).Divide(length), 0, length, true);
    }

    public static Line CreateUnbound(XYZ origin, XYZ direction) => new(origin, direction.Normalize(), 0, 0, false);

    /// <summary>The start point for a bound line (the host's Origin), the given origin for an unbound one.</summary>
    public XYZ Origin => _origin.Add(_direction.Multiply(_start));
    public XYZ Direction => _direction;
    public override bool IsBound => _bound;
    public override double Length => _bound ? _end - _start : double.PositiveInfinity;

    public override XYZ GetEndPoint(int index)
    {
        if (!_bound)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
        return index switch
        {
            0 => _origin.Add(_direction.Multiply(_start)),
            1 => _origin.Add(_direction.Multiply(_end)),
            _ => throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index))
        };
    }

    /// <summary>
    /// Any index other than 0 gives the end parameter here, and an unbound line gives 0 with no
    /// check, whereas Revit throws for an index other than 0 or 1 and for an unbound curve.
    /// </summary>
    public override double GetEndParameter(int index) => index == 0 ? _start : _end;

    public override XYZ Evaluate(double parameter, bool normalized)
    {
        var t = normalized ? _start + parameter * (_end - _start) : parameter;
        return _origin.Add(_direction.Multiply(t));
    }

    public override IntersectionResult Project(XYZ point)
    {
        var t = point.Subtract(_origin).DotProduct(_direction);
        if (_bound) t = Math.Clamp(t, _start, _end);
        var onCurve = _origin.Add(_direction.Multiply(t));
        return new IntersectionResult(onCurve, t, onCurve.DistanceTo(point));
    }

    public override Transform ComputeDerivatives(double parameter, bool normalized)
    {
        var t = Transform.Identity.CloneRaw();
        t.Origin = Evaluate(parameter, normalized);
        t.BasisX = normalized ? _direction.Multiply(_end - _start) : _direction;
        t.BasisY = XYZ.Zero;
        t.BasisZ = XYZ.Zero;
        return t;
    }

    public override Curve CreateTransformed(Transform transform)
    {
        if (!_bound)
            return CreateUnbound(transform.OfPoint(_origin), transform.OfVector(_direction));
        return CreateBound(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)));
    }
}

public partial class IntersectionResult
{
    internal IntersectionResult(XYZ point, double parameter, double distance)
    {
        XYZPoint = point;
        Parameter = parameter;
        Distance = distance;
    }

    public XYZ XYZPoint { get; }
    public double Parameter { get; }
    public double Distance { get; }
}

public partial class Transform
{
    private Transform(XYZ origin, XYZ x, XYZ y, XYZ z) { Origin = origin; BasisX = x; BasisY = y; BasisZ = z; }
    public Transform(Transform source) : this(source.Origin, source.BasisX, source.BasisY, source.BasisZ) { }

    public static Transform Identity => new(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

    public XYZ Origin { get; set; }
    public XYZ BasisX { get; set; }
    public XYZ BasisY { get; set; }
    public XYZ BasisZ { get; set; }
    public double Determinant => BasisX.TripleProduct(BasisY, BasisZ);

    public static Transform CreateTranslation(XYZ vector) => new(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

    public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

    public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
    {
        var k = axis.Normalize();
        XYZ Rotate(XYZ v) => v.Multiply(Math.Cos(angle)).Add(k.CrossProduct(v).Multiply(Math.Sin(angle))).Add(k.Multiply(k.DotProduct(v) * (1 - Math.Cos(angle))));
        var x = Rotate(XYZ.BasisX); var y = Rotate(XYZ.BasisY); var z = Rotate(XYZ.BasisZ);
        var t = new Transform(XYZ.Zero, x, y, z);
        t.Origin = origin.Subtract(t.OfVector(origin));
        return t;
    }

    public static Transform CreateReflection(Plane plane)
    {
        var n = plane.Normal.Normalize();
        XYZ Reflect(XYZ v) => v.Subtract(n.Multiply(2 * v.DotProduct(n)));
        var t = new Transform(XYZ.Zero, Reflect(XYZ.BasisX), Reflect(XYZ.BasisY), Reflect(XYZ.BasisZ));
        t.Origin = n.Multiply(2 * plane.Origin.DotProduct(n));
        return t;
    }

    public XYZ OfVector(XYZ vector) => BasisX.Multiply(vector.X).Add(BasisY.Multiply(vector.Y)).Add(BasisZ.Multiply(vector.Z));
    public XYZ OfPoint(XYZ point) => Origin.Add(OfVector(point));

    public Transform Multiply(Transform right) =>
        new(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

    public Transform Inverse
    {
        get
        {
            var det = Determinant;
            if (Math.Abs(det) < 1e-12)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is not invertible.");
            // Rows of the inverse 3x3 are the cross products of the columns divided by the determinant.
            var r0 = BasisY.CrossProduct(BasisZ).Divide(det);
            var r1 = BasisZ.CrossProduct(BasisX).Divide(det);
            var r2 = BasisX.CrossProduct(BasisY).Divide(det);
            var x = new XYZ(r0.X, r1.X, r2.X);
            var y = new XYZ(r0.Y, r1.Y, r2.Y);
            var z = new XYZ(r0.Z, r1.Z, r2.Z);
            var t = new Transform(XYZ.Zero, x, y, z);
            t.Origin = t.OfVector(Origin).Negate();
            return t;
        }
    }

    internal Transform CloneRaw() => new(Origin, BasisX, BasisY, BasisZ);
}

public partial class Plane : GeometryObject
{
    private Plane(XYZ normal, XYZ origin)
    {
        Normal = normal.Normalize();
        Origin = origin;
        XVec = Math.Abs(Normal.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(Normal).Normalize() : Normal.CrossProduct(XYZ.BasisX).Normalize();
        YVec = Normal.CrossProduct(XVec);
    }

    public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new(normal, origin);

    public XYZ Normal { get; }
    public XYZ Origin { get; }
    public XYZ XVec { get; }
    public XYZ YVec { get; }
}
