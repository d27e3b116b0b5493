/*
 * Fields shared by the mount form settings classes. Selections start as empty element objects, and
 * step and note start as empty strings rather than null.
 */
using BrivoVex.Models;

namespace BrivoVex.Settings
{
    abstract class MountFormSettingsBase
    {
        public BimDefinedElement TypeOfMountSelected { get; set; } = new BimDefinedElement();
        public BimDefinedLevelElement LevelOfHostModelSelected { get; set; } = new BimDefinedLevelElement();
        public string StepOfMount { get; set; } = string.Empty;
        public string NoteForMount { get; set; } = string.Empty;
    }
}
