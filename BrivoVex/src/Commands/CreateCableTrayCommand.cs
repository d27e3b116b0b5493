/*
 * Shows a modal dialog for laying out cable trays, then hands the dialog's UtilityElements to an
 * end-of-command handler that deletes them and fills parameters on the cable trays that appeared.
 * Before the dialog opens, ExecuteCore records the ids of all cable trays already on the host.
 * After the dialog closes, it stores the route note and level name in fields. OnCommandEnded then
 * reads that snapshot and those fields, so ExecuteCore must run before the handler. The handler
 * first deletes the listed elements in one transaction. In a second transaction it writes the
 * level and note to each cable tray that is not in the snapshot, and the note to the fittings
 * attached to them.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using BrivoVex.Core;
using BrivoVex.Infrastructure;
using BrivoVex.ViewModels;
using BrivoVex.Views.Windows;
using EvleTra.Telemetry;
using EvleTra.Utils.Filters;
using EvleTra.Utils.Services;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System.Windows;
using View = Autodesk.Revit.DB.View;

namespace BrivoVex.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CreateCableTrayCommand : TelemetryExternalCommandBase
    {
        /// <summary>
        /// Static holder for the command data of the most recent run, overwritten each time
        /// ExecuteCore starts.
        /// </summary>
        public static class CommandDataPublic
        {
            public static Autodesk.Revit.UI.ExternalCommandData commandData { get; set; }
        }

        /// <summary>
        /// Ids of the cable trays that exist before the dialog opens; DoAdditionalActions subtracts
        /// them to find the new trays, so the field is null until ExecuteCore has run.
        /// </summary>
        private List<ElementId> cableTraysExistingIds;
        /// <summary>
        /// An empty level name is still written to the trays; an empty route note means no note is
        /// written to trays or fittings.
        /// </summary>
        private string levelName = string.Empty;
        private string routeNameNote = string.Empty;

        protected override Autodesk.Revit.UI.Result ExecuteCore(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            CommandDataPublic.commandData = commandData;
            var rDoc = commandData.Application.ActiveUIDocument.Document;
            var rDocHelper = new RDocHelper(rDoc);
            // Family documents are rejected before any collection or UI work.
            if (rDocHelper.IsOnFamilyStateErr())
                return Autodesk.Revit.UI.Result.Failed;

            var winService = new GetRevitWindowService(commandData);
            var win = winService.Get();

            // The snapshot has to be taken before the dialog, or trays added during the command
            // could not be told apart from older ones.
            cableTraysExistingIds = new FilterCollector(rDoc)
                .GetElementsOnHost(BuiltInCategory.OST_CableTray, false)
                .Select(el => el.Id)
                .ToList();

            CableTraysCreateMainWindow window = null;
            try
            {
                var mainVm = new CableTraysCreateMainVM(new AppStateCableTrayManager(rDoc));
                window = new CableTraysCreateMainWindow();
                window.Owner = win;
                window.DataContext = mainVm;
                window.ShowDialog();
                // If the DataContext is no longer a CableTraysCreateMainVM, mainVm becomes null
                // and the next line throws into the catch below, which returns Failed.
                mainVm = window.DataContext as CableTraysCreateMainVM;

                routeNameNote = mainVm.RouteName;
                if (mainVm.LevelForDrawSelected != null)
                    levelName = mainVm.LevelForDrawSelected.Name;

                // Keys are positions in UtilityElements. UniqueIds are stored instead of elements
                // so the handler can look them up after this command has returned.
                var newCableTraysIds = new Dictionary<int, object>();
                // Example: three utility elements give the keys 0, 1 and 2, each mapped to that
                // element's UniqueId string.
                for (int i = 0; i < mainVm.UtilityElements.Count; i++)
                    newCableTraysIds.Add(i, mainVm.UtilityElements[i].UniqueId);
                var customArgs = new EvleTra.Utils.EventsCustom.CustomEventArgs(newCableTraysIds);

                // Регистрация события до возвращения Result.Succeeded
                var rEvents = new EvleTra.Utils.EventsCustom.RevitCommandEndedMonitor(commandData.Application, customArgs);
                rEvents.CommandEnded += OnCommandEnded;

                // Succeeded is returned whatever the user did in the dialog; the handler is
                // registered either way.
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The window is closed only if it is still loaded, since the exception may come
                // before it was shown or after it had closed.
                if (window != null && window.IsLoaded)
                {
                    window.Close();
                }
                NotificationManager.Show("Создание лотков", ex.Message, NotificationType.Error);
                return Autodesk.Revit.UI.Result.Failed;
            }
        }

        private void OnCommandEnded(Document rDoc, EvleTra.Utils.EventsCustom.CustomEventArgs e)
        {
            // Deletion runs first, so the template elements are already gone when
            // DoAdditionalActions collects the new trays and are never given parameters.
            RemoveTemplateTrays(rDoc, e);
            DoAdditionalActions(rDoc);
        }

        private void RemoveTemplateTrays(Document rDoc, EvleTra.Utils.EventsCustom.CustomEventArgs e)
        {
            using (Transaction transaction = new Transaction(rDoc, "Удаление макета крепления"))
            {
                transaction.Start();

                var dicTrayIds = e.Args;
                foreach (var id in dicTrayIds.Values)
                {
                    // The lookup is by UniqueId string; an element that no longer exists yields
                    // null and is skipped rather than failing the transaction.
                    ElementId elId = rDoc.GetElement(id.ToString())?.Id;
                    if (elId != null)
                    {
                        rDoc.Delete(elId);
                    }
                }

                transaction.Commit();
            }
        }

        private void DoAdditionalActions(Document rDoc)
        {
            using (Transaction t = new Transaction(rDoc, "Установка параметров"))
            {
                t.Start();

                // New trays are the current set minus the snapshot; Except also drops duplicate
                // ids.
                var newTraysIds = new FilterCollector(rDoc)
                    .GetElementsOnHost(BuiltInCategory.OST_CableTray, false)
                    .Select(el => el.Id)
                    .ToList()
                    .Except(cableTraysExistingIds)
                    .ToList();

                foreach (var trayId in newTraysIds)
                {
                    Element trayEl = rDoc.GetElement(trayId);
                    // A new tray without this parameter (a project without it loaded) is skipped,
                    // as fittings are below. When no level was chosen, an empty string is written.
                    trayEl.LookupParameter(Settings.StaticAppSettings.SYNONIX_PREFICS + "Уровень")?.Set(levelName);
                    if (!string.IsNullOrEmpty(routeNameNote))
                    {
                        trayEl.LookupParameter(Settings.StaticAppSettings.ADSK_NOTE_PARAM)?.Set(routeNameNote);
                    }
                }

                if (!string.IsNullOrEmpty(routeNameNote))
                {
                    var updatedFittings = new HashSet<ElementId>();

                    foreach (var trayId in newTraysIds)
                    {
                        // Elements that are not CableTray, or that have no connector manager,
                        // contribute no fittings.
                        if (rDoc.GetElement(trayId) is not CableTray cableTray || cableTray.ConnectorManager == null)
                            continue;

                        foreach (Connector connector in cableTray.ConnectorManager.Connectors)
                        {
                            // Reference connectors are skipped, so only connectors that join
                            // elements are followed to fittings.
                            if (connector.ConnectorType == ConnectorType.Reference)
                                continue;

                            foreach (Connector refObj in connector.AllRefs)
                            {
                                // HashSet.Add returns false for a fitting that was already reached
                                // through another tray. For example, an elbow joining two new
                                // trays is written once, not twice.
                                if (refObj.Owner is FamilyInstance familyInstance &&
                                    familyInstance.Category?.Id.Value ==
                                    (int)BuiltInCategory.OST_CableTrayFitting &&
                                    updatedFittings.Add(familyInstance.Id))
                                {
                                    // Fittings that lack the note parameter are skipped silently.
                                    familyInstance.LookupParameter(Settings.StaticAppSettings.ADSK_NOTE_PARAM)?.Set(routeNameNote);
                                }
                            }
                        }
                    }
                }

                t.Commit();
            }
        }
    }
}
