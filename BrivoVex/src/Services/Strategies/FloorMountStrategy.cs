/*
 * Floor mount strategy: places the same vertical wall family as VerticalMountStrategy but with
 * OnlyVertical false, and sets only the common parameters.
 */
using Autodesk.Revit.DB.Electrical;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;
using BrivoVex.Infrastructure;
using BrivoVex.Models;

namespace BrivoVex.Services.Strategies
{
    internal class FloorMountStrategy : BaseMountStrategy
    {
        public override string MountSearchName => "SYNONIX_СтенаВертикально_";
        public override string FamilyFileName => "SYNONIX_СтенаВертикально_ATR-WL-07";
        public override bool OnlyVertical => false;

        public override MountCreationConfig CreateConfig(MountOnRvtModel mountParams, CableTray tray)
        {
            // The side flag is always false here, so the angle depends only on the tray direction.
            return new MountCreationConfig(
                (t, dir, normal, mp) => MountUtils.GetMountRotateAngle(dir, false),
                MountUtils.RotateMount,
                (instance, t, mp, groupIds) => SetCommonParameters(instance, t, mp, groupIds));
        }
    }
}
