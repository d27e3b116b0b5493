/*
 * A dialog's view model that lists schedules from the model and lets the user tick which ones to
 * export. The user can preview one at a time, reorder the list and drop preview columns, then
 * write the ticked schedules to an XLSX or CSV file. Every tick change on an item goes through
 * OnScheduleItemPropertyChanged into RefreshSelectionState, which recomputes the counts, the
 * format choice and command availability. Preview tables are loaded lazily by EnsurePreviewLoaded
 * and cached on each item with a column order, and Export hands those same cached tables to the
 * model, so columns removed in the preview are absent from the file. Caught failures are shown as
 * notifications and recorded in HasErrors instead of propagating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoVex.Minor.Models;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using Microsoft.Win32;

namespace BrivoVex.Minor.ViewModels
{
    public partial class ScheduleExport_ViewModel : ObservableObject
    {
        private readonly ScheduleExport_Model _model;
        /// <summary>
        /// Set while SetAllSchedulesSelected changes every item, so each item's own change
        /// notification is ignored and a single refresh runs after the loop.
        /// </summary>
        private bool _isUpdatingSelection;

        [ObservableProperty]
        private ObservableCollection<ScheduleExportItem> scheduleItems = new();

        /// <summary>
        /// The schedule shown in the preview; it need not be ticked, in which case
        /// PreviewPositionText says so. Assigning it loads its preview through
        /// OnActiveScheduleItemChanged.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ActivePreviewName))]
        [NotifyPropertyChangedFor(nameof(PreviewPositionText))]
        private ScheduleExportItem? activeScheduleItem;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCsv))]
        private bool isXlsx = true;

        [ObservableProperty]
        private DataTable? previewTable;

        [ObservableProperty]
        private bool isLoading;

        public event EventHandler? CloseRequest;

        /// <summary>
        /// Set by every caught failure in this class and never reset here.
        /// </summary>
        public bool HasErrors { get; private set; }
        public bool ExportSucceeded { get; private set; }

        public int SelectedCount => ScheduleItems.Count(item => item.IsSelected);
        public string SelectedCountText => $"Выбрано: {SelectedCount}";

        public string ActivePreviewName => ActiveScheduleItem?.Name ?? "Спецификация не выбрана";
        /// <summary>
        /// A CSV file holds one table, so CSV is offered only while at most one schedule is ticked;
        /// zero ticked also qualifies.
        /// </summary>
        public bool CanUseCsv => SelectedCount <= 1;
        public bool CanExport => SelectedCount > 0 && !IsLoading;

        public string PreviewPositionText
        {
            get
            {
                var selectedItems = GetSelectedItems();
                if (selectedItems.Count == 0)
                    return "Нет выбранных спецификаций";

                // The position is counted among ticked items in the current list order: if the
                // active item is the second of three ticked, the text reads "2 из 3". An unticked
                // active item gives -1 and the "not selected" text.
                int position = ActiveScheduleItem == null
                    ? -1
                    : selectedItems.IndexOf(ActiveScheduleItem);

                return position < 0
                    ? $"Не выбрана для экспорта · всего {selectedItems.Count}"
                    : $"{position + 1} из {selectedItems.Count}";
            }
        }

        public bool IsCsv
        {
            get => !IsXlsx;
            set
            {
                // A request to switch to CSV while several schedules are ticked is ignored and
                // XLSX stays on; turning CSV off always sets XLSX.
                if (value && !CanUseCsv)
                    return;
                IsXlsx = !value;
            }
        }

        public ScheduleExport_ViewModel(ScheduleExport_Model model)
        {
            _model = model ?? throw new ArgumentNullException(nameof(model));
            // Schedules are read from the model during construction, so the model must be usable
            // at that point.
            LoadSchedules();
        }

        private void LoadSchedules()
        {
            try
            {
                IsLoading = true;

                // The second constructor argument is true only for the first schedule.
                List<ScheduleExportItem> items = _model.GetSchedules()
                    .Select((schedule, index) => new ScheduleExportItem(schedule, index == 0))
                    .ToList();

                // Subscribing to each item lets later tick changes refresh the counts and
                // commands.
                foreach (var item in items)
                    item.PropertyChanged += OnScheduleItemPropertyChanged;

                ScheduleItems = new ObservableCollection<ScheduleExportItem>(items);
                // Assigning the active item triggers OnActiveScheduleItemChanged, which loads the
                // first preview immediately; with no schedules it becomes null and the preview is
                // cleared.
                ActiveScheduleItem = ScheduleItems.FirstOrDefault();
                RefreshSelectionState();
            }
            catch (Exception ex)
            {
                HasErrors = true;
                NotificationManager.Show("Ошибка", "Не удалось загрузить спецификации:\n" + ex.Message, NotificationType.Error);
            }
            finally
            {
                IsLoading = false;
                // CanExport depends on IsLoading, but the IsLoading property raises no
                // notification for it, so it is raised here explicitly.
                OnPropertyChanged(nameof(CanExport));
            }
        }

        /// <summary>
        /// Keeps only names that exist in the item's preview table and drops duplicates. The order
        /// is stored only if it still covers every column. With columns A, B, C the input C, A, A,
        /// X reduces to C, A, which covers two of three and is ignored, while C, A, B is stored.
        /// </summary>
        public void SaveColumnOrder(ScheduleExportItem item, IEnumerable<string> columnOrder)
        {
            if (item?.PreviewTable == null || columnOrder == null)
                return;

            var normalizedOrder = columnOrder
                .Where(columnName => item.PreviewTable.Columns.Contains(columnName))
                .Distinct()
                .ToList();

            if (normalizedOrder.Count == item.PreviewTable.Columns.Count)
                item.ColumnOrder = normalizedOrder;
        }

        [RelayCommand]
        private void RemoveColumn(object? parameter)
        {
            if (ActiveScheduleItem?.PreviewTable == null)
                return;

            // The command parameter is turned into a column name through ToString.
            var columnName = parameter?.ToString();
            if (string.IsNullOrEmpty(columnName) || !ActiveScheduleItem.PreviewTable.Columns.Contains(columnName))
                return;

            try
            {
                // The column is removed from the cached table itself, so its data is also missing
                // from a later export. The name is removed from ColumnOrder as well, keeping the
                // count in step for SaveColumnOrder's full-coverage check.
                ActiveScheduleItem.PreviewTable.Columns.Remove(columnName);
                ActiveScheduleItem.ColumnOrder.RemoveAll(name => name == columnName);
            }
            catch (Exception ex)
            {
                HasErrors = true;
                NotificationManager.Show("Ошибка", "Не удалось удалить столбец:\n" + ex.Message, NotificationType.Error);
            }
        }

        [RelayCommand]
        private void SelectAllSchedules() => SetAllSchedulesSelected(true);

        [RelayCommand]
        private void ClearScheduleSelection() => SetAllSchedulesSelected(false);

        /// <summary>
        /// Preview navigation is enabled only when two or more schedules are ticked.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanNavigateSelectedSchedules))]
        private void ShowPreviousPreview() => NavigateSelectedPreview(-1);

        [RelayCommand(CanExecute = nameof(CanNavigateSelectedSchedules))]
        private void ShowNextPreview() => NavigateSelectedPreview(1);

        private bool CanNavigateSelectedSchedules() => SelectedCount > 1;

        [RelayCommand(CanExecute = nameof(CanMoveActiveScheduleUp))]
        private void MoveActiveScheduleUp()
        {
            int index = GetActiveScheduleIndex();
            if (index <= 0)
                return;

            // Moving reorders ScheduleItems itself, and GetSelectedItems follows that order, so
            // both the position text and the order passed to the export change.
            ScheduleItems.Move(index, index - 1);
            NotifyOrderStateChanged();
        }

        private bool CanMoveActiveScheduleUp() => GetActiveScheduleIndex() > 0;

        [RelayCommand(CanExecute = nameof(CanMoveActiveScheduleDown))]
        private void MoveActiveScheduleDown()
        {
            int index = GetActiveScheduleIndex();
            // This repeats the CanExecute check, because the method can also run when the command
            // is executed directly.
            if (index < 0 || index >= ScheduleItems.Count - 1)
                return;

            ScheduleItems.Move(index, index + 1);
            NotifyOrderStateChanged();
        }

        private bool CanMoveActiveScheduleDown()
        {
            int index = GetActiveScheduleIndex();
            return index >= 0 && index < ScheduleItems.Count - 1;
        }

        [RelayCommand]
        private void Export()
        {
            try
            {
                // Validation, then the file dialog, then the write; a cancelled dialog gives an
                // empty path and stops without a message.
                var selectedItems = GetSelectedItems();

                if (!ValidateExportData(selectedItems))
                    return;

                string filePath = SelectExportFilePath(selectedItems);
                if (string.IsNullOrEmpty(filePath))
                    return;

                PerformExport(filePath, selectedItems);
            }
            catch (Exception ex)
            {
                HasErrors = true;
                NotificationManager.Show("Ошибка", "Произошла ошибка при экспорте:\n" + ex.Message, NotificationType.Error);
            }
        }

        [RelayCommand]
        private void RaiseCloseRequest() => CloseRequest?.Invoke(this, EventArgs.Empty);

        private void OnScheduleItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsSelected changes matter here, and changes made during a bulk update are
            // skipped.
            if (e.PropertyName != nameof(ScheduleExportItem.IsSelected) || _isUpdatingSelection)
                return;

            RefreshSelectionState();
        }

        private void SetAllSchedulesSelected(bool isSelected)
        {
            _isUpdatingSelection = true;
            try
            {
                foreach (var item in ScheduleItems)
                    item.IsSelected = isSelected;
            }
            finally
            {
                _isUpdatingSelection = false;
            }

            RefreshSelectionState();
        }

        private void RefreshSelectionState()
        {
            // More than one tick forces XLSX, so CSV cannot stay chosen for several tables.
            if (!CanUseCsv)
                IsXlsx = true;

            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(SelectedCountText));
            OnPropertyChanged(nameof(CanUseCsv));
            OnPropertyChanged(nameof(CanExport));
            OnPropertyChanged(nameof(PreviewPositionText));
            OnPropertyChanged(nameof(IsCsv));
            NotifyNavigationStateChanged();
        }

        private void NavigateSelectedPreview(int direction)
        {
            var selectedItems = GetSelectedItems();
            if (selectedItems.Count == 0)
                return;

            int currentIndex = ActiveScheduleItem == null
                ? -1
                : selectedItems.IndexOf(ActiveScheduleItem);

            int nextIndex;
            if (currentIndex < 0)
            {
                nextIndex = direction > 0 ? 0 : selectedItems.Count - 1;
            }
            else
            {
                // Adding Count keeps the left operand non-negative, because C# % keeps the sign of
                // the dividend. With three ticked items, moving forward from index 2 gives
                // (2+1+3)%3 = 0 and moving back from 0 gives (0-1+3)%3 = 2, so navigation wraps
                // around. An unticked active item instead starts at the first item going forward
                // or the last going back.
                nextIndex = (currentIndex + direction + selectedItems.Count) % selectedItems.Count;
            }

            ActiveScheduleItem = selectedItems[nextIndex];
        }

        private List<ScheduleExportItem> GetSelectedItems() => ScheduleItems.Where(item => item.IsSelected).ToList();

        /// <summary>
        /// This is the index in the full list, unticked items included, so moving up or down can
        /// swap past unticked schedules.
        /// </summary>
        private int GetActiveScheduleIndex() => ActiveScheduleItem == null ? -1 : ScheduleItems.IndexOf(ActiveScheduleItem);

        private void NotifyNavigationStateChanged()
        {
            OnPropertyChanged(nameof(PreviewPositionText));
            ShowPreviousPreviewCommand.NotifyCanExecuteChanged();
            ShowNextPreviewCommand.NotifyCanExecuteChanged();
            MoveActiveScheduleUpCommand.NotifyCanExecuteChanged();
            MoveActiveScheduleDownCommand.NotifyCanExecuteChanged();
        }

        private void NotifyOrderStateChanged()
        {
            OnPropertyChanged(nameof(PreviewPositionText));
            NotifyNavigationStateChanged();
        }

        /// <summary>
        /// Runs after ActiveScheduleItem changes. If the preview fails to load, the table is set to
        /// null rather than left showing the previous schedule.
        /// </summary>
        partial void OnActiveScheduleItemChanged(ScheduleExportItem? value)
        {
            if (value == null)
            {
                PreviewTable = null;
            }
            else
            {
                PreviewTable = EnsurePreviewLoaded(value) ? value.PreviewTable : null;
            }

            NotifyNavigationStateChanged();
        }

        private bool EnsurePreviewLoaded(ScheduleExportItem item)
        {
            // After the first successful load the table is cached on the item. A failure leaves
            // PreviewTable null, so the next call tries again.
            if (item.PreviewTable != null)
                return true;

            try
            {
                item.PreviewTable = _model.GetPreviewData(item.Schedule);
                // The initial column order is the table's own column sequence.
                item.ColumnOrder = item.PreviewTable.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToList();
                return true;
            }
            catch (Exception ex)
            {
                HasErrors = true;
                NotificationManager.Show("Ошибка", "Не удалось загрузить предпросмотр «" + item.Name + "»:\n" + ex.Message, NotificationType.Error);
                return false;
            }
        }

        private bool ValidateExportData(List<ScheduleExportItem> selectedItems)
        {
            if (selectedItems.Count == 0)
            {
                NotificationManager.Show("Экспорт", "Выберите хотя бы одну спецификацию.", NotificationType.Warning);
                return false;
            }

            // Backs up the forced switch to XLSX in RefreshSelectionState.
            if (!IsXlsx && selectedItems.Count > 1)
            {
                NotificationManager.Show("Экспорт", "Несколько спецификаций можно экспортировать только в формат XLSX.", NotificationType.Warning);
                return false;
            }

            // Every ticked item's preview is loaded here, so items that were never opened in the
            // preview can still be exported. The first load failure stops the export.
            foreach (var item in selectedItems)
            {
                if (!EnsurePreviewLoaded(item))
                    return false;
            }

            // Пустые таблицы допустимы при экспорте листов в XLSX.
            // Для CSV оставляем явную проверку, поскольку выбор нескольких таблиц заблокирован.
            if (!IsXlsx)
            {
                if (selectedItems[0].PreviewTable?.Columns.Count == 0)
                {
                    NotificationManager.Show("Экспорт", "Спецификация не содержит столбцов для экспорта.", NotificationType.Warning);
                    return false;
                }
            }

            return true;
        }

        private string SelectExportFilePath(IReadOnlyCollection<ScheduleExportItem> selectedItems)
        {
            var info = _model.GetProjectInfo();
            var code = info.Code;
            var rev = info.Revision;

            // With project code "AB", revision 3 and one schedule "Doors", the name becomes
            // "AB_R3_Doors" before SanitizeFileName; three ticked schedules give
            // "AB_R3_Спецификации_3".
            string scheduleName = selectedItems.Count == 1
                ? selectedItems.First().Name
                : $"Спецификации_{selectedItems.Count}";

            string initialFileName = _model.SanitizeFileName($"{code}_R{rev}_{scheduleName}");

            var dlg = new SaveFileDialog();
            if (IsXlsx)
            {
                dlg.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
                dlg.FileName = initialFileName + ".xlsx";
            }
            else
            {
                dlg.Filter = "CSV File (*.csv)|*.csv";
                dlg.FileName = initialFileName + ".csv";
            }

            // ShowDialog returns a nullable bool and only true counts; otherwise an empty path is
            // returned, which Export treats as cancellation.
            return dlg.ShowDialog() == true ? dlg.FileName : string.Empty;
        }

        private void PerformExport(string filePath, IReadOnlyCollection<ScheduleExportItem> selectedItems)
        {
            // ValidateExportData has already loaded every preview, so this throw only guards the
            // invariant. Any exception here is caught in Export.
            var exportData = selectedItems
                .Select(item => new ScheduleExportData(
                    item.PreviewTable ?? throw new InvalidOperationException("Предпросмотр «" + item.Name + "» не был загружен."),
                    item.ColumnOrder))
                .ToList();

            _model.ExportToFile(exportData, filePath, IsXlsx);

            // Tables without columns are counted and reported as empty sheets in the success
            // message.
            int emptySheetCount = exportData.Count(data => data.Table.Columns.Count == 0);
            string emptySheetSuffix = emptySheetCount > 0
                ? $"\nПустых листов: {emptySheetCount}."
                : string.Empty;

            // The success flag and the close request follow the write, so a failed write leaves
            // the dialog open.
            ExportSucceeded = true;
            NotificationManager.Show("Экспорт", "Экспорт успешно завершён.\nФайл сохранен:\n" + filePath + emptySheetSuffix, NotificationType.Success);
            CloseRequest?.Invoke(this, EventArgs.Empty);
        }
    }
}
