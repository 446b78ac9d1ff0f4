using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.RoomMaterialCollector
{
    public static class RoomMaterialMath
    {
        /// <summary>
        /// Transaction name and the design option label shown when a room has no design option,
        /// kept as constants so every caller uses identical text.
        /// </summary>
        public const string CommentsTransactionName = "Write Room Material BOQ to Comments";
        public const string DefaultDesignOption = "Main Model";

        /// <summary>
        /// Square feet to square metres is 0.3048 squared, so 100 sq ft becomes 9.290304 m².
        /// </summary>
        public const double SqFtToM2Factor = 0.09290304;
        /// <summary>
        /// Cubic feet to cubic metres is 0.3048 cubed, so 1000 cu ft becomes 28.316846592 m³.
        /// </summary>
        public const double CuFtToM3Factor = 0.028316846592;
        /// <summary>
        /// Fixed note texts for a row's Notes cell. DeduplicateAndJoinNotes compares notes
        /// ordinally and exactly, so reusing these constants word for word lets a note raised
        /// several times for one room collapse into a single entry.
        /// </summary>
        public const string NotePhaseCouldNotBeResolved = "Room phase could not be resolved.";
        public const string NoteDesignOptionCouldNotBeResolved = "Room design option could not be resolved.";
        public const string NoteUnplacedOrUnenclosedZeroArea = "Room is unplaced or unenclosed; zero area is not a verified quantity.";
        public const string NoteBoundaryMaterialsUnavailable = "Boundary materials unavailable for this room.";
        public const string NoteNoClosedShellGeometry = "Room has no closed shell geometry.";
        public const string NoteNoCalculableFaces = "Room geometry has no calculable faces.";
        public const string NoteFaceSkippedNoSubfaces = "A room geometry face has no boundary subfaces and was skipped.";
        public const string NoteNoResolvableHostElement = "A boundary has no resolvable host element (for example a room separation face).";
        public const string NoteBoundarySubfaceNotResolved = "A boundary element face could not be resolved.";

        /// <summary>
        /// Each Format...Note helper puts its argument verbatim into a fixed sentence. Because the
        /// id or error text is part of the note, notes about different elements stay distinct after
        /// deduplication, while the same element reported twice collapses to one.
        /// </summary>
        public static string FormatPhaseIdNotResolvedNote(string phaseId)
        {
            return $"Room phase {phaseId} could not be resolved.";
        }

        public static string FormatGeometryCalculationFailedNote(string error)
        {
            return $"Room geometry calculation failed: {error}.";
        }

        public static string FormatLinkedBoundaryNotResolvedNote(string linkId, string hostId)
        {
            return $"Linked boundary not resolved: link {linkId}, element {hostId}.";
        }

        public static string FormatHostElementNotResolvedNote(string hostId)
        {
            return $"Boundary element {hostId} could not be resolved.";
        }

        public static string FormatElementOutsideCategoriesNote(string elementId)
        {
            return $"Boundary element {elementId} is outside the reported wall/floor/ceiling categories.";
        }

        /// <summary>
        /// The kind argument starts the sentence unchanged, so ("Wall", "123", "timeout") gives
        /// "Wall 123 material read failed: timeout.". The caller chooses the capitalisation.
        /// </summary>
        public static string FormatMaterialReadFailedNote(string kind, string elementId, string error)
        {
            return $"{kind} {elementId} material read failed: {error}.";
        }

        public static string FormatNoResolvedFaceMaterialNote(string kind, string elementId)
        {
            return $"{kind} {elementId} has no resolved face material.";
        }

        public static string FormatMaterialElementNotResolvedNote(string kind, string elementId, string materialId)
        {
            return $"{kind} {elementId} material {materialId} could not be resolved.";
        }

        /// <summary>
        /// Null kind becomes empty before the invariant lowercasing, so "Floor" gives "No floor
        /// finish boundaries were detected." and null gives the sentence with a doubled space and
        /// no category word.
        /// </summary>
        public static string FormatNoFinishBoundariesDetectedNote(string kind)
        {
            return $"No {(kind ?? string.Empty).ToLowerInvariant()} finish boundaries were detected.";
        }

        /// <summary>Builds canonical headers for the classic room material report.</summary>
        public static List<string> BuildReportHeaders(bool includeArea = true, bool includeVolume = true,
            bool includeElements = true, bool includeMaterials = true)
        {
            // The eight identity columns are always present and always first, in this order,
            // whatever flags are passed.
            var headers = new List<string>
            {
                "Room Number", "Room Name", "Room ID", "Level",
                "Phase", "Phase ID", "Design Option", "Design Option ID"
            };

            // The optional groups are appended in a fixed order (area, volume, element lists,
            // material lists), so column positions depend only on which flags are set.
            if (includeArea)
                headers.Add("Area (m²)");
            if (includeVolume)
                headers.Add("Volume (m³)");
            if (includeElements)
            {
                headers.Add("Walls");
                headers.Add("Wall IDs");
                headers.Add("Floors");
                headers.Add("Floor IDs");
                headers.Add("Ceilings");
                headers.Add("Ceiling IDs");
            }
            if (includeMaterials)
            {
                headers.Add("Wall Materials");
                headers.Add("Floor Materials");
                headers.Add("Ceiling Materials");
            }
            // Notes is always the final column. With all four flags true the list holds 20 names:
            // 8 identity, 1 area, 1 volume, 6 element and 3 material columns, plus Notes.
            headers.Add("Notes");
            return headers;
        }

        public static List<string> BuildStudioReportHeaders(bool includeArea = true, bool includeVolume = true,
            bool includeElements = true, bool includeMaterials = true,
            bool includeBreakdown = true, bool includeFinishSchedule = true, bool includeSkirting = true)
        {
            // Starts from the classic list, so the classic columns keep their order and positions
            // at the front of the studio report.
            var headers = BuildReportHeaders(includeArea, includeVolume, includeElements, includeMaterials);
            // Notes is removed here and re-added at the end, so it stays the last column after the
            // studio-only groups. With every flag true the result has 34 names: the 19 classic
            // columns before Notes, 7 breakdown, 4 finish, 3 skirting and Notes.
            headers.Remove("Notes");
            if (includeBreakdown)
            {
                headers.Add("Wall Net Area (m²)");
                headers.Add("Wall Gross Area (m²)");
                headers.Add("Opening Deduction (m²)");
                headers.Add("Floor Net Area (m²)");
                headers.Add("Ceiling Net Area (m²)");
                headers.Add("Finish Est. Volume (m³)");
                headers.Add("Material Breakdown");
            }
            if (includeFinishSchedule)
            {
                headers.Add("Wall Finish");
                headers.Add("Floor Finish");
                headers.Add("Ceiling Finish");
                headers.Add("Base Finish");
            }
            if (includeSkirting)
            {
                headers.Add("Skirting Gross (m)");
                headers.Add("Skirting Net (m)");
                headers.Add("Skirting Area (m²)");
            }
            headers.Add("Notes");
            return headers;
        }

        /// <summary>
        /// Derives gross wall area from net area plus hosted openings and returns net, gross, deducted and opening values.
        /// </summary>
        public static (double NetAreaM2, double GrossAreaM2, double DeductedAreaM2, double OpeningAreaM2) ComputeWallOpeningDeduction(
            double netSubfaceAreaM2, double hostedOpeningAreaM2, bool deductOpenings = true)
        {
            // Validation throws InvalidOperationException for NaN, infinity or a negative value
            // before any arithmetic, so a bad quantity stops the calculation instead of producing
            // a misleading area.
            var net = Math.Max(0.0, ValidateNonNegativeFinite(netSubfaceAreaM2, "Wall net area"));
            var openings = Math.Max(0.0, ValidateNonNegativeFinite(hostedOpeningAreaM2, "Opening area"));
            // Gross is not measured separately; it is rebuilt as the net subface area plus the
            // opening area hosted in the wall.
            var gross = net + openings;
            // With deductOpenings the reported area is the net figure, otherwise the gross one;
            // the opening area itself is returned either way.
            var deducted = deductOpenings ? net : gross;
            // Each value is rounded on its own, so the rounded gross can differ by 0.01 from the
            // sum of the rounded parts: net 10.004 and openings 2.004 give gross 12.01, while the
            // parts round to 10.00 and 2.00.
            return (Math.Round(net, 2), Math.Round(gross, 2), Math.Round(deducted, 2), Math.Round(openings, 2));
        }

        /// <summary>
        /// Computes skirting (baseboard) quantities from room gross perimeter with door opening deductions.
        /// </summary>
        public static (double GrossPerimeterM, double NetPerimeterM, double AreaM2) ComputeSkirtingMetrics(
            double grossPerimeterM, double doorOpeningWidthM, double skirtingHeightMm = 100.0)
        {
            // The height is given in millimetres and divided by 1000, so the default 100 mm
            // becomes 0.1 m before the area is formed.
            var gross = Math.Max(0.0, ValidateNonNegativeFinite(grossPerimeterM, "Room perimeter"));
            var openings = Math.Max(0.0, ValidateNonNegativeFinite(doorOpeningWidthM, "Door widths"));
            var height = Math.Max(0.0, ValidateNonNegativeFinite(skirtingHeightMm, "Skirting height")) / 1000.0;
            // Door widths larger than the perimeter clamp net to zero, not below. Example:
            // perimeter 24.5 m, doors 1.8 m and height 100 mm give net 22.7 m and area 22.7 × 0.1
            // = 2.27 m².
            var net = Math.Max(0.0, gross - openings);
            var area = net * height;
            return (Math.Round(gross, 2), Math.Round(net, 2), Math.Round(area, 2));
        }

        /// <summary>
        /// Groups material quantities across rows into one summary row per category and material
        /// pair. Each row supplies either tagged per-material entries or, failing that, the
        /// material text columns with the room's area shared among them. Output is sorted by net
        /// area, largest first.
        /// </summary>
        public static List<Dictionary<string, object>> BuildMaterialSummaryRows(
            IEnumerable<IDictionary<string, object>> rows)
        {
            // The key is "category|material" compared ordinally, so the same material under Wall
            // and Floor gives two summary rows, and names that differ only in case are not merged.
            var bucket = new Dictionary<string, (string Material, string Csi, string Category, int Rooms, double AreaM2, double GrossAreaM2, double VolumeM3)>(StringComparer.Ordinal);
            // A null input yields an empty list; null rows are skipped one by one below.
            if (rows == null) return new List<Dictionary<string, object>>();

            foreach (var row in rows)
            {
                if (row == null) continue;
                var hasTaggedMaterials = false;
                // Tagged entries are used only when the value is an IEnumerable of
                // IDictionary<string, object>. Through interface covariance a
                // List<Dictionary<string, object>> also qualifies; any other shape falls through
                // to the column split.
                if (row.TryGetValue("__material_entries", out var rawEntries) && rawEntries is IEnumerable<IDictionary<string, object>> entries)
                {
                    foreach (var entry in entries)
                    {
                        // The flag is set before the blank-material check, so a row whose entries
                        // all lack a material name adds nothing and also does not fall back to the
                        // column split. An empty entry list leaves the flag false and does fall
                        // back.
                        hasTaggedMaterials = true;
                        var mat = GetString(entry, "material", string.Empty);
                        if (string.IsNullOrWhiteSpace(mat)) continue;
                        var cat = GetString(entry, "category", "Wall");
                        var csi = ClassifyCsiDivisionCode(mat);
                        // A missing category defaults to "Wall". The CSI code is re-derived from
                        // the material name on every entry, so it always matches
                        // ClassifyCsiDivisionCode for that name.
                        var key = cat + "|" + mat;

                        var netA = SafeDouble(entry, "net_area_m2");
                        var grossA = SafeDouble(entry, "gross_area_m2");
                        var vol = SafeDouble(entry, "volume_m3");

                        // Rooms is incremented once per entry, not per distinct room, so a
                        // material listed twice in one row's entries counts as two.
                        if (bucket.TryGetValue(key, out var existing))
                        {
                            bucket[key] = (mat, csi, cat, existing.Rooms + 1, existing.AreaM2 + netA, existing.GrossAreaM2 + grossA, existing.VolumeM3 + vol);
                        }
                        else
                        {
                            bucket[key] = (mat, csi, cat, 1, netA, grossA, vol);
                        }
                    }
                }

                // Fallback for rows without tagged entries: every label in the three material
                // columns becomes one material of that category.
                if (!hasTaggedMaterials)
                {
                    var rowArea = SafeDouble(row, "Area (m²)");
                    var rowVol = SafeDouble(row, "Volume (m³)");
                    var materialsInRow = new List<(string Category, string Label)>();
                    foreach (var item in new[] { ("Wall", "Wall Materials"), ("Floor", "Floor Materials"), ("Ceiling", "Ceiling Materials") })
                    {
                        foreach (var label in SplitMaterialLabels(GetString(row, item.Item2, string.Empty)))
                        {
                            materialsInRow.Add((item.Item1, label));
                        }
                    }

                    // The row area and volume are split evenly over all labels of all three
                    // categories. Example: area 30 with walls "Paint\nPlaster" and floor "Tile"
                    // gives three labels of 10 m² each. With no labels nothing is added.
                    var pA = materialsInRow.Count > 0 ? rowArea / materialsInRow.Count : 0.0;
                    var pV = materialsInRow.Count > 0 ? rowVol / materialsInRow.Count : 0.0;

                    foreach (var pair in materialsInRow)
                    {
                        var csiVal = ClassifyCsiDivisionCode(pair.Label);
                        var key = pair.Category + "|" + pair.Label;
                        if (bucket.TryGetValue(key, out var existing))
                        {
                            // There is no gross figure in this path, so the equal share is
                            // recorded as both net and gross.
                            bucket[key] = (pair.Label, csiVal, pair.Category, existing.Rooms + 1, existing.AreaM2 + pA, existing.GrossAreaM2 + pA, existing.VolumeM3 + pV);
                        }
                        else
                        {
                            bucket[key] = (pair.Label, csiVal, pair.Category, 1, pA, pA, pV);
                        }
                    }
                }
            }

            // Ties on net area are ordered by material name ignoring case. Areas are rounded to 2
            // decimals and volume to 3 only at output, so the sums are built from unrounded parts.
            return bucket.Values
                .OrderByDescending(v => v.AreaM2)
                .ThenBy(v => v.Material, StringComparer.OrdinalIgnoreCase)
                .Select(v => new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["Material"] = v.Material,
                    ["CSI Division"] = v.Csi,
                    ["Category"] = v.Category,
                    ["Rooms"] = v.Rooms,
                    ["Net Area (m²)"] = Math.Round(v.AreaM2, 2),
                    ["Gross Area (m²)"] = Math.Round(v.GrossAreaM2, 2),
                    ["Est. Volume (m³)"] = Math.Round(v.VolumeM3, 3)
                })
                .ToList();
        }

        /// <summary>
        /// Reads a cell as a number and returns 0 for a missing key, a null value, text that does
        /// not parse, NaN or infinity. Double, float, int and long are read directly; any other
        /// value goes through its invariant string form.
        /// </summary>
        private static double SafeDouble(IDictionary<string, object> dict, string key)
        {
            if (dict != null && dict.TryGetValue(key, out var val) && val != null)
            {
                if (val is double d) return double.IsNaN(d) || double.IsInfinity(d) ? 0.0 : d;
                if (val is float f) return float.IsNaN(f) || float.IsInfinity(f) ? 0.0 : f;
                if (val is int i) return i;
                if (val is long l) return l;
                // A comma is turned into a dot before invariant parsing, so "1,5" reads as 1.5.
                // Text with both separators such as "1,234.5" becomes "1.234.5", fails to parse
                // and counts as 0.
                var s = Convert.ToString(val, CultureInfo.InvariantCulture)?.Replace(',', '.');
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                    return double.IsNaN(parsed) || double.IsInfinity(parsed) ? 0.0 : parsed;
            }
            return 0.0;
        }

        /// <summary>
        /// Splits a material cell on CR, LF and comma, trims each part and drops empty parts and
        /// the placeholders "-" and "—". A whole cell of "-" or whitespace yields no labels.
        /// </summary>
        private static List<string> SplitMaterialLabels(string raw)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(raw) || raw.Trim() == "-") return list;
            var parts = raw.Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                var t = p.Trim();
                if (t.Length > 0 && t != "-" && t != "—") list.Add(t);
            }
            return list;
        }

        /// <summary>
        /// The shared guard for every quantity. NaN, infinity and any negative value throw with the
        /// label in the message; zero is allowed and returned as is.
        /// </summary>
        public static double ValidateNonNegativeFinite(double value, string label)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0)
            {
                throw new InvalidOperationException($"{label} is not a non-negative finite number.");
            }

            return value;
        }

        /// <summary>
        /// Validation runs before the multiplication, so a negative or NaN area throws instead of
        /// producing a metric value.
        /// </summary>
        public static double ConvertSquareFeetToM2(double areaSqFt)
        {
            return ValidateNonNegativeFinite(areaSqFt, "Room area") * SqFtToM2Factor;
        }

        public static double ConvertCubicFeetToM3(double volumeCuFt)
        {
            return ValidateNonNegativeFinite(volumeCuFt, "Room volume") * CuFtToM3Factor;
        }

        /// <summary>
        /// Always two decimals with a dot, whatever the machine culture: 3.456 gives "3.46" and 2
        /// gives "2.00".
        /// </summary>
        public static string FormatMetricValue(double value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns names and ids joined by newlines in the same order, so line n of Joined belongs
        /// to line n of JoinedIds. Null or empty input gives two empty strings, and a null name
        /// becomes an empty line.
        /// </summary>
        public static (string Joined, string JoinedIds) SortAndJoinBoundaryItems(IDictionary<string, string> idToName)
        {
            if (idToName == null || idToName.Count == 0)
            {
                return (string.Empty, string.Empty);
            }

            // Numeric ids sort by value and non-numeric ids sort after them, since
            // ParseNumericIdKey gives those long.MaxValue; the ordinal key then breaks ties. Keys
            // "12", "3", "abc" come out as "3", "12", "abc".
            var pairs = idToName
                .OrderBy(kv => ParseNumericIdKey(kv.Key))
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .ToList();
            var joined = string.Join("\n", pairs.Select(kv => kv.Value ?? string.Empty));
            var joinedIds = string.Join("\n", pairs.Select(kv => kv.Key ?? string.Empty));
            return (joined, joinedIds);
        }

        /// <summary>
        /// Uses the same id ordering as SortAndJoinBoundaryItems, so a material list depends only
        /// on which ids are present, not on dictionary insertion order.
        /// </summary>
        public static string SortAndJoinMaterialLabels(IDictionary<string, string> materialIdToLabel)
        {
            if (materialIdToLabel == null || materialIdToLabel.Count == 0)
            {
                return string.Empty;
            }

            var sorted = materialIdToLabel
                .OrderBy(kv => ParseNumericIdKey(kv.Key))
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Value ?? string.Empty);
            return string.Join("\n", sorted);
        }

        /// <summary>
        /// Keeps the first occurrence of each note in input order and skips null and
        /// whitespace-only notes. Comparison is ordinal and untrimmed, so "Gap" and "Gap " both
        /// survive. Notes are joined with "; ".
        /// </summary>
        public static string DeduplicateAndJoinNotes(IEnumerable<string> notes)
        {
            if (notes == null)
            {
                return string.Empty;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var list = new List<string>();
            foreach (var note in notes)
            {
                if (string.IsNullOrWhiteSpace(note)) continue;
                if (seen.Add(note)) list.Add(note);
            }
            return string.Join("; ", list);
        }

        /// <summary>
        /// Counts rooms, sums area and volume, and tallies material names across the rows for the
        /// report's KPI tiles. Null or empty input returns a summary with default values.
        /// </summary>
        public static RoomMaterialCoverageSummary SummarizeRoomMaterialCoverage(
            IReadOnlyList<IDictionary<string, object>> reportRows)
        {
            var summary = new RoomMaterialCoverageSummary();
            if (reportRows == null || reportRows.Count == 0)
            {
                return summary;
            }

            var totalAreaM2 = 0.0;
            var totalVolumeM3 = 0.0;
            var enclosed = 0;
            var unenclosed = 0;
            var withWarnings = 0;
            var wallMat = new HashSet<string>(StringComparer.Ordinal);
            var floorMat = new HashSet<string>(StringComparer.Ordinal);
            var ceilingMat = new HashSet<string>(StringComparer.Ordinal);
            var materialCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var byLevel = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var row in reportRows)
            {
                if (row == null) continue;
                // A missing Level cell becomes "Unassigned", and so does a cell that is empty
                // after trimming.
                var level = GetString(row, "Level", "Unassigned").Trim();
                if (string.IsNullOrEmpty(level)) level = "Unassigned";
                byLevel[level] = byLevel.TryGetValue(level, out var lc) ? lc + 1 : 1;

                // GetString falls back only when the key is missing or null, so "Area" is read
                // only when "Area (m²)" is absent. An empty "Area (m²)" cell parses to 0 and does
                // not fall through.
                var areaM2 = ParseSafeDouble(GetString(row, "Area (m²)", GetString(row, "Area", "0")));
                var volumeM3 = ParseSafeDouble(GetString(row, "Volume (m³)", GetString(row, "Volume", "0")));

                // A room counts as enclosed when its area is above 0, and only enclosed rooms add
                // volume to the total, so the volume of a zero-area room is ignored.
                if (areaM2 > 0)
                {
                    enclosed++;
                    totalAreaM2 += areaM2;
                    totalVolumeM3 += volumeM3;
                }
                else
                {
                    unenclosed++;
                }

                // Any non-blank Notes cell counts the room as having warnings, whatever the note
                // says.
                if (!string.IsNullOrEmpty(GetString(row, "Notes", string.Empty).Trim()))
                {
                    withWarnings++;
                }

                // The three category sets count distinct names per category, while materialCounts
                // is shared, so a name used for both walls and floors of one room adds 2 to its
                // count.
                CollectMaterialTokens(GetString(row, "Wall Materials", string.Empty), wallMat, materialCounts);
                CollectMaterialTokens(GetString(row, "Floor Materials", string.Empty), floorMat, materialCounts);
                CollectMaterialTokens(GetString(row, "Ceiling Materials", string.Empty), ceilingMat, materialCounts);
            }

            // Top ten by count, with ties ordered by name so the list is stable between runs.
            var topMaterials = materialCounts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Take(10)
                .ToList();

            // TotalRooms is the full list length, null rows included, while enclosed and
            // unenclosed count only non-null rows, so the two parts can sum to less than the
            // total.
            summary.TotalRooms = reportRows.Count;
            summary.EnclosedRooms = enclosed;
            summary.UnenclosedRooms = unenclosed;
            summary.TotalAreaM2 = Math.Round(totalAreaM2, 2);
            summary.TotalVolumeM3 = Math.Round(totalVolumeM3, 2);
            summary.UniqueWallMaterialsCount = wallMat.Count;
            summary.UniqueFloorMaterialsCount = floorMat.Count;
            summary.UniqueCeilingMaterialsCount = ceilingMat.Count;
            summary.TopMaterials = topMaterials;
            summary.RoomsWithWarnings = withWarnings;
            summary.ByLevel = byLevel;
            return summary;
        }

        /// <summary>
        /// Splits like SplitMaterialLabels but drops only "-", not "—", so an em dash placeholder
        /// is counted as a material name here.
        /// </summary>
        private static void CollectMaterialTokens(string rawCell, HashSet<string> bucket, Dictionary<string, int> counts)
        {
            if (string.IsNullOrWhiteSpace(rawCell))
            {
                return;
            }
            var parts = rawCell.Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var token = part.Trim();
                if (token.Length == 0 || token == "-")
                {
                    continue;
                }
                bucket.Add(token);
                counts[token] = counts.TryGetValue(token, out var c) ? c + 1 : 1;
            }
        }

        /// <summary>
        /// Gives the sort key for ids. Trimmed integer text parses to its value, and null, blank or
        /// non-integer text returns long.MaxValue so it sorts after all numeric ids.
        /// </summary>
        private static long ParseNumericIdKey(string rawId)
        {
            if (!string.IsNullOrWhiteSpace(rawId)
                && long.TryParse(rawId.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var asLong))
            {
                return asLong;
            }
            return long.MaxValue;
        }

        /// <summary>
        /// Trims, turns commas into dots and parses invariantly; blank, unparsable, NaN or infinite
        /// input returns 0.
        /// </summary>
        private static double ParseSafeDouble(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return 0.0;
            }

            var norm = raw.Trim().Replace(',', '.');
            if (double.TryParse(norm, NumberStyles.Float, CultureInfo.InvariantCulture, out var val)
                && !double.IsNaN(val) && !double.IsInfinity(val))
            {
                return val;
            }
            return 0.0;
        }

        /// <summary>
        /// Returns the fallback only for a null dictionary, a missing key or a null value; an empty
        /// string value is returned as is. Other values go through TurkishText.ToUnicode.
        /// </summary>
        private static string GetString(IDictionary<string, object> dict, string key, string fallback)
        {
            if (dict == null || !dict.TryGetValue(key, out var value) || value == null)
            {
                return fallback;
            }
            return TurkishText.ToUnicode(value, repairMojibake: true);
        }

        /// <summary>
        /// Returns the first value among the keys that is neither empty nor exactly "0", else "".
        /// An area_m2 of "0" therefore falls through to the next key, for example "Area (m²)" =
        /// "25.00".
        /// </summary>
        private static string FirstNonEmptyValue(IDictionary<string, object> row, params string[] keys)
        {
            return keys
                .Select(k => GetString(row, k, ""))
                .FirstOrDefault(v => !string.IsNullOrEmpty(v) && v != "0") ?? "";
        }

        /// <summary>
        /// Reads report["rows"]. A typed enumerable of dictionaries is copied as is, nulls
        /// included. Any other sequence keeps only its IDictionary&lt;string, object&gt; items. A
        /// missing report or key gives an empty list.
        /// </summary>
        private static List<IDictionary<string, object>> ExtractReportRows(IDictionary<string, object> report)
        {
            var rows = new List<IDictionary<string, object>>();
            if (report == null || !report.TryGetValue("rows", out var rawRows) || rawRows == null)
            {
                return rows;
            }
            if (rawRows is IEnumerable<IDictionary<string, object>> typed)
            {
                rows.AddRange(typed);
                return rows;
            }
            if (rawRows is System.Collections.IEnumerable seq)
            {
                foreach (var item in seq)
                {
                    if (item is IDictionary<string, object> dict)
                    {
                        rows.Add(dict);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Reads report["headers"]. A typed string sequence is copied as is; in any other sequence
        /// null items are dropped and the rest are converted through TurkishText.ToUnicode.
        /// </summary>
        private static List<string> ExtractReportHeaders(IDictionary<string, object> report)
        {
            var headers = new List<string>();
            if (report == null || !report.TryGetValue("headers", out var rawHeaders) || rawHeaders == null)
            {
                return headers;
            }
            if (rawHeaders is IEnumerable<string> typed)
            {
                headers.AddRange(typed);
                return headers;
            }
            if (rawHeaders is System.Collections.IEnumerable seq)
            {
                foreach (var item in seq)
                {
                    if (item != null)
                    {
                        headers.Add(TurkishText.ToUnicode(item, repairMojibake: true));
                    }
                }
            }
            return headers;
        }

        /// <summary>
        /// "&amp;" is replaced first, so the entities added by the later replacements are not
        /// escaped a second time. Null or empty input returns an empty string.
        /// </summary>
        private static string HtmlEscape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// The order matters: ClassifyCsiDivisionCode returns the first rule with a matching
        /// keyword, so "concrete block" is classed under 04 through "block" before rule 03 is
        /// tried. Every code in this table gets an accumulator in the CSI aggregation.
        /// </summary>
        private static readonly CsiDivisionRule[] CsiDivisionRules = new[]
        {
            new CsiDivisionRule("04", "04 - Masonry (Duvar / Kagir)", new[] { "tugla", "brick", "gazbeton", "ytong", "bims", "block", "masonry" }),
            new CsiDivisionRule("03", "03 - Concrete (Betonarme)", new[] { "beton", "concrete", "screed", "sap", "grout", "c25", "c30", "c35" }),
            new CsiDivisionRule("05", "05 - Metals (Metal / Çelik)", new[] { "celik", "steel", "alumin", "metal", "iron", "galvaniz" }),
            new CsiDivisionRule("06", "06 - Wood & Plastics (Ahşap)", new[] { "ahsap", "wood", "timber", "mdf", "laminat", "parke", "parquet" }),
            new CsiDivisionRule("07", "07 - Thermal & Moisture (Yalıtım)", new[] { "yalitim", "insulation", "xps", "eps", "tas yunu", "rockwool", "membran", "waterproof" }),
            new CsiDivisionRule("08", "08 - Openings & Glazing (Cam / Doğrama)", new[] { "cam", "glass", "glazing", "curtain", "vitrin" }),
            new CsiDivisionRule("09", "09 - Finishes (İnce Yapı / Kaplama)", new[] { "alci", "gypsum", "boya", "paint", "seramik", "ceramic", "granit", "mermer", "marble", "siva", "plaster", "akustik", "epoxy", "epoksi", "hali", "carpet", "vinil", "vinyl" })
        };

        /// <summary>
        /// One MasterFormat division: its code, the display title used in the chart and the
        /// dominant-division tile, and its lowercase substring keywords.
        /// </summary>
        private sealed class CsiDivisionRule
        {
            public string Code { get; }
            public string Title { get; }
            public string[] Keywords { get; }

            public CsiDivisionRule(string code, string title, string[] keywords)
            {
                Code = code;
                Title = title;
                Keywords = keywords;
            }
        }

        /// <summary>
        /// Running totals for one division. RoomInstances counts material tags, Rooms holds
        /// distinct room identifiers and Materials holds distinct material names.
        /// </summary>
        private sealed class CsiDivisionAccumulator
        {
            public string Code { get; }
            public string Title { get; }
            public int RoomCount { get; set; }
            public int RoomInstances { get; set; }
            public double TotalAreaM2 { get; set; }
            public double TotalVolumeM3 { get; set; }
            public HashSet<string> Rooms { get; } = new HashSet<string>(StringComparer.Ordinal);
            public HashSet<string> Materials { get; } = new HashSet<string>(StringComparer.Ordinal);

            public CsiDivisionAccumulator(string code, string title)
            {
                Code = code;
                Title = title;
            }
        }

        /// <summary>
        /// Groups each row's materials by CSI division and splits the row's area and volume evenly
        /// among them. Only divisions with at least one tag are returned, in code order, with the
        /// most frequent division's title recorded as dominant.
        /// </summary>
        public static CsiMasterFormatSummary AggregateRoomMaterialsByCsiMasterFormatDivision(
            IReadOnlyList<IDictionary<string, object>> reportRows)
        {
            var summary = new CsiMasterFormatSummary();
            if (reportRows == null || reportRows.Count == 0)
            {
                return summary;
            }

            // One accumulator per rule, created up front so the lookup by classified code below
            // always finds an entry.
            var accumulators = new Dictionary<string, RoomMaterialMath.CsiDivisionAccumulator>(StringComparer.Ordinal);
            foreach (var rule in CsiDivisionRules)
            {
                accumulators[rule.Code] = new RoomMaterialMath.CsiDivisionAccumulator(rule.Code, rule.Title);
            }

            var globalMaterials = new HashSet<string>(StringComparer.Ordinal);
            var totalTags = 0;

            foreach (var row in reportRows)
            {
                if (row == null) continue;

                var areaM2 = ParseSafeDouble(GetString(row, "Area (m²)", GetString(row, "Area", "0")));
                var volumeM3 = ParseSafeDouble(GetString(row, "Volume (m³)", GetString(row, "Volume", "0")));

                var rowMaterials = new HashSet<string>(StringComparer.Ordinal);
                // A row-level material name wins over the columns. FirstNonEmptyValue ignores "0",
                // so a material_name of "0" is treated as absent.
                var singleMat = FirstNonEmptyValue(row, "material_name", "MaterialName");
                if (!string.IsNullOrWhiteSpace(singleMat))
                {
                    rowMaterials.Add(singleMat.Trim());
                }
                else
                {
                    // The element-name columns Walls, Floors and Ceilings are read as well as the
                    // material columns, so element names are counted as tags too. Commas become
                    // newlines, and the set keeps each name once per row.
                    foreach (var header in new[] { "Wall Materials", "Floor Materials", "Ceiling Materials", "Walls", "Floors", "Ceilings" })
                    {
                        var cell = GetString(row, header, "");
                        var parts = cell.Replace(',', '\n').Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var p in parts)
                        {
                            var t = p.Trim();
                            if (t.Length > 0 && t != "-")
                            {
                                rowMaterials.Add(t);
                            }
                        }
                    }
                }

                // A row with no names still gets one tag, so its area and volume still land in a
                // division.
                if (rowMaterials.Count == 0)
                {
                    rowMaterials.Add("Unspecified");
                }

                // The area and volume split below come from these keys in this order, skipping
                // empty and "0" values.
                areaM2 = ParseSafeDouble(FirstNonEmptyValue(row, "area_m2", "AreaM2", "Area (m²)", "Area"));
                volumeM3 = ParseSafeDouble(FirstNonEmptyValue(row, "volume_m3", "VolumeM3", "Volume (m³)", "Volume"));
                // The room identity is the first non-empty, non-"0" value among the id and name
                // keys. When none is found the tag still counts but no room is added to the
                // division's room set.
                var rowId = FirstNonEmptyValue(row, "room_id", "RoomId", "Room ID", "Room Name", "room_name");

                foreach (var mat in rowMaterials)
                {
                    // ClassifyCsiDivisionCode returns only a rule code or "09", and all of them
                    // were seeded above, so the indexer does not throw.
                    var div = accumulators[ClassifyCsiDivisionCode(mat)];
                    div.RoomInstances++;
                    div.Materials.Add(mat);
                    if (rowId.Length > 0)
                    {
                        div.Rooms.Add(rowId);
                    }
                    // Equal split: a 30 m² room with three distinct tags adds 10 m² to each tag's
                    // division, so division totals add back up to the room total.
                    div.TotalAreaM2 += (areaM2 / rowMaterials.Count);
                    div.TotalVolumeM3 += (volumeM3 / rowMaterials.Count);
                    globalMaterials.Add(mat);
                    totalTags++;
                }
            }

            var divisions = new List<CsiDivisionEntry>();
            var dominantTitle = string.Empty;
            var maxRoomInstances = -1;
            // Divisions are visited in ordinal code order, and the dominant one is replaced only
            // on a strictly larger count, so on a tie the lower code wins: 03 and 09 with 5 tags
            // each give the 03 title.
            foreach (var key in accumulators.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                var div = accumulators[key];
                if (div.RoomInstances == 0) continue;

                if (div.RoomInstances > maxRoomInstances && div.RoomInstances > 0)
                {
                    maxRoomInstances = div.RoomInstances;
                    dominantTitle = div.Title;
                }

                divisions.Add(new CsiDivisionEntry
                {
                    Code = div.Code,
                    Title = div.Title,
                    RoomInstances = div.RoomInstances,
                    RoomCount = div.Rooms.Count,
                    UniqueMaterialsCount = div.Materials.Count,
                    Materials = div.Materials.OrderBy(m => m, StringComparer.Ordinal).ToList(),
                    TotalAreaM2 = Veltavex.Shared.Core.PyText.Round(div.TotalAreaM2, 2),
                    TotalVolumeM3 = Veltavex.Shared.Core.PyText.Round(div.TotalVolumeM3, 3)
                });
            }

            summary.Divisions = divisions;
            summary.DominantDivision = dominantTitle;
            summary.TotalRoomMaterialTags = totalTags;
            summary.TotalUniqueMaterials = globalMaterials.Count;
            return summary;
        }

        /// <summary>
        /// The label is folded with TurkishText.TrAsciiFold and searched for each keyword with a
        /// case-sensitive Contains, rule by rule and keyword by keyword. For a lowercase ASCII
        /// label, "steel stud" gives "05" and "gypsum board" gives "09". A label with no match,
        /// null included, also gives "09".
        /// </summary>
        public static string ClassifyCsiDivisionCode(string materialLabel)
        {
            var label = Veltavex.Shared.Core.TurkishText.TrAsciiFold(materialLabel ?? string.Empty);

            foreach (var rule in CsiDivisionRules)
            {
                foreach (var keyword in rule.Keywords)
                {
                    if (label.Contains(keyword))
                    {
                        return rule.Code;
                    }
                }
            }
            return "09";
        }

        /// <summary>
        /// Builds the one-line Turkish room summary used as the proposed parameter value in the
        /// write dry-run. A null row gives an empty string.
        /// </summary>
        public static string FormatRoomCommentsSummary(IDictionary<string, object> row)
        {
            // Takes the first three non-blank lines of a cell and joins them with ", "; a missing
            // or blank cell gives "—". "Paint\nPlaster\nTile\nStone" becomes "Paint, Plaster,
            // Tile".
            string FirstLine(string key)
            {
                var raw = (GetString(row, key, string.Empty) ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(raw)) return "—";
                var parts = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0)
                    .ToList();
                if (parts.Count == 0) return "—";
                return string.Join(", ", parts.Take(3));
            }

            if (row == null) return string.Empty;
            var wall = FirstLine("Wall Materials");
            var floor = FirstLine("Floor Materials");
            var ceiling = FirstLine("Ceiling Materials");
            var area = GetString(row, "Area (m²)", "—");
            var volume = GetString(row, "Volume (m³)", "—");

            // Area and volume are inserted as stored, not reformatted. The "—" fallback applies
            // only when the key is missing or null, so an empty cell leaves an empty value before
            // the unit.
            return $"Duvar: {wall} | Döşeme: {floor} | Tavan: {ceiling} | Alan: {area} m² | Hacim: {volume} m³";
        }

        /// <summary>
        /// Quotes the text only when it contains a comma, double quote, CR or LF, doubling inner
        /// quotes: He said "hi" becomes "He said ""hi""". Null becomes an empty cell.
        /// </summary>
        public static string FormatCsvCell(object value)
        {
            var str = value == null ? string.Empty : TurkishText.ToUnicode(value, repairMojibake: true);
            if (str.Contains(",") || str.Contains("\"") || str.Contains("\n") || str.Contains("\r"))
            {
                return "\"" + str.Replace("\"", "\"\"") + "\"";
            }
            return str;
        }

        /// <summary>
        /// Writes cells in header order and ends every line with CRLF. A key missing from a row
        /// leaves the out value null, which becomes an empty cell, so every line has as many fields
        /// as there are headers. Rows are written only when headers is not null.
        /// </summary>
        public static string BuildCsvString(IReadOnlyList<string> headers, IReadOnlyList<IDictionary<string, object>> rows)
        {
            var sb = new StringBuilder();
            if (headers != null && headers.Count > 0)
            {
                sb.Append(string.Join(",", headers.Select(h => FormatCsvCell(h))));
                sb.Append("\r\n");
            }
            if (rows != null && headers != null)
            {
                foreach (var row in rows)
                {
                    if (row == null) continue;
                    var cells = new List<string>(headers.Count);
                    foreach (var header in headers)
                    {
                        row.TryGetValue(header, out var val);
                        cells.Add(FormatCsvCell(val));
                    }
                    sb.Append(string.Join(",", cells));
                    sb.Append("\r\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The three bom bytes are copied in front of the encoded text, so the result is three
        /// bytes longer than Encoding.UTF8.GetBytes alone.
        /// </summary>
        public static byte[] BuildCsvUtf8BomBytes(IReadOnlyList<string> headers, IReadOnlyList<IDictionary<string, object>> rows)
        {
            var csv = BuildCsvString(headers, rows);
            var utf8 = Encoding.UTF8.GetBytes(csv);
            var bom = new byte[] { 0xEF, 0xBB, 0xBF };
            var output = new byte[bom.Length + utf8.Length];
            System.Buffer.BlockCopy(bom, 0, output, 0, bom.Length);
            System.Buffer.BlockCopy(utf8, 0, output, bom.Length, utf8.Length);
            return output;
        }

        /// <summary>
        /// Draws a horizontal bar per division, scaled to the largest RoomInstances value.
        /// Divisions are drawn in the order given, at most seven.
        /// </summary>
        public static string RenderMaterialCollectorCsiSvg(CsiMasterFormatSummary csiSummary, int width = 560, int height = 210)
        {
            var divs = csiSummary?.Divisions ?? new List<CsiDivisionEntry>();
            // Starting at 1 keeps the later division from ever being by zero, even when the list
            // is empty or every count is 0.
            var maxCount = 1;
            foreach (var d in divs)
            {
                if (d.RoomInstances > maxCount) maxCount = d.RoomInstances;
            }

            var barColors = new[] { "#0018FF", "#1E40AF", "#0F766E", "#B45309", "#6D28D9", "#0284C7", "#15803D" };
            var bars = new List<string>();
            var yOff = 38;
            for (int i = 0; i < divs.Count && i < 7; i++)
            {
                var d = divs[i];
                var cnt = d.RoomInstances;
                var uq = d.UniqueMaterialsCount;
                var ar = d.TotalAreaM2;
                // Bars are scaled into a 230 px track, and any non-zero count is widened to at
                // least 6 px. Example: 1 tag against a maximum of 50 gives Math.Round(4.6) = 5,
                // raised to 6.
                var barWidth = (int)Math.Round((cnt / (double)maxCount) * 230.0);
                if (cnt > 0 && barWidth < 6) barWidth = 6;
                var color = barColors[i % barColors.Length];
                // Truncating before escaping means the cut cannot split an entity such as "&amp;".
                var safeTitle = HtmlEscape(d.Title.Length <= 38 ? d.Title : d.Title.Substring(0, 38));

                bars.Add($"<text class=\"rm-csi-lbl\" x=\"14\" y=\"{yOff + 11}\" fill=\"#334155\" font-size=\"10\" font-weight=\"600\" font-family=\"Segoe UI, sans-serif\">{safeTitle}</text>" +
                         $"<rect class=\"rm-csi-track\" x=\"235\" y=\"{yOff}\" width=\"230\" height=\"13\" rx=\"4\" fill=\"#F1F5F9\"/>" +
                         $"<rect x=\"235\" y=\"{yOff}\" width=\"{barWidth}\" height=\"13\" rx=\"4\" fill=\"{color}\"/>" +
                         $"<text class=\"rm-csi-val\" x=\"473\" y=\"{yOff + 10}\" fill=\"#475569\" font-size=\"9.5\" font-family=\"Consolas, monospace\">{cnt}x ({uq} malz, {ar.ToString("0.0", CultureInfo.InvariantCulture)}m²)</text>");
                // Rows are 23 px apart from y = 38, so the seventh row ends at 38 + 6×23 + 13 =
                // 189, inside the default 210 px height.
                yOff += 23;
            }

            return $"<svg class=\"rm-csi-svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\" xmlns=\"http://www.w3.org/2000/svg\">" +
                   $"<rect class=\"rm-csi-bg\" width=\"{width}\" height=\"{height}\" rx=\"10\" fill=\"#FFFFFF\" stroke=\"#E2E8F0\"/>" +
                   "<text class=\"rm-csi-title\" x=\"14\" y=\"22\" fill=\"#0F172A\" font-size=\"11\" font-weight=\"700\" font-family=\"Segoe UI, sans-serif\">CSI MASTERFORMAT MALZEME DAĞILIMI (ODA BAZLI)</text>" +
                   string.Join("", bars) + "</svg>";
        }

        /// <summary>
        /// Wraps path markup in a 14 px, 24-unit icon. The stroke is currentColor, so the icon
        /// takes the text colour of the button it sits in, and aria-hidden keeps it out of
        /// accessibility output. Each Svg... property builds a fresh string on every access.
        /// </summary>
        private static string InlineSvg(string pathData) => "<svg width='14' height='14' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2' stroke-linecap='round' stroke-linejoin='round' style='vertical-align:-2px;margin-right:5px;flex-shrink:0;' aria-hidden='true'>" + pathData + "</svg>";
        private static string SvgLayers => InlineSvg("<polygon points='12 2 2 7 12 12 22 7 12 2'/><polyline points='2 17 12 22 22 17'/><polyline points='2 12 12 17 22 12'/>");
        private static string SvgRefresh => InlineSvg("<polyline points='23 4 23 10 17 10'/><polyline points='1 20 1 14 7 14'/><path d='M3.51 9a9 9 0 0 1 14.85-3.36L23 10M1 14l4.64 4.36A9 9 0 0 0 20.49 15'/>");
        private static string SvgTarget => InlineSvg("<circle cx='12' cy='12' r='10'/><circle cx='12' cy='12' r='6'/><circle cx='12' cy='12' r='2'/>");
        private static string SvgCube => InlineSvg("<path d='M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z'/><polyline points='3.27 6.96 12 12.01 20.73 6.96'/><line x1='12' y1='22.08' x2='12' y2='12'/>");
        private static string SvgDownload => InlineSvg("<path d='M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4'/><polyline points='7 10 12 15 17 10'/><line x1='12' y1='15' x2='12' y2='3'/>");
        private static string SvgTable => InlineSvg("<rect x='3' y='3' width='18' height='18' rx='2' ry='2'/><line x1='3' y1='9' x2='21' y2='9'/><line x1='3' y1='15' x2='21' y2='15'/><line x1='9' y1='9' x2='9' y2='21'/>");
        private static string SvgFileText => InlineSvg("<path d='M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z'/><polyline points='14 2 14 8 20 8'/><line x1='16' y1='13' x2='8' y2='13'/><line x1='16' y1='17' x2='8' y2='17'/>");
        private static string SvgEdit => InlineSvg("<path d='M11 4H4a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2v-7'/><path d='M18.5 2.5a2.121 2.121 0 0 1 3 3L12 15l-4 1 1-4 9.5-9.5z'/>");
        private static string SvgPrint => InlineSvg("<polyline points='6 9 6 2 18 2 18 9'/><path d='M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2'/><rect x='6' y='14' width='12' height='8'/>");
        private static string SvgCheck => InlineSvg("<path d='M9 11l3 3L22 4'/><path d='M21 12v7a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11'/>");

        /// <summary>
        /// Predicts for each report row whether writing the summary would change the target
        /// parameter. Every row lands in exactly one of readonly, unchanged or write, so the three
        /// counters add up to TotalRooms. A blank target name becomes "Comments".
        /// </summary>
        public static RoomMaterialWriteDryRunSummary BuildWriteDryRunFromReport(IDictionary<string, object> report, string targetParameter = "Comments",
            IDictionary<string, string> existingValuesByRoomId = null, ISet<string> readOnlyRoomIds = null)
        {
            var target = string.IsNullOrWhiteSpace(targetParameter) ? "Comments" : targetParameter.Trim();
            var rows = ExtractReportRows(report);
            var summary = new RoomMaterialWriteDryRunSummary
            {
                TargetParameter = target,
                TotalRooms = rows.Count
            };

            foreach (var row in rows)
            {
                var roomId = GetString(row, "Room ID", string.Empty).Trim();
                var roomNo = GetString(row, "Room Number", string.Empty);
                var roomName = GetString(row, "Room Name", string.Empty);
                var levelName = GetString(row, "Level", "-");
                var proposedValue = FormatRoomCommentsSummary(row);
                // Rooms missing from existingValuesByRoomId count as having an empty value, so any
                // non-empty proposal for them is counted as a write. The lookup uses the trimmed
                // Room ID.
                var currentValue = existingValuesByRoomId != null
                    && existingValuesByRoomId.TryGetValue(roomId, out var existing)
                        ? existing ?? string.Empty
                        : string.Empty;

                // The read-only check comes before the comparison, so a read-only room is reported
                // as readonly even when its current value already matches.
                if (readOnlyRoomIds != null && readOnlyRoomIds.Contains(roomId))
                {
                    summary.MissingOrReadOnly++;
                    summary.Items.Add(new RoomMaterialWriteDryRunItem
                    {
                        RoomId = roomId,
                        RoomNumber = roomNo,
                        RoomName = roomName,
                        LevelName = levelName,
                        CurrentValue = currentValue,
                        ProposedValue = proposedValue,
                        Action = "readonly"
                    });
                    continue;
                }

                // The comparison is ordinal and exact, so a difference only in case or trailing
                // whitespace still counts as a write.
                if (string.Equals(currentValue, proposedValue, StringComparison.Ordinal))
                {
                    summary.WillLeaveUnchanged++;
                    summary.Items.Add(new RoomMaterialWriteDryRunItem
                    {
                        RoomId = roomId,
                        RoomNumber = roomNo,
                        RoomName = roomName,
                        LevelName = levelName,
                        CurrentValue = currentValue,
                        ProposedValue = proposedValue,
                        Action = "unchanged"
                    });
                    continue;
                }

                summary.WillWrite++;
                summary.Items.Add(new RoomMaterialWriteDryRunItem
                {
                    RoomId = roomId,
                    RoomNumber = roomNo,
                    RoomName = roomName,
                    LevelName = levelName,
                    CurrentValue = currentValue,
                    ProposedValue = proposedValue,
                    Action = "write"
                });
            }

            return summary;
        }

        /// <summary>
        /// Assembles the whole standalone studio page: KPI tiles, CSI chart, a paged and filterable
        /// room table, the material summary tab and the dry-run tab. The inline script depends on
        /// the element ids and the data-id, data-level and data-warn attributes written here.
        /// </summary>
        public static string RenderMaterialCollectorHtmlString(
            IDictionary<string, object> report,
            RoomMaterialCoverageSummary coverage = null,
            CsiMasterFormatSummary csiSummary = null,
            string title = "Oda Malzeme & CSI MasterFormat Raporu",
            string lang = "tr",
            RoomMaterialWriteDryRunSummary dryRun = null,
            IDictionary<string, object> uiState = null)
        {
            var isEn = string.Equals((lang ?? "tr").Trim(), "en", StringComparison.OrdinalIgnoreCase);
            var rows = ExtractReportRows(report);
            var headers = ExtractReportHeaders(report);
            // A supplied coverage or CSI summary is used as given even if it came from other rows.
            // The material summary tab is always rebuilt from these rows.
            var summary = coverage ?? SummarizeRoomMaterialCoverage(rows);
            var divSummary = csiSummary ?? AggregateRoomMaterialsByCsiMasterFormatDivision(rows);
            var matSummaryRows = BuildMaterialSummaryRows(rows);

            var carbonSpark = RenderMaterialCollectorCsiSvg(divSummary, 560, 210);

            // The English title replaces the title only when the caller left the default Turkish
            // title; a custom title is kept in either language.
            var safeTitle = isEn && string.Equals(title, "Oda Malzeme & CSI MasterFormat Raporu", StringComparison.Ordinal)
                ? "Room Material & CSI MasterFormat Analytics Studio"
                : title;

            // Distinct levels for the filter dropdown, ignoring case. The option value is the
            // level text, and filterRows compares it exactly with each row's data-level.
            var levelOptions = rows
                .Select(r => GetString(r, "Level", string.Empty).Trim())
                .Where(l => l.Length > 0 && l != "-")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(l => l, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var levelOpts = new StringBuilder();
            foreach (var l in levelOptions)
            {
                levelOpts.Append("<option value=\"").Append(HtmlEscape(l)).Append("\">").Append(HtmlEscape(l)).Append("</option>");
            }

            // The first column holds the selection checkbox, which is why the page's
            // exportTableCsv starts reading cells at index 1.
            var thead = new StringBuilder();
            thead.Append("<th style='width:32px;text-align:center;'>").Append(isEn ? "Sel" : "Seç").Append("</th>");
            foreach (var h in headers)
            {
                thead.Append("<th>").Append(HtmlEscape(h)).Append("</th>");
            }

            var tbody = new StringBuilder();
            foreach (var row in rows)
            {
                // The escaped Room ID is used as the checkbox value, the data-id attribute and the
                // selectRevitRoom argument. The deck script sends only checkbox values made of
                // digits with no leading zero.
                var rid = HtmlEscape(GetString(row, "Room ID", string.Empty));
                var rlvl = HtmlEscape(GetString(row, "Level", string.Empty));
                var hasWarn = !string.IsNullOrEmpty(GetString(row, "Notes", string.Empty).Trim());
                var trClass = hasWarn ? "rm-row rm-row-note" : "rm-row";

                var tr = new StringBuilder();
                // stopPropagation keeps a click on the checkbox from firing the row's onclick.
                // Setting __prmRmRowTouched is what later lets an emptied selection be sent as
                // "__NONE__" instead of "".
                tr.Append("<td style='text-align:center;' onclick='event.stopPropagation();'><input type='checkbox' class='prm-row-chk' value='").Append(rid).Append("' onclick='event.stopPropagation();window.__prmRmRowTouched=true;if(window.updateStudioCheckedCount)window.updateStudioCheckedCount();if(window.__prmRmSyncCmdBar)window.__prmRmSyncCmdBar();'/></td>");
                foreach (var h in headers)
                {
                    // Escaping happens before newlines become <br/>, so the inserted line breaks
                    // are the only markup in a cell.
                    var cell = HtmlEscape(GetString(row, h, string.Empty)).Replace("\n", "<br/>");
                    tr.Append("<td>").Append(cell).Append("</td>");
                }
                tbody.Append("<tr class=\"").Append(trClass).Append("\" data-id=\"").Append(rid)
                    .Append("\" data-level=\"").Append(rlvl)
                    .Append("\" data-warn=\"").Append(hasWarn ? "1" : "0")
                    .Append("\" style=\"cursor:pointer;\" onclick=\"selectRevitRoom('").Append(rid).Append("')\">")
                    .Append(tr).Append("</tr>");
            }

            // The summary values are read back with SafeDouble and formatted invariantly, so the
            // rounded numbers from BuildMaterialSummaryRows show with fixed decimals.
            var matSummaryBody = new StringBuilder();
            foreach (var ms in matSummaryRows)
            {
                matSummaryBody
                    .Append("<tr>")
                    .Append("<td><strong>").Append(HtmlEscape(GetString(ms, "Material", "-"))).Append("</strong></td>")
                    .Append("<td><code>").Append(HtmlEscape(GetString(ms, "CSI Division", "-"))).Append("</code></td>")
                    .Append("<td>").Append(HtmlEscape(GetString(ms, "Category", "-"))).Append("</td>")
                    .Append("<td>").Append(HtmlEscape(GetString(ms, "Rooms", "0"))).Append("</td>")
                    .Append("<td>").Append(SafeDouble(ms, "Net Area (m²)").ToString("0.00", CultureInfo.InvariantCulture)).Append(" m²</td>")
                    .Append("<td>").Append(SafeDouble(ms, "Gross Area (m²)").ToString("0.00", CultureInfo.InvariantCulture)).Append(" m²</td>")
                    .Append("<td>").Append(SafeDouble(ms, "Est. Volume (m³)").ToString("0.000", CultureInfo.InvariantCulture)).Append(" m³</td>")
                    .Append("</tr>");
            }

            var dryRunBody = new StringBuilder();
            if (dryRun != null)
            {
                dryRunBody.Append("<div class=\"rm-dry-kpis\">")
                    .Append("<div class=\"rm-dry-kpi\"><span>").Append(isEn ? "Target Parameter" : "Hedef Parametre").Append("</span><strong>").Append(HtmlEscape(dryRun.TargetParameter)).Append("</strong></div>")
                    .Append("<div class=\"rm-dry-kpi\"><span>").Append(isEn ? "Will Write" : "Yazılacak").Append("</span><strong class=\"ok\">").Append(dryRun.WillWrite.ToString(CultureInfo.InvariantCulture)).Append("</strong></div>")
                    .Append("<div class=\"rm-dry-kpi\"><span>").Append(isEn ? "Unchanged" : "Değişmeyecek").Append("</span><strong>").Append(dryRun.WillLeaveUnchanged.ToString(CultureInfo.InvariantCulture)).Append("</strong></div>")
                    .Append("<div class=\"rm-dry-kpi\"><span>").Append(isEn ? "Read-Only / Missing" : "Salt Okunur / Eksik").Append("</span><strong class=\"warn\">").Append(dryRun.MissingOrReadOnly.ToString(CultureInfo.InvariantCulture)).Append("</strong></div>")
                    .Append("</div>");

                dryRunBody.Append("<table><thead><tr><th>").Append(isEn ? "Room ID" : "Mahal ID").Append("</th><th>No</th><th>").Append(isEn ? "Room" : "Mahal").Append("</th><th>").Append(isEn ? "Action" : "İşlem").Append("</th><th>").Append(isEn ? "Current Value" : "Mevcut Değer").Append("</th><th>").Append(isEn ? "Proposed Value" : "Yazılacak Değer").Append("</th></tr></thead><tbody>");
                // At most 200 dry-run items are listed, while the KPI counters above still reflect
                // every item.
                foreach (var item in dryRun.Items.Take(200))
                {
                    dryRunBody.Append("<tr><td><code>").Append(HtmlEscape(item.RoomId)).Append("</code></td><td><code>").Append(HtmlEscape(item.RoomNumber)).Append("</code></td><td><strong>").Append(HtmlEscape(item.RoomName)).Append("</strong></td><td><code>").Append(HtmlEscape(item.Action.ToUpperInvariant())).Append("</code></td><td>").Append(HtmlEscape(string.IsNullOrEmpty(item.CurrentValue) ? "-" : item.CurrentValue)).Append("</td><td>").Append(HtmlEscape(item.ProposedValue)).Append("</td></tr>");
                }
                dryRunBody.Append("</tbody></table>");
            }
            else
            {
                dryRunBody.Append("<div style=\"padding:20px;text-align:center;color:var(--prm-muted,#475569);\">")
                    .Append(isEn ? "Click <strong>Dry-Run Write Preview</strong> to inspect exact before/after parameter values for each room before writing into Revit." : "Revit oda parametrelerine yazmadan önce her mahal için eski/yeni değer farkını görmek üzere <strong>Dry-Run Yazım Ön İzleme</strong> çalıştırın.")
                    .Append("<div style=\"margin-top:10px;\"><button type=\"button\" onclick=\"if(window.__prmRunRoomMat)window.__prmRunRoomMat('dryrun_write')\">")
                    .Append(SvgCheck).Append(isEn ? "Run Dry-Run Write Preview" : "Dry-Run Yazım Ön İzleme").Append("</button></div></div>");
            }

            // The dominant division title is cut to 28 characters to fit its tile, and "—" is
            // shown when no division had any tags.
            var domDisplay = string.IsNullOrEmpty(divSummary.DominantDivision) ? "—" : divSummary.DominantDivision;
            if (domDisplay.Length > 28) domDisplay = domDisplay.Substring(0, 28);

            // The page script pages the room table 150 rows at a time. filterRows hides every row,
            // collects matches on folded text, level and warning flag, then shows one page slice.
            // Search text and row text both go through rmTrFold, so dotted and dotless i and other
            // Turkish letters match their ASCII forms. "</" in the UI-state JSON is escaped so the
            // data cannot close the script element. rmInit restores the saved search, filters,
            // page, tab and scroll, calling filterRows(false) so the restored page is kept.
            // exportTableCsv writes only the rows currently displayed.
            var html = "<!DOCTYPE html><html lang=\"" + (isEn ? "en" : "tr") + "\"><head><meta charset=\"utf-8\"/><title>" +
                HtmlEscape(safeTitle) + "</title>" +
                "<style>:root{--prm-bg:#F8FAFC;--prm-surface:#FFFFFF;--prm-surface-alt:#F1F5F9;--prm-border:#CBD5E1;--prm-text:#0F172A;--prm-muted:#475569;--prm-brand:#1763AB;--prm-ok:#059669;--prm-warn:#B45309;}" +
                "html.prm-dark,html[data-theme='dark']{--prm-bg:#0B111E;--prm-surface:#111927;--prm-surface-alt:#172235;--prm-border:#263449;--prm-text:#F8FAFC;--prm-muted:#94A3B8;--prm-brand:#60A5FA;--prm-ok:#34D399;--prm-warn:#FBBF24;}" +
                "*{box-sizing:border-box;}body{font-family:'Segoe UI',system-ui,sans-serif;background:var(--prm-bg);color:var(--prm-text);margin:0;padding:20px 24px;}" +
                ".wrap{max-width:1380px;margin:0 auto;}" +
                ".hdr{display:flex;justify-content:space-between;align-items:center;gap:12px;flex-wrap:wrap;background:linear-gradient(135deg,#0F294A 0%,#1763AB 100%);color:#FFFFFF;padding:18px 22px;border-radius:12px;margin-bottom:16px;}" +
                ".hdr h1{color:#FFFFFF !important;}" +
                ".brand-kicker{font-size:11px;font-weight:700;color:#BAE6FD;letter-spacing:0.08em;}" +
                ".hdr-btn{display:inline-flex;align-items:center;background:rgba(255,255,255,0.14);color:#FFFFFF;border:1px solid rgba(255,255,255,0.32);border-radius:7px;padding:7px 12px;font-size:12px;font-weight:600;cursor:pointer;}" +
                ".hdr-btn:hover{background:rgba(255,255,255,0.24);}" +
                ".kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(170px,1fr));gap:12px;margin-bottom:16px;}" +
                ".kpi{background:var(--prm-surface);border:1px solid var(--prm-border);border-radius:10px;padding:14px;}" +
                ".kpi-val{font-size:21px;font-weight:700;color:var(--prm-brand);}.kpi-lbl{font-size:11px;color:var(--prm-muted);text-transform:uppercase;margin-top:4px;font-weight:700;}" +
                ".panel{background:var(--prm-surface);border:1px solid var(--prm-border);border-radius:12px;padding:16px;margin-bottom:16px;overflow-x:auto;}" +
                ".tabs{display:flex;gap:8px;margin-bottom:12px;border-bottom:1px solid var(--prm-border);padding-bottom:8px;flex-wrap:wrap;}" +
                ".tab-btn{background:var(--prm-surface-alt);color:var(--prm-text);border:1px solid var(--prm-border);border-radius:7px;padding:7px 14px;font-size:12px;font-weight:700;cursor:pointer;}" +
                ".tab-btn.active{background:var(--prm-brand);color:#FFFFFF;border-color:var(--prm-brand);}" +
                ".toolbar{display:flex;gap:8px;margin-bottom:10px;align-items:center;flex-wrap:wrap;}" +
                "input[type=search],.rm-select{padding:7px 11px;border:1px solid var(--prm-border);border-radius:6px;font-size:12.5px;background:var(--prm-surface);color:var(--prm-text);}input[type=search]{flex:1;min-width:200px;}" +
                ".rm-pager{display:flex;gap:6px;align-items:center;margin-left:auto;font-size:11.5px;color:var(--prm-muted);}" +
                "button,.mini-btn{display:inline-flex;align-items:center;background:#1763AB;color:#FFF;border:none;border-radius:6px;padding:8px 14px;font-size:12px;font-weight:600;cursor:pointer;}" +
                ".mini-btn{background:var(--prm-surface-alt);color:var(--prm-text);border:1px solid var(--prm-border);padding:5px 10px;}.mini-btn:disabled{opacity:0.45;cursor:not-allowed;}" +
                ".rm-dry-kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:10px;margin-bottom:12px;}" +
                ".rm-dry-kpi{background:var(--prm-surface-alt);border:1px solid var(--prm-border);border-radius:8px;padding:10px 12px;}" +
                ".rm-dry-kpi span{display:block;font-size:10.5px;color:var(--prm-muted);text-transform:uppercase;font-weight:700;}" +
                ".rm-dry-kpi strong{font-size:18px;color:var(--prm-text);}.rm-dry-kpi strong.ok{color:var(--prm-ok);}.rm-dry-kpi strong.warn{color:var(--prm-warn);}" +
                "table{width:100%;border-collapse:collapse;font-size:12px;}th,td{padding:8px 10px;border-bottom:1px solid var(--prm-border);text-align:left;vertical-align:top;}th{background:var(--prm-surface-alt);font-weight:600;color:var(--prm-muted);font-size:11px;text-transform:uppercase;position:sticky;top:0;}" +
                "tr.rm-row-note{background:#FFFBEB;}tr.rm-row:hover{background:rgba(23,99,171,0.08) !important;}" +
                "html.prm-dark body,html[data-theme='dark'] body{background:#0B111E !important;color:#F8FAFC !important;}" +
                "html.prm-dark .kpi,html[data-theme='dark'] .kpi,html.prm-dark .panel,html[data-theme='dark'] .panel{background:#111927 !important;border-color:#263449 !important;color:#F8FAFC !important;}" +
                "html.prm-dark .kpi-val,html[data-theme='dark'] .kpi-val{color:#60A5FA !important;}html.prm-dark .kpi-lbl,html[data-theme='dark'] .kpi-lbl{color:#94A3B8 !important;}" +
                "html.prm-dark .tab-btn:not(.active),html[data-theme='dark'] .tab-btn:not(.active),html.prm-dark .mini-btn,html[data-theme='dark'] .mini-btn,html.prm-dark input[type=search],html[data-theme='dark'] input[type=search],html.prm-dark .rm-select,html[data-theme='dark'] .rm-select{background:#172235 !important;color:#F8FAFC !important;border-color:#334155 !important;}" +
                "html.prm-dark tr.rm-row-note,html[data-theme='dark'] tr.rm-row-note{background:rgba(245,158,11,0.14) !important;}html.prm-dark tr.rm-row:hover,html[data-theme='dark'] tr.rm-row:hover{background:#172235 !important;}" +
                "html.prm-dark .rm-csi-bg,html[data-theme='dark'] .rm-csi-bg{fill:#172235 !important;stroke:#263449 !important;}html.prm-dark .rm-csi-track,html[data-theme='dark'] .rm-csi-track{fill:#263449 !important;}html.prm-dark .rm-csi-title,html[data-theme='dark'] .rm-csi-title{fill:#F8FAFC !important;}html.prm-dark .rm-csi-lbl,html[data-theme='dark'] .rm-csi-lbl{fill:#E2E8F0 !important;}html.prm-dark .rm-csi-val,html[data-theme='dark'] .rm-csi-val{fill:#94A3B8 !important;}" +
                "@media print{body{background:#FFFFFF !important;color:#0F172A !important;padding:0;}#prmToolSpecificStudioDeck,.tabs,.toolbar,.hdr-btn{display:none !important;}.hdr{-webkit-print-color-adjust:exact;print-color-adjust:exact;}}" +
                "</style></head><body><div class=\"wrap\">" +
                "<div class=\"hdr\"><div><div class=\"brand-kicker\">VELTAVEX // ROOM MATERIAL &amp; CSI ANALYTICS</div><h1 style=\"margin:4px 0 0 0;font-size:20px;\">" +
                HtmlEscape(safeTitle) + "</h1></div><div style=\"display:flex;gap:8px;flex-wrap:wrap;\">" +
                "<button type=\"button\" class=\"hdr-btn\" onclick=\"exportTableCsv()\">" + SvgDownload + (isEn ? "Download CSV" : "CSV İndir") + "</button>" +
                "<button type=\"button\" class=\"hdr-btn\" onclick=\"window.print()\">" + SvgPrint + (isEn ? "Print / PDF" : "Yazdır / PDF") + "</button></div></div>" +
                "<div class=\"kpis\"><div class=\"kpi\"><div class=\"kpi-val\">" + summary.TotalRooms.ToString(CultureInfo.InvariantCulture) + "</div><div class=\"kpi-lbl\">" +
                (isEn ? "Total Rooms (" + summary.EnclosedRooms.ToString(CultureInfo.InvariantCulture) + " Enclosed)" : "Toplam Oda (" + summary.EnclosedRooms.ToString(CultureInfo.InvariantCulture) + " Kapalı)") + "</div></div>" +
                "<div class=\"kpi\"><div class=\"kpi-val\">" + summary.TotalAreaM2.ToString("0.00", CultureInfo.InvariantCulture) + " m²</div><div class=\"kpi-lbl\">" + (isEn ? "Total Net Area" : "Toplam Net Alan") + "</div></div>" +
                "<div class=\"kpi\"><div class=\"kpi-val\">" + summary.TotalVolumeM3.ToString("0.00", CultureInfo.InvariantCulture) + " m³</div><div class=\"kpi-lbl\">" + (isEn ? "Total Net Volume" : "Toplam Net Hacim") + "</div></div>" +
                "<div class=\"kpi\"><div class=\"kpi-val\">" + divSummary.TotalUniqueMaterials.ToString(CultureInfo.InvariantCulture) + "</div><div class=\"kpi-lbl\">" + (isEn ? "Unique Materials" : "Benzersiz Malzeme") + "</div></div>" +
                "<div class=\"kpi\"><div class=\"kpi-val\" style=\"font-size:13px;\">" + HtmlEscape(domDisplay) + "</div><div class=\"kpi-lbl\">" + (isEn ? "Dominant CSI Group" : "Baskın CSI Grubu") + "</div></div></div>" +
                "<div class=\"panel\">" + carbonSpark + "</div>" +
                "<div class=\"panel\"><div class=\"tabs\"><button type=\"button\" id=\"tabRoomsBtn\" class=\"tab-btn active\" onclick=\"switchRmTab('rooms')\">" + (isEn ? "Rooms (Room-by-Room: " : "Odalar (Room-by-Room: ") + rows.Count.ToString(CultureInfo.InvariantCulture) + ")</button>" +
                "<button type=\"button\" id=\"tabMatBtn\" class=\"tab-btn\" onclick=\"switchRmTab('materials')\">" + (isEn ? "Material Summary (CSI: " : "Malzeme Özeti (Material Summary: ") + matSummaryRows.Count.ToString(CultureInfo.InvariantCulture) + ")</button>" +
                "<button type=\"button\" id=\"tabDryBtn\" class=\"tab-btn\" onclick=\"switchRmTab('dryrun')\">" + (isEn ? "Dry-Run Parameter Write" : "Dry-Run Parametre Yazımı") + (dryRun != null ? " (" + dryRun.WillWrite.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty) + "</button></div>" +
                "<div id=\"rmTabRooms\"><div class=\"toolbar\"><input type=\"search\" id=\"qSearch\" placeholder=\"" + (isEn ? "Search room no, name, level or material..." : "Oda no, oda adı, kat veya malzeme ara...") + "\" oninput=\"filterRows(true)\"/>" +
                "<select id=\"rmLevelFilter\" class=\"rm-select\" onchange=\"filterRows(true)\"><option value=\"\">" + (isEn ? "All Levels" : "Tüm Katlar") + "</option>" + levelOpts + "</select>" +
                "<select id=\"rmWarnFilter\" class=\"rm-select\" onchange=\"filterRows(true)\"><option value=\"\">" + (isEn ? "All Rooms" : "Tüm Odalar") + "</option><option value=\"1\">" + (isEn ? "Warnings Only" : "Sadece Uyarılı") + "</option></select>" +
                "<button type=\"button\" class=\"mini-btn\" onclick=\"setRmVisibleChecked(true)\">" + (isEn ? "Select Visible" : "Görünenleri Seç") + "</button>" +
                "<button type=\"button\" class=\"mini-btn\" onclick=\"setRmVisibleChecked(false)\">" + (isEn ? "Clear" : "Seçimi Temizle") + "</button>" +
                "<span style=\"font-size:11.5px;color:var(--prm-muted);\">" + (isEn ? "Selected: " : "Seçili: ") + "<strong id=\"prmCheckedCount\">0</strong></span>" +
                "<div class=\"rm-pager\"><button type=\"button\" id=\"rmPrevPageBtn\" class=\"mini-btn\" onclick=\"changeRmPage(-1)\">" + (isEn ? "Prev" : "Önceki") + "</button><span id=\"rmPageInfo\">1 / 1</span><button type=\"button\" id=\"rmNextPageBtn\" class=\"mini-btn\" onclick=\"changeRmPage(1)\">" + (isEn ? "Next" : "Sonraki") + "</button></div></div>" +
                "<table id=\"rmTable\"><thead><tr>" + thead.ToString() + "</tr></thead><tbody>" + tbody.ToString() + "</tbody></table></div>" +
                "<div id=\"rmTabMaterials\" style=\"display:none;\"><table id=\"rmMatSummaryTable\"><thead><tr><th>" + (isEn ? "Material" : "Malzeme") + "</th><th>CSI Division</th><th>" + (isEn ? "Category" : "Kategori") + "</th><th>" + (isEn ? "Rooms" : "Oda Sayısı") + "</th><th>" + (isEn ? "Net Area (m²)" : "Net Alan (m²)") + "</th><th>" + (isEn ? "Gross Area (m²)" : "Brüt Alan (m²)") + "</th><th>" + (isEn ? "Est. Volume (m³)" : "Tahmini Hacim (m³)") + "</th></tr></thead><tbody>" + matSummaryBody.ToString() + "</tbody></table></div>" +
                "<div id=\"rmTabDryRun\" style=\"display:none;\">" + dryRunBody.ToString() + "</div>" +
                "</div></div>" +
                "<script>window.__prmRmRowTouched=false;window.__rmActiveTab='rooms';window.__rmPage=1;window.__rmPageSize=150;window.__rmInitialUiState=" + Json.Dumps(uiState ?? new Dictionary<string, object>(StringComparer.Ordinal), null, 128).Replace("</", "<\\/") + ";" +
                "function rmTrFold(s){return String(s||'').replace(/\\u0130/g,'i').replace(/I/g,'i').replace(/\\u0131/g,'i').replace(/[\\u015e\\u015f]/g,'s').replace(/[\\u011e\\u011f]/g,'g').replace(/[\\u00dc\\u00fc]/g,'u').replace(/[\\u00d6\\u00f6]/g,'o').replace(/[\\u00c7\\u00e7]/g,'c').toLowerCase();}" +
                "function selectRevitRoom(rid){if(!rid)return;try{window.location.href='revit://veltavex?cmd=select&ids='+encodeURIComponent(rid);}catch(e){}}" +
                "function switchRmTab(tab){window.__rmActiveTab=(tab==='materials'?'materials':(tab==='dryrun'?'dryrun':'rooms'));var r=document.getElementById('rmTabRooms'),m=document.getElementById('rmTabMaterials'),d=document.getElementById('rmTabDryRun'),rb=document.getElementById('tabRoomsBtn'),mb=document.getElementById('tabMatBtn'),db=document.getElementById('tabDryBtn');if(r)r.style.display=window.__rmActiveTab==='rooms'?'block':'none';if(m)m.style.display=window.__rmActiveTab==='materials'?'block':'none';if(d)d.style.display=window.__rmActiveTab==='dryrun'?'block':'none';if(rb)rb.classList.toggle('active',window.__rmActiveTab==='rooms');if(mb)mb.classList.toggle('active',window.__rmActiveTab==='materials');if(db)db.classList.toggle('active',window.__rmActiveTab==='dryrun');}" +
                "window.__prmRmCollectUiState=function(){var q=document.getElementById('qSearch'),lv=document.getElementById('rmLevelFilter'),wf=document.getElementById('rmWarnFilter');return {active_tab:window.__rmActiveTab||'rooms',search:q?q.value:'',level_filter:lv?lv.value:'',warn_filter:wf?wf.value:'',page:Number(window.__rmPage||1),scroll_y:Number(window.scrollY||0)};};" +
                "function setRmVisibleChecked(flag){window.__prmRmRowTouched=true;var trs=document.querySelectorAll('#rmTable tbody tr');for(var i=0;i<trs.length;i++){if(flag&&trs[i].style.display==='none')continue;var c=trs[i].querySelector('.prm-row-chk');if(c)c.checked=!!flag;}if(window.updateStudioCheckedCount)window.updateStudioCheckedCount();if(window.__prmRmSyncCmdBar)window.__prmRmSyncCmdBar();}" +
                "function filterRows(resetPage){if(resetPage)window.__rmPage=1;var qEl=document.getElementById('qSearch'),lvEl=document.getElementById('rmLevelFilter'),wfEl=document.getElementById('rmWarnFilter');var q=rmTrFold(qEl?qEl.value:'').trim();var lv=lvEl?lvEl.value:'';var wf=wfEl?wfEl.value:'';var trs=document.querySelectorAll('#rmTable tbody tr');var matched=[];for(var i=0;i<trs.length;i++){var t=rmTrFold(trs[i].textContent||trs[i].innerText||'');var rLv=trs[i].getAttribute('data-level')||'';var rW=trs[i].getAttribute('data-warn')||'0';var ok=(!q||t.indexOf(q)>=0)&&(!lv||rLv===lv)&&(!wf||rW===wf);trs[i].style.display='none';if(ok)matched.push(trs[i]);}var ps=Number(window.__rmPageSize||150);var tp=Math.max(1,Math.ceil(matched.length/ps));if(window.__rmPage>tp)window.__rmPage=tp;if(window.__rmPage<1)window.__rmPage=1;var st=(window.__rmPage-1)*ps;for(var k=st;k<Math.min(st+ps,matched.length);k++){matched[k].style.display='';}var pi=document.getElementById('rmPageInfo');if(pi)pi.textContent=window.__rmPage+' / '+tp+' ('+matched.length+')';var pb=document.getElementById('rmPrevPageBtn');if(pb)pb.disabled=(window.__rmPage<=1);var nb=document.getElementById('rmNextPageBtn');if(nb)nb.disabled=(window.__rmPage>=tp);}" +
                "function changeRmPage(delta){window.__rmPage=Number(window.__rmPage||1)+Number(delta||0);filterRows(false);}" +
                "window.__prmRmSyncCmdBar=function(){var cnt=document.querySelectorAll('#rmTable .prm-row-chk:checked').length;var base=" + Json.Dumps(isEn ? "Refresh Material Analysis" : "Malzeme Analizini Yenile", null, 128) + ";if(typeof window.__veltavexUpdateCommandBar==='function'){window.__veltavexUpdateCommandBar({primary:{label:cnt>0?(base+' ('+cnt+')'):base}});}};" +
                "function rmRegisterCommandBar(){var cfg={primary:{label:" + Json.Dumps(isEn ? "Refresh Material Analysis" : "Malzeme Analizini Yenile", null, 128) + ",disabled:false,onClick:function(){if(window.__prmRunRoomMat)window.__prmRunRoomMat('refresh');}},secondary:[{id:'rm-cmd-dryrun',label:" + Json.Dumps(isEn ? "Dry-Run Write" : "Dry-Run Yazım", null, 128) + ",tone:'success',onClick:function(){if(window.__prmRunRoomMat)window.__prmRunRoomMat('dryrun_write');}},{id:'rm-cmd-write',label:" + Json.Dumps(isEn ? "Write Parameter" : "Parametreye Yaz", null, 128) + ",onClick:function(){if(window.__prmRunRoomMat)window.__prmRunRoomMat('write_comments');}},{id:'rm-cmd-open',label:" + Json.Dumps(isEn ? "Open 3D View" : "3B Görünüm", null, 128) + ",onClick:function(){if(window.__prmRunRoomMat)window.__prmRunRoomMat('open_view');}}],syncText:" + Json.Dumps((isEn ? "Rooms: " : "Oda: ") + rows.Count.ToString(CultureInfo.InvariantCulture), null, 128) + ",syncTone:'idle'};window.__prmPendingCmdBarConfig=cfg;if(typeof window.__veltavexRegisterCommandBar==='function'){window.__veltavexRegisterCommandBar(cfg);}}" +
                "function exportTableCsv(){var rows=document.querySelectorAll('#rmTable tr');var csv=[];for(var i=0;i<rows.length;i++){if(rows[i].style.display==='none')continue;var cols=rows[i].querySelectorAll('th,td');var r=[];for(var j=1;j<cols.length;j++){var txt=(cols[j].innerText||cols[j].textContent||'').replace(/\"/g,'\"\"');r.push('\"'+txt+'\"');}csv.push(r.join(','));}var blob=new Blob(['\\uFEFF'+csv.join('\\r\\n')],{type:'text/csv;charset=utf-8;'});var a=document.createElement('a');a.href=URL.createObjectURL(blob);a.download='oda_malzeme_raporu.csv';a.click();}" +
                "function rmInit(){var st=window.__rmInitialUiState||{};if(st.search){var q=document.getElementById('qSearch');if(q)q.value=String(st.search);}if(st.level_filter){var lv=document.getElementById('rmLevelFilter');if(lv)lv.value=String(st.level_filter);}if(st.warn_filter){var wf=document.getElementById('rmWarnFilter');if(wf)wf.value=String(st.warn_filter);}if(st.page){window.__rmPage=Math.max(1,Number(st.page)||1);}filterRows(false);if(st.active_tab){switchRmTab(st.active_tab);}rmRegisterCommandBar();if(st.scroll_y&&typeof window.scrollTo==='function'){window.scrollTo(0,Number(st.scroll_y)||0);}}" +
                "if(document.readyState==='loading'){window.addEventListener('DOMContentLoaded',rmInit);}else{rmInit();}" +
                "</script></body></html>";

            // The assembled page is passed through InjectVeltavexBrandingIntoHtml before it is
            // returned.
            return Veltavex.Shared.Reports.BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(html, 24);
        }

        /// <summary>
        /// Short overload that turns on deducted openings, breakdown, finish schedule and skirting,
        /// and uses a 100 mm skirting height, the default parameter list and Turkish labels.
        /// </summary>
        public static RoomMaterialCommandDeckFragments BuildCommandDeckFragments(
            string currentScope = "All Rooms",
            IReadOnlyList<string> selectedLevels = null,
            bool incArea = true,
            bool incVol = true,
            bool incElem = true,
            bool incMat = true,
            IReadOnlyList<string> allLevelNames = null)
        {
            return BuildCommandDeckFragments(currentScope, selectedLevels, incArea, incVol, incElem, incMat, allLevelNames, true, true, true, true, 100.0, null, "Comments", "tr");
        }

        public static RoomMaterialCommandDeckFragments BuildCommandDeckFragments(
            string currentScope,
            IReadOnlyList<string> selectedLevels,
            bool incArea,
            bool incVol,
            bool incElem,
            bool incMat,
            IReadOnlyList<string> allLevelNames,
            bool deductOpenings,
            bool incBreakdown,
            bool incFinishSchedule,
            bool incSkirting,
            double skirtingHeightMm = 100.0,
            IReadOnlyList<string> targetParameters = null,
            string selectedTargetParam = "Comments",
            string lang = "tr")
        {
            var isEn = string.Equals((lang ?? "tr").Trim(), "en", StringComparison.OrdinalIgnoreCase);
            var safeScope = string.IsNullOrWhiteSpace(currentScope) ? "All Rooms" : currentScope.Trim();
            // Only the button matching the scope, compared ignoring case, gets "is-active" after
            // trimming; the others get an empty class. The level chip row is displayed only for
            // "By Level".
            var selActive = string.Equals(safeScope, "Selected Rooms", StringComparison.OrdinalIgnoreCase) ? " is-active" : "";
            var allActive = string.Equals(safeScope, "All Rooms", StringComparison.OrdinalIgnoreCase) ? " is-active" : "";
            var lvlActive = string.Equals(safeScope, "By Level", StringComparison.OrdinalIgnoreCase) ? " is-active" : "";
            var levelsDisplay = string.Equals(safeScope, "By Level", StringComparison.OrdinalIgnoreCase) ? "flex" : "none";

            // When selectedLevels is null every chip starts ticked; otherwise only levels found by
            // ordinal match do. Blank level names get no chip.
            var selectedSet = new HashSet<string>(selectedLevels ?? Array.Empty<string>(), StringComparer.Ordinal);
            var chipsHtml = new StringBuilder();
            if (allLevelNames != null)
            {
                foreach (var l in allLevelNames)
                {
                    if (!string.IsNullOrWhiteSpace(l))
                    {
                        var isChecked = (selectedLevels == null || selectedSet.Contains(l));
                        var safeL = HtmlEscape(l);
                        chipsHtml.Append("<label class=\"deck-chk prm-rm-lvl-chip\" style=\"background:var(--prm-surface-alt,#F8FAFC);padding:3px 8px;border:1px solid var(--prm-border,#E2E8F0);border-radius:5px;\">")
                            .Append("<input type=\"checkbox\" class=\"prm-rm-lvl-chk\" data-prm-multi=\"levels\" value=\"")
                            .Append(safeL).Append("\" ").Append(isChecked ? "checked" : "")
                            .Append("/> ").Append(safeL).Append("</label>");
                    }
                }
            }

            var targetOpts = new StringBuilder();
            // A null or empty parameter list offers only "Comments". The matching option is marked
            // selected ignoring case, and if none matches no option carries the attribute.
            var paramsList = (targetParameters == null || targetParameters.Count == 0) ? new[] { "Comments" } : targetParameters;
            var curParam = string.IsNullOrWhiteSpace(selectedTargetParam) ? "Comments" : selectedTargetParam.Trim();
            foreach (var rp in paramsList)
            {
                var safeRp = HtmlEscape(rp);
                var selAttr = string.Equals(rp, curParam, StringComparison.OrdinalIgnoreCase) ? " selected" : "";
                targetOpts.Append("<option value=\"").Append(safeRp).Append("\"").Append(selAttr).Append(">").Append(safeRp).Append("</option>");
            }

            var heroMeta = "<span class=\"hero-pill\">" + (isEn ? "Scope: " : "Kapsam: ") + "<b>" + HtmlEscape(safeScope) + "</b></span>";

            // Deck markup. Each button's data-action value equals the sub-action it passes to
            // __prmRunRoomMat, which is how the script finds the clicked button to hand on to
            // veltavexStudioAction. The input ids and data-prm-key attributes are the ones the
            // script below reads.
            var body = "<div class=\"deck\" id=\"prmRoomMatDeck\" data-tool-id=\"room_materials\"><div class=\"deck-head\"><div><div class=\"deck-title\">" +
                SvgLayers + (isEn ? "Room Material, Surface Takeoff &amp; CSI MasterFormat Control Deck" : "Oda Malzeme, Yüzey Metrajı &amp; CSI MasterFormat Kontrol Paneli") +
                "</div><div class=\"deck-sub\">" +
                (isEn ? "Manage SpatialElementBoundaryCalculator net/gross finish areas, opening deductions, skirting, Finish Schedule, and CSI analytics." : "SpatialElementBoundaryCalculator net/brüt malzeme alanı, açıklık düşümü, süpürgelik, Finish Schedule ve CSI analitiğini buradan yönetin") +
                "</div></div></div><div class=\"deck-row\">" +
                "<div class=\"deck-field\"><span class=\"deck-lbl\">" + (isEn ? "Room Scope" : "Oda Kapsamı") + "</span><div class=\"deck-seg\"><button type=\"button\" data-rm-scope=\"Selected Rooms\" class=\"" + selActive.Trim() + "\" onclick=\"__prmSetRmScope('Selected Rooms')\">" + (isEn ? "Selected Rooms" : "Seçili Odalar") + "</button><button type=\"button\" data-rm-scope=\"All Rooms\" class=\"" + allActive.Trim() + "\" onclick=\"__prmSetRmScope('All Rooms')\">" + (isEn ? "All Rooms" : "Tüm Odalar") + "</button><button type=\"button\" data-rm-scope=\"By Level\" class=\"" + lvlActive.Trim() + "\" onclick=\"__prmSetRmScope('By Level')\">" + (isEn ? "By Level" : "Kata Göre") + "</button></div></div>" +
                "<div class=\"deck-field\"><span class=\"deck-lbl\">" + (isEn ? "Report Columns &amp; Takeoff Scope" : "Rapor Sütunları &amp; Metraj Kapsamı") + "</span><div style=\"display:flex;gap:10px;align-items:center;flex-wrap:wrap;\">" +
                "<label class=\"deck-chk\"><input type=\"checkbox\" id=\"prmRmArea\" data-prm-key=\"area\" " + (incArea ? "checked" : "") + "/> " + (isEn ? "Area (m²)" : "Alan (m²)") + "</label>" +
                "<label class=\"deck-chk\"><input type=\"checkbox\" id=\"prmRmVol\" data-prm-key=\"vol\" " + (incVol ? "checked" : "") + "/> " + (isEn ? "Volume (m³)" : "Hacim (m³)") + "</label>" +
                "<label class=\"deck-chk\"><input type=\"checkbox\" id=\"prmRmElem\" data-prm-key=\"elem\" " + (incElem ? "checked" : "") + "/> " + (isEn ? "Elements" : "Elemanlar") + "</label>" +
                "<label class=\"deck-chk\"><input type=\"checkbox\" id=\"prmRmMat\" data-prm-key=\"mat\" " + (incMat ? "checked" : "") + "/> " + (isEn ? "Materials" : "Malzemeler") + "</label>" +
                "<label class=\"deck-chk\"><input type=\"checkbox\" id=\"prmRmDeduct\" data-prm-key=\"deduct_openings\" " + (deductOpenings ? "checked" : "") + "/> " + (isEn ? "Deduct Openings (Net)" : "Açıklıkları Düş (Net)") + "</label>" +
                "<label class=\"deck-chk\"><input type=\"checkbox\" id=\"prmRmBreakdown\" data-prm-key=\"breakdown\" " + (incBreakdown ? "checked" : "") + "/> " + (isEn ? "Net/Gross Breakdown" : "Net/Brüt Kırılım") + "</label>" +
                "<label class=\"deck-chk\"><input type=\"checkbox\" id=\"prmRmFinishSched\" data-prm-key=\"finish_schedule\" " + (incFinishSchedule ? "checked" : "") + "/> Finish Schedule</label>" +
                "<label class=\"deck-chk\"><input type=\"checkbox\" id=\"prmRmSkirting\" data-prm-key=\"skirting\" " + (incSkirting ? "checked" : "") + "/> " + (isEn ? "Skirting" : "Süpürgelik") + "</label>" +
                "</div></div>" +
                "<div class=\"deck-field\"><span class=\"deck-lbl\">" + (isEn ? "Skirting H (mm)" : "Süpürgelik Yük. (mm)") + "</span><input type=\"text\" id=\"prmRmSkirtH\" data-prm-key=\"skirting_height_mm\" value=\"" + skirtingHeightMm.ToString("G", CultureInfo.InvariantCulture) + "\" style=\"width:72px;padding:5px 7px;border:1px solid var(--prm-border,#CBD5E1);border-radius:6px;font-size:12px;background:var(--prm-surface,#FFFFFF);color:var(--prm-text,#0F172A);\"/></div>" +
                "<div class=\"deck-field\"><span class=\"deck-lbl\">" + (isEn ? "Target Room Parameter" : "Yazılacak Oda Parametresi") + "</span><select id=\"prmRmTargetParam\" data-prm-key=\"target_param\" style=\"padding:5px 8px;border:1px solid var(--prm-border,#CBD5E1);border-radius:6px;font-size:12px;background:var(--prm-surface,#FFFFFF);color:var(--prm-text,#0F172A);\">" + targetOpts + "</select></div>" +
                "<div class=\"deck-actions\" style=\"flex-wrap:wrap;\">" +
                "<button type=\"button\" class=\"deck-btn\" data-action=\"refresh\" onclick=\"__prmRunRoomMat('refresh')\">" + SvgRefresh + (isEn ? "Refresh Analysis" : "Analizi Yenile") + "</button>" +
                "<button type=\"button\" class=\"deck-btn secondary\" data-action=\"dryrun_write\" onclick=\"__prmRunRoomMat('dryrun_write')\">" + SvgCheck + (isEn ? "Dry-Run Write" : "Dry-Run Yazım") + "</button>" +
                "<button type=\"button\" class=\"deck-btn warn\" data-action=\"write_comments\" onclick=\"__prmRunRoomMat('write_comments')\" title=\"" + (isEn ? "Writes room surface finish summary into target Revit parameter" : "Oda yüzey malzeme özetini seçilen Revit oda parametresine yazar") + "\">" + SvgEdit + (isEn ? "Write Summary to Parameter" : "Parametreye Metraj Yaz") + "</button>" +
                "<details class=\"prm-rm-dd\">" +
                "<summary class=\"deck-btn ghost\">" + SvgTarget + (isEn ? "Revit Tools" : "Revit Araçları") + "</summary>" +
                "<div class=\"prm-rm-dd-menu\">" +
                "<button type=\"button\" class=\"deck-btn ghost\" data-action=\"preview_rooms\" onclick=\"__prmRunRoomMat('preview_rooms')\">" + SvgTarget + (isEn ? "Preview Scope" : "Önizle") + "</button>" +
                "<button type=\"button\" class=\"deck-btn ghost\" data-action=\"select_rooms\" onclick=\"__prmRunRoomMat('select_rooms')\">" + SvgTarget + (isEn ? "Select in Revit" : "Revit'te Seç") + "</button>" +
                "<button type=\"button\" class=\"deck-btn ghost\" data-action=\"sectionbox\" onclick=\"__prmRunRoomMat('sectionbox')\">" + SvgCube + (isEn ? "3D Section Box" : "3B Kesit") + "</button>" +
                "<button type=\"button\" class=\"deck-btn ghost\" data-action=\"open_view\" onclick=\"__prmRunRoomMat('open_view')\">" + SvgCube + (isEn ? "Open 3D View" : "3B Görünümü Aç") + "</button>" +
                "<button type=\"button\" class=\"deck-btn ghost\" data-action=\"classic\" onclick=\"veltavexStudioAction('room_materials','classic',{},this)\">" + (isEn ? "Classic Window..." : "Klasik Pencere...") + "</button>" +
                "</div>" +
                "</details>" +
                "<details class=\"prm-rm-dd\">" +
                "<summary class=\"deck-btn ghost\">" + SvgDownload + (isEn ? "Reports / Export" : "Rapor / Dışa Aktar") + "</summary>" +
                "<div class=\"prm-rm-dd-menu\">" +
                "<button type=\"button\" class=\"deck-btn ghost\" data-action=\"export_csv\" onclick=\"__prmRunRoomMat('export_csv')\">" + SvgDownload + "CSV</button>" +
                "<button type=\"button\" class=\"deck-btn ghost\" data-action=\"export_xlsx\" onclick=\"__prmRunRoomMat('export_xlsx')\">" + SvgTable + "Excel (.xlsx)</button>" +
                "<button type=\"button\" class=\"deck-btn ghost\" data-action=\"export_html\" onclick=\"__prmRunRoomMat('export_html')\">" + SvgFileText + "HTML</button>" +
                "<button type=\"button\" class=\"deck-btn ghost\" data-action=\"export_html_report\" onclick=\"__prmRunRoomMat('export_html_report')\">" + SvgPrint + (isEn ? "Printable Executive Report" : "Yazdırılabilir Yönetici Raporu") + "</button>" +
                "</div></details>" +
                "</div></div>" +
                "<div id=\"prmRmLevelsRow\" style=\"display:" + levelsDisplay + ";flex-wrap:wrap;gap:6px;margin-top:10px;padding-top:10px;border-top:1px dashed var(--prm-border,#E2E8F0);align-items:center;\"><span style=\"font-size:10px;font-weight:700;color:var(--prm-muted,#475569);margin-right:6px;\">" + (isEn ? "ACTIVE LEVEL FILTER:" : "AKTİF KAT FİLTRESİ:") + "</span><button type=\"button\" class=\"mini-btn\" onclick=\"__prmSetRmLevels(true)\">" + (isEn ? "All" : "Tümü") + "</button><button type=\"button\" class=\"mini-btn\" onclick=\"__prmSetRmLevels(false)\">" + (isEn ? "Clear" : "Temizle") + "</button>" + chipsHtml.ToString() + "</div></div>";

            // Serialises every deck control into string flags for veltavexStudioAction. levels is
            // "" when no level chips exist and "__NONE__" when chips exist but none is ticked, so
            // "no filter" stays distinct from "filter that excludes all". selected_row_ids is
            // built the same way: ids joined by commas, "__NONE__" once row checkboxes were
            // touched and left empty, and "" otherwise. Only ticked values that are positive
            // integers without leading zeros are sent. Skirting height and target parameter fall
            // back to "100" and "Comments" when their inputs are empty. The scope goes in through
            // Json.Dumps so quotes in it stay inside the string literal.
            var js = "window.__prmRmScope = " + Json.Dumps(safeScope, null, 128) + ";\n" +
                "window.__prmSetRmLevels = function(flag) {\n" +
                "  var chks = document.querySelectorAll('.prm-rm-lvl-chk');\n" +
                "  for (var i = 0; i < chks.length; i++) { chks[i].checked = !!flag; }\n" +
                "};\n" +
                "window.__prmSetRmScope = function(sc) {\n" +
                "  window.__prmRmScope = sc;\n" +
                "  var btns = document.querySelectorAll('[data-rm-scope]');\n" +
                "  for (var i = 0; i < btns.length; i++) {\n" +
                "    btns[i].classList.toggle('is-active', btns[i].getAttribute('data-rm-scope') === sc);\n" +
                "  }\n" +
                "  var lvRow = document.getElementById('prmRmLevelsRow');\n" +
                "  if (lvRow) lvRow.style.display = (sc === 'By Level') ? 'flex' : 'none';\n" +
                "};\n" +
                "window.__prmRunRoomMat = function(subAction) {\n" +
                "  var lvls = [];\n" +
                "  var chks = document.querySelectorAll('.prm-rm-lvl-chk');\n" +
                "  for (var i = 0; i < chks.length; i++) {\n" +
                "    if (chks[i].checked) lvls.push(chks[i].value);\n" +
                "  }\n" +
                "  var rowChecks = document.querySelectorAll('#rmTable input.prm-row-chk');\n" +
                "  var rowIds = [];\n" +
                "  for (var j = 0; j < rowChecks.length; j++) {\n" +
                "    if (rowChecks[j].checked && /^[1-9][0-9]*$/.test(rowChecks[j].value)) rowIds.push(rowChecks[j].value);\n" +
                "  }\n" +
                "  var btn = document.querySelector('#prmRoomMatDeck [data-action=\"' + subAction + '\"]');\n" +
                "  var tpEl = document.getElementById('prmRmTargetParam');\n" +
                "  var shEl = document.getElementById('prmRmSkirtH');\n" +
                "  var uiSt = (typeof window.__prmRmCollectUiState === 'function') ? window.__prmRmCollectUiState() : {};\n" +
                "  veltavexStudioAction('room_materials', subAction, {\n" +
                "    scope: window.__prmRmScope || 'All Rooms',\n" +
                "    levels: chks.length ? (lvls.length ? lvls.join('|') : '__NONE__') : '',\n" +
                "    area: (document.getElementById('prmRmArea') && document.getElementById('prmRmArea').checked) ? '1' : '0',\n" +
                "    vol: (document.getElementById('prmRmVol') && document.getElementById('prmRmVol').checked) ? '1' : '0',\n" +
                "    elem: (document.getElementById('prmRmElem') && document.getElementById('prmRmElem').checked) ? '1' : '0',\n" +
                "    mat: (document.getElementById('prmRmMat') && document.getElementById('prmRmMat').checked) ? '1' : '0',\n" +
                "    deduct_openings: (document.getElementById('prmRmDeduct') && document.getElementById('prmRmDeduct').checked) ? '1' : '0',\n" +
                "    breakdown: (document.getElementById('prmRmBreakdown') && document.getElementById('prmRmBreakdown').checked) ? '1' : '0',\n" +
                "    finish_schedule: (document.getElementById('prmRmFinishSched') && document.getElementById('prmRmFinishSched').checked) ? '1' : '0',\n" +
                "    skirting: (document.getElementById('prmRmSkirting') && document.getElementById('prmRmSkirting').checked) ? '1' : '0',\n" +
                "    skirting_height_mm: shEl ? String(shEl.value || '100') : '100',\n" +
                "    target_param: tpEl ? String(tpEl.value || 'Comments') : 'Comments',\n" +
                "    selected_row_ids: (rowIds.length ? rowIds.join(',') : (window.__prmRmRowTouched ? '__NONE__' : '')),\n" +
                "    ui_state: uiSt\n" +
                "  }, btn);\n" +
                "};\n";

            // Three separate fragments are returned so the host can place the scope pill, the deck
            // body and its script independently; the script expects the body's element ids to be
            // present.
            return new RoomMaterialCommandDeckFragments
            {
                HeroMetaHtml = heroMeta,
                BodyHtml = body,
                JsHtml = js
            };
        }

        /// <summary>
        /// Narrows the ids of the chosen scope to the rows ticked in the report. Blank scope ids
        /// are dropped after trimming and duplicates are kept. Example: scope "10", "11", "12" with
        /// selection "12", "99", "__NONE__" gives ("12") and false.
        /// </summary>
        public static (List<string> Ids, bool AppliedSelection) FilterTargetRoomIdsBySelection(
            IEnumerable<string> scopeRoomIds,
            bool hasExplicitSelection,
            IEnumerable<string> selectedRowIds)
        {
            var scope = new List<string>();
            if (scopeRoomIds != null)
            {
                foreach (var id in scopeRoomIds)
                {
                    var t = (id ?? string.Empty).Trim();
                    if (t.Length > 0)
                    {
                        scope.Add(t);
                    }
                }
            }

            // Without an explicit selection the trimmed scope list is returned unchanged with the
            // flag false.
            if (!hasExplicitSelection)
            {
                return (scope, false);
            }

            var allowed = new HashSet<string>(StringComparer.Ordinal);
            if (selectedRowIds != null)
            {
                foreach (var id in selectedRowIds)
                {
                    var t = (id ?? string.Empty).Trim();
                    if (t.Length > 0 && !string.Equals(t, "__NONE__", StringComparison.Ordinal))
                    {
                        allowed.Add(t);
                    }
                }
            }

            // An explicit selection made only of "__NONE__" or blanks returns an empty list with
            // the flag true, so no room is targeted.
            if (allowed.Count == 0)
            {
                return (new List<string>(), true);
            }

            // The intersection keeps scope order and duplicates. Selected ids outside the scope
            // are ignored, and the flag returned here is false.
            var filtered = scope.Where(id => allowed.Contains(id)).ToList();
            return (filtered, false);
        }
    }
}
