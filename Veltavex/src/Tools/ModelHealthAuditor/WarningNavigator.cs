/*
 * Takes audited Revit warnings to their elements. It resolves element ids into a padded combined
 * bounding box, then selects the elements in the active view and can zoom to them, set a section
 * box, isolate them temporarily or colour-highlight them. Each view change runs in a checked
 * transaction. Before the first change to a view, its section box, element overrides and isolation
 * are recorded per view id, so that Reset can restore them in one transaction and dispose the
 * stored Revit objects. Every public instance method first checks that the UI document still shows
 * the audited document. The two classes at the end hold a set of reviewed remediation actions.
 */
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.ModelHealthAuditor;

public sealed class WarningNavigator
{
    private readonly Document _document;
    /// <summary>
    /// Maps view id to element id to the overrides that element had before its first highlight in
    /// that view. Later highlights never replace an entry, so Reset restores the state from before
    /// any navigation.
    /// </summary>
    private readonly Dictionary<long, Dictionary<long, OverrideGraphicSettings>> _overrides = [];
    /// <summary>
    /// Maps view id to the section box state captured the first time this navigator focused that 3D
    /// view.
    /// </summary>
    private readonly Dictionary<long, (bool Active, BoundingBoxXYZ Box)> _boxes = [];
    /// <summary>
    /// Views where this navigator applied a temporary isolation. Navigate may isolate again over
    /// these, but not over a hide/isolate mode set by anyone else.
    /// </summary>
    private readonly HashSet<long> _isolated = [];

    public WarningNavigator(Document document) => _document = document;

    private void Validate(UIDocument uiDocument)
    {
        // Fails when the audited document has been closed or the UI document now shows a different
        // document.
        if (!_document.IsValidObject || !Equals(uiDocument.Document, _document))
            throw new InvalidOperationException("The audited document is no longer active. Reopen Model Health Auditor for the active document.");
    }

    /// <summary>
    /// Returns [minX, minY, minZ, maxX, maxY, maxZ] in model feet, or null when no extent can be
    /// found. It tries the view-specific box first and then the model box.
    /// </summary>
    private static double[]? Bounds(Element element, View? view)
    {
        using var box = element.get_BoundingBox(view) ?? element.get_BoundingBox(null);
        if (box != null)
        {
            using var transform = box.Transform;
            double[] r = [double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity];
            // All eight corners go through the box transform, so a rotated box still gives
            // axis-aligned world extents.
            foreach (double x in new[] { box.Min.X, box.Max.X })
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                    foreach (double z in new[] { box.Min.Z, box.Max.Z })
                    {
                        var p = transform.OfPoint(new XYZ(x, y, z));
                        r[0] = Math.Min(r[0], p.X); r[1] = Math.Min(r[1], p.Y); r[2] = Math.Min(r[2], p.Z);
                        r[3] = Math.Max(r[3], p.X); r[4] = Math.Max(r[4], p.Y); r[5] = Math.Max(r[5], p.Z);
                    }
            return r;
        }
        // With no bounding box, a bound curve gives its endpoint extents padded by 0.5 ft. The top
        // is raised by 8 ft for a location curve and by 4 ft for a curve element.
        var curve = (element.Location as LocationCurve)?.Curve ?? (element as CurveElement)?.GeometryCurve;
        if (curve != null && curve.IsBound)
        {
            var a = curve.GetEndPoint(0); var b = curve.GetEndPoint(1);
            return [Math.Min(a.X, b.X) - .5, Math.Min(a.Y, b.Y) - .5, Math.Min(a.Z, b.Z) - .5, Math.Max(a.X, b.X) + .5, Math.Max(a.Y, b.Y) + .5, Math.Max(a.Z, b.Z) + (element.Location is LocationCurve ? 8 : 4)];
        }
        // A point location gives a 3 × 3 ft footprint that starts 1 ft below the point and reaches
        // 6 ft above it.
        if (element.Location is LocationPoint point)
        {
            var p = point.Point;
            return [p.X - 1.5, p.Y - 1.5, p.Z - 1, p.X + 1.5, p.Y + 1.5, p.Z + 6];
        }
        return null;
    }

