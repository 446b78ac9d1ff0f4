/*
 * Serves the Room Parameter Synchronizer inside a WebView studio. It renders a three-tab HTML
 * dashboard from the synchronizer window's view model, and it turns each action posted from the
 * browser into view-model changes plus a script that refreshes the page in place.
 * RenderInitialHtml runs an advisor pass and builds the full deck. ExecuteStudioAction first
 * copies the posted payload onto the window through SyncPayloadToWindow, then dispatches on the
 * action name, and answers with JSON carrying either a refresh script or a failure or cancel
 * message. The handler keeps the window, the last Dry-Run summary, the last advisor pass and the
 * remembered UI state between calls, so each re-render restores them. JavaScript emitted with the
 * deck handles tab switching, Turkish-insensitive filtering, 150-row paging and command-bar
 * updates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Studio;

namespace Veltavex.Tools.RoomParameterSynchronizer
{
    /// <summary>
    /// Room Parameter Synchronizer — Veltavex Studio handler.
    /// </summary>
    [Veltavex.Shared.Tools.VeltavexTool("solve.room_sync")]
    public sealed class RoomParameterSynchronizerStudio : IStudioToolHandler
    {
        /// <summary>
        /// The same literal "room_sync" is written by hand into every triggerVeltavexToolAction
        /// call and the command-bar config the deck emits, so the two stay in step only if both are
        /// edited together.
        /// </summary>
        public string ToolId { get { return "room_sync"; } }
        /// <summary>
        /// Created lazily by EnsureWindow and then reused for every later render and action; its
        /// ViewModel is what the deck reads from and what posted payloads write into.
        /// </summary>
        private RoomParameterSynchronizerWindow _window;
        /// <summary>
        /// Set only by the Dry-Run action. Actions that change sources, targets or model data, and
        /// a successful run, reset it to null so the banner falls back to the idle hint instead of
        /// showing stale counts.
        /// </summary>
        private RoomSyncDryRunSummary _lastDryRun;
        /// <summary>
        /// Result of the most recent RunFullRoomSyncIntelligencePass; read by BuildCustomDeckHtml
        /// and by the printable report export, and replaced by each initial render, data refresh or
        /// advisor audit.
        /// </summary>
        private IDictionary<string, object> _lastAdvisorPass;
        /// <summary>
        /// Remembered browser UI state (active_tab, search, page, scroll_y, plus any keys from a
        /// posted ui_state dictionary); a copy goes into each deck state so a re-render reopens the
        /// same tab, search text, page and scroll position.
        /// </summary>
        private readonly Dictionary<string, object> _uiState = new Dictionary<string, object>(StringComparer.Ordinal);

        // The parameterless form lets StudioRouter discover the handler.
        public RoomParameterSynchronizerStudio() : this(null) { }

        /// <summary>
        /// A caller that already has an open window can pass it in; with null, EnsureWindow creates
        /// one the first time a render or action needs it.
        /// </summary>
        public RoomParameterSynchronizerStudio(RoomParameterSynchronizerWindow existingWindow = null)
        {
            _window = existingWindow;
        }

        /// <summary>
        /// Only the context passed on the first call reaches the window constructor; later contexts
        /// are ignored here because the cached window is returned as is.
        /// </summary>
        private RoomParameterSynchronizerWindow EnsureWindow(Shared.Tools.ToolLaunchContext ctx)
        {
            if (_window == null)
            {
                _window = new RoomParameterSynchronizerWindow(ctx);
            }
            return _window;
        }

        /// <summary>
        /// Any UI language other than "en" (compared ignoring case) collapses to "tr", and "tr" is
        /// the default requested from ThemeShell, so only these two codes ever flow through the
        /// handler.
        /// </summary>
        private static string CurrentLang()
        {
            return string.Equals(Veltavex.Shared.Studio.ThemeShell.GetUiLanguage("tr"), "en", StringComparison.OrdinalIgnoreCase) ? "en" : "tr";
        }

        private static bool IsEn(string lang)
        {
            return string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Attribute-escapes text for use inside quoted HTML attributes; null becomes an empty
        /// string first so callers can pass unchecked values.
        /// </summary>
        private static string EscAttr(string s)
        {
            return TurkishText.HtmlAttrEscape(s ?? string.Empty);
        }

        /// <summary>
        /// HTML-escapes element text, again mapping null to an empty string before escaping.
        /// </summary>
        private static string EscHtml(string s)
        {
            return PyText.HtmlEscape(s ?? string.Empty, true);
        }

        /// <summary>
        /// Serializes the parameter's two-part key as a JSON array string. This token is the
        /// case-sensitive identity used as checkbox value and compared back in SyncPayloadToWindow,
        /// so two parameters whose names differ only by letter case still get different tokens. The
        /// token contains a comma, which is why the payload parser tests whole-string matches
        /// before splitting on commas.
        /// </summary>
        private static string ParameterToken(Veltavex.Shared.Revit.ParameterChoice choice)
        {
            return Json.Serialize(new[] { choice.Key.Item1, choice.Key.Item2 });
        }

        /// <summary>
        /// Strings count as true only when they are "1" or "true" in any letter case, so "yes",
        /// "on" or "0" are false. Non-string values, such as a boxed bool from JSON, are judged by
        /// PyText.Truthy.
        /// </summary>
        private static bool PayloadBool(object value)
        {
            var text = value as string;
            if (text == null) return PyText.Truthy(value);
            return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps an icon name to inner SVG markup and wraps it in a 14-pixel icon drawn on a 24-unit
        /// view box. An unrecognised name falls back to a single circle rather than failing.
        /// </summary>
        private static string SvgIcon(string kind)
        {
            string path;
            switch (kind)
            {
                case "home": path = "<path d='M3 10.5L12 3l9 7.5'/><path d='M5 9.5V20h14V9.5'/><path d='M9 20v-6h6v6'/>"; break;
                case "search": path = "<circle cx='11' cy='11' r='7'/><path d='m20 20-3.5-3.5'/>"; break;
                case "layers": path = "<path d='m12 2 9 4.5-9 4.5L3 6.5 12 2Z'/><path d='m3 12 9 4.5 9-4.5'/><path d='m3 17.5 9 4.5 9-4.5'/>"; break;
                case "tag": path = "<path d='M20 12l-8 8-9-9V4h7l10 8Z'/><circle cx='7.5' cy='8.5' r='1.2'/>"; break;
                case "ruler": path = "<path d='M21 6H3v12h18V6Z'/><path d='M7 6v4'/><path d='M11 6v3'/><path d='M15 6v4'/>"; break;
                case "text": path = "<path d='M4 7V4h16v3'/><path d='M12 4v16'/><path d='M9 20h6'/>"; break;
                case "compass": path = "<circle cx='12' cy='12' r='9'/><polygon points='16 8 14 14 8 16 10 10 16 8'/>"; break;
                case "alert": path = "<path d='M12 3 2 20h20L12 3Z'/><path d='M12 9v5'/><circle cx='12' cy='17' r='.8'/>"; break;
                case "target": path = "<circle cx='12' cy='12' r='8'/><circle cx='12' cy='12' r='3'/><path d='M12 2v3'/><path d='M12 19v3'/><path d='M2 12h3'/><path d='M19 12h3'/>"; break;
                case "refresh": path = "<path d='M20 11a8 8 0 0 0-14-4'/><path d='M4 5v4h4'/><path d='M4 13a8 8 0 0 0 14 4'/><path d='M20 19v-4h-4'/>"; break;
                case "cube": path = "<path d='m12 2 8 4.5v11L12 22l-8-4.5v-11L12 2Z'/><path d='M12 22V11'/><path d='m20 6.5-8 4.5-8-4.5'/>"; break;
                case "shield": path = "<path d='M12 2 4 5v6c0 5.5 3.4 10 8 11 4.6-1 8-5.5 8-11V5l-8-3Z'/><path d='m9 12 2 2 4-4'/>"; break;
                case "csv": path = "<path d='M14 2H6v20h12V6l-4-4Z'/><path d='M14 2v4h4'/><path d='M8 15h8'/><path d='M8 11h5'/>"; break;
                case "excel": path = "<path d='M14 2H6v20h12V6l-4-4Z'/><path d='M14 2v4h4'/><path d='m9.5 11.5 5 6'/><path d='m14.5 11.5-5 6'/>"; break;
                case "file": path = "<path d='M14 2H6v20h12V6l-4-4Z'/><path d='M14 2v4h4'/><path d='M8 13h8'/><path d='M8 17h6'/>"; break;
                case "print": path = "<path d='M6 9V2h12v7'/><path d='M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2'/><rect x='6' y='14' width='12' height='8'/>"; break;
                case "eye": path = "<path d='M2 12s3.5-7 10-7 10 7 10 7-3.5 7-10 7-10-7-10-7Z'/><circle cx='12' cy='12' r='3'/>"; break;
                case "check": path = "<path d='M20 6 9 17l-5-5'/>"; break;
                case "clear": path = "<path d='M18 6 6 18'/><path d='m6 6 12 12'/>"; break;
                case "plus": path = "<path d='M12 5v14'/><path d='M5 12h14'/>"; break;
                case "play": path = "<polygon points='6 4 20 12 6 20 6 4'/>"; break;
                case "chevron": path = "<path d='m6 9 6 6 6-6'/>"; break;
                default: path = "<circle cx='12' cy='12' r='8'/>"; break;
            }
            // The stroke uses currentColor so each icon takes the colour of the surrounding text,
            // and aria-hidden keeps the decorative icon out of screen-reader output.
            return "<svg width='14' height='14' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2' stroke-linecap='round' stroke-linejoin='round' style='vertical-align:-2px;flex-shrink:0;' aria-hidden='true'>" + path + "</svg>";
        }

        /// <summary>
        /// Reads a multi-value field that may arrive either as one delimited string or as a list. A
        /// missing key and a null value both give an empty list, so callers that must tell "not
        /// sent" from "sent empty" check ContainsKey themselves. The "__NONE__" sentinel from the
        /// hidden always-checked checkboxes is dropped, along with blank entries.
        /// </summary>
        private static List<string> ExtractStringList(IDictionary<string, object> payload, string key)
        {
            var values = new List<string>();
            object raw;
            if (!payload.TryGetValue(key, out raw) || raw == null) return values;
            // The string test must come before the IEnumerable test, because a string is itself
            // enumerable and would otherwise be split into single characters.
            var text = raw as string;
            if (text != null)
            {
                foreach (var part in text.Split(new[] { ',', '\u001F' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var token = part.Trim();
                    if (token.Length > 0 && token != "__NONE__") values.Add(token);
                }
                return values;
            }
            var enumerable = raw as IEnumerable;
            if (enumerable != null)
            {
                foreach (var item in enumerable)
                {
                    // Each list item is converted to text and trimmed; null items become empty and
                    // are then skipped by the length check.
                    var token = TurkishText.ToUnicode(item ?? string.Empty).Trim();
                    if (token.Length > 0 && token != "__NONE__") values.Add(token);
                }
            }
            return values;
        }

        /// <summary>
        /// Adds the number of entries in "anomalies" to wall_audit.inconsistent_count; for example
        /// 3 anomalies and an inconsistent_count of 2 give 5. A null pass gives 0, and any missing
        /// or wrongly typed piece counts as zero.
        /// </summary>
        private static int CountAdvisorIssues(IDictionary<string, object> passResult)
        {
            if (passResult == null) return 0;
            object anomalies;
            // Only an ICollection is counted; an anomalies value of any other type contributes 0.
            int anomalyCount = passResult.TryGetValue("anomalies", out anomalies) && anomalies is ICollection ? ((ICollection)anomalies).Count : 0;
            int wallIssues = 0;
            object wallAuditRaw;
            if (passResult.TryGetValue("wall_audit", out wallAuditRaw))
            {
                var wallAudit = wallAuditRaw as IDictionary<string, object>;
                object cnt;
                if (wallAudit != null && wallAudit.TryGetValue("inconsistent_count", out cnt) && cnt != null)
                {
                    // Convert.ToInt32 accepts boxed numbers or numeric text; non-numeric text
                    // throws a FormatException here.
                    wallIssues = Convert.ToInt32(cnt, CultureInfo.InvariantCulture);
                }
            }
            return anomalyCount + wallIssues;
        }

        /// <summary>
        /// Renders the Dry-Run panel content. With no summary it shows an idle hint; otherwise it
        /// shows four count badges and a table of up to 12 planned changes.
        /// </summary>
        private static string BuildDryRunBannerHtml(RoomSyncDryRunSummary dryRun, string lang)
        {
            var en = IsEn(lang);
            if (dryRun == null)
            {
                return "<span style='font-size:11.5px;color:var(--prm-muted,#475569);'>" + SvgIcon("eye") + (en
                    ? " Dry-Run preflight is ready. Select source rooms, parameters, and review matches, then run Dry-Run to inspect exact writes without modifying Revit."
                    : " Dry-Run ön izleme hazır. Kaynak odaları ve parametreleri seçip eşleşmeleri inceledikten sonra Revit modelini değiştirmeden yazılacak değerleri görmek için 'Dry-Run Ön İzleme' çalıştırın.") + "</span>";
            }
            // Badge order is target rooms, planned writes with the number of rooms they touch,
            // unchanged values, and skipped unset sources.
            var b = new StringBuilder();
            b.Append("<div class='prm-row' style='gap:6px;flex-wrap:wrap;margin-bottom:6px;'>");
            b.Append("<span class='prm-rs-badge'>" + SvgIcon("target") + " " + (en ? "Target Rooms" : "Hedef Oda") + ": " + dryRun.TargetRoomCount + "</span>");
            b.Append("<span class='prm-rs-badge prm-rs-badge-good'>" + SvgIcon("check") + " " + (en ? "Planned Writes" : "Planlanan Yazım") + ": " + dryRun.PlannedParameterWrites + " (" + dryRun.RoomsWithChanges + " " + (en ? "rooms" : "oda") + ")</span>");
            b.Append("<span class='prm-rs-badge'>" + SvgIcon("layers") + " " + (en ? "Unchanged" : "Değişmeyecek") + ": " + dryRun.UnchangedValues + "</span>");
            // The warning style is applied only when at least one write was skipped because its
            // source value was unset.
            b.Append("<span class='prm-rs-badge" + (dryRun.UnsetSourceSkips > 0 ? " prm-rs-badge-warn" : string.Empty) + "'>" + SvgIcon("alert") + " " + (en ? "Unset Source Skipped" : "Boş Kaynak Atlandı") + ": " + dryRun.UnsetSourceSkips + "</span>");
            b.Append("</div>");
            // Only items that will change are sampled, taking the first 12 in the summary's own
            // order; unchanged and skipped items appear only as badge counts.
            var changedSample = dryRun.Items.Where(i => i.WillChange).Take(12).ToList();
            if (changedSample.Count > 0)
            {
                b.Append("<div style='overflow:auto;max-height:160px;margin-top:4px;'><table style='width:100%;font-size:11px;'><thead><tr>");
                b.Append("<th>").Append(EscHtml(en ? "Target Room" : "Hedef Oda")).Append("</th>");
                b.Append("<th>").Append(EscHtml(en ? "Parameter" : "Parametre")).Append("</th>");
                b.Append("<th>").Append(EscHtml(en ? "Current" : "Mevcut")).Append("</th>");
                b.Append("<th>").Append(EscHtml(en ? "Proposed" : "Yeni Değer")).Append("</th>");
                b.Append("</tr></thead><tbody>");
                foreach (var item in changedSample)
                {
                    // An empty current value is shown as an explicit "(empty)" or "(boş)" marker
                    // so a blank cell is not mistaken for a missing column; the proposed value is
                    // shown exactly as computed.
                    b.Append("<tr><td>").Append(EscHtml(item.TargetRoomLabel)).Append("</td><td><code>").Append(EscHtml(item.ParameterName)).Append("</code></td><td>")
                        .Append(EscHtml(string.IsNullOrEmpty(item.CurrentValue) ? (en ? "(empty)" : "(boş)") : item.CurrentValue))
                        .Append("</td><td class='prm-rs-diff'>").Append(EscHtml(item.ProposedValue)).Append("</td></tr>");
                }
                b.Append("</tbody></table></div>");
            }
            return b.ToString();
        }

        /// <summary>
        /// Renders the advisor panel from a pass result: four summary badges from plan, anomalies
        /// and wall_audit, then up to eight wall-opening finding rows, each with a Focus link. A
        /// null pass gives the idle hint that points to the advisor command.
        /// </summary>
        private static string BuildAdvisorSummaryHtml(IDictionary<string, object> passResult, string lang = "tr") {
            var en = IsEn(lang);
            if (passResult == null) {
                // This text already contains escaped ampersands because it is concatenated raw
                // rather than passed through EscHtml.
                return "<span style='font-size:11.5px;color:var(--prm-muted,#475569);'>" + SvgIcon("shield") + (en
                    ? " Advisor and Wall Fire/Acoustic Audit ready. Use 'Advisor &amp; Wall Audit' under Revit &amp; Selection to refresh model analysis."
                    : " Advisor ve Duvar Yangın/Akustik Denetimi hazır. Modelde güncel analiz için Revit &amp; Seçim menüsünden 'Advisor &amp; Duvar Denetimi' komutunu kullanın.") + "</span>";
            }
            object plan;
            // A plan or wall_audit entry that is not a dictionary is treated as absent, so its
            // counts stay at zero.
            var planRaw = passResult.TryGetValue("plan", out plan) ? plan as IDictionary<string, object> : null;
            object wallAudit;
            var wallAuditRaw = passResult.TryGetValue("wall_audit", out wallAudit) ? wallAudit as IDictionary<string, object> : null;

            int totalRooms = 0, archetypeCount = 0, matchedTargets = 0;
            if (planRaw != null) {
                object val;
                // Each count is read only when present and non-null; otherwise it keeps its zero
                // default.
                if (planRaw.TryGetValue("total_rooms", out val) && val != null) totalRooms = Convert.ToInt32(val, CultureInfo.InvariantCulture);
                if (planRaw.TryGetValue("archetype_count", out val) && val != null) archetypeCount = Convert.ToInt32(val, CultureInfo.InvariantCulture);
                if (planRaw.TryGetValue("matched_target_count", out val) && val != null) matchedTargets = Convert.ToInt32(val, CultureInfo.InvariantCulture);
            }
            object anomaliesObj;
            int anomalyCount = passResult.TryGetValue("anomalies", out anomaliesObj) && anomaliesObj is ICollection ? ((ICollection)anomaliesObj).Count : 0;

            int checkedOpenings = 0, inconsistentCount = 0;
            if (wallAuditRaw != null) {
                object val;
                if (wallAuditRaw.TryGetValue("checked_openings", out val) && val != null) checkedOpenings = Convert.ToInt32(val, CultureInfo.InvariantCulture);
                if (wallAuditRaw.TryGetValue("inconsistent_count", out val) && val != null) inconsistentCount = Convert.ToInt32(val, CultureInfo.InvariantCulture);
            }

            var findingRows = new StringBuilder();
            object findingsObj;
            // Finding rows are built before the badges so the later branch can choose between the
            // table and the "no inconsistencies" note by checking whether any row was written.
            if (wallAuditRaw != null && wallAuditRaw.TryGetValue("findings", out findingsObj)) {
                var list = findingsObj as IEnumerable;
                if (list != null) {
                    int shown = 0;
                    // Items that are not dictionaries are skipped before the limit check, so up to
                    // eight dictionary findings are shown however many other items precede them.
                    foreach (var item in list) {
                        var rec = item as IDictionary<string, object>;
                        if (rec == null) continue;
                        if (shown >= 8) break;
                        // Missing fields default differently: id, category and issues become
                        // empty, while mark and both fire ratings become "-".
                        var idStr = rec.TryGetValue("opening_id", out var v) ? TurkishText.ToUnicode(v) : string.Empty;
                        var cat = rec.TryGetValue("opening_category", out v) ? TurkishText.ToUnicode(v) : string.Empty;
                        var mark = rec.TryGetValue("opening_mark", out v) ? TurkishText.ToUnicode(v) : "-";
                        var wFire = rec.TryGetValue("wall_fire_rating", out v) ? TurkishText.ToUnicode(v) : "-";
                        var oFire = rec.TryGetValue("opening_fire_rating", out v) ? TurkishText.ToUnicode(v) : "-";
                        var issuesStr = rec.TryGetValue("issues", out v) ? TurkishText.ToUnicode(v) : string.Empty;
                        // Every field is HTML-escaped because finding values come from model data.
                        findingRows.Append($"<tr><td><code>{EscHtml(idStr)}</code></td><td>{EscHtml(cat)} {EscHtml(mark)}</td>");
                        findingRows.Append($"<td>{EscHtml(wFire)}</td><td>{EscHtml(oFire)}</td><td>{EscHtml(issuesStr)}</td>");
                        // The id is percent-encoded for the query string and then
                        // attribute-escaped. The literal &amp; keeps the href valid HTML.
                        findingRows.Append($"<td><a class='act-btn' href='revit://veltavex?cmd=focus&amp;ids={EscAttr(Uri.EscapeDataString(idStr))}'>{(en ? "Focus" : "Odakla")}</a></td></tr>");
                        shown++;
                    }
                }
            }

            var wBadge = "prm-rs-badge";
            // Only the fire/acoustic mismatch badge switches to the warning style, and only when
            // the mismatch count is above zero.
            var wBadgeWarn = inconsistentCount > 0 ? "prm-rs-badge prm-rs-badge-warn" : wBadge;

            var b = new StringBuilder();
            b.Append("<div class='prm-row' style='gap:6px;flex-wrap:wrap;margin-bottom:6px;'>");
            b.Append($"<span class='{wBadge}'>{SvgIcon("home")} {(en ? "Scanned Rooms" : "Taranan Oda")}: {totalRooms} ({(en ? "Archetypes" : "Arketip")}: {archetypeCount})</span>");
            b.Append($"<span class='{wBadge}'>{SvgIcon("compass")} {(en ? "Advisor Proposals" : "Advisor Öneri")}: {matchedTargets}</span>");
            b.Append($"<span class='{wBadge}'>{SvgIcon("alert")} {(en ? "Room Data Anomalies" : "Oda Veri Anomalisi")}: {anomalyCount}</span>");
            // Shown as mismatches over checked openings, for example "2 / 40".
            b.Append($"<span class='{wBadgeWarn}'>{SvgIcon("shield")} {(en ? "Wall/Opening Fire-Acoustic Mismatch" : "Duvar/Açıklık Yangın-Akustik Uyumsuzluğu")}: {inconsistentCount} / {checkedOpenings}</span>");
            b.Append("</div>");

            // With no finding rows written, the read-only note replaces the table.
            if (findingRows.Length > 0) {
                b.Append("<div style='overflow:auto;max-height:170px;margin-top:4px;'><table style='width:100%;font-size:11.5px;'><thead><tr>");
                b.Append($"<th>{(en ? "Opening ID" : "Açıklık ID")}</th><th>{(en ? "Category / Mark" : "Kategori / Mark")}</th>");
                b.Append($"<th>{(en ? "Wall Fire" : "Duvar Yangın")}</th><th>{(en ? "Door/Window" : "Kapı/Pencere")}</th>");
                b.Append($"<th>{(en ? "Finding (Read-Only)" : "Bulgu (Salt Okunur)")}</th><th>{(en ? "Model" : "Model")}</th>");
                b.Append("</tr></thead><tbody>");
                b.Append(findingRows);
                b.Append("</tbody></table></div>");
            } else {
                b.Append($"<div style='font-size:11px;color:var(--prm-muted,#475569);'>{(en ? "No fire/acoustic inconsistencies found between walls and hosted openings (read-only audit — doors/windows are never modified automatically)." : "Duvar-açıklık yangın/akustik tutarlılık denetiminde uyumsuzluk saptanmadı (salt okunur analiz — kapı/pencere parametrelerine otomatik yazılmaz).")}</div>");
            }

            return b.ToString();
        }

        /// <summary>
        /// Takes a snapshot of the window's view model into a RoomSyncDeckState. Apart from reading
        /// _lastDryRun and _uiState it changes nothing, so it can be called on every render. A null
        /// or empty language falls back to CurrentLang.
        /// </summary>
        private RoomSyncDeckState BuildStateFromWindow(RoomParameterSynchronizerWindow win, IDictionary<string, object> passResult = null, string lang = null) {
            var resolvedLang = string.IsNullOrEmpty(lang) ? CurrentLang() : lang;
            var vm = win.ViewModel;
            // Empty level or room-type lists are replaced with a single "All Levels" or "All
            // Types" entry so the dropdowns are never empty.
            var levels = vm.Levels.Count > 0 ? vm.Levels.ToList() : new List<string> { "All Levels" };
            var roomTypes = vm.RoomTypes.Count > 0 ? vm.RoomTypes.ToList() : new List<string> { "All Types" };
            // Room identity is the element-id text when the room has an Id and its UniqueId
            // otherwise. SyncPayloadToWindow and BuildTargetRowsJs apply the same rule, so
            // selections made in the browser map back to the same rooms.
            var srcSet = new HashSet<string>(vm.SourceRooms.Select(s => s.Room?.Id != null ? Ids.Text(s.Room.Id) : s.UniqueId), StringComparer.Ordinal);
            var sourceOptions = vm.Rooms.Select(r => {
                var id = r.Room?.Id != null ? Ids.Text(r.Room.Id) : r.UniqueId;
                // The label reads number, name and level, and is trimmed so a room with blank
                // fields does not carry leading or trailing spaces.
                var label = $"{r.RoomNumber} — {r.RoomName} ({r.LevelName})".Trim();
                return (id, label, srcSet.Contains(id));
            }).ToList();

            // Selected parameters are compared by ParameterToken, the same case-sensitive identity
            // the checkboxes post back.
            var selPrmsSet = new HashSet<string>(vm.SelectedParameters.Select(ParameterToken), StringComparer.Ordinal);
            var paramOptions = vm.AvailableParameters.Select(p => (ParameterToken(p), p.Label, selPrmsSet.Contains(ParameterToken(p)))).ToList();

            // A threshold of 1 or less is read as a fraction and scaled: 0.65 becomes 65. Larger
            // values are taken as percentages: 70 stays 70. Rounding goes away from zero, so 0.625
            // becomes 62.5 and then 63. The result is clamped to 10–100 below, so 0.05 shows as
            // 10.
            var pct = (int)Math.Round(vm.SimilarityThreshold <= 1 ? vm.SimilarityThreshold * 100 : vm.SimilarityThreshold, MidpointRounding.AwayFromZero);

            // UiState is copied so later changes to _uiState do not alter this snapshot; it stays
            // null when nothing has been remembered yet.
            return new RoomSyncDeckState {
                Lang = resolvedLang,
                Levels = levels,
                RoomTypes = roomTypes,
                SelectedLevel = vm.SelectedLevel ?? "All Levels",
                SelectedRoomType = vm.SelectedRoomType ?? "All Types",
                UseLevelFilter = vm.UseLevelFilter,
                UseTypeFilter = vm.UseTypeFilter,
                UseContextFilter = vm.UseContextFilter,
                UseAreaFilter = vm.UseAreaFilter,
                UseNamePattern = vm.UseNamePattern,
                AreaTolerance = string.IsNullOrEmpty(vm.AreaTolerance) ? "5" : vm.AreaTolerance,
                AreaUnitLabel = string.IsNullOrEmpty(vm.AreaUnitLabel) ? "m²" : vm.AreaUnitLabel,
                SimilarityThresholdPct = Math.Max(10, Math.Min(100, pct)),
                NamePattern = vm.NamePattern ?? string.Empty,
                LastTiedTargetCount = vm.LastTiedTargetCount,
                TotalRoomCount = vm.Rooms.Count,
                MatchedTargetCount = vm.TargetRooms.Count,
                AdvisorIssueCount = CountAdvisorIssues(passResult),
                SourceRoomOptions = sourceOptions,
                ParameterOptions = paramOptions,
                AdvisorSummaryHtml = BuildAdvisorSummaryHtml(passResult, resolvedLang),
                DryRunSummaryHtml = BuildDryRunBannerHtml(_lastDryRun, resolvedLang),
                UiState = _uiState.Count > 0 ? new Dictionary<string, object>(_uiState, StringComparer.Ordinal) : null
            };
        }

        /// <summary>
        /// Builds the Room Sync dashboard HTML from the current window state.
        /// </summary>
        public string BuildCustomDeckHtml(RoomParameterSynchronizerWindow win)
        {
            // Uses the stored advisor pass and the current UI language; the deck's dry-run panel
            // comes from _lastDryRun inside BuildStateFromWindow.
            return BuildCustomDeckHtmlFromState(BuildStateFromWindow(win, _lastAdvisorPass));
        }

        /// <summary>
        /// Builds the complete deck from the state object alone, without a window or a Revit
        /// document. The output is the deck CSS, then the themed card wrapper holding the header,
        /// the three tab panels and the action buttons, then the client script. Levels, RoomTypes,
        /// SourceRoomOptions and ParameterOptions must be non-null, because their Count is read
        /// directly.
        /// </summary>
        public static string BuildCustomDeckHtmlFromState(RoomSyncDeckState state)
        {
            var en = IsEn(state.Lang);
            // Picks text by language; note the Turkish text is the first argument and the English
            // text the second.
            Func<string, string, string> t = (trText, enText) => en ? enText : trText;

            var levels = state.Levels.Count > 0 ? state.Levels : new List<string> { "All Levels" };
            var roomTypes = state.RoomTypes.Count > 0 ? state.RoomTypes : new List<string> { "All Types" };

            var curLvl = state.SelectedLevel ?? string.Empty;
            var curRt = state.SelectedRoomType ?? string.Empty;

            // An option is pre-selected only when the current value is non-empty and equal to it
            // with a case-sensitive comparison; when nothing matches, the browser shows the first
            // option.
            var levelOpts = string.Join(string.Empty, levels.Select(x =>
                $"<option value='{EscAttr(x)}'{(curLvl.Length > 0 && x == curLvl ? " selected='selected'" : string.Empty)}>{EscHtml(x)}</option>"));
            var typeOpts = string.Join(string.Empty, roomTypes.Select(x =>
                $"<option value='{EscAttr(x)}'{(curRt.Length > 0 && x == curRt ? " selected='selected'" : string.Empty)}>{EscHtml(x)}</option>"));

            // Source options keep their selected flags so the multi-select reopens with the
            // current sources highlighted.
            var sourceOptions = state.SourceRoomOptions.Select(o =>
                $"<option value='{EscAttr(o.Id)}'{(o.Selected ? " selected='selected'" : string.Empty)}>{EscHtml(o.Label)}</option>").ToList();
            var selectedSourceCount = state.SourceRoomOptions.Count(o => o.Selected);
            var selectedParamCount = state.ParameterOptions.Count(p => p.Selected);
            // A TotalRoomCount of zero, as in a state built without a window, falls back to the
            // number of source options for the Rooms KPI.
            var totalRoomCount = state.TotalRoomCount > 0 ? state.TotalRoomCount : state.SourceRoomOptions.Count;

            // With no rooms, a hidden empty select with the same id and data-prm-multi name is
            // still emitted, so the filter and select-all scripts and the later row refresh always
            // find the element by its id.
            var sourcePicker = sourceOptions.Count > 0
                ? "<div style='display:flex;gap:6px;align-items:center;margin-bottom:5px;flex-wrap:wrap;'>"
                  + "<input type='text' placeholder='" + EscAttr(t($"Kaynak oda filtrele ({sourceOptions.Count} mahal)...", $"Filter source rooms ({sourceOptions.Count} rooms)...")) + "' oninput=\"window.__prmFilterMultiSelect&&window.__prmFilterMultiSelect(this,'prmRsSourceRoomsSelect')\" style='flex:1;min-width:160px;'/>"
                  + $"<button type='button' class='prm-btn' style='padding:3px 8px;font-size:11px;' onclick=\"window.__prmSetMultiGroupSelection&&window.__prmSetMultiGroupSelection('source_room_ids',true)\">{SvgIcon("check")} {EscHtml(t("Tümünü Seç","Select All"))}</button>"
                  + $"<button type='button' class='prm-btn' style='padding:3px 8px;font-size:11px;' onclick=\"window.__prmSetMultiGroupSelection&&window.__prmSetMultiGroupSelection('source_room_ids',false)\">{SvgIcon("clear")} {EscHtml(t("Temizle","Clear"))}</button>"
                  + "</div>"
                  + "<select multiple='multiple' id='prmRsSourceRoomsSelect' data-prm-multi='source_room_ids' size='6' style='width:100%;min-height:112px;margin-bottom:8px;'>" + string.Join(string.Empty, sourceOptions) + "</select>"
                : "<div style='padding:6px;background:var(--prm-surface-alt,#F8FAFC);border:1px solid var(--prm-border,#E2E8F0);border-radius:6px;margin-bottom:8px;'><span style='font-size:11.5px;color:var(--prm-muted,#475569);'>" + EscHtml(t("Modelde yerleşik mahal bulunamadı veya veri yenilenmeli.","No placed rooms found in the model, or data needs refreshing.")) + "</span>"
                  + "<select multiple='multiple' id='prmRsSourceRoomsSelect' data-prm-multi='source_room_ids' size='3' style='display:none;'></select></div>";

            // A hidden, always-checked "__NONE__" checkbox keeps the sync_params group from ever
            // being empty in the form; the server-side token filters discard the sentinel, leaving
            // an empty parameter list.
            var paramChoices = new List<string> { "<input type='checkbox' data-prm-multi='sync_params' value='__NONE__' checked hidden/>" };
            if (state.ParameterOptions.Count > 0)
            {
                foreach (var opt in state.ParameterOptions)
                {
                    // Each checkbox carries the ParameterToken as its value, not the display
                    // label, so resolution on the server is exact and case-sensitive.
                    paramChoices.Add($"<label class='prm-pill' style='font-size:11px;'><input type='checkbox' data-prm-multi='sync_params' value='{EscAttr(opt.Id)}'{(opt.Selected ? " checked='checked'" : string.Empty)}/> {EscHtml(opt.Label)}</label>");
                }
            }
            else
            {
                // Without available parameters, a hint replaces the checkbox list, but the
                // sentinel checkbox above is still emitted.
                paramChoices.Add("<span>" + EscHtml(t("Önce kaynak oda seçip eşleşmeleri inceleyin; yalnızca modeldeki ortak yazılabilir parametreler listelenir.","Select source rooms and review matches first; only common writable model parameters are listed.")) + "</span>");
            }

            // The same defaults as BuildStateFromWindow are applied again, so states built
            // elsewhere, such as the no-document render, still show a tolerance of 5 and the m²
            // unit.
            var ar = string.IsNullOrEmpty(state.AreaTolerance) ? "5" : state.AreaTolerance;
            var unit = string.IsNullOrEmpty(state.AreaUnitLabel) ? "m²" : state.AreaUnitLabel;
            // The threshold is clamped again to 10–100, matching the min and max on the number
            // input.
            var pct = Math.Max(10, Math.Min(100, state.SimilarityThresholdPct));
            var pat = state.NamePattern ?? string.Empty;

            // UI defaults: config tab, empty search, page "1" and scroll "0".
            var activeTab = "config";
            var tableFilter = string.Empty;
            var tablePage = "1";
            var tableScroll = "0";
            if (state.UiState != null)
            {
                object a;
                if (state.UiState.TryGetValue("active_tab", out a) && a != null)
                {
                    var tab = TurkishText.ToUnicode(a).Trim();
                    // Only the three known tab names are accepted; any other remembered value
                    // leaves the config tab open.
                    if (tab == "config" || tab == "targets" || tab == "advisor") activeTab = tab;
                }
                object f;
                if (state.UiState.TryGetValue("search", out f) && f != null)
                {
                    // The search text is kept untrimmed, exactly as typed.
                    tableFilter = TurkishText.ToUnicode(f);
                }
                object p;
                if (state.UiState.TryGetValue("page", out p) && p != null)
                {
                    // Page and scroll are kept as text without numeric checks here; the client
                    // script ignores values that are not finite or are below 1 when it restores
                    // them.
                    tablePage = TurkishText.ToUnicode(p).Trim();
                }
                object sy;
                if (state.UiState.TryGetValue("scroll_y", out sy) && sy != null)
                {
                    tableScroll = TurkishText.ToUnicode(sy).Trim();
                }
            }

            // The parameter search box and the two group buttons work entirely in the browser;
            // nothing is posted until an action runs.
            var paramFilter = "<div style='display:flex;gap:6px;align-items:center;margin-bottom:5px;flex-wrap:wrap;'>"
                              + "<input type='text' id='prmRsParamFilter' placeholder='" + EscAttr(t("Parametre ara...","Search parameters...")) + "' oninput=\"window.__prmRsFilterParams&&window.__prmRsFilterParams(this)\" style='flex:1;min-width:140px;'/>"
                              + $"<button type='button' class='prm-btn' style='padding:3px 8px;font-size:11px;' onclick=\"window.__prmSetMultiGroupSelection&&window.__prmSetMultiGroupSelection('sync_params',true)\">{SvgIcon("check")} {EscHtml(t("Param. Tümü","All Params"))}</button>"
                              + $"<button type='button' class='prm-btn' style='padding:3px 8px;font-size:11px;' onclick=\"window.__prmSetMultiGroupSelection&&window.__prmSetMultiGroupSelection('sync_params',false)\">{SvgIcon("clear")} {EscHtml(t("Param. Temizle","Clear Params"))}</button>"
                              + "</div>";

            // Missing panel HTML falls back to the idle hint for each panel.
            var advisorPanel = string.IsNullOrEmpty(state.AdvisorSummaryHtml) ? BuildAdvisorSummaryHtml(null, state.Lang) : state.AdvisorSummaryHtml;
            var dryRunPanel = string.IsNullOrEmpty(state.DryRunSummaryHtml) ? BuildDryRunBannerHtml(null, state.Lang) : state.DryRunSummaryHtml;

            // The header holds KPI spans whose ids are later rewritten by the refresh script and
            // by __prmRsSyncCmdBar. The hidden ui_* inputs carry tab, search, page and scroll back
            // with each action, where CaptureUiStateFromPayload stores them.
            var headerHtml = "<div class='prm-rs-hero' style='grid-column:1 / -1;flex-basis:100%;'>"
                + "<div class='prm-rs-hero-top'><div>"
                + "<div class='prm-rs-hero-kicker'>VELTAVEX STUDIO // ROOM PARAMETER SYNCHRONIZER</div>"
                + "<div class='prm-rs-hero-title'>" + EscHtml(t("Oda Parametre Senkronizasyon Merkezi", "Room Parameter Synchronization Hub")) + "</div>"
                + "<div class='prm-rs-hero-sub'>" + EscHtml(t("Çoklu kaynak oda eşleştirme, Dry-Run fark analizi ve salt okunur duvar yangın/akustik tutarlılık denetimi.", "Multi-source room matching, Dry-Run diff analysis, and read-only wall fire/acoustic consistency audit.")) + "</div>"
                + "</div>"
                + "<div class='prm-rs-kpi-strip'>"
                + $"<div class='prm-rs-kpi'><span class='k'>{EscHtml(t("Mahaller","Rooms"))}</span><span class='v' id='prmRsKpiRooms'>{totalRoomCount}</span></div>"
                + $"<div class='prm-rs-kpi'><span class='k'>{EscHtml(t("Kaynak","Sources"))}</span><span class='v' id='prmRsKpiSources'>{selectedSourceCount}</span></div>"
                + $"<div class='prm-rs-kpi'><span class='k'>{EscHtml(t("Parametre","Params"))}</span><span class='v' id='prmRsKpiParams'>{selectedParamCount}</span></div>"
                + $"<div class='prm-rs-kpi good'><span class='k'>{EscHtml(t("Hedef","Targets"))}</span><span class='v' id='prmRsKpiTargets'>{state.MatchedTargetCount}</span></div>"
                + $"<div class='prm-rs-kpi{(state.AdvisorIssueCount > 0 ? " warn" : string.Empty)}'><span class='k'>{EscHtml(t("Denetim","Audit"))}</span><span class='v' id='prmRsKpiAudit'>{state.AdvisorIssueCount}</span></div>"
                + "</div></div>"
                + "<div class='prm-rs-tabs' role='tablist'>"
                + $"<button type='button' id='prmRsTabBtnConfig' class='prm-rs-tab{(activeTab == "config" ? " active" : string.Empty)}' data-rs-tab='config' onclick=\"window.__prmRsSwitchTab&&window.__prmRsSwitchTab('config')\">{SvgIcon("home")} {EscHtml(t("1. Kaynak & Kriterler", "1. Source & Criteria"))}</button>"
                + $"<button type='button' id='prmRsTabBtnTargets' class='prm-rs-tab{(activeTab == "targets" ? " active" : string.Empty)}' data-rs-tab='targets' onclick=\"window.__prmRsSwitchTab&&window.__prmRsSwitchTab('targets')\">{SvgIcon("target")} {EscHtml(t("2. Hedef Odalar & Dry-Run", "2. Targets & Dry-Run"))}</button>"
                + $"<button type='button' id='prmRsTabBtnAdvisor' class='prm-rs-tab{(activeTab == "advisor" ? " active" : string.Empty)}' data-rs-tab='advisor' onclick=\"window.__prmRsSwitchTab&&window.__prmRsSwitchTab('advisor')\">{SvgIcon("shield")} {EscHtml(t("3. Advisor & Duvar Denetimi", "3. Advisor & Wall Audit"))}</button>"
                + "</div>"
                + "<input type='hidden' id='prmRsUiTab' data-prm-key='ui_active_tab' value='" + EscAttr(activeTab) + "'/>"
                + "<input type='hidden' id='prmRsUiSearch' data-prm-key='ui_search' value='" + EscAttr(tableFilter) + "'/>"
                + "<input type='hidden' id='prmRsUiPage' data-prm-key='ui_page' value='" + EscAttr(tablePage) + "'/>"
                + "<input type='hidden' id='prmRsUiScroll' data-prm-key='ui_scroll_y' value='" + EscAttr(tableScroll) + "'/>"
                + "</div>";

            // Only the active tab's panel is visible; the others get display:none and are shown by
            // __prmRsSwitchTab. Each control's data-prm-key names the payload key
            // SyncPayloadToWindow reads, so renaming a key here requires the same rename there.
            var criteriaSection = "<div id='prmRsPanelConfig' class='prm-rs-panel' style='grid-column:1 / -1;flex-basis:100%;" + (activeTab != "config" ? "display:none;" : string.Empty) + "'>"
                + "<div class='prm-rs-grid2'>"
                + "<div class='prm-sbox'><h4>1. " + SvgIcon("home") + " " + EscHtml(t("Çoklu Kaynak Odalar (Source Rooms) & Ortak Yazılabilir Parametre Seçimi", "Multi-Source Rooms & Common Writable Parameters")) + "</h4>"
                + "<div style='font-size:11px;font-weight:700;color:var(--prm-text,#334155);margin-bottom:4px;'>" + EscHtml(t("Kaynak Oda(lar) Seçin — Çoklu Seçim (Ctrl/Shift + Tık):","Select Source Room(s) — Multi-Select (Ctrl/Shift + Click):")) + "</div>"
                + sourcePicker
                + "<div style='font-size:11px;font-weight:700;color:var(--prm-text,#334155);margin-bottom:4px;'>" + EscHtml(t("Senkronize Edilecek Oda Parametreleri (Selected Parameters):", "Room Parameters to Synchronize (Selected Parameters):")) + "</div>"
                + paramFilter
                + "<div id='prmRsParameterChoices' class='prm-row' style='max-height:110px;overflow-y:auto;padding:6px;background:var(--prm-surface-alt,#F8FAFC);border:1px solid var(--prm-border,#E2E8F0);border-radius:6px;'>" + string.Join(string.Empty, paramChoices) + "</div>"
                + "</div>"
                + "<div class='prm-sbox'><h4>2. " + SvgIcon("search") + " " + EscHtml(t("Oda Benzerlik Kriterleri & Hedef Güvenlik Onayı", "Room Similarity Criteria & Target Safety Approval")) + "</h4>"
                + "<div class='prm-row'>"
                + $"<label class='prm-pill'><input type='checkbox' data-prm-key='use_level_filter'{(state.UseLevelFilter ? " checked='checked'" : string.Empty)}/> {SvgIcon("layers")} {EscHtml(t("Kat Filtresi","Level Filter"))}</label>"
                + $"<label class='prm-pill'><input type='checkbox' data-prm-key='use_type_filter'{(state.UseTypeFilter ? " checked='checked'" : string.Empty)}/> {SvgIcon("tag")} {EscHtml(t("Oda Tipi Kimliği","Room Type Identity"))}</label>"
                + $"<label class='prm-pill'><input type='checkbox' data-prm-key='use_area_filter'{(state.UseAreaFilter ? " checked='checked'" : string.Empty)}/> {SvgIcon("ruler")} {EscHtml(t("Alan Toleransı","Area Tolerance"))} ({EscHtml(unit)})</label>"
                + $"<label class='prm-pill'><input type='checkbox' data-prm-key='use_name_pattern'{(state.UseNamePattern ? " checked='checked'" : string.Empty)}/> {SvgIcon("text")} {EscHtml(t("İsim / Regex Kalıbı","Name / Regex Pattern"))}</label>"
                + $"<label class='prm-pill'><input type='checkbox' data-prm-key='use_context_filter'{(state.UseContextFilter ? " checked='checked'" : string.Empty)}/> {SvgIcon("compass")} {EscHtml(t("Aynı Faz & Design Option","Same Phase & Design Option"))}</label></div>"
                + "<div class='prm-grid2' style='margin-top:6px;'>"
                + $"<div><label>{EscHtml(t("Hedef Kat Filtresi","Target Level Filter"))}</label><select data-prm-key='selected_level'>{levelOpts}</select></div>"
                + $"<div><label>{EscHtml(t("Hedef Oda Tipi Filtresi","Target Room Type Filter"))}</label><select data-prm-key='selected_room_type'>{typeOpts}</select></div>"
                + $"<div><label>{EscHtml(t("Alan Toleransı","Area Tolerance"))} ({EscHtml(unit)})</label><input type='text' data-prm-key='area_tolerance' value='{EscAttr(ar)}'/></div>"
                + $"<div><label>{EscHtml(t("Min. Benzerlik Eşiği (% 10-100)","Min. Similarity Threshold (% 10-100)"))}</label><input type='number' data-prm-key='similarity_threshold' value='{pct.ToString(CultureInfo.InvariantCulture)}' min='10' max='100' step='5'/></div>"
                + $"<div style='grid-column:1 / -1;'><label>{EscHtml(t("İsim / Regex Kalıbı (Name Pattern)","Name / Regex Pattern"))}</label><input type='text' data-prm-key='name_pattern' value='{EscAttr(pat)}' placeholder='{EscAttr(t("Örn: OFİS, BANYO, YATAK...","e.g. OFFICE, BATH, BEDROOM..."))}'/></div></div>"
                + "<div id='prmRsConfirmAllWrap' class='prm-row prm-rs-confirm-wrap'><label class='prm-pill prm-rs-confirm-pill'>"
                + $"<input type='checkbox' data-prm-key='confirm_all_targets'/> {SvgIcon("alert")} {EscHtml(t("Tabloda hiçbir hedef oda seçilmediğinde tüm eşleşen aday odaları seçip değiştirmeyi açıkça onaylıyorum","When no target rows are checked, I explicitly approve updating all matched candidate rooms"))}</label></div>"
                + $"<div style='margin-top:6px;font-size:11px;color:var(--prm-muted,#475569);padding:4px 8px;background:var(--prm-surface-alt,#F8FAFC);border:1px solid var(--prm-border,#E2E8F0);border-radius:6px;'>{SvgIcon("compass")} {EscHtml(t("Kapsam: pyRevit 1:1 Oda-Oda (Room-to-Room) Benzerlik Senkronizasyonu; Advisor duvar/açıklık yangın-akustik denetimi yalnızca salt okunur rapor üretir.","Scope: 1:1 Room-to-Room Similarity Synchronization; Advisor wall/opening fire-acoustic audit is strictly read-only."))}</div>"
                + "</div></div></div>";

            // The badge reports how many targets the matcher skipped because two sources tied on
            // score, or says there were none.
            var tiedBadge = state.LastTiedTargetCount > 0 ? $"{EscHtml(t($"Belirsiz (eşit puanlı) atlanan hedef: {state.LastTiedTargetCount}", $"Ambiguous (tied score) skipped targets: {state.LastTiedTargetCount}"))}" : $"{EscHtml(t("Eşit puanlı belirsiz hedef yok", "No tied ambiguous targets"))}";

            // The target table starts with a placeholder row; real rows are added by
            // BuildTargetRowsScript after an action. Only rows with the exec-row class are counted
            // by the filter, the pager and the command bar. The hidden "__NONE__" checkbox plays
            // the same role for target_room_ids as the one for sync_params.
            var targetReviewPanel = "<div id='prmRsPanelTargets' class='prm-rs-panel' style='grid-column:1 / -1;flex-basis:100%;" + (activeTab != "targets" ? "display:none;" : string.Empty) + "'>"
                + "<div class='prm-sbox' style='margin-bottom:10px;'><h4>" + SvgIcon("eye") + " " + EscHtml(t("Dry-Run Ön İzleme (Yazmadan Önce Etki Analizi)", "Dry-Run Preflight (Impact Preview Before Writing)")) + "</h4>"
                + "<div id='prmRsDryRunBox'>" + dryRunPanel + "</div></div>"
                + "<div class='prm-sbox'><h4>3. " + SvgIcon("target") + " " + EscHtml(t("İncelenen Hedef Odalar & Parametre Değişiklik (Diff) Önizlemesi", "Reviewed Target Rooms & Parameter Diff Preview")) + "</h4>"
                + "<div class='prm-row' style='margin-bottom:6px;align-items:center;gap:6px;flex-wrap:wrap;'>"
                + $"<input type='text' id='prmRsTableFilter' value='{EscAttr(tableFilter)}' placeholder='{EscAttr(t("Hedef / kaynak / diff ara (Türkçe duyarsız)...", "Search target / source / diff..."))}' oninput=\"window.__prmRsApplyFilterAndPage&&window.__prmRsApplyFilterAndPage(1)\" style='flex:1;min-width:190px;'/>"
                + $"<button type='button' class='prm-btn' onclick=\"window.__prmRsToggleVisibleChecks&&window.__prmRsToggleVisibleChecks(true)\">{SvgIcon("check")} {EscHtml(t("Görünenleri Seç","Select Visible"))}</button>"
                + $"<button type='button' class='prm-btn' onclick=\"window.__prmRsToggleVisibleChecks&&window.__prmRsToggleVisibleChecks(false)\">{SvgIcon("clear")} {EscHtml(t("Seçimi Temizle","Clear Selection"))}</button>"
                + "<span id='prmCheckedCount' class='prm-pill' style='font-size:11px;font-weight:700;'>0 " + EscHtml(t("seçili","selected")) + "</span>"
                + $"<span id='prmRsTiedBadge' class='prm-pill' style='font-size:11px;color:var(--prm-muted,#475569);'>{tiedBadge}</span></div>"
                + "<input type='checkbox' data-prm-multi='target_room_ids' value='__NONE__' checked hidden/>"
                + $"<div style='overflow:auto'><table id='prmRsTargets'><thead><tr><th>{EscHtml(t("Seç","Sel"))}</th><th>ID</th><th>{EscHtml(t("Hedef","Target"))}</th><th>{EscHtml(t("Kaynak & Parametre Diff","Source & Parameter Diff"))}</th><th>{EscHtml(t("Benzerlik","Similarity"))}</th><th>{EscHtml(t("Döşeme","Floor"))}</th><th>{EscHtml(t("Duvar","Wall"))}</th><th>{EscHtml(t("Süpürgelik","Base"))}</th><th>{EscHtml(t("Tavan","Ceiling"))}</th><th>{EscHtml(t("Model","Model"))}</th></tr></thead>"
                + "<tbody><tr><td colspan='10'>" + EscHtml(t("Kaynak odaları ve parametreleri seçip 'Eşleşmeleri İncele' çalıştırın.", "Select source rooms and parameters, then click 'Review Matches'.")) + "</td></tr></tbody></table></div>"
                + $"<div id='prmRsPager' class='prm-rs-pager' style='display:none;'><button type='button' id='prmRsPrevPage' class='prm-btn' onclick=\"window.__prmRsStepPage&&window.__prmRsStepPage(-1)\">{EscHtml(t("Önceki","Prev"))}</button><span id='prmRsPageInfo' class='prm-rs-page-info'>1 / 1</span><button type='button' id='prmRsNextPage' class='prm-btn' onclick=\"window.__prmRsStepPage&&window.__prmRsStepPage(1)\">{EscHtml(t("Sonraki","Next"))}</button></div></div></div>";

            // The advisor panel body sits in prmRsAdvisorBox so a later audit can replace just its
            // inner HTML.
            var advisorSection = "<div id='prmRsPanelAdvisor' class='prm-rs-panel' style='grid-column:1 / -1;flex-basis:100%;" + (activeTab != "advisor" ? "display:none;" : string.Empty) + "'>"
                + "<div class='prm-sbox'><h4>4. " + SvgIcon("shield") + " " + EscHtml(t("Room Sync Advisor — Arketip, Anomali & Duvar/Açıklık Yangın-Akustik Denetimi", "Room Sync Advisor — Archetypes, Anomalies & Wall/Opening Fire-Acoustic Audit")) + "</h4>"
                + "<div id='prmRsAdvisorBox'>" + advisorPanel + "</div></div></div>";

            // Panel order in the markup is header, configuration, targets, advisor; tab switching
            // only toggles visibility, it never reorders them.
            var html = headerHtml + criteriaSection + targetReviewPanel + advisorSection;

            // These three buttons post find_similar, dryrun and run, which are case names in
            // ExecuteStudioAction.
            var reviewExecBtn = $"<button type='button' class='prm-btn' onclick=\"triggerVeltavexToolAction('room_sync','find_similar')\">{SvgIcon("search")} {EscHtml(t("Eşleşmeleri İncele", "Review Matches"))}</button>"
                + $"<button type='button' class='prm-btn' onclick=\"triggerVeltavexToolAction('room_sync','dryrun')\">{SvgIcon("eye")} {EscHtml(t("Dry-Run Ön İzleme", "Dry-Run Preview"))}</button>"
                + $"<button type='button' class='prm-btn primary' onclick=\"triggerVeltavexToolAction('room_sync','run')\">{SvgIcon("play")} {EscHtml(t("Parametreleri Senkronize Et", "Synchronize Parameters"))}</button>";

            // Each dropdown item first closes any open dropdown and then posts its action, so the
            // menu does not stay open over the refreshed page.
            var secondaryExec = "<details class='prm-rs-dd'>"
                + $"<summary class='prm-btn'>{SvgIcon("target")} {EscHtml(t("Revit & Seçim", "Revit & Selection"))} {SvgIcon("chevron")}</summary>"
                + "<div class='prm-rs-dd-menu'>"
                + $"<button type='button' class='prm-rs-dd-item' onclick=\"window.__prmRsCloseDropdowns&&window.__prmRsCloseDropdowns();triggerVeltavexToolAction('room_sync','set_source_from_selection')\">{SvgIcon("target")} {EscHtml(t("Revit Seçimini Kaynak Yap", "Use Revit Selection as Source"))}</button>"
                + $"<button type='button' class='prm-rs-dd-item' onclick=\"window.__prmRsCloseDropdowns&&window.__prmRsCloseDropdowns();triggerVeltavexToolAction('room_sync','add_targets_from_selection')\">{SvgIcon("plus")} {EscHtml(t("Revit Seçimini Hedef Ekle", "Add Revit Selection as Targets"))}</button>"
                + $"<button type='button' class='prm-rs-dd-item' onclick=\"window.__prmRsCloseDropdowns&&window.__prmRsCloseDropdowns();triggerVeltavexToolAction('room_sync','select_targets')\">{SvgIcon("target")} {EscHtml(t("Hedef Odaları Modelde Seç", "Select Target Rooms in Model"))}</button>"
                + $"<button type='button' class='prm-rs-dd-item' onclick=\"window.__prmRsCloseDropdowns&&window.__prmRsCloseDropdowns();triggerVeltavexToolAction('room_sync','sectionbox')\">{SvgIcon("cube")} {EscHtml(t("3D Section Box", "3D Section Box"))}</button>"
                + $"<button type='button' class='prm-rs-dd-item' onclick=\"window.__prmRsCloseDropdowns&&window.__prmRsCloseDropdowns();triggerVeltavexToolAction('room_sync','open_view')\">{SvgIcon("cube")} {EscHtml(t("3D Görünümü Aç", "Open 3D View"))}</button>"
                + $"<button type='button' class='prm-rs-dd-item' onclick=\"window.__prmRsCloseDropdowns&&window.__prmRsCloseDropdowns();triggerVeltavexToolAction('room_sync','refresh_data')\">{SvgIcon("refresh")} {EscHtml(t("Verileri Yenile", "Refresh Data"))}</button>"
                + $"<button type='button' class='prm-rs-dd-item' onclick=\"window.__prmRsCloseDropdowns&&window.__prmRsCloseDropdowns();triggerVeltavexToolAction('room_sync','run_advisor_audit')\">{SvgIcon("shield")} {EscHtml(t("Advisor & Duvar Denetimi", "Advisor & Wall Audit"))}</button>"
                + "</div></details>"
                + "<details class='prm-rs-dd'>"
                + $"<summary class='prm-btn'>{SvgIcon("file")} {EscHtml(t("Raporlar", "Reports"))} {SvgIcon("chevron")}</summary>"
                + "<div class='prm-rs-dd-menu'>"
                + $"<button type='button' class='prm-rs-dd-item' onclick=\"window.__prmRsCloseDropdowns&&window.__prmRsCloseDropdowns();triggerVeltavexToolAction('room_sync','export_csv')\">{SvgIcon("csv")} {EscHtml(t("CSV İndir", "Export CSV"))}</button>"
                + $"<button type='button' class='prm-rs-dd-item' onclick=\"window.__prmRsCloseDropdowns&&window.__prmRsCloseDropdowns();triggerVeltavexToolAction('room_sync','export_xlsx')\">{SvgIcon("excel")} {EscHtml(t("Excel (.xlsx) İndir", "Export Excel (.xlsx)"))}</button>"
                + $"<button type='button' class='prm-rs-dd-item' onclick=\"window.__prmRsCloseDropdowns&&window.__prmRsCloseDropdowns();triggerVeltavexToolAction('room_sync','open_html_report')\">{SvgIcon("file")} {EscHtml(t("HTML Rapor Aç", "Open HTML Report"))}</button>"
                + $"<button type='button' class='prm-rs-dd-item' onclick=\"window.__prmRsCloseDropdowns&&window.__prmRsCloseDropdowns();triggerVeltavexToolAction('room_sync','export_html_report')\">{SvgIcon("print")} {EscHtml(t("Yazdırılabilir HTML Rapor Kaydet", "Save Printable HTML Report"))}</button>"
                + "</div></details>";

            // Light and dark themes share the same classes and switch through CSS variables and
            // !important overrides under html.prm-dark or data-theme='dark'. The dropdown menu
            // opens upward above its button. In print, all controls are hidden and all three
            // panels are shown regardless of the active tab.
            var deckCss = "<style id='prm-roomsync-deck-css'>:root{--rs-hero-bg:linear-gradient(135deg,#0F172A 0%,#1E3A5F 58%,#0369A1 100%);--rs-tab-bg:#F1F5F9;--rs-tab-ink:#334155;--rs-tab-active-bg:#0369A1;--rs-tab-active-ink:#FFFFFF;--rs-dd-bg:#FFFFFF;--rs-dd-border:#CBD5E1;--rs-dd-hover:#F1F5F9;}" +
                "html.prm-dark,html[data-theme='dark']{--rs-hero-bg:linear-gradient(135deg,#0B1120 0%,#162A45 60%,#075985 100%);--rs-tab-bg:#172235;--rs-tab-ink:#CBD5E1;--rs-tab-active-bg:#0284C7;--rs-tab-active-ink:#FFFFFF;--rs-dd-bg:#111B2E;--rs-dd-border:#334155;--rs-dd-hover:#1E293B;}" +
                ".prm-rs-hero{background:var(--rs-hero-bg);color:#F8FAFC;border-radius:10px;padding:14px 16px;margin-bottom:4px;}" +
                ".prm-rs-hero-top{display:flex;justify-content:space-between;align-items:flex-start;gap:14px;flex-wrap:wrap;}" +
                ".prm-rs-hero-kicker{font-size:10px;font-weight:700;letter-spacing:0.08em;color:#7DD3FC;text-transform:uppercase;margin-bottom:3px;}" +
                ".prm-rs-hero-title{font-size:16px;font-weight:800;color:#FFFFFF;line-height:1.25;}" +
                ".prm-rs-hero-sub{font-size:11.5px;color:#CBD5E1;margin-top:3px;max-width:620px;}" +
                ".prm-rs-kpi-strip{display:flex;gap:8px;flex-wrap:wrap;}" +
                ".prm-rs-kpi{background:rgba(15,23,42,0.45);border:1px solid rgba(148,163,184,0.28);border-radius:8px;padding:6px 10px;min-width:66px;text-align:center;}" +
                ".prm-rs-kpi .k{display:block;font-size:9.5px;text-transform:uppercase;letter-spacing:0.05em;color:#CBD5E1;font-weight:700;}" +
                ".prm-rs-kpi .v{display:block;font-size:16px;font-weight:800;color:#FFFFFF;margin-top:1px;}" +
                ".prm-rs-kpi.good .v{color:#34D399;}" +
                ".prm-rs-kpi.warn .v{color:#FBBF24;}" +
                ".prm-rs-tabs{display:flex;gap:6px;margin-top:12px;flex-wrap:wrap;}" +
                ".prm-rs-tab{display:inline-flex;align-items:center;gap:6px;padding:6px 12px;border-radius:7px;border:1px solid rgba(148,163,184,0.35);background:rgba(15,23,42,0.35);color:#E2E8F0;font-size:11.5px;font-weight:700;cursor:pointer;}" +
                ".prm-rs-tab.active{background:#FFFFFF;color:#0F172A;border-color:#FFFFFF;}" +
                ".prm-rs-grid2{display:grid;grid-template-columns:repeat(auto-fit,minmax(320px,1fr));gap:10px;}" +
                ".prm-rs-dd{position:relative;display:inline-block;}" +
                ".prm-rs-dd>summary{list-style:none;cursor:pointer;display:inline-flex;align-items:center;gap:5px;}" +
                ".prm-rs-dd>summary::-webkit-details-marker{display:none;}" +
                ".prm-rs-dd-menu{position:absolute;right:0;bottom:calc(100% + 6px);min-width:230px;background:var(--rs-dd-bg);border:1px solid var(--rs-dd-border);border-radius:8px;box-shadow:0 10px 28px rgba(15,23,42,0.22);padding:4px;z-index:60;display:flex;flex-direction:column;gap:2px;}" +
                ".prm-rs-dd-item{display:flex;align-items:center;gap:7px;width:100%;text-align:left;padding:7px 10px;border:none;border-radius:6px;background:transparent;color:var(--prm-text,#0F172A);font-size:11.5px;font-weight:600;cursor:pointer;}" +
                ".prm-rs-dd-item:hover{background:var(--rs-dd-hover);}" +
                ".prm-rs-pager{display:flex;align-items:center;justify-content:flex-end;gap:8px;margin-top:8px;}" +
                ".prm-rs-page-info{font-size:11.5px;font-weight:700;color:var(--prm-muted,#475569);}" +
                ".prm-rs-badge{display:inline-flex;align-items:center;gap:5px;padding:3px 9px;border-radius:999px;font-size:11px;font-weight:700;background:var(--prm-surface-alt,#F1F5F9);border:1px solid var(--prm-border,#CBD5E1);color:var(--prm-text,#1E293B);}" +
                ".prm-rs-badge-good{background:#ECFDF5;border-color:#6EE7B7;color:#065F46;}" +
                ".prm-rs-badge-warn{background:#FEF2F2;border-color:#FCA5A5;color:#991B1B;}" +
                ".prm-rs-confirm-wrap{margin-top:8px;padding:6px 8px;background:#FFFBEB;border:1px solid #FDE68A;border-radius:6px;}" +
                ".prm-rs-confirm-pill{background:#FEF3C7;border-color:#F59E0B;color:#92400E;font-weight:700;}" +
                ".prm-rs-diff{font-size:10.5px;color:#0F766E;margin-top:3px;}" +
                ".act-btn,a.act-btn,a.act-btn:visited{display:inline-flex;align-items:center;justify-content:center;padding:4px 8px;border-radius:5px;font-size:11px;font-weight:700;text-decoration:none;cursor:pointer;color:#1D4ED8;background:#EFF6FF;border:1px solid #BFDBFE;white-space:nowrap;}" +
                ".act-btn:hover,a.act-btn:hover{background:#DBEAFE;border-color:#93C5FD;color:#1E40AF;}" +
                "html.prm-dark .prm-rs-badge,html[data-theme='dark'] .prm-rs-badge{background:#172235 !important;border-color:#334155 !important;color:#F8FAFC !important;}" +
                "html.prm-dark .prm-rs-badge-good,html[data-theme='dark'] .prm-rs-badge-good{background:rgba(16,185,129,0.18) !important;border-color:rgba(52,211,153,0.45) !important;color:#6EE7B7 !important;}" +
                "html.prm-dark .prm-rs-badge-warn,html[data-theme='dark'] .prm-rs-badge-warn{background:rgba(239,68,68,0.18) !important;border-color:rgba(248,113,113,0.45) !important;color:#FCA5A5 !important;}" +
                "html.prm-dark .prm-rs-confirm-wrap,html[data-theme='dark'] .prm-rs-confirm-wrap{background:rgba(245,158,11,0.14) !important;border-color:rgba(245,158,11,0.4) !important;}" +
                "html.prm-dark .prm-rs-confirm-pill,html[data-theme='dark'] .prm-rs-confirm-pill{background:rgba(245,158,11,0.22) !important;border-color:#F59E0B !important;color:#FDE68A !important;}" +
                "html.prm-dark .prm-rs-diff,html[data-theme='dark'] .prm-rs-diff{color:#2DD4BF !important;}" +
                "html.prm-dark .prm-rs-dd-item,html[data-theme='dark'] .prm-rs-dd-item{color:#F1F5F9 !important;}" +
                "html.prm-dark .act-btn,html[data-theme='dark'] .act-btn,html.prm-dark a.act-btn:visited,html[data-theme='dark'] a.act-btn:visited{background:#1E3A5F !important;color:#93C5FD !important;border-color:#3B82F6 !important;}" +
                "html.prm-dark .act-btn:hover,html[data-theme='dark'] .act-btn:hover{background:#264975 !important;color:#BFDBFE !important;border-color:#60A5FA !important;}" +
                "html.prm-dark .prm-rs-gauge-bg,html[data-theme='dark'] .prm-rs-gauge-bg{fill:#172235 !important;stroke:#334155 !important;}" +
                "html.prm-dark .prm-rs-gauge-track,html[data-theme='dark'] .prm-rs-gauge-track{fill:#334155 !important;}" +
                "html.prm-dark .prm-rs-gauge-title,html[data-theme='dark'] .prm-rs-gauge-title{fill:#F8FAFC !important;}" +
                "@media print{.prm-rs-dd,.prm-rs-tabs,.prm-rs-pager,.prm-btn,.act-btn{display:none !important;}.prm-rs-panel{display:block !important;}.prm-rs-hero{background:#0F172A !important;-webkit-print-color-adjust:exact;print-color-adjust:exact;}}</style>";

            // The client script is appended after the wrapper, so when its function runs the
            // elements it looks up by id are already in the document.
            return deckCss + ThemeShell.BuildDeckCardWrapper("room_sync",
                t("Benzer Odalar Parametre Senkronizasyon Stüdyosu (Room Parameter Synchronizer)", "Room Parameter Synchronizer Studio"),
                t("Kaynak odalardan seçili benzerlik kriterlerine (Kat, Oda Tipi, Faz/Design Option, Alan Toleransı, İsim/Regex Kalıbı) uyan hedef odalara çoklu parametre senkronizasyonu yapar.",
                  "Synchronizes multiple writable parameters from source rooms to matching target rooms by Level, Room Type, Phase/Design Option, Area Tolerance, and Name/Regex."), html, reviewExecBtn + secondaryExec) + BuildDeckClientScript(en);
        }

        /// <summary>
        /// Emits the deck's client script; the only server input is the language, used for the few
        /// labels embedded as JSON-encoded literals.
        /// </summary>
        private static string BuildDeckClientScript(bool en) {
            var reviewMatchesLabel = en ? "Review Matches" : "Eşleşmeleri İncele";
            // "Dry-Run" is used in both languages.
            var dryRunLabel = "Dry-Run";
            var syncLabel = en ? "Synchronize" : "Senkronize Et";
            var refreshLabel = en ? "Refresh" : "Yenile";
            var open3dLabel = en ? "Open 3D" : "3D Aç";
            var selectedLabelSuffix = en ? "selected" : "seçili";
            // Prefixes the page indicator, giving for example "Page 2 / 3 (320)".
            var pageLabel = en ? "Page" : "Sayfa";
            var script = "<script id='prm-roomsync-deck-js'>(function(){" +
                "var PAGE_SIZE=150;var curPage=1;" +
                "function trFold(s){return String(s==null?'':s).replace(/\\u0130/g,'i').replace(/I/g,'i').replace(/\\u0131/g,'i').replace(/\\u015e|\\u015f/g,'s').replace(/\\u011e|\\u011f/g,'g').replace(/\\u00dc|\\u00fc/g,'u').replace(/\\u00d6|\\u00f6/g,'o').replace(/\\u00c7|\\u00e7/g,'c').toLowerCase();}" +
                "window.__prmRsTrFold=trFold;" +
                "window.__prmRsCloseDropdowns=function(){document.querySelectorAll('details.prm-rs-dd[open]').forEach(function(d){d.removeAttribute('open');});};" +
                "window.__prmRsFilterParams=function(inp){var q=trFold(inp&&inp.value?inp.value:'');document.querySelectorAll('#prmRsParameterChoices label.prm-pill').forEach(function(lb){lb.style.display=!q||trFold(lb.textContent).indexOf(q)>=0?'':'none';});};" +
                "window.__prmRsSwitchTab=function(tab){var tabs=['config','targets','advisor'];if(tabs.indexOf(tab)<0)tab='config';var map={config:'prmRsPanelConfig',targets:'prmRsPanelTargets',advisor:'prmRsPanelAdvisor'};var bmap={config:'prmRsTabBtnConfig',targets:'prmRsTabBtnTargets',advisor:'prmRsTabBtnAdvisor'};tabs.forEach(function(t){var p=document.getElementById(map[t]);if(p)p.style.display=(t===tab?'':'none');var b=document.getElementById(bmap[t]);if(b){if(t===tab)b.classList.add('active');else b.classList.remove('active');}});var h=document.getElementById('prmRsUiTab');if(h)h.value=tab;if(tab==='targets'&&window.__prmRsApplyFilterAndPage)window.__prmRsApplyFilterAndPage(curPage);};" +
                "window.__prmRsApplyFilterAndPage=function(page){var inp=document.getElementById('prmRsTableFilter');var q=trFold(inp&&inp.value?inp.value:'');var hs=document.getElementById('prmRsUiSearch');if(hs)hs.value=inp&&inp.value?inp.value:'';var rows=Array.from(document.querySelectorAll('#prmRsTargets tbody tr.exec-row'));var matched=[];for(var i=0;i<rows.length;i++){var r=rows[i];var ok=!q||trFold(r.textContent).indexOf(q)>=0;if(ok)matched.push(r);else r.style.display='none';}var totalPages=Math.max(1,Math.ceil(matched.length/PAGE_SIZE));var p=Number(page||curPage||1);if(!isFinite(p)||p<1)p=1;if(p>totalPages)p=totalPages;curPage=p;var hp=document.getElementById('prmRsUiPage');if(hp)hp.value=String(curPage);var start=(curPage-1)*PAGE_SIZE;var end=start+PAGE_SIZE;for(var j=0;j<matched.length;j++){matched[j].style.display=(j>=start&&j<end)?'':'none';}var pager=document.getElementById('prmRsPager');var info=document.getElementById('prmRsPageInfo');var prev=document.getElementById('prmRsPrevPage');var next=document.getElementById('prmRsNextPage');if(pager)pager.style.display=matched.length>PAGE_SIZE?'flex':'none';if(info)info.textContent=" + Json.Dumps(pageLabel + " ") + "+curPage+' / '+totalPages+' ('+matched.length+')';if(prev)prev.disabled=(curPage<=1);if(next)next.disabled=(curPage>=totalPages);};" +
                "window.__prmRsStepPage=function(delta){window.__prmRsApplyFilterAndPage(curPage+Number(delta||0));};" +
                "window.__prmRsToggleVisibleChecks=function(state){document.querySelectorAll('#prmRsTargets .prm-row-check').forEach(function(c){var tr=c.closest('tr');if(!state||(tr&&tr.style.display!=='none'))c.checked=!!state;});if(window.updateStudioCheckedCount)window.updateStudioCheckedCount();window.__prmRsSyncCmdBar&&window.__prmRsSyncCmdBar();};" +
                "window.__prmRsSyncCmdBar=function(){var selCount=document.querySelectorAll('#prmRsTargets .prm-row-check:checked').length;var totalCount=document.querySelectorAll('#prmRsTargets tbody tr.exec-row').length;var cc=document.getElementById('prmCheckedCount');if(cc)cc.textContent=selCount+' '+" + Json.Dumps(selectedLabelSuffix) + ";var kt=document.getElementById('prmRsKpiTargets');if(kt)kt.textContent=String(totalCount);if(window.__veltavexUpdateCommandBar){window.__veltavexUpdateCommandBar({selectionCount:selCount,enabled:{run:(totalCount>0),dryrun:(totalCount>0)}});}};" +
                "var cmdCfg={toolId:'room_sync',primary:{id:'run',label:" + Json.Dumps(syncLabel) + ",action:function(){if(window.triggerVeltavexToolAction)window.triggerVeltavexToolAction('room_sync','run');}},secondary:[{id:'find_similar',label:" + Json.Dumps(reviewMatchesLabel) + ",action:function(){if(window.triggerVeltavexToolAction)window.triggerVeltavexToolAction('room_sync','find_similar');}},{id:'dryrun',label:" + Json.Dumps(dryRunLabel) + ",action:function(){if(window.triggerVeltavexToolAction)window.triggerVeltavexToolAction('room_sync','dryrun');}},{id:'refresh_data',label:" + Json.Dumps(refreshLabel) + ",action:function(){if(window.triggerVeltavexToolAction)window.triggerVeltavexToolAction('room_sync','refresh_data');}},{id:'open_view',label:" + Json.Dumps(open3dLabel) + ",action:function(){if(window.triggerVeltavexToolAction)window.triggerVeltavexToolAction('room_sync','open_view');}}]};" +
                "if(window.__veltavexRegisterCommandBar){window.__veltavexRegisterCommandBar(cmdCfg);}else{window.__prmPendingCmdBarConfig=cmdCfg;}" +
                "var origCount=window.updateStudioCheckedCount;window.updateStudioCheckedCount=function(){if(typeof origCount==='function'){try{origCount();}catch(e){}}window.__prmRsSyncCmdBar();};" +
                "try{var hpInit=document.getElementById('prmRsUiPage');if(hpInit&&hpInit.value){var n=Number(hpInit.value);if(isFinite(n)&&n>=1)curPage=n;}}catch(e){}" +
                "try{var hsInit=document.getElementById('prmRsUiScroll');if(hsInit&&Number(hsInit.value)>0&&typeof window.scrollTo==='function'){window.scrollTo(0,Number(hsInit.value));}}catch(e){}" +
                "try{window.addEventListener('scroll',function(){var sc=document.getElementById('prmRsUiScroll');if(sc)sc.value=String(Math.round(window.scrollY||0));});}catch(e){}" +
                "window.__prmRsSyncCmdBar();" +
                "})();</script>";
            // Returned as one inline script element, ready to be appended after the deck markup.
            return script;
        }

        /// <summary>
        /// Produces the first page. Without a valid document it runs the pass with no model to get
        /// an empty result and builds a minimal deck. With a document it reports progress at 15, 45
        /// to 85 and 90, creates or reuses the window, runs the full pass, and builds the deck from
        /// the window state. Both paths store the pass in _lastAdvisorPass.
        /// </summary>
        public string RenderInitialHtml(Shared.Tools.ToolLaunchContext ctx)
        {
            var lang = CurrentLang();
            var en = IsEn(lang);
            if (ctx.Doc == null || !ctx.Doc.IsValidObject)
            {
                // With every model argument null, the pass is run only to obtain its empty result
                // shape and report HTML.
                var emptyPass = RoomParameterSynchronizerService.RunFullRoomSyncIntelligencePass(null, null, null, null, 0.65, false, null, null, null, null, null, null);
                _lastAdvisorPass = emptyPass;
                // The report HTML is taken from report.html only when report is a dictionary and
                // html is a string; otherwise an empty string is passed on.
                var htmlRaw = emptyPass.TryGetValue("report", out var repVal) && repVal is IDictionary<string, object> dict && dict.TryGetValue("html", out var reportHtml) && reportHtml is string initialText ? initialText : string.Empty;
                // This state sets only language, panels, issue count and UI state; every other
                // field keeps the RoomSyncDeckState default.
                var html = BuildCustomDeckHtmlFromState(new RoomSyncDeckState {
                    Lang = lang,
                    AdvisorSummaryHtml = BuildAdvisorSummaryHtml(emptyPass, lang),
                    DryRunSummaryHtml = BuildDryRunBannerHtml(_lastDryRun, lang),
                    AdvisorIssueCount = CountAdvisorIssues(emptyPass),
                    UiState = _uiState.Count > 0 ? new Dictionary<string, object>(_uiState, StringComparer.Ordinal) : null
                });
                return Veltavex.Shared.Studio.ThemeShell.EnhanceStudioHtmlForWebView(htmlRaw, ToolId, html);
            }

            // Progress is reported against a total of 100.
            ctx.ReportProgress(15, 100, en ? "Preparing room and parameter inventory..." : "Mahal ve parametre envanteri hazırlanıyor...");
            var win = EnsureWindow(ctx);

            ctx.ReportProgress(45, 100, en ? "Running Room Sync wall and parameter audit..." : "Room Sync duvar ve parametre denetimi çalıştırılıyor...");
            // The pass receives a cancel callback that reads the launch context and a progress
            // callback that maps the pass's own counts into the 45–85 band.
            var pass = RoomParameterSynchronizerService.RunFullRoomSyncIntelligencePass(
                ctx.Doc, null, null, null, 0.65, false, null, win, ctx.UiDoc, null,
                () => ctx.IsCancelled,
                (cur, tot, msg) => ctx.ReportProgress(45 + (int)(cur * 40.0 / Math.Max(1, tot)), 100, en ? "Auditing rooms & walls..." : "Mahal ve duvarlar denetleniyor..."));
            // Stored so a later BuildCustomDeckHtml call shows the same advisor results without
            // rerunning the pass.
            _lastAdvisorPass = pass;

            ctx.ReportProgress(90, 100, en ? "Preparing Room Parameter Synchronizer UI..." : "Room Parameter Synchronizer arayüzü hazırlanıyor...");
            var rawHtml = pass.TryGetValue("report", out var rv) && rv is IDictionary<string, object> d && d.TryGetValue("html", out var ah) && ah is string reportText ? reportText : string.Empty;

            // The language is passed explicitly, so the deck matches the progress messages even if
            // the UI language changes during the pass.
            var deckHtml = BuildCustomDeckHtmlFromState(BuildStateFromWindow(win, pass, lang));
            return Veltavex.Shared.Studio.ThemeShell.EnhanceStudioHtmlForWebView(rawHtml, ToolId, deckHtml);
        }

        /// <summary>
        /// Copies the hidden ui_* fields into _uiState. Each key is updated only when present and
        /// non-null. The search text keeps its spaces; the tab, page and scroll values are trimmed.
        /// </summary>
        private void CaptureUiStateFromPayload(IDictionary<string, object> payload)
        {
            object val;
            if (payload.TryGetValue("ui_active_tab", out val) && val != null)
                _uiState["active_tab"] = TurkishText.ToUnicode(val).Trim();
            if (payload.TryGetValue("ui_search", out val) && val != null)
                _uiState["search"] = TurkishText.ToUnicode(val);
            if (payload.TryGetValue("ui_page", out val) && val != null)
                _uiState["page"] = TurkishText.ToUnicode(val).Trim();
            if (payload.TryGetValue("ui_scroll_y", out val) && val != null)
                _uiState["scroll_y"] = TurkishText.ToUnicode(val).Trim();

            object rawState;
            // A posted ui_state dictionary is merged last, so its entries overwrite same-named
            // keys set just above, for example active_tab.
            if (payload.TryGetValue("ui_state", out rawState) && rawState is IDictionary<string, object> stateDict)
            {
                foreach (var kvp in stateDict)
                    _uiState[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Applies a posted payload to the window before any action runs. The order matters: UI
        /// state, flags and filters first, then source rooms, whose change refreshes
        /// AvailableParameters, then parameter selection resolved against that refreshed list, then
        /// checked target ids. Absent keys leave the matching view-model values unchanged, except
        /// the confirmation flag and the target ids, which are reset on every call.
        /// </summary>
        private void SyncPayloadToWindow(RoomParameterSynchronizerWindow win, IDictionary<string, object> payload)
        {
            CaptureUiStateFromPayload(payload);
            var vm = win.ViewModel;
            // Marks the window as driven from the studio on every call.
            win.FromWebViewStudio = true;
            object confirmAllVal;
            // Approval to update all matched rooms counts only when confirm_all_targets is posted
            // with a true value on this request; an absent key resets it to false.
            win.ConfirmAllTargetsFromStudio = payload.TryGetValue("confirm_all_targets", out confirmAllVal) && PayloadBool(confirmAllVal);

            // Each filter flag changes only when its key is present; an absent key keeps the
            // previous setting.
            if (payload.ContainsKey("use_level_filter")) vm.UseLevelFilter = PayloadBool(payload["use_level_filter"]);
            if (payload.ContainsKey("use_type_filter")) vm.UseTypeFilter = PayloadBool(payload["use_type_filter"]);
            if (payload.ContainsKey("use_context_filter")) vm.UseContextFilter = PayloadBool(payload["use_context_filter"]);
            if (payload.ContainsKey("use_area_filter")) vm.UseAreaFilter = PayloadBool(payload["use_area_filter"]);
            if (payload.ContainsKey("use_name_pattern")) vm.UseNamePattern = PayloadBool(payload["use_name_pattern"]);

            object sLevel;
            // Dropdown and text values are converted to text and trimmed before they reach the
            // view model.
            if (payload.TryGetValue("selected_level", out sLevel) && sLevel != null)
                vm.SelectedLevel = TurkishText.ToUnicode(sLevel).Trim();

            object sRoomType;
            if (payload.TryGetValue("selected_room_type", out sRoomType) && sRoomType != null)
                vm.SelectedRoomType = TurkishText.ToUnicode(sRoomType).Trim();

            object ar;
            if (payload.TryGetValue("area_tolerance", out ar) && ar != null)
                vm.AreaTolerance = TurkishText.ToUnicode(ar).Trim();

            object sim;
            // Accepts a decimal comma as well as a dot and parses with the invariant culture; text
            // that does not parse leaves the previous threshold in place.
            if (payload.TryGetValue("similarity_threshold", out sim) && sim != null &&
                double.TryParse(TurkishText.ToUnicode(sim).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var simVal))
            {
                // Values above 1 are percentages: "70" becomes 0.7. Values up to 1 are kept as
                // fractions, so "0,7" also becomes 0.7, and exactly "1" means 1.0, not one
                // percent.
                vm.SimilarityThreshold = simVal > 1 ? simVal / 100.0 : simVal;
            }

            object pat;
            if (payload.TryGetValue("name_pattern", out pat) && pat != null)
                vm.NamePattern = TurkishText.ToUnicode(pat).Trim();

            // Refresh SourceRooms (and thus AvailableParameters) only when the source selection actually changed.
            var newSourceIds = ExtractStringList(payload, "source_room_ids");
            // A present key, even with an empty list, replaces the source set; an empty list
            // clears all sources. Rooms match on either id form, and the new list keeps vm.Rooms
            // order.
            if (payload.ContainsKey("source_room_ids"))
            {
                var srcIdSet = new HashSet<string>(newSourceIds, StringComparer.Ordinal);
                var newSourceRooms = vm.Rooms.Where(r => srcIdSet.Contains(r.Room?.Id != null ? Ids.Text(r.Room.Id) : r.UniqueId) || srcIdSet.Contains(r.UniqueId)).ToList();
                // Sources are swapped, and AvailableParameters rebuilt, only when the resulting
                // sequence differs from the current one, so a repeated post with the same sources
                // leaves the parameter list untouched.
                if (!newSourceRooms.SequenceEqual(vm.SourceRooms))
                {
                    vm.SourceRooms.Clear();
                    foreach (var r in newSourceRooms) vm.SourceRooms.Add(r);
                    vm.RefreshAvailableParameters();
                }
            }

            // The first present key among the three accepted names is used; without any of them,
            // the parameter selection is left as it is.
            string syncParamKey = new[] { "sync_params", "sync_room_param", "room_source_param" }.FirstOrDefault(payload.ContainsKey);
            if (syncParamKey != null)
            {
                var availableChoices = vm.AvailableParameters.ToList();
                object rawVal = payload[syncParamKey];
                string singleText = rawVal as string;
                // A single string is split on the unit separator when it contains one. Otherwise,
                // if the whole string equals a known token or a folded parameter name, it is kept
                // whole, so a lone ParameterToken, whose JSON text contains a comma, is not split.
                // Only after that is the string split on commas.
                var raw = singleText != null
                    ? (singleText.IndexOf('\u001F') >= 0 ? singleText.Split('\u001F').ToList() : availableChoices.Any(p => ParameterToken(p) == singleText || TurkishText.TrFold(p.Name) == TurkishText.TrFold(singleText)) ? new List<string> { singleText } : singleText.Split(',').ToList())
                    : ExtractStringList(payload, syncParamKey);
                var resolved = new List<Veltavex.Shared.Revit.ParameterChoice>();
                // Blank tokens and the "__NONE__" sentinel are skipped, so a posted sentinel alone
                // yields an empty selection.
                foreach (var token in raw.Where(t => !string.IsNullOrWhiteSpace(t) && t != "__NONE__"))
                {
                    // Case-sensitive per-parameter identity from JS (two parameters whose names differ only by
                    // letter case must NOT collapse to whichever one a case-insensitive key hashes to last).
                    var exact = availableChoices.Where(p => ParameterToken(p) == token.Trim()).ToList();
                    // An exact token match is tried first; only without one does a Turkish-folded
                    // name comparison run. Anything other than exactly one match throws, and
                    // because ExecuteStudioAction catches only OperationCanceledException, the
                    // error propagates out of the action.
                    var matches = exact.Count > 0 ? exact : availableChoices.Where(p => TurkishText.TrFold(p.Name) == TurkishText.TrFold(token.Trim())).ToList();
                    if (matches.Count != 1) throw new InvalidOperationException("Parametre kimliği bulunamadı veya adı birden çok tanıma ait: " + token);
                    // Repeated tokens for the same parameter are added once, keeping first-seen
                    // order.
                    if (!resolved.Contains(matches[0])) resolved.Add(matches[0]);
                }
                // Selected parameters are compared by key sequence, and the collection is
                // rewritten only when it differs.
                if (!vm.SelectedParameters.Select(p => p.Key).SequenceEqual(resolved.Select(p => p.Key)))
                {
                    vm.SelectedParameters.Clear();
                    foreach (var p in resolved) vm.SelectedParameters.Add(p);
                }
                // The window's own parameter control is resynced whenever a parameter key was
                // posted, even if nothing changed.
                win.SyncParameterSelectionControl();
            }

            // When none of the target keys is posted, "checked_ids" is used anyway, which yields
            // an empty list and so clears any earlier target selection.
            string selKey = new[] { "target_room_ids", "selected_row_ids", "checked_ids" }.FirstOrDefault(payload.ContainsKey) ?? "checked_ids";
            var checkedIds = ExtractStringList(payload, selKey);
            // The run, Dry-Run and section-box actions read this list to limit their work to the
            // ticked rows.
            win.WebViewSelectedTargetIds = checkedIds;

            // The window's target list box is cleared and refilled to mirror the ticked ids; only
            // targets with an element Id can be matched here.
            if (win.TargetRoomsListBox != null)
            {
                win.TargetRoomsListBox.SelectedItems.Clear();
                if (checkedIds.Count > 0)
                {
                    var reqSet = new HashSet<string>(checkedIds, StringComparer.Ordinal);
                    foreach (var r in vm.TargetRooms)
                    {
                        if (r.Room?.Id != null && reqSet.Contains(Ids.Text(r.Room.Id)))
                            win.TargetRoomsListBox.SelectedItems.Add(r);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the room's stored value for the parameter as trimmed text; a missing, null or
        /// blank value yields the "(empty)" or "(boş)" marker.
        /// </summary>
        private static string FormatParameterPreviewValue(RoomSyncData room, Veltavex.Shared.Revit.ParameterChoice choice, bool en = false)
        {
            object raw;
            if (room.ParametersMap.TryGetValue(choice.Key, out raw) && raw != null)
            {
                var text = TurkishText.ToUnicode(raw).Trim();
                if (text.Length > 0) return text;
                return en ? "(empty)" : "(boş)";
            }
            return en ? "(empty)" : "(boş)";
        }

        /// <summary>
        /// Summarises up to three selected parameters as "Name: source -&gt; target current value",
        /// joined with " | ". With five parameters, three entries are written followed by "+2
        /// param.". It returns an empty string when there is no reviewed source or nothing is
        /// selected.
        /// </summary>
        private static string BuildDiffSummary(RoomSyncData target, RoomSyncData source, IList<Veltavex.Shared.Revit.ParameterChoice> selectedParams, bool en = false)
        {
            if (source == null || selectedParams.Count == 0) return string.Empty;
            var parts = new List<string>();
            var maxShow = Math.Min(3, selectedParams.Count);
            for (int i = 0; i < maxShow; i++)
            {
                var choice = selectedParams[i];
                var srcVal = FormatParameterPreviewValue(source, choice, en);
                var tgtVal = FormatParameterPreviewValue(target, choice, en);
                parts.Add($"{choice.Name}: {srcVal} -> {tgtVal}");
            }
            if (selectedParams.Count > 3) parts.Add($"+{selectedParams.Count - 3} param.");
            return string.Join(" | ", parts);
        }

        private static List<Dictionary<string, object>> BuildTargetRowPayloads(RoomParameterSynchronizerWindow win, bool en = false)
        {
            var vm = win.ViewModel;
            var rows = new List<Dictionary<string, object>>();
            var selChoices = vm.SelectedParameters.ToList();

            foreach (var r in vm.TargetRooms)
            {
                var rid = r.Room?.Id != null ? Ids.Text(r.Room.Id) : string.Empty;
                // Finish values are looked up per row using ordinal keys.
                var finishVals = new Dictionary<string, string>(StringComparer.Ordinal);

                // For each finish parameter name, the room's cached values are searched by choice
                // name, ignoring case. When that gives nothing, the value is read from the room
                // element with "-" as default, and a still-empty result is stored as "-".
                foreach (var k in RoomParameterSynchronizerRules.FinishParameterKeys)
                {
                    var val = string.Empty;
                    foreach (var kvp in r.ParametersMap)
                    {
                        Veltavex.Shared.Revit.ParameterChoice choice;
                        if (r.ParameterChoices.TryGetValue(kvp.Key, out choice) && string.Equals(choice.Name, k, StringComparison.OrdinalIgnoreCase))
                        {
                            val = TurkishText.ToUnicode(kvp.Value ?? string.Empty);
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(val) && r.Room != null)
                    {
                        val = Veltavex.Shared.Revit.Parameters.GetParamString(r.Room, k, "-");
                    }
                    finishVals[k] = string.IsNullOrEmpty(val) ? "-" : val;
                }

                // The diff compares against the source the reviewer matched to this target, not
                // against every selected source.
                var diffCompareSource = vm.GetReviewedSourceRoom(r);

                // Each row dictionary is the JSON shape that BuildTargetRowsScript and the
                // printable report read. The four finish lookups assume FinishParameterKeys
                // contains exactly these names, otherwise the indexer throws. Confidence is the
                // score as a whole percentage: 0.874 gives "87%". A target without an element Id
                // gets an empty id.
                rows.Add(new Dictionary<string, object>(StringComparer.Ordinal) {
                    ["id"] = rid,
                    ["target"] = r.RoomNumber + " — " + r.RoomName,
                    ["source"] = string.IsNullOrEmpty(r.ReviewedSourceLabel) ? "-" : r.ReviewedSourceLabel,
                    ["confidence"] = (r.SimilarityScore * 100.0).ToString("F0") + "%",
                    ["floor"] = finishVals["Floor Finish"],
                    ["wall"] = finishVals["Wall Finish"],
                    ["base"] = finishVals["Base Finish"],
                    ["ceiling"] = finishVals["Ceiling Finish"],
                    ["diff"] = BuildDiffSummary(r, diffCompareSource, selChoices, en)
                });
            }

            return rows;
        }

        /// <summary>
        /// Builds the refresh script returned after a successful action, in three parts run in
        /// order. The first part replaces parameter choices and source options and updates the tied
        /// badge, the KPIs, the dry-run box and, when present, the advisor box. The second fills
        /// the target rows and reselects sources. The third switches tab, reapplies filter and
        /// paging at page 1, and resyncs the command bar.
        /// </summary>
        private string BuildTargetRowsJs(RoomParameterSynchronizerWindow win, string subAction, bool confirmAll, IDictionary<string, object> advisorPass = null, string lang = "tr", string switchToTab = null)
        {
            var en = IsEn(lang);
            var vm = win.ViewModel;
            // A null status message falls back to a generic "completed" text.
            var stMsg = vm.StatusMessage ?? (en ? "Room parameter synchronization completed." : "Oda parametre senkronizasyonu tamamlandı.");

            var jsRows = BuildTargetRowPayloads(win, en);

            // Source ids use the same element-id-or-UniqueId rule as the option values, so the row
            // script can mark them as selected.
            var srcSelIds = vm.SourceRooms.Select(s => s.Room?.Id != null ? Ids.Text(s.Room.Id) : s.UniqueId).ToList();

            // The parameter list is rebuilt with the sentinel first and the current selection
            // pre-ticked, compared by parameter key.
            var paramChoices = "<input type='checkbox' data-prm-multi='sync_params' value='__NONE__' checked hidden/>" + (vm.AvailableParameters.Count > 0
                ? string.Join(string.Empty, vm.AvailableParameters.Select(p => "<label class='prm-pill' style='font-size:11px;'><input type='checkbox' data-prm-multi='sync_params' value='" + EscAttr(ParameterToken(p)) + "'" + (vm.SelectedParameters.Any(ch => ch.Key.Equals(p.Key)) ? " checked='checked'" : string.Empty) + "/> " + EscHtml(p.Label) + "</label>"))
                : "<span>" + EscHtml(en ? "Select source rooms and review matches first; only common writable model parameters are listed." : "Önce kaynak oda seçip eşleşmeleri inceleyin; yalnızca modeldeki ortak yazılabilir parametreler listelenir.") + "</span>");
            // Source options are rebuilt without any selected attribute; the row script that
            // follows selects them from srcSelIds, so it must run after this replacement.
            var sourceOptions = string.Join(string.Empty, vm.Rooms.Select(r => "<option value='" + EscAttr(r.Room?.Id != null ? Ids.Text(r.Room.Id) : r.UniqueId) + "'>" + EscHtml(r.RoomNumber + " — " + r.RoomName + " (" + r.LevelName + ")") + "</option>"));
            var tiedBadgeText = vm.LastTiedTargetCount > 0 ? (en ? $"Ambiguous (tied score) skipped targets: {vm.LastTiedTargetCount}" : $"Belirsiz (eşit puanlı) atlanan hedef: {vm.LastTiedTargetCount}") : (en ? "No tied ambiguous targets" : "Eşit puanlı belirsiz hedef yok");

            var sb = new StringBuilder();
            sb.Append("(function(){");
            // Every value embedded in the script is JSON-encoded, so markup and quotes arrive as
            // valid JavaScript string literals.
            sb.Append("var p=document.getElementById('prmRsParameterChoices');if(p)p.innerHTML=").Append(Json.Dumps(paramChoices)).Append(';');
            sb.Append("var s=document.getElementById('prmRsSourceRoomsSelect');if(s)s.innerHTML=").Append(Json.Dumps(sourceOptions)).Append(';');
            sb.Append("var tbBadge=document.getElementById('prmRsTiedBadge');if(tbBadge)tbBadge.textContent=").Append(Json.Dumps(tiedBadgeText)).Append(';');
            sb.Append("var kr=document.getElementById('prmRsKpiRooms');if(kr)kr.textContent=").Append(Json.Dumps(vm.Rooms.Count.ToString(CultureInfo.InvariantCulture))).Append(';');
            sb.Append("var ks=document.getElementById('prmRsKpiSources');if(ks)ks.textContent=").Append(Json.Dumps(vm.SourceRooms.Count.ToString(CultureInfo.InvariantCulture))).Append(';');
            sb.Append("var kp=document.getElementById('prmRsKpiParams');if(kp)kp.textContent=").Append(Json.Dumps(vm.SelectedParameters.Count.ToString(CultureInfo.InvariantCulture))).Append(';');
            // The dry-run box is always rewritten, so a cleared _lastDryRun returns it to the idle
            // hint.
            sb.Append("var dr=document.getElementById('prmRsDryRunBox');if(dr)dr.innerHTML=").Append(Json.Dumps(BuildDryRunBannerHtml(_lastDryRun, lang))).Append(';');
            // The advisor box and audit KPI are replaced only when this action produced a new
            // pass; otherwise the page keeps its current advisor content.
            if (advisorPass != null)
            {
                sb.Append("var adv=document.getElementById('prmRsAdvisorBox');if(adv)adv.innerHTML=").Append(Json.Dumps(BuildAdvisorSummaryHtml(advisorPass, lang))).Append(';');
                sb.Append("var ka=document.getElementById('prmRsKpiAudit');if(ka)ka.textContent=").Append(Json.Dumps(CountAdvisorIssues(advisorPass).ToString(CultureInfo.InvariantCulture))).Append(';');
            }
            sb.Append("})();");

            var sb2 = new StringBuilder();
            sb2.Append("(function(){");
            if (!string.IsNullOrEmpty(switchToTab))
            {
                sb2.Append("if(window.__prmRsSwitchTab)window.__prmRsSwitchTab(").Append(Json.Dumps(switchToTab)).Append(");");
            }
            // Filtering is reapplied at page 1 so freshly inserted rows respect the current search
            // text.
            sb2.Append("if(window.__prmRsApplyFilterAndPage)window.__prmRsApplyFilterAndPage(1);");
            sb2.Append("if(window.__prmRsSyncCmdBar)window.__prmRsSyncCmdBar();");
            sb2.Append("})();");

            return sb.ToString() + BuildTargetRowsScript(jsRows, srcSelIds, subAction, stMsg) + sb2.ToString();
        }

        /// <summary>
        /// Builds the target-table population script from JSON-serializable inputs only, so it can be
        /// produced without a live Revit/WebView2 window.
        /// </summary>
        public static string BuildTargetRowsScript(List<Dictionary<string, object>> jsRows, List<string> srcSelIds, string subAction, string stMsg)
        {
            var sb = new StringBuilder();
            sb.Append("(function(){try{");
            sb.Append($"var rows={Json.Dumps(jsRows)};");
            sb.Append($"var srcIds={Json.Dumps(srcSelIds)};");
            sb.Append("var selEl=document.getElementById('prmRsSourceRoomsSelect');");
            // A source option is selected exactly when its value is in srcIds; all others are
            // deselected.
            sb.Append("if(selEl && srcIds){for(var i=0;i<selEl.options.length;i++){selEl.options[i].selected=(srcIds.indexOf(selEl.options[i].value)>=0);}}");
            // The ticked values are collected before tbody is replaced, because the replacement
            // discards the old checkboxes.
            sb.Append("var tb=document.querySelector('#prmRsTargets tbody');var checked=Array.from(document.querySelectorAll('#prmRsTargets .prm-row-check:checked')).map(function(c){return c.value;});");
            sb.Append("if(tb && rows){");
            sb.Append("var h='';");
            sb.Append("function esc(v){return String(v==null?'':v).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/\"/g,'&quot;').replace(/'/g,'&#39;');}");
            sb.Append("for(var r=0;r<rows.length;r++){var it=rows[r];");
            sb.Append("var sum='Hedef: '+it.target+' | '+it.source+' | Güven: '+it.confidence;");
            sb.Append("var diffHtml=it.diff?(\"<div class='prm-rs-diff'>\"+esc(it.diff)+\"</div>\"):'';");
            // A click on the row selects it as the current row, while the checkbox cell and the
            // Focus link stop propagation so ticking or focusing does not also trigger that row
            // selection.
            sb.Append("h+=\"<tr class='exec-row' style='cursor:pointer;' onclick='selectExecRow(this)' data-id='\"+esc(it.id)+\"' data-summary='\"+esc(sum)+\"'>\"");
            sb.Append("+\"<td style='width:32px;text-align:center;' onclick='event.stopPropagation();'><input type='checkbox' class='prm-row-check' data-prm-multi='target_room_ids' value='\"+esc(it.id)+\"'\"+(checked.indexOf(String(it.id))>=0?\" checked\":\"\")+\" onchange='updateStudioCheckedCount()'/></td>\"");
            sb.Append("+\"<td><code>\"+esc(it.id)+\"</code></td>\"");
            sb.Append("+\"<td>\"+esc(it.target)+\"</td>\"");
            sb.Append("+\"<td>\"+esc(it.source)+diffHtml+\"</td>\"");
            sb.Append("+\"<td><code>\"+esc(it.confidence)+\"</code></td>\"");
            sb.Append("+\"<td>\"+esc(it.floor)+\"</td>\"");
            sb.Append("+\"<td>\"+esc(it.wall)+\"</td>\"");
            sb.Append("+\"<td>\"+esc(it.base)+\"</td>\"");
            sb.Append("+\"<td>\"+esc(it.ceiling)+\"</td>\"");
            sb.Append("+\"<td><a class='act-btn' href='revit://veltavex?cmd=focus&ids=\"+esc(encodeURIComponent(it.id))+\"' onclick='event.stopPropagation();'>Odakla</a></td></tr>\";");
            sb.Append("}");
            // With no rows, the previously built markup is discarded and replaced by the single
            // message row.
            sb.Append("if(!rows.length){h=\"<tr><td colspan='10'>Eşleşen hedef oda bulunamadı. Kaynak oda ve benzerlik kriterlerini kontrol edin.</td></tr>\";}");
            sb.Append("tb.innerHTML=h;");
            // Recounts ticks after the rebuild; the wrapped function also resyncs the command bar.
            sb.Append("if(window.updateStudioCheckedCount)window.updateStudioCheckedCount();");
            sb.Append("}");
            sb.Append($"if(window.onRevitActionCompleted)window.onRevitActionCompleted({Json.Dumps("Room Sync (" + subAction + "): " + stMsg)});");
            sb.Append("}catch(e){console.error(e);}})();");
            return sb.ToString();
        }

        /// <summary>
        /// Frames the given rooms: it unions the bounding boxes of the valid rooms, pads the
        /// result, chooses or creates a 3D view, applies the section box in a checked transaction,
        /// then activates the view and selects and shows the rooms. It returns the number of valid
        /// rooms, including any that had no bounding box, and 0 when none are valid or none have a
        /// box.
        /// </summary>
        private static int FrameRoomsInSectionBox(Document doc, UIDocument uiDoc, IList<RoomSyncData> targets)
        {
            var elements = new List<Element>();
            foreach (var target in targets)
            {
                if (target.Room != null && target.Room.IsValidObject) elements.Add(target.Room);
            }
            // With no valid rooms, nothing changes in the model and no transaction is opened.
            if (elements.Count == 0) return 0;

            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool found = false;
            foreach (var elem in elements)
            {
                // A null view gives the model bounding box; rooms without one are skipped.
                var bb = elem.get_BoundingBox(null);
                if (bb == null) continue;
                minX = Math.Min(minX, bb.Min.X); minY = Math.Min(minY, bb.Min.Y); minZ = Math.Min(minZ, bb.Min.Z);
                maxX = Math.Max(maxX, bb.Max.X); maxY = Math.Max(maxY, bb.Max.Y); maxZ = Math.Max(maxZ, bb.Max.Z);
                found = true;
            }
            if (!found) return 0;

            // The padding is in Revit internal units (feet): 2 on every horizontal side, 0.5 below
            // and 1.0 above. Rooms spanning x from 0 to 30 give a box from −2 to 32.
            const double pad = 2.0;
            var box = new BoundingBoxXYZ
            {
                Min = new XYZ(minX - pad, minY - pad, minZ - 0.5),
                Max = new XYZ(maxX + pad, maxY + pad, maxZ + 1.0)
            };

            // View choice: the active view if it is a non-template 3D view; otherwise a
            // non-template 3D view named "{3D}", ignoring case; otherwise the first non-template
            // 3D view found. If there is still none, a new isometric view is created inside the
            // transaction below.
            View3D targetView = uiDoc.ActiveView as View3D;
            if (targetView == null || targetView.IsTemplate)
            {
                targetView = null;
                View3D fallback = null;
                using (var collector = new FilteredElementCollector(doc).OfClass(typeof(View3D)))
                {
                    foreach (Element el in collector)
                    {
                        var candidate = el as View3D;
                        if (candidate == null || candidate.IsTemplate) continue;
                        if (string.Equals(candidate.Name, "{3D}", StringComparison.OrdinalIgnoreCase))
                        {
                            targetView = candidate;
                            break;
                        }
                        if (fallback == null) fallback = candidate;
                    }
                    if (targetView == null) targetView = fallback;
                }
            }

            // Creating a 3D view and setting its section box change the model, so they run inside a checked transaction.
            Transactions.ExecuteChecked(doc, "Room Sync — 3D Section Box", delegate
            {
                // A view is created only when no usable 3D view exists, using the first 3D view
                // family type; without such a type no section box is set.
                if (targetView == null)
                {
                    using (var typeCollector = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
                    {
                        var vft = typeCollector.Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                        if (vft != null) targetView = View3D.CreateIsometric(doc, vft.Id);
                    }
                }
                if (targetView != null)
                {
                    targetView.SetSectionBox(box);
                    // Activating the section box is needed for the cropped framing to show.
                    targetView.IsSectionBoxActive = true;
                }
            });

            // The section box change stays committed even if activating the view or selecting the
            // rooms fails; those steps swallow their errors.
            if (targetView != null)
            {
                try { uiDoc.ActiveView = targetView; } catch { }
                try
                {
                    var ids = elements.Select(e => e.Id).ToList();
                    uiDoc.Selection.SetElementIds(ids);
                    uiDoc.ShowElements(ids);
                }
                catch { }
            }
            return elements.Count;
        }

        /// <summary>
        /// Computes a read-only Dry-Run parameter diff for the WebView-confirmed target rooms without writing to the model.
        /// </summary>
        private RoomSyncDryRunSummary ComputeDryRunForWindow(Document doc, RoomParameterSynchronizerWindow win, Func<bool> isCancelled)
        {
            var vm = win.ViewModel;
            var selParams = vm.SelectedParameters.ToList();
            var requestedIds = win.WebViewSelectedTargetIds ?? new List<string>();

            List<RoomSyncData> targets;
            // Ticked ids are matched on element-id text only, so a ticked id that is not among the
            // targets is silently ignored here.
            if (requestedIds.Count > 0)
            {
                var reqSet = new HashSet<string>(requestedIds, StringComparer.Ordinal);
                targets = vm.TargetRooms.Where(r => r.Room?.Id != null && reqSet.Contains(Ids.Text(r.Room.Id))).ToList();
            }
            else
            {
                targets = vm.TargetRooms.ToList();
            }

            var selectionPairs = new List<(Element Source, Element Target)>();
            // Keyed by target UniqueId so each prepared assignment, which reports only UniqueIds,
            // can be labelled with room number and name.
            var rowByTargetUid = new Dictionary<string, (RoomSyncData Target, RoomSyncData Source)>(StringComparer.Ordinal);
            foreach (var r in targets)
            {
                if (isCancelled != null && isCancelled()) throw new OperationCanceledException("Dry-Run cancelled.");
                var reviewedSource = vm.GetReviewedSourceRoom(r);
                // Skipped pairs produce no items, but their target still counts in targets.Count
                // passed to the summary.
                if (reviewedSource?.Room == null || r.Room == null) continue;
                selectionPairs.Add((reviewedSource.Room, r.Room));
                rowByTargetUid[r.Room.UniqueId] = (r, reviewedSource);
            }

            var items = new List<RoomSyncDryRunItem>();
            // Without pairs or without selected parameters there are no items, and the summary is
            // still built from the counts.
            if (selectionPairs.Count > 0 && selParams.Count > 0)
            {
                // The assignments are only prepared, with before and after values and a change
                // flag; nothing is written to the model here.
                var prepared = RoomParameterSynchronizerService.PrepareParameterAssignments(doc, selectionPairs, selParams);
                foreach (var assignment in prepared)
                {
                    if (isCancelled != null && isCancelled()) throw new OperationCanceledException("Dry-Run cancelled.");
                    // Labels fall back to the raw UniqueIds when an assignment's target is not in
                    // the lookup.
                    var targetLabel = assignment.TargetUid;
                    var sourceLabel = assignment.SourceUid;
                    (RoomSyncData Target, RoomSyncData Source) row;
                    if (rowByTargetUid.TryGetValue(assignment.TargetUid, out row))
                    {
                        targetLabel = row.Target.RoomNumber + " — " + row.Target.RoomName;
                        sourceLabel = row.Source.RoomNumber + " — " + row.Source.RoomName;
                    }
                    items.Add(new RoomSyncDryRunItem
                    {
                        TargetRoomId = Ids.Text(assignment.TargetElement.Id),
                        TargetRoomLabel = targetLabel,
                        SourceRoomLabel = sourceLabel,
                        ParameterName = assignment.Choice.Name,
                        CurrentValue = assignment.Before != null ? TurkishText.ToUnicode(assignment.Before).Trim() : string.Empty,
                        ProposedValue = assignment.Value != null ? TurkishText.ToUnicode(assignment.Value).Trim() : string.Empty,
                        WillChange = assignment.Changed,
                        UnsetSource = assignment.Unset
                    });
                }
            }
            // Totals such as planned writes, rooms with changes, unchanged values and unset skips
            // are derived by the rules class from these items.
            return RoomParameterSynchronizerRules.BuildDryRunSummary(targets.Count, selParams.Count, items);
        }

        /// <summary>
        /// Runs one posted action. It validates the document, copies the payload onto the window,
        /// wires progress and cancellation into the view model, and dispatches on the action name.
        /// Success returns ok=true with a refresh script and the status message; a cancellation
        /// returns ok=false with cancelled=true. Other exceptions, such as a missing document, an
        /// unknown action or a failed precondition, propagate to the caller.
        /// </summary>
        public string ExecuteStudioAction(Shared.Tools.ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload)
        {
            var lang = CurrentLang();
            var en = IsEn(lang);
            ctx.ValidateActiveDocument();
            Document doc = ctx.Doc; if (doc == null) throw new InvalidOperationException(en ? "No active Revit document." : "Etkin Revit belgesi bulunamadı.");
            UIDocument uiDoc = ctx.UiDoc; if (uiDoc == null) throw new InvalidOperationException(en ? "No active Revit UI document." : "Etkin Revit arayüz belgesi bulunamadı.");

            // The payload is applied before the switch, so every action sees the latest filters,
            // sources, parameters and ticked rows.
            var win = EnsureWindow(ctx);
            SyncPayloadToWindow(win, payload);
            var vm = win.ViewModel;
            // Looks for the open studio window driven by this handler so its cancel flag can be
            // read; it is null when no such window is open.
            var studio = System.Windows.Application.Current?.Windows.OfType<StudioWebViewWindow>().FirstOrDefault(window => window.Handler == this);
            vm.StudioProgress = (current, total) => ctx.ReportProgress(current, Math.Max(1, total), en ? "Synchronizing room parameters" : "Oda parametreleri aktarılıyor");
            // Invoking an empty action at Background priority lets the dispatcher handle queued
            // higher-priority work, such as a cancel click, before the flags are read.
            Func<bool> checkCancel = () => {
                System.Windows.Application.Current?.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
                return ctx.IsCancelled || (studio?.IsOperationCancelled ?? false);
            };
            // The view model calls this during long operations; cancellation comes from either the
            // launch context or the studio window.
            vm.StudioCancelled = checkCancel;
            IDictionary<string, object> advisorPass = null;
            string switchToTab = null;

            try
            {
                switch (subAction)
                {
                    case "set_source_from_selection":
                        {
                            // Revit selection ids are compared as text against placed rooms;
                            // selected elements that are not known rooms are ignored.
                            var picked = new HashSet<string>(uiDoc.Selection.GetElementIds().Select(Ids.Text), StringComparer.Ordinal);
                            var candidates = vm.Rooms.Where(r => r.Room?.Id != null && picked.Contains(Ids.Text(r.Room.Id))).ToList();
                            // Throws before changing anything when the selection holds no known
                            // room, so the existing sources remain.
                            if (candidates.Count == 0) throw new InvalidOperationException(en ? "No valid placed room found in Revit selection. Select source room(s) first." : "Revit'te seçili geçerli bir mahal bulunamadı. Önce kaynak odayı seçin.");
                            vm.SourceRooms.Clear();
                            foreach (var r in candidates) vm.SourceRooms.Add(r);
                            vm.RefreshAvailableParameters();
                            win.SyncParameterSelectionControl();
                            // Matching runs at once on the new sources, which replaces the target
                            // list.
                            vm.FindSimilarRooms();
                            win.RefreshCounts();
                            // A Dry-Run for the previous sources no longer applies, so it is
                            // cleared.
                            _lastDryRun = null;
                            switchToTab = "targets";
                            break;
                        }
                    case "add_targets_from_selection":
                        {
                            // Adding targets needs at least one source, because matches are
                            // reviewed against the sources.
                            if (vm.SourceRooms.Count == 0) throw new InvalidOperationException(en ? "Select at least one source room before adding targets from Revit selection." : "Revit seçimini hedef olarak eklemeden önce en az bir kaynak oda seçin.");
                            var picked = new HashSet<string>(uiDoc.Selection.GetElementIds().Select(Ids.Text), StringComparer.Ordinal);
                            int added = 0;
                            foreach (var r in vm.Rooms)
                            {
                                // A selected room is added only if it is neither a source nor
                                // already a target, so repeating the action adds nothing twice.
                                if (r.Room?.Id != null && picked.Contains(Ids.Text(r.Room.Id)) && !vm.SourceRooms.Contains(r) && !vm.TargetRooms.Contains(r))
                                {
                                    vm.TargetRooms.Add(r);
                                    added++;
                                }
                            }
                            // Fails only when nothing was added and the target list is still
                            // empty; picking only existing targets is accepted.
                            if (added == 0 && vm.TargetRooms.Count == 0) throw new InvalidOperationException(en ? "No valid target rooms found in Revit selection (excluding source rooms)." : "Revit'te seçili geçerli bir hedef mahal bulunamadı (kaynak odalar hariç).");
                            vm.ReviewMatches();
                            win.RefreshCounts();
                            _lastDryRun = null;
                            switchToTab = "targets";
                            break;
                        }
                    case "refresh_data":
                        ctx.ReportProgress(25, 100, en ? "Refreshing rooms and parameters..." : "Mahaller ve parametreler yenileniyor...");
                        // The window handler reloads rooms and parameters; the Dry-Run is cleared
                        // and the advisor pass rerun on the fresh data.
                        win.refresh_data(null, null);
                        _lastDryRun = null;
                        ctx.ReportProgress(60, 100, en ? "Updating Room Sync audit..." : "Room Sync denetimi güncelleniyor...");
                        advisorPass = RoomParameterSynchronizerService.RunFullRoomSyncIntelligencePass(doc, null, null, null, 0.65, false, null, win, uiDoc, null, checkCancel, null);
                        _lastAdvisorPass = advisorPass;
                        break;
                    case "run_advisor_audit":
                    case "refresh_advisor":
                        ctx.ReportProgress(35, 100, en ? "Running Room Sync wall & parameter consistency audit..." : "Room Sync duvar ve parametre tutarlılık denetimi çalıştırılıyor...");
                        advisorPass = RoomParameterSynchronizerService.RunFullRoomSyncIntelligencePass(doc, null, null, null, 0.65, false, null, win, uiDoc, null, checkCancel, null);
                        _lastAdvisorPass = advisorPass;
                        {
                            object issueCountObj;
                            // The issue count is read from the top level, then overridden by the
                            // report's own value when the report has one.
                            var wallIssues = advisorPass.TryGetValue("wall_audit_issue_count", out issueCountObj) && issueCountObj != null
                                ? Convert.ToInt32(issueCountObj, CultureInfo.InvariantCulture)
                                : 0;
                            object report;
                            if (advisorPass.TryGetValue("report", out report) && report is IDictionary<string, object> d) {
                                object wStr;
                                if (d.TryGetValue("wall_audit_issue_count", out wStr) && wStr != null) wallIssues = Convert.ToInt32(wStr, CultureInfo.InvariantCulture);
                            }
                            vm.StatusMessage = en
                                ? $"Room Sync Advisor & wall fire/acoustic audit finished ({wallIssues} wall-opening finding(s))."
                                : $"Room Sync Advisor & duvar yangın/akustik denetimi tamamlandı ({wallIssues} duvar-açıklık bulgusu).";
                        }
                        switchToTab = "advisor";
                        break;
                    case "find_similar":
                    case "review_matches":
                    case "preview":
                        if (vm.SourceRooms.Count == 0) throw new InvalidOperationException(en ? "Select source rooms before reviewing matches." : "Eşleşmeleri incelemeden önce kaynak odaları seçin.");
                        // Rerunning the match replaces the target list, so any earlier Dry-Run is
                        // cleared.
                        vm.FindSimilarRooms();
                        win.RefreshCounts();
                        _lastDryRun = null;
                        switchToTab = "targets";
                        break;
                    case "dry_run":
                    case "dryrun":
                        if (vm.SourceRooms.Count == 0) throw new InvalidOperationException(en ? "Select source rooms before running Dry-Run." : "Dry-Run için önce kaynak odaları seçin.");
                        if (vm.SelectedParameters.Count == 0) throw new InvalidOperationException(en ? "Select at least one parameter to preview in Dry-Run." : "Dry-Run için en az bir parametre seçin.");
                        // When no targets have been reviewed yet, matching runs automatically once
                        // before the Dry-Run.
                        if (vm.TargetRooms.Count == 0) { vm.FindSimilarRooms(); win.RefreshCounts(); }
                        if (vm.TargetRooms.Count == 0) throw new InvalidOperationException(en ? "No matched target rooms found for Dry-Run." : "Dry-Run için eşleşen hedef oda bulunamadı.");
                        ctx.ReportProgress(50, 100, en ? "Computing Dry-Run parameter diff (read-only)..." : "Dry-Run parametre farkı hesaplanıyor (salt okunur)...");
                        // The read-only diff is stored so later renders and the printable report
                        // show the same numbers.
                        _lastDryRun = ComputeDryRunForWindow(doc, win, checkCancel);
                        vm.StatusMessage = en
                            ? $"Dry-Run ready: {_lastDryRun.PlannedParameterWrites} write(s) across {_lastDryRun.RoomsWithChanges}/{_lastDryRun.TargetRoomCount} room(s) ({_lastDryRun.UnchangedValues} unchanged, {_lastDryRun.UnsetSourceSkips} unset skipped)."
                            : $"Dry-Run hazır: {_lastDryRun.RoomsWithChanges}/{_lastDryRun.TargetRoomCount} odada {_lastDryRun.PlannedParameterWrites} yazım planlandı ({_lastDryRun.UnchangedValues} aynı, {_lastDryRun.UnsetSourceSkips} boş kaynak atlandı).";
                        switchToTab = "targets";
                        break;
                    case "select_targets":
                        // Delegates to the window's own handler, with null sender and arguments.
                        win.select_targets_in_model_click(null, null);
                        break;
                    case "open_view":
                        {
                            var opened = RoomParameterSynchronizerService.Open3DView(uiDoc, doc);
                            // Open3DView returns a success flag and the opened view's name.
                            if (!opened.Item1) throw new InvalidOperationException(en ? "No non-template 3D view available in this model." : "Modelde açılabilir şablonsuz bir 3D görünüm bulunamadı.");
                            vm.StatusMessage = en ? ("Opened 3D view: " + opened.Item2) : ("3D görünüm açıldı: " + opened.Item2);
                            break;
                        }
                    case "sectionbox":
                        {
                            // Framing order: ticked rows first, otherwise all matched targets,
                            // otherwise the sources.
                            var focusTargets = new List<RoomSyncData>();
                            var requestedIds = win.WebViewSelectedTargetIds ?? new List<string>();
                            if (requestedIds.Count > 0)
                            {
                                var reqSet = new HashSet<string>(requestedIds, StringComparer.Ordinal);
                                focusTargets = vm.TargetRooms.Where(r => r.Room?.Id != null && reqSet.Contains(Ids.Text(r.Room.Id))).ToList();
                            }
                            else if (vm.TargetRooms.Count > 0)
                            {
                                focusTargets = vm.TargetRooms.ToList();
                            }
                            else if (vm.SourceRooms.Count > 0)
                            {
                                focusTargets = vm.SourceRooms.ToList();
                            }

                            if (focusTargets.Count == 0) throw new InvalidOperationException(en ? "Select source or reviewed target rooms before framing 3D Section Box." : "3D Section Box için önce kaynak veya incelenmiş hedef oda seçin.");
                            // The status reports the number of valid rooms framed.
                            var count = FrameRoomsInSectionBox(doc, uiDoc, focusTargets);
                            vm.StatusMessage = en
                                ? $"Framed {count} room(s) in 3D Section Box."
                                : $"{count} oda 3D Section Box ile kadrajlandı.";
                            break;
                        }
                    case "export_csv":
                        ctx.ReportProgress(45, 100, en ? "Exporting room match report to CSV..." : "Oda eşleşme raporu CSV olarak dışa aktarılıyor...");
                        // Exports reuse the window's click handlers, which pick their own file and
                        // build their own output.
                        win.export_csv_click(null, null);
                        break;
                    case "export_xlsx":
                        ctx.ReportProgress(45, 100, en ? "Exporting room match report to Excel..." : "Oda eşleşme raporu Excel olarak dışa aktarılıyor...");
                        win.export_xlsx_click(null, null);
                        break;
                    case "open_html_report":
                        ctx.ReportProgress(45, 100, en ? "Generating Room Sync HTML report..." : "Room Sync HTML raporu oluşturuluyor...");
                        win.open_html_report_click(null, null);
                        break;
                    case "export_html_report":
                        {
                            ctx.ReportProgress(40, 100, en ? "Building print-ready HTML report..." : "Yazdırılabilir HTML rapor oluşturuluyor...");
                            // An empty or whitespace path means the save dialog was cancelled,
                            // which is reported as a status and not as an error.
                            var path = ReportExport.PickExportFile("html", "RoomParameterSync_PrintableReport.html", en ? "Save Printable Room Sync HTML Report" : "Yazdırılabilir Oda Senkronizasyon HTML Raporu Kaydet", "HTML Files (*.html)|*.html", "room_sync");
                            if (string.IsNullOrWhiteSpace(path))
                            {
                                vm.StatusMessage = en ? "HTML report export cancelled." : "HTML rapor dışa aktarımı iptal edildi.";
                            }
                            else
                            {
                                // The printable report combines the current target rows with the
                                // stored Dry-Run and advisor pass, titled with the document name.
                                var html = RoomParameterSynchronizerReportHtml.BuildPrintableHtmlReport(BuildTargetRowPayloads(win, en), _lastDryRun, _lastAdvisorPass, lang, doc.Title);
                                // Written as UTF-8 with a byte-order mark.
                                File.WriteAllText(path, html, new UTF8Encoding(true));
                                vm.StatusMessage = en
                                    ? "Printable HTML report saved: " + Path.GetFileName(path)
                                    : "Yazdırılabilir HTML rapor kaydedildi: " + Path.GetFileName(path);
                            }
                            break;
                        }
                    case "run":
                        // Each guard throws before any write, so the model is untouched when
                        // sources, parameters or reviewed targets are missing.
                        if (vm.SourceRooms.Count == 0) throw new InvalidOperationException(en ? "Mutation rejected: No source rooms selected." : "Mutasyon reddedildi: Hiçbir kaynak oda seçilmedi.");
                        if (vm.SelectedParameters.Count == 0) throw new InvalidOperationException(en ? "No parameters selected to synchronize. Model unchanged." : "Senkronize edilecek parametre seçilmedi. Model değiştirilmedi.");
                        if (vm.TargetRooms.Count == 0) throw new InvalidOperationException(en ? "Review matches first. Model unchanged." : "Önce eşleşmeleri inceleyin. Model değiştirilmedi.");
                        var reviewed = win.WebViewSelectedTargetIds ?? new List<string>();
                        var reviewedSet = new HashSet<string>(vm.TargetRooms.Where(r => r.Room?.Id != null).Select(r => Ids.Text(r.Room.Id)), StringComparer.Ordinal);
                        // Every ticked id must belong to the reviewed targets; an empty ticked
                        // list passes this check, and what the window writes then is decided by
                        // synchronize_parameters.
                        if (reviewed.Any(id => !reviewedSet.Contains(id))) throw new InvalidOperationException(en ? "A selected target room is not in the reviewed matches. Model unchanged." : "Seçili hedeflerden biri incelenmiş eşleşmelerde bulunamadı. Model değiştirilmedi.");

                        ctx.ReportProgress(15, 100, en ? "Transferring parameters to selected target rooms..." : "Seçili hedef mahallere parametreler aktarılıyor...");
                        // The actual write happens in the window's handler, which reports through
                        // StatusMessage and the cancel and success flags checked next.
                        win.synchronize_parameters(null, null);

                        // Early returns skip the refresh script, and on failure _lastDryRun is
                        // left as it was.
                        if (vm.LastOperationCancelled)
                            return Json.Serialize(new Dictionary<string, object>{ {"ok", false}, {"cancelled", true}, {"message", vm.StatusMessage} });
                        if (!win.LastSynchronizationSucceeded)
                            return Json.Serialize(new Dictionary<string, object>{ {"ok", false}, {"message", vm.StatusMessage} });
                        // After a successful write the old Dry-Run describes values that have now
                        // changed, so it is cleared.
                        _lastDryRun = null;
                        break;
                    default:
                        // Unknown action names throw instead of returning JSON, because only
                        // cancellation is caught below.
                        throw new ArgumentException((en ? "Unknown Room Sync action: " : "Tanınmayan Room Sync işlemi: ") + subAction);
                }
            }
            catch (OperationCanceledException ocex)
            {
                // Uses the exception's message when it has one, such as "Dry-Run cancelled.", and
                // otherwise a generic cancellation text.
                var msg = string.IsNullOrWhiteSpace(ocex.Message) ? (en ? "Operation cancelled by user." : "İşlem kullanıcı tarafından iptal edildi.") : ocex.Message;
                return Json.Serialize(new Dictionary<string, object> {
                    { "ok", false },
                    { "cancelled", true },
                    { "message", msg }
                });
            }

            // The refresh script is built only after the action completed, so it reflects the
            // updated view model, Dry-Run and advisor pass.
            var script = BuildTargetRowsJs(win, subAction, win.ConfirmAllTargetsFromStudio, advisorPass, lang, switchToTab);
            return Json.Serialize(new Dictionary<string, object> {
                { "ok", true },
                { "script", script },
                { "message", vm.StatusMessage }
            });
        }
    }
}
