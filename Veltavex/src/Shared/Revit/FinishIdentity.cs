/*
 * Records which Revit elements were generated as finishes for a room and category, and later
 * checks or deletes them. The ownership data is stored as JSON in a single string field of an
 * extensible-storage schema. Each finish gets an owner record, and each room gets a manifest of
 * source and target fingerprints. The constructor scans elements that carry the schema and indexes
 * target UniqueIds by room and category. The expected flow is Remember for each created set, then
 * FinalizeOwnership, then VerifyPending. DeleteOwnedFinishes rechecks every indexed element's own
 * record before deleting it inside one checked transaction. FinishProfile reads a room's finish
 * boundary loops and disposes every Revit object it touched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Veltavex.Shared.Core;
using Veltavex.Tools.RoomTo3D;

namespace Veltavex.Shared.Revit;

public sealed class FinishIdentity
{
    /// <summary>
    /// GetSchema throws if a schema already registered under this GUID has a different name or a
    /// payload field that is not a string.
    /// </summary>
    public static readonly Guid SchemaGuid = new("c1f69314-bf73-4d2b-8526-1f3925cb1e41");
    public const string SchemaName = "VeltavexRoomFinishesV1", PayloadField = "Payload";
    /// <summary>
    /// Count and collect methods walk categories in this order, and they ignore any requested
    /// category that is not in this array.
    /// </summary>
    public static readonly string[] AllCategories = {"walls", "skirting", "floors", "ceilings"};
    private readonly Document _document;
    /// <summary>
    /// Built once in the constructor and never updated by Remember, so elements remembered later
    /// are invisible to this instance; VerifyPending builds a fresh instance to see them.
    /// </summary>
    private readonly Dictionary<(string, string), HashSet<string>> _index = new();
    /// <summary>
    /// Filled by Remember and read by FinalizeOwnership and VerifyPending; nothing here ever clears
    /// it.
    /// </summary>
    private readonly List<(Room Room, string Category, ElementType Type, List<Element> Elements)> _pending = new();

    public FinishIdentity(Document document)
    {
        _document = document;
        // With no schema registered, no element can carry a payload, so the index stays empty
        // without a scan.
        if (GetSchema() == null) return;
        using var collector = new FilteredElementCollector(document);
        using var filter = new ExtensibleStorageFilter(SchemaGuid);
        // Only records of kind room_finish_target are indexed, so room manifests and invalid
        // markers are skipped; a record missing its room or category key is indexed under an empty
        // string.
        foreach (var element in collector.WherePasses(filter))
            if (ReadPayload(element) is { } r && Text(r, "kind") == "room_finish_target")
                (_index.TryGetValue((Text(r, "room"), Text(r, "category")), out var set) ? set : _index[(Text(r, "room"), Text(r, "category"))] = new(StringComparer.Ordinal)).Add(element.UniqueId);
    }

    /// <summary>
    /// A missing key or a non-string value both yield an empty string; for example, a numeric
    /// "room" value reads as "".
    /// </summary>
    private static string Text(IDictionary<string, object?> record, string key)
        => record.TryGetValue(key, out var value) ? value as string ?? "" : "";

    /// <summary>
    /// Without create, this returns null when nothing is registered; with create, it builds a
    /// schema with public read and write access and one string field. An incompatible existing
    /// schema throws in both modes.
    /// </summary>
    private static Schema? GetSchema(bool create = false)
    {
        var existing = Schema.Lookup(SchemaGuid);
        if (existing != null)
        {
            if (existing.SchemaName != SchemaName || existing.GetField(PayloadField)?.ValueType != typeof(string))
                throw new InvalidOperationException("Room finish ownership schema is incompatible");
            return existing;
        }
        if (!create) return null;
        using var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(PayloadField, typeof(string));
        return builder.Finish();
    }

    public static Schema GetOrCreateSchema() => GetSchema(true)!;

    /// <summary>
    /// Null means there is no schema or no entity on the element. A payload that fails to parse, or
    /// that parses to something other than a JSON object, comes back as {"invalid": true}, which
    /// separates corrupt data from absent data.
    /// </summary>
    private static Dictionary<string, object?>? ReadRaw(Element element)
    {
        var schema = GetSchema();
        if (schema == null) return null;
        using var entity = element.GetEntity(schema);
        if (!entity.IsValid()) return null;
        try { return Json.Parse(entity.Get<string>(schema.GetField(PayloadField))!, 128) as Dictionary<string, object?> ?? new Dictionary<string, object?>{{"invalid", true}}; }
        catch (ArgumentException) { return new Dictionary<string, object?>{{"invalid", true}}; }
    }

    public static Dictionary<string, object?>? ReadPayload(Element? element)
    {
        if (element is not {IsValidObject: true}) return null;
        var data = ReadRaw(element);
        if (data == null) return null;
        // Only version 1L or 1.0 is accepted, and booleans are rejected first. A missing version,
        // including the invalid marker from ReadRaw, turns into a fresh invalid marker.
        if (!data.TryGetValue("version", out var version) || version is bool || version is not (1L or 1.0))
            return new Dictionary<string, object?>{{"invalid", true}};
        return data;
    }

    public static void WritePayload(Element element, IDictionary<string, object?> record)
    {
        // The schema is created on first write; SetEntity changes the document, so callers must
        // hold an open transaction.
        var schema = GetOrCreateSchema();
        using var entity = new Entity(schema);
        entity.Set(schema.GetField(PayloadField), Json.Dumps(record, null, 128));
        element.SetEntity(entity);
        // The write is checked by a round trip through ReadPayload. A record without version 1
        // reads back as {"invalid": true} and makes this throw, so every record written must carry
        // version 1.
        if (Json.Dumps(ReadPayload(element), null, 128) != Json.Dumps(record, null, 128))
            throw new InvalidOperationException("Room finish ownership could not be retained");
    }

    /// <summary>
    /// Digests the inputs that shape a generated finish: boundary profile, level and its elevation,
    /// base offset, unbounded height, finish type and its parameters, phase and option. A stored
    /// value can then be compared with the current one.
    /// </summary>
    internal static string SourceFingerprint(Document document, Room room, string category, ElementType finishType)
    {
        // Read throws for a room without a valid closed horizontal boundary, so no source
        // fingerprint exists for such rooms; the profile is disposed when the method returns.
        using var profile = FinishProfile.Read(document, room);
        var context = RoomTo3DService.GetRoomContext(document, room);
        var level = document.GetElement(room.LevelId) as Level ?? throw new ArgumentException("Room level is unavailable");
        var baseOffset = room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET) ?? throw new ArgumentException("Room base offset is unavailable");
        var record = new Dictionary<string, object?>{
            ["room"] = room.UniqueId, ["category"] = category, ["level"] = level.UniqueId,
            ["elevation"] = NativeFingerprints.Number(level.ProjectElevation), ["base"] = NativeFingerprints.Number(baseOffset.AsDouble()),
            ["height"] = NativeFingerprints.Number(room.UnboundedHeight), ["profile"] = NativeFingerprints.Profile(profile.Loops),
            ["type"] = finishType.UniqueId, ["type_parameters"] = NativeFingerprints.Parameters(finishType), ["type_width"] = category is "walls" or "skirting" && finishType is WallType w ? NativeFingerprints.Number(w.Width) : null,
            ["phase_uid"] = context.PhaseUid, ["option_uid"] = context.OptionUid, ["contract"] = "walls300cm_floorRoomBase_ceiling270cmAboveLevel_v1"};
        return NativeFingerprints.Digest(record);
    }

    /// <summary>
    /// Digests the element's fine-detail geometry together with its type, level, parameters, flip,
    /// phases and design option. It throws when the element has no geometry or no positive-volume
    /// solid.
    /// </summary>
    internal static string TargetFingerprint(Element element)
    {
        using var options = new Options{DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false};
        using var geometry = element.get_Geometry(options) ?? throw new ArgumentException("Finish geometry is unavailable");
        var solids = NativeFingerprints.Solids(geometry);
        if (solids.Count == 0) throw new ArgumentException("Finish has no positive-volume geometry");
        var record = new Dictionary<string, object?>{["type"] = Ids.SignedValue(element.GetTypeId()), ["level"] = Ids.SignedValue(element.LevelId), ["parameters"] = NativeFingerprints.Parameters(element), ["solids"] = solids,
            ["flipped"] = element is Wall wall && wall.Flipped, ["created_phase"] = Ids.SignedValue(element.CreatedPhaseId), ["demolished_phase"] = Ids.SignedValue(element.DemolishedPhaseId), ["option_uid"] = element.DesignOption?.UniqueId};
        return NativeFingerprints.Digest(record);
    }

    /// <summary>
    /// The role is supplied by the caller; Remember passes the element's index in its list as an
    /// invariant string, so the third element gets "2". Version 1 lets ReadPayload accept the
    /// record.
    /// </summary>
    private static Dictionary<string, object?> Owner(Room room, string category, string role)
        => new() {{"version", 1}, {"kind", "room_finish_target"}, {"room", room.UniqueId}, {"category", category}, {"role", role}};

    /// <summary>
    /// Hands the room payload, the indexed uids (empty when none) and lazy callbacks to
    /// FinishIdentityRules, which returns the state, count and reason. Fingerprints are computed
    /// only if the rules invoke the callbacks.
    /// </summary>
    public (string State, int Count, string? Reason) Inspect(Room room, string category, ElementType? finishType)
    {
        _index.TryGetValue((room.UniqueId, category), out var set);
        return FinishIdentityRules.Inspect(room.UniqueId, category, ReadPayload(room), set ?? Enumerable.Empty<string>(),
            () => SourceFingerprint(_document, room, category, finishType), uid =>
            {
                var element = _document.GetElement(uid);
                bool valid = element is {IsValidObject: true};
                // The cast gives both branches of the conditional one type, since a bare null has
                // none.
                return (valid, (IDictionary<string, object?>?)(valid ? ReadPayload(element) : null), () => TargetFingerprint(element));
            });
    }

    /// <summary>
    /// Owner records are written at once, so this must run inside a transaction, while the room
    /// manifest is deferred to FinalizeOwnership. The list is copied, so later changes by the
    /// caller do not alter the queued entry.
    /// </summary>
    public void Remember(Room room, string category, ElementType type, List<Element> elements)
    {
        if (elements.Count == 0) throw new ArgumentException("No created finishes were supplied for ownership");
        for (int i = 0; i < elements.Count; i++) WritePayload(elements[i], Owner(room, category, i.ToString(CultureInfo.InvariantCulture)));
        _pending.Add((room, category, type, elements.ToList()));
    }

    public void FinalizeOwnership()
    {
        if (_pending.Count == 0) return;
        // Regenerating first lets boundaries and geometry reflect the newly created elements
        // before they are fingerprinted.
        _document.Regenerate();
        // Manifests are grouped by room UniqueId, so several categories for one room merge into
        // one manifest.
        var manifests = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);
        foreach (var p in _pending)
        {
            if (!manifests.TryGetValue(p.Room.UniqueId, out var manifest))
                // Retain other categories rather than replacing the room aggregate.
                manifests[p.Room.UniqueId] = manifest = ReadPayload(p.Room)
                    ?? new Dictionary<string, object?>{{"version", 1}, {"kind", "room_finish_manifest"}, {"room", p.Room.UniqueId}, {"categories", new Dictionary<string, object?>()}};
            ((Dictionary<string, object?>)manifest["categories"]!)[p.Category] = new Dictionary<string, object?>{["source"] = SourceFingerprint(_document, p.Room, p.Category, p.Type),
                ["targets"] = p.Elements.Select((e, i) => (object?)new Dictionary<string, object?>{["uid"] = e.UniqueId, ["role"] = i.ToString(CultureInfo.InvariantCulture), ["fingerprint"] = TargetFingerprint(e)}).ToList()};
        }
        // A room with two pending categories is written twice, each time with the same merged
        // manifest.
        foreach (var p in _pending) WritePayload(p.Room, manifests[p.Room.UniqueId]);
    }

    /// <summary>
    /// Each pending entry must inspect as "existing" with a count equal to its remembered elements,
    /// or this throws with the reason or the state. Inspect reads the room payload, so it sees the
    /// manifest only after FinalizeOwnership has written it.
    /// </summary>
    public void VerifyPending()
    {
        var verifier = new FinishIdentity(_document);
        foreach (var p in _pending)
        {
            var (state, count, reason) = verifier.Inspect(p.Room, p.Category, p.Type);
            if (state != "existing" || count != p.Elements.Count) throw new InvalidOperationException("New finish ownership verification failed: " + (reason ?? state));
        }
    }

    /// <summary>
    /// Counts indexed uids that still resolve to valid elements without rereading their payloads,
    /// unlike CollectOwnedElementIds. Every category in AllCategories gets a key, with zero when it
    /// has none.
    /// </summary>
    public Dictionary<string, int> CollectRoomOwnedCategoryCounts(Room room)
    {
        var dict = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string category in AllCategories)
        {
            _index.TryGetValue((room.UniqueId, category), out var set);
            int count = 0;
            if (set != null)
                foreach (string uid in set)
                {
                    Element? el = _document.GetElement(uid);
                    if (el != null && el.IsValidObject) count++;
                }
            dict[category] = count;
        }
        return dict;
    }

    /// <summary>
    /// Each indexed element's own record is reread, and it is kept only when that record still
    /// names this room and category.
    /// </summary>
    public List<long> CollectOwnedElementIds(Room room, IEnumerable<string>? categories = null)
    {
        var catSet = new HashSet<string>(categories ?? AllCategories, StringComparer.Ordinal);
        var ids = new List<long>();
        foreach (string cat in AllCategories.Where(catSet.Contains))
        {
            if (!_index.TryGetValue((room.UniqueId, cat), out var set)) continue;
            foreach (string uid in set)
            {
                Element? el = _document.GetElement(uid);
                if (el == null || !el.IsValidObject) continue;
                Dictionary<string, object?>? payload = ReadPayload(el);
                if (payload == null || Text(payload, "kind") != "room_finish_target" || Text(payload, "room") != room.UniqueId || Text(payload, "category") != cat) continue;
                ids.Add(Ids.Value(el.Id));
            }
        }
        return ids.Distinct().ToList();
    }

    /// <summary>
    /// Null or invalid rooms are dropped and a null room sequence counts as empty. Targets are
    /// chosen before the transaction; elements whose record no longer matches are only counted.
    /// </summary>
    public static Dictionary<string, object?> DeleteOwnedFinishes(Document doc, IEnumerable<Room> rooms, IEnumerable<string>? categories = null, Func<bool>? cancelled = null)
    {
        if (doc == null || !doc.IsValidObject || doc.IsReadOnly || doc.IsFamilyDocument)
            throw new ArgumentException("An open writable project is required");

        var catSet = new HashSet<string>(categories ?? AllCategories, StringComparer.Ordinal);
        var roomList = rooms?.Where(r => r != null && r.IsValidObject).ToList() ?? new List<Room>();

        var build = new FinishIdentity(doc);
        var deleteTargets = new List<(Room room, string cat, Element el)>();
        int skippedUnowned = 0;

        foreach (Room room in roomList)
        {
            foreach (string cat in AllCategories.Where(catSet.Contains))
            {
                if (!build._index.TryGetValue((room.UniqueId, cat), out var set)) continue;
                foreach (string uid in set)
                {
                    Element? element = doc.GetElement(uid);
                    if (element == null || !element.IsValidObject) continue;
                    Dictionary<string, object?>? payload = ReadPayload(element);
                    if (payload != null && Text(payload, "kind") == "room_finish_target"
                        && Text(payload, "room") == room.UniqueId && Text(payload, "category") == cat)
                    {
                        deleteTargets.Add((room, cat, element));
                    }
                    else
                    {
                        skippedUnowned++;
                    }
                }
            }
        }

        var deletedIds = new List<long>();
        // With nothing to delete, no transaction runs, so room manifests are left untouched as
        // well.
        if (deleteTargets.Count > 0)
        {
            Transactions.ExecuteChecked(doc, "Delete Owned Room Finishes", () =>
            {
                // Cancellation is checked once, before any deletion, by throwing FinishCancelled
                // from inside the transaction body.
                if (cancelled?.Invoke() == true) throw new FinishCancelled("Cancelled; no changes retained");

                foreach (var (room, cat, el) in deleteTargets)
                {
                    // An earlier Delete may already have removed this element as a dependent, so
                    // it is skipped rather than deleted twice.
                    if (!el.IsValidObject || doc.GetElement(el.Id) == null) continue;
                    deletedIds.Add(Ids.Value(el.Id));
                    doc.Delete(el.Id);
                }

                foreach (Room room in roomList)
                {
                    var payload = ReadPayload(room);
                    if (payload != null && payload.TryGetValue("categories", out var categoriesObj) && categoriesObj is Dictionary<string, object?> categoriesDict)
                    {
                        // The selected categories are dropped from each listed room's manifest,
                        // and the entity is removed when none remain, so the room carries no empty
                        // manifest.
                        foreach (string cat in catSet) categoriesDict.Remove(cat);
                        if (categoriesDict.Count > 0) WritePayload(room, payload);
                        else { Schema? schema = GetSchema(); if (schema != null) room.DeleteEntity(schema); }
                    }
                }
            });
        }

        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["deleted_count"] = deletedIds.Count,
            ["deleted_ids"] = deletedIds,
            ["skipped_unowned"] = skippedUnowned
        };
    }
}

sealed class FinishProfile : IDisposable
{
    private readonly List<IDisposable> _owned = new();
    /// <summary>
    /// Registers a resource for disposal and returns it, so it can be used inline.
    /// </summary>
    private T Own<T>(T resource) where T : IDisposable { _owned.Add(resource); return resource; }
    internal readonly List<CurveLoop> Loops = new();
    internal static FinishProfile Read(Document document, Room room)
    {
        var profile = new FinishProfile();
        try
        {
            // Boundaries are taken at the finish faces of the bounding elements.
            var options = profile.Own(new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish });
            var loops = room.GetBoundarySegments(options);
            if (loops == null || loops.Count == 0) throw new ArgumentException("Room has no boundary loops");
            // Segments are registered before any check, so they are disposed even when a later
            // check throws.
            foreach (var item in loops.SelectMany(x => x)) profile.Own(item);
            foreach (var sequence in loops)
            {
                if (sequence.Count == 0) throw new ArgumentException("Room has an empty boundary loop");
                var loop = profile.Own(new CurveLoop());
                foreach (BoundarySegment item in sequence)
                {
                    Curve curve = profile.Own(item.GetCurve());
                    if (!curve.IsBound || curve.Length < document.Application.ShortCurveTolerance) throw new ArgumentException("Room boundary contains an unbound or too-short curve");
                    loop.Append(curve);
                }
                if (loop.IsOpen() || !loop.HasPlane()) throw new ArgumentException("Room boundary loop must be closed and planar");
                var plane = profile.Own(loop.GetPlane());
                // The loop normal must be straight up or straight down within 1e-9; for example,
                // (0, 0, -1) passes and a tilted plane throws.
                if (Math.Abs(Math.Abs(plane.Normal.Z) - 1.0) > 1e-9) throw new ArgumentException("Floor boundary must be horizontal");
                profile.Loops.Add(loop);
            }
            if (!BoundaryValidation.IsValidHorizontalBoundary(profile.Loops)) throw new ArgumentException("Room boundary loops do not form a valid horizontal floor profile");
            return profile;
        }
        catch (Exception enclosing) { profile.Cleanup(enclosing); throw; }
    }

    /// <summary>
    /// Disposes in reverse order of acquisition and clears the list first, so a second Dispose does
    /// nothing. Read also calls this with the exception that aborted it, and then rethrows.
    /// </summary>
    private void Cleanup(Exception? primary = null)
    {
        var resources = _owned.AsEnumerable().Reverse().ToList(); _owned.Clear();
        Transactions.CleanupActions(resources.Select(r => ("Finish profile disposal", new Action(r.Dispose))), primary);
    }
    /// <summary>
    /// The CurveLoops in Loops are owned resources too, so Loops must not be used after Dispose.
    /// </summary>
    public void Dispose() => Cleanup();
}
