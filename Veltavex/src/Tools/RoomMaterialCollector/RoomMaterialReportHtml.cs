/*
 * Turns a report dictionary of room rows into one self-contained printable HTML page in English or
 * Turkish. BuildPrintableHtmlReport pulls out the "rows" list and passes the same filtered list to
 * RoomMaterialMath for coverage totals, a CSI division aggregate, per-material summary rows and an
 * SVG chart. It then joins a header, KPI cards, the chart and two tables with inline CSS into a
 * single string. Str and Dbl read cells from the row dictionaries, turning missing or null values
 * into an empty string or 0.0 so absent keys never break a table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.RoomMaterialCollector
{
    public static class RoomMaterialReportHtml
    {
        /// <summary>
        /// A null report gives a page with empty tables. Any lang other than "en" (trimmed,
        /// case-insensitive) yields Turkish: "EN " gives English, while "de" gives Turkish. A blank
        /// docTitle is replaced by a generic model label.
        /// </summary>
        public static string BuildPrintableHtmlReport(IDictionary<string, object> report, string lang = "tr", string docTitle = null)
        {
            // A null lang counts as "tr", so Trim never runs on null.
            var isEn = string.Equals((lang ?? "tr").Trim(), "en", StringComparison.OrdinalIgnoreCase);
            var rows = new List<IDictionary<string, object>>();
            // Rows are kept only when "rows" holds an enumerable, and items that are not
            // IDictionary<string, object> are silently dropped. A string value is enumerable but
            // yields only chars, so it produces no rows.
            if (report != null && report.TryGetValue("rows", out var rawRows) && rawRows is IEnumerable re)
                foreach (var o in re)
                    if (o is IDictionary<string, object> d) rows.Add(d);

            // All four derived results come from the same rows list, so the KPI totals, chart and
            // tables describe the same set of rooms.
            var coverage = RoomMaterialMath.SummarizeRoomMaterialCoverage(rows);
            var csiSummary = RoomMaterialMath.AggregateRoomMaterialsByCsiMasterFormatDivision(rows);
            var materialSummary = RoomMaterialMath.BuildMaterialSummaryRows(rows);
            var csiSvg = RoomMaterialMath.RenderMaterialCollectorCsiSvg(csiSummary, 560, 210);

            string title = isEn
                ? "Room Material Collector — Executive Finish & CSI MasterFormat Report"
                : "Room Material Collector — Mahal Malzeme & CSI MasterFormat Yönetici Raporu";
            string brief = isEn
                ? "Room-by-room net/gross surface areas, skirting quantities, finish schedules, and CSI MasterFormat division breakdown."
                : "Oda bazlı net/brüt yüzey metrajları, süpürgelik, mahal listesi ve CSI MasterFormat malzeme dağılımı.";
            // docTitle is shown in the header after passing through TurkishText.ToUnicode; the
            // fallback labels do not pass through it.
            string doc = string.IsNullOrWhiteSpace(docTitle) ? (isEn ? "Active Revit Model" : "Aktif Revit Modeli") : TurkishText.ToUnicode(docTitle);

            // Builds one table row per material summary entry. Text cells are HTML-escaped.
            // Numeric cells use invariant formatting with two decimals for areas and three for
            // volume, so 12.3456 becomes "12.35", and a missing value prints "0.00".
            var mRows = new StringBuilder();
            foreach (var mat in materialSummary)
            {
                mRows.Append("<tr>")
                    .Append("<td><strong>").Append(PyText.HtmlEscape(Str(mat, "Material"))).Append("</strong></td>")
                    .Append("<td class='mono'>").Append(PyText.HtmlEscape(Str(mat, "CSI Division"))).Append("</td>")
                    .Append("<td>").Append(PyText.HtmlEscape(Str(mat, "Category"))).Append("</td>")
                    .Append("<td class='mono'>").Append(PyText.HtmlEscape(Str(mat, "Rooms"))).Append("</td>")
                    .Append("<td class='mono'>").Append(Dbl(mat, "Net Area (m²)").ToString("0.00", CultureInfo.InvariantCulture)).Append(" m²</td>")
                    .Append("<td class='mono'>").Append(Dbl(mat, "Gross Area (m²)").ToString("0.00", CultureInfo.InvariantCulture)).Append(" m²</td>")
                    .Append("<td class='mono'>").Append(Dbl(mat, "Est. Volume (m³)").ToString("0.000", CultureInfo.InvariantCulture)).Append(" m³</td>")
                    .Append("</tr>");
            }

            // Builds one row per input room. "Area (m²)" is printed as the stored string rather
            // than reformatted. The material lists are newline-separated, and Replace runs after
            // escaping so the inserted <br/> tags are not themselves escaped.
            var bRows = new StringBuilder();
            foreach (var r in rows)
            {
                bRows.Append("<tr>")
                    .Append("<td class='mono'>").Append(PyText.HtmlEscape(Str(r, "Room ID"))).Append("</td>")
                    .Append("<td class='mono'>").Append(PyText.HtmlEscape(Str(r, "Room Number"))).Append("</td>")
                    .Append("<td><strong>").Append(PyText.HtmlEscape(Str(r, "Room Name"))).Append("</strong></td>")
                    .Append("<td>").Append(PyText.HtmlEscape(Str(r, "Level"))).Append("</td>")
                    .Append("<td class='mono'>").Append(PyText.HtmlEscape(Str(r, "Area (m²)"))).Append("</td>")
                    .Append("<td>").Append(PyText.HtmlEscape(Str(r, "Wall Materials")).Replace("\n", "<br/>")).Append("</td>")
                    .Append("<td>").Append(PyText.HtmlEscape(Str(r, "Floor Materials")).Replace("\n", "<br/>")).Append("</td>")
                    .Append("<td>").Append(PyText.HtmlEscape(Str(r, "Ceiling Materials")).Replace("\n", "<br/>")).Append("</td>")
                    .Append("</tr>");
            }

            // The whole document is built in one concatenation with all CSS inline, so the saved
            // file needs no external assets. The dark theme applies only when something sets the
            // prm-dark class or data-theme='dark' on the html element, since nothing in this
            // markup does. Print rules force A4 landscape, hide the print button and keep cards
            // and table rows unsplit. The timestamp comes from the local clock in yyyy-MM-dd
            // HH:mm. csiSvg is inserted as raw markup, while the titles and document label are
            // escaped.
            return "<!DOCTYPE html>" +
                "\n<html lang='" + (isEn ? "en" : "tr") + "'><head><meta charset='utf-8'/><title>" + PyText.HtmlEscape(title) + "</title><style>" +
                ":root{--bg:#F8FAFC;--surface:#FFFFFF;--surface-alt:#F1F5F9;--border:#CBD5E1;--text:#0F172A;--muted:#475569;--brand:#1763AB;}" +
                "html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--surface:#111927;--surface-alt:#172235;--border:#263449;--text:#F8FAFC;--muted:#94A3B8;--brand:#60A5FA;}" +
                "*{box-sizing:border-box;}body{margin:0;padding:24px;font-family:'Segoe UI',Inter,system-ui,sans-serif;background:var(--bg);color:var(--text);font-size:12px;}" +
                ".hero{background:linear-gradient(135deg,#0F294A 0%,#1763AB 100%);color:#FFFFFF;border-radius:12px;padding:18px 22px;margin-bottom:16px;display:flex;justify-content:space-between;align-items:flex-start;gap:12px;}" +
                ".hero-kicker{font-size:10.5px;font-weight:800;letter-spacing:0.08em;text-transform:uppercase;color:#BAE6FD;}" +
                ".hero h1{margin:4px 0 6px 0;font-size:20px;}.hero p{margin:0;opacity:0.9;}.hero-meta{text-align:right;font-size:11.5px;white-space:nowrap;}" +
                ".print-btn{margin-top:8px;padding:6px 12px;border:1px solid rgba(255,255,255,0.45);border-radius:6px;background:rgba(255,255,255,0.14);color:#FFFFFF;font-size:11.5px;font-weight:700;cursor:pointer;}" +
                ".kpis{display:grid;grid-template-columns:repeat(4,minmax(0,1fr));gap:10px;margin-bottom:16px;}" +
                ".kpi{background:var(--surface);border:1px solid var(--border);border-radius:10px;padding:12px 14px;}" +
                ".kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;color:var(--muted);}.kpi-val{font-size:20px;font-weight:800;color:var(--brand);margin-top:3px;}" +
                ".sec{background:var(--surface);border:1px solid var(--border);border-radius:10px;padding:14px;margin-bottom:14px;}" +
                ".sec h2{margin:0 0 10px 0;font-size:14px;}" +
                "table{width:100%;border-collapse:collapse;font-size:11.5px;}th,td{padding:7px 8px;border-bottom:1px solid var(--border);text-align:left;vertical-align:top;}" +
                "th{background:var(--surface-alt);color:var(--muted);font-size:10.5px;text-transform:uppercase;}.mono{font-family:Consolas,'Cascadia Mono',monospace;font-size:11px;}" +
                "html.prm-dark .rm-csi-bg,html[data-theme='dark'] .rm-csi-bg{fill:#172235 !important;stroke:#263449 !important;}" +
                "html.prm-dark .rm-csi-title,html[data-theme='dark'] .rm-csi-title,html.prm-dark .rm-csi-lbl,html[data-theme='dark'] .rm-csi-lbl{fill:#F8FAFC !important;}" +
                "@page{size:A4 landscape;margin:12mm;}@media print{body{background:#FFFFFF !important;color:#0F172A !important;padding:0;}.print-btn{display:none !important;}.hero{-webkit-print-color-adjust:exact;print-color-adjust:exact;}.kpi,.sec,tr{break-inside:avoid;}}" +
                "</style></head><body>" +
                "<header class='hero'><div><div class='hero-kicker'>VELTAVEX ROOM MATERIAL &amp; CSI ANALYTICS</div><h1>" + PyText.HtmlEscape(title) + "</h1><p>" + PyText.HtmlEscape(brief) + "</p></div>" +
                "<div class='hero-meta'><div>" + PyText.HtmlEscape(doc) + "</div><div>" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "</div><button type='button' class='print-btn' onclick='window.print()'>" + (isEn ? "Print / PDF" : "Yazdır / PDF") + "</button></div></header>" +
                "<section class='kpis'>" +
                "<div class='kpi'><div class='kpi-lbl'>" + (isEn ? "Rooms (Enclosed)" : "Toplam Oda (Kapalı)") + "</div><div class='kpi-val'>" + coverage.TotalRooms.ToString(CultureInfo.InvariantCulture) + " (" + coverage.EnclosedRooms.ToString(CultureInfo.InvariantCulture) + ")</div></div>" +
                "<div class='kpi'><div class='kpi-lbl'>" + (isEn ? "Total Net Area" : "Toplam Net Alan") + "</div><div class='kpi-val'>" + coverage.TotalAreaM2.ToString("0.00", CultureInfo.InvariantCulture) + " m²</div></div>" +
                "<div class='kpi'><div class='kpi-lbl'>" + (isEn ? "Total Volume" : "Toplam Hacim") + "</div><div class='kpi-val'>" + coverage.TotalVolumeM3.ToString("0.00", CultureInfo.InvariantCulture) + " m³</div></div>" +
                "<div class='kpi'><div class='kpi-lbl'>" + (isEn ? "Unique Materials" : "Benzersiz Malzeme") + "</div><div class='kpi-val'>" + csiSummary.TotalUniqueMaterials.ToString(CultureInfo.InvariantCulture) + "</div></div></section>" +
                "<section class='sec'>" + csiSvg + "</section>" +
                "<section class='sec'><h2>" + (isEn ? "Material Summary (CSI MasterFormat)" : "Malzeme Özeti (CSI MasterFormat)") + "</h2><table><thead><tr><th>" + (isEn ? "Material" : "Malzeme") + "</th><th>CSI</th><th>" + (isEn ? "Category" : "Kategori") + "</th><th>" + (isEn ? "Rooms" : "Oda") + "</th><th>" + (isEn ? "Net Area" : "Net Alan") + "</th><th>" + (isEn ? "Gross Area" : "Brüt Alan") + "</th><th>" + (isEn ? "Est. Volume" : "Tahmini Hacim") + "</th></tr></thead><tbody>" + mRows + "</tbody></table></section>" +
                "<section class='sec'><h2>" + (isEn ? "Room-by-Room Material Inventory" : "Oda Bazlı Malzeme Envanteri") + "</h2><table><thead><tr><th>" + (isEn ? "Room ID" : "Mahal ID") + "</th><th>No</th><th>" + (isEn ? "Room Name" : "Mahal Adı") + "</th><th>" + (isEn ? "Level" : "Kat") + "</th><th>" + (isEn ? "Area" : "Alan") + "</th><th>" + (isEn ? "Wall Materials" : "Duvar Malzemeleri") + "</th><th>" + (isEn ? "Floor Materials" : "Döşeme Malzemeleri") + "</th><th>" + (isEn ? "Ceiling Materials" : "Tavan Malzemeleri") + "</th></tr></thead><tbody>" + bRows + "</tbody></table></section>" +
                "</body></html>";
        }

        /// <summary>
        /// Every text cell goes through this method. A missing key or a null value gives an empty
        /// string, so HtmlEscape and Replace always receive a string; any other value is passed to
        /// TurkishText.ToUnicode as an object.
        /// </summary>
        private static string Str(IDictionary<string, object> d, string key)
        {
            if (!d.TryGetValue(key, out var v) || v == null) return string.Empty;
            return TurkishText.ToUnicode(v);
        }

        /// <summary>
        /// Reads a numeric cell and falls back to 0.0 rather than throwing.
        /// </summary>
        private static double Dbl(IDictionary<string, object> d, string key)
        {
            if (!d.TryGetValue(key, out var v) || v == null) return 0.0;
            // A boxed double is returned as is, so it is never round-tripped through text.
            if (v is double dv) return dv;
            // Other types are turned into invariant text and parsed. An int 7 becomes "7" and then
            // 7.0. "12,5" fails because NumberStyles.Float allows no comma, which leaves x at 0,
            // so unparseable cells show as 0.00.
            double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var x);
            return x;
        }
    }
}
