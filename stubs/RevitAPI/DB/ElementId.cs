// Stands in for the host's API (Autodesk.Revit.DB.ElementId): not the host's own code.
namespace Autodesk.Revit.DB;

public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
{
    public static ElementId InvalidElementId { get; } = new(-1L);

    public ElementId(long id) { Value = id; }
    public ElementId(BuiltInCategory category) { Value = (long)category; }
    public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

    public long Value { get; }

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => obj is ElementId other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(ElementId? other) => other is null ? 1 : Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();

    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}
