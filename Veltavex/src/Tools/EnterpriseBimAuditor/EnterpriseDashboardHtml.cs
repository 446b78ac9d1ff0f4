/*
 * Builds one HTML dashboard string for a catalog of audit engines from a synthesis dictionary and
 * an optional health dictionary. Render walks the catalog's engines and builds a table row, action
 * buttons and a JSON payload entry for each one. It then adds domain filter options, hotspot rows,
 * remediation queue rows, health findings and ribbon tool rows, and pours them all into one
 * top-level template together with the WaveSvg chart. Every fragment comes from templates in an
 * embedded JSON resource, loaded lazily once and fetched by a "line_" key through T. Text placed
 * into markup passes through H, and values placed into script pass through ScriptJson.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using R = Veltavex.Shared.Core.Json;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    public static class EnterpriseDashboardHtml
    {
        /// <summary>
        /// Fetches the template stored under "line_" plus the number and formats it with the
        /// values; a missing key throws from the dictionary indexer. Callers pass either one
        /// dictionary built by D or plain positional values.
        /// </summary>
        private static string T(int line, params object[] values)
        {
            return PyText.Format(EnterpriseEvidence.S(Templates.Value["line_" + line]), values);
        }

        /// <summary>
        /// Pairs up alternating arguments, so D("x", 14, "tx", 26) gives {x: 14, tx: 26}. An odd
        /// count throws on the last value, a repeated key throws from Add, and a non-string key
        /// throws on the cast.
        /// </summary>
        private static Dictionary<string, object> D(params object[] values)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            for (int index = 0; index < values.Length; index += 2) result.Add((string)values[index], values[index + 1]);
            return result;
        }

        /// <summary>
        /// Ampersand is replaced first so the entities added by the later replacements are not
        /// escaped again: "&lt;a&amp;b&gt;" becomes "&amp;lt;a&amp;amp;b&amp;gt;".
        /// </summary>
        private static string H(object value)
        {
            return TurkishText.ToUnicode(value, true).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                .Replace("\"", "&quot;").Replace("'", "&#39;");
        }

        private static object Default(IDictionary<string, object> row, string key, object fallback = null)
        {
            return EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(row, key), () => fallback ?? "");
        }

        /// <summary>
        /// Escaping &lt;, &gt; and &amp; keeps a string such as "&lt;/script&gt;" inside the JSON
        /// from closing the surrounding script element. U+2028 and U+2029 are escaped because older
        /// JavaScript treats them as line breaks inside string literals.
        /// </summary>
        private static string ScriptJson(object value)
        {
            return R.Serialize(value, false).Replace("<", "\\u003c").Replace(">", "\\u003e")
                .Replace("&", "\\u0026").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
        }

        /// <summary>
        /// Each of the four groups covers four waves, and the upper bound is clamped to 15, so
        /// index 3 covers waves 13 to 15. An engine with no score counts as 100, and an empty group
        /// averages to 0 because the divisor is at least 1.
        /// </summary>
        public static string WaveSvg(IDictionary<string, object> synthesis)
        {
            string[] titles = { "DALGA 1-4: ÇEKİRDEK & PAFTA", "DALGA 5-8: LİNK, AKS & CEPHE",
                "DALGA 9-12: MEP, IFC & KARBON", "DALGA 13-15: STATİK, YANGIN & CX" };
            IDictionary<string, object> scores = EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(synthesis, "engine_scores_by_id"));
            List<string> bars = new List<string>();
            for (int wave = 0; wave < titles.Length; wave++)
            {
                var engines = Enterprise75Catalog.Engines().Where(e => EnterpriseEvidence.N(e["wave"]) >= wave * 4 + 1 && EnterpriseEvidence.N(e["wave"]) <= Math.Min(15, wave * 4 + 4)).ToList();
                double mean = PyText.Round(engines.Sum(e => EnterpriseEvidence.N(EnterpriseEvidence.Get(scores, EnterpriseEvidence.S(e["engine_id"]), 100.0))) / Math.Max(engines.Count, 1), 1);
                int y = 14 + wave * 210;
                // Colour thresholds: 85 and above is green, 65 and above is amber, anything lower
                // is red. The bar width clamps the mean to 12..100 and multiplies by 1.72, so 50
                // gives 86 and 5 gives 20. The y value grows by 210 per group: 14, 224, 434, 644.
                bars.Add(T(2506, D("x", y, "tx", y + 12, "rx", y + 186, "lbl", H(titles[wave]), "col", mean >= 85 ? "#059669" : mean >= 65 ? "#D97706" : "#DC2626", "sc", mean, "bw", (int)(Math.Max(12.0, Math.Min(100.0, mean)) * 1.72), "cnt", engines.Count)));
            }
            return T(2515, string.Join("", bars));
        }

        public static string Render(IDictionary<string, object> synthesis, IDictionary<string, object> health = null,
            string modelTitle = "Revit BIM Model", string banner = "", int selectedIndex = 0)
        {
            // With an empty health dictionary, the later lookups fall back to a health score of
            // 100 and counts of 0.
            if (health == null) health = new Dictionary<string, object>();
            IDictionary<string, object> catalog = EnterprisePortfolioRules.Dict(Default(synthesis, "catalog_summary", Enterprise75Catalog.GetEnterprise75CatalogSummary()));
            IDictionary<string, object> scores = EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(synthesis, "engine_scores_by_id"));
            IDictionary<string, object> idMap = EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(synthesis, "engine_element_ids_by_id"));
            List<string> rowsOut = new List<string>();
            List<Dictionary<string, object>> payload = new List<Dictionary<string, object>>();
            HashSet<string> domains = new HashSet<string>();
            foreach (var engine in EnterpriseEvidence.Rows(EnterpriseEvidence.Get(catalog, "engines")))
            {
                // idx is read before the Add, so the payload entry, the table row and the action
                // buttons share the same index, and init_idx later selects among these indices.
                int idx = payload.Count; string engineId = EnterpriseEvidence.S(Default(engine, "engine_id"));
                string domain = EnterpriseEvidence.S(Default(engine, "domain", "general"));
                // An engine with no entry in engine_scores_by_id is treated as scoring 100.
                domains.Add(domain); double score = EnterpriseEvidence.N(EnterpriseEvidence.Get(scores, engineId, 100.0));
                List<string> ids = EnterpriseEvidence.Items(EnterpriseEvidence.Get(idMap, engineId)).Where(EnterpriseEvidence.B).Select(EnterpriseEvidence.S).ToList();
                bool rem = EnterpriseEvidence.B(EnterpriseEvidence.Get(engine, "supports_remediation"));
                // Different caps apply to element ids: action buttons carry at most 15, the
                // payload keeps 20, and the visible row lists 6 with a "#" prefix.
                string copiedIds = string.Join(",", ids.Take(15));
                payload.Add(D("index", idx, "engine_id", engineId, "wave", Default(engine, "wave", 0), "domain", domain, "title_tr", Default(engine, "title_tr", engineId), "purpose_tr", Default(engine, "purpose_tr"), "how_it_works_tr", Default(engine, "how_it_works_tr"), "target_elements_tr", Default(engine, "target_elements_tr"), "remediation_tr", Default(engine, "remediation_tr"), "standard", Default(engine, "standard"), "supports_remediation", rem, "score", PyText.Round(score, 1), "element_ids", ids.Take(20).ToList()));
                // The first action is always added. The second is added only when the engine
                // flagged elements, and the third only when it supports remediation.
                string actions = T(1732, D("idx", idx, "ids_csv", H(copiedIds), "eid", H(engineId), "cnt", ids.Count));
                if (ids.Count > 0) actions += T(1736, D("idx", idx, "ids_csv", H(copiedIds), "eid", H(engineId), "cnt", ids.Count));
                if (rem) actions += T(1741, D("idx", idx, "ids_csv", H(copiedIds), "eid", H(engineId), "cnt", ids.Count));
                // The badge markup is literal HTML and is not passed through H. The score class
                // uses the same thresholds as the chart, so 72.4 maps to "warn".
                rowsOut.Add(T(1746, D(
                    "idx", idx, "wave", Default(engine, "wave", 0), "dom", H(domain), "rem", rem ? "1" : "0",
                    "title", H(Default(engine, "title_tr", engineId)), "eid", H(engineId),
                    "rem_badge", rem ? "<span class=\"tag rem\">⚡ Otomatik Düzeltme (Auto-Remediate)</span>" : "<span class=\"tag audit\">🔍 Denetim &amp; Rapor</span>",
                    "std", H(Default(engine, "standard")), "purpose", H(Default(engine, "purpose_tr")),
                    "how", H(Default(engine, "how_it_works_tr")), "target", H(Default(engine, "target_elements_tr")),
                    "rem_tr", H(Default(engine, "remediation_tr")), "bcls", score >= 85 ? "pass" : score >= 65 ? "warn" : "fail",
                    "score", score, "ecnt", ids.Count, "ids", H(ids.Count > 0 ? string.Join(", ", ids.Take(6).Select(v => "#" + v)) : "Temiz / Sorunsuz"), "act_btns", actions)));
            }
            List<string> optionParts = new List<string> { "<option value=\"all\">Tüm Disiplinler</option>" };
            // Domains are sorted ordinally after the fixed "all" entry, so the option order does
            // not depend on catalog order.
            optionParts.AddRange(domains.OrderBy(s => s, StringComparer.Ordinal).Select(d => T(1779, H(d))));
            // At most 20 hotspots are shown. When none exist, a single placeholder row spanning
            // five columns takes their place.
            List<string> hotspotsOut = EnterpriseEvidence.Rows(EnterprisePortfolioRules.Hotspots(synthesis)["hotspots"]).Take(20).Select(h => T(1788, D("eid", h["element_id"], "ecnt", h["engine_count"], "dcnt", h["domain_count"], "engs", H(string.Join(", ", EnterpriseEvidence.Items(h["engines"]).Select(EnterpriseEvidence.S))), "doms", H(string.Join(", ", EnterpriseEvidence.Items(h["domains"]).Select(EnterpriseEvidence.S))), "risk", h["composite_risk_score"]))).ToList();
            if (hotspotsOut.Count == 0) hotspotsOut.Add("<tr><td colspan=\"5\" style=\"text-align:center;color:#475569;\">Çoklu motor tarafından işaretlenen ortak riskli eleman bulunmadı.</td></tr>");
            // The queue shows the first 25 items, numbered from 1. Here a live score below 85 maps
            // to "warn" and never to "fail". The element ids come again from idMap, capped at 15.
            List<string> queueOut = EnterpriseEvidence.Rows(EnterprisePortfolioRules.RemediationQueue(synthesis)["prioritized_queue"]).Take(25).Select((q, i) => T(1817, D("step", i + 1, "tier", H(q["tier"]), "title", H(q["title_tr"]), "eid", H(q["engine_id"]), "bcls", EnterpriseEvidence.N(q["live_score"]) >= 85 ? "pass" : "warn", "score", q["live_score"], "acnt", q["affected_element_count"], "urg", q["urgency_score"], "rem", H(q["remediation_tr"]), "ids", H(string.Join(",", EnterpriseEvidence.Items(EnterpriseEvidence.Get(idMap, EnterpriseEvidence.S(q["engine_id"]))).Take(15).Select(EnterpriseEvidence.S)))))).ToList();
            List<string> findings = new List<string>();
            // Severity is upper-cased. A missing element id shows "-" both in the text cell and in
            // place of the id template.
            foreach (var f in EnterpriseEvidence.Rows(EnterpriseEvidence.Get(health, "findings"))) { string eid = EnterpriseEvidence.S(Default(f, "element_id")); findings.Add(T(1859, H(EnterpriseEvidence.S(Default(f, "severity", "info")).ToUpperInvariant()), H(Default(f, "category", "Model Finding")), H(Default(f, "label", "Element")), H(Default(f, "status")), H(Default(f, "detail")), H(eid.Length > 0 ? eid : "-"), eid.Length > 0 ? T(1851, H(eid)) : "-")); }
            if (findings.Count == 0) findings.Add("<tr><td colspan=\"5\">Canlı model sağlık taramasında kritik bulgu tespit edilmedi.</td></tr>");
            // Ribbon rows come from the template resource's "ribbon_tools" entry, not from the
            // synthesis.
            List<string> ribbonRows = EnterpriseEvidence.Rows(Templates.Value["ribbon_tools"]).Select(tool => T(1877, D("panel", H(EnterpriseEvidence.Get(tool, "panel")), "btn", H(EnterpriseEvidence.Get(tool, "button_name")), "title", H(EnterpriseEvidence.Get(tool, "title_tr")), "purpose", H(EnterpriseEvidence.Get(tool, "purpose_tr")), "how", H(EnterpriseEvidence.Get(tool, "how_it_works_tr")), "target", H(EnterpriseEvidence.Get(tool, "target_elements_tr")), "rem", H(EnterpriseEvidence.Get(tool, "remediation_tr"))))).ToList();
            // The blended score is the mean of readiness and health, both defaulting to 100; for
            // example, 80 and 90 give 85.0.
            double readiness = EnterpriseEvidence.N(EnterpriseEvidence.Get(synthesis, "readiness_score", 100.0)); double healthScore = EnterpriseEvidence.N(EnterpriseEvidence.Get(health, "health_score", 100.0));
            // init_idx clamps selectedIndex into the payload range, so 99 with 75 engines gives
            // 74, and an empty payload gives 0. The banner goes in twice, as escaped text and as
            // script JSON, and is hidden when empty. The helper script matches search text by
            // Turkish-aware lower-casing first and then by ASCII folding; an empty needle always
            // matches.
            return T(1908, D("model_title", H(modelTitle), "blended", PyText.Round((readiness + healthScore) / 2.0, 1), "total_engines", EnterpriseEvidence.Get(catalog, "total_engines", 75), "rem_count", EnterpriseEvidence.Get(catalog, "remediation_capable_count", 18), "health_score", healthScore, "crit_count", EnterpriseEvidence.Get(health, "critical_count", 0), "warn_count", EnterpriseEvidence.Get(health, "warning_count", 0), "domain_options", string.Join("\n", optionParts), "rows", string.Join("\n", rowsOut), "hotspots", string.Join("\n", hotspotsOut), "queue_rows", string.Join("\n", queueOut), "ribbon_rows", string.Join("\n", ribbonRows), "findings", string.Join("\n", findings), "engines_json", ScriptJson(payload), "initial_banner_json", ScriptJson(banner), "init_idx", Math.Max(0, Math.Min(selectedIndex, Math.Max(0, payload.Count - 1))), "banner_display", banner.Length > 0 ? "block" : "none", "banner_text", H(banner), "wave_svg", WaveSvg(synthesis), "favicon_link", BrandAssetsHtml.RenderVeltavexFaviconLinkHtml(), "brand_logo", BrandAssetsHtml.RenderVeltavexLogoBadgeHtml(26), "tr_js_helper", "window.__prmTrLower=function(s){return String(s==null?'':s).replace(/i\\u0307/g,'i').replace(/I\\u0307/g,'i').replace(/\\u0130/g,'i').replace(/I/g,'\\u0131').replace(/\\u015e/g,'\\u015f').replace(/\\u011e/g,'\\u011f').replace(/\\u00dc/g,'\\u00fc').replace(/\\u00d6/g,'\\u00f6').replace(/\\u00c7/g,'\\u00e7').toLowerCase().replace(/\\u0307/g,'');};window.__prmTrAscii=function(s){return window.__prmTrLower(s).replace(/\\u0131/g,'i').replace(/\\u015f/g,'s').replace(/\\u011f/g,'g').replace(/\\u00fc/g,'u').replace(/\\u00f6/g,'o').replace(/\\u00e7/g,'c').replace(/[\\u00e2\\u00c2]/g,'a').replace(/[\\u00ee\\u00ce]/g,'i').replace(/[\\u00fb\\u00db]/g,'u');};window.__prmTrMatch=function(hay,needle){var q=String(needle==null?'':needle).trim();if(!q)return true;var hl=window.__prmTrLower(hay),ql=window.__prmTrLower(q);if(hl.indexOf(ql)!==-1)return true;return window.__prmTrAscii(hay).indexOf(window.__prmTrAscii(q))!==-1;};"));
        }

        /// <summary>
        /// Lazy runs the loader once on first access. Single throws when no resource, or more than
        /// one, ends with the name, and the parsed top level must be a dictionary for the cast.
        /// </summary>
        private static readonly Lazy<Dictionary<string, object>> Templates = new Lazy<Dictionary<string, object>>(() =>
        {
            Assembly asm = typeof(EnterpriseDashboardHtml).Assembly;
            string name = asm.GetManifestResourceNames().Single(n => n.EndsWith("EnterpriseBimAuditor.enterprise-dashboard-templates.json", StringComparison.Ordinal));
            using (Stream s = asm.GetManifestResourceStream(name)) using (StreamReader r = new StreamReader(s)) return (Dictionary<string, object>)R.Parse(r.ReadToEnd());
        });
    }
}
