using System.Collections;
using System.Globalization;
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.LineLength;

/// <summary>A point of a measured line, in model feet.</summary>
public sealed record LinePoint3D(double X, double Y, double Z);

/// <summary>One measured line: its id, length (ft), level and geometry for chain grouping.</summary>
public sealed class MeasuredLineSegment
{
    public long Id { get; set; }
    public double Length { get; set; }
    public string Level { get; set; } = "Unassigned";
    public long LevelId { get; set; } = -1L;
    public LinePoint3D? StartPt { get; set; }
    public LinePoint3D? EndPt { get; set; }
    public List<LinePoint3D> TessPts { get; set; } = new();
    public bool IsBound { get; set; }
    public string Kind { get; set; } = "ModelLine";
    public long OwnerViewId { get; set; } = -1L;
}

/// <summary>Totals of one line style.</summary>
public sealed class LineStyleBucket
{
    public int Count { get; set; }
    public double TotalLength { get; set; }
    public List<MeasuredLineSegment> Lines { get; set; } = new();
}

/// <summary>
/// The pure core of Line Length: chain grouping, unit formatting, report rows, payload and HTML.
/// No Revit API; LineLengthService and LineLengthStudio wrap it.
/// </summary>
public static class LineLengthMath
{
    /// <summary>Curve data read from a Revit curve element.</summary>
    public sealed class CurveGeometryData
    {
        public bool IsBound { get; set; }
        public (double X, double Y, double Z)? StartPt { get; set; }
        public (double X, double Y, double Z)? EndPt { get; set; }
        public List<(double X, double Y, double Z)> CurvePts { get; set; } = new();
        public bool IsViewSpecific { get; set; }
        public long? OwnerViewId { get; set; }
    }

    private static readonly string[] GroupModes = { "style_level_chain", "style_level", "style_chain", "style" };

    private static string NormalizeGroupMode(string? groupMode)
    {
        string mode = (groupMode ?? string.Empty).Trim().ToLowerInvariant();
        if (mode == "chain") mode = "style_chain";
        if (mode == "style_only") mode = "style";
        // "chain" and "style_only" are aliases. Null, blank or unknown modes fall back to the full
        // style_level_chain grouping.
        return GroupModes.Contains(mode) ? mode : "style_level_chain";
    }

