namespace BrivoVex.Models
{
    /// <summary>
    /// Inputs for drawing a tray: type, level, height above level and route name.
    /// </summary>
    internal class TrayCreateSetts
    {
        internal CableTray CableTray { get; set; }
        internal BimDefinedElement LevelForDraw { get; set; }
        internal double HeightFromLevel { get; set; }
        internal string RouteName { get; set; }
        public TrayCreateSetts() { }
    }
}
