/*
 * Turns loosely typed audit records for dimension chains and walls into status rows, then plans
 * paper-space text offsets for crowded dimension segments and renders them as SVG previews, a
 * health donut, an HTML preview dock and dry-run plans. EvaluateDimension and EvaluateWall build
 * rows that Finding reshapes into findings. Those findings feed
 * PlanDimensionSegmentStaggerVectors, whose plans InjectDimensionStaggerPreviewDock and
 * BuildDryRunPlan both key by element id. SummarizeDimensionAuditHealth reduces an audit summary
 * to counts, a score and a grade, and RenderHealthDonutSvg draws that result. Lookups fall back to
 * defaults on missing keys, but element IDs in the two Evaluate methods throw on bad input. The
 * class has no fields, so calls share no state and can run in any order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.DimensionInspector
{
    /// <summary>
    /// Every member is static and works only on the dictionaries and values passed in. Key names
    /// and status strings are the contract between the evaluators, the summariser and the planners.
    /// </summary>
    public static class DimensionAuditRules
    {
        /// <summary>
        /// A missing key yields the fallback. A key that is present but holds null yields null, not
        /// the fallback.
        /// </summary>
        static object Get(IDictionary<string, object> row, string key, object fallback = null)
        {
            object value;
            return row.TryGetValue(key, out value) ? value : fallback;
        }

        /// <summary>
        /// Convert.ToString turns a stored null into an empty string, so a present-but-null key
        /// gives "" rather than the fallback. This is why callers check Length == 0 again
        /// afterwards.
        /// </summary>
        static string Text(IDictionary<string, object> row, string key, string fallback = "")
        {
            return Convert.ToString(Get(row, key, fallback), CultureInfo.InvariantCulture) ?? fallback;
        }

        static double Number(IDictionary<string, object> row, string key, double fallback = 0.0)
        {
            return Convert.ToDouble(Get(row, key, fallback), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts boxed integers or strings of ASCII digits and returns a value above zero,
        /// otherwise throws. There are two stages: a type and character screen, then an Int64
        /// parse. For example, "0" passes the screen but fails the positivity check.
        /// "99999999999999999999" passes the screen but overflows. Both raise the second message.
        /// </summary>
        static long Identifier(object value)
        {
            var text = value as string;
            // Screening the characters first rejects signs, spaces, separators and non-ASCII
            // digits before parsing. Booleans and floating types are rejected even when they hold
            // a whole number.
            if (value == null || value is bool || value is double || value is float || (text != null && text.Length == 0) || (text != null && text.Any(character => character < '0' || character > '9')))
                throw new ArgumentException("Element ID must be a positive Int64 integer or decimal string.");
            long result;
            // NumberStyles.None allows nothing but digits, so a boxed decimal such as 5.5 fails
            // here. It becomes "5.5", and that cannot parse.
            if (!long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out result) || result <= 0)
                throw new ArgumentException("Element ID is outside the supported Int64 range.");
            return result;
        }

        /// <summary>
        /// Builds one readability row for a dimension chain. It lays the positive segment lengths
        /// end to end, asks the solver for a text layout at the view scale, then counts segments
        /// whose span on paper is narrower than their text box. It also counts segments the solver
        /// could not place without collision. These two counts, together with the user-modified
        /// flag, choose the status. Missing or malformed numeric fields fall back to defaults, but
        /// an invalid dimension_id throws.
        /// </summary>
        public static Dictionary<string, object> EvaluateDimension(IDictionary<string, object> record)
        {
            var identifier = Identifier(Get(record, "dimension_id"));
            var styleName = Text(record, "style_name", "Linear Dimension");
            // Needed because a present-but-empty or null style_name comes back from Text as ""
            // instead of the default.
            if (styleName.Length == 0) styleName = "Linear Dimension";

            // Each entry must convert to double or the call throws. Zero and negative lengths are
            // dropped, so they neither form segments nor affect the minimum length.
            var raw = Get(record, "segment_lengths_mm") as System.Collections.IEnumerable;
            var lengths = raw == null
                ? new List<double>()
                : raw.Cast<object>().Select(value => Convert.ToDouble(value, CultureInfo.InvariantCulture)).Where(value => value > 0).ToList();
            // The cast truncates toward zero, so a scale of 50.9 becomes 50.
            var scale = (int)Number(record, "view_scale", 50);
            // A zero scale becomes 50, and a negative one is raised to 1. For example, -20 gives
            // Math.Max(1, -20) = 1. This keeps the paper-length division below from using zero.
            var safeScale = Math.Max(1, scale == 0 ? 50 : scale);
            var textHeightPaper = Number(record, "text_height_paper_mm", 2.5);
            var widthFactor = Number(record, "width_factor", 1.0);
            // Only an exact zero is replaced. A negative text height or width factor passes
            // through to the solver unchanged.
            if (textHeightPaper == 0) textHeightPaper = 2.5;
            if (widthFactor == 0) widthFactor = 1.0;
            // Only a real boolean true counts as modified. The string "true" or the number 1 is
            // treated as unmodified.
            var modified = Get(record, "is_user_modified", false) is bool && (bool)Get(record, "is_user_modified", false);

            // The cursor holds the running chain position in feet, at 304.8 mm per foot. For
            // example, lengths 2400 and 120 give segments 0–7.874 ft and 7.874–8.268 ft.
            var cursor = 0.0;
            var segments = new List<DimensionSegmentInput>();
            foreach (var lengthMm in lengths)
            {
                segments.Add(new DimensionSegmentInput { StartFt = cursor, EndFt = cursor + lengthMm / 304.8 });
                cursor += lengthMm / 304.8;
            }
            // The layout items are read below only through SpanPaperMm, BoxWPaperMm and
            // CollisionFree. Each item stands for one laid-out segment.
            var layout = DimensionInspectorSolver.SolveRowTextLayout(
                segments, safeScale, textHeightPaper, widthFactor, 0.6, null, null, null, null, null, null, null);
            // A segment is short when its paper span is narrower than its text box. The 1e-6
            // tolerance keeps an exactly equal span from counting as short.
            var shortCount = layout.Count(item => item.SpanPaperMm + 1.0e-6 < item.BoxWPaperMm);
            var unresolvedCount = layout.Count(item => !item.CollisionFree);
            // The shortest model length is divided by the scale. For example, 120 mm at 1:50 gives
            // 2.4 mm on paper. A chain with no usable segments reports 0.
            var minPaper = lengths.Count > 0 ? lengths.Min() / safeScale : 0.0;
            var minPaperRounded = PyText.Round(minPaper, 1);
            var textHeightRounded = PyText.Round(textHeightPaper, 1);

            // Branch order sets the priority. With no short segments the row is Clear. Otherwise a
            // user modification wins and is left alone. Otherwise any collision the solver could
            // not resolve makes it Crowded. Only the remaining case is Auto-Staggerable.
            string status;
            bool needsAction;
            string detail;
            if (shortCount == 0)
            {
                status = "Clear";
                needsAction = false;
                detail = string.Format(CultureInfo.InvariantCulture, "{0} segment(s), min {1:F1} mm on paper (1:{2})", lengths.Count, minPaperRounded, safeScale);
            }
            else if (modified)
            {
                status = "User Modified (Preserved)";
                needsAction = false;
                detail = shortCount + " short segment(s); manual text offset preserved";
            }
            else if (unresolvedCount > 0)
            {
                status = "Crowded / Needs Review";
                needsAction = true;
                detail = string.Format(CultureInfo.InvariantCulture, "{0} short segment(s) (min {1:F1} mm paper), {2} unresolvable collision(s)", shortCount, minPaperRounded, unresolvedCount);
            }
            else
            {
                status = "Auto-Staggerable";
                needsAction = true;
                detail = string.Format(CultureInfo.InvariantCulture, "{0} short segment(s) (min {1:F1} mm paper < {2:F1} mm text box) can be staggered", shortCount, minPaperRounded, textHeightRounded);
            }

            // can_auto_stagger is true for both needs-action statuses.
            // PlanDimensionSegmentStaggerVectors and BuildDryRunPlan later read it. The minimum
            // paper length is stored to two decimals, while the detail text shows one.
            return new Dictionary<string, object> {
                {"element_id", identifier}, {"element_id_text", identifier.ToString(CultureInfo.InvariantCulture)},
                {"domain", "Dimension Readability"}, {"style_name", styleName}, {"segment_count", lengths.Count},
                {"short_segment_count", shortCount}, {"min_paper_length_mm", Veltavex.Shared.Core.PyText.Round(minPaper, 2)},
                {"view_scale", safeScale}, {"status", status}, {"needs_action", needsAction},
                {"can_auto_stagger", (status == "Auto-Staggerable" || status == "Crowded / Needs Review") && !modified},
                {"detail", detail}
            };
        }

        /// <summary>
        /// Builds one wall-end-reference row. The number of missing ends and a mitered flag choose
        /// among three statuses. A caller-supplied message replaces the generated detail whenever
        /// the wall has problems.
        /// </summary>
        public static Dictionary<string, object> EvaluateWall(IDictionary<string, object> record)
        {
            var identifier = Identifier(Get(record, "wall_id"));
            // The fallback name embeds the parsed identifier, for example "Wall 123". It is
            // applied again on the next line because a null or empty wall_name comes back as "".
            var name = Text(record, "wall_name", "Wall " + identifier);
            if (name.Length == 0) name = "Wall " + identifier;
            var length = Number(record, "length_mm", 0.0);
            var rawMissing = Get(record, "missing_ends") as System.Collections.IEnumerable;
            // Every missing_ends entry must be a string-keyed dictionary, or Cast throws. A
            // missing or null list means zero missing ends.
            var missing = rawMissing != null ? rawMissing.Cast<IDictionary<string, object>>().ToList() : new List<IDictionary<string, object>>();
            // The wall is mitered if the record-level flag is a true boolean or if any missing-end
            // entry carries a true boolean flag. Non-boolean flag values count as false.
            var mitered = Get(record, "mitered_or_slanted", false) is bool && (bool)Get(record, "mitered_or_slanted", false) || missing.Any(item => { bool miteredOrSlanted = false; var miteredValue = Get(item, "mitered_or_slanted", false); if (miteredValue is bool) { miteredOrSlanted = (bool)miteredValue; } return miteredOrSlanted; });
            var message = Text(record, "message", "");

            string status;
            bool needsAction;
            string detail;
            // A wall with no missing ends is valid even when a mitered flag is set. The mitered
            // status is reached only when at least one end is missing.
            if (missing.Count == 0)
            {
                status = "Both Ends Valid";
                needsAction = false;
                detail = string.Format(CultureInfo.InvariantCulture, "Start and end planar references resolved ({0:F0} mm)", Veltavex.Shared.Core.PyText.Round(length, 0));
            }
            else if (mitered)
            {
                status = "Mitered / Slanted End";
                needsAction = true;
                // Length is rounded to whole millimetres for the text. The returned length_mm
                // keeps one decimal.
                detail = message.Length > 0 ? message : string.Format(CultureInfo.InvariantCulture, "{0} end(s) mitered or non-orthogonal ({1:F0} mm)", missing.Count, Veltavex.Shared.Core.PyText.Round(length, 0));
            }
            else
            {
                status = "Missing Extremal Reference";
                needsAction = true;
                detail = message.Length > 0 ? message : string.Format(CultureInfo.InvariantCulture, "{0} end(s) lack a stable extremal planar reference ({1:F0} mm)", missing.Count, Veltavex.Shared.Core.PyText.Round(length, 0));
            }
            // needs_action is false only for Both Ends Valid.
            return new Dictionary<string, object> {
                {"element_id", identifier}, {"element_id_text", identifier.ToString(CultureInfo.InvariantCulture)},
                {"domain", "Wall End References"}, {"wall_name", name}, {"length_mm", Veltavex.Shared.Core.PyText.Round(length, 1)},
                {"missing_end_count", missing.Count}, {"mitered_or_slanted", mitered}, {"status", status},
                {"needs_action", needsAction}, {"detail", detail}
            };
        }

        /// <summary>
        /// Reshapes an evaluator row into a finding with a category, a bracketed label and the
        /// shared status fields. For example, "Linear Dimension [ID 42]". Missing keys throw. For
        /// walls the &amp;&amp; short-circuits before can_auto_stagger is read, which matters
        /// because EvaluateWall rows do not carry that key.
        /// </summary>
        public static Dictionary<string, object> Finding(Dictionary<string,object> item, bool wall=false)
        {
            return new Dictionary<string,object>{{"element_id",item["element_id"]},{"element_id_text",item["element_id_text"]},{"category",item["domain"]},{"label",(string)item[wall?"wall_name":"style_name"]+" [ID "+item["element_id_text"]+"]"},{"status",item["status"]},{"needs_action",item["needs_action"]},{"can_auto_stagger",!wall && (bool)item["can_auto_stagger"]},{"detail",item["detail"]}};
        }

        /// <summary>
        /// Reads a key from either a generic or a non-generic dictionary. Any other object, a null
        /// object or an absent key all yield null, so callers can pass plans, findings or nulls
        /// without type checks.
        /// </summary>
        static object GetFieldVal(object obj, string key)
        {
            if (obj == null) return null;
            var d = obj as IDictionary<string, object>;
            if (d != null) { object v; return d.TryGetValue(key, out v) ? v : null; }
            var nd = obj as System.Collections.IDictionary;
            if (nd != null) { return nd.Contains(key) ? nd[key] : null; }
            return null;
        }

        /// <summary>
        /// Native doubles and floats are used unless NaN or infinite. Integral types and decimal
        /// convert directly. Anything else is parsed from its invariant text, and a failed parse
        /// returns the fallback. NumberStyles.Float takes "6.5" or "1e3", but a thousands-separated
        /// "1,500" is rejected.
        /// </summary>
        internal static double GetDoubleVal(object obj, string key, double fallback)
        {
            object v = GetFieldVal(obj, key);
            if (v == null) return fallback;
            if (v is double) { double dd = (double)v; return double.IsNaN(dd) || double.IsInfinity(dd) ? fallback : dd; }
            if (v is float) { float ff = (float)v; return float.IsNaN(ff) || float.IsInfinity(ff) ? fallback : ff; }
            if (v is int || v is long || v is short || v is byte || v is decimal) return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
            double parsed;
            if (double.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed)) return parsed;
            return fallback;
        }

        /// <summary>
        /// Accepts positive integers stored as long, int, short or byte, or given as digit strings.
        /// Floating types and decimal are refused even when they hold a whole number. When it
        /// returns false, parsed may still hold the rejected value, for example -5 from an int.
        /// Callers must rely only on the return value.
        /// </summary>
        public static bool TryParsePositiveInt64(object value, out long parsed)
        {
            parsed = 0L;
            if (value == null || value is bool || value is double || value is float || value is decimal) return false;
            if (value is long) { long l0 = (long)value; parsed = l0; return l0 > 0L; }
            if (value is int) { int i0 = (int)value; parsed = i0; return i0 > 0; }
            if (value is short) { short s0 = (short)value; parsed = s0; return s0 > 0; }
            if (value is byte) { byte b0 = (byte)value; parsed = b0; return b0 > 0; }
            // Other types, such as uint or ulong, go through their invariant text and the same
            // digit check as strings.
            string s = (value as string) ?? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            if (s == null || s.Length == 0) return false;
            // The normalised buffer has the same length as the input, because each accepted
            // character maps to exactly one ASCII digit.
            var buf = new char[s.Length];
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (c >= '0' && c <= '9') { buf[i] = c; continue; }
                // Char.IsDigit also accepts decimal digits from other scripts. Each one is
                // rewritten to its ASCII equivalent, so a string of Arabic-Indic digits parses to
                // the same number as ASCII "123".
                if (Char.IsDigit(c)) { int dv = CharUnicodeInfo.GetDecimalDigitValue(c); if (dv < 0 || dv > 9) return false; buf[i] = (char)('0' + dv); continue; }
                return false;
            }
            return Int64.TryParse(new string(buf), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out parsed) && parsed > 0;
        }

        /// <summary>
        /// Collapses the try-pattern into a single value. Callers pass 0 and treat any result of 0
        /// or below as "no valid id".
        /// </summary>
        public static long SafePositiveInt64(object value, long defaultValue = 0L)
        {
            long parsed;
            return TryParsePositiveInt64(value, out parsed) ? parsed : defaultValue;
        }

        /// <summary>
        /// Splits pasted text on runs of commas, semicolons and whitespace. Valid ids are kept
        /// once, in first-seen order, and every bad token is kept in order, duplicates included.
        /// For example, "12, 7;12 x" gives ids [12, 7] and invalid ["x"]. Null or blank input
        /// returns two empty lists.
        /// </summary>
        public static (List<long>, List<string>) ParsePositiveInt64BatchText(string rawText)
        {
            var ids = new List<long>();
            var invalid = new List<string>();
            string text = (rawText ?? string.Empty).Trim();
            if (text.Length == 0) return (ids, invalid);
            var seen = new HashSet<long>();
            // The extra Trim and empty check cover empty tokens that Regex.Split produces, which
            // never reach the parser.
            foreach (string token in Regex.Split(text, "[,;\\s]+")) {
                string t = token.Trim();
                if (t.Length == 0) continue;
                long parsed;
                if (TryParsePositiveInt64(t, out parsed)) { if (seen.Add(parsed)) ids.Add(parsed); }
                else { invalid.Add(t); }
            }
            return (ids, invalid);
        }

        /// <summary>
        /// Turns findings into alternating text-offset plans on paper and in the model. Findings
        /// qualify through the auto-stagger flag or a status containing "Short" or "CROWD". The 1st
        /// candidate goes up-right and the 2nd down-left. The 3rd and 4th repeat that pattern with
        /// the offset times 1.65, and the cycle restarts at the 5th. With a base of 6 and scale 50,
        /// dy runs +6, -6, +9.9, -9.9, +6, … mm, and model dy for the 3rd is 495 mm.
        /// </summary>
        public static Dictionary<string,object> PlanDimensionSegmentStaggerVectors(IEnumerable findings, double viewScale=50.0, double baseTextOffsetMm=6.0)
        {
            // A non-positive scale becomes 50, and any value below 1, such as 0.5, is raised to 1.
            double safeScale = Math.Max(1.0, viewScale > 0 ? viewScale : 50.0);
            // A non-positive base offset becomes 6 mm, and anything under 2 mm is raised to 2 mm.
            double safeBaseOffset = Math.Max(2.0, baseTextOffsetMm > 0 ? baseTextOffsetMm : 6.0);
            var plans = new List<Dictionary<string,object>>();
            int candidateIndex = 0;
            if (findings != null) {
                foreach (object item in findings) {
                    if (item == null) continue;
                    bool auto = PyText.Truthy(GetFieldVal(item, "can_auto_stagger"));
                    string status = PyText.Str(GetFieldVal(item, "status"));
                    // The status test is case-insensitive, so "Crowded / Needs Review" matches
                    // through "CROWD" even when can_auto_stagger is false or absent.
                    if (!auto && status.IndexOf("Short", StringComparison.OrdinalIgnoreCase) < 0 && status.IndexOf("CROWD", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Only qualifying findings advance the index, so skipped findings do not break
                    // the up/down alternation.
                    candidateIndex++;
                    double direction = (candidateIndex % 2 == 1) ? 1.0 : -1.0;
                    // dx does not use the stagger factor: it stays ±2.5 mm and only its sign
                    // follows the direction.
                    double stagger = ((candidateIndex - 1) % 4) < 2 ? 1.0 : 1.65;
                    double dyOffset = Math.Round(direction * safeBaseOffset * stagger, 2);
                    double dxOffset = Math.Round(direction * 2.5, 2);
                    object eidVal = GetFieldVal(item, "element_id");
                    // element_id keeps the value exactly as supplied. element_id_text holds the
                    // canonical integer text when the value parses, otherwise the raw value as a
                    // string. Consumers match plans on that text.
                    long eidLong = SafePositiveInt64(eidVal, 0L);
                    string eidText = eidLong > 0 ? eidLong.ToString(CultureInfo.InvariantCulture) : PyText.Str(eidVal);
                    plans.Add(new Dictionary<string,object>(StringComparer.Ordinal){
                        {"element_id", eidVal}, {"element_id_text", eidText},
                        {"stagger_direction", direction > 0 ? "UP_RIGHT" : "DOWN_LEFT"},
                        {"paper_offset_dx_mm", dxOffset}, {"paper_offset_dy_mm", dyOffset},
                        {"model_offset_dx_mm", Math.Round(dxOffset * safeScale, 1)}, {"model_offset_dy_mm", Math.Round(dyOffset * safeScale, 1)}, {"enable_leader", true}
                    });
                }
            }
            // The scale reported back is the clamped value rounded to an integer.
            return new Dictionary<string,object>(StringComparer.Ordinal){{"stagger_candidate_count",plans.Count},{"view_scale",(int)Math.Round(safeScale)},{"plans",plans}};
        }

        /// <summary>
        /// Draws a fixed sample dimension chain whose highlighted short segment has a text box
        /// moved by the plan's offsets. Only the box position, accent colour and captions vary.
        /// With no finding and no plan it draws the default up-right preview, with "---" as the id
        /// and "Dimension" as the label. The label is cut to 26 characters to fit the title line.
        /// </summary>
        public static string RenderDimensionStaggerSvg(object finding=null, object staggerPlan=null, int width=330, int height=160)
        {
            object eidVal = GetFieldVal(finding, "element_id");
            long eidLong = SafePositiveInt64(eidVal, 0L);
            string eid = eidLong > 0 ? eidLong.ToString(CultureInfo.InvariantCulture) : PyText.Str(eidVal);
            string label = PyText.Str(GetFieldVal(finding, "label"));
            if (string.IsNullOrEmpty(label)) label = "Dimension";
            if (label.Length > 26) label = label.Substring(0, 26);
            // Passing any plan switches the accent to amber, even if the finding is not flagged as
            // auto-staggerable.
            bool auto = PyText.Truthy(GetFieldVal(finding, "can_auto_stagger")) || staggerPlan != null;
            string direction = PyText.Str(GetFieldVal(staggerPlan, "stagger_direction"));
            if (string.IsNullOrEmpty(direction)) direction = "UP_RIGHT";
            // A dx that is present but unreadable also falls back to 2.5 through GetDoubleVal.
            double dx = (staggerPlan != null && GetFieldVal(staggerPlan, "paper_offset_dx_mm") != null) ? GetDoubleVal(staggerPlan, "paper_offset_dx_mm", 2.5) : 2.5;
            // When the plan has no dy, its sign follows the named direction, so DOWN_LEFT gives -6
            // and anything else +6.
            double defDy = string.Equals(direction, "DOWN_LEFT", StringComparison.OrdinalIgnoreCase) ? -6.0 : 6.0;
            double dy = (staggerPlan != null && GetFieldVal(staggerPlan, "paper_offset_dy_mm") != null) ? GetDoubleVal(staggerPlan, "paper_offset_dy_mm", defDy) : defDy;
            // safeW and safeH set only the viewBox and height. All drawn coordinates are fixed, so
            // a larger size adds empty space rather than scaling the drawing.
            int safeW = Math.Max(120, width), safeH = Math.Max(100, height), baseY=86;
            // The sign of the offset only picks the box position, y 42 above the baseline or y 128
            // below it. Its magnitude does not move the box.
            int textLabelY = dy >= 0 ? baseY-44 : baseY+42;
            int textLabelX = dx >= 0 ? 185 : 145;
            string accentColor = auto ? "#D97706" : "#1763AB";
            string safeLabel = PyText.XmlEscape(string.IsNullOrEmpty(eid) ? "---" : eid);
            string safeName = PyText.XmlEscape(label);
            string safeDir = PyText.XmlEscape(direction);
            // The three-part format forces a sign, so 2.5 shows "+2.5", -6 shows "-6.0" and zero
            // shows "+0.0".
            string dxFmt = dx.ToString("+0.0;-0.0;+0.0", CultureInfo.InvariantCulture);
            string dyFmt = dy.ToString("+0.0;-0.0;+0.0", CultureInfo.InvariantCulture);
            // The placeholders are: {2} baseline y; {3}/{4} tick ends; {6}/{7} text centre and
            // leader end; {8}/{9} box corner, centred as x-27 and y-12 around a 54×18 box; {10}
            // accent; {11}-{15} escaped id, label, offsets and direction.
            return string.Format(CultureInfo.InvariantCulture, "<svg viewBox=\"0 0 {0} {1}\" width=\"100%\" height=\"{1}\" xmlns=\"http://www.w3.org/2000/svg\" style=\"background:#F8FAFC;border:1px solid #CBD5E1;border-radius:8px;display:block;\"><line x1=\"28\" y1=\"{2}\" x2=\"302\" y2=\"{2}\" stroke=\"#0F172A\" stroke-width=\"1.8\"/><line x1=\"55\" y1=\"54\" x2=\"55\" y2=\"118\" stroke=\"#475569\" stroke-width=\"1.3\"/><line x1=\"150\" y1=\"54\" x2=\"150\" y2=\"118\" stroke=\"#475569\" stroke-width=\"1.3\"/><line x1=\"175\" y1=\"54\" x2=\"175\" y2=\"118\" stroke=\"#DC2626\" stroke-width=\"1.5\"/><line x1=\"275\" y1=\"54\" x2=\"275\" y2=\"118\" stroke=\"#475569\" stroke-width=\"1.3\"/><line x1=\"49\" y1=\"{3}\" x2=\"61\" y2=\"{4}\" stroke=\"#0F172A\" stroke-width=\"2\"/><line x1=\"144\" y1=\"{3}\" x2=\"156\" y2=\"{4}\" stroke=\"#0F172A\" stroke-width=\"2\"/><line x1=\"169\" y1=\"{3}\" x2=\"181\" y2=\"{4}\" stroke=\"#DC2626\" stroke-width=\"2\"/><line x1=\"269\" y1=\"{3}\" x2=\"281\" y2=\"{4}\" stroke=\"#0F172A\" stroke-width=\"2\"/><text x=\"102\" y=\"{5}\" text-anchor=\"middle\" font-family=\"Consolas,monospace\" font-size=\"10\" font-weight=\"700\" fill=\"#0F172A\">2400</text><text x=\"225\" y=\"{5}\" text-anchor=\"middle\" font-family=\"Consolas,monospace\" font-size=\"10\" font-weight=\"700\" fill=\"#0F172A\">2650</text><line x1=\"162\" y1=\"{2}\" x2=\"{6}\" y2=\"{7}\" stroke=\"{10}\" stroke-width=\"1.6\" stroke-dasharray=\"3,2\"/><rect x=\"{8}\" y=\"{9}\" width=\"54\" height=\"18\" rx=\"4\" fill=\"#FEF3C7\" stroke=\"{10}\" stroke-width=\"1.5\"/><text x=\"{6}\" y=\"{7}\" text-anchor=\"middle\" font-family=\"Consolas,monospace\" font-size=\"9.5\" font-weight=\"800\" fill=\"#92400E\">120 mm</text><text x=\"10\" y=\"16\" font-family=\"Segoe UI,sans-serif\" font-size=\"9.5\" font-weight=\"700\" fill=\"#1763AB\">ISO 128-30 Ölçü Şaşırtma (Auto-Stagger) • #{11}</text><text x=\"10\" y=\"150\" font-family=\"Consolas,monospace\" font-size=\"8.5\" fill=\"#475569\">{12} • Kağıt Ofset: dX={13}mm, dY={14}mm ({15})</text></svg>",
                safeW, safeH, baseY, baseY+6, baseY-6, baseY-6, textLabelX, textLabelY,
                textLabelX-27, textLabelY-12, accentColor, safeLabel, safeName, dxFmt, dyFmt, safeDir);
        }

        /// <summary>
        /// Builds per-finding previews and captions, keyed by element id, then patches the host
        /// HTML twice. A dock showing the first finding's preview is inserted before the inspector
        /// body. A script swaps the preview when a row is selected. Plans come from
        /// PlanDimensionSegmentStaggerVectors at the summary's view scale, so preview offsets match
        /// the dry-run plan for the same findings.
        /// </summary>
        public static string InjectDimensionStaggerPreviewDock(string baseHtml, object auditSummary, IEnumerable rawFindingsOverride=null)
        {
            var findings=new List<object>();
            // An explicit override list takes precedence over the summary's findings. A string is
            // not iterated, which would otherwise yield its characters.
            var iter = rawFindingsOverride ?? GetFieldVal(auditSummary, "findings") as System.Collections.IEnumerable;
            if (iter != null && !(iter is string)) { foreach (object o in iter) findings.Add(o); }
            double scale = GetDoubleVal(auditSummary, "view_scale", 50.0);
            var plansPayload = PlanDimensionSegmentStaggerVectors(findings, scale, 6.0);
            var plansMap = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            // Plans are indexed by their element_id_text so they match the id text computed for
            // findings below. The first plan for a given id is kept.
            object plansObj; if (plansPayload.TryGetValue("plans", out plansObj)) { var plansList = plansObj as List<Dictionary<string, object>>; if (plansList != null) { foreach (var p in plansList) { object eidVal; string eid = PyText.Str(p.TryGetValue("element_id_text", out eidVal) ? eidVal : p["element_id"]); if (!string.IsNullOrEmpty(eid) && !plansMap.ContainsKey(eid)) plansMap[eid] = p; } } }
            var dataMap = new Dictionary<string, object>(StringComparer.Ordinal);
            string defaultSvg=null; string defaultCaption="Kağıt Ofset: dX=+2.5mm, dY=+6.0mm (UP_RIGHT)";
            // The first finding for an id fills its data entry, and the very first usable finding
            // also becomes the default preview and caption.
            foreach (var item in findings) {
                long idLong = SafePositiveInt64(GetFieldVal(item, "element_id"), 0L);
                string eid = idLong > 0 ? idLong.ToString(CultureInfo.InvariantCulture) : PyText.Str(GetFieldVal(item, "element_id"));
                if (string.IsNullOrEmpty(eid)) continue;
                // A finding that did not qualify for a plan still gets a preview and caption,
                // built from the default up-right offsets.
                Dictionary<string, object> plan; plansMap.TryGetValue(eid, out plan);
                string svg = RenderDimensionStaggerSvg(item, plan, 330, 160);
                string dir = plan != null ? PyText.Str(plan["stagger_direction"]) : "UP_RIGHT";
                double dx = plan != null ? GetDoubleVal(plan, "paper_offset_dx_mm", 2.5) : 2.5;
                double dy = plan != null ? GetDoubleVal(plan, "paper_offset_dy_mm", 6.0) : 6.0;
                string caption = string.Format(CultureInfo.InvariantCulture, "#{0} | Kağıt Ofset: dX={1:+0.0;-0.0;+0.0}mm, dY={2:+0.0;-0.0;+0.0}mm ({3})", eid, dx, dy, dir);
                if (!dataMap.ContainsKey(eid)) dataMap[eid] = new Dictionary<string, object>(StringComparer.Ordinal){{"svg",svg},{"caption",caption}};
                if (defaultSvg == null) { defaultSvg = svg; defaultCaption = caption; }
            }
            // With no usable findings, the dock still shows the placeholder preview and the
            // default caption set above.
            if (defaultSvg == null) defaultSvg = RenderDimensionStaggerSvg(null, null, 330, 160);
            var dataJson = Veltavex.Shared.Core.Json.Dumps(dataMap, null, 128).Replace("<", "\\u003c").Replace(">", "\\u003e");
            // The SVG goes in as markup, since its own text was escaped when it was built. The
            // caption is escaped here because it is inserted as text.
            var dockHtml = "<div id='dimIsoStaggerDock' class='dim-stagger-dock' style='margin-bottom:10px;'><div class='dim-stagger-title' style='font-size:11px;font-weight:800;color:var(--dim-brand,#1763AB);text-transform:uppercase;margin-bottom:5px;'>ISO 128-30 2B Şaşırtma Önizlemesi</div><div id='dimStaggerSvgHost'>" + defaultSvg + "</div><div id='dimStaggerPlanCaption' class='dim-stagger-caption' style='font-size:11px;color:var(--dim-muted,#475569);margin-top:4px;'>" + PyText.XmlEscape(defaultCaption) + "</div></div>";
            // The script wraps any existing window.selectExecRow, calls the original first, then
            // looks up the row's data-id in the embedded map. New SVG is imported only if it
            // parses as an svg root without a parsererror. Otherwise the previous preview stays.
            // The first .exec-row is shown on load.
            var scriptPatch = "<script>(function(){var DIM_STAGGER_DATA=" + dataJson + ";function updateDimStagger(fid){var host=document.getElementById('dimStaggerSvgHost');var cap=document.getElementById('dimStaggerPlanCaption');var entry=DIM_STAGGER_DATA[String(fid||'')];if(!entry)return;if(cap)cap.textContent=entry.caption||'';if(host&&entry.svg&&typeof DOMParser==='function'){try{var doc=new DOMParser().parseFromString(entry.svg,'image/svg+xml');var root=doc&&doc.documentElement;if(root&&root.nodeName&&root.nodeName.toLowerCase()==='svg'&&!root.querySelector('parsererror')){host.textContent='';host.appendChild(document.importNode(root,true));}}catch(e){}}}var origSel=window.selectExecRow;window.selectExecRow=function(tr){if(typeof origSel==='function')origSel(tr);var fid=tr&&tr.getAttribute?tr.getAttribute('data-id'):'';if(fid)updateDimStagger(fid);};var firstRow=document.querySelector('.exec-row');if(firstRow){var fid=firstRow.getAttribute('data-id');if(fid)updateDimStagger(fid);}})();</script>";
            var result = baseHtml ?? string.Empty;
            // If the inspector body marker is absent, the dock is not inserted at all, but the
            // script is still added.
            int bodyIdx = result.IndexOf("<div id='execInspBody'", StringComparison.Ordinal);
            if (bodyIdx >= 0) result = result.Insert(bodyIdx, dockHtml);
            // The script goes before the last </body>, found case-insensitively, or is appended
            // when the page has none.
            int closeIdx = result.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            if (closeIdx >= 0) result = result.Insert(closeIdx, scriptPatch); else result += scriptPatch;
            return result;
        }

        /// <summary>
        /// Convert.ToInt32 rounds a double to the nearest even integer, so 2.5 gives 2 and 3.5
        /// gives 4. A string is parsed. Any failed conversion returns the fallback.
        /// </summary>
        internal static int GetIntVal(object obj, string key, int fallback = 0)
        {
            object v = GetFieldVal(obj, key);
            if (v == null) return fallback;
            try { return Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        /// <summary>
        /// Dictionary instances are added as the same objects. Other string-keyed dictionaries are
        /// copied with an ordinal comparer. Non-dictionary items are skipped, and a missing key or
        /// a string value gives an empty list.
        /// </summary>
        internal static List<Dictionary<string, object>> ExtractRowList(object obj, string key)
        {
            var list = new List<Dictionary<string, object>>();
            var raw = GetFieldVal(obj, key) as System.Collections.IEnumerable;
            if (raw != null && !(raw is string))
            {
                foreach (object item in raw)
                {
                    var d = item as Dictionary<string, object>;
                    if (d != null) { list.Add(d); continue; }
                    var id = item as IDictionary<string, object>;
                    if (id != null) { list.Add(new Dictionary<string, object>(id, StringComparer.Ordinal)); }
                }
            }
            return list;
        }

        /// <summary>
        /// Invalid or non-positive ids are skipped and duplicates are dropped, keeping first-seen
        /// order.
        /// </summary>
        internal static List<long> ExtractIdList(object obj, string key)
        {
            var seenIds=new List<long>();
            var seenSet=new HashSet<long>();
            var rawIds = GetFieldVal(obj, key) as System.Collections.IEnumerable;
            if (rawIds != null && !(rawIds is string))
            {
                foreach(object eidObj in rawIds){long safeEid;if(TryParsePositiveInt64(eidObj,out safeEid)){if(seenSet.Add(safeEid))seenIds.Add(safeEid);}}
            }
            return seenIds;
        }

        /// <summary>
        /// Combines the summary's stated counts with tallies from its findings, using a finding
        /// tally only where the stated count is zero. It then scores health as 100% minus a
        /// weighted penalty per audited element, capped so the score stays in 0–100. A null summary
        /// is treated as empty and scores 100.
        /// </summary>
        public static Dictionary<string,object> SummarizeDimensionAuditHealth(IDictionary<string,object> auditSummary)
        {
            IDictionary<string, object> summary = auditSummary ?? new Dictionary<string, object>(StringComparer.Ordinal);
            List<Dictionary<string, object>> findings = ExtractRowList(summary, "findings");
            List<Dictionary<string, object>> dimensions = ExtractRowList(summary, "dimensions");
            List<Dictionary<string, object>> walls = ExtractRowList(summary, "walls");
            
            int totalDimFromCounts = GetIntVal(summary, "total_dimensions", 0);
            int totalWallFromCounts = GetIntVal(summary, "total_walls", 0);
            // The larger of the stated count and the number of listed rows wins, so a truncated
            // list cannot lower a stated total.
            int totalDims = Math.Max(totalDimFromCounts, dimensions.Count);
            int totalWalls = Math.Max(totalWallFromCounts, walls.Count);
            int flaggedDims = GetIntVal(summary, "flagged_dimension_count", 0);
            int staggerableDims = GetIntVal(summary, "staggerable_dimension_count", 0);
            int fakeCount = GetIntVal(summary, "fake_override_count", 0);
            int unsnappedCount = GetIntVal(summary, "unsnapped_count", 0);
            int flaggedWalls = GetIntVal(summary, "flagged_wall_count", 0);
            int excludedWalls = GetIntVal(summary, "underlay_excluded_wall_count", 0);
            int scale = Math.Max(1, GetIntVal(summary, "view_scale", 50));

            int readabilityTotal = 0;
            int readabilityAction = 0;
            int overrideAction = 0;
            int unsnappedAction = 0;
            int wallRefTotal = 0;
            int wallRefAction = 0;
            int actionCount = 0;

            // Override and unsnapped findings count regardless of needs_action. Readability and
            // wall findings add to action tallies only when flagged. Category matching ignores
            // case.
            foreach (var row in findings)
            {
                string cat = Text(row, "category", "");
                bool needsAct = PyText.Truthy(Get(row, "needs_action", null));
                if (needsAct) actionCount++;

                if (string.Equals(cat, "Dimension Readability", StringComparison.OrdinalIgnoreCase))
                {
                    readabilityTotal++;
                    if (needsAct) readabilityAction++;
                }
                else if (string.Equals(cat, "Fake Text Override", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(cat, "Numeric Prefix/Suffix Mask", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(cat, "Fake Dimension Override", StringComparison.OrdinalIgnoreCase))
                {
                    overrideAction++;
                }
                else if (string.Equals(cat, "Non-Modular Value", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(cat, "Modular Grid Snap", StringComparison.OrdinalIgnoreCase))
                {
                    unsnappedAction++;
                }
                else if (string.Equals(cat, "Wall End References", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(cat, "Wall End Reference", StringComparison.OrdinalIgnoreCase))
                {
                    wallRefTotal++;
                    if (needsAct) wallRefAction++;
                }
            }

            // Derive fallback totals from findings or flagged counts when zero
            if (totalDims == 0 && readabilityTotal > 0) totalDims = readabilityTotal;
            if (totalWalls == 0 && wallRefTotal > 0) totalWalls = wallRefTotal;
            if (flaggedDims == 0 && readabilityAction > 0) flaggedDims = readabilityAction;
            if (fakeCount == 0 && overrideAction > 0) fakeCount = overrideAction;
            if (unsnappedCount == 0 && unsnappedAction > 0) unsnappedCount = unsnappedAction;
            if (flaggedWalls == 0 && wallRefAction > 0) flaggedWalls = wallRefAction;

            // Only when the summary states no staggerable count are the findings' auto-stagger
            // flags counted instead.
            if (staggerableDims == 0)
            {
                staggerableDims = findings.Count(f => PyText.Truthy(Get(f, "can_auto_stagger", null)));
            }

            int totalAudited = totalDims + totalWalls;
            double healthScorePct;
            // Nothing audited and nothing flagged means a perfect score. If actions exist with
            // zero audited, the denominator becomes 1.
            if (totalAudited <= 0 && actionCount == 0)
            {
                healthScorePct = 100.0;
            }
            else
            {
                double denom = Math.Max(1.0, (double)totalAudited);
                // Example: 20 audited elements with 2 overrides, 4 flagged dimensions, 5 unsnapped
                // and 1 flagged wall. The penalty is 3 + 4 + 3 + 0.8 = 10.8, the ratio 0.54, and
                // the score 46.0, which gives grade D and tone bad.
                double penalty = (fakeCount * 1.5) + (flaggedDims * 1.0) + (unsnappedCount * 0.6) + (flaggedWalls * 0.8);
                double scorePenaltyRatio = Math.Min(1.0, penalty / denom);
                healthScorePct = Math.Round(Math.Max(0.0, (1.0 - scorePenaltyRatio) * 100.0), 1);
            }

            // Grade bands are A ≥ 90, B ≥ 75, C ≥ 55, else D. Tone uses separate bands, good ≥ 85
            // and warn ≥ 60.
            string grade = healthScorePct >= 90.0 ? "A" : (healthScorePct >= 75.0 ? "B" : (healthScorePct >= 55.0 ? "C" : "D"));
            string tone = healthScorePct >= 85.0 ? "good" : (healthScorePct >= 60.0 ? "warn" : "bad");

            // override_action and unsnapped_action repeat the final fakeCount and unsnappedCount,
            // not the raw per-finding tallies.
            return new Dictionary<string,object>(StringComparer.Ordinal){
                {"view_scale", scale},
                {"total_dimensions", totalDims},
                {"total_walls", totalWalls},
                {"total_audited", totalAudited},
                {"total_findings", findings.Count},
                {"action_count", actionCount},
                {"flagged_dimension_count", flaggedDims},
                {"staggerable_dimension_count", staggerableDims},
                {"fake_override_count", fakeCount},
                {"unsnapped_count", unsnappedCount},
                {"flagged_wall_count", flaggedWalls},
                {"underlay_excluded_wall_count", excludedWalls},
                {"health_score_pct", healthScorePct},
                {"grade", grade},
                {"tone", tone},
                {"readability_total", readabilityTotal},
                {"readability_action", readabilityAction},
                {"override_action", fakeCount},
                {"unsnapped_action", unsnappedCount},
                {"wall_ref_total", wallRefTotal},
                {"wall_ref_action", wallRefAction}
            };
        }

        /// <summary>
        /// Draws a ring whose coloured arc length is the score's share of the circumference. The
        /// arc starts at the top because of the -90° rotation. For example, 75% gives circumference
        /// 201.06, dash 150.8 and gap 50.26. The score is clamped to 0–100, and a missing score
        /// counts as 100. The grade is taken from the summary, not recomputed, and defaults to "A".
        /// </summary>
        public static string RenderHealthDonutSvg(IDictionary<string,object> healthSummary, string lang="tr")
        {
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            double scorePct = GetDoubleVal(healthSummary, "health_score_pct", 100.0);
            if (scorePct < 0.0) scorePct = 0.0;
            if (scorePct > 100.0) scorePct = 100.0;

            object gradeObj;
            string grade = (healthSummary != null && healthSummary.TryGetValue("grade", out gradeObj) && gradeObj != null) ? (Convert.ToString(gradeObj, CultureInfo.InvariantCulture) ?? "A") : "A";
            // The colour bands match the tone thresholds in SummarizeDimensionAuditHealth, so the
            // ring colour agrees with that tone for the same score.
            string strokeCol = scorePct >= 85.0 ? "#10B981" : (scorePct >= 60.0 ? "#F59E0B" : "#EF4444");

            double r = 32.0;
            double circ = 2.0 * Math.PI * r;
            double dashLen = Math.Round(((scorePct / 100.0) * circ), 2);
            double gapLen = Math.Round(Math.Max(0.0, circ - dashLen), 2);

            string label = isEn ? "ISO 128-30" : "ISO 128-30";
            return string.Format(CultureInfo.InvariantCulture,
                "<svg width=\"92\" height=\"92\" viewBox=\"0 0 92 92\" xmlns=\"http://www.w3.org/2000/svg\" role=\"img\" aria-label=\"{0}: {1:0.0}%\"><circle cx=\"46\" cy=\"46\" r=\"32\" fill=\"none\" stroke=\"rgba(255,255,255,0.18)\" stroke-width=\"8\"/><circle cx=\"46\" cy=\"46\" r=\"32\" fill=\"none\" stroke=\"{2}\" stroke-width=\"8\" stroke-linecap=\"round\" stroke-dasharray=\"{3:0.##} {4:0.##}\" transform=\"rotate(-90 46 46)\"/><text x=\"46\" y=\"44\" text-anchor=\"middle\" font-family=\"Segoe UI,sans-serif\" font-size=\"16\" font-weight=\"800\" fill=\"#FFFFFF\">{1:0.0}%</text><text x=\"46\" y=\"59\" text-anchor=\"middle\" font-family=\"Segoe UI,sans-serif\" font-size=\"9.5\" font-weight=\"700\" fill=\"#CBD5E1\">{5} · {6}</text></svg>",
                isEn ? "Dimension Health Score" : "Ölçü Sağlık Skoru", scorePct, strokeCol, dashLen, gapLen, PyText.XmlEscape(label), PyText.XmlEscape(grade));
        }

        /// <summary>
        /// Produces a preview of which dimensions an operation would change, without changing
        /// anything. reset_overrides lists fake value-override findings to clear. Every other
        /// operation name, null included, takes the stagger path, which splits candidates into
        /// targets and preserved user edits. explicitEmpty forces an empty selection even when the
        /// summary has candidates. Captions are English when lang is "en" and Turkish otherwise.
        /// </summary>
        public static Dictionary<string,object> BuildDryRunPlan(IDictionary<string,object> auditSummary, string operation, IEnumerable<long> explicitIds=null, bool explicitEmpty=false, bool enableLeader=false, string lang="tr")
        {
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // "apply" and "auto_stagger" are aliases for stagger, and "clear_overrides" for
            // reset_overrides.
            string opName = (operation ?? "stagger").Trim().ToLowerInvariant();
            if (opName == "apply" || opName == "auto_stagger") opName = "stagger";
            if (opName == "clear_overrides") opName = "reset_overrides";

            IDictionary<string, object> summary = auditSummary ?? new Dictionary<string, object>(StringComparer.Ordinal);
            List<Dictionary<string, object>> findings = ExtractRowList(summary, "findings");
            List<Dictionary<string, object>> dimensions = ExtractRowList(summary, "dimensions");
            double scale = Math.Max(1.0, GetDoubleVal(summary, "view_scale", 50.0));

            // Caller ids are reduced to distinct positive values, keeping their order.
            var explicitList = (explicitIds ?? Enumerable.Empty<long>()).Where(id => id > 0L).Distinct().ToList();
            var targetIds = new List<long>();
            var preservedIds = new List<long>();
            var rows = new List<Dictionary<string, object>>();

            if (opName == "reset_overrides")
            {
                var fakeFindings = findings.Where(f =>
                                    string.Equals(Text(f, "category", ""), "Fake Text Override", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(Text(f, "category", ""), "Numeric Prefix/Suffix Mask", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(Text(f, "category", ""), "Fake Dimension Override", StringComparison.OrdinalIgnoreCase))
                                    .ToList();
                
                // Groups fake-override findings by element id, so each target's first finding can
                // supply its displayed text, true length and label.
                var fakeMap = new Dictionary<long, List<Dictionary<string, object>>>();
                foreach (var row in fakeFindings)
                {
                    long id = SafePositiveInt64(Get(row, "element_id", null), 0L);
                    if (id <= 0) continue;
                    if (!fakeMap.TryGetValue(id, out var list))
                    {
                        list = new List<Dictionary<string, object>>();
                        fakeMap[id] = list;
                    }
                    list.Add(row);
                }

                // Target priority: an explicit empty selection gives none. Otherwise caller ids
                // win, then the summary's fake_override_dimension_ids, then every id that has a
                // fake finding.
                if (explicitEmpty) { }
                else if (explicitList.Count > 0) { targetIds.AddRange(explicitList); }
                else {
                    var flaggedFake = ExtractIdList(summary, "fake_override_dimension_ids");
                    if (flaggedFake.Count > 0) targetIds.AddRange(flaggedFake);
                    else targetIds.AddRange(fakeMap.Keys);
                }

                // An id with no matching fake finding still gets a row, using generic before and
                // after wording.
                foreach (long id in targetIds)
                {
                    fakeMap.TryGetValue(id, out var filtered);
                    var first = filtered != null && filtered.Count > 0 ? filtered[0] : null;
                    string displayed = first != null ? Text(first, "displayed_text", "") : string.Empty;
                    double trueVal = first != null ? GetDoubleVal(first, "actual_mm", 0.0) : 0.0;
                    string label = first != null ? Text(first, "label", "Dimension #" + id.ToString(CultureInfo.InvariantCulture)) : "Dimension #" + id.ToString(CultureInfo.InvariantCulture);
                    
                    string before = !string.IsNullOrEmpty(displayed) ? displayed : (isEn ? "Manual override" : "Manuel metin");
                    // A known true length shows as, for example, "2412.5 mm (true geometry)". Zero
                    // or missing falls back to a generic description.
                    string after = trueVal > 0.0 ? string.Format(CultureInfo.InvariantCulture, "{0:0.#} mm ({1})", trueVal, isEn ? "true geometry" : "gerçek geometri") : (isEn ? "True geometric value" : "Gerçek geometrik değer");
                    
                    rows.Add(new Dictionary<string, object>(StringComparer.Ordinal){{"element_id",id},{"element_id_text",id.ToString(CultureInfo.InvariantCulture)},{"label",label},{"action",isEn ? "Clear ValueOverride" : "ValueOverride Temizle"},{"before",before},{"after",after},{"status",isEn ? "Ready" : "Hazır"},{"preserved",false}});
                }

                string metaLabel = isEn ? "Reset Fake Value Overrides (Dry-Run)" : "Sahte Metin Ezmelerini Sıfırla (Dry-Run)";
                string metaText = explicitEmpty
                    ? (isEn ? "No checked rows selected; 0 dimensions queued for override reset." : "Seçili satır yok; ValueOverride sıfırlaması için 0 ölçü kuyruğa alındı.")
                    : (targetIds.Count == 0
                        ? (isEn ? "No fake dimension value overrides found to reset." : "Sıfırlanacak sahte ölçü metni (ValueOverride) bulunamadı.")
                        : (isEn ? $"Dry-Run ready: {targetIds.Count} dimension(s) will have manual ValueOverride cleared and restored to true geometry." : $"Dry-Run hazır: {targetIds.Count} ölçüde manuel ValueOverride temizlenip gerçek geometrik değer geri yüklenecek."));

                // This path never preserves anything and never asks for leaders, so
                // preserved_count is 0 and enable_leader is false whatever was passed.
                return new Dictionary<string,object>(StringComparer.Ordinal){
                    {"operation","reset_overrides"},{"operation_label",metaLabel},
                    {"target_ids",targetIds},{"target_count",targetIds.Count},
                    {"preserved_ids",preservedIds},{"preserved_count",0},
                    {"enable_leader",false},{"rows",rows},{"can_apply",targetIds.Count>0},
                    {"summary_text",metaText}
                };
            }

            // Default is stagger/auto
            var readingMap = new Dictionary<long, Dictionary<string, object>>();
            // Evaluated dimension rows supply status, style name and minimum paper length. Only
            // the first row per id is kept.
            foreach (var d in dimensions)
            {
                long id = SafePositiveInt64(Get(d, "element_id", null), 0L);
                if (id > 0 && !readingMap.ContainsKey(id)) readingMap[id] = d;
            }
            // Readability findings supply the label and act as the status source when an id has no
            // dimension row.
            var readabilityMap = new Dictionary<long, Dictionary<string, object>>();
            foreach (var f in findings)
            {
                if (!string.Equals(Text(f, "category", ""), "Dimension Readability", StringComparison.OrdinalIgnoreCase)) continue;
                long id = SafePositiveInt64(Get(f, "element_id", null), 0L);
                if (id > 0 && !readabilityMap.ContainsKey(id)) readabilityMap[id] = f;
            }

            // Candidate priority: none when explicitly empty. Otherwise caller ids, then findings
            // flagged can_auto_stagger, then the summary's staggerable_dimension_ids.
            var staggerCandidateIds = new List<long>();
            if (!explicitEmpty)
            {
                if (explicitList.Count > 0) { staggerCandidateIds.AddRange(explicitList); }
                else {
                    var autoC = findings.Where(f => PyText.Truthy(Get(f, "can_auto_stagger", null)))
                                      .Select(f => SafePositiveInt64(Get(f, "element_id", null), 0L))
                                      .Where(id => id > 0).Distinct().ToList();
                    if (autoC.Count > 0) staggerCandidateIds.AddRange(autoC);
                    else staggerCandidateIds.AddRange(ExtractIdList(summary, "staggerable_dimension_ids"));
                }
            }

            // Plans are computed over all findings, not just the candidates, so each id gets the
            // same offsets as in the preview dock. A candidate without a plan falls back to
            // +2.5/+6.0 up-right.
            var plansPayload = PlanDimensionSegmentStaggerVectors(findings, scale, 6.0);
            var plansMap = new Dictionary<long, Dictionary<string, object>>();
            object plansObj; if (plansPayload.TryGetValue("plans", out plansObj)) { var plansList = plansObj as List<Dictionary<string, object>>; if (plansList != null) { foreach (var p in plansList) { long id = SafePositiveInt64(Get(p, "element_id", null), 0L); if (id > 0 && !plansMap.ContainsKey(id)) plansMap[id] = p; } } }

            foreach (long id in staggerCandidateIds)
            {
                Dictionary<string, object> read; readingMap.TryGetValue(id, out read);
                Dictionary<string, object> readFind; readabilityMap.TryGetValue(id, out readFind);
                
                // A dimension row's status takes precedence over a finding's status.
                string readStatus = read != null ? Text(read, "status", "") : readFind != null ? Text(readFind, "status", "") : string.Empty;
                // A user-modified dimension is reported as preserved and kept out of target_ids,
                // even when it was selected explicitly.
                bool isPreserved = string.Equals(readStatus, "User Modified (Preserved)", StringComparison.OrdinalIgnoreCase);
                
                // The finding's label is preferred. Next comes the style name with a bracketed id,
                // then "Dimension #id".
                string label = readFind != null ? Text(readFind, "label", "Dimension #" + id.ToString(CultureInfo.InvariantCulture)) : (read != null ? Text(read, "style_name", "Dimension") + " [ID " + id.ToString(CultureInfo.InvariantCulture) + "]" : "Dimension #" + id.ToString(CultureInfo.InvariantCulture));

                if (isPreserved)
                {
                    preservedIds.Add(id);
                    rows.Add(new Dictionary<string, object>(StringComparer.Ordinal){{"element_id",id},{"element_id_text",id.ToString(CultureInfo.InvariantCulture)},{"label",label},{"action",isEn ? "Preserved (Skipped)" : "Korundu (Atlanacak)"},{"before",isEn ? "User-edited text position" : "Kullanıcı tarafından düzenlenmiş"},{"after",isEn ? "No change" : "Değişiklik yok"},{"status",isEn ? "Protected" : "Korumalı"},{"preserved",true}});
                }
                else
                {
                    targetIds.Add(id);
                    Dictionary<string, object> plan; plansMap.TryGetValue(id, out plan);
                    double dx = plan != null ? GetDoubleVal(plan, "paper_offset_dx_mm", 2.5) : 2.5;
                    double dy = plan != null ? GetDoubleVal(plan, "paper_offset_dy_mm", 6.0) : 6.0;
                    string dir = plan != null ? Text(plan, "stagger_direction", "UP_RIGHT") : "UP_RIGHT";
                    double minLen = read != null ? GetDoubleVal(read, "min_paper_length_mm", 0.0) : 0.0;
                    // For example, a minimum of 2.4 mm at scale 50 shows "Min 2.4 mm (1:50)".
                    // Without a positive minimum, generic wording is used.
                    string beforeDesc = minLen > 0 ? string.Format(CultureInfo.InvariantCulture, "Min {0:0.0} mm (1:{1:0})", minLen, scale) : (isEn ? "Crowded short segment" : "Sıkışık kısa segment");
                    string pillBoxNote = enableLeader ? (isEn ? " + Leader" : " + Ok Çizgisi") : string.Empty;
                    // A typical result is "dX=-2.5mm, dY=-6.0mm (DOWN_LEFT) + Leader" when leaders
                    // are enabled.
                    string afterDesc = string.Format(CultureInfo.InvariantCulture, "dX={0:+0.0;-0.0;+0.0}mm, dY={1:+0.0;-0.0;+0.0}mm ({2}){3}", dx, dy, dir, pillBoxNote);
                    
                    rows.Add(new Dictionary<string, object>(StringComparer.Ordinal){{"element_id",id},{"element_id_text",id.ToString(CultureInfo.InvariantCulture)},{"label",label},{"action",isEn ? "ISO 128-30 Auto-Stagger" : "ISO 128-30 Otomatik Şaşırtma"},{"before",beforeDesc},{"after",afterDesc},{"status",isEn ? "Ready" : "Hazır"},{"preserved",false}});
                }
            }

            string staggerLabel = isEn ? "Auto-Stagger Crowded Segments (Dry-Run)" : "Sıkışık Segmentleri Şaşırt (Dry-Run)";
            // The count in the text covers only targets, while preserved ids are reported
            // separately in parentheses.
            string summaryText = explicitEmpty
                ? (isEn ? "No checked rows selected; 0 dimensions queued for stagger." : "Seçili satır yok; şaşırtma için 0 ölçü kuyruğa alındı.")
                : (targetIds.Count == 0
                   ? (isEn ? "No staggerable crowded dimension segments found in current scope." : "Seçili kapsamda şaşırtılabilir sıkışık ölçü segmenti bulunamadı.")
                   : (isEn ? $"Dry-Run ready: {targetIds.Count} dimension chain(s) will be staggered ({preservedIds.Count} user-modified preserved)." : $"Dry-Run hazır: {targetIds.Count} ölçü zinciri şaşırtılacak ({preservedIds.Count} kullanıcı düzenlemesi korunacak)."));

            // can_apply is false when every candidate was preserved, even though rows are still
            // returned to show them.
            return new Dictionary<string,object>(StringComparer.Ordinal){
                {"operation","stagger"},{"operation_label",staggerLabel},
                {"target_ids",targetIds},{"target_count",targetIds.Count},
                {"preserved_ids",preservedIds},{"preserved_count",preservedIds.Count},
                {"enable_leader",enableLeader},{"rows",rows},{"can_apply",targetIds.Count>0},
                {"summary_text",summaryText}
            };
        }
    }
}
