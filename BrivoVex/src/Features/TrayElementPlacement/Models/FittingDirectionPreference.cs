namespace BrivoVex.Features.TrayElementPlacement.Models
{
    /// <summary>
    /// Выбор направления фитинга из набора близких вариантов.
    /// Primary соответствует базовому направлению категории, Secondary - обратному.
    /// </summary>
    internal enum FittingDirectionPreference
    {
        /// <summary>
        /// No zero member; a default value is neither Primary nor Secondary.
        /// </summary>
        Primary = 1,
        Secondary = 2
    }
}
