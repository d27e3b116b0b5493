using Autodesk.Revit.DB.Plumbing;
using BrivoVex.Settings;
using BrivoVex.Views.Windows;

namespace BrivoVex.Models;

/// <summary>
/// Модель данных для автоматической установки крепежа на лоток в модель Revit
/// </summary>
internal class MountOnRvtModel
{
    /// <summary>
    /// Уникальный идентификатор типоразмера крепежа
    /// </summary>
    internal string FamilyUniqueId { get; set; }

    /// <summary>
    /// Уникальный идентификатор уровня составного лотка
    /// </summary>
    internal string TrayLevelUniqueId { get; set; }
        
    /// <summary>
    /// Уникальный идентификатор уровня, на котором создается крепеж
    /// </summary>
    internal string LevelOfSetMountUniqueId { get; set; }
        
    /// <summary>
    /// Шаг установки крепежа
    /// </summary>
    internal double Step { get; set; }

    /// <summary>
    /// Произвольная строка, отправляемая в параметр комментарий верхнего крепежа
    /// </summary>
    internal string Note { get; set; }

    /// <summary>
    /// Флаг, сообщающий, что установку нужно производить только с левой стороны трассы
    /// или только с правой стороны трассы
    /// True - под Левую сторону
    /// False - под правую сторону
    /// </summary>
    internal bool IsLeft { get; set; }
        
    /// <summary>
    /// Флаг, сообщающий, что установку нужно производить только с фронта (единичные крепежи), или только в линии (пары крепежей)
    /// True - под фронт
    /// False - под линию
    /// </summary>
    internal bool IsFront { get; set; }
        
    /// <summary>
    /// Смещение от уровня трассы
    /// </summary>
    internal double OffsetFromLevel { get; set; }
        
    /// <summary>
    /// Фильтр по типоразмеру лотка для указания, под какие лотки подбирать крепеж
    /// </summary>
    internal string TrayArticleFilter { get; set; }
        
    /// <summary>
    /// При расстановке крепежа сделать запрос на выбор семейства крепежа
    /// </summary>
    internal bool ForceManualSelection { get; set; }
}
