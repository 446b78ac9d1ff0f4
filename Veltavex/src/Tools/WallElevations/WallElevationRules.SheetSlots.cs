/*
 * Turns loosely typed settings values, such as dictionary entries, scale text, slot order lists
 * and override maps, into typed values and DTOs for wall elevation sheets. It also builds export
 * paths and unique sheet numbers, and expands candidate rows into sheet input items keyed by slot.
 * The slot keys made by ExpandCandidatesToSheetItems are the keys that ParseSlotOrder,
 * ParseSlotOverrides and the two swap methods work on. SlotOverridesToDictionary writes the same
 * field names that ParseSlotOverrides reads, so overrides can be saved and read back. One swap
 * method reorders a plain key list, and the other moves slots inside an existing multi-sheet plan
 * in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.WallElevations
{
    public static partial class WallElevationRules
    {
        /// <summary>
        /// A missing key or a null value returns the fallback. Any other value, whatever its type,
        /// is turned into text by TurkishText.ToUnicode.
        /// </summary>
        private static string GetString(IDictionary<string, object> dict, string key, string fallback = "")
        {
            if (!dict.TryGetValue(key, out var raw) || raw == null) return fallback;
            return TurkishText.ToUnicode(raw, true);
        }

        /// <summary>
        /// A stored bool is returned as it is. Every other non-null value is judged by
        /// PyText.Truthy, and the fallback is used only when the key is missing or its value is
        /// null.
        /// </summary>
        private static bool GetBool(IDictionary<string, object> dict, string key, bool fallback = false)
        {
            if (!dict.TryGetValue(key, out var raw) || raw == null) return fallback;
            if (raw is bool b) return b;
            return PyText.Truthy(raw);
        }

        /// <summary>
        /// A missing key or null value returns the fallback, and the same fallback is passed on to
        /// SafeDouble for values it cannot convert.
        /// </summary>
        private static double GetDouble(IDictionary<string, object> dict, string key, double fallback = 0.0)
        {
            if (!dict.TryGetValue(key, out var raw) || raw == null) return fallback;
            return SafeDouble(raw, fallback);
        }

        public static string DefaultPresetSettingsPath()
        {
            // The settings file lives in the user's presets directory under a fixed file name, so
            // every caller reads and writes the same preset.
            return Path.Combine(UserConfig.UserDirectory("presets"), "wall_elevations_settings.json");
        }

        public static string ResolveStudioExportPath(string requestedPath, string extension, string fileStem, DateTime? timestamp = null)
        {
            // A null extension becomes "csv". Leading dots and surrounding whitespace are removed
            // and the result is lowercased, so " .CSV" becomes "csv".
            string ext = (extension ?? "csv").Trim().TrimStart('.').ToLowerInvariant();
            if (string.IsNullOrEmpty(ext)) ext = "csv";
            string requested = (requestedPath ?? string.Empty).Trim();
            // A non-blank requested path wins, and only its extension is replaced:
            // "out/report.txt" with extension "csv" becomes "out/report.csv".
            if (requested.Length > 0)
                return Path.ChangeExtension(requested, "." + ext);
            string stableStem = string.IsNullOrWhiteSpace(fileStem) ? "WallElevations" : fileStem.Trim();
            // When no timestamp is given, the current local time is used. The invariant culture
            // keeps the yyyyMMdd_HHmmss digits the same on any locale, giving names like
            // WallElevations_<stamp>.csv in the user's exports directory.
            string stamp = (timestamp ?? DateTime.Now).ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            return Path.Combine(UserConfig.UserDirectory("exports"), $"{stableStem}_{stamp}.{ext}");
        }

        public static int ParseScaleDenominator(object raw, int fallback = 50)
        {
            // Every result is held to the range 1..2000, including the fallback itself, so a
            // fallback of 0 becomes 1.
            int safeFallback = Math.Max(1, Math.Min(2000, fallback));
            // A bool is rejected before the text path, so true or false never reaches number
            // parsing.
            if (raw == null || raw is bool)
                return safeFallback;
            // An int is clamped rather than rejected: 0 gives 1 and 5000 gives 2000.
            if (raw is int i)
                return Math.Max(1, Math.Min(2000, i));
            // A long outside 1..2000 is not rejected here. It falls through to text parsing, where
            // 5000 is clamped to 2000 and 0 ends at the fallback.
            if (raw is long l && l > 0 && l <= 2000)
                return (int)l;
            if (raw is double d)
            {
                // A double above 0.5 and up to 2000 is rounded to the nearest whole number, so
                // 100.4 gives 100. Other doubles fall through to text parsing.
                if (!double.IsNaN(d) && !double.IsInfinity(d) && d > 0.5 && d <= 2000)
                    return Math.Max(1, Math.Min(2000, (int)Math.Round(d)));
            }

            string s = TurkishText.ToUnicode(raw, true).Trim();
            if (string.IsNullOrEmpty(s))
                return safeFallback;
            Match ratio = Regex.Match(s, @"^\s*1\s*[:/]\s*(\d+(?:[.,]\d+)?)\s*$");
            if (ratio.Success)
                s = ratio.Groups[1].Value;
            s = s.Replace(',', '.');
            // A parsed value below 1, a non-numeric value or empty text gives the fallback rather
            // than an error.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                && !double.IsNaN(parsed) && !double.IsInfinity(parsed) && parsed >= 1)
            {
                return Math.Max(1, Math.Min(2000, (int)Math.Round(parsed)));
            }
            return safeFallback;
        }

        public static string BuildUniqueWallSheetNumber(string rawPrefix, int desiredNumber, ISet<string> occupiedSheetNumbers = null)
        {
            // A blank or unusable prefix is handled by SanitizeSheetPrefix with "WE-" as its
            // default, and a desired number of zero or less starts at 1.
            string prefix = SanitizeSheetPrefix(rawPrefix, "WE-");
            int number = Math.Max(1, desiredNumber);
            while (true)
            {
                // Numbers below 100 are padded to three digits (7 gives "007"). Larger numbers are
                // written as they are (123 gives "123").
                string numberText = number < 100
                    ? number.ToString("000", CultureInfo.InvariantCulture)
                    : number.ToString(CultureInfo.InvariantCulture);
                string candidate = prefix + numberText;
                // ISet.Add both checks and reserves the candidate, so the caller's set grows.
                // Repeated calls that share one set never hand out the same number twice. With
                // prefix P, a desired 7 and P007 and P008 already taken, the result is P009 and
                // P009 is added to the set. A null set returns the first candidate without any
                // check.
                if (occupiedSheetNumbers == null || occupiedSheetNumbers.Add(candidate))
                    return candidate;
                number++;
            }
        }

        /// <summary>Ekran / panel sırasındaki duvar slot anahtarları (ör. 12345_F, 12346 veya oda 12345_E).</summary>
        public static List<string> ParseSlotOrder(object raw)
        {
            // Keys are deduplicated case-insensitively. The first spelling and its position win,
            // so "A1, a1, B2" gives ["A1", "B2"].
            List<string> order = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (raw == null) return order;
            if (raw is string s)
            {
                string t = s.Trim();
                if (string.IsNullOrEmpty(t)) return order;
                // JSON parsing is tried only for text starting with "[". If the parse throws, the
                // text is split like a plain list, and the brackets stay on the first and last
                // tokens.
                if (t.StartsWith("[", StringComparison.Ordinal))
                {
                    try
                    {
                        raw = Json.Parse(t);
                    }
                    catch
                    {
                        raw = t.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                }
                else
                {
                    raw = t.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }

            // A string is left out on purpose, because a string is itself an enumerable of
            // characters. If Json.Parse returns something that is not enumerable, the result is
            // empty.
            if (raw is IEnumerable enumerable && !(raw is string))
            {
                foreach (object item in enumerable)
                {
                    // Split tokens are trimmed only here, so "a ; b" gives "a" and "b". Null items
                    // and items that are blank after trimming are skipped.
                    string key = TurkishText.ToUnicode(item ?? string.Empty, true).Trim();
                    if (string.IsNullOrEmpty(key)) continue;
                    if (seen.Add(key))
                        order.Add(key);
                }
            }

            return order;
        }

        /// <summary>Ekrandaki duvar yerleşim override sözlüğü (yeniden açınca aynı düzen).</summary>
        public static Dictionary<string, WallSheetSlotOverrideDto> ParseSlotOverrides(object raw)
        {
            // Errors never escape this method. Invalid JSON, a value that is not a dictionary, or
            // entries with the wrong shape all give an empty or partial result.
            Dictionary<string, WallSheetSlotOverrideDto> result = new Dictionary<string, WallSheetSlotOverrideDto>(
                StringComparer.OrdinalIgnoreCase);
            if (raw == null) return result;
            if (raw is string s)
            {
                string t = s.Trim();
                if (string.IsNullOrEmpty(t)) return result;
                try
                {
                    raw = Json.Parse(t);
                }
                catch
                {
                    return result;
                }
            }

            if (!(raw is IDictionary dict)) return result;

            foreach (DictionaryEntry entry in dict)
            {
                string key = TurkishText.ToUnicode(entry.Key ?? string.Empty, true).Trim();
                if (string.IsNullOrEmpty(key)) continue;
                // Each entry value must itself be a dictionary; scalars and lists under a slot key
                // are dropped.
                if (!(entry.Value is IDictionary val)) continue;
                int? sheetIndex = null;
                if (val.Contains("sheet_index") && val["sheet_index"] != null)
                {
                    // A sheet index is kept only when it converts to 1 or more. Zero, negative
                    // values and text that cannot be converted leave it unset.
                    int si = SafeInt(val["sheet_index"], 0);
                    if (si >= 1) sheetIndex = si;
                }

                double? nx = TryGetNullableDouble(val, "normalized_x");
                double? ny = TryGetNullableDouble(val, "normalized_y");
                double? cx = TryGetNullableDouble(val, "center_x_mm");
                double? cy = TryGetNullableDouble(val, "center_y_mm");
                // An entry with none of the five fields set is dropped, so every stored override
                // sets at least one value. Keys that differ only in case overwrite each other, and
                // the later one wins.
                if (!sheetIndex.HasValue && !nx.HasValue && !ny.HasValue && !cx.HasValue && !cy.HasValue) continue;
                result[key] = new WallSheetSlotOverrideDto
                {
                    SlotKey = key,
                    SheetIndex = sheetIndex,
                    NormalizedX = nx,
                    NormalizedY = ny,
                    CenterXMm = cx,
                    CenterYMm = cy
                };
            }

            return result;
        }

        public static Dictionary<string, object> SlotOverridesToDictionary(IDictionary<string, WallSheetSlotOverrideDto> overrides)
        {
            // The output keeps the field names that ParseSlotOverrides reads. Unset values are
            // left out rather than written as null, so they stay unset when read back.
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (overrides == null) return result;
            foreach (KeyValuePair<string, WallSheetSlotOverrideDto> kv in overrides)
            {
                // Blank keys and null DTOs are skipped. Keys are written without trimming, unlike
                // in the parse direction.
                if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null) continue;
                Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["slot_key"] = kv.Key,
                };
                if (kv.Value.SheetIndex.HasValue)
                    o["sheet_index"] = kv.Value.SheetIndex.Value;
                if (kv.Value.NormalizedX.HasValue)
                    o["normalized_x"] = Math.Round(kv.Value.NormalizedX.Value, 6);
                if (kv.Value.NormalizedY.HasValue)
                    o["normalized_y"] = Math.Round(kv.Value.NormalizedY.Value, 6);
                if (kv.Value.CenterXMm.HasValue)
                    o["center_x_mm"] = Math.Round(kv.Value.CenterXMm.Value, 2);
                if (kv.Value.CenterYMm.HasValue)
                    o["center_y_mm"] = Math.Round(kv.Value.CenterYMm.Value, 2);
                result[kv.Key] = o;
            }

            return result;
        }

        private static double? TryGetNullableDouble(IDictionary dict, string key)
        {
            // Bools are rejected before ParseOptionNumber sees them. Any exception it throws, and
            // any NaN or infinite result, becomes null, meaning "not set".
            if (!dict.Contains(key) || dict[key] == null || dict[key] is bool) return null;
            try
            {
                double d = ParseOptionNumber(dict[key]);
                if (double.IsNaN(d) || double.IsInfinity(d)) return null;
                return d;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns candidate rows into sheet input items. In wall mode there is one item per wall, or
        /// two when wallSideMode gives "both". In room mode there is one item per N, E, S and W
        /// direction. Each item's crop size is the wall's length and height in millimetres plus the
        /// offsets: a 4 m by 3 m wall with 200 mm offsets gives a crop of 4400 by 3400 mm.
        /// </summary>
        public static List<WallSheetInputItemDto> ExpandCandidatesToSheetItems(
            IEnumerable<IDictionary<string, object>> candidateRows,
            bool isRoomMode = false,
            bool skipOwned = true,
            bool updateOwned = false,
            double leftOffsetMm = 200.0,
            double rightOffsetMm = 200.0,
            double topOffsetMm = 200.0,
            double bottomOffsetMm = 200.0,
            string namingTemplate = null,
            IDictionary<string, string> customNames = null,
            ISet<string> explicitCheckedIds = null,
            string wallSideMode = "front")
        {
            List<WallSheetInputItemDto> items = new List<WallSheetInputItemDto>();
            if (candidateRows == null) return items;

            // Negative offsets are treated as zero, so they can never shrink the crop below the
            // wall's own size.
            double leftOffset = Math.Max(0.0, leftOffsetMm);
            double rightOffset = Math.Max(0.0, rightOffsetMm);
            double topOffset = Math.Max(0.0, topOffsetMm);
            double bottomOffset = Math.Max(0.0, bottomOffsetMm);

            string wallSide = NormalizeWallSideMode(wallSideMode);
            string[] rwslDirs = new[] { "N", "E", "S", "W" };

            foreach (IDictionary<string, object> row in candidateRows)
            {
                if (row == null) continue;
                object raw;
                // Room mode also takes its key from wall_id, and rows without that id are dropped
                // in both modes.
                string key = FormatElementIdText(row.TryGetValue("wall_id", out raw) ? raw : string.Empty);
                if (string.IsNullOrEmpty(key)) continue;

                // When an explicit set of ids is given, it alone decides which rows are used, and
                // each row's status is ignored.
                if (explicitCheckedIds != null)
                {
                    if (!explicitCheckedIds.Contains(key)) continue;
                }
                else
                {
                    string cb = EffectiveCandidateStatus(row);
                    // Without explicit ids, only "Ready" rows pass, plus rows whose status starts
                    // with "Existing" when updateOwned is set.
                    bool allowed = cb == "Ready" || (updateOwned && cb.StartsWith("Existing", StringComparison.Ordinal));
                    if (!allowed) continue;
                }

                string levelName = GetString(row, "level", "").Trim();
                // The level comes from "level", then from "level_name" when the first is empty or
                // "-". A remaining "-" is cleared to empty text.
                if (string.IsNullOrEmpty(levelName) || levelName == "-")
                    levelName = GetString(row, "level_name", "").Trim();
                if (levelName == "-") levelName = string.Empty;
                double levelElevation = GetDouble(row, "level_elevation_ft", 0.0);

                // The length and height default to 3.5 m and 3.0 m and are at least 0.5 m. The
                // crop is at least 400 mm, so a 0.1 m wall with no offsets gets a 500 mm crop.
                double lenM = Math.Max(0.5, GetDouble(row, "length_m", 3.5));
                double hM = Math.Max(0.5, GetDouble(row, "height_m", 3.0));
                double cropW = Math.Max(400.0, lenM * 1000.0 + leftOffset + rightOffset);
                double cropH = Math.Max(400.0, hM * 1000.0 + topOffset + bottomOffset);

                if (!isRoomMode)
                {
                    string defaultName = GetString(row, "preferred_view_name", "");
                    string proposed = GetString(row, "proposed_name", "");
                    // A template of exactly "{Param}" counts as no template. Otherwise the
                    // template's base name is preferred_view_name, or proposed_name when that is
                    // blank.
                    if (!string.IsNullOrWhiteSpace(namingTemplate) && namingTemplate != "{Param}")
                        proposed = BuildNamingTemplateName(namingTemplate, row, string.IsNullOrWhiteSpace(defaultName) ? proposed : defaultName);
                    string chosen;
                    // A custom name for this key overrides any template result, and "Wall <id>" is
                    // the last fallback.
                    if (customNames != null && customNames.TryGetValue(key, out chosen) && !string.IsNullOrWhiteSpace(chosen))
                        proposed = chosen;
                    if (string.IsNullOrWhiteSpace(proposed))
                        proposed = "Wall " + key;

                    // "both" gives two slots, <id>_F and <id>_B, titled with " (A)" and " (B)".
                    // Both share one element id and the same crop.
                    if (wallSide == "both")
                    {
                        items.Add(new WallSheetInputItemDto
                        {
                            SlotKey = key + "_F",
                            ElementIdText = key,
                            ViewTitle = proposed + " (A)",
                            CropWidthMm = Math.Round(cropW, 1),
                            CropHeightMm = Math.Round(cropH, 1),
                            LevelName = levelName,
                            LevelElevationFt = levelElevation
                        });
                        items.Add(new WallSheetInputItemDto
                        {
                            SlotKey = key + "_B",
                            ElementIdText = key,
                            ViewTitle = proposed + " (B)",
                            CropWidthMm = Math.Round(cropW, 1),
                            CropHeightMm = Math.Round(cropH, 1),
                            LevelName = levelName,
                            LevelElevationFt = levelElevation
                        });
                    }
                    else
                    {
                        items.Add(new WallSheetInputItemDto
                        {
                            SlotKey = key,
                            ElementIdText = key,
                            ViewTitle = proposed,
                            CropWidthMm = Math.Round(cropW, 1),
                            CropHeightMm = Math.Round(cropH, 1),
                            LevelName = levelName,
                            LevelElevationFt = levelElevation
                        });
                    }
                }
                else
                {
                    HashSet<string> allowedDirs = null;
                    // Only when owned views are skipped and not updated does missing_dirs limit
                    // the directions. Blank missing_dirs, or an update run, yields all four, and
                    // tokens other than N, E, S and W have no effect.
                    if (skipOwned && !updateOwned)
                    {
                        string missing = GetString(row, "missing_dirs", "");
                        if (!string.IsNullOrWhiteSpace(missing))
                        {
                            allowedDirs = new HashSet<string>(
                                missing.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                       .Select(s => s.Trim().ToUpperInvariant()),
                                StringComparer.OrdinalIgnoreCase);
                        }
                    }

                    string rwslTemplate = string.IsNullOrWhiteSpace(namingTemplate)
                        ? "IE_{RoomNo}_{RoomName}_{Dir}" : namingTemplate;
                    string singleName = (customNames != null
                        && customNames.TryGetValue(key, out string serverProvided)
                        && !string.IsNullOrWhiteSpace(serverProvided))
                        ? serverProvided.Trim() : null;

                    string rwslRoomNo = GetString(row, "room_number", key);
                    string rwslRoomName = GetString(row, "room_name", "Room");
                    foreach (string dir in rwslDirs)
                    {
                        if (allowedDirs != null && !allowedDirs.Contains(dir)) continue;

                        // Each direction works on a copy of the row, with "dir" and a default
                        // preferred_view_name added, so templates can read {Dir} without changing
                        // the caller's row.
                        var rowCopy = new Dictionary<string, object>(row, StringComparer.Ordinal)
                        {
                            ["dir"] = dir,
                            ["preferred_view_name"] = $"IE_{rwslRoomNo}_{rwslRoomName}_{dir}",
                        };
                        string dirName;
                        // A custom name containing {Dir} is expanded as a template. Any other
                        // custom name gets "_<dir>" added unless it already ends with it:
                        // "Kitchen" gives "Kitchen_N", and "Kitchen_E" stays as it is for E but
                        // becomes "Kitchen_E_N" for N.
                        if (!string.IsNullOrEmpty(singleName))
                        {
                            dirName = singleName.IndexOf("{Dir}", StringComparison.OrdinalIgnoreCase) >= 0
                                ? BuildNamingTemplateName(singleName, rowCopy, $"IE_{rwslRoomNo}_{rwslRoomName}_{dir}")
                                : singleName.EndsWith("_" + dir, StringComparison.OrdinalIgnoreCase)
                                    ? singleName : singleName + "_" + dir;
                        }
                        else
                        {
                            dirName = BuildNamingTemplateName(rwslTemplate, rowCopy, $"IE_{rwslRoomNo}_{rwslRoomName}_{dir}");
                        }

                        // Room slot keys take the form <id>_<dir>, such as 12345_E, and this is
                        // the form ParseSlotOrder and the overrides expect.
                        items.Add(new WallSheetInputItemDto
                        {
                            SlotKey = key + "_" + dir,
                            ElementIdText = key,
                            ViewTitle = dirName,
                            CropWidthMm = Math.Round(cropW, 1),
                            CropHeightMm = Math.Round(cropH, 1),
                            LevelName = levelName,
                            LevelElevationFt = levelElevation
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Yanyana doğal sıra: slot anahtarlarının listedeki yerini değiştirir; paneller merkez üzerinden kayar.
        /// </summary>
        public static List<string> SwapWallSlotsInOrder(IList<string> currentOrder, string slotKeyA, string slotKeyB)
        {
            // A new list is always returned, and the caller's list is not changed. Blank entries
            // are dropped and the rest trimmed, even when no swap happens.
            List<string> result = new List<string>();
            if (currentOrder == null) return result;
            foreach (string s in currentOrder)
            {
                if (!string.IsNullOrWhiteSpace(s))
                    result.Add(s.Trim());
            }

            if (string.IsNullOrWhiteSpace(slotKeyA) || string.IsNullOrWhiteSpace(slotKeyB)) return result;
            string keyA = slotKeyA.Trim();
            string keyB = slotKeyB.Trim();
            int idxA = result.FindIndex(k => string.Equals(k, keyA, StringComparison.OrdinalIgnoreCase));
            int idxB = result.FindIndex(k => string.Equals(k, keyB, StringComparison.OrdinalIgnoreCase));
            // If either key is missing or both match the same entry, the cleaned list comes back
            // without the swap. The first case-insensitive match is the one used for each key.
            if (idxA < 0 || idxB < 0 || idxA == idxB) return result;
            string tmp = result[idxA];
            result[idxA] = result[idxB];
            result[idxB] = tmp;
            return result;
        }

        /// <summary>
        /// Pafta sırasını korur; paneller sayfada VBB merkezleri arasında yer değiştirir (önizleme düzeni).
        /// </summary>
        public static bool SwapWallSheetSlotPositions(WallMultiSheetPlanDto plan, string slotKeyA, string slotKeyB)
        {
            if (plan == null || string.IsNullOrWhiteSpace(slotKeyA) || string.IsNullOrWhiteSpace(slotKeyB))
                return false;

            string keyA = slotKeyA.Trim();
            string keyB = slotKeyB.Trim();
            // Swapping a slot with itself counts as a failure and makes no change.
            if (string.Equals(keyA, keyB, StringComparison.OrdinalIgnoreCase)) return false;

            WallSheetPageDto pageA = null;
            WallSheetViewportSlotDto slotA = null;
            WallSheetPageDto pageB = null;
            WallSheetViewportSlotDto slotB = null;

            foreach (WallSheetPageDto page in plan.Sheets)
            {
                foreach (WallSheetViewportSlotDto slot in page.Slots)
                {
                    // Only the first slot matching each key across all sheets is used. The else-if
                    // keeps one slot from being taken as both A and B.
                    if (slotA == null && string.Equals(slot.SlotKey, keyA, StringComparison.OrdinalIgnoreCase))
                    {
                        pageA = page;
                        slotA = slot;
                    }
                    else if (slotB == null && string.Equals(slot.SlotKey, keyB, StringComparison.OrdinalIgnoreCase))
                    {
                        pageB = page;
                        slotB = slot;
                    }
                }
            }

            if (pageA == null || slotA == null || pageB == null || slotB == null)
                return false;

            // Each slot takes the other's original centre, clamped so that its own half-box stays
            // inside the target page's usable area. With usable left 10, width 400 and a slot A
            // 100 wide, B's centre x of 20 is clamped to the range 60..360 and becomes 60. A box
            // wider than the usable area is centred, because half the usable width is used
            // instead. All four values are computed before any slot is changed.
            double newAx = Clamp(slotB.CenterXMm, pageB.UsableLeftMm + Math.Min(slotA.BoxWidthMm * 0.5, pageB.UsableWidthMm * 0.5),
                pageB.UsableLeftMm + pageB.UsableWidthMm - Math.Min(slotA.BoxWidthMm * 0.5, pageB.UsableWidthMm * 0.5));
            double newAy = Clamp(slotB.CenterYMm, pageB.UsableBottomMm + Math.Min(slotA.BoxHeightMm * 0.5, pageB.UsableHeightMm * 0.5),
                pageB.UsableBottomMm + pageB.UsableHeightMm - Math.Min(slotA.BoxHeightMm * 0.5, pageB.UsableHeightMm * 0.5));
            double newBx = Clamp(slotA.CenterXMm, pageA.UsableLeftMm + Math.Min(slotB.BoxWidthMm * 0.5, pageA.UsableWidthMm * 0.5),
                pageA.UsableLeftMm + pageA.UsableWidthMm - Math.Min(slotB.BoxWidthMm * 0.5, pageA.UsableWidthMm * 0.5));
            double newBy = Clamp(slotA.CenterYMm, pageA.UsableBottomMm + Math.Min(slotB.BoxHeightMm * 0.5, pageA.UsableHeightMm * 0.5),
                pageA.UsableBottomMm + pageA.UsableHeightMm - Math.Min(slotB.BoxHeightMm * 0.5, pageA.UsableHeightMm * 0.5));

            // Slots on the same page only exchange positions. Across pages they also move between
            // the slot lists, where they are appended at the end, and take the other page's sheet
            // index.
            if (!ReferenceEquals(pageA, pageB))
            {
                pageA.Slots.Remove(slotA);
                pageB.Slots.Remove(slotB);
                pageA.Slots.Add(slotB);
                pageB.Slots.Add(slotA);
                slotA.SheetIndex = pageB.SheetIndex;
                slotB.SheetIndex = pageA.SheetIndex;
            }

            slotA.CenterXMm = Math.Round(newAx, 2);
            slotA.CenterYMm = Math.Round(newAy, 2);
            // Feet are derived from the already rounded millimetre centres (1 ft = 304.8 mm), so
            // both units agree.
            slotA.CenterXFt = Math.Round(slotA.CenterXMm / 304.8, 6);
            slotA.CenterYFt = Math.Round(slotA.CenterYMm / 304.8, 6);
            slotA.IsCustomPosition = true;

            slotB.CenterXMm = Math.Round(newBx, 2);
            slotB.CenterYMm = Math.Round(newBy, 2);
            slotB.CenterXFt = Math.Round(slotB.CenterXMm / 304.8, 6);
            slotB.CenterYFt = Math.Round(slotB.CenterYMm / 304.8, 6);
            slotB.IsCustomPosition = true;

            // Overlap is recalculated with a 1.5 tolerance for both pages; when both slots share
            // one page, that page is simply checked twice.
            pageA.HasOverlap = HasAnyWallSlotOverlap(pageA.Slots, 1.5);
            pageB.HasOverlap = HasAnyWallSlotOverlap(pageB.Slots, 1.5);
            plan.HasCustomLayout = true;
            // The plan-wide flag is rebuilt from every sheet, not just the two touched pages, and
            // the layout is marked as custom.
            plan.HasAnyOverlap = plan.Sheets.Any(p => p.HasOverlap);
            return true;
        }
    }
}
