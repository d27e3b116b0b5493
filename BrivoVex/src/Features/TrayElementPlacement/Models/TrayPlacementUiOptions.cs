/*
 * User choices for a placement, with defaults of left and front mounting, into-system fitting mode
 * and the primary direction. The millimetre offset is copied unchanged into OffsetFromLevel of the
 * mount parameters.
 */
using BrivoVex.Models;

namespace BrivoVex.Features.TrayElementPlacement.Models;

internal sealed class TrayPlacementUiOptions
{
    public BimDefinedLevelElement MountLevel { get; set; }
    public bool IsLeftMountSet { get; set; } = true;
    public bool IsFrontMountSet { get; set; } = true;
    public double OffsetFromLevelMm { get; set; }
    public string Note { get; set; } = string.Empty;
    public FittingPlacementMode FittingPlacementMode { get; set; } = FittingPlacementMode.IntoSystem;
    public FittingDirectionPreference FittingDirectionPreference { get; set; } = FittingDirectionPreference.Primary;
}
