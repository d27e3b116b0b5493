/*
 * Outcome of inserting a fitting by connector, keeping unsupported cases apart from failures.
 */
namespace BrivoVex.Features.TrayElementPlacement.Services
{
    internal enum ConnectorFittingInsertionStatus
    {
        Succeeded = 1,
        Unsupported = 2,
        Failed = 3
    }
}
