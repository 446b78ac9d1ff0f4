/*
 * Builds per-element evidence rows from a Revit document for door construction, accessibility,
 * model groups, view overrides, parking and roofs. Each public collector gives
 * EnterpriseModelReader.Collect a category list or element type, plus a row builder that starts
 * from an Identity row and fills in measured values. A value that cannot be read stays null rather
 * than becoming zero. The private geometry helpers intersect solids, cast an upward ray for
 * headroom, and compare override settings. CollectAccessibility reuses the door rows from
 * CollectConstructability, and CollectParking joins stall and ramp rows, so the second
 * collection's rows and errors are appended to the first.
 */
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;
using Architecture = Autodesk.Revit.DB.Architecture;
using System.Text.RegularExpressions;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static partial class EnterpriseCollectors
{
    /// Authored CurveElement boundaries are not solid collision geometry.
    private static List<Element>? GeometrySolidIntersections(
        Document doc,
        Element element,
        string[] categories)
    {
        // Any exception, including an unknown category name in Enum.Parse, returns null, which is
        // the same result as finding no solid.
        try
        {
            var hasSolid = false;
            // Keyed by id value, so an element hit by several solids of the same source is counted
            // once.
            var found = new Dictionary<long, Element>();
            // Recurses into instance geometry so that solids nested in family instances are also
            // tested.
            void Scan(GeometryElement items)
            {
                foreach (var item in items)
                {
                    // Solids with zero volume are skipped, so geometry made only of curves or
                    // empty solids leaves hasSolid false.
                    if (item is Solid solid && solid.Volume > 0)
                    {
                        hasSolid = true;
                        using var filter = new ElementIntersectsSolidFilter(solid);
                        // Each name must exactly match a BuiltInCategory member such as
                        // "OST_Walls", or the parse throws.
                        foreach (var category in categories)
                        {
                            using var collector = new FilteredElementCollector(doc);
                            foreach (var candidate in collector
                                .OfCategory((BuiltInCategory)Enum.Parse(
                                    typeof(BuiltInCategory), category))
                                .WhereElementIsNotElementType()
                                .WherePasses(filter))
                                if (candidate.Id != element.Id)
                                    found[Ids.Val(candidate.Id, -1)] = candidate;
                        }
                    }
                    else if (item is GeometryInstance instance)
                    {
                        // GetInstanceGeometry returns the symbol geometry placed by the instance
                        // transform, so the filter solids are in model coordinates.
                        using var instanceGeometry = instance.GetInstanceGeometry();
                        if (instanceGeometry is not null) Scan(instanceGeometry);
                    }
                }
            }
            using var options = new Options();
            using var geometry = element.get_Geometry(options);
            if (geometry is null) return null;
            Scan(geometry);
            // Null means no usable solid was found, while an empty list means solids existed but
            // nothing else intersected them.
            return hasSolid ? [.. found.Values] : null;
        }
        catch { return null; }
    }

    /// Nullable hosted-door evidence; nonnumeric fire labels remain undeclared.
    internal static double? GeometryFireMinutes(Document doc, Element? element)
    {
        if (element is null) return null;
        string? raw = null;
        // The instance is checked before its type, and the first owner with nonblank text supplies
        // the rating.
        foreach (var owner in new[] { element, EnterpriseModelReader.ElementType(doc, element) })
        {
            var parameter = EnterpriseModelReader.FindParameter(
                owner, ["Fire Rating"], ["FIRE_RATING", "DOOR_FIRE_RATING"]);
            if (parameter is null) continue;
            // Text parameters give their value through AsString, and other parameter types fall
            // back to their formatted AsValueString.
            raw = EnterpriseModelReader.Attempt(parameter.AsString);
            if (string.IsNullOrWhiteSpace(raw))
                raw = EnterpriseModelReader.Attempt(parameter.AsValueString);
            if (!string.IsNullOrWhiteSpace(raw)) break;
        }
        // Blank text that is not null still reaches the regex, which needs a digit, so it also
        // yields null.
        if (raw is null) return null;
        // An optional E, EI or REI prefix is accepted before the number, and a comma or dot
        // decimal separator is allowed; for example "EI 60" gives 60. An hour unit is converted
        // to minutes, so "1 hr" gives 60. Text that is not a single rating stays undeclared.
        var match = Regex.Match(
            raw, @"^\s*(?:REI|EI|E)?\s*(\d+(?:[.,]\d+)?)[\s-]*(?:(hours?|hrs?|h)|min(?:utes?|s)?|dk)?\.?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) return null;
        var rating = EnterpriseEvidence.OptionalFloat(match.Groups[1].Value);
        // Only group 2 captures an hour unit, so "2 h" gives 120 while "90 min" or a bare "90"
        // stay 90.
        return match.Groups[2].Success ? rating * 60 : rating;
    }

    /// Observable door construction evidence. Facility thresholds stay in the predicate.
    public static EvidenceCollection CollectConstructability(Document doc)
    {
        // Each door row records three clear-dimension parameters in millimetres and a count of
        // solid obstructions.
        return EnterpriseModelReader.Collect(doc, ["OST_Doors"], (d, element) =>
        {
            var row = EnterpriseModelReader.Identity(element);
            row["clear_width_mm"] = EnterpriseModelReader.Numeric(
                d, element, ["Clear Width", "Net Clear Width"], null,
                UnitTypeId.Millimeters);
            row["threshold_mm"] = EnterpriseModelReader.Numeric(
                d, element, ["Threshold Height"], null, UnitTypeId.Millimeters);
            row["pull_latch_clearance_mm"] = EnterpriseModelReader.Numeric(
                d, element, ["Pull Latch Clearance"], null, UnitTypeId.Millimeters);
            // Stays null when the door has no bounding box or when the intersection helper returns
            // null.
            row["solid_obstruction_count"] = null;
            // The box serves only as a gate here, so the solid test runs only for doors that have
            // bounds.
            if (GeometryBox(element) is { } box)
            {
                var hits = GeometrySolidIntersections(
                    d, element, ["OST_Walls", "OST_StructuralColumns",
                        "OST_StructuralFraming", "OST_Floors"]);
                var family = element as FamilyInstance;
                // The host id is left out of the count so that the wall a door sits in is not
                // reported as an obstruction. For example, hits on the host wall and one column
                // give a count of 1.
                var host = family is null
                    ? 0L
                    : Ids.Val(EnterpriseModelReader.Attempt(() => family.Host?.Id), -1);
                if (hits is not null)
                    row["solid_obstruction_count"] = hits.Count(
                        hit => Ids.Val(hit.Id, -1) != host);
            }
            return row;
        });
    }

    /// Door and room evidence share no clearance or turning-circle rule semantics.
    public static EvidenceCollection CollectAccessibility(Document doc)
    {
        // Door rows are reused and tagged so that consumers can tell them apart from the room rows
        // appended below.
        var evidence = CollectConstructability(doc);
        foreach (var row in evidence) row["record_kind"] = "door";
        var rooms = EnterpriseModelReader.Collect(doc, ["OST_Rooms"], (d, element) =>
        {
            var row = EnterpriseModelReader.Identity(element);
            row["record_kind"] = "room";
            row["turning_circle_mm"] = null;
            var room = element as Architecture.Room;
            // Area is null for elements that are not Room instances.
            row["area_m2"] = room is null
                ? null
                : GeometryNumber(() => room.Area, UnitTypeId.SquareMeters);

            // The options object is disposed in the finally block whether or not the boundary read
            // succeeds.
            var options = new SpatialElementBoundaryOptions();
            try
            {
                var loops = new List<List<double[]>>();
                // The hard cast and the null-boundary throw both land in the empty catch, which
                // leaves turning_circle_mm null and sets no measurement_method.
                foreach (var loop in ((Architecture.Room)element).GetBoundarySegments(options)
                                     ?? throw new InvalidOperationException("Room boundary is unavailable."))
                {
                    var points = new List<double[]>();
                    foreach (var segment in loop)
                    {
                        using (segment)
                        using (var curve = segment.GetCurve())
                        {
                            // Tessellate includes both end points, so the last one is dropped to
                            // avoid repeating the next segment's start. A straight line adds only
                            // its start point.
                            var tessellation = curve.Tessellate();
                            points.AddRange(tessellation.Take(tessellation.Count - 1)
                                .Select(point => new[] { point.X * 0.3048, point.Y * 0.3048 }));
                        }
                    }
                    loops.Add(points);
                }
                // Each loop becomes one polygon in metres, and the resulting diameter is scaled by
                // 1000, so 1.5 becomes 1500 mm.
                var turning = EnterpriseGeometryRules.InscribedCircleDiameter(loops, 0.005, 20000);
                row["turning_circle_mm"] = turning is { } turningValue
                    ? turningValue * 1000 : null;
                row["measurement_method"] = "room_boundary_inscribed_circle_with_holes";
            }
            catch
            {
            }
            finally
            {
                options.Dispose();
            }
            return row;
        });
        evidence.AddRange(rooms);
        evidence.Errors.AddRange(rooms.Errors);
        return evidence;
    }

    /// Group-member identities are exact; instance-copy count deviation is a
    /// separate declaration and not model-type membership.
    /// Excluded-member warnings prove required group parts are absent.
    public static EvidenceCollection CollectGroups(Document doc)
    {
        // An empty category list combined with the Group type restricts the collection to group
        // instances.
        return EnterpriseModelReader.Collect(doc, [], (d, element) =>
        {
            var row = EnterpriseModelReader.Identity(element);
            // The fields are preset to null so that a failure in the try block leaves them
            // undeclared.
            row["member_count"] = null;
            row["member_deficit_count"] = null;
            row["excluded_warning_count"] = null;
            try
            {
                var group = (Autodesk.Revit.DB.Group)element;
                var memberIds = group.GetMemberIds();
                // Member counts are taken from every placed instance of the same group type,
                // including this one.
                var instanceMemberCounts = group.GroupType.Groups.Cast<Autodesk.Revit.DB.Group>()
                    .Select(instance => instance.GetMemberIds().Count).ToList();
                row["member_count"] = memberIds.Count;
                if (instanceMemberCounts.Count > 0)
                {
                    row["reference_member_count"] = instanceMemberCounts.Max();
                    // The deficit is measured against the largest instance. For instances with 12,
                    // 12 and 10 members, the 10-member one gets 2 and the others get 0.
                    row["member_deficit_count"] = instanceMemberCounts.Max() - memberIds.Count;
                }

                // Warnings are read for the whole document once per group, then filtered to the
                // two excluded-member failures that name this group.
                var warnings = d.GetWarnings();
                if (warnings.Count == 0)
                    row["excluded_warning_count"] = 0;
                else row["excluded_warning_count"] = warnings.Count(
                    warning => (warning.GetFailureDefinitionId()
                            == BuiltInFailures.GroupFailures.MembersExcluded
                        || warning.GetFailureDefinitionId()
                            == BuiltInFailures.GroupFailures.MembersExcludedWarn)
                        && warning.GetFailingElements().Contains(element.Id));
            }
            catch
            {
                // Unreadable membership remains an undeclared observation, not an
                // empty group and never a confirmed coordination defect.
            }
            return row;
        }, typeof(Autodesk.Revit.DB.Group));
    }

    /// <summary>
    /// Two missing or invalid colours count as equal, exactly one valid colour counts as different,
    /// and two valid colours are compared by RGB.
    /// </summary>
    private static bool OverrideColorsEqual(Color? a, Color? b)
    {
        var hasA = a is { IsValid: true };
        var hasB = b is { IsValid: true };
        if (!hasA && !hasB) return true;
        if (hasA != hasB) return false;
        return a!.Red == b!.Red && a.Green == b.Green && a.Blue == b.Blue;
    }

    /// <summary>
    /// Returns true when any projection, cut, surface or visibility setting in s differs from the
    /// baseline d. Pattern ids are compared by signed id value.
    /// </summary>
    private static bool HasAdHocElementOverride(OverrideGraphicSettings s, OverrideGraphicSettings d)
        => s.ProjectionLineWeight != d.ProjectionLineWeight
            || s.CutLineWeight != d.CutLineWeight
            || s.Halftone != d.Halftone || s.Transparency != d.Transparency
            || s.DetailLevel != d.DetailLevel
            || s.IsSurfaceForegroundPatternVisible != d.IsSurfaceForegroundPatternVisible
            || s.IsSurfaceBackgroundPatternVisible != d.IsSurfaceBackgroundPatternVisible
            || s.IsCutForegroundPatternVisible != d.IsCutForegroundPatternVisible
            || s.IsCutBackgroundPatternVisible != d.IsCutBackgroundPatternVisible
            || Ids.SignedValue(s.ProjectionLinePatternId) != Ids.SignedValue(d.ProjectionLinePatternId)
            || Ids.SignedValue(s.CutLinePatternId) != Ids.SignedValue(d.CutLinePatternId)
            || Ids.SignedValue(s.SurfaceForegroundPatternId) != Ids.SignedValue(d.SurfaceForegroundPatternId)
            || Ids.SignedValue(s.SurfaceBackgroundPatternId) != Ids.SignedValue(d.SurfaceBackgroundPatternId)
            || Ids.SignedValue(s.CutForegroundPatternId) != Ids.SignedValue(d.CutForegroundPatternId)
            || Ids.SignedValue(s.CutBackgroundPatternId) != Ids.SignedValue(d.CutBackgroundPatternId)
            || !OverrideColorsEqual(s.ProjectionLineColor, d.ProjectionLineColor)
            || !OverrideColorsEqual(s.CutLineColor, d.CutLineColor)
            || !OverrideColorsEqual(s.SurfaceForegroundPatternColor, d.SurfaceForegroundPatternColor)
            || !OverrideColorsEqual(s.SurfaceBackgroundPatternColor, d.SurfaceBackgroundPatternColor)
            || !OverrideColorsEqual(s.CutForegroundPatternColor, d.CutForegroundPatternColor)
            || !OverrideColorsEqual(s.CutBackgroundPatternColor, d.CutBackgroundPatternColor);

    /// <summary>
    /// Excludes schedules, sheets, browsers, reports and internal views, which have no model
    /// graphics to override.
    /// </summary>
    private static bool SupportsElementGraphicOverrides(View view)
        => view is not ViewSchedule and not TableView and not ViewSheet
            && view.ViewType switch
            {
                ViewType.Undefined or ViewType.Schedule or ViewType.DrawingSheet
                    or ViewType.ProjectBrowser or ViewType.Report or ViewType.SystemBrowser
                    or ViewType.ColumnSchedule or ViewType.PanelSchedule
                    or ViewType.Internal => false,
                _ => true,
            };

    public static EvidenceCollection CollectViewOverrides(Document doc)
    {
        return EnterpriseModelReader.Collect(doc, [], (d, element) =>
        {
            var view = (View)element;
            var row = EnterpriseModelReader.Identity(element);
            // Views that cannot take overrides return with this state and no override fields.
            row["override_control_state"] = "not_applicable";

            if (!SupportsElementGraphicOverrides(view)) return row;
            try
            {
                var family = d.Settings.Categories.get_Item(
                    BuiltInCategory.OST_GenericAnnotation);
                // The template check comes first, so a templated view is reported as
                // template_controlled even if overrides are also disallowed.
                if (view.ViewTemplateId != ElementId.InvalidElementId)
                {
                    row["override_control_state"] = "template_controlled";
                    return row;
                }
                if (!view.AreGraphicsOverridesAllowed())
                {
                    row["override_control_state"] = "disallowed";
                    return row;
                }

                row["override_control_state"] = "editable";
                // A missing Generic Annotations category falls back to InvalidElementId for the
                // override lookup.
                var genericId = family?.Id ?? ElementId.InvalidElementId;
                var value = view.GetCategoryOverrides(genericId);
                row["halftone"] = value.Halftone;
                row["transparency"] = value.Transparency;
                // A new OverrideGraphicSettings holds defaults, so any category override that
                // differs from the defaults counts as ad hoc.
                row["has_adhoc_override"] = HasAdHocElementOverride(value, new());
            }
            catch
            {
                // Every override field is reset so that values read before the failure are not
                // reported.
                row["override_control_state"] = "undeclared";
                row["halftone"] = null;
                row["transparency"] = null;
                row["has_adhoc_override"] = null;
            }
            return row;
        }, typeof(View));
    }

    private static double? GeometryHeadroom(Document doc, Element element)
    {
        // The ray starts at the plan centre of the bounds, raised above the bottom by the lesser
        // of 0.01 ft and a quarter of the height. A box 0.02 ft tall starts 0.005 ft up.
        var origin = EnterpriseModelReader.Attempt(() =>
        {
            if (GeometryBox(element) is not { } bounds) return null;
            var height = bounds.Item2.Z - bounds.Item1.Z;
            var plan = new XYZ((bounds.Item1.X + bounds.Item2.X) / 2,
                (bounds.Item1.Y + bounds.Item2.Y) / 2, 0);
            return new XYZ(
                plan.X, plan.Y, bounds.Item1.Z + Math.Min(0.01, height / 4));
        });
        if (origin is null) return null;

        // ReferenceIntersector needs a 3D view. Template views and section-boxed views are
        // skipped, and a view whose flags cannot be read compares as not false and is skipped too.
        var view = EnterpriseModelReader.Elements(doc, null, typeof(View3D))
            .Cast<View3D>()
            .FirstOrDefault(candidate => EnterpriseModelReader.Attempt<bool?>(
                () => candidate.IsTemplate) == false
                && EnterpriseModelReader.Attempt<bool?>(
                () => candidate.IsSectionBoxActive) == false);
        if (view is null) return null;

        using var floors = new ElementCategoryFilter(BuiltInCategory.OST_Floors);
        using var framing = new ElementCategoryFilter(BuiltInCategory.OST_StructuralFraming);
        using var categories = new LogicalOrFilter(floors, framing);
        // Only floor and structural framing faces are targets, and faces in linked models are
        // included.
        using var intersector = new ReferenceIntersector(categories,
            FindReferenceTarget.Face, view)
        { FindReferencesInRevitLinks = true };
        // Proximity is the distance from the origin to the nearest face straight above, converted
        // to millimetres.
        using var hit = intersector.FindNearest(origin, XYZ.BasisZ);
        return hit is null ? null
            : GeometryNumber(() => hit.Proximity, UnitTypeId.Millimeters);
    }

    /// Only explicit Revit parking-stall and ramp elements are confirmed evidence.
    public static EvidenceCollection CollectParking(Document doc)
    {
        var evidence = EnterpriseModelReader.Collect(doc, ["OST_Parking"], (d, element) =>
        {
            var row = EnterpriseModelReader.Identity(element);
            row["record_kind"] = "stall";
            row["width_mm"] = EnterpriseModelReader.Numeric(
                d, element, ["Width"], ["FAMILY_WIDTH_PARAM"], UnitTypeId.Millimeters);
            row["length_mm"] = EnterpriseModelReader.Numeric(
                d, element, ["Length"], ["FAMILY_LENGTH_PARAM"], UnitTypeId.Millimeters);
            // Headroom is null when the stall has no bounds, no suitable 3D view exists, or
            // nothing lies above.
            row["headroom_mm"] = GeometryHeadroom(d, element);
            row["is_accessible"] = EnterpriseModelReader.YesNo(
                d, element, ["Accessible Parking"]);
            return row;
        });

        var ramps = EnterpriseModelReader.Collect(doc, ["OST_Ramps"], (d, element) =>
        {
            var row = EnterpriseModelReader.Identity(element);
            var slopeRatio = EnterpriseModelReader.Numeric(
                d, element, ["Slope"], ["RAMP_ATTR_MIN_INV_SLOPE"]);
            row["record_kind"] = "ramp";
            // The slope value is read as run per unit rise, so 12 gives 100 / 12 ≈ 8.33 %. Zero or
            // missing gives null instead of dividing by zero.
            row["slope_pct"] = slopeRatio is not null and not 0
                ? 100 / slopeRatio.Value
                : null;
            row["has_transition_blends"] = EnterpriseModelReader.YesNo(
                d, element, ["Has Transition Blends"]);
            return row;
        });
        // Ramp errors are appended along with the ramp rows so that the merged collection keeps
        // both sets of failures.
        evidence.AddRange(ramps);
        evidence.Errors.AddRange(ramps.Errors);
        return evidence;
    }

    public static EvidenceCollection CollectRoofs(Document doc)
    {
        return EnterpriseModelReader.Collect(doc, ["OST_Roofs"], (d, element) =>
        {
            var row = EnterpriseModelReader.Identity(element);
            row["slope_pct"] = null;
            row["primary_drain_count"] = null;
            row["overflow_scupper_count"] = null;
            row["parapet_height_mm"] = null;

            var slopeRatio = EnterpriseModelReader.Numeric(
                d, element, ["Slope"], ["ROOF_SLOPE"]);
            if (slopeRatio is not null)
                row["slope_pct"] = Math.Abs(slopeRatio.Value) * 100;

            var roofBox = GeometryBox(element);
            if (roofBox is not null)
            {
                var bounds = roofBox.Value;
                // Plumbing fixtures found by GeometrySpatial for the roof bounds are the only
                // drain candidates.
                var drains = GeometrySpatial(d, bounds,
                    ["OST_PlumbingFixtures"]);
                var primary = drains
                    .Select(candidate => EnterpriseModelReader.YesNo(
                        d, candidate, ["Is Roof Drain"]))
                    .ToList();
                var overflow = drains
                    .Select(candidate => EnterpriseModelReader.YesNo(
                        d, candidate, ["Is Overflow Scupper"]))
                    .ToList();
                // A count is set only when every candidate answers the yes/no question, and an
                // empty candidate list gives 0.
                if (primary.All(value => value.HasValue))
                    row["primary_drain_count"] = primary.Count(value => value!.Value);
                if (overflow.All(value => value.HasValue))
                    row["overflow_scupper_count"] = overflow.Count(value => value!.Value);

                // The upper corner of the roof bounds is raised by a fixed height in internal feet
                // so that walls above the roof are searched.
                var parapets = GeometrySpatial(d, (bounds.Item1,
                    new XYZ(bounds.Item2.X, bounds.Item2.Y,
                        bounds.Item2.Z + 6.561679790026246)), ["OST_Walls"]);
                var heights = new List<double>();
                foreach (var candidate in parapets)
                {
                    if (EnterpriseModelReader.YesNo(d, candidate,
                            ["Is Parapet"]) != true) continue;
                    // A parapet without bounds throws rather than being skipped, so this row gets
                    // no partial parapet height.
                    var box = GeometryBox(candidate)
                        ?? throw new InvalidOperationException(
                            "Parapet bounds are unavailable.");
                    // The height is the wall top minus the roof box top, converted from feet with
                    // 304.8. A top 3.5 ft higher gives 1066.8 mm.
                    heights.Add((box.Item2.Z - bounds.Item2.Z) * 304.8);
                }
                // The lowest parapet is reported when there are several, and the value stays null
                // when none are flagged.
                if (heights.Count > 0)
                    row["parapet_height_mm"] = heights.Min();
            }
            return row;
        });
    }
}
