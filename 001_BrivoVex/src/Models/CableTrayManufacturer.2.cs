namespace BrivoVex.Models
{
    public class CableTrayManufacturer
    {
        public string Name { get; set; }
        public string Suite { get; set; }
        internal CableTrayManufacturer() { }
        internal CableTrayManufacturer(string name, string suite)
        {
            Name = name;
            Suite = suite;
        }
        /// <summary>
        /// Shown as the name with the suite in parentheses, e.g. "Name (Suite)".
        /// </summary>
        public override string ToString()
        {
            return Name + " (" + Suite + ")";
        }
    }
}
