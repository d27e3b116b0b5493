/*
 * Gathers, once at construction, the state a cable tray tool works from: the Revit document, its
 * levels wrapped as BimDefinedLevelElement objects, cable tray category elements from the model,
 * and cable tray records with construction, coating and perforation lists from DbRequestsManager.
 * Every property has a private setter and is set only in the constructor, so later readers see a
 * fixed snapshot.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using BrivoVex.Models;
using BrivoVex.Settings;
using EvleTra.Utils.Filters;
using EvleTra.Utils.Services;
using System.Collections.Generic;

namespace BrivoVex.Core;

internal class AppStateCableTrayManager
{
    internal Document RDoc { get; private set; }
    internal IEnumerable<BimDefinedLevelElement> Levels { get; private set; }
    internal IEnumerable<CableTrayVM> CableTrays { get; private set; }
    internal IEnumerable<Element> OstCableTrayTypes { get; private set; }
    internal IEnumerable<TrayConstractionType> TrayConstructionTypes { get; private set; }
    internal IEnumerable<TrayCoatingType> TrayCoatingTypes { get; private set; }
    internal IEnumerable<TrayPerforationType> TrayPerforationTypes { get; private set; }

    internal AppStateCableTrayManager(Document doc)
    {
        // Set first, because GetModelLevels and GetCableTrayTypes both query RDoc.
        RDoc = doc;
        Levels = GetModelLevels();
        var mainDbName = StaticAppSettings.SYNONIX_DATABASE_NAME;
        var utilFilesUploadService = new UtilFilesUploadService();
        var utilFile = utilFilesUploadService.SearchUtilFileByAssemblyPath(mainDbName);
        var dbRequestsManager = new DbRequestsManager();
        CableTrays = dbRequestsManager.GetRawCableTraysInfoVM();
        TrayConstructionTypes = dbRequestsManager.GetConstructionTypes();
        TrayCoatingTypes = dbRequestsManager.GetCoatingTypes();
        TrayPerforationTypes = dbRequestsManager.GetPerforationTypes();
        OstCableTrayTypes = GetCableTrayTypes();
    }

    /// <summary>
    /// Builds one BimDefinedLevelElement per Level in the document, passing the UniqueId in the
    /// first and third positions and the elevation in Revit internal units (feet).
    /// </summary>
    private IEnumerable<BimDefinedLevelElement> GetModelLevels()
    {
        var levels = new FilterCollector(RDoc).GetElementsOnHost<Level>(typeof(Level));
        var bimLevels = new List<BimDefinedLevelElement>();
        foreach (var level in levels)
        {
            bimLevels.Add(new BimDefinedLevelElement(level.UniqueId, level.Name, level.UniqueId, level.Elevation));
        }
        return bimLevels;
    }

    private IEnumerable<Element> GetCableTrayTypes()
    {
        var collector = new FilterCollector(RDoc);
        return collector.GetElementsOnHost(BuiltInCategory.OST_CableTray, true);
    }
}
