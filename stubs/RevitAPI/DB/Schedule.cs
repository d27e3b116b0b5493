// Stands in for the host's API (schedules, project information, revisions): schedule cells are computed from the model.
namespace Autodesk.Revit.DB;

public enum SectionType { Header = 0, Body = 1 }

public partial class ScheduleDefinition
{
    internal ScheduleDefinition(ElementId categoryId, IList<string> fields) { CategoryId = categoryId; Fields = fields.ToList(); }
    public ElementId CategoryId { get; internal set; }
    public bool ShowHeaders { get; set; } = true;
    internal List<string> Fields { get; set; }
}

/// <summary>A schedule of one category: a header row (when shown) then one row per element, one column per field.</summary>
public partial class ViewSchedule : View
{
    public ScheduleDefinition Definition { get; private set; } = null!;
    /// <summary>
    /// This is always false here, unlike the host, where it is true for revision schedules placed
    /// on title blocks.
    /// </summary>
    public bool IsTitleblockRevisionSchedule => false;

    public TableData GetTableData() => new(this);

    public string GetCellText(SectionType sectionType, int row, int column)
    {
        if (sectionType != SectionType.Body)
            return sectionType == SectionType.Header && row == 0 && column == 0 ? Name : "";
        var rows = Rows();
        if (row < 0 || row >= rows.Count || column < 0 || column >= Definition.Fields.Count)
            throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The cell is outside the section.");
        return rows[row][column];
    }

    internal List<string[]> Rows()
    {
        var rows = new List<string[]>();
        if (Definition.ShowHeaders)
            rows.Add(Definition.Fields.ToArray());
        // Every element of the category gets a row here, in store order, with no filtering,
        // sorting or grouping. In the host, the schedule definition applies those.
        foreach (var element in Document.Elements.Values.Where(e => e is not ElementType && e.Category?.Id == Definition.CategoryId))
            rows.Add(Definition.Fields.Select(f => CellOf(element, f)).ToArray());
        return rows;
    }

    private static string CellOf(Element element, string field)
    {
        var parameter = element.LookupParameter(field) ?? element.Document.GetElement(element.GetTypeId())?.LookupParameter(field);
        if (parameter is null) return "";
        return (parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString()) ?? "";
    }

    /// <summary>Stand-in setup API: a schedule named <paramref name="name"/> of the category, listing those parameters.</summary>
    public static ViewSchedule StandInCreate(Document document, string name, BuiltInCategory category, params string[] fieldParameterNames)
    {
        var schedule = new ViewSchedule { ViewType = ViewType.Schedule, BuiltInCategory = BuiltInCategory.OST_Schedules };
        schedule.Definition = new ScheduleDefinition(new ElementId(category), fieldParameterNames);
        document.Add(schedule);
        schedule.Name = name;
        return schedule;
    }

    internal override void AfterClone(Element source)
    {
        base.AfterClone(source);
        var d = ((ViewSchedule)source).Definition;
        Definition = new ScheduleDefinition(d.CategoryId, d.Fields) { ShowHeaders = d.ShowHeaders };
    }
}

public partial class TableData
{
    private readonly ViewSchedule _schedule;
    internal TableData(ViewSchedule schedule) { _schedule = schedule; }
    public TableSectionData GetSectionData(SectionType sectionType) => new(_schedule, sectionType);
}

public partial class TableSectionData
{
    private readonly ViewSchedule _schedule;
    private readonly SectionType _section;
    internal TableSectionData(ViewSchedule schedule, SectionType section) { _schedule = schedule; _section = section; }

    public int NumberOfRows => _section == SectionType.Body ? _schedule.Rows().Count : _section == SectionType.Header ? 1 : 0;
    public int NumberOfColumns => _section == SectionType.Body ? _schedule.Definition.Fields.Count : _section == SectionType.Header ? 1 : 0;
}

public partial class ProjectInfo : Element
{
    private string _number = "";

    public string Number
    {
        get => _number;
        set { var old = _number; Modify(() => _number = old); _number = value; }
    }
}

public partial class Revision : Element
{
    /// <summary>
    /// Ids come back in store order here, unlike the host, which returns them in revision sequence
    /// order.
    /// </summary>
    public static IList<ElementId> GetAllRevisionIds(Document document) =>
        document.Elements.Values.OfType<Revision>().Select(r => r.Id).ToList();
}
