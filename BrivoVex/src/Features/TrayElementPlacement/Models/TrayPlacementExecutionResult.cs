/*
 * Immutable outcome of one placement attempt, made only through Success, Cancelled or Failed. It
 * holds a status, a user-facing message that is never null, and the created element's id, which
 * only Success can carry. The command ends on Succeeded, shows an info message and reopens on
 * Cancelled, and shows an error and reopens on Failed.
 */
using Autodesk.Revit.DB;

namespace BrivoVex.Features.TrayElementPlacement.Models;

internal sealed class TrayPlacementExecutionResult
{
    private TrayPlacementExecutionResult(
        TrayPlacementExecutionStatus status,
        string message,
        ElementId createdElementId = null)
    {
        Status = status;
        Message = message ?? string.Empty;
        CreatedElementId = createdElementId;
    }

    public TrayPlacementExecutionStatus Status { get; }
    public string Message { get; }
    public ElementId CreatedElementId { get; }

    /// <summary>
    /// The element id is optional, so even a successful result may carry a null CreatedElementId.
    /// </summary>
    public static TrayPlacementExecutionResult Success(string message, ElementId createdElementId = null)
    {
        return new TrayPlacementExecutionResult(
            TrayPlacementExecutionStatus.Succeeded,
            message,
            createdElementId);
    }

    public static TrayPlacementExecutionResult Cancelled(string message)
    {
        return new TrayPlacementExecutionResult(
            TrayPlacementExecutionStatus.Cancelled,
            message,
            null);
    }

    public static TrayPlacementExecutionResult Failed(string message)
    {
        return new TrayPlacementExecutionResult(
            TrayPlacementExecutionStatus.Failed,
            message,
            null);
    }
}
