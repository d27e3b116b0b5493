/*
 * Opens the mount placement window for the current command data, starting on InitialLocation,
 * which defaults to ceiling and, being protected, can be set by derived commands.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using EvleTra.Telemetry;
using BrivoVex.Services;
using BrivoVex.Views.Managers;

namespace BrivoVex.Commands.Mount;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal class CreateMountCommand : TelemetryExternalCommandBase
{
    protected MountLocation InitialLocation { get; set; } = MountLocation.Ceiling;

    protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        MountUIManager.Show(commandData, InitialLocation);

        return Result.Succeeded;
    }
}
