/*
 * Ceiling mount form settings: shared mount fields plus a mount level, a left-side flag defaulting
 * to true, and a text level offset.
 */
using BrivoVex.Models;

namespace BrivoVex.Settings
{
    class CeilingMountFormSettings : MountFormSettingsBase
    {
        public BimDefinedLevelElement LevelSetMountSelected { get; set; } = new BimDefinedLevelElement();
        public bool IsLeftMountSet { get; set; } = true;
        public string OffsetFromLevel { get; set; } = string.Empty;
    }
}
