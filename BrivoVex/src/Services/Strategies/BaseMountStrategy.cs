/*
 * Base class for the mount strategies. Each subclass supplies the family name strings, the
 * OnlyVertical flag and a MountCreationConfig, while this class gives default validation, default
 * previous-state ids and parameter writers used inside the configs' parameter delegates. The
 * writers never throw: a missing parameter or a failed Set just yields false, so one absent family
 * parameter does not stop the rest from being written.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;
using BrivoVex.Models;
using BrivoVex.Settings;
using EvleTra;

namespace BrivoVex.Services.Strategies
{
    internal abstract class BaseMountStrategy : IMountStrategy
    {
        public abstract string MountSearchName { get; }
        public abstract string FamilyFileName { get; }
        public abstract bool OnlyVertical { get; }

        public abstract MountCreationConfig CreateConfig(MountOnRvtModel mountParams, CableTray tray);

        /// <summary>
        /// The default accepts every tray with an empty message; among the strategies shown, only
        /// CeilingMountStrategy overrides it.
        /// </summary>
        public virtual bool IsTrayValid(CableTray tray, MountOnRvtModel mountParams, out string errorMessage)
        {
            errorMessage = string.Empty;
            return true;
        }

        public virtual string[] GetPrevStateIds(MountOnRvtModel m)
        {
            return new[] { m.FamilyUniqueId, m.LevelOfSetMountUniqueId };
        }

        /// <summary>
        /// Copies tray width and height in internal units, writes the note to two parameters,
        /// writes the mount level name only when the id resolves to a Level, then the group ids; a
        /// strategy can overwrite any of these after this call.
        /// </summary>
        protected void SetCommonParameters(FamilyInstance instance, CableTray tray, MountOnRvtModel mp, string groupIds)
        {
            TrySetParameter(instance, StaticAppSettings.CABLE_TRAY_PARAM_WIDTH, tray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).AsDouble());
            TrySetParameter(instance, StaticAppSettings.CABLE_TRAY_PARAM_HEIGHT, tray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).AsDouble());
            TrySetParameter(instance, StaticAppSettings.ADSK_NOTE_PARAM, mp.Note);
            TrySetParameter(instance, StaticAppSettings.MOUNTING_NOTE_PARAM_NAME, mp.Note);

            if (instance.Document.GetElement(mp.LevelOfSetMountUniqueId) is Level level)
                TrySetParameter(instance, "SYNONIX_Уровень", level.Name);

            TrySetParameter(instance, StaticAppSettings.SYNONIX_ID_CableTray, groupIds);
        }

        protected bool TrySetParameter<T>(FamilyInstance instance, string paramName, T value)
        {
            var param = instance.LookupParameter(paramName);
            if (param == null) return false;

            try
            {
                // ElementId goes to its own overload; other values are cast to dynamic so Set is
                // picked from the runtime type, such as double or string.
                if (value is ElementId locVal) param.Set(locVal);
                else param.Set(value as dynamic);
                return true;
            }
            catch { return false; }
        }

        protected bool TrySetParameter<T>(FamilyInstance instance, BuiltInParameter param, T value)
        {
            var p = instance.get_Parameter(param);
            if (p == null) return false;
            try
            {
                if (value is ElementId locVal) p.Set(locVal);
                else p.Set(value as dynamic);
                return true;
            }
            catch { return false; }
        }
    }
}
