/*
 * Gathers Revit elements and their parameter values into evidence records, with cooperative
 * cancellation and an optional per-thread cache of collector results. BeginElementCache opens a
 * scope for one document. Nested scopes on the same document share a single cache through a depth
 * counter, and disposing the outermost scope drops the cache. Elements serves lists from that
 * cache by key. Collect wraps Elements and a caller-supplied reader, turning per-element failures
 * into identity records plus error messages. Text, Numeric and YesNo search the instance first and
 * then its type, through FindParameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    /// <summary>
    /// Holds the records that were read, plus the error messages. Error joins the messages with ";
    /// " and is null when there are none.
    /// </summary>
    public sealed class EvidenceCollection : List<Dictionary<string, object>>
    {
        public List<string> Errors { get; } = new List<string>();
        public string Error => Errors.Count == 0 ? null : string.Join("; ", Errors);
    }

    public static class EnterpriseModelReader
    {
        /// <summary>
        /// Each thread has its own cache, so a scope opened on one thread is invisible to the
        /// others.
        /// </summary>
        [ThreadStatic]
        private static BatchElementCache _batchCache;

        private sealed class BatchElementCache
        {
            public Document Document { get; }
            /// <summary>
            /// Keys are "cls:" plus a type name or "cat:" plus the category string. The comparison
            /// is ordinal, so strings that differ only in case get separate entries.
            /// </summary>
            public Dictionary<string, List<Element>> Items { get; } = new Dictionary<string, List<Element>>(StringComparer.Ordinal);
            public Func<bool> IsCancelled { get; set; }
            public int Depth { get; set; }

            public BatchElementCache(Document doc, Func<bool> isCancelled)
            {
                Document = doc;
                IsCancelled = isCancelled;
            }
        }

        private sealed class CacheScope : IDisposable
        {
            /// <summary>
            /// Scopes created for a null or invalid document do not own the cache, and their
            /// Dispose does nothing. The _disposed flag stops a second Dispose from lowering the
            /// depth twice.
            /// </summary>
            private readonly bool _owns;
            private bool _disposed;
            public CacheScope(bool owns) { _owns = owns; }
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                if (!_owns || _batchCache == null) return;
                _batchCache.Depth--;
                // With two nested scopes the depth goes 2, then 1, then 0, and the cache is
                // released only at 0.
                if (_batchCache.Depth <= 0) _batchCache = null;
            }
        }

        internal static IDisposable BeginElementCache(Document doc, Func<bool> isCancelled = null)
        {
            if (doc == null || !doc.IsValidObject) return new CacheScope(false);
            // For the same document the existing cache is reused and its depth increased, and a
            // non-null callback replaces the stored one. Any other document replaces the cache
            // outright.
            if (_batchCache != null && _batchCache.Document == doc)
            {
                _batchCache.Depth++;
                if (isCancelled != null) _batchCache.IsCancelled = isCancelled;
            }
            else
            {
                _batchCache = new BatchElementCache(doc, isCancelled) { Depth = 1 };
            }
            return new CacheScope(true);
        }

        internal static void ThrowIfCancelled()
        {
            // With no cache or no callback, this never throws.
            if (_batchCache?.IsCancelled?.Invoke() == true)
                throw new OperationCanceledException("Enterprise BIM denetimi kullanıcı tarafından durduruldu.");
        }

        public static List<Element> Elements(Document doc, string[] categories = null, Type classType = null)
        {
            if (doc == null || !doc.IsValidObject) throw new ArgumentException("No Revit document supplied.");
            ThrowIfCancelled();
            // The cache is used only when it was opened for this exact document.
            var cache = _batchCache != null && _batchCache.Document == doc ? _batchCache : null;
            if (classType != null)
            {
                string key = "cls:" + (classType.FullName ?? classType.Name);
                List<Element> elements;
                // Callers get a copy, so changes they make never alter the cached list.
                if (cache?.Items.TryGetValue(key, out elements) == true) return new List<Element>(elements);
                using (var collector = new FilteredElementCollector(doc))
                {
                    var list = collector.OfClass(classType).WhereElementIsNotElementType().ToElements().ToList();
                    if (cache != null) cache.Items[key] = list;
                    return new List<Element>(list);
                }
            }
            var result = new List<Element>();
            // When classType is given, categories are ignored. A null categories array yields an
            // empty list.
            foreach (string category in categories ?? Array.Empty<string>())
            {
                ThrowIfCancelled();
                string key = "cat:" + category;
                List<Element> cached;
                if (cache?.Items.TryGetValue(key, out cached) == true)
                {
                    // Cached lists are appended as they are, so elements repeated across
                    // categories are kept repeated.
                    result.AddRange(cached);
                    continue;
                }
                BuiltInCategory builtIn;
                // Each category string must parse as a BuiltInCategory name. An unknown one
                // throws, and Collect reports that as "Collection failed".
                if (!Enum.TryParse(category, out builtIn)) throw new InvalidOperationException("Revit category is unavailable: " + category);
                using (var collector = new FilteredElementCollector(doc))
                {
                    var list = collector.OfCategory(builtIn).WhereElementIsNotElementType().ToElements().ToList();
                    if (cache != null) cache.Items[key] = list;
                    result.AddRange(list);
                }
            }
            return result;
        }

        public static EvidenceCollection Collect(Document doc, string[] categories, Func<Document, Element, Dictionary<string, object>> reader, Type classType = null)
        {
            var collection = new EvidenceCollection();
            List<Element> elements;
            try { elements = Elements(doc, categories, classType); }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { collection.Errors.Add("Collection failed: " + error.Message); return collection; }
            for (int i = 0; i < elements.Count; i++)
            {
                // The cancellation check runs at indexes 0, 256, 512 and so on, which keeps
                // callback calls rare on large lists.
                if ((i & 255) == 0) ThrowIfCancelled();
                Element element = elements[i];
                try
                {
                    // If the reader returns null, the element is skipped without an error.
                    Dictionary<string, object> record = reader(doc, element);
                    if (record != null) collection.Add(record);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception error)
                {
                    // A failing element still yields a record, made of its identity plus a
                    // _missing_fields marker, so the count of records stays aligned with the
                    // elements that were read.
                    var identity = Identity(element);
                    identity["_missing_fields"] = new[] { "element_data" };
                    collection.Add(identity);
                    collection.Errors.Add("Element " + identity["element_id"] + ": " + error.Message);
                }
            }
            return collection;
        }

        public static Dictionary<string, object> Identity(Element element)
        {
            return new Dictionary<string, object>
            {
                ["element_id"] = Veltavex.Shared.Revit.Ids.Val(element.Id, -1L),
                ["name"] = Attempt(() => element.Name) ?? "",
                ["category_name"] = Attempt(() => element.Category?.Name) ?? ""
            };
        }

        public static T Attempt<T>(Func<T> read)
        {
            // Any exception is swallowed and turned into default(T), which is null for references,
            // so callers test for null.
            try { return read(); } catch { return default(T); }
        }

        public static Element ElementType(Document doc, Element element)
        {
            var id = Attempt(() => element.GetTypeId());
            // A type id whose value is zero or below, including the -1 fallback, means there is no
            // type to read.
            if (Veltavex.Shared.Revit.Ids.Val(id, -1L) <= 0) return null;
            return Attempt(() => doc.GetElement(id));
        }

        public static Parameter FindParameter(Element element, string[] names = null, string[] builtIns = null)
        {
            if (element == null) return null;
            // Built-in parameters are tried first, and the first one that has a value wins. Names
            // that do not parse are skipped.
            foreach (string builtIn in builtIns ?? Array.Empty<string>())
            {
                BuiltInParameter bip;
                if (!Enum.TryParse(builtIn, out bip)) continue;
                Parameter parameter = Attempt(() => element.get_Parameter(bip));
                if (parameter?.HasValue == true) return parameter;
            }
            foreach (string name in names ?? Array.Empty<string>())
            {
                var matches = Attempt(() => element.GetParameters(name).Where(p => p.HasValue).ToList());
                // A name counts only when exactly one parameter with a value carries it. Two
                // matches are treated as ambiguous, and the search moves on to the next name.
                if (matches?.Count == 1) return matches[0];
            }
            return null;
        }

        private static T InstanceOrType<T>(Document doc, Element element, Func<Element, T> read)
        {
            T value = read(element);
            if (value != null) return value;
            // When the type cannot be resolved, read receives null. FindParameter returns null for
            // a null element, so each reader simply yields null.
            return read(ElementType(doc, element));
        }

        public static string Text(Document doc, Element element, string[] names, string[] builtIns = null)
        {
            string value = EnterpriseEvidence.CleanText(InstanceOrType(doc, element, e =>
            {
                Parameter p = FindParameter(e, names, builtIns);
                if (p == null) return null;
                // The raw string is tried first. Otherwise AsValueString supplies Revit's
                // formatted display text, for example for numeric parameters.
                string text = Attempt(() => p.AsString());
                if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
                text = Attempt(() => p.AsValueString());
                return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            }));
            // Text that is empty after cleaning is reported as null.
            return value.Length == 0 ? null : value;
        }

        public static double? Numeric(Document doc, Element element, string[] names, string[] builtIns = null, ForgeTypeId unit = null)
        {
            return InstanceOrType(doc, element, e =>
            {
                Parameter p = FindParameter(e, names, builtIns);
                if (p == null) return (double?)null;
                try
                {
                    if (p.StorageType == StorageType.String)
                        return unit == null ? EnterpriseEvidence.OptionalFloat(p.AsString()) : (double?)null;
                    // Any other storage, such as an element id, becomes NaN and therefore null.
                    double value = p.StorageType == StorageType.Double ? p.AsDouble() : p.StorageType == StorageType.Integer ? p.AsInteger() : double.NaN;
                    if (double.IsNaN(value) || double.IsInfinity(value)) return (double?)null;
                    // Converts from Revit's internal units. For example, an internal length of 1.0
                    // foot in millimetres gives 304.8.
                    return unit == null ? value : UnitUtils.ConvertFromInternalUnits(value, unit);
                }
                catch { return (double?)null; }
            });
        }

        public static bool? YesNo(Document doc, Element element, string[] names, string[] builtIns = null)
        {
            return InstanceOrType(doc, element, e =>
            {
                Parameter p = FindParameter(e, names, builtIns);
                if (p == null) return (bool?)null;
                try
                {
                    if (p.StorageType == StorageType.String) return EnterpriseEvidence.OptionalBool(p.AsString());
                    // An integer is true unless it is zero. Other storage types give null.
                    if (p.StorageType == StorageType.Integer) return p.AsInteger() != 0;
                    return (bool?)null;
                }
                catch { return (bool?)null; }
            });
        }
    }
}
