/*
 * Holds one proposed rename per element and checks a batch of them before they are applied. A row
 * counts as ready only when it has no block reason and its text actually changes. CheckCollisions
 * writes block reasons for clashing names, SelectReviewed maps chosen ids back to ready rows, and
 * BuildDryRunSummary counts and samples the plan. The latter two read Ready, so collisions affect
 * them only if CheckCollisions has run first.
 */
namespace Veltavex.Tools.Capitalizer;

/// <summary>
/// Group is the name space in which names must be unique, and an empty Group skips collision
/// checks. A non-empty Reason blocks the row.
/// </summary>
public sealed class CapitalizerProjectRow
{
    public string Id { get; set; } = "";
    public string UniqueId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Group { get; set; } = "";
    public string Before { get; set; } = "";
    public string After { get; set; } = "";
    public string Reason { get; set; } = "";
    /// <summary>
    /// For example, Before "kat 1" with After "KAT 1" and no Reason is ready, while identical
    /// Before and After is not.
    /// </summary>
    public bool Ready => Reason.Length == 0 && Before != After;
    public Dictionary<string, object?> ToData() => ToData(false);

    public Dictionary<string, object?> ToData(bool isEn)
    {
        // The status shows Reason first, then "unchanged", then "ready". Only views and sheets can
        // be opened.
        var unchangedMsg = isEn ? "Unchanged" : "Değişmiyor";
        var readyMsg = isEn ? "Ready" : "Hazır";
        return new(StringComparer.Ordinal)
        {
            ["id"] = Id,
            ["kind_key"] = Kind,
            ["kind"] = CapitalizerProjectOptions.GetCategoryLabel(Kind, isEn),
            ["before"] = Before,
            ["after"] = After,
            ["ready"] = Ready,
            ["can_open_view"] = Kind is "views" or "sheets",
            ["status"] = Reason.Length > 0 ? Reason : Before == After ? unchangedMsg : readyMsg
        };
    }
}

