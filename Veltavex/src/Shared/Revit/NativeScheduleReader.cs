/*
 * Reads the visible cell text of a Revit ViewSchedule row by row. The constructor first checks
 * that the layout is a plain table with one row per element. It records each visible field's
 * absolute body column and heading in Headers. It also fixes the body row range in _start and
 * _end, excluding a repeated heading row at the top of the body. Read uses those columns and that
 * range to return one ordinal-keyed dictionary per non-blank row.
 */
using System;
using Veltavex.Shared.Core;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Collections;
using Autodesk.Revit.DB;

namespace Veltavex.Shared.Revit
{
    internal sealed class NativeScheduleReader
    {
        private readonly int _start, _end;
        private readonly ViewSchedule _schedule;
        internal readonly List<ScheduleHeaderInfo> Headers = new List<ScheduleHeaderInfo>();
        internal NativeScheduleReader(ViewSchedule schedule)
        {
            _schedule = schedule ?? throw new ArgumentNullException(nameof(schedule));
            ScheduleDefinition definition = schedule.Definition;
            // Grand totals, group headers, group footers and blank separator rows would add rows
            // that belong to no single element, so all of these layouts are rejected here.
            if (!definition.IsKeySchedule && !definition.IsItemized) throw new ArgumentException("Non-itemized schedules are not supported: individual room rows cannot be proved.");
            if (definition.ShowGrandTotal) throw new ArgumentException("Grand-total rows are not supported. Disable grand totals before reading.");
            for (int i = 0; i < definition.GetSortGroupFieldCount(); i++)
            {
                using (ScheduleSortGroupField group = definition.GetSortGroupField(i))
                    if (group.ShowHeader || group.ShowFooter || group.ShowBlankLine) throw new ArgumentException("Grouped headers, footers or blank separator rows are not supported.");
            }
            using (TableData data = schedule.GetTableData())
            using (TableSectionData body = data.GetSectionData(SectionType.Body) ?? throw new ArgumentException("Schedule has no body section."))
            {
                var fields = new List<ScheduleField>();
                // Hidden fields have no body column, so they are skipped. The visible ones must
                // match the body columns one to one, which is what makes Column =
                // FirstColumnNumber + i valid.
                try
                {
                    foreach (ScheduleFieldId fieldId in definition.GetFieldOrder())
                    {
                        ScheduleField field = definition.GetField(fieldId);
                        if (field.IsHidden) { field.Dispose(); continue; }
                        fields.Add(field);
                    }
                    if (fields.Count != body.NumberOfColumns) throw new ArgumentException("Displayed schedule fields do not match its body columns.");
                    var headings = new HashSet<string>(StringComparer.Ordinal);
                    for (int i = 0; i < fields.Count; i++)
                    {
                        ScheduleField field = fields[i];
                        string heading = field.ColumnHeading;
                        string folded = TurkishText.TrFold(heading);
                        // Headings are compared after TurkishText.TrFold, so two headings that
                        // differ only in ways the fold removes count as duplicates.
                        if (folded.Length == 0 || !headings.Add(folded)) throw new ArgumentException($"Displayed column headings must be nonempty and unique: {heading}");
                        Headers.Add(new ScheduleHeaderInfo { Column = body.FirstColumnNumber + i, HeaderText = heading, FieldName = field.GetName(), ParamName = field.GetName() });
                    }
                }
                finally
                {
                    // Every collected field is disposed even when a check above throws; hidden
                    // fields were already disposed in the loop.
                    foreach (ScheduleField field in fields) field.Dispose();
                }
                _start = body.FirstRowNumber; _end = body.LastRowNumber;
                // With no rows, or with headings hidden, there is no heading row to find, so the
                // whole body range is kept.
                if (body.NumberOfRows == 0 || !definition.ShowHeaders) return;
                List<string> expected = Headers.Select(h => TurkishText.TrFold(h.HeaderText)).ToList();
                // If the first body row equals the folded headings, it is a heading row rather
                // than data, so _start moves past it. Otherwise some header-section row must match
                // exactly, which leaves the body range whole, and any other layout throws.
                if (Headers.Select(h => TurkishText.TrFold(Cell(SectionType.Body, _start, h.Column))).ToList().SequenceEqual(expected)) { _start++; return; }
                using (TableSectionData header = data.GetSectionData(SectionType.Header))
                {
                    if (header != null && header.NumberOfColumns == Headers.Count)
                        for (int row = header.FirstRowNumber; row <= header.LastRowNumber; row++)
                            if (Enumerable.Range(0, Headers.Count).Select(i => TurkishText.TrFold(Cell(SectionType.Header, row, header.FirstColumnNumber + i))).SequenceEqual(expected)) return;
                    throw new ArgumentException("Column headings could not be identified exactly in the schedule body or header. Merged/custom header layouts require review before reading.");
                }
            }
        }

        private string Cell(SectionType section, int row, int column)
        {
            try { return _schedule.GetCellText(section, row, column) ?? ""; }
            catch (Exception e) { throw new ArgumentException($"Schedule cell {section} row {row} column {column} could not be read: {e.Message}", e); }
        }

        /// <summary>
        /// columns maps caller-chosen keys to absolute body column numbers, and each number must
        /// match exactly one header column. Each row from _start to _end is dropped when every
        /// mapped cell folds to empty text. Example: { "No": 0, "Area": 2 } turns a row holding
        /// "101" and "" into {No: "101", Area: ""}.
        /// </summary>
        internal List<Dictionary<string, string>> Read(IDictionary<string, int> columns)
        {
            if (columns.Count == 0 || columns.Values.Any(c => Headers.Count(h => h.Column == c) != 1))
                throw new ArgumentException("Mapped columns must identify visible schedule fields unambiguously.");
            var rows = new List<Dictionary<string, string>>();
            for (int row = _start; row <= _end; row++)
            {
                var values = columns.ToDictionary(pair => pair.Key, pair => Cell(SectionType.Body, row, pair.Value), StringComparer.Ordinal);
                if (values.Values.Any(value => TurkishText.TrFold(value).Length > 0)) rows.Add(values);
            }
            return rows;
        }
    }
}
