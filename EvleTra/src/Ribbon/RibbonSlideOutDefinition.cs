/*
 * Marker item that makes the ribbon builder start the panel's slide-out section.
 */
namespace EvleTra.Ribbon;

public sealed record RibbonSlideOutDefinition : RibbonItemDefinition;
