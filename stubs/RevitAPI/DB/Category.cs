// Stand-in for Revit's API (Autodesk.Revit.DB.Category, Categories, CategoryNameMap, Settings, CategoryType): one category per built-in category id, made on first use per document.
using System.Collections;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB;

public enum CategoryType
{
    Invalid = 0,
    Model = 1,
    Annotation = 2,
    Internal = 3,
    AnalyticalModel = 4,
}

public class Category : APIObject
{
    private static readonly HashSet<BuiltInCategory> AnnotationCategories = new()
    {
        BuiltInCategory.OST_Dimensions, BuiltInCategory.OST_TextNotes, BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_GenericAnnotation,
        BuiltInCategory.OST_Grids, BuiltInCategory.OST_Sheets, BuiltInCategory.OST_RevisionClouds, BuiltInCategory.OST_Viewports,
        BuiltInCategory.OST_TitleBlocks,
    };

    internal Category(BuiltInCategory builtInCategory, string name, Category? parent = null)
    {
        BuiltInCategory = builtInCategory;
        Name = name;
        Parent = parent;
        Id = builtInCategory != BuiltInCategory.INVALID ? new ElementId(builtInCategory) : new ElementId(Interlocked.Increment(ref nextSubcategoryId));
        CategoryType = parent?.CategoryType ?? (builtInCategory == BuiltInCategory.OST_Materials ? CategoryType.Internal
            : AnnotationCategories.Contains(builtInCategory) ? CategoryType.Annotation : CategoryType.Model);
    }

    private static long nextSubcategoryId = 3000000;

    public ElementId Id { get; }
    public string Name { get; }
    public BuiltInCategory BuiltInCategory { get; }
    public CategoryType CategoryType { get; }
    public Category? Parent { get; }
    public CategoryNameMap SubCategories { get; } = new();
    public bool CanAddSubcategory => Parent is null && CategoryType != CategoryType.Internal;
    public bool get_AllowsVisibilityControl(View view) => view.CanCategoryBeHidden(Id);

    public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.get_Item(categoryId);
    public static Category? GetCategory(Document document, ElementId categoryId) =>
        document.Settings.Categories.FirstOrDefault(c => c.Id == categoryId) ?? document.Settings.Categories.SelectMany(c => c.SubCategories).FirstOrDefault(c => c.Id == categoryId);

    // The names the project's code compares with where they differ from the id; else "OST_StructuralColumns" -> "Structural Columns".
    private static readonly Dictionary<BuiltInCategory, string> Names = new()
    {
        [BuiltInCategory.OST_GenericModel] = "Generic Models", [BuiltInCategory.OST_SpecialityEquipment] = "Specialty Equipment",
        [BuiltInCategory.OST_CurtainWallPanels] = "Curtain Panels",
        [BuiltInCategory.OST_PipeCurves] = "Pipes", [BuiltInCategory.OST_DuctCurves] = "Ducts", [BuiltInCategory.OST_Conduit] = "Conduits",
        [BuiltInCategory.OST_CableTray] = "Cable Trays", [BuiltInCategory.OST_PipeFitting] = "Pipe Fittings",
    };

    internal static string NameOf(BuiltInCategory categoryId) =>
        Names.TryGetValue(categoryId, out string? name) ? name : Regex.Replace(categoryId.ToString().Replace("OST_", string.Empty), "(?<=[a-z])(?=[A-Z])", " ");
}

public class CategoryNameMap : APIObject, IEnumerable<Category>
{
    private readonly SortedDictionary<string, Category> items = new(StringComparer.Ordinal);

    public int Size => items.Count;
    public bool IsEmpty => items.Count == 0;
    internal void Add(Category category) => items[category.Name] = category;
    public IEnumerator<Category> GetEnumerator() => items.Values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Categories : APIObject, IEnumerable<Category>
{
    private readonly Dictionary<BuiltInCategory, Category> items = new();

    public Category get_Item(BuiltInCategory categoryId)
    {
        if (!items.TryGetValue(categoryId, out Category? category))
        {
            category = new Category(categoryId, Category.NameOf(categoryId));
            items[categoryId] = category;
        }
        return category;
    }

    public Category? get_Item(string name) => this.FirstOrDefault(c => c.Name == name);
    [System.Runtime.CompilerServices.IndexerName("ItemOf")] public Category this[BuiltInCategory categoryId] => get_Item(categoryId);

    /// <summary>
    /// This stub makes no checks. Revit throws when the parent cannot take a subcategory or the
    /// name is taken; here a same-named subcategory replaces the earlier one.
    /// </summary>
    public Category NewSubcategory(Category parentCategory, string name)
    {
        var sub = new Category(BuiltInCategory.INVALID, name, parentCategory);
        parentCategory.SubCategories.Add(sub);
        return sub;
    }

    public IEnumerator<Category> GetEnumerator()
    {
        foreach (BuiltInCategory id in Enum.GetValues<BuiltInCategory>())
            if (id != BuiltInCategory.INVALID) yield return get_Item(id);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Settings : APIObject
{
    public Categories Categories { get; } = new();
}
