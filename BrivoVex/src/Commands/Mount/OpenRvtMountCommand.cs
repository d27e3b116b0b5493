/*
 * Opens the external mount project in the UI by appending ".rvt" to the configured name. When the
 * opener returns null, the command shows an error and fails.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using BrivoVex.Settings;
using EvleTra.Telemetry;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;

namespace BrivoVex.Commands.Mount;

[Transaction(TransactionMode.Manual)]
internal class OpenRvtMountCommand : TelemetryExternalCommandBase
{
    protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiapp = commandData.Application;
        var opened = ProjectOpener.OpenRvtProject(uiapp, StaticAppSettings.EXTERNAL_PROJECT_WITH_MOUNT + ".rvt");
        if (opened == null)
        {
		    NotificationManager.Show("Крепления", "Не удалось открыть проект.", NotificationType.ERROR);

            return Result.Failed;
        }

        return Result.Succeeded;
    }
}
