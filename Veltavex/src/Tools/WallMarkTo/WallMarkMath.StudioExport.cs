/*
 * Builds a dictionary-shaped report for a spreadsheet export from rows of string pairs, and
 * renders small inline SVG icons by name. The report method gathers column headers in first-seen
 * order, fills every row out to that header set, marks the count columns as numeric, and bounds
 * the sheet name. The icon method wraps a fixed path fragment in a 24-unit SVG element. The two
 * methods share no state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltavex.Tools.WallMarkTo;

public static partial class WallMarkMath
{
    public static Dictionary<string, object?> BuildStudioExportReport(
        IEnumerable<Dictionary<string, string>> rows,
        string title = "Wall Mark To Report",
        string sheetName = "Wall Marks",
        IEnumerable<string>? fallbackHeaders = null)
    {
        // A null sequence is treated as empty, and null rows are dropped, so later loops never see
        // a null row.
        var resolvedRows = (rows ?? Enumerable.Empty<Dictionary<string, string>>())
            .Where(r => r != null)
            .ToList();
        var headers = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        if (resolvedRows.Count > 0)
        {
            // The first row's keys set the leading column order, and later rows only append keys
            // not yet seen, so rows {A,B} and {B,C} give headers A, B, C.
            foreach (var key in resolvedRows[0].Keys)
            {
                // Blank keys never become columns, and the comparison is ordinal, so "Count" and
                // "count" would be separate columns.
                if (string.IsNullOrWhiteSpace(key)) continue;
                if (!seen.Add(key)) continue;
                headers.Add(key);
            }

            foreach (var row in resolvedRows)
            {
                foreach (var key in row.Keys)
                {
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    if (!seen.Add(key)) continue;
                    headers.Add(key);
                }
            }
        }
        else if (fallbackHeaders != null)
        {
            // Fallback headers are consulted only when no non-null rows remain; once any row
            // exists they are ignored.
            foreach (var key in fallbackHeaders)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                if (!seen.Add(key)) continue;
                headers.Add(key);
            }
        }

        // The default columns apply when every source yielded no usable key, including rows whose
        // keys are all blank.
        if (headers.Count == 0)
        {
            headers.AddRange(new[]
            {
                "Type ID",
                "Family & Type",
                "Category",
                "Instance Count",
                "Sample Host Wall IDs"
            });
        }

        var normalizedRows = new List<Dictionary<string, object?>>(resolvedRows.Count);
        foreach (var row in resolvedRows)
        {
            var normalized = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var key in headers)
            {
                // Missing keys and null values both become an empty string, so each normalized row
                // has exactly the header keys and drops any blank key.
                normalized[key] = row.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;
            }
            normalizedRows.Add(normalized);
        }

        // Only exact ordinal matches of these two names count, so the array may be empty.
        var numericColumns = headers
            .Where(h => string.Equals(h, "Instance Count", StringComparison.Ordinal)
                || string.Equals(h, "HostedCount", StringComparison.Ordinal))
            .ToArray();

        // The name is trimmed before the length check, so surrounding spaces do not use up the
        // 31-character budget.
        var sheetNameResolved = string.IsNullOrWhiteSpace(sheetName) ? "Wall Marks" : sheetName.Trim();
        if (sheetNameResolved.Length > 31)
        {
            // 31 characters is the Excel worksheet-name limit; a 40-character name keeps its first
            // 31.
            sheetNameResolved = sheetNameResolved.Substring(0, 31);
        }

        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["title"] = string.IsNullOrWhiteSpace(title) ? "Wall Mark To Report" : title.Trim(),
            ["tool"] = "Wall Mark To",
            ["sheet_name"] = sheetNameResolved,
            ["headers"] = headers.ToArray(),
            ["rows"] = normalizedRows,
            ["numeric_columns"] = numericColumns
        };
    }

    public static string WmSvgIcon(string kind, int size = 14)
    {
        // Matching is exact and case-sensitive; any other kind, including null, falls through to
        // the plain circle.
        var path = kind switch
        {
            "transfer" => "<path d='M4 7h12M13 4l3 3-3 3M20 17H8M11 14l-3 3 3 3'/>",
            "hash" => "<path d='M5 9h14M5 15h14M10 4L8 20M16 4l-2 16'/>",
            "door" => "<rect x='6' y='3' width='12' height='18' rx='1'/><circle cx='15' cy='12' r='1' fill='currentColor'/>",
            "wall" => "<rect x='3' y='5' width='18' height='14' rx='1'/><path d='M3 10h18M3 15h18M9 5v5M15 10v5M9 15v4'/>",
            "tag" => "<path d='M12 3H5a2 2 0 0 0-2 2v7l9 9 9-9-9-9Z'/><circle cx='7.5' cy='7.5' r='1.3' fill='currentColor'/>",
            "preview" => "<path d='M2 12s3.5-6 10-6 10 6 10 6-3.5 6-10 6-10-6-10-6Z'/><circle cx='12' cy='12' r='2.5'/>",
            "apply" => "<path d='M5 13l4 4L19 7'/>",
            "refresh" => "<path d='M20 11a8 8 0 0 0-14.5-4.5L3 9M4 13a8 8 0 0 0 14.5 4.5L21 15'/>",
            "csv" => "<path d='M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8Z'/><path d='M14 3v5h5M8 13h8M8 17h6'/>",
            "excel" => "<rect x='4' y='3' width='16' height='18' rx='2'/><path d='M9 9l6 6M15 9l-6 6'/>",
            "select_all" => "<rect x='4' y='4' width='16' height='16' rx='2'/><path d='M8 12l3 3 5-6'/>",
            "clear" => "<rect x='4' y='4' width='16' height='16' rx='2'/><path d='M9 9l6 6M15 9l-6 6'/>",
            "focus" => "<circle cx='12' cy='12' r='7'/><circle cx='12' cy='12' r='2'/><path d='M12 2v3M12 19v3M2 12h3M19 12h3'/>",
            "box" => "<path d='M12 3l8 4.5v9L12 21l-8-4.5v-9L12 3Z'/><path d='M12 12l8-4.5M12 12v9M12 12L4 7.5'/>",
            "isolate" => "<circle cx='10.5' cy='10.5' r='6'/><path d='M15 15l5 5'/>",
            "shield" => "<path d='M12 3l7 3v5c0 4.8-3 8.5-7 10-4-1.5-7-5.2-7-10V6l7-3Z'/><path d='M12 9v4M12 16h.01'/>",
            "report" => "<path d='M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8Z'/><path d='M14 3v5h5M8 12h8M8 16h5'/>",
            "print" => "<path d='M6 9V3h12v6'/><rect x='4' y='9' width='16' height='8' rx='2'/><path d='M7 14h10v7H7z'/>",
            "view" => "<rect x='3' y='4' width='18' height='14' rx='2'/><path d='M3 9h18M9 18v3M15 18v3M7 21h10'/>",
            "chevron" => "<path d='M6 9l6 6 6-6'/>",
            _ => "<circle cx='12' cy='12' r='8'/>"
        };
        // Stroke uses currentColor, so the icon takes the surrounding text color, and size is
        // written into width and height without any check.
        return $"<svg viewBox='0 0 24 24' width='{size}' height='{size}' fill='none' stroke='currentColor' stroke-width='2' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true' style='display:inline-block;vertical-align:-2px;flex-shrink:0;'>{path}</svg>";
    }
}
