// Stands in for the host's API (Autodesk.Revit.DB.Events): not the host's own code.
namespace Autodesk.Revit.DB.Events;

public partial class RevitAPIEventArgs : EventArgs { }

public partial class DocumentChangedEventArgs : RevitAPIEventArgs
{
    private readonly Document _document;
    private readonly List<ElementId> _added, _modified, _deleted;

    internal DocumentChangedEventArgs(Document document, List<ElementId> added, List<ElementId> modified, List<ElementId> deleted)
    {
        _document = document;
        _added = added;
        _modified = modified;
        _deleted = deleted;
    }

    public Document GetDocument() => _document;
    public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
    public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
    public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
}
