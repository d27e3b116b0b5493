/*
 * CanHandle tells whether a request and family suit this strategy, and Place then creates the
 * element in the document from an axis pick that was made beforehand, returning an execution
 * result.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.UI;
using BrivoVex.Features.TrayElementPlacement.Models;
using BrivoVex.Models;
using BrivoVex.Services;

namespace BrivoVex.Features.TrayElementPlacement.Services.Strategies
{
    /// <summary>
    /// Общий контракт стратегии размещения элемента на рельсе.
    /// </summary>
    internal interface ITrayElementPlacementStrategy
    {
        bool CanHandle(TrayPlacementRequest request, Family family);

        TrayPlacementExecutionResult Place(
            Document document,
            Family family,
            TrayPlacementRequest request,
            TrayAxisPickResult pickResult);
    }
}
