using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoVex.Minor.Models;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;

namespace BrivoVex.Minor.ViewModels;

/// <summary>
/// ViewModel окна добавления фитингов из каталога семейств.
/// </summary>
public partial class AddFittings_ViewModel : ObservableObject
{
    /// <summary>Значение фильтра "Все".</summary>
    private const string AllItemsOption = "Все";
    /// <summary>Модель работы окна фитингов.</summary>
    private readonly AddFittings_Model _model;
    /// <summary>Флаг внутреннего обновления состояния выбора.</summary>
    private bool _isSelectionStateUpdate;
    /// <summary>Полный набор фитингов из каталога.</summary>
    private System.Collections.Generic.List<AddFittingsCatalogItem> _allFittings = new System.Collections.Generic.List<AddFittingsCatalogItem>();
    /// <summary>Значения фильтра по группам семейств.</summary>
    [ObservableProperty]
    private ObservableCollection<string> _fittingGroupOptions = new ObservableCollection<string>();
    /// <summary>Выбранная группа семейств.</summary>
    [ObservableProperty]
    private string _selectedFittingGroup = AllItemsOption;
    /// <summary>Отфильтрованные фитинги для отображения в окне.</summary>
    [ObservableProperty]
    private ObservableCollection<AddFittingsCatalogItem> _filteredFittings = new ObservableCollection<AddFittingsCatalogItem>();
    /// <summary>Поисковый запрос по каталогу фитингов.</summary>
    [ObservableProperty]
    private string _searchText = string.Empty;
    /// <summary>Показывать все семейства или только не загруженные в текущий проект.</summary>
    [ObservableProperty]
    private bool _showAllItems;
    /// <summary>Информация о состоянии каталога и текущего фильтра лотков.</summary>
    [ObservableProperty]
    private string _appStateInfo = string.Empty;
    /// <summary>Общее состояние выбора отфильтрованных строк.</summary>
    [ObservableProperty]
    private bool? _isAllFilteredSelected = false;
    /// <summary>Количество выбранных фитингов.</summary>
    [ObservableProperty]
    private int _selectedCount;
    /// <summary>Признак активного фильтра по лоткам.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TraySelectionButtonText))]
    private bool _hasTrayFilter;

    /// <summary>
    /// Инициализирует ViewModel окна фитингов.
    /// </summary>
    /// <param name="model">Модель работы с окном.</param>
    public AddFittings_ViewModel(AddFittings_Model model)
    {
        // ReloadCatalog needs the model. On the first call the list is still empty, so no
        // selection is carried over.
        _model = model ?? throw new ArgumentNullException(nameof(model));
        ReloadCatalog();
        RefreshSelectionInfo();
    }

    /// <summary>
    /// Внутрення событие запроса закрытия окна.
    /// </summary>
    public event EventHandler CloseRequest;

    /// <summary>Признак запроса применения результата.</summary>
    public bool IsApplyRequested { get; private set; }
    /// <summary>Признак запроса смены выбора лотков.</summary>
    public bool IsTraySelectionRequested { get; private set; }
    /// <summary>Признак запроса сброса фильтра по лоткам.</summary>
    public bool IsTrayFilterResetRequested { get; private set; }
    /// <summary>Текст кнопки выбора лотков в окне.</summary>
    public string TraySelectionButtonText => HasTrayFilter ? "Изменить лотки" : "Выбрать лотки";

        /// <summary>
    /// Перезагружает каталог фитингов и сохраняет текущие отметки выбора.
    /// </summary>
    public void ReloadCatalog()
    {
        // Selection survives a reload by FamilyKey, compared case-insensitively. Families missing
        // from the new catalog lose their mark, and every new row that shares a selected key
        // becomes selected.
        var selectedFamilyKeys = _allFittings
            .Where(item => item.IsSelected)
            .Select(item => item.FamilyKey)
            .ToHashSet(System.StringComparer.CurrentCultureIgnoreCase);

        // Handlers come off the old rows before the list is replaced, so rows dropped from the
        // catalog can no longer refresh this view model.
        DetachCatalogItemHandlers(_allFittings);
        _allFittings = _model.GetCatalogItems().ToList();

        foreach (var item in _allFittings)
        {
            // Marks are restored before handlers are attached, so these assignments do not trigger
            // a recount for each row.
            item.IsSelected = selectedFamilyKeys.Contains(item.FamilyKey);
        }

        AttachCatalogItemHandlers(_allFittings);
        SyncTrayFilterState();
        // Setting SelectedFittingGroup here re-runs ApplyFilters only when the value actually
        // changes. The call below is still needed for an unchanged group.
        UpdateFilterOptions();
        ApplyFilters();
    }

    /// <summary>
    /// Сбрасывает признаки запроса закрытия окна между вызовами.
    /// </summary>
    public void ResetRequestState()
    {
        // Clears the flags before the window is shown again, so an earlier request is not acted on
        // twice.
        IsApplyRequested = false;
        IsTraySelectionRequested = false;
        IsTrayFilterResetRequested = false;
    }

