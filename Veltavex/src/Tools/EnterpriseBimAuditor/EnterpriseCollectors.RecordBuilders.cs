/*
 * Builds string-keyed audit rows for views, toposolids and phases. View and toposolid rows start
 * from the identity dictionary that EnterpriseModelReader.Identity returns, and then add measured
 * fields. Each measurement that can fail runs in its own try block whose catch swallows the error,
 * so a failure leaves that field null and the row is still returned. View templates yield null
 * instead of a row.
 */
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static partial class EnterpriseCollectors {

    static Dictionary<string, object?>? View(Document d, Element element) {
        var v = (View)element;
        if (v.IsTemplate) return null;
        var row = EnterpriseModelReader.Identity(v);
        // The three counts are preset to null so that a view whose filter or override query throws
        // reports them as unknown rather than zero.
        row["ad_hoc_override_count"] = null;
        row["disabled_filter_count"] = null;
        row["attached_filter_count"] = null;
        using var empty = new OverrideGraphicSettings();
        try {
            var filters = v.GetFilters().ToList();
            var states = filters.Select(v.GetIsFilterEnabled).ToList();
            row["attached_filter_count"] = filters.Count;
            row["attached_filter_ids"] = filters.Select(Ids.SignedValue).ToList();
            // The index in this Where matches each filter with the enabled state at the same
            // position in states, which was built from the same filters list.
            row["disabled_filter_ids"] = filters.Where((_, index) => !states[index]).Select(Ids.SignedValue).ToList();
            row["disabled_filter_count"] = states.Count(enabled => !enabled);
            // When SupportsElementGraphicOverrides reports that the view does not support element
            // overrides, the ad-hoc count is recorded as 0 and the element scan is skipped.
            if (!SupportsElementGraphicOverrides(v)) {
                row["ad_hoc_override_count"] = 0;
                return row;
            }
            int adHocOverrideCount = 0;
            using var collector = new FilteredElementCollector(d, v.Id);
            foreach (var id in collector.WhereElementIsNotElementType().ToElementIds()) {
                using var overrides = v.GetElementOverrides(id);
                // Each non-type element visible in the view has its overrides compared with the
                // empty default settings to decide whether it counts as an ad-hoc override.
                if (HasAdHocElementOverride(overrides, empty)) adHocOverrideCount++;
            }
            row["ad_hoc_override_count"] = adHocOverrideCount;
        }
        catch { }
        return row;
    }
    static Dictionary<string, object?>? Toposolid(Document d, Element topo) {
        var row = EnterpriseModelReader.Identity(topo);
        row["cut_m3"] = EnterpriseModelReader.Numeric(d, topo, ["Cut"], ["VOLUME_CUT"], UnitTypeId.CubicMeters);
        row["fill_m3"] = EnterpriseModelReader.Numeric(d, topo, ["Fill"], ["VOLUME_FILL"], UnitTypeId.CubicMeters);
        row["thickness_mm"] = null;
        try {
            var type = EnterpriseModelReader.ElementType(d, topo);
            // GetCompoundStructure is looked up by reflection with no parameters, so any element
            // type that exposes such a method can supply its layers.
            using (var compound = type?.GetType().GetMethod("GetCompoundStructure", Type.EmptyTypes)?.Invoke(type, null) as CompoundStructure) {
                var layers = compound?.GetLayers();
                if (layers is { Count: > 0 }) {
                    var widths = layers.Select(l => l.Width).ToList();
                    // Layer widths are in feet and are summed, then multiplied by 304.8 to give
                    // millimetres; for example, 1.0 + 0.5 ft gives 457.2 mm. The thickness is set
                    // only when every width is finite.
                    if (widths.All(w => !double.IsNaN(w) && !double.IsInfinity(w))) row["thickness_mm"] = widths.Sum() * 304.8;
                }
            }
        } catch { }
        row["max_slope_pct"] = null;
        try {
            var slopes = new List<double>();
            using var options = new Options();
            using var geometry = topo.get_Geometry(options);
            foreach (var item in geometry) {
                // Any geometry item that is not a Solid aborts the whole slope scan through the
                // catch below, leaving max_slope_pct null.
                if (item is not Solid solid) throw new InvalidOperationException("Toposolid face geometry is unavailable.");
                foreach (Face face in solid.Faces) {
                    using var mesh = face.Triangulate();
                    for (int i = 0; i < mesh.NumTriangles; i++) {
                        var t = mesh.get_Triangle(i);
                        var a = t.get_Vertex(0); var b = t.get_Vertex(1); var c = t.get_Vertex(2);
                        var normal = (b - a).CrossProduct(c - a).Normalize();
                        // Only triangles whose normal points upward are used. The slope is
                        // horizontal run over rise in percent; for example, the normal (0.6, 0,
                        // 0.8) gives 0.6 / 0.8 × 100 = 75%.
                        if (normal.Z > 1e-9) slopes.Add(Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y) / normal.Z * 100);
                    }
                }
            }
            if (slopes.Count > 0) row["max_slope_pct"] = slopes.Max();
        } catch { }
        try {
            var projectPoint = BasePoint.GetProjectBasePoint(d);
            var surveyPoint = BasePoint.GetSurveyPoint(d);
            row["project_base_point_mm"] = Feet2mm(projectPoint.Position);
            row["survey_point_mm"] = Feet2mm(surveyPoint.Position);
            using var position = d.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
            // Angle is in radians and is converted to degrees; π/2 becomes 90.
            row["true_north_degrees"] = position.Angle * 180 / Math.PI;
        }
        catch {
            // Any base-point value written before the failure stays in the row, even though this
            // list names it as missing.
            row["_missing_fields"] = new[] { "project_base_point_mm", "survey_point_mm", "true_north_degrees" };
        }
        return row;
    }

    /// <summary>
    /// A null phase name is stored as an empty string.
    /// </summary>
    static Dictionary<string, object?> Phase(Phase phase) => new() { ["phase_id"] = Ids.Val(phase.Id, -1L), ["name"] = phase.Name ?? "" };
}
