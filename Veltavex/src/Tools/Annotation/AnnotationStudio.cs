/*
 * Runs the auto-dimension studio panel in Revit. RenderInitialHtml builds the first page with wall
 * counts for the active view. ExecuteStudioAction then takes every later panel action: it resolves
 * the target views and routes the action to layout runs, scope checks, diagnostics, exports,
 * tracked-dimension removal, or the AI placement flow in ExecuteAi, and always answers with a JSON
 * string. One instance keeps state between calls: the bound document, the last run report, the
 * last inspected tracked rows with their scope, the panel UI state, and the AI session. Exports
 * and review_details need a prior run, row removal needs a prior inspection, and background AI
 * requests are collected by repeated ai_poll calls.
 */
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using System.Globalization;

namespace Veltavex.Tools.Annotation;

/// <summary>
/// Implements the studio handler contract. ai_cancel also calls Dispose, so the instance has to
/// stay usable after Dispose returns.
/// </summary>
public sealed class AnnotationStudio : IStudioToolHandler, IDisposable
{
    /// <summary>
    /// Tool identifier exposed through the handler interface. RenderInitialHtml separately passes
    /// "auto_dimension" as the studio key to ThemeShell.
    /// </summary>
    public string ToolId => "solve.auto_dimension";
    /// <summary>
    /// Panel UI state kept across calls with ordinal keys. UpdateUiState fills it, and it is handed
    /// back to the command deck and in the load_options reply so the panel can restore tabs,
    /// searches, paging and scroll.
    /// </summary>
    private readonly Dictionary<string, object?> _uiState = new(StringComparer.Ordinal);
    /// <summary>
    /// Whitelist of UI state keys taken from a payload. Any other key, nested under ui_state or at
    /// the top level, is ignored.
    /// </summary>
    private static readonly string[] UiStateKeys = new[] { "active_tab", "view_search", "wall_search", "owned_search", "owned_filter", "owned_page", "scroll_y" };

    /// <summary>
    /// Builds the command deck in the language ThemeShell reports when given "tr", with no saved UI
    /// state and no KPI values, for callers that have no handler instance.
    /// </summary>
    public static string GetCommandDeckHtml()
    {
        return AnnotationStudioPresentation.BuildCommandDeckHtml(ThemeShell.GetUiLanguage("tr"), null, null);
    }

    /// <summary>
    /// Overload without an instance. uiState and initialKpis are passed to
    /// AnnotationStudioPresentation exactly as given, null included.
    /// </summary>
    public static string GetCommandDeckHtml(string lang, IDictionary<string, object?>? uiState = null, IDictionary<string, object?>? initialKpis = null)
    {
        return AnnotationStudioPresentation.BuildCommandDeckHtml(lang, uiState, initialKpis);
    }

    /// <summary>
    /// Produces the first studio page. With no document it renders an empty report. Otherwise it
    /// binds the instance to the document, inspects wall scope in the active view only, and shows
    /// zero created dimensions alongside the measured and rejected wall counts.
    /// </summary>
    public string RenderInitialHtml(ToolLaunchContext ctx)
    {
        var lang = ThemeShell.GetUiLanguage("tr");
        // Any language other than "en" (compared case-insensitively) gets the Turkish strings.
        // Every method in this class uses the same rule.
        var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
        var doc = ctx?.Doc;
        if (doc == null)
        {
            // An empty report dictionary and no KPIs, so the page still renders when the launch
            // context or its document is absent.
            var baseHtml = AutoDimensionGeometry.RenderAutoDimensionHtmlReport(new Dictionary<string, object?>(), true, lang);
            return ThemeShell.EnhanceStudioHtmlForWebView(baseHtml, "auto_dimension", GetCommandDeckHtml(lang, _uiState, null), lang);
        }

        // Binding here has no mismatch check, unlike ExecuteStudioAction, so opening the studio on
        // another document rebinds the instance.
        _document = doc;
        // An absent UI document or selection falls back to an empty id list, so the service sees
        // no selected walls.
        var selected = ctx?.UiDoc?.Selection?.GetElementIds() ?? new List<ElementId>();
        var service = new AutoDimensionService(doc, doc.ActiveView, selected);
        
        // Single active plan. Do not silently aggregate a project pull.
        var activeViews = (doc.ActiveView != null && AutoDimensionService.IsDimensionEligibleView(doc.ActiveView))
            ? new List<View> { doc.ActiveView }
            : new List<View>();

        // Progress runs on a 0–100 scale: 10 before inspection, the inspection maps into 10–80,
        // and 90 before rendering.
        ctx?.ReportProgress(10, 100, isEn ? "Checking active view wall scope..." : "Aktif görünüm duvar kapsamı kontrol ediliyor...");

        // Inspects all walls (not only selected ones), with no wall-type filter and "all"
        // directions. Progress maps as 10 + round(70 × cur / max(1, tot)). For example, cur 3 of
        // tot 6 gives 10 + 35 = 45, and a total of 0 is treated as 1. Without a context, no
        // progress or cancellation delegates are passed.
        var contextReport = service.InspectViewWallScope(activeViews, false, null, "all", 
            ctx != null ? new Action<int, int, string>((cur, tot, msg) => ctx.ReportProgress(10 + (int)Math.Round(70d * cur / Math.Max(1, tot)), 100, msg)) : null,
            ctx != null ? new Func<bool>(() => ctx.IsCancelled) : null);
        
        // Inspection is done at this point; only report building remains.
        ctx?.ReportProgress(90, 100, isEn ? "Building Auto Dimension Studio workspace..." : "Auto Dimension Studio raporu hazırlanıyor...");

        // The inspection's rejected wall count is shown as the issue count. If the report lacks a
        // key, view_count falls back to 1 and the other counts to 0. Nothing has been created yet,
        // so created_count stays 0.
        var demoReport = new Dictionary<string, object?>
        {
            ["created_count"] = 0,
            ["skipped_existing_count"] = 0,
            ["measured_wall_count"] = contextReport.TryGetValue("measured_wall_count", out var m) ? m : 0,
            ["view_count"] = contextReport.TryGetValue("view_count", out var v) ? v : 1,
            ["issue_count"] = contextReport.TryGetValue("rejected_wall_count", out var q) ? q : 0
        };

        // KPI values for the command deck reuse the same counts and name the active view. A
        // localized placeholder stands in when the view has no name.
        var catalogCount = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["measured_wall_count"] = demoReport["measured_wall_count"],
            ["view_count"] = demoReport["view_count"],
            ["created_count"] = 0,
            ["issue_count"] = demoReport["issue_count"],
            ["active_view"] = doc.ActiveView?.Name ?? (isEn ? "Active View" : "Aktif Görünüm")
        };

