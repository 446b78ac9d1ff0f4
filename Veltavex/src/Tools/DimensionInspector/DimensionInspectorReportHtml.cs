/*
 * Builds one self-contained HTML audit report string from a loosely typed audit summary
 * dictionary, optional dry-run plan and view settings. Render first gets health metrics from
 * DimensionAuditRules.SummarizeDimensionAuditHealth and picks the findings rows to show. It then
 * appends, in order, the head with inline CSS, a hero with the donut SVG and settings pills, the
 * KPI cards, a category compliance table, an optional dry-run table and the findings table. The
 * result is passed through BrandAssetsHtml before it is returned. Small helpers read dictionary
 * values with fallbacks, and text taken from the dictionaries is HTML-escaped before it is
 * appended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;

namespace Veltavex.Tools.DimensionInspector
{
    /// <summary>
    /// Stateless static class with no fields, so Render can be called from any thread with
    /// independent inputs; the only per-call time input is DateTime.Now in the hero.
    /// </summary>
    public static class DimensionInspectorReportHtml
    {
        /// <summary>
        /// Generates a self-contained HTML audit report for Dimension Inspector.
        /// </summary>
        public static string Render(
            IDictionary<string, object> auditSummary,
            string viewName = "Active View",
            double snapMm = 5.0,
            double shortLimitMm = 0.0,
            IDictionary<string, object> dryRunPlan = null,
            string lang = "tr")
        {
            // A null summary becomes an empty ordinal dictionary, so ExtractRows and the health
            // summary below get a real dictionary instead of a null reference.
            var summary = auditSummary ?? new Dictionary<string, object>(StringComparer.Ordinal);
            // A null lang is treated as empty, and the value is trimmed and compared
            // case-insensitively: " EN " selects English, while anything else, including null,
            // selects Turkish.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // Local function that captures isEn, so every label below is written as a
            // Turkish/English pair and resolved once per call.
            string Tr(string tr, string en) => isEn ? en : tr;
            string langTag = isEn ? "en" : "tr";

            // All counts and the score come from the health dictionary rather than the raw
            // summary; each read falls back to its default when the key is missing, null or not
            // convertible.
            var health = DimensionAuditRules.SummarizeDimensionAuditHealth(summary);

            // With no usable "view_scale" the hero shows the scale as "1:50".
            int viewScale = ToInt(health, "view_scale", 50);
            int totalDims = ToInt(health, "total_dimensions", 0);
            int totalWalls = ToInt(health, "total_walls", 0);
            int staggerableCount = ToInt(health, "staggerable_dimension_count", 0);
            int fakeCount = ToInt(health, "fake_override_count", 0);
            int unsnappedCount = ToInt(health, "unsnapped_count", 0);
            int flaggedWallCount = ToInt(health, "flagged_wall_count", 0);
            int actionCount = ToInt(health, "action_count", 0);
            // A missing score and grade render as "100.0%" and "A", which also give the score KPI
            // the good tone.
            double healthScore = ToDouble(health, "health_score_pct", 100.0);
            string grade = GetStr(health, "grade", "A");

            // A null, empty or whitespace view name falls back to the localized "Active View"
            // label; any other name is trimmed.
            string displayView = string.IsNullOrWhiteSpace(viewName) ? Tr("Aktif Görünüm", "Active View") : viewName.Trim();

            // Generate donut SVG gauge
            string donutSvg = DimensionAuditRules.RenderHealthDonutSvg(health, langTag);

            // Extract target findings (actionable or all)
            var findingsRows = ExtractRows(summary, "findings");
            // Keeps only rows whose "needs_action" value PyText.Truthy accepts; a row without the
            // key passes null to Truthy.
            var actionableRows = findingsRows.Where(f => 
            {
                return PyText.Truthy(f.TryGetValue("needs_action", out var val) ? val : null);
            }).ToList();
            // When no row is actionable, every finding is shown instead, so the table can contain
            // rows that get the badge-ok style.
            var displayRows = actionableRows.Count > 0 ? actionableRows : findingsRows;
            
            // Only the first 1000 rows are rendered, but the section heading uses
            // displayRows.Count, and a note is added when rows are cut.
            const int maxRows = 1000;
            var limited = displayRows.Take(maxRows).ToList();

            // "0.#" keeps at most one decimal: 5.0 prints "5 mm" and 12.5 prints "12.5 mm"; zero
            // or a negative value prints the localized "Off".
            string snapStr = snapMm > 0.0 ? snapMm.ToString("0.#", CultureInfo.InvariantCulture) + " mm" : Tr("Kapalı", "Off");
            // "0" rounds to a whole number, so 2.4 prints "2 mm"; zero or a negative limit shows
            // the automatic ISO 128-30 label.
            string shortStr = shortLimitMm > 0.0 ? shortLimitMm.ToString("0", CultureInfo.InvariantCulture) + " mm" : Tr("ISO 128-30 Oto", "ISO 128-30 Auto");

            // Category distribution rows
            var categories = new[]
            {
                (label: Tr("Ölçü Okunabilirliği (ISO 128-30)", "Dimension Readability (ISO 128-30)"), total: Math.Max(totalDims, ToInt(health, "readability_total", 0)), bad: ToInt(health, "flagged_dimension_count", 0)),
                (label: Tr("Sahte Metin Ezme (ValueOverride)", "Fake Text Overrides (ValueOverride)"), total: Math.Max(totalDims, fakeCount), bad: fakeCount),
                (label: Tr("Modüler Izgara Uyumu", "Modular Grid Compliance"), total: Math.Max(totalDims, unsnappedCount), bad: unsnappedCount),
                (label: Tr("Duvar Uç Referansları", "Wall End References"), total: Math.Max(totalWalls, ToInt(health, "wall_ref_total", 0)), bad: flaggedWallCount)
            };

            // The single builder receives every section in document order; the closing wrapper
            // tags are appended only at the end of Render.
            var sb = new StringBuilder();
            // The head puts all CSS inline, so the file needs no external assets. Dark colours
            // switch on through the prm-dark class or data-theme='dark' on the html element, and
            // the print rules target A4 landscape.
            sb.Append("<!DOCTYPE html><html lang='").Append(langTag).Append("'><head><meta charset='utf-8' />")
              .Append("<title>").Append(EscapeText(displayView)).Append(" — ").Append(EscapeText(Tr("Dimension Inspector ISO 128-30 Denetim Raporu", "Dimension Inspector ISO 128-30 Audit Report"))).Append("</title>")
              .Append("<style>")
              .Append(":root{--bg:#F4F7FB;--card:#FFFFFF;--alt:#F8FAFC;--ink:#0F172A;--muted:#475569;--line:#DCE3EC;--brand:#1D4ED8;--good:#059669;--warn:#D97706;--bad:#DC2626;}")
              .Append("html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--card:#111927;--alt:#172235;--ink:#F8FAFC;--muted:#CBD5E1;--line:#263449;--brand:#60A5FA;--good:#34D399;--warn:#FBBF24;--bad:#F87171;}")
              .Append("*{box-sizing:border-box}body{font:13px/1.45 'Segoe UI',system-ui,sans-serif;margin:0;padding:24px;color:var(--ink);background:var(--bg);}")
              .Append(".rpt-wrap{max-width:1240px;margin:0 auto;}")
              .Append(".rpt-hero{display:flex;align-items:center;justify-content:space-between;gap:18px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1D4ED8 100%);color:#fff;padding:20px 24px;border-radius:14px;margin-bottom:16px;}")
              .Append(".rpt-hero h1{margin:0 0 6px 0;font-size:20px;color:#fff;}.rpt-hero p{margin:0;color:#CBD5E1;font-size:12.5px;}")
              .Append(".rpt-pills{display:flex;flex-wrap:wrap;gap:6px;margin-top:10px;}")
              .Append(".rpt-pill{display:inline-flex;align-items:center;padding:3px 9px;border-radius:999px;font-size:11px;font-weight:600;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.2);}")
              .Append(".rpt-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(175px,1fr));gap:12px;margin-bottom:16px;}")
              .Append(".rpt-kpi{background:var(--card);border:1px solid var(--line);border-top:3px solid var(--brand);border-radius:10px;padding:12px 14px;break-inside:avoid;}")
              .Append(".rpt-kpi.tone-good{border-top-color:var(--good);}.rpt-kpi.tone-warn{border-top-color:var(--warn);}.rpt-kpi.tone-bad{border-top-color:var(--bad);}")
              .Append(".rpt-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.4px;color:var(--muted);}")
              .Append(".rpt-kpi-val{font-size:22px;font-weight:800;margin-top:4px;color:var(--ink);}")
              .Append(".rpt-section{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:15px 18px;margin-bottom:16px;break-inside:avoid;}")
              .Append(".rpt-section h2{margin:0 0 10px 0;font-size:14.5px;color:var(--brand);}")
              .Append("table{border-collapse:collapse;width:100%;font-size:12px;}")
              .Append("th{background:var(--alt);color:var(--ink);font-size:11px;text-transform:uppercase;text-align:left;padding:8px 10px;border-bottom:1px solid var(--line);}")
              .Append("td{padding:8px 10px;border-bottom:1px solid var(--line);vertical-align:top;word-break:break-word;}")
              .Append(".badge-ok{background:#DCFCE7;color:#166534;padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}")
              .Append(".badge-warn{background:#FEF3C7;color:#92400E;padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}")
              .Append(".badge-bad{background:#FEE2E2;color:#991B1B;padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}")
              .Append(".bar-track{height:7px;background:var(--alt);border-radius:999px;overflow:hidden;border:1px solid var(--line);}")
              .Append(".bar-fill{height:100%;background:var(--brand);border-radius:999px;}")
              .Append(".rpt-link{color:var(--brand);font-weight:700;text-decoration:none;}")
              .Append(".rpt-empty{font-size:12px;color:var(--muted);padding:8px 0;}")
              .Append("@page{size:A4 landscape;margin:12mm;}")
              .Append("@media print{body{background:#fff;color:#000;padding:0}.rpt-section,.rpt-kpi{break-inside:avoid;box-shadow:none}.rpt-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact}}")
              .Append("</style></head><body><div class='rpt-wrap'>");

            // Hero
            sb.Append("<header class='rpt-hero'><div>")
              .Append("<h1>").Append(EscapeText(displayView)).Append(" — ").Append(EscapeText(Tr("Dimension Inspector ISO 128-30 Denetim Raporu", "Dimension Inspector ISO 128-30 Audit Report"))).Append("</h1>")
              .Append("<p>").Append(EscapeText(Tr("Tarih", "Generated"))).Append(": ").Append(EscapeText(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))).Append(" &bull; ").Append(EscapeText(Tr("Ölçek", "Scale"))).Append(": <code>1:").Append(viewScale.ToString(CultureInfo.InvariantCulture)).Append("</code>").Append(" &bull; ").Append(EscapeText(Tr("Not", "Grade"))).Append(": <strong>").Append(EscapeText(grade)).Append("</strong></p>")
              .Append("<div class='rpt-pills'>")
              .Append("<span class='rpt-pill'>").Append(EscapeText(Tr("Modüler Izgara", "Modular Grid"))).Append(": ").Append(EscapeText(snapStr)).Append("</span>")
              .Append("<span class='rpt-pill'>").Append(EscapeText(Tr("Kısa Segment Eşiği", "Short Segment Limit"))).Append(": ").Append(EscapeText(shortStr)).Append("</span>")
              .Append("<span class='rpt-pill'>").Append(EscapeText(Tr("Aksiyon Gerektiren", "Action Needed"))).Append(": ").Append(actionCount.ToString(CultureInfo.InvariantCulture)).Append("</span>")
              .Append("</div></div><div style='flex-shrink:0;'>").Append(donutSvg).Append("</div></header>");

            // KPIs
            sb.Append("<div class='rpt-kpis'>")
              .Append(KpiCard(Tr("ISO 128-30 Skor", "ISO 128-30 Score"), healthScore.ToString("0.0", CultureInfo.InvariantCulture) + "%", healthScore >= 85 ? "good" : (healthScore >= 60 ? "warn" : "bad")))
              .Append(KpiCard(Tr("Denetlenen Ölçüler", "Audited Dimensions"), totalDims.ToString(CultureInfo.InvariantCulture), "info"))
              .Append(KpiCard(Tr("Şaşırtılabilir (Stagger)", "Auto-Staggerable"), staggerableCount.ToString(CultureInfo.InvariantCulture), staggerableCount > 0 ? "warn" : "good"))
              .Append(KpiCard(Tr("Sahte Metin (Override)", "Fake Overrides"), fakeCount.ToString(CultureInfo.InvariantCulture), fakeCount > 0 ? "bad" : "good"))
              .Append(KpiCard(Tr("Modüler Dışı / Duvar Ucu", "Unsnapped / Wall Refs"), $"{unsnappedCount} / {flaggedWallCount}", unsnappedCount + flaggedWallCount > 0 ? "warn" : "good"))
              .Append("</div>");

            // Category Matrix
            sb.Append("<section class='rpt-section'><h2>").Append(EscapeText(Tr("Kategori Bazlı Kalite Dağılımı", "Category Quality Breakdown"))).Append("</h2>")
              .Append("<table><thead><tr><th>").Append(EscapeText(Tr("Denetim Alanı", "Audit Domain"))).Append("</th><th>").Append(EscapeText(Tr("Kapsam", "Scope"))).Append("</th><th>").Append(EscapeText(Tr("Bulgu / Risk", "Findings / Risks"))).Append("</th><th>").Append(EscapeText(Tr("Uyum %", "Compliance %"))).Append("</th></tr></thead><tbody>");
            
            // Each category total is the larger of a main count and a category count. For the
            // override and grid rows the bad count is part of that maximum, so it can never exceed
            // the total.
            foreach (var c in categories)
            {
                // The bad count is clamped to the total before the percentage is taken. For total
                // 200 and bad 30, (200-30)*100/200 gives 85.0; bad 250 gives 0.0; a total of 0
                // shows 100.0 instead of dividing by zero.
                double complPct = c.total > 0 ? Math.Max(0, Math.Round(((c.total - Math.Min(c.total, c.bad)) * 100.0) / c.total, 1)) : 100.0;
                // The same invariant-formatted percentage sets the bar width and the visible
                // label, so a dot decimal separator stays valid CSS in any culture.
                sb.Append("<tr><td><strong>").Append(EscapeText(c.label)).Append("</strong></td><td>").Append(c.total.ToString(CultureInfo.InvariantCulture)).Append("</td><td>").Append(c.bad.ToString(CultureInfo.InvariantCulture)).Append("</td><td><div style='display:flex;align-items:center;gap:8px;'><div class='bar-track' style='flex:1;'><div class='bar-fill' style='width:").Append(complPct.ToString("0.0", CultureInfo.InvariantCulture)).Append("%'></div></div><span>").Append(complPct.ToString("0.0", CultureInfo.InvariantCulture)).Append("%</span></div></td></tr>");
            }
            // Closes the category table before the optional dry-run section, so that section stays
            // outside the table markup.
            sb.Append("</tbody></table></section>");

            // Dry-Run Preview (if present)
            if (dryRunPlan != null)
            {
                // The dry-run section appears only when a plan dictionary is passed; its rows are
                // read from the "rows" key the same way the findings are read.
                var planRows = ExtractRows(dryRunPlan, "rows");
                // The heading uses the plan's "operation_label" when present and otherwise a
                // localized default; a missing "summary_text" yields an empty paragraph.
                sb.Append("<section class='rpt-section'><h2>").Append(EscapeText(GetStr(dryRunPlan, "operation_label", Tr("Dry-Run Önizleme", "Dry-Run Preview")))).Append("</h2>")
                  .Append("<p class='rpt-empty'>").Append(EscapeText(GetStr(dryRunPlan, "summary_text", ""))).Append("</p>");
                // With no plan rows the section keeps only its heading and summary paragraph.
                if (planRows.Count > 0)
                {
                    sb.Append("<table><thead><tr><th>ID</th><th>").Append(EscapeText(Tr("Etiket", "Label"))).Append("</th><th>").Append(EscapeText(Tr("İşlem", "Action"))).Append("</th><th>").Append(EscapeText(Tr("Mevcut", "Before"))).Append("</th><th>").Append(EscapeText(Tr("Planlanan", "Planned"))).Append("</th></tr></thead><tbody>");
                    // At most 250 plan rows are written, and unlike the findings table no note
                    // reports the omitted rows.
                    foreach (var r in planRows.Take(250))
                    {
                        string id = GetStr(r, "element_id_text", "");
                        // Every plan cell is escaped, and a missing key renders as an empty cell,
                        // so rows with partial data still keep five columns.
                        sb.Append("<tr><td><code>").Append(EscapeText(id)).Append("</code></td><td>").Append(EscapeText(GetStr(r, "label", ""))).Append("</td><td>").Append(EscapeText(GetStr(r, "action", ""))).Append("</td><td>").Append(EscapeText(GetStr(r, "before", ""))).Append("</td><td>").Append(EscapeText(GetStr(r, "after", ""))).Append("</td></tr>");
                    }
                    sb.Append("</tbody></table>");
                }
                sb.Append("</section>");
            }

            // Findings Table
            sb.Append("<section class='rpt-section'><h2>").Append(EscapeText(Tr($"Denetim Bulguları ({displayRows.Count})", $"Audit Findings ({displayRows.Count})"))).Append("</h2>");
            // An empty displayRows here means the summary had no findings at all, because
            // actionable rows only replace the full list when some exist.
            if (displayRows.Count == 0)
            {
                sb.Append("<p class='rpt-empty'>").Append(EscapeText(Tr("Bu görünümde aksiyon gerektiren ölçü veya duvar uç referans bulgusu bulunmadı.", "No actionable dimension or wall end reference findings detected in this view."))).Append("</p>");
            }
            else
            {
                sb.Append("<table><thead><tr><th>").Append(EscapeText(Tr("Kategori", "Category"))).Append("</th><th>ID</th><th>").Append(EscapeText(Tr("Etiket", "Label"))).Append("</th><th>").Append(EscapeText(Tr("Durum", "Status"))).Append("</th><th>").Append(EscapeText(Tr("Detay & Öneri", "Detail & Recommendation"))).Append("</th></tr></thead><tbody>");
                foreach (var r in limited)
                {
                    // A positive numeric element id is printed in invariant form; otherwise
                    // SafePositiveInt64 returns the fallback 0 and the raw "element_id" text is
                    // used, which may be empty.
                    long id = DimensionAuditRules.SafePositiveInt64(r.TryGetValue("element_id", out var eid) ? eid : null, 0);
                    string idS = id > 0 ? id.ToString(CultureInfo.InvariantCulture) : GetStr(r, "element_id", "");
                    
                    // Actionability is re-read per row because, when no row is actionable, the
                    // non-actionable rows are displayed as well.
                    bool needsA = PyText.Truthy(r.TryGetValue("needs_action", out var na) ? na : null);
                    string cat = GetStr(r, "category", "");
                    // Actionable rows whose category contains "Override" in any case get
                    // badge-bad, other actionable rows get badge-warn, and the rest get badge-ok;
                    // for example, an actionable "Fake Override" row is shown red.
                    string statusCls = needsA ? (cat.IndexOf("Override", StringComparison.OrdinalIgnoreCase) >= 0 ? "badge-bad" : "badge-warn") : "badge-ok";
                    
                    // The id goes into the href through EscapeText, so quotes or ampersands in a
                    // non-numeric id cannot break out of the attribute. The literal &amp; keeps
                    // the query separator valid inside the HTML attribute.
                    sb.Append("<tr><td>").Append(EscapeText(cat)).Append("</td><td><a class='rpt-link' href='revit://veltavex?cmd=focus&amp;ids=").Append(EscapeText(idS)).Append("'><code>").Append(EscapeText(idS)).Append("</code></a></td><td>").Append(EscapeText(GetStr(r, "label", ""))).Append("</td><td><span class='").Append(statusCls).Append("'>").Append(EscapeText(GetStr(r, "status", ""))).Append("</span></td><td>").Append(EscapeText(GetStr(r, "detail", ""))).Append("</td></tr>");
                }
                sb.Append("</tbody></table>");
                // For 1234 displayed rows the note reads that the first 1000 of 1234 findings were
                // included.
                if (displayRows.Count > maxRows)
                {
                    sb.Append("<p class='rpt-empty'>").Append(EscapeText(Tr($"İlk {maxRows} kayıt yazdırılabilir rapora dahil edildi (toplam {displayRows.Count}).", $"First {maxRows} findings included in printable report (total {displayRows.Count}).")) ).Append("</p>");
                }
            }
            // Closes the findings section, the wrapper div, body and html in one step, so every
            // path above must leave its own section closed.
            sb.Append("</section></div></body></html>");

            // Render returns whatever the branding step produces from the finished document, not
            // the builder text itself.
            return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(sb.ToString(), 24);
        }

        /// <summary>
        /// The tone becomes a CSS class suffix. Only good, warn and bad have rules, so "info" keeps
        /// the default brand-coloured top border. Label and value are escaped here because callers
        /// pass raw text.
        /// </summary>
        private static string KpiCard(string label, string val, string tone)
        {
            return $"<div class='rpt-kpi tone-{tone}'><div class='rpt-kpi-lbl'>{PyText.EscapeHtml(label)}</div><div class='rpt-kpi-val'>{PyText.EscapeHtml(val)}</div></div>";
        }

        /// <summary>
        /// Returns an empty list when the key is missing, the value is not enumerable, or it is a
        /// string. Strings are excluded because they enumerate as characters.
        /// </summary>
        private static List<Dictionary<string, object>> ExtractRows(IDictionary<string, object> data, string key)
        {
            var list = new List<Dictionary<string, object>>();
            if (data.TryGetValue(key, out var raw))
            {
                if (raw is System.Collections.IEnumerable enumerable && raw is not string)
                {
                    foreach (var item in enumerable)
                    {
                        // Dictionary items are added as the same instance, other IDictionary items
                        // are copied into a new ordinal dictionary, and items of any other type
                        // are skipped.
                        if (item is Dictionary<string, object> dict) list.Add(dict);
                        else if (item is IDictionary<string, object> idict) list.Add(new Dictionary<string, object>(idict, StringComparer.Ordinal));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A missing key or a null value returns the fallback unchanged; any other value is turned
        /// into text through TurkishText.ToUnicode.
        /// </summary>
        private static string GetStr(IDictionary<string, object> dict, string key, string fallback = "")
        {
            if (!dict.TryGetValue(key, out var val) || val == null) return fallback;
            return TurkishText.ToUnicode(val, true);
        }

        /// <summary>
        /// Conversion errors, such as a non-numeric string or a value beyond Int32 range, return
        /// the fallback. A double is rounded to the nearest even integer, so 12.5 gives 12 and 13.5
        /// gives 14.
        /// </summary>
        private static int ToInt(IDictionary<string, object> dict, string key, int fallback = 0)
        {
            if (!dict.TryGetValue(key, out var val) || val == null) return fallback;
            try { return Convert.ToInt32(val, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        /// <summary>
        /// Strings are parsed with the invariant culture, so "92.5" gives 92.5; values that cannot
        /// be converted return the fallback.
        /// </summary>
        private static double ToDouble(IDictionary<string, object> dict, string key, double fallback = 0.0)
        {
            if (!dict.TryGetValue(key, out var val) || val == null) return fallback;
            try { return Convert.ToDouble(val, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        /// <summary>
        /// Central escaping path used by Render: any value is converted to text first and then
        /// HTML-escaped, so ids, labels and details cannot inject markup into the report.
        /// </summary>
        internal static string EscapeText(object val) => PyText.EscapeHtml(TurkishText.ToUnicode(val, true));
    }
}
