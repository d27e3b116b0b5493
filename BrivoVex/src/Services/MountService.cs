/*
 * Resolves mount data for the four mount locations through one DalServices instance, which the
 * constructor creates and every DAL lookup here shares. Compatible family names for tray articles
 * or mark/coating pairs are found in three steps: inputs are normalized, each item is resolved to
 * a set of family IDs, and CompatibilityIntersectionHelper.IntersectIds combines those sets, which
 * GetFamilyNamesByIds turns into sorted names. Form settings are kept in per-location JSON files.
 * LoadSettings and SaveSettings copy between each typed settings class and the single
 * UnifiedMountSettingsDTO. The two MapBase overloads handle the shared fields in each direction.
 */
using BrivoVex.DAL;
using BrivoVex.DTO;
using BrivoVex.Models;
using BrivoVex.Settings;
using EvleTra.SettingsManagement;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.Services
{
    /// <summary>
    /// Сервис для работы с креплениями: типы по локации, JSON-настройки форм, загрузка/сохранение.
    /// </summary>
    public class MountService
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so all queries of one MountService
        /// go through the same DAL object.
        /// </summary>
        private readonly DalServices _dalServices;

        public MountService()
        {
            _dalServices = new DalServices();
        }

        public IEnumerable<BimDefinedElement> GetMountTypes(MountLocation location)
        {
            // The enum value is cast to int and used as the location ID. A null result becomes an
            // empty sequence, and only the family Name is kept; the other two constructor
            // arguments are empty strings.
            return (_dalServices.mountingFamilyDAL.GetByLocationId((int)location) ?? Enumerable.Empty<MountingFamilyDTO>())
                .Select(dto => new BimDefinedElement(string.Empty, dto.Name, string.Empty))
                .ToList();
        }

        public List<string> GetCompatibleFamilyNamesForTrayArticle(string trayArticle)
        {
            // Wraps one article in an array; a null or blank article is removed by the filter
            // below, so the result is then an empty list.
            return GetCompatibleFamilyNamesForTrayArticles(new[] { trayArticle });
        }

        public List<string> GetCompatibleFamilyNamesForTrayArticles(IEnumerable<string> trayArticles)
        {
            if (trayArticles == null)
                return new List<string>();

            // Drops blank entries, trims, and removes duplicates ignoring case, keeping the first
            // spelling: [" AB1 ", "ab1", ""] becomes ["AB1"], so each article hits the DAL once.
            var normalizedArticles = trayArticles
                .Where(article => !string.IsNullOrWhiteSpace(article))
                .Select(article => article.Trim())
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Nothing usable remains, so the method returns early without touching the DAL.
            if (normalizedArticles.Count == 0)
                return new List<string>();

            // Each article is resolved to its family IDs by ResolveCompatibleFamilyIdsByArticle,
            // and the helper combines the per-article results; this call passes false, while the
            // mark/coating path passes true.
            var intersection = CompatibilityIntersectionHelper.IntersectIds(
                normalizedArticles,
                ResolveCompatibleFamilyIdsByArticle,
                false);

            return GetFamilyNamesByIds(intersection);
        }

        public List<string> GetCompatibleFamilyNamesForMarkCoatingPairs(IEnumerable<(string MarkName, string CoatingName)> markCoatingPairs)
        {
            if (markCoatingPairs == null)
                return new List<string>();

            // Pairs with a blank half are dropped and both halves are trimmed. Duplicates are
            // grouped on "mark|coating" ignoring case, keeping the first: ("Lesta ", "SZ") and
            // ("LESTA", "sz") collapse to ("Lesta", "SZ").
            var normalizedPairs = markCoatingPairs
                .Where(pair => !string.IsNullOrWhiteSpace(pair.MarkName) && !string.IsNullOrWhiteSpace(pair.CoatingName))
                .Select(pair => (MarkName: pair.MarkName.Trim(), CoatingName: pair.CoatingName.Trim()))
                .GroupBy(pair => $"{pair.MarkName}|{pair.CoatingName}", System.StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            if (normalizedPairs.Count == 0)
                return new List<string>();

            // Both lookup tables are read once and materialized, so resolving each pair scans
            // memory instead of calling GetAll again.
            var markTypes = _dalServices.markTypeDAL.GetAll().ToList();
            var coatingTypes = _dalServices.coatingTypeDAL.GetAll().ToList();

            var intersection = CompatibilityIntersectionHelper.IntersectIds(
                normalizedPairs,
                pair => ResolveCompatibleFamilyIdsByMarkCoatingPair(pair, markTypes, coatingTypes),
                true);

            return GetFamilyNamesByIds(intersection);
        }

        /// <summary>
        /// Reads every cable tray on each call and keeps those whose trimmed article equals the
        /// request, ignoring case. It then unions the compatible families of each matching tray's
        /// mark and coating IDs, and the HashSet removes IDs found through several trays. Blank
        /// input or no match gives an empty list.
        /// </summary>
        private List<int> ResolveCompatibleFamilyIdsByArticle(string trayArticle)
        {
            if (string.IsNullOrWhiteSpace(trayArticle))
                return new List<int>();

            return _dalServices.cableTrayDAL.GetAll()
                .Where(cableTray => !string.IsNullOrWhiteSpace(cableTray.Article)
                    && string.Equals(cableTray.Article.Trim(), trayArticle.Trim(), System.StringComparison.OrdinalIgnoreCase))
                .SelectMany(cableTray => _dalServices.mountingFamilyDAL.GetCompatibleFamilies(cableTray.MarkId, cableTray.CoatingTypeId))
                .Select(family => family.Id)
                .ToHashSet()
                .ToList();
        }

        private IEnumerable<int> ResolveCompatibleFamilyIdsByMarkCoatingPair(
            (string MarkName, string CoatingName) pair,
            IEnumerable<MarkTypeDTO> markTypes,
            IEnumerable<CoatingTypeDTO> coatingTypes)
        {
            // The mark is matched on Name and the coating on ShortName, ignoring case; only the
            // pair side was trimmed, so stored names with stray spaces do not match.
            var selectedMark = markTypes.FirstOrDefault(mark => string.Equals(mark.Name, pair.MarkName, System.StringComparison.OrdinalIgnoreCase));
            var selectedCoating = coatingTypes.FirstOrDefault(coating => string.Equals(coating.ShortName, pair.CoatingName, System.StringComparison.OrdinalIgnoreCase));

            // An unknown mark or coating yields null rather than an empty list, and that null is
            // what the helper receives for this pair.
            if (selectedMark == null || selectedCoating == null)
                return null;

            return _dalServices.mountingFamilyDAL.GetCompatibleFamilies(selectedMark.Id, selectedCoating.Id)
                .Select(family => family.Id)
                .ToList();
        }

        private List<string> GetFamilyNamesByIds(IEnumerable<int> familyIds)
        {
            // A null ID sequence is treated as empty, and duplicates are dropped before the check.
            var ids = familyIds?.ToHashSet() ?? new HashSet<int>();

            if (ids.Count == 0)
                return new List<string>();

            // Loads all families and keeps those with a requested ID. Blank names are dropped, and
            // names that repeat across IDs are collapsed ignoring case in the current culture,
            // then sorted the same way.
            return _dalServices.mountingFamilyDAL.GetAll()
                .Where(family => ids.Contains(family.Id))
                .Select(family => family.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(System.StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(name => name, System.StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Загружает настройки формы и возвращает единый DTO.
        /// Поля базового класса (TypeOfMount, Level, Step, Note) читаются из файла настроек формы.
        /// </summary>
        public UnifiedMountSettingsDTO LoadSettings(MountLocation location)
        {
            // The name chooses which JSON settings file the manager reads.
            string name = GetSettingsName(location);
            var dto = new UnifiedMountSettingsDTO();

            // Each case deserializes its own settings type, reads Dataset, copies the shared
            // fields via MapBase and then the location's own fields. Fields a location lacks keep
            // DTO defaults, and a value outside the four cases returns a DTO with only defaults.
            switch (location)
            {
                case MountLocation.Ceiling:
                    var ceilingSerializer = new JsonSettingsManager<CeilingMountFormSettings>(name);
                    ceilingSerializer.Deserialize();
                    var ceilingSettings = ceilingSerializer.Dataset;
                    MapBase(ceilingSettings, dto);
                    // Ceiling is the only location that carries a level-set selection and an
                    // offset from level.
                    dto.LevelSetMountSelected = ceilingSettings.LevelSetMountSelected;
                    dto.IsLeftMountSet = ceilingSettings.IsLeftMountSet;
                    dto.OffsetFromLevel = ceilingSettings.OffsetFromLevel;
                    break;

                case MountLocation.Wall:
                    var wallSerializer = new JsonSettingsManager<WallMountFormSettings>(name);
                    wallSerializer.Deserialize();
                    var wallSettings = wallSerializer.Dataset;
                    MapBase(wallSettings, dto);
                    dto.IsLeftMountSet = wallSettings.IsLeftMountSet;
                    break;

                case MountLocation.Floor:
                    var floorSerializer = new JsonSettingsManager<FloorMountFormSettings>(name);
                    floorSerializer.Deserialize();
                    var floorSettings = floorSerializer.Dataset;
                    MapBase(floorSettings, dto);
                    dto.IsLeftMountSet = floorSettings.IsLeftMountSet;
                    break;

                case MountLocation.Vertical:
                    var verticalSerializer = new JsonSettingsManager<VerticalMountFormSettings>(name);
                    verticalSerializer.Deserialize();
                    var verticalSettings = verticalSerializer.Dataset;
                    MapBase(verticalSettings, dto);
                    // Vertical stores IsFrontMountSet instead of IsLeftMountSet, so IsLeftMountSet
                    // stays at its default true here.
                    dto.IsFrontMountSet = verticalSettings.IsFrontMountSet;
                    break;
            }

            return dto;
        }

        /// <summary>
        /// Сохраняет настройки формы из единого DTO.
        /// Поля базового класса сохраняются вместе с остальными полями формы.
        /// </summary>
        public void SaveSettings(MountLocation location, UnifiedMountSettingsDTO dto)
        {
            // Uses the same name as LoadSettings, so a save followed by a load reads back the same
            // file.
            string name = GetSettingsName(location);

            // A value outside the four cases matches nothing, and nothing is written.
            switch (location)
            {
                case MountLocation.Ceiling:
                    // A fresh settings object is built from the DTO instead of loading the
                    // existing file, so only fields mapped here end up in the saved JSON.
                    var ceilingSettings = new CeilingMountFormSettings();
                    MapBase(dto, ceilingSettings);
                    // A null level from the DTO is stored as a new empty level element instead of
                    // null.
                    ceilingSettings.LevelSetMountSelected = dto.LevelSetMountSelected ?? new BimDefinedLevelElement();
                    ceilingSettings.IsLeftMountSet = dto.IsLeftMountSet;
                    ceilingSettings.OffsetFromLevel = dto.OffsetFromLevel;
                    // The settings object is passed to the manager's constructor before Serialize
                    // writes it under the location's name.
                    new JsonSettingsManager<CeilingMountFormSettings>(name, ceilingSettings).Serialize();
                    break;

                case MountLocation.Wall:
                    var wallSettings = new WallMountFormSettings();
                    MapBase(dto, wallSettings);
                    wallSettings.IsLeftMountSet = dto.IsLeftMountSet;
                    new JsonSettingsManager<WallMountFormSettings>(name, wallSettings).Serialize();
                    break;

                case MountLocation.Floor:
                    var floorSettings = new FloorMountFormSettings();
                    MapBase(dto, floorSettings);
                    floorSettings.IsLeftMountSet = dto.IsLeftMountSet;
                    new JsonSettingsManager<FloorMountFormSettings>(name, floorSettings).Serialize();
                    break;

                case MountLocation.Vertical:
                    var verticalSettings = new VerticalMountFormSettings();
                    MapBase(dto, verticalSettings);
                    verticalSettings.IsFrontMountSet = dto.IsFrontMountSet;
                    new JsonSettingsManager<VerticalMountFormSettings>(name, verticalSettings).Serialize();
                    break;
            }
        }

        /// <summary>
        /// Load direction: the four shared fields are copied as they are, nulls included.
        /// </summary>
        private void MapBase(MountFormSettingsBase source, UnifiedMountSettingsDTO target)
        {
            target.TypeOfMountSelected = source.TypeOfMountSelected;
            target.LevelOfHostModelSelected = source.LevelOfHostModelSelected;
            target.StepOfMount = source.StepOfMount;
            target.NoteForMount = source.NoteForMount;
        }

        /// <summary>
        /// Save direction: a null mount type or level becomes a new empty instance, while the step
        /// and note strings are copied even when null.
        /// </summary>
        private void MapBase(UnifiedMountSettingsDTO source, MountFormSettingsBase target)
        {
            target.TypeOfMountSelected = source.TypeOfMountSelected ?? new BimDefinedElement();
            target.LevelOfHostModelSelected = source.LevelOfHostModelSelected ?? new BimDefinedLevelElement();
            target.StepOfMount = source.StepOfMount;
            target.NoteForMount = source.NoteForMount;
        }

        private string GetSettingsName(MountLocation location)
        {
            // Each location maps to a fixed settings name; any other value gets "UnknownMountVM".
            return location switch
            {
                MountLocation.Ceiling => "CeilingMountVM",
                MountLocation.Wall => "WallMountVM",
                MountLocation.Floor => "FloorMountVM",
                MountLocation.Vertical => "VerticalMountVM",
                _ => "UnknownMountVM",
            };
        }
    }

    /// <summary>
    /// Объединённый DTO настроек крепления — содержит поля всех видов креплений.
    /// </summary>
    public class UnifiedMountSettingsDTO
    {
        // === Поля базового класса (общие) ===
        public BimDefinedElement TypeOfMountSelected { get; set; }
        public BimDefinedLevelElement LevelOfHostModelSelected { get; set; }
        public string StepOfMount { get; set; }
        public string NoteForMount { get; set; }

        // === Поля отдельных видов креплений ===
        public BimDefinedLevelElement LevelSetMountSelected { get; set; }
        /// <summary>
        /// Defaults to true, so it reads true after loading a location that does not set it.
        /// </summary>
        public bool IsLeftMountSet { get; set; } = true;
        public string OffsetFromLevel { get; set; }

        /// <summary>
        /// Neither LoadSettings nor SaveSettings reads or writes this property.
        /// </summary>
        public string SelectedTrayType { get; set; }
        public bool IsFrontMountSet { get; set; } = true;
    }
}
