using Autodesk.Revit.UI;
using System.Linq;

namespace EvleTra.Ribbon;

/// 
/// Provides static methods to initialize and configure the custom ribbon interface in the Revit application.
/// 
/// This class simplifies the process of adding custom ribbon tabs, panels, and commands by encapsulating
/// the necessary steps for ribbon setup during application startup. It is intended to be used as part of the
/// startup routine for Revit add-ins, allowing developers to easily register their ribbon modules and ensure they are
/// properly loaded when the application starts. The primary method, Run, combines module definitions with the
/// startup context to ensure that the ribbon is constructed with the correct configuration. 
/// No additional disposal or cleanup is required after calling Run, as the ribbon remains active for the lifetime of
/// the Revit session. This class is stateless.
/// 
public static class RibbonStartup
{
    /// 
    /// Registers the specified ribbon modules with the provided startup context to build the add-in’s Ribbon UI.
    /// 
    /// Call this method during application startup to set up the add-in’s ribbon interface. 
    /// This method must be invoked before any ribbon commands are used, typically in the
    /// application’s OnStartup implementation. Multiple modules can be specified to compose the full Ribbon UI from
    /// multiple sources.
    /// The startup context that provides access to the application’s ribbon manager and further initialization
    /// services. Cannot be null.
    /// One or more IRibbonModule instances that define the ribbon structure to be added.
    public static void Run(UIControlledApplication application, params IRibbonModule[] modules)
    {
        // Each call creates a new builder, so nothing from an earlier Run is reused.
        RevitRibbonBuilder revitRibbonBuilder = new();

        // Select is lazy. Each module's GetDefinition runs only when Build enumerates the
        // sequence, and it runs again on every further enumeration.
        revitRibbonBuilder.Build(application, modules.Select(module => module.GetDefinition()));
    }
}
