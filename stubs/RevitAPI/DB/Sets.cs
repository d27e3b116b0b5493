// Stands in for the host's API (ElementSet, CategorySet): not the host's own code.
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class ElementSet : IEnumerable
{
    private readonly List<Element> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public bool Insert(Element item) { if (_items.Contains(item)) return false; _items.Add(item); return true; }
    public bool Contains(Element item) => _items.Contains(item);
    public int Erase(Element item) => _items.Remove(item) ? 1 : 0;
    public void Clear() => _items.Clear();
    public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
}

public partial class CategorySet : IEnumerable
{
    private readonly List<Category> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public bool Insert(Category item) { if (_items.Contains(item)) return false; _items.Add(item); return true; }
    public bool Contains(Category item) => _items.Contains(item);
    public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
}