public static class CapitalizerProjectReview
{
    public static void CheckCollisions(IList<CapitalizerProjectRow> rows, IEnumerable<CapitalizerProjectRow> occupants, bool isEn = false)
    {
        // Existing names are keyed by group, a unit-separator character and the old name, ignoring
        // case; the separator keeps "a"+"bc" apart from "ab"+"c".
        var occupied = occupants.Where(r => r.Group.Length > 0)
            .GroupBy(r => r.Group + "\u001f" + r.Before, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Id).ToList(), StringComparer.OrdinalIgnoreCase);
        // Duplicates among planned names are found before either loop changes any Reason. Every
        // member of a clashing group is blocked, not only the extras.
        var plannedDupes = rows.Where(r => r.Ready && r.Group.Length > 0)
            .GroupBy(r => r.Group + "\u001f" + r.After, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).SelectMany(g => g).ToList();
        var collideMsg = isEn ? "This name is already used in the same namespace" : "Bu ad aynı grupta zaten kullanılıyor";
        var dupeMsg = isEn ? "Multiple rows map to the same target name" : "Birden fazla satır aynı ada dönüşüyor";
        // An occupant with the same Id is ignored, so renaming "Kat 1" to "KAT 1" does not collide
        // with itself. Another element already named "kat 1" in that group does cause a collision.
        foreach (var row in rows.Where(r => r.Ready && r.Group.Length > 0))
            if (occupied.TryGetValue(row.Group + "\u001f" + row.After, out var ids) && ids.Any(id => id != row.Id))
                row.Reason = collideMsg;
        // This runs last, so the duplicate message replaces any collision message on the same row.
        foreach (var row in plannedDupes) row.Reason = dupeMsg;
    }

    public static List<CapitalizerProjectRow> SelectReviewed(IList<CapitalizerProjectRow> rows, IEnumerable<string> selected)
    {
        // Repeated selected ids collapse into one entry, and an empty selection throws.
        var ids = new HashSet<string>(selected, StringComparer.Ordinal);
        if (ids.Count == 0) throw new ArgumentException("Uygulanacak satırları seçin.");
        // Row ids must be unique here, or ToDictionary throws.
        var byId = rows.ToDictionary(r => r.Id, StringComparer.Ordinal);
        // Any unknown or no-longer-ready id rejects the whole selection instead of skipping it.
        if (ids.Any(id => !byId.ContainsKey(id) || !byId[id].Ready))
            throw new ArgumentException("Seçim önizlemeyle eşleşmiyor; yeniden önizleyin.");
        return ids.Select(id => byId[id]).ToList();
    }

    public static Dictionary<string, object?> BuildDryRunSummary(IList<CapitalizerProjectRow> allRows, IEnumerable<string>? selectedIds, CapitalizerProjectOptions options, bool isEn = false)
    {
        // Blank ids and the "__NONE__" marker are dropped. If nothing remains, every ready row is
        // planned; selected rows that are not ready are silently left out.
        var idSet = selectedIds != null ? new HashSet<string>(selectedIds.Where(s => !string.IsNullOrWhiteSpace(s) && !string.Equals(s, "__NONE__", StringComparison.Ordinal)), StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
        var plannedRows = idSet.Count > 0
            ? allRows.Where(r => r.Ready && idSet.Contains(r.Id)).ToList()
            : allRows.Where(r => r.Ready).ToList();

        // The planned counts cover only the plan, while blocked and unchanged rows are counted
        // over all rows. For example, 10 rows with 2 blocked, 3 unchanged and no selection give 5
        // planned.
        var notesCount = plannedRows.Count(r => r.Kind == "notes");
        var namedElementsCount = plannedRows.Count - notesCount;
        var blockedCount = allRows.Count(r => r.Reason.Length > 0);
        var unchangedCount = allRows.Count(r => r.Reason.Length == 0 && r.Before == r.After);

        // Kategorilere göre dağılım (Sadece plan)
        var byCategory = plannedRows.GroupBy(r => r.Kind, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["kind_key"] = g.Key,
                ["category"] = CapitalizerProjectOptions.GetCategoryLabel(g.Key, isEn),
                ["count"] = g.Count()
            }).ToList();

        // Örnek Değişim Farkları (Sample Diffs - en fazla 25 satır)
        var sampleDiffs = plannedRows.Take(25).Select(r => new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["id"] = r.Id,
            ["kind_key"] = r.Kind,
            ["category"] = CapitalizerProjectOptions.GetCategoryLabel(r.Kind, isEn),
            ["before"] = r.Before,
            ["after"] = r.After
        }).ToList();

        var warnings = new List<string>();
        if (blockedCount > 0)
        {
            warnings.Add(isEn
                ? $"{blockedCount} row(s) are blocked due to naming collisions, read-only status, or group membership and will be skipped."
                : $"{blockedCount} satır ad çakışması, salt okunurluk veya grup kısıtı nedeniyle engellendi ve atlanacak.");
        }
        if (notesCount > 0)
        {
            warnings.Add(isEn
                ? $"{notesCount} TextNote(s) will preserve rich-text spans (Bold/Italic/Underline/Sub/Superscript)."
                : $"{notesCount} TextNote kaydı zengin metin biçimlendirmesi (Bold/Italic/Underline/Alt-Üst Simge) korunarak güncellenecek.");
        }

        // has_warning reflects only blocked rows; the text-note message alone does not set it.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["scope_used"] = idSet.Count > 0 ? (isEn ? "Checked Rows" : "Seçili Satırlar") : (isEn ? "All Ready Rows" : "Tüm Uygun Satırlar"),
            ["mode"] = options.Mode,
            ["culture"] = options.Culture,
            ["total_scanned"] = allRows.Count,
            ["planned_count"] = plannedRows.Count,
            ["notes_count"] = notesCount,
            ["named_elements_count"] = namedElementsCount,
            ["blocked_count"] = blockedCount,
            ["unchanged_count"] = unchangedCount,
            ["by_category"] = byCategory,
            ["sample_diffs"] = sampleDiffs,
            ["warnings"] = warnings,
            ["has_warning"] = blockedCount > 0
        };
    }
}