    /// <summary>
    /// Обновляет сводную информацию о выборе и состоянии каталога.
    /// </summary>
    public void RefreshSelectionInfo()
    {
        SyncTrayFilterState();
        RefreshSelectionAggregateState();
        UpdateAppStateInfo();
    }

    /// <summary>
    /// Возвращает выбранные фитинги из текущего каталога.
    /// </summary>
    /// <returns>Список выбранных записей каталога.</returns>
    public System.Collections.Generic.IReadOnlyList<AddFittingsCatalogItem> GetSelectedFittings()
    {
        return _allFittings.Where(item => item.IsSelected).ToList();
    }

    /// <summary>
    /// Подтверждает выбранные фитинги и закрывает окно.
    /// </summary>
    [RelayCommand]
    private void Apply()
    {
        // SelectedCount includes hidden rows, so Apply proceeds even when no visible row is
        // checked.
        if (SelectedCount == 0)
        {
            NotificationManager.Show(
                "Добавление фитингов",
                "Выберите хотя бы одно семейство.",
                NotificationType.Warning);
            return;
        }

        // Exactly one request flag is true when the window closes. The caller reads them to decide
        // what to do next.
        IsTraySelectionRequested = false;
        IsTrayFilterResetRequested = false;
        IsApplyRequested = true;
        RaiseCloseRequest();
    }

    /// <summary>
    /// Запрашивает смену области выбора лотков и закрывает окно.
    /// </summary>
    [RelayCommand]
    private void SelectCableTrays()
    {
        IsApplyRequested = false;
        IsTrayFilterResetRequested = false;
        IsTraySelectionRequested = true;
        RaiseCloseRequest();
    }

    /// <summary>
    /// Запрашивает сброс фильтра по области лотков.
    /// </summary>
    [RelayCommand]
    private void ResetTrayFilter()
    {
        IsApplyRequested = false;
        IsTraySelectionRequested = false;
        IsTrayFilterResetRequested = true;
        RaiseCloseRequest();
    }

    /// <summary>
    /// Выполняет запрос на закрытие окна.
    /// </summary>
    [RelayCommand]
    private void RaiseCloseRequest()
    {
        CloseRequest?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Применяет фильтры при смене группы семейств.
    /// </summary>
    /// <param name="value">Новая группа.</param>
    partial void OnSelectedFittingGroupChanged(string value)
    {
        ApplyFilters();
    }

    /// <summary>
    /// Применяет фильтры при изменении поискового запроса.
    /// </summary>
    /// <param name="value">Новый запрос.</param>
    partial void OnSearchTextChanged(string value)
    {
        ApplyFilters();
    }

    /// <summary>
    /// Применяет фильтры при переключении показа всех семейств.
    /// </summary>
    /// <param name="value">Новое значение переключателя.</param>
    partial void OnShowAllItemsChanged(bool value)
    {
        ApplyFilters();
    }

    /// <summary>
    /// Отмечает или снимает отметку со всех отфильтрованных строк по общему чекбоксу.
    /// </summary>
    /// <param name="value">Новое состояние общего чекбокса.</param>
    partial void OnIsAllFilteredSelectedChanged(bool? value)
    {
        // RefreshSelectionAggregateState sets this property while the flag is raised, so its own
        // writes never reach the rows. Null is the mixed state and changes nothing.
        if (_isSelectionStateUpdate || !value.HasValue)
        {
            return;
        }

        _isSelectionStateUpdate = true;
        try
        {
            // Only rows that pass the current filters are changed. Hidden rows keep their marks.
            foreach (var item in FilteredFittings)
            {
                item.IsSelected = value.Value;
            }
        }
        finally
        {
            _isSelectionStateUpdate = false;
        }

        // Recalculated after the loop so the checkbox and counter reflect the final state of all
        // rows.
        RefreshSelectionAggregateState();
        UpdateAppStateInfo();
    }

    /// <summary>
    /// Обновляет доступные варианты фильтра по группам.
    /// </summary>
    private void UpdateFilterOptions()
    {
        var previousGroup = SelectedFittingGroup;

        // "Все" always comes first. Group names are made distinct case-insensitively, so the first
        // spelling met is the one listed.
        FittingGroupOptions = new ObservableCollection<string>(new[] { AllItemsOption }
            .Concat(_allFittings
                .Select(item => item.GroupName)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)));

        // The previous group is kept if it still exists in the new catalog. Otherwise the filter
        // falls back to "Все".
        SelectedFittingGroup = ResolveOption(FittingGroupOptions, previousGroup);
    }

