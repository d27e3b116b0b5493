namespace BrivoVex.Models
{
    /// <summary>
    /// Closed set of cap kinds. The constructor is private, so only the static instances exist.
    /// </summary>
    internal class TrayCapType
    {
        private string _typeKeyWord;

        public static TrayCapType Sheet = new TrayCapType("Крышка стандартная");

        private TrayCapType(string typeKeyWord)
        {
            _typeKeyWord = typeKeyWord;
        }
        public override string ToString()
        {
            return _typeKeyWord;
        }
    }
}
