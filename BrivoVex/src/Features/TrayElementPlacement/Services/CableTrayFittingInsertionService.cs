/*
 * Builds a fitting into a straight Revit cable tray by replacing the tray with two copied segments
 * and joining their connectors to the fitting and to whatever was attached at the tray's ends.
 * TryInsertPlacedFitting works with an instance that is already placed. ResolveFittingTopologySafe
 * projects the instance's connectors onto the tray axis and classifies it as Through, PointBridge
 * or SingleSided. A pick within 50 mm of a free tray end instead just moves the fitting onto that
 * end. TryInsertUnionFitting cuts the tray at one picked point and has Revit create a union
 * between the two new inner ends. In both split paths the end connections are captured first,
 * moved to the new outer connectors, and the original tray is deleted last; all offsets are feet
 * measured along the axis from its start point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using BrivoVex.Features.TrayElementPlacement.Models;
using BrivoVex.Settings;
using EvleTra;
using EvleTra.ParametrUtils;

namespace BrivoVex.Features.TrayElementPlacement.Services;

/// <summary>
/// Every call changes the Document given to the constructor. Revit accepts such changes only inside
/// an open transaction, and this class never starts one itself.
/// </summary>
internal sealed class CableTrayFittingInsertionService
{
    /// <summary>
    /// A connector counts as lying on the tray axis when its origin is within 10 mm of its
    /// projection onto the tray line.
    /// </summary>
    private const double ConnectorAxisToleranceMm = 10;
    /// <summary>
    /// Each remaining tray segment must be at least 5 mm (about 0.0164 ft) long. CreateTraySegment
    /// accepts a segment of exactly this length, as the checks before it do.
    /// </summary>
    private const double MinimumSegmentLengthMm = 5;
    /// <summary>
    /// Limit on the absolute cosine between a connector's Z direction and the tray direction. A
    /// value of 0.98 allows about 11.5 degrees of tilt, and the absolute value accepts connectors
    /// facing either along or against the tray.
    /// </summary>
    private const double ConnectorDirectionAlignment = 0.98;
    /// <summary>
    /// A pick whose distance to a tray end is at most 50 mm attaches the fitting to that end
    /// instead of splitting the tray.
    /// </summary>
    private const double BoundaryPlacementToleranceMm = 50;
    /// <summary>
    /// Union splits need 100 mm of tray on each side of the pick rather than the 5 mm minimum. A
    /// value above 5 mm also selects the connector-specific message in ValidateSplitPointSafe.
    /// </summary>
    private const double UnionSplitEdgeDistanceMm = 100;
    /// <summary>
    /// Length of tray cut away on the open side of a SingleSided fitting. It is shortened when less
    /// tray than this remains beyond the minimum segment.
    /// </summary>
    private const double SingleSidedGapMm = 100;
    /// <summary>
    /// Axial connectors whose offsets along the tray differ by at most 1 mm are merged into one
    /// split point (the PointBridge case).
    /// </summary>
    private const double PointBridgeToleranceMm = 1;

    /// <summary>
    /// Every element this class copies, moves, connects or deletes lives in this document.
    /// </summary>
    private readonly Document _document;

    public CableTrayFittingInsertionService(Document document)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
    }

    /// <summary>
    /// Embeds an already created fitting instance into the picked tray. The tray must be straight
    /// and the fitting's connectors must resolve to a supported kind. A pick near a tray end
    /// attaches the fitting there; any other pick splits the tray around the fitting, reconnects
    /// everything, and deletes the tray.
    /// </summary>
    public ConnectorFittingInsertionResult TryInsertPlacedFitting(
        FamilyInstance fittingInstance,
        TrayPlacementRequest request,
        TrayAxisPickResult pickResult)
    {
        // Unsupported is returned here before anything in the document changes.
        if (fittingInstance == null)
            return ConnectorFittingInsertionResult.Unsupported("Не удалось создать выбранный фиттинг для системной вставки.");

        // Null means the tray's location is not a single straight Line, for example an arc.
        var trayAxis = GetTrayAxis(pickResult.Tray);
        if (trayAxis == null)
            return ConnectorFittingInsertionResult.Unsupported("Системная вставка фиттинга поддерживается только на прямом кабельном лотке.");

        // The resolution also fixes which fitting connector goes to which segment, through its
        // Primary and Secondary roles.
        var resolution = ResolveFittingTopologySafe(fittingInstance, trayAxis, pickResult.AxisPoint);
        if (!resolution.IsSupported || resolution.PrimaryConnector == null || resolution.PrimaryPoint == null)
            return ConnectorFittingInsertionResult.Unsupported(resolution.Message);

        try
        {
            // Links the fitting already has to the picked tray are removed, so the only ties to
            // that tray left are its end connections, which are captured next. Links from the
            // fitting to other elements are kept.
            DisconnectFromOwner(resolution.PrimaryConnector, pickResult.Tray.Id);
            if (resolution.SecondaryConnector != null)
                DisconnectFromOwner(resolution.SecondaryConnector, pickResult.Tray.Id);

            // The end connections are read while the original tray still exists, because it is
            // deleted at the end and its end connectors go with it.
            var startBoundary = CaptureBoundaryConnection(pickResult.Tray, trayAxis, isStartBoundary: true);
            var endBoundary = CaptureBoundaryConnection(pickResult.Tray, trayAxis, isStartBoundary: false);
            SplitTraySegments splitSegments = null;
            var infoMessage = resolution.Message;
            // Null means the pick was not near either end, so the split path below runs. A
            // non-null result either places the fitting at an end or explains why it cannot.
            var boundaryPlacement = ResolveBoundaryPlacementSafe(resolution, pickResult, startBoundary, endBoundary);
            if (boundaryPlacement != null)
            {
                // A pick near an end never falls back to splitting. An occupied or unresolved end
                // returns Failed.
                if (!boundaryPlacement.CanPlace)
                    return ConnectorFittingInsertionResult.Failed(boundaryPlacement.Message);

                // The fitting is only translated so that its chosen connector origin lands on the
                // tray end connector; it is not rotated.
                MoveInstanceToConnector(
                    fittingInstance,
                    boundaryPlacement.FittingConnector,
                    boundaryPlacement.TrayConnector);

                // Regenerate before connecting so that the moved connector positions are current
                // when ConnectTo runs.
                _document.Regenerate();
                ConnectPair(boundaryPlacement.TrayConnector, boundaryPlacement.FittingConnector);
                _document.Regenerate();

                // In end placement the tray is kept, so the reference value is that tray's id
                // alone instead of the "start;end" pair.
                return ConnectorFittingInsertionResult.Success(
                    fittingInstance.Id,
                    pickResult.Tray.Id.ToString(),
                    boundaryPlacement.Message);
            }

            switch (resolution.Kind)
            {
                case FittingInsertionKind.Through:
                case FittingInsertionKind.PointBridge:
                    if (resolution.SecondaryConnector == null || resolution.SecondaryPoint == null)
                        return ConnectorFittingInsertionResult.Failed("Для сквозной вставки фиттинга не найдены две осевые точки подключения.");

                    // Through checks the whole span between the two connectors. PointBridge checks
                    // only their midpoint against the 5 mm edge rule, because its two offsets may
                    // be equal, which the span check rejects. Example: offsets 1.000 and 1.0005 ft
                    // give a check at 1.00025 ft.
                    var splitSpanValid = resolution.Kind == FittingInsertionKind.Through
                        ? ValidateConnectorSpanSafe(trayAxis, resolution.PrimaryOffsetFt, resolution.SecondaryOffsetFt, out var splitSpanMessage)
                        : ValidateSplitPointSafe(
                            trayAxis,
                            (resolution.PrimaryOffsetFt + resolution.SecondaryOffsetFt) / 2.0,
                            out splitSpanMessage);

                    if (!splitSpanValid)
                        return ConnectorFittingInsertionResult.Failed(splitSpanMessage);

                    // The start segment runs from the axis start to the primary point and the end
                    // segment from the secondary point to the axis end. For Through, the stretch
                    // in between is left to the fitting body; for PointBridge both points are the
                    // same shared point, so the two segments meet.
                    splitSegments = CreateSplitSegments(
                        pickResult.Tray,
                        trayAxis.GetEndPoint(0),
                        resolution.PrimaryPoint,
                        resolution.SecondaryPoint,
                        trayAxis.GetEndPoint(1));

                    _document.Regenerate();
                    // Elements that were attached to the old tray ends are moved onto the outer
                    // ends of the new segments.
                    ReconnectBoundary(startBoundary, splitSegments.StartOuterConnector);
                    ReconnectBoundary(endBoundary, splitSegments.EndOuterConnector);
                    // The primary connector (lower offset) joins the start segment's inner end and
                    // the secondary connector joins the end segment's inner end.
                    ConnectPair(splitSegments.StartInnerConnector, resolution.PrimaryConnector);
                    ConnectPair(splitSegments.EndInnerConnector, resolution.SecondaryConnector);
                    _document.Regenerate();
                    break;

                case FittingInsertionKind.SingleSided:
                    // Only the connector's own offset is checked here. BuildSingleSidedSplitPoints
                    // then caps the gap so the other segment still keeps the minimum length.
                    if (!ValidateSplitPointSafe(trayAxis, resolution.PrimaryOffsetFt, out var singleSidedMessage))
                        return ConnectorFittingInsertionResult.Failed(singleSidedMessage);

                    // Both split points begin at the connector offset, and the gap is opened on
                    // the side that will stay open.
                    var singleSidedPoints = BuildSingleSidedSplitPoints(trayAxis, resolution);
                    splitSegments = CreateSplitSegments(
                        pickResult.Tray,
                        trayAxis.GetEndPoint(0),
                        singleSidedPoints.SplitStartPoint,
                        singleSidedPoints.SplitEndPoint,
                        trayAxis.GetEndPoint(1));

                    _document.Regenerate();
                    ReconnectBoundary(startBoundary, splitSegments.StartOuterConnector);
                    ReconnectBoundary(endBoundary, splitSegments.EndOuterConnector);
                    // Only the inner end on the fitting's side is connected. The other inner end,
                    // across the gap, stays open.
                    ConnectPair(
                        resolution.ConnectToStartSegment ? splitSegments.StartInnerConnector : splitSegments.EndInnerConnector,
                        resolution.PrimaryConnector);
                    _document.Regenerate();
                    break;

                default:
                    return ConnectorFittingInsertionResult.Unsupported(
                        string.IsNullOrWhiteSpace(resolution.Message)
                            ? "Для выбранного фиттинга не удалось определить сценарий встраивания."
                            : resolution.Message);
            }

            // The source tray is deleted only after its copies exist and have taken over its
            // connections.
            _document.Delete(pickResult.Tray.Id);
            _document.Regenerate();
            // The same joins are requested again after deletion and regeneration. ConnectPair
            // skips pairs that are already connected, so this only restores links lost in between.
            StabilizeConnections(resolution, splitSegments, startBoundary, endBoundary);
            _document.Regenerate();

            // Deleting the tray can also remove the fitting instance; IsValidObject is false in
            // that case and the result is Failed.
            if (!fittingInstance.IsValidObject)
            {
                return ConnectorFittingInsertionResult.Failed(
                    "Выбранный фиттинг не сохранился после разрыва лотка. Семейство, вероятно, зависит от исходного host-лотка.");
            }

            // The reference value lists both new segment ids as "startId;endId".
            return ConnectorFittingInsertionResult.Success(
                fittingInstance.Id,
                BuildTrayReferenceValue(splitSegments.StartTray, splitSegments.EndTray),
                infoMessage);
        }
        catch (Exception ex)
        {
            return ConnectorFittingInsertionResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Cuts the tray at the picked axis point into two touching segments and lets Revit create a
    /// union fitting between their inner ends. The catalog item only decides whether an info
    /// message is added.
    /// </summary>
    public ConnectorFittingInsertionResult TryInsertUnionFitting(
        TrayAxisPickResult pickResult,
        TrayPlacementCatalogItem catalogItem)
    {
        var trayAxis = GetTrayAxis(pickResult.Tray);
        if (trayAxis == null)
            return ConnectorFittingInsertionResult.Unsupported("Системная вставка connector-фиттинга поддерживается только на прямом кабельном лотке.");

        try
        {
            // The dot product with the axis direction gives the pick's distance from the axis
            // start and drops any sideways part. Example: axis from the origin along X, pick at
            // (2.5, 0.3, 0), offset 2.5 ft.
            var splitPoint = (pickResult.AxisPoint - trayAxis.GetEndPoint(0)).DotProduct(trayAxis.Direction);
            // Each side must keep 100 mm (about 0.328 ft). On a 1 ft tray that admits picks from
            // about 0.328 to 0.672 ft.
            if (!ValidateSplitPointSafe(trayAxis, splitPoint, UnionSplitEdgeDistanceMm, out var unionValidationMessage))
                return ConnectorFittingInsertionResult.Failed(unionValidationMessage);

            var startBoundary = CaptureBoundaryConnection(pickResult.Tray, trayAxis, isStartBoundary: true);
            var endBoundary = CaptureBoundaryConnection(pickResult.Tray, trayAxis, isStartBoundary: false);
            // Passing the same point twice makes the start segment end and the end segment begin
            // at one point. Their inner connectors therefore coincide for NewUnionFitting.
            var splitSegments = CreateSplitSegments(
                pickResult.Tray,
                trayAxis.GetEndPoint(0),
                pickResult.AxisPoint,
                pickResult.AxisPoint,
                trayAxis.GetEndPoint(1));

            _document.Regenerate();
            ReconnectBoundary(startBoundary, splitSegments.StartOuterConnector);
            ReconnectBoundary(endBoundary, splitSegments.EndOuterConnector);

            // The union is created after the boundary links move to the new segments and before
            // the source tray is deleted.
            var unionFitting = _document.Create.NewUnionFitting(
                splitSegments.StartInnerConnector,
                splitSegments.EndInnerConnector);

            _document.Delete(pickResult.Tray.Id);
            _document.Regenerate();

            // The message is empty unless Revit used a family whose name does not contain the
            // catalog item's search name.
            var infoMessage = BuildUnionInfoMessageSafe(unionFitting, catalogItem);
            return ConnectorFittingInsertionResult.Success(
                unionFitting.Id,
                BuildTrayReferenceValue(splitSegments.StartTray, splitSegments.EndTray),
                infoMessage);
        }
        catch (Exception ex)
        {
            // Any failure, including one from NewUnionFitting, is reported with this prefix
            // followed by the exception message.
            return ConnectorFittingInsertionResult.Failed(
                "Не удалось встроить фиттинг в связанную цепочку через Revit connector flow: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns null for a null tray, for a location that is not a LocationCurve, or for a curve
    /// that is not a Line.
    /// </summary>
    private static Line GetTrayAxis(CableTray tray)
    {
        return (tray?.Location as LocationCurve)?.Curve as Line;
    }

    /// <summary>
    /// Checks the same span rule as ValidateConnectorSpanSafe. When an axis is given it passes the
    /// work to that method.
    /// </summary>
    private static bool ValidateConnectorSpan(Line trayAxis, double startOffsetFt, double endOffsetFt, out string message)
    {
        if (trayAxis != null)
            return ValidateConnectorSpanSafe(trayAxis, startOffsetFt, endOffsetFt, out message);

        var minSegmentFt = MeasureUnit.MmToFeet(MinimumSegmentLengthMm);
        if (endOffsetFt <= startOffsetFt)
        {
            message = "Осевые коннекторы фиттинга определены некорректно: невозможно вычислить интервал разрыва лотка.";
            return false;
        }

        if (startOffsetFt < minSegmentFt || trayAxis.Length - endOffsetFt < minSegmentFt)
        {
            message = "После вставки фиттинга остаются слишком короткие сегменты лотка. Выберите другую точку размещения.";
            return false;
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Split-point check with the default 5 mm edge distance.
    /// </summary>
    private static bool ValidateSplitPoint(Line trayAxis, double splitOffsetFt, out string message)
    {
        return ValidateSplitPoint(trayAxis, splitOffsetFt, MinimumSegmentLengthMm, out message);
    }

    /// <summary>
    /// Split-point check with a chosen edge distance. When an axis is given it passes the work to
    /// ValidateSplitPointSafe.
    /// </summary>
    private static bool ValidateSplitPoint(Line trayAxis, double splitOffsetFt, double minDistanceMm, out string message)
    {
        if (trayAxis != null)
            return ValidateSplitPointSafe(trayAxis, splitOffsetFt, minDistanceMm, out message);

        var minSegmentFt = MeasureUnit.MmToFeet(minDistanceMm);
        if (splitOffsetFt < minSegmentFt || trayAxis.Length - splitOffsetFt < minSegmentFt)
        {
            message = minDistanceMm > MinimumSegmentLengthMm
                ? "Точка установки соединителя слишком близка к торцу сегмента или соседнему соединителю. Выберите точку дальше от края."
                : "Точка подключения фиттинга слишком близка к торцу лотка. Выберите другую точку.";
            return false;
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// The end offset must be strictly greater than the start offset, and at least 5 mm (about
    /// 0.0164 ft) of tray must remain before the start and after the end. Example on a 2 ft axis:
    /// start 0.5 and end 1.99 fails, because only 0.01 ft remains at the end. On success the
    /// message is empty.
    /// </summary>
    private static bool ValidateConnectorSpanSafe(Line trayAxis, double startOffsetFt, double endOffsetFt, out string message)
    {
        var minSegmentFt = MeasureUnit.MmToFeet(MinimumSegmentLengthMm);
        // Equal or reversed offsets give no interval to cut, so they are rejected before the
        // length test.
        if (endOffsetFt <= startOffsetFt)
        {
            message = "Осевые коннекторы фиттинга определены некорректно: невозможно вычислить интервал разрыва лотка.";
            return false;
        }

        if (startOffsetFt < minSegmentFt || trayAxis.Length - endOffsetFt < minSegmentFt)
        {
            message = "После вставки фиттинга остаются слишком короткие сегменты лотка. Выберите другую точку размещения.";
            return false;
        }

        message = string.Empty;
        return true;
    }

    private static bool ValidateSplitPointSafe(Line trayAxis, double splitOffsetFt, out string message)
    {
        return ValidateSplitPointSafe(trayAxis, splitOffsetFt, MinimumSegmentLengthMm, out message);
    }

    /// <summary>
    /// The split offset must leave minDistanceMm of tray on both sides. Example with 5 mm on a 2 ft
    /// axis: 0.01 fails, 1.0 passes, 1.99 fails. The message wording depends only on whether the
    /// limit is larger than 5 mm.
    /// </summary>
    private static bool ValidateSplitPointSafe(Line trayAxis, double splitOffsetFt, double minDistanceMm, out string message)
    {
        var minSegmentFt = MeasureUnit.MmToFeet(minDistanceMm);
        if (splitOffsetFt < minSegmentFt || trayAxis.Length - splitOffsetFt < minSegmentFt)
        {
            message = minDistanceMm > MinimumSegmentLengthMm
                ? "Точка установки соединителя слишком близка к торцу сегмента или соседнему соединителю. Выберите точку дальше от края."
                : "Точка подключения фиттинга слишком близка к торцу лотка. Выберите другую точку.";
            return false;
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns null when the pick is farther than 50 mm from both ends, which sends the caller to
    /// the split path. Otherwise it returns a Success carrying the two connectors to join, or a
    /// Fail with the reason.
    /// </summary>
    private static BoundaryPlacement ResolveBoundaryPlacementSafe(
        FittingTopologyResolution resolution,
        TrayAxisPickResult pickResult,
        BoundaryConnection startBoundary,
        BoundaryConnection endBoundary)
    {
        if (resolution == null)
            return null;

        var boundaryTolerance = MeasureUnit.MmToFeet(BoundaryPlacementToleranceMm);
        var pickedNearStart = pickResult.DistanceToStartFt <= boundaryTolerance;
        var pickedNearEnd = pickResult.DistanceToEndFt <= boundaryTolerance;

        if (!pickedNearStart && !pickedNearEnd)
            return null;

        // If both ends are within tolerance, as on a tray shorter than about 100 mm, the nearer
        // end wins and a tie goes to the start. Example: on an 80 mm tray, a pick 30 mm from the
        // start and 50 mm from the end targets the start.
        var targetStart = pickedNearStart && (!pickedNearEnd || pickResult.DistanceToStartFt <= pickResult.DistanceToEndFt);
        var boundary = targetStart ? startBoundary : endBoundary;
        var trayConnector = boundary?.TrayConnector;
        // Which fitting connector is used depends on the resolution kind and on the targeted end.
        var fittingConnector = ResolveBoundaryFittingConnector(resolution, targetStart);

        if (trayConnector == null)
            return BoundaryPlacement.Fail("Не удалось определить торцевой коннектор кабельного лотка для подключения фиттинга.");

        if (fittingConnector == null)
            return BoundaryPlacement.Fail("Не удалось определить осевой коннектор фиттинга для подключения к торцу лотка.");

        // An end that already has an external connection is refused rather than spliced into.
        if (boundary.ExternalConnector != null)
            return BoundaryPlacement.Fail("Выбранный торец кабельного лотка уже подключен. Выберите свободный торец или точку внутри трассы.");

        return BoundaryPlacement.Success(
            trayConnector,
            fittingConnector,
            "Фиттинг подключен к торцу кабельного лотка. Его вторая сторона остается открытой.");
    }

    /// <summary>
    /// Classifies how the fitting sits on the tray axis. Two or more axial, on-axis connectors give
    /// Through, or PointBridge when they lie within 1 mm of each other. Exactly one gives
    /// SingleSided. Any other case gives Unsupported.
    /// </summary>
    private static FittingTopologyResolution ResolveFittingTopologySafe(
        FamilyInstance fittingInstance,
        Line trayAxis,
        XYZ axisPoint)
    {
        if (fittingInstance.MEPModel?.ConnectorManager == null)
        {
            return FittingTopologyResolution.Unsupported(
                "У выбранного фиттинга нет MEP-коннекторов, поэтому его нельзя встроить в связанную цепочку.");
        }

        // Logical connectors are dropped because they have no physical position to join.
        var allConnectors = fittingInstance.MEPModel.ConnectorManager.Connectors
            .Cast<Connector>()
            .Where(connector => connector != null && connector.ConnectorType != ConnectorType.Logical)
            .ToList();

        var endConnectors = allConnectors
            .Where(connector => connector.ConnectorType == ConnectorType.End)
            .ToList();

        // When at least two End connectors exist, only those are considered; otherwise every
        // non-logical connector stays a candidate.
        if (endConnectors.Count >= 2)
            allConnectors = endConnectors;

        // Fewer than two candidates is rejected here, before axial testing, even though one axial
        // connector would otherwise qualify for SingleSided.
        if (allConnectors.Count < 2)
        {
            return FittingTopologyResolution.Unsupported(
                "У выбранного фиттинга недостаточно коннекторов для встраивания в трассу.");
        }

        var axisTolerance = MeasureUnit.MmToFeet(ConnectorAxisToleranceMm);
        var axisToleranceTight = MeasureUnit.MmToFeet(PointBridgeToleranceMm);
        // The pick's own offset is used only to choose the segment side of a SingleSided fitting.
        var pickedAxisOffsetFt = (axisPoint - trayAxis.GetEndPoint(0)).DotProduct(trayAxis.Direction);

        var projections = new List<ConnectorProjection>();
        foreach (var connector in allConnectors)
        {
            // A null projection makes the whole fitting unsupported rather than just skipping this
            // connector.
            var intersection = trayAxis.Project(connector.Origin);
            if (intersection == null)
            {
                return FittingTopologyResolution.Unsupported(
                    "Не удалось спроецировать коннекторы фиттинга на ось выбранного лотка.");
            }

            var projectedPoint = intersection.XYZPoint;
            var connectorDirection = GetConnectorDirection(connector);
            // Distance from the connector origin to its foot point on the axis, compared with 10
            // mm.
            var isOnAxis = connector.Origin.DistanceTo(projectedPoint) <= axisTolerance;
            var isAxial = connectorDirection != null &&
                          Math.Abs(connectorDirection.DotProduct(trayAxis.Direction)) >= ConnectorDirectionAlignment;

            // Signed offset of the foot point from the axis start. Later sorting and the span
            // checks work on these values.
            var offsetFt = (projectedPoint - trayAxis.GetEndPoint(0)).DotProduct(trayAxis.Direction);
            projections.Add(new ConnectorProjection(
                connector,
                offsetFt,
                projectedPoint,
                isOnAxis,
                isAxial));
        }

        // Only connectors that are both on the axis and aligned with it take part, sorted from the
        // axis start, so the first sits nearest the start.
        var orderedAxialConnectors = projections
            .Where(item => item.IsAxial && item.IsOnAxis)
            .OrderBy(item => item.OffsetFt)
            .ToList();

        if (orderedAxialConnectors.Count >= 2)
        {
            var first = orderedAxialConnectors.First();
            var last = orderedAxialConnectors.Last();
            var fittingSpanFt = last.OffsetFt - first.OffsetFt;

            // The extra-connectors note compares the candidate count, not the axial count, with
            // two.
            var extraConnectorsMessage = allConnectors.Count > 2
                ? "Дополнительные коннекторы фиттинга останутся открытыми для дальнейшего подключения."
                : string.Empty;

            // A span of at most 1 mm is treated as a single cut point.
            if (fittingSpanFt <= axisToleranceTight)
            {
                var startProjection = first;
                var endProjection = last;

                // When the offsets are practically equal, sorting by offset cannot tell the two
                // sides apart. The connector pointing most against the axis direction becomes the
                // start one, joined later to the start segment, and the one pointing most along it
                // becomes the end one.
                if (fittingSpanFt <= 1e-6 || ReferenceEquals(startProjection.Connector, endProjection.Connector))
                {
                    startProjection = orderedAxialConnectors
                        .OrderBy(item => GetConnectorDirection(item.Connector)?.DotProduct(trayAxis.Direction) ?? 0.0)
                        .ThenBy(item => item.OffsetFt)
                        .First();

                    // FirstOrDefault excludes the start connector. It returns null when no
                    // different connector is left, and the code then drops to Through.
                    endProjection = orderedAxialConnectors
                        .OrderByDescending(item => GetConnectorDirection(item.Connector)?.DotProduct(trayAxis.Direction) ?? 0.0)
                        .ThenByDescending(item => item.OffsetFt)
                        .FirstOrDefault(item => !ReferenceEquals(item.Connector, startProjection.Connector));
                }

                if (endProjection != null)
                {
                    // The shared point uses the midpoint of the first and last offsets, not of the
                    // reordered pair. Example: 1.000 and 1.002 ft give 1.001 ft from the axis
                    // start.
                    var pointBridgeOffsetFt = (first.OffsetFt + last.OffsetFt) / 2.0;
                    var pointBridgePoint = trayAxis.GetEndPoint(0) + trayAxis.Direction * pointBridgeOffsetFt;
                    var baseMessage = string.IsNullOrWhiteSpace(extraConnectorsMessage)
                        ? "Осевые коннекторы фиттинга объединены в одну точку разрыва лотка."
                        : extraConnectorsMessage + " Осевые коннекторы фиттинга объединены в одну точку разрыва лотка.";

                    // The two connectors keep their own offsets, which the caller averages when it
                    // validates the split.
                    return FittingTopologyResolution.PointBridge(
                        startProjection.Connector,
                        endProjection.Connector,
                        pointBridgePoint,
                        startProjection.OffsetFt,
                        endProjection.OffsetFt,
                        baseMessage);
                }
            }

            // Through is reached when the span exceeds 1 mm or no distinct end connector was
            // found. In the second case ValidateConnectorSpanSafe later rejects equal offsets.
            return FittingTopologyResolution.Through(
                first.Connector,
                last.Connector,
                first.ProjectedPoint,
                last.ProjectedPoint,
                first.OffsetFt,
                last.OffsetFt,
                extraConnectorsMessage);
        }

        // With one axial connector the fitting joins only one side. A connector at or before the
        // pick joins the start segment. Example: connector at 1.2 ft with the pick at 1.5 ft gives
        // the start segment.
        if (orderedAxialConnectors.Count == 1)
        {
            var projection = orderedAxialConnectors[0];
            var connectToStartSegment = projection.OffsetFt <= pickedAxisOffsetFt;
            return FittingTopologyResolution.SingleSided(
                projection.Connector,
                projection.ProjectedPoint,
                projection.OffsetFt,
                connectToStartSegment,
                "Фиттинг подключается только к одной стороне разрыва. Свободные коннекторы и противоположный сегмент останутся открытыми.");
        }

        return FittingTopologyResolution.Unsupported(
            "У выбранного фиттинга не найдено осевых коннекторов, совпадающих с направлением кабельного лотка.");
    }

    /// <summary>
    /// The match is a case-insensitive substring search using the current culture. The note tells
    /// the user which family Revit actually used.
    /// </summary>
    private static string BuildUnionInfoMessageSafe(FamilyInstance unionFitting, TrayPlacementCatalogItem catalogItem)
    {
        var familyName = unionFitting?.Symbol?.FamilyName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(familyName) || catalogItem == null)
            return string.Empty;

        if (familyName.IndexOf(catalogItem.FamilySearchName ?? string.Empty, StringComparison.CurrentCultureIgnoreCase) >= 0)
            return string.Empty;

        return $"В цепочку встроен Revit-фиттинг \"{familyName}\". Выбранный элемент из каталога использовался только как подсказка для сценария вставки.";
    }

    /// <summary>
    /// Boundary check equivalent to ResolveBoundaryPlacementSafe. It passes the work to that method
    /// whenever a pick result is given.
    /// </summary>
    private static BoundaryPlacement ResolveBoundaryPlacement(
        FittingTopologyResolution resolution,
        TrayAxisPickResult pickResult,
        BoundaryConnection startBoundary,
        BoundaryConnection endBoundary)
    {
        if (pickResult != null)
            return ResolveBoundaryPlacementSafe(resolution, pickResult, startBoundary, endBoundary);

        if (resolution == null)
            return null;

        var boundaryTolerance = MeasureUnit.MmToFeet(BoundaryPlacementToleranceMm);
        var pickedNearStart = pickResult.DistanceToStartFt <= boundaryTolerance;
        var pickedNearEnd = pickResult.DistanceToEndFt <= boundaryTolerance;

        if (!pickedNearStart && !pickedNearEnd)
            return null;

        var targetStart = pickedNearStart && (!pickedNearEnd || pickResult.DistanceToStartFt <= pickResult.DistanceToEndFt);
        var boundary = targetStart ? startBoundary : endBoundary;
        var trayConnector = boundary?.TrayConnector;
        var fittingConnector = ResolveBoundaryFittingConnector(resolution, targetStart);

        if (trayConnector == null)
        {
            return BoundaryPlacement.Fail("Не удалось определить торцевой коннектор кабельного лотка для подключения фиттинга.");
        }

        if (fittingConnector == null)
        {
            return BoundaryPlacement.Fail("Не удалось определить осевой коннектор фиттинга для подключения к торцу лотка.");
        }

        if (boundary.ExternalConnector != null)
        {
            return BoundaryPlacement.Fail("Выбранный торец кабельного лотка уже подключен. Выберите свободный торец или точку внутри трассы.");
        }

        return BoundaryPlacement.Success(
            trayConnector,
            fittingConnector,
            "Фиттинг подключен к торцу кабельного лотка. Его вторая сторона остается открытой.");
    }

    /// <summary>
    /// Through and PointBridge join the tray's start end with their secondary (later, tray-facing)
    /// connector and its end end with the primary one, so the fitting extends outward from the tray.
    /// SingleSided always uses its only connector.
    /// </summary>
    private static Connector ResolveBoundaryFittingConnector(FittingTopologyResolution resolution, bool useStartBoundary)
    {
        if (resolution == null)
            return null;

        return resolution.Kind switch
        {
            FittingInsertionKind.Through => useStartBoundary ? resolution.SecondaryConnector : resolution.PrimaryConnector,
            FittingInsertionKind.PointBridge => useStartBoundary ? resolution.SecondaryConnector : resolution.PrimaryConnector,
            FittingInsertionKind.SingleSided => resolution.PrimaryConnector,
            _ => null,
        };
    }

    /// <summary>
    /// Both split offsets start at the connector. The side that stays open is widened by up to 100
    /// mm, capped so that segment keeps 5 mm. Example: 2 ft axis, connector at 1.9 ft, start side:
    /// the room is 2 - 1.9 - 0.0164 = 0.0836 ft, so the end offset becomes 1.9836 ft and the end
    /// segment is exactly 5 mm long.
    /// </summary>
    private static SingleSidedSplitPoints BuildSingleSidedSplitPoints(Line trayAxis, FittingTopologyResolution resolution)
    {
        var gapFt = MeasureUnit.MmToFeet(SingleSidedGapMm);
        var minSegmentFt = MeasureUnit.MmToFeet(MinimumSegmentLengthMm);
        var splitStartOffset = resolution.PrimaryOffsetFt;
        var splitEndOffset = resolution.PrimaryOffsetFt;

        if (resolution.ConnectToStartSegment)
        {
            // Max with zero keeps the cap from going negative when the connector is already within
            // 5 mm of the end.
            var availableEndGap = Math.Max(0.0, trayAxis.Length - resolution.PrimaryOffsetFt - minSegmentFt);
            splitEndOffset += Math.Min(gapFt, availableEndGap);
        }
        else
        {
            var availableStartGap = Math.Max(0.0, resolution.PrimaryOffsetFt - minSegmentFt);
            splitStartOffset -= Math.Min(gapFt, availableStartGap);
        }

        return new SingleSidedSplitPoints(
            trayAxis.GetEndPoint(0) + (trayAxis.Direction * splitStartOffset),
            trayAxis.GetEndPoint(0) + (trayAxis.Direction * splitEndOffset));
    }

    /// <summary>
    /// Connector classification that passes the work to ResolveFittingTopologySafe whenever the
    /// instance, axis and point are all given.
    /// </summary>
    private static FittingTopologyResolution ResolveFittingTopology(
        FamilyInstance fittingInstance,
        Line trayAxis,
        XYZ axisPoint)
    {
        if (fittingInstance != null && trayAxis != null && axisPoint != null)
            return ResolveFittingTopologySafe(fittingInstance, trayAxis, axisPoint);

        if (fittingInstance.MEPModel?.ConnectorManager == null)
        {
            return FittingTopologyResolution.Unsupported(
                "У выбранного фиттинга нет MEP-коннекторов, поэтому его нельзя встроить в связанную цепочку.");
        }

        var allConnectors = fittingInstance.MEPModel.ConnectorManager.Connectors
            .Cast<Connector>()
            .Where(connector => connector != null && connector.ConnectorType != ConnectorType.Logical)
            .ToList();

        var endConnectors = allConnectors
            .Where(connector => connector.ConnectorType == ConnectorType.End)
            .ToList();

        if (endConnectors.Count >= 2)
            allConnectors = endConnectors;

        if (allConnectors.Count < 2)
        {
            return FittingTopologyResolution.Unsupported(
                "У выбранного фиттинга недостаточно коннекторов для встраивания в трассу.");
        }

        var axisTolerance = MeasureUnit.MmToFeet(ConnectorAxisToleranceMm);
        var pickedAxisOffsetFt = (axisPoint - trayAxis.GetEndPoint(0)).DotProduct(trayAxis.Direction);

        var projections = new List<ConnectorProjection>();
        foreach (var connector in allConnectors)
        {
            var intersection = trayAxis.Project(connector.Origin);
            if (intersection == null)
            {
                return FittingTopologyResolution.Unsupported(
                    "Не удалось спроецировать коннекторы фиттинга на ось выбранного лотка.");
            }

            var projectedPoint = intersection.XYZPoint;
            var connectorDirection = GetConnectorDirection(connector);
            var isOnAxis = connector.Origin.DistanceTo(projectedPoint) <= axisTolerance;
            var isAxial = connectorDirection != null &&
                          Math.Abs(connectorDirection.DotProduct(trayAxis.Direction)) >= ConnectorDirectionAlignment;

            var offsetFt = (projectedPoint - trayAxis.GetEndPoint(0)).DotProduct(trayAxis.Direction);
            projections.Add(new ConnectorProjection(
                connector,
                offsetFt,
                projectedPoint,
                isOnAxis,
                isAxial));
        }

        var orderedAxialConnectors = projections
            .Where(item => item.IsAxial && item.IsOnAxis)
            .OrderBy(item => item.OffsetFt)
            .ToList();

        if (orderedAxialConnectors.Count >= 2)
        {
            var first = orderedAxialConnectors.First();
            var last = orderedAxialConnectors.Last();

            var fittingSpanFt = last.OffsetFt - first.OffsetFt;
            if (fittingSpanFt <= 1e-6)
            {
                return FittingTopologyResolution.Unsupported(
                    "Не удалось определить интервал разрыва лотка по осевым коннекторам выбранного фиттинга.");
            }

            var extraConnectorsMessage = allConnectors.Count > 2
                ? "Дополнительные коннекторы фиттинга останутся открытыми для дальнейшего подключения."
                : string.Empty;

            return FittingTopologyResolution.Through(
                first.Connector,
                last.Connector,
                first.ProjectedPoint,
                last.ProjectedPoint,
                first.OffsetFt,
                last.OffsetFt,
                extraConnectorsMessage);
        }

        if (orderedAxialConnectors.Count == 1)
        {
            var projection = orderedAxialConnectors[0];
            var connectToStartSegment = projection.OffsetFt <= pickedAxisOffsetFt;
            return FittingTopologyResolution.SingleSided(
                projection.Connector,
                projection.ProjectedPoint,
                projection.OffsetFt,
                connectToStartSegment,
                "Фиттинг подключается только к одной стороне разрыва. Свободные коннекторы и противоположный сегмент останутся открытыми.");
        }

        return FittingTopologyResolution.Unsupported(
            "У выбранного фиттинга не найдено осевых коннекторов, совпадающих с направлением кабельного лотка.");
    }

    /// <summary>
    /// Makes the two replacement segments and returns their outer and inner connectors. If either
    /// segment or any of the four connectors cannot be made or found, it throws
    /// InvalidOperationException, which the public methods turn into a Failed result.
    /// </summary>
    private SplitTraySegments CreateSplitSegments(
        CableTray sourceTray,
        XYZ trayStartPoint,
        XYZ splitStartPoint,
        XYZ splitEndPoint,
        XYZ trayEndPoint)
    {
        // CreateTraySegment returns null for a piece shorter than 5 mm, so a split that reaches a
        // tray end stops here with the exception.
        var startSegment = CreateTraySegment(sourceTray, trayStartPoint, splitStartPoint);
        var endSegment = CreateTraySegment(sourceTray, splitEndPoint, trayEndPoint);

        if (startSegment == null || endSegment == null)
            throw new InvalidOperationException("Не удалось создать новые сегменты лотка для вставки фиттинга.");

        // The eight named parameters are copied from the source tray to both segments.
        CopyTrayParameters(sourceTray, startSegment, endSegment);

        // Connectors are found by position. The inner ones sit at the split: the start segment's
        // far end and the end segment's near end.
        var innerStart = GetExtremeConnector(startSegment, isStartConnector: false);
        var outerStart = GetExtremeConnector(startSegment, isStartConnector: true);
        var innerEnd = GetExtremeConnector(endSegment, isStartConnector: true);
        var outerEnd = GetExtremeConnector(endSegment, isStartConnector: false);

        if (outerStart == null || innerStart == null || innerEnd == null || outerEnd == null)
            throw new InvalidOperationException("Не удалось определить коннекторы у новых сегментов лотка.");

        return new SplitTraySegments(startSegment, endSegment, outerStart, innerStart, innerEnd, outerEnd);
    }

    /// <summary>
    /// Copies the source tray in place, so the copy keeps its type and settings, then gives it a
    /// new straight curve. Returns null for missing points, a piece under 5 mm, or a copy that did
    /// not yield a cable tray with a curve location.
    /// </summary>
    internal CableTray CreateTraySegment(CableTray sourceTray, XYZ startPoint, XYZ endPoint)
    {
        if (sourceTray == null || startPoint == null || endPoint == null)
            return null;

        if (startPoint.DistanceTo(endPoint) < MeasureUnit.MmToFeet(MinimumSegmentLengthMm) - 1e-9)
            return null;

        // An XYZ.Zero offset makes the copy overlap the source until its curve is replaced; the
        // first returned id is used.
        var copiedElementId = ElementTransformUtils.CopyElement(_document, sourceTray.Id, XYZ.Zero)
            .FirstOrDefault();

        if (copiedElementId == null || copiedElementId == ElementId.InvalidElementId)
            return null;

        if (_document.GetElement(copiedElementId) is not CableTray newTray ||
            newTray.Location is not LocationCurve newTrayLocation)
        {
            return null;
        }

        // The new line runs from startPoint to endPoint. Callers pass points in axis order, so
        // each segment keeps the source direction.
        newTrayLocation.Curve = Line.CreateBound(startPoint, endPoint);
        return newTray;
    }

    private void CopyTrayParameters(CableTray sourceTray, params CableTray[] newTrays)
    {
        var parameterManager = new ParameterManager();
        foreach (var tray in newTrays.Where(tray => tray != null))
        {
            parameterManager.CopyParameterValue(sourceTray, tray, StaticAppSettings.SYNONIX_ARTICLE_PARAM);
            parameterManager.CopyParameterValue(sourceTray, tray, StaticAppSettings.SYNONIX_NAME_PARAM);
            parameterManager.CopyParameterValue(sourceTray, tray, StaticAppSettings.SYNONIX_VENDOR_PARAM);
            parameterManager.CopyParameterValue(sourceTray, tray, StaticAppSettings.SYNONIX_LEVEL_PARAM);
            parameterManager.CopyParameterValue(sourceTray, tray, StaticAppSettings.SYNONIX_MASS_PARAM);
            parameterManager.CopyParameterValue(sourceTray, tray, StaticAppSettings.ADSK_NOTE_PARAM);
            parameterManager.CopyParameterValue(sourceTray, tray, StaticAppSettings.CABLE_TRAY_PARAM_CAP_NAME);
            parameterManager.CopyParameterValue(sourceTray, tray, StaticAppSettings.CABLE_TRAY_PARAM_PARTITION_NAME);
        }
    }

    /// <summary>
    /// Finds the tray connector at the chosen axis end and the first connector of another element
    /// attached to it. Returns Empty when no connector sits at that point; ExternalConnector is
    /// null when the end is free.
    /// </summary>
    internal static BoundaryConnection CaptureBoundaryConnection(CableTray tray, Line trayAxis, bool isStartBoundary)
    {
        var boundaryConnector = GetTrayConnectorAtPoint(
            tray,
            isStartBoundary ? trayAxis.GetEndPoint(0) : trayAxis.GetEndPoint(1));

        if (boundaryConnector == null)
            return BoundaryConnection.Empty;

        // Refs owned by the tray itself and logical connectors are skipped, so only a real
        // neighbouring element is recorded.
        var externalConnector = boundaryConnector.AllRefs
            .Cast<Connector>()
            .FirstOrDefault(other => other != null &&
                                     other.Owner != null &&
                                     other.Owner.Id != tray.Id &&
                                     other.ConnectorType != ConnectorType.Logical);

        return new BoundaryConnection(boundaryConnector, externalConnector);
    }

    /// <summary>
    /// The start connector is the one at axis end point 0 and the other is at end point 1.
    /// </summary>
    private static Connector GetExtremeConnector(CableTray tray, bool isStartConnector)
    {
        var trayAxis = GetTrayAxis(tray);
        if (trayAxis == null)
            return null;

        return GetTrayConnectorAtPoint(
            tray,
            isStartConnector ? trayAxis.GetEndPoint(0) : trayAxis.GetEndPoint(1));
    }

    /// <summary>
    /// Matching uses XYZ.IsAlmostEqualTo with its default tolerance, and the first connector at
    /// that point wins.
    /// </summary>
    private static Connector GetTrayConnectorAtPoint(CableTray tray, XYZ point)
    {
        if (tray?.ConnectorManager == null || point == null)
            return null;

        return tray.ConnectorManager.Connectors
            .Cast<Connector>()
            .FirstOrDefault(connector => connector != null && connector.Origin.IsAlmostEqualTo(point));
    }

    /// <summary>
    /// Moves the whole instance by the vector from its connector to the tray connector. Moves
    /// shorter than 1e-9 ft are skipped, and a missing argument throws.
    /// </summary>
    private static void MoveInstanceToConnector(FamilyInstance fittingInstance, Connector fittingConnector, Connector trayConnector)
    {
        if (fittingInstance == null || fittingConnector == null || trayConnector == null)
            throw new InvalidOperationException("Не удалось подготовить фиттинг к подключению на торце лотка.");

        var translation = trayConnector.Origin - fittingConnector.Origin;
        if (translation.GetLength() <= 1e-9)
            return;

        ElementTransformUtils.MoveElement(
            fittingInstance.Document,
            fittingInstance.Id,
            translation);
    }

    /// <summary>
    /// Uses the Z axis of the connector's coordinate system as its facing. It returns null for a
    /// missing or zero-length axis, or when reading it throws.
    /// </summary>
    private static XYZ GetConnectorDirection(Connector connector)
    {
        try
        {
            var direction = connector?.CoordinateSystem?.BasisZ;
            if (direction == null || direction.GetLength() <= 1e-9)
                return null;

            return direction.Normalize();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Disconnects this connector from every connector owned by ownerId.
    /// </summary>
    private static void DisconnectFromOwner(Connector connector, ElementId ownerId)
    {
        if (connector == null || ownerId == null)
            return;

        // The matches are collected into a list first, so the disconnects do not change the
        // collection being enumerated.
        var linkedConnectors = connector.AllRefs
            .Cast<Connector>()
            .Where(other => other != null && other.Owner != null && other.Owner.Id == ownerId)
            .ToList();

        foreach (var linkedConnector in linkedConnectors)
            TryDisconnect(connector, linkedConnector);
    }

    /// <summary>
    /// Moves one end connection from the old tray connector to the new one. It does nothing when
    /// the end was free, including the shared Empty instance.
    /// </summary>
    internal static void ReconnectBoundary(BoundaryConnection boundary, Connector newTrayConnector)
    {
        if (boundary == null || boundary.ExternalConnector == null || newTrayConnector == null)
            return;

        // TryDisconnect tolerates the old link being gone already; the new link is then made with
        // ConnectPair.
        TryDisconnect(boundary.TrayConnector, boundary.ExternalConnector);
        ConnectPair(boundary.ExternalConnector, newTrayConnector);
    }

    /// <summary>
    /// Repeats the boundary and fitting joins made before the source tray was deleted. Each
    /// ConnectPair skips pairs already connected.
    /// </summary>
    private static void StabilizeConnections(FittingTopologyResolution resolution, SplitTraySegments splitSegments, BoundaryConnection startBoundary, BoundaryConnection endBoundary)
    {
        if (resolution == null || splitSegments == null)
            return;

        ReconnectBoundary(startBoundary, splitSegments.StartOuterConnector);
        ReconnectBoundary(endBoundary, splitSegments.EndOuterConnector);

        switch (resolution.Kind)
        {
            case FittingInsertionKind.Through:
            case FittingInsertionKind.PointBridge:
                if (resolution.PrimaryConnector != null)
                    ConnectPair(splitSegments.StartInnerConnector, resolution.PrimaryConnector);

                if (resolution.SecondaryConnector != null)
                    ConnectPair(splitSegments.EndInnerConnector, resolution.SecondaryConnector);

                break;

            case FittingInsertionKind.SingleSided:
                if (resolution.PrimaryConnector == null)
                    return;

                ConnectPair(
                    resolution.ConnectToStartSegment ? splitSegments.StartInnerConnector : splitSegments.EndInnerConnector,
                    resolution.PrimaryConnector);
                break;
        }
    }

    /// <summary>
    /// Throws when either side is null, unlike TryDisconnect. A pair that is already connected is
    /// left alone, so repeated calls are harmless.
    /// </summary>
    private static void ConnectPair(Connector firstConnector, Connector secondConnector)
    {
        if (firstConnector == null || secondConnector == null)
            throw new InvalidOperationException("Не удалось определить пару коннекторов для соединения.");

        if (AreConnected(firstConnector, secondConnector))
            return;

        firstConnector.ConnectTo(secondConnector);
    }

    /// <summary>
    /// Null arguments and exceptions from Revit are both ignored, so the insertion steps can call
    /// this on links that may no longer exist.
    /// </summary>
    private static void TryDisconnect(Connector firstConnector, Connector secondConnector)
    {
        if (firstConnector == null || secondConnector == null)
            return;

        try
        {
            if (AreConnected(firstConnector, secondConnector))
                firstConnector.DisconnectFrom(secondConnector);
        }
        catch
        {
            // Если Revit уже исключил подключение как побочный эффект regenerate, просто продолжаем.
        }
    }

    /// <summary>
    /// A throwing IsConnectedTo counts as not connected, so ConnectPair then goes on to try
    /// ConnectTo.
    /// </summary>
    private static bool AreConnected(Connector firstConnector, Connector secondConnector)
    {
        try
        {
            return firstConnector.IsConnectedTo(secondConnector);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the "startId;endId" value that the public methods return for split results.
    /// </summary>
    private static string BuildTrayReferenceValue(CableTray startTray, CableTray endTray)
    {
        return $"{startTray.Id};{endTray.Id}";
    }

    /// <summary>
    /// Same matching rule as BuildUnionInfoMessageSafe, with English wording.
    /// </summary>
    private static string BuildUnionInfoMessage(FamilyInstance unionFitting, TrayPlacementCatalogItem catalogItem)
    {
        var familyName = unionFitting?.Symbol?.FamilyName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(familyName) || catalogItem == null)
            return string.Empty;

        if (familyName.IndexOf(catalogItem.FamilySearchName ?? string.Empty, StringComparison.CurrentCultureIgnoreCase) >= 0)
            return string.Empty;

        return $"Revit built fitting \"{familyName}\" into the chain. The selected catalog item was used only as an insertion scenario hint.";
    }

    /// <summary>
    /// Result of the end-placement check. Fail leaves both connectors null, and Message is never
    /// null.
    /// </summary>
    private sealed class BoundaryPlacement
    {
        private BoundaryPlacement(bool canPlace, Connector trayConnector, Connector fittingConnector, string message)
        {
            CanPlace = canPlace;
            TrayConnector = trayConnector;
            FittingConnector = fittingConnector;
            Message = message ?? string.Empty;
        }

        public bool CanPlace { get; }
        public Connector TrayConnector { get; }
        public Connector FittingConnector { get; }
        public string Message { get; }

        public static BoundaryPlacement Success(Connector trayConnector, Connector fittingConnector, string message)
        {
            return new BoundaryPlacement(true, trayConnector, fittingConnector, message);
        }

        public static BoundaryPlacement Fail(string message)
        {
            return new BoundaryPlacement(false, null, null, message);
        }
    }

    /// <summary>
    /// The two axis points that bound the gap cut out for a SingleSided fitting; they are equal
    /// only when no room was left for the gap.
    /// </summary>
    private sealed class SingleSidedSplitPoints
    {
        public SingleSidedSplitPoints(XYZ splitStartPoint, XYZ splitEndPoint)
        {
            SplitStartPoint = splitStartPoint;
            SplitEndPoint = splitEndPoint;
        }

        public XYZ SplitStartPoint { get; }
        public XYZ SplitEndPoint { get; }
    }

    /// <summary>
    /// One fitting connector's projection onto the tray axis: its offset in feet from the axis
    /// start, its foot point, and whether it passed the on-axis and alignment tests.
    /// </summary>
    private sealed class ConnectorProjection
    {
        public ConnectorProjection(Connector connector, double offsetFt, XYZ projectedPoint, bool isOnAxis, bool isAxial)
        {
            Connector = connector;
            OffsetFt = offsetFt;
            ProjectedPoint = projectedPoint;
            IsOnAxis = isOnAxis;
            IsAxial = isAxial;
        }

        public Connector Connector { get; }
        public double OffsetFt { get; }
        public XYZ ProjectedPoint { get; }
        public bool IsOnAxis { get; }
        public bool IsAxial { get; }
    }

    /// <summary>
    /// Outcome of connector classification. Primary is the connector joined to the start segment in
    /// Through and PointBridge, and the only connector in SingleSided. Secondary joins the end
    /// segment. IsSupported is false only for Unsupported.
    /// </summary>
    private sealed class FittingTopologyResolution
    {
        private FittingTopologyResolution(
            bool isSupported,
            FittingInsertionKind kind,
            string message,
            Connector primaryConnector,
            Connector secondaryConnector,
            XYZ primaryPoint,
            XYZ secondaryPoint,
            double primaryOffsetFt,
            double secondaryOffsetFt,
            bool connectToStartSegment)
        {
            IsSupported = isSupported;
            Kind = kind;
            Message = message ?? string.Empty;
            PrimaryConnector = primaryConnector;
            SecondaryConnector = secondaryConnector;
            PrimaryPoint = primaryPoint;
            SecondaryPoint = secondaryPoint;
            PrimaryOffsetFt = primaryOffsetFt;
            SecondaryOffsetFt = secondaryOffsetFt;
            ConnectToStartSegment = connectToStartSegment;
        }

        public bool IsSupported { get; }
        public FittingInsertionKind Kind { get; }
        public string Message { get; }
        public Connector PrimaryConnector { get; }
        public Connector SecondaryConnector { get; }
        public XYZ PrimaryPoint { get; }
        public XYZ SecondaryPoint { get; }
        public double PrimaryOffsetFt { get; }
        public double SecondaryOffsetFt { get; }
        public bool ConnectToStartSegment { get; }

        /// <summary>
        /// Primary is the lowest-offset axial connector and Secondary the highest; each keeps its
        /// own projected point.
        /// </summary>
        public static FittingTopologyResolution Through(
            Connector primaryConnector,
            Connector secondaryConnector,
            XYZ primaryPoint,
            XYZ secondaryPoint,
            double primaryOffsetFt,
            double secondaryOffsetFt,
            string message)
        {
            return new FittingTopologyResolution(
                true,
                FittingInsertionKind.Through,
                message,
                primaryConnector,
                secondaryConnector,
                primaryPoint,
                secondaryPoint,
                primaryOffsetFt,
                secondaryOffsetFt,
                connectToStartSegment: false);
        }

        /// <summary>
        /// The secondary fields stay null and zero; ConnectToStartSegment records which inner end
        /// to join.
        /// </summary>
        public static FittingTopologyResolution SingleSided(
            Connector primaryConnector,
            XYZ primaryPoint,
            double primaryOffsetFt,
            bool connectToStartSegment,
            string message)
        {
            return new FittingTopologyResolution(
                true,
                FittingInsertionKind.SingleSided,
                message,
                primaryConnector,
                null,
                primaryPoint,
                null,
                primaryOffsetFt,
                0,
                connectToStartSegment);
        }

        /// <summary>
        /// Both points are the one shared cut point, while the offsets are those of the two
        /// connectors.
        /// </summary>
        public static FittingTopologyResolution PointBridge(
            Connector primaryConnector,
            Connector secondaryConnector,
            XYZ sharedPoint,
            double primaryOffsetFt,
            double secondaryOffsetFt,
            string message)
        {
            return new FittingTopologyResolution(
                true,
                FittingInsertionKind.PointBridge,
                message,
                primaryConnector,
                secondaryConnector,
                sharedPoint,
                sharedPoint,
                primaryOffsetFt,
                secondaryOffsetFt,
                connectToStartSegment: false);
        }

        /// <summary>
        /// Carries only the message, with Kind Undefined and all connector and point fields null.
        /// </summary>
        public static FittingTopologyResolution Unsupported(string message)
        {
            return new FittingTopologyResolution(
                false,
                FittingInsertionKind.Undefined,
                message,
                null,
                null,
                null,
                null,
                0,
                0,
                connectToStartSegment: false);
        }
    }

    /// <summary>
    /// An end connection recorded before the split: the tray's connector at that end and the
    /// neighbour connector attached to it, if any.
    /// </summary>
    internal sealed class BoundaryConnection
    {
        public BoundaryConnection(Connector trayConnector, Connector externalConnector)
        {
            TrayConnector = trayConnector;
            ExternalConnector = externalConnector;
        }

        public Connector TrayConnector { get; }
        public Connector ExternalConnector { get; }

        /// <summary>
        /// Shared instance used when no connector was found at a tray end.
        /// </summary>
        public static BoundaryConnection Empty { get; } = new(null, null);
    }

    /// <summary>
    /// The two replacement segments. Outer connectors sit at the original tray ends and inner
    /// connectors at the split points.
    /// </summary>
    private sealed class SplitTraySegments
    {
        public SplitTraySegments(
            CableTray startTray,
            CableTray endTray,
            Connector startOuterConnector,
            Connector startInnerConnector,
            Connector endInnerConnector,
            Connector endOuterConnector)
        {
            StartTray = startTray;
            EndTray = endTray;
            StartOuterConnector = startOuterConnector;
            StartInnerConnector = startInnerConnector;
            EndInnerConnector = endInnerConnector;
            EndOuterConnector = endOuterConnector;
        }

        public CableTray StartTray { get; }
        public CableTray EndTray { get; }
        public Connector StartOuterConnector { get; }
        public Connector StartInnerConnector { get; }
        public Connector EndInnerConnector { get; }
        public Connector EndOuterConnector { get; }
    }

    /// <summary>
    /// Undefined is produced only by FittingTopologyResolution.Unsupported.
    /// </summary>
    private enum FittingInsertionKind
    {
        Undefined,
        Through,
        SingleSided,
        PointBridge,
    }
}
