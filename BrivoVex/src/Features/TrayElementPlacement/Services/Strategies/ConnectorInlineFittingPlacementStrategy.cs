/*
 * Places a cable tray fitting into a picked tray run so that it joins the connected chain of
 * trays. Place checks catalog compatibility and reads the tray's elevation, width, height, level
 * name and note before any model change. It then opens one transaction in which
 * TryInsertConnectorFitting either runs the union scenario or creates, sizes and orients a new
 * instance and connects it inside a subtransaction. On success, the fitting returned by the
 * insertion receives the tray's geometry and metadata. Any failed step rolls the transaction back
 * and returns a failed result carrying a message.
 */
using System;
using Autodesk.Revit.DB;
using BrivoVex.Features.TrayElementPlacement.Models;
using BrivoVex.Settings;

namespace BrivoVex.Features.TrayElementPlacement.Services.Strategies
{
    internal sealed class ConnectorInlineFittingPlacementStrategy : ITrayElementPlacementStrategy
    {
        /// <summary>
        /// Returns false for a null request or catalog item; otherwise the item must be a fitting,
        /// the mode must be IntoSystem and the family must be a cable tray fitting family, all at
        /// once.
        /// </summary>
        public bool CanHandle(TrayPlacementRequest request, Family family)
        {
            return request?.CatalogItem != null
                && request.CatalogItem.Kind == TrayPlacementKind.Fitting
                && request.UiOptions.FittingPlacementMode == FittingPlacementMode.IntoSystem
                && FittingPlacementSupport.IsCableTrayFittingFamily(family);
        }

        public TrayPlacementExecutionResult Place(Document document, Family family, TrayPlacementRequest request, TrayAxisPickResult pickResult)
        {
            try
            {
                string compatibilityMessage;
                if (!FittingPlacementSupport.ValidateCatalogCompatibilitySafe(document, request.CatalogItem, pickResult.Tray, out compatibilityMessage))
                    return TrayPlacementExecutionResult.Failed(compatibilityMessage);

                // The false argument differs from the at-point strategy, which passes true. A null
                // symbol is tolerated at this point because the union scenario never uses it; the
                // other path checks for null later.
                FamilySymbol symbol = FittingPlacementSupport.ResolveSymbol(document, family, pickResult.Tray, false);
                // Absolute elevation is the level elevation plus the tray offset, in Revit
                // internal feet: a level at 3.0 and an offset of 1.5 give 4.5.
                double trayElevation = pickResult.Tray.ReferenceLevel.Elevation
                    + pickResult.Tray.get_Parameter(BuiltInParameter.RBS_OFFSET_PARAM).AsDouble();
                double trayWidth = pickResult.Tray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).AsDouble();
                double trayHeightValue = pickResult.Tray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).AsDouble();
                // The level name falls back in order: the start level parameter's display string,
                // then the reference level name, then an empty string.
                string levelName = pickResult.Tray.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM)?.AsValueString()
                    ?? pickResult.Tray.ReferenceLevel?.Name
                    ?? string.Empty;
                string noteText = pickResult.Tray.LookupParameter(StaticAppSettings.ADSK_NOTE_PARAM)?.AsString() ?? string.Empty;

