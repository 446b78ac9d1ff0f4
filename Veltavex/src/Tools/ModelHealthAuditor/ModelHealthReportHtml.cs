using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;

namespace Veltavex.Tools.ModelHealthAuditor
{
    public static class ModelHealthReportHtml
    {
        /// <summary>
        /// Returns null both when the row itself is null and when the key is absent. Callers can
        /// therefore chain lookups with ?? and pass null dictionaries without any guard.
        /// </summary>
        internal static object Get(IDictionary<string, object> row, string key) { object v; return row != null && row.TryGetValue(key, out v) ? v : null; }
        internal static string Text(IDictionary<string, object> row, string key) { return TurkishText.ToUnicode(Get(row, key), true); }
        /// <summary>
        /// Anything that is not IEnumerable yields an empty list, and elements that are not exactly
        /// Dictionary&lt;string, object&gt; are dropped silently. A string is enumerable too, but
        /// its chars never match, so a string value gives an empty list rather than an error.
        /// </summary>
        internal static List<Dictionary<string, object>> Rows(object raw) { if (!(raw is IEnumerable e)) return new List<Dictionary<string, object>>(); return e.Cast<object>().OfType<Dictionary<string, object>>().ToList(); }
        /// <summary>
        /// Gives 0 for anything that is not a positive whole number. Booleans and floating types
        /// are refused up front, because Convert.ToInt64 would otherwise turn true into 1 and round
        /// 3.7 to 4. Strings are trimmed and parsed with the invariant culture: " 42 " gives 42,
        /// while "-5" and "abc" give 0. Any other value goes through Convert, and failures such as
        /// overflow or an invalid cast also give 0.
        /// </summary>
        private static long TryParsePositiveId(object raw)
        {
            if (raw == null || raw is bool || raw is double || raw is float || raw is decimal) return 0;
            if (raw is string text) { return long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0 ? parsed : 0; }
            try { long parsed = Convert.ToInt64(raw, CultureInfo.InvariantCulture); return parsed > 0 ? parsed : 0; }
            catch { return 0; }
        }
        /// <summary>
        /// The string test must come before the IEnumerable test, since a string is a sequence of
        /// chars and each char would convert to its character code ('1' becomes 49). For example,
        /// "12, 7;12 x" splits into 12, 7, 12 and x, and this gives [12, 7]. A null or scalar input
        /// gives an empty list.
        /// </summary>
        internal static List<long> IdsFrom(object raw)
        {
            var values = raw is string text ? text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries) : raw is IEnumerable e ? e.Cast<object>() : Enumerable.Empty<object>();
            return values.Select(TryParsePositiveId).Where(id => id > 0).Distinct().ToList();
        }
        /// <summary>
        /// all_element_ids is read only when element_ids is missing or null, not when it is present
        /// but empty or holds no valid ids. The single element_id is a last resort, used only if
        /// the list came out empty.
        /// </summary>
        internal static List<long> FindingIds(Dictionary<string, object> finding)
        {
            var ids = IdsFrom(Get(finding, "element_ids") ?? Get(finding, "all_element_ids"));
            if (ids.Count == 0)
            {
                var id = TryParsePositiveId(Get(finding, "element_id"));
                if (id > 0) ids.Add(id);
            }
            return ids;
        }
        /// <summary>
        /// A trimmed, case-insensitive "en" selects English; any other value, including null, falls
        /// back to Turkish. Either dictionary may be null, because Get tolerates it, and a missing
        /// section simply renders as an empty table.
        /// </summary>
        public static string RenderAuditAndPreflight(Dictionary<string, object> health, Dictionary<string, object> preflight, string activeLang = "tr")
        {
            // Only the label is HTML-encoded here; the ids are longs formatted with the invariant
            // culture, so the query string holds nothing but digits and commas.
            string Link(string cmd, IEnumerable<long> ids, string label) => "<a class='rpt-link' href='veltavex://" + cmd + "?ids=" + string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + "'>" + HtmlText(label) + "</a>";
            bool isEn = string.Equals((activeLang ?? "").Trim(), "en", StringComparison.OrdinalIgnoreCase);
            string T(string tr, string en) => isEn ? en : tr;
            string healthScore = Text(health, "health_score");
            string overallScore = Text(preflight, "overall_score");
            string readinessGrade = Text(preflight, "readiness_grade");
            var gates = Rows(Get(preflight, "gates"));
            var findings = Rows(Get(health, "findings"));
            var workflows = Rows(Get(preflight, "tool_readiness"));
            // Feeds the "flagged / total" KPI card; the total is every parsed finding row,
            // whatever its needs_action value.
            int actionFindings = findings.Count(f => PyText.Truthy(Get(f, "needs_action")));
            var sb = new StringBuilder();
            // The stylesheet keeps its colours in CSS variables so that a dark theme, triggered by
            // html.prm-dark or data-theme='dark', only has to swap the variable values. Print
            // rules keep cards unbroken and force the gradient header to print.
            sb.Append("<!DOCTYPE html><html lang='").Append(isEn ? "en" : "tr").Append("'><head><meta charset='utf-8'><title>").Append(HtmlText(T("Model Sağlığı & Pre-Flight Denetim Raporu", "Model Health & Pre-Flight Audit Report"))).Append("</title><style>")
            .Append(":root{--bg:#F4F7FB;--card:#FFFFFF;--alt:#F8FAFC;--ink:#0F172A;--muted:#475569;--line:#DCE3EC;--brand:#1763AB;}")
            .Append("html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--card:#111927;--alt:#172235;--ink:#F8FAFC;--muted:#CBD5E1;--line:#263449;--brand:#60A5FA;}")
            .Append("*{box-sizing:border-box}body{font:13.5px/1.45 'Segoe UI',sans-serif;margin:0;padding:24px;color:var(--ink);background:var(--bg);}")
            .Append(".rpt-wrap{max-width:1180px;margin:0 auto;}.rpt-hero{background:linear-gradient(135deg,#0F172A,#1763AB);color:#fff;padding:18px 22px;border-radius:12px;margin-bottom:16px;}")
            .Append(".rpt-hero h1{margin:0 0 4px 0;font-size:20px;}.rpt-hero p{margin:0;color:#CBD5E1;font-size:12.5px;}")
            .Append(".rpt-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(190px,1fr));gap:10px;margin-bottom:16px;}")
            .Append(".rpt-kpi{background:var(--card);border:1px solid var(--line);border-top:3px solid var(--brand);border-radius:10px;padding:10px 14px;break-inside:avoid;}")
            .Append(".rpt-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;color:var(--muted);}.rpt-kpi-val{font-size:20px;font-weight:800;margin-top:2px;color:var(--ink);}")
            .Append(".rpt-section{background:var(--card);border:1px solid var(--line);border-radius:10px;padding:14px 16px;margin-bottom:16px;break-inside:avoid;}")
            .Append("h2{margin:0 0 10px 0;font-size:15px;color:var(--brand);}table{border-collapse:collapse;width:100%;font-size:12.5px;}")
            .Append("th{background:var(--alt);color:var(--ink);font-size:11px;text-transform:uppercase;text-align:left;padding:8px 10px;border-bottom:1px solid var(--line);}")
            .Append("td{padding:8px 10px;border-bottom:1px solid var(--line);vertical-align:top;}.rpt-link{color:var(--brand);font-weight:700;text-decoration:none;margin-right:8px;}")
            .Append(".rpt-link:hover{text-decoration:underline;}.b-pill{display:inline-block;padding:2px 7px;border-radius:4px;font-size:10.5px;font-weight:700;}")
            .Append(".b-pass{background:#ECFDF5;color:#065F46;border:1px solid #A7F3D0;}.b-warn{background:#FFFBEB;color:#92400E;border:1px solid #FDE68A;}")
            .Append(".b-fail{background:#FEF2F2;color:#991B1B;border:1px solid #FECACA;}.b-info{background:#EFF6FF;color:#1E40AF;border:1px solid #BFDBFE;}")
            .Append("@media print{body{background:#fff;color:#000;padding:10px}.rpt-section,.rpt-kpi{break-inside:avoid;box-shadow:none}.rpt-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact}}")
            .Append("</style></head><body><div class='rpt-wrap'>");

            // The timestamp comes from the local clock at render time, so two renders of the same
            // data differ in this line.
            sb.Append("<header class='rpt-hero'><h1>").Append(HtmlText(T("Model Sağlığı & Pre-Flight Denetim Raporu", "Model Health & Pre-Flight Audit Report"))).Append("</h1><p>").Append(HtmlText(T("Oluşturulma Tarihi: ", "Generated: "))).Append(HtmlText(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))).Append(" &bull; ").Append(HtmlText(T("BIM Kalite Kapısı Özeti", "BIM Quality Gate Summary"))).Append("</p></header>");
            // A blank score becomes "-" but keeps its "/100" suffix, and the readiness grade is
            // always placed in parentheses. With no overall score and no grade, the card reads
            // "-/100 ()".
            sb.Append("<div class='rpt-kpis'>")
            .Append("<div class='rpt-kpi'><div class='rpt-kpi-lbl'>").Append(HtmlText(T("Model Sağlık Puanı", "Model Health Score"))).Append("</div><div class='rpt-kpi-val'>").Append(HtmlText(string.IsNullOrWhiteSpace(healthScore) ? "-" : healthScore)).Append("/100</div></div>")
            .Append("<div class='rpt-kpi'><div class='rpt-kpi-lbl'>").Append(HtmlText(T("Pre-Flight Puanı", "Pre-Flight Score"))).Append("</div><div class='rpt-kpi-val'>").Append(HtmlText(string.IsNullOrWhiteSpace(overallScore) ? "-" : overallScore)).Append("/100 (").Append(HtmlText(readinessGrade)).Append(")</div></div>")
            .Append("<div class='rpt-kpi'><div class='rpt-kpi-lbl'>").Append(HtmlText(T("Aksiyon Gerektiren", "Flagged Findings"))).Append("</div><div class='rpt-kpi-val'>").Append(actionFindings.ToString(CultureInfo.InvariantCulture)).Append(" / ").Append(findings.Count.ToString(CultureInfo.InvariantCulture)).Append("</div></div>")
            .Append("<div class='rpt-kpi'><div class='rpt-kpi-lbl'>").Append(HtmlText(T("Kalite Kapıları", "Quality Gates"))).Append("</div><div class='rpt-kpi-val'>").Append(gates.Count.ToString(CultureInfo.InvariantCulture)).Append("</div></div>")
            .Append("</div>");

