/*
 * Converts a unified mount form's view model into a MountOnRvtModel stored in MapResult, copying
 * the common fields first and then the fields that depend on which mount kind is flagged.
 */
using BrivoVex.Models;
using BrivoVex.ViewModels;

using System.Globalization;

namespace BrivoVex.Infrastructure
{
    internal class UnifiedMountsMapVM : IUserSelectMapper
    {
        public object MapResult { get; set; }

        void IUserSelectMapper.DoMap(object obj)
        {
            // A direct cast, so an object of any other type throws rather than being skipped.
            var vm = (UnifiedMountVM)obj;

            // Step must parse: a comma is read as the decimal point, so "0,5" gives 0.5, and
            // unparsable text throws.
            var res = new MountOnRvtModel
            {
                FamilyUniqueId = vm.TypeOfMountSelected.UniqueId,
                TrayLevelUniqueId = vm.LevelOfHostModelSelected.UniqueId,
                Step = double.Parse(vm.StepOfMount.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture),
                Note = vm.NoteForMount ?? string.Empty,

                // --- Критично: прокидываем метаданные ---
                TrayArticleFilter = vm.SelectedTrayType,           // Выбранная ширина лотка или null для авто
                ForceManualSelection = vm.ForceManualSelection
            };

            // Специфичные свойства
            if (vm.IsCeiling)
            {
                // Flags are tested ceiling, wall, floor, vertical and the first true one wins;
                // only ceilings take a separate mount level, the others reuse the host level.
                res.LevelOfSetMountUniqueId = vm.LevelSetMountSelected.UniqueId;
                res.IsLeft = vm.IsLeftMountSet;
                // An empty or unparsable offset leaves OffsetFromLevel unassigned here.
                if (!string.IsNullOrWhiteSpace(vm.OffsetFromLevel) &&
                    double.TryParse(vm.OffsetFromLevel.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double offset))
                {
                    res.OffsetFromLevel = offset;
                }
            }
            else if (vm.IsWall)
            {
                res.LevelOfSetMountUniqueId = vm.LevelOfHostModelSelected.UniqueId;
                res.IsLeft = vm.IsLeftMountSet;
            }
            else if (vm.IsFloor)
            {
                res.LevelOfSetMountUniqueId = vm.LevelOfHostModelSelected.UniqueId;
                res.IsLeft = vm.IsLeftMountSet;
            }
            else if (vm.IsVertical)
            {
                res.LevelOfSetMountUniqueId = vm.LevelOfHostModelSelected.UniqueId;
                res.IsFront = vm.IsFrontMountSet;
            }

            MapResult = res;
        }
    }
}
