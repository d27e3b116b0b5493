/*
 * Defines the cable tray add-in's ribbon as one tab with three panels. The first is a two-button
 * help panel. The second is the main cable tray panel, whose caption carries the assembly's
 * display version. The third is a one-button auxiliary panel for copying parameter values. The
 * main panel holds nineteen buttons, split by six separators into seven groups: tray creation and
 * editing, caps, partitions, splitting, joining, fittings and placement, mounts, the mount project
 * and folder, and schedules. GetDefinition reads the version, then nests the Tab, Panel, Button
 * and Separator calls into one module definition.
 */
using System.Reflection;

using BrivoVex.Commands;
using BrivoVex.Commands.Minor;
using BrivoVex.Commands.Mount;
using BrivoVex.Features.TrayElementPlacement.Commands;
using EvleTra.Ribbon;

namespace BrivoVex.Ribbon;

/// <summary>
/// Describes the SYNONIX tab and its panels and buttons as data built with RibbonDsl. This type
/// creates no ribbon controls itself.
/// </summary>
public sealed class CableTraysRibbonModule : IRibbonModule
{
    /// <summary>
    /// Resolved once when the type is initialised and shared by every call to GetDefinition. The
    /// same Assembly goes to the version lookup and is the last argument of each of the twenty-two
    /// buttons. So every button is tied to the assembly that declares this module, whatever
    /// assembly calls GetDefinition.
    /// </summary>
    private static readonly Assembly ModuleAssembly = typeof( CableTraysRibbonModule ).Assembly;

