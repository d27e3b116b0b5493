// Stands in for the host's API (Autodesk.Revit.DB.MEPSize): not the host's own code.
namespace Autodesk.Revit.DB;

public partial class MEPSize
{
    public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter, bool usedInSizeLists, bool usedInSizing)
    {
        NominalDiameter = nominalDiameter;
        InnerDiameter = innerDiameter;
        OuterDiameter = outerDiameter;
        UsedInSizeLists = usedInSizeLists;
        UsedInSizing = usedInSizing;
    }

    public double NominalDiameter { get; }
    public double InnerDiameter { get; }
    public double OuterDiameter { get; }
    public bool UsedInSizeLists { get; }
    public bool UsedInSizing { get; }
}
