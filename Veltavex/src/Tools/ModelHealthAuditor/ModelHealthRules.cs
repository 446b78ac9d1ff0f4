/*
 * Builds dry-run remediation plans from Model Health scan data, rolls executed results back up
 * against such a plan, and grades rooms on geometry and finish data. BuildDocumentRemediationPlan
 * first normalizes options. For each of four actions it takes target ids from explicit input rows
 * or falls back to the health report, then wraps them in uniform step dictionaries with capped
 * score gains. SummarizeDocumentRemediationOutcome later pairs executor results with those steps
 * through their shared action_type strings. Room records go one by one through
 * EvaluateRoomFinishAndGeometry, and SummarizeRoomFinishAnalytics aggregates the findings. The
 * static constructor fills the warning-domain catalog and the lookups derived from it once per
 * type load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.ModelHealthAuditor
{
    /// <summary>
    /// Rule-based classification engine for Model Health scans and document remediation plans.
    /// Aggregates threshold-driven status tags (Healthy, Warning, Critical) for room findings.
    /// </summary>
    public static partial class ModelHealthRules
    {
        /// <summary>
        /// Created in the static constructor but not read in the code here; the resource is parsed
        /// on first access to Value.
        /// </summary>
        private static readonly Lazy<Dictionary<string, object>> ExecutiveTemplates;
        public const double MinRecommendedWallLengthMm = 150.0;
        /// <summary>
        /// Exact square-foot to square-metre factor; for example, 12 sqft × 0.09290304 ≈ 1.11 m²,
        /// as shown in room detail text.
        /// </summary>
        public const double SqftToSqm = 0.09290304;

	/// <summary>
	/// Action type strings act as join keys: plan steps carry them, and outcome summarizing matches
	/// executor results to steps by the same values.
	/// </summary>
	public const string ActionDeleteUnplacedRooms = "delete_unplaced_rooms";
        public const string ActionClearPlanUnderlays = "clear_plan_underlays";
        public const string ActionStaggerCrampedDimensions = "stagger_cramped_dimensions";
        /// <summary>
        /// Also accepted as an option key in NormalizeRemediationOptions, where it overrides
        /// enable_populate_marks.
        /// </summary>
        public const string ActionPopulateMissingMarks = "populate_missing_marks";
        public const string ActionDeleteUnusedViewTemplates = "delete_unused_view_templates";
        public const string ActionDeleteUnusedFilters = "delete_unused_filters";
        public const string ActionDeleteCadImports = "delete_cad_imports";

        public static readonly string[] GroupingModes;
        /// <summary>
        /// Higher rank means more severe: CRITICAL 4 down to LOW 1.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, int> SeverityRanks;
        /// <summary>
        /// Maps each DomainId to its 1-based position in WarningDomainCatalog, so JOIN_GEOMETRY is
        /// 1 and GENERAL_MODEL_HYGIENE is 9.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, int> DomainCausalPriority;
        public static readonly IReadOnlyList<WarningDomainDefinition> WarningDomainCatalog;
        private static readonly Dictionary<string, WarningDomainDefinition> DomainById;
        private static readonly Lazy<Dictionary<string, object>> SheetTemplates;

        static ModelHealthRules()
        {
            GroupingModes = new[] { "by_signature", "by_domain", "by_level", "by_category_pair", "by_keystone", "by_severity", "by_hotzone", "by_workset" };
            SeverityRanks = new Dictionary<string, int> { ["CRITICAL"] = 4, ["HIGH"] = 3, ["MEDIUM"] = 2, ["LOW"] = 1 };
            // Catalog order is match priority; the first domain whose keyword is in the text wins.
            WarningDomainCatalog = new List<WarningDomainDefinition>
            {
                Domain("JOIN_GEOMETRY", "Birleşim Geometrisi", "Join Geometry", "MEDIUM", 40, "UNJOINED_GAP", "AUTO_UNJOIN_NON_INTERSECTING", true, "Kesişmeyen elemanlar birleştirilmiş.", "Birleşimi kaldırın.", "do not intersect", "joined but"),
                Domain("DUPLICATE_MARKS", "Tekrarlanan Mark", "Duplicate Marks", "LOW", 10, "GENERIC_PAIR", "AUTO_REINDEX_DUPLICATE_MARKS", true, "Aynı Mark değeri birden çok elemanda.", "Mark değerlerini yeniden numaralandırın.", "same mark", "duplicate mark"),
                Domain("ROOM_SPATIAL", "Mahal ve Sınırlar", "Rooms & Boundaries", "MEDIUM", 35, "GENERIC_PAIR", "AUTO_PURGE_OR_RETAG_ROOMS", true, "Mahal sınırı veya etiketi hatalı.", "Mahali silin, sınırını veya etiketini düzeltin.", "room", "mahal"),
                Domain("OFF_AXIS", "Eksen Dışı Çizim", "Off-Axis Geometry", "LOW", 15, "OFF_AXIS_ANGLE", "snap_off_axis_to_orthogonal", true, "Eleman eksenden hafifçe sapmış.", "Elemanı dik eksene hizalayın.", "off axis"),
                Domain("WALL_OVERLAP", "Duvar Çakışması", "Wall Overlap", "HIGH", 60, "OVERLAP_BOX", "delete_duplicate_or_trim_overlap", true, "Duvarlar üst üste biniyor.", "Çakışan duvarı kırpın veya silin.", "overlap"),
                Domain("DUPLICATE_INSTANCES", "Çift Eleman", "Duplicate Instances", "HIGH", 50, "DUPLICATE_BADGE", "inspect_and_isolate", true, "Aynı yerde özdeş elemanlar var.", "Fazla kopyayı silin.", "identical instances", "aynı yerde"),
                Domain("MEP_CONNECTIVITY", "MEP Bağlantısı", "MEP Connectivity", "MEDIUM", 30, "MEP_CONNECTOR", "MANUAL_INSPECTION", false, "MEP bağlantısı kopuk.", "Bağlantıları yeniden kurun.", "connector", "duct", "pipe"),
                Domain("HOSTED_INSERTS", "Barındırılan Elemanlar", "Hosted Inserts", "MEDIUM", 25, "HOST_INSERT", "MANUAL_INSPECTION", false, "Eleman barındırıcısını kesemiyor.", "Barındırıcıyı ve konumu kontrol edin.", "host", "cut", "opening"),
                Domain("GENERAL_MODEL_HYGIENE", "Genel Model Hijyeni", "General Model Hygiene", "MEDIUM", 25, "GENERIC_PAIR", "inspect_and_isolate", false, "Genel Revit uyarısı.", "Elemanları inceleyip elle düzeltin."),
            };
            // ToDictionary throws on a repeated DomainId, so adding a duplicate id to the catalog
            // makes type initialization fail.
            DomainById = WarningDomainCatalog.ToDictionary(d => d.DomainId, StringComparer.Ordinal);
            // Priority comes from the catalog index plus one; reordering the catalog changes these
            // numbers.
            DomainCausalPriority = WarningDomainCatalog.Select((d, i) => (d.DomainId, i + 1)).ToDictionary(p => p.DomainId, p => p.Item2, StringComparer.Ordinal);
            // Both lazies load the same resource file separately, each keeping only its own
            // section ("sheet" or "executive").
            SheetTemplates = new Lazy<Dictionary<string, object>>(() => WDict(LoadWarningResource("warning-report-templates.json")["sheet"]));
            ExecutiveTemplates = new Lazy<Dictionary<string, object>>(() => WDict(LoadWarningResource("warning-report-templates.json")["executive"]));
        }

        /// <summary>
        /// Keywords is a params array, so a domain listed without trailing strings, like
        /// GENERAL_MODEL_HYGIENE, gets an empty keyword list.
        /// </summary>
        private static WarningDomainDefinition Domain(string id, string titleTr, string titleEn, string severity, double regenMs, string archetype, string strategy, bool auto, string rootCause, string steps, params string[] keywords) => new WarningDomainDefinition
        {
            DomainId = id, TitleTr = titleTr, TitleEn = titleEn, DefaultSeverity = severity, RegenPenaltyMs = regenMs, PreviewArchetype = archetype,
            AutoRemediationStrategy = strategy, CanAutoRemediate = auto, RootCauseTr = rootCause, ResolutionStepsTr = steps, Keywords = keywords
        };

        /// <summary>
        /// Drops null entries, trims each value, drops empty strings and removes exact (ordinal,
        /// case-sensitive) duplicates. The first-seen order is kept, so " 12 ", "12", "" becomes
        /// ["12"].
        /// </summary>
        private static List<string> CleanRemediationIds(object values)
        {
            return WL(values).Where(v => v != null).Select(WS).Select(v => v.Trim()).Where(v => v.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Starts from fixed defaults and overlays caller values. Only keys already in the defaults
        /// are copied, so unknown option keys are ignored. Every enable_ flag is then coerced to a
        /// bool, and numeric settings are clamped into range. Callers further down rely on
        /// mark_digits being stored as a boxed int.
        /// </summary>
        public static Dictionary<string, object> NormalizeRemediationOptions(Dictionary<string, object> options = null)
        {
            var cfg = PFDict(
                "enable_delete_unplaced_rooms", true, "enable_clear_underlays", true,
                "enable_stagger_dimensions", true, "enable_populate_marks", false,
                "mark_prefix", "PRM-", "mark_digits", 3, "stagger_step_feet", 1.25
            );
            // A null options map leaves every default in place; null-valued entries in a supplied
            // map also leave the default in place.
            if (options != null)
            {
                foreach (var key in cfg.Keys.ToList())
                {
                    object val = WGet(options, key);
                    if (val != null) cfg[key] = val;
                }
                // Alias keys are applied after the main loop, so "populate_missing_marks" wins
                // over "enable_populate_marks", and "mark_width" wins over "mark_digits", when
                // both are present.
                object popVal = WGet(options, ActionPopulateMissingMarks);
                if (popVal != null) cfg["enable_populate_marks"] = popVal;
                object widthVal = WGet(options, "mark_width");
                if (widthVal != null) cfg["mark_digits"] = widthVal;
            }
            foreach (var key in cfg.Keys.Where(k => k.StartsWith("enable_", StringComparison.Ordinal)).ToList())
            {
                cfg[key] = WTruthy(cfg[key]);
            }
            cfg["mark_prefix"] = WOr(WS(WOr(cfg["mark_prefix"], "PRM-")).Trim(), "PRM-");
            int digits;
            // Conversion failures of the listed kinds fall back to the defaults (3 digits, 1.25
            // ft); other exception types still propagate.
            try { digits = (int)WN(cfg["mark_digits"]); } catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { digits = 3; }
            double step;
            try { step = WN(cfg["stagger_step_feet"]); } catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { step = 1.25; }
            // Digits are clamped to 2..8 and the step to 0.25..10 ft. For example, mark_digits 12
            // becomes 8 and stagger_step_feet 0.1 becomes 0.25. The clamped digit count is stored
            // as an int, which BuildDocumentRemediationPlan later unboxes directly.
            cfg["mark_digits"] = Math.Max(2, Math.Min(8, digits));
            cfg["stagger_step_feet"] = Math.Max(0.25, Math.Min(10.0, step));

            return cfg;
        }

        /// <summary>
        /// Assigns one new mark per cleaned element id, skipping any value already taken by
        /// existingMarks or by an earlier assignment in the same call. Comparison ignores case
        /// because every value is upper-cased before entering the set. The counter only increases
        /// within a call, so ids receive rising numbers in input order.
        /// </summary>
        public static List<Dictionary<string, object>> GenerateCollisionFreeMarks(IEnumerable<object> ids, IEnumerable<object> existingMarks = null, string prefix = "PRM-", int digits = 3, int startIndex = 1)
        {
            var used = new HashSet<string>(
                (existingMarks ?? Array.Empty<object>()).Where(x => x != null).Select(x => WS(x).Trim().ToUpperInvariant()).Where(s => s.Length > 0),
                StringComparer.Ordinal);
            var cleanPrefix = WS(WOr(prefix, "PRM-")).Trim();
            if (cleanPrefix.Length == 0) cleanPrefix = "PRM-";
            // Width is clamped the same way as in NormalizeRemediationOptions, and startIndex
            // below 1 is raised to 1.
            var width = Math.Max(2, Math.Min(8, digits));
            var idx = Math.Max(1, startIndex);
            var generated = new List<Dictionary<string, object>>();
            foreach (var eid in CleanRemediationIds(ids))
            {
                string candidate;
                // The "D" format zero-pads but never truncates: with width 3, index 7 yields
                // PRM-007 and index 1000 yields PRM-1000. Suppose existingMarks contains
                // "prm-001". The first id then tries PRM-001, finds it taken, and gets PRM-002;
                // the next id gets PRM-003.
                do { candidate = cleanPrefix + idx.ToString("D" + width, System.Globalization.CultureInfo.InvariantCulture); idx++; }
                while (!used.Add(candidate.ToUpperInvariant()));
                generated.Add(PFDict("element_id", eid, "proposed_mark", candidate));
            }
            return generated;
        }

        /// <summary>
        /// Collects target ids for one remediation action from a health report. A non-empty direct
        /// id list under the `direct` key takes precedence and is returned cleaned. Otherwise
        /// findings are scanned: a finding whose key matches contributes its element_ids plus
        /// element_id. A finding with a different key but a matching status contributes only its
        /// element_id. A null report yields an empty list.
        /// </summary>
        private static List<string> HealthRemediationIds(Dictionary<string, object> health, string key, string direct, string status)
        {
            if (health == null) return new List<string>();
            if (WTruthy(WGet(health, direct)))
            {
                return CleanRemediationIds(WGet(health, direct));
            }

            var collected = new List<object>();
            foreach (var finding in WDList(WGet(health, "findings")))
            {
                if (WS(finding, "key", "") == key)
                {
                    collected.AddRange(WL(WGet(finding, "element_ids")));
                    var eid = WGet(finding, "element_id");
                    if (eid != null) collected.Add(eid);
                }
                else if (WS(finding, "status", "") == status)
                {
                    var eid = WGet(finding, "element_id");
                    if (eid != null) collected.Add(eid);
                }
            }
            // Cleaning here removes ids that appear in both a key-matched and a status-matched
            // finding.
            return CleanRemediationIds(collected);
        }

        /// <summary>
        /// Produces a dry-run plan with exactly four steps in a fixed order: unplaced rooms,
        /// underlays, cramped dimensions, missing marks. Disabled steps stay in the list with
        /// enabled=false, so consumers always see all four. Explicit underlay and dimension rows
        /// take priority over the health report, which is used only when the rows yield nothing.
        /// Nothing in the model is changed here.
        /// </summary>
        public static Dictionary<string, object> BuildDocumentRemediationPlan(
            Dictionary<string, object> health = null,
            IEnumerable<Dictionary<string, object>> underlayRows = null,
            IEnumerable<Dictionary<string, object>> dimensionRows = null,
            IEnumerable<object> existingMarks = null,
            Dictionary<string, object> options = null)
        {
            var cfg = NormalizeRemediationOptions(options);
            var steps = new List<Dictionary<string, object>>();

            var unplaced = HealthRemediationIds(health, "rooms_unplaced", "unplaced_room_ids", "Unplaced Room");
            steps.Add(MakeRemediationStep(
                ActionDeleteUnplacedRooms,
                "Delete Unplaced Rooms",
                "safe",
                "enable_delete_unplaced_rooms",
                unplaced,
                unplaced.Select(id => PFDict("element_id", id, "operation", "Delete unplaced room")).ToList(),
                Math.Min(15, unplaced.Count * 3)));

            var eligibleViews = new List<string>();
            var lockedViews = new List<string>();
            var viewDetails = new List<Dictionary<string, object>>();
            foreach (var row in underlayRows ?? Array.Empty<Dictionary<string, object>>())
            {
                var vid = WS(WOr(WGet(row, "view_id"))).Trim();
                // Rows with a blank view_id or no underlay flag are ignored entirely and count
                // neither as eligible nor as locked.
                if (vid.Length == 0 || !WTruthy(WGet(row, "has_underlay"))) continue;
                if (WTruthy(WGet(row, "is_template_locked")))
                {
                    // Template-locked views are kept apart and never become targets; they are
                    // reported on the step as skipped_locked_ids.
                    if (!lockedViews.Contains(vid)) lockedViews.Add(vid);
                    continue;
                }
                if (!eligibleViews.Contains(vid))
                {
                    eligibleViews.Add(vid);
                    viewDetails.Add(PFDict("element_id", vid, "view_name", WS(row, "view_name", ""), "operation", "Set Underlay Base Level to None"));
                }
            }
            // Falls back to the health report only when no row qualified at all. If every underlay
            // view is locked, the step stays empty rather than targeting those views through the
            // report. Fallback details carry an empty view_name because the report gives no name.
            if (eligibleViews.Count == 0 && lockedViews.Count == 0)
            {
                eligibleViews = HealthRemediationIds(health, "views_with_underlay", "remediable_view_ids", "Active Underlay");
                viewDetails = eligibleViews.Select(id => PFDict(
                    "element_id", id, "view_name", "",
                    "operation", "Set Underlay Base Level to None")).ToList();
            }
            var clearStep = MakeRemediationStep(
                ActionClearPlanUnderlays,
                "Clear Plan View Underlays (Unlocked Views)",
                "safe",
                "enable_clear_underlays",
                eligibleViews,
                viewDetails,
                Math.Min(12, eligibleViews.Count * 4));
            clearStep["skipped_locked_ids"] = lockedViews;
            steps.Add(clearStep);

            var crampedIds = new List<string>();
            var crampedDetails = new List<Dictionary<string, object>>();
            // Built once and shared by every detail row, including fallback rows via
            // MakeStaggerDetail. The default step prints as "Stagger text by 1.25 ft", formatted
            // with invariant culture.
            string staggerOperation = "Stagger text by " + WN(cfg["stagger_step_feet"]).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " ft";
            foreach (var row in dimensionRows ?? Array.Empty<Dictionary<string, object>>())
            {
                var status = WS(row, "status", "").ToLowerInvariant();
                var segments = (int)WN(row, "cramped_segment_count", 0);
                // A dimension qualifies when it reports at least one cramped segment or its status
                // is cramped, critical or warning (compared case-insensitively). Rows with zero
                // segments and a status such as "ok" are skipped.
                if (segments <= 0 && status != "cramped" && status != "critical" && status != "warning") continue;
                // dimension_id is preferred and element_id is the fallback; duplicates after
                // trimming are dropped.
                var did = WS(WOr(WGet(row, "dimension_id"), WGet(row, "element_id"))).Trim();
                if (did.Length == 0 || crampedIds.Contains(did)) continue;
                crampedIds.Add(did);
                crampedDetails.Add(PFDict(
                    "element_id", did,
                    "cramped_segments", segments,
                    "operation", staggerOperation));
            }
            if (crampedIds.Count == 0)
            {
                crampedIds = HealthRemediationIds(health, "dimensions_cramped", "cramped_dimension_ids", "Cramped Segment");
                // Fallback detail rows report 0 cramped segments because the health report gives
                // no per-dimension count.
                crampedDetails = crampedIds.Select(MakeStaggerDetail).ToList();
            }
            var dimStep = MakeRemediationStep(
                ActionStaggerCrampedDimensions,
                "Stagger Cramped Dimension Text Positions",
                "safe",
                "enable_stagger_dimensions",
                crampedIds,
                crampedDetails,
                Math.Min(10, crampedIds.Count * 2));
            // Copies the clamped step distance onto the step so the executor uses the same value
            // shown in the preview text.
            dimStep["stagger_step_feet"] = cfg["stagger_step_feet"];
            steps.Add(dimStep);

            var missingMarkIds = HealthRemediationIds(health, "elements_missing_mark", "missing_mark_ids", "Missing Mark");
            // Marks are proposed even when this step is disabled, so the preview always shows the
            // assignments that would be made.
            var assignments = GenerateCollisionFreeMarks(
                missingMarkIds, existingMarks,
                WS(cfg, "mark_prefix", ""), (int)cfg["mark_digits"]);
            var markStep = MakeRemediationStep(
                ActionPopulateMissingMarks,
                "Populate Missing Element Marks (" + WS(cfg, "mark_prefix", "") + "*)",
                "moderate",
                "enable_populate_marks",
                missingMarkIds,
                assignments.Select(a => PFDict(
                    "element_id", a["element_id"],
                    "proposed_mark", a["proposed_mark"],
                    "operation", "Set Mark = " + WS(a, "proposed_mark", ""))).ToList(),
                Math.Min(8, missingMarkIds.Count));
            markStep["mark_assignments"] = assignments;
            steps.Add(markStep);

            // A step counts only when it is both enabled and has at least one target. Totals and
            // score gain come from these steps alone.
            var activeSteps = steps.Where(s => WTruthy(s["enabled"]) && WN(s["target_count"]) > 0).ToList();
            var plannedActions = activeSteps.Sum(s => (int)WN(s["target_count"]));
            // The summed gain is capped at 45. For example, 2 unplaced rooms (6) plus 4 views
            // (capped at 12) give 18, while all four steps at their caps (15+12+10+8=45) reach
            // exactly the limit.
            var scoreGain = Math.Min(45, activeSteps.Sum(s => (int)WN(s["estimated_score_gain"])));
            var summary = plannedActions == 0
                ? "Dry-Run Plan: 0 actionable items across enabled remediation rules."
                : "Dry-Run Plan: " + plannedActions + " total action(s) across " + activeSteps.Count + " step(s) [" +
                  string.Join(", ", activeSteps.Select(s => WS(s, "title", "") + " (" + WS(s["target_count"]) + ")")) + "] (Est. +" + scoreGain + " QA score).";

            return PFDict(
                "options", cfg, "steps", steps,
                "enabled_step_count", activeSteps.Count, "actionable_step_count", activeSteps.Count,
                "total_planned_actions", plannedActions, "total_target_count", plannedActions,
                "can_execute", plannedActions > 0, "estimated_score_gain", scoreGain,
                "dry_run_summary", summary);

            // Local functions capture cfg and staggerOperation, which is why they are declared
            // inside this method. C# allows them to appear after the return statement. The enabled
            // flag is read from the normalized config under each step's own enable_ key.
            Dictionary<string, object> MakeRemediationStep(string action, string title, string risk, string enableKey, List<string> ids, List<Dictionary<string, object>> details, int gain) => PFDict(
                "action_type", action, "title", title, "risk_level", risk, "enabled", WTruthy(cfg[enableKey]),
                "target_ids", ids, "target_count", ids.Count, "preview_items", details, "estimated_score_gain", gain);
            Dictionary<string, object> MakeStaggerDetail(string id) => PFDict("element_id", id, "cramped_segments", 0, "operation", staggerOperation);
        }

        /// <summary>
        /// Matches executor results to plan steps by action_type and builds one row per plan step,
        /// in plan order. A step with no matching result gets zero counts and empty notes. Results
        /// without an action_type are ignored, and when two results share a type the later one
        /// replaces the earlier.
        /// </summary>
        public static Dictionary<string, object> SummarizeDocumentRemediationOutcome(
            Dictionary<string, object> plan,
            IEnumerable<Dictionary<string, object>> results)
        {
            var resultByType = new Dictionary<string, Dictionary<string, object>>();
            foreach (var r in results)
            {
                if (WTruthy(WGet(r, "action_type")))
                    resultByType[WS(r, "action_type", "")] = r;
            }

            var rows = new List<Dictionary<string, object>>();
            int totalApplied = 0, totalSkipped = 0, totalFailed = 0;
            var modifiedIds = new List<string>();

            foreach (var step in WDList(WGet(plan, "steps")))
            {
                var actionType = WS(step, "action_type", "");
                resultByType.TryGetValue(actionType, out var r);
                if (r == null) r = new Dictionary<string, object>();

                // Modified ids are cleaned per step, then merged into a union across steps that
                // keeps first-seen order.
                var mods = CleanRemediationIds(WGet(r, "modified_ids"));
                int applied = (int)WN(r, "applied_count", 0);
                int skipped = (int)WN(r, "skipped_count", 0);
                int failed = (int)WN(r, "failed_count", 0);

                totalApplied += applied;
                totalSkipped += skipped;
                totalFailed += failed;
                foreach (var id in mods) if (!modifiedIds.Contains(id)) modifiedIds.Add(id);

                rows.Add(PFDict(
                    "action_type", actionType,
                    "title", WGet(step, "title", actionType),
                    "enabled", WTruthy(WGet(step, "enabled")),
                    "planned_count", (int)WN(step, "target_count", 0),
                    "applied_count", applied, "skipped_count", skipped, "failed_count", failed,
                    "modified_ids", mods,
                    "notes", WS(r, "notes", "")));
            }

            // Any failure with zero applied gives "failed", and failures alongside applied actions
            // give "partial". No failures with at least one applied action gives "completed", and
            // anything else is "no_op". For example, 3 applied and 1 failed yields "partial"; only
            // skips yields "no_op".
            var status = totalFailed > 0 ? (totalApplied == 0 ? "failed" : "partial") :
                         totalApplied > 0 ? "completed" : "no_op";

            return PFDict(
                "status", status,
                "total_planned", (int)WN(plan, "total_planned_actions", 0),
                "total_applied", totalApplied, "total_skipped", totalSkipped, "total_failed", totalFailed,
                "modified_ids", modifiedIds,
                "rows", rows,
                "summary_text", "Remediation " + status.ToUpperInvariant() + ": " + totalApplied + " applied, " + totalSkipped + " skipped, " + totalFailed + " failed.");
        }
        /// <summary>
        /// Classifies one room record. The checks run in a fixed precedence and only the first
        /// match applies: zero area, then small or slender shape, then missing finishes, then
        /// height out of range, otherwise Finish Ready. A sliver room with missing finishes is
        /// therefore reported only as a sliver. Areas stay in square feet in the output; detail
        /// text shows metres.
        /// </summary>
        public static Dictionary<string, object> EvaluateRoomFinishAndGeometry(
            Dictionary<string, object> room,
            double minAreaSqft = 12.0,
            double maxSlendernessRatio = 28.0,
            double minHeightFt = 6.5,
            double maxHeightFt = 35.0)
        {
            var rid = WGet(room, "room_id");
            var rname = WOr(WS(room, "name", "").Trim(), "Unnamed");
            var rnum = WOr(WS(room, "number", "").Trim(), "?");
            var area = WN(room, "area_sqft", 0.0);
            var per = WN(room, "perimeter_ft", 0.0);
            var h = WN(room, "unbounded_height_ft", 0.0);
            // When has_location is absent, the room is treated as located if its area is positive.
            var hasLoc = WTruthy(WGet(room, "has_location", area > 0));
            var fin = WDict(WGet(room, "finishes"));
            var missing = new List<string>();
            foreach (var fk in new[] { ("floor_finish", "Floor Finish"), ("wall_finish", "Wall Finish"), ("base_finish", "Base Finish"), ("ceiling_finish", "Ceiling Finish") })
            {
                // Each finish is looked up in the nested finishes map first, then on the room
                // itself. A value that is blank after trimming counts as missing.
                if (WS(WOr(WGet(fin, fk.Item1), WGet(room, fk.Item1))).Trim().Length == 0)
                    missing.Add(fk.Item2);
            }
            // Completeness is the share of the four finishes present: three present gives 75.0,
            // none gives 0.0.
            var completeness = WR((4 - missing.Count) / 4.0 * 100.0, 1);
            // P²/A is 16 for a square and grows with elongation. A 5×50 ft room has P=110 and
            // A=250, giving 48.4, which exceeds the default 28 and is flagged as a sliver. Zero
            // perimeter or area leaves the ratio at 0.
            var slender = (area > 0 && per > 0) ? WR((per * per) / area, 2) : 0.0;
            string status, severity, detail;
            bool needsAction;

            if (area <= 0)
            {
                status = hasLoc ? "Not Enclosed" : "Unplaced Room";
                severity = "Critical";
                detail = hasLoc ? "Room has location but 0 m² enclosed area"
                    : "Room is unplaced in the model (0 m²)";
                // A non-positive area is reported as 0 with a slenderness of 0, so the room adds
                // nothing to area totals or the placed-room average downstream.
                area = 0;
                slender = 0;
                needsAction = true;
            }
            else if (area < minAreaSqft || slender > maxSlendernessRatio)
            {
                status = "Sliver / Micro Room";
                severity = "Warning";
                needsAction = true;
                detail = area < minAreaSqft
                    ? PyText.Format("Micro area {:.2f} m² (< {:.2f} m²)",
                        area * SqftToSqm, minAreaSqft * SqftToSqm)
                    : PyText.Format("High slenderness ratio P^2/A = {:.1f} (> {:.1f})",
                        slender, maxSlendernessRatio);
            }
            else if (missing.Count > 0)
            {
                status = "Incomplete Finishes";
                severity = "Warning";
                needsAction = true;
                detail = PyText.Format("Missing {}: {:.0f}% complete",
                    string.Join(", ", missing), completeness);
            }
            else if (h > 0 && (h < minHeightFt || h > maxHeightFt))
            {
                status = "Height Anomaly";
                severity = "Warning";
                needsAction = true;
                detail = PyText.Format("Unbounded height {:.2f} m outside normal range ({:.2f}–{:.2f} m)",
                    h * 0.3048, minHeightFt * 0.3048, maxHeightFt * 0.3048);
            }
            else
            {
                status = "Finish Ready";
                severity = "Healthy";
                needsAction = false;
                detail = PyText.Format("{:.2f} m² | 100% finishes specified", area * SqftToSqm);
            }

            return PFDict(
                "element_id", rid,
                "all_element_ids", rid != null ? new List<object> { rid } : new List<object>(),
                "room_id", rid,
                "label", rname + " (" + rnum + ")",
                "department", WOr(WS(room, "department", "").Trim(), "Unassigned"),
                "level_name", WOr(WS(room, "level_name", "").Trim(), "Unspecified Level"),
                "category", "Room Finishes & Space",
                "status", status, "severity", severity, "needs_action", needsAction,
                "area_sqft", WR(area, 2),
                "slenderness_ratio", slender,
                "finish_completeness_pct", completeness,
                "missing_finishes", missing,
                "detail", detail
            );
        }

        /// <summary>
        /// Evaluates every record with the given area and slenderness limits; the height limits
        /// keep their defaults. Counts per status feed a penalty-based readiness score and a grade,
        /// and the findings are also grouped by department.
        /// </summary>
        public static Dictionary<string, object> SummarizeRoomFinishAnalytics(
            IEnumerable<Dictionary<string, object>> records,
            double minAreaSqft = 12.0,
            double maxSlendernessRatio = 28.0)
        {
            var findings = (records ?? Array.Empty<Dictionary<string, object>>())
                .Select(r => EvaluateRoomFinishAndGeometry(r, minAreaSqft, maxSlendernessRatio))
                .ToList();

            int unplaced = CountStatus(findings, "Unplaced Room", "Not Enclosed");
            int micro = CountStatus(findings, "Sliver / Micro Room");
            int incomplete = CountStatus(findings, "Incomplete Finishes");
            int anomaly = CountStatus(findings, "Height Anomaly");
            int ready = CountStatus(findings, "Finish Ready");
            // Each unplaced or unenclosed room costs 12 points, each sliver 6, each
            // incomplete-finish room 4 and each height anomaly 3, with a floor of 0. For example,
            // one unplaced and two incomplete rooms give 100−12−8=80.
            int readinessScore = Math.Max(0, 100 - unplaced * 12 - micro * 6 - incomplete * 4 - anomaly * 3);
            // Placed rooms are those with positive area, which excludes both Unplaced Room and Not
            // Enclosed findings.
            var placed = findings.Where(f => WN(f, "area_sqft", 0.0) > 0).ToList();
            // Rooms that need action but have a null id are counted in the status totals but left
            // out of flagged_room_ids.
            var flagged = findings.Where(f => WTruthy(f["needs_action"]) && f["room_id"] != null).Select(f => f["room_id"]).ToList();

            // Departments are sorted with ordinal comparison. Rooms without a department are
            // grouped under "Unassigned", the default supplied by EvaluateRoomFinishAndGeometry.
            var depts = findings
                .GroupBy(f => WS(f, "department", ""))
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => (Dictionary<string, object>)PFDict(
                    "department", g.Key,
                    "room_count", g.Count(),
                    "total_area_sqft", WR(g.Sum(f => WN(f, "area_sqft", 0.0)), 2),
                    "avg_completeness_pct", WR(g.Average(f => WN(f, "finish_completeness_pct", 0.0)), 1)))
                .ToList();

            return PFDict(
                "finish_readiness_score", readinessScore,
                "readiness_grade", ComputeReadinessGrade(readinessScore),
                "total_rooms", findings.Count,
                "placed_room_count", Math.Max(0, findings.Count - unplaced),
                "unplaced_or_unenclosed_count", unplaced,
                "incomplete_finish_count", incomplete,
                "sliver_room_count", micro,
                "height_anomaly_count", anomaly,
                "fully_specified_count", ready,
                "average_finish_completeness_pct", placed.Count > 0 ? WR(placed.Average(f => WN(f, "finish_completeness_pct", 0.0)), 1) : (findings.Count == 0 ? 100.0 : 0.0),
                "department_breakdown", depts,
                "flagged_room_ids", flagged,
                "flagged_count", flagged.Count,
                "findings", findings
            );
        }
    }
}
