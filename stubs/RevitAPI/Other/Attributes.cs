// Stands in for the host's API (Autodesk.Revit.Attributes): not the host's own code.
namespace Autodesk.Revit.Attributes;

/// <summary>
/// Only Manual exists here, unlike the host, which also offers ReadOnly.
/// </summary>
public enum TransactionMode { Manual = 1 }
public enum RegenerationOption { Manual = 1 }

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public partial class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode) { Mode = mode; }
    public TransactionMode Mode { get; }
}

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public partial class RegenerationAttribute : Attribute
{
    public RegenerationAttribute(RegenerationOption option) { Option = option; }
    public RegenerationOption Option { get; }
}
