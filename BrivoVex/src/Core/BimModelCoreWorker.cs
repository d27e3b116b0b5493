/*
 * Creates a cable tray in the current Revit document from a catalogue tray type and creation
 * settings, and loads that type from an external project when it is missing.
 * CreateCableTrayOnModel looks the type up by name, ignoring case. If the type is not found, it
 * calls TryUploadFamilyToModelSpace, which opens the external project and first copies its cable
 * tray sizes in through TransferCableTraySizes. It then copies the named type, deletes the copied
 * elements and checks that the type is now found by name. A short hidden template tray is then
 * built with the requested size, level and offset, selected, and used as the source for Revit's
 * Create Similar command.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BrivoVex.Commands;
using BrivoVex.Models;
using BrivoVex.Settings;
using EvleTra.Utils.Filters;
using EvleTra.Utils.Services;
using EvleTra;
using System;
using System.Collections.Generic;
using System.Linq;
using EvleTra.Common;

namespace BrivoVex.Core
{
    internal class BimModelCoreWorker
    {
        /// <summary>
        /// The one document that every lookup, transaction and deletion in this class works on.
        /// </summary>
        Document rDoc { get; set; }
        public BimModelCoreWorker(Document rDoc)
        {
            this.rDoc = rDoc;
        }

        /// <summary>
        /// Создание лотка в модели Revit на основе выбранного типа и настроек.
        /// </summary>
        /// <param name="setts">Настройки создания лотка (уровень).</param>
        internal Element CreateCableTrayOnModel(TrayCreateSetts setts)
        {
            // The UI application comes from a static holder on the command rather than from rDoc,
            // so that holder must be filled before this runs; the selection and the posted command
            // act on whichever UI document is active.
            UIApplication uiApp = CreateCableTrayCommand.CommandDataPublic.commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Selection uiSelection = uiDoc.Selection;
            ElementId viewId = rDoc.ActiveView.Id;
            // The level is resolved through its UniqueId; if the level is not in this document,
            // GetElement returns null and reading Id throws.
            ElementId levelId = rDoc.GetElement(setts.LevelForDraw.UniqueId).Id;

            // Ищем тип лотка по имени
            Element tray = new FilterCollector(rDoc).GetElementsOnHost(BuiltInCategory.OST_CableTray, true)
                                .FirstOrDefault(x => StrComparators.EqualsIgnoreCase(x.Name, setts.CableTray.RevitName, StringComparison.InvariantCultureIgnoreCase));

            // Only one load attempt is made, and its error text is raised as an
            // InvalidOperationException.
            if (tray == null)
            {
                if (!TryUploadFamilyToModelSpace(setts.CableTray.RevitName, out string uploadError))
                {
                    throw new InvalidOperationException(uploadError);
                }

                // The lookup runs again because the first collector result was taken before the
                // type was copied in.
                tray = new FilterCollector(rDoc).GetElementsOnHost(BuiltInCategory.OST_CableTray, true)
                                .FirstOrDefault(x => StrComparators.EqualsIgnoreCase(x.Name, setts.CableTray.RevitName, StringComparison.InvariantCultureIgnoreCase));
            }

            // This covers a load that reports success while this name match still finds nothing.
            if (tray == null)
            {
                throw new InvalidOperationException($"Тип лотка '{setts.CableTray.RevitName}' не найден в проекте и не был загружен автоматически.");
            }

            ElementId elementId = tray.Id;
            // Height, width and offset come from the settings in millimetres and are converted to
            // feet when set, for example 100 mm becomes about 0.328 ft.
            double height = setts.CableTray.Height;

            double width = setts.CableTray.Width;
            double heightFromLevel = setts.HeightFromLevel;
            Autodesk.Revit.DB.Electrical.CableTray cableTray = null;
            try
            {
                using (Transaction trs = new Transaction(rDoc))
                {
                    trs.Start("Создание шаблона лотка");

                    // The template is a 0.1 ft segment along X from the origin and exists only to
                    // carry the type, size, level and offset.
                    cableTray = Autodesk.Revit.DB.Electrical.CableTray.Create(
                        rDoc,
                        elementId,
                        new XYZ(0, 0, 0),
                        new XYZ(0.1, 0, 0),
                        levelId);

                    View currentView = rDoc.ActiveView;
                    // The template is hidden in the active view only when the element allows it,
                    // which avoids an exception on elements that cannot be hidden.
                    if (cableTray.CanBeHidden(currentView))
                    {
                        currentView.HideElements(new List<ElementId>() { cableTray.Id });
                    }
                    cableTray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).Set(MeasureUnit.MmToFeet(height)); // высота
                    cableTray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).Set(MeasureUnit.MmToFeet(width)); // ширина
                    cableTray.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM).Set(levelId); // уровень
                    cableTray.LevelOffset = MeasureUnit.MmToFeet(heightFromLevel);
                    // This commit must come first so that the tray and its parameters exist before
                    // it is selected.
                    trs.Commit();

                    // создание подобного лотка

                    trs.Start("Создание подобного лотка");
                    // The selected template becomes the source for Create Similar; PostCommand
                    // only queues the command, which Revit runs after this API call has returned.
                    uiSelection.SetElementIds(new List<ElementId>() { cableTray.Id });
                    uiApp.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.CreateSimilar));
                    trs.Commit();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            // The returned template tray stays in the model and remains hidden in that view.
            return cableTray;
        }

        /// <summary>
        /// Загрузка семейства типа лотка из внешнего документа в текущую модель.
        /// </summary>
        /// <param name="familyTypeName">Имя типа кабельного лотка Revit.</param>
        /// <param name="error">Сообщение об ошибке.</param>
        /// <returns>True, если тип загружен или уже найден в проекте.</returns>
        internal bool TryUploadFamilyToModelSpace(string familyTypeName, out string error)
        {
            // The error text stays empty on success.
            error = string.Empty;

            Document externalDoc = null;

            try
            {
                UtilFilesUploadService service = new UtilFilesUploadService(rDoc);
                // The external project path comes from the settings, and a null document is
                // reported as an error.
                externalDoc = service.UploadRvtByAssemblyPath(StaticAppSettings.EXTERNAL_PROJECT_WITH_FAMILES);
                if (externalDoc == null)
                {
                    error = $"Не удалось открыть внешний документ '{StaticAppSettings.EXTERNAL_PROJECT_WITH_FAMILES}'.";
                    return false;
                }

                // Sizes are transferred before the type is copied; failures in the transfer only
                // raise notifications and do not stop the load.
                TransferCableTraySizes(externalDoc);

                ElementId[] copiedElements = service.UploadFamilyFromExternalRVT(
                    externalDoc,
                    BuiltInCategory.OST_CableTray,
                    familyTypeName,
                    true).ToArray();

                // Zero copied elements means the type name was not matched in the external
                // document.
                if (copiedElements.Length == 0)
                {
                    error = $"Тип лотка '{familyTypeName}' не найден во внешнем документе:{Environment.NewLine}{externalDoc.PathName}";
                    return false;
                }

                // The copied elements are removed in their own transaction, after which the type
                // is expected to remain.
                using (Transaction trs = new Transaction(rDoc, "Удаление временного лотка"))
                {
                    trs.Start();
                    rDoc.Delete(copiedElements);
                    trs.Commit();
                }

                // Success is decided by this name check after deletion, not by the number of
                // copied elements.
                bool existsInCurrentDoc = new FilterCollector(rDoc)
                    .GetElementsOnHost(BuiltInCategory.OST_CableTray, true)
                    .Any(element => StrComparators.EqualsIgnoreCase(element.Name, familyTypeName, StringComparison.InvariantCultureIgnoreCase));

                if (!existsInCurrentDoc)
                {
                    error = $"Тип лотка '{familyTypeName}' не появился в проекте после копирования.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception is turned into an error message and a false result instead of
                // being thrown.
                error = $"Ошибка загрузки типа лотка '{familyTypeName}': {ex.Message}";
                return false;
            }
            finally
            {
                // On every path, including early returns, the external document is closed without
                // saving while it is still valid, and close errors are swallowed so they cannot
                // replace the result.
                if (externalDoc?.IsValidObject == true)
                {
                    try
                    {
                        externalDoc.Close(false);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Adds to rDoc every source cable tray size whose nominal diameter is not already present,
        /// and reports problems through notifications instead of throwing.
        /// </summary>
        private void TransferCableTraySizes(Document sourceDoc)
        {
            try
            {
                CableTraySizes sourceSizes = CableTraySizes.GetCableTraySizes(sourceDoc);
                if (sourceSizes == null)
                {
                    QuaneDex.Notifications.NotificationManager.Show(
                        "Размеры лотков",
                        "Не удалось получить размеры кабельных лотков из внешнего документа.",
                        QuaneDex.Notifications.Enums.NotificationType.Error);
                    return;
                }

                CableTraySizeIterator iterator = sourceSizes.GetCableTraySizesIterator();
                // An empty source ends the method silently; otherwise the iterator now sits on the
                // first size, which is why the loop below is a do-while.
                if (!iterator.MoveNext())
                {
                    return;
                }

                CableTraySizes targetSizes = CableTraySizes.GetCableTraySizes(rDoc);
                if (targetSizes == null)
                {
                    QuaneDex.Notifications.NotificationManager.Show(
                        "Размеры лотков",
                        "Не удалось получить размеры кабельных лотков в текущем документе.",
                        QuaneDex.Notifications.Enums.NotificationType.Error);
                    return;
                }

                // Matching uses exact double equality on NominalDiameter only, so a source size of
                // 0.5 ft is skipped when the target already has 0.5 ft, even if its inner or outer
                // diameter differs.
                HashSet<double> existingDiameters = new HashSet<double>();
                CableTraySizeIterator existingIterator = targetSizes.GetCableTraySizesIterator();
                while (existingIterator.MoveNext())
                {
                    existingDiameters.Add(existingIterator.Current.NominalDiameter);
                }

                List<MEPSize> newSizes = new List<MEPSize>();
                do
                {
                    MEPSize sourceSize = iterator.Current;
                    if (!existingDiameters.Contains(sourceSize.NominalDiameter))
                    {
                        // Each new size is rebuilt from the source size's values.
                        newSizes.Add(new MEPSize(
                            sourceSize.NominalDiameter,
                            sourceSize.InnerDiameter,
                            sourceSize.OuterDiameter,
                            sourceSize.UsedInSizeLists,
                            sourceSize.UsedInSizing));
                    }
                }
                while (iterator.MoveNext());

                if (newSizes.Count == 0)
                {
                    return;
                }

                // All additions share one transaction, and each AddSize failure is swallowed
                // separately so that one rejected size does not roll back the others; for example,
                // 5 new sizes with 1 rejected gives added = 4.
                using (Transaction trs = new Transaction(rDoc, "Перенос размеров кабельных лотков."))
                {
                    trs.Start();
                    int added = 0;
                    foreach (MEPSize size in newSizes)
                    {
                        try
                        {
                            targetSizes.AddSize(size);
                            added++;
                        }
                        catch
                        {
                        }
                    }
                    trs.Commit();

                    // A success notice appears only when at least one size was actually added.
                    if (added > 0)
                    {
                        QuaneDex.Notifications.NotificationManager.Show(
                            "Размеры лотков",
                            $"Добавлено {added} новых размеров кабельных лотков.",
                            QuaneDex.Notifications.Enums.NotificationType.Success);
                    }
                }
            }
            catch (Exception ex)
            {
                QuaneDex.Notifications.NotificationManager.Show(
                    "Размеры лотков",
                    "Не удалось перенести размеры кабельных лотков: " + ex.Message,
                    QuaneDex.Notifications.Enums.NotificationType.Error);
            }
        }
    }
}
