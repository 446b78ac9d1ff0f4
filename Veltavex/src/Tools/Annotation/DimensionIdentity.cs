/*
 * Tracks dimensions created by the auto-dimension algorithm by storing a JSON ownership record in
 * an extensible-storage string field on each dimension, and detects later edits by comparing a
 * SHA-256 fingerprint of the dimension's editable state. Creation runs StampCreated first, then
 * CompleteCreationContext to fill in the host, method, run and placement, and RefreshFingerprint
 * after any further adjustment. InspectOwned lists owned dimensions per view through
 * VerifyCreated. ApplyRemove deletes only rows from that listing whose record, view state and
 * fingerprint still match. Every write is read back and compared, so a record that does not
 * persist raises an error at once.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.Annotation;

public static class DimensionIdentity
{
    /// <summary>
    /// Schema.Lookup finds the schema by this GUID, so changing it would make Read return null for
    /// every previously stamped dimension and treat them as untracked.
    /// </summary>
    public static readonly Guid SchemaGuid = new("882c79cd-1088-4c87-ae7f-a19bafcc8112");
    public const string SchemaName = "VeltavexAlgorithmDimensionsV1";
    public const string ToolId = "solve.auto_dimension:algorithm";
    public const string SchemaVersion = "1";

    /// <summary>
    /// With create false, a missing schema returns null without registering one, so reads never add
    /// a schema to the session. With create true, it builds a schema with a single public string
    /// field, "Payload".
    /// </summary>
    private static Schema? SchemaFor(bool create)
    {
        var schema = Schema.Lookup(SchemaGuid);
        if (schema != null)
        {
            // An existing schema with this GUID but no string Payload field is rejected rather
            // than read with the wrong layout.
            if (schema.GetField("Payload")?.ValueType != typeof(string))
                throw new InvalidOperationException("Dimension ownership schema is incompatible.");
            return schema;
        }
        if (!create) return null;
        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField("Payload", typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// Returns null when the schema is not registered or the dimension carries no entity. Otherwise
    /// the payload must be a JSON object whose "version" equals 1. A bool is rejected explicitly
    /// because Convert.ToInt64(true) would also give 1. A payload that is not an object makes value
    /// null and throws.
    /// </summary>
    private static Dictionary<string, object?>? Read(Dimension dimension)
    {
        var schema = SchemaFor(false);
        if (schema == null) return null;
        using var entity = dimension.GetEntity(schema);
        if (!entity.IsValid()) return null;
        var value = Json.Parse(entity.Get<string>("Payload"), maximumDepth: 128) as Dictionary<string, object?>;
        if (value?.TryGetValue("version", out var version) != true
            || version is bool || Convert.ToInt64(version, CultureInfo.InvariantCulture) != 1)
            throw new InvalidOperationException("Dimension ownership metadata is invalid.");
        return value;
    }

    /// <summary>
    /// Replaces the whole entity, then re-reads it and compares canonical dumps. Because Read also
    /// validates the version, a record without version 1 fails this check too.
    /// </summary>
    private static void Write(Dimension dimension, Dictionary<string, object?> record)
    {
        using (var entity = new Entity(SchemaFor(true)!))
        {
            entity.Set("Payload", Json.Dumps(record, maximumDepth: 128));
            dimension.SetEntity(entity);
        }
        if (Json.Dumps(Read(dimension), maximumDepth: 128) != Json.Dumps(record, maximumDepth: 128))
            throw new InvalidOperationException("New dimension ownership metadata was not retained.");
    }

    /// <summary>
    /// Rounds to 7 decimals so that floating-point noise does not change the fingerprint, and
    /// rejects NaN and infinity. A result of -0.0 compares equal to 0, so both zero signs serialize
    /// the same way. For example, -0.00000001 rounds to -0.0 and is returned as 0.0.
    /// </summary>
    private static double N(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new InvalidOperationException("Non-finite annotation state.");
        var rounded = PyText.Round(value, 7);
        return rounded == 0 ? 0.0 : rounded;
    }

    private static double[] Point(XYZ value) => [N(value.X), N(value.Y), N(value.Z)];

    /// <summary>
    /// Captures only writable parameters as rows of [id, storage type name, value], rounding
    /// doubles through N. Storage types outside the four cases are dropped, and rows are sorted by
    /// id so the fingerprint does not depend on enumeration order.
    /// </summary>
    private static List<object?[]> Parameters(Element element) => element.Parameters.Cast<Parameter>()
        .Where(parameter => !parameter.IsReadOnly)
        .Select<Parameter, object?[]?>(parameter => parameter.StorageType switch
        {
            StorageType.Double => [parameter.Id.SignedValue(), parameter.StorageType.ToString(), N(parameter.AsDouble())],
            StorageType.Integer => [parameter.Id.SignedValue(), parameter.StorageType.ToString(), parameter.AsInteger()],
            StorageType.ElementId => [parameter.Id.SignedValue(), parameter.StorageType.ToString(), parameter.AsElementId().SignedValue()],
            StorageType.String => [parameter.Id.SignedValue(), parameter.StorageType.ToString(), parameter.AsString()],
            _ => null,
        })
        .Where(row => row != null)
        .Cast<object?[]>()
        .OrderBy(row => (long)row[0]!)
        .ToList();

    /// <summary>
    /// Snapshot of one segment of a multi-segment dimension. It throws when the text cannot be
    /// moved, the value is missing or not positive, or the segment is locked, so "locked" is always
    /// false in a successful snapshot. The leader end is recorded only when the dimension has a
    /// leader.
    /// </summary>
    private static Dictionary<string, object?> Segment(DimensionSegment segment, bool leader)
    {
        if (!segment.IsTextPositionAdjustable() || !segment.Value.HasValue || segment.Value.Value <= 0 || segment.IsLocked)
            throw new InvalidOperationException("Editable dimension segment state is unavailable or locked.");
        return new()
        {
            ["value"] = N(segment.Value.Value),
            ["text"] = Point(segment.TextPosition),
            ["leader"] = leader ? Point(segment.LeaderEndPosition) : null,
            ["override"] = segment.ValueOverride,
            ["above"] = segment.Above,
            ["below"] = segment.Below,
            ["prefix"] = segment.Prefix,
            ["suffix"] = segment.Suffix,
            ["locked"] = segment.IsLocked,
        };
    }

    /// <summary>
    /// Same snapshot for a dimension with no segments, read from the dimension-level properties.
    /// </summary>
    private static Dictionary<string, object?> Segment(Dimension dimension, bool leader)
    {
        if (!dimension.IsTextPositionAdjustable() || !dimension.Value.HasValue || dimension.Value.Value <= 0 || dimension.IsLocked)
            throw new InvalidOperationException("Editable dimension state is unavailable or locked.");
        return new()
        {
            ["value"] = N(dimension.Value.Value),
            ["text"] = Point(dimension.TextPosition),
            ["leader"] = leader ? Point(dimension.LeaderEndPosition) : null,
            ["override"] = dimension.ValueOverride,
            ["above"] = dimension.Above,
            ["below"] = dimension.Below,
            ["prefix"] = dimension.Prefix,
            ["suffix"] = dimension.Suffix,
            ["locked"] = dimension.IsLocked,
        };
    }

    /// <summary>
    /// Captures the view's identity, scale and orientation. It feeds both the fingerprint and the
    /// review snapshot, so moving, rotating or rescaling the view invalidates both.
    /// </summary>
    private static Dictionary<string, object?> ViewState(View view) => new()
    {
        ["uid"] = view.UniqueId,
        ["id"] = view.Id.Value(),
        ["template"] = view.IsTemplate,
        ["scale"] = view.Scale,
        ["origin"] = Point(view.Origin),
        ["right"] = Point(view.RightDirection),
        ["up"] = Point(view.UpDirection),
        ["direction"] = Point(view.ViewDirection),
    };

    /// <summary>
    /// Builds the canonical state that gets hashed. It throws for a deleted, pinned or grouped
    /// dimension, a non-linear style, a non-line curve, a missing reference owner, or
    /// equal-constrained segments. Callers turn these errors into a stored reason or a needs_review
    /// status.
    /// </summary>
    public static Dictionary<string, object?> TargetState(Dimension dimension)
    {
        if (dimension == null || !dimension.IsValidObject)
            throw new InvalidOperationException("Dimension is no longer available.");
        var document = dimension.Document;
        var view = document.GetElement(dimension.OwnerViewId) as View
            ?? throw new InvalidOperationException("Dimension view is unavailable.");
        var type = document.GetElement(dimension.GetTypeId()) as DimensionType
            ?? throw new InvalidOperationException("Dimension style is unavailable.");
        if (dimension.Pinned || dimension.GroupId.SignedValue() > 0 || type.StyleType != DimensionStyleType.Linear)
            throw new InvalidOperationException("Pinned, grouped or non-linear dimensions require review.");
        using var geometry = dimension.Curve;
        if (geometry is not Line line)
            throw new InvalidOperationException("The dimension line is no longer linear.");
        var direction = line.Direction.Normalize();
        var start = line.IsBound ? line.GetEndPoint(0) : line.Origin;
        // Foot of the perpendicular from the world origin to the line, so it does not depend on
        // which point of the line is taken. For example, with direction (1,0,0) and start (5,2,0)
        // the dot product is 5, giving origin (0,2,0).
        var origin = start - direction * start.DotProduct(direction);
        // Flips the direction so its first non-negligible component is positive, which makes a
        // reversed line hash the same. For example, (0,-1,0) becomes (0,1,0). If every component
        // is within 1e-10, FirstOrDefault yields 0 and no flip happens.
        if (new[] { direction.X, direction.Y, direction.Z }.FirstOrDefault(value => Math.Abs(value) > 1e-10) < 0)
            direction = -direction;
        var references = new List<object?[]>();
        using (var refs = dimension.References)
        {
            // References are kept in the order Revit returns them, each as a stable representation
            // plus the owner's UniqueId.
            foreach (Reference reference in refs)
            {
                var host = document.GetElement(reference.ElementId)
                    ?? throw new InvalidOperationException("A dimension reference owner is missing.");
                references.Add([reference.ConvertToStableRepresentation(document), host.UniqueId]);
            }
        }
        // AreSegmentsEqual is consulted only when the dimension actually has segments.
        var equalConstrained = dimension.NumberOfSegments > 0 && dimension.AreSegmentsEqual;
        if (equalConstrained)
            throw new InvalidOperationException("Equality-constrained dimensions require review.");
        var hasLeader = dimension.HasLeader;
        var segments = dimension.NumberOfSegments <= 0
            ? new List<Dictionary<string, object?>> { Segment(dimension, hasLeader) }
            : dimension.Segments.Cast<DimensionSegment>().Select(segment => Segment(segment, hasLeader)).ToList();
        return new()
        {
            ["uid"] = dimension.UniqueId,
            ["view"] = ViewState(view),
            ["style"] = type.UniqueId,
            ["style_parameters"] = Parameters(type),
            ["parameters"] = Parameters(dimension),
            ["references"] = references,
            ["line"] = new[] { Point(origin), Point(direction) },
            ["segments"] = segments,
            ["hidden"] = dimension.IsHidden(view),
            ["pinned"] = dimension.Pinned,
            ["group"] = dimension.GroupId.SignedValue(),
            ["equal"] = equalConstrained,
            ["has_leader"] = hasLeader,
        };
    }

    /// <summary>
    /// Yields a 64-character lowercase hex SHA-256 of the ASCII bytes of the IronPythonJson dump.
    /// </summary>
    public static string ComputeDimensionFingerprint(Dimension dimension) =>
        string.Concat(SHA256.HashData(Encoding.ASCII.GetBytes(IronPythonJson.Dumps(TargetState(dimension))))
            .Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Refuses a dimension that already carries a record. The host is the first reference whose
    /// element resolves. Method and placement start as placeholders that CompleteCreationContext
    /// later overwrites. The method returns true on success and throws on every failure.
    /// </summary>
    public static bool StampCreated(Dimension dimension, string rowKind = "detail")
    {
        if (dimension == null || !dimension.IsValidObject) throw new InvalidOperationException("A new dimension is missing.");
        var document = dimension.Document;
        if (Read(dimension) != null) throw new InvalidOperationException("Ownership can only be assigned to a new, unmarked dimension.");
        Element? host = null;
        using (var references = dimension.References)
        {
            foreach (Reference reference in references)
            {
                host = document.GetElement(reference.ElementId);
                if (host != null) break;
            }
        }
        if (host == null) throw new InvalidOperationException("Dimension host is unavailable.");
        var view = document.GetElement(dimension.OwnerViewId) ?? throw new InvalidOperationException("Dimension view is unavailable.");
        var record = new Dictionary<string, object?>
        {
            ["version"] = 1,
            ["producer"] = "algorithm",
            ["contract"] = "local_rows_v1",
            ["run_uid"] = Guid.NewGuid().ToString(),
            ["target_uid"] = dimension.UniqueId,
            ["view_uid"] = view.UniqueId,
            ["host_uid"] = host.UniqueId,
            ["row_kind"] = rowKind,
            ["method"] = "per_wall",
            ["placement"] = new Dictionary<string, object?>(),
            ["manageable"] = false,
            ["reason"] = null,
            ["fingerprint"] = null,
        };
        // If the state cannot be fingerprinted, the record is still written with manageable false
        // and the error message as the reason, so the dimension stays owned but is never reported
        // as unchanged.
        try
        {
            record["fingerprint"] = ComputeDimensionFingerprint(dimension);
            record["manageable"] = true;
        }
        catch (Exception error) { record["reason"] = error.Message; }
        Write(dimension, record);
        return true;
    }

    public static string? RecordState(Dimension dimension) => Json.Dumps(Read(dimension), maximumDepth: 128);

    /// <summary>
    /// Requires an existing record from the same producer for this exact dimension, with a valid
    /// host in the same document. Fingerprint, manageable and reason are left as they were.
    /// </summary>
    public static void CompleteCreationContext(Dimension dimension, Element host, string method, string runUid, Dictionary<string, object?> placement)
    {
        var record = Read(dimension) ?? throw new InvalidOperationException("A newly created dimension lost its ownership metadata.");
        if (record["producer"] as string != "algorithm" || record["target_uid"] as string != dimension.UniqueId
            || !Equals(host.Document, dimension.Document) || !host.IsValidObject)
            throw new InvalidOperationException("New dimension creation context is incompatible with its native identity.");
        record["host_uid"] = host.UniqueId;
        record["method"] = method;
        record["run_uid"] = runUid;
        record["placement"] = placement;
        Write(dimension, record);
    }

    /// <summary>
    /// If ComputeDimensionFingerprint throws, Write is never reached and the stored record stays as
    /// it was.
    /// </summary>
    public static void RefreshFingerprint(Dimension dimension)
    {
        var record = Read(dimension) ?? throw new InvalidOperationException("The dimension is not tracked.");
        record["fingerprint"] = ComputeDimensionFingerprint(dimension);
        record["manageable"] = true;
        record["reason"] = null;
        Write(dimension, record);
    }

    /// <summary>
    /// Never throws for a valid dimension; outcomes are reported in the returned dictionary
    /// instead. It returns untracked for a null or deleted dimension, a missing record, or a
    /// foreign producer or contract. Unchanged requires manageable true, matching target and view
    /// uids, an existing host, and an equal fingerprint.
    /// </summary>
    public static Dictionary<string, object?> VerifyCreated(Dimension dimension)
    {
        var result = new Dictionary<string, object?>
        {
            ["owned"] = false,
            ["unchanged"] = false,
            ["status"] = "untracked",
            ["row_kind"] = "",
            ["dimension_id"] = dimension == null ? -1 : dimension.Id.Value(),
            ["dimension_id_text"] = dimension == null ? "" : dimension.Id.Text(),
        };
        if (dimension == null || !dimension.IsValidObject) return result;
        try
        {
            // If Read throws, owned stays false and the status becomes needs_review. If the
            // fingerprint throws after this point, owned is true and unchanged stays false.
            var record = Read(dimension);
            if (record == null || Convert.ToString(record["producer"]) != "algorithm"
                || Convert.ToString(record["contract"]) != "local_rows_v1")
                return result;
            result["owned"] = true;
            result["row_kind"] = record["row_kind"] ?? "";
            var unchanged = record["manageable"] is true
                && Convert.ToString(record["target_uid"]) == dimension.UniqueId
                && Convert.ToString(record["view_uid"]) == dimension.Document.GetElement(dimension.OwnerViewId)?.UniqueId
                && dimension.Document.GetElement(Convert.ToString(record["host_uid"]) ?? "") != null
                && Convert.ToString(record["fingerprint"]) == ComputeDimensionFingerprint(dimension);
            result["unchanged"] = unchanged;
            result["status"] = unchanged ? "tracked_unchanged" : "tracked_modified";
        }
        catch (Exception error) { result["status"] = "needs_review: " + error.Message; }
        return result;
    }

    /// <summary>
    /// Defaults to the active view and checks for cancellation before each view and each element.
    /// Foreign-document or template views throw. Every owned dimension gets a row, including
    /// modified or unfingerprintable ones, but only unchanged rows are marked removable.
    /// </summary>
    public static List<Dictionary<string, object?>> InspectOwned(Document document, IEnumerable<View>? views = null, Func<bool>? isCancelled = null)
    {
        var rows = new List<Dictionary<string, object?>>();
        foreach (var view in views ?? [document.ActiveView])
        {
            if (isCancelled != null && isCancelled())
                throw new OperationCanceledException("İşlem kullanıcı tarafından durduruldu.");
            if (!Equals(view.Document, document) || view.IsTemplate)
                throw new ArgumentException("Choose non-template views in the original document.");
            using var collector = new FilteredElementCollector(document, view.Id);
            foreach (var candidate in collector.OfClass(typeof(Dimension)))
            {
                if (isCancelled != null && isCancelled())
                    throw new OperationCanceledException("İşlem kullanıcı tarafından durduruldu.");
                if (candidate is not Dimension dimension) continue;
                var status = VerifyCreated(dimension);
                if (status["owned"] is not true) continue;
                var unchanged = (bool)status["unchanged"]!;
                rows.Add(new Dictionary<string, object?>
                {
                    ["dimension_id"] = dimension.Id.Value(),
                    ["dimension_id_text"] = dimension.Id.Text(),
                    ["unique_id"] = dimension.UniqueId,
                    ["view_id"] = view.Id.Value(),
                    ["view_name"] = view.Name,
                    ["style_name"] = AutoDimensionService.SafeElementName(document.GetElement(dimension.GetTypeId())),
                    ["row_kind"] = status["row_kind"],
                    ["segment_count"] = dimension.NumberOfSegments > 0 ? dimension.NumberOfSegments : 1,
                    ["unchanged"] = unchanged,
                    ["removable"] = unchanged,
                    ["status"] = status["status"],
                    ["record"] = Json.Dumps(Read(dimension), maximumDepth: 128),
                    ["view_state"] = Json.Dumps(ViewState(view), maximumDepth: 128),
                });
            }
        }
        return rows;
    }

    /// <summary>
    /// Duplicate requested ids are rejected. ToDictionary also throws if two review rows share a
    /// dimension id. An empty request skips the transaction and reports zero removed.
    /// </summary>
    public static Dictionary<string, object?> ApplyRemove(Document document, IEnumerable<long> requestedDimensionIds,
        IEnumerable<View>? views = null, IEnumerable<Dictionary<string, object?>>? reviewedRows = null)
    {
        var ids = (requestedDimensionIds ?? Enumerable.Empty<long>()).ToArray();
        if (ids.Distinct().Count() != ids.Length) throw new ArgumentException("A dimension was selected more than once.");
        var rows = (reviewedRows ?? InspectOwned(document, views)).ToDictionary(
            row => Convert.ToInt64(row["dimension_id"], CultureInfo.InvariantCulture));
        // Accepts an id only when its review row is removable, the element at that id has the same
        // UniqueId, it still verifies as unchanged, and its current record and view state equal
        // the reviewed snapshots.
        void Verify(long id)
        {
            if (!rows.TryGetValue(id, out var review) || review["removable"] is not true)
                throw new InvalidOperationException("Only reviewed unchanged rows can be removed.");
            if (document.GetElement(Ids.Create(id)) is Dimension dimension && dimension.UniqueId == (string)review["unique_id"]
                && VerifyCreated(dimension)["unchanged"] is true
                && Json.Dumps(Read(dimension), maximumDepth: 128) == (string)review["record"]
                && Json.Dumps(ViewState((View)document.GetElement(dimension.OwnerViewId)), maximumDepth: 128)
                    == (string)review["view_state"])
                return;
            throw new InvalidOperationException("A reviewed dimension or view changed. Inspect again.");
        }
        // Verification runs before the transaction, again once inside it, and again just before
        // each delete, because deleting an earlier id can change what a later one depends on.
        foreach (var id in ids) Verify(id);
        if (ids.Length > 0)
            Transactions.ExecuteChecked(document, "Remove reviewed algorithm dimensions", () =>
            {
                foreach (var id in ids) Verify(id);
                foreach (var id in ids)
                {
                    Verify(id);
                    var deleted = document.Delete(Ids.Create(id)).Select(Ids.Value).ToArray();
                    // Delete returns every element it removes, so any extra id means dependent
                    // elements went with it, and the method throws.
                    if (deleted.Length != 1 || deleted[0] != id)
                        throw new InvalidOperationException("Revit would also delete dependent elements. Nothing was removed.");
                }
            }, () =>
            {
                // After the transaction, neither the id nor the reviewed UniqueId may resolve to
                // an element.
                foreach (var id in ids)
                {
                    if (document.GetElement(Ids.Create(id)) is not null || document.GetElement((string)rows[id]["unique_id"]) is not null)
                        throw new InvalidOperationException("A removed dimension was retained or replaced.");
                }
                return true;
            });
        return new() { ["success"] = true, ["removed_count"] = ids.Length, ["skipped_count"] = 0,
            ["message"] = $"Removed {ids.Length} reviewed dimensions." };
    }
}
