/*
 * Drives the Line Length Studio tool. It turns actions sent from an HTML studio window into Revit
 * line collection, length calculation and JSON replies. RenderInitialHtml builds the first report
 * over the whole project with default options. ExecuteStudioAction parses an option payload,
 * collects lines for the chosen scope, narrows them by length, table rows, styles and levels,
 * calculates lengths, and then re-renders the report, selects the lines in Revit or exports them.
 * UI state is kept on the instance between calls and fed back into each rendered report.
 * Cancellation is checked through the launch context and, where WPF loads, also through the
 * hosting studio window.
 */
using System;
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
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.LineLength
{
    /// <summary>
    /// Handler for one studio window. It is stateful: the instance holds the UI state, and
    /// WindowCancellation finds its window by matching this instance as the window's Handler, so
    /// the same instance must serve all calls for that window.
    /// </summary>
    public sealed class LineLengthStudio : IStudioToolHandler
    {
        /// <summary>
        /// Holds the last-known values of the keys in UiStateKeys, updated by UpdateUiState on
        /// every action and passed to each report render so the page can restore its tab, search,
        /// filters, paging and scroll. Keys are compared ordinally, so case must match exactly.
        /// </summary>
        private readonly Dictionary<string, object?> _uiState = new Dictionary<string, object?>(StringComparer.Ordinal);
        /// <summary>
        /// Only these keys are copied from a payload into _uiState. Any other key in the payload is
        /// ignored for state purposes.
        /// </summary>
        private static readonly string[] UiStateKeys = new[] { "active_tab", "search_query", "style_filter_quick", "level_filter", "topo_filter", "page", "scroll_y" };

        public string ToolId => "solve.line_length";

        /// <summary>
        /// Renders the command deck HTML with the available views, levels and line styles, showing
        /// the given options.
        /// </summary>
        public static string GetCommandDeckHtml(Document? doc = null, string? lang = null, string scope = "project", string? viewId = null, bool includeDetail = true, bool includeModel = true,
            ICollection<string>? selectedStyles = null, ICollection<string>? selectedLevels = null, string groupMode = "style_level_chain", double toleranceMm = 5.0, double minLengthMm = 0.0,
            bool includeTJunctions = true, string unitMode = "project")
        {
            // An explicit lang wins, and a null or blank one falls back to
            // ThemeShell.GetUiLanguage("tr"). The selected options are passed through unchanged to
            // the renderer, so the deck shows exactly what the caller supplies.
            string t = string.IsNullOrWhiteSpace(lang) ? ThemeShell.GetUiLanguage("tr") : lang!;
            // View and level choices become id/label pairs. Ids are formatted with the invariant
            // culture so the HTML values parse back as plain integers, and they are compared as
            // strings later against view_id and level_ids.
            var views = LineLengthService.AvailableViews(doc).Select(item => new KeyValuePair<string, string>(item.IdValue.ToString(CultureInfo.InvariantCulture), item.Label)).ToList();
            var levels = LineLengthService.AvailableLevels(doc).Select(item => new KeyValuePair<string, string>(item.IdValue.ToString(CultureInfo.InvariantCulture), item.Label)).ToList();
            var styles = LineLengthService.AvailableLineStyles(doc);
            return LineLengthMath.RenderCommandDeckHtml(views, levels, styles, t, scope, viewId, includeDetail, includeModel, selectedStyles, selectedLevels, groupMode, toleranceMm, minLengthMm, includeTJunctions, unitMode);
        }

        public string RenderInitialHtml(ToolLaunchContext ctx)
        {
            // The language is read from ThemeShell here, not from the context. The same value
            // picks every label and progress message in this method.
            bool isEn = string.Equals(ThemeShell.GetUiLanguage("tr"), "en", StringComparison.OrdinalIgnoreCase);
            var doc = ctx?.Doc;

            string uiLang = ThemeShell.GetUiLanguage("tr");

            if (doc == null)
            {
                // With no document, an empty report is rendered with the same default options
                // ExecuteStudioAction falls back to: style_level_chain grouping, 5 mm tolerance,
                // detail and model lines, project scope and units, T-junctions on. The current
                // _uiState is still applied.
                return LineLengthService.RenderLineLengthHtmlReport(null, new Dictionary<string, LineStyleBucket>(), 0.0, isEn ? "Entire Project" : "Tüm Proje", 0, "style_level_chain", 5.0, true, true, "project", "project", true, uiLang, _uiState);
            }

            // The lambda reads ctx each time it runs, so a cancel raised on the context during
            // collection or calculation is seen on the next check.
            Func<bool> isCancelled = () => ctx?.IsCancelled ?? false;
            ctx?.ReportProgress(15, 100, isEn ? "Collecting project lines..." : "Proje çizgileri toplanıyor...");
            // Project-wide collection maps its progress onto 15–50 of 100, then calculation maps
            // onto 55–90. For example, 10 of 20 lines collected gives 15 + round(35 × 0.5) = 15 +
            // 18 = 33. Math.Max(1, tot) keeps a zero total from dividing by zero.
            var lines = LineLengthService.CollectLines(doc, "project", null, true, true, isCancelled,
                ctx == null ? null : (int cur, int tot) => ctx.ReportProgress(15 + (int)Math.Round(35.0 * cur / Math.Max(1, tot)), 100, isEn ? "Collecting project lines..." : "Proje çizgileri toplanıyor..."));

            ctx?.ReportProgress(55, 100, isEn ? "Calculating line lengths..." : "Çizgi uzunlukları hesaplanıyor...");
            // Null style and level filters are passed, so the initial report is built over
            // whatever CalculateLengths returns for unfiltered input.
            var result = LineLengthService.CalculateLengths(doc, lines, null, null, true, isCancelled,
                ctx == null ? null : (int cur, int tot) => ctx.ReportProgress(55 + (int)Math.Round(35.0 * cur / Math.Max(1, tot)), 100, isEn ? "Calculating line lengths..." : "Çizgi uzunlukları hesaplanıyor..."));

            ctx?.ReportProgress(95, 100, isEn ? "Building Line Length Studio report..." : "Line Length Studio raporu oluşturuluyor...");
            return LineLengthService.RenderLineLengthHtmlReport(doc, result.Results, result.TotalLength, isEn ? "Entire Project" : "Tüm Proje", result.SkippedCount, "style_level_chain", 5.0, true, true, "project", "project", true, uiLang, _uiState);
        }

        public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object?> payload)
        {
            string uiLang = ThemeShell.GetUiLanguage("tr");
            bool isEn = string.Equals(uiLang, "en", StringComparison.OrdinalIgnoreCase);
            // Local helper that picks the Turkish or English text. Every user-facing message below
            // goes through it, and the same text is placed in both "message" and
            // "status_message_tr".
            string L(string tr, string en) => isEn ? en : tr;

            try
            {
                Document? doc = ctx?.Doc;
                UIDocument? uiDoc = ctx?.UiDoc;

                // Without a document, the reply is a handled failure, and no state is updated and
                // no lines are touched.
                if (doc == null)
                {
                    string msg = L("Aktif Revit dokümanı bulunamadı.", "No active Revit document found.");
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = false,
                        ["handled"] = true,
                        ["message"] = msg,
                        ["status_message_tr"] = msg,
                    }, null, 128);
                }

                // Document validation runs before the payload is read. Any exception it raises is
                // not caught here, because only OperationCanceledException is handled at the
                // bottom of this method.
                ctx!.ValidateActiveDocument();

                // Save UI state
                if (payload == null) payload = new Dictionary<string, object?>(StringComparer.Ordinal);
                // UI state is saved before the action is dispatched, so even a failing or unknown
                // action still records the page's latest tab, filters and scroll position.
                UpdateUiState(payload);

                // Chosen once per action. All collection, calculation and selection loops below
                // share this check.
                Func<bool> isCancelled = HostCancellation(ctx!);

                // Action names are trimmed and lower-cased, so " Export_CSV " and "export_csv"
                // dispatch the same way. A null subAction becomes an empty name, which ends up in
                // the unknown-action branch.
                string actionName = (subAction ?? string.Empty).Trim().ToLowerInvariant();

                // Handle open_view action
                if (actionName == "open_view")
                {
                    // A non-null view_id wins. Otherwise element_id is used, and Ids.SafeValue
                    // turns anything unreadable into 0, which the check below rejects.
                    object? rawViewId = payload.TryGetValue("view_id", out object? vId) && vId != null ? vId : payload.TryGetValue("element_id", out object? eId) ? eId : null;
                    long viewIdLong = Ids.SafeValue(rawViewId, 0L);
                    if (viewIdLong <= 0 || uiDoc == null)
                    {
                        string msg = L("Açılacak geçerli bir görünüş seçilmedi.", "No valid view selected to open.");
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["handled"] = true,
                            ["message"] = msg,
                            ["status_message_tr"] = msg,
                        }, null, 128);
                    }

                    Element? el = doc.GetElement(Ids.Create(viewIdLong));
                    // Non-view elements and view templates are refused, since a template cannot
                    // become the active view.
                    if (el is not View view || view.IsTemplate)
                    {
                        string msg = L("Seçili kimlik açılabilir bir görünüşe karşılık gelmiyor.", "Selected ID is not an openable view.");
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["handled"] = true,
                            ["message"] = msg,
                            ["status_message_tr"] = msg,
                        }, null, 128);
                    }

                    // Opening a view returns straight away, without collecting or calculating any
                    // lines, so none of the option parsing below applies to this action.
                    uiDoc.ActiveView = view;
                    string openedTr = "'" + TurkishText.ToUnicode(view.Name, useUnicodeEscapes: true) + "' görünüşü açıldı.";
                    string openedEn = "Opened view '" + TurkishText.ToUnicode(view.Name, useUnicodeEscapes: true) + "'.";
                    string opened = L(openedTr, openedEn);

                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["handled"] = true,
                        ["message"] = opened,
                        ["status_message_tr"] = opened,
                    }, null, 128);
                }

                // Parse options
                string rawScope = GetString(payload, "scope_mode", GetString(payload, "scope", "project")).Trim().ToLowerInvariant();
                // "selected_view" is an alias for "view". Any scope outside the four listed throws
                // an ArgumentException, which is not caught in this method and so reaches the
                // caller.
                string scope = rawScope == "selected_view" ? "view" : rawScope;
                if (!new[] { "project", "active_view", "view", "selected" }.Contains(scope))
                    throw new ArgumentException(L("Geçersiz çizgi kapsamı.", "Invalid line scope."));

                bool includeDetail = GetBool(payload, "include_detail", true);
                bool includeModel = GetBool(payload, "include_model", true);
                string? styleFilter = GetString(payload, "style_filter", string.Empty).Trim();
                string rawGroupMode = GetString(payload, "group_mode", "style_level_chain").Trim().ToLowerInvariant();
                // Two aliases are mapped ("chain" to "style_chain", "style_only" to "style").
                // Unlike scope, an unrecognised group mode is quietly replaced by the default
                // instead of throwing.
                string groupMode = rawGroupMode == "chain" ? "style_chain" : rawGroupMode == "style_only" ? "style" : rawGroupMode;
                if (!new[] { "style_level_chain", "style_level", "style_chain", "style" }.Contains(groupMode)) groupMode = "style_level_chain";

                double toleranceMm = GetDouble(payload, "tolerance_mm", 5.0);
                // Clamped to 0.1–500 mm: 1000 becomes 500, and 0 or a negative value becomes 0.1.
                toleranceMm = Math.Max(0.1, Math.Min(500.0, toleranceMm));

                // Negative minimum lengths are raised to 0, which turns the min-length filter off.
                double? minLengthMm = Math.Max(0.0, GetDouble(payload, "min_length_mm", 0.0));
                bool includeTJunctions = GetBool(payload, "include_t_junctions", true);

                string rawUnitMode = GetString(payload, "unit_mode", GetString(payload, "unit", "project")).Trim().ToLowerInvariant();
                // Unit mode is read from "unit_mode", then "unit". Any value outside project, m,
                // cm, mm and ft falls back to "project".
                string unitMode = rawUnitMode is "project" or "m" or "cm" or "mm" or "ft" ? rawUnitMode : "project";

                // At least one category must be on. Otherwise nothing could be collected, so the
                // request is refused before any scanning.
                if (!includeDetail && !includeModel)
                {
                    string sel = L("En az bir çizgi kategorisi (Detail veya Model) seçilmelidir.", "Select at least one line category (Detail or Model).");
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = false,
                        ["handled"] = true,
                        ["message"] = sel,
                        ["status_message_tr"] = sel,
                    }, null, 128);
                }

                // Row selection cross-filter
                if (!TryExtractExplicitRowIds(payload, out var explicitRowFilter))
                {
                    string sel = L("Tabloda hiçbir satır seçili değil. En az bir satır işaretleyin.", "No rows are selected in the table. Check at least one row.");
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = false,
                        ["handled"] = true,
                        ["message"] = sel,
                        ["status_message_tr"] = sel,
                    }, null, 128);
                }

                // Collect lines
                List<Element> lines;
                string scopeLabel;
                // Selection scope takes Revit's current selection, keeps only line elements of the
                // enabled categories, and checks for cancellation before each element.
                if (scope == "selected")
                {
                    lines = new List<Element>();
                    if (uiDoc != null)
                    {
                        // Cancellation is rethrown to reach the outer handler. Any other exception
                        // during enumeration leaves whatever lines were gathered so far, and the
                        // empty check below then reports the result.
                        try
                        {
                            ICollection<ElementId> selIds = uiDoc.Selection.GetElementIds();
                            foreach (ElementId id in selIds)
                            {
                                if (isCancelled()) throw new OperationCanceledException(L("Çizgi taraması iptal edildi.", "Line scan cancelled."));
                                Element el = doc.GetElement(id);
                                if (el != null && LineLengthService.IsLineSupported(el, includeDetail, includeModel))
                                {
                                    lines.Add(el);
                                }
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch
                        {
                            // API enumeration failed.
                        }
                    }

                    if (lines.Count == 0)
                    {
                        string msg = L("Revit'te seçili Model veya Detail çizgisi bulunamadı. Lütfen en az bir çizgi seçin veya kapsamı değiştirin.", "No Model or Detail lines selected in Revit. Select at least one line or change scope.");
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["handled"] = true,
                            ["message"] = msg,
                            ["status_message_tr"] = msg,
                        }, null, 128);
                    }
                    // The label carries the count of accepted lines, e.g. "Selected Lines (3)" for
                    // three lines, counted before the min-length and row filters.
                    scopeLabel = L($"Seçili Çizgiler ({lines.Count})", $"Selected Lines ({lines.Count})");
                }
                else
                {
                    string targetScope = scope;
                    object? targetViewId = null;

                    // Extract view_id if any
                    if (payload.TryGetValue("view_id", out object? vId) && vId != null)
                    {
                        string vStr = Convert.ToString(vId, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                        // An empty view_id or the "__NONE__" sentinel counts as no view, so the
                        // lookup by name below can take over.
                        if (!string.Equals(vStr, "__NONE__", StringComparison.Ordinal) && vStr.Length > 0)
                        {
                            targetViewId = vId;
                        }
                    }

                    // Only "view" scope falls back to a name lookup. The given name is matched
                    // without case against each available view's Name or Label, and the "All
                    // Views" entries (either language) count as no choice.
                    if (targetViewId == null && targetScope == "view")
                    {
                        string targetViewName = GetString(payload, "target_view", string.Empty).Trim();
                        if (!string.IsNullOrEmpty(targetViewName) &&
                            !string.Equals(targetViewName, "Tüm Görünümler", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(targetViewName, "All Views", StringComparison.OrdinalIgnoreCase))
                        {
                            ScopeChoice? viewChoice = LineLengthService.AvailableViews(doc).FirstOrDefault(v => string.Equals(v.Name, targetViewName, StringComparison.OrdinalIgnoreCase) || string.Equals(v.Label, targetViewName, StringComparison.OrdinalIgnoreCase));
                            if (viewChoice != null)
                            {
                                targetViewId = viewChoice.IdValue;
                            }
                        }
                        if (targetViewId == null)
                        {
                            // When no view can be resolved, "view" scope quietly becomes the
                            // active view, and the label below reflects that.
                            targetScope = "active_view";
                        }
                    }

                    scopeLabel = targetScope == "active_view" ? L("Aktif Görünüm", "Active View") : targetScope == "view" ? L("Seçilen Görünüm", "Selected View") : L("Tüm Proje", "Entire Project");
                    // Collection progress maps onto 0–45 of 100. Calculation later continues from
                    // 45 to 90.
                    lines = LineLengthService.CollectLines(doc, targetScope, targetViewId, includeDetail, includeModel, isCancelled, (cur, tot) => ctx!.ReportProgress((int)Math.Round(45.0 * cur / Math.Max(1, tot)), 100, L("Çizgiler toplanıyor...", "Collecting lines...")));
                }

                // Min-length filter
                if (minLengthMm > 0.0)
                {
                    // Revit measures length in feet, so millimetres are divided by 304.8. For
                    // example, 100 mm becomes about 0.328 ft. Any element that is not a
                    // CurveElement with a geometry curve is dropped while this filter is active.
                    double minLengthFt = minLengthMm.Value / 304.8;
                    lines = lines.Where(el => el is CurveElement curve && curve.GeometryCurve != null && curve.GeometryCurve.Length >= minLengthFt).ToList();
                }

                // Apply row selections to selection and export actions
                if (explicitRowFilter != null)
                {
                    // Row ids narrow only selection and export actions. Recalculation ignores them
                    // so the re-rendered table still lists every row.
                    if (actionName == "select_style" || actionName == "select_lines" || actionName == "focus_style" || actionName == "export_csv" || actionName == "export_excel" || actionName == "export_xlsx" || actionName == "export_html_report" || actionName == "export_html")
                    {
                        lines = lines.Where(el => explicitRowFilter.Contains(Ids.SafeValue(el?.Id, 0L))).ToList();
                    }
                }

                List<string>? lineStyles = null;
                // all_styles defaults to true. Style narrowing applies when it is off or when
                // explicit style ids arrive. Ids are read from "style_ids", falling back to
                // "line_styles".
                bool allStyles = GetBool(payload, "all_styles", true);
                List<string> styleIds = ReadCleanTokens(payload, "style_ids", "line_styles");

                if (!allStyles || styleIds.Count > 0)
                {
                    // Turning style filtering on with no ids and no text filter has nothing to
                    // match, so it is rejected as an ArgumentException.
                    if (!allStyles && styleIds.Count == 0 && string.IsNullOrWhiteSpace(styleFilter))
                        throw new ArgumentException(L("Stil filtresi etkinleştirildiğinde en az bir çizgi stili seçin.", "Select at least one line style when style filtering is enabled."));
                    if (styleIds.Count > 0)
                    {
                        lineStyles = styleIds.Distinct(StringComparer.Ordinal).ToList();
                    }
                }

                if (!string.IsNullOrWhiteSpace(styleFilter))
                {
                    // The text filter is split on commas into lower-case tokens. A style matches
                    // when its lower-cased name contains any token, so "wall, dash" keeps every
                    // style whose name contains "wall" or "dash".
                    var tokens = styleFilter.Split(',').Select(s => s.Trim().ToLowerInvariant()).Where(s => s.Length > 0).ToList();
                    var matching = LineLengthService.AvailableLineStyles(doc).Where(st => tokens.Any(tok => st.ToLowerInvariant().IndexOf(tok, StringComparison.Ordinal) >= 0)).ToList();
                    // With explicit ids, only styles both listed and text-matched remain.
                    // Otherwise the text matches alone become the style list. When neither is
                    // given, lineStyles stays null.
                    lineStyles = lineStyles == null ? matching : lineStyles.Intersect(matching, StringComparer.Ordinal).ToList();
                }

                List<object?> includedLevelIds = ReadCleanLevelIds(payload);

                // Level ids reach CalculateLengths only when filter_levels is true. Turning it on
                // with an empty list is rejected.
                bool filterLevels = GetBool(payload, "filter_levels", false);
                if (filterLevels && includedLevelIds.Count == 0)
                    throw new ArgumentException(L("Kat filtresi için en az bir kat seçin.", "Select at least one level for level filtering."));

                // include_unassigned defaults to true and is read straight from the payload. This
                // one result feeds every action branch below.
                LineCalculationResult result = LineLengthService.CalculateLengths(doc, lines, lineStyles, filterLevels ? includedLevelIds : null, GetBool(payload, "include_unassigned", true), isCancelled, (cur, tot) => ctx!.ReportProgress(45 + (int)Math.Round(45.0 * cur / Math.Max(1, tot)), 100, L("Çizgi uzunlukları hesaplanıyor...", "Calculating line lengths...")));

                // Handle requested sub-action
                if (actionName == "recalculate" || actionName == "run" || actionName == "calculate" || actionName == "refresh" || actionName == "apply")
                {
                    // The reloaded options panel (the command deck) shows the options this table was computed with.
                    string deckHtml = GetCommandDeckHtml(doc, uiLang, scope, GetString(payload, "view_id", string.Empty), includeDetail, includeModel, lineStyles,
                        filterLevels ? includedLevelIds.Select(id => Convert.ToString(id, CultureInfo.InvariantCulture) ?? string.Empty).ToList() : null, groupMode, toleranceMm, minLengthMm.Value, includeTJunctions, unitMode);
                    // The report is wrapped for the web view together with the rebuilt deck and
                    // the current _uiState. The reply sends it back as "reload_html", so the page
                    // replaces its content.
                    string htmlReport = ThemeShell.EnhanceStudioHtmlForWebView(LineLengthService.RenderLineLengthHtmlReport(doc, result.Results, result.TotalLength, scopeLabel, result.SkippedCount, groupMode, toleranceMm, includeDetail, includeModel, scope, unitMode, includeTJunctions, uiLang, _uiState), ToolId, deckHtml, uiLang);
                    // The total is formatted in the chosen unit mode. The document's own
                    // formatting is passed in as the callback, for the "project" mode.
                    string totalLengthStr = LineLengthMath.FormatLineLengthInUnit(result.TotalLength, unitMode, ft => LineLengthService.FormatLength(doc, ft));
                    string statusMsg = L($"Çizgi metrajı güncellendi: {result.MeasuredCount} çizgi, {result.Results.Count} stil, Toplam {totalLengthStr}", $"Line BOQ updated: {result.MeasuredCount} lines, {result.Results.Count} styles, Total {totalLengthStr}");

                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["handled"] = true,
                        ["message"] = statusMsg,
                        ["status_message_tr"] = statusMsg,
                        ["reload_html"] = htmlReport,
                    }, null, 128);
                }
                else if (actionName == "select_style" || actionName == "select_lines" || actionName == "focus_style")
                {
                    List<ElementId> idsToSelect = new List<ElementId>();
                    // Ids are gathered from every bucket of the filtered result, so style, level,
                    // length and row filters all narrow the selection. Ids that convert to
                    // InvalidElementId are skipped.
                    foreach (LineStyleBucket bucket in result.Results.Values)
                    {
                        long[] lineIds = bucket.Lines.Select(x => x.Id).ToList().ToArray();
                        foreach (long lineId in lineIds)
                        {
                            ElementId eid = Ids.Create(lineId);
                            if (eid != ElementId.InvalidElementId) idsToSelect.Add(eid);
                        }
                    }

                    if (idsToSelect.Count == 0)
                    {
                        string msg = L("Seçilecek eşleşen çizgi bulunamadı.", "No matching lines found to select.");
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["handled"] = true,
                            ["message"] = msg,
                            ["status_message_tr"] = msg,
                        }, null, 128);
                    }

                    // Selection and zoom run only when a UI document exists, and any exception
                    // from them is discarded. The reply still reports the number of ids gathered.
                    if (uiDoc != null)
                    {
                        try
                        {
                            uiDoc.Selection.SetElementIds(idsToSelect);
                            uiDoc.ShowElements(idsToSelect);
                        }
                        catch { }
                    }

                    string resultMsg = L($"{idsToSelect.Count} çizgi Revit'te seçildi ve odaklandı.", $"{idsToSelect.Count} line(s) selected and focused in Revit.");
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["handled"] = true,
                        ["message"] = resultMsg,
                        ["status_message_tr"] = resultMsg,
                    }, null, 128);
                }
                else if (actionName == "export_html_report" || actionName == "export_html")
                {
                    ctx!.ReportProgress(92, 100, L("Yazdırılabilir HTML metraj raporu hazırlanıyor...", "Building printable HTML BOQ report..."));

                    // The path is taken from "export_path", then "path". If both are blank, a
                    // timestamped file goes in the user's "reports" directory. The parent
                    // directory is created first so the write below has somewhere to go.
                    string requestedExport = GetString(payload, "export_path", GetString(payload, "path", string.Empty)).Trim();
                    string exportPath = requestedExport.Length > 0 ? requestedExport : Path.Combine(UserConfig.UserDirectory("reports"), $"Line_Lengths_Executive_{DateTime.Now:yyyyMMdd_HHmmss}.html");
                    string dirPath = Path.GetDirectoryName(Path.GetFullPath(exportPath));
                    if (!string.IsNullOrEmpty(dirPath)) Directory.CreateDirectory(dirPath);

                    // The printable report uses the document title, or a fixed fallback name when
                    // the title is null.
                    string html = LineLengthReportHtml.Render(result.Results, result.TotalLength, result.MeasuredCount, ft => LineLengthService.FormatLength(doc, ft), groupMode, toleranceMm, includeTJunctions, unitMode, scopeLabel, doc.Title ?? "Revit BIM Model", uiLang);
                    UserConfig.AtomicWrite(exportPath, html);

                    string msg = L("Yazdırılabilir HTML metraj raporu kaydedildi: " + exportPath, "Printable HTML BOQ report saved: " + exportPath);
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["handled"] = true,
                        ["cmd"] = "tool_action",
                        ["path"] = exportPath,
                        ["export_path"] = exportPath,
                        ["message"] = msg,
                        ["status_message_tr"] = msg,
                    }, null, 128);
                }
                else if (actionName == "export_csv" || actionName == "export_excel" || actionName == "export_xlsx")
                {
                    // Spreadsheet export is refused when no style bucket survived the filters,
                    // before any path or directory is touched.
                    if (result.Results.Count == 0)
                    {
                        string msg = L("Dışa aktarılacak çizgi sonucu bulunamadı.", "No line length results found to export.");
                        return Json.Dumps(new Dictionary<string, object?>
                        {
                            ["ok"] = false,
                            ["handled"] = true,
                            ["message"] = msg,
                            ["status_message_tr"] = msg,
                        }, null, 128);
                    }

                    // "export_excel" and "export_xlsx" both produce Excel, and "export_csv"
                    // produces CSV. The format name and the extension of the default file name
                    // follow that choice.
                    bool isExcel = actionName == "export_excel" || actionName == "export_xlsx";
                    string format = isExcel ? "Excel" : "CSV";
                    string ext = isExcel ? "xlsx" : "csv";

                    string requestedExport = GetString(payload, "export_path", GetString(payload, "path", string.Empty)).Trim();
                    string exportPath = requestedExport.Length > 0 ? requestedExport : Path.Combine(UserConfig.UserDirectory("exports"), $"Line_Lengths_{DateTime.Now:yyyyMMdd_HHmmss}.{ext}");
                    string dirPath = Path.GetDirectoryName(Path.GetFullPath(exportPath));
                    if (!string.IsNullOrEmpty(dirPath)) Directory.CreateDirectory(dirPath);

                    ctx!.ReportProgress(92, 100, L("Çizgi metrajı dışa aktarılıyor...", "Exporting line length report..."));

                    IDictionary<string, object?> report;
                    // Plain style grouping gets a flat per-style report. Every other grouping gets
                    // the chained report, with the tolerance in feet (5 mm ÷ 304.8 ≈ 0.0164 ft).
                    if (groupMode == "style")
                    {
                        report = LineLengthService.LineReport(doc, result.Results, result.TotalLength, null, null, unitMode);
                    }
                    else
                    {
                        report = LineLengthService.ChainedLineReport(doc, result.Results, result.TotalLength, groupMode, (toleranceMm / 304.8), includeTJunctions, unitMode);
                    }

                    var exportResult = ReportExport.ExportReport(report, exportPath, format);
                    // The exporter may return a different path from the one requested. That
                    // returned path is the one reported, falling back to the requested path when
                    // it is missing.
                    string finalPath = Convert.ToString(exportResult["path"], CultureInfo.InvariantCulture) ?? exportPath;
                    string exportMsg = L("Dışa aktarıldı: " + finalPath, "Exported: " + finalPath);

                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["handled"] = true,
                        ["cmd"] = "tool_action",
                        ["path"] = finalPath,
                        ["export_path"] = finalPath,
                        ["message"] = exportMsg,
                        ["status_message_tr"] = exportMsg,
                    }, null, 128);
                }
                else
                {
                    // Unrecognised names still run the full collection and calculation before this
                    // failure is returned. The raw subAction is echoed in the message.
                    string msg = L("Bilinmeyen çizgi işlemi: " + subAction, "Unknown line length action: " + subAction);
                    return Json.Dumps(new Dictionary<string, object?>
                    {
                        ["ok"] = false,
                        ["handled"] = true,
                        ["message"] = msg,
                        ["status_message_tr"] = msg,
                    }, null, 128);
                }
            }
            catch (OperationCanceledException cancelEx)
            {
                // A message set on the exception is passed on to the user as is. Only an empty one
                // is replaced by the localized default.
                string msg = string.IsNullOrWhiteSpace(cancelEx.Message) ? L("İşlem kullanıcı tarafından iptal edildi.", "Operation cancelled by user.") : cancelEx.Message;
                return Json.Dumps(new Dictionary<string, object?>
                {
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["ok"] = false,
                    ["cancelled"] = true,
                    ["message"] = msg,
                    ["status_message_tr"] = msg,
                }, null, 128);
            }
        }

        /// <summary>
        /// The cancel check of the window hosting this handler. Where WPF cannot load there is no
        /// WPF application (as when Application.Current is null), and only the context cancels.
        /// </summary>
        private Func<bool> HostCancellation(ToolLaunchContext ctx)
        {
            // WPF types are referenced only inside WindowCancellation. If their assembly fails to
            // load when that method is compiled, the FileNotFoundException surfaces here and is
            // caught, leaving only the context's cancel flag.
            try { return WindowCancellation(ctx); }
            catch (FileNotFoundException) { return () => ctx.IsCancelled; }
        }

        private Func<bool> WindowCancellation(ToolLaunchContext ctx)
        {
            // The window is looked up once, when the action starts, by matching its handler to
            // this instance. If no window matches, only the context is consulted.
            StudioWebViewWindow? studio = System.Windows.Application.Current?.Windows.OfType<StudioWebViewWindow>().FirstOrDefault(window => window.Handler == this);

            return () =>
            {
                // An empty call dispatched at Background priority makes the UI thread handle
                // pending higher-priority work, such as input, first. This gives a cancel click a
                // chance to set the window's flag before it is read.
                System.Windows.Application.Current?.Dispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.Background);
                if (ctx!.IsCancelled) return true;
                return studio?.IsOperationCancelled ?? false;
            };
        }

        private void UpdateUiState(IDictionary<string, object?> payload)
        {
            // Read nested ui_state if present
            if (payload.TryGetValue("ui_state", out object? stateObj))
            {
                // Values nested under "ui_state" are applied first, and only when that value is a
                // string-keyed dictionary.
                if (stateObj is IDictionary<string, object?> dict)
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

            // Direct payload overrides
            foreach (string key in UiStateKeys)
            {
                // Top-level keys are applied second, so they override nested values. Null values
                // are skipped in both passes, so a key can never be cleared, only replaced.
                if (payload.TryGetValue(key, out object? val) && val != null)
                {
                    _uiState[key] = val;
                }
            }
        }

        private static string GetString(IDictionary<string, object?> dict, string key, string fallback)
        {
            // A missing or null key returns the fallback. Other values are converted with the
            // invariant culture.
            if (dict == null || !dict.TryGetValue(key, out object? val) || val == null) return fallback;
            return Convert.ToString(val, CultureInfo.InvariantCulture) ?? fallback;
        }

        private static bool GetBool(IDictionary<string, object?> dict, string key, bool fallback)
        {
            if (dict == null || !dict.TryGetValue(key, out object? val) || val == null) return fallback;
            if (val is bool b) return b;
            string str = Convert.ToString(val, CultureInfo.InvariantCulture)?.Trim().ToLowerInvariant() ?? string.Empty;
            // Accepts true/false, 1/0, yes/no and on/off without case or surrounding spaces. Any
            // other text, e.g. "maybe", returns the fallback, not false.
            if (str == "true" || str == "1" || str == "yes" || str == "on") return true;
            if (str == "false" || str == "0" || str == "no" || str == "off") return false;
            return fallback;
        }

        private static double GetDouble(IDictionary<string, object?> dict, string key, double fallback)
        {
            if (dict == null || !dict.TryGetValue(key, out object? val) || val == null) return fallback;
            if (val is double d) return d;
            if (val is float f) return f;
            if (val is int i) return i;
            if (val is long l) return l;
            // Strings are parsed with the invariant culture, so "2.5" gives 2.5 and "1e3" gives
            // 1000. "2,5" fails to parse and returns the fallback.
            if (double.TryParse(Convert.ToString(val, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double dVal)) return dVal;
            return fallback;
        }

        private static List<string> ReadCleanTokens(IDictionary<string, object?> dict, params string[] keys)
        {
            var result = new List<string>();
            if (dict == null || keys == null) return result;

            foreach (string key in keys)
            {
                if (dict.TryGetValue(key, out object? val) && val != null)
                {
                    // Lists contribute one token per item. A single string is split on commas, so
                    // "a, ,b" yields "a" and "b". Blanks and the "__NONE__" sentinel are dropped
                    // in both forms.
                    if (val is System.Collections.IEnumerable enumerable && !(val is string))
                    {
                        foreach (object? item in enumerable)
                        {
                            string s = Convert.ToString(item, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                            if (s.Length > 0 && !string.Equals(s, "__NONE__", StringComparison.Ordinal)) result.Add(s);
                        }
                    }
                    else
                    {
                        string raw = Convert.ToString(val, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                        if (raw.Length > 0 && !string.Equals(raw, "__NONE__", StringComparison.Ordinal))
                        {
                            foreach (string part in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                string s = part.Trim();
                                if (s.Length > 0 && !string.Equals(s, "__NONE__", StringComparison.Ordinal)) result.Add(s);
                            }
                        }
                    }
                    // The keys are tried in order, and the first one that yields any token ends
                    // the search. Later keys are read only when earlier ones gave nothing.
                    if (result.Count > 0) break;
                }
            }
            return result;
        }

        private static List<object?> ReadCleanLevelIds(IDictionary<string, object?> dict)
        {
            var result = new List<object?>();
            if (dict == null || !dict.TryGetValue("level_ids", out object? val) || val == null) return result;

            if (val is System.Collections.IEnumerable enumerable && !(val is string))
            {
                foreach (object? item in enumerable)
                {
                    string raw = Convert.ToString(item, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                    // List items are kept as their original objects, while a comma-separated
                    // string yields trimmed strings. Consumers may therefore receive either
                    // numbers or strings.
                    if (raw.Length > 0 && !string.Equals(raw, "__NONE__", StringComparison.Ordinal)) result.Add(item);
                }
            }
            else
            {
                string raw = Convert.ToString(val, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                if (raw.Length > 0 && !string.Equals(raw, "__NONE__", StringComparison.Ordinal))
                {
                    foreach (string part in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string s = part.Trim();
                        if (s.Length > 0 && !string.Equals(s, "__NONE__", StringComparison.Ordinal)) result.Add(s);
                    }
                }
            }
            return result;
        }

        public static bool TryExtractExplicitRowIds(IDictionary<string, object?> payload, out HashSet<long>? explicitRowFilter)
        {
            // Delegates to LineLengthMath. ExecuteStudioAction relies on a false result meaning
            // "nothing checked" and a null set meaning "no row filter".
            return LineLengthMath.TryExtractExplicitRowIds(payload, out explicitRowFilter);
        }
    }
}
