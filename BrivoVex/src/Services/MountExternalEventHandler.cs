/*
 * Runs mount work on the Revit API thread for a view model stored beforehand by SetRequest.
 * Execute returns early when no view model is set or the document helper reports a family-state
 * error, then branches on CurrentAction. The select-only path lets the user pick trays, sums up
 * their marks and coatings, and narrows the mount types to compatible families. The create path
 * loads the chosen family, checks that it has a type for each mark/coating pair of the trays in
 * scope, and runs MountPlacementService with a strategy picked by location. Outcomes go back
 * through the view model's status text and color and through notifications.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;
using Autodesk.Revit.UI;
using BrivoVex.Infrastructure;
using BrivoVex.Models;
using BrivoVex.Services.Strategies;
using BrivoVex.Settings;
using BrivoVex.ViewModels;
using EvleTra.SettingsManagement;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.Services;

internal class MountExternalEventHandler : IExternalEventHandler
{
    // --- СВЯЗЬ ВМЕСТО ПЕРЕДАЧИ ПАРАМЕТРОВ ---
    private UnifiedMountVM _currentVm;

    // Метод для установки задачи перед запуском ExternalEvent
    public void SetRequest(UnifiedMountVM vmToProcess)
    {
        _currentVm = vmToProcess;
    }

    // Метод вызывается Revit'ом автоматически
    public void Execute(UIApplication uiapp)
    {
        // Without a prior SetRequest nothing happens and no status is reported.
        if (_currentVm == null) return;

        var ui = uiapp.ActiveUIDocument;
        var doc = ui.Document;

        var helper = new RDocHelper(doc);

        // Stops before any selection or placement work when the helper flags the document state;
        // the check itself lives in RDocHelper.
        if (helper.IsOnFamilyStateErr())
            return;

        // Failures from either path that are not caught inside it end here as an error
        // notification plus a disabled-color status, such as a selection error or an unknown
        // location in GetStrategyByVm.
        try
        {
            if (_currentVm.CurrentAction == MountActionType.SelectOnly)
            {
                ProcessSelectOnlyAction(doc, ui);
                // Returning here ensures a select-only request never creates mounts.
                return;
            }

            ProcessCreateAction(doc, ui);
        }
        catch (Exception ex)
        {
            NotificationManager.Show("Крепления", ex.Message, NotificationType.Error);
            _currentVm.AppStateInfo = "Ошибка выполнения.";
            _currentVm.AppStateInfoTextColor = UnifiedMountVM.DisableTextColorBrush;
        }
    }

    private void ProcessSelectOnlyAction(Document doc, UIDocument uidoc)
    {
        var selectionService = new CableTraySelectionService(doc, uidoc.Selection);
        var selectedTrays = selectionService.Collect("Выберите лотки для дальнейшей работы", true, true);

        // An empty or null pick counts as a cancel: the tray type list is emptied and the family
        // filter is called with null, unlike the empty list passed when lookup finds nothing.
        if (selectedTrays == null || selectedTrays.Count == 0)
        {
            _currentVm.AppStateInfo = "Выбор отменен.";
            _currentVm.UpdateTrayTypes(new List<string>());
            _currentVm.FilterTypesByFamilyNames(null);
            return;
        }

        var ids = selectedTrays.Select(t => t.Id).ToList();
        // Makes the picked trays the active Revit selection.
        uidoc.Selection.SetElementIds(ids);

        var infoService = new TraySelectionInfoService(doc);
        TraySelectionInfo info = infoService.Collect(selectedTrays);

        _currentVm.UpdateTrayTypes(info.Articles.ToList());

        try
        {
            _currentVm.AppStateInfo = $"Выбрано {ids.Count} лотков. Марок: {info.Marks.Count}, покрытий: {info.Coatings.Count}.";
            _currentVm.AppStateInfoTextColor = UnifiedMountVM.EnableTextColorBrush;

            // With no mark/coating pairs the family lookup is skipped; the finally block still
            // runs and reopens the window.
            if (info.MarkCoatingPairs.Count == 0)
            {
                _currentVm.AppStateInfo = "Не удалось извлечь марку/покрытие из выбранных лотков.";
                _currentVm.FilterTypesByFamilyNames(null);
                _currentVm.AppStateInfoTextColor = UnifiedMountVM.DisableTextColorBrush;
                _currentVm.ForceManualSelection = false;
                return;
            }

            var mountService = new MountService();
            // Errors from this lookup land in the catch below and are reported as a database query
            // error.
            List<string> compatibleFamilyNames = mountService.GetCompatibleFamilyNamesForMarkCoatingPairs(info.MarkCoatingPairs);

            if (compatibleFamilyNames.Count > 0)
            {
                _currentVm.FilterTypesByFamilyNames(compatibleFamilyNames);
                _currentVm.AppStateInfo = $"Найдено семейств: {compatibleFamilyNames.Count}.";
                _currentVm.AppStateInfoTextColor = UnifiedMountVM.EnableTextColorBrush;

                // Keeps the current mount type if its Name is among the compatible families;
                // otherwise takes the first entry of TypesOfMount, and leaves the choice unchanged
                // if that list is empty.
                if (_currentVm.TypeOfMountSelected == null || !compatibleFamilyNames.Contains(_currentVm.TypeOfMountSelected.Name))
                {
                    var firstValid = _currentVm.TypesOfMount.FirstOrDefault();
                    if (firstValid != null) _currentVm.TypeOfMountSelected = firstValid;
                }
            }
            else
            {
                // An empty list here, not null, passes the filter an explicit empty set of
                // compatible families.
                _currentVm.FilterTypesByFamilyNames(new List<string>());
                _currentVm.AppStateInfo = "Не найдено подходящих семейств для выбранных марок/покрытий.";
                _currentVm.AppStateInfoTextColor = UnifiedMountVM.DisableTextColorBrush;
            }
        }
        catch (Exception ex)
        {
            _currentVm.FilterTypesByFamilyNames(null);
            _currentVm.AppStateInfo = "Ошибка запроса к БД: " + ex.Message;
            _currentVm.AppStateInfoTextColor = UnifiedMountVM.DisableTextColorBrush;
        }
        finally
        {
            // Runs on every exit from this try, including the early return above, so the window
            // reopens after each pick that got past the cancel check.
            _currentVm.ForceManualSelection = false;
            _currentVm.ShowAssociatedWindow();
        }
    }

    private void ProcessCreateAction(Document doc, UIDocument uidoc)
    {
        // An unknown Location throws NotImplementedException, which Execute catches and reports.
        var strategy = GetStrategyByVm(_currentVm);
        var createCommand = new MountPlacementService(doc, uidoc.Selection, strategy);

        // A chosen mount type's Name serves as both search name and family file name; with none
        // chosen, both fall back to the strategy's defaults.
        string mountSearchName = _currentVm.TypeOfMountSelected?.Name ?? strategy.MountSearchName;
        string selectedFamilyFileName = _currentVm.TypeOfMountSelected?.Name ?? strategy.FamilyFileName;

        Family family;
        try
        {
            var projectFamilyService = new ProjectFamilyService(doc);
            family = projectFamilyService.EnsureLoaded(mountSearchName, selectedFamilyFileName);
        }
        catch (Exception ex)
        {
            NotificationManager.Show(
                "Крепления",
                $"Не удалось подготовить семейство '{selectedFamilyFileName}': {ex.Message}",
                NotificationType.Error);
            // A load failure stops placement with only a notification; the status text is left as
            // it was.
            return;
        }

        if (_currentVm.TypeOfMountSelected != null)
        {
            // Stores on the chosen type the UniqueId of the family as it now exists in the
            // project.
            _currentVm.TypeOfMountSelected.UniqueId = family.UniqueId;
        }

        // Placement is skipped when the family lacks a required type; ValidateFamilySymbols has
        // already shown which ones.
        if (!ValidateFamilySymbols(doc, uidoc, family))
            return;

        // MapMountParams is passed uncalled, so the view model is mapped only if and when the
        // placement flow asks for parameters.
        var result = createCommand.Execute(MapMountParams);

        if (result == Result.Succeeded)
        {
            _currentVm.ForceManualSelection = false;
            _currentVm.AppStateInfo = "Крепления успешно созданы.";
            _currentVm.AppStateInfoTextColor = UnifiedMountVM.EnableTextColorBrush;
            // Settings are written only after a successful run, recording which location
            // succeeded.
            SaveSuccessSettings(_currentVm);
            _currentVm.UpdateAvailabilityStatus();

            // A succeeded run that created zero mounts updates the status text but shows no
            // success notification.
            if (createCommand.LastCreatedMountCount > 0)
            {
                NotificationManager.Show(
                    "Крепления",
                    $"Расставлено креплений: {createCommand.LastCreatedMountCount}.",
                    NotificationType.Success);
            }
        }
        else if (result == Result.Cancelled)
            _currentVm.AppStateInfo = "Отменено.";

        MountOnRvtModel MapMountParams()
        {
            var mapper = GetMapperByVm(_currentVm);
            mapper.DoMap(_currentVm);

            // The cast throws InvalidCastException if the mapper's result is not a
            // MountOnRvtModel.
            return (MountOnRvtModel)mapper.MapResult;
        }
    }

    // --- ВСПОМОГАТЕЛЬНЫЕ МЕТОДЫ ---
    private bool ValidateFamilySymbols(Document doc, UIDocument uidoc, Family family)
    {
        // Checks that the family holds a type named MARK_COATING for each mark/coating pair of the
        // trays in scope; when a tray type is chosen, trays are first narrowed to those whose
        // article parameter equals it after trimming, ignoring case.
        var selectionService = new CableTraySelectionService(doc, uidoc.Selection);
        IList<CableTray> selectedTrays = selectionService.Collect(string.Empty, false, false);
        if (selectedTrays != null && selectedTrays.Count > 0 && !string.IsNullOrEmpty(_currentVm.SelectedTrayType))
        {
            string filterValue = _currentVm.SelectedTrayType.Trim();
            selectedTrays = selectedTrays.Where(t =>
            {
                var val = BrivoVex.Infrastructure.Utilities.ElementParameterHelper.GetParameterValue(
                    t, StaticAppSettings.SYNONIX_ARTICLE_PARAM, doc);
                // Trays with an empty article value never match the filter.
                return !string.IsNullOrEmpty(val) && 
                       string.Equals(val.Trim(), filterValue, StringComparison.OrdinalIgnoreCase);
            }).ToList();
        }
        // With no trays to check there is nothing to validate, so placement is allowed.
        if (selectedTrays == null || selectedTrays.Count == 0) return true;

        var info = new TraySelectionInfoService(doc).Collect(selectedTrays);
        // Example: mark "m1" and coating "c2" give the expected type name "M1_C2"; matching below
        // ignores case as well.
        var requiredPairs = info.MarkCoatingPairs.Select(pair => new { Mark = pair.MarkName.ToUpperInvariant(), Coating = pair.CoatingName.ToUpperInvariant() }).ToList();
        // Trays from which no pair could be read also let placement proceed.
        if (requiredPairs.Count == 0) return true;

        var loadedSymbols = family.GetFamilySymbolIds()
            .Select(id => doc.GetElement(id) as FamilySymbol)
            .Where(symbol => symbol is not null)
            .ToList();

        List<string> missingTypeNames = new List<string>();
        foreach (var pair in requiredPairs)
        {
            string expectedTypeName = $"{pair.Mark}_{pair.Coating}";
            bool exists = loadedSymbols.Any(symbol =>
                string.Equals(symbol.Name, expectedTypeName, StringComparison.OrdinalIgnoreCase));

            if (!exists)
            {
                missingTypeNames.Add(expectedTypeName);
            }
        }

        // All missing names go into one notification and false stops placement.
        if (missingTypeNames.Count > 0)
        {
            NotificationManager.Show(
                "Крепления",
                $"В семействе '{family.Name}' не найдены типы: {string.Join(", ", missingTypeNames)}.",
                NotificationType.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Name Revit reports for this handler.
    /// </summary>
    public string GetName() => "SYNONIX Mount Placement Handler";

    private IMountStrategy GetStrategyByVm(UnifiedMountVM uvm) => uvm.Location switch
    {
        MountLocation.Ceiling => new CeilingMountStrategy(),
        MountLocation.Floor => new FloorMountStrategy(),
        MountLocation.Wall => new WallMountStrategy(),
        MountLocation.Vertical => new VerticalMountStrategy(),
        _ => throw new NotImplementedException("Неизвестный тип VM")
    };

    /// <summary>
    /// The same mapper type is returned whatever the view model holds.
    /// </summary>
    private Infrastructure.IUserSelectMapper GetMapperByVm(UnifiedMountVM vm) => new UnifiedMountsMapVM();

    private void SaveSuccessSettings(UnifiedMountVM uvm)
    {
        // An unrecognized location is saved as "UnknownMountVM" instead of throwing.
        string settingsType = uvm.Location switch
        {
            MountLocation.Ceiling => "CeilingMountVM",
            MountLocation.Floor => "FloorMountVM",
            MountLocation.Wall => "WallMountVM",
            MountLocation.Vertical => "VerticalMountVM",
            _ => "UnknownMountVM"
        };

        var currentSettings = new CommonCommandSettings
        {
            CommandName = "CreateMountCommand",
            IsSucceeded = true,
            SettingsType = settingsType
        };
        // Persists the record through JsonSettingsManager under CONFIG_NAME.
        var settingsManager = new JsonSettingsManager<CommonCommandSettings>(CommonCommandSettings.CONFIG_NAME, currentSettings);
        settingsManager.Serialize();
    }
}