            sb.Append("<section class='rpt-section'><h2>").Append(HtmlText(T("Pre-Flight Kalite Kapıları", "Quality Gates"))).Append("</h2><table><tr><th>").Append(HtmlText(T("Kapı", "Gate"))).Append("</th><th>").Append(HtmlText(T("Durum", "Status"))).Append("</th><th>").Append(HtmlText(T("Önerilen Aksiyon", "Action"))).Append("</th><th>").Append(HtmlText(T("Elemanlar", "Elements"))).Append("</th></tr>");
            foreach (var gate in gates)
            {
                string status = Text(gate, "status");
                var ids = IdsFrom(Get(gate, "element_ids"));
                // Built from the raw affected_count text plus a unit word; when the gate has ids
                // this string becomes the link label, otherwise it is shown as plain text.
                string count = Text(gate, "affected_count") + " " + T("öğe", "element(s)");
                // Title and remediation are passed as raw objects, and HtmlText does both the text
                // conversion and the encoding.
                sb.Append("<tr><td><strong>").Append(HtmlText(Get(gate, "title"))).Append("</strong></td><td><span class='b-pill ").Append(StatusPillClass(status)).Append("'>").Append(HtmlText(status)).Append("</span></td><td>").Append(HtmlText(Get(gate, "remediation"))).Append("</td><td>").Append(ids.Count > 0 ? Link("focus", ids, count) : HtmlText(count)).Append("</td></tr>");
            }
            sb.Append("</table></section>");