    /// <summary>
    /// Skips ids that are not positive and drops duplicates. An id with no element goes to
    /// missing_element_ids. An id with an element goes to resolved_element_ids even when it has no
    /// extent, and only elements that have extents widen the union.
    /// </summary>
    public static Dictionary<string, object?> ComputeCombinedBoundingBoxMm(Document document, IEnumerable<long> elementIds, View? view = null, double paddingMm = 1500)
    {
        List<long> found = [], missing = [];
        double[]? bounds = null;
        foreach (long id in elementIds.Where(i => i > 0).Distinct())
        {
            var element = document.GetElement(Ids.Create(id));
            if (element == null)
                missing.Add(id);
            else
            {
                found.Add(id);
                var elementBounds = Bounds(element, view);
                if (elementBounds != null)
                    if (bounds == null)
                        bounds = elementBounds;
                    else
                        for (var i = 0; i < 3; i++)
                        {
                            bounds[i] = Math.Min(bounds[i], elementBounds[i]);
                            bounds[i + 3] = Math.Max(bounds[i + 3], elementBounds[i + 3]);
                        }
            }
        }
        var box = new Dictionary<string, object?> { ["has_geometry"] = bounds != null, ["resolved_element_ids"] = found, ["missing_element_ids"] = missing };
        // When nothing has geometry, min, max, center and span all stay at zero and has_geometry
        // is false.
        var min = new[] { 0.0, 0.0, 0.0 }; var max = new[] { 0.0, 0.0, 0.0 }; var center = new[] { 0.0, 0.0, 0.0 }; var span = new[] { 0.0, 0.0, 0.0 };
        if (bounds != null)
        {
            // Converts mm to feet, with 0 treated as the 1500 default and a floor of 0.5 ft. For
            // example, 1500 / 304.8 ≈ 4.92 ft, while 100 mm (0.33 ft) is raised to 0.5 ft. The Z
            // axis gets only half the margin.
            var margin = Math.Max(.5d, (paddingMm == 0 ? 1500d : paddingMm) / 304.8);
            for (var i = 0; i < 3; i++)
            {
                min[i] = bounds[i] - margin * (i == 2 ? .5 : 1);
                max[i] = bounds[i + 3] + margin * (i == 2 ? .5 : 1);
                center[i] = (min[i] + max[i]) * .5;
                span[i] = max[i] - min[i];
            }
        }
        // Writes min, max and center in feet rounded to 4 places and in millimetres rounded to 1
        // place. span is written in millimetres only.
        foreach ((string key, double[] values) in (IEnumerable<(string Key, double[] Values)>)[("min", min), ("max", max), ("center", center)])
        {
            box[key + "_ft"] = values.Select(v => PyText.Round(v, 4)).ToArray();
            box[key + "_mm"] = values.Select(v => PyText.Round(v * 304.8, 1)).ToArray();
        }
        box["span_mm"] = span.Select(v => PyText.Round(v * 304.8, 1)).ToArray();
        return box;
    }

    public string OpenView(UIDocument uiDocument, long viewId)
    {
        Validate(uiDocument);
        // Rejects a missing id, a non-view element and a view template before switching the active
        // view.
        if (viewId <= 0) throw new InvalidOperationException("Açılacak geçerli bir görünüş seçilmedi.");
        if (_document.GetElement(Ids.Create(viewId)) is not View view || !view.IsValidObject || view.IsTemplate)
            throw new InvalidOperationException("Hedef görünüş bulunamadı veya bir View Template (şablon).");
        uiDocument.ActiveView = view;
        return "Görünüş açıldı: " + view.Name;
    }

