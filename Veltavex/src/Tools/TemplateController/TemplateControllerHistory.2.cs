/*
 * Stores naming-audit history for a model as one JSON file holding two capped lists: compliance
 * snapshots, at most 50, and rename rollback batches, at most 20. Each append reads the whole file
 * through LoadHistory, changes one list, carries the other over unchanged, and rewrites the file
 * with UserConfig.AtomicWrite. If the existing file cannot be parsed, the append throws and leaves
 * the file as it is. Loaded JSON becomes plain dictionaries, lists, strings, longs, doubles and
 * bools. The As* helpers convert those loosely typed values back into counts and ids.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace Veltavex.Tools.TemplateController;

public static class TemplateControllerHistory
{
    /// <summary>
    /// Turns the seed into a file-name-safe token and places it in the templatecontroller user
    /// folder. For example, "My Model (A)" becomes "My_Model__A_" and then "My_Model__A". A seed
    /// that is empty or made only of replaced characters falls back to the default seed.
    /// </summary>
    public static string DefaultHistoryPath(string? modelSeed = null)
    {
        string seed = modelSeed ?? "Revit_BIM_Model";
        string safe = System.Text.RegularExpressions.Regex.Replace(seed, @"[^a-zA-Z0-9_\-\.]", "_");
        safe = safe.Trim('_');
        if (string.IsNullOrWhiteSpace(safe)) safe = "Revit_BIM_Model";
        return Veltavex.Shared.Core.UserConfig.UserFile("templatecontroller", "naming_history_" + safe + ".json");
    }

    /// <summary>
    /// Rollbacks are kept in the same file as snapshots, so both paths resolve to one file for a
    /// given seed.
    /// </summary>
    public static string DefaultRollbackPath(string? modelSeed = null)
        => DefaultHistoryPath(modelSeed);

    /// <summary>
    /// Appends one snapshot built from the audit counters, writes the file, and returns the trimmed
    /// snapshot list.
    /// </summary>
    public static List<Dictionary<string, object?>> AppendComplianceSnapshot(
        IDictionary<string, object?> auditData,
        string historyPath,
        string modelTitle,
        string? actionName)
    {
        var history = LoadHistory(historyPath);
        // A parse or read failure is reported through the "error" entry, not thrown. Throwing here
        // keeps an unreadable file from being overwritten by a history that holds only the new
        // snapshot.
        if (history.TryGetValue("error", out var loadErr) && loadErr is string loadMsg && loadMsg.Length > 0) throw new IOException(loadMsg);
        var snapshots = AsDictList(history.TryGetValue("snapshots", out var sv) && sv != null ? sv : new List<object?>());

        int total = AsInt(AuditValue(auditData, "total_targets"));
        int issues = AsInt(AuditValue(auditData, "problem_count"));
        int spaceWarnings = AsInt(AuditValue(auditData, "space_warning_count"));
        int compliant = AsInt(AuditValue(auditData, "compliant_count"));
        // Issues are counted against all targets. With 40 targets and 6 issues, 34/40 gives 85,
        // which is "Moderate". With zero targets the model counts as 100 and "Excellent".
        int pct = total > 0 ? (int)Math.Round((total - issues) / (double)total * 100.0) : 100;

        // For an audit record that IsAuditRecordExpired flags, the snapshot reuses the timestamp
        // of the first record ReadComplianceHistory returns, and falls back to the current local
        // time when there is none.
        string now = TemplateControllerService.IsAuditRecordExpired(auditData!)
            ? (TemplateControllerPresentation.ReadComplianceHistory(historyPath).FirstOrDefault()?.TryGetValue("timestamp", out var lt) == true
                    ? Veltavex.Shared.Core.TurkishText.ToUnicode(lt)
                    : DateTime.Now.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture))
            : DateTime.Now.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        // The status bands are 90 and above for "Excellent", 70 to 89 for "Moderate", and anything
        // lower for "Poor".
        snapshots.Add(new Dictionary<string, object?>
        {
            ["id"] = "snap-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["timestamp"] = now,
            ["model_title"] = modelTitle,
            ["action"] = string.IsNullOrWhiteSpace(actionName) ? "Denetim" : actionName,
            ["compliance_percent"] = pct,
            ["compliant_count"] = compliant,
            ["total_targets"] = total,
            ["issues_count"] = issues,
            ["space_warning_count"] = spaceWarnings,
            ["status"] = pct >= 90 ? "Excellent" : pct >= 70 ? "Moderate" : "Poor",
        });

        // Keeps only the newest 50 snapshots. Older entries at the front of the list are dropped.
        snapshots = snapshots.Skip(Math.Max(0, snapshots.Count - 50)).ToList();
        // Rollbacks are written back exactly as loaded. Dictionary keys are not renamed by the
        // snake-case policy, because that policy applies only to property names, so stored keys
        // keep their spelling.
        Veltavex.Shared.Core.UserConfig.AtomicWrite(historyPath, JsonSerializer.Serialize(new { snapshots, rollbacks = history.TryGetValue("rollbacks", out var rv) ? rv : new List<object?>() }, JsonOptions()));
        return snapshots;
    }

    /// <summary>
    /// Never throws. It returns empty lists with available=false when the file is missing, and sets
    /// "error" to the exception message when reading or parsing fails.
    /// </summary>
    public static Dictionary<string, object?> LoadHistory(string historyPath)
    {
        var result = new Dictionary<string, object?>
        {
            ["snapshots"] = new List<Dictionary<string, object?>>(),
            ["rollbacks"] = new List<Dictionary<string, object?>>(),
            ["available"] = false,
            ["error"] = string.Empty,
        };
        if (!File.Exists(historyPath)) return result;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(historyPath, Encoding.UTF8));
            var root = doc.RootElement;
            if (root.TryGetProperty("snapshots", out var s) && s.ValueKind == JsonValueKind.Array) result["snapshots"] = ReadArray(s);
            if (root.TryGetProperty("rollbacks", out var r) && r.ValueKind == JsonValueKind.Array) result["rollbacks"] = ReadArray(r);
            result["available"] = true;
        }
        catch (Exception ex)
        {
            result["error"] = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Adds one rollback batch built from rename entries and returns the trimmed batch list. If no
    /// entry has a non-null element_id, it returns an empty list and leaves the file untouched.
    /// </summary>
    public static List<Dictionary<string, object?>> AppendRollbackBatch(
        IEnumerable<IDictionary<string, object?>> entries,
        string historyPath,
        string? actionName,
        string? batchName)
    {
        var list = entries.Where(e => e != null && e.TryGetValue("element_id", out var id) && id != null).ToList();
        if (list.Count == 0) return new List<Dictionary<string, object?>>();

        var history = LoadHistory(historyPath);
        if (history.TryGetValue("error", out var loadErr) && loadErr is string loadMsg && loadMsg.Length > 0) throw new IOException(loadMsg);
        var batches = AsDictList(history.TryGetValue("rollbacks", out var rv) && rv != null ? rv : new List<object?>());
        string now = DateTime.Now.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        var dictList = list.Select(e => new Dictionary<string, object?>
        {
            ["element_id"] = AsLong(e["element_id"]).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["category"] = e.TryGetValue("category", out var c) && c != null ? c.ToString() : string.Empty,
            ["section"] = e.TryGetValue("section", out var sec) && sec != null ? sec.ToString() : string.Empty,
            ["old_name"] = e.TryGetValue("old_name", out var o) && o != null ? o.ToString() : string.Empty,
            ["new_name"] = e.TryGetValue("new_name", out var n) && n != null ? n.ToString() : string.Empty,
        }).ToList();

        // Entries are ordered by category, ignoring case, then by old name using culture-sensitive
        // comparison. This gives the exported CSV a stable order.
        dictList.Sort((a, b) =>
            string.Compare((a["category"] as string) ?? "", (b["category"] as string) ?? "", StringComparison.OrdinalIgnoreCase) is var c && c != 0 ? c :
            ((a["old_name"] as string) ?? "").CompareTo((b["old_name"] as string) ?? ""));

        // The action is stored as passed, or as empty when it is null. When the batch name is
        // blank, TxName derives one from the action, defaulting to "Naming Validation".
        batches.Add(new Dictionary<string, object?>
        {
            ["batch_id"] = "rb-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["timestamp"] = now,
            ["action"] = string.IsNullOrWhiteSpace(actionName) ? actionName ?? string.Empty : actionName!,
            ["name"] = string.IsNullOrWhiteSpace(batchName) ? TemplateControllerService.TxName(actionName ?? "Naming Validation") : batchName!,
            ["entries"] = dictList,
        });

        // Keeps the newest 20 batches. Snapshots from the loaded file are written back unchanged.
        batches = batches.Skip(Math.Max(0, batches.Count - 20)).ToList();
        Veltavex.Shared.Core.UserConfig.AtomicWrite(historyPath, JsonSerializer.Serialize(new { snapshots = history.TryGetValue("snapshots", out var sv) ? sv : new List<object?>(), rollbacks = batches }, JsonOptions()));
        return batches;
    }

    /// <summary>
    /// Writes the entries as a five-column CSV and returns the path. By default the file goes to
    /// the reports folder, stamped with local time to the second. Null rows are skipped.
    /// </summary>
    public static string ExportRollbackCsv(IEnumerable<IDictionary<string, object?>> entries, string? outputPath = null)
    {
        string path = outputPath ?? Path.Combine(Veltavex.Shared.Core.UserConfig.UserDirectory("reports"), "Naming_Rollback_Map_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".csv");
        var sb = new StringBuilder();
        string[] headers = { "Element ID", "Category", "Section", "Original Name", "Applied Name" };
        sb.AppendLine(string.Join(",", headers.Select(TemplateControllerService.EscapeCsvValue)));

        foreach (var row in entries)
        {
            if (row == null) continue;
            var values = new[]
            {
                AsLong(row["element_id"]).ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.TryGetValue("category", out var c) && c != null ? c.ToString() : string.Empty,
                row.TryGetValue("section", out var s) && s != null ? s.ToString() : string.Empty,
                row.TryGetValue("old_name", out var o) && o != null ? o.ToString() : string.Empty,
                row.TryGetValue("new_name", out var n) && n != null ? n.ToString() : string.Empty,
            };
            sb.AppendLine(string.Join(",", values.Select(TemplateControllerService.EscapeCsvValue)));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        // Written with a UTF-8 byte order mark so spreadsheet tools detect the encoding of
        // non-ASCII names.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        return path;
    }

    /// <summary>
    /// Only object items become rows. Other array items are skipped silently.
    /// </summary>
    private static List<Dictionary<string, object?>> ReadArray(JsonElement el)
    {
        var list = new List<Dictionary<string, object?>>();
        foreach (var item in el.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var d = new Dictionary<string, object?>();
            foreach (var p in item.EnumerateObject()) d[p.Name] = JsonValue(p.Value);
            list.Add(d);
        }
        return list;
    }

    /// <summary>
    /// Whole numbers that fit in an Int64 load as long, and any other number loads as double. JSON
    /// null and undefined become null, and nested objects and arrays are converted recursively.
    /// </summary>
    private static object? JsonValue(JsonElement e)
    {
        return e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Object => ReadObject(e),
            JsonValueKind.Array => e.EnumerateArray().Select(JsonValue).ToList(),
            _ => null,
        };
    }

    private static Dictionary<string, object?> ReadObject(JsonElement e)
    {
        var d = new Dictionary<string, object?>();
        foreach (var p in e.EnumerateObject()) d[p.Name] = JsonValue(p.Value);
        return d;
    }

    /// <summary>
    /// An existing List of dictionaries is returned as the same instance. Any other enumerable of
    /// dictionaries is copied entry by entry, and non-dictionary items are dropped.
    /// </summary>
    private static List<Dictionary<string, object?>> AsDictList(object? value)
    {
        if (value is List<Dictionary<string, object?>> direct) return direct;
        if (value is IEnumerable<Dictionary<string, object?>> en) return en.Select(x => new Dictionary<string, object?>(x)).ToList();
        if (value is IEnumerable<object?> objs)
        {
            var list = new List<Dictionary<string, object?>>();
            foreach (var o in objs)
                if (o is IDictionary<string, object?> d) list.Add(new Dictionary<string, object?>(d));
            return list;
        }
        return new List<Dictionary<string, object?>>();
    }

    /// <summary>
    /// JSON numbers arrive as long, so they go through the text parse. Decimal text is rounded with
    /// Math.Round's to-even rule, so "2.5" gives 2. Unparseable input gives 0.
    /// </summary>
    private static int AsInt(object? v)
    {
        if (v == null) return 0;
        if (v is int i) return i;
        if (int.TryParse(v.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out i)) return i;
        if (double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return (int)Math.Round(d);
        return 0;
    }

    /// <summary>
    /// After the plain parse, it retries on the text Parsing.ParseWindowsIntText produces. If both
    /// fail, the result is 0.
    /// </summary>
    private static long AsLong(object? v)
    {
        if (v == null) return 0;
        if (v is long l) return l;
        if (long.TryParse(v.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out l)) return l;
        if (long.TryParse(Veltavex.Shared.Core.Parsing.ParseWindowsIntText(v), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out l)) return l;
        return 0;
    }

    private static object? AuditValue(IDictionary<string, object?> d, string key) => d.TryGetValue(key, out var v) ? v : null;

    private static System.Text.Json.JsonSerializerOptions JsonOptions() => new() { WriteIndented = true, PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
