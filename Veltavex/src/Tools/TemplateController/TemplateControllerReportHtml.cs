using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;

namespace Veltavex.Tools.TemplateController
{
    /// <summary>
    /// Naming &amp; Template Executive Report HTML renderer with inline rename diffs,
    /// compliance history trend and reference dictionary hints.
    /// </summary>
    public static class TemplateControllerReportHtml
    {
        /// <summary>Converts a value to readable Unicode text and escapes it for HTML emission.</summary>
        internal static string EscapeText(object? val)
        {
            // The value is first turned into text by TurkishText.ToUnicode, with true as its
            // second argument, and only that string is handed to EscapeHtml, so callers can pass
            // any object and get back one escaped string.
            return TemplateControllerRules.EscapeHtml(Veltavex.Shared.Core.TurkishText.ToUnicode(val, true));
        }
        /// <summary>
        /// Renders the complete naming &amp; template compliance audit report HTML.
        /// </summary>
        /// <param name="auditData">Result dictionary from TemplateControllerService.PrecollectProjectData.</param>
        /// <param name="modelTitle">BIM model title or path stem.</param>
        /// <param name="historySnapshots">Optional compliance history snapshots.</param>
        /// <param name="rollbackBatches">Optional rollback batch manifest history.</param>
        /// <param name="lang">Language: "tr" or "en".</param>
        public static string Render(
            IDictionary<string, object?> auditData,
            string? modelTitle = "Revit BIM Model",
            IEnumerable<IDictionary<string, object?>>? historySnapshots = null,
            IEnumerable<IDictionary<string, object?>>? rollbackBatches = null,
            string lang = "tr")
        {
            // A null auditData becomes an empty dictionary, so every later lookup takes its
            // fallback and a report with zero rows is still produced.
            IDictionary<string, object?> data = auditData ?? new Dictionary<string, object?>();
            // The language is trimmed and compared ignoring case, so " EN " selects English; any
            // other value, null included, gives Turkish.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);

            // T receives the Turkish text first and the English text second, and returns one of
            // them based on isEn.
            string T(string tr, string cy) => isEn ? cy : tr;
            // donutLang goes to both the donut and the sparkline builders, so their labels follow
            // the report language.
            string donutLang = isEn ? "en" : "tr";

            // Extract audit rows and executive health KPIs.
            var families = ExtractRows(data, "families");
            // The three sections are concatenated in the order families, materials, file_health.
            // allRows feeds the breakdown and the non-compliant list, and its count is the
            // fallback for total audited.
            var materials = ExtractRows(data, "materials");
            var health = ExtractRows(data, "file_health");
            var allRows = families.Concat(materials).Concat(health).ToList();

            IDictionary<string, object?> exec;
            // A precomputed "exec_health" is used only when it is an IDictionary<string, object?>.
            // A missing entry, or one of any other type, is recomputed from the three row lists.
            if (data.TryGetValue("exec_health", out object? v) && v is IDictionary<string, object?> edict)
                exec = edict;
            else
                exec = TemplateControllerRules.SummarizeNamingControllerExecutiveHealth(
                    families.Cast<IDictionary<string, object?>>(),
                    materials.Cast<IDictionary<string, object?>>(),
                    health.Cast<IDictionary<string, object?>>());

            // When KPI keys are missing, total audited falls back to the row count, the other
            // counts fall back to 0 and compliance falls back to 100, so an empty audit shows
            // 100.0%.
            int totalAudited = ToInt(exec, "total_audited", allRows.Count);
            int totalValid = ToInt(exec, "total_valid", 0);
            int totalInvalid = ToInt(exec, "total_invalid", 0);
            int totalFixable = ToInt(exec, "total_fixable", 0);
            double overallPct = ToDouble(exec, "overall_compliance_pct", 100.0);

            // Title precedence is the trimmed modelTitle argument, then "model_title" from the
            // data, then the default. The next line also catches a model_title that converts to
            // blank text.
            string reportTitle = !string.IsNullOrWhiteSpace(modelTitle) ? modelTitle!.Trim() : (data.TryGetValue("model_title", out object? t) ? TurkishText.ToUnicode(t, true) : "Revit BIM Model");
            if (string.IsNullOrWhiteSpace(reportTitle)) reportTitle = "Revit BIM Model";

            string prefix = data.TryGetValue("prefix", out object? pre) ? TurkishText.ToUnicode(pre, true) : string.Empty;
            string separator = data.TryGetValue("separator", out object? sep) ? TurkishText.ToUnicode(sep, true) : "_";
            // ASCII mode counts as on unless "ascii_only" holds a real bool false; a missing key
            // or a non-bool value both read as on.
            bool asciiOnly = !data.TryGetValue("ascii_only", out object? a) || a is not bool || (bool)a;

            // The match count is read from the top level of the data, but the dictionary path
            // comes from the nested "csv" dictionary; any other shape leaves the path empty.
            int csvMatchCount = ToInt(data, "csv_matched_count", 0);
            string csvPath = string.Empty;
            if (data.TryGetValue("csv", out object? csvVal) && csvVal is IDictionary<string, object?> cd)
            {
                if (cd.TryGetValue("csv_path", out object? pval))
                    csvPath = TurkishText.ToUnicode(pval, true);
            }

            // Donut SVG with Turkish/English bilingual labels.
            string donutSvg = TemplateControllerRules.RenderNamingIso19650DonutSvg(exec, donutLang);

            // Compliance trend sparkline over the history snapshots.
            var historyRows = (historySnapshots ?? Enumerable.Empty<IDictionary<string, object?>>()).ToList();
            // Null history or rollback sequences become empty lists. Each sequence is materialized
            // once because it is later counted, reversed and sliced.
            var rollbackRows = (rollbackBatches ?? Enumerable.Empty<IDictionary<string, object?>>()).ToList();

            // The sparkline builder always receives the history list, even an empty one; the
            // snapshot table below is only written when rows exist.
            string sparklineSvg = TemplateControllerHistory.BuildComplianceSparklineSvg(historyRows, donutLang);

            // Build per-category-group compliance breakdown.
            var breakdown = BuildBreakdownGroups(allRows, isEn);

            // Non-compliant / warning items.
            var ncItems = allRows.Where(r => !IsValid(r) || HasSpaceWarn(r)).ToList();

            // ----- HTML Build -----

            StringBuilder out_ = new StringBuilder();
            // The whole page is built in one StringBuilder with inline CSS, so it needs no
            // external stylesheet. Light colors live in :root variables, and a dark set overrides
            // them when the html element has class prm-dark or data-theme='dark'. Print rules set
            // an A4 landscape page.
            out_.Append("<!DOCTYPE html><html lang='").Append(isEn ? "en" : "tr").Append("'><head><meta charset='utf-8' />")
               .Append("<title>").Append(EscapeText(reportTitle)).Append(" — ").Append(EscapeText(T("ISO 19650 İsimlendirme & Şablon Denetim Raporu", "ISO 19650 Naming & Template Audit Report"))).Append("</title>")
               .Append("<style>")
               .Append(":root{--bg:#F4F7FB;--card:#FFFFFF;--alt:#F8FAFC;--ink:#0F172A;--muted:#475569;--line:#DCE3EC;--brand:#1D4ED8;}")
               .Append("html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--card:#111927;--alt:#172235;--ink:#F8FAFC;--muted:#CBD5E1;--line:#263449;--brand:#60A5FA;}")
               .Append("*{box-sizing:border-box}body{font:13px/1.45 'Segoe UI',system-ui,sans-serif;margin:0;padding:24px;color:var(--ink);background:var(--bg);}")
               .Append(".rpt-wrap{max-width:1240px;margin:0 auto;}")
               .Append(".rpt-hero{display:flex;align-items:center;justify-content:space-between;gap:18px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1D4ED8 100%);color:#fff;padding:20px 24px;border-radius:14px;margin-bottom:16px;}")
               .Append(".rpt-hero h1{margin:0 0 6px 0;font-size:20px;color:#fff;}.rpt-hero p{margin:0;color:#CBD5E1;font-size:12.5px;}")
               .Append(".rpt-meta-pills{display:flex;flex-wrap:wrap;gap:6px;margin-top:10px;}")
               .Append(".rpt-pill{display:inline-flex;align-items:center;padding:3px 9px;border-radius:999px;font-size:11px;font-weight:600;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.2);}")
               .Append(".rpt-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(190px,1fr));gap:12px;margin-bottom:16px;}")
               .Append(".rpt-kpi{background:var(--card);border:1px solid var(--line);border-top:3px solid var(--brand);border-radius:10px;padding:12px 14px;break-inside:avoid;}")
               .Append(".rpt-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.4px;color:var(--muted);}")
               .Append(".rpt-kpi-val{font-size:22px;font-weight:800;margin-top:4px;color:var(--ink);}")
               .Append(".rpt-grid{display:grid;grid-template-columns:1.3fr 1fr;gap:14px;margin-bottom:16px;}")
               .Append("@media(max-width:900px){.rpt-grid{grid-template-columns:1fr;}}")
               .Append(".rpt-section{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:15px 18px;margin-bottom:16px;break-inside:avoid;}")
               .Append(".rpt-section h2{margin:0 0 10px 0;font-size:14.5px;color:var(--brand);}")
               .Append("table{border-collapse:collapse;width:100%;font-size:12px;}")
               .Append("th{background:var(--alt);color:var(--ink);font-size:11px;text-transform:uppercase;text-align:left;padding:8px 10px;border-bottom:1px solid var(--line);}")
               .Append("td{padding:8px 10px;border-bottom:1px solid var(--line);vertical-align:top;word-break:break-word;}")
               .Append(".diff-tag.old{background:#FEE2E2;color:#991B1B;padding:1px 5px;border-radius:4px;text-decoration:line-through;}")
               .Append(".diff-tag.new{background:#DCFCE7;color:#166534;padding:1px 5px;border-radius:4px;font-weight:600;}")
               .Append(".badge-valid{background:#DCFCE7;color:#166534;padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}")
               .Append(".badge-warn{background:#FEF3C7;color:#92400E;padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}")
               .Append(".badge-invalid{background:#FEE2E2;color:#991B1B;padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;}")
               .Append(".badge-ref{display:inline-block;margin-top:3px;background:#DBEAFE;color:#1E40AF;padding:1px 6px;border-radius:4px;font-size:10px;font-weight:700;}")
               .Append(".rpt-link{color:var(--brand);font-weight:700;text-decoration:none;}")
               .Append(".nc-bar-track{height:7px;background:var(--alt);border-radius:999px;overflow:hidden;border:1px solid var(--line);}")
               .Append(".nc-bar-fill{height:100%;background:var(--brand);border-radius:999px;}")
               .Append(".nc-empty-note{font-size:12px;color:var(--muted);padding:10px 0;}")
               .Append("@page{size:A4 landscape;margin:12mm;}")
               .Append("@media print{body{background:#fff;color:#000;padding:0}.rpt-section,.rpt-kpi{break-inside:avoid;box-shadow:none}.rpt-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact}}")
               .Append("</style></head><body><div class='rpt-wrap'>");

            // --- Hero Header ---
            out_.Append("<header class='rpt-hero'><div>")
                .Append("<h1>").Append(EscapeText(reportTitle)).Append(" — ").Append(EscapeText(T("ISO 19650 İsimlendirme & Şablon Denetim Raporu", "ISO 19650 Naming & Template Audit Report"))).Append("</h1>")
                .Append("<p>").Append(EscapeText(T("Tarih", "Generated"))).Append(": ").Append(EscapeText(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))
                .Append(" &bull; ").Append(EscapeText(T("Önek", "Prefix"))).Append(": <code>").Append(EscapeText(string.IsNullOrEmpty(prefix) ? T("(Yok)", "(None)") : prefix)).Append("</code>")
                .Append(" &bull; ").Append(EscapeText(T("Ayırıcı", "Separator"))).Append(": <code>").Append(EscapeText(separator)).Append("</code>")
                .Append("</p><div class='rpt-meta-pills'>")
                .Append("<span class='rpt-pill'>").Append(EscapeText(asciiOnly ? T("ASCII Dönüşüm: Açık", "ASCII Transliteration: On") : T("ASCII: Kapalı", "ASCII: Off"))).Append("</span>");
            // The dictionary path pill is written only for a non-empty path, and the match-count
            // pill only for a count above zero.
            if (!string.IsNullOrEmpty(csvPath))
                out_.Append("<span class='rpt-pill'>").Append(EscapeText(T("Sözlük", "Dictionary"))).Append(": ").Append(EscapeText(csvPath)).Append("</span>");
            if (csvMatchCount > 0)
                out_.Append("<span class='rpt-pill'>").Append(EscapeText(T("Sözlük Eşleşmesi", "Dictionary Matches"))).Append(": ").Append(csvMatchCount.ToString(CultureInfo.InvariantCulture)).Append("</span>");
            // The donut and sparkline SVG strings are inserted raw, not passed through EscapeText,
            // because they are markup.
            out_.Append("</div></div><div style='flex-shrink:0;'>")
                .Append(donutSvg)
                .Append("</div></header>");

            // --- KPI Row ---
            out_.Append("<div class='rpt-kpis'>")
                .Append(KpiCard(T("Toplam Denetlenen", "Total Audited"), totalAudited.ToString(CultureInfo.InvariantCulture)))
                .Append(KpiCard(T("ISO 19650 Uyum", "ISO 19650 Compliance"), overallPct.ToString("0.0", CultureInfo.InvariantCulture) + "%"))
                .Append(KpiCard(T("Uyumlu Öğeler", "Compliant Items"), totalValid.ToString(CultureInfo.InvariantCulture)))
                .Append(KpiCard(T("Hatalı / Onarılabilir", "Invalid / Fixable"), $"{totalInvalid} / {totalFixable}"))
                .Append("</div>");

            // --- Compliance Breakdown + Sparkline Row ---
            out_.Append("<div class='rpt-grid'>")
                .Append("<section class='rpt-section'><h2>").Append(EscapeText(T("Kategori Bazlı İsimlendirme Uyumu", "Category Compliance Breakdown"))).Append("</h2>")
                .Append("<table><thead><tr><th>").Append(EscapeText(T("Kategori Grubu", "Category Group"))).Append("</th><th>").Append(EscapeText(T("Toplam", "Total"))).Append("</th><th>").Append(EscapeText(T("Geçerli", "Valid"))).Append("</th><th>").Append(EscapeText(T("Hatalı", "Invalid"))).Append("</th><th>").Append(EscapeText(T("Uyum %", "Rate %"))).Append("</th></tr></thead><tbody>");
            // Each breakdown group gets one row, so the table always lists the five fixed groups,
            // including those with zero items.
            foreach (var bg in breakdown)
            {
                // Rate is valid*100/total rounded to one decimal: 7 valid of 9 gives 77.8. An
                // empty group shows 100.0. The same invariant-formatted value sets the bar width
                // and the label, so CSS always gets a dot as the decimal mark.
                double bgPct = bg.total > 0 ? Math.Round(bg.valid * 100.0 / bg.total, 1) : 100.0;
                out_.Append("<tr><td><strong>").Append(EscapeText(bg.label)).Append("</strong></td>")
                    .Append("<td>").Append(bg.total.ToString(CultureInfo.InvariantCulture)).Append("</td>")
                    .Append("<td>").Append(bg.valid.ToString(CultureInfo.InvariantCulture)).Append("</td>")
                    .Append("<td>").Append(bg.invalid.ToString(CultureInfo.InvariantCulture)).Append("</td>")
                    .Append("<td><div style='display:flex;align-items:center;gap:8px;'>")
                    .Append("<div class='nc-bar-track' style='flex:1;'><div class='nc-bar-fill' style='width:").Append(bgPct.ToString("0.0", CultureInfo.InvariantCulture)).Append("%'></div></div>")
                    .Append("<span>").Append(bgPct.ToString("0.0", CultureInfo.InvariantCulture)).Append("%</span></div></td></tr>");
            }
            // The sparkline SVG is appended as markup directly under the trend heading.
            out_.Append("</tbody></table></section>")
                .Append("<section class='rpt-section'><h2>").Append(EscapeText(T("Uyum Trendi Geçmişi", "Compliance Trend History"))).Append("</h2>").Append(sparklineSvg);
            // The snapshot table is written only when at least one history row was supplied.
            if (historyRows.Count > 0)
            {
                out_.Append("<table style='margin-top:8px;'><thead><tr><th>").Append(EscapeText(T("Zaman", "Timestamp"))).Append("</th><th>").Append(EscapeText(T("İşlem", "Action"))).Append("</th><th>").Append(EscapeText(T("Uyum", "Rate"))).Append("</th></tr></thead><tbody>");
                // Reversing and then taking five shows the last five list entries, the last one
                // first; with 12 snapshots that is entries 12, 11, 10, 9 and 8.
                foreach (var hrow in historyRows.AsEnumerable().Reverse().Take(5))
                {
                    // A snapshot without a readable compliance value is shown as 100.0%.
                    double hPct = ToDouble(hrow, "overall_compliance_pct", 100.0);
                    out_.Append("<tr><td>").Append(EscapeText(GetStr(hrow, "timestamp_iso"))).Append("</td>")
                        .Append("<td>").Append(EscapeText(GetStr(hrow, "action"))).Append("</td>")
                        .Append("<td><strong>").Append(hPct.ToString("0.0", CultureInfo.InvariantCulture)).Append("%</strong></td></tr>");
                }
                out_.Append("</tbody></table>");
            }
            // This closes both the trend section and the two-column grid div opened before the
            // breakdown table.
            out_.Append("</section></div>");

            // --- Non-Compliant / Warning Items Table (with Diff Visualization) ---
            out_.Append("<section class='rpt-section'><h2>")
                .Append(EscapeText(T($"Hatalı & Uyarılı Öğeler ({ncItems.Count})", $"Non-Compliant & Warning Items ({ncItems.Count})")))
                .Append("</h2>");

            // The heading count is the full number of flagged rows, including any beyond the row
            // cap below.
            if (ncItems.Count == 0)
            {
                out_.Append("<p class='nc-empty-note'>").Append(EscapeText(T("Tüm denetlenen öğeler mevcut isimlendirme kurallarına tam uyumludur.", "All audited elements fully comply with current naming conventions."))).Append("</p>");
            }
            else
            {
                out_.Append("<table><thead><tr><th>").Append(EscapeText(T("Bölüm", "Section"))).Append("</th><th>ID</th><th>").Append(EscapeText(T("Kategori", "Category"))).Append("</th><th>").Append(EscapeText(T("Mevcut İsim", "Current Name"))).Append("</th><th>").Append(EscapeText(T("Önerilen Değişim", "Proposed Change"))).Append("</th><th>").Append(EscapeText(T("Durum", "Status"))).Append("</th><th>").Append(EscapeText(T("Açıklama / Kural", "Rule / Reason"))).Append("</th></tr></thead><tbody>");
                // At most the first 1000 flagged rows become table rows; the note after the table
                // reports the real total.
                foreach (var row in ncItems.Take(1000)) // limit for huge payloads
                {
                    // Every field is read through GetStr, so a missing or null value becomes an
                    // empty cell rather than an error.
                    string rid = GetStr(row, "id");
                    string cur = GetStr(row, "current_name");
                    string sug = GetStr(row, "suggested_name");
                    string refCode = GetStr(row, "ref_code");

                    // Rows with is_valid not true get the invalid badge. The only other rows in
                    // ncItems are valid rows with a space warning, and those get the warning
                    // badge.
                    string statT = (!IsValid(row)) ? "badge-invalid" : "badge-warn";

                    // The element id is escaped twice, once inside the single-quoted href and once
                    // as visible code text. The ampersand in the link query is written as &amp;.
                    // The inline diff HTML for current versus suggested name is appended
                    // unescaped, as markup.
                    out_.Append("<tr><td>").Append(EscapeText(GetStr(row, "section"))).Append("</td>")
                        .Append("<td><a class='rpt-link' href='revit://veltavex?cmd=focus&amp;ids=").Append(EscapeText(rid)).Append("'><code>").Append(EscapeText(rid)).Append("</code></a></td>")
                        .Append("<td>").Append(EscapeText(GetStr(row, "category"))).Append("</td>")
                        .Append("<td>").Append(EscapeText(cur)).Append("</td>")
                        .Append("<td>").Append(TemplateControllerRules.RenderNamingInlineDiffHtml(cur, sug));
                    // The reference badge appears only when the row has a non-empty "ref_code".
                    if (refCode.Length > 0)
                        out_.Append("<div><span class='badge-ref'>").Append(EscapeText(T("Sözlük", "Ref"))).Append(": ").Append(EscapeText(refCode)).Append("</span></div>");
                    // The badge color comes from is_valid, but the badge text is the row's own
                    // "status" value.
                    out_.Append("</td>")
                        .Append("<td><span class='").Append(statT).Append("'>").Append(EscapeText(GetStr(row, "status"))).Append("</span></td>")
                        .Append("<td>").Append(EscapeText(GetStr(row, "reason"))).Append("</td></tr>");
                }
                // The closing tags come before the overflow note, so the note sits below the
                // table: 1500 flagged rows give 1000 table rows plus a note naming 1500.
                out_.Append("</tbody></table>");
                if (ncItems.Count > 1000)
                {
                    out_.Append("<p class='nc-empty-note'>").Append(EscapeText(T($"İlk {1000} kayıt yazdırılabilir rapora dahil edildi (toplam {ncItems.Count}). Tam liste için CSV / XLSX dışa aktarımını kullanın.", $"First {1000} items shown in printable report (total {ncItems.Count}). Export CSV/XLSX for the complete list."))).Append("</p>");
                }
            }
            // This closes the items section in both the empty and the table branch.
            out_.Append("</section>");
            // --- Rollback Journal Section ---
            if (rollbackRows.Count > 0)
            {
                // The rollback section is written only when at least one batch was passed in.
                out_.Append("<section class='rpt-section'><h2>")
                    .Append(EscapeText(T("Son Toplu Adlandırma & Rollback Kayıtları", "Recent Rename & Rollback Batches")))
                    .Append("</h2>")
                    .Append("<table><thead><tr><th>").Append(EscapeText(T("Zaman", "Timestamp"))).Append("</th><th>").Append(EscapeText(T("İşlem", "Action"))).Append("</th><th>").Append(EscapeText(T("Transaction", "Transaction"))).Append("</th><th>").Append(EscapeText(T("Değişen Öğe", "Items"))).Append("</th></tr></thead><tbody>");
                // As with history, the last eight list entries are shown, the last one first.
                foreach (var brat in rollbackRows.AsEnumerable().Reverse().Take(8))
                {
                    // The item count goes through ToInt, so a missing or non-numeric "count"
                    // prints 0.
                    out_.Append("<tr><td>").Append(EscapeText(GetStr(brat, "timestamp_iso"))).Append("</td>")
                        .Append("<td>").Append(EscapeText(GetStr(brat, "action"))).Append("</td>")
                        .Append("<td>").Append(EscapeText(GetStr(brat, "transaction_name"))).Append("</td>")
                        .Append("<td><strong>").Append(ToInt(brat, "count", 0).ToString(CultureInfo.InvariantCulture)).Append("</strong></td></tr>");
                }
                out_.Append("</tbody></table></section>");
            }

            // This closes the wrapper div opened at the end of the head markup, then the body and
            // the document.
            out_.Append("</div></body></html>");
            // The caller receives the string returned by the branding injector, called with the
            // finished page and 24, rather than the raw builder output.
            return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(out_.ToString(), 24);
        }

