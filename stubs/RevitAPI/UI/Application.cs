// Stands in for the host's API (UIControlledApplication, UIApplication, UIDocument, posted commands, Idling).
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;
using ControlledApplication = Autodesk.Revit.ApplicationServices.ControlledApplication;

namespace Autodesk.Revit.UI;

public partial class UIControlledApplication
{
    private readonly List<string> _tabs = new();
    private readonly List<RibbonPanel> _panels = new();

    /// <summary>Stand-in setup API: the object the host hands an add-in's OnStartup/OnShutdown.</summary>
    public UIControlledApplication(RevitApplication? application = null)
    {
        Application = application ?? new RevitApplication();
        ControlledApplication = new ControlledApplication(Application);
    }

    /// <summary>Stand-in: the session behind this object (the host does not expose it here).</summary>
    public RevitApplication Application { get; }
    public ControlledApplication ControlledApplication { get; }

    /// <summary>Stand-in record: the tabs created, in order.</summary>
    public IReadOnlyList<string> StandInTabs => _tabs;

    /// <summary>Stand-in record: every panel created, in order (RibbonPanel.TabName names its tab).</summary>
    public IReadOnlyList<RibbonPanel> StandInPanels => _panels;

    public void CreateRibbonTab(string tabName)
    {
        if (string.IsNullOrWhiteSpace(tabName))
            throw new Autodesk.Revit.Exceptions.ArgumentNullException("tabName");
        if (_tabs.Contains(tabName))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"Tab '{tabName}' already exists.");
        _tabs.Add(tabName);
    }

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        if (tabName != "Add-Ins" && !_tabs.Contains(tabName))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"Tab '{tabName}' does not exist.");
        if (_panels.Any(p => p.TabName == tabName && p.Name == panelName))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"Panel '{panelName}' already exists in tab '{tabName}'.");
        var panel = new RibbonPanel(tabName, panelName);
        _panels.Add(panel);
        return panel;
    }

    public List<RibbonPanel> GetRibbonPanels(string tabName)
    {
        if (tabName != "Add-Ins" && !_tabs.Contains(tabName))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"Tab '{tabName}' does not exist.");
        return _panels.Where(p => p.TabName == tabName).ToList();
    }

    /// <summary>Stand-in record: the push button of that name on any panel, or null.</summary>
    public PushButton? StandInFindButton(string name) =>
        _panels.SelectMany(p => p.GetItems()).OfType<PushButton>().FirstOrDefault(b => b.Name == name);
}

public partial class UIApplication
{
    public UIApplication(RevitApplication application) { Application = application; }

    public RevitApplication Application { get; }
    public UIDocument? ActiveUIDocument => Application.ActiveDocument is { IsValidObject: true } doc ? new UIDocument(doc) : null;
    public IntPtr MainWindowHandle => IntPtr.Zero;

    public event EventHandler<IdlingEventArgs> Idling
    {
        add => Application.IdlingHandlers.Add(value);
        remove => Application.IdlingHandlers.Remove(value);
    }

    public UIDocument OpenAndActivateDocument(string fileName)
    {
        var document = Application.OpenDocumentFile(fileName);
        Application.ActiveDocument = document;
        return new UIDocument(document);
    }

    public void PostCommand(RevitCommandId commandId)
    {
        if (Application.PostedCommands.Count > 0)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A command is already posted.");
        Application.PostedCommands.Add(commandId);
    }

    /// <summary>Stand-in record: commands posted and not yet run.</summary>
    public IReadOnlyList<RevitCommandId> StandInPostedCommands => Application.PostedCommands.ToList();

    /// <summary>Stand-in host loop: runs the posted commands (the action set by StandInSetPostableCommandAction; without one,
    /// Create Similar draws trays like the selected one from queued PickPoint answers), then raises Idling once.
    /// Returns the commands run.</summary>
    public IReadOnlyList<RevitCommandId> StandInRunPostedCommands()
    {
        var run = Application.PostedCommands.ToList();
        Application.PostedCommands.Clear();
        foreach (var command in run)
        {
            if (command.Postable is { } postable && Application.PostableActions.TryGetValue(postable, out var action))
                action(this);
            else if (command.Postable == PostableCommand.CreateSimilar)
                CreateSimilar();
        }
        StandInRaiseIdling();
        return run;
    }

    /// <summary>The host's Create Similar: the user draws trays like the selected one, two picked points each
    /// (PickPoint answers), until a pick is cancelled.</summary>
    private void CreateSimilar()
    {
        if (Application.ActiveDocument is not { } document
            || document.SelectedIds.Select(document.GetElement).OfType<Autodesk.Revit.DB.Electrical.CableTray>().FirstOrDefault() is not { } source)
            return;
        var selection = new Autodesk.Revit.UI.Selection.Selection(document);
        while (true)
        {
            XYZ start, end;
            try
            {
                start = selection.PickPoint();
                end = selection.PickPoint();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return;
            }
            using var transaction = new Transaction(document, "Create Similar");
            transaction.Start();
            var tray = Autodesk.Revit.DB.Electrical.CableTray.Create(document, source.GetTypeId(), start, end, source.LevelId);
            tray.Width = source.Width;
            tray.Height = source.Height;
            transaction.Commit();
        }
    }

    /// <summary>Stand-in host loop: raises Idling once for every subscriber.</summary>
    public void StandInRaiseIdling()
    {
        foreach (var handler in Application.IdlingHandlers.ToList())
            handler(this, new IdlingEventArgs());
    }

    /// <summary>Stand-in setup API: what "running" a posted host command does to the model.</summary>
    public void StandInSetPostableCommandAction(PostableCommand command, Action<UIApplication> action) =>
        Application.PostableActions[command] = action;
}

public partial class UIDocument
{
    public UIDocument(Document document) { Document = document; }

    public Document Document { get; }
    public Autodesk.Revit.UI.Selection.Selection Selection => new(Document);
}

public partial class RevitCommandId
{
    private RevitCommandId(string name, PostableCommand? postable) { Name = name; Postable = postable; }

    public string Name { get; }
    internal PostableCommand? Postable { get; }

    public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) =>
        new("ID_" + postableCommand.ToString().ToUpperInvariant(), postableCommand);

    public override bool Equals(object? obj) => obj is RevitCommandId other && other.Name == Name;
    public override int GetHashCode() => Name.GetHashCode();
}

public enum PostableCommand
{
    CreateSimilar,
}
