/*
 * Turns loosely typed task results (dictionaries or objects read by snake_case key) into uniform
 * ReportItem rows, and renders those rows as Markdown with element ID links, a structured summary
 * and an executive HTML report. Each task-specific Render method reads its input through GetVal,
 * GetInt and GetDouble. It builds a list of ReportItem values and a subtitle, then hands them to
 * RenderInteractiveReport, which does the shared summarizing, Markdown, KPI and table work. The
 * result, summary and group types subclass Dictionary and copy their properties into snake_case
 * entries, so callers can read either form.
 */
using System.Collections;
using System.Globalization;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Shared.Reports;

/// <summary>Markdown plus parsed summary from an interactive report renderer.</summary>
public sealed class InteractiveReportResult : Dictionary<string, object?>
{
    /// <summary>
    /// Each constructor argument is stored twice, once in a get-only property and once under an
    /// ordinal snake_case key. The two copies are set only here, so later writes through the
    /// indexer do not change the properties.
    /// </summary>
    public InteractiveReportResult(string markdown, ReportSummary summary, bool printed, string html) : base(StringComparer.Ordinal)
    {
        Markdown = markdown;
        Summary = summary;
        Printed = printed;
        Html = html;
        this["markdown"] = markdown;
        this["summary"] = summary;
        this["printed"] = printed;
        this["html"] = html;
    }

    public string Markdown { get; }
    public ReportSummary Summary { get; }
    public bool Printed { get; }
    public string Html { get; }
}

/// <summary>
/// Interactive report renderer that produces Markdown with native Revit element ID
/// deep links AND summaries containing parsed <see cref="ReportItem"/> objects.
/// The summary enables downstream automation to inspect results programmatically.
/// </summary>
public static class InteractiveReport
{
    /// <summary>
    /// Interactive ID linkifier: collects the unique element IDs from the values and
    /// returns a Markdown link string, or the title when there are no IDs.
    /// </summary>
    public static string LinkifyIds(object? values, string? title = null, object? output = null)
    {
        // A string is wrapped as a single value rather than enumerated, so "123" is one ID and not
        // three characters. A null input becomes an empty sequence and falls through to the title.
        IEnumerable<object?> raw = values is null
            ? Array.Empty<object?>()
            : values is IEnumerable e && values is not string ? e.Cast<object?>() : new object?[] { values };

        // The list keeps first-seen order, and the set rejects repeats. Input [A, B, A] yields [A,
        // B].
        var ids = new List<long>();
        var seen = new HashSet<long>();
        foreach (var item in raw)
        {
            if (item is null) continue;
            // A Revit Element is swapped for its ElementId before conversion, so elements and raw
            // IDs can be mixed in one input.
            object? actual = item is Element el ? el.Id : item;
            long value = Ids.Value(actual);
            if (seen.Add(value)) ids.Add(value);
        }

        // With no usable IDs there is nothing to link, so the plain title comes back, or an empty
        // string when the title is null.
        if (ids.Count == 0) return title ?? string.Empty;
        return OutputReport.DefaultLinkify(ids, title);
    }

    /// <summary>
    /// Render a full report: Markdown with deep links, structured summary, and an executive HTML report.
    /// Returns an <see cref="InteractiveReportResult"/> containing the Markdown, summary, print status and HTML.
    /// </summary>
    public static InteractiveReportResult RenderInteractiveReport(
        string title,
        IEnumerable? items,
        string? subtitle = null,
        object? output = null,
        bool includeHint = true)
    {
        // The summary is computed first because the KPIs, the table rows and the returned result
        // all read from it rather than from the raw items.
        var summary = OutputReport.SummarizeReportItems(items);

        // Markdown
        string markdown = OutputReport.BuildMarkdownReport(
            title,
            items,
            subtitle,
            (ids, label) => LinkifyIds(ids, label, output),
            includeHint);

        // 1. Build KPIs
        var kpis = new List<ExecutiveKpi>
        {
            new()
            {
                // The three KPI values come from the summary's item count, unique ID count and
                // group count, each formatted with the invariant culture so digits never take a
                // locale-specific form.
                Label = "Total Findings",
                Value = summary.TotalItems.ToString(CultureInfo.InvariantCulture),
                Sub = "Reported Items",
                Tone = "info"
            },
            new()
            {
                Label = "Unique Elements",
                Value = summary.TotalUniqueIds.ToString(CultureInfo.InvariantCulture),
                Sub = "64-bit ElementIds",
                Tone = "good"
            },
            new()
            {
                Label = "Categories",
                Value = summary.Groups.Count.ToString(CultureInfo.InvariantCulture),
                Sub = "Grouped Sections",
                Tone = "info"
            }
        };

        // 2. Build Table Columns & Rows
        var columns = new List<ExecutiveReportColumn>
        {
            new() { Key = "id", Label = "Element ID", Mono = true },
            new() { Key = "category", Label = "Category" },
            new() { Key = "label", Label = "Element / Item" },
            new() { Key = "status", Label = "Status", Badge = true },
            new() { Key = "detail", Label = "Detail" }
        };

        // Each summary item becomes one table row keyed to the column keys above. The id cell uses
        // Id when set, otherwise the first entry of Ids, otherwise empty. An item with Id null and
        // Ids [42, 7] shows "42".
        var rows = summary.Items.Select(it => new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["id"] = it.Id.HasValue ? Ids.Text(it.Id.Value) : (it.Ids.Count > 0 ? Ids.Text(it.Ids[0]) : string.Empty),
            ["category"] = it.Category,
            ["label"] = it.Label,
            ["status"] = it.Status,
            ["detail"] = it.Detail
        }).ToList();

