/*
 * Builds one self-contained, printable HTML report from room label records. The text is in Turkish
 * by default and in English on request. The records are read into a list once, and Room3DNameMath
 * turns that list into a label elevation plan. The method then derives the KPI counts and writes
 * one table row per record, pairing each record with the plan entry at the same index. An optional
 * dry-run summary box is added, and everything is joined into a single string with inline CSS. The
 * file also declares a cancellation exception and two data holders for Revit room context and room
 * collection results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Room3DName
{
    /// <summary>
    /// Stateless helper with a single entry point. Each call builds the whole document and shares
    /// nothing between calls.
    /// </summary>
    public static class Room3DNameReportHtml
    {
        /// <summary>
        /// Builds a printable HTML executive report for 3D room labels.
        /// </summary>
        public static string BuildPrintableHtmlReport(
            IEnumerable<RoomLabelRecord> roomRecords,
            RoomLabelDryRunSummary dryRun = null,
            string lang = "tr",
            string projectTitle = null)
        {
            // Only "en" switches to English, after trimming and ignoring case. Null, blank or any
            // other code, such as "de", gives Turkish output.
            bool isEn = string.Equals((lang ?? "tr").Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // Null input becomes an empty list. Empty input gives zero KPIs and an empty table
            // body. The list is built once so the counts, the plan and the row loop all see the
            // same records in the same order.
            var list = (roomRecords ?? Enumerable.Empty<RoomLabelRecord>()).ToList();
            // The plan is read in two ways. Its Labels are matched to rows by position, and its
            // CollisionResolvedCount feeds the collision KPI. It must therefore be built from this
            // same list without reordering.
            var plan = Room3DNameMath.Plan3DRoomLabelElevationsAndCollisionOffsets(list, 1800d, 0.45);

            // A record counts as ready when its status, after TurkishText.ToUnicode, exactly
            // equals one of four values (case-sensitive). A null or empty status is treated as
            // "Ready".
            int ready = list.Count(r =>
            {
                string s = TurkishText.ToUnicode(string.IsNullOrEmpty(r.Status) ? "Ready" : r.Status, true);
                return s == "Ready" || s == "Created" || s == "Updated" || s == "Unchanged";
            });
            // Every record that is not ready counts as a warning. For example, 10 records with 7
            // ready give 3. The Math.Max keeps the figure from going below zero.
            int warns = Math.Max(0, list.Count - ready);
            // Counts records with a non-blank OwnedLabelId, whatever their status. This is why the
            // "Ready / Tracked" KPI can show, for example, 7 / 9.
            int placed = list.Count(r => !string.IsNullOrWhiteSpace(r.OwnedLabelId));
            // A blank project title falls back to a fixed model caption in the chosen language. A
            // given title is normalized here and HTML-escaped where it is written.
            string title = string.IsNullOrWhiteSpace(projectTitle) ? (isEn ? "Active Revit Model" : "Aktif Revit Modeli") : TurkishText.ToUnicode(projectTitle, true);

            var rows = new System.Text.StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                var r = list[i];
                // If the plan has fewer Labels than there are records, the remaining rows have no
                // placement and use the fallbacks below.
                var labelPlacement = i < plan.Labels.Count ? plan.Labels[i] : null;
                // The Z value is chosen in order: the plan's FinalZMm if non-zero, else the
                // record's BaseZMm if non-zero, else 1350. For example, a placement with FinalZMm
                // 0 and a record with BaseZMm 0 print "Z=1350 mm". A FinalZMm of 1512.6 prints
                // "Z=1513 mm" through the "0" format.
                double targetZ = labelPlacement != null && labelPlacement.FinalZMm != 0
                    ? labelPlacement.FinalZMm
                    : (r.BaseZMm != 0 ? r.BaseZMm : 1350.0);
                // The offset marker appears only when the plan reports that a nudge was applied to
                // this label.
                bool hasOffset = labelPlacement != null && labelPlacement.NudgeApplied;
                // Uses the same ready rule as the count above, so the badge colour matches the
                // KPIs. Changing one rule without the other makes them disagree.
                string shortW = TurkishText.ToUnicode(string.IsNullOrEmpty(r.Status) ? "Ready" : r.Status, true);
                bool isReady = shortW == "Ready" || shortW == "Created" || shortW == "Updated" || shortW == "Unchanged";

                // Every record text goes through ToUnicode and then HtmlEscape before it enters
                // the markup. Department, level and area show "-" when empty. RoomId, RoomNumber
                // and RoomName get no default. A present label id is prefixed with "#".
                rows.Append("<tr>")
                    .Append("<td class='mono'>").Append(PyText.HtmlEscape(TurkishText.ToUnicode(r.RoomId, true), true)).Append("</td>")
                    .Append("<td class='mono'>").Append(PyText.HtmlEscape(TurkishText.ToUnicode(r.RoomNumber, true), true)).Append("</td>")
                    .Append("<td><strong>").Append(PyText.HtmlEscape(TurkishText.ToUnicode(r.RoomName, true), true)).Append("</strong></td>")
                    .Append("<td>").Append(PyText.HtmlEscape(TurkishText.ToUnicode(string.IsNullOrEmpty(r.Department) ? "-" : r.Department, true), true)).Append("</td>")
                    .Append("<td>").Append(PyText.HtmlEscape(TurkishText.ToUnicode(string.IsNullOrEmpty(r.LevelName) ? "-" : r.LevelName, true), true)).Append("</td>")
                    .Append("<td class='mono'>").Append(PyText.HtmlEscape(TurkishText.ToUnicode(string.IsNullOrEmpty(r.AreaDisplay) ? "-" : r.AreaDisplay, true), true)).Append("</td>")
                    .Append("<td class='mono'>Z=").Append(targetZ.ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(" mm")
                    .Append(hasOffset ? (isEn ? " (Offset)" : " (+Ofset)") : string.Empty).Append("</td>")
                    .Append("<td class='mono'>").Append(string.IsNullOrWhiteSpace(r.OwnedLabelId) ? "-" : "#" + PyText.HtmlEscape(TurkishText.ToUnicode(r.OwnedLabelId, true), true)).Append("</td>")
                    .Append("<td><span class='badge ").Append(isReady ? "ok" : "warn").Append("'>").Append(PyText.HtmlEscape(shortW, true)).Append("</span></td>")
                    .Append("</tr>");
            }

            // With no dry-run summary this stays empty, so the preflight section is left out of
            // the output entirely.
            string dryBox = string.Empty;
            if (dryRun != null)
            {
                // The four counts are written with invariant culture so digits do not depend on
                // the machine locale. The labels are fixed literals and are inserted unescaped.
                dryBox = "<section class='dry-box'><h2>" + (isEn ? "Dry-Run Synchronization Preflight" : "Dry-Run Senkronizasyon Ön İzlemesi") + "</h2>"
                    + "<div class='dry-grid'>"
                    + "<div><span>" + (isEn ? "Will Create" : "Yeni Oluşturulacak") + "</span><strong>" + dryRun.WillCreate.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</strong></div>"
                    + "<div><span>" + (isEn ? "Will Update" : "Güncellenecek") + "</span><strong>" + dryRun.WillUpdate.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</strong></div>"
                    + "<div><span>" + (isEn ? "Unchanged" : "Değişmeyecek") + "</span><strong>" + dryRun.WillLeaveUnchanged.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</strong></div>"
                    + "<div><span>" + (isEn ? "Orphans To Delete" : "Silinecek Yetim Etiket") + "</span><strong>" + dryRun.WillDeleteOrphans.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</strong></div>"
                    + "</div></section>";
            }

            // The titles are fixed per language but are still HTML-escaped wherever they are
            // inserted.
            string mainTitle = isEn ? "3D Room Name — Executive Label & Elevation Report" : "3D Room Name — 3B Mahal Etiketi ve Z-Kotu Raporu";
            string subTitle = isEn ? "3D label readiness, anti-collision Z-staggering plan, and VeltavexRoomLabelV1 ownership inventory." : "3B mahal etiketi hazırlık durumu, çakışma önleme Z-kotu planı ve VeltavexRoomLabelV1 sahiplik envanteri.";

            // Assembles the document: inline CSS, a header with the title, local timestamp and
            // print button, four KPI cards, the optional dry-run box, and the table with the rows
            // built above. Light colours sit in :root variables, and dark values apply when the
            // html element has class prm-dark or data-theme='dark'; this method sets neither.
            // Print rules use A4 landscape, hide the button and avoid breaking rows across pages.
            return "<!DOCTYPE html>\n<html lang='" + (isEn ? "en" : "tr") + "'><head><meta charset='utf-8'/><title>" + PyText.HtmlEscape(mainTitle, true) + "</title>"
                + "<style>"
                + ":root{--bg:#F8FAFC;--surface:#FFFFFF;--surface-alt:#F1F5F9;--border:#CBD5E1;--text:#0F172A;--muted:#475569;--brand:#1763AB;--ok:#059669;--ok-bg:#ECFDF5;--warn:#D97706;--warn-bg:#FFFBEB;}"
                + "html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--surface:#111927;--surface-alt:#172235;--border:#263449;--text:#F8FAFC;--muted:#94A3B8;--brand:#60A5FA;--ok:#34D399;--ok-bg:rgba(16,185,129,0.18);--warn:#FBBF24;--warn-bg:rgba(245,158,11,0.18);}"
                + "*{box-sizing:border-box;}"
                + "body{margin:0;padding:24px;font-family:'Segoe UI',Inter,system-ui,sans-serif;background:var(--bg);color:var(--text);}"
                + ".hero{background:linear-gradient(135deg,#0F294A 0%,#1763AB 100%);color:#FFFFFF;border-radius:12px;padding:18px 22px;margin-bottom:16px;display:flex;justify-content:space-between;align-items:flex-start;gap:14px;}"
                + ".hero-kicker{font-size:10.5px;font-weight:800;letter-spacing:0.08em;text-transform:uppercase;opacity:0.85;}"
                + ".hero h1{margin:4px 0 6px 0;font-size:20px;}.hero p{margin:0;font-size:12.5px;opacity:0.9;}"
                + ".hero-meta{text-align:right;font-size:11.5px;opacity:0.92;white-space:nowrap;}"
                + ".print-btn{margin-top:8px;padding:6px 12px;border:1px solid rgba(255,255,255,0.45);border-radius:6px;background:rgba(255,255,255,0.14);color:#FFFFFF;font-size:11.5px;font-weight:700;cursor:pointer;}"
                + ".kpis{display:grid;grid-template-columns:repeat(4,minmax(0,1fr));gap:12px;margin-bottom:16px;}"
                + ".kpi{background:var(--surface);border:1px solid var(--border);border-radius:10px;padding:12px 14px;}"
                + ".kpi-lbl{font-size:11px;font-weight:700;text-transform:uppercase;color:var(--muted);}"
                + ".kpi-val{font-size:22px;font-weight:800;color:var(--brand);margin-top:4px;}.kpi-val.ok{color:var(--ok);}.kpi-val.warn{color:var(--warn);}"
                + ".dry-box{background:var(--surface);border:1px solid var(--border);border-left:4px solid var(--brand);border-radius:10px;padding:12px 16px;margin-bottom:16px;break-inside:avoid;}"
                + ".dry-box h2{margin:0 0 8px 0;font-size:13px;}.dry-grid{display:grid;grid-template-columns:repeat(4,minmax(0,1fr));gap:10px;font-size:12px;}"
                + ".dry-grid span{display:block;color:var(--muted);font-size:11px;}.dry-grid strong{font-size:16px;}"
                + ".tbl-wrap{background:var(--surface);border:1px solid var(--border);border-radius:10px;overflow:hidden;}"
                + "table{width:100%;border-collapse:collapse;font-size:12px;}th,td{padding:8px 10px;border-bottom:1px solid var(--border);text-align:left;}"
                + "th{background:var(--surface-alt);color:var(--muted);font-size:10.5px;text-transform:uppercase;letter-spacing:0.04em;}"
                + ".mono{font-family:Consolas,'Cascadia Mono',monospace;font-size:11.5px;}"
                + ".badge{display:inline-block;padding:2px 8px;border-radius:999px;font-size:11px;font-weight:700;}"
                + ".badge.ok{background:var(--ok-bg);color:var(--ok);}.badge.warn{background:var(--warn-bg);color:var(--warn);}"
                + "@page{size:A4 landscape;margin:12mm;}"
                + "@media print{body{background:#FFFFFF !important;color:#0F172A !important;padding:0;}.print-btn{display:none !important;}.hero{-webkit-print-color-adjust:exact;print-color-adjust:exact;}.kpi,.dry-box,.tbl-wrap{box-shadow:none !important;break-inside:avoid;}tr{break-inside:avoid;}}"
                + "</style></head><body>"
                + "<header class='hero'><div><div class='hero-kicker'>VELTAVEX STUDIO EXECUTIVE REPORT</div><h1>" + PyText.HtmlEscape(mainTitle, true) + "</h1><p>" + PyText.HtmlEscape(subTitle, true) + "</p></div>"
                + "<div class='hero-meta'><div>" + PyText.HtmlEscape(title, true) + "</div><div>" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "</div>"
                + "<button type='button' class='print-btn' onclick='window.print()'>" + (isEn ? "Print / PDF" : "Yazdır / PDF") + "</button></div></header>"
                + "<section class='kpis'>"
                + "<div class='kpi'><div class='kpi-lbl'>" + (isEn ? "Total Rooms" : "Toplam Mahal") + "</div><div class='kpi-val'>" + list.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</div></div>"
                + "<div class='kpi'><div class='kpi-lbl'>" + (isEn ? "Ready / Tracked" : "Hazır / Sahipli") + "</div><div class='kpi-val ok'>" + ready.ToString(System.Globalization.CultureInfo.InvariantCulture) + " / " + placed.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</div></div>"
                + "<div class='kpi'><div class='kpi-lbl'>" + (isEn ? "Skipped / Warnings" : "Atlanan / Uyarı") + "</div><div class='kpi-val warn'>" + warns.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</div></div>"
                + "<div class='kpi'><div class='kpi-lbl'>" + (isEn ? "Collision Offsets" : "Çakışma Ofseti") + "</div><div class='kpi-val'>" + plan.CollisionResolvedCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</div></div>"
                + "</section>"
                + dryBox
                + "<section class='tbl-wrap'><table><thead><tr><th>" + (isEn ? "Room ID" : "Mahal ID") + "</th><th>" + (isEn ? "Number" : "Mahal No") + "</th><th>" + (isEn ? "Room Name" : "Mahal Adı") + "</th><th>" + (isEn ? "Department" : "Departman") + "</th><th>" + (isEn ? "Level" : "Kat") + "</th><th>" + (isEn ? "Area" : "Alan") + "</th><th>" + (isEn ? "Target 3D Z" : "Hedef 3B Z-Kotu") + "</th><th>" + (isEn ? "Owned Label" : "Etiket ID") + "</th><th>" + (isEn ? "Status" : "Durum") + "</th></tr></thead><tbody>" + rows + "</tbody></table></section>"
                + "</body></html>";
        }
    }

    /// <summary>
    /// Derives from OperationCanceledException, so any handler that catches
    /// OperationCanceledException also catches this room label cancellation.
    /// </summary>
    public sealed class RoomLabelCancelledError : OperationCanceledException
    {
        /// <summary>
        /// The message is passed to the base exception unchanged.
        /// </summary>
        public RoomLabelCancelledError(string message) : base(message) { }
    }

    /// <summary>
    /// Holds the phase and design option ids for a room and the active option id. Each one starts
    /// as InvalidElementId rather than null.
    /// </summary>
    public sealed class RoomContextInfo
    {
        public Autodesk.Revit.DB.ElementId RoomPhaseId { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public Autodesk.Revit.DB.ElementId RoomOptionId { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public Autodesk.Revit.DB.ElementId ActiveOptionId { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
    }

    /// <summary>
    /// Holds the rooms that were collected, plus one counter for each reason a room was skipped.
    /// </summary>
    public sealed class RoomCollectionResult
    {
        /// <summary>
        /// Starts as an empty list, so callers can add to it or enumerate it without a null check
        /// unless it is replaced.
        /// </summary>
        public List<Autodesk.Revit.DB.Architecture.Room> Rooms { get; set; } = new List<Autodesk.Revit.DB.Architecture.Room>();
        /// <summary>
        /// The skip counters start at zero and are only changed by whoever fills this result.
        /// </summary>
        public int SkippedUnplacedRooms { get; set; }
        public int SkippedInvalidRooms { get; set; }
        public int SkippedContextRooms { get; set; }
        public int SkippedUnavailableRooms { get; set; }
    }
}
