namespace BrivoVex.Models
{
    /// <summary>
    /// Pairs a display text with a value. ToString returns the text for list display.
    /// </summary>
    internal class ComboBoxOption<T>
    {
        public string Display { get; }
        public T Value { get; }
        internal ComboBoxOption(string display, T value)
        {
            Display = display;
            Value = value;
        }
        public override string ToString()
        {
            return Display;
        }
    }
}
