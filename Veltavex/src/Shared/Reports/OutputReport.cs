namespace Veltavex.Shared.Reports;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

public static class OutputReport
{
    public const string CtrlClickHint = "Tip: Click any element link to select it in Revit, hold Ctrl+Click in the pyRevit 7 Output window to accumulate multiple elements, or click a 'Select All' batch link.";

    /// <summary>
    /// Turns a null, a single value, an element or any sequence of them into a list of distinct ids
    /// in first-seen order; for example [5, 5, element with id 7] gives [5, 7].
    /// </summary>
    internal static List<long> ExtractIds(object? raw)
    {
        if (raw == null) return new List<long>();
        // A string is itself IEnumerable of chars, so it is wrapped as one item, as is any value
        // that is not a sequence.
        IEnumerable items = raw is string ? new object[] { raw } : raw as IEnumerable ?? new object[] { raw };
        var result = new List<long>();
        var seen = new HashSet<long>();
        foreach (object? item in items)
        {
            if (item == null) continue;
            object objVal = item;
            // Elements are replaced by their Id before conversion, so element objects and raw ids
            // dedupe against each other.
            if (objVal is Autodesk.Revit.DB.Element el)
            {
                objVal = el.Id;
            }
            // Any item that Ids.Value throws on is dropped, so unconvertible input shrinks the
            // result rather than failing the whole call.
            try
            {
                long eid = Ids.Value(objVal);
                if (seen.Add(eid))
                {
                    result.Add(eid);
                }
            }
            catch { }
        }
        return result;
    }

    /// <summary>
    /// A missing key and a key mapped to null both yield null, which NormalizeDict treats the same
    /// way.
    /// </summary>
    private static object? GetField(IDictionary dict, string key)
    {
        return dict.Contains(key) ? dict[key] : null;
    }

    /// <summary>
    /// Separate overload because IDictionary&lt;string, object?&gt; does not implement the
    /// non-generic IDictionary.
    /// </summary>
    private static object? GetField(IDictionary<string, object?> dict, string key)
    {
        return dict.TryGetValue(key, out object? val) ? val : null;
    }

    /// <summary>
    /// Routes input three ways: ReportItem instances are copied with defaults filled in,
    /// dictionaries go through NormalizeDict, and anything else is treated as a source of ids with
    /// category "Elements" and status "Info".
    /// </summary>
    public static ReportItem NormalizeReportItem(object? item)
    {
        if (item is ReportItem ri)
        {
            // Copies the list so the returned item never shares its Ids list with the caller's
            // item.
            var ids = ri.Ids != null ? new List<long>(ri.Ids) : new List<long>();
            if (ids.Count == 0 && ri.Id != null)
            {
                ids = ExtractIds(ri.Id.Value);
            }
            // When Ids is empty and Id could not be converted, the original Id is kept as primary
            // even though Ids stays empty.
            long? primary = ids.Count > 0 ? ids[0] : ri.Id;
            return new ReportItem
            {
                Id = primary,
                Ids = ids,
                Label = !string.IsNullOrEmpty(ri.Label) ? ri.Label : primary != null ? Ids.Text(primary.Value) : "Item",
                Category = !string.IsNullOrEmpty(ri.Category) ? ri.Category : "General",
                Status = !string.IsNullOrEmpty(ri.Status) ? ri.Status : "OK",
                Detail = ri.Detail ?? string.Empty
            };
        }

        // Checked before the non-generic case, so a type implementing both interfaces uses the
        // generic lookup.
        if (item is IDictionary<string, object?> gdict)
        {
            return NormalizeDict(k => GetField(gdict, k));
        }

        if (item is IDictionary ndict)
        {
            return NormalizeDict(k => GetField(ndict, k));
        }

        // A whole list of elements becomes one item covering all their ids, labelled with the
        // first id.
        var idsList = ExtractIds(item);
        long? single = idsList.Count > 0 ? (long?)idsList[0] : null;
        return new ReportItem
        {
            Id = single,
            Ids = idsList,
            Label = single != null ? Ids.Text(single.Value) : PyText.Str(item),
            Category = "Elements",
            Status = "Info",
            Detail = string.Empty
        };
    }

