/*
 * Lets the user pick cable trays and fittings, then places one adaptive partition family instance
 * along each qualifying tray and marks the picked elements with a boolean parameter. First it
 * finds the partition family in the model, or loads it if absent. Each tray with the prefix in its
 * type name is mapped to a family type named from the tray's coating and mark. All of these
 * mappings are checked before anything is created, so one unresolved tray aborts the command with
 * no partitions placed. On vertical trays the partition is rotated about the tray axis toward a
 * direction taken from the tray's curve normal, a connected end fitting or the world axes, in that
 * order.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CommunityToolkit.Mvvm.Messaging;
using BrivoVex.Core;
using BrivoVex.Infrastructure;
using BrivoVex.Infrastructure.Filters;
using BrivoVex.Infrastructure.Utilities;
using BrivoVex.Models;
using BrivoVex.Services;
using BrivoVex.Settings;
using EvleTra.Telemetry;
using EvleTra.Utils.Services;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;

namespace BrivoVex.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CreatePartitionCommand : TelemetryExternalCommandBase
    {
        /// <summary>
        /// When both the projected BasisX and BasisY of the partition exist, this makes BasisY the
        /// direction that gets aligned to the target.
        /// </summary>
        private static readonly bool PreferBasisYForVerticalPartitionOrientation = true;

        protected override Autodesk.Revit.UI.Result ExecuteCore(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            var rDoc = uiDoc.Document;
            var uiSelection = uiDoc.Selection;

            IList<Reference> selectedRefs;
            var trayFilter = new CableTrayTypeAndFittingBimFilter();
            try
            {
                // Pressing Escape during picking throws OperationCanceledException, which is
                // turned into Cancelled.
                selectedRefs = uiSelection.PickObjects(ObjectType.Element, trayFilter, "Выберите трассу (лотки)");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            if (selectedRefs is null)
            {
                NotificationManager.Show("Перегородки", "Лотки не выбраны.", NotificationType.Info);
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            var partitionFamilyName = StaticAppSettings.CABLE_TRAY_PARTITION_NAME;

            var findFamily = new FindOnModelService(rDoc);
            bool isFamilyPresent = findFamily.IsFamilyOnModelByFullName(partitionFamilyName);

            Family family = null;
            if (!isFamilyPresent)
            {
                NotificationManager.Show("Перегородки", "Семейство не найдено в текущем проекте. Выполняется загрузка.", NotificationType.Info);
                family = new UtilFilesUploadService(rDoc).UploadFamilyFromRFA(partitionFamilyName);
            }
            else
            {
                family = findFamily.FindFamilyByFullName(partitionFamilyName);
            }

            var trayToPartitionSymbol = new Dictionary<Element, FamilySymbol>();
            var fittingsPendingNormalization = new List<Element>();

            foreach (var @ref in selectedRefs)
            {
                var element = rDoc.GetElement(@ref);
                // Picked cable tray fittings are kept only for the parameter step; other non-tray
                // elements are ignored.
                if (element is not CableTray cableTray)
                {
                    if (element is FamilyInstance fittingInstance &&
                        fittingInstance.Category.Id.Value == (int)BuiltInCategory.OST_CableTrayFitting)
                        fittingsPendingNormalization.Add(element);
                    continue;
                }

                // Trays whose type name lacks the prefix are skipped silently: they get no
                // partition and no parameter.
                if (!element.Name.Contains(Settings.StaticAppSettings.SYNONIX_PREFICS))
                    continue;

                var trayName = element.Name;
                var coatingType = Models.CableTray.GetCoatingTypeByRevitName(trayName);
                // A missing mark parameter becomes an empty string, which the check below rejects.
                var markValue = TrayCompatibilityNormalization.NormalizeMarkName(
                    ElementParameterHelper.GetParameterValue(element, StaticAppSettings.CABLE_TRAY_MARKS_TYPE, rDoc) ?? string.Empty);

                // Example: coating "A" and mark "B" give the type name "A_B", which is matched
                // case-insensitively below.
                var partitionTypeName = coatingType + "_" + markValue;

                // Validation returns Failed before any transaction opens, so nothing is created
                // for the trays checked before this one either.
                if (string.IsNullOrWhiteSpace(coatingType) || string.IsNullOrWhiteSpace(markValue))
                {
                    TaskDialog.Show("Ошибка!", $"Не удалось определить покрытие или марку лотка \"{trayName}\".");
                    return Autodesk.Revit.UI.Result.Failed;
                }

                var partitionType = family.GetFamilySymbolIds()
                    .Select(id => rDoc.GetElement(id) as FamilySymbol)
                    .FirstOrDefault(item => item != null &&
                        item.Name.Equals(partitionTypeName, StringComparison.OrdinalIgnoreCase));

                if (partitionType is null)
                {
                    TaskDialog.Show("Ошибка!",
                        $"В семействе перегородки не найден тип \"{partitionTypeName}\".{Environment.NewLine}" +
                        $"Тип лотка: \"{trayName}\".");
                    return Autodesk.Revit.UI.Result.Failed;
                }

                trayToPartitionSymbol.Add(element, partitionType);
            }

            try
            {
                // Each partition is placed in its own transaction, so an exception on a later tray
                // leaves the earlier partitions committed while the catch reports Failed.
                foreach (var pair in trayToPartitionSymbol)
                    DoCreatePartition(rDoc, pair.Value, (CableTray)pair.Key);

                // The boolean parameter goes to the partitioned trays and to every picked fitting,
                // even when no tray qualified.
                var elementsForParameters = trayToPartitionSymbol.Keys.Concat(fittingsPendingNormalization);

                var trsManager = new TrsManager(rDoc);
                var nameParams = new List<string>()
                {
                    StaticAppSettings.CABLE_TRAY_PARAM_PARTITION_NAME
                };
                trsManager.SetBoolParamersTrs(elementsForParameters,
                    nameParams, "Добавление параметра к элементам трассы");

                // With no qualifying trays, no message is shown, but the command still returns
                // Succeeded once the parameter step completes.
                if (trayToPartitionSymbol.Count > 0)
                {
                    NotificationManager.Show("Перегородки",
                        $"Создано перегородок: {trayToPartitionSymbol.Count}.",
                        NotificationType.Success);
                }
            }
            catch (Exception ex)
            {
                NotificationManager.Show("Перегородки",
                    ex.Message,
                    NotificationType.Error);
                return Autodesk.Revit.UI.Result.Failed;
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        private void DoCreatePartition(Document rDoc, FamilySymbol symbol, CableTray cableTray)
        {
            // The tray height is read in Revit internal units and is later copied to the
            // partition's height parameter.
            var heightParam = cableTray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
            var height = heightParam.AsDouble();
            var trayCurve = cableTray.Location as LocationCurve;
            if (trayCurve is null)
            {
                throw new InvalidOperationException("Не удалось получить геометрию кабельного лотка.");
            }
            var startPoint = trayCurve.Curve.GetEndPoint(0);
            var endPoint = trayCurve.Curve.GetEndPoint(1);

            using (Transaction transaction = new Transaction(rDoc, "Создание перегородки кабельного лотка"))
            {
                transaction.Start();

                // A symbol must be active before an instance of it can be placed.
                if (!symbol.IsActive) symbol.Activate();
                var adaptiveInstance = AdaptiveComponentInstanceUtils
                    .CreateAdaptiveComponentInstance(rDoc, symbol);

                // Only the first and last placement points are positioned; with more than two
                // points, the middle ones stay where the family put them.
                var pointsIds = AdaptiveComponentInstanceUtils
                    .GetInstancePlacementPointElementRefIds(adaptiveInstance);
                var startAdaptivePoint = rDoc.GetElement(pointsIds.First()) as ReferencePoint
                    ?? throw new InvalidOperationException("Не удалось получить первую адаптивную точку перегородки.");
                var endAdaptivePoint = rDoc.GetElement(pointsIds.Last()) as ReferencePoint
                    ?? throw new InvalidOperationException("Не удалось получить вторую адаптивную точку перегородки.");

                // On vertical trays the points are ordered from bottom to top, so the axis always
                // points up. Example: a start at Z=10 and an end at Z=0 put the first adaptive
                // point at Z=0.
                if (IsVerticalTraySegment(startPoint, endPoint))
                {
                    var orientedStartPoint = startPoint.Z <= endPoint.Z ? startPoint : endPoint;
                    var orientedEndPoint = startPoint.Z <= endPoint.Z ? endPoint : startPoint;
                    var partitionDirection = (orientedEndPoint - orientedStartPoint).Normalize();

                    startAdaptivePoint.Position = orientedStartPoint;
                    endAdaptivePoint.Position = orientedEndPoint;

                    var perpendicularDirection = GetVerticalPartitionPerpendicularDirection(cableTray, partitionDirection);

                    RotateAdaptiveInstanceToDirection(
                        adaptiveInstance,
                        orientedStartPoint,
                        partitionDirection,
                        perpendicularDirection);
                }
                else
                {
                    // Non-vertical trays follow the curve's own start-to-end order and are not
                    // rotated.
                    startAdaptivePoint.Position = startPoint;
                    endAdaptivePoint.Position = endPoint;
                }

                // Throwing here leaves the transaction uncommitted, so disposing it rolls back the
                // instance just created.
                if (!ElementParameterHelper.TrySetParameterValue(adaptiveInstance, StaticAppSettings.CABLE_TRAY_PARAM_HEIGHT, height))
                {
                    throw new InvalidOperationException(
                        $"Не удалось заполнить параметр \"{StaticAppSettings.CABLE_TRAY_PARAM_HEIGHT}\" перегородки.");
                }

                // The host tray's id is stored as a string on the partition.
                if (!ElementParameterHelper.TrySetParameterValue(adaptiveInstance, StaticAppSettings.SYNONIX_ID_CableTray, cableTray.Id.ToString()))
                {
                    throw new InvalidOperationException(
                        $"Не удалось заполнить параметр \"{StaticAppSettings.SYNONIX_ID_CableTray}\" перегородки.");
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// A segment counts as vertical when the absolute dot product of its direction with Z is
        /// within the tolerance of 1; a zero-length segment is not vertical. Example: the direction
        /// (0.001, 0, 1) normalizes to a Z component of about 0.9999995, which is 5e-7 from 1, so
        /// it counts as vertical.
        /// </summary>
        private static bool IsVerticalTraySegment(XYZ p1, XYZ p2, double tolerance = 1e-6)
        {
            var traySegment = p2 - p1;
            if (traySegment.GetLength() < tolerance)
            {
                return false;
            }

            var trayDirection = traySegment.Normalize();
            return Math.Abs(Math.Abs(trayDirection.DotProduct(XYZ.BasisZ)) - 1.0) < tolerance;
        }

        /// <summary>
        /// Tries the tray's curve normal first, then a fitting from FindEndFittingRecursive (called
        /// with true, then false), then world X and world Y. Every candidate is projected onto the
        /// plane perpendicular to the axis. Unprojected BasisX is returned only if all of them
        /// fail.
        /// </summary>
        private XYZ GetVerticalPartitionPerpendicularDirection(CableTray cableTray, XYZ axisDirection)
        {
            var curveNormal = TryProjectAndNormalize(TryGetTrayCurveNormal(cableTray), axisDirection, 1e-9);
            if (curveNormal is not null)
            {
                return curveNormal;
            }

            var endFitting = CreateSpecialCapCommand.FindEndFittingRecursive(cableTray, true, 0, 50)
                ?? CreateSpecialCapCommand.FindEndFittingRecursive(cableTray, false, 0, 50);
            var fittingDirection = TryGetProjectedDirectionFromFitting(endFitting as FamilyInstance, axisDirection);
            if (fittingDirection is not null)
            {
                return fittingDirection;
            }

            return TryProjectAndNormalize(XYZ.BasisX, axisDirection, 1e-9)
                ?? TryProjectAndNormalize(XYZ.BasisY, axisDirection, 1e-9)
                ?? XYZ.BasisX;
        }

        /// <summary>
        /// Reading CurveNormal can throw; the exception becomes null so the fallback chain
        /// continues.
        /// </summary>
        private static XYZ TryGetTrayCurveNormal(CableTray cableTray)
        {
            try
            {
                return cableTray.CurveNormal;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes the component along planeNormal, which must be a unit vector. Example: (1,0,1)
        /// projected with normal (0,0,1) gives (1,0,0). A vector parallel to the normal projects to
        /// near zero and returns null.
        /// </summary>
        private static XYZ TryProjectAndNormalize(XYZ vector, XYZ planeNormal, double tolerance = 1e-9)
        {
            if (vector is null)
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
        /// Gathers basis vectors from the fitting's transform and from each connector's coordinate
        /// system, then returns the one with the largest part perpendicular to the axis,
        /// normalized. On ties the earlier candidate wins because the comparison is strict.
        /// </summary>
        private static XYZ TryGetProjectedDirectionFromFitting(FamilyInstance fitting, XYZ axisDirection)
        {
            if (fitting is null)
            {
                return null;
            }
            var candidateBasis = new List<XYZ>();

            try
            {
                var transform = fitting.GetTransform();
                candidateBasis.Add(transform.BasisX);
                candidateBasis.Add(transform.BasisY);
                candidateBasis.Add(transform.BasisZ);
            }
            catch
            {
                // Пропускаем элемент, если трансформация недоступна.
            }

            var connectorManager = fitting.MEPModel?.ConnectorManager;
            if (connectorManager is not null)
            {
                foreach (Connector connector in connectorManager.Connectors)
                {
                    try
                    {
                        var cs = connector.CoordinateSystem;
                        if (cs is null)
                        {
                            continue;
                        }

                        candidateBasis.Add(cs.BasisX);
                        candidateBasis.Add(cs.BasisY);
                        candidateBasis.Add(cs.BasisZ);
                    }
                    catch
                    {
                        // Пропускаем коннектор, если координатная система недоступна.
                    }
                }
            }

            XYZ bestDirection = null;
            var bestLength = 0.0;

            foreach (var axis in candidateBasis)
            {
                var projected = axis - axisDirection.Multiply(axis.DotProduct(axisDirection));
                var length = projected.GetLength();
                if (length > bestLength)
                {
                    bestLength = length;
                    bestDirection = projected;
                }
            }

            // Returns null if no candidate was collected or every candidate is parallel to the
            // axis.
            if (bestDirection is null || bestLength < 1e-9)
            {
                return null;
            }

            return bestDirection.Normalize();
        }

        private static void RotateAdaptiveInstanceToDirection(
            FamilyInstance instance,
            XYZ axisOrigin,
            XYZ axisDirection,
            XYZ targetDirection)
        {
            // Without a point location the instance is left unrotated.
            if (instance.Location is not LocationPoint locationPoint)
            {
                return;
            }

            // The partition's current X and Y axes are projected onto the plane of rotation so
            // they can be compared with the target direction.
            var partitionTransform = instance.GetTransform();
            var sourceX = TryProjectAndNormalize(partitionTransform.BasisX, axisDirection, 1e-9);
            var sourceY = TryProjectAndNormalize(partitionTransform.BasisY, axisDirection, 1e-9);

            if (sourceX is null && sourceY is null)
            {
                return;
            }

            var primarySourceDirection = ResolvePrimarySourceDirection(sourceX, sourceY);
            var angle = GetSignedAngleOnPlane(primarySourceDirection, targetDirection, axisDirection, 1e-9);
            // Angles below the tolerance are not applied, which avoids a no-op rotation.
            if (Math.Abs(angle) < 1e-9)
            {
                return;
            }

            // The rotation line passes through the lower adaptive point along the unit axis.
            var rotationAxis = Line.CreateBound(axisOrigin, axisOrigin + axisDirection);
            locationPoint.Rotate(rotationAxis, angle);
        }

        private static XYZ ResolvePrimarySourceDirection(XYZ sourceX, XYZ sourceY)
        {
            if (sourceX is null && sourceY is null)
            {
                return XYZ.BasisX;
            }

            if (sourceX is null)
            {
                return sourceY;
            }

            if (sourceY is null)
            {
                return sourceX;
            }

            return PreferBasisYForVerticalPartitionOrientation ? sourceY : sourceX;
        }

        /// <summary>
        /// AngleTo returns an unsigned angle in [0, π]; the sign comes from the cross product
        /// measured along the plane normal. Example: from X to Y with normal Z, the cross product
        /// is Z, so the result is +π/2; with normal −Z it is −π/2. When the sine is near zero,
        /// antiparallel vectors give π and parallel ones give 0.
        /// </summary>
        private static double GetSignedAngleOnPlane(XYZ from, XYZ to, XYZ planeNormal, double tolerance = 1e-9)
        {
            var angle = from.AngleTo(to);
            var cross = from.CrossProduct(to);
            var signedSine = cross.DotProduct(planeNormal);

            if (Math.Abs(signedSine) < tolerance)
            {
                return from.DotProduct(to) < 0 ? Math.PI : 0.0;
            }

            return signedSine > 0 ? angle : -angle;
        }
    }
}
