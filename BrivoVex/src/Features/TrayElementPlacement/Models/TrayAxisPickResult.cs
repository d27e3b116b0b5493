/*
 * Immutable record of one pick on a cable tray: the tray, its Revit reference, the clicked point,
 * an axis point, the axis direction and curve normal, and distances to both tray ends.
 * MountSinglePlacementStrategy inserts at AxisPoint and passes AxisDirection and CurveNormal to
 * the rotation step.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace BrivoVex.Features.TrayElementPlacement.Models;

internal sealed class TrayAxisPickResult
{
    public TrayAxisPickResult(
        CableTray tray,
        Reference reference,
        XYZ pickedPoint,
        XYZ axisPoint,
        XYZ axisDirection,
        XYZ curveNormal,
        double distanceToStartFt,
        double distanceToEndFt)
    {
        Tray = tray;
        Reference = reference;
        PickedPoint = pickedPoint;
        AxisPoint = axisPoint;
        AxisDirection = axisDirection;
        CurveNormal = curveNormal;
        DistanceToStartFt = distanceToStartFt;
        DistanceToEndFt = distanceToEndFt;
    }

    public CableTray Tray { get; }
    public Reference Reference { get; }
    public XYZ PickedPoint { get; }
    public XYZ AxisPoint { get; }
    public XYZ AxisDirection { get; }
    public XYZ CurveNormal { get; }
    /// <summary>
    /// The distances are named in feet, Revit's internal length unit. The constructor stores every
    /// value as given without checking it.
    /// </summary>
    public double DistanceToStartFt { get; }
    public double DistanceToEndFt { get; }
}
