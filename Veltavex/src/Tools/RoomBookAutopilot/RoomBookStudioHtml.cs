/*
 * Builds one self-contained HTML page for choosing rooms, setting sheet and view options and
 * previewing how views are packed on a sheet. RenderStudioHtml first normalises the candidate
 * rooms, the draft sheet plans and the options, and reads optional UI context such as language,
 * theme, document title and dropdown lists. It then writes the same data twice: once as escaped
 * markup (KPI cards, settings panel, room rows, an SVG blueprint) and once as a JSON state object
 * assigned to __RB_STATE inside the page's script. The embedded script reads that state at load,
 * takes over the selection, filtering, paging and drag-and-drop layout, and renders the blueprint
 * again from the plan data. The private helpers escape option and checkbox markup, draw the SVG,
 * map slot keys to labels and read loosely typed context values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.RoomBookAutopilot
{
    /// <summary>
    /// Sheet &amp; Room Book Autopilot studio HTML page (room table, settings, layout preview).
    /// </summary>
    public static class RoomBookStudioHtml
    {
        /// <summary>
        /// Returns the whole document as one string; nothing is written to disk. Every input may be
        /// null: candidates and plans fall back to empty sequences, options to defaults and
        /// uiContext to built-in defaults for every value. The work runs in two phases. Data is
        /// prepared and serialised first, and the table rows are built into a separate builder.
        /// Only after that is the final document assembled in page order, with the rows spliced
        /// into the tbody.
        /// </summary>
        public static string RenderStudioHtml(
            IEnumerable<RoomBookCandidate> candidates,
            IReadOnlyList<RoomSheetPlanDto> plans,
            RoomBookOptions opts,
            IDictionary<string, object> uiContext = null)
        {
            // Replacing a null options object here means every later opts.* read, including
            // ViewScale, Scope and the template names, works on defaults instead of throwing.
            opts = opts ?? new RoomBookOptions();

            // Rooms with a null entry or a RoomId of zero or less are dropped before any counting.
            // They get no row, no fingerprint and no KPI contribution. The query is materialised
            // once because the list is enumerated many times below.
            var list = (candidates ?? Enumerable.Empty<RoomBookCandidate>()).Where(c => c != null && c.RoomId > 0).ToList();
            var planList = plans ?? Array.Empty<RoomSheetPlanDto>();
            // Maps a room id to its draft plan so each table row can show its sheet number, scale
            // and status. When two plans share a RoomId, the ContainsKey guard keeps the first
            // one. For example, two plans for room 42 leave the earlier plan's sheet number in
            // that room's row.
            var planByRoom = new Dictionary<long, RoomSheetPlanDto>();
            foreach (var p in planList)
            {
                // Null plans and plans with a non-positive RoomId are left out of this lookup, but
                // they stay in planList and still count towards the Planned Sheets KPI.
                if (p == null || p.RoomId <= 0) continue;
                if (!planByRoom.ContainsKey(p.RoomId)) planByRoom[p.RoomId] = p;
            }

            // Any value other than "en", compared case-insensitively, collapses to Turkish. So
            // "EN" gives "en", while "de", an empty string or a missing key all give "tr". The en
            // flag then picks every server-rendered label below.
            var lang = ReadContextString(uiContext, "lang", "tr").ToLowerInvariant() == "en" ? "en" : "tr";
            var en = lang == "en";
            var dark = ReadContextBool(uiContext, "dark", false);
            // The snake_case key wins and the camelCase key is only the fallback. With neither
            // present the key is empty, and that empty string is sent back in each posted action
            // as doc_key.
            var docKey = ReadContextString(uiContext, "doc_key", ReadContextString(uiContext, "docKey", string.Empty));
            // The default title follows the chosen language. Because ReadContextString treats an
            // empty string as missing, a doc_title of "" still shows the default.
            var docTitle = ReadContextString(uiContext, "doc_title", ReadContextString(uiContext, "docTitle", en ? "Active Revit Document" : "Aktif Revit Belgesi"));
            // Unlike the helpers below, this lookup uses the dictionary's own key comparer rather
            // than a case-insensitive scan. A value that is not an IDictionary<string, object>
            // becomes null, and the state object then carries an empty dictionary instead.
            var uiState = uiContext != null && uiContext.TryGetValue("ui_state", out var usObj) ? usObj as IDictionary<string, object> : null;
            // The value may arrive as a number or a string; it is converted with the invariant
            // culture so a long id such as 12345 becomes "12345" without group separators.
            var lastCreatedSheetId = uiContext != null && uiContext.TryGetValue("last_created_sheet_id", out var lsv) && lsv != null
                ? Convert.ToString(lsv, CultureInfo.InvariantCulture) ?? string.Empty
                : string.Empty;
            // The parse result is ignored on purpose: text that is not an integer leaves
            // lastCreatedId at 0, and the state then carries an empty last_created_sheet_id. For
            // example, "abc" gives 0 and then "", while "12345" is sent as "12345".
            long.TryParse(lastCreatedSheetId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lastCreatedId);

            // Both the snake_case and camelCase keys are read. When the context supplies no title
            // block names, two built-in entries are offered so the TitleBlock dropdown is never
            // limited to the Auto option.
            var titleBlocks = ReadContextList(uiContext, "title_blocks", "titleBlocks");
            if (titleBlocks.Count == 0) { titleBlocks.Add("A1 Metrik Antet (841x594 mm)"); titleBlocks.Add("A3 Mahal Föyü Anteti (420x297 mm)"); }
            // Template lists have no built-in defaults. When one is empty, its dropdown holds only
            // the "None" entry with an empty value.
            var planTemplates = ReadContextList(uiContext, "plan_templates", "planTemplates");
            var ceilingTemplates = ReadContextList(uiContext, "ceiling_templates", "ceilingTemplates");
            var elevationTemplates = ReadContextList(uiContext, "elevation_templates", "elevationTemplates");
            var levels = ReadContextList(uiContext, "levels", "levelNames");
            // Without a level list in the context, levels are derived from the rooms: trimmed,
            // blanks dropped, deduplicated and sorted case-insensitively. For example, "Zemin
            // Kat", " zemin kat " and "1. Kat" become "1. Kat" and "Zemin Kat", with the first
            // spelling of a duplicate kept.
            if (levels.Count == 0)
                levels = list.Select(c => (c.LevelName ?? string.Empty).Trim()).Where(l => !string.IsNullOrEmpty(l)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(l => l, StringComparer.OrdinalIgnoreCase).ToList();

            // Duplicate ids collapse in the set. Ids that match no candidate stay in the set and
            // are sent back in selected_ids, but they do not raise the Selected Rooms count.
            var planSet = new HashSet<long>((opts.SelectedIds ?? new List<long>()));
            int totalCount = list.Count;
            // A room counts as wet if its own flag is set or the name and department rule says so.
            // The same OR test marks each row and each serialised candidate, so the KPI, the row
            // tags and the Select Wet Areas button agree.
            int wetCount = list.Count(c => c.IsWetArea || RoomBookRules.IsWetAreaRoom(c.RoomName, c.Department));
            int selectedCount = list.Count(c => planSet.Contains(c.RoomId));
            // The preview needs a plan that actually has slots. The first non-null plan with at
            // least one slot is used as is.
            var sample = planList.FirstOrDefault(p => p != null && p.Slots.Count > 0);
            if (sample == null)
            {
                // With no usable plan, a layout is computed on the spot for the first remaining
                // room. It uses an 841 by 594 mm sheet, which is also the fallback sheet size in
                // RenderPlanSvg and in the client script.
                if (list.Count > 0)
                {
                    var c0 = list[0];
                    sample = RoomBookRules.ComputeSheetPackingLayout(c0, opts, 841, 594, 180, 15);
                }
                else
                {
                    // With no rooms at all, a fixed demonstration wet room with RoomId 0 is laid
                    // out instead. This lets the blueprint and default_plan still show a full set
                    // of slots on an empty model.
                    sample = RoomBookRules.ComputeSheetPackingLayout(new RoomBookCandidate { RoomId = 0, RoomNumber = "101", RoomName = "ISLAK HACİM", LevelName = "ZEMİN KAT", AreaM2 = 12.5, VolumeM3 = 35, WidthMm = 4000, DepthMm = 3200, HeightMm = 2800, FloorFinish = "SERAMİK", WallFinish = "FAYANS", CeilingFinish = "NEM DAYANIMLI ALÇIPAN", BaseFinish = "SERAMİK SÜPÜRGELİK", IsPlacedAndBounded = true, IsWetArea = true }, opts, 841, 594, 180, 15);
                }
            }

            // candList mirrors the visible rows in the same order. fpMap is keyed by the room id
            // string with ordinal comparison, so it matches the string ids that the client sends
            // back.
            var candList = new List<Dictionary<string, object>>(list.Count);
            var fpMap = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var c in list)
            {
                var rid = c.RoomId.ToString(CultureInfo.InvariantCulture);
                // A blank stored fingerprint is replaced by one computed from the room. Every room
                // id in the map therefore carries a value, which the client returns unchanged as
                // preview_fingerprints.
                var fp = string.IsNullOrWhiteSpace(c.Fingerprint) ? RoomBookRules.ComputeRoomFingerprint(c) : c.Fingerprint;
                // If two candidates share a RoomId, the later one's fingerprint overwrites the
                // earlier, while candList keeps both entries.
                fpMap[rid] = fp;
                bool isWet = c.IsWetArea || RoomBookRules.IsWetAreaRoom(c.RoomName, c.Department);
                // The snake_case keys are what the script reads. room_id is a string so it
                // compares equal to checkbox data-room-id values, and is_wet_area drives the
                // Select Wet Areas button. Numbers are rounded for display: an area of 12.3456
                // becomes 12.35 and a width of 4000.04 becomes 4000.0.
                candList.Add(new Dictionary<string, object>
                {
                    ["room_id"] = rid,
                    ["unique_id"] = c.UniqueId ?? string.Empty,
                    ["room_number"] = c.RoomNumber ?? string.Empty,
                    ["room_name"] = c.RoomName ?? string.Empty,
                    ["department"] = c.Department ?? string.Empty,
                    ["level_name"] = c.LevelName ?? string.Empty,
                    ["area_m2"] = Math.Round(c.AreaM2, 2),
                    ["volume_m3"] = Math.Round(c.VolumeM3, 2),
                    ["width_mm"] = Math.Round(c.WidthMm, 1),
                    ["depth_mm"] = Math.Round(c.DepthMm, 1),
                    ["height_mm"] = Math.Round(c.HeightMm, 1),
                    ["floor_finish"] = c.FloorFinish ?? string.Empty,
                    ["wall_finish"] = c.WallFinish ?? string.Empty,
                    ["ceiling_finish"] = c.CeilingFinish ?? string.Empty,
                    ["base_finish"] = c.BaseFinish ?? string.Empty,
                    ["is_wet_area"] = isWet,
                    ["fingerprint"] = fp,
                });
            }

            // Every non-null plan is serialised, including any with a non-positive RoomId that
            // planByRoom skipped. The client replaces this list when a reply carries new plans.
            var planList2 = new List<Dictionary<string, object>>(planList.Count);
            foreach (var p in planList)
            {
                if (p != null) planList2.Add(SerializePlanDto(p));
            }

            // Options go through the shared dictionary form. The client reads slot_overrides from
            // it when present and starts its override map from those entries.
            var optsDict = RoomBookRules.OptionsToDictionary(opts);
            // Selected ids are sent as invariant-culture strings because the script keys its
            // selection map and compares plan room ids as strings.
            optsDict["selected_ids"] = planSet.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToList();

            // This is the single object the script starts from. It holds the language, the
            // document key and title, the options, the candidates, the plans, default_plan (the
            // sample used when no plan matches), the fingerprints, the saved ui_state and the last
            // created sheet id.
            var stateDict = new Dictionary<string, object>
            {
                ["lang"] = lang,
                ["doc_key"] = docKey,
                ["doc_title"] = docTitle,
                ["options"] = optsDict,
                ["candidates"] = candList,
                ["plans"] = planList2,
                ["default_plan"] = SerializePlanDto(sample),
                ["fingerprints"] = fpMap,
                ["ui_state"] = uiState ?? new Dictionary<string, object>(StringComparer.Ordinal),
                ["last_created_sheet_id"] = lastCreatedId > 0 ? lastCreatedId.ToString(CultureInfo.InvariantCulture) : string.Empty,
            };
            // The JSON is inlined inside a script element, so any "</" in room names or titles is
            // written as "<\/". A value containing "</script>" therefore cannot close the block
            // early. The backslash is a valid JSON escape, so the value parses back to the same
            // text.
            var stateJson = Json.Serialize(stateDict, false).Replace("</", "<\\/");

            // The row markup is built first into its own builder and spliced into the tbody later,
            // so this loop can reuse the per-room lookups while the outer document is still being
            // assembled.
            var sb = new StringBuilder();
            foreach (var c in list)
            {
                var rid = c.RoomId.ToString(CultureInfo.InvariantCulture);
                bool planned = planSet.Contains(c.RoomId);
                bool isWet = c.IsWetArea || RoomBookRules.IsWetAreaRoom(c.RoomName, c.Department);
                // A row without a draft plan shows "-" for the sheet, the option scale and PASS.
                // That is the same status the badge logic treats as its default.
                planByRoom.TryGetValue(c.RoomId, out var draftPlan);
                string sheetNum = draftPlan != null && !string.IsNullOrEmpty(draftPlan.SheetNumber) ? draftPlan.SheetNumber : "-";
                // For example, a plan with EffectiveScale 100 shows "1:100" even if the options
                // ask for 1:50, while a room with no plan shows the option scale.
                string scaleCell = draftPlan != null ? $"1:{draftPlan.EffectiveScale}" : $"1:{opts.ViewScale}";
                string st = draftPlan != null ? draftPlan.Status : "PASS";
                // Only the exact strings WARN and SKIP get their own badge class; PASS and any
                // other status value fall through to the pass style.
                string bcls = st == "WARN" ? "rb-badge-warn" : st == "SKIP" ? "rb-badge-skip" : "rb-badge-pass";
                string wetTag = isWet
                    ? (en ? "<span class=\"rb-tag rb-tag-wet\">WET</span>" : "<span class=\"rb-tag rb-tag-wet\">ISLAK</span>")
                    : (en ? "<span class=\"rb-tag\">GEN</span>" : "<span class=\"rb-tag\">GENEL</span>");
                // Room number, name, level, department, floor, wall and ceiling finishes and the
                // sheet number are joined and folded to ASCII for the row's data-search attribute.
                // The client folds the typed query the same way and does a substring match, so
                // typing "islak" finds "ISLAK HACİM". C# concatenation turns null fields into
                // empty text.
                var searchBlob = TurkishText.TrAsciiFold(c.RoomNumber + " " + c.RoomName + " " + c.LevelName + " " + c.Department + " " + c.FloorFinish + " " + c.WallFinish + " " + c.CeilingFinish + " " + sheetNum);

                // data-room-id, data-wet and data-level are what filterTable reads to apply the
                // search, the wet-only scope and the level filter. data-wet holds "1" or "0".
                // Attribute values go through the attribute escaper and text cells through the
                // HTML escaper.
                sb.Append("<tr class=\"rb-row\" data-room-id=\"").Append(TurkishText.HtmlAttrEscape(rid)).Append("\" data-search=\"")
                  .Append(TurkishText.HtmlAttrEscape(searchBlob)).Append("\" data-wet=\"").Append(isWet ? "1" : "0").Append("\" data-level=\"")
                  .Append(TurkishText.HtmlAttrEscape(c.LevelName ?? string.Empty)).Append("\">");
                // The checkbox starts ticked for rooms in the selected id set. At load the script
                // copies every ticked box into its own selection map, which then enables the
                // Generate button.
                sb.Append("<td class=\"rb-col-chk\"><input type=\"checkbox\" class=\"rb-row-chk\" data-room-id=\"").Append(TurkishText.HtmlAttrEscape(rid)).Append("\"").Append(planned ? " checked" : string.Empty).Append(" /></td>");
                sb.Append("<td class=\"rb-mono\">").Append(PyText.HtmlEscape(c.RoomNumber ?? string.Empty)).Append("</td>");
                // Missing finishes are shown as "-" in the subtitle line under the room name. The
                // wet or general tag is appended as markup after the escaped name.
                sb.Append("<td><div class=\"rb-room-title\">").Append(PyText.HtmlEscape(c.RoomName ?? string.Empty)).Append(" ").Append(wetTag).Append("</div><div class=\"rb-room-sub\">")
                  .Append(PyText.HtmlEscape(c.FloorFinish ?? "-")).Append(" / ").Append(PyText.HtmlEscape(c.WallFinish ?? "-")).Append("</div></td>");
                sb.Append("<td>").Append(PyText.HtmlEscape(c.LevelName ?? string.Empty)).Append("</td>");
                // The area uses the invariant culture with two decimals, so 12.5 is shown as
                // "12.50 m²" whatever the host culture is.
                sb.Append("<td class=\"rb-mono\">").Append(c.AreaM2.ToString("F2", CultureInfo.InvariantCulture)).Append(" m²</td>");
                sb.Append("<td class=\"rb-mono rb-cell-sheet\">").Append(PyText.HtmlEscape(sheetNum)).Append("</td>");
                sb.Append("<td class=\"rb-mono rb-cell-scale\">").Append(PyText.HtmlEscape(scaleCell)).Append("</td>");
                sb.Append("<td><span class=\"rb-badge ").Append(bcls).Append("\">").Append(PyText.HtmlEscape(st)).Append("</span></td>");
                sb.Append("</tr>\n");
            }
            // An empty room list gets one explanatory row spanning all eight columns: checkbox,
            // number, room, level, area, sheet, scale and status. This row has no rb-row class.
            if (list.Count == 0)
                sb.Append("<tr class=\"rb-empty-row\"><td colspan=\"8\">")
                  .Append(en ? "No placed and bounded rooms found in the active model." : "Aktif modelde yerleşik ve sınırlı mahal bulunamadı.")
                  .Append("</td></tr>");

            // The server-side SVG is only what shows before the script runs. Once wireDom calls
            // updateSelectionUi, renderSvgPreview replaces the host's content with a copy drawn
            // from the plan data.
            var svgPreview = RenderPlanSvg(sample);
            // The prm-dark class goes on both html and body because the stylesheet's dark
            // variables and dark SVG colours are keyed on either element.
            var bodyClass = dark ? "prm-dark" : string.Empty;
            var htmlClass = dark ? " class=\"prm-dark\"" : string.Empty;

            // 36 KB is only a starting capacity for the builder; a larger page grows it as usual.
            var html = new StringBuilder(36 * 1024);
            html.AppendLine("<!DOCTYPE html>");
            html.Append("<html lang=\"").Append(lang).Append("\"").Append(htmlClass).AppendLine(">");
            html.AppendLine("<head>");
            html.AppendLine("<meta charset=\"utf-8\" />");
            html.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" />");
            html.AppendLine("<title>Sheet &amp; Room Book Autopilot</title>");
            // The stylesheet and the script are inlined, so the page needs no other files to
            // render.
            html.AppendLine("<style>");
            html.AppendLine(BuildCss());
            html.AppendLine("</style>");
            html.AppendLine("</head>");
            html.Append("<body class=\"").Append(bodyClass).AppendLine("\">");
            html.AppendLine("<div class=\"rb-shell\">");
            // The hero header holds the brand, the language toggle, the Revit actions and the
            // export menu. The print stylesheet hides the actions.
            html.AppendLine("  <header class=\"rb-header rb-hero\">");
            html.AppendLine("    <div class=\"rb-brand\">");
            html.AppendLine("      <div class=\"rb-icon\" aria-hidden=\"true\">");
            html.AppendLine("        <svg width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\">");
            html.AppendLine("          <rect x=\"2\" y=\"3\" width=\"20\" height=\"18\" rx=\"2\"></rect>");
            html.AppendLine("          <line x1=\"16\" y1=\"3\" x2=\"16\" y2=\"21\"></line>");
            html.AppendLine("          <rect x=\"4.5\" y=\"5.5\" width=\"4.5\" height=\"4.5\"></rect>");
            html.AppendLine("          <rect x=\"10\" y=\"5.5\" width=\"4.5\" height=\"4.5\"></rect>");
            html.AppendLine("          <rect x=\"4.5\" y=\"12\" width=\"10\" height=\"6.5\"></rect>");
            html.AppendLine("        </svg>");
            html.AppendLine("      </div>");
            html.AppendLine("      <div>");
            html.AppendLine("        <div class=\"rb-title-row\">");
            html.AppendLine("          <h1 id=\"rbTitleText\">Sheet &amp; Room Book Autopilot</h1>");
            // Elements with a data-i18n key have their text swapped by the script's applyI18n when
            // the language is toggled, but only for keys in its dictionary. Other labels keep the
            // language they were rendered in.
            html.Append("          <span class=\"rb-pill\" data-i18n=\"hero_pill\">").Append(en ? "ROOM BOOK AUTOMATION" : "MAHAL FÖYÜ OTOMASYONU").AppendLine("</span>");
            html.AppendLine("        </div>");
            // The title may come from the host document's name, so it is escaped before it is
            // written as text.
            html.Append("        <div class=\"rb-subtitle\" id=\"rbDocTitle\">").Append(PyText.HtmlEscape(docTitle)).AppendLine("</div>");
            html.AppendLine("      </div>");
            html.AppendLine("    </div>");
            html.AppendLine("    <div class=\"rb-header-actions\">");
            // Toggling the language is done entirely in the page: it flips state.lang, relabels
            // the dictionary-backed elements and refreshes the command bar label, with no message
            // to the host.
            html.AppendLine("      <button type=\"button\" id=\"rbLangBtn\" class=\"rb-btn rb-btn-hero\">TR / EN</button>");
            // These buttons map to posted actions: Sync Revit Selection sends select_elements and
            // Open Sheet sends open_view. Open Sheet also carries the last created sheet id held
            // by the script.
            html.Append("      <button type=\"button\" id=\"rbSelectInRevitBtn\" class=\"rb-btn rb-btn-hero\" data-i18n=\"btn_pick_revit\">").Append(en ? "Sync Revit Selection" : "Revit Seçimini Al").AppendLine("</button>");
            html.Append("      <button type=\"button\" id=\"rbOpenSheetBtn\" class=\"rb-btn rb-btn-hero\" data-i18n=\"btn_open_sheet\">").Append(en ? "Open Sheet" : "Paftayı Aç").AppendLine("</button>");
            // A details/summary pair gives a drop-down with no script. The stylesheet removes the
            // marker and places the menu absolutely under the summary.
            html.AppendLine("      <details class=\"rb-export-dd\">");
            html.Append("        <summary class=\"rb-btn rb-btn-hero\" data-i18n=\"btn_exports\">").Append(en ? "Reports / Export" : "Rapor / Dışa Aktar").AppendLine("</summary>");
            html.AppendLine("        <div class=\"rb-export-menu\">");
            // The three export buttons post export_csv, export_xlsx and export_html_report. Each
            // payload holds the current options and selection as read at click time.
            html.Append("          <button type=\"button\" id=\"rbExportCsvBtn\" class=\"rb-btn rb-btn-ghost\" data-i18n=\"btn_export_csv\">").Append(en ? "Export CSV" : "CSV Dışa Aktar").AppendLine("</button>");
            html.Append("          <button type=\"button\" id=\"rbExportXlsxBtn\" class=\"rb-btn rb-btn-ghost\" data-i18n=\"btn_export_xlsx\">").Append(en ? "Export Excel (.xlsx)" : "Excel (.xlsx) Dışa Aktar").AppendLine("</button>");
            html.Append("          <button type=\"button\" id=\"rbExportHtmlReportBtn\" class=\"rb-btn rb-btn-ghost\" data-i18n=\"btn_export_html\">").Append(en ? "Printable HTML Report" : "Yazdırılabilir HTML Rapor").AppendLine("</button>");
            html.AppendLine("        </div>");
            html.AppendLine("      </details>");
            html.AppendLine("    </div>");
            html.AppendLine("  </header>");

            // The KPI values carry ids so the script can refresh some of them. Selected Rooms and
            // Scale follow the selection and the scale dropdown, and Planned Sheets follows plan
            // lists in host replies. Total and Wet keep their server values.
            html.AppendLine("  <section class=\"rb-kpis\">");
            html.Append("    <div class=\"rb-kpi\"><span class=\"rb-kpi-lbl\" data-i18n=\"kpi_total\">").Append(en ? "Total Rooms" : "Toplam Mahal").Append("</span><strong id=\"rbKpiTotal\">").Append(totalCount.ToString(CultureInfo.InvariantCulture)).AppendLine("</strong></div>");
            html.Append("    <div class=\"rb-kpi\"><span class=\"rb-kpi-lbl\" data-i18n=\"kpi_wet\">").Append(en ? "Wet Areas" : "Islak Hacim").Append("</span><strong id=\"rbKpiWet\">").Append(wetCount.ToString(CultureInfo.InvariantCulture)).AppendLine("</strong></div>");
            html.Append("    <div class=\"rb-kpi\"><span class=\"rb-kpi-lbl\" data-i18n=\"kpi_selected\">").Append(en ? "Selected Rooms" : "Seçili Mahal").Append("</span><strong id=\"rbKpiSelected\">").Append(selectedCount.ToString(CultureInfo.InvariantCulture)).AppendLine("</strong></div>");
            // This counts the raw plan list, not just plans whose room appears in the table.
            html.Append("    <div class=\"rb-kpi\"><span class=\"rb-kpi-lbl\" data-i18n=\"kpi_sheets\">").Append(en ? "Planned Sheets" : "Planlanan Pafta").Append("</span><strong id=\"rbKpiSheets\">").Append(planList.Count.ToString(CultureInfo.InvariantCulture)).AppendLine("</strong></div>");
            // The scale KPI shows the option scale here; updateSelectionUi later copies whatever
            // scale value the dropdown currently holds.
            html.Append("    <div class=\"rb-kpi\"><span class=\"rb-kpi-lbl\" data-i18n=\"kpi_scale\">").Append(en ? "Scale" : "Ölçek").Append("</span><strong id=\"rbKpiScale\">1:").Append(opts.ViewScale.ToString(CultureInfo.InvariantCulture)).AppendLine("</strong></div>");
            html.AppendLine("  </section>");
            // The banner starts as a hint and is overwritten by search filtering, slot swaps and
            // moves, layout resets and any message or detail in a host reply.
            html.Append("  <div id=\"rbStatusBanner\" class=\"rb-status\" data-i18n=\"status_init\">").Append(en ? "Select at least 1 room to preview or generate Room Book sheets." : "En az 1 mahal seçerek pafta üretimini başlatabilirsiniz.").AppendLine("</div>");
            html.AppendLine("  <div class=\"rb-workspace\">");
            html.AppendLine("    <aside class=\"rb-panel rb-config\">");
            // The settings panel controls are read by the script's collectOptions on each posted
            // action, so their ids must stay in step with the script.
            html.Append("      <h2 data-i18n=\"cfg_title\">").Append(en ? "Sheet &amp; View Settings" : "Pafta ve Görünüm Ayarları").AppendLine("</h2>");
            html.AppendLine("      <div class=\"rb-grid-2\">");
            html.Append("        <label class=\"rb-field\"><span data-i18n=\"lbl_scope\">").Append(en ? "Scope" : "Kapsam").AppendLine("</span>");
            html.AppendLine("          <select id=\"rbScope\">");
            // Scope values are fixed tokens. In the table, filterTable narrows rows only for
            // wet_areas_only and selected_rooms. For all_rooms and by_level it filters nothing by
            // scope, and the level dropdown filters separately. AppendOption compares
            // case-insensitively, so a Scope of "WET_AREAS_ONLY" still preselects the wet option.
            AppendOption(html, "all_rooms", en ? "All Placed Rooms" : "Tüm Yerleşik Mahaller", opts.Scope);
            AppendOption(html, "wet_areas_only", en ? "Wet Areas Only (WC/Bath/Kitchen)" : "Sadece Islak Hacimler (WC/Banyo/Mutfak)", opts.Scope);
            AppendOption(html, "selected_rooms", en ? "Selected Rooms Only" : "Sadece Seçili Mahaller", opts.Scope);
            AppendOption(html, "by_level", en ? "Filter by Level" : "Kat Bazlı Filtre", opts.Scope);
            html.AppendLine("          </select></label>");
            html.Append("        <label class=\"rb-field\"><span data-i18n=\"lbl_scale\">").Append(en ? "View Scale" : "Görünüm Ölçeği").AppendLine("</span>");
            html.AppendLine("          <select id=\"rbScale\">");
            // Each allowed scale becomes an option whose value is the bare number and whose label
            // carries the "1:" prefix. The current scale is compared as an invariant string, so
            // when ViewScale is not in the list no option carries selected and the browser shows
            // the first.
            foreach (var sc in RoomBookRules.ValidScales)
            {
                var scStr = sc.ToString(CultureInfo.InvariantCulture);
                AppendOption(html, scStr, "1:" + scStr, opts.ViewScale.ToString(CultureInfo.InvariantCulture));
            }
            html.AppendLine("          </select></label>");
            html.AppendLine("      </div>");
            html.AppendLine("      <div class=\"rb-grid-2\">");
            // The browser limits the field to 50 to 2000 in steps of 50. The script also turns an
            // empty, non-numeric or below-50 value into 250 before sending it.
            html.Append("        <label class=\"rb-field\"><span data-i18n=\"lbl_margin\">").Append(en ? "Crop Margin (mm)" : "Kırpma Payı (mm)").Append("</span><input id=\"rbCropMargin\" type=\"number\" min=\"50\" max=\"2000\" step=\"50\" value=\"");
            // The margin is shown as a whole number, so 237.6 mm appears as 238; the displayed
            // value is what the script sends back, not the unrounded option.
            html.Append(Math.Round(opts.CropMarginMm, 0).ToString(CultureInfo.InvariantCulture)).AppendLine("\" /></label>");
            // The prefix is written into an attribute, so it is attribute-escaped. The script
            // sends it back as typed, and an empty field stays empty rather than falling back.
            html.Append("        <label class=\"rb-field\"><span data-i18n=\"lbl_prefix\">").Append(en ? "Sheet Prefix" : "Pafta No Öneki").Append("</span><input id=\"rbPrefix\" type=\"text\" value=\"").Append(TurkishText.HtmlAttrEscape(opts.SheetNumberPrefix)).AppendLine("\" /></label>");
            html.AppendLine("      </div>");
            html.AppendLine("      <div class=\"rb-grid-2\">");
            html.Append("        <label class=\"rb-field\"><span data-i18n=\"lbl_start\">").Append(en ? "Start Number" : "Başlangıç Numarası").Append("</span><input id=\"rbStartNumber\" type=\"number\" min=\"1\" max=\"99999\" value=\"");
            // Zero or negative start numbers are shown as 1 so the field starts inside its min.
            // The script replaces a non-numeric or below-1 value with 101 when sending.
            html.Append(Math.Max(1, opts.SheetStartNumber).ToString(CultureInfo.InvariantCulture)).AppendLine("\" /></label>");
            html.Append("        <label class=\"rb-field\"><span data-i18n=\"lbl_tb\">").Append(en ? "TitleBlock" : "Antet (TitleBlock)").AppendLine("</span>");
            html.AppendLine("          <select id=\"rbTitleBlock\">");
            // The Auto entry has an empty value. Because AppendOption treats a null current value
            // as empty, a null or empty TitleBlockName preselects Auto, and choosing Auto sends an
            // empty titleblock_name.
            AppendOption(html, string.Empty, en ? "Auto (Active Metric TitleBlock)" : "Otomatik (Aktif Metrik Antet)", opts.TitleBlockName);
            // Title block names are used as both the option value and the label. The value the
            // host gets back is therefore exactly the name that was supplied or defaulted above.
            foreach (var tb in titleBlocks) AppendOption(html, tb, tb, opts.TitleBlockName);
            html.AppendLine("          </select></label>");
            html.AppendLine("      </div>");
            html.AppendLine("      <div class=\"rb-grid-3\">");
            // Each template dropdown starts with an empty-value "None" entry, matched the same way
            // as Auto above, followed by the names from the context.
            html.Append("        <label class=\"rb-field\"><span data-i18n=\"lbl_plan_tpl\">").Append(en ? "Plan Template" : "Plan Şablonu").AppendLine("</span><select id=\"rbPlanTemplate\">");
            AppendOption(html, string.Empty, en ? "None" : "Şablonsuz", opts.PlanViewTemplateName);
            foreach (var t in planTemplates) AppendOption(html, t, t, opts.PlanViewTemplateName);
            html.AppendLine("        </select></label>");
            html.Append("        <label class=\"rb-field\"><span data-i18n=\"lbl_rcp_tpl\">").Append(en ? "RCP Template" : "Tavan Şablonu").AppendLine("</span><select id=\"rbRcpTemplate\">");
            AppendOption(html, string.Empty, en ? "None" : "Şablonsuz", opts.CeilingViewTemplateName);
            foreach (var t in ceilingTemplates) AppendOption(html, t, t, opts.CeilingViewTemplateName);
            html.AppendLine("        </select></label>");
            html.Append("        <label class=\"rb-field\"><span data-i18n=\"lbl_elev_tpl\">").Append(en ? "Elev. Template" : "Cephe Şablonu").AppendLine("</span><select id=\"rbElevTemplate\">");
            AppendOption(html, string.Empty, en ? "None" : "Şablonsuz", opts.ElevationViewTemplateName);
            foreach (var t in elevationTemplates) AppendOption(html, t, t, opts.ElevationViewTemplateName);
            html.AppendLine("        </select></label>");
            html.AppendLine("      </div>");
            html.AppendLine("      <div class=\"rb-checks\">");
            // These checkbox ids are read by collectOptions. The floor, ceiling, elevation and
            // summary boxes also hide the PLAN, RCP, ELEV_* and SUMMARY slots in the live preview.
            AppendCheckbox(html, "rbFloorCallout", en ? "Floor Plan Callout" : "Kat Planı Callout", opts.CreateFloorCallout);
            AppendCheckbox(html, "rbCeilingCallout", en ? "Ceiling Plan Callout" : "Tavan Planı Callout", opts.CreateCeilingCallout);
            AppendCheckbox(html, "rbElevations", en ? "4-Way Elevations (N/E/S/W)" : "4 Yön İç Cephe (N/E/S/W)", opts.CreateElevations);
            AppendCheckbox(html, "rbClearUnderlay", en ? "Clear Underlay" : "Underlay Temizle", opts.ClearUnderlay);
            AppendCheckbox(html, "rbSummaryNote", en ? "Room Finish Summary Note" : "Mahal Finish Özet Notu", opts.IncludeFinishSummaryNote);
            // Changing the scale dropdown unticks this box in the page, so a scale picked by hand
            // is not paired with automatic fitting.
            AppendCheckbox(html, "rbAutoFit", en ? "Auto-Fit Scale" : "Otomatik Ölçek Sığdır", opts.AutoFitScale);
            AppendCheckbox(html, "rbSkipExisting", en ? "Skip Existing Sheets" : "Mevcut Paftayı Atla", opts.SkipExistingSheets);
            AppendCheckbox(html, "rbTrUpper", en ? "Turkish Uppercase (İ/I)" : "Türkçe Büyük Harf (İ/I)", opts.TurkishUpperCaseNames);
            html.AppendLine("      </div>");
            html.Append("      <div class=\"rb-dir-row\"><span data-i18n=\"lbl_dirs\">").Append(en ? "Elevation Directions:" : "Cephe Yönleri:").AppendLine("</span>");
            // Directions are normalised before matching, and the set ignores case. Each allowed
            // direction gets a chip, ticked when active.
            var activeDirs = new HashSet<string>(RoomBookRules.NormalizeDirections(opts.Directions), StringComparer.OrdinalIgnoreCase);
            foreach (var dir in RoomBookRules.ValidDirections)
            {
                bool on = activeDirs.Contains(dir);
                // The chip value is the direction token itself. If the user unticks every chip,
                // the script sends all four of N, E, S and W rather than an empty list.
                html.Append("<label class=\"rb-dir-chip\"><input type=\"checkbox\" class=\"rb-dir-chk\" value=\"").Append(dir).Append("\"").Append(on ? " checked" : string.Empty).Append(" /> ").Append(dir).Append("</label>");
            }
            html.AppendLine("      </div>");
            html.AppendLine("      <div class=\"rb-action-bar\">");
            // Refresh Preview and Dry-Run first resync the selection from the checkboxes and then
            // post preview or dryrun. Dry-Run also switches to its tab and draws a breakdown from
            // the plans it already holds before the reply arrives.
            html.Append("        <button type=\"button\" id=\"rbPreviewBtn\" class=\"rb-btn rb-btn-secondary\" data-i18n=\"btn_preview\">").Append(en ? "Refresh Preview" : "Önizlemeyi Güncelle").AppendLine("</button>");
            html.Append("        <button type=\"button\" id=\"rbDryRunBtn\" class=\"rb-btn rb-btn-secondary\" data-i18n=\"btn_dryrun\">").Append(en ? "Dry-Run Preflight" : "Dry-Run Ön İzleme").AppendLine("</button>");
            // Generate starts disabled. The script enables it once at least one room is selected,
            // and its click handler checks the selection again before posting create_room_book.
            html.Append("        <button type=\"button\" id=\"rbApplyBtn\" class=\"rb-btn rb-btn-primary rb-btn-span\" disabled data-i18n=\"btn_apply\">").Append(en ? "Generate Selected Room Books" : "Seçili Mahalleri Üret").AppendLine("</button>");
            html.AppendLine("      </div>");
            html.AppendLine("    </aside>");
            html.AppendLine("    <main class=\"rb-main\">");
            // Tab buttons carry data-rb-tab; switchTab rewrites both the pane and the button class
            // names, so exactly one pane has is-active and is displayed.
            html.AppendLine("      <div class=\"rb-tabs\" role=\"tablist\">");
            html.Append("        <button type=\"button\" id=\"rbTabRooms\" class=\"rb-tab is-active\" data-rb-tab=\"rooms\" data-i18n=\"tab_rooms\">").Append(en ? "Rooms &amp; Live Blueprint" : "Mahaller &amp; Canlı Pafta Şeması").AppendLine("</button>");
            html.Append("        <button type=\"button\" id=\"rbTabDryRun\" class=\"rb-tab\" data-rb-tab=\"dryrun\" data-i18n=\"tab_dryrun\">").Append(en ? "Dry-Run &amp; Conflicts" : "Dry-Run &amp; Çakışma Özeti").AppendLine("</button>");
            html.AppendLine("      </div>");
            // The rooms pane holds the table card and the blueprint card; the stylesheet shows
            // only the pane with is-active.
            html.AppendLine("      <div id=\"rbPaneRooms\" class=\"rb-tab-pane is-active\">");
            html.AppendLine("      <section class=\"rb-panel rb-table-card\">");
            html.AppendLine("        <div class=\"rb-toolbar\">");
            // Each keystroke refilters the rows and returns to page 1. The query is folded with
            // the same Turkish-to-ASCII rules as the row search text.
            html.Append("          <input id=\"rbSearch\" type=\"search\" placeholder=\"").Append(en ? "Search room no, name, level or finish..." : "Mahal no, ad, kat veya malzeme ara...").AppendLine("\" />");
            // The first entry has an empty value meaning every level; a chosen level is compared
            // with each row's data-level and is also sent as a one-item levels list in the
            // options.
            html.AppendLine("          <select id=\"rbLevelFilter\" class=\"rb-level-select\">");
            html.Append("            <option value=\"\">").Append(en ? "All Levels" : "Tüm Katlar").AppendLine("</option>");
            foreach (var lv in levels)
                html.Append("            <option value=\"").Append(TurkishText.HtmlAttrEscape(lv)).Append("\">").Append(PyText.HtmlEscape(lv)).AppendLine("</option>");
            html.AppendLine("          </select>");
            html.Append("          <button type=\"button\" id=\"rbSelectWetBtn\" class=\"rb-btn rb-btn-ghost\" data-i18n=\"btn_wet\">").Append(en ? "Select Wet Areas" : "Islak Hacimleri Seç").AppendLine("</button>");
            html.AppendLine("        </div>");
            html.AppendLine("        <div class=\"rb-pager-bar\">");
            // The count starts as the full room total; filterTable rewrites it with the number of
            // rows that match, not just those on the current page.
            html.Append("          <span id=\"rbVisibleCountLbl\" class=\"rb-mono\">").Append(totalCount.ToString(CultureInfo.InvariantCulture)).Append(" ").Append(en ? "rooms" : "mahal").AppendLine("</span>");
            html.AppendLine("          <div class=\"rb-pager-ctrl\">");
            html.Append("            <button type=\"button\" id=\"rbPrevPageBtn\" class=\"rb-btn rb-btn-ghost rb-btn-xs\">").Append(en ? "Prev" : "Önceki").AppendLine("</button>");
            // The pager starts at one page. The script pages matched rows 150 at a time, so 320
            // matches give 3 pages, and the Prev and Next buttons are disabled at the ends.
            html.AppendLine("            <span id=\"rbPageInfo\" class=\"rb-mono\">1 / 1</span>");
            html.Append("            <button type=\"button\" id=\"rbNextPageBtn\" class=\"rb-btn rb-btn-ghost rb-btn-xs\">").Append(en ? "Next" : "Sonraki").AppendLine("</button>");
            html.AppendLine("          </div>");
            html.AppendLine("        </div>");
            html.AppendLine("        <div class=\"rb-table-wrap\">");
            html.AppendLine("          <table class=\"rb-table\">");
            html.AppendLine("            <thead><tr>");
            // Select All ticks or clears every row checkbox, including rows hidden by the current
            // filter or page, and then resyncs the selection.
            html.Append("              <th class=\"rb-col-chk\"><input type=\"checkbox\" id=\"rbSelectAllChk\" title=\"").Append(en ? "Select All" : "Tümünü Seç").AppendLine("\" /></th>");
            html.Append("              <th>No</th><th data-i18n=\"th_room\">").Append(en ? "Room" : "Mahal").Append("</th><th data-i18n=\"th_level\">").Append(en ? "Level" : "Kat").Append("</th><th data-i18n=\"th_area\">").Append(en ? "Area" : "Alan").Append("</th><th data-i18n=\"th_sheet\">").Append(en ? "Sheet" : "Pafta").Append("</th><th data-i18n=\"th_scale\">").Append(en ? "Scale" : "Ölçek").Append("</th><th data-i18n=\"th_status\">").Append(en ? "Status" : "Durum").AppendLine("</th>");
            html.AppendLine("            </tr></thead>");
            html.AppendLine("            <tbody id=\"rbRowsBody\">");
            // The room rows built earlier go in here; the script finds them both by the
            // .rb-row-chk class and through this tbody's id.
            html.Append(sb.ToString());
            html.AppendLine("            </tbody>");
            html.AppendLine("          </table>");
            html.AppendLine("        </div>");
            html.AppendLine("      </section>");
            html.AppendLine("      <section class=\"rb-panel rb-preview-card\">");
            html.AppendLine("        <div class=\"rb-preview-head\">");
            // The hint promises drag-and-drop. The script swaps two slots when one is dropped on
            // another, and otherwise moves the dragged slot to the drop point on a 5 mm grid.
            html.Append("          <div><strong data-i18n=\"prev_title\">").Append(en ? "Live Sheet Packing Blueprint (Drag &amp; Drop)" : "Canlı Pafta Yerleşim Şeması (Sürükle-Bırak)").Append("</strong><div class=\"rb-preview-hint\" data-i18n=\"prev_hint\">").Append(en ? "Drag any viewport onto another to swap slots or drop into free space to customize sheet placement." : "Görünümleri sürükleyip başka bir görünümün üzerine bırakarak yerlerini takas edebilir veya boş alana taşıyabilirsiniz.").AppendLine("</div></div>");
            html.AppendLine("          <div style=\"display:flex;align-items:center;gap:8px;flex-wrap:wrap;\">");
            // The line reads "{sheet number} {sheet name} | 1:{scale}". Trim removes the leading
            // space when the sample has no sheet number. The script rewrites it for the active
            // plan and adds a custom-layout marker once any slot override exists.
            html.Append("            <span id=\"rbPreviewSubtitle\" class=\"rb-mono\">").Append(PyText.HtmlEscape($"{sample.SheetNumber} {sample.SheetName} | 1:{sample.EffectiveScale}".Trim())).AppendLine("</span>");
            // Reset Layout clears every slot override and restores each plan's slots from the
            // copies the script took when the plans arrived.
            html.Append("            <button type=\"button\" id=\"rbResetLayoutBtn\" class=\"rb-btn rb-btn-ghost\" style=\"padding:4px 9px;font-size:11px;\" data-i18n=\"btn_reset_layout\">").Append(en ? "Reset Layout" : "Yerleşimi Sıfırla").AppendLine("</button>");
            html.AppendLine("          </div>");
            html.AppendLine("        </div>");
            // The server-rendered blueprint is placed in the host that the script redraws; the svg
            // id rbBlueprintSvg is how drag handling finds the element to map mouse positions.
            html.Append("        <div id=\"rbSvgPreview\" class=\"rb-svg-host\">").Append(svgPreview).AppendLine("</div>");
            html.AppendLine("      </section>");
            html.AppendLine("      </div>");
            // The dry-run pane starts with a hint. renderDryRunBreakdown replaces it with four
            // count cards and a table built from the dry-run plans, or from the current plans when
            // no reply has arrived.
            html.AppendLine("      <div id=\"rbPaneDryRun\" class=\"rb-tab-pane\">");
            html.AppendLine("        <section class=\"rb-panel\">");
            html.Append("          <h2 style=\"margin:0 0 8px 0;font-size:14px;\" data-i18n=\"dry_title\">").Append(en ? "Dry-Run Preflight &amp; Sheet Impact Breakdown" : "Dry-Run Ön İzleme &amp; Pafta Etki Dökümü").AppendLine("</h2>");
            // The hint counts as content only until the first breakdown render; its text is not
            // part of the script's language dictionary.
            html.Append("          <div id=\"rbDryRunSummary\" class=\"rb-dry-host\">").Append(en ? "Select rooms and click Dry-Run Preflight to inspect planned sheet numbers, view counts, and scale/skip warnings before mutating Revit." : "Revit modelinde pafta üretmeden önce planlanan pafta numaraları, görünüm sayıları ve ölçek/atlama uyarılarını görmek için mahal seçip Dry-Run Ön İzleme çalıştırın.").AppendLine("</div>");
            html.AppendLine("        </section>");
            html.AppendLine("      </div>");
            html.AppendLine("    </main>");
            html.AppendLine("  </div>");
            html.AppendLine("</div>");

            html.AppendLine("<script>");
            // The state is assigned to a global before the script body runs. The script uses an
            // empty default state if the variable is missing or falsy.
            html.Append("var __RB_STATE = ").Append(stateJson).AppendLine(";");
            // The script is an immediately invoked function, so its own functions stay private
            // except for the handlers it assigns to window.
            html.AppendLine(BuildClientScript());
            html.AppendLine("</script>");
            html.AppendLine("</body>");
            html.AppendLine("</html>");
            return html.ToString();
        }

        /// <summary>
        /// Draws the sheet outline, the usable area, the title block strip and one labelled box per
        /// slot, using millimetres as SVG user units so the viewBox equals the sheet size. Slot
        /// positions come in with y measured up from the sheet's bottom edge and are flipped for
        /// SVG.
        /// </summary>
        private static string RenderPlanSvg(RoomSheetPlanDto plan)
        {
            // Sheet sizes of 50 mm or less are treated as missing and replaced by 841 by 594.
            // Usable sizes of 20 mm or less fall back to the sheet minus 210 mm across and 30 mm
            // down, each floored at 40.
            double sw = plan.SheetWidthMm > 50 ? plan.SheetWidthMm : 841.0;
            double sh = plan.SheetHeightMm > 50 ? plan.SheetHeightMm : 594.0;
            double uw = plan.UsableWidthMm > 20 ? plan.UsableWidthMm : Math.Max(40, sw - 210);
            double uh = plan.UsableHeightMm > 20 ? plan.UsableHeightMm : Math.Max(40, sh - 30);
            // The usable area is centred vertically, and the remaining width on the right becomes
            // the title block strip. For an 841 by 594 sheet with no usable size: uw is 631, uh is
            // 564, margin is 15, stripW is max(40, 841 − 631 − 30) = 180 and stripX is 841 − 15 −
            // 180 = 646.
            double margin = Math.Max(0, (sh - uh) * 0.5);
            // A second trace: for a usable size of 600 by 540 on the same sheet, margin is 27,
            // stripW is 841 − 600 − 54 = 187 and stripX is 627. The 40 mm floor keeps the strip
            // visible when the usable width nearly fills the sheet.
            double stripW = Math.Max(40, sw - uw - 2 * margin);
            double stripX = sw - margin - stripW;

            var sb = new StringBuilder();
            // Every number is written with one decimal in the invariant culture, so a
            // comma-decimal host culture cannot break the viewBox or the attribute values.
            sb.Append("<svg id=\"rbBlueprintSvg\" viewBox=\"0 0 ")
              .Append(sw.ToString("F1", CultureInfo.InvariantCulture)).Append(' ')
              .Append(sh.ToString("F1", CultureInfo.InvariantCulture)).Append("\" xmlns=\"http://www.w3.org/2000/svg\" role=\"img\" aria-label=\"Room Book Sheet Blueprint\">");
            sb.Append("<rect class=\"rb-svg-sheet\" x=\"0\" y=\"0\" width=\"").Append(sw.ToString("F1", CultureInfo.InvariantCulture)).Append("\" height=\"").Append(sh.ToString("F1", CultureInfo.InvariantCulture)).Append("\" rx=\"2\" />");
            sb.Append("<rect class=\"rb-svg-usable\" x=\"").Append(margin.ToString("F1", CultureInfo.InvariantCulture)).Append("\" y=\"").Append(margin.ToString("F1", CultureInfo.InvariantCulture)).Append("\" width=\"").Append(uw.ToString("F1", CultureInfo.InvariantCulture)).Append("\" height=\"").Append(uh.ToString("F1", CultureInfo.InvariantCulture)).Append("\" />");
            sb.Append("<rect class=\"rb-svg-titleblock\" x=\"").Append(stripX.ToString("F1", CultureInfo.InvariantCulture)).Append("\" y=\"").Append(margin.ToString("F1", CultureInfo.InvariantCulture)).Append("\" width=\"").Append(stripW.ToString("F1", CultureInfo.InvariantCulture)).Append("\" height=\"").Append(uh.ToString("F1", CultureInfo.InvariantCulture)).Append("\" />");
            // The strip label is centred horizontally in the strip and placed at half the sheet
            // height, with the same bilingual text as in the script's copy.
            sb.Append("<text class=\"rb-svg-tb-text\" x=\"").Append((stripX + stripW * 0.5).ToString("F1", CultureInfo.InvariantCulture)).Append("\" y=\"").Append((sh * 0.5).ToString("F1", CultureInfo.InvariantCulture)).Append("\" text-anchor=\"middle\">ANTET / TITLEBLOCK</text>");

            // Slots are drawn in plan order, so a later slot paints over an earlier one where
            // boxes overlap.
            foreach (var slot in plan.Slots)
            {
                double w = slot.BoxWidthMm; double h = slot.BoxHeightMm;
                double cx = slot.CenterXMm; double cyMm = slot.CenterYMm;
                // Centres are flipped from bottom-up millimetres to top-down SVG units. For a 120
                // by 100 box centred at (200, 150) on a 594 mm sheet: x = 140, cy = 444 and y =
                // 394.
                double x = cx - w * 0.5; double cy = sh - cyMm; double y = cy - h * 0.5;
                // The label text is escaped below. The slot key also goes, lower-cased, into a
                // per-slot class name and, as given, into data-slot-key, which is what the
                // script's drag code reads.
                var label = SlotBlueprintLabel(slot.SlotKey);
                sb.Append("<g data-slot-key=\"").Append(TurkishText.HtmlAttrEscape(slot.SlotKey)).Append("\">");
                sb.Append("<rect class=\"rb-svg-slot rb-slot-").Append(TurkishText.HtmlAttrEscape(slot.SlotKey.ToLowerInvariant())).Append("\" x=\"").Append(x.ToString("F1", CultureInfo.InvariantCulture)).Append("\" y=\"").Append(y.ToString("F1", CultureInfo.InvariantCulture)).Append("\" width=\"").Append(w.ToString("F1", CultureInfo.InvariantCulture)).Append("\" height=\"").Append(h.ToString("F1", CultureInfo.InvariantCulture)).Append("\" rx=\"3\" />");
                sb.Append("<text class=\"rb-svg-slot-label\" x=\"").Append(cx.ToString("F1", CultureInfo.InvariantCulture)).Append("\" y=\"").Append(cy.ToString("F1", CultureInfo.InvariantCulture)).Append("\" text-anchor=\"middle\" dominant-baseline=\"central\">").Append(PyText.HtmlEscape(label)).Append("</text>");
                sb.Append("</g>");
            }
            sb.Append("</svg>");
            return sb.ToString();
        }

        /// <summary>
        /// Maps slot keys to the short uppercase Turkish labels drawn on the blueprint, ignoring
        /// case. The script's slotLabel holds the same table, so the server and client drawings
        /// label slots alike.
        /// </summary>
        private static string SlotBlueprintLabel(string slotKey)
        {
            switch ((slotKey ?? string.Empty).ToUpperInvariant())
            {
                case "PLAN": return "PLAN";
                case "RCP": return "TAVAN";
                case "ELEV_N": return "KUZEY";
                case "ELEV_E": return "DOGU";
                case "ELEV_S": return "GUNEY";
                case "ELEV_W": return "BATI";
                case "SUMMARY": return "OZET";
                // An unknown key is returned with its original casing, where the script's version
                // returns it upper-cased; a null key gives "SLOT".
                default: return slotKey ?? "SLOT";
            }
        }

        /// <summary>
        /// Produces the snake_case shape that the script reads for plans and slots. room_id is a
        /// string so it compares directly with selected ids. Slot centres and box sizes are passed
        /// unrounded in millimetres and are rounded only when the script moves a slot.
        /// </summary>
        private static Dictionary<string, object> SerializePlanDto(RoomSheetPlanDto p)
        {
            var slots = new List<Dictionary<string, object>>(p.Slots.Count);
            foreach (var s in p.Slots)
            {
                slots.Add(new Dictionary<string, object>
                {
                    ["slot_key"] = s.SlotKey,
                    ["view_title"] = s.ViewTitle,
                    ["center_x_mm"] = s.CenterXMm,
                    ["center_y_mm"] = s.CenterYMm,
                    ["box_width_mm"] = s.BoxWidthMm,
                    ["box_height_mm"] = s.BoxHeightMm,
                });
            }
            // The sheet and usable sizes here feed the script's getPlanBounds; a zero value makes
            // the script fall back to 841, 594, 631 and 564, matching the server drawing's derived
            // defaults.
            return new Dictionary<string, object>
            {
                ["room_id"] = p.RoomId.ToString(CultureInfo.InvariantCulture),
                ["room_number"] = p.RoomNumber,
                ["room_name"] = p.RoomName,
                ["sheet_number"] = p.SheetNumber,
                ["sheet_name"] = p.SheetName,
                ["effective_scale"] = p.EffectiveScale,
                ["sheet_width_mm"] = p.SheetWidthMm,
                ["sheet_height_mm"] = p.SheetHeightMm,
                ["usable_width_mm"] = p.UsableWidthMm,
                ["usable_height_mm"] = p.UsableHeightMm,
                ["has_scale_overflow"] = p.HasScaleOverflow,
                ["has_overlap"] = p.HasOverlap,
                ["status"] = p.Status,
                ["detail"] = p.Detail,
                ["slots"] = slots,
            };
        }

        /// <summary>
        /// Writes one option element. The value is attribute-escaped and the label text-escaped,
        /// and the option is marked selected when the value equals the current value, ignoring
        /// case. A null current value is treated as empty, which is how the empty-value Auto and
        /// None entries become the default.
        /// </summary>
        private static void AppendOption(StringBuilder sb, string value, string label, string currentValue)
        {
            var selected = string.Equals(value, currentValue ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            sb.Append("<option value=\"").Append(TurkishText.HtmlAttrEscape(value)).Append("\"").Append(selected ? " selected" : string.Empty).Append(">").Append(PyText.HtmlEscape(label)).AppendLine("</option>");
        }

        /// <summary>
        /// Writes a labelled checkbox. The id is written without escaping; every call in this class
        /// passes a fixed literal id that the script also looks up.
        /// </summary>
        private static void AppendCheckbox(StringBuilder sb, string id, string label, bool isChecked)
        {
            sb.Append("<label class=\"rb-chk-item\"><input type=\"checkbox\" id=\"").Append(id).Append("\"").Append(isChecked ? " checked" : string.Empty).Append(" /> <span>").Append(PyText.HtmlEscape(label)).AppendLine("</span></label>");
        }

        /// <summary>
        /// Scans the context in enumeration order and takes the first entry whose key matches
        /// ignoring case and whose value is not null. So "DOC_TITLE" matches "doc_title", and a
        /// null-valued match is passed over.
        /// </summary>
        private static string ReadContextString(IDictionary<string, object> ctx, string key, string fallback)
        {
            if (ctx == null) return fallback;
            foreach (var kv in ctx)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase) && kv.Value != null)
                {
                    // Values are converted with the invariant culture, so 1.5 becomes "1.5". A
                    // value that converts to an empty string returns the fallback rather than "",
                    // which lets the aliased lookups above fall through to their next key.
                    var s = Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    return string.IsNullOrEmpty(s) ? fallback : s;
                }
            return fallback;
        }

        /// <summary>
        /// Uses the same case-insensitive scan as ReadContextString, but hands the first non-null
        /// match to PyText.Truthy to turn it into a bool. A missing context, a missing key or only
        /// null values return the fallback.
        /// </summary>
        private static bool ReadContextBool(IDictionary<string, object> ctx, string key, bool fallback)
        {
            if (ctx == null) return fallback;
            foreach (var kv in ctx)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase) && kv.Value != null)
                    return PyText.Truthy(kv.Value);
            return fallback;
        }

        /// <summary>
        /// Collects strings from every context entry whose key matches any of the given aliases,
        /// ignoring case. Values from several matching keys are concatenated in enumeration order.
        /// Duplicates are not removed, so "levels" and "levelNames" both present give one combined
        /// list.
        /// </summary>
        private static List<string> ReadContextList(IDictionary<string, object> ctx, params string[] keys)
        {
            var list = new List<string>();
            if (ctx == null) return list;
            foreach (var kv in ctx)
            {
                // A matching key with a null value is skipped, as is any key outside the aliases.
                // The result is empty rather than null when nothing matches, which lets callers
                // test Count directly.
                if (!keys.Any(k => string.Equals(kv.Key, k, StringComparison.OrdinalIgnoreCase)) || kv.Value == null) continue;
                var iterable = kv.Value as IEnumerable;
                // A string is itself enumerable, over its characters, so it is excluded
                // explicitly. Otherwise a single name such as "A1" would be split into "A" and
                // "1".
                if (iterable == null || kv.Value is string) continue;
                foreach (var item in iterable)
                {
                    // Each item is converted with the invariant culture and trimmed, and empty
                    // results are dropped. For example, ["  A1 ", null, ""] gives just "A1",
                    // because a null item converts to an empty string.
                    var s = (Convert.ToString(item, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                    if (!string.IsNullOrEmpty(s)) list.Add(s);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the page stylesheet. Colours come from --rb-* variables that the dark selectors
        /// redefine for html or body carrying prm-dark, or a data-theme of dark. The slot-group
        /// classes is-custom, is-dragging and is-drop-target match what the script adds while
        /// rendering. Below 980 px the workspace stacks into one column. For printing, the
        /// settings, tabs, toolbar, pager and reset button are hidden and the table is shown at
        /// full height.
        /// </summary>
        private static string BuildCss()
        {
            return @"
:root {
  --rb-bg: #F4F6FA;
  --rb-surface: #FFFFFF;
  --rb-surface2: #EEF2F8;
  --rb-text: #0F172A;
  --rb-muted: #475569;
  --rb-border: #CBD5E1;
  --rb-accent: #1763AB;
  --rb-accent-hover: #0F4C81;
  --rb-accent-soft: #E0F2FE;
  --rb-pass: #15803D;
  --rb-warn: #B45309;
  --rb-skip: #64748B;
}
html.prm-dark, html[data-theme='dark'], body.prm-dark, html.dark body, [data-theme='dark'] body {
  --rb-bg: #0B1220;
  --rb-surface: #111827;
  --rb-surface2: #1E293B;
  --rb-text: #F8FAFC;
  --rb-muted: #94A3B8;
  --rb-border: #334155;
  --rb-accent: #38BDF8;
  --rb-accent-hover: #0EA5E9;
  --rb-accent-soft: #0C4A6E;
  --rb-pass: #4ADE80;
  --rb-warn: #FBBF24;
  --rb-skip: #94A3B8;
}
* { box-sizing: border-box; }
body {
  margin: 0;
  padding: 14px;
  font-family: 'Segoe UI', system-ui, -apple-system, sans-serif;
  background: var(--rb-bg);
  color: var(--rb-text);
  font-size: 13px;
}
.rb-shell { display: flex; flex-direction: column; gap: 12px; max-width: 1480px; margin: 0 auto; }
.rb-header {
  display: flex; justify-content: space-between; align-items: center; gap: 12px; flex-wrap: wrap;
  background: var(--rb-surface); border: 1px solid var(--rb-border); border-radius: 12px; padding: 14px 18px;
}
.rb-hero {
  background: linear-gradient(135deg, #0F294A 0%, #1763AB 100%);
  border-color: rgba(255,255,255,0.18); color: #FFFFFF;
}
.rb-hero .rb-icon { background: rgba(255,255,255,0.16); color: #FFFFFF; }
.rb-hero .rb-pill { background: rgba(255,255,255,0.16); color: #BAE6FD; }
.rb-hero .rb-subtitle { color: rgba(255,255,255,0.85); }
.rb-btn-hero { background: rgba(255,255,255,0.12); color: #FFFFFF; border-color: rgba(255,255,255,0.28); }
.rb-btn-hero:hover { background: rgba(255,255,255,0.22); }
.rb-brand { display: flex; align-items: center; gap: 12px; }
.rb-icon {
  width: 40px; height: 40px; border-radius: 9px; background: var(--rb-accent-soft);
  color: var(--rb-accent); display: flex; align-items: center; justify-content: center;
}
.rb-title-row { display: flex; align-items: center; gap: 10px; flex-wrap: wrap; }
.rb-title-row h1 { margin: 0; font-size: 17px; font-weight: 700; }
.rb-pill {
  font-size: 10px; font-weight: 700; letter-spacing: .04em; padding: 3px 8px;
  border-radius: 999px; background: var(--rb-accent-soft); color: var(--rb-accent);
}
.rb-subtitle { font-size: 12px; color: var(--rb-muted); margin-top: 2px; }
.rb-header-actions { display: flex; gap: 8px; flex-wrap: wrap; align-items: center; }
.rb-export-dd { position: relative; display: inline-block; }
.rb-export-dd summary { list-style: none; user-select: none; }
.rb-export-dd summary::-webkit-details-marker { display: none; }
.rb-export-menu {
  position: absolute; right: 0; top: calc(100% + 5px); min-width: 210px; z-index: 40;
  background: var(--rb-surface); border: 1px solid var(--rb-border); border-radius: 9px;
  padding: 6px; display: flex; flex-direction: column; gap: 4px; box-shadow: 0 8px 24px rgba(15,23,42,0.18);
}
.rb-export-menu .rb-btn { width: 100%; text-align: left; border-color: transparent; }
.rb-kpis { display: grid; grid-template-columns: repeat(5, minmax(110px, 1fr)); gap: 10px; }
.rb-kpi {
  background: var(--rb-surface); border: 1px solid var(--rb-border); border-radius: 9px;
  padding: 10px 12px; display: flex; flex-direction: column; gap: 3px;
}
.rb-kpi-lbl { font-size: 11px; color: var(--rb-muted); font-weight: 600; }
.rb-kpi strong { font-size: 18px; color: var(--rb-accent); }
.rb-status {
  background: var(--rb-surface); border: 1px solid var(--rb-border); border-left: 4px solid var(--rb-accent);
  border-radius: 8px; padding: 9px 12px; font-size: 12px; font-weight: 500;
}
.rb-workspace { display: grid; grid-template-columns: 380px 1fr; gap: 12px; align-items: start; }
.rb-panel {
  background: var(--rb-surface); border: 1px solid var(--rb-border); border-radius: 10px; padding: 14px;
}
.rb-config h2 { margin: 0 0 10px 0; font-size: 14px; font-weight: 700; }
.rb-grid-2 { display: grid; grid-template-columns: 1fr 1fr; gap: 9px; margin-bottom: 9px; }
.rb-grid-3 { display: grid; grid-template-columns: repeat(3, 1fr); gap: 7px; margin-bottom: 10px; }
.rb-field { display: flex; flex-direction: column; gap: 4px; font-size: 11px; color: var(--rb-muted); font-weight: 600; }
.rb-field input, .rb-field select, .rb-toolbar input, .rb-level-select {
  width: 100%; padding: 6px 8px; border-radius: 6px; border: 1px solid var(--rb-border);
  background: var(--rb-surface2); color: var(--rb-text); font-size: 12px;
}
.rb-level-select { width: auto; min-width: 135px; }
.rb-checks { display: grid; grid-template-columns: 1fr 1fr; gap: 6px 10px; margin: 10px 0; }
.rb-chk-item { display: flex; align-items: center; gap: 6px; font-size: 12px; cursor: pointer; }
.rb-dir-row { display: flex; align-items: center; gap: 8px; flex-wrap: wrap; padding: 8px 0; border-top: 1px solid var(--rb-border); font-size: 12px; }
.rb-dir-chip { display: inline-flex; align-items: center; gap: 4px; padding: 2px 7px; border-radius: 5px; background: var(--rb-surface2); border: 1px solid var(--rb-border); font-weight: 600; cursor: pointer; }
.rb-action-bar { display: grid; grid-template-columns: 1fr 1fr; gap: 8px; margin-top: 10px; }
.rb-btn-span { grid-column: 1 / -1; }
.rb-btn {
  padding: 8px 12px; border-radius: 7px; border: 1px solid var(--rb-border);
  font-size: 12px; font-weight: 600; cursor: pointer; transition: opacity .15s;
}
.rb-btn-xs { padding: 3px 8px; font-size: 11px; }
.rb-btn:disabled { opacity: 0.45; cursor: not-allowed; }
.rb-btn-primary { background: var(--rb-accent); color: #FFFFFF; border-color: var(--rb-accent); }
.rb-btn-secondary { background: var(--rb-surface2); color: var(--rb-text); }
.rb-btn-ghost { background: transparent; color: var(--rb-text); }
.rb-main { display: flex; flex-direction: column; gap: 10px; }
.rb-tabs { display: flex; gap: 8px; border-bottom: 1px solid var(--rb-border); padding-bottom: 8px; }
.rb-tab {
  padding: 6px 13px; border-radius: 7px; border: 1px solid var(--rb-border);
  background: var(--rb-surface); color: var(--rb-text); font-size: 12px; font-weight: 700; cursor: pointer;
}
.rb-tab.is-active { background: var(--rb-accent); border-color: var(--rb-accent); color: #FFFFFF; }
.rb-tab-pane { display: none; flex-direction: column; gap: 12px; }
.rb-tab-pane.is-active { display: flex; }
.rb-toolbar { display: flex; gap: 8px; margin-bottom: 8px; flex-wrap: wrap; }
.rb-toolbar input { flex: 1; min-width: 160px; }
.rb-pager-bar { display: flex; justify-content: space-between; align-items: center; gap: 8px; margin-bottom: 8px; color: var(--rb-muted); font-size: 11px; }
.rb-pager-ctrl { display: flex; align-items: center; gap: 6px; }
.rb-table-wrap { max-height: 290px; overflow: auto; border: 1px solid var(--rb-border); border-radius: 7px; }
.rb-table { width: 100%; border-collapse: collapse; font-size: 12px; }
.rb-table th { position: sticky; top: 0; background: var(--rb-surface2); text-align: left; padding: 7px 8px; border-bottom: 1px solid var(--rb-border); font-size: 11px; color: var(--rb-muted); }
.rb-table td { padding: 6px 8px; border-bottom: 1px solid var(--rb-border); vertical-align: middle; }
.rb-col-chk { width: 32px; text-align: center; }
.rb-mono { font-family: Consolas, 'Cascadia Mono', monospace; font-size: 11px; }
.rb-room-title { font-weight: 600; display: flex; align-items: center; gap: 6px; }
.rb-room-sub { font-size: 11px; color: var(--rb-muted); }
.rb-tag { font-size: 10px; padding: 1px 5px; border-radius: 4px; background: var(--rb-surface2); color: var(--rb-muted); }
.rb-tag-wet { background: var(--rb-accent-soft); color: var(--rb-accent); font-weight: 700; }
.rb-badge { font-size: 10px; font-weight: 700; padding: 2px 6px; border-radius: 999px; }
.rb-badge-pass { color: var(--rb-pass); border: 1px solid var(--rb-pass); }
.rb-badge-warn { color: var(--rb-warn); border: 1px solid var(--rb-warn); }
.rb-badge-skip { color: var(--rb-skip); border: 1px solid var(--rb-skip); }
.rb-dry-host { font-size: 12px; color: var(--rb-muted); }
.rb-dry-grid { display: grid; grid-template-columns: repeat(4, minmax(0, 1fr)); gap: 8px; margin-bottom: 10px; }
.rb-dry-card { background: var(--rb-surface2); border: 1px solid var(--rb-border); border-radius: 8px; padding: 9px 11px; }
.rb-dry-card span { display: block; font-size: 10.5px; color: var(--rb-muted); text-transform: uppercase; font-weight: 700; }
.rb-dry-card strong { font-size: 18px; color: var(--rb-text); }
.rb-preview-head { display: flex; justify-content: space-between; align-items: center; gap: 10px; flex-wrap: wrap; margin-bottom: 8px; }
.rb-preview-hint { font-size: 11px; color: var(--rb-muted); margin-top: 2px; }
.rb-svg-host { background: var(--rb-surface2); border: 1px solid var(--rb-border); border-radius: 8px; padding: 10px; user-select: none; }
.rb-svg-host svg { width: 100%; height: auto; max-height: 310px; display: block; touch-action: none; }
.rb-svg-sheet { fill: #FFFFFF; stroke: #0F172A; stroke-width: 1.5; }
.rb-svg-usable { fill: #F8FAFC; stroke: #94A3B8; stroke-dasharray: 4 3; stroke-width: 0.9; }
.rb-svg-titleblock { fill: #E2E8F0; stroke: #334155; stroke-width: 1.1; }
.rb-svg-tb-text { fill: #334155; font-size: 11px; font-weight: 700; font-family: Consolas, monospace; }
.rb-svg-slot-group { cursor: grab; user-select: none; }
.rb-svg-slot-group.is-dragging { cursor: grabbing; opacity: 0.85; }
.rb-svg-slot { fill: #E0F2FE; stroke: #1763AB; stroke-width: 1.3; }
.rb-svg-slot-group.is-custom .rb-svg-slot { stroke: #0D9488; stroke-width: 1.9; }
.rb-svg-slot-group.is-dragging .rb-svg-slot { fill: #BAE6FD; stroke: #0369A1; stroke-width: 2.2; }
.rb-svg-slot-group.is-drop-target .rb-svg-slot { fill: #A7F3D0; stroke: #047857; stroke-width: 2.6; stroke-dasharray: 5 3; }
.rb-svg-slot-label { fill: #0F172A; font-size: 12px; font-weight: 700; font-family: Consolas, monospace; pointer-events: none; }
html.prm-dark .rb-svg-sheet, html[data-theme='dark'] .rb-svg-sheet, body.prm-dark .rb-svg-sheet { fill: #0F172A; stroke: #38BDF8; }
html.prm-dark .rb-svg-usable, html[data-theme='dark'] .rb-svg-usable, body.prm-dark .rb-svg-usable { fill: #111827; stroke: #475569; }
html.prm-dark .rb-svg-titleblock, html[data-theme='dark'] .rb-svg-titleblock, body.prm-dark .rb-svg-titleblock { fill: #1E293B; stroke: #64748B; }
html.prm-dark .rb-svg-tb-text, html[data-theme='dark'] .rb-svg-tb-text, body.prm-dark .rb-svg-tb-text { fill: #CBD5E1; }
html.prm-dark .rb-svg-slot, html[data-theme='dark'] .rb-svg-slot, body.prm-dark .rb-svg-slot { fill: #0C4A6E; stroke: #38BDF8; }
html.prm-dark .rb-svg-slot-group.is-custom .rb-svg-slot, html[data-theme='dark'] .rb-svg-slot-group.is-custom .rb-svg-slot, body.prm-dark .rb-svg-slot-group.is-custom .rb-svg-slot { stroke: #2DD4BF; }
html.prm-dark .rb-svg-slot-group.is-dragging .rb-svg-slot, html[data-theme='dark'] .rb-svg-slot-group.is-dragging .rb-svg-slot, body.prm-dark .rb-svg-slot-group.is-dragging .rb-svg-slot { fill: #0284C7; stroke: #7DD3FC; }
html.prm-dark .rb-svg-slot-group.is-drop-target .rb-svg-slot, html[data-theme='dark'] .rb-svg-slot-group.is-drop-target .rb-svg-slot, body.prm-dark .rb-svg-slot-group.is-drop-target .rb-svg-slot { fill: #065F46; stroke: #34D399; }
html.prm-dark .rb-svg-slot-label, html[data-theme='dark'] .rb-svg-slot-label, body.prm-dark .rb-svg-slot-label { fill: #F8FAFC; }
@media (max-width: 980px) { .rb-workspace { grid-template-columns: 1fr; } .rb-kpis { grid-template-columns: repeat(2, 1fr); } .rb-dry-grid { grid-template-columns: repeat(2, 1fr); } }
@media print {
  body { background: #FFFFFF !important; color: #0F172A !important; padding: 0; }
  .rb-header-actions, .rb-config, .rb-tabs, .rb-toolbar, .rb-pager-bar, #rbResetLayoutBtn { display: none !important; }
  .rb-workspace { display: block !important; }
  .rb-hero { -webkit-print-color-adjust: exact; print-color-adjust: exact; }
  .rb-table-wrap { max-height: none !important; overflow: visible !important; }
}
";
        }

        /// <summary>
        /// The client script keeps its own selection set and slot overrides and pages the table at
        /// 150 rows. It stores each dragged slot both as a millimetre centre and as a 0..1 fraction
        /// of the usable area. It sends every action as a "tool_action" JSON message through the
        /// WebView2 postMessage channel and takes replies through window.rbReceive or the
        /// "veltavex:action-result" event.
        /// </summary>
        private static string BuildClientScript()
        {
            // At load the script copies every plan's slots, keyed by room id or an idx_ position,
            // so Reset Layout can restore them. wireDom then fills selectedSet from pre-ticked
            // rows, restores the saved search, level, page and tab, and redraws the blueprint. A
            // drag released over another slot swaps the two centres. Otherwise the centre snaps to
            // a 5 mm grid inside the usable area. With margin 15 and usable width 631, an x centre
            // of 330.5 mm is stored as normalized_x 0.5, which wins over center_x_mm on replay.
            return @"
(function () {
  var state = (typeof __RB_STATE !== 'undefined' && __RB_STATE) ? __RB_STATE : { candidates: [], plans: [], options: {}, fingerprints: {}, lang: 'tr', ui_state: {} };
  var selectedSet = {};
  var basePlanSlots = {};
  var slotOverrides = cloneOverrides((state.options && state.options.slot_overrides) || {});
  var dragCtx = null;
  var activeTab = 'rooms';
  var currentPage = 1;
  var pageSize = 150;
  var lastCreatedSheetId = String(state.last_created_sheet_id || '');

  var I18N = {
    tr: {
      hero_pill: 'MAHAL F\u00d6Y\u00dc OTOMASYONU',
      btn_pick_revit: 'Revit Se\u00e7imini Al',
      btn_open_sheet: 'Paftay\u0131 A\u00e7',
      btn_exports: 'Rapor / D\u0131\u015fa Aktar',
      btn_export_csv: 'CSV D\u0131\u015fa Aktar',
      btn_export_xlsx: 'Excel (.xlsx) D\u0131\u015fa Aktar',
      btn_export_html: 'Yazd\u0131r\u0131labilir HTML Rapor',
      kpi_total: 'Toplam Mahal',
      kpi_wet: 'Islak Hacim',
      kpi_selected: 'Se\u00e7ili Mahal',
      kpi_sheets: 'Planlanan Pafta',
      kpi_scale: '\u00d6l\u00e7ek',
      cfg_title: 'Pafta ve G\u00f6r\u00fcn\u00fcm Ayarlar\u0131',
      btn_preview: '\u00d6nizlemeyi G\u00fcncelle',
      btn_dryrun: 'Dry-Run \u00d6n \u0130zleme',
      btn_apply: 'Se\u00e7ili Mahalleri \u00dcret',
      btn_wet: 'Islak Hacimleri Se\u00e7',
      tab_rooms: 'Mahaller & Canl\u0131 Pafta \u015eemas\u0131',
      tab_dryrun: 'Dry-Run & \u00c7ak\u0131\u015fma \u00d6zeti',
      prev_title: 'Canl\u0131 Pafta Yerle\u015fim \u015eemas\u0131 (S\u00fcr\u00fckle-B\u0131rak)',
      btn_reset_layout: 'Yerle\u015fimi S\u0131f\u0131rla',
      dry_title: 'Dry-Run \u00d6n \u0130zleme & Pafta Etki D\u00f6k\u00fcm\u00fc'
    },
    en: {
      hero_pill: 'ROOM BOOK AUTOMATION',
      btn_pick_revit: 'Sync Revit Selection',
      btn_open_sheet: 'Open Sheet',
      btn_exports: 'Reports / Export',
      btn_export_csv: 'Export CSV',
      btn_export_xlsx: 'Export Excel (.xlsx)',
      btn_export_html: 'Printable HTML Report',
      kpi_total: 'Total Rooms',
      kpi_wet: 'Wet Areas',
      kpi_selected: 'Selected Rooms',
      kpi_sheets: 'Planned Sheets',
      kpi_scale: 'Scale',
      cfg_title: 'Sheet & View Settings',
      btn_preview: 'Refresh Preview',
      btn_dryrun: 'Dry-Run Preflight',
      btn_apply: 'Generate Selected Room Books',
      btn_wet: 'Select Wet Areas',
      tab_rooms: 'Rooms & Live Blueprint',
      tab_dryrun: 'Dry-Run & Conflicts',
      prev_title: 'Live Sheet Packing Blueprint (Drag & Drop)',
      btn_reset_layout: 'Reset Layout',
      dry_title: 'Dry-Run Preflight & Sheet Impact Breakdown'
    }
  };

  function applyI18n() {
    var dict = I18N[state.lang === 'en' ? 'en' : 'tr'] || I18N.tr;
    var nodes = queryAll('[data-i18n]');
    for (var i = 0; i < nodes.length; i++) {
      var key = typeof nodes[i].getAttribute === 'function' ? nodes[i].getAttribute('data-i18n') : '';
      if (key && dict[key]) nodes[i].textContent = dict[key];
    }
    var apply = byId('rbApplyBtn');
    if (apply) apply.textContent = dict.btn_apply;
    var prev = byId('rbPreviewBtn');
    if (prev) prev.textContent = dict.btn_preview;
    syncCommandBar();
  }

  function collectUiState() {
    var searchEl = byId('rbSearch');
    var lvlEl = byId('rbLevelFilter');
    return {
      active_tab: activeTab,
      search: searchEl ? String(searchEl.value || '') : '',
      level_filter: lvlEl ? String(lvlEl.value || '') : '',
      page: Number(currentPage || 1),
      scroll_y: (typeof window !== 'undefined' && window.scrollY) ? Number(window.scrollY) : 0
    };
  }

  function switchTab(tab) {
    activeTab = (tab === 'dryrun') ? 'dryrun' : 'rooms';
    var pr = byId('rbPaneRooms');
    var pd = byId('rbPaneDryRun');
    var br = byId('rbTabRooms');
    var bd = byId('rbTabDryRun');
    if (pr) pr.className = 'rb-tab-pane' + (activeTab === 'rooms' ? ' is-active' : '');
    if (pd) pd.className = 'rb-tab-pane' + (activeTab === 'dryrun' ? ' is-active' : '');
    if (br) br.className = 'rb-tab' + (activeTab === 'rooms' ? ' is-active' : '');
    if (bd) bd.className = 'rb-tab' + (activeTab === 'dryrun' ? ' is-active' : '');
  }

  function escHtml(s) {
    return String(s == null ? '' : s)
      .replace(/&/g, '&amp;')
      .replace(/</g, '&lt;')
      .replace(/>/g, '&gt;')
      .replace(/""/g, '&quot;')
      .replace(/'/g, '&#39;');
  }

  function renderDryRunBreakdown(dryInfo) {
    var host = byId('rbDryRunSummary');
    if (!host) return;
    var en = state.lang === 'en';
    var ids = getSelectedIds();
    var selMap = {};
    for (var i = 0; i < ids.length; i++) selMap[String(ids[i])] = true;
    var plans = (dryInfo && Array.isArray(dryInfo.plans)) ? dryInfo.plans : (state.plans || []);
    var scoped = [];
    for (var j = 0; j < plans.length; j++) {
      var p = plans[j];
      if (!p) continue;
      if (ids.length === 0 || selMap[String(p.room_id)]) scoped.push(p);
    }
    var passN = 0, warnN = 0, skipN = 0, viewsN = 0;
    for (var k = 0; k < scoped.length; k++) {
      var st = String(scoped[k].status || 'PASS').toUpperCase();
      if (st === 'WARN') warnN++;
      else if (st === 'SKIP') skipN++;
      else passN++;
      var sl = Array.isArray(scoped[k].slots) ? scoped[k].slots : [];
      for (var s = 0; s < sl.length; s++) {
        if (sl[s] && String(sl[s].slot_key || '').toUpperCase() !== 'SUMMARY') viewsN++;
      }
    }
    var rows = [];
    for (var r = 0; r < scoped.length; r++) {
      var item = scoped[r];
      rows.push('<tr><td class=\""rb-mono\"">' + escHtml(item.sheet_number || '-') + '</td><td>' + escHtml(item.room_number || '') + ' ' + escHtml(item.room_name || '') + '</td><td class=\""rb-mono\"">1:' + escHtml(item.effective_scale || 50) + '</td><td>' + escHtml(item.status || 'PASS') + '</td><td>' + escHtml(item.detail || '') + '</td></tr>');
    }
    host.innerHTML =
      '<div class=\""rb-dry-grid\"">' +
      '<div class=\""rb-dry-card\""><span>' + (en ? 'Sheets To Create' : 'Olu\u015fturulacak Pafta') + '</span><strong>' + String(passN + warnN) + '</strong></div>' +
      '<div class=\""rb-dry-card\""><span>' + (en ? 'Views Planned' : 'Planlanan G\u00f6r\u00fcn\u00fcm') + '</span><strong>' + String(viewsN) + '</strong></div>' +
      '<div class=\""rb-dry-card\""><span>' + (en ? 'Scale / Layout Warnings' : '\u00d6l\u00e7ek / Yerle\u015fim Uyar\u0131') + '</span><strong>' + String(warnN) + '</strong></div>' +
      '<div class=\""rb-dry-card\""><span>' + (en ? 'Existing Skipped' : 'Mevcut Atlanacak') + '</span><strong>' + String(skipN) + '</strong></div>' +
      '</div>' +
      '<div class=\""rb-table-wrap\""><table class=\""rb-table\""><thead><tr><th>' + (en ? 'Sheet' : 'Pafta') + '</th><th>' + (en ? 'Room' : 'Mahal') + '</th><th>' + (en ? 'Scale' : '\u00d6l\u00e7ek') + '</th><th>' + (en ? 'Status' : 'Durum') + '</th><th>' + (en ? 'Detail' : 'Detay') + '</th></tr></thead><tbody>' +
      (rows.length ? rows.join('') : '<tr><td colspan=\""5\"">' + (en ? 'No rooms matched for dry-run.' : 'Dry-Run i\u00e7in e\u015fle\u015fen mahal yok.') + '</td></tr>') +
      '</tbody></table></div>';
  }

  function syncCommandBar() {
    if (typeof window === 'undefined') return;
    var ids = getSelectedIds();
    var en = state.lang === 'en';
    var base = en ? 'Generate Room Books' : 'Mahal F\u00f6y\u00fc \u00dcret';
    var lbl = ids.length > 0 ? (base + ' (' + ids.length + ')') : base;
    if (typeof window.__veltavexUpdateCommandBar === 'function') {
      window.__veltavexUpdateCommandBar({ primary: { label: lbl, disabled: ids.length === 0 } });
    }
  }

  function registerCommandBar() {
    if (typeof window === 'undefined') return;
    var ids = getSelectedIds();
    var en = state.lang === 'en';
    var base = en ? 'Generate Room Books' : 'Mahal F\u00f6y\u00fc \u00dcret';
    var cfg = {
      primary: {
        label: ids.length > 0 ? (base + ' (' + ids.length + ')') : base,
        disabled: ids.length === 0,
        onClick: function () {
          syncSelectionFromDom();
          if (getSelectedIds().length === 0) return;
          postAction('create_room_book');
        }
      },
      secondary: [
        { id: 'rb-cmd-dryrun', label: en ? 'Dry-Run' : 'Dry-Run \u00d6n \u0130zleme', tone: 'success', onClick: function () { syncSelectionFromDom(); switchTab('dryrun'); renderDryRunBreakdown(); postAction('dryrun'); } },
        { id: 'rb-cmd-preview', label: en ? 'Refresh Preview' : '\u00d6nizlemeyi G\u00fcncelle', onClick: function () { syncSelectionFromDom(); postAction('preview'); } },
        { id: 'rb-cmd-open', label: en ? 'Open Sheet' : 'Paftay\u0131 A\u00e7', onClick: function () { postAction('open_view'); } }
      ],
      syncText: (en ? 'Rooms: ' : 'Mahal: ') + String((state.candidates || []).length),
      syncTone: 'idle'
    };
    window.__prmPendingCmdBarConfig = cfg;
    if (typeof window.__veltavexRegisterCommandBar === 'function') {
      window.__veltavexRegisterCommandBar(cfg);
    }
  }

  function cloneOverrides(src) {
    var copy = {};
    if (!src || typeof src !== 'object') return copy;
    for (var k in src) {
      if (!Object.prototype.hasOwnProperty.call(src, k) || !src[k]) continue;
      var item = src[k];
      var upper = String(k).toUpperCase();
      copy[upper] = {
        slot_key: upper,
        normalized_x: item.normalized_x != null ? Number(item.normalized_x) : undefined,
        normalized_y: item.normalized_y != null ? Number(item.normalized_y) : undefined,
        center_x_mm: item.center_x_mm != null ? Number(item.center_x_mm) : undefined,
        center_y_mm: item.center_y_mm != null ? Number(item.center_y_mm) : undefined
      };
    }
    return copy;
  }

  function snapshotBaseSlots(plans) {
    var list = plans || [];
    for (var i = 0; i < list.length; i++) {
      var p = list[i];
      if (!p || !Array.isArray(p.slots)) continue;
      var key = String(p.room_id || ('idx_' + i));
      if (!basePlanSlots[key]) {
        basePlanSlots[key] = p.slots.map(function (s) {
          return {
            slot_key: s.slot_key,
            view_title: s.view_title,
            center_x_mm: Number(s.center_x_mm),
            center_y_mm: Number(s.center_y_mm),
            box_width_mm: Number(s.box_width_mm),
            box_height_mm: Number(s.box_height_mm)
          };
        });
      }
    }
  }
  snapshotBaseSlots(state.plans);
  if (state.default_plan) snapshotBaseSlots([state.default_plan]);

  function byId(id) {
    return (typeof document !== 'undefined' && typeof document.getElementById === 'function')
      ? document.getElementById(id)
      : null;
  }

  function queryAll(selector) {
    if (typeof document !== 'undefined' && typeof document.querySelectorAll === 'function') {
      try {
        return Array.prototype.slice.call(document.querySelectorAll(selector) || []);
      } catch (e) {
        return [];
      }
    }
    return [];
  }

  function trFold(s) {
    return String(s || '')
      .replace(/\u0130/g, 'i')
      .replace(/I/g, 'i')
      .replace(/\u0131/g, 'i')
      .replace(/[\u015e\u015f]/g, 's')
      .replace(/[\u011e\u011f]/g, 'g')
      .replace(/[\u00dc\u00fc]/g, 'u')
      .replace(/[\u00d6\u00f6]/g, 'o')
      .replace(/[\u00c7\u00e7]/g, 'c')
      .toLowerCase();
  }

  function getCheckboxRoomId(el) {
    if (!el) return '';
    if (typeof el.getAttribute === 'function') {
      var v = el.getAttribute('data-room-id');
      if (v) return String(v);
    }
    if (el.dataset && el.dataset.roomId) return String(el.dataset.roomId);
    if (el['data-room-id']) return String(el['data-room-id']);
    return '';
  }

  function collectRowCheckboxes() {
    var list = queryAll('.rb-row-chk');
    if (list.length > 0) return list;
    var tbody = byId('rbRowsBody');
    if (tbody && tbody.children) {
      var out = [];
      for (var i = 0; i < tbody.children.length; i++) {
        var row = tbody.children[i];
        if (row && typeof row.querySelector === 'function') {
          var chk = row.querySelector('.rb-row-chk');
          if (chk) out.push(chk);
        }
      }
      return out;
    }
    return [];
  }

  function collectOptions() {
    var scopeEl = byId('rbScope');
    var lvlEl = byId('rbLevelFilter');
    var scaleEl = byId('rbScale');
    var marginEl = byId('rbCropMargin');
    var prefixEl = byId('rbPrefix');
    var startEl = byId('rbStartNumber');
    var tbEl = byId('rbTitleBlock');
    var planTplEl = byId('rbPlanTemplate');
    var rcpTplEl = byId('rbRcpTemplate');
    var elevTplEl = byId('rbElevTemplate');
    var floorEl = byId('rbFloorCallout');
    var ceilingEl = byId('rbCeilingCallout');
    var elevEl = byId('rbElevations');
    var underlayEl = byId('rbClearUnderlay');
    var noteEl = byId('rbSummaryNote');
    var autoFitEl = byId('rbAutoFit');
    var skipEl = byId('rbSkipExisting');
    var trUpperEl = byId('rbTrUpper');

    var dirs = [];
    var dirBoxes = queryAll('.rb-dir-chk');
    for (var i = 0; i < dirBoxes.length; i++) {
      if (dirBoxes[i] && dirBoxes[i].checked && dirBoxes[i].value) {
        dirs.push(String(dirBoxes[i].value));
      }
    }
    if (dirs.length === 0) {
      dirs = ['N', 'E', 'S', 'W'];
    }

    var scaleVal = scaleEl && scaleEl.value ? Number(scaleEl.value) : 50;
    if (!scaleVal || isNaN(scaleVal)) scaleVal = 50;
    var marginVal = marginEl && marginEl.value ? Number(marginEl.value) : 250;
    if (isNaN(marginVal) || marginVal < 50) marginVal = 250;
    var startVal = startEl && startEl.value ? Number(startEl.value) : 101;
    if (isNaN(startVal) || startVal < 1) startVal = 101;

    return {
      scope: scopeEl && scopeEl.value ? String(scopeEl.value) : 'all_rooms',
      selected_ids: getSelectedIds(),
      levels: lvlEl && lvlEl.value ? [String(lvlEl.value)] : [],
      view_scale: scaleVal,
      crop_margin_mm: marginVal,
      sheet_number_prefix: prefixEl && prefixEl.value !== undefined ? String(prefixEl.value) : 'RB-',
      sheet_start_number: startVal,
      titleblock_name: tbEl && tbEl.value ? String(tbEl.value) : '',
      plan_view_template_name: planTplEl && planTplEl.value ? String(planTplEl.value) : '',
      ceiling_view_template_name: rcpTplEl && rcpTplEl.value ? String(rcpTplEl.value) : '',
      elevation_view_template_name: elevTplEl && elevTplEl.value ? String(elevTplEl.value) : '',
      create_floor_callout: floorEl ? !!floorEl.checked : true,
      create_ceiling_callout: ceilingEl ? !!ceilingEl.checked : true,
      create_elevations: elevEl ? !!elevEl.checked : true,
      directions: dirs,
      clear_underlay: underlayEl ? !!underlayEl.checked : true,
      include_finish_summary_note: noteEl ? !!noteEl.checked : true,
      auto_fit_scale: autoFitEl ? !!autoFitEl.checked : false,
      skip_existing_sheets: skipEl ? !!skipEl.checked : true,
      turkish_upper_case_names: trUpperEl ? !!trUpperEl.checked : true,
      slot_overrides: cloneOverrides(slotOverrides)
    };
  }

  function getSelectedIds() {
    var ids = [];
    for (var k in selectedSet) {
      if (Object.prototype.hasOwnProperty.call(selectedSet, k) && selectedSet[k]) {
        ids.push(String(k));
      }
    }
    return ids;
  }

  function syncSelectionFromDom() {
    selectedSet = {};
    var chks = collectRowCheckboxes();
    for (var i = 0; i < chks.length; i++) {
      var chk = chks[i];
      var rid = getCheckboxRoomId(chk);
      if (rid && chk.checked) {
        selectedSet[rid] = true;
      }
    }
    updateSelectionUi();
  }

  function updateSelectionUi() {
    var ids = getSelectedIds();
    var applyBtn = byId('rbApplyBtn');
    if (applyBtn) {
      applyBtn.disabled = (ids.length === 0);
    }
    var kpiSel = byId('rbKpiSelected');
    if (kpiSel) {
      kpiSel.textContent = String(ids.length);
    }
    var kpiScale = byId('rbKpiScale');
    var scaleEl = byId('rbScale');
    if (kpiScale && scaleEl && scaleEl.value) {
      kpiScale.textContent = '1:' + String(scaleEl.value);
    }
    renderSvgPreview();
    syncCommandBar();
  }

  function filterTable(resetPage) {
    if (resetPage) currentPage = 1;
    var searchEl = byId('rbSearch');
    var scopeEl = byId('rbScope');
    var lvlEl = byId('rbLevelFilter');
    var q = trFold(searchEl ? searchEl.value : '').trim();
    var scope = scopeEl && scopeEl.value ? String(scopeEl.value) : 'all_rooms';
    var lvlFilter = lvlEl && lvlEl.value ? String(lvlEl.value) : '';
    var rows = queryAll('#rbRowsBody tr.rb-row');
    if (rows.length === 0) {
      var tbody = byId('rbRowsBody');
      if (tbody && tbody.children) rows = Array.prototype.slice.call(tbody.children);
    }

    var matched = [];
    for (var i = 0; i < rows.length; i++) {
      var tr = rows[i];
      if (!tr) continue;
      var rid = getCheckboxRoomId(tr);
      var blob = trFold((typeof tr.getAttribute === 'function' ? tr.getAttribute('data-search') : '') || tr.textContent || '');
      var wetAttr = (typeof tr.getAttribute === 'function' ? tr.getAttribute('data-wet') : '') || '0';
      var rowLvl = (typeof tr.getAttribute === 'function' ? tr.getAttribute('data-level') : '') || '';
      var matchesSearch = !q || blob.indexOf(q) >= 0;
      var matchesLvl = !lvlFilter || rowLvl === lvlFilter;
      var matchesScope = true;
      if (scope === 'wet_areas_only') {
        matchesScope = (wetAttr === '1');
      } else if (scope === 'selected_rooms' && rid) {
        matchesScope = !!selectedSet[rid];
      }
      var isMatch = matchesSearch && matchesScope && matchesLvl;
      if (isMatch) matched.push(tr);
      if (!tr.style) tr.style = {};
      tr.style.display = 'none';
      tr.hidden = true;
      if (typeof tr.setAttribute === 'function') {
        tr.setAttribute('data-visible', '0');
      }
    }

    var totalPages = Math.max(1, Math.ceil(matched.length / pageSize));
    if (currentPage > totalPages) currentPage = totalPages;
    if (currentPage < 1) currentPage = 1;
    var startIdx = (currentPage - 1) * pageSize;
    var endIdx = Math.min(startIdx + pageSize, matched.length);
    for (var k = startIdx; k < endIdx; k++) {
      var mtr = matched[k];
      if (!mtr.style) mtr.style = {};
      mtr.style.display = '';
      mtr.hidden = false;
      if (typeof mtr.setAttribute === 'function') {
        mtr.setAttribute('data-visible', '1');
      }
    }

    var visLbl = byId('rbVisibleCountLbl');
    if (visLbl) visLbl.textContent = String(matched.length) + (state.lang === 'en' ? ' rooms' : ' mahal');
    var pageInfo = byId('rbPageInfo');
    if (pageInfo) pageInfo.textContent = String(currentPage) + ' / ' + String(totalPages);
    var prevPg = byId('rbPrevPageBtn');
    if (prevPg) prevPg.disabled = (currentPage <= 1);
    var nextPg = byId('rbNextPageBtn');
    if (nextPg) nextPg.disabled = (currentPage >= totalPages);

    var statusEl = byId('rbStatusBanner');
    if (statusEl && q) {
      statusEl.textContent = (state.lang === 'en' ? 'Filter: showing ' : 'Filtre: ') + String(matched.length) + (state.lang === 'en' ? ' rooms.' : ' mahal g\u00f6steriliyor.');
    }
  }

  function changePage(delta) {
    currentPage = Number(currentPage || 1) + Number(delta || 0);
    filterTable(false);
  }

  function slotLabel(slotKey) {
    var key = String(slotKey || '').toUpperCase();
    if (key === 'PLAN') return 'PLAN';
    if (key === 'RCP') return 'TAVAN';
    if (key === 'ELEV_N') return 'KUZEY';
    if (key === 'ELEV_E') return 'DOGU';
    if (key === 'ELEV_S') return 'GUNEY';
    if (key === 'ELEV_W') return 'BATI';
    if (key === 'SUMMARY') return 'OZET';
    return key || 'SLOT';
  }

  function findActivePlan() {
    var ids = getSelectedIds();
    var plans = state.plans || [];
    if (ids.length > 0) {
      for (var i = 0; i < plans.length; i++) {
        if (plans[i] && String(plans[i].room_id) === String(ids[0])) {
          return plans[i];
        }
      }
    }
    if (plans.length > 0) return plans[0];
    return state.default_plan || null;
  }

  function renderSvgPreview() {
    var host = byId('rbSvgPreview');
    if (!host) return;
    var plan = findActivePlan();
    var sw = (plan && plan.sheet_width_mm) ? Number(plan.sheet_width_mm) : 841;
    var sh = (plan && plan.sheet_height_mm) ? Number(plan.sheet_height_mm) : 594;
    var uw = (plan && plan.usable_width_mm) ? Number(plan.usable_width_mm) : 631;
    var uh = (plan && plan.usable_height_mm) ? Number(plan.usable_height_mm) : 564;
    var margin = Math.max(5, (sh - uh) * 0.5);
    var stripW = Math.max(40, sw - uw - 2 * margin);
    var stripX = sw - margin - stripW;

    if (plan && Array.isArray(plan.slots)) {
      applyOverridesToPlanSlots(plan, margin, uw, uh);
    }

    var floorEl = byId('rbFloorCallout');
    var rcpEl = byId('rbCeilingCallout');
    var elevEl = byId('rbElevations');
    var noteEl = byId('rbSummaryNote');
    var allowFloor = floorEl ? !!floorEl.checked : true;
    var allowRcp = rcpEl ? !!rcpEl.checked : true;
    var allowElev = elevEl ? !!elevEl.checked : true;
    var allowNote = noteEl ? !!noteEl.checked : true;

    var slots = (plan && plan.slots && plan.slots.length) ? plan.slots : [];
    var filteredSlots = [];
    for (var i = 0; i < slots.length; i++) {
      var s = slots[i];
      if (!s) continue;
      var k = String(s.slot_key || '').toUpperCase();
      if (k === 'PLAN' && !allowFloor) continue;
      if (k === 'RCP' && !allowRcp) continue;
      if (k === 'SUMMARY' && !allowNote) continue;
      if (k.indexOf('ELEV_') === 0 && !allowElev) continue;
      filteredSlots.push(s);
    }

    var parts = [];
    parts.push('<svg id=""rbBlueprintSvg"" viewBox=""0 0 ' + sw + ' ' + sh + '"" xmlns=""http://www.w3.org/2000/svg"">');
    parts.push('<rect class=\""rb-svg-sheet\"" x=\""0\"" y=\""0\"" width=\""' + sw + '\"" height=\""' + sh + '\"" rx=\""2\"" />');
    parts.push('<rect class=\""rb-svg-usable\"" x=\""' + margin + '\"" y=\""' + margin + '\"" width=\""' + uw + '\"" height=\""' + uh + '\"" />');
    parts.push('<rect class=\""rb-svg-titleblock\"" x=\""' + stripX + '\"" y=\""' + margin + '\"" width=\""' + stripW + '\"" height=\""' + uh + '\"" />');
    parts.push('<text class=\""rb-svg-tb-text\"" x=\""' + (stripX + stripW * 0.5) + '\"" y=\""' + (sh * 0.5) + '\"" text-anchor=\""middle\"">ANTET / TITLEBLOCK</text>');

    for (var j = 0; j < filteredSlots.length; j++) {
      var slot = filteredSlots[j];
      var sKey = String(slot.slot_key || '').toUpperCase();
      var w = Number(slot.box_width_mm || 90);
      var h = Number(slot.box_height_mm || 80);
      var cx = Number(slot.center_x_mm || (margin + 100));
      var cySvg = sh - Number(slot.center_y_mm || (sh * 0.5));
      var x = cx - w * 0.5;
      var y = cySvg - h * 0.5;
      var cls = 'rb-svg-slot-group';
      if (slotOverrides[sKey]) cls += ' is-custom';
      if (dragCtx && dragCtx.slotKey === sKey) cls += ' is-dragging';
      if (dragCtx && dragCtx.dropTargetKey === sKey) cls += ' is-drop-target';
      parts.push('<g class=""' + cls + '"" data-slot-key=""' + escHtml(sKey) + '"">');
      parts.push('<rect class=\""rb-svg-slot\"" x=\""' + x.toFixed(1) + '\"" y=\""' + y.toFixed(1) + '\"" width=\""' + w.toFixed(1) + '\"" height=\""' + h.toFixed(1) + '\"" rx=\""3\"" />');
      parts.push('<text class=\""rb-svg-slot-label\"" x=\""' + cx.toFixed(1) + '\"" y=\""' + cySvg.toFixed(1) + '\"" text-anchor=\""middle\"" dominant-baseline=\""central\"">' + escHtml(slotLabel(slot.slot_key)) + '</text>');
      parts.push('</g>');
    }
    parts.push('</svg>');
    host.innerHTML = parts.join('');

    var subEl = byId('rbPreviewSubtitle');
    if (subEl && plan) {
      var hasCustom = Object.keys(slotOverrides).length > 0;
      subEl.textContent = String((plan.sheet_number || '') + ' ' + (plan.sheet_name || '') + ' | 1:' + (plan.effective_scale || 50) + (hasCustom ? ' | Ozel Yerlesim' : '')).trim();
    }
  }

  function clampNum(v, minV, maxV) {
    return Math.max(minV, Math.min(maxV, v));
  }

  function recordSlotOverride(slotKey, cxMm, cyMm, margin, uw, uh) {
    var key = String(slotKey || '').toUpperCase();
    if (!key) return;
    slotOverrides[key] = {
      slot_key: key,
      normalized_x: Math.round(clampNum((cxMm - margin) / Math.max(1, uw), 0, 1) * 1000000) / 1000000,
      normalized_y: Math.round(clampNum((cyMm - margin) / Math.max(1, uh), 0, 1) * 1000000) / 1000000,
      center_x_mm: Math.round(cxMm * 100) / 100,
      center_y_mm: Math.round(cyMm * 100) / 100
    };
  }

  function applyOverridesToPlanSlots(plan, margin, uw, uh) {
    if (!plan || !Array.isArray(plan.slots)) return;
    for (var i = 0; i < plan.slots.length; i++) {
      var slot = plan.slots[i];
      if (!slot || !slot.slot_key) continue;
      var ov = slotOverrides[String(slot.slot_key).toUpperCase()];
      if (!ov) continue;
      var cx = ov.normalized_x != null && !isNaN(ov.normalized_x)
        ? margin + clampNum(Number(ov.normalized_x), 0, 1) * uw
        : (ov.center_x_mm != null && !isNaN(ov.center_x_mm) ? Number(ov.center_x_mm) : Number(slot.center_x_mm));
      var cy = ov.normalized_y != null && !isNaN(ov.normalized_y)
        ? margin + clampNum(Number(ov.normalized_y), 0, 1) * uh
        : (ov.center_y_mm != null && !isNaN(ov.center_y_mm) ? Number(ov.center_y_mm) : Number(slot.center_y_mm));
      var halfW = Math.min(Number(slot.box_width_mm || 90) * 0.5, uw * 0.5);
      var halfH = Math.min(Number(slot.box_height_mm || 80) * 0.5, uh * 0.5);
      slot.center_x_mm = Math.round(clampNum(cx, margin + halfW, margin + uw - halfW) * 100) / 100;
      slot.center_y_mm = Math.round(clampNum(cy, margin + halfH, margin + uh - halfH) * 100) / 100;
    }
  }

  function getPlanBounds(plan) {
    var sw = (plan && plan.sheet_width_mm) ? Number(plan.sheet_width_mm) : 841;
    var sh = (plan && plan.sheet_height_mm) ? Number(plan.sheet_height_mm) : 594;
    var uw = (plan && plan.usable_width_mm) ? Number(plan.usable_width_mm) : 631;
    var uh = (plan && plan.usable_height_mm) ? Number(plan.usable_height_mm) : 564;
    var margin = Math.max(5, (sh - uh) * 0.5);
    return { sw: sw, sh: sh, uw: uw, uh: uh, margin: margin };
  }

  function findSlotInPlan(plan, slotKey) {
    if (!plan || !Array.isArray(plan.slots)) return null;
    var target = String(slotKey || '').toUpperCase();
    for (var i = 0; i < plan.slots.length; i++) {
      if (plan.slots[i] && String(plan.slots[i].slot_key || '').toUpperCase() === target) {
        return plan.slots[i];
      }
    }
    return null;
  }

  function swapSlotsByKey(keyA, keyB) {
    var kA = String(keyA || '').toUpperCase();
    var kB = String(keyB || '').toUpperCase();
    if (!kA || !kB || kA === kB) return false;
    var plan = findActivePlan();
    if (!plan) return false;
    var sA = findSlotInPlan(plan, kA);
    var sB = findSlotInPlan(plan, kB);
    if (!sA || !sB) return false;

    var b = getPlanBounds(plan);
    var halfWA = Math.min(Number(sA.box_width_mm || 90) * 0.5, b.uw * 0.5);
    var halfHA = Math.min(Number(sA.box_height_mm || 80) * 0.5, b.uh * 0.5);
    var halfWB = Math.min(Number(sB.box_width_mm || 90) * 0.5, b.uw * 0.5);
    var halfHB = Math.min(Number(sB.box_height_mm || 80) * 0.5, b.uh * 0.5);

    var newAX = clampNum(Number(sB.center_x_mm), b.margin + halfWA, b.margin + b.uw - halfWA);
    var newAY = clampNum(Number(sB.center_y_mm), b.margin + halfHA, b.margin + b.uh - halfHA);
    var newBX = clampNum(Number(sA.center_x_mm), b.margin + halfWB, b.margin + b.uw - halfWB);
    var newBY = clampNum(Number(sA.center_y_mm), b.margin + halfHB, b.margin + b.uh - halfHB);

    sA.center_x_mm = Math.round(newAX * 100) / 100;
    sA.center_y_mm = Math.round(newAY * 100) / 100;
    sB.center_x_mm = Math.round(newBX * 100) / 100;
    sB.center_y_mm = Math.round(newBY * 100) / 100;

    recordSlotOverride(kA, sA.center_x_mm, sA.center_y_mm, b.margin, b.uw, b.uh);
    recordSlotOverride(kB, sB.center_x_mm, sB.center_y_mm, b.margin, b.uw, b.uh);

    var statusEl = byId('rbStatusBanner');
    if (statusEl) {
      statusEl.textContent = 'Gorunum yerleri degistirildi: ' + slotLabel(kA) + ' <-> ' + slotLabel(kB) + '. Uygula dediginizde paftaya islenecektir.';
    }
    renderSvgPreview();
    return true;
  }

  function moveSlotToMm(slotKey, targetXMm, targetYMm, snapMm) {
    var key = String(slotKey || '').toUpperCase();
    var plan = findActivePlan();
    var slot = findSlotInPlan(plan, key);
    if (!plan || !slot) return false;

    var b = getPlanBounds(plan);
    var grid = Number(snapMm || 0);
    var cx = Number(targetXMm);
    var cy = Number(targetYMm);
    if (grid > 0) {
      cx = Math.round(cx / grid) * grid;
      cy = Math.round(cy / grid) * grid;
    }

    var halfW = Math.min(Number(slot.box_width_mm || 90) * 0.5, b.uw * 0.5);
    var halfH = Math.min(Number(slot.box_height_mm || 80) * 0.5, b.uh * 0.5);
    cx = clampNum(cx, b.margin + halfW, b.margin + b.uw - halfW);
    cy = clampNum(cy, b.margin + halfH, b.margin + b.uh - halfH);

    slot.center_x_mm = Math.round(cx * 100) / 100;
    slot.center_y_mm = Math.round(cy * 100) / 100;
    recordSlotOverride(key, slot.center_x_mm, slot.center_y_mm, b.margin, b.uw, b.uh);

    var statusEl = byId('rbStatusBanner');
    if (statusEl) {
      statusEl.textContent = slotLabel(key) + ' yeni konuma tasindi (' + Math.round(slot.center_x_mm) + ', ' + Math.round(slot.center_y_mm) + ' mm).';
    }
    renderSvgPreview();
    return true;
  }

  function resetSlotLayout() {
    slotOverrides = {};
    var plans = state.plans || [];
    for (var i = 0; i < plans.length; i++) {
      var p = plans[i];
      if (!p) continue;
      var key = String(p.room_id || ('idx_' + i));
      if (basePlanSlots[key]) {
        p.slots = basePlanSlots[key].map(function (s) {
          return {
            slot_key: s.slot_key,
            view_title: s.view_title,
            center_x_mm: Number(s.center_x_mm),
            center_y_mm: Number(s.center_y_mm),
            box_width_mm: Number(s.box_width_mm),
            box_height_mm: Number(s.box_height_mm)
          };
        });
      }
    }
    if (state.default_plan && basePlanSlots[String(state.default_plan.room_id || 'idx_0')]) {
      var defKey = String(state.default_plan.room_id || 'idx_0');
      state.default_plan.slots = basePlanSlots[defKey].map(function (s) {
        return {
          slot_key: s.slot_key,
          view_title: s.view_title,
          center_x_mm: Number(s.center_x_mm),
          center_y_mm: Number(s.center_y_mm),
          box_width_mm: Number(s.box_width_mm),
          box_height_mm: Number(s.box_height_mm)
        };
      });
    }
    var statusEl = byId('rbStatusBanner');
    if (statusEl) {
      statusEl.textContent = 'Pafta yerlesimi varsayilan duzene sifirlandi.';
    }
    renderSvgPreview();
  }

  function findSlotKeyFromTarget(node) {
    var cur = node;
    while (cur && cur !== document) {
      if (typeof cur.getAttribute === 'function') {
        var k = cur.getAttribute('data-slot-key');
        if (k) return String(k).toUpperCase();
      }
      cur = cur.parentNode;
    }
    return '';
  }

  function clientToSvgMm(svgEl, clientX, clientY, sw, sh) {
    if (!svgEl || typeof svgEl.getBoundingClientRect !== 'function') {
      return { xMm: clientX, yMm: sh - clientY };
    }
    var rect = svgEl.getBoundingClientRect();
    if (!rect || !rect.width || !rect.height) {
      return { xMm: clientX, yMm: sh - clientY };
    }
    var svgX = ((clientX - rect.left) / rect.width) * sw;
    var svgY = ((clientY - rect.top) / rect.height) * sh;
    return { xMm: svgX, yMm: sh - svgY };
  }

  function hitTestSlot(plan, skipKey, xMm, yMm) {
    if (!plan || !Array.isArray(plan.slots)) return '';
    for (var i = 0; i < plan.slots.length; i++) {
      var s = plan.slots[i];
      if (!s || !s.slot_key) continue;
      var sk = String(s.slot_key).toUpperCase();
      if (sk === skipKey) continue;
      var hw = Number(s.box_width_mm || 90) * 0.5;
      var hh = Number(s.box_height_mm || 80) * 0.5;
      if (Math.abs(xMm - Number(s.center_x_mm)) <= hw && Math.abs(yMm - Number(s.center_y_mm)) <= hh) {
        return sk;
      }
    }
    return '';
  }

  function postAction(subAction) {
    var payload = {
      cmd: 'tool_action',
      subAction: String(subAction || 'preview'),
      callback: 'rbReceive',
      doc_key: String(state.doc_key || ''),
      preview_fingerprints: state.fingerprints || {},
      selected_ids: getSelectedIds(),
      sheet_id: lastCreatedSheetId,
      ui_state: collectUiState(),
      options: collectOptions()
    };

    if (typeof window !== 'undefined' && window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
      window.chrome.webview.postMessage(JSON.stringify(payload));
    }
    return payload;
  }

  function handleReceive(rawResp) {
    var resp = rawResp;
    if (typeof resp === 'string') {
      try { resp = JSON.parse(resp); } catch (e) { resp = { ok: false, message: resp }; }
    }
    if (!resp) return;

    if (resp.last_created_sheet_id) {
      lastCreatedSheetId = String(resp.last_created_sheet_id);
    }
    if (resp.plans && Array.isArray(resp.plans)) {
      basePlanSlots = {};
      snapshotBaseSlots(resp.plans);
      state.plans = resp.plans;
      var kpiSheets = byId('rbKpiSheets');
      if (kpiSheets) kpiSheets.textContent = String(resp.plans.length);
      renderSvgPreview();
      renderDryRunBreakdown(resp);
    }
    if (resp.dryrun) {
      switchTab('dryrun');
      renderDryRunBreakdown(resp);
    }
    if (resp.fingerprints) {
      state.fingerprints = resp.fingerprints;
    }
    if (resp.selected_ids && Array.isArray(resp.selected_ids)) {
      var want = {};
      for (var i = 0; i < resp.selected_ids.length; i++) {
        want[String(resp.selected_ids[i])] = true;
      }
      var chks = collectRowCheckboxes();
      for (var j = 0; j < chks.length; j++) {
        var rid = getCheckboxRoomId(chks[j]);
        if (rid) chks[j].checked = !!want[rid];
      }
      syncSelectionFromDom();
    }

    var statusEl = byId('rbStatusBanner');
    if (statusEl && (resp.message || resp.detail)) {
      statusEl.textContent = String(resp.message || resp.detail);
    }
  }

  function wireDom() {
    var rowsBody = byId('rbRowsBody');
    if (rowsBody && typeof rowsBody.addEventListener === 'function') {
      rowsBody.addEventListener('change', function () {
        syncSelectionFromDom();
      });
    }

    var chks = collectRowCheckboxes();
    for (var i = 0; i < chks.length; i++) {
      var chk = chks[i];
      if (chk && typeof chk.addEventListener === 'function') {
        chk.addEventListener('change', function () {
          syncSelectionFromDom();
        });
      }
      var rid = getCheckboxRoomId(chk);
      if (rid && chk.checked) {
        selectedSet[rid] = true;
      }
    }

    var selectAll = byId('rbSelectAllChk');
    if (selectAll && typeof selectAll.addEventListener === 'function') {
      selectAll.addEventListener('change', function () {
        var target = !!selectAll.checked;
        var boxes = collectRowCheckboxes();
        for (var j = 0; j < boxes.length; j++) {
          if (boxes[j]) boxes[j].checked = target;
        }
        syncSelectionFromDom();
      });
    }

    var selectWetBtn = byId('rbSelectWetBtn');
    if (selectWetBtn && typeof selectWetBtn.addEventListener === 'function') {
      selectWetBtn.addEventListener('click', function () {
        var wetMap = {};
        var cands = state.candidates || [];
        for (var j = 0; j < cands.length; j++) {
          if (cands[j] && cands[j].is_wet_area) {
            wetMap[String(cands[j].room_id)] = true;
          }
        }
        var boxes = collectRowCheckboxes();
        for (var k = 0; k < boxes.length; k++) {
          var id = getCheckboxRoomId(boxes[k]);
          if (id) boxes[k].checked = !!wetMap[id];
        }
        syncSelectionFromDom();
      });
    }

    var searchEl = byId('rbSearch');
    if (searchEl && typeof searchEl.addEventListener === 'function') {
      searchEl.addEventListener('input', function () { filterTable(true); });
    }

    var lvlFilterEl = byId('rbLevelFilter');
    if (lvlFilterEl && typeof lvlFilterEl.addEventListener === 'function') {
      lvlFilterEl.addEventListener('change', function () { filterTable(true); });
    }

    var prevPageBtn = byId('rbPrevPageBtn');
    if (prevPageBtn && typeof prevPageBtn.addEventListener === 'function') {
      prevPageBtn.addEventListener('click', function () { changePage(-1); });
    }

    var nextPageBtn = byId('rbNextPageBtn');
    if (nextPageBtn && typeof nextPageBtn.addEventListener === 'function') {
      nextPageBtn.addEventListener('click', function () { changePage(1); });
    }

    var tabRooms = byId('rbTabRooms');
    if (tabRooms && typeof tabRooms.addEventListener === 'function') {
      tabRooms.addEventListener('click', function () { switchTab('rooms'); });
    }

    var tabDry = byId('rbTabDryRun');
    if (tabDry && typeof tabDry.addEventListener === 'function') {
      tabDry.addEventListener('click', function () { switchTab('dryrun'); renderDryRunBreakdown(); });
    }

    var scaleCtrl = byId('rbScale');
    if (scaleCtrl && typeof scaleCtrl.addEventListener === 'function') {
      scaleCtrl.addEventListener('change', function () {
        var af = byId('rbAutoFit');
        if (af) af.checked = false;
        filterTable(false);
        updateSelectionUi();
      });
    }

    var reactiveIds = ['rbScope', 'rbCropMargin', 'rbPrefix', 'rbStartNumber', 'rbFloorCallout', 'rbCeilingCallout', 'rbElevations', 'rbSummaryNote', 'rbClearUnderlay', 'rbAutoFit', 'rbSkipExisting', 'rbTrUpper'];
    for (var r = 0; r < reactiveIds.length; r++) {
      var el = byId(reactiveIds[r]);
      if (el && typeof el.addEventListener === 'function') {
        el.addEventListener('change', function () {
          filterTable(false);
          updateSelectionUi();
        });
      }
    }

    var previewBtn = byId('rbPreviewBtn');
    if (previewBtn && typeof previewBtn.addEventListener === 'function') {
      previewBtn.addEventListener('click', function () {
        syncSelectionFromDom();
        postAction('preview');
      });
    }

    var dryRunBtn = byId('rbDryRunBtn');
    if (dryRunBtn && typeof dryRunBtn.addEventListener === 'function') {
      dryRunBtn.addEventListener('click', function () {
        syncSelectionFromDom();
        switchTab('dryrun');
        renderDryRunBreakdown();
        postAction('dryrun');
      });
    }

    var applyBtn = byId('rbApplyBtn');
    if (applyBtn && typeof applyBtn.addEventListener === 'function') {
      applyBtn.addEventListener('click', function () {
        syncSelectionFromDom();
        if (getSelectedIds().length === 0) return;
        postAction('create_room_book');
      });
    }

    var exportBtn = byId('rbExportCsvBtn');
    if (exportBtn && typeof exportBtn.addEventListener === 'function') {
      exportBtn.addEventListener('click', function () {
        postAction('export_csv');
      });
    }

    var exportXlsxBtn = byId('rbExportXlsxBtn');
    if (exportXlsxBtn && typeof exportXlsxBtn.addEventListener === 'function') {
      exportXlsxBtn.addEventListener('click', function () {
        postAction('export_xlsx');
      });
    }

    var exportHtmlBtn = byId('rbExportHtmlReportBtn');
    if (exportHtmlBtn && typeof exportHtmlBtn.addEventListener === 'function') {
      exportHtmlBtn.addEventListener('click', function () {
        postAction('export_html_report');
      });
    }

    var openSheetBtn = byId('rbOpenSheetBtn');
    if (openSheetBtn && typeof openSheetBtn.addEventListener === 'function') {
      openSheetBtn.addEventListener('click', function () {
        postAction('open_view');
      });
    }

    var pickRevitBtn = byId('rbSelectInRevitBtn');
    if (pickRevitBtn && typeof pickRevitBtn.addEventListener === 'function') {
      pickRevitBtn.addEventListener('click', function () {
        postAction('select_elements');
      });
    }

    var langBtn = byId('rbLangBtn');
    if (langBtn && typeof langBtn.addEventListener === 'function') {
      langBtn.addEventListener('click', function () {
        state.lang = (state.lang === 'tr') ? 'en' : 'tr';
        applyI18n();
      });
    }

    var resetLayoutBtn = byId('rbResetLayoutBtn');
    if (resetLayoutBtn && typeof resetLayoutBtn.addEventListener === 'function') {
      resetLayoutBtn.addEventListener('click', function () {
        resetSlotLayout();
      });
    }

    var svgHost = byId('rbSvgPreview');
    if (svgHost && typeof svgHost.addEventListener === 'function') {
      svgHost.addEventListener('mousedown', function (ev) {
        var slotKey = findSlotKeyFromTarget(ev && ev.target);
        if (!slotKey) return;
        var plan = findActivePlan();
        var slot = findSlotInPlan(plan, slotKey);
        if (!plan || !slot) return;
        var b = getPlanBounds(plan);
        var svgEl = byId('rbBlueprintSvg');
        var pt = clientToSvgMm(svgEl, Number(ev.clientX || 0), Number(ev.clientY || 0), b.sw, b.sh);
        dragCtx = {
          slotKey: slotKey,
          origXMm: Number(slot.center_x_mm),
          origYMm: Number(slot.center_y_mm),
          offsetXMm: Number(slot.center_x_mm) - pt.xMm,
          offsetYMm: Number(slot.center_y_mm) - pt.yMm,
          lastXMm: pt.xMm,
          lastYMm: pt.yMm,
          moved: false,
          dropTargetKey: ''
        };
        if (ev && typeof ev.preventDefault === 'function') ev.preventDefault();
        renderSvgPreview();
      });
    }

    if (typeof window !== 'undefined' && typeof window.addEventListener === 'function') {
      window.addEventListener('mousemove', function (ev) {
        if (!dragCtx) return;
        var plan = findActivePlan();
        if (!plan) return;
        var b = getPlanBounds(plan);
        var svgEl = byId('rbBlueprintSvg');
        var pt = clientToSvgMm(svgEl, Number(ev.clientX || 0), Number(ev.clientY || 0), b.sw, b.sh);
        var candX = pt.xMm + dragCtx.offsetXMm;
        var candY = pt.yMm + dragCtx.offsetYMm;
        if (Math.abs(candX - dragCtx.origXMm) > 2 || Math.abs(candY - dragCtx.origYMm) > 2) {
          dragCtx.moved = true;
        }
        dragCtx.lastXMm = candX;
        dragCtx.lastYMm = candY;
        var hit = hitTestSlot(plan, dragCtx.slotKey, pt.xMm, pt.yMm);
        dragCtx.dropTargetKey = hit;
        if (!hit && dragCtx.moved) {
          var s = findSlotInPlan(plan, dragCtx.slotKey);
          if (s) {
            var hw = Math.min(Number(s.box_width_mm || 90) * 0.5, b.uw * 0.5);
            var hh = Math.min(Number(s.box_height_mm || 80) * 0.5, b.uh * 0.5);
            s.center_x_mm = Math.round(clampNum(candX, b.margin + hw, b.margin + b.uw - hw) * 100) / 100;
            s.center_y_mm = Math.round(clampNum(candY, b.margin + hh, b.margin + b.uh - hh) * 100) / 100;
          }
        }
        renderSvgPreview();
      });

      window.addEventListener('mouseup', function () {
        if (!dragCtx) return;
        var ctx = dragCtx;
        dragCtx = null;
        var plan = findActivePlan();
        if (ctx.dropTargetKey) {
          var s = findSlotInPlan(plan, ctx.slotKey);
          if (s) {
            s.center_x_mm = ctx.origXMm;
            s.center_y_mm = ctx.origYMm;
          }
          swapSlotsByKey(ctx.slotKey, ctx.dropTargetKey);
          return;
        }
        if (ctx.moved) {
          moveSlotToMm(ctx.slotKey, ctx.lastXMm, ctx.lastYMm, 5);
          return;
        }
        renderSvgPreview();
      });
    }

    var uis = state.ui_state || {};
    if (uis.search && searchEl) searchEl.value = String(uis.search);
    if (uis.level_filter && lvlFilterEl) lvlFilterEl.value = String(uis.level_filter);
    if (uis.page) currentPage = Math.max(1, Number(uis.page) || 1);
    if (uis.search || uis.level_filter || currentPage > 1) filterTable(false);
    if (uis.active_tab === 'dryrun') { switchTab('dryrun'); renderDryRunBreakdown(); }
    updateSelectionUi();
    registerCommandBar();
  }

  if (typeof window !== 'undefined') {
    window.rbReceive = handleReceive;
    window.__rbSyncSelection = syncSelectionFromDom;
    window.__rbPostAction = postAction;
    window.__rbSwapSlots = swapSlotsByKey;
    window.__rbMoveSlot = moveSlotToMm;
    window.__rbResetLayout = resetSlotLayout;
    window.__rbGetSlotOverrides = function () { return cloneOverrides(slotOverrides); };
    window.__rbSwitchTab = switchTab;
    window.__rbCollectUiState = collectUiState;
    window.__rbChangePage = changePage;
    if (typeof window.addEventListener === 'function') {
      window.addEventListener('veltavex:action-result', function (ev) {
        if (ev && ev.detail) handleReceive(ev.detail);
      });
    }
  }

  wireDom();
})();
";
        }
    }
}
