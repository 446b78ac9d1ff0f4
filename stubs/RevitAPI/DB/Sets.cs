// Stand-in for Revit's API (Autodesk.Revit.DB.ElementSet, CategorySet): plain sets of elements and categories.
using System.Collections;

namespace Autodesk.Revit.DB;

public class ElementSet : APIObject, IEnumerable<Element>
{
    /// <summary>
    /// There is no Insert here, unlike Revit's ElementSet, so every set stays empty.
    /// </summary>
    private readonly List<Element> items = new();

    public int Size => items.Count;
    public bool IsEmpty => items.Count == 0;
    public void Clear() => items.Clear();
    public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CategorySet : APIObject, IEnumerable<Category>
{
    /// <summary>
    /// Likewise there is no Insert, so this set also stays empty.
    /// </summary>
    private readonly List<Category> items = new();

    public int Size => items.Count;
    public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