            sb.Append("<section class='rpt-section'><h2>").Append(HtmlText(T("Model Sağlığı Bulguları", "Model Health Findings"))).Append("</h2><table><tr><th>").Append(HtmlText(T("Eleman", "Element"))).Append("</th><th>").Append(HtmlText(T("Disiplin / Kategori", "Domain"))).Append("</th><th>").Append(HtmlText(T("Durum", "Status"))).Append("</th><th>").Append(HtmlText(T("Detaylar", "Details"))).Append("</th></tr>");
            foreach (var finding in findings)
            {
                var ids = FindingIds(finding);
                string category = Text(finding, "category");
                string label = Text(finding, "label");
                string status = Text(finding, "status");
                // Matches "View" anywhere in the category, ignoring case, so "Unplaced Views"
                // qualifies. The open_view link uses only the first id, while the focus link next
                // to it carries all of them.
                bool canOpenView = category.IndexOf("View", StringComparison.OrdinalIgnoreCase) >= 0 && ids.Count > 0;
                sb.Append("<tr><td>").Append(ids.Count > 0 ? Link("focus", ids, label) : HtmlText(label)).Append(canOpenView ? Link("open_view", new[] { ids[0] }, T("Görünümü Aç", "Open View")) : "").Append("</td><td>").Append(HtmlText(category)).Append("</td><td><span class='b-pill ").Append(StatusPillClass(status)).Append("'>").Append(HtmlText(status)).Append("</span></td><td>").Append(HtmlText(Get(finding, "detail"))).Append("</td></tr>");
            }
            sb.Append("</table></section>");

