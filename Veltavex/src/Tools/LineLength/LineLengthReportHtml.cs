/*
 * Render turns line-measurement results into one self-contained, printable HTML takeoff report in
 * Turkish or English. It hands the results and options to
 * LineLengthMath.SerializeLineLengthStudioPayload, then reads summary figures and per-group row
 * dictionaries from that payload, falling back to defaults for values that don't convert. The rows
 * are regrouped by style name into a breakdown with net meters, roll counts and share of the
 * total, sorted longest first. One StringBuilder then receives the themed CSS, a header, KPI
 * cards, a style summary table and a detail table capped at 1200 rows. The finished string is
 * passed through BrandAssetsHtml.InjectVeltavexBrandingIntoHtml before it is returned.
 */
namespace Veltavex.Tools.LineLength
{
    using Veltavex.Shared.Reports;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// HTML takeoff report for LineLength Studio.
    /// </summary>
    public static class LineLengthReportHtml
    {
        /// <summary>
        /// Renders the printable line-length takeoff report as an HTML document.
        /// </summary>
        public static string Render(
            object? results,
            double totalLength = 0,
            int lineCount = 0,
            Func<double, string>? formatLength = null,
            string groupMode = "style_level_chain",
            double toleranceMm = 5.0,
            bool includeTJunctions = true,
            string? unitMode = null,
            string scopeLabel = "Entire Project",
            string modelTitle = "Revit BIM Model",
            string lang = "tr")
        {
            // A null lang becomes empty and selects Turkish. Only "en" after trimming, in any
            // letter case, selects English, so " EN " gives English and "de" gives Turkish.
            var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            var loc = isEn ? "en" : "tr";

            // Every visible string is given as a Turkish and English pair, and this local function
            // picks one by isEn. New labels must supply both texts.
            string Localize(string tr, string en) => isEn ? en : tr;

            // Every figure in the report comes from this payload, not from the raw results. The
            // rows are used only if they have the type IEnumerable<Dictionary<string, object>>.
            var payload = LineLengthMath.SerializeLineLengthStudioPayload(results, totalLength, lineCount, formatLength, groupMode, toleranceMm, includeTJunctions, unitMode, "", scopeLabel);
            // A missing "rows" key, or a value of another type, gives an empty list, and both
            // tables then show their empty-state notes. ToList enumerates once, so the Count
            // checks and the grouping below reuse the same rows.
            var allRows = payload.TryGetValue("rows", out var allRowsObj) && allRowsObj is IEnumerable<Dictionary<string, object>> rl
                ? rl.ToList()
                : new List<Dictionary<string, object>>();

            // A blank or whitespace title falls back to the same text as the parameter default, so
            // the page title and heading are never empty.
            var safeTitle = string.IsNullOrWhiteSpace(modelTitle) ? "Revit BIM Model" : modelTitle.Trim();
            // These summary keys are read with the indexer, unlike "rows", so the payload is
            // expected to contain them. The defaults passed to the converters cover values that
            // are present but don't convert.
            var totalDisp = LineLengthMath.ToNonEmptyString(payload["total_disp"], "0");
            var totFt = LineLengthMath.ToDouble(payload["total_length_ft"], 0.0);
            // 304.8 mm per foot, so a total of 10 ft shows as "3048 mm" in the KPI subtitle.
            var totalMm = totFt * 304.8;
            // The long values are cast to int for display.
            var totalGroups = (int)LineLengthMath.ToLong(payload["total_groups"], 0);
            var multiCount = (int)LineLengthMath.ToLong(payload["multi_segment_chains"], 0);
            var singleCount = (int)LineLengthMath.ToLong(payload["isolated_single_lines"], 0);
            var totSegCount = (int)LineLengthMath.ToLong(payload["total_lines"], 0);
            var stylesCount = (int)LineLengthMath.ToLong(payload["style_count"], 0);
            var totRolls = (int)LineLengthMath.ToLong(payload["total_rolls_qty"], 0);
            var netM = LineLengthMath.ToDouble(payload["total_net_length_m"], 0.0);
            // Gross is net plus 5% waste, matching the "+5% Waste" card label: 100 m net shows as
            // 105 m gross.
            var grossM = netM * 1.05;
            var distSvg = LineLengthMath.ToNonEmptyString(payload["dist_svg"], string.Empty);

            // Build breakdown aggregation by style
            var breakdown = allRows
                .GroupBy(r => LineLengthMath.ToNonEmptyString(r.TryGetValue("style_name", out var v) ? v : null, "<Unnamed>"), StringComparer.Ordinal)
                .Select(g =>
                {
                    // Sums the feet of every row that shares this style name. A row without a
                    // convertible "total_length_ft" adds 0, so it still counts toward Groups
                    // below.
                    var ft = g.Sum(x =>
                    {
                        return LineLengthMath.ToDouble(x.TryGetValue("total_length_ft", out var v) ? v : 0.0, 0.0);
                    });
                    // 0.3048 m per foot: 250 ft becomes 76.2 m. The net meters also drive the sort
                    // order.
                    var netMeters = ft * 0.3048;
                    // Segs is the sum of each row's "count", while Groups is the number of rows in
                    // the style.
                    var qty = g.Sum(x =>
                    {
                        return (int)LineLengthMath.ToLong(x.TryGetValue("count", out var v) ? v : 0, 0);
                    });
                    // The 5.0 and 50.0 match the 5% waste and 50 m roll size named in the column
                    // header. How the roll count is rounded is decided inside
                    // LineLengthMath.CalculateStandardRolls.
                    int rolls = LineLengthMath.CalculateStandardRolls(netMeters, 5.0, 50.0);
                    // Shares are measured against the payload total, not against the sum of the
                    // rows. A near-zero total yields 0 instead of dividing by zero. For example,
                    // 25 ft of 200 ft gives 12.5.
                    var pct = totFt > 0.000000001 ? Math.Round((ft / totFt) * 100.0, 1) : 0.0;
                    // Disp is formatted from feet in the requested unit mode through the caller's
                    // formatter. Ties in net meters are then ordered by name, ignoring case.
                    return (Name: g.Key, Segs: qty, Groups: g.Count(), Disp: LineLengthMath.FormatLineLengthInUnit(ft, unitMode, formatLength), nM: netMeters, Rolls: rolls, Pct: pct);
                })
                .OrderByDescending(x => x.nM)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // 8192 is only a starting capacity. The builder grows as needed for long detail
            // tables.
            var sb = new StringBuilder(8192);

            // HTML Standard Structure & CSS
            sb.Append("<!DOCTYPE html><html lang='").Append(loc).Append("'><head><meta charset='utf-8' />")
              .Append("<title>").Append(Escape(safeTitle)).Append(" — ").Append(Escape(Localize("LineLength Çizgi Uzunluk & Rulo Metraj Raporu", "LineLength BOQ & Roll Takeoff Executive Report"))).Append("</title>")
              .Append("<style>")
              .Append(":root{--bg:#F4F7FB;--card:#FFFFFF;--alt:#F8FAFC;--ink:#0F172A;--muted:#475569;--line:#DCE3EC;--brand:#1D4ED8;--good:#047857;--warn:#B45309;}")
              .Append("html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--card:#111927;--alt:#172235;--ink:#F8FAFC;--muted:#CBD5E1;--line:#263449;--brand:#60A5FA;--good:#34D399;--warn:#FBBF24;}")
              .Append("*{box-sizing:border-box}body{font:13px/1.45 'Segoe UI',system-ui,sans-serif;margin:0;padding:24px;color:var(--ink);background:var(--bg);}")
              .Append(".rpt-wrap{max-width:1280px;margin:0 auto;}")
              .Append(".rpt-hero{display:flex;align-items:center;justify-content:space-between;gap:18px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1D4ED8 100%);color:#fff;padding:20px 24px;border-radius:14px;margin-bottom:16px;}")
              .Append(".rpt-hero h1{margin:0 0 6px 0;font-size:20px;color:#fff;}.rpt-hero p{margin:0;color:#CBD5E1;font-size:12.5px;}")
              .Append(".rpt-pills{display:flex;flex-wrap:wrap;gap:6px;margin-top:10px;}")
              .Append(".rpt-pill{display:inline-flex;align-items:center;padding:3px 9px;border-radius:999px;font-size:11px;font-weight:600;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.2);}")
              .Append(".rpt-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(185px,1fr));gap:12px;margin-bottom:16px;}")
              .Append(".rpt-kpi{background:var(--card);border:1px solid var(--line);border-top:3px solid var(--brand);border-radius:10px;padding:12px 14px;break-inside:avoid;}")
              .Append(".rpt-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.4px;color:var(--muted);}")
              .Append(".rpt-kpi-val{font-size:21px;font-weight:800;margin-top:4px;color:var(--ink);}")
              .Append(".rpt-kpi-sub{font-size:11px;color:var(--muted);margin-top:2px;}")
              .Append(".rpt-section{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:15px 18px;margin-bottom:16px;break-inside:avoid;}")
              .Append(".rpt-section h2{margin:0 0 10px 0;font-size:14.5px;color:var(--brand);}")
              .Append("table{border-collapse:collapse;width:100%;font-size:12px;}")
              .Append("th{background:var(--alt);color:var(--ink);font-size:11px;text-transform:uppercase;text-align:left;padding:8px 10px;border-bottom:1px solid var(--line);}")
              .Append("td{padding:8px 10px;border-bottom:1px solid var(--line);vertical-align:top;word-break:break-word;}")
              .Append(".bar-track{height:7px;background:var(--alt);border-radius:999px;overflow:hidden;border:1px solid var(--line);}")
              .Append(".bar-fill{height:100%;background:var(--brand);border-radius:999px;}")
              .Append(".rpt-link{color:var(--brand);font-weight:700;text-decoration:none;}")
              .Append(".rpt-note{font-size:12px;color:var(--muted);margin-top:8px;}")
              .Append("@page{size:A4 landscape;margin:12mm;}")
              .Append("@media print{body{background:#fff;color:#000;padding:0}.rpt-section,.rpt-kpi{break-inside:avoid;box-shadow:none}.rpt-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact}}")
              .Append("</style></head><body><div class='rpt-wrap'>");

            // Header
            sb.Append("<header class='rpt-hero'><div>")
              .Append("<h1>").Append(Escape(safeTitle)).Append(" — ").Append(Escape(Localize("LineLength Çizgi Metraj & Zincir Topolojisi Raporu", "LineLength Quantity Takeoff & Chain Topology Report"))).Append("</h1>")
              .Append("<p>").Append(Escape(Localize("Tarih", "Generated"))).Append(": ").Append(Escape(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))
              .Append(" &bull; ").Append(Escape(Localize("Kapsam", "Scope"))).Append(": <strong>").Append(Escape(scopeLabel)).Append("</strong>")
              .Append("</p><div class='rpt-pills'>")
              .Append("<span class='rpt-pill'>").Append(Escape(Localize("Gruplama", "Grouping"))).Append(": ").Append(Escape(groupMode)).Append("</span>")
              .Append("<span class='rpt-pill'>").Append(Escape(Localize("Yakalama Toleransı", "Snap Tolerance"))).Append(": ").Append(toleranceMm.ToString("0.#", CultureInfo.InvariantCulture)).Append(" mm</span>")
              .Append("<span class='rpt-pill'>").Append(Escape(includeTJunctions ? Localize("T-Birleşim: Açık", "T-Junctions: On") : Localize("T-Birleşim: Kapalı", "T-Junctions: Off"))).Append("</span>")
              .Append("<span class='rpt-pill'>").Append(Escape(Localize("Birim", "Unit"))).Append(": ").Append(Escape(string.IsNullOrWhiteSpace(unitMode) ? "project" : unitMode)).Append("</span>")
              .Append("</div></div><div style='flex-shrink:0;min-width:260px;'>").Append(distSvg).Append("</div></header>");

            // KPI Panel
            sb.Append("<div class='rpt-kpis'>")
              .Append(KpiCard(Localize("Toplam Uzunluk", "Total Length"), totalDisp, totalMm.ToString("F0", CultureInfo.InvariantCulture) + " mm"))
              .Append(KpiCard(Localize("Zincir / Grup", "Chains / Groups"), totalGroups.ToString(CultureInfo.InvariantCulture), Localize($"{multiCount} bağlı • {singleCount} tekil", $"{multiCount} connected • {singleCount} isolated")))
              .Append(KpiCard(Localize("Çizgi Segmenti", "Line Segments"), totSegCount.ToString(CultureInfo.InvariantCulture), Localize($"{stylesCount} çizgi stili", $"{stylesCount} line styles")))
              .Append(KpiCard(Localize("50m Rulo (+%5 Fire)", "50m Rolls (+5% Waste)"), $"{totRolls} {Localize("Rulo", "Rolls")}", Localize($"Net {netM:F1} m / Brüt {grossM:F1} m", $"Net {netM:F1} m / Gross {grossM:F1} m")))
              .Append("</div>");

            // Style Summary & 50m Roll Takeoff Breakdown
            sb.Append("<section class='rpt-section'><h2>").Append(Escape(Localize("Çizgi Stiline Göre Özet & 50m Rulo Metrajı", "Line Style Summary & 50m Roll Takeoff"))).Append("</h2>");
            // The breakdown is empty exactly when allRows is empty, because every row falls into
            // some style group.
            if (breakdown.Count == 0)
            {
                sb.Append("<p class='rpt-note'>").Append(Escape(Localize("Ölçülen çizgi bulunmadı.", "No measured lines found."))).Append("</p>");
            }
            else
            {
                sb.Append("<table><thead><tr><th>").Append(Escape(Localize("Çizgi Stili", "Line Style"))).Append("</th><th>").Append(Escape(Localize("Segment", "Segments"))).Append("</th><th>").Append(Escape(Localize("Grup", "Groups"))).Append("</th><th>").Append(Escape(Localize("Uzunluk", "Length"))).Append("</th><th>").Append(Escape(Localize("Net (m)", "Net (m)"))).Append("</th><th>").Append(Escape(Localize("50m Rulo (+%5)", "50m Rolls (+5%)"))).Append("</th><th>").Append(Escape(Localize("Pay %", "Share %"))).Append("</th></tr></thead><tbody>");
                // Rows appear in the breakdown order: longest net length first.
                foreach (var r in breakdown)
                {
                    // The numbers use the invariant culture, so the CSS bar width gets a '.'
                    // decimal point. Under a Turkish culture, "12,5%" would not be a valid width.
                    sb.Append("<tr><td><strong>").Append(Escape(r.Name)).Append("</strong></td><td>").Append(r.Segs.ToString(CultureInfo.InvariantCulture)).Append("</td><td>").Append(r.Groups.ToString(CultureInfo.InvariantCulture))
                      .Append("</td><td><strong>").Append(Escape(r.Disp)).Append("</strong></td><td>").Append(r.nM.ToString("F2", CultureInfo.InvariantCulture)).Append(" m")
                      .Append("</td><td>").Append(r.Rolls.ToString(CultureInfo.InvariantCulture))
                      .Append("</td><td><div style='display:flex;align-items:center;gap:8px;'><div class='bar-track' style='flex:1;'><div class='bar-fill' style='width:").Append(r.Pct.ToString("0.0", CultureInfo.InvariantCulture)).Append("%'></div></div><span>").Append(r.Pct.ToString("0.0", CultureInfo.InvariantCulture)).Append("%</span></div></td></tr>");
                }
                sb.Append("</tbody></table>");
            }
            sb.Append("</section>");

            // Chain & Group Drill-Down
            sb.Append("<section class='rpt-section'><h2>").Append(Escape(Localize($"Bağlı Zincir & Grup Detay Listesi ({allRows.Count})", $"Connected Chain & Group Detail ({allRows.Count})"))).Append("</h2>");
            // This checks the full row count, so a payload without rows gives a note instead of an
            // empty table header.
            if (allRows.Count == 0)
            {
                sb.Append("<p class='rpt-note'>").Append(Escape(Localize("Listelenecek çizgi zinciri bulunmadı.", "No line chains to list."))).Append("</p>");
            }
            else
            {
                sb.Append("<table><thead><tr><th>").Append(Escape(Localize("Grup / Stil", "Group / Style"))).Append("</th><th>").Append(Escape(Localize("Kat", "Level"))).Append("</th><th>").Append(Escape(Localize("Topoloji", "Topology"))).Append("</th><th>").Append(Escape(Localize("Adet", "Count"))).Append("</th><th>").Append(Escape(Localize("Uzunluk", "Length"))).Append("</th><th>").Append(Escape(Localize("Uzunluk (mm)", "Length (mm)"))).Append("</th><th>").Append(Escape(Localize("50m Rulo", "50m Rolls"))).Append("</th><th>").Append(Escape(Localize("Element ID'ler", "Element IDs"))).Append("</th></tr></thead><tbody>");
                // At most 1200 rows are printed, in payload order. The note after the table tells
                // the reader when rows were left out.
                foreach (var row in allRows.Take(1200))
                {
                    // all_ids decides whether the cell becomes a focus link. A missing or empty
                    // value gives plain text instead.
                    var revitAllIds = LineLengthMath.ToNonEmptyString(row.TryGetValue("all_ids", out var alv) ? alv : null, string.Empty);
                    // sample_ids is only the visible text of the cell. It falls back to "-" so the
                    // cell is never blank.
                    var sampleIds = LineLengthMath.ToNonEmptyString(row.TryGetValue("sample_ids", out var slv) ? slv : null, "-");

                    // The label falls back from group_label to style_name to an empty string.
                    // Level, topology and both length texts fall back to "-". Count and rolls are
                    // converted with ToLong and default to 0.
                    sb.Append("<tr><td><strong>").Append(Escape(row.TryGetValue("group_label", out var gl) ? gl : (row.TryGetValue("style_name", out var gn) ? gn : string.Empty))).Append("</strong></td><td>")
                      .Append(Escape(row.TryGetValue("level_label", out var lvl) ? lvl : (object)"-")).Append("</td><td>")
                      .Append(Escape(row.TryGetValue("topology_label", out var tp) ? tp : (object)"-")).Append("</td><td>")
                      .Append(LineLengthMath.ToLong(row.TryGetValue("count", out var cntObj) ? cntObj : (object)0, 0).ToString(CultureInfo.InvariantCulture)).Append("</td><td><strong>")
                      .Append(Escape(row.TryGetValue("disp", out var disObj) ? disObj : (object)"-")).Append("</strong></td><td>")
                      .Append(Escape(row.TryGetValue("ft_disp", out var ftObj) ? ftObj : (object)"-")).Append("</td><td>")
                      .Append(LineLengthMath.ToLong(row.TryGetValue("rolls", out var rollsObj) ? rollsObj : (object)0, 0).ToString(CultureInfo.InvariantCulture)).Append("</td><td>");
                    // The link target carries the full ID list, while the shown text carries only
                    // the sample IDs.
                    if (!string.IsNullOrEmpty(revitAllIds))
                    {
                        // The ampersand is written as &amp; because it sits inside an HTML
                        // attribute; the ID list is escaped for the same reason.
                        sb.Append("<a class='rpt-link' href='revit://veltavex?cmd=focus&amp;ids=").Append(Escape(revitAllIds)).Append("'><code>").Append(Escape(sampleIds)).Append("</code></a>");
                    }
                    else
                    {
                        // Without IDs there is nothing to focus, so the sample text is shown
                        // without a link.
                        sb.Append("<code>").Append(Escape(sampleIds)).Append("</code>");
                    }
                    sb.Append("</td></tr>");
                }
                sb.Append("</tbody></table>");
                // Uses the same 1200 limit as the Take above, so the note appears exactly when
                // rows were cut.
                if (allRows.Count > 1200)
                {
                    // Points readers to the CSV/XLSX exports for the rest of the rows, and states
                    // both the printed and total counts.
                    sb.Append("<p class='rpt-note'>").Append(Escape(Localize($"İlk {1200} grup yazdırılabilir rapora dahil edildi (toplam {allRows.Count}). Tam liste için CSV / XLSX dışa aktarımını kullanın.", $"First {1200} groups included in printable report (total {allRows.Count}). Export CSV/XLSX for the complete list."))).Append("</p>");
                }
            }
            sb.Append("</section>");

            sb.Append("</div></body></html>");
            // Callers receive the string returned by the branding helper, not the builder's raw
            // content.
            return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(sb.ToString(), 24);
        }

        /// <summary>
        /// Escapes all three of its strings itself, so callers pass plain text such as the
        /// formatted total and the localized subtitles.
        /// </summary>
        private static string KpiCard(string label, string value, string sub)
        {
            return "<div class='rpt-kpi'><div class='rpt-kpi-lbl'>" + LineLengthMath.HtmlEscape(label) + "</div><div class='rpt-kpi-val'>" + LineLengthMath.HtmlEscape(value) + "</div><div class='rpt-kpi-sub'>" + LineLengthMath.HtmlEscape(sub) + "</div></div>";
        }

        /// <summary>
        /// Takes object so that row values can be passed straight from the dictionaries. Conversion
        /// and escaping are left to LineLengthMath.HtmlEscape.
        /// </summary>
        internal static string Escape(object? val) => LineLengthMath.HtmlEscape(val);
    }
}
