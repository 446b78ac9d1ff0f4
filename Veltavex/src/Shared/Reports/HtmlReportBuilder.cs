/*
 * Turns loosely shaped report payloads (typed objects, dictionaries, tuples, lists or plain
 * values) into a standalone HTML dashboard with KPI cards, one searchable table per section and a
 * sticky inspector pane, then writes it to disk and can pass it to a launcher.
 * BuildExecutiveHtmlReport drives the flow: TryExtractKpi and TryExtractSection normalize each
 * input item, NormalizeColumns and ResolveFirstId shape each table row, and
 * RenderExecutiveKpiGaugeSvg draws the small SVG shown in the inspector. At runtime the page
 * script ties these together: clicking a row copies its data-id and data-summary into the
 * inspector and into custom-scheme action links, and two window callbacks let the host report
 * results back. The SaveAndOpenHtmlReport overloads add branding, write the file and optionally
 * open it. SummarizeExecutiveReportPayloadMetrics counts the same payload without rendering it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Veltavex.Shared.Reports
{
    /// <summary>
    /// <para>Builds executive HTML reports with KPI cards, searchable tables and a live row inspector.</para>
    /// </summary>
    public static class HtmlReportBuilder
    {
        /// <summary>
        /// Maps status values to badge background colors for columns flagged Badge. The comparer
        /// ignores case, so a cell value of "pass" finds the PASS entry. Values with no entry fall
        /// back to a default color in BuildExecutiveHtmlReport, so adding a key here is enough to
        /// color that status.
        /// </summary>
        private static readonly Dictionary<string, string> BadgeColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "PASS", "#059669" },
            { "COMPLIANT", "#059669" },
            { "ALL_CLEAR", "#059669" },
            { "OK", "#059669" },
            { "FAIL", "#dc2626" },
            { "CRITICAL", "#dc2626" },
            { "NON_COMPLIANT", "#d97706" },
            { "WARNING", "#d97706" },
            { "COLLISION", "#d97706" },
            { "ORPHANED_TAG", "#dc2626" },
            { "PLACEHOLDER_TEXT", "#d97706" },
            { "DEOVERLAP_PROPOSAL", "#2563eb" },
            { "INCOMPLETE_FINISH", "#d97706" },
            { "SLENDER_GEOMETRY", "#d97706" },
            { "UNDERSIZED_AREA", "#d97706" },
            { "UNPLACED_OR_REDUNDANT", "#dc2626" },
            { "OVER_PERFORATED_WALL", "#dc2626" },
            { "UNMARKED_WALL", "#d97706" },
            { "SHORT_WALL_SEGMENT", "#d97706" },
            { "UNCONSTRAINED_TOP", "#d97706" },
            { "DESYNCED_HOST_MARK", "#d97706" }
        };

        /// <summary>Escapes a payload text value to secure Turkish character HTML attribute.</summary>
        public static string Esc(object value)
        {
            return Veltavex.Shared.Core.TurkishText.HtmlAttrEscape(value);
        }

        /// <summary>Converts a value to text; null becomes an empty string.</summary>
        private static string SafeStr(object val)
        {
            // Null maps to an empty string so callers can test for emptiness and apply their own
            // defaults instead of handling null separately.
            if (val == null) return string.Empty;
            // Strings are returned as they are; every other value is formatted by PyText.Str, so
            // numbers and other objects reach the report through that helper's formatting.
            if (val is string s) return s;
            return Veltavex.Shared.Core.PyText.Str(val);
        }

        /// <summary>Resolves the semantic Tone HEX color of a status metric layout.</summary>
        private static string ToneHex(string tone)
        {
            // Null is treated as "info", and the input is trimmed and lowered before matching, so
            // " Good " selects the good color. Any unrecognised tone, including an empty string,
            // falls through to the default branch and gets the info color.
            switch ((tone ?? "info").Trim().ToLowerInvariant())
            {
                case "good": return "#059669";
                case "warn": return "#D97706";
                case "bad": return "#DC2626";
                case "info":
                default: return "#1763AB";
            }
        }

        /// <summary>Converts diverse duck-typed structures into standard normalized parameters.</summary>
        private static bool TryExtractKpi(object raw, out string label, out string value, out string sub, out string tone)
        {
            // All outputs are set before any test, so a false return still leaves empty text and
            // the tone "info".
            label = string.Empty;
            value = string.Empty;
            sub = string.Empty;
            tone = "info";

            if (raw == null) return false;

            // Checks run from most specific to least: the typed KPI first, then the generic
            // dictionary, then the non-generic one. A Dictionary<string, object>, which implements
            // both dictionary interfaces, is therefore read through the generic branch. Here a
            // null Tone becomes an empty string rather than "info", and each caller maps that
            // empty tone back to info.
            if (raw is ExecutiveKpi typed)
            {
                label = SafeStr(typed.Label);
                value = SafeStr(typed.Value);
                sub = SafeStr(typed.Sub);
                tone = SafeStr(typed.Tone).ToLowerInvariant();
                return true;
            }

            // Keys are looked up with the dictionary's own comparer, so with an ordinal dictionary
            // only lowercase "label", "value", "sub" and "tone" match. A missing or null tone
            // becomes "info", and the other missing fields become empty strings.
            if (raw is IDictionary<string, object> dict)
            {
                label = dict.TryGetValue("label", out object vL) ? SafeStr(vL) : string.Empty;
                value = dict.TryGetValue("value", out object vV) ? SafeStr(vV) : string.Empty;
                sub = dict.TryGetValue("sub", out object vS) ? SafeStr(vS) : string.Empty;
                tone = (dict.TryGetValue("tone", out object vT) && vT != null ? SafeStr(vT) : "info").ToLowerInvariant();
                return true;
            }

            // Non-generic dictionaries such as Hashtable are read the same way. Contains guards
            // each indexer read, and a null tone value falls back to "info".
            if (raw is IDictionary weakDict)
            {
                label = weakDict.Contains("label") ? SafeStr(weakDict["label"]) : string.Empty;
                value = weakDict.Contains("value") ? SafeStr(weakDict["value"]) : string.Empty;
                sub = weakDict.Contains("sub") ? SafeStr(weakDict["sub"]) : string.Empty;
                tone = (weakDict.Contains("tone") && weakDict["tone"] != null ? SafeStr(weakDict["tone"]) : "info").ToLowerInvariant();
                return true;
            }

            // Tuple patterns match only the exact boxed element types. A (string, string) pair is
            // handled here and a (string, object) pair below, but a pair such as (string, int)
            // matches no branch and is rejected. Two-item forms leave sub empty and tone at
            // "info".
            if (raw is ValueTuple<string, string> tuple2)
            {
                label = SafeStr(tuple2.Item1);
                value = SafeStr(tuple2.Item2);
                return true;
            }

            if (raw is ValueTuple<string, object> tuple2Obj)
            {
                label = SafeStr(tuple2Obj.Item1);
                value = SafeStr(tuple2Obj.Item2);
                return true;
            }

            // A three-item tuple adds the sub line. A four-item tuple also supplies the tone,
            // which is lowered but not trimmed.
            if (raw is ValueTuple<string, string, string> tuple3)
            {
                label = SafeStr(tuple3.Item1);
                value = SafeStr(tuple3.Item2);
                sub = SafeStr(tuple3.Item3);
                return true;
            }

            if (raw is ValueTuple<string, string, string, string> tuple4)
            {
                label = SafeStr(tuple4.Item1);
                value = SafeStr(tuple4.Item2);
                sub = SafeStr(tuple4.Item3);
                tone = SafeStr(tuple4.Item4).ToLowerInvariant();
                return true;
            }

            // Key/value pairs, such as those produced by enumerating a Dictionary<string, string>
            // or Dictionary<string, object> passed as kpis, become label and value with no sub and
            // the default tone.
            if (raw is KeyValuePair<string, string> kv)
            {
                label = SafeStr(kv.Key);
                value = SafeStr(kv.Value);
                return true;
            }

            if (raw is KeyValuePair<string, object> kvo)
            {
                label = SafeStr(kvo.Key);
                value = SafeStr(kvo.Value);
                return true;
            }

            // Any list or array with at least two items is read by position as label, value,
            // optional sub and optional tone. For example, new object[] { "Rooms", 42, "checked",
            // "GOOD" } yields label Rooms, a value from 42, sub checked and tone good. A one-item
            // list, and a plain string (which is not an IList), fall through to false.
            if (raw is IList arr && arr.Count >= 2)
            {
                label = SafeStr(arr[0]);
                value = SafeStr(arr[1]);
                if (arr.Count > 2) sub = SafeStr(arr[2]);
                if (arr.Count > 3 && arr[3] != null) tone = SafeStr(arr[3]).ToLowerInvariant();
                return true;
            }

            return false;
        }

        /// <summary>Constructs high-fidelity Business Intelligence SVG visuals vector.</summary>
        public static string RenderExecutiveKpiGaugeSvg(string toolTitle = "", IEnumerable kpis = null, int sectionCount = 0, int totalRows = 0)
        {
            // An empty or null title falls back to the default caption. The title is cut to 26
            // characters before XML escaping, so the cut can never split an escaped entity such as
            // &amp;.
            string cleanedTitle = SafeStr(string.IsNullOrEmpty(toolTitle) ? "BIM Denetim Motoru" : toolTitle);
            if (cleanedTitle.Length > 26) cleanedTitle = cleanedTitle.Substring(0, 26);
            string titleEsc = Veltavex.Shared.Core.PyText.XmlEscape(cleanedTitle);

            // Items that fail extraction are dropped, and empty fields get placeholder text, so
            // every drawn row has a label, a value and a tone.
            var normalized = new List<(string Label, string Value, string Tone)>();
            if (kpis != null)
            {
                // When called from BuildExecutiveHtmlReport, this is a second pass over kpis after
                // the card loop there. A sequence that can only be read once would leave the gauge
                // showing its empty placeholder.
                foreach (var item in kpis)
                {
                    // The sub output is discarded because the gauge shows only label, value and
                    // tone.
                    if (TryExtractKpi(item, out string l, out string v, out _, out string t))
                    {
                        normalized.Add((
                            string.IsNullOrEmpty(l) ? "Metrik" : l,
                            string.IsNullOrEmpty(v) ? "-" : v,
                            string.IsNullOrEmpty(t) ? "info" : t
                        ));
                    }
                }
            }

            var kpiRowsBuilder = new StringBuilder();
            // Only the first three KPIs are drawn. Rows start at y = 36 + 18·i, so i = 0, 1, 2
            // give 36, 54 and 72, and the third 14-unit-high box ends at 86, inside the
            // 102-unit-tall viewBox.
            int rowsToRender = Math.Min(3, normalized.Count);

            for (int i = 0; i < rowsToRender; i++)
            {
                var m = normalized[i];
                int yBase = 36 + (i * 18);
                // The text baseline sits 10 units below the box top, for example 46 for the first
                // row.
                int yText = yBase + 10;
                string toneHex = ToneHex(m.Tone);

                // Label and value are cut to 14 and 10 characters to keep the text within the
                // fixed-width row. Escaping runs after the cut, so entities stay whole.
                string safeLabel = Veltavex.Shared.Core.PyText.XmlEscape(m.Label.Length > 14 ? m.Label.Substring(0, 14) : m.Label);
                string safeValue = Veltavex.Shared.Core.PyText.XmlEscape(m.Value.Length > 10 ? m.Value.Substring(0, 10) : m.Value);

                // The same tone color fills the left accent bar ({2}) and the right-aligned value.
                // InvariantCulture keeps the integer coordinates free of culture-specific
                // formatting.
                kpiRowsBuilder.AppendFormat(CultureInfo.InvariantCulture,
                    "<rect x='14' y='{0}' width='132' height='14' rx='3' fill='#F1F5F9' stroke='#CBD5E1' stroke-width='0.8'/>" +
                    "<rect x='14' y='{0}' width='6' height='14' rx='2' fill='{2}'/>" +
                    "<text x='24' y='{1}' font-family='Segoe UI,sans-serif' font-size='7.5' font-weight='700' fill='#334155'>{3}</text>" +
                    "<text x='142' y='{1}' text-anchor='end' font-family='Consolas,monospace' font-size='8' font-weight='800' fill='{2}'>{4}</text>",
                    yBase, yText, toneHex, safeLabel, safeValue);
            }

            // With no usable KPI, the left column shows a single placeholder box instead of being
            // empty.
            if (kpiRowsBuilder.Length == 0)
            {
                kpiRowsBuilder.Append("<rect x='14' y='42' width='132' height='36' rx='4' fill='#E8F1FB' stroke='#1763AB' stroke-width='1.2'/>" +
                                      "<text x='22' y='63' font-family='Segoe UI,sans-serif' font-size='8.5' font-weight='800' fill='#1763AB'>WEBVIEW2 BRIDGE</text>");
            }

            // The texts with ids execSvgIdTxt and execSvgSumTxt are placeholders. selectExecRow in
            // the page script overwrites them with the selected row's id and the first 18
            // characters of its summary. sectionCount and totalRows are printed as given;
            // BuildExecutiveHtmlReport passes the number of rendered sections and their summed row
            // count.
            return string.Format(CultureInfo.InvariantCulture,
                "<svg viewBox='0 0 300 102' width='100%' height='102' xmlns='http://www.w3.org/2000/svg' style='background:#F8FAFC;border:1px solid #CBD5E1;border-radius:7px;display:block;'>" +
                "<text x='14' y='20' font-family='Segoe UI,sans-serif' font-size='8.5' font-weight='800' fill='#1763AB'>{0}</text>" +
                "<text x='14' y='30' font-family='Consolas,monospace' font-size='7.5' fill='#475569'>Bölüm: {1} | Toplam Satır: {2}</text>" +
                "{3}" +
                "<line x1='150' y1='54' x2='170' y2='54' stroke='#1763AB' stroke-width='2' stroke-dasharray='3,2'/>" +
                "<rect x='172' y='16' width='116' height='74' rx='6' fill='#ECFDF5' stroke='#059669' stroke-width='1.5'/>" +
                "<text x='180' y='34' font-family='Segoe UI,sans-serif' font-size='8' font-weight='800' fill='#065F46'>REVIT VIEWPORT</text>" +
                "<text id='execSvgIdTxt' x='180' y='52' font-family='Consolas,monospace' font-size='9' font-weight='800' fill='#0F172A'>ID: -</text>" +
                "<text id='execSvgSumTxt' x='180' y='68' font-family='Segoe UI,sans-serif' font-size='7.5' font-weight='700' fill='#059669'>Canlı Odaklama</text>" +
                "<text x='180' y='82' font-family='Consolas,monospace' font-size='7' fill='#475569'>ExternalEvent Ready</text>" +
                "</svg>",
                titleEsc, sectionCount, totalRows, kpiRowsBuilder.ToString());
        }

        /// <summary>
        /// Turns each column description into an ExecutiveReportColumn and keeps input order, so
        /// list rows can later be mapped to keys by position. A null sequence gives an empty list.
        /// Existing column instances are reused as they are rather than copied.
        /// </summary>
        private static List<ExecutiveReportColumn> NormalizeColumns(IEnumerable rawCols)
        {
            var cols = new List<ExecutiveReportColumn>();
            if (rawCols == null) return cols;

            foreach (var c in rawCols)
            {
                // Null entries are skipped, so they never produce a column; this also shifts the
                // positions that list rows map onto.
                if (c == null) continue;
                if (c is ExecutiveReportColumn eCol)
                {
                    cols.Add(eCol);
                    continue;
                }
                if (c is IDictionary<string, object> dct)
                {
                    string key = dct.TryGetValue("key", out object vK) ? SafeStr(vK) : string.Empty;
                    // A missing or null label falls back to the key, so {"key": "room_id"}
                    // produces a header reading room_id. Badge and mono are on only when present
                    // and judged true by PyText.Truthy.
                    string lbl = dct.TryGetValue("label", out object vL) && vL != null ? SafeStr(vL) : key;
                    bool badge = dct.TryGetValue("badge", out object vB) && Veltavex.Shared.Core.PyText.Truthy(vB);
                    bool mono = dct.TryGetValue("mono", out object vM) && Veltavex.Shared.Core.PyText.Truthy(vM);
                    cols.Add(new ExecutiveReportColumn { Key = key, Label = lbl, Badge = badge, Mono = mono });
                    continue;
                }
                // Non-generic dictionaries follow the same rules as the generic branch above.
                if (c is IDictionary weak)
                {
                    string key = weak.Contains("key") ? SafeStr(weak["key"]) : string.Empty;
                    string lbl = weak.Contains("label") && weak["label"] != null ? SafeStr(weak["label"]) : key;
                    bool badge = weak.Contains("badge") && Veltavex.Shared.Core.PyText.Truthy(weak["badge"]);
                    bool mono = weak.Contains("mono") && Veltavex.Shared.Core.PyText.Truthy(weak["mono"]);
                    cols.Add(new ExecutiveReportColumn { Key = key, Label = lbl, Badge = badge, Mono = mono });
                    continue;
                }
                // Pairs, tuples and lists are read as (key, label) and never set Badge or Mono.
                if (c is ValueTuple<string, string> t2)
                {
                    cols.Add(new ExecutiveReportColumn { Key = SafeStr(t2.Item1), Label = SafeStr(t2.Item2) });
                    continue;
                }
                if (c is KeyValuePair<string, string> kv2)
                {
                    cols.Add(new ExecutiveReportColumn { Key = SafeStr(kv2.Key), Label = SafeStr(kv2.Value) });
                    continue;
                }
                if (c is IList arr && arr.Count >= 2)
                {
                    cols.Add(new ExecutiveReportColumn { Key = SafeStr(arr[0]), Label = SafeStr(arr[1]) });
                    continue;
                }

                // Anything else, including a bare string, becomes a column whose key and label are
                // the same text, so ["name", "status"] yields two plain columns. A list with fewer
                // than two items also lands here and is converted whole by SafeStr.
                string cStr = SafeStr(c);
                cols.Add(new ExecutiveReportColumn { Key = cStr, Label = cStr });
            }
            return cols;
        }

        /// <summary>
        /// Reads one section into a title, a subtitle, normalized columns and row dictionaries. It
        /// returns false only for null or for a value that is neither a typed section nor a
        /// dictionary. A dictionary with no rows still succeeds with an empty row list, which the
        /// builder renders as a no-records row.
        /// </summary>
        private static bool TryExtractSection(object rawSec, out string secTitle, out string secSubtitle, out List<ExecutiveReportColumn> cols, out List<Dictionary<string, object>> rows)
        {
            secTitle = string.Empty;
            secSubtitle = string.Empty;
            cols = new List<ExecutiveReportColumn>();
            rows = new List<Dictionary<string, object>>();

            if (rawSec == null) return false;

            IEnumerable rawColumns = null;
            IEnumerable rawRows = null;

            if (rawSec is ExecutiveReportSection typed)
            {
                secTitle = SafeStr(typed.Title);
                secSubtitle = SafeStr(typed.Subtitle);
                rawColumns = typed.Columns;
                rawRows = typed.Rows;
            }
            else if (rawSec is IDictionary<string, object> dict)
            {
                // A missing title or subtitle becomes an empty string, which renders as an empty
                // heading and paragraph.
                secTitle = dict.TryGetValue("title", out object vT) ? SafeStr(vT) : string.Empty;
                secSubtitle = dict.TryGetValue("subtitle", out object vS) ? SafeStr(vS) : string.Empty;

                // The string checks matter because a string is itself IEnumerable; without them a
                // text value would be iterated as single characters. "columns" wins over "headers"
                // when both are present and enumerable.
                if (dict.TryGetValue("columns", out object vC) && vC is IEnumerable eC && !(vC is string))
                {
                    rawColumns = eC;
                }
                else if (dict.TryGetValue("headers", out object vH) && vH is IEnumerable eH && !(vH is string))
                {
                    rawColumns = eH;
                }

                // Rows are accepted only as a non-string sequence. Any other value leaves rawRows
                // null, and the section renders with no data rows.
                if (dict.TryGetValue("rows", out object vR) && vR is IEnumerable eR && !(vR is string))
                {
                    rawRows = eR;
                }
            }
            else if (rawSec is IDictionary weakDict)
            {
                secTitle = weakDict.Contains("title") ? SafeStr(weakDict["title"]) : string.Empty;
                secSubtitle = weakDict.Contains("subtitle") ? SafeStr(weakDict["subtitle"]) : string.Empty;

                if (weakDict.Contains("columns") && weakDict["columns"] is IEnumerable e1 && !(e1 is string))
                {
                    rawColumns = e1;
                }
                else if (weakDict.Contains("headers") && weakDict["headers"] is IEnumerable e2 && !(e2 is string))
                {
                    rawColumns = e2;
                }

                if (weakDict.Contains("rows") && weakDict["rows"] is IEnumerable e3 && !(e3 is string))
                {
                    rawRows = e3;
                }
            }
            else return false;

            // Columns are normalized before rows because list rows are mapped onto column keys by
            // position.
            cols = NormalizeColumns(rawColumns);
            if (rawRows != null)
            {
                // rowCounter advances for every raw item, including skipped ones, so a generated
                // id reflects the item's 1-based position in the input. For rows [dict, null,
                // list], the list row gets id 3.
                int rowCounter = 1;
                foreach (var rObj in rawRows)
                {
                    if (rObj is IDictionary<string, object> rDict)
                    {
                        // The copy uses an ordinal comparer whatever the source's comparer was, so
                        // later lookups by column key and in ResolveFirstId are case-sensitive. A
                        // source that matched "ID" case-insensitively will no longer match "id".
                        rows.Add(new Dictionary<string, object>(rDict, StringComparer.Ordinal));
                    }
                    else if (rObj is IDictionary rWeak)
                    {
                        // Keys are converted with ToString and null keys are dropped. Two keys
                        // with the same text keep the later value.
                        var copy = new Dictionary<string, object>(StringComparer.Ordinal);
                        foreach (DictionaryEntry de in rWeak)
                        {
                            if (de.Key != null) copy[de.Key.ToString()] = de.Value;
                        }
                        rows.Add(copy);
                    }
                    else if (rObj is IList rArr && !(rObj is string))
                    {
                        // Cells are matched to columns by index up to the shorter of the two
                        // lengths. Extra cells are dropped, and missing ones stay absent and
                        // render as empty cells. Duplicate column keys keep the later cell.
                        var d = new Dictionary<string, object>(StringComparer.Ordinal);
                        int mLen = Math.Min(cols.Count, rArr.Count);
                        for (int i = 0; i < mLen; i++)
                        {
                            d[cols[i].Key] = rArr[i];
                        }
                        // List rows carry no id of their own, so unless a column is keyed "id",
                        // the row position is stored there for ResolveFirstId to find. Dictionary
                        // rows get no such fallback.
                        if (!d.ContainsKey("id")) d["id"] = rowCounter;
                        rows.Add(d);
                    }
                    rowCounter++;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks the identifier used for the row's data-id and action links. The keys are tried in
        /// this order, and the first non-null value whose text is non-empty wins. For
        /// {"element_id": "", "id": 7}, the empty element_id is skipped and "7" is returned. A row
        /// with none of these keys gives an empty id, and lookups are case-sensitive on the ordinal
        /// row copies.
        /// </summary>
        private static string ResolveFirstId(IDictionary<string, object> row)
        {
            var evalOrder = new[] { "element_id", "id", "host_id", "wall_id", "room_id", "Index" };
            foreach (var k in evalOrder)
            {
                if (row.TryGetValue(k, out var v) && v != null)
                {
                    string s = SafeStr(v);
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            return string.Empty;
        }

        /// <summary>Compiles clean decision-grade Executive HTML dashboard modules.</summary>
        public static string BuildExecutiveHtmlReport(
            string toolTitle = "",
            string subtitle = "",
            IEnumerable kpis = null,
            IEnumerable sections = null,
            string badgeText = "VELTAVEX BIM",
            string title = null)
        {
            // title is an alias that applies only when toolTitle is empty, so an explicit
            // toolTitle takes precedence.
            if (!string.IsNullOrEmpty(title) && string.IsNullOrEmpty(toolTitle)) toolTitle = title;

            var kpiBuilder = new StringBuilder();
            if (kpis != null)
            {
                foreach (var item in kpis)
                {
                    if (TryExtractKpi(item, out string l, out string v, out string s, out string t))
                    {
                        // The tone is trimmed, lowered and restricted to the four known names, so
                        // the tone-* CSS class always matches one of the dark-theme rules. Those
                        // rules override the inline color with !important.
                        string safeTone = (t ?? "info").Trim().ToLowerInvariant();
                        if (safeTone != "good" && safeTone != "warn" && safeTone != "bad") safeTone = "info";
                        string valHex = ToneHex(safeTone);

                        // Label, value and sub are all escaped. The inline color sets the
                        // light-theme value color, and in dark mode the tone class rule takes
                        // over.
                        kpiBuilder.Append("<div class='kpi'>")
                                  .Append("<div class='kpi-label'>").Append(Veltavex.Shared.Core.PyText.XmlEscape(l)).Append("</div>")
                                  .Append("<div class='kpi-val tone-").Append(safeTone).Append("' style='color:").Append(valHex).Append(";'>").Append(Veltavex.Shared.Core.PyText.XmlEscape(v)).Append("</div>")
                                  .Append("<div class='kpi-sub'>").Append(Veltavex.Shared.Core.PyText.XmlEscape(s)).Append("</div>")
                                  .Append("</div>");
                    }
                }
            }

            var htmlSecs = new List<string>();
            int totalTableRowCount = 0;
            if (sections != null)
            {
                // si counts every raw section, including ones TryExtractSection rejects, so table
                // ids follow input positions and stay unique within the page. The search box and
                // its table share the same sec-tbl-N id.
                int si = 1;
                foreach (var rawSec in sections)
                {
                    if (!TryExtractSection(rawSec, out string secTitle, out string secSubtitle, out var cols, out var rows))
                    {
                        si++;
                        continue;
                    }

                    // Only sections that extract successfully add to the row total and to
                    // htmlSecs, whose count feeds the gauge.
                    totalTableRowCount += rows.Count;
                    var theadBuilder = new StringBuilder();
                    foreach (var c in cols)
                    {
                        // A column with no label shows its key in the header.
                        string showLabel = string.IsNullOrEmpty(c.Label) ? c.Key : c.Label;
                        theadBuilder.Append("<th>").Append(Veltavex.Shared.Core.PyText.XmlEscape(showLabel)).Append("</th>");
                    }
                    // An extra header is added for the action column, so the header count matches
                    // the row cells, which end with the focus link.
                    theadBuilder.Append("<th>Aksiyon</th>");

                    var rowsBuilder = new StringBuilder();
                    foreach (var row in rows)
                    {
                        var tds = new StringBuilder();
                        // The id is resolved from the whole row dictionary, not from the displayed
                        // columns, so a row can link to an id that no column shows.
                        string firstId = ResolveFirstId(row);
                        var searchVals = new List<string>();

                        foreach (var c in cols)
                        {
                            // A missing key leaves rVal null, which renders as an empty cell.
                            row.TryGetValue(c.Key, out object rVal);
                            string rStr = SafeStr(rVal);
                            string rEsc = Veltavex.Shared.Core.PyText.XmlEscape(rStr);
                            string showLabel = string.IsNullOrEmpty(c.Label) ? c.Key : c.Label;
                            // Each cell also feeds the inspector summary as "Label: value", with
                            // both parts escaped before they are joined into the data-summary
                            // attribute.
                            searchVals.Add($"{Veltavex.Shared.Core.PyText.XmlEscape(showLabel)}: {rEsc}");

                            if (c.Badge)
                            {
                                // The badge color is looked up by the unescaped value in upper
                                // case, and unknown statuses get the default color.
                                string bg = BadgeColors.TryGetValue(rStr.ToUpperInvariant(), out string badgeColor) ? badgeColor : "#1763AB";
                                tds.Append("<td><span class='badge' style='background:").Append(bg).Append(";'>").Append(rEsc).Append("</span></td>");
                            }
                            else if (c.Mono)
                            {
                                // Mono columns render the escaped value inside a code element,
                                // styled by the code rule in the page CSS.
                                tds.Append("<td><code>").Append(rEsc).Append("</code></td>");
                            }
                            else
                            {
                                tds.Append("<td>").Append(rEsc).Append("</td>");
                            }
                        }

                        // The same escaped id goes into the row's focus link and its data-id. The
                        // browser decodes the attribute, so the page script reads back the plain
                        // text when it builds the inspector links.
                        string safeFirstId = Veltavex.Shared.Core.PyText.XmlEscape(firstId);
                        // Inside HTML markup the query separator must be written as &amp;. The
                        // page script sets the raw & through setAttribute instead.
                        tds.Append("<td><a class='act-btn' href='revit://veltavex?cmd=focus&amp;ids=")
                           .Append(safeFirstId)
                           .Append("' onclick='event.stopPropagation();'>Odakla</a></td>");

                        string clickReq = safeFirstId;
                        // Only the first five column entries go into the summary that
                        // selectExecRow shows in the inspector body; the SVG shows just its first
                        // 18 characters.
                        string safeSummary = string.Join(" | ", searchVals.Take(5));
                        // Clicking the row calls selectExecRow. The focus link's onclick stops
                        // propagation, so pressing the link does not also select the row.
                        rowsBuilder.Append("<tr class='exec-row' style='cursor:pointer;' onclick='selectExecRow(this)' data-id='")
                                   .Append(clickReq)
                                   .Append("' data-summary='")
                                   .Append(safeSummary)
                                   .Append("'>")
                                   .Append(tds).Append("</tr>");
                    }

                    // An empty table still gets one row spanning all data columns plus the action
                    // column; for three columns the colspan is 4.
                    string resultRows = rowsBuilder.Length > 0 ? rowsBuilder.ToString() : $"<tr><td colspan='{Math.Max(cols.Count + 1, 1)}'>Kayıt bulunamadı.</td></tr>";

                    var sectionBuilder = new StringBuilder();
                    // The search input passes its table id to filterSectionTable, which waits 150
                    // ms after the last keystroke and then hides non-matching rows of that table
                    // only.
                    sectionBuilder.Append("<div class='card'>")
                                  .Append("<h2>").Append(Veltavex.Shared.Core.PyText.XmlEscape(secTitle)).Append("</h2>")
                                  .Append("<p class='sub'>").Append(Veltavex.Shared.Core.PyText.XmlEscape(secSubtitle)).Append("</p>")
                                  .Append($"<input type='search' class='search-box' aria-label='Tabloda ara' data-i18n-placeholder='report.search_placeholder' data-i18n-aria='report.search_aria' placeholder='Tabloda ara...' oninput='filterSectionTable(this, \"sec-tbl-{si}\")'/>")
                                  .Append($"<table id='sec-tbl-{si}'>")
                                  .Append($"<thead><tr>{theadBuilder}</tr></thead>")
                                  .Append("<tbody>").Append(resultRows).Append("</tbody>")
                                  .Append("</table>")
                                  .Append("</div>");
                    htmlSecs.Add(sectionBuilder.ToString());
                    // si also advances after a rendered section, which keeps the numbering in step
                    // with the skip branch above.
                    si++;
                }
            }

            // Favicon and logo fragments are inserted as markup without escaping.
            string faviconHtml = BrandAssetsHtml.RenderVeltavexFaviconLinkHtml();
            string logoHtml = BrandAssetsHtml.RenderVeltavexLogoBadgeHtml(24, "");
            string escTitle = Veltavex.Shared.Core.PyText.XmlEscape(SafeStr(toolTitle));
            // A null badgeText falls back to the default text, but an empty one stays empty and
            // renders an empty pill.
            string escBadge = Veltavex.Shared.Core.PyText.XmlEscape(SafeStr(badgeText ?? "VELTAVEX BIM"));
            string escSub = Veltavex.Shared.Core.PyText.XmlEscape(SafeStr(subtitle));

            // The gauge receives the raw toolTitle and escapes it itself after truncating. It is
            // given the counts of rendered sections and rows, not of the raw inputs.
            string execGaugeSvg = RenderExecutiveKpiGaugeSvg(toolTitle, kpis, htmlSecs.Count, totalTableRowCount);

            // The page is built as one string in this order: inline CSS with light rules, then
            // dark overrides that apply when the html element has the prm-dark class or
            // data-theme='dark', then the header card, the KPI grid, and a two-column layout with
            // the section tables on the left and the 340px sticky inspector on the right, and
            // finally the script. The script reads execInspTitle, execInspBody and
            // execInspFocusBtn without null checks, so those ids must stay in the markup.
            string outHtml =
                "<!DOCTYPE html>\n" +
                "<html lang='tr'>" +
                $"<head><meta charset='utf-8'/>{faviconHtml}<title>{escTitle}</title>" +
                "<style>" +
                "*{box-sizing:border-box;}" +
                "body{font-family:'Segoe UI',Inter,Arial,sans-serif;background:#F5F7FA;color:#0F172A;margin:0;padding:18px 22px;}" +
                ".card{background:#FFFFFF;border:1px solid #E2E8F0;border-radius:10px;padding:15px 18px;margin-bottom:14px;box-shadow:0 1px 2px rgba(15,23,42,0.03);}" +
                ".header-row{display:flex;justify-content:space-between;align-items:center;gap:12px;flex-wrap:wrap;}" +
                ".header-brand-left{display:flex;align-items:center;gap:14px;flex-wrap:wrap;}" +
                "h1{margin:0;font-size:18px;color:#0F172A;}" +
                "h2{margin:0 0 4px 0;font-size:15px;color:#0F172A;}" +
                ".pill{background:#EFF6FF;color:#1763AB;border:1px solid #BFDBFE;padding:4px 12px;border-radius:999px;font-size:11px;font-weight:800;}" +
                ".sub{color:#475569;font-size:12.5px;margin-top:6px;}" +
                ".kpi-grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(175px,1fr));gap:10px;margin-bottom:14px;}" +
                ".kpi{background:#FFFFFF;border:1px solid #E2E8F0;border-radius:9px;padding:12px 14px;box-shadow:0 1px 2px rgba(15,23,42,0.02);}" +
                ".kpi-label{color:#475569;font-size:11px;text-transform:uppercase;font-weight:700;}" +
                ".kpi-val{font-size:21px;font-weight:800;margin:4px 0;color:#1763AB;}" +
                ".kpi-sub{color:#475569;font-size:11px;}" +
                ".split-layout{display:grid;grid-template-columns:minmax(0,1fr) 340px;gap:14px;align-items:start;}" +
                ".inspector-pane{background:#FFFFFF;border:1px solid #E2E8F0;border-radius:10px;padding:16px;position:sticky;top:16px;box-shadow:0 1px 3px rgba(15,23,42,0.03);}" +
                ".search-box{padding:8px 12px;border-radius:6px;border:1px solid #CBD5E1;background:#FFFFFF;color:#0F172A;width:100%;margin-bottom:12px;}" +
                "table{width:100%;border-collapse:collapse;font-size:12px;}" +
                "th,td{padding:8px 10px;border-bottom:1px solid #E2E8F0;text-align:left;}" +
                "th{background:#F1F5F9;color:#334155;font-size:11px;text-transform:uppercase;}" +
                "tr.exec-row:hover{background:#F0F7FF;}" +
                "tr.exec-row.active-row{background:#E0F2FE;outline:1px solid #1763AB;}" +
                ".badge{color:#fff;padding:2px 8px;border-radius:999px;font-size:11px;font-weight:700;}" +
                ".act-btn{display:inline-flex;align-items:center;justify-content:center;gap:5px;text-decoration:none;font-size:11px;font-weight:700;padding:4px 8px;border-radius:5px;background:#EFF6FF;color:#1763AB;border:1px solid #BFDBFE;}" +
                "code{color:#1763AB;font-weight:700;}" +
                "html.prm-dark body,html[data-theme='dark'] body{background:#0B111E;color:#F8FAFC;}" +
                "html.prm-dark .card,html[data-theme='dark'] .card," +
                "html.prm-dark .kpi,html[data-theme='dark'] .kpi," +
                "html.prm-dark .inspector-pane,html[data-theme='dark'] .inspector-pane" +
                "{background:#111927;border-color:#263449;color:#F8FAFC;box-shadow:0 2px 8px rgba(0,0,0,0.35);}" +
                "html.prm-dark h1,html[data-theme='dark'] h1," +
                "html.prm-dark h2,html[data-theme='dark'] h2," +
                "html.prm-dark #execInspTitle,html[data-theme='dark'] #execInspTitle" +
                "{color:#F8FAFC !important;}" +
                "html.prm-dark .sub,html[data-theme='dark'] .sub," +
                "html.prm-dark .kpi-label,html[data-theme='dark'] .kpi-label," +
                "html.prm-dark .kpi-sub,html[data-theme='dark'] .kpi-sub" +
                "{color:#94A3B8;}" +
                "html.prm-dark .kpi-val,html[data-theme='dark'] .kpi-val{color:#F8FAFC !important;}" +
                "html.prm-dark .kpi-val.tone-info,html[data-theme='dark'] .kpi-val.tone-info{color:#60A5FA !important;}" +
                "html.prm-dark .kpi-val.tone-good,html[data-theme='dark'] .kpi-val.tone-good{color:#34D399 !important;}" +
                "html.prm-dark .kpi-val.tone-warn,html[data-theme='dark'] .kpi-val.tone-warn{color:#FBBF24 !important;}" +
                "html.prm-dark .kpi-val.tone-bad,html[data-theme='dark'] .kpi-val.tone-bad{color:#F87171 !important;}" +
                "html.prm-dark .pill,html[data-theme='dark'] .pill{background:#172235;color:#93C5FD;border-color:#2E4A72;}" +
                "html.prm-dark .search-box,html[data-theme='dark'] .search-box{background:#0F172A;color:#F8FAFC;border-color:#334155;}" +
                "html.prm-dark .search-box::placeholder,html[data-theme='dark'] .search-box::placeholder{color:#64748B;}" +
                "html.prm-dark table,html[data-theme='dark'] table{background:#111927;color:#E2E8F0;}" +
                "html.prm-dark th,html[data-theme='dark'] th{background:#172235;color:#94A3B8;border-color:#263449;}" +
                "html.prm-dark td,html[data-theme='dark'] td{border-color:#1E293B;color:#E2E8F0;}" +
                "html.prm-dark tbody tr,html[data-theme='dark'] tbody tr{background:#111927;}" +
                "html.prm-dark tbody tr:nth-child(even),html[data-theme='dark'] tbody tr:nth-child(even){background:#0E1624;}" +
                "html.prm-dark tr.exec-row:hover,html[data-theme='dark'] tr.exec-row:hover," +
                "html.prm-dark tr.exec-row:hover td,html[data-theme='dark'] tr.exec-row:hover td" +
                "{background:#172235;}" +
                "html.prm-dark tr.exec-row.active-row,html[data-theme='dark'] tr.exec-row.active-row," +
                "html.prm-dark tr.exec-row.active-row td,html[data-theme='dark'] tr.exec-row.active-row td" +
                "{background:#1E3A5F;color:#F8FAFC;}" +
                "html.prm-dark tr.exec-row.active-row,html[data-theme='dark'] tr.exec-row.active-row{outline:1px solid #3B82F6;}" +
                "html.prm-dark .act-btn,html[data-theme='dark'] .act-btn{background:#172235;color:#93C5FD;border-color:#2E4A72;}" +
                "html.prm-dark .act-btn:hover,html[data-theme='dark'] .act-btn:hover{background:#1E3A8A;color:#FFFFFF;border-color:#3B82F6;}" +
                "html.prm-dark code,html[data-theme='dark'] code{color:#60A5FA;}" +
                "html.prm-dark .exec-insp-eyebrow,html[data-theme='dark'] .exec-insp-eyebrow{color:#60A5FA !important;}" +
                "html.prm-dark #execInspBody,html[data-theme='dark'] #execInspBody" +
                "{background:#172235 !important;border-color:#263449 !important;color:#E2E8F0 !important;}" +
                "html.prm-dark #execLiveStatus,html[data-theme='dark'] #execLiveStatus" +
                "{background:#064E3B !important;border-color:#059669 !important;color:#A7F3D0 !important;}" +
                "</style></head>" +
                "<body>" +
                $"<div class='card prm-exec-header-card'><div class='header-row'><div class='header-brand-left'>{logoHtml}<h1>{escTitle}</h1></div><span class='pill'>{escBadge}</span></div><p class='sub'>{escSub}</p></div>" +
                $"<div class='kpi-grid'>{kpiBuilder}</div>" +
                "<div class='split-layout'>" +
                "<div>" + string.Join(string.Empty, htmlSecs) + "</div>" +
                "<aside class='inspector-pane' id='liveExecutiveInspector'>" +
                "<div class='exec-insp-eyebrow' style='font-size:11px;font-weight:800;color:#1763AB;text-transform:uppercase;margin-bottom:6px;'>CANLI SATIR DENETÇİSİ</div>" +
                "<div id='execInspTitle' style='font-size:15px;font-weight:800;color:#0F172A;margin-bottom:8px;'>Bir Satır Seçin</div>" +
                $"<div id='execInspSvgBox' style='margin-bottom:8px;'>{execGaugeSvg}</div>" +
                "<div id='execInspBody' style='background:#F8FAFC;border:1px solid #E2E8F0;border-radius:8px;padding:10px;font-size:12px;color:#334155;margin-bottom:10px;'>Tablodan bir kayda tıkladığınızda özet detayları burada görüntülenir.</div>" +
                "<div id='execLiveStatus' role='status' aria-live='polite' style='display:none;background:#ECFDF5;border:1px solid #A7F3D0;color:#065F46;border-radius:6px;padding:6px 8px;font-size:11px;font-weight:700;margin-bottom:8px;'></div>" +
                "<div style='display:flex;gap:6px;flex-wrap:wrap;'>" +
                "<a id='execInspFocusBtn' class='act-btn' href='revit://veltavex?cmd=focus&amp;ids=' style='flex:1;padding:7px;'><svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.7' aria-hidden='true'><circle cx='8' cy='8' r='5'/><circle cx='8' cy='8' r='1.6' fill='currentColor'/><path d='M8 1v2M8 13v2M1 8h2M13 8h2'/></svg>Odakla</a>" +
                "<a id='execInspBoxBtn' class='act-btn' href='revit://veltavex?cmd=sectionbox&amp;ids=' style='flex:1;padding:7px;'><svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M8 1.5l6 3.3v6.4L8 14.5l-6-3.3V4.8L8 1.5z'/><path d='M2 4.8l6 3.4 6-3.4M8 8.2v6.3'/></svg>3B Kesit</a>" +
                "<a class='act-btn' href='revit://veltavex?cmd=inspect_revit_selection' style='width:100%;padding:6px;margin-top:4px;'><svg width='13' height='13' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.7' aria-hidden='true'><path d='M13.5 8a5.5 5.5 0 1 1-1.6-3.9'/><path d='M13.5 2.5v3h-3'/></svg>Revit Seçimini Sorgula</a>" +
                "</div>" +
                "</aside></div>" +
                "<script>" +
                "var __execFilterTimers={};" +
                "function filterSectionTableNow(inputEl, tableId){var q=((inputEl&&inputEl.value)||'').trim();var qLow=q.toLowerCase();var trs=document.querySelectorAll('#'+tableId+' tbody tr');for(var i=0;i<trs.length;i++){var rtxt=trs[i].__prmRowTxt;if(rtxt===undefined){rtxt=String(trs[i].innerText||trs[i].textContent||'');trs[i].__prmRowTxt=rtxt;}var ok=!q||(window.__prmTrMatch?window.__prmTrMatch(rtxt,q):(rtxt.toLowerCase().indexOf(qLow)>=0));trs[i].style.display=ok?'':'none';}}" +
                "function filterSectionTable(inputEl, tableId, immediate){if(immediate){return filterSectionTableNow(inputEl, tableId);}clearTimeout(__execFilterTimers[tableId]);__execFilterTimers[tableId]=setTimeout(function(){filterSectionTableNow(inputEl, tableId);},150);}" +
                "function selectExecRow(tr){var all=document.querySelectorAll('.exec-row');for(var i=0;i<all.length;i++)all[i].classList.remove('active-row');tr.classList.add('active-row');var fid=tr.getAttribute('data-id')||'-';var rsum=tr.getAttribute('data-summary')||'-';" +
                "document.getElementById('execInspTitle').textContent='Kayıt #' + fid;" +
                "var sId=document.getElementById('execSvgIdTxt');if(sId)sId.textContent='ID: #' + fid;" +
                "var sSum=document.getElementById('execSvgSumTxt');if(sSum)sSum.textContent=rsum.slice(0,18);" +
                "document.getElementById('execInspBody').textContent=rsum;" +
                "document.getElementById('execInspFocusBtn').setAttribute('href','revit://veltavex?cmd=focus&ids='+encodeURIComponent(fid));" +
                "var bBtn=document.getElementById('execInspBoxBtn');if(bBtn)bBtn.setAttribute('href','revit://veltavex?cmd=sectionbox&ids='+encodeURIComponent(fid));}" +
                "window.onRevitActionCompleted=function(statusText){var st=document.getElementById('execLiveStatus');if(st){st.textContent=statusText||'Revit işlemi tamamlandı.';st.style.display='block';}};" +
                "window.onRevitSelectionInspected=function(idsCsv, statusText){window.onRevitActionCompleted(statusText);" +
                "var firstId=String(idsCsv||'').split(',')[0].trim();if(!firstId)return;var all=document.querySelectorAll('.exec-row');" +
                "for(var i=0;i<all.length;i++){if(all[i].getAttribute('data-id')===firstId){selectExecRow(all[i]);all[i].scrollIntoView({behavior:'smooth',block:'center'});break;}}};" +
                "window.addEventListener('DOMContentLoaded',function(){var f=document.querySelector('.exec-row');if(f)selectExecRow(f);});" +
                "</script>" +
                "</body></html>";

            // In the embedded script, the filter caches each row's text on its first search. If
            // the host defines window.__prmTrMatch, it uses that matcher instead of a
            // case-insensitive substring test. onRevitSelectionInspected takes the first id of a
            // comma-separated list, selects the row whose data-id equals it exactly and scrolls it
            // into view. On load, the first row is selected.
            return outHtml;
        }

        /// <summary>Persists clean structured document to filesystem directory and launches analytical browser interface.</summary>
        public static string SaveAndOpenHtmlReport(
            string htmlText,
            string defaultPrefix = "veltavex_report",
            string outputPath = null,
            bool openBrowser = false,
            string title = null,
            object classicWin = null,
            object doc = null,
            object uidoc = null,
            object customHandler = null)
        {
            // A null, empty or whitespace output path falls back to a file in the temp folder
            // named after the prefix. For example, "audit" becomes <temp>/audit.html, while
            // "Audit.HTML" is kept as it is. Repeated calls with the same prefix overwrite the
            // same file.
            string targetPath = outputPath ?? string.Empty;

            if (string.IsNullOrWhiteSpace(targetPath))
            {
                string safePref = SafeStr(string.IsNullOrWhiteSpace(defaultPrefix) ? "veltavex_report" : defaultPrefix).Trim();
                if (!safePref.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) safePref += ".html";
                targetPath = Path.Combine(Path.GetTempPath(), safePref);
            }

            // Branding is injected before writing, and every later step works on this branded
            // text, including the title lookup and the launcher.
            string fullHtml = BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(SafeStr(htmlText), 24);

            // The parent folder is created when missing, so a path inside a new folder can be
            // written.
            string dirPath = Path.GetDirectoryName(Path.GetFullPath(targetPath));
            if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);

            // The file is written as UTF-8 without a byte-order mark. An existing file is
            // overwritten, and write failures propagate to the caller.
            File.WriteAllText(targetPath, fullHtml, new UTF8Encoding(false));

            // When no title is passed, the text between the first <title> and the first </title>
            // is used, still in its escaped form. For "<title>Audit</title>" at position 0, the
            // start is 7 and the end 12, giving "Audit". An empty title element fails the length
            // test, and the title stays as passed.
            string reportTitle = title;
            if (string.IsNullOrEmpty(reportTitle) && !string.IsNullOrEmpty(fullHtml))
            {
                try
                {
                    int tIdx = fullHtml.IndexOf("<title>", StringComparison.OrdinalIgnoreCase);
                    int tEnd = fullHtml.IndexOf("</title>", StringComparison.OrdinalIgnoreCase);
                    if (tIdx >= 0 && tEnd > tIdx + 7)
                    {
                        reportTitle = fullHtml.Substring(tIdx + 7, tEnd - (tIdx + 7)).Trim();
                    }
                }
                catch
                {
                    // Any failure during the lookup leaves the title null, so the launcher falls
                    // back to the prefix.
                    reportTitle = null;
                }
            }

            // The launcher gets the branded HTML as well as the saved path. The display title
            // falls back to the prefix and then to a fixed caption.
            if (openBrowser)
            {
                ReportLauncher.OpenSavedHtmlReport(
                    fullHtml,
                    reportTitle ?? defaultPrefix ?? "Veltavex — Kurumsal BIM Raporu",
                    targetPath,
                    doc,
                    uidoc,
                    customHandler,
                    classicWin,
                    null,
                    true);
            }

            // The path is returned whether or not the browser was opened. It is the path as given
            // or the temp path built above, not normalized.
            return targetPath;
        }

        /// <summary>Writes 3D model parameters reports directly as structured columns.</summary>
        public static Dictionary<string, object> SaveAndOpenHtmlReport(
            string title,
            string subtitle,
            IEnumerable kpis,
            IEnumerable columns,
            IEnumerable rows,
            string defaultFilename = null,
            string outputPath = null,
            bool openBrowser = false,
            object classicWin = null,
            object doc = null,
            object uidoc = null,
            object customHandler = null)
        {
            // Columns are normalized here so the section can be typed. TryExtractSection
            // normalizes them again, which passes ExecutiveReportColumn items through unchanged.
            var colMaps = NormalizeColumns(columns);
            // rows is read once into a list, so the count returned below and the later passes in
            // the builder see the same items. A null rows gives an empty table.
            var rowsList = rows != null ? rows.Cast<object>().ToList() : new List<object>();

            var section = new ExecutiveReportSection
            {
                Title = title,
                Subtitle = subtitle ?? string.Empty,
                Columns = colMaps,
                Rows = rowsList
            };

            // title serves as both the page title and the single section's heading. The file name
            // comes from defaultFilename, not from the title.
            string htmlTxt = BuildExecutiveHtmlReport(title, subtitle, kpis, new[] { section });
            string actualDefFilename = !string.IsNullOrWhiteSpace(defaultFilename) ? defaultFilename : "veltavex_report";
            // Saving receives the unbranded HTML and brands it itself. A non-empty title is passed
            // explicitly, so the <title> lookup is skipped.
            string writeOut = SaveAndOpenHtmlReport(htmlTxt, actualDefFilename, outputPath, openBrowser, title, classicWin, doc, uidoc, customHandler);
            // The returned html is branded separately from the same unbranded text rather than
            // read back from the file.
            string styledHtml = BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(htmlTxt, 24);

            // row_count counts the raw row items, including any that section extraction drops
            // because they are neither dictionaries nor lists.
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["html"] = styledHtml,
                ["output_path"] = writeOut,
                ["row_count"] = rowsList.Count
            };
        }

        /// <summary>Aggregates tabular and KPI indices into dynamic numeric diagnostic counters.</summary>
        public static Dictionary<string, object> SummarizeExecutiveReportPayloadMetrics(
            IEnumerable kpis = null,
            IEnumerable sections = null)
        {
            // All four tone keys start at zero, so the result always reports each of them even
            // when no KPI uses it.
            var toneCounts = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                ["good"] = 0,
                ["warn"] = 0,
                ["bad"] = 0,
                ["info"] = 0
            };

            int kpiCount = 0;
            if (kpis != null)
            {
                foreach (var item in kpis)
                {
                    // Only dictionary and typed KPIs are counted; tuples, key/value pairs and
                    // lists that the HTML builder would render as cards are not.
                    if (item is IDictionary || item is IDictionary<string, object> || item is ExecutiveKpi)
                    {
                        kpiCount++;
                        TryExtractKpi(item, out _, out _, out _, out string tRaw);
                        // The extracted tone is lowered but not trimmed. "good" counts as good,
                        // while " good " or an empty tone falls into info, unlike the card
                        // rendering, which trims first.
                        if (toneCounts.ContainsKey(tRaw)) toneCounts[tRaw]++;
                        else toneCounts["info"]++;
                    }
                }
            }

            int sectCount = 0;
            int tableRowsTotal = 0;
            if (sections != null)
            {
                foreach (var sec in sections)
                {
                    // A section counts when TryExtractSection accepts it, including one with no
                    // rows. For the same input, total_table_rows matches the row total the builder
                    // prints in the gauge.
                    if (TryExtractSection(sec, out _, out _, out _, out var rows))
                    {
                        sectCount++;
                        tableRowsTotal += rows.Count;
                    }
                }
            }

            // Counts are boxed into a fresh dictionary, so tone_counts has the same object-valued
            // shape as the outer result.
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["kpi_count"] = kpiCount,
                ["section_count"] = sectCount,
                ["total_table_rows"] = tableRowsTotal,
                ["tone_counts"] = toneCounts.ToDictionary(kv => kv.Key, kv => (object)kv.Value, StringComparer.Ordinal)
            };
        }
    }
}
