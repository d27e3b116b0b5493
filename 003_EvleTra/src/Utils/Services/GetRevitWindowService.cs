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
    private readonly UIApplication? _uiApplication;

    public GetRevitWindowService(ExternalCommandData commandData) : this(commandData.Application)
    {
    }

    public GetRevitWindowService(UIApplication? uiApplication)
    {
        _uiApplication = uiApplication;
    }

    /// <summary>
    /// The WPF window behind the host's main window handle; null when the host exposes none.
    /// </summary>
    public Window? Get()
    {
        IntPtr mainWindowHandle = _uiApplication?.MainWindowHandle ?? IntPtr.Zero;
        if (mainWindowHandle == IntPtr.Zero)
        {
            return null;
        }

        return HwndSource.FromHwnd(mainWindowHandle)?.RootVisual as Window;
    }

    /// <summary>
    /// Makes the host's main window the owner of the view: its WPF window when it has one,
    /// otherwise its Win32 handle.
    /// </summary>
    public void SetOwner(Window view)
    {
        if (_uiApplication == null || view == null)
        {
            return;
        }

        Window? parentWindow = Get();
        if (parentWindow != null)
        {
            view.Owner = parentWindow;
            return;
        }

        var helper = new WindowInteropHelper(view);
        helper.Owner = _uiApplication.MainWindowHandle;
    }
}
