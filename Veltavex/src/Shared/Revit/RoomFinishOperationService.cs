/*
 * Reads the placed rooms of a Revit document, together with their bounding finish walls, floors
 * and ceilings, their room schedule and their finish parameters, and changes or creates the finish
 * elements those rooms call for. Change Finishes groups each room's elements into rows by category
 * and type, fills codes from a schedule, and changes the rows marked for change in one
 * transaction. Finish By Room Data builds one item per room from its finish parameters and matches
 * the codes to project types. Plan then decides for each room and category whether to build, skip
 * or flag the finish, based on FinishIdentity's ownership state, and either reports that plan as a
 * dry run or deletes the owned finishes being replaced and creates new ones. Every write path
 * checks the cancellation callback per element or row and runs inside Transactions helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;

namespace Veltavex.Shared.Revit;

/// <summary>
/// Revit side of Change Finishes and Finish By Room Data: reads placed rooms with their finish
/// elements, codes and schedules, matches codes to project types, changes finish types, writes room
/// finish parameters, and creates or deletes the finishes a room owns (ownership in FinishIdentity).
/// </summary>
public static class RoomFinishOperationService
{
    /// <summary>
    /// Settings for Plan and CreateFinish; heights and the floor offset are in millimetres and
    /// converted with MmToFeet. By default walls, floors and ceilings are built but skirting is
    /// not, and existing owned finishes are skipped.
    /// </summary>
    public sealed class RoomFinishCreationOptions
    {
        public bool CreateWalls { get; set; } = true;
        public bool CreateSkirting { get; set; }
        public bool CreateFloors { get; set; } = true;
        public bool CreateCeilings { get; set; } = true;
        public double WallHeightMm { get; set; } = 3000.0;
        public double SkirtingHeightMm { get; set; } = 100.0;
        public double CeilingHeightMm { get; set; } = 2700.0;
        public double FloorOffsetMm { get; set; }
        public bool JoinWalls { get; set; }
        public bool ExcludeCurtainWalls { get; set; } = true;
        public bool ExcludeColumns { get; set; }
        public bool IncludeLinked { get; set; } = true;
        public bool CutFloorOpenings { get; set; } = true;
        public bool DoorThreshold { get; set; }
        public bool SkipExisting { get; set; } = true;
        public bool UpdateOwned { get; set; }
    }

    /// <summary>
    /// Revit stores lengths in feet, and a foot is 304.8 mm, so 3000 mm becomes about 9.84 ft.
    /// </summary>
    private const double MmToFeet = 1.0 / 304.8;
    /// <summary>
    /// These exact names key the type dictionaries and are the ElementType values of Change
    /// Finishes rows; Plan and FinishIdentity use lower-case plural names instead.
    /// </summary>
    private static readonly string[] Categories = { "Wall", "Skirting", "Floor", "Ceiling" };

    /// <summary>
    /// Only rooms with a positive area are kept, which leaves out rooms that are unplaced or not
    /// enclosed.
    /// </summary>
    private static List<Room> PlacedRooms(Document doc) => new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
        .WhereElementIsNotElementType().OfType<Room>().Where(r => r.Area > 0).ToList();

    /// <summary>Project types a category can take: basic wall types for walls and skirting.</summary>
    private static List<ElementType> FinishTypes(Document doc, string category) =>
        new FilteredElementCollector(doc).OfClass(category == "Floor" ? typeof(FloorType) : category == "Ceiling" ? typeof(CeilingType) : typeof(WallType))
            .Cast<ElementType>().Where(t => t is not WallType w || w.Kind == WallKind.Basic).OrderBy(t => t.Name, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Each category maps to its type names, with duplicates removed and kept in FinishTypes'
    /// ordinal order.
    /// </summary>
    public static Dictionary<string, List<string>> CollectProjectFinishTypeNames(Document doc) =>
        Categories.ToDictionary(c => c, c => FinishTypes(doc, c).Select(t => t.Name).Distinct().ToList(), StringComparer.Ordinal);

    /// <summary>
    /// Keeps only non-template schedules whose category is Rooms, sorted by name.
    /// </summary>
    public static List<ViewSchedule> CollectRoomSchedules(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))
        .Cast<ViewSchedule>().Where(s => !s.IsTemplate && s.Definition.CategoryId.Value == (long)BuiltInCategory.OST_Rooms)
        .OrderBy(s => s.Name, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Gathers the text parameters of every placed room, so a name appears if any room has it; with
    /// no placed rooms the list is empty.
    /// </summary>
    public static List<string> CollectRoomParameterNames(Document doc) => PlacedRooms(doc)
        .SelectMany(r => r.Parameters.Cast<Parameter>()).Where(p => p.StorageType == StorageType.String)
        .Select(p => p.Definition.Name).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToList();

    /// <summary>Visible headings of a room schedule and the column mappings they suggest.</summary>
    public static Dictionary<string, object?> InspectScheduleMetadata(Document doc, ViewSchedule schedule)
    {
        // An ArgumentException while reading or suggesting is returned as "error" with empty
        // headers and mappings; any other exception propagates.
        try
        {
            var headers = new NativeScheduleReader(schedule).Headers;
            return new() { ["headers"] = headers.Select(h => h.HeaderText).ToList(), ["suggested_columns"] = FinishSelectionRules.SuggestScheduleColumnMappings(headers), ["error"] = null };
        }
        catch (ArgumentException e)
        {
            return new() { ["headers"] = new List<string>(), ["suggested_columns"] = new Dictionary<string, string>(), ["error"] = e.Message };
        }
    }

    /// <summary>
    /// One row per room, finish category and current type: the walls bounding the room (walls the
    /// room owns as skirting count as Skirting) and the floors and ceilings on its level whose
    /// centre lies in it.
    /// </summary>
    public static List<ChangeFinishesRow> LoadRoomFinishRows(Document doc, bool withElementIds = false,
        Action<int, int, string>? onProgress = null, Func<bool>? cancellationRequested = null)
    {
        // Floors and ceilings are collected once for the whole document and then filtered per
        // room.
        var rooms = PlacedRooms(doc);
        var typeNames = CollectProjectFinishTypeNames(doc);
        var slabs = new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => e is Floor or Ceiling).ToList();
        var rows = new List<ChangeFinishesRow>();
        for (int i = 0; i < rooms.Count; i++)
        {
            // Cancellation is checked before each room, so rows gathered so far are discarded with
            // the exception.
            if (cancellationRequested?.Invoke() == true) throw new FinishCancelled("Room finish scan cancelled");
            Room room = rooms[i];
            // The test point sits 0.01 ft above the room's bounding-box bottom, so it falls inside
            // the room's vertical extent; without a box it is 0.01.
            double z = (room.get_BoundingBox(null)?.Min.Z ?? 0) + 0.01;
            // Boundary segments whose element is not a basic wall are dropped, which leaves out
            // curtain and stacked walls and segments with no element.
            var walls = room.GetBoundarySegments(new SpatialElementBoundaryOptions()).SelectMany(l => l).Select(s => doc.GetElement(s.ElementId))
                .OfType<Wall>().Where(w => w.WallType?.Kind == WallKind.Basic).Cast<Element>();
            // A slab counts for the room only if it shares the room's level and the centre of its
            // bounding box lies inside the room, so a slab spanning several rooms belongs to one
            // of them at most.
            var inside = slabs.Where(e => e.LevelId == room.LevelId && e.get_BoundingBox(null) is { } b
                && room.IsPointInRoom(new XYZ((b.Min.X + b.Max.X) / 2, (b.Min.Y + b.Max.Y) / 2, z)));
            // The first grouping removes elements met on several boundary segments; the second
            // splits by category and type. For example, four walls of type A and one of type B
            // give two Wall rows, and a wall whose FinishIdentity payload says "skirting" is
            // counted as Skirting.
            var groups = walls.Concat(inside).GroupBy(e => Ids.Value(e.Id)).Select(g => g.First())
                .GroupBy(e => (Category: e is Floor ? "Floor" : e is Ceiling ? "Ceiling" : FinishIdentity.ReadPayload(e) is { } p && Equals(p.GetValueOrDefault("category"), "skirting") ? "Skirting" : "Wall", Type: Ids.Value(e.GetTypeId())));
            foreach (var group in groups)
            {
                var row = new ChangeFinishesRow
                {
                    NativeRoom = room, NativeElement = group.First(), Elements = group.Cast<object>().ToList(), RoomUniqueId = room.UniqueId,
                    RoomId = Ids.Value(room.Id), RoomName = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "", RoomNumber = room.Number,
                    RoomDepartment = room.GetParamString(BuiltInParameter.ROOM_DEPARTMENT), Level = room.Level?.Name,
                    ElementId = Ids.Value(group.First().Id), ElementType = group.Key.Category, AvailableTypes = typeNames[group.Key.Category].ToList(),
                    CurrentType = doc.GetElement(group.First().GetTypeId())?.Name, CurrentTypeId = group.Key.Type,
                };
                // ElementIds is filled only on request; ApplyConfiguredFinishUpdates falls back to
                // Elements when it is empty.
                if (withElementIds) row.ElementIds = group.Select(e => Ids.Value(e.Id)).ToList();
                rows.Add(row);
            }
            onProgress?.Invoke(i + 1, rooms.Count, room.Name);
        }
        return rows;
    }

    /// <summary>
    /// Reads the room schedule through the mapped columns and gives each row its room's code for its
    /// category (the base column, when the schedule has it, for skirting); a code that matches one
    /// type selects it, and the matched types lead the row's choices.
    /// </summary>
    public static void ApplyScheduleToFinishRows(Document doc, IList<ChangeFinishesRow> rows, ViewSchedule schedule,
        string roomNameParam, string wallCodeParam, string floorCodeParam, string ceilingCodeParam, string? baseCodeParam = null)
    {
        // Column names are resolved against the schedule headers before any row is read.
        var reader = new NativeScheduleReader(schedule);
        var columns = FinishSelectionRules.ResolveScheduleColumnMapping(reader.Headers, roomNameParam, wallCodeParam, floorCodeParam, ceilingCodeParam);
        // The base column is added only when exactly one heading matches the base parameter name
        // under TrFold and that column is not already mapped to another field.
        var baseColumn = reader.Headers.Where(h => baseCodeParam != null && TurkishText.TrFold(h.HeaderText) == TurkishText.TrFold(baseCodeParam)).ToList();
        if (baseColumn.Count == 1 && !columns.ContainsValue(baseColumn[0].Column)) columns["base_code"] = baseColumn[0].Column;
        var mapped = reader.Read(columns);
        var lookup = FinishSelectionRules.BuildFinishScheduleLookup(mapped);
        // When several schedule rows share a room name, the first one's base code wins.
        var baseCodes = mapped.Where(r => r.ContainsKey("base_code")).GroupBy(r => r["room_name"]).ToDictionary(g => g.Key, g => g.First()["base_code"]);
        foreach (var row in rows)
        {
            // A room name missing from the lookup leaves codes null, so the row's code becomes an
            // empty string.
            lookup.TryGetValue(row.RoomName, out var codes);
            row.ScheduleCode = (row.ElementType switch
            {
                "Floor" => codes?["FloorFinish"],
                "Ceiling" => codes?["CeilingFinish"],
                "Skirting" => baseCodes.GetValueOrDefault(row.RoomName),
                _ => codes?["WallFinish"],
            } ?? "").Trim();
            // lone is the single matched type; with no match or several matches the selection is
            // cleared to "".
            var (options, lone) = FinishSelectionRules.BuildFinishTypeDropdownOptions(row.AvailableTypes, row.ScheduleCode);
            row.AvailableTypes = options;
            row.SelectedFinish = lone ?? "";
        }
    }

    /// <summary>
    /// Changes every element of the rows marked "Will Change" to the selected type, in one
    /// transaction; the rows then show the new type as current.
    /// </summary>
    public static Dictionary<string, object?> ApplyConfiguredFinishUpdates(Document doc, IList<ChangeFinishesRow> rows,
        Func<bool>? cancellationRequested = null, Action<int, int>? onProgress = null)
    {
        // Only rows whose Status is exactly "Will Change" take part; their current type is updated
        // afterwards.
        var changing = rows.Where(r => r.Status == "Will Change").ToList();
        var plan = new Dictionary<long, long>();
        foreach (var row in changing)
        {
            // A selected type missing from the project throws before the transaction opens, so
            // nothing is changed.
            var type = FinishTypes(doc, row.ElementType).FirstOrDefault(t => t.Name == row.SelectedFinish)
                ?? throw new ArgumentException($"Finish type '{row.SelectedFinish}' is not available for {row.ElementType}.");
            // Elements are planned through AddUniqueTypeChange, so one element reached from two
            // rows appears once in the plan.
            foreach (long id in row.ElementIds.Count > 0 ? row.ElementIds : row.Elements.OfType<Element>().Select(e => Ids.Value(e.Id)))
                FinishSelectionRules.AddUniqueTypeChange(plan, id, Ids.Value(type.Id));
        }
        int updated = 0, done = 0;
        // With nothing planned, no transaction is opened and both counts are 0.
        if (plan.Count > 0)
            Transactions.ExecuteChecked(doc, "Change Room Finishes", () =>
            {
                foreach (var (id, typeId) in plan)
                {
                    if (cancellationRequested?.Invoke() == true) throw new FinishCancelled("Cancelled; no changes retained");
                    var element = doc.GetElement(Ids.Create(id)) ?? throw new InvalidOperationException("A reviewed finish element no longer exists.");
                    // Only elements whose type really differs are changed and counted, so
                    // updated_count can be lower than planned_count.
                    if (Ids.Value(element.GetTypeId()) != typeId) { element.ChangeTypeId(Ids.Create(typeId)); updated++; }
                    onProgress?.Invoke(++done, plan.Count);
                }
            });
        // Every changing row shows its selected type afterwards, including rows whose elements
        // already had it.
        foreach (var row in changing) row.CurrentType = row.SelectedFinish;
        return new() { ["updated_count"] = updated, ["planned_count"] = plan.Count };
    }

    /// <summary>
    /// Writes the room Floor/Wall/Ceiling/Base Finish parameters from the room's function preset
    /// (or the defaults), skipping filled ones when onlyUnassigned; a preview only lists the writes.
    /// Synced bounding walls get the wall code as their comment.
    /// </summary>
    public static Dictionary<string, object?> ApplyRoomFinishParametersPreset(Document doc, IEnumerable<long>? roomIds,
        bool usePresets, string defaultFloor, string defaultWall, string defaultCeiling, string defaultBase,
        bool applyFloors, bool applyWalls, bool applyCeilings, bool applyBase, bool onlyUnassigned, bool syncBoundingElements,
        bool previewOnly, Func<bool>? cancellationRequested = null)
    {
        // Writes are gathered first, so the preview and the real run work from the same list.
        var writes = new List<(Room Room, BuiltInParameter Parameter, string Value)>();
        var previewRows = new List<Dictionary<string, object?>>();
        // A null id list means no rooms; ids of elements that are not rooms are skipped.
        foreach (var room in (roomIds ?? Array.Empty<long>()).Select(id => doc.GetElement(Ids.Create(id))).OfType<Room>())
        {
            string name = room.GetParamString(BuiltInParameter.ROOM_NAME);
            var preset = usePresets ? FinishSelectionRules.ClassifyRoomFunctionPreset(name, room.GetParamString(BuiltInParameter.ROOM_DEPARTMENT)) : null;
            foreach (var (apply, parameter, key, fallback) in new[] { (applyFloors, BuiltInParameter.ROOM_FINISH_FLOOR, "floor_code", defaultFloor),
                (applyWalls, BuiltInParameter.ROOM_FINISH_WALL, "wall_code", defaultWall), (applyCeilings, BuiltInParameter.ROOM_FINISH_CEILING, "ceiling_code", defaultCeiling),
                (applyBase, BuiltInParameter.ROOM_FINISH_BASE, "base_code", defaultBase) })
            {
                // A preset value beats the default, and a null default counts as empty.
                string value = preset?[key] ?? fallback ?? "", current = room.GetParamString(parameter);
                // A parameter is skipped when it is disabled, has no value, already equals the
                // value, or, with onlyUnassigned, already holds non-blank text; "  " counts as
                // blank.
                if (!apply || value.Length == 0 || current == value || (onlyUnassigned && current.Trim().Length > 0)) continue;
                writes.Add((room, parameter, value));
                previewRows.Add(new() { ["room_id"] = Ids.Value(room.Id), ["room_number"] = room.Number, ["room_name"] = name,
                    ["function"] = preset?["function"], ["parameter"] = room.get_Parameter(parameter)?.Definition.Name, ["current"] = current, ["proposed"] = value });
            }
        }
        // planned_rooms counts distinct rooms, so a room with three writes counts once.
        var result = new Dictionary<string, object?> { ["preview_only"] = previewOnly, ["preview_rows"] = previewRows,
            ["planned_rooms"] = writes.Select(w => w.Room.Id).Distinct().Count(), ["updated_rooms"] = 0, ["parameter_writes"] = 0, ["synced_bounding_elements"] = 0 };
        if (writes.Count == 0) result["warning"] = "No room finish parameter needs a change (0 rooms changed).";
        // A preview, or a run with nothing to write, returns before any transaction and leaves the
        // counts at 0.
        if (previewOnly || writes.Count == 0) return result;
        int synced = 0;
        Transactions.ExecuteChecked(doc, "Room Finish Parameters Preset", () =>
        {
            foreach (var (room, parameter, value) in writes)
            {
                if (cancellationRequested?.Invoke() == true) throw new FinishCancelled("Cancelled; no changes retained");
                // The ! assumes the room has each of the four built-in finish parameters.
                room.get_Parameter(parameter)!.Set(value);
                // Only the wall finish write syncs bounding elements.
                if (!syncBoundingElements || parameter != BuiltInParameter.ROOM_FINISH_WALL) continue;
                // Distinct stops a wall on several boundary segments from being counted twice; a
                // wall counts only when its comment is actually set.
                foreach (var wall in room.GetBoundarySegments(new SpatialElementBoundaryOptions()).SelectMany(l => l).Select(s => doc.GetElement(s.ElementId)).OfType<Wall>().Distinct())
                    if (wall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(value) == true) synced++;
            }
        });
        // After a successful run every planned room is reported as updated.
        result["updated_rooms"] = result["planned_rooms"];
        result["parameter_writes"] = writes.Count;
        result["synced_bounding_elements"] = synced;
        return result;
    }

    public static int SelectElementsInModel(UIDocument? uidoc, IEnumerable<long> ids, bool zoomToSelection = false, bool showActiveView = false)
    {
        // Without a UI document nothing is selected and 0 is returned.
        if (uidoc == null) return 0;
        var found = ids.Distinct().Select(id => Ids.Create(id)).Where(id => uidoc.Document.GetElement(id) != null).ToList();
        // The selection is replaced even when nothing was found, which leaves it empty; ids no
        // longer in the document are dropped first.
        uidoc.Selection.SetElementIds(found);
        // Zooming happens only when something was found and either flag asks for it.
        if (found.Count > 0 && (zoomToSelection || showActiveView)) uidoc.ShowElements(found);
        return found.Count;
    }

    /// <summary>
    /// Maps a category name to the item's name and id dictionaries; any name other than Floor, Wall
    /// or Ceiling reads as skirting.
    /// </summary>
    private static (Dictionary<string, long> ByName, Dictionary<long, FinishTypeOptionItem> ById) Types(ScheduleDataItem item, string category) => category switch
    {
        "Floor" => (item.FloorTypeIdsByName, item.FloorTypesById),
        "Wall" => (item.WallTypeIdsByName, item.WallTypesById),
        "Ceiling" => (item.CeilingTypeIdsByName, item.CeilingTypesById),
        _ => (item.SkirtingTypeIdsByName, item.SkirtingTypesById),
    };

    /// <summary>
    /// One row per placed room with its mapped finish parameters (raw, and as codes less the
    /// exception patterns), the project types of each category, the matched types and the counts of
    /// owned finishes.
    /// </summary>
    public static List<ScheduleDataItem> CreateScheduleItemsFromRooms(Document doc, string floorParam, string wallParam, string ceilingParam,
        string floorExceptions, string wallExceptions, string ceilingExceptions, string skirtingParam = "Base Finish", string skirtingExceptions = "",
        Action<int, int, string>? progress = null, Func<bool>? cancelled = null)
    {
        // Project types are collected once and copied into every item.
        var rooms = PlacedRooms(doc);
        var types = Categories.ToDictionary(c => c, c => FinishTypes(doc, c));
        var items = new List<ScheduleDataItem>();
        for (int i = 0; i < rooms.Count; i++)
        {
            if (cancelled?.Invoke() == true) throw new FinishCancelled("Room scan cancelled");
            Room room = rooms[i];
            var item = new ScheduleDataItem
            {
                NativeRoom = room, RoomId = Ids.Value(room.Id), RoomUniqueId = room.UniqueId, RoomName = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "",
                RoomNumber = room.Number, RoomDepartment = room.GetParamString(BuiltInParameter.ROOM_DEPARTMENT), LevelName = room.Level?.Name,
                AreaSqm = room.Area * 0.09290304, PerimeterMm = room.Perimeter * 304.8,
            };
            // Stores the raw parameter value in RawParameters as it reads it, then removes the
            // exception patterns to leave the code.
            string Code(string param, string exceptions) => FinishSelectionRules.FilteredFinishCodes(item.RawParameters[param] = room.GetParamString(param), exceptions);
            item.FloorFinish = Code(floorParam, floorExceptions);
            item.WallFinish = Code(wallParam, wallExceptions);
            item.CeilingFinish = Code(ceilingParam, ceilingExceptions);
            item.SkirtingFinish = Code(skirtingParam, skirtingExceptions);
            foreach (var category in Categories)
                foreach (var type in types[category])
                {
                    var (byName, byId) = Types(item, category);
                    // TryAdd keeps the first id for a repeated type name, while the id dictionary
                    // keeps every type.
                    byName.TryAdd(type.Name, Ids.Value(type.Id));
                    byId[Ids.Value(type.Id)] = new FinishTypeOptionItem(type.Name, Ids.Value(type.Id)) { UniqueId = type.UniqueId };
                }
            items.Add(item);
            progress?.Invoke(i + 1, rooms.Count, room.Name);
        }
        // Matching and ownership counts run after all items exist, so a cancelled scan does
        // neither.
        RefreshScheduleItemsTypeMatches(doc, items, floorExceptions, wallExceptions, ceilingExceptions, skirtingExceptions);
        RefreshOwnedStatusCounts(doc, items);
        return items;
    }

    /// <summary>
    /// Orders each category's choices with the code-matched types first; a choice still offered is
    /// kept, otherwise a code matching one type selects it. Returns the number of selected types.
    /// </summary>
    public static int RefreshScheduleItemsTypeMatches(Document doc, IEnumerable<ScheduleDataItem> items,
        string? floorExceptions, string? wallExceptions, string? ceilingExceptions, string? skirtingExceptions)
    {
        int found = 0;
        foreach (var item in items)
        {
            // A selection that is still among the new options is kept; otherwise the single code
            // match, or null, takes its place.
            string? Match(string category, string code, string? exceptions, string? selected, Action<List<string>> setOptions)
            {
                var (options, lone) = FinishSelectionRules.BuildFinishTypeDropdownOptions(Types(item, category).ByName.Keys.ToList(), FinishSelectionRules.FilteredFinishCodes(code, exceptions));
                setOptions(options);
                return !string.IsNullOrEmpty(selected) && options.Contains(selected) ? selected : lone;
            }
            item.SelectedFloorType = Match("Floor", item.FloorFinish, floorExceptions, item.SelectedFloorType, o => item.FloorTypeOptions = o);
            item.SelectedWallType = Match("Wall", item.WallFinish, wallExceptions, item.SelectedWallType, o => item.WallTypeOptions = o);
            item.SelectedCeilingType = Match("Ceiling", item.CeilingFinish, ceilingExceptions, item.SelectedCeilingType, o => item.CeilingTypeOptions = o);
            item.SelectedSkirtingType = Match("Skirting", item.SkirtingFinish, skirtingExceptions, item.SelectedSkirtingType, o => item.SkirtingTypeOptions = o);
            // Counts the categories with a selection, so one room can add up to four.
            found += new[] { item.SelectedFloorType, item.SelectedWallType, item.SelectedCeilingType, item.SelectedSkirtingType }.Count(s => !string.IsNullOrEmpty(s));
        }
        return found;
    }

    public static void RefreshOwnedStatusCounts(Document doc, IEnumerable<ScheduleDataItem> items)
    {
        var identity = new FinishIdentity(doc);
        foreach (var item in items)
        {
            // Items whose room is gone or invalid keep their earlier counts and status.
            if (item.NativeRoom is not Room { IsValidObject: true } room) continue;
            var counts = identity.CollectRoomOwnedCategoryCounts(room);
            (item.OwnedWallsCount, item.OwnedSkirtingCount, item.OwnedFloorsCount, item.OwnedCeilingsCount) = (counts["walls"], counts["skirting"], counts["floors"], counts["ceilings"]);
            item.OwnedStatus = FinishSelectionRules.BuildOwnedStatusSummary(counts["walls"], counts["skirting"], counts["floors"], counts["ceilings"], item.OwnedReviewReasons);
        }
    }

    public static Dictionary<string, object?> DeleteOwnedFinishesForItems(Document doc, IEnumerable<ScheduleDataItem> items, IEnumerable<string>? categories = null, Func<bool>? cancelled = null)
        => FinishIdentity.DeleteOwnedFinishes(doc, items.Select(i => i.NativeRoom as Room), categories, cancelled);

    /// <summary>
    /// One planned category of one room: its type, ownership state and element count, the review
    /// reason, and whether it will be built.
    /// </summary>
    private sealed record PlannedFinish(ScheduleDataItem Item, Room Room, string Category, ElementType? Type, string State, int Count, string? Reason, bool Build);

    /// <summary>
    /// Each enabled category of each room with its selected type and ownership state: new ones are
    /// built; existing ones are rebuilt when updating owned finishes or not skipping existing ones;
    /// ones needing review are rebuilt only when updating owned finishes; no type means review.
    /// </summary>
    private static List<PlannedFinish> Plan(Document doc, IList<ScheduleDataItem> items, RoomFinishCreationOptions options, Func<bool>? cancelled, Action<int, int, string>? progress)
    {
        var identity = new FinishIdentity(doc);
        var plan = new List<PlannedFinish>();
        for (int i = 0; i < items.Count; i++)
        {
            if (cancelled?.Invoke() == true) throw new FinishCancelled("Cancelled; no changes retained");
            var item = items[i];
            // A room that cannot be resolved stops the whole plan, not just that item.
            var room = item.NativeRoom as Room ?? throw new InvalidOperationException("A reviewed room is unavailable. Reload rooms.");
            foreach (var (category, enabled, typeId) in new[] { ("walls", options.CreateWalls, item.ResolveSelectedWallTypeId()), ("skirting", options.CreateSkirting, item.ResolveSelectedSkirtingTypeId()),
                ("floors", options.CreateFloors, item.ResolveSelectedFloorTypeId()), ("ceilings", options.CreateCeilings, item.ResolveSelectedCeilingTypeId()) })
            {
                if (!enabled) continue;
                var type = typeId.HasValue ? doc.GetElement(Ids.Create(typeId.Value)) as ElementType : null;
                // With no selected type, or a type id no longer in the document, the category goes
                // to review and is never built.
                if (type == null) { plan.Add(new(item, room, category, null, "review", 0, $"{item.RoomNumber} {item.RoomName}: no {category} type selected", false)); continue; }
                (string State, int Count, string? Reason) state;
                // When FinishIdentity rejects the room or category with an ArgumentException, the
                // category goes to review and the message becomes its reason.
                try { state = identity.Inspect(room, category, type); }
                catch (ArgumentException e) { state = ("review", 0, e.Message); }
                // For example, "existing" with SkipExisting on and UpdateOwned off is not built,
                // while "review" is built only when UpdateOwned is on.
                bool build = state.State == "new" || options.UpdateOwned || (state.State == "existing" && !options.SkipExisting);
                // Reasons are prefixed with room number, name and category so the warnings list
                // can stand alone.
                plan.Add(new(item, room, category, type, state.State, state.Count, state.Reason == null ? null : $"{item.RoomNumber} {item.RoomName} ({category}): {state.Reason}", build));
            }
            progress?.Invoke(i + 1, items.Count, item.RoomName);
        }
        return plan;
    }

    public static Dictionary<string, object?> DryRunFinishesForRoomsWithOptions(Document doc, IList<ScheduleDataItem> items, RoomFinishCreationOptions options,
        Func<bool>? cancelled = null, Action<int, int, string>? progress = null)
    {
        // The dry run uses the same Plan as the real run, so its counts match what
        // ApplyFinishesToRoomsWithOptions would build.
        var plan = Plan(doc, items, options, cancelled, progress);
        var build = plan.Where(p => p.Build).ToList();
        // owned_to_replace counts built categories that already have owned finishes; only unbuilt
        // categories produce warnings.
        var result = new Dictionary<string, object?>
        {
            ["mode"] = options.UpdateOwned ? "update_owned" : "create", ["selected_rooms"] = items.Count,
            ["total_planned_categories"] = build.Count, ["owned_to_replace"] = build.Count(p => p.State != "new"),
            ["skipped_existing"] = plan.Count(p => !p.Build && p.State == "existing"), ["needs_review"] = plan.Count(p => !p.Build && p.State == "review"),
            ["warnings"] = plan.Where(p => !p.Build && p.Reason != null).Select(p => p.Reason).ToList(), ["can_execute"] = build.Count > 0,
        };
        foreach (var category in FinishIdentity.AllCategories) result["planned_" + category] = build.Count(p => p.Category == category);
        return result;
    }

    /// <summary>
    /// Keeps the older parameter list: skirting stays off and every other option keeps its default.
    /// </summary>
    public static Dictionary<string, object?> ApplyFinishesToRooms(Document doc, IList<ScheduleDataItem> rooms, bool createWalls, bool createFloors, bool createCeilings,
        double wallHeightMm, double ceilingHeightMm, double floorOffsetMm, Func<bool>? cancelRequested = null, Action<int, int>? progress = null)
        => ApplyFinishesToRoomsWithOptions(doc, rooms, new RoomFinishCreationOptions { CreateWalls = createWalls, CreateFloors = createFloors, CreateCeilings = createCeilings,
            WallHeightMm = wallHeightMm, CeilingHeightMm = ceilingHeightMm, FloorOffsetMm = floorOffsetMm }, cancelRequested, progress);

    /// <summary>
    /// Builds the planned finishes in one transaction group: the owned finishes being replaced are
    /// deleted first, then the new ones are created, remembered as owned, and verified.
    /// </summary>
    public static Dictionary<string, object?> ApplyFinishesToRoomsWithOptions(Document doc, IList<ScheduleDataItem> items, RoomFinishCreationOptions options,
        Func<bool>? cancelled = null, Action<int, int>? progress = null)
    {
        // Planning reports no progress here; progress is reported once per built category instead.
        var plan = Plan(doc, items, options, cancelled, null);
        var build = plan.Where(p => p.Build).ToList();
        var created = FinishIdentity.AllCategories.ToDictionary(c => c, _ => 0);
        int deleted = 0, joined = 0, done = 0;
        if (build.Count > 0)
            Transactions.ExecuteInTransactionGroup(doc, "Finish By Room Data", () =>
            {
                // Owned finishes are deleted per room for exactly the categories being rebuilt,
                // before anything is created, so the old and new finishes never exist together.
                foreach (var room in build.Where(p => p.State != "new").GroupBy(p => p.Room))
                    deleted += Convert.ToInt32(FinishIdentity.DeleteOwnedFinishes(doc, new[] { room.Key }, room.Select(p => p.Category), cancelled)["deleted_count"]);
                // All creation happens in one transaction inside the group; ownership is finalized
                // and verified only after every finish is built.
                Transactions.ExecuteChecked(doc, "Create Room Finishes", () =>
                {
                    var identity = new FinishIdentity(doc);
                    foreach (var p in build)
                    {
                        if (cancelled?.Invoke() == true) throw new FinishCancelled("Cancelled; no changes retained");
                        var elements = CreateFinish(doc, p.Room, p.Category, p.Type!, options, ref joined);
                        // Empty results, such as walls whose segments were all excluded, are not
                        // recorded as owned.
                        if (elements.Count > 0) identity.Remember(p.Room, p.Category, p.Type!, elements);
                        created[p.Category] += elements.Count;
                        progress?.Invoke(++done, build.Count);
                    }
                    identity.FinalizeOwnership();
                    identity.VerifyPending();
                });
            });
        // Existing and review counts come from the unbuilt part of the plan; "Existing Elements"
        // sums the owned elements left in place.
        return new Dictionary<string, object?>
        {
            ["Walls Created"] = created["walls"], ["Skirting Created"] = created["skirting"], ["Floors Created"] = created["floors"], ["Ceilings Created"] = created["ceilings"],
            ["Existing Categories"] = plan.Count(p => !p.Build && p.State == "existing"), ["Existing Elements"] = plan.Where(p => !p.Build && p.State == "existing").Sum(p => p.Count),
            ["Needs Review"] = plan.Count(p => !p.Build && p.State == "review"), ["Deleted Owned"] = deleted, ["Joined Pairs"] = joined,
            ["Review Reasons"] = plan.Where(p => !p.Build && p.Reason != null).Select(p => p.Reason).ToList(),
        };
    }

    /// <summary>
    /// Floors and ceilings follow the room's finish boundary (floors on the room base plus the
    /// offset, with holes unless openings are not cut; ceilings at their height above the level).
    /// Walls and skirting run along each boundary segment, moved half their width into the room;
    /// segments along excluded elements (curtain walls, columns, links) get none.
    /// </summary>
    private static List<Element> CreateFinish(Document doc, Room room, string category, ElementType type, RoomFinishCreationOptions options, ref int joined)
    {
        // The base is the room's lower offset plus the floor offset in feet, and applies to floors
        // and to wall bases.
        double baseOffset = (room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0) + options.FloorOffsetMm * MmToFeet;
        if (category is "floors" or "ceilings")
        {
            using var profile = FinishProfile.Read(doc, room);
            // Ceilings always take every loop; floors keep only the first loop, without the holes,
            // when openings are not cut.
            var loops = options.CutFloorOpenings || category == "ceilings" ? profile.Loops : profile.Loops.Take(1).ToList();
            if (category == "floors")
            {
                var floor = Floor.Create(doc, loops, type.Id, room.LevelId);
                floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(baseOffset);
                return new List<Element> { floor };
            }
            var ceiling = Ceiling.Create(doc, loops, type.Id, room.LevelId);
            // Ceiling height is measured from the level and ignores the room offset.
            ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)?.Set(options.CeilingHeightMm * MmToFeet);
            return new List<Element> { ceiling };
        }
        // The cast requires walls and skirting to use wall types; half the type width is how far
        // each wall is moved.
        double height = (category == "skirting" ? options.SkirtingHeightMm : options.WallHeightMm) * MmToFeet, half = ((WallType)type).Width / 2;
        // Segments are taken at the finish face, so new walls run along the room's inner surfaces.
        var segments = room.GetBoundarySegments(new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish });
        // The start points of the first loop form the 2D polygon used to decide which side is
        // inward.
        var outer = segments[0].Select(s => s.GetCurve().GetEndPoint(0)).Select(p => (p.X, p.Y)).ToList();
        var walls = new List<Element>();
        foreach (var segment in segments.SelectMany(l => l))
        {
            var bounding = doc.GetElement(segment.ElementId);
            bool isColumn = bounding?.Category?.Id.Value is (long)BuiltInCategory.OST_Columns or (long)BuiltInCategory.OST_StructuralColumns;
            if (FinishSelectionRules.ShouldExcludeBoundaryElement(bounding is Wall { WallType.Kind: WallKind.Curtain }, isColumn, segment.LinkElementId != ElementId.InvalidElementId,
                options.ExcludeCurtainWalls, options.ExcludeColumns, options.IncludeLinked).Excluded) continue;
            Curve curve = segment.GetCurve();
            // Curves shorter than the application's short-curve tolerance are skipped because
            // Revit cannot build a wall from them.
            if (curve.Length < doc.Application.ShortCurveTolerance) continue;
            XYZ start = curve.GetEndPoint(0), end = curve.GetEndPoint(1);
            int sign = FinishSelectionRules.ChooseInwardOffsetSign2D((start.X, start.Y), (end.X, end.Y), half, outer);
            // The normal is the direction turned clockwise: start (0,0) and end (1,0) give (0,−1).
            // With a half width of 0.1 ft and sign +1, the wall moves 0.1 ft toward −Y.
            XYZ normal = new XYZ(end.Y - start.Y, start.X - end.X, 0).Normalize();
            // The two false arguments create the wall unflipped and non-structural, at the
            // computed height and base offset.
            var wall = Wall.Create(doc, curve.CreateTransformed(Transform.CreateTranslation(normal * (sign * half))), type.Id, room.LevelId, height, baseOffset, false, false);
            // Geometry is joined only if not already joined, so joined counts only new pairs.
            if (options.JoinWalls && bounding != null && !JoinGeometryUtils.AreElementsJoined(doc, wall, bounding))
            {
                JoinGeometryUtils.JoinGeometry(doc, wall, bounding);
                joined++;
            }
            walls.Add(wall);
        }
        return walls;
    }
}
