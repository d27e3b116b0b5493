/*
 * Floor mount form settings add only a left-side flag, true by default.
 */
namespace BrivoVex.Settings
{
    class FloorMountFormSettings : MountFormSettingsBase
    {
        public bool IsLeftMountSet { get; set; } = true;
    }
}
