/*
 * Backs a dialog for placing tray elements. It loads a catalog of fittings or mounts from the
 * model and filters it by group, search text and load state, while collecting the mount and
 * fitting options. The place, select-trays and reset-filter commands each set one request flag and
 * raise CloseRequest; the caller reads the flags after the dialog closes and calls
 * ResetRequestState before reuse. Changing the kind reloads the catalog. Changing group, search or
 * show-all reruns ApplyFilters, which may clear the selection. Selection changes refresh the
 * dependent visibility properties and the status text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoVex.Features.TrayElementPlacement.Models;
using BrivoVex.Models;
using BrivoVex.Services;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;

namespace BrivoVex.Features.TrayElementPlacement.ViewModels
{
	internal sealed partial class PlaceTrayElement_ViewModel : ObservableObject
	{
		/// <summary>
		/// Sentinel group that is always listed first; when it is selected, group filtering is
		/// skipped, and ResolveOption falls back to it.
		/// </summary>
		private const string AllItemsOption = "Все";

		private readonly PlaceTrayElement_Model _model;

		[ObservableProperty]
		private ObservableCollection<TrayPlacementKindOption> _placementKindOptions = new();

		[ObservableProperty]
		private TrayPlacementKindOption? _selectedPlacementKindOption;

		[ObservableProperty]
		private ObservableCollection<string> _itemGroupOptions = new();

		[ObservableProperty]
		private string _selectedItemGroup = AllItemsOption;

		[ObservableProperty]
		private ObservableCollection<TrayPlacementCatalogItem> _filteredItems = new();

		[ObservableProperty]
		private TrayPlacementCatalogItem? _selectedCatalogItem;

		[ObservableProperty]
		private string _searchText = string.Empty;

		[ObservableProperty]
		private bool _showAllItems;

		[ObservableProperty]
		private string _appStateInfo = string.Empty;

		[ObservableProperty]
		[NotifyPropertyChangedFor(nameof(TraySelectionButtonText))]
		private bool _hasTrayFilter;

		[ObservableProperty]
		private ObservableCollection<BimDefinedLevelElement> _mountLevels = new();

		[ObservableProperty]
		private BimDefinedLevelElement? _selectedMountLevel;

		[ObservableProperty]
		private bool _isLeftMountSet = true;

		[ObservableProperty]
		private bool _isFrontMountSet = true;

		[ObservableProperty]
		private string _offsetFromLevel = string.Empty;

		[ObservableProperty]
		private bool _insertFittingIntoSystem = true;

		[ObservableProperty]
		private bool _isSecondaryFittingDirectionSelected;

		/// <summary>
		/// Full unfiltered catalog for the current kind; ReloadCatalog replaces it, and
		/// FilteredItems is always rebuilt from it.
		/// </summary>
		private List<TrayPlacementCatalogItem> _allItems = new();

		public PlaceTrayElement_ViewModel(PlaceTrayElement_Model model)
		{
			_model = model ?? throw new ArgumentNullException(nameof(model));
			// Mount levels are loaded once here; ReloadCatalog does not refresh them.
			MountLevels = new ObservableCollection<BimDefinedLevelElement>(_model.GetMountLevels());
			PlacementKindOptions = new ObservableCollection<TrayPlacementKindOption>
			{
				new(TrayPlacementKind.Fitting, "Фиттинги"),
				new(TrayPlacementKind.Mount, "Крепежи")
			};

			// Assigning this runs OnSelectedPlacementKindOptionChanged, which clears the selection
			// and loads the catalog for the first option.
			SelectedPlacementKindOption = PlacementKindOptions.FirstOrDefault();
			ReloadCatalog();
			RefreshSelectionInfo();
		}

		/// <summary>
		/// Outcome flags read by the caller after CloseRequest; each command sets at most one of
		/// them to true and clears the others.
		/// </summary>
		public bool IsPlaceRequested { get; private set; }
		public bool IsTraySelectionRequested { get; private set; }
		public bool IsTrayFilterResetRequested { get; private set; }
		public TrayPlacementRequest? PendingRequest { get; private set; }

		public string TraySelectionButtonText => HasTrayFilter
			? "Изменить лотки"
			: "Выбрать лотки";

		public bool IsMountOptionsVisible => SelectedCatalogItem?.Kind == TrayPlacementKind.Mount;

		public bool IsFittingPlacementOptionsVisible => SelectedCatalogItem?.Kind == TrayPlacementKind.Fitting;

		public bool IsFittingDirectionOptionsVisible =>
			FittingPlacementClassifier.SupportsDirectionSelection(SelectedCatalogItem);

		public string FittingDirectionPrimaryLabel =>
			FittingPlacementClassifier.GetPrimaryDirectionLabel(SelectedCatalogItem);

		public string FittingDirectionSecondaryLabel =>
			FittingPlacementClassifier.GetSecondaryDirectionLabel(SelectedCatalogItem);

		public bool IsCeilingOptionsVisible =>
			SelectedCatalogItem?.MountLocation == MountLocation.Ceiling;

		public bool IsLeftRightOptionsVisible =>
			SelectedCatalogItem?.MountLocation is MountLocation.Wall;

		public bool IsFrontBackOptionsVisible =>
			SelectedCatalogItem?.MountLocation == MountLocation.Vertical;

		public event EventHandler? CloseRequest;

		/// <summary>
		/// Clearing first leaves ReloadCatalog no key to restore, so an item of the previous kind
		/// is never reselected.
		/// </summary>
		partial void OnSelectedPlacementKindOptionChanged(TrayPlacementKindOption? value)
		{
			SelectedCatalogItem = null;
			ReloadCatalog();
		}

		partial void OnSelectedItemGroupChanged(string value)
		{
			ApplyFilters();
		}

		partial void OnSelectedCatalogItemChanged(TrayPlacementCatalogItem? value)
		{
			// Direction labels differ per item, so the secondary choice is dropped on every
			// selection change.
			IsSecondaryFittingDirectionSelected = false;
			OnPropertyChanged(nameof(IsMountOptionsVisible));
			OnPropertyChanged(nameof(IsFittingPlacementOptionsVisible));
			OnPropertyChanged(nameof(IsFittingDirectionOptionsVisible));
			OnPropertyChanged(nameof(FittingDirectionPrimaryLabel));
			OnPropertyChanged(nameof(FittingDirectionSecondaryLabel));
			OnPropertyChanged(nameof(IsCeilingOptionsVisible));
			OnPropertyChanged(nameof(IsLeftRightOptionsVisible));
			OnPropertyChanged(nameof(IsFrontBackOptionsVisible));
			UpdateAppStateInfo();
		}

		partial void OnSearchTextChanged(string value)
		{
			ApplyFilters();
		}

		partial void OnShowAllItemsChanged(bool value)
		{
			ApplyFilters();
		}

		public void ReloadCatalog()
		{
			// The key is captured before reloading, because ApplyFilters may null
			// SelectedCatalogItem when the old instance is no longer listed.
			string? selectedCatalogKey = SelectedCatalogItem?.CatalogKey;
			var kind = SelectedPlacementKindOption?.Value ?? TrayPlacementKind.Fitting;

			_allItems = _model.GetCatalogItems(kind).ToList();
			// Order matters: UpdateFilterOptions may change SelectedItemGroup, which triggers
			// ApplyFilters; the explicit call still runs when the group text stays the same.
			SyncTrayFilterState();
			UpdateFilterOptions();
			ApplyFilters();

			if (!string.IsNullOrWhiteSpace(selectedCatalogKey))
			{
				// Swaps the stale instance from the previous load for the matching fresh one, or
				// leaves null if filters now hide it.
				SelectedCatalogItem = FilteredItems.FirstOrDefault(item =>
					string.Equals(item.CatalogKey, selectedCatalogKey, StringComparison.CurrentCultureIgnoreCase));
			}
		}

		public void ResetRequestState()
		{
			IsPlaceRequested = false;
			IsTraySelectionRequested = false;
			IsTrayFilterResetRequested = false;
			PendingRequest = null;
		}

		public void RefreshSelectionInfo()
		{
			SyncTrayFilterState();
			UpdateAppStateInfo();
		}

		[RelayCommand]
		private void Place()
		{
			// Both failure paths warn and return without closing, so the user can correct the
			// input.
			if (SelectedCatalogItem is null)
			{
				NotificationManager.Show("Установка элемента", "Выберите элемент из списка.", NotificationType.Warning);
				return;
			}

			// Also checks request for null, because the out parameter is declared nullable.
			if (!TryBuildRequest(out TrayPlacementRequest? request) || request is null)
				return;

			PendingRequest = request;
			IsTraySelectionRequested = false;
			IsTrayFilterResetRequested = false;
			IsPlaceRequested = true;
			RaiseCloseRequest();
		}

		[RelayCommand]
		private void SelectCableTrays()
		{
			IsPlaceRequested = false;
			IsTrayFilterResetRequested = false;
			PendingRequest = null;
			IsTraySelectionRequested = true;
			RaiseCloseRequest();
		}

		[RelayCommand]
		private void ResetTrayFilter()
		{
			IsPlaceRequested = false;
			IsTraySelectionRequested = false;
			PendingRequest = null;
			IsTrayFilterResetRequested = true;
			RaiseCloseRequest();
		}

		/// <summary>
		/// Also bound as a command, so the view can close with no flag set; stale flags then stay
		/// until ResetRequestState.
		/// </summary>
		[RelayCommand]
		private void RaiseCloseRequest()
		{
			CloseRequest?.Invoke(this, EventArgs.Empty);
		}

		private bool TryBuildRequest(out TrayPlacementRequest? request)
		{
			request = null;
			if (SelectedCatalogItem is null)
				return false;

			// The offset is parsed only for ceiling mounts; other items send 0 whatever the text
			// box holds.
			double offsetMm = 0d;
			if (SelectedCatalogItem.Kind == TrayPlacementKind.Mount &&
				SelectedCatalogItem.MountLocation == MountLocation.Ceiling)
			{
				if (SelectedMountLevel is null)
				{
					NotificationManager.Show("Установка элемента", "Для потолочного крепления выберите уровень размещения.", NotificationType.Warning);
					return false;
				}

				if (!TryParseOffset(OffsetFromLevel, out offsetMm))
				{
					NotificationManager.Show("Установка элемента", "Отступ от уровня должен быть числом.", NotificationType.Warning);
					return false;
				}
			}

			// MountLevel is passed even for non-ceiling items and may be null. The direction falls
			// back to Primary when the item does not support direction selection, whatever the
			// toggle says.
			request = new TrayPlacementRequest
			{
				CatalogItem = SelectedCatalogItem,
				UiOptions = new TrayPlacementUiOptions
				{
					MountLevel = SelectedMountLevel,
					IsLeftMountSet = IsLeftMountSet,
					IsFrontMountSet = IsFrontMountSet,
					OffsetFromLevelMm = offsetMm,
					FittingPlacementMode = InsertFittingIntoSystem
						? FittingPlacementMode.IntoSystem
						: FittingPlacementMode.AtPoint,
					FittingDirectionPreference = FittingPlacementClassifier.SupportsDirectionSelection(SelectedCatalogItem)
						? IsSecondaryFittingDirectionSelected
							? FittingDirectionPreference.Secondary
							: FittingDirectionPreference.Primary
						: FittingDirectionPreference.Primary
				}
			};

			return true;
		}

		private void UpdateFilterOptions()
		{
			// Keeps the group across reloads when the new catalog has the same name in any case;
			// for example, "Tees" selected and a new group "tees" resolves to "tees".
			string previousGroup = SelectedItemGroup;

			// Blank group names are dropped and duplicates differing only in case are merged,
			// keeping the first spelling.
			ItemGroupOptions = new ObservableCollection<string>(
				new[] { AllItemsOption }
					.Concat(_allItems
						.Select(item => item.GroupName)
						.Where(name => !string.IsNullOrWhiteSpace(name))
						.Distinct(StringComparer.CurrentCultureIgnoreCase)
						.OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)));

			SelectedItemGroup = ResolveOption(ItemGroupOptions, previousGroup);
		}

		private void ApplyFilters()
		{
			IEnumerable<TrayPlacementCatalogItem> filtered = _allItems;

			// A blank group is treated like the sentinel and does not filter.
			if (!string.IsNullOrWhiteSpace(SelectedItemGroup) &&
				!string.Equals(SelectedItemGroup, AllItemsOption, StringComparison.CurrentCultureIgnoreCase))
			{
				filtered = filtered.Where(item =>
					string.Equals(item.GroupName, SelectedItemGroup, StringComparison.CurrentCultureIgnoreCase));
			}

			if (!string.IsNullOrWhiteSpace(SearchText))
				filtered = filtered.Where(item => item.MatchesSearch(SearchText));

			// Items already loaded to the project are hidden unless ShowAllItems is on.
			if (!ShowAllItems)
				filtered = filtered.Where(item => !item.IsLoadedToProject);

			FilteredItems = new ObservableCollection<TrayPlacementCatalogItem>(
				filtered.OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase));

			// Compares by CatalogKey rather than by reference, so a selection from an earlier load
			// survives if its key is still shown.
			if (SelectedCatalogItem is not null && FilteredItems.All(item =>
				!string.Equals(item.CatalogKey, SelectedCatalogItem.CatalogKey, StringComparison.CurrentCultureIgnoreCase)))
			{
				SelectedCatalogItem = null;
			}

			UpdateAppStateInfo();
		}

		private void UpdateAppStateInfo()
		{
			// Total and loaded counts cover the whole catalog of the current kind, while the shown
			// count is FilteredItems.
			int loadedCount = _allItems.Count(item => item.IsLoadedToProject);
			string selectionInfo = SelectedCatalogItem is null
				? "Элемент не выбран."
				: $"Выбран: {SelectedCatalogItem.DisplayName}.";

			AppStateInfo =
				$"{_model.GetTrayFilterSummary()}{Environment.NewLine}" +
				$"Каталог: {_allItems.Count} элементов, {loadedCount} уже загружено, показано {FilteredItems.Count}.{Environment.NewLine}" +
				selectionInfo;
		}

		private void SyncTrayFilterState()
		{
			// HasTrayFilter notifies TraySelectionButtonText, so the button caption follows the
			// model's filter state.
			HasTrayFilter = _model.IsTrayFilterActive;
		}

		/// <summary>
		/// Returns the list's own spelling of a case-insensitive match, so the selected value
		/// always equals an entry in the options.
		/// </summary>
		private static string ResolveOption(IEnumerable<string> options, string currentValue)
		{
			if (string.IsNullOrWhiteSpace(currentValue))
				return AllItemsOption;

			return options.FirstOrDefault(option =>
				string.Equals(option, currentValue, StringComparison.CurrentCultureIgnoreCase))
				?? AllItemsOption;
		}

		/// <summary>
		/// Blank input means zero offset and counts as success. Current culture is tried first and
		/// invariant second, so under a comma-decimal culture "12,5" and "12.5" both yield 12.5.
		/// </summary>
		private static bool TryParseOffset(string value, out double result)
		{
			result = 0.0;
			if (string.IsNullOrWhiteSpace(value))
				return true;

			return double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result)
				|| double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
		}
	}
}
