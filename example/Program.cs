// The host's part, on the host's API stand-in: loads the add-in its manifest names, starts it, lists the
// ribbon, runs one ribbon button's command against a stand-in document made from the arguments, lets the
// host's idle loop run what the command queued, and shuts the add-in down.
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using EvleTra.Ribbon;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Example;

/// <summary>
/// Exit codes: 2 for unparsable arguments or an unknown button, 1 when the command cannot be
/// created or it or its idle work threw, otherwise 0; a start-up failure does not change the code.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Model lengths are in feet: each millimetre argument is divided by this and each printed
    /// coordinate is multiplied by it, e.g. 1000 mm → 3.2808 ft.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>The instance parameters a project of this add-in carries on trays and fittings (the commands write them).</summary>
    private static readonly string[] ProjectParameters =
    [
        "SYNONIX_Артикул", "SYNONIX_Наименование", "SYNONIX_Производитель", "SYNONIX_Масса", "SYNONIX_Уровень",
        "SYNONIX_Крышка", "SYNONIX_Перегородка", "ADSK_Примечание"
    ];

    private static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        Arguments arguments;
        try
        {
            // Only argument and format errors are caught here; they print the message and the
            // usage and return 2 before any add-in is loaded.
            arguments = Arguments.Parse(args);
        }
        catch (Exception e) when (e is ArgumentException or FormatException)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine(Arguments.Usage);
            return 2;
        }

        // On the host's machines LocalApplicationData always exists; here it may not, and telemetry writes under it.
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

        // The session carries the requested version; the controlled application wraps it for
        // OnStartup and later answers the ribbon queries in ListRibbon.
        var session = new RevitApplication(arguments.Version);
        var controlled = new UIControlledApplication(session);

        // Not guarded: a missing manifest, assembly or class ends Main with that exception.
        var (addIn, addInName, className) = LoadAddIn();
        Console.WriteLine($"== Start-up of add-in \"{addInName}\" ({className}), host version {session.VersionNumber}");
        try
        {
            // A failed or throwing start-up is only reported; the ribbon listing and the button
            // run still follow.
            var result = addIn.OnStartup(controlled);
            Console.WriteLine(result == Result.Succeeded
                ? "[host] OnStartup: Succeeded"
                : $"[host] Failed to initialize the add-in \"{addInName}\": {className}.OnStartup returned {result}.");
        }
        catch (Exception e)
        {
            Console.WriteLine($"[host] Failed to initialize the add-in \"{addInName}\": {className}.OnStartup threw {Describe(e)}");
        }

        ListRibbon(controlled);

        int exitCode = 0;
        // Without a button argument only the ribbon is listed, and the exit code stays 0.
        if (arguments.Button is not null)
            exitCode = RunButton(arguments, session, controlled);

        Console.WriteLine("== Shutdown");
        try
        {
            // Shutdown runs whatever start-up or the command did; its exception is reported but
            // leaves the exit code as it is.
            Console.WriteLine($"[host] OnShutdown: {addIn.OnShutdown(controlled)}");
        }
        catch (Exception e)
        {
            Console.WriteLine($"[host] {className}.OnShutdown threw {Describe(e)}");
        }
        return exitCode;
    }

    /// <summary>As the host: the .addin manifest beside the add-in names its assembly and entry class.</summary>
    private static (IExternalApplication AddIn, string Name, string ClassName) LoadAddIn()
    {
        string manifestPath = Path.Combine(AppContext.BaseDirectory, "CALVOVIA.addin");
        // Single throws unless the manifest has exactly one AddIn element whose Type attribute is
        // Application.
        XElement entry = XDocument.Load(manifestPath).Root!.Elements("AddIn")
            .Single(e => (string?)e.Attribute("Type") == "Application");
        // The Assembly value is resolved against the program's base directory; Path.Combine keeps
        // it unchanged if it is already absolute.
        string assemblyPath = Path.Combine(AppContext.BaseDirectory, (string)entry.Element("Assembly")!);
        string className = (string)entry.Element("FullClassName")!;
        // With throwOnError, a wrong class name throws here instead of giving null.
        Type type = Assembly.LoadFrom(assemblyPath).GetType(className, throwOnError: true)!;
        return ((IExternalApplication)Activator.CreateInstance(type)!, (string)entry.Element("Name")!, className);
    }

    /// <summary>The buttons the add-in's ribbon modules define, as the host holds them from the button data it got.</summary>
    private static IEnumerable<(string Tab, string Panel, RibbonPushButtonDefinition Button)> DefinedButtons() =>
        from module in CALVOVIA.Ribbon.HubModuleRegistry.CreateModules()
        from tab in module.GetDefinition().Tabs
        from panel in tab.Panels
        from item in panel.Items
        from button in item switch
        {
            RibbonPushButtonDefinition push => [push],
            RibbonStackedItemsDefinition stacked => stacked.Items,
            _ => Array.Empty<RibbonPushButtonDefinition>()
        }
        /// <summary>
        /// A stacked item contributes each of its inner buttons, and any other item kind
        /// contributes none; the order is module, tab, panel, item.
        /// </summary>
        select (tab.Title, panel.Title, button);

    private static void ListRibbon(UIControlledApplication controlled)
    {
        Console.WriteLine("== Ribbon recorded by the host");
        // First part: what the add-in actually created, tab by tab; only push buttons are printed
        // from each panel.
        foreach (string tab in controlled.StandInTabs)
        {
            Console.WriteLine($"tab \"{tab}\"");
            foreach (RibbonPanel panel in controlled.GetRibbonPanels(tab))
            {
                // A panel with an empty layout is flagged as having no items.
                Console.WriteLine($"  panel \"{panel.Name}\"{(panel.StandInLayout.Count == 0 ? ": no items" : "")}");
                foreach (PushButton button in panel.GetItems().OfType<PushButton>())
                    Console.WriteLine($"    {button.Name}  {button.ClassName}");
            }
        }

        // Second part: every button the modules define, matched by name against the recorded
        // ribbon, so a defined button that was never created shows without the star.
        Console.WriteLine("== Ribbon definition (HubModuleRegistry modules; * = on the recorded ribbon)");
        string? lastTab = null, lastPanel = null;
        int count = 0;
        foreach (var (tab, panel, button) in DefinedButtons())
        {
            // Tab and panel headings print only when they differ from the previous button's, so
            // consecutive buttons of one panel share a heading.
            if (tab != lastTab)
                Console.WriteLine($"tab \"{tab}\"");
            if (panel != lastPanel)
                Console.WriteLine($"  panel \"{panel}\"");
            (lastTab, lastPanel) = (tab, panel);
            string mark = controlled.StandInFindButton(button.Name) is null ? " " : "*";
            // Line breaks in the display text become single spaces; " \n" is replaced first so no
            // space is doubled, e.g. "Split \ntrays" → "Split trays".
            Console.WriteLine($"   {mark} {button.Name,-38} {button.DisplayText.Replace(" \n", " ").Replace("\n", " "),-26} {button.CommandType.FullName}");
            count++;
        }
        Console.WriteLine($"{count} buttons");
    }

    private static int RunButton(Arguments arguments, RevitApplication session, UIControlledApplication controlled)
    {
        // The button by its full name, the part after the last dot, or its command class's name.
        var found = DefinedButtons().Select(b => b.Button).FirstOrDefault(b =>
            b.Name == arguments.Button || b.Name.EndsWith("." + arguments.Button, StringComparison.Ordinal)
            || b.CommandType.Name == arguments.Button);
        // FirstOrDefault keeps definition order, so a short name that several buttons share
        // selects the first; e.g. "divide" matches "a.b.divide" through EndsWith(".divide").
        if (found is null)
        {
            Console.WriteLine($"No ribbon button \"{arguments.Button}\".");
            return 2;
        }

        // What the host holds for the button: the recorded push button, or else the data the builder made for it.
        PushButton? recorded = controlled.StandInFindButton(found.Name);
        // The assembly path falls back to the button's own Assembly, then to the command type's
        // assembly; the class name falls back to the type's full name.
        string assemblyPath = recorded?.AssemblyName ?? (found.Assembly ?? found.CommandType.Assembly).Location;
        string commandClass = recorded?.ClassName ?? found.CommandType.FullName!;

        // BuildDocument also activates the document, and this happens before the command is
        // created.
        var (document, trays) = BuildDocument(arguments, session);
        Console.WriteLine($"== Document \"{document.Title}\" before the command");
        PrintModel(document, trays);

        Console.WriteLine($"== Command {found.Name}: {commandClass}");
        IExternalCommand command;
        try
        {
            // Loaded by path and class name, so the command comes from the file the button data
            // names; any failure here ends the run with exit code 1.
            Type type = Assembly.LoadFrom(assemblyPath).GetType(commandClass, throwOnError: true)!;
            command = (IExternalCommand)Activator.CreateInstance(type)!;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[host] The command cannot be created: {Describe(e)}");
            return 1;
        }

        var uiApplication = new UIApplication(session);
        string message = "";
        var elements = new ElementSet();
        // Cleared first, so the dialogs printed at the end are only those of this command and its
        // idle rounds.
        TaskDialog.StandInClear();
        int exitCode = 0;
        try
        {
            // Message and elements are printed as the command leaves them. An exception skips
            // these prints and sets exit code 1, but the idle rounds and the final printout still
            // run.
            Result result = command.Execute(new ExternalCommandData(uiApplication), ref message, elements);
            Console.WriteLine($"Result: {result}");
            Console.WriteLine($"Message: {(message.Length == 0 ? "(none)" : message)}");
            if (elements.Size > 0)
                Console.WriteLine("Elements: " + string.Join(", ", elements.Cast<Element>().Select(e => "#" + e.Id)));
        }
        catch (Exception e)
        {
            Console.WriteLine($"[host] The command threw {Describe(e)}");
            exitCode = 1;
        }

        // The host's idle loop: raised external events and posted commands run after the command returns.
        for (int round = 0; round < 10; round++)
        {
            var events = ExternalEvent.StandInPendingNames;
            var posted = uiApplication.StandInPostedCommands;
            // Round 0 always runs. From round 1 the loop stops once nothing is pending, and it
            // never exceeds ten rounds, so work that keeps queueing more work is cut off.
            if (round > 0 && events.Count == 0 && posted.Count == 0)
                break;
            if (events.Count + posted.Count > 0)
                Console.WriteLine($"[host idle] external events: [{string.Join(", ", events)}]; posted commands: [{string.Join(", ", posted.Select(c => c.Name))}]");
            try
            {
                // External events run before posted commands. An exception skips the rest of that
                // round, sets exit code 1, and the loop goes on.
                ExternalEvent.StandInRunPending(uiApplication);
                uiApplication.StandInRunPostedCommands();
            }
            catch (Exception e)
            {
                Console.WriteLine($"[host idle] threw {Describe(e)}");
                exitCode = 1;
            }
        }

        // Line breaks in each dialog text become " / " and dialogs are separated by " | ", so all
        // of them fit on one output line.
        var dialogs = TaskDialog.StandInShown;
        Console.WriteLine(dialogs.Count == 0
            ? "TaskDialog: (none)"
            : "TaskDialog: " + string.Join(" | ", dialogs.Select(d => $"{d.Title}: {d.Text.ReplaceLineEndings(" / ")}")));
        Console.WriteLine($"== Document \"{document.Title}\" after the command");
        // The same tray list numbers the elements, so elements the command created carry no tray
        // number.
        PrintModel(document, trays);
        return exitCode;
    }

    /// <summary>A project with the level and its plan view, the tray types (each with its union and elbow fittings),
    /// the trays, the preselection and the queued picks.</summary>
    private static (Document Document, List<CableTray> Trays) BuildDocument(Arguments arguments, RevitApplication session)
    {
        Document document = session.NewProjectDocument("Проект");
        // The elevation is given in mm and stored in feet, e.g. 3000 mm → 9.8425 ft.
        Level level = document.StandInAddLevel(arguments.LevelName, arguments.LevelElevationMm / MmPerFoot);
        document.StandInAddActiveView(arguments.LevelName, level);
        session.StandInActivate(document);
        // Each listed name is bound as a text parameter to both the tray and the tray-fitting
        // category, so values written by a command appear in PrintModel.
        foreach (string name in ProjectParameters)
            document.StandInBindParameter(name, StorageType.String, true, SpecTypeId.String.Text,
                BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting);

        var types = new List<CableTrayType>();
        var trays = new List<CableTray>();
        document.StandInSetup(() =>
        {
            // The union's two connectors share the origin and face opposite ways along X; the
            // elbow's sit 0.5 ft out on −X and on +Y, facing outward, a 90° turn.
            FamilySymbol union = document.StandInAddFamily("Соединитель лотка", BuiltInCategory.OST_CableTrayFitting, partType: PartType.Union)
                .StandInAddSymbol("Стандартный")
                .StandInAddConnector(XYZ.Zero, XYZ.BasisX.Negate())
                .StandInAddConnector(XYZ.Zero, XYZ.BasisX);
            FamilySymbol elbow = document.StandInAddFamily("Отвод лотка", BuiltInCategory.OST_CableTrayFitting, partType: PartType.Elbow)
                .StandInAddSymbol("Стандартный")
                .StandInAddConnector(new XYZ(-0.5, 0, 0), XYZ.BasisX.Negate())
                .StandInAddConnector(new XYZ(0, 0.5, 0), XYZ.BasisY);
            // Sizes are converted from mm, e.g. 100x50 → 0.328 x 0.164 ft; every type gets the
            // same union and elbow.
            foreach (var (name, width, height) in arguments.Types)
            {
                CableTrayType type = document.StandInAddCableTrayType(name, width / MmPerFoot, height / MmPerFoot);
                type.StandInSetFittings(union, elbow);
                types.Add(type);
            }
            foreach (var (start, end, typeIndex) in arguments.Trays)
            {
                // TypeIndex is the position of the last --type read before this --tray, and Parse
                // requires one, so the index exists.
                CableTray tray = CableTray.Create(document, types[typeIndex].Id, Feet(start), Feet(end), level.Id);
                // Drawn on from the free end of an earlier tray of its type: the host joins them with the type's union.
                Connector? freeEnd = trays.Where(t => t.GetTypeId() == tray.GetTypeId())
                    .SelectMany(t => t.ConnectorManager.Connectors.Cast<Connector>())
                    .FirstOrDefault(c => !c.IsConnected && c.Origin.IsAlmostEqualTo(Feet(start)));
                // Only a still-unconnected connector of an earlier tray of the same type whose
                // origin equals this start counts, and it is joined to the new tray's connector 0;
                // e.g. trays 0,0,0:1000,0,0 then 1000,0,0:2000,0,0 get one union.
                if (freeEnd is not null)
                    document.Create.NewUnionFitting(freeEnd, tray.ConnectorManager.Lookup(0));
                trays.Add(tray);
            }
        });

        var selection = new UIDocument(document).Selection;
        // Tray numbers in the arguments are 1-based; 0 or a number past the last tray throws
        // ArgumentException.
        ElementId TrayId(int number) => number >= 1 && number <= trays.Count
            ? trays[number - 1].Id
            : throw new ArgumentException($"There is no tray {number}.");
        selection.SetElementIds(arguments.Selected.Select(TrayId).ToList());
        foreach (object pick in arguments.Picks)
        {
            // Picks are queued in argument order: a one-number --pick answers a single pick,
            // several numbers form one multi-pick, a point is converted to feet, and anything else
            // (the "cancel" string) queues a cancellation.
            switch (pick)
            {
                case int[] numbers when numbers.Length == 1: selection.StandInQueuePick(TrayId(numbers[0])); break;
                case int[] numbers: selection.StandInQueuePicks(numbers.Select(TrayId).ToArray()); break;
                case XYZ point: selection.StandInQueuePoint(Feet(point)); break;
                default: selection.StandInQueueCancel(); break;
            }
        }
        return (document, trays);
    }

    private static void PrintModel(Document document, List<CableTray> trays)
    {
        var selected = new UIDocument(document).Selection.GetElementIds();
        // Elements without a curve or point location are left out of the listing.
        var elements = new FilteredElementCollector(document).WhereElementIsNotElementType()
            .Where(e => e.Location is LocationCurve or LocationPoint).ToList();
        if (elements.Count == 0)
            Console.WriteLine("(no model elements)");
        foreach (Element element in elements)
        {
            var line = new StringBuilder($"#{element.Id}");
            // FindIndex gives -1 for anything that is not a built tray, such as fittings; a tray's
            // printed number is its index plus one.
            int number = trays.FindIndex(t => t.Id == element.Id);
            if (number >= 0)
                line.Append($" (tray {number + 1})");
            if (selected.Contains(element.Id))
                line.Append(" [selected]");
            // For family instances the family name comes first, e.g. "fitting family: symbol
            // name".
            string family = document.GetElement(element.GetTypeId()) is FamilySymbol symbol ? symbol.FamilyName + ": " : "";
            line.Append($" {element.Category?.Name ?? element.GetType().Name} \"{family}{element.Name}\"");
            switch (element.Location)
            {
                case LocationCurve curve:
                    line.Append($" {Mm(curve.Curve.GetEndPoint(0))} → {Mm(curve.Curve.GetEndPoint(1))} mm");
                    break;
                case LocationPoint point:
                    line.Append($" at {Mm(point.Point)} mm");
                    break;
            }
            if (element is MEPCurve mepCurve)
                line.Append(FormattableString.Invariant($", {mepCurve.Width * MmPerFoot:0.#} x {mepCurve.Height * MmPerFoot:0.#} mm"));

            // Trays expose their connectors directly and fittings through MEPModel, which may be
            // null; other elements have none.
            ConnectorManager? connectors = element switch
            {
                MEPCurve curve => curve.ConnectorManager,
                FamilyInstance instance => instance.MEPModel?.ConnectorManager,
                _ => null
            };
            // AllRefs of each connector are the connectors joined to it; each owner is listed
            // once, so a fitting joined twice to one element shows it once.
            var joined = connectors?.Connectors.Cast<Connector>()
                .SelectMany(c => c.AllRefs.Cast<Connector>()).Select(c => "#" + c.Owner.Id).Distinct().ToList();
            if (joined is { Count: > 0 })
                line.Append("; joined to " + string.Join(", ", joined));

            // Only parameters with either prefix and a non-empty value are shown; AsValueString is
            // preferred, and AsString is used when it gives null.
            var written = element.Parameters.Cast<Parameter>()
                .Where(p => p.Definition.Name.StartsWith("SYNONIX_") || p.Definition.Name.StartsWith("ADSK_"))
                .Select(p => (p.Definition.Name, Value: p.AsValueString() ?? p.AsString()))
                .Where(p => !string.IsNullOrEmpty(p.Value))
                .Select(p => $"{p.Name}={p.Value}")
                .ToList();
            if (written.Count > 0)
                line.Append("; " + string.Join("; ", written));
            Console.WriteLine(line);
        }
    }

    /// <summary>
    /// Feet divides mm by 304.8; Mm multiplies back and prints invariantly with at most one
    /// decimal, e.g. (3.28084, 0, 0) ft → (1000, 0, 0).
    /// </summary>
    private static XYZ Feet(XYZ mm) => mm.Divide(MmPerFoot);

    private static string Mm(XYZ feet) =>
        FormattableString.Invariant($"({feet.X * MmPerFoot:0.#}, {feet.Y * MmPerFoot:0.#}, {feet.Z * MmPerFoot:0.#})");

    /// <summary>The exception the host would report: type and message (with the missing file), and where it was thrown.</summary>
    private static string Describe(Exception exception)
    {
        // Reflection and type initialisers wrap the real exception; the loop unwraps nested
        // wrappers down to the first other exception.
        while (exception is TargetInvocationException or TypeInitializationException && exception.InnerException is not null)
            exception = exception.InnerException;
        string text = $"{exception.GetType().FullName}: {exception.Message.Trim()}";
        // Only the first non-empty stack line, the throwing frame, is kept; an exception that was
        // never thrown has no stack trace and prints the text alone.
        string? at = exception.StackTrace?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        return at is null ? text : $"{text}\n       {at}";
    }
}

