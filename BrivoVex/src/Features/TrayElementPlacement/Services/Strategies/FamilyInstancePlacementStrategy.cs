/*
 * Places a fitting catalog item as a standalone family instance at the picked tray point, without
 * joining it to the tray chain. It is used for families that are not cable tray fittings, or for
 * any fitting when AtPoint mode is chosen. Compatibility and a resolved symbol are both required
 * before a transaction opens. A single transaction then activates the symbol, creates the
 * instance, sizes it from the tray, orients it and writes metadata that references the tray's id.
 */
using System;
using Autodesk.Revit.DB;
using BrivoVex.Features.TrayElementPlacement.Models;
using BrivoVex.Settings;

namespace BrivoVex.Features.TrayElementPlacement.Services.Strategies
{
    internal sealed class FamilyInstancePlacementStrategy : ITrayElementPlacementStrategy
    {
        /// <summary>
        /// Returns false for a null request or catalog item. A fitting item qualifies when its
        /// family is not a cable tray fitting, or when the mode is AtPoint.
        /// </summary>
        public bool CanHandle(TrayPlacementRequest request, Family family)
        {
            return request?.CatalogItem != null
                && request.CatalogItem.Kind == TrayPlacementKind.Fitting
                && (!FittingPlacementSupport.IsCableTrayFittingFamily(family) || request.UiOptions.FittingPlacementMode == FittingPlacementMode.AtPoint);
        }

        public TrayPlacementExecutionResult Place(Document document, Family family, TrayPlacementRequest request, TrayAxisPickResult pickResult)
        {
            string compatibilityMessage;
            if (!FittingPlacementSupport.ValidateCatalogCompatibilitySafe(document, request.CatalogItem, pickResult.Tray, out compatibilityMessage))
                return TrayPlacementExecutionResult.Failed(compatibilityMessage);
            // Unlike the inline strategy, this one passes true, and a null symbol fails at once
            // because there is no path that works without one.
            FamilySymbol symbol = FittingPlacementSupport.ResolveSymbol(document, family, pickResult.Tray, true);
            if (symbol == null)
            {
                return TrayPlacementExecutionResult.Failed(
                    FittingPlacementSupport.BuildMissingSymbolMessageSafe(document, pickResult.Tray, request.CatalogItem));
            }

            // The compatibility check and the symbol lookup above sit outside this try, so an
            // exception from them reaches the caller.
            try
            {
                // Elevation is the level elevation plus the offset, for example 3.0 + 1.5 = 4.5
                // feet.
                double trayElevation = pickResult.Tray.ReferenceLevel.Elevation
                    + pickResult.Tray.get_Parameter(BuiltInParameter.RBS_OFFSET_PARAM).AsDouble();
                double trayWidth = pickResult.Tray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).AsDouble();
                double trayHeightValue = pickResult.Tray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).AsDouble();
                var levelName = pickResult.Tray.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM)?.AsValueString()
                    ?? pickResult.Tray.ReferenceLevel?.Name
                    ?? string.Empty;
                var noteText = pickResult.Tray.LookupParameter(StaticAppSettings.ADSK_NOTE_PARAM)?.AsString() ?? string.Empty;

                using (Transaction transaction = new Transaction(document, "Установка элемента на лоток"))
                {
                    transaction.Start();
                    // The symbol must be active before an instance of it is created.
                    if (!symbol.IsActive)
                    {
                        symbol.Activate();
                        document.Regenerate();
                    }

                    FamilyInstance fittingInstance = FittingPlacementSupport.CreateFamilyInstance(document, family, symbol, pickResult);
                    // The failure message depends on whether the family is a cable tray fitting
                    // family, which happens in AtPoint mode.
                    if (fittingInstance == null)
                    {
                        transaction.RollBack();
                        return TrayPlacementExecutionResult.Failed(FittingPlacementSupport.IsCableTrayFittingFamily(family)
                            ? FittingPlacementSupport.BuildTrayFittingFailedMessageSafe()
                            : FittingPlacementSupport.BuildPointPlacementFailedMessageSafe());
                    }

                    // Size is applied and regenerated before orientation, so orientation works on
                    // the resized instance.
                    FittingPlacementSupport.ApplyGeometryParameters(fittingInstance, trayHeightValue, trayWidth);
                    document.Regenerate();
                    FittingPlacementSupport.OrientBeforeConnection(fittingInstance, request, pickResult);
                    document.Regenerate();

                    // The tray's element id, as a string, is written as the reference value.
                    FittingPlacementSupport.ApplyMetadataParameters(
                        fittingInstance,
                        pickResult.Tray.Id.ToString(),
                        trayElevation,
                        levelName,
                        noteText);

                    transaction.Commit();
                    return TrayPlacementExecutionResult.Success(
                        $"Элемент \"{request.CatalogItem.DisplayName}\" установлен.",
                        fittingInstance.Id);
                }
            }
            catch (Exception ex)
            {
                return TrayPlacementExecutionResult.Failed(ex.Message);
            }
        }
    }
}
