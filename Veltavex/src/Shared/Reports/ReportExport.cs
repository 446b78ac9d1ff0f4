/*
 * Collects a save path from a Windows save dialog that starts in the tool's last-used folder, then
 * writes tables of rows to CSV or XLSX bytes on disk. Both ExportReport overloads turn their input
 * into a list of named tables (name, headers, rows, numeric columns) and pass it to Write. Write
 * lines up each row's cells by header, reports progress and checks for cancellation once per row,
 * and returns a small result dictionary. Folders are remembered per tool in the user config
 * section named by PathSection, which PickExportFile reads and RememberExportPath rewrites after
 * each successful pick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Shared.Reports
{
    /// <summary>
    /// Report export shared by the tools: the save dialog (remembering each tool's last folder),
    /// and tables written as UTF-8-with-BOM CSV or as Excel workbooks (MiniExcel).
    /// </summary>
    public static class ReportExport
    {
        /// <summary>
        /// User config section that maps a tool id to the folder of its last export; PickExportFile
        /// reads it and RememberExportPath writes it.
        /// </summary>
        const string PathSection = "report_export_paths";

        /// <summary>Shows a save dialog; the chosen path, or null when cancelled.</summary>
        public static string? PickExportFile(string ext, string suggestedName, string title, string filter = "", string? toolId = null, string? preferredDir = null)
        {
            // Accepts "csv", ".csv" or " .csv " alike; a null extension gives an empty one, so no
            // suffix is added.
            string extension = (ext ?? string.Empty).Trim().TrimStart('.');
            string name = suggestedName ?? string.Empty;
            // For example, extension "csv" turns "rooms" into "rooms.csv" but leaves "Rooms.CSV"
            // as it is, since the check ignores case.
            if (extension.Length > 0 && !name.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase)) name += "." + extension;
            // The remembered folder is looked up only when a tool id is given, and is used only if
            // the stored value is a string.
            string? remembered = string.IsNullOrEmpty(toolId) ? null : UserConfig.GetUserConfig(PathSection).TryGetValue(toolId, out var dir) ? dir as string : null;
            // The caller's preferred folder comes before the remembered one, and each is used only
            // if it still exists; if neither does, the "exports" user directory is used.
            string initial = new[] { preferredDir, remembered }.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d) && Directory.Exists(d))
                ?? UserConfig.UserDirectory("exports");
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = title,
                FileName = name,
                DefaultExt = extension,
                Filter = string.IsNullOrWhiteSpace(filter) ? extension.ToUpperInvariant() + " (*." + extension + ")|*." + extension : filter,
                InitialDirectory = initial,
                AddExtension = true,
                OverwritePrompt = true,
            };
            // ShowDialog returns a nullable bool, so both false and null count as cancelled and
            // leave the remembered folder as it was.
            if (dialog.ShowDialog() != true) return null;
            RememberExportPath(dialog.FileName, toolId);
            return dialog.FileName;
        }

        /// <summary>Stores the folder of an exported file as the tool's next starting folder.</summary>
        public static void RememberExportPath(string? path, string? toolId)
        {
            // Nothing is stored without both a path and a tool id.
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(toolId)) return;
            var saved = UserConfig.GetUserConfig(PathSection);
            // The path is made absolute first, so a relative file name still stores a full folder.
            saved[toolId] = Path.GetDirectoryName(Path.GetFullPath(path));
            UserConfig.SaveUserConfig(PathSection, saved);
        }

        /// <summary>
        /// For example, stem "rooms", extension ".csv" and timestamp "T1" give "rooms_T1.csv"; the
        /// timestamp is inserted as it is given.
        /// </summary>
        public static string BuildTimestampedExportFilename(string stem, string extension, string timestamp)
            => stem + "_" + timestamp + "." + (extension ?? string.Empty).Trim().TrimStart('.');

        public static string ExportFailureMessage(Exception error, IDictionary<string, object?>? result = null)
        {
            // Cancellation gets its own message and never mentions a path.
            if (error is OperationCanceledException) return "Export cancelled. / Dışa aktarma iptal edildi.";
            // The path comes from the "path" entry of a result dictionary such as the one Write
            // returns, and is only appended when it is non-empty.
            string path = result != null && result.TryGetValue("path", out var p) ? TurkishText.ToUnicode(p) : string.Empty;
            return "Export failed / Dışa aktarma başarısız: " + error.Message + (path.Length > 0 ? " (" + path + ")" : string.Empty);
        }

        public static void WriteCsvUtf8Bom(string path, IEnumerable<string> headers, IEnumerable rows)
        {
            var columns = headers.ToList();
            // Headers are read into a list once, so every row is lined up against the same column
            // order.
            UserConfig.AtomicWriteBytes(path, TurkishText.FormatCsvUtf8BomBytes(columns, rows.Cast<object?>().Select(r => Cells(columns, r))));
        }

        /// <summary>
        /// Exports a report dictionary: "headers" (or "columns"), "rows", "numeric_columns",
        /// "sheet_name"/"title", or "sheets" holding several such dictionaries.
        /// </summary>
        public static Dictionary<string, object?> ExportReport(IDictionary<string, object?> report, string path, string format, Func<bool>? cancellationRequested = null, Action<int, int>? progress = null)
        {
            // "sheets" is used only when it is a non-string sequence; its non-dictionary entries
            // are dropped, and without it the report itself is the single sheet.
            var sheets = report.TryGetValue("sheets", out var s) && s is IEnumerable list && s is not string
                ? list.OfType<IDictionary<string, object?>>().ToList()
                : new List<IDictionary<string, object?>> { report };
            // Sheet names fall back from "sheet_name" to "title" to "Sheet1", "Sheet2"…, numbered
            // by position.
            var tables = sheets.Select((sheet, i) => (
                Name: TurkishText.ToUnicode(Value(sheet, "sheet_name") ?? Value(sheet, "title") ?? "Sheet" + (i + 1)),
                Headers: Strings(Value(sheet, "headers") ?? Value(sheet, "columns")),
                Rows: Value(sheet, "rows") as IEnumerable ?? Array.Empty<object>(),
                Numeric: Strings(Value(sheet, "numeric_columns")))).ToList();
            // The format string decides between Excel and CSV inside Write.
            return Write(tables, path, format, cancellationRequested, progress);
        }

        /// <summary>
        /// Single-table form: the table is named after the title, or "Report", and the label serves
        /// as the format string.
        /// </summary>
        public static Dictionary<string, object?> ExportReport(IEnumerable<string> headers, IEnumerable rows, string path, string label, IEnumerable<string>? numericHeaders = null, string? title = null, Func<bool>? cancellationRequested = null, Action<int, int>? progress = null)
            => Write(new List<(string, List<string>, IEnumerable, List<string>)> { (title ?? "Report", headers.ToList(), rows, numericHeaders?.ToList() ?? new List<string>()) }, path, label, cancellationRequested, progress);

        /// <summary>
        /// A missing key reads as null, as does a key stored with a null value.
        /// </summary>
        static object? Value(IDictionary<string, object?> map, string key) => map.TryGetValue(key, out var v) ? v : null;

        /// <summary>
        /// Anything that is not a non-string sequence gives an empty list, so a single string
        /// passed as headers yields no headers.
        /// </summary>
        static List<string> Strings(object? value)
            => value is IEnumerable e && value is not string ? e.Cast<object?>().Select(x => TurkishText.ToUnicode(x)).ToList() : new List<string>();

        /// <summary>A row's cells in column order: a dictionary row is read by header, a list row as it is.</summary>
        static List<object?> Cells(List<string> headers, object? row) => row switch
        {
            IDictionary<string, object?> map => headers.Select(h => Value(map, h)).ToList(),
            IDictionary map => headers.Select(h => map.Contains(h) ? map[h] : null).ToList(),
            IEnumerable e when row is not string => e.Cast<object?>().ToList(),
            _ => new List<object?> { row },
        };

        static Dictionary<string, object?> Write(List<(string Name, List<string> Headers, IEnumerable Rows, List<string> Numeric)> tables, string path, string format, Func<bool>? cancellationRequested, Action<int, int>? progress)
        {
            // All rows are lined up before anything is written, so the total is known for progress
            // and any row-shape failure happens before the file is touched.
            var rows = tables.Select(t => t.Rows.Cast<object?>().Select(r => Cells(t.Headers, r)).ToList()).ToList();
            int total = rows.Sum(r => r.Count), done = 0;
            // Runs once per row in both formats; a cancellation throws before the final write, so
            // no file is produced.
            void Step()
            {
                if (cancellationRequested?.Invoke() == true) throw new OperationCanceledException("Export cancelled.");
                // The total is kept at least 1, so a progress handler never receives a zero
                // denominator.
                progress?.Invoke(++done, Math.Max(1, total));
            }
            string fmt = (format ?? string.Empty).Trim().ToLowerInvariant();
            // Both "xls" and "xlsx" contain "xls", so they select Excel along with anything
            // mentioning "excel"; every other format string writes CSV.
            bool excel = fmt.Contains("xls") || fmt.Contains("excel");
            if (excel)
            {
                var workbook = new Dictionary<string, object>();
                for (int t = 0; t < tables.Count; t++)
                {
                    var sheet = new List<Dictionary<string, object?>>();
                    foreach (var cells in rows[t])
                    {
                        Step();
                        var record = new Dictionary<string, object?>();
                        for (int c = 0; c < tables[t].Headers.Count; c++)
                        {
                            // A row shorter than the headers is padded with nulls, and cells
                            // beyond the last header are not written to the sheet.
                            object? cell = c < cells.Count ? cells[c] : null;
                            // In a numeric column, text that parses with the invariant culture
                            // becomes a double ("12.5" gives 12.5); "12,5" does not parse and
                            // stays as it was.
                            record[tables[t].Headers[c]] = tables[t].Numeric.Contains(tables[t].Headers[c])
                                && double.TryParse(TurkishText.ToUnicode(cell), NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                                ? number : cell is string or null ? cell : TurkishText.ToUnicode(cell);
                        }
                        sheet.Add(record);
                    }
                    // Removes the characters Excel forbids in sheet names and keeps at most 31
                    // characters, Excel's name length limit.
                    string name = new string(tables[t].Name.Where(ch => "[]:*?/\\".IndexOf(ch) < 0).Take(31).ToArray());
                    // An empty name or one already used falls back to "Sheet" plus the table's
                    // position, e.g. the third table becomes "Sheet3".
                    workbook[workbook.ContainsKey(name) || name.Length == 0 ? "Sheet" + (t + 1) : name] = sheet;
                }
                // The workbook is built in memory and its bytes handed to the same write helper
                // the CSV path uses.
                using var buffer = new MemoryStream();
                MiniExcelLibs.MiniExcel.SaveAs(buffer, workbook, excelType: MiniExcelLibs.ExcelType.XLSX);
                UserConfig.AtomicWriteBytes(path, buffer.ToArray());
            }
            else
            {
                // In CSV all tables share one file; each table after the first starts with its own
                // header row inserted as data.
                var all = new List<IEnumerable<object?>>();
                for (int t = 0; t < tables.Count; t++)
                {
                    // For example, two tables of two rows each produce the first header, two rows,
                    // the second header, and two rows.
                    if (t > 0) all.Add(tables[t].Headers.Cast<object?>());
                    foreach (var cells in rows[t]) { Step(); all.Add(cells); }
                }
                // With no tables, FirstOrDefault gives a default tuple whose Headers is null, so
                // an empty header list is used instead.
                UserConfig.AtomicWriteBytes(path, TurkishText.FormatCsvUtf8BomBytes(tables.FirstOrDefault().Headers ?? new List<string>(), all));
            }
            // "rows" counts data rows across all tables; the header rows inserted in CSV are not
            // included.
            return new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["ok"] = true,
                ["path"] = path,
                ["format"] = excel ? "xlsx" : "csv",
                ["rows"] = total,
            };
        }
    }
}
