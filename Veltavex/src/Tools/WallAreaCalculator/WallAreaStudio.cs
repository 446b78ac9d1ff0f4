/*
 * Serves a wall-area tool inside a studio window hosted in Revit: it builds the tool's first HTML
 * page and answers the page's actions with JSON strings. GetCommandDeckHtml and RenderInitialHtml
 * pick a starting scope, which is the current selection when it holds walls and otherwise all
 * walls, and a preferred writable parameter, then hand the walls to WallAreaService for measuring
 * and rendering. ExecuteStudioAction merges the page's UI state and hands the action to
 * ExecuteStudioActionCore, which collects walls for the requested scope. The core then branches
 * into viewing, selecting, dry-run preview, export, parameter writing or recalculation. Two fields
 * carry state between calls on one instance: _uiState, which every rendered page reads back, and
 * _lastDryRunPlan, which a dry run sets and a real write clears. A cancellation thrown while
 * measuring becomes a JSON reply marked as cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.WallAreaCalculator;

/// <summary>
/// One instance keeps page state and the last preview across calls, so every render and action on
/// the same handler sees what earlier calls stored.
/// </summary>
public sealed class WallAreaStudio : IStudioToolHandler
{
    /// <summary>
    /// Plan from the most recent dry run, passed into each rendered report. It starts as null
    /// despite the non-nullable type, and a completed parameter write sets it back to null.
    /// </summary>
    private Dictionary<string, object?> _lastDryRunPlan = null!;
    public string ToolId => "solve.wall_area";

    /// <summary>
    /// The level scope's choices. Levels are ordered by elevation, then by name ignoring case, so levels at the
    /// same height appear in a stable order.
    /// </summary>
    internal static List<(string Id, string Name)> LevelChoices(Autodesk.Revit.DB.Document doc)
    {
        var levelChoices = new List<(string Id, string Name)>();
        // The collector is disposable, so the using declaration releases it when the method
        // returns.
        using var levelCol = new Autodesk.Revit.DB.FilteredElementCollector(doc);
        // WhereElementIsNotElementType keeps level instances and drops their type elements before
        // the cast, so every item reaching the loop is a Level.
        foreach (var lvl in levelCol.OfClass(typeof(Autodesk.Revit.DB.Level)).WhereElementIsNotElementType()
            .Cast<Autodesk.Revit.DB.Level>().OrderBy(l => l.Elevation).ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The id is turned into text for use as the choice value. A null level name becomes an
            // empty string, so every tuple carries a non-null Name.
            levelChoices.Add((Veltavex.Shared.Revit.Ids.Text(lvl.Id), lvl.Name ?? string.Empty));
        }
        return levelChoices;
    }

    /// <summary>
    /// Every argument may be null. In that case the deck has no levels, no parameter choices and
    /// the 'all' scope. Failures while collecting levels or parameters are swallowed, so the deck
    /// still renders with whatever was gathered.
    /// </summary>
    public static string GetCommandDeckHtml(Autodesk.Revit.DB.Document? doc = null, UIDocument? uidoc = null, string? lang = null, string? displayUnit = "auto")
    {
        // An explicit language wins after trimming; otherwise the language comes from
        // ThemeShell.GetUiLanguage called with 'tr'.
        var uiLang = string.IsNullOrWhiteSpace(lang) ? ThemeShell.GetUiLanguage("tr") : lang!.Trim();
        var levelChoices = new List<(string Id, string Name)>();
        var paramChoices = new List<AreaParameterChoiceInfo>();
        var firstScope = "all";
        // Called before the null check, so it also runs when no document is given.
        var projectUnitMode = WallAreaService.DetectProjectAreaUnitMode(doc);

        if (doc != null)
        {
            try
            {
                levelChoices = LevelChoices(doc);
            }
            catch
            {
                // Ignore level collection failures
            }

            try
            {
                // Without a UI document the selection counts as empty. When the selection holds
                // walls, the deck starts in 'selected' scope and its parameter list comes from
                // those walls only.
                var selectedWalls = uidoc != null ? WallAreaService.CollectWalls(doc, uidoc, "selected") : new List<Autodesk.Revit.DB.Element>();
                if (selectedWalls.Count > 0)
                {
                    firstScope = "selected";
                    paramChoices = WallAreaService.AreaParameterChoices(selectedWalls);
                }
                else
                {
                    // With no selected walls, parameter choices come from every wall in the model.
                    paramChoices = WallAreaService.AreaParameterChoices(WallAreaService.CollectWalls(doc, uidoc, "all"));
                }
            }
            catch
            {
                // Ignore parameter collection failures
            }
        }

        // Null when there are no choices. The deck then receives an empty key and the fixed name
        // 'Comments'.
        var preferredParam = PickPreferredChoice(paramChoices);

        // 'net' is the metric the deck starts with.
        return WallAreaMath.BuildWallAreaCommandDeckHtml(
            levelChoices,
            paramChoices,
            firstScope,
            "net",
            preferredParam?.ConfigKey ?? string.Empty,
            preferredParam?.Name ?? "Comments",
            uiLang,
            displayUnit,
            projectUnitMode);
    }

    /// <summary>
    /// Renders the first full page. It measures the walls of the starting scope with the exact
    /// probe on and reports progress from 15 through 85 percent before rendering. Unlike the
    /// actions, an empty selection here falls back to all walls.
    /// </summary>
    public string RenderInitialHtml(ToolLaunchContext ctx)
    {
        var uiLang = ThemeShell.GetUiLanguage("tr");
        var isEn = string.Equals(uiLang, "en", StringComparison.OrdinalIgnoreCase);
        var localize = (string tr, string en) => isEn ? en : tr;
        // The display unit is read from _uiState, so a page rendered again keeps the unit chosen
        // in an earlier action. 'auto' applies when none is saved.
        var savedUnit = WallAreaMath.NormalizeDisplayUnit(GetString(_uiState, "display_unit", "auto"));

        var doc = ctx?.Doc;
        var uidoc = ctx?.UiDoc;
        // Without a document the report is rendered empty. It uses the block length, block height,
        // wall thickness, joint and plaster sizes in millimetres (390, 190, 200, 10, 20), which
        // are also the fallbacks ExecuteStudioActionCore reads from the payload.
        if (doc == null)
            return WallAreaService.RenderWallAreaHtmlReport(null, new List<WallAreaMath.WallMeasurementResult>(), localize("Tüm Model Duvarları", "All Walls in Model"), 0, null, string.Empty, string.Empty, false,
                390, 190, 200, 10, 20, uiLang, _uiState, _lastDryRunPlan, savedUnit);

        // Without a UI document no selection can be read, so the scope becomes 'all'.
        var selectedWalls = uidoc != null ? WallAreaService.CollectWalls(doc, uidoc, "selected") : new List<Autodesk.Revit.DB.Element>();
        var scopeKey = selectedWalls.Count > 0 ? "selected" : "all";
        // The page's scope control shows the scope its table is measured with.
        _uiState["scope"] = scopeKey;

        ctx!.ReportProgress(15, 100, localize("Kapsamdaki duvarlar toplanıyor...", "Collecting walls in scope..."));
        // Reuses the walls already collected for the selection instead of collecting them again.
        var walls = selectedWalls.Count > 0 ? selectedWalls : WallAreaService.CollectWalls(doc, uidoc, "all");
        var scopeLabel = scopeKey == "selected"
            ? (isEn ? $"Selected Walls ({walls.Count})" : $"Seçili Duvarlar ({walls.Count})")
            : localize("Tüm Model Duvarları", "All Walls in Model");

        ctx.ReportProgress(20, 100, isEn ? $"Calculating wall areas and openings ({walls.Count} walls)..." : $"Duvar alan ve boşluk ölçümleri hesaplanıyor ({walls.Count} duvar)...");
        List<WallAreaMath.WallMeasurementResult> measurements;
        try
        {
            // Measuring is mapped onto 20 to 80 percent: wall 15 of 60 gives 20 + round(60 × 15 /
            // 60) = 35. Math.Max keeps a zero total from dividing by zero.
            measurements = WallAreaService.BuildFastWallAreaMeasurements(
                doc,
                walls,
                runExactProbe: true,
                cancelled: () => ctx?.IsCancelled ?? false,
                forcePerWallExact: false,
                progress: (cur, tot) => ctx?.ReportProgress(20 + (int)Math.Round(60.0 * cur / Math.Max(1, tot)), 100, isEn ? $"Measuring wall areas ({cur}/{tot})..." : $"Duvar alanları ölçülüyor ({cur}/{tot})..."));
        }
        catch (OperationCanceledException)
        {
            // A cancelled measurement still renders a page. The table is empty and the scope label
            // turns into the cancellation notice.
            measurements = new List<WallAreaMath.WallMeasurementResult>();
            scopeLabel = localize("İşlem kullanıcı tarafından iptal edildi", "Operation cancelled by user");
        }
        // Walls that produced no measurement are counted as skipped. Math.Max keeps the count at
        // zero or above.
        var skipped = Math.Max(0, walls.Count - measurements.Count);

        ctx.ReportProgress(85, 100, localize("Ortak alan parametreleri hazırlanıyor...", "Preparing common area parameters..."));
        // Parameter choices come from the collected walls even when measuring was cancelled.
        var choices = WallAreaService.AreaParameterChoices(walls);
        var preferred = PickPreferredChoice(choices);

        // The false passed here matches what ExecuteStudioActionCore computes for subtractOpenings
        // when deduct_openings has its default of true.
        return WallAreaService.RenderWallAreaHtmlReport(doc, measurements, scopeLabel, skipped, choices, preferred?.ConfigKey ?? string.Empty, preferred?.Label ?? string.Empty, false,
            390, 190, 200, 10, 20, uiLang, _uiState, _lastDryRunPlan, savedUnit);
    }

    /// <summary>
    /// Returns a JSON string for each handled outcome. Only OperationCanceledException is caught
    /// here, so other exceptions thrown by the core reach the caller, such as the ArgumentException
    /// for a bad scope or the InvalidOperationException for an unusable target.
    /// </summary>
    public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object?> payload)
    {
        var uiLang = ThemeShell.GetUiLanguage("tr");
        var isEn = string.Equals(uiLang, "en", StringComparison.OrdinalIgnoreCase);
        var localize = (string tr, string en) => isEn ? en : tr;

        var doc = ctx?.Doc;
        var uidoc = ctx?.UiDoc;
        // A missing document is answered before ValidateActiveDocument runs.
        if (doc == null)
            return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = localize("Aktif Revit dokümanı bulunamadı.", "No active Revit document found.") });
        // ctx is non-null here because doc was read through it.
        ctx!.ValidateActiveDocument();

        // Built once per action and passed down, so measuring, planning and writing all poll the
        // same check.
        Func<bool> Cancelled = HostCancellation(ctx);

        // UI state is merged before the action runs, so even an action that later fails keeps the
        // tab, search and paging values it sent.
        UpdateUiState(payload);
        try
        {
            return ExecuteStudioActionCore(ctx, doc, uidoc, subAction, payload, Cancelled, uiLang, isEn, localize);
        }
        catch (OperationCanceledException)
        {
            // The same text fills both message fields so either one the page reads shows the
            // notice.
            var cancelMessage = localize("İşlem kullanıcı tarafından iptal edildi; modelde değişiklik yapılmadı.", "Operation cancelled by user; no model changes were retained.");
            return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?>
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
    /// Dispatches one normalized action. open_view and select_inserts need only a wall id and
    /// return before the scope is read. Every other action first collects walls for its scope, then
    /// passes through the branches below in a fixed order, and a name matching none of them gets
    /// the unknown-action reply. T picks the Turkish or English text for the current UI language.
    /// </summary>
    private string ExecuteStudioActionCore(ToolLaunchContext ctx, Autodesk.Revit.DB.Document doc, UIDocument? uidoc, string subAction, IDictionary<string, object?> payload, Func<bool> Cancelled, string lang, bool isEn, Func<string, string, string> T)
    {
        var normalizedAction = NormalizeActionName(subAction);
        if (normalizedAction == "open_view")
        {
            // Takes the first positive id among the accepted keys; -1 means none was found.
            var wallId = ResolveSingleElementId(payload);
            if (wallId <= 0) return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = T("Görünümü açılacak geçerli duvar ID bulunamadı.", "No valid wall ID found to open in view.") });

            var (ok, viewName) = WallAreaService.OpenWallView(doc, uidoc, wallId);
            if (!ok)
                return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = isEn ? $"Wall #{wallId} could not be located in the active document." : $"Duvar #{wallId} aktif dokümanda bulunamadı." });

            var successMsg = isEn ? $"Wall #{wallId} focused in view '{viewName}'." : $"Duvar #{wallId}, '{viewName}' görünümünde açıldı ve odaklandı.";
            return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["message"] = successMsg,
                ["status_message_tr"] = successMsg
            });
        }

        if (normalizedAction == "select_inserts")
        {
            var wallId = ResolveSingleElementId(payload);
            if (wallId <= 0) return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = T("Boşlukları seçilecek geçerli duvar ID bulunamadı.", "No valid wall ID provided for selecting inserts.") });

            // A count of zero is reported as a failure, naming doors, windows and cutting voids.
            var count = WallAreaService.SelectWallInserts(doc, uidoc, wallId);
            if (count == 0)
                return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = isEn ? $"No hosted openings or cutting voids found on Wall #{wallId}." : $"Duvar #{wallId} üzerinde seçilecek kapı/pencere veya kesen boşluk bulunamadı." });

            var successMsg = isEn ? $"{count} hosted opening(s) on Wall #{wallId} selected in Revit." : $"Duvar #{wallId} üzerindeki {count} boşluk elemanı Revit'te seçildi.";
            return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["message"] = successMsg,
                ["status_message_tr"] = successMsg
            });
        }

        // Several payload keys are accepted for each setting. The first non-blank one wins, so
        // 'scope_mode' overrides 'scope'.
        var scopeKey = ReadFirstString(payload, new[] { "scope_mode", "scope" }, "all").Trim().ToLowerInvariant();
        var typeFilter = ReadFirstString(payload, new[] { "type_filter", "filter" }, string.Empty).Trim();
        // NormalizeMetric throws for 'double_face', so that value fails every action that reaches
        // this line, including exports and recalculation, and the exception propagates out of
        // ExecuteStudioAction.
        var metric = NormalizeMetric(ReadFirstString(payload, new[] { "metric", "metric_choice", "metric_mode" }, "net"), isEn);
        // A unit missing from the payload falls back to the saved one. The normalized result is
        // saved back so later pages start with it.
        var displayUnit = WallAreaMath.NormalizeDisplayUnit(ReadFirstString(payload, new[] { "display_unit" }, GetString(_uiState, "display_unit", "auto")));
        _uiState["display_unit"] = displayUnit;

        var projectUnitMode = WallAreaService.DetectProjectAreaUnitMode(doc);
        // An 'auto' choice is resolved against the project's area units. The resolved unit is used
        // only for the totals in the recalculation message.
        var effectiveUnit = WallAreaMath.ResolveEffectiveDisplayUnit(displayUnit, projectUnitMode);

        var targetKey = GetString(payload, "target_key", string.Empty).Trim();
        var targetParam = GetString(payload, "target_param", string.Empty).Trim();
        var exactProbe = GetBool(payload, "exact_probe", true);
        var perWallExact = GetBool(payload, "per_wall_exact", false);
        // The exact_probe action forces both exact options on, whatever the payload says.
        if (normalizedAction == "exact_probe")
        {
            exactProbe = true;
            perWallExact = true;
        }
        var excludeCurtain = GetBool(payload, "exclude_curtain", true);
        var includeStacked = GetBool(payload, "include_stacked", true);
        // subtractOpenings is true when deduct_openings is false. It travels to the renderers and
        // exports in the slot the HTML report names useGrossArea.
        var subtractOpenings = !GetBool(payload, "deduct_openings", true);
        // Either flag makes a recalculation go through the write branch instead.
        var writeComments = GetBool(payload, "write_comments", false) || GetBool(payload, "write_param", false);

        // Masonry sizes in millimetres. A missing, non-numeric or non-finite value takes the
        // default shown.
        var blockLength = GetDouble(payload, "block_length_mm", 390);
        var blockHeight = GetDouble(payload, "block_height_mm", 190);
        var wallThickness = GetDouble(payload, "wall_thickness_mm", 200);
        var mortarJoint = GetDouble(payload, "mortar_joint_mm", 10);
        var plasterThickness = GetDouble(payload, "plaster_thickness_mm", 20);

        // The scope is checked before any walls are collected. A bad value comes back as an
        // exception, not as a JSON reply.
        if (scopeKey != "all" && scopeKey != "active_view" && scopeKey != "selected" && scopeKey != "level")
        {
            throw new ArgumentException(T("Geçersiz duvar kapsamı.", "Invalid wall scope."));
        }

        // Stays null for every scope except 'level'.
        Autodesk.Revit.DB.ElementId targetLevelId = null!;
        var levelName = string.Empty;
        if (scopeKey == "level")
        {
            // For the level scope a level is required. An id that is not a Level and a name that
            // matches no level both end in this exception.
            targetLevelId = ResolveTargetLevelId(doc, payload, out levelName)!;
            if (targetLevelId == null || targetLevelId == Autodesk.Revit.DB.ElementId.InvalidElementId)
            {
                throw new ArgumentException(T("Önce hedef katı seçin.", "Select a target level first."));
            }
        }

        // The reloaded page draws its controls with the scope, level and metric of this request.
        _uiState["scope"] = scopeKey;
        // The level name stays empty for scopes other than 'level'.
        _uiState["level_name"] = levelName;
        _uiState["metric"] = metric;
        var walls = WallAreaService.CollectWalls(doc, uidoc, scopeKey, targetLevelId, typeFilter, excludeCurtain, includeStacked);

        // An empty selection is refused here rather than measuring the whole model, unlike the
        // initial page, which falls back to all walls.
        if (scopeKey == "selected" && walls.Count == 0)
            return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = T("Revit'te seçili duvar bulunamadı; 'selected' kapsamı tüm modele genişletilmedi.", "No walls selected in Revit; 'selected' scope was not expanded to the entire model.") });

        // Selected scope shows the wall count, and level scope shows the level name. Active view
        // and the whole model use fixed labels.
        var scopeLabel = scopeKey == "selected"
            ? (isEn ? $"Selected Walls ({walls.Count})" : $"Seçili Duvarlar ({walls.Count})")
            : scopeKey == "active_view" ? T("Aktif Görünüm", "Active View") : scopeKey == "level" ? (isEn ? "Level: " + levelName : "Kat: " + levelName) : T("Tüm Model Duvarları", "All Walls in Model");
        // A type filter is appended in brackets so reports show that the list was narrowed.
        if (!string.IsNullOrWhiteSpace(typeFilter))
        {
            scopeLabel += isEn ? " [Filter: " + typeFilter + "]" : " [Filtre: " + typeFilter + "]";
        }

        // Only rebuilds the parameter list. Nothing is measured, and null is passed where
        // measurements would go.
        if (normalizedAction == "refresh_parameters")
        {
            var choices = WallAreaService.AreaParameterChoices(walls);
            // A unique match on key or name keeps the user's pick; otherwise the preferred choice
            // is used.
            var pickedParam = ResolveChoiceOrPreferred(choices, targetKey, targetParam);
            var built = WallAreaMath.SerializeWallAreaStudioPayload(
                null,
                isEn ? $"{choices.Count} common parameter(s) found." : $"{choices.Count} ortak parametre bulundu.",
                choices,
                pickedParam?.Label ?? string.Empty,
                subtractOpenings,
                null,
                blockLength,
                blockHeight,
                wallThickness,
                mortarJoint,
                plasterThickness,
                pickedParam?.ConfigKey ?? string.Empty,
                lang: lang,
                displayUnit: displayUnit,
                projectUnitMode: projectUnitMode);
            // Replaces the serializer's status text with one stating that the parameters are
            // writable.
            built["status_message"] = isEn ? $"{choices.Count} common writable parameter(s) found." : $"{choices.Count} ortak yazılabilir parametre bulundu.";

            // Only the parameter fields of the serialized payload are sent to the page script.
            var scriptPayload = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["tool"] = "wall_area",
                ["parameter_choices"] = built["parameter_choices"],
                ["parameter_options"] = built["parameter_options"],
                ["selected_param_key"] = built["selected_param_key"],
                ["selected_param_label"] = built["selected_param_label"],
                ["status_message"] = built["status_message"]
            };

            // The script calls the page's apply function only if it exists. SafeScriptJson escapes
            // the JSON so it can be embedded inside script text.
            return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["message"] = built["status_message"],
                ["payload"] = scriptPayload,
                ["script"] = $"if(window.applyWallAreaStudioPayload)window.applyWallAreaStudioPayload({SafeScriptJson(scriptPayload)});"
            });
        }

        // Reports whether the payload carried an explicit row selection and whether that selection
        // was explicitly empty. The row-based branches below refuse an explicitly empty list,
        // while no selection at all means every wall in scope.
        var selectionProvided = WallAreaMath.TryParseExplicitWallSelection(payload, out var checkedWallIds, out var selectionEmptyExplicit);

        // SELECT WALLS
        if (normalizedAction == "select_walls")
        {
            if (selectionProvided && selectionEmptyExplicit)
            {
                return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = T("Tabloda seçili duvar satırı yok. En az bir duvar işaretleyin.", "No wall rows checked in the table. Check at least one wall.") });
            }
            // Rows are matched by signed element id, with -1 given as the fallback when a wall's
            // id cannot be read.
            var targetWalls = selectionProvided
                ? walls.Where(w => checkedWallIds.Contains(Veltavex.Shared.Revit.Ids.SignedOr(w.Id, -1L))).ToList()
                : walls;

            if (targetWalls.Count == 0)
                return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = T("Seçilecek eşleşen duvar bulunamadı.", "No matching walls found to select.") });

            // Null and invalid ids are dropped, so the reported count can be lower than the number
            // of matched walls.
            var ids = targetWalls.Select(w => w.Id).Where(id => id != null && id != Autodesk.Revit.DB.ElementId.InvalidElementId).ToList();
            if (uidoc != null)
            {
                // Failures from selecting or showing are ignored. The reply still reports success
                // with the id count, as it does when there is no UI document.
                try
                {
                    uidoc.Selection.SetElementIds(ids);
                    uidoc.ShowElements(ids);
                }
                catch
                {
                }
            }

            return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["message"] = isEn ? $"{ids.Count} wall(s) selected and focused in Revit." : $"{ids.Count} duvar Revit'te seçildi ve odaklandı."
            });
        }

        // DRYRUN WRITE
        if (normalizedAction == "dryrun_write")
        {
            if (selectionProvided && selectionEmptyExplicit)
            {
                return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = T("Dry-Run önizlemesi için tabloda en az bir duvar işaretleyin.", "Check at least one wall row for Dry-Run preview.") });
            }
            // Either a parameter key or a parameter name must be given before anything is
            // measured.
            if (string.IsNullOrWhiteSpace(targetKey) && string.IsNullOrWhiteSpace(targetParam))
            {
                return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = T("Hedef parametre seçilmedi.", "No target parameter selected.") });
            }
            var targetWalls = selectionProvided
                ? walls.Where(w => checkedWallIds.Contains(Veltavex.Shared.Revit.Ids.SignedOr(w.Id, -1L))).ToList()
                : walls;

            ctx.ReportProgress(15, 100, T("Dry-Run önizlemesi için duvar alanları ölçülüyor...", "Measuring wall areas for Dry-Run preview..."));
            // Any metric other than net forces exact measuring per wall. Progress spans 15 to 70
            // percent: wall 10 of 20 gives 15 + round(27.5) = 43.
            var measurements = WallAreaService.BuildFastWallAreaMeasurements(doc, targetWalls, exactProbe, Cancelled, perWallExact || metric != "net", (cur, tot) => ctx.ReportProgress(15 + (int)Math.Round(55.0 * cur / Math.Max(1, tot)), 100,
                isEn ? $"Dry-Run measuring walls ({cur}/{tot})..." : $"Dry-Run ölçümü ({cur}/{tot})..."));

            if (measurements.Count == 0)
                return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = T("Önizlenecek duvar bulunamadı.", "No measurable walls found for preview.") });

            // The target must resolve to exactly one parameter common to the walls being
            // previewed. Zero or several matches throw, and no plan is built.
            var matches = ResolveUnambiguousMatches(WallAreaService.AreaParameterChoices(targetWalls), targetKey, targetParam);
            if (matches.Count != 1)
            {
                throw new InvalidOperationException(T("Tek ve geçerli bir ortak hedef parametre seçin; model değiştirilmedi.", "Select a single valid common target parameter; model was not modified."));
            }
            var targetInfo = matches[0];

            ctx.ReportProgress(80, 100, T("Dry-Run önce/sonra farkları hazırlanıyor...", "Computing Dry-Run before/after diff..."));
            // Builds the before and after values without changing the model. Each new value is
            // formatted by FormatArea.
            var plan = WallAreaService.BuildParameterWriteDryRunPlan(doc, measurements, targetInfo, metric,
                (d, val) => WallAreaService.FormatArea(d, val), Cancelled, lang);
            // Kept so later pages show this preview, and the dry-run tab is made the active one.
            _lastDryRunPlan = plan;
            _uiState["active_tab"] = "dryrun";
            var html = WallAreaMath.RenderDryRunPanelHtml(plan, isEn);
            // Counts are read from the plan, with 0 when a value cannot be converted.
            var willUpdate = (int)WallAreaMath.ToLong(plan["will_update_count"], 0L);
            var unchanged = (int)WallAreaMath.ToLong(plan["unchanged_count"], 0L);
            var unavailable = (int)WallAreaMath.ToLong(plan["unavailable_count"], 0L);
            // Holds the text in the current UI language, English or Turkish.
            var msgTr = isEn ? $"Dry-Run ready ({targetInfo.Name}): {willUpdate} to update, {unchanged} unchanged, {unavailable} unavailable (model untouched)." : $"Dry-Run hazır ({targetInfo.Name}): {willUpdate} güncellenecek, {unchanged} aynı, {unavailable} atlanacak (model değiştirilmedi).";

            var scriptPayload = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["tool"] = "wall_area",
                ["dryrun_html"] = html,
                ["status_message"] = msgTr
            };

            // The full plan travels under 'dryrun' beside the rendered panel in the script
            // payload.
            return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?>
            {
                ["handled"] = true,
                ["cmd"] = "tool_action",
                ["ok"] = true,
                ["message"] = msgTr,
                ["status_message_tr"] = msgTr,
                ["dryrun"] = plan,
                ["payload"] = scriptPayload,
                ["script"] = $"if(window.applyWallAreaStudioPayload)window.applyWallAreaStudioPayload({SafeScriptJson(scriptPayload)});"
            });
        }

        // EXPORT & WRITE
        if (normalizedAction == "export_csv" || normalizedAction == "export_excel" || normalizedAction == "export_html")
        {
            if (selectionProvided && selectionEmptyExplicit)
            {
                return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = T("Dışa aktarmak için tabloda en az bir duvar işaretleyin.", "Check at least one wall row to export.") });
            }
            var targetWalls = selectionProvided
                ? walls.Where(w => checkedWallIds.Contains(Veltavex.Shared.Revit.Ids.SignedOr(w.Id, -1L))).ToList()
                : walls;

            // Unlike dry run and write, the metric does not force per-wall exact measuring here;
            // only the payload's per_wall_exact does.
            ctx.ReportProgress(15, 100, isEn ? $"Measuring wall areas for export ({targetWalls.Count} walls)..." : $"Dışa aktarım için duvar alanları hesaplanıyor ({targetWalls.Count} duvar)...");
            var measurements = WallAreaService.BuildFastWallAreaMeasurements(doc, targetWalls, exactProbe, Cancelled, perWallExact, (cur, tot) => ctx.ReportProgress(15 + (int)Math.Round(60.0 * cur / Math.Max(1, tot)), 100,
                isEn ? $"Measuring wall areas ({cur}/{tot})..." : $"Duvar alanları ölçülüyor ({cur}/{tot})..."));

            if (measurements.Count == 0)
                return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = T("Dışa aktarılacak duvar verisi bulunamadı.", "No wall data available to export.") });

            var exportPath = GetString(payload, "export_path", string.Empty).Trim();
            // A file dialog is shown only when choose_file is set and no path was given, so an
            // explicit path takes precedence.
            var wantsChooser = GetBool(payload, "choose_file", false);
            // Captured once and passed to the path resolver when no dialog is used.
            var exportStarted = DateTime.Now;

            if (normalizedAction == "export_html")
            {
                string resolvedHtml;
                if (wantsChooser && string.IsNullOrWhiteSpace(exportPath))
                {
                    var picked = Veltavex.Shared.Reports.ReportExport.PickExportFile(
                        "html",
                        "Wall_Areas_Report.html",
                        T("Duvar Alanı Raporunu HTML Kaydet", "Save Wall Areas as HTML"),
                        "HTML Report (*.html)|*.html",
                        "wall_area");
                    // Dismissing the dialog returns a handled, not-ok reply, and no file is
                    // written.
                    if (string.IsNullOrWhiteSpace(picked))
                        return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = false, ["message"] = T("HTML dışa aktarımı iptal edildi.", "HTML export cancelled.") });
                    resolvedHtml = picked!;
                }
                else
                {
                    resolvedHtml = WallAreaMath.ResolveStudioExportPath(exportPath, "html", "Wall_Areas_Report", exportStarted);
                }

                // Missing parent folders are created. A bare file name has an empty parent and is
                // left as is.
                var htmlParent = Path.GetDirectoryName(resolvedHtml);
                if (!string.IsNullOrEmpty(htmlParent) && !Directory.Exists(htmlParent))
                {
                    Directory.CreateDirectory(htmlParent);
                }

                ctx.ReportProgress(85, 100, T("Yazdırılabilir HTML raporu hazırlanıyor...", "Rendering printable HTML report..."));
                // The HTML report is rendered here rather than through ExportReport, and it
                // receives subtractOpenings as useGrossArea.
                var fullHtml = WallAreaReportHtml.Render(
                    measurements,
                    scopeLabel,
                    string.IsNullOrWhiteSpace(doc.Title) ? "Revit BIM Model" : doc.Title,
                    useGrossArea: subtractOpenings,
                    blockLengthMm: blockLength,
                    blockHeightMm: blockHeight,
                    wallThicknessMm: wallThickness,
                    mortarJointMm: mortarJoint,
                    plasterThicknessMm: plasterThickness,
                    formatAreaFromSqFt: null,
                    lang: lang,
                    displayUnit: displayUnit,
                    projectAreaUnitMode: projectUnitMode);

                // Encoded as UTF-8 without a byte order mark and written in one AtomicWriteBytes
                // call.
                Veltavex.Shared.Core.UserConfig.AtomicWriteBytes(resolvedHtml, new System.Text.UTF8Encoding(false).GetBytes(fullHtml));
                // The path is remembered under the 'wall_area' key, which is also passed to the
                // file dialog.
                Veltavex.Shared.Reports.ReportExport.RememberExportPath(resolvedHtml, "wall_area");
                var msgHtml = isEn ? $"HTML report saved ({measurements.Count} walls): {resolvedHtml}" : $"HTML raporu kaydedildi ({measurements.Count} duvar): {resolvedHtml}";

                return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?>
                {
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["ok"] = true,
                    ["export_path"] = resolvedHtml,
                    ["message"] = msgHtml,
                    ["status_message_tr"] = msgHtml
                });
            }

            // CSV and Excel share one path that differs only in extension, dialog filter and type
            // name.
            var exportIsExcel = normalizedAction == "export_excel";
            var exportTypeName = exportIsExcel ? "Excel" : "CSV";
            var exportDefaultExt = exportIsExcel ? "xlsx" : "csv";
            var exportFilter = exportIsExcel ? "Excel Workbook (*.xlsx)|*.xlsx" : "CSV Files (*.csv)|*.csv";

            string resolvedExport;
            if (wantsChooser && string.IsNullOrWhiteSpace(exportPath))
            {
                var picked = Veltavex.Shared.Reports.ReportExport.PickExportFile(
                    exportDefaultExt,
                    $"Wall_Areas.{exportDefaultExt}",
                    (isEn ? $"Save Wall Areas as {exportTypeName}" : $"Duvar Alanlarını {exportTypeName} Olarak Kaydet"),
                    exportFilter,
                    "wall_area");
                if (string.IsNullOrWhiteSpace(picked))
                    return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["handled"] = true, ["cmd"] = "tool_action", ["ok"] = false, ["message"] = T("Dışa aktarma iptal edildi.", "Export cancelled.") });
                resolvedExport = picked!;
            }
            else
            {
                resolvedExport = WallAreaMath.ResolveStudioExportPath(exportPath, exportDefaultExt, "Wall_Areas", exportStarted);
            }

            // Same folder handling as the HTML export: only a non-empty parent that does not exist
            // is created.
            var exportParent = Path.GetDirectoryName(resolvedExport);
            if (!string.IsNullOrEmpty(exportParent) && !Directory.Exists(exportParent))
            {
                Directory.CreateDirectory(exportParent);
            }

            // The report data is built from the measurements and masonry sizes first, then written
            // by ExportReport in the chosen format.
            var exportReport = WallAreaMath.BuildStudioExportReport(
                measurements,
                subtractOpenings,
                blockLength,
                blockHeight,
                wallThickness,
                mortarJoint,
                plasterThickness,
                null,
                displayUnit,
                projectUnitMode);

            ctx.ReportProgress(80, 100, T("Duvar metraj dosyası diske yazılıyor...", "Writing wall takeoff file to disk..."));
            var written = Veltavex.Shared.Reports.ReportExport.ExportReport(exportReport, resolvedExport, exportTypeName);
            // The path returned under 'path' is what gets reported and remembered. If it converts
            // to null, the requested path is kept.
            var realPath = Convert.ToString(written["path"], CultureInfo.InvariantCulture) ?? resolvedExport;
            Veltavex.Shared.Reports.ReportExport.RememberExportPath(realPath, "wall_area");

            var msg = isEn ? $"Exported ({measurements.Count} walls, {exportTypeName}): {realPath}" : $"Dışa aktarıldı ({measurements.Count} duvar, {exportTypeName}): {realPath}";

            return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?>
            {
                ["handled"] = true,
                ["cmd"] = "tool_action",
                ["ok"] = true,
                ["export_path"] = realPath,
                ["message"] = msg,
                ["status_message_tr"] = msg
            });
        }

        // WRITE PARAMETER / WRITE COMMENTS
        if (normalizedAction == "write_parameter" || (IsRecalcAction(normalizedAction) && writeComments))
        {
            // This branch serves write_parameter, and also recalculate or exact_probe when
            // write_comments or write_param is set. For those recalculations the row selection is
            // ignored and every wall in scope is written.
            if (normalizedAction == "write_parameter" && selectionProvided && selectionEmptyExplicit)
            {
                return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = T("Parametre yazmak için tabloda en az bir duvar işaretleyin.", "Check at least one wall row to write parameters.") });
            }
            // Checked before measuring so a missing target costs no measurement.
            if (string.IsNullOrWhiteSpace(targetKey) && string.IsNullOrWhiteSpace(targetParam))
            {
                return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = T("Hedef parametre seçilmedi.", "No target parameter selected.") });
            }
            var targetWalls = normalizedAction == "write_parameter" && selectionProvided
                ? walls.Where(w => checkedWallIds.Contains(Veltavex.Shared.Revit.Ids.SignedOr(w.Id, -1L))).ToList()
                : walls;

            ctx.ReportProgress(10, 100, T("Parametre yazımı için duvar alanları hesaplanıyor...", "Calculating wall areas for parameter write..."));
            // Non-net metrics force per-wall exact measuring, as in the dry run. Progress spans 10
            // to 35 percent.
            var measurements = WallAreaService.BuildFastWallAreaMeasurements(doc, targetWalls, exactProbe, Cancelled, perWallExact || metric != "net", (cur, tot) => ctx.ReportProgress(10 + (int)Math.Round(25.0 * cur / Math.Max(1, tot)), 100,
                isEn ? $"Calculating wall areas ({cur}/{tot})..." : $"Duvar alanları hesaplanıyor ({cur}/{tot})..."));

            if (measurements.Count == 0)
                return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = T("Parametre yazılacak duvar bulunamadı.", "No walls found to write parameters.") });

            // Resolved against the walls being written, so a parameter missing from any of them
            // can leave no match.
            var matches = ResolveUnambiguousMatches(WallAreaService.AreaParameterChoices(targetWalls), targetKey, targetParam);
            if (matches.Count != 1)
            {
                throw new InvalidOperationException(T("Tek ve geçerli bir ortak hedef parametre seçin; model değiştirilmedi.", "Select a single valid common target parameter; model was not modified."));
            }
            // Writing needs the exact probe. This check runs after measuring and target
            // resolution, and throwing here leaves the model untouched because WriteAreas has not
            // run yet.
            if (!exactProbe)
            {
                throw new InvalidOperationException(T("Parametre yazımı için hassas boşluk ölçümünü (Rollback Probe) etkinleştirin.", "Enable Exact Void Probing (Rollback Probe) before writing area parameters."));
            }

            var targetInfo = matches[0];
            // Returns a pair: Item1 counts walls written and Item2 counts walls unchanged or
            // skipped. Progress spans 35 to 80 percent.
            var writeResult = WallAreaService.WriteAreas(doc, measurements, targetInfo, metric,
                (d, val) => WallAreaService.FormatArea(d, val), Cancelled, (current, total) => ctx.ReportProgress(35 + (int)Math.Round(45.0 * current / Math.Max(1, total)), 100, T("Duvar alanları yazılıyor", "Writing wall areas")));
            var doneCount = writeResult.Item1;
            var skipCount = writeResult.Item2;
            // A write discards the previous preview, and the refreshed page below is rendered with
            // no plan.
            _lastDryRunPlan = null!;

            ctx.ReportProgress(85, 100, T("Güncel duvar metraj raporu yenileniyor...", "Refreshing updated wall takeoff report..."));
            // The refreshed report covers every wall in scope, not only the written rows, and it
            // is measured without progress reports.
            var refreshedAllChoices = WallAreaService.AreaParameterChoices(walls);
            var refreshedMeasurements = WallAreaService.BuildFastWallAreaMeasurements(doc, walls, exactProbe, Cancelled, perWallExact, null);
            var html = WallAreaService.RenderWallAreaHtmlReport(doc, refreshedMeasurements, scopeLabel, Math.Max(0, walls.Count - refreshedMeasurements.Count), refreshedAllChoices, targetInfo.ConfigKey, targetInfo.Label, subtractOpenings,
                blockLength, blockHeight, wallThickness, mortarJoint, plasterThickness, lang, _uiState, null!, displayUnit);

            return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?>
            {
                ["ok"] = doneCount > 0 || skipCount == 0,
                ["message"] = isEn ? $"Wrote ({metric}) area to '{targetInfo.Name}' on {doneCount} wall(s) (Unchanged/Skipped: {skipCount})." : $"{doneCount} duvarın '{targetInfo.Name}' parametresine ({metric}) alanı yazıldı (Değişmeyen/Atlanan: {skipCount}).",
                ["reload_html"] = html
            });
        }

        // RECALCULATE / EXACT PROBE
        if (IsRecalcAction(normalizedAction))
        {
            // The progress text mentions openings only when the exact probe is on.
            ctx.ReportProgress(15, 100, exactProbe ? T("Boşluk kesintili duvar alanları hesaplanıyor...", "Calculating opening-deducted wall areas...") : T("Duvar alanları hesaplanıyor...", "Calculating wall areas..."));
            var measurements = WallAreaService.BuildFastWallAreaMeasurements(doc, walls, exactProbe, Cancelled, perWallExact, (cur, tot) => ctx.ReportProgress(15 + (int)Math.Round(60.0 * cur / Math.Max(1, tot)), 100,
                isEn ? $"Measuring wall areas ({cur}/{tot})..." : $"Duvar alanları ölçülüyor ({cur}/{tot})..."));
            // Walls that produced no measurement are counted as skipped, never below zero.
            var skipped = Math.Max(0, walls.Count - measurements.Count);

            ctx.ReportProgress(75, 100, T("Parametre seçenekleri ve rapor hazırlanıyor...", "Preparing parameter choices and report..."));
            var allChoices = WallAreaService.AreaParameterChoices(walls);
            // Keeps the user's target when it resolves uniquely; otherwise it falls back to the
            // preferred choice, which may be null when no choices exist.
            var targetInfo = ResolveChoiceOrPreferred(allChoices, targetKey, targetParam);
            var html = WallAreaService.RenderWallAreaHtmlReport(doc, measurements, scopeLabel, skipped, allChoices, targetInfo?.ConfigKey ?? string.Empty, targetInfo?.Label ?? string.Empty, subtractOpenings,
                blockLength, blockHeight, wallThickness, mortarJoint, plasterThickness, lang, _uiState, _lastDryRunPlan, displayUnit);

            // Totals are summed as measured and formatted only once, in the resolved unit. A
            // missing cut value counts as zero.
            var totalNet = measurements.Sum(m => m.Net);
            var totalCut = measurements.Sum(m => m.Cut ?? 0.0);
            var formattedNet = WallAreaMath.FormatAreaInDisplayUnit(totalNet, effectiveUnit);
            var formattedCut = WallAreaMath.FormatAreaInDisplayUnit(totalCut, effectiveUnit);
            // Formatted with the invariant culture so the composite layout does not depend on the
            // host's regional settings.
            var okMsg = string.Format(CultureInfo.InvariantCulture, isEn ? "Wall takeoff updated: {0} walls | Net: {1} | Cut: {2}" : "Duvar metrajı güncellendi: {0} duvar | Net: {1} | Boşluk: {2}", measurements.Count, formattedNet, formattedCut);

            return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["message"] = okMsg,
                ["reload_html"] = html
            });
        }

        // Any other name ends here, including unrecognized ones that NormalizeActionName passed
        // through lowercased, and the message shows the raw action text.
        return Veltavex.Shared.Core.Json.Dumps(new Dictionary<string, object?> { ["ok"] = false, ["message"] = isEn ? $"Unknown wall area action: {subAction}" : $"Bilinmeyen duvar alanı işlemi: {subAction}" });
    }

    /// <summary>
    /// The cancel check of the window hosting this handler. Where WPF cannot load there is no WPF
    /// application (as when Application.Current is null), and only the context cancels.
    /// </summary>
    private Func<bool> HostCancellation(ToolLaunchContext ctx)
    {
        // WindowCancellation is a separate method so this catch can handle the
        // FileNotFoundException raised when its WPF types cannot be resolved.
        try { return WindowCancellation(ctx); }
        catch (FileNotFoundException) { return () => ctx.IsCancelled; }
    }

    private Func<bool> WindowCancellation(ToolLaunchContext ctx)
    {
        // The studio window is found once, as the one whose Handler is this instance. With no
        // application or no matching window, only the context's flag can cancel.
        var studio = Application.Current?.Windows.OfType<StudioWebViewWindow>().FirstOrDefault(window => ReferenceEquals(window.Handler, this));
        return () =>
        {
            // Best effort: ensure WPF messages are processed before we read window state
            Application.Current?.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
            // Either source is enough to cancel: the context's flag or the window's cancel state.
            return ctx.IsCancelled || (studio?.IsOperationCancelled ?? false);
        };
    }

    /// <summary>
    /// Merges page state into _uiState. Every non-blank key of a nested 'ui_state' dictionary is
    /// copied first, and then the listed top-level keys are copied, which overwrite nested values
    /// because they are written last. Null top-level values are skipped, while nested null values
    /// are stored.
    /// </summary>
    private void UpdateUiState(IDictionary<string, object?>? payload)
    {
        if (payload == null) return;

        if (payload.TryGetValue("ui_state", out var rawUiState))
        {
            if (rawUiState is IDictionary<string, object?> uiState)
            {
                foreach (var kv in uiState)
                {
                    if (!string.IsNullOrWhiteSpace(kv.Key))
                    {
                        _uiState[kv.Key] = kv.Value;
                    }
                }
            }
        }

        var topKeys = new[] { "active_tab", "search", "only_openings", "opening_filter", "sort_mode", "display_unit", "void_filter", "level_filter", "page", "scroll_y" };
        foreach (var k in topKeys)
        {
            if (payload.TryGetValue(k, out var v) && v != null)
            {
                _uiState[k] = v;
            }
        }
    }

    /// <summary>
    /// Keys are tried in order and the first positive id wins. Values that SafeValue cannot read
    /// yield 0 and are passed over, and -1 means no key held a usable id.
    /// </summary>
    private static long ResolveSingleElementId(IDictionary<string, object?>? payload)
    {
        if (payload == null) return -1;
        foreach (var key in new[] { "wall_id", "element_id", "id", "ids" })
        {
            if (payload.TryGetValue(key, out var raw) && raw != null)
            {
                var id = Veltavex.Shared.Revit.Ids.SafeValue(raw, 0L);
                if (id > 0) return id;
            }
        }
        return -1;
    }

    private static bool IsRecalcAction(string normalizedAction)
    {
        return normalizedAction == "recalculate" || normalizedAction == "exact_probe";
    }

    /// <summary>
    /// Trims and lowercases before matching aliases. ' Recalc ' becomes 'recalculate',
    /// 'write_comments' becomes 'write_parameter', and an unknown 'Foo' comes back as 'foo'.
    /// </summary>
    private static string NormalizeActionName(string? subAction)
    {
        var raw = (subAction ?? string.Empty).Trim().ToLowerInvariant();
        return raw switch
        {
            "recalc" or "recalculate" or "calculate" or "refresh" or "apply" or "run" => "recalculate",
            "exact_probe" => "exact_probe",
            "refresh_parameters" or "refresh_params" => "refresh_parameters",
            "focus_walls" or "select_walls" or "select_all" or "select_filtered" => "select_walls",
            "dryrun" or "dry_run" or "dryrun_write" or "preview_write" => "dryrun_write",
            "open_view" or "open_wall_view" => "open_view",
            "select_inserts" => "select_inserts",
            "export_csv" => "export_csv",
            "export_xlsx" or "export_excel" => "export_excel",
            "export_html" or "export_report" => "export_html",
            "write" or "write_comments" or "write_parameter" => "write_parameter",
            _ => raw
        };
    }

    /// <summary>
    /// '2' and '1' are numeric aliases for cut and without_inserts, and 'gross' also maps to
    /// without_inserts. Null, blank and unrecognized values become 'net', while 'double_face'
    /// throws instead of mapping.
    /// </summary>
    private static string NormalizeMetric(string? rawMetric, bool isEn = false)
    {
        switch ((rawMetric ?? "net").Trim().ToLowerInvariant())
        {
            case "cut":
            case "2":
                return "cut";
            case "without_inserts":
            case "gross":
            case "1":
                return "without_inserts";
            case "double_face":
                throw new InvalidOperationException(isEn ? "Double-sided paint/plaster is shown in the BOQ summary; choose Net, Cut, or Gross metric to write to a wall parameter." : "Çift yüz boya/sıva değeri BOQ özetinde gösterilir; duvar parametresine yazmak için Net, Minha veya Brüt metriğini seçin.");
            default:
                return "net";
        }
    }

    /// <summary>
    /// A level_id that points to a Level wins. Otherwise the level is found by name with Turkish
    /// folding on both sides, and the first level in collector order that matches is returned. Null
    /// means no level was found, and levelName then stays empty.
    /// </summary>
    private static Autodesk.Revit.DB.ElementId? ResolveTargetLevelId(Autodesk.Revit.DB.Document doc, IDictionary<string, object?> payload, out string levelName)
    {
        levelName = string.Empty;
        if (payload.TryGetValue("level_id", out var rawId) && Veltavex.Shared.Revit.Ids.SafeValue(rawId, 0L) > 0)
        {
            var lid = Veltavex.Shared.Revit.Ids.Create(rawId);
            if (doc.GetElement(lid) is Autodesk.Revit.DB.Level lvl)
            {
                levelName = lvl.Name ?? string.Empty;
                return lid;
            }
        }

        var levelKey = ReadFirstString(payload, new[] { "level_name", "level_filter" }, string.Empty).Trim();
        // A blank key and the literal 'Tüm Katlar' label both mean that no level was chosen.
        if (string.IsNullOrWhiteSpace(levelKey) || string.Equals(levelKey, "Tüm Katlar", StringComparison.OrdinalIgnoreCase)) return null;

        // The key is folded once outside the loop; each level name is folded as it is compared.
        var foldedKey = Veltavex.Shared.Core.TurkishText.TrFold(levelKey);
        using var col = new Autodesk.Revit.DB.FilteredElementCollector(doc);
        foreach (var lvl in col.OfClass(typeof(Autodesk.Revit.DB.Level))
            .WhereElementIsNotElementType().Cast<Autodesk.Revit.DB.Level>())
        {
            if (Veltavex.Shared.Core.TurkishText.TrFold(lvl.Name ?? string.Empty) == foldedKey)
            {
                levelName = lvl.Name ?? string.Empty;
                return lvl.Id;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first choice whose folded name contains 'comment' or 'yorum' as an ordinal
    /// substring, else the first choice in list order. Null is returned only for an empty list.
    /// </summary>
    private static AreaParameterChoiceInfo? PickPreferredChoice(System.Collections.Generic.IReadOnlyList<AreaParameterChoiceInfo> choices)
    {
        if (choices.Count == 0)
        {
            return null;
        }

        foreach (var c in choices)
        {
            var folded = Veltavex.Shared.Core.TurkishText.TrFold(c.Name);
            if (folded.IndexOf("comment", StringComparison.Ordinal) >= 0 ||
                folded.IndexOf("yorum", StringComparison.Ordinal) >= 0)
            {
                return c;
            }
        }

        return choices[0];
    }

    /// <summary>
    /// Returns every match so callers can require exactly one. A non-blank key is compared exactly
    /// and no name matching is tried. Otherwise the label or name is compared case-insensitively,
    /// and if that finds nothing, the text before '[' is compared folded, so 'Comments [Text]' is
    /// compared as 'Comments'.
    /// </summary>
    private static System.Collections.Generic.List<AreaParameterChoiceInfo> ResolveUnambiguousMatches(
        System.Collections.Generic.IReadOnlyList<AreaParameterChoiceInfo> choices, string? targetKey, string? targetParamName)
    {
        if (!string.IsNullOrWhiteSpace(targetKey))
        {
            return choices.Where(c => string.Equals(c.ConfigKey, targetKey, StringComparison.Ordinal)).ToList();
        }
        if (string.IsNullOrWhiteSpace(targetParamName))
        {
            return new System.Collections.Generic.List<AreaParameterChoiceInfo>();
        }

        var labelMatch = choices
            .Where(c => string.Equals(c.Label, targetParamName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.Name, targetParamName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (labelMatch.Count > 0)
        {
            return labelMatch;
        }

        var trimmed = targetParamName.Trim();
        var bracket = trimmed.IndexOf('[');
        // A bracket at index 0 keeps the whole name, so the base name is never empty for a
        // non-blank input.
        var baseName = bracket > 0 ? trimmed.Substring(0, bracket).Trim() : trimmed;
        var foldedBase = Veltavex.Shared.Core.TurkishText.TrFold(baseName);
        return choices.Where(c => Veltavex.Shared.Core.TurkishText.TrFold(c.Name) == foldedBase).ToList();
    }

    /// <summary>
    /// Falls back to the preferred choice when the target matches nothing or more than one choice.
    /// </summary>
    private static AreaParameterChoiceInfo? ResolveChoiceOrPreferred(System.Collections.Generic.IReadOnlyList<AreaParameterChoiceInfo> choices, string? targetKey, string? targetParamName)
    {
        var matches = ResolveUnambiguousMatches(choices, targetKey, targetParamName);
        return matches.Count == 1 ? matches[0] : PickPreferredChoice(choices);
    }

    private static string SafeScriptJson(object? value)
    {
        return Veltavex.Shared.Core.Json.Dumps(value)
            .Replace("<", "\\u003c")
            .Replace(">", "\\u003e")
            .Replace("&", "\\u0026")
            .Replace("\u2028", "\\u2028")
            .Replace("\u2029", "\\u2029");
    }

    /// <summary>
    /// Blank values are skipped so a later key or the fallback applies. A null dictionary also
    /// returns the fallback, and the returned text is not trimmed.
    /// </summary>
    private static string ReadFirstString(IDictionary<string, object?> dict, string[] keys, string fallback)
    {
        if (dict == null) return fallback;
        foreach (var key in keys)
        {
            if (dict.TryGetValue(key, out var raw) && raw != null)
            {
                var text = Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Unlike ReadFirstString, a blank value is returned as is; only a missing key or null value
    /// gives the fallback.
    /// </summary>
    private static string GetString(IDictionary<string, object?>? dict, string key, string fallback)
    {
        if (dict == null || !dict.TryGetValue(key, out var value) || value == null) return fallback;
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? fallback;
    }

    /// <summary>
    /// Accepts true/false, 1/0, yes/no and on/off in any case after trimming. Any other text, such
    /// as 'maybe', keeps the fallback.
    /// </summary>
    private static bool GetBool(IDictionary<string, object?>? dict, string key, bool fallback)
    {
        if (dict == null || !dict.TryGetValue(key, out var value) || value == null) return fallback;
        if (value is bool b) return b;
        var s = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim().ToLowerInvariant() ?? string.Empty;
        if (s == "true" || s == "1" || s == "yes" || s == "on") return true;
        if (s == "false" || s == "0" || s == "no" || s == "off") return false;
        return fallback;
    }

    /// <summary>
    /// NaN and infinity fall back. Integers and decimal convert directly, and other values are
    /// parsed with the invariant culture, so '12.5' gives 12.5 while '12,5' fails and gives the
    /// fallback.
    /// </summary>
    private static double GetDouble(IDictionary<string, object?>? dict, string key, double fallback)
    {
        if (dict == null || !dict.TryGetValue(key, out var value) || value == null) return fallback;
        if (value is double d) return double.IsNaN(d) || double.IsInfinity(d) ? fallback : d;
        if (value is float f) return float.IsNaN(f) || float.IsInfinity(f) ? fallback : f;
        if (value is int || value is long || value is short || value is byte || value is decimal) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Remembered page state shared by every render and action on this handler instance. Keys are
    /// compared ordinally, so case matters.
    /// </summary>
    private Dictionary<string, object?> _uiState = new Dictionary<string, object?>(StringComparer.Ordinal);
}
