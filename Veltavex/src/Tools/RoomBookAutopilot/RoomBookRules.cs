/*
 * Turns room candidates and tool options into one sheet plan per room. It filters rooms by scope,
 * builds sheet and view names from templates, assigns sheet numbers, and packs plan, ceiling,
 * summary and elevation boxes into a sheet's usable area. BuildPreviewPlans and
 * BuildPreviewPlansWithExistingSheets both go through BuildPreviewPlansCore, which calls
 * FilterCandidates and then ComputeSheetPackingLayout for each room, drawing numbers from one
 * reserved set so they don't repeat between rooms. The layout first tries two rows at the
 * requested scale, then a two-by-two elevation grid, then larger AutoFitScales, and shrinks boxes
 * only when nothing fits. Options round-trip through loose dictionaries, and
 * ValidateReviewedSelection rechecks previewed rooms against SHA-256 fingerprints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.RoomBookAutopilot
{
    /// <summary>
    /// Pure, unit-testable business logic for Room Book Autopilot.
    /// No Autodesk.Revit.DB dependency.
    /// </summary>
    public static class RoomBookRules
    {
        /// <summary>
        /// Used to convert every slot centre from millimetres to feet after rounding, so the mm and
        /// ft coordinates of a slot stay consistent.
        /// </summary>
        public const double MmPerFoot = 304.8;
        /// <summary>
        /// Gap between neighbouring boxes in a row. BuildNaturalRowBoxes also uses it as the
        /// smallest allowed box side, so no view box is narrower or shorter than this on paper.
        /// </summary>
        public const double HorizontalSlotPaddingMm = 18.0;
        /// <summary>
        /// Gap between stacked rows. It is only counted when both an upper and a lower row exist.
        /// </summary>
        public const double VerticalRowPaddingMm = 22.0;

        /// <summary>
        /// Scales that NormalizeScale keeps unchanged. Any other value is snapped to one of these
        /// by the range checks in NormalizeScale.
        /// </summary>
        public static readonly int[] ValidScales = { 10, 20, 25, 50, 100 };
        /// <summary>
        /// Scales tried in this order when the requested scale overflows the sheet, skipping any
        /// below the requested one. Because 10 is absent, a request of 1:10 steps straight to 1:20
        /// on its first retry.
        /// </summary>
        public static readonly int[] AutoFitScales = { 20, 25, 50, 100 };
        /// <summary>
        /// The order here sets the output order of NormalizeDirections. That in turn sets the
        /// default order of elevation slots on the sheet, whatever order the user listed them in.
        /// </summary>
        public static readonly string[] ValidDirections = { "N", "E", "S", "W" };

        /// <summary>
        /// Compared case-insensitively. Any scope outside this set is turned into "all_rooms" by
        /// NormalizeScope.
        /// </summary>
        private static readonly HashSet<string> ValidScopes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "all_rooms", "wet_areas_only", "selected_rooms", "by_level"
        };

        /// <summary>
        /// These are matched only as whole tokens after splitting on non-alphanumeric runs, so
        /// short words such as "wc" don't fire inside longer unrelated words.
        /// </summary>
        private static readonly string[] WetAreaWordTokens = { "wc", "wet" };
        /// <summary>
        /// These are matched anywhere inside the folded name and department text. For example,
        /// "Bathroom 2" is caught by "bath".
        /// </summary>
        private static readonly string[] WetAreaSubstrings =
        {
            "banyo", "islak", "dus", "tuvalet", "lavabo", "mutfak",
            "bath", "toilet", "restroom", "wetroom", "wetarea", "wetzone",
            "kitchen", "shower", "laundry", "camasir", "hamam", "sauna"
        };

        private static readonly Regex MultiWhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);
        /// <summary>
        /// Splits text on any run of characters that are neither letters nor digits. IsWetAreaRoom
        /// and ContainsToken use it to compare whole tokens.
        /// </summary>
        private static readonly Regex NonAlphaNumRegex = new Regex(@"[^\p{L}\p{N}]+", RegexOptions.Compiled);

        /// <summary>
        /// Characters that SanitizeRevitName removes outright, rather than replacing them, before
        /// whitespace is collapsed.
        /// </summary>
        private static readonly HashSet<char> RevitProhibitedChars = new HashSet<char>
        {
            '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~'
        };

        // MARK: Wet area

        public static bool IsWetAreaRoom(string roomName, string department = null)
        {
            // Name and department are joined with a space so a keyword in either one counts. When
            // both are null or blank the trimmed result is empty and the room is not treated as
            // wet.
            string combined = ((roomName ?? string.Empty) + " " + (department ?? string.Empty)).Trim();
            if (string.IsNullOrEmpty(combined)) return false;
            // Both folded forms are searched because a keyword may match one spelling form but not
            // the other.
            string foldedRaw = TurkishText.TrFold(combined);
            string foldedAscii = TurkishText.TrAsciiFold(combined);
            foreach (var n in WetAreaSubstrings)
            {
                if (foldedRaw.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (foldedAscii.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            // Second pass: whole-token matching on the ASCII-folded text. "WC-2" splits into "WC"
            // and "2" and matches "wc" exactly, while "WC2" matches the wc-plus-digit rule below.
            foreach (var tok in NonAlphaNumRegex.Split(foldedAscii))
            {
                // Splitting yields empty strings when the text starts or ends with a separator, so
                // these are skipped.
                if (tok.Length == 0) continue;
                foreach (var w in WetAreaWordTokens)
                {
                    if (string.Equals(tok, w, StringComparison.OrdinalIgnoreCase)) return true;
                    // Accepts numbered toilets written as one token, such as "wc3". The third
                    // character must be a digit, so "wcx" does not match.
                    if (w.Equals("wc", StringComparison.OrdinalIgnoreCase) && tok.Length > 2 &&
                        tok.StartsWith("wc", StringComparison.OrdinalIgnoreCase) && char.IsDigit(tok[2]))
                        return true;
                }
            }
            return false;
        }

        // MARK: Filters

        public static List<RoomBookCandidate> FilterCandidates(IEnumerable<RoomBookCandidate> all, RoomBookOptions opts)
        {
            // A null source gives an empty list instead of an exception, so preview callers can
            // pass through missing data.
            if (all == null) return new List<RoomBookCandidate>();
            // Null options fall back to defaults, whose scope is normalized below like any other.
            if (opts == null) opts = new RoomBookOptions();
            // Unknown or blank scopes become "all_rooms", so a typo in the scope widens the result
            // rather than emptying it.
            string scope = NormalizeScope(opts.Scope);
            if (string.Equals(scope, "selected_rooms", StringComparison.Ordinal))
            {
                // In selected_rooms scope, an empty selection returns nothing instead of falling
                // back to every room.
                if (opts.SelectedIds == null || opts.SelectedIds.Count == 0)
                    return new List<RoomBookCandidate>();
            }

            HashSet<long> selectedSet = null;
            if (string.Equals(scope, "selected_rooms", StringComparison.Ordinal))
            {
                selectedSet = new HashSet<long>();
                foreach (long id in opts.SelectedIds)
                {
                    // Non-positive ids can't match a real room and are dropped. If every id is
                    // dropped, the result is empty as well.
                    if (id > 0) selectedSet.Add(id);
                }
                if (selectedSet.Count == 0)
                    return new List<RoomBookCandidate>();
            }

            HashSet<string> foldedLevels = null;
            if (string.Equals(scope, "by_level", StringComparison.Ordinal))
            {
                // In by_level scope, a missing level list returns nothing, matching the
                // empty-selection rule above.
                if (opts.Levels == null || opts.Levels.Count == 0)
                    return new List<RoomBookCandidate>();
                foldedLevels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var lv in opts.Levels)
                {
                    // Level names are folded and trimmed the same way candidate levels are below,
                    // and the set ignores case, so " Kat 1 " and "KAT 1" compare equal.
                    string fl = TurkishText.TrFold(lv).Trim();
                    if (!string.IsNullOrEmpty(fl)) foldedLevels.Add(fl);
                }
                if (foldedLevels.Count == 0)
                    return new List<RoomBookCandidate>();
            }

            var result = new List<RoomBookCandidate>();
            // Tracks room ids already accepted so each room appears at most once in the result.
            var seenIds = new HashSet<long>();
            foreach (var c in all)
            {
                // These three checks apply in every scope: the candidate must have a positive id,
                // be placed and bounded, and have a real area above 0.01 m².
                if (c == null || c.RoomId <= 0) continue;
                if (!c.IsPlacedAndBounded) continue;
                if (double.IsNaN(c.AreaM2) || c.AreaM2 <= 0.01) continue;
                // A repeated RoomId is registered here before the scope checks run. If the first
                // copy of a room is rejected by scope, a later copy with the same id is dropped
                // too.
                if (!seenIds.Add(c.RoomId)) continue;

                if (selectedSet != null && !selectedSet.Contains(c.RoomId)) continue;

                if (string.Equals(scope, "wet_areas_only", StringComparison.Ordinal))
                {
                    // The candidate's own flag wins. Otherwise the name and department heuristic
                    // in IsWetAreaRoom decides.
                    bool isWet = c.IsWetArea || IsWetAreaRoom(c.RoomName, c.Department);
                    if (!isWet) continue;
                }

                if (foldedLevels != null)
                {
                    // The candidate level is folded and trimmed the same way as the requested
                    // levels so the set lookup compares like with like.
                    string lvName = TurkishText.TrFold(c.LevelName).Trim();
                    if (!foldedLevels.Contains(lvName)) continue;
                }

                result.Add(c);
            }
            return result;
        }

        public static string SanitizeRevitName(string raw, bool turkishUpper = true)
        {
            // Null input becomes empty text, and whitespace-only results return empty. Callers
            // such as FormatSheetName then choose a fallback name.
            string unicode = TurkishText.ToUnicode(raw ?? string.Empty, true);
            if (string.IsNullOrWhiteSpace(unicode)) return string.Empty;

            var sb = new System.Text.StringBuilder(unicode.Length);
            foreach (char ch in unicode)
            {
                // Control characters and the prohibited set are removed rather than replaced, so
                // "A:B" becomes "AB", not "A B".
                if (char.IsControl(ch)) continue;
                if (RevitProhibitedChars.Contains(ch)) continue;
                sb.Append(ch);
            }
            // Whitespace runs collapse to one space and the ends are trimmed. For example, "  A :
            // B  " loses the colon and becomes "A B".
            string result = MultiWhitespaceRegex.Replace(sb.ToString(), " ").Trim();
            if (string.IsNullOrEmpty(result)) return string.Empty;
            // Upper-casing goes through TurkishText.TrUpper and happens only when asked.
            // Sheet-number prefixes and view names call this with false.
            return turkishUpper ? TurkishText.TrUpper(result) : result;
        }

        public static string BuildUniqueSheetNumber(string prefix, int startIndex, ISet<string> usedNumbers)
        {
            // Without a caller-supplied set, uniqueness only holds within this one call.
            if (usedNumbers == null)
                usedNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The prefix is sanitized and every space is removed, so "RB -" becomes "RB-".
            string p = (SanitizeRevitName(prefix ?? "RB-", turkishUpper: false)).Replace(" ", string.Empty);
            // A null prefix always gives "RB-". An empty or fully stripped prefix stays empty,
            // which makes the numbers bare digits.
            if (prefix == null) p = "RB-";

            // The numbering starts at 1 at least, so zero or negative start indices begin at 1.
            int idx = Math.Max(1, startIndex);
            while (true)
            {
                string candidate = p + idx.ToString(CultureInfo.InvariantCulture);
                // The check ignores case even when the set itself is case-sensitive, so "rb-3"
                // blocks "RB-3".
                bool taken = SetContainsIgnoreCase(usedNumbers, candidate);
                if (!taken)
                {
                    // The chosen number is added to the caller's set. This reserves it, so the
                    // next call for another room moves past it. With {RB-1, RB-2} and start 1,
                    // this returns RB-3.
                    usedNumbers.Add(candidate);
                    return candidate;
                }
                idx++;
            }
        }

        public static string BuildUniqueViewName(string baseName, ISet<string> usedViewNames)
        {
            if (usedViewNames == null)
                usedViewNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // View names keep the case given. An empty result after sanitizing falls back to a
            // fixed base name.
            string clean = SanitizeRevitName(baseName, turkishUpper: false);
            if (string.IsNullOrEmpty(clean)) clean = "RB_VIEW";
            if (!SetContainsIgnoreCase(usedViewNames, clean))
            {
                usedViewNames.Add(clean);
                return clean;
            }

            // Suffixes start at 2, so if "A" is taken the results are "A_2", then "A_3", and so
            // on. The name without a suffix counts as the first.
            int n = 2;
            while (true)
            {
                string candidate = clean + "_" + n.ToString(CultureInfo.InvariantCulture);
                if (!SetContainsIgnoreCase(usedViewNames, candidate))
                {
                    usedViewNames.Add(candidate);
                    return candidate;
                }
                n++;
            }
        }

        public static string ComputeRoomFingerprint(RoomBookCandidate candidate)
        {
            // A null candidate gives an empty string. ValidateReviewedSelection never treats an
            // empty string as a valid hash.
            if (candidate == null) return string.Empty;
            // Fields are joined with "|" in a fixed order. Numbers are rounded and formatted with
            // the invariant culture, so an area of 12.34567 always becomes "12.3457" whatever the
            // machine locale. Changing the order, the rounding or the field list changes every
            // fingerprint, and previews taken earlier will then fail validation.
            string joined = string.Join("|", new[]
            {
                candidate.RoomId.ToString(CultureInfo.InvariantCulture),
                (candidate.UniqueId ?? string.Empty).Trim(),
                (candidate.RoomNumber ?? string.Empty).Trim(),
                (candidate.RoomName ?? string.Empty).Trim(),
                (candidate.Department ?? string.Empty).Trim(),
                (candidate.LevelName ?? string.Empty).Trim(),
                Math.Round(candidate.AreaM2, 4).ToString("F4", CultureInfo.InvariantCulture),
                Math.Round(candidate.VolumeM3, 4).ToString("F4", CultureInfo.InvariantCulture),
                Math.Round(candidate.WidthMm, 2).ToString("F2", CultureInfo.InvariantCulture),
                Math.Round(candidate.DepthMm, 2).ToString("F2", CultureInfo.InvariantCulture),
                Math.Round(candidate.HeightMm, 2).ToString("F2", CultureInfo.InvariantCulture),
                (candidate.FloorFinish ?? string.Empty).Trim(),
                (candidate.WallFinish ?? string.Empty).Trim(),
                (candidate.CeilingFinish ?? string.Empty).Trim(),
                (candidate.BaseFinish ?? string.Empty).Trim(),
                candidate.IsPlacedAndBounded ? "1" : "0",
                candidate.IsWetArea ? "1" : "0"
            });
            // Produces the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters, which is the
            // form IsSha256Hex recognizes.
            using (SHA256 sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(joined);
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        public static RoomSheetPlanDto ComputeSheetPackingLayout(
            RoomBookCandidate room,
            RoomBookOptions opts,
            double sheetWidthMm = 841.0,
            double sheetHeightMm = 594.0,
            double titleblockRightStripMm = 180.0,
            double marginMm = 15.0)
        {
            // A null room or null options give a layout for an empty room with default options
            // instead of throwing.
            if (room == null) room = new RoomBookCandidate();
            if (opts == null) opts = new RoomBookOptions();

            // A sheet size of 50 mm or less is treated as invalid, and the default 841 x 594 sheet
            // is used instead.
            double pageW = sheetWidthMm > 50 ? sheetWidthMm : 841.0;
            double pageH = sheetHeightMm > 50 ? sheetHeightMm : 594.0;
            // Negative margins and strip widths are treated as zero.
            double minMargin = Math.Max(0.0, marginMm);
            double tbStrip = Math.Max(0.0, titleblockRightStripMm);
            double usableLeft = minMargin;
            double usableBottom = minMargin;
            // With the defaults, the usable width is 841 - 180 - 2*15 = 631 and the usable height
            // is 594 - 2*15 = 564. Both are kept at 40 mm or more so tiny sheets still have an
            // area to lay out on.
            double usableW = Math.Max(40.0, pageW - tbStrip - 2.0 * minMargin);
            double usableH = Math.Max(40.0, pageH - 2.0 * minMargin);

            // NaN, infinite or out-of-range crop margins are clamped into 50..2000 mm. NaN becomes
            // 50.
            double cropMarginMm = Clamp(opts.CropMarginMm, 50.0, 2000.0);
            int scale = NormalizeScale(opts.ViewScale);

            // When width or depth is missing (10 mm or less), the side of a square with the same
            // area is used. An area of 16 m² gives sqrt(16)*1000 = 4000 mm. Areas under 1 m² count
            // as 1 m², which gives 1000 mm.
            double areaMm2Equiv = Math.Sqrt(Math.Max(room.AreaM2, 1.0)) * 1000.0;
            // The minimums of 500 mm in plan and 1800 mm in height, and the 3000 mm default
            // height, keep very small or incomplete rooms from producing boxes that are too small
            // to use.
            double roomW = Math.Max(500.0, room.WidthMm > 10 ? room.WidthMm : areaMm2Equiv);
            double roomD = Math.Max(500.0, room.DepthMm > 10 ? room.DepthMm : areaMm2Equiv);
            double roomH = Math.Max(1800.0, room.HeightMm > 10 ? room.HeightMm : 3000.0);

            // Elevations need both the option and at least one valid direction. An explicit list
            // of only unknown letters normalizes to empty and turns elevations off.
            var directions = NormalizeDirections(opts.Directions);
            bool createElevations = opts.CreateElevations && directions.Count > 0;

            // The upper row holds PLAN, RCP and SUMMARY, in that default order, each included only
            // when its option is on.
            var upperSpecs = new List<(string Key, string Title)>();
            if (opts.CreateFloorCallout) upperSpecs.Add(("PLAN", "KAT PLANI"));
            if (opts.CreateCeilingCallout) upperSpecs.Add(("RCP", "TAVAN PLANI"));
            if (opts.IncludeFinishSummaryNote) upperSpecs.Add(("SUMMARY", "MAHAL LİSTESİ"));

            // The lower row has one elevation per normalized direction, keyed ELEV_N, ELEV_E and
            // so on. Those keys are what SlotOrder and SlotOverrides refer to.
            var lowerSpecs = new List<(string Key, string Title, string Direction)>();
            if (createElevations)
            {
                foreach (var dir in directions)
                {
                    lowerSpecs.Add((DirectionSlotKey(dir), DirectionDisplayTitle(dir), dir));
                }
            }

            // A single SlotOrder list reorders both rows. A key can only move boxes within its own
            // row, never between rows.
            if (opts.SlotOrder != null && opts.SlotOrder.Count > 0)
            {
                ReorderUpperSpecsBySlotOrder(upperSpecs, opts.SlotOrder);
                ReorderLowerSpecsBySlotOrder(lowerSpecs, opts.SlotOrder);
            }

            // The sheet name and summary text are filled in even when the plan ends up skipped, so
            // previews can still show them.
            string expectedSheetName = FormatSheetName(room, opts);
            string summaryNote = opts.IncludeFinishSummaryNote
                ? BuildSummaryNoteText(room, opts)
                : string.Empty;

            var plan = new RoomSheetPlanDto
            {
                RoomId = room.RoomId,
                RoomNumber = room.RoomNumber ?? string.Empty,
                RoomName = room.RoomName ?? string.Empty,
                LevelName = room.LevelName ?? string.Empty,
                SheetName = expectedSheetName,
                EffectiveScale = scale,
                SheetWidthMm = Math.Round(pageW, 3),
                SheetHeightMm = Math.Round(pageH, 3),
                UsableWidthMm = Math.Round(usableW, 3),
                UsableHeightMm = Math.Round(usableH, 3),
                SummaryNoteText = summaryNote
            };

            // With no views and no summary selected there is nothing to place, so the plan is
            // returned with no slots.
            if (upperSpecs.Count == 0 && lowerSpecs.Count == 0)
            {
                plan.Status = "SKIP";
                plan.Detail = "Hiçbir görünüm veya özet notu seçilmedi.";
                return plan;
            }

            int effectiveScale = scale;
            bool usedTwoByTwo = false;
            // First attempt: the requested scale, with all upper boxes in one row and all
            // elevations in one row below.
            bool fit = TryMeasureScaleFit(upperSpecs, lowerSpecs, roomW, roomD, roomH, cropMarginMm, scale, usableW, usableH,
                HorizontalSlotPaddingMm, VerticalRowPaddingMm);
            // Second attempt at the same scale: elevations as a two-by-two grid. This only
            // succeeds when there are exactly four elevations.
            if (!fit && TryMeasureTwoByTwoElevationFit(
                    upperSpecs, lowerSpecs, roomW, roomD, roomH, cropMarginMm, scale, usableW, usableH,
                    HorizontalSlotPaddingMm, VerticalRowPaddingMm))
            {
                fit = true;
                usedTwoByTwo = true;
            }

            // The auto-fit loop tries each larger allowed scale, one row first and then the grid.
            // If nothing fits, effectiveScale is left at the last scale tried. For example, a
            // requested 1:50 that never fits ends at 1:100.
            if (!fit && opts.AutoFitScale)
            {
                foreach (int t in AutoFitScales)
                {
                    if (t < scale) continue;
                    effectiveScale = t;
                    if (TryMeasureScaleFit(upperSpecs, lowerSpecs, roomW, roomD, roomH, cropMarginMm, t, usableW, usableH,
                            HorizontalSlotPaddingMm, VerticalRowPaddingMm))
                    {
                        fit = true;
                        usedTwoByTwo = false;
                        break;
                    }
                    if (TryMeasureTwoByTwoElevationFit(
                            upperSpecs, lowerSpecs, roomW, roomD, roomH, cropMarginMm, t, usableW, usableH,
                            HorizontalSlotPaddingMm, VerticalRowPaddingMm))
                    {
                        fit = true;
                        usedTwoByTwo = true;
                        break;
                    }
                }
            }

            // Overflow means no attempt fit. Boxes are still built at the effective scale and then
            // shrunk below.
            bool hasOverflow = !fit;
            plan.EffectiveScale = effectiveScale;
            plan.HasScaleOverflow = hasOverflow;

            // Boxes are rebuilt at the final scale because the measuring helpers don't return
            // their boxes.
            var upper = BuildNaturalRowBoxes(upperSpecs, null, roomW, roomD, roomH, cropMarginMm, effectiveScale);
            var lower = BuildNaturalRowBoxes(null, lowerSpecs, roomW, roomD, roomH, cropMarginMm, effectiveScale);
            double hGap = HorizontalSlotPaddingMm;
            // A vertical gap is only needed when both rows exist.
            double vGap = (upper.Count > 0 && lower.Count > 0) ? VerticalRowPaddingMm : 0.0;

            // The grid layout uses the first two elevations for the upper elevation row and the
            // last two for the lower one, in the order left after SlotOrder reordering.
            if (usedTwoByTwo && lower.Count == 4)
            {
                var bottomTop = new List<RowBox> { lower[0], lower[1] };
                var bottomBottom = new List<RowBox> { lower[2], lower[3] };
                double upperH = MaxHeight(upper);
                double btH = MaxHeight(bottomTop);
                double bbH = MaxHeight(bottomBottom);
                double gapV = VerticalRowPaddingMm;
                // With an upper row there are three rows and two gaps. Without one there are two
                // rows and one gap.
                int gapCount = (upper.Count > 0 ? 1 : 0) + 2;
                double totalH = upperH + btH + bbH + Math.Max(0, gapCount - 1) * gapV;
                // rowY is the top of the whole block, centred vertically and capped at the top of
                // the usable area. With bottom 15, height 564 and a 300 mm block, rowY = 15 + (564
                // + 300)/2 = 447, so the block runs from 447 down to 147.
                double rowY = Math.Min(usableBottom + usableH, usableBottom + (usableH + totalH) * 0.5);

                if (upper.Count > 0)
                {
                    // Each row's centre sits half its height below the current top, and the top
                    // then moves down by the row height plus the gap.
                    double cyUpper = rowY - upperH * 0.5;
                    PlaceRowSlots(upper, cyUpper, usableLeft, usableW, hGap, plan.Slots);
                    rowY -= upperH + gapV;
                }

                double cyTop = rowY - btH * 0.5;
                PlaceRowSlots(bottomTop, cyTop, usableLeft, usableW, hGap, plan.Slots);
                rowY -= btH + gapV;

                double cyBottom = rowY - bbH * 0.5;
                PlaceRowSlots(bottomBottom, cyBottom, usableLeft, usableW, hGap, plan.Slots);
            }
            else
            {
                // Overflow path: gaps are tightened first and all boxes are then scaled by one
                // shared factor. They keep their relative sizes but no longer match the scale on
                // the plan.
                if (hasOverflow)
                {
                    int maxN = Math.Max(upper.Count, lower.Count);
                    if (maxN > 1)
                    {
                        // The gap shrinks towards 12% of the usable width spread over the gaps,
                        // between 4 and 18 mm. For 631 mm and 4 boxes, 631*0.12/3 = 25.24, which
                        // is capped at 18. For 200 mm and 5 boxes it becomes 6.
                        hGap = Math.Min(HorizontalSlotPaddingMm, Math.Max(4.0, usableW * 0.12 / (maxN - 1)));
                    }
                    if (upper.Count > 0 && lower.Count > 0)
                    {
                        // The row gap becomes 6% of the usable height, kept between 4 and 22 mm.
                        // For 564 mm that is 33.84, capped at 22.
                        vGap = Math.Min(VerticalRowPaddingMm, Math.Max(4.0, usableH * 0.06));
                    }

                    double availW = Math.Max(12.0, usableW - Math.Max(0, upper.Count - 1) * hGap);
                    double availWL = Math.Max(12.0, usableW - Math.Max(0, lower.Count - 1) * hGap);
                    double availH = Math.Max(12.0, usableH - vGap);
                    double sumNatUpper = SumWidths(upper);
                    double sumNatLower = SumWidths(lower);
                    double maxNatH = MaxHeight(upper);
                    double maxNatLowH = MaxHeight(lower);
                    double totalNatH = maxNatH + maxNatLowH;
                    // Each ratio is how much a row, or the stacked height, must shrink to fit. For
                    // three upper boxes totalling 900 mm, availW = 631 - 2*18 = 595 and the ratio
                    // is about 0.661. The smallest ratio wins, and the factor is capped at 1 so
                    // boxes are never enlarged.
                    double factorW1 = sumNatUpper > 0 ? (availW / sumNatUpper) : 1.0;
                    double factorW2 = sumNatLower > 0 ? (availWL / sumNatLower) : 1.0;
                    double factorH1 = totalNatH > 0 ? (availH / totalNatH) : 1.0;
                    double factor = Math.Min(1.0, Math.Min(Math.Min(factorW1, factorW2), factorH1));

                    // Each row gets its own available width, so ApplyScaleFactor can squeeze
                    // widths further if the 6 mm minimum side pushes a row past it.
                    ApplyScaleFactor(upper, factor, availW, upper.Count);
                    ApplyScaleFactor(lower, factor, availWL, lower.Count);
                }

                double upperHFinal = MaxHeight(upper);
                double lowerHFinal = MaxHeight(lower);
                double totalUsedH = upperHFinal + lowerHFinal + (upper.Count > 0 && lower.Count > 0 ? vGap : 0.0);
                // The two rows are centred vertically as a block and capped at the top of the
                // usable area, the same as in the grid path.
                double rowYStart = usableBottom + (usableH + totalUsedH) * 0.5;
                if (rowYStart > usableBottom + usableH)
                    rowYStart = usableBottom + usableH;

                double cyUpperCenter = rowYStart - upperHFinal * 0.5;
                // The lower row sits below the upper row with the gap between them. If there is no
                // upper row, it takes the top position itself.
                double cyLowerCenter = (upper.Count > 0)
                    ? (cyUpperCenter - upperHFinal * 0.5 - vGap - lowerHFinal * 0.5)
                    : (rowYStart - lowerHFinal * 0.5);

                if (upper.Count > 0)
                    PlaceRowSlots(upper, cyUpperCenter, usableLeft, usableW, hGap, plan.Slots);

                if (lower.Count > 0)
                    PlaceRowSlots(lower, cyLowerCenter, usableLeft, usableW, hGap, plan.Slots);
            }

            // User overrides are applied after automatic placement and replace the computed
            // centres. The overlap check below therefore sees the final positions.
            bool hasOverrides = opts.SlotOverrides != null && opts.SlotOverrides.Count > 0;
            bool usedOverrides = hasOverrides && ApplyUserSlotOverrides(plan.Slots, opts.SlotOverrides, usableLeft, usableBottom, usableW, usableH);
            plan.HasOverlap = HasAnySlotOverlap(plan.Slots);
            // Status rules: overlap or overflow gives WARN, and the overlap message wins when both
            // hold. Otherwise overrides, then a changed scale, then the plain case each give PASS
            // with their own detail. The overflow detail shows the requested scale and the last
            // scale tried.
            if (plan.HasOverlap || plan.HasScaleOverflow)
            {
                plan.Status = "WARN";
                plan.Detail = plan.HasOverlap
                    ? $"Yerleşim çakışması tespit edildi (1:{plan.EffectiveScale})."
                    : $"Ölçek sığdırma taşması: 1:{scale} -> 1:{plan.EffectiveScale} (pafta içi ölçekli paketleme).";
            }
            else if (usedOverrides)
            {
                plan.Status = "PASS";
                plan.Detail = $"Özel sürükle-bırak pafta yerleşimi aktif (1:{plan.EffectiveScale}).";
            }
            else if (plan.EffectiveScale != scale)
            {
                plan.Status = "PASS";
                plan.Detail = $"Otomatik ölçek: 1:{scale} -> 1:{plan.EffectiveScale}.";
            }
            else
            {
                plan.Status = "PASS";
                plan.Detail = $"1:{plan.EffectiveScale} pafta yerleşimi uygun.";
            }

            return plan;
        }

        /// <summary>
        /// Only centres, in both mm and feet, are exchanged. Box sizes stay with their slots, so
        /// two boxes of different sizes may overlap after a swap. Keys are trimmed and compared
        /// case-insensitively, and equal keys return false without changing anything.
        /// </summary>
        public static bool SwapSlots(IList<ViewportSlotDto> slots, string slotKeyA, string slotKeyB)
        {
            if (slots == null || slots.Count < 2) return false;
            if (string.IsNullOrWhiteSpace(slotKeyA) || string.IsNullOrWhiteSpace(slotKeyB)) return false;
            string keyA = slotKeyA.Trim();
            string keyB = slotKeyB.Trim();
            if (string.Equals(keyA, keyB, StringComparison.OrdinalIgnoreCase)) return false;

            ViewportSlotDto slotA = null;
            ViewportSlotDto slotB = null;
            foreach (var s in slots)
            {
                if (s == null) continue;
                // The first matching slot is taken for each key. The else-if stops one slot from
                // being matched to both keys.
                if (slotA == null && string.Equals(s.SlotKey, keyA, StringComparison.OrdinalIgnoreCase))
                    slotA = s;
                else if (slotB == null && string.Equals(s.SlotKey, keyB, StringComparison.OrdinalIgnoreCase))
                    slotB = s;
            }
            // If either key is missing, nothing is changed and false tells the caller no swap
            // happened.
            if (slotA == null || slotB == null) return false;

            double ax = slotA.CenterXMm;
            double ay = slotA.CenterYMm;
            double afx = slotA.CenterXFt;
            double afy = slotA.CenterYFt;

            slotA.CenterXMm = slotB.CenterXMm;
            slotA.CenterYMm = slotB.CenterYMm;
            slotA.CenterXFt = slotB.CenterXFt;
            slotA.CenterYFt = slotB.CenterYFt;

            slotB.CenterXMm = ax;
            slotB.CenterYMm = ay;
            slotB.CenterXFt = afx;
            slotB.CenterYFt = afy;
            return true;
        }

        /// <summary>
        /// Moves slots to user-given positions, one axis at a time, and keeps each box inside the
        /// usable area. It returns true when at least one slot was moved, and
        /// ComputeSheetPackingLayout uses that to pick its status text.
        /// </summary>
        private static bool ApplyUserSlotOverrides(
            IList<ViewportSlotDto> slots,
            IDictionary<string, ViewportSlotOverrideDto> overrides,
            double usableLeftMm,
            double usableBottomMm,
            double usableWidthMm,
            double usableHeightMm)
        {
            bool applied = false;
            foreach (var slot in slots)
            {
                if (slot == null || string.IsNullOrWhiteSpace(slot.SlotKey)) continue;
                ViewportSlotOverrideDto ov;
                // Keys are looked up with the dictionary's own comparer. Maps built by
                // ParseSlotOverrides ignore case.
                if (!overrides.TryGetValue(slot.SlotKey, out ov) || ov == null) continue;

                double cx = slot.CenterXMm;
                double cy = slot.CenterYMm;
                bool ok = false;

                // On each axis a finite normalized value wins over an absolute mm value.
                // Normalized values are clamped to 0..1 and mapped across the usable area, so
                // NormalizedX 0.5 with left 15 and width 631 gives 330.5.
                if (!double.IsNaN(ov.NormalizedX) && !double.IsInfinity(ov.NormalizedX))
                {
                    cx = usableLeftMm + Clamp(ov.NormalizedX, 0.0, 1.0) * usableWidthMm;
                    ok = true;
                }
                else if (!double.IsNaN(ov.CenterXMm) && !double.IsInfinity(ov.CenterXMm))
                {
                    cx = ov.CenterXMm;
                    ok = true;
                }

                // An axis with no finite value keeps its computed centre, so an override can move
                // a slot on just one axis.
                if (!double.IsNaN(ov.NormalizedY) && !double.IsInfinity(ov.NormalizedY))
                {
                    cy = usableBottomMm + Clamp(ov.NormalizedY, 0.0, 1.0) * usableHeightMm;
                    ok = true;
                }
                else if (!double.IsNaN(ov.CenterYMm) && !double.IsInfinity(ov.CenterYMm))
                {
                    cy = ov.CenterYMm;
                    ok = true;
                }

                // An override with no usable coordinate on either axis leaves the slot unchanged
                // and doesn't count as applied.
                if (!ok) continue;

                // Half sizes are capped at half the usable size so the lower limit never exceeds
                // the upper one. A 200 mm box with left 15 and width 631 can have its centre
                // anywhere from 115 to 546.
                double halfW = Math.Min(slot.BoxWidthMm * 0.5, usableWidthMm * 0.5);
                double halfH = Math.Min(slot.BoxHeightMm * 0.5, usableHeightMm * 0.5);
                double minX = usableLeftMm + halfW;
                double maxX = usableLeftMm + usableWidthMm - halfW;
                double minY = usableBottomMm + halfH;
                double maxY = usableBottomMm + usableHeightMm - halfH;

                slot.CenterXMm = Math.Round(Clamp(cx, minX, maxX), 4);
                slot.CenterYMm = Math.Round(Clamp(cy, minY, maxY), 4);
                // Feet are recomputed from the rounded mm values so both unit systems agree after
                // the move.
                slot.CenterXFt = Math.Round(slot.CenterXMm / MmPerFoot, 6);
                slot.CenterYFt = Math.Round(slot.CenterYMm / MmPerFoot, 6);
                applied = true;
            }
            return applied;
        }

        /// <summary>
        /// Reorders in place: keys listed in slotOrder come first, by their position in the list,
        /// and unlisted keys follow in their original relative order. With order ["RCP","PLAN"],
        /// the specs [PLAN, RCP, SUMMARY] become [RCP, PLAN, SUMMARY].
        /// </summary>
        private static void ReorderUpperSpecsBySlotOrder(
            List<(string Key, string Title)> specs,
            IReadOnlyList<string> slotOrder)
        {
            if (specs.Count < 2 || slotOrder.Count == 0) return;

            var orderIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < slotOrder.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(slotOrder[i])) continue;
                string k = slotOrder[i].Trim();
                // For duplicate keys in slotOrder, the first position counts.
                if (!orderIndex.ContainsKey(k)) orderIndex[k] = i;
            }

            var ranked = new List<(( string Key, string Title ) spec, int rank, int originalIndex)>(specs.Count);
            for (int i = 0; i < specs.Count; i++)
            {
                int r = orderIndex.TryGetValue(specs[i].Key, out int rr) ? rr : int.MaxValue;
                ranked.Add((specs[i], r, i));
            }
            // The original index breaks ties because List.Sort is not stable. Without it, unlisted
            // keys could swap places between runs.
            ranked.Sort((a, b) =>
            {
                int cmp = a.rank.CompareTo(b.rank);
                return cmp != 0 ? cmp : a.originalIndex.CompareTo(b.originalIndex);
            });

            specs.Clear();
            foreach (var item in ranked) specs.Add(item.spec);
        }

        /// <summary>
        /// The same ranking as the upper-row version, applied to elevation specs. Keys here are the
        /// ELEV_ forms, so an order list holding only "N" does not affect them.
        /// </summary>
        private static void ReorderLowerSpecsBySlotOrder(
            List<(string Key, string Title, string Direction)> specs,
            IReadOnlyList<string> slotOrder)
        {
            if (specs.Count < 2 || slotOrder.Count == 0) return;

            var orderIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < slotOrder.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(slotOrder[i])) continue;
                string k = slotOrder[i].Trim();
                if (!orderIndex.ContainsKey(k)) orderIndex[k] = i;
            }

            var ranked = new List<((string Key, string Title, string Direction) spec, int rank, int originalIndex)>(specs.Count);
            for (int i = 0; i < specs.Count; i++)
            {
                int r = orderIndex.TryGetValue(specs[i].Key, out int rr) ? rr : int.MaxValue;
                ranked.Add((specs[i], r, i));
            }
            ranked.Sort((a, b) =>
            {
                int cmp = a.rank.CompareTo(b.rank);
                return cmp != 0 ? cmp : a.originalIndex.CompareTo(b.originalIndex);
            });

            specs.Clear();
            foreach (var item in ranked) specs.Add(item.spec);
        }

        /// <summary>
        /// Pairwise check of axis-aligned boxes: two slots clash when their centre distances on
        /// both axes are below half the sum of their sizes plus minGapMm. The 1e-6 tolerance keeps
        /// boxes exactly minGapMm apart from being flagged. Two 100 mm wide boxes in one row need
        /// about 102 mm between centres.
        /// </summary>
        public static bool HasAnySlotOverlap(IReadOnlyList<ViewportSlotDto> slots, double minGapMm = 2.0)
        {
            if (slots == null || slots.Count < 2) return false;
            for (int i = 0; i < slots.Count; i++)
            {
                var a = slots[i];
                for (int j = i + 1; j < slots.Count; j++)
                {
                    var b = slots[j];
                    double dx = Math.Abs(a.CenterXMm - b.CenterXMm);
                    double dy = Math.Abs(a.CenterYMm - b.CenterYMm);
                    double reqDx = (a.BoxWidthMm + b.BoxWidthMm) * 0.5 + minGapMm - 1e-6;
                    double reqDy = (a.BoxHeightMm + b.BoxHeightMm) * 0.5 + minGapMm - 1e-6;
                    if (dx < reqDx && dy < reqDy) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rechecks a reviewed selection against the current model before anything is created. It
        /// throws on the first problem instead of returning a partial list, and it returns the
        /// current candidates, not the previewed ones.
        /// </summary>
        public static List<RoomBookCandidate> ValidateReviewedSelection(
            string expectedDocKey,
            string actualDocKey,
            IReadOnlyDictionary<long, string> previewFingerprints,
            IEnumerable<RoomBookCandidate> currentCandidates,
            IReadOnlyList<long> selectedIds)
        {
            // The document check runs only when an expected key is given. It compares trimmed
            // values and is case-sensitive.
            if (!string.IsNullOrWhiteSpace(expectedDocKey))
            {
                string expected = expectedDocKey.Trim();
                string actual = (actualDocKey ?? string.Empty).Trim();
                if (!string.Equals(expected, actual, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"Aktif belge önizleme ile uyuşmuyor (beklenen: {expected}, aktif: {actual}). Önizlemeyi yenileyin.");
                }
            }

            if (selectedIds == null || selectedIds.Count == 0)
                throw new ArgumentException("En az bir geçerli mahal seçilmelidir.", nameof(selectedIds));

            if (currentCandidates == null)
                throw new ArgumentNullException(nameof(currentCandidates));

            // If the current list repeats a room id, the first candidate with that id is used.
            var currentById = new Dictionary<long, RoomBookCandidate>();
            foreach (var c in currentCandidates)
            {
                if (c == null || c.RoomId <= 0) continue;
                if (!currentById.ContainsKey(c.RoomId))
                    currentById[c.RoomId] = c;
            }

            var validated = new List<RoomBookCandidate>();
            var seen = new HashSet<long>();
            // Fingerprint checks run only when the preview supplied at least one fingerprint.
            // Otherwise only existence and placement are checked.
            bool strictFingerprints = previewFingerprints != null && previewFingerprints.Count > 0;

            foreach (long id in selectedIds)
            {
                // A non-positive id throws, while a repeated id is skipped silently, so duplicates
                // in the selection are harmless.
                if (id <= 0)
                    throw new ArgumentException($"Geçersiz mahal ElementId: {id}.", nameof(selectedIds));
                if (!seen.Add(id)) continue;

                RoomBookCandidate current;
                if (!currentById.TryGetValue(id, out current))
                    throw new InvalidOperationException($"Seçilen mahal (ID: {id}) aktif belgede bulunamadı.");

                // The same placed-and-bounded and area rules as FilterCandidates, so a room that
                // changed state since the preview is rejected here.
                if (!current.IsPlacedAndBounded || double.IsNaN(current.AreaM2) || current.AreaM2 <= 0.01)
                    throw new InvalidOperationException(
                        $"Mahal (ID: {id}, '{current.RoomNumber} {current.RoomName}') yerleşik ve kapalı sınırlar içinde değil.");

                if (strictFingerprints)
                {
                    string expectedFp;
                    // Every selected room must have a non-blank preview fingerprint. A room added
                    // to the selection after the preview fails here.
                    if (!previewFingerprints.TryGetValue(id, out expectedFp) || string.IsNullOrWhiteSpace(expectedFp))
                        throw new InvalidOperationException(
                            $"Mahal (ID: {id}) önizleme anlık görüntüsünde bulunmuyor. Önizlemeyi yenileyin.");

                    string previewFp = expectedFp.Trim();
                    string currentFp = ComputeRoomFingerprint(current);

                    // A preview value that looks like a SHA-256 hex string is compared with the
                    // hash recomputed from current data, ignoring case. If the candidate also has
                    // its own stored fingerprint, that must match too.
                    if (IsSha256Hex(previewFp))
                    {
                        if (!string.Equals(previewFp, currentFp, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException(
                                $"Mahal (ID: {id}, '{current.RoomNumber} {current.RoomName}') önizlemeden sonra değişmiş. Önizlemeyi yenileyin.");

                        if (!string.IsNullOrWhiteSpace(current.Fingerprint) &&
                            !string.Equals(previewFp, current.Fingerprint.Trim(), StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException(
                                $"Mahal (ID: {id}) parmak izi uyuşmazlığı tespit edildi. Önizlemeyi yenileyin.");
                    }
                    else
                    {
                        // Any other preview value is compared only with the candidate's stored
                        // Fingerprint. A candidate without one compares as empty and therefore
                        // fails.
                        string topFp = (current.Fingerprint ?? string.Empty).Trim();
                        if (!string.Equals(previewFp, topFp, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException(
                                $"Mahal (ID: {id}) parmak izi uyuşmazlığı tespit edildi. Önizlemeyi yenileyin.");
                    }
                }

                validated.Add(current);
            }

            if (validated.Count == 0)
                throw new ArgumentException("En az bir geçerli mahal seçilmelidir.", nameof(selectedIds));

            return validated;
        }

        public static List<RoomSheetPlanDto> BuildPreviewPlans(
            IEnumerable<RoomBookCandidate> candidates,
            RoomBookOptions opts,
            ISet<string> existingSheetNumbers = null,
            double sheetWidthMm = 841.0,
            double sheetHeightMm = 594.0,
            double titleblockRightStripMm = 180.0,
            double marginMm = 15.0)
        {
            // Without existing sheet names, the SkipExistingSheets option has nothing to match, so
            // no room is skipped by name.
            return BuildPreviewPlansCore(candidates, opts, existingSheetNumbers, null,
                sheetWidthMm, sheetHeightMm, titleblockRightStripMm, marginMm);
        }

        public static List<RoomSheetPlanDto> BuildPreviewPlansWithExistingSheets(
            IEnumerable<RoomBookCandidate> candidates,
            RoomBookOptions opts,
            ISet<string> existingSheetNumbers,
            ISet<string> existingSheetNames,
            double sheetWidthMm = 841.0,
            double sheetHeightMm = 594.0,
            double titleblockRightStripMm = 180.0,
            double marginMm = 15.0)
        {
            // Passes existing sheet names so rooms whose generated name already exists can be
            // skipped when SkipExistingSheets is on.
            return BuildPreviewPlansCore(candidates, opts, existingSheetNumbers, existingSheetNames,
                sheetWidthMm, sheetHeightMm, titleblockRightStripMm, marginMm);
        }

        public static string FormatSheetName(RoomBookCandidate room, RoomBookOptions opts)
        {
            if (room == null) room = new RoomBookCandidate();
            if (opts == null) opts = new RoomBookOptions();

            // Blank templates fall back to the default. Tokens are replaced case-insensitively,
            // and the result is then sanitized and optionally upper-cased.
            string template = string.IsNullOrWhiteSpace(opts.SheetNameTemplate)
                ? "{RoomNumber} - {RoomName} MAHAL FOYU"
                : opts.SheetNameTemplate;
            string clean = SanitizeRevitName(
                ReplaceTemplateTokens(template, room, "SHEET"),
                opts.TurkishUpperCaseNames);
            // Removes the leading "- " left when a template starts with a room number that is
            // empty. A room named "Office" with no number gives "- Office MAHAL FOYU", which then
            // becomes "Office MAHAL FOYU" (upper-cased when the option is on).
            if (clean.StartsWith("- ", StringComparison.Ordinal))
                clean = clean.Substring(2).Trim();
            if (!string.IsNullOrEmpty(clean)) return clean;

            // When the template gives nothing usable, the room id makes a name that is never
            // empty.
            string fallback = $"MAHAL {room.RoomId}";
            return SanitizeRevitName(fallback, opts.TurkishUpperCaseNames);
        }

        public static string FormatViewName(RoomBookCandidate room, RoomBookOptions opts, string viewKind)
        {
            if (room == null) room = new RoomBookCandidate();
            if (opts == null) opts = new RoomBookOptions();

            // {ViewKind} is filled from the argument. Number "101", name "Office" and kind "PLAN"
            // give "RB_101_Office_PLAN" before optional upper-casing.
            string template = string.IsNullOrWhiteSpace(opts.ViewNameTemplate)
                ? "RB_{RoomNumber}_{RoomName}_{ViewKind}"
                : opts.ViewNameTemplate;
            string clean = SanitizeRevitName(
                ReplaceTemplateTokens(template, room, viewKind),
                opts.TurkishUpperCaseNames);
            if (!string.IsNullOrEmpty(clean)) return clean;

            // The fallback uses the room id and view kind so views of the same room still get
            // different names.
            string fallback = $"RB_{room.RoomId}_{viewKind}";
            return SanitizeRevitName(fallback, opts.TurkishUpperCaseNames);
        }

        public static string BuildSummaryNoteText(RoomBookCandidate room, RoomBookOptions opts = null)
        {
            if (room == null) room = new RoomBookCandidate();
            // Without options, names are upper-cased, matching the default behaviour.
            bool upper = opts?.TurkishUpperCaseNames ?? true;

            // Blank fields show as "-". The room number is never upper-cased, while name, level
            // and finishes are when the option is on.
            string num = string.IsNullOrWhiteSpace(room.RoomNumber) ? "-" : room.RoomNumber.Trim();
            string name = string.IsNullOrWhiteSpace(room.RoomName) ? "-" : room.RoomName.Trim();
            string level = string.IsNullOrWhiteSpace(room.LevelName) ? "-" : room.LevelName.Trim();
            if (upper)
            {
                name = TurkishText.TrUpper(name);
                level = TurkishText.TrUpper(level);
            }

            string floor = ValueOrDash(room.FloorFinish, upper);
            string wall = ValueOrDash(room.WallFinish, upper);
            string ceiling = ValueOrDash(room.CeilingFinish, upper);
            string baseF = ValueOrDash(room.BaseFinish, upper);

            var sb = new StringBuilder();
            sb.AppendLine($"MAHAL: {num} - {name}");
            // The invariant culture with F2 gives a dot decimal and two places, so an area of 12.5
            // shows as "12.50" on every machine.
            sb.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "KAT: {0} | ALAN: {1:F2} m² | HACİM: {2:F2} m³",
                level, room.AreaM2, room.VolumeM3));
            sb.AppendLine($"ZEMİN: {floor}");
            sb.AppendLine($"DUVAR: {wall}");
            sb.AppendLine($"TAVAN: {ceiling}");
            // The last line uses Append, not AppendLine, so the note has no trailing line break.
            sb.Append($"SÜPÜRGELİK: {baseF}");
            return sb.ToString();
        }

        public static Dictionary<string, object> ValidatedStudioSettings(IDictionary<string, object> raw = null)
        {
            // Normalizes settings by parsing them into options and writing them back. Unknown keys
            // are dropped and values are clamped or snapped; for example, a view_scale of "1:30"
            // comes back as 25.
            return OptionsToDictionary(OptionsFromDictionary(raw));
        }

        public static string DefaultPresetSettingsPath()
        {
            // The preset lives in the user preset directory returned by UserConfig.UserDirectory,
            // under a fixed file name.
            string dir = System.IO.Path.Combine(UserConfig.UserDirectory("presets"));
            return System.IO.Path.Combine(dir, "room_book_autopilot.json");
        }

        public static RoomBookOptions OptionsFromDictionary(IDictionary<string, object> raw)
        {
            // Every field starts at its default. Scalar settings whose keys are missing keep it,
            // while list fields are replaced by what was parsed.
            var opts = new RoomBookOptions();
            if (raw == null || raw.Count == 0) return opts;

            // Each setting accepts several key spellings. GetRawValue tries them in order and
            // falls back to a case-insensitive match.
            opts.Scope = NormalizeScope(GetStringValue(raw, "scope", "Scope") ?? opts.Scope);
            opts.SelectedIds = ParseLongList(GetRawValue(raw, "selected_ids", "selectedIds", "SelectedIds"));
            opts.Levels = ParseStringList(GetRawValue(raw, "levels", "Levels"));

            opts.CreateFloorCallout = GetBoolValue(raw, opts.CreateFloorCallout, "create_floor_callout", "createFloorCallout", "CreateFloorCallout");
            opts.CreateCeilingCallout = GetBoolValue(raw, opts.CreateCeilingCallout, "create_ceiling_callout", "createCeilingCallout", "CreateCeilingCallout");
            opts.CreateElevations = GetBoolValue(raw, opts.CreateElevations, "create_elevations", "createElevations", "CreateElevations");
            var dirs = ParseStringList(GetRawValue(raw, "directions", "Directions"));
            // Directions are replaced only when the input lists at least one. An all-unknown list
            // normalizes to empty, and elevations are then left out of layouts.
            if (dirs.Count > 0) opts.Directions = NormalizeDirections(dirs);
            opts.ClearUnderlay = GetBoolValue(raw, opts.ClearUnderlay, "clear_underlay", "clearUnderlay", "ClearUnderlay");
            opts.IncludeFinishSummaryNote = GetBoolValue(raw, opts.IncludeFinishSummaryNote,
                "include_finish_summary_note", "includeFinishSummaryNote", "IncludeFinishSummaryNote",
                "include_summary_note", "includeSummaryNote");
            opts.AutoFitScale = GetBoolValue(raw, opts.AutoFitScale, "auto_fit_scale", "autoFitScale", "AutoFitScale");

            // Accepts numbers or strings such as "1:50" or "1/50", then snaps the result to an
            // allowed scale. A missing key keeps the default.
            opts.ViewScale = NormalizeScale(ParseScaleDenominator(
                GetRawValue(raw, "view_scale", "viewScale", "ViewScale", "scale", "Scale"),
                opts.ViewScale));
            opts.CropMarginMm = Clamp(GetDoubleValue(raw, opts.CropMarginMm, "crop_margin_mm", "cropMarginMm", "CropMarginMm"), 50.0, 2000.0);

            // A given prefix is sanitized without upper-casing and has its spaces removed. An
            // empty string is kept as given, not replaced by "RB-".
            string prefix = GetStringValue(raw, "sheet_number_prefix", "sheetNumberPrefix", "SheetNumberPrefix", "sheet_prefix", "sheetPrefix");
            if (prefix != null)
            {
                var cleanPrefix = SanitizeRevitName(prefix, turkishUpper: false).Replace(" ", string.Empty);
                opts.SheetNumberPrefix = cleanPrefix;
            }

            // Start numbers below 1 are raised to 1.
            opts.SheetStartNumber = Math.Max(1, GetIntValue(raw, opts.SheetStartNumber,
                "sheet_start_number", "sheetStartNumber", "SheetStartNumber", "start_number"));

            string tpl = GetStringValue(raw, "sheet_name_template", "sheetNameTemplate", "SheetNameTemplate");
            // Blank templates are ignored so the defaults stay in place.
            if (!string.IsNullOrWhiteSpace(tpl)) opts.SheetNameTemplate = tpl.Trim();

            string vtpl = GetStringValue(raw, "view_name_template", "viewNameTemplate", "ViewNameTemplate");
            if (!string.IsNullOrWhiteSpace(vtpl)) opts.ViewNameTemplate = vtpl.Trim();

            opts.TitleBlockName = (GetStringValue(raw, "titleblock_name", "titleBlockName", "TitleBlockName", "titleblock", "titleBlock") ?? opts.TitleBlockName).Trim();
            opts.PlanViewTemplateName = (GetStringValue(raw, "plan_view_template_name", "planViewTemplateName", "PlanViewTemplateName", "plan_template", "planTemplate") ?? opts.PlanViewTemplateName).Trim();
            opts.CeilingViewTemplateName = (GetStringValue(raw, "ceiling_view_template_name", "ceilingViewTemplateName", "CeilingViewTemplateName", "ceiling_template", "ceilingTemplate") ?? opts.CeilingViewTemplateName).Trim();
            opts.ElevationViewTemplateName = (GetStringValue(raw, "elevation_view_template_name", "elevationViewTemplateName", "ElevationViewTemplateName", "elevation_template", "elevationTemplate") ?? opts.ElevationViewTemplateName).Trim();
            opts.SkipExistingSheets = GetBoolValue(raw, opts.SkipExistingSheets,
                "skip_existing_sheets", "skipExistingSheets", "SkipExistingSheets");
            opts.TurkishUpperCaseNames = GetBoolValue(raw, opts.TurkishUpperCaseNames,
                "turkish_upper_case_names", "turkishUpperCaseNames", "TurkishUpperCaseNames", "tr_upper", "trUpper");

            // Slot order and overrides are read last. Overrides are stored under trimmed,
            // upper-cased keys.
            opts.SlotOrder = ParseStringList(GetRawValue(raw, "slot_order", "slotOrder", "SlotOrder"));
            opts.SlotOverrides = ParseSlotOverrides(GetRawValue(raw, "slot_overrides", "slotOverrides", "SlotOverrides"));

            return opts;
        }

        /// <summary>
        /// Writes only snake_case keys, which are the first spellings OptionsFromDictionary looks
        /// for, so the output reads back into the same options. SelectedIds is not written.
        /// </summary>
        public static Dictionary<string, object> OptionsToDictionary(RoomBookOptions opts)
        {
            if (opts == null) opts = new RoomBookOptions();
            var overridesDict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (opts.SlotOverrides != null)
            {
                foreach (var kv in opts.SlotOverrides)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null) continue;
                    // Override keys are trimmed and upper-cased, and an entry holds only finite
                    // values. Normalized values are clamped to 0..1 and rounded to six places, so
                    // a loaded preset never carries NaN.
                    string normalizedKey = kv.Key.Trim().ToUpperInvariant();
                    var entry = new Dictionary<string, object> { ["slot_key"] = normalizedKey };
                    if (!double.IsNaN(kv.Value.NormalizedX) && !double.IsInfinity(kv.Value.NormalizedX))
                        entry["normalized_x"] = Math.Round(Clamp(kv.Value.NormalizedX, 0.0, 1.0), 6);
                    if (!double.IsNaN(kv.Value.NormalizedY) && !double.IsInfinity(kv.Value.NormalizedY))
                        entry["normalized_y"] = Math.Round(Clamp(kv.Value.NormalizedY, 0.0, 1.0), 6);
                    if (!double.IsNaN(kv.Value.CenterXMm) && !double.IsInfinity(kv.Value.CenterXMm))
                        entry["center_x_mm"] = Math.Round(kv.Value.CenterXMm, 4);
                    if (!double.IsNaN(kv.Value.CenterYMm) && !double.IsInfinity(kv.Value.CenterYMm))
                        entry["center_y_mm"] = Math.Round(kv.Value.CenterYMm, 4);
                    overridesDict[normalizedKey] = entry;
                }
            }
            return new Dictionary<string, object>
            {
                ["scope"] = NormalizeScope(opts.Scope),
                ["levels"] = opts.Levels == null ? new List<string>() : new List<string>(opts.Levels),
                ["create_floor_callout"] = opts.CreateFloorCallout,
                ["create_ceiling_callout"] = opts.CreateCeilingCallout,
                ["create_elevations"] = opts.CreateElevations,
                ["directions"] = NormalizeDirections(opts.Directions),
                ["clear_underlay"] = opts.ClearUnderlay,
                ["include_finish_summary_note"] = opts.IncludeFinishSummaryNote,
                ["auto_fit_scale"] = opts.AutoFitScale,
                ["scale_lock_v2"] = true,
                ["view_scale"] = NormalizeScale(opts.ViewScale),
                ["crop_margin_mm"] = Math.Round(Clamp(opts.CropMarginMm, 50.0, 2000.0), 1),
                ["sheet_number_prefix"] = opts.SheetNumberPrefix ?? "RB-",
                ["sheet_start_number"] = Math.Max(1, opts.SheetStartNumber),
                ["sheet_name_template"] = string.IsNullOrWhiteSpace(opts.SheetNameTemplate) ? "{RoomNumber} - {RoomName} MAHAL FOYU" : opts.SheetNameTemplate,
                ["view_name_template"] = string.IsNullOrWhiteSpace(opts.ViewNameTemplate) ? "RB_{RoomNumber}_{RoomName}_{ViewKind}" : opts.ViewNameTemplate,
                ["titleblock_name"] = opts.TitleBlockName ?? string.Empty,
                ["plan_view_template_name"] = opts.PlanViewTemplateName ?? string.Empty,
                ["ceiling_view_template_name"] = opts.CeilingViewTemplateName ?? string.Empty,
                ["elevation_view_template_name"] = opts.ElevationViewTemplateName ?? string.Empty,
                ["skip_existing_sheets"] = opts.SkipExistingSheets,
                ["turkish_upper_case_names"] = opts.TurkishUpperCaseNames,
                ["slot_order"] = opts.SlotOrder == null ? new List<string>() : new List<string>(opts.SlotOrder),
                ["slot_overrides"] = overridesDict
            };
        }

        /// <summary>
        /// Accepts either a dictionary keyed by slot key or a list of entries carrying slot_key.
        /// Keys are trimmed and upper-cased, a later entry with the same key replaces an earlier
        /// one, and entries that are not dictionaries are ignored.
        /// </summary>
        private static Dictionary<string, ViewportSlotOverrideDto> ParseSlotOverrides(object raw)
        {
            var map = new Dictionary<string, ViewportSlotOverrideDto>(StringComparer.OrdinalIgnoreCase);
            if (raw == null) return map;

            if (raw is IDictionary<string, object> dict)
            {
                foreach (var kv in dict)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                    if (kv.Value is IDictionary<string, object> entry)
                    {
                        string k = kv.Key.Trim().ToUpperInvariant();
                        // Missing coordinates become NaN, which ApplyUserSlotOverrides treats as
                        // "leave this axis alone".
                        map[k] = new ViewportSlotOverrideDto
                        {
                            SlotKey = k,
                            NormalizedX = GetDoubleOrNaN(entry, "normalized_x", "normalizedX", "nx"),
                            NormalizedY = GetDoubleOrNaN(entry, "normalized_y", "normalizedY", "ny"),
                            CenterXMm = GetDoubleOrNaN(entry, "center_x_mm", "centerXMm", "cx"),
                            CenterYMm = GetDoubleOrNaN(entry, "center_y_mm", "centerYMm", "cy")
                        };
                    }
                }
                return map;
            }

            if (raw is System.Collections.IEnumerable list && !(raw is string))
            {
                foreach (var item in list)
                {
                    if (item is IDictionary<string, object> entry)
                    {
                        string k = (GetStringValue(entry, "slot_key", "slotKey", "key") ?? string.Empty).Trim().ToUpperInvariant();
                        if (string.IsNullOrEmpty(k)) continue;
                        map[k] = new ViewportSlotOverrideDto
                        {
                            SlotKey = k,
                            NormalizedX = GetDoubleOrNaN(entry, "normalized_x", "normalizedX", "nx"),
                            NormalizedY = GetDoubleOrNaN(entry, "normalized_y", "normalizedY", "ny"),
                            CenterXMm = GetDoubleOrNaN(entry, "center_x_mm", "centerXMm", "cx"),
                            CenterYMm = GetDoubleOrNaN(entry, "center_y_mm", "centerYMm", "cy")
                        };
                    }
                }
            }
            return map;
        }

        private static List<RoomSheetPlanDto> BuildPreviewPlansCore(
            IEnumerable<RoomBookCandidate> candidates,
            RoomBookOptions opts,
            ISet<string> existingSheetNumbers,
            ISet<string> existingSheetNames,
            double sheetWidthMm,
            double sheetHeightMm,
            double titleblockRightStripMm,
            double marginMm)
        {
            if (opts == null) opts = new RoomBookOptions();
            var filtered = FilterCandidates(candidates, opts);
            var plans = new List<RoomSheetPlanDto>(filtered.Count);
            // Existing numbers are copied into a case-insensitive set. New numbers are added to
            // this copy, so they accumulate across rooms without touching the caller's set.
            var reservedNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (existingSheetNumbers != null)
            {
                foreach (var n in existingSheetNumbers)
                {
                    if (!string.IsNullOrWhiteSpace(n)) reservedNumbers.Add(n.Trim());
                }
            }

            var reservedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (existingSheetNames != null)
            {
                foreach (var name in existingSheetNames)
                {
                    if (!string.IsNullOrWhiteSpace(name))
                        reservedSheetNames.Add(name.Trim());
                }
            }

            // Tracks the next index to try, so numbering continues after the last number handed
            // out instead of rescanning from the start for each room.
            int nextIndex = Math.Max(1, opts.SheetStartNumber);
            foreach (var c in filtered)
            {
                var plan = ComputeSheetPackingLayout(
                    c,
                    opts,
                    sheetWidthMm,
                    sheetHeightMm,
                    titleblockRightStripMm,
                    marginMm);

                // Matching by name happens before numbering, so skipped rooms use up no sheet
                // numbers.
                if (opts.SkipExistingSheets && SetContainsIgnoreCase(reservedSheetNames, plan.SheetName))
                {
                    plan.SheetNumber = string.Empty;
                    plan.Status = "SKIP";
                    plan.Detail = "Mevcut pafta atlandı: " + plan.SheetName;
                    plans.Add(plan);
                    continue;
                }

                // Plans skipped by the layout also get no number, for the same reason.
                if (string.Equals(plan.Status, "SKIP", StringComparison.Ordinal))
                {
                    plan.SheetNumber = string.Empty;
                    plans.Add(plan);
                    continue;
                }

                string number = BuildUniqueSheetNumber(opts.SheetNumberPrefix, nextIndex, reservedNumbers);
                plan.SheetNumber = number;

                int parsedIndex;
                // The index resumes after the number actually assigned. With RB-1 to RB-3 reserved
                // and start 1, the first room gets RB-4 and the next try is 5. If the trailing
                // part can't be parsed, the index just advances by one.
                string digits = ExtractTrailingDigits(number, opts.SheetNumberPrefix ?? "RB-");
                if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedIndex))
                    nextIndex = parsedIndex + 1;
                else
                    nextIndex++;

                plans.Add(plan);
            }
            return plans;
        }

        /// <summary>
        /// A mutable box used while measuring and shrinking a row. It becomes a ViewportSlotDto
        /// only in PlaceRowSlots.
        /// </summary>
        private sealed class RowBox
        {
            public string SlotKey { get; set; } = "";
            public string ViewTitle { get; set; } = "";
            public double WidthMm { get; set; }
            public double HeightMm { get; set; }
        }

        private static List<RowBox> BuildNaturalRowBoxes(
            List<(string Key, string Title)> upperSpecs,
            List<(string Key, string Title, string Direction)> lowerSpecs,
            double roomW,
            double roomD,
            double roomH,
            double cropMarginMm,
            int scale)
        {
            var boxes = new List<RowBox>();
            // The paper size of a view is the model size plus the crop margin on both sides,
            // divided by the scale. A 4000 mm room with a 300 mm margin at 1:50 gives 4600/50 = 92
            // mm. Each side is at least the horizontal padding.
            double scaleFactor = 1.0 / Math.Max(1, scale);
            double wH = Math.Max(HorizontalSlotPaddingMm, (roomW + 2.0 * cropMarginMm) * scaleFactor);
            double wD = Math.Max(HorizontalSlotPaddingMm, (roomD + 2.0 * cropMarginMm) * scaleFactor);
            double hV = Math.Max(HorizontalSlotPaddingMm, (roomH + 2.0 * cropMarginMm) * scaleFactor);

            if (upperSpecs != null)
            {
                foreach (var spec in upperSpecs)
                {
                    string key = spec.Key;
                    string title = spec.Title;
                    if (string.Equals(key, "SUMMARY", StringComparison.Ordinal))
                    {
                        // The summary box has a fixed paper size that does not change with scale,
                        // so changing the scale never shrinks it.
                        boxes.Add(new RowBox { SlotKey = key, ViewTitle = title, WidthMm = 115.0, HeightMm = 90.0 });
                    }
                    else
                    {
                        // Plan and ceiling boxes use room width across and room depth vertically.
                        boxes.Add(new RowBox { SlotKey = key, ViewTitle = title, WidthMm = wH, HeightMm = wD });
                    }
                }
            }

            if (lowerSpecs != null)
            {
                foreach (var spec in lowerSpecs)
                {
                    string key = spec.Key;
                    string title = spec.Title;
                    string dir = spec.Direction;
                    // East and west elevations span the room depth, and north and south span the
                    // width. All use the room height vertically.
                    double width = (string.Equals(dir, "E", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(dir, "W", StringComparison.OrdinalIgnoreCase))
                                    ? wD : wH;
                    boxes.Add(new RowBox { SlotKey = key, ViewTitle = title, WidthMm = width, HeightMm = hV });
                }
            }
            return boxes;
        }

        private static bool TryMeasureScaleFit(
            List<(string Key, string Title)> upperSpecs,
            List<(string Key, string Title, string Direction)> lowerSpecs,
            double roomW,
            double roomD,
            double roomH,
            double cropMarginMm,
            int scale,
            double usableWidthMm,
            double usableHeightMm,
            double hGap,
            double vGap)
        {
            // Builds each row separately by passing null for the other list, then measures the
            // wider row against the usable width.
            var upper = BuildNaturalRowBoxes(upperSpecs, null, roomW, roomD, roomH, cropMarginMm, scale);
            var lower = BuildNaturalRowBoxes(null, lowerSpecs, roomW, roomD, roomH, cropMarginMm, scale);

            double upperW = SumWidths(upper) + Math.Max(0, upper.Count - 1) * hGap;
            double lowerW = SumWidths(lower) + Math.Max(0, lower.Count - 1) * hGap;
            double totalW = Math.Max(upperW, lowerW);
            double upperH = MaxHeight(upper);
            double lowerH = MaxHeight(lower);
            // The total height adds the tallest box of each row, plus the row gap only when both
            // rows exist. The 0.01 mm tolerance absorbs rounding.
            double totalH = upperH + lowerH + ((upper.Count > 0 && lower.Count > 0) ? vGap : 0.0);

            return totalW <= usableWidthMm + 0.01 && totalH <= usableHeightMm + 0.01;
        }

        private static bool TryMeasureTwoByTwoElevationFit(
            List<(string Key, string Title)> upperSpecs,
            List<(string Key, string Title, string Direction)> lowerSpecs,
            double roomW,
            double roomD,
            double roomH,
            double cropMarginMm,
            int scale,
            double usableWidthMm,
            double usableHeightMm,
            double hGap,
            double vGap)
        {
            // Only exactly four elevations can form the grid. The pairs are (0,1) and (2,3) in the
            // current spec order.
            if (lowerSpecs == null || lowerSpecs.Count != 4) return false;
            var upper = BuildNaturalRowBoxes(upperSpecs, null, roomW, roomD, roomH, cropMarginMm, scale);
            var lower = BuildNaturalRowBoxes(null, lowerSpecs, roomW, roomD, roomH, cropMarginMm, scale);
            if (lower.Count != 4) return false;

            double upperW = SumWidths(upper) + Math.Max(0, upper.Count - 1) * hGap;
            double lowerTopW = lower[0].WidthMm + hGap + lower[1].WidthMm;
            double lowerBottomW = lower[2].WidthMm + hGap + lower[3].WidthMm;
            double totalW = Math.Max(upperW, Math.Max(lowerTopW, lowerBottomW));

            double upperH = MaxHeight(upper);
            double lowerTopH = Math.Max(lower[0].HeightMm, lower[1].HeightMm);
            double lowerBottomH = Math.Max(lower[2].HeightMm, lower[3].HeightMm);
            int gapCount = (upper.Count > 0 ? 1 : 0) + 2;
            double totalH = upperH + lowerTopH + lowerBottomH + Math.Max(0, gapCount - 1) * vGap;

            return totalW <= usableWidthMm + 0.01 && totalH <= usableHeightMm + 0.01;
        }

        private static void ApplyScaleFactor(List<RowBox> boxes, double factor, double availW, int count)
        {
            // Factors at or above 1, within a small tolerance, leave the boxes unchanged, so only
            // shrinking happens here.
            if (boxes.Count == 0 || factor >= (1.0 - 1e-6)) return;

            foreach (var b in boxes)
            {
                // Each side is scaled by the same factor but kept at 6 mm or more. For very small
                // factors that minimum can push the row wider than availW again.
                b.WidthMm = Math.Max(6.0, b.WidthMm * factor);
                b.HeightMm = Math.Max(6.0, b.HeightMm * factor);
            }

            double sum = SumWidths(boxes);
            // A second pass fixes that by scaling widths alone, with a 2 mm minimum, so boxes can
            // lose their aspect ratio in extreme squeezes.
            if (sum > availW && count > 0 && availW > 0)
            {
                double sf = availW / sum;
                foreach (var b in boxes)
                {
                    b.WidthMm = Math.Max(2.0, b.WidthMm * sf);
                }
            }
        }

        private static void PlaceRowSlots(
            List<RowBox> boxes,
            double centerYMm,
            double usableLeftMm,
            double usableWidthMm,
            double hGap,
            List<ViewportSlotDto> target)
        {
            // The row is centred in the usable width. A row wider than that starts at the left
            // edge and runs past the right side. With a usable width of 631 and a 400 mm row, the
            // first box starts at 15 + 115.5 = 130.5.
            double totalW = SumWidths(boxes) + Math.Max(0, boxes.Count - 1) * hGap;
            double currX = usableLeftMm + Math.Max(0.0, (usableWidthMm - totalW) * 0.5);
            double yRounded = Math.Round(centerYMm, 4);
            // All boxes in a row share one rounded centre height. Feet come from the rounded mm
            // value so both units agree.
            double cyFtRounded = Math.Round(yRounded / MmPerFoot, 6);

            foreach (var b in boxes)
            {
                double bw = Math.Round(b.WidthMm, 4);
                double bh = Math.Round(b.HeightMm, 4);

                double centerX = Math.Round(currX + (bw * 0.5), 4);
                double cxFtRounded = Math.Round(centerX / MmPerFoot, 6);

                target.Add(new ViewportSlotDto
                {
                    SlotKey = b.SlotKey,
                    ViewTitle = b.ViewTitle,
                    CenterXMm = centerX,
                    CenterYMm = yRounded,
                    BoxWidthMm = bw,
                    BoxHeightMm = bh,
                    CenterXFt = cxFtRounded,
                    CenterYFt = cyFtRounded
                });
                // The next box starts after this box's rounded width plus the gap, the same gap
                // used in measuring.
                currX += bw + hGap;
            }
        }

        /// <summary>
        /// An empty row has a total width of 0.
        /// </summary>
        private static double SumWidths(List<RowBox> boxes)
        {
            double w = 0;
            foreach (var b in boxes) w += b.WidthMm;
            return w;
        }

        /// <summary>
        /// An empty row has a height of 0, so a missing row adds no height to the layout totals.
        /// </summary>
        private static double MaxHeight(List<RowBox> boxes)
        {
            double h = 0;
            foreach (var b in boxes) if (b.HeightMm > h) h = b.HeightMm;
            return h;
        }

        /// <summary>
        /// Tokens are replaced one after another, so text inserted by an earlier token is scanned
        /// by later ones. A room name containing "{ViewKind}" is therefore replaced as well.
        /// Unknown tokens stay in the text literally.
        /// </summary>
        private static string ReplaceTemplateTokens(string template, RoomBookCandidate room, string viewKind)
        {
            string r = template ?? string.Empty;
            r = ReplaceIgnoreCase(r, "{RoomNumber}", room.RoomNumber ?? string.Empty);
            r = ReplaceIgnoreCase(r, "{RoomName}", room.RoomName ?? string.Empty);
            r = ReplaceIgnoreCase(r, "{LevelName}", room.LevelName ?? string.Empty);
            r = ReplaceIgnoreCase(r, "{Department}", room.Department ?? string.Empty);
            r = ReplaceIgnoreCase(r, "{ViewKind}", viewKind ?? string.Empty);
            return r;
        }

        /// <summary>
        /// Replaces non-overlapping matches from left to right. The search resumes after each match
        /// in the source, so replacement text is never rescanned within one call.
        /// </summary>
        private static string ReplaceIgnoreCase(string source, string token, string replacement)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(token)) return source;

            int idx = source.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return source;

            var sb = new StringBuilder(source.Length);
            int start = 0;
            while (idx >= 0)
            {
                sb.Append(source, start, idx - start);
                sb.Append(replacement);
                start = idx + token.Length;
                idx = source.IndexOf(token, start, StringComparison.OrdinalIgnoreCase);
            }
            sb.Append(source, start, source.Length - start);
            return sb.ToString();
        }

        private static string ValueOrDash(string value, bool upper)
        {
            string v = string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
            // The placeholder dash is returned as it is and never upper-cased.
            if (string.Equals(v, "-", StringComparison.Ordinal)) return v;
            return upper ? TurkishText.TrUpper(v) : v;
        }

        private static string NormalizeScope(string scope)
        {
            // Null means "all_rooms". Input is trimmed and lower-cased before the set lookup, and
            // unknown values also give "all_rooms".
            string key = (scope ?? "all_rooms").Trim().ToLowerInvariant();
            return ValidScopes.Contains(key) ? key : "all_rooms";
        }

        /// <summary>
        /// Numeric inputs are returned without range checks, so a long is clamped into the int
        /// range and a double is rounded, for example 49.6 to 50. Snapping to an allowed scale is
        /// left to NormalizeScale.
        /// </summary>
        public static int ParseScaleDenominator(object raw, int fallback = 50)
        {
            if (raw == null) return fallback;
            if (raw is int iv) return iv;
            if (raw is long lv) return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, lv));
            if (raw is double dv) return (int)Math.Round(dv);

            string s = (Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
            if (s.Length == 0) return fallback;

            int direct;
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out direct))
                return direct;

            // Ratio strings such as "1:50", "1/50" or ":50" give 50. A left part other than "1" or
            // empty, such as "2:50", or a right part of 0 or less falls back to the default.
            int sepIdx = s.IndexOfAny(new[] { ':', '/' });
            if (sepIdx >= 0 && sepIdx + 1 < s.Length)
            {
                string left = s.Substring(0, sepIdx).Trim();
                string right = s.Substring(sepIdx + 1).Trim();
                if (left == "1" || left.Length == 0)
                {
                    int parsed;
                    if (int.TryParse(right, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0)
                        return parsed;
                }
            }

            return fallback;
        }

        public static int NormalizeScale(int scale)
        {
            foreach (var s in ValidScales)
            {
                if (scale == s) return s;
            }
            // Values that are not allowed are snapped by range: 12 becomes 10, 16 becomes 20, 30
            // becomes 25, 60 becomes 50, and 80 or more becomes 100. Zero and negatives become 10.
            if (scale <= 15) return 10;
            if (scale <= 22) return 20;
            if (scale <= 37) return 25;
            if (scale <= 75) return 50;
            return 100;
        }

        /// <summary>
        /// Returns directions in N, E, S, W order whatever the input order. Duplicates are
        /// collapsed and unknown values dropped, so ["w","n","W","x"] gives ["N","W"]. Null input
        /// means all four, but non-null input with nothing valid gives an empty list.
        /// </summary>
        public static List<string> NormalizeDirections(IEnumerable<string> directions)
        {
            var result = new List<string>();
            if (directions != null)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var raw in directions)
                {
                    string d = (raw ?? string.Empty).Trim().ToUpperInvariant();
                    if (string.IsNullOrEmpty(d)) continue;
                    seen.Add(d);
                }
                foreach (var canon in ValidDirections)
                {
                    if (seen.Contains(canon))
                        result.Add(canon);
                }
            }

            if (result.Count == 0 && directions == null)
                result.AddRange(ValidDirections);

            return result;
        }

        /// <summary>
        /// These keys are what SlotOrder, SlotOverrides and SwapSlots use for elevation boxes.
        /// </summary>
        private static string DirectionSlotKey(string dir) => "ELEV_" + dir.ToUpperInvariant();

        private static string DirectionDisplayTitle(string dir)
        {
            switch (dir.ToUpperInvariant())
            {
                case "N": return "KUZEY GÖRÜNÜŞ";
                case "E": return "DOĞU GÖRÜNÜŞ";
                case "S": return "GÜNEY GÖRÜNÜŞ";
                case "W": return "BATI GÖRÜNÜŞ";
                default: return "GÖRÜNÜŞ";
            }
        }

        /// <summary>
        /// Tries the set's own fast lookup first, then scans every entry ignoring case. Matches are
        /// therefore found even in case-sensitive sets, at the cost of a full pass on each miss.
        /// </summary>
        private static bool SetContainsIgnoreCase(ISet<string> set, string candidate)
        {
            if (set.Contains(candidate)) return true;
            foreach (var existing in set)
            {
                if (string.Equals(existing, candidate, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static bool IsSha256Hex(string value)
        {
            // Accepts exactly 64 hex characters of either case, which is the form
            // ComputeRoomFingerprint produces. The caller passes an already trimmed, non-null
            // string.
            if (value.Length != 64) return false;
            foreach (char c in value)
            {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        private static string ExtractTrailingDigits(string fullNumber, string prefix)
        {
            // Strips the same sanitized, space-free prefix that BuildUniqueSheetNumber adds. If
            // the number doesn't start with it, the whole string is returned, and the caller's
            // integer parse decides what happens next.
            string prefixClean = SanitizeRevitName(prefix, turkishUpper: false).Replace(" ", string.Empty);
            if (!string.IsNullOrEmpty(prefixClean) && fullNumber.StartsWith(prefixClean, StringComparison.OrdinalIgnoreCase))
            {
                return fullNumber.Substring(prefixClean.Length);
            }
            return fullNumber;
        }

        private static double Clamp(double value, double min, double max)
        {
            // NaN and infinities go to the lower limit, not the upper one. NaN crop margins
            // therefore become 50 mm and NaN normalized positions become 0.
            if (double.IsNaN(value) || double.IsInfinity(value)) return min;
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Exact lookups through the dictionary's comparer come first, in the order of the given
        /// spellings. A case-insensitive scan follows. A key found with a null value returns null,
        /// and callers treat that as missing.
        /// </summary>
        private static object GetRawValue(IDictionary<string, object> dict, params string[] keys)
        {
            foreach (var k in keys)
            {
                object v;
                if (dict.TryGetValue(k, out v)) return v;
            }
            foreach (var kv in dict)
            {
                foreach (var k in keys)
                {
                    if (string.Equals(kv.Key, k, StringComparison.OrdinalIgnoreCase))
                        return kv.Value;
                }
            }
            return null;
        }

        private static string GetStringValue(IDictionary<string, object> dict, params string[] keys)
        {
            var raw = GetRawValue(dict, keys);
            return raw == null ? null : Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Integers count as true when they are not zero. Strings accept true/1/yes/evet and
        /// false/0/no/hayir in any case, and anything else, such as "2", keeps the fallback.
        /// </summary>
        private static bool GetBoolValue(IDictionary<string, object> dict, bool fallback, params string[] keys)
        {
            var raw = GetRawValue(dict, keys);
            if (raw == null) return fallback;
            if (raw is bool bv) return bv;
            if (raw is int iv) return iv != 0;
            if (raw is long lv) return lv != 0L;
            string s = (Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty).Trim().ToLowerInvariant();
            if (s == "true" || s == "1" || s == "yes" || s == "evet") return true;
            if (s == "false" || s == "0" || s == "no" || s == "hayir") return false;
            return fallback;
        }

        private static int GetIntValue(IDictionary<string, object> dict, int fallback, params string[] keys)
        {
            var raw = GetRawValue(dict, keys);
            if (raw == null) return fallback;
            if (raw is int iv) return iv;
            if (raw is long lv) return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, lv));
            // Doubles are rounded with Math.Round's default to-even rule, so 2.5 becomes 2 and 3.5
            // becomes 4.
            if (raw is double dv) return (int)Math.Round(dv);

            int parsed;
            string s = (Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        private static double GetDoubleValue(IDictionary<string, object> dict, double fallback, params string[] keys)
        {
            var raw = GetRawValue(dict, keys);
            if (raw == null) return fallback;
            if (raw is double dv) return dv;
            if (raw is float fv) return fv;
            if (raw is int iv) return iv;
            if (raw is long lv) return lv;

            double parsed;
            // Commas become dots so "12,5" parses as 12.5. A value with both separators, such as
            // "1,234.5", fails and keeps the fallback.
            string s = (Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty).Trim().Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Like GetDoubleValue, but NaN marks a value that is missing or unparsable. Slot overrides
        /// rely on that to tell which axes were given.
        /// </summary>
        internal static double GetDoubleOrNaN(IDictionary<string, object> dict, params string[] keys)
        {
            var raw = GetRawValue(dict, keys);
            if (raw == null) return double.NaN;
            if (raw is double dv) return dv;
            if (raw is float fv) return fv;
            if (raw is int iv) return iv;
            if (raw is long lv) return lv;

            double parsed;
            string s = (Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty).Trim().Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : double.NaN;
        }

        /// <summary>
        /// Accepts one value or any non-string sequence. Items that are not positive integers are
        /// dropped silently, so the result may be shorter than the input.
        /// </summary>
        private static List<long> ParseLongList(object raw)
        {
            var result = new List<long>();
            if (raw == null) return result;
            if (raw is System.Collections.IEnumerable enumerable && !(raw is string))
            {
                foreach (var item in enumerable)
                {
                    long id;
                    if (TryParsePositiveInt64(item, out id))
                        result.Add(id);
                }
            }
            else
            {
                long id;
                if (TryParsePositiveInt64(raw, out id))
                    result.Add(id);
            }
            return result;
        }

        private static bool TryParsePositiveInt64(object value, out long id)
        {
            id = 0;
            if (value == null) return false;
            // id may hold a non-positive value on return, but the result is false, so callers must
            // check the return value.
            if (value is long lv) { id = lv; return id > 0; }
            if (value is int iv) { id = iv; return id > 0; }
            if (value is string s)
            {
                if (long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    return id > 0;
                return false;
            }
            return long.TryParse(
                (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Trim(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out id) && id > 0;
        }

        /// <summary>
        /// A single string is split on commas, semicolons and line breaks, so "N, E;S" gives
        /// ["N","E","S"]. Items of a sequence are converted to text but not split further. Blank
        /// entries are dropped in both cases.
        /// </summary>
        private static List<string> ParseStringList(object raw)
        {
            var result = new List<string>();
            if (raw == null) return result;

            if (raw is string single)
            {
                var parts = single.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var p in parts)
                {
                    string t = p.Trim();
                    if (!string.IsNullOrEmpty(t)) result.Add(t);
                }
                return result;
            }

            if (raw is System.Collections.IEnumerable list)
            {
                foreach (var item in list)
                {
                    string t = (Convert.ToString(item, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                    if (!string.IsNullOrEmpty(t)) result.Add(t);
                }
            }

            return result;
        }

        public static long SelectPreferredElevationTypeId(
            IEnumerable<ElevationTypeCandidateDto> candidates,
            string requestedName = null)
        {
            var ordered = OrderElevationTypeIds(candidates, requestedName);
            // -1 means no usable candidate; otherwise the highest-scoring id is returned.
            return ordered.Count > 0 ? ordered[0] : -1L;
        }

        public static List<long> OrderElevationTypeIds(
            IEnumerable<ElevationTypeCandidateDto> candidates,
            string requestedName = null)
        {
            // Ranks ids from highest score to lowest, with ties kept in input order. Null entries,
            // non-positive ids and repeated ids are dropped, and only kept candidates use up an
            // index.
            if (candidates == null) return new List<long>();
            string needle = TurkishText.TrAsciiFold(requestedName ?? string.Empty).Trim();

            var ranked = new List<(long Id, int Score, int OriginalIndex)>();
            var seenIds = new HashSet<long>();
            int idx = 0;
            foreach (var c in candidates)
            {
                if (c == null || c.Id <= 0 || !seenIds.Add(c.Id)) continue;
                int score = ScoreElevationTypeCandidate(c.Name, c.TagName, needle);
                ranked.Add((c.Id, score, idx++));
            }

            ranked.Sort((a, b) =>
            {
                int cmp = b.Score.CompareTo(a.Score);
                return cmp != 0 ? cmp : a.OriginalIndex.CompareTo(b.OriginalIndex);
            });

            var ordered = new List<long>(ranked.Count);
            foreach (var item in ranked)
                ordered.Add(item.Id);
            return ordered;
        }

        /// <summary>
        /// The requested name dominates: an exact match adds 2000 and a substring match adds 1000.
        /// Interior hints add 120, a tag adds 35 unless it looks single (then -80), and exterior
        /// hints subtract 60. A name containing the request with an interior hint and a normal tag
        /// scores 1000 + 120 + 35 = 1155.
        /// </summary>
        private static int ScoreElevationTypeCandidate(string name, string tagName, string needleAscii)
        {
            int score = 0;
            string foldedName = TurkishText.TrAsciiFold(name ?? string.Empty).Trim();
            string foldedTag = TurkishText.TrAsciiFold(tagName ?? string.Empty).Trim();

            if (!string.IsNullOrEmpty(needleAscii))
            {
                if (string.Equals(foldedName, needleAscii, StringComparison.OrdinalIgnoreCase))
                    score += 2000;
                else if (foldedName.IndexOf(needleAscii, StringComparison.OrdinalIgnoreCase) >= 0)
                    score += 1000;
            }

            // Short words are checked as whole tokens, so "ic" and "dis" don't match inside longer
            // words, while the longer phrases are matched as substrings.
            if (ContainsAnySubstring(foldedName, "interior", "mahal", "room", "ic cephe", "ic mekan") ||
                ContainsToken(foldedName, "ic"))
            {
                score += 120;
            }

            if (!string.IsNullOrEmpty(foldedTag))
            {
                if (ContainsAnySubstring(foldedTag, "single") || ContainsToken(foldedTag, "tek"))
                    score -= 80;
                else
                    score += 35;
            }

            if (ContainsAnySubstring(foldedName, "building", "exterior", "dis cephe") ||
                ContainsToken(foldedName, "dis"))
            {
                score -= 60;
            }

            return score;
        }

        /// <summary>
        /// Returns false for null or empty text, so missing names never gain or lose points here.
        /// </summary>
        private static bool ContainsAnySubstring(string haystack, params string[] needles)
        {
            if (string.IsNullOrEmpty(haystack)) return false;
            foreach (var n in needles)
            {
                if (haystack.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches only a whole token, ignoring case, after splitting on non-alphanumeric runs.
        /// </summary>
        private static bool ContainsToken(string text, string expectedToken)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var part in NonAlphaNumRegex.Split(text))
            {
                if (string.Equals(part, expectedToken, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Chooses marker indices for elevations. When a marker holds four or more views, indices
        /// 0..3 are used, each only if available. Otherwise one marker per direction is used, and
        /// only when index 0 is available. Null availability means every index is available.
        /// </summary>
        public static ElevationMarkerSlotPlanDto PlanElevationMarkerSlots(
            int maximumViewCount,
            IReadOnlyList<bool> indexAvailability,
            IEnumerable<string> requestedDirections)
        {
            var dto = new ElevationMarkerSlotPlanDto();
            var dirList = NormalizeDirections(requestedDirections);
            // No directions or no view capacity gives an empty plan. Null requested directions
            // normalize to all four, so they still produce a plan.
            if (dirList.Count == 0 || maximumViewCount <= 0) return dto;

            if (maximumViewCount >= 4)
            {
                int n = Math.Min(4, maximumViewCount);
                for (int i = 0; i < n; i++)
                {
                    // The chosen indices depend only on availability, not on which directions were
                    // requested, and an index past the end of the availability list counts as
                    // unavailable.
                    bool available = indexAvailability == null ||
                                     (i < indexAvailability.Count && indexAvailability[i]);
                    if (available)
                        dto.MultiMarkerIndices.Add(i);
                }
                dto.UseSingleMarkerPerDirection = false;
            }
            else
            {
                // A marker with fewer than four views gets every requested direction as its own
                // single marker, provided its first index is free.
                bool slot0Available = indexAvailability == null ||
                                      (indexAvailability.Count > 0 && indexAvailability[0]);
                if (slot0Available)
                {
                    dto.UseSingleMarkerPerDirection = true;
                    dto.SingleMarkerDirections.AddRange(dirList);
                }
            }
            return dto;
        }
    }
}
