/*
 * Chooses between creating mounts and only selecting them; Create is the zero default because the
 * members have no explicit values.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrivoVex.Services;
using BrivoVex.Services.Strategies;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;

namespace BrivoVex.ViewModels
{
    public enum MountActionType { Create, SelectOnly }
}
