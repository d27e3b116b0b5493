using BrivoVex.DTO;

namespace BrivoVex.Models
{
    public class TrayPerforationType
    {
        public string Name { get; set; }
        internal TrayPerforationType(string name)
        {
            Name = name;
        }
        /// <summary>
        /// A null name displays as empty text instead of null.
        /// </summary>
        public override string ToString()
        {
            return Name ?? "";
        }
    }
}
