/*
 * Records each wall opening or sleeve as it is placed, then checks after commit that it kept its
 * identity, host, shape and position. Record stores one Entry per created element. It also stores,
 * per host wall UniqueId, a flat array of the wall's width, length and key coordinates, and a
 * later opening on the same wall must see an identical array. Validate re-reads every element and
 * host from the document and throws on the first mismatch, comparing positions within 1e-6.
 * SetSleeve writes a sleeve's size, mark and sill height and reads them back after regeneration.
 */
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.WallOpeningByElements;

internal sealed class OpeningRetention(Document document)
{
    /// <summary>
    /// Entries in the order they were recorded; Validate walks them in this order.
    /// </summary>
    private readonly List<Entry> _entries = [];
    /// <summary>
    /// Wall snapshot from WallState keyed by wall UniqueId, compared with exact SequenceEqual, so
    /// any change at all counts.
    /// </summary>
    private readonly Dictionary<string, double[]> _hosts = new(StringComparer.Ordinal);

    /// <summary>
    /// Builds a 14-value array: width, curve length, then X, Y, Z of both endpoints, the curve
    /// midpoint and the wall orientation. The two WallOpeningRules calls' return values are unused
    /// here.
    /// </summary>
    internal static double[] WallState(Wall wall)
    {
        if (!wall.IsValidObject || wall.Location is not LocationCurve location)
            throw new InvalidOperationException("Opening host wall is no longer valid.");
        var curve = location.Curve;
        var points = new[] { curve.GetEndPoint(0), curve.GetEndPoint(1), curve.Evaluate(.5, true), wall.Orientation };
        WallOpeningRules.Bounds(points.Select(p => (p.X, p.Y, p.Z)));
        WallOpeningRules.Rectangle(0, 0, wall.Width, curve.Length);
        return [wall.Width, curve.Length, .. points.SelectMany(p => new[] { p.X, p.Y, p.Z })];
    }

    internal void Record(Element element, WallOpeningService.WallOpeningHit hit, bool sleeve)
    {
        // A UniqueId may be recorded only once, so each created element maps to exactly one Entry.
        if (_entries.Any(e => e.Uid == element.UniqueId)) throw new InvalidOperationException("Opening recorded twice.");
        var hostUid = hit.HostWall.UniqueId;
        var state = WallState(hit.HostWall);
        // The first opening on a wall stores its snapshot, and every later opening on that wall
        // must find the same values.
        if (_hosts.TryGetValue(hostUid, out var before) && !before.SequenceEqual(state))
            throw new InvalidOperationException("Prepared wall changed during placement.");
        _hosts[hostUid] = state;
        // The wall axis must have no vertical component beyond 1e-9, because the along-wall
        // coordinate is taken as a dot product with it.
        if (Math.Abs(hit.WallAxis.Z) > 1e-9)
            throw new InvalidOperationException("Opening requires a horizontal wall axis.");
        WallOpeningRules.Rectangle(hit.Center.DotProduct(hit.WallAxis), hit.Center.Z, hit.WidthFt, hit.HeightFt);
        // For a sleeve the element is cast to FamilyInstance, so a non-instance passed with sleeve
        // true throws here.
        _entries.Add(new()
        {
            Uid = element.UniqueId,
            Id = element.Id.Value(),
            HostUid = hostUid,
            HostId = hit.WallId,
            HostTypeId = hit.HostWall.GetTypeId().Value(),
            Center = hit.Center,
            Axis = hit.WallAxis,
            Width = hit.WidthFt,
            Height = hit.HeightFt,
            Sleeve = sleeve,
            SymbolUid = sleeve ? ((FamilyInstance)element).Symbol.UniqueId : "",
            Mark = sleeve ? hit.AssignedMark : ""
        });
    }

