/*
 * Drives an interactive Revit tool that turns rooms in the open project into sheet sets, answering
 * the studio UI with HTML on first open and with JSON for every later action. RenderInitialHtml
 * and the preview branch both scan rooms, read the names and numbers of existing sheets, build one
 * sheet plan per room and then snapshot a document key plus per-room fingerprints.
 * ExecuteStudioAction sends each named action through ExecuteStudioActionCore, which first
 * rebuilds _options from the payload. When the client sends no doc key or fingerprints, execute
 * falls back on the snapshot from the latest scan. Created sheet ids and merged UI state stay in
 * fields across calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Ids         = Veltavex.Shared.Revit.Ids;
using Autodesk.Revit.DB;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.RoomBookAutopilot
{
    /// <summary>
    /// Interactive Studio handler for Room Book Autopilot.
    ///
    /// UX flow:
    ///   1. User opens tool → RenderInitialHtml() scans rooms and shows native studio UI
    ///   2. User adjusts filters, sheet units, and scale preferences
    ///   3. User triggers 'preview' → layout plan + warnings refreshed
    ///   4. User triggers 'execute' → Room Book sheets created from selected rooms
    ///   5. User can jump to any created sheet via 'open_view'
    /// </summary>
    [Veltavex.Shared.Tools.VeltavexTool("solve.room_book")]
    [Veltavex.Shared.Tools.VeltavexTool("room_book")]
    [Veltavex.Shared.Tools.VeltavexTool("room_book_autopilot")]
    [Veltavex.Shared.Tools.VeltavexTool("sheet_room_book")]
    public sealed class RoomBookStudio : IStudioToolHandler
    {
        // ---------- Session state ----------
        private RoomBookOptions _options;
        /// <summary>
        /// Document key from the latest snapshot. It stays empty until a scan runs. Execute uses it
        /// as the fallback doc key, and SerializeStudioResponse echoes it as "doc_key" in every
        /// JSON response.
        /// </summary>
        private string _lastDocKey = string.Empty;
        /// <summary>
        /// Room id to fingerprint from the latest snapshot, replaced as a whole on every scan.
        /// Execute uses it only when the payload carries no usable "preview_fingerprints" map.
        /// </summary>
        private Dictionary<long, string> _lastPreviewFingerprints = new Dictionary<long, string>();
        /// <summary>
        /// UI state merged from payloads. Keys are never removed, so a value set once survives
        /// later calls that omit it. Keys compare case-sensitively, and the map itself is handed to
        /// the HTML renderer.
        /// </summary>
        private readonly Dictionary<string, object> _uiState = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Zero means no sheet has been created in this session yet. Only execute sets it, and only
        /// from a sheet with a positive id. open_view uses it when the payload has no valid
        /// sheet_id.
        /// </summary>
        private long _lastCreatedSheetId;

        /// <summary>Studio の言語を取得（引数不要版）</summary>
        private static string CurrentLang()
        {
            // Any value other than "en" in any casing maps to "tr": "EN" gives "en", while "de" or
            // an empty value gives "tr".
            var loc = ThemeShell.GetUiLanguage("tr");
            return string.Equals(loc, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "tr";
        }

        /// <summary>
        /// Matches the first tool attribute, and serves as the toolId under which export dialogs
        /// and remembered export paths are keyed.
        /// </summary>
        public string ToolId 
        { 
            get { return "solve.room_book"; } 
        }

        private void CaptureUiState(IDictionary<string, object> payload)
        {
            // Only a "ui_state" entry that is itself a string-keyed dictionary is merged. Any
            // other shape is ignored without error.
            if (payload == null) return;

            object stateObj;
            if (payload.TryGetValue("ui_state", out stateObj))
            {
                var stateMap = stateObj as IDictionary<string, object>;
                if (stateMap != null)
                {
                    foreach (var kvp in stateMap)
                    {
                        // Later values overwrite earlier ones key by key, so a payload can update
                        // one setting without resending the rest.
                        _uiState[kvp.Key] = kvp.Value;
                    }
                }
            }
        }

        public RoomBookStudio()
        {
            try
            {
                // The defaults of a fresh RoomBookOptions serve as the fallback shape when no
                // saved "room_book_autopilot" config exists.
                var saved = UserConfig.GetUserConfig("room_book_autopilot", RoomBookRules.OptionsToDictionary(new RoomBookOptions()));
                _options = RoomBookRules.OptionsFromDictionary(saved);
                // Auto-fit scale is kept only when the saved config holds "scale_lock_v2" as the
                // boolean true. If the key is missing, false, or a string such as "true",
                // AutoFitScale is forced off.
                if (!saved.ContainsKey("scale_lock_v2") || !(saved["scale_lock_v2"] is bool && (bool)saved["scale_lock_v2"]))
                {
                    _options.AutoFitScale = false;
                }
            }
            catch
            {
                // Any failure while loading or parsing the saved config falls back to default
                // options instead of stopping the tool from opening.
                _options = new RoomBookOptions();
            }
            // The room selection is always cleared, so selected ids from a saved config never
            // carry into a new session.
            _options.SelectedIds = new List<long>();
        }

        /// <summary>
        /// Scans rooms and creates native studio form to customize design options.
        /// </summary>
        public string RenderInitialHtml(ToolLaunchContext ctx)
        {
            if (ctx == null) throw new ArgumentNullException("ctx");
            string lang = CurrentLang();
            bool en = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);

            ctx.ValidateActiveDocument();
            Document doc = ctx.Doc;
            // Family documents and missing or invalid documents get an empty studio with no
            // candidates or plans. No snapshot is taken here, so _lastDocKey and the fingerprints
            // keep their previous values.
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument)
            {
                var fallbackState = new Dictionary<string, object>
                {
                    { "lang", lang },
                    { "doc_title", doc?.Title ?? (en ? "No valid project document open" : "Geçerli bir proje belgesi açık değil") },
                    { "ui_state", _uiState },
                    { "last_created_sheet_id", _lastCreatedSheetId }
                };
                return RoomBookStudioHtml.RenderStudioHtml(Array.Empty<RoomBookCandidate>(), Array.Empty<RoomSheetPlanDto>(), _options, fallbackState);
            }

            // The room scan reports into a doubled total so it fills at most half the bar: with 50
            // rooms, room 25 shows as 25 of 100. Math.Max keeps the total at least 1 when no rooms
            // exist.
            ctx.ReportProgress(1, 3, en ? "Scanning rooms..." : "Mahaller taranıyor...");
            
            // 1. Collect rooms
            var candidates = RoomBookService.CollectCandidates(doc, (cur, tot, msg) => ctx.ReportProgress(cur, Math.Max(1, tot * 2), msg), () => ctx.IsCancelled);
            ctx.ReportProgress(2, 3, en ? "Reading sheet & template context..." : "Pafta ve şablon bağlamı okunuyor...");

            // 2. Collect UI Context
            var uiCtx = RoomBookService.CollectUiContext(doc, lang);
            // The session's UI state and last created sheet id ride along in the context
            // dictionary so the rendered page can restore them.
            uiCtx["ui_state"] = _uiState;
            uiCtx["last_created_sheet_id"] = _lastCreatedSheetId;

            // 3. Generate real stats preview
            var existingNums = uiCtx["existing_sheet_numbers"] as ISet<string>;
            // These "as" casts give null when the context entry is not an ISet<string>, and that
            // null is passed on to the plan builder unchanged.
            var existingNames = uiCtx["existing_sheet_names"] as ISet<string>;
            var plans = RoomBookRules.BuildPreviewPlansWithExistingSheets(candidates, _options, existingNums, existingNames);
            // After this, the snapshot is taken from the same candidates the plans were built
            // from. A later execute with no client fingerprints then compares against exactly what
            // the user saw.
            ctx.ReportProgress(3, 3, en ? "Preparing Room Book plans..." : "Mahal föyü planları hazırlanıyor...");

            // Snapshot for execution
            CapturePreviewSnapshot(doc, candidates);

            // 4. Build the native studio HTML document
            return RoomBookStudioHtml.RenderStudioHtml(candidates, plans, _options, uiCtx);
        }

        /// <summary>
        /// Handle user actions inside the studio (preview, execute, export, open_view).
        /// </summary>
        public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload)
        {
            if (ctx == null) throw new ArgumentNullException("ctx");
            string lang = CurrentLang();
            bool en = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);

            // UI state is captured before the try block and before document checks, so it is
            // recorded even when the action itself throws.
            CaptureUiState(payload);

            // Only cancellation is turned into a JSON reply. Every other exception propagates to
            // the caller.
            try
            {
                return ExecuteStudioActionCore(ctx, subAction, payload, lang, en);
            }
            catch (OperationCanceledException)
            {
                // The reply carries ok=false together with cancelled=true, so the client can tell
                // a cancellation apart from a failed run.
                var cancelMsg = en
                    ? "Room Book operation cancelled by user. No sheets were created."
                    : "Mahal föyü işlemi kullanıcı tarafından iptal edildi. Model değiştirilmedi.";
                
                return Json.Serialize(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "handled", true },
                    { "cmd", "tool_action" },
                    { "ok", false },
                    { "cancelled", true },
                    { "message", cancelMsg },
                    { "status_message_tr", cancelMsg }
                });
            }
        }

        private string ExecuteStudioActionCore(ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload, string lang, bool en)
        {

            ctx.ValidateActiveDocument();
            Document doc = ctx.Doc;
            // Every action needs an active project document. Missing and family documents throw
            // here, before the payload is read.
            if (doc == null) throw new InvalidOperationException(en ? "No active Revit project document found." : "Aktif Revit proje belgesi bulunamadı.");

            if (doc.IsFamilyDocument)
            {
                throw new InvalidOperationException(en ? "Room Book Autopilot only supports project (.rvt) documents." : "Room Book Autopilot yalnızca proje (.rvt) belgelerinde çalışır.");
            }

            // A null payload becomes an empty case-insensitive dictionary, so every TryGetValue
            // below can run without null checks.
            if (payload == null)
            {
                payload = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }

            // Null subAction means "preview". Input is trimmed and lower-cased, so " Execute "
            // becomes "execute".
            string action = (subAction ?? "preview").Trim().ToLowerInvariant();

            // Extract options from payload
            var payloadOpts = ExtractOptionsDictionary(payload);

            // Parse options (merging with current session state)
            _options = RoomBookRules.OptionsFromDictionary(payloadOpts);

            switch (action)
            {
                case "preview":
                case "refresh":
                case "dry_run":
                case "audit":
                case "dryrun":
                    // Refresh candidates and recompute plans (including Studio Dry-Run)
                    bool isDryRun = action == "dryrun" || action == "dry_run";
                    ctx.ReportProgress(1, 3, en ? "Refreshing room inventory..." : "Mahal envanteri yenileniyor...");
                    var candidates = RoomBookService.CollectCandidates(doc, (cur, tot, msg) => ctx.ReportProgress(cur, Math.Max(1, tot * 2), msg), () => ctx.IsCancelled);
                    ctx.ReportProgress(2, 3, en ? "Updating titleblock & template context..." : "Antet ve şablon bilgileri güncelleniyor...");
                    var uiCtx = RoomBookService.CollectUiContext(doc, lang);

                    var plans = RoomBookRules.BuildPreviewPlansWithExistingSheets(
                        candidates, 
                        _options, 
                        uiCtx["existing_sheet_numbers"] as ISet<string>,
                        uiCtx["existing_sheet_names"] as ISet<string>
                    );
                    ctx.ReportProgress(3, 3, isDryRun
                        ? (en ? "Dry-Run preflight complete." : "Dry-Run ön izleme tamamlandı.")
                        : (en ? "Layout preview complete." : "Yerleşim önizlemesi tamamlandı."));

                    // The snapshot and the saved settings are updated only after plans were built
                    // without an exception.
                    CapturePreviewSnapshot(doc, candidates);
                    PersistUserSettingsSafe(_options);

                    // Status matching ignores case, so "pass" and "PASS" both count. Plans with
                    // any other status fall into none of the three counts, so the counts can sum
                    // to less than plans.Count.
                    int passCount = plans.Count(p => string.Equals(p.Status, "PASS", StringComparison.OrdinalIgnoreCase));
                    int warnCount = plans.Count(p => string.Equals(p.Status, "WARN", StringComparison.OrdinalIgnoreCase));
                    int skipCount = plans.Count(p => string.Equals(p.Status, "SKIP", StringComparison.OrdinalIgnoreCase));

                    string msg = isDryRun 
                        ? (en ? $"Dry-Run: {plans.Count} sheets planned ({passCount} pass, {warnCount} warn, {skipCount} skip)." : $"Dry-Run: {plans.Count} pafta planlandı ({passCount} hazır, {warnCount} uyarı, {skipCount} atlanacak).") 
                        : (en ? $"Preview refreshed: {plans.Count} rooms planned." : $"Önizleme güncellendi: {plans.Count} mahal planlandı.");

                    return SerializeStudioResponse(true, msg, plans, candidates, new Dictionary<string, object>
                    {
                        { "dryrun", isDryRun },
                        { "pass_count", passCount },
                        { "warn_count", warnCount },
                        { "skip_count", skipCount }
                    });

                case "open_view":
                    // A positive payload sheet_id wins. Otherwise the last created sheet is used:
                    // payload "0" or "abc" falls back to _lastCreatedSheetId, and if that is still
                    // 0 the service receives 0.
                    long targetSheetId = _lastCreatedSheetId;
                    object sIdObj;
                    if (payload.TryGetValue("sheet_id", out sIdObj) && sIdObj != null)
                    {
                        long parsed = Ids.SafeValue(sIdObj, 0L);
                        if (parsed > 0) targetSheetId = parsed;
                    }

                    // The sheet number prefix goes to the service together with the id. The
                    // returned number is shown only in the success message.
                    var (opSuccess, opNum) = RoomBookService.OpenSheetView(ctx.UiDoc, doc, targetSheetId, _options.SheetNumberPrefix);
                    return SerializeStudioResponse(opSuccess,
                        opSuccess
                            ? (en ? "Activated Room Book sheet '" + opNum + "'." : "Mahal föyü paftası '" + opNum + "' açıldı.")
                            : (en ? "No created Room Book sheet found yet." : "Henüz oluşturulmuş bir mahal föyü paftası bulunamadı."));

                case "execute":
                case "create_room_book":
                case "apply_selected":
                case "run":
                    // 1. Extract check-marked IDs (STRICT, no fallback to all rooms)
                    var selectedIds = ExtractSelectedIdsStrict(payload, payloadOpts);
                    if (selectedIds.Count == 0)
                    {
                        return SerializeStudioResponse(false, en ? "No rooms selected. Check at least one room in the table." : "Hiçbir mahal seçili değil. Lütfen tablodan en az bir mahal işaretleyin.");
                    }

                    // 2. Stale Guard: document key and previewed fingerprints
                    string clientDocKey;
                    object dkObj;
                    // The client doc key falls back to the snapshot key when the payload lacks it
                    // or converts it to null.
                    if (payload.TryGetValue("doc_key", out dkObj) && dkObj != null)
                        clientDocKey = Convert.ToString(dkObj, System.Globalization.CultureInfo.InvariantCulture) ?? _lastDocKey;
                    else
                        clientDocKey = _lastDocKey;

                    // ExtractFingerprints returns null both when the map is missing and when no
                    // entry survives parsing, and in either case the last snapshot's fingerprints
                    // are used.
                    var clientPreviewFingerprints = ExtractFingerprints(payload) ?? _lastPreviewFingerprints;

                    // 3. Execute sheet & view generation
                    var execResult = RoomBookService.CreateRoomBooks(
                        doc,
                        selectedIds,
                        _options,
                        clientPreviewFingerprints,
                        clientDocKey,
                        (cur, tot, msg) => ctx.ReportProgress(cur, Math.Max(1, tot), msg),
                        () => ctx.IsCancelled
                    );

                    // Settings are saved whether or not any sheets failed.
                    PersistUserSettingsSafe(_options);

                    // Capture created sheet ID for 'open_view'
                    var firstCreated = execResult.Sheets.FirstOrDefault(s => s.SheetId > 0);
                    if (firstCreated != null)
                    {
                        _lastCreatedSheetId = firstCreated.SheetId;
                    }

                    // 4. Refresh state
                    ctx.ReportProgress(selectedIds.Count, Math.Max(1, selectedIds.Count), en ? "Refreshing updated room status..." : "Güncel mahal durumu yenileniyor...");
                    // The model is rescanned and re-snapshotted after creation, so the next
                    // execute compares against the updated model and not the pre-run state.
                    var refreshedCandidates = RoomBookService.CollectCandidates(doc, null, () => ctx.IsCancelled);
                    var refreshedCtx = RoomBookService.CollectUiContext(doc, lang);
                    var refreshedPlans = RoomBookRules.BuildPreviewPlansWithExistingSheets(
                        refreshedCandidates,
                        _options,
                        refreshedCtx["existing_sheet_numbers"] as ISet<string>,
                        refreshedCtx["existing_sheet_names"] as ISet<string>
                    );

                    CapturePreviewSnapshot(doc, refreshedCandidates);

                    // Success depends on FailedCount alone: skipped rooms and warnings still yield
                    // ok=true.
                    return SerializeStudioResponse(execResult.FailedCount == 0, 
                        en ? $"{execResult.CreatedCount} Room Book sheet(s) and {execResult.TotalViewsCreated} view(s) created ({execResult.SkippedCount} skipped, {execResult.ElapsedMs} ms)." 
                           : $"{execResult.CreatedCount} mahal föyü paftası ve {execResult.TotalViewsCreated} görünüm üretildi ({execResult.SkippedCount} atlandı, {execResult.ElapsedMs} ms).",
                        refreshedPlans,
                        refreshedCandidates,
                        new Dictionary<string, object>
                        {
                            { "created_count", execResult.CreatedCount },
                            { "skipped_count", execResult.SkippedCount },
                            { "warning_count", execResult.WarningCount },
                            { "failed_count", execResult.FailedCount },
                            { "total_views", execResult.TotalViewsCreated },
                            { "last_created_sheet_id", _lastCreatedSheetId > 0 ? Ids.Text(_lastCreatedSheetId) : string.Empty }
                        });

                case "select_elements":
                {
                    // With ids in the payload, this pushes them into the Revit selection. With
                    // none, it reads the current Revit selection back into the studio.
                    var selectIds = ExtractSelectedIdsStrict(payload, payloadOpts);
                    if (ctx.UiDoc != null && selectIds.Count > 0)
                    {
                        var elemIds = new List<ElementId>();
                        foreach (var id in selectIds)
                        {
                            var eId = Ids.Create(id);
                            // Ids that no longer resolve to an element are dropped. The remaining
                            // list replaces the whole Revit selection, even when it is empty.
                            if (doc.GetElement(eId) != null)
                            {
                                elemIds.Add(eId);
                            }
                        }
                        ctx.UiDoc.Selection.SetElementIds(elemIds);
                        return SerializeStudioResponse(elemIds.Count > 0,
                            $"Revit modelinde {elemIds.Count} mahal seçildi.",
                            extra: new Dictionary<string, object>
                            {
                                { "selected_ids", elemIds.Select(Ids.Text).ToList() }
                            });
                    }
                    var activeIds = new List<string>();
                    if (ctx.UiDoc != null)
                    {
                        // Only valid Room elements with a positive id are reported back. Other
                        // selected elements, such as walls, are ignored.
                        foreach (var eId in ctx.UiDoc.Selection.GetElementIds())
                        {
                            var room = doc.GetElement(eId) as Autodesk.Revit.DB.Architecture.Room;
                            if (room != null && room.IsValidObject)
                            {
                                long roomId = Ids.Value(room.Id);
                                if (roomId > 0) activeIds.Add(Ids.Text(roomId));
                            }
                        }
                    }
                    var activeMsg = activeIds.Count > 0
                        ? $"Revit aktif seçiminden {activeIds.Count} mahal aktarıldı."
                        : "Revit aktif seçiminde Room (İç Mahal) bulunamadı.";
                    return SerializeStudioResponse(activeIds.Count > 0, activeMsg,
                        extra: new Dictionary<string, object>
                        {
                            { "selected_ids", activeIds }
                        });
                }

                case "export_csv":
                case "export_xlsx":
                {
                    ctx.ReportProgress(1, 3, en ? "Collecting Room Book data..." : "Mahal föyü verileri toplanıyor...");
                    // Exports rescan the model instead of using the snapshot. They take no new
                    // snapshot, so the doc key and fingerprints for execute stay unchanged.
                    var candsForExport = RoomBookService.CollectCandidates(doc, null, () => ctx.IsCancelled);
                    var ctxForExport = RoomBookService.CollectUiContext(doc, lang);
                    bool isExcel = action == "export_xlsx";
                    ctx.ReportProgress(2, 3, isExcel
                        ? (en ? "Building Excel workbook..." : "Excel raporu hazırlanıyor...")
                        : (en ? "Building CSV report..." : "CSV raporu hazırlanıyor..."));
                    var plansForExport = RoomBookRules.BuildPreviewPlansWithExistingSheets(candsForExport, _options, ctxForExport["existing_sheet_numbers"] as ISet<string>, ctxForExport["existing_sheet_names"] as ISet<string>);

                    string ext = isExcel ? "xlsx" : "csv";
                    string exportPath;
                    object explicitPath;
                    // An explicit export_path skips the save dialog, and an empty result from the
                    // dialog is treated as the user cancelling.
                    if (payload.TryGetValue("export_path", out explicitPath) && explicitPath != null)
                        exportPath = Convert.ToString(explicitPath, System.Globalization.CultureInfo.InvariantCulture);
                    else
                        exportPath = ReportExport.PickExportFile(ext, "room_book_autopilot_plan", isExcel ? "Room Book Plan Report (Excel)" : "Room Book Plan Report (CSV)", toolId: ToolId);

                    if (string.IsNullOrWhiteSpace(exportPath))
                        return SerializeStudioResponse(false, en ? "Export cancelled." : "Dışa aktarma iptal edildi.");

                    // The path is made absolute and its folder is created if missing, so an
                    // explicit path into a new folder still works.
                    string fullPath = Path.GetFullPath(exportPath);
                    string outDir = Path.GetDirectoryName(fullPath);
                    if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                        Directory.CreateDirectory(outDir);

                    var csvHeaders = new List<string> { "RoomId", "RoomNumber", "RoomName", "LevelName", "AreaM2", "SheetNumber", "SheetName", "EffectiveScale", "Status", "Detail" };
                    // Each plan is joined to its candidate by RoomId only to get the area. A
                    // missing candidate gives 0, and a found one is rounded to two places, so
                    // 12.3456 becomes 12.35.
                    var csvRows = plansForExport.Select<RoomSheetPlanDto, IDictionary<string, object>>(p =>
                        {
                            var c = candsForExport.FirstOrDefault(x => x.RoomId == p.RoomId);
                            return new Dictionary<string, object>
                            {
                                {"RoomId", Ids.Text(p.RoomId)},
                                {"RoomNumber", p.RoomNumber},
                                {"RoomName", p.RoomName},
                                {"LevelName", p.LevelName},
                                {"AreaM2", c != null ? Math.Round(c.AreaM2, 2) : 0d},
                                {"SheetNumber", p.SheetNumber},
                                {"SheetName", p.SheetName},
                                {"EffectiveScale", p.EffectiveScale},
                                {"Status", p.Status},
                                {"Detail", p.Detail}
                            };
                        }).ToList();

                    // AreaM2 and EffectiveScale are declared numeric so the exporter can write
                    // them as numbers rather than text.
                    var exportResult = ReportExport.ExportReport(
                        csvHeaders, csvRows, fullPath,
                        isExcel ? "Excel" : "CSV",
                        numericHeaders: new[] { "AreaM2", "EffectiveScale" },
                        title: "Room Book Plan");
                    string savedPath;
                    object savedObj;
                    // The exporter may report a different final path. When it reports none, the
                    // requested full path is remembered and shown.
                    if (exportResult.TryGetValue("path", out savedObj) && savedObj != null)
                        savedPath = Convert.ToString(savedObj, System.Globalization.CultureInfo.InvariantCulture) ?? fullPath;
                    else
                        savedPath = fullPath;
                    ReportExport.RememberExportPath(savedPath, ToolId);
                    return SerializeStudioResponse(true,
                        (isExcel
                            ? (en ? "Excel report saved: " : "Excel raporu kaydedildi: ")
                            : (en ? "CSV report saved: " : "CSV raporu kaydedildi: ")) + savedPath,
                        extra: new Dictionary<string, object> { { "export_path", savedPath } });
                }

                case "export_html_report":
                {
                    ctx.ReportProgress(1, 3, en ? "Collecting Room Book data..." : "Mahal föyü verileri toplanıyor...");
                    var candsForExport = RoomBookService.CollectCandidates(doc, null, () => ctx.IsCancelled);
                    var ctxForExport = RoomBookService.CollectUiContext(doc, lang);
                    var plansForExport = RoomBookRules.BuildPreviewPlansWithExistingSheets(candsForExport, _options, ctxForExport["existing_sheet_numbers"] as ISet<string>, ctxForExport["existing_sheet_names"] as ISet<string>);
                    ctx.ReportProgress(2, 3, en ? "Building printable HTML report..." : "Yazdırılabilir HTML rapor hazırlanıyor...");
                    // The printable report receives the document title and the language, and the
                    // saved path comes back from SaveAndOpenHtmlReport. Only the file name appears
                    // in the message.
                    string html = RoomBookReportHtml.BuildPrintableHtmlReport(candsForExport, plansForExport, _options, lang, doc.Title);
                    string reportPath = HtmlReportBuilder.SaveAndOpenHtmlReport(
                        html,
                        "room_book_autopilot_executive_report",
                        title: en ? "Room Book Executive Report" : "Room Book Yönetici Raporu",
                        doc: doc,
                        uidoc: ctx.UiDoc);

                    return SerializeStudioResponse(true,
                        (en ? "Printable HTML report saved: " : "Yazdırılabilir HTML rapor kaydedildi: ") + Path.GetFileName(reportPath),
                        extra: new Dictionary<string, object> { { "export_path", reportPath } });
                }

                case "export_html":
                {
                    // This variant writes the interactive studio page itself to disk. It passes
                    // null as the cancel callback, so its room scan has no cancel check, and its
                    // texts are fixed Turkish.
                    ctx.ReportProgress(1, 3, "Mahal föyü verileri toplanıyor...");
                    var candsForExport = RoomBookService.CollectCandidates(doc, null, null);
                    var ctxForExport = RoomBookService.CollectUiContext(doc, ThemeShell.GetUiLanguage("tr"));
                    ctx.ReportProgress(2, 3, "HTML raporu oluşturuluyor...");
                    var plansForExport = RoomBookRules.BuildPreviewPlansWithExistingSheets(candsForExport, _options, ctxForExport["existing_sheet_numbers"] as ISet<string>, ctxForExport["existing_sheet_names"] as ISet<string>);
                    var exportHtml = RoomBookStudioHtml.RenderStudioHtml(candsForExport, plansForExport, _options, ctxForExport);

                    string exportPath;
                    object explicitPath;
                    if (payload.TryGetValue("export_path", out explicitPath) && explicitPath != null)
                        exportPath = Convert.ToString(explicitPath, System.Globalization.CultureInfo.InvariantCulture);
                    else
                        exportPath = ReportExport.PickExportFile("html", "room_book_autopilot_report", "Room Book HTML Raporunu Kaydet", toolId: ToolId);

                    if (string.IsNullOrWhiteSpace(exportPath))
                        return SerializeStudioResponse(false, "HTML dışa aktarma iptal edildi.");

                    // The HTML is written through AtomicWrite to the path exactly as given,
                    // without GetFullPath or creating its folder.
                    UserConfig.AtomicWrite(exportPath, exportHtml);
                    ReportExport.RememberExportPath(exportPath, ToolId);
                    return SerializeStudioResponse(true, "HTML raporu kaydedildi: " + exportPath,
                        extra: new Dictionary<string, object> { { "export_path", exportPath } });
                }

                case "export_settings":
                {
                    // The default preset settings path points at a file, so only its directory is
                    // handed to the dialog as the starting folder.
                    string preferredDir = RoomBookRules.DefaultPresetSettingsPath();
                    string exportPath;
                    object explicitPath;
                    if (payload.TryGetValue("export_path", out explicitPath) && explicitPath != null)
                        exportPath = Convert.ToString(explicitPath, System.Globalization.CultureInfo.InvariantCulture);
                    else
                        exportPath = ReportExport.PickExportFile("json", "room_book_autopilot_preset", "Room Book Ayarlarını Kaydet", preferredDir: Path.GetDirectoryName(preferredDir), toolId: ToolId);

                    if (string.IsNullOrWhiteSpace(exportPath))
                        return SerializeStudioResponse(false, "Ayar dışa aktarma iptal edildi.");

                    // The exported preset is validated from the raw payload options, which are the
                    // same values _options was rebuilt from above.
                    var settings = RoomBookRules.ValidatedStudioSettings(payloadOpts);
                    // The JSON is written with an indent of 2 so the preset file stays readable by
                    // hand.
                    UserConfig.AtomicWrite(exportPath, Json.Dumps(settings, 2));
                    return SerializeStudioResponse(true, "Ayarlar kaydedildi: " + exportPath);
                }

                case "import_settings":
                {
                    string defaultPath = RoomBookRules.DefaultPresetSettingsPath();
                    string importPath;
                    object explicitPath;
                    if (payload.TryGetValue("import_path", out explicitPath) && explicitPath != null)
                        importPath = Convert.ToString(explicitPath, System.Globalization.CultureInfo.InvariantCulture);
                    else
                        importPath = File.Exists(defaultPath) ? defaultPath : null;

                    // Without an explicit import_path, the default preset is used if it exists. A
                    // missing file gives a failure reply instead of an exception.
                    if (string.IsNullOrWhiteSpace(importPath) || !File.Exists(importPath))
                        return SerializeStudioResponse(false, "Kayıtlı ayar dosyası bulunamadı.");

                    string json = File.ReadAllText(importPath);
                    var dict = Json.Parse(json) as Dictionary<string, object>;
                    // Valid JSON that is not an object, such as an array, throws here. Only
                    // cancellation is caught, so this error reaches the caller.
                    if (dict == null) throw new ArgumentException("Geçerli bir JSON ayar nesnesi bekleniyordu.");

                    // The imported options replace those rebuilt from the payload and are saved as
                    // the user config right away.
                    _options = RoomBookRules.OptionsFromDictionary(dict);
                    PersistUserSettingsSafe(_options);
                    return SerializeStudioResponse(true, "Ayarlar yüklendi: " + importPath);
                }

                case "reset_settings":
                    // Defaults replace the session options and the saved config together, so the
                    // next session also opens with defaults.
                    _options = new RoomBookOptions();
                    PersistUserSettingsSafe(_options);
                    return SerializeStudioResponse(true, "Varsayılan Room Book ayarları sıfırlandı.");

                default:
                    // Unknown action names throw instead of returning a JSON failure.
                    throw new ArgumentException("Bilinmeyen Room Book eylemi: " + action);
            }

        }

        // ---------- Helpers ----------

        private void CapturePreviewSnapshot(Document doc, IEnumerable<RoomBookCandidate> candidates)
        {
            // Execute uses this key and these fingerprints as fallbacks when the client sends
            // none, and every later response echoes the key.
            _lastDocKey = RoomBookService.GetDocumentKey(doc);
            _lastPreviewFingerprints = new Dictionary<long, string>();
            foreach (var c in candidates)
            {
                // Candidates with a non-positive RoomId are left out of the snapshot.
                if (c.RoomId > 0)
                {
                    // A blank candidate fingerprint is computed from the candidate, so every
                    // snapshot entry holds a value.
                    _lastPreviewFingerprints[c.RoomId] = string.IsNullOrWhiteSpace(c.Fingerprint) 
                        ? RoomBookRules.ComputeRoomFingerprint(c) 
                        : c.Fingerprint;
                }
            }
        }

        private static Dictionary<string, object> ExtractOptionsDictionary(IDictionary<string, object> payload)
        {
            // Nested "options" entries are copied first and top-level fields second, so a
            // top-level field wins: options.scale=50 with a top-level scale=100 yields 100. Keys
            // compare case-insensitively.
            var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            object rawOpts;
            if (payload.TryGetValue("options", out rawOpts))
            {
                var optMap = rawOpts as IDictionary<string, object>;
                if (optMap != null)
                {
                    foreach (var kvp in optMap) dict[kvp.Key] = kvp.Value;
                }
            }
            // Merge top-level payload fields
            foreach (var kvp in payload)
            {
                // The "options" key itself is skipped in any casing, so the nested map is never
                // stored as a value.
                if (!string.Equals(kvp.Key, "options", StringComparison.OrdinalIgnoreCase))
                {
                    dict[kvp.Key] = kvp.Value;
                }
            }
            return dict;
        }

        /// <summary>
        /// Source order is payload "selected_ids", then payload "selectedIds", then the merged
        /// dictionary. Because that merge ignores case, the last step also finds "selected_ids"
        /// nested in options or top-level keys in other casings. A null value moves on to the next
        /// source.
        /// </summary>
        private static List<long> ExtractSelectedIdsStrict(IDictionary<string, object> payload, IDictionary<string, object> mergedOpts)
        {
            var list = new List<long>();
            object rawIds = null;

            object idsObj;
            if (payload.TryGetValue("selected_ids", out idsObj) && idsObj != null)
            {
                rawIds = idsObj;
            }
            else
            {
                object camel;
                if (payload.TryGetValue("selectedIds", out camel) && camel != null)
                {
                    rawIds = camel;
                }
                else
                {
                    object optIds;
                    if (mergedOpts.TryGetValue("selected_ids", out optIds) && optIds != null)
                    {
                        rawIds = optIds;
                    }
                }
            }

            // A string is split on commas, semicolons and line breaks: "12; 15,12\n__NONE__" gives
            // "12", "15", "12" after trimming, with the marker dropped, and distinct ids 12 and
            // 15.
            string idStr = rawIds as string;
            if (idStr != null)
            {
                string trimmed = idStr.Trim();
                if (string.IsNullOrEmpty(trimmed) || string.Equals(trimmed, "__NONE__", StringComparison.OrdinalIgnoreCase))
                {
                    return list;
                }
                var parts = trimmed.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var p in parts)
                {
                    string t = p.Trim();
                    if (!string.IsNullOrEmpty(t) && !string.Equals(t, "__NONE__", StringComparison.OrdinalIgnoreCase))
                    {
                        list.Add(Ids.Value(t));
                    }
                }
                return list.Distinct().ToList();
            }
            else if (rawIds is IEnumerable enumerable)
            {
                foreach (var id in enumerable)
                {
                    if (id != null)
                    {
                        var strId = id as string;
                        if (strId == null || (!string.IsNullOrWhiteSpace(strId) && !string.Equals(strId.Trim(), "__NONE__", StringComparison.OrdinalIgnoreCase)))
                        {
                            list.Add(Ids.Value(id));
                        }
                    }
                }
            }

            // Distinct keeps the first occurrence of each id in its original order.
            return list.Distinct().ToList();
        }

        private static Dictionary<long, string> ExtractFingerprints(IDictionary<string, object> payload)
        {
            object fObj;
            // A map {"7": "abc ", "0": "x"} gives {7: "abc"}, since keys that are zero or fail to
            // parse and blank values are dropped. A map with no surviving entry gives null, not an
            // empty dictionary.
            if (!payload.TryGetValue("preview_fingerprints", out fObj)) return null;

            // The non-generic IDictionary cast accepts maps with any key and value types, and the
            // keys go through Ids.SafeValue with 0 as the fallback.
            var fMap = fObj as System.Collections.IDictionary;
            if (fMap == null) return null;

            var dict = new Dictionary<long, string>();
            foreach (System.Collections.DictionaryEntry entry in fMap)
            {
                long key = Ids.SafeValue(entry.Key, 0L);
                string val = Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                if (key > 0 && !string.IsNullOrWhiteSpace(val))
                {
                    dict[key] = val.Trim();
                }
            }
            return dict.Count > 0 ? dict : null;
        }

        /// <summary>
        /// Any failure while saving settings is swallowed, so a config write never fails the action
        /// that triggered it.
        /// </summary>
        private static void PersistUserSettingsSafe(RoomBookOptions opts)
        {
            try
            {
                UserConfig.SaveUserConfig("room_book_autopilot", RoomBookRules.OptionsToDictionary(opts));
            }
            catch { }
        }

        private string SerializeStudioResponse(bool ok, string message, IReadOnlyList<RoomSheetPlanDto> plans = null, IReadOnlyList<RoomBookCandidate> candidates = null, IDictionary<string, object> extra = null)
        {
            // handled, cmd, ok, message and doc_key appear in every reply. plans, fingerprints and
            // extra fields are added only when supplied.
            var resp = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "handled", true },
                { "cmd", "tool_action" },
                { "ok", ok },
                { "message", message },
                { "doc_key", _lastDocKey }
            };

            if (plans != null)
            {
                // Each plan is flattened to snake_case keys with the room id as text, and its slot
                // layout is nested as a list.
                resp["plans"] = plans.Select(p => new Dictionary<string, object>
                {
                    { "room_id", Ids.Text(p.RoomId) },
                    { "room_number", p.RoomNumber },
                    { "room_name", p.RoomName },
                    { "sheet_number", p.SheetNumber },
                    { "sheet_name", p.SheetName },
                    { "effective_scale", p.EffectiveScale },
                    { "sheet_width_mm", p.SheetWidthMm },
                    { "sheet_height_mm", p.SheetHeightMm },
                    { "usable_width_mm", p.UsableWidthMm },
                    { "usable_height_mm", p.UsableHeightMm },
                    { "has_scale_overflow", p.HasScaleOverflow },
                    { "has_overlap", p.HasOverlap },
                    { "status", p.Status },
                    { "detail", p.Detail },
                    { "slots", p.Slots.Select(s => new Dictionary<string, object>
                        {
                            { "slot_key", s.SlotKey },
                            { "view_title", s.ViewTitle },
                            { "center_x_mm", s.CenterXMm },
                            { "center_y_mm", s.CenterYMm },
                            { "box_width_mm", s.BoxWidthMm },
                            { "box_height_mm", s.BoxHeightMm }
                        }).ToList()
                    }
                }).ToList();
            }

            if (candidates != null)
            {
                // Fingerprints are keyed by room id text and hold the candidate's own Fingerprint
                // value, without the computed fallback that CapturePreviewSnapshot applies.
                var fingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var c in candidates)
                {
                    if (c.RoomId > 0)
                    {
                        fingerprints[Ids.Text(c.RoomId)] = c.Fingerprint;
                    }
                }
                resp["fingerprints"] = fingerprints;
            }

            if (extra != null)
            {
                // Extra entries are copied last, so they overwrite any base key of the same name,
                // including "ok" or "doc_key".
                foreach (var kvp in extra) resp[kvp.Key] = kvp.Value;
            }

            return Json.Serialize(resp);
        }
    }
}
