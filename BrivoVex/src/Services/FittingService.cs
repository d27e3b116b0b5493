/*
 * Answers catalog and compatibility questions about fitting families using data read through
 * DalServices. Tray articles are turned into normalized mark/coating pairs. Those pairs then
 * select either the families compatible with all of them, by intersecting id sets, or the matrix
 * type names of one family that suit all of them, by intersecting name sets. Every public call
 * reloads the lookup tables it needs from the DAL, and the only state the methods share is the
 * DalServices instance. GetCatalog separately lists every family with a derived group name and
 * series key.
 */
using BrivoVex.DAL;
using BrivoVex.DTO;

namespace BrivoVex.Services;

/// <summary>
/// One catalog row; all three strings are empty rather than null when data is missing.
/// </summary>
internal sealed class FittingCatalogRecord
{
    public string Name { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string SeriesKey { get; set; } = string.Empty;
}

internal class FittingService
{
    /// <summary>
    /// A matrix type with this name is accepted for any coating by IsTypeCompatible.
    /// </summary>
    private const string NonSpecifiableTypeName = "Неспецифицируемый";
    private readonly DalServices _dalServices;

    public FittingService()
    {
        _dalServices = new DalServices();
    }

    public IReadOnlyList<FittingCatalogRecord> GetCatalog()
    {
        // Matrices are keyed by FamilyId; ToDictionary throws if two matrices share a family id,
        // and families without a matrix get an empty SeriesKey.
        var families = _dalServices.fittingFamilyDAL.GetAll().ToList();
        var matrices = _dalServices.fittingFamilyDAL
            .GetAllMatrices()
            .ToDictionary(matrix => matrix.FamilyId);

        return families
            .Select(family =>
            {
                matrices.TryGetValue(family.Id, out FittingMatrixDTO? matrix);
                return CreateCatalogRecord(family, matrix);
            })
            .OrderBy(record => record.GroupName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(record => record.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public List<string> GetCompatibleFamilyNamesForTrayArticle(string trayArticle)
    {
        return GetCompatibleFamilyNamesForTrayArticles(new[] { trayArticle });
    }

    /// <summary>
    /// Returns an empty list when no usable pair comes from the articles, so the family query is
    /// never run with no constraints.
    /// </summary>
    public List<string> GetCompatibleFamilyNamesForTrayArticles(IEnumerable<string>? trayArticles)
    {
        List<(string MarkName, string CoatingShortName)> markCoatingPairs =
            GetNormalizedMarkCoatingPairsForTrayArticles(trayArticles);

        return markCoatingPairs.Count == 0
            ? new List<string>()
            : GetCompatibleFamilyNamesForMarkCoatingPairs(markCoatingPairs);
    }

    /// <summary>
    /// Looks up the trays whose article matches any given article, ignoring case and surrounding
    /// whitespace, and maps each tray to its mark name and coating short name.
    /// </summary>
    public List<(string MarkName, string CoatingShortName)> GetNormalizedMarkCoatingPairsForTrayArticles(
        IEnumerable<string>? trayArticles)
    {
        if (trayArticles is null)
        {
            return [];
        }

        // Blank articles are dropped, and duplicates differing only in case collapse to one,
        // before the tray table is scanned.
        var normalizedArticles = trayArticles
            .Where(article => !string.IsNullOrWhiteSpace(article))
            .Select(article => article.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (normalizedArticles.Count == 0)
        {
            return [];
        }

        var trays = _dalServices.cableTrayDAL
            .GetAll()
            .Where(tray => !string.IsNullOrWhiteSpace(tray.Article)
                           && normalizedArticles.Contains(tray.Article.Trim(), StringComparer.OrdinalIgnoreCase))
            .ToList();

        if (trays.Count == 0)
        {
            return [];
        }

        // Grouping by Id before ToDictionary keeps the first row for a repeated id instead of
        // throwing.
        var markNamesById = _dalServices.markTypeDAL
            .GetAll()
            .GroupBy(markType => markType.Id)
            .ToDictionary(group => group.Key, group => group.First().Name ?? string.Empty);
        var coatingNamesById = _dalServices.coatingTypeDAL
            .GetAll()
            .GroupBy(coatingType => coatingType.Id)
            .ToDictionary(group => group.Key, group => group.First().ShortName ?? string.Empty);

        return trays
            .Select(tray =>
            {
                return (
                    markNamesById.TryGetValue(tray.MarkId, out string? markName) ? markName : string.Empty,
                    coatingNamesById.TryGetValue(tray.CoatingTypeId, out string? coatingShortName)
                        ? coatingShortName
                        : string.Empty);
            })
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Item1) && !string.IsNullOrWhiteSpace(pair.Item2))
            .Select(pair => (
                TrayCompatibilityNormalization.NormalizeMarkName(pair.Item1),
                TrayCompatibilityNormalization.NormalizeCoatingName(pair.Item2)))
            .GroupBy(pair => $"{pair.Item1}\u001F{pair.Item2}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Finds the families compatible with every pair. A pair whose mark or coating cannot be
    /// resolved is skipped rather than emptying the result, so an input made only of unresolvable
    /// pairs yields an empty list.
    /// </summary>
    public List<string> GetCompatibleFamilyNamesForMarkCoatingPairs(
        IEnumerable<(string MarkName, string CoatingShortName)> markCoatingPairs)
    {
        List<(string MarkName, string CoatingShortName)> normalizedPairs = NormalizePairs(markCoatingPairs);
        if (normalizedPairs.Count == 0)
        {
            return new List<string>();
        }

        // Both tables are loaded once here and reused for every pair instead of being queried per
        // pair.
        var markTypes = _dalServices.markTypeDAL.GetAll().ToList();
        var coatingTypes = _dalServices.coatingTypeDAL.GetAll().ToList();

        List<int> familyIds = CompatibilityIntersectionHelper.IntersectIds(
            normalizedPairs,
            pair => ResolveCompatibleFamilyIdsByPair(pair, markTypes, coatingTypes),
            skipNullResults: true);

        return GetFamilyNamesByIds(familyIds);
    }

    /// <summary>
    /// Returns the sorted matrix type names of the named family that fit every pair, or an empty
    /// list when the family, its matrix or any usable pair is missing.
    /// </summary>
    public List<string> GetCompatibleTypeNamesForFamily(
        string familyName,
        IEnumerable<(string MarkName, string CoatingShortName)> markCoatingPairs)
    {
        List<(string MarkName, string CoatingShortName)> normalizedPairs = NormalizePairs(markCoatingPairs);
        if (normalizedPairs.Count == 0 || string.IsNullOrWhiteSpace(familyName))
        {
            return new List<string>();
        }

        var matrix = ResolveFamilyMatrix(familyName);
        if (matrix is null)
        {
            return new List<string>();
        }

        var markTypes = _dalServices.markTypeDAL.GetAll().ToList();
        var coatingTypes = _dalServices.coatingTypeDAL.GetAll().ToList();

        // Same intersection scheme as CompatibilityIntersectionHelper, but over strings compared
        // case-insensitively after trimming, with unresolvable pairs skipped.
        HashSet<string>? intersection = null;
        foreach (var pair in normalizedPairs)
        {
            var compatibleTypes = ResolveCompatibleTypeNamesByPair(matrix, pair, markTypes, coatingTypes);
            if (compatibleTypes is null)
            {
                continue;
            }

            var currentTypes = compatibleTypes
                .Where(typeName => !string.IsNullOrWhiteSpace(typeName))
                .Select(typeName => typeName.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (intersection is null)
            {
                intersection = currentTypes;
            }
            else
            {
                intersection.IntersectWith(currentTypes);
            }

            // Once the set is empty no later pair can add to it, so the loop stops early.
            if (intersection.Count == 0)
            {
                break;
            }
        }

        return intersection?
                   .OrderBy(typeName => typeName, StringComparer.CurrentCultureIgnoreCase)
                   .ToList()
               ?? new List<string>();
    }

    /// <summary>
    /// Builds one catalog row; a null matrix gives an empty SeriesKey.
    /// </summary>
    private static FittingCatalogRecord CreateCatalogRecord(FittingFamilyDTO family, FittingMatrixDTO? matrix)
    {
        return new FittingCatalogRecord
        {
            Name = family.Name ?? string.Empty,
            GroupName = ResolveGroupName(family),
            SeriesKey = ResolveSeriesKey(matrix),
        };
    }

    /// <summary>
    /// Cleans caller-supplied pairs the same way GetNormalizedMarkCoatingPairsForTrayArticles
    /// cleans tray-derived ones, so both entry points reach the DAL with identical keys.
    /// </summary>
    private static List<(string MarkName, string CoatingShortName)> NormalizePairs(
        IEnumerable<(string MarkName, string CoatingShortName)>? markCoatingPairs)
    {
        if (markCoatingPairs is null)
        {
            return new List<(string MarkName, string CoatingShortName)>();
        }

        return markCoatingPairs
            .Where(pair => !string.IsNullOrWhiteSpace(pair.MarkName) && !string.IsNullOrWhiteSpace(pair.CoatingShortName))
            .Select(pair => (
                TrayCompatibilityNormalization.NormalizeMarkName(pair.MarkName),
                TrayCompatibilityNormalization.NormalizeCoatingName(pair.CoatingShortName)))
            .GroupBy(pair => $"{pair.Item1}\u001F{pair.Item2}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Returns null, not an empty list, when the mark name matches no mark type. IntersectIds then
    /// skips the pair instead of treating it as compatible with nothing.
    /// </summary>
    private IEnumerable<int>? ResolveCompatibleFamilyIdsByPair(
        (string MarkName, string CoatingShortName) pair,
        IEnumerable<MarkTypeDTO> markTypes,
        IEnumerable<CoatingTypeDTO> coatingTypes)
    {
        int? markId = ResolveMarkId(pair.MarkName, markTypes);
        string coatingShortName = ResolveCoatingShortName(pair.CoatingShortName, coatingTypes);
        if (!markId.HasValue || string.IsNullOrWhiteSpace(coatingShortName))
        {
            return null;
        }

        return _dalServices.fittingFamilyDAL
            .GetCompatibleFamilies(markId.Value, coatingShortName)
            .Select(family => family.Id)
            .ToList();
    }

    /// <summary>
    /// The mark id picks the matrix column to read, and ids 3 and 4 both use the Nesta types. An
    /// unlisted id returns an empty sequence, which is not null and therefore empties the caller's
    /// intersection.
    /// </summary>
    private IEnumerable<string>? ResolveCompatibleTypeNamesByPair(
        FittingMatrixDTO matrix,
        (string MarkName, string CoatingShortName) pair,
        IEnumerable<MarkTypeDTO> markTypes,
        IEnumerable<CoatingTypeDTO> coatingTypes)
    {
        int? markId = ResolveMarkId(pair.MarkName, markTypes);
        string coatingShortName = ResolveCoatingShortName(pair.CoatingShortName, coatingTypes);
        if (!markId.HasValue || string.IsNullOrWhiteSpace(coatingShortName))
        {
            return null;
        }

        return markId.Value switch
        {
            1 => matrix.GetEscaTypes().Where(typeName => IsTypeCompatible(typeName, coatingShortName)),
            2 => matrix.GetLestaTypes().Where(typeName => IsTypeCompatible(typeName, coatingShortName)),
            3 => matrix.GetNestaTypes().Where(typeName => IsTypeCompatible(typeName, coatingShortName)),
            4 => matrix.GetNestaTypes().Where(typeName => IsTypeCompatible(typeName, coatingShortName)),
            _ => Enumerable.Empty<string>(),
        };
    }

    /// <summary>
    /// Takes the first family whose name matches through IsSameFamilyName; null if none matches or
    /// it has no matrix.
    /// </summary>
    private FittingMatrixDTO? ResolveFamilyMatrix(string familyName)
    {
        FittingFamilyDTO? family = _dalServices.fittingFamilyDAL
            .GetAll()
            .FirstOrDefault(candidate => IsSameFamilyName(candidate.Name, familyName));

        return family is null ? null : _dalServices.fittingFamilyDAL.GetMatrixByFamilyId(family.Id);
    }

    private List<string> GetFamilyNamesByIds(IEnumerable<int>? familyIds)
    {
        // A null or empty id set returns early without loading the family table.
        var ids = familyIds?.ToHashSet() ?? new HashSet<int>();
        if (ids.Count == 0)
        {
            return new List<string>();
        }

        // Several ids can share a name, so names are deduplicated case-insensitively after
        // filtering.
        return _dalServices.fittingFamilyDAL
            .GetAll()
            .Where(family => ids.Contains(family.Id))
            .Select(family => family.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The checks run in a fixed order: a matrix with both Esca and Lesta types is keyed "esca",
    /// and one with no types at all gets an empty key.
    /// </summary>
    private static string ResolveSeriesKey(FittingMatrixDTO? matrix)
    {
        if (matrix is null)
        {
            return string.Empty;
        }

        if (matrix.GetEscaTypes().Count > 0)
        {
            return "esca";
        }

        if (matrix.GetLestaTypes().Count > 0)
        {
            return "lesta";
        }

        if (matrix.GetNestaTypes().Count > 0)
        {
            return "nesta";
        }

        return string.Empty;
    }

    /// <summary>
    /// A non-blank stored group name wins. Otherwise the family name is searched for keywords in
    /// the order below, the first hit decides the group, and a name matching none falls into the
    /// last group.
    /// </summary>
    private static string ResolveGroupName(FittingFamilyDTO family)
    {
        if (!string.IsNullOrWhiteSpace(family.GroupName))
        {
            return family.GroupName.Trim();
        }

        string name = family.Name ?? string.Empty;
        if (name.IndexOf("Крестовина", StringComparison.CurrentCultureIgnoreCase) >= 0)
        {
            return "Крестовина";
        }

        if (name.IndexOf("Переход", StringComparison.CurrentCultureIgnoreCase) >= 0)
        {
            return "Переход";
        }

        if (name.IndexOf("Отвод", StringComparison.CurrentCultureIgnoreCase) >= 0)
        {
            return "Отвод";
        }

        // Two different keywords map to the same group here.
        if (name.IndexOf("Разветвитель", StringComparison.CurrentCultureIgnoreCase) >= 0
            || name.IndexOf("Ответвление", StringComparison.CurrentCultureIgnoreCase) >= 0)
        {
            return "Разветвитель";
        }

        // A partial stem is matched, so any name containing it falls into this group.
        if (name.IndexOf("Соедин", StringComparison.CurrentCultureIgnoreCase) >= 0)
        {
            return "Соединитель";
        }

        if (name.IndexOf("Поворот", StringComparison.CurrentCultureIgnoreCase) >= 0)
        {
            return "Поворот";
        }

        return "Прочее";
    }

    /// <summary>
    /// Returns null when no mark type name equals the given name under current-culture
    /// case-insensitive comparison.
    /// </summary>
    private static int? ResolveMarkId(string markName, IEnumerable<MarkTypeDTO> markTypes)
    {
        return markTypes.FirstOrDefault(markType =>
                string.Equals(markType.Name, markName, StringComparison.CurrentCultureIgnoreCase))
            ?.Id;
    }

    /// <summary>
    /// Accepts either a short name or a description and returns the matching short name. An
    /// unmatched value is passed through unchanged, so the result is blank only when the input is
    /// blank.
    /// </summary>
    private static string ResolveCoatingShortName(string coatingValue, IEnumerable<CoatingTypeDTO> coatingTypes)
    {
        return coatingTypes.FirstOrDefault(coatingType =>
                   string.Equals(coatingType.ShortName, coatingValue, StringComparison.CurrentCultureIgnoreCase)
                   || string.Equals(coatingType.Description, coatingValue, StringComparison.CurrentCultureIgnoreCase))
               ?.ShortName
               ?? coatingValue;
    }

    /// <summary>
    /// Names match when they are equal after trimming, or equal after
    /// ProjectFamilyService.NormalizeFamilyName, ignoring case in both tests.
    /// </summary>
    private static bool IsSameFamilyName(string? first, string? second)
    {
        return string.Equals(first?.Trim(), second?.Trim(), StringComparison.CurrentCultureIgnoreCase)
               || string.Equals(
                   ProjectFamilyService.NormalizeFamilyName(first),
                   ProjectFamilyService.NormalizeFamilyName(second),
                   StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// A type fits a coating in three cases: it is the non-specifiable type, its trimmed name
    /// equals the coating, or it ends with an underscore plus the coating. For example, with
    /// coating "ZN", "ZN" and "Tee_ZN" pass, while "TeeZN" fails.
    /// </summary>
    private static bool IsTypeCompatible(string typeName, string coatingName)
    {
        if (string.IsNullOrWhiteSpace(typeName) || string.IsNullOrWhiteSpace(coatingName))
        {
            return false;
        }

        string normalizedTypeName = typeName.Trim();
        string normalizedCoating = coatingName.Trim();

        if (string.Equals(normalizedTypeName, NonSpecifiableTypeName, StringComparison.CurrentCultureIgnoreCase))
        {
            return true;
        }

        if (string.Equals(normalizedTypeName, normalizedCoating, StringComparison.CurrentCultureIgnoreCase))
        {
            return true;
        }

        return normalizedTypeName.EndsWith($"_{normalizedCoating}", StringComparison.CurrentCultureIgnoreCase);
    }
}