        /// <summary>
        /// Returns compliance stats grouped by ISO category classification.
        /// </summary>
        internal static List<(string group, string label, int total, int valid, int invalid)> BuildBreakdownGroups(
            IEnumerable<Dictionary<string, object?>> allRows, bool isEn)
        {
            // Each entry is a group key, a Turkish label and an English label; the returned list
            // keeps exactly this order.
            var order = new[] {
                ("Family",                "Loadable Family'ler",                "Loadable Families"),
                ("SystemType",            "Sistem Tipleri (Wall/Floor/Roof/Ceiling)", "System Types (Wall/Floor/Roof/Ceiling)"),
                ("Material",              "Malzemeler (MasterFormat)",          "Materials (MasterFormat)"),
                ("ViewTemplate",          "Görünüş & Şablonlar",               "Views & View Templates"),
                ("ScheduleSheetLevel",    "Metraj, Pafta & Katlar",            "Schedules, Sheets & Levels"),
            };

            // Each group key maps to a two-slot counter array: slot 0 is the total and slot 1 is
            // the valid count. Keys compare ordinally.
            var counts = order.ToDictionary(s => s.Item1, _ => new[] { 0, 0 }, StringComparer.Ordinal);

            foreach (var row in allRows)
            {
                // A row is classified by "element_kind" first; "section" is only consulted when
                // the kind matches none of the listed names.
                string kind = GetStr(row, "element_kind");
                string sect = GetStr(row, "section");
                // For example, "WallType" maps to SystemType. An unknown kind with section "Family
                // Types" maps to Family. Because Material is checked before Family, a section
                // containing both words goes to Material, and one containing neither goes to
                // ViewTemplate.
                string broad = kind switch
                {
                    "Family"       => "Family",
                    "WallType" or "RoofType" or "FloorType" or "CeilingType" => "SystemType",
                    "Material"     => "Material",
                    "View" or "ViewTemplate" => "ViewTemplate",
                    "ViewSheet" or "ViewSchedule" or "Level" => "ScheduleSheetLevel",
                    _ => sect.IndexOf("Material", StringComparison.OrdinalIgnoreCase) >= 0 ? "Material" :
                         sect.IndexOf("Family", StringComparison.OrdinalIgnoreCase) >= 0 ? "Family" : "ViewTemplate"
                };

                // The switch always yields one of the five keys, so every row is counted exactly
                // once and the indexer cannot miss.
                counts[broad][0]++;
                // Only a real bool true in "is_valid" counts as valid; a string "true" or a
                // missing key counts as invalid.
                if (IsValid(row)) counts[broad][1]++;
            }

            // Invalid is total minus valid, clamped at zero, and the label is taken in the report
            // language.
            return order.Select(s =>
            {
                int total = counts[s.Item1][0];
                int vld   = counts[s.Item1][1];
                return (s.Item1, isEn ? s.Item3 : s.Item2, total, vld, Math.Max(0, total - vld));
            }).ToList();
        }

