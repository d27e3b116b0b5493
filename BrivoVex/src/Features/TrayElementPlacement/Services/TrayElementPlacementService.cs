/*
 * Places one catalog item onto a cable tray. It checks the request, has the user pick a tray
 * point, checks that the point keeps enough clearance from both tray ends, ensures the item's
 * family is loaded, then hands off to the first strategy that accepts the request and family.
 * Rejections and cancellation come back as TrayPlacementExecutionResult messages; exceptions
 * thrown by the pick or by the chosen strategy are not caught. The pick and validation run before
 * the family is loaded, so a cancelled or rejected pick never triggers a family load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrivoVex.Features.TrayElementPlacement.Models;
using BrivoVex.Features.TrayElementPlacement.Services.Strategies;
using BrivoVex.Services;
using EvleTra;

namespace BrivoVex.Features.TrayElementPlacement.Services;

internal sealed class TrayElementPlacementService
{
    /// <summary>
    /// Fixed clearance for mounts; the clearance for fittings comes from FittingPlacementClassifier
    /// instead.
    /// </summary>
    private const double MountMinEdgeDistanceMm = 10;

    private readonly Document _document;
    private readonly ProjectFamilyService _projectFamilyService;
    private readonly TrayAxisPickService _trayAxisPickService;
    /// <summary>
    /// List order is priority: Execute takes the first strategy whose CanHandle returns true, so
    /// the connector inline fitting strategy is tried first and the generic family instance
    /// strategy last.
    /// </summary>
    private readonly List<ITrayElementPlacementStrategy> _strategies;

    public TrayElementPlacementService(Document document, UIDocument uiDocument, ProjectFamilyService projectFamilyService)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));

        // uiDocument is only needed to reach its Selection for the pick service, so it is checked
        // here but not stored.
        if (uiDocument == null)
            throw new ArgumentNullException(nameof(uiDocument));

        _projectFamilyService = projectFamilyService ?? throw new ArgumentNullException(nameof(projectFamilyService));
        _trayAxisPickService = new TrayAxisPickService(document, uiDocument.Selection);
        _strategies = new List<ITrayElementPlacementStrategy>
        {
            new ConnectorInlineFittingPlacementStrategy(),
            new MountSinglePlacementStrategy(),
            new FamilyInstancePlacementStrategy()
        };
    }

    public TrayPlacementExecutionResult Execute(TrayPlacementRequest request)
    {
        if (request?.CatalogItem == null)
            return TrayPlacementExecutionResult.Failed("Не выбран элемент для установки.");

        if (request.CatalogItem.PlacementMode == TrayPlacementMode.Unsupported)
            return TrayPlacementExecutionResult.Failed("Для выбранного элемента режим установки пока не поддержан.");

        var pickResult = _trayAxisPickService.Pick("Укажите точку на кабельном лотке для установки элемента");
        if (pickResult == null)
            return TrayPlacementExecutionResult.Cancelled("Выбор точки установки отменен.");

        var validation = ValidateAxisPoint(request, pickResult);
        if (!validation.IsValid)
            return TrayPlacementExecutionResult.Failed(validation.Message);

        Family family;

        try
        {
            family = _projectFamilyService.EnsureLoaded(request.CatalogItem.FamilySearchName, request.CatalogItem.FamilyFileName);
            // The flag is set on the shared catalog item, so it stays true for later requests even
            // if this placement fails afterwards.
            request.CatalogItem.IsLoadedToProject = true;
        }
        catch (Exception ex)
        {
            return TrayPlacementExecutionResult.Failed(ex.Message);
        }

        // Placing into the system requires a family recognized as a cable tray fitting; point
        // placement of the same item skips this check.
        if (request.CatalogItem.Kind == TrayPlacementKind.Fitting
            && request.UiOptions.FittingPlacementMode == FittingPlacementMode.IntoSystem
            && !FittingPlacementSupport.IsCableTrayFittingFamily(family))
        {
            return TrayPlacementExecutionResult.Failed(
                "Выбранное семейство не относится к кабельным фиттингам Revit и не может быть встроено в систему. " +
                "Используйте режим установки в точке.");
        }

        var strategy = _strategies.FirstOrDefault(candidate => candidate.CanHandle(request, family));
        if (strategy == null)
            return TrayPlacementExecutionResult.Failed("Для выбранного элемента не найден сценарий установки.");

        // The strategy's result is returned unchanged; exceptions from Place propagate to the
        // caller.
        return strategy.Place(_document, family, request, pickResult);
    }

    /// <summary>
    /// Converts the required clearance from millimetres to feet to match the pick distances. For a
    /// mount needing 10 mm, a point 5 mm from either end fails. A point exactly 10 mm from both
    /// ends passes, because the comparison is strictly less-than.
    /// </summary>
    private static PlacementValidationResult ValidateAxisPoint(TrayPlacementRequest request, TrayAxisPickResult pickResult)
    {
        var catalogItem = request.CatalogItem;
        var requiredEdgeDistance = MeasureUnit.MmToFeet(catalogItem.Kind == TrayPlacementKind.Mount
            ? MountMinEdgeDistanceMm
            : FittingPlacementClassifier.GetRequiredEdgeDistanceMm(catalogItem));

        if (pickResult.DistanceToStartFt < requiredEdgeDistance
            || pickResult.DistanceToEndFt < requiredEdgeDistance)
        {
            return PlacementValidationResult.Fail(
                catalogItem.Kind == TrayPlacementKind.Mount
                    ? "Точка размещения слишком близка к краю лотка. Выберите точку дальше от торца."
                    : "Точка размещения слишком близка к краю лотка для установки фиттинга.");
        }

        return PlacementValidationResult.Ok();
    }
}
