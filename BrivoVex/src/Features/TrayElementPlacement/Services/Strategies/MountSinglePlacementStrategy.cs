/*
 * Places one mount family instance on a picked cable tray and handles only requests whose catalog
 * item Kind is Mount. Place first checks the mount location and picks the IMountStrategy for it,
 * then makes sure the strategy's vertical-only setting matches the tray's orientation. Next it
 * builds the mount parameters and lets the strategy validate the tray. In one transaction it
 * activates the symbol, creates a tray-hosted instance at the axis point, configures it and
 * rotates it. Any exception from the symbol lookup onward becomes a Failed result carrying the
 * exception message.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;
using Autodesk.Revit.DB.Structure;
using BrivoVex.Features.TrayElementPlacement.Models;
using BrivoVex.Infrastructure;
using BrivoVex.Services;
using BrivoVex.Services.Strategies;
using BrivoVex.Models;

namespace BrivoVex.Features.TrayElementPlacement.Services.Strategies;

internal sealed class MountSinglePlacementStrategy : ITrayElementPlacementStrategy
{
    public bool CanHandle(TrayPlacementRequest request, Family family)
    {
        return request?.CatalogItem != null && request.CatalogItem.Kind == TrayPlacementKind.Mount;
    }

    public TrayPlacementExecutionResult Place(
        Document document,
        Family family,
        TrayPlacementRequest request,
        TrayAxisPickResult pickResult)
    {
        // Without a mount location the request fails before anything touches the document.
        if (!request.CatalogItem.MountLocation.HasValue)
        {
            return TrayPlacementExecutionResult.Failed(
                "Не определен тип крепления для выбранного семейства.");
        }

        // An unknown location throws here, outside the try below, so that exception leaves Place
        // instead of becoming a Failed result.
        var legacyStrategy = ResolveLegacyStrategy(request.CatalogItem.MountLocation.Value);
        var isVerticalTray = IsVerticalTray(pickResult.Tray);
        // Orientation must match both ways: a vertical-only mount fails on a horizontal tray, and
        // any other mount fails on a vertical tray.
        if (legacyStrategy.OnlyVertical && !isVerticalTray)
        {
            return TrayPlacementExecutionResult.Failed(
                "Выбранное крепление можно установить только на вертикальный лоток.");
        }

        if (!legacyStrategy.OnlyVertical && isVerticalTray)
        {
            return TrayPlacementExecutionResult.Failed(
                "Выбранное крепление рассчитано на горизонтальный лоток.");
        }

        var mountParams = BuildMountParams(family, request, pickResult);
        if (!legacyStrategy.IsTrayValid(pickResult.Tray, mountParams, out var reason))
        {
            return TrayPlacementExecutionResult.Failed(reason);
        }

        try
        {
            var symbol = MountUtils.GetMountSymbol(document, mountParams, pickResult.Tray);
            var config = legacyStrategy.CreateConfig(mountParams, pickResult.Tray);

            FamilyInstance created;
            // If an exception escapes before Commit, disposing the uncommitted Revit transaction
            // rolls back its changes.
            using (var scope = new Transaction(document, "Установка элемента на лоток"))
            {
                scope.Start();

                // An inactive symbol is activated, and the document regenerated, before
                // NewFamilyInstance uses it.
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                    document.Regenerate();
                }

                // This overload hosts the new instance on the tray at the axis point as a
                // non-structural element.
                created = document.Create.NewFamilyInstance(
                    pickResult.AxisPoint,
                    symbol,
                    pickResult.Tray,
                    StructuralType.NonStructural);

                config.ConfigureInstance.Invoke(
                    created,
                    pickResult.Tray,
                    mountParams,
                    pickResult.Tray.Id.ToString());

                // The rotation angle is computed after configuration and applied inside the same
                // transaction, so all three steps commit together.
                var rotateAngle = config.GetRotateAngle.Invoke(
                    pickResult.Tray,
                    pickResult.AxisDirection,
                    pickResult.CurveNormal,
                    mountParams);
                config.RotateAction.Invoke(created, rotateAngle);

                scope.Commit();
            }

            return TrayPlacementExecutionResult.Success(
                $"Крепление \"{request.CatalogItem.DisplayName}\" установлено.",
                created.Id);
        }
        catch (System.Exception ex)
        {
            return TrayPlacementExecutionResult.Failed(ex.Message);
        }
    }

    private static MountOnRvtModel BuildMountParams(
        Family family,
        TrayPlacementRequest request,
        TrayAxisPickResult pickResult)
    {
        // The tray's level id is empty when the tray has no reference level.
        var trayLevelId = pickResult.Tray.ReferenceLevel?.UniqueId ?? string.Empty;
        // Ceiling mounts use the level chosen in the dialog, or empty if none was chosen. Wall,
        // floor and vertical mounts use the tray's own level.
        var levelOfSetMount = request.CatalogItem.MountLocation == MountLocation.Ceiling
            ? request.UiOptions.MountLevel?.UniqueId ?? string.Empty
            : trayLevelId;

        return new MountOnRvtModel
        {
            FamilyUniqueId = family.UniqueId,
            TrayLevelUniqueId = trayLevelId,
            LevelOfSetMountUniqueId = levelOfSetMount,
            IsLeft = request.UiOptions.IsLeftMountSet,
            IsFront = request.UiOptions.IsFrontMountSet,
            OffsetFromLevel = request.UiOptions.OffsetFromLevelMm,
            Note = request.UiOptions.Note ?? string.Empty
        };
    }

    private static IMountStrategy ResolveLegacyStrategy(MountLocation location)
    {
        return location switch
        {
            MountLocation.Ceiling => new CeilingMountStrategy(),
            MountLocation.Wall => new WallMountStrategy(),
            MountLocation.Floor => new FloorMountStrategy(),
            MountLocation.Vertical => new VerticalMountStrategy(),
            _ => throw new System.ArgumentOutOfRangeException(nameof(location), location, null)
        };
    }

    /// <summary>
    /// A tray whose location is not a straight line counts as horizontal. Otherwise |Z| above 0.999
    /// means the axis lies within about 2.6° of vertical.
    /// </summary>
    private static bool IsVerticalTray(CableTray tray)
    {
        var line = (tray.Location as LocationCurve)?.Curve as Line;
        if (line == null)
        {
            return false;
        }

        var direction = line.Direction.Normalize();
        return System.Math.Abs(direction.Z) > 0.999;
    }
}