        /// <summary>
        /// The label and value are escaped here with EscapeHtml, so callers pass plain text such as
        /// "77.5%" and must not pre-escape it.
        /// </summary>
        private static string KpiCard(string label, string val)
        {
            return $"<div class='rpt-kpi'><div class='rpt-kpi-lbl'>{TemplateControllerRules.EscapeHtml(label)}</div><div class='rpt-kpi-val'>{TemplateControllerRules.EscapeHtml(val)}</div></div>";
        }

        /// <summary>
        /// A missing key, or a value that is not enumerable, yields an empty list, so callers never
        /// receive null.
        /// </summary>
        private static List<Dictionary<string, object?>> ExtractRows(IDictionary<string, object?> data, string key)
        {
            if (data.TryGetValue(key, out object? val))
            {
                // An already typed sequence of dictionaries is copied straight into a new list.
                if (val is IEnumerable<Dictionary<string, object?>> ie) return ie.ToList();
                // Other sequences are filtered element by element. Dictionary items are kept,
                // other IDictionary items are copied into a new ordinal Dictionary, and anything
                // else is dropped. Strings are excluded because they are enumerable as characters.
                if (val is System.Collections.IEnumerable ee && val is not string) return ee.Cast<object?>()
                    .Select(o => o is Dictionary<string, object?> d ? d : o is IDictionary<string, object?> id ? new Dictionary<string, object?>(id, StringComparer.Ordinal) : null!)
                    .Where(x => x != null).ToList() as List<Dictionary<string, object?>>;
            }
            return new List<Dictionary<string, object?>>();
        }

