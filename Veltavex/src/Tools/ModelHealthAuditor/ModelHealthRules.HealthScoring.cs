/*
 * Turns loosely typed record dictionaries (walls, model warnings, purge candidates) into finding
 * dictionaries that share keys such as "status", "severity", "needs_action" and "detail".
 * SummarizeModelHealthAudit runs the room, view, wall and warning evaluators over their record
 * lists, pools the findings and derives counts, ID lists and a 0–100 health score.
 * BuildModelHealthExportReport takes that summary's "findings" list and flattens it into
 * header-keyed rows for a sheet export. The remaining methods score plain metric dictionaries
 * (time penalty estimate, weighted scorecard, readiness grade) or return a named pre-flight
 * profile. Nothing is stored between calls; each result is a new dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Veltavex.Tools.ModelHealthAuditor
{
    /// <summary>
    /// Provides pure logic wrappers to score model health,
    /// detect bloat risks, estimate file penalty, and standardize inspection parameters.
    /// </summary>
    public static partial class ModelHealthRules
    {
        /// <summary>
        /// Only a positive length under the threshold is flagged; a length of 0 (key missing or
        /// unreadable, via the 0.0 default) counts as "Healthy". Example: 120.0 with the default
        /// 150 gives "Micro Wall Fragment", while 150.0 itself is healthy because the test is
        /// strictly below.
        /// </summary>
        public static Dictionary<string, object> EvaluateWallHealth(IDictionary<string, object> record, double minLengthMm = 150.0)
        {
            long eid = GetLong(record, "wall_id", 0L);
            string wname = GetStr(record, "wall_name", "");
            if (string.IsNullOrEmpty(wname))
            {
                // A missing or empty name falls back to "Wall " plus the ID text, so the label
                // built below is never just "[ID …]".
                wname = "Wall " + IdText(eid);
            }

            double lengthMm = GetDouble(record, "length_mm", 0.0);
            string status;
            string severity;
            bool needsAction;
            string detail;

            if (lengthMm > 0.0 && lengthMm < minLengthMm)
            {
                status = "Micro Wall Fragment";
                severity = "Warning";
                needsAction = true;
                // F1 keeps one decimal of the measured length and F0 rounds the threshold, with
                // the invariant culture so the decimal separator does not follow the machine's
                // locale.
                detail = string.Format(CultureInfo.InvariantCulture,
                    "Wall length {0:F1} mm is below {1:F0} mm threshold; check joins & dimensions",
                    lengthMm, minLengthMm);
            }
            else
            {
                status = "Healthy";
                severity = "OK";
                needsAction = false;
                detail = string.Format(CultureInfo.InvariantCulture, "Wall length {0:F0} mm", lengthMm);
            }

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                {"element_id", eid},
                {"element_id_text", IdText(eid)},
                {"category", "Walls & Geometry"},
                {"label", wname + " [ID " + IdText(eid) + "]"},
                {"status", status},
                {"severity", severity},
                {"needs_action", needsAction},
                {"can_clear_underlay", false},
                {"detail", detail}
            };
        }

        /// <summary>
        /// Every warning record becomes a finding that needs action at "Warning" severity; only the
        /// IDs and the description vary.
        /// </summary>
        public static Dictionary<string, object> EvaluateWarningRecord(IDictionary<string, object> record)
        {
            object rawIds;
            // The "element_ids" value is handed on only when the key exists, so a null record or a
            // missing key both reach ExtractIdList as null.
            var ids = ExtractIdList(record != null && record.TryGetValue("element_ids", out rawIds) ? rawIds : null);
            // The first listed ID wins as the primary element; "element_id" is read only when the
            // list is empty.
            long eid = ids.Count > 0 ? ids[0] : GetLong(record, "element_id", 0L);

            // Backfills the list with the single primary ID so "all_element_ids" is not empty when
            // one usable ID exists; an ID of 0 leaves it empty.
            if (ids.Count == 0 && eid > 0L)
            {
                ids.Add(eid);
            }

            // Trimming comes before the empty check, so a description of only spaces also falls
            // back to "Model warning".
            string description = GetStr(record, "description", "Model warning").Trim();
            if (string.IsNullOrEmpty(description))
            {
                description = "Model warning";
            }
            // Caps the text at 110 characters: a 150-character description keeps its first 107
            // characters plus "...", giving exactly 110.
            if (description.Length > 110)
            {
                description = description.Substring(0, 107) + "...";
            }

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                {"element_id", eid},
                {"element_id_text", IdText(eid)},
                {"all_element_ids", ids},
                {"category", "Model Warnings"},
                {"label", "Warning Element [ID " + IdText(eid) + "]"},
                {"status", "Revit Warning"},
                {"severity", "Warning"},
                {"needs_action", true},
                {"can_clear_underlay", false},
                {"detail", description}
            };
        }

        /// <summary>
        /// The kind is trimmed and lower-cased, and a missing kind defaults to
        /// "unused_view_template", so a record with no kind is judged by "is_used" as a view
        /// template.
        /// </summary>
        public static Dictionary<string, object> ClassifyPurgeCandidate(IDictionary<string, object> candidateRecord)
        {
            long eid = GetLong(candidateRecord, "element_id", 0L);
            string kind = GetStr(candidateRecord, "candidate_kind", "unused_view_template").Trim().ToLowerInvariant();
            string name = GetStr(candidateRecord, "name", "Element " + IdText(eid)).Trim();
            bool isUsed = GetBool(candidateRecord, "is_used", false);
            bool isLinked = GetBool(candidateRecord, "is_linked", false);

            string category;
            bool isSafeUnused;
            string status;
            string severity;
            string detail;

            // View templates, filters and unknown kinds use "is_used" to decide purgeability; CAD
            // imports use "is_linked" instead, and in-place families are never purgeable.
            switch (kind)
            {
                case "unused_view_template":
                    category = "Views & Underlays";
                    isSafeUnused = !isUsed;
                    status = isSafeUnused ? "Unused View Template" : "Active View Template";
                    severity = isSafeUnused ? "Warning" : "OK";
                    detail = isSafeUnused
                        ? "View Template \"" + name + "\" is not assigned to any view; safe purge candidate"
                        : "View Template \"" + name + "\" is actively assigned";
                    break;
                case "unused_filter":
                    category = "Views & Underlays";
                    isSafeUnused = !isUsed;
                    status = isSafeUnused ? "Unused View Filter" : "Active View Filter";
                    severity = isSafeUnused ? "Warning" : "OK";
                    detail = isSafeUnused
                        ? "ParameterFilterElement \"" + name + "\" is not used in any view or template; safe purge candidate"
                        : "Filter \"" + name + "\" is actively used";
                    break;
                case "cad_import":
                    category = "Links & CAD Hygiene";
                    isSafeUnused = !isLinked;
                    status = isSafeUnused ? "Direct CAD Import" : "Linked CAD Reference";
                    severity = isSafeUnused ? "Critical" : "OK";
                    detail = isSafeUnused
                        ? "ImportInstance \"" + name + "\" is an embedded CAD import (not linked); increases file bloat"
                        : "CAD instance \"" + name + "\" is properly linked";
                    break;
                case "in_place_family":
                    category = "Links & CAD Hygiene";
                    isSafeUnused = false;
                    status = "In-Place Family";
                    severity = "Warning";
                    detail = "In-Place Family \"" + name + "\" increases regeneration penalty; convert to loadable family";
                    break;
                default:
                    category = "General Hygiene";
                    isSafeUnused = !isUsed;
                    status = isSafeUnused ? "Purge Candidate" : "Healthy";
                    severity = isSafeUnused ? "Warning" : "OK";
                    detail = name + " [ID " + IdText(eid) + "]";
                    break;
            }

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                {"element_id", eid},
                {"element_id_text", IdText(eid)},
                {"candidate_kind", kind},
                {"category", category},
                {"label", name + " [ID " + IdText(eid) + "]"},
                {"status", status},
                {"severity", severity},
                {"needs_action", isSafeUnused || severity != "OK"},
                {"can_purge", isSafeUnused},
                {"can_clear_underlay", false},
                {"detail", detail}
            };
        }

        /// <summary>
        /// Any null argument counts as an empty list, so calling with no arguments yields zero
        /// findings and a score of 100.
        /// </summary>
        public static Dictionary<string, object> SummarizeModelHealthAudit(
            IEnumerable<IDictionary<string, object>> roomRecords = null,
            IEnumerable<IDictionary<string, object>> viewRecords = null,
            IEnumerable<IDictionary<string, object>> wallRecords = null,
            IEnumerable<IDictionary<string, object>> warningRecords = null)
        {
            // ToList evaluates each record once, so the counts and ID lists below all read the
            // same finding objects.
            var roomFindings = (roomRecords ?? Enumerable.Empty<IDictionary<string, object>>()).Select(EvaluateRoomHealth).ToList();
            var viewFindings = (viewRecords ?? Enumerable.Empty<IDictionary<string, object>>()).Select(EvaluateViewHealth).ToList();
            var wallFindings = (wallRecords ?? Enumerable.Empty<IDictionary<string, object>>())
                .Select(r => EvaluateWallHealth(r, MinRecommendedWallLengthMm)).ToList();
            var warningFindings = (warningRecords ?? Enumerable.Empty<IDictionary<string, object>>()).Select(EvaluateWarningRecord).ToList();

            // Findings keep a fixed domain order: rooms, then views, walls and warnings, each in
            // input order.
            var findings = new List<Dictionary<string, object>>(roomFindings.Count + viewFindings.Count + wallFindings.Count + warningFindings.Count);
            findings.AddRange(roomFindings);
            findings.AddRange(viewFindings);
            findings.AddRange(wallFindings);
            findings.AddRange(warningFindings);

            // Only findings with needs_action true are scored; "Critical" is matched ignoring
            // case, and every other flagged severity counts as a warning.
            var flagged = findings.Where(f => GetBool(f, "needs_action", false)).ToList();
            var critical = flagged.Where(f => string.Equals(GetStr(f, "severity", ""), "Critical", StringComparison.OrdinalIgnoreCase)).ToList();
            var warnings = flagged.Where(f => !string.Equals(GetStr(f, "severity", ""), "Critical", StringComparison.OrdinalIgnoreCase)).ToList();

            // Underlay IDs come only from view findings and unplaced-room IDs only from room
            // findings, the latter by exact, case-sensitive status text.
            var remediableViewIds = viewFindings.Where(f => GetBool(f, "can_clear_underlay", false)).Select(f => GetLong(f, "element_id", 0L)).ToList();
            var unplacedRoomIds = roomFindings.Where(f => string.Equals(GetStr(f, "status", ""), "Unplaced Room", StringComparison.Ordinal)).Select(f => GetLong(f, "element_id", 0L)).ToList();

            // Each critical costs 8 points and each warning 3. Example: 2 critical and 5 warnings
            // give 16 + 15 = 31, so the score is 69; 13 critical give 104 and clamp to 0.
            var score = critical.Count * 8 + warnings.Count * 3;
            var healthScore = Math.Max(0, Math.Min(100, 100 - score));

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                {"findings", findings},
                {"flagged_findings", flagged},
                {"total_checked", findings.Count},
                {"flagged_count", flagged.Count},
                {"critical_count", critical.Count},
                {"warning_count", warnings.Count},
                {"healthy_count", findings.Count - flagged.Count},
                {"health_score", healthScore},
                {"remediable_view_ids", remediableViewIds},
                {"unplaced_room_ids", unplacedRoomIds}
            };
        }

        /// <summary>
        /// Expects a summary shaped like SummarizeModelHealthAudit's result; a null summary or one
        /// without "findings" yields the headers with no rows.
        /// </summary>
        public static Dictionary<string, object> BuildModelHealthExportReport(IDictionary<string, object> auditSummary)
        {
            var headers = new List<string> { "Element ID", "Domain", "Element", "Severity", "Status", "Action Needed", "Details" };
            var rows = new List<Dictionary<string, object>>();
            int warningRows = 0;

            object findingsRaw;
            if (auditSummary != null && auditSummary.TryGetValue("findings", out findingsRaw))
            {
                // Any enumerable is accepted, and entries that are not string-keyed object
                // dictionaries are skipped silently rather than producing blank rows.
                if (findingsRaw is System.Collections.IEnumerable seq)
                {
                    foreach (var item in seq)
                    {
                        if (item is IDictionary<string, object> d)
                        {
                            bool needsAction = GetBool(d, "needs_action", false);
                            // warning_rows counts rows marked "Yes", whatever their severity, not
                            // only those with "Warning" severity.
                            if (needsAction) warningRows++;

                            // Row keys repeat the header strings exactly, so renaming a header
                            // also means renaming its row key.
                            rows.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                            {
                                {"Element ID", GetStr(d, "element_id_text", "")},
                                {"Domain", GetStr(d, "category", "")},
                                {"Element", GetStr(d, "label", "")},
                                {"Severity", GetStr(d, "severity", "")},
                                {"Status", GetStr(d, "status", "")},
                                {"Action Needed", needsAction ? "Yes" : "No"},
                                {"Details", GetStr(d, "detail", "")}
                            });
                        }
                    }
                }
            }

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                {"headers", headers},
                {"rows", rows},
                {"numeric_columns", new List<string>()},
                {"sheet_name", "Model Health Audit"},
                {"warning_rows", warningRows}
            };
        }

        /// <summary>
        /// A null metrics dictionary gives the defaults: 150 MB and no penalties, which is 33.0 s
        /// to open, 11.6 s to sync (11.55 rounded to even) and no bloat.
        /// </summary>
        public static Dictionary<string, object> EstimateModelOpenAndSyncTimePenalty(IDictionary<string, object> modelMetrics = null)
        {
            // File size is floored at 10 MB, so smaller or negative sizes are costed as 10 MB;
            // negative counts below are raised to 0.
            double fileSizeMb = Math.Max(10.0, GetDouble(modelMetrics, "file_size_mb", 150.0));
            if (fileSizeMb <= 0.0) fileSizeMb = 150.0;

            int warningCount = Math.Max(0, GetInt(modelMetrics, "warning_count", 0));
            int cadCount = Math.Max(0, GetInt(modelMetrics, "cad_import_count", 0));
            int iipCount = Math.Max(0, GetInt(modelMetrics, "in_place_family_count", 0));
            int unplacedViews = Math.Max(0, GetInt(modelMetrics, "unplaced_view_count", 0));

            double baseOpenTimeSeconds = fileSizeMb * 0.22;
            double warningSyncPenalty = warningCount * 0.045;
            double cadSyncPenalty = cadCount * 1.8;
            double iipSyncPenalty = iipCount * 0.9;
            double viewBloatPenalty = unplacedViews * 0.08;

            // The bloat total is rounded before open, sync and recovery reuse it. Example: 150 MB,
            // 100 warnings, 2 CAD, 3 in-place and 20 unplaced views give base 33.0 and bloat 4.5 +
            // 3.6 + 2.7 + 1.6 = 12.4, so open 45.4, sync 11.55 + 6.82 = 18.4, recoverable 10.5.
            double bloatPenaltySeconds = Math.Round(warningSyncPenalty + cadSyncPenalty + iipSyncPenalty + viewBloatPenalty, 1);
            double estimatedOpenSeconds = Math.Round(baseOpenTimeSeconds + bloatPenaltySeconds, 1);
            double estimatedSyncSeconds = Math.Round(baseOpenTimeSeconds * 0.35 + bloatPenaltySeconds * 0.55, 1);
            double recoverableSecondsAfterCleanup = Math.Round(bloatPenaltySeconds * 0.85, 1);

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                {"file_size_mb", fileSizeMb},
                {"estimated_open_seconds", estimatedOpenSeconds},
                {"estimated_sync_seconds", estimatedSyncSeconds},
                {"bloat_penalty_seconds", bloatPenaltySeconds},
                {"recoverable_seconds_after_cleanup", recoverableSecondsAfterCleanup}
            };
        }

        /// <summary>
        /// Five pillars each start at 100 and lose points per counted issue, bottoming out at 0;
        /// missing or negative metrics count as zero.
        /// </summary>
        public static Dictionary<string, object> CalculateWeightedModelHealthScorecard(IDictionary<string, object> metrics = null)
        {
            int warnings = Math.Max(0, GetInt(metrics, "total_warnings", 0));
            int unplacedRooms = Math.Max(0, GetInt(metrics, "unplaced_or_unbounded_rooms", 0));
            int viewsWithUnderlay = Math.Max(0, GetInt(metrics, "views_with_underlay", 0));
            int untaggedRooms = Math.Max(0, GetInt(metrics, "untagged_rooms", 0));
            int cadImports = Math.Max(0, GetInt(metrics, "imported_cad_instances", 0));
            int iipCount = Math.Max(0, GetInt(metrics, "in_place_families", 0));

            double geoScore = Math.Max(0.0, 100.0 - Math.Min(100.0, warnings * 0.35));
            double roomScore = Math.Max(0.0, 100.0 - Math.Min(100.0, unplacedRooms * 4.0));
            double viewScore = Math.Max(0.0, 100.0 - Math.Min(100.0, viewsWithUnderlay * 3.5));
            double docScore = Math.Max(0.0, 100.0 - Math.Min(100.0, untaggedRooms * 2.5));
            // CAD imports (8 points each) and in-place families (3 each) share one pillar, so 1
            // import plus 2 families cost 14, giving 86.
            double bloatScore = Math.Max(0.0, 100.0 - Math.Min(100.0, cadImports * 8.0 + iipCount * 3.0));

            // The weights sum to 1.0, keeping the result within 0–100. Example: pillars 86, 80,
            // 93, 75, 86 give 21.5 + 16 + 18.6 + 15 + 12.9 = 84.0.
            double weightedScore = Math.Round(
                (geoScore * 0.25) + (roomScore * 0.20) + (viewScore * 0.20) + (docScore * 0.20) + (bloatScore * 0.15), 1);

            // Bands are lower bounds checked from the top, so 84.0 grades "A" and 89.95 grades
            // "A"; the rounding above decides borderline cases.
            string grade;
            if (weightedScore >= 90.0) grade = "A+";
            else if (weightedScore >= 80.0) grade = "A";
            else if (weightedScore >= 70.0) grade = "B";
            else if (weightedScore >= 60.0) grade = "C";
            else if (weightedScore >= 50.0) grade = "D";
            else grade = "F";

            // Only four conditions add advice; untagged rooms and in-place families lower their
            // pillars but add no recommendation, and warnings add one only above 50.
            var recommendations = new List<string>();
            if (unplacedRooms > 0) recommendations.Add($"Delete or place {unplacedRooms} unplaced/unbounded Room(s).");
            if (viewsWithUnderlay > 0) recommendations.Add($"Clear active Underlay on {viewsWithUnderlay} plan view(s) using Underlay View Prep.");
            if (cadImports > 0) recommendations.Add($"Replace {cadImports} imported CAD DWG(s) with Linked CAD files.");
            if (warnings > 50) recommendations.Add($"Resolve high-impact Revit warnings ({warnings} active).");

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                {"weighted_health_score", weightedScore},
                {"letter_grade", grade},
                {"pillar_scores", new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        {"geometry_warnings", Math.Round(geoScore, 1)},
                        {"spatial_rooms", Math.Round(roomScore, 1)},
                        {"views_underlays", Math.Round(viewScore, 1)},
                        {"documentation_tags", Math.Round(docScore, 1)},
                        {"links_imports", Math.Round(bloatScore, 1)}
                    }
                },
                {"recommendations", recommendations}
            };
        }

        /// <summary>
        /// Arguments must alternate key and value with a string at each even index; a later
        /// duplicate key overwrites the earlier one. Keys use the default string comparer, which
        /// matches case-sensitively.
        /// </summary>
        private static Dictionary<string, object> PFDict(params object[] items)
        {
            var dict = new Dictionary<string, object>();
            for (int i = 0; i < items.Length; i += 2)
            {
                dict[(string)items[i]] = items[i + 1];
            }
            return dict;
        }

        /// <summary>
        /// Keeps each positive whole-number ID once, in first-seen order; bools are skipped so
        /// true/false cannot turn into IDs, and text that fails invariant integer parsing is
        /// dropped.
        /// </summary>
        private static List<long> PFIds(object values)
        {
            var ids = new List<long>();
            foreach (var raw in WL(values))
            {
                if (raw is bool) continue;
                if (long.TryParse(WS(raw), NumberStyles.Integer, CultureInfo.InvariantCulture, out long eid) && eid > 0L)
                {
                    if (!ids.Contains(eid)) ids.Add(eid);
                }
            }
            return ids;
        }

        /// <summary>
        /// The score is clamped to 0–100 first, so 120 grades "A" and -5 grades "F". This scale
        /// differs from the scorecard's: 85 is "B" here but "A" there.
        /// </summary>
        public static string ComputeReadinessGrade(double score)
        {
            double safe = Math.Max(0.0, Math.Min(100.0, WR(score, 0)));
            if (safe >= 90.0) return "A";
            if (safe >= 80.0) return "B";
            if (safe >= 70.0) return "C";
            if (safe >= 60.0) return "D";
            return "F";
        }

        /// <summary>
        /// Matching is trimmed and case-insensitive, and any unrecognised or null name falls back
        /// to "standard_qa", so a profile is always returned.
        /// </summary>
        public static Dictionary<string, object> GetPreflightProfile(string profile = null)
        {
            string p = (profile ?? "standard_qa").Trim().ToLowerInvariant();
            if (p != "strict_documentation" && p != "coordination_geometry")
            {
                p = "standard_qa";
            }

            bool isStrict = p == "strict_documentation";
            bool isCoord = p == "coordination_geometry";

            // Strict raises the minimum wall length to 200 mm and caps warnings at 5; coordination
            // allows 50 warnings and drops the underlay and dimension checks; standard allows 25.
            // Only strict requires valid wall references, and all three require enclosed rooms.
            return PFDict(
                "id", p,
                "label", isStrict ? "Strict Sheet & Dimension QA" : (isCoord ? "Coordination & Room Geometry" : "Standard Pre-Flight QA"),
                "min_wall_length_mm", isStrict ? 200.0 : MinRecommendedWallLengthMm,
                "max_warning_count", isStrict ? 5 : (isCoord ? 50 : 25),
                "require_clean_underlays", !isCoord,
                "require_enclosed_rooms", true,
                "require_clear_dimensions", !isCoord,
                "require_valid_wall_references", isStrict
            );
        }
    }
}
