/*
 * Vertical mount form settings add a front-side flag, true by default.
 */
namespace BrivoVex.Settings
{
    class VerticalMountFormSettings : MountFormSettingsBase
    {
        public bool IsFrontMountSet { get; set; } = true;
    }
}
