/*
 * Collects line elements from a Revit document, measures them, and feeds the results to the shared
 * LineLengthMath report and serialization routines. A caller typically lists scope options with
 * AvailableLevels, AvailableViews and AvailableLineStyles, then calls CollectLines to get
 * line-category curve elements in the chosen scope, then CalculateLengths to bucket them by line
 * style with length, level and sampled geometry. The report methods at the end take those buckets
 * and convert feet-based tolerances and lengths for LineLengthMath. Cancellation is signalled by
 * throwing LineLengthCancelledException from the collection and measurement loops, and progress
 * callbacks are isolated so they cannot abort the work.
 */
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.LineLength;

/// <summary>
/// Revit-owned line collection and measurement service.
/// </summary>
public static partial class LineLengthService
{
    private static void CheckCancelled(Func<bool>? cancelled)
    {
        // The callback is polled once per element in CollectLines and CalculateLengths, so a
        // cancel request stops the loop before the next element rather than mid-element.
        if (cancelled is not null && cancelled())
        {
            throw new LineLengthCancelledException();
        }
    }

    private static void NotifyProgress(Action<int, int>? progress, int current, int total)
    {
        // A null callback simply disables reporting; callers pass it straight through from their
        // own optional parameter.
        if (progress is null)
        {
            return;
        }

        try
        {
            progress(current, total);
        }
        catch
        {
            // Never let a UI-status callback fault the Revit API task.
        }
    }

    /// <summary>
    /// Matched against ViewType.ToString() with ordinal comparison, so entries must equal the enum
    /// member names exactly, including case.
    /// </summary>
    private static readonly HashSet<string> ExcludedViewTypeNames =
        new(StringComparer.Ordinal)
        {
            "DrawingSheet",
            "ProjectBrowser",
            "SystemBrowser",
            "Schedule",
            "ColumnSchedule",
            "PanelSchedule",
            "Report",
            "CostReport",
            "LoadsReport",
            "PresureLossReport",
            "Legend",
            "Walkthrough",
            "Rendering",
            "Internal",
            "Undefined",
        };

    /// <summary>
    /// The returned name is the bucket key in CalculateLengths and is compared against the caller's
    /// style filter, so it is trimmed the same way as the names returned by AvailableLineStyles.
    /// Non-curve elements, a missing or blank style name, and any API failure all map to the one
    /// "&lt;Unnamed Style&gt;" bucket.
    /// </summary>
    public static string LineStyleName(Element line)
    {
        if (line is CurveElement curve)
        {
            try
            {
                Element lineStyle = curve.LineStyle;
                if (lineStyle is not null && !string.IsNullOrWhiteSpace(lineStyle.Name))
                {
                    return lineStyle.Name.Trim();
                }
            }
            catch
            {
                // Fall through to the unnamed bucket below.
            }
        }

        return "<Unnamed Style>";
    }

    /// <summary>
    /// Build a label-bearing scope choice for the given level id.
    /// </summary>
    private static ScopeChoice? ResolveLevelChoice(Document? doc, ElementId? levelId)
    {
        if (doc is null || levelId is null || levelId == ElementId.InvalidElementId)
        {
            return null;
        }

        // Besides InvalidElementId, any id whose signed value is negative (with -1 as the fallback
        // when it cannot be read) is rejected, so only positive element ids reach GetElement.
        if (Ids.SignedOr(levelId, -1L) < 0L)
        {
            return null;
        }

        Element? level = null;
        try
        {
            level = doc.GetElement(levelId);
        }
        catch
        {
            level = null;
        }

        if (level is null)
        {
            return null;
        }

        // The choice carries the level's own Id, not the incoming levelId, and a null name is
        // replaced so the choice always has a displayable name.
        string levelName = level.Name ?? "<Unnamed Level>";
        return new ScopeChoice(levelName, level.Id, null);
    }

