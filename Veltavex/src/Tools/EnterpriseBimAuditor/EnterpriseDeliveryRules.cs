/*
 * Audits BIM delivery data passed in as loosely typed dictionaries: CAD import instances, design
 * options, revisions and clouds, sheet transmittal readiness, and suitability codes. Each audit
 * returns a report dictionary with findings, metrics and usually a penalty-based score. The small
 * converters at the top (G, B, S, C, Or, I) read keys with fallbacks and coerce values through
 * PyText, so a missing key and a falsy value mostly take the same default. SummarizeTransmittal
 * runs EvaluateTransmittal on every row, and its summary feeds TransmittalExport and
 * TransmittalOutput. Csv, ReportSpec and RenderHtml take a domain name and merge findings into
 * templates parsed from an embedded JSON resource.
 */
namespace Veltavex.Tools.EnterpriseBimAuditor;

using System.Globalization;
using System.IO;
using System.Reflection;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;

public static class EnterpriseDeliveryRules
{
    /// <summary>
    /// Falls back only when the key is absent; a key stored with null returns null, which is why
    /// callers wrap it in Or when a present-but-empty value must also take the default.
    /// </summary>
    private static object? G(IDictionary<string, object?> d, string k, object? fallback = null) =>
        d.TryGetValue(k, out var a) ? a : fallback;
    private static bool B(object? v) => PyText.Truthy(v);
    private static string S(object? v) => PyText.Str(v);
    /// <summary>
    /// Null becomes the empty string; any other value is rendered by PyText.Str and then trimmed.
    /// </summary>
    private static string C(object? v) => v == null ? "" : S(v).Trim();
    /// <summary>
    /// Any value that PyText.Truthy rejects is replaced by the fallback, so callers treat null,
    /// empty and false-like values as missing.
    /// </summary>
    private static object? Or(object? v, object? fallback) => B(v) ? v : fallback;
    /// <summary>
    /// Falsy input gives 0. Strings are parsed as invariant integers after trimming, so " 12 "
    /// gives 12 while "12.5" throws. Floating and decimal values are truncated toward zero (3.9
    /// gives 3). Everything else goes through Convert.ToInt64, which throws on values it cannot
    /// convert.
    /// </summary>
    private static long I(object? v)
    {
        if (!B(v))
            return 0;
        if (v is string s)
            return long.Parse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        return v is float or double or decimal
            ? (long)Convert.ToDouble(v, CultureInfo.InvariantCulture)
            : Convert.ToInt64(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Swallows any exception from I, so unparsable text such as "abc" yields the fallback instead
    /// of aborting a normalization.
    /// </summary>
    private static long SafeI(object? v, long fallback = 0)
    {
        try { return I(v); }
        catch { return fallback; }
    }

    private static double N(object? v) => Convert.ToDouble(v, CultureInfo.InvariantCulture);

    /// <summary>
    /// Strings are excluded so a text value is not split into characters; null and other
    /// non-enumerables give an empty list.
    /// </summary>
    private static List<object?> L(object? v) =>
        v is System.Collections.IEnumerable e and not string ? e.Cast<object?>().ToList() : [];

    /// <summary>
    /// Items that are not string-keyed dictionaries are silently dropped, so callers never see
    /// malformed rows.
    /// </summary>
    private static List<IDictionary<string, object?>> R(object? v) =>
        L(v).OfType<IDictionary<string, object?>>().ToList();

    /// <summary>
    /// Ranks severities as error, warning, info. A severity outside that list gets IndexOf -1 and
    /// sorts before errors. Ties break on rule_id (ordinal) and then numerically on element_id.
    /// </summary>
    private static List<Dictionary<string, object?>> Sorted(List<Dictionary<string, object?>> findings) =>
        [.. findings.OrderBy(f => Array.IndexOf(new[] { "error", "warning", "info" }, S(f["severity"])))
            .ThenBy(f => S(f["rule_id"]), StringComparer.Ordinal).ThenBy(f => I(f["element_id"]))];

    /// <summary>
    /// element_ids starts as a one-element array; AuditOptions overwrites it when a finding
    /// involves two elements.
    /// </summary>
    private static Dictionary<string, object?> Finding(
        string code, string severity, long id, string category, string message) => new()
        {
            ["rule_id"] = code, ["severity"] = severity, ["element_id"] = id,
            ["element_ids"] = new[] { id }, ["category"] = category, ["message"] = message,
        };

    public static Dictionary<string, object?> AuditCad(IEnumerable<object?>? input = null, IEnumerable<object?>? sheetPlacedViewIds = null)
    {
        // A null input is treated as an empty list.
        var rows = (input ?? []).ToList();
        // Null and non-positive view ids are dropped, so an owner_view_id defaulting to 0 can
        // never match a sheet-placed view.
        var sheetSet = new HashSet<long>((sheetPlacedViewIds ?? [])
            .Where(v => v != null && I(v) > 0).Select(I));
        var findings = new List<Dictionary<string, object?>>();
        var unpinned = new List<long>();
        var embedded = new List<long>();
        int embeddedCount = 0, unpinnedCount = 0, sheetCadCount = 0;
        // Non-dictionary entries are skipped here but still counted in total_cad_instances,
        // because that metric uses rows.Count.
        foreach (var r in R(rows))
        {
            // A missing id becomes 0. Findings are still emitted for such rows, but the id is kept
            // out of the id lists below.
            long id = I(G(r, "element_id", 0)), owner = I(G(r, "owner_view_id", 0));
            string name = S(Or(G(r, "name", null), "CAD Import")).Trim();
            string ownerName = C(G(r, "owner_view_name", null));
            // Missing is_linked and is_pinned flags default to false, so a bare row counts as both
            // embedded and unpinned; one instance can yield up to three findings.
            if (!B(G(r, "is_linked", false)))
            {
                embeddedCount++;
                if (id > 0) embedded.Add(id);
                findings.Add(Finding("CAD_UNLINKED_EMBEDDED_IMPORT", "error", id, "CAD Imports",
                    $"CAD ImportInstance #{id} ('{name}') is imported/embedded instead of linked (IsLinked=False)."));
            }
            if (!B(G(r, "is_pinned", false)))
            {
                unpinnedCount++;
                if (id > 0) unpinned.Add(id);
                findings.Add(Finding("CAD_INSTANCE_UNPINNED", "warning", id, "CAD Imports", $"CAD instance #{id} ('{name}') is unpinned."));
            }
            // Needs both the view_specific flag and an owner view present in the sheet-placed id
            // set.
            if (B(G(r, "view_specific", false)) && sheetSet.Contains(owner))
            {
                sheetCadCount++;
                var f = Finding("CAD_VIEW_SPECIFIC_ON_SHEET_VIEW", "warning", id, "CAD Imports",
                    $"View-specific CAD instance #{id} ('{name}') is visible in sheet-placed view '{(ownerName.Length == 0 ? "View" : ownerName)}' (#{owner}).");
                f["owner_view_id"] = owner;
                findings.Add(f);
            }
        }
        // Example: 2 embedded, 3 unpinned and 1 sheet-view instance give 100 − 30 − 18 − 5 = 47;
        // the result is clamped at 0.
        double score = Math.Max(0, PyText.Round(100 - embeddedCount * 15 - unpinnedCount * 6 - sheetCadCount * 5, 1));
        return new Dictionary<string, object?>
        {
            ["status"] = findings.Count == 0 ? "healthy" : embeddedCount > 0 ? "critical" : "Needs Attention",
            ["score"] = score,
            ["metrics"] = new Dictionary<string, object?>
            {
                ["total_cad_instances"] = rows.Count, ["embedded_import_count"] = embeddedCount,
                ["unpinned_cad_count"] = unpinnedCount, ["sheet_view_cad_count"] = sheetCadCount,
                ["finding_count"] = findings.Count,
            },
            ["unpinned_cad_ids"] = unpinned.Distinct().OrderBy(v => v).ToList(),
            ["embedded_import_ids"] = embedded.Distinct().OrderBy(v => v).ToList(),
            ["findings"] = Sorted(findings),
        };
    }

    public static Dictionary<string, object?> CadExtents(
        IEnumerable<object?>? input = null, long maxLayers = 80, double maxExtentM = 32000.0)
    {
        var rows = (input ?? []).ToList();
        // A zero limit means the default of 80, and any limit is raised to at least 10; for
        // example 5 or −3 both become 10.
        long lmax = Math.Max(10, maxLayers == 0 ? 80 : maxLayers);
        // The same rule applies here: 0 means 32000, and the floor is 500.
        double emax = Math.Max(500, maxExtentM == 0 ? 32000.0 : maxExtentM);
        var flagged = new List<Dictionary<string, object?>>();
        // An index loop is used because a row without element_id is identified by its one-based
        // position; skipped non-dictionary rows still count toward evaluated_count.
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i] is not IDictionary<string, object?> row)
                continue;
            // The id keeps whatever type it had in the input; it is not converted to a number.
            var id = Or(G(row, "element_id", null), i + 1);
            long layers = I(G(row, "layer_count", 0));
            // A missing, null or zero extent is replaced by 100.0, which stays under any allowed
            // limit.
            double extent = N(Or(G(row, "bounding_extent_m", 100.0), 100.0));
            // Limits are strict: with the defaults, 80 layers passes and 81 is flagged.
            if (layers > lmax || extent > emax)
            {
                flagged.Add(new Dictionary<string, object?>
                {
                    ["element_id"] = id, ["name"] = S(Or(G(row, "name", null), "Drawing_" + S(id) + ".dwg")),
                    ["layer_count"] = layers, ["bounding_extent_m"] = extent,
                    ["excess_layers"] = layers > lmax, ["exceeds_20_mile_extent"] = extent > emax,
                });
            }
        }
        return new Dictionary<string, object?>
        {
            ["evaluated_count"] = rows.Count, ["flagged_count"] = flagged.Count,
            ["flagged_cad_instances"] = flagged,
        };
    }

    public static Dictionary<string, object?> AuditOptions(
        IEnumerable<object?>? optionSets = null, IEnumerable<object?>? options = null, IEnumerable<object?>? views = null)
    {
        var sets = (optionSets ?? []).ToList();
        var optionRows = (options ?? []).ToList();
        var viewRows = (views ?? []).ToList();
        var findings = new List<Dictionary<string, object?>>();
        int singleSets = 0, emptyOptions = 0, sheetSecondary = 0;
        foreach (var r in R(sets))
        {
            long id = I(G(r, "set_id", 0)); string name = S(Or(G(r, "name", null), "Option Set")).Trim();
            // Only a count of exactly 1 is flagged; a missing count or a count of 0 is not.
            if (I(G(r, "option_count", 0)) == 1)
            {
                singleSets++;
                findings.Add(Finding("DESIGN_OPTION_SET_SINGLE_OPTION", "warning", id, "Design Option Sets",
                    $"Design Option Set #{id} ('{name}') contains only 1 option; accept primary into Main Model."));
            }
        }
        foreach (var r in R(optionRows))
        {
            long id = I(G(r, "option_id", 0)); string name = S(Or(G(r, "name", null), "Design Option")).Trim();
            bool primary = B(G(r, "is_primary", false));
            // A missing element_count reads as 0, so the option is reported as empty. The severity
            // is raised to error when the option is primary.
            if (I(G(r, "element_count", 0)) <= 0)
            {
                emptyOptions++;
                var f = Finding("DESIGN_OPTION_EMPTY", primary ? "error" : "warning", id, "Design Options",
                    $"Design Option #{id} ('{name}', primary={S(primary)}) contains 0 elements.");
                f["is_primary"] = primary;
                findings.Add(f);
            }
        }
        foreach (var r in R(viewRows))
        {
            long viewId = I(G(r, "view_id", 0)); long locked = I(G(r, "locked_option_id", 0));
            string viewName = S(Or(G(r, "name", null), "View")).Trim(); string lockedName = C(G(r, "locked_option_name", null));
            // locked_option_is_primary defaults to true, so a view without that flag is never
            // reported. The view must also be on a sheet and have a positive locked option id.
            if (B(G(r, "is_placed_on_sheet", false)) && locked > 0 && !B(G(r, "locked_option_is_primary", true)))
            {
                sheetSecondary++;
                var f = Finding("DESIGN_OPTION_SHEET_VIEW_SECONDARY", "error", viewId, "Views",
                    $"Sheet-placed view '{viewName}' (#{viewId}) is locked to secondary Design Option '{(lockedName.Length == 0 ? "Secondary" : lockedName)}' (#{locked}).");
                // Replaces the single-id array from Finding so the finding points at both the view
                // and the option.
                f["element_ids"] = new[] { viewId, locked };
                findings.Add(f);
            }
        }
        // Example: 1 sheet-secondary view, 2 empty options and 1 single-option set give 100 − 15 −
        // 16 − 6 = 63.
        double score = Math.Max(0, PyText.Round(100 - sheetSecondary * 15 - emptyOptions * 8 - singleSets * 6, 1));
        return new Dictionary<string, object?>
        {
            ["status"] = findings.Count == 0 ? "healthy" : sheetSecondary > 0 ? "critical" : "Needs Attention",
            ["score"] = score,
            ["metrics"] = new Dictionary<string, object?>
            {
                ["option_set_count"] = sets.Count, ["design_option_count"] = optionRows.Count,
                ["single_option_set_count"] = singleSets, ["empty_option_count"] = emptyOptions,
                ["secondary_sheet_view_count"] = sheetSecondary, ["finding_count"] = findings.Count,
            },
            ["findings"] = Sorted(findings),
        };
    }

    public static Dictionary<string, object?> CompareOptionCosts(IEnumerable<object?>? records = null)
    {
        var grouped = new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.Ordinal);
        foreach (var r in R(records ?? []))
        {
            // Records without an option set are grouped under "Main Set".
            string set = S(Or(G(r, "option_set", null), "Main Set"));
            double area = N(Or(G(r, "floor_area_m2", null), 0.0)); double wall = N(Or(G(r, "wall_area_m2", null), 0.0));
            // The area-based estimate is used only when the key is absent. Example: 100 m² floor
            // and 50 m² wall give 85000 + 7000 = 92000. A present but falsy cost becomes 0.0
            // through Or, not the estimate.
            double cost = N(Or(G(r, "estimated_cost_usd", area * 850.0 + wall * 140.0), 0.0));
            // Creates the group list the first time a set name is seen.
            if (!grouped.TryGetValue(set, out var rows)) grouped[set] = rows = [];
            rows.Add(new Dictionary<string, object?>
            {
                ["option_name"] = S(Or(G(r, "option_name", null), "Option 1")), ["is_primary"] = B(G(r, "is_primary", false)),
                ["floor_area_m2"] = PyText.Round(area, 2), ["wall_area_m2"] = PyText.Round(wall, 2),
                ["estimated_cost_usd"] = PyText.Round(cost, 2),
            });
        }
        // Sets are emitted in ordinal name order.
        var comparisons = grouped.OrderBy(k => k.Key, StringComparer.Ordinal).Select(g =>
        {
            // Costs are ranked on the values already rounded to two decimals. OrderBy is stable,
            // so tied options keep their input order.
            var ranked = g.Value.OrderBy(r => N(r["estimated_cost_usd"])).ToList();
            // ranked[0] always exists because a group is only created when a record is added to
            // it.
            return new Dictionary<string, object?> { ["option_set"] = g.Key, ["option_count"] = ranked.Count, ["lowest_cost_option"] = ranked[0]["option_name"], ["options"] = ranked };
        }).ToList();
        return new Dictionary<string, object?> { ["option_set_count"] = comparisons.Count, ["comparisons"] = comparisons };
    }

    /// <summary>
    /// Bad ids become 0 through SafeI. The sequence is forced to at least 1, so a missing value or
    /// −3 both yield 1.
    /// </summary>
    public static Dictionary<string, object?> NormalizeRevision(IDictionary<string, object?> r) => new()
    {
        ["revision_id"] = SafeI(G(r, "revision_id", null), 0),
        ["sequence_number"] = Math.Max(1, SafeI(Or(G(r, "sequence_number", null), 1), 1)),
        ["description"] = C(G(r, "description", null)), ["revision_date"] = C(G(r, "revision_date", null)),
        ["issued"] = B(G(r, "issued", false)), ["issued_to"] = C(G(r, "issued_to", null)), ["issued_by"] = C(G(r, "issued_by", null)),
    };

    /// <summary>
    /// Text fields are trimmed to empty strings and missing flags become false, which matches the
    /// defaults AuditRevisions reads.
    /// </summary>
    public static Dictionary<string, object?> NormalizeCloud(IDictionary<string, object?> r) => new()
    {
        ["cloud_id"] = SafeI(G(r, "cloud_id", null), 0), ["revision_id"] = SafeI(G(r, "revision_id", null), 0),
        ["owner_view_id"] = SafeI(G(r, "owner_view_id", null), 0), ["owner_view_name"] = C(G(r, "owner_view_name", null)),
        ["is_on_sheet"] = B(G(r, "is_on_sheet", false)), ["comments"] = C(G(r, "comments", null)), ["mark"] = C(G(r, "mark", null)),
        ["revision_issued"] = B(G(r, "revision_issued", false)),
    };

    public static Dictionary<string, object?> AuditRevisions(IEnumerable<IDictionary<string, object?>> revisions, IEnumerable<IDictionary<string, object?>>? clouds = null)
    {
        // A row that already has sequence_number is taken as normalized and passed through
        // unchanged; all other rows are normalized first.
        var rev = (revisions ?? []).Select(r => r.ContainsKey("sequence_number") ? r : NormalizeRevision(r)).ToList();
        // For clouds, the revision_issued key plays the same role.
        var cb = (clouds ?? []).Select(r => r.ContainsKey("revision_issued") ? r : NormalizeCloud(r)).ToList();
        var findings = new List<Dictionary<string, object?>>();
        var incomplete = new List<long>();
        var noSheet = new List<long>();
        var noComment = new List<long>();
        var issuedCloud = new List<long>();
        // Maps revision id to its issued flag; if an id appears twice, the later row wins.
        var statuses = new Dictionary<long, bool>();
        foreach (var r in rev)
        {
            long id = SafeI(G(r, "revision_id", null), 0); long seq = I(Or(G(r, "sequence_number", null), 1));
            bool issued = B(G(r, "issued", false)); statuses[id] = issued;
            // A revision is incomplete if it lacks a description or a date, or if it is issued
            // without an issued_to value. Issued revisions get high severity.
            if (C(G(r, "description", null)).Length == 0 || C(G(r, "revision_date", null)).Length == 0 || (issued && C(G(r, "issued_to", null)).Length == 0))
            {
                incomplete.Add(id);
                findings.Add(new Dictionary<string, object?>
                {
                    ["issue_type"] = "INCOMPLETE_REVISION_SEQUENCE_METADATA", ["severity"] = issued ? "high" : "medium",
                    ["element_id"] = id, ["sequence_number"] = seq,
                    ["description"] = $"Revision sequence #{seq} (ID {id}) is missing Description, Date, or Issued-To metadata.",
                    ["recommendation"] = "Complete Revision Description, Revision Date, and Issued To fields in Sheet Issues/Revisions.",
                });
            }
        }
        foreach (var r in cb)
        {
            long id = I(G(r, "cloud_id", null)); long rid = I(G(r, "revision_id", null));
            // Uses the owner view name when it is truthy; otherwise it builds "View-" plus the
            // owner id, or "View-0".
            var owner = Or(G(r, "owner_view_name", null), "View-" + S(Or(G(r, "owner_view_id", null), 0)));
            string comments = C(G(r, "comments", null));
            // A cloud counts as issued if it says so itself or its revision is known to be issued;
            // an unknown revision id counts as not issued.
            bool issued = B(G(r, "revision_issued", false)) || (statuses.TryGetValue(rid, out var s) && s);
            if (!B(G(r, "is_on_sheet", false)))
            {
                noSheet.Add(id);
                findings.Add(new Dictionary<string, object?>
                {
                    ["issue_type"] = "UNSHEETED_REVISION_CLOUD", ["severity"] = "high", ["element_id"] = id, ["owner_view_name"] = owner,
                    ["description"] = $"Revision cloud #{id} in view '{S(owner)}' is not placed on any deliverable sheet.",
                    ["recommendation"] = "Place the view onto its target sheet or move the revision cloud to the sheet so the revision table updates.",
                });
            }
            if (comments.Length == 0)
            {
                noComment.Add(id);
                findings.Add(new Dictionary<string, object?>
                {
                    ["issue_type"] = "MISSING_REVISION_CLOUD_COMMENT", ["severity"] = "low", ["element_id"] = id, ["owner_view_name"] = owner,
                    ["description"] = $"Revision cloud #{id} in '{S(owner)}' has no Comments narrative explaining the scope change.",
                    ["recommendation"] = "Populate the Revision Cloud Comments parameter for transmittal delta logs.",
                });
            }
            // An issued cloud without comments is reported twice: once as a missing comment and
            // once here.
            if (issued && comments.Length == 0)
            {
                issuedCloud.Add(id);
                findings.Add(new Dictionary<string, object?>
                {
                    ["issue_type"] = "CLOUD_ON_ISSUED_REVISION", ["severity"] = "medium", ["element_id"] = id, ["revision_id"] = rid,
                    ["description"] = $"Revision cloud #{id} belongs to already-issued revision #{rid} without narrative sign-off.",
                    ["recommendation"] = "Reassign new clouds to the current active revision sequence or document the addendum comment.",
                });
            }
        }
        // High findings cost 8, medium 4, and any other severity 1.5.
        double penalty = findings.Sum(f => S(f["severity"]) == "high" ? 8.0 : S(f["severity"]) == "medium" ? 4.0 : 1.5);
        // The penalty is spread over one unit per four items, with at least one unit. Example: 8
        // revisions and 12 clouds make 5 units; 2 high and 3 low findings make 20.5, so 20.5 / 5 =
        // 4.1 and the score is 95.9.
        double score = PyText.Round(Math.Max(0, 100 - penalty / Math.Max(1.0, (rev.Count + cb.Count) / 4.0)), 1);
        // The grade and status share thresholds at 90, 75 and 60; for example, 95.9 gives A and
        // "healthy".
        string grade = score >= 90 ? "A" : score >= 75 ? "B" : score >= 60 ? "C" : "D";
        string status = score >= 90 ? "healthy" : score >= 75 ? "good" : score >= 60 ? "needs_attention" : "critical";
        return new Dictionary<string, object?>
        {
            ["total_revisions"] = rev.Count, ["total_clouds"] = cb.Count, ["finding_count"] = findings.Count,
            ["incomplete_revision_count"] = incomplete.Count, ["unsheeted_cloud_count"] = noSheet.Count,
            ["missing_comment_cloud_count"] = noComment.Count, ["issued_revision_cloud_count"] = issuedCloud.Count,
            ["incomplete_revision_ids"] = incomplete.Distinct().OrderBy(i => i).ToList(),
            ["unsheeted_cloud_ids"] = noSheet.Distinct().OrderBy(i => i).ToList(),
            ["missing_comment_cloud_ids"] = noComment.Distinct().OrderBy(i => i).ToList(),
            ["issued_revision_cloud_ids"] = issuedCloud.Distinct().OrderBy(i => i).ToList(),
            ["health_score"] = score, ["grade"] = grade, ["status"] = status,
            ["findings"] = findings.OrderBy(f => Array.IndexOf(new[] { "critical", "high", "medium", "low" }, S(f["severity"])))
                .ThenBy(f => I(f["element_id"])).ToList(),
        };
    }

    public static Dictionary<string, object?> RevisionNarrative(IEnumerable<object?>? records = null)
    {
        // Per-sheet state is a value tuple whose HashSet and List are shared references, while the
        // Clouds counter lives in the tuple itself.
        var by = new Dictionary<string, (int Clouds, HashSet<string> Seq, List<string> Comments)>(StringComparer.Ordinal);
        foreach (var r in R(records ?? []))
        {
            // Clouds without a sheet number are grouped under "UNSHEETED".
            string sheet = S(Or(G(r, "sheet_number", null), "UNSHEETED")).Trim();
            // Falls back to revision_id and then to "Rev.01".
            string seq = S(Or(G(r, "revision_sequence", null), Or(G(r, "revision_id", null), "Rev.01"))).Trim();
            string comments = C(G(r, "comments", null));
            if (!by.TryGetValue(sheet, out var item)) item = (0, new HashSet<string>(StringComparer.Ordinal), []);
            // These changes apply to a local copy of the tuple; the write-back to by[sheet] below
            // is what keeps the incremented count.
            item.Clouds++; item.Seq.Add(seq);
            // Comments are deduplicated by exact text, and first-seen order is kept for the joined
            // narrative.
            if (comments.Length > 0 && !item.Comments.Contains(comments)) item.Comments.Add(comments);
            by[sheet] = item;
        }
        // Sheets and revision labels are sorted ordinally, so "Rev.10" comes before "Rev.2".
        var sheets = by.OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => new Dictionary<string, object?>
        {
            ["sheet_number"] = g.Key, ["cloud_count"] = g.Value.Clouds,
            ["revisions"] = g.Value.Seq.OrderBy(s => s, StringComparer.Ordinal).ToList(),
            ["combined_narrative"] = (g.Value.Comments.Count > 0 ? string.Join(" | ", g.Value.Comments) : "Açıklama girilmemiş revizyon bulutu"),
        }).ToList();
        return new Dictionary<string, object?> { ["sheet_count"] = sheets.Count, ["sheets"] = sheets };
    }

    /// <summary>
    /// The trimmed, lower-cased name is matched against a fixed list that includes the empty
    /// string. A null or blank name counts as a placeholder, "Draft" matches, and "Draft A" does
    /// not.
    /// </summary>
    public static bool PlaceholderSheetName(object? name) =>
        new[] { "", "unnamed", "tbd", "todo", "draft", "placeholder", "sheet", "adsiz", "taslak" }.Contains(C(name).ToLowerInvariant());

    public static Dictionary<string, object?> EvaluateTransmittal(IDictionary<string, object?> row)
    {
        // A null row is treated as empty, so every field takes its default.
        row ??= new Dictionary<string, object?>();
        var id = G(row, "sheet_id", null); string number = C(G(row, "sheet_number", null)); string name = C(G(row, "sheet_name", null));
        string revision = C(G(row, "current_revision", null)); string date = C(G(row, "issue_date", null));
        string drawn = C(G(row, "drawn_by", null)); string checkedBy = C(G(row, "checked_by", null));
        // A blank number becomes "UNNUMBERED" and a blank revision becomes "-".
        if (number.Length == 0) number = "UNNUMBERED"; if (revision.Length == 0) revision = "-";
        // is_scheduled defaults to true, so a row with no flags and no viewports is reported as an
        // empty scheduled sheet.
        long viewports = I(G(row, "viewport_count", 0)); bool scheduled = B(G(row, "is_scheduled", true));
        bool placeholder = PlaceholderSheetName(name); bool empty = scheduled && viewports == 0;
        var missing = new List<string>();
        // Sentinel values are compared case-insensitively after trimming, so "Author", "TBD" or
        // "-" count as missing.
        if (new[] { "", "author", "tbd", "-" }.Contains(drawn.ToLowerInvariant())) missing.Add("Drawn By");
        if (new[] { "", "checker", "tbd", "-" }.Contains(checkedBy.ToLowerInvariant())) missing.Add("Checked By");
        if (new[] { "", "issue date", "tbd", "-" }.Contains(date.ToLowerInvariant())) missing.Add("Issue Date");
        var issues = new List<string>(); string severity = "OK"; string status = "Ready for Transmittal";
        // Severity precedence: an empty sheet sets High first. A placeholder name sets High only
        // if the severity is not already High, so an empty sheet keeps its status. Missing
        // metadata sets Low only when nothing else applied. Every issue text is still collected.
        if (empty) { issues.Add("Scheduled deliverable sheet has 0 placed viewports"); severity = "High"; status = "Empty Scheduled Sheet"; }
        if (placeholder) { issues.Add("Sheet name '" + (name.Length == 0 ? "Empty" : name) + "' is a placeholder"); if (severity != "High") { severity = "High"; status = "Placeholder Sheet Name"; } }
        if (missing.Count > 0) { issues.Add("Incomplete titleblock metadata (" + string.Join(", ", missing) + ")"); if (severity == "OK") { severity = "Low"; status = "Incomplete Titleblock Metadata"; } }
        // Readiness ignores missing titleblock metadata; only an empty sheet or a placeholder name
        // blocks it.
        return new Dictionary<string, object?>
        {
            ["element_id"] = id, ["sheet_id"] = id, ["sheet_number"] = number, ["sheet_name"] = (name.Length == 0 ? "Unnamed" : name),
            ["current_revision"] = revision, ["issue_date"] = (date.Length == 0 ? "-" : date), ["drawn_by"] = (drawn.Length == 0 ? "-" : drawn),
            ["checked_by"] = (checkedBy.Length == 0 ? "-" : checkedBy), ["viewport_count"] = viewports, ["is_scheduled"] = scheduled,
            ["has_placeholder_name"] = placeholder, ["is_empty_scheduled"] = empty, ["missing_metadata_fields"] = missing,
            ["ready_for_issue"] = (!empty && !placeholder), ["needs_action"] = (issues.Count > 0), ["severity"] = severity, ["status"] = status,
            ["label"] = $"{number} - {(name.Length == 0 ? "Unnamed" : name)} ({S(id)})",
            ["detail"] = (issues.Count > 0 ? string.Join("; ", issues) : "Sheet ready for transmittal."),
        };
    }

    public static Dictionary<string, object?> SummarizeTransmittal(IEnumerable<object?>? records)
    {
        // Non-dictionary records are dropped, and the rest are sorted ordinally by their evaluated
        // sheet number.
        var rows = (records ?? []).OfType<IDictionary<string, object?>>().Select(EvaluateTransmittal).OrderBy(r => S(r["sheet_number"]), StringComparer.Ordinal).ToList();
        // Collects sheet ids of rows whose flag is truthy. Rows without a sheet_id count in
        // total_sheets but in none of these lists.
        List<object?> ids(string key) => rows.Where(r => B(r[key]) && r["sheet_id"] != null).Select(r => r["sheet_id"]).ToList();
        var ready = ids("ready_for_issue"); var empty = ids("is_empty_scheduled"); var placeholder = ids("has_placeholder_name"); var meta = ids("missing_metadata_fields");
        return new Dictionary<string, object?>
        {
            ["total_sheets"] = rows.Count, ["ready_sheet_count"] = ready.Count, ["ready_sheet_ids"] = ready,
            ["empty_scheduled_count"] = empty.Count, ["empty_scheduled_sheet_ids"] = empty,
            ["placeholder_name_count"] = placeholder.Count, ["placeholder_name_sheet_ids"] = placeholder,
            ["incomplete_metadata_count"] = meta.Count, ["incomplete_metadata_sheet_ids"] = meta,
            ["transmittal_readiness_score"] = PyText.Round(Math.Max(0, 100 - empty.Count * 14 - placeholder.Count * 12 - meta.Count * 2), 1),
            ["transmittal_register"] = rows.Select(r => (Dictionary<string, object?>)r.Where(k => new[] { "sheet_id", "sheet_number", "sheet_name", "current_revision", "issue_date", "drawn_by", "checked_by", "viewport_count", "status" }.Contains(k.Key)).ToDictionary(k => k.Key, k => r[k.Key])).ToList(),
            ["findings"] = rows.Where(r => B(r["needs_action"])).ToList(),
        };
    }

    /// <summary>
    /// Finds the single embedded resource whose name ends with the data file name; Single throws if
    /// there are none or several. The file is parsed on every call, so each caller gets its own
    /// objects to mutate.
    /// </summary>
    private static Dictionary<string, object?> Resource()
    {
        Assembly asm = typeof(EnterpriseDeliveryRules).Assembly;
        var name = asm.GetManifestResourceNames().Single(n => n.EndsWith(".EnterpriseDeliveryData.json", StringComparison.Ordinal));
        using Stream stream = asm.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream);
        return (Dictionary<string, object?>)Json.Parse(reader.ReadToEnd(), 128)!;
    }

    public static Dictionary<string, object?> Suitability(IEnumerable<object?>? records = null)
    {
        // valid_codes maps each accepted code to its label.
        var valid = (Dictionary<string, object?>)Resource()["valid_codes"]!;
        var wip = new List<string>();
        var invalid = new List<string>();
        var rows = new List<Dictionary<string, object?>>();
        var items = (records ?? []).ToList();
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] is not IDictionary<string, object?> r)
                continue;
            // The fallback number uses the input position, so the first record without a number is
            // "S-001". Skipped non-dictionary items still advance the position.
            string number = S(Or(G(r, "sheet_number", null), "S-" + (i + 1).ToString("D3", CultureInfo.InvariantCulture)));
            // Reads suitability_code, then cde_status, then "S0", and normalizes the result; for
            // example, " s2 " becomes "S2".
            string code = S(Or(G(r, "suitability_code", null), Or(G(r, "cde_status", null), "S0"))).Trim().ToUpperInvariant();
            bool valCode = valid.ContainsKey(code);
            // An S0 sheet is blocked unless for_external_issue is explicitly falsy, because the
            // flag defaults to true.
            bool blocked = code == "S0" && B(G(r, "for_external_issue", true));
            if (!valCode) invalid.Add(number);
            if (blocked) wip.Add(number);
            rows.Add(new Dictionary<string, object?> { ["sheet_number"] = number, ["suitability_code"] = code, ["suitability_label"] = G(valid, code, "INVALID_CODE"), ["is_valid_code"] = valCode, ["is_wip_blocked"] = blocked });
        }
        // An empty input is reported as ready, since both lists are empty.
        return new Dictionary<string, object?> { ["sheet_count"] = rows.Count, ["wip_blocked_sheets"] = wip, ["invalid_code_sheets"] = invalid, ["ready_for_shared_or_published"] = (wip.Count == 0 && invalid.Count == 0), ["rows"] = rows };
    }

    public static Dictionary<string, object?> TransmittalExport(IDictionary<string, object?> summary)
    {
        summary ??= new Dictionary<string, object?>();
        var csv = new List<string> { "SheetNumber,SheetName,Revision,IssueDate,DrawnBy,CheckedBy,Viewports,Status" };
        // Header values are read with defaults, so an empty summary still renders a score of 100
        // and "0/0" ready sheets.
        var md = new List<string> { "# Drawing Transmittal Register & Readiness Report", "", "- **Transmittal Readiness Score:** `" + S(G(summary, "transmittal_readiness_score", 100.0)) + "/100`", "- **Ready Sheets:** `" + S(G(summary, "ready_sheet_count", 0)) + "/" + S(G(summary, "total_sheets", 0)) + "`", "", "| Sheet Number | Sheet Name | Rev | Issue Date | Drawn By | Checked By | Viewports | Status |", "|---|---|---|---|---|---|---:|---|" };
        foreach (var r in R(G(summary, "transmittal_register", null)))
        {
            string num = S(G(r, "sheet_number", "")); string name = S(G(r, "sheet_name", "")); string rev = S(G(r, "current_revision", "-"));
            string dt = S(G(r, "issue_date", "-")); string drawn = S(G(r, "drawn_by", "-")); string checkd = S(G(r, "checked_by", "-"));
            string vp = S(G(r, "viewport_count", 0)); string status = S(G(r, "status", ""));
            // Commas in name, drawn-by and checked-by are replaced with spaces; other fields are
            // written as they are, without quoting.
            csv.Add(string.Join(",", num, name.Replace(",", " "), rev, dt, drawn.Replace(",", " "), checkd.Replace(",", " "), vp, status));
            md.Add($"| `{num}` | {name} | `{rev}` | {dt} | {drawn} | {checkd} | {vp} | **{status}** |");
        }
        // Both text outputs end with a newline; the JSON is serialized from the whole summary, not
        // only the register.
        return new Dictionary<string, object?> { ["csv"] = string.Join("\n", csv) + "\n", ["markdown"] = string.Join("\n", md) + "\n", ["json"] = Json.Serialize(summary, true, 2, true, false) };
    }

    public static Dictionary<string, object?> TransmittalOutput(IDictionary<string, object?> summary)
    {
        summary ??= new Dictionary<string, object?>();
        // Only the first 40 findings are turned into output items.
        var items = R(G(summary, "findings", null)).Take(40).Select(f =>
        {
            var sid = G(f, "sheet_id", null);
            // Rows without a sheet id get an empty element_ids array.
            return new Dictionary<string, object?> { ["category"] = "Transmittal Readiness (" + S(G(f, "severity", "Medium")) + ")", ["label"] = S(G(f, "label", "Sheet")) + " — " + S(G(f, "status", "Issue")), ["detail"] = G(f, "detail", ""), ["element_ids"] = sid == null ? Array.Empty<object?>() : new[] { sid } };
        }).ToList();
        return new Dictionary<string, object?> { ["title"] = $"Revision & Sheet Transmittal Readiness Audit (Score: {S(G(summary, "transmittal_readiness_score", 100.0))}/100, Ready: {S(G(summary, "ready_sheet_count", 0))}/{S(G(summary, "total_sheets", 0))})", ["items"] = items };
    }

    public static List<Dictionary<string, object?>> Csv(string domain, IDictionary<string, object?> report)
    {
        report ??= new Dictionary<string, object?>();
        // For cad and option, a nested "report" dictionary is unwrapped when present; otherwise
        // the argument itself is used.
        var data = (domain == "cad" || domain == "option") && G(report, "report", null) is IDictionary<string, object?> inner ? inner : report;
        // When findings is falsy, the list is read from "flagged_clouds" for revision and from
        // "violations" for every other domain.
        var findings = L(Or(G(data, "findings", null), G(data, domain == "revision" ? "flagged_clouds" : "violations", null)));
        var rows = new List<Dictionary<string, object?>>();
        // Index is one-based on the position in the list, so skipped non-dictionary entries leave
        // gaps.
        for (int i = 0; i < findings.Count; i++)
        {
            if (findings[i] is not IDictionary<string, object?> f)
                continue;
            // The element id falls back through cloud_id, then revision_id, then 0.
            if (domain == "revision")
                rows.Add(new() { ["element_id"] = I(Or(G(f, "element_id", null), Or(G(f, "cloud_id", null), Or(G(f, "revision_id", null), 0)))), ["category"] = S(Or(G(f, "category", null), "RevisionCloud")), ["status"] = S(Or(G(f, "status", null), Or(G(f, "issue_type", null), "Warning"))), ["detail"] = S(Or(G(f, "detail", null), Or(G(f, "owner_view_name", null), ""))) });
            else if (domain == "transmittal")
                rows.Add(new() { ["Index"] = i + 1, ["SheetId"] = G(f, "sheet_id", ""), ["Label"] = S(Or(G(f, "label", null), "Sheet")), ["Status"] = S(Or(G(f, "status", null), "Issue")), ["Severity"] = S(Or(G(f, "severity", null), "Medium")), ["Detail"] = S(Or(G(f, "detail", null), "")) });
            else { var map = new Dictionary<string, object?> { ["Index"] = i + 1, ["ElementId"] = domain == "cad" ? G(f, "element_id", "") : G(f, "option_id", G(f, "view_id", G(f, "set_id", ""))), ["Status"] = S(Or(G(f, "status", null), Or(G(f, "severity", null), "WARNING"))), ["Detail"] = S(Or(G(f, "detail", null), Or(G(f, "description", null), ""))) }; if (domain == "cad") map["Name"] = S(Or(G(f, "name", null), Or(G(f, "label", null), "CAD Import"))); else map["Domain"] = S(Or(G(f, "category", null), "DesignOption")); rows.Add(map); }
        }
        // A cad report with no finding rows gets one row per unpinned id instead.
        if (rows.Count == 0 && domain == "cad") foreach (var id in L(G(data, "unpinned_cad_ids", null))) rows.Add(new() { ["Index"] = rows.Count + 1, ["ElementId"] = id, ["Name"] = "ImportInstance", ["Status"] = "UNPINNED", ["Detail"] = "Unpinned CAD ImportInstance" });
        // Any non-revision domain still without rows gets the placeholder row stored under
        // empty_csv for that domain; the revision domain may return an empty list.
        if (rows.Count == 0 && domain != "revision") rows.Add((Dictionary<string, object?>)((Dictionary<string, object?>)Resource()["empty_csv"]!)[domain]!);
        return rows;
    }

    public static Dictionary<string, object?> ReportSpec(string domain, IDictionary<string, object?> report)
    {
        report ??= new Dictionary<string, object?>();
        var data = (domain == "cad" || domain == "option") && G(report, "report", null) is IDictionary<string, object?> inner ? inner : report;
        // The template comes from a freshly parsed resource, so the in-place edits below never
        // leak into later calls.
        var spec = (Dictionary<string, object?>)((Dictionary<string, object?>)Resource()["reports"]!)[domain]!;
        // Csv receives the unwrapped report and unwraps it itself.
        var rows = Csv(domain, report);
        var kpis = R(spec["kpis"]);
        if (domain == "revision")
        {
            // The score tries readiness_score, then health_score, then 100. ?? only skips null, so
            // a stored 0 stays 0, unlike the Or-based defaults.
            double score = N(G(data, "readiness_score", null) ?? G(data, "health_score", null) ?? 100.0);
            kpis[0]["value"] = score.ToString("F1", CultureInfo.InvariantCulture) + "/100"; kpis[1]["value"] = rows.Count.ToString(CultureInfo.InvariantCulture);
            // The revision template carries its rows at top level rather than in a section.
            spec["rows"] = rows; return spec;
        }
        // Transmittal reads transmittal_readiness_score. Other domains read readiness_score, then
        // cad_hygiene_score or design_option_score.
        double sc = N(G(data, domain == "transmittal" ? "transmittal_readiness_score" : "readiness_score", null) ?? (domain == "cad" ? G(data, "cad_hygiene_score", null) : domain == "option" ? G(data, "design_option_score", null) : null) ?? 100.0);
        // The template must supply at least four KPIs here. Tones switch to "warn" when any
        // findings exist or the score is below 80.
        if (domain == "transmittal")
        { kpis[0]["value"] = I(G(data, "total_sheets", 0)); kpis[1]["value"] = I(G(data, "ready_sheet_count", 0)); kpis[2]["value"] = L(G(data, "findings", null)).Count; kpis[2]["tone"] = B(G(data, "findings", null)) ? "warn" : "good"; kpis[3]["value"] = sc.ToString("F1", CultureInfo.InvariantCulture) + "/100"; kpis[3]["tone"] = sc >= 80 ? "good" : "warn"; }
        else { kpis[0]["value"] = sc.ToString("F1", CultureInfo.InvariantCulture) + "/100"; kpis[0]["tone"] = sc >= 80 ? "good" : "warn"; if (domain == "cad") { int u = L(G(data, "unpinned_cad_ids", null)).Count; kpis[1]["value"] = u; kpis[1]["tone"] = u > 0 ? "warn" : "good"; kpis[2]["value"] = rows.Count; } else kpis[1]["value"] = rows.Count; }
        // Only the first section is filled: its {count} placeholder gets the row count and it
        // receives the rows.
        var section = R(spec["sections"])[0]; section["title"] = S(section["title"]).Replace("{count}", rows.Count.ToString(CultureInfo.InvariantCulture)); section["rows"] = rows;
        return spec;
    }

    public static Dictionary<string, object?> RenderHtml(string domain, IDictionary<string, object?>? report)
    {
        // A null report is passed through; ReportSpec replaces it with an empty dictionary.
        var spec = ReportSpec(domain, report!);
        string html;
        if (domain == "revision")
        {
            // Each revision column entry is a two-item list of key and label, turned into a column
            // dictionary.
            var cols = L(spec["columns"]).Select(raw =>
            {
                var parts = L(raw);
                return new Dictionary<string, object?> { ["key"] = parts[0], ["label"] = parts[1] };
            }).ToList();
            // The revision report is rendered as one section built from the top-level title,
            // subtitle, columns and rows.
            html = HtmlReportBuilder.BuildExecutiveHtmlReport(S(spec["title"]), S(spec["subtitle"]), L(spec["kpis"]),
                new[] { new Dictionary<string, object?> { ["title"] = spec["title"], ["subtitle"] = spec["subtitle"], ["columns"] = cols, ["rows"] = spec["rows"] } }, "VELTAVEX BIM", null);
        }
        else
            html = HtmlReportBuilder.BuildExecutiveHtmlReport(S(spec["tool_title"]), S(spec["subtitle"]), L(spec["kpis"]), L(spec["sections"]), S(spec["badge_text"]), null);
        // row_count comes from a second Csv call on the same report, so it matches the rows
        // ReportSpec inserted.
        return new Dictionary<string, object?> { ["html"] = html, ["output_path"] = null, ["row_count"] = Csv(domain, report!).Count };
    }
}
