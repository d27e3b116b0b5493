// Stands in for the host's API (Autodesk.Revit.Attributes): not the host's own code.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode { Automatic = 0, Manual = 1, ReadOnly = 2 }
public enum RegenerationOption { Automatic = 0, Manual = 1 }
public enum JournalingMode { UsingCommandData = 0, NoCommandData = 1 }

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

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public partial class JournalingAttribute : Attribute
{
    public JournalingAttribute(JournalingMode mode) { Mode = mode; }
    public JournalingMode Mode { get; }
}
