// Stands in for the host's API (ExternalEvent): a raised event waits in a queue until the host stand-in runs it.
namespace Autodesk.Revit.UI;

public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2 }

public interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}

public partial class ExternalEvent : IDisposable
{
    private static readonly List<ExternalEvent> Raised = new();
    private readonly IExternalEventHandler _handler;
    private bool _disposed;

    private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

    public static ExternalEvent Create(IExternalEventHandler handler) =>
        new(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("handler"));

    public ExternalEventRequest Raise()
    {
        lock (Raised)
        {
            if (_disposed) return ExternalEventRequest.Denied;
            if (Raised.Contains(this)) return ExternalEventRequest.Pending;
            Raised.Add(this);
            return ExternalEventRequest.Accepted;
        }
    }

    public void Dispose()
    {
        lock (Raised)
        {
            _disposed = true;
            Raised.Remove(this);
        }
    }

    /// <summary>Stand-in host loop: runs every raised event's handler once, in the order raised; returns how many ran.</summary>
    public static int StandInRunPending(UIApplication application)
    {
        List<ExternalEvent> run;
        lock (Raised)
        {
            run = Raised.ToList();
            Raised.Clear();
        }
        foreach (var e in run)
            e._handler.Execute(application);
        return run.Count;
    }

    /// <summary>Stand-in record: the names of the handlers raised and not yet run.</summary>
    public static IReadOnlyList<string> StandInPendingNames { get { lock (Raised) return Raised.Select(e => e._handler.GetName()).ToList(); } }
}
