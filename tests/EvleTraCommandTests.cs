using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using EvleTra.Telemetry;
using Autodesk.Revit.DB.Electrical;
using EvleTra.Utils.EventsCustom;
using EvleTra.Utils.Filters;
using EvleTra.Utils.Services;
using Xunit;

namespace Tests;

/// <summary>
/// The command bases and the helpers every cable-tray command calls. Runs in the telemetry
/// collection, since RevitTelemetry and its storage folder are shared by the whole process.
/// </summary>
[Collection("RevitTelemetry")]
public class EvleTraCommandTests
{
    private sealed class ReturningCommand : TelemetryExternalCommandBase
    {
        protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements) => Result.Cancelled;
    }

    private sealed class ThrowingCommand : TelemetryExternalCommandBase
    {
        protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements) =>
            throw new InvalidOperationException("boom");
    }

    private sealed class DialogCommand : TelemetryExternalCommand
    {
        public Document? SeenDocument;

        protected override void ExecuteCore()
        {
            SeenDocument = Document;
            TelemetryScope?.SetResult(Result.Cancelled);
        }
    }

    private sealed class ThrowingDialogCommand : TelemetryExternalCommand
    {
        protected override void ExecuteCore() => throw new InvalidOperationException("boom");
    }

    private static (UIApplication UiApp, Document Doc) NewSession()
    {
        var app = new Application();
        var doc = app.NewProjectDocument("Project");
        app.StandInActivate(doc);
        return (new UIApplication(app), doc);
    }

    /// <summary>
    /// Runs the commands with telemetry stored in a temporary folder and returns the queue's
    /// lines written for each command type: (event name, result) pairs.
    /// </summary>
    private static Dictionary<Type, List<string>> RunWithTelemetry(UIApplication uiApp, Action run, params Type[] commandTypes)
    {
        // The storage goes under LocalApplicationData, which is XDG_DATA_HOME here; the folder must
        // exist for the runtime to see it.
        string root = Directory.CreateTempSubdirectory("evle3-").FullName;
        string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        try
        {
            RevitTelemetry.Initialize(new UIControlledApplication(uiApp.Application), "1.0.0", "2025");
            try
            {
                run();
            }
            finally
            {
                RevitTelemetry.Shutdown();
            }

            string[] lines = Directory.GetFiles(root, "telemetry-*.jsonl", SearchOption.AllDirectories)
                .SelectMany(File.ReadAllLines)
                .ToArray();
            return commandTypes.ToDictionary(
                type => type,
                type => lines
                    .Select(Newtonsoft.Json.Linq.JObject.Parse)
                    .Where(record => (string?)record["command"] == type.FullName)
                    .Select(record => $"{record["event_name"]}:{record["attributes"]?["result"]}")
                    .ToList());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }
    }

    [Fact]
    public void CommandBase_returns_the_commands_result_and_records_success_and_exception()
    {
        var (uiApp, _) = NewSession();
        var data = new ExternalCommandData(uiApp);
        Result result = Result.Failed;
        Exception? thrown = null;

        var records = RunWithTelemetry(uiApp, () =>
        {
            string message = "";
            result = new ReturningCommand().Execute(data, ref message, new ElementSet());
            thrown = Record.Exception(() => new ThrowingCommand().Execute(data, ref message, new ElementSet()));
        }, typeof(ReturningCommand), typeof(ThrowingCommand));

        Assert.Equal(Result.Cancelled, result);
        Assert.Equal("boom", Assert.IsType<InvalidOperationException>(thrown).Message);
        Assert.Equal(["command.started:started", "command.completed:cancelled"], records[typeof(ReturningCommand)]);
        Assert.Equal(["command.started:started", "command.completed:failed", "command.error:failed"], records[typeof(ThrowingCommand)]);
    }

    [Fact]
    public void DialogCommand_gives_the_host_success_and_telemetry_the_result_it_set()
    {
        var (uiApp, doc) = NewSession();
        var data = new ExternalCommandData(uiApp);
        var command = new DialogCommand();
        Result result = Result.Failed;
        Exception? thrown = null;

        var records = RunWithTelemetry(uiApp, () =>
        {
            string message = "";
            result = command.Execute(data, ref message, new ElementSet());
            thrown = Record.Exception(() => new ThrowingDialogCommand().Execute(data, ref message, new ElementSet()));
        }, typeof(DialogCommand), typeof(ThrowingDialogCommand));

        Assert.Equal(Result.Succeeded, result);
        Assert.Same(doc, command.SeenDocument);
        Assert.IsType<InvalidOperationException>(thrown);
        Assert.Equal(["command.started:started", "command.completed:cancelled"], records[typeof(DialogCommand)]);
        Assert.Equal(["command.started:started", "command.completed:failed", "command.error:failed"], records[typeof(ThrowingDialogCommand)]);
    }

    [Fact]
    public void Monitor_fires_once_after_the_posted_command_has_run()
    {
        var (uiApp, doc) = NewSession();
        var calls = new List<(Document Doc, object Arg, bool PostedRan)>();
        bool postedRan = false;
        uiApp.StandInSetPostableCommandAction(PostableCommand.CreateSimilar, _ => postedRan = true);

        uiApp.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.CreateSimilar));
        var monitor = new RevitCommandEndedMonitor(uiApp, new CustomEventArgs(new Dictionary<int, object> { { 0, "template" } }));
        monitor.CommandEnded += (document, e) => calls.Add((document, e.Args[0], postedRan));

        uiApp.StandInRunPostedCommands();
        uiApp.StandInRaiseIdling();

        var call = Assert.Single(calls);
        Assert.Equal((doc, (object)"template", true), call);
    }

    [Fact]
    public void FilterCollector_gives_types_or_instances_of_a_category()
    {
        var (_, doc) = NewSession();
        var level = doc.StandInAddLevel("L1", 0);
        var type = doc.StandInAddCableTrayType("Tray A");
        CableTray tray = null!;
        doc.StandInSetup(() => tray = CableTray.Create(doc, type.Id, XYZ.Zero, new XYZ(10, 0, 0), level.Id));
        var collector = new FilterCollector(doc);

        Assert.Equal([type.Id], collector.GetElementsOnHost(BuiltInCategory.OST_CableTray, true).Select(e => e.Id));
        Assert.Equal([tray.Id], collector.GetElementsOnHost(BuiltInCategory.OST_CableTray).Select(e => e.Id));
        Assert.Same(level, Assert.Single(collector.GetElementsOnHost<Level>(typeof(Level))));
    }

    [Fact]
    public void FindOnModelService_matches_full_names_and_parts_in_any_case()
    {
        var (_, doc) = NewSession();
        var longer = doc.StandInAddFamily("Крышка лотка", BuiltInCategory.OST_SpecialityEquipment);
        var exact = doc.StandInAddFamily("Крышка", BuiltInCategory.OST_SpecialityEquipment);
        var finder = new FindOnModelService(doc);

        Assert.Same(exact, finder.FindFamilyByFullName("КРЫШКА"));
        Assert.Same(longer, finder.FindFamilyByPartName("крыш"));
        Assert.False(finder.IsFamilyOnModelByFullName("рышк"));
        Assert.True(finder.IsFamilyOnModelByPartName("ЛОТКА"));
    }

    [Fact]
    public void UtilFilesUploadService_finds_a_shipped_file_and_loads_its_family_in_its_own_transaction()
    {
        var (_, doc) = NewSession();
        string familyName = "Cap_" + Guid.NewGuid().ToString("N");
        string folder = Path.Combine(AppContext.BaseDirectory, "evle3-" + Guid.NewGuid().ToString("N"), "Families");
        Directory.CreateDirectory(folder);
        string shipped = Path.Combine(folder, familyName + ".rfa");
        File.WriteAllText(shipped, "");
        try
        {
            Assert.Equal(shipped, new UtilFilesUploadService().SearchUtilFileByAssemblyPath(familyName.ToUpperInvariant() + ".rfa"));

            var service = new UtilFilesUploadService(doc);
            Family? family = service.UploadFamilyFromRFA(familyName);

            Assert.Equal(familyName, family?.Name);
            Assert.Same(family, new FindOnModelService(doc).FindFamilyByFullName(familyName));
            Assert.False(doc.IsModifiable);
            Assert.Null(service.UploadFamilyFromRFA("Missing_" + familyName));
            Assert.Null(service.UploadRvtByAssemblyPath("Missing_" + familyName));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(folder)!, true);
        }
    }

    [Fact]
    public void UploadFamilyFromExternalRVT_copies_an_instance_whose_type_stays_after_the_copy_is_deleted()
    {
        var (_, doc) = NewSession();
        var source = doc.Application.NewProjectDocument("Source");
        var level = source.StandInAddLevel("L1", 0);
        var type = source.StandInAddCableTrayType("Tray A");
        source.StandInSetup(() => CableTray.Create(source, type.Id, XYZ.Zero, new XYZ(10, 0, 0), level.Id));
        var service = new UtilFilesUploadService(doc);

        Assert.Empty(service.UploadFamilyFromExternalRVT(source, BuiltInCategory.OST_CableTray, "tray a", false));
        var copied = service.UploadFamilyFromExternalRVT(source, BuiltInCategory.OST_CableTray, "tray a", true);

        Assert.IsType<CableTray>(doc.GetElement(Assert.Single(copied)));
        using (var transaction = new Transaction(doc, "delete"))
        {
            transaction.Start();
            doc.Delete(copied);
            transaction.Commit();
        }
        Assert.Equal("Tray A", Assert.Single(new FilterCollector(doc).GetElementsOnHost(BuiltInCategory.OST_CableTray, true)).Name);
    }
}