    /// <summary>
    /// Accepts a mix of view and element ids. The returned dictionary reports what was done, along
    /// with the bounding box data.
    /// </summary>
    public Dictionary<string, object?> Navigate(UIDocument uiDocument, IEnumerable<long> ids, bool zoom = true,
        bool sectionBox = false, bool isolate = false, bool highlight = true)
    {
        Validate(uiDocument);
        var view = uiDocument.ActiveView;
        var views = ids.Where(i => i > 0).Distinct().Select(i => _document.GetElement(Ids.Create(i)) as View)
            .Where(v => v != null && v.IsValidObject && !v.IsTemplate).Cast<View>().ToList();
        var orderedIds = ids.Where(i => i > 0).Distinct().ToList();
        // Only when every distinct positive id is a usable view does it open the first view and
        // return, leaving the selection untouched.
        if (views.Count > 0 && views.Count == orderedIds.Count)
        {
            View target = views[0]; uiDocument.ActiveView = target;
            return new() { ["selected_count"] = 1, ["target_element_ids"] = new List<long> { Ids.Val(target.Id) }, ["missing_element_ids"] = new List<long>(), ["zoomed"] = true,
                ["section_box_applied"] = false, ["isolated"] = false, ["highlighted_count"] = 0, ["opened_view_id"] = Ids.Val(target.Id), ["status_text"] = "Görünüş açıldı: " + target.Name };
        }
        // The box is computed against the view that was active on entry, before any switch to a 3D
        // view.
        var bbox = ComputeCombinedBoundingBoxMm(_document, orderedIds, view);
        var resolved = (List<long>)bbox["resolved_element_ids"]!;
        var elementIds = resolved.Select(id => Ids.Create(id)).ToList();
        var zoomed = false; var sectionApplied = false; var isolatedApplied = false; var highlighted = 0;
        var min = (double[])bbox["min_ft"]!; var max = (double[])bbox["max_ft"]!;
        if (sectionBox && (bool)bbox["has_geometry"]!)
        {
            // A section box needs a non-template, non-perspective 3D view. Otherwise the method
            // looks for one whose name matches one of the listed names, and then for any such
            // view.
            View3D? target = view as View3D;
            if (target == null || target.IsTemplate || target.IsPerspective)
            {
                using var collector = new FilteredElementCollector(_document);
                var active3D = collector.OfClass(typeof(View3D)).Cast<View3D>().Where(v => !v.IsTemplate && !v.IsPerspective).ToList();
                target = active3D.FirstOrDefault(v => v.Name is "{3D}" or "3D" or "3B") ?? active3D.FirstOrDefault();
            }
            if (target != null)
            {
                long viewId = Ids.Val(target.Id);
                bool had = _boxes.ContainsKey(viewId);
                // Captures the current state before the transaction. If this view was recorded
                // earlier, the first record is kept and the fresh copy is disposed. On failure the
                // copy is disposed and the exception rethrown.
                var current = (target.IsSectionBoxActive, target.GetSectionBox());
                try
                {
                    Transactions.ExecuteChecked(_document, "Model Health: focus section box", () =>
                    {
                        using var box = new BoundingBoxXYZ { Min = new XYZ(min[0], min[1], min[2]), Max = new XYZ(max[0], max[1], max[2]) };
                        target.SetSectionBox(box); target.IsSectionBoxActive = true;
                    });
                    if (!had) _boxes[viewId] = current; else current.Item2.Dispose();
                }
                catch { current.Item2.Dispose(); throw; }
                // Later zoom, isolation and highlight steps act on the 3D view that now shows the
                // section box.
                uiDocument.ActiveView = target; view = target; sectionApplied = true;
            }
        }
        if (elementIds.Count > 0)
        {
            uiDocument.Selection.SetElementIds(elementIds);
            if (zoom)
            {
                // Zooms only the open window of the active view, and only when there is geometry.
                // When no window is open, ShowElements lets Revit frame the elements. An open
                // window with no geometry gets no zoom.
                var windowView = uiDocument.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id);
                if (windowView != null && (bool)bbox["has_geometry"]!)
                { windowView.ZoomAndCenterRectangle(new XYZ(min[0], min[1], min[2]), new XYZ(max[0], max[1], max[2])); zoomed = true; }
                else if (windowView == null)
                { uiDocument.ShowElements(elementIds); zoomed = true; }
            }
            // Isolates only when the view supports temporary modes and no hide/isolate mode is
            // active, unless that mode was set by this navigator.
            if (isolate && view.CanUseTemporaryVisibilityModes() &&
                (!view.IsTemporaryHideIsolateActive() || _isolated.Contains(Ids.Val(view.Id))))
            {
                Transactions.ExecuteChecked(_document, "Model Health: isolate warning", () => view.IsolateElementsTemporary(elementIds));
                _isolated.Add(Ids.Val(view.Id)); isolatedApplied = true;
            }
            if (highlight && view.AreGraphicsOverridesAllowed())
            {
                long viewId = Ids.Val(view.Id);
                // Originals captured in this call collect in added. They merge into saved only
                // after the transaction commits, and are disposed if it fails.
                var saved = _overrides.TryGetValue(viewId, out var prior) ? prior : new();
                var added = new Dictionary<long, OverrideGraphicSettings>();
                try
                {
                    Transactions.ExecuteChecked(_document, "Model Health: highlight warning", () =>
                    {
                        // Skips views, element types, elements with no category and elements with
                        // no extent, and stops after 20. The first element gets red lines at
                        // weight 7, the rest blue at weight 6, all with 15% surface transparency,
                        // layered over each element's current overrides.
                        foreach (long id in resolved.Where(i => { var e = _document.GetElement(Ids.Create(i)); return e is not View and not ElementType && e?.Category != null && Bounds(e, view) != null; }).Take(20))
                        {
                            var eid = Ids.Create(id);
                            // Keeps only the first original per element, so a repeated highlight
                            // does not record a highlighted state as the original.
                            if (!saved.ContainsKey(id)) added[id] = view.GetElementOverrides(eid);
                            var color = highlighted == 0 ? new Color(220, 38, 38) : new Color(37, 99, 235);
                            using var h = new OverrideGraphicSettings(view.GetElementOverrides(eid));
                            h.SetProjectionLineColor(color).SetCutLineColor(color).SetProjectionLineWeight(highlighted == 0 ? 7 : 6).SetSurfaceTransparency(15);
                            view.SetElementOverrides(eid, h); highlighted++;
                        }
                    });
                    foreach (var pair in added) saved.Add(pair.Key, pair.Value);
                    _overrides[viewId] = saved;
                }
                catch
                { foreach (var value in added.Values) value.Dispose(); throw; }
            }
        }
        return new() { ["selected_count"] = elementIds.Count, ["target_element_ids"] = resolved, ["missing_element_ids"] = bbox["missing_element_ids"],
            ["zoomed"] = zoomed, ["section_box_applied"] = sectionApplied, ["isolated"] = isolatedApplied, ["highlighted_count"] = highlighted, ["bbox"] = bbox,
            ["status_text"] = elementIds.Count.ToString(CultureInfo.InvariantCulture) + " element(s) selected." };
    }

    /// <summary>
    /// Does nothing when no state was recorded. Stored objects are disposed and cleared only after
    /// the restore transaction succeeds, so a failed restore leaves the records in place for a
    /// retry.
    /// </summary>
    public void Reset(UIDocument uiDocument)
    {
        Validate(uiDocument);
        if (_overrides.Count == 0 && _boxes.Count == 0 && _isolated.Count == 0) return;
        Transactions.ExecuteChecked(_document, "Model Health: restore view state", Restore);
        foreach (var values in _overrides.Values)
            foreach (var value in values.Values) value.Dispose();
        foreach (var box in _boxes.Values) box.Box.Dispose();
        _overrides.Clear(); _boxes.Clear(); _isolated.Clear();
    }

    /// <summary>
    /// Skips views and elements that have since been deleted. Isolation is turned off only where a
    /// temporary hide/isolate mode is still active.
    /// </summary>
    private void Restore()
    {
        foreach (var pair in _overrides)
            if (_document.GetElement(Ids.Create(pair.Key)) is View view)
                foreach (var e in pair.Value)
                    if (_document.GetElement(Ids.Create(e.Key)) != null)
                        view.SetElementOverrides(Ids.Create(e.Key), e.Value);
        foreach (var pair in _boxes)
            if (_document.GetElement(Ids.Create(pair.Key)) is View3D view)
            { view.SetSectionBox(pair.Value.Box); view.IsSectionBoxActive = pair.Value.Active; }
        foreach (var id in _isolated)
            if (_document.GetElement(Ids.Create(id)) is View view && view.IsTemporaryHideIsolateActive())
                view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
    }
}

