/*
 * Opens the support page from settings and returns the Revit result itself; any exception from
 * starting the process yields Failed instead of propagating.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrivoVex.Settings;
using EvleTra.Telemetry;

namespace BrivoVex.Commands.Minor
{
    [Transaction(TransactionMode.Manual)]
    public class ShowGuideCommand : TelemetryExternalCommandBase
    {
        protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // UseShellExecute set to true makes the system's default handler open the URL
                // rather than running it as an executable.
                Process.Start(new ProcessStartInfo { FileName = StaticAppSettings.SYNONIX_SUPPORT_PAGE_URL, UseShellExecute = true });

                return Result.Succeeded;
            }
            catch
            {
                return Result.Failed;
            }
        }
    }
}
