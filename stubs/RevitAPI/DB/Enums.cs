// Stands in for the host's API (BuiltInCategory / BuiltInParameter with the host's numbers for the values used).
namespace Autodesk.Revit.DB;

/// <summary>
/// This stub holds only a few members, as does BuiltInParameter below; the host's enums hold
/// hundreds more.
/// </summary>
public enum BuiltInCategory
{
    INVALID = -1,
    OST_GenericModel = -2000151,
    OST_Levels = -2000240,
    OST_Schedules = -2000573,
    OST_SpecialityEquipment = -2001350,
    OST_DuctCurves = -2008000,
    OST_DuctFitting = -2008010,
    OST_PipeCurves = -2008044,
    OST_PipeFitting = -2008049,
    OST_CableTrayFitting = -2008126,
    OST_CableTray = -2008130,
}

public enum BuiltInParameter
{
    INVALID = -1,
    CURVE_ELEM_LENGTH = -1004005,
    ALL_MODEL_FAMILY_NAME = -1002003,
    FAMILY_LEVEL_PARAM = -1001352,
    INSTANCE_ELEVATION_PARAM = -1001360,
    RBS_START_LEVEL_PARAM = -1140126,
    RBS_CURVE_WIDTH_PARAM = -1140122,
    RBS_CURVE_HEIGHT_PARAM = -1140123,
    RBS_CURVE_DIAMETER_PARAM = -1140121,
    RBS_CURVE_LENGTH_PARAM = -1140120,
    RBS_OFFSET_PARAM = -1140211,
    RBS_OFFSET_FROM_LEVEL = -1140218,
    RBS_PIPE_DIAMETER_PARAM = -1140222,
    RBS_PIPING_SYSTEM_TYPE_PARAM = -1140317,
    RBS_DUCT_SYSTEM_TYPE_PARAM = -1140325,
    RBS_SIZE_WIDTH_PARAM = -1140330,
    RBS_SIZE_HEIGHT_PARAM = -1140331,
    RBS_CABLETRAY_WIDTH_PARAM = -1140167,
    RBS_CABLETRAY_HEIGHT_PARAM = -1140168,
    RBS_ELEM_EMERGENCY_CODE = -1140400,
}

public partial class Category
{
    private static readonly Dictionary<BuiltInCategory, Category> Known = new();
    private static readonly Dictionary<BuiltInCategory, string> Names = new()
    {
        [BuiltInCategory.OST_GenericModel] = "Generic Models",
        [BuiltInCategory.OST_Levels] = "Levels",
        [BuiltInCategory.OST_Schedules] = "Schedules",
        [BuiltInCategory.OST_SpecialityEquipment] = "Specialty Equipment",
        [BuiltInCategory.OST_DuctCurves] = "Ducts",
        [BuiltInCategory.OST_DuctFitting] = "Duct Fittings",
        [BuiltInCategory.OST_PipeCurves] = "Pipes",
        [BuiltInCategory.OST_PipeFitting] = "Pipe Fittings",
        [BuiltInCategory.OST_CableTrayFitting] = "Cable Tray Fittings",
        [BuiltInCategory.OST_CableTray] = "Cable Trays",
    };

    private Category(BuiltInCategory builtInCategory)
    {
        BuiltInCategory = builtInCategory;
        Id = new ElementId(builtInCategory);
        // Names are fixed English text in this stub, while the host gives them in the session's
        // language.
        Name = Names.TryGetValue(builtInCategory, out var name) ? name : builtInCategory.ToString();
    }

    public ElementId Id { get; }
    public string Name { get; }
    public BuiltInCategory BuiltInCategory { get; }
    /// <summary>
    /// Every category reports Model in this stub; the host's CategoryType also has other kinds,
    /// such as Annotation.
    /// </summary>
    public CategoryType CategoryType => CategoryType.Model;

    internal static Category Of(BuiltInCategory builtInCategory)
    {
        lock (Known)
        {
            if (!Known.TryGetValue(builtInCategory, out var category))
                Known[builtInCategory] = category = new Category(builtInCategory);
            return category;
        }
    }

    public override bool Equals(object? obj) => obj is Category other && other.Id == Id;
    public override int GetHashCode() => Id.GetHashCode();
}

public enum CategoryType { Model = 1 }
