/*
 * Builds one complete bilingual page, in Turkish or English, for a Revit wall tool with two modes:
 * copying a wall or wall-type parameter onto hosted elements, and numbering walls in sequence. The
 * method first normalizes every input into a list and resolves the language and the starting mode.
 * It then renders the checklists, option lists and the fire/acoustic audit table on the server and
 * serializes a seed object that becomes the script's WM_STATE. Inline CSS and JavaScript follow:
 * the script gathers the form into a payload for window.__veltavexStudioAction and applies host
 * replies through applyWallMarkStudioPayload. The finished markup passes through
 * ThemeShell.EnhanceStudioHtmlForWebView before it is returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Studio;

namespace Veltavex.Tools.WallMarkTo
{
    /// <summary>
    /// HTML rendering for the Wall Mark To studio cockpit.
    /// Builds the page inline, injecting live hosted-type elements, wall numbering candidates, and parameter option metadata.
    /// </summary>
    public static partial class WallMarkMath
    {
        /// <summary>
        /// Renders the premium Wall Mark To cockpit WebView2 HTML.
        /// </summary>
        public static string RenderWallMarkStudioHtml(
            IEnumerable<HostedTypeStudioRecord> hostedTypes,
            IEnumerable<ParamOptionDto> wallSourceOptions,
            IEnumerable<ParamOptionDto> wallTypeSourceOptions,
            IEnumerable<ParamOptionDto> hostedTargetOptions,
            IEnumerable<WallNumberingCandidateRecord> wallCandidates,
            IEnumerable<ParamOptionDto>? seqWallParamOptions = null,
            IEnumerable<ParamOptionDto>? seqTypeParamOptions = null,
            IDictionary<string, object>? fireAcousticAudit = null,
            int distinctHostWallCount = 0,
            string initialMode = "transfer",
            string lang = "tr",
            IDictionary<string, object>? uiState = null)
        {
            // Only a lang value that equals "en" after trimming, ignoring case, selects English;
            // null, "de" or "tr" all fall back to Turkish. For example " EN " trims to "EN" and
            // gives English.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // T closes over isEn and returns one of two already-built strings, so interpolated
            // text in both arguments is formatted even though only one is used.
            string T(string tr, string en) => isEn ? en : tr;
            // langCode is normalized to exactly "en" or "tr" and is reused in four places: the
            // html lang attribute, the seed JSON read by the script as WM_STATE.lang, the gauge
            // renderer and the theme shell call.
            string langCode = isEn ? "en" : "tr";

            // Each input is materialized once with ToList, with null treated as empty, so the
            // counts, sums and repeated loops below never enumerate a lazy source twice. Because
            // ToList makes a new list, the defaults added below never touch the caller's
            // collection.
            var elementsList = (hostedTypes ?? Enumerable.Empty<HostedTypeStudioRecord>()).ToList();
            var wallSrcList = (wallSourceOptions ?? Enumerable.Empty<ParamOptionDto>()).ToList();
            var typeSrcList = (wallTypeSourceOptions ?? Enumerable.Empty<ParamOptionDto>()).ToList();
            var hostTargetList = (hostedTargetOptions ?? Enumerable.Empty<ParamOptionDto>()).ToList();
            var wallsList = (wallCandidates ?? Enumerable.Empty<WallNumberingCandidateRecord>()).ToList();
            var seqWallParams = (seqWallParamOptions ?? Enumerable.Empty<ParamOptionDto>()).ToList();
            var seqTypeParams = (seqTypeParamOptions ?? Enumerable.Empty<ParamOptionDto>()).ToList();

            // When the caller supplies no sequential wall parameters, a single "Mark" string
            // option is injected. This keeps the sequential target dropdown from ever rendering
            // empty and keeps WM_STATE.seq_wall_options non-empty for onWmSeqTargetChanged.
            if (seqWallParams.Count == 0)
                seqWallParams.Add(new ParamOptionDto { KeyToken = "Mark", Name = "Mark", Label = "Mark [String]", DisplayLabel = "Mark [String]", Storage = "String" });
            // The "Type Mark" default plays the same role for WM_STATE.seq_type_options, which the
            // script loads into the target dropdown when the sequential scope is switched to
            // type_mark.
            if (seqTypeParams.Count == 0)
                seqTypeParams.Add(new ParamOptionDto { KeyToken = "Type Mark", Name = "Type Mark", Label = "Type Mark [String]", DisplayLabel = "Type Mark [String]", Storage = "String" });

            // A saved UI state can override initialMode, but only when its operation_mode is
            // "sequential" or "transfer" in any casing. Any other value leaves initialMode in
            // place.
            string activeMode = initialMode;
            if (uiState != null && uiState.TryGetValue("operation_mode", out var modeObj) && modeObj != null)
            {
                // The boxed value is converted with the invariant culture. A null conversion
                // result becomes an empty string before trimming, so it fails both comparisons
                // below.
                string m = (Convert.ToString(modeObj, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                if (string.Equals(m, "sequential", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(m, "transfer", StringComparison.OrdinalIgnoreCase)) activeMode = m;
            }
            // The resolved mode is collapsed to exactly "sequential" or "transfer"; null or any
            // other text gives "transfer". For example, uiState operation_mode "Sequential" gives
            // modeNorm "sequential", while initialMode "review" with no uiState gives "transfer".
            string modeNorm = string.Equals((activeMode ?? "transfer").Trim(), "sequential", StringComparison.OrdinalIgnoreCase) ? "sequential" : "transfer";

            // The total of InstanceCount across all type records feeds the hero KPI, the scope
            // text, the seed's total_hosted and the gauge. Enumerable.Sum over int throws
            // OverflowException instead of wrapping.
            int totalHostedInstances = elementsList.Sum(t => t.InstanceCount);
            // Category names for the filter dropdown: blank categories show as "Hosted", names are
            // trimmed, duplicates are removed case-insensitively, and the result is sorted
            // case-insensitively. For example "Doors", "doors " and null give the two options
            // "Doors" and "Hosted".
            List<string> typeCategories = elementsList.Select(t => string.IsNullOrWhiteSpace(t.Category) ? "Hosted" : t.Category.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            // Level names for the sequential level filter are built the same way, with a blank
            // level shown as "L0".
            List<string> wallLevels = wallsList.Select(w => string.IsNullOrWhiteSpace(w.LevelName) ? "L0" : w.LevelName.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(l => l, StringComparer.OrdinalIgnoreCase).ToList();

            // WWF Audit
            int wwfMismatchCount = 0;
            // The parsed mismatch rows are kept apart from mismatch_count. The header shows the
            // count from the audit, while the table shows only the rows that parsed as
            // dictionaries.
            List<Dictionary<string, object>> wwfMismatches = new List<Dictionary<string, object>>();
            // A null audit leaves the count at zero and the row list empty, which suppresses the
            // whole audit block further down.
            if (fireAcousticAudit != null)
            {
                // mismatch_count may arrive as any convertible object, for example a boxed long or
                // the string "3". It is converted with the invariant culture; a non-numeric string
                // throws FormatException.
                if (fireAcousticAudit.TryGetValue("mismatch_count", out var cObj) && cObj != null)
                    wwfMismatchCount = Convert.ToInt32(cObj, System.Globalization.CultureInfo.InvariantCulture);
                // mismatches only needs to be non-generically enumerable. A plain string would
                // pass this test, but its characters are not dictionaries, so it adds no rows.
                if (fireAcousticAudit.TryGetValue("mismatches", out var mObj) && mObj is System.Collections.IEnumerable mList)
                {
                    // Items that are not IDictionary<string, object> are skipped silently.
                    foreach (var item in mList)
                    {
                        // Each row is copied into a new dictionary with an ordinal comparer, so
                        // the key lookups in the table loop are case-sensitive whatever comparer
                        // the source used.
                        if (item is IDictionary<string, object> dItem)
                            wwfMismatches.Add(new Dictionary<string, object>(dItem, StringComparer.Ordinal));
                    }
                }
            }

            // The default source token is chosen by PickDefaultParamToken from the available wall
            // options, given the listed names in order of preference. The same token preselects
            // the source select and is written to the seed as selected_source_token.
            string defaultSourceToken = PickDefaultParamToken(wallSrcList, new[] { "Mark", "Type Mark", "Fire Rating", "Comments" });
            // The target default works the same way over the writable hosted-target options and
            // goes into the seed as selected_target_token.
            string defaultTargetToken = PickDefaultParamToken(hostTargetList, new[] { "Mark", "Comments" });
            // The sequential default only preselects the rendered sequential target dropdown; it
            // is not stored in the seed.
            string defaultSeqToken = PickDefaultParamToken(seqWallParams, new[] { "Mark", "Comments" });

            // The first option has an empty value, which filterWmTypeChecklist treats as "no
            // category filter". Its label carries the type count, for example "All Categories (12
            // Types)".
            var catOptsHtml = new StringBuilder("<option value=''>" + PyText.HtmlEscape(T($"Tüm Kategoriler ({elementsList.Count} Tip)", $"All Categories ({elementsList.Count} Types)")) + "</option>");
            // Each category is escaped once and used as both the option value and its text. The
            // script lowercases both this value and each item's data-cat before comparing them.
            foreach (string ct in typeCategories)
            {
                string esc = PyText.HtmlEscape(ct);
                catOptsHtml.Append($"<option value='{esc}'>{esc}</option>");
            }

            // Same "all" pattern for levels, with the wall count in the label, for example "All
            // Levels (85 Walls)". The empty value disables the level filter in
            // filterWmWallChecklist.
            var lvlOptsHtml = new StringBuilder("<option value=''>" + PyText.HtmlEscape(T($"Tüm Katlar ({wallsList.Count} Duvar)", $"All Levels ({wallsList.Count} Walls)")) + "</option>");
            foreach (string lv in wallLevels)
            {
                // The escaped level name is compared, lowercased, with each wall item's data-level
                // attribute.
                string esc = PyText.HtmlEscape(lv);
                lvlOptsHtml.Append($"<option value='{esc}'>{esc}</option>");
            }

            // The type checklist is rendered on the server. Each label carries data-cat and
            // data-search for client-side filtering, and its checkbox value is the TypeId that
            // getWmSelectedTypeIds collects.
            var typesChecklistHtml = new StringBuilder();
            // With no hosted types the list shows a message pointing to the sequential tab and has
            // no checkboxes. A later transfer payload then sends hosted_types as ['__NONE__'].
            if (elementsList.Count == 0)
            {
                typesChecklistHtml.Append("<div style='padding:14px;color:var(--wm-muted);text-align:center;'>" + PyText.HtmlEscape(T("Modelde duvara bağlı family elemanı bulunamadı. Sıralı Duvar Pozlandırma sekmesini kullanabilirsiniz.", "No wall-hosted family elements found in model. You can use the Sequential Wall Numbering tab.")) + "</div>");
            }
            else
            {
                foreach (var el in elementsList)
                {
                    // The initial check state comes from each record's Selected flag, so the host
                    // decides which types start in scope.
                    string chk = el.Selected ? " checked='checked'" : string.Empty;
                    // The search text is the label plus the category, lowercased before escaping.
                    // The script matches it by substring against the lowercased query. For
                    // example, label "Single Flush 0915x2134" with category "Doors" gives "single
                    // flush 0915x2134 doors", so the query "flush" matches.
                    string disc = PyText.HtmlEscape((el.Label + " " + el.Category).ToLowerInvariant());
                    string val = PyText.HtmlEscape(el.TypeId);
                    string cat = PyText.HtmlEscape(el.Category);
                    string lbl = PyText.HtmlEscape(el.Label);
                    // The count badge is localized by hand ("pcs" or "adet") rather than through
                    // T.
                    string cnt = isEn ? $"{el.InstanceCount} pcs" : $"{el.InstanceCount} adet";
                    // Changing a type checkbox runs onWmTypeSelectionChanged, which invalidates
                    // any preview and asks the host for studio_refresh_types with the new
                    // selection.
                    typesChecklistHtml.Append($"<label class='wm-type-item' data-cat='{cat}' data-search='{disc}'>" +
                        $"<input type='checkbox' class='wm-type-cb' value='{val}'{chk} onchange='onWmTypeSelectionChanged()'/>" +
                        $"<span class='wm-type-lbl'>{lbl}</span>" +
                        $"<span class='wm-type-cat'>{cat}</span>" +
                        $"<span class='wm-type-cnt'>{cnt}</span></label>");
                }
            }

            // The wall checklist for sequential mode follows the same structure, keyed by wall
            // element id and filtered by level.
            var wallsChecklistHtml = new StringBuilder();
            if (wallsList.Count == 0)
            {
                // With no walls the sequential checklist has no checkboxes, and wall_ids are sent
                // as ['__NONE__'].
                wallsChecklistHtml.Append("<div style='padding:14px;color:var(--wm-muted);text-align:center;'>" + PyText.HtmlEscape(T("Aktif dokümanda duvar elemanı bulunamadı.", "No wall elements found in the active document.")) + "</div>");
            }
            else
            {
                // Every wall row starts checked, so all listed walls are in scope until the user
                // narrows the list.
                foreach (var wall in wallsList)
                {
                    // The id shown and posted back prefers ElementIdText. When that is empty it
                    // falls back to ElementId formatted with the invariant culture. The same
                    // escaped text is the checkbox value, the "#id" label and the start of the
                    // search text.
                    string idText = PyText.HtmlEscape(!string.IsNullOrEmpty(wall.ElementIdText) ? wall.ElementIdText : wall.ElementId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    string lvl = PyText.HtmlEscape(wall.LevelName);
                    string typ = PyText.HtmlEscape(wall.WallTypeName);
                    // A blank current mark is shown as "(Empty)" or "(Boş)". This text is escaped
                    // at the point of use, not here.
                    string cur = string.IsNullOrWhiteSpace(wall.CurrentMark) ? T("(Boş)", "(Empty)") : wall.CurrentMark;
                    // The search text joins the id, type name, level, current mark and type mark.
                    // Null fields interpolate as empty strings, and the whole text is lowercased
                    // before escaping.
                    string disc = PyText.HtmlEscape($"{idText} {wall.WallTypeName} {wall.LevelName} {wall.CurrentMark} {wall.TypeMark}".ToLowerInvariant());
                    // A wall checkbox change runs markWmSeqDirty, which refreshes the sample code
                    // and clears the review.
                    wallsChecklistHtml.Append($"<label class='wm-wall-item' data-level='{lvl}' data-search='{disc}'>" +
                        $"<input type='checkbox' class='wm-wall-cb' value='{idText}' checked='checked' onchange='markWmSeqDirty()'/>" +
                        $"<span class='wm-type-lbl'>#{idText} • {typ}</span>" +
                        $"<span class='wm-type-cat'>{lvl}</span>" +
                        $"<span class='wm-type-cnt'>Mark: {PyText.HtmlEscape(cur)}</span></label>");
                }
            }

            // BuildParamOptionsHtml gets the option list, the token to preselect and the text to
            // show when the list is empty. Only the wall-instance source options are rendered
            // here; the wall-type list reaches the page only through the seed's
            // wall_type_source_options.
            string srcOptsHtml = BuildParamOptionsHtml(wallSrcList, defaultSourceToken, T("Ortak duvar parametresi yok", "No common wall parameters")).ToString();
            // The target select shows its own placeholder when no common writable parameter
            // exists.
            string trgOptsHtml = BuildParamOptionsHtml(hostTargetList, defaultTargetToken, T("Yazılabilir ortak hedef parametre yok", "No common writable target parameters")).ToString();
            // The "Mark" empty text cannot show here, because seqWallParams always holds at least
            // the injected default.
            string seqOptsHtml = BuildParamOptionsHtml(seqWallParams, defaultSeqToken, "Mark").ToString();

            // The audit block is rendered only when at least one mismatch row parsed. It goes
            // inside the transfer panel, so it is hidden in sequential mode.
            var wwfBlock = new StringBuilder();
            if (wwfMismatches.Count > 0)
            {
                wwfBlock.Append("<div class='wm-fa-box'><div style='display:flex;align-items:center;justify-content:space-between;gap:8px;margin-bottom:6px;'>");
                // The header count is the audit's mismatch_count. It can be larger than the number
                // of rows shown, because the table below is capped.
                wwfBlock.Append($"<strong>{WmSvgIcon("shield", 14)} {PyText.HtmlEscape(T("Yangın & Akustik Tutarlılık Denetimi", "Fire & Acoustic Consistency Audit"))} ({wwfMismatchCount} {PyText.HtmlEscape(T("uyumsuzluk", "mismatches"))})</strong>");
                wwfBlock.Append($"</div><table class='wm-mini-tbl'><thead><tr><th>{PyText.HtmlEscape(T("Host Duvar", "Host Wall"))}</th><th>Hosted ID</th><th>{PyText.HtmlEscape(T("Bulgu", "Finding"))}</th><th>{PyText.HtmlEscape(T("Duvar", "Wall"))}</th><th>{PyText.HtmlEscape(T("Eleman", "Element"))}</th><th>{PyText.HtmlEscape(T("Açıklama", "Details"))}</th></tr></thead><tbody>");
                // At most the first 40 mismatch rows are rendered.
                foreach (var dlg in wwfMismatches.Take(40))
                {
                    // Each cell looks up a fixed key. The id columns fall back to "-" and the
                    // others to an empty string, and each value is passed through
                    // TurkishText.ToUnicode and then HTML-escaped.
                    string hwid = PyText.HtmlEscape(TurkishText.ToUnicode(dlg.TryGetValue("host_wall_id", out var v1) ? v1 : "-"));
                    string hid = PyText.HtmlEscape(TurkishText.ToUnicode(dlg.TryGetValue("hosted_id", out var v2) ? v2 : "-"));
                    string ctype = PyText.HtmlEscape(TurkishText.ToUnicode(dlg.TryGetValue("check_type", out var v3) ? v3 : ""));
                    string wval = PyText.HtmlEscape(TurkishText.ToUnicode(dlg.TryGetValue("wall_value", out var v4) ? v4 : ""));
                    string hval = PyText.HtmlEscape(TurkishText.ToUnicode(dlg.TryGetValue("hosted_value", out var v5) ? v5 : ""));
                    // The Details column uses message_tr for both languages, since no English
                    // message key is read.
                    string msg = PyText.HtmlEscape(TurkishText.ToUnicode(dlg.TryGetValue("message_tr", out var v6) ? v6 : ""));
                    // The finding type is shown as a warn badge. The id cells are prefixed with
                    // "#", for example "#12345".
                    wwfBlock.Append($"<tr><td><code>#{hwid}</code></td><td><code>#{hid}</code></td><td><span class='wm-badge warn'>{ctype}</span></td><td>{wval}</td><td>{hval}</td><td>{msg}</td></tr>");
                }
                wwfBlock.Append("</tbody></table></div>");
            }

            // The seed object becomes WM_STATE in the script. is_reviewed and can_apply start
            // false, so Apply stays disabled until a host preview reply enables it, and rows
            // starts empty. ui_state is copied into a new ordinal dictionary so the script can
            // restore filters, search text and scroll position.
            string payloadSeedJson = Json.Dumps(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["tool"] = "wall_mark_to",
                ["lang"] = langCode,
                ["operation_mode"] = modeNorm,
                ["source_scope"] = "wall",
                ["overwrite_mode"] = "all",
                ["selected_source_token"] = defaultSourceToken,
                ["selected_target_token"] = defaultTargetToken,
                ["wall_source_options"] = wallSrcList.Select(OptionToDict).ToList(),
                ["wall_type_source_options"] = typeSrcList.Select(OptionToDict).ToList(),
                ["target_options"] = hostTargetList.Select(OptionToDict).ToList(),
                ["seq_wall_options"] = seqWallParams.Select(OptionToDict).ToList(),
                ["seq_type_options"] = seqTypeParams.Select(OptionToDict).ToList(),
                ["is_reviewed"] = false,
                ["can_apply"] = false,
                ["total_hosted"] = totalHostedInstances,
                ["type_count"] = elementsList.Count,
                ["distinct_walls"] = distinctHostWallCount,
                ["wall_candidate_count"] = wallsList.Count,
                ["ui_state"] = uiState != null ? new Dictionary<string, object?>(uiState, StringComparer.Ordinal) : new Dictionary<string, object?>(StringComparer.Ordinal),
                ["rows"] = new List<object>(),
            }).Replace("</", "<\\/");

            // The gauge SVG is rendered once here from the scope counts. It is replaced only if a
            // later host reply includes gauge_svg.
            string gaugeSvg = RenderWallMarkTransferGaugeSvg(totalHostedInstances, elementsList.Count, distinctHostWallCount, langCode);

            // The theme is driven entirely by CSS custom properties. The dark palette applies when
            // the html element has the prm-dark class or data-theme='dark'. Print rules hide the
            // workspace, toolbar, inspector, pager and export menu, so Print / PDF outputs the
            // hero and the preview table on A4 landscape. The export menu and the pager start
            // hidden until the script shows them, and grids collapse to one column below 980px and
            // 1080px.
            var cssBlock = @"
:root{
  --wm-bg:#F1F5F9;--wm-card:#FFFFFF;--wm-alt:#F8FAFC;--wm-ink:#0F172A;--wm-muted:#475569;
  --wm-lbl:#334155;--wm-bd:#CBD5E1;--wm-line:#E2E8F0;--wm-brand:#1763AB;--wm-brand-dk:#124E87;
  --wm-good:#059669;--wm-good-dk:#047857;--wm-warn:#D97706;--wm-warn-ink:#B45309;
  --wm-soft:#EFF6FF;--wm-soft-bd:#BFDBFE;--wm-hover:#F0F7FF;--wm-active:#E0F2FE;
  --wm-fa-bg:#FFFBEB;--wm-fa-bd:#FDE68A;--wm-review-bg:#F0F7FF;--wm-review-bd:#BFDBFE;
  --wm-dirty-bg:#FFFBEB;--wm-dirty-bd:#FDE68A;--wm-th-bg:#F1F5F9;
}
html.prm-dark,html[data-theme='dark']{
  --wm-bg:#0B1220;--wm-card:#111927;--wm-alt:#172235;--wm-ink:#F8FAFC;--wm-muted:#CBD5E1;
  --wm-lbl:#CBD5E1;--wm-bd:#334155;--wm-line:#263449;--wm-brand:#60A5FA;--wm-brand-dk:#3B82F6;
  --wm-good:#34D399;--wm-good-dk:#10B981;--wm-warn:#FBBF24;--wm-warn-ink:#FDE68A;
  --wm-soft:#172554;--wm-soft-bd:#2563EB;--wm-hover:#1E293B;--wm-active:#1E3A5F;
  --wm-fa-bg:#2A1E0A;--wm-fa-bd:#92400E;--wm-review-bg:#13233B;--wm-review-bd:#2563EB;
  --wm-dirty-bg:#2A1E0A;--wm-dirty-bd:#92400E;--wm-th-bg:#172235;
}
*{box-sizing:border-box;}
body{margin:0;padding:16px;font-family:'Segoe UI',Inter,system-ui,sans-serif;background:var(--wm-bg);color:var(--wm-ink);font-size:12.5px;}
.wm-hero{background:linear-gradient(135deg,#0B1F3A 0%,#1763AB 58%,#1D4ED8 100%);color:#FFFFFF;border-radius:14px;padding:18px 20px;margin-bottom:14px;box-shadow:0 6px 20px rgba(11,31,58,0.18);}
.wm-hero .wm-eyebrow{font-size:10.5px;font-weight:800;color:#BFDBFE;letter-spacing:.08em;text-transform:uppercase;display:flex;align-items:center;gap:6px;}
.wm-hero .wm-h1{margin:5px 0 4px 0;font-size:20px;font-weight:800;color:#FFFFFF;}
.wm-hero .wm-sub{color:#DBEAFE;font-size:12.3px;margin-bottom:14px;line-height:1.45;}
.wm-card{background:var(--wm-card);border:1px solid var(--wm-bd);border-radius:12px;padding:16px;margin-bottom:14px;box-shadow:0 2px 6px rgba(15,23,42,.05);}
.wm-kpi-grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(160px,1fr));gap:10px;}
.wm-kpi{background:rgba(255,255,255,0.10);border:1px solid rgba(255,255,255,0.20);border-radius:10px;padding:10px 12px;backdrop-filter:blur(4px);}
.wm-kpi-val{font-size:21px;font-weight:800;color:#FFFFFF;line-height:1.15;}
.wm-kpi-lbl{font-size:10.8px;color:#DBEAFE;font-weight:700;margin-top:3px;}
.wm-tabs{display:flex;gap:8px;flex-wrap:wrap;margin-bottom:12px;border-bottom:1px solid var(--wm-line);padding-bottom:10px;}
.wm-tab{display:inline-flex;align-items:center;gap:6px;padding:8px 14px;border-radius:8px;border:1px solid var(--wm-bd);background:var(--wm-card);color:var(--wm-lbl);font-weight:700;font-size:12.5px;cursor:pointer;}
.wm-tab.active{background:#1763AB;color:#FFFFFF;border-color:#1763AB;}
.wm-studio-grid{display:grid;grid-template-columns:minmax(310px,1.1fr) minmax(320px,1fr);gap:14px;}
@media(max-width:980px){.wm-studio-grid{grid-template-columns:1fr;}}
.wm-step-box{background:var(--wm-alt);border:1px solid var(--wm-line);border-radius:10px;padding:12px;display:flex;flex-direction:column;gap:9px;}
.wm-step-title{display:flex;justify-content:space-between;align-items:center;gap:8px;font-size:12.5px;font-weight:800;color:var(--wm-ink);flex-wrap:wrap;}
.wm-ctrl-lbl{display:block;font-size:11px;font-weight:700;color:var(--wm-lbl);margin-bottom:3px;}
.wm-select,.wm-input{width:100%;padding:7px 9px;border-radius:7px;border:1px solid var(--wm-bd);background:var(--wm-card);color:var(--wm-ink);font-size:12px;font-family:inherit;}
.wm-select:disabled,.wm-input:disabled{background:var(--wm-bg);color:var(--wm-muted);}
.wm-checklist{background:var(--wm-card);border:1px solid var(--wm-bd);border-radius:8px;height:215px;overflow-y:auto;padding:4px;}
.wm-type-item,.wm-wall-item{display:flex;align-items:center;gap:7px;padding:5px 8px;border-radius:6px;font-size:11.8px;cursor:pointer;border-bottom:1px solid var(--wm-line);}
.wm-type-item:hover,.wm-wall-item:hover{background:var(--wm-hover);}
.wm-type-lbl{flex:1;font-weight:600;color:var(--wm-ink);word-break:break-word;}
.wm-type-cat{font-size:10px;font-weight:700;padding:1px 6px;border-radius:999px;background:var(--wm-alt);color:var(--wm-muted);white-space:nowrap;border:1px solid var(--wm-line);}
.wm-type-cnt{font-size:10.5px;font-weight:800;padding:1px 7px;border-radius:999px;background:var(--wm-soft);color:var(--wm-brand);white-space:nowrap;}
.wm-scope-bar{font-size:11.5px;font-weight:700;color:var(--wm-ink);background:var(--wm-soft);border:1px solid var(--wm-soft-bd);border-radius:7px;padding:6px 10px;}
.wm-review-bar{margin-top:12px;padding:10px 14px;border-radius:9px;border:1px solid var(--wm-review-bd);background:var(--wm-review-bg);display:flex;flex-wrap:wrap;gap:10px;justify-content:space-between;align-items:center;}
.wm-review-bar.dirty{background:var(--wm-dirty-bg);border-color:var(--wm-dirty-bd);}
.wm-btn{display:inline-flex;align-items:center;gap:5px;padding:7px 12px;border-radius:7px;border:1px solid var(--wm-bd);background:var(--wm-card);color:var(--wm-ink);font-size:12px;font-weight:700;cursor:pointer;font-family:inherit;text-decoration:none;}
.wm-btn:hover:not(:disabled){background:var(--wm-hover);}
.wm-btn.primary{background:#1763AB;color:#FFFFFF;border-color:#1763AB;}
.wm-btn.primary:hover:not(:disabled){background:#124E87;}
.wm-btn.success{background:#059669;color:#FFFFFF;border-color:#059669;}
.wm-btn.success:hover:not(:disabled){background:#047857;}
.wm-btn.sm{padding:4px 9px;font-size:11px;}
.wm-btn:disabled{opacity:.48;cursor:not-allowed;}
.wm-export-wrap{position:relative;display:inline-block;}
.wm-export-menu{display:none;position:absolute;right:0;top:calc(100% + 4px);min-width:205px;background:var(--wm-card);border:1px solid var(--wm-bd);border-radius:8px;box-shadow:0 10px 24px rgba(15,23,42,0.22);padding:5px;z-index:1200;}
.wm-export-menu.is-open{display:flex;flex-direction:column;gap:4px;}
.wm-export-item{display:flex;align-items:center;gap:6px;width:100%;text-align:left;padding:6px 9px;border-radius:6px;border:1px solid transparent;background:transparent;color:var(--wm-ink);font-size:11.5px;font-weight:600;cursor:pointer;font-family:inherit;}
.wm-export-item:hover{background:var(--wm-soft);color:var(--wm-brand);border-color:var(--wm-soft-bd);}
.wm-split{display:grid;grid-template-columns:minmax(0,1fr) 355px;gap:14px;align-items:start;}
@media(max-width:1080px){.wm-split{grid-template-columns:1fr;}}
.wm-panel{background:var(--wm-card);border:1px solid var(--wm-bd);border-radius:10px;padding:14px;overflow-x:auto;}
.wm-inspector{background:var(--wm-card);border:1px solid var(--wm-bd);border-radius:10px;padding:14px;position:sticky;top:14px;}
.wm-toolbar{display:flex;gap:8px;flex-wrap:wrap;margin-bottom:10px;align-items:center;}
table{width:100%;border-collapse:collapse;font-size:12px;}
th,td{padding:8px 9px;border-bottom:1px solid var(--wm-line);text-align:left;vertical-align:middle;}
th{background:var(--wm-th-bg);color:var(--wm-lbl);font-size:11px;text-transform:uppercase;position:sticky;top:0;}
tr.wm-row:hover{background:var(--wm-hover);}
tr.wm-row.active-row{background:var(--wm-active);outline:1px solid var(--wm-brand);}
.wm-pill-radio{display:inline-flex;align-items:center;gap:5px;font-size:11.5px;font-weight:700;padding:5px 10px;border-radius:999px;background:var(--wm-card);color:var(--wm-ink);border:1px solid var(--wm-bd);cursor:pointer;}
.wm-grid-2{display:grid;grid-template-columns:1fr 1fr;gap:8px;}
.wm-grid-3{display:grid;grid-template-columns:repeat(3,1fr);gap:8px;}
.wm-badge{display:inline-block;font-size:10.5px;font-weight:700;padding:2px 8px;border-radius:999px;border:1px solid transparent;white-space:nowrap;}
.wm-badge.warn{background:var(--wm-fa-bg);color:var(--wm-warn-ink);border-color:var(--wm-fa-bd);}
.wm-fa-box{margin-top:12px;padding:10px 12px;border-radius:9px;background:var(--wm-fa-bg);border:1px solid var(--wm-fa-bd);}
.wm-mini-tbl{width:100%;border-collapse:collapse;font-size:11px;}
.wm-mini-tbl th,.wm-mini-tbl td{padding:4px 6px;border-bottom:1px solid var(--wm-fa-bd);}
.wm-status-banner{margin-top:10px;padding:8px 11px;border-radius:8px;background:var(--wm-alt);border:1px solid var(--wm-line);font-size:12px;color:var(--wm-ink);}
.wm-pager{display:none;justify-content:space-between;align-items:center;gap:8px;margin-top:10px;padding:8px 10px;border-radius:8px;background:var(--wm-alt);border:1px solid var(--wm-line);font-size:11.5px;font-weight:600;color:var(--wm-muted);}
.wm-insp-box{background:var(--wm-alt);border:1px solid var(--wm-line);border-radius:8px;padding:10px;font-size:12px;margin-bottom:10px;}
.wm-insp-row{display:flex;justify-content:space-between;padding:4px 0;border-bottom:1px dashed var(--wm-line);}
.wm-insp-row:last-child{border-bottom:none;}
.wm-cell-sub{font-size:10.5px;color:var(--wm-muted);}
.wm-after-val{font-weight:700;color:var(--wm-brand);}
@page{size:A4 landscape;margin:10mm;}
@media print{
  body{background:#FFFFFF!important;color:#0F172A!important;padding:0!important;}
  .wm-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact;}
  #wmStudioWorkspace,.wm-toolbar,.wm-inspector,.wm-pager,.wm-export-wrap{display:none!important;}
  .wm-split{display:block!important;}
  .wm-panel{border:none!important;padding:0!important;box-shadow:none!important;}
  thead{display:table-header-group;}
  tr{break-inside:avoid;}
}
";

            // The page is assembled in a fixed order: head and styles, hero KPIs, the workspace
            // with tabs, both mode panels and the review bar, the preview table with the
            // inspector, then the script. The element ids written here are looked up by the
            // script, so renaming one breaks its handlers.
            var htmlSb = new StringBuilder();
            // The lang attribute uses the normalized langCode, so it is only ever "en" or "tr".
            htmlSb.Append("<!DOCTYPE html><html lang='").Append(langCode).Append("'><head><meta charset='utf-8'/>");
            // The title is a literal and not localized; the ampersand is pre-escaped as &amp;.
            htmlSb.Append("<title>Wall Mark To — Host-to-Hosted &amp; Sequential Wall Numbering Studio</title>");
            htmlSb.Append("<style>").Append(cssBlock).Append("</style></head><body>");

            // The hero's gradient and white text are fixed and do not follow the theme variables;
            // print styles force its background colors to print.
            htmlSb.Append("<div class='wm-hero'>");
            // The eyebrow line is not localized and appears the same in both languages.
            htmlSb.Append($"<div class='wm-eyebrow'>{WmSvgIcon("transfer", 14)} VELTAVEX HOST-TO-INSERT &amp; SEQUENTIAL WALL MARK ENGINE</div>");
            htmlSb.Append($"<h1 class='wm-h1'>{PyText.HtmlEscape(T("Wall Mark To — Duvar Pozlandırma & Konuk Eleman Parametre Aktarımı", "Wall Mark To — Wall Numbering & Hosted Parameter Transfer Studio"))}</h1>");
            htmlSb.Append($"<div class='wm-sub'>{PyText.HtmlEscape(T("Mod 1: Duvar / WallType parametrelerini kapı, pencere ve duvar-konuklu elemanlara sonekli (-A/-1) aktarın. Mod 2: Seçili duvarlara veya WallType tiplerine sıralı Wall Mark / Type Mark numaralandırması uygulayın.", "Mode 1: Transfer Wall / WallType parameters to hosted doors, windows, and openings with automatic suffixes (-A/-1). Mode 2: Apply sequential Wall Mark / Type Mark numbering across selected walls or WallTypes."))}</div>");
            htmlSb.Append("<div class='wm-kpi-grid'>");
            // The three result KPIs start at 0. applyWallMarkStudioPayload fills them when a reply
            // carries changed_count, with the skipped KPI showing skipped_count plus unset_count,
            // for example 4 + 3 = 7.
            htmlSb.Append($"<div class='wm-kpi'><div class='wm-kpi-val' id='wmKpiChanged'>0</div><div class='wm-kpi-lbl'>{PyText.HtmlEscape(T("Güncellenecek", "Will Change"))}</div></div>");
            htmlSb.Append($"<div class='wm-kpi'><div class='wm-kpi-val' id='wmKpiUnchanged' style='color:#6EE7B7;'>0</div><div class='wm-kpi-lbl'>{PyText.HtmlEscape(T("Aynı / Değişmeyen", "Unchanged"))}</div></div>");
            htmlSb.Append($"<div class='wm-kpi'><div class='wm-kpi-val' id='wmKpiSkipped' style='color:#FDE68A;'>0</div><div class='wm-kpi-lbl'>{PyText.HtmlEscape(T("Boş Kaynak / Korunan", "Unset / Protected"))}</div></div>");
            // The scope KPI is static and shows hosted elements over host walls, for example "37 /
            // 12"; the script never updates it.
            htmlSb.Append($"<div class='wm-kpi'><div class='wm-kpi-val' id='wmKpiScope'>{totalHostedInstances} / {distinctHostWallCount}</div><div class='wm-kpi-lbl'>{PyText.HtmlEscape(T("Hosted Eleman / Host Duvar", "Hosted Elements / Host Walls"))}</div></div>");
            // The fire/acoustic KPI is green when the audit count is zero and orange otherwise,
            // and it is never updated after rendering.
            htmlSb.Append($"<div class='wm-kpi'><div class='wm-kpi-val' id='wmKpiFa' style='color:{(wwfMismatchCount == 0 ? "#6EE7B7" : "#FDBA74")};'>{wwfMismatchCount}</div><div class='wm-kpi-lbl'>{PyText.HtmlEscape(T("Yangın / Akustik Bulgu", "Fire / Acoustic Findings"))}</div></div>");
            htmlSb.Append("</div></div>"); // hero

            // This section has the id wmStudioWorkspace, which the print rules hide as a whole.
            htmlSb.Append("<section class='wm-card' id='wmStudioWorkspace'>");
            htmlSb.Append("<div class='wm-tabs'>");
            // The active tab class is set on the server from modeNorm, so the correct tab is
            // highlighted before the script runs. Clicking a tab calls setWmOperationMode, which
            // swaps the panels, stores the mode in WM_STATE and clears the review.
            htmlSb.Append($"<button type='button' class='wm-tab{(modeNorm == "transfer" ? " active" : "")}' id='wmTabTransfer' onclick=\"setWmOperationMode('transfer')\">{WmSvgIcon("transfer", 14)} {PyText.HtmlEscape(T("Host Duvar -> Hosted Eleman Aktarımı", "Host Wall -> Hosted Element Transfer"))}</button>");
            htmlSb.Append($"<button type='button' class='wm-tab{(modeNorm == "sequential" ? " active" : "")}' id='wmTabSequential' onclick=\"setWmOperationMode('sequential')\">{WmSvgIcon("hash", 14)} {PyText.HtmlEscape(T("Sıralı Wall Mark / Type Mark Numaralandırma", "Sequential Wall Mark / Type Mark Numbering"))}</button>");
            // This hidden input holds the mode that getWmOperationMode reads. Any value other than
            // 'sequential' is read as transfer.
            htmlSb.Append($"<input type='hidden' id='wmOperationMode' data-prm-key='operation_mode' value='{modeNorm}'/>");
            htmlSb.Append("</div>");

            // TRANSFER PANEL
            htmlSb.Append($"<div id='wmModeTransferPanel' style='display:{(modeNorm == "transfer" ? "block" : "none")};'>");
            // The transfer panel's display style was set on the server from modeNorm just above,
            // so only one panel is visible on first paint.
            htmlSb.Append("<div class='wm-studio-grid'>");
            htmlSb.Append("<div class='wm-step-box'>");
            // Select All checks only the items currently visible under the filter, while Clear
            // unchecks every item, hidden ones included. Both then run onWmTypeSelectionChanged.
            htmlSb.Append($"<div class='wm-step-title'><span>{WmSvgIcon("door", 14)} {PyText.HtmlEscape(T("1. Duvara Bağlı Family Tipleri", "1. Wall-Hosted Family Types"))}</span><div style='display:flex;gap:5px;'><button type='button' class='wm-btn sm' onclick='wmSelectAllTypes(true)'>{WmSvgIcon("select_all", 12)} {PyText.HtmlEscape(T("Tümünü Seç", "Select All"))}</button><button type='button' class='wm-btn sm' onclick='wmSelectAllTypes(false)'>{WmSvgIcon("clear", 12)} {PyText.HtmlEscape(T("Temizle", "Clear"))}</button></div></div>");
            // Category filter changes only show or hide rows on the client; no host round trip
            // happens.
            htmlSb.Append($"<div style='display:flex;gap:6px;'><select id='wmCatFilter' data-prm-key='hosted_category_filter' class='wm-select' style='max-width:190px;' onchange='filterWmTypeChecklist()'>{catOptsHtml}</select>");
            // Typing filters as you type by substring against data-search; the category and the
            // query must both match.
            htmlSb.Append($"<input type='search' id='wmTypeSearch' data-prm-key='type_search' class='wm-input' placeholder='{PyText.HtmlEscape(T("Family veya tip ara...", "Search family or type..."))}' oninput='filterWmTypeChecklist()'/></div>");
            // The checklist body is the server-rendered HTML built above.
            htmlSb.Append($"<div class='wm-checklist' id='wmTypeChecklist' data-prm-multi='hosted_types'>{typesChecklistHtml}</div>");
            // Initial scope text, replaced whenever a host reply carries scope_text. For example,
            // 4 types, 37 hosted elements and 12 walls in English gives "4 / 4 family types
            // selected • 37 hosted elements across 12 host walls in scope."
            htmlSb.Append($"<div class='wm-scope-bar' id='wmScopeText'>{PyText.HtmlEscape(elementsList.Count > 0 ? (isEn ? $"{elementsList.Count} / {elementsList.Count} family types selected • {totalHostedInstances} hosted elements across {distinctHostWallCount} host walls in scope." : $"{elementsList.Count} / {elementsList.Count} family tipi seçili • {distinctHostWallCount} duvar üzerinde {totalHostedInstances} konuk eleman kapsama dahil.") : T("Duvar üzerinde konuk eleman yok. Sıralı Duvar Pozlandırma modunu kullanabilirsiniz.", "No wall-hosted elements found. You can use the Sequential Wall Numbering mode."))}</div>");
            htmlSb.Append("</div>"); // scope

            htmlSb.Append("<div style='display:flex;flex-direction:column;gap:10px;'>");
            htmlSb.Append("<div class='wm-step-box'>");
            htmlSb.Append($"<div class='wm-step-title'><span>{WmSvgIcon("tag", 14)} {PyText.HtmlEscape(T("2. Kaynak & Hedef Parametre Seçimi", "2. Source & Target Parameter Mapping"))}</span>");
            // This button sends studio_refresh_types with the full current payload, so the host
            // can recompute the common source and target parameter lists.
            htmlSb.Append($"<button type='button' class='wm-btn sm' onclick='refreshWmTypes(true)'>{WmSvgIcon("refresh", 12)} {PyText.HtmlEscape(T("Ortak Parametreleri Yenile", "Refresh Common Params"))}</button></div>");
            // The source scope radios copy the checked value ('wall' or 'wall_type') into the
            // hidden wmSourceScope input, which collectWmPayload sends as source_scope. Switching
            // also clears the review and requests a refresh, because the valid source parameters
            // differ between the scopes.
            htmlSb.Append($"<div style='display:flex;gap:6px;flex-wrap:wrap;'><label class='wm-pill-radio'><input type='radio' name='wmSrcScope' value='wall' checked='checked' onchange='onWmSourceScopeChanged()'/> {WmSvgIcon("wall", 13)} {PyText.HtmlEscape(T("Host Duvar (Instance)", "Host Wall (Instance)"))}</label><label class='wm-pill-radio'><input type='radio' name='wmSrcScope' value='wall_type' onchange='onWmSourceScopeChanged()'/> {WmSvgIcon("tag", 13)} {PyText.HtmlEscape(T("Duvar Tipi (WallType)", "Wall Type (WallType)"))}</label><input type='hidden' id='wmSourceScope' data-prm-key='source_scope' value='wall'/></div>");
            // The source select is rebuilt from a reply's source_options and disabled when that
            // list is empty. Changing it clears the review and re-syncs the suffix pattern's
            // enabled state.
            htmlSb.Append($"<div><label class='wm-ctrl-lbl' for='wmSourceParam'>{PyText.HtmlEscape(T("Okunacak Duvar Parametresi", "Source Wall Parameter"))}</label><select id='wmSourceParam' data-prm-key='source_key' class='wm-select' onchange='onWmSourceParamChanged()'>{srcOptsHtml}</select></div>");
            // The target select is rebuilt the same way from target_options. Its option text, not
            // only its value, is sent as target_param.
            htmlSb.Append($"<div><label class='wm-ctrl-lbl' for='wmTargetParam'>{PyText.HtmlEscape(T("Yazılacak Konuk Eleman Parametresi", "Target Hosted Element Parameter"))}</label><select id='wmTargetParam' data-prm-key='target_key' class='wm-select' onchange='markWmReviewDirty()'>{trgOptsHtml}</select></div>");
            // In transfer mode this select supplies the payload's overwrite_mode; sequential mode
            // reads wmSeqOverwrite instead.
            htmlSb.Append($"<div><label class='wm-ctrl-lbl' for='wmOverwriteMode'>{PyText.HtmlEscape(T("Yazma Modu", "Overwrite Mode"))}</label><select id='wmOverwriteMode' data-prm-key='overwrite_mode' class='wm-select' onchange='markWmReviewDirty()'>");
            htmlSb.Append($"<option value='all' selected='selected'>{PyText.HtmlEscape(T("Tümünü Güncelle (Overwrite All)", "Overwrite All Targets"))}</option>");
            htmlSb.Append($"<option value='empty_only'>{PyText.HtmlEscape(T("Sadece Boş Hedefleri Doldur (Empty Only)", "Fill Empty Targets Only"))}</option>");
            htmlSb.Append("</select></div></div>");

            htmlSb.Append("<div class='wm-step-box'>");
            htmlSb.Append($"<div class='wm-step-title'><span>{WmSvgIcon("hash", 14)} {PyText.HtmlEscape(T("3. Çoklu Eleman Sonek Şablonu", "3. Multi-Element Suffix Template"))}</span></div>");
            // The suffix pattern default and the preset buttons use doubled braces so the
            // interpolated C# string emits a literal "{LETTER}" or "{NUMBER}"; the placeholder
            // text inside T is not interpolated and uses single braces. With the checkbox off,
            // suffix_pattern is sent empty. With it on but the field blank, '-{LETTER}' is sent.
            // Each preset re-enables the checkbox and the input before writing its value.
            htmlSb.Append($"<label style='display:flex;align-items:center;gap:7px;font-size:12px;font-weight:700;cursor:pointer;'><input type='checkbox' id='wmEnableSuffix' data-prm-key='enable_suffix' checked='checked' onchange='onWmSuffixToggle()'/><span>{PyText.HtmlEscape(T("Aynı duvardaki çoklu elemanlara otomatik sonek ekle (tek elemanda boş)", "Append automatic suffix for multiple inserts on the same wall (blank for single)"))}</span></label>");
            htmlSb.Append($"<div style='display:flex;gap:6px;align-items:center;'><input type='text' id='wmSuffixPattern' data-prm-key='suffix_pattern' class='wm-input' value='-{{LETTER}}' placeholder='{PyText.HtmlEscape(T("-{LETTER} veya -{NUMBER}", "-{LETTER} or -{NUMBER}"))}' oninput='markWmReviewDirty()'/><button type='button' class='wm-btn sm' onclick=\"setWmSuffixPreset('-{{LETTER}}')\">-{{LETTER}}</button><button type='button' class='wm-btn sm' onclick=\"setWmSuffixPreset('-{{NUMBER}}')\">-{{NUMBER}}</button><button type='button' class='wm-btn sm' onclick=\"setWmSuffixPreset('/{{LETTER}}')\">/{{LETTER}}</button><button type='button' class='wm-btn sm' onclick=\"setWmSuffixPreset('_{{LETTER}}')\">_{{LETTER}}</button></div>");
            htmlSb.Append("</div>"); // suffix

            htmlSb.Append("</div></div>"); // grid ending
            // The audit table is appended at the end of the transfer panel, after the step grid.
            htmlSb.Append(wwfBlock.ToString());
            htmlSb.Append("</div>"); // transfer panel ending

            // SEQUENTIAL PANEL
            htmlSb.Append($"<div id='wmModeSequentialPanel' style='display:{(modeNorm == "sequential" ? "block" : "none")};'>");
            // The sequential panel is shown or hidden from modeNorm in the same way as the
            // transfer panel.
            htmlSb.Append("<div class='wm-studio-grid'>");
            htmlSb.Append("<div class='wm-step-box'>");
            // The wall Select All and Clear buttons follow the same visible-only rule as the type
            // buttons but call markWmSeqDirty and send no refresh request.
            htmlSb.Append($"<div class='wm-step-title'><span>{WmSvgIcon("wall", 14)} {PyText.HtmlEscape(T("1. Pozlandırılacak Duvarlar", "1. Walls to Number"))}</span><div style='display:flex;gap:5px;'><button type='button' class='wm-btn sm' onclick='wmSelectAllWalls(true)'>{WmSvgIcon("select_all", 12)} {PyText.HtmlEscape(T("Tüm Duvarlar", "All Walls"))}</button><button type='button' class='wm-btn sm' onclick='wmSelectAllWalls(false)'>{WmSvgIcon("clear", 12)} {PyText.HtmlEscape(T("Temizle", "Clear"))}</button></div></div>");
            // The level filter compares the lowercased option value with each wall item's
            // lowercased data-level.
            htmlSb.Append($"<div style='display:flex;gap:6px;'><select id='wmSeqLevelFilter' data-prm-key='seq_level_filter' class='wm-select' style='max-width:175px;' onchange='filterWmWallChecklist()'>{lvlOptsHtml}</select>");
            htmlSb.Append($"<input type='search' id='wmSeqSearch' data-prm-key='seq_search' class='wm-input' placeholder='{PyText.HtmlEscape(T("Duvar ID, Tip veya Mark ara...", "Search Wall ID, Type, or Mark..."))}' oninput='filterWmWallChecklist()'/></div>");
            htmlSb.Append($"<div class='wm-checklist' id='wmWallChecklist' data-prm-multi='wall_ids'>{wallsChecklistHtml}</div>");
            // This text is static and counts every listed wall, not only the checked ones; no host
            // reply replaces it.
            htmlSb.Append($"<div class='wm-scope-bar' id='wmSeqScopeText'>{PyText.HtmlEscape(isEn ? $"{wallsList.Count} wall(s) ready (only checked rows are numbered)." : $"{wallsList.Count} duvar hazır (yalnızca işaretli satırlar pozlandırılır).")}</div>");
            htmlSb.Append("</div>"); // scope

            htmlSb.Append("<div class='wm-step-box'>");
            htmlSb.Append($"<div class='wm-step-title'><span>{WmSvgIcon("hash", 14)} {PyText.HtmlEscape(T("2. Sıralı Poz Şablonu & Kurallar", "2. Sequential Code Pattern & Rules"))}</span></div>");
            // Changing the target scope rebuilds the parameter select from
            // WM_STATE.seq_type_options for type_mark or seq_wall_options for wall_mark. It
            // rebuilds only when that list is non-empty, and it always clears the review.
            htmlSb.Append($"<div class='wm-grid-2'><div><label class='wm-ctrl-lbl' for='wmSeqTarget'>{PyText.HtmlEscape(T("Hedef Kapsam", "Target Scope"))}</label><select id='wmSeqTarget' data-prm-key='seq_target' class='wm-select' onchange='onWmSeqTargetChanged()'>");
            // These two option labels are fixed English text.
            htmlSb.Append("<option value='wall_mark' selected='selected'>Wall Instance (Mark)</option><option value='type_mark'>Wall Type (Type Mark)</option></select></div>");
            // The payload sends this select's value as seq_target_param, falling back to the
            // selected option's text, or "Mark", when the value is empty.
            htmlSb.Append($"<div><label class='wm-ctrl-lbl' for='wmSeqTargetParam'>{PyText.HtmlEscape(T("Hedef Yazılabilir Parametre", "Target Writable Parameter"))}</label><select id='wmSeqTargetParam' data-prm-key='seq_target_param' class='wm-select' onchange='markWmSeqDirty()'>{seqOptsHtml}</select></div></div>");
            htmlSb.Append("<div class='wm-grid-3'>");
            // The prefix defaults to "W". The payload keeps an empty prefix or the separator
            // "None" ('') as an empty string, because it tests for undefined rather than for falsy
            // values.
            htmlSb.Append($"<div><label class='wm-ctrl-lbl' for='wmSeqPrefix'>{PyText.HtmlEscape(T("Önek (Prefix)", "Prefix"))}</label><input type='text' id='wmSeqPrefix' data-prm-key='seq_prefix' class='wm-input' value='W' oninput='markWmSeqDirty()'/></div>");
            htmlSb.Append($"<div><label class='wm-ctrl-lbl' for='wmSeqSeparator'>{PyText.HtmlEscape(T("Ayırıcı (Separator)", "Separator"))}</label><select id='wmSeqSeparator' data-prm-key='seq_separator' class='wm-select' onchange='markWmSeqDirty()'><option value='-' selected='selected'>{PyText.HtmlEscape(T("Tire (-)", "Dash (-)"))}</option><option value='.'>{PyText.HtmlEscape(T("Nokta (.)", "Dot (.)"))}</option><option value='_'>{PyText.HtmlEscape(T("Alt Çizgi (_)", "Underscore (_)"))}</option><option value='/'>{PyText.HtmlEscape(T("Eğik Çizgi (/)", "Slash (/)"))}</option><option value=''>{PyText.HtmlEscape(T("Yok", "None"))}</option></select></div>");
            htmlSb.Append($"<div><label class='wm-ctrl-lbl' for='wmSeqSuffix'>{PyText.HtmlEscape(T("Sonek (Suffix)", "Suffix"))}</label><input type='text' id='wmSeqSuffix' data-prm-key='seq_suffix' class='wm-input' value='' placeholder='{PyText.HtmlEscape(T("Opsiyonel", "Optional"))}' oninput='markWmSeqDirty()'/></div></div>");
            htmlSb.Append("<div class='wm-grid-3'>");
            // Counter grouping defaults to by_type. Its value is sent as seq_group_by; the
            // numbering itself is done by the host.
            htmlSb.Append($"<div><label class='wm-ctrl-lbl' for='wmSeqGroupBy'>{PyText.HtmlEscape(T("Sıralama / Sayaç Grubu", "Counter Grouping"))}</label><select id='wmSeqGroupBy' data-prm-key='seq_group_by' class='wm-select' onchange='markWmSeqDirty()'>");
            htmlSb.Append($"<option value='by_type' selected='selected'>{PyText.HtmlEscape(T("Duvar Tipine Göre (W-Tip-001)", "By Wall Type (W-Type-001)"))}</option><option value='by_level'>{PyText.HtmlEscape(T("Kat Bazlı Sayaç", "Per Level Counter"))}</option><option value='global'>{PyText.HtmlEscape(T("Proje Geneli Tek Sıra", "Global Sequence"))}</option></select></div>");
            // The start number and digit count are sent raw as strings. Only the on-page sample
            // clamps them: a start below 1 or non-numeric becomes 1, and digits are limited to 1
            // through 6.
            htmlSb.Append($"<div><label class='wm-ctrl-lbl' for='wmSeqStart'>{PyText.HtmlEscape(T("Başlangıç No", "Start Number"))}</label><input type='number' id='wmSeqStart' data-prm-key='seq_start' class='wm-input' value='1' min='1' max='999999' oninput='markWmSeqDirty()'/></div>");
            htmlSb.Append($"<div><label class='wm-ctrl-lbl' for='wmSeqDigits'>{PyText.HtmlEscape(T("Basamak (Zero-Pad)", "Digits (Zero-Pad)"))}</label><input type='number' id='wmSeqDigits' data-prm-key='seq_digits' class='wm-input' value='3' min='1' max='6' oninput='markWmSeqDirty()'/></div></div>");
            // Including the type token adds a "T01" segment to the sample, but only while the
            // target is wall_mark.
            htmlSb.Append("<div class='wm-grid-2' style='align-items:center;'><label style='display:flex;align-items:center;gap:6px;font-weight:700;cursor:pointer;'><input type='checkbox' id='wmSeqIncludeType' data-prm-key='seq_include_type' checked='checked' onchange='markWmSeqDirty()'/> " + PyText.HtmlEscape(T("Tip Kodunu Dahil Et (Type Mark)", "Include Type Token (Type Mark)")) + "</label>");
            // Sequential overwrite defaults to empty_only, unlike the transfer default of
            // overwrite all.
            htmlSb.Append($"<div><label class='wm-ctrl-lbl' for='wmSeqOverwrite'>{PyText.HtmlEscape(T("Yazma Modu", "Overwrite Mode"))}</label><select id='wmSeqOverwrite' data-prm-key='seq_overwrite_mode' class='wm-select' onchange='markWmSeqDirty()'><option value='all'>{PyText.HtmlEscape(T("Tümünü Yeniden Numaralandır (Overwrite)", "Renumber All (Overwrite)"))}</option><option value='empty_only' selected='selected'>{PyText.HtmlEscape(T("Sadece Boş Mark Değerlerini Doldur", "Fill Empty Marks Only"))}</option></select></div></div>");
            // The initial sample matches the default fields and is rewritten by updateSeqSample on
            // load. For example, prefix W, separator '-', type included, start 7, 3 digits and
            // suffix "A" give "W-T01-007A"; with the type_mark target the same fields give
            // "W-007A". The suffix is appended after the join, with no separator.
            htmlSb.Append($"<div id='wmSeqFormatSample' style='font-size:11.5px;color:var(--wm-brand);font-weight:700;'>{PyText.HtmlEscape(T("Örnek Kod: W-T01-001", "Sample Code: W-T01-001"))}</div>");
            htmlSb.Append("</div></div>"); // step box, grid
            htmlSb.Append("</div>"); // sequential panel end

            // Review & Apply Command Bar
            htmlSb.Append("<div class='wm-review-bar dirty' id='wmReviewBar' role='status' aria-live='polite'>");
            // The review bar starts with the dirty class, matching the seed's is_reviewed false. A
            // reply with is_reviewed true removes the class and may replace this text with
            // review_status_tr.
            htmlSb.Append($"<div style='font-size:12.5px;font-weight:700;color:var(--wm-ink);' id='wmReviewStatusText'>{PyText.HtmlEscape(T("Hazır — Seçimleri yapın ve önce 'Değişiklikleri Önizle' butonuna tıklayın.", "Ready — Configure your scope and click 'Preview Changes' first."))}</div>");
            htmlSb.Append("<div style='display:flex;gap:7px;flex-wrap:wrap;align-items:center;'>");
            // These selection actions post the full collected payload, so the host receives the
            // current type and wall selections.
            htmlSb.Append($"<button type='button' class='wm-btn' onclick=\"runWmStudioAction('studio_select_hosted')\">{WmSvgIcon("door", 13)} {PyText.HtmlEscape(T("Konukları Seç", "Select Hosted"))}</button>");
            htmlSb.Append($"<button type='button' class='wm-btn' onclick=\"runWmStudioAction('studio_select_walls')\">{WmSvgIcon("wall", 13)} {PyText.HtmlEscape(T("Duvarları Seç", "Select Walls"))}</button>");
            // The export toggle stops click propagation. Without it, the document-wide click
            // listener that closes the menu would close it as soon as it opened.
            htmlSb.Append("<div class='wm-export-wrap'>");
            htmlSb.Append($"<button type='button' class='wm-btn' id='wmExportToggleBtn' onclick='wmToggleExportMenu(event)'>{WmSvgIcon("report", 13)} {PyText.HtmlEscape(T("Raporlar & Dışa Aktar", "Reports & Export"))} {WmSvgIcon("chevron", 12)}</button>");
            htmlSb.Append("<div class='wm-export-menu' id='wmExportMenu'>");
            // Each export item closes the menu first and then posts its export action with the
            // full payload; Print / PDF uses the browser print dialog together with the print
            // stylesheet.
            htmlSb.Append($"<button type='button' class='wm-export-item' onclick=\"wmCloseExportMenu();exportWmFile('export_csv')\">{WmSvgIcon("csv", 13)} {PyText.HtmlEscape(T("CSV Raporu (.csv)", "CSV Report (.csv)"))}</button>");
            htmlSb.Append($"<button type='button' class='wm-export-item' onclick=\"wmCloseExportMenu();exportWmFile('export_excel')\">{WmSvgIcon("excel", 13)} {PyText.HtmlEscape(T("Excel Çalışma Kitabı (.xlsx)", "Excel Workbook (.xlsx)"))}</button>");
            htmlSb.Append($"<button type='button' class='wm-export-item' onclick=\"wmCloseExportMenu();exportWmFile('export_html')\">{WmSvgIcon("report", 13)} {PyText.HtmlEscape(T("Yazdırılabilir HTML Raporu", "Printable HTML Report"))}</button>");
            htmlSb.Append($"<button type='button' class='wm-export-item' onclick='wmCloseExportMenu();window.print();'>{WmSvgIcon("print", 13)} {PyText.HtmlEscape(T("Yazdır / PDF", "Print / PDF"))}</button>");
            htmlSb.Append("</div></div>");
            // Preview posts studio_preview. Its reply carries rows, the counts and the review
            // flags that unlock Apply.
            htmlSb.Append($"<button type='button' class='wm-btn primary' id='wmPreviewBtn' onclick=\"runWmStudioAction('studio_preview')\">{WmSvgIcon("preview", 13)} {PyText.HtmlEscape(T("Değişiklikleri Önizle", "Preview Changes"))}</button>");
            // Apply is rendered disabled and is re-enabled only by a reply whose can_apply is
            // true. Any later input change disables it again.
            htmlSb.Append($"<button type='button' class='wm-btn success' id='wmApplyBtn' disabled='disabled' onclick=\"runWmStudioAction('studio_apply')\">{WmSvgIcon("apply", 13)} {PyText.HtmlEscape(T("İncelenen Değerleri Uygula", "Apply Reviewed Changes"))}</button>");
            htmlSb.Append("</div></div>");
            // The banner text is replaced by a reply's status_text, or by its message when
            // status_text is missing.
            htmlSb.Append($"<div id='wmLastActionMsg' class='wm-status-banner'>{PyText.HtmlEscape(T("İpucu: Önizleme yaptıktan sonra Apply aktif olur; tablodaki her satıra tıklayarak Canlı Denetçi'de inceleyebilirsiniz.", "Tip: Apply unlocks after Dry-Run preview; click any row in the table to inspect it in the Live Inspector."))}</div>");
            htmlSb.Append("</section>");

            // SPLIT GRID: LEFT TABLE + RIGHT INSPECTOR
            htmlSb.Append("<div class='wm-split'>");
            // The preview table panel; it is the only workspace part visible in print apart from
            // the hero.
            htmlSb.Append("<div class='wm-panel'>");
            htmlSb.Append("<div class='wm-toolbar'>");
            // Typing in the table search resets paging to page 1 before re-filtering, so a
            // narrowed result starts from its first row.
            htmlSb.Append($"<input type='search' id='wmTableSearch' class='wm-input' style='flex:1;min-width:210px;' placeholder='{PyText.HtmlEscape(T("Duvar ID, Eleman ID, Family/Tip veya değer ara...", "Search Wall ID, Element ID, Family/Type, or value..."))}' oninput='wmResetPageAndFilter()'/>");
            // Status filter counts show 0 until rows arrive; the reply handler then rebuilds these
            // options with real counts and labels the first "All Rows (n)". Filtering compares
            // each row's data-status exactly.
            htmlSb.Append($"<select id='wmStatusFilter' data-prm-key='status_filter' class='wm-select' style='max-width:265px;font-weight:700;' onchange='wmResetPageAndFilter()'><option value=''>{PyText.HtmlEscape(T("Tüm İncelenen Eşleşmeler (0)", "All Reviewed Rows (0)"))}</option><option value='will_change'>{PyText.HtmlEscape(T("Güncellenecekler (0)", "Will Change (0)"))}</option><option value='unchanged'>{PyText.HtmlEscape(T("Aynı / Değişmeyen (0)", "Unchanged (0)"))}</option><option value='unset'>{PyText.HtmlEscape(T("Boş Kaynaklar (0)", "Unset Sources (0)"))}</option><option value='skipped_non_empty'>{PyText.HtmlEscape(T("Dolu Hedef Korunanlar (0)", "Protected Non-Empty (0)"))}</option></select></div>");
            // The header has seven columns, and both the placeholder row and reply rows use
            // colspan or cells to match. Reply rows get a colored badge per status: blue for
            // will_change, green for unchanged, amber for skipped_non_empty, orange for unset or
            // readonly.
            htmlSb.Append($"<table><thead><tr><th>{PyText.HtmlEscape(T("Kaynak / Kat", "Source / Level"))}</th><th>{PyText.HtmlEscape(T("Hedef Eleman", "Target Element"))}</th><th>{PyText.HtmlEscape(T("Kaynak / Tip", "Source / Type"))}</th><th>{PyText.HtmlEscape(T("Mevcut Değer", "Current Value"))}</th><th>{PyText.HtmlEscape(T("Önerilen Değer", "Proposed Value"))}</th><th>{PyText.HtmlEscape(T("Durum", "Status"))}</th><th>{PyText.HtmlEscape(T("Aksiyon", "Actions"))}</th></tr></thead>");
            // The placeholder row has no wm-row class, so filterWmTable and selectWmRow ignore it;
            // a reply with an empty rows list replaces it with a "no rows" message.
            htmlSb.Append($"<tbody id='wmPreviewTbody'><tr><td colspan='7' style='text-align:center;color:var(--wm-muted);padding:24px;'>{PyText.HtmlEscape(T("Önizleme oluşturmak için yukarıdaki Değişiklikleri Önizle butonuna tıklayın.", "Click Preview Changes above to build a Dry-Run preview."))}</td></tr></tbody></table>");
            // The pager stays hidden until more than 150 rows match. For example, 400 matches on
            // page 1 show "Showing rows: 150 / 400"; Next moves to page 2 (300 rows) and Show All
            // sets page ceil(400 / 150) = 3.
            htmlSb.Append("<div id='wmPager' class='wm-pager'></div>");
            htmlSb.Append("</div>"); // panel ending

            // SVG Live Parameter Inspector
            htmlSb.Append("<aside class='wm-inspector' id='liveWallMarkInspector'>");
            // The inspector is sticky beside the table and is filled by selectWmRow. That function
            // runs automatically for the first row after each reply that carries rows.
            htmlSb.Append($"<div style='font-size:11px;font-weight:800;color:var(--wm-brand);text-transform:uppercase;margin-bottom:6px;'>{PyText.HtmlEscape(T("CANLI AKTARIM DENETÇİSİ", "LIVE TRANSFER INSPECTOR"))}</div>");
            htmlSb.Append($"<div id='wmInspTitle' style='font-size:15px;font-weight:800;color:var(--wm-ink);margin-bottom:4px;'>{PyText.HtmlEscape(T("Bir Satır Seçin", "Select a Row"))}</div>");
            htmlSb.Append("<div id='wmInspMeta' style='font-size:11.5px;color:var(--wm-muted);font-weight:600;margin-bottom:8px;'>-</div>");
            htmlSb.Append("<div style='margin-bottom:10px;'>");
            // This diagram shows the source box, an arrow and the target box. Its text nodes start
            // as "#-" and are updated by id, with the source and new values cut to 16 characters,
            // so "ABCDEFGHIJKLMNOPQR" shows as "ABCDEFGHIJKLMNOP".
            htmlSb.Append("<svg viewBox='0 0 320 115' width='100%' height='115' xmlns='http://www.w3.org/2000/svg' style='background:var(--wm-alt);border:1px solid var(--wm-bd);border-radius:8px;display:block;'>");
            // The fills use var() with literal fallbacks, so the diagram still has colors if a
            // custom property is missing.
            htmlSb.Append("<rect x='14' y='24' width='115' height='66' rx='6' fill='var(--wm-card,#FFFFFF)' stroke='var(--wm-ink,#0F172A)' stroke-width='1.5'/>");
            htmlSb.Append($"<text x='22' y='44' font-family='Segoe UI,sans-serif' font-size='8.5' font-weight='800' fill='var(--wm-muted,#475569)' id='wmSvgSrcTitle'>{PyText.HtmlEscape(T("HOST DUVAR", "HOST WALL"))}</text>");
            htmlSb.Append("<text id='wmSvgSrcTxt' x='22' y='64' font-family='Consolas,monospace' font-size='10' font-weight='800' fill='var(--wm-ink,#0F172A)'>#-</text>");
            htmlSb.Append($"<text id='wmSvgSrcValTxt' x='22' y='79' font-family='Consolas,monospace' font-size='8.5' font-weight='700' fill='var(--wm-muted,#475569)'>{PyText.HtmlEscape(T("Değer: -", "Value: -"))}</text>");
            htmlSb.Append("<line x1='132' y1='57' x2='184' y2='57' stroke='#1763AB' stroke-width='2.2'/>");
            htmlSb.Append("<polygon points='188,57 178,51 178,63' fill='#1763AB'/>");
            htmlSb.Append("<rect x='190' y='24' width='116' height='66' rx='6' fill='var(--wm-soft,#E8F1FB)' stroke='#1763AB' stroke-width='1.8'/>");
            htmlSb.Append($"<text x='198' y='44' font-family='Segoe UI,sans-serif' font-size='8.5' font-weight='800' fill='var(--wm-brand,#1763AB)' id='wmSvgTgtTitle'>{PyText.HtmlEscape(T("HEDEF ELEMAN", "TARGET ELEMENT"))}</text>");
            htmlSb.Append("<text id='wmSvgTgtTxt' x='198' y='62' font-family='Consolas,monospace' font-size='9.5' font-weight='800' fill='var(--wm-ink,#0F172A)'>#-</text>");
            htmlSb.Append($"<text id='wmSvgValTxt' x='198' y='78' font-family='Consolas,monospace' font-size='9' font-weight='700' fill='var(--wm-good,#059669)'>{PyText.HtmlEscape(T("Yeni: -", "New: -"))}</text>");
            htmlSb.Append("</svg>");
            // Gauge container; a reply's gauge_svg replaces its inner HTML.
            htmlSb.Append($"<div id='wmGaugeSvgWrap' style='margin-top:8px;'>{gaugeSvg}</div>");
            htmlSb.Append("</div>"); // svg wrapper
            htmlSb.Append("<div class='wm-insp-box'>");
            // These rows show a row's data attributes; any missing attribute appears as "-".
            htmlSb.Append($"<div class='wm-insp-row'><span style='color:var(--wm-muted);'>{PyText.HtmlEscape(T("Kaynak", "Source"))}:</span><strong id='wmInspSid'>-</strong></div>");
            htmlSb.Append($"<div class='wm-insp-row'><span style='color:var(--wm-muted);'>{PyText.HtmlEscape(T("Hedef", "Target"))}:</span><strong id='wmInspTid'>-</strong></div>");
            htmlSb.Append($"<div class='wm-insp-row'><span style='color:var(--wm-muted);'>{PyText.HtmlEscape(T("Kaynak Değer", "Source Value"))}:</span><strong id='wmInspSrcVal'>-</strong></div>");
            htmlSb.Append($"<div class='wm-insp-row'><span style='color:var(--wm-muted);'>{PyText.HtmlEscape(T("Mevcut Değer", "Current Value"))}:</span><strong id='wmInspBefore'>-</strong></div>");
            htmlSb.Append($"<div class='wm-insp-row'><span style='color:var(--wm-muted);'>{PyText.HtmlEscape(T("Yeni Değer", "New Value"))}:</span><strong id='wmInspAfter' style='color:var(--wm-brand);'>-</strong></div>");
            htmlSb.Append("</div>"); // box
            htmlSb.Append("<div style='display:flex;gap:6px;flex-wrap:wrap;'>");
            htmlSb.Append($"<a id='wmInspFocusBtn' class='wm-btn sm' href='revit://veltavex?cmd=focus&amp;ids=' style='flex:1;justify-content:center;'>{WmSvgIcon("focus", 12)} {PyText.HtmlEscape(T("Odakla", "Focus"))}</a>");
            htmlSb.Append($"<a id='wmInspBoxBtn' class='wm-btn sm' href='revit://veltavex?cmd=sectionbox&amp;ids=' style='flex:1;justify-content:center;'>{WmSvgIcon("box", 12)} {PyText.HtmlEscape(T("3B Kesit", "3D Box"))}</a>");
            htmlSb.Append($"<a id='wmInspIsoBtn' class='wm-btn sm' href='revit://veltavex?cmd=isolate&amp;ids=' style='flex:1;justify-content:center;'>{WmSvgIcon("isolate", 12)} {PyText.HtmlEscape(T("İzole Et", "Isolate"))}</a>");
            // Called without an argument, wmOpenView uses the last selected pair and does nothing
            // if no row was selected. Without __veltavexStudioAction it falls back to posting a
            // JSON studio_action message through chrome.webview.
            htmlSb.Append($"<button type='button' id='wmInspOpenViewBtn' class='wm-btn sm' style='flex:1 1 100%;justify-content:center;' onclick='wmOpenView()'>{WmSvgIcon("view", 12)} {PyText.HtmlEscape(T("Kat Planında Görünüm Aç", "Open Host Level View"))}</button>");
            htmlSb.Append("</div>"); // buttons group
            htmlSb.Append("</aside>"); // inspector end
            htmlSb.Append("</div>"); // split grid end
            // WM_STATE is the seed object, and it is mutated in place as the user works:
            // is_reviewed, can_apply, changed_count and operation_mode. Any input change calls
            // markWmReviewDirty, which clears review and apply, so an apply can never run against
            // settings changed since the last preview. Empty selections are sent as ['__NONE__']
            // rather than an empty list. The preview table shows 150 rows per page, and "Show all"
            // sets the page so page × 150 covers the total. A row's id pair is "wall,target", or a
            // single id when they match or one is missing. The result hook wraps any existing
            // __veltavexOnStudioActionResult: it applies the payload first, swallows its own
            // errors, then calls the original handler. That hook, the saved-filter restore and the
            // command-bar registration run in setTimeout 0, so they execute after the rest of the
            // page and any shell script have loaded.
            htmlSb.Append("<script>\nvar WM_STATE = ")
                  .Append(payloadSeedJson)
                  .Append(";\n");

            // Javascript bindings
            htmlSb.Append(@"
var __wmIsEn = (WM_STATE && WM_STATE.lang === 'en');
function _wmT(tr, en){ return __wmIsEn ? en : tr; }
var __wmPageSize = 150;
var __wmPage = 1;
var __wmActivePair = '';
function _wmEsc(s){
  return String(s == null ? '' : s).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/""/g,'&quot;').replace(/'/g,'&#39;');
}
function wmCaptureUiState(){
  return {
    operation_mode: getWmOperationMode(),
    cat_filter: ((document.getElementById('wmCatFilter')||{}).value || ''),
    type_search: ((document.getElementById('wmTypeSearch')||{}).value || ''),
    seq_level_filter: ((document.getElementById('wmSeqLevelFilter')||{}).value || ''),
    seq_search: ((document.getElementById('wmSeqSearch')||{}).value || ''),
    status_filter: ((document.getElementById('wmStatusFilter')||{}).value || ''),
    table_search: ((document.getElementById('wmTableSearch')||{}).value || ''),
    page: __wmPage,
    scroll_y: (typeof window.scrollY === 'number' ? window.scrollY : 0)
  };
}
window.wmCaptureUiState = wmCaptureUiState;
window.wmToggleExportMenu = function(ev){
  if(ev && ev.stopPropagation) ev.stopPropagation();
  var m = document.getElementById('wmExportMenu');
  if(!m) return;
  if(m.classList && typeof m.classList.toggle === 'function') m.classList.toggle('is-open');
  else if(m.style) m.style.display = (m.style.display === 'flex' ? 'none' : 'flex');
};
window.wmCloseExportMenu = function(){
  var m = document.getElementById('wmExportMenu');
  if(!m) return;
  if(m.classList && typeof m.classList.remove === 'function') m.classList.remove('is-open');
  else if(m.style) m.style.display = 'none';
};
if(document && typeof document.addEventListener === 'function'){
  document.addEventListener('click', function(){ window.wmCloseExportMenu(); });
}
function syncWmCommandBar(){
  var canApply = !!(WM_STATE && WM_STATE.can_apply);
  var isRev = !!(WM_STATE && WM_STATE.is_reviewed);
  var chg = Number((WM_STATE && WM_STATE.changed_count) || 0);
  var syncTxt = isRev
    ? (canApply ? _wmT('Önizleme Onaylandı: ' + chg + ' değişiklik', 'Preview Ready: ' + chg + ' changes') : _wmT('Önizleme: Değişiklik yok', 'Preview: No changes'))
    : _wmT('Önizleme Bekleniyor', 'Preview Required');
  if(typeof window.__veltavexUpdateCommandBar === 'function'){
    window.__veltavexUpdateCommandBar({
      primaryLabel: _wmT('İncelenen Değerleri Uygula', 'Apply Reviewed Changes'),
      primaryDisabled: !canApply,
      syncText: syncTxt,
      syncTone: isRev ? (canApply ? 'ready' : 'idle') : 'pending'
    });
  }
}
function registerWmCommandBar(){
  var cfg = {
    primary: {
      label: _wmT('İncelenen Değerleri Uygula', 'Apply Reviewed Changes'),
      disabled: !(WM_STATE && WM_STATE.can_apply),
      onClick: function(){ runWmStudioAction('studio_apply'); }
    },
    secondary: [
      { id: 'wmBarPreview', label: _wmT('Değişiklikleri Önizle', 'Preview Changes'), onClick: function(){ runWmStudioAction('studio_preview'); } },
      { id: 'wmBarRefresh', label: _wmT('Ortak Parametreler', 'Refresh Params'), onClick: function(){ refreshWmTypes(true); } },
      { id: 'wmBarWalls', label: _wmT('Duvarları Seç', 'Select Walls'), onClick: function(){ runWmStudioAction('studio_select_walls'); } }
    ]
  };
  if(typeof window.__veltavexRegisterCommandBar === 'function'){
    window.__veltavexRegisterCommandBar(cfg);
  } else {
    window.__prmPendingCmdBarConfig = cfg;
  }
  syncWmCommandBar();
}
function getWmOperationMode(){
  var el = document.getElementById('wmOperationMode');
  return (el && el.value === 'sequential') ? 'sequential' : 'transfer';
}
function getWmSelectedTypeIds(){
  var cbs = document.querySelectorAll('.wm-type-cb');
  var ids = [];
  for(var i=0;i<cbs.length;i++){ if(cbs[i].checked) ids.push(String(cbs[i].value)); }
  return ids;
}
function getWmSelectedWallIds(){
  var cbs = document.querySelectorAll('.wm-wall-cb');
  var ids = [];
  for(var i=0;i<cbs.length;i++){ if(cbs[i].checked) ids.push(String(cbs[i].value)); }
  return ids;
}
function setWmOperationMode(mode){
  var m = (mode === 'sequential') ? 'sequential' : 'transfer';
  var h = document.getElementById('wmOperationMode'); if(h) h.value = m;
  var t1 = document.getElementById('wmTabTransfer'); if(t1) t1.className = 'wm-tab' + (m === 'transfer' ? ' active' : '');
  var t2 = document.getElementById('wmTabSequential'); if(t2) t2.className = 'wm-tab' + (m === 'sequential' ? ' active' : '');
  var p1 = document.getElementById('wmModeTransferPanel'); if(p1) p1.style.display = (m === 'transfer') ? 'block' : 'none';
  var p2 = document.getElementById('wmModeSequentialPanel'); if(p2) p2.style.display = (m === 'sequential') ? 'block' : 'none';
  WM_STATE.operation_mode = m;
  markWmReviewDirty();
  updateSeqSample();
}
function markWmReviewDirty(){
  WM_STATE.is_reviewed = false;
  WM_STATE.can_apply = false;
  var bar = document.getElementById('wmReviewBar'); if(bar) bar.classList.add('dirty');
  var btn = document.getElementById('wmApplyBtn'); if(btn) btn.disabled = true;
  syncWmCommandBar();
}
function markWmSeqDirty(){
  updateSeqSample();
  markWmReviewDirty();
}
function updateSeqSample(){
  var pfx = (document.getElementById('wmSeqPrefix')||{}).value || '';
  var sep = (document.getElementById('wmSeqSeparator')||{}).value; if(sep === undefined) sep = '-';
  var sfx = (document.getElementById('wmSeqSuffix')||{}).value || '';
  var incT = !!(document.getElementById('wmSeqIncludeType')||{}).checked;
  var tgt = (document.getElementById('wmSeqTarget')||{}).value || 'wall_mark';
  var stNum = Math.floor(Number((document.getElementById('wmSeqStart')||{}).value || '1'));
  var st = (isNaN(stNum) || stNum < 1) ? 1 : stNum;
  var dgNum = Math.floor(Number((document.getElementById('wmSeqDigits')||{}).value || '3'));
  var dg = (isNaN(dgNum) || dgNum < 1) ? 1 : (dgNum > 6 ? 6 : dgNum);
  var numStr = String(st); while(numStr.length < dg) numStr = '0' + numStr;
  var parts = [];
  if(pfx) parts.push(pfx);
  if(incT && tgt !== 'type_mark') parts.push('T01');
  parts.push(numStr);
  var sample = parts.join(sep) + sfx;
  var lbl = document.getElementById('wmSeqFormatSample');
  if(lbl) lbl.textContent = _wmT('Örnek Kod: ', 'Sample Code: ') + sample;
}
function filterWmTypeChecklist(){
  var cat = ((document.getElementById('wmCatFilter')||{}).value || '').toLowerCase();
  var q = ((document.getElementById('wmTypeSearch')||{}).value || '').toLowerCase();
  var items = document.querySelectorAll('.wm-type-item');
  for(var i=0;i<items.length;i++){
    var icat = (items[i].getAttribute('data-cat') || '').toLowerCase();
    var isrch = (items[i].getAttribute('data-search') || '').toLowerCase();
    var ok = (!cat || icat === cat) && (!q || isrch.indexOf(q) >= 0);
    items[i].style.display = ok ? 'flex' : 'none';
  }
}
function filterWmWallChecklist(){
  var lvl = ((document.getElementById('wmSeqLevelFilter')||{}).value || '').toLowerCase();
  var q = ((document.getElementById('wmSeqSearch')||{}).value || '').toLowerCase();
  var items = document.querySelectorAll('.wm-wall-item');
  for(var i=0;i<items.length;i++){
    var ilvl = (items[i].getAttribute('data-level') || '').toLowerCase();
    var isrch = (items[i].getAttribute('data-search') || '').toLowerCase();
    var ok = (!lvl || ilvl === lvl) && (!q || isrch.indexOf(q) >= 0);
    items[i].style.display = ok ? 'flex' : 'none';
  }
}
function wmSelectAllTypes(sel){
  var items = document.querySelectorAll('.wm-type-item');
  for(var i=0;i<items.length;i++){
    if(sel && items[i].style.display === 'none') continue;
    var cb = items[i].querySelector('.wm-type-cb'); if(cb) cb.checked = !!sel;
  }
  onWmTypeSelectionChanged();
}
function wmSelectAllWalls(sel){
  var items = document.querySelectorAll('.wm-wall-item');
  for(var i=0;i<items.length;i++){
    if(sel && items[i].style.display === 'none') continue;
    var cb = items[i].querySelector('.wm-wall-cb'); if(cb) cb.checked = !!sel;
  }
  markWmSeqDirty();
}
function onWmTypeSelectionChanged(){
  markWmReviewDirty();
  refreshWmTypes(false);
}
function onWmSourceScopeChanged(){
  var radios = document.querySelectorAll(""input[name='wmSrcScope']"");
  var scopeVal = 'wall';
  for(var i=0;i<radios.length;i++){ if(radios[i].checked){ scopeVal = radios[i].value; break; } }
  var h = document.getElementById('wmSourceScope'); if(h) h.value = scopeVal;
  markWmReviewDirty();
  refreshWmTypes(false);
}
function onWmSourceParamChanged(){
  markWmReviewDirty();
  onWmSuffixToggle();
}
function onWmSuffixToggle(){
  var cb = document.getElementById('wmEnableSuffix');
  var pat = document.getElementById('wmSuffixPattern');
  if(cb && pat) pat.disabled = !cb.checked;
  markWmReviewDirty();
}
function setWmSuffixPreset(val){
  var cb = document.getElementById('wmEnableSuffix'); if(cb) cb.checked = true;
  var pat = document.getElementById('wmSuffixPattern'); if(pat){ pat.disabled = false; pat.value = val; }
  markWmReviewDirty();
}
function onWmSeqTargetChanged(){
  var tgt = (document.getElementById('wmSeqTarget')||{}).value || 'wall_mark';
  var sel = document.getElementById('wmSeqTargetParam');
  var opts = (tgt === 'type_mark') ? (WM_STATE.seq_type_options || []) : (WM_STATE.seq_wall_options || []);
  if(sel && opts.length){
    var h = [];
    for(var i=0;i<opts.length;i++){
      var o = opts[i];
      h.push(""<option value='"" + _wmEsc(o.key_token) + ""'>"" + _wmEsc(o.display_label || o.label) + ""</option>"");
    }
    sel.innerHTML = h.join('');
  }
  markWmSeqDirty();
}
function collectWmPayload(){
  var mode = getWmOperationMode();
  var srcSel = document.getElementById('wmSourceParam');
  var tgtSel = document.getElementById('wmTargetParam');
  var typeIds = getWmSelectedTypeIds();
  var wallIds = getWmSelectedWallIds();
  var spPat = ((document.getElementById('wmSuffixPattern')||{}).value || '-{LETTER}');
  var enSfx = !!(document.getElementById('wmEnableSuffix')||{}).checked;
  var seqParamSel = document.getElementById('wmSeqTargetParam');
  var seqParamText = (seqParamSel && seqParamSel.options && seqParamSel.selectedIndex >= 0) ? seqParamSel.options[seqParamSel.selectedIndex].text : 'Mark';
  return {
    operation_mode: mode,
    source_scope: ((document.getElementById('wmSourceScope')||{}).value || 'wall'),
    overwrite_mode: (mode === 'sequential')
      ? ((document.getElementById('wmSeqOverwrite')||{}).value || 'empty_only')
      : ((document.getElementById('wmOverwriteMode')||{}).value || 'all'),
    source_key: srcSel ? srcSel.value : '',
    target_key: tgtSel ? tgtSel.value : '',
    source_param: (srcSel && srcSel.selectedIndex >= 0) ? srcSel.options[srcSel.selectedIndex].text : 'Mark',
    target_param: (tgtSel && tgtSel.selectedIndex >= 0) ? tgtSel.options[tgtSel.selectedIndex].text : 'Mark',
    enable_suffix: enSfx,
    suffix_pattern: enSfx ? spPat : '',
    selected_row_ids: (mode === 'transfer') ? (typeIds.length ? typeIds : ['__NONE__']) : (wallIds.length ? wallIds : ['__NONE__']),
    hosted_types: typeIds.length ? typeIds : ['__NONE__'],
    wall_ids: wallIds.length ? wallIds : ['__NONE__'],
    type_selection_explicit: '1',
    seq_target: ((document.getElementById('wmSeqTarget')||{}).value || 'wall_mark'),
    seq_target_param: (seqParamSel && seqParamSel.value) ? seqParamSel.value : seqParamText,
    seq_group_by: ((document.getElementById('wmSeqGroupBy')||{}).value || 'by_type'),
    seq_prefix: ((document.getElementById('wmSeqPrefix')||{}).value !== undefined) ? document.getElementById('wmSeqPrefix').value : 'W',
    seq_separator: ((document.getElementById('wmSeqSeparator')||{}).value !== undefined) ? document.getElementById('wmSeqSeparator').value : '-',
    seq_suffix: ((document.getElementById('wmSeqSuffix')||{}).value || ''),
    seq_include_type: !!(document.getElementById('wmSeqIncludeType')||{}).checked,
    seq_start: ((document.getElementById('wmSeqStart')||{}).value || '1'),
    seq_digits: ((document.getElementById('wmSeqDigits')||{}).value || '3'),
    ui_state: wmCaptureUiState()
  };
}
function refreshWmTypes(forceToast){
  var p = collectWmPayload();
  if(window.__veltavexStudioAction) window.__veltavexStudioAction('studio_refresh_types', p);
}
function runWmStudioAction(action){
  var p = collectWmPayload();
  if(window.__veltavexStudioAction) window.__veltavexStudioAction(action, p);
}
function exportWmFile(action){
  var p = collectWmPayload();
  if(window.__veltavexStudioAction) window.__veltavexStudioAction(action, p);
}
window.wmOpenView = function(pairStr){
  var ids = String(pairStr || __wmActivePair || '').trim();
  if(!ids) return;
  var p = { ids: ids, element_ids: ids, ui_state: wmCaptureUiState() };
  if(typeof window.__veltavexStudioAction === 'function'){
    window.__veltavexStudioAction('open_view', p);
  } else if(window.chrome && window.chrome.webview && window.chrome.webview.postMessage){
    window.chrome.webview.postMessage(JSON.stringify({ action: 'studio_action', tool: 'solve.wall_mark', sub_action: 'open_view', payload: p }));
  }
};
function wmResetPageAndFilter(){
  __wmPage = 1;
  filterWmTable();
}
function wmUpdatePager(matchedCount){
  var pager = document.getElementById('wmPager');
  if(!pager) return;
  if(matchedCount <= __wmPageSize){
    pager.style.display = 'none';
    return;
  }
  var shown = Math.min(matchedCount, __wmPage * __wmPageSize);
  pager.style.display = 'flex';
  if(typeof document.createElement === 'function' && typeof pager.appendChild === 'function'){
    pager.innerHTML = '';
    var info = document.createElement('span');
    info.textContent = _wmT('Gösterilen satır: ', 'Showing rows: ') + shown + ' / ' + matchedCount;
    pager.appendChild(info);
    if(shown < matchedCount){
      var wrap = document.createElement('span');
      var b1 = document.createElement('button');
      b1.type = 'button'; b1.className = 'wm-btn sm';
      b1.textContent = _wmT('Sonraki ' + __wmPageSize + ' Satır', 'Next ' + __wmPageSize + ' Rows');
      b1.onclick = function(){ window.wmShowMoreRows(); };
      wrap.appendChild(b1);
      var b2 = document.createElement('button');
      b2.type = 'button'; b2.className = 'wm-btn sm';
      b2.style.marginLeft = '6px';
      b2.textContent = _wmT('Tümünü Göster', 'Show All');
      b2.onclick = function(){ window.wmShowAllRows(matchedCount); };
      wrap.appendChild(b2);
      pager.appendChild(wrap);
    }
  } else {
    pager.textContent = _wmT('Gösterilen satır: ', 'Showing rows: ') + shown + ' / ' + matchedCount;
  }
}
window.wmShowMoreRows = function(){ __wmPage++; filterWmTable(); };
window.wmShowAllRows = function(total){ __wmPage = Math.max(1, Math.ceil((Number(total) || __wmPageSize) / __wmPageSize)); filterWmTable(); };
function filterWmTable(){
  var q = ((document.getElementById('wmTableSearch')||{}).value || '').toLowerCase();
  var st = ((document.getElementById('wmStatusFilter')||{}).value || '');
  var rows = document.querySelectorAll('#wmPreviewTbody tr.wm-row');
  var matched = [];
  for(var i=0;i<rows.length;i++){
    var r = rows[i];
    var rst = r.getAttribute('data-status') || '';
    var txt = (r.textContent || r.innerText || '').toLowerCase();
    var ok = (!st || rst === st) && (!q || txt.indexOf(q) >= 0);
    if(ok) matched.push(r);
    else r.style.display = 'none';
  }
  var limit = matched.length > __wmPageSize ? (__wmPage * __wmPageSize) : matched.length;
  for(var k=0;k<matched.length;k++){
    matched[k].style.display = (k < limit) ? '' : 'none';
  }
  wmUpdatePager(matched.length);
}
function selectWmRow(tr){
  var rows = document.querySelectorAll('#wmPreviewTbody tr.wm-row');
  for(var i=0;i<rows.length;i++) rows[i].classList.remove('active-row');
  tr.classList.add('active-row');
  var sid = tr.getAttribute('data-sid') || '-';
  var tid = tr.getAttribute('data-tid') || '-';
  var sVal = tr.getAttribute('data-srcval') || '-';
  var bef = tr.getAttribute('data-before') || '-';
  var aft = tr.getAttribute('data-after') || '-';
  var meta = tr.getAttribute('data-ttype') || '-';
  var tEl = document.getElementById('wmInspTitle'); if(tEl) tEl.textContent = '#' + tid;
  var mEl = document.getElementById('wmInspMeta'); if(mEl) mEl.textContent = meta;
  var sEl = document.getElementById('wmInspSid'); if(sEl) sEl.textContent = '#' + sid;
  var tiEl = document.getElementById('wmInspTid'); if(tiEl) tiEl.textContent = '#' + tid;
  var svEl = document.getElementById('wmInspSrcVal'); if(svEl) svEl.textContent = sVal;
  var bEl = document.getElementById('wmInspBefore'); if(bEl) bEl.textContent = bef;
  var aEl = document.getElementById('wmInspAfter'); if(aEl) aEl.textContent = aft;
  var svgS = document.getElementById('wmSvgSrcTxt'); if(svgS) svgS.textContent = '#' + sid;
  var svgSV = document.getElementById('wmSvgSrcValTxt'); if(svgSV) svgSV.textContent = _wmT('Kaynak: ', 'Source: ') + String(sVal).slice(0,16);
  var svgT = document.getElementById('wmSvgTgtTxt'); if(svgT) svgT.textContent = '#' + tid;
  var svgV = document.getElementById('wmSvgValTxt'); if(svgV) svgV.textContent = _wmT('Yeni: ', 'New: ') + String(aft).slice(0,16);
  var pair = (sid !== '-' && tid !== '-' && sid !== tid) ? (sid + ',' + tid) : (tid !== '-' ? tid : sid);
  __wmActivePair = pair;
  var fB = document.getElementById('wmInspFocusBtn'); if(fB) fB.setAttribute('href', 'revit://veltavex?cmd=focus&ids=' + encodeURIComponent(pair));
  var bB = document.getElementById('wmInspBoxBtn'); if(bB) bB.setAttribute('href', 'revit://veltavex?cmd=sectionbox&ids=' + encodeURIComponent(pair));
  var iB = document.getElementById('wmInspIsoBtn'); if(iB) iB.setAttribute('href', 'revit://veltavex?cmd=isolate&ids=' + encodeURIComponent(pair));
}
window.applyWallMarkStudioPayload = function(pl){
  if(!pl) return false;
  var msgEl = document.getElementById('wmLastActionMsg');
  if(msgEl && (pl.status_text || pl.message)) msgEl.textContent = pl.status_text || pl.message;
  if(pl.scope_text){ var sb = document.getElementById('wmScopeText'); if(sb) sb.textContent = pl.scope_text; }
  if(pl.source_options){
    var sSel = document.getElementById('wmSourceParam');
    if(sSel){
      if(pl.source_options.length){
        var sh = [];
        for(var i=0;i<pl.source_options.length;i++){
          var o = pl.source_options[i];
          var sel = (o.value === pl.selected_source_key) ? "" selected='selected'"" : '';
          sh.push(""<option value='"" + _wmEsc(o.value) + ""'"" + sel + "">"" + _wmEsc(o.label || o.name) + ""</option>"");
        }
        sSel.innerHTML = sh.join('');
        sSel.disabled = false;
      } else {
        sSel.innerHTML = ""<option value=''>"" + _wmEsc(_wmT('Ortak duvar parametresi yok', 'No common wall parameters')) + ""</option>"";
        sSel.disabled = true;
      }
    }
  }
  if(pl.target_options){
    var tSel = document.getElementById('wmTargetParam');
    if(tSel){
      if(pl.target_options.length){
        var th = [];
        for(var j=0;j<pl.target_options.length;j++){
          var to = pl.target_options[j];
          var tsel = (to.value === pl.selected_target_key) ? "" selected='selected'"" : '';
          th.push(""<option value='"" + _wmEsc(to.value) + ""'"" + tsel + "">"" + _wmEsc(to.label || to.name) + ""</option>"");
        }
        tSel.innerHTML = th.join('');
        tSel.disabled = false;
      } else {
        tSel.innerHTML = ""<option value=''>"" + _wmEsc(_wmT('Uyumlu yazılabilir parametre yok', 'No compatible writable parameters')) + ""</option>"";
        tSel.disabled = true;
      }
    }
  }
  if(pl.changed_count !== undefined){
    WM_STATE.changed_count = Number(pl.changed_count || 0);
    var kC = document.getElementById('wmKpiChanged'); if(kC) kC.textContent = String(pl.changed_count || 0);
    var kU = document.getElementById('wmKpiUnchanged'); if(kU) kU.textContent = String(pl.unchanged_count || 0);
    var kS = document.getElementById('wmKpiSkipped'); if(kS) kS.textContent = String((pl.skipped_count || 0) + (pl.unset_count || 0));
  }
  if(pl.gauge_svg){
    var gw = document.getElementById('wmGaugeSvgWrap'); if(gw) gw.innerHTML = pl.gauge_svg;
  }
  if(pl.is_reviewed !== undefined){
    WM_STATE.is_reviewed = !!pl.is_reviewed;
    WM_STATE.can_apply = !!pl.can_apply;
    var rBar = document.getElementById('wmReviewBar');
    if(rBar){ if(pl.is_reviewed) rBar.classList.remove('dirty'); else rBar.classList.add('dirty'); }
    var aBtn = document.getElementById('wmApplyBtn');
    if(aBtn) aBtn.disabled = !pl.can_apply;
    var rTxt = document.getElementById('wmReviewStatusText');
    if(rTxt && pl.review_status_tr) rTxt.textContent = pl.review_status_tr;
    syncWmCommandBar();
  }
  if(pl.rows){
    __wmPage = 1;
    var tb = document.getElementById('wmPreviewTbody');
    if(tb){
      if(!pl.rows.length){
        tb.innerHTML = ""<tr><td colspan='7' style='text-align:center;color:var(--wm-muted);padding:20px;'>"" + _wmEsc(_wmT('Seçili kapsamda incelenecek satır bulunamadı.', 'No rows found to review in the selected scope.')) + ""</td></tr>"";
        wmUpdatePager(0);
      } else {
        var rHtml = [];
        for(var idx=0;idx<pl.rows.length;idx++){
          var rw = pl.rows[idx];
          var st = String(rw.status || 'will_change');
          var bg = '#EFF6FF', fg = '#1763AB', bd = '#BFDBFE';
          if(st === 'unchanged'){ bg = '#ECFDF5'; fg = '#047857'; bd = '#A7F3D0'; }
          else if(st === 'skipped_non_empty'){ bg = '#FEF3C7'; fg = '#B45309'; bd = '#FDE68A'; }
          else if(st === 'unset' || st === 'readonly'){ bg = '#FFF7ED'; fg = '#C2410C'; bd = '#FED7AA'; }
          var sid = String(rw.wall_id || '-');
          var tid = String(rw.target_id || '-');
          var fids = (sid !== '-' && tid !== '-' && sid !== tid) ? (sid + ',' + tid) : (tid !== '-' ? tid : sid);
          rHtml.push(
            ""<tr class='wm-row' style='cursor:pointer;' onclick='selectWmRow(this)' "" +
            ""data-sid='"" + _wmEsc(sid) + ""' data-tid='"" + _wmEsc(tid) + ""' "" +
            ""data-ttype='"" + _wmEsc(rw.type_label || '') + ""' data-srcval='"" + _wmEsc(rw.source_txt || '') + ""' "" +
            ""data-before='"" + _wmEsc(rw.before_txt || '') + ""' data-after='"" + _wmEsc(rw.after_txt || '') + ""' "" +
            ""data-status='"" + _wmEsc(st) + ""'>"" +
            ""<td><code>#"" + _wmEsc(sid) + ""</code><div class='wm-cell-sub'>"" + _wmEsc(rw.wall_type || '') + ""</div></td>"" +
            ""<td><code>#"" + _wmEsc(tid) + ""</code><div class='wm-cell-sub'>"" + _wmEsc(rw.type_label || '') + ""</div></td>"" +
            ""<td>"" + _wmEsc(rw.source_txt || '') + ""</td>"" +
            ""<td>"" + _wmEsc(rw.before_txt || '') + ""</td>"" +
            ""<td class='wm-after-val'>"" + _wmEsc(rw.after_txt || '') + ""</td>"" +
            ""<td><span class='wm-badge' style='background:"" + bg + "";color:"" + fg + "";border-color:"" + bd + "";'>"" + _wmEsc(rw.status_tr || st) + ""</span></td>"" +
            ""<td style='white-space:nowrap;'><a class='wm-btn sm' href='revit://veltavex?cmd=focus&amp;ids="" + _wmEsc(fids) + ""' onclick='event.stopPropagation();'>"" + _wmEsc(_wmT('Odakla', 'Focus')) + ""</a> "" +
            ""<button type='button' class='wm-btn sm' onclick=\""event.stopPropagation();wmOpenView('"" + _wmEsc(fids) + ""');\"">"" + _wmEsc(_wmT('Görünüm', 'View')) + ""</button></td></tr>""
          );
        }
        tb.innerHTML = rHtml.join('');
        var flt = document.getElementById('wmStatusFilter');
        if(flt){
          flt.innerHTML =
            ""<option value=''>"" + _wmEsc(_wmT('Tüm Satırlar', 'All Rows')) + "" ("" + pl.rows.length + "")</option>"" +
            ""<option value='will_change'>"" + _wmEsc(_wmT('Güncellenecekler', 'Will Change')) + "" ("" + Number(pl.changed_count || 0) + "")</option>"" +
            ""<option value='unchanged'>"" + _wmEsc(_wmT('Aynı / Değişmeyen', 'Unchanged')) + "" ("" + Number(pl.unchanged_count || 0) + "")</option>"" +
            ""<option value='unset'>"" + _wmEsc(_wmT('Boş Kaynaklar', 'Unset Sources')) + "" ("" + Number(pl.unset_count || 0) + "")</option>"" +
            ""<option value='skipped_non_empty'>"" + _wmEsc(_wmT('Dolu Korunanlar', 'Protected Non-Empty')) + "" ("" + Number(pl.skipped_count || 0) + "")</option>"";
        }
        filterWmTable();
        var first = tb.querySelector('tr.wm-row');
        if(first) selectWmRow(first);
      }
    }
  }
  return true;
};
setTimeout(function(){
  if(window.__veltavexOnStudioActionResult){
    var orig = window.__veltavexOnStudioActionResult;
    window.__veltavexOnStudioActionResult = function(res){
      try{ if(res && typeof res === 'object') window.applyWallMarkStudioPayload(res); }catch(e){}
      return orig(res);
    };
  }
  var uis = (WM_STATE && WM_STATE.ui_state) || {};
  if(uis.cat_filter){ var cf = document.getElementById('wmCatFilter'); if(cf) cf.value = String(uis.cat_filter); }
  if(uis.type_search){ var ts = document.getElementById('wmTypeSearch'); if(ts) ts.value = String(uis.type_search); }
  if(uis.seq_level_filter){ var sl = document.getElementById('wmSeqLevelFilter'); if(sl) sl.value = String(uis.seq_level_filter); }
  if(uis.seq_search){ var ss = document.getElementById('wmSeqSearch'); if(ss) ss.value = String(uis.seq_search); }
  if(uis.table_search){ var tbs = document.getElementById('wmTableSearch'); if(tbs) tbs.value = String(uis.table_search); }
  if(uis.status_filter){ var sf = document.getElementById('wmStatusFilter'); if(sf) sf.value = String(uis.status_filter); }
  filterWmTypeChecklist();
  filterWmWallChecklist();
  updateSeqSample();
  registerWmCommandBar();
  if(uis.scroll_y && typeof window.scrollTo === 'function'){
    try{ window.scrollTo(0, Number(uis.scroll_y) || 0); }catch(e){}
  }
}, 0);
");
            // The script body is a C# verbatim string, so each doubled quote in it is one double
            // quote in the output and braces are literal; edits to the script must keep that
            // doubling. Every host hook it calls is checked for existence first, and when the
            // command-bar registrar is not yet defined its config is parked in
            // window.__prmPendingCmdBarConfig.
            htmlSb.Append("</script></body></html>");

            // The assembled page is handed to the shared theme shell under the "wall_mark" key
            // with the normalized language, and the shell's result is what callers receive.
            return Veltavex.Shared.Studio.ThemeShell.EnhanceStudioHtmlForWebView(htmlSb.ToString(), "wall_mark", null, langCode);
        }
    }
}
