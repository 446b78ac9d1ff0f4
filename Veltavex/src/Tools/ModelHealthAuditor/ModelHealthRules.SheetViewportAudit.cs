/*
 * Audits loosely typed sheet, viewport, room and view records held as string-keyed dictionaries,
 * and turns them into finding dictionaries and scores. SummarizeSheetViewportAudit collects
 * duplicate-title findings, per-sheet composition findings and cross-sheet drift findings from
 * DetectCrossSheetViewportDrift, then derives a penalty score from their counts.
 * CalculateFindingHealthScorecard and ExportModelHealthCsvRows both read the "findings" list of a
 * summary. The Get helpers, ParseIdValue and the extractors coerce raw values for
 * EvaluateRoomHealth and EvaluateViewHealth. All members are static and share no state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Veltavex.Tools.ModelHealthAuditor
{
    public static partial class ModelHealthRules
    {
        /// <summary>
        /// Picks one viewport per sheet, chooses a reference sheet, and reports every other sheet
        /// whose chosen viewport center lies farther than the tolerance from the reference center,
        /// with the reference center as the proposed position.
        /// </summary>
        public static Dictionary<string, object> DetectCrossSheetViewportDrift(IEnumerable<Dictionary<string, object>> sheets, object referenceSheetId = null, double toleranceMm = 2.5)
        {
            // The tolerance is floored at 0.1 mm, so a zero or negative toleranceMm becomes 0.1
            // rather than flagging sub-millimetre noise.
            double tol = Math.Max(0.1, toleranceMm);
            var centers = new List<(Dictionary<string, object> sheet, Dictionary<string, object> vp, double[] c)>();
            foreach (var sheet in sheets)
            {
                // Viewports whose center cannot be read are dropped, and a sheet left with none
                // adds no entry and takes no part in the comparison.
                var vps = WDList(WGet(sheet, "viewports", null)).Where(v => SheetXY(WGet(v, "box_center_ft", null)) != null).ToList();
                var cand = vps.Where(IsSheetPlan).ToList();
                // When no viewport passes IsSheetPlan, every viewport with a readable center
                // becomes a candidate.
                if (cand.Count == 0) cand = vps;
                // OrderByDescending is stable, so when box areas tie, the earliest viewport in the
                // sheet's list wins.
                var best = cand.OrderByDescending(Area).FirstOrDefault();
                if (best != null) centers.Add((sheet, best, SheetXY(best["box_center_ft"])));
                double Area(Dictionary<string, object> v)
                {
                    var a = SheetXY(WGet(v, "box_min_ft", null));
                    var b = SheetXY(WGet(v, "box_max_ft", null));
                    if (a == null || b == null) return 0;
                    // Inverted extents are clamped to zero, so a reversed box scores zero area.
                    // For example, min (0,0) and max (2,1.5) give 3 square feet.
                    return Math.Max(0.0, b[0] - a[0]) * Math.Max(0.0, b[1] - a[1]);
                }
            }

            // The empty result keeps the same keys as the normal result, so callers can index
            // "drifted_viewports" without checking.
            if (centers.Count == 0) return PFDict("reference_sheet_id", null, "reference_viewport_id", null, "reference_center_ft", null, "tolerance_mm", tol, "drifted_count", 0, "drifted_viewports", new List<Dictionary<string, object>>());

            // The default reference is the first sheet in input order that produced a center. An
            // unmatched referenceSheetId leaves this default in place.
            var reference = centers[0];
            if (referenceSheetId != null)
            {
                foreach (var center in centers)
                {
                    // The first sheet whose id matches wins, and both sides go through WS before
                    // the comparison.
                    if (WS(WGet(center.sheet, "sheet_id", null)) == WS(referenceSheetId)) { reference = center; break; }
                }
            }

            var drifted = new List<Dictionary<string, object>>();
            foreach (var center in centers)
            {
                // Sheets are skipped by id, so any entry that shares the reference's sheet id is
                // skipped too, not only the reference entry.
                if (WS(WGet(center.sheet, "sheet_id", null)) == WS(WGet(reference.sheet, "sheet_id", null))) continue;
                // Multiplying by 304.8 turns the foot difference into millimetres. For example, dx
                // = 0.01 ft gives 3.048 mm, which exceeds the default 2.5 mm tolerance when dy is
                // 0.
                double dx = (center.c[0] - reference.c[0]) * 304.8;
                double dy = (center.c[1] - reference.c[1]) * 304.8;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                // The negated comparison also flags a NaN distance, because NaN <= tol is false.
                if (!(dist <= tol))
                {
                    drifted.Add(PFDict(
                        "sheet_id", WGet(center.sheet, "sheet_id", null),
                        "sheet_number", WS(center.sheet, "sheet_number", ""),
                        "sheet_name", WS(center.sheet, "sheet_name", ""),
                        "viewport_id", WGet(center.vp, "viewport_id", null),
                        "view_id", WGet(center.vp, "view_id", null),
                        "view_name", WS(center.vp, "view_name", ""),
                        "current_center_ft", center.c,
                        "proposed_center_ft", reference.c,
                        "dx_mm", WR(dx, 2),
                        "dy_mm", WR(dy, 2),
                        "drift_distance_mm", WR(dist, 2)
                    ));
                }
            }

            return PFDict(
                "reference_sheet_id", WGet(reference.sheet, "sheet_id", null),
                "reference_viewport_id", WGet(reference.vp, "viewport_id", null),
                "reference_center_ft", reference.c,
                "tolerance_mm", tol,
                "drifted_count", drifted.Count,
                "drifted_viewports", drifted
            );
        }

        /// <summary>
        /// Builds the full sheet audit: duplicate-title findings, one composition finding per
        /// sheet, then drift findings, followed by counts, a score and a readiness grade. A null
        /// records argument is treated as an empty list.
        /// </summary>
        public static Dictionary<string, object> SummarizeSheetViewportAudit(IEnumerable<Dictionary<string, object>> records, object referenceSheetId = null, double toleranceMm = 2.5)
        {
            var sheets = (records ?? Array.Empty<Dictionary<string, object>>()).ToList();
            var findings = new List<Dictionary<string, object>>();
            int dupNames = 0;

            // Titles are grouped after trimming and lower-casing. Blank titles and "unnamed" are
            // excluded, and ordinal key order keeps the findings in a stable order.
            foreach (var group in sheets.GroupBy(s => WS(s, "sheet_name", "").Trim().ToLowerInvariant())
                                        .Where(g => g.Key.Length > 0 && g.Key != "unnamed" && g.Count() > 1)
                                        .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // This counts sheets, not groups, so three sheets sharing one title add 3 to the
                // duplicate count.
                dupNames += group.Count();
                // Only sheets that have an id contribute to the id list. When none do, element_id
                // and sheet_id fall back to 0.
                var ids = group.Where(s => WGet(s, "sheet_id", null) != null).Select(s => s["sheet_id"]).ToList();
                findings.Add(PFDict(
                    "element_id", ids.FirstOrDefault() ?? 0, "all_element_ids", ids, "sheet_id", ids.FirstOrDefault() ?? 0,
                    "label", "Duplicate Sheet Title '" + WS(group.First(), "sheet_name", "") + "'",
                    "category", "Sheets & Viewports", "status", "Duplicate Sheet Name", "severity", "Warning", "needs_action", true,
                    "detail", "Shared across " + group.Count() + " sheets (" + string.Join(", ", group.Select(s => WS(WOr(WGet(s, "sheet_number", null), "?")))) + ")"
                ));
            }

            // Every sheet's composition result is added as a finding, and the Empty/Overlap/Mixed
            // counts below are read back from this same list.
            var compositions = sheets.Select(EvaluateSheetComposition).ToList();
            findings.AddRange(compositions);

            var drift = DetectCrossSheetViewportDrift(sheets, referenceSheetId, toleranceMm);
            var driftedList = WDList(drift["drifted_viewports"]);
            var remediableIds = new List<object>();
            // Each drifted viewport becomes a finding. Its viewport id counts as remediable only
            // when present, and element_id falls back to the sheet id.
            foreach (var d in driftedList)
            {
                object vpId = WGet(d, "viewport_id", null);
                object sheetId = WGet(d, "sheet_id", null);
                if (vpId != null) remediableIds.Add(vpId);
                findings.Add(PFDict(
                    "element_id", vpId ?? sheetId, "all_element_ids", new[] { vpId, sheetId }.Where(v => v != null).ToList(), "sheet_id", sheetId, "viewport_id", vpId,
                    "label", WS(WOr(WGet(d, "view_name", null), "Viewport")) + " (" + WS(WOr(WGet(d, "sheet_number", null), "Sheet")) + ")",
                    "category", "Cross-Sheet Alignment", "status", "Viewport Center Drift", "severity", "Warning", "needs_action", true, "can_align_center", true,
                    "detail", "Drift " + WN(d, "drift_distance_mm", 0).ToString("F1", CultureInfo.InvariantCulture) + " mm (dX=" + Signed(WN(d, "dx_mm", 0)) + " mm, dY=" + Signed(WN(d, "dy_mm", 0)) + " mm vs ref sheet)"
                ));
            }

            var emptySheets = CountCompositionStatus(compositions, "Empty Sheet");
            var overlaps = CountCompositionStatus(compositions, "Overlapping Viewports");
            var scaleMix = CountCompositionStatus(compositions, "Mixed Plan Scales");
            // Penalties are applied per count and the total is clamped at 0. For example, 1
            // overlap, 2 empty sheets, 3 duplicate-named sheets and 1 drift give 100-15-12-12-5 =
            // 56.
            int score = Math.Max(0, 100 - overlaps * 15 - emptySheets * 6 - scaleMix * 5 - dupNames * 4 - driftedList.Count * 5);
            return PFDict(
                "composition_score", score,
                "readiness_grade", ComputeReadinessGrade(score),
                "total_sheets", sheets.Count,
                "total_viewports", sheets.Sum(s => WDList(WGet(s, "viewports", null)).Count),
                "empty_sheet_count", emptySheets,
                "overlapping_sheet_count", overlaps,
                "mixed_scale_sheet_count", scaleMix,
                "duplicate_name_count", dupNames,
                "drifted_viewport_count", driftedList.Count,
                "reference_sheet_id", drift["reference_sheet_id"],
                "reference_center_ft", drift["reference_center_ft"],
                "drifted_viewports", driftedList,
                "remediable_viewport_ids", remediableIds,
                "flagged_count", findings.Count(f => WTruthy(f["needs_action"])),
                "findings", findings
            );

            // Zero and positive values get an explicit "+", while negatives keep the minus sign
            // that formatting already produces. For example, 3 becomes "+3.0".
            static string Signed(double value) => (value >= 0 ? "+" : "") + value.ToString("F1", CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Each actionable finding adds a fixed penalty to one of five pillars chosen by keywords
        /// in its category. Each pillar scores 100 minus its capped penalty, and the pillars are
        /// blended by weight into a score and a letter grade.
        /// </summary>
        public static Dictionary<string, object> CalculateFindingHealthScorecard(IDictionary<string, object> healthSummary)
        {
            var findings = WDList(healthSummary == null ? null : WGet(healthSummary, "findings", null));
            var owed = new Dictionary<string, double>
            {
                ["geometry_warnings"] = 0.0,
                ["spatial_rooms"] = 0.0,
                ["views_underlays"] = 0.0,
                ["documentation_tags"] = 0.0,
                ["links_imports"] = 0.0
            };
            int actionable = 0;
            foreach (var finding in findings)
            {
                // The default of true means a finding without "needs_action" counts as actionable.
                if (WTruthy(WGet(finding, "needs_action", true)))
                {
                    actionable++;
                    var category = WS(finding, "category", "").ToLowerInvariant();
                    var status = WS(finding, "status", "").ToLowerInvariant();
                    // The keyword checks run in order and the first match wins. "Sheets &
                    // Viewports" contains "view" and lands in views_underlays, while "Cross-Sheet
                    // Alignment" only matches "sheet" and lands in documentation_tags.
                    if (new[] { "room", "space", "mahal" }.Any(category.Contains))
                    {
                        owed["spatial_rooms"] += 12.0;
                    }
                    else if (new[] { "underlay", "view", "template" }.Any(category.Contains) || status.Contains("underlay"))
                    {
                        owed["views_underlays"] += 10.0;
                    }
                    else if (new[] { "import", "cad", "link", "dwg" }.Any(category.Contains))
                    {
                        owed["links_imports"] += 15.0;
                    }
                    else if (new[] { "tag", "mark", "dimension", "sheet" }.Any(category.Contains))
                    {
                        owed["documentation_tags"] += 8.0;
                    }
                    else
                    {
                        // Findings that match no keyword group are charged to geometry_warnings.
                        owed["geometry_warnings"] += 10.0;
                    }
                }
            }
            // The penalty is capped at 100, so the pillar never drops below 0. For example, nine
            // room findings owe 108 and leave spatial_rooms at 0.
            var pillars = owed.ToDictionary(kv => kv.Key, kv => Math.Max(0.0, WR(100.0 - Math.Min(100.0, kv.Value), 1)), StringComparer.Ordinal);
            // The weights sum to 1.0. With a single links finding, links scores 85 and the rest
            // score 100, giving 100*0.85 + 85*0.15 = 97.75 before WR.
            double weighted = WR(
                pillars["geometry_warnings"] * 0.25 +
                pillars["spatial_rooms"] * 0.20 +
                pillars["views_underlays"] * 0.20 +
                pillars["documentation_tags"] * 0.20 +
                pillars["links_imports"] * 0.15, 1);
            // The thresholds are checked from the top down, so 85.0 grades "A" and 84.9 grades
            // "B".
            string letter = weighted >= 92 ? "A+" : (weighted >= 85 ? "A" : (weighted >= 75 ? "B" : (weighted >= 65 ? "C" : "D")));
            return new Dictionary<string, object>
            {
                ["weighted_health_score"] = weighted,
                ["letter_grade"] = letter,
                ["pillar_scores"] = pillars.ToDictionary(kv => kv.Key, kv => (object)kv.Value),
                ["actionable_finding_count"] = actionable
            };
        }


        /// <summary>
        /// Produces one flat row per finding with fixed column names. A null summary yields no
        /// rows, and HealthScore repeats the summary-level "health_score" on every row, defaulting
        /// to 100.
        /// </summary>
        public static List<Dictionary<string, object>> ExportModelHealthCsvRows(IDictionary<string, object> healthSummary)
        {
            var summary = healthSummary ?? new Dictionary<string, object>();
            // The id column draws on all_element_ids, then element_ids, then a one-item array of
            // element_id, passed to WOr in that order, before joining with commas.
            return WDList(WGet(summary, "findings", null)).Select(f => new Dictionary<string, object>
            {
                ["ElementId"] = WS(WOr(WGet(f, "element_id", null), "")),
                ["AllElementIds"] = string.Join(",", WL(WOr(WGet(f, "all_element_ids", null), WGet(f, "element_ids", null), new[] { WGet(f, "element_id", null) })).Select(WS)),
                ["Category"] = WS(f, "category", ""),
                ["WarningDomain"] = WS(WOr(WGet(f, "domain_title_tr", null), WGet(f, "domain_id", null))),
                ["Label"] = WS(f, "label", ""),
                ["Status"] = WS(f, "status", ""),
                ["Detail"] = WS(f, "detail", ""),
                ["Level"] = WS(f, "level_name", ""),
                ["NeedsAction"] = WTruthy(WGet(f, "needs_action", null)),
                ["CanClearUnderlay"] = WTruthy(WGet(f, "can_clear_underlay", null)),
                ["HealthScore"] = WN(summary, "health_score", 100.0)
            }).ToList();
        }

        /// <summary>
        /// Returns the fallback when the dictionary, key or value is missing, and otherwise returns
        /// the value converted by TurkishText.ToUnicode.
        /// </summary>
        internal static string GetStr(IDictionary<string, object> dict, string key, string fallback = "")
        {
            if (dict == null || !dict.TryGetValue(key, out var val) || val == null) return fallback;
            return Veltavex.Shared.Core.TurkishText.ToUnicode(val, true);
        }

        /// <summary>
        /// Delegates to ParseIdValue, so "#123" reads as 123 and unparseable text gives the
        /// fallback.
        /// </summary>
        internal static long GetLong(IDictionary<string, object> dict, string key, long fallback = 0)
        {
            if (dict == null || !dict.TryGetValue(key, out var val) || val == null) return fallback;
            return ParseIdValue(val, fallback);
        }

        /// <summary>
        /// A long is cast unchecked by default, so it wraps outside the int range. A double goes
        /// through Math.Round's banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4. Text is
        /// parsed with invariant culture and NumberStyles.Any, which accepts thousands separators
        /// such as "1,000".
        /// </summary>
        internal static int GetInt(IDictionary<string, object> dict, string key, int fallback = 0)
        {
            if (dict == null || !dict.TryGetValue(key, out var val) || val == null) return fallback;
            if (val is int i) return i;
            if (val is long l) return (int)l;
            if (val is double d) return (int)Math.Round(d);
            if (int.TryParse(Veltavex.Shared.Core.TurkishText.ToUnicode(val, true)?.Trim(), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out int pInt)) return pInt;
            return fallback;
        }

        /// <summary>
        /// Boxed numeric types widen directly. Anything else is converted to text and parsed with
        /// invariant culture, and an unparseable value returns the fallback.
        /// </summary>
        internal static double GetDouble(IDictionary<string, object> dict, string key, double fallback = 0.0)
        {
            if (dict == null || !dict.TryGetValue(key, out var val) || val == null) return fallback;
            if (val is double d) return d;
            if (val is float f) return f;
            if (val is int i) return i;
            if (val is long l) return l;
            if (double.TryParse(Veltavex.Shared.Core.TurkishText.ToUnicode(val, true)?.Trim(), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out double pDouble)) return pDouble;
            return fallback;
        }

        /// <summary>
        /// Any non-zero int or long is true. Text is matched after trimming and lower-casing
        /// against the listed true and false words, in English and the alternate language, and
        /// anything unrecognised returns the fallback.
        /// </summary>
        internal static bool GetBool(IDictionary<string, object> dict, string key, bool fallback = false)
        {
            if (dict == null || !dict.TryGetValue(key, out var val) || val == null) return fallback;
            if (val is bool b) return b;
            if (val is int i) return i != 0;
            if (val is long l) return l != 0;
            string s = Veltavex.Shared.Core.TurkishText.ToUnicode(val, true)?.Trim().ToLowerInvariant() ?? "";
            if (s == "true" || s == "1" || s == "yes" || s == "evet") return true;
            if (s == "false" || s == "0" || s == "no" || s == "hayır") return false;
            return fallback;
        }

        /// <summary>
        /// A single leading "#" is removed before an integer-only parse, so "# 42" gives 42. "12.0"
        /// returns the fallback, because NumberStyles.Integer rejects the decimal point.
        /// </summary>
        public static long ParseIdValue(object raw, long fallback = 0)
        {
            if (raw == null) return fallback;
            if (raw is long l) return l;
            if (raw is int i) return i;

            string s = Veltavex.Shared.Core.TurkishText.ToUnicode(raw, true)?.Trim() ?? "";
            if (s.StartsWith("#", StringComparison.Ordinal)) s = s.Substring(1).Trim();
            if (long.TryParse(s, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out long val)) return val;
            return fallback;
        }

        /// <summary>
        /// An unparseable id renders as "0", because ParseIdValue's default fallback is 0.
        /// </summary>
        public static string IdText(object raw)
        {
            return ParseIdValue(raw).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps the positive ids in first-seen order without duplicates. Strings are kept out of
        /// the enumerable branch, since they would enumerate as characters. For example, "#5; 7,5
        /// x" splits into "#5", "7", "5", "x" and yields [5, 7].
        /// </summary>
        internal static List<long> ExtractIdList(object raw)
        {
            var list = new List<long>();
            var set = new HashSet<long>();
            if (raw is IEnumerable ie && !(raw is string))
            {
                foreach (var item in ie)
                {
                    long id = ParseIdValue(item);
                    if (id > 0 && set.Add(id)) list.Add(id);
                }
            }
            else if (raw != null)
            {
                foreach (var part in Veltavex.Shared.Core.TurkishText.ToUnicode(raw, true).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    long id = ParseIdValue(part);
                    if (id > 0 && set.Add(id)) list.Add(id);
                }
            }
            return list;
        }

        /// <summary>
        /// Copies only the first three values. A list shorter than three, or any other input,
        /// returns all three defaults, and each list element falls back to its own slot's default
        /// when it cannot be converted.
        /// </summary>
        internal static double[] ExtractTuple3(object raw, double d0 = 0, double d1 = 0, double d2 = 0)
        {
            if (raw is double[] arr && arr.Length >= 3) return new[] { arr[0], arr[1], arr[2] };
            if (raw is IList il && il.Count >= 3)
            {
                double val0 = ConvertToDouble(il[0], d0);
                double val1 = ConvertToDouble(il[1], d1);
                double val2 = ConvertToDouble(il[2], d2);
                return new[] { val0, val1, val2 };
            }
            return new[] { d0, d1, d2 };
        }

        /// <summary>
        /// Applies the same widening and invariant parsing as GetDouble to a single value instead
        /// of a dictionary entry.
        /// </summary>
        private static double ConvertToDouble(object val, double fallback = 0.0)
        {
            if (val == null) return fallback;
            if (val is double d) return d;
            if (val is float f) return f;
            if (val is int i) return i;
            if (val is long l) return l;
            if (double.TryParse(Veltavex.Shared.Core.TurkishText.ToUnicode(val, true)?.Trim(), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out double pDouble)) return pDouble;
            return fallback;
        }

        /// <summary>
        /// Classifies a room record into one finding, checking the conditions in order: unplaced,
        /// then not enclosed, then missing name or number, then healthy. A missing "has_location"
        /// counts as located.
        /// </summary>
        public static Dictionary<string, object> EvaluateRoomHealth(IDictionary<string, object> record)
        {
            long id = GetLong(record, "room_id", 0);
            string name = GetStr(record, "name", "").Trim();
            string number = GetStr(record, "number", "").Trim();
            double area = GetDouble(record, "area_sqft", 0.0);
            bool hasLoc = GetBool(record, "has_location", true);

            string title = (number + " " + name).Trim();
            // The title falls back to the id when both number and name are blank, for example
            // "Room 0" when the id is also missing.
            if (string.IsNullOrEmpty(title)) title = "Room " + IdText(id);

            string status, severity;
            bool needsAction;
            string detail;

            // A room without a location but with positive area is not caught here, and falls
            // through to the name and number check.
            if (!hasLoc && area <= 0)
            {
                status = "Unplaced Room";
                severity = "Critical";
                needsAction = true;
                detail = "Room is unplaced (no location point and 0 area); blocks clean schedule/finish runs";
            }
            else if (area <= 0)
            {
                status = "Not Enclosed / Redundant";
                severity = "Critical";
                needsAction = true;
                detail = "Room has a location point but 0 enclosed area; check room bounding walls";
            }
            else if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(number))
            {
                status = "Missing Name/Number";
                severity = "Warning";
                needsAction = true;
                // The area is stored in square feet and converted with SqftToSqm only for the
                // message.
                detail = string.Format(CultureInfo.InvariantCulture, "Room is enclosed ({0:F2} m²) but missing Name or Number", area * SqftToSqm);
            }
            else
            {
                status = "Healthy";
                severity = "OK";
                needsAction = false;
                detail = string.Format(CultureInfo.InvariantCulture, "Enclosed room ({0:F2} m²)", area * SqftToSqm);
            }

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["element_id"] = id,
                ["element_id_text"] = IdText(id),
                ["category"] = "Rooms & Spaces",
                ["label"] = title + " [ID " + IdText(id) + "]",
                ["status"] = status,
                ["severity"] = severity,
                ["needs_action"] = needsAction,
                ["can_clear_underlay"] = false,
                ["detail"] = detail
            };
        }

        /// <summary>
        /// Flags a view only when it has an active underlay. can_clear_underlay mirrors that flag,
        /// and ExportModelHealthCsvRows exports it as CanClearUnderlay.
        /// </summary>
        public static Dictionary<string, object> EvaluateViewHealth(IDictionary<string, object> record)
        {
            long id = GetLong(record, "view_id", 0);
            string viewName = GetStr(record, "view_name", "");
            if (string.IsNullOrEmpty(viewName)) viewName = "View " + IdText(id);

            bool hasUnderlay = GetBool(record, "has_underlay", false);
            string baseLevelName = GetStr(record, "underlay_base_level_name", "");
            if (string.IsNullOrEmpty(baseLevelName)) baseLevelName = "Active Level";

            // A missing or non-positive scale is shown as 1:50 in the detail text.
            int scale = GetInt(record, "view_scale", 50);
            if (scale <= 0) scale = 50;

            string status, severity;
            bool needsAction;
            string detail;

            if (hasUnderlay)
            {
                status = "Active Underlay";
                severity = "Warning";
                needsAction = true;
                detail = string.Format(CultureInfo.InvariantCulture, "Underlay base level \"{0}\" is active (1:{1}); may pollute plan selection", baseLevelName, scale);
            }
            else
            {
                status = "Healthy";
                severity = "OK";
                needsAction = false;
                detail = string.Format(CultureInfo.InvariantCulture, "Underlay is None (1:{0})", scale);
            }

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["element_id"] = id,
                ["element_id_text"] = IdText(id),
                ["category"] = "Views & Underlays",
                ["label"] = viewName + " [ID " + IdText(id) + "]",
                ["status"] = status,
                ["severity"] = severity,
                ["needs_action"] = needsAction,
                ["can_clear_underlay"] = hasUnderlay,
                ["detail"] = detail
            };
        }
    }
}
