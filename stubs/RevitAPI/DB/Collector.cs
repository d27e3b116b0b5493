// Stands in for the host's API (FilteredElementCollector and element filters) over the in-memory model.
using System.Collections;

namespace Autodesk.Revit.DB;

public abstract partial class ElementFilter
{
    internal abstract bool Passes(Element element);
    public bool PassesFilter(Element element) => Passes(element);
}

public partial class ElementCategoryFilter : ElementFilter
{
    private readonly ElementId _category;
    public ElementCategoryFilter(BuiltInCategory category) { _category = new ElementId(category); }
    public ElementCategoryFilter(ElementId categoryId) { _category = categoryId; }
    internal override bool Passes(Element element) => element.Category?.Id == _category;
}

public partial class ElementMulticategoryFilter : ElementFilter
{
    private readonly HashSet<long> _categories;
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = categories.Select(c => (long)c).ToHashSet(); }
    public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { _categories = categoryIds.Select(c => c.Value).ToHashSet(); }
    internal override bool Passes(Element element) => element.Category is { } c && _categories.Contains(c.Id.Value);
}

public partial class ElementClassFilter : ElementFilter
{
    private readonly Type _type;
    public ElementClassFilter(Type type) { _type = type; }
    internal override bool Passes(Element element) => _type.IsInstanceOfType(element);
}

public partial class ElementIsElementTypeFilter : ElementFilter
{
    private readonly bool _inverted;
    public ElementIsElementTypeFilter() { }
    public ElementIsElementTypeFilter(bool inverted) { _inverted = inverted; }
    internal override bool Passes(Element element) => element is ElementType != _inverted;
}

public partial class LogicalOrFilter : ElementFilter
{
    private readonly List<ElementFilter> _filters;
    public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { _filters = [filter1, filter2]; }
    public LogicalOrFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
    internal override bool Passes(Element element) => _filters.Any(f => f.Passes(element));
}

public partial class LogicalAndFilter : ElementFilter
{
    private readonly List<ElementFilter> _filters;
    public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { _filters = [filter1, filter2]; }
    public LogicalAndFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
    internal override bool Passes(Element element) => _filters.All(f => f.Passes(element));
}

public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
{
    private readonly Document _document;
    private readonly View? _view;
    private readonly List<Func<Element, bool>> _filters = new();
    private HashSet<long>? _only;

    public FilteredElementCollector(Document document) { _document = document; }

    public FilteredElementCollector(Document document, ElementId viewId)
    {
        _document = document;
        _view = document.GetElement(viewId) as View
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not valid.");
    }

    public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
    {
        _document = document;
        _only = elementIds.Select(id => id.Value).ToHashSet();
    }

    public FilteredElementCollector OfClass(Type type) => Where(new ElementClassFilter(type).Passes);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(new ElementCategoryFilter(category).Passes);
    public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(new ElementCategoryFilter(categoryId).Passes);
    public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
    public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude)
    {
        var excluded = idsToExclude.Select(id => id.Value).ToHashSet();
        return Where(e => !excluded.Contains(e.Id.Value));
    }

    public FilteredElementCollector IntersectWith(FilteredElementCollector other)
    {
        var ids = other.ToElementIds().Select(id => id.Value).ToHashSet();
        return Where(e => ids.Contains(e.Id.Value));
    }

    public FilteredElementCollector UnionWith(FilteredElementCollector other)
    {
        var mine = Run().Select(e => e.Id.Value).Concat(other.Run().Select(e => e.Id.Value)).ToHashSet();
        _filters.Clear();
        _only = mine;
        return this;
    }

    public IList<Element> ToElements() => Run().ToList();
    public ICollection<ElementId> ToElementIds() => Run().Select(e => e.Id).ToList();
    public Element? FirstElement() => Run().FirstOrDefault();
    public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;
    public int GetElementCount() => Run().Count();

    public IEnumerator<Element> GetEnumerator() => Run().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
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