    /// <summary>
    /// Reads the dictionary through alias keys in priority order: ids, id, element_id; label, name,
    /// title; category, group; status, severity; detail, message, notes.
    /// </summary>
    private static ReportItem NormalizeDict(Func<string, object?> getter)
    {
        var ids = ExtractIds(getter("ids"));
        // An "ids" key whose value yields no valid ids still falls through to "id", then to
        // "element_id".
        if (ids.Count == 0 && getter("id") != null)
        {
            ids = ExtractIds(getter("id"));
        }
        if (ids.Count == 0 && getter("element_id") != null)
        {
            ids = ExtractIds(getter("element_id"));
        }

        long? primary = ids.Count > 0 ? (long?)ids[0] : null;
        string? label = NonEmptyString(getter("label")) ?? NonEmptyString(getter("name")) ?? NonEmptyString(getter("title"));
        if (string.IsNullOrEmpty(label))
        {
            label = primary != null ? Ids.Text(primary.Value) : "Item";
        }
        string category = NonEmptyString(getter("category")) ?? NonEmptyString(getter("group")) ?? "General";
        string status = NonEmptyString(getter("status")) ?? NonEmptyString(getter("severity")) ?? "OK";
        string detail = NonEmptyString(getter("detail")) ?? NonEmptyString(getter("message")) ?? NonEmptyString(getter("notes")) ?? string.Empty;

        return new ReportItem
        {
            Id = primary,
            Ids = ids,
            Label = label,
            Category = category,
            Status = status,
            Detail = detail
        };
    }

    /// <summary>
    /// Returns null for null or empty text so the ?? alias chains move on to the next key;
    /// whitespace-only text is kept.
    /// </summary>
    private static string? NonEmptyString(object? val)
    {
        if (val == null) return null;
        string s = val is string strVal ? strVal : PyText.Str(val);
        return s.Length > 0 ? s : null;
    }

    /// <summary>
    /// Groups items by category in first-seen order using ordinal, case-sensitive keys. Example:
    /// A{Walls,[1,2]}, B{Doors,[2,3]}, C{Walls,[1]} gives Walls (A, C; ids 1, 2), Doors (B; ids 2,
    /// 3) and AllIds [1, 2, 3].
    /// </summary>
    public static ReportSummary SummarizeReportItems(IEnumerable? items)
    {
        var normalized = new List<ReportItem>();
        if (items != null)
        {
            foreach (object? item in items)
            {
                normalized.Add(NormalizeReportItem(item));
            }
        }

        var allIds = new List<long>();
        var seenGlobal = new HashSet<long>();
        // Each group keeps its items, its ids in order, and a set used only to skip repeated ids
        // within that group.
        var groupMap = new Dictionary<string, (List<ReportItem> Items, List<long> Ids, HashSet<long> Seen)>(StringComparer.Ordinal);
        var orderedCategories = new List<string>();

        foreach (ReportItem item in normalized)
        {
            string category = item.Category;
            if (!groupMap.TryGetValue(category, out var groupData))
            {
                groupData = (new List<ReportItem>(), new List<long>(), new HashSet<long>());
                groupMap[category] = groupData;
                orderedCategories.Add(category);
            }

            groupData.Items.Add(item);

            foreach (long eid in item.Ids)
            {
                if (groupData.Seen.Add(eid))
                {
                    groupData.Ids.Add(eid);
                }
                if (seenGlobal.Add(eid))
                {
                    allIds.Add(eid);
                }
            }
        }

        var groups = new List<ReportGroup>(orderedCategories.Count);
        foreach (string cat in orderedCategories)
        {
            var gData = groupMap[cat];
            groups.Add(new ReportGroup(cat, gData.Items, gData.Ids));
        }

        // The batch link is left null here; FilterReportItemsByStatusAndCategory fills it in.
        return new ReportSummary(normalized, allIds, groups, null);
    }

    public static string DefaultLinkify(IEnumerable<long>? ids, string? title = null)
    {
        var safeIds = (ids ?? Enumerable.Empty<long>()).Select(val => Ids.Text(val)).ToList();
        string linkText = System.Net.WebUtility.HtmlEncode(!string.IsNullOrEmpty(title)
            ? title!
            : (safeIds.Count > 0 ? string.Join(", ", safeIds) : "None"));

        if (safeIds.Count == 0)
        {
            return linkText;
        }

        string queryParams = string.Join("&", safeIds.Select(val => "element[]=" + val));
        return $"<a class=\"elementlink\" href=\"revit://model?{queryParams}\">{linkText}</a>";
    }

