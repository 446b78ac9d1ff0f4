/*
 * Changes the letter case of Revit text notes, room names, view names and sheet names, and builds
 * the studio page and preview report for doing so. RenderInitialHtml reads saved user settings and
 * passes collected preview records to CapitalizerService for the report. ExecuteStudioAction
 * parses the action payload, saves the settings, and then loads a sample, refreshes the preview,
 * writes a CSV, or applies the case transform. Each path returns a JSON result, usually with a
 * re-rendered report. Text notes are changed through CapitalizerService.ChangeNotes; rooms, views
 * and sheets are renamed inside one Transactions.ExecuteChecked call. GetStudioDeckHtml emits the
 * form whose data-prm-key fields become the payload keys, plus a script that applies case rules in
 * the browser for the live preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.Capitalizer
{
    /// <summary>
    /// Studio handler registered under ToolId. It holds no instance state, so each call works only
    /// from its context and payload.
    /// </summary>
    public sealed class CapitalizerStudio : IStudioToolHandler
    {
        /// <summary>
        /// Identifier the studio host uses to route initial rendering and actions to this handler.
        /// </summary>
        public string ToolId => "capitalizer_preview_report";

        /// <summary>
        /// Builds the first report page from saved settings and preview records, falling back to a
        /// whole-project scan when the saved scope yields nothing.
        /// </summary>
        public string RenderInitialHtml(ToolLaunchContext ctx)
        {
            Dictionary<string, object?> cfg;
            // A failure reading the settings is swallowed and replaced by an empty ordinal map, so
            // every value below keeps its hard-coded default.
            try { cfg = UserConfig.GetUserConfig("Capitalizer"); }
            catch { cfg = new Dictionary<string, object?>(StringComparer.Ordinal); }

            // The newer "mode" key wins over the older "formatting_choice" key. Blank or
            // whitespace values are ignored, so the default "capitalize" stays.
            string initMode = "capitalize";
            if (cfg.TryGetValue("mode", out var cMode) && cMode != null && !string.IsNullOrWhiteSpace(TurkishText.ToUnicode(cMode!))) initMode = TurkishText.ToUnicode(cMode!).Trim();
            else if (cfg.TryGetValue("formatting_choice", out var cFmt) && cFmt != null && !string.IsNullOrWhiteSpace(TurkishText.ToUnicode(cFmt!))) initMode = TurkishText.ToUnicode(cFmt!).Trim();

            // A saved bool is used as is. Any other value counts as Turkish unless its text is
            // "false" in any letter case, so a stored "0" still gives tr-TR. Only when
            // "turkish_culture" is absent is a free-form "culture" string used.
            string initCulture = "tr-TR";
            if (cfg.TryGetValue("turkish_culture", out var cTrLoc) && cTrLoc != null)
            {
                initCulture = ((cTrLoc is bool bTr) ? bTr : !string.Equals(TurkishText.ToUnicode(cTrLoc!).Trim(), "false", StringComparison.OrdinalIgnoreCase)) ? "tr-TR" : "en-US";
            }
            else if (cfg.TryGetValue("culture", out var cCultExp) && cCultExp != null && !string.IsNullOrWhiteSpace(TurkishText.ToUnicode(cCultExp!))) initCulture = TurkishText.ToUnicode(cCultExp!).Trim();

            // Same precedence pattern as the mode: "scope" first, then "scope_choice", else "all".
            string initScope = "all";
            if (cfg.TryGetValue("scope", out var cScope) && cScope != null && !string.IsNullOrWhiteSpace(TurkishText.ToUnicode(cScope!))) initScope = TurkishText.ToUnicode(cScope!).Trim();
            else if (cfg.TryGetValue("scope_choice", out var cScpChc) && cScpChc != null && !string.IsNullOrWhiteSpace(TurkishText.ToUnicode(cScpChc!))) initScope = TurkishText.ToUnicode(cScpChc!).Trim();

            ctx?.ReportProgress(15, 100, "Metin, mahal, görünüm ve pafta kayıtları toplanıyor...");
            // The four true flags request every record kind (notes, rooms, views, sheets) for the
            // preview, whatever targets the user later ticks.
            var previewRecs = CapitalizerService.CollectCapitalizerPreviewRecords(ctx?.Doc, ctx?.UiDoc, initScope, true, true, true, true);
            // A narrow scope such as "selected" with nothing selected would give an empty report.
            // In that case the whole project is scanned once more so the page opens with rows.
            // When the scope is already "all", no second scan is made.
            if (previewRecs.Count == 0 && !string.Equals(initScope, "all", StringComparison.OrdinalIgnoreCase))
            {
                ctx?.ReportProgress(55, 100, "Tüm proje kayıtları taranıyor...");
                previewRecs = CapitalizerService.CollectCapitalizerPreviewRecords(ctx?.Doc, ctx?.UiDoc, "all", true, true, true, true);
            }

            ctx?.ReportProgress(88, 100, "Capitalizer Studio raporu oluşturuluyor...");
            return CapitalizerService.RenderCapitalizerHtmlReport(previewRecs, initMode, initCulture, null, ThemeShell.GetUiLanguage("tr"));
        }

        /// <summary>
        /// Handles one UI action. The sub-action picks the path; the other payload keys supply
        /// mode, scope, locale, targets and row filter. Every path returns a JSON string with
        /// "handled" set; failures and cancellation come back as ok=false rather than exceptions.
        /// </summary>
        public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object?>? payload)
        {
            if (ctx?.Doc != null)
            {
                // Validation runs only when a document is present. A null document skips straight
                // to the settings-only reply further down.
                ctx.ValidateActiveDocument();
            }

            var doc = ctx?.Doc;
            var uidoc = ctx?.UiDoc;

            // An explicit subAction argument takes precedence over the payload's "sub" key. With
            // neither, the action defaults to "run", which applies the transform.
            string sub = (!string.IsNullOrWhiteSpace(subAction) ? subAction : GetString(payload, "sub", "run")).Trim().ToLowerInvariant();
            string caseInput = GetString(payload, "case_mode", GetString(payload, "mode", "upper")).Trim().ToLowerInvariant();
            // fmtChoice is the CaseMap value for the input, or "all_caps" for unknown input. For
            // example "upper" gives "all_caps", "pascal_case" gives "camel_case" and "foo" gives
            // "all_caps". It is what ChangeNotes, the CSV export, the report and the saved
            // settings receive.
            string fmtChoice = CaseMap.TryGetValue(caseInput, out var mappedCase) ? mappedCase : "all_caps";
            // transformMode feeds TextCase.TransformCapitalizerText for rooms, views and sheets.
            // Four inputs bypass CaseMap here: "pascal_case" stays "pascal_case",
            // "upper_snake_case" stays "upper_snake_case", and "snake_case" or "lower_snake_case"
            // become "snake_case". Every other input uses fmtChoice.
            string transformMode = caseInput == "pascal_case" ? "pascal_case" : (caseInput == "upper_snake_case" ? "upper_snake_case" : (caseInput == "snake_case" || caseInput == "lower_snake_case" ? "snake_case" : fmtChoice));

            string scope = GetString(payload, "scope", GetString(payload, "scope_filter", "all")).Trim().ToLowerInvariant();
            // The UI value "view" is normalised to "current_view", which is the spelling every
            // scope check below compares against.
            if (scope == "view") scope = "current_view";
            // An explicit "turkish_locale" key decides: anything but "0" or "false" means Turkish.
            // Without it, only a culture string starting with "en" switches to English, so the
            // default is tr-TR.
            bool turkishLocale = payload != null && payload.ContainsKey("turkish_locale") ? GetParamNotZero(payload, "turkish_locale", true) : !GetString(payload, "culture", "tr-TR").StartsWith("en", StringComparison.OrdinalIgnoreCase);
            bool trimSpaces = GetParamNotZero(payload, "trim_spaces", true);
            // Read raw and untrimmed, so leading or trailing spaces in the find|replace text reach
            // the transform intact.
            string findReplace = GetRawString(payload, "find_replace", string.Empty);

            // The legacy "target_textnotes" key is honoured only when "target_notes" is absent.
            // Note targets default to on when neither key is sent.
            bool doNotes = (payload != null && payload.ContainsKey("target_textnotes") && !payload.ContainsKey("target_notes")) ? GetParamNotZero(payload, "target_textnotes", true) : GetParamNotZero(payload, "target_notes", true);
            // Unlike notes, room, view and sheet targets default to off and switch on only for
            // true, "1" or "true".
            bool doRooms = GetParamIsOne(payload, "target_rooms");
            bool doViews = GetParamIsOne(payload, "target_views");
            bool doSheets = GetParamIsOne(payload, "target_sheets");

            string culture = turkishLocale ? "tr-TR" : "en-US";

            try
            {
                // Settings are saved before the document check, so they persist even when no model
                // is open. A save failure is ignored. "mode" stores the mapped fmtChoice, so
                // choosing "pascal_case" is read back next launch as "camel_case".
                UserConfig.SaveUserConfig("Capitalizer", new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["mode"] = fmtChoice,
                    ["scope"] = scope,
                    ["turkish_culture"] = turkishLocale
                });
            }
            catch { }

            // Without a document there is nothing to read or change, so the reply only confirms
            // that the settings were updated.
            if (doc == null)
            {
                return Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["ok"] = true,
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["message"] = "Capitalizer ayarları güncellendi (" + fmtChoice + ").",
                    ["status_message_tr"] = "Capitalizer ayarları güncellendi (" + fmtChoice + ")."
                });
            }

            // Running totals for the final message. Skipped grouped elements and unchanged texts
            // both add to totalUnchanged.
            int totalChangesMade = 0;
            int totalUnchanged = 0;

            try
            {
                // load_sample takes the first text note in the current scope as the sample for the
                // live preview box. It does not change the model.
                if (sub == "load_sample")
                {
                    ctx?.ReportProgress(35, 100, "Örnek metin notu okunuyor...");
                    string sampleTxt = string.Empty;
                    var getNotes = GetTargetNotes();
                    // When the scope yields no notes, for example "selected" with no note
                    // selected, the active view's notes are tried instead.
                    if (getNotes.Count == 0 && doc!.ActiveView != null)
                    {
                        using var gv = new FilteredElementCollector(doc, doc.ActiveView!.Id)
                            .OfCategory(BuiltInCategory.OST_TextNotes)
                            .WhereElementIsNotElementType();
                        getNotes = gv.ToElements().Where(el => el is TextNote).ToList();
                    }
                    if (getNotes.Count > 0 && getNotes[0] is TextNote tn)
                    {
                        // Line breaks of every style are flattened to spaces so the sample fits
                        // the single-line input box.
                        string rawSample = TurkishText.ToUnicode(tn.Text ?? string.Empty).Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ").Trim();
                        sampleTxt = rawSample.Length > 200 ? rawSample.Substring(0, 200) : rawSample; // Limit to 200 chars
                    }
                    // The report is re-rendered as well, so the page reloads with the preview
                    // table next to the new sample.
                    var (loadHtml, _) = GetRefreshedReportState();
                    // The status message quotes at most the first 60 characters of the sample,
                    // which itself holds up to 200.
                    string msg = !string.IsNullOrEmpty(sampleTxt) ? "Modelden örnek metin yüklendi: \"" + (sampleTxt.Length > 60 ? sampleTxt.Substring(0, 60) : sampleTxt) + "\"" : "Modelde örnek yüklenecek bir TextNote bulunamadı.";
                    var loadRes = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["ok"] = true,
                        ["handled"] = true,
                        ["cmd"] = "tool_action",
                        ["skip_deck_restore"] = !string.IsNullOrEmpty(sampleTxt),
                        ["sample"] = sampleTxt,
                        ["message"] = msg,
                        ["status_message_tr"] = msg
                    };
                    // GetRefreshedReportState returns null when rendering fails. The page then
                    // keeps its current HTML and gets only the message.
                    if (!string.IsNullOrEmpty(loadHtml)) loadRes["reload_html"] = loadHtml;
                    return Json.Dumps(loadRes);
                }
                else if (sub == "refresh_preview" || sub == "refresh" || sub == "preview")
                {
                    ctx?.ReportProgress(35, 100, "Metin, mahal, görünüm ve pafta kayıtları yenileniyor...");
                    var (refreshHtml, totalCount) = GetRefreshedReportState();
                    ctx?.ReportProgress(90, 100, "Önizleme tablosu güncelleniyor...");
                    string msg = $"Capitalizer kapsam önizlemesi yenilendi ({totalCount} adet metin/oda/görünüm/pafta kaydı).";
                    var refreshRes = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["ok"] = true,
                        ["handled"] = true,
                        ["cmd"] = "tool_action",
                        ["message"] = msg,
                        ["status_message_tr"] = msg
                    };
                    if (!string.IsNullOrEmpty(refreshHtml)) refreshRes["reload_html"] = refreshHtml;
                    return Json.Dumps(refreshRes);
                }
                else if (sub == "export_csv")
                {
                    ctx?.ReportProgress(25, 100, "Dışa aktarılacak metin kayıtları toplanıyor...");
                    // The CSV always covers all four record kinds in the chosen scope, regardless
                    // of the target checkboxes.
                    var recs = CapitalizerService.CollectCapitalizerPreviewRecords(doc, uidoc, scope, true, true, true, true);
                    ctx?.ReportProgress(60, 100, "CSV satırları biçimlendiriliyor...");
                    var exportRows = TextCase.ExportCapitalizerCsvRows(recs, fmtChoice, culture);
                    string exportPath = string.Empty;
                    // "export_path" takes precedence over "path". A blank value after trimming
                    // falls through to the next source.
                    if (payload != null && payload.TryGetValue("export_path", out var expPar) && expPar != null) exportPath = TurkishText.ToUnicode(expPar!).Trim();
                    if (exportPath.Length == 0 && payload != null && payload.TryGetValue("path", out var pathPar) && pathPar != null) exportPath = TurkishText.ToUnicode(pathPar!).Trim();
                    // Without a given path, the file goes to the user exports folder with a
                    // timestamped name. For example, a run at 14:05:09 on a given day yields
                    // Capitalizer_Preview_<yyyyMMdd>_140509.csv.
                    string finalPath = exportPath.Length > 0 ? exportPath : System.IO.Path.Combine(UserConfig.UserDirectory("exports"), $"Capitalizer_Preview_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                    // The full path is resolved first so a relative path still yields a folder to
                    // create. CreateDirectory does nothing when the folder already exists.
                    string dirPath = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(finalPath)) ?? string.Empty;
                    if (!string.IsNullOrEmpty(dirPath)) System.IO.Directory.CreateDirectory(dirPath);

                    // Fixed column order for the header and for every row. A column missing from a
                    // row becomes an empty quoted cell.
                    var csvCols = new[] { "NoteId", "Category", "BeforeText", "AfterText", "Mode", "Culture", "Changed" };
                    var csvSb = new System.Text.StringBuilder();
                    csvSb.AppendLine(string.Join(",", csvCols));
                    foreach (var row in exportRows)
                    {
                        var cells = csvCols.Select(col => {
                            string val = row.TryGetValue(col, out var v) ? TurkishText.ToUnicode(v) : string.Empty;
                            // Every cell is quoted and inner quotes are doubled, so commas, quotes
                            // and line breaks survive. For example, He said "hi" becomes "He said
                            // ""hi""".
                            return "\"" + val.Replace("\"", "\"\"") + "\"";
                        });
                        csvSb.AppendLine(string.Join(",", cells));
                    }
                    // UTF8Encoding(true) writes a byte-order mark, which helps spreadsheet
                    // programs detect UTF-8 for Turkish letters.
                    System.IO.File.WriteAllText(finalPath, csvSb.ToString(), new System.Text.UTF8Encoding(true));
                    string msg = $"CSV dışa aktarıldı ({exportRows.Count} satır): {finalPath}";
                    return Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["ok"] = true,
                        ["handled"] = true,
                        ["cmd"] = "tool_action",
                        ["path"] = finalPath,
                        ["export_path"] = finalPath,
                        ["message"] = msg,
                        ["status_message_tr"] = msg
                    });
                }

                // Reached only for "run" or any unrecognised sub-action. At least one target kind
                // must be on before anything is changed.
                if (!(doNotes || doRooms || doViews || doSheets))
                {
                    return Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["ok"] = false,
                        ["handled"] = true,
                        ["cmd"] = "tool_action",
                        ["message"] = "Lütfen en az bir hedef kategori (Text Notes, Room, View veya Sheet) işaretleyin.",
                        ["status_message_tr"] = "Lütfen en az bir hedef kategori (Text Notes, Room, View veya Sheet) işaretleyin."
                    });
                }

                // When non-null, only rows whose element ids appear here are changed. It comes
                // from the rows ticked in the preview table.
                HashSet<long>? explicitRowFilter = null;
                if (payload != null && payload.TryGetValue("selected_row_ids", out var selRowsPar) && selRowsPar != null)
                {
                    string selRowsTxt;
                    // A list payload is flattened to comma-separated text. Blank entries and
                    // "__NONE__" markers are dropped, and an empty result becomes "__NONE__". For
                    // example ["12", "", "34"] becomes "12,34".
                    if (selRowsPar is System.Collections.IEnumerable ie && !(selRowsPar is string))
                    {
                        var selParts = ie.Cast<object?>().Select(o => TurkishText.ToUnicode(o!).Trim()).Where(v => v.Length > 0 && !string.Equals(v, "__NONE__", StringComparison.OrdinalIgnoreCase)).ToList();
                        selRowsTxt = selParts.Count == 0 ? "__NONE__" : string.Join(",", selParts);
                    }
                    else
                    {
                        selRowsTxt = TurkishText.ToUnicode(selRowsPar!).Trim();
                    }
                    // "__NONE__" means the table was sent with no row ticked. The action stops
                    // with an error rather than changing everything in scope.
                    if (string.Equals(selRowsTxt, "__NONE__", StringComparison.OrdinalIgnoreCase))
                    {
                        return Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["ok"] = false,
                            ["handled"] = true,
                            ["cmd"] = "tool_action",
                            ["message"] = "Tabloda hiçbir satır seçili değil. En az bir satır işaretleyin.",
                            ["status_message_tr"] = "Tabloda hiçbir satır seçili değil. En az bir satır işaretleyin."
                        });
                    }
                    if (!string.IsNullOrWhiteSpace(selRowsTxt))
                    {
                        // A single malformed id rejects the whole request. The ArgumentException
                        // is caught below and returned as an error reply. Whitespace-only text
                        // leaves the filter null, so no row filtering applies.
                        var (parsedIds, malformedIds) = Ids.ParseBatchText(selRowsTxt);
                        if (malformedIds.Count > 0) throw new ArgumentException("Geçersiz seçili satır kimliği algılandı.");
                        if (parsedIds.Count > 0) explicitRowFilter = new HashSet<long>(parsedIds);
                    }
                }

                var notesTarget = doNotes ? GetTargetNotes() : new List<Element>();
                // Notes are kept only if their id is among the ticked rows. A null element maps to
                // id 0 and is dropped unless 0 was ticked.
                if (explicitRowFilter != null) notesTarget = notesTarget.Where(el => explicitRowFilter!.Contains(Ids.SafeValue(el?.Id, 0L))).ToList();
                if (notesTarget.Count > 0)
                {
                    // Skip group-member Text Notes to protect Revit group integrity during case conversion.
                    int skippedGroupedTextNotes = 0;
                    var ungroupedNotes = new List<Element>(notesTarget.Count);
                    foreach (var el in notesTarget)
                    {
                        // Any GroupId value above 0 marks the note as a group member. It is
                        // counted as unchanged, not silently lost from the totals.
                        if (Ids.SafeValue(el?.GroupId, 0L) > 0L) { skippedGroupedTextNotes++; continue; }
                        if (el != null) ungroupedNotes.Add(el);
                    }
                    notesTarget = ungroupedNotes;
                    totalUnchanged += skippedGroupedTextNotes;
                }

                // For "selected" scope this holds the Revit selection ids. The ticked row ids then
                // narrow it. For other scopes, with rows ticked, it becomes the row filter itself,
                // and the room, view and sheet passes filter by it.
                var selIdSet = new HashSet<long>();
                if (scope == "selected" && uidoc?.Selection != null)
                {
                    var sels2 = uidoc.Selection.GetElementIds() ?? Array.Empty<ElementId>();
                    foreach (var id in sels2) selIdSet.Add(Ids.SafeValue(id));
                }
                if (explicitRowFilter != null)
                {
                    // Intersection keeps only elements that are both selected in Revit and ticked
                    // in the table. For example, selection {5, 7} and rows {7, 9} leave {7}.
                    if (scope == "selected") selIdSet.IntersectWith(explicitRowFilter);
                    else selIdSet = explicitRowFilter;
                }
                // Stops when "selected" scope finds neither selected elements nor notes, so the
                // run does not report zero changes without explanation.
                if (scope == "selected" && selIdSet.Count == 0 && notesTarget.Count == 0)
                {
                    return Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["ok"] = false,
                        ["handled"] = true,
                        ["cmd"] = "tool_action",
                        ["message"] = "Revit'te seçili bir eleman bulunamadı. Lütfen en az bir eleman seçin veya kapsamı değiştirin.",
                        ["status_message_tr"] = "Revit'te seçili bir eleman bulunamadı. Lütfen en az bir eleman seçin veya kapsamı değiştirin."
                    });
                }
                // A notes-only run in "selected" scope with no selected text note gets a more
                // specific message than the generic empty-selection one.
                if ((scope == "selected" && doNotes && !(doRooms || doViews || doSheets) && notesTarget.Count == 0))
                {
                    return Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["ok"] = false,
                        ["handled"] = true,
                        ["cmd"] = "tool_action",
                        ["message"] = "Revit'te seçili bir TextNote bulunamadı. Lütfen en az bir metin notu seçin veya kapsamı değiştirin.",
                        ["status_message_tr"] = "Revit'te seçili bir TextNote bulunamadı. Lütfen en az bir metin notu seçin veya kapsamı değiştirin."
                    });
                }

                if (doNotes && notesTarget.Count > 0)
                {
                    // ChangeNotes receives fmtChoice, not transformMode. It is given a cancel
                    // check polled from the context and a progress callback. Notes occupy the 1–65
                    // band of the progress bar.
                    var notesResult = CapitalizerService.ChangeNotes(doc!, notesTarget, fmtChoice, culture, () => ctx?.IsCancelled ?? false, (current, total, phase) =>
                    {
                        // Progress is the share of notes done scaled to 65 and never below 1.
                        // Math.Max(1, total) avoids dividing by zero. For example, 13 of 20 notes
                        // gives round(42.25) = 42.
                        ctx?.ReportProgress(Math.Max(1, (int)Math.Round(65.0 * current / Math.Max(1, total))), 100, string.IsNullOrEmpty(phase) ? $"Metinler güncelleniyor ({current}/{total})..." : phase);
                    }, findReplace, trimSpaces);
                    // Cancellation is turned into an exception so it leaves through the shared
                    // OperationCanceledException handler and its cancelled reply.
                    if (notesResult.Cancelled) throw new OperationCanceledException("Capitalizer işlemi kullanıcı tarafından iptal edildi.");
                    totalChangesMade += notesResult.Changed;
                    totalUnchanged += notesResult.Unchanged;
                    // Cleared so the transaction block below does not process the same notes a
                    // second time.
                    notesTarget.Clear();
                }

                if (notesTarget.Count > 0 || doRooms || doViews || doSheets)
                {
                    int capChanged = 0, capUnchanged = 0;
                    // All room, view and sheet renames happen inside this single named delegate.
                    // capChanged and capUnchanged are captured locals that are added to the totals
                    // only after it returns.
                    Transactions.ExecuteChecked(doc!, "Veltavex Capitalizer Studio", () =>
                    {
                        foreach (var el in notesTarget)
                        {
                            if (el is TextNote tt && tt.Text != null)
                            {
                                // Skip group-member Text Notes to protect Revit group integrity.
                                if (Ids.SafeValue(tt.GroupId, 0L) > 0L)
                                {
                                    capUnchanged++;
                                    continue;
                                }

                                string before = TurkishText.ToUnicode(tt.Text);
                                string trans = TextCase.TransformCapitalizerText(before, transformMode, turkishLocale, findReplace, trimSpaces);
                                if (!string.IsNullOrEmpty(trans) && !string.Equals(trans, before, StringComparison.Ordinal)) { tt.Text = trans; capChanged++; } else capUnchanged++;
                            }
                        }

                        if (doRooms)
                        {
                            IList<Element> rooms;
                            // With "current_view" scope, only rooms visible in the active view are
                            // collected. Otherwise, or when there is no active view, every room in
                            // the document is.
                            using (var roomCol = scope == "current_view" && doc!.ActiveView != null
                                ? new FilteredElementCollector(doc, doc.ActiveView!.Id).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                                : new FilteredElementCollector(doc!).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
                                rooms = roomCol.ToElements();
                            // For "selected" scope or ticked rows, rooms are kept only if their id
                            // is in selIdSet.
                            if (scope == "selected" || explicitRowFilter != null) rooms = rooms.Where(rm => selIdSet.Contains(Ids.SafeValue(rm?.Id, 0L))).ToList();
                            int roomProcessed = 0;
                            foreach (var el in rooms)
                            {
                                roomProcessed++;
                                if (ctx?.IsCancelled ?? false) throw new OperationCanceledException("Capitalizer iptal edildi.");
                                // Progress is reported on the first room, every tenth, and the
                                // last, mapped into the 65–75 band. For example, with 25 rooms it
                                // reports at 1, 10, 20 and 25; at room 10 that is 65 + round(4) =
                                // 69.
                                if (roomProcessed == 1 || roomProcessed % 10 == 0 || roomProcessed == rooms.Count) ctx?.ReportProgress(65 + (int)Math.Round(10.0 * roomProcessed / Math.Max(1, rooms.Count)), 100, $"Mahal adları dönüştürülüyor ({roomProcessed}/{rooms.Count})...");
                                // Grouped rooms, like grouped notes, are skipped and counted as
                                // unchanged.
                                if (el == null || Ids.SafeValue(el.GroupId, 0L) > 0L) { capUnchanged++; continue; }
                                var nameParam = el.get_Parameter(BuiltInParameter.ROOM_NAME);
                                // A missing or read-only ROOM_NAME parameter leaves the room
                                // uncounted in both totals.
                                if (nameParam != null && !nameParam.IsReadOnly)
                                {
                                    string before = TurkishText.ToUnicode(nameParam.AsString() ?? string.Empty);
                                    string trans = TextCase.TransformCapitalizerText(before, transformMode, turkishLocale, findReplace, trimSpaces);
                                    // An empty result or one identical to the original text is not
                                    // written and counts as unchanged. The comparison is ordinal,
                                    // so a change of letter case alone counts as a change.
                                    if (!string.IsNullOrEmpty(trans) && !string.Equals(trans, before, StringComparison.Ordinal)) { nameParam.Set(trans); capChanged++; } else capUnchanged++;
                                }
                            }
                        }

                        if (doViews)
                        {
                            IList<Element> views;
                            // Every element of class View is collected. The filters below narrow
                            // this to the ticked or selected ids, or to just the active view for
                            // "current_view"; otherwise all views are processed.
                            using (var vCol = new FilteredElementCollector(doc!).OfClass(typeof(View)))
                                views = vCol.ToElements();
                            if (scope == "selected" || explicitRowFilter != null)
                                views = views.Where(vw => selIdSet.Contains(Ids.SafeValue(vw?.Id, 0L))).ToList();
                            else if (scope == "current_view" && doc!.ActiveView != null)
                                views = new List<Element> { doc.ActiveView! };
                            int viewProcessed = 0;
                            foreach (var el in views)
                            {
                                viewProcessed++;
                                if (ctx?.IsCancelled ?? false) throw new OperationCanceledException("Capitalizer iptal edildi.");
                                // The same first, every-tenth and last reporting rule, mapped into
                                // the 75–85 band.
                                if (viewProcessed == 1 || viewProcessed % 10 == 0 || viewProcessed == views.Count) ctx?.ReportProgress(75 + (int)Math.Round(10.0 * viewProcessed / Math.Max(1, views.Count)), 100, $"Görünüm adları dönüştürülüyor ({viewProcessed}/{views.Count})...");
                                // Templates are left alone, and sheets are excluded here because
                                // the sheet pass below renames them.
                                if (el is View v && !v.IsTemplate && !(v is ViewSheet))
                                {
                                    string before = TurkishText.ToUnicode(v.Name ?? string.Empty);
                                    string trans = TextCase.TransformCapitalizerText(before, transformMode, turkishLocale, findReplace, trimSpaces);
                                    if (!string.IsNullOrEmpty(trans) && !string.Equals(trans, before, StringComparison.Ordinal))
                                    {
                                        // Revit rejects some names, for example one already used
                                        // by another view. The exception is caught per view so one
                                        // failure does not abort the batch; that view counts as
                                        // unchanged.
                                        try { v.Name = trans; capChanged++; }
                                        catch { capUnchanged++; }
                                    }
                                }
                            }
                        }

                        if (doSheets)
                        {
                            IList<Element> sheets;
                            using (var shCol = new FilteredElementCollector(doc!).OfClass(typeof(ViewSheet)))
                                sheets = shCol.ToElements();
                            if (scope == "selected" || explicitRowFilter != null)
                                sheets = sheets.Where(sh => selIdSet.Contains(Ids.SafeValue(sh?.Id, 0L))).ToList();
                            else if (scope == "current_view")
                                sheets = doc!.ActiveView is ViewSheet actSh ? new List<Element> { actSh } : new List<Element>();
                            int sheetProcessed = 0;
                            foreach (var el in sheets)
                            {
                                sheetProcessed++;
                                if (ctx?.IsCancelled ?? false) throw new OperationCanceledException("Capitalizer iptal edildi.");
                                // Sheets use the 85–95 band, leaving room for the final report
                                // step at 96.
                                if (sheetProcessed == 1 || sheetProcessed % 10 == 0 || sheetProcessed == sheets.Count) ctx?.ReportProgress(85 + (int)Math.Round(10.0 * sheetProcessed / Math.Max(1, sheets.Count)), 100, $"Pafta adları dönüştürülüyor ({sheetProcessed}/{sheets.Count})...");
                                if (el is ViewSheet sh)
                                {
                                    string before = TurkishText.ToUnicode(sh.Name ?? string.Empty);
                                    string trans = TextCase.TransformCapitalizerText(before, transformMode, turkishLocale, findReplace, trimSpaces);
                                    if (!string.IsNullOrEmpty(trans) && !string.Equals(trans, before, StringComparison.Ordinal))
                                    {
                                        // As with views, a rejected sheet name is caught and
                                        // counted as unchanged instead of failing the run.
                                        try { sh.Name = trans; capChanged++; }
                                        catch { capUnchanged++; }
                                    }
                                }
                            }
                        }
                    });
                    totalChangesMade += capChanged;
                    totalUnchanged += capUnchanged;
                }

                ctx?.ReportProgress(96, 100, "Sonuç raporu yenileniyor...");
                // The report is rebuilt after the changes so the table shows the new texts.
                var (finalHtml, _) = GetRefreshedReportState();
                string resultMsg = $"Capitalizer ({fmtChoice}): {totalChangesMade} adet metin/isim dönüştürüldü ({totalUnchanged} aynı kaldı).";

                var result = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["ok"] = true,
                    ["handled"] = true,
                    ["cmd"] = "tool_action",
                    ["message"] = resultMsg,
                    ["status_message_tr"] = resultMsg
                };
                if (!string.IsNullOrEmpty(finalHtml)) result["reload_html"] = finalHtml;
                return Json.Dumps(result);
            }
            catch (OperationCanceledException oce)
            {
                // Both the user cancel inside the loops and the ChangeNotes cancellation arrive
                // here. The reply carries "cancelled" so the page can tell it apart from an error.
                string msg = string.IsNullOrWhiteSpace(oce.Message) ? "Capitalizer işlemi kullanıcı tarafından iptal edildi." : TurkishText.ToUnicode(oce.Message);
                return Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["ok"] = false,
                    ["handled"] = true,
                    ["cancelled"] = true,
                    ["cmd"] = "tool_action",
                    ["message"] = msg,
                    ["status_message_tr"] = msg
                });
            }
            catch (Exception ex)
            {
                // Any other failure, including a malformed selected row id or a file write error
                // during export, becomes an error reply with the exception message.
                string err = "Capitalizer uyarısı: " + TurkishText.ToUnicode(ex.Message);
                return Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["ok"] = false,
                    ["handled"] = true,
                    ["error"] = true,
                    ["cmd"] = "tool_action",
                    ["message"] = err,
                    ["status_message_tr"] = err
                });
            }

            // Local function that captures scope, doc and uidoc. "selected" keeps only TextNote
            // elements from the Revit selection. "current_view" collects notes in the active view.
            // Any other scope, or "current_view" with no active view, collects every text note in
            // the document.
            List<Element> GetTargetNotes()
            {
                if (scope == "selected")
                {
                    // With no selection available, an empty list is returned, which callers treat
                    // as "nothing to change".
                    if (uidoc?.Selection == null) return new List<Element>();
                    var sels = uidoc.Selection.GetElementIds() ?? Array.Empty<ElementId>();
                    var res = new List<Element>();
                    foreach (var id in sels)
                    {
                        var elm = doc!.GetElement(id);
                        if (elm is TextNote) res.Add(elm);
                    }
                    return res;
                }
                else if (scope == "current_view" && doc!.ActiveView != null)
                {
                    using var col = new FilteredElementCollector(doc, doc.ActiveView!.Id)
                        .OfCategory(BuiltInCategory.OST_TextNotes)
                        .WhereElementIsNotElementType();
                    return col.ToElements().Where(el => el is TextNote).ToList();
                }
                else
                {
                    using var col = new FilteredElementCollector(doc!)
                        .OfCategory(BuiltInCategory.OST_TextNotes)
                        .WhereElementIsNotElementType();
                    return col.ToElements().Where(el => el is TextNote).ToList();
                }
            }

            (string? html, int count) GetRefreshedReportState()
            {
                // Rebuilds the preview with the current scope, mode and culture and returns the
                // HTML with the record count. Any failure gives (null, 0), so callers simply omit
                // reload_html.
                try
                {
                    var rr = CapitalizerService.CollectCapitalizerPreviewRecords(doc, uidoc, scope, true, true, true, true);
                    return (CapitalizerService.RenderCapitalizerHtmlReport(rr, fmtChoice, culture, null, ThemeShell.GetUiLanguage("tr")), rr.Count);
                }
                catch { return (null, 0); }
            }
        }

        /// <summary>
        /// Maps UI case names to the mode names passed to the services, matching keys in any letter
        /// case. Short aliases such as "upper", "title", "lower" and "sentence" map to the same
        /// values as their long forms.
        /// </summary>
        private static readonly Dictionary<string, string> CaseMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["upper"] = "all_caps", ["all_caps"] = "all_caps",
            ["title"] = "title_case", ["title_case"] = "title_case",
            ["capitalize"] = "capitalize",
            ["lower"] = "lowercase", ["lowercase"] = "lowercase",
            ["sentence"] = "sentence_case", ["sentence_case"] = "sentence_case",
            ["pascal_case"] = "camel_case",
            ["camel_case"] = "lower_camel_case",
            ["lower_camel_case"] = "lower_camel_case",
            ["upper_snake_case"] = "snake_case",
            ["snake_case"] = "lower_snake_case",
            ["lower_snake_case"] = "lower_snake_case",
            ["kebab_case"] = "kebab_case",
            ["dot_case"] = "dot_case",
            ["alternating_case"] = "alternating_case",
            ["reverse_case"] = "reverse_case"
        };

        /// <summary>
        /// Returns the trimmed text of a payload value. A missing key, a null value or
        /// whitespace-only text yields the fallback, so "" never overrides a default.
        /// </summary>
        private static string GetString(IDictionary<string, object?>? payload, string key, string fallback)
        {
            if (payload != null && payload.TryGetValue(key, out var v) && v != null)
            {
                string s = TurkishText.ToUnicode(v).Trim();
                if (!string.IsNullOrEmpty(s)) return s;
            }
            return fallback;
        }

        /// <summary>
        /// Like GetString, but without trimming and without treating empty text as missing. An
        /// explicit "" is returned as "".
        /// </summary>
        private static string GetRawString(IDictionary<string, object?>? payload, string key, string fallback)
        {
            if (payload != null && payload.TryGetValue(key, out var v) && v != null)
                return TurkishText.ToUnicode(v);
            return fallback;
        }

        /// <summary>
        /// A missing or null value gives defaultTrue. Only "0" or "false" (any letter case) count
        /// as false, so "no" or "off" still read as true.
        /// </summary>
        private static bool GetParamNotZero(IDictionary<string, object?>? payload, string key, bool defaultTrue = true)
        {
            if (payload == null || !payload.TryGetValue(key, out var v) || v == null) return defaultTrue;
            if (v is bool b) return b;
            string t = TurkishText.ToUnicode(v).Trim();
            return !string.Equals(t, "0", StringComparison.Ordinal) && !string.Equals(t, "false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing or null value is false. Only a bool true, "1" or "true" (any letter case)
        /// count as true, so "yes" reads as false.
        /// </summary>
        private static bool GetParamIsOne(IDictionary<string, object?>? payload, string key)
        {
            if (payload == null || !payload.TryGetValue(key, out var v) || v == null) return false;
            if (v is bool b) return b;
            string t = TurkishText.ToUnicode(v).Trim();
            return string.Equals(t, "1", StringComparison.Ordinal) || string.Equals(t, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the settings deck HTML. Its data-prm-key fields (scope, target_notes,
        /// target_rooms, target_views, target_sheets, case_mode, find_replace, turkish_locale,
        /// trim_spaces) are the keys ExecuteStudioAction reads. The buttons send the
        /// refresh_preview, load_sample and run actions. The defaults preselect a scope radio, the
        /// mode option, the Turkish checkbox and the sample text.
        /// </summary>
        public static string GetStudioDeckHtml(
            string initScope = "selected",
            string initMode = "capitalize",
            bool initTr = true,
            string initSample = "Ofis 101 - (istanbul) kuzey kanadı")
        {
            // Wraps the given SVG inner markup in a 13-pixel stroke icon that inherits the text
            // colour and is hidden from screen readers.
            string CapSvg(string pathD)
            {
                return "<svg width='13' height='13' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2' stroke-linecap='round' stroke-linejoin='round' style='vertical-align:-2px;margin-right:5px;flex-shrink:0' aria-hidden='true'>" + pathD + "</svg>";
            }

            // Thirteen value/label pairs for the mode dropdown. The values are the case_mode
            // inputs that ExecuteStudioAction maps through CaseMap.
            var caseModes = new[]
            {
                ("capitalize", "İlk Harf Büyük (Capitalize)"),
                ("title_case", "Başlık Düzeni (Title Case)"),
                ("all_caps", "BÜYÜK HARF (ALL CAPS - Türkçe İ/I)"),
                ("lowercase", "küçük harf (lowercase)"),
                ("sentence_case", "Cümle düzeni (Sentence case)"),
                ("pascal_case", "DeveDüzeni / PascalCase (OdaDetayPlanı)"),
                ("camel_case", "küçükDeveDüzeni / camelCase (odaDetayPlanı)"),
                ("upper_snake_case", "ALT_CIZGI_DUZENI (UPPER_SNAKE_CASE)"),
                ("snake_case", "alt_cizgi_duzeni (snake_case)"),
                ("kebab_case", "tire-duzeni (kebab-case)"),
                ("dot_case", "nokta.duzeni (dot.case)"),
                ("alternating_case", "aLtErNaTiNg cAsE"),
                ("reverse_case", "tERS hARF dÜZENİ (Reverse Case)")
            };
            var sb = new System.Text.StringBuilder();
            foreach (var (v, label) in caseModes)
            {
                // The option marked selected is the one whose value equals initMode exactly,
                // compared ordinally. An unmatched initMode leaves the browser's first option,
                // "capitalize", shown.
                string sel = string.Equals(v, initMode, StringComparison.Ordinal) ? " selected='selected'" : string.Empty;
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "<option value='{0}'{2}>{1}</option>", v, label, sel);
            }

            string icPinSvg = CapSvg("<circle cx='12' cy='12' r='10'/><circle cx='12' cy='12' r='3'/>");
            string icRectSvg = CapSvg("<rect x='3' y='3' width='18' height='18' rx='2'/><line x1='3' y1='9' x2='21' y2='9'/>");
            string icGlobeSvg = CapSvg("<circle cx='12' cy='12' r='10'/><line x1='2' y1='12' x2='22' y2='12'/><path d='M12 2a15.3 15.3 0 0 1 4 10 15.3 15.3 0 0 1-4 10 15.3 15.3 0 0 1-4-10 15.3 15.3 0 0 1 4-10z'/>");
            string icDocSvg = CapSvg("<path d='M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z'/><polyline points='14 2 14 8 20 8'/><line x1='8' y1='13' x2='16' y2='13'/><line x1='8' y1='17' x2='14' y2='17'/>");
            string icIndSvg = CapSvg("<path d='M3 21h18'/><path d='M5 21V5a2 2 0 0 1 2-2h10a2 2 0 0 1 2 2v16'/><circle cx='14' cy='12' r='1'/>");
            string icLayoutSvg = CapSvg("<rect x='3' y='4' width='18' height='16' rx='2'/><line x1='7' y1='9' x2='17' y2='9'/><line x1='7' y1='13' x2='13' y2='13'/>");
            string icBrushSvg = CapSvg("<path d='M5 8l6 6'/><path d='M4 14l6-6 2-3'/><path d='M2 5h12'/><path d='M7 2h1'/><path d='M22 22l-5-10-5 10'/><path d='M14 18h6'/>");
            string icTrashSvg = CapSvg("<path d='M3 6h18'/><path d='M8 6V4h8v2'/><path d='M19 6l-1 14H6L5 6'/>");
            string icBeakerSvg = CapSvg("<path d='M9 3h6'/><path d='M10 3v6l-5 9a2 2 0 0 0 1.7 3h10.6a2 2 0 0 0 1.7-3l-5-9V3'/>");
            string icRefreshSvg = CapSvg("<polyline points='23 4 23 10 17 10'/><path d='M20.49 15a9 9 0 1 1-2.12-9.36L23 10'/>");
            string icCsvSvg = CapSvg("<path d='M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4'/><polyline points='7 10 12 15 17 10'/><line x1='12' y1='15' x2='12' y2='3'/>");
            string icPlaySvg = CapSvg("<polygon points='5 3 19 12 5 21 5 3'/>");
            string icTextSvg = CapSvg("<polyline points='4 7 4 4 20 4 20 7'/><line x1='9' y1='20' x2='15' y2='20'/><line x1='12' y1='4' x2='12' y2='20'/>");

            string sectionCaps =
                "<div class='prm-sbox'><h4>1. " + icPinSvg + "Kapsam, Hedef Metin Kategorileri &amp; 13 Harf Dönüşüm Modu</h4>" +
                "<div class='prm-row' style='margin-bottom:6px;'>" +
                "<label class='prm-pill'><input type='radio' name='capScope' data-prm-key='scope' value='selected'" + (initScope == "selected" ? " checked='checked'" : "") + " onchange=\"triggerVeltavexToolAction('capitalizer','refresh_preview')\"/> " + icPinSvg + "Seçili Elemanlar (Selected)</label>" +
                "<label class='prm-pill'><input type='radio' name='capScope' data-prm-key='scope' value='current_view'" + (initScope == "current_view" ? " checked='checked'" : "") + " onchange=\"triggerVeltavexToolAction('capitalizer','refresh_preview')\"/> " + icRectSvg + "Aktif Görünüm (Current View)</label>" +
                "<label class='prm-pill'><input type='radio' name='capScope' data-prm-key='scope' value='all'" + (initScope == "all" ? " checked='checked'" : "") + " onchange=\"triggerVeltavexToolAction('capitalizer','refresh_preview')\"/> " + icGlobeSvg + "Tüm Proje (Entire Project)</label>" +
                "</div>" +
                "<div class='prm-row'><label class='prm-pill'><input type='checkbox' data-prm-key='target_notes' checked='checked' onchange='if(window.__prmCapPreview)window.__prmCapPreview();'/> " + icDocSvg + "Text Notes (RichText Korumalı)</label>" +
                "<label class='prm-pill'><input type='checkbox' data-prm-key='target_rooms' onchange='if(window.__prmCapPreview)window.__prmCapPreview();'/> " + icIndSvg + "Room Names (Oda Adları)</label>" +
                "<label class='prm-pill'><input type='checkbox' data-prm-key='target_views' onchange='if(window.__prmCapPreview)window.__prmCapPreview();'/> " + icRectSvg + "View Names (Görünüş Adları)</label>" +
                "<label class='prm-pill'><input type='checkbox' data-prm-key='target_sheets' onchange='if(window.__prmCapPreview)window.__prmCapPreview();'/> " + icLayoutSvg + "Sheet Names (Pafta Adları)</label></div>" +
                "<div class='prm-grid2' style='margin-top:6px;'>" +
                "<div><label>Harf Düzeni (13 Case Modes)</label><select id='prmCapModeSel' data-prm-key='case_mode' onchange='if(window.__prmCapPreview)window.__prmCapPreview();'>" + sb + "</select></div>" +
                "<div><label>Bul -> Değiştir (Opsiyonel: Bul|Değiştir)</label><input type='text' id='prmCapFindRepl' data-prm-key='find_replace' placeholder='Örn: YATAK ODASI|EBEVEYN YATAK ODASI' oninput='if(window.__prmCapPreview)window.__prmCapPreview();'/></div></div>" +
                "<div class='prm-row' style='margin-top:6px;'><label class='prm-pill'><input type='checkbox' id='prmCapTrChk' data-prm-key='turkish_locale'" + (initTr ? " checked='checked'" : "") + " onchange='if(window.__prmCapPreview)window.__prmCapPreview();'/> " + icBrushSvg + "Türkçe İ / I / ı / i Dönüşüm Kuralları (tr-TR)</label>" +
                "<label class='prm-pill'><input type='checkbox' id='prmCapTrimChk' data-prm-key='trim_spaces' checked='checked' onchange='if(window.__prmCapPreview)window.__prmCapPreview();'/> " + icTrashSvg + "Çift Boşlukları Temizle</label></div></div>" +

                "<div class='prm-sbox'><h4>2. " + icBeakerSvg + "Canlı Örnek Önizleme Kutusu (Modeli Değiştirmeden Test Edin)</h4>" +
                "<div style='display:flex;gap:6px;margin-bottom:6px;'><input type='text' id='prmCapSampleIn' data-prm-key='sample_input' value='" + EscapeHtml(initSample) + "' oninput='if(window.__prmCapPreview)window.__prmCapPreview();' style='flex:1;'/><button type='button' class='prm-btn' onclick=\"triggerVeltavexToolAction('capitalizer','load_sample')\">" + icDocSvg + "Modelden Örnek Yükle</button></div>" +
                "<div style='background:#EFF6FF;border:1px solid #BFDBFE;border-radius:6px;padding:7px 10px;font-size:12px;'><span style='font-size:10px;font-weight:800;color:#1763AB;display:block;'>ÖNİZLEME ÇIKTISI (EXAMPLE OUTPUT)</span><strong id='prmCapSampleOut' style='color:#0F172A;'>" + EscapeHtml(initSample) + "</strong></div>" +
                "<script>" +
                "window.__prmCapTransformJs=function(raw,mode,isTr,findRepl,trimSp){var s=String(raw||'');if(!s)return s;var fr=String(findRepl||'').trim();if(fr.indexOf('|')>-1){var idx=fr.indexOf('|');var fk=fr.slice(0,idx),rv=fr.slice(idx+1);if(fk)s=s.split(fk).join(rv);}if(trimSp)s=s.replace(/[ \\t]{2,}/g,' ').trim();function up(t){return isTr?String(t).replace(/i/g,'\\u0130').replace(/\\u0131/g,'I').toUpperCase():String(t).replace(/\\u0131/g,'I').toUpperCase();}function lo(t){return isTr?String(t).replace(/\\u0130/g,'i').replace(/I/g,'\\u0131').toLowerCase():String(t).replace(/\\u0130/g,'i').toLowerCase();}function isL(ch){return up(ch)!==lo(ch);}function capW(w){if(!w)return w;var p=0;while(p<w.length&&!isL(w.charAt(p)))p++;if(p>=w.length)return lo(w);return lo(w.slice(0,p))+up(w.charAt(p))+lo(w.slice(p+1));}var m=String(mode||'capitalize').toLowerCase();if(m==='upper'||m==='all_caps')return up(s);if(m==='lower'||m==='lowercase')return lo(s);if(m==='capitalize'){var p0=0;while(p0<s.length&&!isL(s.charAt(p0)))p0++;return p0>=s.length?lo(s):(lo(s.slice(0,p0))+up(s.charAt(p0))+lo(s.slice(p0+1)));}if(m==='title'||m==='title_case'){var arts={a:1,an:1,the:1,and:1,but:1,or:1,'for':1,nor:1,on:1,at:1,to:1,from:1,by:1,'in':1};var ws=s.split(' ');for(var i=0;i<ws.length;i++){var cw=lo(ws[i]).replace(/^[(\\[{\"'\\u00ab\\u201c]+|[)\\]}\"'\\u00bb\\u201d.,;:!?]+$/g,'');ws[i]=(i>0&&arts[cw])?lo(ws[i]):capW(ws[i]);}return ws.join(' ');}if(m==='sentence'||m==='sentence_case'){var out='',st=true;for(var j=0;j<s.length;j++){var c=s.charAt(j);if(isL(c)){out+=st?up(c):lo(c);st=false;}else{out+=c;if('.?!'.indexOf(c)>-1&&j+1<s.length&&/\\s/.test(s.charAt(j+1)))st=true;}}return out;}var cleanW=s.replace(/[-_.]+/g,' ').trim().split(/\\s+/).filter(Boolean);if(m==='upper_snake_case')return cleanW.map(up).join('_');if(m==='snake_case'||m==='lower_snake_case')return cleanW.map(lo).join('_');if(m==='kebab_case')return cleanW.map(lo).join('-');if(m==='dot_case')return cleanW.map(lo).join('.');if(m==='pascal_case')return cleanW.map(capW).join('');if(m==='camel_case'||m==='lower_camel_case')return cleanW.length?(lo(cleanW[0])+cleanW.slice(1).map(capW).join('')):'';if(m==='alternating_case'){var ao='';for(var a=0;a<s.length;a++)ao+=(a%2===1)?up(s.charAt(a)):lo(s.charAt(a));return ao;}if(m==='reverse_case'){var ro='';for(var r=0;r<s.length;r++){var rc=s.charAt(r);ro+=(rc===up(rc)&&rc!==lo(rc))?lo(rc):up(rc);}return ro;}return up(s);};" +
                "window.__prmCapPreview=function(){var m=(document.getElementById('prmCapModeSel')||{}).value||'capitalize';var fr=(document.getElementById('prmCapFindRepl')||{}).value||'';var isTr=!document.getElementById('prmCapTrChk')||document.getElementById('prmCapTrChk').checked;var trSp=!document.getElementById('prmCapTrimChk')||document.getElementById('prmCapTrimChk').checked;var sin=document.getElementById('prmCapSampleIn'),sout=document.getElementById('prmCapSampleOut');if(sin&&sout)sout.textContent=window.__prmCapTransformJs(sin.value,m,isTr,fr,trSp);var chkNotes=document.querySelector('[data-prm-key=\"target_notes\"]');var chkRooms=document.querySelector('[data-prm-key=\"target_rooms\"]');var chkViews=document.querySelector('[data-prm-key=\"target_views\"]');var chkSheets=document.querySelector('[data-prm-key=\"target_sheets\"]');var catOn={TextNote:!chkNotes||chkNotes.checked,Room:!chkRooms||chkRooms.checked,View:!chkViews||chkViews.checked,Sheet:!chkSheets||chkSheets.checked};var rows=document.querySelectorAll('tr.cap-row');for(var i=0;i<rows.length;i++){var bf=rows[i].getAttribute('data-before')||'';var cat=rows[i].getAttribute('data-category')||'TextNote';var af=window.__prmCapTransformJs(bf,m,isTr,fr,trSp);rows[i].setAttribute('data-after',af);var ca=rows[i].querySelector('.cap-col-after strong');if(ca)ca.textContent=af;var chg=(bf!==af);var isActive=(cat in catOn)?catOn[cat]:true;var stTxt=!isActive?'Önizleme (Hedef Kapalı)':(chg?'Will Format':'Unchanged');rows[i].setAttribute('data-status',stTxt);var cs=rows[i].querySelector('.cap-col-status span');if(cs){cs.textContent=stTxt;cs.style.background=!isActive?'#F1F5F9':(chg?'#EFF6FF':'#ECFDF5');cs.style.color=!isActive?'#475569':(chg?'#1763AB':'#047857');}if(rows[i].classList.contains('active-row')){var ia=document.getElementById('capInspAfter');if(ia)ia.textContent=af;}}};window.addEventListener('DOMContentLoaded',function(){setTimeout(function(){if(window.__prmCapPreview)window.__prmCapPreview();},100);});" +
                "</script></div>";

            // The CSV button here saves the table already on the page through a page-side
            // function. The server's export_csv action is not triggered by this deck.
            string actionBtns =
                "<button type='button' class='prm-btn' onclick=\"triggerVeltavexToolAction('capitalizer','refresh_preview')\">" + icRefreshSvg + "Kapsamı Yenile / Önizle</button>" +
                "<button type='button' class='prm-btn' onclick='window.exportVeltavexTableCsv(\"Capitalizer_Preview.csv\")'>" + icCsvSvg + "CSV İndir</button>" +
                "<button type='button' class='prm-btn primary' onclick=\"triggerVeltavexToolAction('capitalizer','run')\">" + icPlaySvg + "Seçili Metin ve İsimleri Dönüştür (Standardize Text)</button>";
            // The deck is tagged data-prm-tool='capitalizer', which is also the tool name its
            // buttons pass to triggerVeltavexToolAction.
            return "<section class='prm-deck' data-prm-tool='capitalizer'><div class='prm-deck-head'><div><div class='prm-deck-title'>" + icTextSvg + "Türkçe Duyarlı (İ/I, Ş, Ğ, Ü, Ö, Ç) 13-Modlu Metin, Oda, Görünüm ve Pafta Harf Düzeni Stüdyosu (Capitalizer)</div><div class='prm-deck-sub'>Seçili, aktif görünümdeki veya tüm projedeki Text Note (zengin metin biçimlendirmesini koruyarak), Oda İsimleri, Görünüş İsimleri ve Pafta Başlıklarını Türkçe karakter kurallarına göre 13 farklı harf düzenine dönüştürür.</div></div></div>" +
                "<div class='prm-deck-body'>" + sectionCaps + "</div><div class='prm-deck-actions'>" + actionBtns + "</div></section>";
        }

        /// <summary>
        /// Escapes text for use in element content and in quoted attributes. "&amp;" is replaced
        /// first so the entities added afterwards are not escaped again. Null becomes empty. For
        /// example, a&lt;b'c becomes a&amp;lt;b&amp;#39;c.
        /// </summary>
        internal static string EscapeHtml(string val)
        {
            return (val ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&#39;").Replace("\"", "&quot;");
        }
    }
}
