namespace BrivoVex.Models;

/// <summary>
/// DTO для связи текстового значения в ComboBox с его экземпляром 
/// </summary>
/// <typeparam name="T">Тип элемента, который должен вернуть экземпляр внешнего класса</typeparam>
internal class ComboBoxOption<T>
{
    /// <summary>
    /// Текст, отображаемый в ComboBox
    /// </summary>
    public string Display { get; }
    /// <summary>
    /// Экземпляр, связанный с текстом в ComboBox
    /// </summary>
    public T Value { get; }

    internal ComboBoxOption(string display, T value)
    {
        Display = display;
        Value = value;
    }

    /// <summary>
    /// A ComboBox without a display member shows ToString, so the display text is what appears.
    /// </summary>
    public override string ToString() => Display;
}
