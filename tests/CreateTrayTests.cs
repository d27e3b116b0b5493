/*
 * Drives tray creation through the host API. Each test builds a project with levels, a plan view,
 * bound parameters and optionally a tray type. BimModelCoreWorker then makes a hidden template
 * tray, selects it and posts Create Similar. The tests mimic what the two tray commands do around
 * their windows: they set private fields by reflection, bind OnCommandEnded to a
 * RevitCommandEndedMonitor and run the posted command. They then check that the template or helper
 * tray is gone and that the new trays and fittings carry level and route. They share the static
 * command data, a registered file and process-wide environment, so they sit in one xUnit
 * collection, which runs its tests one at a time.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using BrivoVex.Commands;
using BrivoVex.Core;
using BrivoVex.Models;
using BrivoVex.Services;
using EvleTra.Utils.EventsCustom;
using Xunit;
using CatalogueTray = BrivoVex.Models.CableTray;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;
using RevitTray = Autodesk.Revit.DB.Electrical.CableTray;

namespace Tests;

/// <summary>
/// Create a tray: the catalogue the tray window lists (its view model needs WPF, so through AppStateCableTrayManager,
/// which it reads), the template tray and the posted Create Similar, the actions after it, the favourites file.
/// </summary>
[Collection("CreateTray")]
public class CreateTrayTests
{
    /// <summary>
    /// The API measures lengths in feet. Dividing mm by 304.8 converts them: for example, 3000 mm
    /// is about 9.843 ft.
    /// </summary>
    private const double MmPerFoot = 304.8;
    /// <summary>
    /// Catalogue tray 1. Choice finds it by this name.
    /// </summary>
    private const string TrayType = "SYNONIX_Листовой_Перфорированный_L3000_t1.0_HDZ";

    private sealed class Model
    {
        public required Document Document { get; init; }
        public required UIApplication UiApp { get; init; }
        public required Level Level2 { get; init; }
        public required FamilySymbol Elbow { get; init; }
    }

    /// <summary>A project with two levels, a plan view of the first, the level and note parameters on trays and
    /// fittings, and (when given) a tray type with its elbow; the command data the tray command stores.</summary>
    private static Model NewModel(string? trayType, bool levelParameter = true)
    {
        var session = new RevitApplication();
        Document document = session.NewProjectDocument("Проект");
        Level level1 = document.StandInAddLevel("Уровень 1", 0);
        Level level2 = document.StandInAddLevel("Уровень 2", 3000 / MmPerFoot);
        document.StandInAddActiveView("Уровень 1", level1);
        session.StandInActivate(document);
        // Without the level parameter, only the note parameter is bound. Binding to both tray and
        // fitting categories lets fittings receive the route too.
        foreach (string name in levelParameter ? new[] { "SYNONIX_Уровень", "ADSK_Примечание" } : ["ADSK_Примечание"])
            document.StandInBindParameter(name, StorageType.String, true, SpecTypeId.String.Text,
                BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting);
        // Assigned inside the setup callback below, hence the null-forgiving start.
        FamilySymbol elbow = null!;
        document.StandInSetup(() =>
        {
            // The elbow's two connectors face -X and +Y. That right angle is what the test joining
            // a tray along X to a tray along Y relies on.
            elbow = document.StandInAddFamily("Отвод лотка", BuiltInCategory.OST_CableTrayFitting, partType: PartType.Elbow)
                .StandInAddSymbol("Стандартный")
                .StandInAddConnector(new XYZ(-0.5, 0, 0), XYZ.BasisX.Negate())
                .StandInAddConnector(new XYZ(0, 0.5, 0), XYZ.BasisY);
            // With null, the project has no tray type, so the worker must copy one from the
            // shipped project.
            if (trayType != null)
                document.StandInAddCableTrayType(trayType).StandInSetFittings(elbow: elbow);
        });
        var uiApp = new UIApplication(session);
        // The tray command reads this static field. Each model overwrites it, which is one reason
        // these tests must not run in parallel.
        CreateCableTrayCommand.CommandDataPublic.commandData = new ExternalCommandData(uiApp);
        return new Model { Document = document, UiApp = uiApp, Level2 = level2, Elbow = elbow };
    }

    /// <summary>What the window hands the worker: the chosen catalogue tray, level and height (mm).</summary>
    private static TrayCreateSetts Choice(Model model, string revitName)
    {
        // Reads the catalogue trays and the project's levels, as the window does. The height of
        // 2800 is in mm above the chosen level.
        var state = new AppStateCableTrayManager(model.Document);
        return new TrayCreateSetts
        {
            CableTray = new CatalogueTray(state.CableTrays.First(tray => tray.RevitName == revitName)),
            LevelForDraw = state.Levels.Single(level => level.Name == "Уровень 2"),
            HeightFromLevel = 2800,
            RouteName = "Трасса 1",
        };
    }

    private static List<RevitTray> Trays(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(RevitTray)).Cast<RevitTray>().ToList();

    [Fact]
    public void Window_state_lists_the_levels_with_their_elevations()
    {
        Model model = NewModel(TrayType);

        var state = new AppStateCableTrayManager(model.Document);

        // Elevations are shown in mm. Level 2 was stored as 3000 / 304.8 ft and reads back as
        // 3000.
        Assert.Equal(["Уровень 1 (0)", "Уровень 2 (3000)"], state.Levels.Select(level => level.NameWithElevaion));
        Assert.Equal(model.Level2.UniqueId, state.Levels.Last().UniqueId);
    }

    [Fact]
    public void Create_makes_a_hidden_template_of_the_chosen_size_level_and_height_selects_it_and_posts_create_similar()
    {
        Model model = NewModel(TrayType);
        TrayCreateSetts setts = Choice(model, TrayType);

        var template = (RevitTray)new BimModelCoreWorker(model.Document).CreateCableTrayOnModel(setts);

        Assert.Equal(TrayType, template.Name);
        // 100 by 50 mm are the catalogue sizes of this tray. Comparing to 6 decimal places absorbs
        // rounding from the round trip through feet.
        Assert.Equal(100, template.Width * MmPerFoot, 6);
        Assert.Equal(50, template.Height * MmPerFoot, 6);
        Assert.Equal(model.Level2.Id, template.LevelId);
        // The offset comes from HeightFromLevel (2800 mm).
        Assert.Equal(2800, template.LevelOffset * MmPerFoot, 6);
        Assert.True(template.IsHidden(model.Document.ActiveView!));
        // Create Similar works from the selection, so the template must be the only selected
        // element, and exactly one command is posted.
        Assert.Equal([template.Id], model.UiApp.ActiveUIDocument!.Selection.GetElementIds());
        Assert.Equal([RevitCommandId.LookupPostableCommandId(PostableCommand.CreateSimilar)], model.UiApp.StandInPostedCommands);
    }

    [Fact]
    public void A_tray_type_the_project_lacks_is_copied_from_the_shipped_project_without_its_sample_tray()
    {
        // The shipped project holds a level and one sample tray of each of two types.
        Autodesk.Revit.ApplicationServices.Application.StandInRegisterFile("synonix_mkns.rvt", project =>
        {
            Level level = project.StandInAddLevel("Уровень 1", 0);
            foreach (string name in new[] { TrayType, "SYNONIX_Лестничный_L3000_t1.5_HDZ" })
                RevitTray.Create(project, project.StandInAddCableTrayType(name).Id, XYZ.Zero, XYZ.BasisX, level.Id);
        });
        Model model = NewModel(null);
        TrayCreateSetts setts = Choice(model, TrayType);

        var template = new BimModelCoreWorker(model.Document).CreateCableTrayOnModel(setts);

        // Only the requested type is brought in, not the other type in the shipped project.
        Assert.Equal([TrayType], new FilteredElementCollector(model.Document).OfClass(typeof(CableTrayType)).Select(type => type.Name));
        // The shipped project's sample trays are not copied; the template is the only tray.
        Assert.Equal([template.Id], Trays(model.Document).Select(tray => tray.Id));

        // A type the shipped project lacks is reported, and no template is made.
        setts = Choice(model, "SYNONIX_Проволочный_L3000_t4.0_EZ");
        // The wire type is missing from the shipped project, so the worker throws
        // InvalidOperationException.
        var error = Assert.Throws<InvalidOperationException>(() => new BimModelCoreWorker(model.Document).CreateCableTrayOnModel(setts));
        Assert.StartsWith("Тип лотка 'SYNONIX_Проволочный_L3000_t4.0_EZ' не найден во внешнем документе", error.Message);
        // No second template is made; only the first one remains.
        Assert.Single(Trays(model.Document));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // a project without the level parameter loaded: the trays still get the route
    public void After_create_similar_the_template_goes_and_the_new_trays_get_level_and_route_their_fittings_the_route(bool levelParameter)
    {
        Model model = NewModel(TrayType, levelParameter);
        Document document = model.Document;
        RevitTray earlier = null!;
        // A tray that exists before the command starts; it must not receive the route.
        document.StandInSetup(() => earlier = RevitTray.Create(document,
            document.GetElement(new FilteredElementCollector(document).OfClass(typeof(CableTrayType)).FirstElementId())!.Id,
            new XYZ(0, 10, 0), new XYZ(10, 10, 0), document.ActiveView!.LevelId));

        // What CreateCableTrayCommand does around its window: the snapshot before it, the template made from it,
        // the chosen level and route after it, and the handler for the end of the posted command.
        var command = new CreateCableTrayCommand();
        // The snapshot is taken before the template exists, so it holds only the earlier tray. The
        // trays drawn afterwards are the ones absent from it.
        Field(command, "cableTraysExistingIds").SetValue(command, Trays(document).Select(tray => tray.Id).ToList());
        Element template = new BimModelCoreWorker(document).CreateCableTrayOnModel(Choice(model, TrayType));
        Field(command, "levelName").SetValue(command, "Уровень 2");
        Field(command, "routeNameNote").SetValue(command, "Трасса 1");
        // Slot 0 carries the template's UniqueId. The assertions below show that the handler
        // deletes that element once the command ends.
        var monitor = new RevitCommandEndedMonitor(model.UiApp,
            new CustomEventArgs(new Dictionary<int, object> { { 0, template.UniqueId } }));
        // OnCommandEnded is not public, so it is bound by name through Delegate.CreateDelegate.
        monitor.CommandEnded += (Action<Document, CustomEventArgs>)Delegate.CreateDelegate(
            typeof(Action<Document, CustomEventArgs>), command, "OnCommandEnded");

        // The user draws two trays like the selected one, joined by an elbow.
        RevitTray first = null!, second = null!;
        model.UiApp.StandInSetPostableCommandAction(PostableCommand.CreateSimilar, app =>
        {
            // Reads the selection the worker set, so the new trays take the template's type and
            // level.
            var source = (RevitTray)document.GetElement(app.ActiveUIDocument!.Selection.GetElementIds().Single())!;
            using var transaction = new Transaction(document, "Create Similar");
            transaction.Start();
            first = RevitTray.Create(document, source.GetTypeId(), new XYZ(0, 0, 9), new XYZ(10, 0, 9), source.LevelId);
            second = RevitTray.Create(document, source.GetTypeId(), new XYZ(11, 1, 9), new XYZ(11, 10, 9), source.LevelId);
            // Connector 1 of the first tray, its end at x = 10, is joined to connector 0 of the
            // second tray, its start. This gives the single elbow fitting checked below.
            document.Create.NewElbowFitting(first.ConnectorManager.Lookup(1), second.ConnectorManager.Lookup(0));
            transaction.Commit();
        });
        // Runs the posted Create Similar. The monitor's handler then applies the level and route
        // and removes the template.
        model.UiApp.StandInRunPostedCommands();

        Assert.False(template.IsValidObject);
        Assert.Equal([earlier.Id, first.Id, second.Id], Trays(document).Select(tray => tray.Id).Order());
        foreach (RevitTray tray in new[] { first, second })
        {
            // When the level parameter is not bound, LookupParameter returns null, and the
            // null-conditional gives null.
            Assert.Equal(levelParameter ? "Уровень 2" : null, tray.LookupParameter("SYNONIX_Уровень")?.AsString());
            Assert.Equal("Трасса 1", tray.LookupParameter("ADSK_Примечание").AsString());
        }
        // The tray from before the snapshot keeps an empty note.
        Assert.Null(earlier.LookupParameter("ADSK_Примечание").AsString());
        FamilyInstance fitting = new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Single();
        Assert.Equal("Трасса 1", fitting.LookupParameter("ADSK_Примечание").AsString());
    }

    [Fact]
    public void Create_similar_from_a_picked_tray_removes_the_helper_and_writes_the_route_on_the_new_trays()
    {
        Model model = NewModel(TrayType);
        Document document = model.Document;
        ElementId typeId = new FilteredElementCollector(document).OfClass(typeof(CableTrayType)).FirstElementId();
        ElementId levelId = document.ActiveView!.LevelId;
        RevitTray picked = null!, helper = null!;
        document.StandInSetup(() => picked = RevitTray.Create(document, typeId, XYZ.Zero, new XYZ(10, 0, 0), levelId));

        // What CreateSimilarCableTrayCommand does around its window: the snapshot, the route, the helper tray,
        // the picked tray selected, Create Similar posted and the handler for its end.
        var command = new CreateSimilarCableTrayCommand();
        // The snapshot holds only the picked tray. The helper is made afterwards, so the monitor
        // can name it for deletion.
        Field(command, "cableTraysExistingIds").SetValue(command, new List<ElementId> { picked.Id });
        Field(command, "routeNameNote").SetValue(command, "Трасса 2");
        // A short helper tray, 0.1 ft long. Its UniqueId goes into slot 0 of the monitor's
        // arguments.
        document.StandInSetup(() => helper = RevitTray.Create(document, typeId, XYZ.Zero, new XYZ(0.1, 0, 0), levelId));
        var selection = model.UiApp.ActiveUIDocument!.Selection;
        selection.SetElementIds(new List<ElementId> { picked.Id });
        model.UiApp.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.CreateSimilar));
        var monitor = new RevitCommandEndedMonitor(model.UiApp,
            new CustomEventArgs(new Dictionary<int, object> { { 0, helper.UniqueId } }));
        monitor.CommandEnded += (Action<Document, CustomEventArgs>)Delegate.CreateDelegate(
            typeof(Action<Document, CustomEventArgs>), command, "OnCommandEnded");
        // The user draws two trays (then presses Esc: the queue is empty).
        foreach (var point in new[] { new XYZ(0, 5, 0), new XYZ(10, 5, 0), new XYZ(0, 8, 0), new XYZ(10, 8, 0) })
            selection.StandInQueuePoint(point);

        // The four queued points draw two trays, start and end each. The next point request then
        // finds the queue empty and throws OperationCanceledException, which ends drawing as Esc
        // does.
        model.UiApp.StandInRunPostedCommands();

        Assert.False(helper.IsValidObject);
        var trays = Trays(document);
        // The picked tray plus the two drawn ones; the helper is gone.
        Assert.Equal(3, trays.Count);
        Assert.Equal(["Трасса 2", "Трасса 2"], trays.Where(tray => tray.Id != picked.Id)
            .Select(tray => tray.LookupParameter("ADSK_Примечание").AsString()));
        // The picked source tray is left without a route.
        Assert.Null(picked.LookupParameter("ADSK_Примечание").AsString());
    }

    [Fact]
    public void Favourites_are_seeded_from_the_database_then_saved_and_read_back_by_article()
    {
        // A fresh folder per run keeps the favourites file from leaking between runs.
        string root = Path.Combine(Path.GetTempPath(), "tray9-" + Guid.NewGuid().ToString("N"));
        // Saved so the process-wide variable can be restored in finally.
        string? previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The settings folder is under the user's application data, which follows XDG_CONFIG_HOME here (once it exists).
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        try
        {
            var trays = new DbRequestsManager().GetRawCableTraysInfoVM().ToList();
            // No file yet: the database's flags (tray 3) are kept and written.
            new CableTrayFavoritesService().ApplyTo(trays);
            // The database flags only tray 3, and with no file those flags survive.
            Assert.Equal([3], trays.Where(tray => tray.IsFavoriteType).Select(tray => tray.Id));

            // Each SetFavorite call writes the file. The fresh service and list below read back
            // only what was saved.
            var service = new CableTrayFavoritesService();
            service.SetFavorite(trays.Single(tray => tray.Id == 1), true);
            service.SetFavorite(trays.Single(tray => tray.Id == 3), false);

            var reread = new DbRequestsManager().GetRawCableTraysInfoVM().ToList();
            new CableTrayFavoritesService().ApplyTo(reread);
            // Saved favourites override the database flags: tray 1 is now a favourite and tray 3
            // is not.
            Assert.Equal([1], reread.Where(tray => tray.IsFavoriteType).Select(tray => tray.Id));
            Assert.True(File.Exists(Path.Combine(root, "SYNONIX", "RevitPlugins", "Settings", "CableTrayFavorites.json")));
        }
        finally
        {
            // Restored even when an assertion fails, because later tests in the process read the
            // same variable.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Looks up a private instance field by name. If the field did not exist, the null-forgiving
    /// result would make the caller's SetValue throw NullReferenceException.
    /// </summary>
    private static FieldInfo Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
}
