/*
 * Serves the Wall Elevations studio page inside Revit. RenderInitialHtml builds the first
 * candidate report from the active view. ExecuteStudioAction handles each later request: it
 * normalizes the action name and payload, and may replace the payload with a settings preset. It
 * then collects walls or rooms under the chosen scope and filters, and runs backfill, deletion,
 * creation, preview or export before re-rendering the report. The three instance fields carry
 * state between calls: the document the session started on, the last active view's unique id, and
 * the last non-template floor plan, used as an elevation origin when the active view is not a
 * plan. Reports come back as HTML, while selection, navigation, settings and export outcomes come
 * back as JSON.
 */
#nullable disable

using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.WallElevations;

/// <summary>
/// The class carries two tool ids in attributes, and ToolId reports the prefixed one.
/// </summary>
[VeltavexTool("solve.wall_elevations")]
[VeltavexTool("wall_elevations")]
public sealed class WallElevationsStudio : IStudioToolHandler
{
    /// <summary>
    /// Set at first render and on every action call. A later call made while a different Document
    /// is active throws, so the session stays pinned to one model until the tool is reopened.
    /// </summary>
    private Document _document;
    /// <summary>
    /// UniqueId of the active view at the last call, compared ordinally to detect that the user
    /// switched views between listing candidates and changing the model. It is null until a view
    /// has been seen, and while it is null the comparison is skipped.
    /// </summary>
    private string _viewUid;
    /// <summary>
    /// UniqueId of the last non-template FloorPlan seen. It is handed to ResolveAnyFloorPlan when
    /// the active view is a sheet, elevation or other non-plan view, so creation still has an
    /// origin plan.
    /// </summary>
    private string _originPlanViewUid;

    public string ToolId => "solve.wall_elevations";

    /// <summary>
    /// Resets the session fields from the launch context and renders the first report with no wall
    /// list and no filters. A null context gives a null document and view, and the scale then falls
    /// back to 50.
    /// </summary>
    public string RenderInitialHtml(ToolLaunchContext ctx)
    {
        Document doc = ctx?.Doc;
        View activeView = doc?.ActiveView;
        _document = doc;
        _viewUid = activeView?.UniqueId;
        // Only real floor plans are remembered. A ceiling plan, section or template leaves the
        // previous value, which is null on first launch.
        if (activeView is ViewPlan activePlan && !activePlan.IsTemplate
            && activePlan.ViewType == ViewType.FloorPlan)
        {
            _originPlanViewUid = activePlan.UniqueId;
        }
        // Report scale is the view's denominator when positive. For example, a 1:100 plan gives
        // 100, and a missing view or a zero scale gives 50.
        int scale = activeView is not null && activeView.Scale > 0 ? activeView.Scale : 50;
        ctx?.ReportProgress(20, 100, "Duvar görünüş adayları taranıyor...");
        // The literals "contains", true and "line_normal" are the same values the action path uses
        // as its fallbacks for exception mode, curtain exclusion and orientation, so the first
        // report matches an unfiltered refresh.
        List<Dictionary<string, object>> rows = WallElevationService.CollectWallElevationCandidates(
            doc, activeView, null,
            null, null, null, "contains", null,
            true, "line_normal");
        ctx?.ReportProgress(85, 100, "Wall Elevations Studio raporu oluşturuluyor...");
        // No payload is passed to ReportContext, so only the document lists and the default sheet
        // scale and language fill the context.
        return WallElevationRules.RenderWallElevationsHtmlReport(rows.Cast<IDictionary<string, object>>(), scale, ReportContext(doc, activeView));
    }

