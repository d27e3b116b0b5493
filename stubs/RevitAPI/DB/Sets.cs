// Stands in for the host's API (ElementSet): not the host's own code.
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class ElementSet : IEnumerable
{
    private readonly List<Element> _items = new();
    public int Size => _items.Count;
    public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
}