/// <summary>The command line: the host's version, the document's contents, the picks, and the ribbon button to press.</summary>
internal sealed class Arguments
{
    public const string Usage =
        """
        usage: dotnet run --project example/Example.csproj -- [options] [<button>]
          --version 2025                host version (default 2025)
          --level "NAME"[=ELEVATION]    the level, elevation in mm (default "Уровень 1"=0)
          --type "NAME"[=WxH]           a cable tray type, its trays' width x height in mm (default 100x50)
          --tray x,y,z:x,y,z            a tray of the last --type from start to end (mm); trays are numbered 1, 2, ...;
                                        one that starts at the free end of an earlier tray of its type is joined to it by the type's union
          --select 1,2                  the preselection (tray numbers)
          --pick 1[,2...]               a queued pick: one tray answers PickObject, PickObjects takes them all
          --point x,y,z                 a queued PickPoint answer (mm)
          --cancel                      a queued pick the user cancels (Esc); an empty queue also cancels
          <button>                      a ribbon button: synonix.cabletrays.divide, divide or DivideCableTraysCommand
        """;

    public string Version { get; private set; } = "2025";
    public string LevelName { get; private set; } = "Уровень 1";
    public double LevelElevationMm { get; private set; }
    public List<(string Name, double WidthMm, double HeightMm)> Types { get; } = new();
    /// <summary>
    /// TypeIndex points into Types as it stood when the --tray was read.
    /// </summary>
    public List<(XYZ StartMm, XYZ EndMm, int TypeIndex)> Trays { get; } = new();
    public List<int> Selected { get; } = new();

