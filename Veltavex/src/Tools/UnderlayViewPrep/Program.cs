/*
 * Audits the Revit document's plan views for active underlay and then acts on them inside a Studio
 * web view: it builds dry-run plans, creates working duplicates or clears underlay, applies crop
 * settings, selects or opens views, and exports reports. ExecuteStudioAction is the single entry
 * point. It merges the payload into the persistent _settings and _uiState, then reuses or
 * refreshes a cached audit summary and dispatches on the sub-action string. Every action that
 * changes the model re-audits before it answers. Each reply is a JSON string, which often carries
 * reloaded HTML built from the summary, filtered by view scope, together with the current dry-run
 * plan. RenderInitialHtml resets the cache and the plan, and a confirmed dry run only works after
 * a preview has stored one.
 */
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.UnderlayViewPrep;

/// <summary>Underlay View Prep — Studio işleyici.</summary>
public sealed class UnderlayViewPrepStudio : IStudioToolHandler
{
    /// <summary>
    /// Only these keys are copied from a payload into _uiState; any other UI key the page sends is
    /// ignored.
    /// </summary>
    private static readonly string[] UiStateKeys = ["active_tab", "search_query", "status_filter", "sheet_filter", "page", "scroll_y"];

    /// <summary>
    /// UI state that persists across actions of this handler and is handed to the deck builder, so
    /// the page can restore tab, filters, paging and scroll after a reload.
    /// </summary>
    private readonly Dictionary<string, object?> _uiState = new(StringComparer.Ordinal);
    /// <summary>
    /// Document this handler is bound to. ExecuteStudioAction refuses to run once the handler has
    /// been bound to a different document.
    /// </summary>
    private Document? _document;
    /// <summary>
    /// Plan from the last dry-run preview. It is read by apply_dryrun/confirm_dryrun, the deck and
    /// the HTML report, and it is reset to null after every create or clear run and when the plan
    /// has no target views.
    /// </summary>
    private Dictionary<string, object?>? _lastDryRun;
    /// <summary>
    /// Unfiltered summary from the last full audit. View-scope filtering is applied per response,
    /// so changing the scope does not force a rescan.
    /// </summary>
    private IDictionary<string, object?>? _lastAuditSummary;
    private bool _hasScanned;
    /// <summary>
    /// Record whether the cached summary was built with wall-range counts and sheet checks, so a
    /// later request that needs either one triggers a rescan.
    /// </summary>
    private bool _lastIncludeWalls;
    private bool _lastIncludeSheets;
    /// <summary>
    /// Case-insensitive settings store. MergeSettingsFromPayload keeps the alias pairs
    /// detach_template/detach_templates and crop_enabled/enable_crop_view in step. Defaults are
    /// duplicate mode over all plans, a working-view suffix, start index 2 and detailing copied.
    /// </summary>
    private readonly Dictionary<string, object?> _settings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["action_mode"] = "duplicate",
        ["view_scope"] = "all_plans",
        ["working_prefix"] = string.Empty,
        ["working_suffix"] = " - Working (No Underlay)",
        ["start_index"] = 2,
        ["duplicate_with_detailing"] = true,
        ["detach_template"] = false,
        ["detach_templates"] = false,
        ["skip_sheeted"] = false,
        ["include_wall_counts"] = false,
        ["include_sheet_check"] = false,
        ["crop_enabled"] = true,
        ["enable_crop_view"] = true,
        ["crop_visible"] = false,
        ["disable_crop_visible"] = true,
        ["annotation_crop"] = true,
    };

    public string ToolId => "solve.underlay_prep";

    /// <summary>
    /// Builds the first page without auditing: the scan cache and any dry-run plan are discarded,
    /// and a standby summary with zero counts and empty lists is rendered.
    /// </summary>
    public string RenderInitialHtml(ToolLaunchContext ctx)
    {
        var uiLang = ThemeShell.GetUiLanguage("tr");
        var doc = ctx?.Doc;
        _document = doc;
        _hasScanned = false;
        _lastAuditSummary = null;
        _lastDryRun = null;
        var blank = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["standby"] = true,
            ["sheet_check_performed"] = ReadBoolean(_settings, "include_sheet_check"),
            ["total_views"] = 0,
            ["clean_count"] = 0,
            ["underlay_active_count"] = 0,
            ["template_locked_count"] = 0,
            ["sheeted_count"] = 0,
            ["high_risk_print_underlay_count"] = 0,
            ["rcp_mep_coordination_underlay_count"] = 0,
            ["views"] = new List<IDictionary<string, object?>>(),
            ["flagged_view_ids"] = new List<long>(),
        };
        return RenderReportHtml(blank, doc!, ctx?.UiDoc, lang: uiLang);
    }

    /// <summary>
    /// Handles one Studio action and returns a JSON string. Audit-type actions, exports, open and
    /// select return early. Dry run stores a plan. Crop, create and clear change the model and then
    /// re-audit. Exceptions inside the try become JSON replies rather than propagating.
    /// </summary>
    public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object?> payload)
    {
        var uiLang = ThemeShell.GetUiLanguage("tr");
        var isEn = string.Equals(uiLang, "en", StringComparison.OrdinalIgnoreCase);
        string L(string tr, string en) => isEn ? en : tr;
        ctx?.ValidateActiveDocument();
        var doc = ctx?.Doc;
        var uidoc = ctx?.UiDoc;
        // Sub-action names are matched after trimming and lowercasing, so " Audit " and "audit"
        // behave the same. A null or unknown name reaches the final unknown-action throw and comes
        // back as an error reply.
        var sub = (subAction ?? string.Empty).Trim().ToLowerInvariant();
        var data = payload ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Settings and UI state are merged before the document check, so options sent with a
        // failing request still persist for the next one.
        MergeSettingsFromPayload(data);
        UpdateUiState(data);

        if (doc is null)
        {
            return BuildJsonResponse(false, L("Aktif Revit belgesi bulunamadı.", "No active Revit document found."));
        }

        // This check runs before the try block, so the exception reaches the caller instead of
        // being turned into a JSON reply.
        if (_document is not null && !Equals(_document, doc))
        {
            throw new InvalidOperationException("This tool belongs to another or closed project. Reopen this tool in the active project.");
        }

        _document = doc;

        try
        {
            // Fast path that opens a view named directly by view_id or element_id without needing
            // an audit. If no valid view resolves, control falls through to the later open branch,
            // which picks from the selection or the audit rows.
            if (sub is "open_selected_view" or "open_view")
            {
                var openId = ExtractSingleViewId(data);
                if (openId > 0 && uidoc is not null)
                {
                    var view = doc.GetElement(Ids.Create(openId)) as Autodesk.Revit.DB.View;
                    if (view is not null)
                    {
                        uidoc.ActiveView = view;
                        var openVn = TurkishText.ToUnicode(view.Name ?? openId.ToString(CultureInfo.InvariantCulture), repairMojibake: true);
                        return BuildJsonResponse(ok: true, L($"'{openVn}' kat planı görünümü aktif olarak açıldı.", $"Activated plan view '{openVn}'."));
                    }
                }
            }

            Func<bool>? AuditCancelled = ctx is null ? null : () => ctx.IsCancelled;
            // Crop progress fills the 45–75 band of the bar; for example, item 5 of 10 reports 45
            // + round(30 × 0.5) = 60. Max(1, tot) keeps a zero total from dividing by zero.
            Action<int, int, string>? CropProgress = ctx is null
                ? null
                : (cur, tot, msg) =>
                    ctx.ReportProgress(
                        45 + (int)Math.Round(30.0 * cur / Math.Max(1, tot)),
                        100,
                        msg);
            // The audit that follows a crop run fills 76–96; item 10 of 10 reports 76 + 20 = 96.
            Action<int, int, string>? CropAuditProgress = ctx is null
                ? null
                : (cur, tot, ph) =>
                    ctx.ReportProgress(
                        76 + (int)Math.Round(20.0 * cur / Math.Max(1, tot)),
                        100,
                        ph);
            // The create and clear callbacks repeat the same two bands, 45–75 for the action and
            // 76–96 for the re-audit.
            Action<int, int, string>? CreateProgress = ctx is null
                ? null
                : (cur, tot, msg) =>
                    ctx.ReportProgress(
                        45 + (int)Math.Round(30.0 * cur / Math.Max(1, tot)),
                        100,
                        msg);
            Action<int, int, string>? CreateAuditProgress = ctx is null
                ? null
                : (cur, tot, ph) =>
                    ctx.ReportProgress(
                        76 + (int)Math.Round(20.0 * cur / Math.Max(1, tot)),
                        100,
                        ph);
            Action<int, int, string>? ClearProgress = ctx is null
                ? null
                : (cur, tot, msg) =>
                    ctx.ReportProgress(
                        45 + (int)Math.Round(30.0 * cur / Math.Max(1, tot)),
                        100,
                        msg);
            Action<int, int, string>? ClearAuditProgress = ctx is null
                ? null
                : (cur, tot, ph) =>
                    ctx.ReportProgress(
                        76 + (int)Math.Round(20.0 * cur / Math.Max(1, tot)),
                        100,
                        ph);

            // audit_walls turns wall counts on permanently in _settings, so later actions keep
            // requesting them and do not fall back to a cached summary without them.
            var includeWalls = sub == "audit_walls" || ReadBoolean(_settings, "include_wall_counts");
            if (sub == "audit_walls")
            {
                _settings["include_wall_counts"] = true;
            }

            var includeSheets = ReadBoolean(_settings, "include_sheet_check");
            var isAuditOnly = sub is "refresh" or "audit" or "audit_walls";
            // Audit actions always rescan. Other actions reuse the cache unless none exists or it
            // lacks wall or sheet data that is now requested. Turning an option off does not
            // rescan, because the richer cached summary is still valid.
            var needsScan = isAuditOnly
                || !_hasScanned
                || _lastAuditSummary is null
                || (includeWalls && !_lastIncludeWalls)
                || (includeSheets && !_lastIncludeSheets);

            // The audit's cur value is used directly as a percentage and tot is ignored.
            // Audit-only requests cap it at 92. Other actions squeeze it into the first 40%, with
            // a minimum of 1, so cur 50 reports 20 and leaves room for the action's own 45–96
            // bands.
            Action<int, int, string>? AuditProgressGuarded = ctx is null
                ? null
                : (cur, tot, msg) =>
                {
                    ctx.ReportProgress(
                        isAuditOnly ? Math.Min(92, cur) : Math.Max(1, (int)Math.Round(cur * 0.4)),
                        100,
                        msg);
                };

            IDictionary<string, object?> summary;
            if (needsScan)
            {
                summary = UnderlayViewPrepService.AuditPlanViews(
                    doc,
                    viewIds: null,
                    includeWallRangeCounts: includeWalls,
                    auditProgress: AuditProgressGuarded,
                    isCancelled: AuditCancelled,
                    includeSheetCheck: includeSheets);
                // The cache and the option flags are updated only after the audit returns, so a
                // cancelled or failed scan leaves the previous cache in place.
                _lastAuditSummary = summary;
                _hasScanned = true;
                _lastIncludeWalls = includeWalls;
                _lastIncludeSheets = includeSheets;
            }
            else
            {
                summary = _lastAuditSummary!;
            }
            // Audit-only replies report total and active counts read from the summary after scope
            // filtering and reload the page. The cached summary itself stays unfiltered.
            if (isAuditOnly)
            {
                var cachedAudit = ApplyViewScopeFilter(summary);
                var totAudit = GetInt(cachedAudit, "total_views", 0);
                var actAudit = GetInt(cachedAudit, "underlay_active_count", 0);
                var auditMsg = sub == "audit_walls"
                    ? L(
                        $"Duvar aralığı denetimi tamamlandı ({totAudit} plan, {actAudit} altlığı açık).",
                        $"Wall range scan completed ({totAudit} plans, {actAudit} with active underlay).")
                    : L(
                        $"Kat planı altlık denetimi tamamlandı ({totAudit} plan, {actAudit} altlığı açık).",
                        $"Plan underlay audit completed ({totAudit} plans, {actAudit} with active underlay).");
                return BuildJsonResponse(
                    ok: true,
                    auditMsg,
                    reloadHtml: RenderReportHtml(cachedAudit, doc, uidoc, lang: uiLang));
            }

            // The printable report combines the scoped summary, the last dry-run plan (which may
            // be null) and the current settings. It is saved under the user's reports directory
            // and returned with export_path but no reload_html.
            if (sub == "export_html_report")
            {
                ctx?.ReportProgress(65, 100, L("Yazdırılabilir HTML yönetici raporu hazırlanıyor...", "Generating printable executive HTML report..."));
                var reportSummary = ApplyViewScopeFilter(summary);
                var htmlReport = UnderlayViewPrepReportHtml.Render(
                    reportSummary,
                    _lastDryRun,
                    _settings,
                    doc.Title ?? "Revit BIM Model",
                    lang: uiLang);
                // The timestamp uses local time and the invariant culture, so the file name format
                // does not depend on the user's locale.
                var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                var reportOut = Path.Combine(UserConfig.UserDirectory("reports"), "Underlay_View_Prep_Executive_Report_" + ts + ".html");
                UserConfig.AtomicWrite(reportOut, htmlReport);
                ctx?.ReportProgress(95, 100, L("Yazdırılabilir HTML rapor kaydedildi.", "Printable HTML report saved."));
                var okMessage = L(
                    $"Yazdırılabilir HTML yönetici raporu kaydedildi: {reportOut}",
                    $"Printable HTML executive report saved: {reportOut}");
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["ok"] = true,
                    ["export_path"] = reportOut,
                    ["message"] = okMessage,
                    ["status_message_tr"] = okMessage,
                });
            }

            // CSV and XLSX share one path and differ only in the extension and in the format name
            // passed to ReportExport.
            if (sub is "export_csv" or "export_xlsx")
            {
                var isXlsx = sub == "export_xlsx";
                var exportExt = isXlsx ? "xlsx" : "csv";
                var exportFormat = isXlsx ? "Excel" : "CSV";
                ctx?.ReportProgress(60, 100, L("Rapor dışa aktarım dosyası hazırlanıyor...", "Preparing export file..."));
                var exportSummary = ApplyViewScopeFilter(summary);
                var exportReport = UnderlayViewPrepService.BuildUnderlayAuditExportReport(exportSummary);
                var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                var outPath = Path.Combine(UserConfig.UserDirectory("exports"), "underlay_prep_audit_" + ts + "." + exportExt);
                ctx?.ReportProgress(85, 100, L("Dosya yazılıyor...", "Writing export file..."));
                var exportResult = ReportExport.ExportReport(exportReport, outPath, exportFormat);
                // The row count is taken from the export report's "rows" when it is a collection
                // and is 0 otherwise. The message shows the path returned by the exporter, falling
                // back to the planned path.
                var rowCount = exportReport.TryGetValue("rows", out var rowsObj) && rowsObj is System.Collections.ICollection c ? c.Count : 0;
                var exported = GetString(exportResult, "path", outPath);
                var formatLabel = isXlsx ? "Excel (.xlsx)" : "CSV";
                var exportMsg = L($"{rowCount} kat planı denetim satırı {formatLabel} olarak dışa aktarıldı: {exported}", $"Exported {rowCount} plan audit rows to {formatLabel}: {exported}");
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["ok"] = true,
                    ["export_path"] = exported,
                    ["message"] = exportMsg,
                    ["status_message_tr"] = exportMsg,
                });
            }

            // Selection comes from the first of three possible payload keys. WasProvided separates
            // "the page sent a selection" from "no selection key at all", and the two cases are
            // handled differently below.
            var (selectedIds, noneSelected, wasProvided) = ParseSelectedViewIds(data);
            // A confirm request with a stored plan ignores the table selection, because the plan's
            // own target ids are used further down.
            var isConfirmOrDryRun = (sub is "apply_dryrun" or "confirm_dryrun") && _lastDryRun is not null;
            var isSelectFlagged = sub == "select_flagged";
            // The page sent only the __NONE__ marker, meaning the user unchecked every row, so a
            // friendly prompt is returned.
            if (!isConfirmOrDryRun && !isSelectFlagged && wasProvided && noneSelected)
            {
                return BuildJsonResponse(false, L("Lütfen tablodan işlem yapılacak en az bir kat planı görünümü işaretleyin.", "Check at least one plan view in the audit table."));
            }

            // A selection key that was present but held nothing usable, such as an empty list or a
            // blank string, throws here; the generic catch turns it into an error reply.
            if (!isConfirmOrDryRun && !isSelectFlagged && wasProvided && selectedIds.Count == 0)
            {
                throw new ArgumentException("Check at least one plan view in the table.");
            }

            var summaryForScope = ApplyViewScopeFilter(summary);
            // Hub-style name matching is tried only when no selection key was sent at all, never
            // to replace an explicit but empty selection.
            if (selectedIds.Count == 0 && !wasProvided)
            {
                var hubNameIds = MatchHubViewNamesToIds(data, summaryForScope);
                if (hubNameIds.Count > 0)
                {
                    selectedIds = hubNameIds;
                }
            }

            var flaggedIds = ExtractIntList(summaryForScope, "flagged_view_ids");
            var allIds = ExtractAllViewIds(summaryForScope);
            // Target precedence is the explicit selection, then the flagged views, then every view
            // in scope. With no selection and 3 flagged views, those 3 are targeted even if scope
            // holds 40.
            var targetViewIds = selectedIds.Count > 0 ? selectedIds : (flaggedIds.Count > 0 ? flaggedIds : allIds);

            // Second open path, reached when the fast path found nothing. It opens the first
            // target id, which may be the first flagged or first scoped view when no selection was
            // given.
            if (sub is "open_selected_view" or "open_view")
            {
                if (uidoc is not null && targetViewIds.Count > 0)
                {
                    var openId = targetViewIds[0];
                    var openView = doc.GetElement(Ids.Create(openId)) as Autodesk.Revit.DB.View;
                    if (openView is not null)
                    {
                        uidoc.ActiveView = openView;
                        var openVn = TurkishText.ToUnicode(openView.Name ?? openId.ToString(CultureInfo.InvariantCulture), repairMojibake: true);
                        return BuildJsonResponse(ok: true, L($"'{openVn}' kat planı görünümü aktif olarak açıldı.", $"Activated plan view '{openVn}'."));
                    }
                }

                return BuildJsonResponse(false, L("Açılacak geçerli bir kat planı görünümü seçilmedi.", "No valid plan view selected to open."));
            }

            // Selection in Revit uses the explicit selection or else the flagged views, and never
            // falls back to every view.
            if (sub == "select_flagged")
            {
                if (uidoc is null)
                {
                    return BuildJsonResponse(false, L("Aktif kullanıcı arayüzü oturumu bulunamadı.", "No active Revit UIDocument."));
                }

                var toSelect = selectedIds.Count > 0 ? selectedIds : flaggedIds;
                var selectedCount = SelectElementsInRevit(doc, uidoc, toSelect);
                return BuildJsonResponse(ok: true, L($"{selectedCount} adet kat planı görünümü Revit'te seçildi.", $"Selected {selectedCount} plan view(s) in Revit."));
            }

            // The preview only plans and does not change the model. Sheeted view ids are collected
            // only when skip_sheeted or the sheet check is on; otherwise an empty set is passed.
            if (sub is "dryrun" or "dryrun_apply" or "preview")
            {
                ctx?.ReportProgress(65, 100, L("Dry-Run simülasyonu hesaplanıyor...", "Simulating planned operations (Dry-Run)..."));
                var allViewNames = UnderlayViewPrepService.CollectAllViewNames(doc);
                var sheetedIds = (ReadBoolean(_settings, "skip_sheeted") || includeSheets)
                    ? UnderlayViewPrepService.CollectSheetedViewIds(doc)
                    : new HashSet<long>();
                var viewDicts = ExtractViewDictionaries(summaryForScope);

                _lastDryRun = UnderlayViewPrepRules.BuildDryRunPlan(
                    viewDicts,
                    targetViewIds,
                    allViewNames,
                    _settings,
                    sheetedIds,
                    lang: uiLang);
                // Switches the deck to the Dry-Run tab. The reloaded page gets the stored plan
                // through RenderReportHtml, which passes _lastDryRun to the deck.
                _uiState["active_tab"] = "dryrun";

                var plannedCreate = GetInt(_lastDryRun, "planned_duplicate_count", 0);
                var plannedClear = GetInt(_lastDryRun, "planned_clear_count", 0);
                var lockedSkip = GetInt(_lastDryRun, "skipped_locked_count", 0);
                var sheetedSkip = GetInt(_lastDryRun, "skipped_sheeted_count", 0);
                var dryMsg = L(
                    $"Dry-Run hazır: {plannedCreate} kopyalama, {plannedClear} altlık temizleme, {lockedSkip} şablon kilitli atlama, {sheetedSkip} paftada atlama. Dry-Run sekmesinden onaylayın.",
                    $"Dry-Run ready: {plannedCreate} duplicate(s), {plannedClear} clear(s), {lockedSkip} locked skip(s), {sheetedSkip} sheeted skip(s). Review & confirm in Dry-Run tab.");

                return BuildJsonResponse(
                    ok: true,
                    message: dryMsg,
                    reloadHtml: RenderReportHtml(summaryForScope, doc, uidoc, lang: uiLang));
            }

            // Crop changes target the selection or else every view in scope. Unlike the other
            // actions they skip the flagged-only fallback, and they leave any stored dry-run plan
            // in place.
            if (sub == "apply_crop_options")
            {
                var cropTargetIds = selectedIds.Count > 0 ? selectedIds : allIds;
                if (cropTargetIds.Count == 0)
                {
                    return BuildJsonResponse(false, L("Crop ayarları için hedef kat planı bulunamadı.", "No target plan views found for crop settings."));
                }

                var cropResult = UnderlayViewPrepService.ApplyCropSettingsToPlanViews(
                    doc,
                    cropTargetIds,
                    ReadBoolean(_settings, "crop_enabled", true),
                    ReadBoolean(_settings, "crop_visible"),
                    ReadBoolean(_settings, "annotation_crop", true),
                    CropProgress,
                    AuditCancelled);

                var cropUpdated = GetInt(cropResult, "updated_count", 0);
                var cropMsg = L(
                    $"{cropUpdated} adet kat planında Kesim Kutusu (Crop Box / Annotation Crop) ayarları güncellendi.",
                    $"Updated Crop Box / Annotation Crop settings on {cropUpdated} plan view(s).");
                // A full re-audit follows the change so the reloaded table reflects the new crop
                // state.
                summary = UnderlayViewPrepService.AuditPlanViews(
                    doc,
                    viewIds: null,
                    includeWallRangeCounts: includeWalls,
                    auditProgress: CropAuditProgress,
                    isCancelled: AuditCancelled,
                    includeSheetCheck: includeSheets);
                _lastAuditSummary = summary;
                _hasScanned = true;
                _lastIncludeWalls = includeWalls;
                _lastIncludeSheets = includeSheets;
                var auditSummary = ApplyViewScopeFilter(summary);

                return BuildJsonResponse(
                    ok: true,
                    message: cropMsg,
                    reloadHtml: RenderReportHtml(auditSummary, doc, uidoc, lang: uiLang));
            }

            // Confirming replaces the targets with the plan's stored ids and forces action_mode to
            // the plan's mode, so the run matches what was previewed even if the settings changed
            // since.
            if (sub is "apply_dryrun" or "confirm_dryrun")
            {
                if (_lastDryRun is null)
                {
                    return BuildJsonResponse(false, L("Uygulanacak aktif Dry-Run planı yok. Önce 'Dry-Run Önizle' çalıştırın.", "No active Dry-Run plan. Run Dry-Run Preview first."));
                }

                var planIds = ExtractIntList(_lastDryRun, "target_view_ids");
                if (planIds.Count == 0)
                {
                    // A plan with no target ids is discarded so that a later confirm reports that
                    // no plan exists.
                    _lastDryRun = null;
                    return BuildJsonResponse(
                        ok: true,
                        message: L("Dry-Run planında uygulanacak görünüm yok.", "Dry-Run plan has no actionable views."),
                        reloadHtml: RenderReportHtml(summaryForScope, doc, uidoc, lang: uiLang));
                }

                targetViewIds = planIds;
                var modeFromPlan = GetString(_lastDryRun, "action_mode", "duplicate");
                _settings["action_mode"] = modeFromPlan;
            }
            else if (sub is not "create_working_views" and not "clear_underlay" and not "apply" and not "run")
            {
                throw new ArgumentException("Unknown underlay action: " + sub);
            }

            var actionMode = GetString(_settings, "action_mode", "duplicate").Trim().ToLowerInvariant();
            // create_working_views always duplicates and clear_underlay always clears. apply, run
            // and the confirm names duplicate unless action_mode is "clear"; for example,
            // action_mode "clear" with "apply" takes the clear branch.
            var runDuplicate =
                sub == "create_working_views"
                || ((sub == "apply" || sub == "run" || sub == "apply_dryrun" || sub == "confirm_dryrun") && actionMode != "clear");
            var skipSheeted = ReadBoolean(_settings, "skip_sheeted");
            // Values below 1 are raised to 1, and a missing or unreadable value becomes 2.
            var startIndex = Math.Max(1, GetInt(_settings, "start_index", 2));

            // With no targets, the reply reports all plans clean and nothing is run or re-audited.
            if (targetViewIds.Count > 0)
            {
                if (runDuplicate)
                {
                    var prefix = GetString(_settings, "working_prefix", string.Empty);
                    // The suffix is used untrimmed, as the dry run names it. A blank suffix falls
                    // back to the default.
                    var suffix = GetString(_settings, "working_suffix", " - Working (No Underlay)");
                    if (string.IsNullOrWhiteSpace(suffix))
                    {
                        suffix = " - Working (No Underlay)";
                    }

                    // Detailing is copied unless the setting is explicitly false.
                    var copyDetailing = ReadBoolean(_settings, "duplicate_with_detailing", true);
                    var createResult = UnderlayViewPrepService.CreateCleanWorkingViews(
                        doc,
                        targetViewIds,
                        suffix,
                        copyDetailing,
                        prefix,
                        skipSheeted,
                        CreateProgress,
                        startIndex,
                        AuditCancelled);

                    // The stored plan is used up once a run happens, so confirming again needs a
                    // fresh preview.
                    _lastDryRun = null;

                    var createdCount = GetInt(createResult, "created_count", 0);
                    var createdSheeted = GetInt(createResult, "skipped_sheeted_count", 0);
                    // If created_views is missing or not a sequence of dictionaries, createdList
                    // is null, which skips the automatic crop and renders without created views.
                    var createdList = createResult.TryGetValue("created_views", out var cvObj) ? (cvObj as IEnumerable<IDictionary<string, object?>>)?.ToList() : null;

                    // The automatic crop runs only for apply/run when the payload itself carried
                    // one of the crop alias keys. It uses each created entry's working_view_id,
                    // drops non-positive ids and reports no progress.
                    if (createdList is not null && createdList.Count > 0 && ShouldAutoApplyCropOnRun(data, sub))
                    {
                        var createdIds = createdList
                            .Select(cv => Ids.SafeValue(cv.TryGetValue("working_view_id", out var wid) ? wid : null, -1))
                            .Where(id => id > 0)
                            .ToList();
                        if (createdIds.Count > 0)
                        {
                            UnderlayViewPrepService.ApplyCropSettingsToPlanViews(
                                doc,
                                createdIds,
                                ReadBoolean(_settings, "crop_enabled", true),
                                ReadBoolean(_settings, "crop_visible"),
                                ReadBoolean(_settings, "annotation_crop", true),
                                null,
                                AuditCancelled);
                        }
                    }

                    var createdMsg = createdSheeted > 0
                        ? L(
                            $"{createdCount} adet temiz çalışma görünümü kopyalandı ({createdSheeted} paftadaki görünüm atlandı).",
                            $"Created {createdCount} clean working view(s) ({createdSheeted} sheeted skipped).")
                        : L(
                            $"{createdCount} adet temiz çalışma görünümü (Working View) kopyalandı.",
                            $"Created {createdCount} clean working view(s).");
                    // The re-audit includes the new working views. The created list is passed to
                    // the renderer so they can be shown alongside the table.
                    summary = UnderlayViewPrepService.AuditPlanViews(
                        doc,
                        viewIds: null,
                        includeWallRangeCounts: includeWalls,
                        auditProgress: CreateAuditProgress,
                        isCancelled: AuditCancelled,
                        includeSheetCheck: includeSheets);
                    _lastAuditSummary = summary;
                    _hasScanned = true;
                    _lastIncludeWalls = includeWalls;
                    _lastIncludeSheets = includeSheets;
                    var resultSummary = ApplyViewScopeFilter(summary);

                    return BuildJsonResponse(
                        ok: true,
                        message: createdMsg,
                        reloadHtml: RenderReportHtml(resultSummary, doc, uidoc, createdViews: createdList, lang: uiLang));
                }
                else
                {
                    // detach_template is the stored name of the alias pair, which
                    // MergeSettingsFromPayload keeps equal to detach_templates.
                    var detachTemplate = ReadBoolean(_settings, "detach_template");
                    var clearResult = UnderlayViewPrepService.ClearUnderlayOnViews(
                        doc,
                        targetViewIds,
                        detachTemplate,
                        skipSheeted,
                        ClearProgress,
                        AuditCancelled);

                    _lastDryRun = null;

                    var cleared = GetInt(clearResult, "cleared_count", 0);
                    var locked = GetInt(clearResult, "skipped_locked_count", 0);
                    var sheeted = GetInt(clearResult, "skipped_sheeted_count", 0);
                    // Cleared ids feed both the optional automatic crop and the renderer's
                    // highlighting of changed rows.
                    var clearedIds = ExtractIntList(clearResult, "cleared_view_ids");

                    if (clearedIds.Count > 0 && ShouldAutoApplyCropOnRun(data, sub))
                    {
                        _ = UnderlayViewPrepService.ApplyCropSettingsToPlanViews(
                            doc,
                            clearedIds,
                            ReadBoolean(_settings, "crop_enabled", true),
                            ReadBoolean(_settings, "crop_visible"),
                            ReadBoolean(_settings, "annotation_crop", true),
                            null,
                            AuditCancelled);
                    }

                    var clearedMsg = L($"{cleared} adet kat planında altlık (Underlay) temizlendi", $"Cleared Underlay on {cleared} plan view(s)");
                    // The skip counts are appended only when at least one view was skipped, and
                    // the sentence is closed with a period either way.
                    if (locked > 0 || sheeted > 0)
                    {
                        clearedMsg += L($" ({locked} şablon kilitli, {sheeted} paftadaki atlandı)", $" ({locked} template-locked, {sheeted} sheeted skipped)");
                    }

                    clearedMsg += ".";
                    summary = UnderlayViewPrepService.AuditPlanViews(
                        doc,
                        viewIds: null,
                        includeWallRangeCounts: includeWalls,
                        auditProgress: ClearAuditProgress,
                        isCancelled: AuditCancelled,
                        includeSheetCheck: includeSheets);
                    _lastAuditSummary = summary;
                    _hasScanned = true;
                    _lastIncludeWalls = includeWalls;
                    _lastIncludeSheets = includeSheets;
                    var resultSummary = ApplyViewScopeFilter(summary);

                    return BuildJsonResponse(
                        ok: true,
                        message: clearedMsg,
                        reloadHtml: RenderReportHtml(resultSummary, doc, uidoc, clearedIds: clearedIds, lang: uiLang));
                }
            }
            else
            {
                return BuildJsonResponse(ok: true, L("Altlığı açık veya seçili kat planı görünümü bulunmadı (tüm planlar temiz).", "No plan views with active underlay or selection found (all plans are clean)."));
            }
        }
        catch (OperationCanceledException cancel)
        {
            // A cancel reply sets cancelled true and uses the exception's own message, falling
            // back to a localized text when that message is blank.
            var msg = string.IsNullOrWhiteSpace(cancel.Message) ? L("İşlem kullanıcı tarafından iptal edildi.", "Operation cancelled by user.") : cancel.Message;
            return Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["handled"] = true,
                ["cmd"] = "tool_action",
                ["ok"] = false,
                ["cancelled"] = true,
                ["message"] = msg,
                ["status_message_tr"] = msg,
            });
        }
        catch (Exception ex)
        {
            // Other failures return ok false with a localized, prefixed message and the raw
            // message in the error field; no HTML reload is sent.
            return BuildJsonResponse(false, L("Underlay View Prep uyarısı: " + ex.Message, "Underlay View Prep notice: " + ex.Message), null, ex.Message);
        }
    }

    /// <summary>
    /// Deck with the stored settings only, in Turkish, without UI state, metrics or a plan.
    /// </summary>
    public string BuildDeckHtml() => UnderlayViewPrepRules.BuildStudioDeckHtml(_settings, "tr");

    public string BuildDeckHtml(string lang, IDictionary<string, object?>? auditMetrics = null, IDictionary<string, object?>? dryRunPlan = null)
        => UnderlayViewPrepRules.BuildStudioDeckHtml(_settings, lang, _uiState, auditMetrics, dryRunPlan);

    /// <summary>
    /// A blank lang falls back to the UI language. The report HTML is wrapped for the web view
    /// together with a deck built from settings, UI state, the same summary and the current dry-run
    /// plan.
    /// </summary>
    private string RenderReportHtml(
        IDictionary<string, object?> summary,
        Document doc,
        UIDocument? uidoc,
        IEnumerable<IDictionary<string, object?>>? createdViews = null,
        IEnumerable<long>? clearedIds = null,
        string lang = "tr")
    {
        var resolvedLang = string.IsNullOrWhiteSpace(lang) ? ThemeShell.GetUiLanguage("tr") : lang;
        var html = UnderlayViewPrepService.RenderUnderlayPrepHtmlReport(summary, createdViews, clearedIds, null, false, doc, uidoc, null, resolvedLang);
        return ThemeShell.EnhanceStudioHtmlForWebView(html, "underlay_prep", BuildDeckHtml(resolvedLang, summary, _lastDryRun));
    }

    /// <summary>
    /// Keys nested under ui_state are applied first, then the same keys at the top level of the
    /// payload override them. Null values are skipped, so a key cannot be cleared once set.
    /// </summary>
    private void UpdateUiState(IDictionary<string, object?> data)
    {
        if (data.TryGetValue("ui_state", out var rawUi) && rawUi is IDictionary<string, object?> dict)
        {
            foreach (var key in UiStateKeys)
            {
                if (dict.TryGetValue(key, out var val) && val is not null)
                {
                    _uiState[key] = val;
                }
            }
        }

        foreach (var key in UiStateKeys)
        {
            if (data.TryGetValue(key, out var val2) && val2 is not null)
            {
                _uiState[key] = val2;
            }
        }
    }

    /// <summary>
    /// view_id is checked before element_id. Only scalars (strings or non-enumerables) are
    /// considered, and the first positive id wins; for example, view_id [5, 6] is skipped as a
    /// list. Returns -1 when neither yields an id.
    /// </summary>
    private static long ExtractSingleViewId(IDictionary<string, object?> data)
    {
        foreach (var key in new[] { "view_id", "element_id" })
        {
            if (data.TryGetValue(key, out var raw) && raw is not null && (raw is string || raw is not System.Collections.IEnumerable))
            {
                var id = Ids.SafeValue(raw, -1);
                if (id > 0)
                {
                    return id;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Rows that are not string-keyed dictionaries are dropped silently, and a missing or string
    /// "views" value yields an empty list.
    /// </summary>
    private static List<IDictionary<string, object?>> ExtractViewDictionaries(IDictionary<string, object?> summary)
    {
        var list = new List<IDictionary<string, object?>>();
        if (summary.TryGetValue("views", out var raw) && raw is System.Collections.IEnumerable enumerable and not string)
        {
            foreach (var item in enumerable)
            {
                if (item is IDictionary<string, object?> dict)
                {
                    list.Add(dict);
                }
            }
        }

        return list;
    }

    /// <summary>Hub may send view names; match plan rows and select their view ids.</summary>
    private static List<long> MatchHubViewNamesToIds(IDictionary<string, object?> data, IDictionary<string, object?> summary)
    {
        // The payload's "views" must be a non-string sequence of names. Names are repaired with
        // TurkishText and trimmed on both sides, then compared case-insensitively, so "Level 1"
        // matches a row named "level 1 ". Duplicate ids are removed while the first order is kept.
        var ids = new List<long>();
        if (!data.TryGetValue("views", out var rawViews) || rawViews is not System.Collections.IEnumerable enumName || rawViews is string)
        {
            return ids;
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in enumName)
        {
            var n = TurkishText.ToUnicode(item, repairMojibake: true).Trim();
            if (!string.IsNullOrEmpty(n))
            {
                names.Add(n);
            }
        }

        if (names.Count == 0)
        {
            return ids;
        }

        foreach (var row in ExtractViewDictionaries(summary))
        {
            var name = row.TryGetValue("view_name", out var vn) ? TurkishText.ToUnicode(vn, repairMojibake: true).Trim() : string.Empty;
            if (string.IsNullOrEmpty(name) || !names.Contains(name))
            {
                continue;
            }

            var vid = Ids.SafeValue(row.TryGetValue("view_id", out var idObj) ? idObj : null, -1);
            if (vid > 0)
            {
                ids.Add(vid);
            }
        }

        return ids.Distinct().ToList();
    }

    /// <summary>
    /// Only keys present in the payload overwrite a setting, and the value written is the
    /// normalized one. Sending either alias updates both members of its pair, while the
    /// crop-visibility pair stores two separately normalized values.
    /// </summary>
    private void MergeSettingsFromPayload(IDictionary<string, object?> data)
    {
        var normalized = UnderlayViewPrepRules.NormalizeStudioOptions(data);
        if (data.ContainsKey("action_mode"))
        {
            _settings["action_mode"] = normalized["action_mode"];
        }

        if (data.ContainsKey("view_scope"))
        {
            _settings["view_scope"] = normalized["view_scope"];
        }

        if (data.ContainsKey("working_prefix"))
        {
            _settings["working_prefix"] = normalized["working_prefix"];
        }

        if (data.ContainsKey("working_suffix"))
        {
            _settings["working_suffix"] = normalized["working_suffix"];
        }

        if (data.ContainsKey("start_index"))
        {
            _settings["start_index"] = normalized["start_index"];
        }

        if (data.ContainsKey("duplicate_with_detailing"))
        {
            _settings["duplicate_with_detailing"] = normalized["duplicate_with_detailing"];
        }

        if (data.ContainsKey("detach_template") || data.ContainsKey("detach_templates"))
        {
            _settings["detach_template"] = normalized["detach_template"];
            _settings["detach_templates"] = normalized["detach_template"];
        }

        if (data.ContainsKey("skip_sheeted"))
        {
            _settings["skip_sheeted"] = normalized["skip_sheeted"];
        }

        if (data.ContainsKey("include_wall_counts"))
        {
            _settings["include_wall_counts"] = normalized["include_wall_counts"];
        }

        if (data.ContainsKey("include_sheet_check"))
        {
            _settings["include_sheet_check"] = normalized["include_sheet_check"];
        }

        if (data.ContainsKey("crop_enabled") || data.ContainsKey("enable_crop_view"))
        {
            _settings["crop_enabled"] = normalized["crop_enabled"];
            _settings["enable_crop_view"] = normalized["crop_enabled"];
        }

        if (data.ContainsKey("crop_visible") || data.ContainsKey("disable_crop_visible"))
        {
            _settings["crop_visible"] = normalized["crop_visible"];
            _settings["disable_crop_visible"] = normalized["disable_crop_visible"];
        }

        if (data.ContainsKey("annotation_crop"))
        {
            _settings["annotation_crop"] = normalized["annotation_crop"];
        }
    }

    /// <summary>
    /// The automatic crop after a plain apply or run is switched on only by the presence of a crop
    /// key in this payload, not by its value or by stored settings.
    /// </summary>
    private static bool ShouldAutoApplyCropOnRun(IDictionary<string, object?> data, string sub)
    {
        if (sub != "apply" && sub != "run")
        {
            return false;
        }

        return data.ContainsKey("enable_crop_view") || data.ContainsKey("disable_crop_visible");
    }

    /// <summary>
    /// Filtering applies only to the exact ordinal scope "only_active_underlay"; any other scope
    /// returns the same summary instance. The filtered copy is shallow, and only "views" is
    /// replaced, so counts and flagged_view_ids are carried over unchanged.
    /// </summary>
    private IDictionary<string, object?> ApplyViewScopeFilter(IDictionary<string, object?> summary)
    {
        var scope = GetString(_settings, "view_scope", "all_plans");
        if (scope != "only_active_underlay")
        {
            return summary;
        }

        var filtered = new Dictionary<string, object?>(summary, StringComparer.Ordinal);
        // A typed row sequence is filtered directly. Otherwise, any non-generic sequence is
        // reduced to its dictionary items first. When "views" is absent, the copy is returned
        // unchanged.
        if (summary.TryGetValue("views", out var rawViews) && rawViews is IEnumerable<IDictionary<string, object?>> rows)
        {
            filtered["views"] = UnderlayViewPrepRules.FilterAuditRowsByScope(rows, scope);
        }
        else if (summary.TryGetValue("views", out var rawViews2) && rawViews2 is System.Collections.IEnumerable enumerable)
        {
            var list = enumerable.OfType<IDictionary<string, object?>>().ToList();
            filtered["views"] = UnderlayViewPrepRules.FilterAuditRowsByScope(list, scope);
        }

        return filtered;
    }

    /// <summary>
    /// status_message_tr repeats the message whatever the UI language. reload_html and error are
    /// added only when non-empty, so the page can tell a plain status reply from one that redraws.
    /// </summary>
    private static string BuildJsonResponse(bool ok, string message, string? reloadHtml = null, string? error = null)
    {
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["handled"] = true,
            ["cmd"] = "tool_action",
            ["ok"] = ok,
            ["message"] = message,
            ["status_message_tr"] = message,
        };

        if (!string.IsNullOrEmpty(reloadHtml))
        {
            dict["reload_html"] = reloadHtml;
        }

        if (!string.IsNullOrEmpty(error))
        {
            dict["error"] = error;
        }

        return Json.Dumps(dict);
    }

    /// <summary>
    /// Missing or null values return the fallback. Otherwise the accepted forms are a bool, "1",
    /// "0" or any text bool.TryParse accepts, such as "False". Anything else, such as "yes",
    /// throws, and inside ExecuteStudioAction that becomes an error reply.
    /// </summary>
    private static bool ReadBoolean(IDictionary<string, object?> data, string key, bool fallback = false)
    {
        if (!data.TryGetValue(key, out var value) || value is null)
        {
            return fallback;
        }

        if (value is bool b)
        {
            return b;
        }

        var text = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
        if (text == "1")
        {
            return true;
        }

        if (text == "0")
        {
            return false;
        }

        if (bool.TryParse(text, out var parsed))
        {
            return parsed;
        }

        throw new ArgumentException("Invalid checkbox value for " + key);
    }

    /// <summary>
    /// The first key present among the three wins, even when its value is null, which counts as
    /// provided but empty. In a list, nulls and blanks are skipped, "__NONE__" only sets a flag,
    /// strings go through Ids.ParseBatchText and any parse error throws. ["__NONE__"] gives (empty,
    /// true, true), while ["__NONE__", "12"] gives ([12], false, true) because real ids cancel the
    /// marker.
    /// </summary>
    private static (List<long> Ids, bool NoneSelected, bool WasProvided) ParseSelectedViewIds(IDictionary<string, object?> data)
    {
        object? raw = null;
        var provided = false;
        foreach (var key in new[] { "selected_row_ids", "element_ids", "checked_ids" })
        {
            if (data.TryGetValue(key, out var value))
            {
                provided = true;
                raw = value;
                break;
            }
        }

        if (!provided || raw is null)
        {
            return (new List<long>(), false, provided);
        }

        if (raw is System.Collections.IEnumerable enumerable and not string && raw is not string)
        {
            var list = new List<long>();
            var noneSelected = false;
            foreach (var item in enumerable)
            {
                if (item is null)
                {
                    continue;
                }

                if (item is string ss)
                {
                    var token = ss.Trim();
                    if (token.Length == 0)
                    {
                        continue;
                    }

                    if (string.Equals(token, "__NONE__", StringComparison.OrdinalIgnoreCase))
                    {
                        noneSelected = true;
                        continue;
                    }

                    var parsed = Ids.ParseBatchText(token);
                    if (parsed.Item2.Count > 0)
                    {
                        throw new ArgumentException("Invalid selected view identifiers.");
                    }

                    list.AddRange(parsed.Item1);
                    continue;
                }

                list.Add(Ids.Value(item));
            }

            return (list.Distinct().ToList(), noneSelected && list.Count == 0, true);
        }

        // A scalar follows the same rules: the marker alone means none selected, blank means
        // provided but empty, and other text is parsed as a batch of ids.
        var single = Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        if (string.Equals(single, "__NONE__", StringComparison.OrdinalIgnoreCase))
        {
            return (new List<long>(), true, true);
        }

        if (string.IsNullOrWhiteSpace(single))
        {
            return (new List<long>(), false, true);
        }

        var parsedSingle = Ids.ParseBatchText(single);
        if (parsedSingle.Item2.Count > 0)
        {
            throw new ArgumentException("Invalid selected view identifiers.");
        }

        return (parsedSingle.Item1, false, true);
    }

    /// <summary>
    /// Only positive ids are kept, in input order; duplicates are not removed, and a missing or
    /// string value gives an empty list.
    /// </summary>
    private static List<long> ExtractIntList(IDictionary<string, object?> dict, string key)
    {
        var list = new List<long>();
        if (dict.TryGetValue(key, out var raw) && raw is System.Collections.IEnumerable enumerable and not string)
        {
            foreach (var item in enumerable)
            {
                var id = Ids.SafeValue(item, -1);
                if (id > 0)
                {
                    list.Add(id);
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Collects every positive view_id from the summary rows in order; rows without a view_id are
    /// skipped.
    /// </summary>
    private static List<long> ExtractAllViewIds(IDictionary<string, object?> auditSummary)
    {
        var list = new List<long>();
        if (auditSummary.TryGetValue("views", out var raw) && raw is System.Collections.IEnumerable enumerable and not string)
        {
            foreach (var item in enumerable)
            {
                if (item is IDictionary<string, object?> dict && dict.TryGetValue("view_id", out var idRaw))
                {
                    var id = Ids.SafeValue(idRaw, -1);
                    if (id > 0)
                    {
                        list.Add(id);
                    }
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Only ids that resolve to an existing element are selected. If none resolve, the current
    /// Revit selection is left untouched, and the count returned is the number actually selected.
    /// </summary>
    private static int SelectElementsInRevit(Document doc, UIDocument uidoc, IEnumerable<long> ids)
    {
        var elementIds = new List<ElementId>();
        foreach (var idVal in ids)
        {
            var eid = Ids.Create(idVal);
            if (eid != ElementId.InvalidElementId && doc.GetElement(eid) is not null)
            {
                elementIds.Add(eid);
            }
        }

        if (elementIds.Count > 0)
        {
            uidoc.Selection.SetElementIds(elementIds);
        }

        return elementIds.Count;
    }

    /// <summary>
    /// Null dictionaries, missing keys and null values all return the fallback; other values are
    /// converted with the invariant culture.
    /// </summary>
    private static string GetString(IDictionary<string, object?>? dict, string key, string fallback)
    {
        if (dict is not null && dict.TryGetValue(key, out var value) && value is not null)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? fallback;
        }

        return fallback;
    }

    /// <summary>
    /// Values that Convert.ToInt32 rejects, such as "abc", return the fallback instead of throwing.
    /// A double is rounded half to even, so 2.5 becomes 2.
    /// </summary>
    private static int GetInt(IDictionary<string, object?>? dict, string key, int fallback)
    {
        if (dict is null || !dict.TryGetValue(key, out var value) || value is null)
        {
            return fallback;
        }

        try
        {
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return fallback;
        }
    }
}
