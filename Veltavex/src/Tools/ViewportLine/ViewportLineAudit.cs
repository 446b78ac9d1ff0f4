/*
 * Turns loosely typed studio options into canonical values, audits sheets and viewports given as
 * plain input records, plans alignment moves without changing anything, and renders the studio
 * deck as HTML. AuditSheets yields findings whose drift entries record the current and target
 * centres. BuildAlignDryRunPlan reads dictionary rows carrying those centres through
 * ComputeAlignTarget and reports a status for each row. BuildViewportCustomDeckHtml renders the
 * sheet_catalog list from the lazy catalog report as the sheet picker, and the last plan's
 * operations as a table. Positions are in feet and tolerances and moves in millimetres, converted
 * through MmPerFt; the only shared state is a read-only array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;
using Veltavex.Shared.Studio;

namespace Veltavex.Tools.ViewportLine
{
    /// <summary>
    /// Pure rules of the Viewport Line studio: option normalising, the sheet/viewport audit on
    /// plain inputs, the alignment dry run and the command deck. No Revit calls here.
    /// </summary>
    public static class ViewportLineAudit
    {
        /// <summary>
        /// Millimetres per foot: positions stay in feet while tolerances and reported distances are
        /// in millimetres, so 0.01 ft becomes 3.048 mm.
        /// </summary>
        public const double MmPerFt = 304.8;
        /// <summary>
        /// Only these view type names count as plans, matched ordinally, so the case must match
        /// exactly.
        /// </summary>
        private static readonly string[] PlanViewTypes = { "FloorPlan", "CeilingPlan", "EngineeringPlan", "AreaPlan" };

        /// <summary>
        /// Null, blank or unknown text falls back to "center"; " Horizontal " becomes "x". Both
        /// ComputeAlignTarget and BuildAlignDryRunPlan go through here, so they agree on the mode.
        /// </summary>
        public static string NormalizeAlignMode(string mode)
        {
            switch ((mode ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "x": case "x_only": case "horizontal": return "x";
                case "y": case "y_only": case "vertical": return "y";
                case "grid": case "snap": return "grid";
                default: return "center";
            }
        }

        /// <summary>Known aliases map to active_sheet, selected or all_sheets; anything else comes back folded, for the caller to reject.</summary>
        public static string NormalizeScopeAlias(string scope)
        {
            // Null becomes the empty string, which the first case maps to active_sheet, so a
            // missing scope means the active sheet.
            var s = (scope ?? string.Empty).Trim().ToLowerInvariant();
            switch (s)
            {
                case "": case "active": case "active_sheet": case "current": case "current_sheet": case "sheet": return "active_sheet";
                case "all": case "all_sheets": case "project": case "all_project_sheets": return "all_sheets";
                case "selected": case "selection": case "selected_viewports": return "selected";
                // An unknown value comes back trimmed and lower-cased, so " Foo " becomes "foo".
                default: return s;
            }
        }

        /// <summary>Reads color_rgb, line_color, color_hex, then color_preset; the first that parses wins, else black.</summary>
        public static (byte, byte, byte) NormalizeColorOption(IDictionary<string, object> payload)
        {
            // The key order sets priority: a valid color_rgb beats every later key. A key whose
            // value fails to parse is passed over and the next key is tried.
            foreach (var key in new[] { "color_rgb", "line_color", "color_hex", "color_preset" })
            {
                if (payload != null && payload.TryGetValue(key, out var raw) && raw != null)
                {
                    // Values are read as invariant text, so a boxed string such as "30,90,200" or
                    // "#1E5AC8" parses. Preset words below match in any case.
                    var text = Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                    switch (text.ToLowerInvariant())
                    {
                        // Presets are rewritten to RGB text and then parsed like any other value,
                        // so "Red" yields (200,30,30). Unknown words fall through and fail to
                        // parse.
                        case "black": text = "0,0,0"; break;
                        case "dark_gray": case "gray": text = "100,100,100"; break;
                        case "red": text = "200,30,30"; break;
                        case "blue": text = "30,90,200"; break;
                    }
                    if (TryParseRgbText(text, out var rgb)) return (rgb.r, rgb.g, rgb.b);
                }
            }
            // Black is returned when the payload is null or no key yields a parsable colour.
            return (0, 0, 0);
        }

        /// <summary>Accepts "R,G,B" (commas, semicolons or spaces) or "#RRGGBB"; every part must be 0-255.</summary>
        public static bool TryParseRgbText(string text, out (byte r, byte g, byte b) rgb)
        {
            // The out value is set first, so every failing path leaves it at (0,0,0).
            rgb = (0, 0, 0);
            var s = (text ?? string.Empty).Trim();
            if (s.StartsWith("#", StringComparison.Ordinal))
            {
                // A length of exactly 7 means six hex digits, whose largest value 0xFFFFFF fits in
                // an int. A sign or any non-hex character fails the parse.
                if (s.Length != 7 || !int.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex)) return false;
                // The bytes are split by shifting. For "#1E5AC8", hex >> 16 is 0x1E = 30, (hex >>
                // 8) & 0xFF is 0x5A = 90, and hex & 0xFF is 0xC8 = 200.
                rgb = ((byte)(hex >> 16), (byte)((hex >> 8) & 0xFF), (byte)(hex & 0xFF));
                return true;
            }
            // Separators may be mixed and repeated because empty entries are dropped, so "30, 90
            // 200" gives three parts.
            var parts = s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The string array is handed over as an IEnumerable, so range checking stays in one
            // place.
            if (parts.Length != 3 || !TryValidateRgb(parts, out var t)) return false;
            rgb = (t.Item1, t.Item2, t.Item3);
            return true;
        }

        /// <summary>Three whole numbers 0-255 (ints, longs or numeric text).</summary>
        public static bool TryValidateRgb(object value, out (byte, byte, byte) rgb)
        {
            rgb = (0, 0, 0);
            // Strings are rejected even though they are enumerable; otherwise "123" would be read
            // as the three characters 1, 2 and 3.
            if (!(value is IEnumerable items) || value is string) return false;
            var parts = new List<int>();
            foreach (var item in items)
            {
                // Each item is turned into invariant text and parsed as a whole number. An item of
                // 1.5 becomes "1.5" and fails, and the first bad item ends the loop.
                if (!int.TryParse(Convert.ToString(item, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 0 || n > 255) return false;
                parts.Add(n);
            }
            // The count is checked after the loop, so two or four valid items still fail.
            if (parts.Count != 3) return false;
            // The byte casts cannot wrap because each part was range-checked above.
            rgb = ((byte)parts[0], (byte)parts[1], (byte)parts[2]);
            return true;
        }

        /// <summary>
        /// A null view type is treated as empty, which is never a plan.
        /// </summary>
        public static bool IsPlanViewType(string viewType) => PlanViewTypes.Contains(viewType ?? string.Empty, StringComparer.Ordinal);

        /// <summary>
        /// Audits sheets: empty sheets, overlapping viewports, mixed scales, repeated sheet names,
        /// pinned viewports, and the drift of each sheet's main plan viewport (largest box) from
        /// the reference sheet's (the given sheet when it has a plan, else the first that does).
        /// </summary>
        public static SheetViewportAuditResult AuditSheets(IEnumerable<SheetAuditInput> sheets, double toleranceMm, long? referenceSheetId)
        {
            // A null sequence audits nothing, and null sheets are dropped before counting.
            var list = (sheets ?? Enumerable.Empty<SheetAuditInput>()).Where(s => s != null).ToList();
            var findings = new List<SheetViewportFinding>();
            var drifted = new List<SheetViewportFinding>();
            // These counters feed both the result and the health score; locked is only reported
            // and never lowers the score.
            int empty = 0, overlapSheets = 0, mixed = 0, locked = 0;

            // Sheet-level findings carry no viewport fields; viewport-level ones go through
            // ViewportFinding.
            SheetViewportFinding SheetFinding(SheetAuditInput s, string category, string severity, string text, string action) => new SheetViewportFinding
            {
                SheetId = s.SheetId, SheetNumber = s.SheetNumber, SheetName = s.SheetName,
                Category = category, Severity = severity, Explanation = text, RecommendedAction = action
            };

            // Names are trimmed and compared ignoring case, so "Plan" and " plan " collide, and
            // blank names are ignored. Every sheet in a colliding group is kept, so two sheets
            // sharing a name count as 2.
            var dupNames = list.GroupBy(s => (s.SheetName ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Key.Length > 0 && g.Count() > 1).SelectMany(g => g).ToList();
            foreach (var s in dupNames)
            {
                findings.Add(SheetFinding(s, "duplicate_name", "info", "Sheet name '" + s.SheetName + "' is used by more than one sheet.", "Rename sheet"));
            }

            foreach (var s in list)
            {
                var vps = s.Viewports ?? new List<ViewportAuditInput>();
                // Locked viewports are counted before the empty check, so every non-empty sheet
                // contributes its locked count.
                locked += vps.Count(v => v.IsLocked);
                // Empty sheets skip the overlap and scale checks; they can still take part in the
                // duplicate-name check.
                if (vps.Count == 0)
                {
                    empty++;
                    findings.Add(SheetFinding(s, "empty_sheet", "warning", "Sheet has no placed viewports.", "Place views or remove sheet"));
                    continue;
                }
                var overlapped = false;
                // Each unordered pair is tested once. The finding goes on the earlier viewport and
                // names the later one, and a sheet counts once in overlapSheets however many pairs
                // overlap.
                for (int i = 0; i < vps.Count; i++)
                {
                    for (int j = i + 1; j < vps.Count; j++)
                    {
                        if (!BoxesOverlap(vps[i], vps[j])) continue;
                        overlapped = true;
                        findings.Add(ViewportFinding(s, vps[i], "overlap", "warning",
                            "Viewport overlaps '" + vps[j].ViewName + "' on this sheet.", "Move viewport"));
                    }
                }
                if (overlapped) overlapSheets++;
                // Mixed scales means more than one distinct Scale value; scales 100 and 50 give
                // "1:100, 1:50".
                if (vps.Select(v => v.Scale).Distinct().Count() > 1)
                {
                    mixed++;
                    findings.Add(SheetFinding(s, "mixed_scale", "info",
                        "Viewports use mixed scales: " + string.Join(", ", vps.Select(v => "1:" + v.Scale).Distinct()) + ".", "Review scales"));
                }
            }

            // Each sheet's main plan is its largest plan viewport by width times height. Ties go
            // to the lowest ViewportId so the pick is repeatable. Sheets without a plan viewport
            // drop out here.
            var mains = list
                .Select(s => (sheet: s, vp: (s.Viewports ?? new List<ViewportAuditInput>()).Where(v => IsPlanViewType(v.ViewType))
                    .OrderByDescending(v => v.WidthMm * v.HeightMm).ThenBy(v => v.ViewportId).FirstOrDefault()))
                .Where(p => p.vp != null).ToList();
            // When no sheet matches, this yields a default tuple whose vp is null, which the next
            // line uses to fall back to the first sheet with a plan, in input order.
            var reference = mains.FirstOrDefault(p => referenceSheetId.HasValue && p.sheet.SheetId == referenceSheetId.Value);
            if (reference.vp == null) reference = mains.FirstOrDefault();
            double maxDrift = 0.0;
            // Drift needs a reference and at least one other sheet with a plan; with a single plan
            // nothing is compared.
            if (reference.vp != null && mains.Count > 1)
            {
                foreach (var (sheet, vp) in mains)
                {
                    // The reference is skipped by object identity, not by id, so another input
                    // record with the same SheetId is still compared.
                    if (ReferenceEquals(sheet, reference.sheet)) continue;
                    // Centre differences in feet become millimetres. A sheet 0.01 ft right of the
                    // reference gives dx = 3.048 mm, and with dy = 0 the drift is 3.05 mm, which
                    // exceeds a 2.5 mm tolerance.
                    var dx = (vp.CenterXFt - reference.vp.CenterXFt) * MmPerFt;
                    var dy = (vp.CenterYFt - reference.vp.CenterYFt) * MmPerFt;
                    // The drift is rounded to two decimals before the tolerance test, so the
                    // rounded value is what gets compared.
                    var drift = Math.Round(Math.Sqrt(dx * dx + dy * dy), 2);
                    // A drift equal to the tolerance is not flagged.
                    if (drift <= toleranceMm) continue;
                    maxDrift = Math.Max(maxDrift, drift);
                    // The target centre is the reference centre, and dx and dy are signed from the
                    // reference to this viewport. Drift findings go into both the full list and
                    // the drifted list.
                    var f = ViewportFinding(sheet, vp, "drift", "warning",
                        string.Format(CultureInfo.InvariantCulture, "Plan viewport is {0:0.##} mm off the reference sheet {1} position.", drift, reference.sheet.SheetNumber),
                        "Align to reference", drift, Math.Round(dx, 2), Math.Round(dy, 2), reference.vp.CenterXFt, reference.vp.CenterYFt);
                    findings.Add(f);
                    drifted.Add(f);
                }
            }

            // Penalties: 10 per drifted viewport, 5 per overlapping sheet, 3 per empty sheet, 2
            // per mixed-scale sheet and 2 per duplicate-name sheet. Two drifted, one overlap, one
            // mixed and two duplicate-name sheets give 100-20-5-2-4 = 69, grade D; the score never
            // drops below 0.
            var score = Math.Max(0, 100 - 10 * drifted.Count - 5 * overlapSheets - 3 * empty - 2 * mixed - 2 * dupNames.Count);
            // When no sheet has a plan viewport, the reference id and centres are null and the
            // reference number is empty.
            return new SheetViewportAuditResult
            {
                TotalSheets = list.Count,
                TotalViewports = list.Sum(s => s.Viewports?.Count ?? 0),
                EmptySheetCount = empty,
                OverlapSheetCount = overlapSheets,
                MixedScaleSheetCount = mixed,
                DuplicateNameCount = dupNames.Count,
                DriftedViewportCount = drifted.Count,
                LockedViewportCount = locked,
                MaxDriftMm = maxDrift,
                DriftToleranceMm = toleranceMm,
                HealthScore = score,
                Grade = score >= 90 ? "A" : score >= 80 ? "B" : score >= 70 ? "C" : score >= 60 ? "D" : "F",
                ReferenceSheetId = reference.vp != null ? reference.sheet.SheetId : (long?)null,
                ReferenceSheetNumber = reference.vp != null ? reference.sheet.SheetNumber : string.Empty,
                ReferenceCenterXFt = reference.vp?.CenterXFt,
                ReferenceCenterYFt = reference.vp?.CenterYFt,
                Findings = findings,
                DriftedViewports = drifted,
            };
        }

        /// <summary>
        /// Non-drift findings take the defaults: zero drift and offsets and no target centre, so
        /// only drift findings carry a target to align to.
        /// </summary>
        private static SheetViewportFinding ViewportFinding(SheetAuditInput s, ViewportAuditInput v, string category, string severity, string text, string action,
            double drift = 0.0, double dx = 0.0, double dy = 0.0, double? targetX = null, double? targetY = null) => new SheetViewportFinding
        {
            SheetId = s.SheetId, SheetNumber = s.SheetNumber, SheetName = s.SheetName,
            ViewportId = v.ViewportId, ViewId = v.ViewId, ViewName = v.ViewName, ViewType = v.ViewType,
            Scale = "1:" + v.Scale.ToString(CultureInfo.InvariantCulture), Category = category, Severity = severity,
            DriftMm = drift, DxMm = dx, DyMm = dy, CenterXFt = v.CenterXFt, CenterYFt = v.CenterYFt,
            TargetCenterXFt = targetX, TargetCenterYFt = targetY, IsLocked = v.IsLocked, IsTemplateControlled = v.IsTemplateControlled,
            Explanation = text, RecommendedAction = action
        };

        /// <summary>Boxes overlap only with a positive shared area; unknown bounds never overlap.</summary>
        public static bool BoxesOverlap(ViewportAuditInput a, ViewportAuditInput b)
        {
            // Any missing bound on either box returns false, so viewports without known extents
            // never count as overlapping.
            if (!a.MinXFt.HasValue || !a.MaxXFt.HasValue || !a.MinYFt.HasValue || !a.MaxYFt.HasValue
                || !b.MinXFt.HasValue || !b.MaxXFt.HasValue || !b.MinYFt.HasValue || !b.MaxYFt.HasValue) return false;
            // The epsilon makes edges that merely touch count as apart. With a.MaxX = 1.0 and
            // b.MinX = 1.0, the test 1.0 < 1.0 - 1e-6 fails.
            const double eps = 1e-6;
            return a.MinXFt.Value < b.MaxXFt.Value - eps && b.MinXFt.Value < a.MaxXFt.Value - eps
                && a.MinYFt.Value < b.MaxYFt.Value - eps && b.MinYFt.Value < a.MaxYFt.Value - eps;
        }

        /// <summary>The report the studio opens with: the sheet list only, no viewports audited yet.</summary>
        public static Dictionary<string, object> BuildLazySheetCatalogReport(IEnumerable<SheetAuditInput> catalog, double toleranceMm, long? activeSheetId, string lang)
        {
            // Unlike AuditSheets, null entries are not filtered out here.
            var sheets = (catalog ?? Enumerable.Empty<SheetAuditInput>()).ToList();
            // The report starts from a result with only the sheet total and tolerance set; every
            // other count stays at its default until sheets are scanned.
            var report = new SheetViewportAuditResult { TotalSheets = sheets.Count, DriftToleranceMm = toleranceMm }.ToDictionary();
            report["is_lazy_catalog"] = true;
            report["active_sheet_id"] = activeSheetId;
            report["sheet_catalog"] = SheetCatalogRows(sheets);
            // An empty list marks that no sheet has been scanned yet.
            report["scanned_sheet_ids"] = new List<long>();
            report["lang"] = lang;
            return report;
        }

        /// <summary>
        /// The viewport count is 0 when a sheet's list is null. These rows are what the deck's
        /// sheet picker reads from sheet_catalog.
        /// </summary>
        public static List<Dictionary<string, object>> SheetCatalogRows(IEnumerable<SheetAuditInput> sheets) => sheets
            .Select(s => new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["sheet_id"] = s.SheetId, ["sheet_number"] = s.SheetNumber, ["sheet_name"] = s.SheetName, ["viewport_count"] = s.Viewports?.Count ?? 0
            }).ToList();

        /// <summary>
        /// Where a drifted row moves: "center" to the reference centre, "x"/"y" on that axis only,
        /// "grid" to the reference centre rounded to the snap grid (sheet millimetres).
        /// </summary>
        public static (double x, double y) ComputeAlignTarget(IDictionary<string, object> row, string alignMode, double snapMm)
        {
            // Missing or unparsable centres read as 0.
            double cx = GetDouble(row, "center_x_ft"), cy = GetDouble(row, "center_y_ft");
            // A missing target falls back to the current centre, so that axis stays where it is.
            double tx = GetDouble(row, "target_center_x_ft", cx), ty = GetDouble(row, "target_center_y_ft", cy);
            switch (NormalizeAlignMode(alignMode))
            {
                // X mode moves only horizontally, keeping the current y.
                case "x": return (tx, cy);
                case "y": return (cx, ty);
                case "grid":
                    // A zero or negative snap falls back to 5 mm.
                    var step = snapMm > 0 ? snapMm : 5.0;
                    // Each target is converted to millimetres, rounded to a whole number of steps,
                    // and converted back. A target x of 1.0 ft is 304.8 mm, 60.96 steps of 5 mm,
                    // rounds to 61, and gives 305 mm, about 1.000656 ft. Math.Round sends exact
                    // halves to the even step.
                    return (Math.Round(tx * MmPerFt / step) * step / MmPerFt, Math.Round(ty * MmPerFt / step) * step / MmPerFt);
                // Center and every unknown mode land exactly on the target centre.
                default: return (tx, ty);
            }
        }

        public static Dictionary<string, object> BuildAlignDryRunPlan(IEnumerable<Dictionary<string, object>> rows, string alignMode, double snapMm, double toleranceMm, string lang)
        {
            // Any language other than "en" gets the non-English summary text.
            var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            var mode = NormalizeAlignMode(alignMode);
            var ops = new List<Dictionary<string, object>>();
            int planned = 0, lockedCount = 0;
            foreach (var row in rows ?? Enumerable.Empty<Dictionary<string, object>>())
            {
                // The move is measured from the current centre to the computed target, so x and y
                // modes move less than the full drift.
                var (tx, ty) = ComputeAlignTarget(row, mode, snapMm);
                var dx = (tx - GetDouble(row, "center_x_ft")) * MmPerFt;
                var dy = (ty - GetDouble(row, "center_y_ft")) * MmPerFt;
                var move = Math.Round(Math.Sqrt(dx * dx + dy * dy), 2);
                // A missing is_locked key passes null to the truthiness check.
                var isLocked = PyText.Truthy(row.TryGetValue("is_locked", out var l) ? l : null);
                // Locked wins: a locked viewport is skipped even when it would move, and it is not
                // counted as planned. A move under 0.01 mm counts as already aligned.
                string status = isLocked ? "SKIP_LOCKED" : move < 0.01 ? "ALREADY_ALIGNED" : "WILL_MOVE";
                if (status == "WILL_MOVE") planned++;
                if (isLocked) lockedCount++;
                ops.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["viewport_id"] = row.TryGetValue("viewport_id", out var vid) ? vid : null,
                    ["sheet_id"] = row.TryGetValue("sheet_id", out var sid) ? sid : null,
                    ["sheet_number"] = Convert.ToString(row.TryGetValue("sheet_number", out var sn) ? sn : null, CultureInfo.InvariantCulture),
                    ["view_name"] = Convert.ToString(row.TryGetValue("view_name", out var vn) ? vn : null, CultureInfo.InvariantCulture),
                    ["drift_mm"] = GetDouble(row, "drift_mm"),
                    ["move_dx_mm"] = Math.Round(dx, 2),
                    ["move_dy_mm"] = Math.Round(dy, 2),
                    ["move_mm"] = move,
                    ["target_center_x_ft"] = tx,
                    ["target_center_y_ft"] = ty,
                    ["status"] = status,
                });
            }
            // The plan is data only. Nothing is moved here, and the counts describe the operations
            // listed.
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["kind"] = "align",
                ["align_mode"] = mode,
                ["snap_mm"] = snapMm,
                ["drift_tolerance_mm"] = toleranceMm,
                ["planned_count"] = planned,
                ["skipped_locked_count"] = lockedCount,
                ["operations"] = ops,
                ["summary_message"] = isEn
                    ? $"Dry-Run: {planned} viewport(s) will move ({mode}), {lockedCount} locked skipped."
                    : $"Dry-Run: {planned} viewport taşınacak ({mode}), {lockedCount} kilitli atlanacak.",
            };
        }

        /// <summary>
        /// The value is rendered as invariant text and parsed with the float style. "2.5" parses,
        /// while "2,5" or null falls back; a boxed double survives the round trip.
        /// </summary>
        public static double GetDouble(IDictionary<string, object> d, string key, double fallback = 0.0)
        {
            if (d != null && d.TryGetValue(key, out var v) && v != null
                && double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) return x;
            return fallback;
        }

        /// <summary>The studio deck: scope and style options, the sheet picker, the action buttons and the dry-run table.</summary>
        public static string BuildViewportCustomDeckHtml(
            IEnumerable<string> patternNames,
            IDictionary<string, object> settings,
            int driftedCount,
            string activeSheetLabel,
            string statusMessage,
            bool statusIsError,
            string lang,
            IDictionary<string, object> report,
            IDictionary<string, object> uiState,
            IDictionary<string, object> lastDryRun)
        {
            // T takes the non-English text first and the English text second. E escapes every
            // dynamic value, and S returns the fallback when the key is absent or null.
            var isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
            string T(string tr, string en) => isEn ? en : tr;
            string E(object o) => PyText.HtmlEscape(Convert.ToString(o, CultureInfo.InvariantCulture) ?? string.Empty);
            string S(string key, string fallback) => settings != null && settings.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : fallback;
            // An option is marked selected when its value equals the current setting ordinally; if
            // none matches, none is marked.
            string Select(string key, IEnumerable<(string value, string label)> options)
            {
                var current = S(key, string.Empty);
                return "<select data-prm-key='" + key + "'>" + string.Concat(options.Select(o =>
                    "<option value='" + E(o.value) + "'" + (o.value == current ? " selected" : "") + ">" + E(o.label) + "</option>")) + "</select>";
            }
            string Box(string label, string control) => "<label class='prm-deck-box'><span>" + E(label) + "</span>" + control + "</label>";
            // Action names are fixed literals below and are not escaped; only the label text is
            // escaped.
            string Button(string action, string label) => "<button type='button' class='prm-btn' onclick=\"triggerVeltavexToolAction('viewport_liner','" + action + "')\">" + E(label) + "</button>";

            var boxes = new StringBuilder();
            boxes.Append(Box(T("Kapsam", "Scope"), Select("scope", new[] { ("active_sheet", T("Aktif Pafta", "Active Sheet")), ("selected", T("Seçili", "Selected")), ("all_sheets", T("Tüm Paftalar", "All Project Sheets")) })));
            // Pattern names serve as both option value and label, so the saved setting must hold
            // the exact name.
            boxes.Append(Box(T("Çizgi Deseni", "Line Pattern"), Select("pattern_name", (patternNames ?? Enumerable.Empty<string>()).Select(n => (n, n)))));
            // Line weights 1 through 16 are offered as text values.
            boxes.Append(Box(T("Çizgi Kalınlığı", "Line Weight"), Select("line_weight", Enumerable.Range(1, 16).Select(i => (i.ToString(CultureInfo.InvariantCulture), i.ToString(CultureInfo.InvariantCulture))))));
            // The colour is a free text field, defaulting to black when settings lack color_rgb.
            boxes.Append(Box(T("Renk (R,G,B)", "Color (R,G,B)"), "<input type='text' data-prm-key='color_rgb' value='" + E(S("color_rgb", "0,0,0")) + "'>"));
            boxes.Append(Box(T("Hizalama", "Align Mode"), Select("align_mode", new[] { ("center", T("Merkez", "Center")), ("x", "X"), ("y", "Y"), ("grid", T("Izgara", "Grid")) })));
            boxes.Append(Box(T("Izgara (mm)", "Snap (mm)"), "<input type='number' data-prm-key='snap_mm' value='" + E(S("snap_mm", "5")) + "'>"));
            boxes.Append(Box(T("Tolerans (mm)", "Tolerance (mm)"), "<input type='number' data-prm-key='drift_tolerance_mm' value='" + E(S("drift_tolerance_mm", "2.5")) + "'>"));

            // The picker box is opened here and closed after the rows, so it is always present
            // even with no catalog.
            var picker = new StringBuilder("<div class='prm-deck-box vl-sheet-picker'><span>" + E(T("Paftalar", "Sheets")) + "</span>");
            // Checkboxes appear only when the report's sheet_catalog is enumerable, and rows that
            // are not dictionaries are skipped. Every checkbox shares the multi key sheet_ids.
            if (report != null && report.TryGetValue("sheet_catalog", out var cat) && cat is IEnumerable rows)
            {
                foreach (var r in rows.OfType<IDictionary<string, object>>())
                {
                    picker.Append("<label><input type='checkbox' data-prm-multi='sheet_ids' value='" + E(r["sheet_id"]) + "'> " + E(r["sheet_number"]) + " - " + E(r["sheet_name"]) + "</label>");
                }
            }
            boxes.Append(picker.Append("</div>"));

            var actions = string.Concat(
                Button("scan_sheets", T("Seçili Paftaları Tara", "Scan Selected Sheets")),
                Button("audit_all_sheets", T("Tüm Paftaları Tara", "Audit All Sheets")),
                Button("refresh", T("Yenile", "Refresh")),
                Button("dryrun_align", T("Hizalama Dry-Run", "Align Dry-Run")),
                Button("dryrun_lines", T("Stil Dry-Run", "Style Dry-Run")),
                Button("apply_dryrun", T("Dry-Run'ı Uygula", "Apply Dry-Run")),
                Button("align_drift", T("Kaymaları Hizala", "Align Drifted")),
                Button("apply_lines", T("Sınır Stilini Uygula", "Apply Boundary Style")),
                Button("select_flagged", T("Uyarılıları Seç", "Select Flagged")),
                Button("export_csv", "CSV"), Button("export_xlsx", "Excel"), Button("export_html_report", T("HTML Rapor", "HTML Report")));

            // The subtitle shows the active sheet label and the drifted plan count passed in by
            // the caller.
            var subtitle = activeSheetLabel + " | " + T("Kayan plan: ", "Drifted plans: ") + driftedCount.ToString(CultureInfo.InvariantCulture);
            var html = new StringBuilder(ThemeShell.BuildDeckCardWrapper("viewport_liner", "Viewport Line Studio", subtitle, boxes.ToString(), actions));
            // The status block is shown only for a non-empty message, and gains the error class
            // when statusIsError is set.
            if (!string.IsNullOrEmpty(statusMessage))
            {
                html.Append("<div class='prm-status" + (statusIsError ? " prm-status-error" : "") + "'>" + E(statusMessage) + "</div>");
            }
            // The table appears only when the last dry run has an enumerable operations entry.
            if (lastDryRun != null && lastDryRun.TryGetValue("operations", out var opsRaw) && opsRaw is IEnumerable ops)
            {
                html.Append("<table class='prm-table vl-dryrun'><thead><tr><th>" + E(T("Pafta", "Sheet")) + "</th><th>" + E(T("Görünüm", "View")) + "</th><th>" + E(T("Durum", "Status")) + "</th><th>" + E(T("Not", "Note")) + "</th></tr></thead><tbody>");
                foreach (var op in ops.OfType<IDictionary<string, object>>())
                {
                    // The note prefers move_mm with an "mm" suffix, then a note entry, then blank.
                    // It is escaped in each branch, so it is appended without escaping again.
                    var note = op.TryGetValue("move_mm", out var mv) ? E(mv) + " mm" : E(op.TryGetValue("note", out var n) ? n : string.Empty);
                    html.Append("<tr><td>" + E(op.TryGetValue("sheet_number", out var sn) ? sn : "") + "</td><td>" + E(op.TryGetValue("view_name", out var vn) ? vn : "") + "</td><td>"
                        + E(op.TryGetValue("status", out var st) ? st : "") + "</td><td>" + note + "</td></tr>");
                }
                html.Append("</tbody></table>");
            }
            // UI state is copied after settings, so on a shared key the UI state value wins.
            var state = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var pair in settings ?? new Dictionary<string, object>()) state[pair.Key] = pair.Value;
            foreach (var pair in uiState ?? new Dictionary<string, object>()) state[pair.Key] = pair.Value;
            // The merged state goes to the control-state script so the controls can show their
            // current values.
            html.Append("<script>" + ThemeShell.BuildControlStateScript(state) + "</script>");
            return html.ToString();
        }
    }
}
