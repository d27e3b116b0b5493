// Stands in for the host's API (Autodesk.Revit.UI command interfaces, ExternalCommandData, TaskDialog).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

public interface IExternalCommandAvailability { }

public partial class ExternalCommandData
{
    /// <summary>Stand-in setup API: the data the host hands a command it runs.</summary>
    public ExternalCommandData(UIApplication application) { Application = application; }

    public UIApplication Application { get; set; }
}

public enum TaskDialogResult { Close = 8 }

public partial class TaskDialog
{
    private static readonly List<(string Title, string Text)> Shown = new();

    /// <summary>Stand-in record: every dialog shown so far as (title, text), oldest first.</summary>
    public static IReadOnlyList<(string Title, string Text)> StandInShown { get { lock (Shown) return Shown.ToList(); } }

    /// <summary>Stand-in setup API: forgets the dialogs recorded so far.</summary>
    public static void StandInClear() { lock (Shown) Shown.Clear(); }

    public static TaskDialogResult Show(string title, string mainInstruction)
    {
        Record(title, mainInstruction);
        return TaskDialogResult.Close;
    }

    private static void Record(string title, string text)
    {
        lock (Shown) Shown.Add((title, text));
        Console.WriteLine($"[TaskDialog] {title}: {text}");
    }
}