        // Rendered with the flag true, just as the preview actions of ExecuteStudioAction do.
        var popupReportHtml = AutoDimensionGeometry.RenderAutoDimensionHtmlReport(demoReport, true, lang);
        // The command deck receives the stored UI state and the KPIs built above, so it matches
        // the last panel interaction.
        return ThemeShell.EnhanceStudioHtmlForWebView(popupReportHtml, "auto_dimension", GetCommandDeckHtml(lang, _uiState, catalogCount), lang);
    }

    /// <summary>
    /// Document this handler is bound to. ExecuteStudioAction refuses any other document, and
    /// AiView checks the active UI document against this one before each use.
    /// </summary>
    private Document? _document;
    /// <summary>
    /// Tracked dimension rows from the last InspectOwned call. Select and remove actions accept
    /// only ids found here, and the HTML report includes these rows.
    /// </summary>
    private List<Dictionary<string, object?>>? _ownedRows;
    /// <summary>
    /// View UniqueIds of the scope that produced _ownedRows, kept in scope order so a later action
    /// can demand exactly the same scope.
    /// </summary>
    private List<string>? _ownedViews;
    /// <summary>
    /// Dimension context captured from the pinned view when an AI proposal starts. Its JSON is
    /// compared with a fresh capture to detect geometry changes.
    /// </summary>
    private Dictionary<string, object?>? _aiSource;
    /// <summary>
    /// Current dimension-group proposal, from the network response or the deterministic rules,
    /// already validated against _aiSource.
    /// </summary>
    private List<Dictionary<string, object?>>? _aiProvider;
    /// <summary>
    /// Prepared placements waiting for ai_apply. Cleared after apply, when a poll fails, and when a
    /// new proposal starts.
    /// </summary>
    private AiDimensionPreview? _aiPreview;
    /// <summary>
    /// _aiViewUid pins the AI session to one view's UniqueId. _aiSettings holds the
    /// placement-settings JSON used to build _aiPreview, which ai_apply must match.
    /// </summary>
    private string? _aiViewUid, _aiSettings;
    /// <summary>
    /// Cancellation source of the current background request. It is disposed and replaced for each
    /// new request, and Dispose cancels it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _aiCancellation;
    /// <summary>
    /// Background analysis request. While it is non-null, other AI actions are blocked until
    /// ai_poll collects it or ai_cancel drops it.
    /// </summary>
    private System.Threading.Tasks.Task<Dictionary<string, object?>>? _aiRequest;
    /// <summary>
    /// Background model-list request. ai_poll collects it before looking at any analysis request.
    /// </summary>
    private System.Threading.Tasks.Task<List<string>>? _modelRequest;
    /// <summary>
    /// Copy of the options sent with ai_propose. ai_poll uses these, not its own payload, to
    /// prepare the preview.
    /// </summary>
    private Dictionary<string, object?>? _requestOptions;
    /// <summary>
    /// Copy of the last layout run report. review_details, the CSV/XLSX export and the HTML report
    /// all read it.
    /// </summary>
    private Dictionary<string, object?>? _lastReport;

    /// <summary>
    /// Entry point for every panel action. It checks the document, normalizes the action name and
    /// legacy payload keys, records UI state, resolves target views, then dispatches. Each branch
    /// returns JSON with ok and message. Only cancellation becomes a JSON reply here; argument and
    /// state errors thrown by the branches leave this method as exceptions.
    /// </summary>
    public string ExecuteStudioAction(ToolLaunchContext ctx, string? subAction, IDictionary<string, object?>? payload)
    {
        var lang = ThemeShell.GetUiLanguage("tr");
        var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
        
        try
        {
            // A missing context or document gives a handled failure reply instead of an exception.
            if (ctx is null || ctx.Doc is null)
            {
                var msg = isEn ? "Active Revit document was not found." : "Aktif Revit belgesi bulunamadı.";
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["ok"] = false,
                    ["message"] = msg,
                    ["status_message_tr"] = msg
                }, null, 128);
            }

            ctx.ValidateActiveDocument();
            var doc = ctx.Doc;
            var uiDoc = ctx.UiDoc;
            
            // A handler bound to one document never serves another. The first document seen stays
            // bound, and a different one raises an exception asking the user to reopen the tool.
            if (_document is not null && !Equals(_document, doc))
                throw new InvalidOperationException(isEn ? "Reopen Auto Dimension for this document." : "Bu belge için Auto Dimension aracını yeniden açın.");
            _document = doc;

            // Null becomes empty, and "  Run " becomes "run", so the matching below is exact
            // against lowercase names.
            var action = (subAction ?? "").Trim().ToLowerInvariant();
            // The payload is copied into an ordinal dictionary so aliases and the full_plan
            // presets can be written without changing the caller's payload. A null payload gives
            // an empty set.
            var opts = new Dictionary<string, object?>(payload ?? new Dictionary<string, object?>(), StringComparer.Ordinal);
            // UI state is recorded before any validation, so it is kept even when the action then
            // fails.
            UpdateUiState(opts);

            // Older key names fill the canonical keys only when the canonical key is absent and
            // the old value is non-null. A payload with only dim_type "A" gets
            // dimension_style_name "A"; an existing dimension_style_name wins.
            if (!opts.ContainsKey("dimension_style_name") && opts.TryGetValue("dim_type", out var v1) && v1 != null) opts["dimension_style_name"] = v1;
            if (!opts.ContainsKey("ai_prompt") && opts.TryGetValue("ai_instruction", out var v2) && v2 != null) opts["ai_prompt"] = v2;
            if (!opts.ContainsKey("selected_wall_types") && opts.TryGetValue("wall_types", out var v3) && v3 != null) opts["selected_wall_types"] = v3;

            // Navigation needs no service and no target-view validation, so it returns before the
            // view_ids handling below.
            if (action == "open_view" || action == "focus_element")
            {
                if (uiDoc is null) throw new InvalidOperationException(isEn ? "No active UI document." : "Aktif UI belgesi yok.");
                // Target precedence is element_id, then view_id, then the first entry of view_ids.
                var elementId = ExtractSingleTargetId(opts);
                var msg = AutoDimensionService.FocusOrOpenElementOrView(uiDoc, doc, elementId, action == "open_view", lang);
                return Json.Dumps(new Dictionary<string, object?> { ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = true, ["message"] = msg, ["status_message_tr"] = msg }, null, 128);
            }

            // The Revit selection is read once here. The scope check, the selected-walls guards
            // and text repair all use it.
            var selected = uiDoc?.Selection?.GetElementIds() ?? new List<ElementId>();
            var service = new AutoDimensionService(doc, doc.ActiveView, selected);
            
            // Single active plan. Never aggregate a residential/project pull accidentally.
            var activeViews = (doc.ActiveView != null && AutoDimensionService.IsDimensionEligibleView(doc.ActiveView))
                ? new List<View> { doc.ActiveView }
                : new List<View>();

            // Explicit view_ids replace the active-view default for non-AI, non-export actions. AI
            // actions work on their own pinned view and exports read stored reports, so they skip
            // this block.
            if (!action.StartsWith("ai_", StringComparison.Ordinal) && action != "export_csv" && action != "export_xlsx" && action != "export_html_report" && opts.TryGetValue("view_ids", out var targetViewIdsRaw))
            {
                var ids = ReadIds(targetViewIdsRaw);
                // An empty id list is an error, except for load_options, which may send none and
                // keeps the active-view default.
                if (ids.Count == 0 && action != "load_options") throw new ArgumentException(isEn ? "Select at least one target view." : "En az bir hedef görünüm seçin.");
                if (ids.Count > 0)
                {
                    // Every id must resolve to a View or the whole request fails. The order of
                    // view_ids is kept, which matters for the scope comparison of tracked rows.
                    activeViews = ids.Select(id => doc.GetElement(Ids.Create(id)) as View ?? throw new ArgumentException(isEn ? "A target view is unavailable." : "Seçili hedef görünüm bulunamadı.")).ToList();
                    // One ineligible view rejects the whole list rather than being dropped from
                    // it.
                    if (activeViews.Any(view => !AutoDimensionService.IsDimensionEligibleView(view)))
                        throw new ArgumentException(isEn ? "Choose eligible non-template target views." : "Uygun, şablon olmayan hedef plan görünümleri seçin.");
                }
            }

            // Every AI action goes to ExecuteAi except key storage and key clearing, which fall
            // through to the switch below.
            if (action.StartsWith("ai_", StringComparison.Ordinal) && action != "ai_save_key" && action != "ai_clear_key")
                return ExecuteAi(ctx!, action, opts);

            switch (action)
            {
                case "load_options":
                    // Returns stored settings, presets, styles, views and wall types. view_ids may
                    // be empty for this action.
                    return LoadOptions(doc, lang);

                case "style_spacing":
                {
                    // An empty name is passed to ResolveStyle as is. The style's text size, offset
                    // and snap in millimetres produce the paper spacing, which is returned with
                    // its summary as the hint.
                    var styleName = GetString(opts, "dimension_style_name", "");
                    var styleType = service.ResolveStyle(styleName);
                    var metrics = DimensionReferences.ExtractStyleTextMetrics(doc, styleType);
                    var recommendation = AutoDimensionGeometry.PaperSpacingRecommendation(
                        metrics["text_size_mm"], metrics["text_offset_mm"], metrics["snap_mm"]);
                    var summary = Convert.ToString(recommendation["summary"], System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    var spacingMsg = (isEn ? "Recommended style spacing: " : "Önerilen stil kağıt aralığı: ") + summary;
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["row_spacing_mode_index"] = 1,
                        ["paper_spacing_mm"] = recommendation["paper_mm"],
                        ["spacing_hint"] = summary,
                        ["message"] = spacingMsg,
                        ["status_message_tr"] = spacingMsg
                    }, null, 128);
                }

                case "check_scope":
                {
                    // The wall-type filter applies only when enabled. A plain string in
                    // selected_wall_types reads as an empty list in ReadStrings, so enabling the
                    // filter with one raises the "select at least one" error.
                    var selectedOnly = GetBool(opts, "selected_walls_only", false);
                    var directionMode = GetString(opts, "direction_mode", "all");
                    var wallTypeFilterActive = GetBool(opts, "wall_type_filter_enabled", false);
                    var wallTypeSet = wallTypeFilterActive
                        ? new HashSet<string>(ReadStrings(opts.TryGetValue("selected_wall_types", out var tv) ? tv : null), StringComparer.Ordinal)
                        : null;
                    if (wallTypeSet is not null && wallTypeSet.Count == 0)
                        throw new ArgumentException(isEn
                            ? "Select at least one wall type when the wall type filter is enabled."
                            : "Duvar tipi filtresi açıkken en az bir duvar tipi seçin.");
                    // Progress and cancellation are passed straight through from the context, with
                    // no rescaling.
                    var report = service.InspectViewWallScope(
                        activeViews,
                        selectedOnly,
                        wallTypeSet,
                        directionMode,
                        (cur, tot, msg) => ctx.ReportProgress(cur, tot, msg),
                        () => ctx.IsCancelled);
                    var measuredWalls = report.TryGetValue("measured_wall_count", out var mw)
                        ? Convert.ToInt32(mw, System.Globalization.CultureInfo.InvariantCulture)
                        : 0;
                    // With selected-walls scope, either an empty Revit selection or a selection
                    // with nothing measurable returns ok false. The reply still carries the counts
                    // so the panel can show them.
                    if (selectedOnly && (selected.Count == 0 || measuredWalls == 0))
                    {
                        var noSelWallsMsg = isEn
                            ? "No measurable walls are selected in Revit for the chosen view scope. Select walls or switch scope to Current View."
                            : "Seçili görünüm kapsamında ölçülebilir seçili duvar yok. Revit'te duvar seçin veya kapsamı Aktif Görünüm yapın.";
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["measured_wall_count"] = measuredWalls,
                            ["context_wall_count"] = report["context_wall_count"],
                            ["view_count"] = report["view_count"],
                            ["issue_count"] = report["rejected_wall_count"],
                            ["message"] = noSelWallsMsg,
                            ["status_message_tr"] = noSelWallsMsg
                        }, null, 128);
                    }
                    // Falls back to an English constant when the report has no summary text.
                    var checkMsg = report.TryGetValue("summary_text", out var st) ? (Convert.ToString(st, System.Globalization.CultureInfo.InvariantCulture) ?? "") : "Scope checked.";
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["message"] = checkMsg,
                        ["status_message_tr"] = checkMsg,
                        ["measured_wall_count"] = report["measured_wall_count"],
                        ["context_wall_count"] = report["context_wall_count"],
                        ["view_count"] = report["view_count"],
                        ["issue_count"] = report["rejected_wall_count"]
                    }, null, 128);
                }

                case "test_layout":
                case "preview_layout":
                {
                    // Every layout branch has this guard: with selected-walls scope and an empty
                    // selection, it fails before the service runs.
                    if (GetBool(opts, "selected_walls_only", false) && selected.Count == 0)
                    {
                        var emptyWallMsg = isEn
                            ? "Select at least one wall in Revit when scope is set to Selected walls."
                            : "Kapsam 'Seçili Duvarlar' iken Revit'te en az bir duvar seçin.";
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["message"] = emptyWallMsg,
                            ["status_message_tr"] = emptyWallMsg
                        }, null, 128);
                    }
                    // Run gets true here and false in run and full_plan; the progress text calls
                    // this a dry-run preview. The total is clamped to at least 1 for the progress
                    // bar.
                    var report = service.Run(activeViews, opts, true, (cur, tot, msg) => ctx.ReportProgress(cur, Math.Max(1, tot), msg), () => ctx.IsCancelled);
                    // The report is copied so review_details and export read this run. Settings
                    // are saved only after Run returns, so a failed or cancelled run saves
                    // nothing.
                    _lastReport = new Dictionary<string, object?>(report, StringComparer.Ordinal);
                    SaveSettings(opts);
                    ctx.ReportProgress(95, 100, isEn ? "Rendering dry-run preview report..." : "Önizleme raporu oluşturuluyor...");
                    // Null values are dropped before rendering; the message text comes from the
                    // full report.
                    var reportHtml = AutoDimensionGeometry.RenderAutoDimensionHtmlReport(ToNonNullDict(report), true, lang);
                    var outputMsg = AutoDimensionService.FormatDimensionOutputReport(report, true);
                    // ok mirrors the report's success flag. Absent counts fall back to 0, and an
                    // absent view_count to the number of target views.
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = GetBool(report, "success", false),
                        ["message"] = outputMsg,
                        ["status_message_tr"] = outputMsg,
                        ["created_count"] = report.TryGetValue("created_count", out var v) ? v : 0,
                        ["measured_wall_count"] = report.TryGetValue("measured_wall_count", out var w) ? w : 0,
                        ["view_count"] = report.TryGetValue("view_count", out var c) ? c : activeViews.Count,
                        ["issue_count"] = report.TryGetValue("issue_count", out var i) ? i : 0,
                        ["report_html"] = reportHtml
                    }, null, 128);
                }

                case "full_plan":
                {
                    if (GetBool(opts, "selected_walls_only", false) && selected.Count == 0)
                    {
                        var emptyWallMsg = isEn
                            ? "Select at least one wall in Revit when scope is set to Selected walls."
                            : "Kapsam 'Seçili Duvarlar' iken Revit'te en az bir duvar seçin.";
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["message"] = emptyWallMsg,
                            ["status_message_tr"] = emptyWallMsg
                        }, null, 128);
                    }
                    // full_plan forces these layout switches whatever the payload says. Because
                    // they are written into opts, they are also what SaveSettings stores;
                    // layout_method "architectural" persists method_index 1.
                    opts["layout_family_index"] = 0;
                    opts["layout_method"] = "architectural";
                    opts["include_detail"] = true;
                    opts["include_overall"] = true;
                    opts["include_bays"] = true;
                    opts["include_facade_overall"] = true;
                    opts["include_grids"] = true;
                    opts["smart_curation"] = true;
                    opts["continuous_chains"] = true;

                    // Same Run call as in run, but with the forced preset options above.
                    var report = service.Run(activeViews, opts, false, (cur, tot, msg) => ctx.ReportProgress(cur, Math.Max(1, tot), msg), () => ctx.IsCancelled);
                    _lastReport = new Dictionary<string, object?>(report, StringComparer.Ordinal);
                    // Revealing the result is best effort: a failure is added to the report as
                    // navigation_error and the reply still goes out. _lastReport was copied just
                    // before, so the stored copy lacks that key.
                    if (uiDoc != null) { try { AutoDimensionService.RevealOverview(uiDoc, report); } catch (Exception revealEx) { report["navigation_error"] = revealEx.Message; } }
                    SaveSettings(opts);
                    ctx.ReportProgress(95, 100, isEn ? "Preparing full architectural plan report..." : "Tam plan raporu hazırlanıyor...");
                    var reportHtml = AutoDimensionGeometry.RenderAutoDimensionHtmlReport(ToNonNullDict(report), false, lang);
                    var outputMsg = AutoDimensionService.FormatDimensionOutputReport(report, false);
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = GetBool(report, "success", false),
                        ["message"] = outputMsg,
                        ["status_message_tr"] = outputMsg,
                        ["created_count"] = report.TryGetValue("created_count", out var v) ? v : 0,
                        ["measured_wall_count"] = report.TryGetValue("measured_wall_count", out var w) ? w : 0,
                        ["view_count"] = report.TryGetValue("view_count", out var c) ? c : activeViews.Count,
                        ["issue_count"] = report.TryGetValue("issue_count", out var i) ? i : 0,
                        ["report_html"] = reportHtml
                    }, null, 128);
                }

                case "create_dimensions":
                case "run":
                {
                    // Same flow as full_plan, except the payload options are used exactly as sent.
                    if (GetBool(opts, "selected_walls_only", false) && selected.Count == 0)
                    {
                        var emptyWallMsg = isEn
                            ? "Select at least one wall in Revit when scope is set to Selected walls."
                            : "Kapsam 'Seçili Duvarlar' iken Revit'te en az bir duvar seçin.";
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["message"] = emptyWallMsg,
                            ["status_message_tr"] = emptyWallMsg
                        }, null, 128);
                    }
                    // A non-preview run with the payload options; the report and settings are kept
                    // as in the other layout branches.
                    var report = service.Run(activeViews, opts, false, (cur, tot, msg) => ctx.ReportProgress(cur, Math.Max(1, tot), msg), () => ctx.IsCancelled);
                    _lastReport = new Dictionary<string, object?>(report, StringComparer.Ordinal);
                    if (uiDoc != null) { try { AutoDimensionService.RevealOverview(uiDoc, report); } catch (Exception revealEx) { report["navigation_error"] = revealEx.Message; } }
                    SaveSettings(opts);
                    ctx.ReportProgress(95, 100, isEn ? "Preparing dimensioning report..." : "Ölçülendirme raporu hazırlanıyor...");
                    var reportHtml = AutoDimensionGeometry.RenderAutoDimensionHtmlReport(ToNonNullDict(report), false, lang);
                    var outputMsg = AutoDimensionService.FormatDimensionOutputReport(report, false);
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = GetBool(report, "success", false),
                        ["message"] = outputMsg,
                        ["status_message_tr"] = outputMsg,
                        ["created_count"] = report.TryGetValue("created_count", out var v) ? v : 0,
                        ["measured_wall_count"] = report.TryGetValue("measured_wall_count", out var w) ? w : 0,
                        ["view_count"] = report.TryGetValue("view_count", out var c) ? c : activeViews.Count,
                        ["issue_count"] = report.TryGetValue("issue_count", out var i) ? i : 0,
                        ["report_html"] = reportHtml
                    }, null, 128);
                }

                case "review_details":
                {
                    // Needs a stored report whose issues value is a sequence. A List of
                    // dictionaries qualifies through IEnumerable covariance.
                    if (_lastReport is null || !_lastReport.TryGetValue("issues", out var issueValue) || issueValue is not IEnumerable<object> issueItems)
                    {
                        var noReviewMsg = isEn ? "Run Test Layout or Create Dimensions first to inspect diagnostic details." : "Tanısal detayları görmek için önce Test Yerleşimi veya Ölçüleri Oluştur çalıştırın.";
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["message"] = noReviewMsg,
                            ["status_message_tr"] = noReviewMsg
                        }, null, 128);
                    }
                    // Entries that are not string-keyed dictionaries are skipped.
                    var issues = issueItems.OfType<IDictionary<string, object?>>().ToList();
                    // No issues returns ok true without touching the Revit selection.
                    if (issues.Count == 0)
                    {
                        var cleanMsg = isEn ? "No skipped or unsupported diagnostic items in the latest run." : "Son çalıştırmada atlanan veya desteklenmeyen tanısal kayıt yok.";
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = true,
                            ["issues"] = issues,
                            ["message"] = cleanMsg,
                            ["status_message_tr"] = cleanMsg
                        }, null, 128);
                    }

                    // Ids come from each issue's source_ids and element_id_text, without
                    // duplicates and limited to elements still in the document.
                    var highlightIds = CollectIssueElementIds(doc, issues);
                    if (uiDoc != null && highlightIds.Count > 0)
                    {
                        // Replaces the Revit selection. When no ids resolve, the current selection
                        // stays as it is.
                        uiDoc.Selection.SetElementIds(highlightIds);
                    }

                    var reviewMsg = isEn
                        ? string.Format(CultureInfo.InvariantCulture, "{0} diagnostic item(s); selected {1} related element(s) in Revit.", issues.Count, highlightIds.Count)
                        : string.Format(CultureInfo.InvariantCulture, "{0} tanısal kayıt; Revit'te {1} ilgili eleman seçildi.", issues.Count, highlightIds.Count);
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["issues"] = issues,
                        ["selected_count"] = highlightIds.Count,
                        ["message"] = reviewMsg,
                        ["status_message_tr"] = reviewMsg
                    }, null, 128);
                }

                case "export_xlsx":
                case "export_csv":
                {
                    // Both formats share one path; the format decides the file extension and the
                    // export writer.
                    var fmt = action == "export_xlsx" ? "xlsx" : "csv";
                    ctx.ReportProgress(1, 3, isEn ? "Preparing export rows..." : "Dışa aktarma satırları hazırlanıyor...");
                    // Exports need a stored run report; without one nothing is written.
                    if (_lastReport is null)
                    {
                        var noExportMsg = isEn ? "Run Test Layout or Create Dimensions first to export rows." : "Dışa aktarma için önce Test Yerleşimi veya Ölçüleri Oluştur çalıştırın.";
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["message"] = noExportMsg,
                            ["status_message_tr"] = noExportMsg
                        }, null, 128);
                    }
                    // Rows come from the stored report with nulls removed. An empty row set fails
                    // without writing a file.
                    var rows = AutoDimensionGeometry.ExportAutoDimensionCsvRows(ToNonNullDict(_lastReport));
                    if (rows.Count == 0)
                    {
                        var emptyExportMsg = isEn ? "No created dimension or diagnostic rows in the latest report to export." : "Son raporda dışa aktarılacak ölçü veya tanısal satır yok.";
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["message"] = emptyExportMsg,
                            ["status_message_tr"] = emptyExportMsg
                        }, null, 128);
                    }

                    // Path precedence: payload export_path, then path (both trimmed), else a
                    // timestamped file in the user exports directory. The raw payload holds the
                    // same values as opts for these keys.
                    var requestedPath = string.Empty;
                    if (payload is not null && payload.TryGetValue("export_path", out var pv) && pv is not null)
                        requestedPath = (Convert.ToString(pv, CultureInfo.InvariantCulture) ?? "").Trim();
                    if (requestedPath.Length == 0 && payload is not null && payload.TryGetValue("path", out var pv2) && pv2 is not null)
                        requestedPath = (Convert.ToString(pv2, CultureInfo.InvariantCulture) ?? "").Trim();
                    var outPath = requestedPath.Length > 0
                        ? requestedPath
                        : Path.Combine(Veltavex.Shared.Core.UserConfig.UserDirectory("exports"), $"auto_dimension_report_{DateTime.Now:yyyyMMdd_HHmmss}.{fmt}");
                    // Creates the target folder if needed. A bare file name resolves against the
                    // current directory through GetFullPath.
                    var parent = Path.GetDirectoryName(Path.GetFullPath(outPath));
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    // A six-column header and one sheet name. Each row is copied into an ordinal
                    // dictionary.
                    var reportPayload = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["headers"] = new List<string> { "Category", "View", "Kind", "DimensionId", "Segments", "Detail" },
                        ["rows"] = rows.Select(r => r.ToDictionary(k => k.Key, k => k.Value, StringComparer.Ordinal)).ToList(),
                        ["sheet_name"] = "Auto Dimension"
                    };
                    ctx.ReportProgress(2, 3, isEn ? "Writing " + fmt.ToUpperInvariant() + " report..." : fmt.ToUpperInvariant() + " dosyası dışa aktarılıyor...");
                    var result = Veltavex.Shared.Reports.ReportExport.ExportReport(reportPayload, outPath, fmt);
                    // Success is judged only by the result containing "path".
                    var ok = result.ContainsKey("path");
                    var path = ok ? Convert.ToString(result["path"]) ?? outPath : outPath;
                    var exportMsg = ok ? (isEn ? $"Exported {rows.Count} row(s) to {path}" : $"{rows.Count} satır dışa aktarıldı: {path}") : (isEn ? "Failed to export " + fmt.ToUpperInvariant() + " report." : fmt.ToUpperInvariant() + " raporu dışa aktarılamadı.");
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = ok,
                        ["handled"] = true,
                        ["path"] = path,
                        ["export_path"] = path,
                        ["message"] = exportMsg,
                        ["status_message_tr"] = exportMsg
                    }, null, 128);
                }

                case "export_html_report":
                {
                    // Works with or without a stored run; no report gives an empty report body.
                    // The dry-run flag and any tracked rows from the last inspection are passed to
                    // the renderer.
                    ctx.ReportProgress(1, 3, isEn ? "Rendering printable executive HTML report..." : "Yazdırılabilir yönetici HTML raporu hazırlanıyor...");
                    // Local-time timestamp in the file name, so successive reports do not
                    // overwrite each other unless they fall in the same second.
                    var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                    var outPath = Path.Combine(Veltavex.Shared.Core.UserConfig.UserDirectory("reports"), "Auto_Dimension_Report_" + ts + ".html");
                    var isDryRun = _lastReport is not null && GetBool(_lastReport, "dry_run", false);
                    var html = AnnotationReportHtml.Render(
                        _lastReport is not null ? ToNonNullDict(_lastReport) : new Dictionary<string, object?>(),
                        doc.Title ?? "Revit BIM Model",
                        isDryRun, _ownedRows, lang);
                    // Written through UserConfig.AtomicWrite. The reply says ok true whenever the
                    // write returns.
                    Veltavex.Shared.Core.UserConfig.AtomicWrite(outPath, html);
                    ctx.ReportProgress(3, 3, isEn ? "Printable report saved." : "Yazdırılabilir rapor kaydedildi.");
                    var exportMsg = isEn ? "Printable HTML executive report saved: " + outPath : "Yazdırılabilir HTML yönetici raporu kaydedildi: " + outPath;
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["handled"] = true,
                        ["path"] = outPath,
                        ["export_path"] = outPath,
                        ["message"] = exportMsg,
                        ["status_message_tr"] = exportMsg
                    }, null, 128);
                }

                case "audit_drawing":
                case "check_drawing":
                {
                    // Audits the target views with the payload options; progress totals are
                    // clamped to at least 1.
                    var audit = service.AuditCurrentDrawing(activeViews, opts,
                        (cur, tot, msg) => ctx.ReportProgress(cur, Math.Max(1, tot), msg),
                        () => ctx.IsCancelled);
                    // The audit is returned whole under audit. Its status_text, or an empty
                    // string, becomes the message.
                    var auditMsg = audit.TryGetValue("status_text", out var sv) ? (Convert.ToString(sv, CultureInfo.InvariantCulture) ?? "") : "";
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["message"] = auditMsg,
                        ["status_message_tr"] = auditMsg,
                        ["audit"] = audit
                    }, null, 128);
                }

                case "repair_text":
                case "fix_text":
                {
                    ctx.ReportProgress(1, 2, isEn ? "Repairing dimension text overlaps..." : "Ölçü metin yerleşimleri onarılıyor...");
                    // Repairs text of tracked dimensions in the target views, also passing the
                    // current Revit selection.
                    var result = service.RepairTrackedText(activeViews, selected);
                    ctx.ReportProgress(2, 2, isEn ? "Dimension text repair complete." : "Ölçü metin onarımı tamamlandı.");
                    var cleanMsg = result.TryGetValue("status_text", out var sv) ? (Convert.ToString(sv, CultureInfo.InvariantCulture) ?? "") : "";
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["message"] = cleanMsg,
                        ["status_message_tr"] = cleanMsg
                    }, null, 128);
                }

                case "inspect_owned":
                {
                    // Caches the rows together with the ordered scope, so select and remove can
                    // later confirm they act on this same inspection.
                    var rows = DimensionIdentity.InspectOwned(doc, activeViews, () => ctx.IsCancelled);
                    _ownedRows = rows;
                    _ownedViews = activeViews.Select(view => view.UniqueId).ToList();
                    var inspectMsg = isEn ? string.Format(CultureInfo.InvariantCulture, "{0} tracked algorithm dimension row(s) found.", rows.Count) : string.Format(CultureInfo.InvariantCulture, "{0} izlenen algoritma ölçü satırı bulundu.", rows.Count);
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["count"] = rows.Count,
                        ["owned_rows"] = OwnedRowsForUi(rows),
                        ["message"] = inspectMsg,
                        ["status_message_tr"] = inspectMsg
                    }, null, 128);
                }

                case "delete_latest_run":
                {
                    // Inspects again rather than reading the cache, so the batch is chosen from
                    // the current document state, and the cache is refreshed.
                    var rows = DimensionIdentity.InspectOwned(doc, activeViews, () => ctx.IsCancelled);
                    _ownedRows = rows;
                    _ownedViews = activeViews.Select(view => view.UniqueId).ToList();
                    // Remove only the most recent same-scope track batch that is fully inspectable and unchanged.
                    var latestRemovable = SelectLatestRemovableRunRows(rows);
                    if (latestRemovable.Count == 0)
                    {
                        var noLatestMsg = isEn ? "No removable unchanged tracked algorithm runs found in the selected view(s)." : "Seçili görünüm(ler)de kaldırılabilir değişmemiş son çalıştırma bulunmadı.";
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["owned_rows"] = OwnedRowsForUi(rows),
                            ["message"] = noLatestMsg,
                            ["status_message_tr"] = noLatestMsg
                        }, null, 128);
                    }
                    // Confirmation is checked only after a removable batch exists. An empty scope
                    // therefore answers ok false instead of throwing.
                    if (!GetBool(opts, "confirm_remove", false))
                        throw new ArgumentException(isEn ? "Confirm removal of the latest unchanged tracked run." : "Son değişmemiş izlenen çalıştırmanın silinmesini onaylayın.");
                    // dimension_id is read as a 64-bit id for each row of the chosen batch.
                    var ids = latestRemovable.Select(r => Convert.ToInt64(r["dimension_id"], CultureInfo.InvariantCulture)).ToList();
                    var result = DimensionIdentity.ApplyRemove(doc, ids, activeViews, latestRemovable);
                    // Inspects again after removal so the cached rows and the returned list match
                    // the document.
                    _ownedRows = DimensionIdentity.InspectOwned(doc, activeViews, () => ctx.IsCancelled);
                    var latestMsg = Convert.ToString(result["message"], CultureInfo.InvariantCulture) ?? "";
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["message"] = latestMsg,
                        ["status_message_tr"] = latestMsg,
                        ["owned_rows"] = OwnedRowsForUi(_ownedRows)
                    }, null, 128);
                }

                case "select_owned":
                case "remove_owned":
                case "delete_owned":
                {
                    // Ids of the rows checked in the panel. An empty or "__NONE__" value is
                    // rejected.
                    var ids = ReadIds(opts.TryGetValue("owned_ids", out var oid) ? oid : null);
                    if (ids.Count == 0)
                        throw new ArgumentException(isEn ? "Check at least one tracked dimension row." : "En az bir izlenen ölçü satırı işaretleyin.");
                    // The cached rows must come from the same views in the same order. An
                    // inspection of [A, B] does not cover a request whose scope is [B, A] or [A].
                    if (_ownedRows is null || _ownedViews is null || !_ownedViews.SequenceEqual(activeViews.Select(view => view.UniqueId)))
                        throw new InvalidOperationException(isEn ? "Inspect tracked rows for this exact scope first." : "Önce bu kapsam için izlenen ölçüleri listeleyin.");
                    // Every checked id must be among the cached rows. For example, ids {10, 11}
                    // with only 10 cached gives 1 ≠ 2, and the request fails rather than acting on
                    // part of it.
                    var selectedRows = _ownedRows.Where(row => ids.Contains(Convert.ToInt64(row["dimension_id"], CultureInfo.InvariantCulture))).ToList();
                    if (selectedRows.Count != ids.Count)
                        throw new ArgumentException(isEn ? "A checked dimension was not part of the retained review." : "İşaretli bir ölçü mevcut listede bulunmadı.");
                    // Selecting needs no confirmation. remove_owned and delete_owned behave the
                    // same and both need confirm_remove.
                    if (action == "select_owned")
                    {
                        if (uiDoc is null) throw new InvalidOperationException(isEn ? "No active UI document." : "Aktif UI belgesi yok.");
                        uiDoc.Selection.SetElementIds(ids.Select(id => Ids.Create(id)).ToList());
                        var selMsg = isEn ? $"Selected {ids.Count} tracked row(s)." : $"{ids.Count} izlenen satır seçildi.";
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = true,
                            ["message"] = selMsg,
                            ["status_message_tr"] = selMsg
                        }, null, 128);
                    }
                    if (!GetBool(opts, "confirm_remove", false))
                        throw new ArgumentException(isEn ? "Confirm removal of the exact checked unchanged rows." : "İşaretli değişmemiş satırların silinmesini onaylayın.");
                    // Removal gets both the ids and the cached rows for them, then the cache is
                    // rebuilt from the document.
                    var result = DimensionIdentity.ApplyRemove(doc, ids, activeViews, selectedRows);
                    _ownedRows = DimensionIdentity.InspectOwned(doc, activeViews, () => ctx.IsCancelled);
                    var finalMsg = Convert.ToString(result["message"], CultureInfo.InvariantCulture) ?? "";
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["message"] = finalMsg,
                        ["status_message_tr"] = finalMsg,
                        ["owned_rows"] = OwnedRowsForUi(_ownedRows)
                    }, null, 128);
                }

                case "ai_save_key":
                {
                    // Key storage is handled here, not in ExecuteAi, so it works even while an AI
                    // request is pending.
                    var (success, msg) = GeminiCredentials.ReplaceApiKey(GetString(opts, "api_key", ""));
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = success,
                        ["message"] = msg,
                        ["status_message_tr"] = msg
                    }, null, 128);
                }
                case "ai_clear_key":
                {
                    var (success, msg) = GeminiCredentials.ClearApiKey();
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = success,
                        ["message"] = msg,
                        ["status_message_tr"] = msg
                    }, null, 128);
                }

                // Unknown actions return ok false rather than throwing.
                default:
                    var unkMsg = (isEn ? "Unknown action: " : "Bilinmeyen işlem: ") + action;
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = false,
                        ["message"] = unkMsg,
                        ["status_message_tr"] = unkMsg
                    }, null, 128);
            }
        }
        catch (OperationCanceledException ocex)
        {
            // Cancellation raised by progress callbacks or services becomes a handled reply with
            // cancelled true. It uses the exception text when there is one.
            var cancelMsg = string.IsNullOrWhiteSpace(ocex.Message)
                ? (isEn ? "Operation cancelled by user." : "İşlem kullanıcı tarafından durduruldu.")
                : ocex.Message;
            return Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["handled"] = true,
                ["cmd"] = "tool_action",
                ["ok"] = false,
                ["cancelled"] = true,
                ["message"] = cancelMsg,
                ["status_message_tr"] = cancelMsg
            }, null, 128);
        }
    }

    /// <summary>
    /// Returns the first positive id, checking element_id, then view_id, then view_ids. A zero or
    /// unreadable value (SafeValue falls back to 0) moves on to the next key, so element_id 0 with
    /// view_id 42 yields 42. Invalid view_ids text throws from ReadIds.
    /// </summary>
    private static long ExtractSingleTargetId(IDictionary<string, object?> opts)
    {
        if (opts.TryGetValue("element_id", out var eid))
        {
            var id = Ids.SafeValue(eid, 0);
            if (id > 0) return id;
        }
        if (opts.TryGetValue("view_id", out var vid))
        {
            var id = Ids.SafeValue(vid, 0);
            if (id > 0) return id;
        }
        if (opts.TryGetValue("view_ids", out var vids))
        {
            var ids = ReadIds(vids);
            if (ids.Count > 0) return ids[0];
        }
        throw new ArgumentException("Provide a valid positive element or view identifier.");
    }

    /// <summary>
    /// Persists every default-settings key present in the options, then derives index settings from
    /// text options, and saves once at the end.
    /// </summary>
    private static void SaveSettings(IDictionary<string, object?> options)
    {
        var manager = AutoDimensionConfig.CreateConfigManager();
        foreach (var key in AutoDimensionConfig.DefaultSettings().Keys)
        {
            if (options.TryGetValue(key, out var value)) manager.SetSetting(key, value);
        }
        // layout_method "local" maps to 0; any other value, including the default, maps to 1.
        manager.SetSetting("method_index", GetString(options, "layout_method", "architectural") == "local" ? 0 : 1);
        // Stores the index in the listed order, so "vertical" gives 2; an unlisted value gives -1
        // from Array.IndexOf. If the defaults also list these index keys, these later writes win.
        manager.SetSetting("direction_index", Array.IndexOf(new[] { "all", "horizontal", "vertical" }, GetString(options, "direction_mode", "all")));
        manager.SetSetting("opening_reference_mode_index", Array.IndexOf(new[] { "jambs", "center", "both" }, GetString(options, "opening_reference_mode", "jambs")));
        // wall_side "internal" gives 1; anything else, including the default "external", gives 0.
        manager.SetSetting("face_index", GetString(options, "wall_side", "external") == "internal" ? 1 : 0);
        manager.Save();
    }

    /// <summary>
    /// Latest track batch must be unchanged, same scope, and fully inspectable; never guesses across mixed runs.
    /// </summary>
    private static List<Dictionary<string, object?>> SelectLatestRemovableRunRows(IEnumerable<Dictionary<string, object?>> ownedRows)
    {
        // Groups rows by run_uid and tracks the highest dimension id seen per run. For example,
        // run A with ids 100 and 105 and run B with 103: A has max 105, so A is latest. If any row
        // of A is not removable, the result is empty and B is not used instead.
        var byBatch = new Dictionary<string, (long MaxId, List<Dictionary<string, object?>> Rows)>(StringComparer.Ordinal);
        foreach (var row in ownedRows)
        {
            // Every tracked row joins its run, removable or not, so a changed row keeps its run from
            // being chosen in part and an older run from standing in for it.
            if (row.TryGetValue("record", out var rec) && rec is not null)
            {
                // Rows with no record, a blank record, a record that is not a JSON object, or no
                // run_uid are left out of every batch.
                var recVal = Convert.ToString(rec, System.Globalization.CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(recVal))
                {
                    var recObj = Json.Parse(recVal) as IDictionary<string, object?>;
                    var runUid = recObj != null && recObj.TryGetValue("run_uid", out var u) ? (Convert.ToString(u, System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim() : "";
                    if (runUid.Length != 0)
                    {
                        // An absent dimension_id counts as 0.
                        var id = row.TryGetValue("dimension_id", out var did) ? Convert.ToInt64(did, System.Globalization.CultureInfo.InvariantCulture) : 0L;
                        if (!byBatch.TryGetValue(runUid, out var entry))
                            entry = (id, new List<Dictionary<string, object?>>());
                        else if (id > entry.MaxId)
                            entry = (id, entry.Rows);
                        // Rows is a list shared by reference, so rows added after the tuple is
                        // replaced still land in the same list.
                        entry.Rows.Add(row);
                        byBatch[runUid] = entry;
                    }
                }
            }
        }
        // No batch at all gives an empty list.
        if (byBatch.Count == 0) return new List<Dictionary<string, object?>>();
        // The latest run is the one that holds the highest dimension id.
        var latest = byBatch.Values.OrderByDescending(b => b.MaxId).First().Rows;
        // removable must be the boolean true. A string "true" or an absent flag makes the whole
        // batch non-removable.
        return latest.All(row => row.TryGetValue("removable", out var rm) && rm is bool ok && ok) ? latest : new List<Dictionary<string, object?>>();
    }

    /// <summary>
    /// Gathers distinct, positive element ids named by diagnostic issues and returns only those
    /// that resolve in the document, in order of first appearance.
    /// </summary>
    private static List<ElementId> CollectIssueElementIds(Document? doc, IEnumerable<IDictionary<string, object?>> issues)
    {
        var collected = new System.Collections.Generic.List<ElementId>();
        var seen = new System.Collections.Generic.HashSet<long>();

        // Skips non-positive and already-seen ids. An id is marked seen before the lookup, so one
        // absent from the document is not looked up again.
        void TryAdd(long id)
        {
            if (id <= 0 || !seen.Add(id)) return;
            var eid = Ids.Create(id);
            if (doc?.GetElement(eid) is not null) collected.Add(eid);
        }

        foreach (var issue in issues)
        {
            // Strings are excluded so a text value is not enumerated character by character.
            // Unreadable entries are skipped by the empty catch.
            if (issue.TryGetValue("source_ids", out var sidObj) && sidObj is System.Collections.IEnumerable sidList && sidObj is not string)
            {
                foreach (var sid in sidList)
                {
                    try { TryAdd(Ids.Value(sid)); }
                    catch { }
                }
            }
            if (issue.TryGetValue("element_id_text", out var txt) && txt is not null)
            {
                // Parsed ids are added; the invalid parts reported by ParseBatchText are ignored
                // here.
                var (batchIds, _) = Ids.ParseBatchText(Convert.ToString(txt, System.Globalization.CultureInfo.InvariantCulture) ?? "");
                foreach (var x in batchIds) TryAdd(x);
            }
        }
        return collected;
    }

    /// <summary>
    /// Copy without null values. A null source gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, object?> ToNonNullDict(Dictionary<string, object?> src)
    {
        var res = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (src is not null)
        {
            foreach (var kv in src)
            {
                if (kv.Value is not null) res[kv.Key] = kv.Value;
            }
        }
        return res;
    }

    /// <summary>
    /// Accepts a bool, or text that bool.TryParse reads, such as "True" or " false ". Numbers such
    /// as 1 do not parse and give the fallback, as do null values and absent keys.
    /// </summary>
    private static bool GetBool(IDictionary<string, object?> dict, string key, bool fallback)
    {
        if (dict is not null && dict.TryGetValue(key, out var val) && val is not null)
        {
            if (val is bool b) return b;
            if (bool.TryParse(Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture), out var parsed)) return parsed;
        }
        return fallback;
    }

    /// <summary>
    /// Non-null values are converted with the invariant culture, so 1500.5 gives "1500.5".
    /// </summary>
    private static string GetString(IDictionary<string, object?> dict, string key, string fallback)
    {
        if (dict is not null && dict.TryGetValue(key, out var val) && val is not null)
            return Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture) ?? fallback;
        return fallback;
    }

    /// <summary>
    /// Nested ui_state is applied first and top-level keys second, so a top-level value wins when
    /// both are sent. Null values never clear a stored key.
    /// </summary>
    private void UpdateUiState(IDictionary<string, object?>? payload)
    {
        if (payload is null) return;
        if (payload.TryGetValue("ui_state", out var uiRaw) && uiRaw is IDictionary<string, object?> uiDict)
        {
            foreach (var k in UiStateKeys)
            {
                if (uiDict.TryGetValue(k, out var v) && v is not null)
                    _uiState[k] = v;
            }
        }
        // Keep top-level mirrors in sync so catalog paint matches last interaction.
        foreach (var k in UiStateKeys)
        {
            if (payload.TryGetValue(k, out var v) && v is not null)
                _uiState[k] = v;
        }
    }

    /// <summary>
    /// Cancels and releases any pending AI request and drops the cached AI, tracked-row and report
    /// state. ai_cancel calls it too, so afterwards the handler keeps working with _document still
    /// bound.
    /// </summary>
    public void Dispose() { _aiCancellation?.Cancel(); _aiCancellation?.Dispose(); _aiCancellation = null; _aiRequest = null; _modelRequest = null; _aiPreview = null; _aiSource = null; _aiProvider = null; _aiViewUid = null; _ownedRows = null; _lastReport = null; }

    /// <summary>
    /// A sequence drops nulls and the "__NONE__" marker and removes duplicates, keeping first
    /// order. Text that is blank or the marker gives an empty list; otherwise any invalid token
    /// rejects the whole text.
    /// </summary>
    private static List<long> ReadIds(object? raw)
    {
        if (raw is System.Collections.IEnumerable items && raw is not string)
            return items.Cast<object?>().Where(item => item is not null && !string.Equals(Convert.ToString(item, CultureInfo.InvariantCulture)?.Trim(), "__NONE__", StringComparison.OrdinalIgnoreCase)).Select(Ids.Value).Distinct().ToList();
        var text = Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "";
        if (string.Equals(text.Trim(), "__NONE__", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(text)) return new List<long>();
        var (ids, invalid) = Ids.ParseBatchText(text);
        if (invalid.Count > 0) throw new ArgumentException("Invalid selected identifiers.");
        return ids;
    }

    /// <summary>
    /// Only sequences are read; a single string, even a comma list, gives an empty list. Items are
    /// trimmed, and empty items and the "__NONE__" marker are dropped.
    /// </summary>
    private static List<string> ReadStrings(object? raw)
    {
        if (raw is not System.Collections.IEnumerable items || raw is string) return new List<string>();
        return items.Cast<object?>()
            .Select(item => Convert.ToString(item, CultureInfo.InvariantCulture)?.Trim() ?? "")
            .Where(value => value.Length > 0 && !string.Equals(value, "__NONE__", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Projects each tracked row onto the short keys the panel table uses. The indexers require
    /// every listed key in every row.
    /// </summary>
    private static List<Dictionary<string, object?>> OwnedRowsForUi(IEnumerable<Dictionary<string, object?>> rows)
        => rows.Select(row => new Dictionary<string, object?>
        {
            ["id"] = row["dimension_id_text"],
            ["view"] = row["view_name"],
            ["style"] = row["style_name"],
            ["kind"] = row["row_kind"],
            ["segments"] = row["segment_count"],
            ["status"] = row["status"],
            ["removable"] = row["removable"]
        }).ToList();

    /// <summary>
    /// Gathers everything the panel needs to fill its controls: stored settings over defaults,
    /// presets, the spacing hint, styles, eligible views, wall types, the credential source text
    /// and the stored UI state.
    /// </summary>
    private string LoadOptions(Document doc, string lang)
    {
        var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
        // Two collectors are needed because OfClass narrows the collector it is called on, so
        // sharing one would combine the view and wall-type filters. using disposes both.
        using var viewCollector = new FilteredElementCollector(doc);
        using var wallCollector = new FilteredElementCollector(doc);
        var settings = AutoDimensionConfig.DefaultSettings();
        var configManager = AutoDimensionConfig.CreateConfigManager();
        // Each default is replaced by the stored value, with the default as fallback, so keys
        // absent from storage keep their defaults.
        foreach (var key in settings.Keys.ToList()) settings[key] = configManager.GetSetting(key, settings[key]);
        var presets = new Dictionary<string, object?>();
        // Presets for method indexes 0 to 5 are keyed by their invariant text, "0" to "5".
        foreach (var method in new[] { 0, 1, 2, 3, 4, 5 }) presets[method.ToString(CultureInfo.InvariantCulture)] = AutoDimensionConfig.PresetValues(method);
        
        // Text metrics of the default style (null is passed) feed the spacing hint.
        var metrics = DimensionReferences.ExtractStyleTextMetrics(doc, null);
        var recommendation = AutoDimensionGeometry.PaperSpacingRecommendation(metrics["text_size_mm"], metrics["text_offset_mm"], metrics["snap_mm"]);
        var spacingHint = Convert.ToString(recommendation["summary"], CultureInfo.InvariantCulture) ?? "";

        var loadMsg = isEn ? "Options loaded. Review the scope before creating dimensions." : "Seçenekler yüklendi. Ölçü oluşturmadan önce kapsamı doğrulayabilir veya Rollback Dry-Run çalıştırabilirsiniz.";
        // Styles are sorted linear type names. Views are eligible views sorted by name, each with
        // id text and an active flag. Wall type names are distinct and sorted.
        return Json.Dumps(new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["message"] = loadMsg,
            ["status_message_tr"] = loadMsg,
            ["options"] = new Dictionary<string, object?>
            {
                ["styles"] = AiDimensionService.LinearDimensionTypes(doc).Where(t => t.StyleType == DimensionStyleType.Linear).Select(AutoDimensionService.SafeElementName).OrderBy(n => n).ToList(),
                ["views"] = viewCollector.OfClass(typeof(View)).Cast<View>().Where(AutoDimensionService.IsDimensionEligibleView)
                    .OrderBy(v => v.Name)
                    .Select(v => new Dictionary<string, object?> { ["id"] = Ids.Text(v.Id), ["name"] = v.Name, ["active"] = v.Id == doc.ActiveView.Id }).ToList(),
                ["wall_types"] = wallCollector.OfClass(typeof(WallType)).Cast<WallType>().Select(AutoDimensionService.SafeElementName).Distinct().OrderBy(n => n).ToList(),
                ["settings"] = settings,
                ["presets"] = presets,
                ["spacing_hint"] = spacingHint,
                ["credential_source"] = GeminiCredentials.CredentialSourceText(),
                ["active_view"] = doc.ActiveView.Name,
                ["ui_state"] = _uiState
            }
        }, null, 128);
    }

    /// <summary>
    /// Serializes the four settings that shape a placement. The string is stored with the preview
    /// and compared in ai_apply, so any change of style, offset text or toggle needs a new preview;
    /// "1500" and "1500.0" count as different.
    /// </summary>
    private static string AiPlacementSettings(IDictionary<string, object?> options) => Json.Dumps(new Dictionary<string, object?>
    {
        ["style"] = GetString(options, "dimension_style_name", ""),
        ["offset"] = GetString(options, "ai_offset_mm", "1500"),
        ["exterior"] = GetBool(options, "ai_exterior", true),
        ["architecture"] = GetBool(options, "ai_arch_rules", true)
    });

    /// <summary>
    /// Returns the active view only while the active UI document is the bound, still-valid document
    /// and, once a view is pinned, the pinned view by UniqueId. With no pin, any active view
    /// passes, which ai_propose relies on.
    /// </summary>
    private Autodesk.Revit.DB.View AiView(ToolLaunchContext context)
    {
        var uidoc = context.UiApp.ActiveUIDocument;
        // Revit API is thread-affine. If the user switched document or view while Gemini waits on
        // another thread, reject the response instead of letting a background call touch the wrong UI.
        if (_document is null || uidoc is null || !Equals(uidoc.Document, _document) || !_document.IsValidObject ||
            (_aiViewUid is not null && uidoc.ActiveView.UniqueId != _aiViewUid))
            throw new InvalidOperationException("The AI source document or view changed. Analyze again from its original view.");
        return uidoc.ActiveView;
    }

    /// <summary>
    /// Rebuilds the placement preview from the stored proposal plus rule-based groups, after
    /// checking that the view and its geometry are unchanged, then stores the preview and the
    /// settings used for it.
    /// </summary>
    private string PrepareAi(ToolLaunchContext context, IDictionary<string, object?> options)
    {
        var doc = _document!;
        var view = AiView(context);
        // A fresh capture of the view must serialize to exactly the stored source JSON. Any
        // change, or no proposal at all, forces a new analysis.
        if (_aiSource is null || _aiProvider is null || AiDimensionPreviewService.CaptureSource(doc, view) != Json.ToJson(_aiSource))
            throw new InvalidOperationException("Source geometry changed. Analyze again.");
        
        var rows = _aiProvider;
        // Architectural rules are added only inside the exterior branch, so with ai_exterior
        // false, ai_arch_rules has no effect. Both default to true.
        if (GetBool(options, "ai_exterior", true))
        {
            var exterior = AiDimensionRules.Exterior(_aiSource);
            if (GetBool(options, "ai_arch_rules", true))
            {
                exterior = AiDimensionRules.Merge(exterior, AiDimensionRules.Architectural(_aiSource));
            }
            rows = AiDimensionRules.Merge(rows, exterior);
        }

        // The merged groups are validated once more against the source before placement.
        rows = AiDimensionRules.Validate(new Dictionary<string, object?> { ["dimension_groups"] = rows }, _aiSource);

        var linearTypes = AiDimensionService.LinearDimensionTypes(doc).Where(t => t.StyleType == DimensionStyleType.Linear).ToList();
        var name = GetString(options, "dimension_style_name", "");
        // An empty style name takes the first linear type; a given name must match a type name
        // exactly. No match, or no linear types at all, rejects the request.
        var style = name.Length == 0 ? linearTypes.FirstOrDefault() : linearTypes.FirstOrDefault(t => AutoDimensionService.SafeElementName(t) == name);
        if (style is null) throw new ArgumentException("Select an available linear dimension style.");
        // The offset must be finite and above zero, read with the invariant culture, so text such
        // as "1,5" fails to parse and is rejected.
        if (!double.TryParse(GetString(options, "ai_offset_mm", "1500"), NumberStyles.Float, CultureInfo.InvariantCulture, out var offsetMillimetres) ||
            double.IsNaN(offsetMillimetres) || double.IsInfinity(offsetMillimetres) || offsetMillimetres <= 0)
            throw new ArgumentException("Enter a positive AI offset in millimetres.");
        // Offsets below 50 mm are raised to 50. Dividing by 304.8 gives feet, Revit's internal
        // length unit: 1500 mm becomes about 4.92 ft, and 20 mm becomes 50 mm, about 0.164 ft.
        _aiPreview = AiDimensionPreviewService.Prepare(doc, view, rows, style, Math.Max(50, offsetMillimetres) / 304.8);
        // Settings are recorded only after a successful prepare, pairing them with this preview.
        _aiSettings = AiPlacementSettings(options);
        return Json.Dumps(new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["message"] = _aiPreview.Placements.Count + " new strings ready; " + _aiPreview.Skipped + " existing strings skipped. Apply rechecks this exact retained placement.",
            ["ai_ready"] = _aiPreview.Placements.Count > 0,
            ["ai_rows"] = _aiPreview.Placements.Select(p => new Dictionary<string, object?>
            {
                ["direction"] = p.Direction,
                ["reference_mode"] = p.ReferenceMode,
                ["side"] = p.Side,
                ["element_ids"] = p.ElementIds.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray(),
                ["start"] = p.Start,
                ["end"] = p.End,
                ["rationale"] = p.Rationale
            }).ToList()
        });
    }

    /// <summary>
    /// Runs the AI placement flow. ai_propose starts a background analysis, ai_poll collects it
    /// into a preview, ai_preview rebuilds the preview with new options, and ai_apply places it.
    /// ai_deterministic builds a proposal from rules without a network call. Only one background
    /// request may be pending at a time.
    /// </summary>
    private string ExecuteAi(ToolLaunchContext context, string action, Dictionary<string, object?> options)
    {
        // Cancelling drops the pending request along with every prepared preview and proposal.
        if (action == "ai_cancel")
        {
            Dispose();
            return Json.Dumps(new Dictionary<string, object?> { ["ok"] = true, ["ai_ready"] = false, ["pending"] = false, ["message"] = "AI request cancelled. Pending placement was cleared." });
        }
        if (action == "ai_poll")
        {
            // The model-list request is collected first. The two request slots can never both be
            // filled, because starting either one requires both to be empty.
            if (_modelRequest is not null)
            {
                if (!_modelRequest.IsCompleted) return Pending();
                var request = _modelRequest;
                _modelRequest = null;
                // The slot is cleared before GetResult, which rethrows the task's own exception
                // rather than an AggregateException.
                var models = request.GetAwaiter().GetResult();
                return Json.Dumps(new Dictionary<string, object?> { ["ok"] = true, ["models"] = models, ["message"] = "Live Gemini models loaded." });
            }
            if (_aiRequest is null) throw new InvalidOperationException("There is no active AI request.");
            if (!_aiRequest.IsCompleted) return Pending();
            var task = _aiRequest;
            // The slot is cleared before the view check, so a changed view consumes the response
            // and the user must analyze again.
            _aiRequest = null;
            AiView(context);
            try
            {
                // The response is validated against the source captured at propose time and
                // prepared with the options saved then.
                _aiProvider = AiDimensionRules.Validate(task.GetAwaiter().GetResult(), _aiSource);
                return PrepareAi(context, _requestOptions!);
            }
            catch { _aiPreview = null; throw; }
        }
        // Every remaining AI action, including preview and apply, must wait until pending requests
        // are collected or cancelled.
        if (_aiRequest is not null || _modelRequest is not null) throw new InvalidOperationException("Wait for or cancel the current AI request.");
        if (action == "ai_refresh_models")
        {
            var modelKey = GeminiCredentials.GetApiKey() ?? throw new InvalidOperationException("Save a Gemini API key first.");
            // The previous cancellation source is disposed before replacement; the new one cancels
            // itself after 40 seconds.
            _aiCancellation?.Dispose(); _aiCancellation = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(40));
            _modelRequest = AnnotationAiNetwork.Models(modelKey, _aiCancellation.Token);
            return Pending();
        }
        if (action == "ai_mcp")
        {
            // Reports the local MCP configuration path, registering the configuration first when
            // the status says it is not installed.
            var status = Veltavex.Tools.AiQcChecker.AiQcCheckerService.AntigravityMcpStatus("http://localhost:48884/mcp/");
            if (!status.Installed) status = Veltavex.Tools.AiQcChecker.AiQcCheckerService.RegisterAntigravityMcp("http://localhost:48884/mcp/", "pyrevit");
            return Json.Dumps(new Dictionary<string, object?> { ["ok"] = true, ["message"] = "Antigravity MCP configuration: " + status.ConfigPath });
        }
        if (action == "ai_apply")
        {
            // Apply needs a prepared preview; it is not rebuilt here.
            var preview = _aiPreview ?? throw new InvalidOperationException("Generate and review an AI placement first.");
            // Settings must serialize identically to those used for the preview, so a change in
            // the panel after preparing blocks apply.
            if (_aiSettings != AiPlacementSettings(options)) throw new InvalidOperationException("Placement settings changed. Update preview before applying.");
            context.ReportProgress(1, 2, "Yapay zeka ölçü önerileri uygulanıyor...");
            // Apply receives the current view and a delegate that reruns the same document and
            // view check, so the service can recheck during placement.
            var ids = AiDimensionPreviewService.Apply(_document!, AiView(context), preview, () => AiView(context));
            // Preview and proposal are dropped after success, so applying again needs a new
            // proposal; _aiSource is kept.
            _aiPreview = null;
            _aiProvider = null;
            context.ReportProgress(2, 2, "Ölçü yerleşimi tamamlandı.");
            return Json.Dumps(new Dictionary<string, object?> { ["ok"] = true, ["ai_ready"] = false, ["ai_rows"] = Array.Empty<object>(), ["message"] = "Created " + ids.Count + " dimension strings; skipped " + preview.Skipped + " existing strings. One Undo restores the operation." });
        }
        // Rebuilds the preview from the stored proposal with the current options; no network call
        // is made.
        if (action == "ai_preview") return PrepareAi(context, options);
        if (action != "ai_propose" && action != "ai_deterministic") throw new ArgumentException("Unknown AI action: " + action);
        
        context.ReportProgress(1, 3, "Aktif görünüm bağlamı toplanıyor...");
        // The pin is cleared before AiView so any active view of the bound document passes; the
        // session is then pinned to that view.
        _aiViewUid = null;
        var view = AiView(context);
        _aiViewUid = view.UniqueId;
        _aiPreview = null;
        _aiProvider = null;
        _aiSource = DimensionReferences.DimensionContext(_document!, view);
        // Fewer than two supported walls or grids leaves nothing to dimension between, so the
        // request stops here.
        if (AiDimensionRules.Elements(_aiSource).Count < 2) throw new InvalidOperationException("Fewer than two supported walls or grids in the active view.");
        if (action == "ai_deterministic")
        {
            context.ReportProgress(2, 3, "Mimari ölçü önerisi hesaplanıyor...");
            // Architectural rules are used, or exterior rules when those give nothing. No network
            // call or key is needed.
            _aiProvider = AiDimensionRules.Architectural(_aiSource);
            if (_aiProvider.Count == 0)
            {
                _aiProvider = AiDimensionRules.Exterior(_aiSource);
            }
            context.ReportProgress(3, 3, "Yerleşim önizlemesi hazırlanıyor...");
            return PrepareAi(context, options);
        }
        // The key is read only on the network path.
        var key = GeminiCredentials.GetApiKey() ?? throw new InvalidOperationException("Save a Gemini API key before analyzing.");
        context.ReportProgress(2, 3, "Çizim görseli yakalanıyor...");
        // Captures the drawing image, then captures the source again; it must still match, so an
        // edit during export is caught before anything is sent.
        var (png, intrinsics) = Veltavex.Tools.AiQcChecker.AiQcCheckerService.CaptureDrawing(_document!, view, false);
        if (AiDimensionPreviewService.CaptureSource(_document!, view) != Json.ToJson(_aiSource)) throw new InvalidOperationException("Source geometry changed during drawing export.");
        // Options are copied so later panel changes do not alter what ai_poll prepares with.
        _requestOptions = new Dictionary<string, object?>(options);
        _aiCancellation?.Dispose();
        // Self-cancelling source with a 130-second limit for the analysis request.
        _aiCancellation = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(130));
        // The model name has a default when ai_model is absent, and the instruction text may be
        // empty.
        _aiRequest = AnnotationAiNetwork.Analyze(
            key,
            GetString(options, "ai_model", "gemini-2.5-flash"),
            _aiSource,
            png,
            intrinsics,
            GetString(options, "ai_prompt", ""),
            _aiCancellation.Token);
        context.ReportProgress(3, 3, "Gemini isteği gönderildi; yanıt bekleniyor...");
        return Pending();
    }

    /// <summary>
    /// Reply the panel reads as "keep polling": ok true, pending true and no preview ready.
    /// </summary>
    private static string Pending() => Json.Dumps(new Dictionary<string, object?> { ["ok"] = true, ["pending"] = true, ["ai_ready"] = false, ["message"] = "Gemini request in progress. Cancel is available; no model changes." });
}
