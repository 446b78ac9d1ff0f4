/*
 * Turns parameter options into lookup dictionaries and HTML option lists, picks a default
 * parameter by preferred name, and resolves where a studio export file goes. It also flattens a
 * loosely typed selection value into distinct text tokens and positive numeric ids, and declares
 * plain records for hosted elements, parameter transfer plans and sequential wall numbering plans.
 * CollectSelectionValue recurses through nested lists while sharing one SelectionParseState, so
 * deduplication and the "__NONE__" reset apply across the whole input. Neither the options code
 * nor the selection code touches the Revit API.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;



namespace Veltavex.Tools.WallMarkTo;

/// <summary>
/// Wall Mark · To — host duvarlarına yerleşik pencere/kapı örnek parametrelerinden
/// egzersiz/fire-rating karakterlerini devralma ve sequential wall mark üretme
/// matematiği. Revit API'sine bağlı değildir.
/// </summary>
public static partial class WallMarkMath
{
    /// <summary>
    /// Keys compare ordinally. An empty DisplayLabel falls back to Label, the same rule
    /// BuildParamOptionsHtml uses, so the dictionary and the HTML show the same text.
    /// </summary>
    private static Dictionary<string, object?> OptionToDict(ParamOptionDto o) =>
        new(StringComparer.Ordinal)
        {
            ["key_token"] = o.KeyToken,
            ["name"] = o.Name,
            ["label"] = o.Label,
            ["display_label"] = string.IsNullOrEmpty(o.DisplayLabel) ? o.Label : o.DisplayLabel,
            ["storage"] = o.Storage,
            ["spec"] = o.Spec
        };

    private static StringBuilder BuildParamOptionsHtml(List<ParamOptionDto> options, string selectedToken, string emptyLabel)
    {
        var h = new StringBuilder();
        // An empty option list still yields one option, with an empty value and the escaped
        // emptyLabel as its text, so the select is never rendered without children.
        if (options.Count == 0) {
            h.Append($"<option value=''>{PyText.HtmlEscape(emptyLabel, true)}</option>");
            return h;
        }
        foreach (ParamOptionDto o in options) {
            // The match is ordinal and case-sensitive. If no KeyToken equals selectedToken, no
            // option carries the selected attribute.
            string sel = string.Equals(o.KeyToken, selectedToken, StringComparison.Ordinal) ? " selected='selected'" : string.Empty;
            string disp = string.IsNullOrEmpty(o.DisplayLabel) ? o.Label : o.DisplayLabel;
            h.Append($"<option value='{PyText.HtmlEscape(o.KeyToken, true)}'{sel}>{PyText.HtmlEscape(disp, true)}</option>");
        }
        return h;
    }

    /// <summary>
    /// The outer loop runs over preferredNames, so the order of preferences wins over the order of
    /// options. For example, preferences ["Fire Rating", "STC"] against options [STC, Fire Rating]
    /// return the Fire Rating token. Both sides pass through TurkishText.TrFold before the ordinal
    /// compare. When no name matches, the first option is returned; an empty list returns an empty
    /// string.
    /// </summary>
    private static string PickDefaultParamToken(List<ParamOptionDto> options, string[] preferredNames)
    {
        if (options.Count == 0) return string.Empty;
        foreach (string want in preferredNames) {
            string wf = TurkishText.TrFold(want);
            foreach (ParamOptionDto o in options) {
                if (string.Equals(TurkishText.TrFold(o.Name), wf, StringComparison.Ordinal)) {
                    return o.KeyToken;
                }
            }
        }
        return options[0].KeyToken;
    }

    /// <summary>Studio'dan gelen yol boşsa, genel 'exports' klasörüne zaman damgalı dosya üret;
    /// dolu ise isteneni aynen kullan (uygun uzantı ile). Revit API'si gerekmez.</summary>
    public static string ResolveStudioExportPath(
        string? requestedPath,
        string? extension,
        string? fileStem,
        DateTime? timestamp = null)
    {
        // The extension is normalised. A null value becomes "csv", " .XLSX" becomes "xlsx", and a
        // value that is only whitespace or dots trims to empty and then falls back to "csv" below.
        string ext = (extension ?? "csv").Trim().TrimStart('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(ext)) {
            ext = "csv";
        }

        string explicitPath = (requestedPath ?? string.Empty).Trim();
        if (explicitPath.Length > 0) {
            // A non-blank requested path is used as given except for its extension.
            // Path.ChangeExtension swaps any existing extension, so "out\plan.txt" becomes
            // "out\plan.csv", and a path without an extension gets one appended.
            return Path.ChangeExtension(explicitPath, "." + ext);
        }

        string stem = string.IsNullOrWhiteSpace(fileStem)
            ? "wall_mark_to_hosted_plan"
            : fileStem!.Trim();
        // The stamp is year, month and day, then an underscore, then 24-hour time to the second,
        // in invariant culture. Passing timestamp makes the name reproducible. Two calls within
        // the same second with the same stem produce the same file name.
        string stamp = (timestamp ?? DateTime.Now).ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        string name = $"{stem}_{stamp}.{ext}";
        // The folder comes from UserConfig.UserDirectory("exports"). The file name is
        // stem_stamp.ext, for example "wall_mark_to_hosted_plan_<stamp>.csv".
        string dir = UserConfig.UserDirectory("exports");
        return Path.Combine(dir, name);
    }

    /// <summary>
    /// Matches one brace pair with no braces inside it. In "W-{Level}-{n}" it finds "{Level}" and
    /// "{n}". In "{{x}}" only the inner "{x}" matches, because the outer opening brace is followed
    /// by another brace.
    /// </summary>
    private static readonly Regex TokenPattern = new(
        @"\{[^{}]*\}",
        RegexOptions.Compiled);

    /// <summary>
    /// Membership is ordinal and case-sensitive, so "string" does not match "String".
    /// </summary>
    private static readonly HashSet<string> SupportedStorages = new(StringComparer.Ordinal)
    {
        "String", "Integer", "Double", "ElementId",
    };

    public static readonly string[] FireAcousticCandidates = new[]
    {
        "Fire Rating",
        "Yangın Dayanımı",
        "STC",
        "Acoustic Rating",
        "Akustik Performans",
    };

// ----------------------------------------------------------------------------
// Selection parsing
// ----------------------------------------------------------------------------

    public sealed class ParsedSelectionResult
    {
        /// <summary>
        /// Tokens keeps every distinct trimmed piece in first-seen order, numeric or not.
        /// NumericIds keeps only values greater than zero.
        /// </summary>
        public List<string> Tokens { get; } = new();
        public List<long> NumericIds { get; } = new();
        /// <summary>
        /// Set by a "__NONE__" entry, which also clears both lists, or by an enumerable with no
        /// items.
        /// </summary>
        public bool ExplicitEmpty { get; set; }
    }

    /// <summary>
    /// Holds the dedupe sets and the result for one parse. The sets and the result must be assigned
    /// before the first call, because they are dereferenced without null checks.
    /// </summary>
    private struct SelectionParseState
    {
        public HashSet<long> seenId;
        public ParsedSelectionResult result;
        public HashSet<string> seenTok;
    }

    /// <summary>
    /// Type checks run in a fixed order, and string is tested before IEnumerable. A string is
    /// itself enumerable, so testing IEnumerable first would walk it character by character. Values
    /// of other types, such as double, match no branch and are ignored.
    /// </summary>
    private static void CollectSelectionValue(object? val, ref SelectionParseState state)
    {
        if (val is null) {
            return;
        }

        // Only positive values count; zero and negatives are dropped. A positive value is recorded
        // both as an id and as its invariant text, so 42 and "42" share one token.
        if (val is long L) {
            if (L > 0) {
                if (state.seenId.Add(L)) {
                    state.result.NumericIds.Add(L);
                }

                string s = L.ToString(CultureInfo.InvariantCulture);
                if (state.seenTok.Add(s)) {
                    state.result.Tokens.Add(s);
                }
            }

            return;
        }

        if (val is int I) {
            if (I > 0) {
                // The int widens to long here, so int 5 and long 5 deduplicate against the same
                // entry.
                if (state.seenId.Add(I)) {
                    state.result.NumericIds.Add(I);
                }

                string s = I.ToString(CultureInfo.InvariantCulture);
                if (state.seenTok.Add(s)) {
                    state.result.Tokens.Add(s);
                }
            }

            return;
        }

        if (val is string str) {
            string t = str.Trim();
            if (string.IsNullOrEmpty(t)) {
                return;
            }

            // The sentinel is matched case-insensitively after trimming. It discards everything
            // collected so far, including ids and tokens from earlier values.
            if (string.Equals(t, "__NONE__", StringComparison.OrdinalIgnoreCase)) {
                state.result.ExplicitEmpty = true;
                state.result.Tokens.Clear();
                state.result.NumericIds.Clear();
                return;
            }

            // When any pipe is present, only pipes and line breaks split the text, so commas and
            // semicolons stay inside a token. For example, "12|Wall, A" gives "12" and "Wall, A",
            // while "12,34;56" gives three tokens.
            char[] sep = t.IndexOf('|') >= 0
                ? new[] { '|', '\n', '\r' }
                : new[] { ',', ';', '\n', '\r' };
            string[] parts = t.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts) {
                string s = p.Trim();
                if (string.IsNullOrEmpty(s)) {
                    continue;
                }

                // A sentinel in the middle ends parsing of the whole string. For example,
                // "12,__NONE__,34" leaves both lists empty and sets ExplicitEmpty.
                if (string.Equals(s, "__NONE__", StringComparison.OrdinalIgnoreCase)) {
                    state.result.ExplicitEmpty = true;
                    state.result.Tokens.Clear();
                    state.result.NumericIds.Clear();
                    return;
                }

                // The text token is kept even when it is not numeric. "007" adds the token "007"
                // and the id 7, which does not collide with the token "7" produced by a numeric 7.
                // "-3" adds a token but no id.
                if (state.seenTok.Add(s)) {
                    state.result.Tokens.Add(s);
                }

                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)) {
                    if (parsed > 0 && state.seenId.Add(parsed)) {
                        state.result.NumericIds.Add(parsed);
                    }
                }
            }

            return;
        }

        // Nested lists recurse through the same state, and the loop stops as soon as ExplicitEmpty
        // is set. An inner empty list also sets ExplicitEmpty, but nothing is cleared, so [5, []]
        // keeps id 5 with the flag set.
        if (val is IEnumerable list) {
            int n = 0;
            foreach (object? item in list) {
                n++;
                CollectSelectionValue(item, ref state);
                if (state.result.ExplicitEmpty) {
                    return;
                }
            }

            // Nulls still count as items, so a list holding only nulls is not flagged empty.
            if (n == 0) {
                state.result.ExplicitEmpty = true;
            }
        }
    }

// ----------------------------------------------------------------------------
// Backend-neutral records
// ----------------------------------------------------------------------------

    public sealed class ParamDescriptor
    {
        public string Name { get; set; } = string.Empty;
        public (string, string) Key { get; set; }
        public string Storage { get; set; } = "String";
        public string Spec { get; set; } = string.Empty;
        public bool IsReadOnly { get; set; }
        /// <summary>
        /// For example, Name "Fire Rating", Storage "String" and Key ("a", "b") give "Fire Rating
        /// [String; a b]".
        /// </summary>
        public string Label => $"{Name} [{Storage}; {Key.Item1} {Key.Item2}]";
    }

    public sealed class HostedElementRecord
    {
        public long ElementId { get; set; }
        public string UniqueId { get; set; } = string.Empty;
        public string TypeId { get; set; } = string.Empty;
        public string TypeLabel { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public long HostWallId { get; set; }
        public string HostWallUniqueId { get; set; } = string.Empty;
        public long HostWallTypeId { get; set; }
        public string HostWallTypeUniqueId { get; set; } = string.Empty;
        /// <summary>
        /// Tuple keys use default equality, so both string parts compare ordinally and
        /// case-sensitively.
        /// </summary>
        public Dictionary<(string, string), object?> ParameterValues { get; } = new();
        public List<ParamDescriptor> ParameterDefinitions { get; } = new();
    }

    public sealed class HostSourceRecord
    {
        public long ElementId { get; set; }
        public string UniqueId { get; set; } = string.Empty;
        public Dictionary<(string, string), object?> ParameterValues { get; } = new();
        public List<ParamDescriptor> ParameterDefinitions { get; } = new();
    }

    public sealed class TransferSnapshotRecord
    {
        /// <summary>
        /// Ids are held as text here, while the element records hold them as long.
        /// </summary>
        public string SourceId { get; set; } = string.Empty;
        public string SourceUniqueId { get; set; } = string.Empty;
        public (string, string) SourceKey { get; set; }
        public object? SourceValue { get; set; }
        public string HostWallId { get; set; } = string.Empty;
        public string HostWallUniqueId { get; set; } = string.Empty;
        public string TargetId { get; set; } = string.Empty;
        public string TargetUniqueId { get; set; } = string.Empty;
        public (string, string) TargetKey { get; set; }
        public string Storage { get; set; } = "String";
        public string Spec { get; set; } = string.Empty;
        public object? Before { get; set; }
        public object? Value { get; set; }
        public string Action { get; set; } = "change";
    }

    public sealed class InMemoryTransferPlan
    {
        public string SourceScope { get; set; } = "wall";
        public string OverwriteMode { get; set; } = "all";
        public ParamDescriptor Source { get; set; } = new();
        public ParamDescriptor Target { get; set; } = new();
        public List<TransferSnapshotRecord> Changes { get; } = new();
        public List<TransferSnapshotRecord> Snapshots { get; } = new();
        public List<Dictionary<string, string>> UnsetSources { get; } = new();
        public List<Dictionary<string, string>> Conflicts { get; } = new();
        public int Unchanged { get; set; }
        public int SkippedPopulated { get; set; }
        public int TargetCount { get; set; }
        public int HostCount { get; set; }
        public object? DocumentTag { get; set; }
    }

    public sealed class WallNumberingCandidateRecord
    {
        public long ElementId { get; set; }
        public string ElementIdText { get; set; } = string.Empty;
        public string UniqueId { get; set; } = string.Empty;
        public long WallTypeId { get; set; }
        public string WallTypeIdText { get; set; } = string.Empty;
        public string WallTypeUniqueId { get; set; } = string.Empty;
        public string WallTypeName { get; set; } = string.Empty;
        public string TypeMark { get; set; } = string.Empty;
        public string LevelName { get; set; } = "L0";
        public double LevelElevation { get; set; }
        public string CurrentMark { get; set; } = string.Empty;
        public string CurrentTypeMark { get; set; } = string.Empty;
        public bool IsMarkReadOnly { get; set; }
        public bool IsTypeMarkReadOnly { get; set; }
        public int HostedCount { get; set; }
        /// <summary>
        /// Both extra-parameter maps ignore case, so "mark" and "Mark" address the same entry.
        /// </summary>
        public Dictionary<string, string> ExtraParamValues { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, bool> ExtraParamReadOnly { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class SequentialNumberingOptions
    {
        public string TargetKind { get; set; } = "wall_mark";
        public string TargetParamName { get; set; } = "Mark";
        public string GroupBy { get; set; } = "by_type";
        public string Prefix { get; set; } = "W";
        public string Separator { get; set; } = "-";
        public string Suffix { get; set; } = string.Empty;
        public bool IncludeTypeToken { get; set; } = true;
        /// <summary>
        /// Numbering starts at 1 with three digits unless the caller changes these values.
        /// </summary>
        public int StartNumber { get; set; } = 1;
        public int Digits { get; set; } = 3;
        public string OverwriteMode { get; set; } = "all";
    }

    public sealed class SequentialNumberingSnapshot
    {
        public string TargetId { get; set; } = string.Empty;
        public string TargetUniqueId { get; set; } = string.Empty;
        public string WallId { get; set; } = string.Empty;
        public string WallTypeId { get; set; } = string.Empty;
        public string WallTypeName { get; set; } = string.Empty;
        public string LevelName { get; set; } = string.Empty;
        public int HostedCount { get; set; }
        public string TargetKind { get; set; } = "wall_mark";
        public string TargetParamName { get; set; } = "Mark";
        public string Before { get; set; } = string.Empty;
        public string After { get; set; } = string.Empty;
        public string GeneratedCode { get; set; } = string.Empty;
        public string Action { get; set; } = "change";
    }

    public sealed class InMemorySequentialPlan
    {
        public SequentialNumberingOptions Options { get; set; } = new();
        /// <summary>
        /// Snapshots and Changes are separate lists, so filling one does not fill the other.
        /// </summary>
        public List<SequentialNumberingSnapshot> Snapshots { get; } = new();
        public List<SequentialNumberingSnapshot> Changes { get; } = new();
        public int UnchangedCount { get; set; }
        public int SkippedPopulatedCount { get; set; }
        public int ReadOnlyCount { get; set; }
        public int DistinctWallCount { get; set; }
        public int DistinctTypeCount { get; set; }
        public string Signature { get; set; } = string.Empty;
        public object? DocumentTag { get; set; }
    }

    public sealed class HostedTypeStudioRecord
    {
        public string TypeId { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        /// <summary>Doors / Windows / GenericModel_Wall_Hosted; destekli dışı etiketi Hosted.</summary>
        public string Category { get; set; } = "Hosted";
        public string FamilyName { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public int InstanceCount { get; set; }
        /// <summary>
        /// Holds the text "-" until host ids are assigned.
        /// </summary>
        public string SampleHostIds { get; set; } = "-";
        public string FirstInstanceId { get; set; } = string.Empty;
        /// <summary>İlk açılışta seçilir; kullanıcı tiki Revit'e kadar taşır.</summary>
        public bool Selected { get; set; } = true;
    }

    public sealed class ParamOptionDto
    {
        public string KeyToken { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        /// <summary>
        /// When empty, both OptionToDict and BuildParamOptionsHtml show Label instead.
        /// </summary>
        public string DisplayLabel { get; set; } = string.Empty;
        public string Storage { get; set; } = "String";
        public string Spec { get; set; } = string.Empty;
    }
}
