/*
 * Runs a Revit studio panel that audits viewport placement across sheets, previews and applies
 * alignment of drifted plan viewports, restyles viewport boundary lines, and exports audit
 * reports. RenderInitialHtml loads a cheap sheet catalog and a lazy report that has no viewport
 * data. ExecuteStudioAction then handles each UI command, merging UI state and settings from the
 * payload before it acts. The instance keeps the document, catalog, last report, last dry-run plan
 * with its checked ids, and the scan scope between calls, so later commands such as export, select
 * and apply work from the most recent scan. An apply_dryrun needs an earlier preview, and commands
 * that need scanned viewport data reject a lazy catalog report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.UI;
using View = Autodesk.Revit.DB.View;

namespace Veltavex.Tools.ViewportLine
{
    /// <summary>
    /// The class carries three tool identifiers, while ToolId below returns only
    /// "solve.viewport_liner".
    /// </summary>
    [VeltavexTool("solve.viewport_liner")]
    [VeltavexTool("viewport_liner")]
    [VeltavexTool("viewport_line")]
    public sealed class ViewportLineStudio : IStudioToolHandler
    {
        /// <summary>
        /// The document that all cached state below belongs to. Each entry point compares it with
        /// the context document so that a catalog, report or dry-run built for one document is
        /// never reused on another.
        /// </summary>
        private Document _document;
        /// <summary>
        /// Plan from the last dryrun_align or dryrun_lines call, or null when no preview is
        /// pending. Its "kind" value decides whether apply_dryrun aligns or restyles. It is cleared
        /// by every new scan, refresh and apply, because its rows refer to the report it was built
        /// from.
        /// </summary>
        private Dictionary<string, object> _lastDryRun;
        /// <summary>
        /// Most recent audit report, which is either a lazy catalog or a scanned one.
        /// ExecuteStudioAction reuses it instead of rescanning on every call, and
        /// RefreshCurrentScope replaces it.
        /// </summary>
        private Dictionary<string, object> _lastReport;
        /// <summary>
        /// When true, RefreshCurrentScope reruns the whole-project audit instead of rescanning
        /// chosen sheets. Only audit_all_sheets sets it, and a selective scan or a fresh render
        /// clears it.
        /// </summary>
        private bool _isFullProjectScanned;
        /// <summary>
        /// Lightweight sheet list from CollectSheetCatalog. It is fetched again when empty, on
        /// every render and selective scan, and when a refresh forces it.
        /// </summary>
        private List<SheetAuditInput> _sheetCatalog = new List<SheetAuditInput>();
        /// <summary>
        /// Sheet ids behind the current scanned report. When this list is non-empty and no
        /// full-project scan is active, RefreshCurrentScope rescans just these sheets. When it is
        /// empty, the refresh falls back to the lazy catalog.
        /// </summary>
        private List<long> _scannedSheetIds = new List<long>();
        /// <summary>
        /// Checked row ids captured with the last dry-run, so apply_dryrun acts on the rows that
        /// were previewed rather than on whatever the later payload has checked. It is reset after
        /// each apply.
        /// </summary>
        private List<long> _lastDryRunExplicitIds = new List<long>();
        /// <summary>
        /// Only these keys are copied from a payload into _uiState, and all other keys are ignored.
        /// The stored values are handed back to the deck builder, so tab, filters, picker query,
        /// page and scroll position survive a reload.
        /// </summary>
        private static readonly string[] UiStateKeys = new[]
        {
            "active_tab", "search_query", "status_filter", "sheet_filter", "sheet_picker_query", "page", "scroll_y"
        };
        /// <summary>
        /// Case-sensitive keys: "Page" would not match "page".
        /// </summary>
        private readonly Dictionary<string, object> _uiState = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Settings are all stored as strings and parsed at the point of use by ParseToleranceMm,
        /// ParseSnapMm, GetInt and TryParseRgbText. A bad value only takes effect when it is read.
        /// For example, "drift_tolerance_mm" = "2.5" yields 2.5 mm. The keys pattern_name and
        /// export_path are absent until they are seeded or sent.
        /// </summary>
        private readonly Dictionary<string, object> _settings = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["scope"] = "active_sheet",
            ["line_weight"] = "1",
            ["color_rgb"] = "0,0,0",
            ["align_mode"] = "center",
            ["snap_mm"] = "5",
            ["drift_tolerance_mm"] = "2.5"
        };

        public string ToolId => "solve.viewport_liner";

        /// <summary>
        /// Builds the first panel HTML without scanning any viewport. It checks the document, drops
        /// cached results if the document changed, reloads the sheet catalog, builds a lazy catalog
        /// report, seeds a default line pattern, and wraps the custom deck together with the report
        /// HTML.
        /// </summary>
        public string RenderInitialHtml(ToolLaunchContext ctx)
        {
            ctx.ValidateActiveDocument();
            ctx.ThrowIfCancelled();

            var doc = ctx.Doc ?? throw new InvalidOperationException("No active document.");
            if (_document != null)
            {
                // A cached document that was closed or replaced invalidates every cached result,
                // so state is reset here. ExecuteStudioAction throws in the same situation instead
                // of resetting.
                if (!_document.IsValidObject || !Equals(_document, doc))
                {
                    _lastDryRun = null;
                    _lastReport = null;
                    _sheetCatalog = new List<SheetAuditInput>();
                    _scannedSheetIds = new List<long>();
                    _isFullProjectScanned = false;
                    _lastDryRunExplicitIds = new List<long>();
                }
            }
            _document = doc;

            // Any language other than "en", compared without regard to case, selects the Turkish
            // strings throughout.
            var lang = ThemeShell.GetUiLanguage("tr");
            var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            var tolMm = ParseToleranceMm(_settings);

            ctx.ReportProgress(20, 100, isEn ? "Loading lightweight project sheet list..." : "Projedeki pafta listesi hızlıca yükleniyor...");
            // The cancel callback lets catalog collection stop early, and the ThrowIfCancelled
            // call right after it raises the cancellation before any report is built.
            _sheetCatalog = ViewportLineService.CollectSheetCatalog(doc, () => ctx.IsCancelled);
            ctx.ThrowIfCancelled();

            // Scan state is reset, so the first report is a lazy catalog. The user must pick
            // sheets or run a full audit before any viewport rows exist.
            _scannedSheetIds = new List<long>();
            _isFullProjectScanned = false;
            var report = ViewportLineAudit.BuildLazySheetCatalogReport(_sheetCatalog, tolMm, ResolveActiveSheetId(doc), lang);

            _lastReport = report;

            ctx.ReportProgress(85, 100, isEn ? "Loading line patterns and preparing Viewport Liner Studio..." : "Çizgi desenleri ve Viewport Liner Studio hazırlanıyor...");

            // Pre-collect line pattern options to inject into custom deck
            var linePatterns = ViewportLineService.CollectLinePatternOptions(doc);
            // The first pattern becomes the default only when none has been chosen, so a pattern
            // the user picked earlier survives a re-render.
            if (!_settings.ContainsKey("pattern_name") && linePatterns.Count > 0)
            {
                _settings["pattern_name"] = linePatterns[0].Name;
            }

            // The custom deck holds the controls, and EnhanceStudioHtmlForWebView combines it with
            // the rendered sheet/viewport report HTML for the web view.
            var html = BuildViewportCustomDeck(doc, linePatterns, report, lang: lang);
            return ThemeShell.EnhanceStudioHtmlForWebView(
                ViewportLineService.RenderSheetViewportHtmlString(report, lang),
                "viewport_liner",
                html,
                lang);
        }

        /// <summary>
        /// Handles one UI command and returns a JSON string carrying handled, ok, message,
        /// export_path and, when refresh stays true, reload_html. A cancellation returns ok false
        /// with cancelled true. Other exceptions, such as ArgumentException from validation or an
        /// unknown command, leave this method.
        /// </summary>
        public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload)
        {
            var lang = ThemeShell.GetUiLanguage("tr");
            var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);

            try
            {
                ctx.ValidateActiveDocument();
                ctx.ThrowIfCancelled();

                var doc = ctx.Doc ?? throw new InvalidOperationException(isEn ? "No active document." : "Aktif Revit belgesi bulunamadı.");
                if (_document != null)
                {
                    // Unlike the first render, a document switch here is an error rather than a
                    // reset. This keeps ids cached from the earlier document from being applied to
                    // the new one until the tool is reopened.
                    if (!_document.IsValidObject || !Equals(_document, doc))
                    {
                        throw new InvalidOperationException(isEn ? "Reopen viewport tools for the active document." : "Aktif belge değişti; Viewport Line aracını yeniden açın.");
                    }
                }
                _document = doc;
                var uidoc = ctx.UiDoc ?? throw new InvalidOperationException(isEn ? "No active UI document." : "Aktif UI belgesi bulunamadı.");

                // A null subAction means "refresh". Trimming and lower-casing let " Audit " match
                // "audit".
                var cmd = (subAction ?? "refresh").Trim().ToLowerInvariant();
                payload = payload ?? new Dictionary<string, object>(StringComparer.Ordinal);

                // UI state and settings are merged before the command runs, so a command uses
                // settings sent in the same payload. For example, a new tolerance applies to the
                // scan it arrives with.
                UpdateUiStateFromPayload(payload);
                SyncSettingsFromPayload(payload);

                // Opening a sheet or view returns early, with no report or pattern work and no
                // reload_html, because the panel content does not change.
                if (cmd == "open_view" || cmd == "open_sheet")
                {
                    var targetId = ExtractSingleElementId(payload);
                    ctx.ReportProgress(50, 100, isEn ? "Opening target in Revit..." : "Hedef Revit'te açılıyor...");
                    var openMessage = ViewportLineService.OpenSheetOrViewDirect(uidoc, targetId, cmd == "open_sheet", lang);
                    ctx.ReportProgress(100, 100, openMessage);
                    return Json.Serialize(new Dictionary<string, object>
                    {
                        ["handled"] = true,
                        ["cmd"] = "tool_action",
                        ["ok"] = true,
                        ["message"] = openMessage,
                        ["status_message_tr"] = openMessage
                    });
                }

                // Read after the settings sync. An out-of-range tolerance or snap value silently
                // falls back to 2.5 mm or 5 mm.
                var tolMm = ParseToleranceMm(_settings);
                var snapMm = ParseSnapMm(_settings);
                var alignMode = ViewportLineAudit.NormalizeAlignMode(GetString(_settings, "align_mode", "center"));

                // The catalog is collected here only when it is still empty, for example when this
                // handler's first call is an action rather than a render.
                if (_sheetCatalog.Count == 0)
                {
                    _sheetCatalog = ViewportLineService.CollectSheetCatalog(doc, () => ctx.IsCancelled);
                }

                // The cached report is reused when present, so exports, selection and dry-runs
                // work from the last scan. A lazy catalog report is built only when nothing is
                // cached.
                var report = _lastReport ?? ViewportLineAudit.BuildLazySheetCatalogReport(_sheetCatalog, tolMm, ResolveActiveSheetId(doc), lang);
                ctx.ThrowIfCancelled();

                var linePatterns = ViewportLineService.CollectLinePatternOptions(doc);
                // The pattern is seeded again when it is missing or blank, for example after a
                // payload sent an empty pattern_name.
                if (!_settings.TryGetValue("pattern_name", out var pVal) || string.IsNullOrWhiteSpace(Convert.ToString(pVal)))
                {
                    if (linePatterns.Count > 0)
                    {
                        _settings["pattern_name"] = linePatterns[0].Name;
                    }
                }

                // Each case starts from success with a panel reload and overrides these values.
                // Setting refresh to false suppresses reload_html.
                var ok = true;
                var refresh = true;
                var message = string.Empty;
                string exportPath = null;
                var noSheetMessage = isEn ? "Select one or more sheets from the sheet list to inspect their viewports (or click 'Audit All Sheets')." : "Önce pafta listesinden bir veya daha fazla pafta seçip görünümleri tarayın (veya 'Tüm Paftaları Tara'yı seçin).";

                switch (cmd)
                {
                    case "scan_sheets":
                    case "inspect_sheet":
                    case "select_sheet":
                        // Explicitly chosen sheets come first. When none are sent, the active
                        // sheet is used if the payload sets use_active_sheet or the active view is
                        // already a sheet.
                        var scanIds = ExtractSelectedSheetIds(payload);
                        if (scanIds.Count == 0)
                        {
                            var useActive = PyText.Truthy(payload.TryGetValue("use_active_sheet", out var uActive) ? uActive : null)
                                || doc.ActiveView is ViewSheet;
                            if (useActive)
                            {
                                var activeSheetId = ResolveActiveSheetId(doc);
                                if (activeSheetId.HasValue && activeSheetId.Value > 0L)
                                {
                                    scanIds.Add(activeSheetId.Value);
                                }
                            }
                        }

                        // Still nothing to scan, so an error is reported and the panel is left as
                        // it is.
                        if (scanIds.Count == 0)
                        {
                            ok = false;
                            refresh = false;
                            message = isEn ? "Select at least one sheet from the sheet list (or open a Sheet in Revit)." : "Görünümleri taramak için pafta listesinden en az bir pafta seçin (veya Revit'te bir Pafta açın).";
                        }
                        else
                        {
                            ctx.ReportProgress(25, 100, isEn ? $"Scanning viewports on {scanIds.Count} selected sheet(s)..." : $"Seçili {scanIds.Count} paftadaki görünümler taranıyor...");
                            // The catalog is collected again before the audit so that sheet
                            // metadata matches the current model.
                            _sheetCatalog = ViewportLineService.CollectSheetCatalog(doc, () => ctx.IsCancelled);
                            // Progress is capped at 92 so the bar does not reach its end before
                            // the reload HTML is built.
                            report = ViewportLineService.AuditSelectedSheetsAndViewports(
                                doc,
                                scanIds,
                                _sheetCatalog,
                                tolMm,
                                ResolveActiveSheetId(doc),
                                (cur, tot, msg) => ctx.ReportProgress(Math.Min(92, cur), 100, msg),
                                () => ctx.IsCancelled);

                            // These ids are remembered so that a later refresh or apply rescans
                            // the same sheets. The full-project flag is cleared, and the old
                            // dry-run is dropped because its rows came from the previous report.
                            _scannedSheetIds = scanIds;
                            _isFullProjectScanned = false;
                            _lastReport = report;
                            _lastDryRun = null;
                            _uiState["active_tab"] = "audit";

                            // Counts come from report keys and default to 0. Invariant culture and
                            // the "0.0" format print a tolerance of 2.5 as "2.5" and 3 as "3.0"
                            // whatever the machine locale.
                            message = isEn
                                ? string.Format(CultureInfo.InvariantCulture, "Scanned {0} selected sheet(s), {1} viewport(s) ({2} drifted plan(s), tol {3:0.0} mm).",
                                    ViewportLineService.GetInt(report, "total_sheets", 0),
                                    ViewportLineService.GetInt(report, "total_viewports", 0),
                                    ViewportLineService.GetInt(report, "drifted_viewport_count", 0),
                                    tolMm)
                                : string.Format(CultureInfo.InvariantCulture, "Seçili {0} pafta ve {1} viewport tarandı ({2} kayan kat planı, tolerans {3:0.0} mm).",
                                    ViewportLineService.GetInt(report, "total_sheets", 0),
                                    ViewportLineService.GetInt(report, "total_viewports", 0),
                                    ViewportLineService.GetInt(report, "drifted_viewport_count", 0),
                                    tolMm);
                        }
                        break;

                    case "audit_all_sheets":
                    case "scan_all_sheets":
                        // After a full audit, the scanned ids come from the report's own
                        // "scanned_sheet_ids" list. The full-project flag makes later refreshes
                        // rerun the whole audit.
                        report = ViewportLineService.AuditProjectSheetsAndViewports(
                            doc,
                            tolMm,
                            progress: (cur, tot, msg) => ctx.ReportProgress(Math.Min(92, cur), 100, msg),
                            cancel: () => ctx.IsCancelled);
                        _sheetCatalog = ViewportLineService.CollectSheetCatalog(doc, () => ctx.IsCancelled);
                        _scannedSheetIds = ExtractLongList(report, "scanned_sheet_ids");
                        _isFullProjectScanned = true;
                        _lastReport = report;
                        _lastDryRun = null;
                        message = isEn
                            ? string.Format(CultureInfo.InvariantCulture, "Full project sheet audit completed ({0} sheet(s), {1} drifted plan(s), tolerance {2:0.0} mm).", ViewportLineService.GetInt(report, "total_sheets", 0), ViewportLineService.GetInt(report, "drifted_viewport_count", 0), tolMm)
                            : string.Format(CultureInfo.InvariantCulture, "Tüm proje pafta denetimi tamamlandı ({0} pafta, {1} kayan kat planı, tolerans {2:0.0} mm).", ViewportLineService.GetInt(report, "total_sheets", 0), ViewportLineService.GetInt(report, "drifted_viewport_count", 0), tolMm);
                        break;

                    case "audit_sheets":
                    case "refresh":
                    case "audit":
                        // Refresh drops any preview, forces a fresh catalog, and rebuilds the
                        // report in the current scope: full, selected sheets or lazy. The message
                        // depends on whether the result is still a lazy catalog.
                        _lastDryRun = null;
                        report = RefreshCurrentScope(doc, tolMm, lang, ctx, forceCatalogRefresh: true);
                        if (IsLazyCatalogReport(report))
                        {
                            message = isEn
                                ? $"Sheet list refreshed ({_sheetCatalog.Count} sheet(s)). Select sheet(s) to scan viewports."
                                : $"Pafta listesi yenilendi ({_sheetCatalog.Count} pafta). Görünümleri taramak için pafta seçin.";
                        }
                        else
                        {
                            message = isEn
                                ? string.Format(CultureInfo.InvariantCulture, "Sheet & viewport audit refreshed ({0} drifted plan viewport(s), tolerance {1:0.0} mm).", ViewportLineService.GetInt(report, "drifted_viewport_count", 0), tolMm)
                                : string.Format(CultureInfo.InvariantCulture, "Pafta ve viewport denetimi yenilendi ({0} kayan kat planı, tolerans {1:0.0} mm).", ViewportLineService.GetInt(report, "drifted_viewport_count", 0), tolMm);
                        }
                        break;

                    case "export_xlsx":
                    case "export_csv":
                        // Exports need scanned viewport data, so a lazy catalog is rejected
                        // without reloading the panel.
                        if (IsLazyCatalogReport(report))
                        {
                            ok = false;
                            refresh = false;
                            message = noSheetMessage;
                            break;
                        }
                        // Any command ending in "xlsx" exports XLSX, and every other command
                        // exports CSV.
                        var exportOption = cmd.EndsWith("xlsx", StringComparison.OrdinalIgnoreCase) ? "xlsx" : "csv";
                        
                        // The payload path is preferred over the stored setting. After the earlier
                        // settings sync both hold the same value whenever the payload sent one.
                        // ChangeExtension forces the extension to match the format, so
                        // "C:\out\audit.txt" exported as xlsx becomes "C:\out\audit.xlsx". Without
                        // a path, a timestamped file goes to the user exports directory.
                        var selectedPath = GetString(payload, "export_path", GetString(_settings, "export_path", string.Empty)).Trim();
                        var targetPath = selectedPath.Length > 0
                            ? Path.ChangeExtension(selectedPath, "." + exportOption)
                            : Path.Combine(UserConfig.UserDirectory("exports"), $"sheet_viewport_audit_{DateTime.Now:yyyyMMdd_HHmmss}.{exportOption}");

                        var dir = Path.GetDirectoryName(targetPath);
                        // A bare file name has no directory part, and such a path skips creation.
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }

                        ctx.ReportProgress(60, 100, isEn ? "Exporting sheet & viewport report..." : "Pafta & viewport raporu dışa aktarılıyor...");

                        // The audit report is reshaped for the exporter, which receives no
                        // cancellation check and no progress callback.
                        var exportReport = ViewportLineService.BuildSheetViewportExportReport(report);
                        var exportResult = Veltavex.Shared.Reports.ReportExport.ExportReport(
                            exportReport,
                            targetPath,
                            exportOption,
                            cancellationRequested: null,
                            progress: null);

                        ctx.ReportProgress(95, 100, isEn ? "Export completed." : "Dışa aktarım tamamlandı.");

                        // Success is judged only by the result containing "path". The returned
                        // path is preferred, and targetPath is used when that value converts to
                        // null.
                        ok = exportResult.ContainsKey("path");
                        if (ok)
                        {
                            exportPath = Convert.ToString(exportResult["path"], CultureInfo.InvariantCulture) ?? targetPath;
                            message = isEn
                                ? "Exported Sheet & Viewport Audit (" + exportOption.ToUpperInvariant() + "): " + exportPath
                                : "Pafta & Viewport Raporu kaydedildi (" + exportOption.ToUpperInvariant() + "): " + exportPath;
                        }
                        else
                        {
                            message = (isEn ? "Could not write export file to: " : "Dışa aktarma dosyası yazılamadı: ") + targetPath;
                        }
                        // Exporting leaves the report unchanged, so no reload is needed.
                        refresh = false;
                        break;

                    case "export_html_report":
                        if (IsLazyCatalogReport(report))
                        {
                            ok = false;
                            refresh = false;
                            message = noSheetMessage;
                            break;
                        }
                        ctx.ReportProgress(60, 100, isEn ? "Generating printable executive HTML report..." : "Yazdırılabilir HTML yönetici raporu hazırlanıyor...");

                        // Only the payload path is used here, not the stored export_path setting.
                        // GetFullPath resolves a relative path against the process working
                        // directory. Without a path, a timestamped file goes to the user reports
                        // directory.
                        var selectedHtmlPath = GetString(payload, "export_path", string.Empty).Trim();
                        var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                        var htmlTargetPath = string.IsNullOrWhiteSpace(selectedHtmlPath)
                            ? Path.Combine(UserConfig.UserDirectory("reports"), "Viewport_Line_Report_" + ts + ".html")
                            : Path.GetFullPath(selectedHtmlPath);

                        // The report includes the last dry-run plan, which may be null, together
                        // with the current settings. A null document title is replaced by a fixed
                        // label.
                        var htmlReport = ViewportLineReportHtml.Render(
                            report,
                            doc.Title ?? "Revit BIM Model",
                            _lastDryRun,
                            _settings,
                            lang);
                        UserConfig.AtomicWrite(htmlTargetPath, htmlReport);
                        exportPath = htmlTargetPath;

                        ctx.ReportProgress(95, 100, isEn ? "Printable report saved." : "Yazdırılabilir rapor kaydedildi.");
                        message = (isEn ? "Printable HTML report saved: " : "Yazdırılabilir HTML rapor kaydedildi: ") + exportPath;
                        refresh = false;
                        break;

                    case "select_flagged":
                        if (IsLazyCatalogReport(report))
                        {
                            ok = false;
                            refresh = false;
                            message = noSheetMessage;
                            break;
                        }
                        // Checked rows take precedence. A payload that sends an explicitly empty
                        // check list, such as "__NONE__", is refused rather than silently
                        // selecting every flagged element.
                        var explicitIds = ExtractExplicitRowIds(payload, out var isEmptyChecked);
                        if (isEmptyChecked)
                        {
                            ok = false;
                            message = isEn ? "No rows are checked in the Studio table." : "Studio tablosunda işaretli satır bulunmuyor.";
                            break;
                        }
                        // Without checked rows, the fallback combines drifted viewport ids,
                        // flagged sheet ids and the ids of error or warning findings, with
                        // duplicates removed. Every id is turned into an ElementId and dropped
                        // when the element no longer exists, for example when it was deleted after
                        // the scan.
                        var selectIds = (explicitIds.Count > 0
                            ? explicitIds
                            : ExtractLongList(report, "drifted_viewport_ids")
                                .Concat(ExtractLongList(report, "flagged_sheet_ids"))
                                .Concat(ExtractDriftedOrFlaggedFallbackIds(report))
                                .Distinct()
                                .ToList())
                            .Select(id => Ids.Create(id))
                            .Where(eid => doc.GetElement(eid) != null)
                            .ToList();

                        if (selectIds.Count == 0)
                        {
                            ok = false;
                            message = isEn ? "No drifted viewports or flagged sheets to select." : "Seçilecek kaymış viewport veya uyarılı pafta bulunamadı.";
                            break;
                        }

                        // A selection failure is reported with ok false, and refresh stays true so
                        // the panel reloads.
                        try
                        {
                            uidoc.Selection.SetElementIds(selectIds);
                            message = isEn ? $"{selectIds.Count} viewport / sheet element(s) selected in Revit." : $"{selectIds.Count} viewport / pafta elemanı Revit'te seçildi.";
                            refresh = false;
                        }
                        catch (Exception selEx)
                        {
                            ok = false;
                            message = (isEn ? "Selection failed: " : "Seçim başarısız: ") + selEx.Message;
                        }
                        break;

                    case "dryrun_align":
                    case "dryrun":
                        if (IsLazyCatalogReport(report))
                        {
                            ok = false;
                            refresh = false;
                            message = noSheetMessage;
                            break;
                        }
                        
                        // An explicitly empty check list also clears any earlier plan, so
                        // apply_dryrun cannot act on a stale preview.
                        var alignExplicitIds = ExtractExplicitRowIds(payload, out var alignEmpty);
                        if (alignEmpty)
                        {
                            ok = false;
                            _lastDryRun = null;
                            message = isEn ? "No rows are checked in the Studio table." : "Studio tablosunda işaretli satır bulunmuyor.";
                            break;
                        }

                        ctx.ReportProgress(60, 100, isEn ? "Simulating cross-sheet viewport alignment..." : "Pafta arası viewport hizalama simüle ediliyor...");
                        // With no checked ids every drifted row is planned. Otherwise only rows
                        // whose viewport or sheet id was checked are planned. The ids are stored
                        // so that apply_dryrun later aligns exactly these rows, and ok is true
                        // only when the plan contains at least one move.
                        var dryRunRows = FilterDriftedRowsByExplicitIds(report, alignExplicitIds);
                        _lastDryRun = ViewportLineAudit.BuildAlignDryRunPlan(dryRunRows, alignMode, snapMm, tolMm, lang);
                        _lastDryRunExplicitIds = alignExplicitIds;
                        _uiState["active_tab"] = "dryrun";
                        ok = ViewportLineService.GetInt(_lastDryRun, "planned_count", 0) > 0;
                        message = ViewportLineService.GetString(_lastDryRun, "summary_message", string.Empty);
                        ctx.ReportProgress(95, 100, isEn ? "Dry-Run ready." : "Dry-Run hazır.");
                        break;

                    case "dryrun_lines":
                    case "dryrun_style":
                        // Style previews take their targets from the scope or the checked ids
                        // rather than from the report, so no lazy-catalog check is made. Each
                        // validation failure throws an ArgumentException, which leaves
                        // ExecuteStudioAction.
                        var scope = ViewportLineAudit.NormalizeScopeAlias(GetString(_settings, "scope", "active_sheet"));
                        if (scope != "active_sheet" && scope != "selected" && scope != "all_sheets")
                        {
                            throw new ArgumentException(isEn ? "Select a valid viewport scope." : "Geçerli bir viewport kapsamı seçin.");
                        }
                        var patternName = GetString(_settings, "pattern_name", string.Empty);
                        var lineWeight = GetInt(_settings, "line_weight", 1);
                        if (lineWeight < 1 || lineWeight > 16)
                        {
                            throw new ArgumentException(isEn ? "Line weight must be between 1 and 16." : "Çizgi kalınlığı 1 ile 16 arasında olmalıdır.");
                        }
                        var colorRgb = GetString(_settings, "color_rgb", "0,0,0");
                        if (!ViewportLineAudit.TryParseRgbText(colorRgb, out var parsedRgb))
                        {
                            throw new ArgumentException(isEn ? "Enter a valid R,G,B color with values from 0 to 255." : "0-255 aralığında geçerli bir R,G,B rengi girin.");
                        }

                        // An empty check list is tolerated for the active_sheet, selected and
                        // all_sheets scopes, because ResolveTargetViewports then falls back to
                        // scope-based targets.
                        var boundaryExplicitIds = ResolveBoundaryStyleExplicitRowIds(payload, scope, out var boundaryEmpty);
                        if (boundaryEmpty)
                        {
                            ok = false;
                            _lastDryRun = null;
                            message = isEn ? "No rows are checked in the Studio table." : "Studio tablosunda işaretli satır bulunmuyor.";
                            break;
                        }

                        ctx.ReportProgress(55, 100, isEn ? "Inspecting target viewport crop boundaries..." : "Hedef viewport sınırları inceleniyor...");
                        var targetViewports = ResolveTargetViewports(doc, uidoc, scope, boundaryExplicitIds);
                        _lastDryRun = ViewportLineService.InspectBoundaryStyleTargets(
                            doc,
                            targetViewports,
                            scope,
                            patternName,
                            lineWeight,
                            colorRgb,
                            lang,
                            () => ctx.IsCancelled);
                        _lastDryRunExplicitIds = boundaryExplicitIds;
                        _uiState["active_tab"] = "dryrun";
                        // A preview counts as successful only when at least one viewport would
                        // change.
                        ok = ViewportLineService.GetInt(_lastDryRun, "affected_count", 0) > 0;
                        message = ViewportLineService.GetString(_lastDryRun, "summary_message", string.Empty);
                        ctx.ReportProgress(95, 100, isEn ? "Boundary style Dry-Run ready." : "Sınır stili Dry-Run hazır.");
                        break;

                    case "apply_dryrun":
                        // Applying needs an earlier dry-run from this session on the same
                        // document.
                        if (_lastDryRun == null)
                        {
                            ok = false;
                            message = isEn ? "No active Dry-Run plan. Run a Dry-Run preview first." : "Aktif Dry-Run planı yok. Önce bir Dry-Run önizlemesi çalıştırın.";
                            break;
                        }
                        // A plan without a "kind" is treated as an alignment. Only the align
                        // branch needs a scanned report.
                        var dryKind = ViewportLineService.GetString(_lastDryRun, "kind", "align");
                        if (dryKind == "style")
                        {
                            // The pattern, weight and colour are read from the current settings at
                            // apply time, not from the preview. The ids, however, are the ones
                            // saved with the preview.
                            ExecuteBoundaryStyleApply(
                                doc,
                                uidoc,
                                ctx,
                                linePatterns,
                                _lastDryRunExplicitIds,
                                tolMm,
                                lang,
                                isEn,
                                ref report,
                                out ok,
                                out message);
                        }
                        else
                        {
                            if (IsLazyCatalogReport(report))
                            {
                                ok = false;
                                refresh = false;
                                message = noSheetMessage;
                                break;
                            }
                            // The same report variable is passed in and receives the refreshed
                            // report back through the out parameter.
                            ExecuteAlignApply(
                                doc,
                                ctx,
                                report,
                                _lastDryRunExplicitIds,
                                alignMode,
                                snapMm,
                                tolMm,
                                lang,
                                isEn,
                                out report,
                                out ok,
                                out message);
                        }
                        // The plan is used up whether the apply succeeded or not, so another apply
                        // needs a new preview.
                        _lastDryRun = null;
                        _lastDryRunExplicitIds = new List<long>();
                        break;

                    case "align_drift":
                    case "align_viewports":
                        if (IsLazyCatalogReport(report))
                        {
                            ok = false;
                            refresh = false;
                            message = noSheetMessage;
                            break;
                        }
                        // A direct alignment runs without a preview. With no checked rows, every
                        // drifted row in the report is aligned.
                        var alignIds = ExtractExplicitRowIds(payload, out var directAlignEmpty);
                        if (directAlignEmpty)
                        {
                            ok = false;
                            message = isEn ? "No rows are checked in the Studio table." : "Studio tablosunda işaretli satır bulunmuyor.";
                            break;
                        }
                        ExecuteAlignApply(doc, ctx, report, alignIds, alignMode, snapMm, tolMm, lang, isEn, out report, out ok, out message);
                        _lastDryRun = null;
                        break;

                    case "apply_lines":
                    case "style_boundaries":
                    case "apply":
                        {
                            var applyScope = ViewportLineAudit.NormalizeScopeAlias(GetString(_settings, "scope", "active_sheet"));
                            // A direct style apply resolves targets from the checked rows or from
                            // the scope, like the dryrun_lines preview but without saving a plan.
                            var applyExplicitIds = ResolveBoundaryStyleExplicitRowIds(payload, applyScope, out var applyEmpty);
                            if (applyEmpty)
                            {
                                ok = false;
                                message = isEn ? "No rows are checked in the Studio table." : "Studio tablosunda işaretli satır bulunmuyor.";
                                break;
                            }
                            ExecuteBoundaryStyleApply(
                                doc,
                                uidoc,
                                ctx,
                                linePatterns,
                                applyExplicitIds,
                                tolMm,
                                lang,
                                isEn,
                                ref report,
                                out ok,
                                out message);
                            _lastDryRun = null;
                            break;
                        }

                    default:
                        // The raw command text appears in the exception, which is not caught
                        // inside this method.
                        throw new ArgumentException("Unknown viewport action: " + cmd);
                }

                // export_path stays null except after a successful file or HTML export.
                var resultDict = new Dictionary<string, object>
                {
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["ok"] = ok,
                    ["message"] = message,
                    ["status_message_tr"] = message,
                    ["export_path"] = exportPath
                };

                if (refresh)
                {
                    // The reload is built from the possibly updated report. The message is passed
                    // with an error flag when ok is false, so the deck can show the status.
                    var customReloadHtml = BuildViewportCustomDeck(doc, linePatterns, report, message, !ok, lang);
                    var reloadHtml = ThemeShell.EnhanceStudioHtmlForWebView(
                        ViewportLineService.RenderSheetViewportHtmlString(report, lang),
                        "viewport_liner",
                        customReloadHtml,
                        lang);
                    resultDict["reload_html"] = reloadHtml;
                }

                return Json.Serialize(resultDict);
            }
            catch (OperationCanceledException oce)
            {
                // The exception's own message is used unless it is blank.
                var msg = string.IsNullOrWhiteSpace(oce.Message) ? (isEn ? "Operation cancelled by user." : "İşlem kullanıcı tarafından iptal edildi.") : oce.Message;
                return Json.Serialize(new Dictionary<string, object>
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
        /// Aligns drifted viewports, optionally limited to checked ids, then rescans the current
        /// scope to count what is still drifted. updatedReport starts as the incoming report, so
        /// the early return leaves the caller's report unchanged.
        /// </summary>
        private void ExecuteAlignApply(
            Document doc,
            ToolLaunchContext ctx,
            Dictionary<string, object> currentReport,
            List<long> explicitIds,
            string alignMode,
            double snapMm,
            double tolMm,
            string lang,
            bool isEn,
            out Dictionary<string, object> updatedReport,
            out bool ok,
            out string statusMessage)
        {
            updatedReport = currentReport;
            // A shallow copy: replacing the drifted-row entries on the copy leaves the cached
            // report's own entries intact.
            var alignReport = new Dictionary<string, object>(currentReport, StringComparer.Ordinal);
            var targetRows = FilterDriftedRowsByExplicitIds(currentReport, explicitIds);
            // Only when ids are checked are the drifted rows and their count narrowed. Otherwise
            // the service receives the whole report.
            if (explicitIds.Count > 0)
            {
                alignReport["drifted_viewports"] = targetRows;
                alignReport["drifted_viewport_count"] = targetRows.Count;
            }

            // For example, if 3 ids are checked and only 1 matches a drifted row, driftCount is 1.
            // If none match, it is 0 and the method returns with a message instead of aligning.
            var driftCount = explicitIds.Count > 0 ? targetRows.Count : ViewportLineService.GetInt(currentReport, "drifted_viewport_count", 0);
            if (driftCount <= 0)
            {
                ok = false;
                statusMessage = explicitIds.Count > 0
                    ? (isEn ? "None of the checked rows are drifted plan viewports." : "İşaretli satırlar arasında kayan kat planı viewport'u yok.")
                    : (isEn ? "All multi-sheet plan viewports are already aligned." : "Tüm çoklu pafta kat planı viewport'ları zaten hizalı.");
                return;
            }

            // Progress maps the service's cur/tot onto 45–75. For example, cur 5 of tot 10 gives
            // 45 + 15 = 60, and Math.Max keeps a tot of 0 from dividing by zero.
            var alignResult = ViewportLineService.AlignDriftedViewports(
                doc,
                alignReport,
                alignMode,
                snapMm,
                tolMm,
                (cur, tot, msg) => ctx.ReportProgress(45 + (int)Math.Round(30.0 * cur / Math.Max(1, tot)), 100, msg),
                () => ctx.IsCancelled);

            // The rescan measures remaining drift and also replaces _lastReport.
            updatedReport = RefreshCurrentScope(doc, tolMm, lang, ctx);
            var aligned = ViewportLineService.GetInt(alignResult, "aligned_count", 0);
            var skippedLocked = ViewportLineService.GetInt(alignResult, "skipped_locked_count", 0);
            var remainingDrift = ViewportLineService.GetInt(updatedReport, "drifted_viewport_count", 0);
            // The result is a success if anything was aligned, or if nothing was skipped for being
            // locked. Aligned 0 with 2 skipped gives false, while aligned 0 with 0 skipped gives
            // true.
            ok = aligned > 0 || skippedLocked == 0;
            statusMessage = isEn
                ? string.Format(CultureInfo.InvariantCulture, "Aligned {0} viewport(s) using mode '{1}' (snap {2:0.#} mm, locked skipped: {3}). Remaining drifted: {4}.",
                    aligned, alignMode, snapMm, skippedLocked, remainingDrift)
                : string.Format(CultureInfo.InvariantCulture, "{0} viewport '{1}' modunda hizalandı (ızgara {2:0.#} mm, kilitli atlanan: {3}). Kalan kayan: {4}.",
                    aligned, alignMode, snapMm, skippedLocked, remainingDrift);
        }

        /// <summary>
        /// Validates the boundary-style settings again at apply time, picks the line pattern by
        /// name, resolves target viewports, applies the pattern, weight and colour, and returns the
        /// refreshed report through ref. Bad settings throw ArgumentException, while a missing
        /// pattern or an empty target set returns ok false.
        /// </summary>
        private void ExecuteBoundaryStyleApply(
            Document doc,
            UIDocument uidoc,
            ToolLaunchContext ctx,
            List<LinePatternChoice> linePatterns,
            List<long> explicitIds,
            double tolMm,
            string lang,
            bool isEn,
            ref Dictionary<string, object> report,
            out bool ok,
            out string statusMessage)
        {
            var scope = ViewportLineAudit.NormalizeScopeAlias(GetString(_settings, "scope", "active_sheet"));
            if (scope != "active_sheet" && scope != "selected" && scope != "all_sheets")
            {
                throw new ArgumentException(isEn ? "Select a valid viewport scope." : "Geçerli bir viewport kapsamı seçin.");
            }

            var patternName = GetString(_settings, "pattern_name", string.Empty);
            var lineWeight = GetInt(_settings, "line_weight", 1);
            if (lineWeight < 1 || lineWeight > 16)
            {
                throw new ArgumentException(isEn ? "Line weight must be between 1 and 16." : "Çizgi kalınlığı 1 ile 16 arasında olmalıdır.");
            }
            var colorRgb = GetString(_settings, "color_rgb", "0,0,0");
            if (!ViewportLineAudit.TryParseRgbText(colorRgb, out var parsedRgb))
            {
                throw new ArgumentException(isEn ? "Enter a valid R,G,B color with values from 0 to 255." : "0-255 aralığında geçerli bir R,G,B rengi girin.");
            }

            // Names are matched without regard to case. A non-empty name that matches nothing
            // throws, and an empty name falls back to the first available pattern.
            var selectedPattern = linePatterns.FirstOrDefault(opt => string.Equals(opt.Name, patternName, StringComparison.OrdinalIgnoreCase));
            if (selectedPattern == null)
            {
                if (patternName.Length > 0)
                {
                    throw new ArgumentException(isEn ? "The selected line pattern '" + patternName + "' is not available." : "Seçilen çizgi deseni '" + patternName + "' belgede bulunamadı.");
                }
                selectedPattern = linePatterns.FirstOrDefault();
            }

            // Reached only when the document offers no patterns at all.
            if (selectedPattern == null)
            {
                ok = false;
                statusMessage = isEn ? "No line pattern styles are available in this document." : "Bu belgede kullanılabilir çizgi deseni bulunamadı.";
                return;
            }

            var targetViewports = ResolveTargetViewports(doc, uidoc, scope, explicitIds);
            if (targetViewports.Count == 0)
            {
                ok = false;
                statusMessage = isEn ? "No target viewports found in the selected scope (open a Sheet view, check rows, or select All Project Sheets)." : "Seçilen kapsamda hedef viewport bulunamadı (bir Pafta açın, satır işaretleyin veya Tüm Paftalar kapsamını seçin).";
                return;
            }

            // The drawing colour is built from the three components checked by TryParseRgbText.
            var drawingColor = new Color(parsedRgb.Item1, parsedRgb.Item2, parsedRgb.Item3);
            var summary = ViewportLineService.ApplyViewportBoundaryStyle(
                doc,
                targetViewports,
                selectedPattern.ElementId,
                lineWeight,
                drawingColor,
                (cur, tot, msg) => ctx.ReportProgress(45 + (int)Math.Round(30.0 * cur / Math.Max(1, tot)), 100, msg),
                () => ctx.IsCancelled);

            report = RefreshCurrentScope(doc, tolMm, lang, ctx);
            // Success requires no failures and at least one processed viewport. For example, Total
            // 4, Updated 0, 4 skipped as locked and 0 failed gives true, while Total 0 and Updated
            // 0 gives false.
            ok = summary.Failed == 0 && (summary.Updated > 0 || summary.Total > 0);
            statusMessage = isEn
                ? $"Viewports processed: {summary.Total} | Updated: {summary.Updated} | Skipped (locked): {summary.SkippedLocked} | Failed: {summary.Failed}"
                : $"İşlenen viewport: {summary.Total} | Güncellenen: {summary.Updated} | Atlanan (kilitli): {summary.SkippedLocked} | Hatalı: {summary.Failed}";
        }

        /// <summary>
        /// The nested "ui_state" dictionary is read first, then top-level keys, so a top-level
        /// value overrides a nested one. Null values are skipped so that a field left out never
        /// erases stored state, and a non-dictionary ui_state is ignored.
        /// </summary>
        private void UpdateUiStateFromPayload(IDictionary<string, object> payload)
        {
            if (payload.TryGetValue("ui_state", out var uiVal))
            {
                if (uiVal is IDictionary<string, object> uiDict)
                {
                    foreach (var k in UiStateKeys)
                    {
                        if (uiDict.TryGetValue(k, out var v) && v != null)
                        {
                            _uiState[k] = v;
                        }
                    }
                }
            }

            foreach (var k in UiStateKeys)
            {
                if (payload.TryGetValue(k, out var v) && v != null)
                {
                    _uiState[k] = v;
                }
            }
        }

        /// <summary>
        /// Only keys present with non-null values overwrite settings, and they are stored as
        /// invariant strings whose validity is checked later when parsed. pattern_name wins over
        /// the alternative line_pattern key.
        /// </summary>
        private void SyncSettingsFromPayload(IDictionary<string, object> payload)
        {
            if (payload.TryGetValue("scope", out var scopeVal) && scopeVal != null)
            {
                _settings["scope"] = ViewportLineAudit.NormalizeScopeAlias(Convert.ToString(scopeVal, CultureInfo.InvariantCulture));
            }

            if (payload.TryGetValue("pattern_name", out var patVal) && patVal != null)
            {
                _settings["pattern_name"] = Convert.ToString(patVal, CultureInfo.InvariantCulture);
            }
            else if (payload.TryGetValue("line_pattern", out var patLegacy) && patLegacy != null)
            {
                _settings["pattern_name"] = Convert.ToString(patLegacy, CultureInfo.InvariantCulture);
            }

            if (payload.TryGetValue("line_weight", out var wVal) && wVal != null)
            {
                _settings["line_weight"] = Convert.ToString(wVal, CultureInfo.InvariantCulture);
            }

            // Any one of the four colour keys with a non-blank value triggers
            // NormalizeColorOption, which receives the whole payload. The result is stored as
            // "R,G,B", for example "255,0,0".
            if ((payload.TryGetValue("color_rgb", out var cVal) && cVal != null && !string.IsNullOrWhiteSpace(Convert.ToString(cVal))) ||
                (payload.TryGetValue("line_color", out var cLegacy) && cLegacy != null && !string.IsNullOrWhiteSpace(Convert.ToString(cLegacy))) ||
                (payload.TryGetValue("color_hex", out var cHex) && cHex != null && !string.IsNullOrWhiteSpace(Convert.ToString(cHex))) ||
                (payload.TryGetValue("color_preset", out var cPre) && cPre != null && !string.IsNullOrWhiteSpace(Convert.ToString(cPre))))
            {
                var normalizedRgb = ViewportLineAudit.NormalizeColorOption(payload);
                _settings["color_rgb"] = $"{normalizedRgb.Item1},{normalizedRgb.Item2},{normalizedRgb.Item3}";
            }

            if (payload.TryGetValue("align_mode", out var alignVal) && alignVal != null)
            {
                _settings["align_mode"] = ViewportLineAudit.NormalizeAlignMode(Convert.ToString(alignVal, CultureInfo.InvariantCulture));
            }

            if (payload.TryGetValue("snap_mm", out var snapVal) && snapVal != null)
            {
                _settings["snap_mm"] = Convert.ToString(snapVal, CultureInfo.InvariantCulture);
            }

            if (payload.TryGetValue("drift_tolerance_mm", out var tolVal) && tolVal != null)
            {
                _settings["drift_tolerance_mm"] = Convert.ToString(tolVal, CultureInfo.InvariantCulture);
            }

            if (payload.TryGetValue("export_path", out var expVal) && expVal != null)
            {
                _settings["export_path"] = Convert.ToString(expVal, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Assembles the control deck HTML from the pattern names, settings, drift count, an
        /// active-sheet label, the status text, UI state and the pending dry-run.
        /// </summary>
        private string BuildViewportCustomDeck(
            Document doc,
            List<LinePatternChoice> linePatterns,
            Dictionary<string, object> report,
            string statusMessage = "",
            bool statusIsError = false,
            string lang = null)
        {
            // A null lang is looked up again, and any value other than "en" is passed on as "tr".
            var normalized = (lang ?? ThemeShell.GetUiLanguage("tr")).Trim();
            var isEn = string.Equals(normalized, "en", StringComparison.OrdinalIgnoreCase);

            var driftedCount = ViewportLineService.GetInt(report, "drifted_viewport_count", 0);

            string activeSheetLabel;
            if (doc?.ActiveView is ViewSheet viewSheet)
            {
                activeSheetLabel = isEn
                    ? "Active Sheet: " + viewSheet.SheetNumber + " - " + viewSheet.Name
                    : "Aktif Pafta: " + viewSheet.SheetNumber + " - " + viewSheet.Name;
            }
            else
            {
                activeSheetLabel = isEn
                    ? "Active View is not a Sheet (use 'All Project Sheets' scope or open a Sheet to style boundaries)"
                    : "Aktif Görünüm bir Pafta değil (sınır stilleri için 'Tüm Paftalar' kapsamını seçin veya bir Pafta açın)";
            }

            return ViewportLineAudit.BuildViewportCustomDeckHtml(
                linePatterns.Select(p => p.Name),
                _settings,
                driftedCount,
                activeSheetLabel,
                statusMessage,
                statusIsError,
                isEn ? "en" : "tr",
                report,
                _uiState,
                _lastDryRun);
        }

        /// <summary>
        /// Returns the report's drifted rows, keeping only those whose viewport_id or sheet_id is
        /// in explicitIds. Checking a sheet row therefore brings in all of its drifted viewports.
        /// An empty id list keeps every row, while a missing or non-enumerable "drifted_viewports"
        /// entry gives an empty list. Entries that are not dictionaries are skipped.
        /// </summary>
        private static List<Dictionary<string, object>> FilterDriftedRowsByExplicitIds(
            IDictionary<string, object> report,
            List<long> explicitIds)
        {
            var rows = new List<Dictionary<string, object>>();
            if (report is null || !report.TryGetValue("drifted_viewports", out var driftedValue) || !(driftedValue is System.Collections.IEnumerable driftedEnum))
            {
                return rows;
            }

            var idSet = explicitIds.Count > 0 ? new HashSet<long>(explicitIds) : null;

            foreach (var item in driftedEnum)
            {
                if (item is Dictionary<string, object> row)
                {
                    if (idSet == null)
                    {
                        rows.Add(row);
                    }
                    else
                    {
                        var vpId = ViewportLineService.GetLong(row, "viewport_id", 0L);
                        var shId = ViewportLineService.GetLong(row, "sheet_id", 0L);
                        if (idSet.Contains(vpId) || idSet.Contains(shId))
                        {
                            rows.Add(row);
                        }
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Collects ids from findings with "error" or "warning" severity, preferring the viewport
        /// id. The sheet id is used only when no positive viewport id exists, so {severity
        /// "warning", viewport_id 0, sheet_id 42} adds 42.
        /// </summary>
        private static List<long> ExtractDriftedOrFlaggedFallbackIds(IDictionary<string, object> report)
        {
            var ids = new List<long>();
            if (report is null || !report.TryGetValue("findings", out var findingsValue) || !(findingsValue is System.Collections.IEnumerable enumerable))
            {
                return ids;
            }

            foreach (var item in enumerable)
            {
                if (item is IDictionary<string, object> dict)
                {
                    var severity = ViewportLineService.GetString(dict, "severity", "ok");
                    if (severity == "error" || severity == "warning")
                    {
                        var vpId = ViewportLineService.GetLong(dict, "viewport_id", 0L);
                        var shId = ViewportLineService.GetLong(dict, "sheet_id", 0L);
                        if (vpId > 0L) ids.Add(vpId);
                        else if (shId > 0L) ids.Add(shId);
                    }
                }
            }

            return ids;
        }

        /// <summary>
        /// Keys are tried in this order, and the first positive id wins. The method returns 0 when
        /// none of the keys gives one.
        /// </summary>
        private static long ExtractSingleElementId(IDictionary<string, object> payload)
        {
            foreach (var key in new[] { "element_id", "viewport_id", "sheet_id", "view_id" })
            {
                if (payload.TryGetValue(key, out var val) && val != null)
                {
                    var id = Ids.SafeValue(val, 0L);
                    if (id > 0L)
                    {
                        return id;
                    }
                }
            }
            return 0L;
        }

        /// <summary>
        /// Explicit ids override the scope. Each id may be a viewport or a sheet, and a sheet
        /// expands to all of its viewports. Keying by id removes duplicates when a sheet and one of
        /// its viewports are both checked. Lookup failures are swallowed, so unknown ids simply
        /// contribute nothing.
        /// </summary>
        private static List<Viewport> ResolveTargetViewports(Document doc, UIDocument uidoc, string scope, List<long> explicitIds)
        {
            if (explicitIds.Count > 0)
            {
                var ints = new Dictionary<long, Viewport>();
                foreach (var id in explicitIds)
                {
                    Element el = null;
                    try { el = doc.GetElement(Ids.FromVal(id)); } catch { }
                    if (el is Viewport vp)
                    {
                        ints[Ids.Value(vp.Id)] = vp;
                    }
                    else if (el is ViewSheet sheet)
                    {
                        try
                        {
                            var vpIds = sheet.GetAllViewports();
                            foreach (var childVpId in vpIds)
                            {
                                var childVp = doc.GetElement(childVpId) as Viewport;
                                if (childVp != null)
                                {
                                    ints[Ids.Value(childVp.Id)] = childVp;
                                }
                            }
                        }
                        catch { }
                    }
                }
                return ints.Values.ToList();
            }

            // "selected" and the default "active_sheet" both go through CollectTargetViewports,
            // differing only in its boolean flag.
            if (scope == "selected")
            {
                return ViewportLineService.CollectTargetViewports(doc, uidoc, true);
            }
            if (scope == "all_sheets")
            {
                try
                {
                    // Every viewport in the document, ordered by sheet number without regard to
                    // case, then by element id for a stable order within a sheet. Any collector
                    // failure yields an empty list.
                    var allFiltered = new FilteredElementCollector(doc)
                        .OfClass(typeof(Viewport))
                        .Cast<Viewport>()
                        .OrderBy(vp =>
                        {
                            // A viewport whose sheet cannot be read sorts under an empty sheet
                            // number, which places it ahead of the others.
                            try { return (doc.GetElement(vp.SheetId) as ViewSheet)?.SheetNumber ?? string.Empty; }
                            catch { return string.Empty; }
                        }, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(vp => Ids.Value(vp.Id))
                        .ToList();
                    return allFiltered;
                }
                catch
                {
                    return new List<Viewport>();
                }
            }
            return ViewportLineService.CollectTargetViewports(doc, uidoc, false);
        }

        /// <summary>
        /// A comma is accepted as the decimal separator, so "1,5" parses as 1.5. Values outside
        /// 0.1–500 or unparsable text give 2.5, so "0.05" yields 2.5.
        /// </summary>
        private static double ParseToleranceMm(IDictionary<string, object> settings)
        {
            var raw = GetString(settings, "drift_tolerance_mm", "2.5").Replace(',', '.');
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d >= 0.1 && d <= 500.0)
            {
                return d;
            }
            return 2.5;
        }

        /// <summary>
        /// Snap must be above 0 and at most 500. "0" or "abc" yields 5.0, and "2,5" yields 2.5.
        /// </summary>
        private static double ParseSnapMm(IDictionary<string, object> settings)
        {
            var raw = GetString(settings, "snap_mm", "5").Replace(',', '.');
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0.0 && d <= 500.0)
            {
                return d;
            }
            return 5.0;
        }

        /// <summary>
        /// Returns the checked row ids for boundary styling. An explicitly empty check list should
        /// be rejected only when the scope has no fallback of its own, and active_sheet, all_sheets
        /// and selected all have one.
        /// </summary>
        public static List<long> ResolveBoundaryStyleExplicitRowIds(
            IDictionary<string, object> payload,
            string scope,
            out bool shouldRejectEmpty)
        {
            var ids = ExtractExplicitRowIds(payload, out var isEmptyChecked);
            var normalizedScope = ViewportLineAudit.NormalizeScopeAlias(scope);
            var hasScopeFallback = normalizedScope == "active_sheet" || normalizedScope == "all_sheets" || normalizedScope == "selected";
            shouldRejectEmpty = isEmptyChecked && !hasScopeFallback;
            return ids;
        }

        /// <summary>
        /// Splits on commas, semicolons and whitespace. NumberStyles.None rejects signs, decimals
        /// and separators, and zero or overflowing values are also counted as invalid. Duplicates
        /// are dropped silently, keeping the first one. For example, "12, 7;12 x" gives valid [12,
        /// 7] and invalid ["x"].
        /// </summary>
        private static (List<long> valid, List<string> invalid) ParsePositiveIdBatch(string rawText)
        {
            var valid = new List<long>();
            var invalid = new List<string>();
            var cleanText = (rawText ?? string.Empty).Trim();
            if (cleanText.Length == 0)
            {
                return (valid, invalid);
            }

            var seen = new HashSet<long>();
            var splitTokens = System.Text.RegularExpressions.Regex.Split(cleanText, @"[,;\s]+");
            foreach (var rawToken in splitTokens)
            {
                var token = rawToken.Trim();
                if (token.Length == 0)
                {
                    continue;
                }

                if (long.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedId) && parsedId > 0L)
                {
                    if (seen.Add(parsedId))
                    {
                        valid.Add(parsedId);
                    }
                }
                else
                {
                    invalid.Add(token);
                }
            }
            return (valid, invalid);
        }

        /// <summary>
        /// Separates "no selected_row_ids key", which returns an empty list with explicitEmpty
        /// false so callers fall back to defaults, from "key sent but empty", which sets
        /// explicitEmpty true. Any malformed id throws ArgumentException, so a stale table cannot
        /// act on a partial selection.
        /// </summary>
        private static List<long> ExtractExplicitRowIds(IDictionary<string, object> payload, out bool explicitEmpty)
        {
            explicitEmpty = false;
            var ids = new List<long>();
            if (payload == null || !payload.TryGetValue("selected_row_ids", out var rawValue) || rawValue == null)
            {
                return ids;
            }

            // In a list, a string item may hold a batch such as "5,9". Booleans and non-integral
            // numbers are rejected outright, and other items go through Convert.ToInt64, which
            // throws for types it cannot convert.
            if (rawValue is System.Collections.IEnumerable enumerable && !(rawValue is string))
            {
                foreach (var item in enumerable)
                {
                    if (item is null)
                    {
                        continue;
                    }
                    if (item is string rawToken)
                    {
                        var txt = rawToken.Trim();
                        if (txt.Length == 0 || string.Equals(txt, "__NONE__", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        var parsed = ParsePositiveIdBatch(txt);
                        if (parsed.invalid.Count > 0)
                        {
                            throw new ArgumentException("Invalid checked row identifiers; refresh the table.");
                        }
                        ids.AddRange(parsed.valid);
                    }
                    else
                    {
                        if (item is bool || item is double || item is float || item is decimal)
                        {
                            throw new ArgumentException("Invalid checked row identifiers; refresh the table.");
                        }
                        var parsedId = Convert.ToInt64(item, CultureInfo.InvariantCulture);
                        if (parsedId <= 0L)
                        {
                            throw new ArgumentException("Invalid checked row identifiers; refresh the table.");
                        }
                        ids.Add(parsedId);
                    }
                }
                // A list that yields nothing, such as ["__NONE__"] or [""], counts as explicitly
                // empty.
                explicitEmpty = ids.Count == 0;
                return ids.Distinct().ToList();
            }

            // A single value, such as "5,9" giving [5, 9], is parsed as one batch. Blank text or
            // the "__NONE__" sentinel means explicitly empty.
            var text = Convert.ToString(rawValue, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            if (text.Length == 0 || string.Equals(text, "__NONE__", StringComparison.OrdinalIgnoreCase))
            {
                explicitEmpty = true;
                return ids;
            }
            
            var directParsed = ParsePositiveIdBatch(text);
            if (directParsed.invalid.Count > 0)
            {
                throw new ArgumentException("Invalid checked row identifiers; refresh the table.");
            }
            return directParsed.valid;
        }

        /// <summary>
        /// Items that cannot be converted are skipped silently. A missing key or a plain string
        /// value gives an empty list.
        /// </summary>
        private static List<long> ExtractLongList(IDictionary<string, object> dict, string key)
        {
            var list = new List<long>();
            if (dict != null && dict.TryGetValue(key, out var val))
            {
                if (val is System.Collections.IEnumerable enumerable && !(val is string))
                {
                    foreach (var item in enumerable)
                    {
                        try
                        {
                            list.Add(Convert.ToInt64(item, CultureInfo.InvariantCulture));
                        }
                        catch { }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A missing key or null value returns the fallback. Other values are converted with
        /// invariant culture.
        /// </summary>
        private static string GetString(IDictionary<string, object> dict, string key, string fallback)
        {
            if (dict != null && dict.TryGetValue(key, out var v) && v != null)
            {
                return Convert.ToString(v, CultureInfo.InvariantCulture) ?? fallback;
            }
            return fallback;
        }

        /// <summary>
        /// Conversion failures return the fallback, so the string "2.5" gives the fallback. A
        /// numeric 2.5, in contrast, converts with banker's rounding to 2.
        /// </summary>
        private static int GetInt(IDictionary<string, object> dict, string key, int fallback)
        {
            if (dict != null && dict.TryGetValue(key, out var v) && v != null)
            {
                try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { }
            }
            return fallback;
        }

        /// <summary>
        /// Returns null unless the active view is a real sheet, meaning neither a template nor a
        /// placeholder, with a positive id.
        /// </summary>
        private static long? ResolveActiveSheetId(Document doc)
        {
            if (doc?.ActiveView is ViewSheet sheet && !sheet.IsTemplate && !sheet.IsPlaceholder)
            {
                var id = Ids.SafeValue(sheet.Id, 0L);
                if (id > 0L)
                {
                    return id;
                }
            }
            return null;
        }

        /// <summary>
        /// The flag must be a boolean true. A string "true" does not count.
        /// </summary>
        private static bool IsLazyCatalogReport(IDictionary<string, object> report)
        {
            return report != null
                   && report.TryGetValue("is_lazy_catalog", out var flagVal)
                   && flagVal is bool flag
                   && flag;
        }

        /// <summary>
        /// Rebuilds the report in the current scope: a full audit when one was run, the remembered
        /// sheets when some were scanned, and otherwise a lazy catalog. The result is cached in
        /// _lastReport. Progress maps onto 76–96, so cur 10 of tot 20 gives 86.
        /// </summary>
        private Dictionary<string, object> RefreshCurrentScope(Document doc, double tolMm, string lang, ToolLaunchContext ctx, bool forceCatalogRefresh = false)
        {
            if (forceCatalogRefresh || _sheetCatalog.Count == 0)
            {
                _sheetCatalog = ViewportLineService.CollectSheetCatalog(doc, () => ctx.IsCancelled);
            }

            Dictionary<string, object> report;
            if (_isFullProjectScanned)
            {
                report = ViewportLineService.AuditProjectSheetsAndViewports(doc, tolMm,
                    progress: (cur, tot, msg) => ctx.ReportProgress(76 + (int)Math.Round(20.0 * cur / Math.Max(1, tot)), 100, msg),
                    cancel: () => ctx.IsCancelled);
                // A full audit refreshes the remembered sheet ids from what it actually scanned.
                _scannedSheetIds = ExtractLongList(report, "scanned_sheet_ids");
            }
            else if (_scannedSheetIds.Count > 0)
            {
                report = ViewportLineService.AuditSelectedSheetsAndViewports(
                    doc,
                    _scannedSheetIds,
                    _sheetCatalog,
                    tolMm,
                    ResolveActiveSheetId(doc),
                    (cur, tot, msg) => ctx.ReportProgress(76 + (int)Math.Round(20.0 * cur / Math.Max(1, tot)), 100, msg),
                    () => ctx.IsCancelled);
            }
            else
            {
                report = ViewportLineAudit.BuildLazySheetCatalogReport(_sheetCatalog, tolMm, ResolveActiveSheetId(doc), lang);
            }

            _lastReport = report;
            return report;
        }

        /// <summary>
        /// Merges ids from all three keys, whereas ExtractSingleElementId stops at the first match.
        /// String items are batch-parsed with invalid tokens ignored, which is unlike the row-id
        /// parsing that throws, and non-positive ids are dropped. For example, sheet_ids [5, "6,7"]
        /// with sheet_id 5 gives [5, 6, 7].
        /// </summary>
        private static List<long> ExtractSelectedSheetIds(IDictionary<string, object> payload)
        {
            var list = new List<long>();
            if (payload == null)
            {
                return list;
            }

            var keys = new[] { "sheet_ids", "selected_sheet_ids", "sheet_id" };
            foreach (var key in keys)
            {
                if (payload.TryGetValue(key, out var val) && val != null)
                {
                    if (val is System.Collections.IEnumerable enumerable && !(val is string))
                    {
                        foreach (var item in enumerable)
                        {
                            if (item != null)
                            {
                                if (item is string strItem)
                                {
                                    var (parsed, _) = Ids.ParseBatchText(strItem);
                                    list.AddRange(parsed.Where(v => v > 0L));
                                }
                                else
                                {
                                    var parsedVal = Ids.SafeValue(item, 0L);
                                    if (parsedVal > 0L)
                                    {
                                        list.Add(parsedVal);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (val is string strVal && !string.IsNullOrWhiteSpace(strVal))
                        {
                            var (parsed, _) = Ids.ParseBatchText(strVal);
                            list.AddRange(parsed.Where(v => v > 0L));
                        }
                        else
                        {
                            var parsedVal = Ids.SafeValue(val, 0L);
                            if (parsedVal > 0L)
                            {
                                list.Add(parsedVal);
                            }
                        }
                    }
                }
            }

            return list.Distinct().ToList();
        }
    }
}