    /// <summary>int[] (trays), XYZ (a point in mm) or the string "cancel", in the order given.</summary>
    public List<object> Picks { get; } = new();
    public string? Button { get; private set; }

    public static Arguments Parse(string[] args)
    {
        var result = new Arguments();
        for (int i = 0; i < args.Length; i++)
        {
            // Value consumes the next argument by advancing the shared index, so the loop skips
            // it; at the end of args it throws naming the option, e.g. "--type needs a value."
            string Value() => ++i < args.Length ? args[i] : throw new ArgumentException($"{args[i - 1]} needs a value.");
            switch (args[i])
            {
                case "--version":
                    result.Version = Value();
                    break;
                case "--level":
                    var (levelName, elevation) = SplitLast(Value());
                    result.LevelName = levelName;
                    // With no "=" part, the elevation is 0 mm.
                    result.LevelElevationMm = elevation is null ? 0 : Number(elevation);
                    break;
                case "--type":
                    var (typeName, size) = SplitLast(Value());
                    // The size may use a Latin or a Cyrillic x, and a missing size means 100x50;
                    // e.g. "200х60" → 200, 60, while "200x" leaves an empty side that Number
                    // rejects with FormatException.
                    var sides = (size ?? "100x50").Split('x', 'х');
                    if (sides.Length != 2)
                        throw new ArgumentException($"The size \"{size}\" is not WIDTHxHEIGHT.");
                    result.Types.Add((typeName, Number(sides[0]), Number(sides[1])));
                    break;
                case "--tray":
                    // A tray takes the last type given before it, so a type must come first.
                    if (result.Types.Count == 0)
                        throw new ArgumentException("--tray needs a --type before it.");
                    var ends = Value().Split(':');
                    if (ends.Length != 2)
                        throw new ArgumentException($"The tray \"{args[i]}\" is not x,y,z:x,y,z.");
                    result.Trays.Add((Point(ends[0]), Point(ends[1]), result.Types.Count - 1));
                    break;
                case "--select":
                    result.Selected.AddRange(Numbers(Value()));
                    break;
                case "--pick":
                    // The whole number array is stored as one entry; BuildDocument chooses a
                    // single pick or a multi-pick by its length.
                    result.Picks.Add(Numbers(Value()));
                    break;
                case "--point":
                    result.Picks.Add(Point(Value()));
                    break;
                case "--cancel":
                    result.Picks.Add("cancel");
                    break;
                default:
                    // Any other token is the button; an unknown option or a second button is
                    // rejected.
                    if (args[i].StartsWith("--") || result.Button is not null)
                        throw new ArgumentException($"Unexpected argument \"{args[i]}\".");
                    result.Button = args[i];
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Splits at the last "=", so a name may itself contain "="; e.g. "A=B=3000" → name "A=B",
    /// value "3000"; with no "=" the value is null.
    /// </summary>
    private static (string Name, string? Value) SplitLast(string text)
    {
        int at = text.LastIndexOf('=');
        return at < 0 ? (text, null) : (text[..at], text[(at + 1)..]);
    }

    /// <summary>
    /// Invariant culture, so "1.5" parses the same under any locale, while "1,5" throws
    /// FormatException because thousands separators are not allowed.
    /// </summary>
    private static double Number(string text) => double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Comma-separated integers with spaces allowed around each, e.g. " 1, 2" → [1, 2].
    /// </summary>
    private static int[] Numbers(string text) => text.Split(',').Select(n => int.Parse(n.Trim(), CultureInfo.InvariantCulture)).ToArray();

    private static XYZ Point(string text)
    {
        // Still in mm, e.g. "0,0,3000" → XYZ(0, 0, 3000); BuildDocument converts to feet with
        // Feet.
        var c = text.Split(',').Select(Number).ToArray();
        return c.Length == 3 ? new XYZ(c[0], c[1], c[2]) : throw new ArgumentException($"The point \"{text}\" is not x,y,z.");
    }
}
