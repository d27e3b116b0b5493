/*
 * Answers per-item placement questions for the catalog and computes the world direction a fitting
 * should face. Only items whose Kind is Fitting get fitting behaviour. A null item or any other
 * kind gets no direction mode, no boundary placement and no plan rotation, and needs a 50 mm edge
 * distance. ResolveTargetDirection turns the user's primary or secondary choice into a vector from
 * the tray axis and curve normal.
 */
using Autodesk.Revit.DB;

namespace BrivoVex.Features.TrayElementPlacement.Models;

internal static class FittingPlacementClassifier
{
    private const string LeftLabel = "Слева";
    private const string RightLabel = "Справа";
    private const string UpLabel = "Вверх";
    private const string DownLabel = "Вниз";

    public static bool SupportsDirectionSelection(TrayPlacementCatalogItem item)
    {
        return GetDirectionMode(item) != FittingDirectionMode.None;
    }

    public static bool AllowsBoundaryPlacement(TrayPlacementCatalogItem item)
    {
        return item?.Kind == TrayPlacementKind.Fitting;
    }

    public static bool UsesPlanRotation(TrayPlacementCatalogItem item)
    {
        return item?.Kind == TrayPlacementKind.Fitting && item.UsesPlanRotation;
    }

    public static bool IsUnionLike(TrayPlacementCatalogItem item)
    {
        return item?.Kind == TrayPlacementKind.Fitting && item.IsUnionLike;
    }

    /// <summary>
    /// A null item also lands here with 50, since null?.Kind is not Fitting.
    /// </summary>
    public static double GetRequiredEdgeDistanceMm(TrayPlacementCatalogItem item)
    {
        return item?.Kind == TrayPlacementKind.Fitting
            ? 0d
            : 50d;
    }

    public static FittingDirectionMode GetDirectionMode(TrayPlacementCatalogItem item)
    {
        return item?.Kind == TrayPlacementKind.Fitting
            ? item.FittingDirectionMode
            : FittingDirectionMode.None;
    }

    /// <summary>
    /// UpDown items get the up and down labels, and every other mode, None included, gets left and
    /// right.
    /// </summary>
    public static string GetPrimaryDirectionLabel(TrayPlacementCatalogItem item)
    {
        return GetDirectionMode(item) == FittingDirectionMode.UpDown
            ? UpLabel
            : LeftLabel;
    }

    public static string GetSecondaryDirectionLabel(TrayPlacementCatalogItem item)
    {
        return GetDirectionMode(item) == FittingDirectionMode.UpDown
            ? DownLabel
            : RightLabel;
    }

    /// <summary>
    /// Returns null when the item has no direction mode, when the axis is null or zero-length, or
    /// when no side vector can be built.
    /// </summary>
    public static XYZ ResolveTargetDirection(
        TrayPlacementCatalogItem item,
        FittingDirectionPreference directionPreference,
        XYZ axisDirection,
        XYZ curveNormal)
    {
        var mode = GetDirectionMode(item);
        var normalizedAxis = NormalizeOrNull(axisDirection);
        if (mode == FittingDirectionMode.None || normalizedAxis == null)
        {
            return null;
        }

        // A missing or zero normal falls back to world Z. Because 0.70710678 is cos 45°, a normal
        // within 45° of vertical that points down is flipped up, and more sideways normals are
        // kept. Example: (0,0,-1) has dot -1, so it becomes (0,0,1) and Primary then yields up.
        var normalizedCurveNormal = NormalizeOrNull(curveNormal) ?? XYZ.BasisZ;
        if (System.Math.Abs(normalizedCurveNormal.DotProduct(XYZ.BasisZ)) > 0.70710678d &&
            normalizedCurveNormal.DotProduct(XYZ.BasisZ) < 0d)
        {
            normalizedCurveNormal = normalizedCurveNormal.Negate();
        }

        if (mode == FittingDirectionMode.UpDown)
        {
            return directionPreference == FittingDirectionPreference.Primary
                ? normalizedCurveNormal
                : normalizedCurveNormal.Negate();
        }

        // The side vector is normal × axis. For normal Z and axis X, Z×X = Y, so Primary gives +Y
        // and Secondary gives -Y. When the normal is parallel to the axis, Z×axis and then Y×axis
        // are tried. For a vertical axis Z, Z×Z is zero and Y×Z = X.
        var sideDirection =
            NormalizeOrNull(normalizedCurveNormal.CrossProduct(normalizedAxis)) ??
            NormalizeOrNull(XYZ.BasisZ.CrossProduct(normalizedAxis)) ??
            NormalizeOrNull(XYZ.BasisY.CrossProduct(normalizedAxis));
        if (sideDirection == null)
        {
            return null;
        }

        return directionPreference == FittingDirectionPreference.Primary
            ? sideDirection
            : sideDirection.Negate();
    }

    private static XYZ NormalizeOrNull(XYZ vector)
    {
        // Lengths at or below 1e-9 count as zero, so callers receive null instead of a normalized
        // zero vector.
        if (vector == null || vector.GetLength() <= 1e-9)
        {
            return null;
        }

        return vector.Normalize();
    }
}
