/*
 * Stores a capped per-model history of QC snapshots as JSON, builds dry-run previews of
 * remediation plans, and renders HTML and SVG fragments from both. BuildModelKey produces a key
 * that DefaultHistoryPath can turn into a file path. AppendSnapshot loads that file, diffs the
 * previous snapshot against the new one through QcRulesCore, trims the list and saves it.
 * BuildDryRunPreview flattens a RemediationPlan into QcDryRunPreview rows for
 * BuildDryRunPanelHtml. The two trend builders render snapshot lists and diffs. Every builder
 * takes a lang argument; any value other than "en" gives Turkish text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.AiQcChecker;

/// <summary>
/// Result of BuildDryRunPreview and input to BuildDryRunPanelHtml. It holds the scope label, the
/// totals and one row per action that has candidates.
/// </summary>
public sealed class QcDryRunPreview
{
    public string ScopeLabel { get; set; } = string.Empty;
    public bool IsFullViewScope { get; set; }
    public bool HasRemediableItems { get; set; }
    /// <summary>
    /// Sum of CandidateCount over Actions, so an element targeted by two actions counts twice.
    /// </summary>
    public int TotalCandidateElements { get; set; }
    /// <summary>
    /// Equals the count of ScopedElementIds after filtering, not a count of table rows.
    /// </summary>
    public int SelectedRowCount { get; set; }
    public double EstimatedSavedMinutes { get; set; }
    public double EstimatedCostSavedUsd { get; set; }
    public string Note { get; set; } = string.Empty;
    public List<long> ScopedElementIds { get; set; } = new();
    public List<QcDryRunActionRow> Actions { get; set; } = new();
}

/// <summary>
/// One remediation action in the preview table, copied from a RemediationActionItem with nulls
/// replaced by defaults.
/// </summary>
public sealed class QcDryRunActionRow
{
    public string ActionId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string RiskLevel { get; set; } = "Low";
    public int CandidateCount { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Holds at most eight positive IDs; the panel shows how many more candidates exist as "(+N)".
    /// </summary>
    public List<long> SampleTargetIds { get; set; } = new();
}

/// <summary>
/// Persists a capped QC snapshot history per model, computes remediation dry-run previews,
/// and builds small HTML fragments that the host UI can show (history diff, trend sparkline, dry run preview).
/// </summary>
public static class AiQcHistoryStore
{
    /// <summary>
    /// Cap applied both when saving and when appending, so the file and the returned list keep only
    /// the newest 30 entries.
    /// </summary>
    public const int MaxSnapshots = 30;

    /// <summary>History JSON path in the user directory; the key is reduced to letters, digits, underscore and hyphen.</summary>
    public static string DefaultHistoryPath(string modelKey)
    {
        // A null or blank key falls back to the same default name that BuildModelKey uses.
        var raw = string.IsNullOrWhiteSpace(modelKey) ? "Revit_BIM_Model" : modelKey.Trim();
        var sb = new StringBuilder(64);
        foreach (var ch in raw)
        {
            // Any character other than a letter, digit, underscore or hyphen becomes an
            // underscore. For example, "My Model (v2)" becomes "My_Model__v2_".
            // char.IsLetterOrDigit also accepts non-ASCII letters such as 'ö'.
            sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-'
                ? ch
                : '_');
            // Stops at 64 characters, so very long titles get cut off, and keys that differ only
            // after that point share one file.
            if (sb.Length >= 64)
                break;
        }

        // Strips leading and trailing underscores, so "My_Model__v2_" becomes "My_Model__v2". A
        // key made only of symbols ends up empty and gets the default name.
        var safe = sb.ToString().Trim('_');
        if (safe.Length == 0)
            safe = "Revit_BIM_Model";
        return Path.Combine(UserConfig.UserDirectory("AiQcHistory"), safe + ".json");
    }

    /// <summary>Model identity: title plus stable hash of document path for unambiguous history ownership.</summary>
    public static string BuildModelKey(string? documentTitle, string? documentPath)
    {
        // Blank titles get the same default name that DefaultHistoryPath uses.
        var title = string.IsNullOrWhiteSpace(documentTitle) ? "Revit_BIM_Model" : documentTitle.Trim();
        var path = (documentPath ?? string.Empty).Trim();
        // Without a path, such as for an unsaved document, the key is just the title, so all
        // same-titled unsaved documents share one history.
        if (string.IsNullOrEmpty(path))
            return title;

        // 32-bit FNV-1a over the lowercased path; unchecked lets the multiply wrap around instead
        // of throwing on overflow.
        unchecked
        {
            const uint fnvOffset = 2166136261u;
            const uint fnvPrime = 16777619u;
            uint hash = fnvOffset;
            // Lowercasing first makes paths that differ only in letter case hash the same.
            foreach (var ch in path.ToLowerInvariant())
            {
                hash ^= ch;
                hash *= fnvPrime;
            }
            // "x8" always gives eight zero-padded lowercase hex digits, so the key reads as
            // "Title_" followed by eight hex characters.
            return title + "_" + hash.ToString("x8", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Public overload that drops the failure flag; a read or parse error looks the same as an
    /// empty history.
    /// </summary>
    public static List<QcHistorySnapshot> LoadHistory(string historyPath) => LoadHistory(historyPath, out _);

    /// <summary>
    /// Returns an empty list for a blank path, a missing or empty file, or a root without a
    /// "snapshots" collection. failed is set only when an exception is thrown, which lets
    /// AppendSnapshot tell a broken file from an absent one.
    /// </summary>
    private static List<QcHistorySnapshot> LoadHistory(string historyPath, out bool failed)
    {
        failed = false;
        var snapshots = new List<QcHistorySnapshot>();
        if (string.IsNullOrWhiteSpace(historyPath) || !File.Exists(historyPath))
            return snapshots;

        try
        {
            var raw = File.ReadAllText(historyPath, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(raw))
                return snapshots;

            // The root must parse to a JSON object; an array or scalar root yields an empty
            // history without setting failed.
            if (Json.Parse(raw, 128) is not IDictionary<string, object?> root)
                return snapshots;
            if (!root.TryGetValue("snapshots", out var snapVal) || snapVal is not System.Collections.IEnumerable list)
                return snapshots;

            foreach (var raw2 in list)
            {
                // Entries that are not JSON objects are skipped silently, so one bad entry does
                // not discard the rest.
                if (raw2 is not IDictionary<string, object?> d)
                    continue;

                // Keys compare case-insensitively, so "Rule_A" and "rule_a" merge, and the later
                // value wins.
                var ruleCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                if (d.TryGetValue("rule_counts", out var rc) && rc is IDictionary<string, object?> map)
                {
                    foreach (var kv in map)
                    {
                        if (string.IsNullOrWhiteSpace(kv.Key))
                            continue;
                        ruleCounts[kv.Key] = ToInt(kv.Value);
                    }
                }

                // Missing fields take defaults: the current UTC time, "Active Document", score
                // 100, grade "A", and zero counts. The score is clamped to 0..100, so a stored 130
                // loads as 100.
                snapshots.Add(new QcHistorySnapshot
                {
                    TimestampUtc = ToStr(d, "timestamp_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)),
                    DocumentTitle = ToStr(d, "document_title", ""),
                    ScopeViewName = ToStr(d, "scope_view_name", "Active Document"),
                    QcScore = Math.Max(0, Math.Min(100, ToDouble(d, "qc_score", 100))),
                    QcGrade = ToStr(d, "qc_grade", "A"),
                    TotalIssues = ToInt(GetValue(d, "total_issues")),
                    HighCount = ToInt(GetValue(d, "high_count")),
                    MediumCount = ToInt(GetValue(d, "medium_count")),
                    LowCount = ToInt(GetValue(d, "low_count")),
                    RuleCounts = ruleCounts,
                });
            }
        }
        catch
        {
            // Any exception drops everything read so far, so a partly parsed file never returns
            // half a history.
            failed = true;
            return new List<QcHistorySnapshot>();
        }

        return snapshots;
    }

    /// <summary>
    /// A blank path does nothing. Null entries are dropped, and when more than MaxSnapshots remain,
    /// only the last ones are kept; 35 entries skip the first 5.
    /// </summary>
    public static void SaveHistory(string historyPath, IEnumerable<QcHistorySnapshot>? snapshots)
    {
        if (string.IsNullOrWhiteSpace(historyPath))
            return;
        var list = (snapshots ?? Enumerable.Empty<QcHistorySnapshot>())
            .Where(s => s is not null)
            .ToList();
        if (list.Count > MaxSnapshots)
        {
            list = list.Skip(list.Count - MaxSnapshots).ToList();
        }

        var encoded = list
            .Select(s => new Dictionary<string, object?>
            {
                ["timestamp_utc"] = s.TimestampUtc ?? string.Empty,
                ["document_title"] = s.DocumentTitle ?? string.Empty,
                ["scope_view_name"] = s.ScopeViewName ?? string.Empty,
                ["qc_score"] = Math.Round(s.QcScore, 1),
                ["qc_grade"] = s.QcGrade ?? "A",
                ["total_issues"] = s.TotalIssues,
                ["high_count"] = s.HighCount,
                ["medium_count"] = s.MediumCount,
                ["low_count"] = s.LowCount,
                ["rule_counts"] = (s.RuleCounts ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(kv => kv.Key, kv => (object?)kv.Value, StringComparer.OrdinalIgnoreCase),
            })
            .ToList();

        // schema_version and updated_utc are written only; LoadHistory reads nothing but
        // "snapshots".
        var payload = new Dictionary<string, object?>
        {
            ["schema_version"] = 1,
            ["updated_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["snapshots"] = encoded,
        };

        try
        {
            // The trailing newline ends the file with a line break. Any exception from serializing
            // or writing is swallowed.
            UserConfig.AtomicWrite(historyPath, Json.Serialize(payload, indent: 2) + "\n");
        }
        catch
        {
            // History persistence is best-effort; never fail the QC run over it.
        }
    }

    /// <summary>Loads history, appends <paramref name="snapshot"/>, persists, and returns the new list plus diff vs prior snapshot.</summary>
    public static (List<QcHistorySnapshot> Snapshots, QcHistoryDiff Diff) AppendSnapshot(QcHistorySnapshot snapshot, string historyPath)
    {
        if (snapshot is null)
            throw new ArgumentNullException(nameof(snapshot));

        // The failure flag is kept so a file that exists but cannot be parsed is not overwritten
        // below.
        var loaded = LoadHistory(historyPath, out var loadFailed);
        var prev = loaded.Count > 0 ? loaded[^1] : null;
        // The diff compares against the last loaded snapshot before the new one is added. With no
        // history, prev is null and QcRulesCore receives that.
        var diff = QcRulesCore.ComputeHistoryDiff(prev, snapshot);
        loaded.Add(snapshot);
        if (loaded.Count > MaxSnapshots)
        {
            // Drops the oldest entries so the list returned to the caller matches what SaveHistory
            // would keep.
            loaded = loaded.Skip(loaded.Count - MaxSnapshots).ToList();
        }

        // Skipped when loading threw, because saving then would replace the unreadable file with a
        // list holding only this snapshot. The returned list then holds only the new snapshot.
        if (!loadFailed)
            SaveHistory(historyPath, loaded);
        return (loaded, diff);
    }

    /// <summary>
    /// A null plan is treated as empty, so the result is a preview with no rows and a "nothing to
    /// fix" note.
    /// </summary>
    public static QcDryRunPreview BuildDryRunPreview(
        RemediationPlan? plan,
        bool isFullViewScope,
        IEnumerable<long>? scopedElementIds = null,
        string lang = "tr")
    {
        var en = IsEn(lang);
        plan ??= new RemediationPlan();
        // Zero and negative IDs are removed and duplicates collapsed, so [5, 5, 0, 7] gives a
        // scope of two IDs.
        var scoped = (scopedElementIds ?? Enumerable.Empty<long>()).Where(id => id > 0).Distinct().ToList();
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var actionRows = new List<QcDryRunActionRow>();
        foreach (var item in plan.Actions ?? Enumerable.Empty<RemediationActionItem>())
        {
            // Actions with no candidates never reach the table, the total or the savings estimate.
            if (item is null || item.CandidateCount <= 0)
                continue;
            // counts is keyed case-insensitively by ActionId. A later item with the same ID
            // replaces the earlier count here, while both rows stay in actionRows and in total.
            counts[item.ActionId ?? string.Empty] = item.CandidateCount;
            actionRows.Add(new QcDryRunActionRow
            {
                ActionId = item.ActionId ?? string.Empty,
                Title = item.Title ?? string.Empty,
                Category = item.Category ?? string.Empty,
                RiskLevel = string.IsNullOrWhiteSpace(item.RiskLevel) ? "Low" : item.RiskLevel,
                CandidateCount = item.CandidateCount,
                Description = item.Description ?? string.Empty,
                SampleTargetIds = (item.TargetIds ?? new List<long>()).Where(id => id > 0).Take(8).ToList(),
            });
        }

        var total = actionRows.Sum(r => r.CandidateCount);
        // The savings estimate uses the summed candidate count, the per-action counts and a fixed
        // hourly rate of 65 USD.
        var savings = QcRulesCore.EstimateRemediationTimeAndCostSavings(total, counts, hourlyRateUsd: 65.0);
        var scope = isFullViewScope
            ? (en ? "Full Active View Scope" : "Tüm Aktif Görünüm Kapsamı")
            : (en
                ? $"Selected Scope ({scoped.Count} element ID(s))"
                : $"Seçili Kapsam ({scoped.Count} eleman ID)");

        var note = actionRows.Count == 0
            ? (en
                ? "No auto-remediable issues found in the selected scope (model was not modified)."
                : "Seçilen kapsamda otomatik düzeltilebilecek bir bulgu bulunamadı (model değiştirilmedi).")
            : (en
                ? "Review planned model actions below. No Revit elements have been modified yet."
                : "Planlanan model işlemlerini aşağıda inceleyin. Henüz hiçbir Revit elemanı değiştirilmedi.");

        return new QcDryRunPreview
        {
            ScopeLabel = scope,
            IsFullViewScope = isFullViewScope,
            HasRemediableItems = actionRows.Count > 0 && total > 0,
            TotalCandidateElements = total,
            SelectedRowCount = scoped.Count,
            EstimatedSavedMinutes = savings.SavedMinutes,
            EstimatedCostSavedUsd = savings.EstimatedCostSavedUsd,
            Note = note,
            ScopedElementIds = scoped,
            Actions = actionRows,
        };
    }

    /// <summary>Renders the dry-run preview banner fragment.</summary>
    public static string BuildDryRunPanelHtml(QcDryRunPreview? preview, string lang = "tr")
    {
        // Every text from the preview passes through this encoder before it goes into markup.
        // Numbers are formatted directly with the invariant culture.
        string E(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
        // A null preview renders nothing, so the caller can always append the result.
        if (preview is null)
            return string.Empty;
        var en = IsEn(lang);

        var sb = new StringBuilder();
        sb.Append("<div id='qcDryRunBanner' class='qc-dryrun-card'>");
        sb.Append("<div class='qc-dryrun-head'>");
        sb.Append($"<div><div class='qc-dryrun-title'>{E(en ? "Structured Dry-Run Remediation Preview" : "Yapılandırılmış Dry-Run Onarım Önizlemesi")}</div>");
        sb.Append($"<div class='qc-dryrun-sub'>{E(preview.ScopeLabel)} &middot; {E(preview.Note)}</div></div>");
        sb.Append("<div class='qc-dryrun-metrics'>");
        sb.Append($"<span class='qc-metric-chip'>{E(en ? "Targets" : "Hedef")}: <strong>{preview.TotalCandidateElements}</strong></span>");
        if (preview.HasRemediableItems)
        {
            // Minutes are shown with one decimal and cost with two, using invariant formatting, so
            // 12.345 minutes appears as "12.3".
            sb.Append($"<span class='qc-metric-chip'>{E(en ? "Est. Savings" : "Tahmini Kazanç")}: <strong>{preview.EstimatedSavedMinutes.ToString("0.0", CultureInfo.InvariantCulture)} {(en ? "min" : "dk")} (~${preview.EstimatedCostSavedUsd.ToString("0.00", CultureInfo.InvariantCulture)})</strong></span>");
        }
        sb.Append("</div></div>");

        // The table is omitted when there are no actions, leaving only the header card and
        // buttons.
        if (preview.Actions is { Count: > 0 })
        {
            sb.Append("<table class='qc-dryrun-table'><thead><tr>");
            sb.Append($"<th>{E(en ? "Remediation Action" : "Onarım İşlemi")}</th>");
            sb.Append($"<th>{E(en ? "Category" : "Kategori")}</th>");
            sb.Append($"<th>{E(en ? "Risk" : "Risk")}</th>");
            sb.Append($"<th>{E(en ? "Targets" : "Hedef")}</th>");
            sb.Append($"<th>{E(en ? "Sample Element IDs" : "Örnek Eleman ID")}</th>");
            sb.Append("</tr></thead><tbody>");
            foreach (var row in preview.Actions)
            {
                // Risk is matched after trimming and lowercasing, so " HIGH " gets the high badge;
                // anything not "high" or "medium" is styled as low.
                var risk = (row.RiskLevel ?? "Low").Trim().ToLowerInvariant();
                var riskClass = risk == "high" ? "qc-sev-high" : risk == "medium" ? "qc-sev-medium" : "qc-sev-low";
                var samples = row.SampleTargetIds.Count > 0
                    ? string.Join(", ", row.SampleTargetIds.Select(id => id.ToString(CultureInfo.InvariantCulture)))
                    : "-";
                // Appends the count of candidates not listed. For example, 20 candidates with 8
                // samples show the eight IDs followed by "(+12)". Nothing is added when no samples
                // exist, since the cell then shows "-".
                if (row.CandidateCount > row.SampleTargetIds.Count && row.SampleTargetIds.Count > 0)
                {
                    samples += $" (+{row.CandidateCount - row.SampleTargetIds.Count})";
                }
                sb.Append("<tr>");
                sb.Append($"<td><strong>{E(row.Title)}</strong></td>");
                sb.Append($"<td>{E(row.Category)}</td>");
                sb.Append($"<td><span class='qc-sev-badge {riskClass}'>{E(row.RiskLevel ?? "Low")}</span></td>");
                sb.Append($"<td><strong>{row.CandidateCount}</strong></td>");
                sb.Append($"<td><code>{E(samples)}</code></td>");
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");
        }

        sb.Append("<div class='qc-dryrun-actions qc-no-print'>");
        // The approve button appears only when there is something to apply; the dismiss button is
        // always rendered.
        if (preview.HasRemediableItems)
        {
            sb.Append($"<button type='button' id='qcApproveDryRunBtn' class='studio-btn success' onclick=\"window.__qcApproveDryRun()\">{E(en ? "Approve & Apply" : "Onayla ve Uygula")}</button>");
        }
        sb.Append($"<button type='button' id='qcDismissDryRunBtn' class='studio-btn' onclick=\"triggerVeltavexToolAction('ai_qc_checker','dismiss_dryrun')\">{E(en ? "Dismiss Preview" : "Önizlemeyi Kapat")}</button>");
        sb.Append("</div>");
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>Inline SVG sparkline of the QC health score across saved snapshots (0-100 axis).</summary>
    public static string BuildTrendSparklineSvg(IEnumerable<QcHistorySnapshot>? snapshots, string lang = "tr")
    {
        var en = IsEn(lang);
        // Null entries are dropped. An empty list returns an encoded note instead of an SVG.
        var list = (snapshots ?? Enumerable.Empty<QcHistorySnapshot>()).Where(s => s is not null).ToList();
        if (list.Count == 0)
        {
            return "<div class='qc-empty-note'>" + WebUtility.HtmlEncode(en
                ? "No saved QC snapshots yet. Run Offline QC or Save Snapshot to record model quality trend."
                : "Henüz kayıtlı QC anlık görüntüsü yok. Kalite trendi oluşturmak için Çevrimdışı QC çalıştırın veya Anlık Görüntü kaydedin.") + "</div>";
        }

        const double width = 312.0;
        const double height = 50.0;
        // Scores are clamped to 0..100 so the line stays inside the chart area.
        var scores = list.Select(s => Math.Max(0, Math.Min(100, s.QcScore))).ToList();
        // A single score is duplicated so the polyline has two points and draws as a flat line
        // across the full width.
        if (scores.Count == 1)
            scores.Add(scores[0]);

        var points = new List<string>(scores.Count);
        // x0 and y0 end up as the last plotted point, which places the end marker circle and
        // closes the area polygon.
        double x0 = 14, y0 = 12 + height;
        for (var i = 0; i < scores.Count; i++)
        {
            // x: начало=14, конец=326 (span 312).
            var x = 14 + (width * i / Math.Max(1, scores.Count - 1));
            // Maps score 100 to y=12 and 0 to y=62, so a score of 80 plots at y=22; the dashed
            // lines at 12 and 37 mark 100 and 50.
            var y = 12 + (height * (100 - scores[i]) / 100.0);
            points.Add(string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0}", x, y));
            x0 = x;
            y0 = y;
        }

        // The colour uses the latest snapshot's stored score, not the clamped one. 85 or more and
        // 70 or more pick the first two strokes; anything lower picks the third.
        var last = list[^1].QcScore;
        var stroke = last >= 85 ? "#10b981" : (last >= 70 ? "#f59e0b" : "#ef4444");
        var polyPoints = string.Join(" ", points);
        // Builds the filled area by starting at the baseline under the first point, following the
        // line, then dropping to the baseline under the last point. Both baseline corners reuse
        // argument {1} as y.
        var areaPoints = string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0} {2} {3:0.0},{1:0.0}", 14.0, 12 + height, polyPoints, x0);
        var aria = en
            ? $"QC health score trend across {list.Count} saved snapshots"
            : $"{list.Count} kayıtlı denetim boyunca QC sağlık skoru trendi";

        // Invariant formatting keeps decimal points as dots in the SVG coordinates whatever the
        // thread culture is.
        return string.Format(
            CultureInfo.InvariantCulture,
            "<svg class='qc-sparkline-svg' viewBox='0 0 340 74' width='100%' height='74' role='img' aria-label='{0}' xmlns='http://www.w3.org/2000/svg'>"
            + "<line x1='14' y1='12' x2='326' y2='12' stroke='currentColor' stroke-opacity='0.14' stroke-dasharray='3 3'/>"
            + "<line x1='14' y1='37' x2='326' y2='37' stroke='currentColor' stroke-opacity='0.14' stroke-dasharray='3 3'/>"
            + "<line x1='14' y1='62' x2='326' y2='62' stroke='currentColor' stroke-opacity='0.22'/>"
            + "<polygon points='{1}' fill='{2}' fill-opacity='0.15'/>"
            + "<polyline points='{3}' fill='none' stroke='{2}' stroke-width='2.4' stroke-linecap='round' stroke-linejoin='round'/>"
            + "<circle cx='{4:0.0}' cy='{5:0.0}' r='4' fill='{2}'/>"
            + "</svg>",
            WebUtility.HtmlEncode(aria), areaPoints, stroke, polyPoints, x0, y0);
    }

    /// <summary>Renders the compact trend banner: latest diff deltas plus sparkline chart.</summary>
    public static string BuildHistoryTrendPanelHtml(
        IEnumerable<QcHistorySnapshot>? snapshots,
        QcHistoryDiff? diff,
        string lang = "tr")
    {
        var list = (snapshots ?? Enumerable.Empty<QcHistorySnapshot>()).Where(s => s is not null).ToList();
        // Renders nothing only when there are no snapshots and no diff. Either one alone still
        // produces the card.
        if (list.Count == 0 && diff is null)
            return string.Empty;

        string E(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
        var en = IsEn(lang);
        // Built even when the list is empty, in which case the chart cell shows the empty-history
        // note.
        var spark = BuildTrendSparklineSvg(list, lang);
        // A missing diff or an unknown direction string falls through to the baseline label.
        var direction = (diff?.TrendDirection ?? "baseline").ToLowerInvariant();
        var directionLabel = direction switch
        {
            "improved" => en ? "Improved" : "İyileşti",
            "regressed" => en ? "Regressed" : "Geriledi",
            "stable" => en ? "Stable" : "Stabil",
            _ => en ? "Baseline" : "Başlangıç",
        };
        // Only positive deltas get an explicit "+"; negative values already carry their minus sign
        // from ToString, and zero shows as "0.0".
        var deltaSign = (diff?.ScoreDelta ?? 0) > 0 ? "+" : string.Empty;
        var newCount = diff?.NewRules?.Count ?? 0;
        var resolvedCount = diff?.ResolvedRules?.Count ?? 0;
        var persistCount = diff?.PersistentRules?.Count ?? 0;
        // Only the first six rule names are listed, while the counts beside them report the full
        // totals.
        var resolved = diff?.ResolvedRules is { Count: > 0 } ? string.Join(", ", diff.ResolvedRules.Take(6)) : (en ? "None" : "Yok");
        var newItems = diff?.NewRules is { Count: > 0 } ? string.Join(", ", diff.NewRules.Take(6)) : (en ? "None" : "Yok");
        var persistitems = diff?.PersistentRules is { Count: > 0 } ? string.Join(", ", diff.PersistentRules.Take(6)) : (en ? "None" : "Yok");

        var sb = new StringBuilder();
        sb.Append("<div id='qcTrendBanner' class='qc-trend-card'>");
        sb.Append("<div class='qc-trend-info'>");
        sb.Append($"<div class='qc-trend-title'>{E(en ? "QC Quality Trend & Snapshot Diff" : "QC Kalite Trendi ve Anlık Görüntü Farkı")} <span class='qc-trend-pill'>{E(directionLabel)}</span></div>");
        // Delta stats and rule chips need a diff; with only snapshots, the card shows the title,
        // the direction pill and the chart.
        if (diff is not null)
        {
            sb.Append("<div class='qc-trend-stats'>");
            sb.Append($"<span>{E(en ? "Score Delta" : "Skor Farkı")}: <strong>{deltaSign}{diff.ScoreDelta.ToString("0.0", CultureInfo.InvariantCulture)}</strong></span>");
            sb.Append($"<span>{E(en ? "Issue Delta" : "Bulgu Farkı")}: <strong>{(diff.IssueCountDelta > 0 ? "+" : "")}{diff.IssueCountDelta}</strong></span>");
            sb.Append($"<span>{E(en ? "Snapshots" : "Kayıt")}: <strong>{list.Count}</strong></span>");
            sb.Append("</div>");
            sb.Append("<div class='qc-trend-diffs'>");
            sb.Append($"<span class='qc-diff-chip qc-diff-new'>{E(en ? "New" : "Yeni")}: {newCount} ({E(newItems)})</span>");
            sb.Append($"<span class='qc-diff-chip qc-diff-resolved'>{E(en ? "Resolved" : "Çözülen")}: {resolvedCount} ({E(resolved)})</span>");
            sb.Append($"<span class='qc-diff-chip qc-diff-persist'>{E(en ? "Persistent" : "Süregelen")}: {persistCount} ({E(persistitems)})</span>");
            sb.Append("</div>");
        }
        sb.Append("</div>");
        sb.Append($"<div class='qc-trend-chart'>{spark}</div>");
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// Only a trimmed, case-insensitive "en" selects English; null, blank or any other code selects
    /// Turkish.
    /// </summary>
    private static bool IsEn(string? lang) =>
        string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);

    private static object? GetValue(IDictionary<string, object?> map, string key) =>
        map.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Null, blank or whitespace-only values return the fallback; other values are converted with
    /// the invariant culture and trimmed.
    /// </summary>
    private static string ToStr(IDictionary<string, object?> map, string key, string fallback = "")
    {
        if (map.TryGetValue(key, out var v) && v is not null)
        {
            var s = Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            if (s.Length > 0)
                return s;
        }
        return fallback;
    }

    /// <summary>
    /// Tries a direct conversion first, which rounds doubles to the nearest integer. If that
    /// throws, it parses the value's text as a plain integer and returns 0 when that fails too, so
    /// "abc" gives 0.
    /// </summary>
    private static int ToInt(object? val)
    {
        if (val is null)
            return 0;
        try
        {
            return Convert.ToInt32(val, CultureInfo.InvariantCulture);
        }
        catch
        {
            return int.TryParse(Convert.ToString(val, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 0;
        }
    }

    /// <summary>
    /// Missing or null keys return the fallback. A value that neither converts nor parses as an
    /// invariant-culture float also returns the fallback, which LoadHistory sets to 100 for the
    /// score.
    /// </summary>
    private static double ToDouble(IDictionary<string, object?> map, string key, double fallback)
    {
        if (!map.TryGetValue(key, out var v) || v is null)
            return fallback;
        try
        {
            return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            return double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : fallback;
        }
    }
}