        /// <summary>
        /// Both flag checks require a boxed bool true; any other type or a missing key reads as
        /// false.
        /// </summary>
        private static bool IsValid(IDictionary<string, object?> row) => row.TryGetValue("is_valid", out object? v) && v is bool b && b;
        private static bool HasSpaceWarn(IDictionary<string, object?> row) => row.TryGetValue("has_space_warning", out object? v) && v is bool b && b;
        /// <summary>
        /// A missing key or null value gives an empty string; any other value goes through
        /// TurkishText.ToUnicode.
        /// </summary>
        private static string GetStr(IDictionary<string, object?> row, string key) => row.TryGetValue(key, out object? v) && v != null ? TurkishText.ToUnicode(v, true) : string.Empty;

        private static int ToInt(IDictionary<string, object?> data, string key, int fallback = 0)
        {
            // A missing key or null value returns the caller's fallback without attempting
            // conversion.
            if (!data.TryGetValue(key, out object? v) || v == null) return fallback;
            // Conversion uses the invariant culture, so "12" gives 12 on any machine. Convert
            // rounds doubles, so 3.6 gives 4. Text such as "abc", or a value beyond the int range,
            // throws inside the try and returns the fallback.
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        private static double ToDouble(IDictionary<string, object?> data, string key, double fallback = 0.0)
        {
            // As in ToInt, a missing or null value returns the fallback directly.
            if (!data.TryGetValue(key, out object? v) || v == null) return fallback;
            // Parsing uses the invariant culture, so "77.5" reads as 77.5 whatever the machine
            // locale. Any conversion exception returns the fallback, which is why unreadable
            // compliance values show as 100 where that is the fallback passed in.
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return fallback; }
        }
    }
}
