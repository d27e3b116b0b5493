namespace BrivoVex.Models
{
    public class TrayConstractionType
    {
        public string Name { get; set; }
        internal TrayConstractionType(string name)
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
