namespace EvleTra.Ribbon;

/// <summary>
/// Describes a plugin-owned ribbon composition that can be loaded by a Revit host.
/// </summary>
public interface IRibbonModule
{
    /// <summary>
    /// Returns the immutable ribbon definition contributed by the module.
    /// </summary>
    /// <returns>The module-owned ribbon definition.</returns>
    RibbonModuleDefinition GetDefinition();
}
