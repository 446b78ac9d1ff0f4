/*
 * Builds and fills a 1:50 overview copy of a detailed plan view with native dimension chains.
 * Ownership is stored as a JSON payload in an extensible-storage entity on the overview view,
 * naming its source and its own unique id. OverviewRecord reads and checks that payload;
 * OverviewSource and PrepareOverviewTarget use it to map an overview back to its source, or to
 * find or create the single overview for a source. CreateNativeOverviewRows then captures scan
 * sources, plans chains, and creates each dimension only after a digest guard confirms the capture
 * is unchanged, before auditing the result. OverviewAnnotationState turns a view's dimensions into
 * plain values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Veltavex.Tools.Annotation;

public sealed partial class AutoDimensionService
{
    /// <summary>
    /// Returns an existing schema only if its Payload field is string-typed, and throws otherwise.
    /// A missing schema is built only when create is true, so read paths return null instead of
    /// adding a schema to the document.
    /// </summary>
    static Schema OverviewSchema(bool create = false)
    {
        Schema existing = Schema.Lookup(OverviewSchemaId);
        if (existing != null)
        {
            if (existing.GetField("Payload")?.ValueType != typeof(string))
                throw new InvalidOperationException("Overview view ownership schema is incompatible.");
            return existing;
        }
        if (!create) return null;
        SchemaBuilder builder = new SchemaBuilder(OverviewSchemaId);
        builder.SetSchemaName("VeltavexOverviewDimensionViewV1");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField("Payload", typeof(string));
        return builder.Finish();
    }
    /// <summary>
    /// Yields the parsed payload only when the view has a valid entity and the JSON is an object
    /// whose version is the number 1 and whose producer is "overview_scan". Any other case gives
    /// null. A boolean version is rejected before Convert, because true would otherwise convert to
    /// 1.
    /// </summary>
    static Dictionary<string, object> OverviewRecord(View view)
    {
        Schema schema = OverviewSchema();
        if (schema == null) return null;
        using (Entity entity = view.GetEntity(schema))
        {
            if (!entity.IsValid()) return null;
            Dictionary<string, object> result = Json.Parse(entity.Get<string>("Payload"), 128) as Dictionary<string, object>;
            object version;
            object producer;
            if (result == null || !result.TryGetValue("version", out version) || version is bool
                || Convert.ToInt64(version, CultureInfo.InvariantCulture) != 1
                || !result.TryGetValue("producer", out producer) || (string)producer != "overview_scan") return null;
            return result;
        }
    }
    /// <summary>
    /// A view counts as an overview only when its record names that view as the target, so any
    /// other view is its own source. When it is an overview, the recorded source must still resolve
    /// to a view, or the call throws.
    /// </summary>
    static View OverviewSource(Document doc, View view)
    {
        Dictionary<string, object> record = OverviewRecord(view);
        if (record == null || !object.Equals(record["target_uid"], view.UniqueId)) return view;
        return doc.GetElement((string)record["source_uid"]) as View
            ?? throw new InvalidOperationException("The original detailed source view is unavailable.");
    }
    /// <summary>
    /// Orders by element id so that repeated calls list the same dimensions in the same order.
    /// </summary>
    static List<Dimension> OverviewDimensions(Document doc, View view)
    {
        using (FilteredElementCollector collector = new FilteredElementCollector(doc))
            return collector.OfClass(typeof(Dimension)).OfCategory(BuiltInCategory.OST_Dimensions).Cast<Dimension>()
                .Where(dimension => dimension.OwnerViewId == view.Id).OrderBy(dimension => dimension.Id.Value()).ToList();
    }
    /// <summary>
    /// Produces one dictionary per owned dimension, covering identity, type, pin, group,
    /// parameters, line geometry, visibility in this view, stable reference strings, and the text
    /// properties of each label.
    /// </summary>
    static object OverviewAnnotationState(Document doc, View view)
    {
        return OverviewDimensions(doc, view).Select(dimension =>
        {
            using (Curve curve = dimension.Curve)
            {
                object line = null;
                Line dimensionLine = curve as Line;
                if (dimensionLine != null)
                {
                    // Stores the foot of the perpendicular from the model origin onto the line,
                    // plus the unit direction, so the value does not depend on which point of the
                    // line is used. Example: direction (1,0,0) and point (5,2,0) give the foot
                    // (0,2,0).
                    XYZ direction = dimensionLine.Direction.Normalize();
                    XYZ origin = dimensionLine.IsBound ? dimensionLine.GetEndPoint(0) : dimensionLine.Origin;
                    XYZ transverse = origin - direction * origin.DotProduct(direction);
                    line = new object[] { "line", new[] { transverse.X, transverse.Y, transverse.Z }, new[] { direction.X, direction.Y, direction.Z } };
                }
                else if (curve != null) line = new object[] { curve.GetType().FullName, curve.Tessellate().Select(p => new[] { p.X, p.Y, p.Z }).ToArray() };
                using (ReferenceArray native = dimension.References)
                {
                    // A dimension with no segments is read as one label from the dimension itself;
                    // a multi-segment dimension gives one label per segment.
                    IEnumerable<object> labels = dimension.NumberOfSegments <= 0
                        ? (IEnumerable<object>)new object[] { dimension } : dimension.Segments.Cast<object>();
                    return new Dictionary<string, object>
                    {
                        ["uid"] = dimension.UniqueId, ["id"] = dimension.Id.Value(),
                        ["type"] = dimension.GetTypeId().SignedOr(-1), ["pinned"] = dimension.Pinned,
                        ["group"] = dimension.GroupId.SignedValue(), ["parameters"] = DimensionReferences.ParameterState(dimension),
                        ["line"] = line, ["hidden"] = dimension.IsHidden(view), ["has_leader"] = NativeProperty(dimension, "HasLeader"),
                        ["references"] = native.Cast<Reference>().Select(r => r.ConvertToStableRepresentation(doc)).ToArray(),
                        ["labels"] = labels.Select(label => new[] { "Value", "TextPosition", "LeaderEndPosition", "IsLocked",
                            "ValueOverride", "Above", "Below", "Prefix", "Suffix" }.ToDictionary(name => name, name => (object)NativeProperty(label, name))).ToList()
                    };
                }
            }
        }).ToList();
    }
    /// <summary>
    /// Reuses the single plan whose record points to both this source and itself, returning Created
    /// false and zero copied details. Finding two such plans throws. With none found, the call
    /// throws when allowCreate is false, and otherwise duplicates the source with detailing and
    /// stamps ownership on the copy.
    /// </summary>
    static (View View, bool Created, int CopiedDetails) PrepareOverviewTarget(Document doc, View source,
        Dictionary<string, object> settings, bool allowCreate = true)
    {
        List<View> views;
        using (FilteredElementCollector collector = new FilteredElementCollector(doc))
            views = collector.OfClass(typeof(View)).Cast<View>().ToList();
        List<View> owned = new List<View>();
        foreach (ViewPlan plan in views.OfType<ViewPlan>().Where(v => !v.IsTemplate))
        {
            Dictionary<string, object> record = OverviewRecord(plan);
            if (record == null || !object.Equals(record["source_uid"], source.UniqueId)
                || !object.Equals(record["target_uid"], plan.UniqueId)) continue;
            // An owned overview whose scale is not 50 stops the run rather than being adopted or
            // rescaled.
            if (plan.Scale != 50) throw new InvalidOperationException("The owned overview scale changed. Restore 1:50 before rerunning it.");
            owned.Add(plan);
        }
        if (owned.Count > 1) throw new InvalidOperationException("More than one owned overview exists for this source.");
        if (owned.Count == 1) return (owned[0], false, 0);
        if (!allowCreate) throw new InvalidOperationException("No retained overview exists for this source. Create it before reviewing the drawing.");
        // Unique ids of the removable tool-owned dimensions on the source. Copies of these that
        // detailing duplication carries into the overview are hidden below.
        HashSet<string> toolCore = new HashSet<string>(DimensionIdentity.InspectOwned(doc, new[] { source }, null).Where(row => (bool)row["removable"]).Select(row => (string)row["unique_id"]));
        string name = GetString(settings, "overview_view_name", "").Trim();
        // Example: a source named "Ground" gets the default name "Ground – 1:50 Genel", which then
        // becomes "Ground – 1-50 Genel".
        if (name.Length == 0) name = source.Name + " – 1:50 Genel";
        // Every colon is replaced, including any in a name taken from settings.
        name = name.Replace(':', '-');
        // An owned overview would already have been returned, so a view with this name belongs to
        // something else and the call throws instead of renaming.
        if (views.Any(v => v.Name == name)) throw new InvalidOperationException("An existing view has the requested name without matching overview ownership: " + name);
        if (!source.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing)) throw new InvalidOperationException("This plan cannot be duplicated with its architectural annotations.");
        View target = doc.GetElement(source.Duplicate(ViewDuplicateOption.WithDetailing)) as View
            ?? throw new InvalidOperationException("Overview duplication did not create a view.");
        target.Name = name; target.Scale = 50;
        List<ElementId> copiedDetails = new List<ElementId>();
        // A copied dimension is hidden when its recorded state says it was recorded in the source
        // view and its target uid is one of the removable tool dimensions. If any match cannot be
        // hidden, the call throws before anything is hidden.
        foreach (Dimension dimension in OverviewDimensions(doc, target))
        {
            Dictionary<string, object> state = Json.Parse(DimensionIdentity.RecordState(dimension), 128) as Dictionary<string, object>;
            if (state != null && object.Equals(state["view_uid"], source.UniqueId) && toolCore.Contains((string)state["target_uid"]))
            {
                if (!dimension.CanBeHidden(target)) throw new InvalidOperationException("A copied detailed tool dimension cannot be hidden in the overview.");
                copiedDetails.Add(dimension.Id);
            }
        }
        if (copiedDetails.Count > 0) target.HideElements(copiedDetails);
        // OverviewRecord checks version and producer; the scale is written here but not read back
        // there.
        Dictionary<string, object> data = new Dictionary<string, object> {
            ["version"] = 1, ["producer"] = "overview_scan",
            ["target_uid"] = target.UniqueId, ["source_uid"] = source.UniqueId, ["scale"] = 50 };
        // Passing true lets the first overview in a document create the schema.
        using (Entity entity = new Entity(OverviewSchema(true)))
        {
            entity.Set("Payload", Json.Dumps(data, null, 128)); target.SetEntity(entity);
        }
        // Regenerates, then confirms that the scale, the hidden copies, and a record that
        // serialises to exactly the written JSON all survived.
        doc.Regenerate();
        if (target.Scale != 50 || copiedDetails.Any(id => !doc.GetElement(id).IsHidden(target))
            || Json.Dumps(OverviewRecord(target), null, 128) != Json.Dumps(data, null, 128))
            throw new InvalidOperationException("Overview ownership, scale or copied-detail visibility was not retained.");
        return (target, true, copiedDetails.Count);
    }
    /// <summary>
    /// Returns the number of dimensions created here, including opening rows. Adds overviewGuard to
    /// guards so the caller can recheck the capture later. Also appends to created, issues and
    /// audits.
    /// </summary>
    int CreateNativeOverviewRows(View target, List<Wall> walls, Dictionary<string, object> settings,
        DimensionType style, List<Dictionary<string, object>> created, List<Dictionary<string, object>> issues,
        List<Action> guards, List<Dictionary<string, object>> audits, bool preview, bool auditOnly)
    {
        // A pre-write scene is captured only in audit-only runs and is handed to the audit at the
        // end.
        NativeDrawingScene before = auditOnly ? CaptureNativeDrawing(_doc, target, null, false) : null;
        OverviewCapture capture = CaptureOverviewSources(_doc, target, walls, settings);
        string retained = OverviewDigest(capture.Snapshot);
        Action overviewGuard = () => { if (retained != OverviewDigest(capture.Snapshot)) throw new InvalidOperationException("An overview source or the wall scan changed; dimensions were not written."); };
        guards.Add(overviewGuard);
        // Each chain event measures to the native reference bound to it at capture.
        Reference ResolveObservedReference(NativeDrawingScene scene, Dictionary<string, object> observed) =>
            capture.Bindings.TryGetValue((string)observed["id"], out Reference bound) ? bound
                : throw new InvalidOperationException("An overview event has no bound native reference.");
        // Maps a coordinate along the axis and a station across it into model space at the view
        // origin's elevation.
        XYZ Point(double value, XYZ along, XYZ across, double at) => along * value + across * at + new XYZ(0, 0, target.Origin.Z);
        string direction = GetString(settings, "direction_mode", "all");
        // The step setting is in millimetres and is converted at 304.8 mm per foot; the default of
        // 1000 gives about 3.28 ft.
        double stepFeet = Convert.ToDouble(GetString(settings, "overview_scan_step", "1000"), CultureInfo.InvariantCulture) / 304.8;
        // "vertical" passes 0 as the first limit and "horizontal" passes 0 as the second; "all" or
        // any other value keeps 4 and 6.
        Dictionary<string, object> plan = OverviewDimensionRules.PlanOverviewScans(capture.Plain, stepFeet,
            direction == "vertical" ? 0 : 4, direction == "horizontal" ? 0 : 6);
        // Events are keyed by id with ordinal comparison; a repeated id makes ToDictionary throw.
        Dictionary<string, Dictionary<string, object>> events = ((List<Dictionary<string, object>>)capture.Plain["events"])
            .ToDictionary(row => (string)row["id"], StringComparer.Ordinal);
        DimensionLayoutIndex index = CollectExistingDimensionSignatures(_doc, target, style);
        int rows = 0; HashSet<string> covered = new HashSet<string>(StringComparer.Ordinal);
        List<Dictionary<string, object>> openingObligations = new List<Dictionary<string, object>>();
        HashSet<long> offeredOpenings = new HashSet<long>();
        // Opening rows are created first, filling openingObligations and offeredOpenings, which
        // the issue filter below consults.
        rows += CreateOverviewOpeningRows(target, walls, settings, style, index, created, issues, openingObligations, offeredOpenings);
        // Collects events bound to a concrete opening, meaning an opening kind other than "none"
        // and a long opening id.
        HashSet<string> resolvedOpeningEvents = new HashSet<string>(events.Values.Where(item =>
            item.TryGetValue("opening_kind", out object kind) && (kind as string) != "none"
            && item.TryGetValue("opening_id", out object id) && id is long)
            .Select(item => (string)item["id"]));
        // Capture and plan issues are reported unless their event resolved to an opening or their
        // host is an opening already offered. The filter also drops any issue without a host_id.
        foreach (Dictionary<string, object> issue in capture.Issues.Concat(DrawingRows(plan["issues"]))
            .Where(row => !resolvedOpeningEvents.Contains(row.TryGetValue("event_id", out object issueEvent) ? issueEvent as string : null)
                && row.TryGetValue("host_id", out object host)
                && !offeredOpenings.Contains(Convert.ToInt64(host, CultureInfo.InvariantCulture))))
            issues.Add(new Dictionary<string, object>{["view_name"] = target.Name,
                ["category"] = "Overview source review", ["element_id_text"] = Convert.ToString(
                    issue.TryGetValue("host_id", out object host) ? host : "", CultureInfo.InvariantCulture),
                ["reason"] = GetString(issue, "reason", GetString(issue, "message", "Unverified overview requirement."))});
        foreach (Dictionary<string, object> selected in DrawingRows(plan["selected"]))
        {
            List<string> eventIds = ((IEnumerable<object>)selected["event_ids"]).Cast<string>().ToList();
            List<Dictionary<string, object>> chain = eventIds.Select(id => events[id]).ToList();
            List<string> referenceKeys = chain.Select(e => (string)e["reference_key"]).ToList();
            List<double> values = chain.Select(e => Convert.ToDouble(e["coordinate_ft"], CultureInfo.InvariantCulture)).ToList();
            // A chain needs at least two references with distinct keys and coordinates that rise
            // by more than the tolerance. Example: coordinates 0, 2, 2 fail at the repeated 2.
            if (chain.Count < 2 || referenceKeys.Distinct().Count() != referenceKeys.Count || values.Skip(1).Where((v, i) => !(v > values[i] + DrawingTolerance.Feet)).Any())
                throw new InvalidOperationException("Overview chain has repeated, coincident or nonmonotonic native references.");
            // The traverse station falls back to station_ft when the plan gives none.
            double traverse = Convert.ToDouble(selected.TryGetValue("traverse_station_ft", out object value) ? value : selected["station_ft"], CultureInfo.InvariantCulture);
            // Every reference in the chain must have a scan interval that holds the traverse
            // station within tolerance, so the dimension line only crosses elements seen at that
            // station.
            foreach (Dictionary<string, object> link in chain)
                if (!((double[][])link["scan_intervals_ft"]).Any(item => item[0] - DrawingTolerance.Feet <= traverse && traverse <= item[1] + DrawingTolerance.Feet))
                    throw new InvalidOperationException("Overview traverse left original finite visible support.");
            // For a view_x chain, values run along the view's right direction and the station runs
            // along up; any other axis name swaps them.
            XYZ axis = (string)selected["axis_name"] == "view_x" ? target.RightDirection : target.UpDirection;
            XYZ transverse = (string)selected["axis_name"] == "view_x" ? target.UpDirection : target.RightDirection;
            // The baseline station places the dimension line and can differ from the traverse
            // station checked above.
            double station = Convert.ToDouble(selected.TryGetValue("baseline_station_ft", out object baseline)
                ? baseline : selected["station_ft"], CultureInfo.InvariantCulture);
            Line line = Line.CreateBound(Point(values[0], axis, transverse, station), Point(values[values.Count-1], axis, transverse, station));
            try
            {
                // Rechecks the capture digest before every write, so a changed source stops the
                // run before that dimension is made.
                overviewGuard();
                List<(Reference Reference, double Station)> stations = eventIds.Select((id, i) =>
                    (ResolveObservedReference(before, events[id]), values[i])).ToList();
                string kind = GetString(selected, "row_kind", "overview_chain");
                bool changed;
                int mutations;
                Dimension dimension = TryCreateLinearDimensionRow(_doc, target, line, axis, transverse,
                    0, target.Origin.Z, stations, style, kind, index, true, out changed, out mutations);
                // Tags the newest entry in index.Requirements with this chain's coverage ids,
                // whether or not a dimension was created.
                index.Requirements.Last()["obligation_ids"] = DrawingStrings(selected["coverage_ids"]);
                if (dimension != null)
                {
                    Dictionary<string, object> row = BuildCreatedRowSummary(target, dimension, kind,
                        Convert.ToString(chain[0]["owner_id"], CultureInfo.InvariantCulture));
                    row["overview_role"] = "view_visible_alignment"; row["covered_hosts"] =
                        chain.Select(e => e["owner_id"]).Distinct().ToList();
                    row["target_section_verified"] = false;
                    created.Add(row); rows++;
                }
                // Coverage ids count only when a dimension was actually made, so failed chains
                // leave their requirements uncovered.
                if (dimension != null) foreach (string requirement in ((IEnumerable<object>)selected["coverage_ids"]).Cast<string>()) covered.Add(requirement);
            } finally { line.Dispose(); }
        }
        // A final digest check runs before any requirements are recorded.
        overviewGuard();
        // Keeps only the semantic requirements a created row covers, copying each row so the
        // plan's own dictionaries are not changed, then adds the opening obligations.
        List<Dictionary<string, object>> scan = DrawingRows(plan["semantic_requirements"])
            .Where(row => covered.Contains((string)row["id"]))
            .Select(row => new Dictionary<string, object>(row)).ToList(); scan.AddRange(openingObligations);
        index.SemanticRequirements.AddRange(scan);
        // Selects chain and overall rows from the whole created list, including rows added before
        // this call.
        List<long> rowIds = created.Where(row => DeclaredSemanticRows.Contains((string)row["kind"]))
            .Select(row => Convert.ToInt64(row["dimension_id"], CultureInfo.InvariantCulture)).ToList();
        if (!auditOnly && rowIds.Count > 0)
        {
            // Text collisions are resolved only when writing; fingerprints are then refreshed so
            // they match the moved text.
            ResolveNativeTextCollisions(_doc, target, rowIds, false, 3, false, 3);
            foreach (long rowId in rowIds) DimensionIdentity.RefreshFingerprint((Dimension)_doc.GetElement(Ids.Create(rowId)));
        }
        // The preview flag reaches the audit only for non-audit runs.
        Dictionary<string, object> audit = AuditNativePreparedDrawing(target, index, walls, settings, issues, preview && !auditOnly, before, true);
        // Sorted ordinally so the audit lists ids in a stable order.
        audit["native_covered_requirement_ids"] = covered.OrderBy(id => id, StringComparer.Ordinal).ToList();
        audit["target_section_verified"] = false; audit["exterior_classification_verified"] = false;
        audits.Add(audit); return rows;
    }
    // Row kinds the overview plan declares as semantic rows.
    static readonly HashSet<string> DeclaredSemanticRows = new(StringComparer.Ordinal) { "overview_chain", "overview_overall" };
    /// <summary>
    /// A value that is not enumerable gives an empty list; an element that is not a dictionary
    /// makes Cast throw.
    /// </summary>
    static List<Dictionary<string, object>> DrawingRows(object value)
    {
        IEnumerable values = value as IEnumerable;
        return values == null ? new List<Dictionary<string, object>>() : values.Cast<Dictionary<string, object>>().ToList();
    }
    /// <summary>
    /// A lone string is treated as no list rather than split into characters; each item is
    /// converted with the invariant culture.
    /// </summary>
    static List<string> DrawingStrings(object value)
    {
        IEnumerable values = value as IEnumerable;
        return values == null || value is string ? new List<string>() : values.Cast<object>().Select(item => Convert.ToString(item, CultureInfo.InvariantCulture) ?? "").ToList();
    }
}
