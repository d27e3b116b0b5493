/*
 * Places mounts along cable tray groups through the shared MountCommon flow, filling its hooks
 * from an IMountStrategy: search and family names, previous-state ids, the vertical-only flag and
 * a group processor. For each group whose start and end can be found, the first tray stands for
 * the whole group in strategy validation and config creation, then CreateMounts adds its count to
 * LastCreatedMountCount. Groups the strategy rejects are summed up in one warning.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BrivoVex.Infrastructure;
using BrivoVex.Models;
using BrivoVex.Services.Strategies;
using BrivoVex.ViewModels;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.Services;

internal class MountPlacementService : MountCommon
{
    private readonly IMountStrategy _strategy;
    /// <summary>
    /// Reset whenever groups are processed; the event handler reads it after Execute to decide on a
    /// success notice.
    /// </summary>
    internal int LastCreatedMountCount { get; private set; }
    public MountPlacementService(Document doc, Selection sel, IMountStrategy strategy) : base(doc, sel)
    {
        _strategy = strategy;
    }

    public Result Execute(Func<MountOnRvtModel> paramsProvider)
    {
        return ExecuteMountFlow(
            getMountParams: paramsProvider,
            mountSearchName: _strategy.MountSearchName,
            familyOfMountFileName: _strategy.FamilyFileName,
            prevStateIdsGetter: _strategy.GetPrevStateIds,
            onlyVertical: _strategy.OnlyVertical,
            processGroups: ProcessGroupsWithStrategy
        );
    }

    private void ProcessGroupsWithStrategy(
        MountOnRvtModel mountParams,
        List<List<CableTray>> trayGroups)
    {
        LastCreatedMountCount = 0;
        List<string> skippedGroups = new();

        foreach (var group in trayGroups)
        {
            // Groups whose extent cannot be found are skipped silently and not counted in the
            // warning.
            if (!TryGetGroupStartEnd(group, out XYZ groupstart, out XYZ groupEnd, out XYZ groupDirection))
                continue;

            CableTray representativeTray = group.First();

            if (!_strategy.IsTrayValid(representativeTray, mountParams, out string failReason))
            {
                skippedGroups.Add(failReason);
                continue;
            }

            MountCreationConfig config = _strategy.CreateConfig(mountParams, representativeTray);

            LastCreatedMountCount += CreateMounts(
                mountParams,
                group,
                singleTray: null,
                config);
        }

        if (skippedGroups.Count > 0)
        {
            // At most three distinct reasons are shown, and "..." is added whenever the skipped
            // count exceeds them; for example, five skipped groups with two distinct reasons show
            // a count of 5, two reason lines and "...".
            var uniqueReasons = skippedGroups.Distinct().Take(3).ToList();
            string message = $"Пропущено групп: {skippedGroups.Count}.";
            if (uniqueReasons.Count > 0)
            {
                message += $"{Environment.NewLine}{Environment.NewLine}{string.Join(Environment.NewLine, uniqueReasons)}";
                if (skippedGroups.Count > uniqueReasons.Count)
                    message += $"{Environment.NewLine}...";
            }

            NotificationManager.Show(
                "Крепления",
                message,
                NotificationType.Warning);
        }
    }
}
