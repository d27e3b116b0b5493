// Stands in for the host's API (Autodesk.Revit.DB.Parameter and definitions): not the host's own code.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

public abstract partial class Definition
{
    protected Definition(string name) { Name = name; }
    public string Name { get; }
    public abstract ForgeTypeId GetDataType();
}

public partial class InternalDefinition : Definition
{
    private readonly ForgeTypeId _dataType;
    internal InternalDefinition(string name, BuiltInParameter builtIn, ForgeTypeId? dataType) : base(name)
    {
        BuiltInParameter = builtIn;
        _dataType = dataType ?? new ForgeTypeId("");
    }
    public BuiltInParameter BuiltInParameter { get; }
    public override ForgeTypeId GetDataType() => _dataType;
}

public partial class Parameter
{
    private object? _value;

    internal Parameter(Element element, InternalDefinition definition, StorageType storageType, bool isReadOnly)
    {
        Element = element;
        Definition = definition;
        StorageType = storageType;
        IsReadOnly = isReadOnly;
        // A parameter without a built-in enum gets an id from its name's hash plus 1,000,000,000
        // here. In the host, such a parameter's id is the id of its parameter element.
        Id = definition.BuiltInParameter != BuiltInParameter.INVALID
            ? new ElementId(definition.BuiltInParameter)
            : new ElementId(Math.Abs((long)StringComparer.Ordinal.GetHashCode(definition.Name)) + 1_000_000_000L);
    }

    public Element Element { get; }
    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool IsReadOnly { get; }
    public ElementId Id { get; }
    public Guid GUID { get; internal set; }
    public bool HasValue => Value is not null;
    internal BuiltInParameter BuiltIn => ((InternalDefinition)Definition).BuiltInParameter;

    internal Func<Element, object?>? Getter;
    internal Action<Element, object?>? Setter;
    internal object? RawValue { set => _value = value; }
    private object? Value => Getter is not null ? Getter(Element) : _value;

    public string? AsString() => StorageType == StorageType.String ? Value as string : null;
    public int AsInteger() => StorageType == StorageType.Integer && Value is not null ? Convert.ToInt32(Value) : 0;
    public double AsDouble() => StorageType == StorageType.Double && Value is not null ? Convert.ToDouble(Value) : 0.0;
    public ElementId AsElementId() => StorageType == StorageType.ElementId ? Value as ElementId ?? ElementId.InvalidElementId : ElementId.InvalidElementId;

    /// <summary>The value as shown to the user: lengths in millimetres, ids as the element's name.</summary>
    public string? AsValueString()
    {
        switch (StorageType)
        {
            case StorageType.Double:
                if (!HasValue) return null;
                var v = AsDouble();
                // Lengths are kept in feet and shown in millimetres: for example, 1.0 gives 304.8.
                // They are rounded to two places and written with the invariant culture. The host
                // formats them by the document's units instead.
                if (Definition.GetDataType() == SpecTypeId.Length) v *= 304.8;
                return Math.Round(v, 2).ToString(CultureInfo.InvariantCulture);
            case StorageType.Integer:
                return HasValue ? AsInteger().ToString(CultureInfo.InvariantCulture) : null;
            case StorageType.ElementId:
                var id = AsElementId();
                return Element.Document?.GetElement(id)?.Name ?? (id == ElementId.InvalidElementId ? null : id.ToString());
            case StorageType.String:
                return AsString();
            default:
                return null;
        }
    }

    public bool Set(string value) => Store(StorageType.String, value);
    public bool Set(int value) => Store(StorageType.Integer, value);
    public bool Set(double value) => Store(StorageType.Double, value);
    public bool Set(ElementId value) => Store(StorageType.ElementId, value);

    public bool SetValueString(string valueString)
    {
        switch (StorageType)
        {
            case StorageType.Double:
                // Only a plain number is accepted, tried in the invariant culture and then the
                // current one. A length is read as millimetres, so 304.8 is stored as 1.0 foot.
                // The host parses by the document's units instead.
                if (!double.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                    && !double.TryParse(valueString, NumberStyles.Float, CultureInfo.CurrentCulture, out d))
                    return false;
                return Set(Definition.GetDataType() == SpecTypeId.Length ? d / 304.8 : d);
            case StorageType.Integer:
                return int.TryParse(valueString, out var i) && Set(i);
            case StorageType.String:
                return Set(valueString);
            default:
                return false;
        }
    }

    private bool Store(StorageType type, object value)
    {
        if (IsReadOnly)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
        if (type != StorageType)
            return false;
        if (Getter is not null)
        {
            var old = Getter(Element);
            Element.Modify(() => Setter!(Element, old));
            Setter!(Element, value);
        }
        else
        {
            var old = _value;
            Element.Modify(() => _value = old);
            _value = value;
        }
        return true;
    }

    internal Parameter CloneFor(Element element) =>
        new(element, (InternalDefinition)Definition, StorageType, IsReadOnly) { _value = _value, Getter = Getter, Setter = Setter, GUID = GUID };
}

public partial class ParameterSet : IEnumerable
{
    private readonly List<Parameter> _items;
    internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId(string typeId) { TypeId = typeId; }
    public string TypeId { get; }
    public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object? obj) => obj is ForgeTypeId other && Equals(other);
    public override int GetHashCode() => TypeId.GetHashCode();
    public override string ToString() => TypeId;
    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
}

public static partial class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");

    public static partial class String
    {
        public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0");
    }
}
