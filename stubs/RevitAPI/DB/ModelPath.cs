// Stands in for the host's API (ModelPath, ModelPathUtils, OpenOptions): not the host's own code.
namespace Autodesk.Revit.DB;

/// <summary>
/// Only DoNotDetach exists here, unlike the host, whose enum also offers options that detach the
/// model.
/// </summary>
public enum DetachFromCentralOption { DoNotDetach = 0 }

public partial class ModelPath
{
    internal ModelPath(string userVisiblePath) { UserVisiblePath = userVisiblePath; }
    internal string UserVisiblePath { get; }
}

public partial class FilePath : ModelPath
{
    public FilePath(string path) : base(path) { }
}

public static partial class ModelPathUtils
{
    public static ModelPath ConvertUserVisiblePathToModelPath(string strPath) => new FilePath(strPath);
    public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.UserVisiblePath;
}

public partial class OpenOptions
{
    public bool Audit { get; set; }
    public DetachFromCentralOption DetachFromCentralOption { get; set; }
}
