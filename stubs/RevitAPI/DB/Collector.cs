// Stands in for the host's API (FilteredElementCollector and element filters) over the in-memory model.
using System.Collections;

namespace Autodesk.Revit.DB;

public abstract partial class ElementFilter
{
    internal abstract bool Passes(Element element);
}

public partial class ElementCategoryFilter : ElementFilter
{
    private readonly ElementId _category;
    public ElementCategoryFilter(BuiltInCategory category) { _category = new ElementId(category); }
    public ElementCategoryFilter(ElementId categoryId) { _category = categoryId; }
    internal override bool Passes(Element element) => element.Category?.Id == _category;
}

public partial class ElementClassFilter : ElementFilter
{
    private readonly Type _type;
    public ElementClassFilter(Type type) { _type = type; }
    internal override bool Passes(Element element) => _type.IsInstanceOfType(element);
}

public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
{
    private readonly Document _document;
    private readonly View? _view;
    private readonly List<Func<Element, bool>> _filters = new();
    private HashSet<long>? _only;

    public FilteredElementCollector(Document document) { _document = document; }

    public FilteredElementCollector OfClass(Type type) => Where(new ElementClassFilter(type).Passes);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(new ElementCategoryFilter(category).Passes);
    public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(new ElementCategoryFilter(categoryId).Passes);
    public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);

    public IList<Element> ToElements() => Run().ToList();
    public Element? FirstElement() => Run().FirstOrDefault();
    public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;

    public IEnumerator<Element> GetEnumerator() => Run().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    /// <summary>
    /// Dispose does nothing in this stub. The host's collector releases its native object here, but
    /// these collectors hold nothing that needs freeing.
    /// </summary>
    public void Dispose() { }

    private FilteredElementCollector Where(Func<Element, bool> filter)
    {
        _filters.Add(filter);
        return this;
    }

    private IEnumerable<Element> Run()
    {
        if (_filters.Count == 0 && _only is null && _view is null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The collector does not have a filter applied.");
        IEnumerable<Element> items = _document.Elements.Values.ToList();
        if (_only is not null)
            items = items.Where(e => _only.Contains(e.Id.Value));
        if (_view is not null)
            items = items.Where(e => e is not ElementType && !_view.HiddenIds.Contains(e.Id));
        return items.Where(e => _filters.All(f => f(e)));
    }
}
