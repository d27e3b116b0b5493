// Stands in for the host's API (Autodesk.Revit.DB.Plumbing pipes): not the host's own code.
namespace Autodesk.Revit.DB.Plumbing;

public partial class PipeType : MEPCurveType { }

public partial class Pipe : MEPCurve
{
    public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
    {
        if (document.GetElement(pipeTypeId) is not PipeType type)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The pipe type is not valid.");
        if (document.GetElement(levelId) is not Level)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The level is not valid.");
        var pipe = new Pipe();
        document.Add(pipe);
        pipe.Init(Line.CreateBound(startPoint, endPoint), type.Id, levelId, BuiltInCategory.OST_PipeCurves);
        pipe.SystemTypeId = systemTypeId ?? ElementId.InvalidElementId;
        // Only diameter and system type become parameters here, unlike the host, where a pipe also
        // carries many others, such as its length.
        pipe.AddComputed("Diameter", BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, StorageType.Double, e => ((MEPCurve)e).Diameter, (e, v) => ((MEPCurve)e).Diameter = (double)v!, SpecTypeId.Length);
        pipe.AddComputed("System Type", BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, StorageType.ElementId, e => ((Pipe)e).SystemTypeId);
        return pipe;
    }

    public PipeType PipeType => (PipeType)Document.GetElement(GetTypeId())!;
    internal ElementId SystemTypeId { get; set; } = ElementId.InvalidElementId;
    private protected override Domain CurveDomain => Domain.DomainPiping;
}
