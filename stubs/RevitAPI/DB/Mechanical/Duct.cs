// Stands in for the host's API (Autodesk.Revit.DB.Mechanical ducts and fittings): not the host's own code.
namespace Autodesk.Revit.DB.Mechanical;

public partial class DuctType : MEPCurveType { }

public partial class Duct : MEPCurve
{
    public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
    {
        if (document.GetElement(ductTypeId) is not DuctType type)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The duct type is not valid.");
        if (document.GetElement(levelId) is not Level)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The level is not valid.");
        var duct = new Duct();
        document.Add(duct);
        duct.Init(Line.CreateBound(startPoint, endPoint), type.Id, levelId, BuiltInCategory.OST_DuctCurves);
        duct.SystemTypeId = systemTypeId ?? ElementId.InvalidElementId;
        // Only width, height and system type become parameters here, unlike the host, where a duct
        // also carries many others, such as its length.
        duct.AddComputed("Width", BuiltInParameter.RBS_CURVE_WIDTH_PARAM, StorageType.Double, e => ((MEPCurve)e).Width, (e, v) => ((MEPCurve)e).Width = (double)v!, SpecTypeId.Length);
        duct.AddComputed("Height", BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, StorageType.Double, e => ((MEPCurve)e).Height, (e, v) => ((MEPCurve)e).Height = (double)v!, SpecTypeId.Length);
        duct.AddComputed("System Type", BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, StorageType.ElementId, e => ((Duct)e).SystemTypeId);
        return duct;
    }

    public DuctType DuctType => (DuctType)Document.GetElement(GetTypeId())!;
    internal ElementId SystemTypeId { get; set; } = ElementId.InvalidElementId;
    private protected override Domain CurveDomain => Domain.DomainHvac;
}

public partial class MechanicalFitting : MEPModel
{
    internal MechanicalFitting(FamilyInstance owner) : base(owner) { }
}
