/*
 * Wires the add-in into host startup and shutdown: on startup, telemetry is initialized with the
 * add-in's own version and the host's version number before the ribbon is built, and on shutdown
 * it is closed.
 */
using EvleTra;
using EvleTra.External;
using EvleTra.Ribbon;
using EvleTra.Telemetry;
using CALVOVIA.Ribbon;

namespace CALVOVIA;

public class Application : ExternalApplication
{
    protected override void OnStartup()
    {
        var versionNumber = base.Application.ControlledApplication.VersionNumber;
        RevitTelemetry.Initialize(
            base.Application,
            typeof(Application).Assembly.GetName().Version?.ToString() ?? "0.0.0",
            versionNumber);
        RibbonStartup.Run(base.Application, HubModuleRegistry.CreateModules());
    }

    protected override void OnShutdown()
    {
        RevitTelemetry.Shutdown();
    }
}
