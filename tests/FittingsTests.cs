/*
 * Exercises the fitting-loading and tray-placement models as their commands build them, on a
 * project with one straight tray 3000 mm long along X at 2500 mm height. Place queues a pick of
 * that tray at a point given in millimetres, then asks a fresh placement model to place a
 * hand-built catalogue item. The tests then read back the created instance, the remaining or split
 * tray pieces, their connectors and the copied parameter values. The families are added to the
 * project first, except in the loading test, which registers family files instead.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using BrivoVex.Features.TrayElementPlacement.Models;
using BrivoVex.Minor.Models;
using BrivoVex.Services;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Tests;

/// <summary>
/// Add fittings and place an element on a tray. Both commands open their WPF dialog first, so the tests
/// run the models the commands create (built as the commands build them) with catalogue items shaped as
/// the catalogue makes them (the catalogue itself loads WPF images).
/// </summary>
public class FittingsTests
{
    /// <summary>
    /// Revit keeps lengths in feet; dividing millimetres by 304.8 converts them, so 3000 mm is
    /// about 9.8425 ft.
    /// </summary>
    private const double MmPerFoot = 304.8;
    /// <summary>
    /// Each family name below serves both as the name searched for in the project and as the family
    /// file name in the catalogue items.
    /// </summary>
    private const string Union = "SYNONIX_Листовой_Соединитель";
    private const string Bend = "SYNONIX_Листовой_Поворот_90";
    private const string WallMount = "SYNONIX_Стена_ATR-WL-06";

    /// <summary>
    /// Bundles the document, the UI application, the tray type and the single straight tray that
    /// every test starts from.
    /// </summary>
    private sealed record Project(Document Doc, UIApplication UiApp, CableTrayType Type, CableTray Tray);

    /// <summary>A level, the add-in's parameters on trays and fittings, an ESCA/HDZ tray type and one
    /// straight tray 0..3000 mm along X at 2500 mm with article, name and note set.</summary>
    private static Project NewProject()
    {
        var session = new RevitApplication();
        Document doc = session.NewProjectDocument("Проект");
        session.StandInActivate(doc);
        Level level = doc.StandInAddLevel("Уровень 1", 0);
        // The four string parameters are bound to both trays and tray fittings, so split pieces
        // and placed fittings can carry the article, name, note and tray id.
        var categories = new[] { BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting };
        foreach (string name in new[] { "SYNONIX_Артикул", "SYNONIX_Наименование", "ADSK_Примечание", "SYNONIX_ID_CableTray" })
            doc.StandInBindParameter(name, StorageType.String, true, SpecTypeId.String.Text, categories);
        // The sizes of 100 and 50 mm are passed in feet, about 0.328 and 0.164 ft.
        CableTrayType type = doc.StandInAddCableTrayType("SYNONIX_Листовой_Перфорированный_L3000_t1.0_HDZ", 100 / MmPerFoot, 50 / MmPerFoot);
        // Assigned inside the setup lambda below, before the project is returned.
        CableTray tray = null!;
        doc.StandInSetup(() =>
        {
            type.AddParameter("SYNONIX_Марка", StorageType.String, "ESCA");
            type.AddParameter("SYNONIX_Покрытие лотка", StorageType.String, "HDZ");
            tray = CableTray.Create(doc, type.Id, Mm(0, 0, 2500), Mm(3000, 0, 2500), level.Id);
            // Article, name and note are set on the original tray so the split test can check that
            // both pieces inherit them.
            tray.LookupParameter("SYNONIX_Артикул")!.Set("ESCA-100x50-P-HDZ");
            tray.LookupParameter("SYNONIX_Наименование")!.Set("Лоток 100x50");
            tray.LookupParameter("ADSK_Примечание")!.Set("трасса 1");
        });
        return new Project(doc, new UIApplication(session), type, tray);
    }

    /// <summary>
    /// Converts a point in millimetres to feet; for example, Mm(3000, 0, 2500) gives roughly
    /// (9.8425, 0, 8.2021).
    /// </summary>
    private static XYZ Mm(double x, double y, double z) => new(x / MmPerFoot, y / MmPerFoot, z / MmPerFoot);

    private static PlaceTrayElement_Model PlaceModel(Project p) => new(p.Doc, p.UiApp.ActiveUIDocument!, p.UiApp);

    /// <summary>
    /// The pick is queued before PlaceCatalogItem runs because the model takes the tray and the
    /// point from the selection; every placement gets a new model.
    /// </summary>
    private static TrayPlacementExecutionResult Place(Project p, TrayPlacementCatalogItem item, XYZ pickedPoint)
    {
        PlaceTrayElement_Model model = PlaceModel(p);
        p.UiApp.ActiveUIDocument!.Selection.StandInQueuePick(p.Tray.Id, pickedPoint);
        return model.PlaceCatalogItem(new TrayPlacementRequest { CatalogItem = item });
    }

    /// <summary>The wall mount row as the placement catalogue lists it; its family is in the project.</summary>
    private static TrayPlacementCatalogItem WallMountItem(Project p)
    {
        p.Doc.StandInSetup(() =>
        {
            // The mount family is level based and hosted, and carries the tray id parameter that
            // placement fills with the host tray's id.
            Family family = p.Doc.StandInAddFamily(WallMount, BuiltInCategory.OST_GenericModel, FamilyPlacementType.OneLevelBasedHosted);
            family.StandInAddInstanceParameter("SYNONIX_ID_CableTray", StorageType.String, "");
            family.StandInAddSymbol("ESCA_HDZ");
        });
        return new TrayPlacementCatalogItem
        {
            Kind = TrayPlacementKind.Mount, PlacementMode = TrayPlacementMode.AxisHosted, MountLocation = MountLocation.Wall,
            GroupName = "Стена", SeriesKey = "wall", SeriesName = "Крепления", FamilySearchName = WallMount, FamilyFileName = WallMount,
            DisplayName = WallMount.Replace('_', ' '), CatalogKey = $"mount:Wall:{WallMount}"
        };
    }

    /// <summary>
    /// Lists every family instance, so placed mounts and fittings can be counted or found.
    /// </summary>
    private static List<FamilyInstance> Instances(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();

    [Fact]
    public void Chosen_fittings_load_from_the_embedded_families_once()
    {
        // The union file has two connectors at its origin facing -X and +X, a straight joint
        // between two ends.
        RevitApplication.StandInRegisterFamilyFile(Union + ".rfa", BuiltInCategory.OST_CableTrayFitting,
            f => f.StandInAddSymbol("ESCA_HDZ").StandInAddConnector(XYZ.Zero, XYZ.BasisX.Negate()).StandInAddConnector(XYZ.Zero, XYZ.BasisX));
        // The bend's connectors sit 0.3 ft from the origin along -X and +Y and face -X and +Y,
        // giving a 90 degree turn.
        RevitApplication.StandInRegisterFamilyFile(Bend + ".rfa", BuiltInCategory.OST_CableTrayFitting,
            f => f.StandInAddSymbol("ESCA_HDZ").StandInAddConnector(new XYZ(-0.3, 0, 0), XYZ.BasisX.Negate()).StandInAddConnector(new XYZ(0, 0.3, 0), XYZ.BasisY));
        Project p = NewProject();
        var model = new AddFittings_Model(p.Doc, p.UiApp.ActiveUIDocument!, p.UiApp);
        AddFittingsCatalogItem[] chosen =
        [
            new() { FamilyKey = Union, DisplayName = Union, SeriesKey = "esca", IsSelected = true },
            new() { FamilyKey = Bend, DisplayName = Bend, SeriesKey = "esca", IsSelected = true }
        ];

        AddFittingsLoadResult first = model.LoadFamiliesToProject(chosen);
        // Loading the same items a second time must load nothing new and report both families as
        // already present.
        AddFittingsLoadResult second = model.LoadFamiliesToProject(chosen);

        Assert.Equal([Union, Bend], first.Loaded);
        Assert.Empty(first.Errors);
        Assert.All(chosen, item => Assert.True(item.IsLoadedToProject));
        Assert.Empty(second.Loaded);
        Assert.Equal([Union, Bend], second.AlreadyLoaded);
        List<Family> families = new FilteredElementCollector(p.Doc).OfClass(typeof(Family)).Cast<Family>().ToList();
        // Exactly two families exist, compared in name order, so the repeated load added no
        // duplicate.
        Assert.Equal(new[] { Bend, Union }, families.Select(f => f.Name).OrderBy(n => n));
        Assert.All(families, f => Assert.Equal(BuiltInCategory.OST_CableTrayFitting, (BuiltInCategory)f.FamilyCategory!.Id.Value));
    }

    [Fact]
    public void Connector_fitting_splits_the_straight_tray_into_two_pieces_connected_to_it()
    {
        Project p = NewProject();
        // The tray type brings its union fitting, the catalogue's connector family, into the project.
        p.Doc.StandInSetup(() =>
        {
            // Two connectors back to back at the insertion point let the fitting join two pieces
            // end to end at a single point; the family is also set as the type's union fitting.
            FamilySymbol union = p.Doc.StandInAddFamily(Union, BuiltInCategory.OST_CableTrayFitting, partType: PartType.Union)
                .StandInAddSymbol("ESCA_HDZ").StandInAddConnector(XYZ.Zero, XYZ.BasisX.Negate()).StandInAddConnector(XYZ.Zero, XYZ.BasisX);
            p.Type.StandInSetFittings(union: union);
        });
        // The id is kept because the split deletes the original tray, which then can no longer be
        // queried.
        ElementId originalId = p.Tray.Id;
        var item = new TrayPlacementCatalogItem
        {
            Kind = TrayPlacementKind.Fitting, PlacementMode = TrayPlacementMode.PointBased, GroupName = "Соединитель", SeriesKey = "esca",
            SeriesName = "Листовой", FamilySearchName = Union, FamilyFileName = Union, DisplayName = "Соединитель",
            CatalogKey = $"fitting:{Union}", IsUnionLike = true
        };

        // The pick lies 30 mm off the tray axis, yet the piece ends below show the split at X =
        // 1000 mm on the axis.
        TrayPlacementExecutionResult result = Place(p, item, Mm(1000, 30, 2500));

        Assert.Equal(TrayPlacementExecutionStatus.Succeeded, result.Status);
        Assert.False(p.Tray.IsValidObject);
        Assert.Null(p.Doc.GetElement(originalId));
        var fitting = (FamilyInstance)p.Doc.GetElement(result.CreatedElementId)!;
        Assert.Equal(Union, fitting.Symbol.FamilyName);
        // Sorting by start X makes index 0 the 0 to 1000 mm piece and index 1 the 1000 to 3000 mm
        // piece.
        List<CableTray> pieces = new FilteredElementCollector(p.Doc).OfClass(typeof(CableTray)).Cast<CableTray>()
            .OrderBy(t => ((LocationCurve)t.Location!).Curve.GetEndPoint(0).X).ToList();
        Assert.Equal(2, pieces.Count);
        Line start = (Line)((LocationCurve)pieces[0].Location!).Curve, end = (Line)((LocationCurve)pieces[1].Location!).Curve;
        Assert.True(start.GetEndPoint(0).IsAlmostEqualTo(Mm(0, 0, 2500)) && start.GetEndPoint(1).IsAlmostEqualTo(Mm(1000, 0, 2500)));
        Assert.True(end.GetEndPoint(0).IsAlmostEqualTo(Mm(1000, 0, 2500)) && end.GetEndPoint(1).IsAlmostEqualTo(Mm(3000, 0, 2500)));
        List<Connector> fittingEnds = fitting.MEPModel!.ConnectorManager!.Connectors.Cast<Connector>().ToList();
        foreach (CableTray piece in pieces)
        {
            List<Connector> ends = piece.ConnectorManager.Connectors.Cast<Connector>().ToList();
            // Each piece's end at 1000 mm is joined to one of the fitting's connectors, while its
            // outer end stays free.
            Connector inner = ends.Single(c => c.Origin.IsAlmostEqualTo(Mm(1000, 0, 2500)));
            Assert.Contains(inner.AllRefs.Cast<Connector>().Single(), fittingEnds);
            Assert.False(ends.Single(c => c != inner).IsConnected);
            // The article, name and note are carried from the deleted tray to both pieces.
            Assert.Equal("ESCA-100x50-P-HDZ", piece.LookupParameter("SYNONIX_Артикул")!.AsString());
            Assert.Equal("Лоток 100x50", piece.LookupParameter("SYNONIX_Наименование")!.AsString());
            Assert.Equal("трасса 1", piece.LookupParameter("ADSK_Примечание")!.AsString());
        }
        // The fitting's tray id parameter lists both piece ids in start X order, separated by a
        // semicolon.
        Assert.Equal($"{pieces[0].Id};{pieces[1].Id}", fitting.LookupParameter("SYNONIX_ID_CableTray")!.AsString());
    }

    /// <summary>A fitting row of the catalogue's family, placed into the run from the family the project holds: its
    /// connectors (position in feet from the insertion point, direction) as given.</summary>
    private static TrayPlacementCatalogItem FittingItem(Project p, string family, params (XYZ Origin, XYZ Direction)[] connectors)
    {
        p.Doc.StandInSetup(() =>
        {
            // Adds the family to the project with one symbol and the given connectors, so
            // placement finds it already loaded.
            FamilySymbol symbol = p.Doc.StandInAddFamily(family, BuiltInCategory.OST_CableTrayFitting).StandInAddSymbol("ESCA_HDZ");
            foreach (var (origin, direction) in connectors)
                symbol.StandInAddConnector(origin, direction);
        });
        return new TrayPlacementCatalogItem
        {
            Kind = TrayPlacementKind.Fitting, PlacementMode = TrayPlacementMode.PointBased, GroupName = "Фиттинг", SeriesKey = "esca",
            SeriesName = "Листовой", FamilySearchName = family, FamilyFileName = family, DisplayName = family, CatalogKey = $"fitting:{family}"
        };
    }

    /// <summary>
    /// Returns each connector origin in millimetres, read from the tray's own connector manager or
    /// from the fitting's MEP model.
    /// </summary>
    private static List<XYZ> ConnectorPoints(Element element) =>
        (element is CableTray tray ? tray.ConnectorManager : ((FamilyInstance)element).MEPModel!.ConnectorManager!)
            .Connectors.Cast<Connector>().Select(c => c.Origin.Multiply(MmPerFoot)).ToList();

    [Fact]
    public void Fitting_picked_near_a_free_tray_end_is_joined_there_pointing_away_from_the_tray()
    {
        Project p = NewProject();
        // Connectors 0.1 ft, or 30.48 mm, on either side of the insertion point make a fitting
        // 60.96 mm long.
        TrayPlacementCatalogItem item = FittingItem(p, Union, (new XYZ(-0.1, 0, 0), XYZ.BasisX.Negate()), (new XYZ(0.1, 0, 0), XYZ.BasisX));

        // 40 mm from the end, both connectors on the tray.
        TrayPlacementExecutionResult result = Place(p, item, Mm(2960, 0, 2500));

        Assert.Equal(TrayPlacementExecutionStatus.Succeeded, result.Status);
        var fitting = (FamilyInstance)p.Doc.GetElement(result.CreatedElementId)!;
        // The near connector lands on the tray end at 3000 mm and the far one at 3000 + 2 × 30.48
        // = 3060.96 mm, so the fitting extends beyond the tray rather than over it.
        Assert.Equal([3000.0, 3060.96], ConnectorPoints(fitting).Select(point => Math.Round(point.X, 6)).Order());
        // The tray is not split; its end connector at 3000 mm is joined to the new fitting.
        Connector trayEnd = p.Tray.ConnectorManager.Connectors.Cast<Connector>().Single(c => c.Origin.IsAlmostEqualTo(Mm(3000, 0, 2500)));
        Assert.Equal(fitting.Id, trayEnd.AllRefs.Cast<Connector>().Single().Owner.Id);
    }

    [Fact]
    public void Single_sided_fitting_near_the_far_end_leaves_the_shortest_far_piece()
    {
        Project p = NewProject();
        // Only the connector at the insertion point faces back along the tray; the second lies 0.3
        // ft, or 91.44 mm, ahead and to the side and faces +Y.
        TrayPlacementCatalogItem item = FittingItem(p, Bend, (XYZ.Zero, XYZ.BasisX.Negate()), (new XYZ(0.3, 0.3, 0), XYZ.BasisY));

        TrayPlacementExecutionResult result = Place(p, item, Mm(2920, 0, 2500));

        Assert.Equal(TrayPlacementExecutionStatus.Succeeded, result.Status);
        // The 100 mm gap is cut short on the far side, so 5 mm of tray stays there.
        List<CableTray> pieces = new FilteredElementCollector(p.Doc).OfClass(typeof(CableTray)).Cast<CableTray>()
            .OrderBy(t => ((LocationCurve)t.Location!).Curve.GetEndPoint(0).X).ToList();
        // Each piece is reduced to its smallest and largest connector X in mm: the near piece runs
        // from 0 to 2920 and the far piece from 2995 to 3000.
        Assert.Equal([(0.0, 2920.0), (2995.0, 3000.0)], pieces.Select(t => ConnectorPoints(t).Select(point => Math.Round(point.X, 6)).ToArray())
            .Select(x => (x.Min(), x.Max())));
        Connector inner = pieces[0].ConnectorManager.Connectors.Cast<Connector>().Single(c => c.Origin.IsAlmostEqualTo(Mm(2920, 0, 2500)));
        // The fitting is joined to the near piece's end at the picked 2920 mm.
        Assert.Equal(result.CreatedElementId, inner.AllRefs.Cast<Connector>().Single().Owner.Id);
    }

    [Fact]
    public void Mount_is_hosted_on_the_tray_at_the_picked_axis_point()
    {
        Project p = NewProject();
        TrayPlacementCatalogItem item = WallMountItem(p);

        // The pick is 40 mm off the axis at X = 1200 mm.
        TrayPlacementExecutionResult result = Place(p, item, Mm(1200, 40, 2500));

        Assert.Equal(TrayPlacementExecutionStatus.Succeeded, result.Status);
        FamilyInstance mount = Assert.Single(Instances(p.Doc));
        Assert.Equal(result.CreatedElementId, mount.Id);
        Assert.Equal(WallMount, mount.Symbol.FamilyName);
        Assert.Equal(p.Tray.Id, mount.Host!.Id);
        // The mount point is the pick projected onto the tray axis, (1200, 0, 2500) mm.
        Assert.True(((LocationPoint)mount.Location!).Point.IsAlmostEqualTo(Mm(1200, 0, 2500)));
        // The id parameter holds the host tray's id as text.
        Assert.Equal(p.Tray.Id.ToString(), mount.LookupParameter("SYNONIX_ID_CableTray")!.AsString());
    }

    [Fact]
    public void Point_too_near_the_tray_end_is_refused()
    {
        Project p = NewProject();
        TrayPlacementCatalogItem item = WallMountItem(p);

        // X = 2995 mm lies 5 mm from the tray end at 3000 mm.
        TrayPlacementExecutionResult result = Place(p, item, Mm(2995, 0, 2500));

        Assert.Equal(TrayPlacementExecutionStatus.Failed, result.Status);
        Assert.Equal("Точка размещения слишком близка к краю лотка. Выберите точку дальше от торца.", result.Message);
        // The refusal leaves no family instance in the project.
        Assert.Empty(Instances(p.Doc));
    }
}
