namespace BrivoVex.Features.TrayElementPlacement.Models
{
    /// <summary>
    /// Описывает, каким образом пользователь выбирает направление исходного фитинга.
    /// </summary>
    internal enum FittingDirectionMode
    {
        /// <summary>
        /// None is zero, so an unset mode offers no direction choice.
        /// </summary>
        None = 0,
        LeftRight = 1,
        UpDown = 2
    }
}
