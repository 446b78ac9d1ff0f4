/*
 * Runs deterministic offline quality checks on a model input dictionary, then filters the
 * resulting summary by discipline. Evaluate collects issues from two sources: groups of elements
 * that share a Mark in "mark_records", and rule templates that fire when their input key lists any
 * element ids. The templates are loaded once from an embedded JSON resource. The issues are sorted
 * by severity and id, and ApplyScore turns the severity counts into a score, a grade and totals.
 * Filter sorts each issue of a summary into arch, struct, mep or naming through Classify, drops
 * disabled disciplines and rescores what is left with the same ApplyScore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Veltavex.Shared.Core;
using Veltavex.Tools.EnterpriseBimAuditor;

namespace Veltavex.Tools.AiQcChecker
{
    public static class OfflineQcSourceRules
    {
        /// <summary>
        /// The templates are parsed on first use and then cached. Single throws if no embedded
        /// resource name, or more than one, ends with the template file suffix.
        /// </summary>
        private static readonly Lazy<List<Dictionary<string, object>>> Templates =
            new Lazy<List<Dictionary<string, object>>>(() =>
            {
                var assembly = typeof(OfflineQcSourceRules).Assembly;
                string resourceName = assembly.GetManifestResourceNames()
                    .Single(n => n.EndsWith("AiQcChecker.offline-qc-rule-templates.json", StringComparison.Ordinal));
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                using (var reader = new StreamReader(stream))
                    return EnterpriseEvidence.Rows(Veltavex.Shared.Core.Json.Parse(reader.ReadToEnd(), 128));
            });

        public static List<Dictionary<string, object>> GetTemplates()
        {
            // Each template is copied so callers cannot change the cached dictionaries. The copy
            // is shallow, so nested values are still shared.
            return Templates.Value.Select(t => new Dictionary<string, object>(t, StringComparer.Ordinal)).ToList();
        }

        public static Dictionary<string, object> Evaluate(IDictionary<string, object> input)
        {
            var issues = new List<Dictionary<string, object>>();

            // Duplicate Mark detection: group marked elements by (category, mark).
            foreach (var group in EnterpriseEvidence.Rows(EnterpriseEvidence.Get(input, "mark_records"))
                .Where(r => EnterpriseEvidence.Get(r, "element_id") != null
                    && EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(r, "mark"), () => "")).Trim().Length > 0)
                .GroupBy(r => (
                    EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(r, "category"), () => "Elements")).Trim(),
                    EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(r, "mark"), () => "")).Trim()))
                .OrderBy(g => g.Key.Item1, StringComparer.Ordinal)
                .ThenBy(g => g.Key.Item2, StringComparer.Ordinal))
            {
                // Ids keep the order of the records within the group.
                var ids = group.Select(r => r["element_id"]).ToList();
                // A mark used by only one element is not a duplicate.
                if (ids.Count > 1)
                {
                    string cat = group.Key.Item1;
                    string mark = group.Key.Item2;
                    // The category is upper-cased in the id but the mark is not. For example,
                    // category "Doors" with mark "d1" gives "QC-DUP-MARK-DOORS-d1".
                    issues.Add(new Dictionary<string, object>
                    {
                        { "id", "QC-DUP-MARK-" + cat.ToUpperInvariant() + "-" + mark },
                        { "rule_code", "QC-DUP-MARK" },
                        { "severity", "High" },
                        { "category", "Parameters & Identity" },
                        { "title", PyText.Format("Duplicate Mark '{}' in {} ({} elements)", mark, cat, ids.Count) },
                        { "description", PyText.Format("{} elements in category '{}' share the identical Mark '{}'.", ids.Count, cat, mark) },
                        { "recommendation", "Run Auto-Remediation or Set Value to assign unique sequential Marks." },
                        { "element_ids", ids }
                    });
                }
            }

            foreach (var template in Templates.Value)
            {
                // The template's "input_key" names the input entry that holds the element ids for
                // that rule. An empty list means the rule did not fire.
                var ids = EnterpriseEvidence.Items(EnterpriseEvidence.Get(input, EnterpriseEvidence.S(template["input_key"])));
                if (ids.Count == 0) continue;
                // Every template field except "input_key" is carried into the issue unchanged.
                var issue = template.Where(p => p.Key != "input_key").ToDictionary(p => p.Key, p => p.Value);
                // The template title is used as a format string filled with the id count. For
                // example, "{} walls" with 3 ids becomes "3 walls".
                issue["title"] = PyText.Format(EnterpriseEvidence.S(issue["title"]), ids.Count);
                issue["element_ids"] = ids;
                issues.Add(issue);
            }

            // High issues come first, then Medium, Low, Info and any other severity. Ties are
            // ordered by id with ordinal comparison, so the output is stable across runs.
            issues = issues.OrderBy(SeverityRank).ThenBy(i => EnterpriseEvidence.S(i["id"]), StringComparer.Ordinal).ToList();

            var result = new Dictionary<string, object> { { "engine_mode", "deterministic_offline_qc" } };
            ApplyScore(result, issues);
            return result;
        }

        private static void ApplyScore(Dictionary<string, object> result, List<Dictionary<string, object>> issues)
        {
            // Issues with Info or any unrecognised severity count toward total_issues but do not
            // lower the score.
            int high = issues.Count(i => EnterpriseEvidence.Equal(EnterpriseEvidence.Get(i, "severity"), "High"));
            int medium = issues.Count(i => EnterpriseEvidence.Equal(EnterpriseEvidence.Get(i, "severity"), "Medium"));
            int low = issues.Count(i => EnterpriseEvidence.Equal(EnterpriseEvidence.Get(i, "severity"), "Low"));
            // Each High issue costs 12 points, each Medium 5 and each Low 2. For example, 2 High,
            // 3 Medium and 1 Low give 100-24-15-2 = 59. The result is clamped, so 9 High issues
            // give -8 and then 0.
            double score = Math.Max(0, Math.Min(100, PyText.Round(100 - high * 12 - medium * 5 - low * 2, 1)));
            result["qc_score"] = score;
            result["qc_grade"] = EnterpriseNamingRules.Grade(score);
            result["total_issues"] = issues.Count;
            result["high_severity_count"] = high;
            result["medium_severity_count"] = medium;
            result["low_severity_count"] = low;
            result["issues"] = issues;
        }

        public static string Classify(IDictionary<string, object> issue)
        {
            // An explicit discipline wins, matched after trimming and lower-casing, with or
            // without the "qc_" prefix. For example, " QC_Struct " returns "struct".
            string explicitScope = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(issue, "discipline"), () => "")).Trim().ToLowerInvariant();
            foreach (string scope in new[] { "arch", "struct", "mep", "naming" })
                if (explicitScope == scope || explicitScope == "qc_" + scope) return scope;

            // The code falls back from rule_code to rule_id to id, and is upper-cased for the
            // prefix checks.
            string code = EnterpriseEvidence.S(EnterpriseEvidence.Or(
                () => EnterpriseEvidence.Get(issue, "rule_code"),
                () => EnterpriseEvidence.Get(issue, "rule_id"),
                () => EnterpriseEvidence.Get(issue, "id"),
                () => "")).Trim().ToUpperInvariant();
            // The code, category, title and description are joined into one lower-case string so
            // that a keyword in any of them can match.
            string text = (code.ToLowerInvariant() + " | "
                + EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(issue, "category"), () => "")).Trim().ToLowerInvariant() + " | "
                + EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(issue, "title"), () => "")).Trim().ToLowerInvariant() + " | "
                + EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(issue, "description"), () => "")).Trim().ToLowerInvariant());

            // The checks run in order: naming, then mep, then struct, and arch otherwise. So an
            // issue mentioning both "duct" and "beam" becomes mep. The keywords match as plain
            // substrings anywhere in the text.
            if (code.Contains("QC-NAMING") || new[] { "template & naming", "naming", "iso 19650", "iso19650", "isimlendirme", "adlandırma", "adlandirma", "copy suffix", "forbidden char" }.Any(text.Contains)) return "naming";
            if (new[] { "mep", "hvac", "duct", "pipe", "piping", "plumbing", "mechanical", "electrical", "conduit", "cable tray", "sprinkler", "fire damper", "fire-stopping", "sleeve", "penetration", "rezervasyon", "tesisat", "kanal", "boru", "invert elevation" }.Any(text.Contains)) return "mep";
            if (code.Contains("QC-WALL-COORDINATION") || new[] { "walls & envelope", "structural", "structure", "yapısal", "yapisal", "statik", "sliver wall", "over-perforated", "column", "beam", "foundation", "rebar", "load-bearing", "kolon", "kiriş", "kiris", "temel", "donatı", "donati" }.Any(text.Contains)) return "struct";
            return "arch";
        }

        /// <summary>
        /// Reads the severity through the dictionary indexer, so an issue without a "severity" key
        /// throws. Unknown severities rank 9 and sort last.
        /// </summary>
        internal static int SeverityRank(Dictionary<string, object> issue)
        {
            if (EnterpriseEvidence.S(issue["severity"]) == "High") return 0;
            if (EnterpriseEvidence.S(issue["severity"]) == "Medium") return 1;
            if (EnterpriseEvidence.S(issue["severity"]) == "Low") return 2;
            if (EnterpriseEvidence.S(issue["severity"]) == "Info") return 3;
            return 9;
        }

        public static Dictionary<string, object> Filter(IDictionary<string, object> summary, IDictionary<string, bool> categoryFilters = null)
        {
            // All four disciplines start enabled. Only these four keys are read from
            // categoryFilters, and any other keys are ignored.
            var active = new Dictionary<string, bool> { { "qc_arch", true }, { "qc_struct", true }, { "qc_mep", true }, { "qc_naming", true } };
            if (categoryFilters != null)
                foreach (string k in active.Keys.ToArray())
                {
                    bool value;
                    if (categoryFilters.TryGetValue(k, out value)) active[k] = value;
                }

            var filtered = new List<Dictionary<string, object>>();
            foreach (var issue in EnterpriseEvidence.Rows(EnterpriseEvidence.Get(summary, "issues")))
            {
                string discipline = Classify(issue);
                // Classify only ever returns arch, struct, mep or naming, so this lookup always
                // finds its key.
                if (!active["qc_" + discipline]) continue;
                // The issue is copied so the input summary is left unchanged, and a discipline
                // already on the issue is kept.
                var copy = new Dictionary<string, object>(issue);
                if (!copy.ContainsKey("discipline")) copy["discipline"] = discipline;
                filtered.Add(copy);
            }
            // The output starts from every entry of the summary. ApplyScore then overwrites the
            // score fields and issues, and the filtered issues keep the summary's order without
            // being re-sorted.
            var output = new Dictionary<string, object>(summary);
            ApplyScore(output, filtered);
            output["active_category_filters"] = active;
            return output;
        }
    }
}
