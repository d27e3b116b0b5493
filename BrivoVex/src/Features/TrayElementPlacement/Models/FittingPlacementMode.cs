namespace BrivoVex.Features.TrayElementPlacement.Models
{
    /// <summary>
    /// Способ вставки фитинга в рельс.
    /// </summary>
    internal enum FittingPlacementMode
    {
        /// <summary>
        /// Вставлять фитинг внутрь системы по коннектору (IInsertable.InsertIntoSystem).
        /// </summary>
        IntoSystem = 1,

        /// <summary>
        /// Размещать фитинг точечно в указанной точке без обязательной вставки в систему.
        /// </summary>
        AtPoint = 2
    }
}
