// Stand-in for Revit's API (Autodesk.Revit.DB.Document): an in-memory store of elements by ElementId, with an undo log that transactions roll back.
namespace Autodesk.Revit.DB;

public class Document : APIObject
{
    private readonly Dictionary<long, Element> elements = new();
    private readonly List<Action> undoLog = new();
    private long nextId = 100000;

    public Document(Autodesk.Revit.ApplicationServices.Application application, string title, string pathName = "")
    {
        Application = application;
        Title = title;
        PathName = pathName;
        Create = new Autodesk.Revit.Creation.Document(this);
    }

    public Autodesk.Revit.ApplicationServices.Application Application { get; }
    public Autodesk.Revit.Creation.Document Create { get; }
    public Settings Settings { get; } = new();
    public string Title { get; set; }
    public string PathName { get; set; }
    public Guid CreationGUID { get; } = Guid.NewGuid();
    public bool IsFamilyDocument { get; set; }
    public bool IsWorkshared { get; set; }
    public override bool IsReadOnly => false;
    public bool IsModifiable => ActiveTransaction is not null;

    // The view the UI shows; the stand-in keeps it on the document (set by UIDocument.ActiveView or the model file).
    public View? ActiveView { get; set; }
    public ProjectInfo? ProjectInformation => new FilteredElementCollector(this).OfClass(typeof(ProjectInfo)).FirstElement() as ProjectInfo;
    public PhaseArray Phases => new PhaseArray(new FilteredElementCollector(this).OfClass(typeof(Phase)).Cast<Phase>().OrderBy(p => p.Id.Value));

    // The selection a model file starts with (the host puts it into the UIDocument's Selection).
    public ICollection<ElementId> InitialSelection { get; internal set; } = new List<ElementId>();
    public ProjectLocation? ActiveProjectLocation => new FilteredElementCollector(this).OfClass(typeof(ProjectLocation)).FirstElement() as ProjectLocation;
    public BindingMap ParameterBindings { get; } = new BindingMap();
    public Autodesk.Revit.DB.Architecture.Room? GetRoomAtPoint(XYZ point, Phase phase) =>
        new FilteredElementCollector(this).OfClass(typeof(Autodesk.Revit.DB.Architecture.Room)).Cast<Autodesk.Revit.DB.Architecture.Room>().FirstOrDefault(r => r.IsPointInRoom(point));

    internal Transaction? ActiveTransaction { get; set; }
    internal int OpenGroups { get; set; }
    internal int UndoMark => undoLog.Count;

    public Element? GetElement(ElementId id) => id is not null && elements.TryGetValue(id.Value, out Element? e) ? e : null;
    public Element? GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
    public Element? GetElement(Reference reference) => reference is null ? null : GetElement(reference.ElementId);

    internal bool Contains(ElementId id) => elements.ContainsKey(id.Value);
    internal IEnumerable<Element> AllElements => elements.Values.OrderBy(e => e.Id.Value).ToList();

    internal ElementId AddElement(Element element)
    {
        var id = new ElementId(++nextId);
        Track(() => elements.Remove(id.Value));
        Added.Add(id.Value);
        elements[id.Value] = element;
        return id;
    }

    // Elements that go when the element goes: hosted instances, view-owned elements, viewports of a view.
    internal IEnumerable<ElementId> DependentsOf(ElementId id) =>
        elements.Values.Where(e => e.OwnerViewId == id
                || (e is FamilyInstance fi && fi.Host?.Id == id)
                || (e is Viewport vp && (vp.ViewId == id || vp.SheetId == id)))
            .Select(e => e.Id).ToList();

    public ICollection<ElementId> Delete(ElementId elementId)
    {
        if (!elements.ContainsKey(elementId.Value))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
        var deleted = new List<ElementId>();
        DeleteCascade(elementId, deleted);
        return deleted;
    }

    public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
    {
        var deleted = new List<ElementId>();
        foreach (ElementId id in elementIds.ToList())
            if (elements.ContainsKey(id.Value)) DeleteCascade(id, deleted);
        return deleted;
    }

