/*
 * Drives a Revit dialog for copying parameter values between parameters of elements in one chosen
 * category. Picking a category fetches source and writable target parameters from the model,
 * discards existing pairs and starts one empty pair. Each pair's target list is rebuilt whenever
 * its source changes, keeping only type-compatible parameters with a different name. Handlers
 * attached to pairs are stored in two dictionaries so they can be detached on removal or reset.
 * Launch copies values for every complete pair through the model, reports the total, sets
 * IsApplyRequested and raises CloseRequest.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoVex.Minor.Models;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using Category = Autodesk.Revit.DB.Category;
using Parameter = Autodesk.Revit.DB.Parameter;

namespace BrivoVex.Minor.ViewModels;

public partial class TransferValue_ViewModel : ObservableObject
{
    private readonly TransferValue_Model _model;
    /// <summary>
    /// Null until a category with parameters is loaded; UpdatePairTargets does nothing while it is
    /// null.
    /// </summary>
    private List<Parameter>? _allWritableTargetParameters;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInterfaceVisible))]
    private Category? selectedCategory;

    [ObservableProperty]
    private bool hasSelectedPair;

    public ObservableCollection<Category> Categories { get; } = [];
    public ObservableCollection<Parameter> SourceParameters { get; } = [];
    public ObservableCollection<ParameterPair> Pairs { get; } = [];

    /// <summary>
    /// Pairs and their handlers are cleared first, so no leftover pair keeps parameters from the
    /// previous category.
    /// </summary>
    partial void OnSelectedCategoryChanged(Category? value)
    {
        ClearAllPairs();
        SourceParameters.Clear();
        _allWritableTargetParameters = null;

        if (value == null)
            return;

        var (sourceParams, writableTargetParams) = _model.GetParametersForCategory(value);

        foreach (var param in sourceParams)
            SourceParameters.Add(param);
        _allWritableTargetParameters = writableTargetParams;

        // A loaded category always starts with one empty pair; the backing field is already set
        // here, so AddPair's category check passes.
        AddPair();
    }

    public bool IsInterfaceVisible => SelectedCategory != null;
    public bool IsApplyRequested { get; private set; }

    /// <summary>
    /// Keyed by pair because each handler is a lambda capturing its pair, and only the stored
    /// instance can be unsubscribed.
    /// </summary>
    private readonly Dictionary<ParameterPair, EventHandler> _pairSourceHandlers = [];
    private readonly Dictionary<ParameterPair, PropertyChangedEventHandler> _pairPropHandlers = [];

    public TransferValue_ViewModel(TransferValue_Model model)
    {
        _model = model;
        LoadCategories();
    }

    private void LoadCategories()
    {
        var cats = _model.GetAvailableCategories();
        Categories.Clear();
        foreach (var c in cats) Categories.Add(c);
    }

    private void ClearAllPairs()
    {
        // Iterates a copy, so the live collection is never enumerated while it is being emptied.
        foreach (var p in Pairs.ToList())
        {
            if (_pairSourceHandlers.TryGetValue(p, out var srcHandler))
            {
                p.SelectedSourceChanged -= srcHandler;
                _pairSourceHandlers.Remove(p);
            }

            if (_pairPropHandlers.TryGetValue(p, out var propHandler))
            {
                p.PropertyChanged -= propHandler;
                _pairPropHandlers.Remove(p);
            }
        }

        Pairs.Clear();
        UpdatePairStates();
        // With Pairs empty this sets HasSelectedPair to false.
        UpdateHasSelectedPair();
    }

    [RelayCommand]
    private void AddPair()
    {
        if (SelectedCategory == null) return;

        var newPair = new ParameterPair();

        // A source change reaches UpdatePairTargets through both this event and PropertyChanged;
        // the rebuild clears and refills the list, so repeating it gives the same result.
        EventHandler srcHandler = (_, _) => UpdatePairTargets(newPair);
        newPair.SelectedSourceChanged += srcHandler;
        _pairSourceHandlers[newPair] = srcHandler;

        PropertyChangedEventHandler propHandler = (_, e) =>
        {
            if (e.PropertyName == nameof(ParameterPair.SelectedSourceParam))
            {
                // A target chosen for the old source may not suit the new one, so it is dropped.
                newPair.SelectedTargetParam = null;
                UpdatePairTargets(newPair);
            }

            if (e.PropertyName == nameof(ParameterPair.SelectedSourceParam) ||
                e.PropertyName == nameof(ParameterPair.SelectedTargetParam))
            {
                UpdateHasSelectedPair();
            }
        };
        newPair.PropertyChanged += propHandler;
        _pairPropHandlers[newPair] = propHandler;

        Pairs.Add(newPair);
        UpdatePairStates();
        UpdateHasSelectedPair();
    }

    [RelayCommand]
    private void RemovePair(ParameterPair? pair)
    {
        // The last remaining pair can't be removed, so at least one pair stays visible.
        if (pair == null || Pairs.Count <= 1) return;

        if (_pairSourceHandlers.TryGetValue(pair, out var srcHandler))
        {
            pair.SelectedSourceChanged -= srcHandler;
            _pairSourceHandlers.Remove(pair);
        }

        if (_pairPropHandlers.TryGetValue(pair, out var propHandler))
        {
            pair.PropertyChanged -= propHandler;
            _pairPropHandlers.Remove(pair);
        }

        Pairs.Remove(pair);
        UpdatePairStates();
        UpdateHasSelectedPair();
    }

    private void UpdatePairStates()
    {
        for (var i = 0; i < Pairs.Count; i++)
            Pairs[i].IsFirstPair = i == 0;
    }

    private void UpdatePairTargets(ParameterPair pair)
    {
        if (pair is null || _allWritableTargetParameters is null)
            return;

        pair.TargetParameters.Clear();
        if (pair.SelectedSourceParam is null)
            return;

        var sourceParamName = pair.SelectedSourceParam.Definition?.Name;
        var sourceType = pair.SelectedSourceParam.StorageType;

        // Example: a Double source named "Width" keeps Double and String targets, excludes a
        // target named "width" (case-insensitive), and lists the rest alphabetically.
        var compatibleTargets = _allWritableTargetParameters
            .Where(p => !string.Equals(p.Definition?.Name, sourceParamName, StringComparison.OrdinalIgnoreCase))
            .Where(p => IsTargetTypeCompatible(sourceType, p.StorageType))
            .OrderBy(p => p.Definition?.Name);

        foreach (var target in compatibleTargets)
            pair.TargetParameters.Add(target);

        // The list was rebuilt, so any earlier target choice is reset and the Apply state
        // recomputed.
        pair.SelectedTargetParam = null;
        UpdateHasSelectedPair();
    }

    private void UpdateHasSelectedPair()
    {
        // True when at least one pair has both a source and a target.
        HasSelectedPair = Pairs.Any(p => p.SelectedSourceParam != null && p.SelectedTargetParam != null);
    }

    /// <summary>
    /// Integer and Double values may also go into String targets; String and ElementId only match
    /// their own type; any other storage type has no targets.
    /// </summary>
    private bool IsTargetTypeCompatible(StorageType sourceType, StorageType targetType)
    {
        return sourceType switch
        {
            StorageType.String => targetType == StorageType.String,
            StorageType.Integer => targetType == StorageType.Integer || targetType == StorageType.String,
            StorageType.Double => targetType == StorageType.Double || targetType == StorageType.String,
            StorageType.ElementId => targetType == StorageType.ElementId,
            _ => false
        };
    }

    public partial class ParameterPair : ObservableObject
    {
        /// <summary>
        /// Raised from the generated change hook, so it fires only when the source value actually
        /// changes.
        /// </summary>
        internal event EventHandler? SelectedSourceChanged;

        [ObservableProperty]
        private bool isFirstPair;

        [ObservableProperty]
        private Parameter? selectedSourceParam;

        [ObservableProperty]
        private Parameter? selectedTargetParam;

        partial void OnSelectedSourceParamChanged(Parameter? value) => SelectedSourceChanged?.Invoke(this, EventArgs.Empty);

        public ObservableCollection<Parameter> TargetParameters { get; } = [];
    }

    public event EventHandler? CloseRequest;

    [RelayCommand]
    private void RaiseCloseRequest()
    {
        CloseRequest?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void LaunchButton()
    {
        if (SelectedCategory is null)
        {
            NotificationManager.Show("Перенос значений", "Выберите категорию элементов.");
            return;
        }

        // Pairs is never null here, and a selected category normally has at least one pair, so
        // this mainly guards an empty list.
        if (Pairs is null || Pairs.Count == 0)
        {
            NotificationManager.Show("Перенос значений", "Нет пар параметров для обработки.");
            return;
        }

        // Sums the element counts returned by the model for each pair; pairs missing either
        // parameter are skipped silently.
        var totalUpdated = 0;
        var anyValid = false;
        foreach (var pair in Pairs)
        {
            if (pair.SelectedSourceParam is not null && pair.SelectedTargetParam is not null)
            {
                anyValid = true;
                totalUpdated += _model.CopyParameterValues(SelectedCategory, pair.SelectedSourceParam, pair.SelectedTargetParam);
            }
        }

        // When no pair was complete, nothing was copied and the dialog stays open.
        if (!anyValid)
        {
            NotificationManager.Show("Перенос значений", "Выберите параметры-источник и параметр-назначение хотя бы в одной паре.");
            return;
        }

        NotificationManager.Show("Перенос значений", $"Обновлено элементов: {totalUpdated}", NotificationType.Success);
        // Set before CloseRequest fires, so a listener can read it while handling the close.
        IsApplyRequested = true;
        RaiseCloseRequest();
    }
}
