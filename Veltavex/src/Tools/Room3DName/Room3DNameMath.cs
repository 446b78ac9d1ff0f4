/*
 * Pure calculations and HTML for placing 3D room labels, kept free of Revit types so they work on
 * plain numbers, strings and record objects. The geometry helpers give a label's point and a
 * polygon's centroid, and the collision planner raises labels that crowd each other. The
 * eligibility checks return an (ok, code, message) triple, and the value, format and token helpers
 * shape the texts that labels and status lines carry. The page renderer runs the collision planner
 * again over its records, so the table's Z column shows the planned heights; the command deck's
 * fields carry data-prm-key names for the studio to read back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Room3DName
{
    /// <summary>
    /// Revit-free rules of 3D Room Name: label points and collision offsets, eligibility, the label
    /// values, status texts, the studio page and its command deck, and export rows.
    /// </summary>
    public static class Room3DNameMath
    {
        /// <summary>
        /// All number formatting uses this, so decimals are written with "." whatever the UI
        /// culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Every record value placed in the page passes through here: it is converted to Unicode
        /// text, then HTML-escaped.
        /// </summary>
        private static string H(object? v) => PyText.HtmlEscape(TurkishText.ToUnicode(v, true), true);
        /// <summary>
        /// Rounds to a whole number, for example 2745.6 becomes "2746".
        /// </summary>
        private static string N(double v) => v.ToString("0", Inv);

        /// <summary>Folds any angle into [0, 360); a non-finite angle gives 0.</summary>
        public static double NormalizeRotationDegrees(double degrees)
        {
            // C#'s % keeps the sign of the dividend, so -90 % 360 is -90, and adding 360 gives
            // 270; 725 gives 5.
            if (double.IsNaN(degrees) || double.IsInfinity(degrees)) return 0.0;
            double r = degrees % 360.0;
            return r < 0 ? r + 360.0 : r;
        }

        /// <summary>The label point: the room's XY, and Z at the level elevation plus the room's
        /// base offset plus the user's offset (millimetres, converted to feet).</summary>
        public static (double, double, double) ComputeTargetPointFeet(double x, double y, double levelElevationFeet, double roomOffsetFeet, double zOffsetMm)
            => (x, y, levelElevationFeet + roomOffsetFeet + zOffsetMm / 304.8);

        /// <summary>Area centroid of a polygon given by its vertices (shoelace); a degenerate
        /// polygon gives the mean of its vertices.</summary>
        public static (double, double) ComputeCentroidFromXYPolygon(IList<(double, double)> points)
        {
            // a builds up twice the signed area. For the unit square (0,0),(1,0),(1,1),(0,1), a is
            // 2, and the x and y sums are each 3, giving (3/6, 3/6) = (0.5, 0.5). The modulo
            // closes the ring back to the first vertex, and clockwise input flips the signs of
            // both the sums and a, so the centroid is the same.
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var (x0, y0) = points[i];
                var (x1, y1) = points[(i + 1) % points.Count];
                double cross = x0 * y1 - x1 * y0;
                a += cross;
                cx += (x0 + x1) * cross;
                cy += (y0 + y1) * cross;
            }
            // Collinear or repeated points enclose no area, so the mean of the vertices is used;
            // an empty list reaches Average, which throws for an empty sequence.
            if (Math.Abs(a) < 1e-12) return (points.Average(p => p.Item1), points.Average(p => p.Item2));
            return (cx / (3 * a), cy / (3 * a));
        }

        /// <summary>
        /// Labels closer than minXySpacingMm in plan to an earlier label of the same base height are
        /// raised by zStepRatio of the room's clear height for each such earlier label, so stacked
        /// labels stay readable in 3D.
        /// </summary>
        public static RoomLabelCollisionPlan Plan3DRoomLabelElevationsAndCollisionOffsets(IEnumerable<RoomLabelRecord> records, double minXySpacingMm = 1800.0, double zStepRatio = 0.45)
        {
            var plan = new RoomLabelCollisionPlan { MinXySpacingMm = minXySpacingMm };
            var list = (records ?? Enumerable.Empty<RoomLabelRecord>()).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                var r = list[i];
                int hits = 0;
                // Each label is compared only with labels before it in the list, so order decides
                // who moves. For three labels at the same XY and base Z, with a clear height of
                // 2700 mm, the hit counts are 0, 1 and 2 and the Z offsets are 0, 1215 and 2430
                // mm.
                for (int j = 0; j < i; j++)
                {
                    var o = list[j];
                    // Base heights within 1 mm count as the same. Distances are measured between
                    // the original XY points; raised labels are not checked again.
                    if (Math.Abs(o.BaseZMm - r.BaseZMm) < 1.0 && Math.Sqrt(Math.Pow(o.XMm - r.XMm, 2) + Math.Pow(o.YMm - r.YMm, 2)) < minXySpacingMm) hits++;
                }
                // This counts labels that were raised, not the number of hits.
                if (hits > 0) plan.CollisionResolvedCount++;
                plan.Labels.Add(new RoomLabelPlacementItem
                {
                    RoomId = r.RoomId,
                    RoomName = r.RoomName,
                    BaseZMm = r.BaseZMm,
                    FinalXMm = r.XMm,
                    FinalYMm = r.YMm,
                    FinalZMm = r.BaseZMm + hits * zStepRatio * r.ClearHeightMm,
                    NudgeApplied = hits > 0
                });
            }
            plan.TotalLabels = plan.Labels.Count;
            return plan;
        }

        /// <summary>An existing label can be kept and updated only when it stands in the room's
        /// phase (new or existing there) and in the room's design option.</summary>
        public static (bool, string, string) ClassifyCandidateEligibility(string phaseStatus, long roomOptionId, long candidateOptionId)
        {
            // The phase status must be exactly "New" or "Existing"; the comparison is
            // case-sensitive.
            if (phaseStatus != "New" && phaseStatus != "Existing")
                return (false, "phase", "Label is not present in the room's phase (" + phaseStatus + ").");
            if (roomOptionId != candidateOptionId)
                return (false, "design_option", "Label is in another design option than its room.");
            return (true, "ok", string.Empty);
        }

        /// <summary>A label can be created only in an editable document and when the room is in the
        /// active design option (new elements go into the active option).</summary>
        public static (bool, string, string) ClassifyCreationEligibility(bool documentReadOnly, long roomOptionId, long activeOptionId)
        {
            // Read-only is checked first, so a read-only document reports read_only even when the
            // design option also differs.
            if (documentReadOnly) return (false, "read_only", "Document is read-only.");
            if (roomOptionId != activeOptionId) return (false, "design_option", "Room is not in the active design option.");
            return (true, "ok", string.Empty);
        }

        /// <summary>The text parameters a label gets: name, number and area always (blank when not
        /// included), volume and department only where the label has writable parameters for them.</summary>
        public static Dictionary<string, string> BuildFormattedLabelValues(
            string roomName, string roomNumber, string areaDisplay, string volumeDisplay, string department,
            bool includeName, bool includeNumber, bool includeArea, bool includeVolume, bool includeDepartment,
            string textCase, bool volumeWritable, bool departmentWritable)
        {
            // "upper" uses the Turkish-aware TrUpper, and "lower" uses the tr-TR culture, where
            // "I" lowers to the dotless "ı". Any other or null mode keeps the text, trimmed.
            string Case(string s)
            {
                s = TurkishText.ToUnicode(s ?? string.Empty, true).Trim();
                switch ((textCase ?? "preserve").Trim().ToLowerInvariant())
                {
                    case "upper": return TurkishText.TrUpper(s);
                    case "lower": return s.ToLower(new CultureInfo("tr-TR"));
                    default: return s;
                }
            }
            // The three keys are always present, set to an empty string when excluded, and the
            // area text is never case-changed.
            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Room Name"] = includeName ? Case(roomName) : string.Empty,
                ["Room Number"] = includeNumber ? Case(roomNumber) : string.Empty,
                ["Room Area"] = includeArea ? TurkishText.ToUnicode(areaDisplay ?? string.Empty, true).Trim() : string.Empty
            };
            // Volume and department keys exist only when writable; volume keeps its text case,
            // while department follows the case mode.
            if (volumeWritable) values["Room Volume"] = includeVolume ? TurkishText.ToUnicode(volumeDisplay ?? string.Empty, true).Trim() : string.Empty;
            if (departmentWritable) values["Department"] = includeDepartment ? Case(department) : string.Empty;
            return values;
        }

        /// <summary>Area text when Revit's unit formatting is unavailable: square feet to m², or ft².</summary>
        public static string FormatFallbackRoomArea(double areaSquareFeet, bool imperial)
            => imperial ? areaSquareFeet.ToString("0.00", Inv) + " ft²" : (areaSquareFeet * 0.09290304).ToString("0.00", Inv) + " m²";

        /// <summary>Throws when the family file was saved by a newer Revit than the running one (its
        /// format is a year like "2026"); an unknown format passes.</summary>
        public static void ValidateAssetFormatYear(string currentVersion, string format)
        {
            // A current version that is not an integer skips the check. The first four digits
            // found anywhere in the format are read as the year, so a format of "Revit 2026" under
            // current "2025" throws, while a format with fewer than four digits passes.
            if (!int.TryParse((currentVersion ?? string.Empty).Trim(), NumberStyles.Integer, Inv, out int current)) return;
            var digits = new string((format ?? string.Empty).Where(char.IsDigit).Take(4).ToArray());
            if (digits.Length == 4 && int.TryParse(digits, NumberStyles.Integer, Inv, out int year) && year > current)
                throw new InvalidOperationException($"Family asset format {year} is newer than Revit {current}.");
        }

        /// <summary>The values of a multi-select: a list, or text split at commas, semicolons and
        /// line breaks; blanks and the "__NONE__" sentinel dropped, repeats kept once.</summary>
        public static List<string> ExtractMultiSelectionTokens(object raw)
        {
            // The string test comes first because a string is also an IEnumerable of chars. Any
            // other single value is wrapped as one item. For example, "A; B,,A\nC" gives A, B and
            // C, and the empty piece between "\r" and "\n" is dropped.
            IEnumerable<object?> items = raw is string s ? s.Split(new[] { ',', ';', '\n', '\r' }) : raw is IEnumerable e ? e.Cast<object?>() : new[] { raw };
            return items.Select(x => TurkishText.ToUnicode(x, true).Trim()).Where(x => x.Length > 0 && x != "__NONE__").Distinct(StringComparer.Ordinal).ToList();
        }

        public static string FormatSelectLabelsStatus(int count)
            => count > 0 ? $"{count} 3D room label(s) selected." : "No 3D room labels owned by this tool were found.";

        /// <summary>
        /// For example, (12, 3) gives "12 placed room(s) in scope, 3 unplaced room(s) skipped."
        /// </summary>
        public static string FormatScopeCheckStatus(int roomCount, int skippedUnplaced)
            => $"{roomCount} placed room(s) in scope" + (skippedUnplaced > 0 ? $", {skippedUnplaced} unplaced room(s) skipped." : ".");

        public static string FormatSyncCompletedMessage(RoomLabelSyncSummary summary, string scopeMode)
        {
            if (summary == null) return "3D room labels: nothing synchronized.";
            // Adds all eight skip counters into one figure, which is shown only when it is above
            // zero.
            int skipped = summary.SkippedOtherContext + summary.SkippedUnplacedRooms + summary.SkippedInvalidRooms + summary.SkippedContextRooms
                + summary.SkippedPinnedLabels + summary.SkippedGroupedLabels + summary.SkippedUnavailableRooms + summary.SkippedUnavailableLabels;
            return $"3D room labels synchronized ({scopeMode}):\n{summary.Created} created, {summary.Updated} updated, {summary.Unchanged} unchanged, {summary.DeletedOrphans} orphan(s) deleted"
                + (skipped > 0 ? $", {skipped} skipped." : ".");
        }

        /// <summary>Dry-run counts from preview records: a record with an owned label is an update
        /// (or unchanged when updating is off), one without is a create.</summary>
        public static RoomLabelDryRunSummary BuildDryRunSummaryFromRecords(IEnumerable<RoomLabelRecord> records, bool updateExisting, bool deleteOrphans, int orphanCount, string scopeMode)
        {
            // The orphan count is clamped at 0, and it is 0 whenever orphan deletion is off.
            var summary = new RoomLabelDryRunSummary { ScopeMode = scopeMode, WillDeleteOrphans = deleteOrphans ? Math.Max(0, orphanCount) : 0 };
            foreach (var r in records ?? Enumerable.Empty<RoomLabelRecord>())
            {
                // A record counts as owned when its OwnedLabelId is not blank. With updating off,
                // three records of which two are owned give 1 create and 2 unchanged.
                bool owned = !string.IsNullOrWhiteSpace(r.OwnedLabelId);
                string action = !owned ? "create" : updateExisting ? "update" : "unchanged";
                if (action == "create") summary.WillCreate++; else if (action == "update") summary.WillUpdate++; else summary.WillLeaveUnchanged++;
                summary.Items.Add(new RoomLabelDryRunItem { RoomId = r.RoomId, RoomNumber = r.RoomNumber, RoomName = r.RoomName, LevelName = r.LevelName, Action = action, OwnedLabelId = r.OwnedLabelId });
            }
            // Every record gives one item, so this equals the number of records.
            summary.TotalTargetRooms = summary.Items.Count;
            return summary;
        }

        /// <summary>One row per record, keyed by the export's column names.</summary>
        public static List<Dictionary<string, object?>> BuildSpreadsheetExportRows(IEnumerable<RoomLabelRecord> records)
            => (records ?? Enumerable.Empty<RoomLabelRecord>()).Select(r => new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["RoomId"] = r.RoomId, ["RoomNumber"] = r.RoomNumber, ["RoomName"] = r.RoomName, ["Department"] = r.Department,
                ["LevelName"] = r.LevelName, ["AreaDisplay"] = r.AreaDisplay, ["VolumeDisplay"] = r.VolumeDisplay, ["OwnedLabelId"] = r.OwnedLabelId,
                ["XMm"] = Math.Round(r.XMm, 1), ["YMm"] = Math.Round(r.YMm, 1), ["BaseZMm"] = Math.Round(r.BaseZMm, 1), ["Status"] = r.Status
            }).ToList();

        /// <summary>The studio page: key figures, then tabs with the room table and the dry run.</summary>
        public static string RenderRoomLabelsHtmlString(IEnumerable<RoomLabelRecord>? records, string lang = "tr", RoomLabelDryRunSummary? dryRun = null, IDictionary<string, object>? uiState = null)
        {
            // Only "en", trimmed and compared case-insensitively, gives English; anything else,
            // including null, gives Turkish.
            bool en = string.Equals((lang ?? "tr").Trim(), "en", StringComparison.OrdinalIgnoreCase);
            string T(string tr, string e) => en ? e : tr;
            var list = (records ?? Enumerable.Empty<RoomLabelRecord>()).ToList();
            // The plan keeps the order and count of list, so plan.Labels[i] belongs to list[i] in
            // the row loop.
            var plan = Plan3DRoomLabelElevationsAndCollisionOffsets(list);
            // The dry-run tab opens only when the UI state asks for it and a dry run exists;
            // otherwise the rooms tab opens, so the page never opens on an empty dry-run pane.
            string tab = uiState != null && uiState.TryGetValue("active_tab", out var t) && Convert.ToString(t, Inv) == "dryrun" && dryRun != null ? "dryrun" : "rooms";
            var b = new StringBuilder();
            // The tab buttons switch panes in the page's own script, with no call back to the
            // tool.
            b.Append("<!DOCTYPE html><html lang='").Append(en ? "en" : "tr").Append("'><head><meta charset='utf-8'/><title>3D Room Name</title><style>")
             .Append("body{font-family:'Segoe UI',system-ui,sans-serif;margin:16px;}table{border-collapse:collapse;width:100%;font-size:12px;}th,td{border:1px solid #CBD5E1;padding:4px 6px;text-align:left;}")
             .Append(".kpi-grid{display:flex;gap:18px;margin-bottom:10px;}.rl-pane{display:none;}.rl-pane.active{display:block;}</style></head><body>")
             .Append("<div class='kpi-grid'><div>").Append(H(T("Oda", "Rooms"))).Append(": <strong>").Append(list.Count).Append("</strong></div><div>")
             .Append(H(T("Etiketli", "Tracked"))).Append(": <strong>").Append(list.Count(r => !string.IsNullOrWhiteSpace(r.OwnedLabelId))).Append("</strong></div><div>")
             .Append(H(T("Çakışma ofseti", "Collision offsets"))).Append(": <strong>").Append(plan.CollisionResolvedCount).Append("</strong></div></div>")
             .Append("<div class='rl-tabs'><button type='button' onclick=\"document.querySelectorAll('.rl-pane').forEach(function(p){p.classList.toggle('active',p.id==='rlRooms')})\">")
             .Append(H(T("Odalar", "Rooms"))).Append("</button><button type='button' onclick=\"document.querySelectorAll('.rl-pane').forEach(function(p){p.classList.toggle('active',p.id==='rlDry')})\">Dry-Run</button></div>")
             .Append("<div id='rlRooms' class='rl-pane").Append(tab == "rooms" ? " active" : string.Empty).Append("'><table><tr><th>ID</th><th>")
             .Append(H(T("No", "Number"))).Append("</th><th>").Append(H(T("Ad", "Name"))).Append("</th><th>").Append(H(T("Kat", "Level"))).Append("</th><th>")
             .Append(H(T("Alan", "Area"))).Append("</th><th>Z (mm)</th><th>").Append(H(T("Etiket", "Label"))).Append("</th><th>").Append(H(T("Durum", "Status"))).Append("</th></tr>");
            for (int i = 0; i < list.Count; i++)
            {
                var r = list[i];
                b.Append("<tr data-row-id='").Append(H(r.RoomId)).Append("'><td>").Append(H(r.RoomId)).Append("</td><td>").Append(H(r.RoomNumber)).Append("</td><td>")
                 .Append(H(r.RoomName)).Append("</td><td>").Append(H(r.LevelName)).Append("</td><td>").Append(H(r.AreaDisplay)).Append("</td><td>")
                 .Append(N(plan.Labels[i].FinalZMm)).Append("</td><td>").Append(string.IsNullOrWhiteSpace(r.OwnedLabelId) ? "-" : "#" + H(r.OwnedLabelId))
                 .Append("</td><td>").Append(H(r.Status)).Append("</td></tr>");
            }
            b.Append("</table></div><div id='rlDry' class='rl-pane").Append(tab == "dryrun" ? " active" : string.Empty).Append("'>");
            if (dryRun == null) b.Append("<p>").Append(H(T("Dry-Run henüz çalıştırılmadı.", "Dry-Run has not been run yet."))).Append("</p>");
            else
            {
                b.Append("<p>").Append(H(T("Yeni", "Create"))).Append(": <strong>").Append(dryRun.WillCreate).Append("</strong> · ").Append(H(T("Güncelle", "Update")))
                 .Append(": <strong>").Append(dryRun.WillUpdate).Append("</strong> · ").Append(H(T("Değişmeyen", "Unchanged"))).Append(": <strong>").Append(dryRun.WillLeaveUnchanged)
                 .Append("</strong> · ").Append(H(T("Yetim silme", "Orphan deletes"))).Append(": <strong>").Append(dryRun.WillDeleteOrphans).Append("</strong></p>");
                // Dry-run warnings are listed above the item table.
                foreach (var w in dryRun.Warnings) b.Append("<p>").Append(H(w)).Append("</p>");
                b.Append("<table>");
                foreach (var item in dryRun.Items)
                    b.Append("<tr><td>").Append(H(item.RoomNumber)).Append("</td><td>").Append(H(item.RoomName)).Append("</td><td>").Append(H(item.Action)).Append("</td><td>").Append(H(item.Detail)).Append("</td></tr>");
                b.Append("</table>");
            }
            return b.Append("</div></body></html>").ToString();
        }

        /// <summary>The command deck: title, subtitle, the settings grid (fields named as the
        /// payload keys the studio reads) and the action buttons.</summary>
        public static (string, string, string, string) BuildCommandDeckFragments(
            string scopeMode, double zOffsetMm, IReadOnlyList<string> levelNames, IEnumerable<string>? selectedLevels,
            IReadOnlyList<(string Id, string Label)>? familySymbols, string? selectedSymbolId, string placementMode,
            bool includeName, bool includeNumber, bool includeArea, bool includeVolume, bool includeDepartment,
            bool updateExisting, bool deleteOrphans, string textCase, string textSizeMm, double rotationDeg, string lang = "tr")
        {
            // The same language rule as the page: only "en" gives English.
            bool en = string.Equals((lang ?? "tr").Trim(), "en", StringComparison.OrdinalIgnoreCase);
            string T(string tr, string e) => en ? e : tr;
            // Levels are matched ordinally against the names offered, so a selected name with
            // different case is not marked selected.
            var chosen = new HashSet<string>(selectedLevels ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // The helpers escape values and labels; keys are inserted as written, since every
            // caller passes a constant.
            string Opt(string value, string label, bool on) => "<option value='" + H(value) + "'" + (on ? " selected='selected'" : string.Empty) + ">" + H(label) + "</option>";
            string Check(string key, string label, bool on) => "<label class='prm-pill'><input type='checkbox' data-prm-key='" + key + "'" + (on ? " checked='checked'" : string.Empty) + "/> " + H(label) + "</label>";
            string Text(string key, string label, string value) => "<div><label>" + H(label) + "</label><input type='text' data-prm-key='" + key + "' value='" + H(value) + "'/></div>";

            // The placement point stays on interior_point unless the mode is exactly "centroid".
            // The case select shows preserve unless the mode is "upper" or "lower", and the label
            // type falls back to "auto" when no symbol id or "auto" is given.
            string grid =
                "<div class='prm-sbox'><h4>" + H(T("Kapsam", "Scope")) + "</h4><select data-prm-key='scope'>"
                + Opt("all_rooms", T("Tüm odalar", "All rooms"), scopeMode == "all_rooms") + Opt("selected_rooms", T("Seçili odalar", "Selected rooms"), scopeMode == "selected_rooms")
                + Opt("by_level", T("Kata göre", "By level"), scopeMode == "by_level") + "</select>"
                + "<select multiple='multiple' data-prm-multi='levels' size='4'>" + string.Concat((levelNames ?? Array.Empty<string>()).Select(l => Opt(l, l, chosen.Contains(l)))) + "</select></div>"
                + "<div class='prm-sbox'><h4>" + H(T("Yerleşim", "Placement")) + "</h4><div class='prm-grid2'>"
                + Text("z_offset_mm", T("Z ofseti (mm)", "Z offset (mm)"), zOffsetMm.ToString("G", Inv))
                + Text("rotation_deg", T("Döndürme (°)", "Rotation (°)"), rotationDeg.ToString("G", Inv))
                + Text("text_size_mm", T("Metin boyutu (mm)", "Text size (mm)"), textSizeMm ?? string.Empty)
                + "<div><label>" + H(T("Nokta", "Point")) + "</label><select data-prm-key='placement_mode'>" + Opt("interior_point", T("Oda noktası", "Room point"), placementMode != "centroid")
                + Opt("centroid", T("Ağırlık merkezi", "Centroid"), placementMode == "centroid") + "</select></div>"
                + "<div><label>" + H(T("Harf", "Case")) + "</label><select data-prm-key='text_case'>" + Opt("preserve", T("Koru", "Preserve"), textCase != "upper" && textCase != "lower")
                + Opt("upper", T("BÜYÜK", "UPPER"), textCase == "upper") + Opt("lower", T("küçük", "lower"), textCase == "lower") + "</select></div>"
                + "<div><label>" + H(T("Etiket tipi", "Label type")) + "</label><select data-prm-key='family_symbol_id'>" + Opt("auto", T("Otomatik", "Automatic"), string.IsNullOrEmpty(selectedSymbolId) || selectedSymbolId == "auto")
                + string.Concat((familySymbols ?? Array.Empty<(string Id, string Label)>()).Select(s => Opt(s.Id, s.Label, s.Id == selectedSymbolId))) + "</select></div></div></div>"
                + "<div class='prm-sbox'><h4>" + H(T("İçerik", "Content")) + "</h4><div class='prm-row'>"
                + Check("include_name", T("Ad", "Name"), includeName) + Check("include_number", T("Numara", "Number"), includeNumber) + Check("include_area", T("Alan", "Area"), includeArea)
                + Check("include_volume", T("Hacim", "Volume"), includeVolume) + Check("include_department", T("Departman", "Department"), includeDepartment)
                + Check("update_existing", T("Mevcutları güncelle", "Update existing"), updateExisting) + Check("delete_orphans", T("Yetimleri sil", "Delete orphans"), deleteOrphans) + "</div></div>";

            // Each button calls triggerVeltavexToolAction with the tool id "room_3d_name" and its
            // action name; only "run" is styled as primary.
            string Button(string action, string label, bool primary = false) =>
                "<button type='button' class='prm-btn" + (primary ? " primary" : string.Empty) + "' onclick=\"triggerVeltavexToolAction('room_3d_name','" + action + "')\">" + H(label) + "</button>";
            string actions = "<div class='prm-action-group'>"
                + Button("preview", T("Önizle", "Preview")) + Button("check_scope", T("Kapsamı Kontrol Et", "Check Scope")) + Button("load_family", T("Aileyi Yükle", "Load Family"))
                + Button("select_labels", T("Etiketleri Seç", "Select Labels")) + Button("delete_labels", T("Etiketleri Sil", "Delete Labels"))
                + Button("export_csv", "CSV") + Button("export_xlsx", "Excel") + Button("export_html_report", T("HTML Rapor", "HTML Report"))
                + Button("dryrun", "Dry-Run") + Button("run", T("Etiketleri Senkronize Et", "Sync Labels"), true) + "</div>";
            // Returns title, subtitle, grid and actions in that order; the title and subtitle are
            // escaped text, while the grid and actions are ready-made markup.
            return (H(T("3B Oda Etiketi", "3D Room Name")), H(T("Her odanın merkezine ad, numara, alan, hacim ve departman etiketi yerleştirir.", "Places a label with name, number, area, volume and department at each room's centre.")), grid, actions);
        }
    }
}
