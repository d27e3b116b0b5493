namespace BrivoVex.Models
{
    /// <summary>
    /// Mount placement settings. Family and levels are held as unique id strings, not ElementIds.
    /// </summary>
    internal class MountOnRvtModel
    {
        internal string FamilyUniqueId { get; set; }
        internal string TrayLevelUniqueId { get; set; }
        internal string LevelOfSetMountUniqueId { get; set; }
        internal double Step { get; set; }
        internal string Note { get; set; }
        internal bool IsLeft { get; set; }
        internal bool IsFront { get; set; }
        internal double OffsetFromLevel { get; set; }
        internal string TrayArticleFilter { get; set; }
        internal bool ForceManualSelection { get; set; }
        public MountOnRvtModel() { }
    }
}
