/*
 * Builds a dry-run impact summary and an executive HTML report for generating room finish elements
 * (floors, walls, skirting, ceilings) from room records held as string-keyed dictionaries.
 * ComputeDryRunImpact keeps only selected records and handles each room in one of two ways: it
 * plans every enabled finish category, or, in delete mode, it counts the owned elements to remove.
 * It returns counters, warnings, per-room plans and a quantity takeoff. RenderExecutiveHtml calls
 * it in create mode, adds coverage figures, and writes one HTML string with inline CSS, KPI cards,
 * an optional last-execution block and a room mapping table. The private helpers read loosely
 * typed values by key with fallbacks and HTML-escape text before it is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.FinishByRoomData;

/// <summary>
/// Holds no state; every method works only on the dictionaries and option maps passed in, so calls
/// can be made in any order.
/// </summary>
public static class FinishByRoomDataReportHtml
{
    /// <summary>Extended room-finish row for dry-run / preview, including IsSelected.</summary>
    public static Dictionary<string, object?> RecordFromItem(Veltavex.Shared.Revit.ScheduleDataItem item)
    {
        // The extended record from RoomFinishReportRules supplies the room fields; the copy below
        // adds the selection flag that IsRecordSelected later reads.
        var ext = RoomFinishReportRules.ExtendedRecord(item);
        // The copy uses an ordinal, case-sensitive comparer. The indexer in the initializer
        // overwrites any IsSelected value that the extended record already carried, so the item's
        // own flag always wins.
        return new Dictionary<string, object?>(ext, System.StringComparer.Ordinal)
        {
            ["IsSelected"] = item.IsSelected,
        };
    }

    /// <summary>Computes the dry-run impact summary for the selected room records.</summary>
    public static Dictionary<string, object?> ComputeDryRunImpact(
        IEnumerable<IDictionary<string, object?>> extendedRecords,
        IDictionary<string, string>? options = null,
        string mode = "create",
        string lang = "tr")
    {
        // isEn only switches the language of category labels and warnings. Numeric results do not
        // depend on it.
        bool isEn = IsEnglish(lang);
        // A missing option map becomes an empty case-insensitive one, so every OptBool and
        // OptLength call below falls back to its default.
        var opts = options ?? new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        // A null sequence yields an empty list and null entries are dropped. total_rooms therefore
        // counts only non-null records.
        var records = extendedRecords?.Where(r => r is not null).ToList()
            ?? new List<IDictionary<string, object?>>();
        // Selection is decided per record by IsRecordSelected. A record without any selection key
        // counts as selected.
        var selected = records.Where(IsRecordSelected).ToList();

        // Defaults: walls, floors and ceilings are enabled and skirting is disabled. Each flag is
        // parsed strictly by bool.TryParse, so a value such as "1" or "yes" keeps the default.
        bool createWalls = OptBool(opts, "create_walls", true);
        bool createSkirting = OptBool(opts, "create_skirting", false);
        bool createFloors = OptBool(opts, "create_floors", true);
        bool createCeilings = OptBool(opts, "create_ceilings", true);
        // Update-owned can be switched on either by the option or by the mode argument, whereas
        // delete mode below comes only from the mode.
        bool updateOwned = OptBool(opts, "update_owned", false)
            || string.Equals(mode, "update_owned", System.StringComparison.OrdinalIgnoreCase);
        // skip_existing matters only when update-owned is off; PlanCategory checks update-owned
        // first.
        bool skipExisting = OptBool(opts, "skip_existing", true);

        // Both "delete" and "delete_owned" select delete mode. In that mode the category flags act
        // as a filter on which owned elements are counted instead of what gets created.
        bool deleteMode = string.Equals(mode, "delete", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(mode, "delete_owned", System.StringComparison.OrdinalIgnoreCase);

        // Lengths are kept in millimetres here and converted to metres only when passed to the
        // takeoff. Text that fails to parse falls back to 3000 and 100.
        double wallH = OptLength(opts, "wall_height_mm", 3000.0);
        double skirtH = OptLength(opts, "skirting_height_mm", 100.0);

        // The planned* counters count rooms per category, not elements: each enabled, typed
        // category adds one per room. skippedExisting likewise adds one per skipped category, not
        // one per owned element.
        int plannedWalls = 0, plannedSkirting = 0, plannedFloors = 0, plannedCeilings = 0;
        int skippedExisting = 0, ownedToReplace = 0, ownedToDelete = 0;
        int readyRooms = 0, unmappedRooms = 0;
        var warnings = new List<string>();
        var roomPlans = new List<Dictionary<string, object?>>();

        foreach (var rec in selected)
        {
            // Each field is read first under its display-style key and then under its snake_case
            // key. Missing text becomes "-" for identity fields and "" for type choices, and an
            // empty type is what marks a category as missing.
            string roomId = ReadText(rec, "RoomElementIdDisplay", "room_id", "-");
            string roomName = ReadText(rec, "RoomName", "room_name", "-");
            string roomNumber = ReadText(rec, "RoomNumber", "room_number");
            string levelName = ReadText(rec, "LevelName", "level_name", "-");
            string chosenFloor = ReadText(rec, "SelectedFloorType", "floor_type");
            string chosenWall = ReadText(rec, "SelectedWallType", "wall_type");
            string chosenSkirt = ReadText(rec, "SelectedSkirtingType", "skirting_type");
            string chosenCeiling = ReadText(rec, "SelectedCeilingType", "ceiling_type");
            int ownedWalls = ToInt(rec, "OwnedWalls", 0);
            int ownedSkirt = ToInt(rec, "OwnedSkirting", 0);
            int ownedFloors = ToInt(rec, "OwnedFloors", 0);
            int ownedCeilings = ToInt(rec, "OwnedCeilings", 0);
            // OwnedTotal is used when present and convertible. Otherwise the four category counts
            // are summed, e.g. 2 walls + 1 floor gives 3.
            int ownedTotal = ToInt(rec, "OwnedTotal", ownedWalls + ownedSkirt + ownedFloors + ownedCeilings);

            if (deleteMode)
            {
                // Example: with walls and floors enabled and 3 owned walls and 2 owned floors,
                // deleting becomes 5 and the details read "Walls:3, Floors:2". A disabled category
                // is ignored even if it owns elements.
                int deleting = 0;
                var deleteCats = new List<string>();
                if (createWalls && ownedWalls > 0)
                {
                    deleting += ownedWalls;
                    deleteCats.Add("Walls:" + ownedWalls.ToString(CultureInfo.InvariantCulture));
                }
                if (createSkirting && ownedSkirt > 0)
                {
                    deleting += ownedSkirt;
                    deleteCats.Add("Skirting:" + ownedSkirt.ToString(CultureInfo.InvariantCulture));
                }
                if (createFloors && ownedFloors > 0)
                {
                    deleting += ownedFloors;
                    deleteCats.Add("Floors:" + ownedFloors.ToString(CultureInfo.InvariantCulture));
                }
                if (createCeilings && ownedCeilings > 0)
                {
                    deleting += ownedCeilings;
                    deleteCats.Add("Ceilings:" + ownedCeilings.ToString(CultureInfo.InvariantCulture));
                }
                // When every category flag is off, the whole OwnedTotal is counted as one "All"
                // entry, so a delete preview with no filters still covers all owned elements.
                if (!createWalls && !createSkirting && !createFloors && !createCeilings && ownedTotal > 0)
                {
                    deleting = ownedTotal;
                    deleteCats.Add("All:" + ownedTotal.ToString(CultureInfo.InvariantCulture));
                }
                ownedToDelete += deleting;
                // Rooms with nothing to delete add no plan entry and are not counted as ready.
                // They still count toward selected_rooms and readiness_pct.
                if (deleting > 0)
                {
                    readyRooms++;
                    roomPlans.Add(new Dictionary<string, object?>(System.StringComparer.Ordinal)
                    {
                        ["room_id"] = roomId,
                        ["room_number"] = roomNumber,
                        ["room_name"] = roomName,
                        ["level"] = levelName,
                        ["action"] = "delete_owned",
                        ["count"] = deleting,
                        ["details"] = string.Join(", ", deleteCats),
                    });
                }
                // Delete rooms never go through the create planning below, so they never raise
                // missing-type warnings or touch the planned counters.
                continue;
            }

            var planned = new List<string>();
            var missing = new List<string>();

            // The call order Floor, Wall, Skirting, Ceiling fixes the order of the labels in the
            // planned and missing strings and in the warning text.
            PlanCategory(createFloors, isEn ? "Floor" : "Döşeme", chosenFloor, ownedFloors, ref plannedFloors, ref isEn, ref updateOwned, ref ownedToReplace, ref skipExisting, ref skippedExisting, planned, missing);
            PlanCategory(createWalls, isEn ? "Wall" : "Duvar", chosenWall, ownedWalls, ref plannedWalls, ref isEn, ref updateOwned, ref ownedToReplace, ref skipExisting, ref skippedExisting, planned, missing);
            PlanCategory(createSkirting, isEn ? "Skirting" : "Süpürgelik", chosenSkirt, ownedSkirt, ref plannedSkirting, ref isEn, ref updateOwned, ref ownedToReplace, ref skipExisting, ref skippedExisting, planned, missing);
            PlanCategory(createCeilings, isEn ? "Ceiling" : "Tavan", chosenCeiling, ownedCeilings, ref plannedCeilings, ref isEn, ref updateOwned, ref ownedToReplace, ref skipExisting, ref skippedExisting, planned, missing);

            // A room missing a type for any enabled category is unmapped and not ready, even if
            // other categories were planned. A room with nothing planned and nothing missing is
            // neither ready nor unmapped.
            if (missing.Count > 0)
            {
                unmappedRooms++;
                // Example warning: number "101", name "Kitchen", id "12345", missing Wall and
                // Ceiling gives "101 Kitchen (#12345): Missing type for Wall, Ceiling". Without a
                // number only the name is used.
                warnings.Add((string.IsNullOrWhiteSpace(roomNumber) ? roomName : roomNumber + " " + roomName)
                    + " (#" + roomId + "): " + (isEn ? "Missing type for " : "Eksik tip: ") + string.Join(", ", missing));
            }
            else if (planned.Count > 0)
            {
                readyRooms++;
            }

            // Every selected room in create or update mode gets a plan entry, including rooms
            // whose planned and missing lists are both empty.
            roomPlans.Add(new Dictionary<string, object?>(System.StringComparer.Ordinal)
            {
                ["room_id"] = roomId,
                ["room_number"] = roomNumber,
                ["room_name"] = roomName,
                ["level"] = levelName,
                ["planned"] = string.Join(", ", planned),
                ["missing"] = string.Join(", ", missing),
                ["owned_total"] = ownedTotal,
            });
        }

        // This total counts room-category pairs. For example, two rooms each planning Floor and
        // Wall give 4.
        int totalPlanned = plannedFloors + plannedWalls + plannedSkirting + plannedCeilings;
        // Readiness is the share of selected rooms that are not unmapped: 10 selected with 2
        // unmapped gives 100 × 8 / 10 = 80, passed to PyText.Round with one decimal digit. With no
        // selection it reports 100 rather than dividing by zero.
        double readinessPct = selected.Count == 0 ? 100.0 : PyText.Round(100.0 * Math.Max(0, selected.Count - unmappedRooms) / selected.Count, 1);

        // The takeoff covers the selected records in every mode, with the wall and skirting
        // heights converted from millimetres to metres (3000 mm → 3.0).
        var qto = RoomFinishReportRules.TakeoffWithSkirting(
            selected,
            8.0,
            5.0,
            6.0,
            5.0,
            wallH / 1000.0,
            skirtH / 1000.0);

        // Delete previews can run as soon as anything owned would be removed. Create and update
        // need a selection, no unmapped room and at least one planned category.
        bool canExecute = deleteMode
            ? ownedToDelete > 0
            : selected.Count > 0 && unmappedRooms == 0 && totalPlanned > 0;

        // At most one of these general warnings is added, in this priority order. The checks come
        // after the loop, so general warnings appear after any per-room warnings.
        if (selected.Count == 0)
        {
            warnings.Add(isEn
                ? "Select at least one room to preview or generate 3D finishes."
                : "Önizleme veya 3B kaplama üretimi için en az bir mahal seçin.");
        }
        else if (!deleteMode && !(createWalls || createSkirting || createFloors || createCeilings))
        {
            warnings.Add(isEn
                ? "Enable at least one finish category (Floor, Wall, Skirting, or Ceiling)."
                : "En az bir kaplama kategorisini etkinleştirin (Döşeme, Duvar, Süpürgelik veya Tavan).");
        }
        else if (deleteMode && ownedToDelete == 0)
        {
            warnings.Add(isEn
                ? "Selected rooms contain no owned finish elements to delete."
                : "Seçili mahallerde silinecek sahipli kaplama elemanı bulunamadı.");
        }

        // Delete takes precedence over update-owned when naming the reported mode. Any other mode
        // string is reported as "create".
        string modeOut = deleteMode ? "delete_owned" : (updateOwned ? "update_owned" : "create");

        // Keys are snake_case and compared ordinally. Callers such as RenderExecutiveHtml read
        // selected_rooms, readiness_pct and qto back by these exact names.
        return new Dictionary<string, object?>(System.StringComparer.Ordinal)
        {
            ["mode"] = modeOut,
            ["total_rooms"] = records.Count,
            ["selected_rooms"] = selected.Count,
            ["ready_rooms"] = readyRooms,
            ["unmapped_rooms"] = unmappedRooms,
            ["planned_floors"] = plannedFloors,
            ["planned_walls"] = plannedWalls,
            ["planned_skirting"] = plannedSkirting,
            ["planned_ceilings"] = plannedCeilings,
            ["total_planned_categories"] = totalPlanned,
            ["skipped_existing"] = skippedExisting,
            ["owned_to_replace"] = ownedToReplace,
            ["owned_to_delete"] = ownedToDelete,
            ["readiness_pct"] = readinessPct,
            ["can_execute"] = canExecute,
            ["warnings"] = warnings,
            ["qto"] = qto,
            ["room_plans"] = roomPlans,
        };
    }

    /// <summary>Builds a self-contained executive HTML report.</summary>
    public static string RenderExecutiveHtml(
        IEnumerable<IDictionary<string, object?>> extendedRecords,
        IDictionary<string, string>? options = null,
        IDictionary<string, object?>? lastExecutionSummary = null,
        string modelTitle = "Revit BIM Model",
        string lang = "tr")
    {
        // The report language is decided once. htmlLang also feeds ComputeDryRunImpact below, so
        // the impact warnings use the same language.
        bool isEn = IsEnglish(lang);
        string htmlLang = isEn ? "en" : "tr";
        string finishPaperTitle = isEn ? "Finish By Room Data — 3D Generation Report" : "Oda Verisinden 3B Kaplama Üretici Raporu";

        // Local helper that picks between the Turkish and English form of each label. Its result
        // is still escaped where it is written.
        string T(string tr, string en) => isEn ? en : tr;

        var opts = options ?? new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        var records = extendedRecords?.Where(r => r is not null).ToList()
            ?? new List<IDictionary<string, object?>>();

        // The impact is always computed in create mode, whatever mode the caller used to run, so
        // delete counts never appear in this report. Selection filtering happens inside
        // ComputeDryRunImpact, while the table below lists all records.
        var impact = ComputeDryRunImpact(records, opts, "create", htmlLang);
        // If qto is missing or not a dictionary, an empty one is used, and every quantity KPI then
        // shows 0.0.
        var qto = impact["qto"] as IDictionary<string, object?> ?? new Dictionary<string, object?>(System.StringComparer.Ordinal);
        // Coverage is computed over all records, selected or not, and only its coverage_pct value
        // is used in the header.
        var coverage = RoomFinishReportRules.Coverage(records);

        // A blank title falls back to the default; otherwise it is trimmed before being escaped
        // into the title and heading.
        string effModelTitle = string.IsNullOrWhiteSpace(modelTitle) ? "Revit BIM Model" : modelTitle.Trim();
        int roomsTotal = records.Count;
        int selectedRooms = ToInt(impact, "selected_rooms", roomsTotal);
        double readiness = ToDouble(impact, "readiness_pct", 100);
        double coveragePct = ToDouble(coverage, "coverage_pct", 100);
        // Owned elements are summed across all records, not only selected ones, using each
        // record's OwnedTotal or 0.
        int ownedTotal = records.Sum(r => ToInt(r, "OwnedTotal", 0));

        // These values are the trimmed option text shown as typed in the header pills. They are
        // not parsed the way OptLength parses the heights used for the takeoff.
        string wallH = OptText(opts, "wall_height_mm", "3000");
        string skirtH = OptText(opts, "skirting_height_mm", "100");
        string ceilH = OptText(opts, "ceiling_height_mm", "2700");
        string floorOffset = OptText(opts, "floor_offset_mm", "0");

        // The initial capacity only reduces buffer growth; the output does not depend on it.
        var parts = new StringBuilder(8192);
        // All styling is inline so the single HTML string renders on its own. Dark colours apply
        // when the html element has the prm-dark class or data-theme='dark', and the print rules
        // use A4 landscape.
        parts.Append("<!DOCTYPE html><html lang='").Append(htmlLang).Append("'><head><meta charset='utf-8' />")
            .Append("<title>").Append(EscapeValue(effModelTitle)).Append(" — ").Append(EscapeValue(T("Oda Verisinden 3B Kaplama Üretici Yönetici Raporu", "Finish By Room Data Executive Report"))).Append("</title>")
            .Append("<style>")
            .Append(":root{--bg:#F4F7FB;--card:#FFFFFF;--alt:#F8FAFC;--ink:#0F172A;--muted:#475569;--line:#DCE3EC;--brand:#1763AB;--good:#047857;--warn:#B45309;--bad:#B91C1C;}")
            .Append("html.prm-dark,html[data-theme='dark']{--bg:#0B111E;--card:#111927;--alt:#172235;--ink:#F8FAFC;--muted:#CBD5E1;--line:#263449;--brand:#60A5FA;--good:#34D399;--warn:#FBBF24;--bad:#F87171;}")
            .Append("*{box-sizing:border-box}body{font:13px/1.45 'Segoe UI',system-ui,sans-serif;margin:0;padding:24px;color:var(--ink);background:var(--bg);}")
            .Append(".rpt-wrap{max-width:1320px;margin:0 auto;}")
            .Append(".rpt-hero{display:flex;align-items:center;justify-content:space-between;gap:18px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 58%,#047857 100%);color:#fff;padding:20px 24px;border-radius:14px;margin-bottom:16px;}")
            .Append(".rpt-hero h1{margin:0 0 6px 0;font-size:20px;color:#fff;}.rpt-hero p{margin:0;color:#CBD5E1;font-size:12.5px;}")
            .Append(".rpt-pills{display:flex;flex-wrap:wrap;gap:6px;margin-top:10px;}")
            .Append(".rpt-pill{display:inline-flex;align-items:center;padding:3px 10px;border-radius:999px;font-size:11px;font-weight:700;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.22);}")
            .Append(".rpt-score-box{text-align:right;min-width:136px;padding:10px 14px;border-radius:10px;background:rgba(255,255,255,0.10);border:1px solid rgba(255,255,255,0.22);}")
            .Append(".rpt-score-val{font-size:26px;font-weight:800;line-height:1.1;color:#fff;}.rpt-score-lbl{font-size:10.5px;text-transform:uppercase;letter-spacing:0.4px;color:#DBEAFE;margin-top:3px;}")
            .Append(".rpt-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(160px,1fr));gap:10px;margin-bottom:16px;}")
            .Append(".rpt-kpi{background:var(--card);border:1px solid var(--line);border-top:3px solid var(--brand);border-radius:10px;padding:11px 13px;break-inside:avoid;}")
            .Append(".rpt-kpi.good{border-top-color:var(--good);}.rpt-kpi.warn{border-top-color:var(--warn);}")
            .Append(".rpt-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.4px;color:var(--muted);}")
            .Append(".rpt-kpi-val{font-size:20px;font-weight:800;margin-top:4px;color:var(--ink);}")
            .Append(".rpt-section{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:15px 18px;margin-bottom:16px;break-inside:avoid;}")
            .Append(".rpt-section h2{margin:0 0 10px 0;font-size:14.5px;color:var(--brand);}")
            .Append("table{border-collapse:collapse;width:100%;font-size:11.5px;}")
            .Append("th{background:var(--alt);color:var(--ink);font-size:10.5px;text-transform:uppercase;text-align:left;padding:7px 8px;border-bottom:1px solid var(--line);}")
            .Append("td{padding:7px 8px;border-bottom:1px solid var(--line);vertical-align:top;word-break:break-word;}")
            .Append(".badge{display:inline-block;padding:2px 7px;border-radius:999px;font-size:10px;font-weight:700;}")
            .Append(".b-ok{background:#DCFCE7;color:#166534;}.b-warn{background:#FEF3C7;color:#92400E;}.b-new{background:#F1F5F9;color:#475569;}")
            .Append("html.prm-dark .b-ok,html[data-theme='dark'] .b-ok{background:rgba(16,185,129,0.2);color:#6EE7B7;}")
            .Append("html.prm-dark .b-warn,html[data-theme='dark'] .b-warn{background:rgba(245,158,11,0.2);color:#FCD34D;}")
            .Append("html.prm-dark .b-new,html[data-theme='dark'] .b-new{background:#1E293B;color:#CBD5E1;}")
            .Append(".print-actions{display:flex;gap:8px;justify-content:flex-end;margin-bottom:12px;}")
            .Append(".print-btn{padding:7px 14px;border-radius:8px;border:1px solid var(--line);background:var(--card);color:var(--ink);font-weight:700;font-size:12px;cursor:pointer;}")
            .Append("@page{size:A4 landscape;margin:12mm;}")
            .Append("@media print{body{background:#fff;color:#000;padding:0}.print-actions{display:none!important}.rpt-section,.rpt-kpi{break-inside:avoid;box-shadow:none}.rpt-hero{-webkit-print-color-adjust:exact;print-color-adjust:exact}}")
            .Append("</style></head><body><div class='rpt-wrap'>");

        // The print button calls the browser's print dialog, and the @media print rule hides it in
        // the printed output.
        parts.Append("<div class='print-actions'><button type='button' class='print-btn' onclick='window.print()'>")
            .Append(EscapeValue(T("Yazdır / PDF Kaydet", "Print / Save as PDF")))
            .Append("</button></div>");

        // The generation time is local machine time in a fixed invariant format. Coverage and
        // readiness use "0.#", so 80 prints as "80" and 80.25 as "80.3".
        parts.Append("<header class='rpt-hero'><div>")
            .Append("<h1>").Append(EscapeValue(effModelTitle)).Append(" — ").Append(EscapeValue(finishPaperTitle)).Append("</h1>")
            .Append("<p>").Append(EscapeValue(T("Oluşturulma", "Generated"))).Append(": ").Append(EscapeValue(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))
            .Append(" &bull; ").Append(EscapeValue(T("Kapsama", "Coverage"))).Append(": <strong>").Append(coveragePct.ToString("0.#", CultureInfo.InvariantCulture)).Append("%</strong></p>")
            .Append("<div class='rpt-pills'>")
            .Append("<span class='rpt-pill'>").Append(EscapeValue(T("Duvar H", "Wall H"))).Append(": ").Append(EscapeValue(wallH)).Append(" mm</span>")
            .Append("<span class='rpt-pill'>").Append(EscapeValue(T("Süpürgelik H", "Skirting H"))).Append(": ").Append(EscapeValue(skirtH)).Append(" mm</span>")
            .Append("<span class='rpt-pill'>").Append(EscapeValue(T("Tavan H", "Ceiling H"))).Append(": ").Append(EscapeValue(ceilH)).Append(" mm</span>")
            .Append("<span class='rpt-pill'>").Append(EscapeValue(T("Döşeme Ofset", "Floor Offset"))).Append(": ").Append(EscapeValue(floorOffset)).Append(" mm</span>")
            .Append("</div></div>")
            .Append("<div class='rpt-score-box'><div class='rpt-score-val'>").Append(readiness.ToString("0.#", CultureInfo.InvariantCulture)).Append("%</div>")
            .Append("<div class='rpt-score-lbl'>").Append(EscapeValue(T("Üretim Hazırlığı", "Build Readiness"))).Append("</div></div>")
            .Append("</header>");

        // KPIs
        parts.Append("<section class='rpt-kpis'>")
            .Append(KpiCard(T("Seçili / Toplam Mahal", "Selected / Total Rooms"), selectedRooms.ToString(CultureInfo.InvariantCulture) + " / " + roomsTotal.ToString(CultureInfo.InvariantCulture)))
            .Append(KpiCard(T("Döşeme Metrajı (Brüt)", "Floor QTO (Gross)"), ToDouble(qto, "floor_gross_m2", 0d).ToString("0.0", CultureInfo.InvariantCulture) + " m²", "good"))
            .Append(KpiCard(T("Duvar Metrajı (Brüt)", "Wall QTO (Gross)"), ToDouble(qto, "wall_gross_m2", 0d).ToString("0.0", CultureInfo.InvariantCulture) + " m²", "good"))
            .Append(KpiCard(T("Süpürgelik (Brüt)", "Skirting QTO (Gross)"), ToDouble(qto, "skirting_gross_m", 0d).ToString("0.0", CultureInfo.InvariantCulture) + " m", "good"))
            .Append(KpiCard(T("Tavan Metrajı (Brüt)", "Ceiling QTO (Gross)"), ToDouble(qto, "ceiling_gross_m2", 0d).ToString("0.0", CultureInfo.InvariantCulture) + " m²", "good"))
            .Append(KpiCard(T("Sahipli 3B Elemanlar", "Owned 3D Elements"), ownedTotal.ToString(CultureInfo.InvariantCulture), ownedTotal > 0 ? "good" : "warn"))
            .Append("</section>");

        // Execution Summary (optional)
        if (lastExecutionSummary is not null && lastExecutionSummary.Count > 0)
        {
            // Counts are read by the execution summary's display-style keys. Absent or non-numeric
            // entries show 0, and the integers are appended directly without escaping.
            parts.Append("<section class='rpt-section'><h2>")
                .Append(EscapeValue(T("Son Üretim İşlemi Özeti", "Last Execution Summary")))
                .Append("</h2>")
                .Append("<div style='display:flex;gap:16px;flex-wrap:wrap;font-size:12px;'>")
                .Append("<span><strong>").Append(EscapeValue(T("Duvar", "Walls"))).Append(":</strong> ").Append(ToInt(lastExecutionSummary, "Walls Created", 0)).Append("</span>")
                .Append("<span><strong>").Append(EscapeValue(T("Süpürgelik", "Skirting"))).Append(":</strong> ").Append(ToInt(lastExecutionSummary, "Skirting Created", 0)).Append("</span>")
                .Append("<span><strong>").Append(EscapeValue(T("Döşeme", "Floors"))).Append(":</strong> ").Append(ToInt(lastExecutionSummary, "Floors Created", 0)).Append("</span>")
                .Append("<span><strong>").Append(EscapeValue(T("Tavan", "Ceilings"))).Append(":</strong> ").Append(ToInt(lastExecutionSummary, "Ceilings Created", 0)).Append("</span>")
                .Append("<span><strong>").Append(EscapeValue(T("Birleştirilen", "Joined"))).Append(":</strong> ").Append(ToInt(lastExecutionSummary, "Joined Pairs", 0)).Append("</span>")
                .Append("<span><strong>").Append(EscapeValue(T("Silinen Sahipli", "Replaced Owned"))).Append(":</strong> ").Append(ToInt(lastExecutionSummary, "Deleted Owned", 0)).Append("</span>")
                .Append("</div></section>");
        }

        // Room Mapping Table
        parts.Append("<section class='rpt-section'><h2>")
            .Append(EscapeValue(T("Mahal Kaplama Tipi Eşleştirme & QTO Matrisi", "Room Finish Type Mapping & QTO Matrix")))
            .Append("</h2>")
            .Append("<table><thead><tr>")
            .Append("<th>Room ID</th>")
            .Append("<th>").Append(EscapeValue(T("Mahal", "Room"))).Append("</th>")
            .Append("<th>").Append(EscapeValue(T("Kat", "Level"))).Append("</th>")
            .Append("<th>").Append(EscapeValue(T("Alan (m²)", "Area (m²)"))).Append("</th>")
            .Append("<th>").Append(EscapeValue(T("Döşeme", "Floor"))).Append("</th>")
            .Append("<th>").Append(EscapeValue(T("Duvar", "Wall"))).Append("</th>")
            .Append("<th>").Append(EscapeValue(T("Süpürgelik", "Skirting"))).Append("</th>")
            .Append("<th>").Append(EscapeValue(T("Tavan", "Ceiling"))).Append("</th>")
            .Append("<th>").Append(EscapeValue(T("Sahiplik", "Owned"))).Append("</th>")
            .Append("</tr></thead><tbody>");

        // Every record is listed here, including unselected ones, in input order.
        foreach (var rec in records)
        {
            // Status badge: text starting with "Owned" is green, exactly "Review" is amber, and
            // anything else, including the default "New", is grey.
            string ownedStatus = ReadText(rec, "OwnedStatus", "owned_status", "New");
            string statusBadge = ownedStatus.StartsWith("Owned", System.StringComparison.OrdinalIgnoreCase)
                ? "b-ok"
                : string.Equals(ownedStatus, "Review", System.StringComparison.OrdinalIgnoreCase) ? "b-warn" : "b-new";

            // Area is shown with two decimals and 0.00 when missing. Each finish cell shows the
            // code-to-type pair built by FormatPair.
            parts.Append("<tr>")
                .Append("<td><code>").Append(EscapeValue(ReadText(rec, "RoomElementIdDisplay", "room_id", "-"))).Append("</code></td>")
                .Append("<td><strong>").Append(EscapeValue(ReadText(rec, "RoomNumber", "room_number"))).Append("</strong> ").Append(EscapeValue(ReadText(rec, "RoomName", "room_name", "-"))).Append("</td>")
                .Append("<td>").Append(EscapeValue(ReadText(rec, "LevelName", "level_name", "-"))).Append("</td>")
                .Append("<td>").Append(ToDouble(rec, "AreaSqm", 0d).ToString("0.00", CultureInfo.InvariantCulture)).Append("</td>")
                .Append("<td>").Append(FormatPair(rec, "FloorTypeCode", "SelectedFloorType")).Append("</td>")
                .Append("<td>").Append(FormatPair(rec, "WallTypeCode", "SelectedWallType")).Append("</td>")
                .Append("<td>").Append(FormatPair(rec, "SkirtingTypeCode", "SelectedSkirtingType")).Append("</td>")
                .Append("<td>").Append(FormatPair(rec, "CeilingTypeCode", "SelectedCeilingType")).Append("</td>")
                .Append("<td><span class='badge ").Append(statusBadge).Append("'>").Append(EscapeValue(ownedStatus)).Append("</span></td>")
                .Append("</tr>");
        }

        // With no records, a single placeholder row spans all nine header columns so the table
        // keeps its shape.
        if (records.Count == 0)
        {
            parts.Append("<tr><td colspan='9' style='text-align:center;color:var(--muted);padding:16px;'>")
                .Append(EscapeValue(T("Listelenecek mahal kaydı bulunamadı.", "No room finish records available.")))
                .Append("</td></tr>");
        }

        parts.Append("</tbody></table></section>");

        // Closes the wrapper div opened at the end of the style block, then the body and html
        // elements.
        parts.Append("</div></body></html>");
        return parts.ToString();
    }

    private static string FormatPair(IDictionary<string, object?> row, string codeKey, string typeKey)
    {
        // Both sides go through ReadText, so a missing key and an empty value are treated the
        // same.
        string code = ReadText(row, codeKey);
        string type = ReadText(row, typeKey);
        // With neither code nor type, a muted dash is shown. With a code but no type, the code is
        // paired with an amber "?" badge, e.g. "X1 → ?".
        if (code.Length == 0 && type.Length == 0)
        {
            return "<span style='color:var(--muted)'>-</span>";
        }
        string left = code.Length > 0 ? "<code>" + EscapeHtml(code) + "</code>" : "-";
        string right = type.Length > 0 ? "<strong>" + EscapeHtml(type) + "</strong>" : "<span class='badge b-warn'>?</span>";
        return left + " &rarr; " + right;
    }

    private static string KpiCard(string label, string value, string toneClass = "")
    {
        // A blank tone gives the plain card with the brand-coloured top border. "good" and "warn"
        // map to the CSS rules that recolour that border.
        string clazz = string.IsNullOrEmpty(toneClass) ? "rpt-kpi" : "rpt-kpi " + toneClass;
        // Label and value are escaped here, so callers pass plain text such as "12.3 m²".
        return "<div class='" + clazz + "'><div class='rpt-kpi-lbl'>" + EscapeHtml(label)
            + "</div><div class='rpt-kpi-val'>" + EscapeHtml(value) + "</div></div>";
    }

    /// <summary>
    /// Only "en", ignoring case and surrounding spaces, selects English. Null, empty or any other
    /// code gives Turkish.
    /// </summary>
    private static bool IsEnglish(string lang) =>
        string.Equals((lang ?? string.Empty).Trim(), "en", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keys are checked in order: IsSelected, then is_selected, then sel. The first key present
    /// decides through PyText.Truthy, and a record with none of them is treated as selected.
    /// </summary>
    private static bool IsRecordSelected(IDictionary<string, object?> rec) =>
        rec.TryGetValue("IsSelected", out var s)
            ? PyText.Truthy(s)
            : rec.TryGetValue("is_selected", out var s2)
                ? PyText.Truthy(s2)
                : !rec.TryGetValue("sel", out var s3) || PyText.Truthy(s3);

    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any case. Any other text or a missing key returns
    /// the fallback.
    /// </summary>
    private static bool OptBool(IDictionary<string, string> opts, string key, bool fallback) =>
        opts.TryGetValue(key, out var raw) && bool.TryParse(raw, out var b) ? b : fallback;

    /// <summary>
    /// Whitespace-only values count as missing and return the fallback.
    /// </summary>
    private static string OptText(IDictionary<string, string> opts, string key, string fallback) =>
        opts.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw) ? raw.Trim() : fallback;

    /// <summary>
    /// Parsing is delegated to FinishSelectionRules.ParseStudioLengthMm. Blank input or any
    /// exception during parsing returns the fallback.
    /// </summary>
    private static double OptLength(IDictionary<string, string> opts, string key, double fallback)
    {
        if (!opts.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
            return fallback;
        try
        {
            return FinishSelectionRules.ParseStudioLengthMm(raw, fallback, false, false);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// The ampersand is replaced first so the entities produced by the later replacements are not
    /// escaped a second time. Null yields an empty string.
    /// </summary>
    private static string EscapeHtml(string? text) => (text ?? string.Empty)
        .Replace("&", "&amp;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;")
        .Replace("\"", "&quot;")
        .Replace("'", "&#39;");

    /// <summary>
    /// The primary key wins when its value converts to non-empty text. Otherwise the secondary key
    /// is tried, and then the fallback is returned. An empty key name skips that lookup.
    /// </summary>
    private static string ReadText(IDictionary<string, object?> dict, string primaryKey, string secondaryKey = "", string fallback = "")
    {
        if (!string.IsNullOrEmpty(primaryKey) && dict.TryGetValue(primaryKey, out var v) && v is not null)
        {
            string t = TurkishText.ToUnicode(v, true);
            if (t.Length > 0)
                return t;
        }
        if (!string.IsNullOrEmpty(secondaryKey) && dict.TryGetValue(secondaryKey, out var v2) && v2 is not null)
        {
            string t = TurkishText.ToUnicode(v2, true);
            if (t.Length > 0)
                return t;
        }
        return fallback;
    }

    /// <summary>
    /// Booleans are rejected because Convert.ToInt32 would turn true into 1. Text that will not
    /// parse, or numbers out of range, raise exceptions that are caught and return the fallback.
    /// </summary>
    private static int ToInt(IDictionary<string, object?> dict, string key, int fallback = 0)
    {
        if (!dict.TryGetValue(key, out var v) || v is null || v is bool)
            return fallback;
        try
        {
            // For doubles Convert.ToInt32 rounds to the nearest integer with ties to even, so 2.5
            // gives 2 and 3.5 gives 4. A string such as "2.5" throws and falls back.
            return Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Follows the same rules as ToInt: missing, null or bool values return the fallback, and
    /// strings are parsed with the invariant culture, so "1.5" reads as 1.5.
    /// </summary>
    private static double ToDouble(IDictionary<string, object?> dict, string key, double fallback = 0)
    {
        if (!dict.TryGetValue(key, out var v) || v is null || v is bool)
            return fallback;
        try
        {
            return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// The ref parameters let one call update the caller's running totals for a single category. It
    /// adds its label to planned or missing at most once.
    /// </summary>
    private static void PlanCategory(
        bool enabled,
        string label,
        string chosenType,
        int ownedCount,
        ref int counter,
        ref bool isEn,
        ref bool updateOwned,
        ref int ownedToReplace,
        ref bool skipExisting,
        ref int skippedExisting,
        List<string> planned,
        List<string> missing)
    {
        // A disabled category is neither planned nor reported missing, so it never makes a room
        // unmapped.
        if (!enabled)
        {
            return;
        }

        // A blank chosen type is checked before ownership, so a room with owned elements but no
        // type is still reported missing.
        if (string.IsNullOrWhiteSpace(chosenType))
        {
            missing.Add(label);
            return;
        }

        // Example: 2 owned elements with update-owned on add 2 to ownedToReplace and plan "Wall
        // (Replace)". With update-owned off and skip-existing on, skippedExisting rises by 1 and
        // nothing is planned. With both off, the category is planned like a new one.
        if (ownedCount > 0)
        {
            if (updateOwned)
            {
                ownedToReplace += ownedCount;
                counter++;
                planned.Add(label + " (" + (isEn ? "Replace" : "Güncelle") + ")");
                return;
            }

            if (skipExisting)
            {
                skippedExisting++;
                return;
            }

            counter++;
            planned.Add(label);
            return;
        }

        counter++;
        planned.Add(label);
    }

    /// <summary>Converts a value to text and escapes it for HTML.</summary>
    internal static string EscapeValue(object? val)
    {
        // Any value is first turned into text by TurkishText.ToUnicode and then escaped, so
        // numbers and null can be written directly into markup.
        string unicode = Veltavex.Shared.Core.TurkishText.ToUnicode(val, true);
        return EscapeHtml(unicode);
    }
}
