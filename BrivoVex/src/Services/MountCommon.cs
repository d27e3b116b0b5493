/*
 * Places mount family instances along Revit cable trays. ExecuteMountFlow drives the process. It
 * reads the mount parameters and confirms that any element ids from an optional getter still
 * resolve. It then collects the selected trays, keeps either the vertical or the horizontal ones,
 * optionally filters them by article, and groups colinear touching trays before passing the groups
 * to a caller-supplied callback. CreateMounts measures the span of a group or a single tray and
 * spaces instances evenly with equal end margins. It creates them in one transaction and rotates
 * them in a second, with a MountCreationConfig supplying per-instance setup and the rotation.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;
using BrivoVex.Infrastructure;
using BrivoVex.Infrastructure.Utilities;
using BrivoVex.Models;
using BrivoVex.Settings;
using EvleTra;
using EvleTra.GeomUtils;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.Services
{
    internal class MountCommon
    {
        protected readonly Document _doc;
        protected readonly Autodesk.Revit.UI.Selection.Selection _sel;

        /// <summary>
        /// The document and selection are stored once and used by every method, so one instance
        /// serves one command run.
        /// </summary>
        public MountCommon(Document doc, Autodesk.Revit.UI.Selection.Selection sel)
        { _doc = doc; _sel = sel; }

        protected string GetElementParamValue(Element elem, string paramName)
            => BrivoVex.Infrastructure.Utilities.ElementParameterHelper
                .GetParameterValue(elem, paramName, _doc);

        /// <summary>
        /// A non-empty group takes precedence and singleTray is then ignored. It returns the number
        /// of instances created, or 0 when the group's span cannot be found.
        /// </summary>
        protected int CreateMounts(
            MountOnRvtModel mountParams,
            List<CableTray> group,
            CableTray singleTray,
            MountCreationConfig config)
        {
            XYZ trayStart, trayEnd, trayDir;
            CableTray refTray;
            string trayIdsStr;

            if (group != null && group.Count > 0)
            {
                if (!TryGetGroupStartEnd(group, out trayStart, out trayEnd, out trayDir))
                    return 0;
                // For a group, the first tray is the reference for symbol choice, hosting,
                // configuration and rotation, even though the span comes from all trays.
                refTray = group.First();
                trayIdsStr = string.Join(";",
                    group.Select(x =>
                    {
                        return x.Id.ToString();
                    }));
            }
            else
            {
                refTray = singleTray;
                // The casts assume the single tray has a straight location line; any other
                // location throws here.
                Line trayLine = (Line)((LocationCurve)refTray.Location).Curve;
                trayStart = trayLine.GetEndPoint(0);
                trayDir = trayLine.Direction;
                double len0 = refTray.get_Parameter(BuiltInParameter.RBS_CURVE_LENGTH_PARAM).AsDouble();
                // The end point is rebuilt from the start, the line direction and the tray's
                // length parameter rather than taken from the line's second end point.
                trayEnd = trayStart + trayDir * len0;
                trayIdsStr = refTray.Id.ToString();
            }

            double totalLengthFeet = trayStart.DistanceTo(trayEnd);
            double mountStepFeet = MeasureUnit.MmToFeet(mountParams.Step);
            // Example with values already in feet: a 5.0 span and a 2.0 step give mountCount 2,
            // totalMounts 3 and calculatedStep (5 - 4) / 2 = 0.5. Mounts land at 0.5, 2.5 and 4.5,
            // leaving equal 0.5 margins. A step longer than the span gives one mount at the
            // midpoint.
            double mountCount = Math.Floor(totalLengthFeet / mountStepFeet);
            int totalMounts = (int)(mountCount + 1);
            double calculatedStep = (totalLengthFeet - mountStepFeet * mountCount) / 2;
            var createdInstances = new List<FamilyInstance>();
            FamilySymbol mountSymbol = MountUtils.GetMountSymbol(_doc, mountParams, refTray);

            using (Transaction tr = new(_doc, "Создание крепления"))
            {
                tr.Start();
                // The symbol is activated inside the transaction because activation changes the
                // document and must happen before instances of it are placed.
                if (!mountSymbol.IsActive) mountSymbol.Activate();
                for (int i = 0; i < totalMounts; i++)
                {
                    XYZ offset = trayStart + trayDir * (mountStepFeet * i + calculatedStep);
                    // Every instance is hosted on the reference tray, including points that lie
                    // over other trays of the group.
                    var instance = _doc.Create.NewFamilyInstance(
                        offset, mountSymbol, refTray,
                        Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

                    // The config receives the ';'-joined ids of all trays in the group, or the
                    // single tray id.
                    config.ConfigureInstance(instance, refTray, mountParams, trayIdsStr);

                    createdInstances.Add(instance);
                }
                tr.Commit();
            }

            // The angle is computed once, after creation is committed, and the same value is
            // applied to every created instance.
            double rotateAngle = config.GetRotateAngle(refTray, trayDir, refTray.CurveNormal, mountParams);

            ApplyMountRotation(
                createdInstances,
                instance =>
                {
                    config.RotateAction(instance, rotateAngle);
                });

            return createdInstances.Count;
        }

        /// <summary>
        /// The operation runs on each element inside one transaction. If it throws, the using block
        /// disposes the started transaction without Commit, so Revit rolls the whole batch back.
        /// </summary>
        protected void ApplyMountRotation(
            IEnumerable<Element> instances,
            Action<Element> operation)
        {
            using Transaction tr = new(_doc, "Поворот крепления");
            tr.Start();

            foreach (var instance in instances)
                operation(instance);
            tr.Commit();
        }

        // --- Группировка лотков ---

        protected List<List<CableTray>> GroupColinearTrays(IList<CableTray> trays)
        {
            var groups = new List<List<CableTray>>();
            // Visited is shared across all groups, so each tray ends up in exactly one group.
            var visited = new HashSet<ElementId>();

            foreach (var tray in trays)
            {
                if (visited.Contains(tray.Id))
                    continue;
                var group = new List<CableTray>();
                CollectColinearConnected(tray, trays, group, visited);
                if (group.Count > 0)
                    groups.Add(group);
            }
            return groups;
        }

        /// <summary>
        /// This is a depth-first recursion. Grouping is transitive: if A touches B and B touches C,
        /// all three are grouped even when A and C do not touch. Recursion depth grows with the
        /// chain length.
        /// </summary>
        protected void CollectColinearConnected(
            CableTray tray,
            IList<CableTray> all,
            List<CableTray> group,
            HashSet<ElementId> visited)
        {
            if (visited.Contains(tray.Id))
                return;

            // The tray is added before its geometry is checked, so a tray without a straight
            // location line still forms a one-tray group.
            group.Add(tray);
            visited.Add(tray.Id);

            Line? line1 = (tray.Location as LocationCurve)?.Curve as Line;
            if (line1 == null)
                return;

            foreach (var other in all)
            {
                if (visited.Contains(other.Id) || other.Id == tray.Id)
                    continue;

                Line? line2 = (other.Location as LocationCurve)?.Curve as Line;
                if (line2 == null)
                    continue;

                if (IsColinearAndConnected(line1, line2))
                    CollectColinearConnected(other, all, group, visited);
            }
        }

        /// <summary>
        /// Lines count as connected only when an end point of one coincides with an end point of
        /// the other within Revit's tolerance. Overlaps and mid-span junctions do not count.
        /// Opposite directions are accepted, so segments drawn either way still match.
        /// </summary>
        internal static bool IsColinearAndConnected(Line a, Line b)
        {
            XYZ dirA = a.Direction.Normalize();
            XYZ dirB = b.Direction.Normalize();

            bool colinear = dirA.IsAlmostEqualTo(dirB)
                         || dirA.IsAlmostEqualTo(-dirB);
            bool connected = a.GetEndPoint(0).IsAlmostEqualTo(b.GetEndPoint(0))
                          || a.GetEndPoint(0).IsAlmostEqualTo(b.GetEndPoint(1))
                          || a.GetEndPoint(1).IsAlmostEqualTo(b.GetEndPoint(0))
                          || a.GetEndPoint(1).IsAlmostEqualTo(b.GetEndPoint(1));

            return colinear && connected;
        }

        /// <summary>
        /// Start and end are the farthest-apart pair among the end points of all straight trays,
        /// found by checking every pair. It fails when no tray has a straight line or when all
        /// points coincide, because a zero distance never beats maxDist.
        /// </summary>
        internal static bool TryGetGroupStartEnd(List<CableTray> group, out XYZ start, out XYZ end, out XYZ direction)
        {
            var points = new List<XYZ>();
            foreach (var tray in group)
            {
                Line? line = (tray.Location as LocationCurve)?.Curve as Line;
                if (line != null)
                {
                    points.Add(line.GetEndPoint(0));
                    points.Add(line.GetEndPoint(1));
                }
            }

            double maxDist = 0;
            start = end = direction = null;
            for (int i = 0; i < points.Count; i++)
            {
                for (int j = i + 1; j < points.Count; j++)
                {
                    double d = points[i].DistanceTo(points[j]);
                    if (d > maxDist)
                    {
                        maxDist = d;
                        start = points[i];
                        end = points[j];
                    }
                }
            }

            if (start != null && end != null)
            {
                direction = (end - start).Normalize();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Nothing happens when the family is already in the project. When it is missing, it is
        /// loaded only if autoLoad is set; otherwise a message asks the user to load it.
        /// </summary>
        public void UploadMountFamily(
            string searchName,
            string fileName,
            bool autoLoad = false)
        {
            var svc = new ProjectFamilyService(_doc);
            bool exists = svc.FindExisting(searchName) != null;

            if (!exists)
            {
                if (autoLoad)
                    svc.EnsureLoaded(searchName, fileName);
                else
                    NotificationManager.Show(
                        "Крепления",
                        $"Семейство '{searchName}' не найдено в текущем проекте. " +
                        "Нажмите 'Создать' для его загрузки.",
                        NotificationType.Information);
            }
        }

        /// <summary>
        /// Blank ids are skipped. The first id that cannot be resolved stops the loop, and the
        /// message names that id. Any exception from the lookup is reported the same way as a
        /// missing element.
        /// </summary>
        protected CheckResult CheckPreviousState(params string[] ids)
        {
            var result = new CheckResult { IsCorrect = true };
            var helper = new RDocHelper(_doc);
            foreach (var id in ids)
            {
                if (string.IsNullOrWhiteSpace(id)) continue;
                try
                {
                    if (!helper.IsElementOnDoc(id))
                    {
                        // As a fallback, the id is read as a numeric element id; only values
                        // within int range can pass this parse.
                        if (int.TryParse(id, out var i) && _doc.GetElement(new ElementId((long)i)) != null)
                            continue;

                        result.IsCorrect = false;
                        result.Message = $"Ошибка повтора: элемент не найден ({id}).";
                        break;
                    }
                }
                catch
                {
                    result.IsCorrect = false;
                    result.Message = $"Ошибка повтора: элемент не найден ({id}).";
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Any tray whose location is not a straight line makes the casts throw and counts as not
        /// vertical, so it joins the horizontal set.
        /// </summary>
        protected bool IsVerticalCableTray(CableTray tray)
        {
            try
            {
                Line line = (Line)((LocationCurve)tray.Location).Curve;
                return GeomUtils.IsVertical(line.GetEndPoint(0) - line.GetEndPoint(1));
            }
            catch { return false; }
        }

        /// <summary>
        /// The result is Cancelled when the parameter getter throws or returns null, when the id
        /// check fails, or when no trays remain. It is Failed only when processGroups throws, and
        /// Succeeded otherwise.
        /// </summary>
        protected Autodesk.Revit.UI.Result ExecuteMountFlow(
            Func<MountOnRvtModel?> getMountParams,
            string mountSearchName,
            string familyOfMountFileName,
            Func<MountOnRvtModel, string[]>? prevStateIdsGetter,
            bool onlyVertical,
            Action<MountOnRvtModel, List<List<CableTray>>> processGroups)
        {
            MountOnRvtModel? mountParams;
            try { mountParams = getMountParams(); }
            catch { return Autodesk.Revit.UI.Result.Cancelled; }
            if (mountParams == null) return Autodesk.Revit.UI.Result.Cancelled;

            if (prevStateIdsGetter != null)
            {
                // A null id array from the getter is treated as empty, which skips the check.
                var ids = prevStateIdsGetter(mountParams) ?? Array.Empty<string>();
                if (ids.Length > 0)
                {
                    var check = CheckPreviousState(ids);
                    if (!check.IsCorrect)
                    {
                        NotificationManager.Show("Крепления", check.Message, NotificationType.Error);
                        return Autodesk.Revit.UI.Result.Cancelled;
                    }
                }
            }

            var selSvc = new CableTraySelectionService(_doc, _sel);
            var trays = selSvc.Collect("Выберите лотки...", mountParams.ForceManualSelection, true);
            if (trays.Count == 0) return Autodesk.Revit.UI.Result.Cancelled;

            List<CableTray> filtered = onlyVertical
                ? [.. trays.Where(IsVerticalCableTray)]
                : [.. trays.Where(t => !IsVerticalCableTray(t))];

            // The article comparison is trimmed and case-insensitive, and trays with an empty
            // article value drop out. If none match, the empty list leads to the "no trays"
            // message below.
            if (!string.IsNullOrEmpty(mountParams.TrayArticleFilter))
            {
                var filterValue = mountParams.TrayArticleFilter!.Trim();
                var filteredByArticle = filtered.Where(t =>
                {
                    string articleParam = GetElementParamValue(t, StaticAppSettings.SYNONIX_ARTICLE_PARAM);
                    return !string.IsNullOrEmpty(articleParam)
                           && string.Equals(articleParam.Trim(), filterValue, StringComparison.OrdinalIgnoreCase);
                }).ToList();

                if (filteredByArticle.Count == 0 && filtered.Count > 0)
                    filtered = filteredByArticle;
                else
                    filtered = filteredByArticle;
            }

            if (filtered.Count == 0)
            {
                NotificationManager.Show("Крепления",
                    onlyVertical ? "Нет вертикальных лотков." : "Нет горизонтальных лотков.",
                    NotificationType.Information);
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            // Grouping runs after the vertical/horizontal split, so a group never mixes the two
            // kinds.
            var groupedTrays = GroupColinearTrays(filtered);

            try
            {
                processGroups(mountParams, groupedTrays);
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                NotificationManager.Show("Крепления", ex.Message, NotificationType.Error);
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }
}
