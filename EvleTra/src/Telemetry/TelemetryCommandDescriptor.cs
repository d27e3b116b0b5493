/*
 * Immutable positional record pairing a command type name with its ribbon ID, text, tab, panel and
 * icon; value equality compares all six strings.
 */
namespace EvleTra.Telemetry
{
    public sealed record TelemetryCommandDescriptor(
        string CommandTypeName,
        string RibbonCommandId,
        string DisplayText,
        string TabTitle,
        string PanelTitle,
        string IconName);
}
