/*
 * Matches rooms against each other and reports on their finish parameters and ratings, working on
 * loosely typed string-keyed dictionaries. ProposeRoomParameterSyncPlan takes rooms that carry all
 * four finish values as archetypes, scores each room missing some finishes against them with
 * ComputeRoomSimilarityScore, and proposes which finishes to copy from the best match.
 * AdaptPlanForDisplay adds display aliases to that plan, and ExportRoomSyncCsvRows reads those
 * aliases to build CSV rows, so the three must be called in that order. The remaining methods are
 * independent: criteria scoring and best-source picking, program-bucket classification with
 * default finish presets, per-department finish templates, geometry and finish anomaly checks, a
 * wall-to-opening fire and acoustic audit, an SVG gauge, and a dry-run tally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Veltavex.Tools.RoomParameterSynchronizer
{
    public static class RoomParameterSynchronizerRules
    {
        /// <summary>
        /// Every finish lookup, completeness test and template column iterates this array in this
        /// order; a room counts as complete only when it yields a value for all four keys.
        /// </summary>
        public static readonly string[] FinishParameterKeys = { "Floor Finish", "Wall Finish", "Base Finish", "Ceiling Finish" };
        /// <summary>
        /// Matches a standalone digit run with at most one trailing lowercase letter, such as "101"
        /// or "101b", so room numbers drop out of name tokens; it expects text already lowercased.
        /// </summary>
        private static readonly Regex StandaloneRoomDigitsRe = new Regex(@"\b\d+[a-z]?\b", RegexOptions.Compiled);
        /// <summary>
        /// Any character outside ASCII lowercase letters and digits acts as a separator, so
        /// punctuation, spaces and non-ASCII letters all split tokens.
        /// </summary>
        private static readonly Regex TokenSplitRe = new Regex(@"[^a-z0-9]+", RegexOptions.Compiled);

        /// <summary>
        /// Null becomes an empty string before conversion, and the result is trimmed, so callers
        /// can test Length == 0 for missing values.
        /// </summary>
        private static string SafeText(object value) => Shared.Core.TurkishText.ToUnicode(value ?? string.Empty, true).Trim();

        /// <summary>
        /// Unlike PlannerDouble, this never throws: bools, null, NaN, infinities and unparsable
        /// text all yield the fallback, and a comma is treated as a decimal point, so "12,5" gives
        /// 12.5 while "1,234.5" becomes "1.234.5" and gives the fallback.
        /// </summary>
        private static double SafeDouble(object value, double fallback = 0.0)
        {
            if (value == null || value is bool) return fallback;
            if (value is double d) return (double.IsNaN(d) || double.IsInfinity(d)) ? fallback : d;
            if (value is float f) return (float.IsNaN(f) || float.IsInfinity(f)) ? fallback : f;
            if (value is int || value is long || value is short || value is byte || value is decimal) return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            string s = SafeText(value).Replace(',', '.');
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double res))
                return (double.IsNaN(res) || double.IsInfinity(res)) ? fallback : res;
            return fallback;
        }

        /// <summary>
        /// Returns null both when the dictionary is null and when the key is absent, so callers
        /// cannot tell the two apart.
        /// </summary>
        private static object GetDictVal(IDictionary<string, object> dict, string key)
        {
            if (dict != null && dict.TryGetValue(key, out object val)) return val;
            return null;
        }
        /// <summary>Normalizes room names into a token bag for Jaccard similarity.</summary>
        public static List<string> NormalizeNameTokens(string name)
        {
            // Lowercasing happens before the digit regex because that pattern only accepts a
            // lowercase suffix letter; for example "Office 101B - North" becomes "office 101b -
            // north", then "office   - north", and splits into ["office", "north"].
            string trimmed = PlannerLower(SafeText(name));
            string collapsed = StandaloneRoomDigitsRe.Replace(trimmed, " ");
            // Splitting can produce empty strings and single letters; the length filter drops
            // them, and Distinct keeps the first occurrence so the list acts as a set.
            return TokenSplitRe.Split(collapsed).Where(t => t.Length >= 2).Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>Computes best-match similarity between two room records.</summary>
        public static double ComputeRoomSimilarityScore(IDictionary<string, object> sourceRoom, IDictionary<string, object> candidateRoom)
        {
            // Name similarity is Jaccard overlap: shared tokens divided by all distinct tokens, so
            // {office, north} against {office, south} gives 1/3.
            HashSet<string> srcTokens = new HashSet<string>(NormalizeNameTokens(SafeText(GetDictVal(sourceRoom, "room_name"))), StringComparer.Ordinal);
            HashSet<string> candTokens = new HashSet<string>(NormalizeNameTokens(SafeText(GetDictVal(candidateRoom, "room_name"))), StringComparer.Ordinal);
            // If either name yields no tokens, for example a name made only of digits, the name
            // score is 0 rather than a division by zero.
            double nameScore = (srcTokens.Count > 0 && candTokens.Count > 0)
                ? (double)srcTokens.Intersect(candTokens).Count() / srcTokens.Union(candTokens).Count()
                : 0.0;
            string srcDept = PlannerLower(SafeText(GetDictVal(sourceRoom, "department")));
            string candDept = PlannerLower(SafeText(GetDictVal(candidateRoom, "department")));
            // A department missing on either side scores a neutral 0.5; otherwise the departments
            // must match exactly after lowercasing to score 1.
            double deptScore = (srcDept.Length > 0 && candDept.Length > 0) ? (srcDept == candDept ? 1.0 : 0.0) : 0.5;
            double srcArea = 0.0, candArea = 0.0;
            // PlannerDouble throws on non-numeric text, so a failure on either room resets both
            // areas to 0, which makes the area score fall back to the neutral 0.5.
            try
            {
                srcArea = Math.Max(0.0, PlannerDouble(GetDictVal(sourceRoom, "area_sqft")));
                candArea = Math.Max(0.0, PlannerDouble(GetDictVal(candidateRoom, "area_sqft")));
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { srcArea = candArea = 0.0; }
            // Area score is one minus the relative difference, for example 200 against 250 gives 1
            // - 50/250 = 0.8; a zero or missing area on either side gives 0.5.
            double areaScore = (srcArea > 0 && candArea > 0) ? Math.Max(0.0, 1.0 - Math.Abs(srcArea - candArea) / Math.Max(srcArea, candArea)) : 0.5;
            // Weights are 0.6 name, 0.25 department and 0.15 area; with the numbers above,
            // 0.6·0.333 + 0.25·1 + 0.15·0.8 = 0.57, clamped to [0, 1] and passed to PyText.Round
            // with 3 digits.
            return Shared.Core.PyText.Round(Math.Max(0.0, Math.Min(1.0, nameScore * 0.6 + deptScore * 0.25 + areaScore * 0.15)), 3);
        }

        private static string PlannerLower(string value) => value.Replace('İ', 'I').ToLowerInvariant();

        private static double PlannerDouble(object value)
        {
            if (value == null || (value is string s && s.Length == 0)) return 0.0;
            return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each enabled criterion adds one point to the maximum and up to one point to the score,
        /// and the result is their ratio; for example level matching, type mismatching and area off
        /// by 2 with tolerance 5 gives (1 + 0 + 0.6) / 3 ≈ 0.533.
        /// </summary>
        public static double CalculateCriteriaSimilarity(
            string sourceContextKey,
            string targetContextKey,
            long sourceLevelId,
            long targetLevelId,
            string sourceRoomType,
            string targetRoomType,
            double sourceAreaDisplay,
            double targetAreaDisplay,
            string sourceRoomName,
            string targetRoomName,
            bool useContextFilter,
            bool useLevelFilter,
            bool useTypeFilter,
            bool useAreaFilter,
            double areaTolerance,
            bool useNamePattern,
            string namePattern)
        {
            // The context filter acts as a hard gate rather than a scored criterion, and a
            // mismatch returns -1, a value outside the 0–1 range callers can test for; null keys
            // count as empty, so two null keys match.
            if (useContextFilter)
            {
                bool contextMatch = string.Equals(sourceContextKey ?? string.Empty, targetContextKey ?? string.Empty, StringComparison.Ordinal);
                if (!contextMatch)
                {
                    return -1.0;
                }
            }

            double score = 0.0;
            double maxPossibleScore = 0.0;

            // 1. Level ID criterion
            if (useLevelFilter)
            {
                maxPossibleScore += 1.0;
                // A level id of zero or below never scores, even when both sides are equal.
                if (sourceLevelId > 0 && sourceLevelId == targetLevelId)
                {
                    score += 1.0;
                }
            }

            // 2. Room type criterion
            if (useTypeFilter)
            {
                maxPossibleScore += 1.0;
                // An empty or null source type never scores, so two untyped rooms do not count as
                // matching.
                if (!string.IsNullOrEmpty(sourceRoomType) && string.Equals(sourceRoomType, targetRoomType, StringComparison.Ordinal))
                {
                    score += 1.0;
                }
            }

            // 3. Area tolerance criterion
            if (useAreaFilter)
            {
                maxPossibleScore += 1.0;
                double diff = Math.Abs(sourceAreaDisplay - targetAreaDisplay);
                // With zero tolerance the areas must agree within 0.0001 for full credit;
                // otherwise credit falls linearly from 1 at equal areas to 0 at the tolerance, and
                // a negative tolerance never gives credit.
                if (areaTolerance == 0.0)
                {
                    if (diff <= 0.0001) score += 1.0;
                }
                else if (diff <= areaTolerance)
                {
                    score += Math.Max(0.0, 1.0 - (diff / areaTolerance));
                }
            }

            // 4. Name pattern criterion
            if (useNamePattern && !string.IsNullOrEmpty(namePattern))
            {
                // This criterion counts toward the maximum only when a non-empty pattern is
                // supplied; an invalid pattern still counts but adds nothing.
                maxPossibleScore += 1.0;
                // Pattern and room name are both folded for Turkish letters before matching.
                try
                {
                    string normalizedPattern = Shared.Core.TurkishText.TrFold(namePattern);
                    if (Regex.IsMatch(Shared.Core.TurkishText.TrFold(targetRoomName ?? string.Empty), normalizedPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    {
                        score += 1.0;
                    }
                }
                catch (ArgumentException)
                {
                    // Invalid regex, skip score
                }
            }

            // With no criteria enabled the result is 1.0, so every candidate passing the context
            // gate scores as a full match.
            return maxPossibleScore > 0 ? (score / maxPossibleScore) : 1.0;
        }

        /// <summary>
        /// Returns the index of the single highest score when it reaches the threshold; otherwise
        /// index -1 with the best score clamped at 0, and the ambiguous flag is set only for a tie
        /// at or above the threshold.
        /// </summary>
        public static (int index, double score, bool ambiguous) EvaluateBestSourceByScore(IReadOnlyList<double> sourceScores, double similarityThreshold)
        {
            if (sourceScores == null || sourceScores.Count == 0)
            {
                return (-1, 0.0, false);
            }

            int bestIndex = -1;
            double bestScore = -1.0;
            bool tie = false;
            for (int i = 0; i < sourceScores.Count; i++)
            {
                double score = sourceScores[i];
                // Scores within 1e-9 are treated as equal; a strictly higher later score clears an
                // earlier tie, so [0.9, 0.9, 0.95] has no tie while [0.7, 0.9, 0.9] does.
                if (score > bestScore + 1e-9)
                {
                    bestIndex = i;
                    bestScore = score;
                    tie = false;
                }
                else if (Math.Abs(score - bestScore) <= 1e-9)
                {
                    tie = true;
                }
            }

            // With threshold 0.6, [0.7, 0.9, 0.9] gives (-1, 0.9, true) and [0.5] gives (-1, 0.5,
            // false), so a tie at a low score is not reported as ambiguous.
            bool ambiguous = (bestIndex < 0 || bestScore < similarityThreshold) || tie;
            if (ambiguous)
            {
                return (-1, Math.Max(0.0, bestScore), tie && bestScore >= similarityThreshold);
            }

            return (bestIndex, bestScore, false);
        }

        public static Dictionary<string, string> ExtractFinishes(IDictionary<string, object> room)
        {
            // A nested "finishes" dictionary takes priority per key; a top-level entry with the
            // same key is used only when the nested one is missing or lacks that key.
            System.Collections.IDictionary finishes = GetDictVal(room, "finishes") as System.Collections.IDictionary;
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string key in FinishParameterKeys)
            {
                // When the nested dictionary has the key with a blank value, the top-level key is
                // not consulted, so that finish counts as missing.
                string value = SafeText((finishes != null && finishes.Contains(key)) ? finishes[key] : GetDictVal(room, key));
                // Placeholder texts "none", "null" and "unassigned" are dropped in any letter
                // case, so a room holding them counts as missing those finishes.
                if (value.Length > 0 && value.ToLowerInvariant() != "none" && value.ToLowerInvariant() != "null" && value.ToLowerInvariant() != "unassigned")
                {
                    result[key] = value;
                }
            }
            return result;
        }

        public static List<Dictionary<string, object>> SelectArchetypeRooms(IEnumerable<IDictionary<string, object>> rooms)
        {
            // Only rooms yielding all four finishes qualify; each is copied into a new
            // ordinal-keyed dictionary, so the returned list does not share the caller's
            // dictionary objects, though values are the same references.
            return (rooms ?? Array.Empty<IDictionary<string, object>>())
                .Where(r => r != null && ExtractFinishes(r).Count == FinishParameterKeys.Length)
                .Select(r => new System.Collections.Generic.Dictionary<string, object>(r, StringComparer.Ordinal))
                .ToList();
        }


        internal static object GetRoomIdentifier(IDictionary<string, object> room)
        {
            // A "room_id" key is used whenever present, even with a null value; "element_id" is
            // read only when "room_id" is absent, and the room itself must not be null.
            return room.TryGetValue("room_id", out var val) ? val : GetDictVal(room, "element_id");
        }

        public static Dictionary<string, object> ProposeRoomParameterSyncPlan(
            IEnumerable<IDictionary<string, object>> rooms,
            double minConfidence = 0.55)
        {
            // NaN forces the strictest threshold of 1.0, an exact 0 means the 0.55 default, and
            // anything else is clamped to [0.1, 1], so 0.05 becomes 0.1 and 1.4 becomes 1.0.
            double threshold = double.IsNaN(minConfidence) ? 1.0 : Math.Max(0.1, Math.Min(1.0, minConfidence == 0.0 ? 0.55 : minConfidence));
            List<IDictionary<string, object>> allRooms = (rooms ?? Array.Empty<IDictionary<string, object>>()).Where(r => r != null).ToList();
            var archetypes = SelectArchetypeRooms(allRooms);
            var matches = new List<Dictionary<string, object>>();
            var unmatchedIds = new List<object>();

            foreach (var room in allRooms)
            {
                object targetId = GetRoomIdentifier(room);
                // Rooms without an identifier are neither matched nor listed as unmatched, so they
                // appear only in total_rooms.
                if (targetId == null) continue;
                var existingFinishes = ExtractFinishes(room);
                List<string> missingKeys = FinishParameterKeys.Where(k => !existingFinishes.ContainsKey(k)).ToList();
                // Complete rooms are skipped as targets; these are exactly the archetypes, so only
                // incomplete rooms receive proposals.
                if (missingKeys.Count == 0) continue;

                Dictionary<string, object> bestSource = null;
                double bestScore = -1.0;
                foreach (var src in archetypes)
                {
                    // Identifiers are compared as trimmed text so a room is never matched against
                    // itself even when its id is stored with a different type.
                    if (SafeText(GetRoomIdentifier(src)) == SafeText(targetId)) continue;
                    double score = ComputeRoomSimilarityScore(src, room);
                    // Strict comparison keeps the earliest archetype in list order when scores
                    // tie.
                    if (score > bestScore)
                    {
                        bestSource = src;
                        bestScore = score;
                    }
                }

                // Rooms with no archetype or whose best score is below the threshold are reported
                // by id in unmatched_room_ids.
                if (bestSource == null || bestScore < threshold)
                {
                    unmatchedIds.Add(targetId);
                    continue;
                }

                var sourceFinishes = ExtractFinishes(bestSource);
                // Only the keys this room is missing are copied, with values taken from the
                // archetype's cleaned finishes, so existing target values are never overwritten by
                // the plan.
                var parametersToCopy = missingKeys.Where(k => sourceFinishes.ContainsKey(k)).ToDictionary(k => k, k => sourceFinishes[k], StringComparer.Ordinal);
                if (parametersToCopy.Count == 0)
                {
                    unmatchedIds.Add(targetId);
                    continue;
                }

                string targetLabel = Shared.Core.TurkishText.ToUnicode(GetDictVal(room, "room_name") ?? "", true);
                string sourceLabel = Shared.Core.TurkishText.ToUnicode(GetDictVal(bestSource, "room_name") ?? "", true);
                // Blank room names fall back to "Room " plus the identifier so every proposal has
                // a readable label.
                matches.Add(new Dictionary<string, object> {
                    ["target_room_id"] = targetId,
                    ["target_room_name"] = targetLabel.Length > 0 ? targetLabel : "Room " + SafeText(targetId),
                    ["source_room_id"] = GetRoomIdentifier(bestSource),
                    ["source_room_name"] = sourceLabel.Length > 0 ? sourceLabel : "Room " + (GetDictVal(bestSource, "room_id") ?? "None"),
                    ["similarity"] = bestScore,
                    ["missing_keys"] = missingKeys,
                    ["parameters_to_copy"] = parametersToCopy
                });
            }

            // These key names are read directly by AdaptPlanForDisplay, which indexes them without
            // checks, so renaming any of them breaks that method.
            return new Dictionary<string, object>
            {
                ["total_rooms"] = allRooms.Count,
                ["archetype_count"] = archetypes.Count,
                ["matched_target_count"] = matches.Count,
                ["unmatched_target_count"] = unmatchedIds.Count,
                ["min_similarity"] = threshold,
                ["unmatched_room_ids"] = unmatchedIds,
                ["proposals"] = matches
            };
        }

        public static string ClassifyRoomProgramBucket(string roomName, string department = "")
        {
            // Name and department are joined and folded together, so a department word alone can
            // decide the bucket.
            string text = Shared.Core.TurkishText.TrFold(SafeText(roomName) + " " + SafeText(department));
            string[] wetWords = { "wc", "banyo", "wet", "toilet", "restroom", "lavabo", "dus", "mutfak", "kitchen", "pantry", "abdesthane" };
            // Buckets are tested in a fixed order and the first hit wins, so "Mutfak Koridoru"
            // lands in wet_core before circulation is checked; matching is by substring, so short
            // words such as "hol" or "ups" also hit inside longer words.
            if (wetWords.Any(w => text.Contains(w))) return "wet_core";
            string[] circulationWords = { "koridor", "corridor", "hol", "hall", "lobi", "lobby", "foyer", "giris", "merdiven", "stair", "sahanlik" };
            if (circulationWords.Any(w => text.Contains(w))) return "circulation";
            string[] technicalWords = { "teknik", "technical", "mekanik", "mechanical", "elektrik", "electrical", "pano", "server", "ups", "depo", "storage", "kazan", "siginak" };
            if (technicalWords.Any(w => text.Contains(w))) return "technical";
            string[] execWords = { "mudur", "director", "toplanti", "meeting", "konferans", "conference", "vip", "baskan", "board" };
            if (execWords.Any(w => text.Contains(w))) return "executive";
            string[] officeWords = { "ofis", "office", "calisma", "work", "open office", "acik ofis", "sekreter", "arsiv" };
            if (officeWords.Any(w => text.Contains(w))) return "office_work";
            return "general";
        }

        /// <summary>
        /// Keys match the bucket names returned by ClassifyRoomProgramBucket, and every preset
        /// holds one value for each of the four FinishParameterKeys.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, string>> DefaultFinishPresets = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal)
        {
            ["wet_core"] = new Dictionary<string, string>(StringComparer.Ordinal) {
                ["Floor Finish"] = "Ceramic Tile Non-Slip 30x30",
                ["Wall Finish"] = "Full-Height Glazed Ceramic Tile",
                ["Base Finish"] = "Ceramic Cove Base 100mm",
                ["Ceiling Finish"] = "Moisture-Resistant Gypsum Board"
            },
            ["circulation"] = new Dictionary<string, string>(StringComparer.Ordinal) {
                ["Floor Finish"] = "Natural Stone / Terrazzo 60x60",
                ["Wall Finish"] = "Washable Acrylic Paint on Plaster",
                ["Base Finish"] = "Natural Stone Skirting 100mm",
                ["Ceiling Finish"] = "Acoustic Baffle / Mineral Fiber 60x60"
            },
            ["office_work"] = new Dictionary<string, string>(StringComparer.Ordinal) {
                ["Floor Finish"] = "Acoustic Carpet Tile 50x50",
                ["Wall Finish"] = "Low-VOC Matte Emulsion Paint",
                ["Base Finish"] = "lacquered MDF Skirting 80mm",
                ["Ceiling Finish"] = "Acoustic Mineral Fiber Tile 60x60"
            },
            ["technical"] = new Dictionary<string, string>(StringComparer.Ordinal) {
                ["Floor Finish"] = "Epoxy Dust-Proof Coating",
                ["Wall Finish"] = "Fair-Faced Concrete / Anti-Dust Paint",
                ["Base Finish"] = "Epoxy Cove 100mm",
                ["Ceiling Finish"] = "Exposed Soffit / Unfinished"
            },
            ["executive"] = new Dictionary<string, string>(StringComparer.Ordinal) {
                ["Floor Finish"] = "Engineered Oak Parquet",
                ["Wall Finish"] = "Acoustic Wood Veneer & Matte Paint",
                ["Base Finish"] = "Solid Oak Skirting 100mm",
                ["Ceiling Finish"] = "Seamless Acoustic Plasterboard"
            },
            ["general"] = new Dictionary<string, string>(StringComparer.Ordinal) {
                ["Floor Finish"] = "Homogeneous Vinyl / Porcelain Tile",
                ["Wall Finish"] = "Satin Emulsion Paint on Gypsum Plaster",
                ["Base Finish"] = "PVC / Aluminium Skirting 80mm",
                ["Ceiling Finish"] = "Suspended Gypsum Board Ceiling"
            }
        };

        public static Dictionary<string, object> BuildDepartmentFinishMatrixTemplate(IEnumerable<IDictionary<string, object>> rooms = null)
        {
            // A sorted dictionary with ordinal comparison makes the template rows come out in a
            // stable department order.
            var deptGroups = new SortedDictionary<string, List<IDictionary<string, object>>>(StringComparer.Ordinal);
            if (rooms != null)
            {
                foreach (var r in rooms)
                {
                    if (r == null) continue;
                    string dept = SafeText(GetDictVal(r, "department"));
                    // Rooms with a blank department are grouped under the literal "UNASSIGNED"
                    // rather than dropped.
                    if (dept.Length == 0) dept = "UNASSIGNED";
                    if (!deptGroups.TryGetValue(dept, out List<IDictionary<string, object>> group)) deptGroups[dept] = group = new List<IDictionary<string, object>>();
                    group.Add(r);
                }
            }

            var templateRows = new List<Dictionary<string, object>>();
            foreach (var kvp in deptGroups)
            {
                var row = new Dictionary<string, object>(StringComparer.Ordinal) { ["department"] = kvp.Key, ["room_count"] = kvp.Value.Count };
                var finishesList = kvp.Value.Select(ExtractFinishes).ToList();
                foreach (string key in FinishParameterKeys)
                {
                    // Each column takes the most frequent value among the department's rooms, with
                    // ties going to the ordinally smallest; [Vinyl, Carpet, Vinyl] gives Vinyl,
                    // [Carpet, Vinyl] gives Carpet, and no values gives an empty string.
                    row[key] = finishesList.Where(f => f.ContainsKey(key)).Select(f => f[key])
                      .GroupBy(v => v, StringComparer.Ordinal).OrderByDescending(v => v.Count()).ThenBy(v => v.Key, StringComparer.Ordinal).FirstOrDefault()?.Key ?? string.Empty;
                }
                templateRows.Add(row);
            }

            // With null or empty input, department_count is 0 and the matrix is empty, while
            // finish_keys is still listed.
            return new Dictionary<string, object> {
                ["department_count"] = templateRows.Count,
                ["finish_keys"] = FinishParameterKeys.ToList(),
                ["matrix"] = templateRows
            };
        }

        /// <summary>
        /// The plan must come from ProposeRoomParameterSyncPlan: the indexers throw
        /// KeyNotFoundException when a key is missing, and the proposals cast needs a sequence of
        /// Dictionary&lt;string, object&gt;.
        /// </summary>
        public static Dictionary<string, object> AdaptPlanForDisplay(IDictionary<string, object> plan)
        {
            // The original plan entries are copied and the new alias keys are added next to them,
            // so both the old and new names are available to readers.
            return new Dictionary<string, object>(plan, StringComparer.Ordinal)
            {
                ["matched_proposal_count"] = plan["matched_target_count"],
                ["target_candidate_count"] = Convert.ToInt32(plan["matched_target_count"]) + Convert.ToInt32(plan["unmatched_target_count"]),
                ["proposals"] = ((IEnumerable<Dictionary<string, object>>)plan["proposals"]).Select(p => new Dictionary<string, object>(p)
                {
                    ["target_id"] = p["target_room_id"],
                    ["source_id"] = p["source_room_id"],
                    ["target_name"] = p["target_room_name"],
                    ["source_name"] = p["source_room_name"],
                    ["confidence_score"] = p["similarity"],
                    ["confidence_pct"] = Convert.ToDouble(p["similarity"]) * 100.0,
                    ["proposed_parameters"] = p["parameters_to_copy"]
                }).ToList()
            };
        }

        /// <summary>
        /// Reads a different room shape from the sync plan: "id", "number", "name", "area_sqm",
        /// "perimeter_m" and a nested "parameters" dictionary, and it reads finishes only from that
        /// nested dictionary.
        /// </summary>
        public static List<Dictionary<string, object>> DetectRoomDepartmentAndFinishAnomalies(IEnumerable<IDictionary<string, object>> rooms, double minAreaSqm = 1.5, double aspectRatioLimit = 6.0)
        {
            var anomalies = new List<Dictionary<string, object>>();
            if (rooms == null) return anomalies;
            foreach (var room in rooms)
            {
                if (room == null) continue;
                string id = SafeText(GetDictVal(room, "id"));
                string num = SafeText(GetDictVal(room, "number"));
                string name = SafeText(GetDictVal(room, "name"));
                string dept = SafeText(GetDictVal(room, "department"));
                double area = SafeDouble(GetDictVal(room, "area_sqm"), 0.0);
                double perimeter = SafeDouble(GetDictVal(room, "perimeter_m"), 0.0);
                var prms = GetDictVal(room, "parameters") as IDictionary<string, object> ?? new Dictionary<string, object>(StringComparer.Ordinal);

                var reasons = new List<string>();
                // Area of 0.01 m² or less counts as unplaced; a positive area below minAreaSqm is
                // flagged as a micro room with its value.
                if (area <= 0.01) reasons.Add("UNPLACED_OR_ZERO_AREA");
                else if (area < minAreaSqm) reasons.Add($"MICRO_ROOM_AREA ({area:F2} m²)");

                if (area > 0.10 && perimeter > 0.10)
                {
                    // Perimeter squared over 16 times area equals 1 for a square; a 1 m by 10 m
                    // room gives 22²/160 = 3.0, while 1 m by 25 m gives 52²/400 = 6.76 and exceeds
                    // the default limit of 6.
                    double shapeRatio = perimeter * perimeter / (16.0 * area);
                    if (shapeRatio > aspectRatioLimit) reasons.Add($"SLIVER_OR_HIGH_ASPECT ({shapeRatio:F1}x)");
                }
                if (string.IsNullOrEmpty(dept)) reasons.Add("MISSING_DEPARTMENT");

                // A finish counts as missing when the key is absent or its text is blank after
                // trimming; unlike ExtractFinishes, placeholder words such as "none" count as
                // present.
                var missingFinishes = FinishParameterKeys.Where(k => !prms.TryGetValue(k, out var val) || string.IsNullOrEmpty(SafeText(val))).ToList();
                if (missingFinishes.Count == FinishParameterKeys.Length) reasons.Add("ALL_FINISHES_EMPTY");
                else if (missingFinishes.Count > 0) reasons.Add("PARTIAL_FINISHES_EMPTY (" + string.Join(", ", missingFinishes) + ")");

                if (reasons.Count > 0)
                {
                    anomalies.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["room_id"] = id,
                        ["room_number"] = num,
                        ["room_name"] = name,
                        ["department"] = string.IsNullOrEmpty(dept) ? "-" : dept,
                        ["area_sqm"] = Math.Round(area, 2, MidpointRounding.AwayFromZero),
                        ["severity"] = (reasons.Contains("UNPLACED_OR_ZERO_AREA") || reasons.Contains("ALL_FINISHES_EMPTY")) ? "WARNING" : "INFO",
                        ["anomaly_codes"] = string.Join(" | ", reasons)
                    });
                }
            }
            return anomalies;
        }


        /// <summary>
        /// Takes the first run of digits anywhere in the text, so "EI 60" gives 60 and
        /// "REI120/EI60" gives 120; no digits or a number too large for int gives 0, which callers
        /// treat as unrated.
        /// </summary>
        private static int ParseNumericRating(object text)
        {
            string s = SafeText(text);
            if (string.IsNullOrEmpty(s)) return 0;
            Match m = Regex.Match(s, @"(\d+)");
            return (m.Success && int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int val)) ? val : 0;
        }

        public static Dictionary<string, object> AuditHostToHostedFireAndAcousticConsistency(IEnumerable<IDictionary<string, object>> walls, IEnumerable<IDictionary<string, object>> hostedOpenings)
        {
            // Walls are indexed by trimmed id; a later wall with the same id replaces an earlier
            // one, and walls without an id cannot host openings.
            var wallMap = new Dictionary<string, IDictionary<string, object>>(StringComparer.Ordinal);
            if (walls != null)
            {
                foreach (var w in walls)
                {
                    if (w == null) continue;
                    string wid = SafeText(GetDictVal(w, "id"));
                    if (!string.IsNullOrEmpty(wid)) wallMap[wid] = w;
                }
            }

            var findings = new List<Dictionary<string, object>>();
            int checkedCount = 0;

            if (hostedOpenings != null)
            {
                foreach (var opening in hostedOpenings)
                {
                    if (opening == null) continue;
                    string hostId = SafeText(GetDictVal(opening, "host_id"));
                    // Openings with no host id or a host not in the wall list are skipped and not
                    // counted in checked_openings.
                    if (string.IsNullOrEmpty(hostId) || !wallMap.TryGetValue(hostId, out var host)) continue;
                    checkedCount++;

                    int hostFire = ParseNumericRating(GetDictVal(host, "fire_rating"));
                    int openFire = ParseNumericRating(GetDictVal(opening, "fire_rating"));
                    int hostAcoustic = ParseNumericRating(GetDictVal(host, "acoustic_rating"));
                    int openAcoustic = ParseNumericRating(GetDictVal(opening, "acoustic_rating"));

                    var issues = new List<string>();
                    if (hostFire > 0)
                    {
                        // The opening must reach half the wall's rating but never less than 30, so
                        // a 120 wall needs 60 and a 45 wall needs 30.
                        int requiredFire = Math.Max(30, (int)(hostFire * 0.5));
                        if (openFire == 0) issues.Add($"UNRATED_OPENING_IN_FIRE_WALL (Wall EI{hostFire})");
                        else if (openFire < requiredFire) issues.Add($"UNDERRATED_FIRE_OPENING (Door EI{openFire} < req EI{requiredFire})");
                    }
                    // Acoustic checks apply only to walls rated 45 dB or more, and a gap above 12
                    // dB is flagged: a 52 dB wall with a 38 dB opening fails, with 40 dB it
                    // passes.
                    if (hostAcoustic >= 45)
                    {
                        if (openAcoustic == 0) issues.Add($"UNRATED_ACOUSTIC_OPENING (Wall {hostAcoustic} dB)");
                        else if (hostAcoustic - openAcoustic > 12) issues.Add($"ACOUSTIC_WEAK_LINK (Wall {hostAcoustic} dB vs Opening {openAcoustic} dB)");
                    }

                    if (issues.Count > 0)
                    {
                        findings.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                        {
                            ["opening_id"] = SafeText(GetDictVal(opening, "id")),
                            ["opening_mark"] = SafeText(GetDictVal(opening, "mark")),
                            ["opening_category"] = SafeText(GetDictVal(opening, "category")),
                            ["host_wall_id"] = hostId,
                            ["wall_fire_rating"] = SafeText(GetDictVal(host, "fire_rating")),
                            ["opening_fire_rating"] = SafeText(GetDictVal(opening, "fire_rating")),
                            ["status"] = "FAIL",
                            ["issues"] = string.Join(" ; ", issues)
                        });
                    }
                }
            }

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["checked_openings"] = checkedCount,
                ["inconsistent_count"] = findings.Count,
                ["findings"] = findings
            };
        }

        public static string RenderRoomSyncConfidenceGaugeSvg(double avgConfidencePct = 0.0, int totalTargets = 0, int highConfCount = 0, int anomalyCount = 0)
        {
            // Percent is clamped to 0–100, and 2.2 px per percent fills the 220 px track exactly
            // at 100; for example 72.5 gives 159.5, which rounds away from zero to 160.
            double pct = Math.Max(0.0, Math.Min(100.0, avgConfidencePct));
            int barWidth = (int)Math.Round(pct * 2.20, MidpointRounding.AwayFromZero);
            // Green at 80 or more, blue at 65 or more, amber below.
            string color = pct >= 80.0 ? "#059669" : pct >= 65.0 ? "#1763AB" : "#D97706";
            // Invariant culture keeps the percentage using a decimal point in the SVG text
            // regardless of the machine's locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "<svg xmlns='http://www.w3.org/2000/svg' width='260' height='74' viewBox='0 0 260 74'>" +
                "<rect class='prm-rs-gauge-bg' x='0' y='0' width='260' height='74' rx='8' fill='#F8FAFC' stroke='#E2E8F0'/>" +
                "<text class='prm-rs-gauge-title' x='12' y='18' fill='#334155' font-size='10' font-family='Segoe UI,Arial' font-weight='700'>ARCHETYPE MATCH CONFIDENCE ({0:F1}%)</text>" +
                "<rect class='prm-rs-gauge-track' x='12' y='26' width='220' height='12' rx='6' fill='#E2E8F0'/>" +
                "<rect x='12' y='26' width='{1}' height='12' rx='6' fill='{2}'/>" +
                "<text x='12' y='56' fill='#059669' font-size='10' font-family='Segoe UI,Arial' font-weight='700'>High Conf: {3}/{4}</text>" +
                "<text x='135' y='56' fill='#D97706' font-size='10' font-family='Segoe UI,Arial' font-weight='700'>Anomalies: {5}</text>" +
                "</svg>", pct, barWidth, color, highConfCount, totalTargets, anomalyCount);
        }

        /// <summary>
        /// Expects proposals carrying the alias keys added by AdaptPlanForDisplay; absent columns
        /// such as the number fields come out as empty strings and a missing confidence as 0.0.
        /// </summary>
        public static (List<string> Headers, List<List<object>> Rows) ExportRoomSyncCsvRows(IDictionary<string, object> planReport)
        {
            var headers = new List<string> { "Target ID", "Target Number", "Target Name", "Source ID", "Source Number", "Source Name", "Confidence %", "Floor Finish", "Wall Finish", "Base Finish", "Ceiling Finish" };
            var rows = new List<List<object>>();
            if (planReport != null && planReport.TryGetValue("proposals", out object propsObj) && propsObj is System.Collections.IEnumerable proposals)
            {
                foreach (object pObj in proposals)
                {
                    // Entries that are not string-keyed dictionaries are skipped rather than
                    // producing blank rows.
                    if (!(pObj is IDictionary<string, object> p)) continue;
                    // Parameters are tried first as string-valued, the type built by
                    // ProposeRoomParameterSyncPlan, then as object-valued, whose values are
                    // cleaned with SafeText.
                    var prms = GetDictVal(p, "proposed_parameters") as IDictionary<string, string>;
                    var prmsObj = GetDictVal(p, "proposed_parameters") as IDictionary<string, object>;
                    string GetFinish(string k) { if (prms != null && prms.TryGetValue(k, out var v1)) return v1 ?? string.Empty; if (prmsObj != null && prmsObj.TryGetValue(k, out var v2)) return SafeText(v2); return string.Empty; }
                    rows.Add(new List<object> { GetDictVal(p, "target_id") ?? string.Empty, GetDictVal(p, "target_number") ?? string.Empty, GetDictVal(p, "target_name") ?? string.Empty, GetDictVal(p, "source_id") ?? string.Empty, GetDictVal(p, "source_number") ?? string.Empty, GetDictVal(p, "source_name") ?? string.Empty, GetDictVal(p, "confidence_pct") ?? 0.0, GetFinish("Floor Finish"), GetFinish("Wall Finish"), GetFinish("Base Finish"), GetFinish("Ceiling Finish") });
                }
            }
            return (headers, rows);
        }

        public static RoomSyncDryRunSummary BuildDryRunSummary(int targetRoomCount, int selectedParameterCount, IEnumerable<RoomSyncDryRunItem> items)
        {
            // The items are materialized once so the counts and the returned Items refer to the
            // same list; null yields an empty summary.
            var list = items?.ToList() ?? new List<RoomSyncDryRunItem>();
            var distinctTargets = new HashSet<string>(StringComparer.Ordinal);
            int planned = 0;
            int unchanged = 0;
            int unsetSkips = 0;

            foreach (var item in list)
            {
                // An unset source is counted as a skip even when WillChange is true, so each item
                // lands in exactly one of the three counters.
                if (item.UnsetSource) unsetSkips++;
                else if (item.WillChange)
                {
                    planned++;
                    // RoomsWithChanges counts distinct non-empty target ids among planned writes,
                    // so two writes to one room count once and writes without an id are not
                    // counted.
                    if (!string.IsNullOrEmpty(item.TargetRoomId)) distinctTargets.Add(item.TargetRoomId);
                }
                else unchanged++;
            }

            return new RoomSyncDryRunSummary
            {
                TargetRoomCount = Math.Max(0, targetRoomCount),
                SelectedParameterCount = Math.Max(0, selectedParameterCount),
                RoomsWithChanges = distinctTargets.Count,
                PlannedParameterWrites = planned,
                UnchangedValues = unchanged,
                UnsetSourceSkips = unsetSkips,
                Items = list
            };
        }
    }
}
