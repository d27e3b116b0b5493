using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;

namespace BrivoVex.Models
{
    /// <summary>
    /// Bundles three mount-placement delegates: angle from tray, two points and settings; rotation
    /// of a placed element; instance setup with an extra string.
    /// </summary>
    internal class MountCreationConfig
    {
        public Func<Autodesk.Revit.DB.Electrical.CableTray, XYZ, XYZ, MountOnRvtModel, double> GetRotateAngle { get; }
        public Action<Autodesk.Revit.DB.Element, double> RotateAction { get; }
        public Action<FamilyInstance, Autodesk.Revit.DB.Electrical.CableTray, MountOnRvtModel, string> ConfigureInstance { get; }

        public MountCreationConfig(
            Func<Autodesk.Revit.DB.Electrical.CableTray, XYZ, XYZ, MountOnRvtModel, double> getRotateAngle,
            Action<Autodesk.Revit.DB.Element, double> rotateAction,
            Action<FamilyInstance, Autodesk.Revit.DB.Electrical.CableTray, MountOnRvtModel, string> configureInstance)
        {
            GetRotateAngle = getRotateAngle;
            RotateAction = rotateAction;
            ConfigureInstance = configureInstance;
        }
    }
}
