/*
 * Renders an HTML report of the wall penetrations in the active Revit document and routes UI
 * sub-actions against that report. Actions either focus or reset views, scan links, stamp marks,
 * export files, audit, or preview and create openings. ExecuteStudioAction merges UI state, then
 * hands off to ExecuteStudioActionCore, which turns a user cancel into a JSON status. Navigation
 * actions run before the payload is normalized into options; every other action normalizes the
 * payload first and stores the result in _options. The instance keeps _document, _options,
 * _uiState and _navigator between calls, so later actions reuse what earlier ones set.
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
using Veltavex.Shared.Tools;
using Veltavex.Tools.ModelHealthAuditor;

namespace Veltavex.Tools.WallOpeningByElements
{
    /// <summary>
    /// The class carries four tool attributes, while ToolId returns only solve.wall_openings.
    /// </summary>
    [VeltavexTool("solve.wall_opening_by_elements")]
    [VeltavexTool("wall_opening_by_elements")]
    [VeltavexTool("solve.wall_openings")]
    [VeltavexTool("wall_openings")]
    public sealed class WallOpeningStudio : Veltavex.Shared.Studio.IStudioToolHandler
    {
        public string ToolId => "solve.wall_openings";

        /// <summary>
        /// Holds the last normalized option set, and is null until RenderInitialHtml or the first
        /// non-navigation action runs. NormalizePayloadOptions copies it as its base, so earlier
        /// choices carry into later actions without reloading settings.
        /// </summary>
        private Dictionary<string, object> _options;
        /// <summary>
        /// Ordinal-keyed UI state that UpdateUiState fills in and that is passed to every
        /// RenderPenetrationHtmlReport call. Entries are only added or overwritten, never removed.
        /// </summary>
        private Dictionary<string, object> _uiState = new(StringComparer.Ordinal);
        /// <summary>
        /// Created against the bound document. It is used by sectionbox, isolate and the reset
        /// actions.
        /// </summary>
        private WarningNavigator _navigator;
        /// <summary>
        /// Binds this instance to one document. ExecuteStudioAction refuses a different document,
        /// while RenderInitialHtml rebinds it without checking.
        /// </summary>
        private Document _document;

        /// <summary>
        /// Builds the first report. Progress reads 10, then the penetration scan fills 10 to 85,
        /// then 90 while rendering.
        /// </summary>
        public string RenderInitialHtml(ToolLaunchContext ctx)
        {
            string lang = Veltavex.Shared.Studio.ThemeShell.GetUiLanguage();
            bool isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            // The null-conditional makes a null context throw InvalidOperationException here,
            // before ValidateActiveDocument is called on it.
            Document doc = ctx?.Doc ?? throw new InvalidOperationException("No active Revit document found.");
            ctx.ValidateActiveDocument();
            _document = doc;

            // Reloads stored settings, which drops any options that earlier actions normalized in
            // memory.
            _options = WallOpeningService.LoadSettings();
            _navigator = new WarningNavigator(doc);

            ctx.ReportProgress(10, 100, isEn ? "Scanning existing wall openings and penetrations..." : "Mevcut duvar boşlukları ve geçişler taranıyor...");

            Dictionary<string, object> summary;
            try
            {
                // The scan's progress is mapped into 10..85. For example, cur=2 and tot=5 gives
                // 10+round(30)=40. Math.Max(1, tot) keeps tot=0 from dividing by zero.
                summary = WallOpeningService.AuditExistingPenetrations(
                    doc,
                    (cur, tot, msg) => ctx.ReportProgress(10 + (int)Math.Round(75.0 * cur / Math.Max(1, tot)), 100, msg),
                    () => ctx.IsCancelled);
            }
            catch (OperationCanceledException)
            {
                // A cancelled initial scan is descriptive UI state, not a failed command.
                // Render an honest empty baseline rather than labelling healthy data failed.
                summary = WallOpeningService.BuildPenetrationSummary(Array.Empty<IDictionary<string, object>>());
            }

            ctx.ReportProgress(90, 100, isEn ? "Preparing Wall Opening Studio report..." : "Wall Opening Studio raporu hazırlanıyor...");

            // The accumulated _uiState is passed along, so the initial render sees any UI state
            // merged by earlier actions.
            return WallOpeningService.RenderPenetrationHtmlReport(doc, summary, lang, _options, _uiState);
        }

        /// <summary>
        /// Entry point for every UI action. It checks the context and document, binds the document,
        /// and merges UI state before dispatching. Results are a JSON status string, report HTML,
        /// or null for pure navigation.
        /// </summary>
        public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload)
        {
            string lang = Veltavex.Shared.Studio.ThemeShell.GetUiLanguage();
            bool isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            Document doc = ctx?.Doc ?? throw new InvalidOperationException("No active Revit document found.");
            ctx.ValidateActiveDocument();
            // A document that differs by object.Equals from the bound one is rejected. The user
            // must reopen the tool for the new document instead of mixing state.
            if (_document != null && !object.Equals(_document, doc)) throw new InvalidOperationException("Reopen wall penetrations for this document.");
            _document = doc;
            // The navigator is created lazily when an action arrives before any initial render.
            _navigator ??= new WarningNavigator(doc);
            // Chooses the English text when the UI language is en, and the Turkish text for any
            // other language.
            string T(string tr, string en) => isEn ? en : tr;
            // UI state is merged before dispatch, so it is kept even when the action later throws
            // or is cancelled.
            UpdateUiState(payload);
            // A user cancel / OperationCanceledException inside a sub-action
            // otherwise propagates through the Revit external-event host as a
            // red error dialog, even though the session is safe (outer
            // transactions roll back). Convert it to an ok=false status so
            // the bridge can surface a friendly message instead of crashing.
            try
            {
                return ExecuteStudioActionCore(ctx, doc, subAction, payload, lang, isEn, T);
            }
            catch (OperationCanceledException)
            {
                // The cancel status sets cancelled=true as well as ok=false. It repeats the same
                // localized text in message and status_message_tr.
                string cancelMsg = T("İşlem kullanıcı tarafından iptal edildi; modelde hiçbir değişiklik yapılmadı.", "Operation cancelled by user; no model changes were retained.");
                return Json.Dumps(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = false, ["cancelled"] = true,
                    ["message"] = cancelMsg, ["status_message_tr"] = cancelMsg
                });
            }
        }

        /// <summary>
        /// Nested ui_state entries are copied only when the value is a dictionary, and blank keys
        /// are skipped. Nested null values are stored, unlike top-level ones.
        /// </summary>
        private void UpdateUiState(IDictionary<string, object> payload)
        {
            if (payload == null) return;
            // Accept two shapes:
            //   1) payload.ui_state = { ... }      (explicit nested object)
            //   2) request body may be a flat object; bridge passes through
            //      the whole body as payload, so top-level keys are visible
            //      here and must be merged into persisted UI state.
            if (payload.TryGetValue("ui_state", out var nested))
            {
                if (nested is IDictionary<string, object> dict)
                {
                    foreach (var kv in dict)
                        if (!string.IsNullOrWhiteSpace(kv.Key)) _uiState[kv.Key] = kv.Value;
                }
            }
            // The six whitelisted top-level keys are applied after the nested object, so they win
            // when both carry the same key. Null top-level values are ignored.
            foreach (var key in new[] { "active_tab", "search", "disc_filter", "status_filter", "page", "scroll_y" })
                if (payload.TryGetValue(key, out var topLevel) && topLevel != null) _uiState[key] = topLevel;
        }

        /// <summary>
        /// A null subAction defaults to preview, and the action is trimmed and lower-cased.
        /// Navigation actions return before NormalizePayloadOptions, so they neither need dimension
        /// fields nor change _options.
        /// </summary>
        private string ExecuteStudioActionCore(ToolLaunchContext ctx, Document doc, string subAction, IDictionary<string, object> payload, string lang, bool isEn, Func<string, string, string> T)
        {
            string action = (subAction ?? "preview").Trim().ToLowerInvariant();

            // sectionbox and isolate throw ArgumentException on empty input, unlike open_view,
            // which answers with an ok=false JSON.
            if (action == "sectionbox" || action == "isolate")
            {
                // Prefer element_ids; fall back to ids for SDK/legacy callers.
                object idsRaw = payload.TryGetValue("element_ids", out var eid) ? eid : (payload.TryGetValue("ids", out var oid) ? oid : null);
                // A raw value that is itself the empty-selection sentinel is rejected before any
                // parsing.
                if (WallOpeningRules.IsEmptySelectionSentinel(idsRaw)) throw new ArgumentException("Select an existing opening or host wall.");
                // Strings are sent to the batch-text parser rather than the enumerable branch,
                // because a string is also IEnumerable of chars. Other sequences drop sentinel
                // items and convert each remaining item with Ids.Value.
                List<long> ids = !(idsRaw is string) && idsRaw is System.Collections.IEnumerable targetDirect ? targetDirect.Cast<object>().Where(x => !WallOpeningRules.IsEmptySelectionSentinel(x)).Select(Ids.Value).ToList() : Ids.ParseBatchText(TurkishText.ToUnicode(idsRaw, true)).Values;
                if (ids.Count == 0) throw new ArgumentException("Select an existing opening or host wall.");
                bool isolate = action == "isolate";
                // The two trailing flags are opposite: sectionbox passes true then false, and
                // isolate passes false then true.
                _navigator.Navigate(ctx.UiDoc, ids, true, !isolate, isolate);
                // Returning null means no JSON and no report HTML is produced for this action.
                return null;
            }
            if (action == "open_view")
            {
                // element_ids takes precedence over ids, and the ID list is parsed the same way as
                // for sectionbox.
                object rawIds = payload.TryGetValue("element_ids", out var eid) ? eid : (payload.TryGetValue("ids", out var oid) ? oid : null);
                List<long> ids = !(rawIds is string) && rawIds is System.Collections.IEnumerable eids ? eids.Cast<object>().Where(x => !WallOpeningRules.IsEmptySelectionSentinel(x)).Select(Ids.Value).ToList() : Ids.ParseBatchText(TurkishText.ToUnicode(rawIds, true)).Values;
                if (ids.Count == 0)
                {
                    string noIdsMessage = T("Görünümde açılacak geçerli boşluk veya duvar ID bulunamadı.", "No valid opening or host wall ID found to open in view.");
                    return Json.Dumps(new Dictionary<string, object> { ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = false, ["message"] = noIdsMessage, ["status_message_tr"] = noIdsMessage });
                }
                // The tuple carries success, the view name and the number of focused elements, in
                // that order.
                var result = WallOpeningService.OpenPenetrationView(doc, ctx.UiDoc, ids);
                bool ok = result.Item1;
                string viewName = result.Item2;
                int focusedCount = result.Item3;
                // The element count and view name are interpolated only on success. A failure uses
                // a fixed localized message.
                string message = ok
                    ? (isEn ? $"{focusedCount} element(s) focused in view '{viewName}'." : $"{focusedCount} eleman '{viewName}' görünümünde açıldı ve odaklandı.")
                    : T("Seçilen elemanlar aktif dokümanda bulunamadı.", "Selected elements were not found in the active document.");
                return Json.Dumps(new Dictionary<string, object> { ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = ok, ["message"] = message, ["status_message_tr"] = message });
            }
            if (action == "reset_penetration_view" || action == "reset_view")
            {
                _navigator.Reset(ctx.UiDoc);
                return null;
            }

            // Options are normalized and stored before branching, so scan, stamp, export and audit
            // actions also replace _options. Only preview and run persist them with SaveSettings.
            var options = NormalizePayloadOptions(doc, payload);
            _options = options;

            if (action == "select_walls")
            {
                // The current selection is replaced by the filtered host walls, and then a fresh
                // audit is rendered.
                ctx.ReportProgress(25, 100, T("Hedef duvarlar toplanıyor ve seçiliyor...", "Collecting and selecting target walls..."));
                var walls = WallOpeningService.CollectFilteredHostWalls(doc, options);
                ctx.UiDoc.Selection.SetElementIds(walls.Select(w => w.Id).ToList());
                // Audit progress is mapped into 35..90. For example, cur=1 and tot=2 gives
                // 35+round(27.5)=35+28=63.
                var summary = WallOpeningService.AuditExistingPenetrations(doc, (cur, tot, msg) => ctx.ReportProgress(35 + (int)Math.Round(55.0 * cur / Math.Max(1, tot)), 100, msg), (Func<bool>)(() => ctx.IsCancelled));
                return WallOpeningService.RenderPenetrationHtmlReport(doc, summary, lang, options, _uiState);
            }
            // Only counts elements and re-renders; the model is not modified. The link IDs and
            // category names come from the options just normalized.
            if (action == "scan_links")
            {
                // A links value that is not an IEnumerable<long> yields an empty set, so no linked
                // model is scanned. The same applies to mep_categories that are not an
                // IEnumerable<string>.
                var selectedIds = new HashSet<long>(options.TryGetValue("links", out var lObj) && lObj is IEnumerable<long> li ? li : new List<long>());
                var mepCats = options.TryGetValue("mep_categories", out var mObj) && mObj is IEnumerable<string> ms ? ms.ToList() : new List<string>();
                // Host elements are counted unless include_host_mep is present and false. A
                // missing key means true.
                bool includeHost = options.TryGetValue("include_host_mep", out var hObj) ? (hObj is bool b ? b : PyText.Truthy(hObj)) : true;

                ctx.ReportProgress(15, 100, T("Ana model MEP/taşıyıcı elemanları sayılıyor...", "Counting host model MEP/structural elements..."));
                // Host elements are counted with the same category list used for links. The count
                // is 0 when host MEP is excluded.
                int hostCount = includeHost ? WallOpeningService.CollectLinkElementsByCategories(doc, mepCats, (Func<bool>)(() => ctx.IsCancelled)).Count : 0;
                int linkCount = 0;

                var allLinks = WallOpeningService.GetAllLinks(doc);
                // Selection is matched against the live link list by instance id, so ids that no
                // longer exist are skipped silently.
                var selectedLinks = allLinks.Where(l => selectedIds.Contains(l.LinkInstanceId)).ToList();
                for (int i = 0; i < selectedLinks.Count; i++)
                {
                    // Cancellation is checked before each link. The exception reaches
                    // ExecuteStudioAction and becomes the cancel status.
                    if (ctx.IsCancelled) throw new OperationCanceledException("Link scan was cancelled.");
                    var lnk = selectedLinks[i];
                    // Link progress spans 25..65. With 3 links, the first reports
                    // 25+round(13.33)=38 and the last reports 65.
                    ctx.ReportProgress(25 + (int)Math.Round(40.0 * (i + 1) / Math.Max(1, selectedLinks.Count)), 100, isEn ? $"Scanning link ({i + 1}/{selectedLinks.Count}): {lnk.Name}..." : $"Link taranıyor ({i + 1}/{selectedLinks.Count}): {lnk.Name}...");
                    // A single unloaded link aborts the whole scan with an error rather than being
                    // skipped.
                    if (lnk.LinkDocument == null) throw new InvalidOperationException("Selected link is unloaded: " + lnk.Name);
                    linkCount += WallOpeningService.CollectLinkElementsByCategories(lnk.LinkDocument, mepCats, (Func<bool>)(() => ctx.IsCancelled)).Count;
                }

                string message = isEn ? $"{hostCount} host + {linkCount} linked MEP/structural elements found ({hostCount + linkCount} total)." : $"{hostCount} ana model + {linkCount} link MEP/taşıyıcı eleman bulundu (toplam {hostCount + linkCount}).";
                var summary = WallOpeningService.AuditExistingPenetrations(doc, (cur, tot, msg) => ctx.ReportProgress(68 + (int)Math.Round(25.0 * cur / Math.Max(1, tot)), 100, msg), (Func<bool>)(() => ctx.IsCancelled));
                var reportHtml = WallOpeningService.RenderPenetrationHtmlReport(doc, summary, lang, options, _uiState);
                // reload_html carries a refreshed report, so the caller gets both the counts and
                // new HTML in one reply.
                return Json.Dumps(new Dictionary<string, object> { ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = true, ["host_count"] = hostCount, ["link_count"] = linkCount, ["total_count"] = hostCount + linkCount, ["message"] = message, ["status_message_tr"] = message, ["reload_html"] = reportHtml });
            }
            // These aliases are rewritten before the comparisons below, so each alias follows its
            // canonical branch.
            if (action == "preview_openings") action = "preview";
            if (action == "audit_penetrations") action = "audit";
            if (action == "export_penetrations_csv") action = "export_csv";
            if (action == "preview_stamp_bwk")
            {
                // Dry-run progress scales over 0..90. The result dictionary holds counts and
                // sample strings and leaves the model untouched.
                var dry = WallOpeningService.PreviewStampPenetrationBuildersWorkMarks(doc, (cur, tot, msg) => ctx.ReportProgress((int)Math.Round(90.0 * cur / Math.Max(1, tot)), 100, msg), (Func<bool>)(() => ctx.IsCancelled));
                int total = Convert.ToInt32(dry["total_openings"], CultureInfo.InvariantCulture);
                int will = Convert.ToInt32(dry["will_stamp_openings"], CultureInfo.InvariantCulture);
                int unchanged = Convert.ToInt32(dry["unchanged_openings"], CultureInfo.InvariantCulture);
                int marks = Convert.ToInt32(dry["mark_changes"], CultureInfo.InvariantCulture);
                int comments = Convert.ToInt32(dry["comment_changes"], CultureInfo.InvariantCulture);
                // Samples are shown only when the value is a List<string>, and are appended in
                // brackets after the counts.
                var samples = dry["samples"] as List<string> ?? new List<string>();
                string sampleText = samples.Count > 0 ? " [" + string.Join(", ", samples) + "]" : string.Empty;
                string message = isEn
                    ? $"BWK Dry-Run: {will}/{total} opening(s) will update ({marks} Mark, {comments} Comments; {unchanged} unchanged — model untouched).{sampleText}"
                    : $"BWK Dry-Run: {will}/{total} boşluk güncellenecek ({marks} Mark, {comments} Comments; {unchanged} aynı — model değiştirilmedi).{sampleText}";
                return Json.Dumps(new Dictionary<string, object> { ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = true, ["dryrun"] = dry, ["message"] = message, ["status_message_tr"] = message });
            }
            if (action == "stamp_bwk")
            {
                // Stamping reports progress over 0..65, and a re-audit then fills 65..95, so the
                // returned report shows the stamped state.
                WallOpeningService.StampPenetrationBuildersWorkMarks(doc, (cur, tot, msg) => ctx.ReportProgress((int)Math.Round(65.0 * cur / Math.Max(1, tot)), 100, msg), (Func<bool>)(() => ctx.IsCancelled));
                var summary = WallOpeningService.AuditExistingPenetrations(doc, (cur, tot, msg) => ctx.ReportProgress(65 + (int)Math.Round(30.0 * cur / Math.Max(1, tot)), 100, msg), (Func<bool>)(() => ctx.IsCancelled));
                return WallOpeningService.RenderPenetrationHtmlReport(doc, summary, lang, options, _uiState);
            }
            if (action == "export_csv" || action == "export_excel" || action == "export_xlsx" || action == "export_bcf" || action == "export_html" || action == "export_report")
            {
                // Every export format first re-audits the model, with progress over 0..60.
                var summary = WallOpeningService.AuditExistingPenetrations(doc, (cur, tot, msg) => ctx.ReportProgress((int)Math.Round(60.0 * cur / Math.Max(1, tot)), 100, msg), (Func<bool>)(() => ctx.IsCancelled));
                string providedPath = payload.TryGetValue("export_path", out var ep) ? TurkishText.ToUnicode(ep, true).Trim() : string.Empty;
                bool chooseFile = payload.TryGetValue("choose_file", out var cfObj) && (cfObj is bool b ? b : PyText.Truthy(cfObj));
                // Local time stamps the suggested file name in the picker.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                string format; string headerText; string filter; string eventName;
                // The final else covers both export_excel and export_xlsx, which are written as
                // xlsx.
                if (action == "export_csv") { format = "csv"; headerText = T("Duvar Geçiş CSV Raporu Kaydet", "Export Penetration Schedule CSV"); filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*"; eventName = "Penetration CSV"; }
                else if (action == "export_bcf") { format = "bcfzip"; headerText = T("BCF 2.1 Koordinasyon Arşivi Kaydet", "Export BIM Collaboration Format (BCF 2.1)"); filter = "BCF 2.1 Archive (*.bcfzip)|*.bcfzip|All Files (*.*)|*.*"; eventName = "Penetration BCF 2.1 archive"; }
                else if (action == "export_html" || action == "export_report") { format = "html"; headerText = T("Yazdırılabilir HTML Raporu Kaydet", "Export Printable Penetration HTML Report"); filter = "HTML Report (*.html)|*.html|All Files (*.*)|*.*"; eventName = T("Duvar Geçiş HTML Raporu", "Penetration HTML report"); }
                else { format = "xlsx"; headerText = T("Duvar Geçiş Excel Raporu Kaydet", "Export Penetration Excel Workbook"); filter = "Excel Workbook (*.xlsx)|*.xlsx|All Files (*.*)|*.*"; eventName = "Penetration Excel workbook"; }
                string path;
                // The file dialog opens only when choose_file is truthy and no export_path was
                // sent, so an explicit path always wins. An empty pick returns ok=false and writes
                // nothing.
                if (chooseFile && string.IsNullOrEmpty(providedPath))
                {
                    var chosen = Veltavex.Shared.Reports.ReportExport.PickExportFile(format, "Veltavex_Wall_Penetrations_" + timestamp + "." + format, headerText, filter, "wall_openings");
                    if (string.IsNullOrWhiteSpace(chosen)) return Json.Dumps(new Dictionary<string, object> { ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = false, ["message"] = T("Dışa aktarma iptal edildi.", "Penetration export cancelled.") });
                    path = chosen;
                }
                else { path = WallOpeningRules.ResolveStudioExportPath(providedPath, format, "Veltavex_Wall_Penetrations", DateTime.Now); }
                string pathDir = Path.GetDirectoryName(path);
                // A missing target folder is created before any writer runs.
                if (!string.IsNullOrEmpty(pathDir) && !Directory.Exists(pathDir)) Directory.CreateDirectory(pathDir);
                ctx.ReportProgress(75, 100, T("Geçiş dosyası yazılıyor...", "Writing penetration export file..."));
                string exportedPath;
                if (action == "export_html" || action == "export_report")
                {
                    var reportRows = PenetrationReportRules.Rows(PenetrationReportRules.G(summary, "records"));
                    var reportAudit = PenetrationReportRules.G(summary, "clearance_audit") as IDictionary<string, object>;
                    // The HTML export is rendered here from the summary's records and
                    // clearance_audit entries. A blank document title falls back to a fixed model
                    // name.
                    string html = WallOpeningReportHtml.Render(reportRows, reportAudit,
                        string.IsNullOrWhiteSpace(doc.Title) ? "Revit BIM Model" : doc.Title, false, lang);
                    // Written as UTF-8 without a byte order mark through the atomic writer.
                    UserConfig.AtomicWriteBytes(path, new UTF8Encoding(false).GetBytes(html));
                    exportedPath = path;
                }
                else if (action == "export_csv") exportedPath = WallOpeningService.ExportPenetrationCsv(summary, path);
                else if (action == "export_bcf") exportedPath = WallOpeningService.ExportPenetrationBcf(summary, doc.Title, path);
                else exportedPath = WallOpeningService.ExportPenetrationExcel(summary, path);
                // The path each writer returns is remembered under the wall_openings key and is
                // reported back in export_path.
                Veltavex.Shared.Reports.ReportExport.RememberExportPath(exportedPath, "wall_openings");
                string message = isEn ? $"{eventName} exported: {exportedPath}" : $"{eventName} dışa aktarıldı: {exportedPath}";
                return Json.Dumps(new Dictionary<string, object> { ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = true, ["export_path"] = exportedPath, ["message"] = message, ["status_message_tr"] = message });
            }
            if (action == "audit")
            {
                // Unlike the other branches, cur is passed straight through as the percentage,
                // capped at 90.
                var summary = WallOpeningService.AuditExistingPenetrations(doc, (cur, tot, msg) => ctx.ReportProgress(Math.Min(90, cur), 100, msg), (Func<bool>)(() => ctx.IsCancelled));
                ctx.ReportProgress(95, 100, T("Denetim raporu hazırlanıyor...", "Preparing audit report..."));
                return WallOpeningService.RenderPenetrationHtmlReport(doc, summary, lang, options, _uiState);
            }

            // preview always forces preview_only=true. run, create_openings and execute set it to
            // false only when the payload named neither preview_only nor preview; otherwise the
            // normalized value stands.
            if (action == "preview") options["preview_only"] = true;
            else if (action == "run" || action == "create_openings" || action == "execute")
            {
                if (!payload.ContainsKey("preview_only") && !payload.ContainsKey("preview"))
                    options["preview_only"] = false;
            }
            else throw new ArgumentException("Unknown wall-opening action: " + action);

            // Settings are saved before execution, so they persist even if execution then fails or
            // is cancelled.
            WallOpeningService.SaveSettings(options);
            // Workflow progress passes cur through, capped at 92, so 96 stays reserved for
            // rendering.
            Dictionary<string, object> summaryWorkflow = WallOpeningService.ExecuteWallOpenings(doc, options, (cur, tot, msg) => ctx.ReportProgress(Math.Min(92, cur), 100, msg), (Func<bool>)(() => ctx.IsCancelled));

            ctx.ReportProgress(96, 100, T("Boşluk raporu oluşturuluyor...", "Rendering penetration report..."));
            return WallOpeningService.RenderPenetrationHtmlReport(doc, summaryWorkflow, lang, options, _uiState);
        }

        /// <summary>
        /// Starts from a copy of _options, or of the loaded settings, and returns a new dictionary
        /// without touching _options. A payload with links_count is treated as a strict form, where
        /// every field is parsed from text and the selections are cross-checked against counts. Any
        /// other payload is merged as-is and then normalized key by key.
        /// </summary>
        private Dictionary<string, object> NormalizePayloadOptions(Document doc, IDictionary<string, object> payload)
        {
            var options = new Dictionary<string, object>(_options ?? WallOpeningService.LoadSettings());
            if (payload == null) return options;
            if (payload.ContainsKey("links_count"))
            {
                var links = WallOpeningService.GetAllLinks(doc);
                // Of throws on a missing, signed or non-integer count, so a malformed form fails
                // before anything is applied.
                int expected = Of("links_count");
                string raw = Os("links");
                List<WallOpeningService.LinkSourceInfo> selected;
                // Labels are matched exactly against "Name [ID n]", and an all-separator string
                // selects every link. If the matched count differs from links_count, the call
                // throws. For example, links_count=2 with only one label still present throws
                // "changed". A count of 0 with a non-sentinel string yields an empty selection.
                if (expected == 0 || WallOpeningRules.IsEmptySelectionSentinel(raw)) { if (expected != 0) throw new ArgumentException("Linked model selection mismatch; refresh before applying."); selected = new List<WallOpeningService.LinkSourceInfo>(); }
                else { string[] names = raw.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries); selected = names.Length == 0 ? links : links.Where(l => names.Contains(l.Name + " [ID " + l.LinkInstanceId.ToString(CultureInfo.InvariantCulture) + "]", StringComparer.Ordinal)).ToList(); if (selected.Count != expected) throw new ArgumentException("Linked model selection changed; refresh before applying."); }
                options["links"] = selected.Select(l => l.LinkInstanceId).ToList();

                // include_host_mep defaults to true when the key is absent.
                options["include_host_mep"] = Ob("include_host_mep", true);

                // Type names are deduplicated ordinally, so same-named types count once.
                var allTypes = WallOpeningService.GetDocumentWallTypes(doc).Select(t => t.Name).Distinct(StringComparer.Ordinal).ToList();
                int expectedTypes = Of("wtypes_count");
                string rawTypes = Os("wtypes");
                List<string> selectedTypes;
                if (expectedTypes == 0 || WallOpeningRules.IsEmptySelectionSentinel(rawTypes))
                {
                    if (expectedTypes != 0) throw new ArgumentException("Wall type selection mismatch; refresh before applying.");
                    selectedTypes = new List<string>();
                }
                else
                {
                    selectedTypes = rawTypes.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    // An all-separator string such as "||||" expands to every type name, and that
                    // total must still equal wtypes_count.
                    if (selectedTypes.Count == 0) selectedTypes = allTypes;
                    // Any name not present in the document, or a count mismatch, throws so a stale
                    // form cannot apply.
                    if (selectedTypes.Any(t => !allTypes.Contains(t, StringComparer.Ordinal)) || selectedTypes.Count != expectedTypes) throw new ArgumentException("Wall type selection changed; refresh before applying.");
                }
                options["selected_wall_types"] = selectedTypes;

                var mepKeys = new List<string>();
                // Six checkbox keys map to category names. An absent key counts as unchecked.
                foreach (var (k, cat) in new[] { ("pipes", "Pipes"), ("ducts", "Ducts"), ("trays", "CableTrays"), ("conduits", "Conduits"), ("duct_acc", "DuctAccessories"), ("framing", "StructuralFraming") })
                    if (Ob(k, false)) mepKeys.Add(cat);
                options["mep_categories"] = mepKeys;

                // use_sleeve defaults to true, which selects the Family method; false selects
                // Native.
                options["opening_method"] = Ob("use_sleeve", true) ? "Family" : "Native";

                // All six dimensions are required, because a missing key yields "" and fails
                // parsing. Float with the invariant culture rejects a decimal comma, so "12,5"
                // throws. Negative, NaN and infinite values also throw.
                foreach (var (k, key) in new[] { ("top", "clearance_top_mm"), ("bottom", "clearance_bottom_mm"), ("left", "clearance_left_mm"), ("right", "clearance_right_mm"), ("minsize", "min_size_mm"), ("roundup", "round_up_mm") })
                {
                    string rawValue = Os(k);
                    if (!double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed) || parsed < 0) throw new ArgumentException("Invalid opening dimension: " + k);
                    options[key] = parsed;
                }
                // batch_size is optional, and invalid values or values below 1 are ignored
                // silently. Math.Round rounds half to even, so 2.5 becomes 2.
                if (payload.ContainsKey("batch_size") && double.TryParse(Os("batch_size"), NumberStyles.Float, CultureInfo.InvariantCulture, out double bs) && bs >= 1 && !double.IsNaN(bs) && !double.IsInfinity(bs)) options["batch_size"] = (int)Math.Round(bs);

                // Eight flags default to false when absent. The form's preview key lands in
                // preview_only, which the run branch then keeps.
                foreach (var (k, key) in new[] { ("skip_curtain", "skip_curtain"), ("skip_structural", "skip_structural"), ("only_struct", "only_structural"), ("only_ext", "only_exterior"), ("only_int", "only_interior"), ("limit_view", "limit_to_active_view"), ("skip_exist", "skip_existing"), ("preview", "preview_only") })
                    options[key] = Ob(k, false);

                // One checkbox drives both merge_clusters and group_openings, and it defaults to
                // true.
                bool merge = Ob("merge_clusters", true);
                options["merge_clusters"] = merge;
                options["group_openings"] = merge;

                return options;
            }

            // Every payload key, including ui_state and other UI keys, is copied raw first. The
            // keys below are then replaced by their normalized forms.
            foreach (var kvp in payload)
                options[kvp.Key] = kvp.Value;

            // Text is split on "||", comma or semicolon; other values are used as a sequence. A
            // lone scalar that is neither text nor a sequence yields an empty selection.
            if (payload.TryGetValue("links", out var linksObj) && linksObj != null)
            {
                if (WallOpeningRules.IsEmptySelectionSentinel(linksObj)) { options["links"] = new List<long>(); }
                else
                {
                    var allLinks = WallOpeningService.GetAllLinks(doc);
                    // Names are matched case-insensitively. When several links share a name, the
                    // first link's id is used.
                    var linkByName = allLinks.GroupBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().LinkInstanceId, StringComparer.OrdinalIgnoreCase);
                    var linkByIdentity = allLinks.ToDictionary(l => l.Name + " [ID " + l.LinkInstanceId.ToString(CultureInfo.InvariantCulture) + "]", l => l.LinkInstanceId, StringComparer.Ordinal);

                    var selectedIds = new List<long>();
                    var items = linksObj is string linkText ? linkText.Split(new[] { "||", ",", ";" }, StringSplitOptions.RemoveEmptyEntries) : linksObj as System.Collections.IEnumerable ?? Array.Empty<object>();
                    foreach (var item in items)
                    {
                        // Integer items are taken as link instance ids directly, without checking
                        // that such a link exists.
                        if (item is long lInt) selectedIds.Add(lInt); else if (item is int iInt) selectedIds.Add(iInt);
                        else
                        {
                            string idStr = TurkishText.ToUnicode(item, true).Trim();
                            // Empty items and __NONE__ are skipped in any letter case.
                            if (idStr.Length == 0 || string.Equals(idStr, "__NONE__", StringComparison.OrdinalIgnoreCase)) continue;
                            // "*" replaces whatever was collected with every link and stops
                            // reading further items.
                            if (idStr == "*")
                            {
                                selectedIds = allLinks.Select(x => x.LinkInstanceId).ToList();
                                break;
                            }

                            // Matching tries the exact "Name [ID n]" label first, then a bare
                            // name, and finally parses the text as an id range.
                            if (linkByIdentity.TryGetValue(idStr, out long exactMatch))
                            {
                                selectedIds.Add(exactMatch);
                                continue;
                            }

                            if (linkByName.TryGetValue(idStr, out long nameMatch))
                            {
                                selectedIds.Add(nameMatch);
                            }
                            else
                            {
                                var rangeO = WallOpeningRules.ParseOpeningIdSelection(idStr);
                                selectedIds.AddRange(rangeO.Ids);
                            }
                        }
                    }
                    // Duplicates from overlapping forms are removed, and the first-seen order is
                    // kept.
                    options["links"] = selectedIds.Distinct().ToList();
                }
            }

            if (payload.TryGetValue("mep_categories", out var catObj) && catObj != null)
                options["mep_categories"] = WallOpeningRules.NormalizeMepCategoryKeys(catObj);
            if (payload.TryGetValue("selected_wall_types", out var wtObj) && wtObj != null)
                options["selected_wall_types"] = WallOpeningRules.NormalizeWallTypeSelection(wtObj);
            if (payload.TryGetValue("opening_method", out var methodObj) && methodObj != null)
                options["opening_method"] = WallOpeningRules.NormalizeOpeningMethod(methodObj);

            // A lone top clearance is mirrored to bottom, and a lone left clearance to right.
            // Values the payload sets explicitly are never overwritten.
            if (payload.ContainsKey("clearance_top_mm") && !payload.ContainsKey("clearance_bottom_mm"))
            {
                options["clearance_bottom_mm"] = options["clearance_top_mm"];
            }
            if (payload.ContainsKey("clearance_left_mm") && !payload.ContainsKey("clearance_right_mm"))
            {
                options["clearance_right_mm"] = options["clearance_left_mm"];
            }

            // When only one of merge_clusters or group_openings is sent, its truth value is copied
            // to the other. When both are sent, each keeps its raw value.
            if (payload.TryGetValue("merge_clusters", out var mcObj) && !payload.ContainsKey("group_openings")) options["group_openings"] = mcObj is bool b ? b : PyText.Truthy(mcObj);
            else if (payload.TryGetValue("group_openings", out var goObj) && !payload.ContainsKey("merge_clusters")) options["merge_clusters"] = goObj is bool gb ? gb : PyText.Truthy(goObj);

            return options;

            // Returns "" for a missing key, which makes the numeric parsers above fail.
            string Os(string key)
            {
                return payload.TryGetValue(key, out var v) ? TurkishText.ToUnicode(v, true) : "";
            }

            // A present key is true only for "1" or "true" in any case, so "yes" or "on" read as
            // false. The fallback applies only when the key is absent.
            bool Ob(string key, bool fallback = false)
            {
                if (!payload.ContainsKey(key)) return fallback;
                return Os(key) == "1" || Os(key).Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            // NumberStyles.None rejects signs, whitespace and decimals, so " 2", "-1" and "2.0"
            // all throw.
            int Of(string key)
            {
                if (!int.TryParse(Os(key), NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value < 0) throw new ArgumentException("Invalid selection count: " + key);
                return value;
            }
        }
    }
}
