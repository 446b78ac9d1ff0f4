// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices.ModelFile): reads and writes the JSON model files the stand-in opens in place of .rvt files.
//
// A model file is one JSON object. Lengths are in "length_unit" ("mm" by default; also "cm", "m", "ft"); points are [x, y] or [x, y, z].
// Every item may have an "id" (a name other items use to point at it) and "parameters": {"<name or BUILT_IN_PARAMETER>": value}
// where value is a string, number or bool, or {"value": v, "type": "length|area|volume|angle|number|integer|string|element", "read_only": true}
// (a number given to a built-in length parameter, or with "type": "length", is a length in length_unit; "element" values name an item id).
//   title, path, units ("metric"|"imperial"), project_info {name: value}, phases [names]
//   levels        [{id, name, elevation}]
//   materials     [{id, name, class, color: [r,g,b]}]
//   wall_types    [{id, name, kind: Basic|Curtain|Stacked, function: 0..5, layers: [{width, material, function}]}]
//   floor_types   [{id, name, layers}]            text_note_types [{id, name, size}]   dimension_types [{id, name}]
//   family_types  [{id, category: "Doors" (or OST_Doors), family, name, parameters, instance_parameters}]      (doors, windows, furniture, title blocks, ...)
//                 (instance_parameters {"<name or BUILT_IN_PARAMETER>": "length|area|...|string"}: what each instance placed from the family carries)
//   fill_patterns [{id, name, target: Drafting|Model}]  (a name holding "Solid" is the solid fill)   filled_region_types [{id, name, pattern, color: [r,g,b]}]
//   walls         [{id, type, level, start, end, height, base_offset, flipped, top_level, parameters}]
//   floors        [{id, type, level, outline: [points], parameters}]
//   rooms         [{id, level, name, number, point, outline: [points], holes: [[points]], height, parameters}]
//   instances     [{id, type, level, host, location, rotation (degrees), from_room, to_room, parameters}]   ("doors" and "windows" are read the same way)
//   views         [{id, type: FloorPlan|CeilingPlan|Section|Elevation|ThreeD|DraftingView|Legend|Schedule, name, level, scale, template, view_template, detail_level, crop: [min, max], active}]
//   sheets        [{id, number, name, title_block, viewports: [{id, view, center}], parameters}]     (sheet coordinates in length_unit, on paper)
//   images        [{id, view (a view or sheet), path (a PNG, relative to the model file), center, width (the height follows the pixels)}]
//   dimensions    [{id, view, references: [ids], line: [start, end], type}]
//   text_notes    [{id, view, text, position, width, type}]
//   lines         [{id, view (detail line; none for a model line), start, end, style}]
//   grids         [{id, name, start, end}]
//   warnings      [{description, severity: warning|error, elements: [ids]}]
//   selection     [ids]
// Reading calls the same creation members the add-in calls (Level.Create, Wall.Create, doc.Create.New..., ViewPlan.Create, Viewport.Create, TextNote.Create, ...).
// Save writes the document back in this form (every element with its writable parameters).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.ApplicationServices;

public static class ModelFile
{
    public static Document Load(Application application, string path) =>
        Read(application, File.ReadAllText(path), Path.GetFileNameWithoutExtension(path), Path.GetFullPath(path));

    // A model given as JSON text (tests write their models inline).
    public static Document Read(Application application, string json, string title = "Model", string path = "")
    {
        JsonObject root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The model is not a JSON object.");
        var document = new Document(application, Str(root, "title") ?? title, path);
        new Reader(document, root).Read();
        return document;
    }

    private static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : o[key]?.ToString();

    private sealed class Reader
    {
        private readonly Document doc;
        private readonly JsonObject root;
        private readonly Dictionary<string, Element> byName = new(StringComparer.Ordinal);
        private readonly double unit;

        public Reader(Document document, JsonObject root)
        {
            doc = document;
            this.root = root;
            unit = (Str(root, "length_unit") ?? "mm") switch { "m" => 1 / 0.3048, "cm" => 1 / 30.48, "ft" => 1.0, _ => 1 / 304.8 };
        }

