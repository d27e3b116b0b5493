using System.Collections.Generic;

namespace EvleTra.Ribbon;

/// <summary>
/// A ribbon panel by title and its items in display order.
/// </summary>
public sealed record RibbonPanelDefinition(string Title, IReadOnlyList<RibbonItemDefinition> Items);
