/*
 * Turns per-engine audit results from a catalog of BIM engines into one portfolio synthesis, then
 * derives reports from that synthesis. Synthesize runs each catalog engine through the supplied
 * delegate and collects its score, status, raw report and flagged element IDs. It computes a
 * readiness score from ten fixed metrics and fills in the two aggregate engines itself. Hotspots,
 * RemediationQueue, CorrelateWarnings and CsvRows read keys such as engine_scores_by_id and
 * engine_element_ids_by_id from the dictionary Synthesize returns, so they expect its output
 * shape. FormatCatalogMarkdown renders the header that Synthesize stores under "markdown". Each
 * call builds its own collections, with no shared state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    public static class EnterprisePortfolioRules
    {
        /// <summary>
        /// Returns the value when it is already a string-keyed object dictionary, otherwise a new
        /// empty one, so callers can read keys without null checks; null and a
        /// Dictionary&lt;string,int&gt; both become empty.
        /// </summary>
        internal static IDictionary<string, object> Dict(object value) => value as IDictionary<string, object> ?? new Dictionary<string, object>();

        /// <summary>
        /// Thresholds: 85 and above is PASS, 65 up to 85 is WARNING, anything lower is CRITICAL;
        /// for example 84.9 gives WARNING and 64 gives CRITICAL.
        /// </summary>
        private static string Status(double score) => score >= 85 ? "PASS" : score >= 65 ? "WARNING" : "CRITICAL";

        public static string FormatCatalogMarkdown(IDictionary<string, object> summary, IDictionary<string, object> verification)
        {
            // Picks which verification line to render: the native collector count when runtime is
            // "native_csharp", otherwise the imported core and service counts.
            bool native = EnterpriseEvidence.S(EnterpriseEvidence.Get(verification, "runtime", null)) == "native_csharp";
            List<string> lines = new List<string>
            {
                "# Veltavex 75-Engine Enterprise BIM Catalog (Waves 1-15)",
                "",
                Veltavex.Shared.Core.PyText.Format("- **Total Registered BIM Engines:** `{0}` across `{1}` Engineering Waves", new object[] { EnterpriseEvidence.Get(summary, "total_engines", 75), EnterpriseEvidence.Get(summary, "wave_count", 15) }),
                Veltavex.Shared.Core.PyText.Format("- **Auto-Remediation Capable Engines:** `{0}`", new object[] { EnterpriseEvidence.Get(summary, "remediation_capable_count", 0) }),
                native
                    ? Veltavex.Shared.Core.PyText.Format("- **Native Collector Verification:** `{0}` (`{1}/75` registered native collectors)", new object[] { EnterpriseEvidence.B(EnterpriseEvidence.Get(verification, "ok", null)) ? "PASS" : "FAIL", EnterpriseEvidence.Get(verification, "native_collector_count", 0) })
                    : Veltavex.Shared.Core.PyText.Format("- **Runtime Import Verification:** `{0}` (`{1}/75` core, `{2}/75` service)", new object[] { EnterpriseEvidence.B(EnterpriseEvidence.Get(verification, "ok", null)) ? "PASS" : "FAIL", EnterpriseEvidence.Get(verification, "imported_core_count", 0), EnterpriseEvidence.Get(verification, "imported_service_count", 0) }),
                "",
                "## Domain Distribution"
            };
            // Casts to the non-generic IDictionary so any dictionary type works for
            // domain_breakdown; a value of another type throws InvalidCastException, and
            // non-string keys fail the Cast below.
            IDictionary domains = (IDictionary)EnterpriseEvidence.Get(summary, "domain_breakdown", new Dictionary<string, int>());
            // Ordinal ordering keeps the domain list identical regardless of the current culture.
            foreach (string domain in domains.Keys.Cast<string>().OrderBy(s => s, StringComparer.Ordinal))
                lines.Add(Veltavex.Shared.Core.PyText.Format("- **{0}:** `{1}` engines", new object[] { domain, domains[domain] }));
            // Lines are joined with "\n" only, so the text has no trailing newline.
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The run delegate is called once for each catalog engine other than the two aggregates,
        /// then once for enterprise_75_engine_catalog; hasDocument false forces UNVERIFIABLE, and
        /// verification supplies the "ok" flag and is embedded unchanged.
        /// </summary>
        public static Dictionary<string, object> Synthesize(Func<string, Dictionary<string, object>> run, bool hasDocument, IDictionary<string, object> verification)
        {
            Dictionary<string, object> catalog = Enterprise75Catalog.GetEnterprise75CatalogSummary();
            Dictionary<string, object> scores = new Dictionary<string, object>(), statuses = new Dictionary<string, object>(), mappings = new Dictionary<string, object>();
            Dictionary<string, IDictionary<string, object>> raw = new Dictionary<string, IDictionary<string, object>>();
            List<string> failed = new List<string>(), precursor = new List<string>();
            foreach (Dictionary<string, object> entry in Enterprise75Catalog.Engines())
            {
                string id = EnterpriseEvidence.S(entry["engine_id"]);
                // The two aggregate engines are skipped here because their scores are derived
                // after the loop from the other engines' results.
                if (id == "enterprise_55_engine_registry" || id == "enterprise_75_engine_catalog")
                    continue;
                int wave = Convert.ToInt32(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(entry, "wave", 1), () => 1));
                // Engines in waves 9 through 12 inclusive feed the enterprise_55_engine_registry
                // score computed below.
                if (wave >= 9 && wave <= 12) precursor.Add(id);
                Dictionary<string, object> result = run(id);
                // A missing score counts as 0.
                scores[id] = EnterpriseEvidence.N(EnterpriseEvidence.Get(result, "score", null) ?? 0);
                string status = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(result, "status", null), () => "ERROR"));
                statuses[id] = status;
                raw[id] = Dict(EnterpriseEvidence.Get(result, "raw_report", null));
                // Only results that carry element IDs get a mapping entry, so Hotspots and
                // RemediationQueue see only engines that flagged elements.
                if (EnterpriseEvidence.B(EnterpriseEvidence.Get(result, "element_ids", null))) mappings[id] = EnterpriseEvidence.Items(result["element_ids"]);
                // An engine counts as failed on an ERROR status or an ok flag that is false; a
                // missing ok defaults to true and does not fail it.
                if (status == "ERROR" || !EnterpriseEvidence.B(EnterpriseEvidence.Get(result, "ok", true))) failed.Add(id);
            }
            Dictionary<string, object> metricScores = new Dictionary<string, object>();
            // Each row holds the output metric name, the engine whose raw report holds the value,
            // and the key inside that report.
            string[][] metrics = {
                new[] { "bep_score", "bep_compliance_scorecard_generator", "overall_bep_score" },
                new[] { "medical_gas_score", "medical_gas_piping_zone_valve_audit", "readiness_score" },
                new[] { "cleanroom_cascade_score", "cleanroom_pressure_cascade_airlock_audit", "compliance_score" },
                new[] { "seismic_bracing_score", "seismic_bracing_nonstructural_audit", "compliance_score" },
                new[] { "fm_handover_score", "fm_asset_barcode_preventive_maintenance_audit", "handover_score" },
                new[] { "dfma_readiness_score", "modular_prefab_volumetric_split_audit", "dfma_readiness_score" },
                new[] { "radiant_hydronic_score", "radiant_hydronic_loop_manifold_audit", "hydronic_score" },
                new[] { "lps_compliance_score", "lightning_protection_earthing_lps_audit", "lps_compliance_score" },
                new[] { "cx_readiness_score", "commissioning_cx_ist_handover_audit", "cx_readiness_score" },
                new[] { "facade_structural_score", "facade_curtain_anchor_wind_load_audit", "facade_structural_score" } };
            foreach (string[] metric in metrics)
            {
                double value = 0;
                string metricStatus = EnterpriseEvidence.S(EnterpriseEvidence.Get(statuses, metric[1], null));
                // An ERROR or UNVERIFIABLE engine leaves this metric at 0, and that 0 still counts
                // in the readiness average.
                if (metricStatus != "ERROR" && metricStatus != "UNVERIFIABLE")
                {
                    // raw is indexed directly, so this relies on the metric's engine having been
                    // run in the loop above.
                    IDictionary<string, object> blob = raw[metric[1]];
                    IDictionary<string, object> report = EnterpriseEvidence.Get(blob, "report", null) as IDictionary<string, object>;
                    // Looks first in the nested "report" dictionary when present, then in the
                    // top-level blob.
                    object rawMetric = EnterpriseEvidence.Get(report ?? blob, metric[2], null) ?? EnterpriseEvidence.Get(blob, metric[2], null);
                    double fallback = EnterpriseEvidence.N(EnterpriseEvidence.Get(scores, metric[1], 0));
                    // Uses the engine's overall score when the metric is absent or its conversion
                    // throws.
                    try { value = rawMetric == null ? fallback : EnterpriseEvidence.N(rawMetric); } catch { value = fallback; }
                }
                metricScores[metric[0]] = value;
            }
            // Readiness is the mean of the ten metric values, rounded to 2 places; nine metrics at
            // 90 and one at 0 give 810 / 10 = 81.0. Math.Max keeps the divisor at least 1.
            double readiness = Veltavex.Shared.Core.PyText.Round(metricScores.Values.Sum(v => EnterpriseEvidence.N(v)) / Math.Max(1, metricScores.Count), 2);
            // Any ERROR among waves 9 to 12 sets the registry to 0 and ERROR. Otherwise the
            // registry takes their mean score rounded to 1 place, graded by Status; scores of 80
            // and 90 give 85.0 and PASS. With no precursor engines it takes readiness and PASS.
            if (precursor.Count > 0)
            {
                bool hasError = precursor.Any(id => EnterpriseEvidence.S(statuses[id]) == "ERROR");
                double precScore = Veltavex.Shared.Core.PyText.Round(precursor.Average(id => EnterpriseEvidence.N(scores[id])), 1);
                scores["enterprise_55_engine_registry"] = hasError ? 0.0 : precScore;
                statuses["enterprise_55_engine_registry"] = hasError ? "ERROR" : Status(precScore);
            }
            else { scores["enterprise_55_engine_registry"] = readiness; statuses["enterprise_55_engine_registry"] = "PASS"; }
            // The catalog engine runs last, separately, because its score may be replaced by
            // readiness.
            Dictionary<string, object> eng75 = run("enterprise_75_engine_catalog");
            // On failure the catalog engine scores 0 and is added to failed. On success a score of
            // 100 or more is replaced by readiness, and any lower score is kept as is.
            if (EnterpriseEvidence.S(EnterpriseEvidence.Get(eng75, "status", null)) == "ERROR" || !EnterpriseEvidence.B(EnterpriseEvidence.Get(eng75, "ok", true)))
            { scores["enterprise_75_engine_catalog"] = 0.0; statuses["enterprise_75_engine_catalog"] = "ERROR"; failed.Add("enterprise_75_engine_catalog"); }
            else { double s = EnterpriseEvidence.N(EnterpriseEvidence.Get(eng75, "score", readiness)); scores["enterprise_75_engine_catalog"] = s >= 100 ? readiness : s; statuses["enterprise_75_engine_catalog"] = EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(eng75, "status", null), () => "PASS"); }
            // Precedence: any failed engine gives ERROR. Otherwise a verification not ok, or any
            // CRITICAL status, gives CRITICAL. Otherwise any WARNING gives WARNING, else PASS.
            string overall = failed.Count > 0 ? "ERROR" : (EnterpriseEvidence.B(EnterpriseEvidence.Get(verification, "ok", null)) && !statuses.Values.Any(v => EnterpriseEvidence.S(v) == "CRITICAL") ? (!statuses.Values.Any(v => EnterpriseEvidence.S(v) == "WARNING") ? "PASS" : "WARNING") : "CRITICAL");
            // Both ID lists are sorted ordinally, so output order does not depend on dictionary
            // insertion order.
            List<string> unverifiable = statuses.Where(p => EnterpriseEvidence.S(p.Value) == "UNVERIFIABLE").Select(p => p.Key).OrderBy(s => s, StringComparer.Ordinal).ToList();
            List<string> missing = statuses.Where(p => EnterpriseEvidence.S(p.Value) == "MISSING_MODEL_DATA").Select(p => p.Key).OrderBy(s => s, StringComparer.Ordinal).ToList();
            string dataStatus = "VERIFIED";
            // With no document, overall and data status both become UNVERIFIABLE, even over ERROR,
            // and readiness becomes 0. With a document, any unverifiable or missing-data engine
            // marks the data PARTIAL and turns a non-ERROR overall into MISSING_MODEL_DATA.
            if (!hasDocument) { overall = dataStatus = "UNVERIFIABLE"; readiness = 0; }
            else if ((unverifiable.Count > 0 || missing.Count > 0) ) { dataStatus = "PARTIAL"; if (overall != "ERROR") overall = "MISSING_MODEL_DATA"; }
            // The ten metric values are stored under wave_13_to_15_scores, and the markdown is
            // rendered from the same catalog and verification objects returned here.
            Dictionary<string, object> synthesis = new Dictionary<string, object> { { "status", overall }, { "data_status", dataStatus }, { "readiness_score", readiness }, { "catalog_summary", catalog }, { "import_verification", verification }, { "wave_13_to_15_scores", metricScores }, { "engine_scores_by_id", scores }, { "engine_statuses_by_id", statuses }, { "failed_engine_ids", failed }, { "unverifiable_engine_ids", unverifiable }, { "partial_engine_ids", missing }, { "engine_element_ids_by_id", mappings }, { "markdown", FormatCatalogMarkdown(catalog, verification) } };
            return synthesis;
        }

        /// <summary>
        /// Groups the element IDs each engine flagged so that elements flagged by several engines
        /// rank first.
        /// </summary>
        public static Dictionary<string, object> Hotspots(IDictionary<string, object> synthesis)
        {
            IDictionary<string, object> mappings = Dict(EnterpriseEvidence.Get(synthesis, "engine_element_ids_by_id", null));
            IDictionary<string, object> scores = Dict(EnterpriseEvidence.Get(synthesis, "engine_scores_by_id", null));
            // ToDictionary throws ArgumentException if the catalog lists the same engine_id twice.
            Dictionary<string, Dictionary<string, object>> meta = Enterprise75Catalog.Engines().ToDictionary(e => EnterpriseEvidence.S(e["engine_id"]), e => e);
            Dictionary<long, (HashSet<string> Engines, HashSet<string> Domains, double Penalty)> accumulator = new Dictionary<long, (HashSet<string>, HashSet<string>, double)>();
            foreach (KeyValuePair<string, object> pair in mappings)
            {
                Dictionary<string, object> entry;
                // Engines not found in the catalog, or having no domain, fall into "general".
                string domain = meta.TryGetValue(pair.Key, out entry) ? EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(entry, "domain", null), () => "general")) : "general";
                // Each engine adds a penalty of 100 minus its score, floored at 5; a missing score
                // is treated as 80, so it adds 20, and a score of 98 adds 5.
                double score = Math.Max(5, 100 - EnterpriseEvidence.N(EnterpriseEvidence.Get(scores, pair.Key, null) ?? 80));
                foreach (object raw in EnterpriseEvidence.Items(pair.Value))
                {
                    // IDs that cannot be read as integers are skipped silently.
                    if (!TryInteger(raw, out long id)) continue;
                    if (!accumulator.TryGetValue(id, out var existing)) existing = (new HashSet<string>(), new HashSet<string>(), 0);
                    // The HashSet guard makes an engine that lists an element twice count once.
                    // The tuple is a value type, so the updated copy must be written back on the
                    // next line.
                    if (existing.Engines.Add(pair.Key)) { existing.Domains.Add(domain); existing.Penalty += score; }
                    accumulator[id] = existing;
                }
            }
            // Risk is the summed penalty plus 15 for each engine beyond the first, capped at 100;
            // engines scoring 70 and 60 give 30 + 40 + 15 = 85. Rows sort by engine count, then
            // risk, both descending, then by element ID ascending.
            List<Dictionary<string, object>> ranked = accumulator.Select(p => new Dictionary<string, object> { { "element_id", p.Key }, { "engine_count", p.Value.Engines.Count }, { "domain_count", p.Value.Domains.Count }, { "engines", p.Value.Engines.OrderBy(s => s, StringComparer.Ordinal).ToList() }, { "domains", p.Value.Domains.OrderBy(s => s, StringComparer.Ordinal).ToList() }, { "composite_risk_score", Math.Min(100, Veltavex.Shared.Core.PyText.Round(p.Value.Penalty + (p.Value.Engines.Count - 1) * 15, 1)) }, { "is_multi_engine_hotspot", p.Value.Engines.Count >= 2 } })
                .OrderByDescending(r => EnterpriseEvidence.N(r["engine_count"])).ThenByDescending(r => EnterpriseEvidence.N(r["composite_risk_score"])).ThenBy(r => (long)r["element_id"]).ToList();
            // Reports the number of distinct flagged elements and how many of them were flagged by
            // two or more engines.
            return new Dictionary<string, object> { { "total_unique_flagged_elements", ranked.Count }, { "multi_engine_hotspot_count", ranked.Count(r => EnterpriseEvidence.B(r["is_multi_engine_hotspot"])) }, { "hotspots", ranked } };
        }
        /// <summary>
        /// Strings parse with invariant culture. Floating values truncate toward zero, so 12.9
        /// gives 12 and -3.7 gives -3. Other types go through Convert.ToInt64. Any exception,
        /// including overflow from the checked cast, returns false with result 0.
        /// </summary>
        private static bool TryInteger(object value, out long result) { result = 0; try { if (value == null) return false; if (value is string s) return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result); if (value is double || value is float || value is decimal) { result = checked((long)Math.Truncate(EnterpriseEvidence.N(value))); return true; } result = Convert.ToInt64(value, CultureInfo.InvariantCulture); return true; } catch { return false; } }

        /// <summary>
        /// Covers only catalog engines marked supports_remediation, whether or not they flagged
        /// anything; the health variable holds the element ID mapping from the synthesis.
        /// </summary>
        public static Dictionary<string, object> RemediationQueue(IDictionary<string, object> synthesis)
        {
            IDictionary<string, object> scores = Dict(EnterpriseEvidence.Get(synthesis, "engine_scores_by_id", null));
            IDictionary<string, object> health = Dict(EnterpriseEvidence.Get(synthesis, "engine_element_ids_by_id", null));
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            Dictionary<string, int> tiers = new Dictionary<string, int> { { "TIER_1_CRITICAL_SAFETY_STRUCTURAL", 0 }, { "TIER_2_MEP_SPATIAL_COORDINATION", 0 }, { "TIER_3_ISO19650_DOC_HYGIENE", 0 } };
            foreach (Dictionary<string, object> entry in Enterprise75Catalog.Engines().Where(e => EnterpriseEvidence.B(EnterpriseEvidence.Get(e, "supports_remediation", null))))
            {
                string id = EnterpriseEvidence.S(entry["engine_id"]);
                string domain = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(entry, "domain", null), () => "general"));
                Dictionary<string, object> human = Enterprise75Catalog.GetEngineHumanMetadata(id);
                // A missing score is treated as 100, which contributes no score-based urgency.
                double score = EnterpriseEvidence.N(EnterpriseEvidence.Get(scores, id, null) ?? 100);
                int affected = EnterpriseEvidence.Items(EnterpriseEvidence.Get(health, id, null)).Count;
                // Matching is case-sensitive substring matching on both domain and engine ID, so
                // any ID merely containing "ada" or "fire" is treated as critical.
                bool critical = new[]{"structural","safety","fire"}.Any(domain.Contains) || new[]{"fire","seismic","rebar","penetration","egress","ada"}.Any(id.Contains);
                bool coordination = new[]{"mep","spatial","coordination","acoustics","sustainability"}.Any(domain.Contains);
                // The critical tier takes precedence over coordination; anything matching neither
                // lands in tier 3.
                string tier = critical? "TIER_1_CRITICAL_SAFETY_STRUCTURAL" : coordination ? "TIER_2_MEP_SPATIAL_COORDINATION" : "TIER_3_ISO19650_DOC_HYGIENE";
                tiers[tier]++;
                // Urgency is the score gap (100 minus score, floored at 0) times 3, 2 or 1 by
                // tier, plus 2.5 per affected element capped at 25. A tier-1 engine scoring 70
                // with 4 elements gives 30 × 3 + 10 = 100.
                rows.Add(new Dictionary<string, object> { { "engine_id", id }, { "wave", EnterpriseEvidence.Get(entry, "wave", 1) }, { "title_tr", EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(human, "title_tr", null), () => id) }, { "domain", domain }, { "tier", tier }, { "live_score", Veltavex.Shared.Core.PyText.Round(score, 1) }, { "affected_element_count", affected }, { "urgency_score", Veltavex.Shared.Core.PyText.Round(Math.Max(0,100-score) * (critical?3:coordination?2:1) + Math.Min(25,affected*2.5),1) }, { "remediation_tr", EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(human, "remediation_tr", null), () => "") } });
            }
            // The queue sorts by urgency descending, then wave ascending, then engine ID
            // ordinally.
            return new Dictionary<string, object> { { "total_remediable_engines", rows.Count }, { "tier_breakdown", tiers }, { "prioritized_queue", rows.OrderByDescending(r => EnterpriseEvidence.N(r["urgency_score"])).ThenBy(r => EnterpriseEvidence.N(r["wave"])).ThenBy(r => EnterpriseEvidence.S(r["engine_id"]), StringComparer.Ordinal).ToList() } };
        }

        /// <summary>
        /// A keystone ID that is not an integer throws FormatException and aborts the whole call,
        /// while bad IDs inside warnings are merely skipped.
        /// </summary>
        public static Dictionary<string, object> CorrelateWarnings(IDictionary<string, object> synthesis, IDictionary<string, object> intelligence)
        {
            Dictionary<long, int> counts = new Dictionary<long, int>();
            HashSet<long> keys = new HashSet<long>();
            foreach (object raw in EnterpriseEvidence.Items(EnterpriseEvidence.Get(intelligence, "keystone_element_ids", null))) { if (!TryInteger(raw, out long id)) throw new FormatException("Invalid warning keystone ElementId."); keys.Add(id); }
            // Reads "warnings", with "enriched_warnings" passed to Or as the fallback. Each
            // occurrence counts, so an ID listed twice in one warning adds 2.
            foreach (Dictionary<string, object> warning in EnterpriseEvidence.Rows(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(intelligence, "warnings", null), () => EnterpriseEvidence.Get(intelligence, "enriched_warnings", null))))
                foreach (object raw in EnterpriseEvidence.Items(EnterpriseEvidence.Get(warning, "element_ids", null))) if (TryInteger(raw, out long id)) counts[id] = counts.TryGetValue(id, out int c) ? c + 1 : 1;
            // Hotspots is recomputed from the synthesis, so only elements flagged by some engine
            // appear; elements seen only in warnings are dropped.
            List<Dictionary<string, object>> correlated = EnterpriseEvidence.Rows(Hotspots(synthesis)["hotspots"]).Select(h =>
            {
                // The unboxing cast holds because Hotspots stores element IDs as long.
                long id = (long)h["element_id"]; int warn = counts.TryGetValue(id, out int c) ? c : 0;
                // An element is a keystone if it was listed as one or appears in at least two
                // warnings. Combined risk adds 12 per warning, capped at 100; a composite of 70
                // with 3 warnings gives 106, capped to 100.
                return new Dictionary<string, object> { { "element_id", id }, { "engine_count", h["engine_count"] }, { "engines", h["engines"] }, { "warning_count", warn }, { "is_warning_keystone", keys.Contains(id) || warn >= 2 }, { "combined_risk_score", Math.Min(100, Veltavex.Shared.Core.PyText.Round(EnterpriseEvidence.N(h["composite_risk_score"]) + warn * 12, 1)) } };
            }).OrderByDescending(r => EnterpriseEvidence.B(r["is_warning_keystone"])).ThenByDescending(r => EnterpriseEvidence.N(r["combined_risk_score"])).ThenBy(r => (long)r["element_id"]).ToList();
            // Every hotspot row has at least one engine, so this counts the rows with any warning.
            return new Dictionary<string, object> { { "total_correlated_elements", correlated.Count }, { "dual_flagged_keystone_count", correlated.Count(r => EnterpriseEvidence.N(r["warning_count"]) > 0 && EnterpriseEvidence.N(r["engine_count"]) > 0) }, { "items", correlated } };
        }

        /// <summary>
        /// Builds one row per engine in the synthesis catalog summary, then one per live health
        /// finding, all sharing the same column names.
        /// </summary>
        public static List<Dictionary<string, object>> CsvRows(IDictionary<string, object> synthesis, IDictionary<string, object> health = null)
        {
            // A null health object yields no finding rows.
            if (health == null) health = new Dictionary<string, object>();
            // Falls back to a fresh catalog summary when the synthesis has none.
            IDictionary<string, object> catalog = Dict(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(synthesis, "catalog_summary", null), () => Enterprise75Catalog.GetEnterprise75CatalogSummary()));
            IDictionary<string, object> scores = Dict(EnterpriseEvidence.Get(synthesis, "engine_scores_by_id", null));
            IDictionary<string, object> statuses = Dict(EnterpriseEvidence.Get(synthesis, "engine_statuses_by_id", null));
            IDictionary<string, object> mappings = Dict(EnterpriseEvidence.Get(synthesis, "engine_element_ids_by_id", null));
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> engine in EnterpriseEvidence.Rows(EnterpriseEvidence.Get(catalog, "engines", null)))
            {
                string id = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(engine, "engine_id", null), () => ""));
                // A missing score becomes 100. With no stored status, Status(100) then gives PASS.
                double score = EnterpriseEvidence.N(EnterpriseEvidence.Get(scores, id, null) ?? 100);
                // ElementIds keeps only the first 20 mapped IDs, joined with ";".
                rows.Add(new Dictionary<string, object>
                {
                    { "RowKind", "Engine" }, { "Wave", EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(engine, "wave", null), () => 0) }, { "EngineOrFindingId", id },
                    { "TitleTr", EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(engine, "title_tr", null), () => id) },
                    { "Domain", EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(engine, "domain", null), () => "general") },
                    { "Standard", EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(engine, "standard", null), () => "") },
                    { "SupportsRemediation", EnterpriseEvidence.B(EnterpriseEvidence.Get(engine, "supports_remediation", null)) ? "YES" : "NO" },
                    { "Score", Veltavex.Shared.Core.PyText.Round(score, 1) },
                    { "Status", EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(statuses, id, null), () => Status(score)) },
                    { "ElementIds", string.Join(";", EnterpriseEvidence.Items(EnterpriseEvidence.Get(mappings, id, null)).Take(20).Select(EnterpriseEvidence.S)) },
                    { "PurposeTr", EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(engine, "purpose_tr", null), () => "") },
                    { "RemediationTr", EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(engine, "remediation_tr", null), () => "") }
                });
            }
            // A finding that needs action scores 0 and is marked remediable; otherwise it scores
            // 100. Severity is upper-cased and defaults to INFO.
            foreach (Dictionary<string, object> finding in EnterpriseEvidence.Rows(EnterpriseEvidence.Get(health, "findings", null)))
                rows.Add(new Dictionary<string, object> { { "RowKind", "LiveFinding" }, { "Wave", 0 }, { "EngineOrFindingId", EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(finding, "category", null), () => "ModelHealth") }, { "TitleTr", EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(finding, "label", null), () => "Element") }, { "Domain", "live_model_health" }, { "Standard", "Veltavex Pre-Flight QC" }, { "SupportsRemediation", EnterpriseEvidence.B(EnterpriseEvidence.Get(finding, "needs_action", null)) ? "YES" : "NO" }, { "Score", EnterpriseEvidence.B(EnterpriseEvidence.Get(finding, "needs_action", null)) ? 0.0 : 100.0 }, { "Status", EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(finding, "severity", null), () => "info")).ToUpperInvariant() }, { "ElementIds", EnterpriseEvidence.S(EnterpriseEvidence.Get(finding, "element_id", null)) }, { "PurposeTr", EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(finding, "status", null), () => "")) + " — " + EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(finding, "detail", null), () => "")) }, { "RemediationTr", EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(finding, "remediation_action", null), () => "inspect") } });
            // Engine rows always come before finding rows, in catalog order and then finding
            // order.
            return rows;
        }
    }
}
