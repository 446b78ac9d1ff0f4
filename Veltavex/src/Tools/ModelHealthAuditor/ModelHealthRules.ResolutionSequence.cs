/*
 * Plans the order in which to fix model elements so that model warnings clear fastest, builds and
 * renders an HTML warning coordination sheet from a dashboard, and reads typed values from a UI
 * state dictionary. ComputeOptimalResolutionSequence maps each warning to the graph element ids it
 * touches, then repeatedly picks the element that clears the most still-open warnings.
 * BuildWarningCoordinationSheetPayload gathers KPIs, groups, the resolution plan and the cascade
 * cluster from a dashboard into one flat dictionary. When no dashboard is passed, it computes one
 * from the raw warnings. RenderWarningCoordinationSheetHtml turns that payload into HTML through
 * FormatSheetLine, escaping text fields with WH.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;

namespace Veltavex.Tools.ModelHealthAuditor;

public static partial class ModelHealthRules
{
    /// <summary>
    /// Greedy set cover over warnings. For example, warning A touches elements 1 and 2, B touches
    /// 2, and C touches 3. Step 1 picks element 2 and clears A and B (66.7%), and step 2 picks
    /// element 3 and clears C (100%), so steps_for_80_pct is 2. Element 1 is never chosen because
    /// its only warning is already cleared.
    /// </summary>
    public static Dictionary<string, object?> ComputeOptimalResolutionSequence(
        IEnumerable<Dictionary<string, object?>>? warnings,
        int maxSteps = 15)
    {
        // A null sequence is handled like an empty one and returns the zero-warning result below.
        var list = warnings?.ToList() ?? [];
        var steps = new List<Dictionary<string, object?>>();
        if (list.Count == 0)
            return new Dictionary<string, object?>
            {
                ["total_warnings"] = 0,
                ["steps"] = steps,
                ["steps_for_80_pct"] = 0,
                ["summary_tr"] = "Modelde çözülmesi gereken uyarı bulunmuyor.",
            };

        // Warnings are keyed by id. If two warnings share an id, the later one replaces the
        // earlier here, but list.Count still counts both in the percentages.
        var uncovered = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);
        var elementToWarnings = new Dictionary<long, HashSet<string>>();
        var elementToCategory = new Dictionary<long, string>();
        var elementToLevel = new Dictionary<long, string>();
        for (var i = 0; i < list.Count; i++)
        {
            var warning = list[i];
            // Warnings without an id get a 1-based positional one, for example index 0 becomes
            // "WARN-0001".
            var wid = WS(WOr(WGet(warning, "warning_id"), "WARN-" + (i + 1).ToString("D4", CultureInfo.InvariantCulture)));
            uncovered[wid] = warning;
            var graphIds = GraphIds(warning);
            var cats = WL(WGet(warning, "categories")).Select(WS).ToList();
            // Guarantees at least one category, so the cats[0] fallback below always has a value.
            if (cats.Count == 0)
                cats.Add("Model Elements");
            for (var idx = 0; idx < graphIds.Count; idx++)
            {
                var eid = graphIds[idx];
                // The first warning that mentions an element fixes that element's category and
                // level. Later warnings only add their ids to its set.
                if (!elementToWarnings.ContainsKey(eid))
                {
                    elementToWarnings[eid] = new HashSet<string>(StringComparer.Ordinal);
                    // Categories are matched to graph ids by position. When there are more ids
                    // than categories, the first category is used.
                    elementToCategory[eid] = idx < cats.Count ? cats[idx] : cats[0];
                    elementToLevel[eid] = WS(WOr(WGet(warning, "level_name"), "Genel Model"));
                }

                elementToWarnings[eid].Add(wid);
            }
        }

        var cumulativeResolved = 0;
        var stepsTo80 = 0;
        // A maxSteps of 0 means 15, and any negative value is clamped up to 1 step.
        var limit = Math.Max(1, maxSteps == 0 ? 15 : maxSteps);
        while (uncovered.Count > 0 && steps.Count < limit)
        {
            // Ranks each element by its still-open warnings: more warnings first, then the lowest
            // causal domain priority (unknown domains count as 12), then the highest severity_rank
            // (default 2), then the largest total regen penalty, then the smallest element id as a
            // deterministic tie-break.
            var best = elementToWarnings
                .Select(kv => new
                {
                    Id = kv.Key,
                    Active = kv.Value.Where(uncovered.ContainsKey).ToList()
                })
                .Where(c => c.Active.Count > 0)
                .Select(c => new
                {
                    c.Id,
                    c.Active,
                    Causal = c.Active.Min(id =>
                        DomainCausalPriority.TryGetValue(WS(uncovered[id], "domain_id"), out var priority) ? priority : 12),
                    Severity = c.Active.Max(id => WN(uncovered[id], "severity_rank", 2)),
                    Ms = c.Active.Sum(id => WN(uncovered[id], "regen_penalty_ms", 0))
                })
                .OrderByDescending(c => c.Active.Count)
                .ThenBy(c => c.Causal)
                .ThenByDescending(c => c.Severity)
                .ThenByDescending(c => c.Ms)
                .ThenBy(c => c.Id)
                .FirstOrDefault();
            // No candidate remains when the open warnings have no graph ids. Those warnings stay
            // unresolved and the loop stops early.
            if (best is null) break;

            // Ordinal sorting makes the id list stable, and it makes coveredWarnings[0] (the
            // source of the primary domain) the warning with the smallest id.
            var coveredIds = best.Active.OrderBy(x => x, StringComparer.Ordinal).ToList();
            var coveredWarnings = coveredIds.Select(id => uncovered[id]).ToList();
            foreach (var id in coveredIds)
                uncovered.Remove(id);

            cumulativeResolved += coveredWarnings.Count;
            // The percentage is over all input warnings, so with 4 warnings and 3 cleared so far
            // it is 75.
            var cumPct = WR(cumulativeResolved * 100d / list.Count, 1);
            var totalMs = WR(coveredWarnings.Sum(w => WN(w, "regen_penalty_ms", 0)), 1);
            var num = steps.Count + 1;
            // Records only the first step that reaches 80%. Later steps do not move it.
            if (stepsTo80 == 0 && cumPct >= 80)
                stepsTo80 = num;

            var eid = best.Id;
            steps.Add(new Dictionary<string, object?>
            {
                ["step_number"] = num,
                ["target_element_id"] = eid,
                ["target_element_id_text"] = eid.ToString(CultureInfo.InvariantCulture),
                ["target_category"] = elementToCategory[eid],
                ["target_level"] = elementToLevel[eid],
                ["primary_domain_id"] = WS(coveredWarnings[0], "domain_id"),
                ["primary_domain_title_tr"] = WS(coveredWarnings[0], "domain_title_tr"),
                ["resolved_warning_count"] = coveredWarnings.Count,
                ["resolved_warning_ids"] = coveredIds,
                ["cumulative_resolved_count"] = cumulativeResolved,
                ["cumulative_resolved_pct"] = cumPct,
                ["saved_regen_ms"] = totalMs,
                ["action_recommendation_tr"] = string.Format(
                    CultureInfo.InvariantCulture,
                    "Adım {0}: {1} [ID #{2}] elemanını düzeltin -> {3} uyarıyı (-{4:F0} ms) tek seferde çözer (Kümülatif: %{5:F1})",
                    num,
                    elementToCategory[eid],
                    eid,
                    coveredWarnings.Count,
                    WR(totalMs, 0),
                    cumPct),
            });
        }

        // If 80% was never reached (step limit hit or warnings not linked to elements), the figure
        // falls back to the number of steps produced.
        if (stepsTo80 == 0)
            stepsTo80 = steps.Count;
        return new Dictionary<string, object?>
        {
            ["total_warnings"] = list.Count,
            ["steps"] = steps,
            ["steps_for_80_pct"] = stepsTo80,
            ["summary_tr"] = $"Optimum Çözüm Planı: Sadece {stepsTo80} kök neden elemana müdahale ederek toplam {list.Count} uyarının %80'inden fazlasını zincirleme olarak çözebilirsiniz.",
        };
    }

    /// <summary>
    /// Finds the embedded resource whose name ends with "ModelHealthAuditor." plus the suffix.
    /// Single throws when no resource or more than one resource matches. The JSON is parsed with
    /// 128 passed as the second argument.
    /// </summary>
    private static Dictionary<string, object?> LoadWarningResource(string suffix)
    {
        var asm = typeof(ModelHealthRules).Assembly;
        var name = asm.GetManifestResourceNames().Single(n => n.EndsWith("ModelHealthAuditor." + suffix, StringComparison.Ordinal));
        using var s = asm.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(s);
        return WDict(Json.Parse(reader.ReadToEnd(), 128));
    }

    public static Dictionary<string, object?> BuildWarningCoordinationSheetPayload(
        Dictionary<string, object?>? dashboard = null,
        IEnumerable<object?>? rawWarnings = null,
        string modelTitle = "Veltavex_BIM_Model.rvt",
        string sheetNumber = "BIM-WRN-A3-001",
        string revision = "R01")
    {
        // A supplied dashboard is used as is. Otherwise the raw warnings (or an empty array) are
        // analysed in "by_signature" mode.
        var dash = dashboard ?? AnalyzeModelWarningsDashboard(rawWarnings ?? Array.Empty<object?>(), "by_signature");
        var kpis = WDict(WGet(dash, "kpis"));
        // Both the "warnings" and "enriched_warnings" keys are accepted, and likewise signature
        // groups or a plain "groups" list below.
        var enriched = WDList(WOr(WGet(dash, "warnings"), WGet(dash, "enriched_warnings")));
        var groups = WDList(WOr(WGet(WDict(WGet(dash, "groups_by_mode")), "by_signature"), WGet(dash, "groups")));
        var stageGate = WDict(WGet(dash, "bep_stage_gate"));
        var plan = WDict(WGet(dash, "optimal_resolution_plan"));
        var cascade = WDict(WGet(dash, "cascade_graph"));
        // The sample-warning fallback keeps the heatmap preview renderable when the dashboard
        // holds no enriched warnings.
        var sampleWarning = enriched.FirstOrDefault() ?? PFDict("description", "Model Warning", "level_name", "01. Kat (+4.00m)");
        // Without a cascade cluster, a synthetic one is built around the first warning's element
        // and the first five warnings' element ids. 1001 is used where an element id is absent.
        var cluster = WDList(WGet(cascade, "cascade_clusters")).FirstOrDefault()
            ?? PFDict("cluster_id", "CSC-01", "hub_element_id", enriched.Count > 0 ? WGet(enriched[0], "element_id", 1001L) : 1001L,
                "hub_category", "Walls", "warning_count", enriched.Count,
                "element_ids", enriched.Take(5).Select(w => WGet(w, "element_id", 1001L)).ToList());
        var previewWarnings = new List<Dictionary<string, object?>>();
        // At most four viewport cards are built. Projection alternates by position: card 1 is
        // plan, card 2 is iso, and so on.
        foreach (var grp in groups.Take(4))
        {
            var idx = previewWarnings.Count + 1;
            var mode = idx % 2 == 0 ? "iso" : "plan";
            // The preview warning comes from the group's sample, else its first warning, else a
            // stub holding only the group title.
            var warning = WDict(WOr(WGet(grp, "sample_warning"), WDList(WGet(grp, "warnings")).FirstOrDefault(), PFDict("description", WGet(grp, "group_title", ""))));
            previewWarnings.Add(PFDict(
                "viewport_id", "VP-" + idx.ToString("D2"),
                "projection_mode", mode.ToUpperInvariant(),
                "group_id", WOr(WGet(grp, "group_id"), "GRP-" + idx.ToString("D2")),
                "title", WOr(WGet(grp, "group_title"), WGet(grp, "title")),
                "severity", WOr(WGet(grp, "highest_severity"), "MEDIUM"),
                "warning_count", (int)WN(grp, "warning_count", 1),
                "unique_element_count", (int)WN(grp, "unique_element_count", 1),
                "element_ids", WL(WGet(grp, "element_ids")).Take(8).ToList(),
                "auto_strategy", WOr(WGet(grp, "auto_remediation_strategy"), "MANUAL_REVIEW"),
                "svg", RenderWarningPreviewSvg(warning, 360, 195, mode, null)));
        }

        // Only the first six resolution steps are carried onto the sheet.
        return PFDict(
            "sheet_number", WOr(sheetNumber, "BIM-WRN-A3-001"),
            "revision", WOr(revision, "R01"),
            "model_title", WOr(modelTitle, "Veltavex_BIM_Model.rvt"),
            "warning_health_score", WN(kpis, "warning_health_score", 100),
            "warning_grade", WOr(WGet(kpis, "warning_grade"), "A"),
            "total_warnings", (int)WN(kpis, "total_warnings", enriched.Count),
            "critical_count", (int)WN(kpis, "critical_count", 0),
            "regen_penalty_sec", WN(kpis, "estimated_regen_penalty_sec", 0),
            "cde_verdict", WOr(WGet(stageGate, "gate_verdict"), "PASS"),
            "cde_status", WOr(WGet(stageGate, "cde_transition_status"), "READY_FOR_SHARED_AND_PUBLISHED"),
            "heatmap_svg", RenderWarningPreviewSvg(sampleWarning, 420, 230, "heatmap", enriched),
            "cascade_svg", RenderCascadeNetworkSvg(cluster, 420, 230),
            "viewport_cards", previewWarnings,
            "optimal_steps", WDList(WGet(plan, "steps")).Take(6).ToList());
    }

    /// <summary>
    /// Builds the payload first, so the same dashboard fallback applies, then fills the sheet
    /// markup and injects branding.
    /// </summary>
    public static string RenderWarningCoordinationSheetHtml(
        Dictionary<string, object?>? dashboard = null,
        IEnumerable<object?>? rawWarnings = null,
        string modelTitle = "Veltavex_BIM_Model.rvt",
        string sheetNumber = "BIM-WRN-A3-001",
        string revision = "R01")
    {
        var p = BuildWarningCoordinationSheetPayload(dashboard, rawWarnings, modelTitle, sheetNumber, revision);
        var preview = WDList(p["viewport_cards"]);
        // Text fields pass through WH, while the SVG markup is inserted unescaped. Titles are cut
        // to at most 75 characters, and an empty element list shows "-".
        var vpBlocks = string.Join("\n", preview.Select(v => FormatSheetLine(154, PFDict(
            "vid", WH(v["viewport_id"]),
            "pmode", WH(v["projection_mode"]),
            "gid", WH(v["group_id"]),
            "sev", WH(v["severity"]),
            "wcnt", v["warning_count"],
            "title", WH(WS(v, "title").Substring(0, Math.Min(75, WS(v, "title").Length))),
            "svg", v["svg"],
            "eids", WH(WOr(string.Join(", ", WL(v["element_ids"]).Select(WS)), "-")),
            "strat", WH(v["auto_strategy"])))));
        var optSteps = WDList(p["optimal_steps"]);
        var stepRows = new List<string>();
        // Each plan step becomes one table row, with defaults for any missing field. The saved
        // milliseconds are passed through WR with 0 as the second argument.
        foreach (var s in optSteps)
            stepRows.Add(FormatSheetLine(179, PFDict(
                "sno", (int)WN(s, "step_number", 1),
                "eid", WGet(s, "target_element_id", 0L),
                "cat", WH(WGet(s, "target_category", "Element")),
                "lvl", WH(WGet(s, "target_level", "-")),
                "dom", WH(WGet(s, "primary_domain_title_tr", "-")),
                "rcnt", (int)WN(s, "resolved_warning_count", 0),
                "rms", WR(WN(s, "saved_regen_ms", 0), 0),
                "cpct", WN(s, "cumulative_resolved_pct", 0))));
        // With no steps, a single placeholder row spanning seven columns keeps the table well
        // formed.
        return BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(FormatSheetLine(201, PFDict(
            "sheet_no", WH(p["sheet_number"]),
            "rev", WH(p["revision"]),
            "model", WH(p["model_title"]),
            "score", p["warning_health_score"],
            "grade", WH(p["warning_grade"]),
            "total_w", p["total_warnings"],
            "crit_w", p["critical_count"],
            "regen_s", p["regen_penalty_sec"],
            "cde_verdict", WH(p["cde_verdict"]),
            "heatmap_svg", p["heatmap_svg"],
            "cascade_svg", p["cascade_svg"],
            "vp_blocks", vpBlocks,
            "step_rows", stepRows.Count > 0 ? string.Join("\n", stepRows) : "<tr><td colspan=\"7\">Kök neden çözüm adımı bulunmuyor.</td></tr>")), 24);
    }

    /// <summary>
    /// Adds double- and single-quote escaping on top of WXml, so values can also be placed inside
    /// quoted HTML attributes.
    /// </summary>
    private static string WH(object? value) => WXml(value).Replace("\"", "&quot;").Replace("'", "&#39;");

    /// <summary>
    /// A string is split on CR and LF characters, and any other value is read as a list. In both
    /// cases entries are trimmed and blank ones dropped.
    /// </summary>
    private static List<string> WarningSteps(object? raw)
    {
        if (raw is string s) return s.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        return WL(raw).Select(WS).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    }

    private static string WarningScriptJson(object? raw)
    {
        var text = Json.Serialize(raw, false);
        return text.Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("&", "\\u0026").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
    }

    /// <summary>
    /// The owner is taken from last_changed_by, else owner, else creator. Names differing only in
    /// case collapse to the first one seen, and the result is sorted case-insensitively.
    /// </summary>
    private static List<string> ExtractWarningOwners(IEnumerable<Dictionary<string, object?>> warnings) =>
        warnings.Select(w => WS(WOr(WGet(w, "last_changed_by"), WGet(w, "owner"), WGet(w, "creator"))).Trim())
            .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// A missing or blank fingerprint is rebuilt from the warning itself. Duplicates are removed
    /// ordinally, and first-seen order is kept.
    /// </summary>
    private static List<string> ExtractWarningFingerprints(IEnumerable<Dictionary<string, object?>> warnings) =>
        warnings.Select(w => { var fp = WS(WGet(w, "fingerprint")).Trim(); return fp.Length > 0 ? fp : BuildWarningFingerprint(w); })
            .Where(s => s.Length > 0).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Missing keys, null values and values that become blank after Unicode conversion and trimming
    /// all return the fallback.
    /// </summary>
    private static string UiStr(IDictionary<string, object?>? state, string key, string fallback = "")
    {
        if (state is not null && state.TryGetValue(key, out var raw) && raw is not null)
        {
            var text = TurkishText.ToUnicode(raw, true).Trim();
            if (text.Length > 0) return text;
        }

        return fallback;
    }

    private static bool UiBool(IDictionary<string, object?>? state, string key, bool fallback = false)
    {
        if (state is not null && state.TryGetValue(key, out var raw) && raw is not null)
            return PyText.Truthy(raw);
        return fallback;
    }

    private static int UiInt(IDictionary<string, object?>? state, string key, int fallback = 0)
    {
        // The value is parsed as invariant-culture text with any number style, then rounded with
        // Math.Round's default to-even rule, so 2.5 becomes 2 and 3.5 becomes 4. Unparseable text
        // returns the fallback.
        if (state is not null && state.TryGetValue(key, out var raw) && raw is not null
            && double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            return (int)Math.Round(value);
        return fallback;
    }

    private static List<string> UiStrList(IDictionary<string, object?>? state, string key)
    {
        if (state is null || !state.TryGetValue(key, out var raw) || raw is null)
            return [];
        // Empty strings are dropped and ordinal duplicates removed, keeping the first occurrence
        // order.
        return WL(raw).Select(WS).Where(s => s.Length > 0).Distinct(StringComparer.Ordinal).ToList();
    }
}