    private void DeleteCascade(ElementId id, List<ElementId> deleted)
    {
        if (!elements.TryGetValue(id.Value, out Element? element)) return;
        foreach (ElementId dependent in DependentsOf(id)) DeleteCascade(dependent, deleted);
        Track(() => elements[id.Value] = element);
        Deleted.Add(id.Value);
        elements.Remove(id.Value);
        deleted.Add(id);
    }

    public void Regenerate() { }

    public bool Close() => Close(true);
    public bool Close(bool saveModified)
    {
        if (ActiveTransaction is not null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has an open transaction.");
        Application.Forget(this);
        return true;
    }

    // Pairs of element ids whose geometry is joined (JoinGeometryUtils).
    internal HashSet<(long, long)> Joins { get; } = new();

    // Display units (metric unless the model file says otherwise).
    internal Units DocumentUnits { get; set; } = new Units(UnitSystem.Metric);
    public Units GetUnits() => DocumentUnits;
    public void SetUnits(Units units) => DocumentUnits = units;

    // The default type of a group: the one set (by the model file), else the first type of that kind.
    internal Dictionary<ElementTypeGroup, ElementId> DefaultTypes { get; } = new();

    public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
    {
        if (DefaultTypes.TryGetValue(defaultTypeId, out ElementId? id) && Contains(id)) return id;
        Type? kind = defaultTypeId switch
        {
            ElementTypeGroup.WallType => typeof(WallType),
            ElementTypeGroup.TextNoteType => typeof(TextNoteType),
            ElementTypeGroup.LinearDimensionType => typeof(DimensionType),
            ElementTypeGroup.ViewTypeFloorPlan or ElementTypeGroup.ViewTypeSheet => typeof(ViewFamilyType),
            _ => null,
        };
        return kind is null ? ElementId.InvalidElementId : new FilteredElementCollector(this).OfClass(kind).FirstElementId();
    }

    // Warnings standing in the model (from the model file), and those raised by the transaction being committed.
    internal List<FailureMessage> Warnings { get; } = new();
    internal List<FailureMessage> PendingFailures { get; } = new();
    public IList<FailureMessage> GetWarnings() => Warnings.ToList();

    // What the open transaction added, changed and deleted (for Application.DocumentChanged).
    internal HashSet<long> Added { get; } = new();
    internal HashSet<long> Modified { get; } = new();
    internal HashSet<long> Deleted { get; } = new();

    internal void Track(Action undo, ElementId changed)
    {
        Track(undo);
        Modified.Add(changed.Value);
    }

    internal void RaiseChanged()
    {
        var added = Added.Where(elements.ContainsKey).Select(i => new ElementId(i)).ToList();
        var deleted = Deleted.Where(i => !elements.ContainsKey(i) && !Added.Contains(i)).Select(i => new ElementId(i)).ToList();
        var modified = Modified.Where(i => elements.ContainsKey(i) && !Added.Contains(i)).Select(i => new ElementId(i)).ToList();
        ClearChanges();
        if (added.Count + deleted.Count + modified.Count > 0) Application.RaiseDocumentChanged(this, added, modified, deleted);
    }

    internal void ClearChanges() { Added.Clear(); Modified.Clear(); Deleted.Clear(); }

    // ---- undo log used by Transaction, SubTransaction and TransactionGroup ----
    internal void Track(Action undo)
    {
        if (!IsModifiable) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
        undoLog.Add(undo);
    }

    internal void RollBackTo(int mark)
    {
        for (int i = undoLog.Count - 1; i >= mark; i--) undoLog[i]();
        undoLog.RemoveRange(mark, undoLog.Count - mark);
    }

    internal void ForgetUndoIfClosed()
    {
        if (ActiveTransaction is null && OpenGroups == 0) undoLog.Clear();
    }

    public override bool Equals(object? obj) => ReferenceEquals(this, obj);
    public override int GetHashCode() => CreationGUID.GetHashCode();

    // Export stands in for what only Revit draws: no PDF is written (false); each image is a blank 1x1 PNG named after the view.
    public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options) => false;
    public void ExportImage(ImageExportOptions options)
    {
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==");
        foreach (ElementId id in options.ViewIds)
            File.WriteAllBytes(options.FilePath + " - " + (GetElement(id)?.Name ?? id.ToString()) + ".png", png);
    }