    /// <summary>
    /// Groups the measured lines by style (and level when the mode names it), then splits each group
    /// into connected chains (when the mode names them): two lines join when an end of one lies within
    /// the tolerance of an end of the other, or, with T-junctions, of any point of the other's polyline.
    /// </summary>
    public static Dictionary<string, object?> GroupLinesByStyleLevelAndChain(
        object? results, string groupMode = "style_level_chain", double toleranceMm = 5.0, bool includeTJunctions = true)
    {
        string mode = NormalizeGroupMode(groupMode);
        // These substring checks rely on the mode names above, e.g. "style_level" sets byLevel
        // only.
        bool byLevel = mode.Contains("level");
        bool byChain = mode.Contains("chain");
        // There are 304.8 mm in a foot, so the default 5 mm becomes about 0.0164 ft. A negative
        // tolerance is clamped to 0, so only exactly coincident points join.
        double tolFt = Math.Max(0.0, toleranceMm) / 304.8;
        var groups = new List<Dictionary<string, object?>>();
        int multi = 0, single = 0;
        foreach (var (style, bucket) in Buckets(results).OrderBy(b => b.Key, StringComparer.Ordinal))
        {
            // Without level grouping every line gets key 0, giving a single group. Groups are
            // keyed by LevelId but sorted by the level label of their first line.
            var byKey = bucket.Lines.GroupBy(l => byLevel ? l.LevelId : 0L).OrderBy(g => g.First().Level, StringComparer.OrdinalIgnoreCase);
            foreach (var levelGroup in byKey)
            {
                var lines = levelGroup.ToList();
                var parts = byChain ? Chains(lines, tolFt, includeTJunctions) : new List<List<MeasuredLineSegment>> { lines };
                // Within a style/level group, chains are listed longest total length first.
                foreach (var part in parts.OrderByDescending(p => p.Sum(l => l.Length)))
                {
                    string topology = "-";
                    if (byChain)
                    {
                        if (part.Count > 1) { multi++; topology = $"Chain ({part.Count})"; }
                        else { single++; topology = "Single"; }
                    }
                    groups.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["style_name"] = style,
                        ["level_label"] = byLevel ? part[0].Level : "-",
                        ["level_id"] = byLevel ? part[0].LevelId : -1L,
                        ["topology_label"] = topology,
                        ["count"] = part.Count,
                        ["total_length_ft"] = part.Sum(l => l.Length),
                        ["ids"] = part.Select(l => l.Id).ToList(),
                    });
                }
            }
        }
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["group_mode"] = mode,
            ["groups"] = groups,
            ["total_groups"] = groups.Count,
            ["multi_segment_chains"] = multi,
            ["isolated_single_lines"] = single,
        };
    }

    private static List<List<MeasuredLineSegment>> Chains(List<MeasuredLineSegment> lines, double tolFt, bool includeTJunctions)
    {
        int n = lines.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        // Path halving: each step re-points a node to its grandparent, so later lookups get
        // shorter. Roots are only merged, never split.
        int Root(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
                if (Root(i) != Root(j) && (Touch(lines[i], lines[j], tolFt, includeTJunctions) || Touch(lines[j], lines[i], tolFt, includeTJunctions)))
                    parent[Root(i)] = Root(j);
        // Lines are grouped by their final root. GroupBy keeps first-seen order, so each chain
        // lists its lines in input order.
        return Enumerable.Range(0, n).GroupBy(Root).Select(g => g.Select(i => lines[i]).ToList()).ToList();
    }

    // An end of a touches an end of b, or (T-junction) any segment of b's polyline.
    private static bool Touch(MeasuredLineSegment a, MeasuredLineSegment b, double tolFt, bool includeTJunctions)
    {
        // Null endpoints are skipped. A line with no ends can never touch anything.
        var ends = new[] { a.StartPt, a.EndPt }.Where(p => p is not null).Select(p => p!).ToList();
        var bEnds = new[] { b.StartPt, b.EndPt }.Where(p => p is not null).Select(p => p!).ToList();
        if (ends.Any(p => bEnds.Any(q => Distance(p, q) <= tolFt))) return true;
        if (!includeTJunctions) return false;
        // With fewer than two tessellation points, b's own ends stand in as a straight polyline.
        // If b has no ends either, the loop does not run and the lines do not touch.
        var poly = b.TessPts.Count >= 2 ? b.TessPts : bEnds;
        for (int k = 0; k + 1 < poly.Count; k++)
            if (ends.Any(p => SegmentDistance(p, poly[k], poly[k + 1]) <= tolFt)) return true;
        return false;
    }

    private static double Distance(LinePoint3D p, LinePoint3D q) =>
        Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y) + (p.Z - q.Z) * (p.Z - q.Z));

    private static double SegmentDistance(LinePoint3D p, LinePoint3D a, LinePoint3D b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
        double len2 = dx * dx + dy * dy + dz * dz;
        // t is the projection of p onto the segment, clamped to [0,1] so the nearest point stays
        // between a and b. A zero-length segment gives t = 0, the distance to a.
        double t = len2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy + (p.Z - a.Z) * dz) / len2));
        return Distance(p, new LinePoint3D(a.X + t * dx, a.Y + t * dy, a.Z + t * dz));
    }

    /// <summary>
    /// Any input other than a sequence of style buckets yields nothing. The reports then hold only
    /// their totals and never throw here.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, LineStyleBucket>> Buckets(object? results) =>
        results is IEnumerable<KeyValuePair<string, LineStyleBucket>> buckets ? buckets : Enumerable.Empty<KeyValuePair<string, LineStyleBucket>>();

    /// <summary>Formats feet in the chosen unit ("m", "cm", "mm", "ft"); "project" uses the given formatter.</summary>
    public static string FormatLineLengthInUnit(double lengthFt, string? unitMode, Func<double, string>? formatProject = null)
    {
        var inv = CultureInfo.InvariantCulture;
        switch ((unitMode ?? "project").Trim().ToLowerInvariant())
        {
            // Invariant N formats use a comma thousands separator, e.g. 3280.84 ft gives "1,000.00
            // m".
            case "m": return (lengthFt * 0.3048).ToString("N2", inv) + " m";
            case "cm": return (lengthFt * 30.48).ToString("N1", inv) + " cm";
            case "mm": return (lengthFt * 304.8).ToString("N0", inv) + " mm";
            case "ft": return lengthFt.ToString("N2", inv) + " ft";
            // "project" and any unknown unit use the formatter. Without one they fall back to
            // feet.
            default: return formatProject is null ? lengthFt.ToString("N2", inv) + " ft" : formatProject(lengthFt);
        }
    }

    /// <summary>Number of rolls of the given length covering the net metres plus the waste percentage.</summary>
    public static int CalculateStandardRolls(double netMeters, double wastePct = 5.0, double rollLengthM = 50.0)
    {
        if (netMeters <= 0 || rollLengthM <= 0) return 0;
        // Example: 40 m net with 5 % waste is 42 m, 42 / 50 = 0.84, so 1 roll. The 1e-9 stops a
        // result such as 2.0000000001 from rounding up to 3 when the need is exactly 2 rolls.
        // Negative waste counts as 0.
        return (int)Math.Ceiling(netMeters * (1.0 + Math.Max(0.0, wastePct) / 100.0) / rollLengthM - 1e-9);
    }

    /// <summary>Per-style export report (headers, rows, sheet_name) with a closing total row.</summary>
    public static Dictionary<string, object?> LineReport(object? results, double totalLength, int lineCount, Func<double, string> formatLength)
    {
        var headers = new List<string> { "Line Style", "Count", "Length (ft)", "Length", "Share (%)" };
        var rows = new List<Dictionary<string, object?>>();
        foreach (var (style, bucket) in Buckets(results).OrderBy(b => b.Key, StringComparer.Ordinal))
            rows.Add(ReportRow(headers, style, bucket.Count, bucket.TotalLength, totalLength, formatLength));
        // The TOTAL row uses the caller's totals, not a sum of the bucket rows.
        rows.Add(ReportRow(headers, "TOTAL", lineCount, totalLength, totalLength, formatLength));
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["headers"] = headers, ["rows"] = rows, ["numeric_columns"] = new List<string> { "Count", "Length (ft)", "Share (%)" }, ["sheet_name"] = "Line Lengths",
        };
    }

    /// <summary>
    /// Row keys are taken from headers, so renaming a header renames its column. A zero total gives
    /// a 0 % share instead of NaN.
    /// </summary>
    private static Dictionary<string, object?> ReportRow(List<string> headers, string name, int count, double ft, double totalFt, Func<double, string> formatLength) => new(StringComparer.Ordinal)
    {
        [headers[0]] = name,
        [headers[1]] = count,
        [headers[2]] = Math.Round(ft, 2),
        [headers[3]] = formatLength(ft),
        [headers[4]] = totalFt > 0 ? Math.Round(ft / totalFt * 100.0, 1) : 0.0,
    };

    /// <summary>Export report with one row per style/level/chain group.</summary>
    public static Dictionary<string, object?> ChainedLineReport(
        object? results, double totalLength, int lineCount, Func<double, string> formatLength,
        string groupMode = "style_level_chain", double toleranceMm = 5.0, bool includeTJunctions = true)
    {
        // The rolls column assumes the default 50 m roll of CalculateStandardRolls.
        var headers = new List<string> { "Line Style", "Level", "Topology", "Count", "Length (ft)", "Length", "Rolls (50 m)", "Element IDs" };
        var grouped = GroupLinesByStyleLevelAndChain(results, groupMode, toleranceMm, includeTJunctions);
        var rows = new List<Dictionary<string, object?>>();
        // This cast depends on GroupLinesByStyleLevelAndChain storing its groups as this exact
        // list type.
        foreach (var g in (List<Dictionary<string, object?>>)grouped["groups"]!)
        {
            double ft = ToDouble(g["total_length_ft"], 0.0);
            rows.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [headers[0]] = g["style_name"], [headers[1]] = g["level_label"], [headers[2]] = g["topology_label"], [headers[3]] = g["count"],
                [headers[4]] = Math.Round(ft, 2), [headers[5]] = formatLength(ft), [headers[6]] = CalculateStandardRolls(ft * 0.3048),
                [headers[7]] = string.Join(",", (List<long>)g["ids"]!),
            });
        }
        rows.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            [headers[0]] = "TOTAL", [headers[3]] = lineCount, [headers[4]] = Math.Round(totalLength, 2), [headers[5]] = formatLength(totalLength),
            [headers[6]] = CalculateStandardRolls(totalLength * 0.3048),
        });
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["headers"] = headers, ["rows"] = rows, ["numeric_columns"] = new List<string> { "Count", "Length (ft)", "Rolls (50 m)" }, ["sheet_name"] = "Line Chains",
        };
    }

    /// <summary>
    /// The studio payload: one row per group (display strings, rolls, ids) and the totals the
    /// report cards show, with a share-by-style SVG.
    /// </summary>
    public static Dictionary<string, object?> SerializeLineLengthStudioPayload(
        object? results, double totalLength, int lineCount, Func<double, string>? formatLength,
        string groupMode = "style_level_chain", double toleranceMm = 5.0, bool includeTJunctions = true,
        string? unitMode = "project", string lang = "", string scopeLabel = "Entire Project")
    {
        var grouped = GroupLinesByStyleLevelAndChain(results, groupMode, toleranceMm, includeTJunctions);
        var rows = new List<Dictionary<string, object>>();
        foreach (var g in (List<Dictionary<string, object?>>)grouped["groups"]!)
        {
            double ft = ToDouble(g["total_length_ft"], 0.0);
            var ids = (List<long>)g["ids"]!;
            string style = Convert.ToString(g["style_name"], CultureInfo.InvariantCulture) ?? "";
            string level = Convert.ToString(g["level_label"], CultureInfo.InvariantCulture) ?? "-";
            rows.Add(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["style_name"] = style,
                ["group_label"] = level == "-" ? style : style + " / " + level,
                ["level_label"] = level,
                ["topology_label"] = g["topology_label"] ?? "-",
                ["count"] = g["count"] ?? 0,
                ["total_length_ft"] = ft,
                ["disp"] = FormatLineLengthInUnit(ft, unitMode, formatLength),
                ["ft_disp"] = ft.ToString("N2", CultureInfo.InvariantCulture) + " ft",
                ["rolls"] = CalculateStandardRolls(ft * 0.3048),
                ["all_ids"] = string.Join(",", ids),
                ["sample_ids"] = string.Join(", ", ids.Take(5)) + (ids.Count > 5 ? ", …" : ""),
            });
        }
        var styles = Buckets(results).ToList();
        double netM = totalLength * 0.3048;
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["rows"] = rows,
            ["scope_label"] = scopeLabel,
            ["group_mode"] = grouped["group_mode"],
            ["total_disp"] = FormatLineLengthInUnit(totalLength, unitMode, formatLength),
            ["total_length_ft"] = totalLength,
            ["total_groups"] = grouped["total_groups"],
            ["multi_segment_chains"] = grouped["multi_segment_chains"],
            ["isolated_single_lines"] = grouped["isolated_single_lines"],
            ["total_lines"] = lineCount,
            ["style_count"] = styles.Count,
            ["total_rolls_qty"] = rows.Sum(r => (int)r["rolls"]),
            ["total_net_length_m"] = Math.Round(netM, 2),
            ["dist_svg"] = DistributionSvg(styles, totalLength),
        };
    }

    private static string DistributionSvg(List<KeyValuePair<string, LineStyleBucket>> styles, double totalLength)
    {
        // Each style takes an 18 px row, plus 2 px top and bottom margin. Labels start at x = 0
        // and bars at x = 160.
        var sb = new StringBuilder("<svg xmlns='http://www.w3.org/2000/svg' width='420' height='" + (18 * styles.Count + 4) + "'>");
        int y = 2;
        foreach (var (style, bucket) in styles.OrderByDescending(s => s.Value.TotalLength))
        {
            double share = totalLength > 0 ? bucket.TotalLength / totalLength : 0.0;
            // A 100 % share draws a 200 px bar. The percentage text sits 5 px past the bar's end.
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                "<rect x='160' y='{0}' width='{1:0.#}' height='14' fill='#1D4ED8'/><text x='0' y='{2}' font-size='11'>{3}</text><text x='{4:0.#}' y='{2}' font-size='11'>{5:0.0}%</text>",
                y, share * 200, y + 11, HtmlEscape(style), 165 + share * 200, share * 100));
            y += 18;
        }
        return sb.Append("</svg>").ToString();
    }

    /// <summary>The studio page: totals, the group table with row checkboxes, and the action buttons.</summary>
    public static string RenderLineLengthHtmlReport(
        object? results, double totalLength, int lineCount, Func<double, string>? formatLength,
        string groupMode = "style_level_chain", double toleranceMm = 5.0, bool includeTJunctions = true,
        string? unitMode = "project", string scopeLabel = "Entire Project", string? lang = null,
        IDictionary<string, object?>? uiState = null)
    {
        // Only "en" picks the second label of each pair; any other or missing lang shows the
        // first.
        bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
        string L(string tr, string en) => HtmlEscape(isEn ? en : tr);
        var payload = SerializeLineLengthStudioPayload(results, totalLength, lineCount, formatLength, groupMode, toleranceMm, includeTJunctions, unitMode, lang ?? "", scopeLabel);
        var sb = new StringBuilder("<!DOCTYPE html><html><head><meta charset='utf-8'><title>Line Length</title></head><body>");
        sb.Append("<h2>").Append(L("Çizgi Uzunlukları", "Line Lengths")).Append(" — ").Append(HtmlEscape(scopeLabel)).Append("</h2><p>")
          .Append(L("Toplam", "Total")).Append(": <strong id='ll-total'>").Append(HtmlEscape(payload["total_disp"])).Append("</strong> | ")
          .Append(L("Çizgi", "Lines")).Append(": ").Append(HtmlEscape(payload["total_lines"])).Append(" | ")
          .Append(L("Stil", "Styles")).Append(": ").Append(HtmlEscape(payload["style_count"])).Append(" | ")
          .Append(L("Grup", "Groups")).Append(": ").Append(HtmlEscape(payload["total_groups"])).Append("</p>").Append(payload["dist_svg"]);
        sb.Append("<table><thead><tr><th></th><th>").Append(L("Stil", "Style")).Append("</th><th>").Append(L("Kat", "Level")).Append("</th><th>")
          .Append(L("Topoloji", "Topology")).Append("</th><th>").Append(L("Adet", "Count")).Append("</th><th>").Append(L("Uzunluk", "Length"))
          .Append("</th><th>").Append(L("Rulo", "Rolls")).Append("</th></tr></thead><tbody>");
        foreach (var row in (List<Dictionary<string, object>>)payload["rows"]!)
            sb.Append("<tr><td><input type='checkbox' class='ll-row' value='").Append(HtmlEscape(row["all_ids"])).Append("'></td><td>")
              .Append(HtmlEscape(row["style_name"])).Append("</td><td>").Append(HtmlEscape(row["level_label"])).Append("</td><td>")
              .Append(HtmlEscape(row["topology_label"])).Append("</td><td>").Append(HtmlEscape(row["count"])).Append("</td><td>")
              .Append(HtmlEscape(row["disp"])).Append("</td><td>").Append(HtmlEscape(row["rolls"])).Append("</td></tr>");
        sb.Append("</tbody></table><div>");
        foreach (var (action, tr, en) in new[] { ("select_lines", "Seç", "Select"), ("export_csv", "CSV", "CSV"), ("export_xlsx", "Excel", "Excel"), ("export_html_report", "HTML rapor", "HTML report") })
            sb.Append("<button onclick=\"llRowAction('").Append(action).Append("')\">").Append(L(tr, en)).Append("</button> ");
        // Every "<" in the JSON is escaped so a "</script>" inside a string value cannot end the
        // script block early.
        sb.Append("</div><script>var llUiState=").Append(Json.Dumps(uiState ?? new Dictionary<string, object?>()).Replace("<", "\\u003c")).Append(";")
          .Append("function llRowAction(a){var ids=[];document.querySelectorAll('.ll-row:checked').forEach(function(c){ids.push(c.value);});")
          .Append("var p=(typeof llDeckPayload==='function')?llDeckPayload():{};if(ids.length)p.selected_row_ids=ids;p.ui_state=llUiState;")
          .Append("if(window.chrome&&window.chrome.webview)window.chrome.webview.postMessage(JSON.stringify({action:'studio_action',tool:'solve.line_length',sub_action:a,payload:p}));}</script></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// The option deck: scope, view, line kinds, styles, levels, grouping, tolerance and units,
    /// each showing the given value (a reloaded page passes the options its table was computed with).
    /// </summary>
    public static string RenderCommandDeckHtml(List<KeyValuePair<string, string>> views, List<KeyValuePair<string, string>> levels, List<string> styles, string lang,
        string scope = "project", string? viewId = null, bool includeDetail = true, bool includeModel = true, ICollection<string>? selectedStyles = null,
        ICollection<string>? selectedLevels = null, string groupMode = "style_level_chain", double toleranceMm = 5.0, double minLengthMm = 0.0,
        bool includeTJunctions = true, string unitMode = "project")
    {
        bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
        string L(string tr, string en) => HtmlEscape(isEn ? en : tr);
        string Options(IEnumerable<KeyValuePair<string, string>> items, Func<string, bool> selected) =>
            string.Concat(items.Select(i => "<option value='" + HtmlEscape(i.Key) + "'" + (selected(i.Key) ? " selected" : string.Empty) + ">" + HtmlEscape(i.Value) + "</option>"));
        string Checked(bool on) => on ? " checked" : string.Empty;
        var sb = new StringBuilder("<div id='ll-deck'><select id='ll-scope'>");
        sb.Append(Options(new[] { new KeyValuePair<string, string>("project", isEn ? "Entire Project" : "Tüm Proje"), new("active_view", isEn ? "Active View" : "Aktif Görünüm"),
            new("view", isEn ? "Selected View" : "Seçilen Görünüm"), new("selected", isEn ? "Selected Lines" : "Seçili Çizgiler") }, k => k == scope));
        sb.Append("</select> <select id='ll-view'>").Append(Options(views, k => k == viewId)).Append("</select>")
          .Append(" <label><input type='checkbox' id='ll-detail'").Append(Checked(includeDetail)).Append("> Detail</label> <label><input type='checkbox' id='ll-model'").Append(Checked(includeModel)).Append("> Model</label>")
          .Append(" <select id='ll-styles' multiple>").Append(Options(styles.Select(s => new KeyValuePair<string, string>(s, s)), k => selectedStyles?.Contains(k) == true)).Append("</select>")
          .Append(" <select id='ll-levels' multiple>").Append(Options(levels, k => selectedLevels?.Contains(k) == true)).Append("</select>")
          .Append(" <select id='ll-group'>").Append(Options(GroupModes.Select(m => new KeyValuePair<string, string>(m, m)), k => k == groupMode)).Append("</select>")
          .Append(" <label>").Append(L("Tolerans (mm)", "Tolerance (mm)")).Append(" <input id='ll-tol' value='").Append(toleranceMm.ToString(CultureInfo.InvariantCulture)).Append("' size='4'></label>")
          .Append(" <label>").Append(L("Min. uzunluk (mm)", "Min length (mm)")).Append(" <input id='ll-min' value='").Append(minLengthMm.ToString(CultureInfo.InvariantCulture)).Append("' size='4'></label>")
          .Append(" <label><input type='checkbox' id='ll-tj'").Append(Checked(includeTJunctions)).Append("> T</label> <select id='ll-unit'>")
          .Append(Options(new[] { "project", "m", "cm", "mm", "ft" }.Select(u => new KeyValuePair<string, string>(u, u)), k => k == unitMode)).Append("</select>")
          .Append(" <button onclick=\"llDeckPost('recalculate')\">").Append(L("Hesapla", "Calculate")).Append("</button></div>")
          .Append("<script>function llSel(id){return Array.prototype.filter.call(document.getElementById(id).options,function(o){return o.selected;}).map(function(o){return o.value;});}")
          .Append("function llDeckPayload(){var g=function(id){return document.getElementById(id);};var st=llSel('ll-styles'),lv=llSel('ll-levels');")
          .Append("return {scope_mode:g('ll-scope').value,view_id:g('ll-view').value||'__NONE__',include_detail:g('ll-detail').checked,include_model:g('ll-model').checked,")
          .Append("all_styles:st.length===0,style_ids:st,filter_levels:lv.length>0,level_ids:lv,group_mode:g('ll-group').value,tolerance_mm:g('ll-tol').value,")
          .Append("min_length_mm:g('ll-min').value,include_t_junctions:g('ll-tj').checked,unit_mode:g('ll-unit').value};}")
          .Append("function llDeckPost(a){if(window.chrome&&window.chrome.webview)window.chrome.webview.postMessage(JSON.stringify({action:'studio_action',tool:'solve.line_length',sub_action:a,payload:llDeckPayload()}));}</script>");
        return sb.ToString();
    }

    /// <summary>
    /// Reads "selected_row_ids" (a list, or comma text; "__NONE__" and blanks dropped). No key gives
    /// a null filter and true; a key holding no valid id gives an empty filter and false.
    /// </summary>
    public static bool TryExtractExplicitRowIds(IDictionary<string, object?>? payload, out HashSet<long>? explicitRowFilter)
    {
        explicitRowFilter = null;
        // A missing payload or key, or a null value, means no row filter. This returns true with a
        // null filter.
        if (payload is null || !payload.TryGetValue("selected_row_ids", out object? raw) || raw is null) return true;
        // A string is itself IEnumerable of chars, so it is excluded here and treated as one comma
        // text.
        var tokens = raw is IEnumerable list && raw is not string
            ? list.Cast<object?>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture) ?? "")
            : new[] { Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "" };
        explicitRowFilter = new HashSet<long>();
        foreach (string part in tokens.SelectMany(t => t.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)))
            if (long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) && id > 0) explicitRowFilter.Add(id);
        // A key that held no valid id leaves an empty filter and returns false.
        return explicitRowFilter.Count > 0;
    }

    public static string HtmlEscape(object? value) =>
        PyText.HtmlEscape(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, true);

    public static double ToDouble(object? value, double fallback)
    {
        // Bools are refused because Convert would turn true into 1.
        if (value is null || value is bool) return fallback;
        // NaN and infinities fall back too, so the result is always finite.
        try { double d = Convert.ToDouble(value, CultureInfo.InvariantCulture); return double.IsNaN(d) || double.IsInfinity(d) ? fallback : d; }
        catch { return fallback; }
    }

    public static long ToLong(object? value, long fallback)
    {
        if (value is null || value is bool) return fallback;
        // Convert rounds fractional values to the nearest integer, with ties going to the even
        // one, rather than truncating.
        try { return Convert.ToInt64(value, CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }

    public static string ToNonEmptyString(object? value, string fallback)
    {
        string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }
}
