// Stands in for the host's API (Autodesk.Revit.ApplicationServices): the session that holds the open documents.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

public partial class Application
{
    /// <summary>Stand-in setup API: the host version this session reports (VersionNumber).</summary>
    public Application(string versionNumber = "2025") { VersionNumber = versionNumber; }

    public string VersionNumber { get; }
    public double ShortCurveTolerance => Line.ShortCurveTolerance;
    public DocumentSet Documents { get; } = new();

    public event EventHandler<DocumentChangedEventArgs>? DocumentChanged;

    internal Document? ActiveDocument { get; set; }
    internal readonly List<EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs>> IdlingHandlers = new();
    internal readonly List<Autodesk.Revit.UI.RevitCommandId> PostedCommands = new();
    internal readonly Dictionary<Autodesk.Revit.UI.PostableCommand, Action<Autodesk.Revit.UI.UIApplication>> PostableActions = new();

    /// <summary>Stand-in setup API: makes the document the one the user works in (UIApplication.ActiveUIDocument).</summary>
    public void StandInActivate(Document document) => ActiveDocument = document;

    internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);

    private static readonly Dictionary<string, Action<Document>> FileContents = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Stand-in setup API: what the file of that name (.rvt/.rfa, matched by file name, any folder) carries;
    /// the action fills the model opened or loaded from it.</summary>
    public static void StandInRegisterFile(string fileName, Action<Document> contents)
    {
        lock (FileContents) FileContents[System.IO.Path.GetFileName(fileName)] = contents;
    }

    internal sealed record FamilyContents(BuiltInCategory Category, FamilyPlacementType PlacementType, Action<Family> Build);
    private static readonly Dictionary<string, FamilyContents> FamilyFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Stand-in setup API: what the .rfa file of that name carries: the family's category and the types the
    /// action adds to the loaded family (Family.StandInAddSymbol).</summary>
    public static void StandInRegisterFamilyFile(string fileName, BuiltInCategory category, Action<Family> build,
        FamilyPlacementType placementType = FamilyPlacementType.OneLevelBased)
    {
        lock (FamilyFiles) FamilyFiles[System.IO.Path.GetFileName(fileName)] = new FamilyContents(category, placementType, build);
    }

    internal static FamilyContents? FamilyContentsOf(string path)
    {
        lock (FamilyFiles) return FamilyFiles.TryGetValue(System.IO.Path.GetFileName(path), out var c) ? c : null;
    }

    internal static Action<Document>? ContentsOf(string path)
    {
        lock (FileContents) return FileContents.TryGetValue(System.IO.Path.GetFileName(path), out var a) ? a : null;
    }

    public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions) =>
        OpenDocumentFile(ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath));

    public Document OpenDocumentFile(string fileName)
    {
        if (!System.IO.File.Exists(fileName))
            throw new Autodesk.Revit.Exceptions.FileNotFoundException($"The file '{fileName}' does not exist.");
        var full = System.IO.Path.GetFullPath(fileName);
        foreach (Document open in Documents)
            if (string.Equals(open.PathName, full, StringComparison.OrdinalIgnoreCase))
                return open;
        var isFamily = string.Equals(System.IO.Path.GetExtension(full), ".rfa", StringComparison.OrdinalIgnoreCase);
        var document = new Document(this, System.IO.Path.GetFileNameWithoutExtension(full), full, isFamily);
        if (ContentsOf(full) is { } contents)
            document.StandInSetup(() => contents(document));
        return document;
    }

    /// <summary>Stand-in setup API: a new empty project document in this session.</summary>
    public Document NewProjectDocument(string title, string pathName = "") => new(this, title, pathName);
}

public partial class ControlledApplication
{
    internal ControlledApplication(Application application) { Application = application; }

    internal Application Application { get; }
    public string VersionNumber => Application.VersionNumber;

    public event EventHandler<DocumentChangedEventArgs>? DocumentChanged
    {
        add => Application.DocumentChanged += value;
        remove => Application.DocumentChanged -= value;
    }
}
