/*
 * Groups warning records by workset and by owner, counts warnings whose two worksets differ, and
 * checks warning counts against fixed per-stage limits. AnalyzeWarningWorksharingAttribution makes
 * one pass over the warnings to fill four keyed tables, then builds the workset groups with
 * WarningGroup and sorts them with OrderWarningGroups. EvaluateBepWarningStageGate scores every
 * stage and returns the verdict of the requested one. The small scope structs carry a shared list
 * or StringBuilder into helpers that take them by ref, so AddBreach and AppendSvg add to the
 * caller's collection.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using System.Globalization;
using System.IO.Compression;
using System;
using System.Windows;
using Veltavex.Shared.Core;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.ModelHealthAuditor
{
    public static partial class ModelHealthRules
    {
        /// <summary>
        /// Returns workset groups, an owner leaderboard and cross-workset pair totals. The first
        /// entry from WarningWorksets is each warning's home workset, and a warning counts as
        /// cross-workset when its two entries differ.
        /// </summary>
        public static Dictionary<string, object> AnalyzeWarningWorksharingAttribution(IEnumerable<Dictionary<string, object>> warnings)
        {
            // A null input becomes an empty list, so every count is zero and every list is empty.
            List<Dictionary<string, object>> warnList = warnings != null ? warnings.ToList() : new List<Dictionary<string, object>>();
            // Ordinal comparers keep workset and owner names that differ only in case as separate
            // keys.
            var byWorkset = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.Ordinal);
            var crossCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var wsPairs = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            var owners = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            int crossWs = 0;

            foreach (var warn in warnList)
            {
                string[] wsPair = WarningWorksets(warn);
                // The owner comes from last_changed_by or creator, joined through WOr; if that is
                // blank, the first element's same fields are tried.
                string ownerName = WS(WOr(WGet(warn, "last_changed_by"), WGet(warn, "creator"))).Trim();
                var elements = WDList(WGet(warn, "elements"));
                if (ownerName.Length == 0 && elements.Count > 0)
                {
                    ownerName = WS(WOr(WGet(elements[0], "last_changed_by"), WGet(elements[0], "creator"))).Trim();
                }
                // This fallback label makes sure every warning is counted under some owner.
                if (ownerName.Length == 0) ownerName = "Revit User";

                if (!owners.ContainsKey(ownerName))
                {
                    owners[ownerName] = new Dictionary<string, object> { ["owner"] = ownerName, ["warning_count"] = 0, ["worksets"] = new List<string>() };
                }
                owners[ownerName]["warning_count"] = (int)owners[ownerName]["warning_count"] + 1;
                var ownerWs = (List<string>)owners[ownerName]["worksets"];
                // An owner lists each home workset only once, however many warnings it has there.
                if (!ownerWs.Contains(wsPair[0])) ownerWs.Add(wsPair[0]);

                // Reading wsPair[1] needs WarningWorksets to return at least two entries.
                bool isCross = wsPair[0] != wsPair[1];
                if (isCross)
                {
                    crossWs++;
                    // Sorting makes the key independent of order: the pairs "B","A" and "A","B"
                    // both give "A × B", so they share one entry.
                    string pairKey = string.Join(" × ", wsPair.OrderBy(x => x, StringComparer.Ordinal));
                    if (!wsPairs.ContainsKey(pairKey))
                    {
                        wsPairs[pairKey] = new Dictionary<string, object> { ["workset_pair"] = pairKey, ["warning_count"] = 0, ["element_ids"] = new List<long>() };
                    }
                    wsPairs[pairKey]["warning_count"] = (int)wsPairs[pairKey]["warning_count"] + 1;
                    var pairIds = (List<long>)wsPairs[pairKey]["element_ids"];
                    foreach (long eid in WIds(warn))
                    {
                        // Element ids are kept unique within each pair, so an element named by
                        // several warnings is listed once.
                        if (!pairIds.Contains(eid)) pairIds.Add(eid);
                    }
                }

                // crossCounts is created together with byWorkset, so the increment below and the
                // later lookups always find the key.
                if (!byWorkset.ContainsKey(wsPair[0]))
                {
                    byWorkset[wsPair[0]] = new List<Dictionary<string, object>>();
                    crossCounts[wsPair[0]] = 0;
                }
                byWorkset[wsPair[0]].Add(warn);
                if (isCross) crossCounts[wsPair[0]]++;
            }

            var wsGroups = new List<Dictionary<string, object>>();
            foreach (var kv in byWorkset)
            {
                // The total warning count is passed as the denominator for the group's share, and
                // the fields set right after it replace what WarningGroup filled in.
                var g = WarningGroup(kv.Value, warnList.Count, "by_workset", "WORKSET_" + kv.Key,
                    $"Workset: {kv.Key} ({kv.Value.Count} Uyarı | {crossCounts[kv.Key]} Disiplinlerarası)", "");
                g["group_type"] = "by_workset";
                g["title"] = kv.Key;
                g["workset_name"] = kv.Key;
                g["cross_workset_count"] = crossCounts[kv.Key];
                // The invariant culture gives a dot as the decimal mark, so a share of 12.5 shows
                // as "%12.5" under any locale.
                g["group_subtitle"] = "Baskın Disiplin: " + WS(g, "domain_title_tr", "") + " | Pay: %" + WN(g, "share_pct", 0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                wsGroups.Add(g);
            }

            // OrderByDescending is a stable sort, so owners or pairs with equal counts keep the
            // order in which they were first seen.
            return new Dictionary<string, object>
            {
                ["total_worksets"] = wsGroups.Count,
                ["workset_groups"] = OrderWarningGroups(wsGroups, "WS-", false),
                ["owner_leaderboard"] = owners.Values.OrderByDescending(o => WN(o, "warning_count", 0)).ToList(),
                ["cross_workset_conflict_count"] = crossWs,
                ["cross_workset_pairs"] = wsPairs.Values.OrderByDescending(p => WN(p, "warning_count", 0)).ToList(),
            };
        }

        /// <summary>
        /// Each struct holds a reference-type member, so helpers that get the struct by ref add to
        /// the same list or builder the caller reads later.
        /// </summary>
        private struct CompositionScope { public List<Dictionary<string, object>> compositions; }
        private struct BreachScope { public List<Dictionary<string, object>> breaches; }
        private struct SvgBuilderScope { public System.Text.StringBuilder sb; }
        private struct SvgDetailScope { public System.Text.StringBuilder sb; }

        /// <summary>
        /// A finding with no status is read as "" and matches only an empty status argument.
        /// </summary>
        private static int CountCompositionStatus(List<Dictionary<string, object>> compositions, string status) => compositions.Count(c => WS(c, "status", "") == status);
        private static int CountStatus(List<Dictionary<string, object>> findings, params string[] statuses) => findings.Count(f => statuses.Contains(WS(f, "status", "")));

        /// <summary>
        /// ISO 19650 CDE gate on the warning dashboard: per stage, limits on critical, high and
        /// total warnings. A critical breach fails the stage; other breaches pass it with
        /// conditions. The verdict of the given stage decides the CDE transition.
        /// </summary>
        private static Dictionary<string, object> EvaluateBepWarningStageGate(Dictionary<string, object> dashboard, string stage)
        {
            var kpis = WDict(WGet(dashboard, "kpis"));
            int critical = (int)WN(kpis, "critical_count"), high = (int)WN(kpis, "high_count"), total = (int)WN(kpis, "total_warnings");
            // Each stage's array holds, in order, the limits for critical, high and total
            // warnings.
            var limits = new Dictionary<string, int[]> { ["SD"] = new[] { 5, 20, 150 }, ["DD"] = new[] { 2, 10, 100 }, ["CD"] = new[] { 0, 5, 50 }, ["IFC"] = new[] { 0, 0, 20 } };
            var matrix = new Dictionary<string, object>();
            foreach (var kv in limits)
            {
                var scope = new BreachScope { breaches = new List<Dictionary<string, object>>() };
                if (critical > kv.Value[0]) AddBreach("critical_count", critical, kv.Value[0], $"{kv.Key}: {critical} kritik uyarı (sınır {kv.Value[0]}).", ref scope);
                if (high > kv.Value[1]) AddBreach("high_count", high, kv.Value[1], $"{kv.Key}: {high} yüksek uyarı (sınır {kv.Value[1]}).", ref scope);
                if (total > kv.Value[2]) AddBreach("total_warnings", total, kv.Value[2], $"{kv.Key}: {total} uyarı (sınır {kv.Value[2]}).", ref scope);
                // Only the critical limit decides FAIL. For DD with 1 critical, 12 high and 80
                // total, only the high limit of 10 is broken, so the verdict is CONDITIONAL_PASS;
                // with 3 critical it is FAIL.
                string verdict = scope.breaches.Count == 0 ? "PASS" : critical > kv.Value[0] ? "FAIL" : "CONDITIONAL_PASS";
                matrix[kv.Key] = new Dictionary<string, object> { ["verdict"] = verdict, ["breaches"] = scope.breaches };
            }
            // All four stages are scored for the matrix, and only the requested stage decides the
            // gate; when the selected record has no verdict, WS falls back to "PASS".
            var gate = WDict(WGet(matrix, stage));
            string gateVerdict = WS(gate, "verdict", "PASS");
            return new Dictionary<string, object>
            {
                ["stage"] = stage, ["gate_verdict"] = gateVerdict, ["breaches"] = WGet(gate, "breaches"), ["stage_readiness_matrix"] = matrix,
                ["cde_transition_status"] = gateVerdict == "PASS" ? "READY_FOR_SHARED_AND_PUBLISHED" : gateVerdict == "CONDITIONAL_PASS" ? "SHARED_WITH_CONDITIONS" : "BLOCKED_WORK_IN_PROGRESS",
            };
        }

        /// <summary>
        /// Does the same count as CountCompositionStatus, but reads the list from a scope passed by
        /// ref.
        /// </summary>
        private static int CountCompositionsByStatus(string status, ref Veltavex.Tools.ModelHealthAuditor.ModelHealthRules.CompositionScope a) { return a.compositions.Count(c => WS(c, "status", "") == status); }

        /// <summary>
        /// Reads the given key from each row, element_id by default, and passes the values to PFIds
        /// as one list.
        /// </summary>
        internal static List<long> ExtractElementIds(IEnumerable<Dictionary<string, object>> rows, string key = "element_id")
        {
            return PFIds(rows.Select(r => WGet(r, key)).ToList());
        }

        internal static string FormatSheetLine(int line, Dictionary<string, object> args)
        {
            return PyText.Format(WS(SheetTemplates.Value, "line_" + line, ""), args);
        }

        private static void AddBreach(string metric, object actual, object limit, string message, ref Veltavex.Tools.ModelHealthAuditor.ModelHealthRules.BreachScope a)
        {
            // Every breach has the same four keys: the metric name, its actual value, its limit
            // and a Turkish message.
            a.breaches.Add(new Dictionary<string, object> { ["metric"] = metric, ["actual"] = actual, ["limit"] = limit, ["message_tr"] = message });
        }

        private static void AppendSvg(string f, object[] args, ref Veltavex.Tools.ModelHealthAuditor.ModelHealthRules.SvgBuilderScope a)
        {
            // Each argument goes through SvgScalar before it is put into the format string, and
            // the result is added to the shared builder.
            a.sb.Append(PyText.Format(f, args.Select(SvgScalar).ToArray()));
        }

        /// <summary>
        /// This overload does the same for the detail builder, so the two SVG outputs stay in
        /// separate builders.
        /// </summary>
        private static void AppendSvg(string f, object[] args, ref Veltavex.Tools.ModelHealthAuditor.ModelHealthRules.SvgDetailScope a)
        {
            a.sb.Append(PyText.Format(f, args.Select(SvgScalar).ToArray()));
        }
    }
}
