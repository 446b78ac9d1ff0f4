/*
 * Records which generated family instances belong to which room and prefix by storing JSON records
 * in one Extensible Storage string field, on both the room and the instance. It then decides
 * whether a request is new, already built or needs review. The constructor indexes every element
 * whose record marks it as a target. Inspect compares the room's manifest, the current source
 * fingerprint and the instance's geometry fingerprint against that index. Callers inspect each
 * request, pass created instances to Remember, then call FinalizePending to write both records and
 * VerifyPending to re-inspect them. Fingerprints digest rounded, sorted state, so element
 * enumeration order does not change them.
 */
namespace Veltavex.Tools.RoomTo3D;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Json = Veltavex.Shared.Core.Json;
using Ids = Veltavex.Shared.Revit.Ids;

public sealed class RoomShapeIdentity
{
    /// <summary>
    /// Must hold the same value as SchemaGuidString; the GUID both finds the schema and filters
    /// elements in OwnedTargetIndex.
    /// </summary>
    public static readonly Guid SchemaGuid = new("46cc2184-d282-4ad1-8f94-7dbe358495f1");
    public const string SchemaGuidString = "46cc2184-d282-4ad1-8f94-7dbe358495f1";
    public const string SchemaName = "VeltavexRoomShapesV1";
    public const string FieldName = "Payload";
    public const string RoomKind = "room_shape_manifest";
    public const string TargetKind = "room_shape_target";
    public Document Document { get; }
    public bool AllowOverwrite { get; set; }
    /// <summary>
    /// Element unique ids recorded as targets for each room unique id and prefix; a key holding
    /// more than one id means a tagged instance was copied.
    /// </summary>
    public Dictionary<(string Room, string Prefix), HashSet<string>> Index { get; }
    /// <summary>
    /// Instances queued by Remember with the source fingerprint they were planned against;
    /// FinalizePending and VerifyPending walk this list, and no shown member clears it.
    /// </summary>
    public List<(RoomShapeRequest Request, FamilyInstance Instance, string Fingerprint)> Pending { get; } = new();
    /// <summary>
    /// First source fingerprint seen per key, recorded by Inspect so that FinalizePending can
    /// detect a source that changed between inspection and writing.
    /// </summary>
    public Dictionary<(string Room, string Prefix), string> Planned { get; } = new();

