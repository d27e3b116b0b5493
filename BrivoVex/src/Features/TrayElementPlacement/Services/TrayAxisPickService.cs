/*
 * Lets the user pick a point on a cable tray whose name contains
 * StaticAppSettings.SYNONIX_PREFICS, and turns that pick into a TrayAxisPickResult that describes
 * where the point falls on the tray's axis curve. Pick runs Revit's PickObject with a nested
 * filter that accepts only such trays. It then projects the picked point onto the location curve
 * and measures the point's distance to both curve ends. Direction and normal vectors are
 * normalized, and unit basis vectors are substituted when Revit supplies a zero-length or
 * unreadable vector. Cancelling the pick returns null rather than an exception.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BrivoVex.Features.TrayElementPlacement.Models;
using BrivoVex.Settings;

namespace BrivoVex.Features.TrayElementPlacement.Services;

internal sealed class TrayAxisPickService
{
    private readonly Document _document;
    private readonly Selection _selection;

    public TrayAxisPickService(Document document, Selection selection)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _selection = selection ?? throw new ArgumentNullException(nameof(selection));
    }

    /// <summary>
    /// Returns null on cancel or when the picked element is not a CableTray, and throws
    /// InvalidOperationException when the tray has no curve location. The two distances come
    /// straight from DistanceTo on the model curve, so they are in Revit internal units (feet).
    /// </summary>
    public TrayAxisPickResult? Pick(string prompt)
    {
        try
        {
            var reference = _selection.PickObject(
                ObjectType.PointOnElement,
                new TrayAxisSelectionFilter(_document),
                prompt);

            if (_document.GetElement(reference.ElementId) is not CableTray tray)
                return null;

            var axisCurve = (tray.Location as LocationCurve)?.Curve;
            if (axisCurve is null)
                throw new InvalidOperationException("У выбранного кабельного лотка отсутствует осевая кривая.");

            // If the reference carries no global point, the curve start stands in, and the
            // distance to start then comes out as zero.
            var pickPoint = reference.GlobalPoint ?? axisCurve.GetEndPoint(0);
            // Project gives the closest point on the axis; if it yields nothing, the raw pick is
            // kept, so both distances are then measured from a point that may lie off the axis.
            var projectedPoint = axisCurve.Project(pickPoint)?.XYZPoint ?? pickPoint;
            var axisDirection = ResolveAxisDirection(axisCurve);
            var curveNormal = ResolveCurveNormal(tray);

            return new TrayAxisPickResult(
                tray,
                reference,
                pickPoint,
                projectedPoint,
                axisDirection,
                curveNormal,
                axisCurve.GetEndPoint(0).DistanceTo(projectedPoint),
                axisCurve.GetEndPoint(1).DistanceTo(projectedPoint));
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lines use their fixed direction. Other curves use the tangent at normalized parameter 0.5,
    /// so for an arc the result is the direction at its middle, not at the picked point.
    /// </summary>
    private static XYZ ResolveAxisDirection(Curve curve)
    {
        if (curve is Line line)
            return NormalizeOrDefault(line.Direction, XYZ.BasisX);

        return NormalizeOrDefault(curve.ComputeDerivatives(0.5, true).BasisX, XYZ.BasisX);
    }

    /// <summary>
    /// Any exception from reading CurveNormal falls back to the world Z axis, and so does a
    /// zero-length normal.
    /// </summary>
    private static XYZ ResolveCurveNormal(CableTray tray)
    {
        try
        {
            return NormalizeOrDefault(tray.CurveNormal, XYZ.BasisZ);
        }
        catch
        {
            return XYZ.BasisZ;
        }
    }

    /// <summary>
    /// Lengths below 1e-9 count as zero, so Normalize is never called on a degenerate vector.
    /// </summary>
    private static XYZ NormalizeOrDefault(XYZ? vector, XYZ fallback)
    {
        if (vector is null || vector.GetLength() < 1e-9)
            return fallback;

        return vector.Normalize();
    }

    /// <summary>
    /// Applies one rule both to whole elements and to the concrete reference under the cursor.
    /// </summary>
    private sealed class TrayAxisSelectionFilter : ISelectionFilter
    {
        private readonly Document _document;

        public TrayAxisSelectionFilter(Document document)
        {
            _document = document;
        }

        public bool AllowElement(Element element)
        {
            return IsSupportedCableTray(element as CableTray);
        }

        public bool AllowReference(Reference reference, XYZ point)
        {
            return IsSupportedCableTray(_document.GetElement(reference.ElementId) as CableTray);
        }

        private static bool IsSupportedCableTray(CableTray? tray)
        {
            // A culture-sensitive substring search on the element name, so a tray qualifies when
            // the setting's text appears anywhere in its name.
            return tray is not null && tray.Name.IndexOf(StaticAppSettings.SYNONIX_PREFICS, StringComparison.CurrentCulture) >= 0;
        }
    }
}