    /// <summary>
    /// Emits a heading, then the optional subtitle. The hint and the batch link appear only when
    /// any ids exist. Each category then gets a header with its item count, followed by one "-
    /// [Status] link - detail" bullet per item. Lines are joined with "\n".
    /// </summary>
    public static string BuildMarkdownReport(
        string title,
        IEnumerable? items,
        string? subtitle = null,
        Func<IReadOnlyList<long>, string, string>? linkifyFn = null,
        bool includeHint = true)
    {
        // A custom linkifier receives the id list and visible label, and its returned markup is
        // inserted verbatim.
        var fn = linkifyFn ?? ((ids, lbl) => DefaultLinkify(ids, lbl));
        var summary = SummarizeReportItems(items);
        var lines = new List<string>
        {
            "### " + (!string.IsNullOrEmpty(title) ? title : "Veltavex Report")
        };
        if (!string.IsNullOrEmpty(subtitle))
        {
            lines.Add(subtitle!);
        }
        if (includeHint && summary.AllIds.Count > 0)
        {
            lines.Add("_Tip: Click any element link to select it in Revit, hold Ctrl+Click in the pyRevit 7 Output window to accumulate multiple elements, or click a 'Select All' batch link._");
        }
        if (summary.AllIds.Count > 0)
        {
            string batchHtml = fn(summary.AllIds, $"Select All ({summary.AllIds.Count})");
            lines.Add("**Batch Selection:** " + batchHtml);
        }

        foreach (ReportGroup group in summary.Groups)
        {
            string groupHeader = $"#### {group.Category} ({group.Items.Count})";
            // A group with a single unique id gets no group link, since its item links already
            // select that element.
            if (group.Ids.Count > 1)
            {
                string groupHtml = fn(group.Ids, $"Select Group ({group.Ids.Count})");
                groupHeader += " - " + groupHtml;
            }
            // The blank line keeps each group header from attaching to the previous group's bullet
            // list.
            lines.Add(string.Empty);
            lines.Add(groupHeader);

            foreach (ReportItem item in group.Items)
            {
                string itemLink;
                if (item.Ids.Count > 0)
                {
                    // The visible label carries the ids, e.g. "Wall [12, 34]".
                    string labelText = item.Label + " [" + string.Join(", ", item.Ids.Select(eid => Ids.Text(eid))) + "]";
                    itemLink = fn(item.Ids, labelText);
                }
                else
                {
                    // Items without ids are rendered as bold text rather than links.
                    itemLink = "**" + System.Net.WebUtility.HtmlEncode(item.Label) + "**";
                }

                string suffix = !string.IsNullOrEmpty(item.Detail) ? " - " + item.Detail : string.Empty;
                lines.Add($"- [{item.Status}] {itemLink}{suffix}");
            }
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Keeps items whose Status and Category contain the trimmed filter terms, ignoring case. Both
    /// terms must match, and an empty or null term disables its test; for example " warn " matches
    /// "Warning".
    /// </summary>
    public static ReportSummary FilterReportItemsByStatusAndCategory(IEnumerable? items, string? statusFilter = null, string? categoryFilter = null)
    {
        var normalized = new List<ReportItem>();
        if (items != null)
        {
            foreach (object? item in items)
            {
                normalized.Add(NormalizeReportItem(item));
            }
        }

        // Filtering runs on normalized items, so an item with no status is matched as "OK" and one
        // with no category as "General".
        string statusTerm = (statusFilter ?? string.Empty).Trim().ToLowerInvariant();
        string categoryTerm = (categoryFilter ?? string.Empty).Trim().ToLowerInvariant();

        var filtered = new List<ReportItem>();
        foreach (ReportItem item in normalized)
        {
            if (statusTerm.Length > 0 && item.Status.ToLowerInvariant().IndexOf(statusTerm, StringComparison.Ordinal) < 0)
            {
                continue;
            }
            if (categoryTerm.Length > 0 && item.Category.ToLowerInvariant().IndexOf(categoryTerm, StringComparison.Ordinal) < 0)
            {
                continue;
            }
            filtered.Add(item);
        }

        var summary = SummarizeReportItems(filtered);
        // Always uses DefaultLinkify, not a caller's linkifier; with no matching ids, this is
        // plain text such as "Select Filtered (0)".
        summary.BatchLinkHtml = DefaultLinkify(summary.AllIds, $"Select Filtered ({summary.AllIds.Count})");
        return summary;
    }
}

/// <summary>
/// Derives from OperationCanceledException, so handlers catching that type also catch this.
/// </summary>
public class ReportCancelled : OperationCanceledException
{
    public ReportCancelled(string message = "Cancelled. No report file replaced.") : base(message)
    {
    }
}

/// <summary>
/// Carries an optional inner exception so the underlying failure stays attached.
/// </summary>
public class ReportProgressError : Exception
{
    public ReportProgressError(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
