/*
 * Opens a fixed folder under the user's roaming application-data directory in Windows Explorer,
 * and reports an error if the folder is missing or launching fails.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.IO;
using EvleTra.Telemetry;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;

namespace BrivoVex.Commands.Mount;

[Transaction(TransactionMode.Manual)]
internal class OpenFolderMountCommand : TelemetryExternalCommandBase
{
    protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The path is built from the roaming AppData root returned by GetFolderPath plus fixed
            // segments, so it differs for each Windows user.
            string folder = Path.Combine(appData, "Autodesk", "Revit", "Addins", "Common", "SYNONIX", "Resources", "Assets", "Projects");

            if (!Directory.Exists(folder))
            {
			    NotificationManager.Show("Крепления", $"Папка не найдена:\n{folder}", NotificationType.ERROR);

                return Result.Failed;
            }

            // The folder is handed to explorer.exe as its argument; the command returns at once
            // without waiting for the window.
            System.Diagnostics.Process.Start("explorer.exe", folder);

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
		    NotificationManager.Show("Крепления", ex.Message, NotificationType.ERROR);

            return Result.Failed;
        }
    }
}
