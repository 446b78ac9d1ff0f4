/*
 * Renders one self-contained HTML page for the enterprise BIM audit studio: an inline stylesheet,
 * markup for a hero header, control strip, tab bars and four switchable sections, and two inline
 * scripts. Render walks the catalog's engine rows once, building a JSON item, a prebuilt table row
 * and run/flag counters for each engine, then rolls those items up per suite. The Append* helpers
 * each write one page region into the shared StringBuilder in page order. Engine items, suite
 * summaries, presets and the restored UI state are embedded as script globals. The page script
 * reads them to filter rows, fill the inspector and send commands to the WebView2 host, and every
 * command carries the current UI state so the next Render can restore it through uiState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Tools.ModelHealthAuditor;

namespace Veltavex.Tools.EnterpriseBimAuditor;

/// <summary>
/// Kurumsal BIM Denetçisi — 5 disiplin alt stüdyosu + Hub.
/// </summary>
public static class EnterpriseStudioHtml
{
    /// <summary>
    /// Runs the value through TurkishText.ToUnicode first, so the escaping also covers any text
    /// that conversion produces. The ampersand is replaced before the other characters; escaping it
    /// later would turn an already written "&amp;lt;" into "&amp;amp;lt;". Both quote kinds are
    /// escaped because most results land inside double-quoted attributes or single-quoted arguments
    /// in onclick handlers.
    /// </summary>
    private static string H(object? value) => TurkishText.ToUnicode(value, true).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");

    /// <summary>
    /// Hands EnterpriseEvidence.Or one getter for the row value and one for the fallback; a null
    /// fallback is replaced by an empty string before it is offered, so text fields such as
    /// purpose_tr fall back to "" while callers like title_tr pass the engine id.
    /// </summary>
    private static object Default(IDictionary<string, object?> row, string key, object? fallback = null)
        => EnterpriseEvidence.Or(() => EnterpriseEvidence.Get(row, key), () => fallback ?? "");

    /// <summary>JSON'u HTML scriptine gömerken U+2028/U+2029 ve scriptin her halükarda çakılmasını (kırık JS modu) ve olası manipülasyonu önlemek için unescape karakterleri kesin markup escape ile değiştirir.</summary>
    private static string ScriptJson(object? value)
        => Json.Serialize(value).Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("&", "\\u0026").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");

    /// <summary>
    /// Returns the trimmed text only when the state dictionary exists, contains the key, holds a
    /// non-null value and that value is non-blank after trimming; a stored "   " therefore yields
    /// the fallback, e.g. "all" for a filter, never an empty filter value.
    /// </summary>
    private static string UiStr(IDictionary<string, object?>? st, string key, string fallback = "")
        => st is not null && st.TryGetValue(key, out var v) && v is not null && EnterpriseEvidence.S(v).Trim().Length > 0
            ? EnterpriseEvidence.S(v).Trim() : fallback;

    /// <summary>
    /// A missing dictionary, a missing key or a null value gives the fallback; any other value goes
    /// through EnterpriseEvidence.B, so a stored false is kept even where the default is true, as
    /// with opt_zoom and opt_highlight.
    /// </summary>
    private static bool UiBool(IDictionary<string, object?>? st, string key, bool fallback = false)
        => st is not null && st.TryGetValue(key, out var v) && v is not null ? EnterpriseEvidence.B(v) : fallback;

    /// <summary>
    /// Converts the value to an invariant-culture string and parses it as a double with
    /// NumberStyles.Any before rounding, so the number 412.6 and the string "412.6" both give 413;
    /// text that does not parse, such as "top", returns the fallback. Math.Round without a mode
    /// rounds halves to even, so 2.5 gives 2.
    /// </summary>
    private static int UiInt(IDictionary<string, object?>? st, string key, int fallback = 0)
        => st is not null && st.TryGetValue(key, out var v) && v is not null && double.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? (int)Math.Round(d) : fallback;

    /// <summary>
    /// Builds the whole document in one call. synthesis supplies catalog_summary, the per-engine
    /// score, status and element-id maps, and the data for hotspots and the queue; health only
    /// supplies a fallback health_score. When uiState is given, its active_suite and selected_index
    /// override activeSuite and selectedIndex. When executedEngineIds is non-null it alone decides
    /// which engines count as run.
    /// </summary>
    public static string Render(
        IDictionary<string, object?> synthesis,
        IDictionary<string, object?>? health = null,
        string modelTitle = "Revit BIM Model",
        string banner = "",
        int selectedIndex = 0,
        ISet<string>? executedEngineIds = null,
        string activeSuite = "hub",
        IDictionary<string, object?>? uiState = null,
        IReadOnlyList<Dictionary<string, object?>>? historyEntries = null,
        string activeLang = "tr")
    {
        // Panel dili: "en" seçiliyse statik ve alt-araç etiketleri İngilizce; "tr" varsayılandır.
        var isEn = string.Equals((activeLang ?? "").Trim(), "en", StringComparison.OrdinalIgnoreCase);
        // Passed to every Append* helper as its T parameter, so all server-rendered labels follow
        // the same isEn decision as the script's entT helper.
        string Localize(string tr, string en) => isEn ? en : tr;
        // Replaced by an empty dictionary so the later health_score lookups need no null checks;
        // with it, a missing health simply means no fallback score.
        health ??= new Dictionary<string, object?>();
        // Uses the synthesis catalog_summary when one is present and otherwise the built-in
        // 75-engine catalog summary; its "engines" rows drive the main loop below.
        var catalog = EnterprisePortfolioRules.Dict(Default(synthesis, "catalog_summary", Enterprise75Catalog.GetEnterprise75CatalogSummary()));
        // The score map is keyed by engine id; an engine missing from it is read with a default of
        // 100 in the loop.
        var scores = EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(synthesis, "engine_scores_by_id"));
        // Status strings keyed by engine id; a value of NOT_RUN marks an engine as not run when no
        // executedEngineIds set is given, and any other recorded value overrides the status
        // computed from the score.
        var statuses = EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(synthesis, "engine_statuses_by_id"));
        // Element-id lists keyed by engine id; used for the table's focus targets and passed on to
        // AppendQueueSection for the queue's focus buttons.
        var idMap = EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(synthesis, "engine_element_ids_by_id"));
        // A suite saved in uiState wins over the activeSuite argument; the result goes through
        // NormalizeSuiteKey and is later compared with "hub", "bep", "all" or a suite Id.
        var normSuite = EnterpriseSuiteCatalog.NormalizeSuiteKey(UiStr(uiState, "active_suite", activeSuite));
        // Sections default to hub when the hub suite is active and to engines otherwise.
        var activeSection = UiStr(uiState, "active_section", normSuite == "hub" ? "hub" : "engines");
        // Only the five keys that have section tabs are accepted, compared ordinally, so "Hub" or
        // an unknown key from saved state is reset to the same default rather than leaving every
        // section hidden.
        if (!Enumerable.Contains(new[] { "hub", "engines", "hotspots", "queue", "all" }, activeSection, StringComparer.Ordinal))
        {
            activeSection = normSuite == "hub" ? "hub" : "engines";
        }

        // One dictionary per catalog row, serialized as the script's ENGINES array; an item's list
        // position equals its row's data-index, which the script uses to index ENGINES directly.
        var engineItems = new List<Dictionary<string, object?>>();
        // Prebuilt <tr> markup in the same order as engineItems, later joined into the engines
        // table by AppendEnginesSection.
        var tableRows = new List<string>();
        // Distinct domain names, compared ordinally, that become the options of the domain filter
        // select.
        var domains = new HashSet<string>(StringComparer.Ordinal);
        // Counters are accumulated during the engine-row loop so the suite cards
        // reflect the current on-demand scan scope.
        int executedCount = 0, modelFixExecuted = 0, auditStampsExecuted = 0, flaggedCount = 0;
        // Holds scores of executed engines only; their average becomes the overall score, so
        // engines not yet run never pull it down.
        var executedScores = new List<double>();
        // Rows are handled in catalog order, and that order fixes every engine index used by the
        // table, the JSON and the script.
        foreach (var row in EnterpriseEvidence.Rows(EnterpriseEvidence.Get(catalog, "engines")))
        {
            // Read before the Add further down, so the first engine gets index 0, the second 1,
            // and so on, matching the table row id eng-row-<index>.
            var engIndex = engineItems.Count;
            // A row without engine_id yields an empty string, and every later lookup by id uses
            // that empty string.
            var engineId = EnterpriseEvidence.S(Default(row, "engine_id"));
            // Engines without a domain are grouped under "general", which then also appears as a
            // domain filter option.
            var domain = EnterpriseEvidence.S(Default(row, "domain", "general"));
            domains.Add(domain);

            // Looks up the suite that owns this engine in the suite catalog; a null result means
            // no suite claims it.
            var suiteDef = EnterpriseSuiteCatalog.GetSuiteForEngine(engineId);
            // Engines with no owning suite get the suite id bep_governance, so they are still
            // grouped somewhere in the suite roll-up and the script's suite filter.
            var suiteId = suiteDef?.Id ?? "bep_governance";
            // Uses the owning suite's short title in the panel language and falls back to the
            // engine's domain when no suite was found.
            var suiteTitle = isEn ? suiteDef?.ShortTitleEn ?? domain : suiteDef?.ShortTitleTr ?? domain;

            // When the caller passes executedEngineIds, only ids in that set count as run,
            // whatever the status map says. Without it, an engine counts as run unless its
            // recorded status equals NOT_RUN ignoring case.
            var isExecuted = executedEngineIds is not null ? executedEngineIds.Contains(engineId) : !string.Equals(EnterpriseEvidence.S(EnterpriseEvidence.Get(statuses, engineId)), "NOT_RUN", StringComparison.OrdinalIgnoreCase);
            // An engine without a recorded score counts as a neutral 100.
            var score = EnterpriseEvidence.N(EnterpriseEvidence.Get(scores, engineId, 100));
            // A recorded status always wins; the computed value is only the Get fallback. For an
            // executed engine scoring 72 the fallback is WARNING (65 ≤ 72 < 85), 85 or more gives
            // PASS, below 65 gives CRITICAL, and an engine not run gets NOT_RUN.
            var status = EnterpriseEvidence.S(EnterpriseEvidence.Get(statuses, engineId, isExecuted
                ? (score >= 85.0 ? "PASS" : (score >= 65.0 ? "WARNING" : "CRITICAL"))
                : "NOT_RUN"));

            // Only run engines add to the scan count, the overall score and the flag count.
            if (isExecuted)
            {
                // Feeds the hero ring when no scores exist and the scanned-engine KPI on the hub.
                executedCount++;
                // Collected unrounded here; the overall score is rounded only once, after
                // averaging.
                executedScores.Add(score);

                // An executed engine is flagged by either a bad status or a score below 85, so
                // PASS with score 80 is flagged, and so is score 90 with status FAIL. The
                // per-suite flag count below checks only the score, so the two totals can differ.
                if (status is "CRITICAL" or "WARNING" or "FAIL" or "ERROR" || score < 85.0)
                    flaggedCount++;
            }

            // Keeps only items EnterpriseEvidence.B accepts, converts them to strings and drops
            // blank ones. The full list gives the target count, while only prefixes reach the
            // page: 20 ids in the JSON, 15 in button arguments and 4 in the preview text.
            var eids = EnterpriseEvidence.Items(EnterpriseEvidence.Get(idMap, engineId)).Where(EnterpriseEvidence.B).Select(EnterpriseEvidence.S).Where(s => s.Length > 0).ToList();
            // Comes from the catalog row, not the suite catalog; it decides whether Dry-Run and
            // Review Fix buttons appear and what data-rem says for the fixable filter.
            var supportsRem = EnterpriseEvidence.B(EnterpriseEvidence.Get(row, "supports_remediation"));
            // The remediation kind comes from the suite catalog by engine id; MODEL_FIX and
            // AUDIT_STAMP get their own badges and any other value is shown as audit only.
            var remKind = EnterpriseSuiteCatalog.GetRemediationKind(engineId);
            // These two counters grow for each catalog row whatever its run state, so the hub's
            // remediation-split KPI shows catalog-wide counts of model-fix and stamp engines.
            if (remKind == "MODEL_FIX") modelFixExecuted++;
            else if (remKind == "AUDIT_STAMP") auditStampsExecuted++;

            // Optional link to a dedicated tool; when it has a value, the JSON gets tool_id and
            // label and the row gets an open_dedicated_tool button.
            var dedTool = EnterpriseSuiteCatalog.GetDedicatedToolLink(engineId);

            // These keys are the fields the page script reads from ENGINES (engine_id, suite_id,
            // executed, score, element_ids, remediation_kind, supports_remediation, dedicated_tool
            // and the text shown in the inspector); renaming one here without changing the script
            // leaves that part of the page blank. The score is rounded to one decimal and
            // element_ids keeps at most 20 ids.
            engineItems.Add(new Dictionary<string, object?>
            {
                ["index"] = engIndex,
                ["engine_id"] = engineId,
                ["suite_id"] = suiteId,
                ["suite_title"] = suiteTitle,
                ["wave"] = Default(row, "wave", 0),
                ["domain"] = domain,
                ["title_tr"] = Default(row, "title_tr", engineId),
                ["purpose_tr"] = Default(row, "purpose_tr"),
                ["how_it_works_tr"] = Default(row, "how_it_works_tr"),
                ["target_elements_tr"] = Default(row, "target_elements_tr"),
                ["remediation_tr"] = Default(row, "remediation_tr"),
                ["standard"] = Default(row, "standard"),
                ["supports_remediation"] = supportsRem,
                ["remediation_kind"] = remKind,
                ["dedicated_tool"] = dedTool.HasValue ? new Dictionary<string, object?> { ["tool_id"] = dedTool.Value.Target, ["label"] = (isEn ? dedTool.Value.TitleEn : dedTool.Value.TitleTr) } : null,
                ["executed"] = isExecuted,
                ["status"] = status,
                ["score"] = PyText.Round(score, 1),
                ["element_ids"] = eids.Take(20).ToList(),
            });

            // CSS class for the status badge and score pill: pending when not run, otherwise pass
            // at 85 or more, warn from 65 up to below 85, and fail below 65, so 64.99 gives fail.
            var scoreClass = !isExecuted ? "pending" : (score >= 85.0 ? "pass" : (score >= 65.0 ? "warn" : "fail"));
            // Formatted with the invariant culture so 72.5 prints as "72.5/100" even when the
            // current culture would use a decimal comma.
            var scoreLabel = !isExecuted ? Localize("Beklemede", "Pending") : $"{score.ToString("0.0", CultureInfo.InvariantCulture)}/100";
            // Badge HTML chosen from the remediation kind, with the same three labels and classes
            // the script uses in the inspector.
            var remBadge = remKind == "MODEL_FIX" ? $@"<span class=""tag tag-fix"">{H(Localize("Model Düzeltmesi", "Model Fix"))}</span>" : (remKind == "AUDIT_STAMP" ? $@"<span class=""tag tag-stamp"">{H(Localize("Yorum Damgası", "Audit Stamp"))}</span>" : $@"<span class=""tag tag-audit"">{H(Localize("Salt Denetim", "Audit Only"))}</span>");
            // The button calls event.stopPropagation before triggerRevitAction so that clicking it
            // does not also fire the row's selectEngineRow handler.
            var dedStr = dedTool.HasValue ? string.Format(CultureInfo.InvariantCulture, " <button type=\"button\" class=\"tag tag-tool\" onclick=\"event.stopPropagation();triggerRevitAction('open_dedicated_tool','','{0}')\">{1}</button>", H(dedTool.Value.Target), H(isEn ? dedTool.Value.TitleEn : dedTool.Value.TitleTr)) : "";
            // Adds an optional-sheet/viewport tag for engines the suite catalog marks as heavy;
            // these match the opt-in checkbox in the control strip.
            var heavyFlag = EnterpriseSuiteCatalog.IsHeavySheetViewportEngine(engineId) ? " <span class=\"tag tag-heavy\">" + H(Localize("Pafta/VP (Opsiyonel)", "Sheet/VP (Optional)")) + "</span>" : "";
            // Up to 15 ids joined with commas and no spaces; this is the ids argument the row's
            // Focus and Dry-Run buttons send with the command.
            var idsCsv = string.Join(",", eids.Take(15));
            // Preview under the target count: the first four ids with a # prefix, e.g. "#101,
            // #102, #103, #104", or the Clean label when the engine has none.
            var firstIds = eids.Count > 0 ? string.Join(", ", eids.Take(4).Select(v => "#" + v)) : Localize("Temiz", "Clean");

            // Placeholder {0} is the engine index used in the row id, data-index and click
            // handlers; {1}–{6} fill the data- attributes filterRows reads; {7} is the full id
            // count. Invariant formatting keeps data-score as 72.5. In the Focus button template,
            // {{0}} survives the interpolation as {0} for the inner Format call, while the label
            // is interpolated at once. The checkbox and action cells stop propagation so they do
            // not select the row.
            tableRows.Add(string.Format(CultureInfo.InvariantCulture, @"<tr id=""eng-row-{0}"" class=""engine-row"" data-index=""{0}"" data-suite=""{1}"" data-domain=""{2}"" data-rem=""{3}"" data-rem-kind=""{4}"" data-executed=""{5}"" data-score=""{6:0.0}"" data-count=""{7}"" style=""cursor:pointer;"" onclick=""selectEngineRow({0})""><td style=""text-align:center;"" onclick=""event.stopPropagation();""><input type=""checkbox"" class=""eng-chk"" data-index=""{0}"" onchange=""updateCheckedBadge()"" /></td><td><span class=""badge {8}"">{9}</span></td><td><strong>{10}</strong><br/><span class=""ent-muted"" style=""font-size:11px;"">{11} &bull; <code>{12}</code></span><div style=""margin-top:4px;display:flex;gap:4px;flex-wrap:wrap;"">{13}{14}</div></td><td><span class=""score {8}"">{9}</span></td><td><strong>{7}</strong><br/><span class=""ent-muted"" style=""font-size:10.5px;"">{15}</span></td><td style=""white-space:nowrap;"" onclick=""event.stopPropagation();""><button type=""button"" class=""act-btn primary"" style=""padding:4px 8px;margin-right:4px;"" onclick=""selectEngineRow({0});triggerRevitAction('run_engine','{16}','{12}')"">{17}</button>{18}{19}</td></tr>",
                engIndex, H(suiteId), H(domain), supportsRem ? "1" : "0", H(remKind), isExecuted ? "1" : "0", score, eids.Count, scoreClass, H(scoreLabel),
                H(Default(row, "title_tr", engineId)), H(suiteTitle), H(engineId), remBadge + heavyFlag, dedStr, H(firstIds), H(idsCsv), H(Localize("Çalıştır", "Run")),
                eids.Count > 0 ? string.Format(CultureInfo.InvariantCulture, $@"<button type=""button"" class=""act-btn"" style=""padding:4px 8px;margin-right:4px;"" onclick=""selectEngineRow({{0}});triggerRevitAction('focus','{{1}}','{{2}}')"">{H(Localize("Odakla", "Focus"))}</button>", engIndex, H(idsCsv), H(engineId)) : "",
                supportsRem ? string.Format(CultureInfo.InvariantCulture, "<button type=\"button\" class=\"act-btn rem-btn\" style=\"padding:4px 8px;\" onclick=\"selectEngineRow({0});triggerRevitAction('dryrun_engine','{1}','{2}')\">Dry-Run</button>", engIndex, H(idsCsv), H(engineId)) : ""));
        }

        // Per-suite roll-up built after the loop from engineItems, one entry per suite in
        // EnterpriseSuiteCatalog.Suites order; it becomes ENT_SUITES in the script and the hub
        // cards.
        var suiteSummaries = new List<Dictionary<string, object?>>();
        // Only suites defined in the catalog get an entry; the "hub", "bep" and "all" keys have no
        // summary, which is why the script's findSuiteObj returns null for them.
        foreach (var s in EnterpriseSuiteCatalog.Suites)
        {
            // Matches engines by ordinal suite_id, so engines filed under the bep_governance
            // fallback only appear here if the catalog defines that suite.
            var suiteEngines = engineItems.Where(p => string.Equals(EnterpriseEvidence.S(p["suite_id"]), s.Id, StringComparison.Ordinal)).ToList();
            // Counts engines whose executed flag is set; zero here makes the hub card show
            // Pending.
            var sExec = suiteEngines.Count(p => EnterpriseEvidence.B(p["executed"]));
            // Averages the already one-decimal scores of executed engines and rounds again, e.g.
            // 80.0 and 91.0 give 85.5; with no executed engine the average is 0.0 rather than an
            // exception from Average on an empty sequence.
            var sAvg = sExec > 0 ? PyText.Round(suiteEngines.Where(p => EnterpriseEvidence.B(p["executed"])).Average(p => EnterpriseEvidence.N(p["score"])), 1) : 0.0;
            // Counts every engine in the suite with kind MODEL_FIX, run or not.
            var sModelFix = suiteEngines.Count(p => string.Equals(EnterpriseEvidence.S(p["remediation_kind"]), "MODEL_FIX", StringComparison.Ordinal));
            // Counts every engine in the suite with kind AUDIT_STAMP, run or not.
            var sStamps = suiteEngines.Count(p => string.Equals(EnterpriseEvidence.S(p["remediation_kind"]), "AUDIT_STAMP", StringComparison.Ordinal));
            // Here flagged means executed with a score below 85; unlike flaggedCount in the loop
            // it ignores the status text.
            var sFlagged = suiteEngines.Count(p => EnterpriseEvidence.B(p["executed"]) && EnterpriseEvidence.N(p["score"]) < 85.0);
            // AppendHubSection reads these keys by name and the script reads id, title,
            // short_title and desc from ENT_SUITES, so the key names must stay in step with both.
            suiteSummaries.Add(new Dictionary<string, object?>
            {
                ["id"] = s.Id, ["order"] = s.Order, ["title"] = isEn ? s.TitleEn : s.TitleTr, ["short_title"] = isEn ? s.ShortTitleEn : s.ShortTitleTr, ["desc"] = isEn ? s.DescriptionEn : s.DescriptionTr,
                ["icon"] = s.IconName, ["accent"] = s.AccentHex,
                ["total_count"] = suiteEngines.Count, ["executed_count"] = sExec, ["model_fix_count"] = sModelFix, ["stamp_count"] = sStamps, ["flagged_count"] = sFlagged, ["avg_score"] = sAvg,
            });
        }

        // Average of executed scores, e.g. 90, 70 and 80 give 80.0; with nothing executed it falls
        // back to health_score from health, or 0 when that is missing.
        double overallScore = executedScores.Count > 0 ? PyText.Round(executedScores.Average(), 1) : EnterpriseEvidence.N(EnterpriseEvidence.Get(health, "health_score", 0));
        // True when any engine ran or health holds a non-null health_score; it decides whether the
        // ring and the readiness KPI show a score or only a scan count.
        bool hasScores = executedScores.Count > 0 || EnterpriseEvidence.Get(health, "health_score") is not null;
        // Without scores the ring text is the scan count over a fixed 75, e.g. "0 / 75",
        // independent of how many rows the catalog actually has.
        var ringText = hasScores ? $"{overallScore.ToString("0.0", CultureInfo.InvariantCulture)}/100" : $"{executedCount} / 75";

        // Serialized as window.__ENT_INIT_STATE and read by the script at startup to restore
        // suite, section, filters, checkboxes, selection and scroll. selected_index is clamped
        // into 0..Count−1: with 75 engines a saved 90 becomes 74, and with no engines it becomes
        // 0. Checkbox defaults match the HTML, with zoom and highlight on.
        var init = new Dictionary<string, object?>
        {
            ["active_lang"] = isEn ? "en" : "tr",
            ["active_suite"] = normSuite,
            ["active_section"] = activeSection,
            ["search_query"] = UiStr(uiState, "search_query", ""),
            ["domain_filter"] = UiStr(uiState, "domain_filter", "all"),
            ["severity_filter"] = UiStr(uiState, "severity_filter", "all"),
            ["fixable_filter"] = UiStr(uiState, "fixable_filter", "all"),
            ["bep_profile"] = UiStr(uiState, "bep_profile", "all"),
            ["include_stamps"] = UiBool(uiState, "include_stamps", false),
            ["include_sheet_viewport"] = UiBool(uiState, "include_sheet_viewport", false),
            ["opt_zoom"] = UiBool(uiState, "opt_zoom", true),
            ["opt_sectionbox"] = UiBool(uiState, "opt_sectionbox", false),
            ["opt_isolate"] = UiBool(uiState, "opt_isolate", false),
            ["opt_highlight"] = UiBool(uiState, "opt_highlight", true),
            ["selected_index"] = Math.Max(0, Math.Min(UiInt(uiState, "selected_index", selectedIndex), Math.Max(0, engineItems.Count - 1))),
            ["scroll_y"] = UiInt(uiState, "scroll_y", 0),
            ["executed_count"] = executedCount, ["total_engines"] = engineItems.Count
        };

        // The whole page is written into this one builder in page order: head and stylesheet, then
        // body regions from the Append* helpers, then the data script and the behaviour script.
        var sb = new StringBuilder();
        // The html lang attribute follows the panel language. The stylesheet sets light-theme
        // custom properties on :root and overrides them under html.prm-dark or data-theme="dark";
        // --ent-sticky-top is the property the script rewrites so the sticky inspector stays below
        // a live banner.
        sb.Append("<!DOCTYPE html><html lang=\"").Append(isEn ? "en" : "tr").Append("\"><head><meta charset=\"utf-8\"><title>")
          .Append(H(modelTitle)).Append(" — ").Append(H(Localize("Enterprise BIM Auditor Studio", "Enterprise BIM Auditor Studio"))).Append("</title>")
          .Append(BrandAssetsHtml.RenderVeltavexFaviconLinkHtml())
          .Append("<style>")
          .Append(@"
  :root {
    --bg: #F4F7FB;
    --surface: #FFFFFF;
    --surface-alt: #F8FAFC;
    --ink: #0F172A;
    --muted: #475569;
    --line: #DCE3EC;
    --cobalt: #1763AB;
    --cobalt-hover: #124E8A;
    --blue-soft: #EFF6FF;
    --blue-line: #BFDBFE;
    --emerald: #047857;
    --emerald-bg: #ECFDF5;
    --emerald-line: #A7F3D0;
    --amber: #B45309;
    --amber-bg: #FFFBEB;
    --amber-line: #FDE68A;
    --rose: #DC2626;
    --rose-bg: #FEF2F2;
    --rose-line: #FECACA;
    --ent-sticky-top: 116px;
  }
  * { box-sizing: border-box; }
  body {
    margin: 0;
    font-family: 'Segoe UI', -apple-system, BlinkMacSystemFont, Roboto, sans-serif;
    background: var(--bg);
    color: var(--ink);
    -webkit-font-smoothing: antialiased;
  }
  .ent-wrap {
    max-width: 1480px;
    margin: 0 auto;
    padding: 14px 22px 48px 22px;
  }
  .ent-hero {
    background: linear-gradient(135deg, #0F172A 0%, #173E6E 60%, #1763AB 100%);
    color: #F8FAFC;
    border-radius: 13px;
    padding: 15px 20px;
    margin-bottom: 12px;
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 14px;
    box-shadow: 0 4px 14px rgba(15, 23, 42, 0.14);
  }
  .ent-hero-left { display: flex; align-items: center; gap: 14px; flex: 1; min-width: 280px; }
  .ent-brand-kicker {
    font-size: 10px;
    font-weight: 800;
    letter-spacing: 0.1em;
    text-transform: uppercase;
    color: #93C5FD;
    margin-bottom: 3px;
  }
  .ent-hero h1 { margin: 0 0 3px 0; font-size: 17.5px; font-weight: 700; color: #FFFFFF; }
  .ent-hero p { margin: 0; font-size: 12px; color: #CBD5E1; line-height: 1.35; }
  .ent-hero-right { display: flex; align-items: center; gap: 12px; flex-wrap: wrap; }
  .ent-score-ring {
    display: inline-flex;
    align-items: center;
    gap: 9px;
    padding: 5px 12px 5px 7px;
    border-radius: 999px;
    background: rgba(15, 23, 42, 0.55);
    border: 1px solid rgba(148, 163, 184, 0.35);
  }
  .ent-score-meta { display: flex; flex-direction: column; line-height: 1.15; }
  .ent-score-val { font-size: 13.5px; font-weight: 800; color: #FFFFFF; }
  .ent-score-sub { font-size: 10px; color: #CBD5E1; font-weight: 600; }

  .ent-export-wrap { position: relative; display: inline-block; }
  .ent-export-btn {
    display: inline-flex;
    align-items: center;
    gap: 6px;
    padding: 8px 13px;
    border-radius: 8px;
    border: 1px solid rgba(191, 219, 254, 0.5);
    background: rgba(255, 255, 255, 0.14);
    color: #FFFFFF;
    font-size: 12px;
    font-weight: 700;
    cursor: pointer;
  }
  .ent-export-btn:hover { background: rgba(255, 255, 255, 0.24); }
  .ent-export-menu {
    display: none;
    position: absolute;
    right: 0;
    top: calc(100% + 6px);
    min-width: 245px;
    background: var(--surface);
    border: 1px solid #CBD5E1;
    border-radius: 10px;
    padding: 6px;
    box-shadow: 0 12px 28px rgba(15, 23, 42, 0.22);
    z-index: 950;
  }
  .ent-export-menu.open { display: flex; flex-direction: column; gap: 2px; }
  .ent-export-item {
    display: flex;
    align-items: center;
    gap: 8px;
    width: 100%;
    text-align: left;
    border: none;
    background: transparent;
    color: var(--ink);
    padding: 7px 10px;
    border-radius: 7px;
    font-size: 12px;
    font-weight: 600;
    cursor: pointer;
  }
  .ent-export-item:hover { background: var(--blue-soft); color: var(--cobalt); }
  .ent-export-sep { height: 1px; background: var(--line); margin: 4px 6px; }

  .ent-control-strip {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 8px 14px;
    margin-bottom: 12px;
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 10px;
  }
  .ent-cam-opts { display: flex; align-items: center; gap: 12px; flex-wrap: wrap; font-size: 11.5px; color: var(--ink); }
  .ent-cam-opts label { cursor: pointer; display: inline-flex; align-items: center; gap: 4px; font-weight: 600; }
  .ent-stamp-toggle {
    font-size: 11px;
    font-weight: 700;
    color: #92400E;
    background: #FFFBEB;
    border: 1px solid #FDE68A;
    padding: 4px 9px;
    border-radius: 6px;
  }
  .ent-queue-bar { display: flex; align-items: center; gap: 6px; flex-wrap: wrap; }

  .ent-banner {
    border-radius: 10px;
    padding: 10px 15px;
    margin-bottom: 12px;
    font-size: 12.5px;
    font-weight: 700;
    background: var(--emerald-bg);
    border: 1px solid var(--emerald-line);
    border-left: 5px solid #059669;
    color: #065F46;
  }
  .ent-banner.ent-banner-err {
    background: var(--rose-bg);
    border-color: var(--rose-line);
    border-left-color: var(--rose);
    color: #991B1B;
  }

  .ent-suite-bar, .ent-tabs-bar {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 8px 12px;
    margin-bottom: 12px;
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 8px;
  }
  .tab-group { display: flex; flex-wrap: wrap; gap: 6px; align-items: center; }
  .ent-suite-tab, .tab-btn {
    display: inline-flex;
    align-items: center;
    gap: 5px;
    border: 1px solid var(--line);
    background: var(--surface-alt);
    color: var(--ink);
    padding: 6px 11px;
    border-radius: 7px;
    font-size: 11.5px;
    font-weight: 700;
    cursor: pointer;
  }
  .ent-suite-tab:hover, .tab-btn:hover { background: var(--blue-soft); border-color: #93C5FD; color: var(--cobalt); }
  .ent-suite-tab.active, .tab-btn.active { background: var(--cobalt); color: #FFFFFF; border-color: var(--cobalt); }

  .kpi-strip {
    display: grid;
    grid-template-columns: repeat(auto-fit, minmax(210px, 1fr));
    gap: 12px;
    margin-bottom: 14px;
  }
  .kpi-card {
    background: var(--surface);
    border: 1px solid var(--line);
    border-top: 3px solid var(--cobalt);
    border-radius: 10px;
    padding: 12px 14px;
    box-shadow: 0 1px 2px rgba(15, 23, 42, 0.04);
  }
  .kpi-card.ok { border-top-color: #059669; }
  .kpi-card.warn { border-top-color: #D97706; }
  .kpi-card.crit { border-top-color: var(--rose); }
  .kpi-label { font-size: 10.5px; font-weight: 700; text-transform: uppercase; letter-spacing: 0.05em; color: var(--muted); }
  .kpi-value { font-size: 22px; font-weight: 800; color: var(--ink); margin: 3px 0; }
  .kpi-sub { font-size: 11px; color: var(--muted); }

  .ent-hub-grid {
    display: grid;
    grid-template-columns: repeat(auto-fit, minmax(310px, 1fr));
    gap: 14px;
    margin-bottom: 16px;
  }
  .ent-hub-card {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 12px;
    padding: 14px 16px;
    display: flex;
    flex-direction: column;
    gap: 9px;
    box-shadow: 0 2px 6px rgba(15, 23, 42, 0.04);
    transition: border-color 0.15s ease, transform 0.12s ease;
  }
  .ent-hub-card:hover { border-color: #93C5FD; transform: translateY(-1px); }
  .ent-hub-head { display: flex; justify-content: space-between; align-items: flex-start; gap: 10px; }
  .ent-hub-ico {
    width: 34px;
    height: 34px;
    border-radius: 9px;
    display: inline-flex;
    align-items: center;
    justify-content: center;
    background: var(--blue-soft);
    flex-shrink: 0;
  }
  .ent-hub-title { margin: 0; font-size: 14px; font-weight: 800; color: var(--ink); }
  .ent-hub-desc { margin: 0; font-size: 11.5px; color: var(--muted); line-height: 1.4; }
  .ent-hub-meta { display: flex; gap: 6px; flex-wrap: wrap; }
  .ent-hub-track { height: 6px; background: #E2E8F0; border-radius: 999px; overflow: hidden; }
  .ent-hub-actions { display: flex; gap: 8px; margin-top: auto; flex-wrap: wrap; }

  .ent-card {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 13px 16px;
    margin-bottom: 14px;
  }
  .ent-card-head {
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 8px;
    margin-bottom: 10px;
  }
  .ent-card-title { font-size: 13px; font-weight: 700; color: var(--ink); }
  .ent-muted { color: var(--muted); }
  .ent-suite-card {
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 10px;
    background: var(--surface);
    border: 1px solid var(--line);
    border-left: 4px solid var(--cobalt);
    border-radius: 10px;
    padding: 12px 15px;
    margin-bottom: 12px;
  }
  .ent-dryrun-card {
    background: var(--surface-alt);
    border: 1px solid #CBD5E1;
    border-left: 4px solid #0284C7;
    border-radius: 10px;
    padding: 12px 15px;
    margin-bottom: 12px;
  }
  .ent-conflict-box {
    margin-top: 8px;
    padding: 8px 10px;
    background: #FFF7ED;
    border: 1px solid #FDBA74;
    border-radius: 7px;
    font-size: 12px;
    color: #9A3412;
  }
  .ent-trend-svg { display: block; border-radius: 6px; border: 1px solid var(--blue-line); }
  .ent-trend-bg { fill: #FFFFFF; }
  .ent-trend-title { fill: #0F172A; }
  .ent-trend-legend { fill: #475569; }

  .toolbar {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 10px 14px;
    margin-bottom: 12px;
    display: flex;
    flex-wrap: wrap;
    gap: 8px;
    align-items: center;
    justify-content: space-between;
  }
  .filter-controls { display: flex; gap: 7px; align-items: center; flex-wrap: wrap; }
  .search-input, .sev-select {
    padding: 6px 10px;
    border: 1px solid #CBD5E1;
    border-radius: 7px;
    font-size: 12px;
    background: #FFFFFF;
    color: var(--ink);
  }
  .search-input { min-width: 215px; }

  .split-workspace {
    display: grid;
    grid-template-columns: minmax(0, 1.6fr) minmax(350px, 0.95fr);
    gap: 14px;
    align-items: start;
    margin-bottom: 20px;
  }
  @media (max-width: 1120px) { .split-workspace { grid-template-columns: 1fr; } }
  .inspector-dock {
    position: sticky;
    top: var(--ent-sticky-top, 116px);
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 13px 15px;
    box-shadow: 0 2px 6px rgba(15, 23, 42, 0.05);
  }
  .table-card {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    overflow: auto;
  }
  table { width: 100%; border-collapse: collapse; font-size: 12px; }
  th {
    background: var(--surface-alt);
    color: var(--ink);
    text-align: left;
    padding: 9px 10px;
    font-weight: 700;
    font-size: 10.5px;
    text-transform: uppercase;
    border-bottom: 1px solid var(--line);
  }
  td { padding: 9px 10px; border-bottom: 1px solid #F1F5F9; vertical-align: top; }
  tr:hover td { background: var(--surface-alt); }
  tr.ent-row-active td { background: var(--blue-soft); }

  .badge, .tag, .std-pill, .score {
    padding: 2px 7px;
    border-radius: 4px;
    font-size: 10.5px;
    font-weight: 700;
    display: inline-flex;
    align-items: center;
    gap: 3px;
  }
  .std-pill { background: var(--blue-soft); color: #1E40AF; border: 1px solid var(--blue-line); }
  .score.pass { background: #ECFDF5; color: #065F46; border: 1px solid #A7F3D0; }
  .score.warn { background: #FFFBEB; color: #92400E; border: 1px solid #FDE68A; }
  .score.fail { background: #FEF2F2; color: #991B1B; border: 1px solid #FECACA; }
  .score.pending { background: #E2E8F0; color: #475569; border: 1px solid #CBD5E1; }
  .tag-fix { background: #DCFCE7; color: #166534; border: 1px solid #86EFAC; }
  .tag-stamp { background: #FEF3C7; color: #92400E; border: 1px solid #FCD34D; }
  .tag-audit { background: #F1F5F9; color: #475569; border: 1px solid #CBD5E1; }
  .tag-heavy { background: #EFF6FF; color: #1D4ED8; border: 1px dashed #93C5FD; }
  .ent-sheet-toggle {
    font-size: 11px;
    font-weight: 700;
    color: #1D4ED8;
    background: #EFF6FF;
    border: 1px dashed #93C5FD;
    padding: 4px 8px;
    border-radius: 6px;
    display: inline-flex;
    align-items: center;
    gap: 5px;
    cursor: pointer;
  }
  .tag-tool { background: #EFF6FF; color: #1D4ED8; border: 1px solid #93C5FD; cursor: pointer; }
  .tag-tool:hover { background: #DBEAFE; }

  .act-btn, .action-btn {
    display: inline-flex;
    align-items: center;
    justify-content: center;
    gap: 4px;
    text-decoration: none;
    padding: 6px 10px;
    border-radius: 6px;
    font-size: 11px;
    font-weight: 700;
    cursor: pointer;
    border: 1px solid #CBD5E1;
    background: var(--surface-alt);
    color: var(--ink);
    white-space: nowrap;
  }
  .act-btn:hover, .action-btn:hover { background: var(--blue-soft); border-color: #93C5FD; color: var(--cobalt); }
  .act-btn.primary, .action-btn.primary { background: var(--cobalt); color: #FFFFFF; border-color: var(--cobalt); }
  .act-btn.primary:hover, .action-btn.primary:hover { background: var(--cobalt-hover); color: #FFFFFF; }
  .act-btn.rem-btn, .action-btn.success { background: #047857; color: #FFFFFF; border-color: #047857; }
  .act-btn.rem-btn:hover, .action-btn.success:hover { background: #065F46; color: #FFFFFF; }

  #toast {
    position: fixed;
    bottom: 20px;
    right: 24px;
    background: #0F172A;
    color: #FFFFFF;
    padding: 9px 15px;
    border-radius: 8px;
    font-size: 12px;
    font-weight: 600;
    display: none;
    z-index: 999;
    box-shadow: 0 4px 12px rgba(0, 0, 0, 0.22);
  }

  html.prm-dark, html[data-theme=""dark""] {
    --bg: #0B111E;
    --surface: #111927;
    --surface-alt: #172235;
    --ink: #F8FAFC;
    --muted: #CBD5E1;
    --line: #263449;
    --blue-soft: #172554;
    --blue-line: #2563EB;
  }
  html.prm-dark body, html[data-theme=""dark""] body { background: #0B111E !important; color: #F8FAFC !important; }
  html.prm-dark .ent-control-strip, html[data-theme=""dark""] .ent-control-strip,
  html.prm-dark .ent-suite-bar, html[data-theme=""dark""] .ent-suite-bar,
  html.prm-dark .ent-tabs-bar, html[data-theme=""dark""] .ent-tabs-bar,
  html.prm-dark .kpi-card, html[data-theme=""dark""] .kpi-card,
  html.prm-dark .ent-hub-card, html[data-theme=""dark""] .ent-hub-card,
  html.prm-dark .ent-card, html[data-theme=""dark""] .ent-card,
  html.prm-dark .ent-suite-card, html[data-theme=""dark""] .ent-suite-card,
  html.prm-dark .ent-dryrun-card, html[data-theme=""dark""] .ent-dryrun-card,
  html.prm-dark .toolbar, html[data-theme=""dark""] .toolbar,
  html.prm-dark .inspector-dock, html[data-theme=""dark""] .inspector-dock,
  html.prm-dark .table-card, html[data-theme=""dark""] .table-card {
    background: #111927 !important; border-color: #263449 !important; color: #F8FAFC !important;
  }
  html.prm-dark th, html[data-theme=""dark""] th {
    background: #172235 !important; border-color: #263449 !important; color: #E2E8F0 !important;
  }
  html.prm-dark td, html[data-theme=""dark""] td { border-bottom-color: #1E293B !important; color: #E2E8F0 !important; }
  html.prm-dark tr.ent-row-active td, html[data-theme=""dark""] tr.ent-row-active td { background: #172554 !important; }
  html.prm-dark .search-input, html[data-theme=""dark""] .search-input,
  html.prm-dark .sev-select, html[data-theme=""dark""] .sev-select {
    background: #0F172A !important; color: #F8FAFC !important; border-color: #334155 !important;
  }
  html.prm-dark .ent-suite-tab:not(.active), html[data-theme=""dark""] .ent-suite-tab:not(.active),
  html.prm-dark .tab-btn:not(.active), html[data-theme=""dark""] .tab-btn:not(.active),
  html.prm-dark .act-btn:not(.primary):not(.rem-btn), html[data-theme=""dark""] .act-btn:not(.primary):not(.rem-btn),
  html.prm-dark .action-btn:not(.primary):not(.success), html[data-theme=""dark""] .action-btn:not(.primary):not(.success) {
    background: #1E293B !important; color: #E2E8F0 !important; border-color: #334155 !important;
  }
  html.prm-dark .ent-export-menu, html[data-theme=""dark""] .ent-export-menu {
    background: #111927 !important; border-color: #334155 !important;
  }
  html.prm-dark .ent-export-item, html[data-theme=""dark""] .ent-export-item { color: #E2E8F0 !important; }
  html.prm-dark .ent-export-item:hover, html[data-theme=""dark""] .ent-export-item:hover { background: #1E293B !important; color: #93C5FD !important; }
  html.prm-dark .ent-stamp-toggle, html[data-theme=""dark""] .ent-stamp-toggle {
    background: #291C08 !important; color: #FDE68A !important; border-color: #D97706 !important;
  }
  html.prm-dark .ent-banner, html[data-theme=""dark""] .ent-banner { background: #052E16 !important; border-color: #166534 !important; color: #A7F3D0 !important; }
  html.prm-dark .ent-banner.ent-banner-err, html[data-theme=""dark""] .ent-banner.ent-banner-err { background: #2D0E12 !important; border-color: #DC2626 !important; color: #FECACA !important; }
  html.prm-dark .ent-conflict-box, html[data-theme=""dark""] .ent-conflict-box { background: #291C08 !important; border-color: #D97706 !important; color: #FDE68A !important; }
  html.prm-dark .score.pending, html[data-theme=""dark""] .score.pending { background: #334155 !important; color: #CBD5E1 !important; }
  html.prm-dark .tag-fix, html[data-theme=""dark""] .tag-fix { background: #064E3B !important; color: #A7F3D0 !important; border-color: #10B981 !important; }
  html.prm-dark .tag-stamp, html[data-theme=""dark""] .tag-stamp { background: #291C08 !important; color: #FDE68A !important; border-color: #D97706 !important; }
  html.prm-dark .tag-audit, html[data-theme=""dark""] .tag-audit { background: #1E293B !important; color: #CBD5E1 !important; border-color: #475569 !important; }
  html.prm-dark .tag-heavy, html[data-theme=""dark""] .tag-heavy,
  html.prm-dark .ent-sheet-toggle, html[data-theme=""dark""] .ent-sheet-toggle {
    background: #172554 !important; color: #BFDBFE !important; border-color: #3B82F6 !important;
  }
  html.prm-dark .std-pill, html[data-theme=""dark""] .std-pill { background: #172554 !important; color: #93C5FD !important; border-color: #2563EB !important; }
  html.prm-dark .ent-trend-svg, html[data-theme=""dark""] .ent-trend-svg { border-color: #334155 !important; }
  html.prm-dark .ent-trend-bg, html[data-theme=""dark""] .ent-trend-bg { fill: #0F172A !important; }
  html.prm-dark .ent-trend-title, html[data-theme=""dark""] .ent-trend-title { fill: #F8FAFC !important; }
  html.prm-dark .ent-trend-legend, html[data-theme=""dark""] .ent-trend-legend { fill: #CBD5E1 !important; }
")
          .Append("</style></head><body><div class=\"ent-wrap\">\n");

        // Hero header with title, live status line, score ring and the reports/export menu.
        AppendHero(sb, modelTitle, banner, overallScore, hasScores, ringText, executedCount, Localize);
        // Control strip with the viewport and opt-in checkboxes and the Prev/Next stepper,
        // followed by the action result banner.
        AppendControlStrip(sb, banner, Localize);
        // Suite tab bar and section tab bar; the active classes set here are re-applied by the
        // script at startup.
        AppendSuiteAndSectionBars(sb, normSuite, activeSection, isEn, Localize);
        // Hub section with KPI cards, optional history trend, one card per suite and the BEP/RIBA
        // quick-run buttons.
        AppendHubSection(sb, activeSection, suiteSummaries, executedCount, overallScore, hasScores, modelFixExecuted, auditStampsExecuted, flaggedCount, historyEntries, isEn, Localize);
        // Engines section with the suite header card, filter toolbar, dry-run panel, engine table
        // and inspector dock.
        AppendEnginesSection(sb, activeSection, domains, tableRows, isEn, Localize);
        // Multi-engine hotspot table built from synthesis.
        AppendHotspotsSection(sb, activeSection, synthesis, Localize);
        // Prioritized remediation queue, which also needs idMap to fill each row's focus ids.
        AppendQueueSection(sb, activeSection, synthesis, idMap, Localize);

        // The toast element sits outside ent-wrap; the first script block only defines data
        // globals so that the behaviour script that follows can read them while it initializes.
        sb.Append("</div><div id=\"toast\"></div>\n<script>\n");
        sb.Append("var ENGINES = ").Append(ScriptJson(engineItems)).Append(";\n");
        // The script looks suites up by id in this array for titles, descriptions and the command
        // bar label.
        sb.Append("var ENT_SUITES = ").Append(ScriptJson(suiteSummaries)).Append(";\n");
        // Preset profiles are indexed in the script by the bepProfileSelect option values, and
        // each entry's engine_ids and title_tr are read for filtering, scoping and toasts.
        sb.Append("var ENT_PRESETS = ").Append(ScriptJson(EnterpriseStudio.BuildPresetProfiles())).Append(";\n");
        // A null banner is serialized as an empty string, which the startup code treats as no
        // banner.
        sb.Append("var INITIAL_ACTION_BANNER = ").Append(ScriptJson(banner ?? "")).Append(";\n");
        // The initial state dictionary built above; the behaviour script falls back to an empty
        // object when it is absent.
        sb.Append("window.__ENT_INIT_STATE = ").Append(ScriptJson(init)).Append(";\n");
        // Türkçe duyarlı arama: küçük harfe çevirme (İ/I/ı kuralları dahil) ve eşleşmezse ASCII katlamalı ikinci deneme.
        sb.Append("window.__prmTrLower=function(s){return String(s==null?'':s).replace(/i\\u0307/g,'i').replace(/I\\u0307/g,'i').replace(/\\u0130/g,'i').replace(/I/g,'\\u0131').replace(/\\u015e/g,'\\u015f').replace(/\\u011e/g,'\\u011f').replace(/\\u00dc/g,'\\u00fc').replace(/\\u00d6/g,'\\u00f6').replace(/\\u00c7/g,'\\u00e7').toLowerCase().replace(/\\u0307/g,'');};");
        // Diyakritik katlama: ASCII klavyeyle yazılan aramalar Türkçe metinle de eşleşir.
        sb.Append("window.__prmTrAscii=function(s){return window.__prmTrLower(s).replace(/\\u0131/g,'i').replace(/\\u015f/g,'s').replace(/\\u011f/g,'g').replace(/\\u00fc/g,'u').replace(/\\u00f6/g,'o').replace(/\\u00e7/g,'c').replace(/[\\u00e2\\u00c2]/g,'a').replace(/[\\u00ee\\u00ce]/g,'i').replace(/[\\u00fb\\u00db]/g,'u');};");
        sb.Append("window.__prmTrMatch=function(hay,needle){var q=String(needle==null?'':needle).trim();if(!q)return true;"
            + "var hl=window.__prmTrLower(hay),ql=window.__prmTrLower(q);if(hl.indexOf(ql)!==-1)return true;"
            + "return window.__prmTrAscii(hay).indexOf(window.__prmTrAscii(q))!==-1;};");
        sb.Append("\n</script>\n<script>\n");
        // The script keeps currentSuite, currentSection and currentIdx as shared state. filterRows
        // combines suite, domain, severity (below 65, 65 up to 85, 85 and up, or not run), fix
        // kind, BEP profile and text, then reselects the current row or, when it is hidden, the
        // first visible one. selectEngineRow redraws the inspector from ENGINES.
        // __enterpriseResult shows the banner and, when dry_run_steps arrive, fills the dry-run
        // table, conflict list and apply button, then switches to the engines section.
        sb.Append(@"
  var entInit = (typeof window !== 'undefined' && window.__ENT_INIT_STATE) ? window.__ENT_INIT_STATE : {};
  var entIsEn = String(entInit.active_lang || 'tr').toLowerCase() === 'en';
  function entT(tr, en) { return entIsEn ? en : tr; }

  var currentSuite = String(entInit.active_suite || 'hub');
  var currentSection = String(entInit.active_section || (currentSuite === 'hub' ? 'hub' : 'engines'));
  var currentIdx = Number(entInit.selected_index || 0);
  if (!Number.isFinite(currentIdx) || currentIdx < 0) currentIdx = 0;

  var __icoPlay = '<svg class=""prm-ico"" width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round""><polygon points=""6 3 20 12 6 21 6 3""/></svg>';
  var __icoFlask = '<svg class=""prm-ico"" width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round""><path d=""M9 3h6""/><path d=""M10 3v5l-5 9a2 2 0 0 0 1.7 3h10.6a2 2 0 0 0 1.7-3l-5-9V3""/></svg>';
  var __icoTarget = '<svg class=""prm-ico"" width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round""><circle cx=""12"" cy=""12"" r=""9""/><circle cx=""12"" cy=""12"" r=""4""/></svg>';
  var __icoEye = '<svg class=""prm-ico"" width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round""><path d=""M1 12s4-8 11-8 11 8 11 8-4 8-11 8-11-8-11-8z""/><circle cx=""12"" cy=""12"" r=""3""/></svg>';
  var __icoBox = '<svg class=""prm-ico"" width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round""><path d=""M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z""/></svg>';
  var __icoBolt = '<svg class=""prm-ico"" width=""14"" height=""14"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round""><polygon points=""13 2 3 14 12 14 11 22 21 10 12 10 13 2""/></svg>';

  function escHtml(v) {
    return String(v == null ? '' : v)
      .replace(/&/g, '&amp;')
      .replace(/</g, '&lt;')
      .replace(/>/g, '&gt;')
      .replace(/""/g, '&quot;')
      .replace(/'/g, '&#39;');
  }

  function syncEntStickyTop() {
    try {
      var banner = document.getElementById('prm-live-op-banner');
      if (!banner || typeof banner.getBoundingClientRect !== 'function') return;
      var rect = banner.getBoundingClientRect();
      if (!rect || !Number.isFinite(rect.height) || rect.height <= 0) return;
      var topPx = Math.max(96, Math.min(220, Math.round(rect.height + 14)));
      if (document.documentElement && document.documentElement.style && typeof document.documentElement.style.setProperty === 'function') {
        document.documentElement.style.setProperty('--ent-sticky-top', topPx + 'px');
      }
    } catch (e) {}
  }

  function toggleEntExportMenu(forceState) {
    var menu = document.getElementById('entExportMenu');
    if (!menu || !menu.classList) return;
    if (typeof forceState === 'boolean') menu.classList.toggle('open', forceState);
    else menu.classList.toggle('open');
  }

  function showToast(msg) {
    var toast = document.getElementById('toast');
    if (!toast) return;
    toast.textContent = String(msg || '');
    toast.style.display = 'block';
    if (typeof clearTimeout === 'function') clearTimeout(window.__entToastTimer);
    if (typeof setTimeout === 'function') {
      window.__entToastTimer = setTimeout(function () { toast.style.display = 'none'; }, 4200);
    }
  }

  function getViewportOptionsExtra(baseExtra) {
    var z = document.getElementById('optZoom');
    var sb = document.getElementById('optSectionBox');
    var iso = document.getElementById('optIsolate');
    var hl = document.getElementById('optHighlight');
    var flags = [
      'zoom=' + (!z || z.checked ? '1' : '0'),
      'sectionbox=' + (sb && sb.checked ? '1' : '0'),
      'isolate=' + (iso && iso.checked ? '1' : '0'),
      'highlight=' + (!hl || hl.checked ? '1' : '0')
    ].join(';');
    return baseExtra ? (baseExtra + ';' + flags) : flags;
  }

  function findSuiteObj(suiteId) {
    if (typeof ENT_SUITES !== 'object' || !Array.isArray(ENT_SUITES)) return null;
    for (var i = 0; i < ENT_SUITES.length; i++) {
      if (ENT_SUITES[i].id === suiteId) return ENT_SUITES[i];
    }
    return null;
  }

  window.__entCollectUiState = function () {
    var val = function (id, fb) { var e = document.getElementById(id); return e ? (e.value || fb) : fb; };
    var chk = function (id, fb) { var e = document.getElementById(id); return e ? !!e.checked : fb; };
    var sy = (typeof window !== 'undefined' && Number.isFinite(Number(window.scrollY))) ? Math.round(Number(window.scrollY)) : 0;
    return {
      active_suite: currentSuite,
      active_section: currentSection,
      search_query: val('searchInput', ''),
      domain_filter: val('domainSelect', 'all'),
      severity_filter: val('severitySelect', 'all'),
      fixable_filter: val('fixableSelect', 'all'),
      bep_profile: val('bepProfileSelect', 'all'),
      include_stamps: chk('optIncludeStamps', false),
      include_sheet_viewport: chk('optIncludeSheetViewport', false),
      selected_index: currentIdx,
      scroll_y: sy
    };
  };

  window.__entHumanizeAction = function (action) {
    var map = {
      refresh: entT('Tüm 75 BIM motoru çalıştırılıyor...', 'Running all 75 BIM engines...'),
      run_suite: entT('Seçili disiplin paketi taranıyor...', 'Scanning active discipline suite...'),
      run_stage: entT('Seçili aşama taranıyor...', 'Scanning active stage...'),
      run_engine: entT('BIM motoru çalıştırılıyor...', 'Running BIM engine...'),
      run_batch_engines: entT('Seçili motorlar çalıştırılıyor...', 'Running selected engines...'),
      run_bep_profile: entT('BEP / RIBA profili çalıştırılıyor...', 'Running BEP / RIBA profile...'),
      dryrun_engine: entT('Dry-Run simülasyonu hazırlanıyor...', 'Preparing Dry-Run preview...'),
      dryrun_batch_engines: entT('Toplu Dry-Run çakışma analizi hazırlanıyor...', 'Preparing batch Dry-Run preview...'),
      remediate_engine: entT('Motor düzeltmesi inceleniyor...', 'Preparing engine remediation...'),
      remediate_batch_engines: entT('Seçili motor düzeltmeleri inceleniyor...', 'Preparing batch remediation...'),
      remediate_model_fixes: entT('Güvenli model düzeltmeleri hazırlanıyor...', 'Preparing safe model fixes...'),
      remediate_all: entT('Toplu onarım inceleniyor...', 'Preparing full remediation review...')
    };
    return map[String(action || '').toLowerCase()] || entT('Enterprise BIM işlemi yürütülüyor...', 'Running Enterprise BIM command...');
  };

  window.__enterpriseRoute = function (uri) {
    var u = new URL(uri);
    var p = {
      ids: u.searchParams.get('ids') || '',
      extra: u.searchParams.get('extra') || '',
      index: u.searchParams.get('idx') || String(currentIdx)
    };
    var action = u.searchParams.get('cmd') || u.hostname || 'focus';
    if (action === 'toggle_classic_wpf' || action === 'toggle_classic' || action === 'open_classic') {
      if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
        window.chrome.webview.postMessage(JSON.stringify({ cmd: 'open_classic' }));
      }
      return false;
    }
    if (typeof window.__entCollectUiState === 'function') {
      try {
        var st = window.__entCollectUiState();
        if (st && typeof st === 'object') {
          for (var k in st) {
            if (Object.prototype.hasOwnProperty.call(st, k) && k !== 'ids' && k !== 'extra') p[k] = st[k];
          }
        }
      } catch (e) {}
    }
    if (typeof window.__veltavexUpdateProgress === 'function') {
      try { window.__veltavexUpdateProgress(5, 100, window.__entHumanizeAction(action), 'running'); } catch (e) {}
    }
    if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
      window.chrome.webview.postMessage(JSON.stringify({ cmd: 'tool_action', sub_action: action, payload: p, callback: '__enterpriseResult' }));
    }
    return false;
  };

  window.__enterpriseResult = function (r) {
    if (!r) return;
    var msg = r.status_message_tr || r.message || '';
    if (typeof window.onRevitActionCompleted === 'function') window.onRevitActionCompleted(msg, r.ok !== false);
    var banner = document.getElementById('actionResultBanner');
    if (banner) {
      banner.style.display = 'block';
      if (banner.classList) banner.classList.toggle('ent-banner-err', r.ok === false);
    }
    if (r.selection_ids && typeof window.onRevitSelectionInspected === 'function') {
      window.onRevitSelectionInspected(r.selection_ids.join(','), msg);
    }
    if (Array.isArray(r.dry_run_steps)) {
      var panel = document.getElementById('entDryRunPanel');
      var sum = document.getElementById('entDryRunSummary');
      var host = document.getElementById('entDryRunBody');
      if (panel) panel.style.display = 'block';
      if (sum) sum.textContent = r.dry_run_summary || msg;
      if (host) {
        var html = '<table><thead><tr><th>' + escHtml(entT('Motor', 'Engine')) + '</th><th>' + escHtml(entT('Başlık', 'Title')) + '</th><th>' + escHtml(entT('Hedef', 'Targets')) + '</th><th>' + escHtml(entT('Örnek ID', 'Sample IDs')) + '</th><th>' + escHtml(entT('İşlem', 'Action')) + '</th></tr></thead><tbody>';
        for (var i = 0; i < r.dry_run_steps.length; i++) {
          var st = r.dry_run_steps[i];
          var sIds = String(st.sample_ids || '').replace(/\s+/g, '');
          var actCell = sIds ? ('<button type=""button"" class=""act-btn primary"" style=""padding:3px 8px;"" onclick=""triggerRevitAction(\'focus\', \'' + escHtml(sIds) + '\', \'\')"">' + escHtml(entT('Odakla', 'Focus')) + '</button>') : '-';
          html += '<tr><td><code>' + escHtml(st.engine_id) + '</code></td><td><strong>' + escHtml(st.title) + '</strong></td><td>' + Number(st.count || 0) + '</td><td><code>' + escHtml(st.sample_ids || '-') + '</code></td><td>' + actCell + '</td></tr>';
        }
        html += '</tbody></table>';
        if (Array.isArray(r.conflicts) && r.conflicts.length > 0) {
          html += '<div class=""ent-conflict-box""><strong>' + escHtml(entT('Çoklu-Motor Çakışma Uyarısı', 'Multi-Engine Conflict Warning')) + ' (' + r.conflicts.length + '):</strong> ';
          for (var c = 0; c < Math.min(r.conflicts.length, 8); c++) {
            var cf = r.conflicts[c];
            html += '<code>#' + escHtml(cf.element_id) + '</code> (' + escHtml((cf.engines || []).join(', ')) + ') ';
          }
          html += '</div>';
        }
        if (Array.isArray(r.target_engine_ids) && r.target_engine_ids.length > 0 && Number(r.total_targets || 0) > 0) {
          html += '<div style=""margin-top:8px;display:flex;gap:8px;""><button type=""button"" class=""act-btn rem-btn"" onclick=""triggerRevitAction(\'remediate_batch_engines\', \'\', \'' + escHtml(r.target_engine_ids.join(',')) + '\')"">' + escHtml(entT('İncelenen Onarımı Uygula', 'Apply Reviewed Remediation')) + ' (' + r.target_engine_ids.length + ')</button></div>';
        }
        host.innerHTML = html;
      }
      setSection('engines');
    }
  };

  window.onRevitActionCompleted = function (msg) {
    var txt = String(msg || entT('İşlem tamamlandı.', 'Operation completed.'));
    showToast(txt);
    var sub = document.getElementById('liveStatusSubtitle');
    if (sub) sub.innerHTML = '<strong>' + escHtml(entT('Canlı Durum', 'Live Status')) + ':</strong> ' + escHtml(txt);
    var ban = document.getElementById('actionResultBanner');
    var banTxt = document.getElementById('actionResultBannerText');
    if (ban && banTxt) {
      banTxt.textContent = txt;
      ban.style.display = 'block';
    }
  };

  window.onRevitSelectionInspected = function (idsCsv, msg) {
    var firstId = String(idsCsv || '').split(',')[0].trim();
    var sIn = document.getElementById('searchInput');
    if (sIn && firstId) {
      sIn.value = firstId;
      setSection('engines');
      filterRows();
    }
    window.onRevitActionCompleted(msg || (entT('Revit seçimi sorgulandı: #', 'Inspected Revit selection: #') + firstId));
  };

  window.onRevitEngineUpdated = function (engineId, newScore, idsCsv, msg) {
    if (typeof ENGINES !== 'undefined') {
      var cleanIds = String(idsCsv || '').split(',').map(function (s) { return s.trim(); }).filter(function (s) { return /^[1-9][0-9]*$/.test(s); });
      for (var i = 0; i < ENGINES.length; i++) {
        if (ENGINES[i].engine_id === engineId) {
          ENGINES[i].score = Number(newScore || 0);
          ENGINES[i].executed = true;
          ENGINES[i].element_ids = cleanIds;
          if (i === currentIdx) selectEngineRow(i);
          break;
        }
      }
    }
    if (msg) window.onRevitActionCompleted(msg);
  };

  function triggerRevitAction(cmd, ids, extra) {
    toggleEntExportMenu(false);
    var finalExtra = extra || '';
    if (cmd === 'focus' || cmd === 'sectionbox' || cmd === 'isolate' || cmd === 'select') {
      finalExtra = getViewportOptionsExtra(finalExtra);
    } else if (cmd === 'remediate_model_fixes' || cmd === 'remediate_all') {
      var stampChk = document.getElementById('optIncludeStamps');
      if (stampChk && stampChk.checked) {
        finalExtra = finalExtra ? (finalExtra + ';include_stamps=1') : 'include_stamps=1';
      }
    } else if (cmd === 'run_suite' || cmd === 'run_stage' || cmd === 'run_bep_profile' || cmd === 'refresh') {
      var shChk = document.getElementById('optIncludeSheetViewport');
      if (shChk && shChk.checked) {
        finalExtra = finalExtra ? (finalExtra + ';include_sheet_viewport=1') : 'include_sheet_viewport=1';
      }
    }
    var url = 'revit://veltavex?cmd=' + encodeURIComponent(cmd || 'focus') +
              '&ids=' + encodeURIComponent(ids || '') +
              '&extra=' + encodeURIComponent(finalExtra) +
              '&idx=' + encodeURIComponent(String(currentIdx));
    return window.__enterpriseRoute(url);
  }

  function setSection(secKey, btn) {
    currentSection = String(secKey || 'hub');
    var btns = document.querySelectorAll('#entSectionTabs .tab-btn');
    for (var i = 0; i < btns.length; i++) {
      var k = btns[i].getAttribute('data-sec');
      var act = btn ? (btns[i] === btn) : (k === currentSection);
      if (btns[i].classList) btns[i].classList.toggle('active', !!act);
    }
    var map = {
      'hub': document.getElementById('sec-hub'),
      'engines': document.getElementById('sec-engines'),
      'hotspots': document.getElementById('sec-hotspots'),
      'queue': document.getElementById('sec-queue')
    };
    for (var s in map) {
      if (map[s] && map[s].style) {
        map[s].style.display = (currentSection === 'all' || currentSection === s) ? 'block' : 'none';
      }
    }
    syncEntStickyTop();
  }

  function registerEnterpriseCommandBar() {
    var suite = findSuiteObj(currentSuite);
    var primaryLbl = entT('Tüm 75 Motoru Tara', 'Scan All 75 Engines');
    if (suite) primaryLbl = entT((suite.short_title + ' Tara'), ('Scan ' + suite.short_title));
    else if (currentSuite === 'bep') primaryLbl = entT('BEP Profilini Tara', 'Scan BEP Profile');
    var totalExec = Number(entInit.executed_count || 0);
    var cfg = {
      primary: {
        id: 'entBarRunSuite',
        label: primaryLbl,
        disabled: false,
        onClick: function () { runActiveEnterpriseSuite(); }
      },
      secondary: [
        { id: 'entBarDryRun', label: entT('Dry-Run Önizle', 'Dry-Run Preview'), onClick: function () { dryrunActiveSuite(); } },
        { id: 'entBarAutoFix', label: entT('Güvenli Model Onar', 'Safe Model Fix'), tone: 'success', onClick: function () { remediateActiveSuiteSafe(); } },
        { id: 'entBarSelection', label: entT('Seçimi Sorgula', 'Inspect Selection'), onClick: function () { triggerRevitAction('inspect_revit_selection', '', ''); } },
        { id: 'entBarReset', label: entT('Görünümü Sıfırla', 'Reset View'), onClick: function () { triggerRevitAction('reset_view', '', ''); } }
      ],
      syncText: entT('Taranan: ' + totalExec + ' / 75 Motor', 'Scanned: ' + totalExec + ' / 75 Engines'),
      syncTone: totalExec === 0 ? 'pending' : 'idle'
    };
    if (typeof window !== 'undefined') {
      if (typeof window.__veltavexRegisterCommandBar === 'function') window.__veltavexRegisterCommandBar(cfg);
      else window.__prmPendingCmdBarConfig = cfg;
    }
  }

  function refreshSuiteHeaderCard(suiteKey) {
    var key = String(suiteKey || currentSuite || 'hub');
    var tabs = document.querySelectorAll('.ent-suite-tab');
    for (var i = 0; i < tabs.length; i++) {
      var ds = tabs[i].getAttribute ? tabs[i].getAttribute('data-suite') : '';
      if (tabs[i].classList) tabs[i].classList.toggle('active', ds === key);
    }
    var suite = findSuiteObj(key);
    var tEl = document.getElementById('entActiveSuiteTitle');
    var dEl = document.getElementById('entActiveSuiteDesc');
    var pEl = document.getElementById('entSuiteProgressPill');
    var sEl = document.getElementById('entSuiteScorePill');
    var runBtn = document.getElementById('entRunSuiteBtn');

    var totalInScope = 0, doneInScope = 0, sumScore = 0;
    if (typeof ENGINES !== 'undefined') {
      var profSel = document.getElementById('bepProfileSelect');
      var profIds = (key === 'bep' && profSel && profSel.value !== 'all' && typeof ENT_PRESETS === 'object' && ENT_PRESETS[profSel.value])
        ? (ENT_PRESETS[profSel.value].engine_ids || []) : null;
      for (var ei = 0; ei < ENGINES.length; ei++) {
        var eng = ENGINES[ei];
        var match = profIds ? (profIds.indexOf(eng.engine_id) !== -1) : (key === 'all' || key === 'hub' || key === 'bep' || eng.suite_id === key);
        if (!match) continue;
        totalInScope++;
        if (eng.executed) { doneInScope++; sumScore += Number(eng.score != null ? eng.score : 100); }
      }
    }
    if (tEl) tEl.textContent = suite ? suite.title : (key === 'bep' ? entT('BEP & RIBA LOD Aşama Kapıları', 'BEP & RIBA LOD Stage Gates') : entT('Tüm Kurumsal Katalog (75 Uzman Motor)', 'Full Enterprise Catalog (75 Engines)'));
    if (dEl) dEl.textContent = suite ? suite.desc : entT('Odaklanmak için üstten bir disiplin paketi veya BEP profili seçin.', 'Pick a discipline suite or BEP profile above to focus.');
    if (pEl) pEl.textContent = entT('Taranan: ', 'Scanned: ') + doneInScope + ' / ' + totalInScope;
    if (sEl) sEl.textContent = doneInScope > 0 ? (entT('Ortalama: ', 'Avg: ') + (sumScore / doneInScope).toFixed(1) + '/100') : entT('Beklemede', 'Pending');
    if (runBtn) runBtn.innerHTML = __icoPlay + ' ' + (suite ? entT('Paketi Tara (' + totalInScope + ' Motor)', 'Scan Suite (' + totalInScope + ' Engines)') : entT('Kapsamı Tara (' + totalInScope + ' Motor)', 'Scan Scope (' + totalInScope + ')'));
    registerEnterpriseCommandBar();
  }

  function selectEnterpriseSuite(suiteKey) {
    currentSuite = String(suiteKey || 'hub');
    if (currentSuite === 'hub') {
      setSection('hub');
      refreshSuiteHeaderCard('hub');
      return;
    }
    if (currentSuite === 'bep') {
      var bSel = document.getElementById('bepProfileSelect');
      if (bSel && (!bSel.value || bSel.value === 'all')) bSel.value = 'LOD350';
    }
    setSection('engines');
    refreshSuiteHeaderCard(currentSuite);
    filterRows();
  }
  window.selectEnterpriseSuite = selectEnterpriseSuite;
  window.selectEnterpriseStage = selectEnterpriseSuite;

  function scopeEngineIds(remOnly, modelFixOnly) {
    var ids = [];
    if (typeof ENGINES === 'undefined') return ids;
    var profSel = document.getElementById('bepProfileSelect');
    var profIds = (profSel && profSel.value !== 'all' && typeof ENT_PRESETS === 'object' && ENT_PRESETS[profSel.value])
      ? (ENT_PRESETS[profSel.value].engine_ids || []) : null;
    for (var i = 0; i < ENGINES.length; i++) {
      var eng = ENGINES[i];
      if (!eng) continue;
      if (remOnly && !eng.supports_remediation) continue;
      if (modelFixOnly && eng.remediation_kind !== 'MODEL_FIX') continue;
      var inSuite = currentSuite === 'hub' || currentSuite === 'all' || currentSuite === 'bep' || eng.suite_id === currentSuite;
      var inProf = !profIds || profIds.indexOf(eng.engine_id) !== -1;
      if (inSuite && inProf) ids.push(eng.engine_id);
    }
    return ids;
  }

  function runActiveEnterpriseSuite() {
    if (currentSuite === 'bep') { runSelectedBepProfile(); return; }
    if (currentSuite === 'hub' || currentSuite === 'all') { triggerRevitAction('run_suite', '', 'all'); return; }
    triggerRevitAction('run_suite', '', currentSuite);
  }
  window.runActiveEnterpriseSuite = runActiveEnterpriseSuite;
  window.runActiveEnterpriseStage = runActiveEnterpriseSuite;

  function dryrunActiveSuite() {
    var ids = scopeEngineIds(true, false);
    if (!ids.length) { showToast(entT('Bu kapsamda önizlenecek motor yok.', 'No remediable engines in active scope.')); return; }
    triggerRevitAction('dryrun_batch_engines', '', ids.join(','));
  }

  function remediateActiveSuiteSafe() {
    var stampChk = document.getElementById('optIncludeStamps');
    var includeStamps = !!(stampChk && stampChk.checked);
    var ids = scopeEngineIds(true, !includeStamps);
    if (!ids.length) { showToast(entT('Bu kapsamda güvenli model düzeltmesi destekleyen motor yok.', 'No model-fix engines in active scope.')); return; }
    triggerRevitAction('remediate_model_fixes', '', ids.join(','));
  }

  function getCheckedEngineIds(remOnly) {
    var checks = document.querySelectorAll('.eng-chk');
    var out = [];
    for (var i = 0; i < checks.length; i++) {
      var c = checks[i];
      if (!c.checked) continue;
      var idx = Number(c.getAttribute ? (c.getAttribute('data-index') || -1) : -1);
      var eng = (typeof ENGINES !== 'undefined' && idx >= 0 && ENGINES[idx]) ? ENGINES[idx] : null;
      if (!eng || (remOnly && !eng.supports_remediation)) continue;
      out.push(eng.engine_id);
    }
    return out;
  }

  function toggleSelectAllEngines(checked) {
    var checks = document.querySelectorAll('.eng-chk');
    for (var i = 0; i < checks.length; i++) {
      var tr = checks[i].closest ? checks[i].closest('tr') : null;
      if (tr && tr.style && tr.style.display === 'none') continue;
      checks[i].checked = !!checked;
    }
    updateCheckedBadge();
  }

  function updateCheckedBadge() {
    var cnt = getCheckedEngineIds(false).length;
    var el = document.getElementById('entSelectedCountBadge');
    if (el) el.textContent = String(cnt) + ' ' + entT('seçili', 'selected');
  }

  function runCheckedEngines() {
    var ids = getCheckedEngineIds(false);
    if (!ids.length && typeof ENGINES !== 'undefined' && ENGINES[currentIdx]) ids = [ENGINES[currentIdx].engine_id];
    if (!ids.length) { showToast(entT('Çalıştırmak için en az bir motor işaretleyin.', 'Check at least one engine.')); return; }
    triggerRevitAction('run_batch_engines', '', ids.join(','));
  }

  function dryrunCheckedEngines() {
    var ids = getCheckedEngineIds(true);
    if (!ids.length && typeof ENGINES !== 'undefined' && ENGINES[currentIdx] && ENGINES[currentIdx].supports_remediation) ids = [ENGINES[currentIdx].engine_id];
    if (!ids.length) { showToast(entT('Dry-Run için otomatik onarım destekli motor işaretleyin.', 'Select a remediable engine for Dry-Run.')); return; }
    triggerRevitAction('dryrun_batch_engines', '', ids.join(','));
  }

  function remediateCheckedEngines() {
    var ids = getCheckedEngineIds(true);
    if (!ids.length && typeof ENGINES !== 'undefined' && ENGINES[currentIdx] && ENGINES[currentIdx].supports_remediation) ids = [ENGINES[currentIdx].engine_id];
    if (!ids.length) { showToast(entT('Onarım için işaretli motor yok.', 'No checked remediable engine.')); return; }
    triggerRevitAction('remediate_batch_engines', '', ids.join(','));
  }

  function onBepProfileChange() {
    filterRows();
    refreshSuiteHeaderCard(currentSuite);
    var pEl = document.getElementById('bepProfileSelect');
    if (pEl && pEl.value !== 'all' && typeof ENT_PRESETS === 'object' && ENT_PRESETS[pEl.value]) {
      var info = ENT_PRESETS[pEl.value];
      showToast(String(info.title_tr || pEl.value) + ' (' + ((info.engine_ids || []).length) + ' ' + entT('motor', 'engines') + ')');
    }
  }

  function runSelectedBepProfile() {
    var pEl = document.getElementById('bepProfileSelect');
    var key = pEl ? pEl.value : 'all';
    if (!key || key === 'all') { showToast(entT('Önce BEP / RIBA LOD profilinden bir aşama seçin.', 'Select a BEP / RIBA LOD profile first.')); return; }
    triggerRevitAction('run_bep_profile', '', key);
  }

  function filterRows() {
    var rawQ = String((document.getElementById('searchInput') || {}).value || '').trim().replace(/^#/, '');
    var domFilter = (document.getElementById('domainSelect') || {}).value || 'all';
    var sevFilter = (document.getElementById('severitySelect') || {}).value || 'all';
    var fixFilter = (document.getElementById('fixableSelect') || {}).value || 'all';
    var profFilter = (document.getElementById('bepProfileSelect') || {}).value || 'all';
    var profIds = (profFilter !== 'all' && typeof ENT_PRESETS === 'object' && ENT_PRESETS[profFilter])
      ? (ENT_PRESETS[profFilter].engine_ids || []) : null;

    var rows = document.querySelectorAll('.engine-row');
    var firstVis = -1, visCount = 0;
    for (var i = 0; i < rows.length; i++) {
      var r = rows[i];
      var idx = Number(r.getAttribute('data-index') || 0);
      var eng = (typeof ENGINES !== 'undefined' && ENGINES[idx]) ? ENGINES[idx] : null;
      var sId = r.getAttribute('data-suite') || (eng ? eng.suite_id : '');
      var dom = r.getAttribute('data-domain') || '';
      var rem = r.getAttribute('data-rem') === '1';
      var remKind = r.getAttribute('data-rem-kind') || (eng ? eng.remediation_kind : 'AUDIT_ONLY');
      var isExec = eng ? !!eng.executed : (r.getAttribute('data-executed') === '1');
      var score = Number(eng && eng.score != null ? eng.score : (r.getAttribute('data-score') || 100));
      var txt = (r.textContent || r.innerText || '');

      var matchSuite = (currentSuite === 'hub' || currentSuite === 'all' || currentSuite === 'bep' || sId === currentSuite);
      var matchDom = (domFilter === 'all' || dom === domFilter);
      var matchSev = (sevFilter === 'all') ||
                     (sevFilter === 'critical' && isExec && score < 65) ||
                     (sevFilter === 'warning' && isExec && score >= 65 && score < 85) ||
                     (sevFilter === 'healthy' && isExec && score >= 85) ||
                     (sevFilter === 'pending' && !isExec);
      var matchFix = (fixFilter === 'all') ||
                     (fixFilter === 'model_fix' && remKind === 'MODEL_FIX') ||
                     (fixFilter === 'audit_stamp' && remKind === 'AUDIT_STAMP') ||
                     (fixFilter === 'fixable' && rem) ||
                     (fixFilter === 'audit_only' && !rem);
      var matchProf = !profIds || (eng && profIds.indexOf(eng.engine_id) !== -1);
      var matchQ = !rawQ || (window.__prmTrMatch ? window.__prmTrMatch(txt, rawQ) : txt.toLowerCase().indexOf(rawQ.toLowerCase()) !== -1);

      var vis = (matchSuite && matchDom && matchSev && matchFix && matchProf && matchQ);
      r.style.display = vis ? '' : 'none';
      if (vis) {
        visCount++;
        if (firstVis === -1) firstVis = idx;
      }
    }
    var badge = document.getElementById('entFilterCountBadge');
    if (badge) badge.textContent = visCount + ' / ' + rows.length + ' ' + entT('Motor', 'Engines');
    var sb = document.getElementById('stepperBadge');
    if (sb) sb.textContent = (visCount > 0 ? (firstVis + 1) : 0) + ' / ' + visCount;
    if (firstVis >= 0) {
      var curRow = document.getElementById('eng-row-' + currentIdx);
      if (!curRow || curRow.style.display === 'none') selectEngineRow(firstVis);
      else selectEngineRow(currentIdx);
    } else {
      renderInspectorEmpty();
    }
  }

  function resetEngineFilters() {
    var setVal = function (id, v) { var e = document.getElementById(id); if (e) e.value = v; };
    setVal('searchInput', '');
    setVal('domainSelect', 'all');
    setVal('severitySelect', 'all');
    setVal('fixableSelect', 'all');
    setVal('bepProfileSelect', 'all');
    filterRows();
    refreshSuiteHeaderCard(currentSuite);
  }

  function renderInspectorEmpty() {
    var body = document.getElementById('engineInspectorBody');
    if (body) body.innerHTML = '<p class=""ent-muted"" style=""font-size:12px;"">' + escHtml(entT('Filtreye uyan BIM motoru bulunamadı.', 'No BIM engine matches current filters.')) + '</p>';
  }

  function selectEngineRow(idx) {
    if (typeof ENGINES === 'undefined' || idx < 0 || idx >= ENGINES.length) return;
    currentIdx = idx;
    var rows = document.querySelectorAll('.engine-row');
    for (var i = 0; i < rows.length; i++) {
      if (rows[i].classList) rows[i].classList.toggle('ent-row-active', Number(rows[i].getAttribute('data-index') || -1) === idx);
    }
    var eng = ENGINES[idx];
    var body = document.getElementById('engineInspectorBody');
    if (!body || !eng) return;

    var eids = eng.element_ids || [];
    var idsCsv = eids.join(',');
    var scoreLbl = eng.executed ? (Number(eng.score || 0).toFixed(1) + '/100') : entT('Beklemede', 'Pending');
    var kindPill = eng.remediation_kind === 'MODEL_FIX'
      ? '<span class=""tag tag-fix"">' + escHtml(entT('Model Düzeltmesi', 'Model Fix')) + '</span>'
      : (eng.remediation_kind === 'AUDIT_STAMP'
        ? '<span class=""tag tag-stamp"">' + escHtml(entT('Yorum Damgası', 'Audit Stamp')) + '</span>'
        : '<span class=""tag tag-audit"">' + escHtml(entT('Salt Denetim', 'Audit Only')) + '</span>');
    var dedicatedBtn = eng.dedicated_tool
      ? '<button type=""button"" class=""act-btn"" onclick=""triggerRevitAction(\'open_dedicated_tool\', \'\', \'' + escHtml(eng.dedicated_tool.tool_id) + '\')"">' + escHtml(entT('Özel Stüdyo: ', 'Open Tool: ') + eng.dedicated_tool.label) + '</button>'
      : '';

    var idChips = '';
    if (eids.length > 0) {
      idChips = '<div style=""display:flex;gap:5px;flex-wrap:wrap;margin:8px 0;"">';
      for (var j = 0; j < Math.min(eids.length, 10); j++) {
        idChips += '<button type=""button"" class=""act-btn"" style=""padding:3px 7px;"" onclick=""triggerRevitAction(\'focus\', \'' + escHtml(eids[j]) + '\', \'' + escHtml(eng.engine_id) + '\')"">#' + escHtml(eids[j]) + '</button>';
      }
      idChips += '</div>';
    }

    body.innerHTML =
      '<div style=""display:flex;gap:6px;flex-wrap:wrap;margin-bottom:8px;"">' +
        '<span class=""std-pill"">' + escHtml(eng.suite_title || eng.domain || '') + '</span>' +
        '<span class=""std-pill"">' + escHtml(scoreLbl) + '</span>' + kindPill +
      '</div>' +
      '<h3 style=""margin:0 0 6px 0;font-size:13.5px;"">' + escHtml(eng.title_tr || eng.engine_id) + '</h3>' +
      '<div class=""ent-muted"" style=""font-size:11px;margin-bottom:8px;""><code>' + escHtml(eng.engine_id) + '</code> | ' + escHtml(eng.standard || '') + '</div>' +
      '<div style=""font-size:12px;line-height:1.45;margin-bottom:6px;""><strong>' + escHtml(entT('Amaç:', 'Purpose:')) + '</strong> ' + escHtml(eng.purpose_tr || '') + '</div>' +
      '<div style=""font-size:12px;line-height:1.45;margin-bottom:6px;""><strong>' + escHtml(entT('Nasıl Denetler:', 'How It Checks:')) + '</strong> ' + escHtml(eng.how_it_works_tr || '') + '</div>' +
      '<div style=""font-size:12px;line-height:1.45;margin-bottom:6px;""><strong>' + escHtml(entT('Hedef Öğeler:', 'Target Elements:')) + '</strong> ' + escHtml(eng.target_elements_tr || '') + '</div>' +
      '<div style=""font-size:12px;line-height:1.45;margin-bottom:8px;""><strong>' + escHtml(entT('Çözüm / Onarım:', 'Remediation:')) + '</strong> ' + escHtml(eng.remediation_tr || '') + '</div>' +
      idChips +
      '<div style=""display:flex;gap:6px;flex-wrap:wrap;margin-top:8px;"">' +
        '<button type=""button"" class=""act-btn primary"" onclick=""triggerRevitAction(\'run_engine\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoPlay + ' ' + escHtml(entT('Canlı Çalıştır', 'Run Engine')) + '</button>' +
        (eng.supports_remediation ? '<button type=""button"" class=""act-btn"" onclick=""triggerRevitAction(\'dryrun_engine\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoFlask + ' ' + escHtml(entT('Dry-Run Önizle', 'Dry-Run')) + '</button>' : '') +
        (eids.length > 0 ? '<button type=""button"" class=""act-btn"" onclick=""triggerRevitAction(\'focus\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoTarget + ' ' + escHtml(entT('Tümüne Odakla', 'Focus All')) + '</button>' : '') +
        (eids.length > 0 ? '<button type=""button"" class=""act-btn"" onclick=""triggerRevitAction(\'isolate\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoEye + ' ' + escHtml(entT('İzole Et', 'Isolate')) + '</button>' : '') +
        (eids.length > 0 ? '<button type=""button"" class=""act-btn"" onclick=""triggerRevitAction(\'select\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoTarget + ' ' + escHtml(entT('Seç', 'Select')) + '</button>' : '') +
        (eids.length > 0 ? '<button type=""button"" class=""act-btn"" onclick=""triggerRevitAction(\'sectionbox\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoBox + ' 3B</button>' : '') +
        (eng.supports_remediation ? '<button type=""button"" class=""act-btn rem-btn"" onclick=""triggerRevitAction(\'remediate_engine\', \'' + escHtml(idsCsv) + '\', \'' + escHtml(eng.engine_id) + '\')"">' + __icoBolt + ' ' + escHtml(entT('Onarımı İncele', 'Review Fix')) + '</button>' : '') +
        dedicatedBtn +
      '</div>';
  }

  function stepEngine(delta) {
    var rows = document.querySelectorAll('.engine-row');
    var visIndices = [];
    for (var i = 0; i < rows.length; i++) {
      if (rows[i].style && rows[i].style.display === 'none') continue;
      visIndices.push(Number(rows[i].getAttribute('data-index') || i));
    }
    if (!visIndices.length) return;
    var pos = visIndices.indexOf(currentIdx);
    if (pos < 0) pos = 0;
    else pos = (pos + delta + visIndices.length) % visIndices.length;
    selectEngineRow(visIndices[pos]);
  }

  if (document && typeof document.addEventListener === 'function') {
    document.addEventListener('click', function (ev) {
      var wrap = document.getElementById('entExportWrap');
      if (wrap && ev && ev.target && wrap.contains && !wrap.contains(ev.target)) toggleEntExportMenu(false);
      var target = ev ? ev.target : null;
      var anchor = (target && target.closest) ? target.closest('a') : null;
      if (anchor) {
        var href = anchor.getAttribute('href') || '';
        if (href.indexOf('revit://veltavex') === 0 || href.indexOf('veltavex://') === 0) {
          ev.preventDefault();
          if (typeof ev.stopImmediatePropagation === 'function') ev.stopImmediatePropagation();
          window.__enterpriseRoute(href);
        }
      }
    }, true);
  }

  (function initEnterpriseStudio() {
    var setVal = function (id, v) { var e = document.getElementById(id); if (e && v) e.value = String(v); };
    var setChk = function (id, v, d) { var e = document.getElementById(id); if (e) e.checked = (v === undefined ? d : !!v); };
    setVal('searchInput', entInit.search_query);
    setVal('domainSelect', entInit.domain_filter);
    setVal('severitySelect', entInit.severity_filter);
    setVal('fixableSelect', entInit.fixable_filter);
    setVal('bepProfileSelect', entInit.bep_profile);
    setChk('optIncludeStamps', entInit.include_stamps, false);
    setChk('optIncludeSheetViewport', entInit.include_sheet_viewport, false);
    setChk('optZoom', entInit.opt_zoom, true);
    setChk('optSectionBox', entInit.opt_sectionbox, false);
    setChk('optIsolate', entInit.opt_isolate, false);
    setChk('optHighlight', entInit.opt_highlight, true);

    setSection(currentSection);
    refreshSuiteHeaderCard(currentSuite);
    filterRows();
    updateCheckedBadge();
    syncEntStickyTop();

    if (typeof window !== 'undefined' && typeof window.addEventListener === 'function') {
      window.addEventListener('resize', syncEntStickyTop);
    }
    if (typeof ResizeObserver === 'function') {
      var bannerEl = document.getElementById('prm-live-op-banner');
      if (bannerEl) {
        try { new ResizeObserver(function () { syncEntStickyTop(); }).observe(bannerEl); } catch (e) {}
      }
    }
    if (typeof INITIAL_ACTION_BANNER !== 'undefined' && INITIAL_ACTION_BANNER) {
      window.onRevitActionCompleted(INITIAL_ACTION_BANNER);
    }
    if (Number(entInit.scroll_y) > 0 && typeof window.scrollTo === 'function' && typeof setTimeout === 'function') {
      setTimeout(function () { try { window.scrollTo(0, Number(entInit.scroll_y)); } catch (e) {} }, 0);
    }
  })();
");
        // Closes the behaviour script, body and document. Because the script sits after all
        // markup, its startup function finds every element it fills, restores controls from the
        // initial state, applies section, suite and filters, hooks banner resizing and scrolls
        // back to the saved position on the next tick.
        sb.Append("\n</script></body></html>\n");
        // Returns the assembled page; nothing is cached, so each call rebuilds it.
        return sb.ToString();
    }

    // ---------- HTML section projections ----------
    private static void AppendHero(StringBuilder sb, string modelTitle, string banner, double overallScore, bool hasScores, string ringText, int executedCount, Func<string, string, string> T)
    {
        // With scores, the ring shows the overall score clamped to 0..100; without them it shows
        // scan progress out of a fixed 75, e.g. 30 executed engines give 40 percent.
        double ringPct = hasScores ? Math.Max(0, Math.Min(100, overallScore)) : (executedCount * 100.0) / 75.0;
        // Circumference of the r=16 circle, about 100.53, used as the stroke-dasharray so one dash
        // covers the whole ring.
        double circ = 2 * Math.PI * 16;
        // The dash offset hides the unfilled part: a score of 80 gives about 20.11, leaving 80
        // percent of the ring drawn, and the 40 percent progress case gives about 60.32.
        double dash = circ * (1 - ringPct / 100.0);
        // Light blue means no scores yet; otherwise green at 85 or more, amber from 65 and red
        // below, the same cut points as the engine rows.
        var ringColor = !hasScores ? "#93C5FD" : (ringPct >= 85 ? "#10B981" : (ringPct >= 65 ? "#F59E0B" : "#EF4444"));
        // A non-blank action banner replaces the default subtitle, so the hero shows the latest
        // result right after a re-render.
        var heroSubtitle = string.IsNullOrWhiteSpace(banner) ? T("5 disiplin alt stüdyosu + Hub ile odaklı, isteğe bağlı BIM denetimi.", "Focused on-demand BIM auditing across 5 discipline suites + Hub.") : banner;

        // The subtitle paragraph has id liveStatusSubtitle because onRevitActionCompleted rewrites
        // it after each command.
        sb.Append("<header class=\"ent-hero\"><div class=\"ent-hero-left\">")
          .Append(BrandAssetsHtml.RenderVeltavexLogoBadgeHtml(28, ""))
          .Append("<div><div class=\"ent-brand-kicker\">VELTAVEX STUDIO // ENTERPRISE BIM AUDITOR</div>")
          .Append("<h1>").Append(H(modelTitle)).Append(" — ").Append(H(T("Kurumsal BIM Denetim Merkezi", "Enterprise BIM Audit Center"))).Append("</h1>")
          .Append("<p id=\"liveStatusSubtitle\"><strong>").Append(H(T("Canlı Durum", "Live Status"))).Append(":</strong> ").Append(H(heroSubtitle)).Append("</p>")
          .Append("</div></div><div class=\"ent-hero-right\">");

        // The rotate(-90 20 20) transform starts the arc at the top, and the invariant culture
        // keeps the dash values formatted as 100.53 rather than with a decimal comma.
        sb.AppendFormat(CultureInfo.InvariantCulture, @"<div class=""ent-score-ring""><svg width=""40"" height=""40"" viewBox=""0 0 40 40""><circle cx=""20"" cy=""20"" r=""16"" fill=""none"" stroke=""rgba(255,255,255,0.18)"" stroke-width=""4""/><circle cx=""20"" cy=""20"" r=""16"" fill=""none"" stroke=""{0}"" stroke-width=""4"" stroke-linecap=""round"" stroke-dasharray=""{1:0.00}"" stroke-dashoffset=""{2:0.00}"" transform=""rotate(-90 20 20)""/></svg><div class=""ent-score-meta""><span class=""ent-score-val"">{3}</span><span class=""ent-score-sub"">{4}</span></div></div>",
            ringColor, circ, dash, H(ringText), H(hasScores ? T("Kurumsal Skor", "Suite Score") : T("Taranan Motor", "Scanned")));

        // entExportWrap is the element the script's document click handler checks to close the
        // menu on outside clicks, and triggerRevitAction closes the menu before sending any of
        // these export commands.
        sb.Append("<div id=\"entExportWrap\" class=\"ent-export-wrap\">")
          .Append("<button id=\"entExportMenuBtn\" type=\"button\" class=\"ent-export-btn\" onclick=\"toggleEntExportMenu()\">").Append(StudioSvgIcons.Icon("download", "currentColor", 14)).Append("<span>").Append(H(T("Raporlar & Dışa Aktar", "Reports & Export"))).Append("</span></button>")
          .Append("<div id=\"entExportMenu\" class=\"ent-export-menu\">")
          .AppendFormat("<button type=\"button\" class=\"ent-export-item\" onclick=\"triggerRevitAction('export_csv', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("download", "currentColor", 14), H(T("CSV Dışa Aktar", "Export CSV")))
          .AppendFormat("<button type=\"button\" class=\"ent-export-item\" onclick=\"triggerRevitAction('export_xlsx', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("chart", "currentColor", 14), H(T("Excel (.xlsx) Dışa Aktar", "Export Excel (.xlsx)")))
          .AppendFormat("<button type=\"button\" class=\"ent-export-item\" onclick=\"triggerRevitAction('export_bundle', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("box", "currentColor", 14), H(T("JSON / MD / HTML Paket", "JSON / MD / HTML Bundle")))
          .Append("<div class=\"ent-export-sep\"></div>")
          .AppendFormat("<button type=\"button\" class=\"ent-export-item\" onclick=\"triggerRevitAction('print_output_report', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("printer", "currentColor", 14), H(T("Yazdırılabilir Kurumsal Rapor", "Printable Audit Report")))
          .AppendFormat("<button type=\"button\" class=\"ent-export-item\" onclick=\"triggerRevitAction('open_guide', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("book", "currentColor", 14), H(T("75 Motor Rehberi", "75-Engine Guide")))
          .Append("</div></div></div></header>\n");
    }

    /// <summary>
    /// Writes the camera and opt-in options, the stepper and the action result banner.
    /// </summary>
    private static void AppendControlStrip(StringBuilder sb, string banner, Func<string, string, string> T)
    {
        // The checkbox ids here are read by getViewportOptionsExtra and triggerRevitAction when
        // building commands and are overwritten from saved state at startup; zoom and highlight
        // start checked because the script treats a missing box for them as on.
        sb.Append("<div class=\"ent-control-strip\"><div class=\"ent-cam-opts\">")
          .AppendFormat("<label><input type=\"checkbox\" id=\"optZoom\" checked /> {0}</label>", H(T("Odakta Zoom", "Zoom on Focus")))
          .AppendFormat("<label><input type=\"checkbox\" id=\"optSectionBox\" /> {0}</label>", H(T("Otomatik 3B Kesit", "Auto 3D Box")))
          .AppendFormat("<label><input type=\"checkbox\" id=\"optIsolate\" /> {0}</label>", H(T("Geçici İzole", "Temp Isolate")))
          .AppendFormat("<label><input type=\"checkbox\" id=\"optHighlight\" checked /> {0}</label>", H(T("Renkli İşaret", "Highlight")))
          .AppendFormat("<label class=\"ent-stamp-toggle\"><input type=\"checkbox\" id=\"optIncludeStamps\" /> {0}</label>", H(T("Yorum Damgalarını Toplu Onarıma Dahil Et", "Include Audit Stamps in Batch")))
          .AppendFormat("<label class=\"ent-sheet-toggle\"><input type=\"checkbox\" id=\"optIncludeSheetViewport\" /> {0}</label>", H(T("Pafta/Viewport Motorlarını Dahil Et (Opsiyonel / Ağır)", "Include Sheet/Viewport Engines (Optional / Heavy)")))
          .Append("</div><div class=\"ent-queue-bar\">")
          .AppendFormat("<button type=\"button\" class=\"act-btn\" onclick=\"stepEngine(-1)\">{0}</button>", H(T("Önceki", "Prev")))
          .Append("<span id=\"stepperBadge\" class=\"std-pill\">0 / 75</span>")
          .AppendFormat("<button type=\"button\" class=\"act-btn\" onclick=\"stepEngine(1)\">{0}</button>", H(T("Sonraki", "Next")))
          .Append("</div></div>\n");

        // The banner is hidden when there is no message; onRevitActionCompleted shows the same
        // element later and replaces its text.
        var bannerDisplay = string.IsNullOrWhiteSpace(banner) ? "none" : "block";
        // The text span has its own id so the script can change the message without rebuilding the
        // banner markup.
        sb.Append("<div id=\"actionResultBanner\" class=\"ent-banner\" style=\"display:").Append(bannerDisplay).Append(";\">")
          .Append("<span id=\"actionResultBannerText\">").Append(H(banner)).Append("</span></div>\n");
    }

    /// <summary>
    /// Writes the suite tab bar and the section tab bar with the active states from normSuite and
    /// activeSection.
    /// </summary>
    private static void AppendSuiteAndSectionBars(StringBuilder sb, string normSuite, string activeSection, bool isEn, Func<string, string, string> T)
    {
        // Each suite tab carries a data-suite key that refreshSuiteHeaderCard compares with the
        // current suite to move the active class.
        sb.Append("<div id=\"entSuiteBar\" class=\"ent-suite-bar\" role=\"tablist\"><div class=\"tab-group\">");
        // Hub is a pseudo-suite with no catalog entry, so its tab is written separately before the
        // loop.
        var hubActive = normSuite == "hub" ? " active" : "";
        // Clicking the hub tab switches to the hub section and resets the header card rather than
        // filtering rows.
        sb.AppendFormat("<button type=\"button\" class=\"ent-suite-tab{0}\" data-suite=\"hub\" onclick=\"selectEnterpriseSuite('hub')\">{1} {2}</button>", hubActive, StudioSvgIcons.Icon("shield", "currentColor", 14), H(T("Genel Hub (5 Alt Stüdyo)", "Overview Hub (5 Suites)")));

        // One tab per catalog suite, in catalog order.
        foreach (var s in EnterpriseSuiteCatalog.Suites)
        {
            // The active class is set server-side so the correct tab is highlighted before the
            // script runs.
            var act = normSuite == s.Id ? " active" : "";
            // The count in brackets is the size of the suite definition's EngineIds list, not the
            // number of catalog rows grouped under the suite in Render.
            sb.AppendFormat("<button type=\"button\" class=\"ent-suite-tab{0}\" data-suite=\"{1}\" onclick=\"selectEnterpriseSuite('{1}')\">{2} {3} ({4})</button>", act, H(s.Id), StudioSvgIcons.Icon(s.IconName, "currentColor", 14), H(isEn ? s.ShortTitleEn : s.ShortTitleTr), s.EngineIds.Count);
        }
        // The bep and all keys are further pseudo-suites; the script treats both as covering every
        // engine, with bep narrowed by the selected BEP profile.
        var bepAct = normSuite == "bep" ? " active" : "";
        var allAct = normSuite == "all" ? " active" : "";
        // When no profile is chosen yet, the script's selectEnterpriseSuite sets the profile
        // select to LOD350 on choosing this tab.
        sb.AppendFormat("<button type=\"button\" class=\"ent-suite-tab{0}\" data-suite=\"bep\" onclick=\"selectEnterpriseSuite('bep')\">BEP &amp; RIBA LOD</button>", bepAct);
        // The label keeps the fixed count of 75 in both languages.
        sb.AppendFormat("<button type=\"button\" class=\"ent-suite-tab{0}\" data-suite=\"all\" onclick=\"selectEnterpriseSuite('all')\">{1}</button>", allAct, H(T("Tümü (75)", "All (75)")));
        // Closes the tab group and the suite bar.
        sb.Append("</div></div>\n");

        // Each entry is key, label and icon name; the keys match the section element ids
        // sec-<key>, and "all" makes the script show all four sections at once.
        var tabs = new[] { new[] { "hub", T("1. Alt Stüdyo Merkezi (Hub)", "1. Sub-Studio Hub"), "shield" }, new[] { "engines", T("2. Aktif Paket & Canlı Denetçi", "2. Active Suite & Inspector"), "layers" }, new[] { "hotspots", T("3. Çoklu-Motor Risk Odakları", "3. Multi-Engine Hotspots"), "bolt" }, new[] { "queue", T("4. Öncelikli Onarım Kuyruğu", "4. Prioritized Queue"), "wrench" }, new[] { "all", T("Tümü", "All"), "eye" } };
        // The tab bar id entSectionTabs is what setSection queries to move the active state.
        sb.Append("<div id=\"entSectionTabs\" class=\"ent-tabs-bar\"><div class=\"tab-group\">");
        // Writes one section tab per entry in the order above.
        foreach (var t in tabs)
        {
            // Ordinal comparison against the already validated activeSection, so exactly one tab
            // starts active.
            var act = string.Equals(activeSection, t[0], StringComparison.Ordinal) ? " active" : "";
            // Passing this lets setSection mark the clicked button directly instead of matching by
            // data-sec.
            sb.AppendFormat("<button type=\"button\" class=\"tab-btn{0}\" data-sec=\"{1}\" onclick=\"setSection('{1}', this)\">{2} {3}</button>", act, H(t[0]), StudioSvgIcons.Icon(t[2], "currentColor", 14), H(t[1]));
        }
        // Closes the tab group and the section bar.
        sb.Append("</div></div>\n");
    }

    /// <summary>
    /// Writes the hub section: four KPI cards, an optional history trend card, one card per suite
    /// summary and a row of BEP/RIBA profile buttons.
    /// </summary>
    private static void AppendHubSection(StringBuilder sb, string activeSection, List<Dictionary<string, object?>> suiteSummaries, int executedCount, double overallScore, bool hasScores, int modelFixCount, int auditStampCount, int flaggedCount, IReadOnlyList<Dictionary<string, object?>>? historyEntries, bool isEn, Func<string, string, string> T)
    {
        // Shown for the hub key or the "all" key; setSection later toggles the same display style.
        var showHub = activeSection == "all" || activeSection == "hub";
        // Starts the section with inline display so the first paint already matches the active
        // section before any script runs.
        sb.Append("<section id=\"sec-hub\" style=\"display:").Append(showHub ? "block" : "none").Append(";\">\n");

        // The readiness card shows the overall score or Pending; the remediation split shows
        // model-fix over stamp counts; the flagged card switches to the crit class as soon as one
        // engine is flagged.
        sb.Append("<div class=\"kpi-strip\">")
          .AppendFormat(CultureInfo.InvariantCulture, "<div class=\"kpi-card ok\"><div class=\"kpi-label\">{0}</div><div class=\"kpi-value\" id=\"hubKpiScore\">{1}</div><div class=\"kpi-sub\">{2}</div></div>", H(T("KURUMSAL HAZIRLIK", "ENTERPRISE READINESS")), H(hasScores ? $"{overallScore.ToString("0.0", CultureInfo.InvariantCulture)}/100" : T("Beklemede", "Pending")), H(T("5 disiplin alt stüdyosundan ortalama", "Average across scanned suites")))
          .AppendFormat(CultureInfo.InvariantCulture, "<div class=\"kpi-card\"><div class=\"kpi-label\">{0}</div><div class=\"kpi-value\" id=\"hubKpiScanned\">{1} / 75</div><div class=\"kpi-sub\">{2}</div></div>", H(T("TARANAN MOTOR", "SCANNED ENGINES")), executedCount, H(T("Hızlı açılış — yalnızca istediğiniz paketi tarayın", "Fast open — scan only your target suite")))
          .AppendFormat(CultureInfo.InvariantCulture, "<div class=\"kpi-card warn\"><div class=\"kpi-label\">{0}</div><div class=\"kpi-value\" id=\"hubKpiFixes\">{1} / {2}</div><div class=\"kpi-sub\">{3}</div></div>", H(T("ONARIM GÜVENLİK AYRIMI", "REMEDIATION SPLIT")), modelFixCount, auditStampCount, H(T("Model Düzeltmesi / Yorum Damgası (varsayılan kapalı)", "Model Fixes / Audit Stamps (opt-in)")))
          .AppendFormat(CultureInfo.InvariantCulture, "<div class=\"kpi-card {0}\"><div class=\"kpi-label\">{1}</div><div class=\"kpi-value\" id=\"hubKpiFlags\">{2}</div><div class=\"kpi-sub\">{3}</div></div>", flaggedCount > 0 ? "crit" : "ok", H(T("RİSKLİ MOTORLAR", "FLAGGED ENGINES")), flaggedCount, H(T("Skoru 85 altında kalan taranmış motorlar", "Scanned engines scoring below 85")))
          .Append("</div>\n");

        // The trend card is written only when there is at least one history entry; a null or empty
        // list leaves it out.
        if (historyEntries is not null && historyEntries.Count > 0)
        {
            // The sparkline SVG is produced by EnterpriseSuiteCatalog at a fixed 320 by 74 size.
            sb.Append("<div class=\"ent-card\" style=\"display:flex;justify-content:space-between;align-items:center;flex-wrap:wrap;gap:12px;\">")
              .AppendFormat("<div><div class=\"ent-card-title\">{0}</div><div class=\"ent-muted\" style=\"font-size:11.5px;\">{1}</div></div>", H(T("Kalıcı Model Denetim Geçmişi", "Persistent Audit History")), H(T("Her paket veya tam tarama sonrası model bazlı otomatik kaydedilir.", "Saved automatically per model after suite or full scans.")))
              .Append(EnterpriseSuiteCatalog.RenderAuditTrendSparklineSvg(historyEntries, isEn, 320, 74))
              .Append("</div>\n");
        }

        // One card per suite summary, in the order Render built them.
        sb.Append("<div class=\"ent-hub-grid\">");
        // Values are read back from the summary dictionaries by the same keys Render stored them
        // under.
        foreach (var item in suiteSummaries)
        {
            // The suite id is reused in data-suite and in both button handlers.
            var sId = EnterpriseEvidence.S(item["id"]);
            // Convert.ToInt32 accepts the int values stored in the summary.
            var total = Convert.ToInt32(item["total_count"], CultureInfo.InvariantCulture);
            var exec = Convert.ToInt32(item["executed_count"], CultureInfo.InvariantCulture);
            var modelFix = Convert.ToInt32(item["model_fix_count"], CultureInfo.InvariantCulture);
            var auditStamp = Convert.ToInt32(item["stamp_count"], CultureInfo.InvariantCulture);
            // Already rounded to one decimal in Render, and 0.0 for a suite with no executed
            // engine.
            var avg = EnterpriseEvidence.N(item["avg_score"]);
            // The accent colour is applied to the icon, its container and the progress bar.
            var accent = EnterpriseEvidence.S(item["accent"]);

            // The progress bar width: a suite with an average of 2.0 still shows a 4 percent
            // sliver, values above 100 are capped at 100, and a suite with nothing executed shows
            // an empty bar.
            double activeAvg = exec > 0 ? Math.Max(4, Math.Min(100, avg)) : 0.0;
            // The score class follows the same 85/65 cut points, but Pending is decided by the
            // executed count, not by the average being 0. {4} is reused for both the total engine
            // count and the "Engines" suffix, and the two buttons either open the suite in the
            // engines section or run it straight away.
            sb.AppendFormat(CultureInfo.InvariantCulture, "<article class=\"ent-hub-card\" data-suite=\"{0}\"><div class=\"ent-hub-head\"><div style=\"display:flex;gap:10px;align-items:center;\"><div class=\"ent-hub-ico\" style=\"color:{1};\">{2}</div><div><h3 class=\"ent-hub-title\">{3}</h3><div class=\"ent-muted\" style=\"font-size:11px;\">{4} {5}</div></div></div><span class=\"score {6}\">{7}</span></div><p class=\"ent-hub-desc\">{8}</p><div class=\"ent-hub-meta\"><span class=\"std-pill\">{9}: {10}/{4}</span><span class=\"tag tag-fix\">{11}: {12}</span><span class=\"tag tag-stamp\">{13}: {14}</span></div><div class=\"ent-hub-track\"><div style=\"height:100%;width:{15:0.0}%;background:{1};border-radius:999px;\"></div></div><div class=\"ent-hub-actions\"><button type=\"button\" class=\"act-btn primary\" style=\"flex:1;\" onclick=\"selectEnterpriseSuite('{0}')\">{16}</button><button type=\"button\" class=\"act-btn\" onclick=\"triggerRevitAction('run_suite','','{0}')\">{17}</button></div></article>",
                H(sId), H(accent), StudioSvgIcons.Icon(EnterpriseEvidence.S(item["icon"]), accent, 18), H(item["title"]), total, H(T("Motor", "Engines")), exec == 0 ? "pending" : (avg >= 85 ? "pass" : (avg >= 65 ? "warn" : "fail")), exec == 0 ? H(T("Beklemede", "Pending")) : string.Format(CultureInfo.InvariantCulture, "{0:0.0}", avg),
                H(item["desc"]), H(T("Taranan", "Scanned")), exec, H(T("Model Fix", "Model Fix")), modelFix, H(T("Damga", "Stamp")), auditStamp, activeAvg, H(T("Stüdyoyu Aç", "Open Suite")), H(T("Paketi Tara", "Scan Suite")));
        }
        // Closes the hub card grid.
        sb.Append("</div>\n");

        // Quick stage-gate card; its buttons send run_bep_profile directly, without touching the
        // profile select.
        sb.Append("<div class=\"ent-card\"><div class=\"ent-card-head\"><span class=\"ent-card-title\">").Append(H(T("BEP & RIBA LOD Hızlı Kapıları", "BEP & RIBA LOD Quick Stage Gates"))).Append("</span><span class=\"ent-muted\" style=\"font-size:11.5px;\">").Append(H(T("Tek tıkla faz bazlı motor grubunu çalıştırın", "Run stage-scoped engine profiles in one click"))).Append("</span></div><div style=\"display:flex;gap:7px;flex-wrap:wrap;\">");
        // These profile keys match the bepProfileSelect option values and are looked up in the
        // preset profiles by the host and the script.
        foreach (var pid in new[] { "LOD200", "LOD300", "LOD350", "LOD400", "LOD500", "ISO19650_CDE", "MEP_SYSTEMS", "FIRE_LIFE_SAFETY", "SUSTAINABILITY_ESG" })
        {
            // The key is shown as the button label and also sent as the command's extra argument.
            sb.AppendFormat("<button type=\"button\" class=\"act-btn\" onclick=\"triggerRevitAction('run_bep_profile','','{0}')\">{1} {0}</button>", H(pid), StudioSvgIcons.Icon("play", "currentColor", 12));
        }
        // Closes the quick-gate card and the hub section.
        sb.Append("</div></div>\n</section>\n");
    }

    /// <summary>
    /// Writes the engines section: active suite card, filter toolbar, hidden dry-run panel, the
    /// prebuilt rows and the inspector dock.
    /// </summary>
    private static void AppendEnginesSection(StringBuilder sb, string activeSection, HashSet<string> domains, List<string> rowHtml, bool isEn, Func<string, string, string> T)
    {
        // Shown for the engines key or "all".
        var showEngines = activeSection == "all" || activeSection == "engines";
        sb.Append("<section id=\"sec-engines\" style=\"display:").Append(showEngines ? "block" : "none").Append(";\">\n");

        // The title, description and both pills are static placeholders that
        // refreshSuiteHeaderCard fills at startup and after each suite or profile change.
        sb.Append("<div id=\"entActiveSuiteCard\" class=\"ent-suite-card\"><div>").Append("<strong id=\"entActiveSuiteTitle\" style=\"font-size:13.5px;\">Enterprise BIM Studio</strong>")
          .Append("<div id=\"entActiveSuiteDesc\" class=\"ent-muted\" style=\"font-size:11.5px;margin-top:2px;\"></div></div>")
          .Append("<div style=\"display:flex;align-items:center;gap:8px;flex-wrap:wrap;\">")
          .Append("<span id=\"entSuiteProgressPill\" class=\"std-pill\">0 / 75</span>")
          .Append("<span id=\"entSuiteScorePill\" class=\"std-pill\">Beklemede</span>")
          .AppendFormat("<button type=\"button\" id=\"entRunSuiteBtn\" class=\"act-btn primary\" onclick=\"runActiveEnterpriseSuite()\">{0} {1}</button>", StudioSvgIcons.Icon("play", "currentColor", 14), H(T("Paketi Tara", "Scan Suite")))
          .AppendFormat("<button type=\"button\" id=\"entDryRunSuiteBtn\" class=\"act-btn\" onclick=\"dryrunActiveSuite()\">{0} Dry-Run</button>", StudioSvgIcons.Icon("flask", "currentColor", 14))
          .Append("</div></div>\n");

        // The select option values here are the exact strings filterRows compares against, so
        // changing one needs the matching script branch changed too.
        sb.Append("<div class=\"toolbar\"><div class=\"filter-controls\">")
          .AppendFormat("<input id=\"searchInput\" class=\"search-input\" type=\"search\" placeholder=\"{0}\" oninput=\"filterRows()\" />", H(T("Motor, standart, eleman ID (#) ara...", "Search engine, standard, element ID (#)...")))
          .Append("<select id=\"domainSelect\" class=\"sev-select\" onchange=\"filterRows()\"><option value=\"all\">").Append(H(T("Tüm Teknik Disiplinler", "All Technical Domains"))).Append("</option>");
        // Domains are sorted ordinally, so upper-case names come before lower-case ones.
        foreach (var d in domains.OrderBy(s => s, StringComparer.Ordinal))
        {
            // The raw domain is both the option value and its label, and filterRows compares it
            // with the row's data-domain.
            sb.AppendFormat("<option value=\"{0}\">{0}</option>", H(d));
        }
        // Severity values critical, warning, healthy and pending map to the score ranges in
        // filterRows; fix values model_fix, audit_stamp, fixable and audit_only map to remediation
        // kind and the data-rem flag.
        sb.Append("</select>")
          .Append("<select id=\"severitySelect\" class=\"sev-select\" onchange=\"filterRows()\">")
          .AppendFormat("<option value=\"all\">{0}</option><option value=\"critical\">{1}</option><option value=\"warning\">{2}</option><option value=\"healthy\">{3}</option><option value=\"pending\">{4}</option>", H(T("Tüm Skor Durumları", "All Score States")), H(T("Kritik (< 65)", "Critical (< 65)")), H(T("Uyarı (65 - 84.9)", "Warning (65 - 84.9)")), H(T("Sağlıklı (>= 85)", "Healthy (>= 85)")), H(T("Beklemede (Taranmadı)", "Pending (Not Run)")))
          .Append("</select>")
          .Append("<select id=\"fixableSelect\" class=\"sev-select\" onchange=\"filterRows()\">")
          .AppendFormat("<option value=\"all\">{0}</option><option value=\"model_fix\">{1}</option><option value=\"audit_stamp\">{2}</option><option value=\"fixable\">{3}</option><option value=\"audit_only\">{4}</option>", H(T("Tüm Onarım Tipleri", "All Fix Modes")), H(T("Gerçek Model Düzeltmesi (Model Fix)", "Real Model Fix")), H(T("Yorum Damgalama (Audit Stamp)", "Comment Stamp")), H(T("Tüm Onarılabilir (Fix + Stamp)", "All Remediable")), H(T("Yalnız Salt Denetim (Audit Only)", "Audit Only")))
          .Append("</select>")
          .Append("<select id=\"bepProfileSelect\" class=\"sev-select\" onchange=\"onBepProfileChange()\">")
          .AppendFormat("<option value=\"all\">{0}</option>", H(T("BEP / RIBA LOD Filtresi: Tümü", "BEP / RIBA LOD Profile: All")))
          .Append("<option value=\"LOD200\">RIBA LOD 200</option><option value=\"LOD300\">RIBA LOD 300</option><option value=\"LOD350\">RIBA LOD 350</option><option value=\"LOD400\">RIBA LOD 400</option><option value=\"LOD500\">RIBA LOD 500</option>")
          .Append("<option value=\"ISO19650_CDE\">ISO 19650 CDE</option><option value=\"MEP_SYSTEMS\">MEP Systems</option><option value=\"FIRE_LIFE_SAFETY\">Fire &amp; ADA</option><option value=\"SUSTAINABILITY_ESG\">ESG &amp; Carbon</option>")
          .Append("</select>")
          .AppendFormat("<button type=\"button\" class=\"act-btn\" onclick=\"runSelectedBepProfile()\">{0} {1}</button>", StudioSvgIcons.Icon("play", "currentColor", 13), H(T("Profili Tara", "Run Profile")))
          .Append("<span id=\"entFilterCountBadge\" class=\"std-pill\">75 / 75</span>")
          .AppendFormat("<button type=\"button\" class=\"act-btn\" onclick=\"resetEngineFilters()\">{0}</button>", H(T("Temizle", "Reset")))
          .Append("</div><div style=\"display:flex;gap:6px;flex-wrap:wrap;align-items:center;\">")
          .Append("<span id=\"entSelectedCountBadge\" class=\"std-pill\">0</span>")
          .AppendFormat("<button type=\"button\" class=\"act-btn\" onclick=\"runCheckedEngines()\">{0} {1}</button>", StudioSvgIcons.Icon("play", "currentColor", 13), H(T("Seçilileri Tara", "Scan Checked")))
          .AppendFormat("<button type=\"button\" class=\"act-btn\" onclick=\"dryrunCheckedEngines()\">{0} Dry-Run</button>", StudioSvgIcons.Icon("flask", "currentColor", 13))
          .AppendFormat("<button type=\"button\" class=\"act-btn rem-btn\" onclick=\"remediateCheckedEngines()\">{0} {1}</button>", StudioSvgIcons.Icon("bolt", "currentColor", 13), H(T("Seçilileri Onar", "Fix Checked")))
          .Append("</div></div>\n");

        // Hidden until __enterpriseResult receives dry_run_steps; its summary and body elements
        // are filled by the script and the Close button only hides the panel.
        sb.Append("<div id=\"entDryRunPanel\" class=\"ent-dryrun-card\" style=\"display:none;\">")
          .AppendFormat("<div style=\"display:flex;justify-content:space-between;align-items:center;gap:8px;\"><strong>{0} {1}</strong>", StudioSvgIcons.Icon("flask", "currentColor", 14), H(T("Dry-Run Onarım Simülasyonu (Salt Okunur)", "Dry-Run Remediation Preview (Read-Only)")))
          .AppendFormat("<button type=\"button\" class=\"act-btn\" onclick=\"document.getElementById('entDryRunPanel').style.display='none'\">{0}</button></div>", H(T("Kapat", "Close")))
          .Append("<p id=\"entDryRunSummary\" class=\"ent-muted\" style=\"margin:6px 0 0 0;font-size:12px;\"></p><div id=\"entDryRunBody\"></div></div>\n");

        // The header checkbox calls toggleSelectAllEngines, which skips rows hidden by the filters
        // so only visible engines get checked.
        sb.Append("<div class=\"split-workspace\"><div class=\"table-card\"><table><thead><tr>")
          .Append("<th style=\"width:30px;text-align:center;\"><input type=\"checkbox\" id=\"selectAllEnginesChk\" onchange=\"toggleSelectAllEngines(this.checked)\" /></th>")
          .AppendFormat("<th>{0}</th><th>{1}</th><th>{2}</th><th>{3}</th><th>{4}</th>", H(T("Durum", "State")), H(T("Motor & Alt Stüdyo", "Engine & Sub-Studio")), H(T("Skor", "Score")), H(T("Hedefler", "Targets")), H(T("İşlemler", "Actions")))
          .Append("</tr></thead><tbody>").Append(string.Join("\n", rowHtml)).Append("</tbody></table></div>");

        // The inspector body starts empty and is filled by selectEngineRow during startup
        // filtering, or by renderInspectorEmpty when no row is visible.
        sb.Append("<aside id=\"engineInspectorDock\" class=\"inspector-dock\">")
          .AppendFormat("<div style=\"border-bottom:1px solid var(--line);padding-bottom:8px;margin-bottom:10px;\"><strong style=\"font-size:12.5px;\">{0}</strong></div>", H(T("Canlı Motor Denetçisi", "Live Engine Inspector")))
          .Append("<div id=\"engineInspectorBody\"></div></aside></div>\n</section>\n");
    }

    /// <summary>
    /// Writes the hotspot table from elements flagged by more than one engine.
    /// </summary>
    private static void AppendHotspotsSection(StringBuilder sb, string activeSection, IDictionary<string, object?> synthesis, Func<string, string, string> T)
    {
        // Shown for the hotspots key or "all".
        var showHotspots = activeSection == "all" || activeSection == "hotspots";
        // Hotspots are computed from synthesis by EnterprisePortfolioRules, and only the first 25
        // rows are written.
        var hotspots = EnterprisePortfolioRules.Hotspots(synthesis);
        var hotspotRows = EnterpriseEvidence.Rows(hotspots["hotspots"]).Take(25).ToList();

        // The header has six columns, which the empty-state row's colspan must match.
        sb.Append("<section id=\"sec-hotspots\" style=\"display:").Append(showHotspots ? "block" : "none").Append(";\">\n<div class=\"ent-card\"><div class=\"ent-card-head\">")
          .AppendFormat("<span class=\"ent-card-title\">{0}</span></div><table><thead><tr><th>ID</th><th>{1}</th><th>{2}</th><th>{3}</th><th>{4}</th><th>{5}</th></tr></thead><tbody>", H(T("Çoklu-Motor Risk Odakları (Ortak Etkilenen Elemanlar)", "Multi-Engine Risk Hotspots")), H(T("Motor Sayısı", "Engines")), H(T("Disiplinler", "Domains")), H(T("Risk Skoru", "Risk")), H(T("İşaretleyen Motorlar", "Flagged By")), H(T("İşlem", "Action")));

        // With no hotspot rows a single full-width message row is written instead.
        if (hotspotRows.Count == 0)
        {
            sb.AppendFormat("<tr><td colspan=\"6\" class=\"ent-muted\" style=\"text-align:center;\">{0}</td></tr>", H(T("Çoklu motor tarafından işaretlenen ortak riskli eleman bulunmadı.", "No multi-engine hotspot elements detected yet.")));
        }
        else
        {
            // Rows are written in the order the hotspot rules return them.
            foreach (var hs in hotspotRows)
            {
                // The element id is used both in the displayed code cell and in the focus and
                // section-box commands.
                var eid = EnterpriseEvidence.S(hs["element_id"]);
                // Placeholder {0} fills the id cell and both buttons; the Focus label is
                // concatenated into the template rather than passed as an argument. The risk score
                // is printed with one decimal, and domains and engines are joined with commas.
                sb.AppendFormat(CultureInfo.InvariantCulture, "<tr><td><code>#{0}</code></td><td><strong>{1}</strong></td><td>{2}</td><td>{3:0.0}</td><td style=\"font-size:11px;\">{4}</td><td style=\"white-space:nowrap;\"><button type=\"button\" class=\"act-btn primary\" style=\"padding:3px 8px;margin-right:4px;\" onclick=\"triggerRevitAction('focus','{0}','')\">" + H(T("Odakla", "Focus")) + "</button><button type=\"button\" class=\"act-btn\" style=\"padding:3px 8px;\" onclick=\"triggerRevitAction('sectionbox','{0}','')\">3B</button></td></tr>", H(eid), Convert.ToInt32(hs["engine_count"], CultureInfo.InvariantCulture), H(string.Join(", ", EnterpriseEvidence.Items(hs["domains"]).Select(EnterpriseEvidence.S))), EnterpriseEvidence.N(hs["composite_risk_score"]), H(string.Join(", ", EnterpriseEvidence.Items(hs["engines"]).Select(EnterpriseEvidence.S))));
            }
        }
        // Closes the hotspot table, card and section.
        sb.Append("</tbody></table></div>\n</section>\n");
    }

    /// <summary>
    /// Writes the prioritized remediation queue, using idMap to give each entry's buttons the
    /// engine's element ids.
    /// </summary>
    private static void AppendQueueSection(StringBuilder sb, string activeSection, IDictionary<string, object?> synthesis, IDictionary<string, object?> idMap, Func<string, string, string> T)
    {
        // Shown for the queue key or "all".
        var showQueue = activeSection == "all" || activeSection == "queue";
        // The queue is built from synthesis by EnterprisePortfolioRules, and only its first 25
        // entries are written.
        var rem = EnterprisePortfolioRules.RemediationQueue(synthesis);
        var queueRows = EnterpriseEvidence.Rows(rem["prioritized_queue"]).Take(25).ToList();

        // Six header columns, matched by the empty-state colspan below.
        sb.Append("<section id=\"sec-queue\" style=\"display:").Append(showQueue ? "block" : "none").Append(";\">\n<div class=\"ent-card\"><div class=\"ent-card-head\">")
          .AppendFormat("<span class=\"ent-card-title\">{0}</span></div><table><thead><tr><th>#</th><th>{1}</th><th>{2}</th><th>{3}</th><th>{4}</th><th>{5}</th></tr></thead><tbody>", H(T("Öncelikli Onarım Kuyruğu", "Prioritized Remediation Queue")), H(T("Katman", "Tier")), H(T("Motor & Onarım Tipi", "Engine & Fix Kind")), H(T("Skor / Öge", "Score / Count")), H(T("Önerilen Çözüm", "Remediation")), H(T("İşlem", "Action")));

        // With an empty queue a single message row asks for a scan first.
        if (queueRows.Count == 0)
        {
            sb.AppendFormat("<tr><td colspan=\"6\" class=\"ent-muted\" style=\"text-align:center;\">{0}</td></tr>", H(T("Kuyruk oluşturmak için bir veya daha fazla alt stüdyo tarayın.", "Scan one or more suites to populate the queue.")));
        }
        else
        {
            // The displayed rank is qi + 1, so the first entry shows 1.
            for (var qi = 0; qi < queueRows.Count; qi++)
            {
                // Each queue entry supplies engine_id, tier, title_tr, live_score,
                // affected_element_count and remediation_tr.
                var d = queueRows[qi];
                var eid = EnterpriseEvidence.S(d["engine_id"]);
                // The kind tag is looked up again from the suite catalog by engine id rather than
                // read from the queue entry.
                var kindTag = ""; var remKindStr = EnterpriseSuiteCatalog.GetRemediationKind(eid);
                // MODEL_FIX and AUDIT_STAMP get their own tags and any other kind is shown as
                // AUDIT.
                if (remKindStr == "MODEL_FIX") kindTag = "<span class=\"tag tag-fix\">MODEL FIX</span>";
                else if (remKindStr == "AUDIT_STAMP") kindTag = "<span class=\"tag tag-stamp\">STAMP</span>";
                else kindTag = "<span class=\"tag tag-audit\">AUDIT</span>";
                // Takes the first 15 items of the engine's list in idMap and joins them with
                // commas; these become the ids argument of Focus and Dry-Run.
                var idsCsv = string.Join(",", EnterpriseEvidence.Items(EnterpriseEvidence.Get(idMap, eid)).Take(15).Select(EnterpriseEvidence.S));
                // {4} is the engine id, reused as the extra argument of both commands, and {8} is
                // the id list; the live score prints with one decimal next to the affected element
                // count.
                sb.AppendFormat(CultureInfo.InvariantCulture, "<tr><td><strong>{0}</strong></td><td><span class=\"std-pill\">{1}</span></td><td><strong>{2}</strong> {3}<br/><span class=\"ent-muted\" style=\"font-size:11px;\"><code>{4}</code></span></td><td>{5:0.0} / {6}</td><td style=\"font-size:11.5px;\">{7}</td><td style=\"white-space:nowrap;\"><button type=\"button\" class=\"act-btn primary\" style=\"padding:3px 8px;margin-right:4px;\" onclick=\"triggerRevitAction('focus','{8}','{4}')\">" + H(T("Odakla", "Focus")) + "</button><button type=\"button\" class=\"act-btn rem-btn\" style=\"padding:3px 8px;\" onclick=\"triggerRevitAction('dryrun_engine','{8}','{4}')\">Dry-Run</button></td></tr>", qi + 1, H(d["tier"]), H(d["title_tr"]), kindTag, H(eid), EnterpriseEvidence.N(d["live_score"]), Convert.ToInt32(d["affected_element_count"], CultureInfo.InvariantCulture), H(d["remediation_tr"]), H(idsCsv));
            }
        }
        // Closes the queue table, card and section.
        sb.Append("</tbody></table></div>\n</section>\n");
    }
}
