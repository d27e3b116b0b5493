/*
 * Immutable records describe ribbon items: a push button tied to a command type with optional
 * tooltip, icon and availability data, and a group of stacked buttons.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EvleTra.Ribbon;

/// <summary>
/// Only Name, DisplayText and CommandType are required; every other parameter defaults to null.
/// </summary>
public sealed record RibbonPushButtonDefinition(
    string Name, string DisplayText, Type CommandType, string? ToolTipText = null, string? LongDescription = null, 
    string? ToolTipImage = null, string? ToolTipVideo = null, string? Icon16Name = null, string? Icon32Name = null, Assembly? Assembly = null, Type? AvailabilityType = null) 
    : RibbonItemDefinition;

/// <summary>
/// A stack can hold only push-button definitions.
/// </summary>
public sealed record RibbonStackedItemsDefinition(IReadOnlyList<RibbonPushButtonDefinition> Items) : RibbonItemDefinition;