    /// <summary>
    /// Применяет текущие фильтры к отображаемому списку фитингов.
    /// </summary>
    private void ApplyFilters()
    {
        IEnumerable<AddFittingsCatalogItem> filteredItems = _allFittings;

        // Empty, whitespace or "Все" all mean no group filter.
        if (!string.IsNullOrWhiteSpace(SelectedFittingGroup) &&
            !string.Equals(SelectedFittingGroup, AllItemsOption, StringComparison.CurrentCultureIgnoreCase))
        {
            filteredItems = filteredItems.Where(item =>
                string.Equals(item.GroupName, SelectedFittingGroup, StringComparison.CurrentCultureIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            filteredItems = filteredItems.Where(item => item.MatchesSearch(SearchText));
        }

        // By default only families not yet loaded into the project are shown.
        if (!ShowAllItems)
        {
            filteredItems = filteredItems.Where(item => !item.IsLoadedToProject);
        }

        // A new collection is built on each pass, sorted by Name case-insensitively.
        FilteredFittings = new ObservableCollection<AddFittingsCatalogItem>(
            filteredItems.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase));

        // The checkbox state depends on the new filtered set, so it is recalculated here.
        RefreshSelectionAggregateState();
        UpdateAppStateInfo();
    }

    /// <summary>
    /// Обновляет строку состояния окна и информацию о текущем фильтре.
    /// </summary>
    private void UpdateAppStateInfo()
    {
        // The catalog and loaded counts cover all rows. Only "показано" reflects the current
        // filter.
        int loadedCount = _allFittings.Count(item => item.IsLoadedToProject);
        AppStateInfo = $"{_model.GetTrayFilterSummary()}{Environment.NewLine}Каталог: {_allFittings.Count} семейств, " +
            $"{loadedCount} уже загружено, показано {FilteredFittings.Count}, выбрано {SelectedCount}.";
    }

    /// <summary>
    /// Синхронизирует признак активности фильтра лотков с моделью.
    /// </summary>
    private void SyncTrayFilterState()
    {
        HasTrayFilter = _model.IsTrayFilterActive;
    }

    /// <summary>
    /// Подбирает доступный вариант фильтра с сохранением текущего выбора.
    /// </summary>
    /// <param name="options">Список доступных вариантов.</param>
    /// <param name="currentValue">Текущее значение фильтра.</param>
    /// <returns>Выбранный или базовый вариант фильтра.</returns>
    private static string ResolveOption(IEnumerable<string> options, string currentValue)
    {
        // An empty or whitespace value means no group filter.
        if (string.IsNullOrWhiteSpace(currentValue))
        {
            return AllItemsOption;
        }

        // Returns the option's own spelling, so a differently cased current value is normalised to
        // the listed one.
        return options.FirstOrDefault(option =>
                   string.Equals(option, currentValue, StringComparison.CurrentCultureIgnoreCase)) ??
               AllItemsOption;
    }

    /// <summary>
    /// Подключает обработчики изменения состояния строк каталога.
    /// </summary>
    /// <param name="items">Строки каталога.</param>
    private void AttachCatalogItemHandlers(System.Collections.Generic.IEnumerable<AddFittingsCatalogItem> items)
    {
        foreach (var item in items)
        {
            item.PropertyChanged += OnCatalogItemPropertyChanged;
        }
    }

    /// <summary>
    /// Отключает обработчики изменения состояния строк каталога.
    /// </summary>
    /// <param name="items">Строки каталога.</param>
    private void DetachCatalogItemHandlers(System.Collections.Generic.IEnumerable<AddFittingsCatalogItem> items)
    {
        foreach (var item in items)
        {
            item.PropertyChanged -= OnCatalogItemPropertyChanged;
        }
    }

    /// <summary>
    /// Обновляет агрегирующие значения состояния при изменении строки каталога.
    /// </summary>
    /// <param name="sender">Источник события.</param>
    /// <param name="e">Аргументы события.</param>
    private void OnCatalogItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two properties affect the counters and checkbox. Other changes are ignored.
        if (e.PropertyName != nameof(AddFittingsCatalogItem.IsSelected) &&
            e.PropertyName != nameof(AddFittingsCatalogItem.IsLoadedToProject))
        {
            return;
        }

        RefreshSelectionAggregateState();
        UpdateAppStateInfo();
    }

    /// <summary>
    /// Пересчитывает количество выбранных строк и состояние общего чекбокса.
    /// </summary>
    private void RefreshSelectionAggregateState()
    {
        // The count covers the whole catalog, including rows hidden by filters.
        SelectedCount = _allFittings.Count(item => item.IsSelected);

        _isSelectionStateUpdate = true;
        try
        {
            // An empty list shows an unchecked box instead of counting as "all selected".
            if (FilteredFittings.Count == 0)
            {
                IsAllFilteredSelected = false;
                return;
            }

            int selectedInFilterCount = FilteredFittings.Count(item => item.IsSelected);
            // Example: with 5 rows shown, 5 selected gives true, 2 gives null (mixed) and 0 gives
            // false.
            IsAllFilteredSelected = selectedInFilterCount switch
            {
                0 => false,
                var count when count == FilteredFittings.Count => true,
                _ => null
            };
        }
        finally
        {
            _isSelectionStateUpdate = false;
        }
    }
}
