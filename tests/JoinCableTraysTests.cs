using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using BrivoVex.Commands;
using Xunit;

namespace Tests;

/// <summary>
/// The "join trays" button's command: pieces joined by a union become one tray; a piece the command
/// refuses stays as it was.
/// </summary>
public class JoinCableTraysTests
{
    private const string ArticleParam = "SYNONIX_Артикул";

    /// <summary>
    /// A project with trays A (0..10 ft), B (10..20 ft) and C (20..30 ft) along X, of one type,
    /// A and B joined by union AB, B and C by union BC; A carries an article.
    /// </summary>
    private static (UIApplication UiApp, Document Doc, CableTray A, CableTray B, CableTray C, FamilyInstance UnionAB, FamilyInstance UnionBC) NewRun()
    {
        var app = new Application();
        var doc = app.NewProjectDocument("Project");
        app.StandInActivate(doc);
        Level level = doc.StandInAddLevel("Уровень 1", 0);
        CableTrayType type = doc.StandInAddCableTrayType("SYNONIX_Листовой_L3000_t1.0_HDZ");
        doc.StandInBindParameter(ArticleParam, StorageType.String, true, null, BuiltInCategory.OST_CableTray);

        CableTray a = null!, b = null!, c = null!;
        FamilyInstance unionAB = null!, unionBC = null!;
        doc.StandInSetup(() =>
        {
            FamilySymbol union = doc.StandInAddFamily("SYNONIX_Соединитель лотка", BuiltInCategory.OST_CableTrayFitting, partType: PartType.Union)
                .StandInAddSymbol("Стандарт")
                .StandInAddConnector(XYZ.Zero, -XYZ.BasisX)
                .StandInAddConnector(XYZ.Zero, XYZ.BasisX);
            type.StandInSetFittings(union: union);

            a = CableTray.Create(doc, type.Id, XYZ.Zero, new XYZ(10, 0, 0), level.Id);
            b = CableTray.Create(doc, type.Id, new XYZ(10, 0, 0), new XYZ(20, 0, 0), level.Id);
            c = CableTray.Create(doc, type.Id, new XYZ(20, 0, 0), new XYZ(30, 0, 0), level.Id);
            a.LookupParameter(ArticleParam)!.Set("A-100");
            unionAB = doc.Create.NewUnionFitting(a.ConnectorManager.Lookup(1), b.ConnectorManager.Lookup(0));
            unionBC = doc.Create.NewUnionFitting(b.ConnectorManager.Lookup(1), c.ConnectorManager.Lookup(0));
        });
        return (new UIApplication(app), doc, a, b, c, unionAB, unionBC);
    }

    [Fact]
    public void Picked_pieces_joined_by_a_union_become_one_tray_still_joined_to_the_outer_neighbour()
    {
        var (uiApp, doc, a, b, c, unionAB, unionBC) = NewRun();
        uiApp.ActiveUIDocument!.Selection.StandInQueuePicks(a.Id, b.Id);

        string message = "";
        Result result = new JoinCableTraysCommand().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());

        Assert.Equal(Result.Succeeded, result);
        Assert.False(a.IsValidObject);
        Assert.False(b.IsValidObject);
        Assert.False(unionAB.IsValidObject);

        CableTray joined = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(CableTray)).Cast<CableTray>(), ct => ct.Id != c.Id);
        Line line = (Line)((LocationCurve)joined.Location!).Curve;
        Assert.True(line.GetEndPoint(0).IsAlmostEqualTo(XYZ.Zero));
        Assert.True(line.GetEndPoint(1).IsAlmostEqualTo(new XYZ(20, 0, 0)));
        Assert.Equal(c.GetTypeId(), joined.GetTypeId());
        Assert.Equal("A-100", joined.LookupParameter(ArticleParam)!.AsString());

        // The union to C stays and holds the joined tray's end.
        Connector end = joined.ConnectorManager.Lookup(1);
        Assert.True(unionBC.IsValidObject);
        Assert.Equal(unionBC.Id, Assert.Single(end.AllRefs.Cast<Connector>()).Owner.Id);
        Assert.Contains(c.ConnectorManager.Lookup(0).AllRefs.Cast<Connector>(), conn => conn.Owner.Id == unionBC.Id);
    }

    /// <summary>
    /// With a skipped piece the report names, the command would show a notification (WPF), so this
    /// runs the method the command runs on the picked trays.
    /// </summary>
    [Fact]
    public void A_piece_of_another_type_is_reported_and_stays_with_its_neighbour()
    {
        var (_, doc, a, b, _, unionAB, _) = NewRun();
        CableTrayType otherType = doc.StandInAddCableTrayType("SYNONIX_Листовой_L3000_t1.2_HDZ");
        doc.StandInSetup(() => b.ChangeTypeId(otherType.Id));

        var report = new JoinCableTraysCommand().JoinCableTrays(doc, [a, b]);

        Assert.Equal(b.Id, Assert.Single(report.CtOtherTypeOrSize).Id);
        Assert.Empty(report.JoinedCableTrays);
        Assert.True(a.IsValidObject && b.IsValidObject && unionAB.IsValidObject);
        Assert.True(((LocationCurve)a.Location!).Curve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(10, 0, 0)));
        Assert.True(a.ConnectorManager.Lookup(1).IsConnectedTo(unionAB.MEPModel!.ConnectorManager!.Lookup(1)));
    }
}
