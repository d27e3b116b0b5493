/*
 * Supplies the ribbon modules built at startup; the array holds a single CableTraysRibbonModule.
 */
using EvleTra.Ribbon;
using BrivoVex.Ribbon;

namespace CALVOVIA.Ribbon;

public static class HubModuleRegistry
{
    public static IRibbonModule[] CreateModules()
    {
        return [new CableTraysRibbonModule()];
    }
}
