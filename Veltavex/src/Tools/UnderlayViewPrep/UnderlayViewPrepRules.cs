/*
 * Provides side-effect-free rules for a plan-view underlay studio: view-name cleaning and
 * collision-free naming, vertical and crop geometry tests on walls, per-view underlay status
 * summaries, and a dry-run simulation of duplicate or clear actions. Raw studio options pass
 * through NormalizeStudioOptions, and its canonical dictionary feeds both BuildDryRunPlan and the
 * deck renderer. The dictionary that BuildDryRunPlan returns is the shape
 * BuildDryRunPreviewFragment reads back. BuildStudioDeckHtml stitches that fragment, audit
 * metrics, theme CSS and an inline client script into one HTML string. Elevations arrive in feet
 * and leave as millimetres rounded to 0.1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;
using Veltavex.Shared.Studio;

namespace Veltavex.Tools.UnderlayViewPrep
{
    /// <summary>
    /// Pure rules, normalization, and HTML rendering for the Altlık & Çalışma Görünümü Hazırlayıcı
    /// (Underlay & Working View Prep) studio.
    ///
    /// Revit elements are passed as plain ids, nullable elevations, strings and flags.
    /// </summary>
    public static class UnderlayViewPrepRules
    {
        /// <summary>
        /// Millimetres per foot; every feet-to-millimetre conversion here multiplies by it. For
        /// example, a wall top at 10 ft becomes 3048.0 mm, and a level at 3.5 ft becomes 1066.8 mm
        /// after rounding to one decimal.
        /// </summary>
        public const double FeetToMm = 304.8;
        /// <summary>
        /// Tolerance in the units of whatever is compared: feet for elevations, plan units for crop
        /// tests, and none for clip parameters. It widens inclusive checks and narrows strict ones,
        /// so floating-point noise right at a boundary does not flip a result.
        /// </summary>
        public const double Epsilon = 1e-6;

        /// <summary>
        /// Each of these characters is replaced by '-' in SanitizeViewName and in every part of
        /// ProposeWorkingViewName, so "A:B" becomes "A-B". Parentheses and digits are not in the
        /// set, which keeps the " (n)" counters appended by the naming helpers intact.
        /// </summary>
        public static readonly char[] ForbiddenViewNameChars = { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };
        /// <summary>
        /// Matches any run of whitespace, including tabs and line breaks, so SanitizeViewName can
        /// collapse it to a single space. The instance is built once and shared by every call.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex WhitespaceRegex
            = new System.Text.RegularExpressions.Regex(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Substrings searched for in the folded view name to decide whether an underlay-active
        /// view counts toward the RCP/MEP coordination bucket. Both the dotted and dotless
        /// spellings of one word are listed, so the match holds whichever form the folding
        /// produces.
        /// </summary>
        private static readonly string[] RcpMepDisciplineKeywords = { "rcp", "ceiling", "tavan", "mep", "koordinasyon", "statik", "kalıp", "kalip" };

        // ---------------------------------------------------------------
        // Icon strings — inline SVG
        // ---------------------------------------------------------------

        private const string SvgSearch = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.7' aria-hidden='true'><circle cx='7' cy='7' r='4.5'/><path d='M10.5 10.5L14 14' stroke-linecap='round'/></svg>";
        /// <summary>
        /// These icon constants, together with SvgSearch above, are interpolated as raw markup into
        /// tab buttons, action buttons and the readiness pill. aria-hidden keeps them out of
        /// accessible names, and stroke='currentColor' makes each icon take the text colour of the
        /// control it sits in.
        /// </summary>
        private const string SvgLayers = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M8 2L14 5.5L8 9L2 5.5L8 2Z'/><path d='M2 8.5L8 12L14 8.5' stroke-linecap='round'/><path d='M2 11.5L8 15L14 11.5' stroke-linecap='round'/></svg>";
        private const string SvgEye = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M1.5 8C3 4.8 5.4 3.5 8 3.5C10.6 3.5 13 4.8 14.5 8C13 11.2 10.6 12.5 8 12.5C5.4 12.5 3 11.2 1.5 8Z'/><circle cx='8' cy='8' r='2'/></svg>";
        private const string SvgCheckList = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M2.5 4.5L4 6L6.5 3.5' stroke-linecap='round' stroke-linejoin='round'/><path d='M8.5 5H14' stroke-linecap='round'/><path d='M2.5 10.5L4 12L6.5 9.5' stroke-linecap='round' stroke-linejoin='round'/><path d='M8.5 11H14' stroke-linecap='round'/></svg>";
        private const string SvgCrop = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M4.5 2V11.5H14' stroke-linecap='round' stroke-linejoin='round'/><path d='M2 4.5H11.5V14' stroke-linecap='round' stroke-linejoin='round'/></svg>";
        private const string SvgWand = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M3 13L11 5' stroke-linecap='round'/><path d='M9.5 3.5L12.5 6.5' stroke-linecap='round'/><path d='M8 1.5V3M14 7.5H12.5M4.5 3.5L5.5 4.5' stroke-linecap='round'/></svg>";
        private const string SvgDownload = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M8 2.5V10.5M8 10.5L5 7.5M8 10.5L11 7.5' stroke-linecap='round' stroke-linejoin='round'/><path d='M3 13.5H13' stroke-linecap='round'/></svg>";
        private const string SvgReport = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M3 2H10L13 5V14H3V2Z' stroke-linejoin='round'/><path d='M5.5 7.5H10.5M5.5 10.5H9' stroke-linecap='round'/></svg>";
        private const string SvgCheck = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.8' aria-hidden='true'><path d='M3 8.5L6.5 12L13 4.5' stroke-linecap='round' stroke-linejoin='round'/></svg>";

        // ---------------------------------------------------------------
        // Pure name/geometry rules
        // ---------------------------------------------------------------

        public static string SanitizeViewName(string name)
        {
            // Null input is treated as empty, and outer whitespace is removed before any
            // replacement.
            var s = (name ?? string.Empty).Trim();
            // Replacement runs before whitespace collapsing and keeps the spaces around a replaced
            // character. So "  Level 1 : [A]  " goes through "Level 1 : [A]" to "Level 1 - -A-".
            foreach (var ch in ForbiddenViewNameChars) s = s.Replace(ch, '-');
            s = WhitespaceRegex.Replace(s, " ").Trim();
            // Only a name that ends up empty gets the "Working Plan" fallback. A name made
            // entirely of forbidden characters, such as "::", becomes "--" and is returned as is.
            return string.IsNullOrEmpty(s) ? "Working Plan" : s;
        }

        /// <summary>
        /// Builds prefix + base + suffix and returns it when no existing name matches exactly
        /// (ordinal, case-sensitive); otherwise it appends " (n)" with n counting up from max(2,
        /// startIndex). For base "Level 1", with "Level 1 - Working (No Underlay)" and its "(2)"
        /// variant already taken, the result is "Level 1 - Working (No Underlay) (3)". Unlike
        /// SanitizeViewName, whitespace inside the parts is not collapsed. BuildDryRunPlan adds
        /// each returned name to its set before the next call, so one batch does not propose the
        /// same name twice.
        /// </summary>
        public static string ProposeWorkingViewName(
            string baseName,
            IEnumerable<string> existingNames,
            string suffix = " - Working (No Underlay)",
            int startIndex = 2,
            string? prefix = null)
        {
            // Only the base is trimmed. A null or empty base becomes "Plan View".
            var cleanBase = string.IsNullOrEmpty(baseName) ? "Plan View" : baseName.Trim();
            // A blank prefix is dropped entirely, while a non-blank one keeps its own spacing; for
            // example, "WK_" yields "WK_Level 1 - Working (No Underlay)".
            var cleanPrefix = string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix;
            // Only a null suffix is reset to the default. An empty suffix stays empty, so the
            // candidate is just prefix plus base, and it goes to the counter loop whenever that
            // exact name is already in the set.
            var cleanSuffix = suffix ?? " - Working (No Underlay)";
            // Forbidden characters are replaced in each part separately, using the same set as
            // SanitizeViewName.
            foreach (var ch in ForbiddenViewNameChars)
            {
                cleanBase = cleanBase.Replace(ch, '-');
                cleanPrefix = cleanPrefix.Replace(ch, '-');
                cleanSuffix = cleanSuffix.Replace(ch, '-');
            }

            // A null collection counts as empty, and null entries become empty strings. Ordinal
            // comparison means "level 1" and "Level 1" are treated as different names.
            var existing = new HashSet<string>(
                (existingNames ?? Enumerable.Empty<string>()).Select(n => n ?? string.Empty),
                StringComparer.Ordinal);

            var candidate = cleanPrefix + cleanBase + cleanSuffix;
            if (!existing.Contains(candidate)) return candidate;

            // Start values below 2 are raised to 2, so a startIndex of 1 or 0 still yields "(2)"
            // first.
            int counter = Math.Max(2, startIndex);
            // The loop ends because the existing set is finite: it can block at most as many
            // counters as it holds names, so at most its size plus one attempts are made.
            while (true)
            {
                // For example, "WK_Level 1 - Working (No Underlay) (4)".
                var attempt = $"{candidate} ({counter})";
                if (!existing.Contains(attempt)) return attempt;
                counter++;
            }
        }

        /// <summary>
        /// Returns the sanitized candidate if no existing name matches it exactly; otherwise it
        /// returns the first free "name (n)", with n counting from max(1, startCounter). With
        /// candidate "Plan:A" and existing names {"Plan-A", "Plan-A (1)"}, the cleaned name and
        /// "(1)" are both taken, so "Plan-A (2)" is returned. Unlike ProposeWorkingViewName, it
        /// adds no prefix or suffix, and its counter may start at 1.
        /// </summary>
        public static string DisambiguateViewName(
            string candidateName,
            IEnumerable<string> existingNames,
            int startCounter = 1)
        {
            var cleanName = SanitizeViewName(candidateName);
            var existing = new HashSet<string>(
                (existingNames ?? Enumerable.Empty<string>()).Select(n => n ?? string.Empty),
                StringComparer.Ordinal);
            // Names in the existing set are compared exactly as given, without sanitizing them.
            if (!existing.Contains(cleanName)) return cleanName;

            // Values below 1 are raised to 1.
            int counter = Math.Max(1, startCounter);
            while (true)
            {
                // Re-sanitizing changes nothing here, because parentheses, digits and single
                // spaces survive SanitizeViewName. Each attempt is therefore cleanName plus "
                // (n)".
                var attempt = SanitizeViewName($"{cleanName} ({counter})");
                if (!existing.Contains(attempt)) return attempt;
                counter++;
            }
        }

        /// <summary>
        /// Normalizes every pair of bounds with min/max so swapped arguments give the same answer,
        /// then runs three independent tests: whether the cut height lies inside the wall's span,
        /// whether the wall overlaps the bottom–top range, and, when both underlay bounds are
        /// given, whether it overlaps the underlay range. Classification prefers active_story, then
        /// underlay_only, then outside_view. Example: a wall from 0 to 10 ft with bottom 0, cut 4
        /// and top 12 gives active_story, IntersectsCutPlane true, WallMaxMm 3048.0, CutMm 1219.2
        /// and scope cut_story.
        /// </summary>
        public static WallVerticalRelevanceResult ClassifyWallVerticalRelevance(
            double wallMinZFt,
            double wallMaxZFt,
            double cutZFt,
            double bottomZFt,
            double topZFt,
            double? underlayMinZFt = null,
            double? underlayMaxZFt = null)
        {
            var wMin = Math.Min(wallMinZFt, wallMaxZFt);
            var wMax = Math.Max(wallMinZFt, wallMaxZFt);
            var bot = Math.Min(bottomZFt, topZFt);
            var top = Math.Max(bottomZFt, topZFt);
            var cut = cutZFt;

            // Inclusive on both ends with Epsilon, so a wall whose top sits exactly at the cut
            // height still sets IntersectsCutPlane.
            var cutNotPrimary = (wMin - Epsilon <= cut && cut <= wMax + Epsilon);
            // Both bounds are non-null doubles here, so the level-id fallback inside
            // WallIntersectsPlanRange is never reached from this method.
            var primary = WallIntersectsPlanRange(wMin, wMax, bot, top);
            var underlay = false;
            // Underlay overlap is tested only when both bounds are supplied; if either one is
            // missing, the flag stays false.
            if (underlayMinZFt.HasValue && underlayMaxZFt.HasValue)
            {
                var uMin = Math.Min(underlayMinZFt.Value, underlayMaxZFt.Value);
                var uMax = Math.Max(underlayMinZFt.Value, underlayMaxZFt.Value);
                // This overlap is inclusive, unlike the strict primary test. A wall from -10 to 0
                // ft with the view range starting at 0 is not primary, but it counts as underlay
                // when the underlay range reaches 0.
                underlay = (wMax >= uMin - Epsilon) && (wMin <= uMax + Epsilon);
            }

            // Underlay-only needs both an underlay hit and a miss on the view range; a wall in
            // both ranges is active_story.
            var underlayOnly = (!primary && underlay);
            string klass;
            if (primary) klass = "active_story";
            else if (underlayOnly) klass = "underlay_only";
            else klass = "outside_view";

            // Compute scope category
            var scopeCategory = ClassifyPlanVerticalScopeCategory(wMin, wMax, bot, cut, top, underlayMinZFt, underlayMaxZFt);

            // Classification and ScopeCategory can disagree: a wall from 5 to 10 ft with bottom 0,
            // cut 4 and top 12 is active_story, but its scope is above_cut_unclipped. The
            // millimetre fields are the normalized bounds rounded to one decimal.
            return new WallVerticalRelevanceResult
            {
                Classification = klass,
                IsActiveStory = primary,
                IntersectsCutPlane = cutNotPrimary,
                IntersectsPrimaryRange = primary,
                IntersectsUnderlay = underlay,
                IsUnderlayOnly = underlayOnly,
                WallMinMm = Math.Round(wMin * FeetToMm, 1),
                WallMaxMm = Math.Round(wMax * FeetToMm, 1),
                CutMm = Math.Round(cut * FeetToMm, 1),
                ScopeCategory = scopeCategory,
            };
        }

        /// <summary>
        /// With both wall bounds known, the test is a strict overlap shrunk by Epsilon, so a wall
        /// that only touches the range edge does not count. For a wall from 0 to 10 with bottom 10
        /// and top 20, 10 &gt; 10 + Epsilon is false. Bottom and top are used as given, so callers
        /// pass them in order, as ClassifyWallVerticalRelevance does.
        /// </summary>
        public static bool WallIntersectsPlanRange(double? wallMin, double? wallMax, double bottom, double top, long? wallLevelId = null, long? planLevelId = null)
        {
            // When either bound is unknown, the wall is matched by level, but only if both level
            // ids are present.
            if (!wallMin.HasValue || !wallMax.HasValue)
            {
                if (wallLevelId.HasValue && planLevelId.HasValue)
                    return wallLevelId.Value == planLevelId.Value;
                // With neither bounds nor level ids, the wall is included rather than excluded.
                return true;
            }

            return wallMax.Value > bottom + Epsilon && wallMin.Value < top - Epsilon;
        }

        /// <summary>
        /// Liang–Barsky clipping of the segment P(t) = P0 + t·(P1 − P0), t in [0, 1], against the
        /// axis-aligned box. Each side gives a constraint p·t ≤ q, and the feasible interval [t0,
        /// t1] shrinks until it is empty or all four sides are done. Example: segment (-5,5)–(5,5)
        /// against a 0..10 box gives p = {-10, 10, 0, 0} and q = {-5, 15, 5, 5}. The left side
        /// raises t0 to 0.5, the right side leaves t1 at 1, the horizontal sides are parallel with
        /// q ≥ 0, and since 0.5 ≤ 1 the method returns true.
        /// </summary>
        public static bool SegmentIntersectsCrop(
            double x0, double y0, double x1, double y1,
            double minX, double minY, double maxX, double maxY)
        {
            var dx = x1 - x0;
            var dy = y1 - y0;
            // Entries are ordered left, right, bottom, top. Each q is the signed distance of the
            // start point inside that side, negative when the point is outside it.
            var p = new[] { -dx, dx, -dy, dy };
            var q = new[] { x0 - minX, maxX - x0, y0 - minY, maxY - y0 };

            var t0 = 0.0;
            var t1 = 1.0;
            for (int i = 0; i < 4; i++)
            {
                // The segment is parallel to this side, so it either lies wholly outside it
                // (reject) or the side sets no limit. A zero-length segment hits this case for all
                // four sides and returns true only if its point lies inside the box within
                // Epsilon.
                if (Math.Abs(p[i]) <= Epsilon)
                {
                    if (q[i] < -Epsilon) return false;
                    continue;
                }

                var tr = q[i] / p[i];
                // A negative p means the segment enters through this side, so the crossing can
                // only raise t0; a positive p means it leaves, so it can only lower t1. A crossing
                // beyond the other end of the interval proves there is no overlap.
                if (p[i] < 0.0)
                {
                    if (tr > t1) return false;
                    if (tr > t0) t0 = tr;
                }
                else
                {
                    if (tr < t0) return false;
                    if (tr < t1) t1 = tr;
                }
            }

            // Epsilon lets a segment that only touches an edge or corner count as intersecting.
            return t0 <= t1 + Epsilon;
        }

        /// <summary>
        /// Returns the first category that matches, in a fixed order, so earlier tests shadow later
        /// ones. cut_story: the wall spans the cut. projection_below_cut: after that fails, the
        /// wall lies wholly below the cut but reaches above the bottom, e.g. a wall from 1 to 3 ft
        /// with bottom 0 and cut 4. underlay_only: the wall overlaps a supplied underlay range.
        /// below_story or above_story: the wall ends at or under the bottom, or starts at or over
        /// the top. Anything left is wholly above the cut but starts below the top:
        /// above_cut_unclipped.
        /// </summary>
        public static string ClassifyPlanVerticalScopeCategory(
            double wallMinZFt, double wallMaxZFt,
            double bottomZFt, double cutZFt, double topZFt,
            double? underlayMinZFt = null, double? underlayMaxZFt = null)
        {
            var wMin = Math.Min(wallMinZFt, wallMaxZFt);
            var wMax = Math.Max(wallMinZFt, wallMaxZFt);
            // Only bottom and top are reordered. cutZFt is used as given and is not required to
            // lie between them.
            var bot = Math.Min(bottomZFt, topZFt);
            var top = Math.Max(bottomZFt, topZFt);

            if (wMin <= cutZFt + Epsilon && wMax >= cutZFt - Epsilon)
                return "cut_story";

            if (wMax >= bot + Epsilon && wMin <= cutZFt + Epsilon)
                return "projection_below_cut";

            // This test runs before below_story. A wall from -12 to -2 ft under a view starting at
            // 0 is therefore underlay_only when the underlay range covers it, and below_story when
            // no underlay is given.
            if (underlayMinZFt.HasValue && underlayMaxZFt.HasValue)
            {
                var uMin = Math.Min(underlayMinZFt.Value, underlayMaxZFt.Value);
                var uMax = Math.Max(underlayMinZFt.Value, underlayMaxZFt.Value);
                if (wMax >= uMin - Epsilon && wMin <= uMax + Epsilon)
                    return "underlay_only";
            }

            if (wMax <= bot + Epsilon)
                return "below_story";

            if (wMin >= top - Epsilon)
                return "above_story";

            return "above_cut_unclipped";
        }

        /// <summary>
        /// Reduces raw plan parameters to one of three outcomes. Without a positive underlay base
        /// id, the view is ok/ready. With an active base and a positive template id whose template
        /// locks the underlay, it is warning/duplicate_clean_working_view. Any other active base
        /// gives warning/clear_underlay_or_duplicate. Missing names get placeholders such as "?",
        /// "Active", "Level", "Template", "None" or "Unbounded", ids that are not positive become
        /// null, and wall counts are clamped at zero. ClassifyUnderlayCoordinationRisksByDiscipline
        /// later skips the "None" base name written for inactive views.
        /// </summary>
        public static PlanUnderlayStatus SummarizePlanUnderlayStatus(
            long viewId,
            string viewName,
            string levelName,
            double? levelElevationFt,
            long? underlayBaseId,
            string? underlayBaseName,
            long? underlayTopId,
            string? underlayTopName,
            string underlayOrientation,
            long? templateId,
            string? templateName,
            bool templateLocksUnderlay,
            int activeStoryWallCount = 0,
            int underlayOnlyWallCount = 0)
        {
            // Zero, negative and null ids all mean no underlay, the same as a base level of None.
            var hasActive = underlayBaseId.HasValue && underlayBaseId.Value > 0;
            var hasTemplate = templateId.HasValue && templateId.Value > 0;

            string severity, recommended, badge, explanation;
            if (!hasActive)
            {
                severity = "ok";
                recommended = "ready";
                badge = "Clean (No Underlay)";
                explanation = "Underlay is None. Only active story elements are visible.";
            }
            else if (hasTemplate && templateLocksUnderlay)
            {
                // The lock flag matters only when a template is assigned. templateLocksUnderlay
                // without a positive template id falls through to the plain active branch.
                severity = "warning";
                recommended = "duplicate_clean_working_view";
                badge = "Underlay Active (Locked by Template)";
                // The counts are inserted as passed, before the clamping applied to the result
                // fields.
                explanation = $"Underlay base '{underlayBaseName ?? "?"}' is active and locked by View Template '{templateName ?? "?"}'. " +
                    $"Recommended: duplicate a clean working view ({underlayOnlyWallCount} underlay-only walls detected).";
            }
            else
            {
                severity = "warning";
                recommended = "clear_underlay_or_duplicate";
                badge = "Underlay Active";
                explanation = $"Underlay base '{underlayBaseName ?? "?"}' is active ({underlayOnlyWallCount} underlay-only walls visible alongside {activeStoryWallCount} active-story walls). Clear underlay or create a clean working view.";
            }

            // For example, 3.5 ft gives 1066.8 mm. An unknown elevation stays null rather than
            // becoming 0.
            double? elevMm = levelElevationFt.HasValue
                ? Math.Round(levelElevationFt.Value * FeetToMm, 1)
                : (double?)null;

            // TemplateLocksUnderlay is reported only together with a template, so a lock flag
            // without one reads false.
            return new PlanUnderlayStatus
            {
                ViewId = viewId,
                ViewName = viewName ?? string.Empty,
                LevelName = levelName ?? string.Empty,
                LevelElevationMm = elevMm,
#pragma warning disable PRM002
                HasActiveUnderlay = hasActive,
#pragma warning restore PRM002
                UnderlayBaseId = hasActive ? underlayBaseId : null,
                UnderlayBaseName = hasActive ? (underlayBaseName ?? "Active") : "None",
                UnderlayTopId = (underlayTopId.HasValue && underlayTopId.Value > 0) ? underlayTopId : null,
                UnderlayTopName = (underlayTopId.HasValue && underlayTopId.Value > 0) ? (underlayTopName ?? "Level") : "Unbounded",
                UnderlayOrientation = underlayOrientation ?? "Look down",
                HasViewTemplate = hasTemplate,
                TemplateId = hasTemplate ? templateId : null,
                TemplateName = hasTemplate ? (templateName ?? "Template") : "None",
#pragma warning disable PRM002
                TemplateLocksUnderlay = hasTemplate && templateLocksUnderlay,
#pragma warning restore PRM002
                ActiveStoryWallCount = Math.Max(0, activeStoryWallCount),
                UnderlayOnlyWallCount = Math.Max(0, underlayOnlyWallCount),
                Severity = severity,
                RecommendedAction = recommended,
                StatusBadge = badge,
                Explanation = explanation,
            };
        }

        /// <summary>
        /// Counts views that still have an underlay, split by whether the view name matches one of
        /// RcpMepDisciplineKeywords. A summary is skipped when it is null or its base name is empty
        /// or one of "None", "-" or "Yok" (case-insensitive). The remaining summaries go to RcpMep
        /// when the folded view name contains any folded keyword as a substring, and to NonRcpMep
        /// otherwise. Example: "Level 2 Ceiling" with base "Level 1" adds one to RcpMep; "Level 2
        /// Floor" with the same base adds one to NonRcpMep. A null input yields (0, 0).
        /// </summary>
        public static (int RcpMep, int NonRcpMep) ClassifyUnderlayCoordinationRisksByDiscipline(IEnumerable<PlanUnderlayStatus> viewSummaries)
        {
            int rcpMep = 0;
            int nonRcpMep = 0;
            foreach (var s in viewSummaries ?? Enumerable.Empty<PlanUnderlayStatus>())
            {
                if (s == null) continue;
                var baseName = (s.UnderlayBaseName ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(baseName) || string.Equals(baseName, "None", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(baseName, "-", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(baseName, "Yok", StringComparison.OrdinalIgnoreCase))
                    continue;

                var vNameFold = TurkishText.TrFold(s.ViewName);
                // Both the view name and each keyword go through TurkishText.TrFold, so whatever
                // normalization it applies is applied to both sides of the comparison.
                bool isRcpMep = RcpMepDisciplineKeywords.Any(k => vNameFold.Contains(TurkishText.TrFold(k)));
                if (isRcpMep) rcpMep++;
                else nonRcpMep++;
            }
            return (rcpMep, nonRcpMep);
        }

        /// <summary>
        /// Copies every non-null row into a new ordinal-keyed dictionary, copying the entries while
        /// sharing their values. For the scopes only_active_underlay, flagged and active_underlay,
        /// it then keeps only rows whose has_active_underlay is truthy under PyText.Truthy. The
        /// scope is trimmed and lowercased first, so " FLAGGED " also filters. Any other scope,
        /// including null (read as all_plans), returns every copied row in input order.
        /// </summary>
        public static List<Dictionary<string, object?>> FilterAuditRowsByScope(IEnumerable<IDictionary<string, object?>> rows, string viewScope)
        {
            var list = (rows ?? Enumerable.Empty<IDictionary<string, object?>>())
                .Where(r => r != null)
                .Select(r => new Dictionary<string, object?>(r, StringComparer.Ordinal))
                .ToList();

            var scope = (viewScope ?? "all_plans").Trim().ToLowerInvariant();
            if (scope == "only_active_underlay" || scope == "flagged" || scope == "active_underlay")
            {
                return list.Where(r => r.TryGetValue("has_active_underlay", out var v) && PyText.Truthy(v)).ToList();
            }
            return list;
        }

        // ---------------------------------------------------------------
        // Options normalization + dry-run simulation
        // ---------------------------------------------------------------

        public static Dictionary<string, object?> NormalizeStudioOptions(IDictionary<string, object?>? raw)
        {
            // Maps a raw option bag, possibly null and possibly using older key names, to a fixed
            // set of canonical keys with defaults. Lookups use the source dictionary's own
            // comparer, and a null input becomes an empty case-insensitive dictionary, so every
            // value takes its default. The result always holds every key and is ordinal-keyed.
            // Feeding it back in returns the same values, because each canonical key takes
            // precedence over its legacy name.
            var src = raw ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // After trimming and lowercasing, "clear" and "duplicate" are kept, "clear_underlay"
            // maps to clear, and anything else, including an empty value, becomes duplicate.
            string mode = ReadOptionString(src, "action_mode", "duplicate").Trim().ToLowerInvariant();
            if (mode != "clear" && mode != "duplicate")
            {
                mode = mode == "clear_underlay" ? "clear" : "duplicate";
            }

            // "flagged" and "active_underlay" are aliases of only_active_underlay; anything
            // unrecognized widens to all_plans.
            string scope = ReadOptionString(src, "view_scope", "all_plans").Trim().ToLowerInvariant();
            if (scope != "only_active_underlay" && scope != "all_plans")
            {
                scope = (scope == "flagged" || scope == "active_underlay") ? "only_active_underlay" : "all_plans";
            }

            string suffix = ReadOptionString(src, "working_suffix", " - Working (No Underlay)");
            // A blank or whitespace-only suffix is reset to the default. The prefix passes through
            // untrimmed and may be empty.
            if (string.IsNullOrWhiteSpace(suffix)) suffix = " - Working (No Underlay)";
            string prefix = ReadOptionString(src, "working_prefix", string.Empty);

            bool detailing = ReadOptionBool(src, "duplicate_with_detailing", true);
            // Key presence decides precedence. If detach_template exists, it wins even when its
            // value is unrecognized (which gives false); detach_templates is consulted only when
            // detach_template is absent.
            bool detach = src.ContainsKey("detach_template") ? ReadOptionBool(src, "detach_template", false) : ReadOptionBool(src, "detach_templates", false);
            // The same precedence applies to crop_enabled over enable_crop_view, with a default of
            // true.
            bool cropEnabled = src.ContainsKey("crop_enabled") ? ReadOptionBool(src, "crop_enabled", true) : ReadOptionBool(src, "enable_crop_view", true);
            // disable_crop_visible is an inverted flag and wins when present.
            // {"disable_crop_visible": "yes"} gives cropVisible false, while {"crop_visible":
            // true} alone gives true. With neither key, the crop region stays hidden.
            bool cropVisible = src.ContainsKey("disable_crop_visible")
                ? !ReadOptionBool(src, "disable_crop_visible", false)
                : ReadOptionBool(src, "crop_visible", false);
            bool annotationCrop = ReadOptionBool(src, "annotation_crop", true);
            bool skipSheeted = ReadOptionBool(src, "skip_sheeted", false);
            bool includeWallCounts = ReadOptionBool(src, "include_wall_counts", false);
            bool includeSheetCheck = ReadOptionBool(src, "include_sheet_check", false);

            // Accepts integers or integer text in invariant culture and clamps them to at least 1.
            // "5" gives 5, and "0" or -3 give 1; "2.5" or "abc" fail to parse and keep the default
            // of 2.
            int startIndex = 2;
            if (src.TryGetValue("start_index", out var startRaw) && startRaw != null)
            {
                if (int.TryParse(Convert.ToString(startRaw, CultureInfo.InvariantCulture)?.Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                {
                    startIndex = Math.Max(1, n);
                }
            }

            // Each setting is written under both its current and its legacy name with consistent
            // values, including disable_crop_visible as the negation of crop_visible, so readers
            // of either name see the same setting.
            return new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["action_mode"] = mode,
                ["view_scope"] = scope,
                ["working_prefix"] = prefix,
                ["working_suffix"] = suffix,
                ["start_index"] = startIndex,
                ["duplicate_with_detailing"] = detailing,
                ["detach_template"] = detach,
                ["detach_templates"] = detach,
                ["crop_enabled"] = cropEnabled,
                ["enable_crop_view"] = cropEnabled,
                ["crop_visible"] = cropVisible,
                ["disable_crop_visible"] = !cropVisible,
                ["annotation_crop"] = annotationCrop,
                ["skip_sheeted"] = skipSheeted,
                ["include_wall_counts"] = includeWallCounts,
                ["include_sheet_check"] = includeSheetCheck,
            };
        }

        /// <summary>
        /// Simulates a batch without touching the model. It normalizes the options, keeps the first
        /// audited row for each positive view_id in input order, picks targets and seeds a set of
        /// taken names. It then gives each target exactly one status using a fixed precedence. The
        /// returned dictionary holds counts, actionable ids and one operation row per target, which
        /// is what BuildDryRunPreviewFragment renders. Texts are English only when lang trims to
        /// "en" (case-insensitive); otherwise they are Turkish.
        /// </summary>
        public static Dictionary<string, object?> BuildDryRunPlan(
            IEnumerable<IDictionary<string, object?>> auditedViews,
            IEnumerable<long>? targetViewIds,
            IEnumerable<string> existingViewNames,
            IDictionary<string, object?> options,
            ISet<long>? sheetedViewIds = null,
            string lang = "tr")
        {
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            var kv = NormalizeStudioOptions(options);
            // These keys always exist in the normalized dictionary; the fallbacks only guard
            // against a null conversion result.
            string mode = Convert.ToString(kv["action_mode"], CultureInfo.InvariantCulture) ?? "duplicate";
            string prefix = Convert.ToString(kv["working_prefix"], CultureInfo.InvariantCulture) ?? string.Empty;
            string suffix = Convert.ToString(kv["working_suffix"], CultureInfo.InvariantCulture) ?? " - Working (No Underlay)";

            int startIndex;
            if (kv.TryGetValue("start_index", out var si) && si != null)
            {
                // NormalizeStudioOptions stores start_index as an int, so this conversion succeeds
                // and the clamp keeps the value at 1 or above.
                startIndex = Math.Max(1, Convert.ToInt32(si, CultureInfo.InvariantCulture));
            }
            else startIndex = 2;

            // Reads back through PyText.Truthy, using defaults that match NormalizeStudioOptions:
            // detailing, crop and annotation crop default on; detach, skip sheeted and crop
            // visible default off. The crop flags only reach crop_summary, and detailing only
            // changes the planned_action label.
            bool detach = kv.TryGetValue("detach_template", out var dt) && PyText.Truthy(dt);
            bool skipSheeted = kv.TryGetValue("skip_sheeted", out var sk) && PyText.Truthy(sk);
            bool detailing = !kv.TryGetValue("duplicate_with_detailing", out var dw) || PyText.Truthy(dw);
            bool cropEnabled = !kv.TryGetValue("crop_enabled", out var ce) || PyText.Truthy(ce);
            bool cropVisible = kv.TryGetValue("crop_visible", out var cv) && PyText.Truthy(cv);
            bool annCrop = !kv.TryGetValue("annotation_crop", out var ac) || PyText.Truthy(ac);

            var uniqueById = new Dictionary<long, IDictionary<string, object?>>();
            var ordered = new List<IDictionary<string, object?>>();
            foreach (var v in auditedViews ?? Enumerable.Empty<IDictionary<string, object?>>())
            {
                // Rows without a view_id, or whose view_id does not parse as a positive integer
                // after trimming, are dropped: " 42 " is accepted, while "abc" and 0 are not. A
                // later row with an id already seen is ignored.
                if (v == null || !v.TryGetValue("view_id", out var vid) || vid == null) continue;
                if (!long.TryParse(Convert.ToString(vid, CultureInfo.InvariantCulture)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                    || id <= 0) continue;
                if (uniqueById.ContainsKey(id)) continue;
                uniqueById[id] = v;
                ordered.Add(v);
            }

            var plannedOrder = new List<long>();
            var seen = new HashSet<long>();
            // A null target list means every audited view, in audit order. An empty but non-null
            // list means no targets at all. Given ids that are not positive, not in the audit, or
            // repeated are dropped, and the caller's order is kept.
            if (targetViewIds != null)
            {
                foreach (var rawId in targetViewIds)
                {
                    if (rawId <= 0) continue;
                    if (!uniqueById.ContainsKey(rawId)) continue;
                    if (!seen.Add(rawId)) continue;
                    plannedOrder.Add(rawId);
                }
            }
            else
            {
                foreach (var v in ordered)
                {
                    // The id was already parsed as a positive long above, so this conversion
                    // succeeds.
                    var vid = Convert.ToInt64(v["view_id"]!, CultureInfo.InvariantCulture);
                    if (!seen.Add(vid)) continue;
                    plannedOrder.Add(vid);
                }
            }

            // Non-empty existing names, plus every audited view name, are treated as taken. A
            // proposed name therefore collides neither with those names nor with any source plan.
            var used = new HashSet<string>(
                (existingViewNames ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)),
                StringComparer.Ordinal);
            // Audited names are added whether or not the view is a target.
            foreach (var v in ordered)
            {
                var nm = v.TryGetValue("view_name", out var nmv) && nmv != null ? TurkishText.ToUnicode(nmv) : string.Empty;
                if (!string.IsNullOrEmpty(nm)) used.Add(nm);
            }

            var operations = new List<Dictionary<string, object?>>();
            var actionableIds = new List<long>();
            int planned = 0;
            int cleared = 0;
            int skippedLocked = 0;
            int skippedSheeted = 0;
            int alreadyClean = 0;
            int detachCount = 0;

            foreach (var vid in plannedOrder)
            {
                var view = uniqueById[vid];
                // A missing name falls back to "Plan {id}", and a missing level to "-".
                var vName = view.TryGetValue("view_name", out var n) && n != null ? TurkishText.ToUnicode(n) : $"Plan {vid}";
                var level = view.TryGetValue("level_name", out var l) && l != null ? TurkishText.ToUnicode(l) : "-";
                // Both flags are read with PyText.Truthy, so a missing key counts as false.
                bool hasActive = view.TryGetValue("has_active_underlay", out var ha) && PyText.Truthy(ha);
                bool templateLocks = view.TryGetValue("template_locks_underlay", out var tl) && PyText.Truthy(tl);

                // Pafta (sheet placement) — ya audit önbellek kümesinden ya da satırdaki is_on_sheet bayrağından gelir.
                bool sheeted = (sheetedViewIds != null && sheetedViewIds.Contains(vid))
                    || (view.TryGetValue("is_on_sheet", out var iss) && PyText.Truthy(iss));
                // Without a sheet number, the note for a skipped sheeted view leaves out the sheet
                // reference.
                string sheetNo = view.TryGetValue("sheet_number", out var sn) && sn != null ? TurkishText.ToUnicode(sn) : string.Empty;

                string status;
                string planned2;
                string proposed = string.Empty;
                string note;
                bool willDetach = false;
                // Precedence: a sheeted view is skipped only when skipSheeted is on. In duplicate
                // mode, every other target gets a working copy whether or not its underlay is
                // active. In clear mode, a view without an active underlay is already clean, a
                // locked template without detach is skipped, and the rest are cleared.
                if (skipSheeted && sheeted)
                {
                    skippedSheeted += 1;
                    status = "SKIP_SHEETED";
                    planned2 = isEn ? "Skip (On Sheet)" : "Atla (Paftada)";
                    note = isEn
                        ? (string.IsNullOrEmpty(sheetNo) ? "Placed on a sheet; protected by Skip Sheeted." : $"Placed on Sheet {sheetNo}; protected by Skip Sheeted.")
                        : (string.IsNullOrEmpty(sheetNo) ? "Paftaya yerleşmiş; 'Paftadaki Planları Koru' ile atlanacak." : $"Pafta {sheetNo} üzerinde; 'Paftadaki Planları Koru' ile atlanacak.");
                }
                else if (string.Equals(mode, "duplicate", StringComparison.Ordinal))
                {
                    // The proposed name is added to the used set straight away. Two targets both
                    // named "Level 1" therefore get "Level 1 - Working (No Underlay)" and "Level 1
                    // - Working (No Underlay) (2)".
                    proposed = ProposeWorkingViewName(vName, used, suffix, startIndex, prefix);
                    used.Add(proposed);
                    planned += 1;
                    actionableIds.Add(vid);
                    // In duplicate mode, the detach flag follows the template lock alone; the
                    // detach_template option is not consulted.
                    willDetach = templateLocks;
                    if (willDetach) detachCount += 1;
                    status = "WILL_DUPLICATE";
                    planned2 = isEn ? (detailing ? "Duplicate (With Detailing)" : "Duplicate") : (detailing ? "Kopyala (Detaylı)" : "Kopyala");
                    note = willDetach
                        ? (isEn ? "Working copy will detach locked View Template and clear Underlay." : "Çalışma kopyasında kilitli şablon ayrılacak ve altlık kapatılacak.")
                        : (isEn ? "Clean working copy with Underlay set to None." : "Altlığı kapalı (None) temiz çalışma kopyası oluşturulacak.");
                }
                else if (!hasActive)
                {
                    alreadyClean += 1;
                    status = "ALREADY_CLEAN";
                    planned2 = isEn ? "No Change" : "Değişiklik Yok";
                    note = isEn ? "Underlay is already None." : "Altlık zaten kapalı (None).";
                }
                else if (templateLocks && !detach)
                {
                    // A locked view that may not be detached is counted but is not actionable, so
                    // its id stays out of target_view_ids.
                    skippedLocked += 1;
                    status = "SKIP_LOCKED";
                    planned2 = isEn ? "Skip (Template Locked)" : "Atla (Şablon Kilitli)";
                    note = isEn
                        ? "View Template locks Underlay. Enable Detach Template or switch to Duplicate mode."
                        : "View Template altlığı kilitliyor. Şablonu Ayır seçeneğini açın veya Kopyala modunu kullanın.";
                }
                else
                {
                    cleared += 1;
                    actionableIds.Add(vid);
                    // Reaching this branch with a locked template implies detach is on, so the
                    // template is detached exactly when it locks the underlay.
                    willDetach = templateLocks && detach;
                    if (willDetach) detachCount += 1;
                    status = "WILL_CLEAR";
                    planned2 = willDetach
                        ? (isEn ? "Detach Template & Clear Underlay" : "Şablonu Ayır & Altlığı Kapat")
                        : (isEn ? "Clear Underlay (None)" : "Altlığı Kapat (None)");
                    note = willDetach
                        ? (isEn ? "Locked View Template will be detached before clearing Underlay." : "Kilitli şablon ayrıldıktan sonra altlık None yapılacak.")
                        : (isEn ? "Underlay Base Level will be set to None." : "Underlay Base Level None olarak ayarlanacak.");
                }

                // Every target produces exactly one row; proposed_name stays empty outside
                // duplicate mode.
                operations.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["view_id"] = vid,
                    ["view_name"] = vName,
                    ["level_name"] = level,
                    ["is_on_sheet"] = sheeted,
                    ["sheet_number"] = sheetNo,
                    ["has_active_underlay"] = hasActive,
                    ["template_locks_underlay"] = templateLocks,
                    ["planned_action"] = planned2,
                    ["proposed_name"] = proposed,
                    ["will_detach_template"] = willDetach,
                    ["status"] = status,
                    ["note"] = note,
                });
            }

            // The crop settings apply to the whole plan, not per view, and are not applied here.
            var cropSummary = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["crop_enabled"] = cropEnabled,
                ["crop_visible"] = cropVisible,
                ["annotation_crop"] = annCrop,
            };

            // Each target increments exactly one of the five status counters. So target_count
            // equals planned + cleared + skipped locked + skipped sheeted + already clean, and
            // actionable_count equals planned + cleared. Example: five targets in clear mode, with
            // skip sheeted on, one sheeted view, one clean view, one locked view without detach
            // and two unlocked active views, give 1, 1, 1 and 2 cleared, and actionable_count 2.
            // target_view_ids lists only actionable ids, in target order.
            return new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["action_mode"] = mode,
                ["target_count"] = plannedOrder.Count,
                ["actionable_count"] = actionableIds.Count,
                ["planned_duplicate_count"] = planned,
                ["planned_clear_count"] = cleared,
                ["skipped_locked_count"] = skippedLocked,
                ["skipped_sheeted_count"] = skippedSheeted,
                ["already_clean_count"] = alreadyClean,
                ["detach_template_count"] = detachCount,
                ["target_view_ids"] = actionableIds,
                ["crop_summary"] = cropSummary,
                ["operations"] = operations,
            };
        }

        // ---------------------------------------------------------------
        // Compliance gauge SVG
        // ---------------------------------------------------------------

        public static string RenderComplianceGaugeSvg(int totalViews, int cleanCount, int activeUnderlayCount, int lockedCount, string lang = "tr")
        {
            // Draws a 420-unit stacked bar with a three-item legend: green for clean views, amber
            // for active underlay not locked by a template, and red for the remaining width.
            // Counts are clamped in sequence so the segments never exceed the total: clean up to
            // the total, locked up to what is left, and amber as active minus locked, up to what
            // remains. Example: 10 views with 6 clean, 4 active and 1 locked give widths 252.0,
            // 126.0 and 42.0, with amber starting at x 252.0, red at 378.0, and a 60.0% label.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // The divisor is at least 1, so there is no division by zero. A zero total reports
            // 100.0% and is overridden below to a full green bar.
            var total = Math.Max(1, totalViews);
            var cInt = Math.Max(0, Math.Min(total, cleanCount));
            var lInt = Math.Max(0, Math.Min(total - cInt, lockedCount));
            var aInt = Math.Max(0, Math.Min(total - cInt - lInt, activeUnderlayCount - lInt));

            double readyPct = totalViews > 0 ? Math.Round((100.0 * cInt) / totalViews, 1) : 100.0;
            double cleanWidth = Math.Round(420.0 * cInt / total, 1);
            double underlayWidth = Math.Round(420.0 * aInt / total, 1);
            // Red takes whatever width green and amber leave, so it also absorbs views counted in
            // no bucket and any rounding remainder.
            double lockedWidth = Math.Max(0.0, Math.Round(420.0 - cleanWidth - underlayWidth, 1));

            if (totalViews == 0)
            {
                cleanWidth = 420.0;
                underlayWidth = 0.0;
                lockedWidth = 0.0;
            }

            // Invariant "0.0" formatting keeps a dot as the decimal separator. A Turkish culture
            // would produce a comma, which SVG numbers do not accept.
            var readyPctStr = readyPct.ToString("0.0", CultureInfo.InvariantCulture);
            var cleanWStr = cleanWidth.ToString("0.0", CultureInfo.InvariantCulture);
            var underWStr = (cleanWidth + underlayWidth).ToString("0.0", CultureInfo.InvariantCulture);
            var w2Str = cleanWidth.ToString("0.0", CultureInfo.InvariantCulture);
            var w3Str = underlayWidth.ToString("0.0", CultureInfo.InvariantCulture);
            var w4Str = lockedWidth.ToString("0.0", CultureInfo.InvariantCulture);

            var ariaLabel = isEn ? $"Underlay cleanliness readiness {readyPctStr}%" : $"Altlık temizlik oranı %{readyPctStr}";
            var lblClean = isEn ? $"Clean: {cInt} ({readyPctStr}%)" : $"Temiz: {cInt} (%{readyPctStr})";
            // Legend labels show the counts as passed, not the clamped segment values, and all
            // label text is HTML-escaped before insertion.
            var lblUnder = isEn ? $"Active Underlay: {activeUnderlayCount}" : $"Altlık Açık: {activeUnderlayCount}";
            var lblLocked = isEn ? $"Template Locked: {lockedCount}" : $"Şablon Kilitli: {lockedCount}";

            return "<svg class=\"up-gauge-svg\" viewBox=\"0 0 420 56\" width=\"100%\" height=\"56\" role=\"img\" aria-label=\"" + PyText.HtmlEscape(ariaLabel) + "\" xmlns=\"http://www.w3.org/2000/svg\">" +
                "<rect x=\"0\" y=\"6\" width=\"420\" height=\"18\" rx=\"9\" fill=\"#e2e8f0\"/>" +
                "<rect x=\"0\" y=\"6\" width=\"" + w2Str + "\" height=\"18\" rx=\"9\" fill=\"#10b981\"/>" +
                $"<rect x=\"{cleanWStr}\" y=\"6\" width=\"{w3Str}\" height=\"18\" fill=\"#f59e0b\"/>" +
                $"<rect x=\"{underWStr}\" y=\"6\" width=\"{w4Str}\" height=\"18\" rx=\"4\" fill=\"#ef4444\"/>" +
                "<circle cx=\"10\" cy=\"42\" r=\"5\" fill=\"#10b981\"/><text x=\"20\" y=\"46\" font-size=\"11\" font-family=\"Segoe UI,sans-serif\" fill=\"currentColor\">" + PyText.HtmlEscape(lblClean) + "</text>" +
                "<circle cx=\"170\" cy=\"42\" r=\"5\" fill=\"#f59e0b\"/><text x=\"180\" y=\"46\" font-size=\"11\" font-family=\"Segoe UI,sans-serif\" fill=\"currentColor\">" + PyText.HtmlEscape(lblUnder) + "</text>" +
                "<circle cx=\"310\" cy=\"42\" r=\"5\" fill=\"#ef4444\"/><text x=\"320\" y=\"46\" font-size=\"11\" font-family=\"Segoe UI,sans-serif\" fill=\"currentColor\">" + PyText.HtmlEscape(lblLocked) + "</text>" +
                "</svg>";
        }

        // ---------------------------------------------------------------
        // Deck HTML
        // ---------------------------------------------------------------

        private static string SafeScriptJson(object? value)
        {
            var raw = Json.Serialize(value, true);
            return raw
                .Replace("<", "\\u003c")
                .Replace(">", "\\u003e")
                .Replace("&", "\\u0026")
                .Replace("\u2028", "\\u2028")
                .Replace("\u2029", "\\u2029");
        }

        /// <summary>
        /// A missing dictionary, missing key or null value returns the fallback. Otherwise
        /// Convert.ToInt32 is tried in invariant culture, and any exception (bad text, overflow, an
        /// unconvertible type) also returns the fallback. Example: "12" gives 12 and 3.7 rounds to
        /// 4, while "3.7" and "true" give the fallback.
        /// </summary>
        private static int ReadMetricInt(IDictionary<string, object?>? dict, string key, int fallback = 0)
        {
            if (dict == null) return fallback;
            if (!dict.TryGetValue(key, out var v) || v == null) return fallback;
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        /// <summary>
        /// A present value is always converted, so an empty string comes back empty rather than as
        /// the fallback. Callers that need a placeholder for empty values check again themselves.
        /// </summary>
        private static string ReadMetricStr(IDictionary<string, object?>? dict, string key, string fallback = "")
        {
            if (dict == null) return fallback;
            if (!dict.TryGetValue(key, out var v) || v == null) return fallback;
            return TurkishText.ToUnicode(v);
        }

        /// <summary>
        /// Renders the whole studio deck: theme CSS, a hero banner with readiness pills, a KPI
        /// grid, and three tab panes (audit, working-copy and crop rules, dry-run and export).
        /// ThemeShell.BuildDeckCardWrapper wraps the result, and two scripts follow it. Metrics are
        /// read leniently, so a null or partial auditMetrics renders zeros. Localized text goes
        /// through EscapeHtml, while icon constants and integers are inserted raw. Every button
        /// routes through window.__upDispatch, which is defined in the interaction script appended
        /// at the end.
        /// </summary>
        public static string BuildStudioDeckHtml(
            IDictionary<string, object?>? settings = null,
            string lang = "tr",
            IDictionary<string, object?>? uiState = null,
            IDictionary<string, object?>? auditMetrics = null,
            IDictionary<string, object?>? dryRunPlan = null)
        {
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // Picks the English text when lang trims to "en" (case-insensitive); every other
            // value, including null, selects Turkish.
            string LocalizedTr(string tr, string en) => isEn ? en : tr;
            string langKey = isEn ? "en" : "tr";

            // Settings are normalized so the control-state script sees canonical keys; without
            // settings it receives an empty dictionary.
            var normalizedSettings = settings != null ? NormalizeStudioOptions(settings) : new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            // Standby requires the key plus either a boolean true or a value that converts to 1.
            // true and "1" count, but "true" as text fails Convert.ToInt32 and reads as not
            // standby.
            bool standby = auditMetrics != null && auditMetrics.TryGetValue("standby", out var sbVal)
                && ((sbVal is bool bb && bb) || ReadMetricInt(auditMetrics, "standby", 0) == 1);

            // Standby forces false, and an absent key means the check ran. A boolean is taken as
            // is. Any other value must convert to 1, and an unconvertible value falls back to 1,
            // so it also counts as performed.
            bool sheetCheckPerformed = !standby
                && (auditMetrics != null && auditMetrics.TryGetValue("sheet_check_performed", out var sck)
                    ? (sck is bool sckBool ? sckBool : ReadMetricInt(auditMetrics, "sheet_check_performed", 1) == 1)
                    : true);

            // Missing metrics read as 0, and a total of 0 then yields 100.0% readiness below.
            int total = ReadMetricInt(auditMetrics, "total_views", 0);
            int clean = ReadMetricInt(auditMetrics, "clean_count", 0);
            int active = ReadMetricInt(auditMetrics, "underlay_active_count", 0);
            int locked = ReadMetricInt(auditMetrics, "template_locked_count", 0);
            int sheeted = ReadMetricInt(auditMetrics, "sheeted_count", 0);

            int printRisk = ReadMetricInt(auditMetrics, "high_risk_print_underlay_count", 0);
            int rcpMepRisk = ReadMetricInt(auditMetrics, "rcp_mep_coordination_underlay_count", 0);

            // For example, 45 clean out of 50 gives 90.0, the threshold at which the readiness KPI
            // turns green.
            double readyPct = total > 0 ? Math.Round((100.0 * clean) / total, 1) : 100.0;
            // Standby shows a localized word instead of a percentage; otherwise the label is
            // dot-formatted, such as "90.0%".
            string readyLbl = standby ? LocalizedTr("Beklemede", "Standby")
                : (readyPct.ToString("0.0", CultureInfo.InvariantCulture) + "%");

            // Defines --up-* colour variables for light mode and overrides them under
            // html.prm-dark or html[data-theme='dark']. The .is-active and .is-hidden classes are
            // the ones __upSwitchTab toggles, and .up-pager starts hidden until the script shows
            // it.
            var cssTheme = @"<style id='up-studio-theme'>:root{--up-bg:#F4F7FB;--up-card:#FFFFFF;--up-alt:#F8FAFC;--up-ink:#0F172A;--up-muted:#475569;--up-line:#D6E0EB;--up-brand:#1D4ED8;--up-brand-soft:#EFF6FF;--up-good-bg:#DCFCE7;--up-good-ink:#166534;--up-warn-bg:#FEF3C7;--up-warn-ink:#92400E;--up-bad-bg:#FEE2E2;--up-bad-ink:#991B1B;}html.prm-dark,html[data-theme='dark']{--up-bg:#0B111E;--up-card:#111927;--up-alt:#172235;--up-ink:#F8FAFC;--up-muted:#CBD5E1;--up-line:#263449;--up-brand:#60A5FA;--up-brand-soft:#1E293B;--up-good-bg:rgba(16,185,129,0.22);--up-good-ink:#6EE7B7;--up-warn-bg:rgba(245,158,11,0.22);--up-warn-ink:#FCD34D;--up-bad-bg:rgba(239,68,68,0.22);--up-bad-ink:#FCA5A5;}.up-hero{flex:1 0 100%;width:100%;box-sizing:border-box;display:flex;align-items:center;justify-content:space-between;gap:14px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1D4ED8 100%);color:#F8FAFC;padding:14px 18px;border-radius:12px;margin-bottom:12px;}.up-hero-title{font-size:16px;font-weight:800;margin:0 0 3px 0;color:#FFFFFF;}.up-hero-sub{font-size:12px;margin:0;color:#CBD5E1;}.up-hero-pills{display:flex;gap:6px;flex-wrap:wrap;align-items:center;}.up-pill{display:inline-flex;align-items:center;gap:5px;padding:4px 10px;border-radius:999px;font-size:11px;font-weight:700;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.22);}.up-pill.is-good{background:rgba(16,185,129,0.24);border-color:#10B981;color:#D1FAE5;}.up-pill.is-warn{background:rgba(245,158,11,0.28);border-color:#F59E0B;color:#FEF3C7;}.up-kpi-grid{flex:1 0 100%;width:100%;display:grid;grid-template-columns:repeat(auto-fit,minmax(145px,1fr));gap:10px;margin-bottom:12px;}.prm-deck-span-2{flex:1 0 100%;width:100%;min-width:0;}.prm-deck-label{font-size:11.5px;font-weight:800;text-transform:uppercase;letter-spacing:0.35px;color:var(--up-muted);margin-bottom:8px;}.prm-deck-checks{display:flex;flex-wrap:wrap;gap:12px;align-items:center;margin-top:8px;font-size:12px;}.up-kpi{background:var(--up-card);border:1px solid var(--up-line);border-top:3px solid var(--up-brand);border-radius:9px;padding:10px 12px;color:var(--up-ink);}.up-kpi.is-good{border-top-color:#059669;}.up-kpi.is-warn{border-top-color:#D97706;}.up-kpi.is-bad{border-top-color:#DC2626;}.up-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.35px;color:var(--up-muted);}.up-kpi-val{font-size:18px;font-weight:800;margin-top:2px;color:var(--up-ink);}.up-kpi-sub{font-size:11px;color:var(--up-muted);margin-top:2px;}.up-tabs{display:flex;gap:6px;flex-wrap:wrap;border-bottom:1px solid var(--up-line);padding-bottom:8px;margin-bottom:10px;}.up-tab-btn{background:var(--up-alt);color:var(--up-ink);border:1px solid var(--up-line);border-radius:8px;padding:7px 13px;font-size:12px;font-weight:700;cursor:pointer;display:inline-flex;align-items:center;gap:6px;}.up-tab-btn.is-active{background:var(--up-brand);color:#FFFFFF;border-color:var(--up-brand);}html.prm-dark .up-tab-btn.is-active,html[data-theme='dark'] .up-tab-btn.is-active{color:#0B111E;}.up-pane{display:block;}.up-pane.is-hidden{display:none;}.up-filter-row{display:flex;gap:8px;flex-wrap:wrap;align-items:center;margin:8px 0;}.up-filter-row input[type='search']{flex:1 1 220px;min-width:180px;}.up-filter-row input[type='search'],.up-filter-row select{background:var(--up-card);color:var(--up-ink);border:1px solid var(--up-line);border-radius:6px;padding:6px 9px;font-size:12px;}.up-dryrun-box{background:var(--up-alt);border:1px solid var(--up-line);border-radius:9px;padding:12px;margin-bottom:10px;color:var(--up-ink);}.up-dryrun-pills{display:flex;gap:8px;flex-wrap:wrap;margin:8px 0;}.up-badge{display:inline-flex;align-items:center;padding:3px 8px;border-radius:999px;font-size:11px;font-weight:700;background:var(--up-brand-soft);color:var(--up-brand);}.up-badge.good{background:var(--up-good-bg);color:var(--up-good-ink);}.up-badge.warn{background:var(--up-warn-bg);color:var(--up-warn-ink);}.up-badge.bad{background:var(--up-bad-bg);color:var(--up-bad-ink);}.up-dryrun-tbl{width:100%;border-collapse:collapse;font-size:11.5px;margin-top:8px;background:var(--up-card);color:var(--up-ink);}.up-dryrun-tbl th{text-align:left;padding:6px 8px;background:var(--up-alt);border-bottom:1px solid var(--up-line);font-size:10.5px;text-transform:uppercase;color:var(--up-muted);}.up-dryrun-tbl td{padding:6px 8px;border-bottom:1px solid var(--up-line);}.up-pager{display:none;align-items:center;justify-content:space-between;gap:10px;padding:8px 12px;margin:8px 0;background:var(--up-alt);border:1px solid var(--up-line);border-radius:8px;font-size:12px;color:var(--up-ink);}.up-open-btn{background:var(--up-brand-soft);color:var(--up-brand);border:1px solid var(--up-line);border-radius:5px;padding:3px 8px;font-size:11px;font-weight:600;cursor:pointer;}html.prm-dark .prm-up-gauge-card,html[data-theme='dark'] .prm-up-gauge-card{background:var(--up-card)!important;border-color:var(--up-line)!important;color:var(--up-ink)!important;}html.prm-dark .prm-up-standby-card,html[data-theme='dark'] .prm-up-standby-card{background:var(--up-card)!important;border-color:var(--up-line)!important;color:var(--up-ink)!important;}</style>";

            // Three states: "-" in standby, the sheeted count when the sheet check ran, and a
            // localized "optional" label otherwise.
            var readinessStr = standby ? "-" : sheetCheckPerformed ? sheeted.ToString(CultureInfo.InvariantCulture) : LocalizedTr("Opsiyonel", "Optional");
            var readinessSub = standby ? LocalizedTr("Tarama bekleniyor", "Awaiting scan") : sheetCheckPerformed ? LocalizedTr("Pafta Koruması", "Viewport Placed") : LocalizedTr("Pafta kontrolü kapalı", "Sheet check disabled");
            // Only the localized word is escaped; the counts are integers.
            var cleanSub = standby
                ? LocalizedTr("Tarama başlatmak için yenileyin", "Run Plan Audit to scan")
                : $"{clean} / {total} {EscapeHtml(LocalizedTr("temiz", "clean"))}";

            // The readiness pill is green in standby or when no view has an active underlay. While
            // in standby, the second pill shows the standby notice instead of the risk counts.
            var hero = $"<div class='up-hero'><div style='display:flex;align-items:center;gap:12px;'>{ThemeShell.RenderToolIconBadgeHtml("underlay_prep", 28)}<div><div class='up-hero-title'>{EscapeHtml(LocalizedTr("Altlık & Çalışma Görünümü Hazırlayıcı", "Underlay & Working View Preparation Studio"))}</div><div class='up-hero-sub'>VIEW_UNDERLAY_BOTTOM_ID &bull; View.Duplicate &bull; Crop Box &bull; Annotation Crop</div></div></div><div class='up-hero-pills'>"
                          + $"<span class='up-pill {(standby || active == 0 ? "is-good" : "is-warn")}'>{SvgCheck} {EscapeHtml(LocalizedTr("Hazırlık", "Readiness"))}: {EscapeHtml(readyLbl)}</span>"
                          + $"<span class='up-pill'>{(standby ? EscapeHtml(LocalizedTr("Hızlı Açılış Modu (Beklemede)", "Fast Standby Mode")) : $"{EscapeHtml(LocalizedTr("Baskı Riski", "Print Risk"))}: {printRisk} | RCP/MEP: {rcpMepRisk}")}</span></div></div>";

            // Card colours: Active Underlay is green at 0 and amber otherwise, Template-Locked is
            // green at 0 and red otherwise, and Clean Readiness is green at 90% or more (or in
            // standby) and amber otherwise.
            var kpis = "<div class='up-kpi-grid'>"
                        + $"<div class='up-kpi'><div class='up-kpi-lbl'>{EscapeHtml(LocalizedTr("Toplam Kat Planı", "Total Plan Views"))}</div><div class='up-kpi-val' id='upKpiTotal'>{total}</div><div class='up-kpi-sub'>{EscapeHtml(LocalizedTr("Kat & Tavan Planları", "Floor & Ceiling Plans"))}</div></div>"
                        + $"<div class='up-kpi {(active == 0 ? "is-good" : "is-warn")}'><div class='up-kpi-lbl'>{EscapeHtml(LocalizedTr("Altlığı Açık", "Active Underlay"))}</div><div class='up-kpi-val' id='upKpiActive'>{active}</div><div class='up-kpi-sub'>{EscapeHtml(LocalizedTr("Baskı Riski", "Print Risk"))}: {printRisk} | RCP/MEP: {rcpMepRisk}</div></div>"
                        + $"<div class='up-kpi {(locked == 0 ? "is-good" : "is-bad")}'><div class='up-kpi-lbl'>{EscapeHtml(LocalizedTr("Şablon Kilitli", "Template-Locked"))}</div><div class='up-kpi-val'>{locked}</div><div class='up-kpi-sub'>{EscapeHtml(LocalizedTr("View Template Kilidi", "Underlay Locked"))}</div></div>"
                        + $"<div class='up-kpi'><div class='up-kpi-lbl'>{EscapeHtml(LocalizedTr("Paftadaki Planlar", "Sheeted Plans"))}</div><div class='up-kpi-val'>{EscapeHtml(readinessStr)}</div><div class='up-kpi-sub'>{EscapeHtml(readinessSub)}</div></div>"
                        + $"<div class='up-kpi {(standby || readyPct >= 90 ? "is-good" : "is-warn")}'><div class='up-kpi-lbl'>{EscapeHtml(LocalizedTr("Temizlik Hazırlığı", "Clean Readiness"))}</div><div class='up-kpi-val'>{EscapeHtml(readyLbl)}</div><div class='up-kpi-sub'>{cleanSub}</div></div>"
                        + "</div>";

            // Only the audit tab starts active, matching the audit pane being the only pane
            // without is-hidden. The inline handlers return the false that __upSwitchTab gives
            // back. updateCount in the script rewrites upSelCounter.
            var tabs = "<div class='up-tabs' role='tablist'>"
                       + $"<button type='button' class='up-tab-btn is-active' data-up-tab='audit' onclick=\"return window.__upSwitchTab('audit')\">{SvgSearch} {EscapeHtml(LocalizedTr("1. Plan Denetimi", "1. Plan Audit"))}</button>"
                       + $"<button type='button' class='up-tab-btn' data-up-tab='rules' onclick=\"return window.__upSwitchTab('rules')\">{SvgCrop} {EscapeHtml(LocalizedTr("2. Çalışma Kopyası & Kırpma", "2. Working Copy & Crop Rules"))}</button>"
                       + $"<button type='button' class='up-tab-btn' data-up-tab='dryrun' onclick=\"return window.__upSwitchTab('dryrun')\">{SvgReport} {EscapeHtml(LocalizedTr("3. Dry-Run & Dışa Aktarım", "3. Dry-Run & Export"))}</button>"
                       + "<span id='upSelCounter' style='align-self:center;font-size:12px;color:var(--up-muted);margin-left:auto;'>0 "
                       + EscapeHtml(LocalizedTr("plan seçili", "plans selected"))
                       + "</span></div>";

            // The search box and both filters re-run __upFilterRows on every change. Status option
            // values match the data-up-status tags the script sets: active_underlay covers warning
            // and critical, template_locked only critical, and clean only clean. Inputs with
            // data-prm-key use the canonical option names from NormalizeStudioOptions. In the
            // interpolated button strings, doubled braces produce literal braces, so audit_walls
            // sends {include_wall_counts:true}.
            var paneAudit = "<div class='up-pane' data-up-pane='audit'>"
                            + "<div class='prm-deck-box'><div class='prm-deck-label'>" + EscapeHtml(LocalizedTr("Plan Filtreleme, Duvar Aralığı & Görünüm Seçimi", "Plan Filtering, Wall Range & View Selection")) + "</div>"
                            + "<div class='up-filter-row'><input type='search' id='upSearch' placeholder='" + EscapeHtml(LocalizedTr("Plan adı, kat veya şablon ara...", "Search plan name, level or template...")) + "' oninput='window.__upFilterRows()'/>"
                            + "<select id='upStatusFilter' onchange='window.__upFilterRows()'><option value=''>" + EscapeHtml(LocalizedTr("Durum: Tümü", "Status: All")) + "</option><option value='active_underlay'>" + EscapeHtml(LocalizedTr("Altlığı Açık (Uyarı + Kilitli)", "Active Underlay (Warning + Locked)")) + "</option><option value='template_locked'>" + EscapeHtml(LocalizedTr("Yalnız Şablon Kilitli", "Template-Locked Only")) + "</option><option value='clean'>" + EscapeHtml(LocalizedTr("Yalnız Temiz Planlar", "Clean Plans Only")) + "</option></select>"
                            + "<select id='upSheetFilter' onchange='window.__upFilterRows()'><option value=''>" + EscapeHtml(LocalizedTr("Pafta: Tümü", "Sheet: All")) + "</option><option value='sheeted'>" + EscapeHtml(LocalizedTr("Yalnız Paftadakiler", "Sheeted Only")) + "</option><option value='unplaced'>" + EscapeHtml(LocalizedTr("Yalnız Paftasız Çalışma", "Unplaced Only")) + "</option></select>"
                            + "<button type='button' class='prm-btn' onclick=\"return window.__upSelectVisible(true)\">" + EscapeHtml(LocalizedTr("Görünenleri Seç", "Select Visible")) + "</button>"
                            + "<button type='button' class='prm-btn' onclick=\"return window.__upSelectFlaggedLocal()\">" + EscapeHtml(LocalizedTr("Sorunlu Satırları İşaretle", "Check Flagged Rows")) + "</button>"
                            + "<button type='button' class='prm-btn' onclick=\"return window.__upSelectVisible(false)\">" + EscapeHtml(LocalizedTr("Seçimi Temizle", "Clear Selection")) + "</button>"
                            + "</div>"
                            + "<div class='prm-deck-row'><label class='prm-field'>" + EscapeHtml(LocalizedTr("Görünüm Kapsamı (View Scope)", "View Scope")) + "<select id='prm-up-scope' data-prm-key='view_scope'><option value='all_plans'>" + EscapeHtml(LocalizedTr("Tüm Kat & Tavan Planları", "All Floor & Ceiling Plans")) + "</option><option value='only_active_underlay'>" + EscapeHtml(LocalizedTr("Yalnız Altlığı Açık Olanlar", "Active Underlay Only")) + "</option></select></label>"
                            + "<label style='align-self:flex-end;display:inline-flex;align-items:center;gap:6px;font-size:12px;'><input type='checkbox' id='prm-up-wall-counts' data-prm-key='include_wall_counts'/> " + EscapeHtml(LocalizedTr("Aktif / Altlık Duvar Sayılarını Tara", "Scan Active / Underlay Wall Counts")) + "</label>"
                            + "<label style='align-self:flex-end;display:inline-flex;align-items:center;gap:6px;font-size:12px;'><input type='checkbox' id='prm-up-sheet-check' data-prm-key='include_sheet_check'/> " + EscapeHtml(LocalizedTr("Pafta Yerleşim Kontrolü (Opsiyonel)", "Sheet Placement Check (Optional)")) + "</label></div>"
                            + "<div class='prm-deck-row' style='margin-top:8px;'>"
                            + $"<button type='button' class='prm-btn' onclick=\"return window.__upDispatch('audit_walls',{{include_wall_counts:true}})\">{SvgSearch} {EscapeHtml(LocalizedTr("Duvar Aralığını Tara", "Scan Wall Ranges"))}</button>"
                            + $"<button type='button' class='prm-btn' onclick=\"return window.__upDispatch('open_selected_view')\">{SvgEye} {EscapeHtml(LocalizedTr("Seçili Planı Aç", "Open Selected Plan"))}</button>"
                            + $"<button type='button' class='prm-btn' onclick=\"return window.__upDispatch('select_flagged')\">{SvgCheckList} {EscapeHtml(LocalizedTr("Sorunluları Revit'te Seç", "Select Flagged in Revit"))}</button>"
                            + $"<button type='button' class='prm-btn' onclick=\"return window.__upDispatch('refresh')\">{SvgSearch} {EscapeHtml(LocalizedTr("Planları Tara / Yenile", "Audit / Refresh Plans"))}</button>"
                            + "</div>"
                            + "</div></div>";

            // The defaults in this markup mirror those of NormalizeStudioOptions: duplicate mode,
            // the default suffix, start index 2, and detailing, crop and annotation crop checked.
            // Changing the mode select relabels the command-bar primary action. The create and
            // clear buttons pass action_mode in their payload.
            var paneRules = "<div class='up-pane is-hidden' data-up-pane='rules'>"
                            + "<div class='prm-deck-box'><div class='prm-deck-label'>" + EscapeHtml(LocalizedTr("Altlık ve Çalışma Kopyası Kuralları", "Underlay & Working Copy Rules")) + "</div>"
                            + "<div class='prm-deck-row'><label class='prm-field'>" + EscapeHtml(LocalizedTr("İşlem Modu", "Action Mode")) + "<select id='prm-up-mode' data-prm-key='action_mode' onchange='window.__upSyncCmdBar()'><option value='duplicate'>" + EscapeHtml(LocalizedTr("Temiz Çalışma Görünümü Kopyala (View.Duplicate)", "Duplicate Clean Working View (View.Duplicate)")) + "</option><option value='clear'>" + EscapeHtml(LocalizedTr("Mevcut Planlarda Altlığı Kapat (Clear Underlay)", "Clear Underlay on Existing Plans (Set None)")) + "</option></select></label>"
                            + $"<label class='prm-field'>{EscapeHtml(LocalizedTr("Önek (Prefix)", "Prefix"))}<input type='text' id='prm-up-prefix' data-prm-key='working_prefix' placeholder='{EscapeHtml(LocalizedTr("Örn: WK_", "e.g. WK_"))}'/></label>"
                            + "<label class='prm-field'>" + EscapeHtml(LocalizedTr("Sonek (Suffix)", "Suffix")) + "<input type='text' id='prm-up-suffix' data-prm-key='working_suffix' value=' - Working (No Underlay)'/></label><label class='prm-field'>" + EscapeHtml(LocalizedTr("Başlangıç İndeksi", "Start Index")) + "<input type='number' id='prm-up-start-idx' data-prm-key='start_index' value='2' min='1'/></label></div>"
                            + "<div class='prm-deck-checks'><label><input type='checkbox' id='prm-up-detailing' data-prm-key='duplicate_with_detailing' checked/> " + EscapeHtml(LocalizedTr("Detaylı Kopyala (With Detailing)", "Duplicate With Detailing")) + "</label>"
                            + "<label><input type='checkbox' id='prm-up-detach' data-prm-key='detach_template'/> " + EscapeHtml(LocalizedTr("Şablon Kilidini Ayır (Detach View Template)", "Detach Locked View Template")) + "</label>"
                            + "<label><input type='checkbox' id='prm-up-skip-sheeted' data-prm-key='skip_sheeted'/> " + EscapeHtml(LocalizedTr("Paftadaki Planları Koru (Skip Sheeted)", "Protect Sheeted Plans (Skip Sheeted)")) + "</label></div>"
                            + "<div class='prm-deck-row' style='margin-top:8px;'>"
                            + $"<button type='button' class='prm-btn prm-btn-primary' onclick=\"return window.__upDispatch('apply')\">{SvgWand} {EscapeHtml(LocalizedTr("Seçili Planları Hazırla", "Prepare Selected Plans"))}</button>"
                            + $"<button type='button' class='prm-btn' onclick=\"return window.__upDispatch('create_working_views',{{action_mode:'duplicate'}})\">{SvgLayers} {EscapeHtml(LocalizedTr("Çalışma Kopyası Oluştur", "Create Working Copies"))}</button>"
                            + $"<button type='button' class='prm-btn' onclick=\"return window.__upDispatch('clear_underlay',{{action_mode:'clear'}})\">{EscapeHtml(LocalizedTr("Altlığı Kapat (None)", "Clear Underlay (None)"))}</button>"
                            + $"<button type='button' class='prm-btn' onclick=\"return window.__upDispatch('dryrun')\">{SvgSearch} {EscapeHtml(LocalizedTr("Dry-Run Önizle", "Dry-Run Preview"))}</button>"
                            + "</div></div>"
                            + "<div class='prm-deck-box' style='margin-top:10px;'><div class='prm-deck-label'>" + EscapeHtml(LocalizedTr("Kesim Kutusu Ayarları (Crop & Annotation Crop)", "Crop Box & Annotation Crop Rules")) + "</div>"
                            + "<div class='prm-deck-checks'><label><input type='checkbox' id='prm-up-crop' data-prm-key='crop_enabled' checked/> " + EscapeHtml(LocalizedTr("Görünüm Kırpmayı Etkinleştir (Crop View)", "Enable Crop View")) + "</label>"
                            + "<label><input type='checkbox' id='prm-up-crop-visible' data-prm-key='crop_visible'/> " + EscapeHtml(LocalizedTr("Kırpma Çerçevesini Göster (Crop Region Visible)", "Show Crop Region Visible")) + "</label>"
                            + "<label><input type='checkbox' id='prm-up-annotation-crop' data-prm-key='annotation_crop' checked/> " + EscapeHtml(LocalizedTr("Etiket Kırpması (Annotation Crop)", "Enable Annotation Crop")) + "</label></div>"
                            + "<div class='prm-deck-row' style='margin-top:8px;'>"
                            + $"<button type='button' class='prm-btn' onclick=\"return window.__upDispatch('apply_crop_options')\">{SvgCrop} {EscapeHtml(LocalizedTr("Crop Ayarlarını Uygula", "Apply Crop Settings"))}</button>"
                            + "</div></div></div>";

            // Either a placeholder with a run button or the rendered dry-run result; it is placed
            // above the export box.
            var dryRunPreviewHtml = BuildDryRunPreviewFragment(dryRunPlan, isEn);
            // The export buttons inline the same download icon markup as SvgDownload, followed by
            // their format name.
            var paneDryRun = "<div class='up-pane is-hidden' data-up-pane='dryrun'>"
                             + dryRunPreviewHtml
                             + "<div class='prm-deck-box'><div class='prm-deck-label'>" + EscapeHtml(LocalizedTr("Yönetici Raporu & Veri Dışa Aktarımı", "Executive Report & Data Export")) + "</div>"
                             + "<div class='prm-deck-row'>"
                             + $"<button type='button' class='prm-btn prm-btn-primary' onclick=\"return window.__upDispatch('export_html_report')\">{SvgReport} {EscapeHtml(LocalizedTr("Yazdırılabilir HTML Rapor", "Printable HTML Report"))}</button>"
                             + $"<button type='button' class='prm-btn' onclick=\"return window.__upDispatch('export_xlsx')\"><svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M8 2.5V10.5M8 10.5L5 7.5M8 10.5L11 7.5' stroke-linecap='round' stroke-linejoin='round'/><path d='M3 13.5H13' stroke-linecap='round'/></svg> XLSX</button>"
                             + $"<button type='button' class='prm-btn' onclick=\"return window.__upDispatch('export_csv')\"><svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M8 2.5V10.5M8 10.5L5 7.5M8 10.5L11 7.5' stroke-linecap='round' stroke-linejoin='round'/><path d='M3 13.5H13' stroke-linecap='round'/></svg> CSV</button>"
                             + "</div></div>"
                             + "</div>";

            // The hero and KPI grid sit outside the full-width span that holds the tabs and panes.
            var inner = cssTheme + hero + kpis + "<div class='prm-deck-span-2'>" + tabs + paneAudit + paneRules + paneDryRun + "</div>";

            // The last argument is passed as an empty string.
            var deckHtml = ThemeShell.BuildDeckCardWrapper(
                "underlay_prep",
                LocalizedTr("Altlık & Çalışma Görünümü Hazırlayıcı (Underlay & Working View Prep)", "Underlay & Working View Preparation Studio"),
                LocalizedTr(
                    "VIEW_UNDERLAY_BOTTOM_ID · View.Duplicate · Crop Box · Dry-Run · Aktif vs Altlık Duvar Aralığı",
                    "VIEW_UNDERLAY_BOTTOM_ID · View.Duplicate · Crop Box · Dry-Run · Active vs Underlay Wall Range"),
                inner,
                string.Empty);

            // A null uiState becomes an empty object, so the script starts on the audit tab at
            // page 1 with no filters. The control-state script is built from the normalized
            // settings.
            var clientScript = "<script>" + BuildClientInteractionScript(langKey, uiState ?? new Dictionary<string, object?>()) + "</script>";
            var controlStateScript = "<script>" + ThemeShell.BuildControlStateScript(normalizedSettings) + "</script>";
            return deckHtml + clientScript + controlStateScript;
        }

        /// <summary>
        /// A null plan yields a placeholder box whose button requests a dry run. Otherwise the
        /// fragment reads the keys BuildDryRunPlan writes: a header naming the mode, a confirm
        /// button only when actionable_count is positive, five count badges, an optional crop line,
        /// and a table of at most the first 60 operations. Missing counts read as 0.
        /// </summary>
        private static string BuildDryRunPreviewFragment(IDictionary<string, object?>? dryRunPlan, bool isEn)
        {
            string LocalizedTr(string tr, string en) => isEn ? en : tr;
            if (dryRunPlan == null)
            {
                return "<div class='up-dryrun-box' id='upDryRunBox'><div style='font-weight:700;margin-bottom:6px;'>" + EscapeFragmentHtml(LocalizedTr("Dry-Run Önizleme (Model Değiştirilmeden Plan Simülasyonu)", "Dry-Run Preview (Zero-Mutation Simulation)")) + "</div><div style='font-size:12px;color:var(--up-muted);margin-bottom:8px;'>" + EscapeFragmentHtml(LocalizedTr("Oluşturulacak çakışmasız çalışma kopyası isimlerini, altlığı temizlenecek görünümleri, şablon/pafta nedeniyle atlanacak planları ve Crop ayarlarını önceden görün.", "Inspect exact collision-free working view names, underlay clears, template/sheet skips, and crop settings before applying.")) + "</div>"
                        + $"<button type='button' class='prm-btn prm-btn-primary' onclick=\"return window.__upDispatch('dryrun')\">{SvgSearch} {EscapeFragmentHtml(LocalizedTr("Dry-Run Simülasyonu Çalıştır", "Run Dry-Run Simulation"))}</button>"
                        + "</div>";
            }

            // Any mode other than "clear" is labelled as creating working copies.
            var mode = ReadMetricStr(dryRunPlan, "action_mode", "duplicate");
            var actionable = ReadMetricInt(dryRunPlan, "actionable_count", 0);
            var planned = ReadMetricInt(dryRunPlan, "planned_duplicate_count", 0);
            var cleared = ReadMetricInt(dryRunPlan, "planned_clear_count", 0);
            var skippedLocked = ReadMetricInt(dryRunPlan, "skipped_locked_count", 0);
            var skippedSheeted = ReadMetricInt(dryRunPlan, "skipped_sheeted_count", 0);
            var alreadyClean = ReadMetricInt(dryRunPlan, "already_clean_count", 0);

            var sb = new StringBuilder();
            sb.Append("<div class='up-dryrun-box' id='upDryRunBox'>")
              .Append("<div style='display:flex;align-items:center;justify-content:space-between;gap:8px;flex-wrap:wrap;'>")
              .Append($"<strong>{EscapeFragmentHtml(LocalizedTr("Dry-Run Planı: ", "Dry-Run Plan: ") + (mode == "clear" ? LocalizedTr("Altlığı Kapat", "Clear Underlay") : LocalizedTr("Çalışma Kopyası Oluştur", "Create Working Copies")))}</strong>");
            // With nothing actionable there is nothing to confirm, so the apply_dryrun button is
            // left out.
            if (actionable > 0)
            {
                sb.Append($"<button type='button' class='prm-btn prm-btn-primary' id='upConfirmDryRunBtn' onclick=\"return window.__upDispatch('apply_dryrun')\">{SvgCheck} {EscapeFragmentHtml(LocalizedTr($"Onayla & Uygula ({actionable} Plan)", $"Confirm & Apply ({actionable} Plans)"))}</button>");
            }
            sb.Append("</div>")
              .Append("<div class='up-dryrun-pills'>")
              .Append($"<span class='up-badge good'>{EscapeFragmentHtml(LocalizedTr("Kopyalanacak", "Will Duplicate"))}: {planned}</span>")
              .Append($"<span class='up-badge good'>{EscapeFragmentHtml(LocalizedTr("Altlık Temizlenecek", "Will Clear"))}: {cleared}</span>")
              .Append($"<span class='up-badge'>{EscapeFragmentHtml(LocalizedTr("Zaten Temiz", "Already Clean"))}: {alreadyClean}</span>")
              .Append($"<span class='up-badge warn'>{EscapeFragmentHtml(LocalizedTr("Şablon Kilitli (Atlanacak)", "Template-Locked Skip"))}: {skippedLocked}</span>")
              .Append($"<span class='up-badge warn'>{EscapeFragmentHtml(LocalizedTr("Paftada (Atlanacak)", "Sheeted Skip"))}: {skippedSheeted}</span>")
              .Append("</div>");

            // Shown only when crop_summary is a string-keyed object dictionary, the shape
            // BuildDryRunPlan stores; missing flags read as OFF.
            if (dryRunPlan.TryGetValue("crop_summary", out var cs)
                && cs is IDictionary<string, object?> csDict)
            {
                bool cEnabled = csDict.TryGetValue("crop_enabled", out var ce) && PyText.Truthy(ce);
                bool cVisible = csDict.TryGetValue("crop_visible", out var cvv) && PyText.Truthy(cvv);
                bool cAnnotation = csDict.TryGetValue("annotation_crop", out var ay) && PyText.Truthy(ay);
                sb.Append($"<div style='font-size:11.5px;color:var(--up-muted);margin-bottom:6px;'>{EscapeFragmentHtml(LocalizedTr("Kırpma Ayarları", "Crop Options"))}: ")
                  .Append($"Crop={(cEnabled ? "ON" : "OFF")} | Visible={(cVisible ? "ON" : "OFF")} | Annotation={(cAnnotation ? "ON" : "OFF")}</div>");
            }

            // Strings are enumerable, so they are excluded explicitly. Entries that are not
            // dictionaries are dropped, and rendering stops after 60 rows.
            if (dryRunPlan.TryGetValue("operations", out var opsRaw)
                && opsRaw is System.Collections.IEnumerable ops
                && opsRaw is not string)
            {
                var materialized = ops.OfType<IDictionary<string, object?>>().Take(60).ToList();
                if (materialized.Count > 0)
                {
                    sb.Append("<table class='up-dryrun-tbl'><thead><tr>")
                      .Append("<th>ID</th>")
                      .Append($"<th>{EscapeFragmentHtml(LocalizedTr("Kaynak Plan", "Source Plan"))}</th>")
                      .Append($"<th>{EscapeFragmentHtml(LocalizedTr("Planlanan İşlem", "Planned Action"))}</th>")
                      .Append($"<th>{EscapeFragmentHtml(LocalizedTr("Yeni Kopya Adı", "Computed Copy Name"))}</th>")
                      .Append($"<th>{EscapeFragmentHtml(LocalizedTr("Not", "Note"))}</th>")
                      .Append("</tr></thead><tbody>");
                    foreach (var op in materialized)
                    {
                        // Rows outside duplicate mode carry an empty proposed_name, which
                        // ReadMetricStr returns as empty, so it is replaced with "-" here.
                        var proposed = ReadMetricStr(op, "proposed_name", "-");
                        if (string.IsNullOrEmpty(proposed)) proposed = "-";
                        // Every cell value is escaped, including the numeric view id after
                        // ReadMetricStr converts it to text.
                        sb.Append("<tr>")
                          .Append("<td><code>" + EscapeFragmentHtml(ReadMetricStr(op, "view_id")) + "</code></td>")
                          .Append("<td>" + EscapeFragmentHtml(ReadMetricStr(op, "view_name")) + "</td>")
                          .Append("<td><strong>" + EscapeFragmentHtml(ReadMetricStr(op, "planned_action")) + "</strong></td>")
                          .Append("<td><code>" + EscapeFragmentHtml(proposed) + "</code></td>")
                          .Append("<td>" + EscapeFragmentHtml(ReadMetricStr(op, "note")) + "</td>")
                          .Append("</tr>");
                    }
                    sb.Append("</tbody></table>");
                }
            }

            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the body of an immediately invoked function for a script element, with the
        /// language and saved UI state substituted in as JSON literals. On load, the script
        /// augments the audit table and restores the search, filters, tab, page and scroll
        /// position. It then filters rows and registers a command-bar configuration with the host.
        /// If window.__veltavexRegisterCommandBar is not defined, it stores the configuration in
        /// window.__prmPendingCmdBarConfig instead.
        /// </summary>
        private static string BuildClientInteractionScript(string lang = "tr", IDictionary<string, object?>? uiState = null)
        {
            // The audit table is the last table containing tr.exec-row[data-id]. Each row gets a
            // checkbox cell first and an Open button last, a critical/warning/clean tag from its
            // fourth cell's text, and a sheeted tag from its ninth. Filtering shows at most page ×
            // 150 matches, and only checkbox values that are positive integers count as selected.
            // fold lowercases with Turkish rules and then maps ı to i, so "KAT I", "kat ı" and
            // "Kat İ" all fold to "kat i".
            var scriptStr = @"(function(){
  var lang=__UP_LANG__||'tr',isEn=lang==='en',uiState=__UP_UI_STATE__||{};
  var pageSize=150,currentPage=Math.max(1,Number(uiState.page||1)||1);
  function T(tr,en){return isEn?en:tr;}
  function byId(id){return typeof document.getElementById==='function'?document.getElementById(id):null;}
  function all(sel,root){var r=root||document;return typeof r.querySelectorAll==='function'?Array.prototype.slice.call(r.querySelectorAll(sel)):[];}
  function fold(s){return String(s||'').toLocaleLowerCase('tr').replace(/ı/g,'i');}
  function activeTab(){
    var b=all('.up-tab-btn').filter(function(x){return x.classList&&x.classList.contains('is-active');})[0];
    return b&&typeof b.getAttribute==='function'?String(b.getAttribute('data-up-tab')||'audit'):String(uiState.active_tab||'audit');
  }
  function captureUiState(){
    var q=byId('upSearch'),st=byId('upStatusFilter'),sh=byId('upSheetFilter');
    return {
      active_tab:activeTab(),
      search_query:q?String(q.value||''):'',
      status_filter:st?String(st.value||''):'',
      sheet_filter:sh?String(sh.value||''):'',
      page:currentPage,
      scroll_y:typeof window.scrollY==='number'?Math.round(window.scrollY):0
    };
  }
  function findAuditTable(){
    var tables=all('table').filter(function(t){return t.querySelector&&t.querySelector('.exec-row[data-id]');});
    return tables.length?tables[tables.length-1]:null;
  }
  function checkedIds(){
    return all('input.prm-row-chk:checked').map(function(c){return String(c.value||'').trim();}).filter(function(v){return /^[1-9][0-9]*$/.test(v);});
  }
  var upCmdBarCfg={
    primary:{
      label:T('Seçili Planları Hazırla','Prepare Selected Plans'),
      disabled:false,
      onClick:function(){window.__upDispatch('apply');}
    },
    secondary:[
      {id:'upCmdDryRun',label:T('Dry-Run Önizle','Dry-Run Preview'),onClick:function(){window.__upDispatch('dryrun');}},
      {id:'upCmdFlagged',label:T('Sorunluları Seç','Select Flagged'),onClick:function(){window.__upDispatch('select_flagged');}},
      {id:'upCmdWalls',label:T('Duvar Tara','Scan Walls'),onClick:function(){window.__upDispatch('audit_walls',{include_wall_counts:true});}},
      {id:'upCmdRefresh',label:T('Yenile','Refresh'),onClick:function(){window.__upDispatch('refresh');}}
    ]
  };
  window.__upSyncCmdBar=function(){
    var selCount=checkedIds().length;
    var modeEl=byId('prm-up-mode');
    var mode=modeEl?String(modeEl.value||'duplicate'):'duplicate';
    var baseLbl=mode==='clear'?T('Altlığı Kapat','Clear Underlay'):T('Çalışma Kopyası Hazırla','Prepare Working Copies');
    var lbl=baseLbl+(selCount>0?' ('+selCount+')':'');
    upCmdBarCfg.primary.label=lbl;
    if(typeof window.__veltavexUpdateCommandBar==='function'){
      window.__veltavexUpdateCommandBar({primaryLabel:lbl,primaryDisabled:false});
    }
  };
  function updateCount(){
    var n=checkedIds().length;
    var el=byId('upSelCounter');
    if(el) el.textContent=n+' '+T('plan seçili','plans selected');
    window.__upSyncCmdBar();
  }
  function ensurePager(tbl){
    var pager=byId('upPager');
    if(!pager&&tbl&&tbl.parentNode&&typeof document.createElement==='function'){
      pager=document.createElement('div');pager.id='upPager';pager.className='up-pager';
      if(tbl.nextSibling) tbl.parentNode.insertBefore(pager,tbl.nextSibling);
      else tbl.parentNode.appendChild(pager);
    }
    return pager;
  }
  function updatePager(tbl,matchedCount){
    var pager=ensurePager(tbl);if(!pager) return;
    if(matchedCount<=pageSize){pager.style.display='none';return;}
    var shown=Math.min(matchedCount,currentPage*pageSize);
    pager.style.display='flex';
    if(typeof document.createElement==='function'){
      pager.innerHTML='';
      var info=document.createElement('span');
      info.textContent=T('Gösterilen plan: ','Showing plans: ')+shown+' / '+matchedCount;
      pager.appendChild(info);
      if(shown<matchedCount){
        var btn=document.createElement('button');btn.type='button';btn.className='prm-btn';
        btn.textContent=T('Sonraki '+pageSize+' Planı Göster','Show Next '+pageSize+' Plans');
        btn.onclick=function(){window.__upShowMoreRows();};
        pager.appendChild(btn);
      }
    }
  }
  window.__upShowMoreRows=function(){currentPage++;window.__upFilterRows();};
  window.__upSwitchTab=function(tabId){
    var target=String(tabId||'audit');
    uiState.active_tab=target;
    all('.up-tab-btn').forEach(function(b){
      if(!b.classList) return;
      if(b.getAttribute('data-up-tab')===target) b.classList.add('is-active');
      else b.classList.remove('is-active');
    });
    all('.up-pane').forEach(function(p){
      if(!p.classList) return;
      if(p.getAttribute('data-up-pane')===target) p.classList.remove('is-hidden');
      else p.classList.add('is-hidden');
    });
    return false;
  };
  window.__upFilterRows=function(){
    var tbl=findAuditTable();if(!tbl) return;
    var qEl=byId('upSearch'),stEl=byId('upStatusFilter'),shEl=byId('upSheetFilter');
    var q=fold(qEl&&qEl.value).trim();
    var st=stEl?String(stEl.value||''):'';
    var sh=shEl?String(shEl.value||''):'';
    var matched=[];
    all('tbody tr.exec-row',tbl).forEach(function(row){
      var rowStatus=String(row.getAttribute('data-up-status')||'clean');
      var isSheeted=row.getAttribute('data-up-sheeted')==='1';
      var stOk=!st||(st==='active_underlay'?(rowStatus==='warning'||rowStatus==='critical'):(st==='template_locked'?rowStatus==='critical':rowStatus==='clean'));
      var shOk=!sh||(sh==='sheeted'?isSheeted:!isSheeted);
      var qOk=!q||fold(row.textContent).indexOf(q)>=0;
      if(stOk&&shOk&&qOk) matched.push(row);
      else row.style.display='none';
    });
    var limit=matched.length>pageSize?(currentPage*pageSize):matched.length;
    matched.forEach(function(row,idx){row.style.display=(idx<limit)?'':'none';});
    updatePager(tbl,matched.length);
  };
  window.__upSelectVisible=function(checked){
    var tbl=findAuditTable();if(!tbl) return false;
    all('tbody tr.exec-row',tbl).forEach(function(row){
      if(row.style.display!=='none'){
        var c=row.querySelector('input.prm-row-chk');
        if(c) c.checked=!!checked;
      }
    });
    updateCount();return false;
  };
  window.__upSelectFlaggedLocal=function(){
    var tbl=findAuditTable();if(!tbl) return false;
    all('tbody tr.exec-row',tbl).forEach(function(row){
      var c=row.querySelector('input.prm-row-chk');if(!c) return;
      var st=String(row.getAttribute('data-up-status')||'clean');
      c.checked=(st==='warning'||st==='critical');
    });
    updateCount();return false;
  };
  window.__upOpenSingleView=function(vid){
    return window.__upDispatch('open_view',{view_id:String(vid||''),element_id:String(vid||''),selected_row_ids:String(vid||'')});
  };
  window.__upDispatch=function(action,extra){
    var allChks=all('input.prm-row-chk');
    var ids=checkedIds();
    var payload=Object.assign({},extra||{});
    if(!Object.prototype.hasOwnProperty.call(payload,'selected_row_ids')){
      if(allChks.length){
        payload.selected_row_ids=ids.length?ids.join(','):'__NONE__';
        payload.checked_ids=ids;
        payload.element_ids=ids;
      }
    }
    payload.ui_state=captureUiState();
    if(typeof window.triggerVeltavexToolAction==='function')
      return window.triggerVeltavexToolAction('underlay_prep',action,payload);
    if(typeof window.__veltavexStudioAction==='function')
      window.__veltavexStudioAction(action,payload);
    else if(window.chrome&&window.chrome.webview&&typeof window.chrome.webview.postMessage==='function')
      window.chrome.webview.postMessage(JSON.stringify({action:'studio_action',tool:'underlay_prep',sub_action:action,payload:payload}));
    return false;
  };
  function installTable(){
    var tbl=findAuditTable();
    if(tbl){
      var th=tbl.querySelector('thead tr');
      if(th&&!th.querySelector('[data-up-chk-hdr]')){
        var cth=document.createElement('th');cth.textContent=T('Seç','Sel');cth.setAttribute('data-up-chk-hdr','1');th.insertBefore(cth,th.firstChild);
        var ath=document.createElement('th');ath.textContent=T('Aç','Open');ath.setAttribute('data-up-open-hdr','1');th.appendChild(ath);
      }
      all('tbody tr.exec-row[data-id]',tbl).forEach(function(row){
        var id=String(row.getAttribute('data-id')||'').trim();
        if(!/^[1-9][0-9]*$/.test(id)) return;
        var cells=all('td',row);
        var txt=fold(row.textContent);
        var statusCell=cells.length>=4?fold(cells[3].textContent):txt;
        var st=statusCell.indexOf('critical')>=0?'critical':(statusCell.indexOf('warning')>=0?'warning':'clean');
        var sheetCell=cells.length>=9?fold(cells[8].textContent):'';
        var isSheeted=sheetCell.indexOf('pafta')>=0&&sheetCell.indexOf('paftasiz')<0&&sheetCell.indexOf('paftasız')<0||(sheetCell.indexOf('sheet')>=0&&sheetCell.indexOf('unplaced')<0);
        row.setAttribute('data-up-status',st);
        row.setAttribute('data-up-sheeted',isSheeted?'1':'0');
        if(!row.querySelector('input.prm-row-chk')&&typeof document.createElement==='function'){
          var td=document.createElement('td'),chk=document.createElement('input');
          chk.type='checkbox';chk.className='prm-row-chk';chk.value=id;chk.checked=false;
          chk.onchange=updateCount;td.appendChild(chk);row.insertBefore(td,row.firstChild);
        }
        if(!row.querySelector('.up-open-btn')&&typeof document.createElement==='function'){
          var otd=document.createElement('td'),btn=document.createElement('button');
          btn.type='button';btn.className='up-open-btn';btn.textContent=T('Aç','Open');
          btn.onclick=(function(vId){return function(){return window.__upOpenSingleView(vId);};})(id);
          otd.appendChild(btn);row.appendChild(otd);
        }
      });
    }
    if(uiState.search_query){var sq=byId('upSearch');if(sq) sq.value=String(uiState.search_query);}
    if(uiState.status_filter){var stf=byId('upStatusFilter');if(stf) stf.value=String(uiState.status_filter);}
    if(uiState.sheet_filter){var shf=byId('upSheetFilter');if(shf) shf.value=String(uiState.sheet_filter);}
    if(uiState.active_tab){window.__upSwitchTab(String(uiState.active_tab));}
    window.__upFilterRows();
    updateCount();
    if(typeof window.scrollTo==='function'&&Number(uiState.scroll_y||0)>0){try{window.scrollTo(0,Number(uiState.scroll_y));}catch(_e){}}
    if(typeof window.__veltavexRegisterCommandBar==='function'){window.__veltavexRegisterCommandBar(upCmdBarCfg);}
    else {window.__prmPendingCmdBarConfig=upCmdBarCfg;}
  }
  if(document.readyState==='loading') document.addEventListener('DOMContentLoaded',installTable);
  else installTable();
})();"
                .Replace("__UP_LANG__", SafeScriptJson(lang))
                .Replace("__UP_UI_STATE__", SafeScriptJson(uiState ?? new Dictionary<string, object?>()));

            // When row checkboxes exist and the caller gives no selected_row_ids, the dispatched
            // payload carries the checked ids as a comma list ("__NONE__" if none are checked),
            // plus ui_state. It goes to triggerVeltavexToolAction if present, else
            // __veltavexStudioAction, else a JSON studio_action envelope through the WebView2
            // postMessage bridge. The JSON substitution keeps a restored search query containing
            // markup inside its string literal.
            return scriptStr;
        }

        /// <summary>
        /// A missing or null value gives the fallback, and a bool is used directly. Anything else
        /// is stringified in invariant culture, trimmed and lowercased, then matched against
        /// 1/true/yes/evet and 0/false/no/hayır/hayir. Invariant lowercasing turns "HAYIR" into
        /// "hayir", which the last token catches. Values such as "on", "2" or "" return the
        /// fallback.
        /// </summary>
        internal static bool ReadOptionBool(IDictionary<string, object?> dict, string key, bool fallback)
        {
            if (!dict.TryGetValue(key, out var v) || v == null) return fallback;
            if (v is bool b) return b;
            var s = (Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty).Trim().ToLowerInvariant();
            if (s == "1" || s == "true" || s == "yes" || s == "evet") return true;
            if (s == "0" || s == "false" || s == "no" || s == "hayır" || s == "hayir") return false;
            return fallback;
        }

        /// <summary>
        /// The value is stringified with invariant culture, so 2.5 becomes "2.5" under any current
        /// culture. No trimming happens here; callers trim where they need to.
        /// </summary>
        internal static string ReadOptionString(IDictionary<string, object?> dict, string key, string fallback)
        {
            if (!dict.TryGetValue(key, out var v) || v == null) return fallback;
            return Convert.ToString(v, CultureInfo.InvariantCulture) ?? fallback;
        }

        /// <summary>
        /// Null becomes empty before escaping, so these helpers never pass null to
        /// PyText.HtmlEscape.
        /// </summary>
        internal static string EscapeHtml(string? s) => PyText.HtmlEscape(s ?? string.Empty);

        /// <summary>
        /// Behaves the same as EscapeHtml; the dry-run fragment uses this one, and the deck body
        /// uses the other.
        /// </summary>
        internal static string EscapeFragmentHtml(string? s) => PyText.HtmlEscape(s ?? string.Empty);
    }
}
