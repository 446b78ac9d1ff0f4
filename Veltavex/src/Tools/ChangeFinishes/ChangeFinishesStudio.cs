/*
 * Runs a web-view studio where a user maps room finish schedule columns, reviews per-room finish
 * groups and writes chosen finish types back into a Revit document. RenderInitialHtml loads the
 * finish rows, picks a schedule and returns the full HTML page. Every later UI command goes
 * through ExecuteStudioAction, which works on the Revit thread, changes the shared fields and
 * answers with a JSON envelope built by Response and State. The rows, the active schedule, the
 * column mapping and a snapshot of the reviewed inputs carry over between calls. A schedule or
 * column change therefore invalidates the mapping until a check, reload or preset sync takes a new
 * snapshot. Updates are refused while that snapshot differs, unless manual mode runs with no
 * resolved schedule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Tools.ModelHealthAuditor;

namespace Veltavex.Tools.ChangeFinishes;

/// <summary>
/// Studio handler for <c>solve.change_finishes</c>.
/// </summary>
[VeltavexTool("solve.change_finishes")]
[VeltavexTool("change_finishes")]
public sealed class ChangeFinishesStudio : IStudioToolHandler
{
    /// <summary>
    /// Bound on first use to the document the studio opened in; RequireDocument then rejects any
    /// call made from another document or after this one becomes invalid.
    /// </summary>
    private Document? _document;
    /// <summary>
    /// Finish groups under review. Their list order is the rendered order: ResolveRow's cf_N and
    /// numeric keys index into it, and State copies departments across by position.
    /// </summary>
    private List<ChangeFinishesRow> _rows = new();
    /// <summary>
    /// Set after the first row scan so later calls reuse _rows instead of rescanning; the test
    /// constructor sets it at once, so no scan happens there.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Inputs() snapshot taken when the mapping was last checked, reloaded or synced. A current
    /// snapshot that differs means the schedule or columns changed since that review.
    /// </summary>
    private string? _reviewedInputs;
    /// <summary>
    /// Empty string means the user cleared the schedule choice. Null means nothing was chosen yet,
    /// so the initial render takes the first collected schedule.
    /// </summary>
    private string? _activeScheduleName;
    /// <summary>
    /// UniqueId of the schedule named by _activeScheduleName, or null when no schedule has that
    /// name; manual mode treats null as working without a schedule.
    /// </summary>
    private string? _activeScheduleUid;
    /// <summary>
    /// Maps column roles such as room_name_param or wall_code_param to schedule header names; both
    /// constructors seed base_code_param after loading the stored settings.
    /// </summary>
    private readonly Dictionary<string, string> _columns;
    /// <summary>
    /// Last status text; Response sends it both as message and as status_message_tr.
    /// </summary>
    private string? _statusBanner;
    /// <summary>
    /// Volatile because the cancel action sets it while a long operation polls it through the
    /// cancellationRequested callbacks.
    /// </summary>
    private volatile bool _cancelRequested;
    /// <summary>
    /// Whether the current column mapping has been checked against the schedule. Updates are
    /// refused while it is false, except in manual mode with no schedule.
    /// </summary>
    private bool _mappingValid = true;
    /// <summary>
    /// Created on the first focus, sectionbox or isolate action and kept, so reset_view can undo
    /// that view change; reset does nothing before then.
    /// </summary>
    private WarningNavigator? _navigator;
    /// <summary>
    /// Last non-null value seen for each UI key. Render binds these into the HTML so a rebuilt page
    /// restores tab, filters, paging and scroll position.
    /// </summary>
    private readonly Dictionary<string, object?> _uiState = new(StringComparer.Ordinal);
    /// <summary>
    /// Only these keys are copied from a payload into _uiState; any other key is ignored.
    /// </summary>
    private static readonly string[] UiStateKeys = new[]
    {
        "active_tab",
        "level_filter",
        "dept_filter",
        "status_filter",
        "search_query",
        "page_size",
        "page",
        "scroll_top",
    };

    /// <summary>
    /// Starts from the stored finish column settings, then pins the base finish column to the "Base
    /// Finish" header.
    /// </summary>
    public ChangeFinishesStudio()
    {
        _columns = FinishSelectionRules.LoadOrSaveFinishColumnSettings();
        _columns["base_code_param"] = "Base Finish";
    }

    /// <summary>Test hook: pre-loaded rows, no Revit data access.</summary>
    public ChangeFinishesStudio(
        Document? document,
        IEnumerable<ChangeFinishesRow> rows,
        string scheduleName,
        IDictionary<string, string>? columns = null,
        bool mappingValid = true)
    {
        _document = document;
        // Materialises the rows once, so a lazy enumerable is not re-run on each access.
        _rows = rows.ToList();
        // Marked as loaded so neither RenderInitialHtml nor an action calls into the document to
        // scan rooms.
        _loaded = true;
        _activeScheduleName = scheduleName;
        _mappingValid = mappingValid;
        // Caller columns are layered on last, so they can replace even the pinned base_code_param.
        _columns = FinishSelectionRules.LoadOrSaveFinishColumnSettings();
        _columns["base_code_param"] = "Base Finish";
        if (columns is not null)
            foreach (var pair in columns) _columns[pair.Key] = pair.Value;
    }

    /// <summary>
    /// Matches the first registration attribute; the plain change_finishes id reaches the same
    /// handler.
    /// </summary>
    public string ToolId => "solve.change_finishes";

    /// <summary>
    /// Reads the UI language with "tr" as fallback; only "en" in any letter case selects English.
    /// </summary>
    private static bool IsEnglish() => string.Equals(
        ThemeShell.GetUiLanguage("tr"),
        "en",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the first text unless the UI language is English, in which case it returns the
    /// second.
    /// </summary>
    private static string Loc(string tr, string en) => IsEnglish() ? en : tr;

    /// <summary>
    /// Binds _document on the first call, then demands that later calls come from that very
    /// document. Example: a call with no active document throws, even on first use, because current
    /// is null.
    /// </summary>
    private Document RequireDocument(Document? current)
    {
        _document ??= current;
        // Also throws if the bound document was closed or invalidated, since IsValidObject is then
        // false.
        if (_document is null || !_document.IsValidObject || current is null || !_document.Equals(current))
            throw new InvalidOperationException(
                "The active document changed. Reopen Change Finishes in the reviewed document.");
        return _document;
    }

    /// <summary>
    /// Serialises the schedule UniqueId and the columns sorted by key with trimmed values. Two
    /// snapshots therefore compare equal regardless of dictionary order or stray spaces: a wall
    /// column of " W " and one of "W" give the same text.
    /// </summary>
    private string Inputs() => Json.Dumps(new object?[]
    {
        _activeScheduleUid,
        _columns.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => new[] { p.Key, p.Value.Trim() }).ToList(),
    });

    /// <summary>
    /// Merges UI state from the payload: values nested under ui_state are read first, then
    /// top-level values with the same keys, so a top-level value wins. Null values never overwrite
    /// a stored one.
    /// </summary>
    private void UpdateUiState(IDictionary<string, object?>? payload)
    {
        if (payload is null) return;
        if (payload.TryGetValue("ui_state", out var nested)
            && nested is IDictionary<string, object?> ui)
        {
            foreach (var key in UiStateKeys)
            {
                if (ui.TryGetValue(key, out var value) && value is not null)
                    _uiState[key] = value;
            }
        }
        foreach (var key in UiStateKeys)
        {
            if (payload.TryGetValue(key, out var value) && value is not null)
                _uiState[key] = value;
        }
    }

    /// <summary>
    /// First-page path. It loads rows only if not yet loaded, selects a schedule and returns themed
    /// HTML rather than the JSON envelope used by actions.
    /// </summary>
    public string RenderInitialHtml(ToolLaunchContext ctx)
    {
        ctx?.ReportProgress(10, 100, Loc("Mahal ve kaplama grupları yükleniyor...", "Loading room finish groups..."));
        var doc = RequireDocument(ctx?.Doc);
        if (!_loaded)
        {
            // Scan progress fills 10 to 65 percent. Example: cur 1 of tot 4 gives 10 +
            // round(13.75) = 24. Math.Max keeps a zero total from dividing by zero.
            _rows = RoomFinishOperationService.LoadRoomFinishRows(
                doc,
                withElementIds: true,
                onProgress: ctx is null ? null : (cur, tot, _) =>
                    ctx.ReportProgress(10 + (int)Math.Round(55.0 * cur / Math.Max(1, tot)), 100, Loc($"Mahal kaplamaları taranıyor ({cur}/{tot})...", $"Scanning room finishes ({cur}/{tot})...")),
                cancellationRequested: ctx is null ? null : () => _cancelRequested || ctx.IsCancelled);
            _loaded = true;
        }
        ctx?.ReportProgress(70, 100, Loc("Mahal metraj tabloları (Schedules) toplanıyor...", "Collecting room finish schedules..."));
        var schedules = RoomFinishOperationService.CollectRoomSchedules(doc);
        // Falls back to the first schedule only when none was chosen; a cleared choice ("") is
        // kept.
        _activeScheduleName ??= schedules.FirstOrDefault()?.Name;
        // SingleOrDefault throws if two schedules share the chosen name.
        _activeScheduleUid = schedules.SingleOrDefault(s => s.Name == _activeScheduleName)?.UniqueId;
        // The baseline snapshot is taken only once, so later renders never silently accept changed
        // inputs.
        _reviewedInputs ??= Inputs();
        ctx?.ReportProgress(92, 100, Loc("Change Finishes Studio hazırlanıyor...", "Preparing Change Finishes Studio..."));
        return Render(doc);
    }

    /// <summary>
    /// Dispatches one studio command and returns the JSON envelope, or null for cancel. A
    /// cancellation becomes an ok=false, cancelled=true envelope instead of an exception.
    /// </summary>
    public string? ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object?>? payload)
    {
        // Action names are matched trimmed and lower-cased, so " Preview " and "preview" select
        // the same branch.
        var action = (subAction ?? "").Trim().ToLowerInvariant();
        // Handled before the Revit call so it can set the flag while another action is still
        // running and polling it.
        if (action is "cancel" or "studio_cancel")
        {
            _cancelRequested = true;
            return null;
        }
        // Unknown actions are rejected here, before any document work.
        if (!new[]
            {
                "preview", "dryrun_update", "check_materials", "reload", "reload_rooms",
                "apply_overrides", "select_in_model", "export_csv", "export_xlsx",
                "export_html_report", "get_schedule_headers", "apply_preset",
                "focus", "sectionbox", "isolate", "reset_view",
                "run", "update", "studio_mark_dirty", "studio_set_finish",
                "studio_select_rows", "studio_check_materials", "studio_update_all", "studio_get_state",
                "refresh_report",
            }.Contains(action))
            throw new ArgumentException("Unsupported Change Finishes action: " + action);
        // Filled inside the Revit callback; branches that end without assigning it return null.
        string? html = null;
        try
        {
            // All document access runs inside this callback; the result leaves only through the
            // captured html variable.
            ctx.InvokeOnRevit(uiApp =>
        {
            // Set only once configured updates have been written. If building the response fails
            // after that, the error is wrapped with the updated count so the caller can tell the
            // model already changed.
            int? updatedBeforeRefresh = null;
            // Clears a cancel request left over from an earlier action.
            _cancelRequested = false;
            UpdateUiState(payload);
            var doc = RequireDocument(uiApp.ActiveUIDocument?.Document);
            // Same lazy load as the initial render; here scan progress fills 10 to 50 percent.
            if (!_loaded)
            {
                _rows = RoomFinishOperationService.LoadRoomFinishRows(
                    doc, withElementIds: true,
                    onProgress: (cur, tot, _) => ctx.ReportProgress(10 + (int)Math.Round(40.0 * cur / Math.Max(1, tot)), 100, Loc("Mahal kaplamaları yükleniyor...", "Loading room finishes...")),
                    cancellationRequested: () => _cancelRequested || ctx.IsCancelled);
                _loaded = true;
            }
            var options = ExtractOptionsMap(payload);
            // Accepts only text that bool.TryParse understands ("true" or "false" in any case);
            // "1", "yes" or a missing key give the fallback.
            bool OptionFlag(string key, bool fallback)
                => options.TryGetValue(key, out var text) && bool.TryParse(text, out var flag) ? flag : fallback;
            var schedules = RoomFinishOperationService.CollectRoomSchedules(doc);
            // Only existing column roles can be changed; unknown option keys are not added. The
            // key list is copied first because assigning while enumerating Keys would throw.
            foreach (var key in _columns.Keys.ToList())
                if (options.TryGetValue(key, out var optionValue))
                    _columns[key] = optionValue.Trim();
            // An explicit empty schedule_uid together with schedule_name means the user cleared
            // the schedule.
            if (options.TryGetValue("schedule_name", out var clearedName) && options.ContainsKey("schedule_uid")
                && string.IsNullOrEmpty(options["schedule_uid"]))
            {
                _activeScheduleName = "";
            }
            else
            {
                if (options.TryGetValue("schedule_name", out var requestedName)
                    && !string.IsNullOrEmpty(requestedName))
                    _activeScheduleName = requestedName;
            }
            // schedule_id and then schedule_uid are applied after schedule_name, so the most
            // specific identity given wins; an id or uid that does not resolve to a schedule
            // throws.
            if (options.TryGetValue("schedule_id", out var id) && !string.IsNullOrEmpty(id))
            {
                var requested = Ids.Value(id);
                var schedule = doc.GetElement(Ids.Create(requested)) as ViewSchedule
                    ?? throw new ArgumentException("The requested schedule is unavailable.");
                _activeScheduleName = schedule.Name;
            }
            if (options.TryGetValue("schedule_uid", out var requestedUid))
            {
                if (string.IsNullOrEmpty(requestedUid))
                {
                    _activeScheduleName = "";
                }
                else
                {
                    var schedule = doc.GetElement(requestedUid) as ViewSchedule
                        ?? throw new ArgumentException("The requested schedule is unavailable.");
                    _activeScheduleName = schedule.Name;
                }
            }
            // Matches by exact, case-sensitive name; a cleared or unknown name leaves no active
            // schedule.
            var active = string.IsNullOrEmpty(_activeScheduleName)
                ? null
                : schedules.SingleOrDefault(s => string.Equals(s.Name, _activeScheduleName, StringComparison.Ordinal));
            _activeScheduleUid = active?.UniqueId;
            // Any drift from the reviewed snapshot invalidates the mapping here; only check,
            // reload, preset sync, manual mark-dirty and a finished update set it valid again.
            if (_reviewedInputs is not null && Inputs() != _reviewedInputs) _mappingValid = false;

            // manual_mode is read with PyText.Truthy, unlike the bool.TryParse rule of OptionFlag.
            var manualMode = options.TryGetValue("manual_mode", out var manualModeString)
                && PyText.Truthy(manualModeString);
            // Applies finish picks, then decides validity: in manual mode with no schedule the
            // current inputs become the reviewed baseline; otherwise the user must run Check
            // Materials again.
            if (action == "studio_mark_dirty")
            {
                ApplyOverrides(payload);
                if (manualMode && string.IsNullOrEmpty(_activeScheduleUid))
                {
                    _mappingValid = true;
                    _reviewedInputs = Inputs();
                    _statusBanner = Loc("Manuel kaplama düzenleme modu aktif.", "Manual finish editing mode active.");
                }
                else
                {
                    _mappingValid = false;
                     _statusBanner = Loc("Schedule veya sütun değişti; güncellemeden önce Malzemeleri Kontrol Et çalıştırın.", "Schedule or columns changed; run Check Materials before updating.");
                }
                html = Response(doc);
                return;
            }

            // Returns the schedule's headers and suggested column mappings as extra payload
            // entries without changing _columns. The header count falls back to 0 when the headers
            // are not a list.
            if (action == "get_schedule_headers")
            {
                if (active is null) throw new ArgumentException("Please select a valid schedule to inspect columns.");
                var inspect = RoomFinishOperationService.InspectScheduleMetadata(doc, active);
                var extra = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["schedule_headers"] = inspect["headers"],
                    ["suggested_columns"] = inspect["suggested_columns"],
                };
                var headerCount = (inspect["headers"] as System.Collections.IList)?.Count ?? 0;
                var err = inspect["error"] as string;
                _statusBanner = err is { Length: > 0 }
                    ? Loc("Schedule okuma uyarısı: ", "Schedule inspect warning: ") + err
                    : Loc(
                        $"'{active.Name}': {headerCount} sütun algılandı ve eşleşmeler önerildi.",
                        $"'{active.Name}': {headerCount} columns detected and mappings suggested.");
                html = Response(doc, extra);
                return;
            }

            // Rescans the rooms; progress fills 15 to 85 percent. A fresh scan counts as reviewed,
            // so validity and the snapshot are reset.
            if (action is "reload" or "reload_rooms")
            {
                ctx.ReportProgress(15, 100, Loc("Mahal ve kaplama grupları yeniden yükleniyor...", "Reloading room finish groups..."));
                _rows = RoomFinishOperationService.LoadRoomFinishRows(
                    doc,
                    withElementIds: true,
                    onProgress: (cur, tot, _) => ctx.ReportProgress(
                        15 + (int)Math.Round(70.0 * cur / Math.Max(1, tot)), 100,
                        Loc($"Mahaller taranıyor ({cur}/{tot})...", $"Scanning rooms ({cur}/{tot})...")),
                    cancellationRequested: () => _cancelRequested || ctx.IsCancelled);
                _mappingValid = true;
                _reviewedInputs = Inputs();
                _statusBanner = Loc($"{_rows.Count} mahal/kategori/tip grubu yeniden yüklendi.", $"Reloaded {_rows.Count} room/category/type groups.");
                ctx.ReportProgress(92, 100, Loc("Görünüm güncelleniyor...", "Updating studio view..."));
                html = Response(doc);
                return;
            }

            // Rereads finish codes from the active schedule into the rows. Validity is cleared
            // first, so an exception part way through leaves the mapping marked unchecked.
            if (action is "preview" or "check_materials" or "studio_check_materials")
            {
                _mappingValid = false;
                if (active is null) throw new ArgumentException("Please select a valid schedule.");
                ctx.ReportProgress(25, 100, Loc("Schedule sütun eşleşmeleri ve malzemeler kontrol ediliyor...", "Checking schedule column mappings and materials..."));
                ctx.ThrowIfCancelled();
                // Saves the four room, wall, floor and ceiling column names; the base column is
                // passed to the next call but is not part of this save.
                FinishSelectionRules.LoadOrSaveFinishColumnSettings(
                    _columns["room_name_param"], _columns["wall_code_param"],
                    _columns["floor_code_param"], _columns["ceiling_code_param"], save: true);
                // A blank base column is passed as null to ApplyScheduleToFinishRows.
                var baseColumnName = _columns.TryGetValue("base_code_param", out var baseColumn) ? baseColumn : "";
                RoomFinishOperationService.ApplyScheduleToFinishRows(
                    doc, _rows, active,
                    _columns["room_name_param"], _columns["wall_code_param"],
                    _columns["floor_code_param"], _columns["ceiling_code_param"],
                    string.IsNullOrWhiteSpace(baseColumnName) ? null : baseColumnName);
                _mappingValid = true;
                _reviewedInputs = Inputs();
                var summary = FinishSelectionRules.SummarizeChangeFinishesPlan(_rows);
                _statusBanner = Loc(
                    $"'{active.Name}': {summary["changed_count"]} grup değişecek, {summary["unresolved_count"]} grubun kodu eşleşmedi.",
                    $"'{active.Name}': {summary["changed_count"]} group(s) will change, {summary["unresolved_count"]} unresolved.");
                ctx.ReportProgress(92, 100, Loc("Önizleme raporu hazırlanıyor...", "Preparing preview report..."));
                html = Response(doc);
                return;
            }

            // Counts what an update would touch without writing anything. Validity is judged the
            // same way as in the run gate, which includes snapshot drift.
            if (action == "dryrun_update")
            {
                ctx.ReportProgress(30, 100, Loc("Dry-Run etki analizi hesaplanıyor...", "Computing Dry-Run impact summary..."));
                ApplyOverrides(payload);
                ctx.ThrowIfCancelled();
                var state = State(doc);
                var rowsList = state["rows"] as List<Dictionary<string, object?>> ?? new List<Dictionary<string, object?>>();
                var manualReview = manualMode && string.IsNullOrEmpty(_activeScheduleUid);
                var impact = ChangeFinishesReportHtml.ComputeDryRunImpact(
                    rowsList.Cast<IDictionary<string, object?>>(),
                    scheduleMappingValid: _mappingValid && (_reviewedInputs is null || Inputs() == _reviewedInputs),
                    manualMode: manualReview,
                    lang: ThemeShell.GetUiLanguage("tr"));
                // The impact values are converted with the invariant culture, so boxed numbers of
                // any integer type read the same.
                var changedRows = Convert.ToInt32(impact["changed_rows"], CultureInfo.InvariantCulture);
                var affectedElements = Convert.ToInt32(impact["affected_elements"], CultureInfo.InvariantCulture);
                var unresolvedRows = Convert.ToInt32(impact["unresolved_rows"], CultureInfo.InvariantCulture);
                var conflictCount = Convert.ToInt32(impact["conflict_count"], CultureInfo.InvariantCulture);
                _statusBanner = Loc(
                    $"Dry-Run hazır: {changedRows} grup ({affectedElements} eleman) güncellenecek, {unresolvedRows} eşleşmeyen, {conflictCount} çakışma.",
                    $"Dry-Run ready: {changedRows} group(s) ({affectedElements} element(s)) to update, {unresolvedRows} unresolved, {conflictCount} conflict(s).");
                ctx.ReportProgress(95, 100, Loc("Dry-Run özeti hazır.", "Dry-Run summary ready."));
                html = Response(doc, new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["dryrun_impact"] = impact,
                });
                return;
            }

            // Writes preset finish parameters onto rooms, or only plans them when preview_only is
            // set. Target rooms come from the selection keys or default to every row's room.
            if (action == "apply_preset")
            {
                var previewOnly = OptionFlag("preview_only", false);
                var (targetOk, roomIdsForPreset, targetCancelled, targetReason) =
                    FinishSelectionRules.ResolvePresetTargetSelection(
                        payload,
                        _rows.Select(r => r.RoomId),
                        p => ResolveSelectedRows(p).Select(r => r.RoomId));

                // A cancelled target (for example an explicit empty selection) writes nothing;
                // preview callers still get an empty preset_preview list.
                if (targetCancelled)
                {
                    _statusBanner = targetReason ?? Loc(
                        "Seçili mahal satırı yok: parametre eşitleme yapılmadı (0 oda değiştirildi).",
                        "No room rows selected: 0 rooms changed.");
                    html = previewOnly
                        ? Response(doc, new Dictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["preset_preview"] = new List<Dictionary<string, object?>>(),
                        })
                        : Response(doc);
                    return;
                }

                ctx.ReportProgress(25, 100, previewOnly
                    ? Loc("Mahal parametre preseti önizleniyor...", "Previewing room function presets...")
                    : Loc("Mahal kaplama parametreleri eşleştiriliyor...", "Applying room finish presets..."));
                // Options missing from the payload fall back to the defaults written here: presets
                // on, all four categories applied, only unassigned rooms, no bounding-wall sync.
                var presetResult = RoomFinishOperationService.ApplyRoomFinishParametersPreset(
                    doc,
                    roomIdsForPreset,
                    usePresets: OptionFlag("use_presets", true),
                    defaultFloor: GetOptionString(options, "default_floor", ""),
                    defaultWall: GetOptionString(options, "default_wall", ""),
                    defaultCeiling: GetOptionString(options, "default_ceiling", ""),
                    defaultBase: GetOptionString(options, "default_base", ""),
                    applyFloors: OptionFlag("apply_floors", true),
                    applyWalls: OptionFlag("apply_walls", true),
                    applyCeilings: OptionFlag("apply_ceilings", true),
                    applyBase: OptionFlag("apply_base", true),
                    onlyUnassigned: OptionFlag("only_unassigned", true),
                    syncBoundingElements: OptionFlag("sync_bounding_elements", false),
                    previewOnly: previewOnly,
                    cancellationRequested: () => _cancelRequested || ctx.IsCancelled);

                // A non-blank warning ends the action with that message, without reloading rows or
                // marking the mapping valid.
                if (presetResult.TryGetValue("warning", out var warningObj)
                    && warningObj is string warning && !string.IsNullOrWhiteSpace(warning))
                {
                    _statusBanner = warning;
                    html = previewOnly
                        ? Response(doc, new Dictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["preset_preview"] = presetResult["preview_rows"],
                        })
                        : Response(doc);
                    return;
                }

                // Equals on the boxed value is true only for a boolean true, not for "true" as
                // text.
                if (Equals(presetResult["preview_only"], true))
                {
                    _statusBanner = Loc(
                        $"Ön İnceleme: {presetResult["planned_rooms"]} mahal için parametre güncellemesi planlandı.",
                        $"Preview: parameter updates planned for {presetResult["planned_rooms"]} room(s).");
                    html = Response(doc, new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["preset_preview"] = presetResult["preview_rows"],
                    });
                    return;
                }

                // Parameters changed in the model, so rows are rescanned and the new state becomes
                // the reviewed baseline.
                _rows = RoomFinishOperationService.LoadRoomFinishRows(
                    doc,
                    withElementIds: true,
                    cancellationRequested: () => _cancelRequested || ctx.IsCancelled);
                _mappingValid = true;
                _reviewedInputs = Inputs();
                _statusBanner = Loc(
                    $"Parametre Eşitleme: {presetResult["updated_rooms"]} mahal güncellendi ({presetResult["parameter_writes"]} yazım, {presetResult["synced_bounding_elements"]} sınır duvarı yorumu).",
                    $"Preset Sync: {presetResult["updated_rooms"]} room(s) updated ({presetResult["parameter_writes"]} parameter writes, {presetResult["synced_bounding_elements"]} bounding walls synced).");
                html = Response(doc);
                return;
            }


            // Has no view effect if no navigation happened yet, because _navigator is still null.
            if (action == "reset_view")
            {
                if (uiApp.ActiveUIDocument is not null)
                    _navigator?.Reset(uiApp.ActiveUIDocument);
                _statusBanner = Loc("Görünüm izolasyonu / kesit kutusu geri yüklendi.", "View isolation / section box reset.");
                html = Response(doc);
                return;
            }

            if (action == "focus" || action == "sectionbox" || action == "isolate")
            {
                // With no row_ids or selectedIds in the payload, ResolveSelectedRows returns every
                // row, so navigation then covers all reviewed elements.
                var selected = ResolveSelectedRows(payload)
                    .SelectMany(ElementIds)
                    .Distinct()
                    .ToList();
                if (selected.Count == 0)
                    throw new ArgumentException("Select at least one finish row for view navigation.");
                // The navigator is bound to the document it was created with and reused for later
                // navigations.
                _navigator ??= new WarningNavigator(doc);
                if (uiApp.ActiveUIDocument is not null)
                    _navigator.Navigate(
                        uiApp.ActiveUIDocument,
                        selected,
                        zoom: true,
                        sectionBox: action == "sectionbox",
                        isolate: action == "isolate");
                _statusBanner = Loc(
                    $"Görünüm ({action}): {selected.Count} eleman odaklandı.",
                    $"View ({action}): focused {selected.Count} element(s).");
                html = Response(doc);
                return;
            }

            // The remaining actions apply any finish overrides first; studio_get_state and
            // refresh_report do nothing else and just fall through to the shared response.
            ApplyOverrides(payload);
            if (action is "studio_set_finish" or "apply_overrides")
            {
                _statusBanner = Loc("Grup kaplama seçimleri güncellendi.", "Group finish selections updated.");
            }
            else if (action is "select_in_model" or "studio_select_rows")
            {
                var selectedRows = ResolveSelectedRows(payload);
                var ids = selectedRows.SelectMany(ElementIds).Distinct().ToList();
                if (ids.Count == 0)
                    throw new ArgumentException("Select at least one finish group.");
                // Even ids resolved from rows are checked against the reviewed rows before
                // anything is selected in Revit.
                var reviewed = new HashSet<long>(_rows.SelectMany(ElementIds));
                if (ids.Any(id => !reviewed.Contains(id)))
                    throw new ArgumentException("Selected elements are outside the reviewed list.");
                var selectedInModel = RoomFinishOperationService.SelectElementsInModel(
                    uiApp.ActiveUIDocument,
                    ids,
                    showActiveView: true);
                _statusBanner = Loc(
                    $"Modelde {selectedInModel} kaplama elemanı seçildi.",
                    $"Selected {selectedInModel} finish element(s) in Revit.");
            }
            else if (action is "export_csv" or "export_xlsx")
            {
                var excelExport = action == "export_xlsx";
                var format = excelExport ? "xlsx" : "csv";
                var filter = excelExport
                    ? "Excel (*.xlsx)|*.xlsx"
                    : "CSV (*.csv)|*.csv";
                // CSV and XLSX share one path; only the format, file filter and labels differ.
                ctx.ReportProgress(25, 100, Loc("Kaplama tablosu dışa aktarılmaya hazırlanıyor...", "Preparing finish schedule export..."));
                ctx.ThrowIfCancelled();
                // An export_path option skips the file dialog. When no path results, nothing is
                // written and the banner keeps its earlier text.
                var path = options.TryGetValue("export_path", out var p) && !string.IsNullOrWhiteSpace(p)
                    ? p
                    : ReportExport.PickExportFile(
                        format,
                        $"ChangeFinishes_Report.{format}",
                        excelExport ? "Change Finishes Excel" : "Change Finishes CSV",
                        filter,
                        toolId: "change_finishes");
                if (!string.IsNullOrEmpty(path))
                {
                    ctx.ReportProgress(65, 100, Loc("Dosya dışa aktarılıyor...", "Writing export file..."));
                    var cols = new[]
                    {
                        "Level", "RoomNumber", "RoomName", "Department", "Category", "ElementId",
                        "CurrentType", "ScheduleFinishCode", "SelectedFinish", "Status",
                    };
                    // One output line per row. Element ids are joined with semicolons, for example
                    // "101;102".
                    var data = _rows.Select(r => new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["Level"] = r.Level,
                        ["RoomNumber"] = r.RoomNumber,
                        ["RoomName"] = r.RoomName,
                        ["Department"] = r.RoomDepartment,
                        ["Category"] = r.ElementType,
                        ["ElementId"] = string.Join(";", ElementIds(r)
                            .Select(id => id.ToString(CultureInfo.InvariantCulture))),
                        ["CurrentType"] = r.CurrentType,
                        ["ScheduleFinishCode"] = r.ScheduleCode,
                        ["SelectedFinish"] = r.SelectedFinish,
                        ["Status"] = r.Status,
                    }).ToList();
                    ReportExport.ExportReport(cols, data, path,
                        label: excelExport ? "Excel" : "CSV",
                        title: "Change Finishes",
                        cancellationRequested: () => _cancelRequested || ctx.IsCancelled);
                    _statusBanner = (excelExport ? "Excel (XLSX)" : "CSV")
                                    + Loc(" kaydedildi: ", " saved: ")
                                    + Path.GetFileName(path);
                }
            }
            else if (action == "export_html_report")
            {
                ctx.ReportProgress(30, 100, Loc("Yazdırılabilir yönetici HTML raporu oluşturuluyor...", "Building printable executive HTML report..."));
                ctx.ThrowIfCancelled();
                // Local time stamp used only in the suggested file name.
                var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                var path = options.TryGetValue("export_path", out var p) && !string.IsNullOrWhiteSpace(p)
                    ? p
                    : ReportExport.PickExportFile(
                        "html",
                        $"ChangeFinishes_Executive_Report_{ts}.html",
                        Loc("Yönetici HTML Raporu Kaydet", "Save Executive HTML Report"),
                        "HTML (*.html)|*.html",
                        toolId: "change_finishes");
                if (!string.IsNullOrEmpty(path))
                {
                    var reportHtml = ChangeFinishesReportHtml.RenderExecutiveHtml(
                        State(doc),
                        modelTitle: doc.Title ?? "Revit BIM Model",
                        lang: ThemeShell.GetUiLanguage("tr"));
                    // The report is written in one step, so a failure does not leave a
                    // half-written file.
                    UserConfig.AtomicWrite(path, reportHtml);
                    ctx.ReportProgress(95, 100, Loc("Yönetici raporu kaydedildi.", "Executive report saved."));
                    _statusBanner = Loc("Yazdırılabilir HTML rapor kaydedildi: ", "Printable HTML report saved: ") + Path.GetFileName(path);
                    html = Response(doc, new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["export_path"] = path,
                    });
                }
                else
                {
                    _statusBanner = Loc("HTML rapor dışa aktarımı iptal edildi.", "HTML report export cancelled.");
                    html = Response(doc);
                }
                // Returns early because the response carries export_path as extra data.
                return;
            }
            else if (action is "run" or "update" or "studio_update_all")
            {
                // Updates need a checked mapping whose inputs have not drifted, except manual mode
                // with no schedule. Example: manual on and no schedule UniqueId lets the update
                // run even with _mappingValid false.
                if (!(manualMode && string.IsNullOrEmpty(_activeScheduleUid))
                    && (!_mappingValid || (_reviewedInputs is not null && Inputs() != _reviewedInputs)))
                    throw new InvalidOperationException("Schedule or columns changed. Run Check Materials before updating configured rows.");
                _cancelRequested = false;
                // Also polls the hosting window's cancel flag, so cancelling from that window
                // stops the write loop.
                var windowCancelled = HostCancellation();
                var update = RoomFinishOperationService.ApplyConfiguredFinishUpdates(
                    doc,
                    _rows,
                    cancellationRequested: () => _cancelRequested || ctx.IsCancelled
                                                || windowCancelled(),
                    onProgress: (done, total) => ctx.ReportProgress(
                        done,
                        total,
                        Loc($"Kaplama grupları güncelleniyor ({done}/{total})...", $"Updating finish elements ({done}/{total})...")));
                // Missing counts default: updated to 0, planned to updated. Example: planned 12
                // and updated 9 report 3 already current; a planned count below updated clamps to
                // 0.
                var updated = update.TryGetValue("updated_count", out var u) ? Convert.ToInt32(u, CultureInfo.InvariantCulture) : 0;
                var planned = update.TryGetValue("planned_count", out var p) ? Convert.ToInt32(p, CultureInfo.InvariantCulture) : updated;
                var already = Math.Max(0, planned - updated);

                updatedBeforeRefresh = updated;
                // A completed update makes the current inputs the new reviewed baseline.
                _mappingValid = true;
                _reviewedInputs = Inputs();
                _statusBanner = Loc(
                    $"Tamamlandı: {updated} kaplama elemanı güncellendi ({already} zaten güncel, {planned} planlı).",
                    $"Completed: {updated} finish element(s) updated ({already} already up to date, {planned} planned).");
            }

            // Shared response for the branches that fall through.
            try
            {
                html = Response(doc);
            }
            catch (Exception ex) when (updatedBeforeRefresh is not null)
            {
                throw new CompletedOperationError(ex,
                    new Dictionary<string, object?>(StringComparer.Ordinal) { ["updated"] = updatedBeforeRefresh.Value });
            }
        });
            return html;
        }
        catch (OperationCanceledException oce)
        {
            var message = string.IsNullOrWhiteSpace(oce.Message)
                ? Loc("İşlem kullanıcı tarafından iptal edildi; değişiklikler geri alındı.", "Operation cancelled by user; no changes retained.")
                : oce.Message;
            _statusBanner = message;
            return Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["ok"] = false,
                ["cancelled"] = true,
                ["message"] = message,
                ["status_message_tr"] = message,
            });
        }
    }

    /// <summary>
    /// The cancel flag of the studio window hosting this handler; where WPF cannot load there is no
    /// such window (as when Application.Current is null).
    /// </summary>
    private Func<bool> HostCancellation()
    {
        // WPF types are only referenced inside WindowCancellation, so failing to load WPF surfaces
        // at this call as FileNotFoundException and is swallowed; the returned check then never
        // cancels.
        try { return WindowCancellation(); }
        catch (FileNotFoundException) { return () => false; }
    }

    private Func<bool> WindowCancellation()
    {
        // Finds the studio window that hosts this exact handler once, when called; the returned
        // function reads that window's flag on every poll and reports false if no window was
        // found.
        var window = System.Windows.Application.Current?.Windows.OfType<StudioWebViewWindow>()
            .FirstOrDefault(w => ReferenceEquals(w.Handler, this));
        return () => window?.IsOperationCancelled ?? false;
    }

    /// <summary>
    /// Flattens the payload into string options. Top-level strings, booleans and numbers come
    /// first, in invariant culture, so 1.5 becomes "1.5". Entries under "options" then override
    /// them, either as a map or as a list of {key, val} items. Example: top-level page 2 and
    /// options [{key: page, val: 3}] give page = "3".
    /// </summary>
    internal static Dictionary<string, string> ExtractOptionsMap(IDictionary<string, object?>? payload)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        if (payload is null)
        {
            return options;
        }

        foreach (var pair in payload)
        {
            if (pair.Value is string or bool or int or long or double)
            {
                options[pair.Key] = Convert.ToString(pair.Value, CultureInfo.InvariantCulture) ?? "";
            }
        }

        if (payload.TryGetValue("options", out var nested))
        {
            if (nested is IDictionary<string, object?> nestedMap)
            {
                foreach (var pair in nestedMap)
                {
                    // Map values are converted by PyText.Str, whatever their type; top-level
                    // values of other types were skipped.
                    options[pair.Key] = PyText.Str(pair.Value);
                }
            }
            else if (nested is IEnumerable list && nested is not string)
            {
                foreach (var item in list)
                {
                    // List items that are not objects, or that have no key, are skipped silently;
                    // a missing val gives "".
                    if (item is not IDictionary<string, object?> pair)
                    {
                        continue;
                    }

                    if (!pair.TryGetValue("key", out var key))
                    {
                        continue;
                    }

                    pair.TryGetValue("val", out var value);
                    options[PyText.Str(key)] = value is null ? "" : PyText.Str(value);
                }
            }
        }

        return options;
    }

    /// <summary>
    /// Reads selectedIds as distinct long values; no key gives an empty list.
    /// </summary>
    internal static List<long> ExtractSelectedIds(IDictionary<string, object?>? payload)
    {
        if (payload is null || !payload.TryGetValue("selectedIds", out var selectedIdsValue))
        {
            return new List<long>();
        }

        // Explicit empty selection guard.
        var rk = FinishSelectionRules.ResolveSelectionKeysWithNoneGuard(selectedIdsValue);
        // The none guard lets an explicit empty selection return nothing instead of failing the
        // list check below.
        if (rk is { Count: 0 })
        {
            return new List<long>();
        }

        // A bare string is refused even though it is enumerable, so "101" is not read as
        // characters.
        if (selectedIdsValue is not IEnumerable list || selectedIdsValue is string)
        {
            throw new ArgumentException("Selected element identities must be a list.");
        }

        return list
            .Cast<object?>()
            .Select(Ids.Value)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// A present value is trimmed; the fallback is returned unchanged.
    /// </summary>
    internal static string GetOptionString(IDictionary<string, string> options, string key, string fallback)
        => options.TryGetValue(key, out var value) ? value.Trim() : fallback;

    /// <summary>
    /// Picks rows in priority order: row_ids keys, then element ids in selectedIds, else every row.
    /// An explicit empty selection in either key returns no rows rather than all.
    /// </summary>
    private List<ChangeFinishesRow> ResolveSelectedRows(IDictionary<string, object?>? payload)
    {
        if (payload is not null && payload.TryGetValue("row_ids", out var rowKeysValue))
        {
            var rowKeys = FinishSelectionRules.ResolveSelectionKeysWithNoneGuard(rowKeysValue);
            if (rowKeys is null || rowKeys.Count == 0)
                return new List<ChangeFinishesRow>();
            // Duplicate keys that name the same row collapse to one entry.
            return rowKeys
                .Select(ResolveRow)
                .Distinct()
                .ToList();
        }
        if (payload is not null && payload.ContainsKey("selectedIds"))
        {
            var idKeys = FinishSelectionRules.ResolveSelectionKeysWithNoneGuard(payload["selectedIds"]);
            if (idKeys is { Count: 0 })
                return new List<ChangeFinishesRow>();
            var selectedIds = ExtractSelectedIds(payload);
            // Any selected element not in the reviewed rows fails the whole request, so nothing
            // outside the review is acted on.
            var available = new HashSet<long>(_rows.SelectMany(ElementIds));
            if (selectedIds.Any(id => !available.Contains(id)))
                throw new ArgumentException("Selected elements are outside the reviewed list.");
            return _rows.Where(r => ElementIds(r).Any(selectedIds.Contains)).ToList();
        }
        return _rows.ToList();
    }

    /// <summary>
    /// Resolves a row key in three steps: "cf_N" as a 1-based rendered index, then an exact RowKey,
    /// then a plain 0-based index. Example: "cf_1" gives _rows[0], while "1" gives _rows[1] unless
    /// some row's RowKey is "1". An unknown key throws.
    /// </summary>
    private ChangeFinishesRow ResolveRow(string key)
    {
        if (key.StartsWith("cf_", StringComparison.Ordinal)
            && int.TryParse(key[3..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var renderedIndex)
            && renderedIndex >= 1 && renderedIndex <= _rows.Count)
            return _rows[renderedIndex - 1];
        // SingleOrDefault throws if two rows share the same RowKey.
        var byKey = _rows.SingleOrDefault(r => r.RowKey == key);
        if (byKey is not null) return byKey;
        if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
            && index >= 0 && index < _rows.Count)
            return _rows[index];
        throw new ArgumentException("A finish group is outside the reviewed list.");
    }

    /// <summary>
    /// Sets SelectedFinish on rows from overrides, overrides_json and a single
    /// row_id/selected_finish pair. Later sources override earlier ones for the same key.
    /// </summary>
    private void ApplyOverrides(IDictionary<string, object?>? payload)
    {
        var overrides = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (payload is not null && payload.TryGetValue("overrides", out var o))
        {
            if (o is not IDictionary<string, object?> map)
                throw new ArgumentException("Finish overrides must be an object.");
            foreach (var pair in map) overrides[pair.Key] = pair.Value;
        }
        if (payload is not null && payload.TryGetValue("overrides_json", out var json)
            && json is string jsonText && !string.IsNullOrWhiteSpace(jsonText))
        {
            if (Json.Parse(jsonText) is not IDictionary<string, object?> map)
                throw new ArgumentException("Finish overrides JSON must be an object.");
            foreach (var pair in map) overrides[pair.Key] = pair.Value;
        }
        if (payload is not null && payload.TryGetValue("row_id", out var rowId)
            && payload.TryGetValue("selected_finish", out var selected))
            overrides[PyText.Str(rowId)] = selected;

        // Every pair is resolved and validated before any row changes, so one bad type leaves all
        // rows untouched.
        var valid = new List<(ChangeFinishesRow row, string value)>();
        foreach (var pair in overrides)
        {
            var row = ResolveRow(pair.Key.Trim());
            var value = pair.Value is null ? "" : PyText.Str(pair.Value);
            // An empty value is allowed and clears the selection; any other value must be one of
            // the row's own available types, compared case-sensitively.
            if (value.Length > 0 && !row.AvailableTypes.Contains(value, StringComparer.Ordinal))
                throw new ArgumentException(
                    $"Finish type '{value}' is not a valid {row.ElementType} finish type.");
            valid.Add((row, value));
        }
        foreach (var item in valid) item.row.SelectedFinish = item.value;
    }

    /// <summary>
    /// Uses the row's stored ids when it has any, else the ids of its element objects.
    /// </summary>
    internal static IEnumerable<long> ElementIds(ChangeFinishesRow row)
        => row.ElementIds.Count > 0 ? row.ElementIds
            : row.Elements.OfType<Element>().Select(e => Ids.Value(e.Id));

    /// <summary>
    /// Builds the state dictionary the page renders: schedules, the active schedule, columns,
    /// project finish types, rows and summary. Values added afterwards patch what
    /// ChangeFinishesReportRules.State returns.
    /// </summary>
    private Dictionary<string, object?> State(Document doc)
    {
        var schedules = RoomFinishOperationService.CollectRoomSchedules(doc)
            .Select(s => (object?)new Dictionary<string, object?>
            {
                ["uid"] = s.UniqueId,
                ["id"] = Ids.Text(s.Id),
                ["name"] = s.Name,
                ["is_key"] = s.Definition?.IsKeySchedule == true,
                ["is_itemized"] = s.Definition?.IsItemized == true,
            }).ToList();
        var projectTypes = RoomFinishOperationService.CollectProjectFinishTypeNames(doc)
            .ToDictionary(p => p.Key, p => (object?)p.Value, StringComparer.Ordinal);
        // A missing active schedule is sent as empty strings rather than null.
        var activeSchedule = new Dictionary<string, object?>
        {
            ["uid"] = _activeScheduleUid ?? "",
            ["name"] = _activeScheduleName ?? "",
        };
        var state = ChangeFinishesReportRules.State(
            _rows.Select(ChangeFinishesReportRules.Record),
            schedules,
            activeSchedule,
            _columns.ToDictionary(p => p.Key, p => (object?)p.Value, StringComparer.Ordinal),
            projectTypes,
            statusMessage: _statusBanner,
            scheduleMappingValid: _mappingValid);
        // Copies Skirting types in only when the project has them and the finish_types entry is a
        // plain dictionary.
        if (state["finish_types"] is Dictionary<string, object?> ft
            && projectTypes.TryGetValue("Skirting", out var sk))
            ft["Skirting"] = sk;
        if (state["columns"] is Dictionary<string, object?> cols
            && _columns.TryGetValue("base_code_param", out var baseCol))
            cols["base_code_param"] = baseCol;
        state["schedules"] = schedules;
        if (state["rows"] is List<Dictionary<string, object?>> rowsList)
        {
            // Departments are copied by position, which relies on the state rows keeping _rows
            // order; the bound on both counts stops an index overflow.
            for (var i = 0; i < rowsList.Count && i < _rows.Count; i++)
                rowsList[i]["dept"] = _rows[i].RoomDepartment;
        }
        if (state["summary"] is Dictionary<string, object?> summary)
        {
            // Counts rows whose element type normalises to the Skirting category.
            summary["skirting_count"] = _rows.Count(r =>
                string.Equals(FinishSelectionRules.NormalizeFinishCategory(r.ElementType), "Skirting", StringComparison.Ordinal));
        }
        return state;
    }

    /// <summary>
    /// Wraps the state in an ok=true envelope; extra entries overwrite state keys of the same name.
    /// </summary>
    private string Response(Document doc, IDictionary<string, object?>? extra = null)
    {
        var payload = State(doc);
        if (extra is not null)
            foreach (var pair in extra) payload[pair.Key] = pair.Value;
        var response = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["ok"] = true,
            ["status_message_tr"] = _statusBanner,
            ["message"] = _statusBanner,
            ["payload"] = payload,
        };
        return Json.Dumps(response);
    }

    /// <summary>
    /// Full page build used only by the initial render: report HTML, then UI-state binding, then
    /// theming for the web view.
    /// </summary>
    private string Render(Document doc)
    {
        var lang = ThemeShell.GetUiLanguage("tr");
        var html = ChangeFinishesReportRules.Html(
            State(doc), lang,
            BrandAssetsHtml.RenderVeltavexFaviconLinkHtml(),
            BrandAssetsHtml.RenderVeltavexLogoBadgeHtml(26),
            null);
        return ThemeShell.EnhanceStudioHtmlForWebView(BindHtml(html, lang, _uiState), "change_finishes", null, lang);
    }

    /// <summary>
    /// Both overloads forward to ChangeFinishesStudioHtml; this one omits language and UI state.
    /// </summary>
    public static string BindHtml(string html)
        => ChangeFinishesStudioHtml.BindHtml(html);

    public static string BindHtml(
        string html,
        string lang,
        IDictionary<string, object?>? uiState = null)
        => ChangeFinishesStudioHtml.BindHtml(html, lang, uiState);
}
