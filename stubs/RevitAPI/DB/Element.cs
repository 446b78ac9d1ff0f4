// Stand-in for Revit's API (Autodesk.Revit.DB.Element): an element of the in-memory document, with its parameters (stored or computed), type, level, location and owner view.
namespace Autodesk.Revit.DB;

public partial class Element : APIObject
{
    private string name = string.Empty;
    private ElementId typeId = ElementId.InvalidElementId;
    private ElementId levelId = ElementId.InvalidElementId;
    private ElementId ownerViewId = ElementId.InvalidElementId;
    private ElementId createdPhaseId = ElementId.InvalidElementId;
    private ElementId demolishedPhaseId = ElementId.InvalidElementId;
    private ElementId groupId = ElementId.InvalidElementId;
    private Location? location;
    private Category? category;
    private bool pinned;
    private readonly List<Parameter> parameters = new();

    // Creates the element in the document (inside an open transaction, as Revit's creation methods require).
    public Element(Document document, BuiltInCategory builtInCategory = BuiltInCategory.INVALID)
    {
        Document = document;
        if (builtInCategory != BuiltInCategory.INVALID) category = document.Settings.Categories.get_Item(builtInCategory);
        Id = document.AddElement(this);
        UniqueId = document.CreationGUID.ToString() + "-" + Id.Value.ToString("x8");
    }

    public Document Document { get; }
    public ElementId Id { get; }
    public string UniqueId { get; }
    public override bool IsValidObject => Document.Contains(Id);

    // An element with no name of its own shows its type's name (walls, floors, ...), as in Revit.
    public virtual string Name
    {
        get => name.Length == 0 && typeId != ElementId.InvalidElementId && Document.GetElement(typeId) is Element type ? type.Name : name;
        set => Change(ref name, value, v => name = v);
    }

    public virtual Category? Category { get => category; set => Change(ref category, value, v => category = v); }
    public virtual ElementId LevelId { get => levelId; set => Change(ref levelId, value, v => levelId = v); }
    public ElementId OwnerViewId { get => ownerViewId; set => Change(ref ownerViewId, value, v => ownerViewId = v); }
    public bool ViewSpecific => ownerViewId != ElementId.InvalidElementId;
    public virtual Location? Location
    {
        get => location;
        set { if (value is not null) value.Owner = this; Change(ref location, value, v => location = v); }
    }
    public bool Pinned { get => pinned; set => Change(ref pinned, value, v => pinned = v); }
    public ElementId GroupId { get => groupId; set => Change(ref groupId, value, v => groupId = v); }
    public ElementId CreatedPhaseId { get => createdPhaseId; set => Change(ref createdPhaseId, value, v => createdPhaseId = v); }
    public ElementId DemolishedPhaseId { get => demolishedPhaseId; set => Change(ref demolishedPhaseId, value, v => demolishedPhaseId = v); }
    /// <summary>
    /// Always the invalid id in this stub, where Revit gives the assembly instance the element
    /// belongs to.
    /// </summary>
    public ElementId AssemblyInstanceId => ElementId.InvalidElementId;
    public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
    /// <summary>
    /// Always null in this stub, where Revit gives the design option that holds the element, if
    /// any.
    /// </summary>
    public DesignOption? DesignOption => null;

    public ElementId GetTypeId() => typeId;
    public void ChangeTypeId(ElementId typeId) => Change(ref this.typeId, typeId, v => this.typeId = v);
    // Sets the type when the element is made (stand-in creation helper).
    public void SetTypeIdOnCreate(ElementId id) => typeId = id;

    public bool IsHidden(View view) => view.Hides(Id);
    public bool CanBeHidden(View view) => !(this is View) && !(this is ElementType);

