/*
 * Runs a Revit audit of the dimensions and walls in the active view and drives its WebView card.
 * RenderInitialHtml audits the view with default settings and returns the full page.
 * ExecuteStudioAction handles each later message by its sub-action name and returns a JSON reply.
 * The unfiltered audit is cached in _lastAudit along with the snap increment it used; a few
 * read-only actions reuse a copy of it, and every other action audits the view again. Each reply
 * then passes through ApplyShortLimitModelThreshold and FilterFindings before rendering, and
 * _lastDryRun links the dryrun_* actions to apply_dryrun.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.DimensionInspector
{
    /// <summary>
    /// State lives in instance fields between calls, so each action depends on what earlier
    /// RenderInitialHtml or ExecuteStudioAction calls on the same instance stored.
    /// </summary>
    public sealed class DimensionInspectorStudio : IStudioToolHandler
    {
        /// <summary>
        /// Set by the first successful call. ExecuteStudioAction rejects a later call whose active
        /// document differs from it, so a cached audit is never applied to another document.
        /// </summary>
        private Document _document;
        /// <summary>
        /// The unfiltered audit of the last scanned view. Writers always store a copy of the
        /// summary here, except the initial render, so the per-call threshold edits made to the
        /// working summary leave it unchanged.
        /// </summary>
        private Dictionary<string, object> _lastAudit;
        /// <summary>
        /// Pending preview plan. The dryrun_* actions set it, apply_dryrun consumes it, and refresh
        /// and the direct write actions clear it. It is also passed to the deck and to the HTML
        /// report.
        /// </summary>
        private Dictionary<string, object> _lastDryRun;
        /// <summary>
        /// Accepted snap values are never below zero, so the starting value of -1 cannot match any
        /// requested increment in the cache comparison.
        /// </summary>
        private double _lastSnapMm = -1;
        /// <summary>
        /// Values are only ever overwritten, never removed, so a key the client stops sending keeps
        /// its last value.
        /// </summary>
        private readonly Dictionary<string, object> _uiState = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Only these keys are copied from a message into _uiState; any other key in the payload is
        /// ignored.
        /// </summary>
        private static readonly string[] UiStateKeys = new[] { "active_tab", "search_query", "category_filter", "page", "scroll_y" };

        public string ToolId { get { return "solve.dimension_inspector"; } }

        /// <summary>Sync card-local UI toggles from WebView message payload (no Revit API).</summary>
        private void UpdateUiState(IDictionary<string, object> payload)
        {
            object uiObj;
            // The nested "ui_state" object is read first and top-level keys second, so a top-level
            // value wins. For example, {"ui_state":{"page":2},"page":3} leaves page at 3.
            if (payload.TryGetValue("ui_state", out uiObj))
            {
                var uiDict = uiObj as IDictionary<string, object>;
                if (uiDict != null)
                {
                    foreach (var key in UiStateKeys)
                    {
                        object val;
                        // Null values are skipped, so sending null does not clear a key that was
                        // stored earlier.
                        if (uiDict.TryGetValue(key, out val) && val != null)
                            _uiState[key] = val;
                    }
                }
            }

            foreach (var key in UiStateKeys)
            {
                object val;
                if (payload.TryGetValue(key, out val) && val != null)
                    _uiState[key] = val;
            }
        }

        /// <summary>Full custom-deck shell + interactive report; same markup for initial load and post-action refresh.</summary>
        private string RenderViewHtml(
            Dictionary<string, object> auditSummary,
            List<Dictionary<string, object>> filteredFindings,
            string viewName,
            string scope,
            double snapMm,
            bool enableLeader,
            bool isolate,
            bool flagOverrides,
            bool flagUnsnapped,
            double shortLimitMm,
            string statusMessage,
            bool statusError,
            string lang)
        {
            // A copy is made so the report can show the filtered findings and view name, while the
            // deck below still receives the full, unfiltered summary.
            var reportSummary = new Dictionary<string, object>(auditSummary, StringComparer.Ordinal);
            reportSummary["findings"] = filteredFindings;
            reportSummary["view_name"] = viewName;

            // The deck gets the current _lastDryRun and _uiState, so a pending preview and the
            // active tab survive a full reload.
            string deck = BuildDimensionCustomDeck(
                auditSummary, scope, snapMm, enableLeader, isolate,
                flagOverrides, flagUnsnapped, shortLimitMm, statusMessage, statusError, lang, _lastDryRun, _uiState, viewName);

            var view = InteractiveReport.RenderDimensionInspectorReport(
                reportSummary, null, "Dimension Inspector - " + viewName, null);

            // The report markup and the custom deck are merged into one page for the WebView; the
            // same call serves both the first load and the reload_html of later actions.
            return ThemeShell.EnhanceStudioHtmlForWebView(
                view.Html, "dimension_inspector", deck, lang);
        }

        public string RenderInitialHtml(ToolLaunchContext ctx)
        {
            // Turkish is the default language. Only "en" switches the strings below to English;
            // any other language gets the Turkish text.
            string lang = ThemeShell.GetUiLanguage("tr");
            bool en = String.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            // Falls back to the document's active view when the UI document is missing or has no
            // active view.
            Autodesk.Revit.DB.View view = ctx.UiDoc?.ActiveView;
            if (view == null)
                view = ctx.Doc?.ActiveView;

            // Returns a plain message page without touching _document or the cache.
            if (ctx.Doc == null || view == null)
                return en ? "<html><body>No active view available.</body></html>" : "<html><body>Aktif görünüm bulunamadı.</body></html>";

            _document = ctx.Doc;
            ctx.ReportProgress(5, 100, en ? "Starting active view dimension and wall audit..." : "Aktif görünüm ölçü ve duvar denetimi başlatılıyor...");

            // Same default increment as ExecuteStudioAction uses when no snap value is sent, so a
            // first action without one can reuse this audit.
            double defaultSnap = 5.0;
            var auditSummary = DimensionInspectorService.AuditViewDimensionsAndWalls(
                ctx.Doc, view,
                null, null, defaultSnap,
                (cur, tot, msg) =>
                {
                    // Audit progress is capped at 90 so the later 95 "building report" step never
                    // moves backwards.
                    ctx.ReportProgress(Math.Min(90, cur), 100, msg);
                },
                () => ctx.IsCancelled);

            // Stored without a copy. This path applies no short threshold (the limit starts at 0),
            // so nothing here modifies the summary.
            _lastAudit = auditSummary;
            _lastSnapMm = defaultSnap;

            ctx.ReportProgress(95, 100, en ? "Building Dimension Inspector studio report..." : "Dimension Inspector raporu oluşturuluyor...");

            // The initial view uses the "action" scope with override and unsnapped findings both
            // shown, which matches the defaults ExecuteStudioAction uses when the payload leaves
            // them out.
            var filtered = FilterFindings(auditSummary, "action", flagOverrides: true, flagUnsnapped: true);
            string viewName = view.Name ?? (en ? "Active View" : "Aktif Görünüm");
            return RenderViewHtml(
                auditSummary, filtered,
                viewName,
                "action", defaultSnap, false, false, true, true, 0, null, false, lang);
        }

        public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload)
        {
            string lang = ThemeShell.GetUiLanguage("tr");
            bool en = String.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);

            try
            {
                ctx.ValidateActiveDocument();
                Document doc = ctx.Doc ?? throw new InvalidOperationException(en ? "No active document." : "Aktif Revit belgesi yok.");
                // A tool opened on one document cannot act on another, because cached audit ids
                // and the dry-run plan would refer to the wrong model.
                if (_document != null && !Equals(_document, doc))
                    throw new InvalidOperationException(en
                        ? "Reopen Dimension Inspector for the active document."
                        : "Aktif belge için Dimension Inspector aracını yeniden açın.");
                _document = doc;

                UIDocument uiDoc = ctx.UiDoc ?? throw new InvalidOperationException(en ? "No active UI document." : "Aktif UI belgesi yok.");
                // When no view is available, the reply reports failure with ok false and no reload
                // rather than throwing.
                Autodesk.Revit.DB.View view = uiDoc.ActiveView ?? doc.ActiveView;
                if (view == null)
                    return Json.Dumps(new Dictionary<string, object>
                    {
                        ["handled"] = true,
                        ["cmd"] = "tool_action",
                        ["ok"] = false,
                        ["message"] = en ? "Open a plan, section, or elevation view first." : "Önce bir plan, kesit veya görünüş açın.",
                        ["status_message_tr"] = en ? "Open a plan, section, or elevation view first." : "Önce bir plan, kesit veya görünüş açın."
                    });

                // A null sub-action defaults to "refresh", and "run" is treated as the same thing;
                // matching is case-insensitive after trimming.
                string action = (subAction ?? "refresh").Trim().ToLowerInvariant();
                if (action == "run") action = "refresh";

                // An empty dictionary lets every later lookup skip its own null check.
                if (payload == null) payload = new Dictionary<string, object>(StringComparer.Ordinal);

                // Synchronize card-local UI state (tab, search, filter, page) from web deck message metadata
                UpdateUiState(payload);

                // Focus and open need no audit, so they return before any setting is parsed.
                // Element id resolution follows ExtractSingleElementId.
                if (action == "focus_element" || action == "open_view")
                {
                    long elementId = ExtractSingleElementId(payload);
                    bool openOnly = action == "open_view";
                    string message = Veltavex.Tools.Annotation.AutoDimensionService.FocusOrOpenElementOrView(
                        uiDoc,
                        doc,
                        elementId,
                        openOnly,
                        lang);

                    return Json.Dumps(new Dictionary<string, object>
                    {
                        ["handled"] = true,
                        ["cmd"] = "tool_action",
                        ["ok"] = true,
                        ["message"] = message,
                        ["status_message_tr"] = message
                    });
                }

                // Also handled before the audit. The reply's ok value mirrors whether the
                // isolation was actually cleared.
                if (action == "reset_isolation")
                {
                    bool cleared = DimensionInspectorService.ResetTemporaryIsolation(doc, view);
                    string message = cleared
                        ? (en ? "Temporary view isolation reset." : "Geçici görünüm izolasyonu sıfırlandı.")
                        : (en ? "Temporary view isolation was not active or could not be reset." : "Geçici görünüm izolasyonu etkin değil veya sıfırlanamadı.");
                    return Json.Dumps(new Dictionary<string, object>
                    {
                        ["handled"] = true,
                        ["cmd"] = "tool_action",
                        ["ok"] = cleared,
                        ["message"] = message,
                        ["status_message_tr"] = message
                    });
                }

                double snapMm = 5.0;
                // "snap_mm" takes precedence when it is present and non-null; otherwise
                // "modular_snap_mm" is used even if its value is null, which keeps the 5 mm
                // default.
                object rawSnap = payload.TryGetValue("snap_mm", out var v1) && v1 != null ? v1 : (payload.TryGetValue("modular_snap_mm", out var v2) ? v2 : null);
                if (rawSnap != null)
                {
                    // Values are parsed with invariant culture, so a numeric 2.5 or the text "2.5"
                    // both give 2.5. The text "2,5", "NaN" and -1 are rejected with an
                    // ArgumentException.
                    if (!double.TryParse(Convert.ToString(rawSnap, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out snapMm)
                        || double.IsNaN(snapMm)
                        || double.IsInfinity(snapMm)
                        || snapMm < 0.0)
                    {
                        throw new ArgumentException(en
                            ? "Enter a finite, non-negative snap increment in millimetres."
                            : "Milimetre cinsinden sıfır veya pozitif sonlu bir ızgara toleransı girin.");
                    }
                }

                // A limit of 0 turns the model threshold off, because
                // ApplyShortLimitModelThreshold returns immediately for values at or below zero.
                double shortLimitMm = 0.0;
                object rawShort = payload.TryGetValue("short_limit_mm", out var v3) && v3 != null ? v3 : null;
                if (rawShort != null)
                {
                    if (!double.TryParse(Convert.ToString(rawShort, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out shortLimitMm)
                        || double.IsNaN(shortLimitMm)
                        || double.IsInfinity(shortLimitMm)
                        || shortLimitMm < 0.0)
                    {
                        throw new ArgumentException(en
                            ? "Enter a finite, non-negative short-segment threshold in millimetres."
                            : "Milimetre cinsinden sıfır veya pozitif sonlu bir kısa segment eşiği girin.");
                    }
                }

                // When the "scope" key is present but its value is null, this yields "action"
                // rather than falling back to "scope_mode". NormalizeScope then maps aliases and
                // unknown values.
                string scope = NormalizeScope(payload.ContainsKey("scope") ? GetString(payload, "scope", "action") : GetString(payload, "scope_mode", "action"));
                bool isolate = GetBool(payload, "isolate", false);
                bool enableLeader = GetBool(payload, "enable_leader", false);
                bool flagOverrides = GetBool(payload, "flag_overrides", true);
                bool flagUnsnapped = GetBool(payload, "flag_unsnapped", true);

                // Used only to scale the progress of the first audit. Write and export actions
                // squeeze the audit into the lower part of the bar, leaving room for their own
                // steps.
                bool isWriteOrExport = action == "apply" || action == "stagger" || action == "auto_stagger" ||
                                       action == "reset_overrides" || action == "clear_overrides" || action == "apply_dryrun" ||
                                       action == "export_csv" || action == "export_xlsx" || action == "export_excel" || action == "export_html_report";

                Dictionary<string, object> auditSummary;
                // The cache is reused only when all of these hold: an audit exists, the snap is
                // within 1e-6 of the cached one, the action is one of the listed read-only
                // actions, and the view id matches. For example, export_csv at 5 mm on the same
                // view reuses the cache; refresh, any write, a snap change to 10 mm or a different
                // view re-audits.
                if (_lastAudit == null || Math.Abs(_lastSnapMm - snapMm) >= 1e-6 || !(action == "export_csv" || action == "export_xlsx" || action == "export_excel" || action == "export_html_report" || action == "select_flagged" || action == "isolate" || action == "dryrun_stagger" || action == "dryrun_reset_overrides") || DimensionInspectorService.GetLong(_lastAudit, "view_id", 0L) != Ids.SafeValue(view.Id, 0L))
                {
                    auditSummary = DimensionInspectorService.AuditViewDimensionsAndWalls(
                        doc,
                        view,
                        null,
                        null,
                        snapMm,
                        (cur, tot, msg) => ctx.ReportProgress(isWriteOrExport ? Math.Max(1, (int)Math.Round(cur * 0.40)) : Math.Min(92, cur), 100, msg),
                        () => ctx.IsCancelled);
                    // The cache receives a copy, and the uncopied summary becomes this call's
                    // working summary.
                    _lastAudit = CopyAuditSummary(auditSummary);
                    _lastSnapMm = snapMm;
                }
                else
                {
                    // The copy is taken so that ApplyShortLimitModelThreshold, which rewrites the
                    // id lists and counts at the top level, does not change the cached dictionary.
                    // Finding dictionaries are copied as well, so the flags it sets on them do not
                    // reach the cache.
                    auditSummary = CopyAuditSummary(_lastAudit);
                }

                // The threshold is applied to the working summary on every call, so changing only
                // the short limit takes effect without a fresh audit.
                ApplyShortLimitModelThreshold(auditSummary, shortLimitMm);

                var filteredFindings = FilterFindings(auditSummary, scope, flagOverrides, flagUnsnapped);
                bool explicitEmpty;
                // explicitEmpty separates "the client sent an empty checked-row selection" from
                // "no selection was sent at all". The actions below treat the first as a user
                // error and the second as a cue to pick targets themselves.
                var explicitRowIds = ExtractExplicitRowIds(payload, out explicitEmpty);

                string resultMsg = null;
                bool isError = false;
                // Defaults to returning a full reload; exports, selection and no-op outcomes
                // switch it off so the client keeps its current page.
                bool shouldFullReload = true;
                string downloadedPath = null;
                string viewName = view.Name ?? (en ? "Active View" : "Aktif Görünüm");

                if (action == "export_csv" || action == "export_xlsx" || action == "export_excel")
                {
                    string format = action == "export_csv" ? "csv" : "xlsx";
                    // The output path comes from "export_path", then "path", then a timestamped
                    // file in the user exports directory. Every format other than csv is written
                    // as xlsx.
                    string rawOutputPath = GetString(payload, "export_path", String.Empty).Trim();
                    if (String.IsNullOrEmpty(rawOutputPath))
                        rawOutputPath = GetString(payload, "path", String.Empty).Trim();

                    string outputPath = !String.IsNullOrEmpty(rawOutputPath)
                        ? rawOutputPath
                        : Path.Combine(UserConfig.UserDirectory("exports"), $"dimension_wall_audit_{DateTime.Now:yyyyMMdd_HHmmss}.{format}");

                    // GetFullPath resolves a relative path against the process's current directory
                    // before the folder is created.
                    var outputDir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
                    if (!String.IsNullOrEmpty(outputDir))
                        Directory.CreateDirectory(outputDir);

                    ctx.ReportProgress(55, 100, en ? "Preparing audit export dataset..." : "Denetim dışa aktarma raporu hazırlanıyor...");
                    // The export dataset is built from the scope-filtered findings, so the file
                    // holds only the rows the user currently sees.
                    var detailedReportSummary = DimensionInspectorService.BuildDimensionInspectorExportReport(
                        new Dictionary<string, object>(auditSummary, StringComparer.Ordinal) { ["findings"] = filteredFindings });

                    ctx.ReportProgress(80, 100, en ? "Writing export file..." : "Dosya dışa aktarılıyor...");
                    var result = ReportExport.ExportReport(
                        detailedReportSummary,
                        outputPath,
                        format,
                        null,
                        null);

                    // Success is judged only by the presence of a "path" key in the export result.
                    // The reported row count is the size of the dataset's "rows" collection, or 0
                    // when that is missing or not a collection.
                    bool exportOk = result.ContainsKey("path");
                    string exportedPath = exportOk ? (Convert.ToString(result["path"]) ?? outputPath) : outputPath;
                    int rowCount = detailedReportSummary.TryGetValue("rows", out object r) && r is ICollection rc ? rc.Count : 0;
                    
                    downloadedPath = exportOk ? exportedPath : null;
                    resultMsg = exportOk ? (en ? $"Exported {rowCount} audit row(s) to {exportedPath}" : $"{rowCount} denetim satırı dışa aktarıldı: {exportedPath}") : (en ? "Failed to export dimension audit report." : "Ölçü denetim raporu dışa aktarılamadı.");
                    isError = !exportOk;
                    shouldFullReload = false;
                }
                else if (action == "export_html_report")
                {
                    ctx.ReportProgress(60, 100, en ? "Rendering printable executive HTML report..." : "Yazdırılabilir yönetici HTML raporu oluşturuluyor...");
                    // The invariant-culture timestamp keeps the file name free of culture-specific
                    // digits or separators.
                    string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    string htmlPath = Path.Combine(
                        UserConfig.UserDirectory("reports"),
                        "Dimension_Inspector_Report_" + stamp + ".html");
                    
                    string html = DimensionInspectorReportHtml.Render(
                        new Dictionary<string, object>(auditSummary, StringComparer.Ordinal) { ["findings"] = filteredFindings },
                        viewName, snapMm, shortLimitMm, _lastDryRun, lang);
                        
                    // The report always goes to the user reports directory; path keys in the
                    // payload are not consulted here.
                    UserConfig.AtomicWrite(htmlPath, html);
                    downloadedPath = htmlPath;
                    resultMsg = (en ? "Printable HTML executive report saved: " + htmlPath : "Yazdırılabilir HTML yönetici raporu kaydedildi: " + htmlPath);
                    shouldFullReload = false;
                }
                else if (action == "select_flagged" || action == "isolate")
                {
                    // The isolate action, or the isolate checkbox combined with select_flagged,
                    // turns on temporary isolation.
                    bool isolateActive = isolate || action == "isolate";
                    // Target order: an explicit empty selection yields nothing, checked row ids
                    // are used as given, and otherwise the distinct non-zero ids of findings
                    // marked needs_action are used.
                    var idsToSelect = explicitEmpty ? new List<long>() : (explicitRowIds.Count > 0 ? explicitRowIds : filteredFindings
                        .Where(f => DimensionInspectorService.GetBool(f, "needs_action", false))
                        .Select(f => DimensionInspectorService.GetLong(f, "element_id", 0L))
                        .Where(id => id != 0L)
                        .Distinct().ToList());
                    // When nothing needs action, every distinct element in the current scope is
                    // selected instead, as long as the user did not send an explicit empty
                    // selection.
                    if (idsToSelect.Count == 0 && !explicitEmpty)
                    {
                        idsToSelect = filteredFindings
                            .Select(f => DimensionInspectorService.GetLong(f, "element_id", 0L))
                            .Where(id => id != 0L)
                            .Distinct().ToList();
                    }

                    if (idsToSelect.Count == 0)
                    {
                        resultMsg = explicitEmpty
                            ? (en ? "Select at least one checked row from the table first." : "Önce tablodan en az bir satır işaretleyin.")
                            : (en ? "No matching dimension or wall findings in the current scope to select." : "Mevcut kapsamda seçilecek ölçü veya duvar bulgusu yok.");
                        // Having nothing to select counts as an error in both cases, unlike the
                        // reset and stagger actions.
                        isError = true;
                    }
                    else
                    {
                        var selResult = DimensionInspectorService.SelectOrIsolateAuditItems(
                            uiDoc, view, idsToSelect, isolateActive);
                        int selectedCount = DimensionInspectorService.GetInt(selResult, "selected_count", 0);
                        bool wasIsolated = DimensionInspectorService.GetBool(selResult, "isolated", false);
                        resultMsg = en
                            ? $"Selected {selectedCount} element(s) in the active view" + (wasIsolated ? " and enabled temporary isolation." : ".")
                            : $"Aktif görünümde {selectedCount} eleman seçildi" + (wasIsolated ? " ve geçici izolasyon uygulandı." : ".");
                    }
                    // Selection changes only the Revit view, so the card is not reloaded.
                    shouldFullReload = false;
                }
                else if (action == "dryrun_stagger" || action == "dryrun_reset_overrides")
                {
                    // Any dry-run action other than dryrun_reset_overrides previews a stagger.
                    string op = action == "dryrun_reset_overrides" ? "reset_overrides" : "stagger";
                    var previewSummary = new Dictionary<string, object>(auditSummary, StringComparer.Ordinal) { ["findings"] = filteredFindings };
                    // The plan is built from the filtered findings and the checked rows, and it
                    // records its own operation, targets and leader setting for apply_dryrun to
                    // use later.
                    _lastDryRun = DimensionAuditRules.BuildDryRunPlan(previewSummary, op, explicitRowIds, explicitEmpty, enableLeader, lang);
                    // Switches the card to the preview tab; the reload that follows renders the
                    // plan from _lastDryRun.
                    _uiState["active_tab"] = "dryrun";
                    resultMsg = DimensionInspectorService.GetString(_lastDryRun, "summary_text", "");
                    // Only an explicit empty selection marks the preview as an error; the plan is
                    // stored either way.
                    isError = explicitEmpty;
                }
                else if (action == "apply_dryrun")
                {
                    if (_lastDryRun == null)
                    {
                        throw new InvalidOperationException(en
                            ? "No active Dry-Run preview to apply. Run a Dry-Run preview first."
                            : "Uygulanacak aktif Dry-Run önizlemesi yok. Önce bir Dry-Run önizlemesi çalıştırın.");
                    }

                    // Operation, targets and leader choice all come from the stored plan, not from
                    // the current payload, so what gets applied is what was previewed even if the
                    // checkboxes have changed since.
                    string opType = DimensionInspectorService.GetString(_lastDryRun, "operation", "stagger");
                    var targetIds = DimensionInspectorService.ExtractLongList(_lastDryRun, "target_ids");
                    bool leaderApply = DimensionInspectorService.GetBool(_lastDryRun, "enable_leader", false);
                    // A plan with no targets throws instead of running an empty transaction.
                    if (targetIds.Count == 0)
                    {
                        throw new InvalidOperationException(en
                            ? "The active Dry-Run preview has 0 actionable targets."
                            : "Aktif Dry-Run önizlemesinde uygulanacak hedef yok.");
                    }

                    if (opType == "reset_overrides")
                    {
                        // Write progress spans 45 to 75: tot 10, cur 5 gives 45 + round(30 * 0.5)
                        // = 60. Math.Max keeps a tot of 0 from dividing by zero.
                        var clr = DimensionInspectorService.ClearDimensionValueOverrides(
                            doc,
                            view,
                            targetIds,
                            (cur, tot, msg) => ctx.ReportProgress(45 + (int)Math.Round(30.0 * cur / Math.Max(1, tot)), 100, msg),
                            () => ctx.IsCancelled);
                        int clearedCount = DimensionInspectorService.GetInt(clr, "cleared_count", 0);
                        resultMsg = en
                            ? $"Dry-Run applied: cleared manual ValueOverride text on {clearedCount} dimension(s)."
                            : $"Dry-Run uygulandı: {clearedCount} ölçüde manuel ValueOverride temizlendi.";
                    }
                    else
                    {
                        var stg = DimensionInspectorService.ApplyStaggerToDimensions(
                            doc,
                            view,
                            targetIds,
                            leaderApply,
                            (cur, tot, msg) => ctx.ReportProgress(45 + (int)Math.Round(30.0 * cur / Math.Max(1, tot)), 100, msg),
                            () => ctx.IsCancelled);
                        var adjustedIds = DimensionInspectorService.ExtractLongList(stg, "adjusted_dimension_ids");
                        if (adjustedIds.Count > 0)
                        {
                            // Chains that were moved are selected in the view, without isolation,
                            // so the user can see them.
                            DimensionInspectorService.SelectOrIsolateAuditItems(uiDoc, view, adjustedIds, false);
                        }
                        int adjustedCount = DimensionInspectorService.GetInt(stg, "adjusted_count", 0);
                        resultMsg = en
                            ? $"Dry-Run applied: staggered short segment text positions on {adjustedCount} dimension chain(s)."
                            : $"Dry-Run uygulandı: {adjustedCount} ölçü zincirinde kısa segment metinleri şaşırtıldı.";
                    }

                    // The plan is consumed, and the view is audited again, so the reload shows the
                    // model after the edit rather than the pre-edit cache.
                    _lastDryRun = null;
                    _uiState["active_tab"] = "findings";
                    // Re-audit progress spans 76 to 96: cur 50 of tot 100 gives 76 + 10 = 86.
                    auditSummary = DimensionInspectorService.AuditViewDimensionsAndWalls(
                        doc,
                        view,
                        null,
                        null,
                        snapMm,
                        (cur, tot, msg) => ctx.ReportProgress(76 + (int)Math.Round(20.0 * cur / Math.Max(1, tot)), 100, msg),
                        () => ctx.IsCancelled);
                    _lastAudit = CopyAuditSummary(auditSummary);
                    _lastSnapMm = snapMm;
                    // The fresh audit is cached as a copy and then goes through the same threshold
                    // and filter steps as the rest of the method.
                    ApplyShortLimitModelThreshold(auditSummary, shortLimitMm);
                    filteredFindings = FilterFindings(auditSummary, scope, flagOverrides, flagUnsnapped);
                }
                else if (action == "reset_overrides" || action == "clear_overrides")
                {
                    List<long> fakeIds;
                    // Target order: an explicit empty selection yields nothing, checked row ids
                    // are used as given, and otherwise the audit's fake_override_dimension_ids
                    // list is used.
                    if (explicitEmpty)
                    {
                        fakeIds = new List<long>();
                    }
                    else if (explicitRowIds.Count > 0)
                    {
                        fakeIds = explicitRowIds;
                    }
                    else
                    {
                        fakeIds = DimensionInspectorService.ExtractLongList(auditSummary, "fake_override_dimension_ids");
                    }

                    if (fakeIds.Count == 0)
                    {
                        resultMsg = explicitEmpty
                            ? (en ? "Check at least one dimension row before resetting value overrides." : "ValueOverride sıfırlamak için en az bir ölçü satırı işaretleyin.")
                            : (en ? "No fake dimension value overrides (ValueOverride) were found in this view." : "Bu görünümde sahte ölçü metni (ValueOverride) bulunmadı.");
                        // Finding no overrides is reported as information, not an error; only an
                        // explicit empty selection marks it as an error. Neither case reloads.
                        isError = explicitEmpty;
                        shouldFullReload = false;
                    }
                    else
                    {
                        var clearResult = DimensionInspectorService.ClearDimensionValueOverrides(
                            doc,
                            view,
                            fakeIds,
                            (cur, tot, msg) => ctx.ReportProgress(45 + (int)Math.Round(30.0 * cur / Math.Max(1, tot)), 100, msg),
                            () => ctx.IsCancelled);

                        // A direct write clears any pending preview, since its targets may no
                        // longer match the model.
                        _lastDryRun = null;
                        auditSummary = DimensionInspectorService.AuditViewDimensionsAndWalls(
                            doc,
                            view,
                            null,
                            null,
                            snapMm,
                            (cur, tot, msg) => ctx.ReportProgress(76 + (int)Math.Round(20.0 * cur / Math.Max(1, tot)), 100, msg),
                            () => ctx.IsCancelled);
                        _lastAudit = CopyAuditSummary(auditSummary);
                        _lastSnapMm = snapMm;
                        ApplyShortLimitModelThreshold(auditSummary, shortLimitMm);
                        filteredFindings = FilterFindings(auditSummary, scope, flagOverrides, flagUnsnapped);
                        int clearedCount = DimensionInspectorService.GetInt(clearResult, "cleared_count", 0);
                        resultMsg = en
                            ? $"Cleared manual ValueOverride text on {clearedCount} dimension(s)."
                            : $"{clearedCount} ölçüde manuel ValueOverride metni temizlendi.";
                    }
                }
                else if (action == "apply" || action == "stagger" || action == "auto_stagger")
                {
                    List<long> staggerIds;
                    if (explicitEmpty)
                    {
                        staggerIds = new List<long>();
                    }
                    else if (explicitRowIds.Count > 0)
                    {
                        staggerIds = explicitRowIds;
                    }
                    else
                    {
                        // Without checked rows, the targets are the distinct non-zero ids of
                        // scoped findings marked can_auto_stagger, which include those promoted by
                        // the short threshold.
                        staggerIds = filteredFindings
                            .Where(f => DimensionInspectorService.GetBool(f, "can_auto_stagger", false))
                            .Select(f => DimensionInspectorService.GetLong(f, "element_id", 0L))
                            .Where(id => id != 0L)
                            .Distinct().ToList();
                        if (staggerIds.Count == 0)
                        {
                            // Falls back to the audit's full staggerable list when no finding in
                            // the current scope qualifies, so a narrow scope can still stagger
                            // dimensions that are not shown.
                            staggerIds = DimensionInspectorService.ExtractLongList(auditSummary, "staggerable_dimension_ids");
                        }
                    }

                    if (staggerIds.Count == 0)
                    {
                        resultMsg = explicitEmpty
                            ? (en ? "Check at least one dimension row before running Auto-Stagger." : "Auto-Stagger için en az bir ölçü satırı işaretleyin.")
                            : (en ? "No staggerable crowded dimension segments found in the selected scope." : "Seçili kapsamda şaşırtılabilir sıkışık ölçü segmenti bulunamadı.");
                        isError = explicitEmpty;
                        shouldFullReload = false;
                    }
                    else
                    {
                        var applyResult = DimensionInspectorService.ApplyStaggerToDimensions(
                            doc,
                            view,
                            staggerIds,
                            enableLeader,
                            (cur, tot, msg) => ctx.ReportProgress(45 + (int)Math.Round(30.0 * cur / Math.Max(1, tot)), 100, msg),
                            () => ctx.IsCancelled);

                        var adjustedIds = DimensionInspectorService.ExtractLongList(applyResult, "adjusted_dimension_ids");
                        if (adjustedIds.Count > 0)
                        {
                            // The adjusted chains are selected without isolation, as in
                            // apply_dryrun.
                            DimensionInspectorService.SelectOrIsolateAuditItems(uiDoc, view, adjustedIds, false);
                        }

                        _lastDryRun = null;
                        auditSummary = DimensionInspectorService.AuditViewDimensionsAndWalls(
                            doc,
                            view,
                            null,
                            null,
                            snapMm,
                            (cur, tot, msg) => ctx.ReportProgress(76 + (int)Math.Round(20.0 * cur / Math.Max(1, tot)), 100, msg),
                            () => ctx.IsCancelled);
                        _lastAudit = CopyAuditSummary(auditSummary);
                        _lastSnapMm = snapMm;
                        ApplyShortLimitModelThreshold(auditSummary, shortLimitMm);
                        filteredFindings = FilterFindings(auditSummary, scope, flagOverrides, flagUnsnapped);

                        int adjustedCount = DimensionInspectorService.GetInt(applyResult, "adjusted_count", 0);
                        resultMsg = en
                            ? $"Staggered short segment text positions on {adjustedCount} dimension chain(s)."
                            : $"{adjustedCount} ölçü zincirinde kısa segment metin konumları şaşırtıldı.";
                    }
                }
                else if (action == "refresh")
                {
                    _lastDryRun = null;
                    resultMsg = en
                        ? $"Active view re-scanned ({filteredFindings.Count} finding(s) shown)."
                        : $"Aktif görünüm yeniden tarandı ({filteredFindings.Count} bulgu gösteriliyor).";
                }
                else
                {
                    // Unknown sub-actions throw. This happens after the audit has run, because the
                    // action check comes after it.
                    throw new ArgumentException("Unknown dimension inspector action: " + action);
                }

                // status_message_tr carries the same text as message in whichever language is
                // active.
                var outDict = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["ok"] = !isError,
                    ["message"] = resultMsg ?? string.Empty,
                    ["status_message_tr"] = resultMsg ?? string.Empty
                };

                // Both path keys are set so the client can use either one to offer the saved file.
                if (!String.IsNullOrEmpty(downloadedPath))
                {
                    outDict["path"] = downloadedPath;
                    outDict["export_path"] = downloadedPath;
                }

                // The reload passes resultMsg and isError as the deck's status line.
                if (shouldFullReload)
                {
                    outDict["reload_html"] = RenderViewHtml(
                        auditSummary, filteredFindings, viewName, scope, snapMm,
                        enableLeader, isolate, flagOverrides, flagUnsnapped, shortLimitMm, resultMsg, isError, lang);
                }

                return Json.Dumps(outDict);
            }
            catch (OperationCanceledException ex)
            {
                // An exception with a blank message falls back to a localized "cancelled by user"
                // text.
                string msg = String.IsNullOrWhiteSpace(ex.Message) ? (en ? "Operation cancelled by user." : "İşlem kullanıcı tarafından durduruldu.") : ex.Message;
                return Json.Dumps(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["ok"] = false,
                    ["cancelled"] = true,
                    ["message"] = msg,
                    ["status_message_tr"] = msg
                });
            }
        }

        /// <summary>
        /// Null defaults to "action", "short" is an alias for "readability", and any unrecognized
        /// value also becomes "action". Matching ignores case and surrounding spaces.
        /// </summary>
        public static string NormalizeScope(string scope)
        {
            string s = (scope ?? "action").Trim().ToLowerInvariant();
            if (s == "short") return "readability";
            if (s == "action" || s == "all" || s == "readability" || s == "overrides" || s == "unsnapped" || s == "wall_refs") return s;
            return "action";
        }

        /// <summary>
        /// Applies the UI short threshold to the recomputed model: segments shorter than the threshold
        /// that are not user-preserved are flagged and included in staggerable IDs (idempotent per refresh).
        /// </summary>
        public static void ApplyShortLimitModelThreshold(IDictionary<string, object> auditSummary, double shortLimitMm)
        {
            // A null summary or a limit at or below zero leaves the summary untouched.
            if (auditSummary == null || shortLimitMm <= 0.0) return;

            var dims = DimensionInspectorService.ExtractDictList(auditSummary, "dimensions");
            var shortIds = new HashSet<long>();
            foreach (var d in dims)
            {
                double minPaper = DimensionInspectorService.GetDouble(d, "min_paper_length_mm", 0.0);
                // The view scale falls back to 50 when missing and is clamped to at least 1, so a
                // scale of 0 cannot zero out the length.
                int viewScale = Math.Max(1, DimensionInspectorService.GetInt(d, "view_scale", 50));
                // Converts the shortest on-paper segment to a model length: 2 mm on paper at 1:50
                // gives 100 mm. Against a 150 mm limit, 100 < 149.999, so the dimension is counted
                // as short.
                double actualShort = minPaper * viewScale;
                // A zero length (no measured segment) is skipped, and the 0.001 tolerance keeps a
                // segment exactly at the limit from counting as short.
                if (actualShort > 0.0 && actualShort < shortLimitMm - 0.001)
                {
                    object st;
                    // Dimensions whose status says the user modified them are never promoted,
                    // whatever their length.
                    if (d.TryGetValue("status", out st) && String.Equals(Convert.ToString(st), "User Modified (Preserved)", StringComparison.OrdinalIgnoreCase))
                        continue;
                    long id = DimensionInspectorService.GetLong(d, "element_id", 0L);
                    if (id > 0L) shortIds.Add(id);
                }
            }
            // With no short dimensions, the id lists and counts are not rewritten.
            if (shortIds.Count == 0) return;

            var findings = DimensionInspectorService.ExtractDictList(auditSummary, "findings");
            var staggerable = new HashSet<long>(DimensionInspectorService.ExtractLongList(auditSummary, "staggerable_dimension_ids"));
            var flagged = new HashSet<long>(DimensionInspectorService.ExtractLongList(auditSummary, "flagged_dimension_ids"));

            foreach (var f in findings)
            {
                // Only readability findings for the short dimensions are promoted; other
                // categories for the same element are left as they are.
                if (!String.Equals(DimensionInspectorService.GetString(f, "category", ""), "Dimension Readability", StringComparison.OrdinalIgnoreCase))
                    continue;
                long id = DimensionInspectorService.GetLong(f, "element_id", 0L);
                if (!shortIds.Contains(id)) continue;
                f["needs_action"] = true;
                f["can_auto_stagger"] = true;
                // Only findings still marked "Clear" get the short-segment status and detail.
                // Findings that already carry another status keep it and only gain the action
                // flags.
                if (String.Equals(DimensionInspectorService.GetString(f, "status", ""), "Clear", StringComparison.OrdinalIgnoreCase))
                {
                    f["status"] = "Short Segment (< Threshold)";
                    f["detail"] = String.Format(CultureInfo.InvariantCulture, "Segment shorter than model threshold ({0:F0} mm).", shortLimitMm);
                }
                staggerable.Add(id);
                flagged.Add(id);
            }

            // The lists are replaced with new ones built from sets, so running this twice adds no
            // duplicates and leaves the original lists untouched.
            auditSummary["staggerable_dimension_ids"] = staggerable.ToList();
            auditSummary["staggerable_dimension_count"] = staggerable.Count;
            auditSummary["flagged_dimension_ids"] = flagged.ToList();
            auditSummary["flagged_dimension_count"] = flagged.Count;
        }

        /// <summary>
        /// Filtering happens in two stages: the override and unsnapped toggles first remove whole
        /// categories, then the scope narrows the rest. With flagOverrides off, the "overrides"
        /// scope therefore returns an empty list.
        /// </summary>
        public static List<Dictionary<string, object>> FilterFindings(
            IDictionary<string, object> auditSummary,
            string scope,
            bool flagOverrides = true,
            bool flagUnsnapped = true)
        {
            string normalized = NormalizeScope(scope);
            var allFindings = DimensionInspectorService.ExtractDictList(auditSummary, "findings")
                .Where(f =>
                {
                    string cat = DimensionInspectorService.GetString(f, "category", "");
                    // Three override categories are hidden together when the overrides toggle is
                    // off.
                    if (!flagOverrides && (String.Equals(cat, "Fake Text Override", StringComparison.OrdinalIgnoreCase) ||
                                           String.Equals(cat, "Numeric Prefix/Suffix Mask", StringComparison.OrdinalIgnoreCase) ||
                                           String.Equals(cat, "Fake Dimension Override", StringComparison.OrdinalIgnoreCase)))
                        return false;
                    if (!flagUnsnapped && (String.Equals(cat, "Non-Modular Value", StringComparison.OrdinalIgnoreCase) ||
                                           String.Equals(cat, "Modular Grid Snap", StringComparison.OrdinalIgnoreCase)))
                        return false;
                    return true;
                }).ToList();

            // The "action" scope keeps only findings flagged needs_action, including those
            // promoted by ApplyShortLimitModelThreshold.
            if (String.Equals(normalized, "action", StringComparison.OrdinalIgnoreCase))
                return allFindings.Where(f => DimensionInspectorService.GetBool(f, "needs_action", false)).ToList();
            if (String.Equals(normalized, "readability", StringComparison.OrdinalIgnoreCase))
                return allFindings.Where(f => String.Equals(DimensionInspectorService.GetString(f, "category", ""), "Dimension Readability", StringComparison.OrdinalIgnoreCase)).ToList();
            if (String.Equals(normalized, "wall_refs", StringComparison.OrdinalIgnoreCase))
                return allFindings.Where(f => {
                    string cat = DimensionInspectorService.GetString(f, "category", "");
                    // Both the singular and plural category names are accepted.
                    return String.Equals(cat, "Wall End References", StringComparison.OrdinalIgnoreCase) ||
                           String.Equals(cat, "Wall End Reference", StringComparison.OrdinalIgnoreCase);
                }).ToList();
            if (String.Equals(normalized, "overrides", StringComparison.OrdinalIgnoreCase))
                return allFindings.Where(f =>
                {
                    string cat = DimensionInspectorService.GetString(f, "category", "");
                    return String.Equals(cat, "Fake Text Override", StringComparison.OrdinalIgnoreCase) ||
                           String.Equals(cat, "Numeric Prefix/Suffix Mask", StringComparison.OrdinalIgnoreCase) ||
                           String.Equals(cat, "Fake Dimension Override", StringComparison.OrdinalIgnoreCase);
                }).ToList();
            if (String.Equals(normalized, "unsnapped", StringComparison.OrdinalIgnoreCase))
                return allFindings.Where(f =>
                {
                    string cat = DimensionInspectorService.GetString(f, "category", "");
                    return String.Equals(cat, "Non-Modular Value", StringComparison.OrdinalIgnoreCase) ||
                           String.Equals(cat, "Modular Grid Snap", StringComparison.OrdinalIgnoreCase);
                }).ToList();
            // Reached for "all", because NormalizeScope has already turned any other unknown value
            // into "action".
            return allFindings;
        }

        /// <summary>
        /// A thin forwarder that passes every argument unchanged and in the same order to
        /// DimensionInspectorPresentation.BuildCustomDeck.
        /// </summary>
        public static string BuildDimensionCustomDeck(
            IDictionary<string, object> auditSummary,
            string scope,
            double snapMm,
            bool enableLeader,
            bool isolate,
            bool flagOverrides = true,
            bool flagUnsnapped = true,
            double shortLimitMm = 0.0,
            string statusMessage = null,
            bool statusError = false,
            string lang = null,
            IDictionary<string, object> dryRunPlan = null,
            IDictionary<string, object> uiState = null,
            string viewName = null)
        {
            return DimensionInspectorPresentation.BuildCustomDeck(
                auditSummary,
                scope,
                snapMm,
                enableLeader,
                isolate,
                flagOverrides,
                flagUnsnapped,
                shortLimitMm,
                statusMessage,
                statusError,
                lang,
                dryRunPlan,
                uiState,
                viewName);
        }

        /// <summary>
        /// There are three outcomes. A missing or null key returns an empty list with explicitEmpty
        /// false, so callers choose their own targets. A key whose entries are all blank or
        /// "__NONE__" returns an empty list with explicitEmpty true. Any entry rejected by the
        /// batch parser throws.
        /// </summary>
        public static List<long> ExtractExplicitRowIds(IDictionary<string, object> payload, out bool explicitEmpty)
        {
            explicitEmpty = false;
            var list = new List<long>();
            if (payload == null || !payload.TryGetValue("selected_row_ids", out object raw) || raw == null) return list;

            // Strings are enumerable, so they are excluded here and handled by the single-string
            // branch below.
            if (raw is IEnumerable enumerable && !(raw is string))
            {
                var parts = new List<string>();
                foreach (object item in enumerable)
                {
                    if (item == null) continue;
                    string s = Convert.ToString(item, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                    // Blank entries and the "__NONE__" marker are dropped, so ["12", "__NONE__",
                    // ""] leaves only "12".
                    if (s.Length == 0 || String.Equals(s, "__NONE__", StringComparison.OrdinalIgnoreCase)) continue;
                    parts.Add(s);
                }

                if (parts.Count == 0)
                {
                    explicitEmpty = true;
                    return list;
                }

                // The surviving entries are joined with commas and parsed as one batch text. A
                // non-empty second list from the parser is treated as invalid input and throws.
                var listParse = DimensionAuditRules.ParsePositiveInt64BatchText(String.Join(",", parts));
                if (listParse.Item2.Count > 0)
                    throw new ArgumentException("Invalid checked row identifiers; refresh the table.");
                explicitEmpty = listParse.Item1.Count == 0;
                return listParse.Item1;
            }

            // A single value, such as "12,15", goes through the same batch parser; an empty string
            // or "__NONE__" counts as an explicit empty selection.
            string asStr = Convert.ToString(raw)?.Trim() ?? string.Empty;
            if (asStr.Length == 0 || String.Equals(asStr, "__NONE__", StringComparison.OrdinalIgnoreCase))
            {
                explicitEmpty = true;
                return list;
            }

            var batchParse = DimensionAuditRules.ParsePositiveInt64BatchText(asStr);
            if (batchParse.Item2.Count > 0)
                throw new ArgumentException("Invalid checked row identifiers; refresh the table.");
            return batchParse.Item1;
        }

        /// <summary>
        /// Ids are looked up in order: "element_id", then "id", then the first checked row. Throws
        /// when none of them yields a positive id.
        /// </summary>
        private static long ExtractSingleElementId(IDictionary<string, object> payload)
        {
            if (payload.TryGetValue("element_id", out object raw) && DimensionAuditRules.TryParsePositiveInt64(raw, out long id))
                return id;
            if (payload.TryGetValue("id", out raw) && DimensionAuditRules.TryParsePositiveInt64(raw, out id))
                return id;
            var rows = ExtractExplicitRowIds(payload, out _);
            if (rows.Count > 0)
                return rows[0];
            throw new ArgumentException("Select a valid positive element identifier.");
        }

        /// <summary>
        /// The top level and each finding dictionary are copied. Other nested values, such as the
        /// dimensions list, remain shared with the source, so callers must replace them rather than
        /// change them in place.
        /// </summary>
        private static Dictionary<string, object> CopyAuditSummary(Dictionary<string, object> audit)
        {
            var copy = new Dictionary<string, object>(audit, StringComparer.Ordinal);
            copy["findings"] = DimensionInspectorService.ExtractDictList(audit, "findings")
                .Select(f => new Dictionary<string, object>(f, StringComparer.Ordinal))
                .ToList();
            return copy;
        }

        /// <summary>
        /// A present non-null value is converted with Convert.ToString; a missing or null one
        /// returns the fallback.
        /// </summary>
        private static string GetString(IDictionary<string, object> dict, string key, string fallback)
        {
            if (dict != null && dict.TryGetValue(key, out object v) && v != null)
                return Convert.ToString(v) ?? fallback;
            return fallback;
        }

        /// <summary>
        /// Accepts real booleans, "true"/"false" in any case, and "1"/"0". Any other value, such as
        /// "yes", returns the fallback.
        /// </summary>
        private static bool GetBool(IDictionary<string, object> dict, string key, bool fallback)
        {
            if (dict != null && dict.TryGetValue(key, out object v) && v != null)
            {
                if (v is bool bb) return bb;
                string s = Convert.ToString(v)?.Trim() ?? string.Empty;
                if (String.Equals(s, "true", StringComparison.OrdinalIgnoreCase) || s == "1") return true;
                if (String.Equals(s, "false", StringComparison.OrdinalIgnoreCase) || s == "0") return false;
            }
            return fallback;
        }
    }
}
