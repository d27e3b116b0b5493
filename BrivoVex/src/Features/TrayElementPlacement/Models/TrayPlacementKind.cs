/*
 * Distinguishes placing a fitting from placing a mount on a tray.
 */
namespace BrivoVex.Features.TrayElementPlacement.Models
{
    internal enum TrayPlacementKind
    {
        Fitting = 1,
        Mount = 2
    }
}
