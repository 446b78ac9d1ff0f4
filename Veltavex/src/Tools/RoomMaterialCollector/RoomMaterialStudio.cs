/*
 * Connects the room material report to the Studio web shell. RenderInitialHtml builds the first
 * page from options saved in the user config section, and ExecuteStudioAction handles each action
 * the page posts back. Both paths pick a scope of rooms (all rooms, the current Revit selection,
 * or chosen levels), collect a report through RoomMaterialService, render it with
 * RoomMaterialMath, and pass it to InjectCommandDeck, which splices the control deck, its CSS and
 * its script into the HTML. Actions save their options to the same config section, and the next
 * initial render reads them back. The last dry-run summary and the merged UI state live on the
 * instance and are rendered into every later page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.RoomMaterialCollector
{
    /// <summary>
    /// Hosts the Room Material Collector inside the Studio shell and handles its actions.
    /// </summary>
    public sealed class RoomMaterialStudio : IStudioToolHandler
    {
        /// <summary>
        /// Names the user config section that the initial render reads and each completed action
        /// writes. It is also passed to ReportExport.PickExportFile when the user picks an export
        /// file.
        /// </summary>
        private const string ConfigSectionName = "room_material_collector";
        /// <summary>
        /// Set only by the dry-run actions and never cleared. Every later page render receives it,
        /// so a refresh or export still shows the last dry-run result until another dry run
        /// replaces it.
        /// </summary>
        private RoomMaterialWriteDryRunSummary _lastDryRun;

        // UI State Persistence
        private Dictionary<string, object> _uiState = new Dictionary<string, object>(StringComparer.Ordinal);

        public string ToolId
        {
            get { return "solve.room_materials"; }
        }

        /// <summary>
        /// Any UI language other than "en" (case-insensitive) counts as Turkish, and "tr" is the
        /// default given to ThemeShell. For example, "EN" gives "en" and "de" gives "tr".
        /// </summary>
        private static string CurrentLang()
        {
            return string.Equals(ThemeShell.GetUiLanguage("tr"), "en", StringComparison.OrdinalIgnoreCase) ? "en" : "tr";
        }

        /// <summary>
        /// Copies each key of a "ui_state" dictionary into _uiState, and a key sent again
        /// overwrites the old value. A missing payload, a missing entry or a value that is not an
        /// IDictionary&lt;string, object&gt; changes nothing.
        /// </summary>
        private void CaptureUiState(IDictionary<string, object> payload)
        {
            object ui;
            if (payload != null && payload.TryGetValue("ui_state", out ui))
            {
                var dict = ui as IDictionary<string, object>;
                if (dict != null)
                {
                    foreach (var kv in dict) _uiState[kv.Key] = kv.Value;
                }
            }
        }

        /// <summary>
        /// Builds the first page without any payload. Scope, flags, skirting height and target
        /// parameter all come from the saved config, and the defaults used here match those used by
        /// ExecuteStudioActionCore.
        /// </summary>
        public string RenderInitialHtml(ToolLaunchContext ctx)
        {
            string lang = CurrentLang();
            bool en = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            var cfg = UserConfig.GetSection(ConfigSectionName);
            // Older saved labels, such as the Turkish ones, are mapped to the canonical English
            // scope names, so the "By Level" comparisons below work for them too.
            string scopeMode = NormalizeScopeMode(cfg.GetString("mode", "All Rooms"));
            bool incArea = cfg.GetBool("include_area", true);
            bool incVol = cfg.GetBool("include_volume", true);
            bool incElem = cfg.GetBool("include_elements", true);
            bool incMat = cfg.GetBool("include_materials", true);
            bool incOpenings = cfg.GetBool("deduct_openings", true);
            bool incBreakdown = cfg.GetBool("include_breakdown", true);
            bool incFinishSchedule = cfg.GetBool("include_finish_schedule", true);
            bool incSkirting = cfg.GetBool("include_skirting", true);
            // An unparsable or negative saved height falls back to 100 mm. For example, "abc"
            // gives 100 and "12,5" gives 12.5.
            double skirtingMm = SafeParsePositiveDouble(cfg.GetString("skirting_height_mm", "100"), 100.0);
            string targetParam = cfg.GetString("target_param", "Comments");
            var doc = ctx?.Doc;
            // With no document, the page is still rendered, with table headers but no rows, empty
            // level lists and only "Comments" offered as a target parameter, so the deck appears
            // even before a model is open.
            if (doc == null)
            {
                return InjectCommandDeck(
                    RoomMaterialMath.RenderMaterialCollectorHtmlString(
                        new Dictionary<string, object>
                        {
                            ["headers"] = RoomMaterialMath.BuildStudioReportHeaders(incArea, incVol, incElem, incMat, incBreakdown, incFinishSchedule, incSkirting),
                            ["rows"] = new List<IDictionary<string, object>>()
                        }, null, null, "Oda Malzeme & CSI MasterFormat Raporu", lang, _lastDryRun, _uiState),
                    scopeMode,
                    Array.Empty<string>(),
                    incArea,
                    incVol,
                    incElem,
                    incMat,
                    Array.Empty<string>(),
                    incOpenings,
                    incBreakdown,
                    incFinishSchedule,
                    incSkirting,
                    skirtingMm,
                    (new[] { "Comments" }),
                    targetParam,
                    lang);
            }

            ctx?.ReportProgress(15, 100, en ? "Collecting levels and rooms..." : "Kat seviyeleri ve odalar seçiliyor...");
            var levels = RoomMaterialService.GetLevels(doc);
            // Level names are turned into display strings with TurkishText.ToUnicode.
            // ExecuteStudioActionCore matches the page's level names against this same form.
            var allLevelNames = levels.Select(lv => TurkishText.ToUnicode(lv.Name, true)).ToList();
            var uidoc = ctx?.UiDoc;
            var selectedIdsRaw = uidoc?.Selection?.GetElementIds()?.ToList() ?? new List<ElementId>();
            // Saved levels are stored as comma-separated element id texts, not names, so they are
            // matched here with Ids.Text. A level that was deleted since the save is simply not
            // found.
            HashSet<string> savedIds = new HashSet<string>(cfg.GetString("level_ids", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            // Only "By Level" narrows the levels. The other scopes pass every level id to
            // SelectRooms, and "Selected Rooms" also uses the Revit selection read just above.
            var targetLevels = scopeMode == "By Level" ? levels.Where(l => savedIds.Contains(Ids.Text(l.Id))).ToList() : levels;
            var currentLevels = scopeMode == "By Level" ? targetLevels.Select(l => TurkishText.ToUnicode(l.Name, true)).ToList() : allLevelNames;
            var scopeRooms = RoomMaterialService.SelectRooms(doc, scopeMode, selectedIdsRaw, scopeMode == "By Level" ? targetLevels.Select(l => l.Id).ToList() : levels.Select(l => l.Id).ToList()).Item1;

            ctx?.ReportProgress(45, 100, en 
                ? $"Analyzing room materials & surfaces ({scopeRooms.Count} rooms)..." 
                : $"Mahal malzeme ve yüzey metrajı analiz ediliyor ({scopeRooms.Count} oda)...");

            // Progress for collection fills the 45–90 band. For example, room 1 of 4 gives 45 +
            // round(11.25) = 56. With no context, neither progress nor cancellation callbacks are
            // passed.
            var reportData = RoomMaterialService.CollectReport(
                doc,
                scopeRooms,
                incArea,
                incVol,
                incElem,
                incMat,
                progressCallback: ctx == null ? (Action<int, int, string>)null : (cur, tot, msg) => ctx.ReportProgress(45 + (int)Math.Round(45.0 * cur / Math.Max(1, tot)), 100, msg),
                isCancelledCallback: ctx == null ? (Func<bool>)null : () => ctx.IsCancelled,
                deductOpenings: incOpenings,
                includeBreakdown: incBreakdown,
                includeFinishSchedule: incFinishSchedule,
                includeSkirting: incSkirting,
                skirtingHeightMm: skirtingMm);

            // A null report is replaced by one with headers and no rows, so the renderer always
            // gets the "headers" and "rows" keys.
            if (reportData == null)
            {
                reportData = new Dictionary<string, object>();
                reportData["headers"] = RoomMaterialMath.BuildStudioReportHeaders(incArea, incVol, incElem, incMat, incBreakdown, incFinishSchedule, incSkirting);
                reportData["rows"] = new List<IDictionary<string, object>>();
            }

            ctx?.ReportProgress(94, 100, en ? "Preparing Room Material Collector report..." : "Room Material Collector raporu hazırlanıyor...");
            // The writable string parameters of rooms become the choices for the target parameter
            // in the deck.
            var writableRoomParams = RoomMaterialService.CollectWritableRoomStringParameters(doc);
            string rawHtmlContent = RoomMaterialMath.RenderMaterialCollectorHtmlString(reportData, null, null, "Oda Malzeme & CSI MasterFormat Raporu", lang, _lastDryRun, _uiState);
            return InjectCommandDeck(
                rawHtmlContent,
                scopeMode,
                currentLevels,
                incArea,
                incVol,
                incElem,
                incMat,
                allLevelNames,
                incOpenings,
                incBreakdown,
                incFinishSchedule,
                incSkirting,
                skirtingMm,
                writableRoomParams,
                targetParam,
                lang);
        }

        /// <summary>
        /// Captures UI state before anything else, so even a failing or cancelled action keeps the
        /// page's latest tab and filter state. Only OperationCanceledException is turned into a
        /// reply; any other exception propagates to the caller.
        /// </summary>
        public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload)
        {
            string lang = CurrentLang();
            bool en = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            CaptureUiState(payload);
            try
            {
                return ExecuteStudioActionCore(ctx, subAction, payload, lang, en);
            }
            catch (OperationCanceledException)
            {
                // The same localized text goes into both "message" and "status_message_tr", so the
                // page can read either key.
                string cancelMessage = en
                    ? "Room Material operation cancelled by user. No model changes were made."
                    : "Oda malzeme işlemi kullanıcı tarafından iptal edildi. Model değiştirilmedi.";
                return Json.Dumps(new Dictionary<string, object>
                {
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["ok"] = false,
                    ["cancelled"] = true,
                    ["message"] = cancelMessage,
                    ["status_message_tr"] = cancelMessage
                });
            }
        }

        /// <summary>
        /// Runs one page action in a fixed order: classic window, document check, action whitelist,
        /// 3D view, option parsing, room scope and row filter, Revit selection or section box,
        /// report collection, cancel check, config save, dry run, render, and finally an export or
        /// write. Actions that return early skip every later step, including the config save.
        /// </summary>
        private string ExecuteStudioActionCore(
            ToolLaunchContext ctx,
            string subAction,
            IDictionary<string, object> payload,
            string lang,
            bool en)
        {
            // Action names are trimmed and lower-cased, so " Run " and "RUN" both become "run".
            var act = (subAction ?? string.Empty).Trim().ToLowerInvariant();

            // The classic window is handled before the document check. Without a document nothing
            // opens, but the reply still has ok set to true.
            if (act == "classic" || act == "open_classic")
            {
                if (ctx?.Doc != null) ShowClassicWindow(ctx);
                return Json.Dumps(new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["sub_action"] = act,
                    ["message"] = en ? "Classic Room Material Collector window closed." : "Klasik Room Material Collector penceresi tamamlandı."
                });
            }

            if (ctx?.Doc == null)
            {
                return Json.Dumps(new Dictionary<string, object>
                {
                    ["ok"] = false,
                    ["error"] = en ? "Active Revit document not found." : "Aktif Revit dokümanı bulunamadı."
                });
            }

            // From here on, ctx is known to be non-null, which is why the later code dereferences
            // ctx directly.
            ctx.ValidateActiveDocument();

            // Any name outside this set throws ArgumentException. The names run, refresh,
            // recalculate, preview and preview_rooms have no branch of their own and end in the
            // plain re-analysis message.
            var supportedActions = new HashSet<string>(StringComparer.Ordinal)
            {
                "run", "refresh", "recalculate", "preview", "preview_rooms",
                "dryrun", "dry_run", "dryrun_write", "open_view", "select_rooms",
                "sectionbox", "export_csv", "export_xlsx", "export_html", "export_html_report",
                "write_comments"
            };
            if (!supportedActions.Contains(act))
            {
                throw new ArgumentException(en ? "Unsupported room material action." : "Tanınmayan oda malzeme işlemi.");
            }

            // Resolved once per action and shared by report collection, the cancel check after it,
            // and the parameter write.
            Func<bool> isCancelledFunc = HostCancellation(ctx);

            var doc = ctx.Doc;
            var uidoc = ctx.UiDoc;

            // Opening the 3D view needs neither the payload nor a room scope, so it returns before
            // any option parsing.
            if (act == "open_view")
            {
                bool opened = RoomMaterialService.Open3DView(uidoc, doc);
                return Json.Dumps(new Dictionary<string, object>
                {
                    ["ok"] = opened,
                    ["sub_action"] = act,
                    ["message"] = opened
                        ? (en ? "Activated 3D view." : "3B görünüm etkinleştirildi.")
                        : (en ? "No non-template 3D view found." : "Şablon olmayan 3B görünüm bulunamadı.")
                });
            }

            // A missing or null key, or blank text, gives the fallback. A bool is used as-is. Any
            // other text is false only when it is "0" or "false" (case-insensitive), so "no" or
            // "off" read as true.
            Func<string, bool, bool> readFlag = (key, fallback) =>
            {
                object v;
                if (payload == null || !payload.TryGetValue(key, out v) || v == null) return fallback;
                if (v is bool) return (bool)v;
                string text = TurkishText.ToUnicode(v, true).Trim();
                if (text.Length == 0) return fallback;
                return text != "0" && !text.Equals("false", StringComparison.OrdinalIgnoreCase);
            };

            // An unknown scope is returned unchanged by NormalizeScopeMode and then rejected here.
            // For example, "Kata Göre" becomes "By Level" and passes, while an empty "scope"
            // string stays "" and throws.
            string scopeMode = NormalizeScopeMode(GetPayloadString(payload, "scope", "All Rooms"));
            if (scopeMode != "All Rooms" && scopeMode != "Selected Rooms" && scopeMode != "By Level")
            {
                throw new ArgumentException("Geçersiz oda kapsamı.");
            }

            // The page sends level names here, not ids. The ids saved to config later come from
            // the levels these names resolve to.
            var levelIds = ExtractMultiValues(payload, "levels");
            bool incArea = readFlag("area", true);
            bool incVol = readFlag("vol", true);
            bool incElem = readFlag("elem", true);
            bool incMat = readFlag("mat", true);
            bool incOpenings = readFlag("deduct_openings", true);
            bool incBreakdown = readFlag("breakdown", true);
            bool incFinishSchedule = readFlag("finish_schedule", true);
            bool incSkirting = readFlag("skirting", true);
            // A zero height is accepted, and a negative or non-numeric one gives 100 mm.
            double skirtingMm = SafeParsePositiveDouble(GetPayloadString(payload, "skirting_height_mm", "100"), 100.0);
            string targetParam = GetPayloadString(payload, "target_param", "Comments");

            // GetPayloadString trims, so a target of only spaces reaches this check as empty and
            // becomes "Comments".
            if (string.IsNullOrWhiteSpace(targetParam))
            {
                targetParam = "Comments";
            }

            var levels = RoomMaterialService.GetLevels(doc);
            var allLevelNames = levels.Select(lv => TurkishText.ToUnicode(lv.Name, true)).ToList();

            // Level names are compared without regard to case, so "level 1" selects a level named
            // "Level 1".
            HashSet<string> selectedLevelSet = new HashSet<string>(levelIds, StringComparer.OrdinalIgnoreCase);
            List<ElementId> scopeLevelIds;
            List<string> currentLevels;

            if (string.Equals(scopeMode, "By Level", StringComparison.OrdinalIgnoreCase))
            {
                scopeLevelIds = levels
                    .Where(l => selectedLevelSet.Contains(TurkishText.ToUnicode(l.Name, true)))
                    .Select(lv => lv.Id)
                    .ToList();
                currentLevels = levels
                    .Where(l => selectedLevelSet.Contains(TurkishText.ToUnicode(l.Name, true)))
                    .Select(lv => TurkishText.ToUnicode(lv.Name, true))
                    .ToList();

                // "By Level" with no matching names throws instead of silently covering the whole
                // model.
                if (scopeLevelIds.Count == 0)
                {
                    throw new InvalidOperationException("En az bir hedef kat seçin.");
                }
            }
            else
            {
                scopeLevelIds = levels.Select(l => l.Id).ToList();
                currentLevels = allLevelNames;
            }

            var selectedIdsRaw = uidoc?.Selection?.GetElementIds()?.ToList() ?? new List<ElementId>();
            // Item1 tells whether the payload carried any row-selection key with non-blank text.
            // Item2 holds the parsed, de-duplicated element ids, which can be empty even when
            // Item1 is true.
            var rowIdsResult = ExtractRowElementIds(payload);
            bool payloadHasRowSelectionSignal = rowIdsResult.Item1;
            List<ElementId> payloadRowElementIds = rowIdsResult.Item2;
            var scopedRooms = RoomMaterialService.SelectRooms(doc, scopeMode, selectedIdsRaw, scopeLevelIds).Item1;
            // The map lets row ids from the page be resolved back to Room objects in scope. The
            // list keeps the scope order for the filter.
            var scopeRoomMap = new Dictionary<string, Room>(StringComparer.Ordinal);
            var scopedRoomIds = new List<string>(scopedRooms.Count);
            foreach (var room in scopedRooms)
            {
                string id = Ids.Text(room.Id);
                scopeRoomMap[id] = room;
                scopedRoomIds.Add(id);
            }

            // When Item2 of the result is true, the actions in actionRequiresSelection stop with
            // an error. All other actions fall back to the whole scope.
            var filterResult = RoomMaterialMath.FilterTargetRoomIdsBySelection(
                scopedRoomIds,
                payloadHasRowSelectionSignal,
                payloadRowElementIds.Select(id => Ids.Text(id)));

            var targetRoomIds = filterResult.Item1;
            bool actionRequiresSelection =
                act == "select_rooms" ||
                act == "sectionbox" ||
                act == "write_comments" ||
                act == "dryrun_write" ||
                act == "export_csv" ||
                act == "export_xlsx" ||
                act == "export_html" ||
                act == "export_html_report";

            if (filterResult.Item2 && actionRequiresSelection)
            {
                return Json.Dumps(new Dictionary<string, object>
                {
                    ["ok"] = false,
                    ["error"] = "Satır seçimi boş: Lütfen tablodan en az bir oda işaretleyin veya seçimi kaldırıp kapsamla çalışın."
                });
            }

            // Otherwise the target rooms follow the order of the filtered ids, and ids that do not
            // belong to the current scope are dropped.
            var targetRooms = (filterResult.Item2
                ? scopedRooms
                : targetRoomIds.Where(scopeRoomMap.ContainsKey).Select(id => scopeRoomMap[id]).ToList());

            // Selecting and framing rooms return before the report is collected and before options
            // are saved to config.
            if (act == "select_rooms")
            {
                var selectionIds = targetRooms.Select(r => r.Id).ToList();
                if (selectionIds.Count == 0)
                {
                    return Json.Dumps(new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = "Revit'te seçilecek yerleşik oda bulunamadı."
                    });
                }
                // The null-conditional calls leave the selection untouched when there is no UI
                // document.
                uidoc?.Selection.SetElementIds(selectionIds);
                uidoc?.ShowElements(selectionIds);
                return Json.Dumps(new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["sub_action"] = act,
                    ["message"] = string.Format(CultureInfo.InvariantCulture, "{0} oda Revit modelinde seçildi.", selectionIds.Count)
                });
            }

            if (act == "sectionbox")
            {
                var ids = targetRooms.Select(r => r.Id).ToList();
                if (ids.Count == 0)
                {
                    return Json.Dumps(new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = "3B Kesit kutusu için oda bulunamadı."
                    });
                }
                // The reply's ok value comes from FrameRoomsInSectionBox rather than always being
                // true.
                bool ok = RoomMaterialService.FrameRoomsInSectionBox(uidoc, doc, ids);
                return Json.Dumps(new Dictionary<string, object>
                {
                    ["ok"] = ok,
                    ["sub_action"] = act,
                    ["message"] = ok
                        ? "3B Kesit kutusu seçili odalara göre ayarlandı."
                        : "3B görünüm veya kesit sınırı oluşturulamadı."
                });
            }

            // These actions refuse to run on an empty room set. The other actions continue and
            // render an empty report.
            if (targetRooms.Count == 0 && (act == "write_comments" || act == "export_csv" || act == "export_xlsx" || act == "export_html"))
            {
                throw new InvalidOperationException("Seçilen kapsamda veya seçili satırlarda oda yok; işlem yapılmadı.");
            }

            // Progress here fills 0–70. For example, room 7 of 10 gives round(49.0) = 49. The
            // later export and write steps report from 82 upward.
            var data = RoomMaterialService.CollectReport(
                doc,
                targetRooms,
                incArea,
                incVol,
                incElem,
                incMat,
                (current, total, message) =>
                {
                    ctx.ReportProgress(
                        (int)Math.Round(70.0 * current / Math.Max(1, total)),
                        100,
                        message);
                },
                isCancelledFunc,
                incOpenings,
                incBreakdown,
                incFinishSchedule,
                incSkirting,
                skirtingMm);

            if (data == null)
            {
                data = new Dictionary<string, object>();
                data["headers"] = RoomMaterialMath.BuildStudioReportHeaders(incArea, incVol, incElem, incMat, incBreakdown, incFinishSchedule, incSkirting);
                data["rows"] = new List<IDictionary<string, object>>();
            }

            // Checked after collection so that a cancelled run throws before the config save and
            // before any file or parameter write. ExecuteStudioAction turns this exception into
            // the cancelled reply.
            if (isCancelledFunc())
            {
                throw new OperationCanceledException("Oda malzeme analizi iptal edildi; model değiştirilmedi.");
            }

            // These config keys are the ones RenderInitialHtml reads. Levels are stored as the ids
            // resolved above, and the skirting height uses invariant "G" formatting, so 12.5 is
            // saved as "12.5" whatever the locale.
            var cfg = UserConfig.GetSection(ConfigSectionName);
            cfg.Set("mode", scopeMode);
            cfg.Set("level_ids", string.Join(",", scopeLevelIds.Select(id => Ids.Text(id))));
            cfg.Set("include_area", incArea);
            cfg.Set("include_volume", incVol);
            cfg.Set("include_elements", incElem);
            cfg.Set("include_materials", incMat);
            cfg.Set("deduct_openings", incOpenings);
            cfg.Set("include_breakdown", incBreakdown);
            cfg.Set("include_finish_schedule", incFinishSchedule);
            cfg.Set("include_skirting", incSkirting);
            cfg.Set("skirting_height_mm", skirtingMm.ToString("G", CultureInfo.InvariantCulture));
            cfg.Set("target_param", targetParam);
            cfg.Save();

            object rowsObj;
            // Counts report rows only when "rows" is an ICollection. Any other shape counts as 0
            // in the messages and in "room_count".
            int rowCount = (data.TryGetValue("rows", out rowsObj) && rowsObj is ICollection ? ((ICollection)rowsObj).Count : 0);

            // The dry run is built from the same target rooms and report data that are rendered
            // next. Setting "active_tab" makes that render open on the dry-run tab.
            if (act == "dryrun" || act == "dry_run" || act == "dryrun_write")
            {
                _lastDryRun = RoomMaterialService.BuildWriteDryRun(doc, targetRooms, data, targetParam);
                _uiState["active_tab"] = "dryrun";
            }

            // The report is rendered before the action branches, so exports and the page reload
            // use the same HTML. export_html writes this version, without the command deck.
            string rawHtmlContent = RoomMaterialMath.RenderMaterialCollectorHtmlString(data, null, null, "Oda Malzeme & CSI MasterFormat Raporu", lang, _lastDryRun, _uiState);
            var writableRoomParams = RoomMaterialService.CollectWritableRoomStringParameters(doc);
            string html = InjectCommandDeck(
                rawHtmlContent,
                scopeMode,
                currentLevels,
                incArea,
                incVol,
                incElem,
                incMat,
                allLevelNames,
                incOpenings,
                incBreakdown,
                incFinishSchedule,
                incSkirting,
                skirtingMm,
                writableRoomParams,
                targetParam,
                lang);

            string message;
            string exportPath = null;

            // The printable report is built from the collected data, not from the page HTML. Its
            // saved path is returned in the reply.
            if (act == "export_html_report")
            {
                ctx.ReportProgress(82, 100, en ? "Generating printable executive HTML report..." : "Yazdırılabilir yönetici HTML raporu hazırlanıyor...");
                string printableHtmlPath = HtmlReportBuilder.SaveAndOpenHtmlReport(
                    RoomMaterialReportHtml.BuildPrintableHtmlReport(data, lang, doc.Title),
                    "room_materials_executive_report",
                    null,
                    true,
                    en ? "Room Material Executive Report" : "Room Material Yönetici Raporu",
                    null, doc, uidoc, null);
                exportPath = printableHtmlPath;
                message = (en ? "Printable HTML report saved: " : "Yazdırılabilir HTML rapor kaydedildi: ") + Path.GetFileName(printableHtmlPath);
            }
            else if (act == "dryrun" || act == "dry_run" || act == "dryrun_write")
            {
                // _lastDryRun was set just above for these same actions, so its counts reflect
                // this run.
                message = en
                    ? $"Dry-Run ({targetParam}): {_lastDryRun.WillWrite} will write, {_lastDryRun.WillLeaveUnchanged} unchanged, {_lastDryRun.MissingOrReadOnly} read-only."
                    : $"Dry-Run ({targetParam}): {_lastDryRun.WillWrite} yazılacak, {_lastDryRun.WillLeaveUnchanged} değişmeyecek, {_lastDryRun.MissingOrReadOnly} salt okunur.";
            }
            else if (act == "export_csv" || act == "export_xlsx" || act == "export_html")
            {
                // For example, export_xlsx gives "xlsx" and an Excel filter, export_html gives
                // "html", and export_csv gives "csv".
                string extension = act == "export_xlsx" ? "xlsx" : (act == "export_html" ? "html" : "csv");
                string filter = act == "export_xlsx"
                    ? "Excel Workbook (*.xlsx)|*.xlsx"
                    : (act == "export_html" ? "HTML Raporu (*.html)|*.html" : "CSV (*.csv)|*.csv");
                string defaultFileName = "room_materials_report." + extension;

                string pathRaw = GetPayloadString(payload, "export_path", string.Empty);
                bool chooseFile = readFlag("choose_file", false);
                string destPath;
                // An explicit export_path wins over the file picker. It is made absolute, and a
                // missing parent folder is created first.
                if (!string.IsNullOrWhiteSpace(pathRaw))
                {
                    destPath = Path.GetFullPath(pathRaw);
                    string dir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                }
                else if (chooseFile)
                {
                    destPath = ReportExport.PickExportFile(
                        extension,
                        defaultFileName,
                        act == "export_xlsx" ? "Oda Malzeme Raporunu Excel (.xlsx) Olarak Kaydet" : (act == "export_html" ? "Oda Malzeme Raporunu HTML Olarak Kaydet" : "Oda Malzeme Raporunu CSV Olarak Kaydet"),
                        filter,
                        ConfigSectionName);
                    // An empty path from the picker means the user cancelled. The reply then has
                    // ok true with "cancelled", and nothing is written.
                    if (string.IsNullOrWhiteSpace(destPath))
                    {
                        return Json.Dumps(new Dictionary<string, object>
                        {
                            ["ok"] = true,
                            ["sub_action"] = act,
                            ["cancelled"] = true,
                            ["message"] = en ? "Export cancelled." : "Dışa aktarım kullanıcı tarafından iptal edildi."
                        });
                    }
                }
                else
                {
                    // With neither a path nor the picker, the file goes to the user "exports"
                    // folder under a name stamped with the local time, such as
                    // "20240101_093000"-style text from the format below.
                    string defaultName = ReportExport.BuildTimestampedExportFilename(
                        "room_materials_report",
                        extension,
                        DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
                    destPath = Path.Combine(UserConfig.UserDirectory("exports"), defaultName);
                }

                ctx.ReportProgress(82, 100, en ? "Writing material report file..." : "Malzeme raporu dosyaya yazılıyor...");
                if (act == "export_xlsx")
                {
                    RoomMaterialService.WriteExcelXlsx(destPath, data);
                }
                else if (act == "export_html")
                {
                    // Written as UTF-8 with a byte order mark.
                    File.WriteAllText(destPath, rawHtmlContent, new System.Text.UTF8Encoding(true));
                }
                else
                {
                    RoomMaterialService.WriteCsv(destPath, data);
                }
                exportPath = destPath;
                message = en
                    ? string.Format(CultureInfo.InvariantCulture, "{0} report saved: {1} ({2} rooms).", extension.ToUpperInvariant(), Path.GetFileName(destPath), rowCount)
                    : string.Format(CultureInfo.InvariantCulture, "{0} raporu kaydedildi: {1} ({2} oda).", extension.ToUpperInvariant(), Path.GetFileName(destPath), rowCount);
            }
            else if (act == "write_comments")
            {
                ctx.ReportProgress(82, 100, en ? $"Writing material summary to '{targetParam}'..." : $"Malzeme özeti '{targetParam}' parametresine yazılıyor...");
                // The write gets the rooms and data of this run, and its progress fills 82–98 with
                // truncation. For example, room 1 of 3 gives 82 + 5 = 87. The returned count feeds
                // the message.
                int written = RoomMaterialService.WriteSummaryToRoomParameter(
                    doc,
                    targetRooms,
                    data,
                    targetParam,
                    (c, t, m) => ctx.ReportProgress(82 + (int)(16.0 * c / Math.Max(1, t)), 100, m),
                    isCancelledFunc);
                message = en
                    ? string.Format(CultureInfo.InvariantCulture, "Wrote material summary to '{1}' on {0} room(s).", written, targetParam)
                    : string.Format(CultureInfo.InvariantCulture, "{0} odaya yüzey malzeme özeti '{1}' parametresine yazıldı.", written, targetParam);
            }
            else
            {
                message = en
                    ? string.Format(CultureInfo.InvariantCulture, "Room Material & CSI analysis refreshed: {0} rooms analyzed.", rowCount)
                    : string.Format(CultureInfo.InvariantCulture, "Oda malzeme & CSI analizi yenilendi: {0} oda analiz edildi.", rowCount);
            }

            // Every action that reaches this point returns the full page HTML in "reload_html"
            // together with the row count.
            var response = new Dictionary<string, object>
            {
                ["ok"] = true,
                ["sub_action"] = act,
                ["message"] = message,
                ["reload_html"] = html,
                ["room_count"] = rowCount
            };
            // The export path is sent under two keys, "export_path" and "path", with the same
            // value.
            if (!string.IsNullOrEmpty(exportPath))
            {
                response["export_path"] = exportPath;
                response["path"] = exportPath;
            }
            return Json.Dumps(response);
        }

        /// <summary>
        /// Shorter overload: opening deduction, breakdown, finish schedule and skirting are all on,
        /// the height is 100 mm, no target parameter list is given, the target is "Comments", and
        /// the language is Turkish.
        /// </summary>
        public static string InjectCommandDeck(string html, string currentScope, IReadOnlyList<string> selectedLevels, bool incArea, bool incVol, bool incElem, bool incMat, IReadOnlyList<string> allLevelNames)
        {
            return InjectCommandDeck(html, currentScope, selectedLevels, incArea, incVol, incElem, incMat, allLevelNames, true, true, true, true, 100.0, null, "Comments", "tr");
        }

        public static string InjectCommandDeck(string html, string currentScope, IReadOnlyList<string> selectedLevels, bool incArea, bool incVol, bool incElem, bool incMat, IReadOnlyList<string> allLevelNames, bool deductOpenings, bool incBreakdown, bool incFinishSchedule, bool incSkirting, double skirtingHeightMm = 100.0, IReadOnlyList<string> targetParameters = null, string selectedTargetParam = "Comments", string lang = "tr")
        {
            // BuildCommandDeckFragments supplies the deck markup (BodyHtml) and its script
            // (JsHtml). Both are inserted into the report HTML below.
            var fragments = RoomMaterialMath.BuildCommandDeckFragments(currentScope, selectedLevels, incArea, incVol, incElem, incMat, allLevelNames, deductOpenings, incBreakdown, incFinishSchedule, incSkirting, skirtingHeightMm, targetParameters, selectedTargetParam, lang);
            // The shim is defined only if the page has not defined veltavexStudioAction already.
            // It drops toolKey and btn and forwards only subAction and payload to the host bridge.
            string injectedJs = "<script>window.veltavexStudioAction = window.veltavexStudioAction || function(toolKey, subAction, payload, btn) {  if (window.__veltavexStudioAction) { window.__veltavexStudioAction(subAction, payload); }};\n" + fragments.JsHtml + "</script>";
            string injectedHtml = "<section id=\"prmToolSpecificStudioDeck\" data-prm-tool=\"room_materials\">" + fragments.BodyHtml + "</section>";
            // The CSS constant ends with "</head>", so replacing "</head>" with it places the
            // style block just before the head closes. Replace acts on every occurrence of the
            // tag.
            const string DeckCss = "<style id=\"prm-roommat-deck-css\">.deck{background:var(--prm-surface,#FFFFFF);border:1px solid var(--prm-border,#CBD5E1);border-left:4px solid #1763AB;border-radius:12px;padding:14px 18px;margin-bottom:16px;box-shadow:0 2px 8px rgba(15,23,42,0.04);}.deck-head{display:flex;justify-content:space-between;align-items:center;margin-bottom:10px;}.deck-title{display:flex;align-items:center;font-size:13.5px;font-weight:700;color:var(--prm-text,#0F172A);}.deck-sub{font-size:11.5px;color:var(--prm-muted,#64748B);margin-top:2px;}.deck-row{display:flex;flex-wrap:wrap;gap:14px;align-items:flex-end;}.deck-field{display:flex;flex-direction:column;gap:4px;}.deck-lbl{font-size:10.5px;font-weight:700;color:var(--prm-muted,#475569);text-transform:uppercase;}.deck-seg{display:inline-flex;border:1px solid var(--prm-border,#CBD5E1);border-radius:7px;overflow:hidden;}.deck-seg button{background:var(--prm-surface-alt,#F8FAFC);color:var(--prm-text,#334155);border:none;padding:6px 12px;font-size:11.5px;font-weight:600;cursor:pointer;}.deck-seg button.is-active{background:#1763AB;color:#FFFFFF;}.deck-actions{display:flex;gap:8px;align-items:center;margin-left:auto;}.deck-btn{display:inline-flex;align-items:center;background:#1763AB;color:#FFFFFF;border:none;border-radius:7px;padding:8px 12px;font-size:11.5px;font-weight:600;cursor:pointer;}.deck-btn.secondary{background:#0F766E;color:#FFFFFF;}.deck-btn.warn{background:#B45309;color:#FFFFFF;}.deck-btn.ghost{background:var(--prm-surface-alt,#F1F5F9);color:var(--prm-text,#334155);border:1px solid var(--prm-border,#CBD5E1);}.deck-chk{font-size:11.5px;color:var(--prm-text,#334155);display:inline-flex;align-items:center;gap:4px;cursor:pointer;}.prm-rm-dd{position:relative;display:inline-block;}.prm-rm-dd summary{list-style:none;user-select:none;}.prm-rm-dd summary::-webkit-details-marker{display:none;}.prm-rm-dd-menu{position:absolute;right:0;top:calc(100% + 4px);min-width:210px;z-index:40;background:var(--prm-surface,#FFFFFF);border:1px solid var(--prm-border,#CBD5E1);border-radius:9px;padding:6px;display:flex;flex-direction:column;gap:4px;box-shadow:0 8px 24px rgba(15,23,42,0.16);}.prm-rm-dd-menu .deck-btn{width:100%;justify-content:flex-start;border-color:transparent;}html.prm-dark .deck,html[data-theme='dark'] .deck{background:#111927 !important;border-color:#263449 !important;border-left-color:#3B82F6 !important;color:#F8FAFC !important;}html.prm-dark .deck-title,html[data-theme='dark'] .deck-title,html.prm-dark .deck-chk,html[data-theme='dark'] .deck-chk{color:#F8FAFC !important;}html.prm-dark .deck-sub,html[data-theme='dark'] .deck-sub,html.prm-dark .deck-lbl,html[data-theme='dark'] .deck-lbl{color:#94A3B8 !important;}html.prm-dark .deck-seg,html[data-theme='dark'] .deck-seg{border-color:#334155 !important;}html.prm-dark .prm-rm-dd-menu,html[data-theme='dark'] .prm-rm-dd-menu{background:#111927 !important;border-color:#334155 !important;}html.prm-dark .deck-seg button:not(.is-active),html[data-theme='dark'] .deck-seg button:not(.is-active),html.prm-dark .deck-btn.ghost,html[data-theme='dark'] .deck-btn.ghost,html.prm-dark .prm-rm-lvl-chip,html[data-theme='dark'] .prm-rm-lvl-chip{background:#172235 !important;color:#E2E8F0 !important;border-color:#334155 !important;}</style></head>";
            // For null or empty input, none of the markers below is found, so the result is only
            // the appended script.
            string raw = html ?? string.Empty;
            if (raw.Contains("</head>")) raw = raw.Replace("</head>", DeckCss);
            // The deck goes right before the KPI block. Without that block, it goes just after the
            // ">" that closes the opening body tag.
            if (raw.Contains("<div class=\"kpis\">")) raw = raw.Replace("<div class=\"kpis\">", injectedHtml + "<div class=\"kpis\">");
            else if (raw.Contains("<body")) { int bodyStart = raw.IndexOf('>', raw.IndexOf("<body", StringComparison.OrdinalIgnoreCase)); if (bodyStart >= 0) raw = raw.Substring(0, bodyStart + 1) + injectedHtml + raw.Substring(bodyStart + 1); }
            // The script is placed before "</body>", or appended at the end when that tag is
            // absent, so it runs after the deck markup exists.
            if (raw.Contains("</body>")) raw = raw.Replace("</body>", injectedJs + "</body>");
            else raw += injectedJs;
            return raw;
        }

        /// <summary>
        /// Maps Turkish labels and snake_case or short forms to "By Level", "All Rooms" or
        /// "Selected Rooms", ignoring case after trimming. Null becomes "All Rooms". Any other
        /// text, including the canonical names themselves, is returned trimmed and unchanged.
        /// </summary>
        private static string NormalizeScopeMode(string raw)
        {
            string value = (raw ?? "All Rooms").Trim();
            if (string.Equals(value, "Kata Göre", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "by_level", StringComparison.OrdinalIgnoreCase))
                return "By Level";
            if (string.Equals(value, "Tüm Odalar", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "all_rooms", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "all", StringComparison.OrdinalIgnoreCase))
                return "All Rooms";
            if (string.Equals(value, "Seçili Odalar", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "selected_rooms", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "selected", StringComparison.OrdinalIgnoreCase))
                return "Selected Rooms";
            return value;
        }

        /// <summary>
        /// A non-string sequence is read item by item. A single value is split on the unit
        /// separator, "|" or ",". Blank parts and the "__NONE__" marker are dropped. For example,
        /// "L1|L2, " gives ["L1", "L2"], and "__NONE__" gives an empty list.
        /// </summary>
        private static List<string> ExtractMultiValues(IDictionary<string, object> payload, string key)
        {
            var list = new List<string>();
            object v;
            if (payload == null || !payload.TryGetValue(key, out v) || v == null) return list;

            var enumerable = v as IEnumerable;
            if (enumerable != null && !(v is string))
            {
                foreach (var item in enumerable)
                {
                    string text = TurkishText.ToUnicode(item, true).Trim();
                    if (text.Length > 0 && !string.Equals(text, "__NONE__", StringComparison.Ordinal))
                    {
                        list.Add(text);
                    }
                }
                return list;
            }

            string raw = TurkishText.ToUnicode(v, true);
            if (string.Equals(raw.Trim(), "__NONE__", StringComparison.Ordinal)) return list;
            var parts = raw.Split(new[] { '\u001F', '|', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                string text = part.Trim();
                if (text.Length > 0 && !string.Equals(text, "__NONE__", StringComparison.Ordinal))
                {
                    list.Add(text);
                }
            }
            return list;
        }

        /// <summary>
        /// Tries the keys in order and stops at the first one that yields at least one id. Values
        /// that Ids.SafeValue maps to 0 or below are skipped, and repeated ids are kept once. For
        /// example, "12,12,x" gives one id, 12, and a signal of true.
        /// </summary>
        private static Tuple<bool, List<ElementId>> ExtractRowElementIds(IDictionary<string, object> payload)
        {
            if (payload == null) return Tuple.Create(false, new List<ElementId>());
            var keys = new[] { "selected_row_ids", "checked_ids", "element_ids" };
            bool hadSignal = false;
            var names = new List<ElementId>();
            var seen = new HashSet<long>();
            foreach (var key in keys)
            {
                object v;
                // Any present key with non-blank text sets the signal, even when none of its
                // values parse to an id.
                if (!payload.TryGetValue(key, out v) || v == null || TurkishText.ToUnicode(v, true).Trim().Length == 0) continue;
                hadSignal = true;
                foreach (var raw in ExtractMultiValues(payload, key))
                {
                    long value = Ids.SafeValue(raw, 0L);
                    if (value > 0L && seen.Add(value))
                        names.Add(Ids.Create(value));
                }
                if (names.Count > 0) break;
            }
            return Tuple.Create(hadSignal, names);
        }

        /// <summary>
        /// Accepts any finite number that is zero or greater, reading a comma as the decimal point.
        /// For example, "2,5" gives 2.5, while "-1", "NaN" and "1,000.5" (which becomes "1.000.5")
        /// give the fallback.
        /// </summary>
        private static double SafeParsePositiveDouble(string raw, double fallback)
        {
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            double parsed;
            if (double.TryParse(raw.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                && !double.IsNaN(parsed) && !double.IsInfinity(parsed) && parsed >= 0.0)
                return parsed;
            return fallback;
        }

        /// <summary>
        /// ShowDialog blocks until the classic window closes, which is why the reply for the
        /// classic action is sent only after it closes.
        /// </summary>
        private static void ShowClassicWindow(ToolLaunchContext ctx) =>
            new RoomMaterialWindow(ctx.Doc, ctx.UiDoc, ctx.UiDoc?.Selection?.GetElementIds(), ctx.MainWindowHandle).ShowDialog();

        /// <summary>
        /// The cancel check of the studio window hosting this handler. Where WPF cannot load there
        /// is no WPF application (as when Application.Current is null), and only the context cancels.
        /// </summary>
        private Func<bool> HostCancellation(ToolLaunchContext ctx)
        {
            // The WPF references sit in a separate method, so a missing WPF assembly fails when
            // that method is compiled. That failure is caught here as FileNotFoundException,
            // leaving only the context's cancel flag.
            try { return WindowCancellation(ctx); }
            catch (FileNotFoundException) { return () => ctx.IsCancelled; }
        }

        /// <summary>
        /// The studio window that hosts this exact handler instance is looked up once, when the
        /// check is created. With no WPF application or no matching window, only ctx.IsCancelled
        /// counts.
        /// </summary>
        private Func<bool> WindowCancellation(ToolLaunchContext ctx)
        {
            StudioWebViewWindow studio = null;
            var app = System.Windows.Application.Current;
            if (app != null)
            {
                studio = app.Windows.OfType<StudioWebViewWindow>().FirstOrDefault(window => ReferenceEquals(window.Handler, this));
            }

            return () =>
            {
                // Invoking an empty action at Background priority lets queued higher-priority
                // dispatcher work, such as input, run first, so a pending cancel click can set the
                // window's flag before it is read.
                System.Windows.Application.Current?.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                return ctx.IsCancelled || (studio?.IsOperationCancelled ?? false);
            };
        }

        /// <summary>
        /// Only a missing key or a null value gives the fallback. A present empty or blank value
        /// gives "", so callers that need a default must check for blank themselves, as targetParam
        /// does.
        /// </summary>
        private static string GetPayloadString(IDictionary<string, object> payload, string key, string fallback)
        {
            object value;
            if (payload != null && payload.TryGetValue(key, out value) && value != null)
                return TurkishText.ToUnicode(value, true).Trim();
            return fallback;
        }
    }
}
