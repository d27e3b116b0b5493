// Stands in for the host's API (Autodesk.Revit.DB.Reference): not the host's own code.
namespace Autodesk.Revit.DB;

public partial class Reference
{
    public Reference(Element element)
    {
        ElementId = element.Id;
    }

    public ElementId ElementId { get; }
    public XYZ? GlobalPoint { get; internal set; }
}
