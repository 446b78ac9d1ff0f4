/*
 * Carries the outcome of a capitalizer plan or commit run as two flags and two counts.
 * ToDictionary flattens them into a map with fixed lowercase keys.
 */
using System;
using System.Collections.Generic;

namespace Veltavex.Tools.Capitalizer;

/// <summary>
/// Capitalizer plan/commit sonucunu tasir.
/// </summary>
public sealed class CapitalizerChangeResult
{
    public bool Success { get; set; }

    public bool Cancelled { get; set; }

    public int Changed { get; set; }

    public int Unchanged { get; set; }

    public CapitalizerChangeResult()
    {
    }

    public CapitalizerChangeResult(bool success, bool cancelled, int changed, int unchanged)
    {
        Success = success;
        Cancelled = cancelled;
        Changed = changed;
        Unchanged = unchanged;
    }

    public Dictionary<string, object> ToDictionary()
    {
        // Keys use ordinal comparison, so lookups must match the lowercase spelling exactly.
        // Values are boxed bool and int.
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["success"] = Success,
            ["cancelled"] = Cancelled,
            ["changed"] = Changed,
            ["unchanged"] = Unchanged,
        };
    }
}
