/*
 * Normalises audit report dictionaries from several schemas into one digest shape, compares two
 * snapshots into a trend report, renders that report as a Markdown table, and separately audits
 * Revit-style phase data for elements and views. Compare runs Digest on both inputs, so baseline
 * and current may each use any schema Digest accepts; Markdown then reads the keys Compare writes.
 * Phases builds phase and element lookups, walks elements and then views, and records findings
 * through AddFinding and PhaseName. Those two helpers share the phase names and the findings list
 * through a PhaseState value passed by ref. Phases then sorts the findings and derives a status
 * and a 0–100 score from per-rule counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    public static class EnterpriseHistoryPhaseRules
    {
        /// <summary>
        /// Returns a new dictionary holding a copy of the entries when the value implements
        /// IDictionary&lt;string, object&gt;, and an empty one otherwise. Callers can therefore add
        /// keys without touching the caller's input. A Dictionary&lt;string, string&gt; or a
        /// non-generic dictionary also yields an empty result.
        /// </summary>
        private static Dictionary<string, object> Dict(object value)
        {
            System.Collections.Generic.IDictionary<string, object> d = value as System.Collections.Generic.IDictionary<string, object>;
            if (d == null)
            {
                return new System.Collections.Generic.Dictionary<string, object>();
            }
            return new System.Collections.Generic.Dictionary<string, object>(d);
        }

        /// <summary>
        /// Strings are excluded even though they are enumerable, so a string is not counted by its
        /// characters. Null and non-sequences count as 0, and any other sequence is enumerated in
        /// full to be counted.
        /// </summary>
        private static int Count(object value)
        {
            System.Collections.IEnumerable e = value as System.Collections.IEnumerable;
            if (e == null || value is string)
            {
                return 0;
            }
            return System.Linq.Enumerable.Count(System.Linq.Enumerable.Cast<object>(e));
        }

        private static double? Score(object value)
        {
            if (value == null || value is bool)
            {
                return null;
            }
            try
            {
                double d = System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d) || d < 0.0 || d > 100.0)
                {
                    return null;
                }
                return d;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing score always gives "UNVERIFIABLE". A present score is handed to
        /// EnterpriseRoomMaterialRules.Grade.
        /// </summary>
        private static string GradeOf(double? score)
        {
            if (!score.HasValue)
            {
                return "UNVERIFIABLE";
            }
            return EnterpriseRoomMaterialRules.Grade(score.Value);
        }

        /// <summary>
        /// Null prints as "N/A". Any other value goes through PyText.Format with a one-decimal
        /// format spec.
        /// </summary>
        private static string F(object value)
        {
            if (value != null)
            {
                return Veltavex.Shared.Core.PyText.Format("{v:.1f}", new System.Collections.Generic.Dictionary<string, object> { ["v"] = value });
            }
            return "N/A";
        }

        /// <summary>
        /// Non-negative values get an explicit plus, so 3 gives "+3", 0 gives "+0" and -2 gives
        /// "-2".
        /// </summary>
        private static string Signed(int value)
        {
            return ((value >= 0) ? "+" : "") + value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null input is treated as an empty row. That row digests to the title "Revit Project",
        /// a null score, the grade "UNVERIFIABLE", zero counts and no domains.
        /// </summary>
        public static Dictionary<string, object> Digest(System.Collections.Generic.IDictionary<string, object> input)
        {
            System.Collections.Generic.IDictionary<string, object> row = input ?? new System.Collections.Generic.Dictionary<string, object>();
            double? score = null;
            string grade = "UNVERIFIABLE";
            (string, string)[] pairs = new (string, string)[3]
            {
                ("executive_score", "executive_grade"),
                ("overall_score", "readiness_grade"),
                ("health_score", "health_grade")
            };
            // The keys are tried in priority order, and the first key that is merely present wins
            // even when its value is null or unreadable. For example, overall_score "abc" with
            // health_score 80 gives a null score, because the loop breaks before reaching
            // health_score.
            foreach ((string, string) pair in pairs)
            {
                if (row.ContainsKey(pair.Item1))
                {
                    score = EnterpriseHistoryPhaseRules.Score(row[pair.Item1]);
                    // A grade stored next to the chosen score key is used as is; otherwise the
                    // grade is derived from the parsed score.
                    grade = (EnterpriseRoomMaterialRules.B(EnterpriseRoomMaterialRules.G(row, pair.Item2, null)) ? EnterpriseRoomMaterialRules.S(row[pair.Item2]) : EnterpriseHistoryPhaseRules.GradeOf(score));
                    break;
                }
            }
            // Even an explicit grade is discarded when no valid score was read, so a digest never
            // carries a grade without a score.
            if (!score.HasValue)
            {
                grade = "UNVERIFIABLE";
            }
            // Copying into a dictionary means a missing or non-dictionary totals value still
            // supports the fallback lookups below.
            Dictionary<string, object> totals = EnterpriseHistoryPhaseRules.Dict(EnterpriseRoomMaterialRules.G(row, "totals", null));
            List<Dictionary<string, object>> cards = EnterpriseRoomMaterialRules.Rows(EnterpriseRoomMaterialRules.G(row, "domain_cards", null));
            // domain_scores is read only when the domain_cards lookup returns null. When
            // domain_cards is present, its rows are the only source of domains.
            if (EnterpriseRoomMaterialRules.G(row, "domain_cards", null) == null)
            {
                foreach (KeyValuePair<string, object> entry in EnterpriseHistoryPhaseRules.Dict(EnterpriseRoomMaterialRules.G(row, "domain_scores", null)))
                {
                    // A plain value becomes a card holding only a score, while a nested dictionary
                    // is copied as the card. For example, {"walls": 72} becomes {score: 72, key:
                    // "walls"}.
                    Dictionary<string, object> built = ((!(entry.Value is System.Collections.Generic.IDictionary<string, object>)) ? new Dictionary<string, object>
                    {
                        ["score"] = entry.Value
                    } : EnterpriseHistoryPhaseRules.Dict(entry.Value));
                    Dictionary<string, object> entryCard = built;
                    // A key stored inside the nested dictionary takes precedence over the outer
                    // map key.
                    if (!entryCard.ContainsKey("key"))
                    {
                        entryCard["key"] = entry.Key;
                    }
                    cards.Add(entryCard);
                }
            }
            Dictionary<string, object> domains = new Dictionary<string, object>();
            foreach (Dictionary<string, object> card in cards)
            {
                // The domain key is the first of domain_key, key and title that passes B, falling
                // back to "domain", and it is trimmed. Cards resolving to the same key overwrite
                // one another, so the last card wins.
                string key = EnterpriseRoomMaterialRules.S((new string[3] { "domain_key", "key", "title" }).Select((string k) => EnterpriseRoomMaterialRules.G(card, k, null)).FirstOrDefault(EnterpriseRoomMaterialRules.B) ?? "domain").Trim();
                double? cardScore = EnterpriseHistoryPhaseRules.Score(EnterpriseRoomMaterialRules.G(card, "score", null));
                // Each domain is stored under its key with the score passed to PyText.Round(…, 1)
                // or null. An explicit grade is kept; otherwise the grade is derived from the
                // score, so an unreadable score yields "UNVERIFIABLE".
                domains[key] = new Dictionary<string, object>
                {
                    ["key"] = key,
                    ["title"] = (EnterpriseRoomMaterialRules.B(EnterpriseRoomMaterialRules.G(card, "title", null)) ? EnterpriseRoomMaterialRules.S(card["title"]) : key),
                    ["score"] = (cardScore.HasValue ? ((object)Veltavex.Shared.Core.PyText.Round(cardScore.Value, 1)) : ((object)null)),
                    ["grade"] = (EnterpriseRoomMaterialRules.B(EnterpriseRoomMaterialRules.G(card, "grade", null)) ? EnterpriseRoomMaterialRules.S(card["grade"]) : EnterpriseHistoryPhaseRules.GradeOf(cardScore)),
                    ["action_count"] = EnterpriseRoomMaterialRules.I(EnterpriseRoomMaterialRules.G(card, "action_count", null))
                };
            }
            // Each count prefers the totals section and then falls back to a row-level field.
            // critical_findings falls back to critical_count and then 0, and remediable_items
            // falls back to the number of entries in remediable_view_ids.
            return new Dictionary<string, object>
            {
                ["project_title"] = (EnterpriseRoomMaterialRules.B(EnterpriseRoomMaterialRules.G(row, "project_title", null)) ? EnterpriseRoomMaterialRules.S(row["project_title"]) : "Revit Project").Trim(),
                ["executive_score"] = (score.HasValue ? ((object)Veltavex.Shared.Core.PyText.Round(score.Value, 1)) : ((object)null)),
                ["executive_grade"] = grade,
                ["critical_findings"] = EnterpriseRoomMaterialRules.I(EnterpriseRoomMaterialRules.G(totals, "critical_findings", EnterpriseRoomMaterialRules.G(row, "critical_count", 0))),
                ["warning_findings"] = EnterpriseRoomMaterialRules.I(EnterpriseRoomMaterialRules.G(totals, "warning_findings", EnterpriseRoomMaterialRules.G(row, "warning_count", 0))),
                ["remediable_items"] = EnterpriseRoomMaterialRules.I(EnterpriseRoomMaterialRules.G(totals, "remediable_items", EnterpriseHistoryPhaseRules.Count(EnterpriseRoomMaterialRules.G(row, "remediable_view_ids", null)))),
                ["domain_scores"] = domains
            };
        }

        /// <summary>
        /// Every delta is computed as current minus baseline, so a positive score delta means the
        /// score rose.
        /// </summary>
        public static Dictionary<string, object> Compare(System.Collections.Generic.IDictionary<string, object> baseline, System.Collections.Generic.IDictionary<string, object> current)
        {
            System.Collections.Generic.Dictionary<string, object> before = EnterpriseHistoryPhaseRules.Digest(baseline);
            System.Collections.Generic.Dictionary<string, object> after = EnterpriseHistoryPhaseRules.Digest(current);
            // The delta is null when either snapshot lacks an executive score; the trend below
            // then becomes "UNVERIFIABLE".
            double? scoreDelta = ((before["executive_score"] == null || after["executive_score"] == null) ? ((double?)null) : ((double?)Veltavex.Shared.Core.PyText.Round(EnterpriseRoomMaterialRules.N(after["executive_score"]) - EnterpriseRoomMaterialRules.N(before["executive_score"]), 1)));
            int criticalDelta = EnterpriseRoomMaterialRules.I(after["critical_findings"]) - EnterpriseRoomMaterialRules.I(before["critical_findings"]);
            int warningDelta = EnterpriseRoomMaterialRules.I(after["warning_findings"]) - EnterpriseRoomMaterialRules.I(before["warning_findings"]);
            int remediableDelta = EnterpriseRoomMaterialRules.I(after["remediable_items"]) - EnterpriseRoomMaterialRules.I(before["remediable_items"]);
            // Produces text such as "C -> B", or "B -> B (Stable)" when both grades are equal.
            string progression = EnterpriseRoomMaterialRules.S(before["executive_grade"]) + " -> " + EnterpriseRoomMaterialRules.S(after["executive_grade"]) + (Equals(before["executive_grade"], after["executive_grade"]) ? " (Stable)" : "");
            // A null score delta gives "UNVERIFIABLE" whatever the counts. Otherwise the
            // improvement test runs first: a higher score, fewer criticals, or an equal score with
            // fewer warnings all give "Improved". So score +2 with one more critical is Improved.
            // Score 0 with warnings +2 is Regressed, and score 0 with no count changes is
            // Unchanged.
            string trend = (scoreDelta.HasValue ? ((scoreDelta > 0.0 || criticalDelta < 0 || (scoreDelta == 0.0 && warningDelta < 0)) ? "Improved" : ((scoreDelta < 0.0 || criticalDelta > 0 || (scoreDelta == 0.0 && warningDelta > 0)) ? "Regressed" : "Unchanged")) : "UNVERIFIABLE");
            System.Collections.Generic.Dictionary<string, object> baselineDomains = EnterpriseHistoryPhaseRules.Dict(before["domain_scores"]);
            System.Collections.Generic.Dictionary<string, object> currentDomains = EnterpriseHistoryPhaseRules.Dict(after["domain_scores"]);
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> deltas = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            // The union of both snapshots' domain keys is sorted ordinally, so delta rows come out
            // in a stable order. A domain present in only one snapshot is still listed.
            foreach (string key in System.Linq.Enumerable.Union(baselineDomains.Keys, currentDomains.Keys).OrderBy(delegate (string k)
            {
                return k;
            }, System.StringComparer.Ordinal))
            {
                // A domain absent from the baseline becomes a placeholder with a null score, so
                // its score delta is null.
                System.Collections.Generic.Dictionary<string, object> baselineDomain = (baselineDomains.ContainsKey(key) ? EnterpriseHistoryPhaseRules.Dict(baselineDomains[key]) : EmptyDomain(key, key));
                // A domain absent from the current snapshot keeps the baseline title, so the row
                // still shows a readable name.
                System.Collections.Generic.Dictionary<string, object> currentDomain = (currentDomains.ContainsKey(key) ? EnterpriseHistoryPhaseRules.Dict(currentDomains[key]) : EmptyDomain(key, baselineDomain["title"]));
                deltas.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    ["key"] = key,
                    ["title"] = currentDomain["title"],
                    ["baseline_score"] = baselineDomain["score"],
                    ["current_score"] = currentDomain["score"],
                    ["score_delta"] = ((baselineDomain["score"] != null && currentDomain["score"] != null) ? ((object)Veltavex.Shared.Core.PyText.Round(EnterpriseRoomMaterialRules.N(currentDomain["score"]) - EnterpriseRoomMaterialRules.N(baselineDomain["score"]), 1)) : ((object)null)),
                    ["baseline_grade"] = baselineDomain["grade"],
                    ["current_grade"] = currentDomain["grade"],
                    ["action_delta"] = EnterpriseRoomMaterialRules.I(currentDomain["action_count"]) - EnterpriseRoomMaterialRules.I(baselineDomain["action_count"])
                });
            }
            // In the headline, a null score delta compares false against 0.0 under lifted nullable
            // comparison. It therefore gets no plus sign and F renders it as "N/A".
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["project_title"] = after["project_title"],
                ["trend_status"] = trend,
                ["baseline_score"] = before["executive_score"],
                ["current_score"] = after["executive_score"],
                ["score_delta"] = scoreDelta,
                ["baseline_grade"] = before["executive_grade"],
                ["current_grade"] = after["executive_grade"],
                ["grade_progression"] = progression,
                ["critical_delta"] = criticalDelta,
                ["warning_delta"] = warningDelta,
                ["remediable_delta"] = remediableDelta,
                ["domain_deltas"] = deltas,
                ["summary_headline"] = trend + ": Score " + EnterpriseHistoryPhaseRules.F(before["executive_score"]) + " -> " + EnterpriseHistoryPhaseRules.F(after["executive_score"]) + " (" + (((scoreDelta >= 0.0) ? "+" : "") + EnterpriseHistoryPhaseRules.F(scoreDelta)) + " pts, " + progression + "), Critical delta: " + EnterpriseHistoryPhaseRules.Signed(criticalDelta) + ", Warning delta: " + EnterpriseHistoryPhaseRules.Signed(warningDelta)
            };
        }

        /// <summary>
        /// Expects the dictionary Compare returns. Missing keys fall back to the defaults given
        /// here, for example "Unchanged" for the trend and "A -&gt; A" for the progression.
        /// </summary>
        public static string Markdown(System.Collections.Generic.IDictionary<string, object> report)
        {
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>
            {
                "### Audit Snapshot Progression (" + EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(report, "trend_status", "Unchanged")) + ")",
                "",
                "- **Headline:** " + EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(report, "summary_headline", "")),
                "- **Grade Progression:** `" + EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(report, "grade_progression", "A -> A")) + "`",
                "",
                "| Domain | Baseline Score | Current Score | Score Delta | Action Items Delta |",
                "| --- | ---: | ---: | ---: | ---: |"
            };
            // Writes one table row per domain delta, in the order Compare produced.
            foreach (System.Collections.Generic.Dictionary<string, object> row in EnterpriseRoomMaterialRules.Rows(EnterpriseRoomMaterialRules.G(report, "domain_deltas", null)))
            {
                object baselineScore = EnterpriseRoomMaterialRules.G(row, "baseline_score", null);
                object currentScore = EnterpriseRoomMaterialRules.G(row, "current_score", null);
                object scoreDelta = EnterpriseRoomMaterialRules.G(row, "score_delta", null);
                string title = EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(row, "title", ""));
                int actionDelta = EnterpriseRoomMaterialRules.I(EnterpriseRoomMaterialRules.G(row, "action_delta", null));
                // If any of the three score values is missing, the row shows "N/A" or the raw
                // score, omits grades, and still prints the signed action delta.
                if (baselineScore == null || currentScore == null || scoreDelta == null)
                {
                    lines.Add("| " + title + " | " + ((baselineScore == null) ? "N/A" : EnterpriseRoomMaterialRules.S(baselineScore)) + " | " + ((currentScore == null) ? "N/A" : EnterpriseRoomMaterialRules.S(currentScore)) + " | N/A | " + EnterpriseHistoryPhaseRules.Signed(actionDelta) + " |");
                    continue;
                }
                // A complete row shows each score followed by its grade in parentheses.
                // Non-negative score deltas get a leading plus, so a delta of 0 shows as "+"
                // followed by the formatted zero.
                lines.Add(string.Concat(new string[16]
                {
                    "| ",
                    title,
                    " | ",
                    EnterpriseHistoryPhaseRules.F(baselineScore),
                    " (",
                    EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(row, "baseline_grade", "A")),
                    ") | ",
                    EnterpriseHistoryPhaseRules.F(currentScore),
                    " (",
                    EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(row, "current_grade", "A")),
                    ") | ",
                    (EnterpriseRoomMaterialRules.N(scoreDelta) >= 0.0) ? "+" : "",
                    EnterpriseHistoryPhaseRules.F(scoreDelta),
                    " | ",
                    EnterpriseHistoryPhaseRules.Signed(actionDelta),
                    " |"
                }));
            }
            // Lines are joined with "\n" and no trailing newline is added.
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Returns the fallback when the value fails B. Otherwise Convert.ToInt64 runs with no
        /// catch here, so a non-numeric string throws to the caller of Phases.
        /// </summary>
        private static long Id(System.Collections.Generic.IDictionary<string, object> row, string key, long fallback = 0L)
        {
            object value = EnterpriseRoomMaterialRules.G(row, key, null);
            if (!EnterpriseRoomMaterialRules.B(value))
            {
                return fallback;
            }
            return System.Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Phase order is the order of phaseInput, and chronology comparisons below use list
        /// positions, not phase ids. Null inputs are treated as empty lists.
        /// </summary>
        public static Dictionary<string, object> Phases(System.Collections.Generic.IEnumerable<System.Collections.Generic.IDictionary<string, object>> phaseInput, System.Collections.Generic.IEnumerable<System.Collections.Generic.IDictionary<string, object>> elementInput, System.Collections.Generic.IEnumerable<System.Collections.Generic.IDictionary<string, object>> viewInput = null)
        {
            // The state is passed by ref to PhaseName and AddFinding, so the names map and
            // findings list created here are the ones they read and fill.
            PhaseState state = default(PhaseState);
            System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> phases = (phaseInput ?? System.Array.Empty<System.Collections.Generic.Dictionary<string, object>>()).ToList();
            System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> elements = (elementInput ?? System.Array.Empty<System.Collections.Generic.Dictionary<string, object>>()).ToList();
            System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> views = (viewInput ?? System.Array.Empty<System.Collections.Generic.Dictionary<string, object>>()).ToList();
            System.Collections.Generic.Dictionary<long, int> phaseIndex = new System.Collections.Generic.Dictionary<long, int>();
            state.names = new System.Collections.Generic.Dictionary<long, string>();
            // Only positive phase ids are indexed. With a duplicate id, the later position and
            // name replace the earlier ones.
            for (int i = 0; i < phases.Count; i++)
            {
                long phaseId = EnterpriseHistoryPhaseRules.Id(phases[i], "phase_id");
                if (phaseId > 0)
                {
                    phaseIndex[phaseId] = i;
                    // The name lookup uses "Phase n" (n is the 1-based position) as its default,
                    // and the stored name becomes "" when B rejects the looked-up value.
                    state.names[phaseId] = (EnterpriseRoomMaterialRules.B(EnterpriseRoomMaterialRules.G(phases[i], "name", "Phase " + (i + 1))) ? EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(phases[i], "name", "Phase " + (i + 1))) : "");
                }
            }
            // This lookup lets the host checks find a hosted element's host among the same input.
            // With duplicate element ids, the last element wins.
            System.Collections.Generic.Dictionary<long, System.Collections.Generic.IDictionary<string, object>> elementsById = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.IDictionary<string, object>>();
            foreach (System.Collections.Generic.IDictionary<string, object> element in elements)
            {
                long elementId = EnterpriseHistoryPhaseRules.Id(element, "element_id");
                if (elementId > 0)
                {
                    elementsById[elementId] = element;
                }
            }
            state.findings = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            int paradoxCount = 0;
            int samePhaseCount = 0;
            int hostMismatchCount = 0;
            int viewIssueCount = 0;
            foreach (System.Collections.Generic.IDictionary<string, object> element in elements)
            {
                long elementId = EnterpriseHistoryPhaseRules.Id(element, "element_id");
                // Missing created, demolished and host ids fall back to -1. phaseIndex holds only
                // positive ids, so these never match a phase.
                long createdId = EnterpriseHistoryPhaseRules.Id(element, "phase_created_id", -1L);
                long demolishedId = EnterpriseHistoryPhaseRules.Id(element, "phase_demolished_id", -1L);
                long hostId = EnterpriseHistoryPhaseRules.Id(element, "host_id", -1L);
                string category = (EnterpriseRoomMaterialRules.B(EnterpriseRoomMaterialRules.G(element, "category", "Element")) ? EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(element, "category", "Element")) : "Element").Trim();
                string name = EnterpriseRoomMaterialRules.Clean(EnterpriseRoomMaterialRules.G(element, "name", null));
                bool hasCreated = phaseIndex.TryGetValue(createdId, out var createdIndex);
                bool hasDemolished = phaseIndex.TryGetValue(demolishedId, out var demolishedIndex);
                // Chronology is checked only when both phases are known. For example, creation at
                // position 2 with demolition at position 0 is an error paradox. Equal positions
                // give a same-phase warning.
                if (hasCreated && hasDemolished)
                {
                    if (demolishedIndex < createdIndex)
                    {
                        paradoxCount++;
                        EnterpriseHistoryPhaseRules.AddFinding("PHASE_CHRONOLOGY_PARADOX", "error", elementId, category, category + " #" + elementId + " ('" + name + "') is demolished in '" + EnterpriseHistoryPhaseRules.PhaseName(demolishedId, ref state) + "' before its creation phase '" + EnterpriseHistoryPhaseRules.PhaseName(createdId, ref state) + "'.", null, ref state);
                    }
                    else if (demolishedIndex == createdIndex)
                    {
                        samePhaseCount++;
                        EnterpriseHistoryPhaseRules.AddFinding("PHASE_SAME_PHASE_DEMOLITION", "warning", elementId, category, category + " #" + elementId + " ('" + name + "') is created and demolished within the same phase ('" + EnterpriseHistoryPhaseRules.PhaseName(createdId, ref state) + "').", null, ref state);
                    }
                }
                // Host checks run only when the host id is positive and the host itself appears in
                // elementInput.
                if (hostId > 0 && elementsById.TryGetValue(hostId, out var host))
                {
                    long hostCreatedId = EnterpriseHistoryPhaseRules.Id(host, "phase_created_id", -1L);
                    long hostDemolishedId = EnterpriseHistoryPhaseRules.Id(host, "phase_demolished_id", -1L);
                    // This check needs both the insert's and the host's creation phases to be
                    // known. Creation at position 0 with the host created at position 1 is an
                    // error.
                    if (hasCreated && phaseIndex.TryGetValue(hostCreatedId, out var hostCreatedIndex) && createdIndex < hostCreatedIndex)
                    {
                        hostMismatchCount++;
                        EnterpriseHistoryPhaseRules.AddFinding("PHASE_HOST_CREATED_AFTER_INSERT", "error", elementId, category, category + " #" + elementId + " is created in phase '" + EnterpriseHistoryPhaseRules.PhaseName(createdId, ref state) + "', earlier than its host #" + hostId + " ('" + EnterpriseHistoryPhaseRules.PhaseName(hostCreatedId, ref state) + "').", hostId, ref state);
                    }
                    // Flags a demolished host whose insert is either never demolished or
                    // demolished at a later position. Demolition at the same position passes. Both
                    // host checks can fire for one element, adding 2 to the mismatch count.
                    if (phaseIndex.TryGetValue(hostDemolishedId, out var hostDemolishedIndex) && (!hasDemolished || demolishedIndex > hostDemolishedIndex))
                    {
                        hostMismatchCount++;
                        EnterpriseHistoryPhaseRules.AddFinding("PHASE_HOST_DEMOLISHED_BEFORE_INSERT", "error", elementId, category, "Host #" + hostId + " is demolished in phase '" + EnterpriseHistoryPhaseRules.PhaseName(hostDemolishedId, ref state) + "', while hosted " + category + " #" + elementId + " remains active afterward.", hostId, ref state);
                    }
                }
            }
            foreach (System.Collections.Generic.IDictionary<string, object> view in views)
            {
                long viewId = EnterpriseHistoryPhaseRules.Id(view, "view_id");
                long key = EnterpriseHistoryPhaseRules.Id(view, "phase_id", -1L);
                // View checks are skipped entirely when no phases were indexed. Otherwise a view
                // with a missing or unknown phase_id gets a warning.
                if (phaseIndex.Count > 0 && !phaseIndex.ContainsKey(key))
                {
                    viewIssueCount++;
                    string viewName = (EnterpriseRoomMaterialRules.B(EnterpriseRoomMaterialRules.G(view, "name", "View")) ? EnterpriseRoomMaterialRules.S(EnterpriseRoomMaterialRules.G(view, "name", "View")) : "View").Trim();
                    EnterpriseHistoryPhaseRules.AddFinding("PHASE_UNASSIGNED_VIEW", "warning", viewId, "Views", "View '" + viewName + "' (#" + viewId + ") does not reference a valid project phase.", null, ref state);
                }
            }
            // Errors sort before warnings, then findings sort by rule id ordinally, then by
            // element id. The (long) unbox matches the long that AddFinding always stores.
            state.findings = state.findings.OrderBy((Dictionary<string, object> r) => (EnterpriseRoomMaterialRules.S(r["severity"]) == "error") ? 0 : 1).ThenBy((Dictionary<string, object> r) => EnterpriseRoomMaterialRules.S(r["rule_id"]), System.StringComparer.Ordinal).ThenBy((Dictionary<string, object> r) => (long)r["element_id"])
                .ToList();
            return new Dictionary<string, object>
            {
                ["status"] = ((state.findings.Count == 0) ? "healthy" : ((paradoxCount + hostMismatchCount <= 0) ? "Needs Attention" : "critical")),
                ["score"] = ((elements.Count + views.Count > 0) ? System.Math.Max(0.0, Veltavex.Shared.Core.PyText.Round(100.0 - (double)paradoxCount * 15.0 - (double)hostMismatchCount * 12.0 - (double)samePhaseCount * 4.0 - (double)viewIssueCount * 4.0, 1)) : 100.0),
                ["metrics"] = new Dictionary<string, object>
                {
                    ["phase_count"] = phaseIndex.Count,
                    ["audited_element_count"] = elements.Count,
                    ["audited_view_count"] = views.Count,
                    ["paradox_count"] = paradoxCount,
                    ["same_phase_demolition_count"] = samePhaseCount,
                    ["host_mismatch_count"] = hostMismatchCount,
                    ["view_phase_issue_count"] = viewIssueCount,
                    ["finding_count"] = state.findings.Count
                },
                ["findings"] = state.findings
            };
        }

        /// <summary>
        /// A placeholder with a null score and zero actions. Compare uses it so a domain missing
        /// from one snapshot still exposes every key the delta row reads.
        /// </summary>
        internal static Dictionary<string, object> EmptyDomain(string key, object title)
        {
            return new Dictionary<string, object>
            {
                ["key"] = key,
                ["title"] = title,
                ["score"] = null,
                ["grade"] = "UNVERIFIABLE",
                ["action_count"] = 0
            };
        }

        /// <summary>
        /// Falls back to the id's invariant-culture digits when the id has no stored name.
        /// </summary>
        private static string PhaseName(long id, ref PhaseState state)
        {
            string value;
            if (!state.names.TryGetValue(id, out value))
            {
                return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            return value;
        }

        /// <summary>
        /// element_ids lists the element id, followed by the host id when one is given. The host_id
        /// key is added only in that case, so readers must not assume it exists.
        /// </summary>
        private static void AddFinding(string rule, string severity, long id, string category, string message, long? host, ref PhaseState state)
        {
            Dictionary<string, object> finding = new Dictionary<string, object>
            {
                ["rule_id"] = rule,
                ["severity"] = severity,
                ["element_id"] = id,
                ["element_ids"] = (host.HasValue ? new long[2] { id, host.Value } : new long[1] { id }),
                ["category"] = category,
                ["message"] = message
            };
            if (host.HasValue)
            {
                finding["host_id"] = host.Value;
            }
            state.findings.Add(finding);
        }

        /// <summary>
        /// Bundles the phase-name lookup and the findings list that Phases shares with its helpers.
        /// </summary>
        private struct PhaseState
        {
            public System.Collections.Generic.Dictionary<long, string> names;
            public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> findings;
        }
    }
}
