// Stands in for the host's API (Family, FamilySymbol, ReferencePoint): not the host's own code.
namespace Autodesk.Revit.DB;

public enum PartType { Normal = 1, Elbow = 5, Union = 11 }

public partial class Family : Element
{
    public Category? FamilyCategory => BuiltInCategory == BuiltInCategory.INVALID ? null : Category.Of(BuiltInCategory);
    /// <summary>
    /// Every family is one-level-based here unless StandInSetAdaptivePoints makes it adaptive; in
    /// the host the value comes from the family itself.
    /// </summary>
    public FamilyPlacementType FamilyPlacementType { get; internal set; } = FamilyPlacementType.OneLevelBased;

    public ISet<ElementId> GetFamilySymbolIds() =>
        new HashSet<ElementId>(Document.Elements.Values.OfType<FamilySymbol>().Where(s => s.FamilyId == Id).Select(s => s.Id));

    internal PartType PartType { get; set; } = PartType.Normal;
    internal List<Parameter> InstanceParameters { get; set; } = new();

    /// <summary>Stand-in setup API: an instance parameter every instance of the family gets (with this default).</summary>
    public Family StandInAddInstanceParameter(string name, StorageType storageType, object? value = null, ForgeTypeId? dataType = null)
    {
        InstanceParameters.RemoveAll(p => p.Definition.Name == name);
        InstanceParameters.Add(new Parameter(this, new InternalDefinition(name, BuiltInParameter.INVALID, dataType), storageType, false) { RawValue = value });
        return this;
    }

    /// <summary>Stand-in setup API: a new type of this family, named <paramref name="name"/>; connectors and type parameters
    /// are added on the returned symbol.</summary>
    public FamilySymbol StandInAddSymbol(string name)
    {
        var symbol = new FamilySymbol { FamilyId = Id, BuiltInCategory = BuiltInCategory };
        Document.Add(symbol);
        symbol.Name = name;
        return symbol;
    }

    internal override void AfterClone(Element source)
    {
        InstanceParameters = ((Family)source).InstanceParameters.Select(p => p.CloneFor(this)).ToList();
    }
}

public partial class FamilySymbol : ElementType
{
    private bool _isActive;

    internal ElementId FamilyId { get; set; } = ElementId.InvalidElementId;
    internal List<Transform> ConnectorFrames { get; set; } = new();
    internal Domain ConnectorDomain { get; set; } = Domain.DomainCableTrayConduit;
    internal int AdaptivePointCount { get; set; }

    public Family Family => (Family)Document.GetElement(FamilyId)!;
    public override string FamilyName => Document?.GetElement(FamilyId)?.Name ?? "";
    public bool IsActive => _isActive;

    public void Activate()
    {
        if (_isActive) return;
        Modify(() => _isActive = false);
        _isActive = true;
    }

    /// <summary>Stand-in setup API: a connector at <paramref name="origin"/> facing <paramref name="direction"/> (outwards),
    /// in the family's own coordinates.</summary>
    public FamilySymbol StandInAddConnector(XYZ origin, XYZ direction, Domain domain = Domain.DomainCableTrayConduit)
    {
        var z = direction.Normalize();
        var y = MEPCurve.DefaultUp(z);
        var frame = Transform.Identity;
        frame.Origin = origin;
        frame.BasisZ = z;
        frame.BasisY = y;
        frame.BasisX = y.CrossProduct(z);
        ConnectorFrames.Add(frame);
        ConnectorDomain = domain;
        return this;
    }

    /// <summary>Stand-in setup API: instances of this type are adaptive components with that many placement points.</summary>
    public FamilySymbol StandInSetAdaptivePoints(int count)
    {
        AdaptivePointCount = count;
        Family.FamilyPlacementType = FamilyPlacementType.Adaptive;
        return this;
    }

    internal override bool DependsOn(Element other) => FamilyId == other.Id || base.DependsOn(other);

    internal override void AfterClone(Element source) =>
        ConnectorFrames = ((FamilySymbol)source).ConnectorFrames.Select(f => new Transform(f)).ToList();
}

public partial class ReferencePoint : Element
{
    private XYZ _position = XYZ.Zero;

    public XYZ Position
    {
        get => _position;
        set
        {
            var old = _position;
            Modify(() => { _position = old; Moved?.Invoke(this); });
            _position = value;
            Moved?.Invoke(this);
        }
    }

    internal ElementId OwnerId { get; set; } = ElementId.InvalidElementId;
    internal Action<ReferencePoint>? Moved;

    internal override bool DependsOn(Element other) => OwnerId == other.Id || base.DependsOn(other);
}

public static partial class AdaptiveComponentInstanceUtils
{
    public static FamilyInstance CreateAdaptiveComponentInstance(Document document, FamilySymbol familySymbol)
    {
        if (familySymbol.AdaptivePointCount == 0)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The family symbol is not an adaptive component.");
        var instance = document.Create.Place(familySymbol, XYZ.Zero, Transform.Identity, ElementId.InvalidElementId, ElementId.InvalidElementId);
        for (var i = 0; i < familySymbol.AdaptivePointCount; i++)
        {
            var point = new ReferencePoint { OwnerId = instance.Id };
            document.Add(point);
            point.Position = new XYZ(i, 0, 0);
            if (i == 0)
                point.Moved = p => ((LocationPoint)instance.Location!).Set(p.Position, ((LocationPoint)instance.Location!).Rotation);
        }
        return instance;
    }

    public static IList<ElementId> GetInstancePlacementPointElementRefIds(FamilyInstance familyInstance) =>
        familyInstance.Document.Elements.Values.OfType<ReferencePoint>().Where(p => p.OwnerId == familyInstance.Id).Select(p => p.Id).ToList();
}
