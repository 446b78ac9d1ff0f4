/*
 * Builds a dry-run impact summary for a batch of room finish rows and renders it, together with
 * the rows themselves, as a standalone bilingual HTML report. ComputeDryRunImpact walks loosely
 * typed dictionaries, classifies each row through FinishSelectionRules, and gathers per-category
 * counts, affected element and room sets, and element ids that received differing finishes.
 * RenderExecutiveHtml either uses an impact dictionary it is given or calls ComputeDryRunImpact on
 * the snapshot's "rows", then writes header, KPI cards, warnings, category table and row table
 * into one StringBuilder. The private helpers read values by a primary key with a fallback key and
 * HTML-escape every piece of text.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.ChangeFinishes;

/// <summary>
/// Holds no state; every method works only on its arguments, and the "lang" value switches all
/// user-facing text between Turkish and English.
/// </summary>
public static class ChangeFinishesReportHtml
{
    /// <summary>
    /// Classifies every row, counts the outcomes overall and per category, and decides whether
    /// applying is allowed. The result is a dictionary keyed with the same names
    /// RenderExecutiveHtml reads back, so those keys must stay in step with it.
    /// </summary>
    public static Dictionary<string, object?> ComputeDryRunImpact(
        IEnumerable<IDictionary<string, object?>> finishRows,
        bool scheduleMappingValid = true,
        bool manualMode = false,
        string lang = "tr")
    {
        bool isEn = IsEnglish(lang);
        // A null sequence becomes empty and null rows are dropped, so every later count is over
        // non-null rows only.
        var rows = (finishRows ?? Array.Empty<IDictionary<string, object?>>()).Where(r => r != null).ToList();

        int changed = 0;
        int unresolved = 0;
        int unchanged = 0;
        var affectedElementIds = new HashSet<string>(StringComparer.Ordinal);
        var affectedRooms = new HashSet<string>(StringComparer.Ordinal);
        
        // Remembers the last non-empty selected finish seen for each element id, so a later row
        // can be compared against it.
        var elementTarget = new Dictionary<string, string>(StringComparer.Ordinal);
        // The list keeps first-seen order for reporting, while the set beside it stops an element
        // from being listed twice.
        var conflictIds = new List<string>();
        var conflictSeen = new HashSet<string>(StringComparer.Ordinal);
        var changes = new List<Dictionary<string, object?>>();
        
        // Seeding the four categories means the breakdown loop below can index them directly
        // without a missing-key exception, and each appears even with zero rows.
        var categoryStats = new Dictionary<string, (int Total, int Changed, int Unresolved, int Unchanged)>(StringComparer.Ordinal)
        {
            ["Wall"] = (0, 0, 0, 0),
            ["Skirting"] = (0, 0, 0, 0),
            ["Floor"] = (0, 0, 0, 0),
            ["Ceiling"] = (0, 0, 0, 0),
        };

        foreach (var row in rows)
        {
            // Each field is read under a long key first and a short key second, so rows in either
            // naming style are accepted.
            string cat = NormalizeCategory(ReadText(row, "category", "cat", "Wall"));
            string lvl = ReadText(row, "level_name", "lvl", "");
            string rnum = ReadText(row, "room_number", "rnum", "");
            string rname = ReadText(row, "room_name", "rname", "");
            string rid = ReadText(row, "room_id", "rid", "");
            string dept = ReadText(row, "dept", "department", "");
            string cur = ReadText(row, "current_type", "cur", "");
            string code = ReadText(row, "schedule_code", "code", "");
            // The schedule code has a third spelling, "sc", tried only when both earlier keys gave
            // empty text.
            if (code.Length == 0) code = ReadText(row, "sc", "", "");
            
            // Unlike ReadText, a present "selected_finish" key wins even when its value is null or
            // empty, and "sel" is then never consulted.
            string sel = row.ContainsKey("selected_finish")
                ? TurkishText.ToUnicode(row["selected_finish"], trimEnds: true)
                : ReadText(row, "sel", "", "");

            // When no list is found, a single "element_id"/"eid" value is used, so a row carries
            // zero or one id in that case.
            var eids = ExtractStringList(row, "element_ids", "eids");
            if (eids.Count == 0)
            {
                string single = ReadText(row, "element_id", "eid", "");
                if (single.Length > 0) eids.Add(single);
            }

            // The status strings compared below are the only two that count as unresolved or
            // changing; any other returned value is counted as unchanged.
            string status = Veltavex.Shared.Revit.FinishSelectionRules.ComputeFinishRowStatus(cur, code, sel);
            
            // A category outside the four seeded keys starts at zero and is stored at the end of
            // the loop. It still counts toward the overall totals but never appears in the
            // breakdown, which lists only the four fixed categories.
            if (!categoryStats.TryGetValue(cat, out var stat)) stat = (0, 0, 0, 0);
            stat.Total++;

            if (status == "Unresolved Code")
            {
                unresolved++;
                stat.Unresolved++;
            }
            else if (status == "Will Change")
            {
                changed++;
                stat.Changed++;
                // Element ids are collected into a set, so an element shared by several changing
                // rows is counted once.
                foreach (var eid in eids)
                {
                    if (eid.Length > 0) affectedElementIds.Add(eid);
                }
                // Without a room id the room is identified by number and name. For example, "101"
                // and "Lobby" give "101|Lobby", so two rows for that room count as one affected
                // room.
                string roomKey = rid.Length > 0 ? rid : (rnum + "|" + rname);
                if (roomKey.Length > 0) affectedRooms.Add(roomKey);

                changes.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["rk"] = ReadText(row, "rk", "row_key", ""),
                    ["lvl"] = lvl,
                    ["rnum"] = rnum,
                    ["rname"] = rname,
                    ["rid"] = rid,
                    ["dept"] = dept,
                    ["cat"] = cat,
                    ["cur"] = cur,
                    ["code"] = code,
                    ["sel"] = sel,
                    ["element_count"] = Math.Max(1, eids.Count),
                    ["element_ids"] = eids
                });
            }
            else
            {
                unchanged++;
                stat.Unchanged++;
            }
            
            // The tuple is a value type, so the incremented copy must be written back or the
            // counts would be lost.
            categoryStats[cat] = stat;

            // Conflict detection runs for rows of every status, not only changing ones, as long as
            // the row names a target finish.
            if (sel.Length > 0)
            {
                foreach (var eid in eids)
                {
                    if (eid.Length == 0) continue;
                    // A conflict is an element that gets a different finish from an earlier row.
                    // For example, E1 with "Tile" in one row and "Paint" in a later one is
                    // recorded once, and its target becomes "Paint".
                    if (elementTarget.TryGetValue(eid, out string? prev) && !string.Equals(prev, sel, StringComparison.Ordinal))
                    {
                        if (conflictSeen.Add(eid)) conflictIds.Add(eid);
                    }
                    elementTarget[eid] = sel;
                }
            }
        }

        // Readiness is the share of rows with a resolved code, rounded to one decimal. For
        // example, 8 rows with 1 unresolved give 100 × 7 / 8 = 87.5, and no rows gives 100.
        double readiness = rows.Count == 0
            ? 100.0
            : PyText.Round(100.0 * (rows.Count - unresolved) / rows.Count, 1);

        var reasons = new List<string>();
        // Manual mode suppresses the mapping warning, because without a schedule there is no
        // mapping to go stale.
        if (!scheduleMappingValid && !manualMode)
            reasons.Add(isEn ? "Schedule or column mapping changed. Run Check Materials before applying." : "Schedule veya sütun eşleştirmesi değişti. Uygulamadan önce Malzemeleri Kontrol Et çalıştırın.");
        if (unresolved > 0)
            reasons.Add(isEn ? $"{unresolved} finish group(s) have unresolved schedule codes and require explicit type selection." : $"{unresolved} kaplama grubunda eşleşmeyen schedule kodu var; açık tip seçimi gerekiyor.");
        if (conflictIds.Count > 0)
            reasons.Add(isEn ? $"{conflictIds.Count} shared Revit element(s) received conflicting finish types across adjacent rooms." : $"{conflictIds.Count} paylaşılan Revit elemanına komşu mahallerden çakışan kaplama tipi atandı.");
        // This informational reason is added only when no blocking reason exists, so it never
        // appears next to a real problem.
        if (changed == 0 && reasons.Count == 0)
            reasons.Add(isEn ? "No pending finish type changes found." : "Bekleyen kaplama tipi değişikliği bulunamadı.");

        // Applying needs at least one change, no unresolved codes, no conflicts, and either a
        // valid mapping or manual mode. These are the same conditions that produced the reasons
        // above.
        bool canApply = changed > 0 && unresolved == 0 && conflictIds.Count == 0 && (scheduleMappingValid || manualMode);

        var breakdown = new List<Dictionary<string, object?>>();
        foreach (var cat in new[] { "Wall", "Skirting", "Floor", "Ceiling" })
        {
            var stat = categoryStats[cat];
            // Category readiness uses the same formula as the overall figure. For example, 4 floor
            // rows with 1 unresolved give 75.
            double catReadiness = stat.Total == 0
                ? 100.0
                : PyText.Round(100.0 * (stat.Total - stat.Unresolved) / stat.Total, 1);

            breakdown.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["category"] = cat,
                ["total"] = stat.Total,
                ["changed"] = stat.Changed,
                ["unresolved"] = stat.Unresolved,
                ["unchanged"] = stat.Unchanged,
                ["readiness_pct"] = catReadiness
            });
        }

        // The distinct id count is preferred. If no changing row carried ids, every planned change
        // has an element_count of 1, so three such rows report 3 affected elements.
        int affectedElementCount = affectedElementIds.Count > 0 ? affectedElementIds.Count : changes.Sum(c => Convert.ToInt32(c["element_count"], CultureInfo.InvariantCulture));

        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["total_rows"] = rows.Count,
            ["changed_rows"] = changed,
            ["unresolved_rows"] = unresolved,
            ["unchanged_rows"] = unchanged,
            ["affected_elements"] = affectedElementCount,
            ["affected_rooms"] = affectedRooms.Count,
            ["conflict_count"] = conflictIds.Count,
            ["conflicting_element_ids"] = conflictIds,
            ["readiness_pct"] = readiness,
            ["schedule_mapping_valid"] = scheduleMappingValid,
            ["manual_mode"] = manualMode,
            ["can_apply"] = canApply,
            ["blocking_reasons"] = reasons,
            ["category_breakdown"] = breakdown,
            ["planned_changes"] = changes
        };
    }

    /// <summary>
    /// Renders the full report as one HTML string. Dynamic text passes through EscapeValue or
    /// EscapeHtml, and only fixed markup and locally formatted numbers are appended raw. The impact
    /// figures come from dryRunImpact when given, otherwise they are computed here from the
    /// snapshot.
    /// </summary>
    public static string RenderExecutiveHtml(
        IDictionary<string, object?>? state,
        string modelTitle = "Revit BIM Model",
        IDictionary<string, object?>? dryRunImpact = null,
        string lang = "tr")
    {
        // A null state renders an empty report rather than throwing.
        var snapshot = state ?? new Dictionary<string, object?>(StringComparer.Ordinal);
        bool isEn = IsEnglish(lang);
        string Tr(string tr, string en) => isEn ? en : tr;
        string langCode = isEn ? "en" : "tr";

        var rows = ExtractDictList(snapshot, "rows");
        // The mapping counts as valid unless the snapshot holds the boolean false; a missing key
        // or a non-bool value is treated as valid.
        bool mappingValid = !snapshot.TryGetValue("schedule_mapping_valid", out var mv) || mv is not bool mb || mb;
        string activeSchedule = ReadText(snapshot, "selected_schedule_name", "schedule_name", "");
        // Manual mode is inferred from the absence of a schedule name, and the same flag gates the
        // mapping warning further down.
        bool manualMode = string.IsNullOrWhiteSpace(activeSchedule);

        // A supplied impact is copied into an ordinal dictionary; otherwise it is computed in the
        // report's language so its reasons match the page. A supplied impact keeps whatever
        // language it was built in.
        var impact = dryRunImpact != null
            ? new Dictionary<string, object?>(dryRunImpact, StringComparer.Ordinal)
            : ComputeDryRunImpact(rows.Cast<IDictionary<string, object?>>(), mappingValid, manualMode, langCode);

        // Each figure falls back to a default when the key is missing, is a bool or cannot
        // convert. Total falls back to the row count.
        int total = ToInt(impact, "total_rows", rows.Count);
        int changed = ToInt(impact, "changed_rows", 0);
        int unresolved = ToInt(impact, "unresolved_rows", 0);
        int unchanged = ToInt(impact, "unchanged_rows", 0);
        int affectedElems = ToInt(impact, "affected_elements", 0);
        int affectedRooms = ToInt(impact, "affected_rooms", 0);
        int conflicts = ToInt(impact, "conflict_count", 0);
        double readiness = ToDouble(impact, "readiness_pct", 100.0);

        string modelEsc = string.IsNullOrWhiteSpace(modelTitle) ? "Revit BIM Model" : modelTitle.Trim();
        string scheduleEsc = string.IsNullOrWhiteSpace(activeSchedule) ? Tr("Manuel Kaplama Düzenleme Modu", "Manual Finish Editing Mode") : activeSchedule;

        // Column parameter names come from an optional "columns" dictionary. Each missing one
        // shows a default label in the header pills.
        var cols = snapshot.TryGetValue("columns", out var c) && c is IDictionary<string, object?> d ? d : new Dictionary<string, object?>(StringComparer.Ordinal);
        string roomCol = ReadText(cols, "room_name_param", "", "Name");
        string wallCol = ReadText(cols, "wall_code_param", "", "Duvar Tipi Kodu");
        string floorCol = ReadText(cols, "floor_code_param", "", "Döşeme Tipi Kodu");
        string ceilCol = ReadText(cols, "ceiling_code_param", "", "Tavan Tipi Kodu");
        string baseCol = ReadText(cols, "base_code_param", "", "Base Finish");

        var breakdown = ExtractDictList(impact, "category_breakdown");
        var conflictElements = ExtractStringList(impact, "conflicting_element_ids", "");
        var blockingReasons = ExtractStringList(impact, "blocking_reasons", "");

        var sb = new StringBuilder(8192);
        // The dark palette overrides the CSS variables when the root element has the prm-dark
        // class or data-theme='dark'. Nothing in this method sets either, so the page renders
        // light unless its host adds one.
        sb.Append("<!DOCTYPE html><html lang='").Append(langCode).Append("'><head><meta charset='utf-8' />")
          .Append("<title>").Append(EscapeValue(modelEsc)).Append(" — ").Append(EscapeValue(Tr("Mahal Kaplama Güncelleme Yönetici Raporu", "Change Room Finishes Executive Report"))).Append("</title>")
          .Append("<style>")
          .Append(":root{--bg:#F4F7FB;--card:#FFFFFF;--alt:#F8FAFC;--ink:#0F172A;--muted:#475569;--line:#DCE3EC;--brand:#1D4ED8;--good:#047857;--warn:#B45309;--bad:#B91C1C;}")
          .Append("html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--card:#111927;--alt:#172235;--ink:#F8FAFC;--muted:#CBD5E1;--line:#263449;--brand:#60A5FA;--good:#34D399;--warn:#FBBF24;--bad:#F87171;}")
          .Append("*{box-sizing:border-box}body{font:13px/1.45 'Segoe UI',system-ui,sans-serif;margin:0;padding:24px;color:var(--ink);background:var(--bg);}")
          .Append(".rpt-wrap{max-width:1280px;margin:0 auto;}")
          .Append(".rpt-hero{display:flex;align-items:center;justify-content:space-between;gap:18px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1763AB 100%);color:#fff;padding:20px 24px;border-radius:14px;margin-bottom:16px;}")
          .Append(".rpt-hero h1{margin:0 0 6px 0;font-size:20px;color:#fff;}.rpt-hero p{margin:0;color:#CBD5E1;font-size:12.5px;}")
          .Append(".rpt-pills{display:flex;flex-wrap:wrap;gap:6px;margin-top:10px;}")
          .Append(".rpt-pill{display:inline-flex;align-items:center;padding:3px 10px;border-radius:999px;font-size:11px;font-weight:700;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.22);}")
          .Append(".rpt-score-box{text-align:right;min-width:130px;padding:10px 14px;border-radius:10px;background:rgba(255,255,255,0.10);border:1px solid rgba(255,255,255,0.20);}")
          .Append(".rpt-score-val{font-size:26px;font-weight:800;line-height:1.1;color:#fff;}.rpt-score-lbl{font-size:10.5px;text-transform:uppercase;letter-spacing:0.4px;color:#DBEAFE;margin-top:3px;}")
          .Append(".rpt-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(170px,1fr));gap:11px;margin-bottom:16px;}")
          .Append(".rpt-kpi{background:var(--card);border:1px solid var(--line);border-top:3px solid var(--brand);border-radius:10px;padding:12px 14px;break-inside:avoid;}")
          .Append(".rpt-kpi.good{border-top-color:var(--good);}.rpt-kpi.warn{border-top-color:var(--warn);}.rpt-kpi.bad{border-top-color:var(--bad);}")
          .Append(".rpt-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.4px;color:var(--muted);}")
          .Append(".rpt-kpi-val{font-size:22px;font-weight:800;margin-top:4px;color:var(--ink);}")
          .Append(".rpt-section{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:15px 18px;margin-bottom:16px;break-inside:avoid;}")
          .Append(".rpt-section h2{margin:0 0 10px 0;font-size:14.5px;color:var(--brand);}")
          .Append("table{border-collapse:collapse;width:100%;font-size:12px;}")
          .Append("th{background:var(--alt);color:var(--ink);font-size:11px;text-transform:uppercase;text-align:left;padding:8px 10px;border-bottom:1px solid var(--line);}")
          .Append("td{padding:8px 10px;border-bottom:1px solid var(--line);vertical-align:top;word-break:break-word;}")
          .Append(".bar-track{height:7px;background:var(--alt);border-radius:999px;overflow:hidden;border:1px solid var(--line);min-width:100px;}")
          .Append(".bar-fill{height:100%;background:var(--brand);border-radius:999px;}")
          .Append(".badge{display:inline-block;padding:2px 8px;border-radius:999px;font-size:10.5px;font-weight:700;}")
          .Append(".b-chg{background:#DBEAFE;color:#1E40AF;}.b-ok{background:#DCFCE7;color:#166534;}.b-err{background:#FEE2E2;color:#991B1B;}")
          .Append(".alert-box{padding:10px 14px;border-radius:8px;margin-bottom:12px;font-size:12px;background:#FEF2F2;border:1px solid #FCA5A5;color:#991B1B;}")
          .Append("html.prm-dark .b-chg,html[data-theme='dark'] .b-chg{background:#172554;color:#93C5FD;}")
          .Append("html.prm-dark .b-ok,html[data-theme='dark'] .b-ok{background:rgba(16,185,129,0.2);color:#6EE7B7;}")
          .Append("html.prm-dark .b-err,html[data-theme='dark'] .b-err{background:rgba(239,68,68,0.2);color:#FCA5A5;}")
          .Append("html.prm-dark .alert-box,html[data-theme='dark'] .alert-box{background:#2A1519;border-color:#EF4444;color:#FEE2E2;}")
          .Append(".print-actions{display:flex;gap:8px;justify-content:flex-end;margin-bottom:12px;}")
          .Append(".print-btn{padding:7px 14px;border-radius:8px;border:1px solid var(--line);background:var(--card);color:var(--ink);font-weight:700;font-size:12px;cursor:pointer;}")
          .Append("@page{size:A4 landscape;margin:12mm;}")
          .Append("@media print{body{background:#fff;color:#000;padding:0}.print-actions{display:none!important}.rpt-section,.rpt-kpi{break-inside:avoid;box-shadow:none}.rpt-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact}}")
          .Append("</style></head><body><div class='rpt-wrap'>");

        // The print button is hidden by the @media print rule in the stylesheet, so it never
        // appears in printed or PDF output.
        sb.Append("<div class='print-actions'><button type='button' class='print-btn' onclick='window.print()'>").Append(EscapeValue(Tr("Yazdır / PDF Kaydet", "Print / Save as PDF"))).Append("</button></div>");

        sb.Append("<header class='rpt-hero'>")
          .Append("<div>")
          .Append("<h1>").Append(EscapeValue(modelEsc)).Append(" — ").Append(EscapeValue(Tr("Mahal Kaplamalarını Güncelle (Change Room Finishes)", "Change Room Finishes — Executive Report"))).Append("</h1>")
          .Append("<p>").Append(EscapeValue(Tr("Oluşturulma", "Generated"))).Append(": ").Append(EscapeValue(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))
          .Append(" &bull; ").Append(EscapeValue(Tr("Kaynak", "Source"))).Append(": <strong>").Append(EscapeValue(scheduleEsc)).Append("</strong></p>")
          .Append("<div class='rpt-pills'>")
          .Append("<span class='rpt-pill'>").Append(EscapeValue(Tr("Oda Sütunu", "Room Col"))).Append(": ").Append(EscapeValue(roomCol)).Append("</span>")
          .Append("<span class='rpt-pill'>").Append(EscapeValue(Tr("Duvar", "Wall"))).Append(": ").Append(EscapeValue(wallCol)).Append("</span>")
          .Append("<span class='rpt-pill'>").Append(EscapeValue(Tr("Döşeme", "Floor"))).Append(": ").Append(EscapeValue(floorCol)).Append("</span>")
          .Append("<span class='rpt-pill'>").Append(EscapeValue(Tr("Süpürgelik", "Skirting"))).Append(": ").Append(EscapeValue(baseCol)).Append("</span>")
          .Append("<span class='rpt-pill'>").Append(EscapeValue(Tr("Tavan", "Ceiling"))).Append(": ").Append(EscapeValue(ceilCol)).Append("</span>")
          .Append("</div></div>")
          .Append("<div class='rpt-score-box'>")
          .Append("<div class='rpt-score-val'>").Append(readiness.ToString("0.#", CultureInfo.InvariantCulture)).Append("%</div>")
          .Append("<div class='rpt-score-lbl'>").Append(EscapeValue(Tr("Eşleşme Hazırlığı", "Mapping Readiness"))).Append("</div>")
          .Append("</div></header>");

        // The tone class picks the top border colour. Unresolved codes and conflicts turn red only
        // when they are above zero.
        sb.Append("<section class='rpt-kpis'>")
          .Append(KpiCard(Tr("Toplam Kaplama Grubu", "Total Finish Groups"), total.ToString(CultureInfo.InvariantCulture), ""))
          .Append(KpiCard(Tr("Değişecek Grup", "Will Change"), changed.ToString(CultureInfo.InvariantCulture), ""))
          .Append(KpiCard(Tr("Etkilenen Eleman / Mahal", "Affected Elements / Rooms"), affectedElems.ToString(CultureInfo.InvariantCulture) + " / " + affectedRooms.ToString(CultureInfo.InvariantCulture), "good"))
          .Append(KpiCard(Tr("Değişmeyen", "Unchanged"), unchanged.ToString(CultureInfo.InvariantCulture), "good"))
          .Append(KpiCard(Tr("Eşleşmeyen Kod", "Unresolved Codes"), unresolved.ToString(CultureInfo.InvariantCulture), unresolved > 0 ? "bad" : "good"))
          .Append(KpiCard(Tr("Eleman Çakışması", "Element Conflicts"), conflicts.ToString(CultureInfo.InvariantCulture), conflicts > 0 ? "bad" : "good"))
          .Append("</section>");

        // The warning box appears only for real blocking conditions, so the lone "no pending
        // changes" reason is never shown in it.
        if (conflicts > 0 || unresolved > 0 || (!mappingValid && !manualMode))
        {
            sb.Append("<div class='alert-box'><strong>").Append(EscapeValue(Tr("Dry-Run Ön Kontrol Uyarıları", "Dry-Run Preflight Warnings"))).Append(":</strong>");
            sb.Append("<ul>");
            foreach (var reason in blockingReasons) sb.Append("<li>").Append(EscapeValue(reason)).Append("</li>");
            // The conflicting ids are joined into one string and escaped as a whole inside a code
            // element.
            if (conflictElements.Count > 0) sb.Append("<li>").Append(EscapeValue(Tr("Çakışan Eleman ID'leri", "Conflicting Element IDs"))).Append(": <code>").Append(EscapeValue(string.Join(", ", conflictElements))).Append("</code></li>");
            sb.Append("</ul></div>");
        }

        sb.Append("<section class='rpt-section'><h2>").Append(EscapeValue(Tr("Kategori Bazlı Hazırlık Özeti", "Category Readiness Breakdown"))).Append("</h2>")
          .Append("<table><thead><tr>")
          .Append("<th>").Append(EscapeValue(Tr("Kategori", "Category"))).Append("</th>")
          .Append("<th>").Append(EscapeValue(Tr("Toplam", "Total"))).Append("</th>")
          .Append("<th>").Append(EscapeValue(Tr("Değişecek", "Will Change"))).Append("</th>")
          .Append("<th>").Append(EscapeValue(Tr("Değişmeyen", "Unchanged"))).Append("</th>")
          .Append("<th>").Append(EscapeValue(Tr("Eşleşmeyen", "Unresolved"))).Append("</th>")
          .Append("<th>").Append(EscapeValue(Tr("Hazırlık %", "Readiness %"))).Append("</th>")
          .Append("</tr></thead><tbody>");
        // Category rows come from the impact breakdown in its stored order, which is Wall,
        // Skirting, Floor, Ceiling when computed here.
        foreach (var cat in breakdown)
        {
            double rdy = ToDouble(cat, "readiness_pct", 100);
            // The bar width is clamped to 0–100 after rounding. Math.Round rounds halves to even,
            // so 87.5 gives 88 and 86.5 gives 86.
            int barW = (int)Math.Max(0, Math.Min(100, Math.Round(rdy)));
            sb.Append("<tr>")
              .Append("<td><strong>").Append(EscapeValue(ReadText(cat, "category", "", "-"))).Append("</strong></td>")
              .Append("<td>").Append(ToInt(cat, "total", 0)).Append("</td>")
              .Append("<td>").Append(ToInt(cat, "changed", 0)).Append("</td>")
              .Append("<td>").Append(ToInt(cat, "unchanged", 0)).Append("</td>")
              .Append("<td>").Append(ToInt(cat, "unresolved", 0)).Append("</td>")
              .Append("<td><div style='display:flex;align-items:center;gap:8px;'><div class='bar-track'><div class='bar-fill' style='width:").Append(barW).Append("%'></div></div><span>").Append(rdy.ToString("0.#", CultureInfo.InvariantCulture)).Append("%</span></div></td>")
              .Append("</tr>");
        }
        sb.Append("</tbody></table></section>");

        sb.Append("<section class='rpt-section'><h2>").Append(EscapeValue(Tr("Mahal Kaplama Değişim ve Eşleştirme Tablosu", "Room Finish Change & Mapping Schedule"))).Append("</h2>")
          .Append("<table><thead><tr>")
          .Append("<th>").Append(EscapeValue(Tr("Kat", "Level"))).Append("</th>")
          .Append("<th>").Append(EscapeValue(Tr("Mahal", "Room"))).Append("</th>")
          .Append("<th>").Append(EscapeValue(Tr("Bölüm", "Dept"))).Append("</th>")
          .Append("<th>").Append(EscapeValue(Tr("Kategori", "Category"))).Append("</th>")
          .Append("<th>").Append(EscapeValue(Tr("Mevcut Tip", "Current Type"))).Append("</th>")
          .Append("<th>").Append(EscapeValue(Tr("Tablo Kodu", "Schedule Code"))).Append("</th>")
          .Append("<th>").Append(EscapeValue(Tr("Hedef Kaplama", "Selected Finish"))).Append("</th>")
          .Append("<th>").Append(EscapeValue(Tr("Elemanlar", "Elements"))).Append("</th>")
          .Append("<th>").Append(EscapeValue(Tr("Durum", "Status"))).Append("</th>")
          .Append("</tr></thead><tbody>");

        // The detail table lists every snapshot row, not only the changing ones.
        foreach (var r in rows)
        {
            // The status shown is the one stored on the row, not recomputed here. Any value other
            // than the two known strings gets the green badge.
            string st = ReadText(r, "st", "status", "Unchanged");
            string badgeClass = st == "Will Change" ? "b-chg" : (st == "Unresolved Code" ? "b-err" : "b-ok");
            var eids = ExtractStringList(r, "eids", "element_ids");
            // Only the first three ids are shown. Five ids render as "a, b, c (+2)", and none
            // render as "-".
            string eidStr = eids.Count > 3 ? string.Join(", ", eids.Take(3)) + $" (+{eids.Count - 3})" : (eids.Count > 0 ? string.Join(", ", eids) : "-");

            sb.Append("<tr>")
              .Append("<td>").Append(EscapeValue(ReadText(r, "lvl", "level_name", "-"))).Append("</td>")
              .Append("<td><strong>").Append(EscapeValue(ReadText(r, "rnum", "room_number", ""))).Append("</strong> ").Append(EscapeValue(ReadText(r, "rname", "room_name", "-"))).Append("</td>")
              .Append("<td>").Append(EscapeValue(ReadText(r, "dept", "department", "-"))).Append("</td>")
              .Append("<td>").Append(EscapeValue(ReadText(r, "cat", "category", "-"))).Append("</td>")
              .Append("<td><code>").Append(EscapeValue(ReadText(r, "cur", "current_type", "-"))).Append("</code></td>")
              .Append("<td><code>").Append(EscapeValue(ReadText(r, "code", "schedule_code", "-"))).Append("</code></td>")
              .Append("<td><strong>").Append(EscapeValue(ReadText(r, "sel", "selected_finish", "-"))).Append("</strong></td>")
              .Append("<td><code>").Append(EscapeValue(eidStr)).Append("</code></td>")
              .Append("<td><span class='badge ").Append(badgeClass).Append("'>").Append(EscapeValue(st)).Append("</span></td>")
              .Append("</tr>");
        }
        // The colspan of 9 matches the nine header cells, so the empty-state row spans the whole
        // table.
        if (rows.Count == 0) sb.Append("<tr><td colspan='9' style='text-align:center;color:var(--muted);padding:16px;'>").Append(EscapeValue(Tr("Görüntülenecek kaplama satırı yok.", "No finish mapping rows available."))).Append("</td></tr>");
        sb.Append("</tbody></table></section></div></body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// Escapes with EscapeHtml directly, since label and value are already strings. An empty tone
    /// leaves the default brand-coloured border.
    /// </summary>
    private static string KpiCard(string label, string value, string toneClass)
    {
        string extra = string.IsNullOrEmpty(toneClass) ? "rpt-kpi" : "rpt-kpi " + toneClass;
        return "<div class='" + extra + "'><div class='rpt-kpi-lbl'>" + EscapeHtml(label) + "</div><div class='rpt-kpi-val'>" + EscapeHtml(value) + "</div></div>";
    }

    /// <summary>
    /// Only "en", ignoring case and surrounding spaces, selects English; anything else, including
    /// null, means Turkish.
    /// </summary>
    private static bool IsEnglish(string? lang)
    {
        return string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeCategory(string? raw)
    {
        return Veltavex.Shared.Revit.FinishSelectionRules.NormalizeFinishCategory(raw);
    }

    /// <summary>
    /// The ampersand is replaced first so the entities added by the later replacements are not
    /// escaped a second time. Both quote kinds are escaped so the output is safe inside attributes.
    /// </summary>
    private static string EscapeHtml(string? text)
    {
        return (text ?? string.Empty)
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&#39;");
    }

    /// <summary>
    /// A key is skipped when it is null or empty, when it is absent, or when its value is null or
    /// converts to empty text. Reaching the fallback therefore means neither key gave usable text.
    /// </summary>
    private static string ReadText(IDictionary<string, object?> dict, string? primaryKey, string? secondaryKey, string fallback)
    {
        if (!string.IsNullOrEmpty(primaryKey) && dict.TryGetValue(primaryKey, out var v) && v != null)
        {
            string text = TurkishText.ToUnicode(v, trimEnds: true);
            if (text.Length > 0) return text;
        }
        if (!string.IsNullOrEmpty(secondaryKey) && dict.TryGetValue(secondaryKey, out var v2) && v2 != null)
        {
            string text = TurkishText.ToUnicode(v2, trimEnds: true);
            if (text.Length > 0) return text;
        }
        return fallback;
    }

    /// <summary>
    /// Booleans are rejected because Convert would turn true into 1. Values that fail conversion
    /// also return the fallback, and a double such as 2.6 converts to 3.
    /// </summary>
    private static int ToInt(IDictionary<string, object?> dict, string key, int fallback = 0)
    {
        if (!dict.TryGetValue(key, out var val) || val == null || val is bool) return fallback;
        try { return Convert.ToInt32(val, CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }

    /// <summary>
    /// Applies the same rejection of booleans and failed conversions as ToInt, so a bad readiness
    /// value falls back instead of throwing.
    /// </summary>
    private static double ToDouble(IDictionary<string, object?> dict, string key, double fallback = 0.0)
    {
        if (!dict.TryGetValue(key, out var val) || val == null || val is bool) return fallback;
        try { return Convert.ToDouble(val, CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }

    /// <summary>
    /// The secondary key is used only when the primary is missing or null. A present but empty
    /// primary list wins and yields an empty result.
    /// </summary>
    private static List<string> ExtractStringList(IDictionary<string, object?> dict, string? primaryKey, string? secondaryKey)
    {
        object? obj = null;
        if (!string.IsNullOrEmpty(primaryKey) && dict.TryGetValue(primaryKey, out var v) && v != null) obj = v;
        else if (!string.IsNullOrEmpty(secondaryKey) && dict.TryGetValue(secondaryKey, out var v2) && v2 != null) obj = v2;

        var result = new List<string>();
        // Strings are excluded because a string is itself enumerable and would be split into
        // characters.
        if (obj is IEnumerable list && obj is not string)
        {
            foreach (var item in list)
            {
                // Each item is trimmed and blank items are dropped, so the result never holds an
                // empty string.
                string s = TurkishText.ToUnicode(item, trimEnds: true).Trim();
                if (s.Length > 0) result.Add(s);
            }
        }
        return result;
    }

    /// <summary>
    /// Items that are Dictionary instances are kept as the same objects, other IDictionary items
    /// are copied with ordinal keys, and anything else is skipped.
    /// </summary>
    private static List<Dictionary<string, object?>> ExtractDictList(IDictionary<string, object?> dict, string key)
    {
        var result = new List<Dictionary<string, object?>>();
        // A missing key, a non-enumerable value or a string all give an empty list rather than an
        // error.
        if (!dict.TryGetValue(key, out var obj) || obj is not IEnumerable list || obj is string) return result;

        foreach (var item in list)
        {
            if (item is Dictionary<string, object?> d) result.Add(d);
            else if (item is IDictionary<string, object?> id) result.Add(new Dictionary<string, object?>(id, StringComparer.Ordinal));
        }
        return result;
    }

    /// <summary>
    /// Converts any value to text through TurkishText before escaping, so numbers and other objects
    /// can be written to the HTML directly.
    /// </summary>
    internal static string EscapeValue(object? val) => EscapeHtml(TurkishText.ToUnicode(val, trimEnds: true));
}
