using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using EvleTra.Ribbon;

namespace EvleTra.Telemetry;

/// <summary>
/// The add-in's entry to telemetry: Initialize at startup, Shutdown at the end; commands begin their
/// runs through the runtime held here.
/// </summary>
public static class RevitTelemetry
{
    private static TelemetryRuntime? _runtime;

    public static void Initialize(UIControlledApplication application, string pluginVersion, string hostVersion)
    {
        _runtime ??= new TelemetryRuntime(application, pluginVersion, hostVersion);
    }

    public static void Shutdown()
    {
        _runtime?.Shutdown();
        _runtime = null;
    }

    public static void RegisterRibbonButtons(string tabTitle, string panelTitle, IEnumerable<RibbonItemDefinition> items)
    {
        TelemetryCommandRegistry.RegisterButtons(tabTitle, panelTitle, items);
    }

    /// <summary>
    /// Null when telemetry is not initialised or the run could not be begun; a command runs either
    /// way.
    /// </summary>
    internal static TelemetryCommandScope? BeginCommand(Type commandType, Document? document)
    {
        try
        {
            return _runtime?.BeginCommand(commandType, document);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
