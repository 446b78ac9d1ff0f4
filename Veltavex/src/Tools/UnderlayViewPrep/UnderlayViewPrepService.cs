/*
 * Audits Revit floor plans, and ceiling plans unless limited to floor plans, for an active
 * underlay, and edits plan views in bulk. Audit collects the matching plans sorted by level
 * elevation and has UnderlayViewPrepRules summarize each one. It can add sheet placement and wall
 * counts, and it returns a string-keyed summary whose "views" list feeds the export and HTML
 * report builders. The three editing methods each run a single transaction over a de-duplicated id
 * list. Each checks the cancel callback before every view, rolls back and throws when it fires,
 * skips ids that are not non-template plans, and returns count dictionaries.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.UnderlayViewPrep;

/// <summary>
/// Revit side of Underlay View Prep: audits floor/ceiling plans for an active underlay,
/// duplicates clean working views, clears the underlay in place and sets crop options.
/// </summary>
public static class UnderlayViewPrepService
{
    /// <summary>Elevations (feet) of a plan's view range; all zero for a view that is not a plan.</summary>
    public sealed class ViewVerticalBounds
    {
        public double BottomEleFt { get; init; }
        public double CutEleFt { get; init; }
        public double TopEleFt { get; init; }
        /// <summary>
        /// BottomFeet and TopFeet mirror the elevation properties, and HeightFeet is their
        /// difference; a bottom at 10 ft and a top at 22 ft give 12 ft.
        /// </summary>
        public double BottomFeet => BottomEleFt;
        public double TopFeet => TopEleFt;
        public double HeightFeet => TopEleFt - BottomEleFt;
    }

    /// <summary>
    /// Each plane's elevation is the elevation of the level the view range ties it to, plus that
    /// plane's offset; a level at 10 ft with a cut offset of 4 ft yields a cut at 14 ft.
    /// </summary>
    public static ViewVerticalBounds ResolveViewVerticalBoundsFt(Document doc, View view)
    {
        if (view is not ViewPlan plan) return new ViewVerticalBounds();
        // The PlanViewRange is disposable, so it is released when the method returns.
        using var range = plan.GetViewRange();
        var genLevel = plan.GenLevel;
        double Elevation(PlanViewPlane p)
        {
            // When the range's level id does not resolve to a Level, the plan's own GenLevel is
            // used, and 0.0 is used when neither exists.
            var level = doc.GetElement(range.GetLevelId(p)) as Level ?? genLevel;
            return (level?.Elevation ?? 0.0) + range.GetOffset(p);
        }
        return new ViewVerticalBounds
        {
            BottomEleFt = Elevation(PlanViewPlane.BottomClipPlane),
            CutEleFt = Elevation(PlanViewPlane.CutPlane),
            TopEleFt = Elevation(PlanViewPlane.TopClipPlane),
        };
    }

    /// <summary>
    /// Floor plans always qualify, ceiling plans only when planOnly is false, and view templates
    /// never do.
    /// </summary>
    private static bool IsAuditedPlan(View v, bool planOnly) =>
        v is ViewPlan && !v.IsTemplate && (v.ViewType == ViewType.FloorPlan || (!planOnly && v.ViewType == ViewType.CeilingPlan));

    /// <summary>
    /// Yields an empty name for an invalid id or for an element that is not a Level.
    /// </summary>
    private static string LevelName(Document doc, ElementId id) => (doc.GetElement(id) as Level)?.Name ?? string.Empty;

    /// <summary>True when the view's template controls the underlay (it is among the template's controlled parameters).</summary>
    public static bool TemplateLocksUnderlay(Document doc, View view)
    {
        // A view with no template, or with a template id that does not resolve to a View, is never
        // locked.
        if (doc.GetElement(view.ViewTemplateId) is not View template) return false;
        // The built-in parameter is compared by its numeric enum value, which is matched against
        // each template id through Ids.SignedValue.
        var underlayId = (long)BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID;
        // Locked means the template lists the underlay parameter and does not also mark it as
        // non-controlled.
        return template.GetTemplateParameterIds().Any(id => Ids.SignedValue(id) == underlayId)
            && !template.GetNonControlledTemplateParameterIds().Any(id => Ids.SignedValue(id) == underlayId);
    }

    /// <summary>
    /// Holds the view ids that have at least one Viewport; legends and other views placed by
    /// viewport count as well.
    /// </summary>
    public static HashSet<long> CollectSheetedViewIds(Document doc) => new(SheetNumbersByViewId(doc).Keys);

    /// <summary>
    /// Maps each viewport's view id to the number of its sheet. A later viewport for the same view
    /// overwrites an earlier one, and an unresolved sheet gives an empty number.
    /// </summary>
    private static Dictionary<long, string> SheetNumbersByViewId(Document doc)
    {
        var map = new Dictionary<long, string>();
        foreach (var vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
        {
            map[Ids.Value(vp.ViewId)] = (doc.GetElement(vp.SheetId) as ViewSheet)?.SheetNumber ?? string.Empty;
        }
        return map;
    }

    /// <summary>
    /// Takes every View in the document, templates included, so that names proposed later avoid
    /// clashing with any existing view.
    /// </summary>
    public static List<string> CollectAllViewNames(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name ?? string.Empty).ToList();

    /// <summary>
    /// Reads the underlay base, top and orientation from the view's parameters, and lets the rules
    /// class build the status. Crop flags and sheet placement are then filled in here.
    /// </summary>
    public static PlanUnderlayStatus SummarizeView(Document doc, ViewPlan view, IDictionary<long, string>? sheetNumbers)
    {
        var baseId = view.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID)?.AsElementId() ?? ElementId.InvalidElementId;
        var topId = view.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_TOP_LEVEL)?.AsElementId() ?? ElementId.InvalidElementId;
        // Only an integer value of 1 reads as "Look up"; any other value, or a missing parameter,
        // reads as "Look down".
        var orientation = view.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_ORIENTATION)?.AsInteger() == 1 ? "Look up" : "Look down";
        var template = doc.GetElement(view.ViewTemplateId) as View;
        // Invalid base and top ids are passed as 0 through Ids.SafeValue, and their level names
        // come back empty.
        var status = UnderlayViewPrepRules.SummarizePlanUnderlayStatus(
            Ids.Value(view.Id), view.Name, view.GenLevel?.Name ?? string.Empty, view.GenLevel?.Elevation,
            Ids.SafeValue(baseId, 0), LevelName(doc, baseId), Ids.SafeValue(topId, 0), LevelName(doc, topId), orientation,
            template is null ? null : Ids.Value(template.Id), template?.Name, TemplateLocksUnderlay(doc, view));
        status.ViewType = view.ViewType.ToString();
        status.CropBoxEnabled = view.CropBoxActive;
        status.CropBoxVisible = view.CropBoxVisible;
        status.AnnotationCropActive = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE)?.AsInteger() == 1;
        // Sheet fields are set only when a map was given and contains this view. Otherwise they
        // keep whatever the rules returned.
        if (sheetNumbers != null && sheetNumbers.TryGetValue(status.ViewId, out var sheetNo))
        {
            status.IsOnSheet = true;
            status.SheetNumber = sheetNo;
        }
        return status;
    }

    /// <summary>Counts walls in the view's primary range and walls seen only through the underlay band (underlay base level up to its top level, else to the range bottom).</summary>
    public static void PopulateViewWallCounts(Document doc, PlanUnderlayStatus status)
    {
        // Returns without changes when the id no longer resolves to a plan view.
        if (doc.GetElement(Ids.Create(status.ViewId)) is not ViewPlan view) return;
        var bounds = ResolveViewVerticalBoundsFt(doc, view);
        // The underlay band runs from the base level up to the top level, or else up to the range
        // bottom. A base at 0 ft, no top and a range bottom at 10 ft give a band of 0–10 ft. With
        // no base level, both bounds stay null.
        double? uMin = null, uMax = null;
        if (status.UnderlayBaseId is long baseId && doc.GetElement(Ids.Create(baseId)) is Level baseLevel)
        {
            uMin = baseLevel.Elevation;
            uMax = status.UnderlayTopId is long topId && doc.GetElement(Ids.Create(topId)) is Level topLevel ? topLevel.Elevation : bounds.BottomEleFt;
        }
        int active = 0, underlayOnly = 0;
        // Every wall instance in the document is tested against the view's elevations, not only
        // the walls the view shows.
        foreach (var wall in new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().ToElements())
        {
            // A null view asks for the model bounding box; walls without one are left out of both
            // counts.
            var box = wall.get_BoundingBox(null);
            if (box is null) continue;
            var r = UnderlayViewPrepRules.ClassifyWallVerticalRelevance(box.Min.Z, box.Max.Z, bounds.CutEleFt, bounds.BottomEleFt, bounds.TopEleFt, uMin, uMax);
            // When a wall is flagged as both, it counts as active story.
            if (r.IsActiveStory) active++;
            else if (r.IsUnderlayOnly) underlayOnly++;
        }
        status.ActiveStoryWallCount = active;
        status.UnderlayOnlyWallCount = underlayOnly;
    }

    /// <summary>
    /// With viewIds null every qualifying plan is returned. Otherwise only listed ids are kept,
    /// ordered by level elevation (0 without a level) and then by name ignoring case.
    /// </summary>
    private static List<ViewPlan> CollectPlans(Document doc, IEnumerable<long>? viewIds, bool planOnly)
    {
        var idSet = viewIds is null ? null : new HashSet<long>(viewIds);
        return new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => IsAuditedPlan(v, planOnly) && (idSet is null || idSet.Contains(Ids.Value(v.Id))))
            .OrderBy(v => v.GenLevel?.Elevation ?? 0.0).ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Audits floor and ceiling plans, optionally adds wall counts, and discards the per-view
    /// detail list.
    /// </summary>
    public static Dictionary<string, object> AuditPlanViews(
        Document doc,
        IEnumerable<long>? viewIds = null,
        bool includeWallRangeCounts = false,
        Action<int, int, string>? auditProgress = null,
        Func<bool>? isCancelled = null,
        bool includeSheetCheck = false)
        => Audit(doc, viewIds, false, includeWallRangeCounts, includeSheetCheck, auditProgress, isCancelled, out _);

    /// <summary>
    /// Returns the detail list and can add sheet placement, but never counts walls.
    /// </summary>
    public static Dictionary<string, object> AuditPlanViews(
        Document doc, IEnumerable<long>? viewIds, bool planOnly, bool includeSheetCheck, out List<PlanUnderlayStatus> details,
        Action<int, int, string>? auditProgress = null, Func<bool>? isCancelled = null)
        => Audit(doc, viewIds, planOnly, false, includeSheetCheck, auditProgress, isCancelled, out details);

    /// <summary>
    /// Returns the detail list with neither sheet placement nor wall counts.
    /// </summary>
    public static Dictionary<string, object> AuditPlanViews(
        Document doc, IEnumerable<long>? viewIds, bool planOnly, out List<PlanUnderlayStatus> details,
        Action<int, int, string>? auditProgress = null, Func<bool>? isCancelled = null)
        => Audit(doc, viewIds, planOnly, false, false, auditProgress, isCancelled, out details);

    /// <summary>
    /// The sheet map is built once per run and only when asked for. The summary counts are all
    /// derived from the detail list after the loop.
    /// </summary>
    private static Dictionary<string, object> Audit(
        Document doc, IEnumerable<long>? viewIds, bool planOnly, bool wallCounts, bool sheetCheck,
        Action<int, int, string>? progress, Func<bool>? isCancelled, out List<PlanUnderlayStatus> details)
    {
        var plans = CollectPlans(doc, viewIds, planOnly);
        var sheetNumbers = sheetCheck ? SheetNumbersByViewId(doc) : null;
        details = new List<PlanUnderlayStatus>();
        for (int i = 0; i < plans.Count; i++)
        {
            // Cancellation throws straight away; the audit only reads, so there is nothing to roll
            // back.
            if (isCancelled?.Invoke() == true) throw new OperationCanceledException();
            // Progress is scaled into 5–95 of 100. With 10 plans, index 4 reports 5 + 90·4/10 =
            // 41.
            progress?.Invoke(5 + (int)(90.0 * i / Math.Max(1, plans.Count)), 100, "Plan: " + plans[i].Name);
            var status = SummarizeView(doc, plans[i], sheetNumbers);
            if (wallCounts)
            {
                PopulateViewWallCounts(doc, status);
                // The rules are called a second time with the wall counts so that the explanation
                // can mention them. Only its Explanation text is kept, and the level elevation is
                // passed as null.
                status.Explanation = UnderlayViewPrepRules.SummarizePlanUnderlayStatus(status.ViewId, status.ViewName, status.LevelName, null,
                    status.UnderlayBaseId, status.UnderlayBaseName, status.UnderlayTopId, status.UnderlayTopName, status.UnderlayOrientation,
                    status.TemplateId, status.TemplateName, status.TemplateLocksUnderlay, status.ActiveStoryWallCount, status.UnderlayOnlyWallCount).Explanation;
            }
            details.Add(status);
        }
        var active = details.Where(d => d.HasActiveUnderlay).ToList();
        // flagged_view_ids and active_view_ids carry the same ids in two separate lists.
        var flagged = active.Select(d => d.ViewId).ToList();
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["standby"] = false,
            ["sheet_check_performed"] = sheetCheck,
            ["wall_counts_included"] = wallCounts,
            ["total_views"] = details.Count,
            ["clean_count"] = details.Count - active.Count,
            ["underlay_active_count"] = active.Count,
            ["template_locked_count"] = details.Count(d => d.TemplateLocksUnderlay),
            ["sheeted_count"] = details.Count(d => d.IsOnSheet),
            ["high_risk_print_underlay_count"] = active.Count(d => d.IsOnSheet),
            ["rcp_mep_coordination_underlay_count"] = UnderlayViewPrepRules.ClassifyUnderlayCoordinationRisksByDiscipline(active).RcpMep,
            ["views"] = details.Select(d => (IDictionary<string, object?>)d.ToDictionary()).ToList(),
            ["flagged_view_ids"] = flagged,
            ["active_view_ids"] = flagged.ToList(),
        };
    }

    /// <summary>
    /// Setting the base id to InvalidElementId sets the underlay to None; a view without the
    /// parameter is left as it is.
    /// </summary>
    private static void ClearUnderlay(View view) =>
        view.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID)?.Set(ElementId.InvalidElementId);

    /// <summary>
    /// An id value above 0 means an underlay is set. An invalid id, or a missing parameter read as
    /// 0, means none.
    /// </summary>
    private static bool HasUnderlay(View view) =>
        Ids.SafeValue(view.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID)?.AsElementId(), 0) > 0;

    /// <summary>
    /// Duplicates each plan (with detailing when asked) as prefix + name + suffix, made unique as
    /// the dry run names it, detaches a template that locks the underlay, and sets the underlay to None.
    /// </summary>
    public static Dictionary<string, object> CreateCleanWorkingViews(
        Document doc,
        IEnumerable<long> viewIds,
        string suffix = " - Working (No Underlay)",
        bool copyDetailing = true,
        string? prefix = null,
        bool skipSheeted = false,
        Action<int, int, string>? progressCb = null,
        int startIndex = 2,
        Func<bool>? isCancelled = null)
    {
        // A null id list is treated as empty, and duplicate ids are processed once.
        var ids = (viewIds ?? Enumerable.Empty<long>()).Distinct().ToList();
        // The name set is seeded with every existing view name and compared ordinally, so case
        // matters. Each new name is added so that two copies in one run cannot collide.
        var used = new HashSet<string>(CollectAllViewNames(doc), StringComparer.Ordinal);
        var sheeted = skipSheeted ? CollectSheetedViewIds(doc) : new HashSet<long>();
        var created = new List<IDictionary<string, object?>>();
        var skipped = new List<long>();
        var errors = new List<string>();
        int skippedSheeted = 0;
        // All copies share one transaction. Cancelling rolls back the copies already made, while a
        // failure on one view is caught so the rest continue.
        using (var t = new Transaction(doc, "Underlay View Prep: Create Working Views"))
        {
            t.Start();
            for (int i = 0; i < ids.Count; i++)
            {
                if (isCancelled?.Invoke() == true) { t.RollBack(); throw new OperationCanceledException(); }
                progressCb?.Invoke(i, ids.Count, "Duplicating plan views...");
                // Missing ids, non-plan views and templates are skipped without an error entry.
                if (doc.GetElement(Ids.Create(ids[i])) is not ViewPlan source || source.IsTemplate) { skipped.Add(ids[i]); continue; }
                if (sheeted.Contains(ids[i])) { skippedSheeted++; skipped.Add(ids[i]); continue; }
                try
                {
                    // The lock is checked on the source before duplicating, so the copy is judged
                    // by the template it started with.
                    var locks = TemplateLocksUnderlay(doc, source);
                    var copy = (View)doc.GetElement(source.Duplicate(copyDetailing ? ViewDuplicateOption.WithDetailing : ViewDuplicateOption.Duplicate));
                    // The name follows the same rule the dry run uses, with startIndex and the
                    // optional prefix passed through unchanged.
                    var name = UnderlayViewPrepRules.ProposeWorkingViewName(source.Name, used, suffix, startIndex, prefix);
                    copy.Name = name;
                    used.Add(name);
                    // The template is detached only when it locks the underlay; otherwise the copy
                    // keeps it.
                    if (locks) copy.ViewTemplateId = ElementId.InvalidElementId;
                    // The underlay is cleared after the template is detached, so a locking
                    // template no longer governs the value being set.
                    ClearUnderlay(copy);
                    created.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["source_view_id"] = ids[i],
                        ["source_view_name"] = source.Name,
                        ["working_view_id"] = Ids.Value(copy.Id),
                        ["working_view_name"] = name,
                        ["template_detached"] = locks,
                    });
                }
                catch (Exception ex) { skipped.Add(ids[i]); errors.Add(source.Name + ": " + ex.Message); }
            }
            t.Commit();
        }
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["created_count"] = created.Count,
            ["created_views"] = created,
            ["skipped_sheeted_count"] = skippedSheeted,
            ["skipped_view_ids"] = skipped,
            ["errors"] = errors,
        };
    }

    /// <summary>
    /// Sets the underlay to None in place. A template that locks it is detached only when asked,
    /// otherwise the view is skipped; with validateAfter the parameter is read back.
    /// </summary>
    public static Dictionary<string, object> ClearUnderlayOnViews(
        Document doc,
        IEnumerable<long> viewIds,
        bool detachViewTemplates = false,
        bool skipSheeted = false,
        Action<int, int, string>? progressCb = null,
        Func<bool>? isCancelled = null,
        bool validateAfter = true)
    {
        // Ids are de-duplicated, and a null list is treated as empty, as in
        // CreateCleanWorkingViews.
        var ids = (viewIds ?? Enumerable.Empty<long>()).Distinct().ToList();
        var sheeted = skipSheeted ? CollectSheetedViewIds(doc) : new HashSet<long>();
        var cleared = new List<long>();
        var skipped = new List<long>();
        var errors = new List<string>();
        int skippedLocked = 0, skippedSheeted = 0, alreadyClean = 0, detached = 0;
        using (var t = new Transaction(doc, "Underlay View Prep: Clear Underlay"))
        {
            t.Start();
            for (int i = 0; i < ids.Count; i++)
            {
                if (isCancelled?.Invoke() == true) { t.RollBack(); throw new OperationCanceledException(); }
                progressCb?.Invoke(i, ids.Count, "Clearing underlay...");
                if (doc.GetElement(Ids.Create(ids[i])) is not ViewPlan view || view.IsTemplate) { skipped.Add(ids[i]); continue; }
                if (sheeted.Contains(ids[i])) { skippedSheeted++; skipped.Add(ids[i]); continue; }
                // A view that already has no underlay is counted as clean and does not appear in
                // either the cleared or the skipped list.
                if (!HasUnderlay(view)) { alreadyClean++; continue; }
                if (TemplateLocksUnderlay(doc, view))
                {
                    // Without detachViewTemplates, a locked view is both counted as locked and
                    // listed as skipped.
                    if (!detachViewTemplates) { skippedLocked++; skipped.Add(ids[i]); continue; }
                    view.ViewTemplateId = ElementId.InvalidElementId;
                    detached++;
                }
                ClearUnderlay(view);
                // The read-back catches a value that did not change; such a view is listed as
                // skipped with an error and is not counted as cleared.
                if (validateAfter && HasUnderlay(view)) { skipped.Add(ids[i]); errors.Add(view.Name + ": underlay is still set."); continue; }
                cleared.Add(ids[i]);
            }
            t.Commit();
        }
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["cleared_count"] = cleared.Count,
            ["cleared_view_ids"] = cleared,
            ["skipped_view_ids"] = skipped,
            ["skipped_locked_count"] = skippedLocked,
            ["skipped_sheeted_count"] = skippedSheeted,
            ["already_clean_count"] = alreadyClean,
            ["detached_template_count"] = detached,
            ["errors"] = errors,
        };
    }

    /// <summary>
    /// The same three crop values are written to every non-template plan in the list inside one
    /// transaction.
    /// </summary>
    public static Dictionary<string, object> ApplyCropSettingsToPlanViews(
        Document doc, IEnumerable<long> viewIds, bool cropEnabled, bool cropVisible, bool annotationCrop,
        Action<int, int, string>? progressCb = null, Func<bool>? isCancelled = null)
    {
        var ids = (viewIds ?? Enumerable.Empty<long>()).Distinct().ToList();
        var updated = new List<long>();
        var skipped = new List<long>();
        using (var t = new Transaction(doc, "Underlay View Prep: Crop Settings"))
        {
            t.Start();
            for (int i = 0; i < ids.Count; i++)
            {
                if (isCancelled?.Invoke() == true) { t.RollBack(); throw new OperationCanceledException(); }
                progressCb?.Invoke(i, ids.Count, "Applying crop settings...");
                if (doc.GetElement(Ids.Create(ids[i])) is not ViewPlan view || view.IsTemplate) { skipped.Add(ids[i]); continue; }
                try
                {
                    view.CropBoxActive = cropEnabled;
                    view.CropBoxVisible = cropVisible;
                    // The annotation crop is stored as 1 or 0; a view without that parameter gets
                    // no change here.
                    view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE)?.Set(annotationCrop ? 1 : 0);
                    updated.Add(ids[i]);
                }
                catch { skipped.Add(ids[i]); }
            }
            t.Commit();
        }
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["updated_count"] = updated.Count,
            ["updated_view_ids"] = updated,
            ["skipped_view_ids"] = skipped,
        };
    }

    /// <summary>
    /// Each pair maps a spreadsheet header to a key of an audit view row; the array order sets the
    /// column order.
    /// </summary>
    private static readonly (string Header, string Key)[] ExportColumns =
    {
        ("View Id", "view_id"), ("View Name", "view_name"), ("View Type", "view_type"), ("Level", "level_name"),
        ("Underlay Base", "underlay_base_name"), ("Underlay Top", "underlay_top_name"), ("Template", "template_name"),
        ("Template Locks Underlay", "template_locks_underlay"), ("On Sheet", "is_on_sheet"), ("Sheet Number", "sheet_number"),
        ("Active Story Walls", "active_story_wall_count"), ("Underlay Only Walls", "underlay_only_wall_count"),
        ("Status", "status_badge"), ("Recommended Action", "recommended_action"), ("Explanation", "explanation"),
    };

    /// <summary>
    /// Takes the summary's "views" entry when it is a non-string sequence. Only items that are
    /// string-keyed dictionaries are kept, and any other shape gives no rows.
    /// </summary>
    private static IEnumerable<IDictionary<string, object?>> Views(IDictionary<string, object?> summary) =>
        summary.TryGetValue("views", out var raw) && raw is IEnumerable e and not string ? e.OfType<IDictionary<string, object?>>() : Enumerable.Empty<IDictionary<string, object?>>();

    public static Dictionary<string, object?> BuildUnderlayAuditExportReport(IDictionary<string, object?> summary)
    {
        // Each row maps every header to its key's value, with an empty string standing in for a
        // missing key or a null.
        var rows = Views(summary).Select(v => ExportColumns.ToDictionary(c => c.Header, c => v.TryGetValue(c.Key, out var x) ? x ?? string.Empty : string.Empty)).ToList();
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["title"] = "Underlay View Prep Audit",
            ["tool"] = "Underlay View Prep",
            ["sheet_name"] = "Underlay Audit",
            ["headers"] = ExportColumns.Select(c => c.Header).ToArray(),
            ["rows"] = rows,
            ["numeric_columns"] = new[] { "Active Story Walls", "Underlay Only Walls" },
        };
    }

    /// <summary>
    /// The studio body: the plan table (checkable rows by view id) and what the last run created
    /// or cleared. With openInBrowser the page is saved and opened; the HTML is returned either way.
    /// </summary>
    public static string RenderUnderlayPrepHtmlReport(
        IDictionary<string, object?> summary,
        IEnumerable<IDictionary<string, object?>>? cleanWorkingViews = null,
        IEnumerable<long>? cleanedViewIds = null,
        string? title = null,
        bool openInBrowser = false,
        Document? doc = null,
        UIDocument? uidoc = null,
        object? owner = null,
        string lang = "tr")
    {
        // Only "en", in any letter case, selects the English labels; every other value keeps the
        // Turkish ones.
        var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
        string T(string tr, string en) => isEn ? en : tr;
        // Values are turned to text with the invariant culture and then HTML-escaped, and null
        // becomes an empty string.
        string E(object? o) => PyText.HtmlEscape(Convert.ToString(o, CultureInfo.InvariantCulture) ?? string.Empty);
        var cleaned = new HashSet<long>(cleanedViewIds ?? Enumerable.Empty<long>());
        var sb = new StringBuilder("<div class='underlay-report'><h2>" + E(title ?? "Underlay View Prep") + "</h2><div class='exec-kpis'>");
        foreach (var (key, label) in new[] { ("total_views", T("Plan", "Plans")), ("clean_count", T("Temiz", "Clean")), ("underlay_active_count", T("Altlık Açık", "Underlay Active")),
            ("template_locked_count", T("Şablon Kilitli", "Template Locked")), ("sheeted_count", T("Paftada", "On Sheet")) })
        {
            // A KPI missing from the summary is shown as 0.
            sb.Append("<div class='exec-kpi'><span>" + E(label) + "</span><b>" + E(summary.TryGetValue(key, out var v) ? v : 0) + "</b></div>");
        }
        // The page script (UnderlayViewPrepRules) adds each row's checkbox and Open button, and reads the
        // status from the fourth cell (an active underlay its view template locks reads "critical") and the sheet placement from the ninth.
        sb.Append("</div><table class='exec-table'><thead><tr><th>" + E(T("Görünüm", "View")) + "</th><th>" + E(T("Kat", "Level")) + "</th><th>" + E(T("Altlık", "Underlay"))
            + "</th><th>" + E(T("Durum", "Status")) + "</th><th>" + E(T("Şablon", "Template")) + "</th><th>" + E(T("Aktif Kat Duvarı", "Active Story Walls")) + "</th><th>"
            + E(T("Yalnız Altlık Duvarı", "Underlay Only Walls")) + "</th><th>" + E(T("Öneri", "Recommended Action")) + "</th><th>" + E(T("Pafta", "Sheet")) + "</th></tr></thead><tbody>");
        // Rows are read with the indexer for fixed keys, so each row is expected to carry the keys
        // that the audit's ToDictionary produces.
        foreach (var row in Views(summary))
        {
            var id = row.TryGetValue("view_id", out var vid) ? vid : null;
            // The row id is converted with a fallback of -1 before the lookup. A match appends a
            // "cleared" note to the status cell.
            var note = cleaned.Contains(Ids.SafeValue(id, -1)) ? " (" + T("temizlendi", "cleared") + ")" : string.Empty;
            // A placed view shows "Sheet" followed by its number; any other view is shown as
            // unplaced.
            var sheet = PyText.Truthy(row["is_on_sheet"]) ? T("Pafta ", "Sheet ") + row["sheet_number"] : T("Paftasız", "Unplaced");
            sb.Append("<tr class='exec-row' data-id='" + E(id) + "'><td>" + E(row["view_name"]) + "</td><td>" + E(row["level_name"]) + "</td><td>" + E(row["underlay_base_name"])
                + "</td><td>" + E(PyText.Truthy(row["has_active_underlay"]) && PyText.Truthy(row["template_locks_underlay"]) ? "critical" : row["severity"]) + " · " + E(row["status_badge"]) + E(note) + "</td><td>" + E(row["template_name"]) + "</td><td>" + E(row["active_story_wall_count"])
                + "</td><td>" + E(row["underlay_only_wall_count"]) + "</td><td>" + E(row["recommended_action"]) + "</td><td>" + E(sheet) + "</td></tr>");
        }
        sb.Append("</tbody></table>");
        // Entries take the shape of CreateCleanWorkingViews' created_views, and only their
        // working_view_name is listed.
        var created = (cleanWorkingViews ?? Enumerable.Empty<IDictionary<string, object?>>()).ToList();
        if (created.Count > 0)
        {
            sb.Append("<h3>" + E(T("Oluşturulan çalışma görünümleri", "Created working views")) + "</h3><ul>");
            foreach (var cv in created) sb.Append("<li>" + E(cv.TryGetValue("working_view_name", out var n) ? n : null) + "</li>");
            sb.Append("</ul>");
        }
        var html = sb.Append("</div>").ToString();
        if (openInBrowser)
        {
            // The saved file name carries a local timestamp in yyyyMMdd_HHmmss form, so each run
            // writes its own page.
            ReportLauncher.OpenHtmlContent("Underlay_View_Prep_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".html", html);
        }
        return html;
    }
}
