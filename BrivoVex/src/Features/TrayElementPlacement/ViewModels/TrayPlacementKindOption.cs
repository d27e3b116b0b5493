/*
 * Pairs a tray placement kind with its display text, both fixed at construction, so a list can
 * show names while keeping kinds.
 */
namespace BrivoVex.Features.TrayElementPlacement.ViewModels
{
    internal sealed class TrayPlacementKindOption
    {
        public TrayPlacementKindOption(Models.TrayPlacementKind value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public Models.TrayPlacementKind Value { get; }

        public string DisplayName { get; }
    }
}
