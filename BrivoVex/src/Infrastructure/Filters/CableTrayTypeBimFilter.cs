/*
 * Two Revit selection filters limit interactive picking to whole elements by category: one accepts
 * cable trays only, the other cable trays and their fittings.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;

namespace BrivoVex.Infrastructure.Filters
{
    internal class CableTrayTypeBimFilter : ISelectionFilter
    {
        public bool AllowElement(Element element)
        {
            if (element is null) return false;

            // Elements with no category are rejected before the category id is compared.
            if (element.Category is not Category category) return false;
            else if (category.Id.Value == (long)BuiltInCategory.OST_CableTray)
                return true;
            else return false;
        }

        public bool AllowReference(Reference refer, XYZ point)
        {
            // Returning false blocks picking of sub-element references, so only AllowElement
            // decides what can be selected.
            return false;
        }
    }

    internal class CableTrayTypeAndFittingBimFilter : ISelectionFilter
    {
        public bool AllowElement(Element element)
        {
            if (element is null) return false;

            // Same category checks as above, widened to also accept cable tray fittings.
            if (element.Category is not Category category) return false;
            else if ((BuiltInCategory)category.Id.Value == BuiltInCategory.OST_CableTray
                  || (BuiltInCategory)category.Id.Value == BuiltInCategory.OST_CableTrayFitting)
                return true;
            else return false;
        }

        public bool AllowReference(Reference refer, XYZ point)
        {
            return false;
        }
    }
}