    /// <summary>
    /// Builds a fresh definition on each call and keeps no state, so the version is read again
    /// every time. Every button passes the same tooltip image. Only the help button and the create
    /// button name a video, and only the create button passes a longer text. A new button needs an
    /// identifier not used by any other button. It must also be placed before or after the right
    /// Separator so that it joins the intended group.
    /// </summary>
    public RibbonModuleDefinition GetDefinition()
    {
        // The version comes from the module assembly through RibbonVersionFormatter and follows a
        // literal v in the main panel caption. So that panel title changes with each build, while
        // the tab name, the other panel names and all button identifiers stay fixed. Because no
        // identifier contains the version, anything keyed on identifiers is unaffected by a
        // version change.
        var version = RibbonVersionFormatter.GetDisplayVersion( ModuleAssembly );

        // The order of panels, separators and buttons below is the order of the arguments. Each
        // Button call takes a dotted identifier, a caption, a command type, a short text, an
        // optional longer text (null for most buttons), a tooltip image, an optional video, a null
        // slot, an icon file name and the assembly. Every identifier here is distinct and starts
        // with "synonix.cabletrays.". A "\n" inside a caption splits it over two lines on the
        // ribbon button. Icon and image names must match resource files shipped with the add-in.
        return RibbonDsl.Module(
            RibbonDsl.Tab(
                "SYNONIX",
                RibbonDsl.Panel(
                    "SYNONIX",
                    RibbonDsl.Button( "synonix.cabletrays.guide", "Справка", typeof( ShowGuideCommand ), "Ссылка на сайт", null, "tooltip_no_320x320.png", "cat.mp4", null, "btn_question_32x32.ico", ModuleAssembly ),
                    RibbonDsl.Button( "synonix.cabletrays.feedback", "Обратная \nсвязь", typeof( FeedBackCommand ), "Открывает форму обратной связи по работе с плагином. Через нее можно отправить вопрос, предложение по улучшению или описание проблемы, возникшей при использовании SYNONIX HUB.", null, "tooltip_no_320x320.png", null, null, "btn_feedback_32x32.png", ModuleAssembly )
                ),
                RibbonDsl.Panel(
                    $"Кабельные лотки v{version}",
                    RibbonDsl.Button( "synonix.cabletrays.create", "Создать\nлоток", typeof( CreateCableTrayCommand ), "Создать кабельный лоток по заданным параметрам.", "Открывает окно создания кабельного лотка SYNONIX по заданным параметрам. Позволяет выбрать изделие, типоразмер и характеристики перед размещением лотка в модели.", "tooltip_no_320x320.png", "cat.mp4", null, "btn_create_ct_32x32.png", ModuleAssembly ),
                    RibbonDsl.Button( "synonix.cabletrays.define", "Определить\nпараметры", typeof( DefineCableTrayParamsCommand ), "Заполняет или переопределяет параметры продукции SYNONIX GROUP для выбранных кабельных лотков. Используйте команду, чтобы элементы корректно участвовали в спецификациях и дальнейших операциях плагина.", null, "tooltip_no_320x320.png", null, null, "btn_define_32x32.png", ModuleAssembly ),
                    RibbonDsl.Button( "synonix.cabletrays.similar", "Подобный\nлоток", typeof( CreateSimilarCableTrayCommand ), "Создает кабельный лоток на основе параметров уже выбранного элемента. Удобно для быстрого продолжения трассы или повторного использования типоразмера без ручного подбора.", null, "tooltip_no_320x320.png", null, null, "btn_similar_32x32.png", ModuleAssembly ),
                    RibbonDsl.Button( "synonix.cabletrays.copy-offset", "Копирование\nсо смещением", typeof( CopyOffsetCommand ), "Копирует выбранную трассу кабельных лотков с заданным смещением. Команда помогает быстро создавать параллельные трассы и автоматически учитывать вертикальные участки.", null, "tooltip_no_320x320.png", null, null, "btn_copy_32x32.png", ModuleAssembly ),
                    RibbonDsl.Separator(),
                    RibbonDsl.Button( "synonix.cabletrays.cap.create", "Создать\nкрышку", typeof( CreateSpecialCapCommand ), "Добавляет крышку к выбранному кабельному лотку. Команда подбирает подходящий типоразмер крышки по параметрам лотка и размещает его в модели.", null, "tooltip_no_320x320.png", null, null, "btn_setCap_ct_32x32.png", ModuleAssembly ),
                    RibbonDsl.Button( "synonix.cabletrays.cap.delete", "Удалить\nкрышку", typeof( DeleteCapCommand ), "Удаляет крышку с выбранного кабельного лотка или участка трассы. Используйте, если нужно быстро очистить модель от ранее добавленных крышек.", null, "tooltip_no_320x320.png", null, null, "btn_deleteCap_ct_32x32.png", ModuleAssembly ),
                    RibbonDsl.Separator(),
                    RibbonDsl.Button( "synonix.cabletrays.partition.create", "Создать\nперегородку", typeof( CreatePartitionCommand ), "Добавляет перегородку для выбранного кабельного лотка. Команда помогает оформить трассу с разделением внутреннего пространства лотка.", null, "tooltip_no_320x320.png", null, null, "btn_setPart_ct_32x32.png", ModuleAssembly ),
                    RibbonDsl.Button( "synonix.cabletrays.partition.delete", "Удалить\nперегородку", typeof( DeletePartitionCommand ), "Удаляет перегородку с выбранного кабельного лотка или участка трассы. Полезно при изменении компоновки трассы или корректировке состава изделий.", null, "tooltip_no_320x320.png", null, null, "btn_deletePart_ct_32x32.png", ModuleAssembly ),
                    RibbonDsl.Separator(),
                    RibbonDsl.Button( "synonix.cabletrays.divide", "Разделить\nлотки", typeof( DivideCableTraysCommand ), "Разделяет выбранные кабельные лотки на отдельные нормативные участки. Используйте команду при необходимости разбить трассу для дальнейшей детализации, корректировки или специфицирования.", null, "tooltip_no_320x320.png", null, null, "btn_split_ct_32x32.png", ModuleAssembly ),
                    RibbonDsl.Button( "synonix.cabletrays.join", "Объединить\nлотки", typeof( JoinCableTraysCommand ), "Объединяет совместимые участки кабельных лотков в одну трассу. Необходимо использовать после внесения корректировок в разделенные участки трассы для корректного специфицирования.", null, "tooltip_no_320x320.png", null, null, "btn_join_ct_32x32.png", ModuleAssembly ),
                    RibbonDsl.Button( "synonix.cabletrays.fittings", "Добавить\nфиттинги", typeof( AddFittingsCommand ), "Открывает окно загрузки фиттингов SYNONIX в текущий проект Revit. Позволяет выбрать нужные элементы каталога и добавить их в проект для дальнейшего размещения.", null, "tooltip_no_320x320.png", null, null, "btn_add_fitting_32x32.png", ModuleAssembly ),
                    RibbonDsl.Button( "synonix.cabletrays.element.place", "Установить\nэлемент", typeof( PlaceTrayElementCommand ), "Позволяет выбрать фиттинг или крепление и установить его на кабельный лоток. Команда учитывает выбранный элемент трассы и помогает разместить совместимое изделие в нужной точке.", null, "tooltip_no_320x320.png", null, null, "btn_create_fitting_32x32.png", ModuleAssembly ),
                    RibbonDsl.Separator(),
                    RibbonDsl.Button( "synonix.cabletrays.mount.delete", "Удаление\nкреплений", typeof( DeleteMountCommand ), "Удаляет крепления, связанные с выбранными кабельными лотками или участками трассы. Используйте команду для очистки модели перед изменением схемы монтажа.", null, "tooltip_no_320x320.png", null, null, "btn_delMount_32x32.png", ModuleAssembly ),
                    RibbonDsl.Button( "synonix.cabletrays.mount.repeat", "Повторить\nкрепление", typeof( RepeatLastMountCommand ), "Повторяет последнее использованное крепление с ранее выбранными параметрами. Удобно для быстрого размещения однотипных креплений без повторной настройки.", null, "tooltip_no_320x320.png", null, null, "btn_similar_mount_32x32.png", ModuleAssembly ),
                    RibbonDsl.Button( "synonix.cabletrays.mount.create", "Создать \nкрепление", typeof( CreateMountCommand ), "Открывает окно создания креплений для выбранных кабельных лотков. Позволяет подобрать тип крепления, параметры установки и разместить монтажные элементы в модели.", null, "tooltip_no_320x320.png", null, null, "btn_create_mount_32x32.png", ModuleAssembly ),
                    RibbonDsl.Separator(),
                    RibbonDsl.Button( "synonix.cabletrays.mount.project", "Проект \nкреплений", typeof( OpenRvtMountCommand ), "Открывает проект Revit с семействами SYNONIX. Полезно, если нужно посмотреть исходные семейства, типоразмеры или подготовить элементы для загрузки.", null, "tooltip_no_320x320.png", null, null, "btn_openprj_32x32.png", ModuleAssembly ),
                    RibbonDsl.Button( "synonix.cabletrays.mount.folder", "Папка \nкреплений", typeof( OpenFolderMountCommand ), "Открывает папку с файлами монтажных систем и проектами креплений. Используйте для прямого доступа к библиотеке семейств и сопутствующим материалам.", null, "tooltip_no_320x320.png", null, null, "btn_openfolder_32x32.png", ModuleAssembly ),
                    RibbonDsl.Separator(),
                    RibbonDsl.Button( "synonix.cabletrays.schedule.load", "Загрузка\nспецификаций", typeof(LoadRevitSchedules), "Загружает в текущий проект Revit подготовленные спецификации SYNONIX. Команда помогает быстро добавить нужные виды спецификаций без ручной настройки.", null, "tooltip_no_320x320.png", null, null, "btn_download_spec_32x32.png", ModuleAssembly ),
                    RibbonDsl.Button( "synonix.cabletrays.schedule.export", "Экспорт \nспецификаций", typeof( ScheduleExportCommand ), "Экспортирует одну или несколько выбранных спецификаций в файл .xlsx, размещая каждую спецификацию на отдельном листе. Для одной спецификации также доступен формат .csv.", null, "tooltip_no_320x320.png", null, null, "btn_export_spec_32x32.png", ModuleAssembly )
                ),
                RibbonDsl.Panel(
                    "Вспомогательные",
                    RibbonDsl.Button( "synonix.cabletrays.transfer-values", "Копирование \nзначений", typeof( TransferValueCommand ), "Копирует значения из одного параметра Revit в другой. Команда полезна для массового переноса данных между параметрами без ручного редактирования каждого элемента.", null, "tooltip_no_320x320.png", null, null, "btn_copy_parameter_32x32.png", ModuleAssembly )
                )
            )
        );
    }
}
