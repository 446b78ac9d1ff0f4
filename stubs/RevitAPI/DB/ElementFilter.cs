// Stand-in for Revit's API (Autodesk.Revit.DB element filters): the filters the code passes to collectors, each testing an element of the in-memory model.
namespace Autodesk.Revit.DB;

public abstract class ElementFilter : APIObject
{
    protected ElementFilter(bool inverted = false) { Inverted = inverted; }

    public bool Inverted { get; }
    /// <summary>
    /// A null element fails the filter here, where Revit throws an argument exception for a null
    /// element.
    /// </summary>
    public bool PassesFilter(Element element) => element is not null && Test(element) != Inverted;
    protected abstract bool Test(Element element);
}

public class ElementCategoryFilter : ElementFilter
{
    private readonly ElementId categoryId;

    public ElementCategoryFilter(BuiltInCategory category, bool inverted = false) : this(new ElementId(category), inverted) { }
    public ElementCategoryFilter(ElementId categoryId, bool inverted = false) : base(inverted) { this.categoryId = categoryId; }

    protected override bool Test(Element element) => element.Category?.Id == categoryId;
}

public class ElementMulticategoryFilter : ElementFilter
{
    private readonly HashSet<long> categoryIds;

    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted = false) : base(inverted) { categoryIds = categories.Select(c => (long)c).ToHashSet(); }
    public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted = false) : base(inverted) { this.categoryIds = categoryIds.Select(c => c.Value).ToHashSet(); }

    protected override bool Test(Element element) => element.Category is not null && categoryIds.Contains(element.Category.Id.Value);
}

public class ElementClassFilter : ElementFilter
{
    private readonly Type type;

    public ElementClassFilter(Type type, bool inverted = false) : base(inverted) { this.type = type; }

    protected override bool Test(Element element) => type.IsInstanceOfType(element);
}

public class ElementIsElementTypeFilter : ElementFilter
{
    public ElementIsElementTypeFilter(bool inverted = false) : base(inverted) { }

    protected override bool Test(Element element) => element is ElementType;
}

public class LogicalOrFilter : ElementFilter
{
    private readonly List<ElementFilter> filters;

    public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : this(new List<ElementFilter> { filter1, filter2 }) { }
    public LogicalOrFilter(IList<ElementFilter> filters) { this.filters = filters.ToList(); }

    protected override bool Test(Element element) => filters.Any(f => f.PassesFilter(element));
}

public class BoundingBoxIntersectsFilter : ElementFilter
{
    private readonly Outline outline;
    private readonly double tolerance;

    public BoundingBoxIntersectsFilter(Outline outline, bool inverted = false) : this(outline, 0.0, inverted) { }
    public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted = false) : base(inverted) { this.outline = outline; this.tolerance = tolerance; }

    protected override bool Test(Element element) =>
        element.get_BoundingBox(null) is BoundingBoxXYZ box && outline.Intersects(new Outline(box.Min, box.Max), tolerance);
}

public class ElementIntersectsSolidFilter : ElementFilter
{
    private readonly Solid solid;

    public ElementIntersectsSolidFilter(Solid solid, bool inverted = false) : base(inverted) { this.solid = solid; }

    // Compares bounding boxes: the stand-in does no solid booleans.
    protected override bool Test(Element element) =>
        element.get_BoundingBox(null) is BoundingBoxXYZ box && solid.GetBoundingBox() is BoundingBoxXYZ s
        && new Outline(s.Min, s.Max).Intersects(new Outline(box.Min, box.Max), 0.0);
}

public class ElementParameterFilter : ElementFilter
{
    private readonly List<FilterRule> rules;

    public ElementParameterFilter(FilterRule rule, bool inverted = false) : base(inverted) { rules = new List<FilterRule> { rule }; }
    public ElementParameterFilter(IList<FilterRule> rules, bool inverted = false) : base(inverted) { this.rules = rules.ToList(); }

    protected override bool Test(Element element) => rules.All(r => r.ElementPasses(element));
}

public abstract class FilterRule : APIObject
{
    public abstract bool ElementPasses(Element element);
}

public class ParameterValueProvider : APIObject
{
    public ParameterValueProvider(ElementId parameter) { Parameter = parameter; }

    public ElementId Parameter { get; }

    internal Parameter? Find(Element element) =>
        element.Parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.Id == Parameter);
}

public abstract class FilterNumericRuleEvaluator : APIObject
{
    internal abstract bool Evaluate(long actual, long expected);
}

public class FilterNumericEquals : FilterNumericRuleEvaluator
{
    internal override bool Evaluate(long actual, long expected) => actual == expected;
}

public class FilterElementIdRule : FilterRule
{
    private readonly ParameterValueProvider provider;
    private readonly FilterNumericRuleEvaluator evaluator;
    private readonly ElementId value;

    public FilterElementIdRule(ParameterValueProvider valueProvider, FilterNumericRuleEvaluator evaluator, ElementId ruleValue)
    {
        provider = valueProvider; this.evaluator = evaluator; value = ruleValue;
    }

    public override bool ElementPasses(Element element) =>
        provider.Find(element) is Parameter p && p.StorageType == StorageType.ElementId && evaluator.Evaluate(p.AsElementId().Value, value.Value);
}

public class ElementDesignOptionFilter : ElementFilter
{
    private readonly ElementId designOptionId;

    public ElementDesignOptionFilter(ElementId designOptionId, bool inverted = false) : base(inverted) { this.designOptionId = designOptionId; }

    protected override bool Test(Element element) => (element.DesignOption?.Id ?? ElementId.InvalidElementId) == designOptionId;
}
