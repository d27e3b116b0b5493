/*
 * Holds a command's name, success flag and settings type name, under config name
 * CommonCommandConfig.
 */
namespace BrivoVex.Settings
{
    class CommonCommandSettings
    {
        internal const string CONFIG_NAME = "CommonCommandConfig";

        public string CommandName { get; set; }
        public bool IsSucceeded { get; set; }
        public string SettingsType { get; set; }
    }
}
