/*
 * Reads, finds, formats and writes Revit element parameters, and builds sorted lists of parameter
 * choices shared across a selection. A parameter is identified by an (Origin, Key) pair from
 * ParameterKey: its GUID for shared parameters, otherwise its numeric id. ParameterChoices and
 * CommonParameterChoices produce that identity for the user to pick, and ResolveParameter later
 * maps it back to exactly one parameter on each element. Name-based lookups go through
 * FindParameter or FindWritableParameter, and the typed getters and SetParamValue build on those.
 * Most getters swallow Revit exceptions and return a caller-supplied fallback, while
 * ResolveParameter and ReadValue throw instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;

namespace Veltavex.Shared.Revit;

public static class Parameters
{
    /// <summary>
    /// Throws rather than returning a fallback when the key matches zero or several parameters,
    /// because ResolveParameter rejects both cases before any formatting happens.
    /// </summary>
    public static string ParameterDisplayValue(this Autodesk.Revit.DB.Element element, (string Origin, string Key) key)
        => GetParameterDisplayText(ResolveParameter(element, key));

    /// <summary>
    /// Builds the identity used for all choice dictionaries and for ResolveParameter matching, so
    /// both sides must go through this method for keys to compare equal. For example, a non-shared
    /// parameter with id 42 gives ("id", "42").
    /// </summary>
    public static (string Origin, string Key) ParameterKey(Autodesk.Revit.DB.Parameter parameter)
    {
        if (parameter == null)
        {
            throw new ArgumentNullException(nameof(parameter));
        }
        if (parameter.IsShared)
        {
            // If reading the GUID throws, the catch falls through to the id-based key instead of
            // failing the whole listing.
            try
            {
                return ("shared", parameter.GUID.ToString());
            }
            catch
            {
            }
        }
        // A null Id becomes 0, so such parameters all share the key ("id", "0").
        var id = parameter.Id != null ? parameter.Id.Value : 0L;
        return ("id", id.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Holds the StorageType enum names, as produced by StorageName, that the choice builders
    /// accept. Parameters with other storage, such as None, are never offered.
    /// </summary>
    private static readonly HashSet<string> SupportedStorages = new HashSet<string>(StringComparer.Ordinal)
    {
        "String",
        "Integer",
        "Double",
        "ElementId"
    };

    /// <summary>
    /// Returns the enum name, for example "Double", so that it can be compared against
    /// SupportedStorages and the switch labels in ReadValue. A null parameter reads as "None",
    /// which is unsupported everywhere.
    /// </summary>
    public static string StorageName(this Autodesk.Revit.DB.Parameter parameter) => parameter == null ? "None" : parameter.StorageType.ToString();

    /// <summary>
    /// Returns the definition's spec TypeId, which CommonParameterChoices uses as part of a
    /// parameter's signature. It gives an empty string when there is no definition or no data type,
    /// or when the call throws.
    /// </summary>
    public static string DataType(this Autodesk.Revit.DB.Parameter parameter)
    {
        if (parameter?.Definition == null)
        {
            return string.Empty;
        }
        try
        {
            return parameter.Definition.GetDataType()?.TypeId ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Collects every supported parameter across all elements into one list, with each identity
    /// appearing at most once. When two elements carry the same key, the later element's
    /// ParameterChoice replaces the earlier one. With writable set, read-only parameters are
    /// skipped.
    /// </summary>
    public static List<ParameterChoice> ParameterChoices(IEnumerable<Autodesk.Revit.DB.Element> elements, bool writable = false)
    {
        var choices = new Dictionary<(string Origin, string Key), ParameterChoice>();
        if (elements == null)
        {
            return new List<ParameterChoice>();
        }
        foreach (var element in elements)
        {
            if (element?.Parameters == null)
            {
                continue;
            }
            foreach (Autodesk.Revit.DB.Parameter parameter in element.Parameters)
            {
                if (parameter?.Definition == null)
                {
                    continue;
                }
                var storage = StorageName(parameter);
                if (!SupportedStorages.Contains(storage))
                {
                    continue;
                }
                if (writable && parameter.IsReadOnly)
                {
                    continue;
                }
                var choice = new ParameterChoice(parameter);
                choices[choice.Key] = choice;
            }
        }
        // Sorting by folded name, then by origin, then by key gives a stable order even for equal
        // display names. Two choices both named "Width" with origins "id" and "shared" list the
        // "id" one first.
        return choices.Values
            .OrderBy(c => TurkishText.TrFold(c.Name), StringComparer.Ordinal)
            .ThenBy(c => c.Key.Item1, StringComparer.Ordinal)
            .ThenBy(c => c.Key.Item2, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Returns only the parameters that every non-null element has under the same key, with the
    /// same storage name and the same spec. The first element seeds the set through
    /// ParameterChoices, and each later element can only shrink it.
    /// </summary>
    public static List<ParameterChoice> CommonParameterChoices(IEnumerable<Autodesk.Revit.DB.Element> elements, bool writable = false)
    {
        if (elements == null)
        {
            return new List<ParameterChoice>();
        }
        // Null until the first non-null element arrives. If it is still null afterwards, the input
        // held no usable element and the result is empty.
        Dictionary<(string Origin, string Key), ParameterChoice> common = null;
        foreach (var element in elements)
        {
            if (element == null)
            {
                continue;
            }
            if (common == null)
            {
                common = ParameterChoices(new[] { element }, writable).ToDictionary(c => c.Key, c => c);
                continue;
            }
            // Once nothing is left in common, no later element can add to it, so the loop stops
            // early.
            if (common.Count == 0)
            {
                break;
            }
            // Holds the storage name and spec of each parameter on the current element whose key
            // is still in common, so they can be compared with the stored choice below.
            var keep = new Dictionary<(string Origin, string Key), (string Storage, string Spec)>();
            if (element.Parameters != null)
            {
                foreach (Autodesk.Revit.DB.Parameter parameter in element.Parameters)
                {
                    if (parameter?.Definition == null)
                    {
                        continue;
                    }
                    if (writable && parameter.IsReadOnly)
                    {
                        continue;
                    }
                    var key = ParameterKey(parameter);
                    if (!common.ContainsKey(key))
                    {
                        continue;
                    }
                    var storage = StorageName(parameter);
                    if (!SupportedStorages.Contains(storage))
                    {
                        continue;
                    }
                    keep[key] = (storage, DataType(parameter));
                }
            }
            var next = new Dictionary<(string Origin, string Key), ParameterChoice>();
            foreach (var item in common)
            {
                // Drops a key when the element lacks it or has it with a different type. If
                // element A has "Width" as a Double length and element B has "Width" as a String,
                // the key leaves the set.
                if (keep.TryGetValue(item.Key, out var signature) && item.Value.Storage == signature.Storage && item.Value.Spec == signature.Spec)
                {
                    next[item.Key] = item.Value;
                }
            }
            common = next;
        }
        if (common == null)
        {
            return new List<ParameterChoice>();
        }
        return common.Values
            .OrderBy(c => TurkishText.TrFold(c.Name), StringComparer.Ordinal)
            .ThenBy(c => c.Key.Item1, StringComparer.Ordinal)
            .ThenBy(c => c.Key.Item2, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Maps an (Origin, Key) pair back to a live parameter by recomputing ParameterKey for each
    /// parameter with a definition on the element.
    /// </summary>
    public static Autodesk.Revit.DB.Parameter ResolveParameter(this Autodesk.Revit.DB.Element element, (string Origin, string Key) key)
    {
        if (element == null)
        {
            throw new ArgumentNullException(nameof(element));
        }
        var matches = new List<Autodesk.Revit.DB.Parameter>();
        if (element.Parameters != null)
        {
            foreach (Autodesk.Revit.DB.Parameter parameter in element.Parameters)
            {
                if (parameter?.Definition == null)
                {
                    continue;
                }
                var itemKey = ParameterKey(parameter);
                if (itemKey.Origin == key.Origin && itemKey.Key == key.Key)
                {
                    matches.Add(parameter);
                }
            }
        }
        // Exactly one match is required. Zero matches and duplicate keys, such as several
        // parameters that fall back to ("id", "0"), both raise ArgumentException instead of
        // picking one.
        if (matches.Count != 1)
        {
            throw new ArgumentException($"Element {Ids.Text(element.Id)} does not have one unambiguous parameter {key.Origin} {key.Key}.");
        }
        return matches[0];
    }

    /// <summary>
    /// Returns the raw stored value boxed by storage type: a string, an int, a double or a long
    /// element id. It returns null when the parameter is null or has no value, and throws for
    /// non-finite doubles or storage outside the four supported kinds.
    /// </summary>
    public static object ReadValue(this Autodesk.Revit.DB.Parameter parameter)
    {
        if (parameter == null || !parameter.HasValue)
        {
            return null;
        }
        var storage = StorageName(parameter);
        switch (storage)
        {
            case "String":
                // A null string on a parameter that has a value is reported as empty text, so only
                // the no-value case yields null.
                return parameter.AsString() ?? string.Empty;
            case "Integer":
                return parameter.AsInteger();
            case "Double":
                var number = parameter.AsDouble();
                if (double.IsNaN(number) || double.IsInfinity(number))
                {
                    throw new ArgumentException("A numeric source parameter is not finite.");
                }
                return number;
            case "ElementId":
                var id = parameter.AsElementId();
                // A null id is reported as -1 so that callers always get a long for ElementId
                // storage.
                return id == null ? -1L : id.Value;
            default:
                throw new ArgumentException("Unsupported parameter storage type: " + storage);
        }
    }

    /// <summary>
    /// Counts choices by storage name and by origin, reporting "total_choices", "by_storage" and
    /// "by_origin" in a dictionary of boxed ints. Entries may be ParameterChoice objects or
    /// string-keyed dictionaries carrying "Storage" and "Key" entries.
    /// </summary>
    public static Dictionary<string, object> GroupParameterChoicesByStorageAndOrigin(IEnumerable choices)
    {
        // All four supported storage names start at zero so that they appear in the result even
        // when no choice uses them.
        var byStorage = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["String"] = 0, ["Integer"] = 0, ["Double"] = 0, ["ElementId"] = 0
        };
        var byOrigin = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["shared"] = 0, ["id"] = 0
        };
        if (choices != null)
        {
            foreach (var item in choices)
            {
                if (item == null)
                {
                    continue;
                }
                // Defaults apply to items of any other type and to missing fields, so such an item
                // still counts once as "String" and once as "id".
                var storage = "String";
                var origin = "id";
                if (item is ParameterChoice choice)
                {
                    storage = string.IsNullOrEmpty(choice.Storage) ? "String" : choice.Storage;
                    origin = string.IsNullOrEmpty(choice.Origin) ? "id" : choice.Origin;
                }
                else if (item is IDictionary<string, object> dictionary)
                {
                    if (dictionary.TryGetValue("Storage", out var storageValue) && storageValue != null)
                    {
                        storage = storageValue.ToString() ?? "String";
                    }
                    // Accepts the key either as a tuple or as a list whose first element is the
                    // origin, as it might arrive after serialization.
                    if (dictionary.TryGetValue("Key", out var keyValue))
                    {
                        if (keyValue is ValueTuple<string, string> tupleKey)
                        {
                            origin = tupleKey.Item1;
                        }
                        else if (keyValue is IList listKey && listKey.Count > 0 && listKey[0] != null)
                        {
                            origin = listKey[0].ToString() ?? "id";
                        }
                    }
                }
                // Storage names outside the four known ones are not counted here. Because the
                // total below sums only these buckets, such items are also left out of
                // "total_choices".
                if (byStorage.ContainsKey(storage))
                {
                    byStorage[storage]++;
                }
                if (byOrigin.ContainsKey(origin))
                {
                    byOrigin[origin]++;
                }
            }
        }
        // For example, choices with storages String, Double and "Custom" give a total of 2, while
        // by_origin may still count all three.
        var total = byStorage.Values.Sum();
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["total_choices"] = total,
            ["by_storage"] = byStorage.ToDictionary(kv => kv.Key, kv => (object)kv.Value, StringComparer.Ordinal),
            ["by_origin"] = byOrigin.ToDictionary(kv => kv.Key, kv => (object)kv.Value, StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Finds a parameter by display name. It first tries Revit's exact LookupParameter with the
    /// normalized name, then falls back to TrMatchBest over every parameter that has a definition.
    /// It returns null for a null or invalid element, a blank name, or no match.
    /// </summary>
    public static Autodesk.Revit.DB.Parameter FindParameter(this Autodesk.Revit.DB.Element element, string paramName)
    {
        if (element == null || !element.IsValidObject || string.IsNullOrWhiteSpace(paramName))
        {
            return null;
        }
        // The name is normalized and trimmed before use, so input that normalizes to nothing
        // returns null, the same as a blank name.
        var name = TurkishText.ToUnicode(paramName, lowercase: true).Trim();
        if (name.Length == 0)
        {
            return null;
        }
        // Lookup exceptions are ignored so that the broader match below still gets a chance.
        try
        {
            var direct = element.LookupParameter(name);
            if (direct != null)
            {
                return direct;
            }
        }
        catch
        {
        }
        if (element.Parameters == null)
        {
            return null;
        }
        var all = new List<Autodesk.Revit.DB.Parameter>();
        foreach (Autodesk.Revit.DB.Parameter param in element.Parameters)
        {
            if (param?.Definition != null)
            {
                all.Add(param);
            }
        }
        return TurkishText.TrMatchBest(name, all, p => p.Definition?.Name, true);
    }

    /// <summary>
    /// Returns null for a null or invalid element, for INVALID, or if get_Parameter throws, so
    /// callers can treat every failure as "not found".
    /// </summary>
    public static Autodesk.Revit.DB.Parameter FindParameter(this Autodesk.Revit.DB.Element element, BuiltInParameter builtInParam)
    {
        if (element == null || !element.IsValidObject || builtInParam == BuiltInParameter.INVALID)
        {
            return null;
        }
        try
        {
            return element.get_Parameter(builtInParam);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Treats a parameter as writable only if it has a definition, is not read-only and has real
    /// storage. Any exception reading those properties counts as not writable.
    /// </summary>
    public static bool IsParameterWritable(this Autodesk.Revit.DB.Parameter param)
    {
        if (param == null || param.Definition == null)
        {
            return false;
        }
        try
        {
            return !param.IsReadOnly && param.StorageType != StorageType.None;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks writability through FindWritableParameter, so this is true if any writable parameter
    /// matches the name, even when a read-only one has the exact name.
    /// </summary>
    public static bool IsParameterWritable(this Autodesk.Revit.DB.Element element, string paramName)
        => FindWritableParameter(element, paramName) != null;

    public static bool IsParameterWritable(this Autodesk.Revit.DB.Element element, BuiltInParameter builtInParam)
        => IsParameterWritable(FindParameter(element, builtInParam));

    /// <summary>
    /// Works like the name-based FindParameter, except that both the exact lookup and the fallback
    /// consider only writable parameters. An exact-name hit that is read-only is passed over for
    /// the best writable match.
    /// </summary>
    public static Autodesk.Revit.DB.Parameter FindWritableParameter(this Autodesk.Revit.DB.Element element, string paramName)
    {
        if (element == null || !element.IsValidObject || string.IsNullOrWhiteSpace(paramName))
        {
            return null;
        }
        var name = TurkishText.ToUnicode(paramName, lowercase: true).Trim();
        if (name.Length == 0)
        {
            return null;
        }
        try
        {
            var direct = element.LookupParameter(name);
            if (IsParameterWritable(direct))
            {
                return direct;
            }
        }
        catch
        {
        }
        if (element.Parameters == null)
        {
            return null;
        }
        var all = new List<Autodesk.Revit.DB.Parameter>();
        foreach (Autodesk.Revit.DB.Parameter param in element.Parameters)
        {
            if (IsParameterWritable(param))
            {
                all.Add(param);
            }
        }
        return TurkishText.TrMatchBest(name, all, p => p.Definition?.Name, true);
    }

    /// <summary>
    /// Tries the names in the given order and returns the first writable match. Later names are
    /// used only when earlier ones find nothing writable.
    /// </summary>
    public static Autodesk.Revit.DB.Parameter FindWritableParameter(this Autodesk.Revit.DB.Element element, IEnumerable<string> candidateNames)
    {
        if (element == null || candidateNames == null)
        {
            return null;
        }
        foreach (var name in candidateNames)
        {
            var param = FindWritableParameter(element, name);
            if (param != null)
            {
                return param;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null when the built-in parameter is missing or fails IsParameterWritable.
    /// </summary>
    public static Autodesk.Revit.DB.Parameter FindWritableParameter(this Autodesk.Revit.DB.Element element, BuiltInParameter builtInParam)
    {
        var param = FindParameter(element, builtInParam);
        return IsParameterWritable(param) ? param : null;
    }

    /// <summary>
    /// Produces user-facing text, preferring Revit's formatted AsValueString for numeric and id
    /// storage and falling back to raw invariant values. It returns fallback for null input, for
    /// empty results and for any exception.
    /// </summary>
    public static string GetParameterDisplayText(this Autodesk.Revit.DB.Parameter param, string fallback = "")
    {
        if (param == null)
        {
            return fallback;
        }
        try
        {
            // String parameters carry on even without a value, so an empty string or null from
            // AsString ends in fallback further down. Other storage types with no value return
            // fallback immediately.
            if (!param.HasValue && param.StorageType != StorageType.String)
            {
                return fallback;
            }
            switch (param.StorageType)
            {
                case StorageType.String:
                    {
                        var text = param.AsString();
                        // AsValueString is consulted only when the parameter reports a value but
                        // AsString gave null.
                        if (text == null && param.HasValue)
                        {
                            text = param.AsValueString();
                        }
                        if (string.IsNullOrEmpty(text))
                        {
                            return fallback;
                        }
                        return TurkishText.ToUnicode(text);
                    }
                case StorageType.Integer:
                    {
                        var text = param.AsValueString();
                        if (!string.IsNullOrEmpty(text))
                        {
                            return TurkishText.ToUnicode(text);
                        }
                        return param.AsInteger().ToString(CultureInfo.InvariantCulture);
                    }
                case StorageType.Double:
                    {
                        var text = param.AsValueString();
                        if (!string.IsNullOrEmpty(text))
                        {
                            return TurkishText.ToUnicode(text);
                        }
                        // Without formatted text the raw internal number is printed invariantly.
                        // An internal value of 2.5 prints as "2.5" with no unit.
                        return param.AsDouble().ToString("G", CultureInfo.InvariantCulture);
                    }
                case StorageType.ElementId:
                    {
                        var text = param.AsValueString();
                        if (!string.IsNullOrEmpty(text))
                        {
                            return TurkishText.ToUnicode(text);
                        }
                        var id = param.AsElementId();
                        // An unset reference yields fallback rather than the invalid id's number.
                        if (id == null || id == ElementId.InvalidElementId)
                        {
                            return fallback;
                        }
                        return id.Value.ToString(CultureInfo.InvariantCulture);
                    }
                default:
                    return fallback;
            }
        }
        catch
        {
            return fallback;
        }
    }

    public static string GetParameterDisplayText(this Autodesk.Revit.DB.Element element, string paramName, string fallback = "")
        => GetParameterDisplayText(FindParameter(element, paramName), fallback);

    public static string GetParameterDisplayText(this Autodesk.Revit.DB.Element element, BuiltInParameter builtInParam, string fallback = "")
        => GetParameterDisplayText(FindParameter(element, builtInParam), fallback);

    /// <summary>
    /// For string storage it uses AsString and falls back to AsValueString, without checking
    /// HasValue first. Every other storage is formatted by GetParameterDisplayText.
    /// </summary>
    public static string GetParamString(this Autodesk.Revit.DB.Parameter param, string fallback = "")
    {
        if (param == null)
        {
            return fallback;
        }
        try
        {
            if (param.StorageType == StorageType.String)
            {
                var text = param.AsString() ?? param.AsValueString();
                if (string.IsNullOrEmpty(text))
                {
                    return fallback;
                }
                return TurkishText.ToUnicode(text);
            }
            return GetParameterDisplayText(param, fallback);
        }
        catch
        {
            return fallback;
        }
    }

    public static string GetParamString(this Autodesk.Revit.DB.Element element, string paramName, string fallback = "")
        => GetParamString(FindParameter(element, paramName), fallback);

    public static string GetParamString(this Autodesk.Revit.DB.Element element, BuiltInParameter builtInParam, string fallback = "")
        => GetParamString(FindParameter(element, builtInParam), fallback);

    /// <summary>
    /// Each name is read with an empty fallback, so a parameter that exists but is empty does not
    /// stop the search. The first non-empty text wins.
    /// </summary>
    public static string GetParamString(this Autodesk.Revit.DB.Element element, IEnumerable<string> candidateNames, string fallback = "")
    {
        if (element == null || candidateNames == null)
        {
            return fallback;
        }
        foreach (var name in candidateNames)
        {
            var value = GetParamString(element, name, string.Empty);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Converts to a double. Integer storage is widened, string text goes through
    /// Units.ParseNumber, and non-finite doubles, ElementId storage, missing values, parse failures
    /// and exceptions all return fallback.
    /// </summary>
    public static double GetParamDouble(this Autodesk.Revit.DB.Parameter param, double fallback = 0.0)
    {
        if (param == null)
        {
            return fallback;
        }
        try
        {
            if (!param.HasValue)
            {
                return fallback;
            }
            switch (param.StorageType)
            {
                case StorageType.Double:
                    {
                        var value = param.AsDouble();
                        return double.IsNaN(value) || double.IsInfinity(value) ? fallback : value;
                    }
                case StorageType.Integer:
                    return param.AsInteger();
                case StorageType.String:
                    {
                        var text = param.AsString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            try
                            {
                                return Units.ParseNumber(text);
                            }
                            catch
                            {
                            }
                        }
                        return fallback;
                    }
                default:
                    return fallback;
            }
        }
        catch
        {
            return fallback;
        }
    }

    public static double GetParamDouble(this Autodesk.Revit.DB.Element element, string paramName, double fallback = 0.0)
        => GetParamDouble(FindParameter(element, paramName), fallback);

    public static double GetParamDouble(this Autodesk.Revit.DB.Element element, BuiltInParameter builtInParam, double fallback = 0.0)
        => GetParamDouble(FindParameter(element, builtInParam), fallback);

    /// <summary>
    /// Stops at the first name whose parameter exists and has a value, even if converting that
    /// value yields fallback. Unlike the string version, later names are then not tried.
    /// </summary>
    public static double GetParamDouble(this Autodesk.Revit.DB.Element element, IEnumerable<string> candidateNames, double fallback = 0.0)
    {
        if (element == null || candidateNames == null)
        {
            return fallback;
        }
        foreach (var name in candidateNames)
        {
            var param = FindParameter(element, name);
            if (param != null && param.HasValue)
            {
                return GetParamDouble(param, fallback);
            }
        }
        return fallback;
    }

    /// <summary>
    /// Converts to an int. Doubles are rounded half away from zero, so 2.5 gives 3 and -2.5 gives
    /// -3. Strings must parse as invariant integers after trimming, so "12.0" returns fallback.
    /// </summary>
    public static int GetParamInt(this Autodesk.Revit.DB.Parameter param, int fallback = 0)
    {
        if (param == null)
        {
            return fallback;
        }
        try
        {
            if (!param.HasValue)
            {
                return fallback;
            }
            switch (param.StorageType)
            {
                case StorageType.Integer:
                    return param.AsInteger();
                case StorageType.Double:
                    return (int)System.Math.Round(param.AsDouble(), MidpointRounding.AwayFromZero);
                case StorageType.String:
                    {
                        var text = param.AsString() ?? string.Empty;
                        if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                        {
                            return value;
                        }
                        return fallback;
                    }
                case StorageType.ElementId:
                    // Returns the id's value as an int, or fallback when AsElementId gives null.
                    return (int)(param.AsElementId()?.Value ?? fallback);
                default:
                    return fallback;
            }
        }
        catch
        {
            return fallback;
        }
    }

    public static int GetParamInt(this Autodesk.Revit.DB.Element element, string paramName, int fallback = 0)
        => GetParamInt(FindParameter(element, paramName), fallback);

    public static int GetParamInt(this Autodesk.Revit.DB.Element element, BuiltInParameter builtInParam, int fallback = 0)
        => GetParamInt(FindParameter(element, builtInParam), fallback);

    /// <summary>
    /// As with GetParamDouble, the first name whose parameter has a value decides the result, even
    /// if the conversion falls back.
    /// </summary>
    public static int GetParamInt(this Autodesk.Revit.DB.Element element, IEnumerable<string> candidateNames, int fallback = 0)
    {
        if (element == null || candidateNames == null)
        {
            return fallback;
        }
        foreach (var name in candidateNames)
        {
            var param = FindParameter(element, name);
            if (param != null && param.HasValue)
            {
                return GetParamInt(param, fallback);
            }
        }
        return fallback;
    }

    /// <summary>
    /// Returns InvalidElementId for null, valueless or non-ElementId parameters and for exceptions,
    /// so callers test one sentinel instead of null.
    /// </summary>
    public static ElementId GetParamElementId(this Autodesk.Revit.DB.Parameter param)
    {
        if (param == null)
        {
            return ElementId.InvalidElementId;
        }
        try
        {
            if (!param.HasValue || param.StorageType != StorageType.ElementId)
            {
                return ElementId.InvalidElementId;
            }
            return param.AsElementId() ?? ElementId.InvalidElementId;
        }
        catch
        {
            return ElementId.InvalidElementId;
        }
    }

    public static ElementId GetParamElementId(this Autodesk.Revit.DB.Element element, string paramName)
        => GetParamElementId(FindParameter(element, paramName));

    public static ElementId GetParamElementId(this Autodesk.Revit.DB.Element element, BuiltInParameter builtInParam)
        => GetParamElementId(FindParameter(element, builtInParam));

    /// <summary>
    /// Converts value to the parameter's storage type and returns Parameter.Set's result. It
    /// returns false for non-writable parameters, for values that cannot be converted and for any
    /// exception. Revit allows Set only inside an open transaction; otherwise it throws, which is
    /// caught here and reported as false.
    /// </summary>
    public static bool SetParamValue(this Autodesk.Revit.DB.Parameter param, object value)
    {
        if (!IsParameterWritable(param))
        {
            return false;
        }
        try
        {
            switch (param.StorageType)
            {
                case StorageType.String:
                    {
                        // Strings are stored as given; null is stored as empty
                        // text.
                        var text = value == null ? string.Empty : TurkishText.ToUnicode(value);
                        return param.Set(text);
                    }
                case StorageType.Integer:
                    {
                        // Booleans are stored as 1 or 0, and doubles are rounded half away from
                        // zero, so 3.5 is stored as 4.
                        if (value is bool b)
                        {
                            return param.Set(b ? 1 : 0);
                        }
                        if (value is int i)
                        {
                            return param.Set(i);
                        }
                        if (value is long l)
                        {
                            return param.Set((int)l);
                        }
                        if (value is double d)
                        {
                            return param.Set((int)System.Math.Round(d, MidpointRounding.AwayFromZero));
                        }
                        // Any other non-null value is stored only if its text parses as an
                        // invariant integer.
                        if (value != null && int.TryParse(value.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                        {
                            return param.Set(parsed);
                        }
                        return false;
                    }
                case StorageType.Double:
                    {
                        if (value is double dv)
                        {
                            // NaN and infinities are rejected without calling Set.
                            return !double.IsNaN(dv) && !double.IsInfinity(dv) && param.Set(dv);
                        }
                        if (value is float fv)
                        {
                            return !float.IsNaN(fv) && !float.IsInfinity(fv) && param.Set((double)fv);
                        }
                        // Integral and decimal types are converted invariantly. Any other
                        // non-string type, bool included, falls through to false.
                        if (value is int || value is long || value is short || value is byte || value is decimal)
                        {
                            return param.Set(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                        }
                        if (value is string text)
                        {
                            // Text that Units.ParseNumber rejects is handed to SetValueString,
                            // which lets Revit interpret it in the document's display units.
                            try
                            {
                                var number = Units.ParseNumber(text);
                                return param.Set(number);
                            }
                            catch
                            {
                                return param.SetValueString(text);
                            }
                        }
                        return false;
                    }
                case StorageType.ElementId:
                    {
                        if (value is ElementId elementId)
                        {
                            return param.Set(elementId);
                        }
                        // Null clears the reference by storing the invalid id.
                        if (value == null)
                        {
                            return param.Set(ElementId.InvalidElementId);
                        }
                        // Other values are converted by Ids.SignedOr, which gets -1 as its default
                        // argument, and wrapped in a new ElementId.
                        var key = Ids.SignedOr(value, -1L);
                        return param.Set(new ElementId(key));
                    }
                default:
                    return false;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves the name through FindWritableParameter, so a writable fuzzy match may be written
    /// when the exact-name parameter is read-only.
    /// </summary>
    public static bool SetParamValue(this Autodesk.Revit.DB.Element element, string paramName, object value)
        => SetParamValue(FindWritableParameter(element, paramName), value);

    public static bool SetParamValue(this Autodesk.Revit.DB.Element element, BuiltInParameter builtInParam, object value)
        => SetParamValue(FindWritableParameter(element, builtInParam), value);
}
