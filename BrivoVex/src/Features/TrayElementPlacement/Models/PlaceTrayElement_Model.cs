/*
 * Serves as the facade the command and view model call. It builds the family, catalog, placement
 * and selection-info services over one document and keeps the cable tray ids that can filter the
 * catalog. The ids are captured from Revit's selection at construction and after an interactive
 * pick, and the filter is active only when that list is non-empty. Catalog queries and the summary
 * re-resolve the ids against the document on each call, so trays deleted meanwhile drop out.
 * Placement is passed straight to the placement service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using BrivoVex.Models;
using BrivoVex.Services;
using BrivoVex.Features.TrayElementPlacement.Services;

namespace BrivoVex.Features.TrayElementPlacement.Models;

internal sealed class PlaceTrayElement_Model
{
    private readonly Autodesk.Revit.DB.Document _document;
    private readonly UIDocument _uiDocument;
    private readonly ProjectFamilyService _projectFamilyService;
    private readonly TrayPlacementCatalogService _catalogService;
    private readonly TrayElementPlacementService _placementService;
    private readonly TraySelectionInfoService _traySelectionInfoService;

    /// <summary>
    /// ResetTrayFilter clears only this flag, and the stored ids remain until the next capture
    /// replaces them.
    /// </summary>
    private bool _isTrayFilterActive;
    private List<ElementId> _selectedTrayIds;

    public PlaceTrayElement_Model(Autodesk.Revit.DB.Document document, UIDocument uiDocument, UIApplication uiApplication)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _uiDocument = uiDocument ?? throw new ArgumentNullException(nameof(uiDocument));
        if (uiApplication == null)
        {
            throw new ArgumentNullException(nameof(uiApplication));
        }

        _projectFamilyService = new ProjectFamilyService(document);
        _catalogService = new TrayPlacementCatalogService(_projectFamilyService);
        _placementService = new TrayElementPlacementService(document, uiDocument, _projectFamilyService);
        _traySelectionInfoService = new TraySelectionInfoService(document);
        _selectedTrayIds = new List<ElementId>();

        // Cable trays already selected in Revit turn the filter on at once, and other selected
        // elements are ignored.
        CaptureCurrentSelection();
        _isTrayFilterActive = _selectedTrayIds.Count > 0;
    }

    public bool IsTrayFilterActive => _isTrayFilterActive;

    public IReadOnlyList<TrayPlacementCatalogItem> GetCatalogItems(TrayPlacementKind kind)
    {
        // selectionInfo stays null when the filter is off or when none of the captured trays still
        // resolve. The flag is passed as it is, so the catalog service can receive an active
        // filter with null info.
        TraySelectionInfo selectionInfo = null;
        if (_isTrayFilterActive)
        {
            var selectedTrays = GetSelectedTrayElements();
            if (selectedTrays.Count > 0)
            {
                selectionInfo = _traySelectionInfoService.Collect(selectedTrays);
            }
        }

        return _catalogService.GetCatalogItems(kind, selectionInfo, _isTrayFilterActive);
    }

    public string GetTrayFilterSummary()
    {
        if (!_isTrayFilterActive)
        {
            return "Подбор по лоткам не задан.";
        }

        var selectedTrays = GetSelectedTrayElements();
        if (selectedTrays.Count == 0)
        {
            return "Подбор по лоткам не задан.";
        }

        var selectionInfo = _traySelectionInfoService.Collect(selectedTrays);
        if (selectionInfo.Articles.Count == 0)
        {
            return $"Подбор по {selectedTrays.Count} лоткам. Артикулы не определены.";
        }

        // At most three articles are listed. With A, B, C, D and E the text reads "A, B, C ...",
        // and with exactly three no ellipsis is added.
        var articlesPart = string.Join(", ", selectionInfo.Articles.Take(3));
        if (selectionInfo.Articles.Count > 3)
        {
            articlesPart += " ...";
        }

        return $"Подбор по {selectedTrays.Count} лоткам. Артикулы: {articlesPart}.";
    }

    /// <summary>
    /// Levels are sorted by ascending elevation, and UniqueId fills both the first and the third
    /// constructor argument.
    /// </summary>
    public IReadOnlyList<BimDefinedLevelElement> GetMountLevels()
    {
        return new FilteredElementCollector(_document)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(level => level.Elevation)
            .Select(level => new BimDefinedLevelElement(
                level.UniqueId,
                level.Name,
                level.UniqueId,
                level.Elevation))
            .ToList();
    }

    public bool SelectCableTrays()
    {
        var selectionService = new CableTraySelectionService(_document, _uiDocument.Selection);
        var selectedTrays = selectionService.Collect(
            "Выберите кабельные лотки для фильтрации каталога",
            true,
            true);
        // An empty pick returns false and leaves the previous ids and filter state untouched.
        if (selectedTrays.Count == 0)
        {
            return false;
        }

        // The picked trays are written into Revit's selection and then re-read, so they pass the
        // same tray and distinct filtering as the constructor's capture.
        _uiDocument.Selection.SetElementIds(selectedTrays.Select(tray => tray.Id).ToList());
        CaptureCurrentSelection();
        _isTrayFilterActive = _selectedTrayIds.Count > 0;
        return true;
    }

    public void ResetTrayFilter()
    {
        _isTrayFilterActive = false;
    }

    public TrayPlacementExecutionResult PlaceCatalogItem(TrayPlacementRequest request)
    {
        return _placementService.Execute(request);
    }

    private void CaptureCurrentSelection()
    {
        _selectedTrayIds = _uiDocument.Selection.GetElementIds()
            .Where(IsCableTrayId)
            .Distinct()
            .ToList();
    }

    private IReadOnlyList<Element> GetSelectedTrayElements()
    {
        // Ids whose elements were deleted resolve to null and are dropped by the null-category
        // check in IsCableTrayElement.
        return _selectedTrayIds
            .Select(id => _document.GetElement(id))
            .Where(IsCableTrayElement)
            .ToList();
    }

    private bool IsCableTrayId(ElementId id)
    {
        return IsCableTrayElement(_document.GetElement(id));
    }

    private static bool IsCableTrayElement(Element element)
    {
        if (element?.Category == null)
        {
            return false;
        }

        // An element counts as a tray only when its category id equals the OST_CableTray built-in
        // category.
        return element.Category.Id.Value == (int)BuiltInCategory.OST_CableTray;
    }
}
