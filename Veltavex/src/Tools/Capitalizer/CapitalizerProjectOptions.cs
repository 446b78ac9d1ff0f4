/*
 * Turns a loosely keyed request dictionary into checked rename settings, then applies those
 * settings to one name at a time. NormalizeHubPayload maps alternate key names and mode aliases
 * onto the keys Read expects. Read builds an instance and throws on a bad scope, mode, target list
 * or find/replace text. Transform then runs find/replace, optional space collapsing and the case
 * mapping on each name. The static Categories dictionary is the shared list of valid target keys
 * and also supplies display labels.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Capitalizer;

public sealed class CapitalizerProjectOptions
{
    /// <summary>
    /// These keys are the only target names Read accepts, and the comparison is case-sensitive. The
    /// Turkish values are the fallback labels, and the 19 keys are what the "project_19" scope
    /// expands to.
    /// </summary>
    public static readonly Dictionary<string, string> Categories = new(StringComparer.Ordinal)
    {
        ["notes"] = "Metin notları",
        ["rooms"] = "Mahaller / Rooms",
        ["spaces"] = "MEP Spaces",
        ["areas"] = "Alanlar / Areas",
        ["views"] = "Görünüşler ve çizelgeler",
        ["templates"] = "Görünüş şablonları",
        ["sheets"] = "Pafta adları",
        ["levels"] = "Katlar",
        ["grids"] = "Akslar",
        ["families"] = "Yüklenebilir aileler",
        ["types"] = "Eleman tipleri",
        ["materials"] = "Malzemeler",
        ["filters"] = "Görünüş filtreleri",
        ["phases"] = "Fazlar",
        ["options"] = "Tasarım seçenekleri",
        ["scope_boxes"] = "Scope Box",
        ["reference_planes"] = "Referans düzlemleri",
        ["line_patterns"] = "Çizgi desenleri",
        ["fill_patterns"] = "Dolgu desenleri",
    };

    /// <summary>
    /// Keyed like Categories and consulted only when English output is requested.
    /// </summary>
    public static readonly Dictionary<string, string> CategoriesEn = new(StringComparer.Ordinal)
    {
        ["notes"] = "Text Notes",
        ["rooms"] = "Rooms",
        ["spaces"] = "MEP Spaces",
        ["areas"] = "Areas",
        ["views"] = "Views & Schedules",
        ["templates"] = "View Templates",
        ["sheets"] = "Sheet Names",
        ["levels"] = "Levels",
        ["grids"] = "Grids",
        ["families"] = "Loadable Families",
        ["types"] = "Element Types",
        ["materials"] = "Materials",
        ["filters"] = "View Filters",
        ["phases"] = "Phases",
        ["options"] = "Design Options",
        ["scope_boxes"] = "Scope Boxes",
        ["reference_planes"] = "Reference Planes",
        ["line_patterns"] = "Line Patterns",
        ["fill_patterns"] = "Fill Patterns",
    };

    public static string GetCategoryLabel(string kind, bool isEn)
    {
        // Tries English first when asked, then Turkish, then returns the raw key; for example,
        // ("doors", true) returns "doors".
        if (isEn && CategoriesEn.TryGetValue(kind, out var enLabel))
            return enLabel;
        return Categories.TryGetValue(kind, out var label) ? label : kind;
    }

    public static Dictionary<string, string> GetModeLabels(bool isEn)
    {
        // Builds a new dictionary on every call. The camel_case and snake_case keys are shown as
        // their upper forms, which matches the aliases that NormalizeHubPayload folds into them.
        return isEn
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["all_caps"] = "ALL CAPS (UPPERCASE)",
                ["lowercase"] = "lowercase",
                ["capitalize"] = "Capitalize first letter",
                ["title_case"] = "Title Case",
                ["sentence_case"] = "Sentence case",
                ["camel_case"] = "PascalCase",
                ["lower_camel_case"] = "camelCase",
                ["snake_case"] = "UPPER_SNAKE_CASE",
                ["lower_snake_case"] = "lower_snake_case",
                ["kebab_case"] = "kebab-case",
                ["dot_case"] = "dot.case",
                ["alternating_case"] = "aLtErNaTiNg cAsE",
                ["reverse_case"] = "Reverse Case",
            }
            : new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["all_caps"] = "BÜYÜK HARF",
                ["lowercase"] = "küçük harf",
                ["capitalize"] = "İlk harf büyük",
                ["title_case"] = "Başlık Düzeni",
                ["sentence_case"] = "Cümle düzeni",
                ["camel_case"] = "PascalCase",
                ["lower_camel_case"] = "camelCase",
                ["snake_case"] = "UPPER_SNAKE",
                ["lower_snake_case"] = "lower_snake",
                ["kebab_case"] = "kebab-case",
                ["dot_case"] = "dot.case",
                ["alternating_case"] = "aLtErNaTiNg",
                ["reverse_case"] = "Harf boyutunu ters çevir",
            };
    }

    /// <summary>
    /// Hub payload -> project payload normalizasyonu.
    /// Hub: mode/find_replace/turkish/target_textnotes/target_rooms/target_views/target_sheets + project_scope
    /// Project: mode/find/replace/turkish/trim/targets + scope(all/selected)
    /// </summary>
    public static Dictionary<string, object?> NormalizeHubPayload(IDictionary<string, object?>? raw)
    {
        // Copies the input so the caller's dictionary is not changed, and uses case-insensitive
        // keys so "Mode" and "mode" both match.
        var r = raw != null
            ? new Dictionary<string, object?>(raw, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // The case_mode alias is used only when no mode key is present.
        if (!r.ContainsKey("mode") && r.ContainsKey("case_mode"))
            r["mode"] = r["case_mode"];

        // The comparison uses a trimmed, lowercased copy, but the stored mode is rewritten only
        // when an alias matches; other values stay as given.
        var m = String(r, "mode", "all_caps").Trim().ToLowerInvariant();
        if (m == "pascal_case") r["mode"] = "camel_case";
        else if (m == "upper_snake_case") r["mode"] = "snake_case";
        else if (m == "upper") r["mode"] = "all_caps";
        else if (m == "lower") r["mode"] = "lowercase";
        else if (m == "title") r["mode"] = "title_case";
        else if (m == "sentence") r["mode"] = "sentence_case";
        else if (m == "snake_case" && raw != null && raw.ContainsKey("project_scope")) r["mode"] = "lower_snake_case";
        else if (m == "camel_case" && raw != null && raw.ContainsKey("project_scope")) r["mode"] = "lower_camel_case";

        // Alias keys fill turkish and trim only when the canonical keys are absent.
        if (!r.ContainsKey("turkish") && r.ContainsKey("turkish_locale"))
            r["turkish"] = r["turkish_locale"];
        if (!r.ContainsKey("trim") && r.ContainsKey("trim_spaces"))
            r["trim"] = r["trim_spaces"];

        // find_replace "find|replace" dizgisini parçala
        if (!r.ContainsKey("find") && !r.ContainsKey("replace") && r.ContainsKey("find_replace"))
        {
            // The text is split at the first pipe, so "a|b|c" gives find "a" and replace "b|c".
            // With no pipe, neither key is set and no replacement happens.
            var fr = String(r, "find_replace", "");
            var idx = fr.IndexOf('|');
            if (idx >= 0)
            {
                r["find"] = fr.Substring(0, idx).Trim();
                r["replace"] = fr.Substring(idx + 1).Trim();
            }
        }

        // An explicit targets value always wins. Otherwise "project_19" selects every category,
        // any legacy target flag builds a list from the flags, and anything else gets the four
        // default groups.
        if (!r.ContainsKey("targets"))
        {
            var ps = String(r, "project_scope", "").Trim().ToLowerInvariant();
            if (ps == "project_19")
            {
                r["targets"] = Categories.Keys.ToList();
            }
            else if (r.ContainsKey("target_textnotes")
                     || r.ContainsKey("target_notes")
                     || r.ContainsKey("target_rooms")
                     || r.ContainsKey("target_views")
                     || r.ContainsKey("target_sheets"))
            {
                var list = new List<string>();
                // target_textnotes overrides target_notes, and a flag that is absent counts as
                // true. For example, {target_rooms: false} yields notes, views and sheets.
                if (Flag(r, "target_textnotes", Flag(r, "target_notes", true))) list.Add("notes");
                if (Flag(r, "target_rooms", true)) list.Add("rooms");
                if (Flag(r, "target_views", true)) list.Add("views");
                if (Flag(r, "target_sheets", true)) list.Add("sheets");
                // When every flag is false, the list falls back to all four groups instead of
                // staying empty.
                if (list.Count == 0)
                    list.AddRange(new[] { "notes", "rooms", "views", "sheets" });
                r["targets"] = list;
            }
            else
            {
                r["targets"] = new List<string> { "notes", "rooms", "views", "sheets" };
            }
        }

        return r;
    }

    /// <summary>
    /// Read accepts only "all", "selected" and "current_view" here.
    /// </summary>
    public string Scope { get; set; } = "all";
    public string Mode { get; set; } = "all_caps";
    public bool Turkish { get; set; } = true;
    public bool Trim { get; set; }
    public string Find { get; set; } = "";
    public string Replace { get; set; } = "";

    /// <summary>
    /// This default applies only to new instances; Read replaces it with whatever the payload
    /// lists, even an empty list.
    /// </summary>
    public HashSet<string> Targets { get; set; } = new(new[] { "notes", "rooms", "views", "sheets" },
        StringComparer.Ordinal);

    /// <summary>
    /// The culture name handed to TextCase.CaseMapping in Transform.
    /// </summary>
    public string Culture => Turkish ? "tr-TR" : "en-US";
    /// <summary>
    /// Rebuilds the hub "find|replace" form. It is empty when Find is empty, even if Replace is
    /// set.
    /// </summary>
    public string FindReplace => string.IsNullOrEmpty(Find) ? "" : Find + "|" + Replace;

    /// <summary>
    /// Targets are sorted so that the order of the set does not change the serialized result or the
    /// Fingerprint built from it.
    /// </summary>
    public Dictionary<string, object?> ToData() => new()
    {
        ["scope"] = Scope, ["mode"] = Mode, ["turkish"] = Turkish, ["trim"] = Trim,
        ["find"] = Find, ["replace"] = Replace,
        ["targets"] = Targets.OrderBy(x => x, StringComparer.Ordinal).ToList()
    };

    public string Fingerprint => Json.Dumps(ToData());

    /// <summary>
    /// A missing key or a null value gives the fallback. Other values are converted with the
    /// invariant culture, so true becomes "True" and 1.5 becomes "1.5".
    /// </summary>
    public static string String(IDictionary<string, object?> p, string key, string fallback = "")
        => p.TryGetValue(key, out var v) && v != null
            ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? fallback
            : fallback;

    public static bool Flag(IDictionary<string, object?> p, string key, bool fallback = false)
    {
        if (!p.ContainsKey(key)) return fallback;
        // A real bool is used directly. Any other value counts as true only if its text is "true"
        // or "1", ignoring case. A key that is present but null becomes "" and so yields false,
        // not the fallback.
        return p[key] is bool b ? b : new[] { "true", "1" }.Contains(String(p, key).ToLowerInvariant());
    }

    public static List<string> Strings(IDictionary<string, object?> p, string key)
    {
        if (!p.TryGetValue(key, out var v)) return new();
        // A plain string is not split into characters and yields an empty list. Items of a
        // collection are converted to text, null items become "", and duplicates are dropped,
        // keeping the first occurrence.
        return (v is System.Collections.IEnumerable e and not string ? e.Cast<object?>() : Array.Empty<object?>())
            .Select(x => Convert.ToString(x, CultureInfo.InvariantCulture) ?? "").Distinct(StringComparer.Ordinal).ToList();
    }

    public static CapitalizerProjectOptions Read(IDictionary<string, object?> p)
    {
        // A missing targets key gives an empty set, which the check below rejects; Read does not
        // apply the default four groups.
        var o = new CapitalizerProjectOptions
        {
            Scope = String(p, "scope", "all"),
            Mode = String(p, "mode", "all_caps"),
            Turkish = Flag(p, "turkish", true),
            Trim = Flag(p, "trim", false),
            Find = String(p, "find", ""),
            Replace = String(p, "replace", ""),
            Targets = new HashSet<string>(Strings(p, "targets"), StringComparer.Ordinal)
        };
        if (!new[] { "all", "selected", "current_view" }.Contains(o.Scope)) throw new ArgumentException("Geçersiz kapsam.");
        if (!TextCase.SupportedModes.Contains(o.Mode)) throw new ArgumentException("Geçersiz dönüşüm.");
        // Every target must be a Categories key, compared case-sensitively.
        if (o.Targets.Count == 0 || o.Targets.Any(k => !Categories.ContainsKey(k)))
            throw new ArgumentException("En az bir geçerli ad grubu seçin.");
        // A pipe is rejected because FindReplace uses it as the separator. Leading or trailing
        // whitespace is rejected rather than trimmed.
        if (o.Find.Contains('|') || o.Find != o.Find.Trim() || o.Replace != o.Replace.Trim())
            throw new ArgumentException("Bul/değiştir alanlarında başta/sonda boşluk veya bul alanında | kullanmayın.");
        return o;
    }

    /// <summary>
    /// Steps run in a fixed order: replace, collapse spaces, then change case. For example, with
    /// Find "Kat", Replace "Level" and Trim on, "Kat  01 " becomes "Level  01 ", then "Level 01",
    /// and only then is its case mapped.
    /// </summary>
    public string Transform(string before)
    {
        // string.Replace(string, string) compares ordinally, so matching is case-sensitive and
        // every occurrence is replaced.
        var after = string.IsNullOrEmpty(Find) ? before : before.Replace(Find, Replace);
        // Only runs of two or more spaces or tabs collapse to a single space; a lone tab and any
        // line breaks are kept.
        if (Trim) after = Regex.Replace(after, @"[ \t]{2,}", " ").Trim();
        // Only the first item of the CaseMapping result is used.
        return TextCase.CaseMapping(after, Mode, Culture).Item1;
    }
}