        // 3. Build Section
        var section = new ExecutiveReportSection
        {
            Title = !string.IsNullOrEmpty(title) ? title : "Veltavex Report",
            Subtitle = subtitle ?? string.Empty,
            Columns = columns,
            Rows = rows
        };

        // 4. Generate final Executive HTML Report
        var html = HtmlReportBuilder.BuildExecutiveHtmlReport(
            !string.IsNullOrEmpty(title) ? title : "Veltavex Report",
            subtitle ?? string.Empty,
            kpis,
            new[] { section },
            "VELTAVEX BIM");

        // Optional: send the Markdown to the output sink if one is given
        bool printTriggered = false;
        // Only an Action<string> counts as a sink. Any other non-null output object prints nothing
        // here, and Printed stays false.
        if (output is Action<string> sink)
        {
            sink(markdown);
            printTriggered = true;
        }

        // The summary object is passed through as is, so result.Summary and result["summary"]
        // refer to the same instance.
        return new InteractiveReportResult(markdown, summary, printTriggered, html);
    }

    // ── task-specific report helpers ──────────────────────────────

    private static object? GetVal(object? obj, string key)
    {
        // Lookup order is the generic dictionary, then the non-generic dictionary, then a public
        // property by reflection. A missing key or an unmatched property gives null rather than an
        // exception.
        if (obj is null) return null;
        if (obj is IDictionary<string, object?> dict)
        {
            return dict.TryGetValue(key, out var v) ? v : null;
        }
        if (obj is IDictionary d)
        {
            return d.Contains(key) ? d[key] : null;
        }
        // GetProperty matches only a public property whose name equals the key exactly, case
        // included, so a key such as "target_id" needs a property spelled that way.
        var prop = obj.GetType().GetProperty(key);
        if (prop is not null) return prop.GetValue(obj);
        return null;
    }

    /// <summary>
    /// A missing value and a value Convert cannot handle both give the fallback. A string "7"
    /// parses to 7, while "abc" or an out-of-range number returns the fallback.
    /// </summary>
    private static int GetInt(object? obj, string key, int fallback = 0)
    {
        var val = GetVal(obj, key);
        if (val is null) return fallback;
        try { return Convert.ToInt32(val, CultureInfo.InvariantCulture); } catch { return fallback; }
    }

    /// <summary>
    /// Same rules as GetInt, but for doubles. Parsing uses the invariant culture, so "3.5" reads as
    /// three and a half whatever the machine locale.
    /// </summary>
    private static double GetDouble(object? obj, string key, double fallback = 0.0)
    {
        var val = GetVal(obj, key);
        if (val is null) return fallback;
        try { return Convert.ToDouble(val, CultureInfo.InvariantCulture); } catch { return fallback; }
    }

    /// <summary>
    /// Each plan item yields a row that links both its target and its source element. Items where
    /// neither ID is positive are dropped, and the counts in the subtitle come from the plan and
    /// the optional result.
    /// </summary>
    public static InteractiveReportResult RenderParameterTransferReport(
        object? plan,
        object? result = null,
        string title = "Parameter Transfer Summary",
        object? output = null)
    {
        var items = new List<ReportItem>();
        var planItems = GetVal(plan, "items") as IEnumerable;
        if (planItems is not null && planItems is not string)
        {
            foreach (var item in planItems)
            {
                var tId = GetVal(item, "target_id");
                var sId = GetVal(item, "source_id");
                var ids = new List<long>();
                if (tId is not null)
                {
                    // Only positive IDs are kept, so a zero or negative value from SafeValue
                    // counts as absent.
                    long v = Ids.SafeValue(tId);
                    if (v > 0L) ids.Add(v);
                }
                if (sId is not null)
                {
                    long v = Ids.SafeValue(sId);
                    // The source ID is skipped when it equals the target ID, so an item that
                    // copies onto itself links one element, not the same ID twice.
                    if (v > 0L && !ids.Contains(v)) ids.Add(v);
                }
                // When neither ID survives, the item has no element to link and no row is made for
                // it.
                if (ids.Count == 0) continue;
                items.Add(new ReportItem
                {
                    Id = ids[0],
                    Ids = ids,
                    Label = $"Target {PyText.Str(tId)} (from Source {PyText.Str(sId ?? "?")})",
                    Category = "Updated Parameter Targets",
                    Status = "Updated",
                    Detail = PyText.Str(GetVal(item, "target_value")) + " -> " + PyText.Str(GetVal(item, "value"))
                });
            }
        }

        // Without a result, or when the result lacks a convertible "changed" value, the row count
        // stands in. A plan with 4 linkable items and no result reports "Changed: 4".
        int changed = result is not null ? GetInt(result, "changed", items.Count) : items.Count;
        int unchanged = GetInt(plan, "unchanged", 0);
        int unset = GetInt(plan, "unset", 0);
        string subtitle = $"Changed: {changed} | Unchanged: {unchanged} | Unset skipped: {unset}";

        return RenderInteractiveReport(title, items, subtitle, output);
    }

    /// <summary>
    /// Builds one row per measured wall, linking the wall and its distinct insert IDs. The status
    /// reflects whether the chosen metric key is present, and the detail always shows the "net"
    /// value.
    /// </summary>
    public static InteractiveReportResult RenderWallAreaReport(
        IEnumerable? measurements,
        string metric = "net",
        object? result = null,
        string title = "Wall Area Measurement Summary",
        object? output = null)
    {
        var items = new List<ReportItem>();
        if (measurements is not null)
        {
            foreach (var item in measurements)
            {
                // Entries without a wall_id, or whose ID is not positive, are skipped entirely, so
                // only walls with a linkable ID appear.
                var wId = GetVal(item, "wall_id");
                if (wId is null) continue;
                long wallId = Ids.SafeValue(wId);
                if (wallId <= 0L) continue;

                var ids = new List<long> { wallId };
                var inserts = GetVal(item, "insert_ids") as IEnumerable;
                int insertCount = 0;
                if (inserts is not null && inserts is not string)
                {
                    foreach (var insert in inserts)
                    {
                        // The count goes up for every enumerated insert, including zero, duplicate
                        // and wall-equal IDs that are not linked. Wall 5 with inserts [12, 12, 0]
                        // gives the detail "Inserts: 3" and links [5, 12].
                        insertCount++;
                        long insertId = Ids.SafeValue(insert);
                        if (insertId > 0L && insertId != wallId && !ids.Contains(insertId))
                        {
                            ids.Add(insertId);
                        }
                    }
                }

                // The status only checks that the metric key is present and not null; its value is
                // not read. The value shown in the detail comes from "net" whichever metric is
                // named.
                string status = GetVal(item, metric) is not null ? "Verified" : "Probe Unavailable";
                double net = GetDouble(item, "net", 0.0);
                string detail = string.Format(CultureInfo.InvariantCulture, "Net: {0:F2} | Inserts: {1}", net, insertCount);

                items.Add(new ReportItem
                {
                    Id = wallId,
                    Ids = ids,
                    Label = $"Wall {wallId}",
                    Category = "Measured Walls",
                    Status = status,
                    Detail = detail
                });
            }
        }

        // The Written and Unchanged counts are appended only when a result is supplied. Without
        // one, the subtitle ends at the metric name.
        string subtitle = $"Measured walls: {items.Count} | Metric: {metric}";
        if (result is not null)
        {
            subtitle += $" | Written: {GetInt(result, "changed", 0)} | Unchanged: {GetInt(result, "unchanged", 0)}";
        }

        return RenderInteractiveReport(title, items, subtitle, output);
    }

    /// <summary>
    /// Lists created views, cleared views and audited views, in that order, as separate categories.
    /// Unlike the wall and transfer reports, entries with no positive ID are still added, with Id
    /// null and Ids empty.
    /// </summary>
    public static InteractiveReportResult RenderUnderlayPrepReport(
        object? auditSummary,
        IEnumerable? createdViews = null,
        IEnumerable? clearedIds = null,
        string title = "Underlay & View Preparation Summary",
        object? output = null)
    {
        var items = new List<ReportItem>();

        if (createdViews is not null)
        {
            foreach (var created in createdViews)
            {
                // A view entry without a usable ID still produces a row, labelled by name, so the
                // report counts it even though it has no link.
                long newId = Ids.SafeValue(GetVal(created, "working_view_id"));
                items.Add(new ReportItem
                {
                    Id = newId > 0L ? newId : null,
                    Ids = newId > 0L ? new List<long> { newId } : new List<long>(),
                    Label = GetVal(created, "working_view_name") as string ?? "Working View",
                    Category = "Created Clean Working Views",
                    Status = "Created",
                    Detail = "Source View ID " + PyText.Str(GetVal(created, "source_view_id"))
                });
            }
        }

        if (clearedIds is not null)
        {
            foreach (var cid in clearedIds)
            {
                long clearedId = Ids.SafeValue(cid);
                items.Add(new ReportItem
                {
                    Id = clearedId > 0L ? clearedId : null,
                    Ids = clearedId > 0L ? new List<long> { clearedId } : new List<long>(),
                    Label = "Plan View " + PyText.Str(cid),
                    Category = "Cleared Underlay Views",
                    Status = "Cleared",
                    Detail = "Underlay Base Level set to None"
                });
            }
        }

        // The audit summary's "views" value is enumerated only when it is a non-string sequence. A
        // lone string or a missing key adds no audited rows.
        var viewsList = GetVal(auditSummary, "views") as IEnumerable;
        if (viewsList is not null && viewsList is not string)
        {
            foreach (var v in viewsList)
            {
                long viewId = Ids.SafeValue(GetVal(v, "view_id"));
                items.Add(new ReportItem
                {
                    Id = viewId > 0L ? viewId : null,
                    Ids = viewId > 0L ? new List<long> { viewId } : new List<long>(),
                    Label = GetVal(v, "view_name") as string ?? "Plan View",
                    Category = "Audited Plan Views",
                    Status = GetVal(v, "status") as string ?? "Audited",
                    Detail = $"{GetInt(v, "active_story_wall_count", 0)} active walls, {GetInt(v, "underlay_only_wall_count", 0)} underlay walls ({GetVal(v, "recommended_action") ?? ""})"
                });
            }
        }

        // The subtitle counts are read from the audit summary itself, not from the rows built
        // above, so they can differ from the number of listed views.
        string subtitle = $"Clean: {GetInt(auditSummary, "clean_count", 0)} | Underlay Active: {GetInt(auditSummary, "underlay_active_count", 0)} | Template Locked: {GetInt(auditSummary, "template_locked_count", 0)}";

        return RenderInteractiveReport(title, items, subtitle, output);
    }

    /// <summary>
    /// Passes the call and its arguments through to DimensionAuditRules, so callers can reach the
    /// stagger vector helper from this class.
    /// </summary>
    public static Dictionary<string, object?> PlanDimensionSegmentStaggerVectors(IEnumerable? findings, double viewScale = 50.0, double baseTextOffsetMm = 6.0)
    {
        return global::Veltavex.Tools.DimensionInspector.DimensionAuditRules.PlanDimensionSegmentStaggerVectors(findings, viewScale, baseTextOffsetMm);
    }

    /// <summary>
    /// Passes the call and its arguments through to DimensionAuditRules, which builds the stagger
    /// preview SVG.
    /// </summary>
    public static string RenderDimensionStaggerSvg(object? finding = null, object? staggerPlan = null, int width = 330, int height = 160)
    {
        return global::Veltavex.Tools.DimensionInspector.DimensionAuditRules.RenderDimensionStaggerSvg(finding, staggerPlan, width, height);
    }

    /// <summary>
    /// Renders adjusted dimensions and audit findings through the shared renderer. It then rebuilds
    /// the result with HTML that has the stagger preview dock injected, keeping the Markdown,
    /// summary and print flag.
    /// </summary>
    public static InteractiveReportResult RenderDimensionInspectorReport(
        object? auditSummary,
        IEnumerable? adjustedIds = null,
        string title = "Dimension Readability & Wall Reference Summary",
        object? output = null)
    {
        var items = new List<ReportItem>();
        // Findings are collected in their original order, alongside the rows, so the preview
        // injection receives exactly the findings that were listed.
        var findingsList = new List<object?>();

        if (adjustedIds is not null)
        {
            foreach (var id in adjustedIds)
            {
                long adjId = Ids.SafeValue(id);
                items.Add(new ReportItem
                {
                    Id = adjId > 0L ? adjId : null,
                    Ids = adjId > 0L ? new List<long> { adjId } : new List<long>(),
                    Label = "Dimension " + PyText.Str(id),
                    Category = "Adjusted Dimensions",
                    Status = "Staggered",
                    Detail = "Short segment text positions staggered"
                });
            }
        }

        var fList = GetVal(auditSummary, "findings") as IEnumerable;
        if (fList is not null && fList is not string)
        {
            foreach (var finding in fList)
            {
                findingsList.Add(finding);
                long eId = Ids.SafeValue(GetVal(finding, "element_id"));
                items.Add(new ReportItem
                {
                    Id = eId > 0L ? eId : null,
                    Ids = eId > 0L ? new List<long> { eId } : new List<long>(),
                    Label = GetVal(finding, "label") as string ?? "Element",
                    Category = GetVal(finding, "category") as string ?? "Audit Findings",
                    Status = GetVal(finding, "status") as string ?? "Checked",
                    Detail = GetVal(finding, "detail") as string ?? string.Empty
                });
            }
        }

        string subtitle = $"Flagged Dimensions: {GetInt(auditSummary, "flagged_dimension_count", 0)} | Staggerable: {GetInt(auditSummary, "staggerable_dimension_count", 0)} | Flagged Walls: {GetInt(auditSummary, "flagged_wall_count", 0)}";

        // 1. Base report with KPIs
        var baseRes = RenderInteractiveReport(title, items, subtitle, output);

        // 2. Inject the dimension stagger preview dock into the HTML report
        string writer = global::Veltavex.Tools.DimensionInspector.DimensionAuditRules.InjectDimensionStaggerPreviewDock(baseRes.Html ?? string.Empty, auditSummary, findingsList);

        // The sink, if any, already received the Markdown during the base render. Only the HTML
        // differs between baseRes and the returned result.
        return new InteractiveReportResult(baseRes.Markdown, baseRes.Summary, baseRes.Printed, writer);
    }

    /// <summary>
    /// Lists remediated plan views, then audit findings, and puts the health score into the default
    /// title. Large finding lists are cut down to the rows that need action.
    /// </summary>
    public static InteractiveReportResult RenderModelHealthReport(
        object? auditSummary,
        IEnumerable? remediatedViewIds = null,
        string? title = null,
        object? output = null)
    {
        var items = new List<ReportItem>();

        if (remediatedViewIds is not null)
        {
            foreach (var vid in remediatedViewIds)
            {
                long remId = Ids.SafeValue(vid);
                items.Add(new ReportItem
                {
                    Id = remId > 0L ? remId : null,
                    Ids = remId > 0L ? new List<long> { remId } : new List<long>(),
                    Label = "ViewPlan " + PyText.Str(vid),
                    Category = "Remediated Plan Views",
                    Status = "Underlay Cleared",
                    Detail = "Underlay base level reset to None"
                });
            }
        }

        var findings = GetVal(auditSummary, "findings") as IEnumerable;
        if (findings is not null && findings is not string)
        {
            var rows = findings.Cast<object?>().ToList();
            foreach (var row in rows)
            {
                bool needsAction = PyText.Truthy(GetVal(row, "needs_action"));
                // With more than 25 findings, only rows whose needs_action is truthy are kept;
                // with 25 or fewer, every row is listed. For 30 findings of which 4 need action, 4
                // rows appear.
                if (!needsAction && rows.Count > 25) continue;

                // all_element_ids is preferred, and element_id is used only when that key is
                // missing or null. The first extracted ID becomes the row's primary Id.
                var ids = OutputReport.ExtractIds(GetVal(row, "all_element_ids") ?? GetVal(row, "element_id"));
                items.Add(new ReportItem
                {
                    Id = ids.Count > 0 ? ids[0] : null,
                    Ids = ids,
                    Label = GetVal(row, "label") as string ?? "Element",
                    Category = GetVal(row, "category") as string ?? "Model Health",
                    Status = GetVal(row, "status") as string ?? "Checked",
                    Detail = GetVal(row, "detail") as string ?? string.Empty
                });
            }
        }

        // A missing health_score shows as 100 in the title. An explicit title replaces the whole
        // score title, including when it is supplied.
        object? scoreVal = GetVal(auditSummary, "health_score") ?? 100;
        string finalTitle = !string.IsNullOrEmpty(title) ? title : "Model Health & Pre-Flight Report (Score: " + PyText.Str(scoreVal) + "/100)";
        string subtitle = $"Critical: {GetInt(auditSummary, "critical_count", 0)} | Warnings: {GetInt(auditSummary, "warning_count", 0)} | Healthy: {GetInt(auditSummary, "healthy_count", 0)}";

        return RenderInteractiveReport(finalTitle, items, subtitle, output);
    }

    public static InteractiveReportResult RenderRoomSyncReport(
        IEnumerable? syncItems,
        object? sourceRoomId = null,
        string title = "Room Parameter Synchronizer Summary",
        object? output = null)
    {
        var items = new List<ReportItem>();

        // The source room is listed first as a reference row when given, so it shares the report
        // but is taken out of the synchronized count below.
        if (sourceRoomId is not null)
        {
            long srcId = Ids.SafeValue(sourceRoomId);
            items.Add(new ReportItem
            {
                Id = srcId > 0L ? srcId : null,
                Ids = srcId > 0L ? new List<long> { srcId } : new List<long>(),
                Label = "Source Room " + PyText.Str(sourceRoomId),
                Category = "Source Room",
                Status = "Reference",
                Detail = "Template source for parameter synchronization"
            });
        }

        if (syncItems is not null)
        {
            foreach (var item in syncItems)
            {
                var rId = GetVal(item, "room_id");
                if (rId is null) continue;
                long roomId = Ids.SafeValue(rId);

                // The label prefers room_name, then label, and only then builds "Room" plus the
                // raw ID. A non-string value under either key is treated as missing.
                string roomName = GetVal(item, "room_name") as string ?? GetVal(item, "label") as string ?? "Room " + PyText.Str(rId);
                var simObj = GetVal(item, "similarity");
                string status = GetVal(item, "status") as string ?? "Synchronized";
                string? detail = GetVal(item, "detail") as string;
                // An explicit detail wins. Otherwise the similarity is shown as a percentage, so
                // 0.873 becomes "Similarity: 87%", and "Updated" is used when there is no
                // similarity value.
                if (string.IsNullOrEmpty(detail))
                {
                    if (simObj is not null)
                    {
                        double simPct = Convert.ToDouble(simObj, CultureInfo.InvariantCulture) * 100.0;
                        detail = string.Format(CultureInfo.InvariantCulture, "Similarity: {0:F0}%", simPct);
                    }
                    else
                    {
                        detail = "Updated";
                    }
                }

                items.Add(new ReportItem
                {
                    Id = roomId > 0L ? roomId : null,
                    Ids = roomId > 0L ? new List<long> { roomId } : new List<long>(),
                    Label = roomName,
                    Category = "Target Rooms",
                    Status = status,
                    Detail = detail
                });
            }
        }

        // The source row is subtracted so the subtitle counts only target rooms. A source plus 3
        // rooms gives 4 items and "Synchronized rooms: 3".
        int total = Math.Max(0, items.Count - (sourceRoomId is not null ? 1 : 0));
        string subtitle = $"Synchronized rooms: {total}";

        return RenderInteractiveReport(title, items, subtitle, output);
    }

    /// <summary>
    /// Collects unique element IDs with the same rules as LinkifyIds, but returns counts and the ID
    /// list instead of a link string.
    /// </summary>
    public static Dictionary<string, object?> SummarizeLinkifiedElementIds(object? values)
    {
        // The input is materialized into a list so that input_count can report how many entries
        // were given, nulls included.
        List<object?> raw = values is null
            ? new List<object?>()
            : values is IEnumerable e && values is not string ? e.Cast<object?>().ToList() : new List<object?> { values };

        var ids = new List<long>();
        var seen = new HashSet<long>();
        foreach (var item in raw)
        {
            if (item is null) continue;
            long value = Ids.Value(item is Element el ? el.Id : item);
            if (seen.Add(value)) ids.Add(value);
        }

        // input_count counts raw entries, while unique_count counts distinct values after skipping
        // nulls. [A, A, null] gives 3 and 1, with is_multi_select false.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["input_count"] = raw.Count,
            ["unique_count"] = ids.Count,
            ["is_multi_select"] = ids.Count > 1,
            ["element_ids"] = ids
        };
    }
}

