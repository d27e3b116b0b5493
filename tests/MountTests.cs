using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BrivoVex.Commands.Mount;
using BrivoVex.Core;
using BrivoVex.Infrastructure;
using BrivoVex.Models;
using BrivoVex.Services;
using BrivoVex.Services.Strategies;
using BrivoVex.Settings;
using Xunit;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Tests;

/// <summary>
/// Mounts: placing them as the window's create button has the handler do it, repeating from the saved form
/// settings, deleting a tray's mounts, and the grouping placement rests on. UnifiedMountVM cannot be built here
/// (its status brushes are WPF types), nor can the form settings be read or written (BimDefinedElement has an
/// ImageSource property), so create and repeat run the services the handler and the command run, built as they
/// build them. In the telemetry collection, since the delete command goes through the telemetry base.
/// </summary>
[Collection("RevitTelemetry")]
public class MountTests
{
    private const double Mm = 304.8;
    private const string TrayType = "SYNONIX_Листовой_Перфорированный_L3000_t1.0_HDZ";

    /// <summary>What the shipped mount families carry: the types named mark_coating and the instance parameters
    /// the strategies write.</summary>
    static MountTests()
    {
        foreach (string family in new[] { StaticAppSettings.FN_MOUNTING_CEILING_28, StaticAppSettings.FN_MOUNTING_VERT_37 })
            RevitApplication.StandInRegisterFamilyFile(family + ".rfa", BuiltInCategory.OST_GenericModel, f =>
            {
                foreach (string name in new[] { "Ширина лотка", "Высота лотка", "Высота до потолка" })
                    f.StandInAddInstanceParameter(name, StorageType.Double, 0.0, SpecTypeId.Length);
                foreach (string name in new[] { "ADSK_Примечание", "SYNONIX_Примечание", "SYNONIX_Уровень", "SYNONIX_ID_CableTray" })
                    f.StandInAddInstanceParameter(name, StorageType.String, "");
                f.StandInAddSymbol("ESCA_HDZ");
                f.StandInAddSymbol("LESTA_HDZ");
            });
    }

    private sealed record Project(Document Doc, UIApplication UiApp, Level Level1, Level Level2, CableTrayType Type)
    {
        public Selection Selection => UiApp.ActiveUIDocument!.Selection;
    }

    /// <summary>Levels at 0 and 4000 mm and the tray type 100x50 with the mark, coating and article the
    /// catalogue knows.</summary>
    private static Project NewProject()
    {
        var session = new RevitApplication();
        Document doc = session.NewProjectDocument("Проект");
        session.StandInActivate(doc);
        Level level1 = doc.StandInAddLevel("Уровень 1", 0);
        Level level2 = doc.StandInAddLevel("Уровень 2", 4000 / Mm);
        CableTrayType type = doc.StandInAddCableTrayType(TrayType, 100 / Mm, 50 / Mm);
        doc.StandInSetup(() =>
        {
            type.AddParameter("SYNONIX_Марка", StorageType.String, "ESCA");
            type.AddParameter("SYNONIX_Покрытие лотка", StorageType.String, "HDZ");
            type.AddParameter("SYNONIX_Артикул", StorageType.String, "ESCA-100x50-P-HDZ");
        });
        return new Project(doc, new UIApplication(session), level1, level2, type);
    }

    /// <summary>A tray on the first level between two points given in mm.</summary>
    private static CableTray AddTray(Project p, (double X, double Y, double Z) start, (double X, double Y, double Z) end)
    {
        CableTray tray = null!;
        p.Doc.StandInSetup(() => tray = CableTray.Create(p.Doc, p.Type.Id,
            new XYZ(start.X / Mm, start.Y / Mm, start.Z / Mm), new XYZ(end.X / Mm, end.Y / Mm, end.Z / Mm), p.Level1.Id));
        return tray;
    }

    /// <summary>The handler's part before placing: the window's family made sure of (loaded from the shipped file
    /// when missing), and its id put on the chosen type.</summary>
    private static BimDefinedElement LoadFamily(Project p, BimDefinedElement type)
    {
        type.UniqueId = new ProjectFamilyService(p.Doc).EnsureLoaded(type.Name, type.Name).UniqueId;
        return type;
    }

