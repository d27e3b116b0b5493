/*
 * Wall mount form settings add a left-side flag, true by default.
 */
namespace BrivoVex.Settings
{
    class WallMountFormSettings : MountFormSettingsBase
    {
        public bool IsLeftMountSet { get; set; } = true;
    }
}
