/*
 * Keeps a process-wide map from a command type's name to a descriptor holding its ribbon name,
 * single-line caption, tab, panel and icon. RegisterButtons fills the map from ribbon definitions.
 * Resolve reads the map and builds a placeholder for any type not yet registered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using EvleTra.Ribbon;

namespace EvleTra.Telemetry;

public static class TelemetryCommandRegistry
{
    /// <summary>
    /// Keys compare ordinally, so type names that differ only in case stay separate. The concurrent
    /// map allows lookups to run while registration writes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TelemetryCommandDescriptor> Descriptors =
        new ConcurrentDictionary<string, TelemetryCommandDescriptor>(StringComparer.Ordinal);

    public static void RegisterButtons(string tabTitle, string panelTitle, IEnumerable<RibbonItemDefinition> items)
    {
        // Only push buttons are recorded, whether they stand alone or sit inside a stacked group.
        // Any other kind of ribbon item is skipped.
        foreach (RibbonItemDefinition item in items)
        {
            if (item is RibbonPushButtonDefinition button)
            {
                RegisterButton(tabTitle, panelTitle, button);
                continue;
            }

            if (item is RibbonStackedItemsDefinition stackedItems)
            {
                foreach (RibbonPushButtonDefinition stackedButton in stackedItems.Items)
                {
                    RegisterButton(tabTitle, panelTitle, stackedButton);
                }
            }
        }
    }

    public static TelemetryCommandDescriptor Resolve(Type commandType)
    {
        string commandId = commandType.FullName ?? commandType.Name;
        if (Descriptors.TryGetValue(commandId, out TelemetryCommandDescriptor? descriptor))
        {
            return descriptor;
        }

        // The fallback is built fresh on each miss and is not stored. For an unregistered type,
        // tab and panel read Unknown and the icon is null.
        return new TelemetryCommandDescriptor(
            commandId,
            commandId,
            commandType.Name,
            "Unknown",
            "Unknown",
            null);
    }

    private static void RegisterButton(string tabTitle, string panelTitle, RibbonPushButtonDefinition button)
    {
        string commandId = button.CommandType.FullName ?? button.CommandType.Name;
        TelemetryCommandDescriptor descriptor = new TelemetryCommandDescriptor(
            commandId,
            button.Name,
            button.DisplayText.Replace("\n", " "),
            tabTitle,
            panelTitle,
            button.Icon32Name ?? button.Icon16Name);
        // A later button with the same command type overwrites the earlier entry.
        Descriptors[commandId] = descriptor;
    }
}
