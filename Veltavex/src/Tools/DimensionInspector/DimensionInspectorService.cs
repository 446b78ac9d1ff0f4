/*
 * Runs Dimension Inspector's work inside Revit for one view. The audit reads linear dimensions and
 * location-curve walls, turns each into a plain dictionary for DimensionAuditRules, adds its own
 * findings for value overrides, numeric prefix/suffix masks and off-module values, and returns one
 * summary dictionary; the export and HTML report builders read that summary's rows and findings.
 * The stagger and clear operations each run one transaction over a list of dimension ids and
 * report which ids changed and which were skipped. TextSpots gives segment text and
 * whole-dimension text a single shape, and Perpendicular and TextMoved share one home-position
 * rule, so the audit's "moved by hand" flag matches what staggering leaves untouched. Progress and
 * cancellation go through Report and Check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.DimensionInspector
{
    /// <summary>
    /// The Revit side of Dimension Inspector: audits the dimensions and walls of one view, staggers
    /// short segment text, clears value overrides, selects or isolates findings, and builds the
    /// export and HTML reports. The rules themselves live in DimensionAuditRules and
    /// DimensionInspectorSolver.
    /// </summary>
    public static class DimensionInspectorService
    {
        /// <summary>
        /// Millimetres per foot; Revit stores lengths in feet, so every value shown in mm is feet
        /// times this.
        /// </summary>
        private const double FeetToMm = 304.8;
        // A wall end within this distance of another wall's end is joined to it (about 3 mm).
        private const double JoinToleranceFt = 0.01;

        /// <summary>
        /// Audits the view: one readability row per linear dimension (short segments on paper),
        /// value-override and numeric prefix/suffix findings, off-module segment values (snapMm of 0
        /// turns that check off), and one row per wall of the view's level whose ends lack a planar
        /// reference (curved walls) or meet another wall at a slant. Progress is reported as a
        /// percentage; a true isCancelled throws OperationCanceledException.
        /// </summary>
        public static Dictionary<string, object> AuditViewDimensionsAndWalls(
            Document doc,
            View view,
            IEnumerable<long> dimensionIds = null,
            IEnumerable<long> wallIds = null,
            double snapMm = 5.0,
            Action<int, int, string> progress = null,
            Func<bool> isCancelled = null)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (view == null) throw new ArgumentNullException(nameof(view));
            // A scale below 1 is raised to 1, so the later divisions by scale never divide by
            // zero.
            int scale = Math.Max(1, view.Scale);
            // A null filter keeps every dimension, while an empty list keeps none.
            var dimFilter = dimensionIds?.ToHashSet();
            var wallFilter = wallIds?.ToHashSet();

            Report(progress, 2, "Collecting dimensions...");
            // Only dimensions whose curve is a Line are audited, so dimensions drawn along arcs or
            // other curves drop out here.
            var dims = new FilteredElementCollector(doc, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>()
                .Where(d => d.Curve is Line && (dimFilter == null || dimFilter.Contains(Ids.SafeValue(d.Id))))
                .ToList();

            var dimensionRows = new List<Dictionary<string, object>>();
            var findings = new List<Dictionary<string, object>>();
            var fakeIds = new List<long>();
            int fakeCount = 0, unsnappedCount = 0;
            for (int i = 0; i < dims.Count; i++)
            {
                Check(isCancelled);
                Dimension dim = dims[i];
                // Progress runs from 5 toward 65 and is reported on every tenth dimension, e.g. i
                // = 20 of 40 gives 5 + 60·20/40 = 35.
                if (i % 10 == 0) Report(progress, 5 + 60 * i / Math.Max(1, dims.Count), $"Auditing dimension {i + 1}/{dims.Count}...");
                long id = Ids.SafeValue(dim.Id);
                var type = doc.GetElement(dim.GetTypeId()) as DimensionType;
                // Falls back from the type name to the dimension name and then to a fixed label,
                // so every finding has a style.
                string style = type?.Name ?? dim.Name ?? "Linear Dimension";
                var (height, widthFactor) = TextMetrics(type);
                var texts = TextSpots(dim);

                // A segment with no value counts as 0 mm, and is_user_modified is true when any
                // one text of the dimension has been moved away from its home spot.
                var row = DimensionAuditRules.EvaluateDimension(new Dictionary<string, object>
                {
                    ["dimension_id"] = id,
                    ["style_name"] = style,
                    ["segment_lengths_mm"] = texts.Select(t => (t.ValueFt ?? 0.0) * FeetToMm).ToList(),
                    ["view_scale"] = scale,
                    ["text_height_paper_mm"] = height,
                    ["width_factor"] = widthFactor,
                    ["is_user_modified"] = texts.Any(t => TextMoved(view, dim, t.Origin, t.TextPosition, height, scale)),
                });
                dimensionRows.Add(row);
                // Each audited dimension adds one finding built from its rule row, whatever that
                // row says.
                findings.Add(DimensionAuditRules.Finding(row));

                // FirstOrDefault on this struct returns a default TextSpot with null strings when
                // nothing matches; null + null concatenates to "", so both checks below come out
                // false for that default.
                var spot = texts.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t.ValueOverride));
                var mask = texts.FirstOrDefault(t => (t.Prefix + t.Suffix).Any(char.IsDigit));
                // A value override takes priority over a numeric mask, so a dimension gets at most
                // one of these two findings; fakeIds lists only overrides, while fakeCount counts
                // both.
                if (!string.IsNullOrWhiteSpace(spot.ValueOverride))
                {
                    // Digits in the override mean a false number is shown; text without digits
                    // replaces the number with words.
                    bool numeric = spot.ValueOverride.Any(char.IsDigit);
                    fakeIds.Add(id);
                    fakeCount++;
                    findings.Add(StandardsFinding(id, style, spot, numeric ? "Fake Dimension Override" : "Fake Text Override",
                        "Value Override", spot.ValueOverride.Trim(), 0.0, 0.0,
                        numeric ? "The displayed number replaces the measured value." : "Text replaces the measured value.",
                        "Clear the ValueOverride so the true geometric value shows."));
                }
                else if ((mask.Prefix + mask.Suffix).Any(char.IsDigit))
                {
                    fakeCount++;
                    findings.Add(StandardsFinding(id, style, mask, "Numeric Prefix/Suffix Mask", "Numeric Mask",
                        (mask.Prefix + (mask.ValueString ?? "") + mask.Suffix).Trim(), 0.0, 0.0,
                        "A prefix or suffix with digits changes the number that is read.", "Remove the digits from the prefix/suffix."));
                }

                // A snapMm of 0 or less turns the module check off completely.
                if (snapMm > 0.0)
                {
                    // Segments with no value or with a length near zero are skipped; a null
                    // ValueFt compares as false here.
                    foreach (var t in texts.Where(t => t.ValueFt > 1e-6))
                    {
                        double mm = t.ValueFt.Value * FeetToMm;
                        // Example with a 5 mm module: 1203.4 mm rounds to 1205 and leaves -1.6 mm,
                        // so it is flagged, while 1200.03 mm is within the 0.05 mm tolerance and
                        // passes.
                        double nearest = Math.Round(mm / snapMm) * snapMm;
                        if (Math.Abs(mm - nearest) <= 0.05) continue;
                        unsnappedCount++;
                        findings.Add(StandardsFinding(id, style, t, "Non-Modular Value", "Off Module", t.ValueString ?? "", nearest, mm - nearest,
                            string.Format(CultureInfo.InvariantCulture, "{0:0.##} mm is off the {1:0.##} mm module.", mm, snapMm),
                            "Move the referenced elements onto the module."));
                        // Only the first off-module segment of a dimension is reported, so
                        // unsnappedCount counts dimensions, not segments.
                        break;
                    }
                }
            }

            Report(progress, 68, "Checking wall end references...");
            // When the view has no GenLevel, every wall is audited and none are counted as
            // underlay.
            Level genLevel = view.GenLevel;
            // This list keeps walls outside the filter and walls on other levels, and they still
            // count as neighbours in the join test below.
            var allWalls = new FilteredElementCollector(doc, view.Id).OfClass(typeof(Wall)).Cast<Wall>()
                .Where(w => w.Location is LocationCurve).ToList();
            var wallRows = new List<Dictionary<string, object>>();
            int excluded = 0;
            foreach (Wall wall in allWalls)
            {
                Check(isCancelled);
                long id = Ids.SafeValue(wall.Id);
                // The id filter is applied before the level check, so only filtered-in walls add
                // to the excluded count.
                if (wallFilter != null && !wallFilter.Contains(id)) continue;
                // Walls of another level show here only as underlay and are left out of the audit.
                if (genLevel != null && wall.LevelId != genLevel.Id) { excluded++; continue; }
                Curve curve = ((LocationCurve)wall.Location).Curve;
                var missing = new List<Dictionary<string, object>>();
                string message = "";
                // Any curve other than a Line marks both ends as missing, but not as slanted.
                if (!(curve is Line line))
                {
                    missing.Add(new Dictionary<string, object> { ["end"] = "start", ["mitered_or_slanted"] = false });
                    missing.Add(new Dictionary<string, object> { ["end"] = "end", ["mitered_or_slanted"] = false });
                    message = "Curved wall: its ends have no planar reference faces.";
                }
                else
                {
                    // End 0 is reported as "start" and end 1 as "end".
                    for (int end = 0; end < 2; end++)
                    {
                        XYZ point = line.GetEndPoint(end);
                        // A join counts as slanted when another straight wall has an endpoint
                        // within the tolerance and the absolute cosine between the two directions
                        // lies between 0.0175 and 0.9998, which leaves out joins within about 1°
                        // of square and near-straight continuations; only end-to-end meetings are
                        // tested.
                        bool slanted = allWalls.Where(o => o.Id != wall.Id).Select(o => ((LocationCurve)o.Location).Curve).OfType<Line>()
                            .Where(o => o.GetEndPoint(0).DistanceTo(point) <= JoinToleranceFt || o.GetEndPoint(1).DistanceTo(point) <= JoinToleranceFt)
                            .Any(o => { double dot = Math.Abs(o.Direction.DotProduct(line.Direction)); return dot > 0.0175 && dot < 0.9998; });
                        if (slanted) missing.Add(new Dictionary<string, object> { ["end"] = end == 0 ? "start" : "end", ["mitered_or_slanted"] = true });
                    }
                }
                // A straight wall with no slanted ends still gets a row, with an empty missing
                // list and an empty message.
                var wallRow = DimensionAuditRules.EvaluateWall(new Dictionary<string, object>
                {
                    ["wall_id"] = id,
                    ["wall_name"] = wall.Name + " [" + id.ToString(CultureInfo.InvariantCulture) + "]",
                    ["length_mm"] = curve.Length * FeetToMm,
                    ["missing_ends"] = missing,
                    ["message"] = message,
                });
                wallRows.Add(wallRow);
                findings.Add(DimensionAuditRules.Finding(wallRow, true));
            }

            Report(progress, 96, "Summarising audit...");
            // These casts expect the rule rows to store element_id as a boxed long; any other
            // numeric type would throw InvalidCastException here.
            var flagged = dimensionRows.Where(r => PyText.Truthy(r["needs_action"])).Select(r => (long)r["element_id"]).ToList();
            var staggerable = dimensionRows.Where(r => PyText.Truthy(r["can_auto_stagger"])).Select(r => (long)r["element_id"]).ToList();
            var flaggedWalls = wallRows.Where(r => PyText.Truthy(r["needs_action"])).Select(r => (long)r["element_id"]).ToList();
            // These keys are what the export and report builders read; findings mixes dimension,
            // wall and standards entries in audit order.
            var summary = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["view_id"] = Ids.SafeValue(view.Id),
                ["view_name"] = view.Name ?? "",
                ["view_scale"] = scale,
                ["snap_mm"] = snapMm,
                ["total_dimensions"] = dimensionRows.Count,
                ["total_walls"] = wallRows.Count,
                ["dimensions"] = dimensionRows,
                ["walls"] = wallRows,
                ["findings"] = findings,
                ["flagged_dimension_ids"] = flagged,
                ["flagged_dimension_count"] = flagged.Count,
                ["staggerable_dimension_ids"] = staggerable,
                ["staggerable_dimension_count"] = staggerable.Count,
                ["fake_override_dimension_ids"] = fakeIds,
                ["fake_override_count"] = fakeCount,
                ["unsnapped_count"] = unsnappedCount,
                ["flagged_wall_ids"] = flaggedWalls,
                ["flagged_wall_count"] = flaggedWalls.Count,
                ["underlay_excluded_wall_count"] = excluded,
            };
            Report(progress, 100, "Audit complete.");
            return summary;
        }

        /// <summary>
        /// Moves the text of each short segment of the given dimensions to the lane that
        /// DimensionInspectorSolver picks (one transaction). Dimensions that are missing, not in the
        /// view, have no short segment or already carry moved text are skipped.
        /// </summary>
        public static Dictionary<string, object> ApplyStaggerToDimensions(
            Document doc,
            View view,
            IEnumerable<long> dimensionIds,
            bool enableLeader = false,
            Action<int, int, string> progress = null,
            Func<bool> isCancelled = null)
        {
            // Non-positive ids are dropped and duplicates removed, and a null list becomes empty;
            // the transaction still opens for an empty list.
            var ids = (dimensionIds ?? Enumerable.Empty<long>()).Where(id => id > 0).Distinct().ToList();
            var adjusted = new List<long>();
            var skipped = new List<long>();
            int scale = Math.Max(1, view.Scale);
            // Checking before the transaction lets a cancellation stop the call before any
            // transaction is opened.
            Check(isCancelled);
            Transactions.ExecuteChecked(doc, "Veltavex: Stagger Dimension Text", () =>
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    Check(isCancelled);
                    Report(progress, i + 1, ids.Count, "Staggering dimension text...");
                    var dim = doc.GetElement(Ids.Create(ids[i])) as Dimension;
                    // Missing ids, dimensions owned by another view, and dimensions drawn along
                    // curves are all skipped.
                    if (dim == null || dim.OwnerViewId != view.Id || !(dim.Curve is Line)) { skipped.Add(ids[i]); continue; }
                    var (height, widthFactor) = TextMetrics(doc.GetElement(dim.GetTypeId()) as DimensionType);
                    var texts = TextSpots(dim);
                    // Any text already moved by hand causes the whole dimension to be skipped, so
                    // manual placements are never overwritten.
                    if (texts.Any(t => TextMoved(view, dim, t.Origin, t.TextPosition, height, scale))) { skipped.Add(ids[i]); continue; }
                    var layout = DimensionInspectorSolver.SolveRowTextLayout(SegmentInputs(texts), scale, height, widthFactor);
                    XYZ up = Perpendicular(view, dim);
                    // Home offset is 1 mm plus half the text height on paper, converted to model
                    // feet: 2.5 mm text at 1:100 gives 2.25 × 100 / 304.8 ≈ 0.738 ft.
                    double homeFt = (1.0 + height / 2.0) * scale / FeetToMm;
                    bool moved = false;
                    foreach (var slot in layout.Where(s => s.NeedsAdjustment))
                    {
                        // SegmentIndex is the position in texts because TextSpots numbers its
                        // spots 0..n-1 in the same order.
                        var t = texts[slot.SegmentIndex];
                        // Texts that Revit will not let move, or that have no origin, keep their
                        // place.
                        if (!t.Adjustable || t.Origin == null) continue;
                        XYZ target = t.Origin + up * (homeFt + slot.PerpShiftModelFt);
                        // Segment texts are moved one at a time; a dimension without segments
                        // moves its own single text.
                        if (t.Segment != null) t.Segment.TextPosition = target; else dim.TextPosition = target;
                        moved = true;
                    }
                    // A dimension where the solver marks nothing to move, or where every marked
                    // text was unmovable, counts as skipped and its leader stays as it was.
                    if (!moved) { skipped.Add(ids[i]); continue; }
                    // The leader is switched on only for dimensions whose text actually moved.
                    if (enableLeader) dim.HasLeader = true;
                    adjusted.Add(ids[i]);
                }
            });
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["adjusted_count"] = adjusted.Count,
                ["adjusted_dimension_ids"] = adjusted,
                ["skipped_dimension_ids"] = skipped,
            };
        }

        /// <summary>Clears the ValueOverride of the given dimensions and of their segments (one transaction).</summary>
        public static Dictionary<string, object> ClearDimensionValueOverrides(
            Document doc,
            View view,
            IEnumerable<long> dimensionIds,
            Action<int, int, string> progress = null,
            Func<bool> isCancelled = null)
        {
            var ids = (dimensionIds ?? Enumerable.Empty<long>()).Where(id => id > 0).Distinct().ToList();
            var cleared = new List<long>();
            var skipped = new List<long>();
            Check(isCancelled);
            Transactions.ExecuteChecked(doc, "Veltavex: Clear Dimension Value Overrides", () =>
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    Check(isCancelled);
                    Report(progress, i + 1, ids.Count, "Clearing value overrides...");
                    var dim = doc.GetElement(Ids.Create(ids[i])) as Dimension;
                    // Unlike staggering, this does not check the owner view, so any dimension in
                    // the document can be cleared.
                    if (dim == null) { skipped.Add(ids[i]); continue; }
                    bool any = false;
                    // An empty string clears the override; a dimension is reported as cleared when
                    // either its own override or any segment override was set.
                    if (!string.IsNullOrEmpty(dim.ValueOverride)) { dim.ValueOverride = ""; any = true; }
                    foreach (DimensionSegment segment in dim.Segments)
                        if (!string.IsNullOrEmpty(segment.ValueOverride)) { segment.ValueOverride = ""; any = true; }
                    (any ? cleared : skipped).Add(ids[i]);
                }
            });
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["cleared_count"] = cleared.Count,
                ["cleared_dimension_ids"] = cleared,
                ["skipped_dimension_ids"] = skipped,
            };
        }

        /// <summary>Selects the elements that still exist and, when asked, isolates them temporarily in the view.</summary>
        public static Dictionary<string, object> SelectOrIsolateAuditItems(UIDocument uiDoc, View view, IEnumerable<long> ids, bool isolateMode)
        {
            Document doc = uiDoc.Document;
            // Ids whose elements no longer exist drop out silently, so selected_count reflects
            // only elements still present.
            var elementIds = (ids ?? Enumerable.Empty<long>()).Where(id => id > 0).Distinct()
                .Select(id => Ids.Create(id)).Where(id => doc.GetElement(id) != null).ToList();
            // Passing an empty list clears the current selection.
            uiDoc.Selection.SetElementIds(elementIds);
            bool isolated = false;
            // Isolation needs a view and at least one surviving element; otherwise only the
            // selection changes.
            if (isolateMode && view != null && elementIds.Count > 0)
            {
                Transactions.ExecuteChecked(doc, "Veltavex: Isolate Audit Items", () => view.IsolateElementsTemporary(elementIds));
                isolated = true;
            }
            // Zooming can fail for elements the view cannot show; the selection still stands.
            try { if (elementIds.Count > 0) uiDoc.ShowElements(elementIds); } catch { }
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["selected_count"] = elementIds.Count,
                ["selected_ids"] = elementIds.Select(id => Ids.SafeValue(id)).ToList(),
                ["isolated"] = isolated,
            };
        }

        /// <summary>Ends the view's temporary hide/isolate mode; false when it was not active or could not be reset.</summary>
        public static bool ResetTemporaryIsolation(Document doc, View view)
        {
            try
            {
                // Returns false without opening a transaction when there is no view or temporary
                // hide/isolate is off.
                if (view == null || !view.IsTemporaryHideIsolateActive()) return false;
                Transactions.ExecuteChecked(doc, "Veltavex: Reset Temporary Isolation",
                    () => view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>One export row per finding (headers, rows, sheet_name) for ReportExport.</summary>
        public static Dictionary<string, object> BuildDimensionInspectorExportReport(IDictionary<string, object> auditSummary)
        {
            // Headers and keys are parallel arrays: key i fills the column headers[i].
            var headers = new List<string> { "Element ID", "Category", "Label", "Status", "Needs Action", "Auto-Stagger", "Detail" };
            var keys = new[] { "element_id", "category", "label", "status", "needs_action", "can_auto_stagger", "detail" };
            var rows = ExtractDictList(auditSummary, "findings").Select(f =>
            {
                var row = new Dictionary<string, object>(StringComparer.Ordinal);
                // A key that is missing or null becomes an empty cell, so every row has all seven
                // columns.
                for (int i = 0; i < keys.Length; i++) row[headers[i]] = f.TryGetValue(keys[i], out var v) && v != null ? v : "";
                return row;
            }).ToList();
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["title"] = "Dimension & Wall Reference Audit",
                ["headers"] = headers,
                ["rows"] = rows,
                ["numeric_columns"] = new List<string> { "Element ID" },
                ["sheet_name"] = "Dimension Audit",
            };
        }

        /// <summary>Writes the interactive report to the reports folder and returns its path; opens it when asked.</summary>
        public static string RenderDimensionInspectorHtmlReport(
            IDictionary<string, object> auditSummary, IEnumerable<long> adjustedIds = null, string viewName = "Active View",
            object output = null, bool openInBrowser = false)
        {
            string title = "Dimension Inspector - " + (string.IsNullOrWhiteSpace(viewName) ? "Active View" : viewName);
            string html = InteractiveReport.RenderDimensionInspectorReport(auditSummary, adjustedIds?.ToList(), title, output).Html;
            // The file name carries the local time to the second, so two reports written within
            // the same second share a path.
            string path = Path.Combine(UserConfig.UserDirectory("reports"),
                "Dimension_Inspector_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".html");
            UserConfig.AtomicWrite(path, html);
            if (openInBrowser) ReportLauncher.OpenSavedHtmlReport(html, title, path);
            return path;
        }

        /// <summary>Renders the interactive report of the audit (marking the adjusted dimensions) and opens it.</summary>
        public static InteractiveReportResult FormatDimensionInspectorOutputReport(IDictionary<string, object> auditSummary, IEnumerable<long> adjustedIds = null)
        {
            // Null is passed as output here, and the report is opened under the title "Dimension
            // Inspector".
            var result = InteractiveReport.RenderDimensionInspectorReport(auditSummary, adjustedIds?.ToList(), "Dimension Readability & Wall Reference Summary", null);
            ReportLauncher.OpenSavedHtmlReport(result.Html, "Dimension Inspector");
            return result;
        }

        /// <summary>
        /// Returns the fallback for a null dictionary, a missing key or a null value; other values
        /// are converted with the invariant culture.
        /// </summary>
        public static string GetString(IDictionary<string, object> dict, string key, string fallback = "") =>
            dict != null && dict.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? fallback : fallback;

        public static int GetInt(IDictionary<string, object> dict, string key, int fallback = 0) => DimensionAuditRules.GetIntVal(dict, key, fallback);

        /// <summary>
        /// Only values that TryParsePositiveInt64 accepts become ids; anything else gives the
        /// fallback.
        /// </summary>
        public static long GetLong(IDictionary<string, object> dict, string key, long fallback = 0L) =>
            dict != null && dict.TryGetValue(key, out var v) && DimensionAuditRules.TryParsePositiveInt64(v, out long id) ? id : fallback;

        public static double GetDouble(IDictionary<string, object> dict, string key, double fallback = 0.0) => DimensionAuditRules.GetDoubleVal(dict, key, fallback);

        /// <summary>
        /// A present, non-null value is read with PyText.Truthy; a missing key or null value gives
        /// the fallback.
        /// </summary>
        public static bool GetBool(IDictionary<string, object> dict, string key, bool fallback = false) =>
            dict != null && dict.TryGetValue(key, out var v) && v != null ? PyText.Truthy(v) : fallback;

        public static List<long> ExtractLongList(IDictionary<string, object> dict, string key) => DimensionAuditRules.ExtractIdList(dict, key);

        public static List<Dictionary<string, object>> ExtractDictList(IDictionary<string, object> dict, string key) => DimensionAuditRules.ExtractRowList(dict, key);

        /// <summary>One text of a dimension: a segment's, or the dimension's own when it has no segments.</summary>
        private struct TextSpot
        {
            /// <summary>
            /// Index is the spot's position in the list and the SegmentIndex used by the solver and
            /// by findings.
            /// </summary>
            public int Index;
            /// <summary>
            /// Segment is null when the spot is the dimension's own text.
            /// </summary>
            public DimensionSegment Segment;
            public double? ValueFt;
            public string ValueString, ValueOverride, Prefix, Suffix;
            public XYZ Origin, TextPosition;
            public bool Adjustable;
        }

        /// <summary>
        /// Spots follow the order of dim.Segments; a dimension without segments yields exactly one
        /// spot with Index 0.
        /// </summary>
        private static List<TextSpot> TextSpots(Dimension dim)
        {
            var spots = new List<TextSpot>();
            if (dim.NumberOfSegments > 0)
            {
                foreach (DimensionSegment s in dim.Segments)
                    spots.Add(new TextSpot
                    {
                        Index = spots.Count, Segment = s, ValueFt = s.Value, ValueString = s.ValueString, ValueOverride = s.ValueOverride,
                        Prefix = s.Prefix ?? "", Suffix = s.Suffix ?? "", Origin = s.Origin, TextPosition = s.TextPosition, Adjustable = s.IsTextPositionAdjustable(),
                    });
            }
            else
            {
                spots.Add(new TextSpot
                {
                    Index = 0, ValueFt = dim.Value, ValueString = dim.ValueString, ValueOverride = dim.ValueOverride,
                    Prefix = dim.Prefix ?? "", Suffix = dim.Suffix ?? "", Origin = dim.Origin, TextPosition = dim.TextPosition, Adjustable = dim.IsTextPositionAdjustable(),
                });
            }
            return spots;
        }

        /// <summary>
        /// Lays the segments end to end from 0 along the dimension line: values of 1.0 and 0.2 ft
        /// give spans [0, 1.0] and [1.0, 1.2]; a null or negative value becomes a zero-width span.
        /// </summary>
        private static List<DimensionSegmentInput> SegmentInputs(List<TextSpot> texts)
        {
            var inputs = new List<DimensionSegmentInput>();
            double cursor = 0.0;
            foreach (var t in texts)
            {
                double length = Math.Max(0.0, t.ValueFt ?? 0.0);
                inputs.Add(new DimensionSegmentInput
                {
                    SegmentIndex = t.Index, StartFt = cursor, EndFt = cursor + length, ValueFt = t.ValueFt, Text = t.ValueString,
                    ValueOverride = t.ValueOverride, Prefix = t.Prefix, Suffix = t.Suffix,
                });
                cursor += length;
            }
            return inputs;
        }

        // Text height (paper mm) and width factor of the dimension style, 2.5 mm and 1.0 when unset.
        private static (double Height, double WidthFactor) TextMetrics(DimensionType type)
        {
            // TEXT_SIZE is stored in feet and converted to paper mm, e.g. about 0.0082 ft gives
            // 2.5 mm; a missing parameter reads as 0 and takes the default.
            double height = (type?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0.0) * FeetToMm;
            double width = type?.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble() ?? 0.0;
            return (height > 0.0 ? height : 2.5, width > 0.0 ? width : 1.0);
        }

        // The side of the dimension line its text is read from: above a horizontal line, left of a vertical one.
        private static XYZ Perpendicular(View view, Dimension dim)
        {
            XYZ along = ((Line)dim.Curve).Direction;
            // Crossing the view direction with the line direction gives the normal to the line
            // inside the view plane, with a sign that depends on the line's direction.
            XYZ up = view.ViewDirection.CrossProduct(along).Normalize();
            double toUp = up.DotProduct(view.UpDirection);
            // The normal is flipped to point up on screen; when it is level with the screen (a
            // vertical line) it is flipped to point left, against RightDirection.
            return toUp < -1e-9 || (Math.Abs(toUp) <= 1e-9 && up.DotProduct(view.RightDirection) > 0) ? -up : up;
        }

        /// <summary>
        /// Text counts as moved by hand when it sits more than one text height (on paper) away from
        /// its home spot, 1 mm plus half the text height above the segment's middle.
        /// </summary>
        private static bool TextMoved(View view, Dimension dim, XYZ origin, XYZ textPosition, double heightMm, int scale)
        {
            // Without both positions nothing can be measured, so the text counts as not moved.
            if (origin == null || textPosition == null) return false;
            XYZ up = Perpendicular(view, dim);
            XYZ along = ((Line)dim.Curve).Direction;
            XYZ offset = textPosition - origin;
            double toPaper = FeetToMm / scale;
            // Example: 2.5 mm text at 1:100 sitting 0.9 ft above its origin is 2.743 mm up on
            // paper, 0.493 mm past the 2.25 mm home, within 2.5 mm, so not moved.
            double perp = offset.DotProduct(up) * toPaper - (1.0 + heightMm / 2.0);
            double shift = offset.DotProduct(along) * toPaper;
            return Math.Abs(perp) > heightMm || Math.Abs(shift) > heightMm;
        }

        private static Dictionary<string, object> StandardsFinding(long id, string style, TextSpot spot, string category, string status,
            string displayed, double nearestMm, double remainderMm, string explanation, string action)
        {
            // Standards findings take the typed record's fields, then get the same element_id,
            // label, status, needs_action, can_auto_stagger and detail keys the export columns
            // read.
            var finding = new DimensionStandardsFinding
            {
                DimensionId = id, SegmentIndex = spot.Index, TypeName = style, Category = category,
                ActualMm = PyText.Round((spot.ValueFt ?? 0.0) * FeetToMm, 1), DisplayedText = displayed,
                NearestGridMm = PyText.Round(nearestMm, 1), GridRemainderMm = PyText.Round(remainderMm, 2),
                Explanation = explanation, RecommendedAction = action,
            }.ToDictionary();
            string idText = id.ToString(CultureInfo.InvariantCulture);
            finding["element_id"] = id;
            finding["element_id_text"] = idText;
            finding["label"] = style + " [ID " + idText + "]";
            finding["status"] = status;
            // These findings always need action and never offer auto-stagger.
            finding["needs_action"] = true;
            finding["can_auto_stagger"] = false;
            finding["detail"] = explanation;
            return finding;
        }

        private static void Check(Func<bool> isCancelled)
        {
            // Throws instead of returning, so the audit, stagger and clear loops stop at the next
            // check, inside or outside a transaction.
            if (isCancelled != null && isCancelled()) throw new OperationCanceledException("Dimension audit cancelled by user.");
        }

        /// <summary>
        /// The percent form reports against a total of 100.
        /// </summary>
        private static void Report(Action<int, int, string> progress, int percent, string message) => Report(progress, percent, 100, message);

        private static void Report(Action<int, int, string> progress, int current, int total, string message)
        {
            // A failing progress callback never stops the audit.
            try { progress?.Invoke(current, total, message); } catch { }
        }
    }
}
