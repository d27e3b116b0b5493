/*
 * Runs four helper models against small projects built in code. They copy one parameter's value
 * into another across a category, export schedules to Excel and CSV, copy a picked tray run
 * several times with a vertical offset, and check feedback text before composing a message body.
 * Each model is built from the document, UI document and UI application, as its command builds it.
 * Where a dialog sits in between, the test repeats the dialog's step, such as seeding the export
 * column order from the preview table or parsing the offset through the copy dialog's view model.
 */
using System.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using BrivoVex.Minor.Models;
using BrivoVex.Minor.ViewModels;
using ClosedXML.Excel;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Tests;

/// <summary>
/// The helper tools (copy values, schedule export, copy with offset, feedback), each through its model
/// built as its command builds it.
/// </summary>
public class MinorToolsTests
{
    /// <summary>
    /// Millimetres per foot, used to turn Revit's foot lengths into the millimetre values the tools
    /// write.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// Activates the new document so the UI application has an active UI document to return.
    /// </summary>
    private static (Document Doc, UIDocument UiDoc, UIApplication UiApp) NewProject()
    {
        var application = new RevitApplication();
        var document = application.NewProjectDocument("Проект");
        application.StandInActivate(document);
        var uiApplication = new UIApplication(application);
        return (document, uiApplication.ActiveUIDocument!, uiApplication);
    }

    private static CableTray AddTray(Document doc, CableTrayType type, Level level, XYZ start, XYZ end) =>
        CableTray.Create(doc, type.Id, start, end, level.Id);

    [Fact]
    public void Copy_values_sets_the_target_on_every_element_of_the_category_that_has_it()
    {
        var (doc, uiDoc, uiApp) = NewProject();
        var level = doc.StandInAddLevel("Уровень 1", 0);
        var type = doc.StandInAddCableTrayType("Лоток 200");
        CableTray[] trays = null!;
        FamilyInstance box = null!;
        doc.StandInSetup(() =>
        {
            trays =
            [
                AddTray(doc, type, level, new XYZ(0, 0, 10), new XYZ(10, 0, 10)),
                AddTray(doc, type, level, new XYZ(0, 5, 10), new XYZ(10, 5, 10)),
                AddTray(doc, type, level, new XYZ(0, 9, 10), new XYZ(10, 9, 10)),
            ];
            // Tray 1 is 0.25 ft wide, which is 76.2 mm; the other trays keep a width that is
            // written as 152.4 mm, which is 0.5 ft.
            trays[1].Width = 0.25;
            // Only the first two trays get the target parameter, so the third one must be skipped.
            trays[0].AddParameter("ADSK_Примечание", StorageType.String, "");
            trays[1].AddParameter("ADSK_Примечание", StorageType.String, "");
            // The generic model box has both Width and the target, so a copy limited to cable
            // trays must leave its note unchanged.
            var symbol = doc.StandInAddFamily("Короб", BuiltInCategory.OST_GenericModel).StandInAddSymbol("Короб");
            symbol.Activate();
            box = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            box.AddParameter("Width", StorageType.Double, 1.0, dataType: SpecTypeId.Length);
            box.AddParameter("ADSK_Примечание", StorageType.String, "короб");
        });

        var model = new TransferValue_Model(doc, uiDoc, uiApp);
        // The cable tray category must be offered exactly once.
        var category = Assert.Single(model.GetAvailableCategories(), c => c.Name == "Cable Trays");
        var (sources, targets) = model.GetParametersForCategory(category);
        var source = sources.First(p => p.Definition.Name == "Width");
        var target = targets.First(p => p.Definition.Name == "ADSK_Примечание");
        // Length belongs to the trays but must not be offered as a target.
        Assert.DoesNotContain(targets, p => p.Definition.Name == "Length");

        int updated = model.CopyParameterValues(category, source, target);

        // The third tray lacks the target and the box is of another category.
        Assert.Equal(2, updated);
        // Width is copied as text in millimetres: 0.5 ft × 304.8 = 152.4.
        Assert.Equal("152.4", trays[0].LookupParameter("ADSK_Примечание")!.AsString());
        // 0.25 ft × 304.8 = 76.2.
        Assert.Equal("76.2", trays[1].LookupParameter("ADSK_Примечание")!.AsString());
        Assert.Equal("короб", box.LookupParameter("ADSK_Примечание")!.AsString());
    }

