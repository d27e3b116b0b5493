/*
 * Refreshes cable tray and fitting parameters in the active document, then copies in template
 * schedules from an external project. A parameter update failure is reported and stops the command
 * before any copying. The source project is searched for schedules whose names contain a fixed
 * marker. Those whose exact names already exist in the document are skipped, and the rest are
 * copied in one transaction. Notifications report how many were loaded and, separately, how many
 * were already present, with up to three of their names.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using EvleTra.Telemetry;
using EvleTra.Utils.Services;
using BrivoVex.Services;
using BrivoVex.Settings;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;

namespace BrivoVex.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal class LoadRevitSchedules : TelemetryExternalCommandBase
{
    protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        Document doc = commandData.Application.ActiveUIDocument.Document;

        

        try
        {
            CableTrayParamUpdater.UpdateCableTrayAndFittingParameters(doc);
        }
        catch (Exception ex)
        {
            NotificationManager.Show("Спецификации", "Ошибка при обновлении параметров:\n" + ex.Message, NotificationType.ERROR);
 
            return Result.Failed;
        }



        List<ViewSchedule> toCopy = [];
        List<string> alreadyInProject = [];

        var copyOptions = new CopyPasteOptions();
        // When a copied schedule brings types whose names clash with existing ones, the handler
        // keeps the destination document's types.
        copyOptions.SetDuplicateTypeNamesHandler(new ReplaceFamily());

        Document? sourceDoc = new UtilFilesUploadService(doc).UploadRvtByAssemblyPath(StaticAppSettings.EXTERNAL_PROJECT_WITH_FAMILES);

        var sourceSchedules = new FilteredElementCollector(sourceDoc)
            .OfClass(typeof(ViewSchedule))
            .Cast<ViewSchedule>()
            .Where(s => s.Name.Contains("SYNONIX_О_МКНС"))
            .ToList();

        // The set uses the default string comparer, so the name match is exact and case-sensitive:
        // "Ab" and "AB" count as different schedules.
        var destScheduleNames = new HashSet<string>(new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSchedule))
            .Cast<ViewSchedule>()
            .Select(s => s.Name));

        foreach (var schedule in sourceSchedules)
        {
            if (destScheduleNames.Contains(schedule.Name))
                alreadyInProject.Add(schedule.Name);
            else
                toCopy.Add(schedule);
        }

        if (toCopy.Count > 0)
        {
            using (Transaction tx = new(doc, "Копирование спецификаций"))
            {
                tx.Start();
                // A null transform copies without any offset; all chosen schedules are copied in
                // one call, so they are committed together.
                ElementTransformUtils.CopyElements(
                    sourceDoc,
                    toCopy.Select(s => s.Id).ToList(),
                    doc,
                    null,
                    copyOptions);
                tx.Commit();
            }

            NotificationManager.Show("Спецификации", $"Загружено новых спецификаций: {toCopy.Count}.", NotificationType.MESSAGE);
        }
        else
        {
            NotificationManager.Show("Спецификации", "Нет новых спецификаций для загрузки.", NotificationType.WARNING);
        }

        if (alreadyInProject.Count > 0)
        {
            // The reported count includes every skipped schedule, but the names are de-duplicated
            // case-insensitively and cut to three; for example, 5 skipped with 5 distinct names
            // shows "5", three names and then "...".
            var names = alreadyInProject.Distinct(StringComparer.CurrentCultureIgnoreCase).Take(3).ToList();
            string tailMsg = $"Уже были в проекте: {alreadyInProject.Count}.";
            if (names.Count > 0)
            {
                tailMsg += Environment.NewLine +
                           Environment.NewLine +
                           string.Join(Environment.NewLine, names);

                if (alreadyInProject.Count > names.Count)
                    tailMsg += Environment.NewLine + "...";
            }

            NotificationManager.Show("Спецификации", tailMsg, NotificationType.WARNING);
        }

        return Result.Succeeded;
    }


    public class ReplaceFamily : IDuplicateTypeNamesHandler
    {
        /// <summary>
        /// Every duplicate-type prompt is answered the same way, so existing types in the project
        /// are never replaced.
        /// </summary>
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
        {
            return DuplicateTypeAction.UseDestinationTypes;
        }
    }
}
