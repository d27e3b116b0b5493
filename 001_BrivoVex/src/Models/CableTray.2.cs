using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using BrivoVex.DTO;
using BrivoVex.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using static BrivoVex.Infrastructure.Extensions.StringExtensions;

namespace BrivoVex.Models
{
    /// <summary>
    /// Tray type record. Call the Set* methods only after ConstructionType, PerforationType and
    /// CoatingType are set, because they read members of those objects.
    /// </summary>
    public class CableTray
    {
        public int Id { get; set; }
        public string RevitName { get; set; }
        public string ViewName { get; set; }
        public string FullName { get; set; }
        public TrayCoatingType CoatingType { get; set; }
        public TrayPerforationType PerforationType { get; set; }
        public TrayConstractionType ConstructionType { get; set; }
        public CableTrayManufacturer Manufacturer { get; set; }
        public string Article { get; set; }
        public string Supplier { get; set; }
        public string Weight { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public double Length { get; set; }
        public double Thickness { get; set; }
        public bool IsAntiCorrosionCoating { get; set; }
        public string MarkName { get; set; }
        public CableTray() { }
        /// <summary>
        /// Builds a tray from a stored row. Only an anti-corrosion value of exactly 1 counts as
        /// true, and Weight is kept as text. Names, types and manufacturer stay unset.
        /// </summary>
        public CableTray(CableTrayDTO dto)
        {
            Id = dto.Id;
            Article = dto.Article;
            Weight = dto.Weight.ToString();
            Width = dto.Width;
            Height = dto.Height;
            Length = dto.Length;
            Thickness = dto.Thickness;
            IsAntiCorrosionCoating = dto.IsAntiCorrosionCoating == 1;
        }
        /// <summary>
        /// Copies names, coating, article, supplier, weight and the three dimensions. Weight must
        /// be non-null here because ToString is called on it.
        /// </summary>
        public CableTray(CableTray ct)
        {
            RevitName = ct.RevitName;
            ViewName = ct.ViewName;
            FullName = ct.FullName;
            CoatingType = ct.CoatingType;
            Article = ct.Article;
            Supplier = ct.Supplier;
            Weight = ct.Weight.ToString();
            Height = ct.Height;
            Width = ct.Width;
            Length = ct.Length;
        }
        /// <summary>
        /// Display name. Each optional part brings its own trailing space. Numbers use the current
        /// culture, so a thickness of 1.5 prints as "1,5" under a comma-decimal culture, e.g. "...
        /// 200x600x3000-1,5 окц".
        /// </summary>
        internal void SetComposeFullName()
        {
            string space = " ";
            string x = "x";
            string line = "-";
            StringBuilder sb = new StringBuilder();
            sb.Append(StaticAppSettings.TRAY);                              //Лоток
            sb.Append(space);
            sb.Append(ConstructionType.Name);        //Листовой
            sb.Append(space);
            if (CoatingType.ShortName == StaticAppSettings.COATING_TYPES_SHORT_NM.RAL)
            {
                sb.Append(StaticAppSettings.COLORED);                          //Окрашенный
                sb.Append(space);
            }
            if (IsAntiCorrosionCoating)
            {
                sb.Append(StaticAppSettings.ANTICOR_LONG_NAME);                //Антикоррозийный
                sb.Append(space);
            }
            // The perforation word appears only when the perforation name differs from
            // PERF_NOT_ARE_VALID.
            if (PerforationType.Name != StaticAppSettings.PERF_NOT_ARE_VALID)   //Перфорация есть
            {
                sb.Append(PerforationType.Name);                               //Перфорированный
                sb.Append(space);
            }
            
            sb.Append(MarkName);
            sb.Append(space);
            sb.Append(Height);                                                 //200
            sb.Append(x);
            sb.Append(Width);                                                  //600
            sb.Append(x);
            sb.Append(Length);                                                 //3000
            sb.Append(line);
            sb.Append(Thickness);                                              //1,5
            sb.Append(" ");
            sb.Append(CoatingType.ShortName);                                  //окц
            FullName = sb.ToString();
        }
        /// <summary>
        /// Model type name: prefix, then construction, then optional perforation, then length, then
        /// thickness, then coating, with underscores between parts. GetCoatingTypeByRevitName
        /// depends on this segment order.
        /// </summary>
        internal void SetComposeRevitName()
        {
            string u = StaticAppSettings.UNDERSCORE;
            StringBuilder sb = new StringBuilder();
            sb.Append(StaticAppSettings.SYNONIX_PREFICS);
            sb.Append(ConstructionType.Name.FirstCharToUpper());
            sb.Append(u);
            if (PerforationType.Name != StaticAppSettings.PERF_NOT_ARE_VALID)
            {
                sb.Append(PerforationType.Name.FirstCharToUpper());
                sb.Append(u);
            }
            sb.Append(StaticAppSettings.LENGTH_SHORT_PREF);
            sb.Append(Length.ToString());
            sb.Append(u);
            sb.Append(StaticAppSettings.THICKNESS_SHORT_PREF);
            // Thickness always uses a dot and one or two decimals: 2 gives "2.0", 1.25 gives
            // "1.25". Length uses the current culture.
            sb.Append(Thickness.ToString("0.0#", CultureInfo.InvariantCulture));
            sb.Append(u);
            sb.Append(CoatingType.ShortName);
            RevitName = sb.ToString();
        }
        /// <summary>
        /// Picks the coating short name by underscore position: the sixth segment for "Листовой"
        /// names and the fifth for "Лестничный" or "Проволочный". Any other name gives an empty
        /// string. A name with fewer segments throws.
        /// </summary>
        public static string GetCoatingTypeByRevitName(string revitName)
        {
            string short_name = string.Empty;
            if (revitName.Contains("SYNONIX_Листовой_"))
            {
                short_name = revitName.Split('_')[5];
            }
            else if (revitName.Contains("SYNONIX_Лестничный_") | revitName.Contains("SYNONIX_Проволочный_"))
            {
                short_name = revitName.Split('_')[4];
            }
            return short_name;
        }

        /// <summary>
        /// Every element must be a FamilyInstance with a point location. A point counts as on the
        /// tray when its distance to the tray curve, rounded to one decimal (feet), is 0, i.e.
        /// below about 0.05. The loop stops at the first match, so the list holds at most one id.
        /// </summary>
        public static List<ElementId> GetAllConnectedElements(Document rDoc, Autodesk.Revit.DB.Electrical.CableTray tray,
            IEnumerable<Element> utilTraceElements)
        {
            var connectedElements = new List<ElementId>();
            foreach (FamilyInstance elem in utilTraceElements)
            {
                XYZ elemPoint = (elem.Location as LocationPoint).Point;
                double paramPlaceTo = Math.Round((tray.Location as LocationCurve).Curve.Project(elemPoint).Distance, 1);
                if (paramPlaceTo == 0)
                {
                    connectedElements.Add(elem.Id);
                    break;
                }
            }
            return connectedElements;
        }
        /// <summary>
        /// Same on-curve test as above, plus an exact family-name match. At most one id is
        /// returned.
        /// </summary>
        public static List<ElementId> GetConnectedElementsByName(Document rDoc,
                Autodesk.Revit.DB.Electrical.CableTray tray, IEnumerable<Element> utilTraceElements, string nameOfSearch)
        {
            var connectedElements = new List<ElementId>();
            foreach (FamilyInstance elem in utilTraceElements)
            {
                XYZ elemPoint = (elem.Location as LocationPoint).Point;
                double paramPlaceTo = Math.Round(
                    (tray.Location as LocationCurve).Curve.Project(elemPoint).Distance, 1);
                if (paramPlaceTo == 0 && elem.Symbol.FamilyName == nameOfSearch)
                {
                    connectedElements.Add(elem.Id);
                    break;
                }
            }
            return connectedElements;
        }
    }
}
