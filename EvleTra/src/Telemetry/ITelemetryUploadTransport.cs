/*
 * Dispatches a prepared telemetry upload plan and reports the dispatch result.
 */
namespace EvleTra.Telemetry;

internal interface ITelemetryUploadTransport
{
    TelemetryUploadDispatchResult Dispatch(TelemetryPreparedUploadPlan plan);
}
