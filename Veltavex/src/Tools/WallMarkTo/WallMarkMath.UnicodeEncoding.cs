/*
 * Builds and applies, entirely on in-memory records, a plan that copies one parameter value from
 * each host wall, or from that wall's type, onto the elements the wall hosts.
 * BuildInMemoryTransferPlan groups hosted elements by host wall and resolves the source and target
 * parameters. It can append a per-element suffix from GenerateSuffix, and it sorts each element
 * into unset, skipped_populated, unchanged or change. ValidateAndApplyInMemoryTransferPlan takes
 * such a plan and re-checks every snapshot against the live dictionaries before writing. It then
 * writes in batches, reads the values back, and restores the recorded originals if anything
 * throws. ValuesEqual is the one comparison used both when sorting elements and when verifying, so
 * both phases agree on what counts as the same value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.WallMarkTo
{
    public static partial class WallMarkMath
    {
        /// <summary>
        /// Replaces every {LETTER} with spreadsheet-style column letters for index and every
        /// {NUMBER} with index + 1. For example, "-{LETTER}{NUMBER}" gives "-A1" for index 0 and
        /// "-AB28" for index 27. Pattern text outside the tokens is copied unchanged.
        /// </summary>
        public static string GenerateSuffix(string pattern, int index)
        {
            if (pattern == null)
                throw new ArgumentException("Suffix pattern cannot be null.");
            if (index < 0)
                throw new ArgumentException("Suffix index must be a non-negative integer.");
            // The loop below only inspects the matches it finds, so without this check a pattern
            // in which TokenPattern finds nothing would pass validation.
            if (TokenPattern.Matches(pattern).Count == 0)
                throw new ArgumentException("Suffix must contain {LETTER} or {NUMBER}; unknown tokens are not supported.");
            // Every match must be exactly {LETTER} or {NUMBER}, compared ordinally and
            // case-sensitively. The first other match aborts, and its text goes into the message.
            foreach (Match match in TokenPattern.Matches(pattern))
            {
                string token = match.Value;
                if (string.Equals(token, "{}", StringComparison.Ordinal))
                    throw new ArgumentException("Placeholder tokens cannot be empty.");
                if (!string.Equals(token, "{LETTER}", StringComparison.Ordinal) && !string.Equals(token, "{NUMBER}", StringComparison.Ordinal))
                    throw new ArgumentException("Unsupported suffix placeholder: " + token);
            }
            // Letters are computed even when the pattern only holds {NUMBER}.
            string letters = IndexToExcelLetters(index);
            // {NUMBER} is one-based and culture-invariant, so index 9 always yields "10".
            return pattern.Replace("{LETTER}", letters).Replace("{NUMBER}", (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        public static string GenerateSuffix(string pattern, object indexObj)
        {
            // Accepts Int32 / Int64 input; null, bool and anything else raise ArgumentException.
            if (indexObj == null || indexObj is bool)
                throw new ArgumentException("Suffix index must be a non-negative integer.");
            // A negative int is passed on and rejected by the int overload's own check.
            if (indexObj is int i32)
                return GenerateSuffix(pattern, i32);
            // The range test runs before the cast, so a long such as 3000000000 reaches the final
            // throw instead of wrapping to a negative int.
            if (indexObj is long i64 && i64 >= 0 && i64 <= int.MaxValue)
                return GenerateSuffix(pattern, (int)i64);

            throw new ArgumentException("Suffix index must be a non-negative integer.");
        }

        /// <summary>
        /// Uses bijective base 26, like spreadsheet column names: 0 gives "A", 25 gives "Z", 26
        /// gives "AA", 701 gives "ZZ" and 702 gives "AAA".
        /// </summary>
        public static string IndexToExcelLetters(int index)
        {
            if (index < 0)
                throw new ArgumentException("Suffix index must be a non-negative integer.");
            int n = index + 1;
            string result = string.Empty;
            for (; n > 0; n /= 26)
            {
                // Decrementing before each modulo removes the zero digit. For index 27, n starts
                // at 28 and becomes 27, giving 'B', and 27/26 = 1. Then n becomes 0, giving 'A',
                // so the result is "AB".
                n--;
                // Digits come out least significant first, so each new letter is prepended.
                result = ((char)('A' + (n % 26))) + result;
            }
            return result;
        }

        /// <summary>
        /// Turns entered pattern text into the token form GenerateSuffix accepts. Text that is
        /// empty after conversion and trimming falls back to "-{LETTER}". The replacements are
        /// ordinal and case-sensitive, so only the seven listed spellings are mapped; any other
        /// spelling, such as {Letter}, stays as written.
        /// </summary>
        public static string NormalizeSuffixPattern(string rawPattern)
        {
            string pattern = TurkishText.ToUnicode(rawPattern, fallbackAscii: true).Trim();
            if (string.IsNullOrEmpty(pattern))
                return "-{LETTER}";
            // Each alias is replaced wherever it occurs, so "{n}-{N}" becomes "{NUMBER}-{NUMBER}".
            pattern = pattern.Replace("{n}", "{NUMBER}");
            pattern = pattern.Replace("{N}", "{NUMBER}");
            pattern = pattern.Replace("{num}", "{NUMBER}");
            pattern = pattern.Replace("{number}", "{NUMBER}");
            pattern = pattern.Replace("{l}", "{LETTER}");
            pattern = pattern.Replace("{L}", "{LETTER}");
            pattern = pattern.Replace("{letter}", "{LETTER}");
            return pattern;
        }

        /// <summary>
        /// Produces "kind:slug" after converting each half with TurkishText.ToUnicode. The decoder
        /// splits at the first colon, so a colon inside the second half survives a round trip,
        /// while one inside the first half moves the split.
        /// </summary>
        public static string EncodeParamKeyToken((string, string) key)
        {
            return TurkishText.ToUnicode(key.Item1, fallbackAscii: true) + ":" + TurkishText.ToUnicode(key.Item2, fallbackAscii: true);
        }

        /// <summary>
        /// Accepts three shapes and returns null for anything else. A (string, string) tuple, or a
        /// two-element list with no null entries, is converted element by element without checking
        /// the kind. Any other value is converted to text and parsed as "kind:slug".
        /// </summary>
        public static (string, string)? DecodeParamKeyToken(object rawToken)
        {
            if (rawToken == null) return null;
            if (rawToken is ValueTuple<string, string> vt)
            {
                return (TurkishText.ToUnicode(vt.Item1, fallbackAscii: true), TurkishText.ToUnicode(vt.Item2, fallbackAscii: true));
            }
            if (rawToken is IList lst && lst.Count == 2 && lst[0] != null && lst[1] != null)
            {
                return (TurkishText.ToUnicode(lst[0], fallbackAscii: true), TurkishText.ToUnicode(lst[1], fallbackAscii: true));
            }
            string token = TurkishText.ToUnicode(rawToken, fallbackAscii: true).Trim();
            // Splitting at the first colon turns "shared:a:b" into kind "shared" and slug "a:b".
            // The test colon > 0 rejects a token that starts with a colon.
            int colon = token.IndexOf(':');
            if (colon > 0)
            {
                string kind = token.Substring(0, colon).Trim();
                string slug = token.Substring(colon + 1).Trim();
                // In the text form only the exact kinds "shared" and "id" are accepted, and the
                // trimmed slug must not be empty. For example, " id : wall " yields ("id",
                // "wall").
                if ((string.Equals(kind, "shared", StringComparison.Ordinal) ||
                     string.Equals(kind, "id", StringComparison.Ordinal)) && slug.Length > 0)
                {
                    return (kind, slug);
                }
            }
            // Also reached for text without a colon, for an unknown kind, and for a list of the
            // wrong size or with a null entry.
            return null;
        }

        /// <summary>
        /// Builds preview text by storage type, and treats a null storage as "String". A null value
        /// shows "(unset)" for every storage. Double goes through PyText.FloatRepr with an
        /// internal-units note, ElementId gets a prefix, and Integer or any other storage falls
        /// through to invariant-culture text.
        /// </summary>
        public static string FormatPreviewValue(object value, string storage)
        {
            if (value == null) return "(unset)";
            string s = storage ?? "String";
            if (string.Equals(s, "String", StringComparison.Ordinal))
            {
                string text = value.ToString() ?? string.Empty;
                // Whitespace-only text is shown as is; only a zero-length string becomes "(empty
                // text)".
                return text.Length <= 0 ? "(empty text)" : text;
            }
            if (string.Equals(s, "Double", StringComparison.Ordinal))
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return PyText.FloatRepr(d) + " (internal units)";
            }
            if (string.Equals(s, "ElementId", StringComparison.Ordinal))
            {
                return "Element ID " + value;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Decides for overwrite mode "empty_only" whether a target may still be written. Null is
        /// empty for every storage, and text is empty when blank or whitespace-only. Any non-null
        /// value of another storage, including 0, counts as populated.
        /// </summary>
        public static bool IsEmptyTargetValue(object currentTargetVal, string storage)
        {
            if (currentTargetVal == null) return true;
            if (string.Equals(storage, "String", StringComparison.Ordinal))
            {
                return string.IsNullOrWhiteSpace(Convert.ToString(currentTargetVal, CultureInfo.InvariantCulture) ?? string.Empty);
            }
            return false;
        }

        /// <summary>
        /// Returns the parameters present on every non-null set with identical Storage and Spec.
        /// The first non-null set seeds the map, and each later set narrows it. Returned
        /// descriptors are the seed set's objects. Keys are unique in the map, so sorting by folded
        /// name and then both key parts gives a fully determined order.
        /// </summary>
        public static List<ParamDescriptor> IntersectCommonParameters(IEnumerable<IEnumerable<ParamDescriptor>> elementParameterSets, bool writable = false)
        {
            if (elementParameterSets == null) return new List<ParamDescriptor>();
            Dictionary<(string, string), ParamDescriptor> commonMap = null;
            foreach (var parameters in elementParameterSets)
            {
                // A null set is skipped rather than treated as empty, so it does not shrink the
                // intersection.
                if (parameters == null) continue;
                if (commonMap == null)
                {
                    commonMap = new Dictionary<(string, string), ParamDescriptor>();
                    foreach (var p in parameters)
                    {
                        if (p == null) continue;
                        if (!SupportedStorages.Contains(p.Storage)) continue;
                        if (writable && p.IsReadOnly) continue;
                        // If one set repeats a key, the last descriptor wins.
                        commonMap[p.Key] = p;
                    }
                    continue;
                }
                // Once nothing is common, no later set can add a key back, so the loop stops
                // early.
                if (commonMap.Count == 0) break;

                // Only the last Storage and Spec seen for a key in this set take part in the
                // comparison.
                var currentStorageSpec = new Dictionary<(string, string), (string, string)>();
                foreach (var p in parameters)
                {
                    if (p == null) continue;
                    if (!SupportedStorages.Contains(p.Storage)) continue;
                    // The same filters apply to every later set, so with writable true a parameter
                    // that is read-only on any one element drops out.
                    if (writable && p.IsReadOnly) continue;
                    if (commonMap.ContainsKey(p.Key)) currentStorageSpec[p.Key] = (p.Storage, p.Spec);
                }

                var next = new Dictionary<(string, string), ParamDescriptor>();
                foreach (var kvp in commonMap)
                {
                    // The comparison is ordinal, so a Storage or Spec differing only in letter
                    // case drops the key even though both sets contain it.
                    if (currentStorageSpec.TryGetValue(kvp.Key, out var ss) &&
                        string.Equals(kvp.Value.Storage, ss.Item1, StringComparison.Ordinal) &&
                        string.Equals(kvp.Value.Spec, ss.Item2, StringComparison.Ordinal))
                    {
                        next[kvp.Key] = kvp.Value;
                    }
                }
                commonMap = next;
            }
            // Reached when the input holds no non-null set at all.
            if (commonMap == null) return new List<ParamDescriptor>();
            return commonMap.Values.OrderBy(c => TurkishText.TrFold(c.Name), StringComparer.Ordinal)
                                    .ThenBy(c => c.Key.Item1, StringComparer.Ordinal)
                                    .ThenBy(c => c.Key.Item2, StringComparer.Ordinal)
                                    .ToList();
        }

        /// <summary>
        /// Both zero matches and two or more matches throw. Tuple equality compares both key parts
        /// ordinally, and elementIdText is used only in the message.
        /// </summary>
        public static ParamDescriptor ResolveUnambiguousParameter(string elementIdText, IEnumerable<ParamDescriptor> parameters, (string, string) key)
        {
            var matches = (parameters ?? Enumerable.Empty<ParamDescriptor>()).Where(p => p != null && p.Key == key).ToList();
            if (matches.Count != 1)
                throw new ArgumentException("Element " + elementIdText + " does not have one unambiguous parameter " + key.Item1 + " " + key.Item2 + ".");
            return matches[0];
        }

        /// <summary>
        /// Storage and Spec must match ordinally. Suffixes also require String storage, because a
        /// suffix is joined to the source value by string concatenation.
        /// </summary>
        public static void ValidateTransferCompatibility(ParamDescriptor source, ParamDescriptor target, bool enableSuffix)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (!string.Equals(source.Storage, target.Storage, StringComparison.Ordinal) ||
                !string.Equals(source.Spec, target.Spec, StringComparison.Ordinal))
            {
                throw new ArgumentException("Selected source and target parameters do not have compatible types.");
            }
            if (enableSuffix)
            {
                if (source.Storage != "String" || target.Storage != "String")
                    throw new ArgumentException("Suffix numbering is only available for text parameters.");
            }
        }

        public static List<(HostedElementRecord, string)> OrderHostedGroupWithSuffixes(IEnumerable<HostedElementRecord> groupElements, bool enableSuffix, string suffixPattern)
        {
            // Sorts ascending by ElementId and pairs each element with its suffix
            // (empty when suffixes are disabled or the group has a single element).
            var orderedHosted = (groupElements ?? Enumerable.Empty<HostedElementRecord>()).OrderBy(e => e.ElementId).ToList();
            var ordered = new List<(HostedElementRecord, string)>(orderedHosted.Count);
            for (int idx = 0; idx < orderedHosted.Count; idx++)
            {
                string suffix = string.Empty;
                // A group of one element gets no suffix even when suffixes are enabled, so it
                // keeps the plain source value. Three elements with "-{LETTER}" get "-A", "-B" and
                // "-C" in ElementId order, and a stable sort keeps input order for equal ids.
                if (enableSuffix)
                    suffix = orderedHosted.Count > 1 ? GenerateSuffix(suffixPattern, idx) : string.Empty;
                ordered.Add((orderedHosted[idx], suffix));
            }
            return ordered;
        }

        /// <summary>
        /// Builds a preview without writing to any record. Every element that lands in a group gets
        /// exactly one snapshot. Any failed host, source or target check throws, so no partial plan
        /// is ever returned.
        /// </summary>
        public static InMemoryTransferPlan BuildInMemoryTransferPlan(IEnumerable<HostedElementRecord> hostedElements, IDictionary<string, HostSourceRecord> wallSourcesByUid, IDictionary<string, HostSourceRecord> wallTypeSourcesByUid, ParamDescriptor source, ParamDescriptor target, bool enableSuffix = false, string suffixPattern = "-{LETTER}", string sourceScope = "wall", string overwriteMode = "all", object documentTag = null)
        {
            // Runs before any grouping, so incompatible parameter choices fail before records are
            // read.
            ValidateTransferCompatibility(source, target, enableSuffix);
            // The index-0 call checks the pattern once up front and discards the result. A bad
            // pattern therefore throws even when every wall hosts a single element and no suffix
            // would be generated.
            if (enableSuffix)
                GenerateSuffix(suffixPattern, 0);
            // Any scope other than "wall_type" (trimmed, case-insensitive), including null or a
            // typo, becomes "wall". The next line maps overwrite modes to "all" the same way.
            string normalizedScope = string.Equals((sourceScope ?? string.Empty).Trim(), "wall_type", StringComparison.OrdinalIgnoreCase) ? "wall_type" : "wall";
            string normalizedOverwrite = string.Equals((overwriteMode ?? string.Empty).Trim(), "empty_only", StringComparison.OrdinalIgnoreCase) ? "empty_only" : "all";

            // Null entries and elements with a null or empty host uid join no group and get no
            // snapshot, but TargetCount below still counts them.
            var groups = new Dictionary<string, List<HostedElementRecord>>(StringComparer.Ordinal);
            foreach (var he in hostedElements ?? Enumerable.Empty<HostedElementRecord>())
            {
                if (he == null || string.IsNullOrEmpty(he.HostWallUniqueId))
                    continue;
                if (!groups.TryGetValue(he.HostWallUniqueId, out var list))
                {
                    list = new List<HostedElementRecord>();
                    groups[he.HostWallUniqueId] = list;
                }
                list.Add(he);
            }

            // DocumentTag falls back to "default_doc". The apply step compares tags only when its
            // own caller passes one.
            var plan = new InMemoryTransferPlan
            {
                DocumentTag = documentTag ?? "default_doc",
                SourceScope = normalizedScope,
                OverwriteMode = normalizedOverwrite,
                Source = source,
                Target = target,
            };

            // Iterate deterministically by host wall id.
            foreach (string hostUid in groups.Keys.OrderBy(k => groups[k][0].HostWallId).ToList())
            {
                // groupElements[0] is the group's first element in input order, not the lowest
                // ElementId. In wall_type scope its HostWallTypeUniqueId chooses the source for
                // the whole group.
                List<HostedElementRecord> groupElements = groups[hostUid];
                HostedElementRecord firstMember = groupElements[0];
                HostSourceRecord sourceOwner;
                if (normalizedScope == "wall_type")
                {
                    // A missing dictionary, a missing entry and a null record all raise the same
                    // error naming the host wall id.
                    if (wallTypeSourcesByUid == null || !wallTypeSourcesByUid.TryGetValue(firstMember.HostWallTypeUniqueId, out sourceOwner) || sourceOwner == null)
                        throw new ArgumentException($"Host wall {firstMember.HostWallId} does not have a valid WallType.");
                }
                else
                {
                    // In wall scope the source is the host wall itself, looked up by the group
                    // key.
                    if (wallSourcesByUid == null || !wallSourcesByUid.TryGetValue(hostUid, out sourceOwner) || sourceOwner == null)
                        throw new ArgumentException("Host " + hostUid + " is missing.");
                }
                string sourceIdText = sourceOwner.ElementId.ToString(CultureInfo.InvariantCulture);
                ParamDescriptor sourceParameter = ResolveUnambiguousParameter(sourceIdText, sourceOwner.ParameterDefinitions, source.Key);
                if (sourceParameter.Storage != source.Storage || sourceParameter.Spec != source.Spec)
                    throw new ArgumentException("A source parameter does not match the selected parameter definition.");
                // A value absent from ParameterValues reads as null, so the whole group is then
                // treated as having an unset source.
                sourceOwner.ParameterValues.TryGetValue(source.Key, out object sourceValue);
                // The suffix index restarts at 0 for every group, so each wall's elements start
                // again from A.
                var ordered = OrderHostedGroupWithSuffixes(groupElements, enableSuffix, suffixPattern);
                foreach (var (hostedRecord, assignedSuffix) in ordered)
                {
                    // Each target is checked on its own, and one read-only or mismatched target
                    // aborts the whole plan.
                    ParamDescriptor targetParameter = ResolveUnambiguousParameter(hostedRecord.ElementId.ToString(CultureInfo.InvariantCulture), hostedRecord.ParameterDefinitions, target.Key);
                    if (targetParameter.IsReadOnly)
                        throw new ArgumentException("Target parameter is read-only on element " + hostedRecord.ElementId + ".");
                    if (targetParameter.Storage != target.Storage || targetParameter.Spec != target.Spec)
                        throw new ArgumentException("A target parameter does not match the selected parameter definition.");
                    hostedRecord.ParameterValues.TryGetValue(target.Key, out object currentTargetVal);
                    string sourceId = sourceOwner.ElementId.ToString(CultureInfo.InvariantCulture);
                    string hostWallIdText = hostedRecord.HostWallId.ToString(CultureInfo.InvariantCulture);
                    string targetId = hostedRecord.ElementId.ToString(CultureInfo.InvariantCulture);
                    // Only null, or a zero-length string under String storage, counts as unset.
                    // Whitespace text such as " " is copied like any other value.
                    bool isEmptySource = (sourceValue == null) || (source.Storage == "String" && string.Equals(sourceValue as string, string.Empty, StringComparison.Ordinal));
                    // This check comes before the overwrite mode, so populated targets also get
                    // "unset". Such a snapshot keeps Value equal to Before and is never added to
                    // Changes, so applying the plan leaves the target alone.
                    if (isEmptySource)
                    {
                        plan.UnsetSources.Add(new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["source_id"] = sourceId,
                            ["host_wall_id"] = hostWallIdText,
                            ["target_id"] = targetId,
                        });
                        plan.Snapshots.Add(new TransferSnapshotRecord
                        {
                            SourceId = sourceId,
                            SourceUniqueId = sourceOwner.UniqueId,
                            HostWallId = hostWallIdText,
                            HostWallUniqueId = hostedRecord.HostWallUniqueId,
                            TargetId = targetId,
                            TargetUniqueId = hostedRecord.UniqueId,
                            SourceKey = source.Key,
                            TargetKey = target.Key,
                            Storage = target.Storage,
                            Spec = target.Spec,
                            SourceValue = sourceValue,
                            Before = currentTargetVal,
                            Value = currentTargetVal,
                            Action = "unset"
                        });
                        continue;
                    }
                    // source.Storage equals target.Storage after validation. In empty_only mode a
                    // target holding "  " still counts as empty and will be overwritten.
                    if (normalizedOverwrite == "empty_only" && !IsEmptyTargetValue(currentTargetVal, source.Storage))
                    {
                        plan.SkippedPopulated++;
                        plan.Snapshots.Add(new TransferSnapshotRecord
                        {
                            SourceId = sourceId,
                            SourceUniqueId = sourceOwner.UniqueId,
                            HostWallId = hostWallIdText,
                            HostWallUniqueId = hostedRecord.HostWallUniqueId,
                            TargetId = targetId,
                            TargetUniqueId = hostedRecord.UniqueId,
                            SourceKey = source.Key,
                            TargetKey = target.Key,
                            Storage = target.Storage,
                            Spec = target.Spec,
                            SourceValue = sourceValue,
                            Before = currentTargetVal,
                            Value = currentTargetVal,
                            Action = "skipped_populated"
                        });
                        continue;
                    }
                    object writeValue;
                    // With suffixes on, the value becomes text, so "W-12" plus "-B" gives
                    // "W-12-B". Without suffixes the source object is copied as is and keeps its
                    // type.
                    if (enableSuffix) writeValue = Convert.ToString(sourceValue, CultureInfo.InvariantCulture) + assignedSuffix;
                    else writeValue = sourceValue;
                    // This uses the same ValuesEqual as the apply-time read-back, so a Double
                    // within 1e-12 of the target counts as unchanged and is never written.
                    if (ValuesEqual(currentTargetVal, writeValue, target.Storage))
                    {
                        plan.Unchanged++;
                        plan.Snapshots.Add(new TransferSnapshotRecord
                        {
                            SourceId = sourceId,
                            SourceUniqueId = sourceOwner.UniqueId,
                            HostWallId = hostWallIdText,
                            HostWallUniqueId = hostedRecord.HostWallUniqueId,
                            TargetId = targetId,
                            TargetUniqueId = hostedRecord.UniqueId,
                            SourceKey = source.Key,
                            TargetKey = target.Key,
                            Storage = target.Storage,
                            Spec = target.Spec,
                            SourceValue = sourceValue,
                            Before = currentTargetVal,
                            Value = writeValue,
                            Action = "unchanged"
                        });
                        continue;
                    }
                    // A conflict is listed only when a non-null target other than an empty string
                    // will be overwritten. Whitespace-only text counts here even though
                    // IsEmptyTargetValue calls it empty. Conflicts are still written as changes
                    // below.
                    if (currentTargetVal != null && !(target.Storage == "String" && string.Equals(currentTargetVal as string, string.Empty, StringComparison.Ordinal)))
                    {
                        plan.Conflicts.Add(new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["source_id"] = sourceId,
                            ["host_wall_id"] = hostWallIdText,
                            ["target_id"] = targetId,
                            ["before"] = FormatPreviewValue(currentTargetVal, target.Storage),
                            ["after"] = FormatPreviewValue(writeValue, target.Storage)
                        });
                    }
                    var snap = new TransferSnapshotRecord
                    {
                        SourceId = sourceId,
                        SourceUniqueId = sourceOwner.UniqueId,
                        HostWallId = hostWallIdText,
                        HostWallUniqueId = hostedRecord.HostWallUniqueId,
                        TargetId = targetId,
                        TargetUniqueId = hostedRecord.UniqueId,
                        SourceKey = source.Key,
                        TargetKey = target.Key,
                        Storage = target.Storage,
                        Spec = target.Spec,
                        SourceValue = sourceValue,
                        Before = currentTargetVal,
                        Value = writeValue,
                        Action = "change"
                    };
                    // The same snapshot object goes into both lists, so Changes keeps plan order
                    // and is a subset of Snapshots.
                    plan.Changes.Add(snap);
                    plan.Snapshots.Add(snap);
                }
            }

            // Counts every input entry, including nulls and ungrouped elements, by enumerating
            // hostedElements a second time. HostCount counts only groups.
            plan.TargetCount = (hostedElements ?? Enumerable.Empty<HostedElementRecord>()).Count();
            plan.HostCount = groups.Count;
            return plan;
        }

        /// <summary>
        /// Works in two phases. Every snapshot is checked before anything is written, so a stale
        /// plan throws ArgumentException with no record touched. Only after that are the Changes
        /// written.
        /// </summary>
        public static int ValidateAndApplyInMemoryTransferPlan(InMemoryTransferPlan plan, IDictionary<string, HostedElementRecord> hostedByUid, IDictionary<string, HostSourceRecord> wallSourcesByUid, IDictionary<string, HostSourceRecord> wallTypeSourcesByUid = null, object documentTag = null, int batchSize = 0, Func<int, int, bool> shouldCancelAfterItem = null)
        {
            // Validates the plan against the live records, mutates the in-memory
            // record dictionaries, and rolls back on failure. Returns the change count.
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            // The tag is compared with object.Equals, and only when this call supplies one.
            if (documentTag != null && !object.Equals(plan.DocumentTag, documentTag))
                throw new ArgumentException("Transfer plan belongs to another document.");

            // Checking all snapshots, not only changes, means drift on an unset, skipped or
            // unchanged element also invalidates the plan. Changes is used only when Snapshots is
            // empty.
            List<TransferSnapshotRecord> verifyOrder = plan.Snapshots.Count > 0 ? plan.Snapshots : plan.Changes;
            foreach (var snap in verifyOrder)
            {
                // The target must still exist under the same unique id and still have the same
                // ElementId text.
                if (!hostedByUid.TryGetValue(snap.TargetUniqueId, out var pHosted) || pHosted == null)
                    throw new ArgumentException("Target element " + snap.TargetId + " is no longer available.");
                if (pHosted.ElementId.ToString(CultureInfo.InvariantCulture) != snap.TargetId)
                    throw new ArgumentException("Target element " + snap.TargetId + " is no longer available.");

                HostSourceRecord sSource;
                if (plan.SourceScope == "wall_type")
                {
                    // In wall_type scope the target must still sit on the recorded wall, by uid
                    // and by id, and that wall's type must still be the recorded source.
                    if (pHosted.HostWallUniqueId != snap.HostWallUniqueId ||
                        pHosted.HostWallId.ToString(CultureInfo.InvariantCulture) != snap.HostWallId)
                    {
                        throw new ArgumentException($"Element {snap.TargetId} is no longer hosted by wall {snap.HostWallId}.");
                    }
                    if (wallTypeSourcesByUid == null || !wallTypeSourcesByUid.TryGetValue(snap.SourceUniqueId, out sSource) ||
                        sSource == null || pHosted.HostWallTypeUniqueId != snap.SourceUniqueId)
                        throw new ArgumentException("Source element " + snap.SourceId + " is no longer available.");
                }
                else
                {
                    // In wall scope the source wall must still exist with the same id, and the
                    // target must still be hosted by it.
                    if (!wallSourcesByUid.TryGetValue(snap.SourceUniqueId, out sSource) || sSource == null ||
                        sSource.ElementId.ToString(CultureInfo.InvariantCulture) != snap.SourceId)
                        throw new ArgumentException("Source element " + snap.SourceId + " is no longer available.");
                    if (pHosted.HostWallUniqueId != sSource.UniqueId)
                        throw new ArgumentException($"Element {snap.TargetId} is no longer hosted by wall {snap.SourceId}.");
                }

                ParamDescriptor cSource = ResolveUnambiguousParameter(snap.SourceId, sSource.ParameterDefinitions, snap.SourceKey);
                if (cSource.Storage != snap.Storage || cSource.Spec != snap.Spec)
                    throw new ArgumentException("Source parameter definition changed on element " + snap.SourceId + ".");
                sSource.ParameterValues.TryGetValue(snap.SourceKey, out object liveSource);
                // The source value must still equal what the preview saw, using snap.Storage,
                // which is the target storage and equals the source storage.
                if (!ValuesEqual(liveSource, snap.SourceValue, snap.Storage))
                    throw new ArgumentException("Source parameter value changed on element " + snap.SourceId + " after preview.");

                ParamDescriptor cTarget = ResolveUnambiguousParameter(snap.TargetId, pHosted.ParameterDefinitions, snap.TargetKey);
                if (cTarget.IsReadOnly)
                    throw new ArgumentException("Target parameter is read-only on element " + snap.TargetId + ".");
                if (cTarget.Storage != snap.Storage || cTarget.Spec != snap.Spec)
                    throw new ArgumentException("Target parameter definition changed on element " + snap.TargetId + ".");
                pHosted.ParameterValues.TryGetValue(snap.TargetKey, out object liveBefore);
                // The target's current value must equal Before, so any edit made after the preview
                // aborts the apply.
                if (!ValuesEqual(liveBefore, snap.Before, snap.Storage))
                    throw new ArgumentException("Target parameter value changed on element " + snap.TargetId + " after preview.");
            }

            // With nothing to write, the method returns only after every snapshot has passed
            // validation.
            if (plan.Changes.Count == 0)
                return 0;

            // Originals are captured before any write, keyed by target uid and key. An absent
            // value is recorded as null, so a rollback stores null under that key.
            var originals = new Dictionary<(string, (string, string)), object>();
            foreach (var snap in plan.Changes)
            {
                hostedByUid[snap.TargetUniqueId].ParameterValues.TryGetValue(snap.TargetKey, out object val);
                originals[(snap.TargetUniqueId, snap.TargetKey)] = val;
            }
            // A batchSize of zero or less means one batch holding every change. With 5 changes and
            // batchSize 2, batches start at offsets 0, 2 and 4 and hold 2, 2 and 1 items.
            int applyBatchSize = batchSize > 0 ? batchSize : plan.Changes.Count;
            int totalChanges = plan.Changes.Count;
            int processedChanges = 0;
            try
            {
                for (int offset = 0; offset < totalChanges; offset += applyBatchSize)
                {
                    List<TransferSnapshotRecord> batch = plan.Changes.Skip(offset).Take(applyBatchSize).ToList();
                    foreach (var snap in batch)
                    {
                        processedChanges++;
                        // The callback runs before each write with the one-based item count and
                        // the total. Returning true for (3, 5) throws after two writes, and the
                        // catch then undoes them.
                        if (shouldCancelAfterItem != null && shouldCancelAfterItem(processedChanges, totalChanges))
                            throw new OperationCanceledException("Parameter transfer was cancelled; no elements were modified.");
                        hostedByUid[snap.TargetUniqueId].ParameterValues[snap.TargetKey] = snap.Value;
                    }
                    // Read-back runs only after the whole batch is written. A failed check in a
                    // later batch also rolls back every earlier batch.
                    foreach (var snap in batch)
                    {
                        hostedByUid[snap.TargetUniqueId].ParameterValues.TryGetValue(snap.TargetKey, out object verified);
                        if (!ValuesEqual(verified, snap.Value, snap.Storage))
                            throw new InvalidOperationException("Element " + snap.TargetId + " did not retain the transferred value.");
                    }
                }
            }
            catch
            {
                // Restores the original for every change, including targets not yet written, which
                // simply get their own value again. A target whose uid is gone is skipped.
                foreach (var kv in originals)
                {
                    if (hostedByUid.TryGetValue(kv.Key.Item1, out var pRollback) && pRollback != null)
                        pRollback.ParameterValues[kv.Key.Item2] = kv.Value;
                }
                // Rethrows the original exception, so callers see the cancellation, validation or
                // read-back failure itself.
                throw;
            }
            // Equals the number of writes made, and a target listed twice counts twice.
            return plan.Changes.Count;
        }

        /// <summary>
        /// Reference equality, including two nulls, returns true. Exactly one null returns false.
        /// </summary>
        public static bool ValuesEqual(object a, object b, string storage)
        {
            // Double uses an absolute 1e-12 tolerance; Integer and ElementId compare
            // as Int64; everything else compares as invariant text.
            if (a == b) return true;
            if (a == null || b == null) return false;
            if (string.Equals(storage, "Double", StringComparison.Ordinal))
            {
                // Convert throws for values that cannot convert, such as non-numeric text. The
                // sums 0.1 + 0.2 and 0.3 differ by about 5.6e-17 and count as equal, while 1.0 and
                // 1.000001 do not.
                double da = Convert.ToDouble(a, CultureInfo.InvariantCulture);
                double db = Convert.ToDouble(b, CultureInfo.InvariantCulture);
                return Math.Abs(da - db) <= 1e-12;
            }
            if (string.Equals(storage, "Integer", StringComparison.Ordinal) ||
                string.Equals(storage, "ElementId", StringComparison.Ordinal))
            {
                // Int32 and Int64 boxes compare by value, so 5, 5L and the text "5" are all equal
                // here.
                long la = Convert.ToInt64(a, CultureInfo.InvariantCulture);
                long lb = Convert.ToInt64(b, CultureInfo.InvariantCulture);
                return la == lb;
            }
            // Other storages compare invariant text ordinally, so 1 and "1" are equal under String
            // storage, while "A" and "a" differ.
            return string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }
    }
}
