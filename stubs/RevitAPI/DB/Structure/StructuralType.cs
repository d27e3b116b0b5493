// Stands in for the host's API (Autodesk.Revit.DB.Structure.StructuralType): not the host's own code.
namespace Autodesk.Revit.DB.Structure;

public enum StructuralType { NonStructural = 0 }
