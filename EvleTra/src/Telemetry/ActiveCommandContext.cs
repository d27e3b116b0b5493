namespace EvleTra.Telemetry;

/// <summary>
/// The command that is running now; document changes are attributed to it.
/// </summary>
internal sealed class ActiveCommandContext
{
    public string CommandId { get; init; }

    public string DisplayText { get; init; }

    public string ProjectId { get; init; }
}