    /// <summary>
    /// Read an element's level-host parameter and resolve it to an
    /// actual Level element. Short-circuits as soon as one host
    /// parameter returns a LevelId.
    /// </summary>
    private static ScopeChoice? ParameterLevelChoice(
        Document? doc,
        Element? element,
        params BuiltInParameter[] bipIds)
    {
        // The parameters are tried in the order given; the first one that holds an ElementId
        // resolving to an element wins, and parameters that are missing, empty, not
        // ElementId-typed or fail to read are skipped.
        if (doc is null || element is null || bipIds is null)
        {
            return null;
        }

        foreach (BuiltInParameter bip in bipIds)
        {
            Parameter? parameter = null;
            try
            {
                parameter = element.get_Parameter(bip);
            }
            catch
            {
                parameter = null;
            }

            if (parameter is null || !parameter.HasValue)
            {
                continue;
            }

            try
            {
                if (parameter.StorageType == StorageType.ElementId)
                {
                    ElementId idValue = parameter.AsElementId();
                    ScopeChoice? resolved = ResolveLevelChoice(doc, idValue);
                    if (resolved is not null)
                    {
                        return resolved;
                    }
                }
            }
            catch
            {
                // Continue with the next host parameter.
            }
        }

        return null;
    }

    /// <summary>
    /// The level a line belongs to: its own level id, else the generating level of the plan view
    /// that owns it (detail lines). Null when none resolves.
    /// </summary>
    public static ScopeChoice? AssociatedLevel(Document? doc, Element? line)
    {
        if (doc is null || line is null)
        {
            return null;
        }

        ScopeChoice? level = null;
        try
        {
            // The line's own LevelId is tried first; a negative or invalid id yields null here and
            // moves on to the owner-view fallback.
            level = ResolveLevelChoice(doc, line.LevelId);
        }
        catch
        {
            level = null;
        }

        if (level is null)
        {
            try
            {
                // The property pattern matches only when the owner view exists, is a View, and
                // reports a generating Level, so lines owned by drafting or section views without
                // one stay unassigned.
                if (doc.GetElement(line.OwnerViewId) is View { GenLevel: Level genLevel })
                {
                    level = ResolveLevelChoice(doc, genLevel.Id);
                }
            }
            catch
            {
                level = null;
            }
        }

        return level;
    }

    /// <summary>
    /// List every level in the project, sorted by elevation and name.
    /// </summary>
    public static List<ScopeChoice> AvailableLevels(Document? doc)
    {
        var items = new List<ScopeChoice>();
        if (doc is null)
        {
            return items;
        }

        // Elevation is kept beside each choice only for sorting; it is dropped once the list is
        // ordered.
        var levelRows = new List<(double Elevation, ScopeChoice Choice)>();
        try
        {
            foreach (Element element in new FilteredElementCollector(doc)
                         .OfClass(typeof(Level))
                         .WhereElementIsNotElementType())
            {
                if (element is not Level level)
                {
                    continue;
                }

                string levelName = level.Name ?? "<Unnamed Level>";
                ScopeChoice choice = new(levelName, level.Id, null);
                double elevation = 0.0;
                try
                {
                    // A level whose elevation cannot be read sorts as if it sat at elevation zero.
                    elevation = level.Elevation;
                }
                catch
                {
                    elevation = 0.0;
                }

                levelRows.Add((elevation, choice));
            }
        }
        catch
        {
            return items;
        }

        // Ordering is elevation, then name ignoring case, then id value, so levels sharing
        // elevation and name still get a stable order.
        levelRows.Sort((a, b) =>
        {
            int cmp = a.Elevation.CompareTo(b.Elevation);
            if (cmp != 0) return cmp;
            cmp = string.Compare(a.Choice.Name, b.Choice.Name, StringComparison.OrdinalIgnoreCase);
            if (cmp != 0) return cmp;
            return a.Choice.IdValue.CompareTo(b.Choice.IdValue);
        });

        // Counting uses ordinal comparison, so names differing only by case are not treated as
        // duplicates and keep their plain labels.
        var nameCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach ((double _, ScopeChoice choice) in levelRows)
        {
            nameCounts.TryGetValue(choice.Name, out int current);
            nameCounts[choice.Name] = current + 1;
        }

        foreach ((double _, ScopeChoice choice) in levelRows)
        {
            if (nameCounts.TryGetValue(choice.Name, out int count) && count > 1)
            {
                // Only duplicated names get a disambiguated label; for two levels named "Level 1"
                // with ids 311 and 694 the labels become "Level 1 [ID 311]" and "Level 1 [ID
                // 694]".
                choice.Label = $"{choice.Name} [ID {choice.IdValue}]";
            }

            items.Add(choice);
        }

        return items;
    }