    /// <summary>
    /// Returns true once every entry passes, and true at once when nothing was recorded; any
    /// failure throws instead of returning false.
    /// </summary>
    internal bool? Validate()
    {
        foreach (var entry in _entries)
        {
            var element = document.GetElement(entry.Uid);
            var host = document.GetElement(entry.HostUid) as Wall;
            // Both lookups go by UniqueId, and the integer ids must also match the recorded ones.
            if (element is null || !element.IsValidObject || host is null || !host.IsValidObject ||
                element.Id.Value() != entry.Id || host.Id.Value() != entry.HostId)
                throw new InvalidOperationException("Created opening or host did not survive commit.");
            if (host.GetTypeId().Value() != entry.HostTypeId ||
                !_hosts[entry.HostUid].SequenceEqual(WallState(host)))
                throw new InvalidOperationException("Host geometry changed during opening creation.");
            // A native Opening and a FamilyInstance expose Host separately, so both are checked
            // against the recorded wall.
            if ((element is Opening opening ? opening.Host : (element as FamilyInstance)?.Host)?.UniqueId != entry.HostUid)
                throw new InvalidOperationException("Opening host changed.");
            double left, bottom, right, top;
            if (entry.Sleeve)
            {
                if (element is not FamilyInstance instance || instance.Symbol.UniqueId != entry.SymbolUid ||
                    instance.Location is not LocationPoint point)
                    throw new InvalidOperationException("Sleeve identity or point location changed.");
                Near(Dimension(instance, true).AsDouble(), entry.Width);
                Near(Dimension(instance, false).AsDouble(), entry.Height);
                // Only X and Y of the insertion point are compared; the vertical extent comes from
                // the bounding box below.
                Near(point.Point.X, entry.Center.X);
                Near(point.Point.Y, entry.Center.Y);
                var box = WorldBounds(instance);
                var along = point.Point.DotProduct(entry.Axis);
                // The horizontal span is the point projected on the axis, plus or minus half the
                // width: along 10 and width 2 give left 9 and right 11.
                left = along - entry.Width / 2;
                right = along + entry.Width / 2;
                bottom = box.MinZ;
                top = box.MaxZ;
                if (instance.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() != entry.Mark)
                    throw new InvalidOperationException("Sleeve mark did not retain the requested value.");
            }
            else
            {
                // BoundaryRect must hold exactly two corner points for the min and max reads
                // below.
                if (element is not Opening opening2 || !opening2.IsRectBoundary || opening2.BoundaryRect.Count != 2)
                    throw new InvalidOperationException("Native opening lost its rectangular boundary.");
                var vertices = opening2.BoundaryRect;
                WallOpeningRules.Bounds(vertices.Select(v => (v.X, v.Y, v.Z)));
                // Horizontal normal to the wall axis, its XY turned 90 degrees; each corner must
                // lie in the plane through the recorded center.
                var across = new XYZ(-entry.Axis.Y, entry.Axis.X, 0);
                foreach (var vertex in vertices) Near(vertex.DotProduct(across), entry.Center.DotProduct(across));
                left = vertices.Min(v => v.DotProduct(entry.Axis));
                right = vertices.Max(v => v.DotProduct(entry.Axis));
                bottom = vertices.Min(v => v.Z);
                top = vertices.Max(v => v.Z);
            }

            // The tuple items are compared in the order left, bottom, right, top for both kinds of
            // opening.
            var expected = WallOpeningRules.Rectangle(entry.Center.DotProduct(entry.Axis), entry.Center.Z, entry.Width, entry.Height);
            Near(left, expected.Item1);
            Near(bottom, expected.Item2);
            Near(right, expected.Item3);
            Near(top, expected.Item4);
        }

        return true;
    }

    private static void Near(double actual, double expected)
    {
        // NaN is rejected explicitly because Math.Abs(NaN - x) > 1e-6 is false and would otherwise
        // pass.
        if (double.IsNaN(actual) || double.IsInfinity(actual) ||
            Math.Abs(actual - expected) > 1e-6)
            throw new InvalidOperationException("Opening physical position or size differs from the prepared cut.");
    }

