/*
 * Checks the ribbon DSL and the telemetry registry fed from it. Buttons registered for a tab and
 * panel, stacked ones included, are resolved back by command type into descriptors, and a type
 * never registered gets a fallback descriptor. The registry is reached through static calls, so
 * each registration changes what later Resolve calls see.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using EvleTra.Ribbon;
using EvleTra.Telemetry;
using Xunit;
using static EvleTra.Ribbon.RibbonDsl;

namespace Tests;

public class RibbonTelemetryTests
{
    /// <summary>
    /// Two command types let the test tell a type registered twice from one registered once;
    /// Execute only returns Succeeded.
    /// </summary>
    private sealed class SampleCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) => Result.Succeeded;
    }

    private sealed class StackedCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) => Result.Succeeded;
    }

    [Fact]
    public void Registry_resolves_registered_buttons_including_stacked_ones()
    {
        TelemetryCommandRegistry.RegisterButtons("Tab", "Panel",
        [
            Separator(),
            Button("SampleBtn", "Two\nlines", typeof(SampleCommand), Icon32Name: "big.png"),
            StackedItems(
                Button("StackedBtn", "Stacked", typeof(StackedCommand)),
                Button("OtherBtn", "Other", typeof(SampleCommand)))
        ]);

        var sample = TelemetryCommandRegistry.Resolve(typeof(SampleCommand));
        // The later registration of the same command type wins.
        Assert.Equal("OtherBtn", sample.RibbonCommandId);
        var stacked = TelemetryCommandRegistry.Resolve(typeof(StackedCommand));
        Assert.Equal(("StackedBtn", "Stacked", "Tab", "Panel"), (stacked.RibbonCommandId, stacked.DisplayText, stacked.TabTitle, stacked.PanelTitle));

        // Registering SampleCommand alone again makes SampleBtn its latest registration, so that
        // descriptor comes back, with the caption's line break turned into a space.
        TelemetryCommandRegistry.RegisterButtons("Tab", "Panel", [Button("SampleBtn", "Two\nlines", typeof(SampleCommand), Icon32Name: "big.png")]);
        sample = TelemetryCommandRegistry.Resolve(typeof(SampleCommand));
        Assert.Equal(("SampleBtn", "Two lines", "big.png"), (sample.RibbonCommandId, sample.DisplayText, sample.IconName));

        // A type never registered still resolves: its full name as id, its short name as text and
        // Unknown as tab.
        var unknown = TelemetryCommandRegistry.Resolve(typeof(string));
        Assert.Equal(("System.String", "String", "Unknown"), (unknown.RibbonCommandId, unknown.DisplayText, unknown.TabTitle));
    }

    [Fact]
    public void Dsl_stacks_only_two_or_three_buttons_and_defaults_the_assembly()
    {
        var one = Button("A", "A", typeof(SampleCommand));
        // Stacks of one or four buttons throw ArgumentException; a stack of three keeps all three.
        Assert.Throws<ArgumentException>(() => StackedItems(one));
        Assert.Throws<ArgumentException>(() => StackedItems(one, one, one, one));
        Assert.Equal(3, StackedItems(one, one, one).Items.Count);
        // A button given no assembly takes its command type's assembly.
        Assert.Same(typeof(SampleCommand).Assembly, one.Assembly);

        // A separator and a slide-out sit among the panel's items without adding tabs or panels to
        // the module.
        var module = Module(Tab("T", Panel("P", one, Separator(), SlideOut())));
        Assert.Equal("P", Assert.Single(Assert.Single(module.Tabs).Panels).Title);
    }
}
