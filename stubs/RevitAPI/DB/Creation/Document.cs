// Stands in for the host's API (Autodesk.Revit.Creation.Document): element factories over the in-memory model.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using DbDocument = Autodesk.Revit.DB.Document;

namespace Autodesk.Revit.Creation;

public partial class Document
{
    internal Document(DbDocument document) { Doc = document; }
    internal DbDocument Doc { get; }

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
        Place(symbol, location, Transform.Identity, ElementId.InvalidElementId, ElementId.InvalidElementId, structuralType);

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
        Place(symbol, location, Transform.Identity, level?.Id ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("level"),
            ElementId.InvalidElementId, structuralType);

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) =>
        Place(symbol, location, Transform.Identity, LevelOf(host), host?.Id ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("host"), structuralType);

    /// <summary>Face-based placement: only work-plane-based families can be placed on a reference.</summary>
    public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
    {
        if (symbol.Family.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The family cannot be placed on a face.");
        var host = Doc.GetElement(reference.ElementId)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not in the document.");
        return Place(symbol, location, Basis(referenceDirection, XYZ.BasisZ), LevelOf(host), host.Id, StructuralType.NonStructural);
    }

    /// <summary>Joins two curve ends with the union fitting of the first curve's type.</summary>
    public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2)
    {
        var symbol = FittingOf(connector1, t => t.UnionFittingId, "union");
        var direction = connector1.CoordinateSystem.BasisZ;
        var fitting = Place(symbol, connector1.Origin, Basis(direction, connector1.CoordinateSystem.BasisY), connector1.Owner.LevelId,
            ElementId.InvalidElementId, StructuralType.NonStructural);
        Attach(fitting, connector1, connector2);
        return fitting;
    }

    /// <summary>Joins two curve ends with the elbow fitting of the first curve's type, placed where their axes meet.</summary>
    public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
    {
        var symbol = FittingOf(connector1, t => t.ElbowFittingId, "elbow");
        var a = connector1.CoordinateSystem;
        var b = connector2.CoordinateSystem;
        if (a.BasisZ.CrossProduct(b.BasisZ).IsZeroLength())
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to insert elbow: the connectors are parallel.");
        // The host trims the two curves so that their ends meet the elbow. This stub leaves both
        // curves as they are. It places the fitting halfway between the closest points of the two
        // connector axes and only connects the ends.
        var corner = ClosestPoint(a.Origin, a.BasisZ, b.Origin, b.BasisZ);
        var fitting = Place(symbol, corner, Basis(a.BasisZ, a.BasisY), connector1.Owner.LevelId, ElementId.InvalidElementId, StructuralType.NonStructural);
        Attach(fitting, connector1, connector2);
        return fitting;
    }

    // ---- the model's own bookkeeping ----

    internal FamilyInstance Place(FamilySymbol symbol, XYZ location, Transform basis, ElementId levelId, ElementId hostId,
        StructuralType structuralType = StructuralType.NonStructural)
    {
        if (symbol is null || !symbol.IsValidObject || symbol.Document != Doc)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not a valid type of this document.");
        if (!symbol.IsActive)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
        var instance = new FamilyInstance { StructuralType = structuralType };
        Doc.Add(instance);
        instance.Init(symbol, location, basis);
        instance.HostId = hostId;
        instance.LevelId = levelId;
        return instance;
    }

    private FamilySymbol FittingOf(Connector connector, Func<MEPCurveType, ElementId> pick, string kind)
    {
        var curve = connector.Owner as MEPCurve
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The first connector must belong to a curve.");
        var type = Doc.GetElement(curve.GetTypeId()) as MEPCurveType;
        if (type is null || Doc.GetElement(pick(type)) is not FamilySymbol symbol)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException($"Failed to insert {kind}: the type has no {kind} fitting.");
        if (!symbol.IsActive)
            symbol.Activate();
        if (symbol.ConnectorFrames.Count < 2)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException($"Failed to insert {kind}: the fitting has fewer than two connectors.");
        return symbol;
    }

    /// <summary>The fitting's first two connectors face the two curve ends and are connected to them.</summary>
    private static void Attach(FamilyInstance fitting, Connector end1, Connector end2)
    {
        foreach (var (index, end) in new[] { (0, end1), (1, end2) })
        {
            var frame = end.CoordinateSystem;
            var facing = new Transform(frame) { BasisZ = frame.BasisZ.Negate(), BasisX = frame.BasisX.Negate() };
            fitting.PinConnector(index, facing, end.Width, end.Height);
            if (end.IsConnected)
                foreach (var other in end.AllRefs.Cast<Connector>().ToList())
                    end.DisconnectFrom(other);
            fitting.Connectors[index].ConnectTo(end);
        }
    }

    private static ElementId LevelOf(Element? host) => host switch
    {
        null => ElementId.InvalidElementId,
        Level level => level.Id,
        _ => host.LevelId
    };

    internal static Transform Basis(XYZ xDirection, XYZ up)
    {
        var x = xDirection.Normalize();
        var z = up.Subtract(x.Multiply(up.DotProduct(x)));
        z = z.IsZeroLength() ? MEPCurve.DefaultUp(x) : z.Normalize();
        var t = Transform.Identity;
        t.BasisX = x;
        t.BasisY = z.CrossProduct(x);
        t.BasisZ = z;
        return t;
    }

    private static XYZ ClosestPoint(XYZ p, XYZ d1, XYZ q, XYZ d2)
    {
        var w = p.Subtract(q);
        double a = d1.DotProduct(d1), b = d1.DotProduct(d2), c = d2.DotProduct(d2), d = d1.DotProduct(w), e = d2.DotProduct(w);
        var denominator = a * c - b * b;
        var s = (b * e - c * d) / denominator;
        var t = (a * e - b * d) / denominator;
        return p.Add(d1.Multiply(s)).Add(q.Add(d2.Multiply(t))).Divide(2);
    }
}
