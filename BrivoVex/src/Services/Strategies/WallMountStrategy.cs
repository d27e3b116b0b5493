/*
 * Wall mount strategy: the angle comes from the tray direction and IsLeft, and after the common
 * parameters the instance elevation is set to the tray's absolute height.
 */
using Autodesk.Revit.DB.Electrical;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;
using BrivoVex.Infrastructure;
using BrivoVex.Models;
using Autodesk.Revit.DB;

namespace BrivoVex.Services.Strategies
{
    internal class WallMountStrategy : BaseMountStrategy
    {
        public override string MountSearchName => "SYNONIX_Стена_";
        public override string FamilyFileName => "SYNONIX_Стена_ATR-WL-06";
        public override bool OnlyVertical => false;

        public override MountCreationConfig CreateConfig(MountOnRvtModel mountParams, CableTray tray)
        {
            return new MountCreationConfig(
                (t, dir, normal, mp) => MountUtils.GetMountRotateAngle(dir, mp.IsLeft),
                (elem, angle) => MountUtils.RotateMount(elem, angle),
                (instance, t, mp, groupIds) =>
                {
                    SetCommonParameters(instance, t, mp, groupIds);
                    // Absolute height is reference level elevation plus RBS_OFFSET_PARAM, e.g. 0 +
                    // 2.5 ft = 2.5 ft, read from the tray given to CreateConfig rather than from
                    // the delegate's t.
                    TrySetParameter(instance, BuiltInParameter.INSTANCE_ELEVATION_PARAM, tray.ReferenceLevel.Elevation + tray.get_Parameter(BuiltInParameter.RBS_OFFSET_PARAM).AsDouble());
                });
        }
    }
}
