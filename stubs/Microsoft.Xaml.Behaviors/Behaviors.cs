// Stands in for the Microsoft.Xaml.Behaviors.Wpf package (not served here): only what the project calls.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]
[assembly: XmlnsPrefix("http://schemas.microsoft.com/xaml/behaviors", "b")]

namespace Microsoft.Xaml.Behaviors;

/// <summary>The base of every trigger; the project names the type only.</summary>
public abstract partial class TriggerBase : DependencyObject
{
    internal TriggerBase() { }
}

/// <summary>Names the trigger a target type gets when none is given.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
public sealed partial class DefaultTriggerAttribute : Attribute
{
    public DefaultTriggerAttribute(Type targetType, Type triggerType, params object[] parameters)
    {
        if (!typeof(TriggerBase).IsAssignableFrom(triggerType))
            throw new ArgumentException($"Type '{triggerType.Name}' is not a trigger.", nameof(triggerType));
        TargetType = targetType;
        TriggerType = triggerType;
        Parameters = parameters ?? [];
    }

    public Type TargetType { get; }
    public Type TriggerType { get; }
    public System.Collections.IEnumerable Parameters { get; }
}
