/*
 * Builds the catalog of cable tray fitting families offered to the user and loads chosen families
 * into the open Revit project. Catalog items come from FittingService records when that call
 * succeeds and returns any, otherwise from embedded .rfa resources. When the tray filter is
 * active, database records are narrowed to family names compatible with the captured tray
 * selection. Tray ids are captured at construction and again after SelectCableTrays, and every
 * summary and the filter read that captured list rather than the live selection. Each item's
 * series key, series name, group, image and loaded flag come from a chain of resolver helpers, and
 * loading reports per-item outcomes in an AddFittingsLoadResult.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CommunityToolkit.Mvvm.ComponentModel;
using BrivoVex.Services;
using Document = Autodesk.Revit.DB.Document;
using UIApplication = Autodesk.Revit.UI.UIApplication;
using UIDocument = Autodesk.Revit.UI.UIDocument;

namespace BrivoVex.Minor.Models;

public sealed class AddFittings_Model
{
    /// <summary>
    /// Manifest resource names containing this marker are treated as fitting families; the text
    /// after it is parsed as "&lt;series&gt;.&lt;family&gt;.rfa".
    /// </summary>
    private const string FittingsResourceMarker = ".Resources.Assets.Familys.Fittings.";
    /// <summary>
    /// Base folder of per-series preview images, read as component resources of this assembly by
    /// TryLoadImage.
    /// </summary>
    private const string FittingsImagesFolder = "Resources/img/Fittings";
    private const string NoImagePath = "Resources/img/noImage.png";
    /// <summary>
    /// ResolveSeriesKey matches FamilyPrefix to infer a key from a family name when none is given,
    /// and MapSeriesDisplayName matches SeriesKey to find DisplayName.
    /// </summary>
    private static readonly (string SeriesKey, string DisplayName, string FamilyPrefix)[] SeriesDefinitions =
    [
        ("esca", "Листовой", "SYNONIX_Листовой_"),
        ("lesta", "Лестничный", "SYNONIX_Лестничный_"),
        ("nesta", "Проволочный", "SYNONIX_Проволочный_")
    ];
    private readonly Document _document;
    private readonly UIDocument _uiDocument;
    private readonly FittingService _fittingService;
    private readonly ProjectFamilyService _projectFamilyService;
    private readonly TraySelectionInfoService _traySelectionInfoService;
    /// <summary>
    /// Can be false while _selectedTrayIds is non-empty after ResetTrayFilter, so the selection
    /// summaries still describe those trays while filtering is off.
    /// </summary>
    private bool _isTrayFilterActive;
    /// <summary>
    /// De-duplicated ids of cable trays from the selection at capture time; elements are fetched
    /// from the document again on each use.
    /// </summary>
    private List<ElementId> _selectedTrayIds = [];

    public AddFittings_Model(Document document, UIDocument uiDocument, UIApplication uiApplication)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _uiDocument = uiDocument ?? throw new ArgumentNullException(nameof(uiDocument));
        // Only null-checked; no field keeps the application.
        _ = uiApplication ?? throw new ArgumentNullException(nameof(uiApplication));
        _fittingService = new FittingService();
        _projectFamilyService = new ProjectFamilyService(document);
        _traySelectionInfoService = new TraySelectionInfoService(document);
        // Reads the pre-selection made before the command ran, so the filter starts on only when
        // that selection held at least one cable tray.
        CaptureCurrentSelection();
        _isTrayFilterActive = _selectedTrayIds.Count > 0;
    }

    public bool IsTrayFilterActive => _isTrayFilterActive;

    public IReadOnlyList<AddFittingsCatalogItem> GetCatalogItems()
    {
        // Called outside the try, so a failure here propagates instead of triggering the resource
        // fallback.
        HashSet<string> loadedFamilyNames = _projectFamilyService.GetLoadedFamilyNameLookup();

        // An exception from the database catalog, or an empty result, falls through to embedded
        // resources; the tray filter is applied only on the database path, so the resource catalog
        // is never filtered.
        try
        {
            IReadOnlyList<FittingCatalogRecord> records = _fittingService.GetCatalog();
            if (records.Count > 0)
            {
                return CreateCatalogFromDatabase(records, loadedFamilyNames);
            }
        }
        catch
        {
            // Fall back to packaged resources when database catalog is unavailable.
        }

        return GetCatalogItemsFromResources(loadedFamilyNames);
    }

    /// <summary>
    /// Type names are trimmed of blanks, de-duplicated case-insensitively, sorted, and at most
    /// three are shown with " ..." when more exist. For example, five trays of types B, A, C, D
    /// give "Выбрано лотков: 5. Типы: A, B, C ...". The count is of trays, not types.
    /// </summary>
    public string GetSelectionSummary()
    {
        IReadOnlyList<Element> trays = GetSelectedTrayElements();
        if (trays.Count == 0)
        {
            return "Лотки не выбраны. Используйте предвыбор перед запуском команды.";
        }

        List<string> traySummary = trays
            .Select(GetTrayTypeName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return $"Выбрано лотков: {trays.Count}. Типы: {string.Join(", ", traySummary.Take(3))}{(traySummary.Count > 3 ? " ..." : string.Empty)}.";
    }

    /// <summary>
    /// Same result as GetSelectionSummary except for the message shown when no trays are captured.
    /// </summary>
    public string GetOptionalSelectionSummary()
    {
        IReadOnlyList<Element> trays = GetSelectedTrayElements();
        if (trays.Count == 0)
        {
            return "Лотки не выбраны. При необходимости выберите кабельные лотки для подбора совместимых фиттингов.";
        }

        List<string> traySummary = trays
            .Select(GetTrayTypeName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return $"Выбрано лотков: {trays.Count}. Типы: {string.Join(", ", traySummary.Take(3))}{(traySummary.Count > 3 ? " ..." : string.Empty)}.";
    }

    /// <summary>
    /// Shows up to three tray articles collected by TraySelectionInfoService instead of type names.
    /// </summary>
    public string GetOptionalSelectionArticleSummary()
    {
        IReadOnlyList<Element> trays = GetSelectedTrayElements();
        if (trays.Count == 0)
        {
            return "Лотки не выбраны. При необходимости выберите кабельные лотки для подбора совместимых фиттингов.";
        }

        TraySelectionInfo selectionInfo = _traySelectionInfoService.Collect(trays);
        if (selectionInfo.Articles.Count == 0)
        {
            return $"Выбрано лотков: {trays.Count}. Артикулы не определены.";
        }

        return $"Выбрано лотков: {trays.Count}. Артикулы: {string.Join(", ", selectionInfo.Articles.Take(3))}{(selectionInfo.Articles.Count > 3 ? " ..." : string.Empty)}.";
    }

    /// <summary>
    /// Returns the "not set" text when the filter was reset, even if trays are still captured;
    /// otherwise mirrors GetOptionalSelectionArticleSummary.
    /// </summary>
    public string GetTrayFilterSummary()
    {
        if (!_isTrayFilterActive)
        {
            return "Подбор по лоткам не задан.";
        }

        IReadOnlyList<Element> trays = GetSelectedTrayElements();
        if (trays.Count == 0)
        {
            return "Подбор по лоткам не задан.";
        }

        TraySelectionInfo selectionInfo = _traySelectionInfoService.Collect(trays);
        if (selectionInfo.Articles.Count == 0)
        {
            return $"Подбор по {trays.Count} лоткам. Артикулы не определены.";
        }

        return $"Подбор по {trays.Count} лоткам. Артикулы: {string.Join(", ", selectionInfo.Articles.Take(3))}{(selectionInfo.Articles.Count > 3 ? " ..." : string.Empty)}.";
    }

    public bool SelectCableTrays()
    {
        // Prompts the user to pick trays; an empty result returns false and leaves the previous
        // capture and filter state unchanged.
        var selectionService = new CableTraySelectionService(_document, _uiDocument.Selection);
        IList<CableTray> trays = selectionService.Collect(
            prompt: "Выберите кабельные лотки для подбора фиттингов");

        if (trays.Count == 0)
        {
            return false;
        }

        // The Revit selection is replaced with the picked trays first because
        // CaptureCurrentSelection reads the UI selection, not this list.
        _uiDocument.Selection.SetElementIds(trays.Select(tray => tray.Id).ToList());
        CaptureCurrentSelection();
        _isTrayFilterActive = _selectedTrayIds.Count > 0;
        return true;
    }

    /// <summary>
    /// Only clears the flag; captured ids stay, and SelectCableTrays can switch filtering back on.
    /// </summary>
    public void ResetTrayFilter()
    {
        _isTrayFilterActive = false;
    }

    /// <summary>
    /// Null items are skipped and items sharing a FamilyKey (case-insensitive) collapse to the
    /// first one. Each item is checked against the project before loading, and a failure is
    /// recorded in Errors as "name: message" while the loop continues. Items are mutated:
    /// IsLoadedToProject becomes true on load or when already present, which notifies bound views.
    /// </summary>
    public AddFittingsLoadResult LoadFamiliesToProject(IEnumerable<AddFittingsCatalogItem> itemsToLoad)
    {
        var result = new AddFittingsLoadResult();
        if (itemsToLoad is null)
        {
            return result;
        }

        List<AddFittingsCatalogItem> distinctItems = itemsToLoad
            .Where(item => item is not null)
            .GroupBy(item => item.FamilyKey, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => group.First())
            .ToList();

        foreach (AddFittingsCatalogItem item in distinctItems)
        {
            try
            {
                // Families already in the project go to AlreadyLoaded and are not loaded a second
                // time.
                if (_projectFamilyService.FindExisting(item.FamilyKey) is not null)
                {
                    item.IsLoadedToProject = true;
                    result.AlreadyLoaded.Add(item.DisplayName);
                    continue;
                }

                _projectFamilyService.EnsureLoaded(item.FamilyKey, item.FamilyKey);
                item.IsLoadedToProject = true;
                result.Loaded.Add(item.DisplayName);
            }
            catch (Exception exception)
            {
                result.Errors.Add($"{item.DisplayName}: {exception.Message}");
            }
        }

        return result;
    }

    private void CaptureCurrentSelection()
    {
        // Keeps only ids whose element is in the cable tray category; other selected elements are
        // ignored.
        _selectedTrayIds = _uiDocument.Selection.GetElementIds()
            .Where(IsCableTrayId)
            .Distinct()
            .ToList();
    }

    private IReadOnlyList<Element> GetSelectedTrayElements()
    {
        // Elements that no longer resolve or are no longer cable trays are dropped each time this
        // is read.
        return _selectedTrayIds
            .Select(id => _document.GetElement(id))
            .Where(IsCableTrayElement)
            .ToList();
    }

    private bool IsCableTrayId(ElementId id)
    {
        return IsCableTrayElement(_document.GetElement(id));
    }

    private static bool IsCableTrayElement(Element? element)
    {
        // A null element or an element without a category yields false.
        return element?.Category is not null && element.Category.Id.Value == (long)BuiltInCategory.OST_CableTray;
    }

    private string GetTrayTypeName(Element tray)
    {
        // Prefers the element type's name and falls back to the instance name when the type is
        // missing or its name is blank.
        if (_document.GetElement(tray.GetTypeId()) is ElementType type &&
            !string.IsNullOrWhiteSpace(type.Name))
        {
            return type.Name;
        }

        return tray.Name;
    }

    private IReadOnlyList<AddFittingsCatalogItem> CreateCatalogFromDatabase(
        IReadOnlyList<FittingCatalogRecord> records,
        ISet<string> loadedFamilyNames)
    {
        IEnumerable<FittingCatalogRecord> filteredRecords = records;
        // Null means no filtering, so every record is kept; a non-null but empty set filters out
        // every record.
        HashSet<string>? compatibleFamilyNames = GetCompatibleFamilyNameLookup();
        if (compatibleFamilyNames is not null)
        {
            // Membership is case-insensitive because of the comparer chosen in
            // GetCompatibleFamilyNameLookup.
            filteredRecords = filteredRecords.Where(record => compatibleFamilyNames.Contains(record.Name));
        }

        return OrderCatalogItems(filteredRecords.Select(record => CreateCatalogItem(record, loadedFamilyNames)));
    }

    private IReadOnlyList<AddFittingsCatalogItem> GetCatalogItemsFromResources(ISet<string> loadedFamilyNames)
    {
        // A resource must contain the marker and end in .rfa; names that fail parsing come back
        // null and are removed before ordering.
        List<AddFittingsCatalogItem> catalog = typeof(AddFittings_Model).Assembly
            .GetManifestResourceNames()
            .Where(name => name.IndexOf(FittingsResourceMarker, StringComparison.Ordinal) >= 0)
            .Where(name => name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
            .Select(name => CreateCatalogItem(name, loadedFamilyNames))
            .Where(item => item is not null)
            .Cast<AddFittingsCatalogItem>()
            .ToList();

        return OrderCatalogItems(catalog);
    }

    /// <summary>
    /// Returns null when the filter is off or the selection yields neither articles nor
    /// mark/coating pairs. Articles take priority; mark/coating pairs are used when there are no
    /// articles, or when the articles match no family.
    /// </summary>
    private HashSet<string>? GetCompatibleFamilyNameLookup()
    {
        if (!_isTrayFilterActive)
        {
            return null;
        }

        TraySelectionInfo selectionInfo = _traySelectionInfoService.Collect(GetSelectedTrayElements());

        List<string> compatibleFamilyNames;
        if (selectionInfo.Articles.Count > 0)
        {
            compatibleFamilyNames = _fittingService.GetCompatibleFamilyNamesForTrayArticles(selectionInfo.Articles);

            if (compatibleFamilyNames.Count == 0 && selectionInfo.MarkCoatingPairs.Count > 0)
            {
                compatibleFamilyNames = _fittingService.GetCompatibleFamilyNamesForMarkCoatingPairs(selectionInfo.MarkCoatingPairs);
            }
        }
        else if (selectionInfo.MarkCoatingPairs.Count > 0)
        {
            compatibleFamilyNames = _fittingService.GetCompatibleFamilyNamesForMarkCoatingPairs(selectionInfo.MarkCoatingPairs);
        }
        else
        {
            return null;
        }

        return new HashSet<string>(compatibleFamilyNames, StringComparer.CurrentCultureIgnoreCase);
    }

    private static IReadOnlyList<AddFittingsCatalogItem> OrderCatalogItems(IEnumerable<AddFittingsCatalogItem> items)
    {
        // Sorted by series name, then display name, both with case-insensitive current-culture
        // comparison.
        return items
            .OrderBy(item => item.SeriesName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static AddFittingsCatalogItem CreateCatalogItem(FittingCatalogRecord record, ISet<string> loadedFamilyNames)
    {
        // An empty series name is passed so it is resolved from the record's series key; a blank
        // group name is later derived from the family key.
        return CreateCatalogItem(record.Name, record.SeriesKey, string.Empty, record.GroupName, loadedFamilyNames);
    }

    /// <summary>
    /// Example: "X.Resources.Assets.Familys.Fittings.esca.SYNONIX_Листовой_A.rfa" gives
    /// relativeName "esca.SYNONIX_Листовой_A.rfa", series key "esca" and family key
    /// "SYNONIX_Листовой_A". Dots after the first one stay in the family key.
    /// </summary>
    private static AddFittingsCatalogItem? CreateCatalogItem(string resourceName, ISet<string> loadedFamilyNames)
    {
        int markerIndex = resourceName.IndexOf(FittingsResourceMarker, StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            return null;
        }

        string relativeName = resourceName[(markerIndex + FittingsResourceMarker.Length)..];
        int separatorIndex = relativeName.IndexOf('.');
        // Rejects a leading dot (empty series) and a trailing dot (empty family).
        if (separatorIndex <= 0 || separatorIndex >= relativeName.Length - 1)
        {
            return null;
        }

        string seriesKey = relativeName[..separatorIndex];
        string familyKey = RemoveFileExtension(relativeName[(separatorIndex + 1)..]);
        if (string.IsNullOrWhiteSpace(familyKey))
        {
            return null;
        }

        return CreateCatalogItem(familyKey, seriesKey, string.Empty, string.Empty, loadedFamilyNames);
    }

    /// <summary>
    /// The display name is the trimmed family key itself; BuildDisplayName only feeds the derived
    /// group name. The loaded flag checks both the raw key and ProjectFamilyService's normalized
    /// form against the lookup.
    /// </summary>
    private static AddFittingsCatalogItem CreateCatalogItem(
        string familyKey,
        string seriesKey,
        string seriesName,
        string groupName,
        ISet<string> loadedFamilyNames)
    {
        string normalizedFamilyKey = familyKey?.Trim() ?? string.Empty;
        string normalizedSeriesKey = ResolveSeriesKey(seriesKey, normalizedFamilyKey);
        string resolvedSeriesName = ResolveSeriesName(seriesName, normalizedSeriesKey, normalizedFamilyKey);
        string displayName = normalizedFamilyKey;
        string resolvedGroupName = ResolveGroupName(groupName, normalizedFamilyKey, resolvedSeriesName);

        return new AddFittingsCatalogItem
        {
            SeriesKey = normalizedSeriesKey,
            SeriesName = resolvedSeriesName,
            GroupName = resolvedGroupName,
            FamilyKey = normalizedFamilyKey,
            DisplayName = displayName,
            Image = LoadCatalogImage(normalizedSeriesKey, normalizedFamilyKey),
            IsLoadedToProject = loadedFamilyNames.Contains(normalizedFamilyKey) ||
                                loadedFamilyNames.Contains(ProjectFamilyService.NormalizeFamilyName(normalizedFamilyKey))
        };
    }

    private static string RemoveFileExtension(string fileName)
    {
        // Strips exactly the four characters of a case-insensitive ".rfa" suffix and leaves other
        // names as they are.
        return fileName.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)
            ? fileName[..^4]
            : fileName;
    }

    /// <summary>
    /// An explicit key is trimmed and lowercased; otherwise it is inferred by prefix, e.g.
    /// "SYNONIX_Лестничный_X" gives "lesta", and a family key with no known prefix gives an empty
    /// key.
    /// </summary>
    private static string ResolveSeriesKey(string seriesKey, string familyKey)
    {
        if (!string.IsNullOrWhiteSpace(seriesKey))
        {
            return seriesKey.Trim().ToLowerInvariant();
        }

        if (string.IsNullOrWhiteSpace(familyKey))
        {
            return string.Empty;
        }

        foreach ((string currentSeriesKey, _, string prefix) in SeriesDefinitions)
        {
            if (familyKey.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase))
            {
                return currentSeriesKey;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Order is explicit name, then the name mapped from the key, then inference from the family
    /// prefix. Because MapSeriesDisplayName returns unknown keys unchanged, inference runs only
    /// when the key is empty.
    /// </summary>
    private static string ResolveSeriesName(string seriesName, string seriesKey, string familyKey)
    {
        if (!string.IsNullOrWhiteSpace(seriesName))
        {
            return seriesName.Trim();
        }

        string mappedSeriesName = MapSeriesDisplayName(seriesKey);
        if (!string.IsNullOrWhiteSpace(mappedSeriesName))
        {
            return mappedSeriesName;
        }

        return InferSeriesNameFromFamilyKey(familyKey);
    }

    private static string BuildDisplayName(string familyKey, string seriesName)
    {
        string displayName = familyKey;
        // Strips "SYNONIX_<series>_" if present, otherwise just "SYNONIX_", then turns
        // underscores into spaces. For example, "SYNONIX_Листовой_A_B" with series "Листовой"
        // becomes "A B".
        string prefix = $"SYNONIX_{seriesName}_";
        if (displayName.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase))
        {
            displayName = displayName[prefix.Length..];
        }
        else if (displayName.StartsWith("SYNONIX_", StringComparison.CurrentCultureIgnoreCase))
        {
            displayName = displayName["SYNONIX_".Length..];
        }

        // With an empty series name the first prefix is "SYNONIX__", so a key like "SYNONIX_A_B"
        // takes the second branch and yields "A B".
        return displayName.Replace('_', ' ').Trim();
    }

    private static string InferSeriesNameFromFamilyKey(string familyKey)
    {
        string seriesKey = ResolveSeriesKey(string.Empty, familyKey);
        return MapSeriesDisplayName(seriesKey);
    }

    /// <summary>
    /// Example: family "SYNONIX_Листовой_Угол_90" with series "Листовой" gives display text "Угол
    /// 90" and group "Угол".
    /// </summary>
    private static string ResolveGroupName(string groupName, string familyKey, string seriesName)
    {
        if (!string.IsNullOrWhiteSpace(groupName))
        {
            return groupName.Trim();
        }

        return GetGroupName(BuildDisplayName(familyKey, seriesName));
    }

    /// <summary>
    /// Blank text gives "Прочее", text without a space is returned whole, and otherwise the first
    /// word is the group.
    /// </summary>
    private static string GetGroupName(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return "Прочее";
        }

        int separatorIndex = displayName.IndexOf(' ');
        if (separatorIndex <= 0)
        {
            return displayName;
        }

        return displayName[..separatorIndex];
    }

    /// <summary>
    /// Unknown keys are returned trimmed and lowercased, so an unrecognized series still shows and
    /// sorts under its own key.
    /// </summary>
    private static string MapSeriesDisplayName(string seriesKey)
    {
        if (string.IsNullOrWhiteSpace(seriesKey))
        {
            return string.Empty;
        }

        string normalizedSeriesKey = seriesKey.Trim().ToLowerInvariant();
        foreach ((string currentSeriesKey, string displayName, _) in SeriesDefinitions)
        {
            if (string.Equals(currentSeriesKey, normalizedSeriesKey, StringComparison.Ordinal))
            {
                return displayName;
            }
        }

        return normalizedSeriesKey;
    }

    /// <summary>
    /// Looks for "Resources/img/Fittings/&lt;series&gt;/&lt;family&gt;.png" and falls back to the
    /// shared no-image picture when the key or family is blank or that load yields null.
    /// </summary>
    private static ImageSource? LoadCatalogImage(string seriesKey, string familyKey)
    {
        string normalizedSeriesKey = ResolveSeriesKey(seriesKey, familyKey);
        if (!string.IsNullOrWhiteSpace(normalizedSeriesKey) && !string.IsNullOrWhiteSpace(familyKey))
        {
            ImageSource? image = TryLoadImage($"{FittingsImagesFolder}/{normalizedSeriesKey}/{familyKey}.png");
            if (image is not null)
            {
                return image;
            }
        }

        return TryLoadImage(NoImagePath);
    }

    private static ImageSource? TryLoadImage(string relativePath)
    {
        // Builds a relative component URI "/<assembly>;component/<path>" so images resolve from
        // this assembly's resources.
        string assemblyName = typeof(AddFittings_Model).Assembly.GetName().Name ?? string.Empty;
        try
        {
            return new BitmapImage(new Uri($"/{assemblyName};component/{relativePath}", UriKind.Relative));
        }
        catch
        {
            return null;
        }
    }
}

public partial class AddFittingsCatalogItem : ObservableObject
{
    /// <summary>
    /// Alias for DisplayName.
    /// </summary>
    public string Name => DisplayName;
    public string SeriesKey { get; set; } = string.Empty;
    public string SeriesName { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string FamilyKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// The toolkit generates an observable IsSelected property from this field.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAvailableInProject))]
    private bool _isLoadedToProject;
    public bool IsAvailableInProject => IsLoadedToProject;
    public ImageSource? Image { get; set; }

    /// <summary>
    /// Blank search text matches every item. Otherwise the trimmed text is searched
    /// case-insensitively in the display name, the family key, and the family key with underscores
    /// as spaces, so "Листовой A" matches "SYNONIX_Листовой_A".
    /// </summary>
    public bool MatchesSearch(string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return true;
        }

        string normalizedSearch = searchText.Trim();
        return Contains(DisplayName, normalizedSearch) ||
               Contains(FamilyKey, normalizedSearch) ||
               Contains(FamilyKey.Replace('_', ' '), normalizedSearch);
    }

    private static bool Contains(string source, string searchText)
    {
        return !string.IsNullOrWhiteSpace(source) && source.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }
}

/// <summary>
/// Filled by LoadFamiliesToProject: display names per outcome, and "name: message" strings for
/// failures.
/// </summary>
public sealed class AddFittingsLoadResult
{
    public List<string> Loaded { get; } = [];
    public List<string> AlreadyLoaded { get; } = [];
    public List<string> Errors { get; } = [];
}
