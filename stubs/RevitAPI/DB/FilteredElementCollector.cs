// Stand-in for Revit's API (Autodesk.Revit.DB.FilteredElementCollector): filters the in-memory document's elements (whole document, one view's, or a given id set).
using System.Collections;

namespace Autodesk.Revit.DB;

public class FilteredElementCollector : APIObject, IEnumerable<Element>
{
    private readonly Document document;
    private readonly List<Func<Element, bool>> conditions = new();

    public FilteredElementCollector(Document document) { this.document = document; }

    public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
    {
        this.document = document;
        var ids = new HashSet<long>(elementIds.Select(i => i.Value));
        conditions.Add(e => ids.Contains(e.Id.Value));
    }

    // Elements visible in the view: those it owns, and model elements (on its level when it is a plan), not hidden in it.
    public FilteredElementCollector(Document document, ElementId viewId)
    {
        this.document = document;
        if (document.GetElement(viewId) is not View view)
            throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
        conditions.Add(e => view.Shows(e));
    }

    private FilteredElementCollector Where(Func<Element, bool> condition) { conditions.Add(condition); return this; }

    /// <summary>
    /// The type is matched with IsInstanceOfType, so subclasses pass and any type is accepted,
    /// unlike Revit, which throws for classes such as Room that have no native counterpart.
    /// </summary>
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.Id.Value == (long)category);
    public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);
    public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);

    public IList<Element> ToElements() => this.ToList();
    public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
    public Element? FirstElement() => this.FirstOrDefault();
    public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;
    public int GetElementCount() => this.Count();

    /// <summary>
    /// A collector with no filter yields every element of the document in this stub, whereas Revit
    /// throws when a collector is iterated before any filter is applied.
    /// </summary>
    public IEnumerator<Element> GetEnumerator() =>
        document.AllElements.Where(e => conditions.All(c => c(e))).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static bool IsViewValidForElementIteration(Document document, ElementId viewId) => document.GetElement(viewId) is View view && !view.IsTemplate;
}