/// <summary>One normalized report row for Veltavex.Shared.Reports.OutputReport.</summary>
public sealed class ReportItem
{
    /// <summary>
    /// Ids starts as an empty list rather than null, so code that reads the row, such as the
    /// table's first-ID fallback, can check Count directly.
    /// </summary>
    public List<long> Ids { get; set; } = new();
    public long? Id { get; set; }
    public string Label { get; set; } = string.Empty;
    public string Category { get; set; } = "General";
    public string Status { get; set; } = "OK";
    public string Detail { get; set; } = string.Empty;

    /// <summary>
    /// Read-only key access using the same snake_case names as ToDictionary. Unknown keys return
    /// null rather than throwing.
    /// </summary>
    public object? this[string key] => key switch
    {
        "id" => Id,
        "ids" => Ids,
        "label" => Label,
        "category" => Category,
        "status" => Status,
        "detail" => Detail,
        _ => null
    };

    /// <summary>
    /// Builds a new dictionary on each call, but Ids is the same list instance the item holds.
    /// </summary>
    public Dictionary<string, object?> ToDictionary() => new(StringComparer.Ordinal)
    {
        ["id"] = Id,
        ["ids"] = Ids,
        ["label"] = Label,
        ["category"] = Category,
        ["status"] = Status,
        ["detail"] = Detail
    };
}

