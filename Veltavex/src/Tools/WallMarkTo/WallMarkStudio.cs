/*
 * Works on the walls of a Revit document in two modes. In transfer mode it copies a parameter
 * value from each host wall, or from its wall type, onto the hosted family instances, with an
 * optional per-element suffix. In sequential mode it writes numbered marks to walls.
 * RenderInitialHtml scans the model once and caches the hosted-type records, the fire/acoustic
 * audit and the wall count for later exports. ExecuteStudioAction sends each UI sub-action to the
 * open-view, export, sequential or transfer handler. Both modes must preview before they apply:
 * apply only runs the stored plan when a signature rebuilt from the current options and sorted
 * element ids matches the one saved at preview time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using static Veltavex.Tools.WallMarkTo.WallMarkMath;

namespace Veltavex.Tools.WallMarkTo;

/// <summary>
/// All plan, preview and UI state lives in instance fields, so an apply only succeeds on the same
/// instance that ran the matching preview.
/// </summary>
public sealed class WallMarkStudio : IStudioToolHandler
{
    public string ToolId => "solve.wall_mark";

    /// <summary>
    /// Builds the static action deck. Each button calls window.__veltavexStudioAction with a
    /// sub-action name and payload keys that ExecuteStudioAction and HandleTransferAction read, so
    /// keys renamed here must also be renamed there. An explicit lang argument wins over the stored
    /// UI language; any value other than "en", compared case-insensitively, produces Turkish text.
    /// </summary>
    public static string BuildCommandDeckHtml(string? lang = null)
    {
        // A null or whitespace-only argument falls back to the stored UI language, with "tr" as
        // its default. Otherwise the trimmed argument is used as given.
        string l = string.IsNullOrWhiteSpace(lang) ? ThemeShell.GetUiLanguage("tr") : lang.Trim();
        var isEn = string.Equals(l, "en", StringComparison.OrdinalIgnoreCase);
        // Local picker for the Turkish/English text pairs. Every visible string passes through it
        // and then through HtmlEscape.
        string T(string tr, string en) => isEn ? en : tr;

        // The inline scripts look elements up by id (wmDeckSourceScope, wmDeckSourceParam,
        // wmDeckTargetParam, wmDeckOverwriteMode, wmDeckSuffixPattern), so those ids must stay
        // stable. Preview and apply send both the select value as source_key/target_key and the
        // visible option text as source_param/target_param, so the server can fall back to
        // matching by name. The pattern value NONE is sent as enable_suffix false with an empty
        // suffix_pattern. Both parameter selects start with a single "Mark" option whose value is
        // empty.
        return "<div class=\"prm-action-deck\" id=\"prmActionDeck\">"
            + "<div class=\"prm-deck-header\"><div>"
            + "<div class=\"prm-deck-title\">" + PyText.HtmlEscape(T("CANLI WALL-HOSTED PARAMETRE AKTARIM & SIRALI DUVAR POZLANDIRMA MOTORU", "LIVE WALL-HOSTED PARAMETER TRANSFER & SEQUENTIAL WALL NUMBERING ENGINE"), true) + "</div>"
            + "<div class=\"prm-deck-sub\">" + PyText.HtmlEscape(T(
                "Tablodan işaretlediğiniz kapı/pencere/boşluk tiplerinin ortak parametrelerini yükleyin, sonek (-A/-1) veya sıralı Wall Mark önizlemesi yapıp güvenle aktarın.",
                "Load common parameters for checked door/window/opening types, preview suffixes (-A/-1) or sequential Wall Marks, and apply safely."), true) + "</div>"
            + "</div><span class=\"prm-step-badge\">" + PyText.HtmlEscape(T("CANLI STÜDYO", "LIVE STUDIO"), true) + "</span></div>"
            + "<div class=\"prm-deck-row\">"
            + "<label class=\"prm-deck-label\">" + PyText.HtmlEscape(T("Kaynak Kapsamı", "Source Scope"), true)
            + "<select id=\"wmDeckSourceScope\" class=\"prm-input\" onchange=\"window.__veltavexStudioAction('studio_refresh_types',{source_scope:this.value,source_key:document.getElementById('wmDeckSourceParam').value,target_key:document.getElementById('wmDeckTargetParam').value})\">"
            + "<option value=\"wall\" selected>" + PyText.HtmlEscape(T("Host Duvar (Instance)", "Host Wall (Instance)"), true) + "</option>"
            + "<option value=\"wall_type\">" + PyText.HtmlEscape(T("Host Duvar Tipi (WallType)", "Host Wall Type (WallType)"), true) + "</option>"
            + "</select></label>"
            + "<label class=\"prm-deck-label\">" + PyText.HtmlEscape(T("Host Duvar Kaynak Parametresi", "Host Wall Source Parameter"), true)
            + "<select id=\"wmDeckSourceParam\" class=\"prm-input\" style=\"min-width:200px;\"><option value=\"\">Mark</option></select></label>"
            + "<label class=\"prm-deck-label\">" + PyText.HtmlEscape(T("Hosted Eleman Hedef Parametresi", "Hosted Element Target Parameter"), true)
            + "<select id=\"wmDeckTargetParam\" class=\"prm-input\" style=\"min-width:200px;\"><option value=\"\">Mark</option></select></label>"
            + "<label class=\"prm-deck-label\">" + PyText.HtmlEscape(T("Üzerine Yazma", "Overwrite Mode"), true)
            + "<select id=\"wmDeckOverwriteMode\" class=\"prm-input\">"
            + "<option value=\"all\" selected>" + PyText.HtmlEscape(T("Tümünü Güncelle (Overwrite)", "Overwrite All"), true) + "</option>"
            + "<option value=\"empty_only\">" + PyText.HtmlEscape(T("Yalnızca Boş Olanları Doldur", "Fill Empty Only"), true) + "</option>"
            + "</select></label>"
            + "<label class=\"prm-deck-label\">" + PyText.HtmlEscape(T("Çoklu Eleman Sonek Şablonu", "Multi-Element Suffix Pattern"), true)
            + "<select id=\"wmDeckSuffixPattern\" class=\"prm-input\">"
            + "<option value=\"-{LETTER}\" selected>-{LETTER} (W01-A, W01-B)</option>"
            + "<option value=\"-{NUMBER}\">-{NUMBER} (W01-1, W01-2)</option>"
            + "<option value=\"/{LETTER}\">/{LETTER} (W01/A, W01/B)</option>"
            + "<option value=\"/{NUMBER}\">/{NUMBER} (W01/1, W01/2)</option>"
            + "<option value=\"_{LETTER}\">_{LETTER} (W01_A, W01_B)</option>"
            + "<option value=\"NONE\">" + PyText.HtmlEscape(T("Sonek Yok", "No Suffix"), true) + "</option>"
            + "</select></label>"
            + $"<button type=\"button\" class=\"prm-btn\" onclick=\"window.__veltavexStudioAction('studio_refresh_types',{{source_scope:document.getElementById('wmDeckSourceScope').value,source_key:document.getElementById('wmDeckSourceParam').value,target_key:document.getElementById('wmDeckTargetParam').value}})\">{WmSvgIcon("refresh", 13)} {PyText.HtmlEscape(T("Ortak Parametreleri Yükle", "Load Common Params"), true)}</button>"
            + $"<button type=\"button\" class=\"prm-btn\" onclick=\"window.__veltavexStudioAction('studio_select_hosted',{{}})\">{WmSvgIcon("door", 13)} {PyText.HtmlEscape(T("Konuk Elemanları Seç", "Select Hosted"), true)}</button>"
            + $"<button type=\"button\" class=\"prm-btn\" onclick=\"window.__veltavexStudioAction('studio_select_walls',{{}})\">{WmSvgIcon("wall", 13)} {PyText.HtmlEscape(T("Host Duvarları Seç", "Select Host Walls"), true)}</button>"
            + $"<button type=\"button\" class=\"prm-btn\" onclick=\"var sp=document.getElementById('wmDeckSuffixPattern').value;var srcSel=document.getElementById('wmDeckSourceParam');var dstSel=document.getElementById('wmDeckTargetParam');window.__veltavexStudioAction('studio_preview',{{source_scope:document.getElementById('wmDeckSourceScope').value,overwrite_mode:document.getElementById('wmDeckOverwriteMode').value,source_key:srcSel.value,target_key:dstSel.value,source_param:srcSel.options[srcSel.selectedIndex]?srcSel.options[srcSel.selectedIndex].text:'Mark',target_param:dstSel.options[dstSel.selectedIndex]?dstSel.options[dstSel.selectedIndex].text:'Mark',enable_suffix:(sp!=='NONE'),suffix_pattern:(sp==='NONE'?'':sp)}})\">{WmSvgIcon("preview", 13)} {PyText.HtmlEscape(T("Aktarım Önizlemesi", "Preview Transfer"), true)}</button>"
            + $"<button type=\"button\" class=\"prm-btn prm-btn-primary\" onclick=\"var sp=document.getElementById('wmDeckSuffixPattern').value;var srcSel=document.getElementById('wmDeckSourceParam');var dstSel=document.getElementById('wmDeckTargetParam');window.__veltavexStudioAction('studio_apply',{{source_scope:document.getElementById('wmDeckSourceScope').value,overwrite_mode:document.getElementById('wmDeckOverwriteMode').value,source_key:srcSel.value,target_key:dstSel.value,source_param:srcSel.options[srcSel.selectedIndex]?srcSel.options[srcSel.selectedIndex].text:'Mark',target_param:dstSel.options[dstSel.selectedIndex]?dstSel.options[dstSel.selectedIndex].text:'Mark',enable_suffix:(sp!=='NONE'),suffix_pattern:(sp==='NONE'?'':sp)}})\">{WmSvgIcon("apply", 13)} {PyText.HtmlEscape(T("Parametreleri Aktar", "Transfer Parameters"), true)}</button>"
            + "</div>"
            + "<div id=\"prmDeckStatus\" class=\"prm-deck-status\">" + PyText.HtmlEscape(T("Hazır — Seçimlerinizi yapın ve önce önizleme oluşturun.", "Ready — Configure your scope and build a preview first."), true) + "</div>"
            + "</div>";
    }

    // ─── Live Revit Data Rendering ──────────────────────────────────────────
    public string RenderInitialHtml(ToolLaunchContext ctx)
    {
        // Unlike BuildCommandDeckHtml, the language here always comes from the stored UI setting,
        // defaulting to "tr".
        string lang = ThemeShell.GetUiLanguage("tr");
        var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);

        // Without a document, a minimal error page is returned instead of throwing, and no cached
        // state is touched.
        if (ctx?.Doc == null)
            return $"<!DOCTYPE html><html lang='{lang}'><body><h2>{PyText.HtmlEscape(isEn ? "No active Revit document found." : "Aktif Revit dokümanı bulunamadı.", true)}</h2></body></html>";

        ctx.ValidateActiveDocument();
        var doc = ctx.Doc;

        // Tek geçişte duvar + konuk eleman envanteri ve sıralı numaralandırma aday listesi.
        ctx.ReportProgress(15, 100, isEn
            ? "Scanning walls and hosted family inventory in a single pass..."
            : "Duvar ve konuk eleman envanteri tek geçişte taranıyor...");

        // One scan collects hosted types, source and target parameter choices, sequential
        // candidates and host walls. The progress callback switches its message when the reported
        // value reaches 50.
        WallMarkService.CombinedStudioInventory inventory;
        try
        {
            inventory = WallMarkService.CollectCombinedStudioInventory(
                doc,
                (cur, tot, _) => ctx.ReportProgress(cur, tot,
                    cur < 50
                        ? (isEn ? "Scanning wall-hosted families and walls..." : "Duvara bağlı family tipleri ve duvarlar taranıyor...")
                        : (isEn ? "Preparing common parameters and sequential candidates..." : "Ortak parametreler ve sıralı adaylar hazırlanıyor...")),
                () => ctx.IsCancelled);
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan is replaced by an empty inventory, so the page still renders. With
            // no hosted types, startMode below becomes "sequential".
            inventory = new WallMarkService.CombinedStudioInventory();
        }

        ctx.ReportProgress(90, 100, isEn
            ? "Auditing fire and acoustic rating consistency..."
            : "Yangın ve akustik tutarlılık denetleniyor...");

        // The audit result is cached in _lastFireAcousticAudit and passed to the page now. It is
        // used again later only by the HTML report export.
        var auditDict = WallMarkMath.AuditHostToHostedFireAndAcousticConsistency(inventory.FireAcousticPairs);
        // Each inventory record is a string-keyed dictionary. Missing keys fall back to empty
        // text, "Hosted" for category, "-" for sample host ids and 0 for the instance count. A
        // non-null instance_count must convert to Int32 under the invariant culture. Every type
        // starts with Selected = true, so the table opens with all types checked.
        var hostedTypes = inventory.HostedTypeRecords
            .Select(r => new WallMarkMath.HostedTypeStudioRecord
            {
                TypeId = TurkishText.ToUnicode(r.TryGetValue("type_id", out var x1) ? x1 : string.Empty, true),
                Label = TurkishText.ToUnicode(r.TryGetValue("label", out var x2) ? x2 : string.Empty, true),
                Category = TurkishText.ToUnicode(r.TryGetValue("category", out var x3) ? x3 : "Hosted", true),
                FamilyName = TurkishText.ToUnicode(r.TryGetValue("family_name", out var x4) ? x4 : string.Empty, true),
                TypeName = TurkishText.ToUnicode(r.TryGetValue("type_name", out var x5) ? x5 : string.Empty, true),
                InstanceCount = r.TryGetValue("instance_count", out var c) && c != null ? Convert.ToInt32(c, CultureInfo.InvariantCulture) : 0,
                SampleHostIds = TurkishText.ToUnicode(r.TryGetValue("sample_host_ids", out var s) ? s : "-", true),
                FirstInstanceId = TurkishText.ToUnicode(r.TryGetValue("first_instance_id", out var f) ? f : string.Empty, true),
                Selected = true
            }).ToList();

        // These three caches feed HandleExport's HTML report. They are refreshed only by a full
        // render, not by later actions.
        _lastHostedTypes = hostedTypes;
        _lastFireAcousticAudit = auditDict;
        // Stores the number of host walls, as counted by the scan, for the "distinct host walls"
        // figure in the HTML report.
        _lastDistinctWallCount = inventory.AllHostWalls.Count;

        // Default operation mode (transfer if hosted types exist, fallback to sequential if zero)
        string startMode = hostedTypes.Count == 0 ? "sequential" : "transfer";

        // Passing _uiState lets a re-render restore the filters, search text, page and scroll
        // position that the last actions sent.
        return RenderWallMarkStudioHtml(
            hostedTypes,
            ToParamDtos(inventory.WallSourceChoices),
            ToParamDtos(inventory.WallTypeSourceChoices),
            ToParamDtos(inventory.TargetChoices),
            inventory.Candidates,
            ToParamDtos(inventory.WallStringParams),
            ToParamDtos(inventory.WallTypeStringParams),
            auditDict,
            inventory.AllHostWalls.Count,
            startMode,
            lang,
            _uiState
        );
    }

    /// <summary>
    /// Every handled path returns a JSON string. Unsupported sub-actions and validation failures in
    /// the handlers throw ArgumentException or InvalidOperationException to the caller. Only
    /// OperationCanceledException is caught here and turned into a JSON reply.
    /// </summary>
    public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object?>? payload)
    {
        string lang = ThemeShell.GetUiLanguage("tr");
        var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);

        // Reports a missing document as ok=false JSON instead of throwing, matching the render
        // path.
        if (ctx?.Doc == null)
        {
            string fallback = isEn ? "No active Revit document found." : "Aktif Revit dokümanı bulunamadı.";
            return Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["status_text"] = fallback, ["message"] = fallback });
        }

        ctx.ValidateActiveDocument();
        Document doc = ctx.Doc;
        UIDocument? uidoc = ctx.UiDoc;

        // A null payload becomes an empty case-insensitive dictionary so the handlers can
        // dereference it freely. A caller-supplied dictionary keeps its own key comparer. The
        // payload is then merged into _uiState before the sub-action is checked, so even a
        // rejected action updates the remembered UI state.
        if (payload == null)
            payload = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        // Sync parameters to UI state
        UpdateUiState(payload);

        // The name is trimmed and lower-cased before lookup. A null name becomes empty, which is
        // unsupported and throws.
        string sub = (subAction ?? string.Empty).Trim().ToLowerInvariant();
        if (!IsSupportedSubAction(sub))
            throw new ArgumentException(isEn ? $"Unsupported Wall Mark action: {subAction}" : $"Tanınmayan duvar parametre aktarımı işlemi: {subAction}");

        // Dispatch order: open_view first, then any export, then operation_mode "sequential", and
        // otherwise transfer. So refresh, select, preview, apply and run go to the transfer
        // handler unless operation_mode says sequential. Each branch receives a T picker bound to
        // the current language.
        try
        {
            // ─── Open View ──────────────────────────────────────────────────
            if (sub == "open_view")
                return HandleOpenView(doc, uidoc, payload, isEn, isEn ? (tr, en) => en : (tr, en) => tr);

            // ─── Export CSV / Excel / HTML ──────────────────────────────────
            if (sub == "export_csv" || sub == "export_excel" || sub == "export_xlsx" || sub == "export_html" || sub == "export_report")
                return HandleExport(ctx, doc, sub, payload, lang, isEn, isEn ? (tr, en) => en : (tr, en) => tr);

            // ─── Sequential Wall Marking ─────────────────────────────────────
            if (GetString(payload, "operation_mode", "transfer").Trim().ToLowerInvariant() == "sequential")
                return HandleSequentialAction(ctx, doc, uidoc, sub, payload, lang, isEn, isEn ? (tr, en) => en : (tr, en) => tr);

            // ─── Host-to-Hosted Parameter Transfer ───────────────────────────
            return HandleTransferAction(ctx, doc, uidoc, sub, payload, lang, isEn, isEn ? (tr, en) => en : (tr, en) => tr);
        }
        catch (OperationCanceledException)
        {
            // A cancellation anywhere in the handlers, including inside a service call, ends up
            // here.
            string cancelMsg = isEn
                ? "Operation cancelled by user; no model changes were retained."
                : "İşlem kullanıcı tarafından iptal edildi; modelde hiçbir değişiklik yapılmadı.";
            // The reply carries cancelled=true and ok=false, with the same text under status_text,
            // message and status_message_tr.
            return Json.Dumps(new Dictionary<string, object?>
            {
                ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = false,
                ["cancelled"] = true, ["status_text"] = cancelMsg, ["message"] = cancelMsg,
                ["status_message_tr"] = cancelMsg
            });
        }
    }

    // ─── State Sync ─────────────────────────────────────────────────────────
    private void UpdateUiState(IDictionary<string, object?> payload)
    {
        if (payload == null) return;

        // A nested "ui_state" dictionary is merged key by key, overwriting earlier values. Blank
        // keys are skipped, but null values are stored. A value of any other shape is ignored.
        if (payload.TryGetValue("ui_state", out var uiStateStr) && uiStateStr is IDictionary<string, object?> uiState)
        {
            foreach (var kv in uiState)
            {
                if (!string.IsNullOrWhiteSpace(kv.Key))
                    _uiState[kv.Key] = kv.Value;
            }
        }

        // These flat keys are applied after the nested dictionary, so they win when both are
        // present. A null flat value is skipped rather than stored, and keys are never removed
        // from _uiState.
        foreach (var flatKey in new[] { "operation_mode", "cat_filter", "type_search", "seq_level_filter", "seq_search", "status_filter", "table_search", "page", "scroll_y" })
        {
            if (payload.TryGetValue(flatKey, out var val) && val != null)
                _uiState[flatKey] = val;
        }
    }

    // ─── Open View ──────────────────────────────────────────────────────────
    private string HandleOpenView(Document doc, UIDocument? uidoc, IDictionary<string, object?>? payload, bool isEn, Func<string, string, string> T)
    {
        // The first non-null value among ids, element_ids, wall_id and target_id is used; later
        // keys are not consulted.
        object? idObj = null;
        foreach (var key in new[] { "ids", "element_ids", "wall_id", "target_id" })
        {
            if (payload!.TryGetValue(key, out var v) && v != null) { idObj = v; break; }
        }
        var parsed = ParseSelectionTokens(idObj);
        // Only numeric ids count here, so a payload holding only non-numeric tokens ends with
        // ok=false.
        if (parsed.NumericIds.Count == 0)
        {
            string err = T("Görünümde açılacak geçerli eleman ID bulunamadı.", "No valid element IDs provided to open in view.");
            return Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["status_text"] = err, ["message"] = err });
        }

        // The service returns whether any element was found, the name of the view used, and how
        // many elements were focused.
        var (success, viewName, focusedCount) = WallMarkService.OpenElementView(doc, uidoc, parsed.NumericIds);
        if (!success)
        {
            string err = T("Belirtilen elemanlar aktif dokümanda bulunamadı.", "Specified elements could not be found in the active document.");
            return Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["status_text"] = err, ["message"] = err });
        }

        string msg = isEn
            ? $"{focusedCount} element(s) focused in view '{viewName}'."
            : $"{focusedCount} eleman '{viewName}' görünümünde açıldı ve odaklandı.";
        return BuildJsonResponse(msg, extra: new Dictionary<string, object?>());
    }

    // ─── Export ─────────────────────────────────────────────────────────────
    private string HandleExport(ToolLaunchContext ctx, Document doc, string sub, IDictionary<string, object?>? payload, string lang, bool isEn, Func<string, string, string> T)
    {
        // Dispatch extension / format parameters on sub-action
        bool isPrintable    = sub == "export_html" || sub == "export_report";
        // Derives format, label and dialog filter from the sub-action. For example, export_report
        // gives "html"/"HTML", export_xlsx gives "xlsx"/"Excel", and export_csv gives "csv"/"CSV".
        bool isExcel        = sub == "export_excel" || sub == "export_xlsx";
        string fmt          = isPrintable ? "html" : (isExcel ? "xlsx" : "csv");
        string fmtLabel     = isPrintable ? "HTML" : (isExcel ? "Excel" : "CSV");
        string fileFilter   = isPrintable
            ? "HTML Report (*.html)|*.html|All Files (*.*)|*.*"
            : isExcel
            ? "Excel Workbook (*.xlsx)|*.xlsx|All Files (*.*)|*.*"
            : "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*";

        // A sequential export only happens while a sequential plan for this same document is
        // stored. Transfer previews and sequential applies both clear that plan, so afterwards the
        // export uses transfer data.
        bool isSeq = _lastSequentialPlan != null
            && Equals(_lastSequentialPlan.Document, doc);
        // Also used as the suggested file name in the picker and as the base name when a path is
        // resolved.
        string subName = isSeq ? "wall_mark_sequential_plan" : "wall_mark_to_hosted_plan";

        // ── Determine output file path ─────────────────────────────────────
        string exportPath = GetString(payload, "export_path", string.Empty).Trim();
        // The save dialog only opens when choose_file is true and no export_path was sent. An
        // explicit path always wins.
        bool chooseFile   = ParseBool(payload, "choose_file", false) && string.IsNullOrEmpty(exportPath);

        string filePath;
        if (chooseFile)
        {
            string? picked = ReportExport.PickExportFile(
                ext: fmt,
                suggestedName: subName,
                title: isPrintable
                    ? T("Duvar Pozlandırma HTML Raporunu Kaydet", "Export Wall Mark HTML Report")
                    : isExcel
                    ? T("Wall Mark Excel Raporu Kaydet", "Export Wall Mark Excel Report")
                    : T("Wall Mark CSV Raporu Kaydet", "Export Wall Mark CSV Report"),
                filter: fileFilter,
                toolId: "wall_mark");
            // Closing the dialog without choosing a file gives an ok=false reply. Unlike a
            // cancelled operation, this reply has no cancelled flag.
            if (string.IsNullOrWhiteSpace(picked))
            {
                string cancelMsg = T("Dışa aktarma iptal edildi.", "Export cancelled.");
                return Json.Dumps(new Dictionary<string, object?> { ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = false, ["status_text"] = cancelMsg, ["message"] = cancelMsg });
            }
            filePath = picked;
        }
        else
        {
            // Without the dialog, the path is resolved from the given export_path (possibly
            // empty), the format, the base name and the current local time.
            filePath = WallMarkMath.ResolveStudioExportPath(exportPath, fmt, subName, DateTime.Now);
        }

        // A missing parent directory is created before writing. An empty directory string skips
        // that step.
        string dir = System.IO.Path.GetDirectoryName(filePath)!;
        if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
            System.IO.Directory.CreateDirectory(dir);

        // The HTML report is rendered and written here directly; only the tabular formats go
        // through ReportExport.ExportReport.
        if (isPrintable)
        {
            ctx.ReportProgress(45, 100, T("Yazdırılabilir HTML raporu hazırlanıyor...", "Rendering printable HTML report..."));
            // A live sequential plan forces sequential mode. Otherwise the payload's
            // operation_mode picks which stored preview rows go into the report.
            string mode = isSeq ? "sequential" : GetString(payload, "operation_mode", "transfer").Trim().ToLowerInvariant();
            var previewRows = mode == "sequential" ? _lastSequentialPreviewRows : _lastTransferPreviewRows;

            // The four counts come from the most recent preview of either mode. The hosted types
            // and the audit come from the last full render.
            string html = WallMarkReportHtml.Render(
                mode, previewRows, _lastHostedTypes, _lastFireAcousticAudit,
                modelTitle: string.IsNullOrWhiteSpace(doc.Title) ? "Revit BIM Model" : doc.Title,
                changedCount: _lastChangedCount, unchangedCount: _lastUnchangedCount,
                skippedCount: _lastSkippedCount, unsetCount: _lastUnsetCount,
                distinctHostWallCount: _lastDistinctWallCount, lang: lang);

            // Atomik yaz — UTF-8 (BOM'suz) Türkçe karakterler korunur.
            UserConfig.AtomicWriteBytes(filePath, new UTF8Encoding(false).GetBytes(html));
            // Stores the path under the "wall_mark" tool id so later exports can offer it again.
            ReportExport.RememberExportPath(filePath, "wall_mark");
            // The reported row count is the larger of the preview rows and the hosted types. For
            // example, 0 preview rows and 12 hosted types report 12 rows.
            string msgOk = isEn
                ? $"HTML report saved ({Math.Max(previewRows.Count, _lastHostedTypes.Count)} rows): {filePath}"
                : $"HTML raporu kaydedildi ({Math.Max(previewRows.Count, _lastHostedTypes.Count)} satır): {filePath}";
            return BuildJsonResponse(msgOk, extra: new Dictionary<string, object?> { ["handled"] = true, ["cmd"] = "tool_action", ["export_path"] = filePath, ["status_message_tr"] = msgOk });
        }

        ctx.ReportProgress(25, 100, T("Duvar parametre planı dışa aktarım için hazırlanıyor...", "Preparing wall parameter plan for export..."));
        List<Dictionary<string, string>> exportRows;
        string exportTitle;
        string exportSheet;
        string[] exportHeaders;

        // Tabular exports choose their data in this order: the live sequential plan, then any
        // stored transfer preview rows, then a fresh inventory scan.
        if (isSeq && _lastSequentialPlan != null)
        {
            // Exports from the stored plan object rather than from the preview rows shown in the
            // UI.
            exportRows = WallMarkMath.ExportSequentialPlanCsvRows(_lastSequentialPlan.Plan);
            exportTitle = "Sequential Wall Mark Plan";
            exportSheet = "Sequential Plan";
            exportHeaders = new[] { "TargetKind", "TargetId", "WallId", "WallType", "Level", "TargetParameter", "CurrentValue", "ProposedValue", "Status", "HostedCount" };
        }
        else if (_lastTransferPreviewRows.Count > 0)
        {
            exportRows = WallMarkMath.ExportTransferPreviewCsvRows(_lastTransferPreviewRows);
            exportTitle = "Host-to-Hosted Parameter Transfer Plan";
            exportSheet = "Transfer Plan";
            exportHeaders = new[] { "SourceWallId", "WallType", "TargetElementId", "CategoryAndType", "StorageType", "SourceWallValue", "CurrentValue", "ProposedValue", "Suffix", "Status" };
        }
        else
        {
            // Fallback to inventory export
            var inventory = WallMarkService.CollectStudioInventory(doc, () => ctx.IsCancelled);
            // Only the seventh element of the scan result is exported in this fallback. This scan
            // also honours cancellation.
            exportRows = WallMarkMath.ExportWallMarkCsvRows(inventory.Item7);
            exportTitle = "Wall-Hosted Family Inventory";
            exportSheet = "Hosted Inventory";
            exportHeaders = new[] { "Type ID", "Family & Type", "Category", "Instance Count", "Sample Host Wall IDs" };
        }

        // The header arrays must match the columns produced by the matching row builder above.
        var exportDict = WallMarkMath.BuildStudioExportReport(exportRows, exportTitle, exportSheet, exportHeaders);
        ctx.ReportProgress(70, 100, T("Dışa aktarma dosyası diske yazılıyor...", "Writing export file to disk..."));
        // Dışa aktarım ortak, atomik ReportExport raporlama hattından yapılır.
        string outPath = ReportExport.ExportReport(exportDict, filePath, fmtLabel)
            .TryGetValue("path", out var pObj) && pObj != null ? TurkishText.ToUnicode(pObj, true) : filePath;
        // When the export result holds a non-null "path" entry, that path is used in the message
        // and remembered; otherwise the requested filePath is used.
        ReportExport.RememberExportPath(outPath, "wall_mark");

        string msgOut = isEn
            ? $"{fmtLabel} report exported ({exportRows.Count} rows): {outPath}"
            : $"{fmtLabel} raporu dışa aktarıldı ({exportRows.Count} satır): {outPath}";
        return BuildJsonResponse(msgOut, extra: new Dictionary<string, object?> { ["handled"] = true, ["cmd"] = "tool_action", ["export_path"] = outPath, ["status_message_tr"] = msgOut });
    }

    // ─── Host-to-Hosted Parameter Transfer ──────────────────────────────────
    private string HandleTransferAction(ToolLaunchContext ctx, Document doc, UIDocument? uidoc, string sub, IDictionary<string, object?>? payload, string lang, bool isEn, Func<string, string, string> T)
    {
        // ── Determine source scope and overwrite mode ──────────────────────
        string sourceScope = GetString(payload, "source_scope", "").Trim().ToLowerInvariant();
        // Without an explicit scope, the scope is inferred from source_param: "Type Mark" (any
        // case) means wall_type, and anything else means wall. An explicit value other than
        // "wall_type" is also coerced to "wall".
        if (string.IsNullOrEmpty(sourceScope))
        {
            string srcPar = GetString(payload, "source_param", "").Trim();
            sourceScope = string.Equals(srcPar, "Type Mark", StringComparison.OrdinalIgnoreCase) ? "wall_type" : "wall";
        }
        else
        {
            sourceScope = sourceScope == "wall_type" ? "wall_type" : "wall";
        }

        string ovMode = GetString(payload, "overwrite_mode", string.Empty);
        if (string.IsNullOrWhiteSpace(ovMode))
            ovMode = GetString(payload, "write_mode", "all");
        // overwrite_mode takes precedence over write_mode, and the default is "all". Any value
        // other than "empty_only" becomes "all".
        string writeMode = string.Equals(ovMode.Trim(), "empty_only", StringComparison.OrdinalIgnoreCase) ? "empty_only" : "all";

        // ── Get all hosted type choices from document ──────────────────────
        var allTypeChoices = WallMarkService.HostedTypeChoices(doc);
        // An empty model is reported as an ok reply with can_apply false, not as an error.
        if (allTypeChoices.Count == 0)
            return BuildJsonResponse(T("Modelde duvar üzerinde (wall-hosted) hiç family elemanı bulunamadı.", "No wall-hosted family elements found in the model."), extra: new Dictionary<string, object?> { ["is_reviewed"] = false, ["can_apply"] = false });

        // ── Resolve selected types based on robust payload contract ───────
        var (selectedTypeChoices, selectionExplicitlyEmpty) = ResolveSelectedHostedTypes(allTypeChoices, payload!);

        // Scope chain: selected types, then their instances, then the walls hosting them, then
        // either those walls or their wall types as source entities.
        var selectedElements = WallMarkService.SelectedElements(selectedTypeChoices);
        var hostWalls = WallMarkService.HostWalls(selectedElements);
        var hostEntities = sourceScope == "wall_type"
            ? WallMarkService.HostWallTypes(doc, hostWalls)
            : hostWalls.Cast<Element>().ToList();

        // An empty entity list skips the common-parameter lookup and yields no choices.
        var sourceChoices = hostEntities.Count > 0
            ? Parameters.CommonParameterChoices(hostEntities, false)
            : new List<ParameterChoice>();

        var targetChoices = selectedElements.Count > 0
            ? Parameters.CommonParameterChoices(selectedElements, true)
            : new List<ParameterChoice>();

        // ── Branch handling: refresh_types, preview, apply ──────────────────
        if (sub == "studio_refresh_types" || sub == "refresh_types")
        {
            // The previously chosen keys are decoded so the refresh can keep the user's selection
            // when it is still offered.
            var prevSource = DecodeParamKeyToken(payload!.TryGetValue("source_key", out var prevSKey) ? prevSKey : null);
            var prevTarget = DecodeParamKeyToken(payload.TryGetValue("target_key", out var prevTKey) ? prevTKey : null);

            var sourceOpts = sourceChoices.Select(c => (object)new Dictionary<string, object?>
            {
                ["value"] = EncodeParamKeyToken(c.Key), ["label"] = c.Label, ["name"] = c.Name, ["storage"] = c.Storage
            }).ToList();

            var targetOpts = targetChoices.Select(c => (object)new Dictionary<string, object?>
            {
                ["value"] = EncodeParamKeyToken(c.Key), ["label"] = c.Label, ["name"] = c.Name, ["storage"] = c.Storage
            }).ToList();

            // Preference order is the previous key, then the first listed name found by folded
            // comparison, then the first choice. An empty choice list gives an empty token.
            string prefSourceTk = PickPreferredChoiceToken(sourceChoices, prevSource, new[] { "Mark", "Type Mark", "Fire Rating", "Comments" });
            string prefTargetTk = PickPreferredChoiceToken(targetChoices, prevTarget, new[] { "Mark", "Comments" });

            // With no types selected, the option lists are sent back empty so the UI clears both
            // selects.
            if (selectedTypeChoices.Count == 0)
            {
                return BuildJsonResponse(
                    T("Hiçbir family tipi seçilmedi. Lütfen en az bir family tipi işaretleyin.", "No family types selected. Please check at least one family type."),
                    extra: new Dictionary<string, object?>
                    {
                        ["scope_text"] = isEn ? $"0 / {allTypeChoices.Count} family types selected." : $"0 / {allTypeChoices.Count} family tipi seçili.",
                        ["source_options"] = new List<object>(),
                        ["target_options"] = new List<object>(),
                        ["selected_source_key"] = string.Empty,
                        ["selected_target_key"] = string.Empty,
                        ["is_reviewed"] = false,
                        ["can_apply"] = false
                    }
                );
            }

            // Example scope text: "3 / 10 types • 8 Host Wall • 25 hosted elements (14 source / 9
            // target params)".
            string hostLbl = sourceScope == "wall_type" ? "WallType" : T("Host Duvar", "Host Wall");
            string scopeTxt = isEn
                ? $"{selectedTypeChoices.Count} / {allTypeChoices.Count} types • {hostWalls.Count} {hostLbl} • {selectedElements.Count} hosted elements ({sourceChoices.Count} source / {targetChoices.Count} target params)"
                : $"{selectedTypeChoices.Count} / {allTypeChoices.Count} tip • {hostWalls.Count} {hostLbl} • {selectedElements.Count} konuk eleman ({sourceChoices.Count} kaynak / {targetChoices.Count} hedef param)";

            return BuildJsonResponse(isEn ? $"Common parameters refreshed: {scopeTxt}" : $"Ortak parametreler güncellendi: {scopeTxt}",
                extra: new Dictionary<string, object?>
                {
                    ["scope_text"] = scopeTxt,
                    ["source_options"] = sourceOpts,
                    ["target_options"] = targetOpts,
                    ["selected_source_key"] = prefSourceTk,
                    ["selected_target_key"] = prefTargetTk,
                    ["is_reviewed"] = false,
                    ["can_apply"] = false
                }
            );
        }

        // ── Validations ──────────────────────────────────────────────────────
        if (selectionExplicitlyEmpty || selectedTypeChoices.Count == 0 || selectedElements.Count == 0)
            throw new InvalidOperationException(T(
                "Seçili kapsamda konuk eleman bulunamadı. Lütfen en az bir family tipi işaretleyin.",
                "No hosted elements found in the selected scope. Check at least one family type."));

        // The check above has already thrown when the selection was explicitly empty or found no
        // hosted elements. So the select, preview and apply branches always have at least one
        // hosted element.
        if (sub == "studio_select_hosted" || sub == "select_hosted")
        {
            var hostedIds = selectedElements.Select(e => e.Id).ToList();
            // With no UI document the selection is skipped, and any error from SetElementIds is
            // swallowed. The reply still lists the ids in both numeric and text form.
            try { uidoc?.Selection.SetElementIds(hostedIds); } catch { }

            return BuildJsonResponse(
                isEn ? $"{hostedIds.Count} hosted element(s) ({selectedTypeChoices.Count} family types) selected in Revit." : $"{hostedIds.Count} konuk eleman ({selectedTypeChoices.Count} family tipi) Revit'te seçildi.",
                elementIds: selectedElements.Select(e => Ids.Value(e.Id)).ToList<long>(),
                elementIdTexts: selectedElements.Select(e => Ids.Text(e.Id)).ToList<string>()
            );
        }

        // Selects the walls that host the selected types' instances, which can be fewer than the
        // hosted elements.
        if (sub == "studio_select_walls" || sub == "select_walls")
        {
            var wallIds = hostWalls.Select(w => w.Id).ToList();
            try { uidoc?.Selection.SetElementIds(wallIds); } catch { }

            return BuildJsonResponse(
                isEn ? $"{wallIds.Count} host wall(s) selected in Revit." : $"{wallIds.Count} ev sahibi duvar (Host Wall) Revit'te seçildi.",
                elementIds: hostWalls.Select(w => Ids.Value(w.Id)).ToList<long>(),
                elementIdTexts: hostWalls.Select(w => Ids.Text(w.Id)).ToList<string>()
            );
        }

        // ── Resolve requested source & target parameters ────────────────────
        string wantedSource = GetString(payload, "source_param", "Mark").Trim();
        string wantedTarget = GetString(payload, "target_param", "Mark").Trim();
        // A source_key that decodes to nothing falls back to decoding the source_param text itself
        // as a key token.
        var sourceKey = DecodeParamKeyToken(payload!.TryGetValue("source_key", out var sKey) ? sKey : null) ?? DecodeParamKeyToken(wantedSource);
        var targetKey = DecodeParamKeyToken(payload.TryGetValue("target_key", out var tKey) ? tKey : null) ?? DecodeParamKeyToken(wantedTarget);

        // Suffixing defaults to on, but a pattern of "none" (any case) or an empty pattern turns
        // it off whatever enable_suffix said.
        bool enableSuffix = ParseBool(payload, "enable_suffix", true);
        string suffixPatternRaw = GetString(payload, "suffix_pattern", "-{LETTER}").Trim();
        if (string.Equals(suffixPatternRaw, "none", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(suffixPatternRaw))
            enableSuffix = false;

        // A pattern that normalizes to blank also disables suffixing, so the preview and the
        // signature never carry an empty active pattern.
        string safeSuffixPattern = enableSuffix ? WallMarkMath.NormalizeSuffixPattern(suffixPatternRaw) : "";
        if (string.IsNullOrWhiteSpace(safeSuffixPattern))
            enableSuffix = false;

        // Either lookup can throw when a name is ambiguous; see MatchParameterChoice.
        var srcChoice = MatchParameterChoice(sourceChoices, sourceKey, wantedSource);
        var tgtChoice = MatchParameterChoice(targetChoices, targetKey, wantedTarget);

        if (srcChoice == null)
        {
            string wnLbl = sourceScope == "wall_type" ? T("Host duvar tiplerinde", "Host wall types") : T("Host duvarlarda", "Host walls");
            throw new ArgumentException(isEn ? $"No common parameter named '{wantedSource}' found on {wnLbl}." : $"{wnLbl} '{wantedSource}' adında ortak bir parametre bulunamadı.");
        }

        if (tgtChoice == null)
            throw new ArgumentException(isEn ? $"No common writable parameter named '{wantedTarget}' found on selected hosted elements." : $"Seçili konuk elemanlarda '{wantedTarget}' adında ortak ve yazılabilir bir parametre bulunamadı.");

        // A suffix is only allowed when both parameters store strings. Otherwise suffixing is
        // turned off quietly rather than rejected.
        if (enableSuffix && (srcChoice.Storage != "String" || tgtChoice.Storage != "String"))
        {
            enableSuffix = false;
            safeSuffixPattern = "";
        }

        // The signature covers scope, write mode, both keys, the suffix flag and pattern, and the
        // ordinally sorted ids of the hosted elements. For example:
        // "transfer|wall|all|<src>|<tgt>|1|-{LETTER}|1001,205". Ordinal sorting puts "1001" before
        // "205". Changing any of these between preview and apply makes apply throw.
        string previewSignature = string.Join("|", new[] {
            "transfer",
            sourceScope,
            writeMode,
            EncodeParamKeyToken(srcChoice.Key!),
            EncodeParamKeyToken(tgtChoice.Key!),
            enableSuffix ? "1" : "0",
            safeSuffixPattern,
            string.Join(",", selectedElements.Select(e => Ids.Text(e.Id)).OrderBy(x => x, StringComparer.Ordinal))
        });

        if (sub == "studio_preview" || sub == "preview")
        {
            ctx.ReportProgress(20, 100, isEn
                ? $"Building parameter transfer preview ({selectedElements.Count} hosted elements)..."
                : $"Parametre aktarım planı hazırlanıyor ({selectedElements.Count} konuk eleman)...");

            // When suffixing is off, "-{LETTER}" is still passed as the pattern argument,
            // alongside enableSuffix false. Progress maps onto 20–75; for example cur 50 of 100
            // gives 20 + round(27.5) = 48. Math.Max(1, tot) avoids division by zero.
            var plan = WallMarkService.BuildTransferPlan(
                doc,
                selectedElements,
                srcChoice,
                tgtChoice,
                enableSuffix,
                enableSuffix ? safeSuffixPattern : "-{LETTER}",
                sourceScope,
                writeMode,
                (cur, tot) => ctx.ReportProgress(20 + (int)Math.Round(55.0 * cur / Math.Max(1, tot)), 100, isEn ? $"Analyzing transfer plan ({cur}/{tot})..." : $"Aktarım planı analiz ediliyor ({cur}/{tot})..."),
                () => ctx.IsCancelled
            );

            // Storing a transfer plan clears any sequential plan, so at most one mode's plan is
            // live. That is also why the export's isSeq test tracks the last preview.
            _lastPreviewedPlan = plan;
            _lastPreviewSignature = previewSignature;
            _lastSequentialPlan = null;
            _lastSequentialSignature = string.Empty;

            // Construct CSV preview rows
            var confSelectedIds = new Dictionary<string, string>();
            // Maps each instance id to its type label for the preview table. If an instance
            // appears under two types, the later type's label wins.
            foreach (var tc in selectedTypeChoices)
            {
                foreach (var inst in tc.Elements)
                    confSelectedIds[Ids.Text(inst.Id)] = tc.Label;
            }

            // Wall type names are cached by type id so each type is looked up once. A type id of
            // zero or less falls back to the wall's own name.
            var wallTypeNames = new Dictionary<long, string>();
            var hostWallById = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var w in hostWalls)
            {
                long tidVal = Ids.SignedValue(w.GetTypeId());
                string wtName;
                if (tidVal > 0)
                {
                    if (!wallTypeNames.TryGetValue(tidVal, out wtName!))
                    {
                        // Fallback chain: the type element's Name, then the wall's Name, then
                        // "Wall".
                        wtName = doc.GetElement(w.GetTypeId())?.Name ?? w.Name ?? "Wall";
                        wtName = TurkishText.ToUnicode(wtName, true);
                        wallTypeNames[tidVal] = wtName;
                    }
                }
                else
                {
                    wtName = TurkishText.ToUnicode(w.Name ?? "Wall", true);
                }
                hostWallById[Ids.Text(w.Id)] = wtName;
            }

            var previewRows = new List<Dictionary<string, object?>>(plan.Snapshots.Count);
            foreach (var snap in plan.Snapshots)
            {
                // Plan actions become stable status codes for UI filtering. An unknown action gets
                // the code will_change, but its label shows the raw action.
                string statusRaw = snap.Action switch
                {
                    "change" => "will_change",
                    "unchanged" => "unchanged",
                    "skipped_populated" => "skipped_non_empty",
                    "unset" => "unset",
                    _ => "will_change"
                };
                string actionLabel = snap.Action switch
                {
                    "change" => T("Güncellenecek", "Will Change"),
                    "unchanged" => T("Aynı / Değişmeyecek", "Unchanged"),
                    "skipped_populated" => T("Dolu Hedef Korundu", "Protected Non-Empty"),
                    "unset" => T("Boş Kaynak Atlandı", "Unset Source"),
                    _ => snap.Action
                };

                var srcTxt = WallMarkMath.FormatPreviewValue(snap.SourceValue, snap.Storage);
                var befTxt = WallMarkMath.FormatPreviewValue(snap.Before, snap.Storage);
                var aftTxt = WallMarkMath.FormatPreviewValue(snap.Value, snap.Storage);
                // The suffix column is only filled for change rows whose new value extends the
                // source value. For example, source "W01" and after "W01-A" give "-A"; an after
                // value that does not start with the source gives empty.
                var suffixTxt = (enableSuffix && snap.Action == "change" && aftTxt.Length > srcTxt.Length && aftTxt.StartsWith(srcTxt, StringComparison.Ordinal))
                    ? aftTxt.Substring(srcTxt.Length) : string.Empty;

                previewRows.Add(new Dictionary<string, object?>
                {
                    ["wall_id"] = snap.HostWallId,
                    ["target_id"] = snap.TargetId,
                    ["wall_type"] = hostWallById.TryGetValue(snap.HostWallId, out var wtLabel) ? wtLabel : string.Empty,
                    ["type_label"] = confSelectedIds.TryGetValue(snap.TargetId, out var tLabel) ? tLabel : string.Empty,
                    ["storage"] = snap.Storage,
                    ["source_txt"] = srcTxt,
                    ["before_txt"] = befTxt,
                    ["after_txt"] = aftTxt,
                    ["suffix_txt"] = suffixTxt,
                    ["status"] = statusRaw,
                    ["status_tr"] = actionLabel
                });
            }

            ctx.ReportProgress(75, 100, T("Önizleme tablosu oluşturuluyor...", "Building preview table..."));
            // Rows and counts are kept for later exports and are only replaced by the next
            // preview.
            _lastTransferPreviewRows = previewRows;
            _lastChangedCount = plan.Changes.Count;
            _lastUnchangedCount = plan.Unchanged;
            _lastSkippedCount = plan.SkippedPopulated;
            _lastUnsetCount = plan.UnsetSources.Count;

            string gaugeSvg = WallMarkMath.RenderWallMarkTransferProgressGaugeSvg(plan.Changes.Count, plan.Unchanged, plan.SkippedPopulated, plan.UnsetSources.Count, lang);
            string statusLbl = isEn
                ? $"Preview ready: {plan.Changes.Count} to update, {plan.Unchanged} unchanged, {plan.SkippedPopulated} protected, {plan.UnsetSources.Count} unset source."
                : $"Önizleme hazır: {plan.Changes.Count} güncellenecek, {plan.Unchanged} aynı, {plan.SkippedPopulated} korundu, {plan.UnsetSources.Count} boş kaynak.";

            // can_apply is only true when the plan has at least one change.
            return BuildJsonResponse(statusLbl, extra: new Dictionary<string, object?>
            {
                ["is_reviewed"] = true,
                ["can_apply"] = plan.Changes.Count > 0,
                ["changed_count"] = plan.Changes.Count,
                ["unchanged_count"] = plan.Unchanged,
                ["skipped_count"] = plan.SkippedPopulated,
                ["unset_count"] = plan.UnsetSources.Count,
                ["gauge_svg"] = gaugeSvg,
                ["review_status_tr"] = statusLbl,
                ["rows"] = previewRows
            });
        }

        // "studio_apply" / "apply" branch
        if (_lastPreviewedPlan == null || !Equals(_lastPreviewedPlan.Document, doc)
            || !string.Equals(_lastPreviewSignature, previewSignature, StringComparison.Ordinal))
        {
            // Thrown when no transfer preview is stored, when it belongs to another document, or
            // when options or selection changed since the preview.
            throw new InvalidOperationException(T(
                "Önce seçili tipler ve güncel seçeneklerle aktarım önizlemesini oluşturun.",
                "Build a Dry-Run preview with the current types and options before applying."));
        }

        // The stored plan is applied as previewed; it is not rebuilt from the model at apply time.
        var appliedPlan = _lastPreviewedPlan;
        int confirmedParams = 0;

        if (appliedPlan.Changes.Count > 0)
        {
            ctx.ReportProgress(20, 100, isEn
                ? $"Applying parameter transfer ({appliedPlan.Changes.Count} changes)..."
                : $"Parametre aktarımı uygulanıyor ({appliedPlan.Changes.Count} değişiklik)...");

            // Uses no batch size for up to 100 changes and batch size 100 above that; for example,
            // 250 changes are applied with batch size 100. Progress maps onto 20–90.
            confirmedParams = WallMarkService.ApplyTransferPlan(
                doc,
                appliedPlan,
                "Transfer wall-hosted parameter values",
                batchSize: appliedPlan.Changes.Count <= 100 ? null : 100,
                progressCallback: (cur, tot) => ctx.ReportProgress(20 + (int)Math.Round(70.0 * cur / Math.Max(1, tot)), 100, isEn ? $"Transferring parameters ({cur}/{tot})..." : $"Parametreler aktarılıyor ({cur}/{tot})..."),
                isCancelled: () => ctx.IsCancelled
            );

            ctx.ReportProgress(95, 100, T("Parametre aktarımı doğrulandı.", "Parameter transfer verified."));
        }

        // Cleared after a successful apply, even with zero changes, so a repeated apply needs a
        // new preview. If the apply throws, these lines are skipped and the plan stays stored.
        _lastPreviewedPlan = null;
        _lastPreviewSignature = string.Empty;

        // The count reported is what ApplyTransferPlan returned, which can differ from the planned
        // number of changes.
        string statusMsg = isEn
            ? $"Parameter transfer complete: {confirmedParams} hosted element(s) updated ({appliedPlan.HostCount} host walls)."
            : $"Parametre aktarımı tamamlandı: {confirmedParams} konuk eleman güncellendi ({appliedPlan.HostCount} duvar).";

        return BuildJsonResponse(statusMsg, extra: new Dictionary<string, object?>
        {
            ["is_reviewed"] = false,
            ["can_apply"] = false,
            ["changed_count"] = confirmedParams,
            ["unchanged_count"] = appliedPlan.Unchanged,
            ["skipped_count"] = appliedPlan.SkippedPopulated,
            ["unset_count"] = appliedPlan.UnsetSources.Count,
            ["review_status_tr"] = statusMsg
        });
    }

    // ─── Sequential Wall Marking ────────────────────────────────────────────
    private string HandleSequentialAction(ToolLaunchContext ctx, Document doc, UIDocument? uidoc, string sub, IDictionary<string, object?>? payload, string lang, bool isEn, Func<string, string, string> T)
    {
        ctx.ReportProgress(10, 100, T("Duvar ve parametre envanteri okunuyor...", "Reading wall and parameter inventory..."));
        // The wall inventory is re-read on every sequential action, including preview and apply.
        var (walls, candidates, wallChoices, typeChoices) = WallMarkService.CollectWallNumberingInventory(doc, () => ctx.IsCancelled);

        if (walls.Count == 0)
            throw new InvalidOperationException(T("Dokümanda pozlandırılacak duvar bulunamadı.", "No walls found in the document to number."));

        // Filter walls by explicit ID selection
        object? idObj = payload!.TryGetValue("wall_ids", out var wIds) ? wIds : payload.TryGetValue("selected_row_ids", out var rIds) ? rIds : null;
        // wall_ids takes precedence over selected_row_ids. An explicitly empty selection is
        // rejected at once.
        var parsedWalls = WallMarkMath.ParseSelectionTokens(idObj);
        if (parsedWalls.ExplicitEmpty)
            throw new InvalidOperationException(T("Hiçbir duvar seçilmedi. Lütfen en az bir duvar işaretleyin.", "No walls selected. Check at least one wall."));

        List<Wall> targetWalls;
        // Numeric ids filter the walls. No id value at all means every wall. A value holding no
        // numeric ids, for example only names, leaves an empty list, which the next check rejects.
        if (parsedWalls.NumericIds.Count > 0)
        {
            var idSet = new HashSet<long>(parsedWalls.NumericIds);
            targetWalls = walls.Where(w => idSet.Contains(Ids.Value(w.Id))).ToList();
        }
        else if (idObj == null)
        {
            targetWalls = walls;
        }
        else
        {
            targetWalls = new List<Wall>();
        }

        if (targetWalls.Count == 0)
            throw new InvalidOperationException(T("Seçili kriterlere uygun duvar bulunamadı.", "No walls matched the selected criteria."));

        // Selects the target walls themselves, with no parameter or preview work.
        if (sub == "studio_select_walls" || sub == "select_walls")
        {
            var wallIds = targetWalls.Select(w => w.Id).ToList();
            try { uidoc?.Selection.SetElementIds(wallIds); } catch { }

            return BuildJsonResponse(
                isEn ? $"{wallIds.Count} wall(s) selected in Revit." : $"{wallIds.Count} duvar Revit'te seçildi.",
                elementIds: targetWalls.Select(w => Ids.Value(w.Id)).ToList<long>(),
                elementIdTexts: targetWalls.Select(w => Ids.Text(w.Id)).ToList<string>()
            );
        }

        if (sub == "studio_select_hosted" || sub == "select_hosted")
        {
            var wallIdSet = new HashSet<long>(targetWalls.Select(w => Ids.Value(w.Id)));
            // Scans every family instance in the document and keeps those whose Host is one of the
            // target walls, skipping invalid objects.
            var hostedInstances = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .Where(fi => fi.IsValidObject && fi.Host is Wall hostWall && wallIdSet.Contains(Ids.Value(hostWall.Id)))
                .ToList();
            var hostedIds = hostedInstances.Select(e => e.Id).ToList();
            try { uidoc?.Selection.SetElementIds(hostedIds); } catch { }

            return BuildJsonResponse(
                isEn ? $"{hostedIds.Count} hosted element(s) selected in Revit." : $"{hostedIds.Count} konuk eleman Revit'te seçildi.",
                elementIds: hostedInstances.Select(e => Ids.Value(e.Id)).ToList<long>(),
                elementIdTexts: hostedInstances.Select(e => Ids.Text(e.Id)).ToList<string>()
            );
        }

        // Any value other than "type_mark" is treated as "wall_mark", which decides between the
        // wall and wall-type parameter lists.
        string seqTarget = GetString(payload, "seq_target", "wall_mark").Trim().ToLowerInvariant();
        if (seqTarget != "type_mark") seqTarget = "wall_mark";

        var targetChoicesList = seqTarget == "type_mark" ? typeChoices : wallChoices;
        string defTargetName = seqTarget == "type_mark" ? "Type Mark" : "Mark";
        string wantedTarget = GetString(payload, "seq_target_param", defTargetName).Trim();

        // The requested parameter is tried as a key token and then by name. If nothing matches,
        // the default "Mark" or "Type Mark" is tried by name only.
        var targetKey = DecodeParamKeyToken(wantedTarget);
        var targetChoice = MatchParameterChoice(targetChoicesList, targetKey, wantedTarget)
            ?? MatchParameterChoice(targetChoicesList, null, defTargetName);

        if (targetChoice == null)
            throw new ArgumentException(isEn ? $"No writable text parameter '{wantedTarget}' found for the selected walls." : $"Seçili duvarlar için yazılabilir '{wantedTarget}' metin parametresi bulunamadı.");

        // Handle refresh_types
        if (sub == "studio_refresh_types" || sub == "refresh_types")
        {
            // In sequential mode a refresh only confirms the scope; unlike transfer mode it sends
            // no option lists.
            return BuildJsonResponse(
                isEn ? $"Sequential numbering scope ready: {targetWalls.Count} walls • Target: {targetChoice.Name}" : $"Sıralı numaralandırma kapsamı hazır: {targetWalls.Count} duvar • Hedef: {targetChoice.Name}",
                extra: new Dictionary<string, object?>
                {
                    ["is_reviewed"] = false,
                    ["can_apply"] = false
                }
            );
        }

        // Build parameters
        string overwriteMode = GetString(payload, "overwrite_mode", string.Empty);
        // Precedence is overwrite_mode, then seq_overwrite_mode, then write_mode, with
        // "empty_only" as the default. Transfer mode defaults to "all", and the value here is
        // passed on without normalizing.
        if (string.IsNullOrWhiteSpace(overwriteMode))
            overwriteMode = GetString(payload, "seq_overwrite_mode", string.Empty);
        if (string.IsNullOrWhiteSpace(overwriteMode))
            overwriteMode = GetString(payload, "write_mode", "empty_only");

        // Defaults are by_type grouping, prefix "W", separator "-", no suffix, type token
        // included, start 1 and 3 digits. A separator sent as an empty string stays empty; only a
        // missing or null one becomes "-". Non-integer start or digit values fall back to their
        // defaults.
        var opts = new WallMarkMath.SequentialNumberingOptions
        {
            TargetKind = seqTarget,
            TargetParamName = targetChoice.Name,
            GroupBy = GetString(payload, "seq_group_by", "by_type"),
            Prefix = GetString(payload, "seq_prefix", "W"),
            Separator = payload.TryGetValue("seq_separator", out var sep) && sep != null ? Convert.ToString(sep, CultureInfo.InvariantCulture) ?? "-" : "-",
            Suffix = GetString(payload, "seq_suffix", ""),
            IncludeTypeToken = ParseBool(payload, "seq_include_type", true),
            StartNumber = ParseInt(payload, "seq_start", 1),
            Digits = ParseInt(payload, "seq_digits", 3),
            OverwriteMode = overwriteMode
        };

        // Covers every numbering option, the target key and the ordinally sorted wall ids. Any
        // change before apply makes apply throw.
        string sig = string.Join("|", new[] {
            "seq",
            opts.TargetKind,
            EncodeParamKeyToken(targetChoice.Key!),
            opts.GroupBy,
            opts.Prefix, opts.Separator, opts.Suffix,
            opts.IncludeTypeToken ? "1" : "0",
            opts.StartNumber.ToString(CultureInfo.InvariantCulture),
            opts.Digits.ToString(CultureInfo.InvariantCulture),
            opts.OverwriteMode,
            string.Join(",", targetWalls.Select(w => Ids.Text(w.Id)).OrderBy(x => x, StringComparer.Ordinal))
        });

        if (sub == "studio_preview" || sub == "preview")
        {
            ctx.ReportProgress(35, 100, isEn
                ? $"Computing sequential wall numbering plan ({targetWalls.Count} walls)..."
                : $"Sıralı duvar poz planı hesaplanıyor ({targetWalls.Count} duvar)...");

            // The plan is built from the walls and the numbering candidates read by this same
            // call's inventory scan.
            var plan = WallMarkService.BuildSequentialWallPlan(doc, targetWalls, targetChoice, opts, candidates, () => ctx.IsCancelled);

            // Storing a sequential plan clears the transfer plan, so only one mode is ever ready
            // to apply.
            _lastSequentialPlan = plan;
            _lastSequentialSignature = sig;
            _lastPreviewedPlan = null;
            _lastPreviewSignature = string.Empty;

            // Translate preview rows
            var previewRows = new List<Dictionary<string, object?>>(plan.Plan.Snapshots.Count);
            foreach (var snap in plan.Plan.Snapshots)
            {
                // Sequential plans report readonly targets where transfer plans report unset
                // sources, so the status set differs by one code.
                string statusRaw = snap.Action switch
                {
                    "change" => "will_change",
                    "unchanged" => "unchanged",
                    "skipped_populated" => "skipped_non_empty",
                    "readonly" => "readonly",
                    _ => "will_change"
                };
                string actionLabel = snap.Action switch
                {
                    "change" => T("Pozlanacak", "Will Number"),
                    "unchanged" => T("Aynı / Değişmeyecek", "Unchanged"),
                    "skipped_populated" => T("Dolu Poz Korundu", "Protected Non-Empty"),
                    "readonly" => T("Salt Okunur", "Read-Only"),
                    _ => snap.Action
                };

                // Rows reuse the transfer column keys. wall_type holds type and level, type_label
                // holds the parameter name and hosted count, source_txt holds the level name, and
                // an empty current value shows as "(Empty)".
                previewRows.Add(new Dictionary<string, object?>
                {
                    ["wall_id"] = snap.WallId,
                    ["target_id"] = snap.TargetId,
                    ["wall_type"] = snap.WallTypeName + " • " + snap.LevelName,
                    ["type_label"] = $"{snap.TargetParamName} ({snap.HostedCount} Hosted)",
                    ["storage"] = "String",
                    ["source_txt"] = snap.LevelName,
                    ["before_txt"] = string.IsNullOrEmpty(snap.Before) ? T("(Boş)", "(Empty)") : snap.Before,
                    ["after_txt"] = snap.After,
                    ["suffix_txt"] = string.Empty,
                    ["status"] = statusRaw,
                    ["status_tr"] = actionLabel
                });
            }

            _lastSequentialPreviewRows = previewRows;
            _lastChangedCount = plan.Plan.Changes.Count;
            _lastUnchangedCount = plan.Plan.UnchangedCount;
            _lastSkippedCount = plan.Plan.SkippedPopulatedCount;
            // The shared "unset" slot holds the read-only count in sequential mode, so the gauge
            // and report show read-only targets in that position.
            _lastUnsetCount = plan.Plan.ReadOnlyCount;

            string gaugeSvg = WallMarkMath.RenderWallMarkTransferProgressGaugeSvg(plan.Plan.Changes.Count, plan.Plan.UnchangedCount, plan.Plan.SkippedPopulatedCount, plan.Plan.ReadOnlyCount, lang);
            string statusLbl = isEn
                ? $"Sequential preview ready: {plan.Plan.Changes.Count} to update, {plan.Plan.UnchangedCount} unchanged, {plan.Plan.SkippedPopulatedCount} protected."
                : $"Sıralı poz önizlemesi hazır: {plan.Plan.Changes.Count} güncellenecek, {plan.Plan.UnchangedCount} aynı, {plan.Plan.SkippedPopulatedCount} dolu korundu.";

            return BuildJsonResponse(statusLbl, extra: new Dictionary<string, object?>
            {
                ["is_reviewed"] = true,
                ["can_apply"] = plan.Plan.Changes.Count > 0,
                ["changed_count"] = plan.Plan.Changes.Count,
                ["unchanged_count"] = plan.Plan.UnchangedCount,
                ["skipped_count"] = plan.Plan.SkippedPopulatedCount,
                ["unset_count"] = plan.Plan.ReadOnlyCount,
                ["gauge_svg"] = gaugeSvg,
                ["review_status_tr"] = statusLbl,
                ["rows"] = previewRows
            });
        }

        // "studio_apply" / "apply" branch
        if (_lastSequentialPlan == null || !Equals(_lastSequentialPlan.Document, doc)
            || !string.Equals(_lastSequentialSignature, sig, StringComparison.Ordinal))
        {
            // Thrown when no sequential preview is stored, when it belongs to another document, or
            // when settings or walls changed since the preview.
            throw new InvalidOperationException(T("Önce güncel duvar poz ayarlarıyla önizleme oluşturun.", "Build a Dry-Run preview with the current sequential numbering settings first."));
        }

        var applied = _lastSequentialPlan;
        ctx.ReportProgress(20, 100, isEn
            ? $"Applying sequential numbering ({applied.Plan.Changes.Count} targets)..."
            : $"Sıralı numaralandırma uygulanıyor ({applied.Plan.Changes.Count} duvar)...");

        // Uses the same rule as the transfer apply: no batch size for up to 100 changes, batch
        // size 100 above that. Progress maps onto 20–92.
        int confirmed = WallMarkService.ApplySequentialWallPlan(doc, applied,
            batchSize: applied.Plan.Changes.Count <= 100 ? null : 100,
            progressCallback: (cur, tot) => ctx.ReportProgress(20 + (int)Math.Round(72.0 * cur / Math.Max(1, tot)), 100, isEn ? $"Numbering walls ({cur}/{tot})..." : $"Duvarlar numaralandırılıyor ({cur}/{tot})..."),
            isCancelled: () => ctx.IsCancelled);

        ctx.ReportProgress(95, 100, T("Sıralı numaralandırma tamamlandı.", "Sequential numbering completed."));

        // Cleared after a successful apply. The next export then no longer counts as sequential.
        _lastSequentialPlan = null;
        _lastSequentialSignature = string.Empty;

        string statusMsgSeq = isEn
            ? $"Sequential wall numbering complete: {confirmed} target(s) ({opts.TargetParamName}) updated."
            : $"Sıralı duvar numaralandırma tamamlandı: {confirmed} hedef ({opts.TargetParamName}) güncellendi.";

        return BuildJsonResponse(statusMsgSeq, extra: new Dictionary<string, object?>
        {
            ["is_reviewed"] = false,
            ["can_apply"] = false,
            ["changed_count"] = confirmed,
            ["unchanged_count"] = applied.Plan.UnchangedCount,
            ["skipped_count"] = applied.Plan.SkippedPopulatedCount,
            ["unset_count"] = applied.Plan.ReadOnlyCount,
            ["review_status_tr"] = statusMsgSeq
        });
    }

    // ─── Payload parsers & formatters ───────────────────────────────────────
    private static (List<HostedTypeChoice> selectedTypes, bool explicitlyEmpty) ResolveSelectedHostedTypes(
        IReadOnlyList<HostedTypeChoice> allTypeChoices,
        IDictionary<string, object?> payload)
    {
        // The first non-null key among hosted_types, selected_row_ids, type_ids and ids supplies
        // the selection; later keys are ignored.
        object? rawIdsObj = null;
        bool payloadHasSelection = false;

        if (payload.TryGetValue("hosted_types", out var htObj) && htObj != null)
        {
            rawIdsObj = htObj;
            payloadHasSelection = true;
        }
        else if (payload.TryGetValue("selected_row_ids", out var srIds) && srIds != null)
        {
            rawIdsObj = srIds;
            payloadHasSelection = true;
        }
        else if (payload.TryGetValue("type_ids", out var tiObj) && tiObj != null)
        {
            rawIdsObj = tiObj;
            payloadHasSelection = true;
        }
        else if (payload.TryGetValue("ids", out var iObj) && iObj != null)
        {
            rawIdsObj = iObj;
            payloadHasSelection = true;
        }

        // With no selection key at all, every type counts as selected, unlike an explicitly empty
        // list.
        if (!payloadHasSelection)
            return (allTypeChoices.ToList(), false);

        var parsed = ParseSelectionTokens(rawIdsObj);
        // An explicitly empty selection returns an empty list with the flag set, so the
        // non-refresh branches reject it.
        if (parsed.ExplicitEmpty)
            return (new List<HostedTypeChoice>(), true);

        // Text tokens match a type's Id or Label case-insensitively. Numeric ids match a type's Id
        // text or any of its instance ids ordinally, so sending the id of one instance selects
        // that instance's whole type.
        var tokenSet = new HashSet<string>(parsed.Tokens, StringComparer.OrdinalIgnoreCase);
        var idSet = new HashSet<string>(parsed.NumericIds.Select(x => x.ToString(CultureInfo.InvariantCulture)), StringComparer.Ordinal);

        var filteredTypes = allTypeChoices.Where(tc =>
            idSet.Contains(tc.Id) ||
            tokenSet.Contains(tc.Id) ||
            tokenSet.Contains(tc.Label) ||
            tc.Elements.Any(el => idSet.Contains(Ids.Text(el.Id)))
        ).ToList();

        return (filteredTypes, false);
    }

    /// <summary>
    /// Whitelist checked before dispatch. "run" is accepted but matches no branch in either
    /// handler, so it falls through to the apply branch and needs a matching preview like apply.
    /// </summary>
    private static bool IsSupportedSubAction(string sub)
    {
        return sub == "export_csv" || sub == "export_excel" || sub == "export_xlsx" || sub == "export_html" || sub == "export_report"
               || sub == "open_view"
               || sub == "studio_refresh_types" || sub == "refresh_types"
               || sub == "studio_select_hosted" || sub == "select_hosted"
               || sub == "studio_select_walls" || sub == "select_walls"
               || sub == "studio_preview" || sub == "preview"
               || sub == "studio_apply" || sub == "apply"
               || sub == "run";
    }

    /// <summary>
    /// Converts parameter choices for the page, encoding each key as a token. DisplayLabel is
    /// simply a copy of Label.
    /// </summary>
    private static List<WallMarkMath.ParamOptionDto> ToParamDtos(IEnumerable<ParameterChoice> choices)
    {
        return choices.Select(c => new WallMarkMath.ParamOptionDto
        {
            KeyToken = EncodeParamKeyToken(c.Key),
            Name = c.Name,
            Label = c.Label,
            DisplayLabel = c.Label,
            Storage = c.Storage,
            Spec = c.Spec
        }).ToList();
    }

    /// <summary>
    /// Tries in order: an exact key match, a unique exact label, a unique exact name, then a unique
    /// Turkish-folded name. The label step compares the raw wantedName, while the name steps use
    /// the cleaned form. Several label matches fall through to the name steps, but several name
    /// matches throw.
    /// </summary>
    private static ParameterChoice? MatchParameterChoice(
        IReadOnlyList<ParameterChoice> choices,
        (string bip, string param)? wantedKey,
        string? wantedName)
    {
        if (choices == null || choices.Count == 0) return null;

        if (wantedKey != null)
        {
            foreach (var c in choices)
            {
                if (c.Key.Item1 == wantedKey.Value.bip && c.Key.Item2 == wantedKey.Value.param)
                    return c;
            }
        }

        string cleanName = TurkishText.ToUnicode(wantedName, true).Trim();
        int unitIdx = cleanName.IndexOf(" [", StringComparison.Ordinal);
        // Strips a trailing unit part. For example, "Width [mm]" becomes "Width". A name that
        // starts with " [" is left as it is.
        if (unitIdx > 0) cleanName = cleanName.Substring(0, unitIdx).Trim();

        // 1) EXACT label match, then exact name match.
        var exactLabel = choices.Where(c => string.Equals(c.Label, wantedName, StringComparison.Ordinal)).ToList();
        if (exactLabel.Count == 1) return exactLabel[0];

        var exactName = choices.Where(c => string.Equals(c.Name, cleanName, StringComparison.Ordinal)).ToList();
        if (exactName.Count > 1)
            throw new ArgumentException($"Parameter name '{cleanName}' is ambiguous across multiple parameter definitions; select by exact parameter key.");
        if (exactName.Count == 1) return exactName[0];

        // 2) TR-insensitive (casing/diacritics) name match.
        string fold = TurkishText.TrFold(cleanName);
        var foldedName = choices.Where(c => string.Equals(TurkishText.TrFold(c.Name), fold, StringComparison.Ordinal)).ToList();
        if (foldedName.Count > 1)
            throw new ArgumentException($"Parameter name '{cleanName}' is ambiguous across multiple parameter definitions; select by exact parameter key.");
        if (foldedName.Count == 1) return foldedName[0];

        return null;
    }

    /// <summary>
    /// Returns an encoded token, not a choice, because the result goes straight into
    /// selected_source_key or selected_target_key.
    /// </summary>
    private static string PickPreferredChoiceToken(IReadOnlyList<ParameterChoice> choices, (string bip, string param)? previousKey, string[] preferredNames)
    {
        if (choices == null || choices.Count == 0) return string.Empty;

        if (previousKey != null)
        {
            foreach (var c in choices)
            {
                if (c.Key.Item1 == previousKey.Value.bip && c.Key.Item2 == previousKey.Value.param)
                    return EncodeParamKeyToken(c.Key);
            }
        }

        foreach (var pn in preferredNames)
        {
            string fold = TurkishText.TrFold(pn);
            foreach (var c in choices)
            {
                if (string.Equals(TurkishText.TrFold(c.Name), fold, StringComparison.Ordinal))
                    return EncodeParamKeyToken(c.Key);
            }
        }

        return EncodeParamKeyToken(choices[0].Key);
    }

    /// <summary>
    /// Starts from ok=true and one status text under two keys. Entries in extra are copied last, so
    /// they can override ok, status_text or message.
    /// </summary>
    private string BuildJsonResponse(string statusText, List<long>? elementIds = null, List<string>? elementIdTexts = null, Dictionary<string, object?>? extra = null)
    {
        var result = new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["status_text"] = statusText,
            ["message"] = statusText
        };
        if (elementIds != null) result["element_ids"] = elementIds;
        if (elementIdTexts != null) result["element_ids_text"] = elementIdTexts;
        if (extra != null)
        {
            foreach (var kv in extra)
                result[kv.Key] = kv.Value;
        }
        return Json.Dumps(result);
    }

    /// <summary>
    /// The fallback is only used when the key is missing or its value is null; a present empty
    /// string comes back empty.
    /// </summary>
    private static string GetString(IDictionary<string, object?>? dict, string key, string fallback = "")
    {
        if (dict != null && dict.TryGetValue(key, out var val) && val != null)
            return Convert.ToString(val, CultureInfo.InvariantCulture) ?? fallback;
        return fallback;
    }

    /// <summary>
    /// Parses invariant integer text; anything else gives the fallback. For example, "007" gives 7,
    /// while "3.0" or "" give the fallback.
    /// </summary>
    private static int ParseInt(IDictionary<string, object?>? dict, string key, int fallback)
    {
        if (dict != null && dict.TryGetValue(key, out var val) && val != null)
        {
            if (int.TryParse(Convert.ToString(val, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                return v;
        }
        return fallback;
    }

    /// <summary>
    /// A real bool is used as is; text is trimmed and lower-cased. true/1/yes/on and false/0/no/off
    /// are recognized, and anything else, such as "maybe", gives the fallback.
    /// </summary>
    private static bool ParseBool(IDictionary<string, object?>? dict, string key, bool fallback)
    {
        if (dict != null && dict.TryGetValue(key, out var val) && val != null)
        {
            if (val is bool b)
                return b;
            string s = Convert.ToString(val, CultureInfo.InvariantCulture)?.Trim().ToLowerInvariant() ?? string.Empty;
            if (s == "true" || s == "1" || s == "yes" || s == "on")
                return true;
            if (s == "false" || s == "0" || s == "no" || s == "off")
                return false;
        }
        return fallback;
    }

    /// <summary>
    /// Set by a transfer preview and cleared by a sequential preview or a successful transfer
    /// apply. Apply will only run this exact object.
    /// </summary>
    private WallMarkTransferPlan? _lastPreviewedPlan;
    /// <summary>
    /// Set by a sequential preview and cleared by a transfer preview or a successful sequential
    /// apply. Export also reads it to decide the report mode.
    /// </summary>
    private WallMarkService.RevitSequentialWallPlan? _lastSequentialPlan;
    /// <summary>
    /// Set by the initial render and only read by the HTML report export.
    /// </summary>
    private Dictionary<string, object?>? _lastFireAcousticAudit;
    private int _lastDistinctWallCount;
    /// <summary>
    /// These four counts come from the most recent preview of either mode and are not reset by
    /// apply. _lastUnsetCount holds read-only targets in sequential mode.
    /// </summary>
    private int _lastChangedCount;
    private int _lastUnchangedCount;
    private int _lastSkippedCount;
    private int _lastUnsetCount;
    /// <summary>
    /// Must equal the signature rebuilt at apply time; empty whenever no transfer plan is stored.
    /// </summary>
    private string _lastPreviewSignature = string.Empty;
    /// <summary>
    /// Preview rows are kept per mode so the HTML report can show whichever mode it selects.
    /// </summary>
    private List<Dictionary<string, object?>> _lastTransferPreviewRows = new();
    private List<Dictionary<string, object?>> _lastSequentialPreviewRows = new();
    private string _lastSequentialSignature = string.Empty;
    /// <summary>
    /// Keys are compared ordinally and are never removed, so values persist across actions until
    /// overwritten.
    /// </summary>
    private Dictionary<string, object?> _uiState = new(StringComparer.Ordinal);
    /// <summary>
    /// The hosted-type table from the last render, used for the HTML report and its row count.
    /// </summary>
    private List<WallMarkMath.HostedTypeStudioRecord> _lastHostedTypes = new();
}
