/*
 * Central store of fixed names and values: product database file name, support page URL, name
 * prefixes and dividers, and external project names. It also holds a default mount step, Russian
 * fragments for tray descriptions, coating short names, mount family names and prefixes, cap and
 * partition family names, and Revit parameter names. The const members are compile-time constants
 * usable in switch labels and attribute arguments. The static readonly fields and the coating
 * properties are read at run time and cannot be used there.
 */
namespace BrivoVex.Settings
{
    static class StaticAppSettings
    {
        static internal readonly string SYNONIX_DATABASE_NAME =  "SYNONIX_Products.db";
        static internal readonly string SYNONIX_SUPPORT_PAGE_URL = "https://cabletrays-support.example/";
        /// <summary>
        /// The mount family names below start with this prefix. The cap and partition family names
        /// start with !!!_, so a StartsWith test on this prefix does not match them.
        /// </summary>
        static internal readonly string SYNONIX_PREFICS = "SYNONIX_";
        /// <summary>
        /// Holds the same character as the string UNDERSCORE, but typed as char.
        /// </summary>
        static internal readonly char STANDART_DIVIDER = '_';
        static internal readonly char LENGTH_DIVIDER = 'L';
        /// <summary>
        /// Each of the three FN_MOUNTING_ family names contains this fragment, for example
        /// SYNONIX_Потолок_ATR-RF-01.
        /// </summary>
        static internal readonly string MOUNT_FAMILY_NAME_STR_PART = "_ATR-";

        static internal readonly string EXTERNAL_PROJECT_WITH_FAMILES = "synonix_mkns";
        static internal readonly string EXTERNAL_PROJECT_WITH_MOUNT = "mkns_SYNONIX.ATR2024v6";

        static internal readonly int STEP_OF_MOUNT = 1500;
        static internal readonly string UNDERSCORE =  "_";

        static internal readonly string REINFORCED_SHORT_NAME = "УС";

        static internal readonly string REINFORCED_LONG_NAME = "усиленный";

        static internal readonly string ANTICOR_LONG_NAME = "антикор";

        static internal readonly string LENGTH_SHORT_PREF = "L";

        static internal readonly string THICKNESS_SHORT_PREF = "t";

        static internal readonly string TRAY = "Лоток";

        static internal readonly string COLORED = "окрашенный";

        static internal readonly string PERF_NOT_ARE_VALID = "не задано";

        /// <summary>
        /// Get-only static properties that return a literal on each read; unlike const fields, they
        /// cannot serve as switch case labels.
        /// </summary>
        static internal class COATING_TYPES_SHORT_NM
        {
            static internal string HDZ { get { return "HDZ"; } }
            static internal string SZ { get { return "SZ"; } }
            static internal string RAL { get { return "RAL"; } }
            static internal string EZ { get { return "EZ"; } } //цинкование гальваническое
        }
        internal const string FN_MOUNTING_CEILING_28 = "SYNONIX_Потолок_ATR-RF-01";
        internal const string FN_MOUNTING_VERT_37 = "SYNONIX_СтенаВертикально_ATR-WL-07";
        internal const string FN_MOUNTING_WALL_34 = "SYNONIX_Стена_ATR-WL-06";
        /// <summary>
        /// Same text as SYNONIX_LEVEL_PARAM; both name one parameter only while they stay equal.
        /// </summary>
        internal const string MOUNTING_LEVEL_PARAM_NAME = "SYNONIX_Уровень";
        internal const string MOUNTING_LEVEL_UP_PARAM_NAME = "Высота до потолка";

        static internal readonly string FIELD_FOR_UPDATE = "is_favorite";

        static internal readonly string CABLE_TRAY_CAP_NAME = "!!!_SYNONIX_Универсальный_Крышка на лоток";
        /// <summary>
        /// The two sheet cap names differ only in their t1.0 and t1.2 suffix.
        /// </summary>
        static internal readonly string CABLE_TRAY_CAP_NAME_T10 = "!!!_SYNONIX_Листовой_Крышка на лоток_t1.0";
        static internal readonly string CABLE_TRAY_CAP_NAME_T12 = "!!!_SYNONIX_Листовой_Крышка на лоток_t1.2";

        static internal readonly string CABLE_TRAY_PARTITION_NAME = "!!!_SYNONIX_Универсальный_Перегородка на лоток";

        static internal readonly string CONN_FITTING_CONTROL_NAME = "соединитель";

        /// <summary>
        /// The floor and vertical prefixes are the same string, so a prefix test cannot tell them
        /// apart. The wall prefix does not match vertical names, because there the character after
        /// Стена is В, not an underscore.
        /// </summary>
        internal const string FLOOR_MOUNT_FAMILY_CONTROL_NAME = "SYNONIX_СтенаВертикально_";
        internal const string CEILING_MOUNT_FAMILY_CONTROL_NAME = "SYNONIX_Потолок_";
        internal const string VERTICAL_MOUNT_FAMILY_CONTROL_NAME = "SYNONIX_СтенаВертикально_";
        internal const string WALL_MOUNT_FAMILY_CONTROL_NAME = "SYNONIX_Стена_";
        internal const string COLUMN_MOUNT_FAMILY_CONTROL_NAME = "SYNONIX_Колонна_";

        static internal readonly string CABLE_TRAY_PARAM_CAP_NAME = "SYNONIX_Крышка";

        static internal readonly string CABLE_TRAY_PARAM_PARTITION_NAME = "SYNONIX_Перегородка";

        /// <summary>
        /// Same text as CABLE_TRAY_PARAM_COAT, so both refer to one parameter only while they stay
        /// equal.
        /// </summary>
        static internal readonly string CABLE_TRAY_COATING_TYPE = "SYNONIX_Покрытие лотка";
        static internal readonly string CABLE_TRAY_MARKS_TYPE = "SYNONIX_Марка";

        static internal readonly string CABLE_TRAY_PARAM_HEIGHT = "Высота лотка";
        static internal readonly string CABLE_TRAY_PARAM_WIDTH = "Ширина лотка";
        static internal readonly string CABLE_TRAY_PARAM_DEPTH = "SYNONIX_Толщина";
        static internal readonly string CABLE_TRAY_PARAM_LENGTH = "SYNONIX_Длина лотка";
        static internal readonly string CABLE_TRAY_PARAM_COAT = "SYNONIX_Покрытие лотка";

        static internal readonly string ADSK_NOTE_PARAM = "ADSK_Примечание";

        static internal readonly string MOUNTING_NOTE_PARAM_NAME = "SYNONIX_Примечание";
        static internal readonly string SYNONIX_ARTICLE_PARAM = "SYNONIX_Артикул";
        static internal readonly string SYNONIX_NAME_PARAM = "SYNONIX_Наименование";
        static internal readonly string SYNONIX_VENDOR_PARAM = "SYNONIX_Производитель";
        static internal readonly string SYNONIX_MASS_PARAM = "SYNONIX_Масса";
        static internal readonly string SYNONIX_LEVEL_PARAM = "SYNONIX_Уровень";
		static internal readonly string SYNONIX_ID_CableTray = "SYNONIX_ID_CableTray";
    }
}
