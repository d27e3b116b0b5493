/*
 * Reports every upload request as not sent, with a fixed "transport_disabled" code, without
 * inspecting the plan or touching the network.
 */
namespace EvleTra.Telemetry;

internal sealed class DisabledTelemetryUploadTransport : ITelemetryUploadTransport
{
    public TelemetryUploadDispatchResult Dispatch(TelemetryPreparedUploadPlan plan)
    {
        return new TelemetryUploadDispatchResult(
            false,
            "transport_disabled",
            "Network transport is intentionally disabled until the secure S3 backend contract is ready.");
    }
}
