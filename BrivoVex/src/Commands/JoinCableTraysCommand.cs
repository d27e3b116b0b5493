using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using BrivoVex.Core;
using BrivoVex.Features.TrayElementPlacement.Services;
using BrivoVex.Infrastructure;
using BrivoVex.Infrastructure.Filters;
using BrivoVex.Services;

using EvleTra.Utils.Filters;
using EvleTra.Telemetry;

using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BrivoVex.Commands
{
    /// <summary>
    /// The inverse of DivideCableTraysCommand. Picked trays that are pieces of one run (joined end
    /// to end through union fittings, of one type and size, on one line, without a cap or a
    /// partition) become one tray from the run's outer start to its outer end: a copy of the first
    /// piece, so its type, size and parameters stay. The outer neighbours are joined to the new
    /// tray, and the pieces and the unions between them are deleted.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class JoinCableTraysCommand : TelemetryExternalCommandBase
    {
        protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {

            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document rDoc = uiDoc.Document;

            RDocHelper docHelper = new RDocHelper(rDoc);

            if (docHelper.IsOnFamilyStateErr())
            {
                return Result.Failed;
            }

            Selection uiSelection = uiDoc.Selection;
            IList<Reference> cableTrayReferences;

            ISelectionFilter cableTrayTypeBimFilter = new CableTrayTypeBimFilter();
            //Выбираем трассы
            try
            {
                cableTrayReferences = uiSelection.PickObjects(ObjectType.Element, cableTrayTypeBimFilter, "Выберите лотки для объединения.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            if (cableTrayReferences == null)
            {
                NotificationManager.Show("Объединение лотков", "Лотки не выбраны.", NotificationType.Warning);
                return Result.Cancelled;
            }

            try
            {
                // As in Divide, the unchecked cast relies on the pick filter passing only cable trays.
                List<CableTray> cableTrays = cableTrayReferences
                    .Select(reference => (CableTray)rDoc.GetElement(reference.ElementId))
                    .ToList();

                JoinReport report = JoinCableTrays(rDoc, cableTrays);

                // Reports only the skipped trays. Trays with no piece to join are not counted.
                ShowReportInfo(report);

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                NotificationManager.Show("Объединение лотков", ex.Message, NotificationType.Error);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Joins every run found among the given trays and returns the joined trays and the skipped
        /// ones. Each run commits its own transactions, so an exception leaves earlier runs joined.
        /// </summary>
        internal JoinReport JoinCableTrays(Document rDoc, IList<CableTray> cableTrays)
        {
            JoinReport report = new JoinReport();

            //Список, хранящий вспомогательные элементы: крышки, отводы, перегородки и т.д. Все элементы системы, которые присоединяются к лоткам.
            List<Element> cableTrayUtilityElements = new FilterCollector(rDoc)
                .GetElementsOnHost(BuiltInCategory.OST_SpecialityEquipment, false).ToList();

            // Pieces with a cap or a partition are refused as Divide refuses them. They stay as they
            // are and also break any run that passes through them.
            List<CableTray> candidates = new List<CableTray>();
            foreach (CableTray cableTray in cableTrays)
            {
                if (DivideCableTraysCommand.isCableTrayHaveCap(rDoc, cableTray, cableTrayUtilityElements))
                {
                    report.CtIsHaveCap.Add(cableTray);
                    continue;
                }

                if (DivideCableTraysCommand.isCableTrayHavePartition(rDoc, cableTray, cableTrayUtilityElements))
                {
                    report.CtIsHavePartition.Add(cableTray);
                    continue;
                }

                candidates.Add(cableTray);
            }

            HashSet<ElementId> handledIds = new HashSet<ElementId>();
            HashSet<ElementId> joinedIds = new HashSet<ElementId>();
            List<CableTray> refusedByType = new List<CableTray>();
            List<CableTray> refusedByLine = new List<CableTray>();

            foreach (CableTray cableTray in candidates)
            {
                if (handledIds.Contains(cableTray.Id))
                {
                    continue;
                }

                List<CableTray> run = CollectRun(rDoc, cableTray, candidates, handledIds,
                    refusedByType, refusedByLine, out List<FamilyInstance> innerUnions);

                // A piece with nothing to join stays as it is.
                if (run.Count < 2)
                {
                    continue;
                }

                // The order matters. The neighbours are captured and the first piece copied while the
                // pieces still exist, so they are deleted last.
                // The pieces are lines joined end to end, so the run has two outer ends.
                MountCommon.TryGetGroupStartEnd(run, out XYZ start, out XYZ end, out _);
                Line runLine = Line.CreateBound(start, end);
                List<CableTrayFittingInsertionService.BoundaryConnection> boundaries = CaptureBoundaryConnections(run, runLine);
                CableTray joinedCableTray = CreateJoinedCableTray(rDoc, cableTray, runLine, boundaries);
                new TrsManager(rDoc).RemoveElementsTrs(
                    innerUnions.Select(union => union.Id).Concat(run.Select(piece => piece.Id)).ToList(),
                    "Удаление объединённых лотков");

                foreach (CableTray piece in run)
                {
                    joinedIds.Add(piece.Id);
                }
                report.JoinedCableTrays.Add(joinedCableTray);
            }

            // A piece refused by one run may still have been joined in a run of its own.
            report.CtOtherTypeOrSize.AddRange(refusedByType.Where(ct => !joinedIds.Contains(ct.Id)));
            report.CtNotCollinear.AddRange(refusedByLine.Where(ct => !joinedIds.Contains(ct.Id)));

            return report;
        }

        /// <summary>
        /// Walks the unions from the starting tray (ConfectionState) and keeps the picked pieces
        /// that follow one another through a union, have the starting tray's type and size and lie
        /// on its line end to end. The unions that join two pieces of the run are returned as inner.
        /// </summary>
        private List<CableTray> CollectRun(Document rDoc, CableTray firstCableTray, List<CableTray> candidates,
            HashSet<ElementId> handledIds,
            List<CableTray> refusedByType, List<CableTray> refusedByLine, out List<FamilyInstance> innerUnions)
        {
            ConfectionState confectionState = new ConfectionState(firstCableTray);
            confectionState.InvokeSearch();

            List<FamilyInstance> unions = confectionState.Fittings
                .Select(id => rDoc.GetElement(id) as FamilyInstance)
                .Where(fitting => fitting != null)
                .ToList();

            // Only picked pieces that the walk reached can join the run.
            HashSet<ElementId> reachedIds = new HashSet<ElementId>(confectionState.Curves);
            List<CableTray> reachable = candidates
                .Where(ct => reachedIds.Contains(ct.Id) && !handledIds.Contains(ct.Id))
                .ToList();

            List<CableTray> run = new List<CableTray> { firstCableTray };
            handledIds.Add(firstCableTray.Id);

            Queue<CableTray> queue = new Queue<CableTray>();
            queue.Enqueue(firstCableTray);
            while (queue.Count > 0)
            {
                CableTray current = queue.Dequeue();
                foreach (FamilyInstance union in unions)
                {
                    List<ElementId> unionTrayIds = GetConnectedCableTrayIds(union);
                    if (!unionTrayIds.Contains(current.Id))
                    {
                        continue;
                    }

                    foreach (CableTray other in reachable.Where(ct => unionTrayIds.Contains(ct.Id) && !handledIds.Contains(ct.Id)))
                    {
                        if (!isSameTypeAndSize(firstCableTray, other))
                        {
                            AddRefused(other, refusedByType, refusedByLine);
                            continue;
                        }

                        Line currentLine = (current.Location as LocationCurve)?.Curve as Line;
                        Line otherLine = (other.Location as LocationCurve)?.Curve as Line;
                        if (currentLine == null || otherLine == null || !MountCommon.IsColinearAndConnected(currentLine, otherLine))
                        {
                            AddRefused(other, refusedByLine, refusedByType);
                            continue;
                        }

                        run.Add(other);
                        handledIds.Add(other.Id);
                        queue.Enqueue(other);
                    }
                }
            }

            // A union is inner when every tray it holds belongs to the run. One that also holds an
            // outer neighbour stays and is joined to the new tray.
            HashSet<ElementId> runIds = new HashSet<ElementId>(run.Select(ct => ct.Id));
            innerUnions = unions
                .Where(union =>
                {
                    List<ElementId> unionTrayIds = GetConnectedCableTrayIds(union);
                    return unionTrayIds.Count > 1 && unionTrayIds.All(runIds.Contains);
                })
                .ToList();

            return run;
        }

        private void AddRefused(CableTray cableTray, List<CableTray> refused, List<CableTray> refusedOther)
        {
            // A piece is counted once, under the first reason found.
            if (refused.Any(ct => ct.Id == cableTray.Id) || refusedOther.Any(ct => ct.Id == cableTray.Id))
            {
                return;
            }
            refused.Add(cableTray);
        }

        private List<ElementId> GetConnectedCableTrayIds(FamilyInstance union)
        {
            if (union.MEPModel?.ConnectorManager == null)
            {
                return new List<ElementId>();
            }

            return union.MEPModel.ConnectorManager.Connectors
                .Cast<Connector>()
                .SelectMany(conn => conn.AllRefs.Cast<Connector>())
                .Where(conn => conn?.Owner is CableTray)
                .Select(conn => conn.Owner.Id)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Same type, width and height.
        /// </summary>
        private bool isSameTypeAndSize(CableTray cableTray, CableTray other)
        {
            if (cableTray.GetTypeId() != other.GetTypeId())
            {
                return false;
            }

            return Math.Round(cableTray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).AsDouble(), 6) == Math.Round(other.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).AsDouble(), 6)
                && Math.Round(cableTray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).AsDouble(), 6) == Math.Round(other.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).AsDouble(), 6);
        }

        /// <summary>
        /// For each of the run's outer ends, the piece connector there and the first non-logical
        /// connector of another element joined to it, captured by CableTrayFittingInsertionService
        /// along the run's line. Ends with no neighbour are left out.
        /// </summary>
        private List<CableTrayFittingInsertionService.BoundaryConnection> CaptureBoundaryConnections(List<CableTray> run, Line runLine)
        {
            List<CableTrayFittingInsertionService.BoundaryConnection> boundaries = new List<CableTrayFittingInsertionService.BoundaryConnection>();
            foreach (CableTray piece in run)
            {
                foreach (bool isStartBoundary in new[] { true, false })
                {
                    CableTrayFittingInsertionService.BoundaryConnection boundary =
                        CableTrayFittingInsertionService.CaptureBoundaryConnection(piece, runLine, isStartBoundary);
                    if (boundary.ExternalConnector != null)
                    {
                        boundaries.Add(boundary);
                    }
                }
            }

            return boundaries;
        }

        /// <summary>
        /// Copies the first piece as CableTrayFittingInsertionService makes a tray segment, laid from
        /// the run's outer start to its outer end in the first piece's direction; each outer
        /// neighbour leaves its piece and joins the new tray's connector at the same end.
        /// </summary>
        private CableTray CreateJoinedCableTray(Document rDoc, CableTray cableTray, Line runLine,
            List<CableTrayFittingInsertionService.BoundaryConnection> boundaries)
        {
            XYZ start = runLine.GetEndPoint(0);
            XYZ end = runLine.GetEndPoint(1);

            Line firstLine = (cableTray.Location as LocationCurve).Curve as Line;
            if ((end - start).DotProduct(firstLine.Direction) < 0)
            {
                (start, end) = (end, start);
            }

            CableTray joinedCableTray;
            using (Transaction subTrans = new Transaction(rDoc, "Объединение лотков"))
            {
                subTrans.Start();

                joinedCableTray = new CableTrayFittingInsertionService(rDoc).CreateTraySegment(cableTray, start, end);

                foreach (CableTrayFittingInsertionService.BoundaryConnection boundary in boundaries)
                {
                    Connector joinedConnector = joinedCableTray.ConnectorManager.Connectors
                        .Cast<Connector>()
                        .First(conn => conn.Origin.IsAlmostEqualTo(boundary.TrayConnector.Origin));

                    CableTrayFittingInsertionService.ReconnectBoundary(boundary, joinedConnector);
                }

                subTrans.Commit();
            }
            return joinedCableTray;
        }

        private void ShowReportInfo(JoinReport report)
        {
            // The total is the sum of the four skip lists only.
            int finAmmount = report.CtIsHaveCap.Count + report.CtIsHavePartition.Count
                + report.CtOtherTypeOrSize.Count + report.CtNotCollinear.Count;

            if (finAmmount == 0)
            {
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append($"{finAmmount.ToString()} - шт. не объединены по причинам: {Environment.NewLine}");

            if (report.CtIsHaveCap.Count > 0)
            {
                sb.Append($"{report.CtIsHaveCap.Count} - шт. 'есть крышка'.{Environment.NewLine}");
            }

            if (report.CtIsHavePartition.Count > 0)
            {
                sb.Append($"{report.CtIsHavePartition.Count} - шт. 'есть перегородка'.{Environment.NewLine}");
            }

            if (report.CtOtherTypeOrSize.Count > 0)
            {
                sb.Append($"{report.CtOtherTypeOrSize.Count} - шт. 'другой тип или размер'.{Environment.NewLine}");
            }

            if (report.CtNotCollinear.Count > 0)
            {
                sb.Append($"{report.CtNotCollinear.Count} - шт. 'не на одной линии'.{Environment.NewLine}");
            }

            NotificationManager.Show("Объединение лотков", sb.ToString().Trim(), NotificationType.Warning);
        }

        /// <summary>
        /// What a join did: the new trays and the picked trays left as they were, by reason.
        /// </summary>
        internal sealed class JoinReport
        {
            internal List<CableTray> JoinedCableTrays { get; } = new List<CableTray>();
            internal List<CableTray> CtIsHaveCap { get; } = new List<CableTray>();
            internal List<CableTray> CtIsHavePartition { get; } = new List<CableTray>();
            internal List<CableTray> CtOtherTypeOrSize { get; } = new List<CableTray>();
            internal List<CableTray> CtNotCollinear { get; } = new List<CableTray>();
        }
    }
}