    /// <summary>
    /// Builds two trays of 10 and 5 ft, names containing a semicolon and quotes for the CSV quoting
    /// rules, a project number containing a slash for file name cleaning, and two schedules.
    /// </summary>
    private static (Document Doc, ScheduleExport_Model Model, List<ScheduleExportData> Data) ExportSetup()
    {
        var (doc, uiDoc, uiApp) = NewProject();
        var level = doc.StandInAddLevel("Уровень 1", 0);
        var type = doc.StandInAddCableTrayType("Лоток 200");
        doc.StandInSetup(() =>
        {
            AddTray(doc, type, level, new XYZ(0, 0, 10), new XYZ(10, 0, 10))
                .AddParameter("ADSK_Наименование", StorageType.String, "Лоток; перфорированный");
            AddTray(doc, type, level, new XYZ(0, 5, 10), new XYZ(5, 5, 10))
                .AddParameter("ADSK_Наименование", StorageType.String, "Лоток \"А\"");
            // The slash in the project number has to be replaced once the number becomes part of a
            // file name.
            doc.ProjectInformation!.Number = "A1/2";
            ViewSchedule.StandInCreate(doc, "Лотки", BuiltInCategory.OST_CableTray, "ADSK_Наименование", "Length");
            ViewSchedule.StandInCreate(doc, "Ширины", BuiltInCategory.OST_CableTray, "Width");
        });

        var model = new ScheduleExport_Model(doc, uiDoc, uiApp);
        // As the view model does: every schedule's preview, its column order seeded from the table.
        var data = model.GetSchedules()
            .Select(model.GetPreviewData)
            .Select(table => new ScheduleExportData(table, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList()))
            .ToList();
        return (doc, model, data);
    }

