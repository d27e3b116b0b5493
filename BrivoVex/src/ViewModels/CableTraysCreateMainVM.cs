/*
 * Backs a WPF window for choosing a cable tray from a catalogue and placing it in a Revit
 * document. The constructor takes trays, levels and type lists from an AppStateCableTrayManager,
 * wraps the trays in a filtered ICollectionView, and builds option lists for construction,
 * perforation, coating and four sizes, each headed by a blank "no filter" entry. Setting a filter
 * selection or the search text refreshes the tray view, and each refresh re-filters the option
 * lists so they offer only values found among the trays still shown. Commands load a tray family,
 * toggle and persist favourites, reset filters, widen the window for the filter column and create
 * the tray, reporting through AppStateInfo and its colour.
 */
using BrivoVex.Core;
using BrivoVex.Models;
using Autodesk.Revit.DB;
using BrivoVex.Services;
using BrivoVex.ViewModels.Base;
using BrivoVex.ViewModels.Commands;
using EvleTra.Utils.Filters;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace BrivoVex.ViewModels
{
    internal class CableTraysCreateMainVM : ViewModel
    {
        /// <summary>
        /// Placeholder texts shown in the type boxes when nothing is selected; the reset command
        /// and the construction setter restore them.
        /// </summary>
        private static readonly string ConstructionTrayTextDefault = "Тип лотка";
        private static readonly string PerforationTrayTypeTextDefault = "Перфорация";
        private static readonly string CoatingTrayTypeTextDefault = "Покрытие";
        private static readonly string HeightFromLevelTextDefault = "2800";
        private static readonly string CableTrayTextDefault = string.Empty;
        /// <summary>
        /// Display text of the blank first entry in every option list; that entry carries a null
        /// value, which the filters read as "no constraint".
        /// </summary>
        private static readonly string EmptyComboBoxOptionText = " ";
        /// <summary>
        /// Black marks a normal status message, and red marks an error or a missing input.
        /// </summary>
        private static readonly SolidColorBrush EnableTextColorBrush = new SolidColorBrush(Colors.Black);
        private static readonly SolidColorBrush DisableTextColorBrush = new SolidColorBrush(Colors.Red);

        /// <summary>
        /// Full option lists built once in the constructor; the matching ICollectionView properties
        /// wrap them and only hide entries, never rebuild them.
        /// </summary>
        private IEnumerable<ComboBoxOption<TrayConstractionType>> ConstructionTrayTypesDefaultView;
        private IEnumerable<ComboBoxOption<TrayPerforationType>> PerforationTrayTypesDefaultView;
        private IEnumerable<ComboBoxOption<TrayCoatingType>> CoatingTrayTypesDefaultView;
        private IEnumerable<ComboBoxOption<BimDefinedLevelElement>> LevelsOfModelDefaultView;
        private IEnumerable<ComboBoxOption<string>> WidthCableTrayDefaultView;
        private IEnumerable<ComboBoxOption<string>> HeightCableTrayDefaultView;
        private IEnumerable<ComboBoxOption<string>> LengthCableTrayDefaultView;
        private IEnumerable<ComboBoxOption<string>> ThicknessCableTrayDefaultView;
        /// <summary>
        /// Created on first use by ApplyFavorites or the favourite toggle, so it stays null when
        /// its constructor throws during loading.
        /// </summary>
        private CableTrayFavoritesService FavoritesService;

        private string _applicationVersion;
        private string _appStateInfo;
        private SolidColorBrush _appStateInfoTextColor;
        private string _constructionTrayTypeText;
        private ICollectionView _constructionTrayTypesView;
        private TrayConstractionType _constructionTrayTypeSelected;
        private string _perforationTrayTypeText;
        private ICollectionView _perforationTrayTypesView;
        private TrayPerforationType _perforationTrayTypeSelected;
        private bool _isPerforationComboBoxEnabled;
        private string _coatingTrayTypeText;
        private ICollectionView _coatingTrayTypesView;
        private TrayCoatingType _coatingTrayTypeSelected;
        private bool _isFilterColumnVisible;
        private ObservableCollection<ComboBoxOption<BimDefinedLevelElement>> _levelsOfModel;
        private BimDefinedLevelElement _levelForDrawSelected;
        private string _heightFromLevel;
        private string _routeName;
        private bool _isFavoriteOnly;
        private string _searchText = string.Empty;
        private ObservableCollection<CableTrayVM> _cableTraysVM;
        private ICollectionView _cableTraysView;
        private CableTrayVM _cableTrayVMSelected;
        private string _widthCableTrayText;
        private ICollectionView _widthCableTrayView;
        private string _widthCableTraySelected;
        private string _heightCableTrayText;
        private ICollectionView _heightCableTrayView;
        private string _heightCableTraySelected;
        private string _lengthCableTrayText;
        private ICollectionView _lengthCableTrayView;
        private string _lengthCableTraySelected;
        private string _thicknessCableTrayText;
        private ICollectionView _thicknessCableTrayView;
        private string _thicknessCableTraySelected;
        /// <summary>
        /// Records the trays created while the window is open, as elements holding only the created
        /// element's UniqueId.
        /// </summary>
        private List<BimDefinedElement> _utilityElements;

        /// <summary>
        /// Source of the document (RDoc), levels, catalogue trays and type lists; the full
        /// constructor sets it, and the parameterless constructor leaves it null.
        /// </summary>
        internal AppStateCableTrayManager AppStateManager { get; private set; }
        /// <summary>
        /// Leaves every property, view and command unset, so none of the filters or commands can
        /// run on an instance built this way.
        /// </summary>
        public CableTraysCreateMainVM()
        {
        }

        /// <summary>
        /// The order of steps matters: the tray view must exist before any setter that calls
        /// CableTraysView.Refresh (SearchText, UtilityElements), and the tray list must be filled
        /// before the size options are built from it.
        /// </summary>
        internal CableTraysCreateMainVM(AppStateCableTrayManager modelState)
        {
            ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            AppStateInfo = "Готово к работе";
            AppStateInfoTextColor = EnableTextColorBrush;

            AppStateManager = modelState;

            // Уровни
            LevelsOfModelDefaultView = BuildLevelOptions(AppStateManager.Levels);
            // The observable collection copies the built list, so it also starts with the blank
            // entry whose level value is null.
            LevelsOfModel = new ObservableCollection<ComboBoxOption<BimDefinedLevelElement>>(LevelsOfModelDefaultView);

            CableTraysVM = new ObservableCollection<CableTrayVM>(AppStateManager.CableTrays);
            // Favourite flags are applied to the tray objects before the view is created, so the
            // first filtering pass already sees them.
            ApplyFavorites();

            // Установка флага загруженности в проект
            foreach (var item in CableTraysVM)
            {
                // A tray counts as loaded when a cable tray type in the document has its
                // RevitName, compared without regard to case; for example "Tray-200" matches
                // "tray-200".
                item.IsUploadedType = AppStateManager.OstCableTrayTypes.Any(
                    t => string.Equals(t.Name, item.RevitName, StringComparison.InvariantCultureIgnoreCase));
            }

            // GetDefaultView returns the view shared by every binding to CableTraysVM, and the
            // filter set here is CableTraysCoreFilter, which all later refreshes reapply.
            CableTraysView = CollectionViewSource.GetDefaultView(CableTraysVM);
            CableTraysView.Filter = CableTraysCoreFilter;

            HeightFromLevel = HeightFromLevelTextDefault;
            RouteName = CableTrayTextDefault;
            IsFavoriteOnly = false;
            SearchText = CableTrayTextDefault;

            // Assigned after CableTraysView exists because this setter refreshes the view.
            UtilityElements = new List<BimDefinedElement>();

            ConstructionTrayTypeText = ConstructionTrayTextDefault;
            // Each option view wraps its default list and filters out types that no currently
            // visible tray has; the blank entry always passes.
            ConstructionTrayTypesDefaultView = BuildConstructionOptions(AppStateManager.TrayConstructionTypes);
            ConstructionTrayTypesView = CollectionViewSource.GetDefaultView(ConstructionTrayTypesDefaultView);
            ConstructionTrayTypesView.Filter = ConstructionTrayTypesViewFilter;

            PerforationTrayTypeText = PerforationTrayTypeTextDefault;
            PerforationTrayTypesDefaultView = BuildPerforationOptions(AppStateManager.TrayPerforationTypes);
            PerforationTrayTypesView = CollectionViewSource.GetDefaultView(PerforationTrayTypesDefaultView);
            PerforationTrayTypesView.Filter = PerforationTrayTypesViewFilter;
            // Perforation starts enabled; only the construction setter turns it off, for the
            // "лестничный" type.
            IsPerforationComboBoxEnabled = true;

            CoatingTrayTypeText = CoatingTrayTypeTextDefault;
            CoatingTrayTypesDefaultView = BuildCoatingOptions(AppStateManager.TrayCoatingTypes);
            CoatingTrayTypesView = CollectionViewSource.GetDefaultView(CoatingTrayTypesDefaultView);
            CoatingTrayTypesView.Filter = CoatingTrayTypesViewFilter;

            // Size options come from every catalogue tray, with duplicates removed and values
            // sorted ascending; for example widths 200, 100, 200 become the blank entry, 100 and
            // 200.
            WidthCableTrayDefaultView = BuildSizeOptions(CableTraysVM.Select(s => s.Width));
            WidthCableTrayView = CollectionViewSource.GetDefaultView(WidthCableTrayDefaultView);
            WidthCableTrayView.Filter = WidthCableTrayValuesFilter;

            HeightCableTrayDefaultView = BuildSizeOptions(CableTraysVM.Select(s => s.Height));
            HeightCableTrayView = CollectionViewSource.GetDefaultView(HeightCableTrayDefaultView);
            HeightCableTrayView.Filter = HeightCableTrayValuesFilter;

            LengthCableTrayDefaultView = BuildSizeOptions(CableTraysVM.Select(s => s.Length));
            LengthCableTrayView = CollectionViewSource.GetDefaultView(LengthCableTrayDefaultView);
            LengthCableTrayView.Filter = LengthCableTrayValuesFilter;

            ThicknessCableTrayDefaultView = BuildSizeOptions(CableTraysVM.Select(s => s.Thickness));
            ThicknessCableTrayView = CollectionViewSource.GetDefaultView(ThicknessCableTrayDefaultView);
            ThicknessCableTrayView.Filter = ThicknessCableTrayValuesFilter;

            // The option lists follow the trays shown, so each refresh of the tray list (any
            // filter change) re-filters them.
            CableTraysView.CollectionChanged += (sender, e) =>
            {
                // A Refresh of the tray view raises CollectionChanged as a reset, so these lists
                // are recomputed after every filter change, including changes made by the reset
                // and favourite commands.
                ConstructionTrayTypesView.Refresh();
                PerforationTrayTypesView.Refresh();
                CoatingTrayTypesView.Refresh();
                WidthCableTrayView.Refresh();
                HeightCableTrayView.Refresh();
                LengthCableTrayView.Refresh();
                ThicknessCableTrayView.Refresh();
            };

            // Every CanExecute here returns true except the one for tray creation, which checks
            // the inputs and writes a status message.
            UploadFamilyToModelCommand = new RelayCommand(OnUploadFamilyToModelExecuted, CanUploadFamilyToModelExecute);
            SetAsFavoriteOrNotCommand = new RelayCommand(OnSetAsFavoriteOrNotExecuted, CanSetAsFavoriteOrNotExecute);
            ViewFavoritesOnlyCommand = new RelayCommand(OnDoViewFavoritesOnlyExecuted, CanDoViewFavoritesOnlyExecute);
            ResetAllFiltersCommand = new RelayCommand(OnDoResetAllFiltersExecuted, CanDoResetAllFiltersExecute);

            ShowTrayFilterCommand = new RelayCommand(OnDoShowTrayFilterExecuted, CanDoShowTrayFilterExecute);

            CreateTrayOnModelCommand = new RelayCommand(OnDoCreateTrayOnModelExecuted, CanDoCreateTrayOnModelExecute);

            DoExitCommand = new RelayCommand(OnDoExitExecuted, CanDoExitExecute);

        }

        #region Свойства

        // Текущая версия приложения
        public string ApplicationVersion
        {
            get => _applicationVersion;
            set => Set(ref _applicationVersion, value);
        }

        // Информация о состоянии приложения
        public string AppStateInfo
        {
            get => _appStateInfo;
            set => Set(ref _appStateInfo, value);
        }
        public SolidColorBrush AppStateInfoTextColor
        {
            get => _appStateInfoTextColor;
            set => Set(ref _appStateInfoTextColor, value);
        }

        // Облако автоподбора для TextBox Тип лотка
        public string ConstructionTrayTypeText
        {
            get => _constructionTrayTypeText;
            set => Set(ref _constructionTrayTypeText, value);
        }

        // Облако автоподбора для TextBox Тип лотка
        public ICollectionView ConstructionTrayTypesView
        {
            get => _constructionTrayTypesView;
            set => Set(ref _constructionTrayTypesView, value);
        }

        // Выбранный вариант в ComboBox Тип лотка
        public TrayConstractionType ConstructionTrayTypeSelected
        {
            get => _constructionTrayTypeSelected;
            // Refreshes the trays first and then adjusts perforation; clearing
            // PerforationTrayTypeSelected below triggers one more refresh through its own setter.
            set
            {
                Set(ref _constructionTrayTypeSelected, value);
                CableTraysView.Refresh();

                if (value != null)
                {
                    // For the "лестничный" construction type, perforation is switched off, its
                    // selection is cleared and its box is left empty. Any other value, or null,
                    // re-enables it and restores the placeholder text without clearing an existing
                    // perforation choice.
                    if (value.Name == "лестничный")
                    {
                        IsPerforationComboBoxEnabled = false;
                        PerforationTrayTypeSelected = null;
                        PerforationTrayTypeText = string.Empty;
                    }
                    else
                    {
                        IsPerforationComboBoxEnabled = true;
                        PerforationTrayTypeText = PerforationTrayTypeTextDefault;
                    }
                }
                else
                {
                    IsPerforationComboBoxEnabled = true;
                    PerforationTrayTypeText = PerforationTrayTypeTextDefault;
                }
            }
        }

        // Облако автоподбора для TextBox Перфорация
        public string PerforationTrayTypeText
        {
            get => _perforationTrayTypeText;
            set => Set(ref _perforationTrayTypeText, value);
        }

        // Облако автоподбора для TextBox Перфорация
        public ICollectionView PerforationTrayTypesView
        {
            get => _perforationTrayTypesView;
            set => Set(ref _perforationTrayTypesView, value);
        }

        // Выбранный вариант в ComboBox Перфорация
        public TrayPerforationType PerforationTrayTypeSelected
        {
            get => _perforationTrayTypeSelected;
            set
            {
                Set(ref _perforationTrayTypeSelected, value);
                CableTraysView.Refresh();
            }
        }

        /// <summary>
        /// Bound to the perforation box; the construction setter and the reset command change it.
        /// </summary>
        public bool IsPerforationComboBoxEnabled
        {
            get => _isPerforationComboBoxEnabled;
            set => Set(ref _isPerforationComboBoxEnabled, value);
        }

        // Облако автоподбора для TextBox Покрытие
        public string CoatingTrayTypeText
        {
            get => _coatingTrayTypeText;
            set => Set(ref _coatingTrayTypeText, value);
        }

        // Облако автоподбора для TextBox Покрытие
        public ICollectionView CoatingTrayTypesView
        {
            get => _coatingTrayTypesView;
            set => Set(ref _coatingTrayTypesView, value);
        }

        // Выбранный вариант в ComboBox Покрытие
        public TrayCoatingType CoatingTrayTypeSelected
        {
            get => _coatingTrayTypeSelected;
            set
            {
                Set(ref _coatingTrayTypeSelected, value);

                CableTraysView.Refresh();
            }
        }

        /// <summary>
        /// Hiding the filter column also clears the four size selections, so trays are never
        /// filtered by sizes the user can no longer see.
        /// </summary>
        public bool IsFilterColumnVisible
        {
            get => _isFilterColumnVisible;
            set
            {
                Set(ref _isFilterColumnVisible, value);
                if (!_isFilterColumnVisible)
                {
                    RemoveSizeFilters();
                }
            }
        }

        // Варианты выбора Уровня
        public ObservableCollection<ComboBoxOption<BimDefinedLevelElement>> LevelsOfModel
        {
            get => _levelsOfModel;
            set => Set(ref _levelsOfModel, value);
        }

        // Выбранный Уровень
        public BimDefinedLevelElement LevelForDrawSelected
        {
            get => _levelForDrawSelected;
            set => Set(ref _levelForDrawSelected, value);
        }

        // Высота размещения лотка от выбранного уровня
        public string HeightFromLevel
        {
            get => _heightFromLevel;
            set => Set(ref _heightFromLevel, value);
        }

        // Имя трассы
        public string RouteName
        {
            get => _routeName;
            set => Set(ref _routeName, value);
        }

        /// <summary>
        /// Setting this alone does not refresh the tray view; the filter reads it only on the next
        /// refresh, such as the one ViewFavoritesOnlyCommand performs.
        /// </summary>
        public bool IsFavoriteOnly
        {
            get => _isFavoriteOnly;
            set => Set(ref _isFavoriteOnly, value);
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                Set(ref _searchText, value);
                // The null-conditional call tolerates a value set while the view does not exist
                // yet.
                CableTraysView?.Refresh();
            }
        }

        // Список каблепроводов с главной вкладки
        public ObservableCollection<CableTrayVM> CableTraysVM
        {
            get => _cableTraysVM;
            set => Set(ref _cableTraysVM, value);
        }

        // Источник коллекции для отображения на главном окне
        public ICollectionView CableTraysView
        {
            get => _cableTraysView;
            set => Set(ref _cableTraysView, value);
        }

        // Выбранный каблепровод для создания на модели
        public CableTrayVM CableTrayVMSelected
        {
            get => _cableTrayVMSelected;
            // Read by the create command and set by the favourite toggle; changing it does not
            // refilter the list.
            set => Set(ref _cableTrayVMSelected, value);
        }

        // Облако автоподбора для TextBox Ширина лотка
        public string WidthCableTrayText
        {
            get => _widthCableTrayText;
            set => Set(ref _widthCableTrayText, value);
        }

        // Облако автоподбора для TextBox Ширина лотка
        public ICollectionView WidthCableTrayView
        {
            get => _widthCableTrayView;
            set => Set(ref _widthCableTrayView, value);
        }

        // Выбранный вариант в ComboBox Ширина лотка
        public string WidthCableTraySelected
        {
            get => _widthCableTraySelected;
            set
            {
                // Holds the invariant-culture text of an option value, for example "1.5", which
                // CableTraysCoreFilter parses back with the invariant culture; null means no width
                // filter.
                Set(ref _widthCableTraySelected, value);

                CableTraysView.Refresh();
            }
        }

        // Облако автоподбора для TextBox Высота лотка
        public string HeightCableTrayText
        {
            get => _heightCableTrayText;
            set => Set(ref _heightCableTrayText, value);
        }

        // Облако автоподбора для TextBox Высота лотка
        public ICollectionView HeightCableTrayView
        {
            get => _heightCableTrayView;
            set => Set(ref _heightCableTrayView, value);
        }

        // Выбранный вариант в ComboBox Высота лотка
        public string HeightCableTraySelected
        {
            get => _heightCableTraySelected;
            set
            {
                Set(ref _heightCableTraySelected, value);

                CableTraysView.Refresh();
            }
        }

        // Облако автоподбора для TextBox Длина лотка
        public string LengthCableTrayText
        {
            get => _lengthCableTrayText;
            set => Set(ref _lengthCableTrayText, value);
        }

        // Облако автоподбора для TextBox Длина лотка
        public ICollectionView LengthCableTrayView
        {
            get => _lengthCableTrayView;
            set => Set(ref _lengthCableTrayView, value);
        }

        // Выбранный вариант в ComboBox Длина лотка
        public string LengthCableTraySelected
        {
            get => _lengthCableTraySelected;
            set
            {
                Set(ref _lengthCableTraySelected, value);

                CableTraysView.Refresh();
            }
        }

        // Облако автоподбора для TextBox Толщина металла
        public string ThicknessCableTrayText
        {
            get => _thicknessCableTrayText;
            set => Set(ref _thicknessCableTrayText, value);
        }

        // Облако автоподбора для TextBox Толщина металла
        public ICollectionView ThicknessCableTrayView
        {
            get => _thicknessCableTrayView;
            set => Set(ref _thicknessCableTrayView, value);
        }

        // Выбранный вариант в ComboBox Толщина металла
        public string ThicknessCableTraySelected
        {
            get => _thicknessCableTraySelected;
            set
            {
                Set(ref _thicknessCableTraySelected, value);

                CableTraysView.Refresh();
            }
        }

        // Список утилит, созданных во время работы приложения
        public List<BimDefinedElement> UtilityElements
        {
            get => _utilityElements;
            // Only assigning a new list runs this setter and its refresh; Add on the existing
            // list, as the create command uses, does neither.
            set
            {
                Set(ref _utilityElements, value);
                CableTraysView.Refresh();
            }
        }

        #endregion //Properties

        #region Commands

        //Команда Добавить выбранный тип в модель проекта
        public ICommand UploadFamilyToModelCommand { get; set; }

        /// <summary>
        /// The parameter is the clicked row's CableTrayVM; a null parameter or a tray already
        /// marked as loaded does nothing.
        /// </summary>
        private void OnUploadFamilyToModelExecuted(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var cableTrayVM = (CableTrayVM)obj;
            if (cableTrayVM.IsUploadedType)
            {
                // Если уже загружен в проект
                return;
            }

            // The worker reports failure through its result text, which becomes a red status and a
            // warning notification; the flags are left unchanged in that case.
            var worker = new BimModelCoreWorker(AppStateManager.RDoc);
            if (!worker.TryUploadFamilyToModelSpace(cableTrayVM.RevitName, out var uploadResultText))
            {
                AppStateInfo = uploadResultText;
                AppStateInfoTextColor = DisableTextColorBrush;
                NotificationManager.Show("Загрузка лотка", uploadResultText, NotificationType.Warning);
                return;
            }

            var filter = new FilterCollector(AppStateManager.RDoc);
            // After a load, the loaded names are read again from the document instead of marking
            // only this tray, so every tray whose RevitName now exists is updated, matching
            // without regard to case.
            var uploadedCableTrayTypeNames = new HashSet<string>(
                filter.GetElementsOnHost(BuiltInCategory.OST_CableTray, true).Select(element => element.Name),
                StringComparer.InvariantCultureIgnoreCase);
            // Every catalogue tray, including those a filter hides now, so its flag is right once
            // the filter is cleared.
            foreach (var item in CableTraysVM)
            {
                item.IsUploadedType = uploadedCableTrayTypeNames.Contains(item.RevitName);
            }

            AppStateInfo = "Тип лотка '" + cableTrayVM.RevitName + "' загружен.";
            AppStateInfoTextColor = EnableTextColorBrush;
            NotificationManager.Show("Загрузка лотка", AppStateInfo, NotificationType.Information);

            // Refreshes so a "loaded" or "not loaded" search and the row display reflect the new
            // flags.
            CableTraysView.Refresh();
        }

        private bool CanUploadFamilyToModelExecute(object obj)
        {
            return true;
        }

        //Команда Добавить в избранное
        public ICommand SetAsFavoriteOrNotCommand { get; set; }

        /// <summary>
        /// Toggles the favourite flag of the clicked tray and stores it at once; on failure the
        /// flag is put back so the list matches what was stored.
        /// </summary>
        private void OnSetAsFavoriteOrNotExecuted(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var cableTrayVM = (CableTrayVM)obj;
            // Selecting the row here keeps the selection on the tray whose star was clicked.
            CableTrayVMSelected = cableTrayVM; // При клике не попадать мимо
            var previousFavoriteState = cableTrayVM.IsFavoriteType;
            var favoriteType = !previousFavoriteState;
            cableTrayVM.IsFavoriteType = favoriteType;

            try
            {
                // Lazy creation also covers the case where ApplyFavorites failed to create the
                // service at start-up.
                if (FavoritesService == null)
                {
                    FavoritesService = new CableTrayFavoritesService();
                }

                FavoritesService.SetFavorite(cableTrayVM, favoriteType);
            }
            catch (Exception ex)
            {
                // Restores the flag set above; the exception message is shown in red instead of
                // being rethrown.
                cableTrayVM.IsFavoriteType = previousFavoriteState;
                AppStateInfo = "Не удалось сохранить избранное: " + ex.Message;
                AppStateInfoTextColor = DisableTextColorBrush;
            }


            // Refreshes so a favourites-only view drops a tray that has just stopped being a
            // favourite.
            CableTraysView.Refresh();
        }

        private bool CanSetAsFavoriteOrNotExecute(object obj)
        {
            return true;
        }

        //Команда Показать только избранные
        public ICommand ViewFavoritesOnlyCommand { get; set; }

        /// <summary>
        /// Only refreshes the view; the favourites-only state itself comes from IsFavoriteOnly,
        /// which is set separately.
        /// </summary>
        private void OnDoViewFavoritesOnlyExecuted(object obj)
        {
            CableTraysView.Refresh();
        }

        private bool CanDoViewFavoritesOnlyExecute(object obj)
        {
            return true;
        }

        //Команда Сбросить все фильтры
        public ICommand ResetAllFiltersCommand { get; set; }

        /// <summary>
        /// Clears the type, size and search filters and restores placeholder texts; IsFavoriteOnly
        /// and the filter column visibility are left as they are.
        /// </summary>
        private void OnDoResetAllFiltersExecuted(object obj)
        {
            IsPerforationComboBoxEnabled = true;

            // Setting the construction type to null also re-enables perforation and restores its
            // placeholder through that setter.
            ConstructionTrayTypeSelected = null;
            ConstructionTrayTypeText = ConstructionTrayTextDefault;

            PerforationTrayTypeSelected = null;
            PerforationTrayTypeText = PerforationTrayTypeTextDefault;

            CoatingTrayTypeSelected = null;
            CoatingTrayTypeText = CoatingTrayTypeTextDefault;

            WidthCableTraySelected = null;
            HeightCableTraySelected = null;
            LengthCableTraySelected = null;
            ThicknessCableTraySelected = null;

            SearchText = CableTrayTextDefault;

            // Each setter above has already refreshed the view; this final refresh covers the case
            // where none of the values changed.
            CableTraysView.Refresh();
        }

        private bool CanDoResetAllFiltersExecute(object obj)
        {
            return true;
        }

        // Команда Фильтровать лотки
        public ICommand ShowTrayFilterCommand { get; set; }

        /// <summary>
        /// The parameter must be the window. Toggles the filter column and widens or narrows the
        /// window by the same 160 units, so two calls in a row bring it back to its first width.
        /// </summary>
        private void OnDoShowTrayFilterExecuted(object obj)
        {
            var window = (Window)obj;
            IsFilterColumnVisible = !IsFilterColumnVisible;
            var width = 160;
            if (IsFilterColumnVisible)
            {
                window.Width += width;
            }
            else
            {
                window.Width -= width;
            }
        }

        private bool CanDoShowTrayFilterExecute(object obj)
        {
            return true;
        }

        // Команда Создать лоток
        public ICommand CreateTrayOnModelCommand { get; set; }

        /// <summary>
        /// The parameter must be the window to close. Loads the tray's family when the document
        /// lacks its type, creates the tray, records it and closes the window; any exception leaves
        /// the window open with a red status and a warning.
        /// </summary>
        private void OnDoCreateTrayOnModelExecuted(object obj)
        {
            var window = (Window)obj;
            // GetUserChoice sits outside the try block and parses HeightFromLevel without a
            // fallback. It relies on CanDoCreateTrayOnModelExecute having already required a
            // selected tray, a selected level and a parsable height.
            var setts = GetUserChoice();
            var worker = new BimModelCoreWorker(AppStateManager.RDoc);

            try
            {
                // Проверка на загруженность типа лотка
                var filter = new FilterCollector(AppStateManager.RDoc);
                // Checks the document directly instead of relying on IsUploadedType, so a type
                // loaded by other means is not loaded again.
                var revitCableTrays = filter.GetElementsOnHost(BuiltInCategory.OST_CableTray, true);
                var isExist = revitCableTrays.Any(element => string.Equals(
                    element.Name,
                    setts.CableTray.RevitName,
                    StringComparison.InvariantCultureIgnoreCase));

                if (!isExist)
                {
                    if (!worker.TryUploadFamilyToModelSpace(setts.CableTray.RevitName, out var revitResultInfo))
                    {
                        AppStateInfo = revitResultInfo;
                        AppStateInfoTextColor = DisableTextColorBrush;
                        NotificationManager.Show("Создание лотка", revitResultInfo, NotificationType.Warning);
                        return;
                    }
                }

                // Uses the settings taken from the current selection, level, height and route
                // name; the created element's UniqueId is the only value kept.
                var element = worker.CreateCableTrayOnModel(setts);
                var createdCableTray = new BimDefinedElement(element.UniqueId, string.Empty, string.Empty);

                UtilityElements.Add(createdCableTray);

                // Closing happens only after a successful creation; every failure path above
                // returns or is caught first.
                window.Close();
            }
            catch (Exception ex)
            {
                AppStateInfo = ex.Message;
                AppStateInfoTextColor = DisableTextColorBrush;
                NotificationManager.Show("Создание лотка", ex.Message, NotificationType.Warning);
            }
        }

        /// <summary>
        /// Also serves as the live validator: each time WPF queries it, it writes a status message
        /// for the first missing input, in the order tray, level, height.
        /// </summary>
        private bool CanDoCreateTrayOnModelExecute(object obj)
        {            
            if (CableTrayVMSelected == null)
            {
                AppStateInfo = "Выберите лоток!";
                AppStateInfoTextColor = DisableTextColorBrush;
                return false;
            }
            else if (LevelForDrawSelected == null)
            {
                AppStateInfo = "Выберите уровень!";
                AppStateInfoTextColor = DisableTextColorBrush;
                return false;
            }
            else if (!double.TryParse(HeightFromLevel?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                // The height text is accepted with a comma or a dot as the decimal separator;
                // "2800,5" becomes 2800.5, while "2,800" becomes 2.8 and text such as "2 800"
                // fails.
                AppStateInfo = "Укажите высоту размещения лотка от уровня!";
                AppStateInfoTextColor = DisableTextColorBrush;
                return false;
            }

            // A tray not yet loaded is still accepted, because the create command loads its family
            // first.
            AppStateInfo = CableTrayVMSelected.IsUploadedType
                ? "Все параметры размещения лотка установлены!"
                : "Все параметры установлены. Тип будет загружен автоматически.";
            AppStateInfoTextColor = EnableTextColorBrush;

            return true;
        }

        // Команда Выход из приложения
        public ICommand DoExitCommand { get; set; }

        private void OnDoExitExecuted(object obj)
        {
            // Stores all favourite flags before closing; SaveFavoritesSnapshot does nothing when
            // the service was never created.
            SaveFavoritesSnapshot();
            ((Window)obj).Close();
        }

        private bool CanDoExitExecute(object arg) => true;

        /// <summary>
        /// Stores the favourites when the window closes by any means, not only through the exit
        /// command.
        /// </summary>
        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            SaveFavoritesSnapshot();
        }

        #endregion //Commands

        #region Routines

        /// <summary>
        /// Every criterion must hold for a tray to be shown: each type or size selection left null
        /// imposes no constraint, and the favourites-only and search checks run on every tray.
        /// </summary>
        private bool CableTraysCoreFilter(object item)
        {
            if (!(item is CableTrayVM cableTrayVM))
            {
                return false;
            }

            // Фильтр по типу конструкции
            bool isConstructionTypeCorrect;
            // Construction and perforation types are matched by Name, while coating is matched by
            // ShortName.
            if (ConstructionTrayTypeSelected != null)
            {
                // Фильтрация применена
                isConstructionTypeCorrect = cableTrayVM.ConstructionType.Name == ConstructionTrayTypeSelected.Name;
            }
            else
            {
                isConstructionTypeCorrect = true;
            }

            // Схема перфорации
            bool isPerforationTypeCorrect;
            if (PerforationTrayTypeSelected != null)
            {
                // Фильтрация применена
                isPerforationTypeCorrect = cableTrayVM.PerforationType.Name == PerforationTrayTypeSelected.Name;
            }
            else
            {
                isPerforationTypeCorrect = true;
            }

            // Фильтр по типу покрытия 
            bool isTypeCoatingCorrect;
            if (CoatingTrayTypeSelected != null)
            {
                // Фильтрация применена
                isTypeCoatingCorrect = cableTrayVM.CoatingType.ShortName == CoatingTrayTypeSelected.ShortName;
            }
            else
            {
                isTypeCoatingCorrect = true;
            }

            // Фильтр по ширине каблепровода
            bool isWidthCorrect;
            // Size selections are invariant-culture strings parsed back to double and compared
            // exactly with the tray's value; for example "100" keeps only trays whose Width is
            // 100.
            if (WidthCableTraySelected != null)
            {
                // Фильтрация применена
                isWidthCorrect = cableTrayVM.Width == double.Parse(WidthCableTraySelected, CultureInfo.InvariantCulture);
            }
            else
            {
                isWidthCorrect = true;
            }

            // Фильтр по высоте каблепровода
            bool isHeightCorrect;
            if (HeightCableTraySelected != null)
            {
                // Фильтрация применена
                isHeightCorrect = cableTrayVM.Height == double.Parse(HeightCableTraySelected, CultureInfo.InvariantCulture);
            }
            else
            {
                isHeightCorrect = true;
            }

            // Фильтр по длине каблепровода
            bool isLengthCorrect;
            if (LengthCableTraySelected != null)
            {
                // Фильтрация применена
                isLengthCorrect = cableTrayVM.Length == double.Parse(LengthCableTraySelected, CultureInfo.InvariantCulture);
            }
            else
            {
                isLengthCorrect = true;
            }

            // Фильтр по толщине металла каблепровода
            bool isThicknessCorrect;
            if (ThicknessCableTraySelected != null)
            {
                // Фильтрация применена
                isThicknessCorrect = cableTrayVM.Thickness == double.Parse(ThicknessCableTraySelected, CultureInfo.InvariantCulture);
            }
            else
            {
                isThicknessCorrect = true;
            }

            bool isFavoriteOnlyCorrect;
            // A tray fails only when favourites-only is on and the tray is not a favourite.
            if (IsFavoriteOnly && !cableTrayVM.IsFavoriteType)
            {
                isFavoriteOnlyCorrect = false;
            }
            else
            {
                isFavoriteOnlyCorrect = true;
            }

            var isSearchTextCorrect = IsSearchTextMatch(cableTrayVM);

            if (isConstructionTypeCorrect && isPerforationTypeCorrect && isTypeCoatingCorrect &&
                isWidthCorrect && isHeightCorrect && isLengthCorrect && isThicknessCorrect &&
                isFavoriteOnlyCorrect && isSearchTextCorrect)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Empty or whitespace search shows every tray. Otherwise a loaded-status phrase is tried
        /// first, then a case-insensitive substring match over name, article and the four sizes.
        /// </summary>
        private bool IsSearchTextMatch(CableTrayVM cableTrayVM)
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                return true;
            }

            var search = SearchText.Trim();
            // A status phrase that does not match the tray's status does not reject it; the text
            // match below still runs.
            if (IsStatusSearchMatch(search, cableTrayVM.IsUploadedType))
            {
                return true;
            }

            // Each size is listed in invariant and current-culture form, so "1.5" and, under a
            // comma culture, "1,5" both find a size of 1.5.
            var searchableValues = new[]
            {
                cableTrayVM.FullName,
                cableTrayVM.Article,
                cableTrayVM.Width.ToString(CultureInfo.InvariantCulture),
                cableTrayVM.Width.ToString(CultureInfo.CurrentCulture),
                cableTrayVM.Height.ToString(CultureInfo.InvariantCulture),
                cableTrayVM.Height.ToString(CultureInfo.CurrentCulture),
                cableTrayVM.Length.ToString(CultureInfo.InvariantCulture),
                cableTrayVM.Length.ToString(CultureInfo.CurrentCulture),
                cableTrayVM.Thickness.ToString(CultureInfo.InvariantCulture),
                cableTrayVM.Thickness.ToString(CultureInfo.CurrentCulture)
            };

            // Blank values such as a missing article are skipped, so they can never match.
            return searchableValues.Any(value =>
                !string.IsNullOrWhiteSpace(value) &&
                value.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /// <summary>
        /// Maps status phrases to the loaded flag and returns false when no phrase is present.
        /// </summary>
        private static bool IsStatusSearchMatch(string searchText, bool isUploadedType)
        {
            var search = NormalizeSearchText(searchText);
            // The negative phrases are tested first because "не в проект" also contains "в
            // проект"; for example "Не в проекте" returns true only for trays that are not loaded.
            if (search.Contains("нет") || search.Contains("не в проект"))
            {
                return !isUploadedType;
            }

            if (search.Contains("есть") || search.Contains("в проект"))
            {
                return isUploadedType;
            }

            return false;
        }

        /// <summary>
        /// Trims, lower-cases with the invariant culture and collapses runs of spaces into one, so
        /// "  Не   в проект " becomes "не в проект".
        /// </summary>
        private static string NormalizeSearchText(string searchText)
        {
            return string.Join(" ", searchText.Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        // Фильтр наполнения облака автоподбора ConstructionTrayTypesView
        private bool ConstructionTrayTypesViewFilter(object item)
        {
            // Non-option items and the blank entry always pass; a type stays listed only while at
            // least one visible tray has the same Name.
            if (!(item is ComboBoxOption<TrayConstractionType> option) || option.Value == null)
            {
                return true;
            }

            // Reads the tray view's current visible items, so it depends on the tray view having
            // been refreshed before this view.
            return CableTraysView.Cast<CableTrayVM>().Any(s => s.ConstructionType.Name == option.Value.Name);
        }

        // Фильтр наполнения облака автоподбора PerforationTrayTypesView
        private bool PerforationTrayTypesViewFilter(object item)
        {
            if (!(item is ComboBoxOption<TrayPerforationType> option) || option.Value == null)
            {
                return true;
            }

            return CableTraysView.Cast<CableTrayVM>().Any(s => s.PerforationType.Name == option.Value.Name);
        }

        // Фильтр наполнения облака автоподбора CoatingTrayTypesView
        private bool CoatingTrayTypesViewFilter(object item)
        {
            if (!(item is ComboBoxOption<TrayCoatingType> option) || option.Value == null)
            {
                return true;
            }

            return CableTraysView.Cast<CableTrayVM>().Any(s => s.CoatingType.ShortName == option.Value.ShortName);
        }

        // Фильтр наполнения облака автоподбора WidthCableTrayView
        private bool WidthCableTrayValuesFilter(object item)
        {
            return IsSizeOptionMatch(item, cableTray => cableTray.Width);
        }

        // Фильтр наполнения облака автоподбора HeightCableTrayView
        private bool HeightCableTrayValuesFilter(object item)
        {
            return IsSizeOptionMatch(item, cableTray => cableTray.Height);
        }

        // Фильтр наполнения облака автоподбора LengthCableTrayView
        private bool LengthCableTrayValuesFilter(object item)
        {
            return IsSizeOptionMatch(item, cableTray => cableTray.Length);
        }

        // Фильтр наполнения облака автоподбора ThicknessCableTrayView
        private bool ThicknessCableTrayValuesFilter(object item)
        {
            return IsSizeOptionMatch(item, cableTray => cableTray.Thickness);
        }

        /// <summary>
        /// Shared by the four size lists: the blank entry passes, a value that is not a number is
        /// hidden, and any other value stays listed only when some visible tray has exactly that
        /// size.
        /// </summary>
        private bool IsSizeOptionMatch(object item, Func<CableTrayVM, double> selector)
        {
            if (!(item is ComboBoxOption<string> option) || string.IsNullOrWhiteSpace(option.Value))
            {
                return true;
            }

            // Option values are stored as invariant-culture text by BuildSizeOptions, so they
            // parse back here with the invariant culture.
            if (!double.TryParse(option.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var optionValue))
            {
                return false;
            }

            return CableTraysView.Cast<CableTrayVM>().Any(s => selector(s) == optionValue);
        }

        /// <summary>
        /// Each of the four setters refreshes the tray view on its own; the last refresh covers the
        /// case where all four were already null.
        /// </summary>
        private void RemoveSizeFilters()
        {         
            // Обнуляем размерные факторы
            WidthCableTraySelected = null;
            HeightCableTraySelected = null;
            LengthCableTraySelected = null;
            ThicknessCableTraySelected = null;

            CableTraysView.Refresh();
        }

        /// <summary>
        /// Creates the favourites service and copies the stored favourite flags onto the trays. Any
        /// failure is shown in red and leaves the trays with their current flags.
        /// </summary>
        private void ApplyFavorites()
        {
            try
            {
                if (FavoritesService == null)
                {
                    FavoritesService = new CableTrayFavoritesService();
                }

                FavoritesService?.ApplyTo(CableTraysVM);
            }
            catch (Exception ex)
            {
                AppStateInfo = "Не удалось загрузить избранное: " + ex.Message;
                AppStateInfoTextColor = DisableTextColorBrush;
            }
        }

        /// <summary>
        /// Writes the favourite flags of every catalogue tray, not only the visible ones; it is
        /// skipped when the service or the list is missing, and errors go to the status line.
        /// </summary>
        private void SaveFavoritesSnapshot()
        {
            if (FavoritesService == null || CableTraysVM == null)
            {
                return;
            }

            try
            {
                FavoritesService.SaveAll(CableTraysVM);
            }
            catch (Exception ex)
            {
                AppStateInfo = "Не удалось сохранить избранное: " + ex.Message;
                AppStateInfoTextColor = DisableTextColorBrush;
            }
        }

        /// <summary>
        /// Each option builder puts the blank, null-valued entry first and then one entry per
        /// source item in the source's order.
        /// </summary>
        private static IEnumerable<ComboBoxOption<TrayConstractionType>> BuildConstructionOptions(IEnumerable<TrayConstractionType> source)
        {
            var options = new List<ComboBoxOption<TrayConstractionType>>
            {
                new ComboBoxOption<TrayConstractionType>(EmptyComboBoxOptionText, null)
            };

            options.AddRange(source.Select(item => new ComboBoxOption<TrayConstractionType>(item.Name, item)));
            return options;
        }

        private static IEnumerable<ComboBoxOption<TrayPerforationType>> BuildPerforationOptions(IEnumerable<TrayPerforationType> source)
        {
            var options = new List<ComboBoxOption<TrayPerforationType>>
            {
                new ComboBoxOption<TrayPerforationType>(EmptyComboBoxOptionText, null)
            };

            options.AddRange(source.Select(item => new ComboBoxOption<TrayPerforationType>(item.Name, item)));
            return options;
        }

        private static IEnumerable<ComboBoxOption<TrayCoatingType>> BuildCoatingOptions(IEnumerable<TrayCoatingType> source)
        {
            var options = new List<ComboBoxOption<TrayCoatingType>>
            {
                new ComboBoxOption<TrayCoatingType>(EmptyComboBoxOptionText, null)
            };

            // Coating uses the item's ToString text for display, while filters compare coatings by
            // ShortName.
            options.AddRange(source.Select(item => new ComboBoxOption<TrayCoatingType>(item.ToString(), item)));
            return options;
        }

        private static IEnumerable<ComboBoxOption<BimDefinedLevelElement>> BuildLevelOptions(IEnumerable<BimDefinedLevelElement> source)
        {
            var options = new List<ComboBoxOption<BimDefinedLevelElement>>
            {
                new ComboBoxOption<BimDefinedLevelElement>(EmptyComboBoxOptionText, null)
            };

            // Levels are shown by NameWithElevaion; the blank entry lets the level selection stay
            // null, which blocks tray creation.
            options.AddRange(source.Select(item => new ComboBoxOption<BimDefinedLevelElement>(item.NameWithElevaion, item)));
            return options;
        }

        /// <summary>
        /// Display text uses the current culture and the stored value uses the invariant culture;
        /// under a comma culture, 1.5 shows as "1,5" but is stored as "1.5".
        /// </summary>
        private static IEnumerable<ComboBoxOption<string>> BuildSizeOptions(IEnumerable<double> source)
        {
            var options = new List<ComboBoxOption<string>>
            {
                new ComboBoxOption<string>(EmptyComboBoxOptionText, null)
            };

            options.AddRange(source.Distinct().OrderBy(item => item).Select(item =>
                new ComboBoxOption<string>(item.ToString(CultureInfo.CurrentCulture), item.ToString(CultureInfo.InvariantCulture))));
            return options;
        }

        /// <summary>
        /// Builds the creation settings from the current choices. It parses the height without a
        /// fallback, so it relies on CanDoCreateTrayOnModelExecute having accepted the same text.
        /// </summary>
        private TrayCreateSetts GetUserChoice()
        {
            return new TrayCreateSetts
            {
                CableTray = new CableTray(CableTrayVMSelected),
                LevelForDraw = LevelForDrawSelected,
                HeightFromLevel = double.Parse(HeightFromLevel.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture),
                RouteName = RouteName,
            };
        }

        #endregion //Routines
    }
}