    private static bool IsSupportedLineScopeView(View? view)
    {
        if (view is null)
        {
            return false;
        }

        try
        {
            // View templates are rejected first, and a failure reading IsTemplate also rejects the
            // view.
            if (view.IsTemplate)
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        string viewType;
        try
        {
            viewType = view.ViewType.ToString();
        }
        catch
        {
            // An unreadable view type becomes an empty string, which is not in the excluded set,
            // so the decision falls to the class check below.
            viewType = string.Empty;
        }

        if (ExcludedViewTypeNames.Contains(viewType))
        {
            return false;
        }

        // A view must pass both tests: its type name is not excluded and it is one of these four
        // view classes.
        return view is ViewPlan or ViewSection or ViewDrafting or View3D;
    }

    public static List<ScopeChoice> AvailableViews(Document? doc)
    {
        var items = new List<ScopeChoice>();
        if (doc is null)
        {
            return items;
        }

        var viewRows = new List<(ScopeChoice Choice, string ViewType)>();
        try
        {
            foreach (Element element in new FilteredElementCollector(doc)
                         .OfClass(typeof(View))
                         .WhereElementIsNotElementType())
            {
                if (element is not View view || !IsSupportedLineScopeView(view))
                {
                    continue;
                }

                string viewName = view.Name ?? "<Unnamed View>";
                ScopeChoice choice = new(viewName, view.Id, null);
                string viewType;
                try
                {
                    viewType = view.ViewType.ToString();
                }
                catch
                {
                    // This fallback type name only appears in the disambiguating label below.
                    viewType = "View";
                }

                viewRows.Add((choice, viewType));
            }
        }
        catch
        {
            return items;
        }

        // Views are sorted by name ignoring case and then by id value; unlike levels there is no
        // elevation key.
        viewRows.Sort((a, b) =>
        {
            int cmp = string.Compare(a.Choice.Name, b.Choice.Name, StringComparison.OrdinalIgnoreCase);
            if (cmp != 0) return cmp;
            return a.Choice.IdValue.CompareTo(b.Choice.IdValue);
        });

        var nameCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach ((ScopeChoice choice, string _) in viewRows)
        {
            nameCounts.TryGetValue(choice.Name, out int current);
            nameCounts[choice.Name] = current + 1;
        }

        foreach ((ScopeChoice choice, string viewType) in viewRows)
        {
            if (nameCounts.TryGetValue(choice.Name, out int count) && count > 1)
            {
                // For duplicate names the label adds the view type, for example two views named
                // "Detail" become "Detail [FloorPlan; ID 812]" and "Detail [Section; ID 905]".
                choice.Label = $"{choice.Name} [{viewType}; ID {choice.IdValue}]";
            }

            items.Add(choice);
        }

        return items;
    }

    public static List<string> AvailableLineStyles(Document? doc)
    {
        // Three sources are merged into one ordinal set, so a name found by more than one source
        // appears once and each source can fail on its own without losing what the others found.
        var names = new HashSet<string>(StringComparer.Ordinal);
        if (doc is null)
        {
            return new List<string>();
        }

        long linesCategoryId;
        try
        {
            // First source: the named subcategories of the Lines category.
            Category? linesCategory = doc.Settings?.Categories?[BuiltInCategory.OST_Lines];
            if (linesCategory?.SubCategories is not null)
            {
                foreach (Category subCategory in linesCategory.SubCategories)
                {
                    if (subCategory is not null && !string.IsNullOrWhiteSpace(subCategory.Name))
                    {
                        names.Add(subCategory.Name.Trim());
                    }
                }
            }
        }
        catch
        {
            // Fall through to the graphics-style scan below.
        }

        // Second source: graphics styles whose category's parent is the Lines category, compared
        // by the signed value of the built-in category id.
        linesCategoryId = (long)BuiltInCategory.OST_Lines;
        try
        {
            foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(GraphicsStyle)))
            {
                if (element is not GraphicsStyle graphicsStyle)
                {
                    continue;
                }

                Category? styleCategory = null;
                try
                {
                    styleCategory = graphicsStyle.GraphicsStyleCategory;
                }
                catch
                {
                    styleCategory = null;
                }

                Category? parentCategory = styleCategory?.Parent;
                if (parentCategory is null || Ids.SignedOr(parentCategory.Id, 0L) != linesCategoryId)
                {
                    continue;
                }

                // The style's category name is preferred and the graphics style's own name is used
                // only when that is blank.
                string name = !string.IsNullOrWhiteSpace(styleCategory?.Name) ? styleCategory!.Name : graphicsStyle.Name;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    names.Add(name.Trim());
                }
            }
        }
        catch
        {
            // Ignore graphics-style discovery failures.
        }

        try
        {
            // Third source: the style names of existing line-category curve elements, which can
            // add "<Unnamed Style>" when some line has no readable style.
            foreach (Element element in new FilteredElementCollector(doc)
                         .OfClass(typeof(CurveElement))
                         .WhereElementIsNotElementType())
            {
                if (!IsLineCategory(element))
                {
                    continue;
                }

                names.Add(LineStyleName(element));
            }
        }
        catch
        {
            // Ignore instance fallback errors.
        }

        // Ordinal sorting keeps the list ordered case-sensitively, with uppercase letters before
        // lowercase.
        var result = names.ToList();
        result.Sort(StringComparer.Ordinal);
        return result;
    }

    private static bool IsLineCategory(Element? element)
    {
        Category? category = null;
        try
        {
            category = element?.Category;
        }
        catch
        {
            category = null;
        }

        if (category is null)
        {
            return false;
        }

        long linesCategoryId = (long)BuiltInCategory.OST_Lines;
        // An element counts as a line when its category is Lines itself or a direct subcategory of
        // Lines; deeper nesting is not checked.
        if (Ids.SignedOr(category.Id, 0L) == linesCategoryId)
        {
            return true;
        }

        Category? parentCategory = null;
        try
        {
            parentCategory = category.Parent;
        }
        catch
        {
            parentCategory = null;
        }

        return parentCategory is not null && Ids.SignedOr(parentCategory.Id, 0L) == linesCategoryId;
    }

    private static bool IsDetailCurve(Element? element)
    {
        // The class test is tried first; the CurveElementType check covers curve elements that
        // report the detail type without being that class.
        if (element is DetailCurve)
        {
            return true;
        }

        if (element is CurveElement curveElement)
        {
            try
            {
                return curveElement.CurveElementType == CurveElementType.DetailCurve;
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    private static bool IsModelCurve(Element? element)
    {
        // Same two-step test as IsDetailCurve, for model curves.
        if (element is ModelCurve)
        {
            return true;
        }

        if (element is CurveElement curveElement)
        {
            try
            {
                return curveElement.CurveElementType == CurveElementType.ModelCurve;
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    public static bool IsLineSupported(Element? element, bool includeDetail = true, bool includeModel = true)
    {
        // Elements must be both a CurveElement and in the Lines category before the detail and
        // model flags are consulted.
        if (element is not CurveElement || !IsLineCategory(element))
        {
            return false;
        }

        // Detail is checked before model, so an element matching both tests is governed by
        // includeDetail only; curve elements that are neither return false regardless of the
        // flags.
        if (IsDetailCurve(element))
        {
            return includeDetail;
        }

        if (IsModelCurve(element))
        {
            return includeModel;
        }

        return false;
    }

    private static View? ResolveTargetView(Document? doc, string scope, object? viewId)
    {
        // A null result means no view restriction: CollectLines then scans the whole document.
        if (doc is null || string.Equals(scope, "project", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (string.Equals(scope, "active_view", StringComparison.OrdinalIgnoreCase))
        {
            View? activeView = null;
            try
            {
                activeView = doc.ActiveView;
            }
            catch
            {
                activeView = null;
            }

            // The active view must pass the same support test as the view list, otherwise
            // collection is refused with an exception instead of scanning an unsupported view.
            if (activeView is null || !IsSupportedLineScopeView(activeView))
            {
                throw new InvalidOperationException("The active view does not support line collection.");
            }

            return activeView;
        }

        if (string.Equals(scope, "view", StringComparison.OrdinalIgnoreCase))
        {
            if (viewId is null)
            {
                throw new InvalidOperationException("No target view was provided.");
            }

            // Accepts either an ElementId or a value convertible by Ids.SignedOr; an unconvertible
            // value becomes id -1, which resolves to no view and raises the exception below.
            ElementId elementId = viewId as ElementId ?? Ids.Create(Ids.SignedOr(viewId, -1L));
            View? view = null;
            try
            {
                view = doc.GetElement(elementId) as View;
            }
            catch
            {
                view = null;
            }

            if (view is null || !IsSupportedLineScopeView(view))
            {
                throw new InvalidOperationException("The selected view is no longer available.");
            }

            return view;
        }

        // Any scope other than project, active_view or view is rejected rather than treated as the
        // whole project.
        throw new InvalidOperationException("Unsupported line scope: " + scope);
    }

    public static List<Element> CollectLines(
        Document? doc,
        string scope = "project",
        object? viewId = null,
        bool includeDetail = true,
        bool includeModel = true,
        Func<bool>? cancelled = null,
        Action<int, int>? progress = null)
    {
        // With both kinds switched off nothing could pass IsLineSupported, so the scan is skipped
        // entirely.
        if (doc is null || (!includeDetail && !includeModel))
        {
            return new List<Element>();
        }

        // A blank scope defaults to the whole project; ResolveTargetView can throw here before any
        // collection or progress report happens.
        string normalizedScope = string.IsNullOrWhiteSpace(scope) ? "project" : scope.Trim().ToLowerInvariant();
        View? targetView = ResolveTargetView(doc, normalizedScope, viewId);

        // The view-scoped collector restricts results to elements visible in that view; ToElements
        // materializes the list so the total is known for progress reporting.
        IList<Element> elements = (targetView is null
            ? new FilteredElementCollector(doc)
            : new FilteredElementCollector(doc, targetView.Id))
            .OfCategory(BuiltInCategory.OST_Lines)
            .WhereElementIsNotElementType()
            .ToElements();

        int total = elements.Count;
        // An initial 0-of-total report is sent before the loop so the caller can show the size of
        // the work.
        NotifyProgress(progress, 0, total);

        var lines = new List<Element>(total);
        for (int index = 0; index < total; index++)
        {
            CheckCancelled(cancelled);
            Element element = elements[index];
            if (IsLineSupported(element, includeDetail, includeModel))
            {
                lines.Add(element);
            }

            int done = index + 1;
            // Progress is reported every 50 elements and on the last one; for 120 elements the
            // reports are 0, 50, 100 and 120.
            if (done == total || done % 50 == 0)
            {
                NotifyProgress(progress, done, total);
            }
        }

        return lines;
    }

    /// <summary>
    /// Extract a curve's full length in project feet. Prefers the exact parametric
    /// <see cref="Curve.Length"/> and falls back to the
    /// <see cref="BuiltInParameter.CURVE_ELEM_LENGTH"/> built-in parameter.
    /// Throws <see cref="InvalidOperationException"/> when nothing readable comes back
    /// so the caller can skip + count the element.
    /// </summary>
    private static double ExtractCurveLength(Element? line)
    {
        // The geometry curve's length is used first, in Revit internal feet; the length parameter
        // is only consulted when the curve is null or reading it throws.
        if (line is CurveElement curveElement)
        {
            try
            {
                Curve curve = curveElement.GeometryCurve;
                if (curve is not null)
                {
                    return curve.Length;
                }
            }
            catch
            {
                // Fall through to the length parameter.
            }
        }

        try
        {
            Parameter? length = line?.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
            if (length is not null && length.HasValue)
            {
                return length.AsDouble();
            }
        }
        catch
        {
            // Ignore, element without a readable length yet.
        }

        // CalculateLengths catches this and counts the line as skipped instead of aborting the
        // run.
        throw new InvalidOperationException("Line has no readable length.");
    }

    private static double ValidateLength(double value)
    {
        // Zero passes, so zero-length lines are measured and counted; NaN, infinite and negative
        // values are turned into the same skip path as an unreadable length.
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0)
        {
            throw new InvalidOperationException("Line returned an invalid length.");
        }
        return value;
    }

    /// <summary>
    /// Pull StartPt/EndPt for a CurveElement, tessellating the curve's polyline when
    /// available so chains can bridge through the curvature. Falls back to bound
    /// endpoints only when tessellation yields nothing.
    /// </summary>
    public static LineLengthMath.CurveGeometryData ExtractCurveGeometry(Element? line)
    {
        // Elements that are not curve elements get the default geometry record with no points and
        // no owner-view data.
        var result = new LineLengthMath.CurveGeometryData();
        if (line is not CurveElement curveElement)
        {
            return result;
        }

        try
        {
            Curve? curve = curveElement.GeometryCurve;
            if (curve is not null)
            {
                // Endpoints are read only for bound curves; unbound curves keep null StartPt and
                // EndPt.
                result.IsBound = curve.IsBound;
                if (result.IsBound)
                {
                    XYZ sp = curve.GetEndPoint(0);
                    XYZ ep = curve.GetEndPoint(1);
                    result.StartPt = (sp.X, sp.Y, sp.Z);
                    result.EndPt = (ep.X, ep.Y, ep.Z);
                }

                try
                {
                    IList<XYZ>? pts = curve.Tessellate();
                    if (pts is not null && pts.Count >= 2)
                    {
                        int total = pts.Count;
                        int target = 24;
                        // The step thins the tessellation to roughly 24 samples; for 100 points,
                        // step is 99 / 23 = 4, giving indices 0, 4, ..., 96 plus the final point.
                        // With 24 or fewer points the step is 1 and every point is kept.
                        int step = Math.Max(1, (total - 1) / (target - 1));

                        var sampled = new List<(double X, double Y, double Z)>();
                        for (int i = 0; i < total; i += step)
                        {
                            XYZ pt = pts[i];
                            sampled.Add((pt.X, pt.Y, pt.Z));
                        }

                        XYZ lastPt = pts[total - 1];
                        var lastTuple = (lastPt.X, lastPt.Y, lastPt.Z);
                        // The last tessellated point is appended when striding skipped it, so the
                        // sampled polyline always ends at the curve's end; for 10 points with step
                        // 1 it is already present and not added again.
                        if (sampled.Count == 0 || sampled[sampled.Count - 1] != lastTuple)
                        {
                            sampled.Add(lastTuple);
                        }

                        result.CurvePts = sampled;
                    }
                }
                catch
                {
                    // Ignore tessellation errors, fall back to endpoints below.
                }

                // When tessellation failed or returned fewer than two points, a two-point polyline
                // from the bound endpoints is used; unbound curves without tessellation end up
                // with no points.
                if (result.CurvePts.Count == 0
                    && result.StartPt is not null
                    && result.EndPt is not null)
                {
                    result.CurvePts = new List<(double X, double Y, double Z)>
                    {
                        result.StartPt.Value,
                        result.EndPt.Value,
                    };
                }
            }
        }
        catch
        {
            // Ignore, unbound curves or DetailCurve variants without a GeometryCurve.
        }

        try
        {
            // A negative owner-view id, including the -1 fallback, is stored as null so the
            // element is treated as not view-owned.
            long ownerViewId = Ids.SignedOr(line.OwnerViewId, -1L);
            result.OwnerViewId = ownerViewId < 0L ? null : ownerViewId;
            bool viewSpecific = false;
            try
            {
                viewSpecific = line.ViewSpecific;
            }
            catch
            {
                viewSpecific = false;
            }
            // An element counts as view-specific when Revit says so or when it has an owner view,
            // which CalculateLengths turns into the DetailLine or ModelLine kind.
            result.IsViewSpecific = viewSpecific || result.OwnerViewId is not null;
        }
        catch
        {
            // Ignore legacy/API-invalid cases; leave mapping neutral.
        }

        return result;
    }

    /// <summary>
    /// Compute per-line-style totals, lengths, and geometry (for preview/export).
    /// Each line is tagged with its associated level name. When the caller supplies
    /// <paramref name="selectedLevelIds"/>, lines outside those levels are skipped and
    /// lines without a level land in the "Unassigned" bucket only when
    /// <paramref name="includeUnassigned"/> is set.
    /// </summary>
    public static LineCalculationResult CalculateLengths(
        Document? doc,
        IEnumerable<Element> lines,
        IEnumerable<string>? selectedStyles = null,
        IEnumerable<object>? selectedLevelIds = null,
        bool includeUnassigned = false,
        Func<bool>? cancelled = null,
        Action<int, int>? progress = null)
    {
        var results = new Dictionary<string, LineStyleBucket>(StringComparer.Ordinal);
        double total = 0.0;
        int measured = 0;
        int skipped = 0;
        // A null style list disables style filtering, while an empty list filters out every line.
        var selected = selectedStyles is null ? null : new HashSet<string>(selectedStyles, StringComparer.Ordinal);
        HashSet<long>? selectedLevels = null;
        if (selectedLevelIds is not null)
        {
            selectedLevels = new HashSet<long>();
            foreach (object levelId in selectedLevelIds)
            {
                // Each level id is normalized to its signed long value, and unreadable values
                // become -1, which never matches a resolved level because ResolveLevelChoice
                // rejects negative ids.
                selectedLevels.Add(Ids.SignedOr(levelId, -1L));
            }
        }

        // The lines are copied to a list first so the count is known for progress and the sequence
        // is enumerated only once.
        var lineList = lines is null ? new List<Element>() : lines.ToList();
        int lineCount = lineList.Count;
        NotifyProgress(progress, 0, lineCount);

        for (int listIndex = 0; listIndex < lineCount; listIndex++)
        {
            CheckCancelled(cancelled);
            Element line = lineList[listIndex];
            string lineStyle = LineStyleName(line);
            int processed = listIndex + 1;

            // The style filter runs before the level lookup, so lines dropped by style never pay
            // for AssociatedLevel; every early exit still sends the same every-50 progress report
            // so the bar reaches the total.
            if (selected is not null && !selected.Contains(lineStyle))
            {
                if (processed == lineCount || processed % 50 == 0)
                {
                    NotifyProgress(progress, processed, lineCount);
                }
                continue;
            }

            // Level filter. Only applies when the caller supplies level chips.
            ScopeChoice? lineLevel = AssociatedLevel(doc, line);
            // Without level selections every line is kept, including unassigned ones; with
            // selections, including an empty set, a line must match a selected id, and unassigned
            // lines are kept only when includeUnassigned is set.
            if (selectedLevels is not null)
            {
                if (lineLevel is null)
                {
                    if (!includeUnassigned)
                    {
                        if (processed == lineCount || processed % 50 == 0)
                        {
                            NotifyProgress(progress, processed, lineCount);
                        }
                        continue;
                    }
                }
                else if (!selectedLevels.Contains(lineLevel.IdValue))
                {
                    // Level is not among the selected ones.
                    if (processed == lineCount || processed % 50 == 0)
                    {
                        NotifyProgress(progress, processed, lineCount);
                    }
                    continue;
                }
            }

            double length;
            try
            {
                length = ValidateLength(ExtractCurveLength(line));
            }
            catch
            {
                // Only lines whose length cannot be read or validated count as skipped; lines
                // dropped by the style or level filters are not counted anywhere.
                skipped++;
                if (processed == lineCount || processed % 50 == 0)
                {
                    NotifyProgress(progress, processed, lineCount);
                }
                continue;
            }

            // Buckets are created only after a line measures successfully, so a style whose lines
            // all fail never appears in the results.
            if (!results.TryGetValue(lineStyle, out LineStyleBucket? bucket))
            {
                bucket = new LineStyleBucket();
                results[lineStyle] = bucket;
            }

            long lineId = Ids.SignedOr(line.Id, -1L);
            LineLengthMath.CurveGeometryData geom = ExtractCurveGeometry(line);

            // Each bucket's total, count and line list are updated together, so TotalLength always
            // equals the sum of the Length values in Lines.
            bucket.TotalLength += length;
            bucket.Count += 1;
            bucket.Lines.Add(new MeasuredLineSegment
            {
                Id = lineId,
                Length = length,
                Level = lineLevel is null ? "Unassigned" : lineLevel.Name,
                LevelId = lineLevel is null ? -1L : lineLevel.IdValue,
                StartPt = geom.StartPt is null
                    ? null
                    : new LinePoint3D(geom.StartPt.Value.X, geom.StartPt.Value.Y, geom.StartPt.Value.Z),
                EndPt = geom.EndPt is null
                    ? null
                    : new LinePoint3D(geom.EndPt.Value.X, geom.EndPt.Value.Y, geom.EndPt.Value.Z),
                TessPts = geom.CurvePts
                    .Select(p => new LinePoint3D(p.X, p.Y, p.Z))
                    .ToList(),
                IsBound = geom.IsBound,
                Kind = geom.IsViewSpecific ? "DetailLine" : "ModelLine",
                OwnerViewId = geom.OwnerViewId ?? -1L,
            });
            // The grand total and measured count cover only lines that passed every filter and
            // produced a valid length.
            total += length;
            measured++;

            if (processed == lineCount || processed % 50 == 0)
            {
                NotifyProgress(progress, processed, lineCount);
            }
        }

        return new LineCalculationResult
        {
            Results = results,
            TotalLength = total,
            MeasuredCount = measured,
            SkippedCount = skipped,
        };
    }

    /// <summary>
    /// Format a length for display. Delegates to the shared Units helper.
    /// </summary>
    public static string FormatLength(Document? doc, double lengthInFeet)
    {
        // Display uses two decimal places with the document's unit settings; a null document is
        // passed through as is.
        return Veltavex.Shared.Revit.Units.FormatLengthForDisplay(lengthInFeet, doc, 2);
    }

    public static Dictionary<string, object?> GroupLinesByStyleLevelAndChain(
        Document? doc,
        IDictionary<string, LineStyleBucket> results,
        double toleranceFt = 0.016404199475065617,
        bool includeTJunctions = true)
    {
        // The tolerance is converted from feet to millimetres (1 ft = 304.8 mm); the default of
        // about 0.0164 ft works out to 5 mm.
        return LineLengthMath.GroupLinesByStyleLevelAndChain(
            results,
            "chain",
            toleranceFt * 304.8,
            includeTJunctions);
    }

    /// <summary>
    /// Build the per-style report data with a grand total.
    /// </summary>
    public static Dictionary<string, object?> LineReport(
        Document? doc,
        IDictionary<string, LineStyleBucket> results,
        double totalLength,
        Func<bool>? cancelled = null,
        Action<int, int>? progress = null,
        string unitMode = "project")
    {
        // The line count is recomputed from the bucket counts instead of being passed in, and each
        // length is formatted through the requested unit mode with the document formatter as the
        // project-unit option.
        return LineLengthMath.LineReport(
            results,
            totalLength,
            results.Values.Sum(static x => x.Count),
            lengthFt => LineLengthMath.FormatLineLengthInUnit(lengthFt, unitMode, v => FormatLength(doc, v)));
    }

    /// <summary>
    /// Build chain-aware grouped report data.
    /// </summary>
    public static Dictionary<string, object?> ChainedLineReport(
        Document? doc,
        IDictionary<string, LineStyleBucket> results,
        double totalLength,
        string groupMode = "style_level_chain",
        double toleranceFt = 0.016404199475065617,
        bool includeTJunctions = true,
        string unitMode = "project")
    {
        // Same feet-to-millimetre conversion as GroupLinesByStyleLevelAndChain, so the default
        // tolerance reaches LineLengthMath as 5 mm.
        return LineLengthMath.ChainedLineReport(
            results,
            totalLength,
            results.Values.Sum(static x => x.Count),
            lengthFt => LineLengthMath.FormatLineLengthInUnit(lengthFt, unitMode, v => FormatLength(doc, v)),
            groupMode,
            toleranceFt * 304.8,
            includeTJunctions);
    }

    /// <summary>
    /// Serialize the preview payload.
    /// </summary>
    public static Dictionary<string, object?> SerializeLineLengthStudioPayload(
        Document? doc,
        IDictionary<string, LineStyleBucket> results,
        double totalLength,
        string scopeLabel = "Entire Project",
        int skippedCount = 0,
        string groupMode = "style_level_chain",
        double toleranceMm = 5.0,
        bool includeDetail = true,
        bool includeModel = true,
        string scopeMode = "project",
        string unitMode = "project",
        bool includeTJunctions = true)
    {
        // The tolerance is already in millimetres here and is passed through unchanged; lengths
        // are formatted with the document's project units.
        return LineLengthMath.SerializeLineLengthStudioPayload(
            results,
            totalLength,
            results.Values.Sum(static x => x.Count),
            lengthFt => FormatLength(doc, lengthFt),
            groupMode,
            toleranceMm,
            includeTJunctions,
            unitMode,
            scopeLabel: scopeLabel);
    }

    /// <summary>
    /// Render the HTML report and inject the branding into it.
    /// </summary>
    public static string RenderLineLengthHtmlReport(
        Document? doc,
        IDictionary<string, LineStyleBucket> results,
        double totalLength,
        string scopeLabel = "Entire Project",
        int skippedCount = 0,
        string groupMode = "style_level_chain",
        double toleranceMm = 5.0,
        bool includeDetail = true,
        bool includeModel = true,
        string scopeMode = "project",
        string unitMode = "project",
        bool includeTJunctions = true,
        string? lang = null,
        IDictionary<string, object?>? uiState = null)
    {
        string raw = LineLengthMath.RenderLineLengthHtmlReport(
            results,
            totalLength,
            results.Values.Sum(static x => x.Count),
            lengthFt => FormatLength(doc, lengthFt),
            groupMode,
            toleranceMm,
            includeTJunctions,
            unitMode,
            scopeLabel: scopeLabel,
            lang: lang,
            uiState: uiState);
        // LineLengthMath produces the report HTML first, and the branding injection runs on that
        // finished string.
        return Veltavex.Shared.Reports.BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(raw);
    }
}
