/*
 * Places a fitting family at a picked point on a cable tray and prepares it for connection. A
 * family type is chosen by matching type names against the tray's mark, coating and article data,
 * tried in tiers from exact to loose. A catalog item can be checked against the families the
 * fitting catalog lists for the tray. The instance is created by trying several NewFamilyInstance
 * overloads in an order that depends on the family category, then gets parameter values. It is
 * then oriented: turned along the tray axis, and either mirrored or rolled so a branch connector
 * faces a target direction. The creation, parameter and orientation steps change the model, and
 * the mirror step regenerates it, so callers need an open Revit transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using BrivoVex.Features.TrayElementPlacement.Models;
using BrivoVex.Infrastructure;
using BrivoVex.Infrastructure.Utilities;
using BrivoVex.Services;
using BrivoVex.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.Features.TrayElementPlacement.Services.Strategies;

internal static class FittingPlacementSupport
{
    /// <summary>
    /// Returns null when the family has no types. Otherwise the match tiers below are tried in
    /// order, and a lone type or the first type is used as a fallback.
    /// </summary>
    internal static FamilySymbol ResolveSymbol(
        Document document,
        Family family,
        CableTray tray,
        bool allowFirstSymbolFallback = false)
    {
        // GetElement resolves each type id, and OfType drops anything that is not a FamilySymbol,
        // so an empty list here means no usable types.
        List<FamilySymbol> symbols = family.GetFamilySymbolIds()
            .Select(document.GetElement)
            .OfType<FamilySymbol>()
            .ToList();
        if (symbols.Count == 0)
        {
            return null;
        }

        FittingService fittingService = new();
        // Null parameter values become empty strings, which BuildCompatibilityTokens then drops,
        // so a tray without a mark or coating adds no tokens.
        string markValue = ElementParameterHelper.GetParameterValue(tray, StaticAppSettings.CABLE_TRAY_MARKS_TYPE, document) ?? string.Empty;
        string coatingValue = ElementParameterHelper.GetParameterValue(tray, StaticAppSettings.CABLE_TRAY_COATING_TYPE, document) ?? string.Empty;
        // Pairs come from the tray article when the catalog knows it; otherwise one normalized
        // mark and coating pair is used, or none.
        List<(string Mark, string Coating)> trayCompatibilityPairs = ResolveTrayCompatibilityPairs(document, tray, fittingService);

        // Tokens merge the raw value, its normalized form and every pair mark, without
        // case-insensitive duplicates; a normalized value that differs only in case from the raw
        // one collapses into a single token.
        List<string> markTokens = BuildCompatibilityTokens(
                markValue,
                TrayCompatibilityNormalization.NormalizeMarkName(markValue))
            .Concat(trayCompatibilityPairs.Select(pair => pair.Mark))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
        List<string> coatingTokens = BuildCompatibilityTokens(
                coatingValue,
                TrayCompatibilityNormalization.NormalizeCoatingName(coatingValue))
            .Concat(trayCompatibilityPairs.Select(pair => pair.Coating))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Type names the service lists for this family and these pairs, trimmed, with blanks and
        // case-insensitive duplicates removed.
        List<string> compatibleTypeNames = fittingService
            .GetCompatibleTypeNamesForFamily(family.Name, trayCompatibilityPairs)
            .Where(typeName => !string.IsNullOrWhiteSpace(typeName))
            .Select(typeName => typeName.Trim())
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Every mark is combined with every coating, not only the marks and coatings that form a
        // pair. Marks {M1} and coatings {C1, C2} give "M1_C1" and "M1_C2". Without pairs, the
        // tray's own tokens are combined instead.
        List<string> generatedTypeNames = (trayCompatibilityPairs.Count > 0
                ? BuildPreferredTypeNames(trayCompatibilityPairs.Select(pair => pair.Mark), trayCompatibilityPairs.Select(pair => pair.Coating))
                : BuildPreferredTypeNames(markTokens, coatingTokens))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Tiers run from strict to loose: exact compatible name, exact generated name, exact
        // coating token, then name containing a compatible name, containing both a mark and a
        // coating token, and finally containing only a coating token. Within each tier, the order
        // of the family's types decides which type wins.
        FamilySymbol matchedSymbol = symbols.FirstOrDefault(symbolCandidate => MatchesAnyName(symbolCandidate.Name, compatibleTypeNames))
            ?? symbols.FirstOrDefault(symbolCandidate => MatchesAnyName(symbolCandidate.Name, generatedTypeNames))
            ?? symbols.FirstOrDefault(symbolCandidate => MatchesAnyName(symbolCandidate.Name, coatingTokens))
            ?? symbols.FirstOrDefault(symbolCandidate => ContainsAnyToken(symbolCandidate.Name, compatibleTypeNames))
            ?? (markTokens.Count > 0 && coatingTokens.Count > 0
                ? symbols.FirstOrDefault(symbolCandidate =>
                    ContainsAnyToken(symbolCandidate.Name, markTokens) &&
                    ContainsAnyToken(symbolCandidate.Name, coatingTokens))
                : null)
            ?? symbols.FirstOrDefault(symbolCandidate => ContainsAnyToken(symbolCandidate.Name, coatingTokens));

        if (matchedSymbol is not null)
        {
            return matchedSymbol;
        }

        // A family with a single type uses that type even when nothing matched.
        if (symbols.Count == 1)
        {
            return symbols[0];
        }

        // With several unmatched types, null is returned unless the caller allows the first type
        // as a fallback.
        return allowFirstSymbolFallback
            ? symbols.First()
            : null;
    }

    /// <summary>
    /// Returns true and an empty message when any input is null or the tray has neither articles
    /// nor mark and coating pairs, so missing data never blocks placement. Returns false only when
    /// a catalog lookup was possible and the catalog family is not among its results.
    /// </summary>
    internal static bool ValidateCatalogCompatibilitySafe(
        Document document,
        TrayPlacementCatalogItem catalogItem,
        CableTray tray,
        out string message)
    {
        message = string.Empty;
        if (document is null || catalogItem is null || tray is null)
        {
            return true;
        }

        // Reuses the selection collector on a one-element array to get the tray's articles and
        // mark and coating pairs.
        TraySelectionInfo selectionInfo = new TraySelectionInfoService(document).Collect(new Element[] { tray });
        FittingService fittingService = new();
        List<string> compatibleFamilyNames;
        string targetDescription;

        // Articles take priority. Pairs are consulted only when articles give no family, and the
        // description is switched too, so the message names the source that produced the list.
        if (selectionInfo.Articles.Count > 0)
        {
            compatibleFamilyNames = fittingService.GetCompatibleFamilyNamesForTrayArticles(selectionInfo.Articles);
            targetDescription = string.Join(", ", selectionInfo.Articles);
            if (compatibleFamilyNames.Count == 0 && selectionInfo.MarkCoatingPairs.Count > 0)
            {
                compatibleFamilyNames = fittingService.GetCompatibleFamilyNamesForMarkCoatingPairs(selectionInfo.MarkCoatingPairs);
                targetDescription = string.Join(
                    ", ",
                    selectionInfo.MarkCoatingPairs.Select(pair => $"{pair.MarkName}/{pair.CoatingName}"));
            }
        }
        else if (selectionInfo.MarkCoatingPairs.Count > 0)
        {
            compatibleFamilyNames = fittingService.GetCompatibleFamilyNamesForMarkCoatingPairs(selectionInfo.MarkCoatingPairs);
            targetDescription = string.Join(
                ", ",
                selectionInfo.MarkCoatingPairs.Select(pair => $"{pair.MarkName}/{pair.CoatingName}"));
        }
        else
        {
            return true;
        }

        // Names are compared through IsSameFamilyName, so both the trimmed raw names and the
        // normalized family names can match.
        if (compatibleFamilyNames.Count > 0 &&
            compatibleFamilyNames.Any(name => IsSameFamilyName(name, catalogItem.FamilySearchName)))
        {
            return true;
        }

        // An empty list means the catalog found no fittings for the tray at all; a non-empty list
        // means this particular fitting is excluded.
        message = compatibleFamilyNames.Count == 0
            ? $"Для выбранного лотка ({targetDescription}) не найдено совместимых фиттингов."
            : $"Фиттинг '{catalogItem.DisplayName}' не совместим с выбранным лотком ({targetDescription}).";
        return false;
    }

    /// <summary>
    /// Each attempt swallows its own exception and returns null, so the first overload that
    /// succeeds wins. Null is returned when all three fail. Cable tray fittings try the level-based
    /// overload first; other families try it last.
    /// </summary>
    internal static FamilyInstance CreateFamilyInstance(
        Document document,
        Family family,
        FamilySymbol symbol,
        TrayAxisPickResult pickResult)
    {
        if (IsCableTrayFittingFamily(family))
        {
            FamilyInstance levelBasedConnectorSnapInstance = TryCreateLevelBasedInstance(document, symbol, pickResult);
            if (levelBasedConnectorSnapInstance is not null)
            {
                return levelBasedConnectorSnapInstance;
            }

            FamilyInstance connectorSnapInstance = TryCreateReferenceBasedInstance(document, symbol, pickResult);
            if (connectorSnapInstance is not null)
            {
                return connectorSnapInstance;
            }

            return TryCreateHostedInstance(document, symbol, pickResult);
        }

        FamilyInstance referenceBasedInstance = TryCreateReferenceBasedInstance(document, symbol, pickResult);
        if (referenceBasedInstance is not null)
        {
            return referenceBasedInstance;
        }

        FamilyInstance hostedInstance = TryCreateHostedInstance(document, symbol, pickResult);
        if (hostedInstance is not null)
        {
            return hostedInstance;
        }

        return TryCreateLevelBasedInstance(document, symbol, pickResult);
    }

    /// <summary>
    /// A null family or category gives false. The category id is compared as a number against the
    /// built-in cable tray fitting category.
    /// </summary>
    internal static bool IsCableTrayFittingFamily(Family family)
    {
        Category category = family?.FamilyCategory;
        return category is not null &&
               category.Id.Value == (long)BuiltInCategory.OST_CableTrayFitting;
    }

    /// <summary>
    /// The reference and elevation values are always attempted. Level and note are skipped when
    /// blank, so an existing value is not overwritten with nothing. Each write silently does
    /// nothing if the parameter is missing or read-only.
    /// </summary>
    internal static void ApplyMetadataParameters(
        FamilyInstance instance,
        string cableTrayReferenceValue,
        double trayElevation,
        string levelValue,
        string noteValue)
    {
        TrySetParameter(instance, StaticAppSettings.SYNONIX_ID_CableTray, cableTrayReferenceValue);
        // The elevation is written unchanged, so callers must pass it in Revit internal units.
        TrySetParameter(instance, BuiltInParameter.INSTANCE_ELEVATION_PARAM, trayElevation);

        if (!string.IsNullOrWhiteSpace(levelValue))
        {
            TrySetParameter(instance, StaticAppSettings.SYNONIX_LEVEL_PARAM, levelValue);
        }

        if (!string.IsNullOrWhiteSpace(noteValue))
        {
            TrySetParameter(instance, StaticAppSettings.ADSK_NOTE_PARAM, noteValue);
        }
    }

    internal static void ApplyGeometryParameters(
        FamilyInstance instance,
        double trayHeight,
        double trayWidth)
    {
        // Non-positive sizes are treated as unknown and left unwritten; see
        // ApplyTraySizeParameters.
        ApplyTraySizeParameters(instance, trayHeight, trayWidth);
    }

    internal static void RotateAlongTray(Element element, XYZ axisDirection)
    {
        try
        {
            // Only point-located instances are turned; line-based elements are left as they are.
            if (element.Location is LocationPoint)
            {
                double angle = MountUtils.GetMountRotateAngle(axisDirection, false);
                MountUtils.RotateMount(element, angle);
            }
        }
        catch
        {
            // Rotation is a best-effort post-step.
        }
    }

    /// <summary>
    /// The order matters: the instance is first turned along the tray axis, because both the mirror
    /// and the roll steps measure branch directions relative to that axis. Nothing happens when any
    /// input is missing or no target direction can be resolved.
    /// </summary>
    internal static void OrientBeforeConnection(
        FamilyInstance instance,
        TrayPlacementRequest request,
        TrayAxisPickResult pickResult)
    {
        if (instance is null || request?.CatalogItem is null || pickResult is null)
        {
            return;
        }

        RotateAlongTray(instance, pickResult.AxisDirection);

        XYZ targetDirection = FittingPlacementClassifier.ResolveTargetDirection(
            request.CatalogItem,
            request.UiOptions.FittingDirectionPreference,
            pickResult.AxisDirection,
            pickResult.CurveNormal);
        if (targetDirection is null)
        {
            return;
        }

        // Families that rotate in plan are mirrored across a plane instead of being rolled about
        // the tray axis.
        if (FittingPlacementClassifier.UsesPlanRotation(request.CatalogItem))
        {
            ApplyHorizontalDirection(instance, pickResult, targetDirection);
            return;
        }

        XYZ rotationAxis = pickResult.AxisDirection;
        double rollAngle = ResolveRollAngle(instance, pickResult.AxisDirection, targetDirection);
        // A best candidate of 0 means no roll improves the fit, so no rotation is applied.
        if (Math.Abs(rollAngle) <= 0.000001)
        {
            return;
        }

        // The raw axis is passed here; RotateAroundAxis normalizes it and does nothing for a zero
        // vector.
        RotateAroundAxis(instance, rotationAxis, rollAngle);
    }

    /// <summary>
    /// Fixed user-facing texts; callers choose between them according to whether the family is a
    /// cable tray fitting.
    /// </summary>
    internal static string BuildTrayFittingFailedMessageSafe()
    {
        return "Не удалось создать выбранный фиттинг прямой установкой в точке на лотке. Семейство относится к кабельным фиттингам, и для него может потребоваться отдельный connector-сценарий.";
    }

    internal static string BuildPointPlacementFailedMessageSafe()
    {
        return "Не удалось установить выбранное семейство в точке на лотке. Вероятно, семейству нужен другой режим размещения.";
    }

    /// <summary>
    /// Mark and coating are read from the tray type parameters and joined with "/" after dropping
    /// blanks. Mark "M" with a blank coating gives "M"; when both are blank, the generic wording is
    /// used.
    /// </summary>
    internal static string BuildMissingSymbolMessageSafe(
        Document document,
        CableTray tray,
        TrayPlacementCatalogItem catalogItem)
    {
        if (document is null || tray is null)
        {
            return "В выбранном семействе не найден ни один типоразмер для установки.";
        }

        Element trayType = document.GetElement(tray.GetTypeId());
        string mark = trayType?.LookupParameter(StaticAppSettings.CABLE_TRAY_MARKS_TYPE)?.AsString() ?? string.Empty;
        string coating = trayType?.LookupParameter(StaticAppSettings.CABLE_TRAY_COATING_TYPE)?.AsString() ?? string.Empty;
        string trayMarkCoating = string.Join("/", (new[] { mark?.Trim(), coating?.Trim() })
            .Where(value => !string.IsNullOrWhiteSpace(value)));

        if (!string.IsNullOrWhiteSpace(trayMarkCoating))
        {
            return $"В семействе \"{catalogItem?.DisplayName}\" не найден типоразмер для лотка {trayMarkCoating}.";
        }

        return $"В семействе \"{catalogItem?.DisplayName}\" не найден совместимый типоразмер для выбранного лотка.";
    }

    /// <summary>
    /// A value of zero or below counts as unknown. When both are unknown, nothing is written.
    /// </summary>
    private static void ApplyTraySizeParameters(FamilyInstance instance, double trayHeight, double trayWidth)
    {
        if (instance is null)
        {
            return;
        }

        if (trayHeight <= 0 && trayWidth <= 0)
        {
            return;
        }

        if (trayWidth > 0)
        {
            // The width goes to two parameter names, so families that use either one receive it; a
            // name the family lacks is skipped.
            TrySetParameter(instance, StaticAppSettings.CABLE_TRAY_PARAM_WIDTH, trayWidth);
            TrySetParameter(instance, "Ширина лотка 1", trayWidth);
        }

        if (trayHeight > 0)
        {
            TrySetParameter(instance, StaticAppSettings.CABLE_TRAY_PARAM_HEIGHT, trayHeight);
        }
    }

    /// <summary>
    /// Face-based overload: the picked reference is the host face, the axis point is the location,
    /// and the axis direction serves as the reference direction.
    /// </summary>
    private static FamilyInstance TryCreateReferenceBasedInstance(
        Document document,
        FamilySymbol symbol,
        TrayAxisPickResult pickResult)
    {
        try
        {
            return document.Create.NewFamilyInstance(
                pickResult.Reference,
                pickResult.AxisPoint,
                pickResult.AxisDirection,
                symbol);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Hosts the instance on the tray element itself at the axis point.
    /// </summary>
    private static FamilyInstance TryCreateHostedInstance(
        Document document,
        FamilySymbol symbol,
        TrayAxisPickResult pickResult)
    {
        try
        {
            return document.Create.NewFamilyInstance(
                pickResult.AxisPoint,
                symbol,
                pickResult.Tray,
                Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Places the instance at the axis point, associated with the tray's reference level.
    /// </summary>
    private static FamilyInstance TryCreateLevelBasedInstance(
        Document document,
        FamilySymbol symbol,
        TrayAxisPickResult pickResult)
    {
        try
        {
            return document.Create.NewFamilyInstance(
                pickResult.AxisPoint,
                symbol,
                pickResult.Tray.ReferenceLevel,
                Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false when the parameter is missing, read-only or Set throws; otherwise true.
    /// </summary>
    private static bool TrySetParameter(FamilyInstance instance, string parameterName, string value)
    {
        Parameter parameter = instance.LookupParameter(parameterName);
        if (parameter is null || parameter.IsReadOnly)
        {
            return false;
        }

        try
        {
            parameter.Set(value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same as the string overload, but for a numeric value, which must be in internal units.
    /// </summary>
    private static bool TrySetParameter(FamilyInstance instance, string parameterName, double value)
    {
        Parameter parameter = instance.LookupParameter(parameterName);
        if (parameter is null || parameter.IsReadOnly)
        {
            return false;
        }

        try
        {
            parameter.Set(value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks the parameter up by built-in id rather than by name, so it does not depend on the UI
    /// language.
    /// </summary>
    private static bool TrySetParameter(FamilyInstance instance, BuiltInParameter builtInParameter, double value)
    {
        Parameter parameter = instance.get_Parameter(builtInParameter);
        if (parameter is null || parameter.IsReadOnly)
        {
            return false;
        }

        try
        {
            parameter.Set(value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds "mark_coating" in mark-major order, skipping blank parts. Trim removes only leading
    /// and trailing underscores, so mark "_M" with coating "C" gives "M_C".
    /// </summary>
    private static IEnumerable<string> BuildPreferredTypeNames(
        IEnumerable<string> markTokens,
        IEnumerable<string> coatingTokens)
    {
        List<string> values = new();

        foreach (string markToken in markTokens.Where(token => !string.IsNullOrWhiteSpace(token)))
        {
            foreach (string coatingToken in coatingTokens.Where(token => !string.IsNullOrWhiteSpace(token)))
            {
                values.Add($"{markToken}_{coatingToken}".Trim('_'));
            }
        }

        return values;
    }

    /// <summary>
    /// Drops blanks, trims the rest and removes case-insensitive duplicates, keeping the first
    /// spelling.
    /// </summary>
    private static List<string> BuildCompatibilityTokens(params string[] values)
    {
        return values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A case-insensitive substring test. A blank source never matches.
    /// </summary>
    private static bool ContainsAnyToken(string source, IEnumerable<string> tokens)
    {
        return !string.IsNullOrWhiteSpace(source) &&
               tokens.Any(token => source.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// A whole-name match after trimming both sides, ignoring case. Blank names are skipped.
    /// </summary>
    private static bool MatchesAnyName(string source, IEnumerable<string> names)
    {
        return !string.IsNullOrWhiteSpace(source) &&
               names.Any(name => !string.IsNullOrWhiteSpace(name) &&
                                 string.Equals(source.Trim(), name.Trim(), System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns an empty list instead of null for missing inputs, so callers can always use Count
    /// and Select.
    /// </summary>
    private static List<(string Mark, string Coating)> ResolveTrayCompatibilityPairs(
        Document document,
        CableTray tray,
        FittingService fittingService)
    {
        if (document is null || tray is null || fittingService is null)
        {
            return new List<(string Mark, string Coating)>();
        }

        string articleValue = ElementParameterHelper.GetParameterValue(tray, StaticAppSettings.SYNONIX_ARTICLE_PARAM, document) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(articleValue))
        {
            // The article takes priority; its pairs are used only when the catalog returns at
            // least one.
            List<(string Mark, string Coating)> articlePairs = fittingService.GetNormalizedMarkCoatingPairsForTrayArticles(new[] { articleValue });
            if (articlePairs.Count > 0)
            {
                return articlePairs;
            }
        }

        string mark = ElementParameterHelper.GetParameterValue(tray, StaticAppSettings.CABLE_TRAY_MARKS_TYPE, document) ?? string.Empty;
        string coating = ElementParameterHelper.GetParameterValue(tray, StaticAppSettings.CABLE_TRAY_COATING_TYPE, document) ?? string.Empty;
        // Both mark and coating must be present to form a pair; a tray with only one of them gives
        // no pairs.
        return string.IsNullOrWhiteSpace(mark) || string.IsNullOrWhiteSpace(coating)
            ? new List<(string Mark, string Coating)>()
            : new List<(string Mark, string Coating)>
            {
                (TrayCompatibilityNormalization.NormalizeMarkName(mark), TrayCompatibilityNormalization.NormalizeCoatingName(coating))
            };
    }

    /// <summary>
    /// Matches either on trimmed raw names or on the names after family-name normalization,
    /// ignoring case by the current culture; null inputs compare equal only to each other.
    /// </summary>
    private static bool IsSameFamilyName(string first, string second)
    {
        return string.Equals(first?.Trim(), second?.Trim(), System.StringComparison.CurrentCultureIgnoreCase) ||
               string.Equals(ProjectFamilyService.NormalizeFamilyName(first), ProjectFamilyService.NormalizeFamilyName(second), System.StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// A score of zero or more means some branch already points at least sideways to the target,
    /// and it is kept. Otherwise the instance is mirrored across a plane normal to the target. It
    /// is kept mirrored only if the score strictly improves; if not, a second mirror across the
    /// same plane restores the original.
    /// </summary>
    private static void ApplyHorizontalDirection(
        FamilyInstance instance,
        TrayAxisPickResult pickResult,
        XYZ targetDirection)
    {
        XYZ normalizedTarget = NormalizeOrNull(targetDirection);
        if (normalizedTarget is null)
        {
            return;
        }

        double currentScore = EvaluateBranchDirectionScore(
            instance,
            pickResult.AxisDirection,
            targetDirection);
        if (currentScore >= 0)
        {
            return;
        }

        XYZ origin = ResolveHorizontalTransformOrigin(instance, pickResult);
        if (!TryMirrorAcrossTrayAxisPlane(instance, origin, normalizedTarget))
        {
            return;
        }

        // Regeneration updates the connector coordinate systems after the mirror; without it, the
        // new score would read the old directions.
        instance.Document.Regenerate();
        double mirroredScore = EvaluateBranchDirectionScore(
            instance,
            pickResult.AxisDirection,
            targetDirection);
        if (mirroredScore > currentScore)
        {
            return;
        }

        if (TryMirrorAcrossTrayAxisPlane(instance, origin, normalizedTarget))
        {
            instance.Document.Regenerate();
        }
    }

    /// <summary>
    /// The score is the largest dot product between a branch direction and the target, so it ranges
    /// from -1 to 1. It is negative infinity when there are no branch connectors or the target has
    /// zero length.
    /// </summary>
    private static double EvaluateBranchDirectionScore(
        FamilyInstance instance,
        XYZ axisDirection,
        XYZ targetDirection)
    {
        XYZ target = NormalizeOrNull(targetDirection);
        if (target is null)
        {
            return double.NegativeInfinity;
        }

        return GetBranchConnectorDirections(instance, axisDirection)
            .Select(direction => NormalizeOrNull(direction))
            .Where(direction => direction is not null)
            .Select(direction => direction.DotProduct(target))
            .DefaultIfEmpty(double.NegativeInfinity)
            .Max();
    }

    /// <summary>
    /// Passing false moves the instance itself rather than creating a mirrored copy. A plane whose
    /// normal is the target flips the target component of each direction, so a branch at -0.7
    /// against the target becomes +0.7.
    /// </summary>
    private static bool TryMirrorAcrossTrayAxisPlane(
        FamilyInstance instance,
        XYZ mirrorOrigin,
        XYZ mirrorNormal)
    {
        try
        {
            Plane plane = Plane.CreateByNormalAndOrigin(mirrorNormal, mirrorOrigin);
            ElementTransformUtils.MirrorElements(
                instance.Document,
                new List<ElementId> { instance.Id },
                plane,
                false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static XYZ ResolveHorizontalTransformOrigin(
        FamilyInstance instance,
        TrayAxisPickResult pickResult)
    {
        // A single axial connector gives a stable mirror origin; otherwise the picked axis point
        // is used.
        return ResolveSingleAxialConnectorOrigin(instance, pickResult.AxisDirection) ?? pickResult.AxisPoint;
    }

    /// <summary>
    /// A connector counts as axial when its direction is within about 11.5 degrees of the axis,
    /// pointing either way. Only exactly one such connector gives an origin; zero or several give
    /// null.
    /// </summary>
    private static XYZ ResolveSingleAxialConnectorOrigin(FamilyInstance instance, XYZ axisDirection)
    {
        XYZ axis = NormalizeOrNull(axisDirection);
        if (axis is null || instance?.MEPModel?.ConnectorManager is null)
        {
            return null;
        }

        List<Connector> axialConnectors = instance.MEPModel.ConnectorManager.Connectors
            .Cast<Connector>()
            .Where(connector => connector is not null &&
                                connector.ConnectorType != ConnectorType.Reference)
            .Where(connector =>
            {
                XYZ direction = GetConnectorDirection(connector);
                return direction is not null &&
                       Math.Abs(direction.DotProduct(axis)) >= 0.98;
            })
            .ToList();

        return axialConnectors.Count == 1
            ? axialConnectors[0].Origin
            : null;
    }

    /// <summary>
    /// Tries four quarter turns about the axis and picks the one whose best rotated branch
    /// direction is closest to the target. Ties keep the earlier candidate, so 0 wins ties.
    /// Example: about the X axis, a branch at +Y with target -Y scores 0 for both quarter turns and
    /// 1 for a half turn, so the result is pi.
    /// </summary>
    private static double ResolveRollAngle(
        FamilyInstance instance,
        XYZ axisDirection,
        XYZ targetDirection)
    {
        XYZ axis = NormalizeOrNull(axisDirection);
        XYZ target = NormalizeOrNull(targetDirection);
        if (axis is null || target is null)
        {
            return 0;
        }

        List<XYZ> connectorDirections = GetBranchConnectorDirections(instance, axis);
        if (connectorDirections.Count == 0)
        {
            return 0;
        }

        double[] candidateAngles =
        {
            0d,
            Math.PI / 2d,
            -Math.PI / 2d,
            Math.PI
        };

        double bestAngle = 0;
        double bestScore = double.NegativeInfinity;

        foreach (double candidateAngle in candidateAngles)
        {
            Transform rotation = Transform.CreateRotation(axis, candidateAngle);
            double score = connectorDirections
                .Select(direction => NormalizeOrNull(rotation.OfVector(direction)))
                .Where(direction => direction is not null)
                .Select(direction => direction.DotProduct(target))
                .DefaultIfEmpty(double.NegativeInfinity)
                .Max();

            if (score > bestScore)
            {
                bestScore = score;
                bestAngle = candidateAngle;
            }
        }

        return bestAngle;
    }

    /// <summary>
    /// Branches are the non-reference connectors whose direction is not within about 11.5 degrees
    /// of the axis. With a unit axis, the 0.98 limit is a cosine, so connectors at either end of
    /// the run are excluded.
    /// </summary>
    private static List<XYZ> GetBranchConnectorDirections(FamilyInstance instance, XYZ axisDirection)
    {
        if (instance?.MEPModel?.ConnectorManager is null)
        {
            return new List<XYZ>();
        }

        return instance.MEPModel.ConnectorManager.Connectors
            .Cast<Connector>()
            .Where(connector => connector is not null &&
                                connector.ConnectorType != ConnectorType.Reference)
            .Select(GetConnectorDirection)
            .Where(direction => direction is not null)
            .Where(direction => Math.Abs(direction.DotProduct(axisDirection)) < 0.98)
            .ToList();
    }

    private static XYZ GetConnectorDirection(Connector connector)
    {
        try
        {
            // The connector's coordinate system Z axis gives its facing direction. Any exception,
            // or a zero-length vector, yields null.
            return NormalizeOrNull(connector?.CoordinateSystem?.BasisZ);
        }
        catch
        {
            return null;
        }
    }

    private static XYZ NormalizeOrNull(XYZ vector)
    {
        // Lengths up to 1e-9 are treated as no direction, so callers never normalize a near-zero
        // vector.
        return vector is null || vector.GetLength() <= 1e-9
            ? null
            : vector.Normalize();
    }

    private static void RotateAroundAxis(Element element, XYZ axisDirection, double angle)
    {
        LocationPoint locationPoint = element?.Location as LocationPoint;
        if (locationPoint is null)
        {
            return;
        }

        XYZ normalizedAxis = NormalizeOrNull(axisDirection);
        if (normalizedAxis is null)
        {
            return;
        }

        // A unit-length axis guarantees the two endpoints are distinct, so a bound line can always
        // be created. The angle is in radians.
        Line axis = Line.CreateBound(locationPoint.Point, locationPoint.Point + normalizedAxis);
        element.Location.Rotate(axis, angle);
    }
}
