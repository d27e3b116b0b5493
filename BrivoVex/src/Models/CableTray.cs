/*
 * Holds one cable tray type size and builds its two names from its fields. SetComposeFullName and
 * SetComposeRevitName read ConstructionType, PerforationType and CoatingType, so these must be set
 * first. If any of them is null, either method throws. GetCoatingTypeByRevitName reads the coating
 * segment back out of a Revit name. The two static lookups find family instances whose insertion
 * point lies on a Revit tray's location curve.
 */
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using BrivoVex.Infrastructure.Extensions;
using BrivoVex.Settings;

namespace BrivoVex.Models;

public class CableTray
{
    public int Id { get; set; }
    // название лотка в РВТ {SYNONIX_NinCh_254х100х3,0}
    public string RevitName { get; set; }
    public string ViewName { get; set; }
    // полное наименование лотка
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
    /// Copies only the article, weight, the four dimensions and the coating flag. The names and
    /// type objects stay null until they are set separately.
    /// </summary>
    public CableTray(DTO.CableTrayDTO dto)
    {
        Id = dto.Id;
        Article = dto.Article;
        Weight = dto.Weight.ToString();
        Width = dto.Width;
        Height = dto.Height;
        Length = dto.Length;
        Thickness = dto.Thickness;
        // Only the stored value 1 counts as coated; 0, 2 or any other number gives false.
        IsAntiCorrosionCoating = dto.IsAntiCorrosionCoating == 1;
    }
        
    /// <summary>
    /// Copies the names, coating type, article, supplier, weight, height, width and length. All
    /// other properties keep their default values.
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
    /// Формирование наименний типоразмера лотка
    /// </summary>
    internal void SetComposeFullName()
    {
        // Parts are joined by single spaces. The dimensions are written as Height x Width x
        // Length, then a dash and the thickness, then the coating short name.
        string space = " ";
        string x = "x";
        string dash = "-";
        StringBuilder sb = new();

        sb.Append(StaticAppSettings.TRAY);
        sb.Append(space);
        sb.Append(ConstructionType.Name);
        sb.Append(space);

        // The colored word is added only when the coating short name equals the RAL constant.
        if (CoatingType.ShortName == StaticAppSettings.COATING_TYPES_SHORT_NM.RAL)
        {
            sb.Append(StaticAppSettings.COLORED);
            sb.Append(space);
        }

        if (IsAntiCorrosionCoating)
        {
            sb.Append(StaticAppSettings.ANTICOR_LONG_NAME);
            sb.Append(space);
        }

        // The perforation word is left out when it equals the "not valid" constant.
        if (PerforationType.Name != StaticAppSettings.PERF_NOT_ARE_VALID)
        {
            sb.Append(PerforationType.Name);
            sb.Append(space);
        }
        sb.Append(MarkName);
        sb.Append (space);
        // The doubles use the current culture. For example, height 100, width 200, length 3000 and
        // thickness 1.5 give "100x200x3000-1.5" before the coating, or "1,5" where a comma is the
        // decimal separator.
        sb.Append(Height);
        sb.Append(x);
        sb.Append(Width);
        sb.Append(x);
        sb.Append(Length);
        sb.Append(dash);
        sb.Append(Thickness);
        sb.Append(' ');
        sb.Append(CoatingType.ShortName);

        FullName = sb.ToString();
    }

