/*
 * Ribbon module whose definition is created from an empty collection.
 */
using EvleTra.Ribbon;

namespace CALVOVIA.Ribbon;

public sealed class HubRibbonModule : IRibbonModule
{
    public RibbonModuleDefinition GetDefinition()
    {
        return new RibbonModuleDefinition([]);
    }
}
