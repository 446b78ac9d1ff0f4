/*
 * Turns finish-change rows into a summary, CSV rows, an SVG gauge string, a UI state dictionary
 * and a finished HTML page. Record converts a ChangeFinishesRow into the snake_case dictionary
 * shape that Summary, Csv, Gauge and State read. State rebuilds rows under short keys (cur, code,
 * sel, eids). Html takes State's output and passes those short-key rows back into Gauge. Every
 * method classifies a row with the same Status rule, and Gauge and Html read embedded text
 * templates unless a template string is supplied.
 */
namespace Veltavex.Tools.ChangeFinishes;

using System.Globalization;
using System.IO;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

public static class ChangeFinishesReportRules
{
    private static object? Get(IDictionary<string, object?> r, string key, object? fallback = null)
        => r.TryGetValue(key, out var value) ? value : fallback;
    /// <summary>
    /// Returns the first argument that PyText.Truthy accepts, or null when none does, so callers
    /// list fallbacks in priority order, ending with a default.
    /// </summary>
    private static object? Or(params object?[] values) => values.FirstOrDefault(PyText.Truthy);
    /// <summary>
    /// Strings are excluded because they are themselves enumerable, which would split them into
    /// characters; null and non-enumerable values yield an empty list.
    /// </summary>
    private static List<object?> Values(object? value) => value is System.Collections.IEnumerable e && value is not string ? e.Cast<object?>().ToList() : [];
    private static string U(object? value) => TurkishText.ToUnicode(value, true);
    /// <summary>
    /// The ampersand is replaced first so the entities produced by the later replacements are not
    /// escaped a second time.
    /// </summary>
    private static string Esc(object? value) => U(value).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    /// <summary>
    /// A code with no selection is always "Unresolved Code", whatever the current type; otherwise a
    /// selection that differs ordinally from the current type is "Will Change". For example,
    /// current "A" and code "W1" give "Unresolved Code" with no selection, "Will Change" with
    /// selection "B", and "Unchanged" with selection "A".
    /// </summary>
    private static string Status(string current, string code, string selected) =>
        code.Length > 0 && selected.Length == 0 ? "Unresolved Code" :
        selected.Length > 0 && selected != current ? "Will Change" : "Unchanged";
    /// <summary>
    /// Matches English and Turkish singular and plural names case-insensitively to the three
    /// canonical categories. Empty text defaults to "Wall", and any other text is returned trimmed,
    /// with its casing kept.
    /// </summary>
    private static string Category(object? value)
    {
        var text = U(value).Trim();
        var normalised = text.ToLowerInvariant();
        return normalised is "wall" or "walls" or "duvar" or "duvarlar" ? "Wall" :
               normalised is "floor" or "floors" or "döşeme" or "doseme" or "döşemeler" ? "Floor" :
               normalised is "ceiling" or "ceilings" or "tavan" or "tavanlar" ? "Ceiling" :
               text.Length == 0 ? "Wall" : text;
    }
    /// <summary>
    /// The "_native_group" flag tells Summary and Csv to read the element_ids list rather than a
    /// single element_id value.
    /// </summary>
    public static Dictionary<string, object?> Record(ChangeFinishesRow row) => new(StringComparer.Ordinal)
    {
        ["_native_group"] = true,
        ["level_name"] = row.Level,
        ["room_number"] = row.RoomNumber,
        ["room_name"] = row.RoomName,
        ["room_id"] = row.RoomId,
        ["category"] = row.ElementType,
        ["current_type"] = row.CurrentType,
        ["schedule_code"] = row.ScheduleCode,
        ["selected_finish"] = row.SelectedFinish,
        ["element_ids"] = row.ElementIds.ToList()
    };
    /// <summary>
    /// Counts rows by status and by raw category text, using "Unknown" when the category is
    /// missing. It also collects the element ids that received two different non-empty selections.
    /// For example, if id "101" is selected as "F1" in one row and "F2" in a later row, "101" is
    /// reported once.
    /// </summary>
    public static Dictionary<string, object?> Summary(IEnumerable<IDictionary<string, object?>>? finishRows)
    {
        var rows = (finishRows ?? Array.Empty<Dictionary<string, object?>>()).ToList();
        int changed = 0, unresolved = 0, unchanged = 0;
        var categories = new Dictionary<string, object?>(StringComparer.Ordinal);
        var selectionsByElement = new Dictionary<string, string>(StringComparer.Ordinal);
        var conflictingIds = new List<string>();
        foreach (var r in rows)
        {
            var category = U(Or(Get(r, "category"), "Unknown"));
            var current = U(Or(Get(r, "current_type"), ""));
            var code = U(Or(Get(r, "schedule_code"), ""));
            var selected = U(Or(Get(r, "selected_finish"), ""));
            // Counts are stored as object values in the returned dictionary, so the running total
            // is converted back to int before it is incremented.
            categories[category] = (categories.TryGetValue(category, out var c) ? Convert.ToInt32(c) : 0) + 1;
            var status = Status(current, code, selected);
            if (status == "Unresolved Code") unresolved++; else if (status == "Will Change") changed++; else unchanged++;
            // Native-group rows contribute every id in element_ids, while other rows contribute
            // their single element_id, or nothing when it is absent.
            List<string> ids = Equals(Get(r, "_native_group"), true) ? Values(Get(r, "element_ids")).Select(U).ToList() : (Get(r, "element_id") is null ? [] : [U(r["element_id"])]);
            // Rows without a selection are skipped here, so they can never create a conflict.
            if (selected.Length > 0) foreach (var id in ids)
            {
                // The Contains check keeps an id listed only once, even when three or more rows
                // disagree about it; the map then keeps the latest selection for later
                // comparisons.
                if (selectionsByElement.TryGetValue(id, out var previous) && previous != selected && !conflictingIds.Contains(id))
                    conflictingIds.Add(id);
                selectionsByElement[id] = selected;
            }
        }
        return new Dictionary<string, object?> { ["total_rows"] = rows.Count, ["changed_count"] = changed, ["unresolved_count"] = unresolved,
            ["unchanged_count"] = unchanged, ["category_breakdown"] = categories, ["conflicting_element_ids"] = conflictingIds };
    }
    /// <summary>
    /// Produces one flat string row per input row with fixed column names, joining several element
    /// ids with ";" and computing Status exactly as Summary does.
    /// </summary>
    public static List<Dictionary<string, string>> Csv(IEnumerable<IDictionary<string, object?>>? finishRows) => (finishRows ?? Array.Empty<Dictionary<string, object?>>()).Select(r =>
    {
        var current = U(Or(Get(r, "current_type"), ""));
        var code = U(Or(Get(r, "schedule_code"), ""));
        var selected = U(Or(Get(r, "selected_finish"), ""));
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Level"] = U(Or(Get(r, "level_name"), "")),
            ["RoomNumber"] = U(Or(Get(r, "room_number"), "")),
            ["RoomName"] = U(Or(Get(r, "room_name"), "")),
            ["Category"] = U(Or(Get(r, "category"), "")),
            ["ElementId"] = Equals(Get(r, "_native_group"), true) ? string.Join(";", Values(Get(r, "element_ids")).Select(U)) : U(Or(Get(r, "element_id"), "")),
            ["CurrentType"] = current, ["ScheduleFinishCode"] = code, ["SelectedFinish"] = selected,
            ["Status"] = Status(current, code, selected)
        };
    }).ToList();
    private static string Resource(string suffix)
    {
        var assembly = typeof(ChangeFinishesReportRules).Assembly;
        // Single throws when no embedded resource name, or more than one, ends with the suffix.
        var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith("." + suffix, StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream);
        // Line endings are normalised to "\n" so the output does not depend on how the resource
        // file was saved.
        return reader.ReadToEnd().Replace("\r\n", "\n").Replace("\r", "\n");
    }
    /// <summary>
    /// Accepts both the long keys used by Record and the short keys used by State, so Html can pass
    /// State's rows straight in.
    /// </summary>
    public static string Gauge(IEnumerable<IDictionary<string, object?>>? finishRows, string? template = null)
    {
        int changed = 0, unresolved = 0, unchanged = 0;
        foreach (var r in finishRows ?? Array.Empty<Dictionary<string, object?>>())
        {
            var current = U(Or(Get(r, "current_type"), Get(r, "cur"), ""));
            var code = U(Or(Get(r, "schedule_code"), Get(r, "code"), ""));
            // When a "selected_finish" key is present, its value wins even if it is empty, and
            // "sel" is not consulted.
            var selected = U(Or(r.ContainsKey("selected_finish") ? r["selected_finish"] : Get(r, "sel"), ""));
            var status = Status(current, code, selected);
            if (status == "Unresolved Code") unresolved++; else if (status == "Will Change") changed++; else unchanged++;
        }
        // The floor of 1 only prevents division by zero; with no rows, every width stays 0.
        int total = Math.Max(1, changed + unresolved + unchanged);
        // Widths share a 296-unit track, and each non-empty segment is clamped to 4–288. For
        // example, 2 changed, 1 unchanged and 1 unresolved give 148 and 74, and the unresolved
        // segment takes the remaining 74.
        int wChanged = changed > 0 ? (int)Math.Max(4, Math.Min(288, PyText.Round(changed / (double)total * 296, 0))) : 0;
        int wUnchanged = unchanged > 0 ? (int)Math.Max(4, Math.Min(288, PyText.Round(unchanged / (double)total * 296, 0))) : 0;
        // The unresolved segment absorbs the rounding and clamping remainder, so the three widths
        // add up to 296 whenever unresolved rows exist.
        int wUnresolved = unresolved > 0 ? Math.Max(0, 296 - wChanged - wUnchanged) : 0;
        string format = template ?? Resource("ChangeFinishesGaugeTemplate.txt");
        // Positional arguments 0–2 are the counts and 3, 5 and 7 are the widths; 4 and 6 are
        // running offsets that add 12 to the widths before them. The invariant culture keeps
        // numbers free of locale separators.
        return string.Format(CultureInfo.InvariantCulture, format, changed, unchanged, unresolved, wChanged, 12 + wChanged, wUnchanged, 12 + wChanged + wUnchanged, wUnresolved);
    }
    /// <summary>
    /// Builds the dictionary that Html renders: schedule choices, column parameter names, finish
    /// types per category, level choices, status counts and short-key rows.
    /// </summary>
    public static Dictionary<string, object?> State(IEnumerable<IDictionary<string, object?>>? finishRows,
        IEnumerable<object?>? schedules = null, object? selectedSchedule = null, IDictionary<string, object?>? columnParams = null,
        IDictionary<string, object?>? finishTypes = null, IEnumerable<object?>? levels = null, object? selectedLevel = null,
        object? statusMessage = null, bool? scheduleMappingValid = null)
    {
        var scheduleItems = new List<Dictionary<string, object?>>();
        int scheduleIndex = 0;
        foreach (var item in schedules ?? Array.Empty<object?>())
        {
            string uid, name;
            if (item is IDictionary<string, object?> values)
            {
                // The uid falls back through several keys to the item's position, so a schedule
                // given only by its name still gets an id.
                uid = U(Or(Get(values, "uid"), Get(values, "unique_id"), Get(values, "id"), Get(values, "name"), scheduleIndex));
                name = U(Or(Get(values, "name"), uid));
            }
            else { uid = U(item); name = uid; }
            // Entries with an empty name are dropped, but the index still advances, so fallback
            // uids keep their original positions.
            if (name.Length > 0) scheduleItems.Add(new() { ["uid"] = uid, ["name"] = name });
            scheduleIndex++;
        }
        string selectedUid = "", selectedName = "";
        if (selectedSchedule is IDictionary<string, object?> selectedValues)
        {
            selectedUid = U(Or(Get(selectedValues, "uid"), Get(selectedValues, "name"), ""));
            selectedName = U(Or(Get(selectedValues, "name"), selectedUid));
        }
        else if (selectedSchedule is not null) selectedUid = selectedName = U(selectedSchedule);
        // Defaults apply when columnParams is null or empty; otherwise each key is looked up, and
        // a missing key keeps its default.
        var columns = new Dictionary<string, string>
        {
            ["room_name_param"] = "Name", ["wall_code_param"] = "Duvar Tipi Kodu",
            ["floor_code_param"] = "Döşeme Tipi Kodu", ["ceiling_code_param"] = "Tavan Tipi Kodu"
        }.ToDictionary(p => p.Key, p => (object?)U(columnParams is { Count: > 0 } ? Get(columnParams, p.Key, p.Value) : p.Value), StringComparer.Ordinal);
        // Only the three canonical categories are tracked. When several finishTypes keys map to
        // the same category (e.g. "walls" and "Duvar"), the last one enumerated replaces the
        // earlier list.
        var discovered = new Dictionary<string, List<string>>(StringComparer.Ordinal) { ["Wall"] = [], ["Floor"] = [], ["Ceiling"] = [] };
        if (finishTypes is not null) foreach (var item in finishTypes)
        {
            var category = Category(item.Key);
            if (discovered.ContainsKey(category))
                discovered[category] = Values(item.Value).Select(U).Where(s => s.Length > 0).ToList();
        }
        // These sets mirror the lists so that row types can be appended without creating
        // duplicates.
        var discoveredSets = discovered.ToDictionary(p => p.Key, p => new HashSet<string>(p.Value, StringComparer.Ordinal), StringComparer.Ordinal);
        var items = new List<Dictionary<string, object?>>();
        int changed = 0, unresolved = 0, unchanged = 0;
        var categories = new Dictionary<string, int> { ["Wall"] = 0, ["Floor"] = 0, ["Ceiling"] = 0 };
        var levelSet = new HashSet<string>(StringComparer.Ordinal);
        foreach (var src in finishRows ?? Array.Empty<Dictionary<string, object?>>())
        {
            var level = U(Or(Get(src, "level_name"), Get(src, "lvl"), ""));
            var roomNumber = U(Or(Get(src, "room_number"), Get(src, "rnum"), ""));
            var roomName = U(Or(Get(src, "room_name"), Get(src, "rname"), ""));
            var roomId = U(Or(Get(src, "room_id"), Get(src, "rid"), ""));
            var category = Category(Or(Get(src, "category"), Get(src, "cat"), "Wall"));
            var current = U(Or(Get(src, "current_type"), Get(src, "cur"), ""));
            var code = U(Or(Get(src, "schedule_code"), Get(src, "code"), ""));
            var selected = U(src.ContainsKey("selected_finish") ? src["selected_finish"] : Get(src, "sel", ""));
            // Ids come from element_ids or eids, then fall back to a single element_id; empty
            // strings are removed afterwards.
            var ids = Values(Or(Get(src, "element_ids"), Get(src, "eids")));
            if (ids.Count == 0 && Get(src, "element_id") is not null) ids.Add(src["element_id"]);
            var eidStrings = ids.Select(U).Where(s => s.Length > 0).ToList();
            // Rows with any other category text still become items, but they are not counted in
            // the per-category totals.
            if (categories.ContainsKey(category)) categories[category]++;
            if (level.Length > 0) levelSet.Add(level);
            if (discoveredSets.TryGetValue(category, out var discoveredSet))
            {
                // The current and selected types of each row are added to that category's finish
                // types, so they appear even if finishTypes omitted them.
                foreach (var value in new[] { current, selected })
                    if (value.Length > 0 && discoveredSet.Add(value)) discovered[category].Add(value);
            }
            var status = Status(current, code, selected);
            if (status == "Unresolved Code") unresolved++; else if (status == "Will Change") changed++; else unchanged++;
            // "rk" is 1-based (e.g. "cf_1") and "idx" is 0-based. "ecnt" is at least 1, so a row
            // without ids still counts as one element.
            items.Add(new() { ["rk"] = "cf_" + (items.Count + 1), ["idx"] = items.Count, ["lvl"] = level,
                ["rnum"] = roomNumber, ["rname"] = roomName, ["rid"] = roomId, ["cat"] = category,
                ["cur"] = current, ["code"] = code, ["sel"] = selected, ["eids"] = eidStrings,
                ["ecnt"] = eidStrings.Count > 0 ? eidStrings.Count : 1, ["st"] = status });
        }
        // Supplied levels are used as given, minus empty entries; otherwise the distinct row
        // levels are sorted ordinally after "All Levels".
        var levelList = levels is not null
            ? levels.Select(U).Where(s => s.Length > 0).ToList()
            : new[] { "All Levels" }.Concat(levelSet.OrderBy(s => s, StringComparer.Ordinal)).ToList();
        // "All Levels" is added at the front only if it is missing; if the supplied list already
        // holds it, its position is kept.
        if (!levelList.Contains("All Levels")) levelList.Insert(0, "All Levels");
        string activeLevel = U(selectedLevel ?? "All Levels");
        if (activeLevel.Length == 0) activeLevel = "All Levels";
        var result = new Dictionary<string, object?>
        {
            ["schedules"] = scheduleItems, ["selected_schedule_uid"] = selectedUid,
            ["selected_schedule_name"] = selectedName, ["columns"] = columns,
            ["levels"] = levelList, ["selected_level"] = activeLevel,
            ["finish_types"] = discovered.ToDictionary(p => p.Key, p => (object?)p.Value.OrderBy(s => s, StringComparer.Ordinal).ToList(), StringComparer.Ordinal),
            ["status_message"] = statusMessage is null ? $"Ready — {items.Count} configured rows loaded." : U(statusMessage),
            ["schedule_mapping_valid"] = scheduleMappingValid ?? true,
            ["has_reviewed_schedule"] = scheduleMappingValid is not null,
            ["summary"] = new Dictionary<string, object?> { ["total_rows"] = items.Count,
                ["changed_count"] = changed, ["unresolved_count"] = unresolved, ["unchanged_count"] = unchanged,
                ["wall_count"] = categories["Wall"], ["floor_count"] = categories["Floor"], ["ceiling_count"] = categories["Ceiling"] },
            ["rows"] = items
        };
        return result;
    }
    /// <summary>
    /// Expects a dictionary shaped like State's output; a missing summary, columns, schedules or
    /// levels entry makes the casts and lookups throw.
    /// </summary>
    public static string Html(IDictionary<string, object?> state, string language = "tr",
        string favicon = "", string brandLogo = "", string? template = null)
    {
        var summary = (IDictionary<string, object?>)state["summary"]!;
        var columns = (IDictionary<string, object?>)state["columns"]!;
        // Escaping "</" and the U+2028/U+2029 separators lets the JSON text be embedded inside an
        // HTML script element.
        var json = Json.Serialize(state, false, null, false, false)
            .Replace("</", "<\\/").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
        var options = new List<string> { "<option value=\"\">-- Schedule Seçin (Select Schedule) --</option>" };
        string selectedUid = U(state["selected_schedule_uid"]);
        string selectedName = U(state["selected_schedule_name"]);
        foreach (var item in Values(state["schedules"]))
        {
            var values = (IDictionary<string, object?>)item!;
            // A schedule is matched by uid when one is selected, otherwise by name.
            bool selected = selectedUid.Length > 0 ? U(values["uid"]) == selectedUid : selectedName.Length > 0 && U(values["name"]) == selectedName;
            options.Add("<option value=\"" + Esc(values["uid"]) + "\"" + (selected ? " selected" : "") + ">" + Esc(values["name"]) + "</option>");
        }
        var levelOptions = Values(state["levels"]).Select(level => "<option value=\"" + Esc(level) + "\"" + (U(level) == U(state["selected_level"]) ? " selected" : "") + ">" + Esc(level) + "</option>");
        // Text values are HTML-escaped here, while the favicon, logo, option lists and gauge are
        // inserted as markup; the options were already escaped item by item.
        var fields = new Dictionary<string, string>
        {
            ["LANG"] = Esc(language), ["FAVICON_LINK"] = favicon, ["BRAND_LOGO"] = brandLogo,
            ["SCHEDULE_OPTIONS"] = string.Concat(options), ["LEVEL_OPTIONS"] = string.Concat(levelOptions),
            ["ROOM_COL"] = Esc(columns["room_name_param"]), ["WALL_COL"] = Esc(columns["wall_code_param"]),
            ["FLOOR_COL"] = Esc(columns["floor_code_param"]), ["CEIL_COL"] = Esc(columns["ceiling_code_param"]),
            ["STATUS_MSG"] = Esc(state["status_message"]), ["TOT"] = U(summary["total_rows"]), ["CHG"] = U(summary["changed_count"]),
            ["UNRES"] = U(summary["unresolved_count"]), ["UNCHG"] = U(summary["unchanged_count"]),
            ["WALL_CNT"] = U(summary["wall_count"]), ["FLOOR_CNT"] = U(summary["floor_count"]), ["CEIL_CNT"] = U(summary["ceiling_count"]),
            ["SWAP_SVG"] = Gauge(Values(state["rows"]).Cast<IDictionary<string, object?>>())
        };
        // The page opens on the Wall tab only when there are wall rows; otherwise it opens on
        // "All".
        fields["INITIAL_TAB"] = Convert.ToInt32(summary["wall_count"]) > 0 ? "Wall" : "All";
        fields["STATE_JSON"] = json;
        string output = template ?? Resource("ChangeFinishesReportTemplate.txt");
        // Each field replaces its "__CF_<key>__" placeholder ordinally, and placeholders with no
        // matching field are left as they are.
        foreach (var field in fields) output = output.Replace("__CF_" + field.Key + "__", field.Value, StringComparison.Ordinal);
        return output;
    }
}
