// Stands in for the host's API (Autodesk.Revit.DB.Structure.StructuralType): not the host's own code.
namespace Autodesk.Revit.DB.Structure;

public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
