/*
 * Outcome of a tray placement attempt: succeeded, cancelled or failed.
 */
namespace BrivoVex.Features.TrayElementPlacement.Models
{
    internal enum TrayPlacementExecutionStatus
    {
        Succeeded = 1,
        Cancelled = 2,
        Failed = 3
    }
}
