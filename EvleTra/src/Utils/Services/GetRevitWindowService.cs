using System;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.UI;

namespace EvleTra.Utils.Services;

/// <summary>
/// The host's main window as the owner of the add-in's windows, so they stay above the host.
/// </summary>
public sealed class GetRevitWindowService
{
    private readonly UIApplication _uiApplication;

    public GetRevitWindowService(ExternalCommandData commandData)
    {
        _uiApplication = commandData.Application;
    }

    /// <summary>
    /// The WPF window behind the host's main window handle; null when the host exposes none.
    /// </summary>
    public Window? Get()
    {
        IntPtr mainWindowHandle = _uiApplication.MainWindowHandle;
        if (mainWindowHandle == IntPtr.Zero)
        {
            return null;
        }

        return HwndSource.FromHwnd(mainWindowHandle)?.RootVisual as Window;
    }
}