            sb.Append("<section class='rpt-section'><h2>").Append(HtmlText(T("İş Akışı Hazırlık Durumu", "Workflow Readiness"))).Append("</h2><table><tr><th>").Append(HtmlText(T("İş Akışı", "Workflow"))).Append("</th><th>").Append(HtmlText(T("Durum", "Status"))).Append("</th></tr>");
            foreach (var workflow in workflows)
            {
                string status = Text(workflow, "status");
                // When blocking ids exist, the status is drawn as a focus link instead of a pill,
                // so its colour class is not applied.
                var ids = IdsFrom(Get(workflow, "blocking_ids"));
                sb.Append("<tr><td><strong>").Append(HtmlText(Get(workflow, "workflow"))).Append("</strong></td><td>").Append(ids.Count > 0 ? Link("focus", ids, status) : "<span class='b-pill " + StatusPillClass(status) + "'>" + HtmlText(status) + "</span>").Append("</td></tr>");
            }
            // Also closes the rpt-wrap div that was opened at the end of the head markup.
            sb.Append("</table></section></div></body></html>");

            // The finished markup goes through the branding injection step, and its result is
            // returned rather than the raw string.
            return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(sb.ToString(), 24);
        }

        /// <summary>
        /// Converts with TurkishText.ToUnicode first and encodes afterwards. WebUtility.HtmlEncode
        /// also escapes single quotes, which keeps model text from ending the single-quoted class
        /// and href attributes.
        /// </summary>
        internal static string HtmlText(object value) { return WebUtility.HtmlEncode(TurkishText.ToUnicode(value, true)); }
        /// <summary>
        /// Matching is exact after trimming and upper-casing with the invariant culture, so "
        /// warning " becomes WARNING and maps to b-warn. "ACTIVE UNDERLAY" needs its single inner
        /// space. Null and any unlisted word fall through to b-info.
        /// </summary>
        internal static string StatusPillClass(string status)
        {
            string v = (status ?? "").Trim().ToUpperInvariant();
            if (v == "PASS" || v == "OK" || v == "READY" || v == "CLEAN" || v == "GOOD") return "b-pass";
            if (v == "WARN" || v == "WARNING" || v == "MEDIUM" || v == "CONDITIONAL" || v == "CONDITIONAL_PASS") return "b-warn";
            if (v == "FAIL" || v == "HIGH" || v == "BLOCKED" || v == "CRITICAL" || v == "UNPLACED" || v == "ERROR" || v == "ACTIVE UNDERLAY") return "b-fail";
            return "b-info";
        }
    }
    /// <summary>
    /// Holds the settings of one warning domain, with defaults MEDIUM severity, a 25 ms regen
    /// penalty, GENERIC_PAIR preview and inspect_and_isolate strategy. Auto-remediation is off
    /// unless it is set.
    /// </summary>
    public sealed class WarningDomainDefinition
    {
        public string DomainId { get; set; } = string.Empty;
        public string TitleTr { get; set; } = string.Empty;
        public string TitleEn { get; set; } = string.Empty;
        public string DefaultSeverity { get; set; } = "MEDIUM";
        public double RegenPenaltyMs { get; set; } = 25d;
        public string PreviewArchetype { get; set; } = "GENERIC_PAIR";
        public string AutoRemediationStrategy { get; set; } = "inspect_and_isolate";
        public bool CanAutoRemediate { get; set; }
        public string[] Keywords { get; set; } = Array.Empty<string>();
        public string RootCauseTr { get; set; } = string.Empty;
        public string ResolutionStepsTr { get; set; } = string.Empty;
        /// <summary>
        /// Builds a new ordinal-keyed dictionary on each call. The Keywords array is stored by
        /// reference, so changing the returned array also changes this definition.
        /// </summary>
        public Dictionary<string, object> ToDictionary() => new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["domain_id"] = DomainId,
            ["title_tr"] = TitleTr,
            ["title_en"] = TitleEn,
            ["default_severity"] = DefaultSeverity,
            ["regen_penalty_ms"] = RegenPenaltyMs,
            ["preview_archetype"] = PreviewArchetype,
            ["auto_remediation_strategy"] = AutoRemediationStrategy,
            ["can_auto_remediate"] = CanAutoRemediate,
            ["keywords"] = Keywords,
            ["root_cause_tr"] = RootCauseTr,
            ["resolution_steps_tr"] = ResolutionStepsTr,
        };
    }
}
