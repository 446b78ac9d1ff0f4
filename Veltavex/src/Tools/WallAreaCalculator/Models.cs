using System;
using System.Collections.Generic;
using System.Globalization;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.WallAreaCalculator;

/// <summary>
/// Deriving from OperationCanceledException lets existing cancellation handlers catch it, while
/// CleanupErrors carries any messages gathered while undoing writes.
/// </summary>
public sealed class AreaCancelledException : OperationCanceledException
{
    public IReadOnlyList<string> CleanupErrors { get; }

    public AreaCancelledException(
        string message = "Cancelled. No area writes were retained.",
        IReadOnlyList<string> cleanupErrors = null)
        : base(message)
    {
        // A null argument becomes an empty list, so callers can enumerate CleanupErrors without a
        // null check.
        CleanupErrors = cleanupErrors ?? Array.Empty<string>();
    }
}

/// <summary>One identity-aware parameter option, keyed by (Origin, Identity).</summary>
public sealed class AreaParameterChoiceInfo : IComparable<AreaParameterChoiceInfo>
{
    public (string Origin, string Identity) Key { get; }
    public string Name { get; }
    public string Kind { get; }
    public string Spec { get; }
    public string Label { get; }

    public string Origin => Key.Origin;
    public string Identity => Key.Identity;
    public string ConfigKey => Origin + ":" + Identity;

    public AreaParameterChoiceInfo(string name, string origin, string identity, string kind)
        : this((origin, identity), name, kind, "") { }

    public AreaParameterChoiceInfo((string Origin, string Identity) key, string name, string kind, string spec)
    {
        Key = key;
        Name = TurkishText.ToUnicode(name, true);
        Kind = kind ?? string.Empty;
        Spec = spec ?? string.Empty;
        // The match is exact and case-sensitive: only "area" gets the area wording, and any other
        // Kind, including empty, is labelled as text.
        string writes = Kind == "area" ? "Area value" : "Text: formatted project area";
        // For example, name "Oda", origin "shared", identity "abc" and kind "area" give "Oda [Area
        // value; shared abc]".
        Label = string.Format(CultureInfo.InvariantCulture, "{0} [{1}; {2} {3}]", Name, writes, Key.Origin, Key.Identity);
    }

    public int CompareTo(AreaParameterChoiceInfo other)
    {
        // A null other sorts before every instance.
        if (other == null) return 1;
        // Names are compared ordinally after TrFold. Ties fall back to Origin, then Identity, so
        // distinct keys with equal names still order deterministically.
        int byName = string.CompareOrdinal(TurkishText.TrFold(Name), TurkishText.TrFold(other.Name));
        if (byName != 0) return byName;
        int byOrigin = string.CompareOrdinal(Key.Origin, other.Key.Origin);
        if (byOrigin != 0) return byOrigin;
        return string.CompareOrdinal(Key.Identity, other.Key.Identity);
    }

    public override string ToString() => Label;
}
