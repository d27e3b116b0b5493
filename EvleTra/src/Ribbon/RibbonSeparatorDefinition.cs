/*
 * Marker item that makes the ribbon builder add a panel separator.
 */
namespace EvleTra.Ribbon;

public sealed record RibbonSeparatorDefinition : RibbonItemDefinition;