    [Fact]
    public void Schedule_export_writes_one_sheet_a_schedule_with_its_cells()
    {
        var (_, model, data) = ExportSetup();
        // The user moved Length in front of the name on the first schedule.
        data[0] = new ScheduleExportData(data[0].Table, ["Length", "ADSK_Наименование"]);
        // A unique temporary file name, deleted in finally whether or not the export succeeds.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        try
        {
            model.ExportToFile(data, path, isXlsx: true);

            using var workbook = new XLWorkbook(path);
            // One worksheet per schedule, named after it, in schedule order.
            Assert.Equal(["Лотки", "Ширины"], workbook.Worksheets.Select(s => s.Name));
            var trays = workbook.Worksheet("Лотки");
            // The header follows the reordered column list, not the table's own column order.
            Assert.Equal(["Length", "ADSK_Наименование"], [trays.Cell(1, 1).GetString(), trays.Cell(1, 2).GetString()]);
            // The 10 ft length is written as 3048 mm; the second row's 5 ft is written as 1524 mm.
            Assert.Equal(["3048", "Лоток; перфорированный"], [trays.Cell(2, 1).GetString(), trays.Cell(2, 2).GetString()]);
            Assert.Equal(["1524", "Лоток \"А\""], [trays.Cell(3, 1).GetString(), trays.Cell(3, 2).GetString()]);
            // Only the two trays' rows are written below the header.
            Assert.True(trays.Cell(4, 1).IsEmpty());
            var widths = workbook.Worksheet("Ширины");
            // Both trays keep the 0.5 ft width, written as 152.4 mm.
            Assert.Equal(["Width", "152.4", "152.4"], [widths.Cell(1, 1).GetString(), widths.Cell(2, 1).GetString(), widths.Cell(3, 1).GetString()]);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Schedule_export_writes_one_schedule_as_csv_named_from_the_project()
    {
        var (_, model, data) = ExportSetup();
        // With number A1/2 and revision 0, the name A1/2_R0_Лотки has its slash replaced by an
        // underscore.
        var (code, revision) = model.GetProjectInfo();
        Assert.Equal("A1_2_R0_Лотки", model.SanitizeFileName($"{code}_R{revision}_Лотки"));
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        try
        {
            // Only the first schedule is written, with its seeded column order of name then
            // Length.
            model.ExportToFile([data[0]], path, isXlsx: false);

            // Fields are separated by semicolons; a field that contains a semicolon or a quote is
            // wrapped in quotes, and each inner quote is doubled.
            Assert.Equal(
                ["ADSK_Наименование;Length", "\"Лоток; перфорированный\";3048", "\"Лоток \"\"А\"\"\";1524"],
                File.ReadAllLines(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// The elbow family's connectors face +X and +Z, and it is set as the type's elbow; two elbows
    /// join the three trays, so the run holds five elements.
    /// </summary>
    private static (Document Doc, CopyOffset_Model Model, CableTray[] Trays) RiserSetup()
    {
        var (doc, uiDoc, uiApp) = NewProject();
        var level = doc.StandInAddLevel("Уровень 1", 0);
        var type = doc.StandInAddCableTrayType("Лоток 200");
        CableTray[] trays = null!;
        doc.StandInSetup(() =>
        {
            var elbow = doc.StandInAddFamily("Угол", BuiltInCategory.OST_CableTrayFitting, partType: PartType.Elbow)
                .StandInAddSymbol("Угол")
                .StandInAddConnector(XYZ.Zero, XYZ.BasisX)
                .StandInAddConnector(XYZ.Zero, XYZ.BasisZ);
            type.StandInSetFittings(elbow: elbow);
            // A run that rises: along X at 10 ft, up to 20 ft, on along X.
            trays =
            [
                AddTray(doc, type, level, new XYZ(0, 0, 10), new XYZ(10, 0, 10)),
                AddTray(doc, type, level, new XYZ(10, 0, 10), new XYZ(10, 0, 20)),
                AddTray(doc, type, level, new XYZ(10, 0, 20), new XYZ(20, 0, 20)),
            ];
            // Joins the lower tray's end to the riser's start, then the riser's end to the upper
            // tray's start.
            doc.Create.NewElbowFitting(End(trays[0], 1), End(trays[1], 0));
            doc.Create.NewElbowFitting(End(trays[1], 1), End(trays[2], 0));
        });
        return (doc, new CopyOffset_Model(doc, uiDoc, uiApp), trays);
    }

    /// <summary>
    /// Every non-type element, used to find out what a copy added.
    /// </summary>
    private static List<Element> Instances(Document doc) =>
        new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements().ToList();

    /// <summary>
    /// Finds the connector whose Id equals the index; the tests use 0 as a tray's start and 1 as
    /// its end.
    /// </summary>
    private static Connector End(MEPCurve curve, int index) =>
        curve.ConnectorManager.Connectors.Cast<Connector>().Single(c => c.Id == index);

    private static (XYZ Start, XYZ End) Ends(Element element)
    {
        var line = ((LocationCurve)element.Location!).Curve;
        return (line.GetEndPoint(0), line.GetEndPoint(1));
    }

    [Fact]
    public void Copy_with_offset_copies_the_picked_run_the_given_times_each_offset_further()
    {
        var (doc, model, trays) = RiserSetup();
        // Ids taken before the copy, so the copies are whatever appears afterwards.
        var original = Instances(doc).Select(e => e.Id).ToHashSet();
        var fittings = Instances(doc).OfType<FamilyInstance>().Select(f => f.Id).ToArray();
        // Queues the three trays and the two elbows as the picked selection.
        new UIDocument(doc).Selection.StandInQueuePicks([.. trays.Select(t => t.Id), .. fittings]);

        Assert.True(model.TryPickSupportedElements(out _));
        // All five picked elements count as supported.
        Assert.Equal(5, model.GetSupportedSelectedElementCount());
        // The dialog's values, taken as the command takes them after the dialog closes.
        var dialog = new CopyOffset_ViewModel(model) { OffsetMm = "300,0", IsDirectionDown = true, CopyCount = 2 };
        dialog.LaunchButtonCommand.Execute(null);
        // Launching must mark the dialog as applied for the copy to run.
        Assert.True(dialog.IsApplyRequested);
        // The model receives the parsed 300 mm, the downward direction and two copies.
        var result = model.ExecuteCopyOffset(dialog.OffsetValueMm, dialog.DirectionValue, dialog.CopyCount);

        Assert.True(result.IsSuccess, result.Message);
        var copies = Instances(doc).Where(e => !original.Contains(e.Id)).ToList();
        // Five elements copied twice give 10 new elements.
        Assert.Equal(10, copies.Count);
        var copiedTrays = copies.OfType<CableTray>().ToList();
        // 300 mm is about 0.984 ft, so copy 1 shifts by 0.984 ft and copy 2 by 1.969 ft.
        double offset = 300 / MmPerFoot;
        for (int copy = 1; copy <= 2; copy++)
        {
            double shift = copy * offset;
            // Each copy lies lower by the offset; its riser moves out along the run by as much, so
            // the copy runs beside the original bend.
            var lower = Assert.Single(copiedTrays, t => Math.Abs(Ends(t).Start.Z - (10 - shift)) < 1e-6 && Ends(t).End.Z < 15);
            // For copy 1 the lower tray ends at about (10.984, 0, 9.016) ft, where its copied
            // elbow sits.
            Assert.True(Ends(lower).End.IsAlmostEqualTo(new XYZ(10 + shift, 0, 10 - shift)));
            var riser = Assert.Single(copiedTrays, t => Math.Abs(Ends(t).Start.X - (10 + shift)) < 1e-6 && Ends(t).End.Z > Ends(t).Start.Z + 1);
            // The copied riser stands at X = 10 + shift and rises to Z = 20 - shift.
            Assert.True(Ends(riser).End.IsAlmostEqualTo(new XYZ(10 + shift, 0, 20 - shift)));

            // The copy's trays are joined through its own fittings, never to the original run.
            var elbow = End(lower, 1).AllRefs.Cast<Connector>().Single().Owner;
            // The elbow on the lower copy's end is one of the new elements.
            Assert.Contains(elbow, copies);
            // The same elbow holds the copied riser's start, so each copy is joined within itself.
            Assert.Same(elbow, End(riser, 0).AllRefs.Cast<Connector>().Single().Owner);
        }
    }

    [Fact]
    public void Copy_with_offset_without_a_selection_fails_and_changes_nothing()
    {
        var (doc, model, _) = RiserSetup();
        int before = Instances(doc).Count;
        // Cancelling the pick leaves nothing selected.
        new UIDocument(doc).Selection.StandInQueueCancel();

        Assert.False(model.TryPickSupportedElements(out string pickMessage));
        // A cancelled pick returns no message text.
        Assert.Equal("", pickMessage);
        // Running the copy anyway must fail without adding any element.
        var result = model.ExecuteCopyOffset(300, CopyOffsetDirection.Up, 1);

        Assert.False(result.IsSuccess);
        Assert.StartsWith("Элементы не выбраны", result.Message);
        Assert.Equal(before, Instances(doc).Count);
    }

    [Fact]
    public void Feedback_body_holds_the_text_and_the_reply_address_and_an_empty_message_is_refused()
    {
        var (doc, uiDoc, uiApp) = NewProject();
        var model = new FeedBack_Model(doc, uiDoc, uiApp);

        // Text made only of spaces and line breaks is refused.
        Assert.False(model.ValidateFeedback("  \n "));
        Assert.True(model.ValidateFeedback("Не строится лоток"));
        // The text is trimmed, losing its leading spaces and trailing line break, and a newline
        // follows it in the body.
        string body = model.ComposeEmailBody("user@mail.example", "  Не строится лоток\n");
        Assert.StartsWith("Не строится лоток" + Environment.NewLine, body);
        Assert.Contains("Адрес для ответа: user@mail.example", body);
        // A blank reply address is written as not specified.
        Assert.Contains("Адрес для ответа: не указан", model.ComposeEmailBody(" ", "Текст"));
    }
}
