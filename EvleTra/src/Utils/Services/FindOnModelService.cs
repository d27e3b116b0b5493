/*
 * Each lookup collects all the document's families again through FilterCollector. It returns the
 * first one, in collector order, whose name passes EqualsIgnoreCase or ContainsIgnoreCase against
 * the text, or null when none does. The Is… members only test those lookups against null.
 */
using System.Linq;
using Autodesk.Revit.DB;
using EvleTra.Common;
using EvleTra.Utils.Filters;

namespace EvleTra.Utils.Services;

/// <summary>
/// Finds loaded families by name; see <see cref="IFindFamilyOnModel"/> for the rules.
/// </summary>
public sealed class FindOnModelService : IFindFamilyOnModel
{
    private readonly FilterCollector _collector;

    public FindOnModelService(Document document)
    {
        _collector = new FilterCollector(document);
    }

    public Family? FindFamilyByFullName(string nameForSearch)
    {
        return _collector.GetElementsOnHost<Family>(typeof(Family))
            .FirstOrDefault(family => family.Name.EqualsIgnoreCase(nameForSearch));
    }

    /// <summary>
    /// A short text can match several families; only the first one collected is returned.
    /// </summary>
    public Family? FindFamilyByPartName(string nameForSearch)
    {
        return _collector.GetElementsOnHost<Family>(typeof(Family))
            .FirstOrDefault(family => family.Name.ContainsIgnoreCase(nameForSearch));
    }

    public bool IsFamilyOnModelByFullName(string nameForSearch) => FindFamilyByFullName(nameForSearch) != null;

    public bool IsFamilyOnModelByPartName(string nameForSearch) => FindFamilyByPartName(nameForSearch) != null;
}
