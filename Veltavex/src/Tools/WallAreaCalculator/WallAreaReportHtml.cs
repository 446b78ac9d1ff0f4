/*
 * Builds a standalone, printable HTML report of wall areas, opening deductions and masonry
 * quantities from measured wall rows. Render passes the rows and block, joint and plaster sizes to
 * WallAreaMath.SerializeWallAreaStudioPayload. It then reads totals from the payload's "kpis"
 * dictionary, per-wall dictionaries from "rows", and ready-made SVG markup from "deduction_svg".
 * Level and type groupings are built from those per-wall rows and drawn by RenderBreakdownSection,
 * and KpiCard draws the summary tiles. Every label is picked in Turkish or English by one language
 * flag, and the finished page goes through a branding step before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;

namespace Veltavex.Tools.WallAreaCalculator
{
    /// <summary>
    /// Stateless renderer: each call builds its page in a local StringBuilder and keeps no data
    /// between calls.
    /// </summary>
    public static class WallAreaReportHtml
    {
        /// <summary>
        /// Turns the raw rows into one HTML string in a fixed order: head and styles, hero header,
        /// KPI tiles, level and type breakdowns, then the wall-by-wall schedule. The area formatter
        /// and unit arguments are only forwarded to the payload serializer, which produces the
        /// display strings shown here.
        /// </summary>
        public static string Render(IEnumerable<object> rows,
            string scopeLabel = "All Walls",
            string modelTitle = "Revit BIM Model",
            bool useGrossArea = false,
            double blockLengthMm = 390,
            double blockHeightMm = 190,
            double wallThicknessMm = 200,
            double mortarJointMm = 10,
            double plasterThicknessMm = 20,
            Func<double, string> formatAreaFromSqFt = null,
            string lang = "tr",
            string displayUnit = "auto",
            string projectAreaUnitMode = "m2")
        {
            // English is chosen only when lang, once trimmed, equals "en" in any letter case.
            // Null, blank or any other value gives Turkish.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // Label selector used for every visible string: the Turkish text is given first and
            // the English text second.
            string T(string tr, string en) => isEn ? en : tr;
            string outputLang = isEn ? "en" : "tr";
            // The resolved unit is used only for the breakdown tables and their column headers.
            // The raw displayUnit is still forwarded to the serializer below.
            string effectiveUnit = WallAreaMath.ResolveEffectiveDisplayUnit(displayUnit, projectAreaUnitMode);
            string unitSym = WallAreaMath.GetAreaUnitSymbol(effectiveUnit);

            // All area and quantity arithmetic happens inside the serializer. This method only
            // reads and formats what the serializer returns.
            var payload = WallAreaMath.SerializeWallAreaStudioPayload(
                rows, scopeLabel, null, "", useGrossArea, formatAreaFromSqFt,
                blockLengthMm, blockHeightMm, wallThicknessMm, mortarJointMm, plasterThicknessMm, "", outputLang, displayUnit, projectAreaUnitMode);

            // The "kpis" entry is cast straight to a dictionary, so the payload must contain it.
            var kpis = (Dictionary<string, object>)payload["kpis"];
            // If "rows" is missing or is not a list of dictionaries, an empty list is used. The
            // schedule then shows its "no measured walls" note instead of a table.
            var payloadRows = payload.TryGetValue("rows", out object rowsObj) && rowsObj is List<Dictionary<string, object>> rowList ? rowList : new List<Dictionary<string, object>>();
            // The breakdowns are rebuilt from the per-wall rows. The first tuple item groups walls
            // by level and the second groups them by wall type.
            var breakdowns = WallAreaMath.BuildLevelAndTypeBreakdown(payloadRows);
            var levelBreakdown = breakdowns.Item1;
            var typeBreakdown = breakdowns.Item2;

            // A blank title falls back to the default title. A blank scope falls back to a
            // localized "all model walls" label, not to the English default parameter value.
            string safeModelTitle = string.IsNullOrWhiteSpace(modelTitle) ? "Revit BIM Model" : modelTitle.Trim();
            string safeScope = string.IsNullOrWhiteSpace(scopeLabel) ? T("Tüm Model Duvarları", "All Model Walls") : scopeLabel.Trim();

            // Each count is read with 0 as the fallback value and narrowed from long to int.
            int wallCount = (int)WallAreaMath.ToLong(kpis["wall_count"], 0L);
            int wallsWithIntCount = (int)WallAreaMath.ToLong(kpis["walls_with_openings_count"], 0L);
            int totalIntCount = (int)WallAreaMath.ToLong(kpis["total_insert_count"], 0L);
            int highVoidCount = (int)WallAreaMath.ToLong(kpis["high_void_wall_count"], 0L);

            string grossDisp = TurkishText.ToUnicode(kpis["total_gross_disp"], true);
            // All leading minus signs are stripped here because the deduction tile adds exactly
            // one "-" itself. A stored "-12.50" therefore displays as "-12.50", not "--12.50".
            string cutDisp = TurkishText.ToUnicode(kpis["total_cut_disp"], true).TrimStart('-');
            string netDisp = TurkishText.ToUnicode(kpis["total_net_disp"], true);

            double avgVoid = WallAreaMath.ToDouble(kpis["average_void_ratio_pct"], 0d);
            int totalBlocks = (int)WallAreaMath.ToLong(kpis["total_masonry_blocks"], 0L);
            double totalMortar = WallAreaMath.ToDouble(kpis["total_laying_mortar_m3"], 0d);
            double totalPlasterVol = WallAreaMath.ToDouble(kpis["total_double_sided_plaster_m3"], 0d);
            double totalPaintArea = WallAreaMath.ToDouble(kpis["total_double_sided_paint_m2"], 0d);

            // Kept as raw markup and appended unescaped inside the header, because it is SVG
            // content and not text.
            string svgDonut = TurkishText.ToUnicode(payload["deduction_svg"], true);

            var html = new System.Text.StringBuilder();
            // The styles declare colour variables for a light theme and override them for a dark
            // theme (the prm-dark class or data-theme='dark'). Print rules target A4 landscape and
            // hide anything marked no-print.
            html.Append("<!DOCTYPE html><html lang=\"").Append(outputLang).Append("\"><head><meta charset=\"utf-8\" />")
                .Append("<title>").Append(EscapeHtml(safeModelTitle)).Append(" — ").Append(EscapeHtml(T("Duvar Alanı & BOQ Metraj Raporu", "Wall Area & BOQ Takeoff Report"))).Append("</title>")
                .Append("<style>")
                .Append(":root{--wa-bg:#F4F7FB;--wa-card:#FFFFFF;--wa-alt:#F8FAFC;--wa-ink:#0F172A;--wa-muted:#475569;--wa-line:#DCE3EC;--wa-brand:#1763AB;--wa-amber:#B45309;--wa-amber-bg:#FFFBEB;--wa-amber-bd:#FDE68A;--wa-good:#047857;}")
                .Append("html.prm-dark,html[data-theme='dark']{--wa-bg:#0B111E;--wa-card:#111927;--wa-alt:#172235;--wa-ink:#F8FAFC;--wa-muted:#CBD5E1;--wa-line:#263449;--wa-brand:#60A5FA;--wa-amber:#FCD34D;--wa-amber-bg:#29200E;--wa-amber-bd:#D97706;--wa-good:#34D399;}")
                .Append("*{box-sizing:border-box;}body{font:12.5px/1.45 'Segoe UI',system-ui,sans-serif;margin:0;padding:22px;background:var(--wa-bg);color:var(--wa-ink);}")
                .Append(".rpt-wrap{max-width:1320px;margin:0 auto;}")
                .Append(".rpt-hero{display:flex;align-items:center;justify-content:space-between;gap:18px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1D4ED8 100%);color:#FFFFFF;padding:20px 24px;border-radius:14px;margin-bottom:16px;}")
                .Append(".rpt-hero h1{margin:0 0 6px 0;font-size:19px;color:#FFFFFF;}")
                .Append(".rpt-hero p{margin:0;color:#CBD5E1;font-size:12px;}")
                .Append(".rpt-pills{display:flex;flex-wrap:wrap;gap:6px;margin-top:10px;}")
                .Append(".rpt-pill{display:inline-flex;align-items:center;padding:3px 9px;border-radius:999px;font-size:11px;font-weight:600;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.22);}")
                .Append(".rpt-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(190px,1fr));gap:11px;margin-bottom:16px;}")
                .Append(".rpt-kpi{background:var(--wa-card);border:1px solid var(--wa-line);border-top:3px solid var(--wa-brand);border-radius:10px;padding:12px 14px;break-inside:avoid;}")
                .Append(".rpt-kpi.warn{border-top-color:#D97706;background:var(--wa-amber-bg);border-color:var(--wa-amber-bd);}")
                .Append(".rpt-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.4px;color:var(--wa-muted);}")
                .Append(".rpt-kpi-val{font-size:20px;font-weight:800;margin-top:4px;color:var(--wa-ink);}")
                .Append(".rpt-kpi-sub{font-size:11px;color:var(--wa-muted);margin-top:3px;font-weight:600;}")
                .Append(".rpt-grid{display:grid;grid-template-columns:1fr 1fr;gap:14px;margin-bottom:16px;}")
                .Append("@media(max-width:920px){.rpt-grid{grid-template-columns:1fr;}}")
                .Append(".rpt-sec{background:var(--wa-card);border:1px solid var(--wa-line);border-radius:12px;padding:14px 16px;margin-bottom:16px;break-inside:avoid;}")
                .Append(".rpt-sec h2{margin:0 0 10px 0;font-size:14px;color:var(--wa-brand);}")
                .Append("table{width:100%;border-collapse:collapse;font-size:11.5px;}")
                .Append("th{background:var(--wa-alt);color:var(--wa-ink);font-size:10.5px;text-transform:uppercase;text-align:left;padding:7px 9px;border-bottom:1px solid var(--wa-line);}")
                .Append("td{padding:7px 9px;border-bottom:1px solid var(--wa-line);vertical-align:top;}")
                .Append(".bar-track{height:7px;background:var(--wa-alt);border-radius:999px;overflow:hidden;border:1px solid var(--wa-line);min-width:60px;}")
                .Append(".bar-fill{height:100%;background:var(--wa-brand);border-radius:999px;}")
                .Append(".badge-minha{display:inline-block;padding:1px 6px;border-radius:999px;font-size:10.5px;font-weight:700;background:var(--wa-amber-bg);color:var(--wa-amber);border:1px solid var(--wa-amber-bd);}")
                .Append(".rpt-note{font-size:11.5px;color:var(--wa-muted);margin:8px 0 0 0;}")
                .Append("@page{size:A4 landscape;margin:11mm;}")
                .Append("@media print{body{background:#FFFFFF;color:#000000;padding:0;}.rpt-sec,.rpt-kpi{break-inside:avoid;box-shadow:none;}.rpt-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact;}.no-print{display:none!important;}}")
                .Append("</style></head><body><div class=\"rpt-wrap\">");

            // The generation time uses the local clock, formatted with the invariant culture so
            // the output is the same in either language. The pills echo the BOQ basis (gross or
            // net) and the block, wall, joint and plaster sizes, rounded to whole millimetres.
            html.Append("<header class=\"rpt-hero\"><div>")
                .Append("<h1>").Append(EscapeHtml(safeModelTitle)).Append(" — ").Append(EscapeHtml(T("Duvar Alanı, Minha Kesintisi & BOQ Metraj Raporu", "Wall Area, Opening Deduction & BOQ Takeoff Report"))).Append("</h1>")
                .Append("<p>").Append(EscapeHtml(T("Tarih", "Generated"))).Append(": ").Append(EscapeHtml(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))
                .Append(" &bull; ").Append(EscapeHtml(T("Kapsam", "Scope"))).Append(": ").Append(EscapeHtml(safeScope)).Append("</p>")
                .Append("<div class=\"rpt-pills\">")
                .Append("<span class=\"rpt-pill\">").Append(EscapeHtml(useGrossArea ? T("BOQ Bazı: Brüt Alan", "BOQ Basis: Gross Area") : T("BOQ Bazı: Net Alan (Minhalı)", "BOQ Basis: Net Area (Deducted)"))).Append("</span>")
                .Append("<span class=\"rpt-pill\">").Append(EscapeHtml(string.Format(CultureInfo.InvariantCulture, "{0}: {1:0}x{2:0}x{3:0} mm", T("Blok / Duvar", "Block / Wall"), blockLengthMm, blockHeightMm, wallThicknessMm))).Append("</span>")
                .Append("<span class=\"rpt-pill\">").Append(EscapeHtml(string.Format(CultureInfo.InvariantCulture, "{0}: {1:0} mm | {2}: {3:0} mm", T("Derz", "Joint"), mortarJointMm, T("Sıva", "Plaster"), plasterThicknessMm))).Append("</span>")
                .Append("</div></div><div style=\"min-width:270px;max-width:320px;flex-shrink:0;\">").Append(svgDonut).Append("</div></header>");

            // Only the opening-deduction tile is drawn with the amber warning style. Its sub-line
            // shows the average void ratio to one decimal and the count of high-void walls, with
            // the percent sign before the number in Turkish and after it in English.
            html.Append("<div class=\"rpt-kpis\">")
                .Append(KpiCard(T("Ölçülen Duvar", "Measured Walls"), wallCount.ToString(CultureInfo.InvariantCulture), string.Format(CultureInfo.InvariantCulture, T("{0} duvarda {1} boşluk", "{1} opening(s) in {0} wall(s)"), wallsWithIntCount, totalIntCount), false))
                .Append(KpiCard(T("Toplam Brüt Alan", "Total Gross Area"), grossDisp, T("Boşluksuz (Without Inserts)", "Without Detected Inserts"), false))
                .Append(KpiCard(T("Kapı / Pencere Minha", "Opening Deduction"), "-" + cutDisp, string.Format(CultureInfo.InvariantCulture, T("Ort. Boşluk: %{0:F1} ({1} yüksek)", "Avg Void: {0:F1}% ({1} high)"), avgVoid, highVoidCount), true))
                .Append(KpiCard(T("Toplam Net Alan", "Total Net Area"), netDisp, T("Boşluklar Düşülmüş", "Openings Deducted"), false))
                .Append(KpiCard(T("Briket / Tuğla (+%5)", "Masonry Blocks (+5%)"), string.Format(CultureInfo.InvariantCulture, "{0} {1}", totalBlocks, T("Adet", "pcs")), T("Modüler Duvar Örgü", "Modular Masonry"), false))
                .Append(KpiCard(T("Harç / Sıva & Boya", "Mortar / Plaster & Paint"), string.Format(CultureInfo.InvariantCulture, "{0:F2} / {1:F2} m³", totalMortar, totalPlasterVol), string.Format(CultureInfo.InvariantCulture, "{0}: {1:F1} m²", T("Çift Yüz Boya", "Double-Sided Paint"), totalPaintArea), false))
                .Append("</div>");

            // The 0.0001 floor keeps the share division below finite when the total net area is
            // zero. Example: a level with 25 m² net out of a 100 m² total shows a 25.0% share.
            double grandNetM2 = Math.Max(0.0001, WallAreaMath.ToDouble(kpis["total_net_m2"], 0d));
            html.Append("<div class=\"rpt-grid\">")
                .Append(RenderBreakdownSection(T("Kat Bazlı Duvar Metrajı", "Wall Area by Level"), T("Kat", "Level"), levelBreakdown, grandNetM2, isEn, effectiveUnit, unitSym))
                .Append(RenderBreakdownSection(T("Duvar Tipi Bazlı Metraj", "Wall Area by Type"), T("Duvar Tipi", "Wall Type"), typeBreakdown, grandNetM2, isEn, effectiveUnit, unitSym))
                .Append("</div>");

            // The heading count is the full number of rows, even when the table below is cut
            // short.
            html.Append("<section class=\"rpt-sec\"><h2>").Append(EscapeHtml(string.Format(CultureInfo.InvariantCulture, "{0} ({1})", T("Duvar Bazlı Detaylı Metraj & BOQ Çizelgesi", "Wall-by-Wall Area & BOQ Schedule"), payloadRows.Count))).Append("</h2>");
            if (payloadRows.Count == 0)
            {
                html.Append("<p class=\"rpt-note\">").Append(EscapeHtml(T("Raporlanacak ölçülmüş duvar bulunamadı.", "No measured walls available to report."))).Append("</p>");
            }
            else
            {
                html.Append("<table><thead><tr>")
                    .Append("<th>").Append(EscapeHtml(T("Duvar (ID)", "Wall (ID)"))).Append("</th>")
                    .Append("<th>").Append(EscapeHtml(T("Tip / Kat", "Type / Level"))).Append("</th>")
                    .Append("<th>").Append(EscapeHtml(T("Brüt Alan", "Gross Area"))).Append("</th>")
                    .Append("<th>").Append(EscapeHtml(T("Minha Kesinti", "Opening Cut"))).Append("</th>")
                    .Append("<th>").Append(EscapeHtml(T("Net Alan", "Net Area"))).Append("</th>")
                    .Append("<th>").Append(EscapeHtml(T("Boşluk %", "Void %"))).Append("</th>")
                    .Append("<th>").Append(EscapeHtml(T("Blok / Harç / Sıva / Boya", "Blocks / Mortar / Plaster / Paint"))).Append("</th>")
                    .Append("<th>").Append(EscapeHtml(T("Not", "Note"))).Append("</th>")
                    .Append("</tr></thead><tbody>");

                // At most 1500 walls are written, which keeps the printable page bounded. The note
                // after the table tells the reader when rows were left out.
                foreach (var rDict in payloadRows.Take(1500))
                {
                    // Every field is optional. A missing key yields null, so the conversion falls
                    // back to 0, an empty string or "-".
                    double cutM2 = WallAreaMath.ToDouble(rDict.TryGetValue("cut_m2", out var cm) ? cm : null, 0d);
                    double voidRatio = WallAreaMath.ToDouble(rDict.TryGetValue("void_ratio_pct", out var vr) ? vr : null, 0d);
                    int insertCount = (int)WallAreaMath.ToLong(rDict.TryGetValue("insert_count", out var ic) ? ic : null, 0L);
                    int blocks = (int)WallAreaMath.ToLong(rDict.TryGetValue("blocks", out var bl) ? bl : null, 0L);
                    double mortar = WallAreaMath.ToDouble(rDict.TryGetValue("mortar", out var mt) ? mt : null, 0d);
                    double plaster = WallAreaMath.ToDouble(rDict.TryGetValue("plaster", out var pl) ? pl : null, 0d);
                    double paint = WallAreaMath.ToDouble(rDict.TryGetValue("paint", out var pt) ? pt : null, 0d);
                    string wallType = TurkishText.ToUnicode(rDict.TryGetValue("wall_type", out var wt) ? wt : string.Empty, true);
                    string levelName = TurkishText.ToUnicode(rDict.TryGetValue("level_name", out var lv) ? lv : string.Empty, true);
                    string cutStr = TurkishText.ToUnicode(rDict.TryGetValue("cut_str", out var cs) ? cs : "-", true);
                    // The number of inserts is appended to the cut text. For example, a cut string
                    // "X" with 2 inserts becomes "X (2)".
                    if (insertCount > 0) cutStr += string.Format(CultureInfo.InvariantCulture, " ({0})", insertCount);

                    // The type/level cell shows "Type / Level" when both are present, only the one
                    // that is present otherwise, and an empty cell when neither is present.
                    html.Append("<tr><td><strong>").Append(EscapeHtml(rDict.TryGetValue("wid_label", out var wid) ? wid : "-")).Append("</strong></td>")
                        .Append("<td>").Append(EscapeHtml(string.IsNullOrEmpty(levelName) ? wallType : (string.IsNullOrEmpty(wallType) ? levelName : wallType + " / " + levelName))).Append("</td>")
                        .Append("<td>").Append(EscapeHtml(rDict.TryGetValue("gross_str", out var gs) ? gs : "-")).Append("</td>")
                        .Append("<td>").Append(cutM2 > 0.0001 ? "<span class=\"badge-minha\">" + EscapeHtml(cutStr) + "</span>" : EscapeHtml(cutStr)).Append("</td>")
                        .Append("<td><strong>").Append(EscapeHtml(rDict.TryGetValue("net_str", out var ns) ? ns : "-")).Append("</strong></td>")
                        .Append("<td>").Append(isEn ? voidRatio.ToString("F1", CultureInfo.InvariantCulture) + "%" : "%" + voidRatio.ToString("F1", CultureInfo.InvariantCulture)).Append("</td>")
                        .Append("<td>").Append(EscapeHtml(string.Format(CultureInfo.InvariantCulture, "{0} {1} | {2:F2} m³ | {3:F2} m³ | {4:F1} m²", blocks, T("Ad.", "pcs"), mortar, plaster, paint))).Append("</td>")
                        .Append("<td>").Append(EscapeHtml(rDict.TryGetValue("note", out var nt) ? nt : string.Empty)).Append("</td></tr>");
                }

                html.Append("</tbody></table>");
                // The note is written only when rows were dropped by the 1500-row limit. It points
                // the reader to the CSV or Excel export for the full list.
                if (payloadRows.Count > 1500)
                {
                    html.Append("<p class=\"rpt-note\">").Append(EscapeHtml(string.Format(CultureInfo.InvariantCulture, T("İlk {0} duvar yazdırılabilir rapora eklendi (toplam {1}). Tam metraj için CSV veya Excel dışa aktarımını kullanın.", "First {0} walls shown in printable report (total {1}). Export CSV or Excel for the full schedule."), 1500, payloadRows.Count))).Append("</p>");
                }
            }

            html.Append("</section></div></body></html>");

            // The branding step receives the complete document string, so it runs only after the
            // closing tags have been written.
            return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(html.ToString(), 24);
        }

        /// <summary>
        /// Escapes the label, value and sub-line before writing them. A true warn flag adds the
        /// "warn" class, which switches the tile to the amber colours.
        /// </summary>
        private static string KpiCard(string label, string value, string sub, bool warn)
        {
            return $"<div class=\"rpt-kpi{(warn ? " warn" : string.Empty)}\"><div class=\"rpt-kpi-lbl\">{WallAreaMath.HtmlEscape(label)}</div><div class=\"rpt-kpi-val\">{WallAreaMath.HtmlEscape(value)}</div><div class=\"rpt-kpi-sub\">{WallAreaMath.HtmlEscape(sub)}</div></div>";
        }

        /// <summary>
        /// Draws one grouped table, used for both the level and the type breakdowns. Share % is
        /// always computed from m² against the report-wide net total, so it does not change with
        /// the display unit.
        /// </summary>
        private static string RenderBreakdownSection(string title, string keyHeader, List<Dictionary<string, object>> groups, double grandNetM2, bool isEn, string effectiveUnit, string unitSymbol)
        {
            string T(string tr, string en) => isEn ? en : tr;
            var sb = new System.Text.StringBuilder();
            sb.Append("<section class=\"rpt-sec\"><h2>").Append(WallAreaMath.HtmlEscape(title)).Append("</h2>");
            // An empty grouping still produces a closed section with a "no entries" note. This
            // keeps the two-column grid in the caller balanced.
            if (groups.Count == 0)
            {
                sb.Append("<p class=\"rpt-note\">").Append(WallAreaMath.HtmlEscape(T("Kayıt yok.", "No entries."))).Append("</p></section>");
                return sb.ToString();
            }

            sb.Append("<table><thead><tr><th>").Append(WallAreaMath.HtmlEscape(keyHeader)).Append("</th><th>").Append(WallAreaMath.HtmlEscape(T("Adet", "Count"))).Append("</th><th>")
              .Append(WallAreaMath.HtmlEscape("Net (" + unitSymbol + ")")).Append("</th><th>")
              .Append(WallAreaMath.HtmlEscape(T("Minha (" + unitSymbol + ")", "Cut (" + unitSymbol + ")")))
              .Append("</th><th>").Append(WallAreaMath.HtmlEscape(T("Pay %", "Share %"))).Append("</th></tr></thead><tbody>");

            // Only the first 25 groups are drawn, in the order the breakdown builder returned
            // them. Groups after the 25th are not shown and are not summarised.
            foreach (var g in groups.Take(25))
            {
                string name = TurkishText.ToUnicode(g.TryGetValue("name", out var nm) ? nm : "-", true);
                int count = (int)WallAreaMath.ToLong(g.TryGetValue("wall_count", out var wc) ? wc : 0, 0L);
                double netM2 = WallAreaMath.ToDouble(g.TryGetValue("net_m2", out var nm2) ? nm2 : 0.0, 0d);
                double cutM2 = WallAreaMath.ToDouble(g.TryGetValue("cut_m2", out var cm2) ? cm2 : 0.0, 0d);
                // Stored square-foot values are preferred. When they are absent, or fall back on
                // conversion, m² is divided by 0.09290304 (the m² in one square foot), so 9.290304
                // m² becomes 100 sq ft.
                double netSqFt = g.TryGetValue("net_sqft", out var nqf) ? WallAreaMath.ToDouble(nqf, netM2 / 0.09290304) : (netM2 / 0.09290304);
                double cutSqFt = g.TryGetValue("cut_sqft", out var cqf) ? WallAreaMath.ToDouble(cqf, cutM2 / 0.09290304) : (cutM2 / 0.09290304);
                
                // Both values are converted from square feet into the resolved display unit and
                // printed with two decimals.
                double displayNet = WallAreaMath.ConvertSqFtToDisplayUnit(netSqFt, effectiveUnit);
                double displayCut = WallAreaMath.ConvertSqFtToDisplayUnit(cutSqFt, effectiveUnit);
                // The share is clamped to 0–100, so the bar width stays valid even if a group's
                // net exceeds the floored total. Example: with a 0 total (floored to 0.0001) and a
                // 5 m² group, the raw result is far above 100 and is shown as 100.0%.
                double sharePct = Math.Max(0.0, Math.Min(100.0, (netM2 / grandNetM2) * 100.0));
                sb.Append("<tr><td><strong>").Append(WallAreaMath.HtmlEscape(name)).Append("</strong></td><td>").Append(count.ToString(CultureInfo.InvariantCulture)).Append("</td><td>").Append(displayNet.ToString("F2", CultureInfo.InvariantCulture)).Append("</td><td>").Append(displayCut.ToString("F2", CultureInfo.InvariantCulture)).Append("</td><td><div style=\"display:flex;align-items:center;gap:6px;\"><div class=\"bar-track\" style=\"flex:1;\"><div class=\"bar-fill\" style=\"width:").Append(sharePct.ToString("F1", CultureInfo.InvariantCulture)).Append("%\"></div></div><span>").Append(sharePct.ToString("F1", CultureInfo.InvariantCulture)).Append("%</span></div></td></tr>");
            }

            sb.Append("</tbody></table></section>");
            return sb.ToString();
        }

        /// <summary>
        /// Shares the payload module's escaper, so the main page, the KPI tiles and the breakdowns
        /// all escape text in the same way.
        /// </summary>
        internal static string EscapeHtml(object val) => WallAreaMath.HtmlEscape(val);
    }
}
