using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace EvleTra.Utils.Filters;

/// <summary>
/// The element queries the module runs on a document. Each call reads the model as it is at that
/// moment and returns a list, so a result stays as taken when the model changes later.
/// </summary>
public sealed class FilterCollector
{
    private readonly Document _document;

    public FilterCollector(Document document)
    {
        _document = document;
    }

    /// <summary>
    /// Elements of the category: its element types when isElementType is true, otherwise its
    /// instances.
    /// </summary>
    public IEnumerable<Element> GetElementsOnHost(BuiltInCategory category, bool isElementType = false)
    {
        FilteredElementCollector collector = new FilteredElementCollector(_document).OfCategory(category);
        return isElementType
            ? collector.WhereElementIsElementType().ToElements()
            : collector.WhereElementIsNotElementType().ToElements();
    }

    /// <summary>
    /// Elements of the class, e.g. GetElementsOnHost&lt;Level&gt;(typeof(Level)).
    /// </summary>
    public IEnumerable<T> GetElementsOnHost<T>(Type type) where T : Element
    {
        return new FilteredElementCollector(_document).OfClass(type).Cast<T>().ToList();
    }
}
