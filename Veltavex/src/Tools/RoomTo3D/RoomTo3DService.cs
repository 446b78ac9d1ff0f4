/*
 * Turns Revit rooms into 3D room shapes and checks every step of that against the room's phase and
 * design option. GetRoomContext and PrepareContexts capture each room's document, phase and option
 * before any transaction. ValidateContext re-resolves that context, ApplyRoomContext checks a
 * newly created element against it, and ConfigureReviewContext uses it to set the review view's
 * phase. Room boundaries become horizontal CurveLoops, which are moved to a local origin and
 * extruded into a Generic Model extrusion or a Mass free-form inside a family document. Other
 * helpers create and fill text parameters with room metadata, align placed instances to level
 * elevation, find .rft templates, list existing generated shapes, colour placed items by
 * department, and export CSV, Excel or HTML reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
namespace Veltavex.Tools.RoomTo3D;

public static partial class RoomTo3DService
{
    /// <summary>
    /// Default template file names for the two supported kinds of shape. CreateFamilyGeometry
    /// separately rejects a family document whose category does not match the kind chosen.
    /// </summary>
    public const string DefaultGenericRftFilename = "Metric Generic Model.rft";
    public const string DefaultMassRftFilename = "Metric Mass.rft";
    public const string ReviewViewName = "3d_RoomShapes";

    /// <summary>
    /// Maps each family parameter name to the metadata key used in the dictionaries built by
    /// ReadRoomData and ReadExtendedRoomData. The second EnsureRoomParameters overload and
    /// WriteRoomData both filter this table by the same key set. A parameter is therefore written
    /// only if the matching flag was also on when the family parameters were created. For example,
    /// includeArea adds the key "area", which selects the area row and reads data["area"].
    /// </summary>
    public static readonly (string Parameter, string Metadata)[] ExtendedRoomParameters =
    {
        ("GARBEMEX_Roombook_Room_Name", "name"),
        ("GARBEMEX_Roombook_Room_Number", "number"),
        ("GARBEMEX_Roombook_Room_Department", "department"),
        ("GARBEMEX_Roombook_Room_Level", "level"),
        ("GARBEMEX_Roombook_Room_Area", "area"),
        ("GARBEMEX_Roombook_Room_Volume", "volume")
    };

    /// <summary>
    /// Returns the element's design option as (id, unique id, name). Callers compare both id and
    /// unique id against a captured context, so a main-model element must match exactly the (-1,
    /// null) pair produced here.
    /// </summary>
    private static (long OptionId, string OptionUid, string OptionName) ReadOption(Element element)
    {
        var option = element.DesignOption;
        // ARC-03: no design option -> main-model sentinel.
        if (option == null) return (-1L, null, "Main Model");
        // ARC-36: present-but-invalid deleted option is excluded and must not
        // silently become MainModel.
        if (!option.IsValidObject)
        {
            throw new Room3DContextError(
                "An element design option is no longer available");
        }
        // Ids.Value turns the option's ElementId into the long that is stored in contexts and
        // compared later. A null option name shows as a fixed label; it is never used for
        // matching.
        return (Ids.Value(option.Id), option.UniqueId,
            option.Name ?? "Design Option");
    }
    /// <summary>
    /// Reads the room's own phase parameter and never falls back to the view's phase. A missing
    /// parameter, a parameter that does not store an ElementId, or a failed conversion all raise
    /// Room3DContextError, so callers only ever see a phase id or that error.
    /// </summary>
    private static long ReadPhaseId(Element room)
    {
        var parameter = room.get_Parameter(BuiltInParameter.ROOM_PHASE_ID);
        if (parameter == null || parameter.StorageType != StorageType.ElementId)
            throw new Room3DContextError(
                "Room Phase Id is unavailable; no phase may be inferred from the active view");
        try { return Ids.Value(parameter.AsElementId()); }
        catch (Exception) { throw new Room3DContextError("Room does not have a valid Phase Id"); }
    }
    /// <summary>
    /// Only open project documents pass. Family documents are rejected here, even though the
    /// family-editing helpers further down need exactly those.
    /// </summary>
    private static void RequireValidDocument(Document document)
    {
        if (document == null || !document.IsValidObject || document.IsFamilyDocument)
            throw new Room3DContextError("An open project document is required");
    }

    /// <summary>
    /// Builds the immutable context for one room: document, room, resolved Phase, and the option
    /// id, unique id and name. Each failure raises Room3DContextError, so a returned context always
    /// holds a phase that resolved in this document.
    /// </summary>
    public static Room3DModelContext GetRoomContext(Document document, Element room)
    {
        RequireValidDocument(document);
        // A reference match or an Equals match both count as the same document. A room from a
        // linked or other open document fails here before its phase is read.
        if (room == null || !room.IsValidObject || (!ReferenceEquals(room.Document, document) && !room.Document.Equals(document)))
            throw new Room3DContextError("Room context requires a valid room from this exact document");
        var phaseId = ReadPhaseId(room);
        // The cast yields null when the id resolves to an element that is not a Phase, so that
        // case gets the same error as an id that resolves to nothing.
        var phase = document.GetElement(Ids.Create(phaseId)) as Phase;
        if (phase == null)
            throw new Room3DContextError("Room Phase Id does not resolve to a phase in this document");
        var option = ReadOption(room);
        return new Room3DModelContext(
            document, room, phase, option.OptionId, option.OptionUid, option.OptionName);
    }
    /// <summary>ARC-02: re-resolve EVERY captured immutable field (element id,
    /// unique id, phase id + phase uid, option id + option uid) so element-id
    /// reuse between capture and commit cannot produce a successful
    /// wrong-room/phase/option placement from a same-name-or-id substitute.</summary>
    public static Element ValidateContext(Document document, Room3DModelContext context)
    {
        // Used before creation (through CreationEligibility) and is the only way the room is read
        // back from a stored context. On success it returns the live room element.
        RequireValidDocument(document);
        if (context == null || (!ReferenceEquals(context.Document, document) && !context.Document.Equals(document)))
            throw new Room3DContextError("Room context belongs to a different document");
        // The room is looked up by its unique id, not its element id, so a reused element id
        // cannot bring back a different room.
        var room = document.GetElement(context.RoomUid);
        if (room == null || !room.IsValidObject)
            throw new Room3DContextError("The source room is no longer available");
        var phase = document.GetElement(Ids.Create(context.PhaseId)) as Phase;
        // The phase must match on both id and unique id. A phase that was deleted and replaced
        // with the same id fails the unique id check.
        if (phase == null || phase.UniqueId != context.PhaseUid)
            throw new Room3DContextError("The source room phase changed; reload room data");
        var option = ReadOption(room);
        var roomPhaseId = ReadPhaseId(room);
        // Compares the room's current phase and option with the captured values. This catches a
        // room that was moved to another phase or option after capture, even when room and phase
        // still resolve.
        if (roomPhaseId != context.PhaseId || option.OptionId != context.OptionId
            || option.OptionUid != context.OptionUid)
            throw new Room3DContextError(
                "The source room phase or design option changed; reload room data");
        return room;
    }
    /// <summary>ARC-02/ARC-03: a finish may only be created in the option that
    /// owns the source room, no matter which option is merely visually
    /// active. Creation in ANY OTHER active option is rejected (no post-
    /// create reassignment is ever attempted).</summary>
    public static (bool Eligible, string Code, string Message) CreationEligibility(
        Document document, Room3DModelContext context)
    {
        // A stale context throws from ValidateContext instead of returning a code. Only a
        // read-only document and an option mismatch come back as (false, code, message).
        ValidateContext(document, context);
        // For the main model the active option id is InvalidElementId, whose value is -1. That
        // equals the main-model sentinel from ReadOption. Example: a main-model room (OptionId -1)
        // with Main Model active is eligible, while a room in option 12345 with Main Model active
        // gets "active_option_mismatch".
        var activeId = DesignOption.GetActiveDesignOptionId(document);
        var active = activeId != null ? activeId.Value : -1L;
        // Read-only is checked before the option, so a read-only document always reports
        // "read_only", even when the options also differ.
        if (document.IsReadOnly)
            return (false, "read_only", "The project is read-only");
        if (active != context.OptionId)
            return (false, "active_option_mismatch",
                "Activate the room design option before creating finishes; main-model rooms require Main Model");
        return (true, "eligible", "Room design option matches the active editing context");
    }
    /// <summary>
    /// Turns an ineligible result into a Room3DContextError that carries the eligibility message,
    /// so callers that must not continue get an exception instead of a tuple.
    /// </summary>
    public static void RequireCreationContext(Document document, Room3DModelContext context)
    {
        var eligibility = CreationEligibility(document, context);
        if (!eligibility.Eligible) throw new Room3DContextError(eligibility.Message);
    }

    /// <summary>ARC-02: prepares every selected room's exact immutable phase/
    /// option context and verifies active-editing eligibility BEFORE any
    /// transaction -- a mixed-option selection (or a room whose option is
    /// inactive at creation time) is rejected outright rather than creating
    /// one room and then failing, or silently re-homing, the next.</summary>
    public static List<Room3DModelContext> PrepareContexts(
        Document document, IEnumerable<Room> rooms)
    {
        // Each room is captured and checked for eligibility in turn. The first failing room
        // throws, so the caller gets either a context for every room or none. An empty sequence
        // returns an empty list.
        var prepared = new List<Room3DModelContext>();
        foreach (var room in rooms)
        {
            var context = GetRoomContext(document, room);
            RequireCreationContext(document, context);
            prepared.Add(context);
        }
        return prepared;
    }

    /// <summary>ARC-02: verifies that a new finish was created in the source
    /// room's design option, assigns the source room's creation phase, and
    /// then verifies creation phase, absent demolition phase, and retained
    /// option. No post-create design-option reassignment is attempted.</summary>
    public static void ApplyRoomContext(
        Document document, Element instance, Room3DModelContext context)
    {
        // Runs after the finish element exists, inside the caller's transaction, because it sets
        // CreatedPhaseId and regenerates. The context is checked for eligibility again first, so
        // an option switch between PrepareContexts and this call is caught.
        RequireCreationContext(document, context);
        if (instance == null || !instance.IsValidObject
            || (!ReferenceEquals(instance.Document, document) && !instance.Document.Equals(document)))
            throw new Room3DContextError("New finish must belong to the source room document");
        // The option the instance was created in must already match. Only the phase is written by
        // this method; the option is only compared.
        var created = ReadOption(instance);
        if (created.OptionId != context.OptionId || created.OptionUid != context.OptionUid)
            throw new Room3DContextError(
                "New finish was created in a different design option; no reassignment is attempted");
        var phaseId = Ids.Create(context.PhaseId);
        // HasPhases is false for elements without phase properties, and IsPhaseCreatedValid
        // rejects a creation phase that Revit will not accept for this element. Either case stops
        // before any write.
        if (!instance.HasPhases() || !instance.IsPhaseCreatedValid(phaseId))
            throw new Room3DContextError("The new finish does not allow the source room creation phase");
        // A demolition id value of -1 means no demolition phase. Any other value is rejected both
        // before and after the phase is assigned.
        if (instance.DemolishedPhaseId.Value != -1L)
            throw new Room3DContextError("New finish unexpectedly has a demolition phase");

        instance.CreatedPhaseId = phaseId;
        // Regenerating before the read-back makes the checks below see the state after the write,
        // not a cached value.
        document.Regenerate();
        var applied = ReadOption(instance);
        // All four properties are checked again after the write. If assigning the phase changed
        // the option or added a demolition phase, the call fails instead of leaving the element in
        // the wrong context.
        if (Ids.Value(instance.CreatedPhaseId) != context.PhaseId
            || instance.DemolishedPhaseId.Value != -1L
            || applied.OptionId != context.OptionId || applied.OptionUid != context.OptionUid)
            throw new Room3DContextError(
                "New finish did not retain the requested room phase and design option");
    }

    /// <summary>ARC-03/ARC-08/ARC-36: the review view is ONLY retargeted to a
    /// phase everyone agrees on -- no silent "first input wins" when phases
    /// conflict, and no action at all for an empty/main-model success that
    /// has nothing agreed to apply. Returns whether the review view is set
    /// safely; an invalid/unsupported view time never becomes a safe
    /// "current view" (callers only invoke Show/Activate after success).</summary>
    public static bool ConfigureReviewContext(Document document, View view,
        IReadOnlyList<Room3DModelContext> contexts)
    {
        // Returns false and leaves the view untouched when there are no contexts or their phases
        // differ. Example: phase ids [5, 5, 7] give two distinct values, so false; [5, 5] set the
        // view phase to 5 and return true.
        if (contexts == null || contexts.Count == 0) return false;
        var phases = contexts.Select(c => c.PhaseId).Distinct().ToList();
        if (phases.Count != 1) return false; // ARC-03: conflicting phases, keep default phase silently.

        // Unlike the context checks, problems with the view raise ArgumentException, so callers
        // can tell a bad view from a stale room.
        var phaseParameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
        if (phaseParameter == null || phaseParameter.IsReadOnly)
            throw new ArgumentException("The room-shape review view has no writable phase parameter");
        var phaseId = Ids.Create(phases[0]);
        if (!phaseParameter.Set(phaseId))
            throw new ArgumentException("Revit rejected the room-shape review view phase");
        // With a null document the regeneration is skipped, but the value is still read back and
        // compared with the requested phase id.
        document?.Regenerate();
        if (Ids.Value(phaseParameter.AsElementId()) != phases[0])
            throw new ArgumentException(
                "The room-shape review view did not retain the room phase");
        return true;
    }

    /// <summary>
    /// Builds one CurveLoop per boundary list and rejects the whole room on the first bad loop, so
    /// a result is either complete or an exception. Curves shorter than shortCurveTolerance fail
    /// the room instead of being dropped.
    /// </summary>
    public static IList<CurveLoop> BuildFloorProfile(
        IList<IList<BoundarySegment>> boundaries, double shortCurveTolerance)
    {
        if (boundaries == null || boundaries.Count == 0)
            throw new ArgumentException("Room has no boundary loops");
        var loops = new List<CurveLoop>();
        foreach (var boundary in boundaries)
        {
            if (boundary == null || boundary.Count == 0)
                throw new ArgumentException("Room has an empty boundary loop");
            var loop = new CurveLoop();
            foreach (var segment in boundary)
            {
                var curve = segment?.GetCurve();
                if (curve == null || !curve.IsBound ||
                    curve.Length < shortCurveTolerance)
                    throw new ArgumentException(
                        "Room boundary contains an unbound or too-short curve");
                loop.Append(curve);
            }
            // Closure and planarity are tested before the plane is asked for, because GetPlane is
            // only called once HasPlane has returned true.
            if (loop.IsOpen())
                throw new ArgumentException("Room boundary loop is open");
            if (!loop.HasPlane())
                throw new ArgumentException("Room boundary loop is not planar");
            var plane = loop.GetPlane();
            try
            {
                // The normal's Z must be within 1e-9 of ±1, so loops facing up or down both count
                // as horizontal. The plane is disposed in the finally block even when this check
                // throws.
                if (Math.Abs(Math.Abs(plane.Normal.Z) - 1.0) > 1.0e-9)
                    throw new ArgumentException(
                        "Floor boundary must be horizontal");
                loops.Add(loop);
            }
            finally
            {
                plane?.Dispose();
            }
        }
        // The loops must then pass, as one set, the shared horizontal-boundary check with the
        // 0.999 argument. A failure there rejects the profile even when every loop passed on its
        // own.
        if (!Veltavex.Shared.Revit.BoundaryValidation.IsValidHorizontalBoundary(loops, 0.999))
            throw new ArgumentException(
                "Room boundary loops do not form a valid horizontal floor profile");
        return loops;
    }

    public static IList<CurveLoop> GetRoomBoundaryCurves(
        SpatialElement roomElement, double shortCurveTolerance)
    {
        // Uses default boundary options and disposes them after the segments are read.
        // ExtractRoomBoundarySolid sets the Finish boundary location itself instead.
        using (var boundaryOptions = new SpatialElementBoundaryOptions())
            return BuildFloorProfile(
                roomElement.GetBoundarySegments(boundaryOptions),
                shortCurveTolerance);
    }

    /// <summary>
    /// Gives points that are only used to find a profile's minimum corner; the curves themselves
    /// are not changed. The endpoint fallback makes sure every bound curve adds at least two
    /// points.
    /// </summary>
    private static IEnumerable<XYZ> SampleCurvePoints(Curve curve)
    {
        // Use the tessellated points; fall back to the curve endpoints when
        // tessellation returns nothing.
        var tessellated = curve.Tessellate();
        if (tessellated != null && tessellated.Count > 0) return tessellated;
        return new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) };
    }

    /// <summary>
    /// Moves the profile so that its minimum sampled corner sits at (0, 0, 0) and returns that
    /// corner as the origin. Example: points with X from 10 to 20, Y from 5 to 8 and Z of 3 give
    /// origin (10, 5, 3) and a loop spanning X 0..10, Y 0..3, Z 0. For arcs the corner comes from
    /// tessellation points, so it is approximate.
    /// </summary>
    public static (List<CurveLoop> Profile, (double X, double Y, double Z) Origin)
        TranslateProfile(IList<CurveLoop> profile)
    {
        if (profile == null || profile.Count == 0)
            throw new ArgumentException("Room has no valid boundary loops");
        var points = new List<XYZ>();
        foreach (var loop in profile)
        {
            // Null or open loops are rejected again here because this method is public and may get
            // a profile that did not come from BuildFloorProfile.
            if (loop == null || loop.IsOpen()) throw new ArgumentException("Room boundary loop is empty or open");
            int curveCount = 0;
            foreach (var curve in loop)
            {
                if (curve == null || !curve.IsBound)
                    throw new ArgumentException("Room boundary curve is unbound");
                points.AddRange(SampleCurvePoints(curve));
                curveCount++;
            }
            if (curveCount == 0)
                throw new ArgumentException("Room boundary loop is empty or open");
        }
        if (points.Count == 0) throw new ArgumentException("Room boundary contains no coordinates");
        double minX = points.Min(p => p.X), minY = points.Min(p => p.Y), minZ = points.Min(p => p.Z);
        var origin = (minX, minY, minZ);
        // The translation is the negated origin. Every curve is copied with CreateTransformed, so
        // the caller's loops stay unchanged and the returned loops are new objects.
        using (Transform moveOrigin = Transform.CreateTranslation(new XYZ(-minX, -minY, -minZ)))
        {
            // The sampled points are only bounds; DirectShape/Extrusion receive
            // the exact original Revit CurveLoop geometry at the translated origin.
            var translated = new List<CurveLoop>(profile.Count);
            foreach (var loop in profile)
            {
                var translatedLoop = new CurveLoop();
                foreach (var curve in loop) translatedLoop.Append(curve.CreateTransformed(moveOrigin));
                if (translatedLoop.IsOpen())
                    throw new ArgumentException("Translated room boundary loop is open");
                translated.Add(translatedLoop);
            }
            return (translated, origin);
        }
    }

    /// <summary>
    /// Copies CurveLoops into the CurveArrArray form that FamilyCreate.NewExtrusion takes. An empty
    /// loop or an empty profile throws instead of passing empty arrays to Revit.
    /// </summary>
    public static CurveArrArray ToCurveArrArray(IEnumerable<CurveLoop> profile)
    {
        var arrays = new CurveArrArray();
        foreach (var loop in profile)
        {
            var array = new CurveArray();
            foreach (var curve in loop) array.Append(curve);
            if (array.IsEmpty) throw new ArgumentException("Room boundary loop has no curves");
            arrays.Append(array);
        }
        if (arrays.IsEmpty) throw new ArgumentException("Room boundary profile has no loops");
        return arrays;
    }

    /// <summary>
    /// Extrudes the profile along +Z from its own plane by the height that PositiveHeight returns.
    /// A null or zero-volume result throws, so callers never get an empty solid.
    /// </summary>
    public static Solid SolidGeometry(IList<CurveLoop> profile, double height)
    {
        double safeHeight = RoomTo3DRules.PositiveHeight(height, "Room shape height");
        var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
            profile, XYZ.BasisZ, safeHeight);
        if (solid == null || solid.Volume <= 0)
            throw new InvalidOperationException(
                "Revit did not create a valid solid for the room profile");
        return solid;
    }

    /// <summary>
    /// Makes the shape inside a family document, which must be in a transaction opened by the
    /// caller. A Generic Model gets a solid extrusion on a new sketch plane, and a Mass gets a
    /// free-form element made from an extruded solid. The family's category must match the kind
    /// chosen, so a Mass template cannot be used for a Generic Model and the reverse.
    /// </summary>
    public static GenericForm CreateFamilyGeometry(
        Document familyDocument, IList<CurveLoop> profile, double height, bool genericModel)
    {
        double safeHeight = RoomTo3DRules.PositiveHeight(height, "Room shape height");
        // The built-in category enum is cast to long so it can be compared with the signed id
        // value of the family's category.
        var targetCategory = genericModel
            ? (long)BuiltInCategory.OST_GenericModel
            : (long)BuiltInCategory.OST_Mass;
        if (familyDocument.OwnerFamily?.FamilyCategory == null ||
            Ids.SignedValue(familyDocument.OwnerFamily.FamilyCategory.Id) != targetCategory)
            throw new ArgumentException(
                "Selected template does not match the chosen room-shape category");
        if (genericModel)
        {
            // A Generic Model extrusion profile is on a host sketch plane and is
            // therefore local to that plane. Keep the profile in family-local XY;
            // the placed instance location provides the room-origin transform.
            using (var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero))
            {
                var sketchPlane = SketchPlane.Create(familyDocument, plane);
                if (sketchPlane == null)
                    throw new InvalidOperationException("Could not create family sketch plane");
                using (var arrays = ToCurveArrArray(profile))
                {
                    // true = solid extrusion.
                    var extrusion = familyDocument.FamilyCreate.NewExtrusion(true, arrays, sketchPlane, safeHeight);
                    if (extrusion == null)
                        throw new InvalidOperationException("Revit did not create the Generic Model extrusion");
                    return extrusion;
                }
            }
        }
        else
        {
            // The temporary solid is disposed once FreeFormElement.Create has returned, so the
            // free-form element does not rely on it.
            using (var solid = SolidGeometry(profile, safeHeight))
            {
                var freeForm = FreeFormElement.Create(familyDocument, solid);
                if (freeForm == null) throw new InvalidOperationException("Revit did not create the Mass solid");
                return freeForm;
            }
        }
    }

    /// <summary>Formats the default height in the project's display length
    /// unit for the dialog text.</summary>
    public static string DefaultHeightText(Document document, double defaultMm = 2700.0)
    {
        // Converts defaultMm to internal units and then to the project's display length unit,
        // rounded to four decimals with midpoints away from zero. An invalid document, or any
        // failure in conversion or formatting, returns the fixed text "2700".
        if (document == null || !document.IsValidObject) return "2700";
        try
        {
            var units = Veltavex.Shared.Revit.Units.GetActiveProjectDisplayUnitsForgeTypeIdForLength(document);
            var internalDefault = Veltavex.Shared.Revit.Units.MillimetersToInternal(defaultMm);
            return Veltavex.Shared.Revit.Units.FormatFiniteNumber(
                Math.Round(Veltavex.Shared.Revit.Units.ConvertFromInternalUnits(internalDefault, units), 4,
                    MidpointRounding.AwayFromZero));
        }
        catch { return "2700"; }
    }

    /// <summary>
    /// Makes sure every name in RoomTo3DRules.RoomParameters exists as a text instance parameter in
    /// the family and returns them keyed by name. A missing parameter is added under Identity Data,
    /// and an existing one is reused only if it is an instance text parameter; otherwise this
    /// throws. These edits need an open transaction in the family document.
    /// </summary>
    public static Dictionary<string, FamilyParameter> EnsureRoomParameters(Document familyDocument)
    {
        if (familyDocument == null || !familyDocument.IsFamilyDocument)
            throw new ArgumentException("A family document is required for room-shape parameters");
        var manager = familyDocument.FamilyManager;
        if (manager == null) throw new InvalidOperationException("Family document has no FamilyManager");
        // If the family has no current type, a type named "Default" is created first, so the
        // family has a type before any parameters are added.
        if (manager.CurrentType == null) manager.NewType("Default");
        var result = new Dictionary<string, FamilyParameter>(StringComparer.Ordinal);
        foreach (var item in RoomTo3DRules.RoomParameters)
        {
            var name = item.Item1;
            var parameter = manager.get_Parameter(name);
            if (parameter == null)
                parameter = manager.AddParameter(name, GroupTypeId.IdentityData, SpecTypeId.String.Text, true);
            if (parameter == null || !parameter.IsInstance)
                throw new InvalidOperationException(
                    "Room-shape family parameter '" + name + "' is not an instance parameter");
            if (parameter.StorageType != StorageType.String)
                throw new InvalidOperationException(
                    "Room-shape family parameter '" + name + "' is not a text parameter");
            result[name] = parameter;
        }
        return result;
    }

    /// <summary>Optional field selection: only selected metadata receives an
    /// instance parameter.</summary>
    public static Dictionary<string, FamilyParameter> EnsureRoomParameters(Document familyDocument,
        bool includeName, bool includeNumber, bool includeDepartment,
        bool includeLevel, bool includeArea, bool includeVolume)
    {
        // Works like the overload above but filters ExtendedRoomParameters by the metadata keys
        // whose flags are true. Example: only includeArea true adds or checks the area parameter
        // alone, and the result has one entry. All flags false returns an empty dictionary without
        // touching any parameter, though a missing type is still created.
        if (familyDocument == null || !familyDocument.IsFamilyDocument)
            throw new ArgumentException("A family document is required for room-shape parameters");
        var manager = familyDocument.FamilyManager;
        if (manager == null) throw new InvalidOperationException("Family document has no FamilyManager");
        if (manager.CurrentType == null) manager.NewType("Default");
        var selected = new HashSet<string>(StringComparer.Ordinal);
        if (includeName) selected.Add("name");
        if (includeNumber) selected.Add("number");
        if (includeDepartment) selected.Add("department");
        if (includeLevel) selected.Add("level");
        if (includeArea) selected.Add("area");
        if (includeVolume) selected.Add("volume");
        var result = new Dictionary<string, FamilyParameter>(StringComparer.Ordinal);
        foreach (var item in ExtendedRoomParameters)
        {
            var name = item.Parameter;
            var metadata = item.Metadata;
            if (!selected.Contains(metadata)) continue;
            var parameter = manager.get_Parameter(name);
            if (parameter == null)
                parameter = manager.AddParameter(name, GroupTypeId.IdentityData, SpecTypeId.String.Text, true);
            if (parameter == null || !parameter.IsInstance)
                throw new InvalidOperationException(
                    "Room-shape family parameter '" + name + "' is not an instance parameter");
            if (parameter.StorageType != StorageType.String)
                throw new InvalidOperationException(
                    "Room-shape family parameter '" + name + "' is not a text parameter");
            result[name] = parameter;
        }
        return result;
    }

    /// <summary>
    /// Reads name, number and department. The local Value helper trims each string, uses the
    /// fallback when the result is empty, and otherwise passes it through TurkishText.ToUnicode. A
    /// null room gives all fallbacks. Example: a blank name becomes "UnnamedRoom", a blank number
    /// becomes "NoNum", and a blank department stays empty.
    /// </summary>
    public static Dictionary<string, string> ReadRoomData(Element room)
    {
        string Value(BuiltInParameter bip, string fallback)
        {
            var p = room?.get_Parameter(bip);
            string raw = p != null && p.HasValue ? (p.AsString() ?? string.Empty).Trim() : string.Empty;
            return !string.IsNullOrEmpty(raw) ? TurkishText.ToUnicode(raw, true) : fallback;
        }
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = Value(BuiltInParameter.ROOM_NAME, "UnnamedRoom"),
            ["number"] = Value(BuiltInParameter.ROOM_NUMBER, "NoNum"),
            ["department"] = Value(BuiltInParameter.ROOM_DEPARTMENT, string.Empty)
        };
    }

    /// <summary>
    /// Adds level, area and volume to the ReadRoomData keys. A missing or unnamed level gives "-".
    /// </summary>
    public static Dictionary<string, string> ReadExtendedRoomData(Document doc, Room room)
    {
        var data = ReadRoomData(room);

        string levelName = "-";
        if (room.LevelId != null && room.LevelId != ElementId.InvalidElementId)
        {
            var level = doc.GetElement(room.LevelId);
            if (level != null && !string.IsNullOrWhiteSpace(level.Name))
            {
                levelName = TurkishText.ToUnicode(level.Name, true);
            }
        }

        // Revit reports area in square feet and volume in cubic feet; the factors are the exact m²
        // per ft² and m³ per ft³. Example: 100 ft² gives 9.290304, shown as "9.29 m²", and 1000
        // ft³ gives "28.32 m³".
        double areaM2 = room.Area * 0.09290304;
        double volM3 = room.Volume * 0.028316846592;

        data["level"] = levelName;
        // Invariant culture keeps a dot as the decimal separator whatever the user's locale is.
        data["area"] = string.Format(CultureInfo.InvariantCulture, "{0:F2} m²", areaM2);
        data["volume"] = string.Format(CultureInfo.InvariantCulture, "{0:F2} m³", volM3);

        return data;
    }

    /// <summary>
    /// Writes only name, number and department. The placed family must already have those three
    /// parameters, or this throws.
    /// </summary>
    public static void WriteRoomData(Element instance, IDictionary<string, string> roomData)
    {
        WriteRoomData(instance, roomData, true, true, true, false, false, false);
    }

    /// <summary>
    /// Writes each selected metadata value into the instance parameter of the same name, then reads
    /// it back and compares it by ordinal equality. A missing key or null value writes an empty
    /// string. The parameter must exist, be writable and hold text, which holds only if the family
    /// was set up with at least the same flags.
    /// </summary>
    public static void WriteRoomData(Element instance, IDictionary<string, string> roomData,
        bool includeName, bool includeNumber, bool includeDepartment,
        bool includeLevel, bool includeArea, bool includeVolume)
    {
        var includeSet = new HashSet<string>(StringComparer.Ordinal);
        if (includeName) includeSet.Add("name");
        if (includeNumber) includeSet.Add("number");
        if (includeDepartment) includeSet.Add("department");
        if (includeLevel) includeSet.Add("level");
        if (includeArea) includeSet.Add("area");
        if (includeVolume) includeSet.Add("volume");

        foreach (var item in ExtendedRoomParameters)
        {
            string name = item.Parameter;
            string metadata = item.Metadata;
            if (!includeSet.Contains(metadata)) continue;
            var parameter = instance.LookupParameter(name);
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
                throw new InvalidOperationException(
                    "Placed room shape is missing writable text parameter '" + name + "'");
            // The value goes through TurkishText.ToUnicode before it is written, and the read-back
            // below compares against this converted value, not the raw input.
            string value = roomData != null && roomData.TryGetValue(metadata, out var found) && found != null ? TurkishText.ToUnicode(found, true) : string.Empty;
            if (!parameter.Set(value)) throw new InvalidOperationException(
                "Revit rejected room metadata parameter '" + name + "'");
            if (!string.Equals(parameter.AsString() ?? string.Empty, value, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Placed room shape did not retain parameter '" + name + "'");
        }
    }

    /// <summary>The host is aligned to the room's project coordinate system;
    /// therefore the room's absolute project elevation is part of the
    /// translation, not only its XY origin and vertical metric offset.</summary>
    public static XYZ PlacementLocation((double X, double Y) originXy,
        double levelElevation, double offsetFromLevel)
    {
        // Every input must pass RoomTo3DRules.FiniteLength. The result is the XY origin with Z set
        // to level elevation plus offset. Example: origin (10, 5), elevation 12 and offset 0.5
        // give (10, 5, 12.5).
        double x = RoomTo3DRules.FiniteLength(originXy.X, "Placement X");
        double y = RoomTo3DRules.FiniteLength(originXy.Y, "Placement Y");
        double levelElevationMm = RoomTo3DRules.FiniteLength(levelElevation, "Placement level elevation");
        double offsetMm = RoomTo3DRules.FiniteLength(offsetFromLevel, "Placement level offset");
        return new XYZ(x, y, levelElevationMm + offsetMm);
    }

    /// <summary>Geometry stays in family-local space. The placed instance owns
    /// the host-level reference and final offset, so editing the type parameter
    /// cannot leave the shape on its bottom reference level.</summary>
    public static void AlignInstance(Element instance, Level level,
        double offsetFromLevel, Document document)
    {
        // The target Z is the level's project elevation plus the offset. When the instance has its
        // own writable base-level offset, that offset is written and read back first. Alignment is
        // then checked against the model bounding box, so the bottom of the geometry ends up at
        // the target Z even if the offset parameter is missing. This modifies the document, so it
        // runs inside a transaction.
        if (instance == null) throw new ArgumentException("Placed room shape instance is missing");
        if (level == null) throw new ArgumentException("Placed room shape level is missing");
        double safeOffsetMm = RoomTo3DRules.FiniteLength(offsetFromLevel, "Placement level offset");
        double expectedZ = RoomTo3DRules.FiniteLength(level.ProjectElevation, "Room level elevation") + safeOffsetMm;

        // Write exactly to the instance level-offset parameter. Avoid mixing this
        // with normal family Offset parameters, which may be linked to the type.
        var parameter = SelectLevelOffsetParameter(instance);
        if (parameter != null)
        {
            if (!parameter.Set(safeOffsetMm))
                throw new InvalidOperationException("Revit rejected the room shape level offset");
            if (Math.Abs(parameter.AsDouble() - safeOffsetMm) > 1.0e-6)
                throw new InvalidOperationException("Room shape level offset was not retained");
        }
        // The regeneration makes the bounding box below reflect the offset just written.
        document.Regenerate();
        using (var box = instance.get_BoundingBox(null))
        {
            if (box == null) throw new InvalidOperationException("Placed room shape has no bounding box after regeneration");
            // Example: target Z 12.5 with the box bottom at 12.0 gives dz 0.5, so the element
            // moves up 0.5. Differences up to 1e-6 are left as they are.
            double dz = expectedZ - box.Min.Z;
            if (Math.Abs(dz) > 1.0e-6)
            {
                ElementTransformUtils.MoveElement(document, instance.Id, new XYZ(0.0, 0.0, dz));
                document.Regenerate();
                using (var finalBox = instance.get_BoundingBox(null))
                {
                    // The re-check after the move allows 1e-4, a looser tolerance than the 1e-6
                    // that triggers the move.
                    if (finalBox == null || Math.Abs(finalBox.Min.Z - expectedZ) > 0.0001)
                        throw new InvalidOperationException("Placed room shape could not be aligned to the room elevation");
                }
            }
        }
    }

    /// <summary>The placed instance's own base-level offset (a writable length), or null when it
    /// has none; the family's named Offset parameters are not used.</summary>
    public static Parameter SelectLevelOffsetParameter(Element instance)
    {
        // A parameter that is present but read-only or not a double also returns null, so
        // AlignInstance falls back to moving the element.
        var parameter = instance?.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
        return parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Double ? parameter : null;
    }

    /// <summary>
    /// Lists folders to search for templates in this order: the tool folder next to the assembly,
    /// the assembly folder, then two folders under the current working directory. A failure in
    /// either block only leaves out its entries. Distinct keeps the first of any paths that differ
    /// only in case, and blank paths are dropped.
    /// </summary>
    private static IEnumerable<string> CandidateBundleDirectories()
    {
        var candidates = new List<string>();
        try
        {
            // The executing DLL may live next to the tool folder or directly in
            // the add-in folder. Check both.
            string assemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            if (!string.IsNullOrEmpty(assemblyDir))
            {
                candidates.Add(Path.Combine(assemblyDir, "Tools", "RoomTo3D"));
                candidates.Add(assemblyDir);
            }
        }
        catch { }
        try
        {
            // The current directory may hold the source tree during local development.
            string sourceDir = Directory.GetCurrentDirectory();
            candidates.Add(Path.Combine(sourceDir,
                "standalone", "native", "Veltavex.Revit", "Tools", "RoomTo3D"));
            candidates.Add(Path.Combine(sourceDir,
                "Veltavex.extension", "Solve Veltavex.tab", "Room.panel", "RoomTo3D.pushbutton"));
        }
        catch { }
        return candidates.Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds an ordered list of candidate paths and returns the full path of the first file that
    /// exists, or null. Template-root candidates come first, then each search folder with a version
    /// subfolder, a 2024 subfolder and the folder itself. Example: version "2025" and bundle folder
    /// B give B/2025/name and then B/name; the 2024 subfolder is only tried when no version is
    /// given or the version is "2024".
    /// </summary>
    public static string ResolveTemplate(string bundleDir, string filename, string versionNumber = null, string familyTemplateRoot = null)
    {
        var ordered = new List<string>();

        if (!string.IsNullOrWhiteSpace(familyTemplateRoot))
        {
            ordered.Add(Path.Combine(familyTemplateRoot, filename));
            ordered.Add(Path.Combine(familyTemplateRoot, "English", filename));
            ordered.Add(Path.Combine(familyTemplateRoot, "English-Imperial", filename));
        }

        var searchDirs = new List<string>();
        if (!string.IsNullOrWhiteSpace(bundleDir)) searchDirs.Add(bundleDir);
        searchDirs.AddRange(CandidateBundleDirectories());
        foreach (var dir in searchDirs)
        {
            if (!string.IsNullOrWhiteSpace(versionNumber))
                ordered.Add(Path.Combine(dir, versionNumber, filename));
            if (string.IsNullOrWhiteSpace(versionNumber) || versionNumber == "2024")
                ordered.Add(Path.Combine(dir, "2024", filename));
            ordered.Add(Path.Combine(dir, filename));
        }
        foreach (string item in ordered)
        {
            // A path that throws while being checked is skipped, so one bad candidate does not
            // stop the rest of the search.
            try { if (!string.IsNullOrWhiteSpace(item) && File.Exists(item)) return Path.GetFullPath(item); } catch { }
        }
        return null;
    }

    /// <summary>
    /// Lists every .rft file found in the bundle folders and the Revit family-template folder, each
    /// as a dictionary with label, path and category. The version and template path come from the
    /// document's application; a null document or a failure leaves them null, and the search then
    /// covers only bundle folders without a version subfolder.
    /// </summary>
    public static List<Dictionary<string, string>> DiscoverAvailableRftTemplates(Document doc = null, string bundleDir = null)
    {
        string versionNumber = null;
        string familyTemplatePath = null;
        try {
            var app = doc?.Application;
            if (app != null) {
                versionNumber = app.VersionNumber;
                familyTemplatePath = app.FamilyTemplatePath;
            }
        } catch { }

        var batchDirs = new List<(string DirPath, string Label)>();
        // The bundle folder passed in is searched before the default candidates. Unlike
        // ResolveTemplate, every folder here also gets its 2024 subfolder whatever the version is.
        string[] dirsToScan = bundleDir != null ? new[] { bundleDir }.Concat(CandidateBundleDirectories()).ToArray() : CandidateBundleDirectories().ToArray();

        foreach (var bd in dirsToScan)
        {
            if (!string.IsNullOrWhiteSpace(versionNumber))
                batchDirs.Add((Path.Combine(bd, versionNumber), "Paket (" + versionNumber + ")"));
            batchDirs.Add((Path.Combine(bd, "2024"), "Paket (2024)"));
            batchDirs.Add((bd, "Paket (Varsayılan)"));
        }

        if (!string.IsNullOrWhiteSpace(familyTemplatePath))
        {
            batchDirs.Add((familyTemplatePath, "Revit Kütüphanesi"));
            batchDirs.Add((Path.Combine(familyTemplatePath, "English"), "Revit (English)"));
            batchDirs.Add((Path.Combine(familyTemplatePath, "Metric"), "Revit (Metric)"));
        }

        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<Dictionary<string, string>>();

        foreach (var dirTuple in batchDirs)
        {
            string d = dirTuple.DirPath;
            string dirLabel = dirTuple.Label;

            // Folders that are missing or cannot be listed are skipped. Files within each folder
            // are sorted by name, ignoring case.
            if (string.IsNullOrWhiteSpace(d) || !Directory.Exists(d)) continue;
            string[] files;
            try { files = Directory.GetFiles(d, "*.rft").OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToArray(); } catch { continue; }
            foreach (string mp in files)
            {
                if (!File.Exists(mp)) continue;
                // The same path found again through another search folder is listed only once,
                // under the label of the first folder that found it.
                if (!seenPaths.Add(mp)) continue;
                string fname = Path.GetFileName(mp);
                // The category is inferred only from the file name. Example: "Metric Mass.rft"
                // becomes "mass" and "Metric Generic Model.rft" becomes "generic".
                string category = fname.ToLowerInvariant().Contains("mass") ? "mass" : "generic";
                result.Add(new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["label"] = fname + " [" + dirLabel + "]",
                    ["path"] = mp,
                    ["category"] = category
                });
            }
        }
        return result;
    }


    /// <summary>Fast read-only preflight for room-derived generated families.
    /// It never loads or edits families.</summary>
    public static List<Dictionary<string, object>> InspectExistingRoom3DConflicts(
        Document document, IEnumerable<Room> rooms,
        string prefix = "RoomShape_", Func<bool> isCancelled = null)
    {
        // Builds three name-keyed lookups of existing families, family instances and DirectShapes,
        // then checks each room's expected generated name against them. Null rooms are dropped
        // first, and a null or invalid document returns no conflicts. Cancellation is checked
        // before each collection pass and then every 25 rooms (at index 0, 25, 50 and so on).
        var conflicts = new List<Dictionary<string, object>>();
        if (document == null || !document.IsValidObject || rooms == null) return conflicts;
        var selected = rooms.Where(r => r != null).ToList();
        if (selected.Count == 0) return conflicts;
        if (isCancelled != null && isCancelled()) throw new OperationCanceledException("RoomTo3D conflict inspection cancelled.");

        var familiesByName = new Dictionary<string, Family>(StringComparer.Ordinal);
        try
        {
            // Two families whose names match after conversion and trimming share a key, and the
            // last one enumerated wins. A failure during collection leaves this lookup partly
            // filled and is not reported.
            using (var familyCollector = new FilteredElementCollector(document).OfClass(typeof(Family)))
                foreach (var element in familyCollector)
                {
                    if (!(element is Family family)) continue;
                    string name = TurkishText.ToUnicode(family.Name ?? string.Empty, true).Trim();
                    if (!string.IsNullOrEmpty(name)) familiesByName[name] = family;
                }
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        if (isCancelled != null && isCancelled()) throw new OperationCanceledException("RoomTo3D conflict inspection cancelled.");

        var instancesByFamily = new Dictionary<string, List<FamilyInstance>>(StringComparer.Ordinal);
        try
        {
            // Instances are grouped by the name of their symbol's family, so a match is made on
            // the generated family name, not on the instance name.
            using (var instanceCollector = new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)))
                foreach (var element in instanceCollector)
                {
                    if (!(element is FamilyInstance instance)) continue;
                    string symbolFamilyName = TurkishText.ToUnicode(instance.Symbol?.Family?.Name ?? string.Empty, true).Trim();
                    if (string.IsNullOrEmpty(symbolFamilyName)) continue;
                    if (!instancesByFamily.TryGetValue(symbolFamilyName, out var list))
                    {
                        list = new List<FamilyInstance>();
                        instancesByFamily[symbolFamilyName] = list;
                    }
                    list.Add(instance);
                }
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        if (isCancelled != null && isCancelled()) throw new OperationCanceledException("RoomTo3D conflict inspection cancelled.");

        var directShapesByName = new Dictionary<string, List<DirectShape>>(StringComparer.Ordinal);
        try
        {
            // DirectShapes are grouped by their own Name, because a shape made without a family is
            // recognised by carrying the generated name.
            using (var dsCollector = new FilteredElementCollector(document).OfClass(typeof(DirectShape)))
                foreach (var element in dsCollector)
                {
                    if (!(element is DirectShape ds)) continue;
                    string dsName = TurkishText.ToUnicode(ds.Name ?? string.Empty, true).Trim();
                    if (string.IsNullOrEmpty(dsName)) continue;
                    if (!directShapesByName.TryGetValue(dsName, out var list))
                    {
                        list = new List<DirectShape>();
                        directShapesByName[dsName] = list;
                    }
                    list.Add(ds);
                }
        }
        catch (OperationCanceledException) { throw; }
        catch { }

        for (int index = 0; index < selected.Count; index++)
        {
            if (index % 25 == 0 && isCancelled != null && isCancelled())
                throw new OperationCanceledException("RoomTo3D conflict inspection cancelled.");
            var room = selected[index];
            string roomId = Ids.Text(room.Id);
            Dictionary<string, string> data;
            // If reading room data fails, the room's own Number and Name properties are used, with
            // the same fallbacks as ReadRoomData.
            try { data = ReadRoomData(room); }
            catch { data = new Dictionary<string, string>(StringComparer.Ordinal); }

            string number = data.TryGetValue("number", out var n) && !string.IsNullOrEmpty(n) ? n : TurkishText.ToUnicode(room.Number ?? "NoNum", true);
            string name = data.TryGetValue("name", out var n2) && !string.IsNullOrEmpty(n2) ? n2 : TurkishText.ToUnicode(room.Name ?? "UnnamedRoom", true);
            // The expected name comes from RoomTo3DRules.BuildGeneratedRoomFamilyName. The legacy
            // name drops a trailing "_" plus room id. Example: preferred "RoomShape_101_12345"
            // with room id "12345" gives legacy "RoomShape_101"; when the suffix is not present,
            // both names are the same.
            string preferredFamilyName = RoomTo3DRules.BuildGeneratedRoomFamilyName(prefix, number, roomId, index);
            string legacyFamilyName = preferredFamilyName.EndsWith($"_{roomId}", StringComparison.Ordinal)
                ? preferredFamilyName.Substring(0, preferredFamilyName.Length - roomId.Length - 1)
                : preferredFamilyName;

            Family matchedFamily = null;
            // The family with the preferred name wins; the legacy name is tried only when no
            // preferred match exists.
            if (!familiesByName.TryGetValue(preferredFamilyName, out matchedFamily))
                familiesByName.TryGetValue(legacyFamilyName, out matchedFamily);

            List<FamilyInstance> instances = new List<FamilyInstance>();
            if (instancesByFamily.TryGetValue(preferredFamilyName, out var exactInstances))
                instances.AddRange(exactInstances);
            // Legacy matches are added only when their element id is not already listed, so
            // identical preferred and legacy names do not list an element twice.
            if (instancesByFamily.TryGetValue(legacyFamilyName, out var legacyInstances))
                foreach (var inst in legacyInstances)
                    if (!instances.Any(x => Ids.Value(x.Id) == Ids.Value(inst.Id)))
                        instances.Add(inst);

            List<DirectShape> ds = new List<DirectShape>();
            if (directShapesByName.TryGetValue(preferredFamilyName, out var exactDs))
                ds.AddRange(exactDs);
            if (directShapesByName.TryGetValue(legacyFamilyName, out var legacyDs))
                foreach (var d in legacyDs)
                    if (!ds.Any(x => Ids.Value(x.Id) == Ids.Value(d.Id)))
                        ds.Add(d);

            // A room is reported when any of the three lookups matched. instance_ids holds family
            // instance ids followed by DirectShape ids.
            if (matchedFamily != null || instances.Count > 0 || ds.Count > 0)
            {
                string actualFamilyName = matchedFamily != null
                    ? TurkishText.ToUnicode(matchedFamily.Name ?? preferredFamilyName, true).Trim() : preferredFamilyName;
                conflicts.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["room_id"] = roomId,
                    ["room_number"] = number,
                    ["room_name"] = name,
                    ["family_name"] = string.IsNullOrEmpty(actualFamilyName) ? preferredFamilyName : actualFamilyName,
                    ["family_id"] = matchedFamily != null ? Ids.Text(matchedFamily.Id) : string.Empty,
                    ["instance_ids"] = instances.Where(i => i.Id != null).Select(i => Ids.Text(i.Id))
                        .Concat(ds.Where(d => d.Id != null).Select(d => Ids.Text(d.Id))).ToList()
                });
            }
        }
        return conflicts;
    }

    /// <summary>
    /// Computes the room's solid with boundaries at the Finish location and returns it with its
    /// bottom Z and height. A transformed copy is returned so that the solid stays usable after the
    /// results are disposed. A null input, a tiny or missing solid, or any exception returns (null,
    /// 0, 0).
    /// </summary>
    public static (Solid Solid, double MinZ, double Height) ExtractRoomBoundarySolid(Document doc, Room room)
    {
        if (doc == null || room == null) return (null, 0.0, 0.0);
        try
        {
            var geomOptions = new SpatialElementBoundaryOptions();
            geomOptions.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;
            using (geomOptions)
            {
                using (var geomCalc = new SpatialElementGeometryCalculator(doc, geomOptions))
                {
                    using (var results = geomCalc.CalculateSpatialElementGeometry(room))
                    {
                        Solid solid = results?.GetGeometry();
                        if (solid != null && solid.Volume > 1e-6)
                        {
                            BoundingBoxXYZ bbox = solid.GetBoundingBox();
                            Solid copy = SolidUtils.CreateTransformed(solid, Transform.Identity);
                            if (bbox != null && copy != null)
                            {
                                // Bounding box corners are moved into model coordinates through
                                // the box transform when there is one.
                                double minZ = bbox.Transform != null ? bbox.Transform.OfPoint(bbox.Min).Z : bbox.Min.Z;
                                double maxZ = bbox.Transform != null ? bbox.Transform.OfPoint(bbox.Max).Z : bbox.Max.Z;
                                // The height is never below 0.1. Example: minZ 10 and maxZ 20 give
                                // height 10, and a flat box with maxZ equal to minZ gives 0.1.
                                double h = Math.Max(0.1, maxZ - minZ);
                                return (copy, minZ, h);
                            }
                        }
                    }
                }
            }
        }
        catch { }
        return (null, 0.0, 0.0);
    }

    /// <summary>
    /// Colours each placed element in the 3D view by its department, using the palette from
    /// RoomTo3DRules.ClassifyRoom3DDepartmentColorPalette. Nothing happens for null inputs, no
    /// placed items, or an empty palette.
    /// </summary>
    public static void ApplyDepartmentViewColorOverrides(Document doc, View3D view,
        IList<(ElementId ElementId, string DeptName)> placedItems,
        IEnumerable<IDictionary<string, object>> roomRecords)
    {
        if (doc == null || view == null || placedItems == null || placedItems.Count == 0) return;
        var plan = RoomTo3DRules.ClassifyRoom3DDepartmentColorPalette(roomRecords, 2700.0);
        var deptsList = plan.TryGetValue("departments", out var deptsObj) ? deptsObj as List<Dictionary<string, object>> : null;
        if (deptsList == null || deptsList.Count == 0) return;

        var deptColorMap = new Dictionary<string, (int R, int G, int B, int Transp)>(StringComparer.Ordinal);
        foreach (var d in deptsList)
        {
            string deptName = d.TryGetValue("department", out var dn) && dn != null ? dn.ToString() : "Unassigned";
            // Entries whose rgb is not a three-int array get a fixed fallback colour, and those
            // without a transparency value get 25.
            int[] rgb = d.TryGetValue("rgb", out var rgVal) && rgVal is int[] rgArr && rgArr.Length == 3 ? rgArr : new int[] { 56, 189, 248 };
            int transp = d.TryGetValue("recommended_transparency_pct", out var tVal) && tVal != null ? Convert.ToInt32(tVal, CultureInfo.InvariantCulture) : 25;
            deptColorMap[deptName] = (rgb[0], rgb[1], rgb[2], transp);
        }

        // Uses the first solid fill pattern found. If none is found or the search fails, only line
        // colour, pattern colour and transparency are applied, with no solid surface fill.
        ElementId solidPatternId = null;
        try
        {
            using (var fillCollector = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)))
            {
                foreach (var elem in fillCollector)
                {
                    if (elem is FillPatternElement fpe)
                    {
                        using (var fp = fpe.GetFillPattern())
                        {
                            if (fp != null && fp.IsSolidFill)
                            {
                                solidPatternId = fpe.Id;
                                break;
                            }
                        }
                    }
                }
            }
        }
        catch { }

        Transactions.ExecuteChecked(doc, "RoomTo3D — Departman Görünüm Renklendirmesi", () =>
        {
            foreach (var item in placedItems)
            {
                var itemId = item.ElementId;
                string deptName = item.DeptName;
                // A blank or "-" department is treated as "Unassigned". A department that is not
                // in the palette takes the first colour the map enumerates.
                string normDept = string.IsNullOrWhiteSpace(deptName) || deptName == "-" ? "Unassigned" : deptName.Trim();
                if (!deptColorMap.TryGetValue(normDept, out var colorInfo))
                    colorInfo = deptColorMap.Values.First();

                using (var ogs = new OverrideGraphicSettings())
                {
                    var revitColor = new Autodesk.Revit.DB.Color((byte)colorInfo.R, (byte)colorInfo.G, (byte)colorInfo.B);
                    ogs.SetProjectionLineColor(revitColor);
                    ogs.SetSurfaceForegroundPatternColor(revitColor);
                    if (solidPatternId != null && solidPatternId != ElementId.InvalidElementId)
                    {
                        ogs.SetSurfaceForegroundPatternId(solidPatternId);
                        ogs.SetSurfaceForegroundPatternVisible(true);
                    }
                    // Transparency is clamped to 0..90. Example: 120 becomes 90 and -5 becomes 0.
                    ogs.SetSurfaceTransparency(Math.Max(0, Math.Min(90, colorInfo.Transp)));
                    view.SetElementOverrides(itemId, ogs);
                }
            }
        });
    }

    /// <summary>
    /// Writes the records as Excel when the format is "Excel", ignoring case, and as CSV for any
    /// other value. Both share the same column headers and order. Excel cells keep area, height and
    /// volume as rounded numbers, while CSV writes them as invariant two-decimal strings.
    /// </summary>
    public static void ExportRoomTo3DReportFile(IList<Dictionary<string, object>> records, string filePath, string format)
    {
        var headers = new List<string> { "Room ID", "Room Number", "Room Name", "Department", "Level", "Area (m²)", "Height (m)", "Volume (m³)", "Family / Shape Name", "Status" };
        if (string.Equals(format, "Excel", StringComparison.OrdinalIgnoreCase))
        {
            var rowsDicts = new List<IDictionary<string, object>>(records.Count);
            foreach (var r in records)
            {
                // Missing area counts as 0 and missing height as 2.7. Volume is area times height,
                // computed before rounding. Example: area 12.345 and height 2.7 give 33.3315,
                // written as 33.33.
                double area = r.TryGetValue("area_m2", out var av) && av != null ? Convert.ToDouble(av, CultureInfo.InvariantCulture) : 0.0;
                double height = r.TryGetValue("height_m", out var hv) && hv != null ? Convert.ToDouble(hv, CultureInfo.InvariantCulture) : 2.7;
                rowsDicts.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["Room ID"] = r.TryGetValue("room_id", out var rid) ? rid : string.Empty,
                    ["Room Number"] = r.TryGetValue("room_number", out var rnum) ? rnum : string.Empty,
                    ["Room Name"] = r.TryGetValue("room_name", out var rn) ? rn : string.Empty,
                    ["Department"] = r.TryGetValue("department", out var dept) ? dept : "-",
                    ["Level"] = r.TryGetValue("level_name", out var lvl) ? lvl : "-",
                    ["Area (m²)"] = Math.Round(area, 2),
                    ["Height (m)"] = Math.Round(height, 2),
                    ["Volume (m³)"] = Math.Round(area * height, 2),
                    ["Family / Shape Name"] = r.TryGetValue("family_name", out var fn) ? fn : string.Empty,
                    ["Status"] = r.TryGetValue("status", out var st) ? st : "Ready"
                });
            }
            ReportExport.ExportReport(headers, rowsDicts, filePath, "Excel", numericHeaders: new[] { "Area (m²)", "Height (m)", "Volume (m³)" }, title: "RoomTo3D Volumes");
        }
        else
        {
            var rowsLists = new List<IList<object>>(records.Count);
            foreach (var r in records)
            {
                double area = r.TryGetValue("area_m2", out var av) && av != null ? Convert.ToDouble(av, CultureInfo.InvariantCulture) : 0.0;
                double height = r.TryGetValue("height_m", out var hv) && hv != null ? Convert.ToDouble(hv, CultureInfo.InvariantCulture) : 2.7;
                var rowList = new List<object>
                {
                    r.TryGetValue("room_id", out var rid) ? rid : string.Empty,
                    r.TryGetValue("room_number", out var rnum) ? rnum : string.Empty,
                    r.TryGetValue("room_name", out var rn) ? rn : string.Empty,
                    r.TryGetValue("department", out var dept) ? dept : "-",
                    r.TryGetValue("level_name", out var lvl) ? lvl : "-",
                    Math.Round(area, 2).ToString("F2", CultureInfo.InvariantCulture),
                    Math.Round(height, 2).ToString("F2", CultureInfo.InvariantCulture),
                    Math.Round(area * height, 2).ToString("F2", CultureInfo.InvariantCulture),
                    r.TryGetValue("family_name", out var fn) ? fn : string.Empty,
                    r.TryGetValue("status", out var st) ? st : "Ready"
                };
                rowsLists.Add(rowList);
            }
            ReportExport.WriteCsvUtf8Bom(filePath, headers, rowsLists);
        }
    }

    /// <summary>
    /// Builds an HTML report from room records: summary figures and department colours come from
    /// RoomTo3DRules, then KPI cards and one table section are passed to HtmlReportBuilder. The
    /// result holds the HTML, the saved path and the summary. A null record sequence is treated as
    /// empty, and null records are skipped.
    /// </summary>
    public static Dictionary<string, object> RenderRoomTo3DHtmlReport(
        IEnumerable<IDictionary<string, object>> roomRecords,
        string outputPath = null, bool openBrowser = false, object classicWin = null,
        Document doc = null, UIDocument uidoc = null, object customHandler = null)
    {
        var rows = (roomRecords ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
        var summary = RoomTo3DRules.SummarizeRoomTo3DVolumetricPlan(rows, 2700.0);
        var plan = RoomTo3DRules.ClassifyRoom3DDepartmentColorPalette(rows, 2700.0);
        // The palette's departments must have distinct names; each record's DepartmentKey must be
        // one of them, because the row lookup below uses the indexer.
        var colorMap = ((List<Dictionary<string, object>>)plan["departments"]).ToDictionary(
            d => (string)d["department"], d => (string)d["hex_color"], StringComparer.Ordinal);

        int totalRooms = summary.TryGetValue("total_rooms", out var tR) && tR != null ? Convert.ToInt32(tR, CultureInfo.InvariantCulture) : 0;
        int readyCount = summary.TryGetValue("ready_count", out var rC) && rC != null ? Convert.ToInt32(rC, CultureInfo.InvariantCulture) : 0;
        int skippedCount = summary.TryGetValue("skipped_count", out var sC) && sC != null ? Convert.ToInt32(sC, CultureInfo.InvariantCulture) : 0;
        double totalAreaM2 = summary.TryGetValue("total_area_m2", out var tA) && tA != null ? Convert.ToDouble(tA, CultureInfo.InvariantCulture) : 0.0;
        double estVolM3 = summary.TryGetValue("estimated_volume_m3", out var eV) && eV != null ? Convert.ToDouble(eV, CultureInfo.InvariantCulture) : 0.0;

        // Four cards: selected rooms with the ready count, total floor area, total volume, and
        // skipped or existing rooms. The last card is tinted as a warning when anything was
        // skipped.
        var kpis = new List<ExecutiveKpi>
        {
            new ExecutiveKpi { Label = "Seçili Oda", Value = totalRooms.ToString(CultureInfo.InvariantCulture), Sub = $"Hazır: {readyCount}", Tone = "info" },
            new ExecutiveKpi { Label = "Toplam Taban Alanı", Value = $"{totalAreaM2:F1} m²", Sub = "3B Ekstrüzyon Profili", Tone = "good" },
            new ExecutiveKpi { Label = "Toplam 3B Hacim", Value = $"{estVolM3:F1} m³", Sub = "Kat & Ofset Dahil", Tone = "good" },
            new ExecutiveKpi { Label = "Atlanan / Mevcut", Value = skippedCount.ToString(CultureInfo.InvariantCulture), Sub = "Mükerrer Geometri Koruması", Tone = skippedCount == 0 ? "info" : "warn" }
        };

        var rowsList = new List<Dictionary<string, object>>();
        if (rows.Count > 0)
        {
            foreach (var item in rows)
            {
                if (item == null) continue;
                var rec = item;
                // Volume is computed per row as area times height, with height 2.7 when missing. A
                // null area or height value converts to 0.
                rowsList.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["element_id"] = rec.TryGetValue("room_id", out var rid) ? rid : string.Empty,
                    ["room"] = $"{(rec.TryGetValue("room_number", out var num) ? num : string.Empty)} — {(rec.TryGetValue("room_name", out var rn) ? rn : string.Empty)}",
                    ["department"] = rec.TryGetValue("department", out var dept) ? dept : "-",
                    ["level"] = rec.TryGetValue("level_name", out var lvl) ? lvl : "-",
                    ["area"] = string.Format(CultureInfo.InvariantCulture, "{0:F2} m²", (rec.TryGetValue("area_m2", out var ra) && ra != null ? Convert.ToDouble(ra, CultureInfo.InvariantCulture) : 0.0)),
                    ["height"] = string.Format(CultureInfo.InvariantCulture, "{0:F2} m", (rec.TryGetValue("height_m", out var rh) && rh != null ? Convert.ToDouble(rh, CultureInfo.InvariantCulture) : 2.7)),
                    ["volume"] = string.Format(CultureInfo.InvariantCulture, "{0:F2} m³", (Convert.ToDouble(rec.TryGetValue("area_m2", out var vA) ? vA : 0.0, CultureInfo.InvariantCulture) * Convert.ToDouble(rec.TryGetValue("height_m", out var vH) ? vH : 2.7, CultureInfo.InvariantCulture))),
                    ["family"] = rec.TryGetValue("family_name", out var fam) ? fam : string.Empty,
                    ["color"] = colorMap[RoomTo3DRules.DepartmentKey(rec)],
                    ["status"] = rec.TryGetValue("status", out var st) ? st : "Ready"
                });
            }
        }

        var sections = new List<ExecutiveReportSection>
        {
            new ExecutiveReportSection
            {
                Title = "3B Oda Hacim (RoomTo3D) Üretim ve Renk Şeması Raporu",
                Subtitle = "Oda sınırlarından üretilen/üretilecek 3B Generic Model & Mass hacimlerinin alan, yükseklik ve departman renk dağılımı.",
                Columns = new List<ExecutiveReportColumn>
                {
                    new ExecutiveReportColumn { Key = "element_id", Label = "Oda ID", Mono = true },
                    new ExecutiveReportColumn { Key = "room", Label = "Oda" },
                    new ExecutiveReportColumn { Key = "department", Label = "Departman" },
                    new ExecutiveReportColumn { Key = "level", Label = "Kat" },
                    new ExecutiveReportColumn { Key = "area", Label = "Alan", Mono = true },
                    new ExecutiveReportColumn { Key = "height", Label = "Yükseklik", Mono = true },
                    new ExecutiveReportColumn { Key = "volume", Label = "Hacim", Mono = true },
                    new ExecutiveReportColumn { Key = "family", Label = "Family Adı", Mono = true },
                    new ExecutiveReportColumn { Key = "color", Label = "Renk / Kategori", Mono = true },
                    new ExecutiveReportColumn { Key = "status", Label = "Durum", Badge = true }
                },
                Rows = rowsList
            }
        };

        string html = HtmlReportBuilder.BuildExecutiveHtmlReport(
            "Veltavex — RoomTo3D Hacimsel Kütle & Geometri Raporu",
            "3B oda kütle üretimi, hacimsel metraj ve departman renk sınıflandırması.",
            kpis, sections, "ROOM TO 3D ENGINE");

        // The saved path returned by SaveAndOpenHtmlReport is passed back unchanged in
        // output_path.
        string outPath = HtmlReportBuilder.SaveAndOpenHtmlReport(
            html, "room_to_3d_volumetric_report", outputPath, openBrowser, null, classicWin, doc, uidoc, customHandler);

        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["html"] = html,
            ["output_path"] = outPath,
            ["summary"] = summary
        };
    }
}
