using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvleTra.Telemetry;

/// <summary>
/// Base of the commands that run a dialog and report their own outcome to telemetry through
/// TelemetryScope (Succeeded unless they set another result). The host gets Succeeded whenever
/// ExecuteCore returns; an exception reaches the host as in TelemetryExternalCommandBase.
/// </summary>
public abstract class TelemetryExternalCommand : TelemetryExternalCommandBase
{
    protected UIApplication UiApplication { get; private set; }

    /// <summary>
    /// The active document's UIDocument when the command started; null when no document is open.
    /// </summary>
    protected UIDocument UiDocument { get; private set; }

    protected Document Document { get; private set; }

    /// <summary>
    /// Null when telemetry is not initialised, hence the ?. at every call.
    /// </summary>
    protected TelemetryCommandScope? TelemetryScope { get; private set; }

    private protected sealed override Result Run(TelemetryCommandScope? scope, ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The result ExecuteCore gives is not written to the scope, so one the command set stays.
        TelemetryScope = scope;
        return ExecuteCore(commandData, ref message, elements);
    }

    protected sealed override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UiApplication = commandData.Application;
        UiDocument = UiApplication.ActiveUIDocument;
        Document = UiDocument?.Document;

        ExecuteCore();
        return Result.Succeeded;
    }

    protected abstract void ExecuteCore();
}