    /// <summary>
    /// Validates the session, normalizes the action and payload, and may swap the payload for
    /// imported or default settings. It answers selection and navigation directly; otherwise it
    /// collects rooms or walls, runs the model action, and rebuilds candidate rows for an HTML
    /// report or an export.
    /// </summary>
    public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload)
    {
        ctx?.ValidateActiveDocument();
        Document doc = ctx?.Doc;
        UIDocument uidoc = ctx?.UiDoc;
        View activeView = doc?.ActiveView;
        // A document and an active view are both required, because the scale, scope view and
        // origin plan are all derived from the active view.
        if (doc is null || activeView is null)
            throw new InvalidOperationException("No active Revit plan view is available.");
        // object.Equals compares the cached Document with the current one. After a document
        // switch, every action refuses to run until the tool is reopened.
        if (_document is not null && !object.Equals(_document, doc))
            throw new InvalidOperationException("Reopen Wall Elevations for the current document.");
        _document = doc;

        // Aliases collapse onto canonical names first, so the checks that follow only need the
        // canonical spellings.
        string action = NormalizeAction(subAction);
        // These actions only read, navigate, select or export, so they may run after the active
        // view changed. open_view and open_sheet change the active view themselves.
        var sourceHostVerificationOptional =
            action is "refresh_report" or "open_view" or "open_sheet" or "select_ready"
            or "export_csv" or "export_excel"
            or "export_settings" or "import_settings" or "reset_settings";
        // Model-changing or unknown actions stop here when the active view differs from the one
        // recorded last time. For example, after listing walls in plan A and switching to plan B,
        // create_views throws. A refresh_report from plan B records B and re-enables creation.
        if (_viewUid is not null && !string.Equals(activeView.UniqueId, _viewUid, StringComparison.Ordinal)
            && !sourceHostVerificationOptional)
        {
            throw new InvalidOperationException("The source plan view changed. Refresh candidates before applying changes.");
        }
        // Recorded only after the check, so a failed check keeps the old id, and the user must
        // refresh before the action can succeed.
        _viewUid = activeView.UniqueId;
        if (activeView is ViewPlan activePlan && !activePlan.IsTemplate
            && activePlan.ViewType == ViewType.FloorPlan)
        {
            _originPlanViewUid = activePlan.UniqueId;
        }
        // Works on an ordinal-keyed copy, so the alias, scope and status_message writes below
        // never reach the caller's dictionary, and key lookups are case-sensitive.
        payload = payload is not null
            ? new Dictionary<string, object>(payload, StringComparer.Ordinal)
            : new Dictionary<string, object>(StringComparer.Ordinal);
        // Short hub keys are expanded before any offset is read, and both settings export and run
        // options see the expanded names.
        NormalizeHubAliases(payload);

        // Settings actions either return JSON early (export) or rewrite the payload from a
        // validated preset and fall through as refresh_report (import, reset).
        if (action is "export_settings" or "import_settings" or "reset_settings")
        {
            Dictionary<string, object> settings;
            if (action == "export_settings")
            {
                // Path lookup order is settings_path, then export_path, then empty; the value is
                // trimmed so a blank entry counts as no path.
                string requestedSettingsPath = GetString(payload, "settings_path",
                    GetString(payload, "export_path", string.Empty)).Trim();
                string targetPath;
                // The file dialog opens only when choose_file is set and no path was typed. A
                // typed path always wins over the dialog.
                if (GetBool(payload, "choose_file", false) && requestedSettingsPath.Length == 0)
                {
                    string selected = ReportExport.PickExportFile(
                        "json", "WallElevations", "Export Wall Elevations Preset (JSON)",
                        "", ToolId);
                    // A cancelled dialog returns ok false before any folder or file is written.
                    if (string.IsNullOrWhiteSpace(selected))
                        return Json.Dumps(new Dictionary<string, object>
                        {
                            ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = false,
                            ["message"] = "Settings export cancelled.",
                        });
                    targetPath = selected;
                }
                else
                {
                    // Without the dialog, the export path comes from the requested text, the json
                    // extension, a base name and the current time.
                    targetPath = WallElevationRules.ResolveStudioExportPath(
                        requestedSettingsPath, "json", "WallElevations_Settings", DateTime.Now);
                }
                // GetDirectoryName yields an empty string for a bare file name, so creation is
                // skipped and the file lands relative to the working directory.
                string directory = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                // The file holds the payload after validation, not the raw payload, so an import
                // reads back values in the same validated shape.
                Dictionary<string, object> exported = SettingsOptions(payload);
                string json = Json.Dumps(exported, indent: 2);
                // UTF8Encoding(false) writes the JSON without a byte-order mark.
                byte[] encodedSettings = new UTF8Encoding(false).GetBytes(json);
                UserConfig.AtomicWriteBytes(targetPath, encodedSettings);
                // Every export is mirrored to the default preset path, which is what
                // import_settings reads when no source is given. The full paths are compared
                // case-insensitively, so an export straight to the preset path is written once.
                string defaultPath = WallElevationRules.DefaultPresetSettingsPath();
                if (!string.Equals(Path.GetFullPath(targetPath), Path.GetFullPath(defaultPath), StringComparison.OrdinalIgnoreCase))
                    UserConfig.AtomicWriteBytes(defaultPath, encodedSettings);
                ReportExport.RememberExportPath(targetPath, ToolId);
                return Json.Dumps(new Dictionary<string, object>
                {
                    ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = true,
                    ["export_path"] = targetPath, ["preset_path"] = defaultPath,
                    ["settings"] = exported,
                    ["message"] = "Settings exported: " + targetPath,
                });
            }

            // Starts from the validated form of null. reset_settings keeps this value, and the
            // status message reports it as the restored defaults.
            settings = WallElevationRules.ValidatedStudioSettings(null);
            // Import sources are tried in order: a nested settings object, settings_json text, an
            // explicit file path, the default preset when no dialog is asked for, and finally the
            // file dialog.
            if (action == "import_settings")
            {
                bool chooseFile = GetBool(payload, "choose_file", false);
                string settingsJson = GetString(payload, "settings_json", string.Empty).Trim();
                string settingsPath = GetString(payload, "settings_path",
                    GetString(payload, "import_path", GetString(payload, "export_path", string.Empty))).Trim();
                // Only an IDictionary<string, object> is accepted as the nested form; any other
                // value under settings falls through to the next source.
                if (payload.TryGetValue("settings", out object nestedSettings)
                    && nestedSettings is IDictionary<string, object> nested)
                {
                    settings = WallElevationRules.ValidatedStudioSettings(nested);
                }
                else if (settingsJson.Length > 0)
                {
                    // The parsed JSON must be a Dictionary<string, object>. An array or a scalar
                    // throws ArgumentException rather than importing partial settings.
                    settings = WallElevationRules.ValidatedStudioSettings(
                        Json.Parse(settingsJson) as Dictionary<string, object>
                        ?? throw new ArgumentException("Expected a JSON settings object."));
                }
                else if (settingsPath.Length > 0)
                {
                    // A missing explicit file throws instead of falling back to the default
                    // preset, so a mistyped path is not silently replaced.
                    if (!File.Exists(settingsPath))
                        throw new FileNotFoundException(
                            "Wall Elevations settings file was not found.", settingsPath);
                    settings = WallElevationRules.ValidatedStudioSettings(
                        Json.Parse(File.ReadAllText(settingsPath)) as Dictionary<string, object>
                        ?? throw new ArgumentException("Expected a JSON settings object."));
                }
                else if (!chooseFile)
                {
                    // With no source and no dialog, the preset written by the last export is used.
                    // If it is absent, an ok false message is returned instead of an exception.
                    string defaultSettingsPath = WallElevationRules.DefaultPresetSettingsPath();
                    if (!File.Exists(defaultSettingsPath))
                        return Json.Dumps(new Dictionary<string, object>
                        {
                            ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = false,
                            ["message"] = "No saved settings preset found. Click Export JSON first, use Load .json, or pass settings_json / settings_path.",
                        });
                    settings = WallElevationRules.ValidatedStudioSettings(
                        Json.Parse(File.ReadAllText(defaultSettingsPath)) as Dictionary<string, object>
                        ?? throw new ArgumentException("Expected a JSON settings object."));
                }
                else
                {
                    // A null return means the dialog was dismissed, which ends the import without
                    // touching the payload.
                    string pickedSettings = PickSettingsFile();
                    if (pickedSettings == null)
                        return Json.Dumps(new Dictionary<string, object>
                        {
                            ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = false,
                            ["message"] = "Settings import cancelled.",
                        });
                    settings = WallElevationRules.ValidatedStudioSettings(
                        Json.Parse(File.ReadAllText(pickedSettings)) as Dictionary<string, object>
                        ?? throw new ArgumentException("Expected a JSON settings object."));
                }
            }
            // The whole request payload is replaced, so scope, filters and checked ids from the
            // request are dropped, and the report re-renders from the preset alone. Settings keys
            // are then copied under payload spellings; for example, settings wall_offset 300
            // becomes payload wall_offset_mm 300. The Dictionary indexer throws if the validated
            // settings lack any of these keys.
            payload = new Dictionary<string, object>(settings, StringComparer.Ordinal);
            foreach (string offset in new[] { "wall_offset", "left_offset", "right_offset", "top_offset", "bottom_offset" })
                payload[offset + "_mm"] = settings[offset];
            // The preset stores parameter names under long keys, while the action code reads the
            // short view_name_param and exception_param keys.
            payload["view_name_param"] = settings["view_name_parameter"];
            payload["exception_param"] = settings["exception_parameter"];
            payload["status_message"] = action == "import_settings"
                ? "Validated settings preset imported."
                : "Default Wall Elevations settings restored.";
            // A settings action always finishes as a report refresh built from the new payload.
            action = "refresh_report";
        }

        // The scope is written back normalized, so the report and any later step see the same
        // spelling.
        string scope = WallElevationRules.NormalizeScope(GetString(payload, "scope", "all"));
        payload["scope"] = scope;
        // Defaults: curtain walls are excluded, the exception filter is off, its mode is contains,
        // and existing owned views are not updated.
        bool excludeCurtain = GetBool(payload, "exclude_curtain", true);
        bool excEnabled = GetBool(payload, "exception_enabled", false);
        string excText = GetString(payload, "exception_text", string.Empty);
        string excMode = GetString(payload, "exception_mode", "contains");
        string namingTemplate = GetString(payload, "naming_template", string.Empty);
        bool updateOwned = GetBool(payload, "update_owned", false);
        // A missing or whitespace view_name_param falls back to "Mark" as the parameter used for
        // view names.
        object viewNameParam = payload.TryGetValue("view_name_param", out object vnp)
            && !string.IsNullOrWhiteSpace(PyText.Str(vnp)) ? vnp : "Mark";
        // The exception parameter is kept only when exceptions are enabled and a name is given. A
        // null value disables exclusion in the batch filters and in the candidate collection.
        object excParam = excEnabled && payload.TryGetValue("exception_param", out object ep)
            && !string.IsNullOrWhiteSpace(PyText.Str(ep)) ? ep : null;

        // ParseMultiFilter reports three things: the chosen values, whether the user explicitly
        // chose none, and whether a filter applies at all. Explicit none makes collection return
        // an empty list.
        WallElevationRules.ParseMultiFilter(payload, "levels",
            out List<string> levelFilterList, out bool levelsExplicitNone, out bool hasLevelFilter);
        WallElevationRules.ParseMultiFilter(payload, "wall_types",
            out List<string> wallTypeFilterList, out bool wallTypesExplicitNone, out bool hasWallTypeFilter);
        // A null set means the filter is not applied. The sets compare case-insensitively, so
        // "level 1" matches a level named "Level 1".
        HashSet<string> levelFilterSet = hasLevelFilter
            ? new HashSet<string>(levelFilterList, StringComparer.OrdinalIgnoreCase) : null;
        HashSet<string> wallTypeFilterSet = hasWallTypeFilter
            ? new HashSet<string>(wallTypeFilterList, StringComparer.OrdinalIgnoreCase) : null;

        // Checked ids may arrive under any of several keys. explicitChecked with an empty list is
        // the state the select_ready message calls __NONE__, distinct from no list at all, which
        // means every candidate in scope.
        WallElevationRules.TryParseExplicitElementIds(payload,
            new[] { "wall_ids", "selected_row_ids", "checked_ids", "room_ids", "selectedIds" },
            out List<long> activeChecked, out bool explicitChecked);

        // These three actions need no wall or room collection and return JSON directly.
        switch (action)
        {
            case "select_ready":
            {
                // An explicitly empty check list leaves the Revit selection untouched instead of
                // clearing it.
                if (explicitChecked && activeChecked.Count == 0)
                {
                    return Json.Dumps(new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["message"] = "No checked rows were provided (__NONE__); Revit selection was left unchanged.",
                    });
                }
                if (activeChecked.Count == 0)
                {
                    return Json.Dumps(new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["message"] = "Check at least one row to highlight in Revit.",
                    });
                }
                if (uidoc is not null)
                {
                    // Ids that no longer resolve to a valid element are dropped, so the reported
                    // count is what was actually selected. For example, five checked ids with one
                    // deleted element give "Selected 4".
                    var ids = activeChecked.Select(id => doc.GetElement(Ids.Create(id)))
                        .Where(el => el is not null && el.IsValidObject)
                        .Select(el => el.Id).ToList();
                    uidoc.Selection.SetElementIds(ids);
                    return Json.Dumps(new Dictionary<string, object>
                    {
                        ["ok"] = true,
                        ["message"] = $"Selected {ids.Count} elements in Revit.",
                    });
                }
                return Json.Dumps(new Dictionary<string, object> { ["ok"] = false, ["message"] = "Active UIDocument unavailable." });
            }
            case "open_view":
            {
                if (uidoc is null)
                    return Json.Dumps(new Dictionary<string, object> { ["ok"] = false, ["message"] = "Aktif Revit UIDocument kullanılamıyor." });
                // view_id must parse as a positive Int64; zero, negative or non-numeric values
                // return an error message.
                if (!payload.TryGetValue("view_id", out object viewIdRaw) || !WallElevationRules.TryParsePositiveInt64(viewIdRaw, out long viewIdVal))
                    return Json.Dumps(new Dictionary<string, object> { ["ok"] = false, ["message"] = "Açılacak geçerli bir görünüş ID bulunamadı." });
                
                Autodesk.Revit.DB.View target = doc.GetElement(Ids.Create(viewIdVal)) as Autodesk.Revit.DB.View;
                // Template views are refused as navigation targets even when the id resolves to a
                // View.
                if (target is null || !target.IsValidObject || target.IsTemplate)
                    return Json.Dumps(new Dictionary<string, object> { ["ok"] = false, ["message"] = "Hedef görünüş bulunamadı veya şablon görünüşü." });
                
                uidoc.ActiveView = target;
                // Recording the opened view lets the next action issued from it pass the
                // source-view check.
                _viewUid = target.UniqueId;
                return Json.Dumps(new Dictionary<string, object> { ["ok"] = true, ["message"] = "Görünüş açıldı: " + target.Name });
            }
            case "open_sheet":
            {
                if (uidoc is null)
                    return Json.Dumps(new Dictionary<string, object> { ["ok"] = false, ["message"] = "Aktif Revit UIDocument kullanılamıyor." });
                if (!payload.TryGetValue("sheet_id", out object sheetIdRaw) || !WallElevationRules.TryParsePositiveInt64(sheetIdRaw, out long sheetIdVal))
                    return Json.Dumps(new Dictionary<string, object> { ["ok"] = false, ["message"] = "Açılacak geçerli bir pafta ID bulunamadı." });
                
                // The sheet id must resolve to a ViewSheet; any other element type gives the
                // not-found message.
                ViewSheet target = doc.GetElement(Ids.Create(sheetIdVal)) as ViewSheet;
                if (target is null || !target.IsValidObject)
                    return Json.Dumps(new Dictionary<string, object> { ["ok"] = false, ["message"] = "Hedef pafta bulunamadı." });
                
                uidoc.ActiveView = target;
                // The same reason as for open_view: the opened sheet becomes the recorded source
                // view.
                _viewUid = target.UniqueId;
                return Json.Dumps(new Dictionary<string, object> { ["ok"] = true, ["message"] = "Pafta açıldı: " + target.SheetNumber + " - " + target.Name });
            }
        }

        // Room scope has its own pipeline that returns HTML or an export, so the wall code below
        // never runs for it.
        if (scope == "rooms")
        {
            ctx?.ThrowIfCancelled();
            ctx?.ReportProgress(15, 100, "Kapsamdaki mahaller filtreleniyor...");
            // Rooms come from the whole document and are filtered only by level; the wall type and
            // curtain filters do not apply to rooms.
            List<Element> roomEntities = CollectFilteredRooms(doc, activeView, levelFilterSet, levelsExplicitNone);
            // In room mode backfill changes nothing and only explains in the status message that
            // wall scope is needed.
            if (action == "backfill_marks")
            {
                payload["status_message"] = "Room N/S/E/W Interior Elevations mode reads Room Number/Name; switch to a Wall scope to backfill Wall Marks.";
            }
            else if (action == "delete_owned_views")
            {
                // Deletion needs at least one checked room, and every checked id must belong to
                // the level-filtered room set; otherwise the whole request throws before anything
                // is deleted.
                if (activeChecked.Count == 0) throw new InvalidOperationException("Silinecek en az bir aday mahal seçin.");
                var allowedRoomIds = new HashSet<long>(roomEntities.Select(r => Ids.Value(r.Id)));
                if (activeChecked.Any(id => !allowedRoomIds.Contains(id)))
                    throw new InvalidOperationException("Seçili bir mahal aktif kat filtresinin dışında.");
                ctx?.ReportProgress(45, 100, "Seçili mahal görünüşleri siliniyor...");
                // Returns the counts of deleted views, emptied markers and protected views. The
                // cancel callback lets a long deletion stop between elements.
                var (deleted, markers, protectedCount) = WallElevationService.DeleteOwnedViewsForElements(
                    doc, activeChecked, isRoomMode: true, checkCancel: () => ctx?.ThrowIfCancelled());
                // The message choice is: deleted counts when something went; otherwise the
                // protected-view message when an active view blocked deletion; otherwise the
                // message that nothing owned was found.
                payload["status_message"] = deleted > 0
                    ? $"{deleted} mahal iç görünüşü ({markers} boş işaretçi) silindi." + (protectedCount > 0 ? $" ({protectedCount} aktif görünüş korundu.)" : string.Empty)
                    : protectedCount > 0
                        ? "Seçili görünüş şu an aktif olduğu için silinemedi."
                        : "Seçili mahallerde silinecek araç sahipli görünüş bulunamadı.";
            }
            else if (action is "create_views" or "preview_bounds")
            {
                // The origin is the active non-template plan, floor or ceiling. Otherwise it is
                // the remembered floor plan, resolved through ResolveAnyFloorPlan.
                var planView = activeView as ViewPlan;
                ViewPlan roomOriginPlan = planView is not null && !planView.IsTemplate
                    ? planView
                    : WallElevationService.ResolveAnyFloorPlan(doc, _originPlanViewUid);
                if (roomOriginPlan is null || roomOriginPlan.IsTemplate)
                    throw new InvalidOperationException("Switch to a Floor Plan or Ceiling Plan view before generating elevations.");
                // An explicitly empty check list is refused, while an absent list means every room
                // passing the level filter.
                if (explicitChecked && activeChecked.Count == 0)
                    throw new InvalidOperationException("Select at least one candidate room.");
                // IE- is the default sheet prefix for room interiors, against WE- for walls. The
                // origin plan's scale seeds the default sheet scale.
                StudioRunParams run = ParseRunParams(doc, roomOriginPlan, payload, "IE-");
                Dictionary<string, object> roomOptions = BuildValidatedRunOptions(payload,
                    previewMode: action == "preview_bounds",
                    excEnabled: excEnabled, excParam: excParam, excText: excText, excMode: excMode);
                List<Element> checked2;
                if (explicitChecked)
                {
                    // Each checked id must resolve to an element; one missing element aborts the
                    // whole batch before creation starts.
                    checked2 = activeChecked.Select(id => doc.GetElement(Ids.Create(id))
                        ?? throw new InvalidOperationException("A checked room element is unavailable.")).ToList();
                }
                else
                {
                    checked2 = roomEntities;
                }
                // Every checked room must also be in the level-filtered set, so ids from a stale
                // report cannot reach rooms on other levels.
                var allowedRoomIds = new HashSet<long>(roomEntities.Select(r => Ids.Value(r.Id)));
                if (checked2.Any(r => !allowedRoomIds.Contains(Ids.Value(r.Id))))
                    throw new InvalidOperationException("A checked room is outside the active level filter.");
                // Exclusion runs only with the flag, a parameter and non-blank text all present.
                // Rooms whose parameter text matches in the chosen mode are removed before
                // creation.
                if (excEnabled && excParam is not null && !string.IsNullOrWhiteSpace(excText))
                    checked2 = checked2.Where(r => !WallElevationRules.EvaluateParameterExclusion(
                        WallElevationService.ReadParameterText(r, excParam), excText, excMode)).ToList();
                // Filtering can empty the list, and running the batch with nothing to do is
                // refused.
                if (checked2.Count == 0)
                    throw new InvalidOperationException("No eligible rooms matched the active filter.");
                ctx?.ReportProgress(25, 100, action == "preview_bounds"
                    ? "Mahal iç görünüş sınırları test ediliyor..."
                    : $"Mahal iç görünüşleri oluşturuluyor ({checked2.Count} mahal)...");
                // The batch returns created, updated, skipped, preview and sheet counts. Preview
                // mode is carried inside roomOptions.
                WallElevationService.BatchResult rb = WallElevationService.CreateRoomInteriorElevationsBatch(
                    doc, roomOriginPlan, checked2, run.ElevTypeId, roomOptions,
                    viewTemplateId: run.TemplateId, namingTemplate: namingTemplate, customNames: run.CustomNames,
                    placeOnSheet: run.PlaceOnSheet, sheetPrefix: run.SheetPrefix, titleblockTypeId: run.TitleblockId,
                    updateOwned: updateOwned, viewScale: run.SheetScale, sheetStartNumber: run.SheetStartNumber,
                    sheetGapMm: run.SheetGapMm, slotOrder: run.SlotOrder, slotOverrides: run.SlotOverrides,
                    progress: (cur, tot) => ctx?.ReportProgress(25 + (int)Math.Round(48.0 * cur / Math.Max(1, tot)), 100,
                        $"Mahal iç görünüşleri oluşturuluyor ({cur}/{tot})..."),
                    phaseProgress: (cur, tot, ph) => ctx?.ReportProgress(cur, Math.Max(1, tot), ph),
                    farClipActive: run.FarClipActive, farClipOffsetMm: run.FarClipOffsetMm,
                    groupByLevel: run.GroupByLevel,
                    planSheetMode: run.PlanSheetMode, planSheetScale: run.PlanSheetScale,
                    viewportTypeId: run.ViewportTypeId,
                    placeExistingOnSheets: run.PlaceExistingOnSheets,
                    checkCancel: () => ctx?.ThrowIfCancelled(),
                    cropBoxVisible: run.CropBoxVisible,
                    detailLevel: run.DetailLevel,
                    displayStyle: run.DisplayStyle,
                    sheetNumberTemplate: run.SheetNumberTemplate,
                    autoFitPlanScale: run.AutoFitPlanScale,
                    planViewTemplateId: run.PlanTemplateId);
                // The sheet note is added only when placement was requested and at least one sheet
                // was created.
                string roomDetail = run.PlaceOnSheet && rb.SheetsCreated > 0
                    ? $" Placed onto {rb.SheetsCreated} sheet(s) (1:{run.SheetScale})." : string.Empty;
                payload["status_message"] = action == "preview_bounds"
                    ? $"Rollback preview completed: {rb.PreviewCount} interior room elevations tested; {rb.Skipped} existing skipped."
                    : $"Room Interior Elevations: created {rb.CreatedCount}, updated {rb.UpdatedCount}, skipped {rb.Skipped}.{roomDetail}";
            }
            else if (action != "refresh_report" && action != "export_csv" && action != "export_excel")
            {
                // Only refresh_report and the two exports may fall through without a room action;
                // any other name throws.
                throw new InvalidOperationException("Unknown Wall Elevations action: " + action);
            }

            ctx?.ThrowIfCancelled();
            ctx?.ReportProgress(75, 100, "Mahal aday listesi yenileniyor...");
            // Rows are rebuilt after the action, so the report shows views just created or
            // deleted, still over the level-filtered rooms.
            List<Dictionary<string, object>> rows = WallElevationService.CollectRoomElevationCandidates(
                doc, activeView, roomEntities, namingTemplate,
                exceptionParam: excParam, exceptionText: excText, exceptionMode: excMode);

            // Exports return a JSON result with the file path instead of the HTML report.
            if (action == "export_csv" || action == "export_excel")
            {
                ctx?.ReportProgress(90, 100, "Dışa aktarma dosyası oluşturuluyor...");
                return HandleExportAction(rows, isRoomMode: true, isExcel: action == "export_excel", payload);
            }

            ctx?.ReportProgress(92, 100, "Rapor HTML oluşturuluyor...");
            // The report scale prefers the payload's sheet_scale, then the active view's scale,
            // then 50. ParseScaleDenominator receives the same fallback for unparseable input.
            int roomScale = WallElevationRules.ParseScaleDenominator(
                payload.TryGetValue("sheet_scale", out object rss) ? rss : (activeView.Scale > 0 ? activeView.Scale : 50),
                activeView.Scale > 0 ? activeView.Scale : 50);
            return WallElevationRules.RenderWallElevationsHtmlReport(
                rows.Cast<IDictionary<string, object>>(), roomScale, ReportContext(doc, activeView, payload));
        }

        ctx?.ThrowIfCancelled();
        ctx?.ReportProgress(15, 100, "Kapsamdaki duvarlar filtreleniyor...");
        // "all" scope collects walls visible in a view. When the active view is a sheet or
        // elevation, the remembered floor plan is used; if none resolves, the active view itself
        // is used. Other scopes keep the active view.
        View scopeView = (scope == "all" && !(activeView is ViewPlan))
            ? (WallElevationService.ResolveAnyFloorPlan(doc, _originPlanViewUid) ?? activeView)
            : (View)activeView;
        // The list is already sorted by position, and it is reused for the scope membership checks
        // and the refreshed rows.
        List<Wall> walls = CollectFilteredWalls(doc, uidoc, scopeView, scope, excludeCurtain,
            levelFilterSet, levelsExplicitNone, wallTypeFilterSet, wallTypesExplicitNone);

        if (action == "backfill_marks")
        {
            // An explicitly empty check list is refused; with no check list, every scoped wall is
            // backfilled.
            if (explicitChecked && activeChecked.Count == 0)
                throw new InvalidOperationException("Check at least one wall before backfilling missing Mark values.");
            // Explicit ids are used as given, and each must resolve to a Wall or the action
            // throws.
            IEnumerable<Wall> wallApplyEntities = explicitChecked
                ? activeChecked.Select(id => (doc.GetElement(Ids.Create(id)) as Wall)
                    ?? throw new InvalidOperationException("A checked wall is unavailable."))
                : (IEnumerable<Wall>)walls;
            ctx?.ReportProgress(45, 100, "Eksik duvar Mark değerleri dolduruluyor...");
            // Returns the number of walls whose missing Mark was filled, which goes into the
            // status message.
            int filled = WallElevationService.BackfillWallElevationMarks(doc, wallApplyEntities);
            payload["status_message"] = "Filled " + filled + " missing wall Mark values in the chosen scope.";
        }
        else if (action == "delete_owned_views")
        {
            // Deletion needs checked walls, each inside the scoped and filtered set, so ids from
            // an older report cannot reach walls outside the current filters.
            if (activeChecked.Count == 0)
                throw new InvalidOperationException("Silinecek en az bir aday duvar seçin.");
            var allowedIds = new HashSet<long>(walls.Select(w => Ids.Value(w.Id)));
            if (activeChecked.Any(id => !allowedIds.Contains(id)))
                throw new InvalidOperationException("Seçili bir duvar aktif kapsam veya filtrelerin dışında.");
            ctx?.ReportProgress(45, 100, "Seçili araç sahipli görünüşler siliniyor...");
            // isRoomMode false tells the service the ids are walls; the returned tuple has the
            // same meaning as in room mode.
            var (deleted, markers, protectedCount) = WallElevationService.DeleteOwnedViewsForElements(
                doc, activeChecked, isRoomMode: false, checkCancel: () => ctx?.ThrowIfCancelled());
            // The message follows the same three-way choice as room deletion: deleted, protected,
            // or nothing owned.
            payload["status_message"] = deleted > 0
                ? $"{deleted} duvar görünüşü ({markers} boş işaretçi) silindi." + (protectedCount > 0 ? $" ({protectedCount} aktif görünüş korundu.)" : string.Empty)
                : protectedCount > 0
                    ? "Seçili görünüş şu an aktif olduğu için silinemedi."
                    : "Seçili duvarlarda silinecek araç sahipli görünüş bulunamadı.";
        }
        else if (action is "create_views" or "preview_bounds")
        {
            // Same origin rule as room mode: the active non-template plan, else the remembered
            // floor plan.
            var planView = activeView as ViewPlan;
            ViewPlan originPlan = planView is not null && !planView.IsTemplate
                ? planView
                : WallElevationService.ResolveAnyFloorPlan(doc, _originPlanViewUid);
            if (originPlan is null || originPlan.IsTemplate)
                throw new InvalidOperationException("Switch to a Floor Plan or Ceiling Plan view before creating wall elevations.");
            if (explicitChecked && activeChecked.Count == 0)
                throw new InvalidOperationException("Select at least one candidate wall.");
            // Selected scope with nothing selected is refused rather than broadened, so a create
            // never silently targets every wall.
            if (scope == "selected" && walls.Count == 0)
                throw new InvalidOperationException("No walls are selected in Revit; 'selected' scope was not broadened to all walls.");

            // Elevation type, templates, sheet options, slot layout, custom names and flip ids are
            // resolved once for the whole batch.
            StudioRunParams run = ParseRunParams(doc, originPlan, payload, "WE-");
            Dictionary<string, object> options = BuildValidatedRunOptions(payload,
                previewMode: action == "preview_bounds", excEnabled: excEnabled,
                excParam: excParam, excText: excText, excMode: excMode);
            List<Wall> checkedWalls;
            if (explicitChecked)
            {
                // Each checked id must resolve to a Wall; a non-wall element or a deleted element
                // aborts the batch.
                checkedWalls = activeChecked.Select(id => doc.GetElement(Ids.Create(id)) as Wall
                    ?? throw new InvalidOperationException("A selected candidate wall is unavailable.")).ToList();
            }
            else
            {
                checkedWalls = walls;
            }
            // Membership in the scoped list also guards against checked ids from an older scope or
            // filter set.
            var allowed = new HashSet<long>(walls.Select(w => Ids.Value(w.Id)));
            if (checkedWalls.Any(w => !allowed.Contains(Ids.Value(w.Id))))
                throw new InvalidOperationException("A candidate wall is outside the selected scope or filters.");
            // Same exclusion rule as for rooms: walls whose parameter text matches are dropped
            // before sorting and creation.
            if (excEnabled && excParam is not null && !string.IsNullOrWhiteSpace(excText))
                checkedWalls = checkedWalls.Where(w => !WallElevationRules.EvaluateParameterExclusion(
                    WallElevationService.ReadParameterText(w, excParam), excText, excMode)).ToList();
            if (checkedWalls.Count == 0)
                throw new InvalidOperationException("No eligible walls matched the selected criteria.");
            // Re-sorted because an explicit check list keeps the caller's order. Batch and sheet
            // order then follow wall position in either case.
            checkedWalls = WallElevationService.SortWallsByPosition(doc, checkedWalls);
            ctx?.ReportProgress(25, 100, action == "preview_bounds"
                ? "Duvar görünüş sınırları test ediliyor..."
                : $"Duvar görünüşleri oluşturuluyor ({checkedWalls.Count} duvar)...");
            WallElevationService.BatchResult b = WallElevationService.CreateBatch(doc, originPlan, checkedWalls,
                run.ElevTypeId, options, nameParameter: viewNameParam,
                active: () => ctx.UiApp.ActiveUIDocument,
                customNames: run.CustomNames, placeOnSheet: run.PlaceOnSheet, sheetPrefix: run.SheetPrefix,
                progress: (cur, tot) => ctx?.ReportProgress(25 + (int)Math.Round(48.0 * (cur + 1) / Math.Max(1, tot)), 100,
                    $"Duvar görünüşleri oluşturuluyor ({Math.Min(tot, cur + 1)}/{tot})..."),
                updateOwned: updateOwned,
                viewTemplateId: run.TemplateId,
                namingTemplate: namingTemplate,
                titleblockTypeId: run.TitleblockId,
                viewScale: run.SheetScale,
                sheetStartNumber: run.SheetStartNumber,
                sheetGapMm: run.SheetGapMm,
                slotOrder: run.SlotOrder,
                slotOverrides: run.SlotOverrides,
                phaseProgress: (cur, tot, ph) => ctx?.ReportProgress(cur, Math.Max(1, tot), ph),
                excludeCurtain: excludeCurtain,
                wallSideMode: run.WallSideMode,
                flippedWallIds: run.FlippedWallIds,
                farClipActive: run.FarClipActive,
                farClipOffsetMm: run.FarClipOffsetMm,
                groupByLevel: run.GroupByLevel,
                planSheetMode: run.PlanSheetMode,
                planSheetScale: run.PlanSheetScale,
                viewportTypeId: run.ViewportTypeId,
                placeExistingOnSheets: run.PlaceExistingOnSheets,
                checkCancel: () => ctx?.ThrowIfCancelled(),
                orientationReference: run.OrientationReference,
                cropBoxVisible: run.CropBoxVisible,
                detailLevel: run.DetailLevel,
                displayStyle: run.DisplayStyle,
                sheetNumberTemplate: run.SheetNumberTemplate,
                autoFitPlanScale: run.AutoFitPlanScale,
                planViewTemplateId: run.PlanTemplateId);
            // Same sheet note rule as the room batch.
            string detail = run.PlaceOnSheet && b.SheetsCreated > 0
                ? $" Placed onto {b.SheetsCreated} sheet(s) (1:{run.SheetScale})." : string.Empty;
            // Preview and create report different counts; the preview message states that model
            // changes are not kept.
            payload["status_message"] = action == "preview_bounds"
                ? $"Rollback preview completed: {b.PreviewCount} elevations tested; {b.Skipped} existing views skipped. No model changes retained."
                : $"Created {b.CreatedCount} / updated {b.UpdatedCount} elevation views; skipped {b.Skipped} existing views.{detail}";
        }
        else if (action != "refresh_report" && action != "export_csv" && action != "export_excel")
        {
            // As in room mode, only refresh and export actions may pass without a wall action.
            throw new InvalidOperationException("Unknown Wall Elevations action: " + action);
        }

        ctx?.ThrowIfCancelled();
        ctx?.ReportProgress(75, 100, "Duvar görünüş aday listesi yenileniyor...");
        // Orientation is re-read from the payload here, so the refreshed rows use the same
        // reference the run parameters used.
        string refreshOrientation = WallElevationRules.NormalizeOrientationReference(
            GetString(payload, "orientation_reference", "line_normal"));
        // Rows use the same scope view and wall list the action used, so counts in the report
        // match the walls that were eligible.
        List<Dictionary<string, object>> allRows = WallElevationService.CollectWallElevationCandidates(doc, scopeView, walls,
            viewNameParam: viewNameParam,
            exceptionParam: excParam,
            exceptionText: excText,
            exceptionMode: excMode,
            namingTemplate: namingTemplate,
            excludeCurtain: excludeCurtain,
            orientationReference: refreshOrientation);

        if (action == "export_csv" || action == "export_excel")
        {
            ctx?.ReportProgress(90, 100, "Dışa aktarma dosyası oluşturuluyor...");
            return HandleExportAction(allRows, isRoomMode: false,
                isExcel: action == "export_excel", payload);
        }

        // The empty-selection hint is added only when no action already set a status message.
        if (scope == "selected" && walls.Count == 0 && !payload.ContainsKey("status_message"))
        {
            payload["status_message"] = "No walls are currently selected in Revit; 'selected' scope shows 0 rows.";
        }
        ctx?.ReportProgress(92, 100, "Rapor HTML oluşturuluyor...");
        // Same scale rule as the room report: payload sheet_scale, then the view scale, then 50.
        int wallScale = WallElevationRules.ParseScaleDenominator(
            payload.TryGetValue("sheet_scale", out object wss) ? wss : (activeView.Scale > 0 ? activeView.Scale : 50),
            activeView.Scale > 0 ? activeView.Scale : 50);
        return WallElevationRules.RenderWallElevationsHtmlReport(allRows.Cast<IDictionary<string, object>>(),
            wallScale,
            ReportContext(doc, activeView, payload));
    }

    /// <summary>
    /// Chooses the target path, ensures its folder exists, builds the export report from the rows,
    /// writes it, and remembers the path for the tool. A cancelled dialog returns ok false without
    /// writing anything.
    /// </summary>
    private string HandleExportAction(List<Dictionary<string, object>> rows, bool isRoomMode, bool isExcel,
        IDictionary<string, object> payload = null)
    {
        string ext = isExcel ? "xlsx" : "csv";
        string label = isExcel ? "Excel" : "CSV";
        string kind = isRoomMode ? "RoomInteriorElevations" : "WallElevations";
        // Only export_path is read here; the settings_path key used by settings export does not
        // apply to reports.
        string requestedPath = payload is not null
            ? GetString(payload, "export_path", string.Empty).Trim() : string.Empty;
        string path;
        // As with settings, the dialog opens only when choose_file is set and no path was typed.
        if (payload is not null && GetBool(payload, "choose_file", false) && requestedPath.Length == 0)
        {
            string selected = ReportExport.PickExportFile(ext, kind,
                isExcel ? "Export Wall Elevations Report (Excel)" : "Export Wall Elevations Report (CSV)",
                "", ToolId);
            if (string.IsNullOrWhiteSpace(selected))
                return Json.Dumps(new Dictionary<string, object>
                {
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["ok"] = false,
                    ["message"] = "Export cancelled.",
                });
            path = selected;
        }
        else
        {
            // The file name base differs between room and wall mode, so the two kinds of export do
            // not share default names.
            path = WallElevationRules.ResolveStudioExportPath(requestedPath, ext, kind, DateTime.Now);
        }
        string directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);
        // The exporter's result may name the file it actually wrote under "path". That value wins
        // when present and non-null; otherwise the requested path is reported.
        string actual = ReportExport.ExportReport(
                WallElevationRules.BuildWallElevationsExportReport(rows.Cast<IDictionary<string, object>>(), isRoomMode),
                path, label, null, null).TryGetValue("path", out object exportedPath) && exportedPath is not null
            ? Convert.ToString(exportedPath, CultureInfo.InvariantCulture) ?? path
            : path;
        ReportExport.RememberExportPath(actual, ToolId);
        return Json.Dumps(new Dictionary<string, object>
        {
            ["handled"] = true,
            ["cmd"] = "tool_action",
            ["ok"] = true,
            ["export_path"] = actual,
            ["message"] = $"Exported {rows.Count} candidates ({label}): {actual}",
        });
    }

    /// <summary>
    /// A null action means refresh_report. The name is trimmed and lowercased, then aliases map to
    /// canonical names: " Run " gives create_views, "preview" gives preview_bounds, "filter" gives
    /// refresh_report. Other names pass through unchanged and throw later unless they match a
    /// handled action.
    /// </summary>
    private static string NormalizeAction(string subAction)
    {
        string action = (subAction ?? "refresh_report").Trim().ToLowerInvariant();
        if (action is "create_elevations" or "run") return "create_views";
        if (action is "preview_elevations" or "preview") return "preview_bounds";
        if (action is "refresh" or "filter") return "refresh_report";
        if (action is "export_xlsx" or "export_excel") return "export_excel";
        return action;
    }

    /// <summary>
    /// Fills long offset and skip keys from short hub keys, but only where the long key is absent.
    /// side_off_mm feeds both left and right, and vert_off_mm feeds both top and bottom. For
    /// example, side_off_mm 200 with left_offset_mm 100 leaves left at 100 and sets right to 200.
    /// </summary>
    private static void NormalizeHubAliases(IDictionary<string, object> payload)
    {
        if (!payload.ContainsKey("wall_offset_mm") && payload.TryGetValue("wall_off_mm", out object wall)) payload["wall_offset_mm"] = wall;
        if (!payload.ContainsKey("left_offset_mm") && payload.TryGetValue("side_off_mm", out object side)) payload["left_offset_mm"] = side;
        if (!payload.ContainsKey("right_offset_mm") && payload.TryGetValue("side_off_mm", out object right)) payload["right_offset_mm"] = right;
        if (!payload.ContainsKey("top_offset_mm") && payload.TryGetValue("vert_off_mm", out object top)) payload["top_offset_mm"] = top;
        if (!payload.ContainsKey("bottom_offset_mm") && payload.TryGetValue("vert_off_mm", out object bottom)) payload["bottom_offset_mm"] = bottom;
        if (!payload.ContainsKey("skip_existing") && payload.TryGetValue("skip_exist", out object skip)) payload["skip_existing"] = skip;
    }

    // ---------- Filtering ----------

    private static List<Wall> CollectFilteredWalls(Document doc, UIDocument uidoc, View activeView,
        string scope, bool excludeCurtain, HashSet<string> levelFilterSet,
        bool levelsExplicitNone, HashSet<string> wallTypeFilterSet, bool wallTypesExplicitNone)
    {
        // An explicit none on either filter returns an empty list before any collection runs.
        if (levelsExplicitNone || wallTypesExplicitNone) return new List<Wall>();

        List<Wall> raw;
        // selected reads the current Revit selection and keeps only walls. project takes every
        // wall instance in the document. Any other scope, including all, takes the walls the
        // collector finds in the view passed in.
        if (scope == "selected")
        {
            // Without a UIDocument there is no selection to read, so selected scope yields no
            // walls.
            if (uidoc is null) return new List<Wall>();
            raw = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<Wall>().ToList();
        }
        else if (scope == "project")
        {
            using FilteredElementCollector collector = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall)).WhereElementIsNotElementType();
            raw = collector.OfType<Wall>().ToList<Wall>();
        }
        else
        {
            using FilteredElementCollector collector = new FilteredElementCollector(doc, activeView.Id)
                .OfClass(typeof(Wall)).WhereElementIsNotElementType();
            raw = collector.OfType<Wall>().ToList<Wall>();
        }

        List<Wall> filtered = new List<Wall>();
        foreach (Wall w in raw)
        {
            // Elements can be deleted between collection and use, so invalid ones are skipped.
            if (w is null || !w.IsValidObject) continue;
            bool curtain = false;
            // A failure while reading the wall type leaves the wall counted as non-curtain, so it
            // stays in the list.
            try { curtain = w.WallType is not null && w.WallType.Kind == WallKind.Curtain; } catch { }
            if (excludeCurtain && curtain) continue;

            if (levelFilterSet is not null)
            {
                // Walls with no level, or whose level lookup fails, get the label "-". A level
                // filter containing "-" therefore keeps them, and any other filter drops them.
                string levelLabel = "-";
                try
                {
                    if (w.LevelId is not null && w.LevelId != ElementId.InvalidElementId
                        && doc.GetElement(w.LevelId) is Level lvl)
                    {
                        levelLabel = TurkishText.ToUnicode(lvl.Name ?? "-");
                    }
                }
                catch { }
                if (!levelFilterSet.Contains(levelLabel)) continue;
            }

            if (wallTypeFilterSet is not null)
            {
                // Type names come from the same service helper the report uses for its wall type
                // list, so filter values and labels match.
                string typeName = WallElevationService.GetWallTypeName(doc, w);
                if (!wallTypeFilterSet.Contains(typeName)) continue;
            }

            filtered.Add(w);
        }

        // Sorted so report rows and batch order follow wall position rather than collector order.
        return WallElevationService.SortWallsByPosition(doc, filtered);
    }

    private static List<Element> CollectFilteredRooms(Document doc, View activeView,
        HashSet<string> levelFilterSet, bool levelsExplicitNone)
    {
        // Rooms are taken from the whole document regardless of scope; an explicit none on levels
        // returns an empty list.
        if (levelsExplicitNone) return new List<Element>();

        using var collector = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType();

        var raw = collector.ToElements();
        var list = new List<Element>();
        foreach (var el in raw)
        {
            // Invalid rooms are skipped.
            if (el is null || !el.IsValidObject) continue;
            if (levelFilterSet is not null)
            {
                // Same "-" label rule as walls for rooms without a resolvable level.
                string levelLabel = "-";
                try
                {
                    if (el.LevelId is not null && el.LevelId != ElementId.InvalidElementId
                        && doc.GetElement(el.LevelId) is Level lvl)
                    {
                        levelLabel = TurkishText.ToUnicode(lvl.Name ?? "-");
                    }
                }
                catch { }
                if (!levelFilterSet.Contains(levelLabel)) continue;
            }
            list.Add(el);
        }

        return list;
    }

    // ---------- Helpers ----------

    private static ElementId ResolveElevationViewTypeId(Document doc, string requestedType)
    {
        // An unknown or blank requested name falls back to the first type the service returns.
        // Only a document with no elevation view types throws, which aborts the run before any
        // batch work.
        var types = WallElevationService.GetElevationViewTypes(doc);
        if (!string.IsNullOrWhiteSpace(requestedType) && types.TryGetValue(requestedType, out ElementId id)
            && id is not null) return id;
        if (types.Count > 0) return types.Values.First();
        throw new InvalidOperationException("No Elevation ViewFamilyType found in the current document.");
    }

    /// <summary>
    /// Blank or unknown template names give null, which is passed to the batch as the no-template
    /// choice.
    /// </summary>
    private static ElementId ResolveOptionalViewTemplateId(Document doc, string requestedTemplate)
    {
        if (string.IsNullOrWhiteSpace(requestedTemplate)) return null;
        return WallElevationService.GetElevationViewTemplates(doc).TryGetValue(requestedTemplate, out ElementId id) ? id : null;
    }

    /// <summary>
    /// Same rule for title blocks: blank or unknown names give null.
    /// </summary>
    private static ElementId ResolveOptionalTitleBlockId(Document doc, string requestedTitleBlock)
    {
        if (string.IsNullOrWhiteSpace(requestedTitleBlock)) return null;
        return WallElevationService.GetTitleBlockTypes(doc).TryGetValue(requestedTitleBlock, out ElementId id) ? id : null;
    }

    /// <summary>
    /// Same rule for viewport types.
    /// </summary>
    private static ElementId ResolveOptionalViewportTypeId(Document doc, string requestedType)
    {
        if (string.IsNullOrWhiteSpace(requestedType)) return null;
        return WallElevationService.GetViewportTypes(doc).TryGetValue(requestedType, out ElementId id) ? id : null;
    }

    /// <summary>
    /// Same rule for plan view templates, looked up among the service's floor plan templates.
    /// </summary>
    private static ElementId ResolveOptionalPlanViewTemplateId(Document doc, string requestedTemplate)
    {
        if (string.IsNullOrWhiteSpace(requestedTemplate)) return null;
        return WallElevationService.GetFloorPlanViewTemplates(doc).TryGetValue(requestedTemplate, out ElementId id) ? id : null;
    }

    /// <summary>
    /// Accepts any non-string enumerable under flipped_ids. Strings are excluded because they
    /// enumerate as characters. Items that are not positive Int64 ids are skipped, and duplicates
    /// collapse in the set.
    /// </summary>
    private static HashSet<long> ParseFlippedWallIds(IDictionary<string, object> payload)
    {
        var set = new HashSet<long>();
        if (payload.TryGetValue("flipped_ids", out object raw) && raw is System.Collections.IEnumerable enumerable && raw is not string)
        {
            foreach (var item in enumerable)
            {
                if (WallElevationRules.TryParsePositiveInt64(item, out long id)) set.Add(id);
            }
        }
        return set;
    }

    /// <summary>
    /// Run settings shared by the room and wall batches, built once by ParseRunParams. The
    /// init-only properties cannot change after construction.
    /// </summary>
    private sealed class StudioRunParams
    {
        public ElementId ElevTypeId { get; init; } = ElementId.InvalidElementId;
        public ElementId TemplateId { get; init; }
        public ElementId PlanTemplateId { get; init; }
        public ElementId TitleblockId { get; init; }
        public ElementId ViewportTypeId { get; init; }
        public bool PlaceOnSheet { get; init; }
        public string SheetPrefix { get; init; } = "WE-";
        public string SheetNumberTemplate { get; init; } = string.Empty;
        public int SheetScale { get; init; } = 50;
        public int SheetStartNumber { get; init; } = 1;
        public double SheetGapMm { get; init; } = 18.0;
        public List<string> SlotOrder { get; init; } = new();
        /// <summary>
        /// Slot override keys compare case-insensitively, so slot names match whatever case the
        /// payload used.
        /// </summary>
        public Dictionary<string, WallSheetSlotOverrideDto> SlotOverrides { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<long, string> CustomNames { get; init; } = new();
        public bool FarClipActive { get; init; } = true;
        public double FarClipOffsetMm { get; init; } = 1500.0;
        public string WallSideMode { get; init; } = "front";
        public string OrientationReference { get; init; } = "line_normal";
        /// <summary>
        /// Nullable, but ParseRunParams always assigns true or false.
        /// </summary>
        public bool? CropBoxVisible { get; init; }
        public string DetailLevel { get; init; } = string.Empty;
        public string DisplayStyle { get; init; } = string.Empty;
        public HashSet<long> FlippedWallIds { get; init; } = new();
        public bool GroupByLevel { get; init; } = true;
        public string PlanSheetMode { get; init; } = "none";
        public int PlanSheetScale { get; init; } = 100;
        public bool AutoFitPlanScale { get; init; } = true;
        public bool PlaceExistingOnSheets { get; init; } = false;
    }

    /// <summary>
    /// Parses and clamps every run setting. The scale default comes from the view passed in, which
    /// callers supply as the origin plan. Clamp examples: sheet_gap_mm 100 becomes 80 and 2 becomes
    /// 6; far_clip_offset_mm 20 becomes 100; plan_sheet_scale 5000 becomes 1000; sheet_start_number
    /// 0 becomes 1.
    /// </summary>
    private static StudioRunParams ParseRunParams(Document doc, View activeView,
        IDictionary<string, object> payload, string defaultPrefix)
    {
        int defaultScale = activeView.Scale > 0 ? activeView.Scale : 50;
        // A present, non-null value is read through PyText.Truthy; an absent or null value gives
        // false, not null.
        bool? cropBoxVisible = payload.TryGetValue("crop_box_visible", out object cbv) && cbv is not null
            ? PyText.Truthy(cbv) : false;
        return new StudioRunParams
        {
            ElevTypeId = ResolveElevationViewTypeId(doc, GetString(payload, "elevation_type")),
            TemplateId = ResolveOptionalViewTemplateId(doc, GetString(payload, "view_template")),
            PlanTemplateId = ResolveOptionalPlanViewTemplateId(doc, GetString(payload, "plan_view_template")),
            TitleblockId = ResolveOptionalTitleBlockId(doc, GetString(payload, "sheet_titleblock")),
            ViewportTypeId = ResolveOptionalViewportTypeId(doc, GetString(payload, "viewport_type")),
            PlaceOnSheet = GetBool(payload, "place_on_sheet"),
            SheetPrefix = WallElevationRules.SanitizeSheetPrefix(GetString(payload, "sheet_prefix", defaultPrefix), defaultPrefix),
            SheetNumberTemplate = GetString(payload, "sheet_number_template").Trim(),
            SheetScale = WallElevationRules.ParseScaleDenominator(
                payload.TryGetValue("sheet_scale", out object ss) ? ss : defaultScale, defaultScale),
            SheetStartNumber = Math.Max(1, WallElevationRules.SafeInt(
                payload.TryGetValue("sheet_start_number", out object sss) ? sss : 1, 1)),
            SheetGapMm = Math.Max(6.0, Math.Min(80.0, WallElevationRules.SafeDouble(
                payload.TryGetValue("sheet_gap_mm", out object sgm) ? sgm : 18.0, 18.0))),
            SlotOrder = WallElevationRules.ParseSlotOrder(payload.TryGetValue("slot_order", out object slotOrderRaw) ? slotOrderRaw : null),
            SlotOverrides = WallElevationRules.ParseSlotOverrides(payload.TryGetValue("slot_overrides", out object slotOverridesRaw) ? slotOverridesRaw : null),
            CustomNames = ParseCustomNames(payload),
            FarClipActive = GetBool(payload, "far_clip_active", true),
            FarClipOffsetMm = Math.Max(100.0, Math.Min(50000.0, WallElevationRules.SafeDouble(
                payload.TryGetValue("far_clip_offset_mm", out object fcm) ? fcm : 1500.0, 1500.0))),
            WallSideMode = WallElevationRules.NormalizeWallSideMode(GetString(payload, "wall_side_mode", "front")),
            OrientationReference = WallElevationRules.NormalizeOrientationReference(
                GetString(payload, "orientation_reference", "line_normal")),
            CropBoxVisible = cropBoxVisible,
            DetailLevel = WallElevationRules.NormalizeDetailLevel(GetString(payload, "detail_level")),
            DisplayStyle = WallElevationRules.NormalizeDisplayStyle(GetString(payload, "display_style")),
            FlippedWallIds = ParseFlippedWallIds(payload),
            GroupByLevel = GetBool(payload, "group_sheets_by_level", true),
            PlanSheetMode = WallElevationRules.NormalizePlanSheetMode(GetString(payload, "plan_sheet_mode", "none")),
            PlanSheetScale = Math.Max(10, Math.Min(1000, WallElevationRules.ParseScaleDenominator(
                payload.TryGetValue("plan_sheet_scale", out object plan_ss) ? plan_ss : 100, 100))),
            AutoFitPlanScale = GetBool(payload, "auto_fit_plan_scale", true),
            PlaceExistingOnSheets = GetBool(payload, "place_existing_on_sheets", false)
        };
    }

    /// <summary>
    /// Builds the batch options from payload values, keeping only keys that are present so
    /// validation supplies the rest. Offsets lose their _mm suffix; for example, wall_offset_mm 250
    /// becomes wall_offset 250. The exception fields are always written, and the result is passed
    /// through ValidatedOptions.
    /// </summary>
    private static Dictionary<string, object> BuildValidatedRunOptions(
        IDictionary<string, object> payload,
        bool previewMode,
        bool excEnabled,
        object excParam,
        string excText,
        string excMode)
    {
        var raw = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (string direction in new[] { "wall_offset", "left_offset", "right_offset", "top_offset", "bottom_offset" })
        {
            if (payload.TryGetValue(direction + "_mm", out object value))
                raw[direction] = value;
        }
        foreach (string key in new[] { "skip_existing", "auto_position", "preview_mode", "batch_size" })
        {
            if (payload.TryGetValue(key, out object value)) raw[key] = value;
        }
        // A preview action forces preview_mode to true even when the payload says false. On a
        // create action, a payload preview_mode value still passes through to validation.
        if (previewMode) raw["preview_mode"] = true;
        raw["exception_enabled"] = excEnabled;
        raw["exception_parameter"] = excParam;
        raw["exception_text"] = excText;
        raw["exception_mode"] = excMode;
        return WallElevationRules.ValidatedOptions(raw);
    }

    // The open dialog (WPF) stays in its own method, so the action code loads where WPF cannot.
    private static string PickSettingsFile()
    {
        // The filter shows only .json files. ShowDialog returns null or false on cancel, and both
        // map to a null return that the caller treats as cancelled.
        var dialog = new OpenFileDialog { Filter = "JSON settings|*.json" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Reads custom_names as a non-generic IDictionary of id to name. Keys that are not positive
    /// Int64 ids are skipped, names are trimmed and blank ones dropped, and a later entry for the
    /// same id overwrites an earlier one.
    /// </summary>
    private static Dictionary<long, string> ParseCustomNames(IDictionary<string, object> payload)
    {
        var map = new Dictionary<long, string>();
        if (payload.TryGetValue("custom_names", out object raw) && raw is System.Collections.IDictionary dict)
        {
            foreach (System.Collections.DictionaryEntry entry in dict)
            {
                if (!WallElevationRules.TryParsePositiveInt64(entry.Key, out long id)) continue;
                string name = TurkishText.ToUnicode(entry.Value ?? string.Empty).Trim();
                if (!string.IsNullOrEmpty(name)) map[id] = name;
            }
        }

        return map;
    }

    /// <summary>
    /// Export validates through the same routine as import, so an exported preset always loads
    /// back.
    /// </summary>
    private static Dictionary<string, object> SettingsOptions(IDictionary<string, object> payload)
        => WallElevationRules.ValidatedStudioSettings(payload);

    /// <summary>
    /// Copies the payload values into an ordinal context and overwrites the choice lists from the
    /// document. sheet_scale and active_lang are added only when the payload lacks them.
    /// </summary>
    private static Dictionary<string, object> ReportContext(Document doc, View activeView = null,
        IDictionary<string, object> values = null)
    {
        var context = values is null
            ? new Dictionary<string, object>(StringComparer.Ordinal)
            : new Dictionary<string, object>(values, StringComparer.Ordinal);

        // Duplicate parameter names collapse to one entry and the rest are sorted for the
        // dropdown.
        context["parameter_choices"] = WallElevationService.GetWallStringParameters(doc)
            .Select(p => p.Name).Distinct().OrderBy(n => n).ToList();
        context["elevation_types"] = WallElevationService.GetElevationViewTypes(doc).Keys.OrderBy(n => n).ToList();
        context["view_templates"] = WallElevationService.GetElevationViewTemplates(doc).Keys.OrderBy(n => n).ToList();
        context["plan_view_templates"] = WallElevationService.GetFloorPlanViewTemplates(doc).Keys.OrderBy(n => n).ToList();
        context["titleblock_types"] = WallElevationService.GetTitleBlockTypes(doc).Keys.OrderBy(n => n).ToList();
        context["viewport_types"] = WallElevationService.GetViewportTypes(doc).Keys.OrderBy(n => n).ToList();
        context["titleblock_dimensions"] = WallElevationService.GetTitleBlockDimensions(doc);
        context["existing_sheet_numbers"] = WallElevationService.GetExistingSheetNumbers(doc);

        // Same fallback of 50 when there is no view or the view scale is zero.
        if (!context.ContainsKey("sheet_scale"))
            context["sheet_scale"] = activeView is not null && activeView.Scale > 0 ? activeView.Scale : 50;
        // "tr" is passed to GetUiLanguage as its fallback.
        if (!context.ContainsKey("active_lang"))
            context["active_lang"] = ThemeShell.GetUiLanguage("tr");
        if (doc is not null)
        {
            var levelNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // A failure while collecting levels leaves the list partial or empty instead of
            // failing the report. The case-insensitive SortedSet keeps "Level 1" and "LEVEL 1" as
            // one entry.
            try
            {
                using var levelCollector = new FilteredElementCollector(doc).OfClass(typeof(Level));
                foreach (Level level in levelCollector.OfType<Level>())
                {
                    string name = TurkishText.ToUnicode(level.Name ?? string.Empty).Trim();
                    if (!string.IsNullOrEmpty(name)) levelNames.Add(name);
                }
            }
            catch { }
            // The wall type list follows the curtain setting: exclude_curtain absent or null
            // counts as true, and otherwise its truthiness decides. The dropdown therefore offers
            // the same types the filter can match.
            bool excludeCurtain = !context.TryGetValue("exclude_curtain", out object ec)
                || ec is null || PyText.Truthy(ec);
            context["level_names"] = levelNames.ToList();
            context["wall_type_names"] = WallElevationService.GetWallTypes(doc, excludeCurtain)
                .Keys.OrderBy(n => n).ToList();
        }

        return context;
    }

    /// <summary>
    /// Missing keys and null values return the fallback; any other value is converted through
    /// TurkishText.ToUnicode.
    /// </summary>
    private static string GetString(IDictionary<string, object> dict, string key, string fallback = "")
        => dict is not null && dict.TryGetValue(key, out object raw) && raw is not null
            ? TurkishText.ToUnicode(raw) : fallback;

    /// <summary>
    /// A real bool is used as is, other values go through PyText.Truthy, and a missing key or null
    /// value returns the fallback.
    /// </summary>
    private static bool GetBool(IDictionary<string, object> dict, string key, bool fallback = false)
        => dict is not null && dict.TryGetValue(key, out object raw) && raw is not null
            ? raw is bool b ? b : PyText.Truthy(raw) : fallback;
}
