using Autodesk.Revit.DB.Plumbing;

namespace BrivoVex.Models;

/// <summary>
/// Характеристики лотка для создания в РВТ
/// </summary>
internal class TrayCreateSetts
{
    /// <summary>
    /// Лоток
    /// </summary>
    internal CableTray CableTray { get; set; }

    /// <summary>
    /// Уровень для отрисовки лотка
    /// </summary>
    internal BimDefinedElement LevelForDraw { get; set; }

    /// <summary>
    /// Смещение от уровня, на котором будет отрисовываться лоток
    /// </summary>
    internal double HeightFromLevel { get; set; }

    /// <summary>
    /// Имя трассы
    /// </summary>
    internal string RouteName { get; set; }
}
