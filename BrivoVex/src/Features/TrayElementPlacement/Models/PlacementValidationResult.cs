/*
 * Immutable pass or fail outcome of a placement check, created only through Ok or Fail. Message is
 * never null, because null becomes empty, and Ok always carries an empty message.
 */
namespace BrivoVex.Features.TrayElementPlacement.Models;

internal sealed class PlacementValidationResult
{
    private PlacementValidationResult(bool isValid, string message)
    {
        IsValid = isValid;
        Message = message ?? string.Empty;
    }

    public bool IsValid { get; }
    public string Message { get; }

    public static PlacementValidationResult Ok()
    {
        return new PlacementValidationResult(true, string.Empty);
    }

    public static PlacementValidationResult Fail(string message)
    {
        return new PlacementValidationResult(false, message);
    }
}
