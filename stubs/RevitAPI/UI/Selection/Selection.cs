// Stands in for the host's API (Autodesk.Revit.UI.Selection): picks answer from a queue the host stand-in fills.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public enum ObjectType { Element = 1, PointOnElement = 2 }

public interface ISelectionFilter
{
    bool AllowElement(Element elem);
    bool AllowReference(Reference reference, XYZ position);
}

public partial class Selection : IDisposable
{
    private readonly Document _document;

    internal Selection(Document document) { _document = document; }

    private Queue<object> Queue => _document.PickQueue;

    public void Dispose() { }

    public ICollection<ElementId> GetElementIds() =>
        _document.SelectedIds.Where(id => _document.GetElement(id) is not null).ToList();

    public void SetElementIds(ICollection<ElementId> elementIds)
    {
        _document.SelectedIds.Clear();
        _document.SelectedIds.AddRange(elementIds);
    }

    public Reference PickObject(ObjectType objectType, ISelectionFilter? selectionFilter, string statusPrompt)
    {
        // A click the filter refuses selects nothing; the user clicks again (the next queued answer).
        while (true)
        {
            var answer = Next<StandInPick>();
            var element = _document.GetElement(answer.Ids[0]);
            if (element is null)
                continue;
            var point = answer.Point ?? (objectType == ObjectType.PointOnElement ? PointOn(element) : null);
            var reference = new Reference(element) { GlobalPoint = point };
            if (selectionFilter is not null && (!selectionFilter.AllowElement(element)
                    || (objectType == ObjectType.PointOnElement && !selectionFilter.AllowReference(reference, point!))))
                continue;
            return reference;
        }
    }

    public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter? selectionFilter, string statusPrompt)
    {
        var answer = Next<StandInPick>();
        return answer.Ids.Select(id => _document.GetElement(id))
            .Where(e => e is not null && (selectionFilter is null || selectionFilter.AllowElement(e)))
            .Select(e => new Reference(e!))
            .ToList();
    }

    public XYZ PickPoint() => PickPoint("");
    public XYZ PickPoint(string statusPrompt) => Next<XYZ>();

    // ---- stand-in setup API (fills the pick queue shared by every Selection of the document) ----

    /// <summary>Stand-in setup API: the next PickObject answers with this element (and the picked point on it).</summary>
    public void StandInQueuePick(ElementId id, XYZ? point = null) => Queue.Enqueue(new StandInPick([id], point));

    /// <summary>Stand-in setup API: the next PickObjects answers with these elements.</summary>
    public void StandInQueuePicks(params ElementId[] ids) => Queue.Enqueue(new StandInPick(ids, null));

    /// <summary>Stand-in setup API: the next PickPoint answers with this point.</summary>
    public void StandInQueuePoint(XYZ point) => Queue.Enqueue(point);

    /// <summary>Stand-in setup API: the next pick of any kind is cancelled, as the user pressing Esc.</summary>
    public void StandInQueueCancel() => Queue.Enqueue(Cancel.Instance);

    private T Next<T>() where T : class
    {
        if (Queue.Count == 0)
            throw new Autodesk.Revit.Exceptions.OperationCanceledException();
        var answer = Queue.Dequeue();
        return answer as T ?? throw new Autodesk.Revit.Exceptions.OperationCanceledException();
    }

    private static XYZ? PointOn(Element element) => element.Location switch
    {
        LocationCurve lc => lc.Curve.Evaluate(0.5, true),
        LocationPoint lp => lp.Point,
        _ => null
    };

    internal sealed record StandInPick(ElementId[] Ids, XYZ? Point);
    private sealed class Cancel { public static readonly Cancel Instance = new(); }
}
