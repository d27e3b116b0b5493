using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvleTra.Telemetry;

/// <summary>
/// Base of the ribbon commands: each run is recorded as one telemetry command. The run is recorded
/// only when telemetry was initialised; the command runs either way.
/// </summary>
public abstract class TelemetryExternalCommandBase : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Dispose completes the run once, after the result or the exception has been recorded.
        using TelemetryCommandScope? scope = RevitTelemetry.BeginCommand(GetType(), commandData.Application.ActiveUIDocument?.Document);
        try
        {
            return Run(scope, commandData, ref message, elements);
        }
        catch (Exception exception)
        {
            // The exception is recorded and then reaches the host unchanged, as it would without
            // telemetry.
            scope?.SetException(exception);
            throw;
        }
    }

    /// <summary>
    /// The host gets the result ExecuteCore returns, and telemetry records the same result.
    /// </summary>
    private protected virtual Result Run(TelemetryCommandScope? scope, ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        Result result = ExecuteCore(commandData, ref message, elements);
        scope?.SetResult(result);
        return result;
    }

    protected abstract Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements);
}
