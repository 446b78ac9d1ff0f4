using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.RoomTo3D
{
    /// <summary>
    /// Builds the text in one pass with every cell value HTML-escaped.
    /// </summary>
    public static class RoomTo3DReportHtml
    {
        /// <summary>
        /// Builds a printable HTML report of the room records (the rows BuildRoom3DRecords gives)
        /// and, when one was run, the dry-run counts.
        /// </summary>
        public static string BuildPrintableHtmlReport(
            IEnumerable<Dictionary<string, object>> roomRecords,
            RoomTo3DDryRunSummary dryRun = null,
            string lang = "tr",
            string projectTitle = null)
        {
            // Any value other than "en" (trimmed, case-insensitive), including null, gives the
            // Turkish text.
            bool en = string.Equals((lang ?? "tr").Trim(), "en", StringComparison.OrdinalIgnoreCase);
            string T(string tr, string e) => en ? e : tr;
            // Values are turned into text with the invariant culture, so 2.5 is written as "2.5"
            // whatever the locale. Null becomes empty text before escaping.
            string H(object v) => PyText.HtmlEscape(TurkishText.ToUnicode(Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty, true), true);
            var list = (roomRecords ?? Enumerable.Empty<Dictionary<string, object>>()).ToList();
            string title = string.IsNullOrWhiteSpace(projectTitle) ? T("Aktif Revit Modeli", "Active Revit Model") : projectTitle;

            var b = new StringBuilder();
            // The timestamp is the local clock time at build time, so two builds of the same data
            // give different HTML.
            b.Append("<!DOCTYPE html>\n<html lang='").Append(en ? "en" : "tr").Append("'><head><meta charset='utf-8'/><title>")
             .Append(H(T("RoomTo3D Hacim Raporu", "RoomTo3D Volume Report"))).Append("</title><style>")
             .Append("body{font-family:'Segoe UI',system-ui,sans-serif;margin:24px;color:#0F172A;}h1{font-size:20px;}h2{font-size:15px;margin-top:18px;}")
             .Append("table{border-collapse:collapse;width:100%;font-size:12px;}th,td{border:1px solid #CBD5E1;padding:4px 6px;text-align:left;}th{background:#F1F5F9;}")
             .Append(".kpi{display:inline-block;margin-right:18px;}@media print{@page{size:A4 landscape;}tr{page-break-inside:avoid;}}</style></head><body>")
             .Append("<h1>RoomTo3D — ").Append(H(title)).Append("</h1><p>").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append("</p>");

            if (dryRun != null)
            {
                // Kpi appends straight to b, so the KPIs appear in the order of the calls below.
                void Kpi(string label, object value) => b.Append("<span class='kpi'>").Append(H(label)).Append(": <strong>").Append(H(value)).Append("</strong></span>");
                b.Append("<h2>").Append(H(T("Deneme Çalıştırması", "Dry Run"))).Append("</h2><div>");
                Kpi(T("Oda", "Rooms"), dryRun.TotalRooms);
                Kpi(T("Yeni", "New"), dryRun.NewToCreateCount);
                Kpi(T("Üzerine yazım", "Overwrite"), dryRun.OverwriteCount);
                Kpi(T("Atlanan", "Skipped"), dryRun.SkippedConflictCount);
                // Area and volume are formatted to one decimal before escaping, so 12.345 shows as
                // "12.3".
                Kpi(T("Alan (m²)", "Area (m²)"), dryRun.TotalAreaM2.ToString("F1", CultureInfo.InvariantCulture));
                Kpi(T("Hacim (m³)", "Volume (m³)"), dryRun.EstimatedVolumeM3.ToString("F1", CultureInfo.InvariantCulture));
                Kpi(T("Departman", "Departments"), dryRun.DepartmentCount);
                b.Append("</div>");
            }

            // keys and heads are parallel arrays: each column's header is matched to its key by
            // position, so both must change together.
            string[] keys = { "room_number", "room_name", "department", "level_name", "area_m2", "height_m", "family_name", "status" };
            string[] heads = en
                ? new[] { "Number", "Name", "Department", "Level", "Area (m²)", "Height (m)", "Family", "Status" }
                : new[] { "Numara", "Ad", "Departman", "Kat", "Alan (m²)", "Yükseklik (m)", "Family", "Durum" };
            // The count in the heading includes every record passed in.
            b.Append("<h2>").Append(H(T("Odalar", "Rooms"))).Append(" (").Append(list.Count.ToString(CultureInfo.InvariantCulture)).Append(")</h2><table><tr>");
            foreach (var h in heads) b.Append("<th>").Append(H(h)).Append("</th>");
            b.Append("</tr>");
            foreach (var r in list)
            {
                b.Append("<tr>");
                // A record that lacks a key gets an empty cell instead of throwing.
                foreach (var k in keys) b.Append("<td>").Append(H(r.TryGetValue(k, out var v) ? v : null)).Append("</td>");
                b.Append("</tr>");
            }
            return b.Append("</table></body></html>").ToString();
        }
    }
}
