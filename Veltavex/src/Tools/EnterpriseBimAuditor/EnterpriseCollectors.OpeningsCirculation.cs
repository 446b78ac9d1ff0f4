/*
 * Gathers Revit model evidence for an enterprise BIM audit and hands it to rule classes to
 * summarize. The evidence covers radiant or circulation manifold loops, lightning-protection
 * equipment, view and sheet names, required parameters, door and window openings, and stairs,
 * railings and ramps. Each collector reads parameters by built-in id, by name or by reflection,
 * and turns every value it cannot read into null, zero or an empty string instead of failing. Rows
 * are built as string-keyed dictionaries. Length values pass through in Revit's internal feet
 * unless a key ends in `_m`, where they are multiplied by 0.3048.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static partial class EnterpriseCollectors
{
    /// <summary>
    /// Builds one evidence row for one manifold and the pipes reached from one of its connections.
    /// Each aggregate is filled only when every pipe yields a value, and an empty pipe list leaves
    /// all three aggregates null. For example, pipe lengths of 10 and 15 ft give 25 × 0.3048 = 7.62
    /// m. If one of those lengths were unreadable, loop_length_m would be null rather than a
    /// partial sum.
    /// </summary>
    private static Dictionary<string, object?> RadiantRecord(Document doc, Element manifold, List<Element> pipes, bool incomplete)
    {
        var result = EnterpriseModelReader.Identity(manifold);
        // The first pipe in traversal order is used as the seed. It is null when the walk reached
        // no qualifying pipe.
        result["circuit_seed_element_id"] = pipes.Count == 0 ? null : Ids.Val(pipes[0].Id);
        var lengths = pipes.Select(CurveLength).ToList();
        var diameters = pipes.Select(p => EnterpriseModelReader.Numeric(doc, p, new[] { "Diameter" }, new[] { "RBS_PIPE_OUTER_DIAMETER", "RBS_PIPE_DIAMETER_PARAM" }, UnitTypeId.Millimeters)).ToList();
        var drops = pipes.Select(p => EnterpriseModelReader.Numeric(doc, p, new[] { "Pressure Drop" }, new[] { "RBS_PIPE_PRESSUREDROP_PARAM" }, UnitTypeId.Kilopascals)).ToList();
        result["loop_length_m"] = lengths.Count > 0 && lengths.All(v => v.HasValue) ? lengths.Sum(v => v!.Value) * 0.3048 : null;
        // The narrowest pipe is reported, so diameters of 16 and 20 mm give 16.
        result["pipe_outer_diam_mm"] = diameters.Count > 0 && diameters.All(v => v.HasValue) ? diameters.Min(v => v!.Value) : null;
        result["pressure_drop_kpa"] = drops.Count > 0 && drops.All(v => v.HasValue) ? drops.Sum(v => v!.Value) : null;
        result["surface_temp_c"] = EnterpriseModelReader.Numeric(doc, manifold, new[] { "Surface Temperature" }, null, UnitTypeId.Celsius);
        result["mode"] = EnterpriseModelReader.Text(doc, manifold, new[] { "Radiant Mode" });
        result["pipe_ids"] = pipes.Select(p => Ids.Val(p.Id)).ToList();
        // Marks the row as incomplete when the walk hit an unresolvable id, an unflagged pipe or
        // an element outside the pipe categories.
        if (incomplete) result["_missing_fields"] = new[] { "circuit_connection_scope" };
        return result;
    }

    /// <summary>
    /// Finds manifolds flagged as radiant or circulation and walks the pipe network depth-first
    /// from each of their connections. Each connection that has not already been visited yields its
    /// own record. An exception stops collection of the remaining candidates, but records added
    /// before it are kept and the message goes into Errors.
    /// </summary>
    public static EvidenceCollection CollectRadiant(Document doc)
    {
        var result = new EvidenceCollection();
        try
        {
            foreach (var candidate in EnterpriseModelReader.Elements(doc, new[] { "OST_MechanicalEquipment", "OST_PipeAccessory" }).Where(
                e => EnterpriseModelReader.YesNo(doc, e, new[] { "Is Radiant Manifold" }) == true || EnterpriseModelReader.YesNo(doc, e, new[] { "Is Circulation Manifold" }) == true))
            {
                // The visited set is shared by every root of this candidate, so a loop that
                // returns to the manifold through a second connection is recorded only once.
                // Seeding the set with the candidate's own id stops the walk from re-entering the
                // manifold.
                var visited = new HashSet<long> { Ids.Val(candidate.Id) };
                var foundConnection = false;
                foreach (var root in ConnectedOwners(candidate))
                {
                    if (visited.Contains(root)) continue;
                    var stack = new Stack<long>(); stack.Push(root);
                    var pipes = new List<Element>();
                    var incomplete = false;
                    while (stack.Count > 0)
                    {
                        var id = stack.Pop();
                        // An id already on the visited set is skipped, which breaks cycles in the
                        // network.
                        if (!visited.Add(id)) continue;
                        var neighbor = Resolve(doc, id);
                        if (neighbor is null) { incomplete = true; continue; }
                        // Another radiant manifold ends the branch without marking it incomplete.
                        // Its id stays visited, so it is not walked again from this candidate.
                        if (EnterpriseModelReader.YesNo(doc, neighbor, new[] { "Is Radiant Manifold" }) == true) continue;
                        var category = Ids.Val(neighbor.Category?.Id, -1);
                        if (category == (long)BuiltInCategory.OST_PipeCurves)
                        {
                            // A pipe not flagged as a radiant circuit is neither counted nor
                            // expanded, and it makes the loop incomplete.
                            if (EnterpriseModelReader.YesNo(doc, neighbor, new[] { "Is Radiant Circuit" }) != true) { incomplete = true; continue; }
                            pipes.Add(neighbor);
                        }
                        else if (category != (long)BuiltInCategory.OST_PipeFitting
                            && category != (long)BuiltInCategory.OST_PipeAccessory) { incomplete = true; continue; }
                        // Only radiant pipes, pipe fittings and pipe accessories reach this point,
                        // so they are the only elements that spread the walk further.
                        foreach (var next in ConnectedOwners(neighbor)) stack.Push(next);
                    }
                    result.Add(RadiantRecord(doc, candidate, pipes, incomplete));
                    foundConnection = true;
                }
                // A candidate whose every connection was skipped still gets one empty record
                // marked incomplete.
                if (!foundConnection) result.Add(RadiantRecord(doc, candidate, new List<Element>(), true));
            }
        }
        catch (Exception ex) { result.Errors.Add("Radiant loop collection: " + ex.Message); }
        return result;
    }

    /// <summary>
    /// Produces an evidence row for electrical equipment that has an LPS class or is flagged as LPS
    /// equipment; other equipment returns null. The two document-wide values are null by default
    /// and set only when they can be fully determined.
    /// </summary>
    public static EvidenceCollection CollectLightningProtection(Document doc) => EnterpriseModelReader.Collect(doc, new[] { "OST_ElectricalEquipment" }, (d, element) =>
    {
        var lpsClass = EnterpriseModelReader.Text(d, element, new[] { "LPS Class" });
        if (lpsClass is null && EnterpriseModelReader.YesNo(d, element, new[] { "Is LPS Equipment" }) != true) return null;
        var r = EnterpriseModelReader.Identity(element);
        r["lps_class"] = lpsClass;
        r["roof_perimeter_m"] = null; r["down_conductor_count"] = null;
        r["earth_resistance_ohm"] = EnterpriseModelReader.Numeric(d, element, new[] { "Measured Earth Resistance", "Earth Resistance" });
        r["has_type1_spd"] = EnterpriseModelReader.YesNo(d, element, new[] { "Has Type 1 SPD" });
        r["air_mesh_width_m"] = EnterpriseModelReader.Numeric(d, element, new[] { "Air Termination Mesh Width" }, null, UnitTypeId.Meters);
        var connectors = EnterpriseModelReader.Elements(d, new[] { "OST_ElectricalEquipment", "OST_GenericModel" })
            .Select(c => EnterpriseModelReader.YesNo(d, c, new[] { "Is LPS Down Conductor" })).ToList();
        // The down-conductor scan covers every electrical-equipment and generic-model element in
        // the document, not only elements tied to this equipment. The count is set only if every
        // scanned element returns a yes/no value, so a single unanswered element leaves it null.
        if (connectors.All(f => f.HasValue)) r["down_conductor_count"] = connectors.Count(f => f == true);
        // The perimeter is the summed length of all roof outline curves across every roof in the
        // document. It is reported only if every roof could be measured.
        var perimeter = 0d; var roofComplete = true;
        var roofs = EnterpriseModelReader.Elements(d, new[] { "OST_Roofs" });
        foreach (var roof in roofs)
        {
            try
            {
                // Profiles are first read through reflection on a parameterless GetProfiles
                // method. A missing method throws, which sends that roof to the sketch route
                // below.
                var method = roof.GetType().GetMethod("GetProfiles", Type.EmptyTypes);
                var profiles = method?.Invoke(roof, null) as System.Collections.IEnumerable ?? throw new InvalidOperationException("Roof profiles unavailable");
                foreach (System.Collections.IEnumerable curveLoop in profiles)
                    foreach (ModelCurve loop in curveLoop)
                        perimeter += loop.GeometryCurve.Length;
            }
            catch
            {
                try
                {
                    // As a fallback, the roof's sketch is found through a reflected SketchId
                    // property, and its profile curves are summed. If this fails too, roofComplete
                    // is cleared.
                    var sketchProperty = roof.GetType().GetProperty("SketchId");
                    var sketchId = sketchProperty?.GetValue(roof) as ElementId;
                    var sketch = sketchId is null ? null : d.GetElement(sketchId) as Sketch;
                    if (sketch is null) throw new InvalidOperationException("Roof sketch unavailable");
                    foreach (CurveArray curveLoop in sketch.Profile) foreach (Curve segment in curveLoop) perimeter += segment.Length;
                }
                catch { roofComplete = false; }
            }
        }
        // When there are no roofs, the perimeter stays null rather than 0.
        if (roofs.Count > 0 && roofComplete) r["roof_perimeter_m"] = perimeter * 0.3048;
        return r;
    });

    /// <summary>
    /// Collects one naming row per named, non-template view and per named, non-placeholder sheet,
    /// then passes them to the naming rules. Views are identified by the string form of their
    /// ViewType, and browser, sheet, internal and undefined view types are left out.
    /// </summary>
    public static Dictionary<string, object?> AuditNaming(Document doc)
    {
        var rows = new List<Dictionary<string, object?>>();
        foreach (var view in EnterpriseModelReader.Elements(doc, null, typeof(View)).Cast<View>())
        {
            var viewType = view.ViewType.ToString();
            var name = view.Name.Trim();
            if (!view.IsTemplate && !new[] { "DrawingSheet", "ProjectBrowser", "SystemBrowser", "Internal", "Undefined" }.Contains(viewType) && name.Length > 0)
                rows.Add(new() { ["element_id"] = Ids.Val(view.Id, -1), ["domain"] = "View", ["name"] = name, ["view_type"] = viewType });
        }
        foreach (var sheet in EnterpriseModelReader.Elements(doc, null, typeof(ViewSheet)).Cast<ViewSheet>())
        {
            if (!sheet.IsPlaceholder && sheet.Name.Trim().Length > 0)
                rows.Add(new() { ["element_id"] = Ids.Val(sheet.Id, -1), ["domain"] = "Sheet", ["name"] = sheet.Name.Trim(), ["sheet_number"] = sheet.SheetNumber });
        }
        return EnterpriseNamingRules.Summarize(rows);
    }

    /// <summary>
    /// Builds one row per wall, door, window and room that lists each required parameter for its
    /// category and shows whether the parameter holds text.
    /// </summary>
    public static Dictionary<string, object?> AuditParameterCompleteness(Document doc)
    {
        var rows = new List<Dictionary<string, object?>>();
        var builtIns = new Dictionary<string, BuiltInParameter>
        {
            ["Mark"] = BuiltInParameter.ALL_MODEL_MARK,
            ["Comments"] = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
            ["Name"] = BuiltInParameter.ROOM_NAME,
            ["Number"] = BuiltInParameter.ROOM_NUMBER,
        };
        foreach (var target in new[] { ("Walls", "OST_Walls"), ("Doors", "OST_Doors"), ("Windows", "OST_Windows"), ("Rooms", "OST_Rooms") })
        {
            foreach (var element in EnterpriseModelReader.Elements(doc, new[] { target.Item2 }))
            {
                var values = new Dictionary<string, object?>();
                foreach (var requiredName in EnterpriseParameterRules.Required[target.Item1])
                {
                    // Names in builtIns are looked up by built-in id first. Other names, or a
                    // built-in lookup that returns null, fall back to a lookup by parameter name.
                    Parameter? parameter = builtIns.TryGetValue(requiredName, out var builtIn)
                        ? EnterpriseModelReader.Attempt(() => element.get_Parameter(builtIn))
                        : null;
                    if (parameter is null) parameter = EnterpriseModelReader.Attempt(() => element.LookupParameter(requiredName));
                    var present = false; var value = "";
                    if (parameter is not null)
                    {
                        // A parameter counts as filled only when HasValue is true and its trimmed
                        // string or display string is non-empty. A read failure counts as absent.
                        try { present = parameter.HasValue; if (present) value = (parameter.AsString() ?? parameter.AsValueString() ?? "").Trim(); }
                        catch { present = false; }
                    }
                    values[requiredName] = new Dictionary<string, object?>
                    {
                        ["name"] = requiredName, ["value"] = value, ["has_value"] = present && value.Length > 0,
                        ["is_read_only"] = parameter is not null && EnterpriseModelReader.Attempt(() => parameter.IsReadOnly), ["storage_type"] = parameter is null ? "String" : EnterpriseModelReader.Attempt(() => parameter.StorageType.ToString()) ?? "String",
                    };
                }
                var name = element.Name.Trim();
                // An element with a blank name is labeled with its category name, followed by the
                // element id text in parentheses.
                rows.Add(new() { ["element_id"] = Ids.Val(element.Id, -1), ["category"] = target.Item1, ["label"] = (name.Length == 0 ? target.Item1 : name) + " (" + Ids.Text(element.Id) + ")", ["parameters"] = values });
            }
        }
        return EnterpriseParameterRules.Summarize(rows);
    }

    /// <summary>
    /// Treats key as the name of a BuiltInParameter member and returns the raw AsDouble value in
    /// internal units. It returns fallback when the element is null, the name is not an enum
    /// member, the parameter has no value, or any call throws.
    /// </summary>
    private static double? OpeningNumber(Element? element, string key, double? fallback = null)
    {
        try
        {
            if (element is not null && Enum.TryParse<BuiltInParameter>(key, out var bip))
            {
                using var parameter = element.get_Parameter(bip);
                if (parameter?.HasValue == true) return parameter.AsDouble();
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Returns the parameter's string, or its display string when the string is empty, trimmed.
    /// Every failure or missing value yields "".
    /// </summary>
    private static string OpeningString(Element? element, string key)
    {
        try
        {
            if (element is not null && Enum.TryParse<BuiltInParameter>(key, out var bip))
            {
                using var parameter = element.get_Parameter(bip);
                if (parameter?.HasValue == true)
                {
                    var value = parameter.AsString();
                    if (string.IsNullOrEmpty(value)) value = parameter.AsValueString();
                    return (value ?? "").Trim();
                }
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Reads a public property by name through reflection. It returns null when the property does
    /// not exist.
    /// </summary>
    private static object? OpeningProperty(object value, string key) => value.GetType().GetProperty(key)?.GetValue(value);

    /// <summary>
    /// A missing or null property becomes 0. A value that cannot be converted to a double throws,
    /// and callers catch that exception for each element.
    /// </summary>
    private static double CirculationProperty(object value, string key) => Convert.ToDouble(
        OpeningProperty(value, key) ?? 0, CultureInfo.InvariantCulture);

    // Merge Doors and Windows into one evidence list.
    public static Dictionary<string, object?> AuditDoorWindowOpenings(Document doc)
    {
        // A failure on one element drops only that element, and a failure in one category leaves
        // the other category's rows in place.
        var openings = new List<Dictionary<string, object?>>();
        foreach (var category in new BuiltInCategory[]
        {
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows
        })
        {
            try
            {
                using var collector = new FilteredElementCollector(doc);
                foreach (var element in collector.OfCategory(category).WhereElementIsNotElementType())
                {
                    try
                    {
                        // The host is read by reflection, so an element with no Host property gets
                        // a null host_id.
                        var host = OpeningProperty(element, "Host") as Element;
                        long? hostId = host is null ? null : Ids.Val(host.Id, -1);
                        var level = "Unassigned";
                        // The level name is "Unassigned" when the level id is not positive, the
                        // level element cannot be found, or its name is empty.
                        if (Ids.Val(element.LevelId, -1) > 0)
                        {
                            var le = doc.GetElement(element.LevelId);
                            if (le is not null) level = string.IsNullOrEmpty(le.Name) ? "Unassigned" : le.Name;
                        }
                        // The sill defaults to 0 ft, so a derived head height below is measured
                        // from the floor.
                        double sill = OpeningNumber(element, "INSTANCE_SILL_HEIGHT_PARAM", 0.0) ?? 0.0;
                        double? head = OpeningNumber(element, "INSTANCE_HEAD_HEIGHT_PARAM");
                        double? width = null;
                        var fire = OpeningString(element, "FIRE_RATING");
                        Element? typeElement = null;
                        try { if (Ids.Val(element.GetTypeId(), -1) > 0) typeElement = doc.GetElement(element.GetTypeId()); } catch { }
                        if (typeElement is not null)
                        {
                            // Instance values win. The type's fire rating is used only when the
                            // instance has none.
                            if (fire.Length == 0) fire = OpeningString(typeElement, "FIRE_RATING");
                            width = OpeningNumber(typeElement, "DOOR_WIDTH")
                                ?? OpeningNumber(typeElement, "WINDOW_WIDTH");
                            double? typeH = OpeningNumber(typeElement, "DOOR_HEIGHT")
                                ?? OpeningNumber(typeElement, "WINDOW_HEIGHT");
                            // A head height is derived only when the instance has none. For
                            // example, a 3 ft sill plus a 4 ft type height gives a 7 ft head.
                            if (!head.HasValue && typeH.HasValue) head = sill + typeH.Value;
                        }
                        // The host's fire rating also falls back from the host instance to the
                        // host type.
                        var hostFire = OpeningString(host, "FIRE_RATING");
                        bool isExterior = false;
                        if (host is not null)
                        {
                            try
                            {
                                if (Ids.Val(host.GetTypeId(), -1) > 0)
                                {
                                    var ht = doc.GetElement(host.GetTypeId());
                                    if (ht is not null)
                                    {
                                        if (hostFire.Length == 0) hostFire = OpeningString(ht, "FIRE_RATING");
                                        // The opening counts as exterior only when its host type's
                                        // function parameter equals 1. Without a host, or on any
                                        // failure, it stays false.
                                        using var funcParam = ht.get_Parameter(BuiltInParameter.FUNCTION_PARAM);
                                        if (funcParam is not null && funcParam.HasValue)
                                            isExterior = funcParam.AsInteger() == 1;
                                    }
                                }
                            }
                            catch { }
                        }
                        openings.Add(new Dictionary<string, object?>
                        {
                            ["element_id"] = Ids.Val(element.Id, -1),
                            ["category"] = category == BuiltInCategory.OST_Doors ? "Doors" : "Windows",
                            ["family_type"] = element.Name ?? "",
                            ["level_name"] = level,
                            ["host_id"] = hostId,
                            ["host_fire_rating"] = hostFire,
                            ["opening_fire_rating"] = fire,
                            ["sill_height_ft"] = sill,
                            ["head_height_ft"] = head,
                            ["width_ft"] = width,
                            ["is_exterior"] = isExterior,
                            ["mark"] = OpeningString(element, "ALL_MODEL_MARK"),
                        });
                    }
                    catch { }
                }
            }
            catch { }
        }
        // All heights and widths in the rows are in feet. The four numbers passed here are the
        // rule thresholds.
        return EnterpriseOpeningsCirculationRules.AuditOpenings(openings, 0.05, 0.82, 2.46, 0.082);
    }

    // Railings, stairs, ramps.
    public static Dictionary<string, object?> AuditVerticalCirculation(Document doc)
    {
        // Stairs are flagged as having a railing when any railing names them as its host.
        var stairs = new List<Dictionary<string, object?>>();
        var railings = new List<Dictionary<string, object?>>();
        var ramps = new List<Dictionary<string, object?>>();
        var riseCulprits = new HashSet<long>();

        try
        {
            using var collector = new FilteredElementCollector(doc);
            // Railings must be collected before stairs, because the stair loop below reads
            // riseCulprits to set has_railing.
            foreach (var element in collector.OfCategory(BuiltInCategory.OST_StairsRailing).WhereElementIsNotElementType())
            {
                try
                {
                    var hostId = OpeningProperty(element, "HostId") as ElementId;
                    long? hostVal = hostId is null ? null : Ids.Val(hostId, -1);
                    // A non-positive host id is normalized to null. When hostVal is already null,
                    // the comparison is false and it stays null.
                    if (hostVal <= 0) hostVal = null;
                    if (hostVal.HasValue) riseCulprits.Add(hostVal.Value);
                    double topRail = 0.0;
                    try
                    {
                        if (Ids.Val(element.GetTypeId(), -1) > 0)
                        {
                            var et = doc.GetElement(element.GetTypeId());
                            // The top rail height comes from a reflected TopRailHeight property on
                            // the railing type. It is 0 ft when the type or the property is
                            // missing.
                            if (et is not null) topRail = CirculationProperty(et, "TopRailHeight");
                        }
                    }
                    catch { topRail = 0.0; }
                    railings.Add(new Dictionary<string, object?>
                    {
                        ["element_id"] = Ids.Val(element.Id, -1),
                        ["name"] = string.IsNullOrEmpty(element.Name) ? "Railing" : element.Name,
                        ["host_id"] = hostVal,
                        ["top_rail_height_ft"] = topRail,
                        ["requires_host"] = false,
                    });
                }
                catch { }
            }
        }
        catch { }

        try
        {
            using var collector = new FilteredElementCollector(doc);
            foreach (var element in collector.OfCategory(BuiltInCategory.OST_Stairs).WhereElementIsNotElementType())
            {
                try
                {
                    // Riser height, tread depth and riser counts are read by reflection, and any
                    // missing property reads as 0. Casting the counts to long truncates any
                    // fractional part.
                    long elementId = Ids.Val(element.Id, -1);
                    stairs.Add(new Dictionary<string, object?>
                    {
                        ["element_id"] = elementId,
                        ["name"] = string.IsNullOrEmpty(element.Name) ? "Stair" : element.Name,
                        ["actual_riser_height_ft"] = CirculationProperty(element, "ActualRiserHeight"),
                        ["actual_tread_depth_ft"] = CirculationProperty(element, "ActualTreadDepth"),
                        ["actual_risers_count"] = (long)CirculationProperty(element, "ActualRisersNumber"),
                        ["desired_risers_count"] = (long)CirculationProperty(element, "DesiredRisersNumber"),
                        ["has_railing"] = riseCulprits.Contains(elementId),
                    });
                }
                catch { }
            }
        }
        catch { }

        try
        {
            using var collector = new FilteredElementCollector(doc);
            foreach (var element in collector.OfCategory(BuiltInCategory.OST_Ramps).WhereElementIsNotElementType())
            {
                try
                {
                    // The slope stays 0.0 when the type, the parameter or its value is
                    // unavailable.
                    double slope = 0.0;
                    try
                    {
                        if (Ids.Val(element.GetTypeId(), -1) > 0)
                        {
                            var et = doc.GetElement(element.GetTypeId());
                            if (et is not null)
                            {
                                using var sp = et.get_Parameter(BuiltInParameter.RAMP_ATTR_MAX_SLOPE);
                                if (sp is not null && sp.HasValue)
                                {
                                    // Revit stores the DIMENSIONLESS slope fraction, not a
                                    // ratio; the rule reads it as an "X in 12" ratio, so
                                    // convert (fraction 0.08333 == 1 in 12).
                                    double fraction = sp.AsDouble();
                                    // A stored fraction of 0.08333 yields a slope_ratio of 12.0.
                                    // Fractions at or below 0.000001 keep 0.0, which also avoids
                                    // dividing by zero.
                                    if (fraction > 0.000001) slope = 1.0 / fraction;
                                }
                            }
                        }
                    }
                    catch { slope = 0.0; }
                    ramps.Add(new Dictionary<string, object?>
                    {
                        ["element_id"] = Ids.Val(element.Id, -1),
                        ["name"] = string.IsNullOrEmpty(element.Name) ? "Ramp" : element.Name,
                        ["slope_ratio"] = slope,
                    });
                }
                catch { }
            }
        }
        catch { }

        // The six numbers are the circulation rule thresholds, passed in this order to
        // AuditCirculation.
        return EnterpriseOpeningsCirculationRules.AuditCirculation(stairs, railings, ramps, 0.607, 0.885, 1.935, 2.165, 2.95, 0.0834);
    }
}
