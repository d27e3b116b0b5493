// Stands in for the host's API (Autodesk.Revit.DB.Reference): not the host's own code.
namespace Autodesk.Revit.DB;

public enum ElementReferenceType { REFERENCE_TYPE_NONE = 0, REFERENCE_TYPE_LINEAR = 1, REFERENCE_TYPE_SURFACE = 2, REFERENCE_TYPE_FOREIGN = 3, REFERENCE_TYPE_INSTANCE = 4, REFERENCE_TYPE_CUT_EDGE = 5, REFERENCE_TYPE_MESH = 6, REFERENCE_TYPE_SUBELEMENT = 7 }

public partial class Reference
{
    private readonly string _uniqueId;

    public Reference(Element element)
    {
        ElementId = element.Id;
        _uniqueId = element.UniqueId;
    }

    public ElementId ElementId { get; }
    public ElementId LinkedElementId => ElementId.InvalidElementId;
    public XYZ? GlobalPoint { get; internal set; }
    public ElementReferenceType ElementReferenceType => ElementReferenceType.REFERENCE_TYPE_NONE;
    public string ConvertToStableRepresentation(Document document) => _uniqueId;
}