        private IEnumerable<JsonObject> Items(string key) => (root[key] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();
        private double L(JsonNode? n, double fallback = 0) => n is null ? fallback : n.GetValue<double>() * unit;
        private XYZ P(JsonNode? n, double z = 0)
        {
            var a = (JsonArray)n!;
            return new XYZ(a[0]!.GetValue<double>() * unit, a[1]!.GetValue<double>() * unit, a.Count > 2 ? a[2]!.GetValue<double>() * unit : z);
        }

        private T? Ref<T>(JsonObject o, string key) where T : Element => Str(o, key) is string name && byName.TryGetValue(name, out Element? e) ? e as T : null;
        private void Name(JsonObject o, Element e) { if (Str(o, "id") is string id) byName[id] = e; }

        private CurveLoop Loop(JsonNode? points, double z)
        {
            var pts = ((JsonArray)points!).Select(p => P(p, z)).ToList();
            return CurveLoop.Create(pts.Select((p, i) => (Curve)Line.CreateBound(p, pts[(i + 1) % pts.Count])).ToList());
        }

        public void Read()
        {
            using var tx = new Transaction(doc, "Open model file");
            tx.Start();
            if (Str(root, "units") == "imperial") doc.SetUnits(new Units(UnitSystem.Imperial));
            // Revit creates a project's ProjectInfo element with the document and gives it no
            // public constructor. Here it is built while loading, and each project_info entry is
            // added to it as a string parameter.
            var info = new ProjectInfo(doc) { Name = "Project Information" };
            foreach (var kv in root["project_info"] as JsonObject ?? new JsonObject()) info.AddParameter(kv.Key, StorageType.String, kv.Value?.ToString() ?? string.Empty);
            // Phase has no public constructor in Revit's API. Here one is constructed for each
            // listed name, or for the two default names when the file lists none.
            foreach (string phase in (root["phases"] as JsonArray)?.Select(p => p!.ToString()) ?? new[] { "Existing", "New Construction" }) new Phase(doc, phase);

            foreach (var o in Items("levels")) { var level = Level.Create(doc, L(o["elevation"])); level.Name = Str(o, "name") ?? "Level"; Name(o, level); Params(o, level); }
            foreach (var o in Items("materials"))
            {
                var material = (Material)doc.GetElement(Material.Create(doc, Str(o, "name") ?? "Material"))!;
                material.MaterialClass = Str(o, "class") ?? string.Empty;
                if (o["color"] is JsonArray c) material.Color = new Color(c[0]!.GetValue<byte>(), c[1]!.GetValue<byte>(), c[2]!.GetValue<byte>());
                Name(o, material); Params(o, material);
            }
            foreach (var o in Items("wall_types"))
            {
                // Revit makes new wall types only by duplicating an existing type with
                // ElementType.Duplicate, and WallType.Kind is read-only there. Here the type is
                // constructed directly and its Kind is set from the file.
                var type = new WallType(doc, Str(o, "name") ?? "Wall") { Kind = Enum.Parse<WallKind>(Str(o, "kind") ?? "Basic") };
                Layers(o, type);
                type.AddParameter(BuiltInParameter.FUNCTION_PARAM, StorageType.Integer, o["function"]?.GetValue<int>() ?? 0);
                Name(o, type); Params(o, type);
            }
            foreach (var o in Items("floor_types")) { var type = new FloorType(doc, Str(o, "name") ?? "Floor"); Layers(o, type); Name(o, type); Params(o, type); }
            foreach (var o in Items("text_note_types")) { var type = new TextNoteType(doc, Str(o, "name") ?? "Text"); if (o["size"] is JsonNode s) type.get_Parameter(BuiltInParameter.TEXT_SIZE)!.Set(L(s)); Name(o, type); Params(o, type); }
            foreach (var o in Items("dimension_types")) { var type = new DimensionType(doc, Str(o, "name") ?? "Linear"); Name(o, type); Params(o, type); }
            foreach (var o in Items("fill_patterns")) { var pattern = new FillPatternElement(doc, Str(o, "name") ?? "<Solid fill>", Enum.Parse<FillPatternTarget>(Str(o, "target") ?? "Drafting")); Name(o, pattern); Params(o, pattern); }
            foreach (var o in Items("filled_region_types"))
            {
                var type = new FilledRegionType(doc, Str(o, "name") ?? "Filled Region") { ForegroundPatternId = Ref<FillPatternElement>(o, "pattern")?.Id ?? ElementId.InvalidElementId };
                if (o["color"] is JsonArray c) type.ForegroundPatternColor = new Color(c[0]!.GetValue<byte>(), c[1]!.GetValue<byte>(), c[2]!.GetValue<byte>());
                Name(o, type); Params(o, type);
            }
            foreach (var o in Items("family_types"))
            {
                string categoryName = Str(o, "category") ?? "GenericModel";
                var category = Enum.Parse<BuiltInCategory>(categoryName.StartsWith("OST_") ? categoryName : "OST_" + categoryName);
                string familyName = Str(o, "family") ?? categoryName;
                // In Revit, families come only from loading them (for example
                // Document.LoadFamily), and FamilySymbol has no public constructor. Here a Family
                // is reused by name or made in place, and a symbol is constructed under it.
                var family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == familyName) ?? new Family(doc, category, familyName);
                var symbol = new FamilySymbol(doc, category, Str(o, "name") ?? familyName) { Family = family };
                foreach (var (key, kind) in o["instance_parameters"] as JsonObject ?? new JsonObject())
                    if (Spec(kind?.ToString()) is { } spec) family.InstanceParameters.Add((key, spec.Item1, spec.Item2));
                Name(o, symbol); Params(o, symbol);
            }

            foreach (var o in Items("walls"))
            {
                var level = Ref<Level>(o, "level") ?? throw new Autodesk.Revit.Exceptions.ArgumentException("A wall names no known level.");
                var type = Ref<WallType>(o, "type") ?? doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.WallType)) as WallType ?? new WallType(doc, "Generic - 200mm");
                var wall = Wall.Create(doc, Line.CreateBound(P(o["start"], level.Elevation), P(o["end"], level.Elevation)), type.Id, level.Id, L(o["height"], 3000 / 304.8), L(o["base_offset"]), o["flipped"]?.GetValue<bool>() ?? false, false);
                if (Ref<Level>(o, "top_level") is Level top) wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)!.Set(top.Id);
                Name(o, wall); Params(o, wall);
            }
            foreach (var o in Items("floors"))
            {
                var level = Ref<Level>(o, "level")!;
                var type = Ref<FloorType>(o, "type") ?? new FloorType(doc, "Generic Floor");
                var floor = Floor.Create(doc, new List<CurveLoop> { Loop(o["outline"], level.Elevation) }, type.Id, level.Id);
                Name(o, floor); Params(o, floor);
            }
            foreach (var o in Items("rooms"))
            {
                var level = Ref<Level>(o, "level") ?? throw new Autodesk.Revit.Exceptions.ArgumentException("A room names no known level.");
                var loops = new List<CurveLoop>();
                if (o["outline"] is JsonNode outline) loops.Add(Loop(outline, level.Elevation));
                foreach (var hole in (o["holes"] as JsonArray) ?? new JsonArray()) loops.Add(Loop(hole, level.Elevation));
                XYZ point = o["point"] is JsonNode pt ? P(pt, level.Elevation)
                    : loops.Count > 0 ? Centroid(loops[0]) : XYZ.Zero;
                Room room = doc.Create.NewRoom(level, new UV(point.X, point.Y));
                // Revit's Room has no settable outline; its boundary follows the walls and room
                // separation lines around its point. Here the listed loops, outline first and
                // holes after, simply become the room's boundary.
                room.Outline = loops;
                room.get_Parameter(BuiltInParameter.ROOM_NAME)!.Set(Str(o, "name") ?? "Room");
                room.Number = Str(o, "number") ?? string.Empty;
                if (o["height"] is JsonNode h) room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)!.Set(L(h));
                Name(o, room); Params(o, room);
            }
            foreach (string key in new[] { "instances", "doors", "windows" })
                foreach (var o in Items(key))
                {
                    var symbol = Ref<FamilySymbol>(o, "type") ?? throw new Autodesk.Revit.Exceptions.ArgumentException("An instance names no known family type.");
                    var host = Ref<Element>(o, "host");
                    var level = Ref<Level>(o, "level") ?? (host is not null ? doc.GetElement(host.LevelId) as Level : null);
                    XYZ location = P(o["location"], level?.Elevation ?? 0);
                    FamilyInstance instance = host is not null && level is not null
                        ? doc.Create.NewFamilyInstance(location, symbol, host, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural)
                        : level is not null ? doc.Create.NewFamilyInstance(location, symbol, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural)
                        : doc.Create.NewFamilyInstance(location, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    // A hosted instance already lies along its host; a stated rotation (degrees) is the one it ends with.
                    double rotation = (o["rotation"]?.GetValue<double>() * Math.PI / 180 - ((LocationPoint)instance.Location!).Rotation) ?? 0;
                    if (rotation != 0) instance.Location!.Rotate(Line.CreateUnbound(location, XYZ.BasisZ), rotation);
                    if (o["from_room"] is not null || o["to_room"] is not null)
                        instance.SetRoomsOnCreate(Ref<Room>(o, "from_room")?.Id ?? ElementId.InvalidElementId, Ref<Room>(o, "to_room")?.Id ?? ElementId.InvalidElementId);
                    Name(o, instance); Params(o, instance);
                }
            foreach (var o in Items("grids"))
            {
                // Revit creates grids through Grid.Create. Here the grid is constructed under its
                // name and given a LocationCurve directly.
                var grid = new Grid(doc, Str(o, "name") ?? "1") { Location = new LocationCurve(Line.CreateBound(P(o["start"]), P(o["end"]))) };
                Name(o, grid); Params(o, grid);
            }

            foreach (var o in Items("views"))
            {
                View view = MakeView(o);
                if (o["scale"] is JsonNode s) view.Scale = s.GetValue<int>();
                // View.IsTemplate is read-only in Revit, where templates come from
                // View.CreateViewTemplate. Here a view read with "template": true is flagged as a
                // template in place.
                if (o["template"]?.GetValue<bool>() == true) view.IsTemplate = true;
                if (Str(o, "detail_level") is string dl) view.DetailLevel = Enum.Parse<ViewDetailLevel>(dl);
                if (o["crop"] is JsonArray crop) { view.CropBox = new BoundingBoxXYZ { Min = P(crop[0]), Max = P(crop[1]) }; view.CropBoxActive = true; }
                Name(o, view); Params(o, view);
                // Document.ActiveView is read-only in Revit, where the active view is set through
                // UIDocument. Here loading sets it; sheets are read after views, so a sheet marked
                // active takes the place of a view marked active.
                if (o["active"]?.GetValue<bool>() == true) doc.ActiveView = view;
            }
            foreach (var o in Items("views"))
                if (Ref<View>(o, "view_template") is View template) ((View)byName[Str(o, "id")!]).ViewTemplateId = template.Id;
            foreach (var o in Items("sheets"))
            {
                var sheet = ViewSheet.Create(doc, Ref<FamilySymbol>(o, "title_block")?.Id ?? ElementId.InvalidElementId);
                sheet.SheetNumber = Str(o, "number") ?? sheet.SheetNumber;
                sheet.Name = Str(o, "name") ?? sheet.Name;
                Name(o, sheet); Params(o, sheet);
                foreach (var v in (o["viewports"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                {
                    var viewport = Viewport.Create(doc, sheet.Id, Ref<View>(v, "view")!.Id, P(v["center"]));
                    Name(v, viewport);
                }
                if (o["active"]?.GetValue<bool>() == true) doc.ActiveView = sheet;
            }
            foreach (var o in Items("images"))
            {
                string file = Path.Combine(Path.GetDirectoryName(doc.PathName) ?? string.Empty, Str(o, "path") ?? string.Empty);
                byte[] png = File.ReadAllBytes(file);
                // A PNG's pixel width and height are the IHDR chunk's first two big-endian numbers.
                int wide = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19], high = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
                double width = L(o["width"], wide / 304.8);
                // Revit makes images through ImageType.Create and ImageInstance.Create, with
                // option objects. Here both are constructed directly, and the height is scaled
                // from the pixel ratio of the file.
                var image = new ImageInstance(doc, Ref<View>(o, "view")!, new ImageType(doc, file, wide, high), P(o["center"]), width, width * high / wide);
                Name(o, image); Params(o, image);
            }
            foreach (var o in Items("dimensions"))
            {
                var view = Ref<View>(o, "view")!;
                var refs = new ReferenceArray();
                foreach (var r in (JsonArray)o["references"]!) refs.Append(new Reference(byName[r!.ToString()]));
                var line = (JsonArray)o["line"]!;
                Dimension dim = doc.Create.NewDimension(view, Line.CreateBound(P(line[0]), P(line[1])), refs, Ref<DimensionType>(o, "type"));
                Name(o, dim); Params(o, dim);
            }
            foreach (var o in Items("text_notes"))
            {
                var view = Ref<View>(o, "view")!;
                var typeId = Ref<TextNoteType>(o, "type")?.Id ?? doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                TextNote note = TextNote.Create(doc, view.Id, P(o["position"]), Str(o, "text") ?? string.Empty, typeId);
                if (o["width"] is JsonNode w) note.Width = L(w);
                Name(o, note); Params(o, note);
            }
            foreach (var o in Items("lines"))
            {
                Curve curve = Line.CreateBound(P(o["start"]), P(o["end"]));
                CurveElement line = Ref<View>(o, "view") is View view
                    ? doc.Create.NewDetailCurve(view, curve)
                    : doc.Create.NewModelCurve(curve, SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, curve.GetEndPoint(0))));
                if (Str(o, "style") is string style)
                    line.LineStyle = new FilteredElementCollector(doc).OfClass(typeof(GraphicsStyle)).FirstOrDefault(g => g.Name == style) ?? new GraphicsStyle(doc, style);
                Name(o, line); Params(o, line);
            }
            // In Revit, warnings arise from failures the document posts, and GetWarnings only
            // reads them. Here each warning in the file is added as it stands, under a fresh
            // FailureDefinitionId.
            foreach (var o in Items("warnings"))
                doc.Warnings.Add(new FailureMessage(new FailureDefinitionId(Guid.NewGuid()), Str(o, "description") ?? string.Empty,
                    Str(o, "severity") == "error" ? FailureSeverity.Error : FailureSeverity.Warning,
                    ((o["elements"] as JsonArray) ?? new JsonArray()).Select(e => byName[e!.ToString()].Id)));
            tx.Commit();
            // Revit keeps the selection on UIDocument.Selection, not on the Document. Here the
            // file's selection ids are kept on the document. If no view or sheet was marked
            // active, the first non-template view becomes the active view.
            doc.InitialSelection = ((root["selection"] as JsonArray) ?? new JsonArray()).Select(e => byName[e!.ToString()].Id).ToList();
            doc.ActiveView ??= new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => !v.IsTemplate);
        }

        private static XYZ Centroid(CurveLoop loop)
        {
            IList<XYZ> p = loop.Points();
            return new XYZ(p.Average(q => q.X), p.Average(q => q.Y), p[0].Z);
        }

        private void Layers(JsonObject o, HostObjAttributes type)
        {
            if (o["layers"] is not JsonArray layers) return;
            type.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(layers.OfType<JsonObject>().Select(l =>
                new CompoundStructureLayer(L(l["width"]), Enum.Parse<MaterialFunctionAssignment>(Str(l, "function") ?? "Structure"), Ref<Material>(l, "material")?.Id ?? ElementId.InvalidElementId)).ToList()));
        }

        private View MakeView(JsonObject o)
        {
            string kind = Str(o, "type") ?? "FloorPlan";
            string name = Str(o, "name") ?? kind;
            var viewType = Enum.Parse<ViewType>(kind);
            View view;
            switch (viewType)
            {
                case ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.AreaPlan:
                    var family = viewType == ViewType.CeilingPlan ? ViewFamily.CeilingPlan : viewType == ViewType.EngineeringPlan ? ViewFamily.StructuralPlan : viewType == ViewType.AreaPlan ? ViewFamily.AreaPlan : ViewFamily.FloorPlan;
                    var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == family)
                              ?? new ViewFamilyType(doc, family, family.ToString());
                    view = ViewPlan.Create(doc, vft.Id, Ref<Level>(o, "level")!.Id);
                    break;
                // Revit makes these views through factory methods such as View3D.CreateIsometric
                // and ViewDrafting.Create, and makes sections through ViewSection.CreateSection.
                // Here they are constructed directly under the given name.
                case ViewType.ThreeD: view = new View3D(doc, name); break;
                case ViewType.DraftingView: view = new ViewDrafting(doc, name); break;
                case ViewType.Section or ViewType.Elevation or ViewType.Detail:
                    view = new ViewSection(doc, viewType, name);
                    // Elevations and sections get their view family type (found or made), as plans do.
                    var sectionFamily = viewType == ViewType.Elevation ? ViewFamily.Elevation : viewType == ViewType.Section ? ViewFamily.Section : ViewFamily.Detail;
                    view.SetTypeIdOnCreate((new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == sectionFamily)
                        ?? new ViewFamilyType(doc, sectionFamily, sectionFamily.ToString())).Id);
                    break;
                case ViewType.Schedule:
                    string categoryName = Str(o, "category") ?? "Rooms";
                    // Revit creates schedules with ViewSchedule.CreateSchedule and adds fields
                    // from the schedulable fields of the definition. Here the schedule is
                    // constructed, and each listed field is added by name, with the matching
                    // built-in parameter or INVALID.
                    var schedule = new ViewSchedule(doc, name, new ElementId(Enum.Parse<BuiltInCategory>(categoryName.StartsWith("OST_") ? categoryName : "OST_" + categoryName)));
                    foreach (var f in (o["fields"] as JsonArray) ?? new JsonArray())
                        schedule.Definition.AddField(f!.ToString(), Enum.TryParse(f!.ToString(), out BuiltInParameter bip) ? bip : BuiltInParameter.INVALID);
                    view = schedule;
                    break;
                default: view = new View(doc, viewType, name); break;
            }
            view.Name = name;
            return view;
        }

        // Sets (or adds) each listed parameter; see the file header for the value forms.
        private void Params(JsonObject o, Element e)
        {
            if (o["parameters"] is not JsonObject ps) return;
            foreach (var (key, raw) in ps)
            {
                JsonNode? value = raw is JsonObject spec ? spec["value"] : raw;
                string? kind = raw is JsonObject s2 ? Str(s2, "type") : null;
                bool readOnly = raw is JsonObject s3 && s3["read_only"]?.GetValue<bool>() == true;
                bool builtIn = Enum.TryParse(key, out BuiltInParameter bip) && bip != BuiltInParameter.INVALID;
                Parameter? p = builtIn ? e.get_Parameter(bip) : e.LookupParameter(key);
                if (p is null || readOnly)
                {
                    (StorageType st, ForgeTypeId? dataType) = Spec(kind) ?? (
                        value is JsonValue jv && jv.TryGetValue(out string? _) ? (StorageType.String, SpecTypeId.String.Text)
                            : value is JsonValue jb && jb.TryGetValue(out bool _) ? (StorageType.Integer, SpecTypeId.Int)
                            : builtIn && IsLengthName(key) ? (StorageType.Double, SpecTypeId.Length) : (StorageType.Double, SpecTypeId.Number));
                    // Revit cannot add a parameter to a single element or write a read-only one;
                    // project and shared parameters are bound to whole categories. Here a
                    // parameter the element lacks, or one marked read_only, is added to this
                    // element alone and given its value through the force path.
                    p = builtIn ? e.AddParameter(bip, st, null, dataType, readOnly) : e.AddParameter(key, st, null, dataType, readOnly);
                    SetValue(p, value, kind, force: true);
                    continue;
                }
                SetValue(p, value, kind, force: false);
            }
        }

        // The storage and data type a parameter's "type" names; null for none or another word.
        private static (StorageType, ForgeTypeId?)? Spec(string? kind) => kind switch
        {
            "length" => (StorageType.Double, SpecTypeId.Length),
            "area" => (StorageType.Double, SpecTypeId.Area),
            "volume" => (StorageType.Double, SpecTypeId.Volume),
            "angle" => (StorageType.Double, SpecTypeId.Angle),
            "integer" => (StorageType.Integer, SpecTypeId.Int),
            "element" => (StorageType.ElementId, (ForgeTypeId?)null),
            "string" => (StorageType.String, SpecTypeId.String.Text),
            _ => null,
        };

        private static bool IsLengthName(string key) =>
            key.Contains("HEIGHT") || key.Contains("WIDTH") || key.Contains("OFFSET") || key.Contains("THICKNESS") || key.Contains("LENGTH") || key.Contains("ELEVATION");

        private void SetValue(Parameter p, JsonNode? value, string? kind, bool force)
        {
            if (value is null) return;
            object? v = p.StorageType switch
            {
                StorageType.String => value is JsonValue sv && sv.TryGetValue(out string? s) ? s : value.ToString(),
                StorageType.Integer => value is JsonValue bv && bv.TryGetValue(out bool b) ? (b ? 1 : 0) : value.GetValue<int>(),
                StorageType.Double => p.Definition.GetDataType() == SpecTypeId.Length ? L(value)
                    : p.Definition.GetDataType() == SpecTypeId.Area ? value.GetValue<double>() * unit * unit
                    : p.Definition.GetDataType() == SpecTypeId.Volume ? value.GetValue<double>() * unit * unit * unit
                    : p.Definition.GetDataType() == SpecTypeId.Angle ? value.GetValue<double>() * Math.PI / 180
                    : value.GetValue<double>(),
                StorageType.ElementId => byName.TryGetValue(value.ToString(), out Element? target) ? target.Id : new ElementId(value.GetValue<long>()),
                _ => null,
            };
            if (force) p.SetOnCreate(v);
            else switch (v)
            {
                case string s: p.Set(s); break;
                case int i: p.Set(i); break;
                case double d: p.Set(d); break;
                case ElementId id: p.Set(id); break;
            }
        }
    }

    // Writes the document in the model file form (positions and lengths in mm).
    public static void Save(Document document, string path, ICollection<ElementId>? selection = null)
    {
        const double mm = 304.8;
        JsonArray Pt(XYZ p) => new(Math.Round(p.X * mm, 3), Math.Round(p.Y * mm, 3), Math.Round(p.Z * mm, 3));
        string Id(ElementId id) => "e" + id.Value.ToString(CultureInfo.InvariantCulture);
        JsonArray Loop(CurveLoop loop) => new(loop.Points().Select(p => (JsonNode)Pt(p)).ToArray());
        var all = new FilteredElementCollector(document).ToList();
        IEnumerable<T> Of<T>() => all.OfType<T>();

        JsonObject Params(Element e)
        {
            var ps = new JsonObject();
            foreach (Parameter p in e.Parameters.Where(p => !p.IsReadOnly && p.HasValue))
            {
                string key = p.Definition is InternalDefinition { BuiltInParameter: not BuiltInParameter.INVALID } d ? d.BuiltInParameter.ToString() : p.Definition.Name;
                ForgeTypeId spec = p.Definition.GetDataType();
                string kind = p.StorageType switch
                {
                    StorageType.String => "string", StorageType.Integer => "integer", StorageType.ElementId => "element",
                    _ => spec == SpecTypeId.Length ? "length" : spec == SpecTypeId.Area ? "area" : spec == SpecTypeId.Volume ? "volume" : spec == SpecTypeId.Angle ? "angle" : "number",
                };
                JsonNode? value = p.StorageType switch
                {
                    StorageType.String => p.AsString(),
                    StorageType.Integer => p.AsInteger(),
                    StorageType.ElementId => p.AsElementId() == ElementId.InvalidElementId ? null : Id(p.AsElementId()),
                    _ => kind == "length" ? Math.Round(p.AsDouble() * mm, 6) : kind == "area" ? p.AsDouble() * mm * mm : kind == "volume" ? p.AsDouble() * mm * mm * mm : kind == "angle" ? p.AsDouble() * 180 / Math.PI : p.AsDouble(),
                };
                if (value is null) continue;
                ps[key] = new JsonObject { ["value"] = value, ["type"] = kind };
            }
            return ps;
        }

        JsonObject Item(Element e, JsonObject fields)
        {
            var o = new JsonObject { ["id"] = Id(e.Id) };
            foreach (var kv in fields.ToList()) { fields.Remove(kv.Key); o[kv.Key] = kv.Value; }
            o["parameters"] = Params(e);
            return o;
        }

        JsonArray Layers(HostObjAttributes t) => new((t.GetCompoundStructure()?.GetLayers() ?? new List<CompoundStructureLayer>())
            .Select(l => (JsonNode)new JsonObject { ["width"] = l.Width * mm, ["material"] = l.MaterialId == ElementId.InvalidElementId ? null : Id(l.MaterialId), ["function"] = l.Function.ToString() }).ToArray());

        var root = new JsonObject
        {
            ["title"] = document.Title,
            ["length_unit"] = "mm",
            ["project_info"] = new JsonObject(document.ProjectInformation?.Parameters.Where(p => p.StorageType == StorageType.String).Select(p => KeyValuePair.Create(p.Definition.Name, (JsonNode?)p.AsString())) ?? Array.Empty<KeyValuePair<string, JsonNode?>>()),
            ["phases"] = new JsonArray(Of<Phase>().Select(p => (JsonNode)p.Name).ToArray()),
            ["levels"] = new JsonArray(Of<Level>().Select(l => (JsonNode)Item(l, new JsonObject { ["name"] = l.Name, ["elevation"] = l.Elevation * mm })).ToArray()),
            ["materials"] = new JsonArray(Of<Material>().Select(m => (JsonNode)Item(m, new JsonObject { ["name"] = m.Name, ["class"] = m.MaterialClass, ["color"] = new JsonArray(m.Color.Red, m.Color.Green, m.Color.Blue) })).ToArray()),
            ["wall_types"] = new JsonArray(Of<WallType>().Select(t => (JsonNode)Item(t, new JsonObject { ["name"] = t.Name, ["kind"] = t.Kind.ToString(), ["layers"] = Layers(t) })).ToArray()),
            ["floor_types"] = new JsonArray(Of<FloorType>().Select(t => (JsonNode)Item(t, new JsonObject { ["name"] = t.Name, ["layers"] = Layers(t) })).ToArray()),
            ["text_note_types"] = new JsonArray(Of<TextNoteType>().Select(t => (JsonNode)Item(t, new JsonObject { ["name"] = t.Name })).ToArray()),
            ["dimension_types"] = new JsonArray(Of<DimensionType>().Select(t => (JsonNode)Item(t, new JsonObject { ["name"] = t.Name })).ToArray()),
            ["family_types"] = new JsonArray(Of<FamilySymbol>().Select(s => (JsonNode)Item(s, new JsonObject { ["category"] = s.Category?.BuiltInCategory.ToString(), ["family"] = s.FamilyName, ["name"] = s.Name })).ToArray()),
            ["walls"] = new JsonArray(Of<Wall>().Where(w => w.Location is LocationCurve).Select(w => (JsonNode)Item(w, new JsonObject
            {
                ["type"] = Id(w.GetTypeId()), ["level"] = Id(w.LevelId), ["start"] = Pt(((LocationCurve)w.Location!).Curve.GetEndPoint(0)), ["end"] = Pt(((LocationCurve)w.Location!).Curve.GetEndPoint(1)), ["flipped"] = w.Flipped,
            })).ToArray()),
            ["floors"] = new JsonArray(Of<Floor>().Where(f => f.Profile.Count > 0).Select(f => (JsonNode)Item(f, new JsonObject { ["type"] = Id(f.GetTypeId()), ["level"] = Id(f.LevelId), ["outline"] = Loop(f.Profile[0]) })).ToArray()),
            ["rooms"] = new JsonArray(Of<Room>().Select(r => (JsonNode)Item(r, new JsonObject
            {
                ["level"] = Id(r.LevelId), ["point"] = r.Location is LocationPoint lp ? Pt(lp.Point) : null,
                ["outline"] = r.Outline.Count > 0 ? Loop(r.Outline[0]) : null, ["holes"] = new JsonArray(r.Outline.Skip(1).Select(l => (JsonNode)Loop(l)).ToArray()),
            })).ToArray()),
            ["instances"] = new JsonArray(Of<FamilyInstance>().Where(i => i.OwnerViewId == ElementId.InvalidElementId).Select(i => (JsonNode)Item(i, new JsonObject
            {
                ["type"] = Id(i.GetTypeId()), ["level"] = i.LevelId == ElementId.InvalidElementId ? null : Id(i.LevelId), ["host"] = i.Host is null ? null : Id(i.Host.Id),
                ["location"] = i.Location is LocationPoint ip ? Pt(ip.Point) : null, ["rotation"] = (i.Location as LocationPoint)?.Rotation * 180 / Math.PI ?? 0,
            })).ToArray()),
            ["grids"] = new JsonArray(Of<Grid>().Where(g => g.Location is LocationCurve).Select(g => (JsonNode)Item(g, new JsonObject { ["name"] = g.Name, ["start"] = Pt(g.Curve.GetEndPoint(0)), ["end"] = Pt(g.Curve.GetEndPoint(1)) })).ToArray()),
            ["views"] = new JsonArray(Of<View>().Where(v => v is not ViewSheet && v.ViewType is not (ViewType.Schedule)).Select(v => (JsonNode)Item(v, new JsonObject
            {
                ["type"] = v.ViewType.ToString(), ["name"] = v.Name, ["level"] = v.GenLevel is null ? null : Id(v.GenLevel.Id), ["scale"] = v.Scale, ["template"] = v.IsTemplate,
                ["view_template"] = v.ViewTemplateId == ElementId.InvalidElementId ? null : Id(v.ViewTemplateId), ["detail_level"] = v.DetailLevel.ToString(), ["active"] = ReferenceEquals(document.ActiveView, v),
            })).ToArray()),
            ["sheets"] = new JsonArray(Of<ViewSheet>().Select(s => (JsonNode)Item(s, new JsonObject
            {
                ["number"] = s.SheetNumber, ["name"] = s.Name,
                ["viewports"] = new JsonArray(s.GetAllViewports().Select(id => (Viewport)document.GetElement(id)!).Select(vp => (JsonNode)new JsonObject { ["id"] = Id(vp.Id), ["view"] = Id(vp.ViewId), ["center"] = Pt(vp.GetBoxCenter()) }).ToArray()),
            })).ToArray()),
            ["dimensions"] = new JsonArray(Of<Dimension>().Select(d => (JsonNode)Item(d, new JsonObject
            {
                ["view"] = Id(d.OwnerViewId), ["references"] = new JsonArray(d.References.Select(r => (JsonNode)Id(r.ElementId)).ToArray()),
                ["line"] = new JsonArray(Pt(d.Curve.GetEndPoint(0)), Pt(d.Curve.GetEndPoint(1))), ["type"] = d.GetTypeId() == ElementId.InvalidElementId ? null : Id(d.GetTypeId()),
            })).ToArray()),
            ["text_notes"] = new JsonArray(Of<TextNote>().Select(t => (JsonNode)Item(t, new JsonObject { ["view"] = Id(t.OwnerViewId), ["text"] = t.Text, ["position"] = Pt(t.Coord), ["width"] = t.Width * mm, ["type"] = Id(t.GetTypeId()) })).ToArray()),
            ["lines"] = new JsonArray(Of<CurveElement>().Where(c => c.GeometryCurve.IsBound).Select(c => (JsonNode)Item(c, new JsonObject
            {
                ["view"] = c.OwnerViewId == ElementId.InvalidElementId ? null : Id(c.OwnerViewId), ["start"] = Pt(c.GeometryCurve.GetEndPoint(0)), ["end"] = Pt(c.GeometryCurve.GetEndPoint(1)), ["style"] = c.LineStyle?.Name,
            })).ToArray()),
            ["warnings"] = new JsonArray(document.GetWarnings().Select(w => (JsonNode)new JsonObject
            {
                ["description"] = w.GetDescriptionText(), ["severity"] = w.GetSeverity() == FailureSeverity.Error ? "error" : "warning",
                ["elements"] = new JsonArray(w.GetFailingElements().Where(document.Contains).Select(id => (JsonNode)Id(id)).ToArray()),
            }).ToArray()),
            ["selection"] = new JsonArray((selection ?? document.InitialSelection).Where(document.Contains).Select(id => (JsonNode)Id(id)).ToArray()),
        };
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }
}
