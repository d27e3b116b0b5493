/*
 * Checks what the catalogue database returns through DbRequestsManager, FittingService and
 * MountService. It covers which trays are listed and how their host type names and full names are
 * built, which trays match a width and height, and which fitting families, fitting types and mount
 * families fit a set of tray articles or mark-and-coating pairs. Each test makes its own service
 * and compares the results with the rows the database holds.
 */
using System.Globalization;
using BrivoVex.Core;
using BrivoVex.Services;
using Xunit;
using CatalogueTray = BrivoVex.Models.CableTray;

namespace Tests;

/// <summary>
/// Reads the catalogue database shipped with BrivoVex (Database/SYNONIX_Products.db, made from
/// Database/catalogue.sql), which the module copies beside its assembly.
/// </summary>
public class CatalogueTests
{
    [Fact]
    public void Tray_list_holds_the_trays_used_on_the_model_with_composed_names()
    {
        // The composed names carry thicknesses such as "t1.0". The invariant culture keeps the
        // decimal point whatever culture the test machine runs under.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        // Keyed by Id, so the assertions can name trays by number. A duplicate Id in the result
        // would make ToDictionary throw before any assertion runs.
        var trays = new DbRequestsManager().GetRawCableTraysInfoVM().ToDictionary(tray => tray.Id);

        // Tray 5 is not used on the model.
        Assert.Equal([1, 2, 3, 4], trays.Keys.Order());
        // RevitName joins its parts with underscores and ends with the coating short name.
        // FullName is the longer catalogue wording, with series and dimensions.
        Assert.Equal("SYNONIX_Листовой_Перфорированный_L3000_t1.0_HDZ", trays[1].RevitName);
        Assert.Equal("Лоток листовой перфорированный ESCA 50x100x3000-1 HDZ", trays[1].FullName);
        Assert.Equal("SYNONIX_Листовой_Неперфорированный_L3000_t1.2_RAL", trays[2].RevitName);
        Assert.Equal("Лоток листовой окрашенный неперфорированный ESCA 50x200x3000-1.2 RAL", trays[2].FullName);
        // 'не задано' perforation stays out of both names.
        Assert.Equal("SYNONIX_Лестничный_L3000_t1.5_HDZ", trays[3].RevitName);
        Assert.Equal("Лоток лестничный антикор LESTA 80x200x3000-1.5 HDZ", trays[3].FullName);
        Assert.Equal("SYNONIX_Проволочный_L3000_t4.0_EZ", trays[4].RevitName);
        // This call reads favourite flags from the database only: tray 3 is flagged there and tray
        // 1 is not. The favourites file plays no part here.
        Assert.True(trays[3].IsFavoriteType);
        Assert.False(trays[1].IsFavoriteType);
    }

    [Fact]
    public void Coating_reads_back_from_every_composed_host_type_name()
    {
        // Runs for every listed tray, so the check covers each composed name the list produces.
        foreach (var tray in new DbRequestsManager().GetRawCableTraysInfoVM())
        {
            // Parsing the coating back out of a composed name must give the tray's coating short
            // name. For example, tray 1's name ends in "_HDZ", so the parse must return HDZ.
            Assert.Equal(tray.CoatingType.ShortName, CatalogueTray.GetCoatingTypeByRevitName(tray.RevitName));
        }
    }

    [Fact]
    public void Trays_by_size_are_the_used_trays_of_that_width_and_height()
    {
        var db = new DbRequestsManager();

        // Width and height in mm, in that order. Both expected articles carry "100x50".
        var trays = db.GetRawCableTraysBySizes(100, 50).ToList();

        // Sorting with the ordinal comparer makes the check independent of the order the query
        // returns rows.
        Assert.Equal(["ESCA-100x50-P-HDZ", "NESTA-100x50-EZ"], trays.Select(tray => tray.Article).Order(StringComparer.Ordinal));
        Assert.All(trays, tray => Assert.Equal("SYNONIX", tray.Manufacturer.Name));
        // A size that no used tray has gives an empty sequence rather than an error.
        Assert.Empty(db.GetRawCableTraysBySizes(100, 80));
    }

    [Fact]
    public void Fitting_catalogue_lists_every_family_with_its_group_and_series()
    {
        // GetCatalog returns one record per fitting family, carrying its group name and series
        // key.
        var catalogue = new FittingService().GetCatalog();

        // The expected sequence is ordered by group name and then family name, so the test also
        // pins that order, not only the membership.
        Assert.Equal(
            [
                "Поворот|esca|SYNONIX_Листовой_Поворот_90",
                "Соединитель|lesta|SYNONIX_Лестничный_Соединитель",
                "Соединитель|esca|SYNONIX_Листовой_Соединитель",
                "Соединитель|nesta|SYNONIX_Проволочный_Соединитель",
            ],
            catalogue.Select(record => $"{record.GroupName}|{record.SeriesKey}|{record.Name}"));
    }

    [Fact]
    public void Fittings_for_tray_articles_are_those_that_fit_every_tray()
    {
        var fittings = new FittingService();

        // A single article gives every family listed as compatible with that tray.
        Assert.Equal(
            ["SYNONIX_Листовой_Поворот_90", "SYNONIX_Листовой_Соединитель"],
            fittings.GetCompatibleFamilyNamesForTrayArticle("ESCA-100x50-P-HDZ"));
        // The second article has surrounding spaces and lower case, so articles are trimmed and
        // matched without regard to case. The result is the intersection over all articles: only
        // the connector fits both trays.
        Assert.Equal(
            ["SYNONIX_Листовой_Соединитель"],
            fittings.GetCompatibleFamilyNamesForTrayArticles(["ESCA-100x50-P-HDZ", " esca-200x50-ral "]));
        // These two series share no fitting family, so the intersection is empty.
        Assert.Empty(fittings.GetCompatibleFamilyNamesForTrayArticles(["ESCA-100x50-P-HDZ", "LESTA-200x80-HDZ"]));
        // An unknown article yields an empty list rather than an exception.
        Assert.Empty(fittings.GetCompatibleFamilyNamesForTrayArticle("нет-такого"));
    }

