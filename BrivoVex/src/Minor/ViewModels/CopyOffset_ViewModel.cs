using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoVex.Minor.Models;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrivoVex.Minor.ViewModels;

/// <summary>
/// ViewModel команды копирования элементов с вертикальным отступом.
/// </summary>
public partial class CopyOffset_ViewModel : ObservableObject
{
    // =========================================================
    // FIELDS
    // =========================================================

    private const string DialogTitle = "Копирование с отступом";
    private const int MinCopyCount = 1;
    private const int MaxCopyCount = 15;
    private readonly CopyOffset_Model _model;

    /// <summary>
    /// Kept as text so the box can hold unfinished input; it is parsed only on launch.
    /// </summary>
    [ObservableProperty]
    private string _offsetMm = "300";

    /// <summary>
    /// IsDirectionUp is computed from this field, so it is notified with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirectionUp))]
    private bool _isDirectionDown;

    [ObservableProperty]
    private int _copyCount = MinCopyCount;

    [ObservableProperty]
    private string _appStateInfo = "Элементы не выбраны. Используйте предвыбор или кнопку выбора.";

    // =========================================================
    // CONSTRUCTORS
    // =========================================================

    /// <summary>
    /// Инициализирует новый экземпляр <see cref="CopyOffset_ViewModel"/>.
    /// </summary>
    /// <param name="model">Model параметров копирования.</param>
    /// <exception cref="ArgumentNullException">Выбрасывается, если <paramref name="model"/> равен null.</exception>
    public CopyOffset_ViewModel(CopyOffset_Model model)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        // The second argument to Enumerable.Range is a count, not an end value. With a minimum of
        // 1 this gives 1 to 15; a minimum of 2 would give 2 to 16, past the clamp below.
        CopyCountOptions = Enumerable.Range(MinCopyCount, MaxCopyCount).ToList();
    }

    // =========================================================
    // PROPERTIES
    // =========================================================
    
    /// <summary>
    /// Доступные значения количества копий.
    /// </summary>
    public IReadOnlyList<int> CopyCountOptions { get; }
    
    /// <summary>
    /// Флаг выбора направления копирования вверх.
    /// </summary>
    public bool IsDirectionUp => !IsDirectionDown;

    /// <summary>
    /// Смещение копирования в миллиметрах.
    /// </summary>
    public double OffsetValueMm { get; private set; }

    /// <summary>
    /// Выбранное направление копирования.
    /// </summary>
    public CopyOffsetDirection DirectionValue { get; private set; }

    /// <summary>
    /// Признак выполнения копирования после закрытия окна.
    /// </summary>
    public bool IsApplyRequested { get; private set; }

    /// <summary>
    /// Признак запроса на динамический выбор после закрытия окна.
    /// </summary>
    public bool IsSelectionRequested { get; private set; }

    #region Partial Property Methods

    /// <summary>
    /// Нормализует значение количества копий, оставляя его в диапазоне 1-15.
    /// </summary>
    /// <param name="value">Новое значение количества копий.</param>
    partial void OnCopyCountChanged(int value)
    {
        // Setting CopyCount here re-enters this method with an in-range value that passes both
        // checks, so the clamp runs only once: 0 becomes 1 and 20 becomes 15.
        if (value < MinCopyCount)
        {
            CopyCount = MinCopyCount;
            return;
        }

        if (value > MaxCopyCount)
        {
            CopyCount = MaxCopyCount;
        }
    }
    #endregion 
    // =========================================================
    // COMMANDS
    // =========================================================

    /// <summary>
    /// Подтверждает параметры копирования.
    /// </summary>
    [RelayCommand]
    private void LaunchButton()
    {
        // An empty, non-numeric, zero or negative offset keeps the window open and leaves the
        // stored results unchanged.
        if (!TryParsePositiveMm(OffsetMm, out double offsetMm))
        {
            NotificationManager.Show(DialogTitle, "Введите корректное смещение в мм (больше 0).", NotificationType.DarkRed);
            return;
        }

        // Results are stored before the close request because the caller reads them after the
        // window closes. Apply and selection are never both true here.
        OffsetValueMm = offsetMm;
        DirectionValue = IsDirectionDown ? CopyOffsetDirection.Down : CopyOffsetDirection.Up;
        IsSelectionRequested = false;
        IsApplyRequested = true;
        RaiseCloseRequest();
    }

    /// <summary>
    /// Устанавливает количество копий из кнопки выбора значения.
    /// </summary>
    /// <param name="countValue">Строковое значение количества копий.</param>
    [RelayCommand]
    private void SetCopyCount(string countValue)
    {
        // Non-numeric or out-of-range arguments are ignored and the current count stays.
        if (int.TryParse(countValue, out int selectedCount) && selectedCount >= MinCopyCount && selectedCount <= MaxCopyCount)
        {
            CopyCount = selectedCount;
        }
    }

    /// <summary>
    /// Запрашивает закрытие окна и последующий динамический выбор элементов.
    /// </summary>
    [RelayCommand]
    private void SelectElements()
    {
        // Clearing the apply flag keeps the caller from copying when the window closes for
        // selection.
        IsApplyRequested = false;
        IsSelectionRequested = true;
        RaiseCloseRequest();
    }

    /// <summary>
    /// Отменяет операцию.
    /// </summary>
    [RelayCommand]
    private void RaiseCloseRequest()
    {
        // With no subscriber nothing happens and the window stays open.
        CloseRequest?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Обновляет информацию о текущем предвыборе в окне.
    /// </summary>
    /// <param name="selectedCount">Количество выбранных элементов.</param>
    public void RefreshSelectionInfo(int selectedCount)
    {
        AppStateInfo = selectedCount > 0
            ? $"Выбрано элементов: {selectedCount}."
            : "Элементы не выбраны. Используйте предвыбор или кнопку выбора.";
    }

    /// <summary>
    /// Возвращает признак запроса динамического выбора и сбрасывает флаг.
    /// </summary>
    /// <returns>true, если был запрошен выбор элементов.</returns>
    public bool TryTakeSelectionRequest()
    {
        // One-shot flag: after a true result, later calls return false until SelectElements runs
        // again.
        if (!IsSelectionRequested)
        {
            return false;
        }

        IsSelectionRequested = false;
        return true;
    }

    /// <summary>
    /// Парсит положительное значение миллиметров.
    /// </summary>
    /// <param name="input">Строка ввода.</param>
    /// <param name="value">Числовое значение.</param>
    /// <returns>true, если удалось распарсить положительное значение.</returns>
    private static bool TryParsePositiveMm(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // A comma is read as the decimal point, so "12,5" gives 12.5. A grouped value such as
        // "1,000.5" becomes "1.000.5" and is rejected.
        string normalized = input.Trim().Replace(',', '.');
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0;
    }

    #region Events

    /// <summary>
    /// Событие закрытия окна.
    /// </summary>
    public event EventHandler? CloseRequest;


    #endregion
}
