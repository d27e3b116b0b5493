/*
 * Checks that the two telemetry command bases pass a command's result or exception back to the
 * host and write started, completed and error records. RunWithTelemetry points XDG_DATA_HOME at a
 * fresh temporary folder, initializes RevitTelemetry, runs the commands and shuts telemetry down.
 * Only then does it read the JSONL files, grouping each record's event and result under the
 * command type whose full name the record carries. Each nested command fixes one outcome: a
 * returned result, a thrown exception, a result set on the telemetry scope, or a throw from the
 * dialog-style base.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using EvleTra.Telemetry;
using Xunit;

namespace Tests;

/// <summary>
/// The command bases and the helpers every cable-tray command calls. Runs in the telemetry
/// collection, since RevitTelemetry and its storage folder are shared by the whole process.
/// </summary>
[Collection("RevitTelemetry")]
public class EvleTraCommandTests
{
    /// <summary>
    /// Returns Cancelled without doing anything else, so the host must receive Cancelled and the
    /// completed record must read cancelled.
    /// </summary>
    private sealed class ReturningCommand : TelemetryExternalCommandBase
    {
        protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements) => Result.Cancelled;
    }

    /// <summary>
    /// Throws from ExecuteCore, so the test can see whether the exception reaches the caller and
    /// which records are written first.
    /// </summary>
    private sealed class ThrowingCommand : TelemetryExternalCommandBase
    {
        protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements) =>
            throw new InvalidOperationException("boom");
    }

    /// <summary>
    /// Stores the document the base exposes and sets Cancelled on the telemetry scope; the null
    /// check skips that call when there is no scope.
    /// </summary>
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

    /// <summary>
    /// Activates the new project document so the UIApplication's active document is this document,
    /// which the dialog test compares by reference.
    /// </summary>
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
        // Restored in the outer finally; if the variable was unset this is null, and setting null
        // removes it again.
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
                // Sits in finally so telemetry is shut down even when run throws; the queue files
                // are read only after this call.
                RevitTelemetry.Shutdown();
            }

            string[] lines = Directory.GetFiles(root, "telemetry-*.jsonl", SearchOption.AllDirectories)
                .SelectMany(File.ReadAllLines)
                .ToArray();
            // Maps each requested type to its records' event:result strings in file order,
            // matching each record's command field against the type's full name; a type with no
            // records gets an empty list. For ReturningCommand this yields
            // command.started:started, then command.completed:cancelled.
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
            // The temporary folder and its contents are removed even when running or reading
            // fails.
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }
    }

    [Fact]
    public void CommandBase_returns_the_commands_result_and_records_success_and_exception()
    {
        var (uiApp, _) = NewSession();
        var data = new ExternalCommandData(uiApp);
        // Starts at Failed so the assertion proves that Execute returned Cancelled.
        Result result = Result.Failed;
        Exception? thrown = null;

        var records = RunWithTelemetry(uiApp, () =>
        {
            string message = "";
            result = new ReturningCommand().Execute(data, ref message, new ElementSet());
            // Record.Exception catches the throw, so run returns normally and telemetry is shut
            // down before the records are read.
            thrown = Record.Exception(() => new ThrowingCommand().Execute(data, ref message, new ElementSet()));
        }, typeof(ReturningCommand), typeof(ThrowingCommand));

        Assert.Equal(Result.Cancelled, result);
        Assert.Equal("boom", Assert.IsType<InvalidOperationException>(thrown).Message);
        Assert.Equal(["command.started:started", "command.completed:cancelled"], records[typeof(ReturningCommand)]);
        // A thrown command records completed with failed, followed by a separate error record.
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

        // The host receives Succeeded, while telemetry records the Cancelled that the command set
        // on its scope.
        Assert.Equal(Result.Succeeded, result);
        Assert.Same(doc, command.SeenDocument);
        Assert.IsType<InvalidOperationException>(thrown);
        Assert.Equal(["command.started:started", "command.completed:cancelled"], records[typeof(DialogCommand)]);
        Assert.Equal(["command.started:started", "command.completed:failed", "command.error:failed"], records[typeof(ThrowingDialogCommand)]);
    }
}