    /// <summary>
    /// Only equality of phase ids is checked here, so any phase other than the created or
    /// demolished one gives Existing; Revit orders the phases and can also answer Future, Past or
    /// None.
    /// </summary>
    public virtual ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId) =>
        demolishedPhaseId == phaseId ? ElementOnPhaseStatus.Demolished : createdPhaseId == phaseId ? ElementOnPhaseStatus.New : ElementOnPhaseStatus.Existing;
    /// <summary>
    /// Always true in this stub, where Revit answers false for elements whose phases cannot be
    /// changed.
    /// </summary>
    public bool ArePhasesModifiable() => true;
    // Model elements carry phases; types, views and annotations do not.
    public bool HasPhases() => this is not ElementType && this is not View && Category?.CategoryType == CategoryType.Model && OwnerViewId == ElementId.InvalidElementId;
    public bool IsPhaseCreatedValid(ElementId createdPhaseId) => HasPhases() && Document.GetElement(createdPhaseId) is Phase;

    /// <summary>
    /// Asking for paint materials gives an empty list in this stub, where Revit returns the
    /// materials painted on the element's faces.
    /// </summary>
    public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
        returnPaintMaterials
            ? new List<ElementId>()
            : Parameters.Where(p => p.StorageType == StorageType.ElementId && Document.GetElement(p.AsElementId()) is Material).Select(p => p.AsElementId()).Distinct().ToList();

    public double GetMaterialVolume(ElementId materialId) => GetMaterialIds(false).Contains(materialId) ? MaterialVolume() : 0.0;
    protected virtual double MaterialVolume() => 0.0;

    public IList<ElementId> GetDependentElements(ElementFilter? filter) =>
        Document.DependentsOf(Id).Where(id => filter is null || filter.PassesFilter(Document.GetElement(id))).ToList();

    // Bounding box from the element's stored geometry; null when it has none.
    public BoundingBoxXYZ? get_BoundingBox(View? view)
    {
        // The view argument is ignored in this stub, where Revit returns the box of the element as
        // it is shown in that view when a view is given.
        return ComputeBoundingBox();
    }

    protected virtual BoundingBoxXYZ? ComputeBoundingBox()
    {
        switch (Location)
        {
            case LocationCurve lc:
            {
                XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                double h = ModelHeight();
                return new BoundingBoxXYZ
                {
                    Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                    Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z) + h),
                };
            }
            case LocationPoint lp when this is FamilyInstance tb && Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks:
                // A title block spans its sheet (SHEET_WIDTH x SHEET_HEIGHT) up and right from its point.
                return new BoundingBoxXYZ { Min = lp.Point, Max = lp.Point + new XYZ(TypeOrInstance(tb, BuiltInParameter.SHEET_WIDTH), TypeOrInstance(tb, BuiltInParameter.SHEET_HEIGHT), 0) };
            case LocationPoint lp when this is FamilyInstance fi && (fi.Host is Wall || Category?.BuiltInCategory is BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows):
            {
                // A door, window or other wall-hosted instance spans its width along its hand and its host wall's thickness across.
                XYZ w = fi.HandOrientation * (TypeOrInstance(fi, BuiltInParameter.WINDOW_WIDTH) / 2), t = fi.FacingOrientation * (((fi.Host as Wall)?.Width ?? 0.0) / 2);
                XYZ half = new XYZ(Math.Abs(w.X) + Math.Abs(t.X), Math.Abs(w.Y) + Math.Abs(t.Y), 0.0);
                return new BoundingBoxXYZ { Min = lp.Point - half, Max = lp.Point + half + new XYZ(0, 0, ModelHeight()) };
            }
            case LocationPoint lp:
            {
                XYZ half = new XYZ(0.5, 0.5, 0.0);
                return new BoundingBoxXYZ { Min = lp.Point - half, Max = lp.Point + half + new XYZ(0, 0, ModelHeight()) };
            }
            default:
                return null;
        }
    }

    protected virtual double ModelHeight() => 0.0;

    // The built-in parameter, or one declared under its name, of the type, else of the instance.
    protected static double TypeOrInstance(FamilyInstance fi, BuiltInParameter p) =>
        (fi.Symbol?.LookupParameter(BuiltInParameterNames.NameOf(p)) ?? fi.LookupParameter(BuiltInParameterNames.NameOf(p)))?.AsDouble() ?? 0.0;

    /// <summary>
    /// The options are ignored in this stub, where Revit uses their view and detail level to choose
    /// the geometry it returns.
    /// </summary>
    public virtual GeometryElement? get_Geometry(Options options) => GeometryElement.FromElement(this);
    public GeometryObject? GetGeometryObjectFromReference(Reference reference) => reference.FaceIndex is int i && i >= 0 ? get_Geometry(new Options())?.OfType<Solid>().SelectMany(s => s.Faces).FirstOrDefault(f => f.Index == i) : null;

    // ---- parameters ----
    public ParameterSet Parameters => new ParameterSet(parameters);
    public IList<Parameter> GetOrderedParameters() => parameters.ToList();
    public IList<Parameter> GetParameters(string name) => parameters.Where(p => p.Definition.Name == name).ToList();
    public Parameter? LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);
    public Parameter? get_Parameter(BuiltInParameter parameterId) =>
        parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);
    public Parameter? get_Parameter(Guid guid) => parameters.FirstOrDefault(p => p.Definition is ExternalDefinition d && d.GUID == guid);
    public Parameter? get_Parameter(Definition definition) => parameters.FirstOrDefault(p => ReferenceEquals(p.Definition, definition) || p.Definition.Name == definition.Name);

    // Stand-in helpers that give the element a parameter (replacing one of the same id/name).
    public Parameter AddParameter(BuiltInParameter parameterId, StorageType storageType, object? value, ForgeTypeId? dataType = null, bool isReadOnly = false)
    {
        parameters.RemoveAll(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);
        var parameter = new Parameter(this, new InternalDefinition(BuiltInParameterNames.NameOf(parameterId), parameterId, dataType ?? DefaultDataType(storageType)), storageType, value, isReadOnly);
        parameters.Add(parameter);
        return parameter;
    }

    public Parameter AddParameter(string name, StorageType storageType, object? value, ForgeTypeId? dataType = null, bool isReadOnly = false, Guid? sharedGuid = null)
    {
        parameters.RemoveAll(p => p.Definition.Name == name && p.Definition is not InternalDefinition { BuiltInParameter: not BuiltInParameter.INVALID });
        Definition definition = sharedGuid is Guid guid
            ? new ExternalDefinition(name, guid, dataType ?? DefaultDataType(storageType))
            : new InternalDefinition(name, BuiltInParameter.INVALID, dataType ?? DefaultDataType(storageType));
        var parameter = new Parameter(this, definition, storageType, value, isReadOnly);
        parameters.Add(parameter);
        return parameter;
    }

    public Parameter AddComputedParameter(BuiltInParameter parameterId, StorageType storageType, Func<object?> compute, ForgeTypeId? dataType = null)
    {
        parameters.RemoveAll(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);
        var parameter = new Parameter(this, new InternalDefinition(BuiltInParameterNames.NameOf(parameterId), parameterId, dataType ?? DefaultDataType(storageType)), storageType, compute);
        parameters.Add(parameter);
        return parameter;
    }

    // The types this element may take: the document's types of its own category.
    public ICollection<ElementId> GetValidTypes() =>
        Document.AllElements.OfType<ElementType>().Where(t => t.Category is not null && t.Category.Id == Category?.Id).Select(t => t.Id).ToList();

    private static ForgeTypeId DefaultDataType(StorageType storageType) =>
        storageType == StorageType.String ? SpecTypeId.String.Text : storageType == StorageType.Integer ? SpecTypeId.Int : storageType == StorageType.Double ? SpecTypeId.Number : new ForgeTypeId();

    // Sets a field and records how to undo it in the open transaction.
    protected void Change<T>(ref T field, T value, Action<T> restore)
    {
        T old = field;
        Document.Track(() => restore(old), Id);
        field = value;
    }
}
