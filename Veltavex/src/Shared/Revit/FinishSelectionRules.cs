/*
 * Finish-selection rules for the finish tools: finish category names, finish codes and schedule
 * columns are normalised so they can be matched against finish type names. Column names come from
 * LoadOrSaveFinishColumnSettings or SuggestScheduleColumnMappings. ResolveScheduleColumnMapping
 * turns those names into column indexes, and the mapped rows feed BuildFinishScheduleLookup.
 * Separately, finish codes are filtered through the exception patterns, matched against type names
 * to build dropdown options, and user choices are written onto ChangeFinishesRow objects. Element
 * ids are then collected from those rows. The class keeps no mutable state beyond its compiled
 * regexes and reads and writes user configuration only in LoadOrSaveFinishColumnSettings. Reports,
 * CSV rows and takeoff figures are delegated to the report rule classes, and the remaining helpers
 * cover polygon geometry and length parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Tools.ChangeFinishes;
using Veltavex.Tools.FinishByRoomData;

namespace Veltavex.Shared.Revit
{
    /// <summary>
    /// Finish-code filtering, finish-type matching, schedule column mapping and related
    /// helpers for the Change Finishes and room finish tools.
    /// </summary>
    public static class FinishSelectionRules
  {
    /// <summary>
    /// Default schedule parameter names; the first four seed the optional arguments of
    /// ResolveScheduleColumnMapping and the fallback values in LoadOrSaveFinishColumnSettings.
    /// </summary>
    public const string DefaultRoomNameParam = "Name";
    public const string DefaultWallCodeParam = "Duvar Tipi Kodu";
    public const string DefaultFloorCodeParam = "Döşeme Tipi Kodu";
    public const string DefaultCeilingCodeParam = "Tavan Tipi Kodu";
    public const string DefaultBaseCodeParam = "Base Finish";

    /// <summary>User config section for the Change Finishes column settings.</summary>
    public const string FinishConfigSection = "change_finishes";
    /// <summary>User config section for room finish data.</summary>
    public const string RoomFinishesConfigSection = "finish_by_room_data";
    /// <summary>Sentinel for an explicit empty selection (distinct from "no filter" which is absent).</summary>
    public const string EmptySelectionSentinel = "__NONE__";

    /// <summary>
    /// Accepts an optional sign, digits with an optional '.' or ',' decimal part, or a separator
    /// followed by digits, then an optional exponent: "12", "1,5", ".5" and "1e3" pass, "1.2.3"
    /// does not.
    /// </summary>
    private static readonly Regex StudioNumberRegex = new Regex(
        "^[+-]?(?:\\d+(?:[.,]\\d*)?|[.,]\\d+)(?:[eE][+-]?\\d+)?$",
        RegexOptions.Compiled);

    /// <summary>
    /// Metric length with an optional sign, optional spaces and a case-insensitive unit; group 1 is
    /// the number and group 2 the unit, so "2.5 M" gives "2.5" and "M".
    /// </summary>
    private static readonly Regex StudioMetricLengthRegex = new Regex(
        "^([+-]?\\s*\\d+(?:[.,]\\d+)?)\\s*(mm|cm|m)\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Pure fraction such as "3/4"; no sign or decimals are allowed, so those inputs fall through
    /// to the plain-number parser.
    /// </summary>
    private static readonly Regex StudioPureFractionRegex = new Regex(
        "^(\\d+)\\s*/\\s*(\\d+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Mixed fraction where the whole part is separated by spaces or a single hyphen, as in "1 1/2"
    /// or "1-1/2".
    /// </summary>
    private static readonly Regex StudioMixedFractionRegex = new Regex(
        "^(\\d+)(?:\\s+|-)(\\d+)\\s*/\\s*(\\d+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Splits at the first feet marker (an apostrophe, or "feet"/"ft" at a word boundary with an
    /// optional dot); group 1 is the text before it and group 2 everything after. The lazy prefix
    /// makes the split happen at the earliest marker.
    /// </summary>
    private static readonly Regex StudioFeetSplitRegex = new Regex(
        "^(.*?)(?:'|\\b(?:feet|ft)\\.?)(.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches text ending in an inch marker (a double quote, or "inches"/"inch"/"in" at a word
    /// boundary with an optional dot); group 1 is the value before the marker.
    /// </summary>
    private static readonly Regex StudioInchesSuffixRegex = new Regex(
        "^(.*?)(?:\"|\\b(?:inches|inch|in)\\.?)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Canonical category key (Wall, Skirting, Floor, Ceiling; otherwise the repaired text).</summary>
    public static string NormalizeFinishCategory(string category)
    {
        // Mojibake is repaired before lower-casing, so damaged Turkish letters can still reach the
        // lists below; a null category becomes empty text.
        string raw = TurkishText.RepairTurkishMojibake(category ?? "").Trim();
        string key = raw.ToLowerInvariant();
        string[] wall = { "wall", "walls", "walling", "duvar", "duvarlar" };
        string[] skirting = { "base", "base finish", "skirting", "skirtings", "süpürgelik", "supurgelik", "süpürgelikler", "supurgelikler" };
        string[] floor = { "floor", "floors", "flooring", "döşeme", "doseme", "döşemeler", "dosemeler" };
        string[] ceiling = { "ceiling", "ceilings", "tavan", "tavanlar" };
        // The lists are checked in the order wall, skirting, floor, ceiling against the trimmed,
        // lower-cased key, so " Floors " yields "Floor".
        if (wall.Contains(key))
        {
            return "Wall";
        }

        if (skirting.Contains(key))
        {
            return "Skirting";
        }

        if (floor.Contains(key))
        {
            return "Floor";
        }

        if (ceiling.Contains(key))
        {
            return "Ceiling";
        }

        // Blank input defaults to "Wall"; any other unknown text is returned repaired and trimmed,
        // with its original casing kept.
        return string.IsNullOrEmpty(raw) ? "Wall" : raw;
    }

    /// <summary>
    /// Row status: a schedule code without a selection is unresolved; a selection that
    /// differs from the current type will change; otherwise unchanged.
    /// </summary>
    public static string ComputeFinishRowStatus(string currentType, string scheduleCode, string selectedFinish)
    {
        string current = TurkishText.RepairTurkishMojibake(currentType ?? "");
        string code = TurkishText.RepairTurkishMojibake(scheduleCode ?? "");
        string selected = TurkishText.RepairTurkishMojibake(selectedFinish ?? "");
        // An unresolved code takes precedence: code "FL-01" with an empty selection is "Unresolved
        // Code" even when the current type is empty too. An empty code with an empty selection
        // falls through to "Unchanged".
        if (!string.IsNullOrEmpty(code) && string.IsNullOrEmpty(selected))
        {
            return "Unresolved Code";
        }

        // The comparison is ordinal, so a selection differing from the current type only in letter
        // case still counts as a change.
        if (!string.IsNullOrEmpty(selected) && !string.Equals(selected, current, StringComparison.Ordinal))
        {
            return "Will Change";
        }

        return "Unchanged";
    }

    /// <summary>
    /// One unique finish-type change per element; a conflicting second choice throws.
    /// </summary>
    public static void AddUniqueTypeChange(
        IDictionary<long, long> plan,
        long targetElementId,
        long typeId)
    {
        if (plan == null)
        {
            throw new ArgumentNullException(nameof(plan));
        }

        // Recording the same type twice for an element is a no-op; only a different type id for an
        // already planned element throws.
        if (plan.TryGetValue(targetElementId, out long existing))
        {
            if (existing != typeId)
            {
                throw new ArgumentException(
                    $"Conflicting finish choices for element {targetElementId}");
            }

            return;
        }

        plan[targetElementId] = typeId;
    }

    /// <summary>
    /// Type match by folded type name: each record is assigned to the first of several
    /// increasingly loose code patterns it matches, and ids are returned grouped by that
    /// pattern order. Records without a type name throw.
    /// </summary>
    public static List<T> MatchFinishTypeNamesByCode<T>(
        IEnumerable<(string TypeName, T TypeId)> typeRecords,
        string code)
    {
        // The code is folded before matching, so both sides of the comparison go through the same
        // TrFold; a blank code matches nothing and returns an empty list.
        string rawCode = TurkishText.TrFold(code).Trim();
        if (string.IsNullOrEmpty(rawCode))
        {
            return new List<T>();
        }

        if (typeRecords == null)
        {
            return new List<T>();
        }

        // The records are materialised and every name is checked before any matching starts, so
        // one nameless record fails the whole call even if other records would have matched.
        List<(string TypeName, T TypeId)> records = typeRecords.ToList();
        foreach ((string typeName, _) in records)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                throw new ArgumentException("Finish type record is missing a valid type name.");
            }
        }

        // The escaped code is embedded literally, so characters such as '-' or '.' in a code never
        // act as regex syntax.
        string esc = Regex.Escape(rawCode);
        // The patterns run from strict to loose: whole word, underscore-delimited token, preceded
        // by '_' or '-', not touching a letter (digits and underscores may touch it), and finally
        // a bare substring. The last pattern makes any name that contains the code match, so only
        // names without the code are dropped.
        Regex[] patterns = new[]
        {
            new Regex("\\b" + esc + "\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex("(^|_)" + esc + "(_|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex("[_-]" + esc + "([_-]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex("[_-]" + esc + "([_-]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex("(?<![^\\W\\d_])" + esc + "(?![^\\W\\d_])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex("[^\\W\\d_]*" + esc + "([\\w-]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
        };

        // There is one bucket per pattern index; within a bucket, records keep their input order.
        var buckets = Enumerable.Range(0, patterns.Length).Select(_ => new List<(string, T)>()).ToArray();
        foreach ((string typeName, T typeId) in records)
        {
            string folded = TurkishText.TrFold(typeName);
            for (int i = 0; i < patterns.Length; i++)
            {
                // The loop breaks at the first matching pattern, so each record lands in at most
                // one bucket. For code "FL-01", "Floor_FL-01_Tile" fails the word-boundary pattern
                // (the underscore is a word character) but hits the underscore-token pattern,
                // while "XFL-01" reaches only the final substring pattern.
                if (patterns[i].IsMatch(folded))
                {
                    buckets[i].Add((folded, typeId));
                    break;
                }
            }
        }

        // Buckets are flattened in pattern order, so stricter matches always precede looser ones;
        // the folded names stored in the buckets are not returned.
        var result = new List<T>();
        for (int i = 0; i < buckets.Length; i++)
        {
            foreach (var entry in buckets[i])
            {
                result.Add(entry.Item2);
            }
        }

        return result;
    }

    /// <summary>Name-only overload.</summary>
    public static List<string> MatchFinishTypeNamesByCode(IEnumerable<string> typeNames, string code)
    {
        if (typeNames == null)
        {
            return new List<string>();
        }

        // Each name doubles as its own id. A null entry becomes "" only in the id slot while its
        // TypeName stays null, so a null or empty name makes the generic overload throw.
        return MatchFinishTypeNamesByCode(
            typeNames.Select(n => (TypeName: n, TypeId: n ?? string.Empty)),
            code);
    }

    /// <summary>
    /// Ids of the records whose folded name contains any of the comma-separated codes as an
    /// underscore-delimited token, ordered by folded name and then by id text.
    /// </summary>
    public static List<long> MatchingFinishTypeIds(IEnumerable<(long Id, string Name)> records, string codes)
    {
        // Each non-blank comma-separated code becomes its own underscore-token pattern; with no
        // usable codes the list is empty and no record matches.
        List<Regex> patterns = TurkishText.ToUnicode(codes, true).Split(',')
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .Select(TurkishText.TrFold)
            .Where(t => t.Length > 0)
            .Select(t => new Regex(
                "(^|_)" + Regex.Escape(t) + "(_|$)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .ToList();

        var matched = new Dictionary<long, string>();
        // Matches are keyed by id, so a repeated id keeps the name from its last matching record.
        // Records with empty names are skipped rather than rejected.
        foreach ((long Id, string Name) record in records ?? Enumerable.Empty<(long Id, string Name)>())
        {
            if (!string.IsNullOrEmpty(record.Name)
                && patterns.Any(p => p.IsMatch(TurkishText.TrFold(record.Name))))
            {
                matched[record.Id] = record.Name;
            }
        }

        // Ids are ordered by folded name, then by id text compared ordinally. Two records with
        // equal folded names and ids 9 and 10 therefore come out as 10, 9, because "10" sorts
        // before "9".
        return matched.Keys
            .OrderBy(id => TurkishText.TrFold(matched[id]), StringComparer.Ordinal)
            .ThenBy(id => id.ToString(CultureInfo.InvariantCulture), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// True when the trimmed code matches any pattern as a whole; patterns accept
    /// <c>*</c>/<c>?</c> wildcards and are compared case-sensitively.
    /// </summary>
    public static bool MatchesException(string code, IEnumerable<string> patterns)
    {
        if (string.IsNullOrEmpty(code) || patterns == null)
        {
            return false;
        }

        // Only the code is trimmed here; each pattern is trimmed separately below, so surrounding
        // spaces on either side do not block a match.
        string piece = code.Trim();
        foreach (string raw in patterns)
        {
            string pat = (raw ?? "").Trim();
            if (pat.Length == 0)
            {
                continue;
            }

            // Regex.Escape turns '*' and '?' into "\*" and "\?", which are then swapped for ".*"
            // and "."; every other character stays literal. Without IgnoreCase, "WL-*" matches
            // "WL-01" but not "wl-01".
            string regex = "^" + Regex.Escape(pat).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            if (Regex.IsMatch(piece, regex, RegexOptions.CultureInvariant))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Comma-separated multi-pattern overload.</summary>
    public static bool MatchesException(string code, string commaSeparatedPatterns)
    {
        // A blank pattern list means no exceptions at all. Empty pieces produced by the split are
        // skipped by the loop above.
        if (string.IsNullOrWhiteSpace(commaSeparatedPatterns))
        {
            return false;
        }

        return MatchesException(code, commaSeparatedPatterns.Split(','));
    }

    /// <summary>
    /// Drops the codes that match the exception patterns and joins the remaining codes
    /// with ", ".
    /// </summary>
    public static string FilteredFinishCodes(string codes, string patternsText)
    {
        string raw = TurkishText.ToUnicode(codes, true).Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        var visible = new List<string>();
        // Empty pieces from doubled commas are removed. With codes "FL-01, TMP-02,,WL-03" and
        // patterns "TMP-*", the result is "FL-01, WL-03".
        foreach (string part in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string text = part.Trim();
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            if (MatchesException(text, patternsText))
            {
                continue;
            }

            visible.Add(text);
        }

        return string.Join(", ", visible);
    }

    /// <summary>
    /// Dropdown options: the code-matched names first, then the remaining names sorted by
    /// lower-cased text. Also returns the lone match when exactly one name matched.
    /// </summary>
    public static (List<string> Options, string LoneMatch) BuildFinishTypeDropdownOptions(
        IReadOnlyList<string> allCategoryTypes,
        string finishCodes,
        string exceptionPatterns = null)
    {
        // Duplicate names collapse under ordinal comparison before indexing, so each list index is
        // also a unique id.
        var all = (allCategoryTypes ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToList();
        // The list index serves as the record id, which lets matched ids be mapped back with
        // all[(int)i].
        var records = all.Select((name, i) => ((long)i, name)).ToList();
        // Excepted codes are removed first, so a type that only matches an excepted code is listed
        // among the unmatched names.
        var matched = MatchingFinishTypeIds(records, FilteredFinishCodes(finishCodes, exceptionPatterns));
        var options = matched.Select(i => all[(int)i]).ToList();
        // Unmatched names are sorted by invariant lower-case text, with the original index
        // breaking ties between names that differ only in case; null names sort as "".
        options.AddRange(records
            .Where(r => !matched.Contains(r.Item1))
            .OrderBy(r => (r.Item2 ?? "").ToLowerInvariant(), StringComparer.Ordinal)
            .ThenBy(r => r.Item1)
            .Select(r => r.Item2));
        // A lone match is reported only when exactly one name matched: with matches ["A"] it is
        // "A", and with none or two it is null.
        return (options, matched.Count == 1 ? all[(int)matched[0]] : null);
    }

    public static void AddFinishScheduleRow(
        IDictionary<string, Dictionary<string, string>> mapping,
        string roomName,
        string wallCode,
        string floorCode,
        string ceilingCode)
    {
        // Rows whose room name is null or whitespace are silently ignored; the name itself is
        // stored untrimmed and compared ordinally.
        if (roomName == null || roomName.Trim().Length == 0)
        {
            return;
        }

        // Null codes are stored as "", so a row with a null wall code and a row with "" for that
        // code count as the same combination.
        var schedule = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["WallFinish"] = wallCode ?? "",
            ["FloorFinish"] = floorCode ?? "",
            ["CeilingFinish"] = ceilingCode ?? "",
        };
        // The repeated-name check compares the full code set: the identical combination returns
        // quietly, and any difference throws, leaving the first entry in the mapping.
        if (mapping.TryGetValue(roomName, out Dictionary<string, string> existing))
        {
            if (existing.Count != schedule.Count
                || schedule.Any(kv => !existing.TryGetValue(kv.Key, out string value) || value != kv.Value))
            {
                throw new FinishScheduleConflict(
                    $"Conflicting finish codes for room name \"{roomName}\". Give that name one consistent"
                    + " wall/floor/ceiling combination in the schedule before updating finishes.");
            }

            return;
        }

        mapping.Add(roomName, schedule);
    }

    /// <summary>
    /// All four schedule column mappings are required. Each is matched by folded header
    /// text, then folded parameter name, then their ASCII-folded forms; every mapping must
    /// resolve to exactly one column and no column may be used twice.
    /// </summary>
    public static Dictionary<string, int> ResolveScheduleColumnMapping(
        IReadOnlyList<ScheduleHeaderInfo> headers,
        string roomNameParam = DefaultRoomNameParam,
        string wallCodeParam = DefaultWallCodeParam,
        string floorCodeParam = DefaultFloorCodeParam,
        string ceilingCodeParam = DefaultCeilingCodeParam)
    {
        (string Key, string Param)[] necessities =
        {
            ("room_name", roomNameParam),
            ("wall_code", wallCodeParam),
            ("floor_code", floorCodeParam),
            ("ceiling_code", ceilingCodeParam),
        };

        // The column indexes claimed by earlier keys are tracked so that later keys cannot reuse
        // the same column.
        var resolved = new Dictionary<string, int>();
        var usedColumns = new HashSet<int>();
        foreach ((string key, string paramName) in necessities)
        {
            // Keys are resolved in the order room, wall, floor, ceiling, and the first blank
            // parameter name aborts the whole resolution.
            if (string.IsNullOrWhiteSpace(paramName))
            {
                throw new ArgumentException("All four exact schedule column mappings are required: " + key);
            }

            string folded = TurkishText.TrFold(paramName);
            string ascii = TurkishText.TrAsciiFold(paramName);
            // The stages are tried in the order header text, then parameter name, then
            // ASCII-folded header, then ASCII-folded parameter. A later stage runs only when the
            // previous one found nothing, so two equal headers fail at once instead of being
            // resolved by parameter name.
            List<ScheduleHeaderInfo> matches = headers
                .Where(h => TurkishText.TrFold(h.HeaderText) == folded)
                .ToList();
            if (matches.Count == 0)
            {
                matches = headers
                    .Where(h => TurkishText.TrFold(h.ParamName) == folded)
                    .ToList();
            }

            // The ASCII stages are skipped when the ASCII fold of the name is empty, so an empty
            // fold never equals headers whose text folds to empty.
            if (matches.Count == 0 && ascii.Length > 0)
            {
                matches = headers
                    .Where(h => TurkishText.TrAsciiFold(h.HeaderText) == ascii)
                    .ToList();
            }

            if (matches.Count == 0 && ascii.Length > 0)
            {
                matches = headers
                    .Where(h => TurkishText.TrAsciiFold(h.ParamName) == ascii)
                    .ToList();
            }

            // Zero or several matches both throw; for example, two columns both headed "Name" make
            // the room mapping ambiguous.
            if (matches.Count != 1)
            {
                throw new ArgumentException("Schedule column must resolve unambiguously: " + paramName);
            }

            // A column that matches two different keys is rejected at the second key, even though
            // each key resolved unambiguously on its own.
            if (!usedColumns.Add(matches[0].Column))
            {
                throw new ArgumentException("Choose a separate column for each mapping: " + paramName);
            }

            resolved.Add(key, matches[0].Column);
        }

        return resolved;
    }

    /// <summary>
    /// Build the room-finish lookup from already mapped schedule rows. Every row must carry
    /// the four mapped fields; each is added through <see cref="AddFinishScheduleRow"/>,
    /// which skips blank room names and rejects conflicting duplicates.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>> BuildFinishScheduleLookup(
        IEnumerable<IDictionary<string, string>> mappedRows)
    {
        // Room names are compared ordinally, so "Office" and "office" become separate entries.
        var mapping = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        if (mappedRows == null)
        {
            return mapping;
        }

        foreach (IDictionary<string, string> row in mappedRows)
        {
            // Key presence is checked before any value is read, and a null value still counts as
            // present; a single incomplete row aborts the whole build.
            if (row == null || new[] { "room_name", "wall_code", "floor_code", "ceiling_code" }
                .Any(key => !row.ContainsKey(key)))
            {
                throw new ArgumentException(
                    "Schedule row is missing required mapped fields; reload the schedule before applying finishes");
            }

            // The values may be null here; AddFinishScheduleRow turns null codes into "" and drops
            // rows with blank room names.
            row.TryGetValue("room_name", out string roomName);
            row.TryGetValue("wall_code", out string wallCode);
            row.TryGetValue("floor_code", out string floorCode);
            row.TryGetValue("ceiling_code", out string ceilingCode);
            AddFinishScheduleRow(mapping, roomName, wallCode, floorCode, ceilingCode);
        }

        return mapping;
    }

    /// <summary>
    /// Load the four column mappings, preferring nonblank explicit arguments over the
    /// loaded values and reverting empty results to the defaults; optionally saves the result.
    /// </summary>
    public static Dictionary<string, string> LoadOrSaveFinishColumnSettings(
        string roomNameParam = null,
        string wallCodeParam = null,
        string floorCodeParam = null,
        string ceilingCodeParam = null,
        bool save = false)
    {
        // These defaults are passed to the config read and also serve as the fallbacks below.
        var defaults = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["room_name_param"] = DefaultRoomNameParam,
            ["wall_code_param"] = DefaultWallCodeParam,
            ["floor_code_param"] = DefaultFloorCodeParam,
            ["ceiling_code_param"] = DefaultCeilingCodeParam,
        };
        // Only the loaded values are used from here on; a key missing from them falls back to the
        // matching constant.
        Dictionary<string, object> loaded = UserConfig.GetUserConfig(FinishConfigSection, defaults);
        // The four local functions differ only in their config key and default: a non-blank
        // explicit argument wins after trimming, and otherwise the loaded value is converted and
        // trimmed.
        string RoomOverride(string explicitValue)
        {
            if (!string.IsNullOrWhiteSpace(explicitValue))
            {
                return explicitValue.Trim();
            }

            return TurkishText.ToUnicode(
                loaded.TryGetValue("room_name_param", out object v) ? v : DefaultRoomNameParam, true).Trim();
        }

        string WallOverride(string explicitValue)
        {
            if (!string.IsNullOrWhiteSpace(explicitValue))
            {
                return explicitValue.Trim();
            }

            return TurkishText.ToUnicode(
                loaded.TryGetValue("wall_code_param", out object v) ? v : DefaultWallCodeParam, true).Trim();
        }

        string FloorOverride(string explicitValue)
        {
            if (!string.IsNullOrWhiteSpace(explicitValue))
            {
                return explicitValue.Trim();
            }

            return TurkishText.ToUnicode(
                loaded.TryGetValue("floor_code_param", out object v) ? v : DefaultFloorCodeParam, true).Trim();
        }

        string CeilingOverride(string explicitValue)
        {
            if (!string.IsNullOrWhiteSpace(explicitValue))
            {
                return explicitValue.Trim();
            }

            return TurkishText.ToUnicode(
                loaded.TryGetValue("ceiling_code_param", out object v) ? v : DefaultCeilingCodeParam, true).Trim();
        }

        string room = RoomOverride(roomNameParam);
        string wall = WallOverride(wallCodeParam);
        string floor = FloorOverride(floorCodeParam);
        string ceiling = CeilingOverride(ceilingCodeParam);

        // A loaded value that trims to empty reverts to its default, so the returned names are
        // never empty.
        if (string.IsNullOrEmpty(room))
        {
            room = DefaultRoomNameParam;
        }

        if (string.IsNullOrEmpty(wall))
        {
            wall = DefaultWallCodeParam;
        }

        if (string.IsNullOrEmpty(floor))
        {
            floor = DefaultFloorCodeParam;
        }

        if (string.IsNullOrEmpty(ceiling))
        {
            ceiling = DefaultCeilingCodeParam;
        }

        // The resolved values, explicit overrides included, are written back, so they become the
        // loaded values of the next call.
        if (save)
        {
            UserConfig.SaveUserConfig(FinishConfigSection, new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["room_name_param"] = room,
                ["wall_code_param"] = wall,
                ["floor_code_param"] = floor,
                ["ceiling_code_param"] = ceiling,
            });
        }

        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room_name_param"] = room,
            ["wall_code_param"] = wall,
            ["floor_code_param"] = floor,
            ["ceiling_code_param"] = ceiling,
        };
    }

    /// <summary>
    /// Apply per-row chosen finishes onto <see cref="ChangeFinishesRow.SelectedFinish"/>.
    /// When a type list exists for the row's category, a value absent from it throws.
    /// Returns the count of applied choices.
    /// </summary>
    public static int ApplyStudioFinishOverrides(
        IList<ChangeFinishesRow> rows,
        IDictionary<string, object> overridesMap,
        IDictionary<string, IList<string>> finishTypesByCategory = null)
    {
        // Missing rows or overrides mean nothing is applied, which is reported as a count of zero.
        if (rows == null || overridesMap == null)
        {
            return 0;
        }

        int applied = 0;

        foreach (KeyValuePair<string, object> entry in overridesMap)
        {
            // Keys that do not parse, or that point outside the row list, are skipped without
            // error and do not count as applied.
            int idx = ChangeFinishRowIndex(entry.Key);
            if (idx < 0 || idx >= rows.Count)
            {
                continue;
            }

            ChangeFinishesRow target = rows[idx];
            // An empty value is never validated and clears the row's selection, yet it still
            // counts as applied.
            string typed = TurkishText.ToUnicode(entry.Value, true);
            // The allowed list is looked up by the normalised category of the row's element type,
            // and membership is checked ordinally. Validation applies only when a non-empty list
            // exists for that category. A throw leaves the rows processed before it already
            // changed.
            if (!string.IsNullOrEmpty(typed) && finishTypesByCategory != null
                && finishTypesByCategory.TryGetValue(
                    NormalizeFinishCategory(target.ElementType), out IList<string> listed)
                && listed != null && listed.Count > 0 && !listed.Contains(typed, StringComparer.Ordinal))
            {
                throw new ArgumentException(
                    $"Finish type '{typed}' is not a valid {target.ElementType} finish type.");
            }

            // The stored value is the converted text exactly as typed, not trimmed.
            target.SelectedFinish = typed;
            applied++;
        }

        return applied;
    }

    private static int ChangeFinishRowIndex(object key)
    {
        string text = TurkishText.ToUnicode(key, true).Trim();
        // Keys prefixed with "cf_" are 1-based and bare numbers are 0-based: "cf_3" and "2" both
        // give index 2.
        bool hadPrefix = text.StartsWith("cf_", StringComparison.Ordinal);
        string numeric = hadPrefix ? text.Substring(3) : text;
        if (!long.TryParse(numeric, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
        {
            return -1;
        }

        // "cf_0" and negative prefixed numbers are rejected, because a 1-based index must be at
        // least 1.
        if (hadPrefix)
        {
            if (parsed <= 0)
            {
                return -1;
            }

            parsed--;
        }

        // Negative results and values beyond int.MaxValue give -1, which callers treat as out of
        // range.
        return parsed >= 0 && parsed <= int.MaxValue ? (int)parsed : -1;
    }

    /// <summary>
    /// Collect the selected rows' element ids (the given row keys, else all rows):
    /// per-row element ids, else the single element id or room id, in order without duplicates.
    /// </summary>
    public static List<long> CollectSelectedRowElementIds(IList<ChangeFinishesRow> rows, IEnumerable<object> selectedRowKeys = null)
    {
        if (rows == null)
        {
            return new List<long>();
        }

        // With no keys given, every row is a candidate; an empty key collection selects no rows at
        // all.
        IEnumerable<int> candidates = selectedRowKeys != null
            ? selectedRowKeys.Select(ChangeFinishRowIndex)
            : Enumerable.Range(0, rows.Count);
        var ids = new List<long>();
        var seen = new HashSet<long>();
        foreach (int i in candidates)
        {
            if (i >= 0 && i < rows.Count)
            {
                ChangeFinishesRow row = rows[i];
                // The fallback order is: the row's element id list when it is non-empty, then
                // ElementId, then RoomId, with zero treated as absent at each step; a row with
                // none of these contributes nothing.
                IEnumerable<long> rowIds = row.ElementIds.Count > 0
                    ? row.ElementIds
                    : (row.ElementId != 0 ? new[] { row.ElementId } : (row.RoomId != 0 ? new[] { row.RoomId } : Array.Empty<long>()));
                foreach (long id in rowIds)
                {
                    // The HashSet removes duplicates across rows while the list keeps the
                    // first-seen order.
                    if (seen.Add(id))
                    {
                        ids.Add(id);
                    }
                }
            }
        }

        return ids;
    }

    /// <summary>Change Finishes plan summary, delegated to <c>ChangeFinishesReportRules</c>.</summary>
    public static Dictionary<string, object> SummarizeChangeFinishesPlan(
        IEnumerable<ChangeFinishesRow> finishRows)
    {
        // Every row is converted to a report record before summarising; a null sequence summarises
        // as empty.
        return ChangeFinishesReportRules.Summary(
            (finishRows ?? Enumerable.Empty<ChangeFinishesRow>()).Select(ChangeFinishesReportRules.Record));
    }

    /// <summary>CSV export rows of the Change Finishes tool.</summary>
    public static List<Dictionary<string, string>> ExportChangeFinishesCsvRows(
        IEnumerable<ChangeFinishesRow> finishRows)
    {
        // This uses the same record conversion as the summary, so the CSV and the summary describe
        // the same data.
        return ChangeFinishesReportRules.Csv(
            (finishRows ?? Enumerable.Empty<ChangeFinishesRow>()).Select(ChangeFinishesReportRules.Record));
    }

    /// <summary>CSV export rows of the room finishes tab.</summary>
    public static List<Dictionary<string, string>> ExportRoomFinishesCsvRows(
        IEnumerable<ScheduleDataItem> rows)
    {
        // Room schedule items go through RoomFinishReportRules.Record before the CSV rows are
        // built.
        return RoomFinishReportRules.Csv(
            (rows ?? Enumerable.Empty<ScheduleDataItem>()).Select(RoomFinishReportRules.Record));
    }

    /// <summary>
    /// Writes a UTF-8 CSV file with a byte order mark, one header line and one line per row.
    /// </summary>
    public static void WriteCsvFile(
        string filePath,
        IReadOnlyList<string> headers,
        IEnumerable<IDictionary<string, string>> rows)
    {
        var sb = new StringBuilder();
        // Header cells are escaped too, and the headers list fixes both the column order and which
        // row keys are exported.
        sb.AppendLine(string.Join(",", headers.Select(EscapeCsvCell)));
        foreach (IDictionary<string, string> row in rows)
        {
            // A key missing from a row becomes an empty cell, so every line has one cell per
            // header.
            sb.AppendLine(string.Join(",", headers.Select(h => row.TryGetValue(h, out string v) ? EscapeCsvCell(v) : string.Empty)));
        }

        // Encoding.UTF8.GetBytes emits no preamble of its own, so the prefix bytes are copied in
        // front of the encoded text by hand.
        byte[] bom = { 0xEF, 0xBB, 0xBF };
        byte[] content = Encoding.UTF8.GetBytes(sb.ToString());
        var payload = new byte[bom.Length + content.Length];
        System.Buffer.BlockCopy(bom, 0, payload, 0, bom.Length);
        System.Buffer.BlockCopy(content, 0, payload, bom.Length, content.Length);
        UserConfig.AtomicWriteBytes(filePath, payload);
    }

    private static string EscapeCsvCell(string value)
    {
        string text = value ?? string.Empty;
        // Only text containing a comma, quote or line break is wrapped in quotes, with embedded
        // quotes doubled: He said "hi" becomes "He said ""hi""".
        if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
        {
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        return text;
    }

    /// <summary>Signed area of a 2D polygon (shoelace formula); 0 for fewer than three points.</summary>
    public static double ComputePolygonSignedArea2D(IReadOnlyList<(double X, double Y)> points)
    {
        if (points == null || points.Count < 3)
        {
            return 0d;
        }

        // The wrap-around index closes the polygon back to the first point, so the input does not
        // need to repeat its first point.
        double sum = 0d;
        for (int i = 0; i < points.Count; i++)
        {
            (double X, double Y) current = points[i];
            (double X, double Y) next = points[(i + 1) % points.Count];
            sum += (current.X * next.Y) - (next.X * current.Y);
        }

        // The result is positive for counter-clockwise order in a y-up system. For the square
        // (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1 and 0, giving a sum of 2 and an area of
        // 1.0.
        return 0.5 * sum;
    }

    /// <summary>Valid loops (three or more points) ordered by descending absolute area.</summary>
    public static List<IReadOnlyList<(double X, double Y)>> OrderFloorLoopsOuterFirst(
        IEnumerable<IReadOnlyList<(double X, double Y)>> loops)
    {
        if (loops == null)
        {
            return new List<IReadOnlyList<(double X, double Y)>>();
        }

        // The absolute value makes orientation irrelevant. OrderByDescending is stable, so loops
        // of equal area keep their input order, and null loops or loops with fewer than three
        // points are dropped.
        return loops
            .Where(l => l != null && l.Count >= 3)
            .OrderByDescending(l => Math.Abs(ComputePolygonSignedArea2D(l)))
            .ToList();
    }

    /// <summary>
    /// Offset side of a segment that points into the room: -1 or 1; -1 for degenerate input
    /// or when neither side lands inside the polygon.
    /// </summary>
    public static int ChooseInwardOffsetSign2D(
        (double X, double Y) segStart,
        (double X, double Y) segEnd,
        double halfWidth,
        IReadOnlyList<(double X, double Y)> roomOuterPolygon)
    {
        double dx = segEnd.X - segStart.X;
        double dy = segEnd.Y - segStart.Y;
        double length = Math.Sqrt((dx * dx) + (dy * dy));
        // A zero-length segment or a non-positive half width has no usable normal, so -1 is
        // returned without testing either side.
        if (length <= 1e-9 || halfWidth <= 0d)
        {
            return -1;
        }

        // (dy, -dx)/length is the unit normal to the right of the direction of travel. Offsetting
        // by sign × normal × halfWidth from the midpoint reaches the point that tested inside.
        double normalX = dy / length;
        double normalY = -dx / length;
        double midX = 0.5 * (segStart.X + segEnd.X);
        double midY = 0.5 * (segStart.Y + segEnd.Y);
        // The negative side is tested first, so -1 also wins when both probe points fall inside.
        // For a segment (0,0)→(10,0) the normal is (0,-1), and the -1 probe lands at (5,
        // halfWidth), above the segment.
        if (IsPointInPolygon2D((midX - (normalX * halfWidth), midY - (normalY * halfWidth)), roomOuterPolygon))
        {
            return -1;
        }

        if (IsPointInPolygon2D((midX + (normalX * halfWidth), midY + (normalY * halfWidth)), roomOuterPolygon))
        {
            return 1;
        }

        // When neither probe point is inside, for example with a half width larger than the room,
        // the result is -1 by default.
        return -1;
    }

    /// <summary>Ray-casting point-in-polygon test.</summary>
    public static bool IsPointInPolygon2D((double X, double Y) pt, IReadOnlyList<(double X, double Y)> polygon)
    {
        if (polygon == null || polygon.Count < 3)
        {
            return false;
        }

        bool inside = false;
        // j trails i as the previous vertex, so the first pass tests the closing edge from the
        // last vertex to the first.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            (double X, double Y) a = polygon[i];
            (double X, double Y) b = polygon[j];
            // The parity flips for each edge that straddles the horizontal through the point and
            // crosses to its right. The straddle test already rules out horizontal edges; points
            // exactly on an edge can fall either way.
            if ((a.Y > pt.Y) != (b.Y > pt.Y)
                && pt.X < ((b.X - a.X) * (pt.Y - a.Y) / (b.Y - a.Y + 1e-15)) + a.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Wall/floor/ceiling quantity takeoff with waste percentages, delegated to
    /// <c>RoomFinishReportRules</c>.
    /// </summary>
    public static Dictionary<string, object> CalculateRoomFinishMaterialTakeoffAndWaste(
        IEnumerable<IDictionary<string, object>> roomRecords,
        double wallWastePct = 8.0,
        double floorWastePct = 5.0,
        double ceilingWastePct = 6.0)
    {
        // The defaults are percentages (8, 5 and 6), passed through unchanged; a null record set
        // is treated as empty.
        return RoomFinishReportRules.Takeoff(
            roomRecords ?? Enumerable.Empty<IDictionary<string, object>>(),
            wallWastePct,
            floorWastePct,
            ceilingWastePct);
    }

    /// <summary>Room finish mapping readiness summary, delegated to <c>RoomFinishReportRules</c>.</summary>
    public static Dictionary<string, object> SummarizeRoomFinishesMappingReadiness(
        IEnumerable<ScheduleDataItem> rows)
    {
        return RoomFinishReportRules.Readiness(
            (rows ?? Enumerable.Empty<ScheduleDataItem>()).Select(RoomFinishReportRules.Record));
    }

    /// <summary>SVG swap-count gauge card.</summary>
    public static string RenderChangeFinishesSwapGaugeSvg(IEnumerable<ChangeFinishesRow> finishRows = null)
    {
        return ChangeFinishesReportRules.Gauge(
            (finishRows ?? Enumerable.Empty<ChangeFinishesRow>()).Select(ChangeFinishesReportRules.Record), null);
    }

    /// <summary>SVG layer-stack / coverage card.</summary>
    public static string RenderRoomFinishesLayerStackSvg(IDictionary<string, object> summary = null)
    {
        // A summary is used only if it carries coverage_pct; otherwise coverage is computed from
        // an empty record set.
        IDictionary<string, object> values = summary != null && summary.ContainsKey("coverage_pct")
            ? summary
            : RoomFinishReportRules.Coverage(Array.Empty<IDictionary<string, object>>());
        // Missing counts show as 0; present values are converted with invariant culture.
        int Count(string key) => values.TryGetValue(key, out object v)
            ? Convert.ToInt32(v, CultureInfo.InvariantCulture)
            : 0;

        // Coverage is clamped to 0–100 so the bar never runs past its background.
        double coverage = Math.Max(
            0.0, Math.Min(100.0, Convert.ToDouble(values["coverage_pct"], CultureInfo.InvariantCulture)));
        // The placeholders are filled by PyText.Format, and {pct:.1f} prints one decimal place.
        return PyText.Format(
            "<svg viewBox=\"0 0 280 68\" width=\"100%\" height=\"68\" style=\"background:#F8FAFC;"
            + "border:1px solid #E2E8F0;border-radius:8px;display:block;\">"
            + "<text x=\"10\" y=\"16\" font-family=\"Segoe UI,sans-serif\" font-size=\"9\" font-weight=\"800\" "
            + "fill=\"#1763AB\">3B KAPLAMA KATMAN EŞLEŞTİRME ORANI</text>"
            + "<rect x=\"10\" y=\"24\" width=\"210\" height=\"9\" rx=\"4.5\" fill=\"#E2E8F0\"/>"
            + "<rect x=\"10\" y=\"24\" width=\"{bw}\" height=\"9\" rx=\"4.5\" fill=\"#1763AB\"/>"
            + "<text x=\"228\" y=\"32\" font-family=\"Consolas,monospace\" font-size=\"10\" font-weight=\"700\" "
            + "fill=\"#0F172A\">%{pct:.1f}</text>"
            + "<text x=\"10\" y=\"52\" font-family=\"Segoe UI,sans-serif\" font-size=\"9.5\" fill=\"#475569\">"
            + "Döşeme: <tspan font-weight=\"700\" fill=\"#0F172A\">{f}</tspan> | "
            + "Duvar: <tspan font-weight=\"700\" fill=\"#0F172A\">{w}</tspan> | "
            + "Tavan: <tspan font-weight=\"700\" fill=\"#0F172A\">{c}</tspan></text></svg>",
            new Dictionary<string, object>
            {
                ["bw"] = (int)PyText.Round(2.1 * coverage, 0),
                ["pct"] = coverage,
                ["f"] = Count("floor_mapped_count"),
                ["w"] = Count("wall_mapped_count"),
                ["c"] = Count("ceiling_mapped_count"),
            });
    }

    /// <summary>Self-contained Change Finishes audit report.</summary>
    public static string RenderChangeFinishesHtmlReport(
        IEnumerable<ChangeFinishesRow> finishRows,
        string statusBanner = null)
    {
        // The null arguments leave the other report-state inputs unset; only the rows and the
        // banner are supplied.
        var state = ChangeFinishesReportRules.State(
            (finishRows ?? Enumerable.Empty<ChangeFinishesRow>()).Select(ChangeFinishesReportRules.Record),
            null,
            null,
            null,
            null,
            null,
            null,
            statusBanner);
        return ChangeFinishesReportRules.Html(
            state,
            UserConfig.GetUiLanguage(),
            BrandAssetsHtml.RenderVeltavexFaviconLinkHtml(),
            BrandAssetsHtml.RenderVeltavexLogoBadgeHtml(24),
            null);
    }

    /// <summary>Self-contained room finishes report.</summary>
    public static string RenderFinishGenerationHtmlReport(
        IEnumerable<ScheduleDataItem> scheduleItems,
        IDictionary<string, object> executionSummary = null,
        string statusBanner = null)
    {
        // The language comes from the user's UI setting, and a null item sequence yields a report
        // with no rows.
        string html = RoomFinishStudioReportRules.Html(
            (scheduleItems ?? Enumerable.Empty<ScheduleDataItem>()).Select(RoomFinishStudioReportRules.Record),
            null,
            UserConfig.GetUiLanguage());
        // The banner is HTML-escaped and inserted by plain replacement of every literal "<body>"
        // tag; a body tag carrying attributes would receive no banner.
        if (!string.IsNullOrWhiteSpace(statusBanner))
        {
            html = html.Replace(
                "<body>",
                "<body><div role=\"status\" style=\"padding:12px 18px;background:#ECFDF5;"
                + $"color:#065F46\">{PyText.HtmlEscape(statusBanner)}</div>");
        }
        return html;
    }

    /// <summary>
    /// Selection keys: <c>null</c> = no filter; the <see cref="EmptySelectionSentinel"/>,
    /// blank text, an empty collection or any sentinel entry resolve to an empty set;
    /// otherwise distinct nonblank trimmed text.
    /// </summary>
    public static List<string> ResolveSelectionKeysWithNoneGuard(object rawKeys)
    {
        // Null means no filter, which is kept distinct from an empty selection so callers can tell
        // them apart.
        if (rawKeys == null)
        {
            return null;
        }

        // Strings are handled before the enumerable branch, since a string is itself a sequence of
        // characters.
        if (rawKeys is string text)
        {
            string trimmed = text.Trim();
            if (trimmed.Length == 0 || string.Equals(trimmed, EmptySelectionSentinel, StringComparison.Ordinal))
            {
                return new List<string>();
            }

            // Text is split on commas and line breaks: "A, B, A" gives ["A", "B"], while
            // "A,__NONE__" gives an empty list because the sentinel anywhere empties the
            // selection.
            var onePiece = trimmed.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            if (onePiece.Count == 0 || onePiece.Any(x => string.Equals(x, EmptySelectionSentinel, StringComparison.Ordinal)))
            {
                return new List<string>();
            }

            return onePiece.Distinct(StringComparer.Ordinal).ToList();
        }

        if (rawKeys is System.Collections.IEnumerable enumerable && rawKeys is not string)
        {
            var pieces = new List<string>();
            foreach (object value in enumerable)
            {
                // Each element is converted to text; blank elements are skipped, and the sentinel
                // returns an empty list at once.
                string folded = TurkishText.ToUnicode(value, true).Trim();
                if (folded.Length == 0)
                {
                    continue;
                }

                if (string.Equals(folded, EmptySelectionSentinel, StringComparison.Ordinal))
                {
                    return new List<string>();
                }

                pieces.Add(folded);
            }

            // A collection holding only blank elements also ends up empty, which means an empty
            // selection rather than no filter.
            return pieces.Distinct(StringComparer.Ordinal).ToList();
        }

        // Any other single value, such as a number, is treated as an empty selection.
        return new List<string>();
    }

    private static double ParseStudioFiniteNumber(string text)
    {
        string value = (text ?? string.Empty).Trim();
        // The regex runs before parsing, so forms that double.TryParse would accept under
        // NumberStyles.Float, such as "1 000" or "Infinity", are rejected.
        if (!StudioNumberRegex.IsMatch(value))
        {
            throw new ArgumentException("Invalid length number: '" + text + "'");
        }

        // A comma is accepted as the decimal separator by turning it into '.' for invariant
        // parsing. An exponent such as "1e400" passes the regex but cannot give a finite value, so
        // it throws here.
        if (!double.TryParse(
            value.Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double result) || double.IsNaN(result) || double.IsInfinity(result))
        {
            throw new ArgumentException("Finite length required: '" + text + "'");
        }

        return result;
    }

    private static double ParseStudioNonnegativeFractionOrNumber(string token)
    {
        string normalized = token.Trim();
        // Signs are rejected here because the caller applies the overall sign once; a negative
        // feet or inch component is not allowed.
        if (normalized.Length == 0 || normalized[0] == '+' || normalized[0] == '-')
        {
            throw new ArgumentException("Invalid imperial length component: '" + token + "'");
        }

        // The pure fraction is tried before the mixed one, then the plain number: "3/4" gives
        // 0.75, "1 1/2" and "1-1/2" give 1.5, and a zero denominator throws.
        Match fraction = StudioPureFractionRegex.Match(normalized);
        if (fraction.Success)
        {
            int numerator = int.Parse(fraction.Groups[1].Value, CultureInfo.InvariantCulture);
            int denominator = int.Parse(fraction.Groups[2].Value, CultureInfo.InvariantCulture);
            if (denominator <= 0)
            {
                throw new ArgumentException("Fraction denominator must be positive.");
            }

            return numerator / (double)denominator;
        }

        Match mixed = StudioMixedFractionRegex.Match(normalized);
        if (mixed.Success)
        {
            int whole = int.Parse(mixed.Groups[1].Value, CultureInfo.InvariantCulture);
            int numerator = int.Parse(mixed.Groups[2].Value, CultureInfo.InvariantCulture);
            int denominator = int.Parse(mixed.Groups[3].Value, CultureInfo.InvariantCulture);
            if (denominator <= 0)
            {
                throw new ArgumentException("Fraction denominator must be positive.");
            }

            return whole + (numerator / (double)denominator);
        }

        // The plain-number path re-checks for negatives, but the sign check above already catches
        // explicit signs.
        double result = ParseStudioFiniteNumber(normalized);
        if (result < 0d)
        {
            throw new ArgumentException("Negative component not allowed: '" + token + "'");
        }

        return result;
    }

    /// <summary>
    /// Length parser returning millimetres: metric text <c>"Nmm"/"Ncm"/"Nm"</c>, feet/inch
    /// notation, or a bare decimal. Null, booleans and blank text return
    /// <paramref name="defaultMm"/>; results must be finite, nonnegative unless
    /// <paramref name="allowNegative"/>, and nonzero unless <paramref name="allowZero"/>.
    /// </summary>
    public static double ParseStudioLengthMm(object rawValue, double defaultMm, bool allowZero = true, bool allowNegative = false)
    {
        // Every return path except the default goes through this check, so the default value
        // itself is never validated.
        double ValidateMm(double mm)
        {
            if (double.IsNaN(mm) || double.IsInfinity(mm))
            {
                throw new ArgumentException("Length must be finite.");
            }
            if (!allowNegative && mm < 0d)
            {
                throw new ArgumentException("Length cannot be negative.");
            }
            if (!allowZero && Math.Abs(mm) <= 1e-12)
            {
                throw new ArgumentException("Length must be nonzero.");
            }
            return mm;
        }

        // Booleans are caught before the IConvertible branch, which would otherwise turn true into
        // 1 mm.
        if (rawValue == null || rawValue is bool)
        {
            return defaultMm;
        }
        // Non-string numbers are taken as millimetres directly: the int 2400 gives 2400 mm.
        if (rawValue is not string && rawValue is IConvertible)
        {
            return ValidateMm(Convert.ToDouble(rawValue, CultureInfo.InvariantCulture));
        }

        // Typographic primes, quotes and dashes become their ASCII forms so the regexes see a
        // single apostrophe, double quote and hyphen.
        string text = TurkishText.ToUnicode(rawValue, false)
            .Replace('′', '\'')
            .Replace('’', '\'')
            .Replace('‘', '\'')
            .Replace('″', '"')
            .Replace('”', '"')
            .Replace('“', '"')
            .Replace('−', '-')
            .Replace('–', '-')
            .Trim();
        if (text.Length == 0)
        {
            return defaultMm;
        }

        // Metric text is tried first. Spaces inside the magnitude are removed, so "- 5 mm" parses
        // as -5. The factor is 1000 for m, 10 for cm and 1 for mm: "2.5 m" gives 2500 and "25 cm"
        // gives 250.
        Match metric = StudioMetricLengthRegex.Match(text);
        if (metric.Success)
        {
            double magnitude = ParseStudioFiniteNumber(metric.Groups[1].Value.Replace(" ", ""));
            string unit = metric.Groups[2].Value.ToLowerInvariant();
            double factor = unit == "m" ? 1000d : (unit == "cm" ? 10d : 1d);
            return ValidateMm(magnitude * factor);
        }

        // Imperial parsing starts only when a feet or inch marker is present; bare numbers skip to
        // the decimal fallback, where "2400" means 2400 mm.
        if (StudioFeetSplitRegex.IsMatch(text) || StudioInchesSuffixRegex.IsMatch(text))
        {
            double sign = 1d;
            string raw = text;
            // A single leading sign is stripped and applied to the total at the end; "--5'" or a
            // sign alone throws.
            if (raw[0] == '+' || raw[0] == '-')
            {
                if (raw[0] == '-')
                {
                    sign = -1d;
                }
                raw = raw.Substring(1).Trim();
                if (raw.Length == 0 || raw[0] == '+' || raw[0] == '-')
                {
                    throw new ArgumentException("Invalid sign in length: '" + text + "'");
                }
            }

            Match feet = StudioFeetSplitRegex.Match(raw);
            if (feet.Success)
            {
                string feetPart = feet.Groups[1].Value.Trim();
                string inchesPart = feet.Groups[2].Value.Trim();
                // The feet value must be present, and the remainder cannot hold a second feet
                // marker, so "5'6'" throws.
                if (feetPart.Length == 0 || StudioFeetSplitRegex.IsMatch(inchesPart))
                {
                    throw new ArgumentException("Invalid feet syntax: '" + text + "'");
                }

                double feetMagnitude = ParseStudioNonnegativeFractionOrNumber(feetPart);
                double inchMagnitude = 0d;
                if (inchesPart.Length > 0)
                {
                    // A hyphen after the feet marker acts as a separator, as in "5'-6\"", rather
                    // than a sign.
                    if (inchesPart.StartsWith("-", StringComparison.Ordinal))
                    {
                        inchesPart = inchesPart.Substring(1).Trim();
                        if (inchesPart.Length == 0)
                        {
                            throw new ArgumentException("Trailing '-' in length: '" + text + "'");
                        }
                    }

                    Match inchMatch = StudioInchesSuffixRegex.Match(inchesPart);
                    // The inch marker is optional after feet, so "5' 6" reads the 6 as inches.
                    string inchValue = inchMatch.Success ? inchMatch.Groups[1].Value.Trim() : inchesPart;
                    if (inchValue.Length == 0)
                    {
                        throw new ArgumentException("Missing inches value: '" + text + "'");
                    }
                    inchMagnitude = ParseStudioNonnegativeFractionOrNumber(inchValue);
                }

                // 5'-6" traces as feet 5 and inches 6, giving (5 + 6/12) × 304.8 = 1676.4 mm. A
                // negative sign yields a negative result, which fails validation unless negatives
                // are allowed.
                return ValidateMm(sign * ((feetMagnitude + (inchMagnitude / 12.0)) * 304.8));
            }

            Match inchesOnly = StudioInchesSuffixRegex.Match(raw);
            if (inchesOnly.Success)
            {
                string inchValue = inchesOnly.Groups[1].Value.Trim();
                if (inchValue.Length == 0)
                {
                    throw new ArgumentException("Missing inches value: '" + text + "'");
                }

                double inchMagnitude = ParseStudioNonnegativeFractionOrNumber(inchValue);
                // "3/4\"" gives 0.75/12 × 304.8 = 19.05 mm.
                return ValidateMm(sign * ((inchMagnitude / 12.0) * 304.8));
            }
        }

        // Bare finite decimal; NaN and ±Infinity are rejected.
        return ValidateMm(ParseStudioFiniteNumber(text));
    }

    /// <summary>
    /// Planning preset from keywords in the room name and department: wet area, technical,
    /// circulation, otherwise office/living space. Returns function, floor_code, wall_code,
    /// ceiling_code and base_code.
    /// </summary>
    public static Dictionary<string, string> ClassifyRoomFunctionPreset(string roomName, string department = null)
    {
        // Room name and department are joined with a space, so a keyword found in either one
        // triggers a preset.
        string rn = TurkishText.TrFold(TurkishText.RepairTurkishMojibake(
            (roomName ?? string.Empty) + " " + (department ?? string.Empty)));
        // Matching is an ordinal substring test on the folded text, so a keyword also hits when it
        // sits inside a longer word.
        bool Any(params string[] ks) => ks.Any(k => rn.Contains(k));
        // The groups are checked in the order wet, technical, circulation, so a text containing
        // both a wet and a circulation keyword gets the wet preset. Each call returns a new
        // dictionary.
        if (Any("wc", "banyo", "duş", "dus", "tuvalet", "islak", "ıslak", "bath", "toilet", "restroom", "shower", "wet"))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["function"] = "Islak Hacim",
                ["floor_code"] = "FL-SER-60",
                ["wall_code"] = "WL-FAY-01",
                ["ceiling_code"] = "CL-NEM-01",
                ["base_code"] = "SK-SER-10",
            };
        }

        if (Any("teknik", "pano", "şaft", "saft", "kazan", "depo", "mep", "mechanical", "electrical", "server", "storage", "plant"))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["function"] = "Teknik / Servis",
                ["floor_code"] = "FL-EPO-01",
                ["wall_code"] = "WL-PLS-01",
                ["ceiling_code"] = "CL-EXP-00",
                ["base_code"] = "SK-PVC-10",
            };
        }

        if (Any("koridor", "hol", "fuaye", "lobi", "merdiven", "corridor", "hall", "lobby", "foyer", "stair", "circulation"))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["function"] = "Sirkülasyon",
                ["floor_code"] = "FL-GRN-01",
                ["wall_code"] = "WL-BYA-02",
                ["ceiling_code"] = "CL-ASC-01",
                ["base_code"] = "SK-GRN-10",
            };
        }

        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["function"] = "Ofis / Yaşam Mahalli",
            ["floor_code"] = "FL-PRK-01",
            ["wall_code"] = "WL-BYA-01",
            ["ceiling_code"] = "CL-ASC-01",
            ["base_code"] = "SK-AHS-10",
        };
    }

    /// <summary>
    /// Suggest schedule column mappings from the visible header text: exact folded match
    /// first, then folded contains; an empty string when nothing matches.
    /// </summary>
    public static Dictionary<string, string> SuggestScheduleColumnMappings(
        IEnumerable<ScheduleHeaderInfo> headers)
    {
        // Headers without visible text are dropped, since only header text is suggested.
        var list = (headers ?? Enumerable.Empty<ScheduleHeaderInfo>()).Where(h => h != null && !string.IsNullOrWhiteSpace(h.HeaderText)).ToList();
        string Pick(string[] keywords)
        {
            // The exact pass tries every keyword before any substring test, so an exact match on a
            // later keyword beats a substring hit on an earlier one. Within a pass, keyword order
            // and then header order decide.
            foreach (string kwRaw in keywords)
            {
                string kw = TurkishText.TrFold(kwRaw);
                var exact = list.FirstOrDefault(h => string.Equals(TurkishText.TrFold(h.HeaderText), kw, StringComparison.Ordinal));
                if (exact != null)
                {
                    return exact.HeaderText;
                }
            }

            // This substring pass runs only when no header equals any of the keywords.
            foreach (string kwRaw in keywords)
            {
                string kw = TurkishText.TrFold(kwRaw);
                var cont = list.FirstOrDefault(h => TurkishText.TrFold(h.HeaderText).Contains(kw));
                if (cont != null)
                {
                    return cont.HeaderText;
                }
            }

            return "";
        }

        // Nothing stops the same header from being suggested for two keys;
        // ResolveScheduleColumnMapping rejects that later when both resolve to one column.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room_name_param"] = Pick(new[] { "name", "room name", "oda adı", "mahal adı", "mahal", "key name", "anahtar adı" }),
            ["wall_code_param"] = Pick(new[] { "duvar tipi kodu", "wall finish", "wall", "duvar" }),
            ["floor_code_param"] = Pick(new[] { "döşeme tipi kodu", "floor finish", "floor", "döşeme" }),
            ["ceiling_code_param"] = Pick(new[] { "tavan tipi kodu", "ceiling finish", "ceiling", "tavan" }),
            ["base_code_param"] = Pick(new[] { "base finish", "skirting", "süpürgelik", "supurgelik", "baza" }),
        };
    }

    /// <summary>
    /// Boundary-element exclusion decision. Returns (excluded, reason) where reason is
    /// "curtain_wall_excluded"/"column_excluded"/"linked_boundary_excluded".
    /// </summary>
    public static (bool Excluded, string Reason) ShouldExcludeBoundaryElement(
        bool isCurtainWall,
        bool isColumn,
        bool isLinked,
        bool excludeCurtainWalls,
        bool excludeColumns,
        bool includeLinked)
    {
        // Checks run in the order curtain wall, column, linked, and only the first applicable
        // reason is reported.
        if (isCurtainWall && excludeCurtainWalls)
        {
            return (true, "curtain_wall_excluded");
        }
        if (isColumn && excludeColumns)
        {
            return (true, "column_excluded");
        }
        if (isLinked && !includeLinked)
        {
            return (true, "linked_boundary_excluded");
        }
        return (false, "");
    }

    /// <summary>
    /// Owned-finish status text: "Review" when there are review reasons, "New" when no
    /// owned elements exist, otherwise "Owned (W:{w} S:{s} F:{f} C:{c})".
    /// </summary>
    public static string BuildOwnedStatusSummary(
        int walls,
        int skirting,
        int floors,
        int ceilings,
        IEnumerable<string> reviewReasons = null)
    {
        // Any review reason overrides the counts; only the first element is enumerated.
        if (reviewReasons != null && reviewReasons.Any())
        {
            return "Review";
        }
        // Negative counts are clamped to zero for the "New" test but printed as given: (3, 0, 1,
        // 1) gives "Owned (W:3 S:0 F:1 C:1)".
        if (Math.Max(0, walls) + Math.Max(0, skirting) + Math.Max(0, floors) + Math.Max(0, ceilings) == 0)
        {
            return "New";
        }
        return $"Owned (W:{walls} S:{skirting} F:{floors} C:{ceilings})";
    }

    /// <summary>
    /// Preset target rooms: an explicit <c>row_ids</c>/<c>selectedIds</c> selection wins and
    /// an empty one targets zero rooms with a hint; without either key all loaded room ids apply
    /// (null when there are none).
    /// </summary>
    public static (bool Applies, List<long> RoomIds, bool BlockedByPresetSelectionGuard, string EmptyHint)
        ResolvePresetTargetSelection(
            IDictionary<string, object> payload,
            IEnumerable<long> allLoadedRoomIds,
            Func<IDictionary<string, object>, IEnumerable<long>> resolveExplicitSelectionRoomIds)
    {
        // The presence of either key switches to explicit mode, even when its value is null, and
        // the result then always has Applies set to true.
        if (payload != null
            && (payload.ContainsKey("row_ids") || payload.ContainsKey("selectedIds")))
        {
            // row_ids is checked before selectedIds. A null, blank or sentinel value blocks the
            // preset with a hint and zero rooms.
            if (payload.TryGetValue("row_ids", out object rowIds))
            {
                List<string> keys = ResolveSelectionKeysWithNoneGuard(rowIds);
                if (keys == null || keys.Count == 0)
                {
                    return (true, new List<long>(), true, "Seçili mahal satırı yok: parametre eşitleme yapılmadı (0 oda değiştirildi).");
                }
            }
            if (payload.TryGetValue("selectedIds", out object selectedIds))
            {
                List<string> keys = ResolveSelectionKeysWithNoneGuard(selectedIds);
                if (keys == null || keys.Count == 0)
                {
                    return (true, new List<long>(), true, "Seçili eleman yok: parametre eşitleme yapılmadı (0 oda değiştirildi).");
                }
            }
            // The callback is invoked only in explicit mode. Non-positive and repeated ids are
            // removed, and if nothing remains the preset is blocked.
            List<long> explicitIds = (resolveExplicitSelectionRoomIds(payload) ?? Array.Empty<long>())
                .Where(id => id > 0).Distinct().ToList();
            if (explicitIds.Count == 0)
            {
                return (true, new List<long>(), true, "Seçili satırlarda eşleşen geçerli mahal bulunamadı (0 oda değiştirildi).");
            }

            return (true, explicitIds, false, null);
        }

        // Without a selection key, Applies is false and the preset targets all valid loaded rooms;
        // null rather than an empty list signals that none are loaded.
        List<long> allRoomIds = (allLoadedRoomIds ?? Array.Empty<long>()).Where(id => id > 0).Distinct().ToList();
        return (false, allRoomIds.Count > 0 ? allRoomIds : null, false, null);
    }
  }
}
