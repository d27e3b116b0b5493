/*
 * Vertical mount strategy, limited to vertical trays by OnlyVertical; the angle comes from the
 * tray's CurveNormal and IsFront, and only the common parameters are set.
 */
using Autodesk.Revit.DB.Electrical;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;
using BrivoVex.Infrastructure;
using BrivoVex.Models;

namespace BrivoVex.Services.Strategies
{
    internal class VerticalMountStrategy : BaseMountStrategy
    {
        public override string MountSearchName => "SYNONIX_СтенаВертикально_";
        public override string FamilyFileName => "SYNONIX_СтенаВертикально_ATR-WL-07";
        public override bool OnlyVertical => true;

        public override MountCreationConfig CreateConfig(MountOnRvtModel mountParams, CableTray tray)
        {
            // Each placed instance is first turned by RotateVerticalMount, then by RotateMount
            // with the computed angle.
            return new MountCreationConfig(
                (t, dir, normal, mp) => MountUtils.GetMountRotateAngle(t.CurveNormal, mp.IsFront),
                (elem, angle) => { MountUtils.RotateVerticalMount(elem); MountUtils.RotateMount(elem, angle); },
                (instance, t, mp, groupIds) => SetCommonParameters(instance, t, mp, groupIds));
        }
    }
}
