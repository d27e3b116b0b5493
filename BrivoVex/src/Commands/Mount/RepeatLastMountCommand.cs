/*
 * Re-runs the last successful mount placement using saved settings. The general settings file must
 * mark a previous run as succeeded, and the family state check must pass. Its stored type name
 * then picks a placement strategy and the pair of form-settings and mapper types. A deferred
 * factory is handed to MountPlacementService; it loads the per-type settings, makes sure the
 * chosen mount family is in this document and maps the settings into the model. A notification
 * reports the created count.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrivoVex.Infrastructure;
using BrivoVex.Services;
using BrivoVex.Services.Strategies;
using BrivoVex.Settings;
using EvleTra.SettingsManagement;
using EvleTra.Telemetry;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;

namespace BrivoVex.Commands.Mount;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal class RepeatLastMountCommand : TelemetryExternalCommandBase
{
    protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
        var rDoc = uidoc.Document;
        var selection = uidoc.Selection;

        // 1. Читаем пользовательский settings файл
        var generalSettings = new JsonSettingsManager<CommonCommandSettings>(CommonCommandSettings.CONFIG_NAME);
        generalSettings.Deserialize();
        // Without a recorded success there is nothing to repeat, so the command is cancelled
        // rather than failed.
        if (!generalSettings.Dataset.IsSucceeded)
        {
            NotificationManager.Show("Повтор креплений", "Отменено. Нет успешно завершенных команд расстановки креплений.", NotificationType.WARNING);
            return Result.Cancelled;
        }

        // 2. Проверяем что семейства загружены
        var helper = new RDocHelper(rDoc);
        if (helper.IsOnFamilyStateErr())
            return Result.Cancelled;

        // 3. Восстановливаем которое крепление было выбрано
        string typeName = generalSettings.Dataset.SettingsType;

        IMountStrategy? strategy = null;
        Func<Models.MountOnRvtModel>? getModelFromSettings = null;

        // The stored type name must match one of these strings exactly, case included; any other
        // value, null among them, ends in the error branch.
        switch (typeName)
        {
            case "CeilingMountVM":
                strategy = new CeilingMountStrategy();
                // The lambda is not run here; it captures typeName, rDoc and strategy, and runs
                // only when the placement service invokes it.
                getModelFromSettings = () => GetModelFromSettings<CeilingMountFormSettings, CeilingMountsMapSettings>(typeName, rDoc, strategy);
                break;

            case "FloorMountVM":
                strategy = new FloorMountStrategy();
                getModelFromSettings = () => GetModelFromSettings<FloorMountFormSettings, FloorMountsMapSettings>(typeName, rDoc, strategy);
                break;

            case "VerticalMountVM":
                strategy = new VerticalMountStrategy();
                getModelFromSettings = () => GetModelFromSettings<VerticalMountFormSettings, VerticalMapSettings>(typeName, rDoc, strategy);
                break;

            case "WallMountVM":
                strategy = new WallMountStrategy();
                getModelFromSettings = () => GetModelFromSettings<WallMountFormSettings, WallMountsMapSettings>(typeName, rDoc, strategy);
                break;

            default:
                NotificationManager.Show("Повтор креплений", $"Неизвестный тип крепления: {typeName}.", NotificationType.ERROR);
                return Result.Failed;
        }

        // 4. Запускаем logic.
        if (strategy != null && getModelFromSettings != null)
        {
            try
            {
                var placementService = new MountPlacementService(rDoc, selection, strategy);
                var res = placementService.Execute(getModelFromSettings);

                // The success message appears only when something was created; a successful run
                // that placed nothing returns quietly.
                if (res == Result.Succeeded && placementService.LastCreatedMountCount > 0)
                {
                    NotificationManager.Show("Повтор креплений",
                        $"Расставлено креплений: {placementService.LastCreatedMountCount}.",
                        NotificationType.MESSAGE);
                }

                return res;
            }
            catch (Exception ex)
            {
                // Exceptions from the placement service, or from the factory if the service calls
                // it inside Execute, are shown and reported as Failed.
                NotificationManager.Show("Повтор креплений", $"Ошибка при повторе команды: {ex.Message}", NotificationType.ERROR);
                return Result.Failed;
            }
        }

        return Result.Failed;
    }

    private Models.MountOnRvtModel GetModelFromSettings<TSettings, TMapper>(
        string settingsName,
        Document doc,
        IMountStrategy strategy)
        where TSettings : MountFormSettingsBase, new()
        where TMapper : Infrastructure.IUserSelectMapper, new()
    {
        // The per-type settings file shares its name with the stored type name, for example
        // "WallMountVM".
        var manager = new JsonSettingsManager<TSettings>(settingsName);
        manager.Deserialize();
        var settings = manager.Dataset;

        if (settings.TypeOfMountSelected != null && !string.IsNullOrEmpty(settings.TypeOfMountSelected.Name))
        {
            string name = settings.TypeOfMountSelected.Name;
            var projectFamilyService = new ProjectFamilyService(doc);
            var existingFamily = projectFamilyService.FindExisting(name);

            if (existingFamily == null)
            {
                try
                {
                    string familyToLoadName = name;
                    // The compare ignores case; when the saved name equals the strategy's search
                    // name, the family is loaded from the strategy's file name instead of a file
                    // named after the mount.
                    if (string.Equals(name, strategy.MountSearchName, StringComparison.OrdinalIgnoreCase))
                    {
                        familyToLoadName = strategy.FamilyFileName;
                    }
                    existingFamily = projectFamilyService.EnsureLoaded(name, familyToLoadName);
                }
                catch { }
            }

            if (existingFamily != null)
            {
                // The UniqueId is overwritten with that of the family found or loaded in this
                // document, so the mapped model points to an element that exists here.
                settings.TypeOfMountSelected.UniqueId = existingFamily.UniqueId;
            }
        }

        var mapper = new TMapper();
        mapper.DoMap(settings);
        
        // The cast assumes the mapper produced a MountOnRvtModel; any other result throws
        // InvalidCastException to the caller.
        return (Models.MountOnRvtModel)mapper.MapResult;
    }
}
