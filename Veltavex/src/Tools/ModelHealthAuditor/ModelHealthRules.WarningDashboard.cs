/*
 * Builds one self-contained HTML page, with styles, markup and script, for browsing grouped model
 * warnings, filtering and sorting them, and sending focus, isolate, section-box or remediation
 * commands back to the Revit host. The C# part flattens the intelligence dictionary into row
 * payloads for each grouping mode. It also gathers level, owner and domain lists for the filters,
 * collects fingerprints of new warnings from a snapshot diff, and turns a stored UI state into an
 * init object. These are written as JSON globals that the embedded script reads on load to restore
 * filters, the active section and the scroll position. Commands leave the page as command URLs,
 * posted to a WebView2 host when one is present, and results come back through
 * window.onRevitActionCompleted and window.onRevitSelectionInspected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Reports;

namespace Veltavex.Tools.ModelHealthAuditor;

/// <summary>
/// Warning Intelligence Studio: grouping explorer, bidirectional Revit↔Web selection
/// and Revit-hosted action bridge.
///
/// HTML uses <see cref="StringBuilder"/> + <see cref="CultureInfo.InvariantCulture"/> for
/// numeric interpolation.
/// </summary>
public static partial class ModelHealthRules
{
    /// <summary>
    /// Modern interactive intelligence studio: grouping tabs, Revit↔Web selection
    /// bridge, filterable table, and evidence panel.
    /// </summary>
    public static string RenderInteractiveWarningDashboardHtml(
        Dictionary<string, object> intelligence = null,
        IEnumerable<object> warningRecords = null,
        string modelTitle = "Revit BIM Model",
        Dictionary<string, object> healthScorecard = null,
        Dictionary<string, object> healthSummary = null,
        string lastActionBannerTr = "",
        Dictionary<string, object> preflightSummary = null,
        string preflightProfile = "standard_qa",
        Dictionary<string, object> snapshotDiff = null,
        Dictionary<string, object> dryRunReport = null,
        IDictionary<string, object> uiState = null,
        IReadOnlyList<Dictionary<string, object>> historyEntries = null,
        string activeLang = "tr",
        bool isStandby = false,
        bool scanWarnings = true,
        bool scanHygiene = true,
        bool scanPreflight = true,
        bool scanSheets = false)
    {
        // Only a trimmed, case-insensitive "en" selects English, so " EN " is English. Null, an
        // empty value, or any other code such as "de" falls back to the Turkish texts.
        var isEn = string.Equals((activeLang ?? "").Trim(), "en", StringComparison.OrdinalIgnoreCase);
        // This local function is passed to every Append helper below, so all sections use the same
        // language choice. In every call the Turkish text comes first and the English text second.
        string Localize(string trText, string enText) => isEn ? enText : trText;

        // When the caller passes no precomputed intelligence, it is computed here from the raw
        // records with the "by_signature" grouping. When a dictionary is supplied it is used as it
        // is, and warningRecords is not read at all.
        var intel = intelligence ?? AnalyzeModelWarningsDashboard(warningRecords, "by_signature");
        // The KPI block of the intelligence supplies the warning-only score and grade below, the
        // total warning count and the data for the KPI strip.
        var kpis = WDict(WGet(intel, "kpis"));
        // A missing health summary becomes an empty dictionary. The lookups for raw totals and
        // geometry sampling further down then take their fallback values instead of working on
        // null.
        var summary = healthSummary ?? new Dictionary<string, object>();
        // The preview card payload is built from the same intelligence, with 40 as its second
        // argument. Only the gallery workspace uses it.
        var previews = BuildWarningPreviewCardsPayload(intel, 40);
        // Each scan toggle is read from uiState under its opt_scan_* key, with the matching method
        // parameter passed as the fallback. The four results go to the control strip and into the
        // init state, so the page's engine checkboxes start in the same state.
        var runScanWarn = UiBool(uiState, "opt_scan_warnings", scanWarnings);
        var runScanHyg = UiBool(uiState, "opt_scan_hygiene", scanHygiene);
        var runScanPre = UiBool(uiState, "opt_scan_preflight", scanPreflight);
        var runScanSheet = UiBool(uiState, "opt_scan_sheets", scanSheets);

        // The warning-only score and grade come from the KPIs, with 100 and "A" passed as
        // fallbacks. These values are still shown in the KPI strip when a composite score replaces
        // them in the hero.
        var warningHealthScore = WN(WOr(WGet(kpis, "warning_health_score"), 100d));
        var warningGrade = WS(WOr(WGet(kpis, "warning_grade"), "A"));
        // A composite score is used only when a scorecard exists and holds a non-null
        // weighted_health_score. A scorecard without that key keeps the warning-only score and
        // grade in place.
        var hasCompositeScore = healthScorecard != null && WGet(healthScorecard, "weighted_health_score") != null;
        var weightedHealthScore = hasCompositeScore ? WN(healthScorecard, "weighted_health_score", warningHealthScore) : warningHealthScore;
        var letterGrade = hasCompositeScore ? WS(healthScorecard, "letter_grade", warningGrade) : warningGrade;
        // In standby the hero shows a localized "Standby" word instead of a number. Otherwise the
        // score gets one decimal place with invariant culture, so 87.46 with grade "B" becomes
        // "87.5/100 (B)" on any machine locale.
        var scoreDisp = isStandby
            ? Localize("Beklemede", "Standby")
            : string.Format(CultureInfo.InvariantCulture, "{0:0.0}/100 ({1})", weightedHealthScore, letterGrade);

        // Maps each grouping mode to its list of flattened group rows. It is serialized as the
        // GROUPINGS global, which the page's table, inspector, stepper and batch selection all
        // read for the current mode.
        var groupingPayload = new Dictionary<string, object>();
        // Level names from every group in every mode, compared ordinally. They are passed to the
        // groups workspace to fill the level filter.
        var clientDomainSet = new HashSet<string>(StringComparer.Ordinal);
        // Owner names are deduplicated case-insensitively, so two spellings that differ only in
        // case give one entry. The spelling that was added first is the one kept.
        var clientOwnerSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Maps a domain id to its Turkish title for the domain filter. When several groups share
        // an id, the last group processed decides the label.
        var domainLabelById = new Dictionary<string, string>(StringComparer.Ordinal);
        // Groups in any mode whose sample resolves to the same key share one set of plan, iso and
        // heatmap SVGs instead of rendering them again.
        var domainSvgCache = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        // groups_by_mode is read as a non-generic IDictionary. If it is missing or has another
        // type, rawGroups is null and the lookup below passes null to WDList for every mode.
        var rawGroups = WGet(intel, "groups_by_mode") as IDictionary;

        // Every mode in GroupingModes gets an entry in the payload, even if it has no groups. The
        // same collection is used further down to check the stored group mode.
        foreach (var modeKey in GroupingModes)
        {
            // Rows for this mode, in the order the intelligence lists its groups. The script sorts
            // them again on the client by the chosen field.
            var modeGroups = new List<Dictionary<string, object>>();
            // rawGroups[modeKey] is handed to WDList whether or not that key exists.
            foreach (var g in WDList(rawGroups is not null ? rawGroups[modeKey] : null))
            {
                // All of a group's warnings feed its levels, owners, fingerprints and heatmap.
                // Only the first 15 become drilldown items further down.
                var warnings = WDList(WGet(g, "warnings"));
                // Keeps non-empty level names other than the "-" placeholder, then deduplicates
                // and sorts them ordinally. For example ["L2", "-", "L1", "L2", ""] becomes ["L1",
                // "L2"]. The script's level filter matches a row when this list contains the
                // selected level.
                var levels = warnings
                    .Select(w => WS(w, "level_name"))
                    .Where(s => s.Length > 0 && s != "-")
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(s => s, StringComparer.Ordinal)
                    .ToList();

                // Each level of the group is also added to the global set that fills the level
                // dropdown, so every option matches at least one row in some mode.
                foreach (var l in levels)
                {
                    clientDomainSet.Add(l);
                }

                // Owners are stored on the row for the owner filter and the owner pill. They are
                // also merged into the global owner set for the dropdown.
                var owners = ExtractWarningOwners(warnings);
                foreach (var o in owners)
                {
                    clientOwnerSet.Add(o);
                }

                // The group's fingerprints are what the script checks against the set of new
                // fingerprints (built after this loop) to show the NEW badge and to apply the
                // only-new filter.
                var fingerprints = ExtractWarningFingerprints(warnings);
                var domainId = WS(g, "domain_id");
                var domainLabel = WS(g, "domain_title_tr");
                // A label is recorded only when both the domain id and the Turkish title are
                // non-empty. Groups without a domain add nothing to the map.
                if (domainId.Length > 0 && domainLabel.Length > 0)
                {
                    domainLabelById[domainId] = domainLabel;
                }

                // The sample is chosen in this order: the group's sample_warning, then its first
                // warning, then the group dictionary itself. This leaves the previews something to
                // draw from even when a group has no warning list.
                var sample = WDict(WOr(WGet(g, "sample_warning"), warnings.FirstOrDefault(), g));
                // The cache key falls back in this order: the sample's warning_id, then the
                // group_key, then the sample's first four ids joined by commas, for example
                // "101,102,103,104".
                var svgCacheKey = WS(WOr(WGet(sample, "warning_id"), WGet(g, "group_key"), string.Join(",", WIds(sample).Take(4))));
                // Only the first group that produces a given key renders the SVGs. Later groups
                // with the same key reuse them, including a heatmap drawn from the first group's
                // warning list.
                if (!domainSvgCache.ContainsKey(svgCacheKey))
                {
                    // Three 330×195 views per key. Only the heatmap call also receives the group's
                    // warnings.
                    domainSvgCache[svgCacheKey] = new Dictionary<string, string>
                    {
                        ["plan"] = RenderWarningPreviewSvg(sample, 330, 195, "plan"),
                        ["iso"] = RenderWarningPreviewSvg(sample, 330, 195, "iso"),
                        ["heatmap"] = RenderWarningPreviewSvg(sample, 330, 195, "heatmap", warnings),
                    };
                }

                // The strategy falls back from the group to the sample and then to
                // "MANUAL_INSPECTION". The inspector passes it as the extra value of its Dry-Run
                // and Auto-Fix commands.
                var autoStrategy = WS(WOr(WGet(g, "auto_remediation_strategy"), WGet(sample, "auto_remediation_strategy"), "MANUAL_INSPECTION"));
                // Only the first 15 warnings become drilldown items in the expandable sub-table.
                // The row's warning and element counts still come from the group's own totals.
                var items = warnings.Take(15).Select(w =>
                {
                    // The ids of a single warning. The first six become element_ids, which drive
                    // the sub-table's "Go to Pair" and 3D buttons.
                    var ids = WIds(w);
                    // The primary id comes from element_id, otherwise from the first listed id,
                    // converted with invariant culture. The script shows the "1. #" focus button
                    // only when this value is above zero.
                    var primaryId = Convert.ToInt64(WOr(WGet(w, "element_id"), ids.FirstOrDefault()), CultureInfo.InvariantCulture);
                    // The secondary id comes from secondary_element_id, otherwise from the second
                    // listed id. The script shows a "2. #" button only when it is above zero, so a
                    // single-element warning shows just the pair and primary buttons.
                    var secondaryId = Convert.ToInt64(WOr(WGet(w, "secondary_element_id"), ids.Skip(1).FirstOrDefault()), CultureInfo.InvariantCulture);
                    // The owner falls back from last_changed_by to owner to creator and is
                    // trimmed. An empty result means the sub-table row shows no owner after the
                    // workset.
                    var owner = WS(WOr(WGet(w, "last_changed_by"), WGet(w, "owner"), WGet(w, "creator"))).Trim();
                    // A stored fingerprint, trimmed, takes priority over a computed one.
                    var fingerprint = WS(WGet(w, "fingerprint")).Trim();
                    // Only a blank stored fingerprint triggers the computed one. The snapshot
                    // diff's new warnings use the same fallback below.
                    if (fingerprint.Length == 0)
                    {
                        fingerprint = BuildWarningFingerprint(w);
                    }
                    // Missing severity, level, category pair or workset become "MEDIUM" or "-".
                    // Ids are written with invariant culture so the JSON carries plain digits. Up
                    // to four element labels are kept, and the sub-table joins them with " x ",
                    // falling back to "#" plus the ids.
                    return new Dictionary<string, object>
                    {
                        ["warning_id"] = WS(w, "warning_id"),
                        ["description"] = WS(w, "description"),
                        ["severity"] = WOr(WGet(w, "severity"), "MEDIUM"),
                        ["level_name"] = WOr(WGet(w, "level_name"), "-"),
                        ["category_pair"] = WOr(WGet(w, "category_pair"), "-"),
                        ["workset_name"] = WOr(WGet(w, "workset_name"), "-"),
                        ["owner"] = owner,
                        ["fingerprint"] = fingerprint,
                        ["element_ids"] = ids.Take(6).Select(id => id.ToString(CultureInfo.InvariantCulture)).ToList(),
                        ["element_labels"] = WL(WGet(w, "element_labels")).Take(4).Select(WS).ToList(),
                        ["primary_id"] = primaryId.ToString(CultureInfo.InvariantCulture),
                        ["secondary_id"] = secondaryId.ToString(CultureInfo.InvariantCulture),
                    };
                }).ToList();

                // The row keys are exactly the fields the script reads. Severity falls back to
                // "MEDIUM", and counts are cast to int. Resolution steps are joined with " • "
                // into one line. can_auto_remediate is true when the flag is truthy or the
                // strategy is outside the case-sensitive set MANUAL_INSPECTION, NONE and empty.
                // For example, flag false with strategy "NONE" gives false, so the only-auto
                // filter hides that row and its Auto-Fix badge is not shown.
                modeGroups.Add(new Dictionary<string, object>
                {
                    ["group_key"] = WS(g, "group_key"),
                    ["group_title"] = WS(g, "group_title"),
                    ["domain_id"] = domainId,
                    ["domain_label_tr"] = domainLabel,
                    ["max_severity"] = WOr(WGet(g, "highest_severity"), "MEDIUM"),
                    ["warning_count"] = (int)WN(g, "warning_count"),
                    ["unique_element_count"] = (int)WN(g, "unique_element_count"),
                    ["total_regen_penalty_ms"] = WN(g, "total_regen_penalty_ms"),
                    ["levels"] = levels,
                    ["owners"] = owners,
                    ["fingerprints"] = fingerprints,
                    ["sample_element_ids"] = WIds(g).Select(id => id.ToString(CultureInfo.InvariantCulture)).ToList(),
                    ["root_cause_tr"] = WS(g, "root_cause_tr"),
                    ["resolution_tr"] = string.Join(" • ", WarningSteps(WGet(g, "resolution_steps_tr"))),
                    ["auto_strategy"] = autoStrategy,
                    ["can_auto_remediate"] = WTruthy(WGet(g, "can_auto_remediate")) ||
                        !new[] { "MANUAL_INSPECTION", "NONE", "" }.Contains(autoStrategy),
                    ["plan_svg"] = domainSvgCache[svgCacheKey]["plan"],
                    ["iso_svg"] = domainSvgCache[svgCacheKey]["iso"],
                    ["heatmap_svg"] = domainSvgCache[svgCacheKey]["heatmap"],
                    ["items"] = items,
                });
            }

            // The mode's entry is assigned once, after all of its groups are built.
            groupingPayload[modeKey] = modeGroups;
        }

        // An ordered list of distinct fingerprints. Each fingerprint is kept only at its first
        // occurrence, compared ordinally.
        var newFingerprints = new List<string>();
        // Without a snapshot diff the list stays empty. No row then gets a NEW badge, and turning
        // on the only-new filter hides every row and card.
        if (snapshotDiff is not null)
        {
            // Only the diff's new_warnings are read. Other parts of the diff go to the health
            // workspace as the whole dictionary.
            foreach (var w in WDList(WGet(snapshotDiff, "new_warnings")))
            {
                // The stored fingerprint is trimmed, so one made only of spaces counts as blank
                // and is computed instead.
                var fp = WS(WGet(w, "fingerprint")).Trim();
                if (fp.Length == 0)
                {
                    // Uses the same computed fallback as the drilldown items above, so a new
                    // warning without a stored fingerprint is still matched.
                    fp = BuildWarningFingerprint(w);
                }
                // Empty results are dropped, and duplicates are skipped with an ordinal
                // comparison. The script later turns this list into newFingerprintMap.
                if (fp.Length > 0 && !newFingerprints.Contains(fp, StringComparer.Ordinal))
                {
                    newFingerprints.Add(fp);
                }
            }
        }

        // The KPI total falls back to 0. The raw total and the sampled geometry count each fall
        // back to that KPI total. Without a summary they are all equal, and the page reads "Ready
        // — N Warnings" unless geometry_truncated is truthy.
        var totalWarnings = (int)WN(kpis, "total_warnings", 0);
        var totalRaw = (int)WN(summary, "total_raw_warnings", totalWarnings);
        var geoSampled = (int)WN(summary, "geometry_sampled_warnings", totalWarnings);
        // When geometry_truncated is truthy, the script's status label shows "sampled / total" and
        // the command bar's sync tone becomes "pending".
        var geoTruncated = WTruthy(WGet(summary, "geometry_truncated"));

        // Restores the last workspace section from uiState, with "groups" as the fallback.
        var uiSection = UiStr(uiState, "ui_section", "groups");
        // Only the four section keys and "all" are accepted. "all" makes the script show every
        // section at once, and an unknown stored value such as "settings" is reset to "groups".
        if (!new[] { "groups", "health", "cascade", "gallery", "all" }.Contains(uiSection, StringComparer.Ordinal))
        {
            uiSection = "groups";
        }
        // Restores the last grouping mode, with "by_signature" as the fallback.
        var uiGroupMode = UiStr(uiState, "group_mode", "by_signature");
        // The stored mode must appear in GroupingModes (ordinal, case-sensitive). A mode that is
        // no longer listed falls back to "by_signature", so the script never opens a tab that has
        // no payload entry.
        if (!GroupingModes.Contains(uiGroupMode, StringComparer.Ordinal))
        {
            uiGroupMode = "by_signature";
        }

        // The key names match the object returned by window.__mhCollectUiState in the script, so
        // state collected from the page has the same shape as the uiState read here.
        // total_warnings carries the raw total, not the KPI total. Filters travel as raw strings,
        // and the script sets a select only when the stored value is non-empty.
        var initState = new Dictionary<string, object>
        {
            ["active_lang"] = isEn ? "en" : "tr",
            ["ui_section"] = uiSection,
            ["group_mode"] = uiGroupMode,
            ["search_query"] = UiStr(uiState, "search_query", ""),
            ["severity_filter"] = UiStr(uiState, "severity_filter", "ALL"),
            ["level_filter"] = UiStr(uiState, "level_filter", "ALL"),
            ["domain_filter"] = UiStr(uiState, "domain_filter", "ALL"),
            ["owner_filter"] = UiStr(uiState, "owner_filter", "ALL"),
            ["only_auto"] = UiBool(uiState, "only_auto", false),
            ["only_new"] = UiBool(uiState, "only_new", false),
            ["sort_field"] = UiStr(uiState, "sort_field", "warnings"),
            ["sort_asc"] = UiBool(uiState, "sort_asc", false),
            ["inspector_mode"] = UiStr(uiState, "inspector_mode", "plan"),
            ["opt_zoom"] = UiBool(uiState, "opt_zoom", true),
            ["opt_sectionbox"] = UiBool(uiState, "opt_sectionbox", false),
            ["opt_isolate"] = UiBool(uiState, "opt_isolate", false),
            ["opt_highlight"] = UiBool(uiState, "opt_highlight", true),
            ["opt_allow_dup"] = UiBool(uiState, "opt_allow_dup", false),
            ["opt_scan_warnings"] = runScanWarn,
            ["opt_scan_hygiene"] = runScanHyg,
            ["opt_scan_preflight"] = runScanPre,
            ["opt_scan_sheets"] = runScanSheet,
            ["is_standby"] = isStandby,
            ["resolved_keys"] = UiStrList(uiState, "resolved_keys"),
            ["scroll_y"] = UiInt(uiState, "scroll_y", 0),
            ["new_fingerprints"] = newFingerprints,
            ["total_warnings"] = totalRaw,
            ["geometry_truncated"] = geoTruncated,
            ["geometry_sampled"] = geoSampled,
        };

        // Accumulates the whole document in order: head and stylesheet, sections from the Append
        // helpers, the data script, then the behaviour script.
        var sb = new StringBuilder();
        // The lang attribute follows the same en/tr choice as Localize. The title is the model
        // title followed by the localized studio name.
        sb.Append("<!DOCTYPE html><html lang=\"").Append(isEn ? "en" : "tr").Append("\"><head><meta charset=\"utf-8\"><title>").Append(WH(modelTitle)).Append(" — ").Append(WH(Localize("BIM Uyarı Zekası ve Model Sağlığı Stüdyosu", "BIM Warning Intelligence & Model Health Studio"))).Append("</title>");
        // Inserts the shared favicon link markup right after the title.
        sb.Append(BrandAssetsHtml.RenderVeltavexFaviconLinkHtml());
        // The verbatim stylesheet (doubled quotes become single quotes in the output) defines the
        // light palette as custom properties on :root. Dark overrides apply when html has the
        // class prm-dark or data-theme="dark", mostly with !important. --mh-sticky-top starts at
        // 116px, and syncMhStickyTop rewrites it from the live banner's height plus 14, clamped to
        // 96–220. For example, a 150px banner gives 164px and a 60px banner gives 96px. .hidden
        // uses !important so preview stages stay hidden, and the split workspace drops to one
        // column below 1120px.
        sb.Append("<style>").Append(@"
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
    --mh-sticky-top: 116px;
  }
  * { box-sizing: border-box; }
  body {
    margin: 0;
    font-family: 'Segoe UI', -apple-system, BlinkMacSystemFont, Roboto, sans-serif;
    background: var(--bg);
    color: var(--ink);
    -webkit-font-smoothing: antialiased;
  }
  .mh-wrap {
    max-width: 1460px;
    margin: 0 auto;
    padding: 14px 22px 48px 22px;
  }
  .mh-hero {
    background: linear-gradient(135deg, #0F172A 0%, #173E6E 62%, #1763AB 100%);
    color: #F8FAFC;
    border-radius: 13px;
    padding: 15px 20px;
    margin-bottom: 14px;
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 14px;
    box-shadow: 0 4px 14px rgba(15, 23, 42, 0.14);
  }
  .mh-hero-left { display: flex; align-items: center; gap: 14px; flex: 1; min-width: 280px; }
  .mh-brand-kicker {
    font-size: 10px;
    font-weight: 800;
    letter-spacing: 0.1em;
    text-transform: uppercase;
    color: #93C5FD;
    margin-bottom: 3px;
  }
  .mh-hero h1 { margin: 0 0 3px 0; font-size: 17.5px; font-weight: 700; color: #FFFFFF; }
  .mh-hero p { margin: 0; font-size: 12px; color: #CBD5E1; line-height: 1.35; }
  .mh-hero-right { display: flex; align-items: center; gap: 12px; flex-wrap: wrap; }
  .mh-score-ring {
    display: inline-flex;
    align-items: center;
    gap: 9px;
    padding: 5px 12px 5px 7px;
    border-radius: 999px;
    background: rgba(15, 23, 42, 0.55);
    border: 1px solid rgba(148, 163, 184, 0.35);
  }
  .mh-score-meta { display: flex; flex-direction: column; line-height: 1.15; }
  .mh-score-val { font-size: 13.5px; font-weight: 800; color: #FFFFFF; }
  .mh-score-sub { font-size: 10px; color: #CBD5E1; font-weight: 600; }
  .mh-export-wrap { position: relative; display: inline-block; }
  .mh-export-btn {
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
  .mh-export-btn:hover { background: rgba(255, 255, 255, 0.24); }
  .mh-export-menu {
    display: none;
    position: absolute;
    right: 0;
    top: calc(100% + 6px);
    min-width: 245px;
    background: #FFFFFF;
    border: 1px solid #CBD5E1;
    border-radius: 10px;
    box-shadow: 0 12px 28px rgba(15, 23, 42, 0.18);
    padding: 6px;
    z-index: 950;
  }
  .mh-export-menu.open { display: flex; flex-direction: column; gap: 2px; }
  .mh-export-item {
    display: flex;
    align-items: center;
    gap: 8px;
    width: 100%;
    text-align: left;
    border: none;
    background: transparent;
    color: #0F172A;
    padding: 7px 10px;
    border-radius: 6px;
    font-size: 12px;
    font-weight: 600;
    cursor: pointer;
  }
  .mh-export-item:hover { background: #EFF6FF; color: #1763AB; }
  .mh-export-sep { height: 1px; background: #E2E8F0; margin: 4px 6px; }
  .mh-trunc-pill {
    display: inline-flex;
    align-items: center;
    gap: 6px;
    padding: 4px 10px;
    border-radius: 999px;
    background: rgba(245, 158, 11, 0.2);
    border: 1px solid rgba(251, 191, 36, 0.55);
    color: #FDE68A;
    font-size: 11px;
    font-weight: 700;
  }
  .mh-trunc-btn {
    border: 1px solid rgba(254, 240, 138, 0.6);
    background: rgba(245, 158, 11, 0.35);
    color: #FFFFFF;
    border-radius: 999px;
    padding: 2px 8px;
    font-size: 10.5px;
    font-weight: 700;
    cursor: pointer;
  }
  .mh-trunc-btn:hover { background: #D97706; }

  .mh-control-strip, .mh-engine-strip {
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
  .mh-engine-title { font-size: 11px; font-weight: 800; text-transform: uppercase; letter-spacing: 0.04em; color: var(--muted); }
  .mh-sheet-toggle {
    font-size: 11px; font-weight: 700; color: #1D4ED8; background: #EFF6FF;
    border: 1px dashed #93C5FD; padding: 4px 8px; border-radius: 999px;
  }
  .mh-standby-card {
    background: var(--surface);
    border: 1px solid var(--line);
    border-left: 4px solid var(--cobalt);
    border-radius: 10px;
    padding: 13px 16px;
    margin-bottom: 14px;
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 12px;
  }
  .mh-standby-title { display: flex; align-items: center; gap: 7px; font-size: 13.5px; font-weight: 800; color: var(--ink); margin-bottom: 3px; }
  .mh-standby-sub { font-size: 12px; color: var(--muted); line-height: 1.45; }
  .mh-cam-opts { display: flex; align-items: center; gap: 12px; flex-wrap: wrap; font-size: 11.5px; color: var(--ink); }
  .mh-cam-opts label { cursor: pointer; display: inline-flex; align-items: center; gap: 4px; font-weight: 600; }
  .mh-queue-bar { display: flex; align-items: center; gap: 6px; flex-wrap: wrap; }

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
  .kpi-card.crit { border-top-color: var(--rose); }
  .kpi-card.warn { border-top-color: #D97706; }
  .kpi-card.ok { border-top-color: #059669; }
  .kpi-label { font-size: 10.5px; font-weight: 700; text-transform: uppercase; letter-spacing: 0.05em; color: var(--muted); }
  .kpi-value { font-size: 22px; font-weight: 800; color: var(--ink); margin: 3px 0; }
  .kpi-sub { font-size: 11px; color: var(--muted); }

  .mh-tabs-bar {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 8px 12px;
    margin-bottom: 14px;
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 8px;
  }
  .toolbar {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 10px 14px;
    margin-bottom: 14px;
    display: flex;
    flex-wrap: wrap;
    gap: 10px;
    align-items: center;
    justify-content: space-between;
  }
  .tab-group { display: flex; flex-wrap: wrap; gap: 6px; align-items: center; }
  .tab-btn {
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
  .tab-btn:hover { background: var(--blue-soft); border-color: #93C5FD; color: var(--cobalt); }
  .tab-btn.active { background: var(--cobalt); color: #FFFFFF; border-color: var(--cobalt); }
  .filter-controls { display: flex; gap: 8px; align-items: center; flex-wrap: wrap; }
  .search-input, .sev-select {
    padding: 6px 10px;
    border: 1px solid #CBD5E1;
    border-radius: 7px;
    font-size: 12px;
    background: #FFFFFF;
    color: var(--ink);
  }
  .search-input { min-width: 230px; }

  .mh-card {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 13px 16px;
    margin-bottom: 14px;
  }
  .mh-card-head {
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 8px;
    margin-bottom: 10px;
  }
  .mh-card-title { font-size: 12.5px; font-weight: 700; color: var(--ink); }
  .mh-muted { color: var(--muted); }
  .mh-pillar-row { display: flex; gap: 10px; flex-wrap: wrap; }
  .mh-pillar-item {
    flex: 1;
    min-width: 170px;
    background: var(--surface-alt);
    border: 1px solid var(--line);
    border-radius: 8px;
    padding: 8px 10px;
  }
  .mh-pillar-head { display: flex; justify-content: space-between; font-size: 11px; font-weight: 700; color: var(--ink); margin-bottom: 5px; }
  .mh-pillar-track { height: 6px; background: #E2E8F0; border-radius: 999px; overflow: hidden; }
  .mh-axis-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(230px, 1fr)); gap: 9px; }
  .mh-axis-card { border-radius: 8px; padding: 9px 11px; border: 1px solid #BBF7D0; background: #F0FDF4; }
  .mh-axis-card.is-warn { background: #FFFBEB; border-color: #FDE68A; }
  .mh-axis-card.is-fail { background: #FEF2F2; border-color: #FECACA; }
  .mh-axis-top { display: flex; justify-content: space-between; align-items: center; font-size: 11px; font-weight: 700; }
  .mh-axis-card.is-pass .mh-axis-top { color: #166534; }
  .mh-axis-card.is-warn .mh-axis-top { color: #92400E; }
  .mh-axis-card.is-fail .mh-axis-top { color: #991B1B; }
  .mh-axis-val { font-size: 12px; font-weight: 700; color: var(--ink); margin-top: 3px; }
  .mh-axis-btns { margin-top: 6px; display: flex; gap: 5px; flex-wrap: wrap; }

  .mh-bep-bar {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 10px 15px;
    margin-bottom: 14px;
    display: flex;
    align-items: center;
    justify-content: space-between;
    flex-wrap: wrap;
    gap: 10px;
  }
  .mh-snap-card {
    background: var(--blue-soft);
    border: 1px solid var(--blue-line);
    border-left: 4px solid var(--cobalt);
    border-radius: 10px;
    padding: 10px 14px;
    margin-bottom: 14px;
    font-size: 12px;
    color: #1E3A8A;
    display: flex;
    justify-content: space-between;
    align-items: center;
    flex-wrap: wrap;
    gap: 12px;
  }
  .mh-dryrun-card {
    background: var(--surface-alt);
    border: 1px solid #CBD5E1;
    border-left: 4px solid #059669;
    border-radius: 10px;
    padding: 12px 16px;
    margin-bottom: 14px;
  }
  .mh-trend-svg { display: block; border-radius: 6px; border: 1px solid var(--blue-line); }
  .mh-trend-bg { fill: #FFFFFF; }
  .mh-trend-title { fill: #0F172A; }
  .mh-trend-legend { fill: #475569; }
  .mh-banner {
    border-radius: 10px;
    padding: 10px 15px;
    margin-bottom: 14px;
    font-size: 12.5px;
    font-weight: 700;
    background: var(--emerald-bg);
    border: 1px solid var(--emerald-line);
    border-left: 5px solid #059669;
    color: #065F46;
  }
  .mh-banner.mh-banner-err {
    background: var(--rose-bg);
    border-color: var(--rose-line);
    border-left-color: var(--rose);
    color: #991B1B;
  }
  .mh-batch-bar {
    display: none;
    background: var(--blue-soft);
    border: 1px solid #93C5FD;
    border-radius: 10px;
    padding: 9px 14px;
    margin-bottom: 14px;
    align-items: center;
    justify-content: space-between;
    flex-wrap: wrap;
    gap: 10px;
  }

  .section-header { display: flex; align-items: center; justify-content: space-between; flex-wrap: wrap; gap: 8px; margin: 14px 0 10px 0; }
  .section-header h2 { margin: 0; font-size: 15px; color: var(--ink); }
  .table-card {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    overflow: auto;
    margin-bottom: 18px;
  }
  table { width: 100%; border-collapse: collapse; font-size: 12px; }
  th {
    background: var(--surface-alt);
    color: var(--ink);
    text-align: left;
    padding: 9px 11px;
    font-weight: 700;
    font-size: 11px;
    text-transform: uppercase;
    border-bottom: 1px solid var(--line);
  }
  td { padding: 9px 11px; border-bottom: 1px solid #F1F5F9; vertical-align: top; }
  tr:hover td { background: var(--surface-alt); }
  tr.mh-row-active td { background: var(--blue-soft); }
  tr.mh-row-resolved td { opacity: 0.56; background: var(--emerald-bg); }
  .mh-subtable-cell { background: var(--surface-alt); padding: 10px 16px; border-bottom: 2px solid #CBD5E1; }
  .mh-subtable-wrap { background: var(--surface); border: 1px solid var(--line); border-radius: 7px; overflow: hidden; }

  .preview-grid { display: grid; grid-template-columns: repeat(auto-fill, minmax(385px, 1fr)); gap: 16px; }
  .preview-card {
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 14px;
    display: flex;
    flex-direction: column;
    gap: 9px;
    box-shadow: 0 2px 4px rgba(15, 23, 42, 0.04);
  }
  .card-top { display: flex; justify-content: space-between; align-items: center; gap: 8px; flex-wrap: wrap; }
  .card-badges { display: flex; gap: 5px; flex-wrap: wrap; }
  .badge { padding: 2px 7px; border-radius: 4px; font-size: 10.5px; font-weight: 700; display: inline-flex; align-items: center; gap: 3px; }
  .sev-critical { background: var(--rose-bg); color: var(--rose); border: 1px solid var(--rose-line); }
  .sev-high { background: var(--amber-bg); color: var(--amber); border: 1px solid var(--amber-line); }
  .sev-medium { background: var(--blue-soft); color: #2563EB; border: 1px solid var(--blue-line); }
  .sev-low { background: #F1F5F9; color: #475569; border: 1px solid #CBD5E1; }
  .badge-domain { background: #F1F5F9; color: #0F172A; }
  .badge-count { background: #EFF6FF; color: #1E40AF; }
  .badge-regen { background: #FEF3C7; color: #92400E; }
  .mh-owner-pill { background: #F5F3FF; color: #5B21B6; border: 1px solid #DDD6FE; }
  .mh-new-pill { background: #FEF2F2; color: #B91C1C; border: 1px solid #FCA5A5; }
  .view-toggle { display: inline-flex; border: 1px solid var(--line); border-radius: 6px; overflow: hidden; }
  .toggle-btn { border: none; background: var(--surface-alt); color: var(--muted); padding: 4px 8px; font-size: 10.5px; font-weight: 700; cursor: pointer; }
  .toggle-btn.active { background: #0F172A; color: #FFFFFF; }
  .card-title { margin: 0; font-size: 13px; color: var(--ink); line-height: 1.35; }
  .card-meta { font-size: 11px; color: var(--muted); }
  .svg-stage { display: flex; justify-content: center; background: var(--surface-alt); border-radius: 8px; padding: 4px; border: 1px solid var(--line); }
  .hidden { display: none !important; }
  .playbook-box { background: var(--surface-alt); border-left: 3px solid var(--cobalt); padding: 8px 10px; border-radius: 4px; font-size: 11.5px; line-height: 1.4; }
  .pb-row { margin-bottom: 4px; }
  .pb-row:last-child { margin-bottom: 0; }
  .pb-label { font-weight: 700; color: var(--ink); }
  .card-actions { display: flex; gap: 6px; margin-top: auto; flex-wrap: wrap; }
  .action-btn {
    flex: 1;
    display: inline-flex;
    align-items: center;
    justify-content: center;
    gap: 4px;
    text-align: center;
    text-decoration: none;
    padding: 6px 9px;
    border-radius: 6px;
    font-size: 11px;
    font-weight: 700;
    cursor: pointer;
    border: 1px solid transparent;
    white-space: nowrap;
  }
  .action-btn.primary { background: var(--cobalt); color: #FFFFFF; border-color: var(--cobalt); }
  .action-btn.primary:hover { background: var(--cobalt-hover); }
  .action-btn.success { background: #047857; color: #FFFFFF; border-color: #047857; }
  .action-btn.success:hover { background: #065F46; }
  .action-btn.secondary { background: var(--surface-alt); color: var(--ink); border-color: #CBD5E1; }
  .action-btn.secondary:hover { background: var(--blue-soft); border-color: #93C5FD; color: var(--cobalt); }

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
  .split-workspace {
    display: grid;
    grid-template-columns: minmax(0, 1.65fr) minmax(350px, 0.95fr);
    gap: 14px;
    align-items: start;
    margin-bottom: 20px;
  }
  @media (max-width: 1120px) { .split-workspace { grid-template-columns: 1fr; } }
  .inspector-dock {
    position: sticky;
    top: var(--mh-sticky-top, 116px);
    background: var(--surface);
    border: 1px solid var(--line);
    border-radius: 10px;
    padding: 13px 15px;
    box-shadow: 0 2px 6px rgba(15, 23, 42, 0.05);
  }
  .sortable-th { cursor: pointer; user-select: none; white-space: nowrap; }
  .sortable-th:hover { color: var(--cobalt); background: #E2E8F0; }
  .mh-dup-toggle {
    font-size: 11px;
    font-weight: 700;
    color: #991B1B;
    background: #FEF2F2;
    border: 1px solid #FECACA;
    padding: 5px 9px;
    border-radius: 6px;
    cursor: pointer;
    display: inline-flex;
    align-items: center;
    gap: 4px;
  }
  .mh-auto-toggle {
    font-size: 11.5px;
    font-weight: 700;
    color: #1D4ED8;
    cursor: pointer;
    display: inline-flex;
    align-items: center;
    gap: 4px;
    background: #EFF6FF;
    padding: 5px 9px;
    border-radius: 6px;
    border: 1px solid #BFDBFE;
  }
  .mh-new-toggle {
    font-size: 11.5px;
    font-weight: 700;
    color: #B45309;
    cursor: pointer;
    display: inline-flex;
    align-items: center;
    gap: 4px;
    background: #FFFBEB;
    padding: 5px 9px;
    border-radius: 6px;
    border: 1px solid #FDE68A;
  }
  .mh-auto-badge { background: #DCFCE7; color: #166534; border: 1px solid #86EFAC; }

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
  html.prm-dark .mh-card, html[data-theme=""dark""] .mh-card,
  html.prm-dark .mh-control-strip, html[data-theme=""dark""] .mh-control-strip,
  html.prm-dark .mh-engine-strip, html[data-theme=""dark""] .mh-engine-strip,
  html.prm-dark .mh-standby-card, html[data-theme=""dark""] .mh-standby-card,
  html.prm-dark .mh-tabs-bar, html[data-theme=""dark""] .mh-tabs-bar,
  html.prm-dark .toolbar, html[data-theme=""dark""] .toolbar,
  html.prm-dark .kpi-card, html[data-theme=""dark""] .kpi-card,
  html.prm-dark .mh-bep-bar, html[data-theme=""dark""] .mh-bep-bar,
  html.prm-dark .table-card, html[data-theme=""dark""] .table-card,
  html.prm-dark .preview-card, html[data-theme=""dark""] .preview-card,
  html.prm-dark .inspector-dock, html[data-theme=""dark""] .inspector-dock,
  html.prm-dark .mh-dryrun-card, html[data-theme=""dark""] .mh-dryrun-card,
  html.prm-dark .mh-subtable-wrap, html[data-theme=""dark""] .mh-subtable-wrap {
    background: #111927 !important; border-color: #263449 !important; color: #F8FAFC !important;
  }
  html.prm-dark .mh-pillar-item, html[data-theme=""dark""] .mh-pillar-item,
  html.prm-dark .playbook-box, html[data-theme=""dark""] .playbook-box,
  html.prm-dark .svg-stage, html[data-theme=""dark""] .svg-stage,
  html.prm-dark .mh-subtable-cell, html[data-theme=""dark""] .mh-subtable-cell,
  html.prm-dark th, html[data-theme=""dark""] th {
    background: #172235 !important; border-color: #263449 !important; color: #E2E8F0 !important;
  }
  html.prm-dark td, html[data-theme=""dark""] td { border-bottom-color: #1E293B !important; color: #E2E8F0 !important; }
  html.prm-dark tr.mh-row-active td, html[data-theme=""dark""] tr.mh-row-active td { background: #172554 !important; }
  html.prm-dark tr.mh-row-resolved td, html[data-theme=""dark""] tr.mh-row-resolved td { background: #064E3B !important; opacity: 0.7; }
  html.prm-dark .search-input, html[data-theme=""dark""] .search-input,
  html.prm-dark .sev-select, html[data-theme=""dark""] .sev-select {
    background: #0F172A !important; color: #F8FAFC !important; border-color: #334155 !important;
  }
  html.prm-dark .tab-btn:not(.active), html[data-theme=""dark""] .tab-btn:not(.active),
  html.prm-dark .action-btn.secondary, html[data-theme=""dark""] .action-btn.secondary,
  html.prm-dark .toggle-btn:not(.active), html[data-theme=""dark""] .toggle-btn:not(.active) {
    background: #1E293B !important; color: #E2E8F0 !important; border-color: #334155 !important;
  }
  html.prm-dark .toggle-btn.active, html[data-theme=""dark""] .toggle-btn.active {
    background: #2563EB !important; color: #FFFFFF !important;
  }
  html.prm-dark .mh-export-menu, html[data-theme=""dark""] .mh-export-menu {
    background: #111927 !important; border-color: #334155 !important;
  }
  html.prm-dark .mh-export-item, html[data-theme=""dark""] .mh-export-item { color: #E2E8F0 !important; }
  html.prm-dark .mh-export-item:hover, html[data-theme=""dark""] .mh-export-item:hover { background: #1E293B !important; color: #93C5FD !important; }
  html.prm-dark .mh-export-sep, html[data-theme=""dark""] .mh-export-sep { background: #263449 !important; }
  html.prm-dark .mh-axis-card.is-pass, html[data-theme=""dark""] .mh-axis-card.is-pass { background: #052E16 !important; border-color: #166534 !important; }
  html.prm-dark .mh-axis-card.is-warn, html[data-theme=""dark""] .mh-axis-card.is-warn { background: #291C08 !important; border-color: #D97706 !important; }
  html.prm-dark .mh-axis-card.is-fail, html[data-theme=""dark""] .mh-axis-card.is-fail { background: #2D0E12 !important; border-color: #DC2626 !important; }
  html.prm-dark .mh-axis-card.is-pass .mh-axis-top, html[data-theme=""dark""] .mh-axis-card.is-pass .mh-axis-top { color: #86EFAC !important; }
  html.prm-dark .mh-axis-card.is-warn .mh-axis-top, html[data-theme=""dark""] .mh-axis-card.is-warn .mh-axis-top { color: #FDE68A !important; }
  html.prm-dark .mh-axis-card.is-fail .mh-axis-top, html[data-theme=""dark""] .mh-axis-card.is-fail .mh-axis-top { color: #FECACA !important; }
  html.prm-dark .mh-snap-card, html[data-theme=""dark""] .mh-snap-card,
  html.prm-dark .mh-batch-bar, html[data-theme=""dark""] .mh-batch-bar {
    background: #102338 !important; border-color: #1D4ED8 !important; color: #DBEAFE !important;
  }
  html.prm-dark .mh-trend-svg, html[data-theme=""dark""] .mh-trend-svg { border-color: #334155 !important; }
  html.prm-dark .mh-trend-bg, html[data-theme=""dark""] .mh-trend-bg { fill: #0F172A !important; }
  html.prm-dark .mh-trend-title, html[data-theme=""dark""] .mh-trend-title { fill: #F8FAFC !important; }
  html.prm-dark .mh-trend-legend, html[data-theme=""dark""] .mh-trend-legend { fill: #CBD5E1 !important; }
  html.prm-dark .mh-dup-toggle, html[data-theme=""dark""] .mh-dup-toggle { color: #FECACA !important; background: #450A0A !important; border-color: #DC2626 !important; }
  html.prm-dark .mh-sheet-toggle, html[data-theme=""dark""] .mh-sheet-toggle { color: #BFDBFE !important; background: #172554 !important; border-color: #3B82F6 !important; }
  html.prm-dark .mh-auto-toggle, html[data-theme=""dark""] .mh-auto-toggle { color: #BFDBFE !important; background: #172554 !important; border-color: #2563EB !important; }
  html.prm-dark .mh-new-toggle, html[data-theme=""dark""] .mh-new-toggle { color: #FDE68A !important; background: #291C08 !important; border-color: #D97706 !important; }
  html.prm-dark .mh-auto-badge, html[data-theme=""dark""] .mh-auto-badge { background: #064E3B !important; color: #A7F3D0 !important; border-color: #10B981 !important; }
  html.prm-dark .mh-owner-pill, html[data-theme=""dark""] .mh-owner-pill { background: #2E1065 !important; color: #DDD6FE !important; border-color: #7C3AED !important; }
  html.prm-dark .badge-domain, html[data-theme=""dark""] .badge-domain { background: #1E293B !important; color: #E2E8F0 !important; }
  html.prm-dark .badge-count, html[data-theme=""dark""] .badge-count { background: #172554 !important; color: #93C5FD !important; }
  html.prm-dark .mh-banner, html[data-theme=""dark""] .mh-banner { background: #052E16 !important; border-color: #166534 !important; color: #A7F3D0 !important; }
  html.prm-dark .mh-banner.mh-banner-err, html[data-theme=""dark""] .mh-banner.mh-banner-err { background: #2D0E12 !important; border-color: #DC2626 !important; color: #FECACA !important; }
").Append("</style></head><body><div class=\"mh-wrap\">\n");

        // Hero, control strip and KPI strip come first, in that order. All three receive Localize
        // and isStandby, so their standby wording matches. The hero also gets the sampled and raw
        // totals and the truncation flag for its geometry notice.
        AppendHeroSection(sb, modelTitle, lastActionBannerTr, weightedHealthScore, scoreDisp, geoTruncated, geoSampled, totalRaw, Localize, isStandby);
        // The control strip receives the resolved scan toggles, so its engine checkboxes agree
        // with the opt_scan_* values in the init state.
        AppendControlStrip(sb, lastActionBannerTr, runScanWarn, runScanHyg, runScanPre, runScanSheet, isStandby, Localize);
        // The KPI strip gets both the warning-only score and grade and the composite display text,
        // so it can show them side by side.
        AppendKpiStrip(sb, kpis, summary, totalRaw, warningHealthScore, warningGrade, scoreDisp, Localize, isStandby);

        // The standby card appears only in standby mode, placed between the KPI strip and the
        // workspace tabs.
        if (isStandby)
        {
            // The format arguments are, in order, the icon, title, subtitle and button label. The
            // button sends "refresh" with empty ids and extra, the same command as the command
            // bar's primary button.
            sb.AppendFormat(CultureInfo.InvariantCulture, "<section id=\"mhStandbyPanel\" class=\"mh-standby-card\"><div><div class=\"mh-standby-title\">{0} <span>{1}</span></div><div class=\"mh-standby-sub\">{2}</div></div><button type=\"button\" class=\"action-btn primary\" style=\"flex:none;padding:8px 16px;\" onclick=\"triggerRevitAction('refresh','','')\">{3}</button></section>\n",
                StudioSvgIcons.Icon("bolt", "currentColor", 15),
                WH(Localize("Hızlı Açılış — İsteğe Bağlı Model Tarama Modu", "Fast Open — On-Demand Model Audit Mode")),
                WH(Localize("Açılış süresini kısaltmak için uyarı, 8 eksenli hijyen ve pafta/viewport motorları başlangıçta çalıştırılmadı. Yukarıdaki motorları seçip taramayı başlatabilirsiniz.", "Warning, 8-axis hygiene, and sheet/viewport engines are paused on open for instant startup. Choose engines above and start scanning.")),
                WH(Localize("Model Taramasını Başlat", "Start Model Scan")));
        }

        // The tab bar is rendered with the resolved section. On load the script's
        // setWorkspaceSection marks the tab whose data-sec matches and shows the matching sec-*
        // block.
        AppendWorkspaceTabs(sb, uiSection, Localize);
        // Receives the level set, domain labels and owner set for the filter dropdowns. The script
        // reads those filters from levelSelect, domainSelect and ownerSelect, treating a missing
        // element as "ALL", and fills groupTableBody from GROUPINGS on the client.
        AppendGroupsWorkspace(sb, uiSection, uiGroupMode, clientDomainSet, domainLabelById, clientOwnerSet, Localize);
        // Receives the scorecard, preflight data, snapshot diff, dry-run report and history. The
        // script's filterHealthFindingsRows shows or hides .hf-row rows by their data-cat and
        // data-need attributes and by search text, with a 150 ms debounce wrapper.
        AppendHealthWorkspace(sb, uiSection, healthScorecard, warningHealthScore, summary, preflightSummary, preflightProfile, snapshotDiff, dryRunReport, historyEntries, isEn, Localize);
        // The cascade workspace gets the whole intelligence dictionary, not the flattened payload.
        AppendCascadeWorkspace(sb, uiSection, intel, Localize);
        // The script's applyFilters shows or hides each .preview-card in previewGrid. It reads the
        // card's data-severity, data-domain, pipe-separated data-levels, data-owners and data-fps,
        // data-can-auto and data-search attributes, using the same filter rules as the table.
        AppendGalleryWorkspace(sb, uiSection, previews, Localize);

        // Closes the wrapper and adds the empty toast element that showToast fills and hides after
        // 4.2 seconds. Then it opens the first script block, which only declares data.
        sb.Append("</div><div id=\"toast\"></div>\n<script>\n");
        // The table reads GROUPINGS[currentMode]. Switching grouping tabs re-renders from this
        // object without another call to the host.
        sb.Append("var GROUPINGS = ").Append(WarningScriptJson(groupingPayload)).Append(";\n");
        // Exposes up to the first 15 keystone element ids as strings.
        sb.Append("var KEYSTONE_ELEMENT_IDS = ").Append(WarningScriptJson(WL(WGet(intel, "keystone_element_ids")).Take(15).Select(WS).ToList())).Append(";\n");
        // A null banner becomes "", which the init code treats as no banner. Non-empty text is
        // replayed through onRevitActionCompleted on load, so the result of the previous host
        // action appears as a toast and a banner.
        sb.Append("var INITIAL_ACTION_BANNER = ").Append(WarningScriptJson(lastActionBannerTr ?? "")).Append(";\n");

        // The behaviour script reads this as mhInit, falling back to an empty object, so every
        // read there supplies its own default. The keyboard shortcuts j and k step through
        // filtered rows and wrap around: with 5 rows, step 5 goes to 1 and step 1 goes back to 5.
        // m toggles resolved and moves to the next row. The shortcuts are ignored while typing in
        // inputs, textareas or selects.
        sb.Append("window.__MH_INIT_STATE = ").Append(WarningScriptJson(initState)).Append(";\n");
        sb.Append("window.__prmTrLower=function(s){return String(s==null?'':s).replace(/i\\u0307/g,'i').replace(/I\\u0307/g,'i').replace(/\\u0130/g,'i').replace(/I/g,'\\u0131').replace(/\\u015e/g,'\\u015f').replace(/\\u011e/g,'\\u011f').replace(/\\u00dc/g,'\\u00fc').replace(/\\u00d6/g,'\\u00f6').replace(/\\u00c7/g,'\\u00e7').toLowerCase().replace(/\\u0307/g,'');};window.__prmTrAscii=function(s){return window.__prmTrLower(s).replace(/\\u0131/g,'i').replace(/\\u015f/g,'s').replace(/\\u011f/g,'g').replace(/\\u00fc/g,'u').replace(/\\u00f6/g,'o').replace(/\\u00e7/g,'c').replace(/[\\u00e2\\u00c2]/g,'a').replace(/[\\u00ee\\u00ce]/g,'i').replace(/[\\u00fb\\u00db]/g,'u');};window.__prmTrMatch=function(hay,needle){var q=String(needle==null?'':needle).trim();if(!q)return true;var hl=window.__prmTrLower(hay),ql=window.__prmTrLower(q);if(hl.indexOf(ql)!==-1)return true;return window.__prmTrAscii(hay).indexOf(window.__prmTrAscii(q))!==-1;};");

        // Starts the behaviour script. triggerRevitAction adds viewport flags for focus,
        // sectionbox, isolate and select, for example "zoom=1;sectionbox=0;isolate=0;highlight=1",
        // where a missing zoom or highlight box counts as on. It adds allow_dup=1 to remediation
        // commands when that box is checked. It builds a command URL with cmd, ids, extra and a
        // timestamp, and posts it to window.chrome.webview when available. Otherwise it navigates
        // only if the URL is under 2040 characters. A capturing click handler posts command-scheme
        // anchors that have no onclick.
        sb.Append("\n</script>\n<script>\n");
        // getFilteredRows copies the current mode's rows and applies the severity, level, domain,
        // owner, only-auto, only-new and folded search filters, then sorts by the chosen field,
        // descending unless sortAsc is set. Severity is a minimum rank: with the filter at "HIGH",
        // rank 3, HIGH and CRITICAL rows pass, and an unlisted value such as "LOW" ranks 1 and
        // admits all. renderGroupingTable rebuilds the table, stepper and batch bar from that list
        // and refreshes the inspector dock. Resolved and selected marks are keyed by group_key,
        // and expanded rows by mode plus "__" plus the key. Batch actions send at most 80
        // deduplicated ids.
        sb.Append(@"
  var mhInit = (typeof window !== 'undefined' && window.__MH_INIT_STATE) ? window.__MH_INIT_STATE : {};
  var mhIsEn = String(mhInit.active_lang || 'tr').toLowerCase() === 'en';
  function mhT(tr, en) { return mhIsEn ? en : tr; }
  function mhLocalizeSev(sev) {
    var s = String(sev || 'MEDIUM').toUpperCase();
    if (mhIsEn) return s;
    if (s === 'CRITICAL') return 'KRİTİK';
    if (s === 'HIGH') return 'YÜKSEK';
    if (s === 'MEDIUM') return 'ORTA';
    if (s === 'LOW') return 'DÜŞÜK';
    return s;
  }

  var currentMode = String(mhInit.group_mode || 'by_signature');
  var currentSection = String(mhInit.ui_section || 'groups');
  var currentStepIdx = 0;
  var currentInspectorMode = String(mhInit.inspector_mode || 'plan');
  var sortField = String(mhInit.sort_field || 'warnings');
  var sortAsc = !!mhInit.sort_asc;
  var resolvedGroupKeys = {};
  if (Array.isArray(mhInit.resolved_keys)) {
    for (var rk = 0; rk < mhInit.resolved_keys.length; rk++) {
      if (mhInit.resolved_keys[rk]) resolvedGroupKeys[String(mhInit.resolved_keys[rk])] = true;
    }
  }
  var expandedGroupRows = {};
  var selectedGroupKeys = {};
  var newFingerprintMap = {};
  if (Array.isArray(mhInit.new_fingerprints)) {
    for (var nf = 0; nf < mhInit.new_fingerprints.length; nf++) {
      if (mhInit.new_fingerprints[nf]) newFingerprintMap[String(mhInit.new_fingerprints[nf])] = true;
    }
  }

  function escHtml(val) {
    return String(val == null ? '' : val)
      .replace(/&/g, '&amp;')
      .replace(/</g, '&lt;')
      .replace(/>/g, '&gt;')
      .replace(/""/g, '&quot;')
      .replace(/'/g, '&#39;');
  }

  function escJsAttr(val) {
    return escHtml(String(val == null ? '' : val)
      .replace(/\\/g, '\\\\')
      .replace(/'/g, '\\\'')
      .replace(/\n/g, '\\n')
      .replace(/\r/g, '\\r'));
  }

  function syncMhStickyTop() {
    try {
      var banner = document.getElementById('prm-live-op-banner');
      if (!banner || typeof banner.getBoundingClientRect !== 'function') return;
      var rect = banner.getBoundingClientRect();
      if (!rect || !Number.isFinite(rect.height) || rect.height <= 0) return;
      var topPx = Math.max(96, Math.min(220, Math.round(rect.height + 14)));
      if (document.documentElement && document.documentElement.style && typeof document.documentElement.style.setProperty === 'function') {
        document.documentElement.style.setProperty('--mh-sticky-top', topPx + 'px');
      }
    } catch (e) {}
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

  window.__mhCollectUiState = function() {
    var resolved = [];
    for (var k in resolvedGroupKeys) {
      if (Object.prototype.hasOwnProperty.call(resolvedGroupKeys, k) && resolvedGroupKeys[k]) resolved.push(k);
    }
    var val = function(id, fb) { var e = document.getElementById(id); return e ? (e.value || fb) : fb; };
    var chk = function(id, fb) { var e = document.getElementById(id); return e ? !!e.checked : fb; };
    var sy = (typeof window !== 'undefined' && Number.isFinite(Number(window.scrollY))) ? Math.round(Number(window.scrollY)) : 0;
    return {
      ui_section: currentSection,
      group_mode: currentMode,
      search_query: val('searchInput', ''),
      severity_filter: val('severitySelect', 'ALL'),
      level_filter: val('levelSelect', 'ALL'),
      domain_filter: val('domainSelect', 'ALL'),
      owner_filter: val('ownerSelect', 'ALL'),
      only_auto: chk('onlyAutoCheckbox', false),
      only_new: chk('onlyNewCheckbox', false),
      sort_field: sortField,
      sort_asc: sortAsc,
      inspector_mode: currentInspectorMode,
      opt_zoom: chk('optZoom', true),
      opt_sectionbox: chk('optSectionBox', false),
      opt_isolate: chk('optIsolate', false),
      opt_highlight: chk('optHighlight', true),
      opt_allow_dup: chk('optAllowDupDelete', false),
      opt_scan_warnings: chk('optScanWarnings', true),
      opt_scan_hygiene: chk('optScanHygiene', true),
      opt_scan_preflight: chk('optScanPreflight', true),
      opt_scan_sheets: chk('optScanSheets', false),
      resolved_keys: resolved,
      scroll_y: sy
    };
  };

  window.__mhHumanizeAction = function(action) {
    var map = {
      refresh: mhT('Model sağlık denetimi çalıştırılıyor...', 'Running Model Health audit...'),
      set_geometry_limit: mhT('Tüm uyarı geometrileri taranıyor...', 'Scanning all warning geometries...'),
      autoremediate: mhT('Otomatik onarım uygulanıyor...', 'Applying auto-remediation...'),
      autoremediate_dryrun: mhT('Dry-Run onarım planı hazırlanıyor...', 'Computing Dry-Run plan...'),
      remediate_dryrun: mhT('Dry-Run onarım planı hazırlanıyor...', 'Computing Dry-Run plan...'),
      open_view: mhT('Hedef görünüş Revit içinde açılıyor...', 'Opening view in Revit...'),
      snapshot: mhT('Snapshot ve kalıcı tarihçe güncelleniyor...', 'Saving snapshot & trend history...'),
      inspect_revit_selection: mhT('Revit seçimi sorgulanıyor...', 'Querying Revit selection...'),
      reset_view: mhT('Görünüm sıfırlanıyor...', 'Resetting view overrides...'),
      set_preflight_profile: mhT('Pre-Flight kalite profili değiştiriliyor...', 'Switching Pre-Flight profile...')
    };
    return map[String(action || '').toLowerCase()] || mhT('Revit işlemi yürütülüyor...', 'Executing Revit action...');
  };

  function toggleMhExportMenu(forceState) {
    var menu = document.getElementById('mhExportMenu');
    if (!menu || !menu.classList) return;
    if (typeof forceState === 'boolean') menu.classList.toggle('open', forceState);
    else menu.classList.toggle('open');
  }

  function copyIds(idText) {
    if (!idText) return;
    if (typeof navigator !== 'undefined' && navigator.clipboard && typeof navigator.clipboard.writeText === 'function') {
      try { navigator.clipboard.writeText(String(idText)); } catch (e) {}
    }
    showToast(mhT('Revit Seçim ID Kopyalandı: ', 'Copied Revit Element ID: ') + idText);
  }

  function showToast(msg) {
    var toast = document.getElementById('toast');
    if (!toast) return;
    toast.textContent = msg;
    toast.style.display = 'block';
    if (typeof clearTimeout === 'function') clearTimeout(window.__warnToastTimer);
    if (typeof setTimeout === 'function') {
      window.__warnToastTimer = setTimeout(function() { toast.style.display = 'none'; }, 4200);
    }
  }

  window.onRevitActionCompleted = function(statusText) {
    var txt = String(statusText || mhT('Revit işlemi tamamlandı.', 'Revit action completed.'));
    showToast(txt);
    var sub = document.getElementById('liveStatusSubtitle');
    if (sub && txt) {
      sub.innerHTML = '<strong>' + escHtml(mhT('Canlı Durum', 'Live Status')) + ':</strong> ' + escHtml(txt);
    }
    var ban = document.getElementById('actionResultBanner');
    var banTxt = document.getElementById('actionResultBannerText');
    if (ban && banTxt && txt) {
      banTxt.textContent = txt;
      ban.style.display = 'block';
    }
  };

  window.onRevitSelectionInspected = function(idsCsv, statusText) {
    var firstId = String(idsCsv || '').split(',')[0].trim();
    var sInput = document.getElementById('searchInput');
    if (sInput && firstId) {
      sInput.value = firstId;
      setWorkspaceSection('groups');
      applyFilters();
    }
    window.onRevitActionCompleted(statusText || (mhT('Revit seçimi sorgulandı: #', 'Inspected Revit selection: #') + firstId));
  };

  function triggerRevitAction(cmd, ids, extra) {
    toggleMhExportMenu(false);
    if (ids) copyIds(ids);
    var finalExtra = extra || '';
    if (cmd === 'focus' || cmd === 'sectionbox' || cmd === 'isolate' || cmd === 'select') {
      finalExtra = getViewportOptionsExtra(finalExtra);
    } else if (cmd === 'autoremediate' || cmd === 'autoremediate_dryrun' || cmd === 'remediate_dryrun') {
      var dupChk = document.getElementById('optAllowDupDelete');
      if (dupChk && dupChk.checked) {
        finalExtra = finalExtra ? (finalExtra + ';allow_dup=1') : 'allow_dup=1';
      }
    }
    var url = 'revit://veltavex?cmd=' + encodeURIComponent(cmd || 'focus') +
              '&ids=' + encodeURIComponent(ids || '') +
              '&extra=' + encodeURIComponent(finalExtra) +
              '&ts=' + String(new Date().getTime());
    showToast(mhT('Revit işlemi yürütülüyor (', 'Running Revit command (') + (cmd || 'focus') + ')...');
    var ban = document.getElementById('actionResultBanner');
    var banTxt = document.getElementById('actionResultBannerText');
    if (ban && banTxt) {
      banTxt.textContent = mhT('Revit işlemi yürütülüyor (', 'Running Revit command (') + (cmd || 'focus') + ')...';
      ban.style.display = 'block';
    }
    try {
      if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
        window.chrome.webview.postMessage(url);
        return false;
      }
    } catch (e) {}
    if (url.length < 2040 && typeof window.location === 'object' && window.location) {
      window.location.href = url;
    }
    return false;
  }

  function filterOnlyNewWarnings() {
    var chk = document.getElementById('onlyNewCheckbox');
    if (chk) chk.checked = true;
    setWorkspaceSection('groups');
    applyFilters();
  }

  if (document && typeof document.addEventListener === 'function') {
    document.addEventListener('click', function(ev) {
      var wrap = document.getElementById('mhExportWrap');
      if (wrap && ev && ev.target && wrap.contains && !wrap.contains(ev.target)) {
        toggleMhExportMenu(false);
      }
      var el = ev ? ev.target : null;
      while (el && el !== document) {
        if (el.tagName && el.tagName.toLowerCase() === 'a') {
          var href = el.getAttribute('href') || '';
          var low = href.toLowerCase();
          if (low.indexOf('revit://veltavex') === 0 || low.indexOf('veltavex://') === 0) {
            if (!el.getAttribute('onclick') && window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
              ev.preventDefault();
              ev.stopPropagation();
              try { window.chrome.webview.postMessage(href); } catch (e) {}
              return false;
            }
          }
          break;
        }
        el = el.parentNode;
      }
    }, true);
  }

  function setWorkspaceSection(secKey, btn) {
    currentSection = String(secKey || 'groups');
    var btns = document.querySelectorAll('#workspaceSectionTabs .tab-btn');
    for (var i = 0; i < btns.length; i++) {
      var k = btns[i].getAttribute('data-sec');
      var active = btn ? (btns[i] === btn) : (k === currentSection);
      if (btns[i].classList) btns[i].classList.toggle('active', !!active);
    }
    var map = {
      'health': document.getElementById('sec-health'),
      'groups': document.getElementById('sec-groups'),
      'cascade': document.getElementById('sec-cascade'),
      'gallery': document.getElementById('sec-gallery')
    };
    for (var s in map) {
      if (!map[s] || !map[s].style) continue;
      map[s].style.display = (currentSection === 'all' || currentSection === s) ? 'block' : 'none';
    }
    syncMhStickyTop();
  }

  function switchPreviewMode(idx, mode) {
    var planEl = document.getElementById('stage-plan-' + idx);
    var isoEl = document.getElementById('stage-iso-' + idx);
    var hmEl = document.getElementById('stage-heatmap-' + idx);
    if (!planEl || !isoEl) return;
    planEl.classList.add('hidden');
    isoEl.classList.add('hidden');
    if (hmEl) hmEl.classList.add('hidden');
    if (mode === 'iso') isoEl.classList.remove('hidden');
    else if (mode === 'heatmap' && hmEl) hmEl.classList.remove('hidden');
    else planEl.classList.remove('hidden');
    var container = document.querySelector('.view-toggle[data-card-index=""' + idx + '""]');
    if (container) {
      var btns = container.querySelectorAll('.toggle-btn');
      for (var i = 0; i < btns.length; i++) btns[i].classList.remove('active');
      var activeIdx = mode === 'iso' ? 1 : (mode === 'heatmap' ? 2 : 0);
      if (btns[activeIdx]) btns[activeIdx].classList.add('active');
    }
  }

  function switchAllPreviews(mode) {
    var cards = document.querySelectorAll('#previewGrid .preview-card');
    for (var i = 0; i < cards.length; i++) switchPreviewMode(i, mode);
    switchInspectorPreviewMode(mode);
  }

  function switchInspectorPreviewMode(mode) {
    currentInspectorMode = mode || 'plan';
    var btns = document.querySelectorAll('#inspectorViewToggle .toggle-btn');
    for (var i = 0; i < btns.length; i++) btns[i].classList.remove('active');
    var aIdx = currentInspectorMode === 'iso' ? 1 : (currentInspectorMode === 'heatmap' ? 2 : 0);
    if (btns[aIdx]) btns[aIdx].classList.add('active');
    var filtered = getFilteredRows();
    if (filtered.length > 0) {
      var idx = (currentStepIdx >= 0 && currentStepIdx < filtered.length) ? currentStepIdx : 0;
      renderInspectorDock(filtered[idx], idx);
    }
  }

  function setGroupingMode(mode, btn) {
    currentMode = mode;
    currentStepIdx = 0;
    var buttons = document.querySelectorAll('#groupingTabs .tab-btn');
    for (var i = 0; i < buttons.length; i++) {
      var m = buttons[i].getAttribute('data-mode');
      var act = btn ? (buttons[i] === btn) : (m === mode);
      if (buttons[i].classList) buttons[i].classList.toggle('active', !!act);
    }
    renderGroupingTable();
  }

  function sevRank(sev) { return {'CRITICAL': 4, 'HIGH': 3, 'MEDIUM': 2, 'LOW': 1}[sev] || 1; }
  function sevAllowed(sev, filterVal) {
    if (filterVal === 'ALL') return true;
    return sevRank(sev) >= ({'CRITICAL': 4, 'HIGH': 3, 'MEDIUM': 2}[filterVal] || 1);
  }

  function sortTableBy(field, forcedAsc) {
    if (typeof forcedAsc === 'boolean') {
      sortField = field;
      sortAsc = forcedAsc;
    } else if (sortField === field) {
      sortAsc = !sortAsc;
    } else {
      sortField = field;
      sortAsc = false;
    }
    var fields = ['severity', 'warnings', 'elements', 'regen'];
    for (var i = 0; i < fields.length; i++) {
      var ind = document.getElementById('sort-ind-' + fields[i]);
      if (ind) ind.textContent = (fields[i] === sortField) ? (sortAsc ? '^' : 'v') : '-';
    }
    renderGroupingTable();
  }

  function resetAllFilters() {
    var setVal = function(id, v) { var e = document.getElementById(id); if (e) e.value = v; };
    var setChk = function(id, v) { var e = document.getElementById(id); if (e) e.checked = v; };
    setVal('searchInput', '');
    setVal('severitySelect', 'ALL');
    setVal('levelSelect', 'ALL');
    setVal('domainSelect', 'ALL');
    setVal('ownerSelect', 'ALL');
    setChk('onlyAutoCheckbox', false);
    setChk('onlyNewCheckbox', false);
    applyFilters();
  }

  var __hfSearchTimer = null;
  var __warnFilterTimer = null;
  function filterHealthFindingsRowsDebounced() {
    if (typeof clearTimeout === 'function') clearTimeout(__hfSearchTimer);
    if (typeof setTimeout === 'function') __hfSearchTimer = setTimeout(filterHealthFindingsRows, 150);
    else filterHealthFindingsRows();
  }
  function applyFiltersDebounced() {
    if (typeof clearTimeout === 'function') clearTimeout(__warnFilterTimer);
    if (typeof setTimeout === 'function') __warnFilterTimer = setTimeout(applyFilters, 150);
    else applyFilters();
  }

  function filterHealthFindingsRows() {
    var sEl = document.getElementById('healthFindingSearchInput');
    var cEl = document.getElementById('healthFindingCatSelect');
    var q = sEl ? String(sEl.value || '').trim().replace(/^#/, '') : '';
    var catFilter = cEl ? String(cEl.value || 'ALL') : 'ALL';
    var rows = document.querySelectorAll('#healthFindingsTableBody .hf-row');
    for (var i = 0; i < rows.length; i++) {
      var r = rows[i];
      var rCat = r.getAttribute('data-cat') || '';
      var rNeed = r.getAttribute('data-need') === '1';
      var txt = (r.textContent || r.innerText || '');
      var okCat = (catFilter === 'ALL') || (catFilter === 'ACTION_NEEDED' && rNeed) || (rCat === catFilter);
      var okQ = (!q || (window.__prmTrMatch ? window.__prmTrMatch(txt, q) : txt.toLowerCase().indexOf(q.toLowerCase()) !== -1));
      r.style.display = (okCat && okQ) ? '' : 'none';
    }
  }

  function rowHasNewFingerprint(row) {
    var fps = row.fingerprints || [];
    for (var i = 0; i < fps.length; i++) {
      if (newFingerprintMap[String(fps[i])]) return true;
    }
    return false;
  }

  function getFilteredRows() {
    var rows = ((typeof GROUPINGS === 'object' && GROUPINGS) ? (GROUPINGS[currentMode] || []) : []).slice();
    var sIn = document.getElementById('searchInput');
    var rawQ = sIn ? String(sIn.value || '').trim().replace(/^#/, '') : '';
    var sevEl = document.getElementById('severitySelect');
    var sevFilter = sevEl ? (sevEl.value || 'ALL') : 'ALL';
    var lvlEl = document.getElementById('levelSelect');
    var lvlFilter = lvlEl ? (lvlEl.value || 'ALL') : 'ALL';
    var domEl = document.getElementById('domainSelect');
    var domFilter = domEl ? (domEl.value || 'ALL') : 'ALL';
    var ownEl = document.getElementById('ownerSelect');
    var ownerFilter = ownEl ? (ownEl.value || 'ALL') : 'ALL';
    var autoEl = document.getElementById('onlyAutoCheckbox');
    var onlyAuto = !!(autoEl && autoEl.checked);
    var newEl = document.getElementById('onlyNewCheckbox');
    var onlyNew = !!(newEl && newEl.checked);

    var filtered = [];
    for (var i = 0; i < rows.length; i++) {
      var r = rows[i];
      var sev = r.max_severity || 'MEDIUM';
      if (!sevAllowed(sev, sevFilter)) continue;
      if (lvlFilter !== 'ALL' && (r.levels || []).indexOf(lvlFilter) === -1) continue;
      if (domFilter !== 'ALL' && r.domain_id !== domFilter) continue;
      if (ownerFilter !== 'ALL' && (r.owners || []).indexOf(ownerFilter) === -1) continue;
      if (onlyAuto && !r.can_auto_remediate) continue;
      if (onlyNew && !rowHasNewFingerprint(r)) continue;
      var blob = ((r.group_title || '') + ' ' + (r.domain_label_tr || '') + ' ' + (r.levels || []).join(' ') + ' ' + (r.owners || []).join(' ') + ' ' + (r.sample_element_ids || []).join(','));
      if (rawQ && !(window.__prmTrMatch ? window.__prmTrMatch(blob, rawQ) : blob.toLowerCase().indexOf(rawQ.toLowerCase()) !== -1)) continue;
      filtered.push(r);
    }

    filtered.sort(function(a, b) {
      var va = 0, vb = 0;
      if (sortField === 'severity') { va = sevRank(a.max_severity); vb = sevRank(b.max_severity); }
      else if (sortField === 'elements') { va = Number(a.unique_element_count || 0); vb = Number(b.unique_element_count || 0); }
      else if (sortField === 'regen') { va = Number(a.total_regen_penalty_ms || 0); vb = Number(b.total_regen_penalty_ms || 0); }
      else { va = Number(a.warning_count || 0); vb = Number(b.warning_count || 0); }
      if (va === vb) return 0;
      return sortAsc ? (va - vb) : (vb - va);
    });
    return filtered;
  }

  function toggleGroupDrilldown(rowKey) {
    expandedGroupRows[rowKey] = !expandedGroupRows[rowKey];
    renderGroupingTable();
  }

  function selectInspectorRow(idx) {
    var filtered = getFilteredRows();
    if (idx < 0 || idx >= filtered.length) return;
    currentStepIdx = idx;
    renderGroupingTable();
  }

  function renderInspectorDock(rowObj) {
    var body = document.getElementById('inspectorBody');
    if (!body) return;
    if (!rowObj) {
      body.innerHTML = '<p class=""mh-muted"" style=""font-size:12px;"">' + escHtml(mhT('Filtreye uygun uyarı grubu bulunamadı.', 'No warning group matches active filters.')) + '</p>';
      return;
    }
    var sev = rowObj.max_severity || 'MEDIUM';
    var sevCls = 'sev-' + sev.toLowerCase();
    var ids = (rowObj.sample_element_ids || []).slice(0, 16).join(',');
    var strat = rowObj.auto_strategy || 'MANUAL_INSPECTION';
    var owners = (rowObj.owners || []).join(', ') || '-';
    var svgHtml = rowObj.plan_svg || '';
    if (currentInspectorMode === 'iso' && rowObj.iso_svg) svgHtml = rowObj.iso_svg;
    else if (currentInspectorMode === 'heatmap' && rowObj.heatmap_svg) svgHtml = rowObj.heatmap_svg;

    body.innerHTML =
      '<div style=""display:flex;gap:5px;flex-wrap:wrap;margin-bottom:6px;"">' +
        '<span class=""badge ' + escHtml(sevCls) + '"">' + escHtml(mhLocalizeSev(sev)) + '</span>' +
        '<span class=""badge badge-domain"">' + escHtml(rowObj.domain_label_tr || '') + '</span>' +
        '<span class=""badge badge-count"">' + Number(rowObj.warning_count || 0) + ' ' + escHtml(mhT('Uyarı', 'Warn')) + ' / ' + Number(rowObj.unique_element_count || 0) + ' ' + escHtml(mhT('Eleman', 'Elem')) + '</span>' +
        '<span class=""badge badge-regen"">+' + Number(rowObj.total_regen_penalty_ms || 0).toFixed(0) + ' ms</span>' +
      '</div>' +
      '<h3 style=""margin:0 0 6px 0;font-size:13px;"">' + escHtml(rowObj.group_title || '') + '</h3>' +
      '<div class=""mh-muted"" style=""font-size:11px;margin-bottom:8px;"">' + escHtml(mhT('Katlar', 'Levels')) + ': <strong>' + escHtml((rowObj.levels || []).join(', ') || mhT('Genel', 'General')) + '</strong> | ' + escHtml(mhT('Sorumlu', 'Owner')) + ': <strong>' + escHtml(owners) + '</strong> | <code>' + escHtml(strat) + '</code></div>' +
      '<div class=""svg-stage"" style=""margin-bottom:10px;"">' + svgHtml + '</div>' +
      '<div class=""playbook-box"" style=""margin-bottom:10px;"">' +
        '<div class=""pb-row""><span class=""pb-label"">' + escHtml(mhT('Kök Neden:', 'Root Cause:')) + '</span> ' + escHtml(rowObj.root_cause_tr || '') + '</div>' +
        '<div class=""pb-row""><span class=""pb-label"">' + escHtml(mhT('Çözüm Rehberi:', 'Resolution:')) + '</span> ' + escHtml(rowObj.resolution_tr || '') + '</div>' +
      '</div>' +
      '<div style=""display:flex;gap:6px;flex-wrap:wrap;"">' +
        '<button type=""button"" class=""action-btn primary"" onclick=""triggerRevitAction(\'focus\', \'' + escHtml(ids) + '\', \'\')"">' + escHtml(mhT('Grubu Odakla', 'Focus')) + '</button>' +
        '<button type=""button"" class=""action-btn secondary"" onclick=""triggerRevitAction(\'sectionbox\', \'' + escHtml(ids) + '\', \'\')"">' + escHtml(mhT('3B Kesit', '3D Box')) + '</button>' +
        '<button type=""button"" class=""action-btn secondary"" onclick=""triggerRevitAction(\'isolate\', \'' + escHtml(ids) + '\', \'\')"">' + escHtml(mhT('İzole Et', 'Isolate')) + '</button>' +
        '<button type=""button"" class=""action-btn secondary"" onclick=""triggerRevitAction(\'autoremediate_dryrun\', \'' + escHtml(ids) + '\', \'' + escHtml(strat) + '\')"">Dry-Run</button>' +
        '<button type=""button"" class=""action-btn success"" onclick=""triggerRevitAction(\'autoremediate\', \'' + escHtml(ids) + '\', \'' + escHtml(strat) + '\')"">' + escHtml(mhT('Oto-Onar', 'Auto-Fix')) + '</button>' +
      '</div>';
  }

  function toggleGroupSelection(gKey, isChecked) {
    if (isChecked) selectedGroupKeys[gKey] = true;
    else delete selectedGroupKeys[gKey];
    updateBatchActionBar();
  }

  function toggleSelectAllGroups(isChecked) {
    var filtered = getFilteredRows();
    for (var i = 0; i < filtered.length; i++) {
      var gKey = filtered[i].group_key || String(i);
      if (isChecked) selectedGroupKeys[gKey] = true;
      else delete selectedGroupKeys[gKey];
    }
    renderGroupingTable();
  }

  function clearBatchSelection() {
    selectedGroupKeys = {};
    var chkAll = document.getElementById('selectAllGroupsChk');
    if (chkAll) chkAll.checked = false;
    renderGroupingTable();
  }

  function getSelectedBatchIds() {
    var filtered = getFilteredRows();
    var allIds = [], seen = {}, selCount = 0;
    for (var i = 0; i < filtered.length; i++) {
      var r = filtered[i];
      var gKey = r.group_key || String(i);
      if (!selectedGroupKeys[gKey]) continue;
      selCount++;
      var eids = r.sample_element_ids || [];
      for (var j = 0; j < eids.length; j++) {
        var idVal = String(eids[j]);
        if (idVal && !seen[idVal]) { seen[idVal] = true; allIds.push(idVal); }
      }
    }
    return {count: selCount, ids: allIds};
  }

  function updateBatchActionBar() {
    var bar = document.getElementById('batchActionBar');
    var lbl = document.getElementById('batchCountLabel');
    if (!bar || !lbl) return;
    var info = getSelectedBatchIds();
    if (info.count > 0) {
      bar.style.display = 'flex';
      lbl.textContent = mhT(info.count + ' Grup Seçildi (' + info.ids.length + ' Tekil Eleman)', info.count + ' Group(s) Selected (' + info.ids.length + ' Elements)');
    } else {
      bar.style.display = 'none';
    }
  }

  function runBatchAction(cmd) {
    var info = getSelectedBatchIds();
    if (!info.ids.length) {
      showToast(mhT('Lütfen önce tablodan en az bir uyarı grubu seçin.', 'Check at least one warning group first.'));
      return;
    }
    triggerRevitAction(cmd, info.ids.slice(0, 80).join(','), '');
  }

  function scrollToPreviewCard(groupKey, domainId) {
    setWorkspaceSection('gallery');
    var cards = document.querySelectorAll('#previewGrid .preview-card');
    var matched = null;
    for (var i = 0; i < cards.length; i++) {
      if (groupKey && cards[i].getAttribute('data-group-key') === groupKey) { matched = cards[i]; break; }
    }
    if (!matched && domainId) {
      for (var j = 0; j < cards.length; j++) {
        if (cards[j].getAttribute('data-domain') === domainId) { matched = cards[j]; break; }
      }
    }
    if (matched) {
      matched.style.display = 'flex';
      matched.style.outline = '3px solid #1763AB';
      if (typeof matched.scrollIntoView === 'function') {
        try { matched.scrollIntoView({behavior: 'smooth', block: 'center'}); } catch (e) {}
      }
      if (typeof setTimeout === 'function') setTimeout(function() { matched.style.outline = ''; }, 2400);
    } else {
      showToast(mhT('Seçili grup sağdaki Canlı Denetçi panelinde gösteriliyor.', 'Selected group is shown in Live Inspector.'));
    }
  }

  function updateStepperBadge(filteredCount) {
    var badge = document.getElementById('stepperBadge');
    if (!badge) return;
    if (filteredCount <= 0) { badge.textContent = mhT('0 / 0 Grup', '0 / 0'); return; }
    var dispIdx = currentStepIdx >= 0 ? (currentStepIdx + 1) : 1;
    badge.textContent = mhT('Adım ', 'Step ') + dispIdx + ' / ' + filteredCount;
  }

  function stepQueue(delta) {
    var filtered = getFilteredRows();
    if (!filtered.length) return;
    currentStepIdx += delta;
    if (currentStepIdx >= filtered.length) currentStepIdx = 0;
    if (currentStepIdx < 0) currentStepIdx = filtered.length - 1;
    var targetRow = filtered[currentStepIdx];
    expandedGroupRows[currentMode + '__' + (targetRow.group_key || currentStepIdx)] = true;
    renderGroupingTable();
    var ids = (targetRow.sample_element_ids || []).slice(0, 6).join(',');
    if (ids) triggerRevitAction('focus', ids, '');
    var domRow = document.getElementById('grp-row-' + currentStepIdx);
    if (domRow && typeof domRow.scrollIntoView === 'function') {
      try { domRow.scrollIntoView({behavior: 'smooth', block: 'center'}); } catch (e) {}
    }
  }

  function markCurrentStepResolved() {
    var filtered = getFilteredRows();
    if (!filtered.length) return;
    if (currentStepIdx < 0 || currentStepIdx >= filtered.length) currentStepIdx = 0;
    var targetRow = filtered[currentStepIdx];
    var rKey = targetRow.group_key || String(currentStepIdx);
    resolvedGroupKeys[rKey] = !resolvedGroupKeys[rKey];
    showToast(resolvedGroupKeys[rKey] ? mhT('Grup çözüldü olarak işaretlendi.', 'Marked group as resolved.') : mhT('Çözüldü işareti kaldırıldı.', 'Unmarked resolved group.'));
    renderGroupingTable();
    if (resolvedGroupKeys[rKey] && filtered.length > 1) stepQueue(1);
  }

  function renderGroupingTable() {
    var tbody = document.getElementById('groupTableBody');
    var filtered = getFilteredRows();
    var html = '';
    if (currentStepIdx >= filtered.length) currentStepIdx = 0;

    for (var i = 0; i < filtered.length; i++) {
      var r = filtered[i];
      var sev = r.max_severity || 'MEDIUM';
      var ids = (r.sample_element_ids || []).slice(0, 12).join(',');
      var sevCls = 'sev-' + sev.toLowerCase();
      var gKey = r.group_key || String(i);
      var rowKey = currentMode + '__' + gKey;
      var isExpanded = !!expandedGroupRows[rowKey];
      var isResolved = !!resolvedGroupKeys[gKey];
      var isSelected = !!selectedGroupKeys[gKey];
      var isCurrentStep = (i === currentStepIdx);
      var trCls = (isCurrentStep ? 'mh-row-active ' : '') + (isResolved ? 'mh-row-resolved' : '');
      var titlePrefix = isResolved ? ('[' + mhT('ÇÖZÜLDÜ', 'RESOLVED') + '] ') : '';
      var autoBadge = r.can_auto_remediate ? (' <span class=""badge mh-auto-badge"">' + escHtml(mhT('Oto-Onarım', 'Auto-Fix')) + '</span>') : '';
      var newBadge = rowHasNewFingerprint(r) ? (' <span class=""badge mh-new-pill"">' + escHtml(mhT('YENİ', 'NEW')) + '</span>') : '';
      var owners = (r.owners || []).slice(0, 2);
      var ownerHtml = owners.length ? (' <span class=""badge mh-owner-pill"">' + escHtml(owners.join(', ')) + '</span>') : '';
      var items = r.items || [];

      html += '<tr id=""grp-row-' + i + '"" class=""' + trCls + '"" style=""cursor:pointer;"" onclick=""selectInspectorRow(' + i + ')"">' +
        '<td style=""text-align:center;"" onclick=""event.stopPropagation();""><input type=""checkbox"" ' + (isSelected ? 'checked ' : '') + 'onchange=""toggleGroupSelection(\'' + escJsAttr(gKey) + '\', this.checked)"" /></td>' +
        '<td><span class=""badge ' + escHtml(sevCls) + '"">' + escHtml(mhLocalizeSev(sev)) + '</span></td>' +
        '<td><strong>' + escHtml(titlePrefix + (r.group_title || '')) + '</strong>' + autoBadge + newBadge + ownerHtml + '<br/>' +
          '<span class=""mh-muted"" style=""font-size:11px;""><strong>' + escHtml(mhT('Kök Neden:', 'Root Cause:')) + '</strong> ' + escHtml(r.root_cause_tr || '') + '</span>' +
          (r.resolution_tr ? '<br/><span style=""font-size:11px;color:var(--cobalt);""><strong>' + escHtml(mhT('Çözüm:', 'Fix:')) + '</strong> ' + escHtml(r.resolution_tr) + '</span>' : '') +
        '</td>' +
        '<td>' + escHtml(r.domain_label_tr || '') + '</td>' +
        '<td><strong>' + Number(r.warning_count || 0) + '</strong></td>' +
        '<td>' + Number(r.unique_element_count || 0) + '</td>' +
        '<td>+' + Number(r.total_regen_penalty_ms || 0).toFixed(0) + ' ms</td>' +
        '<td>' + escHtml((r.levels || []).join(', ') || '-') + '</td>' +
        '<td style=""white-space:nowrap;"" onclick=""event.stopPropagation();"">' +
          '<a class=""action-btn primary"" style=""display:inline-flex;padding:4px 8px;margin-right:4px;"" href=""revit://veltavex?cmd=focus&amp;ids=' + escHtml(ids) + '"" onclick=""selectInspectorRow(' + i + '); return triggerRevitAction(\'focus\', \'' + escHtml(ids) + '\', \'\')"">' + escHtml(mhT('Odakla', 'Focus')) + ' (' + ((r.sample_element_ids || []).length) + ')</a>' +
          '<a class=""action-btn secondary"" style=""display:inline-flex;padding:4px 8px;margin-right:4px;"" href=""revit://veltavex?cmd=sectionbox&amp;ids=' + escHtml(ids) + '"" onclick=""selectInspectorRow(' + i + '); return triggerRevitAction(\'sectionbox\', \'' + escHtml(ids) + '\', \'\')"">3B</a>' +
          '<a class=""action-btn secondary"" style=""display:inline-flex;padding:4px 8px;margin-right:4px;"" href=""revit://veltavex?cmd=isolate&amp;ids=' + escHtml(ids) + '"" onclick=""selectInspectorRow(' + i + '); return triggerRevitAction(\'isolate\', \'' + escHtml(ids) + '\', \'\')"">' + escHtml(mhT('İzole', 'Isolate')) + '</a>' +
          '<button type=""button"" class=""action-btn secondary"" style=""display:inline-flex;padding:4px 8px;margin-right:4px;"" onclick=""toggleGroupDrilldown(\'' + escJsAttr(rowKey) + '\')"">' + (isExpanded ? escHtml(mhT('Gizle', 'Hide')) : (escHtml(mhT('Detay', 'Details')) + ' (' + items.length + ')')) + '</button>' +
          '<button type=""button"" class=""action-btn secondary"" style=""display:inline-flex;padding:4px 8px;"" onclick=""selectInspectorRow(' + i + '); scrollToPreviewCard(\'' + escJsAttr(gKey) + '\', \'' + escJsAttr(r.domain_id || '') + '\')"">' + escHtml(mhT('Kart', 'Card')) + '</button>' +
        '</td>' +
        '</tr>';

      if (isExpanded && items.length > 0) {
        html += '<tr><td colspan=""9"" class=""mh-subtable-cell"">' +
          '<div style=""font-size:11.5px;font-weight:700;color:var(--cobalt);margin-bottom:6px;"">' + escHtml(mhT('Bu Gruptaki Tekil Uyarı Kayıtları:', 'Individual Warning Records in Group:')) + '</div>' +
          '<table class=""mh-subtable-wrap"">' +
          '<thead><tr><th>' + escHtml(mhT('Kod', 'Code')) + '</th><th>' + escHtml(mhT('Kat & Workset / Sorumlu', 'Level & Workset / Owner')) + '</th><th>' + escHtml(mhT('Elemanlar', 'Elements')) + '</th><th>' + escHtml(mhT('Uyarı Açıklaması', 'Description')) + '</th><th>' + escHtml(mhT('Tekil Odaklama', 'Focus')) + '</th></tr></thead><tbody>';
        for (var j = 0; j < items.length; j++) {
          var it = items[j];
          var wIds = (it.element_ids || []).join(',');
          var pId = it.primary_id || 0;
          var sId = it.secondary_id || 0;
          var lbls = (it.element_labels || []).join(' x ') || ('#' + wIds);
          var ownTxt = it.owner ? (' | ' + escHtml(it.owner)) : '';
          html += '<tr>' +
            '<td><code>' + escHtml(it.warning_id || ('#' + (j + 1))) + '</code></td>' +
            '<td>' + escHtml(it.level_name || '-') + '<br/><span class=""mh-muted"" style=""font-size:10.5px;"">' + escHtml(it.workset_name || '-') + ownTxt + '</span></td>' +
            '<td><strong>' + escHtml(lbls) + '</strong></td>' +
            '<td style=""font-size:11.5px;"">' + escHtml(it.description || '') + '</td>' +
            '<td style=""white-space:nowrap;"">' +
              '<a class=""action-btn primary"" style=""display:inline-flex;padding:3px 7px;margin-right:3px;"" href=""revit://veltavex?cmd=focus&amp;ids=' + escHtml(wIds) + '"" onclick=""return triggerRevitAction(\'focus\', \'' + escHtml(wIds) + '\', \'\')"">' + escHtml(mhT('Çifte Git', 'Go to Pair')) + '</a>' +
              (pId > 0 ? '<a class=""action-btn secondary"" style=""display:inline-flex;padding:3px 7px;margin-right:3px;"" href=""revit://veltavex?cmd=focus&amp;ids=' + pId + '"" onclick=""return triggerRevitAction(\'focus\', \'' + pId + '\', \'\')"">1. #' + pId + '</a>' : '') +
              (sId > 0 ? '<a class=""action-btn secondary"" style=""display:inline-flex;padding:3px 7px;margin-right:3px;"" href=""revit://veltavex?cmd=focus&amp;ids=' + sId + '"" onclick=""return triggerRevitAction(\'focus\', \'' + sId + '\', \'\')"">2. #' + sId + '</a>' : '') +
              '<a class=""action-btn secondary"" style=""display:inline-flex;padding:3px 7px;"" href=""revit://veltavex?cmd=sectionbox&amp;ids=' + escHtml(wIds) + '"" onclick=""return triggerRevitAction(\'sectionbox\', \'' + escHtml(wIds) + '\', \'\')"">3B</a>' +
            '</td></tr>';
        }
        html += '</tbody></table></td></tr>';
      }
    }
    if (tbody) {
      tbody.innerHTML = html || '<tr><td colspan=""9"" class=""mh-muted"" style=""text-align:center;"">' + escHtml(mhT('Filtreye uygun uyarı grubu bulunamadı.', 'No warning group matches filters.')) + '</td></tr>';
    }
    updateStepperBadge(filtered.length);
    updateBatchActionBar();
    var activeRow = filtered.length > 0 ? filtered[Math.max(0, Math.min(currentStepIdx, filtered.length - 1))] : null;
    renderInspectorDock(activeRow);
  }

  function applyFilters() {
    currentStepIdx = 0;
    renderGroupingTable();
    var sEl = document.getElementById('searchInput');
    var rawQ = sEl ? String(sEl.value || '').trim().replace(/^#/, '') : '';
    var sevEl = document.getElementById('severitySelect');
    var sevFilter = sevEl ? (sevEl.value || 'ALL') : 'ALL';
    var lvlEl = document.getElementById('levelSelect');
    var lvlFilter = lvlEl ? (lvlEl.value || 'ALL') : 'ALL';
    var domEl = document.getElementById('domainSelect');
    var domFilter = domEl ? (domEl.value || 'ALL') : 'ALL';
    var ownEl = document.getElementById('ownerSelect');
    var ownerFilter = ownEl ? (ownEl.value || 'ALL') : 'ALL';
    var autoEl = document.getElementById('onlyAutoCheckbox');
    var onlyAuto = !!(autoEl && autoEl.checked);
    var newEl = document.getElementById('onlyNewCheckbox');
    var onlyNew = !!(newEl && newEl.checked);
    var cards = document.querySelectorAll('#previewGrid .preview-card');
    for (var i = 0; i < cards.length; i++) {
      var c = cards[i];
      var sev = c.getAttribute('data-severity') || 'MEDIUM';
      var dom = c.getAttribute('data-domain') || '';
      var lvls = (c.getAttribute('data-levels') || '').split('|');
      var owners = (c.getAttribute('data-owners') || '').split('|');
      var fps = (c.getAttribute('data-fps') || '').split('|');
      var canAuto = c.getAttribute('data-can-auto') === '1';
      var sblob = c.getAttribute('data-search') || '';
      var hasNewFp = false;
      for (var fi = 0; fi < fps.length; fi++) { if (fps[fi] && newFingerprintMap[fps[fi]]) { hasNewFp = true; break; } }
      var show = sevAllowed(sev, sevFilter) &&
                 (lvlFilter === 'ALL' || lvls.indexOf(lvlFilter) !== -1) &&
                 (domFilter === 'ALL' || dom === domFilter) &&
                 (ownerFilter === 'ALL' || owners.indexOf(ownerFilter) !== -1) &&
                 (!onlyAuto || canAuto) &&
                 (!onlyNew || hasNewFp) &&
                 (!rawQ || (window.__prmTrMatch ? window.__prmTrMatch(sblob, rawQ) : sblob.toLowerCase().indexOf(rawQ.toLowerCase()) !== -1));
      c.style.display = show ? 'flex' : 'none';
    }
  }

  if (document && typeof document.addEventListener === 'function') {
    document.addEventListener('keydown', function(ev) {
      var tag = (ev && ev.target && ev.target.tagName) ? ev.target.tagName.toLowerCase() : '';
      if (tag === 'input' || tag === 'textarea' || tag === 'select') return;
      if (ev.key === 'j' || ev.key === 'J') { ev.preventDefault(); stepQueue(1); }
      else if (ev.key === 'k' || ev.key === 'K') { ev.preventDefault(); stepQueue(-1); }
      else if (ev.key === 'm' || ev.key === 'M') { ev.preventDefault(); markCurrentStepResolved(); }
    });
    document.addEventListener('click', function(ev) {
      var target = ev ? ev.target : null;
      while (target && target !== document) {
        if (target.getAttribute && target.getAttribute('data-element-id')) {
          var eid = target.getAttribute('data-element-id');
          triggerRevitAction('focus', eid, '');
          break;
        }
        target = target.parentNode;
      }
    });
  }

  (function initModelHealthStudio() {
    var setVal = function(id, val) { var e = document.getElementById(id); if (e && val) e.value = String(val); };
    var setChk = function(id, val, defVal) { var e = document.getElementById(id); if (e) e.checked = (val === undefined ? defVal : !!val); };
    setVal('searchInput', mhInit.search_query);
    setVal('severitySelect', mhInit.severity_filter);
    setVal('levelSelect', mhInit.level_filter);
    setVal('domainSelect', mhInit.domain_filter);
    setVal('ownerSelect', mhInit.owner_filter);
    setChk('onlyAutoCheckbox', mhInit.only_auto, false);
    setChk('onlyNewCheckbox', mhInit.only_new, false);
    setChk('optZoom', mhInit.opt_zoom, true);
    setChk('optSectionBox', mhInit.opt_sectionbox, false);
    setChk('optIsolate', mhInit.opt_isolate, false);
    setChk('optHighlight', mhInit.opt_highlight, true);
    setChk('optAllowDupDelete', mhInit.opt_allow_dup, false);
    setChk('optScanWarnings', mhInit.opt_scan_warnings, true);
    setChk('optScanHygiene', mhInit.opt_scan_hygiene, true);
    setChk('optScanPreflight', mhInit.opt_scan_preflight, true);
    setChk('optScanSheets', mhInit.opt_scan_sheets, false);

    setGroupingMode(currentMode);
    setWorkspaceSection(currentSection);
    switchInspectorPreviewMode(currentInspectorMode);
    applyFilters();

    syncMhStickyTop();
    if (typeof window !== 'undefined' && typeof window.addEventListener === 'function') {
      window.addEventListener('resize', syncMhStickyTop);
    }
    if (typeof ResizeObserver === 'function') {
      var bannerEl = document.getElementById('prm-live-op-banner');
      if (bannerEl) {
        try {
          var ro = new ResizeObserver(function () { syncMhStickyTop(); });
          ro.observe(bannerEl);
        } catch (e) {}
      }
    }

    var totalW = Number(mhInit.total_warnings || 0);
    var syncLbl = mhInit.is_standby
      ? mhT('Beklemede — Hızlı Açılış', 'Standby — Fast Open')
      : (mhInit.geometry_truncated
        ? mhT('Geometri: ' + Number(mhInit.geometry_sampled || 300) + ' / ' + totalW + ' Uyarı', 'Geometry: ' + Number(mhInit.geometry_sampled || 300) + ' / ' + totalW + ' Warnings')
        : mhT('Hazır — ' + totalW + ' Uyarı', 'Ready — ' + totalW + ' Warnings'));
    var mhCmdCfg = {
      primary: {
        id: 'mhBarRefresh',
        label: mhInit.is_standby ? mhT('Taramayı Başlat', 'Start Scan') : mhT('Modeli Yeniden Tara', 'Rescan Model'),
        disabled: false,
        onClick: function () { triggerRevitAction('refresh', '', ''); }
      },
      secondary: [
        { id: 'mhBarAutoFix', label: mhT('Toplu Oto-Onar', 'Batch Auto-Fix'), tone: 'success', onClick: function () { triggerRevitAction('autoremediate', '', ''); } },
        { id: 'mhBarDryRun', label: mhT('Dry-Run Planı', 'Dry-Run Plan'), onClick: function () { triggerRevitAction('remediate_dryrun', '', ''); } },
        { id: 'mhBarSelection', label: mhT('Seçimi Sorgula', 'Inspect Selection'), onClick: function () { triggerRevitAction('inspect_revit_selection', '', ''); } },
        { id: 'mhBarReset', label: mhT('Görünümü Sıfırla', 'Reset View'), onClick: function () { triggerRevitAction('reset_view', '', ''); } },
        { id: 'mhBarSnapshot', label: mhT('Snapshot Al', 'Take Snapshot'), onClick: function () { triggerRevitAction('snapshot', '', ''); } }
      ],
      syncText: syncLbl,
      syncTone: mhInit.geometry_truncated ? 'pending' : 'idle'
    };
    if (typeof window !== 'undefined') {
      if (typeof window.__veltavexRegisterCommandBar === 'function') {
        window.__veltavexRegisterCommandBar(mhCmdCfg);
      } else {
        window.__prmPendingCmdBarConfig = mhCmdCfg;
      }
    }

    if (typeof INITIAL_ACTION_BANNER !== 'undefined' && INITIAL_ACTION_BANNER && typeof window.onRevitActionCompleted === 'function') {
      window.onRevitActionCompleted(INITIAL_ACTION_BANNER);
    }
    if (Number(mhInit.scroll_y) > 0 && typeof window.scrollTo === 'function') {
      if (typeof setTimeout === 'function') {
        setTimeout(function() { try { window.scrollTo(0, Number(mhInit.scroll_y)); } catch (e) {} }, 0);
      }
    }
  })();
");
        // Closes the script and document. Before this point, the script's immediately invoked init
        // function runs in order: it restores filters and checkboxes from mhInit, sets the
        // grouping mode, section and inspector mode, applies filters, and syncs the sticky offset
        // on resize and banner resize. It then registers the command bar, or parks the config in
        // __prmPendingCmdBarConfig, replays the initial banner, and restores scroll_y after a
        // zero-delay timeout so layout has settled.
        sb.Append("\n</script></body></html>\n");

        // Returns the finished page as one string. Nothing else is loaded at runtime except what
        // the Append helpers and shared assets wrote into it.
        return sb.ToString();
    }
}