    [Fact]
    public void Fittings_for_mark_and_coating_pairs_follow_the_mark_column()
    {
        var fittings = new FittingService();

        // Names as tray parameters may hold them are normalised to the catalogue's mark and coating.
        Assert.Equal(
            ["SYNONIX_Лестничный_Соединитель"],
            fittings.GetCompatibleFamilyNamesForMarkCoatingPairs([("Лестничный", "горячее цинкование")]));
        // Mark 4 reads the nesta column, whose non-specifiable type fits any coating.
        Assert.Equal(
            ["SYNONIX_Проволочный_Соединитель"],
            fittings.GetCompatibleFamilyNamesForMarkCoatingPairs([("INOX", "RAL")]));
        // A pair with an unknown mark is skipped; a known pair that nothing fits empties the result.
        Assert.Equal(
            ["SYNONIX_Лестничный_Соединитель"],
            fittings.GetCompatibleFamilyNamesForMarkCoatingPairs([("LESTA", "HDZ"), ("XYZ", "HDZ")]));
        // Unlike the unknown mark above, both of these pairs resolve, and no family fits both of
        // them, so nothing is left.
        Assert.Empty(fittings.GetCompatibleFamilyNamesForMarkCoatingPairs([("LESTA", "HDZ"), ("ESCA", "EZ")]));
    }

    [Fact]
    public void Type_names_for_a_family_are_its_matrix_types_that_fit_the_tray()
    {
        var fittings = new FittingService();

        // The family is found under its host spelling too (underscores shown as spaces).
        Assert.Equal(["ESCA_RAL"], fittings.GetCompatibleTypeNamesForFamily("SYNONIX Листовой Соединитель", [("ESCA", "RAL")]));
        // The wire family's only type is the non-specifiable one, and it is returned for the EZ
        // coating.
        Assert.Equal(["Неспецифицируемый"], fittings.GetCompatibleTypeNamesForFamily("SYNONIX_Проволочный_Соединитель", [("NESTA", "EZ")]));
        // The turn family has no matrix type that fits ESCA with RAL, so the list is empty even
        // though the family exists.
        Assert.Empty(fittings.GetCompatibleTypeNamesForFamily("SYNONIX_Листовой_Поворот_90", [("ESCA", "RAL")]));
    }

    [Fact]
    public void Mount_types_of_a_location_are_the_families_of_that_location()
    {
        var mounts = new MountService();

        // Each location maps to a single family. Floor and Vertical both map to the same
        // vertical-wall family.
        Assert.Equal(["SYNONIX_Потолок_ATR-RF-01"], mounts.GetMountTypes(MountLocation.Ceiling).Select(mount => mount.Name));
        Assert.Equal(["SYNONIX_Стена_ATR-WL-06"], mounts.GetMountTypes(MountLocation.Wall).Select(mount => mount.Name));
        Assert.Equal(["SYNONIX_СтенаВертикально_ATR-WL-07"], mounts.GetMountTypes(MountLocation.Floor).Select(mount => mount.Name));
        Assert.Equal(["SYNONIX_СтенаВертикально_ATR-WL-07"], mounts.GetMountTypes(MountLocation.Vertical).Select(mount => mount.Name));
    }

    [Fact]
    public void Mounts_for_tray_articles_are_those_that_fit_every_tray()
    {
        var mounts = new MountService();

        // With one article, both mounts that fit it are listed.
        Assert.Equal(
            ["SYNONIX_Потолок_ATR-RF-01", "SYNONIX_СтенаВертикально_ATR-WL-07"],
            mounts.GetCompatibleFamilyNamesForTrayArticle("NESTA-100x50-EZ"));
        // Adding ESCA-200x50-RAL narrows the result to the ceiling mount, the only one that fits
        // both trays.
        Assert.Equal(
            ["SYNONIX_Потолок_ATR-RF-01"],
            mounts.GetCompatibleFamilyNamesForTrayArticles(["ESCA-200x50-RAL", "NESTA-100x50-EZ"]));
    }

    [Fact]
    public void Mounts_for_mark_and_coating_pairs_take_short_names_only()
    {
        var mounts = new MountService();

        // Short mark and coating names resolve directly.
        Assert.Equal(
            ["SYNONIX_Потолок_ATR-RF-01", "SYNONIX_Стена_ATR-WL-06"],
            mounts.GetCompatibleFamilyNamesForMarkCoatingPairs([("ESCA", "RAL")]));
        // A long coating name resolves to no coating, so that pair is skipped.
        Assert.Equal(
            ["SYNONIX_Потолок_ATR-RF-01", "SYNONIX_Стена_ATR-WL-06"],
            mounts.GetCompatibleFamilyNamesForMarkCoatingPairs([("ESCA", "RAL"), ("ESCA", "горячее цинкование")]));
        // Mark 4 reads no mount column.
        Assert.Empty(mounts.GetCompatibleFamilyNamesForMarkCoatingPairs([("INOX", "HDZ")]));
    }
}
