/*
 * Prepares and applies three reviewed corrections in a Revit document: filling in placeholder
 * material classes, setting room upper offsets, and copying finishes into empty room finish
 * fields. Each Prepare method gathers candidate rows and a text snapshot per target, then wraps
 * them with the document and a kind string in a ReviewedRoomMaterialRemediation. Execute takes
 * that object and an optional subset of ids. It re-snapshots each selected target and, for room
 * sync, rebuilds the source context, and throws if anything differs from the review. Only then
 * does it write inside a checked transaction and confirm in a second callback that nothing but the
 * intended fields moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Ids = Veltavex.Shared.Revit.Ids;
using Transactions = Veltavex.Shared.Revit.Transactions;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public static partial class EnterpriseRoomMaterialRemediation
{
    /// <summary>
    /// Maps the finish names used as keys in sync proposals to the room parameters they write. The
    /// Ordinal comparer makes key case matter. An unknown key throws in PrepareRoomSync before any
    /// write, while Execute indexes this map directly. Snapshot records finishes in this map's
    /// order.
    /// </summary>
    private static readonly Dictionary<string, BuiltInParameter> FinishParameters = new(StringComparer.Ordinal)
    {
        { "Floor Finish", BuiltInParameter.ROOM_FINISH_FLOOR },
        { "Wall Finish", BuiltInParameter.ROOM_FINISH_WALL },
        { "Base Finish", BuiltInParameter.ROOM_FINISH_BASE },
        { "Ceiling Finish", BuiltInParameter.ROOM_FINISH_CEILING }
    };

    /// <summary>
    /// Captures the identity and the fields a correction may touch: a material's class; a room's
    /// upper offset, unbounded height and finishes. Execute compares these texts before writing.
    /// </summary>
    private static string Snapshot(Element element)
    {
        var state = new Dictionary<string, object?> { ["uid"] = element.UniqueId, ["name"] = element.Name };
        if (element is Material material) state["class"] = material.MaterialClass;
        if (element is Room room)
        {
            // The null-conditional stores null when a room has no upper offset parameter, so
            // snapshotting such a room still succeeds.
            state["upper_offset"] = room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)?.AsDouble();
            state["height"] = room.UnboundedHeight;
            state["finishes"] = FinishParameters.ToDictionary(p => p.Key, p => (object?)room.get_Parameter(p.Value)?.AsString());
        }
        // Callers compare this text directly, so the key order built above is part of what must
        // match.
        return IronPythonJson.Dumps(state);
    }

    /// <summary>
    /// Fingerprints the sync plan together with the state of every source room it reads. Execute
    /// rebuilds this text from a fresh audit and compares it, so editing a source room after review
    /// blocks the sync.
    /// </summary>
    private static string SyncSourceContext(Document doc, Dictionary<string, object?> plan)
    {
        // Keyed by id so a source shared by several proposals is snapshotted once.
        var sources = new Dictionary<long, string>();
        foreach (Dictionary<string, object?> proposal in (List<Dictionary<string, object?>>)plan["proposals"]!)
        {
            long sourceId = Ids.Value(proposal["source_room_id"]);
            if (!sources.ContainsKey(sourceId))
                sources[sourceId] = Snapshot(doc.GetElement(Ids.Create(sourceId)) as Room ?? throw new InvalidOperationException("A room-sync source is unavailable."));
        }
        // Sorting by id keeps the text independent of proposal order.
        return IronPythonJson.Dumps(new Dictionary<string, object?> { ["plan"] = plan, ["source_states"] = sources.OrderBy(p => p.Key).Select(p => new object[] { p.Key, p.Value }).ToList() });
    }

    /// <summary>
    /// Lowercases the name and checks keyword groups in a fixed order, and the first group with any
    /// substring hit wins. For example, "Steel Concrete Deck" gives "Concrete" because the concrete
    /// group is checked before metal. A null or unmatched name gives "Architectural Finish".
    /// </summary>
    public static string InferMaterialClass(string? rawName)
    {
        string name = (rawName ?? "").ToLowerInvariant();
        bool Has(params string[] words) => words.Any(name.Contains);
        if (Has("concrete", "beton", "screed", "şap")) return "Concrete";
        if (Has("steel", "metal", "aluminum", "çelik", "alüminyum")) return "Metal";
        if (Has("glass", "glazing", "cam")) return "Glass";
        if (Has("gypsum", "plaster", "alçı", "sıva")) return "Finishes";
        if (Has("wood", "timber", "ahşap", "parke")) return "Wood";
        if (Has("insulation", "rockwool", "xps", "eps", "yalıtım")) return "Thermal and Moisture Protection";
        if (Has("brick", "masonry", "cmu", "tuğla", "bims", "gazbeton")) return "Masonry";
        return "Architectural Finish";
    }

    /// <summary>
    /// Picks materials whose trimmed class is empty or one of three placeholders, compared in
    /// lowercase. For example, " Generic " trims to "Generic", lowers to "generic" and is included.
    /// old_value keeps the untrimmed original.
    /// </summary>
    public static ReviewedRoomMaterialRemediation PrepareMaterialClasses(Document doc)
    {
        using var materials = new FilteredElementCollector(doc);
        var rows = new List<Dictionary<string, object?>>();
        var states = new Dictionary<long, string>();
        foreach (Material material in materials.OfClass(typeof(Material)).Cast<Material>())
        {
            string current = (material.MaterialClass ?? "").Trim();
            if (current.Length > 0 && !new[] { "generic", "unassigned", "miscellaneous" }.Contains(current.ToLowerInvariant())) continue;
            long id = Ids.Val(material.Id);
            rows.Add(new Dictionary<string, object?> { ["element_id"] = id, ["name"] = material.Name, ["old_value"] = material.MaterialClass, ["new_value"] = InferMaterialClass(material.Name) });
            states[id] = Snapshot(material);
        }
        return new ReviewedRoomMaterialRemediation(doc, "material_classes", rows, states);
    }

    /// <summary>
    /// The target is written as the room's upper offset, not as its height.
    /// </summary>
    public static ReviewedRoomMaterialRemediation PrepareRoomHeights(Document doc, double targetHeightFt = 9.8425)
    {
        // Rejects NaN, infinity, zero and negative values before any room is read.
        if (double.IsNaN(targetHeightFt) || double.IsInfinity(targetHeightFt) || targetHeightFt <= 0) throw new ArgumentException("Target offset must be finite and positive.");
        using var rooms = new FilteredElementCollector(doc);
        var rows = new List<Dictionary<string, object?>>();
        var states = new Dictionary<long, string>();
        foreach (Room room in rooms.OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>())
        {
            // Only rooms with positive area and an unbounded height above 0 and below 6.5 internal
            // units are candidates.
            if (room.Area <= 0 || room.UnboundedHeight <= 0 || room.UnboundedHeight >= 6.5) continue;
            Parameter? parameter = room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET);
            // A missing or read-only offset skips the room, but a non-double offset throws and
            // aborts the whole preparation.
            if (parameter == null || parameter.IsReadOnly) continue;
            if (parameter.StorageType != StorageType.Double) throw new InvalidOperationException("Room upper offset is not a numeric length parameter.");
            long id = Ids.Val(room.Id);
            rows.Add(new Dictionary<string, object?> { ["element_id"] = id, ["name"] = room.Name, ["old_value"] = parameter.AsDouble(), ["new_value"] = targetHeightFt });
            states[id] = Snapshot(room);
        }
        return new ReviewedRoomMaterialRemediation(doc, "room_heights", rows, states);
    }

    /// <summary>
    /// Validates every proposal up front. An unknown key, an unwritable parameter or an already
    /// filled target finish throws, so a partial review is never returned.
    /// </summary>
    public static ReviewedRoomMaterialRemediation PrepareRoomSync(Document doc)
    {
        Dictionary<string, object?> plan = EnterpriseCollectors.AuditRoomParameterSync(doc);
        var rows = new List<Dictionary<string, object?>>();
        var states = new Dictionary<long, string>();
        foreach (Dictionary<string, object?> proposal in (List<Dictionary<string, object?>>)plan["proposals"]!)
        {
            long targetId = Ids.SafeValue(proposal["target_room_id"]);
            var target = doc.GetElement(Ids.Create(targetId)) as Room ?? throw new InvalidOperationException("Room sync target is unavailable.");
            // Copies the proposal's fields so the row does not hold the plan's own dictionary.
            var fields = new Dictionary<string, object?>((Dictionary<string, object?>)proposal["parameters_to_copy"]!);
            foreach (var field in fields)
            {
                if (!FinishParameters.TryGetValue(field.Key, out BuiltInParameter builtIn)) throw new InvalidOperationException("Unknown finish parameter.");
                Parameter? parameter = target.get_Parameter(builtIn);
                if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String) throw new InvalidOperationException("A proposed finish parameter is not writable.");
                if (!string.IsNullOrWhiteSpace(parameter.AsString())) throw new InvalidOperationException("A proposed target finish is already filled; review again.");
            }
            rows.Add(new Dictionary<string, object?> { ["element_id"] = targetId, ["name"] = target.Name, ["parameters_to_copy"] = fields });
            // A room targeted by two proposals gets two rows but only one states entry, the later
            // snapshot.
            states[targetId] = Snapshot(target);
        }
        return new ReviewedRoomMaterialRemediation(doc, "room_sync", rows, states, SyncSourceContext(doc, plan));
    }

    public static Dictionary<string, object?> Execute(Document doc, ReviewedRoomMaterialRemediation reviewed, IEnumerable<long>? selectedIds = null)
    {
        // The document must be the very object that was reviewed, still valid and editable.
        if (!Equals(doc, reviewed.Document) || !doc.IsValidObject || doc.IsReadOnly) throw new InvalidOperationException("The reviewed document changed or is read-only.");
        // A null selection means every reviewed target. An empty one selects nothing and returns a
        // zero count below.
        HashSet<long> selected = selectedIds == null ? [.. reviewed.States.Keys] : [.. selectedIds];
        // Ids outside the reviewed set are rejected before any check or write.
        if (selected.Any(id => !reviewed.States.ContainsKey(id))) throw new ArgumentException("Selection contains an unreviewed remediation target.");
        List<Dictionary<string, object?>> rows = reviewed.Rows.Where(row => selected.Contains(Ids.SafeValue(row["element_id"]))).ToList();
        // Returns before the staleness checks when no row is selected.
        if (rows.Count == 0) return new Dictionary<string, object?> { ["updated_count"] = 0, ["updated_ids"] = new List<long>() };
        // Only sync depends on other rooms, so only sync re-runs the audit and compares the source
        // fingerprint.
        if (reviewed.Kind == "room_sync" && SyncSourceContext(doc, EnterpriseCollectors.AuditRoomParameterSync(doc)) != reviewed.SourceContext)
            throw new InvalidOperationException("The source room synchronization plan changed. Review the proposed finishes again.");
        // Every selected target is re-snapshotted before the transaction, so any drift throws with
        // nothing written.
        foreach (long id in selected)
        {
            Element target = doc.GetElement(Ids.Create(id));
            if (target == null || Snapshot(target) != reviewed.States[id]) throw new InvalidOperationException("A reviewed target changed. Refresh and review the remediation again.");
        }
        // Any kind other than the two named ones gets the sync label and, below, the sync write
        // path.
        string description = reviewed.Kind == "material_classes" ? "Veltavex: Backfill Missing Material Classes" : reviewed.Kind == "room_heights" ? "Veltavex: Normalize 3D Room Extrusion Heights" : "Smart Archetype Room Parameter Sync";
        // The first callback writes and the second checks the result. The second throws on any
        // mismatch and otherwise returns true.
        Transactions.ExecuteChecked(doc, description, () =>
        {
            foreach (Dictionary<string, object?> row in rows)
            {
                // Each row looks its element up again by id inside the transaction.
                Element target = doc.GetElement(Ids.Create(Ids.SafeValue(row["element_id"]))) ?? throw new InvalidOperationException("Reviewed target disappeared before mutation.");
                if (reviewed.Kind == "material_classes") ((Material)target).MaterialClass = (string)row["new_value"]!;
                else if (reviewed.Kind == "room_heights")
                {
                    Parameter? parameter = target.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET);
                    // A false return from Set is treated the same as a missing or read-only
                    // parameter.
                    if (parameter == null || parameter.IsReadOnly || !parameter.Set(Convert.ToDouble(row["new_value"], CultureInfo.InvariantCulture))) throw new InvalidOperationException("Room upper offset was not updated.");
                }
                else foreach (var field in (Dictionary<string, object?>)row["parameters_to_copy"]!)
                {
                    Parameter? parameter = target.get_Parameter(FinishParameters[field.Key]);
                    if (parameter == null || parameter.IsReadOnly || !parameter.Set((string)field.Value!)) throw new InvalidOperationException("Room finish was not updated.");
                }
            }
        }, () =>
        {
            foreach (Dictionary<string, object?> row in rows)
            {
                long id = Ids.SafeValue(row["element_id"]);
                Element target = doc.GetElement(Ids.Create(id)) ?? throw new InvalidOperationException("Updated element is missing.");
                // The reviewed snapshot is parsed and then patched with the intended change. Any
                // difference left after that means some unrelated field moved.
                var expected = (Dictionary<string, object?>)Json.Parse(reviewed.States[id])!;
                if (target.UniqueId != (string)expected["uid"]!) throw new InvalidOperationException("Updated element identity changed.");
                var actual = (Dictionary<string, object?>)Json.Parse(Snapshot(target))!;
                if (reviewed.Kind == "material_classes") expected["class"] = row["new_value"];
                else if (reviewed.Kind == "room_heights") { expected["upper_offset"] = row["new_value"]; expected.Remove("height"); actual.Remove("height"); }
                else foreach (var field in (Dictionary<string, object?>)row["parameters_to_copy"]!) ((Dictionary<string, object?>)expected["finishes"]!)[field.Key] = field.Value;
                // Both sides go through the same serializer, so their key order and number
                // formatting match.
                if (IronPythonJson.Dumps(expected) != IronPythonJson.Dumps(actual)) throw new InvalidOperationException("An unrelated room/material or parameter state changed during correction.");
                if (reviewed.Kind == "material_classes" && ((Material)target).MaterialClass != (string)row["new_value"]!) throw new InvalidOperationException("Material class retention failed.");
                if (reviewed.Kind == "room_heights")
                {
                    Parameter? parameter = target.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET);
                    // Allows a drift of up to 1e-9 between the stored offset and the requested
                    // value.
                    if (parameter == null || Math.Abs(parameter.AsDouble() - Convert.ToDouble(row["new_value"], CultureInfo.InvariantCulture)) > 1e-9) throw new InvalidOperationException("Room offset retention failed.");
                }
                if (reviewed.Kind == "room_sync") foreach (var field in (Dictionary<string, object?>)row["parameters_to_copy"]!)
                    if (target.get_Parameter(FinishParameters[field.Key])?.AsString() != (string)field.Value!) throw new InvalidOperationException("Room finish retention failed.");
            }
            return true;
        });
        // Counts rows, not selected ids, so a room with two sync rows is counted twice.
        return new Dictionary<string, object?> { ["updated_count"] = rows.Count, ["updated_ids"] = rows.Select(row => Ids.SafeValue(row["element_id"])).ToList() };
    }
}
