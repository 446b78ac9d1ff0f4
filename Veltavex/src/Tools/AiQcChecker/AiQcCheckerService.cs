/*
 * Runs the Revit side of a quality-control workflow: it gathers model evidence, evaluates
 * deterministic rules, previews and applies remediation, captures drawings and annotation context
 * for an AI prompt, and edits a local MCP server config. Remediation takes two phases. A preview
 * turns the native DocumentRemediationService review into a RemediationPlan and keeps the review
 * in a weak table, keyed by that plan object and stored with a fingerprint. Execution goes ahead
 * only when the same plan comes back unchanged, and the entry is then removed. Rule checks flow
 * from RunDeterministicDocumentQc through RunSourceDocumentQc, which builds an evidence dictionary
 * per enabled discipline, evaluates it with OfflineQcSourceRules, appends door/wall and MEP issues
 * and filters the result; SourceQcResult then turns the dictionaries into typed records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Tools.EnterpriseBimAuditor;
using Veltavex.Tools.ModelHealthAuditor;
using Veltavex.Tools.UnderlayViewPrep;

namespace Veltavex.Tools.AiQcChecker
{
    /// <summary>
    /// Deterministic Revit workflow coordinator for the AI QC Checker.
    /// </summary>
    public static partial class AiQcCheckerService
    {
        /// <summary>
        /// Upper bound on annotation entries kept by BuildQcContext. Elements met after the cap is
        /// reached are still counted in the total and added to the truncated count, but their text
        /// and boxes are not kept.
        /// </summary>
        public const int MaxAnnotations = 5000;
        /// <summary>
        /// BuildQcContext keeps only the first 8192 characters of each annotation's text, so one
        /// long text note cannot take over the prompt; CollectViewAnnotationItems does not apply
        /// this limit.
        /// </summary>
        public const int MaxTextLength = 8192;
        /// <summary>
        /// Byte budget handed to QcRulesCore.TrimAnnotationItemsToByteBudget; whatever the trim
        /// reports as omitted is cut from the end of the collected lists and added to the truncated
        /// count.
        /// </summary>
        public const int MaxAnnotationJsonBytes = 1000000;
        /// <summary>
        /// Holds the native review together with a fingerprint of the plan as it stood when
        /// registered, so ExecuteDocumentRemediation can tell whether the caller changed the plan's
        /// actions after the preview.
        /// </summary>
        private sealed class NativeRemediationReview
        {
            public ReviewedDocumentRemediation Review { get; }
            public string Fingerprint { get; }
            /// <summary>
            /// The fingerprint is taken here, at registration, which is why BuildPlanFromReview
            /// fills every action before creating this object.
            /// </summary>
            public NativeRemediationReview(ReviewedDocumentRemediation review, RemediationPlan plan)
            { Review = review; Fingerprint = PlanFingerprint(plan); }
        }

        /// <summary>
        /// Keyed by plan object identity, not by content, so a copied or rebuilt plan with equal
        /// actions finds no entry. Weak keys let an entry disappear together with a plan nobody
        /// holds any more, so abandoned previews do not keep their native reviews alive.
        /// </summary>
        private static readonly ConditionalWeakTable<RemediationPlan, NativeRemediationReview> NativeReviews = new ConditionalWeakTable<RemediationPlan, NativeRemediationReview>();

        /// <summary>
        /// Serializes, in order, each action's id, target ids, candidate count and (element id,
        /// proposed mark) pairs. Title, RiskLevel, Description and Options are left out, so editing
        /// those does not invalidate a reviewed plan, while reordering actions, removing a target
        /// id or changing a proposed mark does.
        /// </summary>
        private static string PlanFingerprint(RemediationPlan plan)
        {
            return Json.Serialize(plan.Actions.Select(a => new Dictionary<string, object> { { "action", a.ActionId }, { "ids", a.TargetIds }, { "count", a.CandidateCount }, { "assignments", a.Assignments.Select(m => new object[] { m.ElementId, m.ProposedMark }).ToList() } }).ToList());
        }

        private static string AiAction(string source)
        {
            // Renames two action names from the native review to the names used on the AI side,
            // e.g. "stagger_cramped_dimensions" becomes "stagger_crowded_dimensions"; any other
            // value, null included, passes through unchanged.
            return source == "clear_plan_underlays" ? "clear_active_underlays" : source == "stagger_cramped_dimensions" ? "stagger_crowded_dimensions" : source;
        }

        /// <summary>
        /// Whole-document preview. The returned plan is the key that ExecuteDocumentRemediation
        /// later requires, so callers must pass this same instance back rather than a copy.
        /// </summary>
        public static RemediationPlan PlanDocumentRemediation(Document doc, View activeView = null, RemediationOptions options = null)
        {
            if (doc == null) throw new ArgumentException("An active project is required.");
            RemediationOptions opts = options ?? new RemediationOptions();
            // With no view given the document's active view is used, and default options apply
            // when options is null.
            var review = DocumentRemediationService.Prepare(doc, activeView ?? doc.ActiveView, BuildPrepOptions(opts));
            return BuildPlanFromReview(review, opts);
        }

        /// <summary>
        /// Same preview as PlanDocumentRemediation, but the review is narrowed to the chosen ids
        /// with DocumentRemediationService.SelectTargets before the plan is built, so both the
        /// fingerprint and the stored native review cover only that selection.
        /// </summary>
        public static RemediationPlan PlanDocumentRemediationForSelection(Document doc, View activeView, IEnumerable<long> selectedElementIds, RemediationOptions options = null)
        {
            if (doc == null) throw new ArgumentException("An active project is required.");
            // Non-positive ids and repeats are dropped before the emptiness check, so a selection
            // of only 0 and -1 counts as empty and throws InvalidOperationException.
            var ids = (selectedElementIds ?? Enumerable.Empty<long>()).Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0)
            {
                throw new InvalidOperationException("Onarım planı için tablodan en az bir hedef eleman seçilmelidir.");
            }
            RemediationOptions opts = options ?? new RemediationOptions();
            var review = DocumentRemediationService.Prepare(doc, activeView ?? doc.ActiveView, BuildPrepOptions(opts));
            var selected = DocumentRemediationService.SelectTargets(review, ids);
            return BuildPlanFromReview(selected, opts);
        }
        /// <summary>
        /// Maps the typed options onto the string-keyed dictionary that
        /// DocumentRemediationService.Prepare takes, one entry per option, with the mark prefix and
        /// pad width passed alongside the four enable flags.
        /// </summary>
        private static Dictionary<string, object> BuildPrepOptions(RemediationOptions opts)
        {
            return new Dictionary<string, object> {
                    { "enable_delete_unplaced_rooms", opts.FixUnplacedRooms },
                    { "enable_clear_underlays", opts.FixActiveUnderlays },
                    { "enable_stagger_dimensions", opts.FixCrowdedDimensions },
                    { "enable_populate_marks", opts.FixMissingMarks },
                    { "mark_prefix", opts.MarkPrefix },
                    { "mark_digits", opts.MarkPadWidth }
                };
        }
        /// <summary>
        /// Turns the native review's "steps" rows into typed action items and then registers the
        /// plan against the review. Every action gets the review-wide dry_run_summary as its
        /// Description, so all actions carry the same text.
        /// </summary>
        private static RemediationPlan BuildPlanFromReview(ReviewedDocumentRemediation review, RemediationOptions opts)
        {
            var raw = review.Plan;
            RemediationPlan plan = new RemediationPlan { Options = opts };
            // Only steps flagged enabled with a positive target_count become actions. A review in
            // which every step is disabled or empty yields a plan with no actions and
            // HasRemediableItems false.
            foreach (var step in ModelHealthSession.Rows(raw["steps"]).Where(s => PyText.Truthy(s["enabled"]) && Convert.ToInt32(s["target_count"]) > 0))
            {
                var item = new RemediationActionItem { ActionId = AiAction(ModelHealthSession.Text(step, "action_type")), Title = ModelHealthSession.Text(step, "title"), RiskLevel = ModelHealthSession.Text(step, "risk_level"), TargetIds = ModelHealthSession.IdsFrom(step["target_ids"]), CandidateCount = Convert.ToInt32(step["target_count"]), Description = ModelHealthSession.Text(raw, "dry_run_summary") };
                // Each mark_assignments row becomes a proposal of element id and proposed mark.
                // These pairs are part of the fingerprint, so later edits to them block execution.
                foreach (var assignment in ModelHealthSession.Rows(ModelHealthSession.Get(step, "mark_assignments"))) item.Assignments.Add(new MarkAssignmentProposal { ElementId = Ids.Value(assignment["element_id"]), ProposedMark = ModelHealthSession.Text(assignment, "proposed_mark") });
                plan.Actions.Add(item);
            }
            plan.TotalActionGroups = plan.Actions.Count;
            // Example: two actions with candidate counts 3 and 5 give TotalActionGroups 2 and
            // TotalCandidateElements 8.
            plan.TotalCandidateElements = plan.Actions.Sum(a => a.CandidateCount);
            plan.HasRemediableItems = plan.TotalCandidateElements > 0;
            // Registration comes last so the fingerprint covers the fully built action list.
            // Anything added to plan.Actions after this point makes the plan fail the check in
            // ExecuteDocumentRemediation.
            NativeReviews.Add(plan, new NativeRemediationReview(review, plan));
            return plan;
        }

        /// <summary>
        /// Applies a previewed plan. When plan is null, a fresh preview is built and executed at
        /// once with no separate review step. progress receives (done, total, message) at 10, 45,
        /// 85 and 100 out of 100.
        /// </summary>
        public static DocumentRemediationResult ExecuteDocumentRemediation(Document doc, View activeView = null, RemediationOptions options = null, RemediationPlan plan = null, Action<int, int, string> progress = null)
        {
            if (doc == null) throw new ArgumentException("An active project is required.");
            if (progress != null) progress(10, 100, "Düzeltme planı doğrulanıyor...");
            RemediationPlan executionPlan = plan ?? PlanDocumentRemediation(doc, activeView, options);
            // Refuses a plan that never came from BuildPlanFromReview, one already executed and
            // removed from the table, or one whose actions changed since the preview. In each case
            // the model is not touched.
            NativeRemediationReview reviewed; if (!NativeReviews.TryGetValue(executionPlan, out reviewed) || reviewed.Fingerprint != PlanFingerprint(executionPlan)) throw new InvalidOperationException("The remediation review is missing or changed. Generate a fresh preview.");
            if (progress != null) progress(45, 100, "Model düzeltmeleri uygulanıyor...");
            // What runs is the stored native review, not the plan's action items; the plan only
            // serves as the gate checked above.
            var native = DocumentRemediationService.Execute(doc, reviewed.Review, true);
            RemediationExecutionResults results = new RemediationExecutionResults();
            if (progress != null) progress(85, 100, "Uygulama sonuçları derleniyor...");
            // Only enabled rows are reported. Results are keyed by the renamed action, so if two
            // rows map to the same name the later one overwrites the earlier.
            foreach (var row in ModelHealthSession.Rows(native["rows"]).Where(r => PyText.Truthy(r["enabled"])))
            {
                string action = AiAction(ModelHealthSession.Text(row, "action_type"));
                var modified = ModelHealthSession.IdsFrom(row["modified_ids"]); int skipped = Convert.ToInt32(row["skipped_count"]);
                // Skipped holds one entry per skipped element, each made of the row's notes plus a
                // suffix: skipped_count 2 with notes "locked" gives two entries "locked —
                // skipped". Reasons for each element are not kept.
                results.ByAction[action] = new RemediationActionExecutionResult { FixedCount = Convert.ToInt32(row["applied_count"]), FixedIds = modified, Skipped = Enumerable.Range(0, skipped).Select(_ => ModelHealthSession.Text(row, "notes") + " — skipped").ToList() };
            }
            // Dropping the entry makes each reviewed plan single-use, so a second call with the
            // same plan fails the check above. If Execute throws, this line is not reached and the
            // entry stays registered.
            NativeReviews.Remove(executionPlan);
            if (progress != null) progress(100, 100, "Düzeltme tamamlandı.");
            // The summary comes from QcRulesCore.SummarizeRemediationOutcome, using the plan and
            // the per-action results gathered above.
            return new DocumentRemediationResult { Plan = executionPlan, ExecutionResults = results, Summary = QcRulesCore.SummarizeRemediationOutcome(executionPlan, results) };
        }

        /// <summary>
        /// Runs the deterministic rules for the document and returns typed results. categoryFilters
        /// choose disciplines, while options switch off individual rule codes after evaluation.
        /// With a null document only empty evidence is evaluated.
        /// </summary>
        public static OfflineQcEvaluationResult RunDeterministicDocumentQc(Document doc, View activeView = null, OfflineQcRuleOptions options = null, Action<int, int, string> progress = null, Func<bool> isCancelled = null, IDictionary<string, bool> categoryFilters = null)
        {
            // Copied into a case-insensitive dictionary so the caller's dictionary is not modified
            // when qc_sheets is forced off below.
            var filters = categoryFilters != null ? new Dictionary<string, bool>(categoryFilters, StringComparer.OrdinalIgnoreCase) : null;
            // Turning off viewport drift forces qc_sheets to false, so RunSourceDocumentQc skips
            // the sheet and viewport audit entirely instead of only hiding its findings. When no
            // filters were passed, the four discipline filters are first set on, so forcing this
            // one key does not switch them off.
            if (options != null && !options.CheckViewportDrift)
            {
                if (filters == null)
                {
                    filters = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase) {
                        { "qc_arch", true }, { "qc_struct", true }, { "qc_mep", true }, { "qc_naming", true }
                    };
                }
                filters["qc_sheets"] = false;
            }
            // With no document, the rule engine sees an empty evidence dictionary, and only what
            // it reports for absent evidence comes back, after the discipline filters.
            var source = doc == null ? OfflineQcSourceRules.Filter(OfflineQcSourceRules.Evaluate(new Dictionary<string, object>()), filters) : RunSourceDocumentQc(doc, activeView, filters, progress, isCancelled);
            if (options != null)
            {
                // Maps each rule code to its option switch. One switch covers both door codes and
                // another covers all four MEP codes, while issues whose code is not listed here
                // are always kept.
                var enabled = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
                {
                    ["QC-DUP-MARK"] = options.CheckDuplicateMarks,
                    ["QC-ROOM-UNPLACED"] = options.CheckUnplacedRooms,
                    ["QC-ROOM-FINISH-INCOMPLETE"] = options.CheckIncompleteFinishes,
                    ["QC-VIEW-UNDERLAY"] = options.CheckActiveUnderlays,
                    ["QC-SHEET-VP-DRIFT"] = options.CheckViewportDrift,
                    ["QC-WALL-COORDINATION"] = options.CheckWallCoordination,
                    ["QC-NAMING-COMPLIANCE"] = options.CheckNamingCompliance,
                    ["QC-ANNOTATION-COLLISION"] = options.CheckAnnotationCollisions,
                    ["QC-DOOR-FIRE-MISMATCH"] = options.CheckDoorFireAcoustic,
                    ["QC-DOOR-ACOUSTIC-GAP"] = options.CheckDoorFireAcoustic,
                    ["QC-MEP-ORPHANED"] = options.CheckMepConnectivity,
                    ["QC-MEP-OPEN-CONN"] = options.CheckMepConnectivity,
                    ["QC-MEP-UNASSIGNED-SYS"] = options.CheckMepConnectivity,
                    ["QC-MEP-CLASS-MISMATCH"] = options.CheckMepConnectivity
                };
                var issues = (List<Dictionary<string, object>>)source["issues"];
                // An issue without rule_code is matched as the empty string, which is not in the
                // map, so it is kept. Example: with CheckUnplacedRooms false, every
                // "QC-ROOM-UNPLACED" issue is removed.
                source["issues"] = issues.Where(i => { string code = i.TryGetValue("rule_code", out object v) ? (Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty) : string.Empty; return !enabled.TryGetValue(code, out bool on) || on; }).ToList();
                // The reduced dictionary goes through Filter once more with null filters, since
                // discipline filtering was already done when the source was produced.
                source = OfflineQcSourceRules.Filter(source, null);
            }
            // The scope name falls back from the given view to the document's active view, and
            // then to "Active Document" when neither is available.
            return SourceQcResult(source, activeView?.Name ?? doc?.ActiveView?.Name ?? "Active Document");
        }

        /// <summary>Placed elements with a non-empty Mark, for the duplicate-mark rule.</summary>
        internal static List<DuplicateMarkRecord> CollectElementsWithMarks(Document doc, Func<bool> isCancelled = null)
        {
            // Walks every non-type element in the document and checks for cancellation before each
            // one. Elements without a category, or with a blank or whitespace-only Mark, are left
            // out, and stored marks are trimmed.
            var records = new List<DuplicateMarkRecord>();
            foreach (var el in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements())
            {
                if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                string mark = (el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty).Trim();
                if (mark.Length > 0 && el.Category != null) records.Add(new DuplicateMarkRecord { ElementId = Ids.Val(el.Id, -1), Category = el.Category.Name, Mark = mark, Name = el.Name ?? string.Empty });
            }
            return records;
        }

        /// <summary>
        /// Scan door instances hosted in walls, returning fire-rating strings and STC values
        /// per door/wall pair so the shared rule can evaluate mismatches across disciplines.
        /// </summary>
        internal static List<DoorWallFireRecord> CollectDoorWallFireRecords(Document doc, Func<bool> isCancelled = null)
        {
            // Builds door/host-wall pairs for the shared mismatch rule. A door that throws while
            // being read is skipped on its own. Any other failure ends the scan and returns the
            // pairs gathered so far, while cancellation is rethrown.
            var records = new List<DoorWallFireRecord>();
            try
            {
                using (var col = new FilteredElementCollector(doc))
                {
                    // Take(800) means only the first 800 doors in collector order are checked;
                    // later doors produce no records and therefore no findings.
                    var doors = col.OfCategory(BuiltInCategory.OST_Doors)
                                   .WhereElementIsNotElementType()
                                   .OfClass(typeof(FamilyInstance))
                                   .Cast<FamilyInstance>()
                                   .Take(800); // safety cap for performance
                    // checkRun & 63 is zero when checkRun is 0, 64, 128 and so on, so cancellation
                    // is polled on the 1st, 65th and 129th door rather than on every door.
                    int checkRun = 0;
                    foreach (var door in doors)
                    {
                        if ((checkRun++ & 63) == 0 && isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                        try
                        {
                            // Doors that are unhosted, or hosted by anything other than a Wall,
                            // are skipped.
                            var hostWall = door.Host as Wall;
                            if (hostWall == null) continue;
                            long doorId = Ids.Val(door.Id, -1);
                            long wallId = Ids.Val(hostWall.Id, -1);
                            if (doorId <= 0 || wallId <= 0) continue;

                            string doorMark = GetParamString(door, BuiltInParameter.ALL_MODEL_MARK);
                            string doorFire = GetFireRatingString(doc, door);
                            string wallFire = GetFireRatingString(doc, hostWall);
                            int doorStc = GetStcRatingInt(doc, door);
                            int wallStc = GetStcRatingInt(doc, hostWall);

                            // A pair is kept only when the wall has a non-blank fire rating or a
                            // positive STC. Door values may be blank or 0 and are still recorded,
                            // so a door with no rating set against a rated wall still reaches the
                            // rule.
                            if (string.IsNullOrWhiteSpace(wallFire) && wallStc <= 0) continue;

                            // A blank door mark is replaced by the id, e.g. door id 4521 is
                            // labelled "Door #4521".
                            records.Add(new DoorWallFireRecord
                            {
                                DoorId = doorId,
                                HostWallId = wallId,
                                DoorMark = string.IsNullOrWhiteSpace(doorMark) ? ("Door #" + doorId) : doorMark,
                                DoorFireRating = doorFire,
                                WallFireRating = wallFire,
                                DoorStc = doorStc,
                                WallStc = wallStc
                            });
                        }
                        catch { /* skip unreadable door */ }
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { /* return what we have on unexpected errors */ }
            return records;
        }

        /// <summary>
        /// Returns the first positive value found, trying the names in list order on the element
        /// itself and only then on its type; 0 means no usable value was found. A lookup that
        /// throws for one name moves on to the next.
        /// </summary>
        private static int GetStcRatingInt(Document doc, Element el)
        {
            string[] names = { "STC", "Acoustic Rating", "Sound Transmission Class", "Ses Yalıtım", "Akustik" };
            int TryRead(Element target)
            {
                foreach (var pName in names)
                {
                    try
                    {
                        var p = target.LookupParameter(pName);
                        if (p == null || !p.HasValue) continue;
                        // A positive integer is returned directly, while a zero or negative
                        // integer falls through to the text route below.
                        if (p.StorageType == StorageType.Integer)
                        {
                            int i = p.AsInteger();
                            if (i > 0) return i;
                        }
                        string raw = (p.AsString() ?? p.AsValueString() ?? string.Empty).Trim();
                        // Text values go through QcRulesCore.ParseRatingMinutes and count only
                        // when the result is positive.
                        int parsed = QcRulesCore.ParseRatingMinutes(raw);
                        if (parsed > 0) return parsed;
                    }
                    catch { }
                }
                return 0;
            }
            // An instance value wins over the type value, so the type is read only when the
            // instance has none.
            int inst = TryRead(el);
            if (inst > 0) return inst;
            try
            {
                ElementId typeId = el.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    Element typEl = doc.GetElement(typeId);
                    if (typEl != null) return TryRead(typEl);
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Search order is built-in FIRE_RATING on the element, then the named parameters on the
        /// element, then the same two steps on its type. The first non-blank trimmed text wins, and
        /// an empty string means no rating was found or reading failed.
        /// </summary>
        private static string GetFireRatingString(Document doc, Element el)
        {
            string bip = GetParamString(el, BuiltInParameter.FIRE_RATING);
            if (!string.IsNullOrWhiteSpace(bip)) return bip;
            try
            {
                // The English name is tried before the Turkish one, and the second is looked up
                // only when the first parameter does not exist on the element.
                var p = el.LookupParameter("Fire Rating") ?? el.LookupParameter("Yangın Dayanımı");
                if (p != null) { string v = (p.AsString() ?? p.AsValueString() ?? string.Empty).Trim(); if (!string.IsNullOrEmpty(v)) return v; }
                ElementId typeId = el.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    Element typEl = doc.GetElement(typeId);
                    if (typEl != null)
                    {
                        string t = GetParamString(typEl, BuiltInParameter.FIRE_RATING);
                        if (!string.IsNullOrWhiteSpace(t)) return t;
                        var p2 = typEl.LookupParameter("Fire Rating") ?? typEl.LookupParameter("Yangın Dayanımı");
                        if (p2 != null) { string v = (p2.AsString() ?? p2.AsValueString() ?? string.Empty).Trim(); if (!string.IsNullOrEmpty(v)) return v; }
                    }
                }
            }
            catch { }
            return string.Empty;
        }
        /// <summary>
        /// Trimmed text of a built-in parameter, read with AsString and then the display value. A
        /// missing parameter or any exception yields an empty string.
        /// </summary>
        private static string GetParamString(Element el, BuiltInParameter bip)
        {
            try { var p = el.get_Parameter(bip); if (p == null) return string.Empty; return (p.AsString() ?? p.AsValueString() ?? string.Empty).Trim(); } catch { return string.Empty; }
        }

        /// <summary>
        /// Build a report summary from a deterministic QC evaluation result.
        /// </summary>
        public static ReportSummary FormatOfflineQcOutputReport(Document doc, OfflineQcEvaluationResult qcResult)
        {
            // Builds one report item per issue; a null result or a null issue list gives an empty
            // list to summarize.
            var src = qcResult ?? new OfflineQcEvaluationResult();
            var items = new List<ReportItem>();
            foreach (var issue in (src.Issues ?? Enumerable.Empty<QcIssueRecord>()))
            {
                var ids = (issue.AffectedIds ?? new List<long>()).Where(i => i > 0).Select(i => i).ToList();
                // The item's id is the issue's own positive ElementId, otherwise the first
                // positive affected id. Example: ElementId null with AffectedIds [0, 77, 90] gives
                // 77.
                long? itemId = issue.ElementId.HasValue && issue.ElementId.Value > 0 ? issue.ElementId.Value : (long?)null;
                if (!itemId.HasValue && ids.Count > 0) itemId = ids[0];
                string label = "[" + issue.Severity + "] " + issue.RuleId;
                // The element name is appended only when a document is given and the id still
                // resolves; a failed lookup keeps the bare "[severity] rule" label.
                if (doc != null && itemId.HasValue)
                {
                    try
                    {
                        Element e = doc.GetElement(Ids.Create(itemId.Value));
                        if (e != null) label = label + " — " + e.Name;
                    }
                    catch { }
                }
                // Blank category and severity become "General" and "Medium", so every item has a
                // group and a status.
                items.Add(new ReportItem { Id = itemId, Ids = ids, Label = label, Category = string.IsNullOrWhiteSpace(issue.Category) ? "General" : issue.Category, Status = string.IsNullOrWhiteSpace(issue.Severity) ? "Medium" : issue.Severity, Detail = issue.Description ?? string.Empty });
            }
            return OutputReport.SummarizeReportItems(items);
        }

        /// <summary>
        /// Applies two fixes inside a single transaction group: clearing plan underlays through the
        /// native remediation service and stamping comments through EnterpriseMiscRemediation.
        /// selectedElementIds narrows both steps, and null means all reviewed targets.
        /// </summary>
        public static DeterministicRemediationStampResult RemediateDeterministicDocumentQc(Document doc, View activeView = null, bool clearUnderlays = true, bool stampComments = true, Action<int, int, string> progress = null, IEnumerable<long> selectedElementIds = null)
        {
            // A null document returns an empty result instead of throwing, unlike the other
            // remediation entry points.
            if (doc == null) return new DeterministicRemediationStampResult();
            // The view the QC preview was built for must still be the active view, otherwise
            // nothing is changed.
            if (activeView != null && activeView.Id != doc.ActiveView.Id)
                throw new InvalidOperationException("The reviewed QC view is no longer active. Refresh the QC preview.");
            return Transactions.ExecuteInTransactionGroup(doc, "Veltavex: Checked Deterministic QC Remediation", () =>
            {
                var result = new DeterministicRemediationStampResult();
                if (progress != null) progress(10, 100, "Deterministik düzeltme hazırlanıyor...");
                if (clearUnderlays)
                {
                    if (progress != null) progress(25, 100, "Plan görünümlerindeki underlay ayarları temizleniyor...");
                    // Only the underlay family is enabled here, so the review prepared for this
                    // step covers no rooms, dimensions or marks.
                    var review = DocumentRemediationService.Prepare(doc, activeView ?? doc.ActiveView, new Dictionary<string, object> {
                        { "enable_delete_unplaced_rooms", false }, { "enable_clear_underlays", true }, { "enable_stagger_dimensions", false }, { "enable_populate_marks", false }
                    });
                    if (selectedElementIds != null)
                    {
                        var selected = selectedElementIds.Where(id => id > 0).Distinct().ToList();
                        review = DocumentRemediationService.SelectTargets(review, selected);
                    }
                    var cr = DocumentRemediationService.Execute(doc, review, false);
                    result.ClearedUnderlays = Convert.ToInt32(cr["total_applied"], CultureInfo.InvariantCulture);
                }
                if (stampComments)
                {
                    if (progress != null) progress(65, 100, "Denetim açıklamaları modellere işleniyor...");
                    var review = EnterpriseMiscRemediation.Prepare(doc, "offline_qc_rules");
                    if (selectedElementIds != null)
                    {
                        // Only ids present in the stamp review's States are used. If none of the
                        // selected ids qualify, the stamp step is skipped and StampedElements
                        // stays 0, whereas a null selection stamps every reviewed element.
                        var validSelected = selectedElementIds.Where(id => id > 0 && review.States.ContainsKey(id)).Distinct().ToList();
                        if (validSelected.Count > 0)
                        {
                            var er = EnterpriseMiscRemediation.Execute(doc, review, validSelected);
                            result.StampedElements = Convert.ToInt32(er["remediated_count"], CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                        var er = EnterpriseMiscRemediation.Execute(doc, review, null);
                        result.StampedElements = Convert.ToInt32(er["remediated_count"], CultureInfo.InvariantCulture);
                    }
                }
                if (progress != null) progress(100, 100, "Deterministik düzeltme tamamlandı.");
                return result;
            });
        }

        /// <summary>
        /// Renders the QC result and optional AI findings to HTML, writes the file to the temp
        /// folder and optionally opens it. doc, uidoc and the window arguments are plain objects
        /// passed through to the launcher.
        /// </summary>
        public static string RenderOfflineQcHtmlReport(OfflineQcEvaluationResult qcResult, bool openBrowser = true, IEnumerable<QcIssueRecord> aiFindings = null, object doc = null, object uidoc = null, object customHandler = null, object classicWin = null, string scriptPath = null)
        {
            OfflineQcEvaluationResult src = qcResult ?? new OfflineQcEvaluationResult();
            // Collect annotation evidence from the active view
            IList<AnnotationEvidenceItem> annItems = null;
            // Annotation evidence is gathered only when doc is a Revit Document with an active
            // view, and is capped at 250 items. Any failure leaves it null, and the report is
            // still produced.
            if (doc is Document docObj)
            {
                try
                {
                    View activeView = docObj.ActiveView;
                    if (activeView != null)
                        annItems = CollectViewAnnotationItems(docObj, activeView, 250, null);
                }
                catch { /* best-effort annotation collection */ }
            }
            // The report is rendered with the "tr" language code, and whether classicWin was given
            // is passed as a flag.
            string html = QcRulesCore.RenderOfflineQcHtmlReportString(src, aiFindings, classicWin != null, annItems, "tr");
            // The file name in the temp folder is fixed, so each call overwrites the previous
            // report. The path is returned whether or not a browser is opened.
            string reportPath = Path.Combine(Path.GetTempPath(), "Veltavex_Hybrid_QC_Report.html");
            UserConfig.AtomicWrite(reportPath, html);
            if (openBrowser)
            {
                string viewName = string.IsNullOrWhiteSpace(src.ScopeViewName) ? "Active Document" : src.ScopeViewName;
                ReportLauncher.OpenSavedHtmlReport(html, "Veltavex — Hibrit Kalite Kontrol Raporu (" + viewName + ")", reportPath, doc, uidoc, customHandler, classicWin, scriptPath, true);
            }
            return reportPath;
        }

        /// <summary>
        /// Deletes unplaced rooms through DocumentRemediationService. With no ids given, the
        /// targets are rooms that have no location and an area of zero or less; ids that are given
        /// are only de-duplicated.
        /// </summary>
        public static RemediationActionExecutionResult DeleteUnplacedRooms(Document doc, IEnumerable<long> roomIds = null)
        {
            if (doc == null) throw new ArgumentException("An active document is required.");
            List<long> targetIds;
            if (roomIds == null)
            {
                using (FilteredElementCollector rc = new FilteredElementCollector(doc))
                    targetIds = (from room in rc.OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Autodesk.Revit.DB.Architecture.Room>()
                                 where room.Location == null && room.Area <= 0.0
                                 select Ids.Value(room.Id)).ToList();
            }
            else targetIds = roomIds.Distinct().ToList();
            var raw = DocumentRemediationService.DeleteUnplacedRooms(doc, targetIds);
            // The native result lists ids as strings. Deleted ids are converted back to numbers,
            // while skipped ids stay as text.
            return new RemediationActionExecutionResult { FixedCount = (int)raw["deleted_count"], FixedIds = ((IEnumerable<string>)raw["deleted_room_ids"]).Select(id => Ids.Value(id)).ToList(), Skipped = ((IEnumerable<string>)raw["skipped_room_ids"]).ToList() };
        }

        /// <summary>
        /// Scans doors, windows and mechanical and electrical equipment for writable empty Marks.
        /// maxCount limits candidates only; existing marks are still collected from every element,
        /// so the list of existing values covers all scanned categories.
        /// </summary>
        public static (List<MissingMarkCandidate> Candidates, List<string> ExistingMarkValues) CollectMissingMarkElements(Document doc, int maxCount = 500)
        {
            var candidates = new List<MissingMarkCandidate>();
            var existingMarks = new List<string>();
            if (doc == null) return (candidates, existingMarks);
            var cats = new[] { Tuple.Create(BuiltInCategory.OST_Doors, "Doors"), Tuple.Create(BuiltInCategory.OST_Windows, "Windows"), Tuple.Create(BuiltInCategory.OST_MechanicalEquipment, "Mechanical Equipment"), Tuple.Create(BuiltInCategory.OST_ElectricalEquipment, "Electrical Equipment") };
            foreach (var catDef in cats)
            {
                IList<Element> collected;
                // A category whose collection throws is skipped, and the others are still scanned.
                try { collected = new FilteredElementCollector(doc).OfCategory(catDef.Item1).WhereElementIsNotElementType().ToElements(); }
                catch { continue; }
                foreach (var el in collected)
                {
                    try
                    {
                        Parameter p = el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                        // Elements whose Mark parameter is missing or read-only are neither
                        // candidates nor counted as existing marks.
                        if (p == null || p.IsReadOnly) continue;
                        string mv = (p.AsString() ?? p.AsValueString() ?? string.Empty).Trim();
                        long eid = Ids.Val(el.Id, -1);
                        if (eid <= 0) continue;
                        // Existing marks are collected with repeats, one entry per element.
                        if (!string.IsNullOrEmpty(mv)) { existingMarks.Add(mv); continue; }
                        if (candidates.Count >= maxCount) continue;
                        candidates.Add(new MissingMarkCandidate { ElementId = eid, Category = catDef.Item2, CurrentMark = string.Empty, Name = el.Name ?? catDef.Item2 });
                    }
                    catch { }
                }
            }
            return (candidates, existingMarks);
        }

        /// <summary>
        /// Passes the proposals to the native service as element_id/proposed_mark dictionaries and
        /// maps its string id lists back; a null list sends no proposals.
        /// </summary>
        public static RemediationActionExecutionResult PopulateMissingElementMarks(Document doc, IEnumerable<MarkAssignmentProposal> assignments)
        {
            if (doc == null) throw new ArgumentException("An active document is required.");
            var proposals = (assignments ?? Enumerable.Empty<MarkAssignmentProposal>()).Select(a => new Dictionary<string, object> { { "element_id", a.ElementId }, { "proposed_mark", a.ProposedMark } }).ToList();
            var raw = DocumentRemediationService.PopulateMissingElementMarks(doc, proposals);
            return new RemediationActionExecutionResult { FixedCount = (int)raw["updated_count"], FixedIds = ((IEnumerable<string>)raw["updated_ids"]).Select(i => Ids.Value(i)).ToList(), Skipped = ((IEnumerable<string>)raw["skipped_ids"]).ToList() };
        }

        /// <summary>
        /// Identifies a document by its file path, or by its title when it has no saved path.
        /// Returns an empty string for a null document or when reading fails.
        /// </summary>
        public static string DocKey(Document doc)
        {
            if (doc == null) return string.Empty;
            try { return !string.IsNullOrEmpty(doc.PathName) ? doc.PathName : ((doc.Title) ?? string.Empty); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Guard to call after an AI request returns and before touching the model. Both objects
        /// must still be valid, the view id must equal expectedViewId, and DocKey must match
        /// expectedDocKey exactly (ordinal) when one is given; a null or empty expectedDocKey skips
        /// the document comparison.
        /// </summary>
        public static void AssertCurrent(Document doc, View view, long expectedViewId, string expectedDocKey = null)
        {
            if (doc == null || view == null) throw new InvalidOperationException("No active Revit document or view.");
            bool docValid; try { docValid = doc.IsValidObject; } catch { docValid = false; }
            bool viewValid; try { viewValid = view.IsValidObject; } catch { viewValid = false; }
            if (!docValid || !viewValid) throw new InvalidOperationException("The Revit document or view is no longer valid.");
            if (Ids.Val(view.Id, -1) != expectedViewId) throw new InvalidOperationException("The active view changed while the AI request was running.");
            if (!string.IsNullOrEmpty(expectedDocKey) && !string.Equals(DocKey(doc), expectedDocKey, System.StringComparison.Ordinal)) throw new InvalidOperationException("The active document changed while the AI request was running.");
        }

        /// <summary>
        /// Collects text notes, tags and dimensions in the view, inside the crop box when cropping
        /// is active, and turns them into prompt evidence. ids and Annotations line up index for
        /// index with the JSON items.
        /// </summary>
        public static QcExportContext BuildQcContext(Document doc, View view, string rules, IEnumerable<string> activeCategories = null, Func<bool> isCancelled = null)
        {
            if (doc == null || view == null) throw new ArgumentNullException("doc");
            List<Dictionary<string, object>> annItems = new List<Dictionary<string, object>>();
            List<AnnotationEvidenceItem> annEvidence = new List<AnnotationEvidenceItem>();
            List<long> ids = new List<long>();
            int total = 0, truncated = 0;
            BoundingBoxXYZ cropBox = null;
            // Without an active crop box, every annotation in the view is considered.
            try { if (view.CropBoxActive) cropBox = view.CropBox; } catch { cropBox = null; }
            Type[] classes = new Type[] { typeof(TextNote), typeof(IndependentTag), typeof(Dimension) };
            foreach (var cls in classes)
            {
                IList<Element> elements;
                // View-scoped collector; a class that fails to collect is skipped.
                try { elements = new FilteredElementCollector(doc, view.Id).OfClass(cls).WhereElementIsNotElementType().ToElements(); }
                catch { continue; }
                foreach (var elem in elements)
                {
                    if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                    BoundingBoxXYZ bb = null;
                    try { bb = elem.get_BoundingBox(view); } catch { bb = null; }
                    if (bb == null) continue;
                    // The overlap test works in the crop box's own frame, and elements lying
                    // entirely outside are dropped before they are counted.
                    if (cropBox != null && !BBoxIntersectsCrop(bb, cropBox)) continue;
                    double[] box = ProjectViewBox(view, bb);
                    if (box == null) continue;
                    // total counts every annotation with a usable box, including ones later
                    // dropped by the cap or the byte budget. Example: 5200 qualifying annotations
                    // give 5000 kept, total 5200 and truncated 200, before any byte trimming.
                    total++;
                    if (annItems.Count >= MaxAnnotations) { truncated++; continue; }
                    long eid = Ids.Val(elem.Id, -1);
                    // Elements with no positive id are skipped after being counted in total, but
                    // are not counted as truncated.
                    if (eid <= 0) continue;
                    string raw = ExtractAnnotationText(elem);
                    string preview = raw.Length > MaxTextLength ? raw.Substring(0, MaxTextLength) : raw;
                    string category = (elem.Category?.Name) ?? cls.Name;
                    var entry = new Dictionary<string, object> { { "id", eid }, { "category", category }, { "text", preview }, { "view_box", box } };
                    annItems.Add(entry);
                    ids.Add(eid);
                    annEvidence.Add(new AnnotationEvidenceItem { Id = eid, Category = category, Text = preview, ViewBox = box });
                }
            }
            // The trim measures the serialized items, and the JSON of what stays is used below as
            // the evidence text in the prompt.
            var trimmed = QcRulesCore.TrimAnnotationItemsToByteBudget(annItems, MaxAnnotationJsonBytes);
            if (trimmed.Omitted > 0)
            {
                // The three lists are added in step, so trimming the same tail range keeps them
                // aligned; items past Included are removed.
                annItems.RemoveRange(trimmed.Included, trimmed.Omitted);
                ids.RemoveRange(trimmed.Included, trimmed.Omitted);
                annEvidence.RemoveRange(trimmed.Included, trimmed.Omitted);
                truncated += trimmed.Omitted;
            }
            string cite = trimmed.Json;
            string viewName = ((view.Name) ?? "Active View");
            string viewType = view.ViewType.ToString();
            // The prompt combines view name and type, the rules text, the evidence JSON, the total
            // and truncated counts and the active categories.
            string prompt = QcRulesCore.BuildQcPrompt(viewName, viewType, rules, cite, total, truncated, activeCategories);
            return new QcExportContext { ViewName = viewName, ViewType = viewType, MappedIds = ids, Annotations = annEvidence, AnnotationTotal = total, AnnotationTruncated = truncated, Prompt = prompt };
        }

        /// <summary>
        /// Lighter collector used for the HTML report. It applies no crop filter and no text length
        /// limit, and keeps at most maxItems items across all three classes together. Ids that fail
        /// to read are stored as -1 rather than skipped.
        /// </summary>
        public static List<AnnotationEvidenceItem> CollectViewAnnotationItems(Document doc, View view, int maxItems = 250, Func<bool> isCancelled = null)
        {
            var result = new List<AnnotationEvidenceItem>();
            if (doc == null || view == null) return result;
            Type[] classes = new Type[] { typeof(TextNote), typeof(IndependentTag), typeof(Dimension) };
            foreach (var cls in classes)
            {
                // Cancellation is checked once per annotation class, not once per element.
                if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                IList<Element> elements;
                try { elements = new FilteredElementCollector(doc, view.Id).OfClass(cls).WhereElementIsNotElementType().ToElements(); }
                catch { continue; }
                foreach (var elem in elements)
                {
                    // Once the cap is hit, this break ends the current class, and each later class
                    // stops at its first element.
                    if (result.Count >= maxItems) break;
                    BoundingBoxXYZ bb = null;
                    try { bb = elem.get_BoundingBox(view); } catch { bb = null; }
                    if (bb == null) continue;
                    double[] box = ProjectViewBox(view, bb);
                    if (box == null) continue;
                    result.Add(new AnnotationEvidenceItem
                    {
                        Id = Ids.Val(elem.Id, -1),
                        Category = elem.Category?.Name ?? cls.Name,
                        Text = ExtractAnnotationText(elem),
                        ViewBox = box
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Text notes give their text, tags their tag text and dimensions their displayed value
        /// string. Any other element type, or a read failure, gives an empty string.
        /// </summary>
        private static string ExtractAnnotationText(Element elem)
        {
            try
            {
                if (elem is TextNote tn) return (tn.Text) ?? string.Empty;
                if (elem is IndependentTag tag) return (tag.TagText) ?? string.Empty;
                if (elem is Dimension dim) return (dim.ValueString) ?? string.Empty;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Moves the eight corners into the crop box's local frame and tests for overlap on X, Y
        /// and Z, with edges counting as overlap. Any exception also counts as overlap, so the
        /// element is kept rather than lost.
        /// </summary>
        private static bool BBoxIntersectsCrop(BoundingBoxXYZ bb, BoundingBoxXYZ crop)
        {
            try
            {
                Transform tr = crop.Transform ?? Transform.Identity;
                Transform inv = tr.Inverse;
                List<XYZ> localPts = BoundingBoxCorners(bb).Select(pt => inv.OfPoint(pt)).ToList();
                double minX = localPts.Min(p => p.X), maxX = localPts.Max(p => p.X);
                double minY = localPts.Min(p => p.Y), maxY = localPts.Max(p => p.Y);
                double minZ = localPts.Min(p => p.Z), maxZ = localPts.Max(p => p.Z);
                return maxX >= crop.Min.X && minX <= crop.Max.X
                    && maxY >= crop.Min.Y && minY <= crop.Max.Y
                    && maxZ >= crop.Min.Z && minZ <= crop.Max.Z;
            }
            catch { return true; }
        }

        /// <summary>
        /// Returns [minRight, minUp, maxRight, maxUp], measured from the view origin along the
        /// view's right and up directions and rounded to 4 decimals. Example: right offsets of 1.0
        /// and 3.5 and up offsets of 2.0 and 2.25 give [1.0, 2.0, 3.5, 2.25]. Returns null when the
        /// box is incomplete or projection fails.
        /// </summary>
        private static double[] ProjectViewBox(View view, BoundingBoxXYZ bb)
        {
            if (bb == null || bb.Min == null || bb.Max == null) return null;
            try
            {
                // A missing origin or direction falls back to the model origin or to the X or Y
                // axis.
                XYZ origin = view.Origin ?? XYZ.Zero;
                XYZ right = view.RightDirection ?? XYZ.BasisX;
                XYZ up = view.UpDirection ?? XYZ.BasisY;
                var rights = new List<double>(8);
                var ups = new List<double>(8);
                foreach (XYZ pt in BoundingBoxCorners(bb))
                {
                    XYZ delta = pt - origin;
                    rights.Add(delta.DotProduct(right));
                    ups.Add(delta.DotProduct(up));
                }
                return new double[] {
                    Math.Round(rights.Min(), 4), Math.Round(ups.Min(), 4),
                    Math.Round(rights.Max(), 4), Math.Round(ups.Max(), 4)
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Lists all eight corners of the box, mapped into model coordinates through the box's own
        /// transform when that transform is not identity.
        /// </summary>
        private static List<XYZ> BoundingBoxCorners(BoundingBoxXYZ bb)
        {
            var corners = new[] {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)
            };
            Transform tr = null;
            try { tr = bb.Transform; } catch { tr = null; }
            if (tr == null || tr.IsIdentity) return corners.ToList();
            return corners.Select(pt => tr.OfPoint(pt)).ToList();
        }

        /// <summary>
        /// Exports the view into a new, uniquely named temp folder, preferring PDF and falling back
        /// to PNG, and returns the file as Base64 with its MIME type. The folder is deleted in the
        /// finally block, on success and failure alike.
        /// </summary>
        public static (string Content, string MimeType) CaptureDrawing(Document doc, View view, bool preferPdf = true)
        {
            if (doc == null || view == null) throw new ArgumentNullException("doc");
            string folder = Path.Combine(Path.GetTempPath(), "veltavex_ai_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string pdf = preferPdf ? TryExportPdf(doc, view, folder) : null;
                string filePath; string mime;
                // If PDF export fails or produces no file, PNG export runs instead; a PNG failure
                // throws to the caller.
                if (!string.IsNullOrEmpty(pdf) && File.Exists(pdf)) { filePath = pdf; mime = "application/pdf"; }
                else { filePath = ExportPng(doc, view, folder); mime = "image/png"; }
                byte[] bytes = File.ReadAllBytes(filePath);
                // Empty files and files larger than 12582912 bytes are rejected before encoding.
                if (bytes.Length == 0 || bytes.Length > 12582912) throw new InvalidOperationException("Exported drawing size is outside allowed bounds.");
                return (Convert.ToBase64String(bytes), mime);
            }
            finally
            {
                try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); } catch { }
            }
        }

        /// <summary>
        /// Exports under the name "drawing". If Revit does not report success or the expected
        /// drawing.pdf is absent, any PDF in the folder is accepted, and null means no PDF was
        /// produced.
        /// </summary>
        private static string TryExportPdf(Document doc, View view, string folder)
        {
            try
            {
                var options = new PDFExportOptions { FileName = "drawing", Combine = true };
                var ids = new List<ElementId> { view.Id };
                bool ok = doc.Export(folder, (IList<ElementId>)ids, options);
                string pdfPath = Path.Combine(folder, "drawing.pdf");
                if (ok && File.Exists(pdfPath)) return pdfPath;
                return Directory.GetFiles(folder, "*.pdf").FirstOrDefault();
            }
            catch { return null; }
        }

        private static string ExportPng(Document doc, View view, string folder)
        {
            // Revit derives the output file names from this base, so the result is found by
            // searching the folder below rather than by a fixed name.
            string baseName = Path.Combine(folder, "capture");
            var options = new ImageExportOptions
            {
                FilePath = baseName,
                ExportRange = ExportRange.SetOfViews,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
                ZoomType = ZoomFitType.FitToPage,
                FitDirection = FitDirectionType.Horizontal,
                PixelSize = 2048
            };
            options.SetViewsAndSheets(new List<ElementId> { view.Id });
            doc.ExportImage(options);
            // Sorted case-insensitively so that the same file is picked every time when several
            // PNGs exist.
            List<string> outputs = Directory.GetFiles(folder, "*.png").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            if (outputs.Count == 0) throw new InvalidOperationException("Revit did not produce an exported PNG image.");
            return outputs[0];
        }

        /// <summary>
        /// Reports whether the MCP config has a "pyrevit" server entry. The first existing
        /// candidate path is read, and if none exists the first candidate is reported as the path.
        /// serverUrl is only echoed in the report and is not compared with the config.
        /// </summary>
        public static McpStatusReport AntigravityMcpStatus(string serverUrl = "http://localhost:48884/mcp/")
        {
            List<string> candidates = CandidateAntigravityConfigPaths();
            string configPath = candidates.FirstOrDefault(File.Exists) ?? candidates[0];
            bool installed = false;
            bool enabled = false;
            if (File.Exists(configPath))
            {
                try
                {
                    var data = Json.DeserializeDictionary(File.ReadAllText(configPath, Encoding.UTF8));
                    // Installed requires mcpServers to be an object holding a "pyrevit" object; a
                    // read or parse failure leaves both flags false.
                    if (data != null && data.TryGetValue("mcpServers", out object serversRaw) && serversRaw is IDictionary<string, object> servers && servers.TryGetValue("pyrevit", out object raw) && raw is IDictionary<string, object> entry)
                    {
                        installed = true;
                        // The entry counts as enabled unless "disabled" is the boolean true, so a
                        // missing key or the string "true" both count as enabled.
                        enabled = !(entry.TryGetValue("disabled", out object disabled) && disabled is bool isDisabled && isDisabled);
                    }
                }
                catch { }
            }
            return new McpStatusReport { Installed = installed, Enabled = enabled, ConfigPath = configPath, ServerName = "pyrevit", ServerUrl = serverUrl, DiscoveredPaths = candidates };
        }

        /// <summary>
        /// Writes or replaces one server entry in the MCP config, keeping all other top-level keys
        /// and the other servers. The returned status always inspects the "pyrevit" entry, so with
        /// another serverName it does not describe the entry just written.
        /// </summary>
        public static McpStatusReport RegisterAntigravityMcp(string serverUrl = "http://localhost:48884/mcp/", string serverName = "pyrevit")
        {
            string configPath = AntigravityMcpStatus(serverUrl).ConfigPath;
            // Uses ordinal keys, and a config file that does not exist yet starts from an empty
            // object.
            var data = new Dictionary<string, object>(StringComparer.Ordinal);
            if (File.Exists(configPath))
            {
                // An unreadable config is left untouched and the registration is aborted; an empty
                // one holds nothing to keep and is written afresh.
                try { string text = File.ReadAllText(configPath, Encoding.UTF8); if (text.Trim().Length > 0) data = Json.DeserializeDictionary(text) ?? new Dictionary<string, object>(StringComparer.Ordinal); }
                catch (Exception ex) { throw new InvalidOperationException("The existing MCP config could not be read; it was left unchanged.", ex); }
            }
            // If mcpServers is missing or is not an object, it is replaced with a new empty
            // object.
            if (!data.TryGetValue("mcpServers", out object raw) || !(raw is IDictionary<string, object> servers))
            {
                servers = new Dictionary<string, object>(StringComparer.Ordinal);
                data["mcpServers"] = servers;
            }
            // The entry is replaced whole, so any other fields an earlier entry under this name
            // had are dropped.
            servers[serverName] = new Dictionary<string, object>
            {
                { "serverUrl", serverUrl },
                { "disabled", false }
            };
            UserConfig.AtomicWrite(configPath, Json.Dumps(data, 2, 128));
            return AntigravityMcpStatus(serverUrl);
        }

        /// <summary>
        /// Candidate config locations in priority order. The status check reads the first one that
        /// exists and otherwise reports the first, which is also where registration then writes.
        /// </summary>
        private static List<string> CandidateAntigravityConfigPaths()
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return new List<string>
            {
                Path.Combine(userProfile, ".gemini", "antigravity", "mcp_config.json"),
                Path.Combine(appData, "Antigravity", "User", "mcp.json"),
                Path.Combine(userProfile, ".antigravity", "mcp_config.json")
            };
        }

        /// <summary>
        /// Gathers evidence for each enabled discipline, evaluates it with OfflineQcSourceRules,
        /// adds door/wall and MEP issues and then filters by discipline. Each step checks
        /// cancellation first and reports progress at fixed percentages from 5 to 95.
        /// </summary>
        public static Dictionary<string, object> RunSourceDocumentQc(Document doc, View view = null,
            IDictionary<string, bool> categoryFilters = null, Action<int, int, string> progress = null, Func<bool> isCancelled = null)
        {
            void CheckCancel() { if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi."); }
            CheckCancel();
            if (progress != null) progress(5, 100, "Denetim filtreleri hazırlanıyor...");
            // All four disciplines default to on. Only these four keys are read from
            // categoryFilters, plus qc_sheets below, and any other keys are ignored.
            var filters = new Dictionary<string, bool> { { "qc_arch", true }, { "qc_struct", true }, { "qc_mep", true }, { "qc_naming", true } };
            if (categoryFilters != null)
                foreach (var key in filters.Keys.ToArray())
                    if (categoryFilters.TryGetValue(key, out bool value)) filters[key] = value;
            // An explicit qc_sheets value wins; otherwise ExecutiveAuditService decides for the
            // document.
            bool batchSheets = categoryFilters != null && categoryFilters.TryGetValue("qc_sheets", out bool batchSheetValue)
                ? batchSheetValue
                : ExecutiveAuditService.IsBatchSheetViewportAuditEnabled(doc);
            var evidence = new Dictionary<string, object>();
            var fireIssues = new List<Dictionary<string, object>>();
            // Architectural evidence covers room analytics, plan-view underlays, active-view
            // annotations, duplicate marks and door/wall ratings, collected in that order.
            if (filters["qc_arch"]) { CheckCancel(); if (progress != null) progress(12, 100, "Mahaller ve mahal bitiş parametreleri taranıyor..."); var roomAudit = ExecutiveAuditService.AuditDocumentRoomAnalytics(doc);
                CheckCancel(); if (progress != null) progress(24, 100, "Plan görünümleri ve underlay ayarları denetleniyor...");
                var underlayAudit = UnderlayViewPrepService.AuditPlanViews(doc, null, false, batchSheets, out _);
                CheckCancel(); if (progress != null) progress(46, 100, "Aktif görünüm açıklamaları denetleniyor...");
                var annotationAudit = EnterpriseCollectors.AuditAnnotations(doc, view ?? doc.ActiveView);
                var roomFindings = EnterpriseEvidence.Rows(roomAudit.TryGetValue("findings", out object raw) ? raw : null);
                // A finding counts as an unplaced room when its status is one of the three listed
                // texts and it carries an element id.
                evidence["unplaced_room_ids"] = roomFindings.Where(f => new[] { "Unplaced Room", "Not Enclosed", "Unplaced or Unenclosed" }.Contains(EnterpriseEvidence.S(EnterpriseEvidence.Get(f, "status", null))) && EnterpriseEvidence.Get(f, "element_id", null) != null).Select(f => f["element_id"]).ToList();
                evidence["incomplete_finish_room_ids"] = roomFindings.Where(f => EnterpriseEvidence.Equal(EnterpriseEvidence.Get(f, "status", null), "Incomplete Finishes") && EnterpriseEvidence.Get(f, "element_id", null) != null).Select(f => f["element_id"]).ToList();
                // The key is set even when the underlay audit has no active_view_ids, and its
                // value is then null.
                evidence["active_underlay_view_ids"] = underlayAudit.TryGetValue("active_view_ids", out object remainingActive) ? remainingActive : null;
                evidence["flagged_annotation_ids"] = EnterpriseEvidence.Rows(EnterpriseEvidence.Get(annotationAudit, "findings", null)).Where(f => EnterpriseEvidence.B(EnterpriseEvidence.Get(f, "needs_action", null)) && EnterpriseEvidence.Get(f, "element_id", null) != null).Select(f => f["element_id"]).ToList();
                CheckCancel(); if (progress != null) progress(54, 100, "Mükerrer Mark kayıtları taranıyor...");
                var markRecords = CollectElementsWithMarks(doc, isCancelled);
                // Mark records go to the rule engine as plain dictionaries with element_id,
                // category, mark and name.
                evidence["mark_records"] = markRecords.Select(m => new Dictionary<string, object> { { "element_id", m.ElementId }, { "category", m.Category }, { "mark", m.Mark }, { "name", m.Name } }).ToList();

                // === Shared Door / Host Wall Fire & Acoustic Mismatch Rule (NFPA 80 + STC 15 dB) ===
                CheckCancel(); if (progress != null) progress(62, 100, "Kapı / duvar yangın ve akustik uyumu denetleniyor...");
                var fireRecords = CollectDoorWallFireRecords(doc, isCancelled);
                if (fireRecords.Count > 0)
                {
                    var mismatch = QcRulesCore.EvaluateFireAndAcousticDoorWallMismatchRule(fireRecords);
                    // One counter runs across fire and acoustic issues together. If the rule
                    // returns a fire issue and then an acoustic one, the ids come out as
                    // "QC-DOOR-FIRE-MISMATCH-1" and "QC-DOOR-ACOUSTIC-GAP-2".
                    int ruleIdx = 0;
                    foreach (var issue in mismatch.Issues)
                    {
                        ruleIdx++;
                        var idList = (issue.AffectedIds ?? new List<long>()).Where(id2 => id2 > 0).Select(id2 => (object)id2).ToList();
                        // When an issue lists no positive affected ids, its own positive ElementId
                        // is used instead.
                        if (idList.Count == 0 && issue.ElementId.HasValue && issue.ElementId.Value > 0) idList.Add(issue.ElementId.Value);
                        string derivedRuleId = string.IsNullOrWhiteSpace(issue.RuleId) ? "QC-DOOR-FIRE-MISMATCH" : issue.RuleId;
                        // Title and recommendation depend only on whether the rule id contains
                        // "FIRE", ignoring case. Any other id, such as "QC-DOOR-ACOUSTIC-GAP",
                        // gets the acoustic wording.
                        bool isFireMismatchRule = derivedRuleId.IndexOf("FIRE", StringComparison.OrdinalIgnoreCase) >= 0;
                        fireIssues.Add(new Dictionary<string, object>
                        {
                            { "id", derivedRuleId + "-" + ruleIdx.ToString(CultureInfo.InvariantCulture) },
                            { "rule_code", derivedRuleId },
                            { "severity", string.IsNullOrWhiteSpace(issue.Severity) ? "High" : issue.Severity },
                            { "category", string.IsNullOrWhiteSpace(issue.Category) ? "Fire & Life Safety (NFPA 80)" : issue.Category },
                            { "discipline", "arch" },
                            { "title", isFireMismatchRule ? "Door / Host Wall Fire Rating Mismatch" : "Door / Host Wall Acoustic STC Gap" },
                            { "description", issue.Description ?? string.Empty },
                            { "recommendation", isFireMismatchRule ? "Update the door Fire Rating parameter to satisfy the host fire-rated wall requirement (NFPA 80)." : "Increase the acoustic door STC rating so the gap with the host wall stays within 15 dB." },
                            { "element_ids", idList }
                        });
                    }
                }
            }
            // Structural evidence is only the wall coordination audit's flagged wall ids, and is
            // null when the audit returns none.
            if (filters["qc_struct"]) { CheckCancel(); if (progress != null) progress(72, 100, "Duvar koordinasyonu denetleniyor..."); var wallAudit = ExecutiveAuditService.AuditDocumentWallCoordination(doc);
                evidence["flagged_wall_ids"] = wallAudit.TryGetValue("flagged_wall_ids", out object flaggedRaw) ? flaggedRaw : null; }
            // MEP Systems, Connectivity & Topology Rules (Orphaned / Open Connectors / Unassigned System / Classification Mismatch)
            if (filters["qc_mep"])
            {
                CheckCancel(); if (progress != null) progress(80, 100, "MEP sistem bağlantıları ve açık uçlar denetleniyor...");
                try
                {
                    // Adds one grouped issue per MEP rule, and only when that rule's id list holds
                    // at least one positive id. An audit failure drops all four silently, and the
                    // naming and sheet checks still run.
                    var mepAudit = EnterpriseCollectors.AuditMepConnectivity(doc);
                    // Orphaned MEP Equipment
                    AddMepIssueGroup(fireIssues,
                        EnterpriseEvidence.Items(EnterpriseEvidence.Get(mepAudit, "orphaned_equipment_ids", null)),
                        "QC-MEP-ORPHANED", "High", "MEP Coordination",
                        "{0} Orphaned MEP Equipment Element(s) Fully Disconnected",
                        "MEP equipment or fixtures have all connectors disconnected from distribution systems.",
                        "Connect orphaned MEP equipment to valid HVAC/piping/electrical networks or purge unused items.");
                    // Open/Uncapped Connectors
                    AddMepIssueGroup(fireIssues,
                        EnterpriseEvidence.Items(EnterpriseEvidence.Get(mepAudit, "open_connector_element_ids", null)),
                        "QC-MEP-OPEN-CONN", "Medium", "MEP Coordination",
                        "{0} MEP Element(s) with Open / Uncapped Connectors",
                        "Ducts, pipes, conduits, or equipment contain open uncapped connectors that break flow or pressure calculations.",
                        "Place end caps or connect open MEP connectors to complete the distribution circuit.");
                    // Unassigned System Name
                    AddMepIssueGroup(fireIssues,
                        EnterpriseEvidence.Items(EnterpriseEvidence.Get(mepAudit, "unassigned_system_ids", null)),
                        "QC-MEP-UNASSIGNED-SYS", "Low", "MEP Systems",
                        "{0} MEP Element(s) Without Assigned System Name",
                        "Connected or routed MEP elements are not assigned to a named mechanical, plumbing, or electrical system.",
                        "Assign affected MEP elements to valid named systems before coordination export.");
                    // System Classification Mismatch
                    AddMepIssueGroup(fireIssues,
                        EnterpriseEvidence.Items(EnterpriseEvidence.Get(mepAudit, "classification_mismatch_ids", null)),
                        "QC-MEP-CLASS-MISMATCH", "Medium", "MEP Systems",
                        "{0} MEP Element(s) with System Classification Mismatch",
                        "MEP elements have a system classification that differs from expected connector configuration.",
                        "Reconnect the element to the proper system classification or update family connector properties.");
                }
                catch (OperationCanceledException) { throw; }
                catch { /* best-effort MEP rule checks; do not block other disciplines */ }
            }
            if (filters["qc_naming"])
            {
                CheckCancel(); if (progress != null) progress(88, 100, "Adlandırma kuralları (ISO 19650) denetleniyor...");
                var namingAudit = EnterpriseCollectors.AuditNaming(doc);
                // Naming evidence takes the audit's remediable ids as they are.
                evidence["noncompliant_name_ids"] = namingAudit["remediable_element_ids"];
            }
            // Sheet and viewport evidence is gathered only when batchSheets is on. Otherwise the
            // drift evidence is set to an empty list, so the rule engine finds no drifted
            // viewports.
            if (batchSheets) { CheckCancel(); if (progress != null) progress(91, 100, "Paftalar ve viewport konumları denetleniyor..."); var sheetAudit = ExecutiveAuditService.AuditSheetsAndViewports(doc);
                evidence["drifted_viewport_ids"] = sheetAudit.TryGetValue("remediable_viewport_ids", out object sheetRaw) ? sheetRaw : null; }
            else evidence["drifted_viewport_ids"] = new List<object>();
            CheckCancel(); if (progress != null) progress(95, 100, "Çevrimdışı QC kuralları hesaplanıyor...");
            // Evaluate sees only the evidence keys set above, so keys for disabled disciplines are
            // absent.
            var result = OfflineQcSourceRules.Evaluate(evidence);
            // Append door/wall and MEP issues, then sort by severity
            if (fireIssues.Count > 0 && result.TryGetValue("issues", out object existingIssuesRaw) && existingIssuesRaw is List<Dictionary<string, object>> existingIssues) { existingIssues.AddRange(fireIssues); result["issues"] = existingIssues.OrderBy(i => SeverityRank(i)).ThenBy(i => EnterpriseEvidence.S(EnterpriseEvidence.Get(i, "id", null)), StringComparer.Ordinal).ToList(); }
            
            // === STRICT DISCIPLINE FILTERING ===
            var effectiveFilters = new Dictionary<string, bool>(filters, StringComparer.Ordinal);
            // When sheet checks ran, qc_arch is switched on for filtering only, so that discipline
            // passes through the filter. The reported filters are reset to the caller's qc_arch
            // afterwards.
            if (batchSheets && !filters["qc_arch"]) effectiveFilters["qc_arch"] = true;
            var filteredResult = OfflineQcSourceRules.Filter(result, effectiveFilters);
            // The reported active filters show what the caller asked for and whether sheet checks
            // ran, not the widened filter used above.
            if (filteredResult.TryGetValue("active_category_filters", out object afRaw) && afRaw is Dictionary<string, bool> af) { af["qc_arch"] = filters["qc_arch"]; af["qc_sheets"] = batchSheets; }
            return filteredResult;
        }

        /// <summary>
        /// Converts raw ids to distinct positive longs, treating values that fail conversion as 0
        /// so they drop out, and adds a single issue for the whole group. Example: ["12", 12, "x",
        /// -3] gives [12] and a title starting "1 ". The issue id equals the rule code, with no
        /// numeric suffix.
        /// </summary>
        private static void AddMepIssueGroup(List<Dictionary<string, object>> target, IList<object> rawIds,
            string ruleCode, string severity, string category, string titleFormat,
            string description, string recommendation)
        {
            // A null or empty group adds no issue.
            if (rawIds == null || rawIds.Count == 0) return;
            var ids = rawIds.Select(v =>
            {
                try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
                catch { return 0L; }
            }).Where(id => id > 0).Distinct().Select(id => (object)id).ToList();
            if (ids.Count == 0) return;
            target.Add(new Dictionary<string, object> {
                { "id", ruleCode },
                { "rule_code", ruleCode },
                { "severity", severity },
                { "category", category },
                { "discipline", "mep" },
                { "title", string.Format(CultureInfo.InvariantCulture, titleFormat, ids.Count) },
                { "description", description },
                { "recommendation", recommendation },
                { "element_ids", ids }
            });
        }

        /// <summary>
        /// Converts the result dictionary into typed records. ElementId is the first positive id,
        /// and ElementSummary lists at most the first 10. Summary counts, score and grade are read
        /// from the source dictionary, not recomputed from Issues.
        /// </summary>
        private static OfflineQcEvaluationResult SourceQcResult(Dictionary<string, object> source, string viewName)
        {
            var result = new OfflineQcEvaluationResult { ScopeViewName = viewName };
            foreach (var issue in EnterpriseEvidence.Rows(source["issues"]))
            {
                // Ids are de-duplicated in first-seen order, so ElementId and the summary follow
                // the engine's ordering.
                var ids = EnterpriseEvidence.Items(EnterpriseEvidence.Get(issue, "element_ids", null)).Select(v => Convert.ToInt64(v, CultureInfo.InvariantCulture)).Where(id => id > 0).Distinct().ToList();
                result.Issues.Add(new QcIssueRecord { RuleId = EnterpriseEvidence.S(issue["id"]), RuleCode = EnterpriseEvidence.S(issue["rule_code"]),
                    Title = EnterpriseEvidence.S(issue["title"]), Severity = EnterpriseEvidence.S(issue["severity"]), Category = EnterpriseEvidence.S(issue["category"]),
                    Description = EnterpriseEvidence.S(issue["description"]), Recommendation = EnterpriseEvidence.S(issue["recommendation"]),
                    ElementId = ids.Count > 0 ? ids[0] : (long?)null, AffectedIds = ids,
                    Discipline = EnterpriseEvidence.S(EnterpriseEvidence.Get(issue, "discipline", OfflineQcSourceRules.Classify(issue))),
                    ElementSummary = string.Join(", ", ids.Take(10)) });
            }
            // MappedElementIds is the distinct union of all issues' ids, and its count becomes
            // MappedElementCount.
            result.MappedElementIds = result.Issues.SelectMany(i => i.AffectedIds).Distinct().ToList();
            result.Summary = new OfflineQcSummary { TotalIssues = Convert.ToInt32(source["total_issues"], CultureInfo.InvariantCulture), HighCount = Convert.ToInt32(source["high_severity_count"], CultureInfo.InvariantCulture),
                MediumCount = Convert.ToInt32(source["medium_severity_count"], CultureInfo.InvariantCulture), LowCount = Convert.ToInt32(source["low_severity_count"], CultureInfo.InvariantCulture),
                QcScore = EnterpriseEvidence.N(source["qc_score"]), QcGrade = EnterpriseEvidence.S(source["qc_grade"]), MappedElementCount = result.MappedElementIds.Count };
            // The markdown has one section per issue with title, description and recommendation.
            // With no issues, only the heading remains.
            result.ReportMarkdown = "# Deterministic Architectural QC Report\n\n" + string.Join("\n\n", result.Issues.Select(i => "### " + i.Title + "\n" + i.Description + "\n" + i.Recommendation));
            return result;
        }

        /// <summary>
        /// Sort key is High 0, Medium 1, Low 2 and anything else 9. Matching is exact and
        /// case-sensitive, so "high" sorts with unknown severities.
        /// </summary>
        internal static int SeverityRank(Dictionary<string, object> issue)
        { var s = EnterpriseEvidence.S(EnterpriseEvidence.Get(issue, "severity", null)); return s == "High" ? 0 : s == "Medium" ? 1 : s == "Low" ? 2 : 9; }
    }
}
