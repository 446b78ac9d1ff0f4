#if NETFRAMEWORK
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Compiled for net48 (Revit 2024) only: the .NET 5+ members the add-in calls that .NET Framework 4.8 and Polyfill lack.
/// </summary>
internal static class Net48Extensions
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    public static StringBuilder Append(this StringBuilder sb, IFormatProvider provider, FormattableString text) => sb.Append(text.ToString(provider));

    public static string Replace(this string s, string oldValue, string? newValue, StringComparison comparison)
    {
        if (oldValue.Length == 0) throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
        var sb = new StringBuilder();
        int start = 0, at;
        while ((at = s.IndexOf(oldValue, start, comparison)) >= 0)
        {
            sb.Append(s, start, at - start).Append(newValue);
            start = at + oldValue.Length;
        }
        return sb.Append(s, start, s.Length - start).ToString();
    }

    public static IEnumerable<TResult> Select<TResult>(this MatchCollection matches, Func<Match, TResult> selector) => matches.Cast<Match>().Select(selector);
}
#endif
