/*
 * Lets the user pick cable trays and fittings and places one adaptive cap instance along each
 * selected tray whose type name contains a configured prefix. ExecuteCore finds or loads the cap
 * family and matches each such tray to a cap type by coating, length and thickness. It then calls
 * DoCreateCap once per tray, each in its own transaction, and finally marks the capped trays and
 * the picked fittings with a boolean parameter. For vertical trays, the helper methods turn the
 * cap about the tray axis. The target direction comes from the tray's curve normal, then from a
 * fitting found along the run, then from the world axes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BrivoVex.Core;
using BrivoVex.Infrastructure.Filters;
using BrivoVex.Settings;
using EvleTra.Telemetry;
using EvleTra.Utils;
using EvleTra.Utils.Services;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.Commands
{
    /// <summary>
    /// Команда создания крышки кабельного лотка.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Manual)]
    public class CreateSpecialCapCommand : TelemetryExternalCommandBase
    {
        /// <summary>
        /// Used in ResolvePrimarySourceDirection when both the X and Y bases of the cap survive
        /// projection; being true, the instance's Y basis is the one turned onto the target
        /// direction.
        /// </summary>
        private static readonly bool PreferBasisYForVerticalCapOrientation = true;

        /// <summary>
        /// Selection, family lookup and cap type matching all finish before any transaction starts.
        /// A failure there (a type with no id, missing tray type parameters, no matching cap type)
        /// returns Failed with no cap created.
        /// </summary>
        protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uIDocument = commandData.Application.ActiveUIDocument;
            Document? rDoc = uIDocument.Document;
            Selection? selection = uIDocument.Selection;
            IList<Reference> trayReferences;
            ISelectionFilter filter = new CableTrayTypeAndFittingBimFilter();

            try
            {
                // The filter limits what can be picked; pressing Esc raises
                // OperationCanceledException, which the command turns into Cancelled.
                trayReferences = selection.PickObjects(ObjectType.Element, filter, "Выберите трассу (лотки)");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            if (trayReferences == null)
            {
                NotificationManager.Show("Крышки", "Лотки не выбраны.", NotificationType.Warning);
                return Result.Cancelled;
            }

            var capFamilyName = StaticAppSettings.CABLE_TRAY_CAP_NAME;
            IFindFamilyOnModel findFamilyOnModelService = new FindOnModelService(rDoc);
            // The cap family is searched by its full name; when it is absent it is loaded from an
            // RFA file, and the loaded family is used for every tray.
            bool isCapFamilyOnModel = findFamilyOnModelService.IsFamilyOnModelByFullName(capFamilyName);

            Family? trayCapFamily = null;
            if (!isCapFamilyOnModel)
            {
                NotificationManager.Show("Крышки", "Семейство не найдено в текущем проекте. Выполняется загрузка.", NotificationType.Warning);
                UtilFilesUploadService uploadServices = new UtilFilesUploadService(rDoc);
                trayCapFamily = uploadServices.UploadFamilyFromRFA(capFamilyName);
            }
            else
            {
                trayCapFamily = findFamilyOnModelService.FindFamilyByFullName(capFamilyName);
            }

            Dictionary<Element, FamilySymbol> pairs = new();
            List<Element> fittings = new();

            // Only cable trays whose type name contains the prefix get a cap, and other trays are
            // skipped without a message. Fittings of the cable tray fitting category are collected
            // only so that they receive the parameter later.
            foreach (Reference reference in trayReferences)
            {
                Element? element = rDoc.GetElement(reference);
                if (element is CableTray)
                {
                    if (element.Name.Contains(StaticAppSettings.SYNONIX_PREFICS))
                    {
                        string coatingName = Models.CableTray.GetCoatingTypeByRevitName(element.Name);

                        var trayTypeId = element.GetTypeId();
                        if (trayTypeId == ElementId.InvalidElementId)
                        {
                            TaskDialog.Show("Ошибка", "Не удалось получить TypeId лотка.");
                            return Result.Failed;
                        }

                        Element? trayType = rDoc.GetElement(trayTypeId);
                        if (trayType == null)
                        {
                            TaskDialog.Show("Ошибка", "Типоразмер лотка не найден в документе.");
                            return Result.Failed;
                        }

                        string trayLengthParamName = "SYNONIX_Длина лотка";
                        string trayThicknessParamName = "SYNONIX_Толщина лотка";
                        Parameter? trayLengthParam = trayType.LookupParameter(trayLengthParamName);
                        Parameter? trayThicknessParam = trayType.LookupParameter(trayThicknessParamName);

                        if (trayLengthParam == null || trayThicknessParam == null)
                        {
                            TaskDialog.Show("Не найдено", $"Параметры типа лотка не найдены в типе {trayType.Name}.");
                            return Result.Failed;
                        }

                        // The length is printed with no decimals, so 3000 becomes "L3000" and
                        // 2999.6 also becomes "L3000".
                        var length = trayLengthParam.AsDouble();
                        string lengthString = "L" + length.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);

                        var thickness = trayThicknessParam.AsDouble();
                        // The format "0.0#" keeps one or two decimals, so 1.5 gives "t1.5", 2
                        // gives "t2.0" and 1.255 gives "t1.26".
                        string thicknessString = "t" + thickness.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture);

                        // With length 3000 and thickness 1.5, the exact name is the coating name
                        // followed by "_L3000_t1.5"; the bare coating name is the fallback.
                        var exactTypeName = $"{coatingName}_{lengthString}_{thicknessString}";
                        var fallbackTypeName = coatingName;

                        // The family's types are read again for every tray, and each id is
                        // resolved in the current document.
                        List<FamilySymbol> symbols = trayCapFamily.GetFamilySymbolIds()
                            .Select(id => rDoc.GetElement(id))
                            .OfType<FamilySymbol>()
                            .ToList();

                        // The exact name is tried first and the bare coating name only if it is
                        // not found; both comparisons ignore case.
                        var capType = symbols.FirstOrDefault(item => item.Name.Equals(exactTypeName, StringComparison.OrdinalIgnoreCase));
                        if (capType == null)
                        {
                            capType = symbols.FirstOrDefault(item => item.Name.Equals(fallbackTypeName, StringComparison.OrdinalIgnoreCase));
                        }

                        if (capType == null)
                        {
                            TaskDialog.Show("Ошибка!", $"В семействе крышки не найдены типы \"{exactTypeName}\" и " + $"\"{fallbackTypeName}\".");
                            return Result.Failed;
                        }

                        // Each tray is a dictionary key, so the number of pairs equals the number
                        // of caps that will be created.
                        pairs.Add(element, capType);
                    }
                }
                else if (element is FamilyInstance && element.Category.Id.Value == (long)BuiltInCategory.OST_CableTrayFitting)
                {
                    fittings.Add(element);
                }
            }

            try
            {
                // Every cap is committed in its own transaction. If one throws, the caps already
                // committed stay, and the parameter step below is skipped.
                foreach (var pair in pairs)
                {
                    DoCreateCap(rDoc, pair.Value, (CableTray)pair.Key);
                }

                // Trays that got a cap and all picked fittings are passed together, so the boolean
                // parameter is applied to the whole selected run.
                var addingElements = pairs.Keys.Concat(fittings);
                TrsManager trsManager = new TrsManager(rDoc);
                var capParamNames = new List<string> { StaticAppSettings.CABLE_TRAY_PARAM_CAP_NAME };
                trsManager.SetBoolParamersTrs(addingElements, capParamNames, "Добавление параметра к элементам трассы");

                if (pairs.Count > 0)
                {
                    // This count is the number of paired trays, reported only when at least one
                    // tray was paired.
                    NotificationManager.Show("Крышки", $"Создано крышек: {pairs.Count}.", NotificationType.Success);
                }
            }
            catch (Exception ex)
            {
                NotificationManager.Show("Крышки", ex.Message, NotificationType.Error);
                return Result.Failed;
            }

            return Result.Succeeded;
        }

        #region Базовый метод создания крышки

        /// <summary>
        /// Reads the tray's height and width before the transaction, creates an adaptive instance
        /// and puts its first and last placement points on the tray ends. It then copies the size
        /// and the tray's id into instance parameters; any missing geometry or placement point
        /// throws to the caller's catch.
        /// </summary>
        private void DoCreateCap(Document rDoc, FamilySymbol symbol, CableTray cableTray)
        {
            double height = cableTray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).AsDouble();
            double width = cableTray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).AsDouble();
            LocationCurve location = cableTray.Location as LocationCurve;
            if (location == null)
            {
                throw new InvalidOperationException("Не удалось получить геометрию кабельного лотка.");
            }

            XYZ trayStart = location.Curve.GetEndPoint(0);
            XYZ trayEnd = location.Curve.GetEndPoint(1);

            using (Transaction transaction = new Transaction(rDoc, "Создание крышки кабельного лотка"))
            {
                transaction.Start();
                // An inactive type must be activated before an instance of it is created, and this
                // has to happen inside the open transaction.
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                }

                FamilyInstance capInstance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(rDoc, symbol);
                IList<ElementId> placementPointIds = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(capInstance);
                // The first and last placement point ids are used as the two ends of the cap, so a
                // family with exactly two adaptive points maps one to one onto the tray's ends.
                ReferencePoint referencePoint = rDoc.GetElement(placementPointIds.First()) as ReferencePoint
                    ?? throw new InvalidOperationException("Не удалось получить первую адаптивную точку крышки.");
                ReferencePoint referencePoint2 = rDoc.GetElement(placementPointIds.Last()) as ReferencePoint
                    ?? throw new InvalidOperationException("Не удалось получить вторую адаптивную точку крышки.");

                // A vertical cap always runs from the lower end to the upper end, whatever
                // direction the tray was drawn in, and is then turned about that axis. A sloped or
                // horizontal cap simply follows the tray's own start and end.
                if (IsVerticalTraySegment(trayStart, trayEnd))
                {
                    XYZ lowerEnd = trayStart.Z <= trayEnd.Z ? trayStart : trayEnd;
                    XYZ upperEnd = trayStart.Z <= trayEnd.Z ? trayEnd : trayStart;
                    XYZ axisDirection = (upperEnd - lowerEnd).Normalize();

                    referencePoint.Position = lowerEnd;
                    referencePoint2.Position = upperEnd;

                    XYZ targetDirection = GetVerticalCapPerpendicularDirection(cableTray, axisDirection);
                    RotateAdaptiveInstanceToDirection(capInstance, lowerEnd, axisDirection, targetDirection);
                }
                else
                {
                    referencePoint.Position = trayStart;
                    referencePoint2.Position = trayEnd;
                }

                // These parameters are looked up by name on the cap; the tray id is stored as the
                // string form of its ElementId.
                capInstance.LookupParameter(StaticAppSettings.CABLE_TRAY_PARAM_HEIGHT).Set(height);
                capInstance.LookupParameter(StaticAppSettings.CABLE_TRAY_PARAM_WIDTH).Set(width);
                capInstance.LookupParameter(StaticAppSettings.SYNONIX_ID_CableTray).Set(cableTray.Id.ToString());
                transaction.Commit();
            }
        }

        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// A zero-length segment is never vertical. For (0,0,0) to (0,0,10) the unit axis dotted
        /// with Z is 1, so the result is true. For (0,0,0) to (0.1,0,10) the dot is about 0.99995,
        /// which misses the 1e-6 tolerance, so the result is false.
        /// </summary>
        private static bool IsVerticalTraySegment(XYZ p1, XYZ p2, double tolerance = 0.000001)
        {
            var axisVector = p2 - p1;
            if (axisVector.GetLength() < tolerance)
            {
                return false;
            }

            return Math.Abs(Math.Abs(axisVector.Normalize().DotProduct(XYZ.BasisZ)) - 1.0) < tolerance;
        }

        /// <summary>
        /// Tries three sources in order and returns the first that gives a usable direction
        /// perpendicular to the axis. These are the tray's curve normal, then a fitting found below
        /// the tray (or above it if none is found below), then the world X or Y axis projected onto
        /// the plane.
        /// </summary>
        private XYZ GetVerticalCapPerpendicularDirection(CableTray cableTray, XYZ axisDirection)
        {
            var direction = TryProjectAndNormalize(TryGetTrayCurveNormal(cableTray), axisDirection);
            if (direction != null)
            {
                return direction;
            }

            var fittingDirection = TryGetProjectedDirectionFromFitting(
                (FindEndFittingRecursive(cableTray, bottom: true) ?? FindEndFittingRecursive(cableTray, bottom: false)) as FamilyInstance,
                axisDirection);
            if (fittingDirection != null)
            {
                return fittingDirection;
            }

            return TryProjectAndNormalize(XYZ.BasisX, axisDirection)
                   ?? TryProjectAndNormalize(XYZ.BasisY, axisDirection)
                   ?? XYZ.BasisX;
        }

        private static XYZ? TryGetTrayCurveNormal(CableTray cableTray)
        {
            try
            {
                // Reading CurveNormal may throw for some trays; any exception is treated as having
                // no normal.
                return cableTray.CurveNormal;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes the component along planeNormal, which is expected to have unit length. For
        /// example, (1,0,1) against normal (0,0,1) becomes (1,0,0). A vector parallel to the normal
        /// collapses below the tolerance and gives null.
        /// </summary>
        private static XYZ? TryProjectAndNormalize(XYZ? vector, XYZ planeNormal, double tolerance = 1e-9)
        {
            if (vector == null)
            {
                return null;
            }

            var projected = vector - planeNormal.Multiply(vector.DotProduct(planeNormal));
            if (projected.GetLength() < tolerance)
            {
                return null;
            }

            return projected.Normalize();
        }

        /// <summary>
        /// Collects the three bases of the fitting's transform and of every connector's coordinate
        /// system. It returns the candidate with the longest part perpendicular to the axis,
        /// normalized. With axis Z, the candidate (0,1,0) at length 1 beats (0.6,0,0.8) at length
        /// 0.6, and equal lengths keep the earlier candidate.
        /// </summary>
        private static XYZ? TryGetProjectedDirectionFromFitting(FamilyInstance? fitting, XYZ axisDirection)
        {
            if (fitting == null)
            {
                return null;
            }

            var candidates = new List<XYZ>();
            try
            {
                var fittingTransform = fitting.GetTransform();
                candidates.Add(fittingTransform.BasisX);
                candidates.Add(fittingTransform.BasisY);
                candidates.Add(fittingTransform.BasisZ);
            }
            catch
            {
                // no-op: fall back to connector coordinate systems only
            }

            // When the fitting has no MEP model, only the transform bases collected above are
            // considered.
            ConnectorManager? connectorManager = fitting.MEPModel?.ConnectorManager;
            if (connectorManager != null)
            {
                foreach (Connector connector in connectorManager.Connectors)
                {
                    try
                    {
                        Transform? coordinateSystem = connector.CoordinateSystem;
                        if (coordinateSystem == null)
                        {
                            continue;
                        }

                        candidates.Add(coordinateSystem.BasisX);
                        candidates.Add(coordinateSystem.BasisY);
                        candidates.Add(coordinateSystem.BasisZ);
                    }
                    catch
                    {
                        continue;
                    }
                }
            }

            XYZ? bestDirection = null;
            var bestLength = 0.0;
            foreach (var candidate in candidates)
            {
                var projectedCandidate = candidate - axisDirection.Multiply(candidate.DotProduct(axisDirection));
                var projectedLength = projectedCandidate.GetLength();
                if (projectedLength <= bestLength)
                {
                    continue;
                }

                bestLength = projectedLength;
                bestDirection = projectedCandidate;
            }

            // Null means there were no candidates, or every candidate was parallel to the axis.
            if (bestDirection == null || bestLength < 1e-9)
            {
                return null;
            }

            return bestDirection.Normalize();
        }

        /// <summary>
        /// Turns the whole instance about the line through axisOrigin along axisDirection. The
        /// chosen basis of the instance, projected onto the plane across the axis, is turned until
        /// it points at targetDirection. Nothing happens if the instance has no point location, if
        /// neither basis survives projection, or if the angle is below 1e-9.
        /// </summary>
        private static void RotateAdaptiveInstanceToDirection(
            FamilyInstance instance,
            XYZ axisOrigin,
            XYZ axisDirection,
            XYZ targetDirection)
        {
            if (instance.Location is not LocationPoint locationPoint)
            {
                return;
            }

            var transform = instance.GetTransform();
            var sourceX = TryProjectAndNormalize(transform.BasisX, axisDirection);
            var sourceY = TryProjectAndNormalize(transform.BasisY, axisDirection);
            if (sourceX == null && sourceY == null)
            {
                return;
            }

            var primarySourceDirection = ResolvePrimarySourceDirection(sourceX, sourceY);
            var angle = GetSignedAngleOnPlane(primarySourceDirection, targetDirection, axisDirection);
            if (Math.Abs(angle) < 1e-9)
            {
                return;
            }

            // axisDirection has unit length, so the two ends of the line are always one unit
            // apart, as Line.CreateBound requires.
            var axisLine = Line.CreateBound(axisOrigin, axisOrigin + axisDirection);
            locationPoint.Rotate(axisLine, angle);
        }

        /// <summary>
        /// Gives priority to whichever projected basis exists; when both exist, the static flag
        /// chooses between them.
        /// </summary>
        private static XYZ ResolvePrimarySourceDirection(XYZ? sourceX, XYZ? sourceY)
        {
            if (sourceX == null && sourceY == null)
            {
                return XYZ.BasisX;
            }

            if (sourceX == null)
            {
                return sourceY!;
            }

            if (sourceY == null)
            {
                return sourceX!;
            }

            return PreferBasisYForVerticalCapOrientation ? sourceY : sourceX;
        }

        /// <summary>
        /// Takes the unsigned angle from AngleTo and gets its sign from the cross product dotted
        /// with the plane normal, following the right-hand rule. From X to Y about Z gives +π/2,
        /// and from X to -Y gives -π/2. When the cross product vanishes, the result is 0 for the
        /// same direction and π for the opposite one.
        /// </summary>
        private static double GetSignedAngleOnPlane(XYZ from, XYZ to, XYZ planeNormal, double tolerance = 1e-9)
        {
            var unsignedAngle = from.AngleTo(to);

            var cross = from.CrossProduct(to);
            var crossDotPlaneNormal = cross.DotProduct(planeNormal);
            if (Math.Abs(crossDotPlaneNormal) < tolerance)
            {
                // If the source is anti-parallel to target, cross product is near zero.
                return from.DotProduct(to) >= 0.0 ? 0.0 : Math.PI;
            }

            return crossDotPlaneNormal > 0.0 ? unsignedAngle : -unsignedAngle;
        }

        /// <summary>
        /// Рекурсивно ищет Fitting, в который упирается один из концов лотка.
        /// </summary>
        public static Element? FindEndFittingRecursive(CableTray tray, bool bottom, int depth = 0, int maxDepth = 50)
        {
            if (depth >= maxDepth) return null;

            var locationCurve = tray.Location as LocationCurve;
            XYZ p1 = locationCurve.Curve.GetEndPoint(0);
            XYZ p2 = locationCurve.Curve.GetEndPoint(1);

            // When both ends have the same height, both values of bottom pick endpoint 1.
            XYZ targetPt = bottom
                ? (p1.Z < p2.Z ? p1 : p2)
                : (p1.Z > p2.Z ? p1 : p2);

            var connector = tray.ConnectorManager.Connectors.Cast<Connector>()
                .FirstOrDefault(c => c.Origin.IsAlmostEqualTo(targetPt));

            // Only a connector at exactly the chosen end that is connected to something is
            // followed further.
            if (connector == null || !connector.IsConnected) return null;

            var connected = connector.AllRefs.Cast<Connector>()
                .FirstOrDefault(c => c.Owner.Id != tray.Id);

            if (connected == null) return null;

            Element connectedElement = connected.Owner;

            // Если попали в другой лоток
            if (connectedElement is CableTray otherTray)
            {
                return FindEndFittingRecursive(otherTray, bottom, depth + 1, maxDepth);
            }

            // Если попали в FamilyInstance
            if (connectedElement is FamilyInstance fi)
            {
                var mep = fi.MEPModel?.ConnectorManager;
                // Fittings that do not have exactly two connectors, such as tees, are returned at
                // once as the end of the run.
                if (mep == null || mep.Connectors.Size != 2)
                    return fi;

                var nextConn = mep.Connectors.Cast<Connector>()
                    .FirstOrDefault(c => c.Id != connected.Id);
                if (nextConn == null || !nextConn.IsConnected)
                    return fi;

                var nextRef = nextConn.AllRefs.Cast<Connector>()
                    .FirstOrDefault(c => c.Owner.Id != fi.Id);

                // The fitting is the answer unless its other side leads on to another cable tray.
                if (nextRef?.Owner is not CableTray nextTray)
                    return fi;

                var line1 = locationCurve.Curve as Line;
                var line2 = (nextTray.Location as LocationCurve).Curve as Line;
                var dir1 = line1.Direction.Normalize();
                var dir2 = line2.Direction.Normalize();
                var dot = Math.Abs(dir1.DotProduct(dir2));

                // Both curves are taken as lines. A |dot| above 0.99 means the two trays are
                // within about 8 degrees of each other, so the fitting counts as part of a
                // straight run and the search continues from the next tray.
                if (dot > 0.99)
                    return FindEndFittingRecursive(nextTray, bottom, depth + 1, maxDepth);

                return fi;
            }

            return null;
        }
        #endregion
    }
}
