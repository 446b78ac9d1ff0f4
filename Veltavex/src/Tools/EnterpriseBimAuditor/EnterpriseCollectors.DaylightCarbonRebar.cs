/*
 * Builds evidence records for three audits from a Revit document: facade and room glazing for
 * daylight, per-material embodied carbon, and rebar quantities and cover for concrete hosts. Each
 * public collector passes a category list and a per-element callback to
 * EnterpriseModelReader.Collect. Each record is a dictionary keyed by snake_case names, with Revit
 * internal units converted to metric. A value that cannot be read completely is left null rather
 * than partially summed, so null means unknown, not zero. Private helpers supply compound layers,
 * steel density and bounding-box geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Veltavex.Shared.Revit;
using ForgeUnits = Autodesk.Revit.DB.UnitTypeId;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static partial class EnterpriseCollectors
{
    /// <summary>
    /// Produces facade records per wall through Collect, then appends one record per room in a
    /// second pass. A failure anywhere in the room pass is logged to Errors and leaves the facade
    /// records in place.
    /// </summary>
    public static EvidenceCollection CollectDaylight(Document doc)
    {
        var result = EnterpriseModelReader.Collect(doc, new[] { "OST_Walls" }, (d, e) =>
        {
            var wall = (Wall)e;
            var type = EnterpriseModelReader.ElementType(d, e) as WallType;
            // Walls with a known non-exterior function are skipped by returning null. A wall whose
            // type cannot be read as WallType is kept, with exterior_wall null to mark its
            // function as unknown.
            if (type != null && type.Function != WallFunction.Exterior)
                return null;
            var record = EnterpriseModelReader.Identity(e);
            record["record_kind"] = "facade";
            record["exterior_wall"] = type == null ? null : true;
            record["wall_area_m2"] = EnterpriseModelReader.Numeric(d, e, new[] { "Area" }, new[] { "HOST_AREA_COMPUTED" }, ForgeUnits.SquareMeters);
            // Glazing and thermal fields start null and are overwritten only when every insert
            // yields a value.
            record["glazing_area_m2"] = null;
            record["shgc"] = null;
            record["visible_light_transmittance"] = null;
            // The four flags ask for rectangular openings, shadows, embedded walls and shared
            // embedded inserts. If the call throws, inserts stays null and the glazing fields stay
            // null.
            var inserts = EnterpriseModelReader.Attempt(() =>
                wall.FindInserts(true, true, true, true)
                .Select(id => Resolve(d, id.Val())).ToList());
            if (inserts != null)
            {
                // Only inserts in the window or curtain wall panel category count as glazing; all
                // other inserts are ignored.
                var windows = inserts.Where(w => w != null
                    && (w.Category?.Id.Val() == (long)BuiltInCategory.OST_Windows || w.Category?.Id.Val() == (long)BuiltInCategory.OST_CurtainWallPanels)).ToList();
                var areas = windows.Select(w => GlazingArea(d, w)).ToList();
                // A single unreadable glazing area leaves the whole wall total null instead of
                // under-reporting it.
                if (areas.All(a => a.HasValue))
                {
                    var total = areas.Sum(a => a!.Value);
                    record["glazing_area_m2"] = total;
                    // With no windows the total is 0 and the wall is flagged no_glazing. A zero
                    // total with windows present sets neither thermal value, which keeps the
                    // division below away from zero.
                    if (windows.Count > 0 && total > 0)
                    {
                        // Each pair maps an output key to a property name on the type's thermal
                        // properties object, which is read by reflection.
                        foreach (var (key, member) in new[] { ("shgc", "SolarHeatGainCoefficient"), ("visible_light_transmittance", "VisualLightTransmittance") })
                        {
                            var thermalValues = windows.Select(window =>
                            {
                                var symbol = EnterpriseModelReader.ElementType(d, window) as FamilySymbol;
                                return EnterpriseModelReader.Attempt(() =>
                                {
                                    using var properties = symbol?.GetThermalProperties();
                                    // A missing symbol, a missing property, a non-double value,
                                    // NaN or infinity all give null for that window.
                                    return properties?.GetType().GetProperty(member)?.GetValue(properties) is double value
                                        && !double.IsNaN(value) && !double.IsInfinity(value) ? value : (double?)null;
                                });
                            }).ToList();
                            // This is an area-weighted mean. For example, windows of 2 and 3 m²
                            // with SHGC 0.4 and 0.6 give (0.8 + 1.8) / 5 = 0.52. areas[i] matches
                            // thermalValues[i] because both are projected in order from the same
                            // windows list.
                            if (thermalValues.All(v => v.HasValue))
                                record[key] = thermalValues.Select((v, i) => areas[i]!.Value * v!.Value).Sum() / total;
                        }
                    }
                    else if (windows.Count == 0) record["no_glazing"] = true;
                }
            }
            return record;
        });

        try
        {
            // Window instances are gathered once and scanned for every room, so the pass does
            // rooms × windows From/To lookups.
            var doors = EnterpriseModelReader.Elements(doc, new[] { "OST_Windows" })
                .OfType<FamilyInstance>().ToList();
            // From/To rooms are evaluated in the phase returned by LastPhase.
            var activePhase = LastPhase(doc);
            foreach (var roomElement in EnterpriseModelReader.Elements(doc, new[] { "OST_Rooms" }))
            {
                var room = (Room)roomElement;
                var record = EnterpriseModelReader.Identity(room);
                record["record_kind"] = "room";
                record["floor_area_m2"] = EnterpriseModelReader.Attempt(() => UnitUtils.ConvertFromInternalUnits(room.Area, ForgeUnits.SquareMeters) as double?);
                var hostedAreas = new List<double?>();
                var fromToComplete = true;
                foreach (var window in doors)
                {
                    var fromRoom = EnterpriseModelReader.Attempt(() => window.get_FromRoom(activePhase));
                    var toRoom = EnterpriseModelReader.Attempt(() => window.get_ToRoom(activePhase));
                    // A window with neither a From nor a To room could belong to this room, so it
                    // marks the total incomplete. This check runs before the membership test, so
                    // one such window nulls glazing_area_m2 for every room.
                    if (fromRoom == null && toRoom == null) { fromToComplete = false; continue; }
                    // A window that faces this room on either side counts toward it.
                    if (room.Id != fromRoom?.Id && room.Id != toRoom?.Id) continue;
                    hostedAreas.Add(GlazingArea(doc, window));
                }
                record["glazing_area_m2"] = fromToComplete && hostedAreas.All(a => a.HasValue) ? hostedAreas.Sum(a => a!.Value) : null;
                result.Add(record);
            }
        }
        catch (Exception e) { result.Errors.Add("Room daylight collection: " + e.Message); }

        return result;
    }

    /// <summary>
    /// Returns one dictionary per layer of the element's type. Width stays in feet (internal
    /// units), the material id becomes -1 when the layer has none, and the function is given by
    /// name. It returns null when the type is not a HostObjAttributes or has no readable compound
    /// structure.
    /// </summary>
    private static List<Dictionary<string, object?>>? CompoundLayers(Document doc, Element element)
    {
        if (EnterpriseModelReader.ElementType(doc, element) is not HostObjAttributes hostType)
            return null;
        using var structure = EnterpriseModelReader.Attempt(() => hostType.GetCompoundStructure());
        if (structure == null) return null;
        return EnterpriseModelReader.Attempt(() =>
            structure.GetLayers().Select(layer => new Dictionary<string, object?>
            {
                ["width_ft"] = layer.Width,
                ["material_id"] = layer.MaterialId.Val() > 0 ? layer.MaterialId.Val() : -1L,
                ["function"] = layer.Function.ToString()
            }).ToList());
    }

    /// <summary>
    /// Emits one record per element–material pair rather than per element. The callback returns
    /// null after adding its records to the local list, and the Collect result and its errors are
    /// merged in at the end.
    /// </summary>
    public static EvidenceCollection CollectEmbodiedCarbon(Document doc)
    {
        var records = new EvidenceCollection();
        var result = EnterpriseModelReader.Collect(
            doc,
            new[]
            {
                "OST_Walls", "OST_Floors", "OST_Roofs",
                "OST_StructuralColumns", "OST_StructuralFraming"
            },
            (d, e) =>
            {
                var record = EnterpriseModelReader.Identity(e);
                var layers = CompoundLayers(d, e);
                var materialIds = EnterpriseModelReader.Attempt(() => e.GetMaterialIds(false).ToList());
                // Elements without readable materials still get one record, with material and
                // carbon fields null.
                if (materialIds == null || materialIds.Count == 0)
                {
                    record["material_id"] = null; record["material_volume_m3"] = null;
                    record["gwp_kgco2e_per_m3"] = null;
                    records.Add(record);
                    return null;
                }
                var materialRecords = new List<Dictionary<string, object?>>();
                foreach (var materialId in materialIds)
                {
                    var material = Resolve(d, materialId.Val());
                    // Each material gets its own shallow copy of the element's identity record, so
                    // per-material fields do not overwrite each other. The compound_layers list is
                    // shared by all the copies.
                    var copy = new Dictionary<string, object?>(record);
                    copy["material_id"] = material?.Id.Val() ?? 0;
                    copy["material_name"] = material != null ? EnterpriseModelReader.Attempt(() => material.Name) ?? "" : "";
                    copy["compound_layers"] = layers;
                    // GWP comes from a material parameter under one of two names. When it is
                    // missing, embodied_kgco2e stays null.
                    var gwp = material != null ? EnterpriseModelReader.Numeric(d, material, new[] { "GWP kgCO2e/m3", "EPD GWP A1-A3 kgCO2e/m3" }) : null;
                    var volume = EnterpriseModelReader.Attempt(() => UnitUtils.ConvertFromInternalUnits(
                        e.GetMaterialVolume(materialId), ForgeUnits.CubicMeters) as double?);
                    copy["gwp_kgco2e_per_m3"] = gwp; copy["material_volume_m3"] = volume;
                    // Embodied carbon is volume × GWP; for example, 0.5 m³ at 300 kgCO2e/m³ gives
                    // 150 kgCO2e.
                    copy["embodied_kgco2e"] = volume.HasValue && gwp.HasValue ? volume.Value * gwp.Value : null;
                    materialRecords.Add(copy);
                }
                records.AddRange(materialRecords);
                return null;
            });
        records.AddRange(result);
        records.Errors.AddRange(result.Errors);
        return records;
    }

    /// <summary>
    /// Looks up the bar's material through a MaterialId property read by reflection. It falls back
    /// to GetMaterialIds only when exactly one id comes back, then reads density in kg/m³ from that
    /// material's structural asset. Any missing link in that chain yields null.
    /// </summary>
    private static double? SteelDensity(Document doc, Rebar rebar)
    {
        var materialId = EnterpriseModelReader.Attempt(() => rebar.GetType().GetProperty("MaterialId")?.GetValue(rebar) as ElementId);
        if (materialId == null)
        {
            var ids = EnterpriseModelReader.Attempt(() => rebar.GetMaterialIds(false).ToList());
            if (ids?.Count == 1) materialId = ids[0];
        }
        var material = Resolve(doc, materialId.Val()) as Material;
        var assetElement = Resolve(doc, (material?.StructuralAssetId).Val()) as PropertySetElement;
        return EnterpriseModelReader.Attempt(() =>
        {
            using var asset = assetElement?.GetStructuralAsset();
            return asset != null
                ? UnitUtils.ConvertFromInternalUnits(asset.Density, ForgeUnits.KilogramsPerCubicMeter) : (double?)null;
        });
    }

    public static EvidenceCollection CollectRebar(Document doc)
    {
        return EnterpriseModelReader.Collect(doc, new[]
        {
            "OST_StructuralColumns", "OST_StructuralFraming", "OST_StructuralFoundation",
            "OST_Walls", "OST_Floors"
        }, (d, host) =>
        {
            // Elements that cannot host rebar return null here.
            using var data = RebarHostData.GetRebarHostData(host);
            if (data == null) return null;
            var record = EnterpriseModelReader.Identity(host);
            record["concrete_volume_m3"] = EnterpriseModelReader.Numeric(d, host, new[] { "Volume" }, new[] { "HOST_VOLUME_COMPUTED" }, ForgeUnits.CubicMeters);
            record["required_cover_mm"] = EnterpriseModelReader.Numeric(d, host, new[] { "Required Cover" }, null, ForgeUnits.Millimeters);
            // Presets these keys to null so every host record carries the same fields; rebar_count
            // is overwritten right after.
            foreach (var key in new[] { "rebar_volume_m3", "rebar_mass_kg", "clear_cover_mm", "min_bar_spacing_mm", "rebar_count" })
                record[key] = null;

            var bars = data.GetRebarsInHost().ToList();
            record["rebar_count"] = bars.Count;
            var volumes = bars.Select(r => EnterpriseModelReader.Attempt(() => UnitUtils.ConvertFromInternalUnits(r.Volume, ForgeUnits.CubicMeters) as double?)).ToList();
            // Volume and mass are all-or-nothing: one unreadable bar volume or density leaves the
            // totals null. Mass is computed per bar; for example, 0.01 m³ at 7850 kg/m³ gives 78.5
            // kg.
            if (volumes.All(v => v.HasValue))
            {
                record["rebar_volume_m3"] = volumes.Sum(v => v!.Value);
                var densities = bars.Select(r => SteelDensity(d, r)).ToList();
                if (densities.All(n => n.HasValue)) record["rebar_mass_kg"] = volumes.Select((v, i) => v!.Value * densities[i]!.Value).Sum();
            }
            // Cover is read per exposed face, and a face without a cover type yields null, which
            // blocks the minimum. With no exposed faces clear_cover_mm stays null.
            var cover = data.GetExposedFaces().Select(face => EnterpriseModelReader.Attempt(() =>
                data.GetCoverType(face) is { } type ? UnitUtils.ConvertFromInternalUnits(type.CoverDistance, ForgeUnits.Millimeters) as double? : null)).ToList();
            if (cover.Count > 0 && cover.All(c => c.HasValue))
                record["clear_cover_mm"] = cover.Min(c => c!.Value);

            var spacings = new List<double>();
            foreach (var rebar in bars)
            {
                var spacing = EnterpriseModelReader.Numeric(d, rebar, new[] { "Spacing" }, new[] { "REBAR_ELEM_BAR_SPACING" }, ForgeUnits.Millimeters);
                var type = EnterpriseModelReader.ElementType(d, rebar) as RebarBarType;
                double? diameter = type == null ? null : EnterpriseModelReader.Attempt(() => UnitUtils.ConvertFromInternalUnits(type.BarNominalDiameter, ForgeUnits.Millimeters) as double?);
                // Clear spacing is centre spacing minus nominal bar diameter, so 150 mm spacing
                // with a 16 mm bar gives 134 mm.
                if (spacing.HasValue && diameter.HasValue) spacings.Add(spacing.Value - diameter.Value);
            }
            // The minimum is reported only when every bar gave a spacing; with zero bars it stays
            // null.
            if (spacings.Count == bars.Count && spacings.Count > 0) record["min_bar_spacing_mm"] = spacings.Min();
            // The ratio is added only when both volumes are numbers and the concrete volume is
            // nonzero. For example, 0.02 m³ of steel in 1 m³ of concrete gives 0.02.
            if (record["concrete_volume_m3"] is double concrete and not 0d
                && record["rebar_volume_m3"] is double volume)
                record["rebar_volume_ratio"] = volume / concrete;
            return record;
        });
    }

    /// <summary>Unit conversion of a read value; null for NaN, infinity or a failed read.</summary>
    private static double? GeometryNumber(Func<double?> read, ForgeTypeId? unit = null)
    {
        // Any exception from the read or the unit conversion becomes null.
        try
        {
            var value = read();
            if (value == null || double.IsNaN(value.Value) || double.IsInfinity(value.Value)) return null;
            // Without a unit the raw internal value is returned unchanged.
            return unit == null ? value.Value : UnitUtils.ConvertFromInternalUnits(value.Value, unit);
        }
        catch { return null; }
    }

    /// <summary>Model-space bounding box of an element (all views), or null when no usable geometry.</summary>
    private static (XYZ Min, XYZ Max)? GeometryBox(Element? element)
    {
        if (element == null) return null;
        try
        {
            // A null view asks for the model-space box; an element without geometry returns a null
            // box.
            using var box = element.get_BoundingBox(null);
            return box == null ? null : (box.Min, box.Max);
        }
        catch { return null; }
    }

    /// <summary>Elements in the listed categories whose geometry intersects the given model-space box.</summary>
    private static List<Element> GeometrySpatial(Document doc, (XYZ Min, XYZ Max) box, string[] categories)
    {
        // The outline and filter are built once and reused by every category collector.
        using var outline = new Outline(box.Min, box.Max);
        using var filter = new BoundingBoxIntersectsFilter(outline);
        var elements = new List<Element>();
        foreach (var category in categories)
            using (var collector = new FilteredElementCollector(doc))
                elements.AddRange(collector.OfCategory((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), category))
                    .WhereElementIsNotElementType().WherePasses(filter).ToElements());
        return elements;
    }
}
