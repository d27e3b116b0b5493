using BrivoVex.DTO;

namespace BrivoVex.Models
{
    /// <summary>
    /// ShortName goes into both composed tray names and is compared with the RAL short name to add
    /// the colour word.
    /// </summary>
    public class TrayCoatingType
    {
        public string ShortName { get; set; }
        public string Description { get; set; }
        internal TrayCoatingType() { }
        internal TrayCoatingType(string shortName, string description)
        {
            ShortName = shortName;
            Description = description;
        }
        /// <summary>
        /// Renders the description with the short name in parentheses, e.g. "Description (окц)".
        /// </summary>
        public override string ToString()
        {
            return $"{Description + " (" + ShortName}" + ")";
        }
    }
}
