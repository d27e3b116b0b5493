/*
 * Pairs the chosen catalog item with the dialog's options, which start as a fresh instance.
 */
namespace BrivoVex.Features.TrayElementPlacement.Models;

internal sealed class TrayPlacementRequest
{
    public TrayPlacementCatalogItem CatalogItem { get; set; }
    public TrayPlacementUiOptions UiOptions { get; set; } = new TrayPlacementUiOptions();
}
