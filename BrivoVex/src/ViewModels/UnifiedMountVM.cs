/*
 * View model for a WPF window that sets up mount placement in Revit for four mount locations. Each
 * location keeps its own settings DTO in a cache that the constructor fills from MountService.
 * Switching location saves the outgoing values, reloads the location's mount types, restores the
 * cached values, reapplies the tray-article filter and refreshes whether each family is loaded in
 * the project. The Create and Select commands persist the current settings, pass this view model
 * to the handler and raise the Revit ExternalEvent, then close or hide the window. CanCreateMount
 * validates the inputs and writes a status message with its colour.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoVex.Core;
using BrivoVex.Models;
using BrivoVex.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Application = System.Windows.Application;

namespace BrivoVex.ViewModels
{
    internal partial class UnifiedMountVM : ObservableObject
    {
        /// <summary>
        /// Static brushes shared by all instances: black for normal status text, red for messages
        /// set through SetError.
        /// </summary>
        internal static readonly SolidColorBrush EnableTextColorBrush = new SolidColorBrush(Colors.Black);
        internal static readonly SolidColorBrush DisableTextColorBrush = new SolidColorBrush(Colors.Red);
        /// <summary>
        /// Default step text, used at start and whenever a cached DTO holds an empty step.
        /// </summary>
        private static readonly string StepOfMountTextDefault = "1000";

        /// <summary>
        /// Set from outside through the write-only property; until then close, hide and show do
        /// nothing.
        /// </summary>
        private Window? _windowReference;
        public Window? AssociatedWindow { set { _windowReference = value; } }

        [RelayCommand]
        private void RaiseCloseRequest() => _windowReference?.Close();

        [RelayCommand]
        private void RaiseHideRequest() => _windowReference?.Hide();

        /// <summary>
        /// Off the window's dispatcher thread, Show and Activate are queued with BeginInvoke, so
        /// this method returns before the window appears.
        /// </summary>
        public void ShowAssociatedWindow()
        {
            if (_windowReference == null) return;
            if (_windowReference.Dispatcher.CheckAccess())
            {
                _windowReference.Show();
                _windowReference.Activate();
            }
            else
            {
                _windowReference.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    _windowReference.Show();
                    _windowReference.Activate();
                }));
            }
        }

        /// <summary>
        /// The handler receives this view model through SetRequest before Raise, and reads the
        /// request from it.
        /// </summary>
        protected readonly ExternalEvent _externalEvent;
        protected readonly MountExternalEventHandler _handler;
        private readonly MountService _mountService;
        private readonly ProjectFamilyService _projectFamilyService;
        private readonly Document _revitDocument;

        /// <summary>
        /// Fixed set of four locations; the constructor loads one cache entry for each of them.
        /// </summary>
        public ObservableCollection<MountLocation> MountLocations { get; } = new ObservableCollection<MountLocation>
        {
            MountLocation.Ceiling,
            MountLocation.Wall,
            MountLocation.Floor,
            MountLocation.Vertical
        };

        /// <summary>
        /// Changing this runs the generated OnSelectedMountLocationChanged hook below, which swaps
        /// the per-location settings, and notifies every derived visibility flag.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCeiling))]
        [NotifyPropertyChangedFor(nameof(IsWall))]
        [NotifyPropertyChangedFor(nameof(IsFloor))]
        [NotifyPropertyChangedFor(nameof(IsVertical))]
        [NotifyPropertyChangedFor(nameof(IsOffsetVisible))]
        [NotifyPropertyChangedFor(nameof(IsLeftRightVisible))]
        [NotifyPropertyChangedFor(nameof(IsFrontBackVisible))]
        [NotifyPropertyChangedFor(nameof(IsLevelSetVisible))]
        [NotifyPropertyChangedFor(nameof(DisplayName))]
        private MountLocation _selectedMountLocation;

        public MountLocation Location => SelectedMountLocation;
        public string DisplayName => "Создание креплений";
        internal string SettingsName => GetType().Name;

        /// <summary>
        /// Set by each command before the event is raised, so the handler can tell a create request
        /// from a select-only request.
        /// </summary>
        private MountActionType _currentAction;
        public MountActionType CurrentAction
        {
            get => _currentAction;
            set => SetProperty(ref _currentAction, value);
        }

        /// <summary>
        /// Per-location settings held in memory; OnSaveSettings persists only the entry of the
        /// current location.
        /// </summary>
        private readonly Dictionary<MountLocation, UnifiedMountSettingsDTO> _settingsCache = new();

        [ObservableProperty] private bool _isDoCoreCommand;
        [ObservableProperty] private string _appStateInfo = string.Empty;
        [ObservableProperty] private SolidColorBrush _appStateInfoTextColor = EnableTextColorBrush;
        /// <summary>
        /// The displayed list, a filtered subset of AllMounts when a tray article or article set
        /// applies.
        /// </summary>
        [ObservableProperty] private ObservableCollection<BimDefinedElement> _typesOfMount;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CreateMountCommand))]
        private BimDefinedElement _typeOfMountSelected;

        [ObservableProperty] private ObservableCollection<BimDefinedLevelElement> _levelsOfHostModel;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CreateMountCommand))]
        private BimDefinedLevelElement _levelOfHostModelSelected;

        /// <summary>
        /// Kept as text and parsed only in CanCreateMount, so invalid input can be typed and is
        /// reported there.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CreateMountCommand))]
        private string _stepOfMount = StepOfMountTextDefault;

        [ObservableProperty] private string _noteForMount;
        [ObservableProperty] private ObservableCollection<string> _trayTypes;

        /// <summary>
        /// Handwritten so the family filter reruns only when SetProperty reports a real change.
        /// </summary>
        private string _selectedTrayType;
        public string SelectedTrayType
        {
            get => _selectedTrayType;
            set
            {
                if (SetProperty(ref _selectedTrayType, value))
                    OnSelectedTrayTypeChanged(value);
            }
        }

        /// <summary>
        /// SelectElements sets this to true before raising the event.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SelectElementsCommand))]
        private bool _forceManualSelection;

        /// <summary>
        /// Articles last passed to UpdateTrayTypes, stored as the same list reference; used for the
        /// combined filter when no single article is chosen.
        /// </summary>
        public List<string> CurrentSelectedTrayTypes { get; set; } = new List<string>();
        /// <summary>
        /// Unfiltered mount types for the current location, replaced on every location change; each
        /// filter starts from it.
        /// </summary>
        protected IEnumerable<BimDefinedElement> AllMounts { get; set; } = new List<BimDefinedElement>();

        [ObservableProperty] private ObservableCollection<BimDefinedLevelElement> _levelsOfSetMountModel;
        [ObservableProperty] private BimDefinedLevelElement _levelSetMountSelected;
        [ObservableProperty] private bool _isLeftMountSet = true;
        [ObservableProperty] private bool _isFrontMountSet = true;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CreateMountCommand))]
        private string _offsetFromLevel = string.Empty;

        /// <summary>
        /// Derived flags: offset and binding level appear only for ceiling, left/right for ceiling,
        /// wall and floor, front/back only for vertical.
        /// </summary>
        public bool IsCeiling => SelectedMountLocation == MountLocation.Ceiling;
        public bool IsWall => SelectedMountLocation == MountLocation.Wall;
        public bool IsFloor => SelectedMountLocation == MountLocation.Floor;
        public bool IsVertical => SelectedMountLocation == MountLocation.Vertical;
        public bool IsOffsetVisible => IsCeiling;
        public bool IsLeftRightVisible => IsCeiling || IsWall || IsFloor;
        public bool IsFrontBackVisible => IsVertical;
        public bool IsLevelSetVisible => IsCeiling;

        /// <summary>
        /// Order matters: levels and the settings cache must exist before SelectedMountLocation is
        /// set, because its change hook reads both.
        /// </summary>
        public UnifiedMountVM(
            MountLocation initialLocation,
            InitAppStateMount modelState,
            ExternalEvent exEvent,
            MountExternalEventHandler handler,
            Document document)
        {
            _mountService = new MountService();
            _projectFamilyService = new ProjectFamilyService(document);
            _revitDocument = document;
            _externalEvent = exEvent;
            _handler = handler;

            // Two separate collection instances over the same level items, one for the host level
            // and one for the binding level.
            LevelsOfHostModel = new ObservableCollection<BimDefinedLevelElement>(modelState.Levels);
            LevelsOfSetMountModel = new ObservableCollection<BimDefinedLevelElement>(modelState.Levels);

            foreach (var loc in MountLocations)
            {
                _settingsCache[loc] = _mountService.LoadSettings(loc);
            }

            SelectedMountLocation = initialLocation;

            // Any property change re-evaluates CreateMount except the two status properties;
            // CanCreateMount writes those itself, so including them would make each evaluation
            // trigger another.
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(AppStateInfo) or nameof(AppStateInfoTextColor))
                    return;
                CreateMountCommand.NotifyCanExecuteChanged();
            };

            if (TrayTypes != null && TrayTypes.Any())
            {
                if (string.IsNullOrEmpty(SelectedTrayType) && TrayTypes.Count > 0)
                    SelectedTrayType = TrayTypes.First();
                else
                    OnSelectedTrayTypeChanged(SelectedTrayType);
            }
        }

        /// <summary>
        /// Leaves the services, document, handler and event null; the commands then skip raising
        /// the event and UpdateAvailabilityStatus returns at once.
        /// </summary>
        public UnifiedMountVM()
        {
        }

        /// <summary>
        /// Stores the articles, then on the UI thread replaces TrayTypes, clears the single
        /// selection and applies the combined filter. The explicit filter call covers the case
        /// where SelectedTrayType was already null, because the setter then runs no change handler.
        /// </summary>
        public void UpdateTrayTypes(List<string> types)
        {
            CurrentSelectedTrayTypes = types;

            InvokeOnUIThread(() =>
            {
                TrayTypes = new ObservableCollection<string>(types);
                SelectedTrayType = null;
                ApplyFilterForCurrentTrayTypes();
            });
        }

        /// <summary>
        /// Runs the action synchronously: through Dispatcher.Invoke when called off the UI thread,
        /// otherwise inline. With no Application.Current the comparison is false and the action
        /// runs inline.
        /// </summary>
        private void InvokeOnUIThread(System.Action action)
        {
            if (Application.Current?.Dispatcher.CheckAccess() == false)
            {
                Application.Current.Dispatcher.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// A blank article falls back to the combined filter, or to the full list when no articles
        /// are stored. Any exception from the service also shows the full list rather than an empty
        /// one.
        /// </summary>
        private void OnSelectedTrayTypeChanged(string selectedArticle)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(selectedArticle))
                {
                    if (CurrentSelectedTrayTypes.Count > 0)
                        ApplyFilterForCurrentTrayTypes();
                    else
                        FilterTypesByFamilyNames(null);
                    return;
                }

                var familyNames = _mountService.GetCompatibleFamilyNamesForTrayArticle(selectedArticle);
                FilterTypesByFamilyNames(familyNames);
            }
            catch
            {
                FilterTypesByFamilyNames(null);
            }
        }

        /// <summary>
        /// Same fallback rules as the single-article path, but the service receives the whole
        /// stored article list.
        /// </summary>
        private void ApplyFilterForCurrentTrayTypes()
        {
            try
            {
                if (CurrentSelectedTrayTypes.Count == 0)
                {
                    FilterTypesByFamilyNames(null);
                    return;
                }

                var familyNames = _mountService.GetCompatibleFamilyNamesForTrayArticles(CurrentSelectedTrayTypes);
                FilterTypesByFamilyNames(familyNames);
            }
            catch
            {
                FilterTypesByFamilyNames(null);
            }
        }

        /// <summary>
        /// A null argument means no filter; a non-null empty sequence yields an empty list. Names
        /// are trimmed and compared without regard to case: for [" Clip-A ", ""] the set is
        /// {"Clip-A"}, so a mount named "clip-a" stays and a mount with a blank name is dropped.
        /// </summary>
        public void FilterTypesByFamilyNames(IEnumerable<string> familyNames)
        {
            // The snapshot is taken on the calling thread; only the assignment and the status
            // refresh go to the UI thread.
            var all = AllMounts?.ToList() ?? new List<BimDefinedElement>();

            if (familyNames == null)
            {
                InvokeOnUIThread(() =>
                {
                    TypesOfMount = new ObservableCollection<BimDefinedElement>(all);
                    UpdateAvailabilityStatus();
                });
                return;
            }

            var namesSet = new HashSet<string>(
                familyNames.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()),
                StringComparer.OrdinalIgnoreCase);

            var filtered = all
                .Where(m => !string.IsNullOrWhiteSpace(m.Name) && namesSet.Contains(m.Name.Trim()))
                .ToList();

            InvokeOnUIThread(() =>
            {
                TypesOfMount = new ObservableCollection<BimDefinedElement>(filtered);
                UpdateAvailabilityStatus();
            });
        }

        /// <summary>
        /// Asks the family service once for all visible names, then marks each item. Blank names
        /// are marked unavailable, and other names match loaded families case-insensitively.
        /// </summary>
        public void UpdateAvailabilityStatus()
        {
            if (_revitDocument == null || _projectFamilyService == null || TypesOfMount == null) return;

            var names = TypesOfMount.Select(m => m.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            var existingFamilies = _projectFamilyService.GetLoadedFamilyNameLookup(names);

            foreach (var mount in TypesOfMount)
            {
                if (string.IsNullOrWhiteSpace(mount.Name))
                {
                    mount.IsAvailableInProject = false;
                    continue;
                }
                mount.IsAvailableInProject = existingFamilies.Contains(mount.Name, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Settings are saved first so they persist even if the Revit side fails. When the handler
        /// or event is missing, the window still closes without sending a request.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCreateMount))]
        private void CreateMount(object obj)
        {
            CurrentAction = MountActionType.Create;
            OnSaveSettings();

            if (_handler != null && _externalEvent != null)
            {
                _handler.SetRequest(this);
                _externalEvent.Raise();
                AppStateInfo = "Запрос отправлен в Revit...";
                AppStateInfoTextColor = EnableTextColorBrush;
            }
            RaiseCloseRequest();
        }

        /// <summary>
        /// Hides rather than closes, so the same window instance can be shown again with
        /// ShowAssociatedWindow after the user picks elements in the model.
        /// </summary>
        [RelayCommand]
        private void SelectElements(object obj)
        {
            CurrentAction = MountActionType.SelectOnly;
            ForceManualSelection = true;

            OnSaveSettings();

            if (_handler != null && _externalEvent != null)
            {
                _handler.SetRequest(this);
                _externalEvent.Raise();
                AppStateInfo = "Выберите элементы в модели Revit...";
                AppStateInfoTextColor = EnableTextColorBrush;
            }
            RaiseHideRequest();
        }

        /// <summary>
        /// Status text used by validation and available to callers such as the handler; it always
        /// turns the text red.
        /// </summary>
        public void SetError(string msg)
        {
            AppStateInfo = msg;
            AppStateInfoTextColor = DisableTextColorBrush;
        }

        /// <summary>
        /// Null selections are stored as new empty elements, so the cache never holds null for
        /// these three fields.
        /// </summary>
        private void SaveToCache(MountLocation location)
        {
            var dto = new UnifiedMountSettingsDTO
            {
                TypeOfMountSelected = TypeOfMountSelected ?? new BimDefinedElement(),
                LevelOfHostModelSelected = LevelOfHostModelSelected ?? new BimDefinedLevelElement(),
                StepOfMount = StepOfMount,
                NoteForMount = NoteForMount,
                LevelSetMountSelected = LevelSetMountSelected ?? new BimDefinedLevelElement(),
                IsLeftMountSet = IsLeftMountSet,
                IsFrontMountSet = IsFrontMountSet,
                OffsetFromLevel = OffsetFromLevel,
            };
            _settingsCache[location] = dto;
        }

        /// <summary>
        /// A missing entry is loaded from the service and cached. The mount type is cleared when
        /// not found in the current list, while both levels keep their present value when the
        /// cached one is not found.
        /// </summary>
        private void LoadFromCache(MountLocation location)
        {
            if (!_settingsCache.TryGetValue(location, out var dto))
            {
                dto = _mountService.LoadSettings(location);
                _settingsCache[location] = dto;
            }

            if (dto.TypeOfMountSelected != null)
            {
                // Matching uses Equals against the current list. If the cached family is not
                // found, the selection is cleared, so another location's family is not kept.
                TypeOfMountSelected = TypesOfMount?.FirstOrDefault(t => t.Equals(dto.TypeOfMountSelected));
            }
            else
            {
                TypeOfMountSelected = null;
            }

            if (dto.LevelOfHostModelSelected != null)
            {
                LevelOfHostModelSelected = LevelsOfHostModel?.FirstOrDefault(l => l.Equals(dto.LevelOfHostModelSelected)) ?? LevelOfHostModelSelected;
            }

            // Example: a cached step of "" becomes "1000"; "250" is kept as is.
            StepOfMount = !string.IsNullOrEmpty(dto.StepOfMount) ? dto.StepOfMount : StepOfMountTextDefault;
            NoteForMount = dto.NoteForMount;

            if (dto.LevelSetMountSelected != null && LevelsOfSetMountModel != null)
            {
                LevelSetMountSelected = LevelsOfSetMountModel.FirstOrDefault(l => l.Equals(dto.LevelSetMountSelected)) ?? LevelSetMountSelected;
            }

            // A null or empty cached offset becomes an empty string, which CanCreateMount accepts
            // as no offset.
            OffsetFromLevel = !string.IsNullOrEmpty(dto.OffsetFromLevel) ? dto.OffsetFromLevel : string.Empty;
            IsLeftMountSet = dto.IsLeftMountSet;
            IsFrontMountSet = dto.IsFrontMountSet;
        }

        /// <summary>
        /// Copies the current UI values into the cache before persisting, so the saved DTO matches
        /// what is on screen.
        /// </summary>
        protected void OnSaveSettings()
        {
            SaveToCache(SelectedMountLocation);
            if (_settingsCache.TryGetValue(SelectedMountLocation, out var dto))
            {
                _mountService.SaveSettings(SelectedMountLocation, dto);
            }
        }

        /// <summary>
        /// Checks stop at the first failure, and each one writes its message into AppStateInfo as a
        /// side effect. Step examples: "250" passes, while "0", "-5" and "abc" fail.
        /// </summary>
        protected bool CanCreateMount(object obj)
        {
            if (TypeOfMountSelected == null) { SetError("Укажите семейство для крепления!"); return false; }
            if (LevelOfHostModelSelected == null) { SetError("Выберите уровень!"); return false; }
            // A comma is read as the decimal point, as the mappers read it, so "1,5" is 1.5.
            // "0" and negative values are rejected.
            if (!double.TryParse(StepOfMount?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var step) || step <= 0)
            {
                SetError("Укажите корректный шаг крепления!"); return false;
            }

            // Ceiling only: the binding level must lie strictly above the host level, e.g. host at
            // 0 and binding at 3000 passes, while equal elevations fail. An empty offset is
            // allowed; a non-empty one must parse.
            if (IsCeiling)
            {
                if (LevelSetMountSelected == null) { SetError("Выберите уровень привязки крепления!"); return false; }
                if (LevelSetMountSelected.Elevation <= LevelOfHostModelSelected.Elevation)
                {
                    SetError("Потолочное крепление находится в уровне пола или ниже него!"); return false;
                }
                if (!string.IsNullOrWhiteSpace(OffsetFromLevel) && !double.TryParse(OffsetFromLevel.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    SetError("Ошибка во введенном отступе от уровня!"); return false;
                }
            }

            AppStateInfo = "Все параметры корректны, можно создавать.";
            AppStateInfoTextColor = EnableTextColorBrush;
            return true;
        }

        /// <summary>
        /// Saves the outgoing values only when oldValue is a defined enum member. TypesOfMount is
        /// reset to the new location's full list before LoadFromCache, so the cached type is
        /// matched against it; the tray filter may narrow the list afterwards.
        /// </summary>
        partial void OnSelectedMountLocationChanged(MountLocation oldValue, MountLocation newValue)
        {
            if (Enum.IsDefined(typeof(MountLocation), oldValue))
                SaveToCache(oldValue);

            var types = _mountService.GetMountTypes(newValue);
            AllMounts = types;
            TypesOfMount = new ObservableCollection<BimDefinedElement>(AllMounts);

            LoadFromCache(newValue);

            // A single chosen article takes precedence over the stored article set.
            if (!string.IsNullOrEmpty(SelectedTrayType))
                OnSelectedTrayTypeChanged(SelectedTrayType);
            else if (CurrentSelectedTrayTypes.Count > 0)
                ApplyFilterForCurrentTrayTypes();

            // Covers the case where no filter ran, since the filters refresh availability
            // themselves.
            UpdateAvailabilityStatus();
        }

        /// <summary>
        /// Re-evaluates Create's CanExecute whenever the selected type, host level or step changes.
        /// </summary>
        partial void OnTypeOfMountSelectedChanged(BimDefinedElement value) => CreateMountCommand.NotifyCanExecuteChanged();
        partial void OnLevelOfHostModelSelectedChanged(BimDefinedLevelElement value) => CreateMountCommand.NotifyCanExecuteChanged();
        partial void OnStepOfMountChanged(string value) => CreateMountCommand.NotifyCanExecuteChanged();
    }
}
