using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Data;

namespace BrivoVex.Minor.ViewModels;

/// <summary>
/// Модель представления спецификации для экспорта в ViewModel.
/// </summary>
public partial class ScheduleExportItem : ObservableObject
{
    /// <summary>
    /// Ссылка на спецификацию в Revit.
    /// </summary>
    public ViewSchedule Schedule { get; }

    /// <summary>
    /// Наименование спецификации.
    /// </summary>
    public string Name => Schedule.Name;

    /// <summary>
    /// Данные для предварительного просмотра спецификации.
    /// </summary>
    public DataTable? PreviewTable { get; set; }

    /// <summary>
    /// Порядок задействованных колонок в спецификации.
    /// </summary>
    public List<string> ColumnOrder { get; set; } = new List<string>();

    /// <summary>
    /// Only this property raises change notifications. Setting PreviewTable or ColumnOrder does not
    /// update bindings.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// Конструктор для создания элемента спецификации для экспорта.
    /// </summary>
    /// <param name="schedule">Спецификация, полученная из Revit.</param>
    /// <param name="isSelected">Признак выбора элемента спецификации для экспорта, по умолчанию false.</param>
    public ScheduleExportItem(ViewSchedule schedule, bool isSelected = false)
    {
        // Name reads Schedule on every call, so a null schedule is rejected here.
        Schedule = schedule ?? throw new System.ArgumentNullException(nameof(schedule));
        // The backing field is set directly, so no change notification fires during construction.
        this.isSelected = isSelected;
    }
}