    /// <summary>
    /// Формирование наименния для Revit (с учетом правил именования)
    /// </summary>
    internal void SetComposeRevitName()
    {
        // The name is built as prefix, construction, optional perforation, length, thickness and
        // coating, with parts joined by the configured underscore. The coating segment has no
        // trailing separator.
        string underscore = StaticAppSettings.UNDERSCORE;
        StringBuilder sb = new();

        sb.Append(StaticAppSettings.SYNONIX_PREFICS);
            
        sb.Append(ConstructionType.Name.FirstCharToUpper());
        sb.Append(underscore);
        if (PerforationType.Name != StaticAppSettings.PERF_NOT_ARE_VALID)
        {
            sb.Append(PerforationType.Name.FirstCharToUpper());
            sb.Append(underscore);
        }
            
        sb.Append(StaticAppSettings.LENGTH_SHORT_PREF);
        sb.Append(Length.ToString());
        sb.Append(underscore);

        sb.Append(StaticAppSettings.THICKNESS_SHORT_PREF);
        // The thickness uses invariant culture with one to two decimals. For example, 2 gives
        // "2.0" and 1.25 gives "1.25", while the length above uses the current culture.
        sb.Append(Thickness.ToString("0.0#", CultureInfo.InvariantCulture));
        sb.Append(underscore);

        sb.Append(CoatingType.ShortName);

        RevitName = sb.ToString();
    }
        
    /// <summary>
    /// Получение типа покрытия лотка по названию в Revit
    /// </summary>
    /// <param name="revitName">Название лотка в Revit</param>
    public static string GetCoatingTypeByRevitName(string revitName)
    {
        // The name is split on '_' and a fixed segment is taken: the sixth for sheet trays, the
        // fifth for ladder and wire trays. Names matching neither return an empty string. Names
        // with too few segments throw IndexOutOfRangeException.
        string result = string.Empty;

        // для обычного лотка
        if (revitName.Contains("SYNONIX_Листовой_"))
            result = revitName.Split('_')[5];
            
        // для перфорированных лотков
        else if (revitName.Contains("SYNONIX_Лестничный_") || revitName.Contains("SYNONIX_Проволочный_"))
            result = revitName.Split('_')[4];

        return result;
    }
        
    /// <summary>
    /// Получение ID элементов, подключенных к лотку
    /// </summary>
    public static List<ElementId> GetAllConnectedElements(Document rDoc,
                                                         Autodesk.Revit.DB.Electrical.CableTray tray,
                                                         IEnumerable<Element> utilTraceElements)
    {
        // Every element must be a FamilyInstance with a point location, or the cast or the
        // Location access throws.
        var connectedElementsId = new List<ElementId>();

        // The explicit cast in foreach throws InvalidCastException on the first element that is
        // not a FamilyInstance.
        foreach (FamilyInstance elem in utilTraceElements)
        {
            // получаем точку начала переходника и проверяем дистанции переходник:
            var traceStart = (elem.Location as LocationPoint).Point;

            // The insertion point is projected onto the tray's location curve. Rounding to one
            // decimal treats distances below about 0.05 internal units as zero, so the element
            // counts as connected.
            var distance = (tray.Location as LocationCurve).Curve.Project(traceStart).Distance;
            if (Math.Round(distance, 1) == 0)
            {
                connectedElementsId.Add(elem.Id);
            }
        }

        return connectedElementsId;
    }
        
    /// <summary>
    /// Получение ID элементов, имеющих указанное имя, подключенных к лотку
    /// </summary>
    public static List<ElementId> GetConnectedElementsByName(Document rDoc,
                                                         Autodesk.Revit.DB.Electrical.CableTray tray,
                                                         IEnumerable<Element> utilTraceElements,
                                                         string nameOfSearch)
    {
        var connectedElementsId = new List<ElementId>();

        // Same projection test as GetAllConnectedElements, with the family name of the element's
        // symbol also required to match nameOfSearch exactly.
        foreach (FamilyInstance elem in utilTraceElements)
        {
            // получаем точку начала переходника и проверяем дистанции переходник:
            var traceStart = (elem.Location as LocationPoint).Point;

            var distance = (tray.Location as LocationCurve).Curve.Project(traceStart).Distance;
            if (Math.Round(distance, 1) == 0 && elem.Symbol.FamilyName == nameOfSearch)
            {
                connectedElementsId.Add(elem.Id);
                // The loop stops at the first match, so the list holds at most one id.
                break;
            }
        }
            
        return connectedElementsId;
    }
}
