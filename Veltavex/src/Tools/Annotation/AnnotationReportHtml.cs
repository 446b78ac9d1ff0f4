using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Annotation
{
    /// <summary>
    /// Create a premium, standalone, lightweight 100% vector HTML execution report.
    /// </summary>
    public static class AnnotationReportHtml
    {
        /// <summary>
        /// Generates HTML from the aggregated report dictionary. Uses zero external css
        /// and custom SVG charts optimized for direct print-to-PDF generation.
        /// </summary>
        public static string Render(
            Dictionary<string, object> report,
            string modelTitle = "Revit BIM Model",
            bool dryRun = false,
            IEnumerable<Dictionary<string, object>> ownedRows = null,
            string lang = "tr")
        {
            // A null lang becomes empty, so only "en" after trimming, in any case (for example "
            // En "), selects English; null, empty or any other value gives Turkish.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // Local function capturing isEn; every bilingual label in Render is chosen through it.
            string T(string tr, string en) => isEn ? en : tr;
            // htmlLang feeds both the page's lang attribute and the donut helper, so the SVG label
            // matches the page language.
            string htmlLang = isEn ? "en" : "tr";

            // A null report is replaced by an empty ordinal dictionary, so the two geometry calls
            // below never receive null.
            var cm = report ?? new Dictionary<string, object>(StringComparer.Ordinal);
            var summary = AutoDimensionGeometry.SummarizeAutoDimensionChainReadiness(cm);
            var rows = AutoDimensionGeometry.ExportAutoDimensionCsvRows(cm);
            // Materialized once so the Count checks and Take below use a single snapshot; a null
            // argument becomes an empty list, which suppresses the tracked section.
            var ownedList = (ownedRows ?? Enumerable.Empty<Dictionary<string, object>>()).ToList();

            // A missing or unconvertible readiness score falls back to 100, so an empty summary
            // shows a full score and a "good" KPI card.
            double score = ToDouble(summary, "readiness_score_pct", 100.0);
            int created = ToInt(summary, "created_count", 0);
            int skipped = ToInt(summary, "skipped_existing_count", 0);
            int walls = ToInt(summary, "wall_count", 0);
            // Clamped to at least 1: a missing key, 0 or a negative count such as -3 is displayed
            // as 1 in the hero line.
            int views = Math.Max(1, ToInt(summary, "view_count", 1));
            int issues = ToInt(summary, "issue_count", 0);

            // Printed later with format "0.##", so 2.5 shows as "2.5" and 3.0 as "3".
            double hoursSaved = ToDouble(summary, "hours_saved", 0.0);

            // A null, empty or whitespace title falls back to the default text; otherwise
            // surrounding spaces are trimmed.
            string titleDisp = string.IsNullOrWhiteSpace(modelTitle) ? "Revit BIM Model" : modelTitle.Trim();
            // modeLabel appears in both the document title and the hero heading, so both change
            // together with dryRun.
            string modeLabel = dryRun
                ? T("Test Yerleşimi (Dry-Run Geri Alındı)", "Test Layout (Dry-Run Rollback Confirmed)")
                : T("Otomatik Ölçülendirme Yürütme Raporu", "Auto Dimension Execution Report");

            // Built before the page so it can be appended as raw markup inside the hero; it does
            // not go through EscapeText because RenderReadinessDonutSvg formats its own numbers
            // and escapes its label.
            string donutSvg = RenderReadinessDonutSvg(score, htmlLang);

            // Colours are defined only as CSS custom properties, so the html.prm-dark and
            // data-theme='dark' selectors can switch the palette by overriding them, and the @page
            // and print rules fix an A4 landscape layout.
            var sb = new StringBuilder();
            // Every piece of dynamic text goes through EscapeText before insertion, including titles,
            // labels and the timestamp. Literal markup and invariant-formatted numbers are
            // appended as they are.
            sb.Append("<!DOCTYPE html><html lang='").Append(htmlLang).Append("'><head><meta charset='utf-8' />")
              .Append("<title>").Append(EscapeText(titleDisp)).Append(" — ").Append(EscapeText(modeLabel)).Append("</title>")
              .Append("<style>")
              .Append(":root{--bg:#F4F7FB;--card:#FFFFFF;--alt:#F8FAFC;--ink:#0F172A;--muted:#475569;--line:#DCE3EC;--brand:#1D4ED8;--good:#059669;--warn:#D97706;--bad:#DC2626;}")
              .Append("html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--card:#111927;--alt:#172235;--ink:#F8FAFC;--muted:#CBD5E1;--line:#263449;--brand:#60A5FA;--good:#34D399;--warn:#FBBF24;--bad:#F87171;}")
              .Append("*{box-sizing:border-box}body{font:13px/1.45 'Segoe UI',system-ui,sans-serif;margin:0;padding:24px;color:var(--ink);background:var(--bg);}")
              .Append(".rpt-wrap{max-width:1240px;margin:0 auto;}")
              .Append(".rpt-hero{display:flex;align-items:center;justify-content:space-between;gap:18px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1D4ED8 100%);color:#fff;padding:20px 24px;border-radius:14px;margin-bottom:16px;}")
              .Append(".rpt-hero h1{margin:0 0 6px 0;font-size:20px;color:#fff;}.rpt-hero p{margin:0;color:#CBD5E1;font-size:12.5px;}")
              .Append(".rpt-pills{display:flex;flex-wrap:wrap;gap:6px;margin-top:10px;}")
              .Append(".rpt-pill{display:inline-flex;align-items:center;padding:3px 9px;border-radius:999px;font-size:11px;font-weight:600;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.2);}")
              .Append(".rpt-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(165px,1fr));gap:12px;margin-bottom:16px;}")
              .Append(".rpt-kpi{background:var(--card);border:1px solid var(--line);border-top:3px solid var(--brand);border-radius:10px;padding:12px 14px;break-inside:avoid;}")
              .Append(".rpt-kpi.tone-good{border-top-color:var(--good);}.rpt-kpi.tone-warn{border-top-color:var(--warn);}")
              .Append(".rpt-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.4px;color:var(--muted);}")
              .Append(".rpt-kpi-val{font-size:22px;font-weight:800;margin-top:4px;color:var(--ink);}")
              .Append(".rpt-section{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:15px 18px;margin-bottom:16px;break-inside:avoid;}")
              .Append(".rpt-section h2{margin:0 0 10px 0;font-size:14.5px;color:var(--brand);}")
              .Append("table{border-collapse:collapse;width:100%;font-size:12px;}")
              .Append("th{background:var(--alt);color:var(--ink);font-size:11px;text-transform:uppercase;text-align:left;padding:8px 10px;border-bottom:1px solid var(--line);}")
              .Append("td{padding:8px 10px;border-bottom:1px solid var(--line);vertical-align:top;word-break:break-word;}")
              .Append(".rpt-link{color:var(--brand);font-weight:700;text-decoration:none;}")
              .Append(".badge-ok{background:#DCFCE7;color:#166534;padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}")
              .Append(".badge-warn{background:#FEF3C7;color:#92400E;padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}")
              .Append(".rpt-empty{font-size:12px;color:var(--muted);padding:8px 0;}")
              .Append("@page{size:A4 landscape;margin:12mm;}")
              .Append("@media print{body{background:#fff;color:#000;padding:0}.rpt-section,.rpt-kpi{break-inside:avoid;box-shadow:none}.rpt-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact}}")
              .Append("</style></head><body><div class='rpt-wrap'>");

            // Hero Banner
            sb.Append("<header class='rpt-hero'><div>")
              .Append("<h1>").Append(EscapeText(titleDisp)).Append(" — ").Append(EscapeText(modeLabel)).Append("</h1>")
              .Append("<p>").Append(EscapeText(T("Tarih", "Generated"))).Append(": ")
              .Append(EscapeText(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))
              .Append(" &bull; ").Append(EscapeText(T("Görünüm", "Views"))).Append(": <strong>").Append(views.ToString(CultureInfo.InvariantCulture)).Append("</strong>")
              .Append(" &bull; ").Append(EscapeText(T("Ölçülen Duvar", "Measured Walls"))).Append(": <strong>").Append(walls.ToString(CultureInfo.InvariantCulture)).Append("</strong>")
              .Append("</p>")
              .Append("<div class='rpt-pills'>")
              .Append("<span class='rpt-pill'>").Append(EscapeText(dryRun ? T("Mod: Dry-Run (Değişiklik Yok)", "Mode: Dry-Run (No Commit)") : T("Mod: Commit (ExtensibleStorage İzli)", "Mode: Committed (ExtensibleStorage Tracked)"))).Append("</span>")
              .Append("<span class='rpt-pill'>").Append(EscapeText(T("Tahmini Tasarruf", "Est. Drafting Saved"))).Append(": ").Append(hoursSaved.ToString("0.##", CultureInfo.InvariantCulture)).Append(" h</span>")
              .Append("</div>")
              .Append("</div><div style='flex-shrink:0;'>").Append(donutSvg).Append("</div></header>");

            // KPI Dashboard Cards
            sb.Append("<div class='rpt-kpis'>")
              .Append(KpiCard(T("Hazırlık Skoru", "Readiness Score"), score.ToString("0.0", CultureInfo.InvariantCulture) + "%", score >= 85.0 ? "good" : "warn"))
              .Append(KpiCard(T("Oluşturulan Zincir", "Created Chains"), created.ToString(CultureInfo.InvariantCulture), "info"))
              .Append(KpiCard(T("Eşleşen / Atlanan", "Skipped Matching"), skipped.ToString(CultureInfo.InvariantCulture), "info"))
              .Append(KpiCard(T("Kapsamdaki Duvar", "Measured Walls"), walls.ToString(CultureInfo.InvariantCulture), "info"))
              .Append(KpiCard(T("Tanısal Kayıtlar", "Diagnostic Items"), issues.ToString(CultureInfo.InvariantCulture), issues > 0 ? "warn" : "good"))
              .Append("</div>");

            // Export/Commit Log Section
            sb.Append("<section class='rpt-section'><h2>").Append(EscapeText(T($"Ölçü & Tanısal Satırlar ({rows.Count})", $"Dimension & Diagnostic Rows ({rows.Count})"))).Append("</h2>");

            // With no rows, a single message paragraph replaces the table, so no empty table
            // header is emitted.
            if (rows.Count == 0)
            {
                sb.Append("<p class='rpt-empty'>").Append(EscapeText(T("Bu çalıştırmada kaydedilen ölçü veya tanısal kayıt bulunmuyor.", "No created dimensions or diagnostic items recorded in this run."))).Append("</p>");
            }
            else
            {
                // The six header cells here must stay in step with the six td cells written per
                // row below.
                sb.Append("<table><thead><tr>")
                  .Append("<th>").Append(EscapeText(T("Kategori", "Category"))).Append("</th><th>").Append(EscapeText(T("Görünüm", "View"))).Append("</th>")
                  .Append("<th>").Append(EscapeText(T("Tür", "Kind"))).Append("</th><th>ID</th><th>").Append(EscapeText(T("Segment", "Segments"))).Append("</th><th>").Append(EscapeText(T("Detay", "Detail"))).Append("</th>")
                  .Append("</tr></thead><tbody>");

                // Only the first 1000 rows are written, while the heading above still shows the
                // full rows.Count.
                foreach (var r in rows.Take(1000)) // limit output count within HTML preview list
                {
                    // The ?? "" keeps cat and idText non-null for the IndexOf and All checks that
                    // follow.
                    string cat = Convert.ToString(r["Category"], CultureInfo.InvariantCulture) ?? "";
                    string idText = Convert.ToString(r["DimensionId"], CultureInfo.InvariantCulture) ?? "";
                    // Only a non-blank, all-digit ID becomes a focus link; for example "123456"
                    // yields ids=123456, while "n/a" or "-5" stays plain escaped text. The &amp;
                    // is the HTML-encoded ampersand between the query parameters.
                    string idLink = !string.IsNullOrWhiteSpace(idText) && idText.All(c => c >= '0' && c <= '9')
                        ? $"<a class='rpt-link' href='revit://veltavex?cmd=focus&amp;ids={EscapeText(idText)}'><code>{EscapeText(idText)}</code></a>"
                        : EscapeText(idText);

                    // Case-insensitive substring test: any category containing "Diagnostic" gets
                    // the amber badge, all others the green one.
                    string isWarn = cat.IndexOf("Diagnostic", StringComparison.OrdinalIgnoreCase) >= 0 ? "badge-warn" : "badge-ok";

                    // View, Kind, Segments and Detail are passed to EscapeText as raw objects,
                    // since it accepts any value and converts it itself.
                    sb.Append("<tr>")
                      .Append("<td><span class='").Append(isWarn).Append("'>").Append(EscapeText(cat)).Append("</span></td>")
                      .Append("<td>").Append(EscapeText(r["View"])).Append("</td>")
                      .Append("<td>").Append(EscapeText(r["Kind"])).Append("</td>")
                      .Append("<td>").Append(idLink).Append("</td>")
                      .Append("<td>").Append(EscapeText(r["Segments"])).Append("</td>")
                      .Append("<td>").Append(EscapeText(r["Detail"])).Append("</td>")
                      .Append("</tr>");
                }

                sb.Append("</tbody></table>");
                // The note appears only when rows were cut; with 1250 rows, 1000 are listed and
                // the note reports a total of 1250.
                if (rows.Count > 1000)
                {
                    sb.Append("<p class='rpt-empty'>").Append(EscapeText(T($"İlk {1000} kayıt yazdırılabilir rapora dahil edildi (toplam {rows.Count}).", $"First {1000} rows included (total {rows.Count}).")))
                      .Append("</p>");
                }
            }
            // Closes the section opened before the branch, so both the empty and the table paths
            // end with balanced markup.
            sb.Append("</section>");

            // TrackedCommit state reviews box (if active)
            if (ownedList.Count > 0)
            {
                // Emitted only for a non-empty owned list; the heading shows the full count even
                // when the table is capped.
                sb.Append("<section class='rpt-section'>")
                  .Append("<h2>").Append(EscapeText(T($"İzlenen Algoritma Ölçüleri ({ownedList.Count})", $"Tracked Algorithm Dimensions ({ownedList.Count})"))).Append("</h2>")
                  .Append("<table><thead><tr>")
                  .Append("<th>ID</th><th>").Append(EscapeText(T("Görünüm", "View"))).Append("</th><th>").Append(EscapeText(T("Stil", "Style"))).Append("</th>")
                  .Append("<th>").Append(EscapeText(T("Tür", "Kind"))).Append("</th><th>").Append(EscapeText(T("Segment", "Segments"))).Append("</th><th>").Append(EscapeText(T("Durum", "Status"))).Append("</th>")
                  .Append("</tr></thead><tbody>");

                // Capped at 500 rows and, unlike the first table, with no note saying how many
                // were left out.
                foreach (var r in ownedList.Take(500))
                {
                    // A missing dimension_id_text gives an empty ID; unlike the first table, this
                    // ID is always wrapped in a focus link, with no digit check.
                    string id = r.TryGetValue("dimension_id_text", out var v) ? (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "") : "";
                    // Each missing key renders as an empty cell because the fallback "" is passed
                    // to EscapeText in place of the value.
                    sb.Append("<tr>")
                      .Append("<td><a class='rpt-link' href='revit://veltavex?cmd=focus&amp;ids=").Append(EscapeText(id)).Append("'><code>").Append(EscapeText(id)).Append("</code></a></td>")
                      .Append("<td>").Append(EscapeText(r.TryGetValue("view_name", out var v1) ? v1 : "")).Append("</td>")
                      .Append("<td>").Append(EscapeText(r.TryGetValue("style_name", out var v2) ? v2 : "")).Append("</td>")
                      .Append("<td>").Append(EscapeText(r.TryGetValue("row_kind", out var v3) ? v3 : "")).Append("</td>")
                      .Append("<td>").Append(EscapeText(r.TryGetValue("segment_count", out var v4) ? v4 : "")).Append("</td>")
                      .Append("<td>").Append(EscapeText(r.TryGetValue("status", out var v5) ? v5 : "")).Append("</td>")
                      .Append("</tr>");
                }

                sb.Append("</tbody></table></section>");
            }

            // Closes the rpt-wrap div, body and html opened at the start, so the branding step
            // receives a complete document.
            sb.Append("</div></body></html>");

            // Shared footer injection via Veltavex.Shared.Reports.BrandAssetsHtml
            return Veltavex.Shared.Reports.BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(sb.ToString(), 24);
        }

        /// <summary>
        /// Generates a lightweight, 100% custom SVG donut chart mapping Auto Dimension hazırlık score.
        /// Safe entirely offline, scales vector clean in print.
        /// </summary>
        public static string RenderReadinessDonutSvg(double score, string lang = "tr")
        {
            // Same language rule as Render, so direct callers of this method get the same
            // English-or-Turkish choice.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // Clamps the score to 0..100 before drawing: 120 draws as 100 and -5 as 0.
            double p = Math.Max(0.0, Math.Min(100.0, score));

            // Three tones: 85 and above green, 60 up to 85 amber, below 60 red. The KPI card in
            // Render uses only the 85 threshold.
            string toneColor = p >= 85.0 ? "#10B981" : (p >= 60.0 ? "#F59E0B" : "#EF4444");

            // Must match the r="32" literals in the SVG template, or the dash lengths would not
            // fit the drawn circle.
            double radius = 32.0;
            // About 201.06 for radius 32; the visible arc plus the gap always add up to this
            // length.
            double circum = 2.0 * Math.PI * radius;
            // Visible arc length: a score of 75 gives 0.75 × 201.06 ≈ 150.80, leaving a gap of
            // about 50.27, so stroke-dasharray becomes "150.8 50.27".
            double offsetLeft = Math.Round((p / 100.0) * circum, 2);
            // Max keeps the gap from going negative when rounding makes the arc slightly exceed
            // the circumference at 100.
            double offsetRest = Math.Round(Math.Max(0.0, circum - offsetLeft), 2);

            string label = isEn ? "READINESS" : "HAZIRLIK";

            // Invariant culture keeps the decimal point a dot in stroke-dasharray and the
            // percentage whatever the thread culture; {1:0.0} is used twice, for the aria-label
            // and the centre text, and rotate(-90) starts the arc at the top.
            return string.Format(
                CultureInfo.InvariantCulture,
                "<svg width=\"92\" height=\"92\" viewBox=\"0 0 92 92\" xmlns=\"http://www.w3.org/2000/svg\" role=\"img\" aria-label=\"{0}: {1:0.0}%\">"
                + "<circle cx=\"46\" cy=\"46\" r=\"32\" fill=\"none\" stroke=\"rgba(255,255,255,0.18)\" stroke-width=\"8\"/>"
                + "<circle cx=\"46\" cy=\"46\" r=\"32\" fill=\"none\" stroke=\"{2}\" stroke-width=\"8\" stroke-linecap=\"round\" stroke-dasharray=\"{3:0.##} {4:0.##}\" transform=\"rotate(-90 46 46)\"/>"
                + "<text x=\"46\" y=\"44\" text-anchor=\"middle\" font-family=\"Segoe UI,sans-serif\" font-size=\"16\" font-weight=\"800\" fill=\"#FFFFFF\">{1:0.0}%</text>"
                + "<text x=\"46\" y=\"59\" text-anchor=\"middle\" font-family=\"Segoe UI,sans-serif\" font-size=\"9\" font-weight=\"700\" fill=\"#CBD5E1\">{5}</text>"
                + "</svg>",
                isEn ? "Auto Dimension Readiness" : "Auto Dimension Hazırlık",
                p,
                toneColor,
                offsetLeft,
                offsetRest,
                PyText.XmlEscape(label)
            );
        }

        // --- Utilities and local HTML Tag Builders ---

        private static string KpiCard(string label, string val, string tone)
        {
            // Label and value are both escaped here, but tone goes into the class name as-is; only
            // tone-good and tone-warn have CSS rules, so "info" keeps the default brand-coloured
            // top border.
            return $"<div class='rpt-kpi tone-{tone}'><div class='rpt-kpi-lbl'>{PyText.EscapeHtml(label)}</div><div class='rpt-kpi-val'>{PyText.EscapeHtml(val)}</div></div>";
        }

        private static int ToInt(IDictionary<string, object> dict, string key, int fallback = 0)
        {
            // A missing key or a null value returns the fallback without attempting a conversion.
            if (!dict.TryGetValue(key, out object node) || node == null) return fallback;
            try
            {
                // A number or numeric string converts with invariant rules; a double such as 2.5
                // rounds to even (2), and a failure such as "abc" or an out-of-range value falls
                // to the catch and returns the fallback.
                return Convert.ToInt32(node, CultureInfo.InvariantCulture);
            }
            catch { return fallback; }
        }

        private static double ToDouble(IDictionary<string, object> dict, string key, double fallback = 0.0)
        {
            if (!dict.TryGetValue(key, out object node) || node == null) return fallback;
            try
            {
                // Same pattern as ToInt: a string such as "3.5" parses with a dot decimal, and any
                // conversion error yields the fallback.
                return Convert.ToDouble(node, CultureInfo.InvariantCulture);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Takes object so dictionary values of any type can be passed; the value goes through
        /// TurkishText.ToUnicode with true and then through PyText.EscapeHtml before insertion.
        /// </summary>
        internal static string EscapeText(object val) => PyText.EscapeHtml(TurkishText.ToUnicode(val, true));
    }
}
