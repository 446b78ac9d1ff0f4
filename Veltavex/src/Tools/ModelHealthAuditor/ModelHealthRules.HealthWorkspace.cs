/*
 * Builds the model-health section of an HTML report as text. AppendHealthWorkspace writes into the
 * caller's StringBuilder in a fixed order: the section wrapper, a card of quick cleanup buttons, a
 * five-bar pillar score card, the extra panels that BuildStudioHealthExtrasHtml returns as a
 * string, and a filterable findings table. BuildStudioHealthExtrasHtml stacks up to four panels:
 * eight-axis hygiene cards, a pre-flight gate panel, a snapshot and trend panel, and a dry-run
 * remediation preview. Input arrives as loosely typed dictionaries read through the W-prefixed
 * helpers. Buttons call page script such as triggerRevitAction with a command name, a comma-joined
 * ID list and a third argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Veltavex.Tools.ModelHealthAuditor
{
    public static partial class ModelHealthRules
    {
        /// <summary>
        /// Appends to sb and returns nothing, so the caller owns the builder and the order of
        /// sections around this one. healthScorecard may be null, because it is checked before its
        /// "pillar_scores" entry is read. summary, preflightSummary, snapshotDiff, dryRunReport,
        /// historyEntries and isEn are not read here; they go straight on to
        /// BuildStudioHealthExtrasHtml.
        /// </summary>
        private static void AppendHealthWorkspace(StringBuilder sb, string activeSection, Dictionary<string, object> healthScorecard, double warnScore, Dictionary<string, object> summary, Dictionary<string, object> preflightSummary, string preflightProfile, Dictionary<string, object> snapshotDiff, Dictionary<string, object> dryRunReport, IReadOnlyList<Dictionary<string, object>> historyEntries, bool isEn, Func<string, string, string> T)
        {
            // The section is written whatever activeSection holds and is only hidden. For example,
            // activeSection "health" or "all" gives display:block, and "groups" gives
            // display:none.
            string hSect = (activeSection == "all" || activeSection == "health") ? "block" : "none";
            sb.Append("<section id=\"sec-health\" style=\"display:" + hSect + ";\">\n");
            // These three buttons carry no element IDs: each call passes the command name with
            // empty second and third arguments. They appear whether or not any finding exists.
            sb.Append("<div class=\"mh-card\" style=\"display:flex;justify-content:space-between;align-items:center;flex-wrap:wrap;gap:8px;\">" +
                      string.Format("<span class=\"mh-card-title\">{0} {1}</span>",
                          StudioSvgIcons.Icon("wrench", "currentColor", 14),
                          WH(T("Hızlı Hedefli Model Temizliği", "Quick Targeted Model Cleanup")))
                + "<div style=\"display:flex;gap:6px;flex-wrap:wrap;\">"
                + string.Format("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;\" onclick=\"triggerRevitAction('remediate_underlays', '', '')\">{0}</button>", WH(T("Underlay Altlıkları Temizle", "Clear Plan Underlays")))
                + string.Format("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;\" onclick=\"triggerRevitAction('delete_unplaced_rooms', '', '')\">{0}</button>", WH(T("Yerleşmemiş Odaları Sil", "Delete Unplaced Rooms")))
                + string.Format("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;\" onclick=\"triggerRevitAction('populate_marks', '', '')\">{0}</button>", WH(T("Eksik Mark Kodlarını Doldur", "Fill Missing Marks")))
                + "</div></div>\n");

            // A null scorecard means WDict receives null instead of a looked-up value. Each lookup
            // below then works on whatever WDict returns for that.
            Dictionary<string, object> pillarScores = WDict(healthScorecard == null ? null : WGet(healthScorecard, "pillar_scores"));
            // pillarKeys and pillarLabels are parallel arrays read by the same index pi, so
            // reordering one without the other attaches a label to the wrong score. The
            // percentages in the labels are display text only; no weighting is applied in this
            // method.
            string[] pillarKeys = new string[] { "geometry_warnings", "spatial_rooms", "views_underlays", "documentation_tags", "links_imports" };
            string[] pillarLabels = new string[]
            {
                T("Geometri & Uyarılar (%25)", "Geometry & Warnings (25%)"),
                T("Mahaller & Alanlar (%20)", "Rooms & Spaces (20%)"),
                T("Görünümler & Underlay (%20)", "Views & Underlays (20%)"),
                T("Dokümantasyon & Etiket (%20)", "Documentation & Tags (20%)"),
                T("Link & CAD Hijyeni (%15)", "Links & CAD Hygiene (15%)")
            };
            sb.Append("<div class=\"mh-card\"><div class=\"mh-card-head\"><span class=\"mh-card-title\">" + WH(T("5 Disiplinli Ağırlıklı Sağlık Dağılımı", "5-Pillar Weighted Health Breakdown")) + "</span></div><div class=\"mh-pillar-row\">");
            for (int pi = 0; pi < pillarKeys.Length; pi++)
            {
                // The first pillar, geometry_warnings, is given warnScore as the third argument
                // and every other pillar gets 100.0, so the geometry bar is tied to the caller's
                // warning score.
                double pScore = WN(pillarScores, pillarKeys[pi], pi == 0 ? warnScore : 100.0);
                // Colour bands run from the top: 85 or more is green, 70 to under 85 is blue, 50
                // to under 70 is amber, and below 50 is red. For example, 72.4 falls into the blue
                // band and 49.9 into the red one.
                string pColor = pScore >= 85.0 ? "#059669" : (pScore >= 70.0 ? "#1763AB" : (pScore >= 50.0 ? "#D97706" : "#DC2626"));
                // InvariantCulture keeps a '.' decimal separator, which the CSS width value needs
                // under locales that use ','. The bar width is clamped to between 4 and 100 while
                // the printed number is not. A score of 2 shows "2.0" with a 4.0% bar, and 130
                // shows "130.0" with a 100.0% bar.
                sb.Append(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "<div class=\"mh-pillar-item\"><div class=\"mh-pillar-head\"><span>{0}</span><span style=\"color:{1};\">{2:0.0}</span></div><div class=\"mh-pillar-track\"><div style=\"height:100%;width:{3:0.0}%;background:{1};border-radius:999px;\"></div></div></div>",
                    WH(pillarLabels[pi]), pColor, pScore, Math.Max(4.0, Math.Min(100.0, pScore))));
            }
            sb.Append("</div></div>\n");
            // The extras are placed between the pillar card and the findings table. They are built
            // as a separate string, so that method can be called without an outer builder.
            sb.Append(BuildStudioHealthExtrasHtml(summary, preflightSummary, preflightProfile, snapshotDiff, dryRunReport, historyEntries, isEn));

            // The input and select IDs here, and the tbody ID below, are the names the page's
            // filter functions use in their handlers. Renaming any of them means changing the
            // script side too.
            sb.Append("<div class=\"mh-card\"><div class=\"mh-card-head\"><span class=\"mh-card-title\">" + WH(T("Model Sağlığı Denetim Bulguları", "Model Health Audit Findings")) + "</span>"
                + "<div class=\"filter-controls\">"
                + string.Format("<input id=\"healthFindingSearchInput\" class=\"search-input\" style=\"min-width:200px;\" type=\"search\" placeholder=\"{0}\" oninput=\"filterHealthFindingsRowsDebounced()\" />", WH(T("Bulgu, eleman veya ID ara...", "Search finding, element or ID...")))
                + "<select id=\"healthFindingCatSelect\" class=\"sev-select\" onchange=\"filterHealthFindingsRows()\">");
            // Each pair is an option value and its label. "ALL" and "ACTION_NEEDED" are not
            // category names. Every other value is written exactly as a category string would
            // appear in a row's data-cat attribute, and those categories are not translated.
            string[][] cats = new string[][]
            {
                new string[]{ "ALL", T("Tüm Bulgu Kategorileri", "All Finding Categories") },
                new string[]{ "ACTION_NEEDED", T("Yalnız Aksiyon Gerekenler", "Action Needed Only") },
                new string[]{ "Rooms & Spaces", "Rooms & Spaces" },
                new string[]{ "Views & Underlays", "Views & Underlays" },
                new string[]{ "Unplaced Views", "Unplaced Views" },
                new string[]{ "Walls & Geometry", "Walls & Geometry" },
                new string[]{ "Model Warnings", "Model Warnings" },
                new string[]{ "CAD Imports", "CAD Imports" },
                new string[]{ "In-Place Families", "In-Place Families" },
                new string[]{ "View Templates", "View Templates" },
                new string[]{ "Revit Links", "Revit Links" },
                new string[]{ "Documentation & Tags", "Documentation & Tags" }
            };
            foreach (var cat in cats)
            {
                sb.Append(string.Format("<option value=\"{0}\">{1}</option>", WH(cat[0]), WH(cat[1])));
            }
            sb.Append("</select></div></div><div style=\"overflow-x:auto;\"><table><thead><tr>");
            sb.Append(string.Format("<th>{0}</th><th>{1}</th><th>{2}</th><th>{3}</th><th>{4}</th>", WH(T("Önem", "Severity")), WH(T("Kategori", "Category")), WH(T("Eleman / Özet", "Element / Summary")), WH(T("Durum & Detay", "Status & Detail")), WH(T("İşlem", "Action"))));
            sb.Append("</tr></thead><tbody id=\"healthFindingsTableBody\">");
            // At most the first 120 findings are rendered, in their given order; the rest produce
            // no row and no notice.
            List<Dictionary<string, object>> findings = WDList(WGet(summary, "findings")).Take(120).ToList();
            // With no findings, a single row spans all five columns, so the table keeps its header
            // and shape.
            if (findings.Count == 0)
            {
                sb.Append(string.Format("<tr><td colspan=\"5\" class=\"mh-muted\" style=\"text-align:center;\">{0}</td></tr>", WH(T("Model sağlığı bulgusu kaydı bulunmadı.", "No model health findings recorded."))));
            }
            else
            {
                foreach (var f in findings)
                {
                    // needsAction decides three things in a row: the data-need flag, the badge
                    // class and the default severity text.
                    bool needsAction = WTruthy(WGet(f, "needs_action"));
                    // "Model Health" is the alternative given to WOr for the category. The
                    // category feeds the data-cat attribute, the category cell and the view-issue
                    // check.
                    string cat = WS(WOr(WGet(f, "category"), "Model Health"));
                    string st = WS(f, "status");
                    string d = WS(f, "detail");
                    // The severity text is upper-cased for display, but the badge colour comes
                    // from needsAction alone. A finding with severity "CRITICAL" and no
                    // needs_action flag still gets the sev-low class.
                    string sev = WS(WOr(WGet(f, "severity"), needsAction ? "HIGH" : "LOW")).ToUpperInvariant();
                    // Candidate IDs are offered in order: all_element_ids, then element_ids, then
                    // a one-item array holding element_id. The f["element_id"] indexer runs only
                    // after WTruthy has accepted WGet's value for that key. Entries are then
                    // filtered, turned into strings, emptied strings are dropped, and only the
                    // first 15 are kept.
                    List<string> row = WL(WOr(WGet(f, "all_element_ids"), WGet(f, "element_ids"), WTruthy(WGet(f, "element_id")) ? new object[] { f["element_id"] } : Array.Empty<object>()))
                        .Where(WTruthy).Select(WS).Where(s => s.Length > 0).Take(15).ToList();
                    string joined = string.Join(",", row);
                    // This is a case-insensitive substring test on the category. "Views &
                    // Underlays", "Unplaced Views" and "View Templates" all match, so each of them
                    // gets an Open View button.
                    bool isViewIssue = cat.IndexOf("View", StringComparison.OrdinalIgnoreCase) >= 0;
                    StringBuilder fBtns = new StringBuilder();
                    // A finding without usable IDs shows "-" in its action cell and gets no
                    // button.
                    if (!string.IsNullOrEmpty(joined))
                    {
                        fBtns.Append(string.Format("<button type=\"button\" class=\"action-btn primary\" style=\"flex:none;padding:3px 8px;margin-right:4px;\" onclick=\"triggerRevitAction('focus', '{0}', '')\">{1}</button>", WH(joined), WH(T("Odakla", "Focus"))));
                        if (isViewIssue)
                        {
                            // row has at least one entry here because joined is non-empty. Only
                            // the first ID is sent to open_view, while Focus gets the whole joined
                            // list.
                            fBtns.Append(string.Format("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;padding:3px 8px;\" onclick=\"triggerRevitAction('open_view', '{0}', '')\">{1}</button>", WH(row[0]), WH(T("Görünümü Aç", "Open View"))));
                        }
                    }
                    else
                    {
                        fBtns.Append("-");
                    }
                    // Placeholder {0} fills both the data-cat attribute and the visible category
                    // cell, so filtering matches on exactly the text shown. The em-dash separator
                    // appears only when both status and detail are non-empty. For example, status
                    // "Open" with an empty detail renders just "Open".
                    sb.Append(string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "<tr class=\"hf-row\" data-cat=\"{0}\" data-need=\"{1}\"><td><span class=\"badge {2}\">{3}</span></td><td>{0}</td><td><strong>{4}</strong></td><td>{5}{6}<span class=\"mh-muted\">{7}</span></td><td style=\"white-space:nowrap;\">{8}</td></tr>",
                        WH(cat),
                        needsAction ? "1" : "0",
                        needsAction ? "sev-high" : "sev-low",
                        WH(sev),
                        WH(WOr(WGet(f, "label"), "Element")),
                        WH(st),
                        (st.Length > 0 && d.Length > 0) ? " — " : "",
                        WH(d),
                        fBtns.ToString()));
                }
            }
            // This closes the findings table and its card, then the section opened at the top of
            // the method.
            sb.Append("</tbody></table></div></div>\n</section>\n");
        }

        /// <summary>
        /// Returns the HTML for the panels shown between the pillar card and the findings table.
        /// summary is read without a null check. preflightSummary, snapshotDiff, dryRunReport and
        /// historyEntries each get one before use, and a missing value hides or empties its panel.
        /// </summary>
        private static string BuildStudioHealthExtrasHtml(Dictionary<string, object> summary, Dictionary<string, object> preflightSummary, string preflightProfile, Dictionary<string, object> snapshotDiff, Dictionary<string, object> dryRunReport, IReadOnlyList<Dictionary<string, object>> historyEntries, bool isEn)
        {
            // Picks the English string when isEn is true and the Turkish one otherwise. Every
            // label here goes through this pair.
            string T(string tr, string en)
            {
                return isEn ? en : tr;
            }

            StringBuilder sb = new StringBuilder();
            // A null or blank profile becomes "standard_qa", and any other value is trimmed. For
            // example, " Strict_Documentation " becomes "Strict_Documentation", which still
            // selects strict_documentation below because that comparison ignores case.
            string profileStr = string.IsNullOrWhiteSpace(preflightProfile) ? "standard_qa" : preflightProfile.Trim();

            List<Dictionary<string, object>> eightAxis = WDList(WGet(summary, "eight_axis_health"));
            Dictionary<string, object> osp = WDict(WGet(summary, "open_sync_penalty"));
            // A null pre-flight summary is replaced by an empty dictionary. The later Count checks
            // then produce "-" as the score instead of reading into null.
            Dictionary<string, object> preflight = preflightSummary ?? new Dictionary<string, object>();
            List<Dictionary<string, object>> gates = WDList(WGet(preflight, "gates"));
            List<Dictionary<string, object>> tools = WDList(WGet(preflight, "tool_readiness"));
            // The eight-axis card is written only when there is at least one axis entry or a
            // non-empty open/sync penalty dictionary. Either one alone is enough.
            if (eightAxis.Count > 0 || osp.Count > 0)
            {
                sb.Append("<div class=\"mh-card\"><div class=\"mh-card-head\"><span class=\"mh-card-title\">" + WH(T("8 Eksenli Model Hijyeni & Performans Tahmini (HLT-01..HLT-08)", "8-Axis Model Hygiene & Performance Estimate (HLT-01..HLT-08)")) + "</span>");
                if (osp.Count > 0)
                {
                    // All four timing and size values print with one decimal under
                    // InvariantCulture. The recoverable time is shown with a leading minus in
                    // green, for example "-12.5 s".
                    sb.Append(string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "<span class=\"mh-muted\" style=\"font-size:11.5px;\">{0}: <strong>{1:0.0} MB</strong> &bull; {2}: <strong>{3:0.0} s</strong> &bull; Sync: <strong>{4:0.0} s</strong> &bull; {5}: <strong style=\"color:#059669;\">-{6:0.0} s</strong></span>",
                        WH(T("Dosya", "File")), WN(osp, "file_size_mb"), WH(T("Açılış", "Open")), WN(osp, "estimated_open_seconds"), WN(osp, "estimated_sync_seconds"), WH(T("Kazanım", "Recoverable")), WN(osp, "recoverable_seconds_after_cleanup")));
                }
                sb.Append("</div>");
                if (eightAxis.Count > 0)
                {
                    sb.Append("<div class=\"mh-axis-grid\">");
                    foreach (var ax in eightAxis)
                    {
                        string code = WS(WGet(ax, "code"));
                        // A missing status counts as PASS. Once upper-cased, anything other than
                        // PASS or WARN, such as "FAIL" or "ERROR", gets the is-fail class.
                        string st = WS(WOr(WGet(ax, "status"), "PASS")).ToUpperInvariant();
                        string cls = st == "PASS" ? "is-pass" : (st == "WARN" ? "is-warn" : "is-fail");
                        string idsRaw = WS(WGet(ax, "ids"));
                        // ids is run through WH once here and the result is placed directly into
                        // both the Focus and Isolate handlers below, so those calls do not wrap it
                        // again.
                        string ids = WH(idsRaw);
                        string viewId = WH(WS(WGet(ax, "open_view_id")));
                        // The casts to int drop the fraction, so 2.9 becomes 2. A count between 0
                        // and 1 therefore hides the HLT-04 and HLT-06 buttons below.
                        int unplacedCount = (int)WN(ax, "unplaced_count");
                        int underlayCount = (int)WN(ax, "underlay_count");

                        sb.Append(string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "<div class=\"mh-axis-card {0}\"><div class=\"mh-axis-top\"><span>{1} &bull; {2}</span><span>{3}</span></div><div class=\"mh-axis-val\">{4}</div>",
                            cls, WH(code), WH(WS(WGet(ax, "axis"))), WH(st), WH(WS(WGet(ax, "value")))));

                        StringBuilder aBtns = new StringBuilder();
                        // The axis-specific buttons key on exact, case-sensitive codes, so
                        // "hlt-01" gets no Inspect Groups button. This one switches the page
                        // section to groups rather than calling into the model.
                        if (string.Equals(code, "HLT-01", StringComparison.Ordinal))
                        {
                            aBtns.Append(string.Format("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;padding:2px 7px;font-size:10.5px;\" onclick=\"setWorkspaceSection('groups')\">{0}</button>", WH(T("Grupları İncele", "Inspect Groups"))));
                        }
                        // Any axis that carries an open_view_id gets Open View, whatever its code.
                        if (!string.IsNullOrEmpty(viewId))
                        {
                            aBtns.Append(string.Format("<button type=\"button\" class=\"action-btn primary\" style=\"flex:none;padding:2px 7px;font-size:10.5px;\" onclick=\"triggerRevitAction('open_view', '{0}', '')\">{1}</button>", viewId, WH(T("Görünümü Aç", "Open View"))));
                        }
                        // Delete Unplaced needs both code HLT-04 and an unplaced count of at least
                        // 1 after truncation.
                        if (string.Equals(code, "HLT-04", StringComparison.Ordinal) && unplacedCount > 0)
                        {
                            aBtns.Append(string.Format("<button type=\"button\" class=\"action-btn success\" style=\"flex:none;padding:2px 7px;font-size:10.5px;\" onclick=\"triggerRevitAction('delete_unplaced_rooms', '', '')\">{0}</button>", WH(T("Yerleşmemişleri Sil", "Delete Unplaced"))));
                        }
                        // Clear Underlays needs both code HLT-06 and an underlay count of at least
                        // 1 after truncation.
                        if (string.Equals(code, "HLT-06", StringComparison.Ordinal) && underlayCount > 0)
                        {
                            aBtns.Append(string.Format("<button type=\"button\" class=\"action-btn success\" style=\"flex:none;padding:2px 7px;font-size:10.5px;\" onclick=\"triggerRevitAction('remediate_underlays', '', '')\">{0}</button>", WH(T("Altlıkları Temizle", "Clear Underlays"))));
                        }
                        if (!string.IsNullOrEmpty(ids))
                        {
                            aBtns.Append(string.Format("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;padding:2px 7px;font-size:10.5px;\" onclick=\"triggerRevitAction('focus', '{0}', '')\">{1}</button>", ids, WH(T("Odakla", "Focus"))));
                            aBtns.Append(string.Format("<button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;padding:2px 7px;font-size:10.5px;\" onclick=\"triggerRevitAction('isolate', '{0}', '')\">{1}</button>", ids, WH(T("İzole Et", "Isolate"))));
                        }

                        // The button row is added only when at least one button was produced, so
                        // an axis without IDs or a special code ends right after its value line.
                        if (aBtns.Length > 0)
                        {
                            sb.Append("<div class=\"mh-axis-btns\">").Append(aBtns).Append("</div>");
                        }
                        sb.Append("</div>");
                    }
                    sb.Append("</div>");
                }
                sb.Append("</div>\n");
            }

            sb.Append("<div id=\"preflightPanel\" class=\"mh-card\"><div class=\"mh-card-head\">");
            // The score text reads "overall_score/100 (readiness_grade)", for example "78/100
            // (B)". It falls back to "-" when the pre-flight dictionary is empty.
            string pfGrade = preflight.Count > 0 ? (WH(WS(WGet(preflight, "overall_score")) + "/100 (" + WS(WGet(preflight, "readiness_grade")) + ")")) : "-";
            sb.Append(string.Format("<span class=\"mh-card-title\">{0} — {1}: {2}</span>", WH(T("Pre-Flight Kalite Kapısı & İş Akışı Hazırlığı", "Pre-Flight Quality Gates & Workflow Readiness")), WH(T("Puan", "Score")), pfGrade));
            sb.Append("<div style=\"display:flex;align-items:center;gap:6px;flex-wrap:wrap;\">" +
                      string.Format("<label for=\"preflightProfileSelect\" class=\"mh-muted\" style=\"font-size:11.5px;font-weight:700;\">{0}:</label>", WH(T("Pre-Flight Profili", "Pre-Flight Profile"))));
            // Choosing a profile sends the option's value as the third argument of
            // set_preflight_profile, with no element IDs.
            sb.Append("<select id=\"preflightProfileSelect\" class=\"sev-select\" style=\"padding:4px 8px;\" onchange=\"triggerRevitAction('set_preflight_profile', '', this.value)\">");
            string[][] profs = new string[][]
            {
                new string[]{ "standard_qa", T("Standart QA (Genel Proje)", "Standard QA (General)") },
                new string[]{ "strict_documentation", T("Sıkı Dokümantasyon (İhale / Teslim)", "Strict Documentation (Submittal)") },
                new string[]{ "coordination_geometry", T("Koordinasyon & Geometri", "Coordination & Geometry") }
            };
            foreach (var pr in profs)
            {
                // At most one option gets the selected attribute. A profile that matches none of
                // the three values leaves every option unselected.
                string sel = string.Equals(profileStr, pr[0], StringComparison.OrdinalIgnoreCase) ? " selected=\"selected\"" : "";
                sb.Append(string.Format("<option value=\"{0}\"{1}>{2}</option>", WH(pr[0]), sel, WH(pr[1])));
            }
            sb.Append("</select></div></div>");

            if (gates.Count > 0)
            {
                sb.Append("<div style=\"overflow-x:auto;\"><table style=\"margin-bottom:8px;\"><thead><tr>" +
                          string.Format("<th>{0}</th><th>{1}</th><th>{2}</th><th>{3}</th><th>{4}</th>", WH(T("Pre-Flight Kapısı", "Gate")), WH(T("Durum", "Status")), WH(T("Etkilenen", "Affected")), WH(T("Önerilen Aksiyon", "Recommended Action")), WH(T("İşlem", "Action"))) +
                          "</tr></thead><tbody>");
                foreach (var g in gates)
                {
                    // A missing gate status counts as PASS. The status is compared exactly as
                    // given, without upper-casing: "PASS" gets sev-low, "WARN" gets sev-medium,
                    // and any other text gets sev-critical.
                    string gSt = WS(WOr(WGet(g, "status"), "PASS"));
                    // Each gate passes on at most its first 25 non-empty IDs, joined by commas.
                    string ids = string.Join(",", WL(WGet(g, "element_ids")).Select(WS).Where(x => x.Length > 0).Take(25));
                    string btns = string.IsNullOrEmpty(ids) ? "-" :
                        ("<a class=\"action-btn primary\" style=\"display:inline-flex;flex:none;padding:3px 7px;margin-right:3px;\" href=\"revit://veltavex?cmd=focus&amp;ids=" + WH(ids) + "\" onclick=\"return triggerRevitAction('focus', '" + WH(ids) + "', '')\">" + WH(T("Odakla", "Focus")) + "</a>" +
                         "<a class=\"action-btn secondary\" style=\"display:inline-flex;flex:none;padding:3px 7px;\" href=\"revit://veltavex?cmd=isolate&amp;ids=" + WH(ids) + "\" onclick=\"return triggerRevitAction('isolate', '" + WH(ids) + "', '')\">" + WH(T("İzole", "Isolate")) + "</a>");
                    sb.Append(string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "<tr><td><strong>{0}</strong></td><td><span class=\"badge {1}\">{2}</span></td><td>{3}</td><td class=\"mh-muted\" style=\"font-size:11.5px;\">{4}</td><td style=\"white-space:nowrap;\">{5}</td></tr>",
                        WH(WS(WGet(g, "title"))),
                        gSt == "PASS" ? "sev-low" : (gSt == "WARN" ? "sev-medium" : "sev-critical"),
                        WH(gSt),
                        (int)WN(g, "affected_count"),
                        WH(WS(WGet(g, "remediation"))),
                        btns));
                }
                sb.Append("</tbody></table></div>");
            }

            if (tools.Count > 0)
            {
                sb.Append(string.Format("<div style=\"display:flex;gap:8px;flex-wrap:wrap;align-items:center;\"><span class=\"mh-muted\" style=\"font-size:11.5px;font-weight:700;\">{0}:</span>", WH(T("Araç Hazırlık Durumu", "Tool Readiness"))));
                foreach (var tl in tools)
                {
                    string tst = WS(WGet(tl, "status"));
                    // The tool status is matched by substring, ignoring case, and BLOCK is checked
                    // before WARN. For example, "BLOCKED (WARN)" gives sev-critical, "warning"
                    // gives sev-high and "READY" gives sev-low.
                    string cls = tst.IndexOf("BLOCK", StringComparison.OrdinalIgnoreCase) >= 0 ? "sev-critical" : (tst.IndexOf("WARN", StringComparison.OrdinalIgnoreCase) >= 0 ? "sev-high" : "sev-low");
                    sb.Append(string.Format("<span class=\"badge {0}\">{1}: {2}</span>", cls, WH(WS(WGet(tl, "workflow"))), WH(tst)));
                }
                sb.Append("</div>");
            }
            sb.Append("</div>\n");

            // The snapshot panel is shown as flex when either a diff or any history exists, and is
            // hidden otherwise. It is still written, along with its text span.
            bool hasSnapDiff = snapshotDiff != null && snapshotDiff.Count > 0;
            bool hasHistory = historyEntries != null && historyEntries.Count > 0;
            string snapDisp = (hasSnapDiff || hasHistory) ? "flex" : "none";
            // finNewCount stays 0 without a diff. It controls both the "New" figure in the text
            // and whether the filter button appears.
            int finNewCount = hasSnapDiff ? (int)WN(snapshotDiff, "new_count") : 0;
            // With a diff, the text is summary_tr followed by the resolved, new and persistent
            // counts. With only history it is a prompt to take a snapshot, and with neither it is
            // empty.
            string snapText = hasSnapDiff ? (WH(WS(WGet(snapshotDiff, "summary_tr"))) + string.Format(System.Globalization.CultureInfo.InvariantCulture, " ({0}: {1} | {2}: {3} | {4}: {5})", T("Çözülen", "Resolved"), (int)WN(snapshotDiff, "resolved_count"), T("Yeni", "New"), finNewCount, T("Süren", "Persistent"), (int)WN(snapshotDiff, "persistent_count"))) :
                               (hasHistory ? WH(T("Kalıcı tarama geçmişi yüklendi. Yeni snapshot ile fark analizi üretebilirsiniz.", "Persistent scan history loaded. Take a snapshot to compute diff.")) : "");
            // The sparkline is requested only when history exists, with 320 and 74 passed as its
            // width and height arguments.
            string trendSpark = hasHistory ? RenderWarningTrendSparklineSvg(historyEntries, isEn, 320, 74) : "";
            sb.Append(string.Format("<div id=\"snapshotDiffPanel\" class=\"mh-snap-card\" style=\"display:{0};\"><div><strong>{1}:</strong> <span id=\"snapshotDiffText\">{2}</span>", snapDisp, WH(T("Snapshot & Tarihçe Trendi", "Snapshot & Trend History")), snapText));
            // The button label repeats the new-warning count, for example "Filter New Warnings
            // (4)".
            if (finNewCount > 0)
            {
                sb.Append(string.Format(" <button type=\"button\" class=\"action-btn secondary\" style=\"flex:none;padding:3px 9px;margin-left:6px;\" onclick=\"filterOnlyNewWarnings()\">{0} ({1})</button>", WH(T("Yeni Uyarıları Filtrele", "Filter New Warnings")), finNewCount));
            }
            sb.Append("</div>").Append(trendSpark).Append("</div>\n");

            // Without a report there are no steps, so the table is skipped. The host div is still
            // written.
            List<Dictionary<string, object>> dryRunSteps = dryRunReport != null ? WDList(WGet(dryRunReport, "steps")) : new List<Dictionary<string, object>>();
            // The dry-run panel is hidden when the report is null or empty. Its summary and steps
            // containers are still written so they can be found by ID.
            string ddStr = (dryRunReport != null && dryRunReport.Count > 0) ? "block" : "none";
            sb.Append(string.Format("<div id=\"dryRunPreviewPanel\" class=\"mh-dryrun-card\" style=\"display:{0};\">", ddStr));
            sb.Append(string.Format("<div style=\"font-size:12.5px;font-weight:700;margin-bottom:6px;\">{0}</div>", WH(T("Dry-Run Onarım Simülasyonu (Salt Okunur Önizleme — Model Değiştirilmedi)", "Dry-Run Remediation Simulation (Read-Only Preview — No Model Changes)"))));
            sb.Append(string.Format("<div id=\"dryRunSummaryText\" class=\"mh-muted\" style=\"font-size:12px;margin-bottom:8px;\">{0}</div>", (dryRunReport != null) ? WH(WS(WGet(dryRunReport, "summary"))) : ""));
            sb.Append("<div id=\"dryRunStepsHost\">");
            if (dryRunSteps.Count > 0)
            {
                List<string> allDryRunIds = new List<string>();
                sb.Append("<table><thead><tr>" +
                          string.Format("<th>{0}</th><th>{1}</th><th>{2}</th><th>{3}</th><th>{4}</th>", WH(T("Kaynak", "Source")), WH(T("Onarım Adımı", "Remediation Step")), WH(T("Hedef Sayısı", "Target Count")), WH(T("Örnek Element ID", "Sample Element IDs")), WH(T("İşlem", "Action"))) +
                          "</tr></thead><tbody>");
                foreach (var s in dryRunSteps)
                {
                    // IDs come from element_ids first. Only when that yields nothing is sample_ids
                    // split on commas and trimmed, so "101, 102,,103" becomes 101, 102 and 103.
                    List<string> sIds = WL(WGet(s, "element_ids")).Select(WS).Where(x => x.Length > 0).ToList();
                    if (sIds.Count == 0)
                    {
                        sIds = WS(WGet(s, "sample_ids")).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                    }
                    // IDs from all steps are merged into one list in order of first appearance,
                    // using ordinal comparison. An ID shared by two steps is therefore listed
                    // once.
                    foreach (string sid in sIds)
                    {
                        if (!allDryRunIds.Contains(sid, StringComparer.Ordinal))
                        {
                            allDryRunIds.Add(sid);
                        }
                    }
                    string sJoined = string.Join(",", sIds);
                    // A step's Focus button sends all of its IDs, with none of the caps used for
                    // findings (15) or gates (25).
                    string sBtns = string.IsNullOrEmpty(sJoined) ? "-" : string.Format(System.Globalization.CultureInfo.InvariantCulture, "<button type=\"button\" class=\"action-btn primary\" style=\"flex:none;padding:3px 8px;font-size:11px;\" onclick=\"triggerRevitAction('focus','{0}','')\">{1}</button>", WH(sJoined), WH(T("Odakla", "Focus")));
                    // The sample column shows the raw sample_ids text, even when the button's IDs
                    // came from element_ids.
                    sb.Append(string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "<tr><td>{0}</td><td><strong>{1}</strong></td><td>{2}</td><td><code>{3}</code></td><td>{4}</td></tr>",
                        WH(WS(WGet(s, "source"))), WH(WS(WGet(s, "title"))), (int)WN(s, "count"), WH(WS(WGet(s, "sample_ids"))), sBtns));
                }
                sb.Append("</tbody></table>");
                // The apply button appears only when at least one ID was collected. It passes at
                // most the first 150 merged IDs to autoremediate, and its label prints
                // allDryRunIds.Count.
                if (allDryRunIds.Count > 0)
                {
                    sb.Append(string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "<div style=\"margin-top:10px;display:flex;justify-content:flex-end;\"><button type=\"button\" class=\"action-btn success\" style=\"flex:none;padding:6px 14px;\" onclick=\"triggerRevitAction('autoremediate','{0}','')\">{1} ({2})</button></div>",
                        WH(string.Join(",", allDryRunIds.Take(150))), WH(T("İncelenen Onarımı Uygula", "Apply Reviewed Remediation")), allDryRunIds.Count));
                }
            }
            sb.Append("</div></div>\n");
            return sb.ToString();
        }
    }
}
