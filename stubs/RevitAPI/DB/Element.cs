// Stands in for the host's API (Autodesk.Revit.DB.Element and its plain kin): not the host's own code.
namespace Autodesk.Revit.DB;

public partial class Element : IDisposable
{
    internal List<Parameter> OwnParameters = new();
    private string _name = "";
    private ElementId _typeId = ElementId.InvalidElementId;
    private ElementId _levelId = ElementId.InvalidElementId;

    public Document Document { get; private set; } = null!;
    public ElementId Id { get; private set; } = ElementId.InvalidElementId;
    public string UniqueId { get; private set; } = "";
    internal bool IsDeleted;
    public bool IsValidObject => !IsDeleted && Document is not null;

    internal BuiltInCategory BuiltInCategory { get; set; } = BuiltInCategory.INVALID;
    /// <summary>A family has no category of its own (its category is FamilyCategory), as in the host.</summary>
    public Category? Category => BuiltInCategory == BuiltInCategory.INVALID || this is Family ? null : Category.Of(BuiltInCategory);

    /// <summary>An instance without a name of its own (trays, family instances) is called by its type's name, as in the host.</summary>
    public virtual string Name
    {
        get => _name.Length == 0 && this is not ElementType && Document?.GetElement(_typeId) is ElementType type ? type.Name : _name;
        set { var old = _name; Modify(() => _name = old); _name = value; }
    }

    public ElementId LevelId
    {
        get => _levelId;
        internal set { var old = _levelId; Modify(() => _levelId = old); _levelId = value; }
    }

    public virtual Location? Location => null;

    public ElementId GetTypeId() => _typeId;

    public ElementId ChangeTypeId(ElementId typeId)
    {
        var old = _typeId;
        Modify(() => _typeId = old);
        _typeId = typeId;
        return typeId;
    }

    internal ElementId TypeId { get => _typeId; set => _typeId = value; }

    public Parameter? LookupParameter(string name) => OwnParameters.FirstOrDefault(p => p.Definition.Name == name);
    public Parameter? get_Parameter(BuiltInParameter parameterId) => OwnParameters.FirstOrDefault(p => p.BuiltIn == parameterId);
    public ParameterSet Parameters => new(OwnParameters);

    /// <summary>Whether the element is hidden in the view (View.HideElements).</summary>
    public bool IsHidden(View view) => view.HiddenIds.Contains(Id);

    public bool CanBeHidden(View view) => this is not ElementType && this is not View && view is not null && view.Document == Document;

    public void Dispose() { }

    public override string ToString() => GetType().FullName ?? base.ToString()!;

    // ---- the model's own bookkeeping ----

    internal virtual void Attach(Document document, ElementId id)
    {
        Document = document;
        Id = id;
        UniqueId = $"{Guid.NewGuid()}-{id.Value:x8}";
    }

    /// <summary>Records an undo step for a change about to be made; no-op while the element is not in a document.</summary>
    internal void Modify(Action undo)
    {
        if (Document is not null && !IsDeleted)
            Document.Record(Id, Document.ChangeKind.Modified, undo);
    }

    /// <summary>Elements removed together with <paramref name="other"/> (hosted, typed or levelled by it).</summary>
    internal virtual bool DependsOn(Element other) => _typeId == other.Id || _levelId == other.Id;

    internal virtual void OnDeleting() { }

    /// <summary>Called after the element's location changed (connectors follow it).</summary>
    internal virtual void OnLocationChanged() { }

    /// <summary>Called after the element was rotated by <paramref name="transform"/> (its orientation follows).</summary>
    internal virtual void OnRotated(Transform transform) { }

    /// <summary>A copy of this element added to <paramref name="target"/> (ids of other elements are kept as they are).</summary>
    internal Element CloneInto(Document target)
    {
        var copy = (Element)MemberwiseClone();
        copy.IsDeleted = false;
        copy.Document = null!;
        copy.Id = ElementId.InvalidElementId;
        copy.OwnParameters = OwnParameters.Select(p => p.CloneFor(copy)).ToList();
        copy.AfterClone(this);
        return target.Add(copy);
    }

    /// <summary>Deep-copies what a subclass holds by reference (locations, connectors...).</summary>
    internal virtual void AfterClone(Element source) { }

    /// <summary>Stand-in setup API: adds (or replaces) a parameter on this element and returns it.</summary>
    public Parameter AddParameter(string name, StorageType storageType, object? value = null, bool isReadOnly = false,
        BuiltInParameter builtIn = BuiltInParameter.INVALID, ForgeTypeId? dataType = null)
    {
        OwnParameters.RemoveAll(p => p.Definition.Name == name && p.BuiltIn == builtIn);
        var parameter = new Parameter(this, new InternalDefinition(name, builtIn, dataType), storageType, isReadOnly) { RawValue = value };
        OwnParameters.Add(parameter);
        return parameter;
    }

    internal Parameter AddComputed(string name, BuiltInParameter builtIn, StorageType storageType, Func<Element, object?> get,
        Action<Element, object?>? set = null, ForgeTypeId? dataType = null)
    {
        OwnParameters.RemoveAll(p => p.BuiltIn == builtIn && p.Definition.Name == name);
        var parameter = new Parameter(this, new InternalDefinition(name, builtIn, dataType), storageType, set is null)
        {
            Getter = get,
            Setter = set
        };
        OwnParameters.Add(parameter);
        return parameter;
    }
}

public partial class ElementType : Element
{
    public virtual string FamilyName => get_Parameter(BuiltInParameter.ALL_MODEL_FAMILY_NAME)?.AsString() ?? "";
}
