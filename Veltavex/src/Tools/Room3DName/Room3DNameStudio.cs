/*
 * Drives a Revit studio page that previews, dry-runs, syncs, exports and deletes 3D room label
 * family instances. Room3DNameService does the model work and Room3DNameMath builds the markup.
 * RenderInitialHtml builds the first page from saved user config, while ExecuteStudioAction
 * dispatches each sub-action sent by the web page and reads its settings from the payload instead.
 * Most actions rebuild the page and return it as "reload_html" inside a JSON reply, after
 * InjectCommandDeck splices the settings deck, its CSS and a client script into the rendered
 * table. Two instance fields carry state between calls: the merged page UI state and the last
 * dry-run summary, which the run action clears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using static Veltavex.Shared.Core.UserConfig;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using WpfApplication = System.Windows.Application;
using Units = Veltavex.Shared.Revit.Units;

namespace Veltavex.Tools.Room3DName
{
    /// <summary>
    /// 3D Room Name Studio shell handler.
    /// </summary>
    public sealed class Room3DNameStudio : IStudioToolHandler
    {
        public string ToolId => "solve.room_3d_name";
        /// <summary>
        /// Section shared by RenderInitialHtml, which reads settings from it, and SaveConfig, which
        /// writes them back; renaming it would leave previously saved settings unread.
        /// </summary>
        private const string ConfigSectionName = "room_3d_name";

        /// <summary>
        /// Maps the shell's UI language onto the two languages this handler supports: only a
        /// case-insensitive "en" selects English, and any other value, including the "tr" default
        /// argument, yields "tr".
        /// </summary>
        private static string CurrentLang()
        {
            return string.Equals(ThemeShell.GetUiLanguage("tr"), "en", StringComparison.OrdinalIgnoreCase) ? "en" : "tr";
        }

        /// <summary>
        /// Page UI state sent back by the client in "ui_state", merged across calls and passed to
        /// every render so state the page reported comes back on the next render; actions also
        /// write "active_tab" here directly. Keys are added or overwritten but never removed.
        /// </summary>
        private Dictionary<string, object> _uiState = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Summary of the latest dry-run, passed to later renders and to the HTML report until a
        /// run action sets it back to null; it is null before any dry-run.
        /// </summary>
        private RoomLabelDryRunSummary? _lastDryRun;

        /// <summary>
        /// Copies each entry of a "ui_state" dictionary in the payload into _uiState, overwriting
        /// equal keys. A null payload, an absent key or a value that is not a string-keyed
        /// dictionary leaves the state untouched, so a partial update keeps keys the page did not
        /// resend.
        /// </summary>
        private void CaptureUiState(IDictionary<string, object?>? payload)
        {
            if (payload != null && payload.TryGetValue("ui_state", out object? uiStateObj))
            {
                if (uiStateObj is IDictionary<string, object> uiDict)
                {
                    foreach (var kvp in uiDict)
                    {
                        _uiState[kvp.Key] = kvp.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the first page from saved config rather than from a payload, reporting progress
        /// at 15, then 55 to 80, then 82 percent. Without a document it renders an empty table
        /// under the deck; otherwise it scans levels, builds preview records for the saved scope
        /// and lists compatible label symbols.
        /// </summary>
        public string RenderInitialHtml(ToolLaunchContext ctx)
        {
            string lang = CurrentLang();
            bool en = lang == "en";
            ConfigManager cfg = UserConfig.GetSection(ConfigSectionName);

            string scopeMode = NormalizeScopeMode(cfg.GetString("scope_mode", "all_rooms"));
            // Config holds the offset as a plain millimetre number written by SaveConfig;
            // unreadable text falls back to 0 instead of failing the render.
            double zOffset = SafeParseDouble(cfg.GetString("z_offset_mm", "0"), 0);
            string placementMode = cfg.GetString("placement_mode", "interior_point");
            // The default-on flags (name, number, area, update) stay on unless the stored text is
            // exactly "0", while the default-off flags for volume, department and orphan deletion
            // turn on only for exactly "1". A stored "true" therefore keeps include_name on but
            // leaves include_volume off.
            bool includeName = cfg.GetString("include_name", "1") != "0";
            bool includeNumber = cfg.GetString("include_number", "1") != "0";
            bool includeArea = cfg.GetString("include_area", "1") != "0";
            bool includeVolume = cfg.GetString("include_volume", "0") == "1";
            bool includeDepartment = cfg.GetString("include_department", "0") == "1";
            bool updateExisting = cfg.GetString("update_existing", "1") != "0";
            bool deleteOrphans = cfg.GetString("delete_orphans", "0") == "1";
            string textCase = cfg.GetString("text_case", "preserve");
            // Kept as raw text so choices such as "auto" reach the deck unchanged; only actions
            // parse it to millimetres.
            string textSizeRaw = cfg.GetString("text_size_mm", string.Empty);
            double rotationDeg = SafeParseDouble(cfg.GetString("rotation_deg", "0"), 0);
            string symbolId = cfg.GetString("family_symbol_id", "auto");

            // A null context or document still yields the deck over an empty table, with no level
            // names and a null symbol list, so the page opens without an active model.
            Document? doc = ctx?.Doc;
            if (doc == null)
            {
                return InjectCommandDeck(
                    Room3DNameMath.RenderRoomLabelsHtmlString(Array.Empty<RoomLabelRecord>(), lang, _lastDryRun, _uiState),
                    scopeMode,
                    zOffset,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    null,
                    symbolId,
                    placementMode,
                    includeName,
                    includeNumber,
                    includeArea,
                    includeVolume,
                    includeDepartment,
                    updateExisting,
                    deleteOrphans,
                    textCase,
                    textSizeRaw,
                    rotationDeg,
                    lang);
            }

            // The initial render checks only the context's flag, whereas actions also watch the
            // hosting studio window.
            Func<bool> isCancelled = () => ctx != null && ctx.IsCancelled;
            ctx?.ReportProgress(15, 100, en ? "Scanning levels and room scope..." : "Kat seviyeleri ve oda kapsamı taranıyor...");

            List<Autodesk.Revit.DB.Level> levels = Room3DNameService.CollectLevels(doc);
            // Names pass through TurkishText.ToUnicode before display; actions compare submitted
            // level names against this same converted form.
            List<string> levelNames = levels.Select(lv => TurkishText.ToUnicode(lv.Name, true)).ToList();
            // The Revit selection at launch supplies the rooms for the selected_rooms scope; a
            // null anywhere in the chain gives an empty list.
            List<ElementId> initialSelectionIds = ctx?.UiDoc?.Selection?.GetElementIds()?.ToList() ?? new List<ElementId>();

            // Saved level ids are comma-joined text written by SaveConfig, and empty entries are
            // dropped. An empty string therefore gives an empty set and, in by_level mode, no
            // target levels.
            HashSet<string> savedLevelIds = new HashSet<string>(
                cfg.GetString("level_ids", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.Ordinal);

            // Outside by_level every level is a target; in by_level only levels whose id text was
            // saved. This match is by id, whereas actions match submitted level names.
            List<Autodesk.Revit.DB.Level> targetLevels = levels
                .Where(l => scopeMode != "by_level" || savedLevelIds.Contains(Ids.Text(l.Id)))
                .ToList();

            ctx?.ReportProgress(55, 100, en ? "Preparing 3D room label preview..." : "3B oda etiket önizlemesi hazırlanıyor...");

            List<RoomLabelRecord> records = Room3DNameService.BuildPreviewRecords(
                doc,
                scopeMode,
                initialSelectionIds,
                targetLevels.Select(l => l.Id),
                zOffset,
                placementMode,
                isCancelled,
                (cur, tot, msg) => {
                    // Maps the service's own progress into the 55 to 80 band, with Math.Max
                    // guarding a zero total. For example, 3 of 12 rooms gives 55 + (int)6.25 = 61.
                    ctx?.ReportProgress(55 + (int)(25.0 * cur / Math.Max(1, tot)), 100, msg);
                });

            ctx?.ReportProgress(82, 100, en ? "Loading compatible 3D label family symbols..." : "Uyumlu 3B etiket family sembolleri yükleniyor...");
            // Keeps just the first two tuple items, the symbol id and its label, in the named form
            // the deck expects.
            List<(string Id, string Label)> symbols = Room3DNameService
                .CollectCompatibleLabelSymbols(doc)
                .Select(x => (x.Item1, x.Item2))
                .ToList();

            // With a document the deck receives all level names, the targeted names as its
            // selection, and the symbol list.
            return InjectCommandDeck(
                Room3DNameMath.RenderRoomLabelsHtmlString(records, lang, _lastDryRun, _uiState),
                scopeMode,
                zOffset,
                levelNames,
                targetLevels.Select(l => TurkishText.ToUnicode(l.Name, true)),
                symbols,
                symbolId,
                placementMode,
                includeName,
                includeNumber,
                includeArea,
                includeVolume,
                includeDepartment,
                updateExisting,
                deleteOrphans,
                textCase,
                textSizeRaw,
                rotationDeg,
                lang);
        }

        /// <summary>
        /// Entry point for every page action. UI state is merged before dispatch, so it is kept
        /// even when the action then fails. Only OperationCanceledException is turned into a JSON
        /// reply here, marked handled and cancelled. Any other exception, including the argument
        /// and state errors thrown by the core, propagates to the caller.
        /// </summary>
        public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object?>? payload)
        {
            string lang = CurrentLang();
            bool en = lang == "en";

            CaptureUiState(payload);

            try
            {
                return ExecuteStudioActionCore(ctx, subAction, payload, lang, en);
            }
            catch (OperationCanceledException)
            {
                // The same text goes into both "message" and "status_message_tr", in whichever
                // language is active.
                string msg = en ? "Operation cancelled by user. No changes were committed." : "İşlem kullanıcı tarafından iptal edildi. Model değiştirilmedi.";
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["ok"] = false,
                    ["cancelled"] = true,
                    ["message"] = msg,
                    ["status_message_tr"] = msg,
                });
            }
        }

        /// <summary>
        /// Opens the modal classic window with the document, the current selection and the host
        /// window handle. ShowDialog blocks until the window closes, so the caller continues only
        /// afterwards.
        /// </summary>
        private static void ShowClassicWindow(ToolLaunchContext ctx) =>
            new Room3DNameWindow(ctx.Doc, ctx.UiDoc, ctx.UiDoc?.Selection?.GetElementIds(), null, ctx.MainWindowHandle).ShowDialog();

        /// <summary>
        /// The cancel check of the studio window hosting this handler. Where WPF cannot load there
        /// is no WPF application (as when Application.Current is null), and only the context cancels.
        /// </summary>
        private Func<bool> HostCancellation(ToolLaunchContext ctx)
        {
            // Keeping the WPF lookup in a separate method lets a missing WPF assembly surface as
            // FileNotFoundException at this call, where it can be caught.
            try { return WindowCancellation(ctx); }
            catch (FileNotFoundException) { return () => ctx.IsCancelled; }
        }

        private Func<bool> WindowCancellation(ToolLaunchContext ctx)
        {
            // The studio window is looked up once, when the check is created: it is the first open
            // StudioWebViewWindow whose Handler is this very instance, or null if none.
            StudioWebViewWindow? studio = WpfApplication.Current?.Windows
                .OfType<StudioWebViewWindow>()
                .FirstOrDefault(window => ReferenceEquals(window.Handler, this));
            return () =>
            {
                // Invoking an empty delegate at Background priority lets queued higher-priority
                // dispatcher work, such as a click on a cancel control, run before the flags are
                // read. Without it, a long loop on the UI thread would not see the window's
                // cancellation.
                WpfApplication.Current?.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                // Cancellation holds when either the context or the located window reports it;
                // with no window, only the context counts.
                return ctx.IsCancelled || (studio?.IsOperationCancelled ?? false);
            };
        }

        /// <summary>
        /// Parses every setting from the payload up front and rejects an invalid scope, z-offset or
        /// text size before any action runs. It then tries each action name in turn, and only "run"
        /// reaches the sync at the end. Every reply is JSON, and most rebuild the page as
        /// "reload_html".
        /// </summary>
        private string ExecuteStudioActionCore(ToolLaunchContext ctx, string subAction, IDictionary<string, object?>? payload, string lang, bool en)
        {
            // Names are trimmed and lower-cased, so " DryRun " becomes "dryrun"; a null subAction
            // becomes an empty string and ends in the unsupported-action reply.
            string action = (subAction ?? string.Empty).Trim().ToLowerInvariant();

            // Handled before the document check so it needs no active model; without a document
            // nothing opens, yet the reply still reports ok.
            if (action == "classic" || action == "open_classic")
            {
                if (ctx?.Doc != null) ShowClassicWindow(ctx);
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["sub_action"] = action,
                    ["message"] = en ? "Classic 3D Room Name window completed." : "Klasik 3D Room Name penceresi tamamlandı."
                });
            }

            // Every later action needs a document, so a missing one becomes an error reply rather
            // than an exception.
            if (ctx?.Doc == null)
            {
                return Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["error"] = en ? "Active Revit document not found." : "Aktif Revit dokümanı bulunamadı." });
            }
            ctx.ValidateActiveDocument();

            Document doc = ctx.Doc;
            UIDocument? uiDoc = ctx.UiDoc;

            // Actions also poll the hosting studio window, so its cancel control can stop the long
            // loops below.
            Func<bool> isCancelled = HostCancellation(ctx);

            // A key present with an empty value yields "" rather than the default. That normalizes
            // to "" and fails this check with an ArgumentException, which escapes
            // ExecuteStudioAction.
            string scopeMode = NormalizeScopeMode(GetPayloadString(payload, "scope", "all_rooms"));
            if (scopeMode != "all_rooms" && scopeMode != "selected_rooms" && scopeMode != "by_level")
            {
                throw new ArgumentException(en ? "Invalid room scope." : "Geçersiz oda kapsamı.");
            }

            // 1. Process submitted levels select
            List<Autodesk.Revit.DB.Level> allLevels = Room3DNameService.CollectLevels(doc);
            List<string> levelNames = allLevels.Select(lv => TurkishText.ToUnicode(lv.Name, true)).ToList();
            List<string> submitted = ExtractMultiValues(payload, "levels");
            // Levels are matched by their converted display names with ordinal comparison, so a
            // name that differs only in case does not select a level.
            HashSet<string> selectedLevelNames = new HashSet<string>(submitted, StringComparer.Ordinal);

            // All levels become targets outside by_level. In by_level only the named ones are
            // targets, possibly none, a case the by_level actions reject.
            List<ElementId> targetLevelIds = allLevels
                .Where(l => scopeMode != "by_level" || selectedLevelNames.Contains(TurkishText.ToUnicode(l.Name, true)))
                .Select(l => l.Id)
                .ToList();

            // Only "centroid", in any letter case, selects centroid placement; any other text,
            // such as "center", falls back to interior_point.
            string placementMode = string.Equals(GetPayloadString(payload, "placement_mode", "interior_point"), "centroid", StringComparison.OrdinalIgnoreCase)
                ? "centroid"
                : "interior_point";
            // These defaults apply only when a key is absent or null; a present value is
            // interpreted by GetPayloadBool.
            bool includeName = GetPayloadBool(payload, "include_name", true);
            bool includeNumber = GetPayloadBool(payload, "include_number", true);
            bool includeArea = GetPayloadBool(payload, "include_area", true);
            bool includeVolume = GetPayloadBool(payload, "include_volume", false);
            bool includeDepartment = GetPayloadBool(payload, "include_department", false);
            bool updateExisting = GetPayloadBool(payload, "update_existing", true);
            bool deleteOrphans = GetPayloadBool(payload, "delete_orphans", false);
            string textCase = GetPayloadString(payload, "text_case", "preserve");
            string textSizeRaw = GetPayloadString(payload, "text_size_mm", string.Empty);
            string rotationRaw = GetPayloadString(payload, "rotation_deg", "0");
            string symbolId = GetPayloadString(payload, "family_symbol_id", "auto");
            string zOffsetRaw = GetPayloadString(payload, "z_offset_mm", "0");

            double zOffset;
            try
            {
                // A blank offset is treated as "0". A parse failure returns an error reply before
                // dispatch, so even open_view or an export fails on a bad offset.
                zOffset = Units.ParseLengthToMm(string.IsNullOrWhiteSpace(zOffsetRaw) ? "0" : zOffsetRaw, null, true, true);
            }
            catch (Exception ex)
            {
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = false,
                    ["error"] = (en ? "Invalid Z-offset: " : "Geçersiz Z-ofset: ") + ex.Message
                });
            }

            // Blank, "auto" or "family_type" leave the size at 0.0, which is what the dry-run and
            // the sync then receive. A parsed negative size is raised to 0, so "-5" also gives
            // 0.0.
            double textSize = 0.0;
            if (!string.IsNullOrWhiteSpace(textSizeRaw) && !string.Equals(textSizeRaw, "auto", StringComparison.OrdinalIgnoreCase) && !string.Equals(textSizeRaw, "family_type", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    textSize = Units.ParseLengthToMm(textSizeRaw, null, true, true);
                    if (textSize < 0) textSize = 0.0;
                }
                catch (Exception ex)
                {
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = false,
                        ["error"] = (en ? "Invalid text size: " : "Geçersiz metin boyutu: ") + ex.Message
                    });
                }
            }

            // Unreadable rotation text becomes 0 rather than an error.
            double rot = SafeParseDouble(rotationRaw, 0.0);
            ElementId? forcedSymbolId = null;
            // A symbol is forced only when its id text yields a positive value. "auto", blank, or
            // text that Ids.SafeValue maps to zero or below leaves forcedSymbolId null.
            if (!string.IsNullOrWhiteSpace(symbolId) && !string.Equals(symbolId, "auto", StringComparison.OrdinalIgnoreCase))
            {
                long symIdVal = Ids.SafeValue(symbolId, 0L);
                if (symIdVal > 0) forcedSymbolId = Ids.Create(symIdVal);
            }

            // The current Revit selection, used for the selected_rooms scope; the rows checked in
            // the page arrive separately from the payload below.
            List<ElementId> selectionIds = uiDoc?.Selection?.GetElementIds()?.ToList() ?? new List<ElementId>();

            (bool sendSelection, List<ElementId> rowSelectionIds) = ExtractRowElementIds(payload);


            // Activates a 3D view through the service. A false result is reported with ok false
            // and the message that no non-template 3D view was found.
            if (action == "open_view")
            {
                bool opened = Room3DNameService.Open3DView(uiDoc, doc);
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = opened,
                    ["sub_action"] = action,
                    ["message"] = opened ? (en ? "Activated 3D view." : "3B görünüm etkinleştirildi.") : (en ? "No non-template 3D view found in the model." : "Modelde şablon olmayan bir 3B görünüm bulunamadı.")
                });
            }

            if (action == "dryrun" || action == "dry_run")
            {
                // In by_level mode an empty level set is rejected, as it is in preview, delete,
                // check_scope and run, since it would select no rooms.
                if (scopeMode == "by_level" && targetLevelIds.Count == 0)
                {
                    return Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["error"] = en ? "Select at least one target level." : "En az bir hedef kat seçin." });
                }

                ctx.ReportProgress(20, 100, en ? "Running Dry-Run preflight..." : "Dry-Run ön izleme hesaplanıyor...");
                // Stores the plan in _lastDryRun so the page and a later HTML report can show it.
                // Service progress is mapped into the 20 to 65 band; for example, 5 of 10 gives 20
                // + (int)22.5 = 42.
                _lastDryRun = Room3DNameService.BuildDryRunPlan(
                    doc,
                    zOffset,
                    scopeMode,
                    selectionIds,
                    targetLevelIds,
                    includeNumber,
                    includeArea,
                    updateExisting,
                    deleteOrphans,
                    includeName,
                    includeVolume,
                    includeDepartment,
                    placementMode,
                    textCase,
                    textSize,
                    rot,
                    forcedSymbolId,
                    isCancelled,
                    (cur, tot, msg) => ctx.ReportProgress(20 + (int)(45.0 * cur / Math.Max(1, tot)), 100, msg));
                // Makes the re-rendered page open on the dry-run tab.
                _uiState["active_tab"] = "dryrun";

                // Preview rows are rebuilt without a progress callback. The page is rendered with
                // the new dry-run summary and with the submitted level names as the level
                // selection.
                List<RoomLabelRecord> records = Room3DNameService.BuildPreviewRecords(doc, scopeMode, selectionIds, targetLevelIds, zOffset, placementMode, isCancelled);
                List<(string, string)> symbols = Room3DNameService.CollectCompatibleLabelSymbols(doc).Select(x => (x.Item1, x.Item2)).ToList();
                string reloadedHtml = InjectCommandDeck(
                    Room3DNameMath.RenderRoomLabelsHtmlString(records, lang, _lastDryRun, _uiState),
                    scopeMode, zOffset, levelNames, selectedLevelNames, symbols, symbolId, placementMode,
                    includeName, includeNumber, includeArea, includeVolume, includeDepartment, updateExisting, deleteOrphans,
                    textCase, textSizeRaw, rot, lang);

                string msgText = en
                    ? $"Dry-Run: {_lastDryRun.WillCreate} create, {_lastDryRun.WillUpdate} update, {_lastDryRun.WillLeaveUnchanged} unchanged, {_lastDryRun.WillDeleteOrphans} orphan delete."
                    : $"Dry-Run: {_lastDryRun.WillCreate} yeni, {_lastDryRun.WillUpdate} güncelleme, {_lastDryRun.WillLeaveUnchanged} değişmeyen, {_lastDryRun.WillDeleteOrphans} yetim silme.";

                // Besides the message, the four counts are returned as separate fields for the
                // page.
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["sub_action"] = action,
                    ["message"] = msgText,
                    ["reload_html"] = reloadedHtml,
                    ["will_create"] = _lastDryRun.WillCreate,
                    ["will_update"] = _lastDryRun.WillUpdate,
                    ["will_unchanged"] = _lastDryRun.WillLeaveUnchanged,
                    ["will_delete_orphans"] = _lastDryRun.WillDeleteOrphans
                });
            }

            // Renders the preview records and the last dry-run summary, which may be null, into a
            // printable page titled with the document title. The file name of the returned path
            // goes into the message.
            if (action == "export_html_report")
            {
                ctx.ReportProgress(30, 100, en ? "Building printable HTML report..." : "Yazdırılabilir HTML rapor hazırlanıyor...");

                List<RoomLabelRecord> records = Room3DNameService.BuildPreviewRecords(doc, scopeMode, selectionIds, targetLevelIds, zOffset, placementMode, isCancelled);
                string html = Room3DNameReportHtml.BuildPrintableHtmlReport(records, _lastDryRun, lang, doc.Title);
                string reportPath = HtmlReportBuilder.SaveAndOpenHtmlReport(
                    html,
                    "3D_Room_Name_Report",
                    null,
                    true,
                    en ? "3D Room Name Executive Report" : "3D Room Name Yönetici Raporu",
                    null,
                    doc,
                    uiDoc);

                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["sub_action"] = action,
                    ["export_path"] = reportPath,
                    ["message"] = (en ? "Printable HTML report saved: " : "Yazdırılabilir HTML rapor kaydedildi: ") + Path.GetFileName(reportPath)
                });
            }

            if (action == "load_family")
            {
                ctx.ReportProgress(25, 100, en ? "Loading 3D Room Label family..." : "3B Oda Etiketi family dosyası yükleniyor...");
                // Loads the bundled family from the service's default asset path. The returned
                // symbol id is saved to config and preselected in the deck, so it becomes the
                // default choice next time; famAlreadyLoaded only changes the message.
                var (loadedSymbolId, famName, famAlreadyLoaded) = Room3DNameService.LoadBundledFamily(doc, Room3DNameService.ResolveDefaultFamilyAssetPath());

                // Save to config
                SaveConfig(scopeMode, zOffset, targetLevelIds, placementMode, includeName, includeNumber, includeArea, includeVolume, includeDepartment, updateExisting, deleteOrphans, textCase, textSizeRaw, rot, loadedSymbolId);

                ctx.ReportProgress(70, 100, en ? "Updating room label preview..." : "Oda etiket önizlemesi güncelleniyor...");
                List<RoomLabelRecord> records = Room3DNameService.BuildPreviewRecords(doc, scopeMode, selectionIds, targetLevelIds, zOffset, placementMode, isCancelled);
                List<(string, string)> symbols = Room3DNameService.CollectCompatibleLabelSymbols(doc).Select(x => (x.Item1, x.Item2)).ToList();
                string reloadedHtml = InjectCommandDeck(
                    Room3DNameMath.RenderRoomLabelsHtmlString(records, lang, _lastDryRun, _uiState),
                    scopeMode, zOffset, levelNames, selectedLevelNames, symbols, loadedSymbolId, placementMode,
                    includeName, includeNumber, includeArea, includeVolume, includeDepartment, updateExisting, deleteOrphans,
                    textCase, textSizeRaw, rot, lang);

                string statusMsg = famAlreadyLoaded
                    ? (en ? $"3B-Oda Etiketi.rfa is already loaded ({famName})." : $"3B-Oda Etiketi.rfa zaten dokümanda yüklü ({famName}).")
                    : (en ? $"3B-Oda Etiketi.rfa loaded successfully ({famName})." : $"3B-Oda Etiketi.rfa başarıyla yüklendi ({famName}).");

                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["sub_action"] = action,
                    ["message"] = statusMsg,
                    ["reload_html"] = reloadedHtml
                });
            }

            // "preview" and "refresh" run the same code.
            if (action == "preview" || action == "refresh")
            {
                if (scopeMode == "by_level" && targetLevelIds.Count == 0)
                {
                    return Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["error"] = en ? "Select at least one target level." : "En az bir hedef kat seçin." });
                }

                ctx.ReportProgress(25, 100, en ? "Computing room 3D label scope..." : "Oda 3B etiket kapsamı hesaplanıyor...");
                // Settings are saved before the records are built, so they persist even if
                // building the preview is cancelled.
                SaveConfig(scopeMode, zOffset, targetLevelIds, placementMode, includeName, includeNumber, includeArea, includeVolume, includeDepartment, updateExisting, deleteOrphans, textCase, textSizeRaw, rot, symbolId);
                List<RoomLabelRecord> records = Room3DNameService.BuildPreviewRecords(doc, scopeMode, selectionIds, targetLevelIds, zOffset, placementMode, isCancelled);
                ctx.ReportProgress(80, 100, en ? "Building 3D label preview table..." : "3B etiket önizleme tablosu oluşturuluyor...");

                List<(string Id, string Label)> symbols = Room3DNameService
                    .CollectCompatibleLabelSymbols(doc)
                    .Select(x => (x.Item1, x.Item2))
                    .ToList();

                string reloadedHtml = InjectCommandDeck(
                    Room3DNameMath.RenderRoomLabelsHtmlString(records, lang, _lastDryRun, _uiState),
                    scopeMode, zOffset, levelNames, selectedLevelNames, symbols, symbolId, placementMode,
                    includeName, includeNumber, includeArea, includeVolume, includeDepartment, updateExisting, deleteOrphans,
                    textCase, textSizeRaw, rot, lang);

                // The count is of preview records; the invariant culture keeps the number free of
                // locale formatting.
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["sub_action"] = action,
                    ["message"] = en ? string.Format(CultureInfo.InvariantCulture, "Preview refreshed: {0} ready rooms listed.", records.Count) : string.Format(CultureInfo.InvariantCulture, "Önizleme yenilendi: {0} hazır oda listelendi.", records.Count),
                    ["reload_html"] = reloadedHtml
                });
            }

            // Selects existing label instances that belong to rooms. With rows sent, only labels
            // owned by one of those rooms are kept. Without rows, every owned label in the model
            // is selected, whatever the scope.
            if (action == "select_labels")
            {
                var schema = Room3DNameService.GetRoomLabelSchema(false);
                HashSet<string>? keep = null;
                if (sendSelection)
                {
                    // Row keys were present but gave no valid id, so the action refuses instead of
                    // selecting every label.
                    if (rowSelectionIds.Count == 0)
                        return Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["error"] = en ? "Row selection is empty: check at least one room or clear selection to use scope mode." : "Satır seçimi boş: Etiket seçmek için tablodan en az bir oda işaretleyin veya seçimi temizleyip kapsam modunu kullanın." });
                    // Row ids become room UniqueIds because labels are matched on their stored
                    // owner UniqueId; ids not found in the document are dropped.
                    keep = new HashSet<string>(rowSelectionIds.Select(id => doc.GetElement(id)?.UniqueId ?? string.Empty).Where(u => u.Length > 0), StringComparer.Ordinal);
                }

                // Scans generic-model family instances; the using block disposes the collector
                // once the loop ends.
                using (var col = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_GenericModel))
                {
                    var ids = new List<ElementId>();
                    foreach (Element el in col)
                    {
                        // Cancellation is checked for each element so a scan of a large model can
                        // be stopped midway.
                        if (isCancelled())
                        {
                            throw new RoomLabelCancelledError("Operation cancelled by user.");
                        }

                        // Elements with no owner stored through the label schema are not treated
                        // as labels and are skipped.
                        string owner = Room3DNameService.ReadOwnerUniqueId(el, schema);
                        if (string.IsNullOrEmpty(owner)) continue;
                        if (keep != null && !keep.Contains(owner)) continue;
                        ids.Add(el.Id);
                    }

                    // With no matches, the current Revit selection is left as it was.
                    if (ids.Count > 0) uiDoc?.Selection.SetElementIds(ids);
                    return Json.Dumps(new Dictionary<string, object?> { ["ok"] = true, ["message"] = Room3DNameMath.FormatSelectLabelsStatus(ids.Count) });
                }
            }

            if (action == "delete_labels")
            {
                // Row-based deletion with no valid row id is refused rather than falling back to
                // scope-based deletion.
                if (sendSelection && rowSelectionIds.Count == 0)
                {
                    return Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["error"] = en ? "No rows selected for deletion." : "Silinecek satır seçili değil. Lütfen en az bir oda işaretleyin." });
                }
                if (!sendSelection && scopeMode == "by_level" && targetLevelIds.Count == 0)
                {
                    return Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["error"] = en ? "Select at least one target level." : "En az bir hedef kat seçin." });
                }

                ctx.ReportProgress(35, 100, en ? "Deleting owned 3D room labels..." : "Sahipli 3B oda etiketleri siliniyor...");
                // Rows, when sent, choose the rooms whose labels are deleted. Otherwise null lets
                // the service use the scope, the Revit selection and the target levels. The page
                // is then rebuilt so the deleted labels drop out of it.
                int deleted = Room3DNameService.DeleteOwnedRoomLabels(doc, sendSelection ? rowSelectionIds : null, scopeMode, selectionIds, targetLevelIds, isCancelled);

                ctx.ReportProgress(75, 100, en ? "Refreshing remaining room labels..." : "Kalan oda etiketleri yenileniyor...");
                List<RoomLabelRecord> records = Room3DNameService.BuildPreviewRecords(doc, scopeMode, selectionIds, targetLevelIds, zOffset, placementMode, isCancelled);
                List<(string, string)> symbols = Room3DNameService.CollectCompatibleLabelSymbols(doc).Select(x => (x.Item1, x.Item2)).ToList();
                string reloadedHtml = InjectCommandDeck(
                    Room3DNameMath.RenderRoomLabelsHtmlString(records, lang, _lastDryRun, _uiState),
                    scopeMode, zOffset, levelNames, selectedLevelNames, symbols, symbolId, placementMode,
                    includeName, includeNumber, includeArea, includeVolume, includeDepartment, updateExisting, deleteOrphans,
                    textCase, textSizeRaw, rot, lang);

                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["sub_action"] = action,
                    ["deleted"] = deleted,
                    ["message"] = en ? string.Format(CultureInfo.InvariantCulture, "Deleted {0} owned 3D room label(s).", deleted) : string.Format(CultureInfo.InvariantCulture, "{0} adet sahipli 3B oda etiketi silindi.", deleted),
                    ["reload_html"] = reloadedHtml
                });
            }

            if (action == "sectionbox")
            {
                // Checked rows take priority over the Revit selection; with neither, the reply
                // asks for a selection.
                List<ElementId> sectionIds = sendSelection
                    ? rowSelectionIds
                    : selectionIds;
                if (sectionIds.Count == 0)
                {
                    return Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["error"] = en ? "Select a room row or Revit element to frame a 3D section box." : "3B Kesit kutusu oluşturmak için bir oda satırı veya Revit seçimi gereklidir." });
                }

                // Returns false when no 3D view or bounding box could be found, which selects the
                // failure message.
                bool ok = Room3DNameService.FrameElementsInSectionBox(uiDoc, doc, sectionIds);
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = ok,
                    ["message"] = ok
                        ? (en ? "3D Section Box fitted to selected room(s)." : "3B Kesit kutusu seçili mahallere göre ayarlandı.")
                        : (en ? "Could not find a 3D view or bounding box." : "3B görünüm veya sınır kutusu bulunamadı.")
                });
            }

            if (action == "check_scope")
            {
                if (scopeMode == "by_level" && targetLevelIds.Count == 0)
                {
                    return Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["error"] = en ? "Select at least one target level." : "En az bir hedef kat seçin." });
                }

                // Collects the placed rooms in scope and selects them in Revit so the user sees
                // what a run would cover. The status also counts the unplaced rooms that were
                // skipped.
                RoomCollectionResult scope = Room3DNameService.CollectPlacedRooms(doc, scopeMode, selectionIds, targetLevelIds, isCancelled);
                if (scope.Rooms.Count > 0)
                {
                    uiDoc?.Selection.SetElementIds(scope.Rooms.Select(r => r.Id).ToList());
                }

                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["message"] = Room3DNameMath.FormatScopeCheckStatus(scope.Rooms.Count, scope.SkippedUnplacedRooms)
                });
            }

            if (action == "export_csv" || action == "export_xlsx")
            {
                // One branch serves both formats; only the extension, default names, dialog filter
                // and writer format differ.
                bool isXlsx = action == "export_xlsx";
                ctx.ReportProgress(25, 100, en ? "Preparing 3D room label export data..." : "3B oda etiket verileri dışa aktarıma hazırlanıyor...");
                List<RoomLabelRecord> records = Room3DNameService.BuildPreviewRecords(doc, scopeMode, selectionIds, targetLevelIds, zOffset, placementMode, isCancelled);
                string defExt = isXlsx ? "xlsx" : "csv";
                string defName = isXlsx ? "3D_Room_Name_Report.xlsx" : "3D_Room_Name_Report.csv";

                string exportPath = GetPayloadString(payload, "export_path", string.Empty);
                bool chooseFile = GetPayloadBool(payload, "choose_file", false);

                // An explicit path wins: it is made absolute and its folder is created if absent.
                // Otherwise choose_file opens a save dialog; with neither, the report goes to the
                // user exports folder under a timestamped name.
                if (!string.IsNullOrWhiteSpace(exportPath))
                {
                    exportPath = Path.GetFullPath(exportPath);
                    string? folder = Path.GetDirectoryName(exportPath);
                    if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                        Directory.CreateDirectory(folder);
                }
                else if (chooseFile)
                {
                    exportPath = ReportExport.PickExportFile(
                        defExt,
                        defName,
                        isXlsx ? "3D Room Name Excel Export" : "3D Room Name CSV Export",
                        isXlsx ? "Excel Workbook (*.xlsx)|*.xlsx" : "CSV (*.csv)|*.csv", "room_3d_name");
                    // Closing the dialog is not an error: the reply is ok with "cancelled" set,
                    // and nothing is written.
                    if (string.IsNullOrWhiteSpace(exportPath))
                    {
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = true,
                            ["cancelled"] = true,
                            ["message"] = en ? "Export cancelled." : "Dışa aktarma iptal edildi."
                        });
                    }
                }
                else
                {
                    // The timestamp uses the local clock in yyyyMMdd_HHmmss form with the
                    // invariant culture, so file names sort by time.
                    string timestampedName = ReportExport.BuildTimestampedExportFilename(
                        "3D_Room_Name_Report",
                        defExt,
                        DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
                    exportPath = Path.Combine(UserConfig.UserDirectory("exports"), timestampedName!);
                }

                // Rows are keyed by the column names listed next, and that list also sets the
                // column order in the file.
                List<Dictionary<string, object?>> rows = Room3DNameMath.BuildSpreadsheetExportRows(records);

                var fieldOrder = new List<string>
                {
                    "RoomId",
                    "RoomNumber",
                    "RoomName",
                    "Department",
                    "LevelName",
                    "AreaDisplay",
                    "VolumeDisplay",
                    "OwnedLabelId",
                    "XMm",
                    "YMm",
                    "BaseZMm",
                    "Status"
                };

                ctx.ReportProgress(70, 100, en ? "Writing 3D room label report..." : "3B oda etiket raporu dışa aktarılıyor...");
                // Writes the rows with fieldOrder as the columns; the three millimetre coordinate
                // columns are also passed in their own list.
                ReportExport.ExportReport(fieldOrder, rows.Cast<IDictionary<string, object?>>(), exportPath, isXlsx ? "Excel" : "CSV", new[] { "XMm", "YMm", "BaseZMm" }, "3D Room Names");

                // The path is returned under both "export_path" and "path".
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["sub_action"] = action,
                    ["export_path"] = exportPath,
                    ["path"] = exportPath,
                    ["message"] = (isXlsx ? (en ? "Excel report saved: " : "Excel raporu kaydedildi: ") : (en ? "CSV report saved: " : "CSV raporu kaydedildi: ")) + Path.GetFileName(exportPath)
                });
            }

            // Every action handled above has returned by this point, so any other name, including
            // an empty one, gets this error.
            if (action != "run")
            {
                return Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["error"] = "Unsupported room label action: " + action });
            }

            // This guard throws instead of returning a reply; ExecuteStudioAction does not catch
            // InvalidOperationException, so it reaches the caller.
            if (scopeMode == "by_level" && targetLevelIds.Count == 0)
            {
                throw new InvalidOperationException(en ? "Select at least one target level." : "En az bir hedef kat seçin.");
            }

            // Core sync
            RoomLabelSyncSummary result = Room3DNameService.SyncRoomLabels(
                doc,
                Room3DNameService.ResolveDefaultFamilyAssetPath(),
                zOffset,
                scopeMode,
                selectionIds,
                targetLevelIds,
                (cur, tot, msg) => ctx.ReportProgress(cur, Math.Max(1, tot), msg),
                isCancelled,
                includeNumber,
                includeArea,
                updateExisting,
                deleteOrphans,
                includeName,
                includeVolume,
                includeDepartment,
                placementMode,
                textCase,
                textSize,
                rot,
                forcedSymbolId);

            // The sync creates and updates labels and, when asked, deletes orphans, using the
            // default family asset path and passing its own progress counts straight through.
            // Settings are saved only after it returns, so a cancelled or failed run leaves the
            // previous config in place.
            SaveConfig(scopeMode, zOffset, targetLevelIds, placementMode, includeName, includeNumber, includeArea, includeVolume, includeDepartment, updateExisting, deleteOrphans, textCase, textSizeRaw, rot, symbolId);

            List<RoomLabelRecord> records2 = result.Records;
            // A finished sync makes the stored dry-run out of date, so it is cleared before
            // rendering and the page returns to the rooms tab.
            _lastDryRun = null;
            _uiState["active_tab"] = "rooms";
            List<(string Id, string Label)> symbols2 = Room3DNameService
                .CollectCompatibleLabelSymbols(doc)
                .Select(x => (x.Item1, x.Item2))
                .ToList();
            string reloadedHtml2 = InjectCommandDeck(
                Room3DNameMath.RenderRoomLabelsHtmlString(records2, lang, _lastDryRun, _uiState),
                scopeMode, zOffset, levelNames, selectedLevelNames, symbols2, symbolId, placementMode,
                includeName, includeNumber, includeArea, includeVolume, includeDepartment, updateExisting, deleteOrphans,
                textCase, textSizeRaw, rot, lang);


            // Newlines in the completion text become spaces so it fits a one-line status message.
            string msgFinal = Room3DNameMath.FormatSyncCompletedMessage(result, scopeMode).Replace('\n', ' ');

            // Counts from the sync summary are returned alongside the rebuilt page.
            return Json.Dumps(new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["sub_action"] = action,
                ["message"] = msgFinal,
                ["reload_html"] = reloadedHtml2,
                ["created"] = result.Created,
                ["updated"] = result.Updated,
                ["unchanged"] = result.Unchanged,
                ["deleted_orphans"] = result.DeletedOrphans
            });
        }

        /// <summary>
        /// Injects the technical command deck into the rendered room label page.
        /// </summary>
        public static string InjectCommandDeck(
            string html,
            string scopeMode,
            double zOffsetMm,
            IReadOnlyList<string> levelNames,
            IEnumerable<string>? selectedLevels = null)
        {
            // Fills the remaining settings with interior_point placement, name, number and area
            // on, volume and department off, update on, orphan deletion off, preserved case, a
            // blank text size, zero rotation and Turkish, with no symbol list or selected symbol.
            return InjectCommandDeck(
                html,
                scopeMode,
                zOffsetMm,
                levelNames,
                selectedLevels,
                null,
                null,
                "interior_point",
                true,
                true,
                true,
                false,
                false,
                true,
                false,
                "preserve",
                string.Empty,
                0,
                "tr");
        }
        /// <summary>
        /// Splices the settings deck into a rendered page in three independent steps: CSS before
        /// &lt;/head&gt;, the deck before the first recognized anchor, and a client script before
        /// &lt;/body&gt;. A step whose marker is absent is skipped, except the script, which is
        /// then appended at the end.
        /// </summary>
        public static string InjectCommandDeck(
            string html,
            string scopeMode,
            double zOffsetMm,
            IReadOnlyList<string> levelNames,
            IEnumerable<string>? selectedLevels,
            IReadOnlyList<(string Id, string Label)>? familySymbols,
            string? selectedSymbolId,
            string placementMode,
            bool includeName,
            bool includeNumber,
            bool includeArea,
            bool includeVolume,
            bool includeDepartment,
            bool updateExisting,
            bool deleteOrphans,
            string textCase,
            string textSizeMm,
            double rotationDeg,
            string lang = "tr")
        {
            // Room3DNameMath supplies the title, subtitle, settings grid and action buttons as
            // HTML fragments, which are concatenated below as they are.
            var (deckTitle, deckSub, deckGrid, deckActions) = Room3DNameMath.BuildCommandDeckFragments(
                scopeMode, zOffsetMm, levelNames, selectedLevels, familySymbols, selectedSymbolId, placementMode,
                includeName, includeNumber, includeArea, includeVolume, includeDepartment, updateExisting, deleteOrphans,
                textCase, textSizeMm, rotationDeg, lang);

            // Defines window.veltavexStudioAction only if the page has not already defined it. The
            // function copies the payload, adds ui_state from __rlCollectUiState when the caller
            // supplied none, and forwards only the sub-action and payload to
            // __veltavexStudioAction; the tool key and button arguments go unused.
            string safeStudioAction =
                "<script>window.veltavexStudioAction = window.veltavexStudioAction || function(toolKey, subAction, payload, btn) {" +
                "  var p = Object.assign({}, payload || {});" +
                "  if (window.__rlCollectUiState && !p.ui_state) { p.ui_state = window.__rlCollectUiState(); }" +
                "  if (window.__veltavexStudioAction) { window.__veltavexStudioAction(subAction, p); }" +
                "};</script>";

            // Wraps the fragments in a section with a fixed id, which the injected CSS targets.
            string deck =
                "<section id=\"prmToolSpecificStudioDeck\" data-prm-tool=\"room_3d_name\">" +
                "<div class='prm-deck-head'><div class='prm-deck-title'>" + deckTitle + "</div><div class='prm-deck-sub'>" + deckSub + "</div></div>" +
                "<div class='prm-deck-grid'>" + deckGrid + "</div>" +
                "<div class='prm-deck-actions'>" + deckActions + "</div>" +
                "</section>";

            // A null html becomes empty, so the result is then just the script.
            string output = html ?? string.Empty;

            // CSS injection for the deck and its grids
            if (output.IndexOf("</head>", StringComparison.Ordinal) >= 0)
            {
                // Style rules fall back to literal colours when the page's --prm-* custom
                // properties are not set. Dark-mode overrides apply under either an html.prm-dark
                // class or a data-theme='dark' attribute.
                output = output.Replace("</head>", "<style id=\"prm-room3d-deck-css\">" +
                    "#prmToolSpecificStudioDeck{background:var(--prm-surface,#FFFFFF);border:1px solid var(--prm-border,#CBD5E1);border-left:4px solid #1763AB;border-radius:12px;padding:14px 18px;margin-bottom:14px;box-shadow:0 2px 8px rgba(15,23,42,0.04);}" +
                    ".prm-deck-head{margin-bottom:10px;}.prm-deck-title{display:flex;align-items:center;font-size:14px;font-weight:800;color:var(--prm-text,#0F172A);}" +
                    ".prm-deck-sub{font-size:11.5px;color:var(--prm-muted,#475569);margin-top:3px;}" +
                    ".prm-deck-grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(320px,1fr));gap:12px;margin-bottom:10px;}" +
                    ".prm-sbox{background:var(--prm-surface-alt,#F8FAFC);border:1px solid var(--prm-border,#E2E8F0);border-radius:9px;padding:12px;}" +
                    ".prm-sbox h4{display:flex;align-items:center;margin:0 0 8px 0;font-size:12px;font-weight:800;color:var(--prm-text,#0F172A);}" +
                    ".prm-sbox label{display:block;font-size:11px;font-weight:600;color:var(--prm-muted,#334155);margin-bottom:3px;}" +
                    ".prm-sbox input[type=text],.prm-sbox select{width:100%;padding:6px 8px;border:1px solid var(--prm-border,#CBD5E1);border-radius:6px;font-size:11.5px;background:var(--prm-surface,#FFFFFF);color:var(--prm-text,#0F172A);}" +
                    ".prm-row{display:flex;flex-wrap:wrap;gap:6px;align-items:center;}" +
                    ".prm-pill{display:inline-flex !important;align-items:center;gap:5px;padding:4px 9px;background:var(--prm-surface,#FFFFFF);border:1px solid var(--prm-border,#CBD5E1);border-radius:999px;font-size:11.5px;color:var(--prm-text,#0F172A);cursor:pointer;margin-bottom:0 !important;}" +
                    ".prm-grid2{display:grid;grid-template-columns:repeat(auto-fit,minmax(190px,1fr));gap:8px;}" +
                    ".prm-deck-actions{display:flex;flex-wrap:wrap;gap:8px;align-items:center;justify-content:flex-end;}" +
                    ".prm-action-group{display:flex;flex-wrap:wrap;gap:8px;align-items:center;justify-content:flex-end;width:100%;}" +
                    ".prm-export-dd{position:relative;display:inline-block;}.prm-export-dd summary{list-style:none;user-select:none;}" +
                    ".prm-export-dd summary::-webkit-details-marker{display:none;}" +
                    ".prm-export-menu{position:absolute;right:0;top:calc(100% + 4px);min-width:210px;z-index:40;background:var(--prm-surface,#FFFFFF);border:1px solid var(--prm-border,#CBD5E1);border-radius:9px;padding:6px;display:flex;flex-direction:column;gap:4px;box-shadow:0 8px 24px rgba(15,23,42,0.16);}" +
                    ".prm-export-menu .prm-btn{width:100%;justify-content:flex-start;border-color:transparent;}" +
                    ".prm-btn{display:inline-flex;align-items:center;padding:7px 12px;border:1px solid var(--prm-border,#CBD5E1);border-radius:7px;" +
                    "background:var(--prm-surface,#FFFFFF);color:var(--prm-text,#0F172A);font-size:11.5px;font-weight:700;cursor:pointer;}" +
                    ".prm-btn:hover{background:var(--prm-surface-alt,#F1F5F9);}" +
                    ".prm-btn.primary{background:#1763AB;border-color:#1763AB;color:#FFFFFF;}" +
                    ".prm-btn.primary:hover{background:#124E8A;}" +
                    "html.prm-dark #prmToolSpecificStudioDeck,html[data-theme='dark'] #prmToolSpecificStudioDeck{background:#111927 !important;border-color:#263449 !important;border-left-color:#3B82F6 !important;color:#F8FAFC !important;}" +
                    "html.prm-dark .prm-deck-title,html[data-theme='dark'] .prm-deck-title,html.prm-dark .prm-sbox h4,html[data-theme='dark'] .prm-sbox h4{color:#F8FAFC !important;}" +
                    "html.prm-dark .prm-deck-sub,html[data-theme='dark'] .prm-deck-sub,html.prm-dark .prm-sbox label,html[data-theme='dark'] .prm-sbox label{color:#CBD5E1 !important;}" +
                    "html.prm-dark .prm-sbox,html[data-theme='dark'] .prm-sbox{background:#172235 !important;border-color:#263449 !important;}" +
                    "html.prm-dark .prm-export-menu,html[data-theme='dark'] .prm-export-menu{background:#111927 !important;border-color:#334155 !important;}" +
                    "html.prm-dark .prm-sbox input[type=text],html[data-theme='dark'] .prm-sbox input[type=text],html.prm-dark .prm-sbox select,html[data-theme='dark'] .prm-sbox select,html.prm-dark .prm-pill,html[data-theme='dark'] .prm-pill,html.prm-dark .prm-btn:not(.primary),html[data-theme='dark'] .prm-btn:not(.primary){background:#0F172A !important;color:#F8FAFC !important;border-color:#334155 !important;}" +
                    "html.prm-dark .prm-btn:not(.primary):hover,html[data-theme='dark'] .prm-btn:not(.primary):hover{background:#1E293B !important;}" +
                    "</style></head>");
            }

            // HTML Position alignment injection
            if (output.IndexOf("<div class='rl-tabs'", StringComparison.Ordinal) >= 0)
            {
                // The deck goes before the tab strip when one is present, and otherwise before the
                // KPI grid in either of its markup forms. Replace inserts it before every
                // occurrence of the chosen marker.
                output = output.Replace("<div class='rl-tabs'", deck + "<div class='rl-tabs'");
            }
            else if (output.IndexOf("<div class='kpi-grid'>", StringComparison.Ordinal) >= 0)
            {
                output = output.Replace("<div class='kpi-grid'>", deck + "<div class='kpi-grid'>");
            }
            else if (output.IndexOf("<div class=\"kpis\">", StringComparison.Ordinal) >= 0)
            {
                output = output.Replace("<div class=\"kpis\">", deck + "<div class=\"kpis\">");
            }
            else if (output.IndexOf("<body", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Finds the end of the opening body tag, attributes included: for "<body
                // class='x'>" the deck goes right after the closing '>'. A page with none of these
                // markers gets no deck.
                int bodyTagEnd = output.IndexOf('>', output.IndexOf("<body", StringComparison.OrdinalIgnoreCase));
                if (bodyTagEnd >= 0)
                {
                    output = output.Substring(0, bodyTagEnd + 1) + deck + output.Substring(bodyTagEnd + 1);
                }
            }

            // Body closing trailer appending
            if (output.IndexOf("</body>", StringComparison.Ordinal) >= 0)
            {
                // The script goes before </body> so it runs after the page's own markup.
                output = output.Replace("</body>", safeStudioAction + "</body>");
            }
            else
            {
                output += safeStudioAction;
            }
            return output;
        }

        /// <summary>
        /// Writes every setting back to the config section and saves it. The raw text size is
        /// stored unparsed, so a choice like "auto" comes back. The offset and rotation are stored
        /// as parsed numbers in invariant "G" form, so 1500.5 becomes "1500.5".
        /// </summary>
        private static void SaveConfig(string scopeMode, double zOffsetMm, IReadOnlyList<ElementId> targetLevelIds, string placementMode, bool includeName, bool includeNumber, bool includeArea, bool includeVolume, bool includeDepartment, bool updateExisting, bool deleteOrphans, string textCase, string textSizeRaw, double rotationDeg, string symbolId)
        {
            ConfigManager cfg = UserConfig.GetSection(ConfigSectionName);
            cfg.Set("scope_mode", scopeMode);
            cfg.Set("z_offset_mm", zOffsetMm.ToString("G", CultureInfo.InvariantCulture));
            // Level ids are stored rather than names, and RenderInitialHtml compares them using
            // the same Ids.Text form.
            cfg.Set("level_ids", string.Join(",", targetLevelIds.Select(id => Ids.Text(id))));
            cfg.Set("placement_mode", placementMode);
            cfg.Set("include_name", includeName ? "1" : "0");
            cfg.Set("include_number", includeNumber ? "1" : "0");
            cfg.Set("include_area", includeArea ? "1" : "0");
            cfg.Set("include_volume", includeVolume ? "1" : "0");
            cfg.Set("include_department", includeDepartment ? "1" : "0");
            cfg.Set("update_existing", updateExisting ? "1" : "0");
            cfg.Set("delete_orphans", deleteOrphans ? "1" : "0");
            cfg.Set("text_case", textCase);
            cfg.Set("text_size_mm", textSizeRaw ?? string.Empty);
            cfg.Set("rotation_deg", rotationDeg.ToString("G", CultureInfo.InvariantCulture));
            // An empty symbol id is stored as "auto".
            cfg.Set("family_symbol_id", string.IsNullOrEmpty(symbolId) ? "auto" : symbolId);
            cfg.Save();
        }

        /// <summary>
        /// Trims and lower-cases the mode and maps two short aliases: " Selected " becomes
        /// "selected_rooms" and "ALL" becomes "all_rooms". Other text, such as "by_level", passes
        /// through unchanged, and null counts as "all_rooms".
        /// </summary>
        private static string NormalizeScopeMode(string raw)
        {
            string mode = (raw ?? "all_rooms").Trim().ToLowerInvariant();
            if (mode == "selected") return "selected_rooms";
            if (mode == "all") return "all_rooms";
            return mode;
        }

        /// <summary>
        /// An absent or null entry yields an empty list; any other value is split into tokens by
        /// Room3DNameMath.
        /// </summary>
        private static List<string> ExtractMultiValues(IDictionary<string, object?>? payload, string key)
        {
            if (payload == null || !payload.TryGetValue(key, out object? raw) || raw == null)
                return new List<string>();

            return Room3DNameMath.ExtractMultiSelectionTokens(raw);
        }
        /// <summary>
        /// Reads checked row ids from the first of three payload keys that yields a valid id.
        /// sendSelection turns true as soon as any of these keys is present, even if it held
        /// nothing usable; this lets callers tell "no rows checked" apart from "rows not sent". Ids
        /// at or below zero and duplicates are dropped, so "12,12,0" gives a single id, 12.
        /// </summary>
        private static (bool sendSelection, List<ElementId> rowIds) ExtractRowElementIds(IDictionary<string, object?>? payload)
        {
            if (payload == null) return (false, new List<ElementId>());
            string[] keys = { "selected_row_ids", "checked_ids", "element_ids" };
            bool send = false;
            var ids = new List<ElementId>();
            var seen = new HashSet<long>();
            foreach (string key in keys)
            {
                if (!payload.TryGetValue(key, out object? raw) || raw == null)
                    continue;
                send = true;
                foreach (string token in ExtractMultiValues(payload, key))
                {
                    long v = Ids.SafeValue(token, 0L);
                    if (v > 0 && seen.Add(v)) ids.Add(Ids.Create(v));
                }
                // Later keys are consulted only while no id has been found.
                if (ids.Count > 0) break;
            }
            return (send, ids);
        }

        /// <summary>
        /// Accepts a comma as decimal separator by swapping it for a dot before invariant parsing,
        /// so "1,5" gives 1.5. Text with both separators, such as "1.234,5", then fails and returns
        /// the fallback, as do NaN and infinities.
        /// </summary>
        private static double SafeParseDouble(string raw, double fallback)
        {
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            if (double.TryParse(raw.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                && !double.IsNaN(value) && !double.IsInfinity(value))
            {
                return value;
            }
            return fallback;
        }

        /// <summary>
        /// A real bool is used as it is. Any other value is converted to invariant text and counts
        /// as true only for "true", "1", "yes" or "on" in any case, so "2" or "no" gives false. The
        /// fallback applies only when the key is absent or null.
        /// </summary>
        private static bool GetPayloadBool(IDictionary<string, object?>? payload, string key, bool fallback)
        {
            if (payload == null || !payload.TryGetValue(key, out object? raw) || raw == null)
                return fallback;
            if (raw is bool flag) return flag;
            string text = Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim().ToLowerInvariant() ?? "";
            return text == "true" || text == "1" || text == "yes" || text == "on";
        }

        /// <summary>
        /// The fallback applies only when the key is absent or null; a present empty value returns
        /// "", which callers such as the z-offset and scope parsing must handle themselves.
        /// </summary>
        private static string GetPayloadString(IDictionary<string, object?>? payload, string key, string fallback)
        {
            if (payload != null && payload.TryGetValue(key, out object? raw) && raw != null)
                return TurkishText.ToUnicode(raw, true).Trim();
            return fallback;
        }
    }
}
