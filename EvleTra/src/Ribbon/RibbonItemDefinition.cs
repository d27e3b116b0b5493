namespace EvleTra.Ribbon;

/// <summary>
/// Base of every item a ribbon panel can hold: push buttons, stacked items, separators, slide-outs.
/// </summary>
public abstract record RibbonItemDefinition;