                using (Transaction transaction = new Transaction(document, "Встраивание фиттинга в лоток"))
                {
                    transaction.Start();
                    // The null check covers the union scenario. A symbol must be active before an
                    // instance of it can be created, and Regenerate applies the activation first.
                    if (symbol != null && !symbol.IsActive)
                    {
                        symbol.Activate();
                        document.Regenerate();
                    }

                    ConnectorFittingInsertionResult insertionResult = TryInsertConnectorFitting(
                        document,
                        family,
                        symbol,
                        request,
                        pickResult,
                        trayHeightValue,
                        trayWidth);
                    // A Succeeded status without an element id also counts as failure. The
                    // rollback discards everything done in the transaction, including an instance
                    // created before the connection attempt.
                    if (insertionResult.Status != ConnectorFittingInsertionStatus.Succeeded || insertionResult.FittingElementId == null)
                    {
                        transaction.RollBack();
                        return TrayPlacementExecutionResult.Failed(string.IsNullOrWhiteSpace(insertionResult.Message)
                            ? FittingPlacementSupport.BuildTrayFittingFailedMessageSafe()
                            : insertionResult.Message);
                    }

                    // Parameters go onto the element the insertion reports, which in the union
                    // scenario is not created by this class. The reference value comes from the
                    // insertion result rather than the tray id.
                    FamilyInstance fittingInstance = document.GetElement(insertionResult.FittingElementId) as FamilyInstance;
                    if (fittingInstance != null)
                    {
                        FittingPlacementSupport.ApplyGeometryParameters(fittingInstance, trayHeightValue, trayWidth);
                        FittingPlacementSupport.ApplyMetadataParameters(
                            fittingInstance,
                            insertionResult.TrayReferenceValue,
                            trayElevation,
                            levelName,
                            noteText);
                        document.Regenerate();
                    }

                    transaction.Commit();
                    // Any message from the insertion is appended after the standard success text.
                    return TrayPlacementExecutionResult.Success(
                        string.IsNullOrWhiteSpace(insertionResult.Message)
                            ? $"Фиттинг \"{request.CatalogItem.DisplayName}\" встроен в связанную цепочку лотков."
                            : $"Фиттинг \"{request.CatalogItem.DisplayName}\" встроен в связанную цепочку лотков. {insertionResult.Message}",
                        insertionResult.FittingElementId);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported as failed results instead of propagating to the caller.
                return TrayPlacementExecutionResult.Failed(ex.Message);
            }
        }

        /// <summary>
        /// Union-like items are passed straight to TryInsertUnionFitting. All other items need a
        /// symbol and go through create, size, orient, then connect.
        /// </summary>
        private static ConnectorFittingInsertionResult TryInsertConnectorFitting(
            Document document,
            Family family,
            FamilySymbol symbol,
            TrayPlacementRequest request,
            TrayAxisPickResult pickResult,
            double trayHeight,
            double trayWidth)
        {
            var insertionService = new CableTrayFittingInsertionService(document);

            if (ShouldUseUnionScenario(request))
                return insertionService.TryInsertUnionFitting(pickResult, request.CatalogItem);

            if (symbol == null)
                return ConnectorFittingInsertionResult.Failed(
                    FittingPlacementSupport.BuildMissingSymbolMessageSafe(document, pickResult.Tray, request.CatalogItem));

            FamilyInstance fittingInstance = FittingPlacementSupport.CreateFamilyInstance(document, family, symbol, pickResult);
            if (fittingInstance == null)
            {
                return ConnectorFittingInsertionResult.Failed(
                    $"Не удалось создать экземпляр выбранного фиттинга \"{request.CatalogItem.DisplayName}\" для встраивания в трассу.");
            }

            // Regenerate follows each step so that the next step works on updated geometry.
            FittingPlacementSupport.ApplyGeometryParameters(fittingInstance, trayHeight, trayWidth);
            document.Regenerate();
            FittingPlacementSupport.OrientBeforeConnection(fittingInstance, request, pickResult);
            document.Regenerate();

            // The subtransaction undoes only the connection attempt. The instance created above
            // stays in place until Place rolls back the outer transaction after this method
            // returns a failure.
            using (SubTransaction subTransaction = new SubTransaction(document))
            {
                subTransaction.Start();
                ConnectorFittingInsertionResult result = insertionService.TryInsertPlacedFitting(fittingInstance, request, pickResult);
                if (result.Status == ConnectorFittingInsertionStatus.Succeeded)
                {
                    subTransaction.Commit();
                    return result;
                }

                subTransaction.RollBack();
                return ConnectorFittingInsertionResult.Failed(string.IsNullOrWhiteSpace(result.Message)
                    ? $"Не удалось встроить выбранный фиттинг \"{request.CatalogItem.DisplayName}\" в разрыв кабельного лотка."
                    : result.Message);
            }
        }

        /// <summary>
        /// The union decision depends only on the catalog item, through the classifier.
        /// </summary>
        private static bool ShouldUseUnionScenario(TrayPlacementRequest request)
        {
            return FittingPlacementClassifier.IsUnionLike(request.CatalogItem);
        }
    }
}
