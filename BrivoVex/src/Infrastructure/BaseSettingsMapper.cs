using BrivoVex.Models;
using BrivoVex.Settings;

using System.Globalization;
using System.Linq;

namespace BrivoVex.Infrastructure
{
    /// <summary>
    /// Общий маппер для всех настроек.
    /// T — конкретный тип настроек, наследник MountFormSettingsBase.
    /// </summary>
    internal abstract class BaseSettingsMapper<T> : IUserSelectMapper
        where T : MountFormSettingsBase
    {
        // Результат, который будет использоваться в Execute()
        public object MapResult { get; set; }

        /// <summary>
        /// Input that is not T is ignored, and MapResult keeps its previous value.
        /// </summary>
        public void DoMap(object obj)
        {
            // Проверка типа входных данных
            if (obj is not T source)
            {

                return;
            }
            // Собираем базовые поля
            var res = new MountOnRvtModel
            {
                FamilyUniqueId = source.TypeOfMountSelected.UniqueId,
                TrayLevelUniqueId = source.LevelOfHostModelSelected.UniqueId,
                LevelOfSetMountUniqueId = source.LevelOfHostModelSelected.UniqueId,

                // Инвариантный парсинг строки в double; запятая читается как десятичный разделитель
                Step = double.Parse(source.StepOfMount.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture),
                Note = source.NoteForMount ?? string.Empty,

                // Метаданные по умолчанию (переназначаются унифицированным маппером)
                TrayArticleFilter = null,
                ForceManualSelection = false
            };

            // Вызываем специализированный хук
            MapSpecifics(source, res);

            MapResult = res;
        }

        /// <summary>
        /// Абстрактный метод для размещения специфичных полей конкретного типа креплений.
        /// </summary>
        protected abstract void MapSpecifics(T source, MountOnRvtModel target);
    }


    /// <summary>
    /// Маппер для потолочных креплений.
    /// </summary>
    internal class CeilingMountsMapSettings : BaseSettingsMapper<CeilingMountFormSettings>
    {
        /// <summary>
        /// The offset is set only when it parses, with a comma read as the decimal point. Otherwise
        /// it keeps the default from MountOnRvtModel.
        /// </summary>
        protected override void MapSpecifics(CeilingMountFormSettings fs, MountOnRvtModel res)
        {
            // Переопределяем UniqueId уровня монтажа (для потолков он может отличаться от уровня трассы)
            res.LevelOfSetMountUniqueId = fs.LevelSetMountSelected.UniqueId;
            res.IsLeft = fs.IsLeftMountSet;

            if (!string.IsNullOrWhiteSpace(fs.OffsetFromLevel) &&
                double.TryParse(fs.OffsetFromLevel.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double offset))
            {
                res.OffsetFromLevel = offset;
            }
        }
    }

    /// <summary>
    /// Маппер для напольных креплений.
    /// </summary>
    internal class FloorMountsMapSettings : BaseSettingsMapper<FloorMountFormSettings>
    {
        protected override void MapSpecifics(FloorMountFormSettings fs, MountOnRvtModel res)
        {
            res.IsLeft = fs.IsLeftMountSet;
        }
    }

    /// <summary>
    /// Маппер для настенных креплений.
    /// </summary>
    internal class WallMountsMapSettings : BaseSettingsMapper<WallMountFormSettings>
    {
        protected override void MapSpecifics(WallMountFormSettings fs, MountOnRvtModel res)
        {
            res.IsLeft = fs.IsLeftMountSet;
        }
    }

    /// <summary>
    /// Маппер для вертикальных поворотов.
    /// </summary>
    internal class VerticalMapSettings : BaseSettingsMapper<VerticalMountFormSettings>
    {
        protected override void MapSpecifics(VerticalMountFormSettings fs, MountOnRvtModel res)
        {
            res.IsFront = fs.IsFrontMountSet;
        }
    }
}
