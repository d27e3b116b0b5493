// Stands in for the host's API (Autodesk.Revit.Creation.Document): element factories over the in-memory model.
namespace Autodesk.Revit.Creation;

public partial class Document
{
    internal Document(Autodesk.Revit.DB.Document document) { Doc = document; }
    internal Autodesk.Revit.DB.Document Doc { get; }
}
