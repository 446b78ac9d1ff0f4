/*
 * Turns an audit report dictionary into HTML. RenderBody builds the KPI strip and then either the
 * sheet catalog table, when the report is flagged as a lazy catalog, or the findings table with
 * one checkbox per row. Render wraps that body in a standalone page with inline styles, a
 * timestamp, the settings table and the optional dry-run table. Every value is read through Get
 * and Rows, which tolerate missing keys and null dictionaries, and every value is HTML-escaped
 * through E before it is appended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.ViewportLine
{
    /// <summary>HTML of the sheet and viewport audit: the studio body and the printable report.</summary>
    public static class ViewportLineReportHtml
    {
        /// <summary>
        /// Formats with the invariant culture so numbers read the same in every locale, then
        /// escapes; a null value becomes an empty string, so a missing KPI renders as an empty
        /// cell.
        /// </summary>
        private static string E(object o) => PyText.HtmlEscape(Convert.ToString(o, CultureInfo.InvariantCulture) ?? string.Empty);

        /// <summary>
        /// Returns null for a null dictionary or an absent key instead of throwing; callers pass
        /// that null on to E.
        /// </summary>
        private static object Get(IDictionary<string, object> d, string key) => d != null && d.TryGetValue(key, out var v) ? v : null;

        /// <summary>KPIs, then the findings (checkable rows keyed by viewport, else sheet), or the sheet list for a lazy catalog.</summary>
        public static string RenderBody(IDictionary<string, object> report, string lang)
        {
            var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            // Picks the English text only for lang "en" in any case; every other value, null
            // included, gets the Turkish text.
            string T(string tr, string en) => isEn ? en : tr;
            var sb = new StringBuilder("<div class='vl-report'><div class='exec-kpis'>");
            foreach (var (key, label) in new[]
            {
                ("total_sheets", T("Pafta", "Sheets")), ("total_viewports", "Viewport"), ("drifted_viewport_count", T("Kayan Plan", "Drifted Plans")),
                ("overlap_sheet_count", T("Çakışan Pafta", "Overlap Sheets")), ("empty_sheet_count", T("Boş Pafta", "Empty Sheets")),
                ("mixed_scale_sheet_count", T("Karışık Ölçek", "Mixed Scales")), ("health_score", T("Sağlık", "Health")), ("grade", T("Not", "Grade")),
            })
            {
                sb.Append("<div class='exec-kpi'><span>" + E(label) + "</span><b>" + E(Get(report, key)) + "</b></div>");
            }
            sb.Append("</div>");
            // Only a boxed true switches to the catalog view; a missing key, false, or a string
            // such as "true" falls through to the findings table.
            if (Get(report, "is_lazy_catalog") is bool lazy && lazy)
            {
                sb.Append("<p>" + E(T("Görünümleri taramak için pafta seçin.", "Select sheets to scan their viewports.")) + "</p>");
                sb.Append("<table class='exec-table'><thead><tr><th>" + E(T("Pafta No", "Sheet Number")) + "</th><th>" + E(T("Pafta Adı", "Sheet Name")) + "</th></tr></thead><tbody>");
                foreach (var r in Rows(report, "sheet_catalog"))
                {
                    sb.Append("<tr><td>" + E(Get(r, "sheet_number")) + "</td><td>" + E(Get(r, "sheet_name")) + "</td></tr>");
                }
                return sb.Append("</tbody></table></div>").ToString();
            }
            sb.Append("<table class='exec-table'><thead><tr><th></th><th>" + E(T("Pafta", "Sheet")) + "</th><th>" + E(T("Görünüm", "View")) + "</th><th>" + E(T("Ölçek", "Scale"))
                + "</th><th>" + E(T("Kategori", "Category")) + "</th><th>" + E(T("Önem", "Severity")) + "</th><th>" + E(T("Kayma (mm)", "Drift (mm)")) + "</th><th>" + E(T("Açıklama", "Explanation")) + "</th></tr></thead><tbody>");
            foreach (var f in Rows(report, "findings"))
            {
                // Sheet-level findings carry no viewport id, so the checkbox value falls back to
                // the sheet id; if both are missing the value is empty.
                var id = Get(f, "viewport_id") ?? Get(f, "sheet_id");
                // The severity appears twice: as the data-severity attribute on the row and as a
                // visible cell.
                sb.Append("<tr class='exec-row' data-severity='" + E(Get(f, "severity")) + "'><td><input type='checkbox' class='prm-row-chk' value='" + E(id) + "'></td><td>"
                    + E(Get(f, "sheet_number")) + " - " + E(Get(f, "sheet_name")) + "</td><td>" + E(Get(f, "view_name")) + "</td><td>" + E(Get(f, "scale")) + "</td><td>"
                    + E(Get(f, "category")) + "</td><td>" + E(Get(f, "severity")) + "</td><td>" + E(Get(f, "drift_mm")) + "</td><td>" + E(Get(f, "explanation")) + "</td></tr>");
            }
            return sb.Append("</tbody></table></div>").ToString();
        }

        /// <summary>
        /// Yields only the dictionary items of a list value and skips the rest; a string, itself
        /// enumerable, or a missing key gives an empty sequence rather than its characters.
        /// </summary>
        private static IEnumerable<IDictionary<string, object>> Rows(IDictionary<string, object> d, string key)
            => Get(d, key) is IEnumerable e && !(e is string) ? e.OfType<IDictionary<string, object>>() : Enumerable.Empty<IDictionary<string, object>>();

        /// <summary>The printable report: title, the audit body, the settings used and the last dry-run plan.</summary>
        public static string Render(IDictionary<string, object> report, string title, IDictionary<string, object> dryRun, IDictionary<string, object> settings, string lang)
        {
            var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            // The html lang attribute follows the same en/tr choice as the texts; the title is
            // escaped before it goes into the head.
            var sb = new StringBuilder("<!DOCTYPE html><html lang='" + (isEn ? "en" : "tr") + "'><head><meta charset='utf-8'><title>Viewport Line - " + E(title) + "</title>"
                + "<style>body{font-family:Segoe UI,Arial,sans-serif;margin:24px}table{border-collapse:collapse;width:100%}td,th{border:1px solid #ccc;padding:4px 6px;font-size:12px}.exec-kpis{display:flex;gap:12px;margin:12px 0}.exec-kpi{border:1px solid #ddd;padding:8px}.exec-kpi b{display:block;font-size:18px}</style></head><body>");
            // The timestamp is local time at render, so two renders of one report differ in this
            // line.
            sb.Append("<h1>Viewport Line</h1><h2>" + E(title) + "</h2><p>" + E(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)) + "</p>");
            sb.Append(RenderBody(report, lang));
            // The settings table appears only when settings holds at least one entry; null and
            // empty both omit the section.
            if (settings != null && settings.Count > 0)
            {
                sb.Append("<h3>" + (isEn ? "Settings" : "Ayarlar") + "</h3><table><tbody>");
                foreach (var pair in settings) sb.Append("<tr><th>" + E(pair.Key) + "</th><td>" + E(pair.Value) + "</td></tr>");
                sb.Append("</tbody></table>");
            }
            // Any non-null dry-run dictionary adds the section, even one without operations, which
            // then renders an empty table.
            if (dryRun != null)
            {
                sb.Append("<h3>Dry-Run</h3><p>" + E(Get(dryRun, "summary_message")) + "</p><table><tbody>");
                foreach (var op in Rows(dryRun, "operations"))
                {
                    sb.Append("<tr><td>" + E(Get(op, "sheet_number")) + "</td><td>" + E(Get(op, "view_name")) + "</td><td>" + E(Get(op, "status")) + "</td></tr>");
                }
                sb.Append("</tbody></table>");
            }
            return sb.Append("</body></html>").ToString();
        }
    }
}
