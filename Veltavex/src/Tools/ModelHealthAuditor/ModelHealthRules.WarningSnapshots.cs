/*
 * Turns warning data into comparable snapshots and a capped history kept on disk.
 * BuildWarningFingerprint gives each warning a key made of its text and its sorted element ids.
 * BuildWarningSnapshotPayload normalizes raw entries and KPIs into a versioned payload, which
 * SaveWarningSnapshot writes and LoadWarningSnapshot reads back. CompareWarningSnapshots matches
 * two payloads by fingerprint to sort warnings into new, resolved and persistent, and derives a
 * trend status and per-domain deltas. AppendWarningHistoryEntry adds one KPI summary row to a JSON
 * history list and can carry counts from a comparison result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.ModelHealthAuditor
{
    public static partial class ModelHealthRules
    {
        /// Uyarı parmak izi üretir: imza (yoksa açıklama) + sıralanmış element kimlikleri (snapshot karşılaştırması için).
        public static string BuildWarningFingerprint(IDictionary<string, object> warning)
        {
            // A null warning is replaced by an empty dictionary, so the key lookups below are safe
            // and a null warning still yields a fingerprint.
            IDictionary<string, object> w = warning ?? (IDictionary<string, object>)new Dictionary<string, object>();
            // Every key is checked with ContainsKey before indexing, so missing keys become null
            // and are passed to WOr. The literal "Revit Warning" is the last candidate text.
            string detailText = WS(WOr(w.ContainsKey("signature") ? w["signature"] : null, w.ContainsKey("description") ? w["description"] : null, "Revit Warning")).Trim();

            List<long> ids = new List<long>();
            // Ids are taken from whichever list WOr selects among element_ids, all_element_ids and
            // failing_element_ids. The fingerprint therefore depends on which of those keys the
            // entry carries.
            foreach (object raw in WL(WOr(w.ContainsKey("element_ids") ? w["element_ids"] : null, w.ContainsKey("all_element_ids") ? w["all_element_ids"] : null, w.ContainsKey("failing_element_ids") ? w["failing_element_ids"] : null)))
            {
                if (raw == null) continue;
                // Convert.ToInt64 accepts numbers and numeric strings. A value that cannot be
                // converted throws here and aborts the whole fingerprint.
                long n = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                // Zero and negative ids are dropped. Duplicates are kept, so [7, 7] gives "7,7".
                if (n > 0L) ids.Add(n);
            }
            // Sorting makes the key independent of the order the ids arrive in: [42, 7] and [7,
            // 42] both give "7,42".
            ids = ids.OrderBy(x => x).ToList();
            // The single element_id is a fallback, used only when no positive id came from the
            // lists.
            if (ids.Count == 0)
            {
                bool hasElementId = w.ContainsKey("element_id") && WTruthy(w["element_id"]);
                if (hasElementId) ids.Add(Convert.ToInt64(w["element_id"], CultureInfo.InvariantCulture));
            }

            string idsKey = string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture)));
            // Example: signature "Overlap" with element_ids [42, 7, -1] gives "Overlap::7,42".
            // With no ids at all, the key ends in "::".
            return detailText + "::" + idsKey;
        }

        /// Uyarı verisinden snapshot payload'ı üretir.
        public static Dictionary<string, object> BuildWarningSnapshotPayload(object intelligence, string modelTitle = "Revit BIM Model", string timestampIso = null)
        {
            var payload = WDict(intelligence);
            var kpis = WDict(payload.ContainsKey("kpis") ? payload["kpis"] : null);
            List<Dictionary<string, object>> rawEntries;
            // A bare list is treated as the entries themselves. Otherwise the entries come from
            // "warnings" or "warning_entries" via WOr.
            if (intelligence is System.Collections.IList)
            {
                rawEntries = WDList(intelligence);
            }
            else
            {
                rawEntries = WDList(WOr(payload.ContainsKey("warnings") ? payload["warnings"] : null, payload.ContainsKey("warning_entries") ? payload["warning_entries"] : null));
            }

            var snapshotEntries = new List<Dictionary<string, object>>();
            foreach (var e in rawEntries)
            {
                snapshotEntries.Add(new Dictionary<string, object>()
                {
                    ["fingerprint"] = BuildWarningFingerprint(e),
                    ["warning_id"] = WS(e, "warning_id", ""),
                    ["signature"] = WS(e, "signature", ""),
                    ["description"] = WS(e, "description", ""),
                    ["domain_id"] = WS(WOr(e.ContainsKey("domain_id") ? e["domain_id"] : null, e.ContainsKey("domain") ? e["domain"] : null)),
                    ["domain_title_tr"] = WS(e, "domain_title_tr", ""),
                    ["severity"] = WS(WOr(e.ContainsKey("severity") ? e["severity"] : null, "MEDIUM")),
                    ["severity_rank"] = (int)WN(e, "severity_rank", 2d),
                    ["element_ids"] = WL(WOr(e.ContainsKey("element_ids") ? e["element_ids"] : null, e.ContainsKey("all_element_ids") ? e["all_element_ids"] : null)).Select(x => Convert.ToInt64(x, CultureInfo.InvariantCulture)).ToList(),
                    ["level_name"] = WS(e, "level_name", ""),
                    ["workset_name"] = WS(WOr(e.ContainsKey("workset_name") ? e["workset_name"] : null, "Shared Levels and Grids")),
                    ["regen_penalty_ms"] = WN(e, "regen_penalty_ms", 0d),
                });
            }

            // A KPI total wins over the entry count. For example, kpis.total_warnings 250 with 40
            // entries stores 250; with no KPI it stores 40.
            int totalWarnings = (int)WN(kpis, "total_warnings", snapshotEntries.Count);

            return new Dictionary<string, object>()
            {
                ["schema_version"] = "1.0",
                ["model_title"] = string.IsNullOrEmpty(modelTitle) ? "Revit BIM Model" : modelTitle,
                ["timestamp_iso"] = string.IsNullOrEmpty(timestampIso) ? DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : timestampIso,
                ["total_warnings"] = totalWarnings,
                ["kpis"] = new Dictionary<string, object>()
                {
                    ["total_warnings"] = totalWarnings,
                    ["critical_count"] = (int)WN(kpis, "critical_count", 0d),
                    ["high_count"] = (int)WN(kpis, "high_count", 0d),
                    ["warning_health_score"] = WN(kpis, "warning_health_score", 100d),
                    ["estimated_regen_penalty_sec"] = WN(kpis, "estimated_regen_penalty_sec", 0d),
                    ["keystone_count"] = (int)WN(kpis, "keystone_count", 0d),
                },
                ["warning_entries"] = snapshotEntries,
            };
        }

        public static string DefaultWarningSnapshotPath(string modelTitle = "Revit_BIM_Model")
        {
            // Characters other than letters, digits, '_' and '-' become '_', and the name is cut
            // to 48 characters. For example, "Tower A/B" becomes "Tower_A_B". An empty title
            // becomes "model".
            string safeName = new string((string.IsNullOrEmpty(modelTitle) ? "model" : modelTitle).Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').Take(48).ToArray());
            return Path.Combine(Path.GetTempPath(), "veltavex_warning_snapshot_" + safeName + ".json");
        }

        public static Dictionary<string, object> SaveWarningSnapshot(
            object intelligence,
            string snapshotPath = null,
            string modelTitle = "Revit BIM Model",
            string timestampIso = null)
        {
            var serialized = BuildWarningSnapshotPayload(intelligence, modelTitle, timestampIso);
            // A blank snapshotPath falls back to the temp-folder default. The result is made
            // absolute so the returned snapshot_path is a full path.
            string target = Path.GetFullPath(string.IsNullOrEmpty(snapshotPath) ? DefaultWarningSnapshotPath(modelTitle) : snapshotPath);
            UserConfig.AtomicWrite(target, Json.Serialize(serialized, compact: false, indent: 2));
            // The built payload is returned along with the path, so callers can compare against it
            // without reading the file back.
            return new Dictionary<string, object>()
            {
                ["snapshot_path"] = target,
                ["snapshot"] = serialized,
                ["total_warnings"] = serialized["total_warnings"],
            };
        }

        public static Dictionary<string, object> LoadWarningSnapshot(string snapshotPath)
        {
            // A blank or missing path returns null rather than throwing. Read and parse errors are
            // not caught here.
            if (string.IsNullOrEmpty(snapshotPath) || !File.Exists(snapshotPath)) return null;
            return WDict(Json.Parse(File.ReadAllText(snapshotPath)));
        }

        public static Dictionary<string, object> CompareWarningSnapshots(
            IDictionary<string, object> baseline,
            IDictionary<string, object> current)
        {
            // Indexes entries by their stored fingerprint, or recomputes one if absent. Entries
            // sharing a fingerprint collapse to the last one, so the new, resolved and persistent
            // counts are counts of distinct fingerprints.
            Dictionary<string, Dictionary<string, object>> Map(List<Dictionary<string, object>> entries)
            {
                var dict = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
                foreach (var e in entries)
                {
                    dict[WS(WOr(e.ContainsKey("fingerprint") ? e["fingerprint"] : null, BuildWarningFingerprint(e)))] = e;
                }
                return dict;
            }

            // Shallow copies are made, so the reassignments below never replace the caller's
            // dictionaries.
            var baseDict = baseline == null ? new Dictionary<string, object>() : new Dictionary<string, object>(baseline);
            var currDict = current == null ? new Dictionary<string, object>() : new Dictionary<string, object>(current);
            // A baseline is rebuilt only when it has raw "warnings" but no "warning_entries". A
            // current value is rebuilt whenever "warning_entries" is absent, so a raw intelligence
            // object works as the current side.
            if (!baseDict.ContainsKey("warning_entries") && baseDict.ContainsKey("warnings"))
            {
                baseDict = BuildWarningSnapshotPayload(baseDict);
            }
            if (!currDict.ContainsKey("warning_entries"))
            {
                currDict = BuildWarningSnapshotPayload(currDict);
            }

            var baseEntries = WDList(baseDict.ContainsKey("warning_entries") ? baseDict["warning_entries"] : null);
            var currEntries = WDList(currDict.ContainsKey("warning_entries") ? currDict["warning_entries"] : null);

            var baseMap = Map(baseEntries);
            var currMap = Map(currEntries);

            var newWarnings = currMap.Where(kv => !baseMap.ContainsKey(kv.Key)).Select(kv => kv.Value).ToList();
            var resolvedWarnings = baseMap.Where(kv => !currMap.ContainsKey(kv.Key)).Select(kv => kv.Value).ToList();
            // Persistent warnings take the current entry's data, not the baseline's.
            var persistentWarnings = currMap.Where(kv => baseMap.ContainsKey(kv.Key)).Select(kv => kv.Value).ToList();

            string DomainOf(Dictionary<string, object> entry)
            {
                // Entries with neither domain_id nor domain are grouped under
                // GENERAL_MODEL_HYGIENE.
                return WS(WOr(entry.ContainsKey("domain_id") ? entry["domain_id"] : null, entry.ContainsKey("domain") ? entry["domain"] : null, "GENERAL_MODEL_HYGIENE"));
            }

            var baseKpis = WDict(baseDict.ContainsKey("kpis") ? baseDict["kpis"] : null);
            var currKpis = WDict(currDict.ContainsKey("kpis") ? currDict["kpis"] : null);

            // Totals prefer the KPI value and fall back to the raw entry count, which includes
            // duplicates that Map collapsed.
            int baseTotal = (int)WN(baseKpis, "total_warnings", baseEntries.Count);
            int currTotal = (int)WN(currKpis, "total_warnings", currEntries.Count);
            int deltaTotal = currTotal - baseTotal;

            double deltaHealth = WR(WN(currKpis, "warning_health_score", 100d) - WN(baseKpis, "warning_health_score", 100d), 1);
            double deltaSync = WR(WN(currKpis, "estimated_regen_penalty_sec", 0d) - WN(baseKpis, "estimated_regen_penalty_sec", 0d), 2);

            string status;
            // The total decides first. For example, total −2 with health −5 is IMPROVED. Health
            // only decides when the total is unchanged: 0 and +1.5 is IMPROVED, 0 and −0.5 is
            // REGRESSED, and 0 and 0 is STABLE.
            if ((deltaTotal < 0) || (deltaTotal == 0 && deltaHealth > 0)) status = "IMPROVED";
            else if ((deltaTotal > 0) || (deltaHealth < 0)) status = "REGRESSED";
            else status = "STABLE";

            string statusTr = (status == "IMPROVED") ? "İyileşti" : (status == "REGRESSED") ? "Kötüleşti" : "Sabit / Değişmedi";

            // Domain counts use the raw entries, so duplicates each count here even though Map
            // merged them.
            var baseDomainCounts = baseEntries.GroupBy(e => DomainOf(e)).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            var currDomainCounts = currEntries.GroupBy(e => DomainOf(e)).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

            var domainDeltas = new List<Dictionary<string, object>>();
            // Domains from both sides are merged, and a domain missing on one side counts as 0
            // there. Ordinal ordering keeps domain_deltas stable across runs.
            var allDomains = baseDomainCounts.Keys.Concat(currDomainCounts.Keys).Distinct().OrderBy(x => x, StringComparer.Ordinal);
            foreach (var d in allDomains)
            {
                int bCount = baseDomainCounts.ContainsKey(d) ? baseDomainCounts[d] : 0;
                int cCount = currDomainCounts.ContainsKey(d) ? currDomainCounts[d] : 0;
                domainDeltas.Add(new Dictionary<string, object>()
                {
                    ["domain"] = d,
                    ["baseline_count"] = bCount,
                    ["current_count"] = cCount,
                    ["delta"] = cCount - bCount,
                });
            }

            // The three format sections cover positive, negative and zero, so a zero prints as
            // "+0.0" and 3.5 as "+3.5". Every value carries an explicit sign.
            string healthDeltaSigned = deltaHealth.ToString("+0.0;-0.0;+0.0", CultureInfo.InvariantCulture);
            string syncDeltaSigned = deltaSync.ToString("+0.00;-0.00;+0.00", CultureInfo.InvariantCulture);

            return new Dictionary<string, object>()
            {
                ["trend_status"] = status,
                ["trend_label_tr"] = statusTr,
                ["baseline_timestamp"] = WS(baseDict, "timestamp_iso", ""),
                ["current_timestamp"] = WS(currDict, "timestamp_iso", ""),
                ["baseline_total"] = baseTotal,
                ["current_total"] = currTotal,
                ["delta_total_warnings"] = deltaTotal,
                ["delta_critical_warnings"] = (int)WN(currKpis, "critical_count", 0d) - (int)WN(baseKpis, "critical_count", 0d),
                ["delta_health_score"] = deltaHealth,
                ["delta_regen_penalty_sec"] = deltaSync,
                ["new_count"] = newWarnings.Count,
                ["resolved_count"] = resolvedWarnings.Count,
                ["persistent_count"] = persistentWarnings.Count,
                ["new_warnings"] = newWarnings,
                ["resolved_warnings"] = resolvedWarnings,
                ["persistent_warnings"] = persistentWarnings,
                ["domain_deltas"] = domainDeltas,
                ["summary_tr"] = $"Snapshot Trend Analizi ({statusTr}): {resolvedWarnings.Count} uyarı çözüldü (-), {newWarnings.Count} yeni uyarı eklendi (+), {persistentWarnings.Count} uyarı devam ediyor (=) | Sağlık Puanı Değişimi: {healthDeltaSigned} | Sync Süresi Değişimi: {syncDeltaSigned} sn",
            };
        }

        public static string DefaultPersistentHistoryPath(string modelKey = "Revit_BIM_Model")
        {
            // The key is trimmed first, then sanitized and truncated to 48 characters as in
            // DefaultWarningSnapshotPath. A blank key becomes "model".
            string safeKey = new string((string.IsNullOrWhiteSpace(modelKey) ? "model" : modelKey.Trim()).Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').Take(48).ToArray());
            if (string.IsNullOrEmpty(safeKey)) safeKey = "model";

            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // When no application-data folder is reported, the history goes under the temp folder
            // instead.
            if (string.IsNullOrWhiteSpace(localApp))
            {
                localApp = Path.GetTempPath();
            }
            return Path.Combine(localApp, "Veltavex", "ModelHealthHistory", safeKey + "_history.json");
        }

        public static List<Dictionary<string, object>> LoadWarningHistory(string historyPath)
        {
            var history = new List<Dictionary<string, object>>();
            // A blank or missing path gives an empty list, which AppendWarningHistoryEntry then
            // starts from.
            if (string.IsNullOrWhiteSpace(historyPath) || !File.Exists(historyPath))
            {
                return history;
            }

            try
            {
                var raw = Json.Parse(File.ReadAllText(historyPath));
                // Two file shapes are accepted: a top-level array of entries, or an object holding
                // them under "entries". Entries that come out empty are skipped.
                if (raw is System.Collections.IList rawList)
                {
                    foreach (var item in rawList)
                    {
                        var d = WDict(item);
                        if (d.Count > 0) history.Add(d);
                    }
                    return history;
                }

                if (raw is System.Collections.IDictionary rawDict)
                {
                    var entryList = WDList(rawDict["entries"]);
                    foreach (var entry in entryList)
                    {
                        if (entry.Count > 0) history.Add(entry);
                    }
                    return history;
                }
            }
            catch
            {
            }
            return history;
        }

        public static List<Dictionary<string, object>> AppendWarningHistoryEntry(
            object intelligence,
            string historyPath,
            string modelTitle = "Revit BIM Model",
            double? overallHealthScore = null,
            IDictionary<string, object> diff = null,
            int maxEntries = 20,
            string timestampIso = null)
        {
            if (!string.IsNullOrWhiteSpace(historyPath) && File.Exists(historyPath))
            {
                // Read and parse errors surface here so an existing history is not overwritten; an
                // empty file holds no history and is written afresh.
                string existing = File.ReadAllText(historyPath);
                if (existing.Trim().Length > 0) Json.Parse(existing);
            }
            var history = LoadWarningHistory(historyPath);
            var root = WDict(intelligence);
            var kpis = WDict(root.ContainsKey("kpis") ? root["kpis"] : null);
            List<Dictionary<string, object>> rows;
            if (intelligence is System.Collections.IList)
            {
                rows = WDList(intelligence);
            }
            else
            {
                rows = WDList(WOr(root.ContainsKey("warnings") ? root["warnings"] : null, root.ContainsKey("warning_entries") ? root["warning_entries"] : null));
            }

            // The row totals follow the same preference as the snapshot payload: the KPI total,
            // else the number of rows.
            int totalWarnings = (int)WN(kpis, "total_warnings", rows.Count);
            double warningHealth = WN(kpis, "warning_health_score", 100d);
            // An explicit overall score is rounded to one decimal. Without one, the warning health
            // score stands in for it.
            double overallHealth = overallHealthScore.HasValue ? WR(overallHealthScore.Value, 1) : warningHealth;

            var entry = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["timestamp_iso"] = string.IsNullOrWhiteSpace(timestampIso) ? DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : timestampIso.Trim(),
                ["model_title"] = string.IsNullOrWhiteSpace(modelTitle) ? "Revit BIM Model" : modelTitle.Trim(),
                ["total_warnings"] = totalWarnings,
                ["critical_count"] = (int)WN(kpis, "critical_count", 0d),
                ["high_count"] = (int)WN(kpis, "high_count", 0d),
                ["warning_health_score"] = WR(warningHealth, 1),
                ["overall_health_score"] = WR(overallHealth, 1),
                ["regen_penalty_sec"] = WR(WN(kpis, "estimated_regen_penalty_sec", 0d), 2),
                ["resolved_count"] = diff != null ? (int)WN(diff, "resolved_count", 0d) : 0,
                ["new_count"] = diff != null ? (int)WN(diff, "new_count", 0d) : 0,
            };

            history.Add(entry);
            // At least two rows are always kept. For example, with maxEntries 20, a 21st row drops
            // the oldest, and maxEntries 0 still keeps 2.
            int keep = Math.Max(2, maxEntries);
            if (history.Count > keep)
            {
                history = history.Skip(history.Count - keep).ToList();
            }

            // Path.GetFullPath needs a non-blank historyPath. A blank path therefore throws here,
            // after the row has been built.
            string target = Path.GetFullPath(historyPath);
            string dir = Path.GetDirectoryName(target);
            // The ModelHealthHistory folder from DefaultPersistentHistoryPath may not exist yet,
            // so it is created before writing.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The whole trimmed list is rewritten each time. An unreadable file makes the append
            // throw before anything is written.
            UserConfig.AtomicWrite(target, Json.Serialize(history, compact: false, indent: 2));
            return history;
        }
    }
}
