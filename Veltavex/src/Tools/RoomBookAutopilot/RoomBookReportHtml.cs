/*
 * Renders a standalone, printable HTML page that summarises planned room-book sheets in English or
 * Turkish. Candidates are indexed by RoomId so each plan row can show the room's area and finishes
 * next to its sheet number, scale, slot count and status. Status totals and a slot total feed five
 * KPI tiles above the table. The page carries its own inline CSS, including dark-theme variables,
 * print rules and a button that calls window.print(). Text from plans and candidates is passed
 * through PyText.HtmlEscape before it is written out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.RoomBookAutopilot
{
    public static class RoomBookReportHtml
    {
        /// <summary>
        /// Every argument may be null: lang falls back to Turkish, opts to defaults and docTitle to
        /// a localized label, and null sequences produce an empty table.
        /// </summary>
        public static string BuildPrintableHtmlReport(IEnumerable<RoomBookCandidate> candidates, IEnumerable<RoomSheetPlanDto> plans, RoomBookOptions opts = null, string lang = "tr", string docTitle = null)
        {
            // Only "en", after trimming and in any letter case, switches to English, so " EN "
            // gives English and "de" gives Turkish.
            bool en = string.Equals((lang ?? "tr").Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // A default instance makes the header show 1:50 when no options are passed.
            if (opts == null) opts = new RoomBookOptions();

            // Null sequences become empty and null entries are dropped, so the loops below never
            // meet a null element.
            var cList = (candidates ?? Enumerable.Empty<RoomBookCandidate>()).Where(c => c != null).ToList();
            var pList = (plans ?? Enumerable.Empty<RoomSheetPlanDto>()).Where(p => p != null).ToList();

            // The first candidate seen for each positive RoomId wins. With two candidates for id
            // 7, the earlier one fills the row.
            var roomDict = new Dictionary<long, RoomBookCandidate>();
            foreach (var c in cList)
            {
                // A plan whose RoomId is zero or negative never finds a candidate, so its area and
                // finishes print as "-".
                if (c.RoomId > 0 && !roomDict.ContainsKey(c.RoomId))
                {
                    roomDict[c.RoomId] = c;
                }
            }

            // These counts ignore letter case. A plan with a blank or unrecognised status lands in
            // none of them, so PASS+WARN+SKIP can be lower than the planned-sheet total.
            int passCount = pList.Count(p => string.Equals(p.Status, "PASS", StringComparison.OrdinalIgnoreCase));
            int warnCount = pList.Count(p => string.Equals(p.Status, "WARN", StringComparison.OrdinalIgnoreCase));
            int skipCount = pList.Count(p => string.Equals(p.Status, "SKIP", StringComparison.OrdinalIgnoreCase));
            // A plan with a null Slots list adds 0 to the total.
            int totalSlots = pList.Sum(p => p.Slots?.Count ?? 0);

            string title = en ? "Sheet & Room Book Autopilot — Executive Sheet Plan Report" : "Sheet & Room Book Autopilot — Mahal Föyü Pafta Planı Raporu";
            string sub = en
                ? "Planned room book sheets, effective scales, viewport slot counts, and room finish schedule overview."
                : "Planlanan mahal föyü paftaları, ölçekler, görünüm slot sayıları ve mahal bitiş malzemesi özeti.";
            // A supplied title goes through TurkishText.ToUnicode and is escaped again when
            // written; a blank one becomes "Active Revit Model" or its Turkish form.
            string docTitleUnicode = string.IsNullOrWhiteSpace(docTitle) ? (en ? "Active Revit Model" : "Aktif Revit Modeli") : TurkishText.ToUnicode(docTitle, true);

            var sbRows = new StringBuilder();
            foreach (var p in pList)
            {
                RoomBookCandidate cand = null;
                // When the plan's RoomId has no entry, TryGetValue leaves cand null.
                roomDict.TryGetValue(p.RoomId, out cand);

                // A blank status is shown, and styled, as PASS.
                string status = string.IsNullOrWhiteSpace(p.Status) ? "PASS" : p.Status;
                // The class test matches exact uppercase text. "WARN" gives warn, "SKIP" gives
                // skip, and any other value, "warn" included, gives ok.
                string stClass = (status == "WARN") ? "warn" : (status == "SKIP" ? "skip" : "ok");

                // Only non-blank floor, wall and ceiling finishes are joined; the base finish is
                // not shown. Floor "Seramik", blank wall and ceiling "Alçıpan" give "Seramik /
                // Alçıpan".
                string finishTexts = cand != null ? string.Join(" / ", new[] { cand.FloorFinish, cand.WallFinish, cand.CeilingFinish }.Where(x => !string.IsNullOrWhiteSpace(x))) : "-";
                // Reached when a candidate exists but all three finishes are blank, so the cell
                // shows "-" instead of an empty string.
                if (string.IsNullOrWhiteSpace(finishTexts)) finishTexts = "-";

                // Writes eleven cells in the same order as the header. Area uses two
                // invariant-culture decimals, so 12.5 prints as "12.50 m²", and EffectiveScale 50
                // prints as "1:50".
                sbRows.Append("<tr>")
                      .Append("<td class='mono'>").Append(PyText.HtmlEscape(p.RoomId.ToString(CultureInfo.InvariantCulture), true)).Append("</td>")
                      .Append("<td class='mono'>").Append(PyText.HtmlEscape(p.RoomNumber, true)).Append("</td>")
                      .Append("<td><strong>").Append(PyText.HtmlEscape(p.RoomName, true)).Append("</strong></td>")
                      .Append("<td>").Append(PyText.HtmlEscape(p.LevelName, true)).Append("</td>")
                      .Append("<td class='mono'>").Append(cand != null ? cand.AreaM2.ToString("F2", CultureInfo.InvariantCulture) + " m²" : "-").Append("</td>")
                      .Append("<td class='mono'>").Append(PyText.HtmlEscape(p.SheetNumber, true)).Append("</td>")
                      .Append("<td>").Append(PyText.HtmlEscape(p.SheetName, true)).Append("</td>")
                      .Append("<td class='mono'>1:").Append(p.EffectiveScale.ToString(CultureInfo.InvariantCulture)).Append("</td>")
                      .Append("<td class='mono'>").Append((p.Slots?.Count ?? 0).ToString(CultureInfo.InvariantCulture)).Append("</td>")
                      .Append("<td>").Append(PyText.HtmlEscape(finishTexts, true)).Append("</td>")
                      .Append("<td><span class='badge ").Append(stClass).Append("'>").Append(PyText.HtmlEscape(status, true)).Append("</span></td>")
                      .Append("</tr>");
            }

            // Keeps the table body from being empty when there are no plans.
            if (pList.Count == 0)
            {
                // colspan 11 matches the header's eleven columns, so the message spans the full
                // table width.
                sbRows.Append("<tr><td colspan='11' style='text-align:center;color:var(--muted);padding:16px;'>").Append(en ? "No room book plans available." : "Planlanan mahal föyü bulunamadı.").Append("</td></tr>");
            }

            // Light colours sit on :root, and html.prm-dark or data-theme='dark' overrides the
            // same variables. Print rules force a white background, hide the button and set A4
            // landscape pages. The timestamp is local time when the page is built, and sbRows is
            // written into the body through its ToString.
            return
                "<!DOCTYPE html>\n"
                + "<html lang='" + (en ? "en" : "tr") + "'><head><meta charset='utf-8'/><title>" + PyText.HtmlEscape(title, true) + "</title>"
                + "<style>"
                + ":root{--bg:#F8FAFC;--surface:#FFFFFF;--surface-alt:#F1F5F9;--border:#CBD5E1;--text:#0F172A;--muted:#475569;--brand:#1763AB;--ok:#15803D;--ok-bg:#ECFDF5;--warn:#B45309;--warn-bg:#FFFBEB;--skip:#475569;--skip-bg:#E2E8F0;}"
                + "html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--surface:#111927;--surface-alt:#172235;--border:#263449;--text:#F8FAFC;--muted:#94A3B8;--brand:#38BDF8;--ok:#4ADE80;--ok-bg:rgba(16,185,129,0.2);--warn:#FBBF24;--warn-bg:rgba(245,158,11,0.2);--skip:#94A3B8;--skip-bg:#1E293B;}"
                + "*{box-sizing:border-box;}"
                + "body{margin:0;padding:24px;font-family:'Segoe UI',Inter,system-ui,sans-serif;background:var(--bg);color:var(--text);font-size:12.5px;}"
                + ".hero{background:linear-gradient(135deg,#0F294A 0%,#1763AB 100%);color:#FFFFFF;border-radius:12px;padding:18px 22px;margin-bottom:16px;display:flex;justify-content:space-between;align-items:flex-start;gap:12px;}"
                + ".hero-kicker{font-size:10.5px;font-weight:800;letter-spacing:0.08em;text-transform:uppercase;color:#BAE6FD;}"
                + ".hero h1{margin:4px 0 6px 0;font-size:20px;}"
                + ".hero p{margin:0;opacity:0.9;}"
                + ".hero-meta{text-align:right;font-size:11.5px;white-space:nowrap;}"
                + ".print-btn{margin-top:8px;padding:6px 12px;border:1px solid rgba(255,255,255,0.45);border-radius:6px;background:rgba(255,255,255,0.14);color:#FFFFFF;font-size:11.5px;font-weight:700;cursor:pointer;}"
                + ".kpis{display:grid;grid-template-columns:repeat(5,minmax(0,1fr));gap:10px;margin-bottom:16px;}"
                + ".kpi{background:var(--surface);border:1px solid var(--border);border-radius:10px;padding:12px 14px;}"
                + ".kpi-lbl{font-size:11px;font-weight:700;text-transform:uppercase;color:var(--muted);}"
                + ".kpi-val{font-size:20px;font-weight:800;color:var(--brand);margin-top:3px;}"
                + ".kpi-val.ok{color:var(--ok);}"
                + ".kpi-val.warn{color:var(--warn);}"
                + ".tbl-wrap{background:var(--surface);border:1px solid var(--border);border-radius:10px;overflow:hidden;}"
                + "table{width:100%;border-collapse:collapse;font-size:11.5px;}"
                + "th,td{padding:7px 9px;border-bottom:1px solid var(--border);text-align:left;}"
                + "th{background:var(--surface-alt);color:var(--muted);font-size:10.5px;text-transform:uppercase;}"
                + ".mono{font-family:Consolas,'Cascadia Mono',monospace;font-size:11px;}"
                + ".badge{display:inline-block;padding:2px 8px;border-radius:999px;font-size:10.5px;font-weight:700;}"
                + ".badge.ok{background:var(--ok-bg);color:var(--ok);}"
                + ".badge.warn{background:var(--warn-bg);color:var(--warn);}"
                + ".badge.skip{background:var(--skip-bg);color:var(--skip);}"
                + "@page{size:A4 landscape;margin:12mm;}"
                + "@media print{body{background:#FFFFFF !important;color:#0F172A !important;padding:0;}.print-btn{display:none !important;}.hero{-webkit-print-color-adjust:exact;print-color-adjust:exact;}.kpi,.tbl-wrap,tr{break-inside:avoid;}}"
                + "</style></head><body>"
                + "<header class='hero'>"
                + "<div><div class='hero-kicker'>VELTAVEX ROOM BOOK AUTOPILOT REPORT</div><h1>" + PyText.HtmlEscape(title, true) + "</h1><p>" + PyText.HtmlEscape(sub, true) + "</p></div>"
                + "<div class='hero-meta'><div>" + PyText.HtmlEscape(docTitleUnicode, true) + "</div><div>" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " | 1:" + opts.ViewScale.ToString(CultureInfo.InvariantCulture) + "</div><button type='button' class='print-btn' onclick='window.print()'>" + (en ? "Print / PDF" : "Yazdır / PDF") + "</button></div>"
                + "</header>"
                + "<section class='kpis'>"
                + "<div class='kpi'><div class='kpi-lbl'>" + (en ? "Planned Sheets" : "Planlanan Pafta") + "</div><div class='kpi-val'>" + pList.Count.ToString(CultureInfo.InvariantCulture) + "</div></div>"
                + "<div class='kpi'><div class='kpi-lbl'>" + (en ? "Ready (PASS)" : "Hazır (PASS)") + "</div><div class='kpi-val ok'>" + passCount.ToString(CultureInfo.InvariantCulture) + "</div></div>"
                + "<div class='kpi'><div class='kpi-lbl'>" + (en ? "Warnings" : "Uyarı (WARN)") + "</div><div class='kpi-val warn'>" + warnCount.ToString(CultureInfo.InvariantCulture) + "</div></div>"
                + "<div class='kpi'><div class='kpi-lbl'>" + (en ? "Skipped" : "Atlanan (SKIP)") + "</div><div class='kpi-val'>" + skipCount.ToString(CultureInfo.InvariantCulture) + "</div></div>"
                + "<div class='kpi'><div class='kpi-lbl'>" + (en ? "Total View Slots" : "Toplam Görünüm Slotu") + "</div><div class='kpi-val'>" + totalSlots.ToString(CultureInfo.InvariantCulture) + "</div></div>"
                + "</section>"
                + "<section class='tbl-wrap'><table>"
                + "<thead><tr><th>" + (en ? "Room ID" : "Mahal ID") + "</th><th>" + (en ? "No" : "No") + "</th><th>" + (en ? "Room Name" : "Mahal Adı") + "</th><th>" + (en ? "Level" : "Kat") + "</th><th>" + (en ? "Area" : "Alan") + "</th><th>" + (en ? "Sheet No" : "Pafta No") + "</th><th>" + (en ? "Sheet Name" : "Pafta Adı") + "</th><th>" + (en ? "Scale" : "Ölçek") + "</th><th>" + (en ? "Slots" : "Slot") + "</th><th>" + (en ? "Finishes (Floor / Wall / Ceiling)" : "Bitişler (Zemin / Duvar / Tavan)") + "</th><th>" + (en ? "Status" : "Durum") + "</th></tr></thead>"
                + "<tbody>" + sbRows + "</tbody>"
                + "</table></section></body></html>";
        }
    }
}
