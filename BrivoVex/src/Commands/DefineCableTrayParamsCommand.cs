/*
 * Runs CableTrayParamUpdater over the active Revit document to set parameters on cable trays and
 * their fittings, then shows a success notification. Any exception from the update is caught and
 * shown as an error notification with the exception message, and the command then returns Failed
 * instead of Succeeded.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrivoVex.Services;
using EvleTra.Telemetry;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System;

namespace BrivoVex.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class DefineCableTrayParamsCommand : TelemetryExternalCommandBase
    {
        /// <summary>
        /// Set on each run from the active document before the updater is called.
        /// </summary>
        private Document rDoc;
        protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            rDoc = uidoc.Document;
            try
            {
                CableTrayParamUpdater.UpdateCableTrayAndFittingParameters(rDoc);
                NotificationManager.Show(
                    "Параметры лотков",
                    "Параметры лотков определены.",
                    NotificationType.Success);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                NotificationManager.Show("Ошибка", ex.Message, NotificationType.Error);
                return Result.Failed;
            }

        }
    }

}
