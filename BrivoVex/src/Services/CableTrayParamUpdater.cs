/*
 * Fills catalogue parameters on SYNONIX cable trays in a Revit document and passes data on to
 * their fittings. Trays are grouped by name, width and height. Each group is looked up once in the
 * product database by its rounded millimetre size and Revit name, which splits trays into matched
 * and unmatched ones. Three private methods then write, in order, catalogue values on matched
 * trays, the RBS_ELEM_EMERGENCY_CODE value and note of a connected tray on each fitting, and an
 * error marker on unmatched trays.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using BrivoVex.Core;
using EvleTra.ParametrUtils;
using EvleTra.Utils.Filters;
using System.Collections.Generic;
using System.Linq;
using CableTrayModel = BrivoVex.Models.CableTray;

namespace BrivoVex.Services
{
    public static class CableTrayParamUpdater
    {
        /// <summary>
        /// Writes catalogue data onto SYNONIX trays whose name and size match a catalogue entry.
        /// It then copies route and note from connected trays onto fittings and marks unmatched
        /// trays. Each step runs in its own transaction, so a failure in a later step leaves the
        /// earlier ones committed.
        /// </summary>
        public static void UpdateCableTrayAndFittingParameters(Document doc)
        {
            FilterCollector filterCollector = new FilterCollector(doc);

            var cableTraysRevit = filterCollector.GetElementsOnHost(BuiltInCategory.OST_CableTray)
                .Where(el => el.Name.Contains(Settings.StaticAppSettings.SYNONIX_PREFICS))
                .Cast<CableTray>()
                .ToArray();

            // Fittings are chosen by whether their name contains COATING_TYPES_SHORT_NM.SZ, not by
            // the tray prefix used above.
            var fittingsRevit = filterCollector.GetElementsOnHost(BuiltInCategory.OST_CableTrayFitting)
                .Where(el => el.Name.Contains(Settings.StaticAppSettings.COATING_TYPES_SHORT_NM.SZ))
                .ToArray();

            // Grouping means the database is queried once per distinct name and size, not once per
            // tray.
            var cableTraysRevitGroups = cableTraysRevit.GroupBy(el => new { el.Name, el.Width, el.Height });

            Dictionary<CableTray, CableTrayModel> relevantTrayMap = new Dictionary<CableTray, CableTrayModel>();
            List<CableTray> nonRelevant = new List<CableTray>();

            foreach (var group in cableTraysRevitGroups)
            {
                CableTrayModel matchType = FindMatchType(group);
                CableTray first = group.First();

                // Only the group's first tray is kept in the relevant map, which is expanded back
                // to all trays with the same key; the unmatched list takes the whole group.
                if (matchType != null)
                    relevantTrayMap.Add(first, matchType);
                else
                    nonRelevant.AddRange(group);
            }

            SetParamsToRelevantTrays(doc, relevantTrayMap, cableTraysRevit);
            SetParamsToRelevantFittings(doc, fittingsRevit);
            SetParamsToNonRelevantTrays(doc, nonRelevant);
        }

        private static CableTrayModel FindMatchType(IGrouping<object, CableTray> group)
        {
            var api = new DbRequestsManager();

            var cableTrayRevit = group.First();
            // Revit stores sizes in feet; converting and rounding gives whole millimetres, e.g.
            // 0.656168 ft is 199.9999 mm and rounds to 200. Math.Round uses banker's rounding
            // here, so an exact 150.5 becomes 150.
            var width = System.Math.Round(EvleTra.MeasureUnit.FeetToMm(
                    cableTrayRevit.get_Parameter(BuiltInParameter.RBS_SIZE_WIDTH_PARAM).AsDouble()
                    ));
            var height = System.Math.Round(EvleTra.MeasureUnit.FeetToMm(
                    cableTrayRevit.get_Parameter(BuiltInParameter.RBS_SIZE_HEIGHT_PARAM).AsDouble()
                    ));

            // Among catalogue entries of this size, the first whose RevitName equals the tray name
            // exactly is taken; null marks the group as unmatched.
            return api.GetRawCableTraysBySizes(width, height)
                .FirstOrDefault(el => el.RevitName == cableTrayRevit.Name);
        }


        private static void SetParamsToRelevantTrays(Document doc, Dictionary<CableTray, CableTrayModel> relevantMap, IEnumerable<CableTray> cableTrays)
        {
            // Returning early avoids opening a transaction with nothing to change.
            if (relevantMap.Count == 0) return;

            ParameterManager paramManager = new ParameterManager();

            using (Transaction trans = new Transaction(doc, "Установка стандартных параметров лотков"))
            {
                trans.Start();

                foreach (var map in relevantMap)
                {
                    var ctRevit = map.Key;
                    var ctModel = map.Value;

                    // Each map key stands for its group, so all trays are scanned again for the
                    // same name, Width and Height, compared exactly as in the grouping key.
                    foreach (var el in cableTrays
                        .Where(el => el.Name == ctRevit.Name
                        && el.Width == ctRevit.Width
                        && el.Height == ctRevit.Height))
                    {
                        paramManager.SetParameterValueAsStr(el, Settings.StaticAppSettings.SYNONIX_VENDOR_PARAM, ctModel.Manufacturer.Name);
                        paramManager.SetParameterValueAsStr(el, Settings.StaticAppSettings.SYNONIX_ARTICLE_PARAM, ctModel.Article);
                        paramManager.SetParameterValueAsStr(el, Settings.StaticAppSettings.SYNONIX_NAME_PARAM, ctModel.FullName);
                        paramManager.SetParameterValueAsStr(el, Settings.StaticAppSettings.SYNONIX_MASS_PARAM, ctModel.Weight.ToString());
                    }
                }

                trans.Commit();
            }
        }

        private static void SetParamsToRelevantFittings(Document doc, IEnumerable<Element> fittings)
        {
            if (!fittings.Any()) return;
            ParameterManager paramManager = new ParameterManager();
            using (Transaction trans = new Transaction(doc, "Установка стандартных параметров фитингов"))
            {
                trans.Start();

                foreach (var fitting in fittings)
                {
                    CableTray parentCableTray = null;
                    string emRoute = string.Empty;
                    string note = string.Empty;

                    // Fittings that are not family instances, or have no connector manager, are
                    // skipped and keep their values.
                    if (fitting is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
                    {
                        foreach (Connector connector in fi.MEPModel.ConnectorManager.Connectors)
                        {
                            // Reference connectors are ignored. For the others, AllRefs is
                            // searched for an End connector owned by another element that is a
                            // cable tray. The first such tray supplies the emergency code value
                            // string and, if that parameter stores a string, the note.
                            if (connector.ConnectorType == ConnectorType.Reference)
                                continue;
                            foreach (Connector refConn in connector.AllRefs)
                            {
                                if (refConn.ConnectorType == ConnectorType.End &&
                                    refConn.Owner.Id.Value != fi.Id.Value)
                                {
                                    if (refConn.Owner is CableTray ct)
                                    {
                                        parentCableTray = ct;
                                        emRoute = ct.get_Parameter(BuiltInParameter.RBS_ELEM_EMERGENCY_CODE)?.AsValueString() ?? string.Empty;

                                        var noteParam = ct.LookupParameter(Settings.StaticAppSettings.ADSK_NOTE_PARAM);

                                        if (noteParam is not null && noteParam.StorageType == StorageType.String)
                                        {
                                            note = noteParam.AsString();
                                        }

                                        // This break leaves only the AllRefs loop; the check after
                                        // it also stops the connector loop.
                                        break;
                                    }
                                }
                            }

                            if (parentCableTray != null) break;
                        }

                        try
                        {
                            // Called even when no tray was found, with an empty string. Any
                            // exception is swallowed, so one fitting cannot abort the whole
                            // transaction.
                            paramManager.SetParameterValueAsStr(fi, "SYNONIX_Уровень", emRoute);
                        }
                        catch (System.Exception e)
                        {
                        }

                        // The note is only passed on when the tray has a non-empty one; otherwise
                        // the fitting's note is left untouched.
                        if (!string.IsNullOrEmpty(note))
                        {
                            try
                            {
                                paramManager.SetParameterValueAsStr(fi, Settings.StaticAppSettings.ADSK_NOTE_PARAM, note);
                            }
                            catch (System.Exception e)
                            {
                            }
                        }
                    }
                }

                trans.Commit();
            }
        }


        private static void SetParamsToNonRelevantTrays(Document doc, IEnumerable<CableTray> nonRelevant)
        {
            if (!nonRelevant.Any()) return;

            ParameterManager paramManager = new ParameterManager();

            using (Transaction trans = new Transaction(doc, "Установка ошибочных параметров лотков"))
            {
                trans.Start();

                foreach (var el in nonRelevant)
                {
                    // Unmatched trays get the same marker text in both the name and article
                    // parameters.
                    paramManager.SetParameterValueAsStr(el, Settings.StaticAppSettings.SYNONIX_NAME_PARAM, "Неправильный размер");
                    paramManager.SetParameterValueAsStr(el, Settings.StaticAppSettings.SYNONIX_ARTICLE_PARAM, "Неправильный размер");
                }

                trans.Commit();
            }
        }
    }
}
