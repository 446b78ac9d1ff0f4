/*
 * Hands out unique opening Marks in memory, in the form discipline-number or
 * discipline-sourceMark. The constructor fills the set of taken Marks and the highest number per
 * discipline from existing Marks. Allocate picks the next free candidate and adds it to that set.
 * RecordAssigned counts, per discipline, Marks already in that set. All lookups ignore case, so
 * "m-001" and "M-001" collide.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Veltavex.Tools.WallOpeningByElements;

// Reserves opening Marks locally.  No Revit/API access and no persistence: an attempt
// that is never committed leaks nothing.  The sequence advances strictly past every
// number seen in the existing Marks.
public sealed class OpeningMarkAllocator
{
    private readonly HashSet<string> _used
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per discipline, the highest number seen or handed out; plain allocation starts one above it.
    /// </summary>
    private readonly Dictionary<string, BigInteger> _nextNumbers
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per lowercased discipline-suffix base, the next numeric suffix to try, starting at 2.
    /// </summary>
    private readonly Dictionary<string, BigInteger> _nextSuffixes
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _assigned
        = new(StringComparer.OrdinalIgnoreCase);

    public OpeningMarkAllocator(IEnumerable<string>? existing = null)
    {
        if (existing is null) return;
        foreach (string entry in existing)
        {
            string value = (entry ?? string.Empty).Trim();
            if (value.Length is 0) continue;
            _used.Add(value);
            Match match = Regex.Match(value, @"^([mepxMEPX])-(\d+)$"); // \d = any Unicode digit
            if (!match.Success) continue;
            string discipline = match.Groups[1].Value.ToUpperInvariant();
            BigInteger number = BigInteger.Parse(match.Groups[2].Value,
                CultureInfo.InvariantCulture);
            // Keeps the maximum, so M-002, M-010 and M-003 leave M at 10, and the next plain
            // allocation is M-011.
            if (!_nextNumbers.TryGetValue(discipline, out BigInteger current) || number > current)
                _nextNumbers[discipline] = number;
        }
    }

    public string Allocate(string code, string? sourceMark = null)
    {
        string discipline = code ?? string.Empty;
        // This match is case-sensitive: only uppercase codes pass, unlike the Marks parsed in the
        // constructor.
        if (discipline is not ("M" or "E" or "P" or "X"))
            throw new ArgumentException("Unsupported opening discipline code");

        string suffix = (sourceMark ?? string.Empty).Trim();
        string candidate;
        if (suffix.Length > 0)
        {
            string baseValue = discipline + "-" + suffix;
            string key = baseValue.ToLowerInvariant();
            candidate = baseValue;
            BigInteger next = _nextSuffixes.TryGetValue(key, out BigInteger value) ? value : 2;
            // With M-A1 and M-A1-02 taken, this tries M-A1-02, then returns M-A1-03 and stores 4.
            while (_used.Contains(candidate))
            {
                candidate = $"{baseValue}-{next:D2}";
                next++;
            }
            _nextSuffixes[key] = next;
        }
        else
        {
            BigInteger next = (_nextNumbers.TryGetValue(discipline, out BigInteger value)
                ? value : BigInteger.Zero) + 1;
            // D3 pads to at least three digits; numbers past 999 just grow wider.
            candidate = $"{discipline}-{next:D3}";
            while (_used.Contains(candidate))
            {
                next++;
                candidate = $"{discipline}-{next:D3}";
            }
            _nextNumbers[discipline] = next;
        }
        _used.Add(candidate);
        return candidate;
    }

    public IReadOnlyDictionary<string, int> Assigned => _assigned;

    public void RecordAssigned(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Only an allocated mark may be recorded");
        string discipline = value.Split(['-'], 2)[0].ToUpperInvariant();
        // Marks given to the constructor are also in _used, so they pass this check as well.
        if (!_used.Contains(value) || discipline is not ("M" or "E" or "P" or "X"))
            throw new ArgumentException("Only an allocated mark may be recorded");
        _assigned[discipline] = _assigned.TryGetValue(discipline, out int count) ? count + 1 : 1;
    }
}
