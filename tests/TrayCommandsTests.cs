/*
 * Runs the add-in's tray commands end to end and checks what each one leaves in the model. Every
 * test builds a fresh project with NewProject and adds horizontal trays with AddTray. It then runs
 * a command through Run or RunToNotification, with element picks queued in order, and reads
 * parameters, instances, connectors and placement points back from the document. Lengths are
 * written in millimetres and converted to Revit's internal feet through MmPerFoot, so 3000 mm
 * becomes about 9.84 ft. The schedule test also registers the shipped project under its file name
 * before the command runs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BrivoVex.Commands;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Tests;

/// <summary>
/// The tray commands that change the model directly, each through its Execute on a stand-in project.
/// Their last step is a notification window, which needs WPF: here it throws FileNotFoundException
/// (PresentationFramework) out of Execute after the model work is done, so the tests expect it and then
/// read the model. In the collection of the other test that fills the shipped project synonix_mkns.rvt.
/// </summary>
[Collection("CreateTray")]
public class TrayCommandsTests
{
    /// <summary>
    /// Revit keeps lengths in feet. Dividing millimetres by 304.8 converts them, so 100 mm becomes
    /// 0.328 ft, and multiplying a read length by it gives millimetres back for the asserts.
    /// </summary>
    private const double MmPerFoot = 304.8;
    private const string EscaHdz = "SYNONIX_Листовой_Перфорированный_L3000_t1.0_HDZ";
    /// <summary>
    /// The cap and partition tests create their adaptive families under exactly these names before
    /// running the commands.
    /// </summary>
    private const string CapFamily = "!!!_SYNONIX_Универсальный_Крышка на лоток";
    private const string PartitionFamily = "!!!_SYNONIX_Универсальный_Перегородка на лоток";
    /// <summary>
    /// Text parameters bound to trays and fittings. The last one is the note that the divide test
    /// expects on every piece.
    /// </summary>
    private static readonly string[] TextParameters =
        ["SYNONIX_Производитель", "SYNONIX_Артикул", "SYNONIX_Наименование", "SYNONIX_Масса", "SYNONIX_Уровень", "ADSK_Примечание"];

    /// <summary>
    /// Holds what each test needs: the document, the UI application behind ExternalCommandData, the
    /// level that hosts the trays, and the only tray type.
    /// </summary>
    private sealed record Project(Document Doc, UIApplication UiApp, Level Level, CableTrayType Type);

    /// <summary>A project with a level, the add-in's parameters on trays and fittings, and the tray type
    /// <see cref="EscaHdz"/> with the type parameters the families read (mark, length, thickness).</summary>
    private static Project NewProject()
    {
        var session = new RevitApplication();
        Document doc = session.NewProjectDocument("Проект");
        // Activation makes this document the active UI document, which Run dereferences with
        // ActiveUIDocument!.
        session.StandInActivate(doc);
        Level level = doc.StandInAddLevel("Уровень 1", 0);
        var categories = new[] { BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting };
        foreach (string name in TextParameters)
            doc.StandInBindParameter(name, StorageType.String, true, SpecTypeId.String.Text, categories);
        // The two flags are integers with no spec. The cap and partition tests expect 1 after
        // creation and 0 after deletion.
        doc.StandInBindParameter("SYNONIX_Крышка", StorageType.Integer, true, null, categories);
        doc.StandInBindParameter("SYNONIX_Перегородка", StorageType.Integer, true, null, categories);
        // Width 100 mm and height 50 mm in feet. The cap test reads them back as 100 and 50 mm.
        CableTrayType type = doc.StandInAddCableTrayType(EscaHdz, 100 / MmPerFoot, 50 / MmPerFoot);
        doc.StandInSetup(() =>
        {
            // These values show up in the expected results: mark ESCA appears in the article
            // ESCA-100x50-P-HDZ and in the partition type HDZ_ESCA, and length 3000 with thickness
            // 1.0 appear in the cap type HDZ_L3000_t1.0.
            type.AddParameter("SYNONIX_Марка", StorageType.String, "ESCA");
            type.AddParameter("SYNONIX_Длина лотка", StorageType.Double, 3000.0);
            type.AddParameter("SYNONIX_Толщина лотка", StorageType.Double, 1.0);
        });
        return new Project(doc, new UIApplication(session), level, type);
    }

    private static CableTray AddTray(Project p, double startMm, double endMm, double yMm = 0)
    {
        // Assigned inside the lambda given to StandInSetup, which runs before the return reads it.
        CableTray tray = null!;
        // Every tray runs along X at a height of 3000 mm. A yMm offset keeps parallel trays apart,
        // so 1000 mm becomes 3.28 ft.
        p.Doc.StandInSetup(() => tray = CableTray.Create(p.Doc, p.Type.Id,
            new XYZ(startMm / MmPerFoot, yMm / MmPerFoot, 3000 / MmPerFoot), new XYZ(endMm / MmPerFoot, yMm / MmPerFoot, 3000 / MmPerFoot), p.Level.Id));
        return tray;
    }

    private static Result Run(IExternalCommand command, Project p, params ElementId[] picks)
    {
        // Picks are queued before Execute, so each selection the command makes takes the next id
        // in order. An empty array queues nothing for commands that pick nothing.
        p.UiApp.ActiveUIDocument!.Selection.StandInQueuePicks(picks);
        // The message is a ref argument the command may write to; it is discarded here, and only
        // the Result is returned.
        string message = "";
        return command.Execute(new ExternalCommandData(p.UiApp), ref message, new ElementSet());
    }

    /// <summary>Runs the command up to its closing notification, which cannot show a window here.</summary>
    private static void RunToNotification(IExternalCommand command, Project p, params ElementId[] picks)
    {
        // Assert.Throws matches the exact exception type. Checking the message ties the failure to
        // the missing WPF assembly rather than to some other absent file.
        var error = Assert.Throws<FileNotFoundException>(() => Run(command, p, picks));
        Assert.Contains("PresentationFramework", error.Message);
    }

    /// <summary>
    /// The null-forgiving lookup throws if the parameter is not bound. AsString gives null for a
    /// string that was never set, which the mismatch test relies on.
    /// </summary>
    private static string? Text(Element element, string name) => element.LookupParameter(name)!.AsString();
    private static int Flag(Element element, string name) => element.LookupParameter(name)!.AsInteger();

    /// <summary>
    /// WhereElementIsNotElementType drops family symbols and types of the same category, so only
    /// placed instances are counted.
    /// </summary>
    private static List<T> Instances<T>(Document doc, BuiltInCategory category) where T : Element =>
        new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType().OfType<T>().ToList();

    /// <summary>An adaptive family of specialty equipment with two placement points, the instance parameters
    /// the commands fill, and those types.</summary>
    private static Family AddAdaptiveFamily(Document doc, string name, params string[] typeNames)
    {
        // Height and width are lengths in feet. The text parameter holds the id of the tray the
        // instance belongs to.
        Family family = doc.StandInAddFamily(name, BuiltInCategory.OST_SpecialityEquipment, FamilyPlacementType.Adaptive)
            .StandInAddInstanceParameter("Высота лотка", StorageType.Double, 0.0, SpecTypeId.Length)
            .StandInAddInstanceParameter("Ширина лотка", StorageType.Double, 0.0, SpecTypeId.Length)
            .StandInAddInstanceParameter("SYNONIX_ID_CableTray", StorageType.String, "");
        doc.StandInSetup(() =>
        {
            // Each type gets two adaptive points, which the tests compare with a tray's start and
            // end.
            foreach (string typeName in typeNames)
                family.StandInAddSymbol(typeName).StandInSetAdaptivePoints(2);
        });
        return family;
    }

    /// <summary>
    /// The points are read in the instance's placement order, so index 0 is compared with the tray
    /// start and index 1 with its end.
    /// </summary>
    private static List<XYZ> PlacementPoints(FamilyInstance instance) =>
        AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance)
            .Select(id => ((ReferencePoint)instance.Document.GetElement(id)!).Position).ToList();

    [Fact]
    public void Define_params_writes_the_catalogue_row_on_a_matching_tray_and_the_mismatch_text_on_each_other()
    {
        Project p = NewProject();
        CableTray matched = AddTray(p, 0, 3000);
        // Three trays 1000 mm apart. Two are widened to 200 mm, while the first keeps the type's
        // 100x50 size.
        CableTray wrongSize = AddTray(p, 0, 3000, 1000);
        CableTray sameWrongSize = AddTray(p, 0, 3000, 2000);
        p.Doc.StandInSetup(() => wrongSize.Width = sameWrongSize.Width = 200 / MmPerFoot);

        RunToNotification(new DefineCableTrayParamsCommand(), p);

        Assert.Equal("SYNONIX", Text(matched, "SYNONIX_Производитель"));
        Assert.Equal("ESCA-100x50-P-HDZ", Text(matched, "SYNONIX_Артикул"));
        Assert.Equal("Лоток листовой перфорированный ESCA 50x100x3000-1 HDZ", Text(matched, "SYNONIX_Наименование"));
        // 3.2.ToString() uses the current culture, so the expected string carries the same decimal
        // separator as culture-based formatting in the command.
        Assert.Equal(3.2.ToString(), Text(matched, "SYNONIX_Масса"));
        // 200x50 is in the catalogue only as another tray (painted, 1.2 mm), so the name does not match.
        Assert.Equal("Неправильный размер", Text(wrongSize, "SYNONIX_Наименование"));
        Assert.Equal("Неправильный размер", Text(wrongSize, "SYNONIX_Артикул"));
        // A mismatched tray gets no manufacturer, so the parameter stays unset and reads as null.
        Assert.Null(Text(wrongSize, "SYNONIX_Производитель"));
        // Every tray of that size is marked, not only the first of its group.
        Assert.Equal("Неправильный размер", Text(sameWrongSize, "SYNONIX_Артикул"));
    }

    [Fact]
    public void Divide_cuts_a_7000_mm_tray_into_nominal_pieces_joined_by_unions()
    {
        Project p = NewProject();
        FamilySymbol union = null!;
        p.Doc.StandInSetup(() =>
        {
            union = p.Doc.StandInAddFamily("SYNONIX_Листовой_Соединитель", BuiltInCategory.OST_CableTrayFitting, partType: PartType.Union)
                .StandInAddSymbol("ESCA_HDZ")
                .StandInAddConnector(new XYZ(-0.1, 0, 0), XYZ.BasisX.Negate())
                .StandInAddConnector(new XYZ(0.1, 0, 0), XYZ.BasisX);
            p.Type.StandInSetFittings(union: union);
        });
        CableTray original = AddTray(p, 0, 7000);
        p.Doc.StandInSetup(() =>
        {
            // Set before dividing, so the test can check that every piece carries the same article
            // and note.
            original.LookupParameter("SYNONIX_Артикул")!.Set("ESCA-100x50-P-HDZ");
            original.LookupParameter("ADSK_Примечание")!.Set("трасса 1");
        });

        Assert.Equal(Result.Succeeded, Run(new DivideCableTraysCommand(), p, original.Id));

        // The original tray is deleted and replaced by new pieces rather than shortened.
        Assert.False(original.IsValidObject);
        var pieces = Instances<CableTray>(p.Doc, BuiltInCategory.OST_CableTray)
            .OrderBy(t => ((LocationCurve)t.Location!).Curve.GetEndPoint(0).X).ToList();
        // 7000 mm gives two 3000 mm pieces and a 1000 mm remainder. Rounding to 6 decimals absorbs
        // the error from the feet conversion.
        Assert.Equal([3000.0, 3000.0, 1000.0], pieces.Select(t => Math.Round(((LocationCurve)t.Location!).Curve.Length * MmPerFoot, 6)));
        // The last piece ends where the original ended, at 7000 mm, so the pieces cover the whole
        // length.
        Assert.Equal(7000, ((LocationCurve)pieces[2].Location!).Curve.GetEndPoint(1).X * MmPerFoot, 6);
        Assert.All(pieces, t => Assert.Equal("ESCA-100x50-P-HDZ", Text(t, "SYNONIX_Артикул")));
        Assert.All(pieces, t => Assert.Equal("трасса 1", Text(t, "ADSK_Примечание")));
        var unions = Instances<FamilyInstance>(p.Doc, BuiltInCategory.OST_CableTrayFitting);
        Assert.Equal(2, unions.Count);
        Assert.All(unions, u => Assert.Equal(union.Id, u.GetTypeId()));
        // Each union joins the end of one piece to the start of the next.
        string Ends(params (Element Owner, int Connector)[] ends) => string.Join(" ", ends.Select(e => $"{e.Owner.Id}:{e.Connector}").Order());
        // For each union, follows every connector's AllRefs to the tray connectors it is joined
        // to.
        var joins = unions.Select(u => Ends(u.MEPModel!.ConnectorManager!.Connectors.Cast<Connector>()
            .SelectMany(c => c.AllRefs.Cast<Connector>()).Select(c => (c.Owner, c.Id)).ToArray())).Order();
        // Connector 1 is a piece's end and connector 0 its start. The expected joins are piece 0's
        // end to piece 1's start and piece 1's end to piece 2's start.
        Assert.Equal(new[] { Ends((pieces[0], 1), (pieces[1], 0)), Ends((pieces[1], 1), (pieces[2], 0)) }.Order(), joins);

        // A remainder too short for a line (0.5 mm) is dropped; no uncut copy of the tray is left behind.
        CableTray longer = AddTray(p, 0, 6000.5, 1000);
        Assert.Equal(Result.Succeeded, Run(new DivideCableTraysCommand(), p, longer.Id));
        // Except removes the first run's pieces, leaving only trays from the second run. 6000.5 mm
        // must yield exactly two 3000 mm pieces, with neither a 0.5 mm piece nor the uncut tray
        // among them.
        Assert.Equal([3000.0, 3000.0], Instances<CableTray>(p.Doc, BuiltInCategory.OST_CableTray).Except(pieces)
            .Select(t => Math.Round(((LocationCurve)t.Location!).Curve.Length * MmPerFoot, 6)));
    }

    [Fact]
    public void A_cap_is_made_of_the_type_named_from_the_tray_then_deleted_with_the_flag_reset()
    {
        Project p = NewProject();
        // "HDZ" lacks the length and thickness, and the RAL type has another coating and a 1.2 mm
        // thickness. Only HDZ_L3000_t1.0 fits a 3000 mm, 1.0 mm HDZ tray.
        AddAdaptiveFamily(p.Doc, CapFamily, "HDZ", "HDZ_L3000_t1.0", "RAL_L3000_t1.2");
        CableTray tray = AddTray(p, 0, 3000);

        RunToNotification(new CreateSpecialCapCommand(), p, tray.Id);

        FamilyInstance cap = Assert.Single(Instances<FamilyInstance>(p.Doc, BuiltInCategory.OST_SpecialityEquipment));
        Assert.Equal("HDZ_L3000_t1.0", cap.Symbol.Name);
        // The tray's ElementId is stored as text on the cap. The delete command, given only the
        // tray, removes this cap.
        Assert.Equal(tray.Id.ToString(), Text(cap, "SYNONIX_ID_CableTray"));
        Assert.Equal(50, cap.LookupParameter("Высота лотка")!.AsDouble() * MmPerFoot, 6);
        Assert.Equal(100, cap.LookupParameter("Ширина лотка")!.AsDouble() * MmPerFoot, 6);
        var curve = ((LocationCurve)tray.Location!).Curve;
        Assert.Collection(PlacementPoints(cap), a => Assert.True(a.IsAlmostEqualTo(curve.GetEndPoint(0))),
            b => Assert.True(b.IsAlmostEqualTo(curve.GetEndPoint(1))));
        // The flag on the tray records that a cap now exists.
        Assert.Equal(1, Flag(tray, "SYNONIX_Крышка"));

        RunToNotification(new DeleteCapCommand(), p, tray.Id);

        Assert.False(cap.IsValidObject);
        Assert.Empty(Instances<FamilyInstance>(p.Doc, BuiltInCategory.OST_SpecialityEquipment));
        Assert.Equal(0, Flag(tray, "SYNONIX_Крышка"));
    }

    [Fact]
    public void A_partition_is_made_of_the_coating_and_mark_type_at_the_tray_height_then_deleted_with_the_flag_reset()
    {
        Project p = NewProject();
        // Decoys: RAL_ESCA has the wrong coating and HDZ_LESTA the wrong mark.
        AddAdaptiveFamily(p.Doc, PartitionFamily, "RAL_ESCA", "HDZ_ESCA", "HDZ_LESTA");
        CableTray tray = AddTray(p, 0, 3000);

        RunToNotification(new CreatePartitionCommand(), p, tray.Id);

        FamilyInstance partition = Assert.Single(Instances<FamilyInstance>(p.Doc, BuiltInCategory.OST_SpecialityEquipment));
        Assert.Equal("HDZ_ESCA", partition.Symbol.Name);
        Assert.Equal(tray.Id.ToString(), Text(partition, "SYNONIX_ID_CableTray"));
        // Only the height is checked for the partition, at the tray's 50 mm.
        Assert.Equal(50, partition.LookupParameter("Высота лотка")!.AsDouble() * MmPerFoot, 6);
        var curve = ((LocationCurve)tray.Location!).Curve;
        Assert.Collection(PlacementPoints(partition), a => Assert.True(a.IsAlmostEqualTo(curve.GetEndPoint(0))),
            b => Assert.True(b.IsAlmostEqualTo(curve.GetEndPoint(1))));
        Assert.Equal(1, Flag(tray, "SYNONIX_Перегородка"));

        RunToNotification(new DeletePartitionCommand(), p, tray.Id);

        Assert.False(partition.IsValidObject);
        Assert.Equal(0, Flag(tray, "SYNONIX_Перегородка"));
    }

    [Fact]
    public void Schedules_of_the_shipped_project_are_copied_in_once_after_the_catalogue_parameters()
    {
        // Registered before the command runs. Two schedules are keyed on the article field, and a
        // third, a draft on Length, is expected not to be copied.
        RevitApplication.StandInRegisterFile("synonix_mkns.rvt", source =>
        {
            ViewSchedule.StandInCreate(source, "SYNONIX_О_МКНС_Лотки", BuiltInCategory.OST_CableTray, "SYNONIX_Артикул");
            ViewSchedule.StandInCreate(source, "SYNONIX_О_МКНС_Соединители", BuiltInCategory.OST_CableTrayFitting, "SYNONIX_Артикул");
            ViewSchedule.StandInCreate(source, "Черновик", BuiltInCategory.OST_CableTray, "Length");
        });
        Project p = NewProject();
        CableTray tray = AddTray(p, 0, 3000);
        // Names are sorted, so the asserts do not depend on creation order.
        List<string> Schedules() => new FilteredElementCollector(p.Doc).OfClass(typeof(ViewSchedule)).Select(s => s.Name).Order().ToList();

        RunToNotification(new LoadRevitSchedules(), p);

        // The article on the tray shows that the catalogue parameters were filled by the same
        // command.
        Assert.Equal("ESCA-100x50-P-HDZ", Text(tray, "SYNONIX_Артикул"));
        Assert.Equal(["SYNONIX_О_МКНС_Лотки", "SYNONIX_О_МКНС_Соединители"], Schedules());
        var trays = (ViewSchedule)new FilteredElementCollector(p.Doc).OfClass(typeof(ViewSchedule)).First(s => s.Name == "SYNONIX_О_МКНС_Лотки");
        // The first column of body row 1 shows the tray's article, so the copied schedule reads
        // the filled parameter.
        Assert.Equal("ESCA-100x50-P-HDZ", trays.GetCellText(SectionType.Body, 1, 0));

        // A second run leaves the same two names, so existing schedules are not added again.
        RunToNotification(new LoadRevitSchedules(), p);

        Assert.Equal(["SYNONIX_О_МКНС_Лотки", "SYNONIX_О_МКНС_Соединители"], Schedules());
    }

    [Fact]
    public void Delete_all_trace_elements_resets_both_flags_and_removes_the_marks_on_the_tray()
    {
        Project p = NewProject();
        CableTray tray = AddTray(p, 0, 3000);
        FamilyInstance onTray = null!, alsoOnTray = null!, aside = null!;
        p.Doc.StandInSetup(() =>
        {
            // Both flags are set as if a cap and a partition had been created.
            tray.LookupParameter("SYNONIX_Крышка")!.Set(1);
            tray.LookupParameter("SYNONIX_Перегородка")!.Set(1);
            FamilySymbol mark = p.Doc.StandInAddFamily("Марка трассы", BuiltInCategory.OST_GenericModel).StandInAddSymbol("Марка");
            mark.Activate();
            // Evaluate with normalized true takes a fraction of the curve: 0.5 is the midpoint at
            // 1500 mm, and 0.25 lies at 750 mm.
            onTray = p.Doc.Create.NewFamilyInstance(((LocationCurve)tray.Location!).Curve.Evaluate(0.5, true), mark, p.Level, StructuralType.NonStructural);
            alsoOnTray = p.Doc.Create.NewFamilyInstance(((LocationCurve)tray.Location!).Curve.Evaluate(0.25, true), mark, p.Level, StructuralType.NonStructural);
            // 5 ft (about 1524 mm) off the tray line at the same height. This instance must
            // survive the command.
            aside = p.Doc.Create.NewFamilyInstance(new XYZ(0, 5, 3000 / MmPerFoot), mark, p.Level, StructuralType.NonStructural);
        });

        RunToNotification(new DeleteAllTraceElementsCommand(), p, tray.Id);

        Assert.False(onTray.IsValidObject);
        Assert.False(alsoOnTray.IsValidObject);
        Assert.True(aside.IsValidObject);
        // The tray itself stays and only its marks and flags change.
        Assert.True(tray.IsValidObject);
        Assert.Equal(0, Flag(tray, "SYNONIX_Крышка"));
        Assert.Equal(0, Flag(tray, "SYNONIX_Перегородка"));
    }
}