    private WorksetTable? worksetTable;
    public WorksetTable GetWorksetTable() => worksetTable ??= new WorksetTable();

    // A family document's own family (set when the document is made), its parameters and types, and its form factory.
    public Family? OwnerFamily { get; internal set; }
    private FamilyManager? familyManager;
    public FamilyManager? FamilyManager => IsFamilyDocument ? familyManager ??= new FamilyManager() : null;
    public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate => new(this);

    // Family documents: one per family of this document, kept so their element ids stay the same on each edit.
    private readonly Dictionary<long, Document> familyDocuments = new();
    public Document EditFamily(Family family)
    {
        if (IsFamilyDocument || !family.IsEditable) throw new Autodesk.Revit.Exceptions.ArgumentException("The family cannot be edited.");
        if (!familyDocuments.TryGetValue(family.Id.Value, out Document? familyDocument))
            familyDocuments[family.Id.Value] = familyDocument = new Document(Application, family.Name + ".rfa") { IsFamilyDocument = true };
        return familyDocument;
    }

    // Loads this family document into a project: the family of the same name is reloaded (when the options allow) or a new one is made.
    public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
    {
        string name = System.IO.Path.GetFileNameWithoutExtension(Title);
        Family? family = new FilteredElementCollector(targetDocument).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == name);
        if (family is not null && !familyLoadOptions.OnFamilyFound(true, out _)) return family;
        if (family is null)
        {
            using var t = new Transaction(targetDocument, "Load Family");
            t.Start();
            family = new Family(targetDocument, OwnerFamily?.FamilyCategory?.BuiltInCategory ?? BuiltInCategory.OST_GenericAnnotation, name);
            new FamilySymbol(targetDocument, family.FamilyCategory.BuiltInCategory, FamilyManager?.CurrentType?.Name ?? name) { Family = family };
            t.Commit();
        }
        targetDocument.familyDocuments[family.Id.Value] = this;
        return family;
    }

    // Loads a family file. A family file here is a small JSON object: {"category": "OST_...", "format": "<year>", "types": [names],
    // "parameters": [{"name", "type": "string|length|number|integer", "instance": bool}]}; instances placed later get its instance parameters.
    public bool LoadFamily(string filename, out Family family)
    {
        var root = (System.Text.Json.Nodes.JsonObject)System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(filename))!;
        string name = System.IO.Path.GetFileNameWithoutExtension(filename);
        family = new FilteredElementCollector(this).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == name)!;
        if (family is not null) return false;
        var category = Enum.Parse<BuiltInCategory>(root["category"]!.ToString());
        var parameters = (root["parameters"] as System.Text.Json.Nodes.JsonArray ?? new()).Select(p => (Name: p!["name"]!.ToString(), Type: p["type"]?.ToString() switch
            { "length" or "number" => StorageType.Double, "integer" => StorageType.Integer, _ => StorageType.String }, Instance: p["instance"]?.GetValue<bool>() ?? true)).ToList();
        family = new Family(this, category, name);
        family.InstanceParameters.AddRange(parameters.Where(p => p.Instance).Select(p => (p.Name, p.Type, (ForgeTypeId?)null)));
        foreach (string typeName in (root["types"] as System.Text.Json.Nodes.JsonArray ?? new()).Select(n => n!.ToString()))
        {
            var symbol = new FamilySymbol(this, category, typeName) { Family = family };
            foreach (var p in parameters.Where(p => !p.Instance)) symbol.AddParameter(p.Name, p.Type, p.Type == StorageType.String ? string.Empty : 0.0);
        }
        return true;
    }

    public void SaveAs(string filepath, SaveAsOptions options)
    {
        if (System.IO.File.Exists(filepath) && !options.OverwriteExistingFile) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file already exists.");
        Autodesk.Revit.ApplicationServices.ModelFile.Save(this, filepath);
        PathName = filepath;
        Title = System.IO.Path.GetFileName(filepath);
    }
}

public class SaveAsOptions : APIObject
{
    public bool OverwriteExistingFile { get; set; }
}