    /// <summary>
    /// Tries the candidate names in order and returns the first that matches exactly one Length
    /// parameter. When writable is set, read-only matches are skipped in favour of later names.
    /// </summary>
    internal static Parameter Dimension(FamilyInstance instance, bool width, bool writable = false)
    {
        foreach (var name in width
                     ? new[] { "Width", "WIDTH", "Width Parameter", "W", "Rough Width", "w" }
                     : new[] { "Height", "HEIGHT", "Height Parameter", "H", "Rough Height", "h" })
        {
            var matches = instance.GetParameters(name);
            // Two parameters sharing a name throw rather than picking one.
            if (matches.Count > 1) throw new InvalidOperationException($"Ambiguous sleeve instance dimension: {name}");
            if (matches.Count == 0) continue;
            var value = matches[0];
            if (value.StorageType != StorageType.Double || value.Definition.GetDataType() != SpecTypeId.Length)
                throw new InvalidOperationException($"Sleeve dimension must be a Length parameter: {name}");
            if (!writable || !value.IsReadOnly) return value;
        }

        throw new InvalidOperationException("Required writable sleeve instance dimension is unavailable.");
    }

    internal static (double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ) WorldBounds(Element element)
    {
        // A null view asks for the model bounding box; the using declarations dispose the box and
        // its transform.
        using var box = element.get_BoundingBox(null) ?? throw new InvalidOperationException("Element has no physical bounding box.");
        using var transform = box.Transform;
        // All eight corners are mapped through the box transform, so the result is an axis-aligned
        // world extent even for a rotated box.
        return WallOpeningRules.Bounds(from x in new[] { box.Min.X, box.Max.X }
            from y in new[] { box.Min.Y, box.Max.Y }
            from z in new[] { box.Min.Z, box.Max.Z }
            let local = new XYZ(x, y, z)
            select transform.OfPoint(local) into world
            select (world.X, world.Y, world.Z));
    }

    /// <summary>
    /// Every parameter and the level are fetched and checked before the first Set, so a missing one
    /// throws before anything is written.
    /// </summary>
    internal static void SetSleeve(FamilyInstance instance, WallOpeningService.WallOpeningHit hit)
    {
        WallOpeningRules.Rectangle(0, 0, hit.WidthFt, hit.HeightFt);
        var width = Dimension(instance, true, true);
        var height = Dimension(instance, false, true);
        var mark = instance.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
        if (mark is null || mark.IsReadOnly || mark.StorageType != StorageType.String)
            throw new InvalidOperationException("Sleeve Mark must be writable.");
        var sill = instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
        var level = instance.Document.GetElement(instance.LevelId) as Level;
        if (level is null || sill is null || sill.IsReadOnly || sill.StorageType != StorageType.Double)
            throw new InvalidOperationException("Sleeve requires a valid level and writable sill parameter.");
        // Sill is measured from the level to the opening bottom: center Z 12, height 2 and level
        // elevation 10 give 12 - 1 - 10 = 1.
        var elevation = hit.Center.Z - hit.HeightFt / 2 - level.ProjectElevation;
        width.Set(hit.WidthFt);
        height.Set(hit.HeightFt);
        mark.Set(hit.AssignedMark);
        sill.Set(elevation);
        // The read-back checks below run after regeneration, so they see the values the model
        // actually kept.
        instance.Document.Regenerate();
        Near(width.AsDouble(), hit.WidthFt);
        Near(height.AsDouble(), hit.HeightFt);
        Near(sill.AsDouble(), elevation);
        if (mark.AsString() != hit.AssignedMark) throw new InvalidOperationException("Sleeve Mark did not retain its value.");
    }

    /// <summary>
    /// Identity, host and prepared cut for one created element; SymbolUid and Mark stay empty for
    /// native openings.
    /// </summary>
    private sealed class Entry
    {
        internal string Uid = "", HostUid = "", SymbolUid = "", Mark = "";
        internal XYZ Center = XYZ.Zero, Axis = XYZ.BasisX;
        internal long Id, HostId, HostTypeId;
        internal bool Sleeve;
        internal double Width, Height;
    }
}
