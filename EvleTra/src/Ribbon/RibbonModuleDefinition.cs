using System.Collections.Generic;

namespace EvleTra.Ribbon;

/// <summary>
/// The tabs one module contributes, in the order the builder processes them.
/// </summary>
public sealed record RibbonModuleDefinition(IReadOnlyList<RibbonTabDefinition> Tabs);
