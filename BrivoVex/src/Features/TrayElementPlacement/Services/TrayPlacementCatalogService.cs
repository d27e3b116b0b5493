/*
 * Builds the item lists for the tray placement tab: fittings, which are point-placed, and mounts,
 * which are hosted on the tray axis. Fittings come from the fitting service's catalog, or from
 * embedded family resources when that catalog is empty or throws. Mounts come from the mount
 * service for every mount location. Each item is optionally filtered by what is compatible with
 * the selected tray, marked with whether its family is already loaded in the project, given a
 * packaged image or a placeholder, and sorted for display. Fittings also get direction and
 * rotation flags derived from their group and names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrivoVex.Features.TrayElementPlacement.Models;
using BrivoVex.Services;

namespace BrivoVex.Features.TrayElementPlacement.Services;

/// <summary>
/// Собирает каталоги для вкладки раскладки.
/// </summary>
internal sealed class TrayPlacementCatalogService
{
    /// <summary>
    /// Manifest resource names must contain this segment to count as fitting families; the text
    /// after it is "seriesKey.familyName.rfa".
    /// </summary>
    private const string FittingsResourceMarker = ".Resources.Assets.Familys.Fittings.";
    private const string FittingsImagesFolder = "Resources/img/Fittings";
    private const string CommonImagesFolder = "Resources/img";
    private const string NoImagePath = "Resources/img/noImage.png";

    /// <summary>
    /// Each series has a short key, a display name and a family name prefix. Keys are matched in
    /// both directions: from a family name prefix to a key, and from a key to a display name.
    /// </summary>
    private static readonly (string Key, string Name, string Prefix)[] SeriesDefinitions =
    {
        ("esca", "Листовой", "SYNONIX_Листовой_"),
        ("lesta", "Лестничный", "SYNONIX_Лестничный_"),
        ("nesta", "Проволочный", "SYNONIX_Проволочный_")
    };

    private readonly FittingService _fittingService;
    private readonly MountService _mountService;
    private readonly ProjectFamilyService _projectFamilyService;

    /// <summary>
    /// Only the project family service is injected and is required; the fitting and mount services
    /// are created here and live as long as this instance.
    /// </summary>
    public TrayPlacementCatalogService(ProjectFamilyService projectFamilyService)
    {
        _projectFamilyService = projectFamilyService ?? throw new ArgumentNullException(nameof(projectFamilyService));
        _fittingService = new FittingService();
        _mountService = new MountService();
    }

    /// <summary>
    /// Any kind other than Fitting or Mount yields an empty list rather than an exception.
    /// </summary>
    public IReadOnlyList<TrayPlacementCatalogItem> GetCatalogItems(
        TrayPlacementKind kind,
        TraySelectionInfo? traySelectionInfo,
        bool isTrayFilterActive)
    {
        return kind switch
        {
            TrayPlacementKind.Fitting => GetFittingCatalogItems(traySelectionInfo, isTrayFilterActive),
            TrayPlacementKind.Mount => GetMountCatalogItems(traySelectionInfo, isTrayFilterActive),
            _ => Array.Empty<TrayPlacementCatalogItem>()
        };
    }

    private IReadOnlyList<TrayPlacementCatalogItem> GetFittingCatalogItems(TraySelectionInfo? traySelectionInfo,
        bool isTrayFilterActive)
    {
        // This lookup is fetched before the catalog is tried, so both the database and resource
        // paths mark loaded families against the same set.
        HashSet<string> loadedFamilyNames = _projectFamilyService.GetLoadedFamilyNameLookup();

        try
        {
            IReadOnlyList<FittingCatalogRecord> records = _fittingService.GetCatalog();
            // An empty catalog is treated like a failure and falls through to the embedded
            // resources below.
            if (records.Count > 0)
            {
                return CreateFittingCatalogFromDatabase(records, traySelectionInfo, isTrayFilterActive, loadedFamilyNames);
            }
        }
        catch
        {
            // Если каталог временно недоступен, ниже есть запасной вариант чтения ресурсов.
        }

        return CreateFittingCatalogFromResources(traySelectionInfo, isTrayFilterActive, loadedFamilyNames);
    }

    private IReadOnlyList<TrayPlacementCatalogItem> GetMountCatalogItems(TraySelectionInfo? traySelectionInfo,
        bool isTrayFilterActive)
    {
        // Every value of MountLocation is enumerated, so a newly added location is picked up here
        // and falls into the default group name.
        List<MountLocation> locations = Enum.GetValues(typeof(MountLocation))
            .Cast<MountLocation>()
            .ToList();

        // Names are gathered from all locations first so the loaded-family lookup can be asked
        // about just these names; the set ignores case and skips blank names.
        HashSet<string> mountFamilyNames = new(
            locations.SelectMany(location => _mountService.GetMountTypes(location))
                .Select(element => element.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name)),
            StringComparer.CurrentCultureIgnoreCase);

        HashSet<string> loadedFamilyNames = _projectFamilyService.GetLoadedFamilyNameLookup(mountFamilyNames);
        // Null means no filtering. A non-null set, even an empty one, keeps only the mounts named
        // in it.
        HashSet<string>? compatibleFamilyNames = GetCompatibleMountFamilyNames(traySelectionInfo, isTrayFilterActive);

        List<TrayPlacementCatalogItem> items = [];

        foreach (MountLocation location in locations)
        {
            // Mount types are fetched again per location. The same family name under two locations
            // gives two items, kept apart by the location in CatalogKey.
            foreach (var element in _mountService.GetMountTypes(location))
            {
                string familyName = element.Name;
                if (string.IsNullOrWhiteSpace(familyName))
                {
                    continue;
                }

                if (compatibleFamilyNames != null && !compatibleFamilyNames.Contains(familyName))
                {
                    continue;
                }

                items.Add(new TrayPlacementCatalogItem
                {
                    Kind = TrayPlacementKind.Mount,
                    PlacementMode = TrayPlacementMode.AxisHosted,
                    MountLocation = location,
                    GroupName = ResolveMountGroupName(location),
                    SeriesKey = location.ToString().ToLowerInvariant(),
                    SeriesName = "Крепления",
                    FamilySearchName = familyName,
                    FamilyFileName = familyName,
                    DisplayName = familyName.Replace('_', ' ').Trim(),
                    CatalogKey = $"mount:{location}:{familyName}",
                    IsLoadedToProject = loadedFamilyNames.Contains(familyName),
                    Image = LoadCommonImage(familyName)
                });
            }
        }

        // Items are ordered by location group, then by display name, both ignoring case in the
        // current culture.
        return items
            .OrderBy(item => item.GroupName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private IReadOnlyList<TrayPlacementCatalogItem> CreateFittingCatalogFromDatabase(
        IReadOnlyList<FittingCatalogRecord> records,
        TraySelectionInfo? traySelectionInfo,
        bool isTrayFilterActive,
        ISet<string> loadedFamilyNames)
    {
        IEnumerable<FittingCatalogRecord> filteredRecords = records;
        // The record's own Name is matched against the compatibility set, which ignores case in
        // the current culture.
        HashSet<string>? compatibleFamilyNames = GetCompatibleFittingFamilyNames(traySelectionInfo, isTrayFilterActive);
        if (compatibleFamilyNames != null)
        {
            filteredRecords = filteredRecords.Where(record => compatibleFamilyNames.Contains(record.Name));
        }

        // Items are built before ordering, so the sort runs on derived series names ("Листовой"
        // and so on), not on raw keys.
        return filteredRecords
            .Select(record => CreateFittingCatalogItem(record, loadedFamilyNames))
            .OrderBy(item => item.SeriesName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private IReadOnlyList<TrayPlacementCatalogItem> CreateFittingCatalogFromResources(
        TraySelectionInfo? traySelectionInfo,
        bool isTrayFilterActive,
        ISet<string> loadedFamilyNames)
    {
        // The compatibility set is computed once, before the lazy query below runs.
        HashSet<string>? compatibleFamilyNames = GetCompatibleFittingFamilyNames(traySelectionInfo, isTrayFilterActive);

        IEnumerable<TrayPlacementCatalogItem> items =
            typeof(TrayPlacementCatalogService).Assembly
                .GetManifestResourceNames()
                .Where(name => name.IndexOf(FittingsResourceMarker, StringComparison.Ordinal) >= 0)
                .Where(name => name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
                .Select(name => CreateFittingCatalogItem(name, loadedFamilyNames))
                .Where(item => item is not null)
                .Cast<TrayPlacementCatalogItem>();

        if (compatibleFamilyNames != null)
        {
            // Filtering uses FamilySearchName, which has no ".rfa" extension, so it matches the
            // names returned by the compatibility queries.
            items = items.Where(item => compatibleFamilyNames.Contains(item.FamilySearchName));
        }

        return items
            .OrderBy(item => item.SeriesName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private HashSet<string>? GetCompatibleFittingFamilyNames(TraySelectionInfo? traySelectionInfo,
        bool isTrayFilterActive)
    {
        // Returning null disables filtering: the full catalog is shown when the filter is off or
        // nothing is selected.
        if (!isTrayFilterActive || traySelectionInfo == null)
        {
            return null;
        }

        List<string> compatibleFamilyNames;

        // Article numbers take priority. Mark and coating pairs are only a fallback when the
        // articles yield no families or when there are no articles.
        if (traySelectionInfo.Articles.Count > 0)
        {
            compatibleFamilyNames = _fittingService.GetCompatibleFamilyNamesForTrayArticles(traySelectionInfo.Articles);

            if (compatibleFamilyNames.Count == 0 && traySelectionInfo.MarkCoatingPairs.Count > 0)
            {
                compatibleFamilyNames = _fittingService.GetCompatibleFamilyNamesForMarkCoatingPairs(traySelectionInfo.MarkCoatingPairs);
            }
        }
        else if (traySelectionInfo.MarkCoatingPairs.Count > 0)
        {
            compatibleFamilyNames = _fittingService.GetCompatibleFamilyNamesForMarkCoatingPairs(traySelectionInfo.MarkCoatingPairs);
        }
        else
        {
            // A selection with neither articles nor mark-coating pairs gives no basis to filter,
            // so everything stays visible.
            return null;
        }

        return new HashSet<string>(compatibleFamilyNames, StringComparer.CurrentCultureIgnoreCase);
    }

    private HashSet<string>? GetCompatibleMountFamilyNames(TraySelectionInfo? traySelectionInfo,
        bool isTrayFilterActive)
    {
        // Mount compatibility is decided only by mark and coating pairs; if there are none, every
        // mount is listed.
        if (!isTrayFilterActive || traySelectionInfo == null || traySelectionInfo.MarkCoatingPairs.Count == 0)
        {
            return null;
        }

        List<string> compatibleFamilyNames =
            _mountService.GetCompatibleFamilyNamesForMarkCoatingPairs(traySelectionInfo.MarkCoatingPairs);

        return new HashSet<string>(compatibleFamilyNames, StringComparer.CurrentCultureIgnoreCase);
    }

    private static TrayPlacementCatalogItem CreateFittingCatalogItem(FittingCatalogRecord record,
        ISet<string> loadedFamilyNames)
    {
        // A null record name becomes empty. That gives an empty display name, so the group name
        // becomes "Прочее".
        string familyName = record.Name ?? string.Empty;
        string seriesKey = ResolveSeriesKey(record.SeriesKey, familyName);
        // An empty explicit name is passed on purpose, so the series name always comes from the
        // key table or the family name prefix.
        string seriesName = ResolveSeriesName(string.Empty, seriesKey, familyName);
        string displayName = BuildDisplayName(familyName, seriesName);
        string groupName = ResolveGroupName(record.GroupName, familyName, seriesName);

        TrayPlacementCatalogItem item = new()
        {
            Kind = TrayPlacementKind.Fitting,
            PlacementMode = TrayPlacementMode.PointBased,
            SeriesKey = seriesKey,
            SeriesName = seriesName,
            GroupName = groupName,
            FamilySearchName = familyName,
            FamilyFileName = familyName,
            DisplayName = displayName,
            CatalogKey = $"fitting:{familyName}",
            IsLoadedToProject = loadedFamilyNames.Contains(familyName),
            Image = LoadFittingImage(seriesKey, familyName)
        };

        // Direction flags depend on GroupName and DisplayName, so they can only be set after the
        // item is filled in.
        ConfigureFittingBehavior(item);
        return item;
    }

    private static TrayPlacementCatalogItem? CreateFittingCatalogItem(string resourceName,
        ISet<string> loadedFamilyNames)
    {
        int markerIndex = resourceName.IndexOf(FittingsResourceMarker, StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            return null;
        }

        // For example, "...Fittings.esca.SYNONIX_Листовой_Угол.rfa" gives
        // "esca.SYNONIX_Листовой_Угол.rfa". The first dot splits off the series key, so a key
        // cannot contain a dot, but a family name can.
        string relativeName = resourceName[(markerIndex + FittingsResourceMarker.Length)..];
        int separatorIndex = relativeName.IndexOf('.');
        // Rejects a leading dot, which would give an empty series key, and a trailing dot, which
        // would give an empty family name.
        if (separatorIndex <= 0 || separatorIndex >= relativeName.Length - 1)
        {
            return null;
        }

        string seriesKey = relativeName[..separatorIndex];
        string familyName = relativeName[(separatorIndex + 1)..];
        if (familyName.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the four-character ".rfa" extension so the name matches the loaded-family
            // lookup and the compatibility sets.
            familyName = familyName[..^4];
        }

        string seriesName = ResolveSeriesName(string.Empty, seriesKey, familyName);
        string displayName = BuildDisplayName(familyName, seriesName);
        // Resources carry no group name, so the group is always the first word of the display
        // name.
        string groupName = ResolveGroupName(string.Empty, familyName, seriesName);

        TrayPlacementCatalogItem item = new()
        {
            Kind = TrayPlacementKind.Fitting,
            PlacementMode = TrayPlacementMode.PointBased,
            SeriesKey = seriesKey,
            SeriesName = seriesName,
            GroupName = groupName,
            FamilySearchName = familyName,
            FamilyFileName = familyName,
            DisplayName = displayName,
            CatalogKey = $"fitting:{familyName}",
            IsLoadedToProject = loadedFamilyNames.Contains(familyName),
            Image = LoadFittingImage(seriesKey, familyName)
        };

        ConfigureFittingBehavior(item);
        return item;
    }

    private static void ConfigureFittingBehavior(TrayPlacementCatalogItem item)
    {
        if (item is null || item.Kind != TrayPlacementKind.Fitting)
        {
            return;
        }

        string group = item.GroupName ?? string.Empty;
        // Group, display name and family name are joined so that words like "отвод" or "Т-обр" are
        // found wherever they appear.
        string search = $"{group} {item.DisplayName ?? string.Empty} {item.FamilySearchName ?? string.Empty}";

        // The checks run in order and each match returns, so a union group wins even if its names
        // mention a turn.
        if (ContainsIgnoreCase(group, "Соедин"))
        {
            item.IsUnionLike = true;
            item.FittingDirectionMode = FittingDirectionMode.None;
            item.UsesPlanRotation = false;
            return;
        }

        // Vertical turns (names containing "верт") bend up or down and take no plan rotation.
        if (ContainsIgnoreCase(group, "Поворот") || ContainsIgnoreCase(search, "отвод"))
        {
            if (ContainsIgnoreCase(search, "верт"))
            {
                item.FittingDirectionMode = FittingDirectionMode.UpDown;
                item.UsesPlanRotation = false;
                return;
            }
        }

        // Turns without "верт" reach this check and bend left or right with plan rotation.
        if (ContainsIgnoreCase(group, "Поворот") || ContainsIgnoreCase(search, "отвод"))
        {
            item.FittingDirectionMode = FittingDirectionMode.LeftRight;
            item.UsesPlanRotation = true;
            return;
        }

        // Branch and tap groups, and tee shapes, also rotate in plan. An item that matches none of
        // these checks keeps the item's default flags.
        if (ContainsIgnoreCase(group, "Разветв") || ContainsIgnoreCase(group, "Ответв") || ContainsIgnoreCase(search, "Т-обр"))
        {
            item.FittingDirectionMode = FittingDirectionMode.LeftRight;
            item.UsesPlanRotation = true;
        }
    }

    /// <summary>
    /// Group names are the Russian labels for ceiling, wall, floor and vertical; any other location
    /// falls under the general "Крепления" label.
    /// </summary>
    private static string ResolveMountGroupName(MountLocation location)
    {
        return location switch
        {
            MountLocation.Ceiling => "Потолок",
            MountLocation.Wall => "Стена",
            MountLocation.Floor => "Пол",
            MountLocation.Vertical => "Вертикаль",
            _ => "Крепления"
        };
    }

    /// <summary>
    /// An explicit key wins after trimming and lowercasing, so " ESCA " becomes "esca". Otherwise
    /// the first series whose prefix starts the family name supplies the key; no match gives an
    /// empty key.
    /// </summary>
    private static string ResolveSeriesKey(string? seriesKey, string familyKey)
    {
        if (!string.IsNullOrWhiteSpace(seriesKey))
        {
            return seriesKey.Trim().ToLowerInvariant();
        }

        if (string.IsNullOrWhiteSpace(familyKey))
        {
            return string.Empty;
        }

        foreach ((string key, _, string prefix) in SeriesDefinitions)
        {
            if (familyKey.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase))
            {
                return key;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// The order is: explicit name, then the display name for the key, then a guess from the family
    /// name. The guess is only reached when the key is blank, because the key lookup returns any
    /// non-blank key unchanged.
    /// </summary>
    private static string ResolveSeriesName(string? seriesName, string? seriesKey, string familyKey)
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

    private static string BuildDisplayName(string familyKey, string? seriesName)
    {
        // A null family name becomes empty, so the result is an empty string rather than an
        // exception.
        string displayName = familyKey ?? string.Empty;
        // For example, "SYNONIX_Листовой_Угол_90" with series "Листовой" becomes "Угол 90". If
        // the series prefix does not match, only "SYNONIX_" is removed.
        string seriesPrefix = $"SYNONIX_{seriesName}_";

        if (displayName.StartsWith(seriesPrefix, StringComparison.CurrentCultureIgnoreCase))
        {
            displayName = displayName[seriesPrefix.Length..];
        }
        else if (displayName.StartsWith("SYNONIX_", StringComparison.CurrentCultureIgnoreCase))
        {
            displayName = displayName["SYNONIX_".Length..];
        }

        // Underscores become spaces, so "Угол_90" is shown as "Угол 90".
        return displayName.Replace('_', ' ').Trim();
    }

    private static string InferSeriesNameFromFamilyKey(string familyKey)
    {
        // Chains the two lookups: a family name with the "Проволочный" prefix gives the key
        // "nesta", which maps back to the name "Проволочный".
        return MapSeriesDisplayName(ResolveSeriesKey(string.Empty, familyKey));
    }

    private static string ResolveGroupName(string? groupName, string familyKey, string? seriesName)
    {
        if (!string.IsNullOrWhiteSpace(groupName))
        {
            return groupName.Trim();
        }

        // The group is the first word of the display name, so "Угол 90" falls in the group "Угол"
        // and a one-word name is its own group.
        string displayName = BuildDisplayName(familyKey, seriesName);
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return "Прочее";
        }

        int separatorIndex = displayName.IndexOf(' ');
        return separatorIndex > 0 ? displayName[..separatorIndex] : displayName;
    }

    private static string MapSeriesDisplayName(string? seriesKey)
    {
        if (string.IsNullOrWhiteSpace(seriesKey))
        {
            return string.Empty;
        }

        // Matching is ordinal on the trimmed, lowercased key. An unknown key is returned as-is, so
        // "custom" is shown as "custom" rather than blank.
        string normalized = seriesKey.Trim().ToLowerInvariant();
        foreach ((string key, string name, _) in SeriesDefinitions)
        {
            if (string.Equals(key, normalized, StringComparison.Ordinal))
            {
                return name;
            }
        }

        return normalized;
    }

    private static ImageSource? LoadFittingImage(string seriesKey, string familyKey)
    {
        // A specific image is looked up only when both parts of the path are present; otherwise
        // the placeholder is used at once.
        if (!string.IsNullOrWhiteSpace(seriesKey) && !string.IsNullOrWhiteSpace(familyKey))
        {
            ImageSource? specificImage = TryLoadImage($"{FittingsImagesFolder}/{seriesKey}/{familyKey}.png");
            if (specificImage != null)
            {
                return specificImage;
            }
        }

        return TryLoadImage(NoImagePath);
    }

    private static ImageSource? LoadCommonImage(string familyName)
    {
        // Mount images sit directly in the common image folder, named after the family, and fall
        // back to the same placeholder.
        return TryLoadImage($"{CommonImagesFolder}/{familyName}.png") ?? TryLoadImage(NoImagePath);
    }

    private static ImageSource? TryLoadImage(string relativePath)
    {
        // Images are addressed as resources of this assembly through a relative component URI.
        string assemblyName = typeof(TrayPlacementCatalogService).Assembly.GetName().Name ?? string.Empty;
        try
        {
            // Any exception while building the image yields null, so callers can fall back to the
            // placeholder. If the placeholder also fails, the item gets no image.
            return new BitmapImage(new Uri($"/{assemblyName};component/{relativePath}", UriKind.Relative));
        }
        catch
        {
            return null;
        }
    }

    private static bool ContainsIgnoreCase(string source, string value)
    {
        // A blank or whitespace-only source never matches, even for an empty search value.
        return !string.IsNullOrWhiteSpace(source) && source.IndexOf(value, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }
}
