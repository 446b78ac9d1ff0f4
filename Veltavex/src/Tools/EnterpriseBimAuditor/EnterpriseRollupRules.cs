/*
 * Builds a registry roll-up over catalog engines in waves up to 12. Summary counts those engines
 * by wave and domain, and Health combines them with caller-supplied per-engine results into domain
 * averages, a grade and critical and warning lists. Markdown renders the dictionaries those two
 * return; it reads counts_by_domain directly, so its summary must come from Summary. Each method
 * calls Engines again, so the catalog is filtered afresh each time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>Roll-up helpers for the enterprise engine registry.</summary>
    public static class EnterpriseRollupRules
    {
        public static List<Dictionary<string, object>> Engines()
        {
            // Keeps catalog rows whose wave passes through EnterpriseEvidence.N and compares at
            // most 12; later waves are excluded from every roll-up.
            return Enterprise75Catalog.Engines().Where(e => EnterpriseEvidence.N(e["wave"]) <= 12).ToList();
        }

        public static Dictionary<string, object> Summary()
        {
            var engines = Engines();
            // Wave keys come from Convert.ToInt32 here, while the filter above goes through
            // EnterpriseEvidence.N.
            var byWave = engines.GroupBy(e => Convert.ToInt32(e["wave"])).ToDictionary(g => g.Key, g => g.Count());
            var byDomain = engines.GroupBy(e => EnterpriseEvidence.S(e["domain"])).ToDictionary(g => g.Key, g => g.Count());
            return new Dictionary<string, object>
            {
                ["total_engines"] = engines.Count,
                ["wave_count"] = byWave.Count,
                ["domain_count"] = byDomain.Count,
                ["remediation_capable_count"] = engines.Count(e => EnterpriseEvidence.B(EnterpriseEvidence.Get(e, "supports_remediation", null))),
                ["counts_by_wave"] = byWave,
                ["counts_by_domain"] = byDomain,
            };
        }

        public static Dictionary<string, object> Health(IDictionary<string, object> results)
        {
            // Keyed by domain; each list gathers the scores of that domain's evaluated engines for
            // averaging.
            var scoresByDomain = new Dictionary<string, List<double>>();
            var critical = new List<string>();
            var warnings = new List<string>();
            int evaluated = 0;
            foreach (var row in Engines())
            {
                string engineId = EnterpriseEvidence.S(row["engine_id"]);
                // Engines with no entry in results are skipped and do not count toward evaluated
                // or any average.
                if (!results.TryGetValue(engineId, out var result))
                    continue;
                evaluated++;
                double score;
                string status;
                if (result is IDictionary<string, object> d)
                {
                    // A dictionary result takes readiness_score, falls back to overall_score, then
                    // to 100.0.
                    score = EnterpriseEvidence.N(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(d, "readiness_score", EnterpriseEvidence.Get(d, "overall_score", 100.0)), () => 0));
                    // An explicit status in the result is kept, even when it disagrees with the
                    // score.
                    status = EnterpriseEvidence.S(EnterpriseEvidence.Get(d, "status", "healthy"));
                }
                else
                {
                    score = EnterpriseEvidence.N(EnterpriseEvidence.Or(() => result, () => 0));
                    // A bare result is its own score: 90 gives healthy, 70 gives warning, 50 gives
                    // critical.
                    status = score >= 88 ? "healthy" : score >= 65 ? "warning" : "critical";
                }
                string domain = EnterpriseEvidence.S(row["domain"]);
                if (!scoresByDomain.TryGetValue(domain, out var arr)) scoresByDomain[domain] = arr = new List<double>();
                arr.Add(score);
                // A low score overrides a healthy status: status healthy with score 70 still lands
                // in warnings, and score 60 lands in critical.
                if (status == "critical" || score < 65) critical.Add(engineId);
                else if (status == "warning" || score < 88) warnings.Add(engineId);
            }
            var sortedDomains = scoresByDomain.OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
            var allScores = sortedDomains.SelectMany(p => p.Value).ToList();
            // With no evaluated engines the portfolio reports a perfect 100.0 rather than
            // averaging an empty list.
            double overall = allScores.Count == 0 ? 100.0 : PyText.Round(allScores.Average(), 1);
            // The overall score is the mean of all individual scores, not of the domain averages.
            // Grade examples: 84.9 gives B, 93.9 gives A, 94.0 gives A+.
            return new Dictionary<string, object>
            {
                ["overall_score"] = overall,
                ["grade"] = overall < 60 ? "D" : overall < 75 ? "C" : overall < 85 ? "B" : overall < 94 ? "A" : "A+",
                ["evaluated_engine_count"] = evaluated,
                ["catalog_engine_count"] = Engines().Count,
                ["domain_averages"] = sortedDomains.ToDictionary(p => p.Key, p => (object)PyText.Round(p.Value.Average(), 1)),
                ["critical_engines"] = critical,
                ["warning_engines"] = warnings,
            };
        }

        public static string Markdown(IDictionary<string, object> summary, IDictionary<string, object> health)
        {
            var lines = new List<string>
            {
                "# Veltavex Enterprise 60-Engine BIM Registry",
                "",
                PyText.Format("- **Total Registered Engines**: `{}`", new object[] { EnterpriseEvidence.Get(summary, "total_engines", 0) }),
                PyText.Format("- **Engineering Waves**: `{}` (Waves 1-12)", new object[] { EnterpriseEvidence.Get(summary, "wave_count", 0) }),
                PyText.Format("- **BIM Domains Covered**: `{}`", new object[] { EnterpriseEvidence.Get(summary, "domain_count", 0) }),
                PyText.Format("- **Auto-Remediation Capable Engines**: `{}`", new object[] { EnterpriseEvidence.Get(summary, "remediation_capable_count", 0) }),
                "",
                "## Engines by Domain",
            };
            // Indexes the key directly with no default, unlike the Get calls above, so summary
            // must contain counts_by_domain.
            var counts = (IDictionary)summary["counts_by_domain"];
            // Ordinal sorting keeps the domain list order independent of culture and of grouping
            // order.
            foreach (var key in counts.Keys.Cast<string>().OrderBy(s => s, StringComparer.Ordinal))
                lines.Add(PyText.Format("- `{}`: `{}` engines", new object[] { key, counts[key] }));
            lines.AddRange(new[]
            {
                "",
                "## Portfolio Health Roll-Up",
                PyText.Format("- **Overall Score**: `{}/100` (Grade `{}`)", new object[] { EnterpriseEvidence.Get(health, "overall_score", 100.0), EnterpriseEvidence.Get(health, "grade", "A+") }),
                PyText.Format("- **Evaluated Engines**: `{}/{}`", new object[] { EnterpriseEvidence.Get(health, "evaluated_engine_count", 0), EnterpriseEvidence.Get(health, "catalog_engine_count", 60) }),
            });
            // Lines are joined with "\n" and no trailing newline is added.
            return string.Join("\n", lines);
        }
    }
}
