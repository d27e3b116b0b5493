using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace BrivoVex.Minor.Models
{
    /// <summary>
    /// Экспорт спецификаций проекта в XLSX (лист на спецификацию) или CSV (одна спецификация).
    /// </summary>
    public class ScheduleExport_Model
    {
        /// <summary>
        /// Excel's own limit on a sheet name's length.
        /// </summary>
        private const int MaxSheetNameLength = 31;
        private const char CsvSeparator = ';';
        private static readonly char[] SheetNameInvalidChars = { ':', '\\', '/', '?', '*', '[', ']' };
        /// <summary>
        /// Characters Windows refuses in a file name, whatever system the code runs on.
        /// </summary>
        private static readonly char[] FileNameInvalidChars = "<>:\"/\\|?*".ToCharArray();

        private readonly Document _document;

        public ScheduleExport_Model(Document document, UIDocument uidocument, UIApplication uiapplication)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// The document's schedules, without templates and title-block revision schedules, sorted by
        /// name.
        /// </summary>
        public List<ViewSchedule> GetSchedules()
        {
            return new FilteredElementCollector(_document)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(schedule => !schedule.IsTemplate && !schedule.IsTitleblockRevisionSchedule)
                .OrderBy(schedule => schedule.Name)
                .ToList();
        }

        /// <summary>
        /// The schedule's body as text. With headers shown, the first body row names the columns
        /// (blank or repeated names get a number); rows with no text at all are left out. The table
        /// is named after the schedule, which names its sheet on export.
        /// </summary>
        public DataTable GetPreviewData(ViewSchedule schedule)
        {
            DataTable table = new DataTable(schedule.Name);
            TableSectionData body = schedule.GetTableData().GetSectionData(SectionType.Body);
            int rowCount = body.NumberOfRows;
            int columnCount = body.NumberOfColumns;
            if (columnCount == 0)
                return table;

            bool hasHeaderRow = schedule.Definition.ShowHeaders && rowCount > 0;
            for (int column = 0; column < columnCount; column++)
            {
                string header = hasHeaderRow ? schedule.GetCellText(SectionType.Body, 0, column).Trim() : string.Empty;
                if (header.Length == 0)
                    header = $"Столбец {column + 1}";

                string name = header;
                for (int n = 2; table.Columns.Contains(name); n++)
                    name = $"{header} ({n})";

                table.Columns.Add(name, typeof(string));
            }

            for (int row = hasHeaderRow ? 1 : 0; row < rowCount; row++)
            {
                object[] values = new object[columnCount];
                for (int column = 0; column < columnCount; column++)
                    values[column] = schedule.GetCellText(SectionType.Body, row, column);

                if (values.All(value => string.IsNullOrWhiteSpace((string)value)))
                    continue;

                table.Rows.Add(values);
            }

            return table;
        }

        /// <summary>
        /// Project number and the count of the project's revisions (0 without revisions).
        /// </summary>
        public (string Code, int Revision) GetProjectInfo()
        {
            string code = _document.ProjectInformation?.Number ?? string.Empty;
            int revision = Revision.GetAllRevisionIds(_document).Count;
            return (code, revision);
        }

        /// <summary>
        /// Replaces every character a file name cannot hold with '_'. Example: "A/1: План" gives
        /// "A_1_ План".
        /// </summary>
        public string SanitizeFileName(string name)
        {
            char[] invalid = FileNameInvalidChars.Concat(Path.GetInvalidFileNameChars()).ToArray();
            string sanitized = new string((name ?? string.Empty)
                .Select(ch => invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch)
                .ToArray())
                .Trim()
                .TrimEnd('.');

            return sanitized.Length == 0 ? "Спецификация" : sanitized;
        }

        /// <summary>
        /// XLSX: one sheet a schedule, in the given order, header row in bold. CSV: the first
        /// schedule only, ';'-separated, UTF-8 with a byte-order mark so spreadsheet programs read
        /// the Cyrillic text.
        /// </summary>
        public void ExportToFile(IList<ScheduleExportData> exportData, string filePath, bool isXlsx)
        {
            if (isXlsx)
            {
                using XLWorkbook workbook = new XLWorkbook();
                foreach (ScheduleExportData data in exportData)
                {
                    IXLWorksheet sheet = workbook.Worksheets.Add(GetSheetName(workbook, data.Table.TableName));
                    List<string> columns = GetOrderedColumns(data);

                    for (int column = 0; column < columns.Count; column++)
                    {
                        sheet.Cell(1, column + 1).Value = columns[column];
                        sheet.Cell(1, column + 1).Style.Font.Bold = true;
                    }

                    for (int row = 0; row < data.Table.Rows.Count; row++)
                    {
                        for (int column = 0; column < columns.Count; column++)
                            sheet.Cell(row + 2, column + 1).Value = data.Table.Rows[row][columns[column]]?.ToString() ?? string.Empty;
                    }
                }

                workbook.SaveAs(filePath);
                return;
            }

            ScheduleExportData single = exportData[0];
            List<string> csvColumns = GetOrderedColumns(single);
            StringBuilder csv = new StringBuilder();
            csv.AppendLine(string.Join(CsvSeparator, csvColumns.Select(EscapeCsv)));
            foreach (DataRow row in single.Table.Rows)
                csv.AppendLine(string.Join(CsvSeparator, csvColumns.Select(column => EscapeCsv(row[column]?.ToString() ?? string.Empty))));

            File.WriteAllText(filePath, csv.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// The saved order first (names no longer in the table dropped), then any table columns it
        /// lacks.
        /// </summary>
        private static List<string> GetOrderedColumns(ScheduleExportData data)
        {
            List<string> ordered = data.ColumnOrder.Where(name => data.Table.Columns.Contains(name)).Distinct().ToList();
            ordered.AddRange(data.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(name => !ordered.Contains(name)));
            return ordered;
        }

        /// <summary>
        /// A valid, unique sheet name: forbidden characters become '_', cut to 31 characters, a
        /// repeat gets " (2)", " (3)"… within the same limit.
        /// </summary>
        private static string GetSheetName(XLWorkbook workbook, string scheduleName)
        {
            string baseName = new string((scheduleName ?? string.Empty)
                .Select(ch => SheetNameInvalidChars.Contains(ch) ? '_' : ch)
                .ToArray())
                .Trim('\'', ' ');
            if (baseName.Length == 0)
                baseName = "Лист";
            if (baseName.Length > MaxSheetNameLength)
                baseName = baseName.Substring(0, MaxSheetNameLength);

            string name = baseName;
            for (int n = 2; workbook.Worksheets.Contains(name); n++)
            {
                string suffix = $" ({n})";
                name = baseName.Substring(0, Math.Min(baseName.Length, MaxSheetNameLength - suffix.Length)) + suffix;
            }

            return name;
        }

        private static string EscapeCsv(string value)
        {
            bool mustQuote = value.IndexOfAny(new[] { CsvSeparator, '"', '\r', '\n' }) >= 0;
            return mustQuote ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }
    }

    /// <summary>
    /// One schedule to export: its table (edits and removed columns included) and the column order
    /// shown on screen.
    /// </summary>
    public sealed class ScheduleExportData
    {
        public ScheduleExportData(DataTable table, IReadOnlyList<string> columnOrder)
        {
            Table = table;
            ColumnOrder = columnOrder;
        }

        public DataTable Table { get; }
        public IReadOnlyList<string> ColumnOrder { get; }
    }
}
