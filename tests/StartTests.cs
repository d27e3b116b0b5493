using System.Reflection;
using Autodesk.Revit.UI;
using BrivoVex.Ribbon;
using CALVOVIA.Ribbon;
using EvleTra.Ribbon;
using EvleTra.Telemetry;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

/// <summary>
/// The start as the host runs it: OnStartup on the stand-in, and the ribbon's buttons as the host
/// creates their commands. In the telemetry collection, since RevitTelemetry is process-wide.
/// </summary>
[Collection("RevitTelemetry")]
public class StartTests
{
    [Fact]
    public void OnStartup_initialises_telemetry_with_both_versions_and_builds_the_first_panel_until_the_first_image()
    {
        // Telemetry writes under LocalApplicationData, which .NET names only when the folder exists.
        string root = Directory.CreateTempSubdirectory("start-").FullName;
        string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        try
        {
            var host = new UIControlledApplication(new Autodesk.Revit.ApplicationServices.Application("2024"));
            var addIn = new CALVOVIA.Application();

            Exception? thrown = Record.Exception(() => addIn.OnStartup(host));
            // A closed month's queue file waits for upload: the first shutdown plans it.
            string lastMonth = Path.Combine(Directory.GetDirectories(root, "queue", SearchOption.AllDirectories).Single(),
                $"telemetry-{DateTime.UtcNow.AddMonths(-1):yyyyMM}.jsonl");
            File.WriteAllText(lastMonth, "{}\n");
            Assert.Equal(Result.Succeeded, addIn.OnShutdown(host));
            string plan = File.ReadAllText(Directory.GetFiles(root, "upload-plan-*.json", SearchOption.AllDirectories).Single());
            Assert.Contains(Path.GetFileName(lastMonth), plan);

            // Here the first button's icon needs WPF, which does not load.
            Assert.IsType<FileNotFoundException>(thrown);
            Assert.Equal(["SYNONIX"], host.StandInTabs);
            RibbonPanel panel = Assert.Single(host.StandInPanels);
            Assert.Equal(("SYNONIX", "SYNONIX"), (panel.TabName, panel.Name));
            Assert.Empty(panel.GetItems());

            // That panel's buttons were registered with telemetry before its items were added.
            RibbonPanelDefinition first = new CableTraysRibbonModule().GetDefinition().Tabs[0].Panels[0];
            foreach (RibbonPushButtonDefinition button in first.Items.Cast<RibbonPushButtonDefinition>())
            {
                TelemetryCommandDescriptor descriptor = TelemetryCommandRegistry.Resolve(button.CommandType);
                Assert.Equal((button.Name, "SYNONIX", "SYNONIX"), (descriptor.RibbonCommandId, descriptor.TabTitle, descriptor.PanelTitle));
            }

            // Telemetry got the add-in's and the host's versions before the ribbon, and shut down.
            string pluginVersion = typeof(CALVOVIA.Application).Assembly.GetName().Version!.ToString();
            var sessionEvents = Directory.GetFiles(root, "telemetry-*.jsonl", SearchOption.AllDirectories)
                .SelectMany(File.ReadAllLines)
                .Select(JObject.Parse)
                .Where(record => ((string?)record["event_name"])?.StartsWith("session.") == true)
                .Select(record => ((string?)record["event_name"], (string?)record["revit_version"], (string?)record["plugin_version"]))
                .ToList();
            Assert.Equal([("session.started", "2024", pluginVersion), ("session.completed", "2024", pluginVersion)], sessionEvents);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(root, true);
        }
    }

    private sealed class SubscribingAddIn : EvleTra.External.ExternalApplication
    {
        public static readonly List<string> Asked = [];
        protected override void OnStartup() => AppDomain.CurrentDomain.AssemblyResolve += Ask;
        public static Assembly? Ask(object? sender, ResolveEventArgs args)
        {
            Asked.Add(new AssemblyName(args.Name).Name!);
            return null;
        }
    }

    [Fact]
    public void A_resolve_handler_another_part_adds_during_start_up_stays_after_the_scope_ends()
    {
        new SubscribingAddIn().OnStartup(new UIControlledApplication(new Autodesk.Revit.ApplicationServices.Application()));
        try
        {
            Assert.Throws<FileNotFoundException>(() => Assembly.Load("No.Such.Assembly"));
            Assert.Contains("No.Such.Assembly", SubscribingAddIn.Asked);
        }
        finally
        {
            AppDomain.CurrentDomain.AssemblyResolve -= SubscribingAddIn.Ask;
        }
    }

    [Fact]
    public void Every_ribbon_button_names_a_command_the_host_creates_by_class_name()
    {
        RibbonTabDefinition tab = Assert.Single(HubModuleRegistry.CreateModules().SelectMany(m => m.GetDefinition().Tabs));
        Assert.Equal(3, tab.Panels.Count);
        var buttons = tab.Panels.SelectMany(p => p.Items).OfType<RibbonPushButtonDefinition>().ToList();
        Assert.Equal(22, buttons.Count);

        foreach (RibbonPushButtonDefinition button in buttons)
        {
            // As the host does from the button data: the assembly's path and the class's full name.
            Assembly assembly = Assembly.LoadFrom((button.Assembly ?? button.CommandType.Assembly).Location);
            Type type = assembly.GetType(button.CommandType.FullName!, throwOnError: true)!;
            Assert.IsAssignableFrom<IExternalCommand>(Activator.CreateInstance(type));
        }
    }
}