/// <summary>A category slice of a report summary.</summary>
public sealed class ReportGroup : Dictionary<string, object?>
{
    /// <summary>
    /// Stores the category, items and IDs both as properties and under ordinal snake_case keys,
    /// following the same mirroring as the other result types.
    /// </summary>
    public ReportGroup(string category, List<Veltavex.Shared.Reports.ReportItem> items, List<long> ids) : base(StringComparer.Ordinal)
    {
        Category = category;
        Items = items;
        Ids = ids;
        this["category"] = category;
        this["items"] = items;
        this["ids"] = ids;
    }

    public string Category { get; }
    public List<Veltavex.Shared.Reports.ReportItem> Items { get; }
    public List<long> Ids { get; }
}

/// <summary>
/// Export-ready structured report. Subclasses <see cref="Dictionary{String, object}"/> with
/// snake_case keys mirrored by PascalCase properties, so <c>summary["total_items"]</c> and
/// <c>summary.TotalItems</c> both resolve.
/// </summary>
public sealed class ReportSummary : Dictionary<string, object?>
{
    /// <summary>
    /// The totals are taken once from the list counts at construction, so later changes to the
    /// lists do not update TotalItems or TotalUniqueIds.
    /// </summary>
    public ReportSummary(List<ReportItem> items, List<long> allIds, List<ReportGroup> groups, string? batchLinkHtml = null) : base(StringComparer.Ordinal)
    {
        Items = items;
        AllIds = allIds;
        Groups = groups;
        TotalItems = items.Count;
        TotalUniqueIds = allIds.Count;
        BatchLinkHtml = batchLinkHtml;
        this["items"] = items;
        this["all_ids"] = allIds;
        this["groups"] = groups;
        this["total_items"] = TotalItems;
        this["total_unique_ids"] = TotalUniqueIds;
        // The batch link key is added only when a value is supplied, so a summary built without
        // one has no "batch_link_html" entry.
        if (batchLinkHtml is not null) this["batch_link_html"] = batchLinkHtml;
    }

    public List<ReportItem> Items { get; }
    public List<long> AllIds { get; }
    public List<ReportGroup> Groups { get; }
    public int TotalItems { get; }
    public int TotalUniqueIds { get; }

    /// <summary>
    /// Unlike the other properties, this one reads and writes the dictionary entry directly, so
    /// indexer writes to "batch_link_html" show through the property, and a non-string value reads
    /// as null.
    /// </summary>
    public string? BatchLinkHtml
    {
        get => TryGetValue("batch_link_html", out var v) ? v as string : null;
        set => this["batch_link_html"] = value;
    }
}
