/*
 * Builds the upper part of the Model Health Auditor HTML page as one string. It covers the hero
 * header with its score ring and export menu, the camera and engine control strips with the action
 * banner, the KPI cards, the workspace tabs, and the warning-groups workspace with its filters,
 * batch bar, table head and inspector dock. Each method appends markup to a StringBuilder that the
 * caller supplies, so the order of calls sets the order on the page; the methods share no fields.
 * Visible text passes through T as a Turkish and English pair and then through WH. An isStandby
 * flag swaps many scores and counts for placeholders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Veltavex.Core;
using Veltavex.Shared.Reports;
using Veltavex.Tools.ModelHealthAuditor;

namespace Veltavex.Tools.ModelHealthAuditor
{
    public static partial class ModelHealthRules
    {
            /// <summary>
            /// Appends the header: the logo, the title and status line, an optional truncation
            /// pill, the circular score ring and the export dropdown.
            /// </summary>
            private static void AppendHeroSection(System.Text.StringBuilder sb, string modelTitle, string lastActionBannerTr, double overallNum, string overallText, bool geometryTruncated, int geometrySampled, int totalRawWarnings, Func<string, string, string> T, bool isStandby = false)
            {
                // Standby always draws an empty ring; otherwise the score is clamped to 0..100, so
                // 123 becomes 100 and -5 becomes 0 before it drives the ring.
                double ovClamp = isStandby ? 0 : Math.Max(0, Math.Min(100, overallNum));
                // Circumference of the ring's radius-16 circle (about 100.53); it must stay in
                // step with r="16" in the SVG below, or the arc length will be wrong.
                double circ = 2 * Math.PI * 16;
                // Length of the stroke left hidden: a score of 75 gives 100.53 × 0.25 ≈ 25.13, so
                // three quarters of the ring is drawn; 100 gives 0 and 0 gives the full
                // circumference.
                double dashOff = circ * (1 - (ovClamp / 100.0));
                // Colour bands are checked from the top down: 85 and above, then 70 and above,
                // then 50 and above, then the rest, so 84.9 falls in the second band; standby has
                // its own neutral colour.
                string ringColor = isStandby ? "#64748B" : ovClamp >= 85 ? "#10B981" : ovClamp >= 70 ? "#3B82F6" : ovClamp >= 50 ? "#F59E0B" : "#EF4444";
                // A non-blank banner text takes priority as the subtitle; otherwise the subtitle
                // is a standby prompt or a live-sync message, depending on isStandby.
                string heroTertiary = string.IsNullOrWhiteSpace(lastActionBannerTr)
                    ? (isStandby ? T("Hızlı Açılış (Beklemede) — Motorları seçip taramayı başlatın.", "Fast Standby — Select engines below and start scanning.") : T("Canlı Revit oturumundan uyarılar, sağlık bulguları ve 8 eksenli hijyen metrikleri senkronize edildi.", "Warnings, health findings and 8-axis hygiene metrics synced from live Revit session."))
                    : lastActionBannerTr;

                // Opens the hero-left column and an inner text div; both stay open so the
                // truncation pill can join them, and they are closed in the Append after the pill.
                sb.Append("<header class=\"mh-hero\"><div class=\"mh-hero-left\">")
                  .Append(BrandAssetsHtml.RenderVeltavexLogoBadgeHtml(28, ""))
                  .Append("<div>")
                  .Append("<div class=\"mh-brand-kicker\">VELTAVEX STUDIO // MODEL HEALTH AUDITOR</div>")
                  .Append("<h1>")
                  .Append(WH(modelTitle))
                  .Append(" — ")
                  .Append(WH(T("Model Sağlığı & Uyarı Zekası", "Model Health & Warning Intelligence")))
                  .Append("</h1>")
                  .Append("<p id=\"liveStatusSubtitle\"><strong>")
                  .Append(WH(T("Canlı Durum", "Live Status")))
                  .Append(":</strong> ")
                  .Append(WH(heroTertiary))
                  .Append("</p>");

                // The pill appears only when geometry was sampled for part of the warnings, and
                // its button sends set_geometry_limit with 'all' as the third argument.
                if (geometryTruncated)
                {
                    // The counts are filled into the translated template with the invariant
                    // culture before WH runs, for example "Geometry sampled for 200/1450
                    // warnings".
                    sb.AppendFormat(CultureInfo.InvariantCulture, "<div class=\"mh-trunc-pill\">{0} <span>{1}</span><button type=\"button\" class=\"mh-trunc-btn\" onclick=\"triggerRevitAction('set_geometry_limit', '', 'all')\">{2}</button></div>", StudioSvgIcons.Icon("alert", "currentColor", 13), WH(string.Format(CultureInfo.InvariantCulture, T("Geometri ilk {0}/{1} uyarı için çizildi", "Geometry sampled for {0}/{1} warnings"), geometrySampled, totalRawWarnings)), WH(T("Tümünü Tara", "Scan All")));
                }

                // Closes the text div and hero-left, then opens the right column that holds the
                // score ring and the export menu.
                sb.Append("</div></div><div class=\"mh-hero-right\">");
                // Dasharray is one full circumference and the dashoffset hides the unscored part;
                // rotate(-90) starts the arc at the top. The invariant culture keeps the decimal
                // point as '.', so the SVG numbers parse under a Turkish culture.
                sb.AppendFormat(CultureInfo.InvariantCulture, "<div class=\"mh-score-ring\" title=\"{0}\"><svg width=\"40\" height=\"40\" viewBox=\"0 0 40 40\"><circle cx=\"20\" cy=\"20\" r=\"16\" fill=\"none\" stroke=\"rgba(255,255,255,0.18)\" stroke-width=\"4\"/><circle cx=\"20\" cy=\"20\" r=\"16\" fill=\"none\" stroke=\"{1}\" stroke-width=\"4\" stroke-linecap=\"round\" stroke-dasharray=\"{2:0.00}\" stroke-dashoffset=\"{3:0.00}\" transform=\"rotate(-90 20 20)\"/></svg><div class=\"mh-score-meta\"><span class=\"mh-score-val\">{4}</span><span class=\"mh-score-sub\">{5}</span></div></div>",
                    WH(T("Genel Model Sağlık Skoru", "Overall Model Health Score")), ringColor, circ, dashOff, WH(overallText), WH(T("Ağırlıklı Skor", "Weighted Score")));

                // The menu container has an id and opens through toggleMhExportMenu; each item
                // then passes its own action name to triggerRevitAction with two empty arguments.
                sb.Append("<div id=\"mhExportWrap\" class=\"mh-export-wrap\">")
                  .Append("<button id=\"mhExportMenuBtn\" type=\"button\" class=\"mh-export-btn\" onclick=\"toggleMhExportMenu()\">")
                  .Append(StudioSvgIcons.Icon("download", "currentColor", 14))
                  .Append("<span>")
                  .Append(WH(T("Raporlar & Dışa Aktar", "Reports & Export")))
                  .Append("</span></button>")
                  .Append("<div id=\"mhExportMenu\" class=\"mh-export-menu\">");

                // These AppendFormat calls use no explicit culture, which is harmless here because
                // they insert only strings, not numbers.
                sb.AppendFormat("<button type=\"button\" class=\"mh-export-item\" onclick=\"triggerRevitAction('export_csv', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("download", "currentColor", 14), WH(T("CSV Dışa Aktar", "Export CSV")));
                sb.AppendFormat("<button type=\"button\" class=\"mh-export-item\" onclick=\"triggerRevitAction('export_xlsx', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("chart", "currentColor", 14), WH(T("Excel (.xlsx) Dışa Aktar", "Export Excel (.xlsx)")));
                sb.AppendFormat("<button type=\"button\" class=\"mh-export-item\" onclick=\"triggerRevitAction('export_bcf', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("box", "currentColor", 14), WH(T("BCF 2.1 İhlal Paketi", "Export BCF 2.1")));
                sb.AppendFormat("<button type=\"button\" class=\"mh-export-item\" onclick=\"triggerRevitAction('export_dialog', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("download", "currentColor", 14), WH(T("Gelişmiş Kaydet...", "Advanced Save...")));
                // Separators split the menu into three sets: data exports, executive outputs and
                // printing, and the usage guide.
                sb.Append("<div class=\"mh-export-sep\"></div>");
                sb.AppendFormat("<button type=\"button\" class=\"mh-export-item\" onclick=\"triggerRevitAction('open_a3_sheet', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("layers", "currentColor", 14), WH(T("A3 PDF / Özet Pafta", "A3 Executive Sheet")));
                sb.AppendFormat("<button type=\"button\" class=\"mh-export-item\" onclick=\"triggerRevitAction('open_executive_html', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("chart", "currentColor", 14), WH(T("Yönetici HTML Pano", "Executive HTML Dashboard")));
                sb.AppendFormat("<button type=\"button\" class=\"mh-export-item\" onclick=\"triggerRevitAction('export_executive_bundle', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("shield", "currentColor", 14), WH(T("Tam Yönetici Paketi", "Executive Bundle")));
                sb.AppendFormat("<button type=\"button\" class=\"mh-export-item\" onclick=\"triggerRevitAction('print_output_report', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("printer", "currentColor", 14), WH(T("Yazdırılabilir Rapor", "Printable Report")));
                sb.Append("<div class=\"mh-export-sep\"></div>");
                sb.AppendFormat("<button type=\"button\" class=\"mh-export-item\" onclick=\"triggerRevitAction('open_guide', '', '')\">{0} {1}</button>", StudioSvgIcons.Icon("book", "currentColor", 14), WH(T("Kullanım Rehberi", "Usage Guide")));

                // Closes the menu, its wrapper, the right column and the header, in that order.
                sb.Append("</div></div></div></header>\n");
            }

            /// <summary>
            /// Appends the camera option checkboxes and the queue stepper, then the audit-engine
            /// toggles with the scan button, then the action result banner.
            /// </summary>
            private static void AppendControlStrip(System.Text.StringBuilder sb, string lastActionBannerTr, bool scanWarnings, bool scanHygiene, bool scanPreflight, bool scanSheets, bool isStandby, Func<string, string, string> T)
            {
                // Zoom and Highlight start checked and the other camera options start off; the
                // Prev, Next and Resolved labels name the K, J and M keys.
                sb.Append("<div class=\"mh-control-strip\">")
                  .Append("<div class=\"mh-cam-opts\">")
                  .AppendFormat("<label><input type=\"checkbox\" id=\"optZoom\" checked /> {0}</label>", WH(T("Odakta Zoom", "Zoom on Focus")))
                  .AppendFormat("<label><input type=\"checkbox\" id=\"optSectionBox\" /> {0}</label>", WH(T("Otomatik 3B Kesit", "Auto 3D Section Box")))
                  .AppendFormat("<label><input type=\"checkbox\" id=\"optIsolate\" /> {0}</label>", WH(T("Geçici İzole Et", "Temp Isolate")))
                  .AppendFormat("<label><input type=\"checkbox\" id=\"optHighlight\" checked /> {0}</label>", WH(T("Renkli İşaretle", "Highlight Overrides")))
                  .AppendFormat("<label class=\"mh-dup-toggle\"><input type=\"checkbox\" id=\"optAllowDupDelete\" /> {0}</label>", WH(T("Çakışan Kopya Silimine İzin Ver", "Allow Duplicate Deletion")))
                  .Append("</div>")
                  .Append("<div class=\"mh-queue-bar\">")
                  .AppendFormat("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;padding:5px 9px;\" onclick=\"stepQueue(-1)\">{0}</button>", WH(T("Önceki (K)", "Prev (K)")))
                  .Append("<span id=\"stepperBadge\" class=\"badge badge-domain\">0 / 0</span>")
                  .AppendFormat("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;padding:5px 9px;\" onclick=\"stepQueue(1)\">{0}</button>", WH(T("Sonraki (J)", "Next (J)")))
                  .AppendFormat("<button type=\"button\" class=\"action-btn success\" style=\"flex:none;padding:5px 10px;\" onclick=\"markCurrentStepResolved()\">{0}</button>", WH(T("Çözüldü (M)", "Resolved (M)")))
                  .Append("</div>")
                  .Append("</div>\n");

                // Global engine control strip (toggle analysis passes on/off)
                sb.Append("<div class=\"mh-engine-strip\">")
                  .Append("<div class=\"mh-cam-opts\">")
                  .AppendFormat("<span class=\"mh-engine-title\">{0}:</span>", WH(T("Denetim Motorları", "Audit Engines")))
                  .AppendFormat("<label><input type=\"checkbox\" id=\"optScanWarnings\" {0}/> {1}</label>", scanWarnings ? "checked " : "", WH(T("Uyarılar & Geometri", "Warnings & Geometry")))
                  .AppendFormat("<label><input type=\"checkbox\" id=\"optScanHygiene\" {0}/> {1}</label>", scanHygiene ? "checked " : "", WH(T("Model Hijyeni (8 Eksen)", "Model Hygiene (8-Axis)")))
                  .AppendFormat("<label><input type=\"checkbox\" id=\"optScanPreflight\" {0}/> {1}</label>", scanPreflight ? "checked " : "", WH(T("Pre-Flight Kalite Kapıları", "Pre-Flight Gates")))
                  .AppendFormat("<label class=\"mh-sheet-toggle\"><input type=\"checkbox\" id=\"optScanSheets\" {0}/> {1}</label>", scanSheets ? "checked " : "", WH(T("Pafta Yerleşim Kontrolü (Opsiyonel / Ağır)", "Sheet Placement Check (Optional / Heavy)")))
                  .Append("</div>")
                  .Append("<div class=\"mh-queue-bar\">")
                  .AppendFormat("<button type=\"button\" class=\"action-btn primary\" style=\"flex:none;padding:5px 12px;\" onclick=\"triggerRevitAction('refresh','','')\">{0}</button>",
                      WH(isStandby ? T("Model Taramasını Başlat", "Start Model Scan") : T("Seçili Motorları Tara", "Scan Selected Engines")))
                  .Append("</div>")
                  .Append("</div>\n");

                // The banner is always emitted with its ids but is hidden with display:none when
                // there is no text, even when the text is an empty string.
                string bText = string.IsNullOrWhiteSpace(lastActionBannerTr) ? "none" : "block";
                sb.Append("<div id=\"actionResultBanner\" class=\"mh-banner\" style=\"display:").Append(bText).Append(";\">")
                  .Append("<span id=\"actionResultBannerText\">")
                  .Append(WH(lastActionBannerTr))
                  .Append("</span></div>\n");
            }

            /// <summary>
            /// Appends four KPI cards: total warnings, affected elements, health score and
            /// regeneration penalty.
            /// </summary>
            private static void AppendKpiStrip(System.Text.StringBuilder sb, Dictionary<string, object> kpis, Dictionary<string, object> summary, int totalRawWarnings, double warnScore, string warnGrade, string overallText, Func<string, string, string> T, bool isStandby = false)
            {
                // WN results are cast to int, which drops any fractional part toward zero.
                int critCount = (int)WN(kpis, "critical_count", 0);
                int highCount = (int)WN(kpis, "high_count", 0);
                int totalAffRaw = (int)WN(kpis, "unique_affected_elements", 0);
                // The value shown on the fourth card, with two decimals and the "sn" suffix.
                double penaltyMs = WN(kpis, "estimated_regen_penalty_sec", 0);

                // This count is the number of entries in the remediable_view_ids list, and it is
                // shown on the third card as the underlay count.
                int hotspotsCount = WL(WGet(summary, "remediable_view_ids", null)).Count;
                int unplacedRooms = (int)WN(summary, "unplaced_or_unbounded_rooms", 0);

                // The first card's class is chosen in order: none in standby, "crit" when any
                // critical warning exists, "warn" above 25 warnings, otherwise "ok". So 0 critical
                // with 26 warnings is "warn", and 0 critical with 25 warnings is "ok".
                sb.Append("<section class=\"kpi-strip\">")
                  .AppendFormat(CultureInfo.InvariantCulture, "<div class=\"kpi-card {0}\"><div class=\"kpi-label\">{1}</div><div class=\"kpi-value\">{2}</div><div class=\"kpi-sub\">{3}</div></div>",
                      isStandby ? "" : (critCount > 0 ? "crit" : totalRawWarnings > 25 ? "warn" : "ok"), WH(T("TOPLAM UYARI YÜKÜ", "TOTAL WARNINGS")),
                      isStandby ? "-" : totalRawWarnings.ToString(CultureInfo.InvariantCulture),
                      WH(isStandby ? T("Tarama bekleniyor", "Awaiting scan") : string.Format(CultureInfo.InvariantCulture, T("Kritik: {0} | Yüksek: {1}", "Critical: {0} | High: {1}"), critCount, highCount)));

                // This card has no status class; outside standby its subtitle shows warnScore with
                // one decimal plus warnGrade, for example "Warning Health: 72.5/100 (C)".
                sb.AppendFormat(CultureInfo.InvariantCulture, "<div class=\"kpi-card\"><div class=\"kpi-label\">{0}</div><div class=\"kpi-value\">{1}</div><div class=\"kpi-sub\">{2}</div></div>",
                    WH(T("ETKİLENEN ELEMANLAR", "AFFECTED ELEMENTS")), isStandby ? "-" : totalAffRaw.ToString(CultureInfo.InvariantCulture), WH(isStandby ? T("Motorlar seçilip çalıştırılabilir", "Select engines above to run") : string.Format(CultureInfo.InvariantCulture, T("Uyarı Sağlığı: {0:0.0}/100 ({1})", "Warning Health: {0:0.0}/100 ({1})"), warnScore, warnGrade)));

                // The card is "warn" when underlays plus unplaced rooms exceed zero; overallText
                // is shown even in standby, while the subtitle changes to a standby note.
                sb.AppendFormat(CultureInfo.InvariantCulture, "<div class=\"kpi-card {0}\"><div class=\"kpi-label\">{1}</div><div class=\"kpi-value\">{2}</div><div class=\"kpi-sub\">{3}</div></div>",
                    isStandby ? "" : (hotspotsCount + unplacedRooms > 0 ? "warn" : "ok"), WH(T("MODEL SAĞLIK PUANI", "HEALTH SCORE")), WH(overallText), WH(isStandby ? T("Hızlı Açılış Modu", "Fast Standby Mode") : string.Format(CultureInfo.InvariantCulture, T("Underlay: {0} | Yerleşmemiş Oda: {1}", "Underlays: {0} | Unplaced Rooms: {1}"), hotspotsCount, unplacedRooms)));

                // For example 3.456 becomes "+3.46 sn"; the subtitle of this card is the same in
                // every mode.
                sb.AppendFormat(CultureInfo.InvariantCulture, "<div class=\"kpi-card\"><div class=\"kpi-label\">{0}</div><div class=\"kpi-value\">{1}</div><div class=\"kpi-sub\">{2}</div></div>",
                    WH(T("TAHMİNİ REGEN CEZASI", "EST. REGEN PENALTY")), isStandby ? "-" : string.Format(CultureInfo.InvariantCulture, "+{0:0.00} sn", penaltyMs), WH(T("Sync ve görünüm yeniden üretim yükü", "Sync & regeneration overhead")));

                sb.Append("</section>\n");
            }

            /// <summary>
            /// Appends the workspace tab bar and marks the tab whose key matches activeSection.
            /// </summary>
            private static void AppendWorkspaceTabs(System.Text.StringBuilder sb, string activeSection, Func<string, string, string> T)
            {
                // Each row is {key, label, icon name}; the key is emitted as data-sec and as the
                // setWorkspaceSection argument, and "groups" and "all" must match the checks in
                // AppendGroupsWorkspace.
                string[][] wsMenu = new[] {
                    new[] { "groups", T("Uyarı Grupları & Denetçi", "Warning Groups & Inspector"), "layers" },
                    new[] { "health", T("Model Sağlığı & Pre-Flight", "Model Health & Pre-Flight"), "shield" },
                    new[] { "cascade", T("Zincirleme & Kök Neden", "Cascade & Root Cause"), "bolt" },
                    new[] { "gallery", T("Geometri Kart Galerisi", "Geometry Gallery"), "box" },
                    new[] { "all", T("Tümü", "All"), "eye" }
                };

                sb.Append("<div id=\"workspaceSectionTabs\" class=\"mh-tabs-bar\"><div class=\"tab-group\">");
                foreach (var ws in wsMenu)
                {
                    // The match is ordinal and case-sensitive; an unknown activeSection leaves
                    // every tab inactive.
                    string isAct = string.Equals(activeSection, ws[0], StringComparison.Ordinal) ? " active" : "";
                    // Placeholder {1} appears twice, so the same key fills both the data attribute
                    // and the onclick argument.
                    sb.AppendFormat("<button type=\"button\" class=\"tab-btn{0}\" data-sec=\"{1}\" onclick=\"setWorkspaceSection('{1}', this)\">{2} {3}</button>", isAct, WH(ws[0]), StudioSvgIcons.Icon(ws[2], "currentColor", 14), WH(ws[1]));
                }
                sb.Append("</div></div>\n");
            }

            /// <summary>
            /// Appends the groups section: the grouping tabs, the filter controls, the batch action
            /// bar, the sortable table head and the inspector dock.
            /// </summary>
            private static void AppendGroupsWorkspace(System.Text.StringBuilder sb, string activeSection, string activeMode, HashSet<string> allLevels, Dictionary<string, string> domains, HashSet<string> allOwners, Func<string, string, string> T)
            {
                // The section is always written to the page, but it is visible only for the "all"
                // and "groups" sections; in every other case it starts hidden.
                string gVis = (activeSection == "all" || activeSection == "groups") ? "block" : "none";
                sb.Append("<section id=\"sec-groups\" style=\"display:").Append(gVis).Append(";\">\n");

                sb.Append("<div class=\"toolbar\">")
                  .Append("<div id=\"groupingTabs\" class=\"tab-group\">");
                // The tuples are stored as (en, tr), while T below takes the Turkish text first,
                // so the call passes tabText.tr and then tabText.en.
                var tabDisplays = new Dictionary<string, (string en, string tr)>(StringComparer.Ordinal)
                {
                    ["by_signature"] = ("By Signature", "Uyarı İmzasına Göre"),
                    ["by_domain"] = ("By Domain", "Teknik Disipline Göre"),
                    ["by_level"] = ("By Level", "Kata Göre (Level)"),
                    ["by_category_pair"] = ("By Category Pair", "Kategori Çiftine Göre"),
                    ["by_keystone"] = ("By Keystone", "Kilit Elemana Göre"),
                    ["by_severity"] = ("By Severity", "Önceliğe Göre"),
                    ["by_hotzone"] = ("By Hotzone", "Sıcak Bölgeye Göre"),
                    ["by_workset"] = ("By Workset", "Workset'e Göre")
                };
                // The tab order follows GroupingModes, not this dictionary; a mode with no entry
                // falls back to its raw key in both languages.
                foreach (string mode in GroupingModes)
                {
                    (string en, string tr) tabText = tabDisplays.TryGetValue(mode, out var dVal) ? dVal : (mode, mode);
                    string isAct = string.Equals(activeMode, mode, StringComparison.Ordinal) ? " active" : "";
                    sb.AppendFormat("<button type=\"button\" class=\"tab-btn{0}\" data-mode=\"{1}\" onclick=\"setGroupingMode('{1}', this)\">{2}</button>", isAct, WH(mode), WH(T(tabText.tr, tabText.en)));
                }

                // The search box filters on input through the debounced handler, while the selects
                // and checkboxes call applyFilters directly; the severity values are plain names,
                // shown as CRITICAL, HIGH+ and MEDIUM+.
                sb.Append("</div>")
                  .Append("<div class=\"filter-controls\">")
                  .AppendFormat("<input id=\"searchInput\" class=\"search-input\" type=\"search\" placeholder=\"{0}\" oninput=\"applyFiltersDebounced()\" />", WH(T("Uyarı, eleman ID (#), sorumlu veya kat ara...", "Search warnings, ID (#), owner or level...")))
                  .Append("<select id=\"severitySelect\" class=\"sev-select\" onchange=\"applyFilters()\">")
                  .AppendFormat("<option value=\"ALL\">{0}</option><option value=\"CRITICAL\">CRITICAL</option><option value=\"HIGH\">HIGH+</option><option value=\"MEDIUM\">MEDIUM+</option>", WH(T("Tüm Öncelikler", "All Severities")))
                  .Append("</select>")
                  .Append("<select id=\"levelSelect\" class=\"sev-select\" onchange=\"applyFilters()\"><option value=\"ALL\">").Append(WH(T("Tüm Katlar (Levels)", "All Levels"))).Append("</option>");
                // Levels are sorted ordinally, and the same escaped name is used as both the
                // option value and its label.
                foreach (string l in allLevels.OrderBy(s => s, StringComparer.Ordinal)) { sb.AppendFormat("<option value=\"{0}\">{0}</option>", WH(l)); }
                sb.Append("</select>")
                  .Append("<select id=\"domainSelect\" class=\"sev-select\" onchange=\"applyFilters()\"><option value=\"ALL\">").Append(WH(T("Tüm Teknik Disiplinler", "All Technical Domains"))).Append("</option>");
                // Domains are sorted by their display text, with the dictionary key as the value,
                // so the filter matches on keys while the user sees labels.
                foreach (var kv in domains.OrderBy(kv => kv.Value, StringComparer.Ordinal)) { sb.AppendFormat("<option value=\"{0}\">{1}</option>", WH(kv.Key), WH(kv.Value)); }
                sb.Append("</select>")
                  .Append("<select id=\"ownerSelect\" class=\"sev-select\" onchange=\"applyFilters()\"><option value=\"ALL\">").Append(WH(T("Tüm Sorumlular", "All Owners"))).Append("</option>");
                // Owners are sorted ignoring case, so "alice" and "Bob" sort alphabetically rather
                // than upper case first.
                foreach (string o in allOwners.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)) { sb.AppendFormat("<option value=\"{0}\">{0}</option>", WH(o)); }
                sb.Append("</select>")
                  .AppendFormat("<label class=\"mh-auto-toggle\"><input type=\"checkbox\" id=\"onlyAutoCheckbox\" onchange=\"applyFilters()\" /> {0}</label>", WH(T("Oto-Onarım", "Auto-Fix Only")))
                  .AppendFormat("<label class=\"mh-new-toggle\"><input type=\"checkbox\" id=\"onlyNewCheckbox\" onchange=\"applyFilters()\" /> {0}</label>", WH(T("Yalnız Yeni", "New Only")))
                  .AppendFormat("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;padding:6px 10px;\" onclick=\"resetAllFilters()\">{0}</button>", WH(T("Filtreyi Temizle", "Clear Filters")))
                  .Append("</div></div>\n");

                // The counters start at 0; the Dry-Run Preview and Auto-Fix buttons send the
                // separate actions 'autoremediate_dryrun' and 'autoremediate'.
                sb.Append("<div id=\"batchActionBar\" class=\"mh-batch-bar\">")
                  .Append("<div style=\"display:flex;align-items:center;gap:8px;flex-wrap:wrap;\">")
                  .Append("<span id=\"batchCountLabel\" style=\"font-weight:700;font-size:12px;\">0</span>")
                  .Append("<span id=\"selectedCountBadge\" class=\"badge badge-count\">0</span></div>")
                  .Append("<div style=\"display:flex;gap:6px;flex-wrap:wrap;\">")
                  .AppendFormat("<button type=\"button\" class=\"action-btn primary\" style=\"flex:none;\" onclick=\"runBatchAction('focus')\">{0}</button>", WH(T("Seçilenleri Odakla", "Focus Selected")))
                  .AppendFormat("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;\" onclick=\"runBatchAction('sectionbox')\">{0}</button>", WH(T("3B Kesit Kutusu", "3D Box")))
                  .AppendFormat("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;\" onclick=\"runBatchAction('isolate')\">{0}</button>", WH(T("İzole Et", "Isolate")))
                  .AppendFormat("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;\" onclick=\"runBatchAction('autoremediate_dryrun')\">{0}</button>", WH(T("Dry-Run Önizle", "Dry-Run Preview")))
                  .AppendFormat("<button type=\"button\" class=\"action-btn success\" style=\"flex:none;\" onclick=\"runBatchAction('autoremediate')\">{0}</button>", WH(T("Seçilenleri Oto-Onar", "Auto-Fix Selected")))
                  .AppendFormat("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;\" onclick=\"clearBatchSelection()\">{0}</button>", WH(T("Seçimi Temizle", "Clear")))
                  .Append("</div></div>\n");

                // The first column holds the select-all checkbox; only Priority, Warns, Elems and
                // Regen are sortable, each with an indicator span. The tbody is emitted empty,
                // under the id groupTableBody.
                sb.Append("<div class=\"split-workspace\"><div class=\"table-card\"><table><thead><tr>")
                  .Append("<th style=\"width:30px;text-align:center;\"><input type=\"checkbox\" id=\"selectAllGroupsChk\" onchange=\"toggleSelectAllGroups(this.checked)\" /></th>")
                  .AppendFormat("<th class=\"sortable-th\" onclick=\"sortTableBy('severity')\">{0} <span id=\"sort-ind-severity\"></span></th>", WH(T("Öncelik", "Priority")))
                  .AppendFormat("<th>{0}</th><th>{1}</th>", WH(T("Uyarı Grubu / Kök Neden / Çözüm", "Warning Group / Root Cause / Resolution")), WH(T("Disiplin", "Domain")))
                  .AppendFormat("<th class=\"sortable-th\" onclick=\"sortTableBy('warnings')\">{0} <span id=\"sort-ind-warnings\"></span></th>", WH(T("Uyarı", "Warns")))
                  .AppendFormat("<th class=\"sortable-th\" onclick=\"sortTableBy('elements')\">{0} <span id=\"sort-ind-elements\"></span></th>", WH(T("Eleman", "Elems")))
                  .AppendFormat("<th class=\"sortable-th\" onclick=\"sortTableBy('regen')\">{0} <span id=\"sort-ind-regen\"></span></th>", WH(T("Regen", "Regen")))
                  .AppendFormat("<th>{0}</th><th>{1}</th>", WH(T("Kat", "Level")), WH(T("Revit İşlemleri", "Revit Actions")))
                  .Append("</tr></thead><tbody id=\"groupTableBody\"></tbody></table></div>");

                // The dock sits beside the table inside split-workspace, with Plan as the active
                // preview; the final Append closes the dock, the split-workspace div and the
                // section.
                sb.Append("<aside id=\"liveInspectorDock\" class=\"inspector-dock\">")
                  .Append("<div style=\"display:flex;justify-content:space-between;align-items:center;gap:8px;margin-bottom:10px;padding-bottom:8px;border-bottom:1px solid var(--line);\">")
                  .AppendFormat("<strong style=\"font-size:12.5px;\">{0}</strong>", WH(T("Canlı Uyarı Denetçisi", "Live Warning Inspector")))
                  .Append("<div id=\"inspectorViewToggle\" class=\"view-toggle\">")
                  .Append("<button type=\"button\" class=\"toggle-btn active\" onclick=\"switchInspectorPreviewMode('plan')\">Plan</button>")
                  .Append("<button type=\"button\" class=\"toggle-btn\" onclick=\"switchInspectorPreviewMode('iso')\">3D</button>")
                  .AppendFormat("<button type=\"button\" class=\"toggle-btn\" onclick=\"switchInspectorPreviewMode('heatmap')\">{0}</button>", WH(T("Isı", "Heat")))
                  .Append("</div></div><div id=\"inspectorBody\"></div></aside></div>\n</section>\n");
            }
    }
}