    public RoomShapeIdentity(Document document, bool allowOverwrite = false)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        AllowOverwrite = allowOverwrite;
        // The inventory is taken once here, so instances tagged later are not seen by Inspect
        // until VerifyPending puts their keys into Index.
        Index = OwnedTargetIndex(document);
    }

    /// <summary>
    /// Returns null when the schema is not registered and create is false, so read paths never
    /// register it; only WriteRecord passes true.
    /// </summary>
    public static Schema LookupOrCreateSchema(bool create = false)
    {
        var schema = Schema.Lookup(SchemaGuid);
        if (schema == null && create)
        {
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(FieldName, typeof(string));
            schema = builder.Finish();
        }
        // A registered schema with this GUID but without the Payload field cannot hold records, so
        // it is rejected rather than returned.
        if (schema != null && schema.GetField(FieldName) == null)
            throw new ArgumentException("Room shape ownership schema is incompatible");
        return schema;
    }

    /// <summary>
    /// Accepts only a numeric version equal to 1. Both 1 and 1.0 pass, while "1" and true are
    /// rejected even though Convert would turn true into 1. A value Convert cannot handle returns
    /// false from the catch.
    /// </summary>
    private static bool AcceptRecord(IDictionary<string, object>? record)
    {
        if (record == null || !record.TryGetValue("version", out var value) || value is bool || value == null)
            return false;
        try { return value is not string && Convert.ToDouble(value, CultureInfo.InvariantCulture) == 1; }
        catch { return false; }
    }

    /// <summary>
    /// Returns null when there is no record to read, and a one-entry {invalid: true} map when the
    /// payload does not parse or has the wrong version. That map has no kind, so every caller's
    /// kind check treats it as foreign.
    /// </summary>
    public static Dictionary<string, object>? ReadRecord(Element? element)
    {
        if (element == null || !element.IsValidObject) return null;
        var schema = LookupOrCreateSchema();
        if (schema == null) return null;
        var entity = element.GetEntity(schema);
        if (entity == null || !entity.IsValid()) return null;
        try
        {
            var record = Json.Parse(entity.Get<string>(schema.GetField(FieldName)), 128) as IDictionary<string, object>;
            // The copy is shallow, so nested maps such as revisions are the parsed objects
            // themselves and can be edited in place.
            return AcceptRecord(record)
                ? new Dictionary<string, object>(record!, StringComparer.Ordinal)
                : new Dictionary<string, object>(StringComparer.Ordinal) { ["invalid"] = true };
        }
        catch { return new Dictionary<string, object>(StringComparer.Ordinal) { ["invalid"] = true }; }
    }

    /// <summary>
    /// Registers the schema on first write, stores the serialized record, then reads it back and
    /// compares serializations. A record whose version would fail AcceptRecord reads back as the
    /// invalid marker and makes this throw.
    /// </summary>
    public static void WriteRecord(Element element, IDictionary<string, object> record)
    {
        var schema = LookupOrCreateSchema(true)!;
        var entity = new Entity(schema);
        var payload = Json.Dumps(record, null, 128);
        entity.Set(schema.GetField(FieldName), payload);
        element.SetEntity(entity);
        var readback = ReadRecord(element);
        if (readback == null || Json.Dumps(readback, null, 128) != payload)
            throw new ArgumentException("Room shape ownership metadata was not retained");
    }

    /// <summary>
    /// Returns the SHA-256 of the file bytes as 64 lowercase hex characters; a blank path or a
    /// missing file throws before any read.
    /// </summary>
    public static string TemplateDigest(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new ArgumentException("Room shape template is unavailable.");
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    private static double RoundNum(double value) => RoomShapeFingerprintMath.Number(value);
    private static List<double> PointState(XYZ point) => new() { RoundNum(point.X), RoundNum(point.Y), RoundNum(point.Z) };
    private static string DigestObject(object value) => RoomShapeFingerprintMath.Digest(value);

    /// <summary>
    /// Describes a curve by its runtime type name, length and rounded tessellation points, so
    /// curves of different classes through the same points still differ.
    /// </summary>
    private static List<object> CurveState(Curve curve) => RoomShapeFingerprintMath.Curve(
        (curve.GetType().FullName ?? "Curve"),
        curve.Length,
        curve.Tessellate().Select(p => (IList<double>) PointState(p)));

    /// <summary>
    /// Sorts the curves inside each loop and then the loops themselves, so listing the same curves
    /// or loops in another order gives the same state.
    /// </summary>
    private static List<object> ProfileState(IEnumerable<CurveLoop> profile) => RoomShapeFingerprintMath.Sorted(
        profile.Select(loop => (object) RoomShapeFingerprintMath.Sorted(loop.Select(c => (object) CurveState(c)))));

    /// <summary>
    /// Only writable parameters count, each as [signed id, storage type name, value] with doubles
    /// rounded. Other storage types are skipped, and rows are ordered by id so parameter
    /// enumeration order does not matter.
    /// </summary>
    private static List<object> ParameterState(Element element)
    {
        var rows = new List<(long Id, List<object> Value)>();
        foreach (Parameter p in element.Parameters ?? new ParameterSet())
        {
            if (p == null || p.IsReadOnly) continue;
            string storage = p.StorageType.ToString();
            object value;
            switch (p.StorageType)
            {
                case StorageType.Double: value = RoundNum(p.AsDouble()); break;
                case StorageType.Integer: value = p.AsInteger(); break;
                case StorageType.ElementId: value = Ids.SignedValue(p.AsElementId()); break;
                case StorageType.String: value = p.AsString(); break;
                default: continue;
            }
            var id = Ids.SignedValue(p.Id);
            rows.Add((id, new List<object> { id, storage, value }));
        }
        return rows.OrderBy(x => x.Id).Select(x => (object) x.Value).ToList();
    }

    /// <summary>
    /// With recurse set, nested GeometryInstance content is expanded into the same list; non-solid
    /// objects and solids with zero or negative volume are ignored.
    /// </summary>
    private static List<object> SolidState(GeometryElement? geometry, bool recurse = false)
    {
        var result = new List<object>();
        if (geometry == null) return result;
        foreach (GeometryObject gob in geometry)
        {
            if (recurse && gob is GeometryInstance instance)
            {
                using var instanceGeometry = instance.GetInstanceGeometry();
                if (instanceGeometry != null) result.AddRange(SolidState(instanceGeometry, true));
                continue;
            }
            if (gob is not Solid solid || solid.Volume <= 0) continue;
            var faces = new List<object>();
            foreach (Face face in solid.Faces)
            {
                using var mesh = face.Triangulate();
                var triangles = new List<object>();
                if (mesh != null)
                    for (var i = 0; i < mesh.NumTriangles; i++)
                    {
                        var t = mesh.get_Triangle(i);
                        var tri = new List<object> { PointState(t.get_Vertex(0)), PointState(t.get_Vertex(1)), PointState(t.get_Vertex(2)) };
                        // Sorting each triangle's vertices, then triangles, faces and solids,
                        // makes the result independent of where triangulation starts and of face
                        // order.
                        tri.Sort(RoomShapeFingerprintMath.Compare);
                        triangles.Add(tri);
                    }
                triangles.Sort(RoomShapeFingerprintMath.Compare);
                // Each face entry is paired with its material id, so a material change alone
                // alters the fingerprint.
                faces.Add(new object[] { Ids.SignedValue(face.MaterialElementId), triangles });
            }
            faces.Sort(RoomShapeFingerprintMath.Compare);
            result.Add(new object[] { RoundNum(solid.Volume), faces });
        }
        result.Sort(RoomShapeFingerprintMath.Compare);
        return result;
    }

    /// <summary>
    /// Hashes the room, prefix, metadata, profile, bottom, height, level, template hash, options
    /// and context under a fixed contract name. A request with Refresh is re-read first, so the
    /// digest reflects the model now rather than when the request was built.
    /// </summary>
    public static string SourceFingerprint(RoomShapeRequest request)
    {
        var current = request.Refresh != null ? request.Refresh.Invoke() : request;
        try
        {
            return DigestObject(new Dictionary<string, object?>(StringComparer.Ordinal) {
                ["contract"] = "uniform_room_prism_v1", ["room"] = current.Room.UniqueId, ["prefix"] = current.Prefix,
                ["metadata"] = current.RoomData, ["profile"] = ProfileState(current.Profile),
                ["bottom"] = RoundNum(current.Bottom), ["height"] = RoundNum(current.Height), ["level"] = current.LevelUid,
                ["generic"] = current.Generic, ["template"] = current.TemplateHash, ["options"] = current.Options,
                ["context"] = current.Context.Describe(),
            });
        }
        finally
        {
            // Only profile loops of a refreshed copy are disposed; the caller's own request keeps
            // its loops usable.
            if (!ReferenceEquals(current, request))
                foreach (var loop in current.Profile)
                    loop.Dispose();
        }
    }

    /// <summary>
    /// Throws when the instance has no geometry or no positive-volume solid; Inspect turns that
    /// into a review state.
    /// </summary>
    public static string TargetFingerprint(FamilyInstance instance)
    {
        // The same detail level and visibility setting apply both when the fingerprint is stored
        // and when it is checked, so the two are comparable.
        using var options = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
        using var geometry = instance.get_Geometry(options);
        if (geometry == null) throw new ArgumentException("Room shape native geometry is unavailable");
        var solids = SolidState(geometry, true);
        if (solids.Count == 0) throw new ArgumentException("Room shape has no positive-volume native geometry");
        var symbol = instance.Symbol;
        using var transform = instance.GetTransform();
        // Covers identity, type and family, writable parameters, level, solids, placement, phases
        // and design option, so editing any of these after creation changes the digest.
        return DigestObject(new Dictionary<string, object?>(StringComparer.Ordinal) {
            ["uid"] = instance.UniqueId, ["type"] = symbol.UniqueId, ["family"] = symbol.Family.UniqueId, ["family_name"] = symbol.Family.Name,
            ["type_parameters"] = ParameterState(symbol), ["instance_parameters"] = ParameterState(instance),
            ["level"] = Ids.SignedValue(instance.LevelId), ["solids"] = solids,
            ["transform"] = new List<object> { PointState(transform.Origin), PointState(transform.BasisX), PointState(transform.BasisY), PointState(transform.BasisZ) },
            ["phase"] = Ids.SignedValue(instance.CreatedPhaseId), ["demolished"] = Ids.SignedValue(instance.DemolishedPhaseId),
            ["option"] = instance.DesignOption?.UniqueId,
        });
    }

    /// <summary>
    /// Maps each (room, prefix) found in target records to the unique ids carrying it. Records
    /// missing room or prefix fall under empty strings, and an unregistered schema yields an empty
    /// map without scanning.
    /// </summary>
    public static Dictionary<(string Room, string Prefix), HashSet<string>> OwnedTargetIndex(Document document)
    {
        var result = new Dictionary<(string, string), HashSet<string>>();
        if (LookupOrCreateSchema() == null) return result;
        try
        {
            using var filter = new ExtensibleStorageFilter(SchemaGuid);
            using var collector = new FilteredElementCollector(document).WherePasses(filter);
            foreach (var element in collector)
            {
                var record = ReadRecord(element);
                if (record == null || !record.TryGetValue("kind", out var kind) || kind?.ToString() != TargetKind) continue;
                var room = record.TryGetValue("room", out var r) ? r?.ToString() ?? "" : "";
                var prefix = record.TryGetValue("prefix", out var p) ? p?.ToString() ?? "" : "";
                var key = (room, prefix);
                if (!result.TryGetValue(key, out var set)) result[key] = set = new HashSet<string>(StringComparer.Ordinal);
                set.Add(element.UniqueId);
            }
        }
        catch (Exception ex)
        {
            // Any collector or read failure is rethrown as one inventory error, so a partial index
            // is never returned.
            throw new InvalidOperationException("Room shape ownership inventory could not be completed.", ex);
        }
        return result;
    }

    /// <summary>
    /// Returns "new", "existing" or "review" with an error text. Example: no manifest on the room
    /// and no indexed target gives new, while no manifest but one indexed target gives review
    /// because ownership cannot be proven.
    /// </summary>
    public (string State, string? Error) Inspect(RoomShapeRequest request)
    {
        var room = request.Room;
        var prefix = request.Prefix;
        var key = (room.UniqueId, prefix);
        // Keeps the earliest fingerprint per key, so Remember and FinalizePending compare against
        // what was inspected.
        if (!Planned.ContainsKey(key)) Planned[key] = SourceFingerprint(request);
        Index.TryGetValue(key, out var owned);
        bool hasOwned = owned != null && owned.Count > 0;
        var record = ReadRecord(room);
        if (record == null)
            return (hasOwned ? "review" : "new", hasOwned ? "Owned shapes have no room manifest" : null);
        if (!record.TryGetValue("kind", out var kind) || kind?.ToString() != RoomKind ||
            !record.TryGetValue("room", out var roomUid) || roomUid?.ToString() != room.UniqueId ||
            !record.TryGetValue("revisions", out var rawRevisions) || rawRevisions is not IDictionary<string, object> revisions)
            return ("review", "Room shape ownership metadata is incompatible");
        if (!revisions.TryGetValue(prefix, out var rawRevision))
            return (hasOwned ? "review" : "new", hasOwned ? "Owned shapes have no matching revision manifest" : null);
        if (rawRevision is not IDictionary<string, object> revision || revision.TryGetValue("target", out var rawTarget) != true || rawTarget is not IDictionary<string, object> target)
            return ("review", "Room shape revision metadata is incomplete");
        // Any change to the source since the revision was written sends the request to review
        // rather than treating it as built.
        if (!string.Equals(SourceFingerprint(request), revision.TryGetValue("source", out var oldSource) ? oldSource?.ToString() : null, StringComparison.Ordinal))
            return ("review", "Room metadata, geometry, phase, options or shape settings changed; review the existing revision");
        var uid = target.TryGetValue("uid", out var u) ? u?.ToString() : null;
        // Exactly one indexed element must carry the target record, and it must be the manifest's
        // uid. Two ids means a copy, while zero or another id means deletion or reassignment.
        if (string.IsNullOrEmpty(uid) || owned == null || owned.Count != 1 || !owned.Contains(uid))
            return ("review", "Owned room shape was deleted, copied or had ownership changed");
        var instance = Document.GetElement(uid) as FamilyInstance;
        var targetRecord = ReadRecord(instance);
        // The target record must hold exactly four entries with matching kind, room and prefix;
        // extra keys or a different room or prefix count as changed ownership.
        if (instance == null || !instance.IsValidObject || targetRecord == null ||
            !string.Equals(targetRecord.TryGetValue("kind", out var tk) ? tk?.ToString() : null, TargetKind, StringComparison.Ordinal) ||
            !string.Equals(targetRecord.TryGetValue("room", out var tr) ? tr?.ToString() : null, room.UniqueId, StringComparison.Ordinal) ||
            targetRecord.Count != 4 || !string.Equals(targetRecord.TryGetValue("prefix", out var tp) ? tp?.ToString() : null, prefix, StringComparison.Ordinal))
            return ("review", "Owned room shape is missing or its ownership changed");
        string current;
        // Geometry errors become a review state carrying the exception message instead of
        // propagating.
        try { current = TargetFingerprint(instance); }
        catch (Exception ex) { return ("review", "Room shape native geometry needs review: " + ex.Message); }
        if (!string.Equals(current, target.TryGetValue("fingerprint", out var expected) ? expected?.ToString() : null, StringComparison.Ordinal))
            return ("review", "Owned room shape was manually changed; review its family, geometry and parameters");
        return ("existing", null);
    }

    /// <summary>
    /// Uses the planned fingerprint from Inspect when one exists, so a source edited after
    /// inspection is caught in FinalizePending; without Inspect the fingerprint is taken now.
    /// </summary>
    public void Remember(RoomShapeRequest request, FamilyInstance instance)
    {
        var key = (request.Room.UniqueId, request.Prefix);
        var fingerprint = Planned.TryGetValue(key, out var expected) ? expected : SourceFingerprint(request);
        Pending.Add((request, instance, fingerprint));
    }

    public void FinalizePending()
    {
        // Regeneration comes first so the new instances' geometry and transforms are current
        // before they are fingerprinted.
        Document.Regenerate();
        foreach (var (request, instance, expected) in Pending)
        {
            var room = request.Room;
            var prefix = request.Prefix;
            // Comparing against the planned value rejects a source that changed between Inspect
            // and this write.
            if (SourceFingerprint(request) != expected)
                throw new ArgumentException("Room shape source changed during creation; reload before retrying");
            // A room without a record gets a fresh empty manifest; an invalid-marker record lacks
            // kind and is rejected below.
            var record = ReadRecord(room) ?? new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["version"] = 1, ["kind"] = RoomKind, ["room"] = room.UniqueId,
                ["revisions"] = new Dictionary<string, object>(StringComparer.Ordinal),
            };
            // An existing revision for this prefix is replaced only when AllowOverwrite is set.
            // The room is re-read on every iteration, so several prefixes for one room accumulate
            // in one manifest.
            if (!record.TryGetValue("kind", out var kind) || kind?.ToString() != RoomKind ||
                !record.TryGetValue("room", out var roomUid) || roomUid?.ToString() != room.UniqueId ||
                !record.TryGetValue("revisions", out var rawRevisions) || rawRevisions is not IDictionary<string, object> revisions ||
                (revisions.ContainsKey(prefix) && !AllowOverwrite))
                throw new ArgumentException("Room shape manifest changed during creation");
            // The target record holds exactly these four keys, which Inspect checks by count.
            WriteRecord(instance, new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["version"] = 1, ["kind"] = TargetKind, ["room"] = room.UniqueId, ["prefix"] = prefix,
            });
            // Editing revisions changes the record written next, because revisions is the same
            // object stored under the record's revisions key.
            revisions[prefix] = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["source"] = SourceFingerprint(request),
                ["target"] = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["uid"] = instance.UniqueId, ["fingerprint"] = TargetFingerprint(instance),
                },
            };
            // WriteRecord throws if the stored manifest does not read back identically.
            WriteRecord(room, record);
        }
    }

    /// <summary>
    /// Returns true or throws. Each queued instance replaces its key's entry in Index with only
    /// itself, so Inspect's one-owner check sees the new tag and reports existing when the writes
    /// succeeded.
    /// </summary>
    public bool? VerifyPending()
    {
        foreach (var (request, instance, _) in Pending)
        {
            Index[(request.Room.UniqueId, request.Prefix)] = new HashSet<string>(StringComparer.Ordinal) { instance.UniqueId };
            var verdict = Inspect(request);
            if (verdict.State != "existing")
                throw new ArgumentException("New room shape ownership failed verification: " + (verdict.Error ?? verdict.State));
        }
        return true;
    }
}
