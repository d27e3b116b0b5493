using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace EvleTra.Utils.EventsCustom;

/// <summary>
/// Tells a command when the host command it posted (PostCommand) has ended. A posted command runs
/// after the posting command returns, and the host raises Idling only once it has ended; so
/// CommandEnded fires on the first Idling, where transactions are allowed, and only that once.
/// </summary>
public class RevitCommandEndedMonitor
{
    private readonly UIApplication _uiApplication;
    private readonly CustomEventArgs _args;

    public RevitCommandEndedMonitor(UIApplication uiApplication, CustomEventArgs args)
    {
        _uiApplication = uiApplication;
        _args = args;
        _uiApplication.Idling += OnIdling;
    }

    /// <summary>
    /// Gets the active document and the data given to the monitor.
    /// </summary>
    public event Action<Document, CustomEventArgs>? CommandEnded;

    private void OnIdling(object? sender, IdlingEventArgs e)
    {
        // Unsubscribed first, so the handler runs once even when it throws.
        _uiApplication.Idling -= OnIdling;
        CommandEnded?.Invoke(_uiApplication.ActiveUIDocument.Document, _args);
    }
}
