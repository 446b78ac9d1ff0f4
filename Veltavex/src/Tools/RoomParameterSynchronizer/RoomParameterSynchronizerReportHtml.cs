/*
 * Builds one self-contained, print-oriented HTML page as a string. The page has a header with the
 * title, the run time and two KPI counts. Then comes an optional dry-run section that lists only
 * the values that will change. Last is a table of the target rows. Every label and value passes
 * through the local helper `H`, and the `lang` argument picks English or Turkish text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.RoomParameterSynchronizer
{
    /// <summary>
    /// Stateless: each call assembles a fresh document from its arguments alone.
    /// </summary>
    public static class RoomParameterSynchronizerReportHtml
    {
        /// <summary>
        /// Builds a printable HTML report of the reviewed target rooms, the last dry run and the
        /// Advisor's fire/acoustic audit counts.
        /// </summary>
        public static string BuildPrintableHtmlReport(
            IEnumerable<Dictionary<string, object>> rows,
            RoomSyncDryRunSummary dryRun = null,
            IDictionary<string, object> advisorPass = null,
            string lang = "tr",
            string projectTitle = null)
        {
            // A null `lang` means Turkish, and only a trimmed, case-insensitive "en" selects
            // English.
            bool en = string.Equals((lang ?? "tr").Trim(), "en", StringComparison.OrdinalIgnoreCase);
            string T(string tr, string e) => en ? e : tr;
            // `H` turns null into an empty string, converts the text with `TurkishText.ToUnicode`,
            // then escapes it for HTML. Every cell and heading goes through it.
            string H(object v) => PyText.HtmlEscape(TurkishText.ToUnicode(v?.ToString() ?? string.Empty, true), true);
            // Counts are formatted with the invariant culture, so digit grouping does not change
            // with the machine's locale.
            string N(int v) => v.ToString(CultureInfo.InvariantCulture);
            // Null rows become an empty list. The list is materialised once because it is read
            // both for the KPI count and for the table.
            var list = (rows ?? Enumerable.Empty<Dictionary<string, object>>()).ToList();
            string title = string.IsNullOrWhiteSpace(projectTitle) ? T("Aktif Revit Modeli", "Active Revit Model") : projectTitle;

            // Anomalies count only when the value is a non-generic `ICollection`, such as an array
            // or `List<T>`. Any other shape, or a missing key, yields 0.
            int anomalies = advisorPass != null && advisorPass.TryGetValue("anomalies", out var a) && a is ICollection c ? c.Count : 0;
            // The wall count is read only when `wall_audit` is an `IDictionary<string, object>`.
            // `Convert.ToInt32` turns values like "3" or 3L into 3, and throws on non-numeric
            // text.
            int wallIssues = advisorPass != null && advisorPass.TryGetValue("wall_audit", out var w) && w is IDictionary<string, object> wa
                && wa.TryGetValue("inconsistent_count", out var n) && n != null ? Convert.ToInt32(n, CultureInfo.InvariantCulture) : 0;

            var b = new StringBuilder();
            // The timestamp uses local time in a fixed format. The advisor KPI adds both counts,
            // so 2 anomalies and 3 wall issues show as 5.
            b.Append("<!DOCTYPE html>\n<html lang='").Append(en ? "en" : "tr").Append("'><head><meta charset='utf-8'/><title>")
             .Append(H(T("Oda Parametre Senkronizasyon Raporu", "Room Parameter Sync Report"))).Append("</title><style>")
             .Append("body{font-family:'Segoe UI',system-ui,sans-serif;margin:24px;color:#0F172A;}h1{font-size:20px;}h2{font-size:15px;margin-top:18px;}")
             .Append("table{border-collapse:collapse;width:100%;font-size:12px;}th,td{border:1px solid #CBD5E1;padding:4px 6px;text-align:left;}th{background:#F1F5F9;}")
             .Append(".kpi{display:inline-block;margin-right:18px;}@media print{@page{size:A4 landscape;}tr{page-break-inside:avoid;}}</style></head><body>")
             .Append("<h1>").Append(H(T("Oda Parametre Senkronizasyonu", "Room Parameter Synchronizer"))).Append(" — ").Append(H(title)).Append("</h1>")
             .Append("<p>").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append("</p>")
             .Append("<div><span class='kpi'>").Append(H(T("Hedef oda", "Target rooms"))).Append(": <strong>").Append(N(list.Count)).Append("</strong></span>")
             .Append("<span class='kpi'>").Append(H(T("Danışman bulgusu", "Advisor findings"))).Append(": <strong>").Append(N(anomalies + wallIssues)).Append("</strong></span></div>");

            // The dry-run section, with its KPIs and change table, appears only when a summary is
            // supplied.
            if (dryRun != null)
            {
                b.Append("<h2>").Append(H(T("Deneme Çalıştırması", "Dry Run"))).Append("</h2><div>")
                 .Append("<span class='kpi'>").Append(H(T("Değişecek oda", "Rooms with changes"))).Append(": <strong>").Append(N(dryRun.RoomsWithChanges)).Append("</strong></span>")
                 .Append("<span class='kpi'>").Append(H(T("Planlanan yazım", "Planned writes"))).Append(": <strong>").Append(N(dryRun.PlannedParameterWrites)).Append("</strong></span>")
                 .Append("<span class='kpi'>").Append(H(T("Değişmeyen", "Unchanged"))).Append(": <strong>").Append(N(dryRun.UnchangedValues)).Append("</strong></span>")
                 .Append("<span class='kpi'>").Append(H(T("Boş kaynak", "Unset source skips"))).Append(": <strong>").Append(N(dryRun.UnsetSourceSkips)).Append("</strong></span></div>");
                // Items whose source is unset are left out even if they are flagged to change;
                // when nothing remains, the table is omitted.
                var changed = dryRun.Items.Where(i => i.WillChange && !i.UnsetSource).ToList();
                if (changed.Count > 0)
                {
                    b.Append("<table><tr><th>").Append(H(T("Hedef", "Target"))).Append("</th><th>").Append(H(T("Parametre", "Parameter")))
                     .Append("</th><th>").Append(H(T("Mevcut", "Current"))).Append("</th><th>").Append(H(T("Yeni", "Proposed"))).Append("</th></tr>");
                    foreach (var i in changed)
                        b.Append("<tr><td>").Append(H(i.TargetRoomLabel)).Append("</td><td>").Append(H(i.ParameterName)).Append("</td><td>")
                         .Append(H(i.CurrentValue)).Append("</td><td>").Append(H(i.ProposedValue)).Append("</td></tr>");
                    b.Append("</table>");
                }
            }

            // `keys` and the heading arrays are parallel by position, so column i shows heading i
            // and reads row key i; reorder them together.
            string[] keys = { "target", "source", "confidence", "floor", "wall", "base", "ceiling", "diff" };
            string[] heads = en
                ? new[] { "Target", "Source", "Match", "Floor", "Wall", "Base", "Ceiling", "Differences" }
                : new[] { "Hedef", "Kaynak", "Eşleşme", "Döşeme", "Duvar", "Süpürgelik", "Tavan", "Farklar" };
            b.Append("<h2>").Append(H(T("Eşleşen Hedef Odalar", "Matched Target Rooms"))).Append("</h2><table><tr>");
            foreach (var h in heads) b.Append("<th>").Append(H(h)).Append("</th>");
            b.Append("</tr>");
            foreach (var r in list)
            {
                b.Append("<tr>");
                // A row lacking a key gets an empty cell, because `H(null)` produces an empty
                // string.
                foreach (var k in keys) b.Append("<td>").Append(H(r.TryGetValue(k, out var v) ? v : null)).Append("</td>");
                b.Append("</tr>");
            }
            // The matched-rooms table is always emitted, so an empty row list still yields a
            // header-only table.
            return b.Append("</table></body></html>").ToString();
        }
    }
}