/// <summary>
/// One proposed fix: a kind, a primary and an optional secondary element id, a mark, and optional
/// start and end points.
/// </summary>
public sealed class WarningRemediationAction
{
    public string Kind { get; }
    public long ElementId { get; }
    public long SecondaryId { get; }
    public string Mark { get; }
    private readonly double[]? start;
    private readonly double[]? end;
    /// <summary>
    /// Points are kept as coordinate arrays, and a new XYZ is built on each read.
    /// </summary>
    public XYZ? Start => start == null ? null : new(start[0], start[1], start[2]);
    public XYZ? End => end == null ? null : new(end[0], end[1], end[2]);
    internal WarningRemediationAction(string kind, long id, long secondary = 0, string mark = "", XYZ? p0 = null, XYZ? p1 = null)
    {
        Kind = kind; ElementId = id; SecondaryId = secondary; Mark = mark;
        if (p0 != null) start = [p0.X, p0.Y, p0.Z];
        if (p1 != null) end = [p1.X, p1.Y, p1.Z];
    }
}

/// <summary>
/// Bundles reviewed actions with the document and the element states, warning fingerprints and
/// candidate lists gathered during review.
/// </summary>
public sealed class ReviewedWarningRemediation
{
    internal Document Document { get; }
    public IReadOnlyList<WarningRemediationAction> Actions { get; }
    internal IReadOnlyDictionary<long, string> ElementStates { get; }
    internal IReadOnlyList<string> WarningFingerprints { get; }
    internal Dictionary<string, List<Dictionary<string, object?>>> Candidates { get; }
    public int ManualReviewCount { get; }
    internal ReviewedWarningRemediation(Document document, List<WarningRemediationAction> actions, Dictionary<long, string> states, List<string> fingerprints,
        Dictionary<string, List<Dictionary<string, object?>>> candidates)
    {
        // AsReadOnly wraps the caller's lists without copying them, and the two dictionaries are
        // stored as given.
        Document = document; Actions = actions.AsReadOnly(); ElementStates = states;
        WarningFingerprints = fingerprints.AsReadOnly(); Candidates = candidates;
        // Reading the manual_review key throws KeyNotFoundException when the candidates dictionary
        // has no such entry.
        ManualReviewCount = candidates["manual_review"].Count;
    }
}
