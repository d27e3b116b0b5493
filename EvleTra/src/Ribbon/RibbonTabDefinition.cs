using System.Collections.Generic;

namespace EvleTra.Ribbon;

/// <summary>
/// A ribbon tab by title and the panels it holds.
/// </summary>
public sealed record RibbonTabDefinition(string Title, IReadOnlyList<RibbonPanelDefinition> Panels);
