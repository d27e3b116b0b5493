// Stands in for the host's API (Autodesk.Revit.UI.Events): not the host's own code.
namespace Autodesk.Revit.UI.Events;

public partial class IdlingEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs { }
