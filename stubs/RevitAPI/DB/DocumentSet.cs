// Stands in for the host's API (Autodesk.Revit.DB.DocumentSet): not the host's own code.
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class DocumentSet : IEnumerable
{
    private readonly List<Document> _items = new();
    public bool Insert(Document item) { if (_items.Contains(item)) return false; _items.Add(item); return true; }
    public int Erase(Document item) => _items.Remove(item) ? 1 : 0;
    public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
}
