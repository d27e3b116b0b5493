using Autodesk.Revit.DB;

namespace BrivoVex.Models;

/// <summary>
/// Конфигурация методов для инициализации и расчета угла поворота
/// </summary>
internal class MountCreationConfig
{
    /// <summary>
    /// Метод для расчета угла поворота
    /// </summary>
    public Func<Autodesk.Revit.DB.Electrical.CableTray, XYZ, XYZ, MountOnRvtModel, double> GetRotateAngle { get; }
    /// <summary>
    /// Метод для установки угла поворота
    /// </summary>
    public Action<Element, double> RotateAction { get; }
    /// <summary>
    /// Метод для дополнительной инициализации экземпляра
    /// </summary>
    public Action<FamilyInstance, Autodesk.Revit.DB.Electrical.CableTray, MountOnRvtModel, string> ConfigureInstance { get; }

    /// <summary>
    /// Holds the three delegates the mount placement code calls. The first gets the angle from the
    /// tray, two points and the settings. The second rotates the element. The third sets up the
    /// instance, with an extra string. None is checked for null.
    /// </summary>
    public MountCreationConfig(Func<Autodesk.Revit.DB.Electrical.CableTray, XYZ, XYZ, MountOnRvtModel, double> getRotateAngle,
                               Action<Element, double> rotateAction, 
                               Action<FamilyInstance, Autodesk.Revit.DB.Electrical.CableTray, MountOnRvtModel, string> configureInstance)
    {
        GetRotateAngle = getRotateAngle;
        RotateAction = rotateAction;
        ConfigureInstance = configureInstance;

    }

}
