namespace BrivoVex.Features.TrayElementPlacement.Models
{
    /// <summary>
    /// Определяет поведение размещения семейства относительно рельса.
    /// </summary>
    internal enum TrayPlacementMode
    {
        /// <summary>
        /// The zero value, so an unassigned mode reads as Undefined rather than Unsupported.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Пользователь указывает начало элемента, конец определяется осью рельса.
        /// </summary>
        AxisHosted = 1,

        /// <summary>
        /// Элемент создается в месте клика и не обязан находиться на оси рельса.
        /// </summary>
        PointBased = 2,

        /// <summary>
        /// Элемент вставляется в систему через IInsertable.InsertIntoSystem.
        /// </summary>
        ConnectorInline = 3,

        /// <summary>
        /// Тип семейства не поддерживается текущим типом лотка.
        /// </summary>
        Unsupported = 4
    }
}
