/*
 * Drives a Revit category visibility studio: it renders the studio page and turns each UI
 * sub-action into a hide, unhide, reset, preview, undo, redo, export or profile operation.
 * RenderInitialHtml scans the document's categories and target views and wraps the matrix report
 * in a command deck. ExecuteStudioAction parses the payload, resolves target views and category
 * ids, asks RemoveCategoriesService to plan a change and then applies it. Each applied plan is
 * pushed onto an undo/redo history, and a dry-run plan is held until it is confirmed or replaced.
 * Settings, UI state, history and the pending dry run live in instance fields, so one handler
 * instance carries them across calls, and most responses embed a freshly rendered page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using static Veltavex.Shared.Core.PyText;

namespace Veltavex.Tools.RemoveCategories
{
    /// <summary>
    /// Holds per-instance studio state between calls. Every sub-action first merges payload values
    /// into the settings and UI state fields, and any action that changes visibility records its
    /// plan in the history so undo and redo can replay it.
    /// </summary>
    public sealed class RemoveCategoriesStudio : IStudioToolHandler
    {
        /// <summary>
        /// Stack of committed visibility plans. Undo and redo peek at a plan, apply it, and only
        /// then commit the move, so if the apply throws, the stack stays where it was.
        /// </summary>
        private readonly CategorySelectionPlan.VisibilityHistoryStack _history = new();
        /// <summary>
        /// Last known UI state (tab, filters, page, scroll). It is filled only through the
        /// UiStateKeys whitelist and is passed into every command deck render, so a reload restores
        /// the user's place.
        /// </summary>
        private readonly Dictionary<string, object?> _uiState = new(StringComparer.Ordinal);
        /// <summary>
        /// Tool settings with their defaults; keys compare case-insensitively. Payload values
        /// overwrite the string keys, and the four preset_* flags are stored as booleans. The
        /// values persist for the life of the handler instance.
        /// </summary>
        private readonly Dictionary<string, object?> _settings = new(StringComparer.OrdinalIgnoreCase)
        {
            ["target_scope"] = "active_view",
            ["preset"] = "clutter_clean",
            ["category_tab"] = "all",
            ["visibility_mode"] = "hide",
            ["profile_name"] = "studio_vg_profile",
            ["selected_profile"] = string.Empty,
            ["preset_imports"] = false,
            ["preset_analytical"] = false,
            ["preset_mep"] = false,
            ["preset_furniture"] = false,
        };
        /// <summary>
        /// Whitelist of UI state keys copied from payloads; any other key in a ui_state object is
        /// ignored.
        /// </summary>
        private static readonly string[] UiStateKeys = new[]
        {
            "active_tab", "category_tab", "search_query", "hidden_only", "target_search", "page", "scroll_y"
        };
        /// <summary>
        /// Plan built by the last dry-run preview and waiting for confirmation. Every branch that
        /// applies a change clears it, so a confirmation never applies a plan that predates later
        /// edits.
        /// </summary>
        private CategorySelectionPlan.VisibilityOperationPlan? _lastDryRunPlan;
        /// <summary>
        /// Summary of that pending plan, rendered in the command deck's preview area; it is cleared
        /// together with the plan.
        /// </summary>
        private Dictionary<string, object?>? _lastDryRunSummary;

        public string ToolId => "solve.remove_categories";

        /// <summary>
        /// Deck with no lock info, profiles, settings or stats, rendered through the overload below
        /// in Turkish.
        /// </summary>
        public static string BuildCommandDeckHtml()
        {
            return BuildCommandDeckHtml(lockInfo: null, savedProfiles: null, settings: null);
        }

        /// <summary>
        /// Passes a fixed "tr" language and no UI state, KPI stats or dry-run preview to the shared
        /// builder.
        /// </summary>
        public static string BuildCommandDeckHtml(
            IDictionary<string, object?>? lockInfo,
            IEnumerable<string>? savedProfiles,
            IDictionary<string, object?>? settings)
        {
            return CategorySelectionPlan.BuildStudioCommandDeckHtml(lockInfo, savedProfiles, settings, "tr", null, null, null);
        }

        /// <summary>
        /// Full form used by the studio itself; every argument is passed unchanged to
        /// CategorySelectionPlan.
        /// </summary>
        public static string BuildCommandDeckHtml(
            IDictionary<string, object?>? lockInfo,
            IEnumerable<string>? savedProfiles,
            IDictionary<string, object?>? settings,
            string lang,
            IDictionary<string, object?>? uiState,
            IDictionary<string, object?>? kpiStats,
            IDictionary<string, object?>? dryRunPreview)
        {
            return CategorySelectionPlan.BuildStudioCommandDeckHtml(
                lockInfo, savedProfiles, settings, lang, uiState, kpiStats, dryRunPreview);
        }

        /// <summary>
        /// Builds the whole studio page in stages and reports progress at 15, up to 50 during the
        /// scan, then at 55, 80 and 95 out of 100. BuildResponse also calls it for every response
        /// that asks for a reload, so each such response re-scans the document.
        /// </summary>
        public string RenderInitialHtml(Veltavex.Shared.Tools.ToolLaunchContext ctx)
        {
            string language = ThemeShell.GetUiLanguage();
            // Only an exact "en" (in any case) switches the text to English; every other language
            // value falls back to Turkish.
            bool isEn = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase);
            if (ctx?.Doc == null)
            {
                // Without a document, a bare message page is returned. It is still wrapped in a
                // command deck that shows saved profiles and current settings, but no lock info or
                // stats.
                string missingDoc = ThemeShell.EnhanceStudioHtmlForWebView(
                    $"<!DOCTYPE html><html><body><h2>{(isEn ? "No active Revit document." : "Aktif Revit dokümanı bulunamadı.")}</h2></body></html>",
                    "remove_categories",
                    BuildCommandDeckHtml(null, CategorySelectionPlan.ListSavedSelectionProfiles(), _settings, language, _uiState, null, _lastDryRunSummary));
                return missingDoc;
            }

            // Progress from the inventory scan is clamped to 50 so the later stages at 55, 80 and
            // 95 keep rising. A null scan message falls back to a generic one.
            ctx.ReportProgress(15, 100, isEn ? "Collecting categories and target views..." : "Model kategorileri ve görünümler toplanıyor...");

            (List<Dictionary<string, object?>> cats, List<Dictionary<string, object?>> targets) = RemoveCategoriesService.CollectStudioInventory(
                ctx.Doc,
                progress: (cur, tot, msg) => ctx.ReportProgress(Math.Min(50, cur), 100, msg ?? (isEn ? "Scanning categories & views..." : "Kategoriler ve görünümler taranıyor...")),
                isCancelled: () => ctx.IsCancelled);

            ctx.ReportProgress(55, 100, isEn ? "Inspecting active view template lock..." : "Görünüm şablon kilidi denetleniyor...");
            // Lock info tells whether the active view is controlled by a view template; it feeds
            // the deck's lock notice.
            Dictionary<string, object?> lockInfo = RemoveCategoriesService.InspectActiveViewTemplateLock(ctx.Doc);

            // Saved profile names are listed at render time, so the deck's profile picker matches
            // the selections folder as it is now.
            List<string> savedProfiles = CategorySelectionPlan.ListSavedSelectionProfiles();

            ctx.ReportProgress(80, 100, isEn ? "Building V/G category matrix..." : "V/G kategori matrisi oluşturuluyor...");
            // The matrix report returns a dictionary. Only its "html" entry is used, and a missing
            // or non-string value gives an empty body.
            Dictionary<string, object?> renderData = RemoveCategoriesService.RenderCategoryVisibilityHtmlReport(
                cats,
                targets,
                lang: language);

            // Counts categories whose active_state reads "Hidden" in any case; entries without the
            // key are not counted.
            int hiddenCat = cats.Count(c => c.TryGetValue("active_state", out object? s) && string.Equals(TurkishText.ToUnicode(s), "Hidden", StringComparison.OrdinalIgnoreCase));
            // Targets whose kind contains "Template" count as templates and the rest as plain
            // views. With 12 targets and 4 templates, view_targets below is 8; the Math.Max keeps
            // it from going negative.
            int templateTargets = targets.Count(t => t.TryGetValue("kind", out object? k) && TurkishText.ToUnicode(k).IndexOf("Template", StringComparison.OrdinalIgnoreCase) >= 0);
            // KPI stats for the deck. They include the current undo and redo depth, so the deck's
            // buttons reflect the history field at render time.
            var uiStats = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["total_categories"] = cats.Count,
                ["hidden_categories"] = hiddenCat,
                ["total_targets"] = targets.Count,
                ["template_targets"] = templateTargets,
                ["view_targets"] = Math.Max(0, targets.Count - templateTargets),
                ["undo_count"] = _history.UndoCount,
                ["redo_count"] = _history.RedoCount,
            };

            string renderedBody = renderData.TryGetValue("html", out object? htmlRaw) && htmlRaw is string htmlStr ? htmlStr : string.Empty;
            string studioBar = BuildCommandDeckHtml(lockInfo, savedProfiles, _settings, language, _uiState, uiStats, _lastDryRunSummary);
            ctx.ReportProgress(95, 100, isEn ? "Preparing Remove Categories Studio..." : "Remove Categories Studio hazırlanıyor...");
            // The body and the deck are merged into one WebView page under the "remove_categories"
            // tool key.
            string finalHtml = ThemeShell.EnhanceStudioHtmlForWebView(renderedBody, "remove_categories", studioBar);
            return finalHtml;
        }

        /// <summary>
        /// Dispatches one studio sub-action and returns a JSON response string. The steps run in
        /// order: the document is validated, settings and UI state are merged from the payload, and
        /// the action name is checked. Actions that need no target views run first; the rest
        /// resolve target views, read the template lock, and branch into preset, reset, dry-run or
        /// apply. Only OperationCanceledException is caught here, so other exceptions, such as an
        /// unknown action or preset, propagate to the caller.
        /// </summary>
        public string ExecuteStudioAction(Veltavex.Shared.Tools.ToolLaunchContext ctx, string subAction, IDictionary<string, object?> payload)
        {
            string isLang = ThemeShell.GetUiLanguage();
            bool isEn = string.Equals(isLang, "en", StringComparison.OrdinalIgnoreCase);
            // Picks the Turkish or English text for every message in this call.
            string Localize(string tr, string en) => isEn ? en : tr;

            try
            {
                // A null context skips validation and falls through to the no-document response
                // below.
                if (ctx != null)
                {
                    // Validation runs before the document is read, so its checks apply to every
                    // sub-action.
                    ctx.ValidateActiveDocument();
                }
                if (ctx?.Doc == null)
                {
                    return Json.Dumps(new Dictionary<string, object?>()
                    {
                        { "handled", true },
                        { "cmd", "tool_action" },
                        { "ok", false },
                        { "status_text", Localize("Aktif Revit dokümanı bulunamadı.", "No active Revit document found.") },
                        { "message", Localize("Aktif Revit dokümanı bulunamadı.", "No active Revit document found.") },
                    });
                }

                Document doc = ctx.Doc;
                // The UI document may be null. Only open_view requires it, and view refreshes skip
                // it when it is missing.
                Autodesk.Revit.UI.UIDocument? uiDoc = ctx.UiDoc;
                // Action names are trimmed and lower-cased, so " Apply " matches "apply".
                string action = (subAction ?? string.Empty).Trim().ToLowerInvariant();
                // A null payload becomes an empty case-insensitive dictionary, so the parsers
                // below need no null checks.
                payload ??= new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                // Settings and UI state are merged before the action is validated, so even a
                // rejected action updates them.
                PersistSettingsFromPayload(payload);
                UpdateUiState(payload);

                // Every accepted action name. Several are aliases of one another, such as undo and
                // studio_undo, and share a branch below.
                var validActions = new HashSet<string>(StringComparer.Ordinal) {
                    "audit", "refresh", "studio_undo", "undo", "studio_redo", "redo",
                    "export_csv", "export_xlsx", "export_html_report", "studio_save_profile", "save_profile",
                    "studio_load_profile", "load_profile", "studio_delete_profile", "delete_profile", "studio_apply_preset", "apply_preset", "preset_clutter",
                    "studio_preview", "preview", "dryrun", "dryrun_preview",
                    "apply_dryrun", "confirm_dryrun",
                    "studio_hide_categories", "hide_categories",
                    "studio_unhide_categories", "unhide_categories",
                    "studio_reset_categories", "reset_categories", "reset", "unhide_critical",
                    "target_active_template", "select_active_target", "open_view",
                    "apply", "run"
                };

                // An unknown name throws. The catch below handles only cancellation, so this
                // ArgumentException leaves the method.
                if (!validActions.Contains(action))
                {
                    throw new ArgumentException(Localize("Tanınmayan kategori görünürlük işlemi: ", "Unknown category visibility action: ") + action);
                }

                // open_view needs the UI document to switch the visible view. The id comes from
                // view_id, target_id or element_id, or else from the first positive target id.
                if (action == "open_view")
                {
                    if (uiDoc == null)
                    {
                        return BuildResponse(Localize("Aktif Revit kullanıcı arayüzü oturumu bulunamadı.", "No active Revit UIDocument."), ok: false);
                    }
                    long viewId = ExtractSinglePositiveViewId(payload);
                    // ExtractSinglePositiveViewId returns 0 when it finds nothing usable.
                    if (viewId <= 0)
                    {
                        return BuildResponse(Localize("Açılacak geçerli bir hedef görünüm seçilmedi.", "No valid target view selected."), ok: false);
                    }
                    // The UI language code is passed along so the service can word its result
                    // message.
                    string result = RemoveCategoriesService.OpenTargetView(uiDoc, viewId, isLang);
                    return BuildResponse(result, ok: true);
                }

                // Audit and refresh change nothing in the model. The response's reload re-renders
                // the page, and that re-render is what re-collects the inventory.
                if (action == "audit" || action == "refresh")
                {
                    ctx.ReportProgress(35, 100, Localize("Kategori ve görünüm envanteri yenileniyor...", "Refreshing category and view inventory..."));
                    var lock2 = RemoveCategoriesService.InspectActiveViewTemplateLock(doc);
                    // Only a boxed true counts as locked; a missing key or any other value means
                    // unlocked.
                    bool isLocked2 = lock2.TryGetValue("is_locked", out object? locked2) && locked2 is true;
                    // The lock note starts with a space because it is appended directly after the
                    // refresh sentence.
                    string msgLock = isLocked2
                        ? Localize($" Aktif görünüm '{TurkishText.ToUnicode(lock2.TryGetValue("template_name", out object? tn2) ? tn2 : "")}' şablonuyla kilitli.", $" Active view is locked by template '{TurkishText.ToUnicode(lock2.TryGetValue("template_name", out object? tn3) ? tn3 : "")}'.")
                        : string.Empty;

                    ctx.ReportProgress(85, 100, Localize("Rapor güncelleniyor...", "Updating report..."));
                    return BuildResponse(Localize($"Kategori ve görünüm envanteri güncellendi.", $"Category and view inventory refreshed.") + msgLock, reloadCtx: ctx, ok: true);
                }

                // Undo applies the top plan with restoreSnapshot set to true. Redo below applies
                // the same kind of plan with it set to false.
                if (action == "studio_undo" || action == "undo")
                {
                    if (!_history.CanUndo)
                    {
                        return BuildResponse(Localize("Geri alınacak (Undo) bir V/G işlemi bulunmuyor.", "No V/G operation available to undo."), ok: true);
                    }
                    ctx.ReportProgress(20, 100, Localize("Önceki kategori görünürlüğü geri yükleniyor...", "Restoring previous category visibility..."));
                    // The plan is only peeked at. CommitUndo runs after ApplyVisibility returns,
                    // so an exception during the apply keeps the entry undoable.
                    var op = _history.PeekUndo();
                    // Progress maps onto 20 to 85. For step 1 of 4, 65 * 1 / 4 = 16.25 rounds to
                    // 16, giving 36. Math.Max(1, tot) avoids dividing by zero when tot is 0.
                    int restored = RemoveCategoriesService.ApplyVisibility(
                        doc,
                        op,
                        restoreSnapshot: true,
                        progress: (cur, tot) => ctx.ReportProgress(20 + (int)Math.Round(65d * cur / Math.Max(1, tot)), 100, Localize($"Kategori görünürlüğü geri alınıyor ({cur}/{tot})...", $"Undoing category visibility ({cur}/{tot})...")),
                        isCancelled: () => ctx.IsCancelled);
                    _history.CommitUndo();
                    // The pending dry run was computed against the earlier visibility, so it is
                    // dropped.
                    _lastDryRunPlan = null;
                    _lastDryRunSummary = null;
                    // The view refresh only affects the display. Its failures are ignored, so they
                    // can't turn a finished undo into an error.
                    try { uiDoc?.RefreshActiveView(); } catch { }
                    ctx.ReportProgress(90, 100, Localize("Envanter yenileniyor...", "Refreshing inventory..."));
                    // TargetCount comes from the plan that was undone, so the message says how
                    // many views or templates it touched.
                    return BuildResponse(Localize($"Undo tamamlandı: {restored} kategori görünürlük ayarı ({op.TargetCount} görünüm/şablonda) eski haline döndürüldü.", $"Undo completed: {restored} category visibility setting(s) restored across {op.TargetCount} view(s)/template(s)."), reloadCtx: ctx, ok: true);
                }

                // Redo mirrors undo: it peeks at the redo plan, applies it forward, and commits
                // only after the apply returns.
                if (action == "studio_redo" || action == "redo")
                {
                    if (!_history.CanRedo)
                    {
                        return BuildResponse(Localize("Yinelenecek (Redo) bir V/G işlemi bulunmuyor.", "No V/G operation available to redo."), ok: true);
                    }
                    ctx.ReportProgress(20, 100, Localize("Kategori görünürlüğü yeniden uygulanıyor...", "Re-applying category visibility..."));
                    var op = _history.PeekRedo();
                    int redone = RemoveCategoriesService.ApplyVisibility(
                        doc,
                        op,
                        restoreSnapshot: false,
                        progress: (cur, tot) => ctx.ReportProgress(20 + (int)Math.Round(65d * cur / Math.Max(1, tot)), 100, Localize($"Kategori görünürlüğü yineleniyor ({cur}/{tot})...", $"Redoing category visibility ({cur}/{tot})...")),
                        isCancelled: () => ctx.IsCancelled);
                    _history.CommitRedo();
                    _lastDryRunPlan = null;
                    _lastDryRunSummary = null;
                    try { uiDoc?.RefreshActiveView(); } catch { }
                    ctx.ReportProgress(90, 100, Localize("Envanter yenileniyor...", "Refreshing inventory..."));
                    return BuildResponse(Localize($"Redo tamamlandı: {redone} kategori görünürlük ayarı ({op.TargetCount} görünüm/şablonda) yeniden uygulandı.", $"Redo completed: {redone} category visibility setting(s) re-applied across {op.TargetCount} view(s)/template(s)."), reloadCtx: ctx, ok: true);
                }

                // Writes a printable HTML report into the user's reports folder. The report is
                // built from a fresh scan, the lock info, the pending dry-run summary and the
                // history depth.
                if (action == "export_html_report")
                {
                    ctx.ReportProgress(25, 100, Localize("V/G matrisi taranıyor...", "Scanning V/G matrix..."));
                    (List<Dictionary<string, object?>> cats, List<Dictionary<string, object?>> targets) = RemoveCategoriesService.CollectStudioInventory(
                        doc,
                        progress: (cur, tot, msg) => ctx.ReportProgress(Math.Min(60, cur), 100, msg),
                        isCancelled: () => ctx.IsCancelled);

                    // The report captures the lock state at export time, separately from the
                    // page's own lock check.
                    var lock2 = RemoveCategoriesService.InspectActiveViewTemplateLock(doc);

                    ctx.ReportProgress(75, 100, Localize("Yazdırılabilir yönetici raporu oluşturuluyor...", "Generating printable executive HTML report..."));
                    // A document without a title is reported under a generic model name.
                    string executiveHtml = RemoveCategoriesReportHtml.Render(cats, targets, lock2, _lastDryRunSummary, _history.UndoCount, _history.RedoCount, doc.Title ?? "Revit BIM Model", isLang);

                    var now = DateTime.Now;
                    // The file name carries the local time to the second, formatted with the
                    // invariant culture so the calendar and digits don't depend on the user's
                    // culture.
                    string stamp = now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                    // Reports go to the user's "reports" directory; the matrix exports below go to
                    // "exports".
                    string reportPath = Path.Combine(UserConfig.UserDirectory("reports"), $"Remove_Categories_Executive_Report_{stamp}.html");
                    UserConfig.AtomicWrite(reportPath, executiveHtml);

                    ctx.ReportProgress(95, 100, Localize("Yazdırılabilir HTML rapor kaydedildi.", "Printable HTML report saved."));
                    return BuildResponse(Localize($"Yazdırılabilir HTML yönetici raporu kaydedildi: {reportPath}", $"Printable HTML executive report saved: {reportPath}"), ok: true, exportPath: reportPath);
                }

                // CSV and XLSX share one branch; only the extension and the format name passed to
                // ReportExport differ.
                if (action == "export_csv" || action == "export_xlsx")
                {
                    bool useXlsx = action == "export_xlsx";
                    string extension = useXlsx ? "xlsx" : "csv";
                    string format = useXlsx ? "Excel" : "CSV";

                    ctx.ReportProgress(25, 100, Localize("V/G kategori matrisi toplanıyor...", "Collecting V/G category matrix..."));
                    (List<Dictionary<string, object?>> cats, List<Dictionary<string, object?>> targets) = RemoveCategoriesService.CollectStudioInventory(
                        doc,
                        progress: (cur, tot, msg) => ctx.ReportProgress(Math.Min(55, cur), 100, msg),
                        isCancelled: () => ctx.IsCancelled);

                    ctx.ReportProgress(60, 100, Localize("Dışa aktarma raporu oluşturuluyor...", "Building export dataset..."));
                    // The export dataset is built from the same kind of inventory as the on-screen
                    // matrix.
                    Dictionary<string, object?> report = CategorySelectionPlan.BuildCategoryVisibilityExportReport(cats, targets);

                    var now = DateTime.Now;
                    string stamp = now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                    string targetPath = Path.Combine(UserConfig.UserDirectory("exports"), $"remove_categories_matrix_{stamp}.{extension}");

                    ctx.ReportProgress(85, 100, Localize("Dosya diske yazılıyor...", "Writing export file..."));
                    var result = ReportExport.ExportReport(report, targetPath, format);
                    // The exporter may report its own path; if it returns none, the requested path
                    // is shown instead.
                    string path = result.TryGetValue("path", out object? p) && p != null ? p.ToString() ?? targetPath : targetPath;

                    // The row count is read only when "rows" is a non-generic ICollection; any
                    // other shape reports 0 rows.
                    int rowCount = report.TryGetValue("rows", out object? rRaw) && rRaw is ICollection coll ? coll.Count : 0;
                    // The message names the format and the path that was actually written.
                    return BuildResponse(Localize($"{rowCount} satırlık V/G matrisi {(useXlsx ? "Excel (.xlsx)" : "CSV")} olarak dışa aktarıldı: {path}", $"Exported {rowCount} V/G matrix rows to {(useXlsx ? "Excel (.xlsx)" : "CSV")}: {path}"), ok: true, exportPath: path);
                }

                // Switches the saved target scope to active_and_template for later actions.
                // Nothing in the document changes here, and the message only says whether the
                // active view actually has a template.
                if (action == "target_active_template" || action == "select_active_target")
                {
                    var lock2 = RemoveCategoriesService.InspectActiveViewTemplateLock(doc);
                    bool isLocked2 = lock2.TryGetValue("is_locked", out object? locked2) && locked2 is true;
                    string tplName = TurkishText.ToUnicode(lock2.TryGetValue("template_name", out object? tn2) ? tn2 : string.Empty);
                    // The scope changes even when no template exists. active_and_template then
                    // resolves to just the active view.
                    _settings["target_scope"] = "active_and_template";
                    string msg = (isLocked2 && !string.IsNullOrEmpty(tplName))
                        ? Localize($"Hedef kapsam aktif şablona yönlendirildi: {tplName}.", $"Target scope updated to include active template: {tplName}.")
                        : Localize($"Aktif görünüm şablon kilidi taşımıyor; aktif görünüm hedeflendi.", $"Active view has no template lock; active view targeted.");
                    return BuildResponse(msg, reloadCtx: ctx, ok: true);
                }

                // Deletion falls back from selected_profile to profile_name, and an empty name is
                // refused before the delete is called.
                if (action == "studio_delete_profile" || action == "delete_profile")
                {
                    string selFile = GetString(payload, "selected_profile").Trim();
                    if (string.IsNullOrEmpty(selFile))
                    {
                        selFile = GetString(payload, "profile_name").Trim();
                    }
                    if (string.IsNullOrEmpty(selFile))
                    {
                        return BuildResponse(Localize("Silinecek bir JSON profili seçin.", "Select a JSON profile to delete."), ok: false);
                    }
                    // A false return means nothing was deleted. It is reported as not found,
                    // without a reload.
                    bool deleted = CategorySelectionPlan.DeleteSavedSelectionProfile(selFile);
                    return deleted
                        ? BuildResponse(Localize($"Kayıtlı JSON profili silindi: {selFile}", $"Deleted saved JSON profile: {selFile}"), reloadCtx: ctx, ok: true)
                        : BuildResponse(Localize($"Silinecek profil bulunamadı: {selFile}", $"Profile not found: {selFile}"), ok: false);
                }

                // Confirms the stored dry run. The same plan object is applied without being
                // recomputed, so it targets the views and categories chosen at preview time.
                if (action == "apply_dryrun" || action == "confirm_dryrun")
                {
                    // Without an earlier preview there is nothing stored to confirm.
                    if (_lastDryRunPlan == null)
                    {
                        return BuildResponse(Localize("Uygulanacak aktif Dry-Run önizlemesi yok. Önce 'Dry-Run Önizleme' çalıştırın.", "No active Dry-Run preview to apply. Run Dry-Run Preview first."), ok: false);
                    }
                    // An empty plan is discarded without touching the document or the history.
                    if (_lastDryRunPlan.Changes.Count == 0)
                    {
                        _lastDryRunPlan = null;
                        _lastDryRunSummary = null;
                        return BuildResponse(Localize("Dry-Run planında uygulanacak görünürlük değişikliği yok.", "Dry-Run plan contains zero visibility changes to apply."), reloadCtx: ctx, ok: true);
                    }

                    // The hide or unhide direction comes from the stored plan, not from the
                    // current settings.
                    bool isHide = _lastDryRunPlan.DesiredHidden;
                    ctx.ReportProgress(25, 100, isHide ? Localize("Onaylanan Dry-Run gizleme uygulanıyor...", "Applying confirmed Dry-Run hide plan...") : Localize("Onaylanan Dry-Run gösterme uygulanıyor...", "Applying confirmed Dry-Run unhide plan..."));
                    int applied = RemoveCategoriesService.ApplyVisibility(
                        doc,
                        _lastDryRunPlan,
                        restoreSnapshot: false,
                        progress: (cur, tot) => ctx.ReportProgress(25 + (int)Math.Round(60d * cur / Math.Max(1, tot)), 100, Localize($"Dry-Run uygulanıyor ({cur}/{tot})...", $"Applying Dry-Run ({cur}/{tot})...")),
                        isCancelled: () => ctx.IsCancelled);

                    // TargetCount is read before the plan field is cleared, because the message
                    // needs it afterwards.
                    int targets = _lastDryRunPlan.TargetCount;
                    // The plan is recorded only after ApplyVisibility returns, so the history
                    // holds only applied plans.
                    _history.RecordCommitted(_lastDryRunPlan);
                    _lastDryRunPlan = null;
                    _lastDryRunSummary = null;

                    try { uiDoc?.RefreshActiveView(); } catch { }
                    ctx.ReportProgress(90, 100, Localize("Envanter güncelleniyor...", "Refreshing inventory..."));
                    return BuildResponse(Localize($"Onaylanan Dry-Run uygulandı: {applied} kategori görünürlük ayarı ({targets} görünüm/şablonda) güncellendi.", $"Confirmed Dry-Run applied: {applied} category visibility setting(s) updated across {targets} view(s)/template(s)."), reloadCtx: ctx, ok: true);
                }

                // Category ids come from the first present key among these four, and target ids
                // from target_ids or target_views. The explicit-none flag marks an explicit
                // "__NONE__" that produced no ids.
                var (selectedIds, explicitNoneCats) = ParseSignedIdSelection(payload, "category_ids", "categories", "selected_row_ids", "element_ids");
                var (selectedIdsTargets, explicitNoneTargets) = ParseSignedIdSelection(payload, "target_ids", "target_views");

                // The scope comes from settings, which already reflect this payload, and is
                // lower-cased; a missing value means active_view.
                string targetScope = GetString(_settings, "target_scope", "active_view").Trim().ToLowerInvariant();
                // A truthy target_active_template flag widens a plain active_view scope to include
                // its template. The change applies to this call only and is not saved to settings.
                if (payload.TryGetValue("target_active_template", out object? raw4) && Truthy(raw4) && targetScope == "active_view")
                {
                    targetScope = "active_and_template";
                }

                // With selected_targets, every action that changes views needs at least one
                // checked target. Saving a profile doesn't touch views, so it is exempt.
                if (action != "studio_save_profile" && action != "save_profile" && targetScope == "selected_targets")
                {
                    // An explicit empty selection and an absent key both leave the target list
                    // empty, and both are refused here.
                    if (explicitNoneTargets || selectedIdsTargets.Count == 0)
                    {
                        return BuildResponse(Localize("Lütfen hedef görünümler tablosundan en az bir görünüm veya şablon işaretleyin.", "Check at least one view or template in the Targets table."), ok: false);
                    }
                }

                // Saves the checked categories as a JSON profile grouped by selection group. Only
                // ids that resolve to visibility-controllable categories in this document are
                // saved.
                if (action == "studio_save_profile" || action == "save_profile")
                {
                    // Saving needs at least one checked category row; the target check above was
                    // skipped for this action.
                    if (explicitNoneCats || selectedIds.Count == 0)
                    {
                        return BuildResponse(Localize("Kaydedilecek en az bir kategori satırı işaretleyin.", "Check at least one category row to save."), ok: false);
                    }
                    (List<Dictionary<string, object?>> catEntries, _) = ResolveCategoriesFromIds(doc, selectedIds);
                    // Checked ids can all fail to resolve, for example when none of them allows
                    // visibility control in the active view.
                    if (catEntries.Count == 0)
                    {
                        return BuildResponse(Localize("Seçilen kimlikler mevcut projede geçerli bir kategoriye karşılık gelmiyor.", "Selected IDs do not match valid categories in this document."), ok: false);
                    }

                    // An explicit profile_path must resolve inside the selections folder.
                    // Otherwise profile_name is normalised into a file name in that folder,
                    // defaulting to studio_vg_profile.
                    string profilePath = GetString(payload, "profile_path").Trim();
                    string fullPath;
                    if (!string.IsNullOrEmpty(profilePath))
                    {
                        string? resolvedPath = ResolvePathInSelectionsFolder(profilePath);
                        if (resolvedPath == null)
                        {
                            return BuildResponse(Localize("Profil yolu seçim klasörünün dışında olamaz.", "Profile path must be inside the selections folder."), ok: false);
                        }
                        fullPath = resolvedPath;
                    }
                    else
                    {
                        string baseName = CategorySelectionPlan.NormalizeSafeProfileFileName(GetString(payload, "profile_name", "studio_vg_profile").Trim(), "studio_vg_profile");
                        fullPath = Path.Combine(UserConfig.UserDirectory("selections"), baseName);
                    }

                    // Takes the entries of one group and keeps only the id, name and parent
                    // fields. The group key is dropped because the group becomes the JSON property
                    // name.
                    List<object?> ToGroup(string groupKey) => catEntries.Where(e => string.Equals(e["group"]?.ToString(), groupKey, StringComparison.Ordinal))
                        .Select(e => (object?)new Dictionary<string, object?>(StringComparer.Ordinal) {
                            { "id", e["id"] }, { "name", e["name"] }, { "parent_id", e["parent_id"] }, { "parent_name", e["parent_name"] } })
                        .ToList();

                    var payloadToSave = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["model_categories"] = ToGroup("model_categories"),
                        ["annotation_categories"] = ToGroup("annotation_categories"),
                        ["analytical_categories"] = ToGroup("analytical_categories"),
                        ["import_categories"] = ToGroup("import_categories"),
                    };
                    // The saved file becomes the selected profile, so a later load picks it by
                    // default.
                    Json.SaveFile(fullPath, payloadToSave);
                    _settings["selected_profile"] = Path.GetFileName(fullPath);
                    return BuildResponse(Localize($"Kategori profili kaydedildi ({catEntries.Count} kategori): {Path.GetFileName(fullPath)}", $"Category profile saved ({catEntries.Count} categories): {Path.GetFileName(fullPath)}"), reloadCtx: ctx, ok: true);
                }

                // Every action from here on needs real targets. An empty result, such as from an
                // unrecognised scope, stops them.
                List<View> targetViews = ResolveTargetViews(doc, targetScope, selectedIdsTargets);
                if (targetViews.Count == 0)
                {
                    return BuildResponse(Localize("Hedef görünüm veya şablon bulunamadı.", "No target views or templates found."), ok: false);
                }

                // Loading a profile hides every matched category in the target views and records
                // the change like any other apply.
                if (action == "studio_load_profile" || action == "load_profile")
                {
                    string explicitProfilePath = GetString(payload, "profile_path").Trim();
                    string profilePath;
                    // Profile sources are tried in this order: profile_path (confined to the
                    // selections folder), then selected_profile, then profile_name, then the first
                    // saved profile in the list.
                    if (!string.IsNullOrEmpty(explicitProfilePath))
                    {
                        string? resolvedPath = ResolvePathInSelectionsFolder(explicitProfilePath);
                        if (resolvedPath == null)
                        {
                            return BuildResponse(Localize("Profil yolu seçim klasörünün dışında olamaz.", "Profile path must be inside the selections folder."), ok: false);
                        }
                        profilePath = resolvedPath;
                    }
                    else
                    {
                        string selFile = GetString(payload, "selected_profile").Trim();
                        if (string.IsNullOrEmpty(selFile))
                        {
                            selFile = GetString(payload, "profile_name").Trim();
                        }
                        if (string.IsNullOrEmpty(selFile))
                        {
                            // When no name is given, the first entry in the saved profile list is
                            // loaded.
                            var availableProfiles = CategorySelectionPlan.ListSavedSelectionProfiles();
                            if (availableProfiles.Count == 0)
                            {
                                return BuildResponse(Localize("Yüklenecek kayıtlı JSON profili bulunamadı. Önce 'Profili Kaydet' ile kaydedin.", "No saved JSON profiles found. Save a profile first."), ok: false);
                            }
                            selFile = availableProfiles[0];
                        }
                        // Names taken from settings or the payload go through
                        // CategorySelectionPlan's profile path resolver, not through the folder
                        // check used for explicit paths.
                        profilePath = CategorySelectionPlan.ResolveSafeSelectionProfilePath(selFile);
                    }

                    // A missing file is reported by file name only, not by full path.
                    if (!File.Exists(profilePath))
                    {
                        return BuildResponse(Localize($"Seçim profili bulunamadı: {Path.GetFileName(profilePath)}", $"Profile not found: {Path.GetFileName(profilePath)}"), ok: false);
                    }
                    var fi = new FileInfo(profilePath);
                    // Files over 2 MB (2,097,152 bytes) are refused before they are read into
                    // memory.
                    if (fi.Length > 2 * 1024 * 1024)
                    {
                        return BuildResponse(Localize("Hata: Kategori seçim dosyası 2 MB sınırını aşıyor.", "Error: Selection file exceeds the 2 MB limit."), ok: false);
                    }
                    byte[] data = File.ReadAllBytes(profilePath);
                    // The bytes are parsed and matched against the categories available in this
                    // document; ResolveSelection reports the matched count and the skipped
                    // entries.
                    Dictionary<string, object?> loaded = CategorySelectionPlan.ParseSelectionBytes(data);
                    var availableCatalog = RemoveCategoriesService.BuildAvailableSelectionCatalog(doc);
                    CategorySelectionPlan.SelectionPlanResult resolve = CategorySelectionPlan.ResolveSelection(loaded, availableCatalog);

                    var tokens = new List<object?>();
                    // Matched tokens from every group are flattened into one list for PrepareHide.
                    foreach (string g in CategorySelectionPlan.AllGroups)
                    {
                        // Groups that are absent from the result or hold null are skipped.
                        if (resolve.Selected.TryGetValue(g, out HashSet<string> s) && s != null)
                        {
                            tokens.AddRange(s.Cast<object?>());
                        }
                    }

                    // A profile whose categories all miss this document is refused before any plan
                    // is built.
                    if (tokens.Count == 0)
                    {
                        return BuildResponse(Localize("Yüklenen profilde bu projeyle eşleşen kategori bulunamadı.", "No categories in the loaded profile match this document."), ok: false);
                    }

                    ctx.ReportProgress(30, 100, Localize("JSON profili kategori görünürlüğü hazırlanıyor...", "Preparing category visibility from JSON profile..."));
                    // hidden is always true here: loading a profile only hides categories.
                    CategorySelectionPlan.VisibilityOperationPlan loadPlan = RemoveCategoriesService.PrepareHide(
                        doc,
                        targetViews,
                        tokens,
                        progress: (cur, tot) => ctx.ReportProgress(30 + (int)Math.Round(15d * cur / Math.Max(1, tot)), 100, Localize($"Profil hazırlanıyor ({cur}/{tot})...", $"Preparing profile ({cur}/{tot})...")),
                        isCancelled: () => ctx.IsCancelled,
                        hidden: true);

                    int applied = 0;
                    // When every matched category is already hidden in every target, nothing is
                    // applied and no history entry is made, but the message still reports the
                    // matches.
                    if (loadPlan.Changes.Count > 0)
                    {
                        ctx.ReportProgress(45, 100, Localize("Profil görünürlük değişiklikleri uygulanıyor...", "Applying profile visibility changes..."));
                        applied = RemoveCategoriesService.ApplyVisibility(
                            doc,
                            loadPlan,
                            restoreSnapshot: false,
                            progress: (cur, tot) => ctx.ReportProgress(45 + (int)Math.Round(40d * cur / Math.Max(1, tot)), 100, Localize($"Profil kategorileri uygulanıyor ({cur}/{tot})...", $"Applying profile categories ({cur}/{tot})...")),
                            isCancelled: () => ctx.IsCancelled);

                        _history.RecordCommitted(loadPlan);
                        _lastDryRunPlan = null;
                        _lastDryRunSummary = null;
                        try { uiDoc?.RefreshActiveView(); } catch { }
                    }

                    ctx.ReportProgress(90, 100, Localize("Envanter yenileniyor...", "Refreshing inventory..."));
                    // Matched counts profile entries found in this document, applied counts the
                    // visibility settings changed, and skipped is the size of ResolveSelection's
                    // skipped list.
                    return BuildResponse(Localize($"Profil yüklendi ({Path.GetFileName(profilePath)}): {resolve.Matched} kategori eşleşti, {applied} görünürlük ayarı gizlendi ({resolve.Skipped.Count} atlandı).", $"Profile loaded ({Path.GetFileName(profilePath)}): {resolve.Matched} matched, {applied} visibility setting(s) hidden ({resolve.Skipped.Count} skipped)."), reloadCtx: ctx, ok: true);
                }

                // The lock banner is built only for the two scopes that start from the active
                // view.
                Dictionary<string, object?> lockInfo = RemoveCategoriesService.InspectActiveViewTemplateLock(doc);
                string warningBanner = string.Empty;
                if ((targetScope == "active_view" || targetScope == "active_and_template") && lockInfo.TryGetValue("is_locked", out object? raw) && raw is true)
                {
                    // The banner always uses the Turkish warning text from the lock info,
                    // HTML-escaped before it goes into the markup.
                    string warning = lockInfo.TryGetValue("warning_tr", out object? wRaw) ? TurkishText.ToUnicode(wRaw) : string.Empty;
                    warningBanner = $"<div class='rc-lock-banner'><svg width='16' height='16' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M8 2L14.5 13.5H1.5L8 2Z' stroke-linejoin='round'/><path d='M8 6.5V9.5M8 11.5V11.8' stroke-linecap='round'/></svg> {PyText.HtmlEscape(warning)}</div>";
                }

                // Applies a named preset: its category name tokens are matched against this
                // document, and the matches are hidden in the targets.
                if (action == "studio_apply_preset" || action == "apply_preset" || action == "preset_clutter")
                {
                    // preset_clutter forces clutter_clean. Otherwise the preset comes from the
                    // payload's preset, then role_preset, then the saved setting, with
                    // clutter_clean as the last default.
                    var presetId = action == "preset_clutter" ? "clutter_clean" : GetString(payload, "preset", GetString(payload, "role_preset", GetString(_settings, "preset", "clutter_clean"))).Trim();
                    // "clutter" and "none" are both treated as clutter_clean.
                    if (string.Equals(presetId, "clutter", StringComparison.OrdinalIgnoreCase) || string.Equals(presetId, "none", StringComparison.OrdinalIgnoreCase))
                    {
                        presetId = "clutter_clean";
                    }
                    var presetSpec = CategorySelectionPlan.ResolveRoleVgPreset(presetId);
                    if (presetSpec == null)
                    {
                        // An unknown preset id throws. The caller receives it as an error, since
                        // only cancellation is caught here.
                        throw new ArgumentException(Localize("Bilinmeyen kategori preseti: ", "Unknown category preset: ") + presetId);
                    }

                    string[] baseTokens = presetSpec.CategoriesToHide;
                    // The Turkish title is used in both languages.
                    string title = presetSpec.TitleTr;

                    // Matching covers categories and subcategories whose names fit the preset
                    // tokens.
                    var (tokensToHide, matchedCats) = MatchCategoriesByPresetTokens(doc, baseTokens);
                    // If nothing matches, the preset is refused without building a plan.
                    if (tokensToHide.Count == 0)
                    {
                        return BuildResponse(Localize($"Preset ({title}) için modelde eşleşen kategori bulunamadı.", $"No matching categories found for preset '{title}'."), ok: false);
                    }

                    ctx.ReportProgress(30, 100, Localize("Preset kategorileri eşleştiriliyor...", "Matching preset categories..."));
                    CategorySelectionPlan.VisibilityOperationPlan presetPlan = RemoveCategoriesService.PrepareHide(
                        doc,
                        targetViews,
                        tokensToHide,
                        progress: (cur, tot) => ctx.ReportProgress(30 + (int)Math.Round(15d * cur / Math.Max(1, tot)), 100, Localize($"Preset planlanıyor ({cur}/{tot})...", $"Planning preset ({cur}/{tot})...")),
                        isCancelled: () => ctx.IsCancelled,
                        hidden: true);

                    int applied = 0;
                    // Same pattern as the profile load: a plan is applied and recorded only when
                    // it has changes.
                    if (presetPlan.Changes.Count > 0)
                    {
                        ctx.ReportProgress(45, 100, Localize("Preset görünürlüğü uygulanıyor...", "Applying preset visibility..."));
                        applied = RemoveCategoriesService.ApplyVisibility(
                            doc,
                            presetPlan,
                            restoreSnapshot: false,
                            progress: (cur, tot) => ctx.ReportProgress(45 + (int)Math.Round(40d * cur / Math.Max(1, tot)), 100, Localize($"Preset kategorileri uygulanıyor ({cur}/{tot})...", $"Applying preset categories ({cur}/{tot})...")),
                            isCancelled: () => ctx.IsCancelled);

                        _history.RecordCommitted(presetPlan);
                        _lastDryRunPlan = null;
                        _lastDryRunSummary = null;
                        try { uiDoc?.RefreshActiveView(); } catch { }
                    }

                    ctx.ReportProgress(90, 100, Localize("Envanter yenileniyor...", "Refreshing inventory..."));
                    // The banner lists at most eight names. With 11 matches it shows the first
                    // eight followed by " (+3)".
                    string catList = string.Join(", ", matchedCats.Take(8));
                    if (matchedCats.Count > 8) catList += $" (+{matchedCats.Count - 8})";
                    string presetBanner = warningBanner + $"<div><b>{PyText.HtmlEscape(Localize("Uygulanan Preset", "Applied Preset"))}:</b> {PyText.HtmlEscape(title)} ({tokensToHide.Count} {PyText.HtmlEscape(Localize("kategori", "categories"))}: {PyText.HtmlEscape(catList)})<br/>" +
                                            $"<b>{PyText.HtmlEscape(Localize("Hedef", "Targets"))}:</b> {presetPlan.TargetCount} | <b>{PyText.HtmlEscape(Localize("Gizlenen", "Hidden"))}:</b> {applied} | <b>{PyText.HtmlEscape(Localize("Zaten Gizli", "Already Hidden"))}:</b> {presetPlan.Unchanged} | <b>{PyText.HtmlEscape(Localize("Şablon Kilitli", "Template-Locked"))}:</b> {presetPlan.TemplateLocked}</div>";

                    return BuildResponse(Localize($"Preset '{title}' uygulandı: {applied} kategori görünürlüğü gizlendi ({presetPlan.TargetCount} görünüm/şablon).", $"Preset '{title}' applied: {applied} category visibility setting(s) hidden across {presetPlan.TargetCount} view(s)/template(s)."), presetBanner, reloadCtx: ctx, ok: true);
                }

                // The visibility mode comes from settings, but a visibility_action in the payload
                // overrides it for this call only.
                string visibilityMode = GetString(_settings, "visibility_mode", "hide").Trim().ToLowerInvariant();
                if (payload.TryGetValue("visibility_action", out object? vaRaw) && vaRaw != null)
                {
                    // A null conversion keeps the mode read from settings.
                    visibilityMode = (Convert.ToString(vaRaw, CultureInfo.InvariantCulture) ?? visibilityMode).Trim().ToLowerInvariant();
                }

                // An apply or run with visibility mode reset is routed here, the same as the
                // explicit reset actions.
                if (action == "studio_reset_categories" || action == "reset_categories" || action == "reset" || action == "unhide_critical" || ((action == "apply" || action == "run") && visibilityMode == "reset"))
                {
                    // With checked rows, the reset unhides the resolved ids whether or not they
                    // are hidden now. Without checked rows, it gathers the categories hidden in
                    // the target views.
                    List<long> hiddenCatIds;
                    if (selectedIds.Count > 0)
                    {
                        (_, hiddenCatIds) = ResolveCategoriesFromIds(doc, selectedIds);
                    }
                    else
                    {
                        hiddenCatIds = RemoveCategoriesService.CollectHiddenCategoryIdsInTargets(doc, targetViews);
                    }

                    // When there is nothing to reset, the response is ok with no reload, and the
                    // page stays as it is.
                    if (hiddenCatIds.Count == 0)
                    {
                        return BuildResponse(Localize("Hedef görünümlerde sıfırlanacak (gizli) kategori bulunamadı.", "No hidden categories found to reset in target views."), ok: true);
                    }

                    ctx.ReportProgress(35, 100, Localize("Kategori sıfırlama planı hazırlanıyor...", "Preparing category reset plan..."));
                    // The reset reuses PrepareHide with hidden set to false, so it is planned and
                    // recorded like an unhide.
                    CategorySelectionPlan.VisibilityOperationPlan resetPlan = RemoveCategoriesService.PrepareHide(
                        doc,
                        targetViews,
                        hiddenCatIds.Cast<object?>(),
                        progress: (cur, tot) => ctx.ReportProgress(35 + (int)Math.Round(10d * cur / Math.Max(1, tot)), 100, Localize($"Sıfırlama planlanıyor ({cur}/{tot})...", $"Planning reset ({cur}/{tot})...")),
                        isCancelled: () => ctx.IsCancelled,
                        hidden: false);

                    int applied = 0;
                    // An all-visible selection applies nothing and records nothing.
                    if (resetPlan.Changes.Count > 0)
                    {
                        ctx.ReportProgress(45, 100, Localize("Gizli kategoriler yeniden açılıyor...", "Unhiding hidden categories..."));
                        applied = RemoveCategoriesService.ApplyVisibility(
                            doc,
                            resetPlan,
                            restoreSnapshot: false,
                            progress: (cur, tot) => ctx.ReportProgress(45 + (int)Math.Round(40d * cur / Math.Max(1, tot)), 100, Localize($"Kategoriler sıfırlanıyor ({cur}/{tot})...", $"Resetting categories ({cur}/{tot})...")),
                            isCancelled: () => ctx.IsCancelled);

                        _history.RecordCommitted(resetPlan);
                        _lastDryRunPlan = null;
                        _lastDryRunSummary = null;
                        try { uiDoc?.RefreshActiveView(); } catch { }
                    }

                    ctx.ReportProgress(90, 100, Localize("Envanter yenileniyor...", "Refreshing inventory..."));
                    return BuildResponse(Localize($"Sıfırlama (Reset) tamamlandı: {applied} kategori görünür hale getirildi ({resetPlan.TargetCount} görünüm/şablon).", $"Reset completed: {applied} category setting(s) unhidden across {resetPlan.TargetCount} view(s)/template(s)."), warningBanner, reloadCtx: ctx, ok: true);
                }

                // The preview aliases only build a plan; they never change the document.
                bool dryRun = action == "studio_preview" || action == "preview" || action == "dryrun" || action == "dryrun_preview";

                // Explicit hide and unhide actions fix the direction; apply, run and the previews
                // follow the visibility mode. A preview with mode reset therefore plans an unhide
                // of the checked rows.
                bool desiredHidden;
                if (action == "studio_unhide_categories" || action == "unhide_categories")
                {
                    desiredHidden = false;
                }
                else if (action == "studio_hide_categories" || action == "hide_categories")
                {
                    desiredHidden = true;
                }
                else
                {
                    // For apply, run and preview, an explicit "unhide" or "reset" unhides; any
                    // other mode hides.
                    desiredHidden = visibilityMode != "unhide" && visibilityMode != "reset";
                }

                // Final category ids, in order and without duplicates: checked rows that resolve
                // in this document come first, then the quick preset categories for apply, run and
                // preview. Checked ids that don't resolve are dropped.
                var sigCatIds = new List<long>();
                var sigCatSeen = new HashSet<long>();
                (List<Dictionary<string, object?>> parsedCatEntries, List<long> explicitCatIds) = ResolveCategoriesFromIds(doc, selectedIds);
                foreach (long cid in explicitCatIds)
                {
                    if (sigCatSeen.Add(cid)) sigCatIds.Add(cid);
                }

                // Explicit hide and unhide use only the checked rows. The quick preset checkboxes
                // add categories only for apply, run and preview.
                bool quickPresetAction = (action == "apply" || action == "run") || dryRun;
                if (quickPresetAction)
                {
                    foreach (long presetCid in CollectCheckedQuickPresetCategoryIds(doc, _settings))
                    {
                        if (sigCatSeen.Add(presetCid)) sigCatIds.Add(presetCid);
                    }
                }

                // An explicit "__NONE__" with no quick preset match gets a message that mentions
                // quick presets. An empty selection without that flag gets the plain message
                // below.
                if (explicitNoneCats && sigCatIds.Count == 0)
                {
                    return BuildResponse(Localize("Lütfen tablodan işlem yapılacak en az bir kategori satırı işaretleyin (veya hızlı preset seçin).", "Check at least one category row in the table (or select a quick preset)."), ok: false);
                }

                if (sigCatIds.Count == 0)
                {
                    return BuildResponse(Localize("Lütfen tablodan en az bir kategori satırı işaretleyin.", "Check at least one category row in the table."), ok: false);
                }

                ctx.ReportProgress(30, 100, Localize("Hedef görünümler için V/G değişiklikleri hesaplanıyor...", "Calculating V/G visibility changes for targets..."));
                // The plan separates real changes from unchanged, template-locked and unsupported
                // entries, which the summaries below report.
                CategorySelectionPlan.VisibilityOperationPlan plan = RemoveCategoriesService.PrepareHide(
                    doc,
                    targetViews,
                    sigCatIds.Cast<object?>(),
                    progress: (cur, tot) => ctx.ReportProgress(30 + (int)Math.Round(15d * cur / Math.Max(1, tot)), 100, Localize($"V/G planı analiz ediliyor ({cur}/{tot})...", $"Analyzing V/G plan ({cur}/{tot})...")),
                    isCancelled: () => ctx.IsCancelled,
                    hidden: desiredHidden);

                // A preview stores the plan and its summary instead of applying them; apply_dryrun
                // later applies exactly this plan.
                if (dryRun)
                {
                    ctx.ReportProgress(80, 100, Localize("Yapılandırılmış Dry-Run önizlemesi hazırlanıyor...", "Building structured Dry-Run preview..."));
                    // View names and kinds are keyed by UniqueId for the preview summary; invalid
                    // views are skipped.
                    var viewNames = new Dictionary<string, string>(StringComparer.Ordinal);
                    var viewClasses = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (View v in targetViews)
                    {
                        if (v != null && v.IsValidObject)
                        {
                            viewNames[v.UniqueId] = TurkishText.ToUnicode(v.Name);
                            viewClasses[v.UniqueId] = v.IsTemplate ? "View Template" : "View";
                        }
                    }

                    // Names come from the checked entries first, then from the document for quick
                    // preset ids.
                    var categoryNames = BuildCategoryNameLookup(doc, parsedCatEntries, sigCatIds);
                    _lastDryRunPlan = plan;
                    _lastDryRunSummary = CategorySelectionPlan.BuildDryRunPreviewSummary(
                        plan,
                        sigCatIds.Count,
                        viewNames,
                        viewClasses,
                        categoryNames,
                        isLang);
                    // Setting the saved tab to preview makes the reloaded page open on the
                    // preview.
                    _uiState["active_tab"] = "preview";

                    string actionWord = desiredHidden ? Localize("gizlenecek", "will be hidden") : Localize("gösterilecek", "will be unhidden");
                    // The code treats Unsupported as including the template-locked targets and
                    // subtracts them. With Unsupported 5 and TemplateLocked 3, the banner shows 2
                    // unsupported; Math.Max keeps the figure at 0 or more.
                    string dryHtml = warningBanner +
                        $"<div><b>{PyText.HtmlEscape(Localize("Dry-Run Önizleme", "Dry-Run Preview"))} ({sigCatIds.Count} {PyText.HtmlEscape(Localize("kategori", "categories"))}):</b> " +
                        $"{plan.TargetCount} {PyText.HtmlEscape(Localize("hedef içinde", "targets"))} <b>{plan.Changes.Count}</b> {PyText.HtmlEscape(Localize("değişiklik", "changes"))} ({actionWord}); " +
                        $"{plan.Unchanged} {PyText.HtmlEscape(Localize("zaten aynı durumda", "already set"))}, {plan.TemplateLocked} {PyText.HtmlEscape(Localize("şablon kilitli", "template-locked"))}, {Math.Max(0, plan.Unsupported - plan.TemplateLocked)} {PyText.HtmlEscape(Localize("desteklenmiyor", "unsupported"))}.</div>";

                    return BuildResponse(
                        Localize($"Dry-Run hazır: {plan.TargetCount} hedef içinde {plan.Changes.Count} değişiklik, {plan.Unchanged} aynı, {plan.TemplateLocked} şablon kilitli. Önizleme sekmesinden onaylayın.", $"Dry-Run ready: {plan.Changes.Count} change(s) across {plan.TargetCount} target(s), {plan.Unchanged} already set, {plan.TemplateLocked} template-locked. Review & confirm in Preview tab."),
                        dryHtml,
                        reloadCtx: ctx,
                        ok: true);
                }

                // total stays 0 when every category is already in the desired state. Nothing is
                // then applied or recorded, but the summary is still returned.
                int total = 0;
                if (plan.Changes.Count > 0)
                {
                    ctx.ReportProgress(45, 100, desiredHidden ? Localize("Kategoriler gizleniyor...", "Hiding categories...") : Localize("Kategoriler gösteriliyor...", "Unhiding categories..."));
                    total = RemoveCategoriesService.ApplyVisibility(
                        doc,
                        plan,
                        restoreSnapshot: false,
                        progress: (cur, tot) => ctx.ReportProgress(45 + (int)Math.Round(40d * cur / Math.Max(1, tot)), 100, desiredHidden ? Localize($"Kategoriler gizleniyor ({cur}/{tot})...", $"Hiding categories ({cur}/{tot})...") : Localize($"Kategoriler gösteriliyor ({cur}/{tot})...", $"Unhiding categories ({cur}/{tot})...")),
                        isCancelled: () => ctx.IsCancelled);

                    _history.RecordCommitted(plan);
                    _lastDryRunPlan = null;
                    _lastDryRunSummary = null;
                    try { uiDoc?.RefreshActiveView(); } catch { }
                }

                ctx.ReportProgress(90, 100, Localize("Envanter güncelleniyor...", "Refreshing inventory..."));
                string actionTextPost = desiredHidden ? Localize("gizlendi", "hidden") : Localize("gösterildi", "unhidden");
                // This summary shows Unsupported as one figure that includes the template-locked
                // targets.
                string postHtml = warningBanner +
                                  $"<div><b>{PyText.HtmlEscape(Localize("İşlem", "Action"))}:</b> {sigCatIds.Count} {PyText.HtmlEscape(Localize("seçili kategori", "selected categories"))} {actionTextPost}<br/>" +
                                  $"<b>{PyText.HtmlEscape(Localize("Hedef", "Targets"))}:</b> {plan.TargetCount} | <b>{PyText.HtmlEscape(Localize("Güncellenen", "Updated"))}:</b> {total} | " +
                                  $"<b>{PyText.HtmlEscape(Localize("Değişmeyen", "Unchanged"))}:</b> {plan.Unchanged} | <b>{PyText.HtmlEscape(Localize("Şablon Kilitli/Desteklenmeyen", "Template-Locked/Unsupported"))}:</b> {plan.Unsupported}</div>";

                return BuildResponse(Localize($"{total} kategori ayarı {plan.TargetCount} görünüm/şablonda {actionTextPost} (Değişmeyen: {plan.Unchanged}, Şablon Kilitli: {plan.TemplateLocked}).", $"{total} category setting(s) {actionTextPost} across {plan.TargetCount} view(s)/template(s) (Unchanged: {plan.Unchanged}, Template-Locked: {plan.TemplateLocked})."), postHtml, reloadCtx: ctx, ok: true);
            }
            catch (OperationCanceledException cx)
            {
                // Cancellation returns a response with cancelled set and no reload. The steps
                // after the throwing call, such as history commits, have not run, so the history
                // and the pending dry run keep their earlier values. An empty exception message
                // falls back to a generic one.
                string msg = string.IsNullOrWhiteSpace(cx.Message) ? Localize("İşlem kullanıcı tarafından iptal edildi.", "Operation cancelled by user.") : cx.Message;
                return Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["ok"] = false,
                    ["cancelled"] = true,
                    ["status_text"] = msg,
                    ["message"] = msg,
                    ["status_message_tr"] = msg,
                });
            }
        }

        /// <summary>
        /// Copies whitelisted UI state keys first from a nested ui_state object, then from the
        /// payload's top level, so a top-level value wins over a nested one. Null values never
        /// overwrite what is stored, and a ui_state that isn't a string-keyed dictionary is
        /// ignored.
        /// </summary>
        private void UpdateUiState(IDictionary<string, object?> payload)
        {
            if (payload.TryGetValue("ui_state", out object? rawState))
            {
                if (rawState is IDictionary<string, object?> dict)
                {
                    foreach (string key in UiStateKeys)
                    {
                        if (dict.TryGetValue(key, out object? val) && val != null)
                        {
                            _uiState[key] = val;
                        }
                    }
                }
            }

            foreach (string key in UiStateKeys)
            {
                if (payload.TryGetValue(key, out object? val) && val != null)
                {
                    _uiState[key] = val;
                }
            }
        }

        /// <summary>
        /// Looks for a scalar id under view_id, target_id and element_id, in that order, and takes
        /// the first positive one; lists under those keys are skipped. Otherwise it returns the
        /// first positive id from target_ids or target_views, or 0 when there is none.
        /// </summary>
        private static long ExtractSinglePositiveViewId(IDictionary<string, object?> payload)
        {
            foreach (string key in new[] { "view_id", "target_id", "element_id" })
            {
                // Strings are allowed even though they are enumerable; other enumerables are left
                // to the list parser below.
                if (payload.TryGetValue(key, out object? raw) && raw != null && (raw is string || raw is not IEnumerable))
                {
                    long value = Ids.SafeValue(raw);
                    if (value > 0)
                    {
                        return value;
                    }
                }
            }
            var parsed = ParseSignedIdSelection(payload, "target_ids", "target_views").Item1;
            return parsed.FirstOrDefault(id => id > 0);
        }

        /// <summary>
        /// Maps category keys to display names for the dry-run summary. Names from the resolved
        /// entries are used first. Ids still missing are looked up in the document, and ids whose
        /// lookup fails or has no name are left out.
        /// </summary>
        private static Dictionary<string, string> BuildCategoryNameLookup(
            Document doc,
            List<Dictionary<string, object?>> explicitEntries,
            List<long> allCategoryIds)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Dictionary<string, object?> e in explicitEntries)
            {
                string id = e.TryGetValue("id", out object? idRaw) && idRaw != null ? TurkishText.ToUnicode(idRaw) : string.Empty;
                string name = e.TryGetValue("name", out object? nameRaw) && nameRaw != null ? TurkishText.ToUnicode(nameRaw) : string.Empty;
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name))
                {
                    map[id] = name;
                }
            }

            foreach (long cid in allCategoryIds)
            {
                // Keys use the same CategoryKey format as the entries, so ids already named above
                // are not looked up again.
                string key = CategorySelectionPlan.CategoryKey(cid);
                if (!map.ContainsKey(key))
                {
                    try
                    {
                        Category cat = Category.GetCategory(doc, RemoveCategoriesService.CategoryElementId(cid));
                        if (cat != null && !string.IsNullOrEmpty(cat.Name))
                        {
                            map[key] = TurkishText.ToUnicode(cat.Name);
                        }
                    }
                    catch { }
                }
            }
            return map;
        }

        /// <summary>
        /// Builds the common JSON response: the status text in three fields, the current history
        /// state, optional summary HTML and export path, and a complete re-rendered page when
        /// reloadCtx is given. The history is read here, so the counts include changes made earlier
        /// in the same call.
        /// </summary>
        private string BuildResponse(string statusText, string? summaryHtml = null, Veltavex.Shared.Tools.ToolLaunchContext? reloadCtx = null, bool ok = true, string? exportPath = null)
        {
            var res = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["handled"] = true,
                ["cmd"] = "tool_action",
                ["ok"] = ok,
                ["status_text"] = statusText,
                ["message"] = statusText,
                ["status_message_tr"] = statusText,
                ["can_undo"] = _history.CanUndo,
                ["can_redo"] = _history.CanRedo,
                ["undo_count"] = _history.UndoCount,
                ["redo_count"] = _history.RedoCount,
            };

            // Empty strings are left out as well as null, so the client sees these keys only when
            // they have content.
            if (!string.IsNullOrEmpty(summaryHtml))
            {
                res["summary_html"] = summaryHtml;
            }
            if (!string.IsNullOrEmpty(exportPath))
            {
                res["export_path"] = exportPath;
            }
            if (reloadCtx != null)
            {
                // The reload re-runs RenderInitialHtml in full, including its inventory scan and
                // progress reporting.
                res["reload_html"] = RenderInitialHtml(reloadCtx);
            }

            return Json.Dumps(res);
        }

        /// <summary>
        /// Copies the six string settings from the payload, converted with the invariant culture.
        /// role_preset is used only when the payload has no preset key, and an empty or "none" role
        /// preset keeps the current preset. The four quick preset flags go through Truthy and are
        /// stored as booleans.
        /// </summary>
        private void PersistSettingsFromPayload(IDictionary<string, object?> payload)
        {
            foreach (string key in new[] { "target_scope", "preset", "category_tab", "visibility_mode", "profile_name", "selected_profile" })
            {
                if (payload.TryGetValue(key, out object? val) && val != null)
                {
                    _settings[key] = Convert.ToString(val, CultureInfo.InvariantCulture) ?? string.Empty;
                }
            }
            if (!payload.ContainsKey("preset") && payload.TryGetValue("role_preset", out object? rolePresetRaw) && rolePresetRaw != null)
            {
                var mapped = (Convert.ToString(rolePresetRaw, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                if (!string.IsNullOrEmpty(mapped) && !string.Equals(mapped, "none", StringComparison.OrdinalIgnoreCase))
                {
                    _settings["preset"] = mapped;
                }
            }
            foreach (string catKey in new[] { "preset_imports", "preset_analytical", "preset_mep", "preset_furniture" })
            {
                if (payload.TryGetValue(catKey, out object? val) && val != null)
                {
                    _settings[catKey] = Truthy(val);
                }
            }
        }

        /// <summary>
        /// Reads signed ids from the first key that holds a non-null, non-blank value; later keys
        /// are not read even when that value gives no ids. It accepts long, int, separated strings
        /// and nested enumerables. 0 and -1 are discarded, other negative ids are kept, and a
        /// duplicate keeps its first position. For "12, -5;0 -1 12" the result is [12, -5].
        /// </summary>
        private static (List<long> Ids, bool ExplicitNone) ParseSignedIdSelection(IDictionary<string, object?> payload, params string[] keys)
        {
            var result = new List<long>();
            var seen = new HashSet<long>();
            bool explicitNone = false;
            bool found = false;
            foreach (string k in keys)
            {
                if (!payload.TryGetValue(k, out object? raw) || raw == null) continue;
                if (raw is string sx && string.IsNullOrWhiteSpace(sx)) continue;
                found = true;
                void Add(object? rawVal)
                {
                    if (rawVal is null) return;
                    // Other scalar types, such as double, fall through every check and are
                    // ignored.
                    if (rawVal is long l) { if (l != 0 && l != -1 && seen.Add(l)) result.Add(l); return; }
                    if (rawVal is int i) { if (i != 0 && i != -1 && seen.Add(i)) result.Add(i); return; }
                    if (rawVal is string str)
                    {
                        // "__NONE__" only sets the flag. The returned ExplicitNone is true only
                        // when a key was found and no ids were collected, so ["__NONE__", 5] gives
                        // [5] and false.
                        if (string.Equals(str.Trim(), "__NONE__", StringComparison.OrdinalIgnoreCase)) { explicitNone = true; return; }
                        foreach (string tok in str.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (long.TryParse(tok.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long val) && val != 0 && val != -1 && seen.Add(val)) result.Add(val);
                        }
                        return;
                    }
                    // Strings are handled above, so only real collections recurse here, element by
                    // element.
                    if (rawVal is IEnumerable ie) { foreach (object? ii in ie) Add(ii); }
                }
                Add(raw);
                break;
            }
            return (result, found && result.Count == 0 && explicitNone);
        }

        /// <summary>
        /// Turns a target scope into views. selected_targets uses the checked ids. active_template
        /// gives the active view's template, or the active view when it has none. active_view,
        /// active_and_template and views_and_templates start from the active view, and the last two
        /// add its template. templates and views use checked ids filtered by kind, falling back to
        /// every template or view in the document; all_templates and all_views take every one. Any
        /// other scope gives an empty list.
        /// </summary>
        private static List<View> ResolveTargetViews(Document doc, string targetScope, List<long> selectedIds)
        {
            var views = new List<View>();
            // Sheets, browsers, schedules, reports, and internal or undefined views are dropped
            // from both the id lookup and the collector.
            var excludedTypes = new HashSet<ViewType> { ViewType.DrawingSheet, ViewType.ProjectBrowser, ViewType.SystemBrowser, ViewType.Internal, ViewType.Undefined, ViewType.Schedule, ViewType.ColumnSchedule, ViewType.PanelSchedule, ViewType.Report };

            // selected_targets ignores whether a view is a template; only excluded types and
            // invalid ids are dropped.
            if (targetScope == "selected_targets")
            {
                return ResolveViewsFromIds(null);
            }

            if (targetScope == "active_template")
            {
                View active = doc.ActiveView;
                if (active != null && active.IsValidObject)
                {
                    try
                    {
                        ElementId tplId = active.ViewTemplateId;
                        // Only a positive id is treated as an assigned template.
                        if (tplId != null && Ids.SignedValue(tplId) > 0)
                        {
                            if (doc.GetElement(tplId) is View tplView && tplView.IsValidObject)
                            {
                                views.Add(tplView);
                                return views;
                            }
                        }
                    }
                    catch { }
                    // Reached when the active view has no usable template or reading the template
                    // failed; the active view itself then becomes the target.
                    views.Add(active);
                }
                return views;
            }

            if (targetScope == "active_view" || targetScope == "active_and_template" || targetScope == "views_and_templates")
            {
                // views_and_templates uses checked ids when any of them resolve; otherwise it
                // falls back to the active view and its template.
                if (targetScope == "views_and_templates" && selectedIds.Count > 0)
                {
                    var selected = ResolveViewsFromIds(null);
                    if (selected.Count > 0) return selected;
                }

                View active = doc.ActiveView;
                if (active != null && active.IsValidObject)
                {
                    views.Add(active);
                    if (targetScope == "active_and_template" || targetScope == "views_and_templates")
                    {
                        try
                        {
                            ElementId tplId = active.ViewTemplateId;
                            if (tplId != null && Ids.SignedValue(tplId) > 0)
                            {
                                if (doc.GetElement(tplId) is View tplView && tplView.IsValidObject)
                                {
                                    views.Add(tplView);
                                }
                            }
                        }
                        catch { }
                    }
                }
                return views;
            }

            // With checked ids, templates and views keep only views of the matching kind. If none
            // match, the whole-document collection below runs instead.
            if (targetScope == "templates" && selectedIds.Count > 0)
            {
                var selected = ResolveViewsFromIds((View v) => v.IsTemplate);
                if (selected.Count > 0) return selected;
            }
            if (targetScope == "views" && selectedIds.Count > 0)
            {
                var selected = ResolveViewsFromIds((View v) => !v.IsTemplate);
                if (selected.Count > 0) return selected;
            }

            // Plain templates and views without a usable selection fall back to the all_templates
            // and all_views behaviour.
            bool wantTemplates = targetScope == "all_templates" || targetScope == "templates";
            bool wantViews = targetScope == "all_views" || targetScope == "views";

            // Walks every View in the document, applying the exclusion list and the choice between
            // templates and views.
            foreach (Element elem in new FilteredElementCollector(doc).OfClass(typeof(View)))
            {
                if (elem is View view && view.IsValidObject)
                {
                    try
                    {
                        if (excludedTypes.Contains(view.ViewType)) continue;
                        if (wantTemplates && view.IsTemplate)
                            views.Add(view);
                        else if (wantViews && !view.IsTemplate)
                            views.Add(view);
                    }
                    catch { }
                }
            }
            return views;

            // Resolves checked ids to valid, non-excluded views that pass the optional filter.
            // Non-positive ids, and ids whose lookup throws, are skipped.
            List<View> ResolveViewsFromIds(Func<View, bool>? filter = null)
            {
                var res = new List<View>();
                foreach (long id in selectedIds)
                {
                    if (id > 0)
                    {
                        try
                        {
                            if (doc.GetElement(Ids.Create(id)) is View v && v.IsValidObject && !excludedTypes.Contains(v.ViewType))
                            {
                                if (filter == null || filter(v))
                                {
                                    res.Add(v);
                                }
                            }
                        }
                        catch { }
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// Keeps only selected ids that are visibility-controllable categories or subcategories
        /// with a selection group, in document category order rather than selection order.
        /// Subcategories take their parent's group and record the parent's key and name. When a
        /// parent is filtered out, its subcategories are skipped too, and ids with no match are
        /// dropped without notice.
        /// </summary>
        private static (List<Dictionary<string, object?>> Entries, List<long> Ids) ResolveCategoriesFromIds(Document doc, List<long> selectedIds)
        {
            var entries = new List<Dictionary<string, object?>>();
            var validIds = new List<long>();
            var idSet = new HashSet<long>(selectedIds);
            // No selection, or no category list, returns two empty lists.
            if (idSet.Count == 0 || doc.Settings?.Categories == null) return (entries, validIds);

            foreach (Category cat in doc.Settings.Categories)
            {
                if (cat == null) continue;
                bool allowsVis = false;
                // Visibility control is judged against the active view; a check that throws counts
                // as not allowed.
                try { allowsVis = cat.get_AllowsVisibilityControl(doc.ActiveView); } catch { allowsVis = false; }
                if (!allowsVis) continue;

                string? groupKey = RemoveCategoriesService.ResolveSelectionGroupKey(cat);
                // Categories without a selection group are skipped, together with their
                // subcategories.
                if (groupKey == null) continue;

                long catId = Ids.SignedValue(cat.Id);
                // 0 and -1 are rejected here as well, matching the parser's rules.
                if (catId == 0 || catId == -1) continue;

                string catName = TurkishText.ToUnicode(cat.Name);
                if (idSet.Contains(catId))
                {
                    validIds.Add(catId);
                    entries.Add(new Dictionary<string, object?>(StringComparer.Ordinal) { { "group", groupKey }, { "id", CategorySelectionPlan.CategoryKey(catId) }, { "name", catName }, { "parent_id", null }, { "parent_name", null } });
                }
                // Subcategory failures are swallowed per category, so one failing category doesn't
                // stop the scan.
                try
                {
                    if (cat.SubCategories != null && !cat.SubCategories.IsEmpty)
                    {
                        foreach (Category sub in cat.SubCategories)
                        {
                            if (sub != null)
                            {
                                long subId = Ids.SignedValue(sub.Id);
                                if (subId != 0 && subId != -1 && idSet.Contains(subId))
                                {
                                    validIds.Add(subId);
                                    entries.Add(new Dictionary<string, object?>(StringComparer.Ordinal) { { "group", groupKey }, { "id", CategorySelectionPlan.CategoryKey(subId) }, { "name", TurkishText.ToUnicode(sub.Name) }, { "parent_id", CategorySelectionPlan.CategoryKey(catId) }, { "parent_name", catName } });
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            return (entries, validIds);
        }

        /// <summary>
        /// Collects ids and display names of categories and subcategories whose names match the
        /// preset tokens, without duplicate ids. Subcategories are matched with their parent's name
        /// as context, and their display names join parent and child with ›. Unlike
        /// ResolveCategoriesFromIds, no selection group is required.
        /// </summary>
        private static (List<object?> TokensToHide, List<string> MatchedNames) MatchCategoriesByPresetTokens(Document doc, IEnumerable<string> presetTokens)
        {
            var tokens = new List<object?>();
            var names = new List<string>();
            var seen = new HashSet<long>();
            // A null token list behaves like an empty one and returns no matches.
            List<string> dynamicTokens = presetTokens?.ToList() ?? Enumerable.Empty<string>().ToList();
            if (doc.Settings?.Categories == null || dynamicTokens.Count == 0) return (tokens, names);

            foreach (Category cat in doc.Settings.Categories)
            {
                if (cat == null) continue;
                bool allowsVis = false;
                try { allowsVis = cat.get_AllowsVisibilityControl(doc.ActiveView); } catch { allowsVis = false; }
                if (!allowsVis) continue;

                string catName = TurkishText.ToUnicode(cat.Name);
                long catId = Ids.SignedValue(cat.Id);

                // Top-level categories are matched with an empty parent name.
                if (CategorySelectionPlan.MatchCategoryNameToPresetTokens(catName, string.Empty, dynamicTokens) && seen.Add(catId))
                {
                    tokens.Add(catId);
                    names.Add(catName);
                }

                try
                {
                    if (cat.SubCategories != null && !cat.SubCategories.IsEmpty)
                    {
                        foreach (Category sub in cat.SubCategories)
                        {
                            if (sub != null)
                            {
                                string subName = TurkishText.ToUnicode(sub.Name);
                                long subId = Ids.SignedValue(sub.Id);
                                if (CategorySelectionPlan.MatchCategoryNameToPresetTokens(subName, catName, dynamicTokens) && seen.Add(subId))
                                {
                                    tokens.Add(subId);
                                    names.Add($"{catName} › {subName}");
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            return (tokens, names);
        }

        /// <summary>
        /// Turns the four quick preset flags into category ids: imports and analytical by selection
        /// group, MEP and furniture by name tokens. Only top-level categories are checked, and when
        /// no flag is set the empty list returns without a scan.
        /// </summary>
        private static List<long> CollectCheckedQuickPresetCategoryIds(Document doc, IDictionary<string, object?> settings)
        {
            var ids = new List<long>();
            var seen = new HashSet<long>();
            if (doc.Settings?.Categories == null) return ids;

            bool preImports = settings.TryGetValue("preset_imports", out object? rawI) && Truthy(rawI);
            bool preAnalytical = settings.TryGetValue("preset_analytical", out object? rawA) && Truthy(rawA);
            bool preMep = settings.TryGetValue("preset_mep", out object? rawM) && Truthy(rawM);
            bool preFurniture = settings.TryGetValue("preset_furniture", out object? rawF) && Truthy(rawF);
            if (!preImports && !preAnalytical && !preMep && !preFurniture) return ids;

            List<string> dynamicTokens = new();
            if (preMep)
            {
                // The MEP tokens include both English and Turkish category names, so models in
                // either language can match.
                dynamicTokens.AddRange(new[] { "Ducts", "Pipes", "Conduits", "Cable Trays", "Mechanical Equipment", "Plumbing Fixtures", "Electrical Equipment", "Electrical Fixtures", "Flex Ducts", "Flex Pipes", "Duct Fittings", "Pipe Fittings", "Sprinklers", "Kanallar", "Borular", "Mekanik Ekipman", "Sıhhi Tesisat", "Elektrik" });
            }
            if (preFurniture)
            {
                dynamicTokens.AddRange(CategorySelectionPlan.ClutterKeywords);
            }

            foreach (Category cat in doc.Settings.Categories)
            {
                if (cat == null) continue;
                bool allowsVis = false;
                try { allowsVis = cat.get_AllowsVisibilityControl(doc.ActiveView); } catch { allowsVis = false; }
                if (!allowsVis) continue;

                string? groupKey = RemoveCategoriesService.ResolveSelectionGroupKey(cat);
                long catId = Ids.SignedValue(cat.Id);
                string catName = TurkishText.ToUnicode(cat.Name);

                // A category qualifies when any enabled flag matches it, and each id is added
                // once.
                bool match = (preImports && groupKey == "import_categories") ||
                             (preAnalytical && groupKey == "analytical_categories") ||
                             (dynamicTokens.Count > 0 && CategorySelectionPlan.MatchCategoryNameToPresetTokens(catName, string.Empty, dynamicTokens));

                if (match && seen.Add(catId))
                {
                    ids.Add(catId);
                }
            }
            return ids;
        }

        /// <summary>
        /// Resolves a profile path against the selections folder and returns the full path only if
        /// it stays inside that folder; otherwise it returns null. A rooted path replaces the base
        /// in Path.Combine, and ".." segments are collapsed by GetFullPath, so both cases are
        /// caught by the prefix test.
        /// </summary>
        private static string? ResolvePathInSelectionsFolder(string path)
        {
            string baseDir = Path.GetFullPath(UserConfig.UserDirectory("selections"));
            // The trailing separator keeps a sibling folder whose name merely starts with the same
            // text, such as selections2, from passing.
            string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir, path));
            // The comparison ignores case.
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>
        /// Reads a dictionary value as text using the invariant culture; a missing key, a null
        /// value or a null dictionary gives the fallback.
        /// </summary>
        private static string GetString(IDictionary<string, object?>? dict, string key, string fallback = "")
        {
            if (dict != null && dict.TryGetValue(key, out object? raw) && raw != null)
            {
                return Convert.ToString(raw, CultureInfo.InvariantCulture) ?? fallback;
            }
            return fallback;
        }
    }
}