    /// <summary>What UnifiedMountsMapVM makes of the window's fields for a ceiling mount.</summary>
    private static MountOnRvtModel CeilingChoice(BimDefinedElement type, BimDefinedLevelElement trayLevel,
        BimDefinedLevelElement mountLevel, string step, string note, string offset, bool isLeft) => new()
    {
        FamilyUniqueId = type.UniqueId,
        TrayLevelUniqueId = trayLevel.UniqueId,
        LevelOfSetMountUniqueId = mountLevel.UniqueId,
        Step = double.Parse(step, CultureInfo.InvariantCulture),
        Note = note,
        IsLeft = isLeft,
        OffsetFromLevel = double.Parse(offset, CultureInfo.InvariantCulture),
        TrayArticleFilter = null,
        ForceManualSelection = false,
    };

    private static Result Place(Project p, IMountStrategy strategy, Func<MountOnRvtModel> model, params ElementId[] picks)
    {
        p.Selection.StandInQueuePicks(picks);
        return new MountPlacementService(p.Doc, p.Selection, strategy).Execute(model);
    }

    private static List<FamilyInstance> Mounts(Document doc) =>
        new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_GenericModel).WhereElementIsNotElementType()
            .OfType<FamilyInstance>().ToList();

    private static XYZ PointMm(FamilyInstance mount) => ((LocationPoint)mount.Location!).Point.Multiply(Mm);
    private static string? Text(Element element, string name) => element.LookupParameter(name)!.AsString();
    private static double LengthMm(Element element, string name) => Math.Round(element.LookupParameter(name)!.AsDouble() * Mm, 6);

    [Fact]
    public void Ceiling_mounts_chosen_in_the_window_follow_the_tray_length_and_step_with_their_parameters_and_tray_id()
    {
        Project p = NewProject();
        CableTray tray = AddTray(p, (0, 0, 2500), (2500, 0, 2500));
        CableTray notPicked = AddTray(p, (0, 1000, 2500), (2500, 1000, 2500));
        // The window lists the catalogue's ceiling mounts and the project's levels.
        BimDefinedElement type = Assert.Single(new MountService().GetMountTypes(MountLocation.Ceiling));
        var levels = new InitAppStateMount(p.Doc, StaticAppSettings.MOUNT_FAMILY_NAME_STR_PART).Levels.ToList();
        Assert.Null(new ProjectFamilyService(p.Doc).FindExisting(type.Name));

        var service = new MountPlacementService(p.Doc, p.Selection, new CeilingMountStrategy());
        MountOnRvtModel model = CeilingChoice(LoadFamily(p, type), levels[0], levels[1], "1000", "Трасса 1", "300", isLeft: true);
        p.Selection.StandInQueuePicks(tray.Id);
        Assert.Equal(Result.Succeeded, service.Execute(() => model));

        // 2500 mm at a 1000 mm step: two whole steps, three mounts, the 250 mm left over split between the ends.
        Assert.Equal(3, service.LastCreatedMountCount);
        List<FamilyInstance> mounts = Mounts(p.Doc);
        Assert.Equal([250.0, 1250.0, 2250.0], mounts.Select(m => Math.Round(PointMm(m).X, 6)));
        foreach (FamilyInstance mount in mounts)
        {
            Assert.True(PointMm(mount).IsAlmostEqualTo(new XYZ(PointMm(mount).X, 0, 2500)));
            Assert.Equal((StaticAppSettings.FN_MOUNTING_CEILING_28, "ESCA_HDZ"), (mount.Symbol.FamilyName, mount.Symbol.Name));
            Assert.Equal(tray.Id, mount.Host!.Id);
            Assert.Equal(tray.Id.ToString(), Text(mount, "SYNONIX_ID_CableTray"));
            Assert.Equal((100.0, 50.0), (LengthMm(mount, "Ширина лотка"), LengthMm(mount, "Высота лотка")));
            Assert.Equal(("Трасса 1", "Трасса 1"), (Text(mount, "ADSK_Примечание"), Text(mount, "SYNONIX_Примечание")));
            // The tray's level is written after the mount level, so it is the one kept.
            Assert.Equal("Уровень 1", Text(mount, "SYNONIX_Уровень"));
            // The mount level at 4000 less the 300 offset, down to the tray at 2500.
            Assert.Equal(1200.0, LengthMm(mount, "Высота до потолка"));
            // The left side turns the mount half a turn from the tray's direction.
            Assert.Equal(Math.PI, ((LocationPoint)mount.Location!).Rotation, 9);
        }
        Assert.DoesNotContain(mounts, m => m.Host!.Id == notPicked.Id);
    }

    [Fact]
    public void Repeat_maps_the_saved_ceiling_settings_and_places_the_same_mounts_on_the_tray_picked_now()
    {
        Project p = NewProject();
        CableTray first = AddTray(p, (0, 0, 2500), (2500, 0, 2500));
        CableTray now = AddTray(p, (0, 1000, 2500), (1300, 1000, 2500));
        var levels = new InitAppStateMount(p.Doc, StaticAppSettings.MOUNT_FAMILY_NAME_STR_PART).Levels.ToList();
        BimDefinedElement type = LoadFamily(p, Assert.Single(new MountService().GetMountTypes(MountLocation.Ceiling)));
        Assert.Equal(Result.Succeeded, Place(p, new CeilingMountStrategy(),
            () => CeilingChoice(type, levels[0], levels[1], "600", "Трасса 2", "0", isLeft: false), first.Id));

        // What the window saved for the ceiling form: the type as listed (no id yet), levels, step, note, side, offset.
        var saved = new CeilingMountFormSettings
        {
            TypeOfMountSelected = new BimDefinedElement(string.Empty, type.Name, string.Empty),
            LevelOfHostModelSelected = levels[0],
            LevelSetMountSelected = levels[1],
            StepOfMount = "600",
            NoteForMount = "Трасса 2",
            IsLeftMountSet = false,
            OffsetFromLevel = "0",
        };
        // The command's part: the family found in the project gives the saved type its id, and the form's mapper
        // makes the placement model.
        saved.TypeOfMountSelected.UniqueId = new ProjectFamilyService(p.Doc).FindExisting(saved.TypeOfMountSelected.Name).UniqueId;
        IUserSelectMapper mapper = new CeilingMountsMapSettings();
        mapper.DoMap(saved);
        var firstMounts = Mounts(p.Doc);
        Assert.Equal(Result.Succeeded, Place(p, new CeilingMountStrategy(), () => (MountOnRvtModel)mapper.MapResult, now.Id));

        // 1300 mm at 600 mm: three mounts from 50 mm, each like those of the first run.
        List<FamilyInstance> repeated = Mounts(p.Doc).Where(m => m.Host!.Id == now.Id).ToList();
        Assert.Equal([50.0, 650.0, 1250.0], repeated.Select(m => Math.Round(PointMm(m).X, 6)));
        FamilyInstance before = firstMounts[0];
        foreach (FamilyInstance mount in repeated)
        {
            Assert.Equal(now.Id.ToString(), Text(mount, "SYNONIX_ID_CableTray"));
            Assert.Equal(before.Symbol.Id, mount.Symbol.Id);
            foreach (string name in new[] { "SYNONIX_Примечание", "SYNONIX_Уровень" })
                Assert.Equal(Text(before, name), Text(mount, name));
            Assert.Equal(LengthMm(before, "Высота до потолка"), LengthMm(mount, "Высота до потолка"));
            Assert.Equal(((LocationPoint)before.Location!).Rotation, ((LocationPoint)mount.Location!).Rotation, 9);
        }

        // A decimal comma, as the window's users type it, is the decimal point.
        saved.StepOfMount = "600,5";
        saved.OffsetFromLevel = "12,5";
        mapper.DoMap(saved);
        var mapped = (MountOnRvtModel)mapper.MapResult;
        Assert.Equal((600.5, 12.5), (mapped.Step, mapped.OffsetFromLevel));
    }

    [Fact]
    public void Delete_removes_only_the_mounts_whose_tray_list_names_the_picked_tray()
    {
        Project p = NewProject();
        CableTray a = AddTray(p, (0, 0, 2500), (1500, 0, 2500));
        CableTray b = AddTray(p, (1500, 0, 2500), (3500, 0, 2500));
        CableTray c = AddTray(p, (0, 1000, 2500), (1200, 1000, 2500));
        var levels = new InitAppStateMount(p.Doc, StaticAppSettings.MOUNT_FAMILY_NAME_STR_PART).Levels.ToList();
        BimDefinedElement type = LoadFamily(p, Assert.Single(new MountService().GetMountTypes(MountLocation.Ceiling)));
        Assert.Equal(Result.Succeeded, Place(p, new CeilingMountStrategy(),
            () => CeilingChoice(type, levels[0], levels[1], "1000", "", "0", isLeft: true), a.Id, b.Id, c.Id));
        // Another generic model listing the tray: its family is not a mount family, so it stays.
        FamilyInstance other = null!;
        p.Doc.StandInSetup(() =>
        {
            FamilySymbol symbol = p.Doc.StandInAddFamily("SYNONIX_Подвес", BuiltInCategory.OST_GenericModel)
                .StandInAddInstanceParameter("SYNONIX_ID_CableTray", StorageType.String, b.Id.ToString())
                .StandInAddSymbol("Тип 1");
            symbol.Activate();
            other = p.Doc.Create.NewFamilyInstance(XYZ.Zero, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
        });
        List<FamilyInstance> onC = Mounts(p.Doc).Where(m => Text(m, "SYNONIX_ID_CableTray") == c.Id.ToString()).ToList();
        Assert.Equal(4 + 2 + 1, Mounts(p.Doc).Count);

        p.Selection.StandInQueuePicks(b.Id);
        string message = "";
        // The count is reported in a notification, which cannot show a window here; the deletion has committed.
        var error = Assert.Throws<FileNotFoundException>(() =>
            new DeleteMountCommand().Execute(new ExternalCommandData(p.UiApp), ref message, new ElementSet()));
        Assert.Contains("PresentationFramework", error.Message);

        // The run along a and b listed both ids, so picking b deletes all four; c's two and the other family stay.
        Assert.Equal(onC.Select(m => m.Id).Append(other.Id).Order(), Mounts(p.Doc).Select(m => m.Id).Order());
    }

    [Fact]
    public void Collinear_connected_trays_get_one_run_of_mounts_and_a_vertical_tray_is_left_to_the_vertical_strategy()
    {
        Project p = NewProject();
        CableTray a = AddTray(p, (0, 0, 2500), (1500, 0, 2500));
        // Drawn the other way, ending where a ends.
        CableTray b = AddTray(p, (3500, 0, 2500), (1500, 0, 2500));
        CableTray rising = AddTray(p, (0, 0, 2500), (0, 0, 4700));
        var levels = new InitAppStateMount(p.Doc, StaticAppSettings.MOUNT_FAMILY_NAME_STR_PART).Levels.ToList();
        BimDefinedElement ceiling = LoadFamily(p, Assert.Single(new MountService().GetMountTypes(MountLocation.Ceiling)));
        BimDefinedElement vertical = LoadFamily(p, Assert.Single(new MountService().GetMountTypes(MountLocation.Vertical)));

        Assert.Equal(Result.Succeeded, Place(p, new CeilingMountStrategy(),
            () => CeilingChoice(ceiling, levels[0], levels[1], "1000", "", "0", isLeft: true), a.Id, b.Id, rising.Id));
        // One run of 3500 mm from a's far end to b's: four mounts, all listing both trays, none on the rising tray.
        List<FamilyInstance> run = Mounts(p.Doc);
        Assert.Equal([250.0, 1250.0, 2250.0, 3250.0], run.Select(m => Math.Round(PointMm(m).X, 6)));
        Assert.All(run, m => Assert.Equal($"{a.Id};{b.Id}", Text(m, "SYNONIX_ID_CableTray")));

        var verticalChoice = new MountOnRvtModel
        {
            FamilyUniqueId = vertical.UniqueId, TrayLevelUniqueId = levels[0].UniqueId,
            LevelOfSetMountUniqueId = levels[0].UniqueId, Step = 1000, Note = "", IsFront = true,
        };
        Assert.Equal(Result.Succeeded, Place(p, new VerticalMountStrategy(), () => verticalChoice, a.Id, b.Id, rising.Id));
        // The vertical strategy takes only the rising tray: 2200 mm, three mounts from 100 mm above its foot.
        List<FamilyInstance> up = Mounts(p.Doc).Except(run).ToList();
        Assert.Equal([2600.0, 3600.0, 4600.0], up.Select(m => Math.Round(PointMm(m).Z, 6)));
        Assert.All(up, m => Assert.Equal(rising.Id.ToString(), Text(m, "SYNONIX_ID_CableTray")));
    }
}
