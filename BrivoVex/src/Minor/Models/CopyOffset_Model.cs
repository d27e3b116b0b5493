/*
 * Copies the selected cable tray elements up or down by a millimetre offset, one or more times,
 * inside one transaction. Each copy is then reshaped so its vertical segments move sideways by the
 * same distance. ExecuteCopyOffset reads the current selection, so picking through
 * TryPickSupportedElements or a pre-selection has to come first. After each copy,
 * ApplyVerticalNodeAdjustment turns curve endpoints into NodeId grid keys and groups the endpoints
 * of vertical segments into components, linked through those segments, fittings and direct
 * connector links. It then picks a horizontal axis and sign for each component and moves the
 * endpoints. Rigid pipe or duct segments that would be skewed are instead slid along their own
 * axis and cut from rigid neighbours, and the gaps are rebuilt with an extra segment and two
 * elbows in sub-transactions.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.Minor.Models
{
    /// <summary>
    /// Keeps no per-run state beyond the document handles, so each public call reads the live
    /// selection and model again.
    /// </summary>
    public class CopyOffset_Model
    {
        /// <summary>
        /// Converts the user's millimetre offset to the feet used by the model, so 500 mm becomes
        /// about 1.6404 ft.
        /// </summary>
        private const double MmPerFoot = 304.8;
        /// <summary>
        /// Length under which a vector or offset counts as zero, both for input checks and for
        /// skipping endpoints that did not move.
        /// </summary>
        private const double VectorTolerance = 1e-9;
        /// <summary>
        /// Grid step in feet for NodeId keys, and the distance at which connectors count as the
        /// same point or shift vectors as equal.
        /// </summary>
        private const double NodeTolerance = 0.0001;
        /// <summary>
        /// Minimum absolute Z of a unit direction for a segment to count as vertical, which is
        /// roughly within 14 degrees of the Z axis.
        /// </summary>
        private const double ParallelThreshold = 0.97;
        /// <summary>
        /// Dot products with the component axis below this size count as crosswise, and sense
        /// differences below it count as a tie.
        /// </summary>
        private const double SenseThreshold = 0.1;

        private readonly Autodesk.Revit.DB.Document _document;
        private readonly UIDocument _uidocument;

        /// <summary>
        /// All three arguments must be non-null or an ArgumentNullException is raised before the
        /// model is usable.
        /// </summary>
        public CopyOffset_Model(Autodesk.Revit.DB.Document document, UIDocument uidocument, UIApplication uiapplication)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _uidocument = uidocument ?? throw new ArgumentNullException(nameof(uidocument));

            if (uiapplication == null)
            {
                throw new ArgumentNullException(nameof(uiapplication));
            }
        }

        /// <summary>
        /// Returns true only when at least one element was picked and has been made the active
        /// selection, which ExecuteCopyOffset then reads.
        /// </summary>
        public bool TryPickSupportedElements(out string message)
        {
            message = string.Empty;
            try
            {
                // The filter limits picking to whole elements of the supported categories, so only
                // cable trays and cable tray fittings can be chosen.
                IList<Reference> references = _uidocument.Selection.PickObjects(
                    ObjectType.Element,
                    new SupportedSelectionFilter(),
                    "Выберите элементы для копирования с отступом.");

                // Distinct removes repeats from the picked references before they become the
                // selection.
                List<ElementId> selectedIds = references
                    .Select(r => r.ElementId)
                    .Distinct()
                    .ToList();

                if (selectedIds.Count == 0)
                {
                    message = "Не выбрано ни одного элемента.";
                    return false;
                }

                // Replaces the UI selection so the later copy step works on exactly these ids.
                _uidocument.Selection.SetElementIds(selectedIds);
                return true;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Пользователь нажал Esc во время pick — не ошибка, команда тихо завершается.
                return false;
            }
            catch (Exception ex)
            {
                message = "Ошибка выбора элементов: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Counts supported elements in the current selection, ignoring anything else the user
        /// pre-selected.
        /// </summary>
        public int GetSupportedSelectedElementCount()
        {
            return _uidocument.Selection.GetElementIds().Count(id => IsSupportedElement(_document.GetElement(id)));
        }

        /// <summary>
        /// Returns a failed result, never an exception, for empty selection, zero offset, a copy
        /// count outside 1 to 15, a cancel or any other error. The message on success reports
        /// totals over all copies.
        /// </summary>
        public CopyOffsetResult ExecuteCopyOffset(double offsetMm, CopyOffsetDirection direction, int copyCount = 1)
        {
            try
            {
                (List<ElementId> selectedIds, List<MEPCurve> selectedCurves) = CollectSelectionContext();
                if (selectedIds.Count == 0)
                {
                    return CopyOffsetResult.Fail("Элементы не выбраны. Используйте предвыбор до запуска команды.");
                }

                // Only an offset that is near zero is rejected. A negative offset flips the
                // translation, and BuildNodeShiftMapFromCurves then returns an empty shift map for
                // it, so no node adjustment happens.
                if (Math.Abs(offsetMm) < VectorTolerance)
                {
                    return CopyOffsetResult.Fail("Смещение не может быть 0.");
                }

                if (copyCount < 1 || copyCount > 15)
                {
                    return CopyOffsetResult.Fail("Количество копий должно быть от 1 до 15.");
                }

                // The sign of offsetMm is kept here, so the translation is this value times plus
                // or minus Z.
                double verticalOffsetFeet = offsetMm / MmPerFoot;
                // Up gives +Z times the offset and Down gives -Z times it; for 300 mm Down that is
                // (0, 0, -0.9843) ft.
                XYZ translation = direction == CopyOffsetDirection.Up
                    ? XYZ.BasisZ * verticalOffsetFeet
                    : (-XYZ.BasisZ) * verticalOffsetFeet;
                int copiedCount = 0;
                int adjustedNetworks = 0;
                int totalAutoRoutedGaps = 0;

                // Мы начинаем копировать со списка выделенных элементов, но если делаем 2 копии,
                // вторую копию нужно делать не из оригинала, а из первой копии, чтобы цепочка не рвалась.
                List<ElementId> copyingSource = selectedIds;

                // All copies and adjustments share this single transaction. If an exception leaves
                // the block before Commit, disposing the transaction undoes everything.
                using (Transaction tx = new Transaction(_document, "CopyOffset"))
                {
                    tx.Start();

                    for (int i = 0; i < copyCount; i++)
                    {
                        // Each pass copies the previous pass's result by the same translation.
                        // With three copies of 500 mm, the copies land at 500, 1000 and 1500 mm
                        // from the originals.
                        ICollection<ElementId> currentCopied = ElementTransformUtils.CopyElements(_document, copyingSource, translation);
                        copiedCount += currentCopied.Count;

                        // A network is counted once per pass in which at least one copied curve
                        // actually changed position.
                        if (ApplyVerticalNodeAdjustment(currentCopied, direction, verticalOffsetFeet, out int autoRoutedGaps))
                        {
                            adjustedNetworks++;
                            totalAutoRoutedGaps += autoRoutedGaps;
                        }

                        // Но нужно сделать Regenerate перед вычислением точек оригиналов в следующей копии
                        _document.Regenerate();

                        // Следующая копия делается из текущей копии
                        copyingSource = currentCopied.ToList();
                    }
                    tx.Commit();
                }

                string adjustmentMessage = adjustedNetworks > 0
                    ? $" Скорректировано сетей: {adjustedNetworks}."
                    : string.Empty;
                
                string autoRoutingMessage = totalAutoRoutedGaps > 0
                    ? $" Авто-построено уток: {totalAutoRoutedGaps}."
                    : string.Empty;

                string directionText = direction == CopyOffsetDirection.Up ? "вверх" : "вниз";

                // The reported offset is the absolute millimetre value, and the direction text
                // comes from the enum, not from the offset sign.
                return CopyOffsetResult.Success(
                    $"Скопировано элементов: {copiedCount}. Копий: {copyCount}. Смещение: {Math.Abs(offsetMm):0.##} мм, направление: {directionText}.{adjustmentMessage}{autoRoutingMessage}");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return CopyOffsetResult.Fail("Операция отменена.");
            }
            catch (Exception ex)
            {
                return CopyOffsetResult.Fail("Ошибка копирования с отступом: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the supported selected ids plus the curves to treat as the route. When only
        /// fittings were selected, those curves are the ones connected to the fittings.
        /// </summary>
        private (List<ElementId> selectedIds, List<MEPCurve> selectedCurves) CollectSelectionContext()
        {
            // Elements outside the supported categories are dropped here, so a mixed pre-selection
            // copies only cable trays and their fittings.
            List<ElementId> selectedIds = _uidocument.Selection.GetElementIds()
                .Where(id => IsSupportedElement(_document.GetElement(id)))
                .Distinct()
                .ToList();

            List<MEPCurve> selectedCurves = new List<MEPCurve>();
            List<FamilyInstance> selectedFittings = new List<FamilyInstance>();

            HashSet<ElementId> seenCurveIds = new HashSet<ElementId>();
            foreach (ElementId id in selectedIds)
            {
                Element element = _document.GetElement(id);
                // Curves and connector-bearing fittings are sorted apart; other supported elements
                // remain in selectedIds but join neither list.
                if (element is MEPCurve curve && seenCurveIds.Add(curve.Id))
                {
                    selectedCurves.Add(curve);
                }
                else if (element is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
                {
                    selectedFittings.Add(fi);
                }
            }

            // The curves reached this way come from connector references, so they can be curves
            // the user never selected.
            if (selectedCurves.Count == 0)
            {
                // Выбрали только фитинги!
                foreach (FamilyInstance fitting in selectedFittings)
                {
                    // Each connector's AllRefs lists the elements joined to it, and the hash set
                    // keeps a curve reached from two fittings from being added twice.
                    foreach (Connector connector in fitting.MEPModel.ConnectorManager.Connectors)
                    {
                        foreach (Connector reference in connector.AllRefs)
                        {
                            if (reference.Owner is MEPCurve curve && seenCurveIds.Add(curve.Id))
                            {
                                selectedCurves.Add(curve);
                            }
                        }
                    }
                }
            }

            return (selectedIds, selectedCurves);
        }

        /// <summary>
        /// Works only on the elements produced by one copy pass. Returns true when any copied curve
        /// moved, and reports how many rigid gaps were rebuilt.
        /// </summary>
        private bool ApplyVerticalNodeAdjustment(ICollection<ElementId> copiedIds, CopyOffsetDirection direction, double offsetFeet, out int autoRoutedGaps)
        {
            autoRoutedGaps = 0;
            // Only line-based curves take part; arcs or curves without a LocationCurve are ignored
            // throughout the adjustment.
            List<MEPCurve> copiedCurves = copiedIds
                .Select(id => _document.GetElement(id))
                .OfType<MEPCurve>()
                .Where(curve => TryGetLineEndpoints(curve, out _, out _))
                .ToList();

            if (copiedCurves.Count == 0)
            {
                return false;
            }

            // Получаем скопированные фитинги
            List<FamilyInstance> copiedFittings = copiedIds
                .Select(id => _document.GetElement(id))
                .OfType<FamilyInstance>()
                .Where(fitting => fitting.MEPModel?.ConnectorManager != null)
                .ToList();

            // The shift map is built from the copied positions before any curve is moved, so every
            // lookup in the next step uses pre-move coordinates.
            Dictionary<NodeId, XYZ> nodeShiftMap = BuildNodeShiftMapFromCurves(copiedCurves, direction, offsetFeet, copiedFittings);

            if (nodeShiftMap.Count == 0)
            {
                return false;
            }

            // Curves are moved and any rigid links that had to be broken are collected for
            // rerouting.
            bool changed = ApplyNodeShiftMapToCurves(copiedCurves, nodeShiftMap, out List<GapInfo> gapsToRoute);

            // Regeneration must follow the endpoint edits so connector origins read by the dog-leg
            // builder reflect the moved curves.
            if (gapsToRoute.Count > 0)
            {
                // Фиксим координаты линий перед созданием Dog-Leg, чтобы не было дублей
                _document.Regenerate();
                autoRoutedGaps = TryAutoRouteRigidGaps(gapsToRoute);
            }

            return changed;
        }

        /// <summary>
        /// Moves each curve's endpoints by the shift stored under that endpoint's NodeId, or by
        /// zero when none is stored. A curve whose ends would not move, or would collapse to one
        /// point, is left unchanged.
        /// </summary>
        private bool ApplyNodeShiftMapToCurves(
            IReadOnlyList<MEPCurve> curves,
            IReadOnlyDictionary<NodeId, XYZ> nodeShiftMap,
            out List<GapInfo> gapsToRoute)
        {
            bool changed = false;
            gapsToRoute = new List<GapInfo>();

            foreach (MEPCurve curve in curves)
            {
                if (curve.Location is not LocationCurve locationCurve ||
                    locationCurve.Curve is not Line originalLine)
                {
                    continue;
                }

                XYZ p0 = originalLine.GetEndPoint(0);
                XYZ p1 = originalLine.GetEndPoint(1);

                // Endpoints are matched to the map by their quantized key, so an endpoint within
                // the same 0.0001 ft cell as a map node picks up that node's shift.
                XYZ shift0 = nodeShiftMap.TryGetValue(NodeId.FromPoint(p0), out XYZ s0) ? s0 : XYZ.Zero;
                XYZ shift1 = nodeShiftMap.TryGetValue(NodeId.FromPoint(p1), out XYZ s1) ? s1 : XYZ.Zero;

                bool isRigid = IsRigidElement(curve);
                bool isSkew = !IsVerticalVector(p1 - p0);

                // A rigid segment that is not vertical cannot bend, so its end shifts are limited
                // to movement along its own direction before the line is rebuilt.
                if (isRigid && isSkew)
                {
                    XYZ origDir = (p1 - p0).Normalize();
                    shift0 = ProcessRigidSkew(curve, 0, shift0, origDir, gapsToRoute);
                    shift1 = ProcessRigidSkew(curve, 1, shift1, origDir, gapsToRoute);
                }

                XYZ newP0 = p0 + shift0;
                XYZ newP1 = p1 + shift1;

                // Skipping unchanged curves avoids needless writes to the location and keeps them
                // out of the changed flag.
                if ((newP0 - p0).GetLength() < VectorTolerance && (newP1 - p1).GetLength() < VectorTolerance)
                {
                    continue;
                }

                // Both ends moving onto the same point would make Line.CreateBound fail, so such a
                // curve is left as it was.
                if ((newP0 - newP1).GetLength() < VectorTolerance)
                {
                    continue;
                }

                // Replacing the location line moves the element; connected elements are not moved
                // here, and broken rigid links are handled later.
                locationCurve.Curve = Line.CreateBound(newP0, newP1);
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Keeps only the component of the shift along the segment. When a crosswise part is
        /// dropped, the joint at that end is broken from a rigid neighbour. For a segment along X
        /// and a shift of (0.5, 0.3, 0), the result is (0.5, 0, 0) and the 0.3 ft crosswise part
        /// triggers the disconnect.
        /// </summary>
        private XYZ ProcessRigidSkew(
            MEPCurve curve,
            int endpointIndex,
            XYZ shift,
            XYZ curveDir,
            List<GapInfo> gapsToRoute)
        {
            if (shift.GetLength() < VectorTolerance)
            {
                return shift;
            }

            // curveDir is unit length, so this is the orthogonal projection of the shift onto the
            // segment's line.
            XYZ projection = curveDir * shift.DotProduct(curveDir);
            if ((shift - projection).GetLength() > VectorTolerance)
            {
                Connector conn = GetConnectorAt(curve, endpointIndex);
                if (conn != null)
                {
                    Connector linkedConn = GetLinkedConnector(conn);
                    // Only joints to rigid elements are cut and recorded; links to any other owner
                    // are left connected even though the end slides.
                    if (linkedConn != null && IsRigidElement(linkedConn.Owner))
                    {
                        // Разрываем!
                        conn.DisconnectFrom(linkedConn);
                        gapsToRoute.Add(new GapInfo(conn, linkedConn, curve.Id));
                    }
                }
                // The projected shift is returned whether or not a connector was found or cut.
                return projection;
            }

            return shift;
        }

        /// <summary>
        /// Tries each recorded gap in its own sub-transaction, so a failed dog-leg is undone
        /// without touching the other gaps or the outer transaction. Returns the number of gaps
        /// that were built.
        /// </summary>
        private int TryAutoRouteRigidGaps(List<GapInfo> gaps)
        {
            int routed = 0;
            foreach (GapInfo gap in gaps)
            {
                // Connectors can stop being valid after regeneration, and such gaps are skipped
                // without counting.
                if (!gap.PipeConnector.IsValidObject || !gap.FittingConnector.IsValidObject)
                {
                    continue;
                }

                // The using declaration disposes the sub-transaction at the end of each loop pass
                // after it has been committed or rolled back.
                using var subTx = new SubTransaction(_document);
                subTx.Start();
                try
                {
                    if (TryBuildDogLeg(gap))
                    {
                        subTx.Commit();
                        routed++;
                    }
                    else
                    {
                        subTx.RollBack();
                    }
                }
                catch
                {
                    subTx.RollBack();
                }
            }
            return routed;
        }

        /// <summary>
        /// Rejoins a cut joint directly when the two connector origins already coincide. Otherwise
        /// it adds a new pipe or duct between the two origins and joins each end with an elbow.
        /// Returns false for curves that are neither pipe nor duct, so the caller rolls back.
        /// </summary>
        private bool TryBuildDogLeg(GapInfo gap)
        {
            Element pipeElem = _document.GetElement(gap.PipeId);
            if (pipeElem == null)
            {
                return false;
            }
            
            XYZ pPos = gap.PipeConnector.Origin;
            XYZ fPos = gap.FittingConnector.Origin;

            // Within NodeTolerance the ends are treated as touching, so a plain reconnect is
            // enough and no new segment is made.
            if ((pPos - fPos).GetLength() < NodeTolerance)
            {
                gap.PipeConnector.ConnectTo(gap.FittingConnector);
                return true;
            }

            ElementId utaElemId = ElementId.InvalidElementId;

            // Создаем промежуточную уту
            if (pipeElem is Pipe sourcePipe)
            {
                // The new pipe takes its system type from the source's MEP system, or else from
                // the system type parameter, together with the source pipe type, level and
                // diameter.
                Pipe utaPipe = Pipe.Create(_document, sourcePipe.MEPSystem?.GetTypeId() ?? sourcePipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId(), sourcePipe.PipeType.Id, sourcePipe.ReferenceLevel.Id, pPos, fPos);
                utaPipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(sourcePipe.Diameter);
                utaElemId = utaPipe.Id;
            }
            else if (pipeElem is Duct sourceDuct)
            {
                // The new duct takes its system type, duct type and level from the source duct;
                // size values are copied below only where the source parameter exists and has a
                // value.
                Duct utaDuct = Duct.Create(_document, sourceDuct.MEPSystem?.GetTypeId() ?? sourceDuct.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM)?.AsElementId(), sourceDuct.DuctType.Id, sourceDuct.ReferenceLevel.Id, pPos, fPos);
                
                // Копируем высоту и ширину
                Parameter srcW = sourceDuct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                Parameter srcH = sourceDuct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                Parameter srcDia = sourceDuct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);

                if (srcW != null && srcW.HasValue) utaDuct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(srcW.AsDouble());
                if (srcH != null && srcH.HasValue) utaDuct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(srcH.AsDouble());
                if (srcDia != null && srcDia.HasValue) utaDuct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(srcDia.AsDouble());

                utaElemId = utaDuct.Id;
            }

            // Reached when the recorded element is neither a Pipe nor a Duct, so no segment was
            // created.
            if (utaElemId == ElementId.InvalidElementId)
            {
                return false;
            }

            MEPCurve uta = _document.GetElement(utaElemId) as MEPCurve;
            
            Connector utaConn1 = GetConnectorAt(uta, 0);
            Connector utaConn2 = GetConnectorAt(uta, 1);

            // Determine which UTA connector is closer to Piped connector
            if ((utaConn2.Origin - pPos).GetLength() < (utaConn1.Origin - pPos).GetLength())
            {
                // After the swap, utaConn1 is the end nearer the moved curve's connector and
                // utaConn2 the end nearer the rigid neighbour, matching the two elbow calls below.
                Connector tmp = utaConn1; utaConn1 = utaConn2; utaConn2 = tmp;
            }

            // Соединяем: Родная труба -> UTA.Conn1
            _document.Create.NewElbowFitting(gap.PipeConnector, utaConn1);

            // Соединяем: UTA.Conn2 -> Фитинг
            _document.Create.NewElbowFitting(utaConn2, gap.FittingConnector);

            return true;
        }

        /// <summary>
        /// Produces one horizontal shift per quantized node of the vertical segments and carries
        /// those shifts to nodes joined through fittings or direct connector links. An empty map
        /// means nothing should move. The map comes back empty for no curves, a non-positive
        /// offset, or no vertical segments.
        /// </summary>
        private static Dictionary<NodeId, XYZ> BuildNodeShiftMapFromCurves(IReadOnlyList<MEPCurve> curves, CopyOffsetDirection direction, double offsetFeet, IReadOnlyList<FamilyInstance> fittings = null)
        {
            Dictionary<NodeId, XYZ> nodeShiftMap = new Dictionary<NodeId, XYZ>();
            // Because offsetFeet keeps the sign of the user's offset, a negative value returns
            // here with an empty map.
            if (curves.Count == 0 || offsetFeet < VectorTolerance)
            {
                return nodeShiftMap;
            }

            List<CurveInfo> curveInfos = new List<CurveInfo>();
            foreach (MEPCurve curve in curves)
            {
                if (!TryGetLineEndpoints(curve, out XYZ p0, out XYZ p1))
                {
                    continue;
                }

                // Each CurveInfo stores the endpoints once, together with their grid keys,
                // vertical flag and rigid flag, for the graph steps that follow.
                curveInfos.Add(new CurveInfo(p0, p1, IsVerticalVector(p1 - p0), IsRigidElement(curve)));
            }

            if (curveInfos.Count == 0)
            {
                return nodeShiftMap;
            }

            // nodeToEndpoints lists every curve end at a node, and nodePoints keeps the first real
            // point seen for each node key.
            BuildNodeTopology(curveInfos, out Dictionary<NodeId, List<EndpointRef>> nodeToEndpoints, out Dictionary<NodeId, XYZ> nodePoints);

            // 1. Строим граф связей через фитинги
            Dictionary<NodeId, HashSet<NodeId>> fittingGraphLinks = BuildFittingNodeLinks(fittings);

            // 2. Строим граф связей через коннекторы самих труб (надежно для сдвоенных труб!)
            Dictionary<NodeId, HashSet<NodeId>> directGraphLinks = BuildCurveConnectorNodeLinks(curves);

            // 3. Объединяем их!
            MergeNodeLinksInPlace(fittingGraphLinks, directGraphLinks);

            // The components are built from vertical segments only. After the merge,
            // fittingGraphLinks also holds direct curve-to-curve links, so both kinds can join
            // vertical nodes.
            Dictionary<NodeId, HashSet<NodeId>> nodeLinks = BuildVerticalNodeLinks(curveInfos, fittingGraphLinks);

            if (nodeLinks.Count == 0)
            {
                return nodeShiftMap;
            }

            // The fallback axis is the direction of the longest horizontal span, used when a
            // component's own nodes give no horizontal direction.
            bool hasFallbackAxis = TryGetFallbackHorizontalAxis(curveInfos, out XYZ fallbackAxis);
            // Every component axis is turned to point the same way as this axis, so separate
            // risers get consistent signs.
            XYZ stableForwardAxis = GetStableRouteForwardAxis(curves);
            int shiftSign = direction == CopyOffsetDirection.Up ? 1 : -1;

            // Each component is a set of nodes joined by vertical segments or shared fittings, and
            // all of its nodes get one shift.
            List<List<NodeId>> components = BuildConnectedNodeComponents(nodeLinks);
            foreach (List<NodeId> componentNodes in components)
            {
                List<XYZ> collectedDirections = new List<XYZ>();
                foreach (NodeId nodeKey in componentNodes)
                {
                    collectedDirections.AddRange(CollectDirectionsAtNode(nodeKey, nodeToEndpoints, fittingGraphLinks));
                }

                // A component with horizontal runs at or next to its nodes takes their averaged
                // direction; otherwise it uses the fallback axis, then the stable axis.
                XYZ componentAxis = collectedDirections.Count > 0 && TryBuildAlignedAxis(collectedDirections, out XYZ aligned)
                    ? aligned
                    : (hasFallbackAxis ? fallbackAxis : stableForwardAxis);

                // A negative dot product means the axis points against the route's forward axis,
                // so it is reversed.
                if (componentAxis.DotProduct(stableForwardAxis) < 0.0)
                {
                    componentAxis = -componentAxis;
                }

                // The sign comes from which way horizontal runs leave the top and bottom of the
                // component along the axis.
                int suggestedSign = ResolveVerticalComponentSign(componentNodes, nodePoints, nodeToEndpoints, fittingGraphLinks, componentAxis);
                // The shift length equals the vertical offset. For Up with a sign of 1 and an
                // offset of 1.64 ft, the shift is -1.64 ft along the axis; Down or a sign of -1
                // reverses it.
                XYZ componentShift = componentAxis * (-shiftSign * suggestedSign * offsetFeet);

                foreach (NodeId nodeKey in componentNodes)
                {
                    nodeShiftMap[nodeKey] = componentShift;
                }
            }

            if (nodeShiftMap.Count > 0)
            {
                // Spreads the shifts to fitting and connector neighbours that no component
                // covered, such as the far ends of elbows.
                PropagateNodeShiftViaFittings(nodeShiftMap, fittingGraphLinks);
            }

            return nodeShiftMap;
        }

        /// <summary>
        /// Groups curve ends by grid key, so two ends that quantize to the same key count as one
        /// joint.
        /// </summary>
        private static void BuildNodeTopology(
            IReadOnlyList<CurveInfo> curveInfos,
            out Dictionary<NodeId, List<EndpointRef>> nodeToEndpoints,
            out Dictionary<NodeId, XYZ> nodePoints)
        {
            nodeToEndpoints = new Dictionary<NodeId, List<EndpointRef>>();
            nodePoints = new Dictionary<NodeId, XYZ>();

            foreach (CurveInfo info in curveInfos)
            {
                AddEndpoint(nodeToEndpoints, info.Key0, new EndpointRef(info, 0));
                AddEndpoint(nodeToEndpoints, info.Key1, new EndpointRef(info, 1));

                // The first point seen for a key is kept; later points with the same key differ by
                // at most the rounding of one grid step.
                if (!nodePoints.ContainsKey(info.Key0))
                {
                    nodePoints[info.Key0] = info.P0;
                }

                if (!nodePoints.ContainsKey(info.Key1))
                {
                    nodePoints[info.Key1] = info.P1;
                }
            }
        }

        /// <summary>
        /// Links every pair of distinct connector nodes of each fitting both ways. An elbow
        /// therefore ties its two ends and a tee ties all three.
        /// </summary>
        private static Dictionary<NodeId, HashSet<NodeId>> BuildFittingNodeLinks(IReadOnlyList<FamilyInstance> fittings)
        {
            Dictionary<NodeId, HashSet<NodeId>> links = new Dictionary<NodeId, HashSet<NodeId>>();
            if (fittings == null)
            {
                return links;
            }

            foreach (FamilyInstance fitting in fittings)
            {
                if (fitting.MEPModel?.ConnectorManager == null)
                {
                    continue;
                }

                // Distinct merges connectors that quantize to the same key, so such a fitting adds
                // no link to itself.
                List<NodeId> fittingNodes = fitting.MEPModel.ConnectorManager.Connectors
                    .Cast<Connector>()
                    .Select(c => NodeId.FromPoint(c.Origin))
                    .Distinct()
                    .ToList();

                // For n distinct nodes this adds n(n-1)/2 pairs in both directions, for example
                // three links each way for a tee.
                for (int i = 0; i < fittingNodes.Count - 1; i++)
                {
                    for (int j = i + 1; j < fittingNodes.Count; j++)
                    {
                        AddNodeLink(links, fittingNodes[i], fittingNodes[j]);
                        AddNodeLink(links, fittingNodes[j], fittingNodes[i]);
                    }
                }
            }

            return links;
        }

        /// <summary>
        /// Links connector nodes of curves that are joined to each other directly, with no fitting
        /// between them. Only curves within the given list count.
        /// </summary>
        private static Dictionary<NodeId, HashSet<NodeId>> BuildCurveConnectorNodeLinks(IReadOnlyList<MEPCurve> curves)
        {
            Dictionary<NodeId, HashSet<NodeId>> links = new Dictionary<NodeId, HashSet<NodeId>>();
            if (curves == null || curves.Count == 0)
            {
                return links;
            }

            // Restricting links to this set keeps neighbours outside the current copy out of the
            // graph.
            HashSet<ElementId> curveIds = new HashSet<ElementId>(curves.Select(c => c.Id));

            foreach (MEPCurve curve in curves)
            {
                if (curve?.ConnectorManager == null)
                {
                    continue;
                }

                foreach (Connector connector in curve.ConnectorManager.Connectors)
                {
                    // Logical connectors carry no physical joint, so they are skipped on both
                    // sides.
                    if (connector == null || connector.ConnectorType == ConnectorType.Logical)
                    {
                        continue;
                    }

                    NodeId curveNodeId = NodeId.FromPoint(connector.Origin);

                    foreach (Connector refConnector in connector.AllRefs)
                    {
                        if (refConnector == null || refConnector.ConnectorType == ConnectorType.Logical)
                        {
                            continue;
                        }

                        // References back to the curve itself are skipped so a curve does not link
                        // to its own connector.
                        if (refConnector.Owner == null || refConnector.Owner.Id == curve.Id)
                        {
                            continue;
                        }

                        // The other end's own origin is used, so two butted curves link their two
                        // keys even when rounding puts them in different cells.
                        if (refConnector.Owner is MEPCurve otherCurve && curveIds.Contains(otherCurve.Id))
                        {
                            NodeId otherNodeId = NodeId.FromPoint(refConnector.Origin);
                            AddNodeLink(links, curveNodeId, otherNodeId);
                            AddNodeLink(links, otherNodeId, curveNodeId);
                        }
                    }
                }
            }

            return links;
        }

        /// <summary>
        /// Adds every link from source into target. Links already in target stay, and the hash sets
        /// drop duplicates.
        /// </summary>
        private static void MergeNodeLinksInPlace(
            IDictionary<NodeId, HashSet<NodeId>> target,
            IReadOnlyDictionary<NodeId, HashSet<NodeId>> source)
        {
            if (target == null || source == null)
            {
                return;
            }

            foreach (var pair in source)
            {
                foreach (NodeId neighbor in pair.Value)
                {
                    AddNodeLink(target, pair.Key, neighbor);
                }
            }
        }

        /// <summary>
        /// Builds the graph that defines components: both ends of each vertical segment, plus any
        /// fitting or direct link whose two ends are both vertical-segment nodes.
        /// </summary>
        private static Dictionary<NodeId, HashSet<NodeId>> BuildVerticalNodeLinks(
            IReadOnlyList<CurveInfo> curveInfos,
            IReadOnlyDictionary<NodeId, HashSet<NodeId>> fittingLinks)
        {
            Dictionary<NodeId, HashSet<NodeId>> nodeLinks = new Dictionary<NodeId, HashSet<NodeId>>();
            HashSet<NodeId> verticalNodes = new HashSet<NodeId>();

            foreach (CurveInfo info in curveInfos)
            {
                if (!info.IsVertical)
                {
                    continue;
                }

                verticalNodes.Add(info.Key0);
                verticalNodes.Add(info.Key1);
                AddNodeLink(nodeLinks, info.Key0, info.Key1);
                AddNodeLink(nodeLinks, info.Key1, info.Key0);
            }

            // Links touching a node that is not on a vertical segment are left out here; those
            // nodes receive shifts only through later propagation.
            foreach (KeyValuePair<NodeId, HashSet<NodeId>> pair in fittingLinks)
            {
                if (!verticalNodes.Contains(pair.Key))
                {
                    continue;
                }

                foreach (NodeId neighbor in pair.Value)
                {
                    if (!verticalNodes.Contains(neighbor))
                    {
                        continue;
                    }

                    AddNodeLink(nodeLinks, pair.Key, neighbor);
                }
            }

            return nodeLinks;
        }

        /// <summary>
        /// Creates the list for a key on first use and then appends, so a node shared by several
        /// curve ends collects all of them.
        /// </summary>
        private static void AddEndpoint(IDictionary<NodeId, List<EndpointRef>> dict, NodeId key, EndpointRef endpoint)
        {
            if (!dict.TryGetValue(key, out List<EndpointRef> list))
            {
                list = new List<EndpointRef>();
                dict[key] = list;
            }

            list.Add(endpoint);
        }

        /// <summary>
        /// Adds one directed edge; callers add the reverse edge themselves when the link must work
        /// both ways.
        /// </summary>
        private static void AddNodeLink(IDictionary<NodeId, HashSet<NodeId>> links, NodeId from, NodeId to)
        {
            if (!links.TryGetValue(from, out HashSet<NodeId> targets))
            {
                targets = new HashSet<NodeId>();
                links[from] = targets;
            }

            targets.Add(to);
        }

        /// <summary>
        /// Breadth-first search over the link graph that returns each connected set of nodes once.
        /// Nodes reachable only as neighbours are still included, and the order follows the
        /// dictionary's key order.
        /// </summary>
        private static List<List<NodeId>> BuildConnectedNodeComponents(IReadOnlyDictionary<NodeId, HashSet<NodeId>> links)
        {
            List<List<NodeId>> components = new List<List<NodeId>>();
            HashSet<NodeId> visited = new HashSet<NodeId>();

            // A start node that some earlier search already reached is skipped, so no node appears
            // in two components.
            foreach (NodeId start in links.Keys)
            {
                if (!visited.Add(start))
                {
                    continue;
                }

                Queue<NodeId> queue = new Queue<NodeId>();
                List<NodeId> component = new List<NodeId>();
                queue.Enqueue(start);

                while (queue.Count > 0)
                {
                    NodeId current = queue.Dequeue();
                    component.Add(current);

                    if (!links.TryGetValue(current, out HashSet<NodeId> neighbors))
                    {
                        continue;
                    }

                    foreach (NodeId next in neighbors)
                    {
                        // Nodes are marked visited when queued rather than when dequeued, so each
                        // enters the queue at most once.
                        if (visited.Add(next))
                        {
                            queue.Enqueue(next);
                        }
                    }
                }

                components.Add(component);
            }

            return components;
        }

        /// <summary>
        /// Breadth-first spread of shifts along fitting and connector links. An unshifted neighbour
        /// copies the shift, and a neighbour with a similar shift is averaged toward it. A
        /// neighbour whose shift points the opposite way keeps its own.
        /// </summary>
        private static void PropagateNodeShiftViaFittings(IDictionary<NodeId, XYZ> shiftMap, IReadOnlyDictionary<NodeId, HashSet<NodeId>> fittingLinks)
        {
            // All nodes shifted so far start in the queue, so the spread runs outward from every
            // component at once.
            Queue<NodeId> queue = new Queue<NodeId>(shiftMap.Keys);
            while (queue.Count > 0)
            {
                NodeId current = queue.Dequeue();
                XYZ currentShift = shiftMap[current];

                if (!fittingLinks.TryGetValue(current, out HashSet<NodeId> linked))
                {
                    continue;
                }

                foreach (NodeId neighbor in linked)
                {
                    // First contact assigns the shift unchanged and queues the neighbour so the
                    // shift continues along the chain.
                    if (!shiftMap.TryGetValue(neighbor, out XYZ existing))
                    {
                        shiftMap[neighbor] = currentShift;
                        queue.Enqueue(neighbor);
                        continue;
                    }

                    // Shifts already within NodeTolerance count as equal, which stops the
                    // averaging from repeating forever.
                    if ((existing - currentShift).GetLength() <= NodeTolerance)
                    {
                        continue;
                    }

                    // Если векторы в разные стороны (скрутка) — оставляем как есть без усреднения,
                    // так как в Revit усреднение диагоналей приводит к геометрической ошибке.
                    // Связность будет восстановлена через TryBuildDogLeg.
                    if (existing.DotProduct(currentShift) <= 0.0)
                    {
                        continue;
                    }

                    // The average moves the neighbour half the distance toward the current shift.
                    // It is requeued only when that move exceeds NodeTolerance, so two shifts
                    // 0.0002 ft apart or less stop here.
                    XYZ averaged = (existing + currentShift) * 0.5;
                    if ((averaged - existing).GetLength() > NodeTolerance)
                    {
                        shiftMap[neighbor] = averaged;
                        queue.Enqueue(neighbor);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the planar direction of the longest curve as the forward axis. When no curve has
        /// horizontal length it falls back to +X.
        /// </summary>
        private static XYZ GetStableRouteForwardAxis(IReadOnlyList<MEPCurve> curves)
        {
            XYZ bestAxis = XYZ.BasisX;
            double bestLength = 0.0;

            foreach (MEPCurve curve in curves)
            {
                if (!TryGetLineEndpoints(curve, out XYZ p0, out XYZ p1))
                {
                    continue;
                }

                XYZ planar = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0.0);
                double length = planar.GetLength();
                // Using strict greater-than means the first of several equally long curves wins.
                if (length <= bestLength || length < VectorTolerance)
                {
                    continue;
                }

                bestLength = length;
                bestAxis = planar.Normalize();
            }

            // Planar here means the XY projection, so a curve running from (0,0,0) to (3,4,10)
            // contributes the axis (0.6, 0.8, 0).
            return bestLength > VectorTolerance
                ? NormalizePlanarAxisForDeterminism(bestAxis)
                : XYZ.BasisX;
        }

        /// <summary>
        /// Flips the axis so its larger component is positive, so a curve drawn in either direction
        /// gives the same axis. For example (-0.8, 0.6, 0) becomes (0.8, -0.6, 0).
        /// </summary>
        private static XYZ NormalizePlanarAxisForDeterminism(XYZ axis)
        {
            if (Math.Abs(axis.X) >= Math.Abs(axis.Y))
            {
                return axis.X < 0.0 ? -axis : axis;
            }

            return axis.Y < 0.0 ? -axis : axis;
        }

        /// <summary>
        /// Gathers horizontal unit directions leaving this node along its curves, and also leaving
        /// every node linked to it by a fitting. Through the elbow, a riser end then sees the run
        /// the elbow connects to.
        /// </summary>
        private static List<XYZ> CollectDirectionsAtNode(NodeId nodeKey, IReadOnlyDictionary<NodeId, List<EndpointRef>> nodeToEndpoints, IReadOnlyDictionary<NodeId, HashSet<NodeId>> fittingLinks)
        {
            List<XYZ> directions = new List<XYZ>();
            CollectDirectionsFromEndpoints(nodeKey, nodeToEndpoints, directions);

            if (fittingLinks.TryGetValue(nodeKey, out HashSet<NodeId> linkedNodes))
            {
                foreach (NodeId linkedNode in linkedNodes)
                {
                    CollectDirectionsFromEndpoints(linkedNode, nodeToEndpoints, directions);
                }
            }

            return directions;
        }

        /// <summary>
        /// Appends nothing for a node with no curve ends, which is normal for fitting-only nodes.
        /// </summary>
        private static void CollectDirectionsFromEndpoints(NodeId nodeKey, IReadOnlyDictionary<NodeId, List<EndpointRef>> nodeToEndpoints, ICollection<XYZ> output)
        {
            if (!nodeToEndpoints.TryGetValue(nodeKey, out List<EndpointRef> endpoints))
            {
                return;
            }

            foreach (EndpointRef endpoint in endpoints)
            {
                XYZ pointHere = endpoint.CurveInfo.GetPoint(endpoint.EndpointIndex);
                XYZ pointOther = endpoint.CurveInfo.GetOtherPoint(endpoint.EndpointIndex);

                // Only the XY part of the direction toward the curve's far end is used. A vertical
                // segment gives a near-zero vector here and is skipped.
                XYZ dir = new XYZ(pointOther.X - pointHere.X, pointOther.Y - pointHere.Y, 0.0);
                if (dir.GetLength() < VectorTolerance)
                {
                    continue;
                }

                output.Add(dir.Normalize());
            }
        }

        /// <summary>
        /// Returns +1 or -1 by comparing how the horizontal runs leave the lowest and highest nodes
        /// of the component along its axis. It returns +1 when no node gives a usable sense or all
        /// tests tie.
        /// </summary>
        private static int ResolveVerticalComponentSign(IReadOnlyList<NodeId> componentNodes, IReadOnlyDictionary<NodeId, XYZ> nodePoints, IReadOnlyDictionary<NodeId, List<EndpointRef>> nodeToEndpoints, IReadOnlyDictionary<NodeId, HashSet<NodeId>> fittingLinks, XYZ componentAxis)
        {
            List<double> zValues = new List<double>();
            List<double> senseSamples = new List<double>();

            double minZ = double.PositiveInfinity;
            double maxZ = double.NegativeInfinity;

            // Min and max Z are taken over every node with a known point, even if that node gives
            // no sense sample.
            foreach (NodeId nodeKey in componentNodes)
            {
                if (!nodePoints.TryGetValue(nodeKey, out XYZ point))
                {
                    continue;
                }

                if (point.Z < minZ)
                {
                    minZ = point.Z;
                }

                if (point.Z > maxZ)
                {
                    maxZ = point.Z;
                }

                // Nodes whose directions are all crosswise to the axis are left out of the
                // samples.
                if (!TryGetNodeAxisSense(nodeKey, nodeToEndpoints, fittingLinks, componentAxis, out double nodeSense))
                {
                    continue;
                }

                zValues.Add(point.Z);
                senseSamples.Add(nodeSense);
            }

            // Without any sample there is no evidence for either sign, so the default +1 is used.
            if (senseSamples.Count == 0)
            {
                return 1;
            }

            if (double.IsInfinity(minZ) || double.IsInfinity(maxZ))
            {
                return 1;
            }

            // Используем СРЕДНЕЕ по нижним и верхним узлам вместо отдельных значений,
            // чтобы случайная ориентация отдельных отводов усреднялась.
            double bottomSum = 0.0;
            // The counters track samples within 0.0002 ft of the lowest and highest Z. A component
            // whose nodes all share one Z counts each sample as both bottom and top.
            int bottomCount = 0;
            double topSum = 0.0;
            int topCount = 0;

            for (int i = 0; i < senseSamples.Count; i++)
            {
                // The 0.0002 ft band absorbs the rounding of stored points. A node outside both
                // bands adds nothing to either mean.
                if (Math.Abs(zValues[i] - minZ) <= 0.0002)
                {
                    bottomSum += senseSamples[i];
                    bottomCount++;
                }

                if (Math.Abs(zValues[i] - maxZ) <= 0.0002)
                {
                    topSum += senseSamples[i];
                    topCount++;
                }
            }

            // A side with no samples gets a zero mean, which the threshold checks below treat as
            // no evidence.
            double bottomMeanSense = bottomCount > 0 ? bottomSum / bottomCount : 0.0;
            double topMeanSense = topCount > 0 ? topSum / topCount : 0.0;

            // 1. Если есть вершина и низ
            if (bottomCount > 0 && topCount > 0 && Math.Abs(topMeanSense - bottomMeanSense) > SenseThreshold)
            {
                // Example: a bottom run leaving along +axis (mean 1) and a top run leaving along
                // -axis (mean -1) differ by 2, which is above the threshold, so the result is -1.
                return topMeanSense > bottomMeanSense ? 1 : -1;
            }

            // 2. Если ровный горизонтальный пучок
            if (bottomCount > 0 && Math.Abs(bottomMeanSense) > SenseThreshold)
            {
                // Used when top and bottom do not differ enough. A bottom run leaving along -axis
                // gives +1, and one leaving along +axis gives -1.
                return bottomMeanSense < 0.0 ? 1 : -1;
            }

            // 3. Запасной вариант для случаев, когда одиночный стояк прикручен к горизонтали
            if (topCount > 0 && Math.Abs(topMeanSense) > SenseThreshold)
            {
                // Used only when the bottom gives no clear mean. A top run leaving along +axis
                // gives +1.
                return topMeanSense > 0.0 ? 1 : -1;
            }

            // Every side fell under SenseThreshold, so the default sign is returned.
            return 1;
        }

        /// <summary>
        /// Averages the dot products of the node's horizontal directions with the axis, ignoring
        /// near-perpendicular ones. Returns false when nothing usable remains.
        /// </summary>
        private static bool TryGetNodeAxisSense(NodeId nodeKey, IReadOnlyDictionary<NodeId, List<EndpointRef>> nodeToEndpoints, IReadOnlyDictionary<NodeId, HashSet<NodeId>> fittingLinks, XYZ componentAxis, out double sense)
        {
            sense = 0.0;
            List<XYZ> directions = CollectDirectionsAtNode(nodeKey, nodeToEndpoints, fittingLinks);
            if (directions.Count == 0)
            {
                return false;
            }

            double sum = 0.0;
            int count = 0;
            foreach (XYZ dir in directions)
            {
                double dot = dir.DotProduct(componentAxis);
                // A branch at right angles to the axis has a dot product near zero and would pull
                // the mean toward zero without showing which way the run goes.
                if (Math.Abs(dot) < SenseThreshold) continue; // игнорируем поперечные направления
                sum += dot;
                count++;
            }

            if (count == 0) return false;

            // Example: directions with dots 0.95 and 0.05 with the axis keep only 0.95, so the
            // sense is 0.95.
            sense = sum / count;
            return true;
        }

        /// <summary>
        /// Averages direction lines while ignoring which way each one points. Each direction is
        /// flipped to agree with the first one before summing. For (1,0,0), (-1,0,0) and
        /// (0.9,0.1,0) the sum is (2.9, 0.1, 0), which normalizes to about (0.9994, 0.0345, 0).
        /// </summary>
        private static bool TryBuildAlignedAxis(IReadOnlyList<XYZ> directions, out XYZ axis)
        {
            axis = XYZ.Zero;
            if (directions.Count == 0)
            {
                return false;
            }

            XYZ basis = directions[0];
            XYZ sum = XYZ.Zero;

            foreach (XYZ candidate in directions)
            {
                // Without this flip, opposite runs through a node would cancel out and give no
                // axis.
                XYZ oriented = basis.DotProduct(candidate) < 0.0 ? -candidate : candidate;
                sum += oriented;
            }

            // A sum near zero can only come from cancellation after flipping, so the first
            // direction is used instead.
            if (sum.GetLength() < VectorTolerance)
            {
                sum = basis;
            }

            // The inputs already have zero Z, so this step mainly guards against a zero-length
            // result before normalizing.
            XYZ planar = new XYZ(sum.X, sum.Y, 0.0);
            if (planar.GetLength() < VectorTolerance)
            {
                return false;
            }

            axis = planar.Normalize();
            return true;
        }

        /// <summary>
        /// Returns the XY direction of the longest horizontal span among the curve infos. It does
        /// not fix the sign, because the caller turns the axis to match the stable forward axis
        /// afterwards.
        /// </summary>
        private static bool TryGetFallbackHorizontalAxis(IReadOnlyList<CurveInfo> curveInfos, out XYZ axis)
        {
            axis = XYZ.Zero;
            double longest = 0.0;

            foreach (CurveInfo info in curveInfos)
            {
                XYZ d = new XYZ(info.P1.X - info.P0.X, info.P1.Y - info.P0.Y, 0.0);
                double length = d.GetLength();
                if (length <= longest || length < VectorTolerance)
                {
                    continue;
                }

                axis = d.Normalize();
                longest = length;
            }

            return longest > VectorTolerance;
        }

        /// <summary>
        /// Finds the End or Curve connector lying at the given end of the curve's location line.
        /// Returns null when nothing lies within NodeTolerance of that end or the curve has no line
        /// location.
        /// </summary>
        private static Connector GetConnectorAt(MEPCurve curve, int endpointIndex)
        {
            if (curve?.ConnectorManager == null) return null;

            XYZ endPoint = ((curve.Location as LocationCurve)?.Curve)?.GetEndPoint(endpointIndex);
            if (endPoint == null) return null;

            foreach (Connector conn in curve.ConnectorManager.Connectors)
            {
                // Connectors of other types are ignored, so logical connectors can never be
                // returned.
                if (conn.ConnectorType == ConnectorType.End || conn.ConnectorType == ConnectorType.Curve)
                {
                    // Нужно убедиться что конкретный коннектор, а не общая нода кривой,
                    // совпадает с нужной точкой кривой.
                    if ((conn.Origin - endPoint).GetLength() < NodeTolerance)
                    {
                        return conn;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first connector joined to c that belongs to a different element and is not
        /// logical. It returns null when c is null or not connected.
        /// </summary>
        private static Connector GetLinkedConnector(Connector c)
        {
            if (c == null || !c.IsConnected) return null;
            foreach (Connector refConnector in c.AllRefs)
            {
                // AllRefs can list connectors on c's own element, and comparing owners skips them.
                if (refConnector.Owner.Id != c.Owner.Id && refConnector.ConnectorType != ConnectorType.Logical)
                {
                    return refConnector;
                }
            }
            return null;
        }

        /// <summary>
        /// Gives the two endpoints of a curve whose location is a straight line. Otherwise it
        /// returns false and sets both points to XYZ.Zero.
        /// </summary>
        private static bool TryGetLineEndpoints(MEPCurve curve, out XYZ p0, out XYZ p1)
        {
            p0 = p1 = XYZ.Zero;
            if (!(curve?.Location is LocationCurve locationCurve) || !(locationCurve.Curve is Line line))
            {
                return false;
            }

            p0 = line.GetEndPoint(0);
            p1 = line.GetEndPoint(1);
            return true;
        }

        /// <summary>
        /// Direction (0, 0.2, 1) normalizes to Z about 0.98 and counts as vertical, while (0, 0.3,
        /// 1) gives about 0.958 and does not. A zero-length vector is never vertical.
        /// </summary>
        private static bool IsVerticalVector(XYZ vector)
        {
            return vector.GetLength() >= VectorTolerance && Math.Abs(vector.Normalize().Z) >= ParallelThreshold;
        }


        /// <summary>
        /// Pipes, ducts and their fittings count as rigid. Cable trays and any other category do
        /// not.
        /// </summary>
        private static bool IsRigidElement(Element element)
        {
            BuiltInCategory? category = GetBuiltInCategory(element);
            return category == BuiltInCategory.OST_PipeCurves
                || category == BuiltInCategory.OST_PipeFitting
                || category == BuiltInCategory.OST_DuctCurves
                || category == BuiltInCategory.OST_DuctFitting;
        }

        /// <summary>
        /// Only cable trays and cable tray fittings can be picked, counted or copied.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> SupportedCategories = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting
        };

        /// <summary>
        /// Elements with no category fail this check.
        /// </summary>
        private static bool IsSupportedElement(Element element)
        {
            BuiltInCategory? category = GetBuiltInCategory(element);
            return category.HasValue && SupportedCategories.Contains(category.Value);
        }

        /// <summary>
        /// Returns null for a null element or one without a category. Otherwise it casts the
        /// category id to the enum, so a category that is not built in gives a value no check
        /// matches.
        /// </summary>
        private static BuiltInCategory? GetBuiltInCategory(Element element)
        {
            if (element?.Category == null)
            {
                return null;
            }

            return (BuiltInCategory)element.Category.Id.Value;
        }

        /// <summary>
        /// Restricts interactive picking to supported elements.
        /// </summary>
        private sealed class SupportedSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element element)
            {
                return IsSupportedElement(element);
            }

            /// <summary>
            /// Rejecting every reference means sub-element picks such as faces or edges are
            /// refused, so only whole elements are picked.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }

        /// <summary>
        /// Key for a point quantized to a 0.0001 ft grid, so endpoints that nearly coincide compare
        /// equal and can key dictionaries and sets.
        /// </summary>
        public readonly struct NodeId : IEquatable<NodeId>
        {
            public readonly long X;
            public readonly long Y;
            public readonly long Z;

            public NodeId(long x, long y, long z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public bool Equals(NodeId other)
            {
                return X == other.X && Y == other.Y && Z == other.Z;
            }

            public override bool Equals(object obj)
            {
                return obj is NodeId other && Equals(other);
            }

            /// <summary>
            /// Standard multiply-and-add hash over the three grid indices, with unchecked
            /// arithmetic so it wraps instead of overflowing.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;
                    hash = (hash * 23) + X.GetHashCode();
                    hash = (hash * 23) + Y.GetHashCode();
                    hash = (hash * 23) + Z.GetHashCode();
                    return hash;
                }
            }

            /// <summary>
            /// Each coordinate is divided by NodeTolerance and rounded, so X = 1.23456 ft becomes
            /// 12346. Points closer than one step can still get different keys when they fall on
            /// either side of a half-step boundary.
            /// </summary>
            public static NodeId FromPoint(XYZ point)
            {
                return new NodeId(
                    (long)Math.Round(point.X / NodeTolerance),
                    (long)Math.Round(point.Y / NodeTolerance),
                    (long)Math.Round(point.Z / NodeTolerance));
            }
        }

        /// <summary>
        /// Points at one end of a specific CurveInfo, with index 0 for P0 and 1 for P1, so
        /// direction code can find both the near and far points.
        /// </summary>
        public readonly struct EndpointRef
        {
            public readonly CurveInfo CurveInfo;
            public readonly int EndpointIndex;

            public EndpointRef(CurveInfo curveInfo, int endpointIndex)
            {
                CurveInfo = curveInfo;
                EndpointIndex = endpointIndex;
            }
        }

        /// <summary>
        /// Fixed copy of a curve's endpoints taken before any move, with grid keys computed once at
        /// construction so all graph steps agree on node identity.
        /// </summary>
        public sealed class CurveInfo
        {
            public CurveInfo(XYZ p0, XYZ p1, bool isVertical, bool isRigid)
            {
                P0 = p0;
                P1 = p1;
                Key0 = NodeId.FromPoint(p0);
                Key1 = NodeId.FromPoint(p1);
                IsVertical = isVertical;
                IsRigid = isRigid;
            }

            public XYZ P0 { get; }

            public XYZ P1 { get; }

            public NodeId Key0 { get; }

            public NodeId Key1 { get; }

            public bool IsVertical { get; }

            public bool IsRigid { get; }

            public XYZ GetPoint(int index)
            {
                return index == 0 ? P0 : P1;
            }

            public XYZ GetOtherPoint(int index)
            {
                return index == 0 ? P1 : P0;
            }
        }

        /// <summary>
        /// Records a broken joint: the connector on the moved rigid curve, the connector on the
        /// rigid neighbour it was cut from, which may be a fitting or another pipe or duct, and the
        /// moved curve's id for looking up its type and size.
        /// </summary>
        private sealed class GapInfo
        {
            public GapInfo(Connector pipeConnector, Connector fittingConnector, ElementId pipeId)
            {
                PipeConnector = pipeConnector;
                FittingConnector = fittingConnector;
                PipeId = pipeId;
            }

            public Connector PipeConnector { get; }
            public Connector FittingConnector { get; }
            public ElementId PipeId { get; }
        }
    }
}
