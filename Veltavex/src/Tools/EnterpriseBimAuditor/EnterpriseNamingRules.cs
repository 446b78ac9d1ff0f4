// Enterprise naming rule (BIM QA parity; conform-or-flag + rename PROPOSAL only).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    public static class EnterpriseNamingRules
    {
        /// <summary>
        /// Characters that Sanitize replaces and that Evaluate reports as forbidden; any one of
        /// them in a name makes the finding Critical.
        /// </summary>
        private const string Forbidden = "\\:{}[]|;<>?~`";
        /// <summary>
        /// The pattern is anchored at the end and ignores case, so it matches tails such as " -
        /// Copy", "_copy 3", " copy 2" (a bare word needs a number) and "(Kopya 2)". Each access to
        /// this property builds a new Regex.
        /// </summary>
        private static Regex CopySuffix => new Regex(
            @"(?:\s*[-_]\s*(?:copy|kopya)(?:\s+\d+)?|\s+(?:copy|kopya)\s+\d+|\s*\((?:copy|kopya)(?:\s+\d+)?\))\s*$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Sanitize turns a name into a cleaned name and returns "Unnamed" when nothing usable is
        /// left.
        /// </summary>
        public static string Sanitize(string raw, string replacement = "_")
        {
            var s = (raw ?? "").Trim();
            if (s.Length == 0) return "Unnamed";
            // Stacked suffixes are removed one per pass: "Plan (copy) - copy" becomes "Plan
            // (copy)" and then "Plan". The loop stops as soon as a pass changes nothing.
            while (true)
            {
                var stripped = CopySuffix.Replace(s, "").Trim();
                // A name that is only a suffix, such as "- copy", would strip to empty, so it is
                // kept as it is rather than lost.
                if (stripped == s || stripped.Length == 0) break;
                s = stripped;
            }
            foreach (char ch in Forbidden)
                s = s.Replace(ch.ToString(), replacement ?? "_");
            // Runs of whitespace, including any left around the replaced characters, collapse to
            // one space.
            s = Regex.Replace(s, @"\s+", " ").Trim();
            return s.Length > 0 ? s : "Unnamed";
        }

        /// <summary>Rename PROPOSAL (never mutates the model); collisions get a counter.</summary>
        public static string Propose(string raw, IEnumerable<string> existing = null,
                                     string prefix = "", string separator = "_")
        {
            // The raw name is sanitized before the prefix and collision checks, so a proposal
            // never carries a copy suffix or a forbidden character.
            var proposed = Sanitize(raw);
            prefix = prefix.Trim();
            separator = string.IsNullOrEmpty(separator) ? "_" : separator;
            // The prefix test ignores case, so "a-Plan" already satisfies prefix "A". Otherwise
            // the separator is added only when neither side supplies it: prefix "A" with "Plan"
            // gives "A_Plan", and prefix "A_" gives "A_Plan" as well.
            if (prefix.Length > 0 &&
                !proposed.ToUpperInvariant().StartsWith(prefix.ToUpperInvariant(), StringComparison.Ordinal))
                proposed = prefix + (prefix.ToUpperInvariant().EndsWith(separator.ToUpperInvariant(), StringComparison.Ordinal)
                                     || proposed.ToUpperInvariant().StartsWith(separator.ToUpperInvariant(), StringComparison.Ordinal)
                                     ? "" : separator) + proposed;
            // Existing names are trimmed and upper-cased, so collision checks ignore case and
            // surrounding spaces.
            var taken = new HashSet<string>((existing ?? Array.Empty<string>())
                .Select(s => s.Trim().ToUpperInvariant()), StringComparer.Ordinal);
            // A proposal equal to the raw name is returned even when that name is in the taken
            // set, because the element already owns it.
            if (!taken.Contains(proposed.ToUpperInvariant())
                || proposed.ToUpperInvariant() == (raw ?? "").Trim().ToUpperInvariant())
                return proposed;
            int i = 2;
            while (true)
            {
                // The counter starts at 2 and uses at least two digits, so a taken "Plan" gives
                // "Plan_02", then "Plan_03". Past 99 the suffix becomes "100".
                var candidate = proposed + separator + i.ToString("D2", System.Globalization.CultureInfo.InvariantCulture);
                if (!taken.Contains(candidate.ToUpperInvariant())) return candidate;
                i++;
            }
        }

        /// <summary>
        /// Evaluate checks one record against four naming rules and returns a flat finding. It
        /// includes a rename proposal when at least one rule fails.
        /// </summary>
        public static Dictionary<string, object> Evaluate(
            IDictionary<string, object> record, string prefix = "", int minTokens = 1,
            string separator = "_", IEnumerable<string> existing = null)
        {
            var elementId = EnterpriseEvidence.Get(record, "element_id");
            var name = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(record, "name"), () => "")).Trim();
            var domain = EnterpriseEvidence.S(EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(record, "domain"), () => "View")).Trim();
            prefix = prefix.Trim();
            separator = string.IsNullOrEmpty(separator) ? "_" : separator;
            // A minTokens of zero or below is treated as 1, so an empty name, which has zero
            // tokens, always fails the token rule.
            int minT = Math.Max(1, minTokens);

            var forbiddenHits = Forbidden.Where(c => name.IndexOf(c) >= 0)
                .Select(c => c.ToString()).Distinct().ToList();
            bool copySuffix = CopySuffix.IsMatch(name);
            bool missingPrefix = prefix.Length > 0
                && !name.ToUpperInvariant().StartsWith(prefix.ToUpperInvariant(), StringComparison.Ordinal);
            // Tokens are split on the separator, hyphens and whitespace. For example, "A_Floor
            // Plan-01" gives A, Floor, Plan and 01, which is 4 tokens.
            int tokenCount = Regex.Split(name, "[" + Regex.Escape(separator) + @"\-\s]+")
                .Count(s => s.Length > 0);
            bool insufficient = tokenCount < minT;

            var issues = new List<string>();
            // The label shows the highest-priority failure: forbidden characters (Critical), then
            // copy suffix, then missing prefix, then too few tokens. Later Warnings leave an
            // earlier label unchanged, but every failure is still added to issues.
            string status = "Healthy", statusLabel = "Compliant Name";
            if (forbiddenHits.Count > 0)
            {
                issues.Add("Contains forbidden character(s): " + string.Join(" ", forbiddenHits));
                status = "Critical"; statusLabel = "Forbidden Characters";
            }
            if (copySuffix)
            {
                issues.Add("Ends with accidental duplicate copy suffix");
                if (status != "Critical") { status = "Warning"; statusLabel = "Accidental Copy Suffix"; }
            }
            if (missingPrefix)
            {
                issues.Add("Missing required prefix '" + prefix + "'");
                if (status == "Healthy") { status = "Warning"; statusLabel = "Missing Prefix"; }
            }
            if (insufficient)
            {
                issues.Add("Token count (" + tokenCount + ") below minimum (" + minT + ")");
                if (status == "Healthy") { status = "Warning"; statusLabel = "Insufficient Naming Tokens"; }
            }
            bool needsAction = issues.Count > 0;
            // Compliant names propose themselves, so proposed_name is always present in the
            // finding.
            string proposedName = needsAction ? Propose(name, existing, prefix, separator) : name;
            string detail = needsAction ? string.Join("; ", issues) : domain + " name conforms to template convention";
            // The proposal is appended to detail only when it differs from the current name.
            if (needsAction && proposedName != name)
                detail += " -> Proposed: '" + proposedName + "'";

            return new Dictionary<string, object>
            {
                ["element_id"] = elementId,
                ["all_element_ids"] = elementId == null ? new object[0] : new[] { elementId },
                ["domain"] = domain,
                ["name"] = name,
                ["proposed_name"] = proposedName,
                ["label"] = "[" + domain + "] " + (name.Length == 0 ? "Unnamed" : name),
                ["category"] = "Template & Naming",
                ["status"] = statusLabel,
                ["severity"] = status,
                ["needs_action"] = needsAction,
                ["has_forbidden_chars"] = forbiddenHits.Count > 0,
                ["has_copy_suffix"] = copySuffix,
                ["missing_prefix"] = missingPrefix,
                ["insufficient_tokens"] = insufficient,
                ["token_count"] = tokenCount,
                ["detail"] = detail,
            };
        }

        /// <summary>
        /// Score thresholds are inclusive. The score reaches this method already rounded to one
        /// decimal, so 89.9 grades B.
        /// </summary>
        internal static string Grade(double score)
        {
            if (score >= 90) return "A";
            if (score >= 80) return "B";
            if (score >= 70) return "C";
            if (score >= 60) return "D";
            return "F";
        }

        /// <summary>
        /// Unknown or missing severities rank 9, so they sort after Critical, Warning and Healthy.
        /// </summary>
        internal static int SeverityRank(object value)
        {
            var s = EnterpriseEvidence.S(value);
            if (s == "Critical") return 0;
            if (s == "Warning") return 1;
            if (s == "Healthy") return 2;
            return 9;
        }

        /// <summary>
        /// Summarize evaluates every record in order, collects the proposals that differ from their
        /// current names, and derives a compliance score and grade from the findings.
        /// </summary>
        public static Dictionary<string, object> Summarize(
            IEnumerable<IDictionary<string, object>> records, string prefix = "",
            int minTokens = 1, string separator = "_")
        {
            // The taken set is seeded with every name that EnterpriseEvidence.B accepts. Each
            // accepted proposal is then added, so two records cleaned to the same name receive
            // different counters.
            var list = records.ToList();
            // Running taken-set: each proposal registers so later ones cannot collide.
            var taken = new HashSet<string>(list
                .Where(r => EnterpriseEvidence.B(EnterpriseEvidence.Get(r, "name")))
                .Select(r => EnterpriseEvidence.S(r["name"]).Trim()), StringComparer.Ordinal);

            var findings = new List<Dictionary<string, object>>();
            var proposals = new List<Dictionary<string, object>>();
            foreach (var row in list)
            {
                var f = Evaluate(row, prefix, minTokens, separator, taken);
                findings.Add(f);
                // A proposal is recorded only when it changes the name and the element has an id;
                // without an id it could not be applied.
                if (EnterpriseEvidence.B(f["needs_action"])
                    && EnterpriseEvidence.B(f["proposed_name"])
                    && !EnterpriseEvidence.Equal(f["proposed_name"], f["name"])
                    && f["element_id"] != null)
                {
                    taken.Add(EnterpriseEvidence.S(f["proposed_name"]));
                    proposals.Add(new Dictionary<string, object>
                    {
                        ["element_id"] = f["element_id"],
                        ["domain"] = f["domain"],
                        ["current_name"] = f["name"],
                        ["proposed_name"] = f["proposed_name"],
                        ["status"] = f["status"],
                    });
                }
            }
            // This counts findings with no issues at all.
            int compliant = findings.Count(f => !EnterpriseEvidence.B(f["needs_action"]));
            int forbidden = findings.Count(f => EnterpriseEvidence.B(f["has_forbidden_chars"]));
            // The score is the compliant percentage minus 5 for each finding with forbidden
            // characters, rounded and clamped to 0–100. For example, 8 compliant out of 10 with 1
            // forbidden gives 80 − 5 = 75, grade C. An empty input scores 100, grade A.
            double score = findings.Count == 0 ? 100
                : Math.Max(0.0, Math.Min(100.0,
                    PyText.Round(100.0 * compliant / findings.Count - forbidden * 5, 1)));

            // min_tokens reports 1 for zero but otherwise the value as passed. The findings are
            // ordered by severity, then domain, then name, using ordinal comparison.
            return new Dictionary<string, object>
            {
                ["total_evaluated"] = findings.Count,
                ["compliant_count"] = compliant,
                ["noncompliant_count"] = findings.Count - compliant,
                ["copy_suffix_count"] = findings.Count(f => EnterpriseEvidence.B(f["has_copy_suffix"])),
                ["forbidden_char_count"] = forbidden,
                ["missing_prefix_count"] = findings.Count(f => EnterpriseEvidence.B(f["missing_prefix"])),
                ["compliance_score"] = score,
                ["compliance_grade"] = Grade(score),
                ["required_prefix"] = prefix,
                ["min_tokens"] = minTokens == 0 ? 1 : minTokens,
                ["separator"] = string.IsNullOrEmpty(separator) ? "_" : separator,
                ["rename_proposals"] = proposals,
                ["remediable_element_ids"] = proposals.Select(p => p["element_id"]).ToList(),
                ["findings"] = findings.OrderBy(f => SeverityRank(f["severity"]))
                                       .ThenBy(f => EnterpriseEvidence.S(f["domain"]), StringComparer.Ordinal)
                                       .ThenBy(f => EnterpriseEvidence.S(f["name"]), StringComparer.Ordinal)
                                       .ToList(),
            };
        }
    }
}
