/*
 * Converts loosely typed values (ElementId, integer types, strings) into Revit ElementIds or Int64
 * id values. Value is the strict parser that admits positive ids only. Text, IdText, Create,
 * FromVal, SafeValue and ParseBatchText all build on it. SignedInt64 is the parallel parser that
 * also admits zero and negatives, and it backs FromInt, SignedOr and Val. Both parsers turn every
 * rejection into ArgumentException, and the SafeValue and SignedOr wrappers swallow that into a
 * caller-chosen default.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using Autodesk.Revit.DB;

namespace Veltavex.Shared.Revit
{
    /// <summary>
    /// Canonical Revit ElementId serialization helpers.
    ///
    /// Value, Text and Create accept only positive Int64 identifiers; the Signed helpers
    /// also accept negative values.
    /// </summary>
    public static class Ids
    {
        public const long Int64Min = long.MinValue;
        public const long Int64Max = long.MaxValue;

        public static ElementId FromVal(this object value) => Create(value);

        /// <summary>
        /// The string path admits only digit characters, with no sign, whitespace or separators,
        /// and other values go through Convert.ToInt64. Either way the result must be at least 1,
        /// so "0", "-4" or (long)0 hit the range error. Example: "４２" normalizes to "42" and
        /// returns 42. "9223372036854775808" normalizes but overflows TryParse.
        /// </summary>
        public static long Value(this object value)
        {
            if (value == null) throw new ArgumentException("Element ID is missing (None).");
            if (value is ElementId id) value = id.Value;
            // This check runs before Convert.ToInt64, so 3.7 is refused rather than rounded, and
            // true is not turned into 1.
            if (value is bool || value is double || value is float || value is decimal)
                throw new ArgumentException("Element ID must be an integer or decimal string.");

            long result;
            if (value is string text)
            {
                if (text.Length == 0 || !TryNormalizeUnicodeDigits(text, out string digits))
                    throw new ArgumentException("Element ID must be a positive decimal string.");
                if (!long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out result))
                    throw new ArgumentException("Element ID is outside the supported Int64 range.");
            }
            else
            {
                try
                {
                    // A ulong above long.MaxValue, or any value that isn't convertible, throws
                    // here and is reported as a format error.
                    result = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    throw new ArgumentException("Element ID must be an integer or decimal string.");
                }
            }

            if (result <= 0) throw new ArgumentException("Element ID is outside the supported Int64 range.");
            return result;
        }

        public static string Text(this object value)
            => Value(value).ToString(CultureInfo.InvariantCulture);

        public static string IdText(this object value) => Text(value);

        /// <summary>
        /// Value never returns zero or less, so the default of 0 always means the input was
        /// rejected.
        /// </summary>
        public static long SafeValue(this object value, long defaultValue = 0)
        {
            try { return Value(value); }
            catch (Exception) { return defaultValue; }
        }

        /// <summary>
        /// Any other input goes through the signed parser, so zero and negatives are kept and only
        /// unparsable input yields the default -1.
        /// </summary>
        public static long Val(this object value, long defaultValue = -1)
        {
            // A non-nil ElementId always wraps an Int64.
            if (value is ElementId id)
            {
                return id.Value;
            }
            return SignedOr(value, defaultValue);
        }

        /// <summary>
        /// Strings are trimmed and may carry one leading '-'. Zero is accepted, and long.MinValue
        /// parses. Example: " -17 " trims to "-17", and its digits "17" are normalized and reparsed
        /// as -17. "-" alone leaves no digits and fails, and "+5" fails because '+' is not a digit.
        /// </summary>
        public static long SignedInt64(this object value)
        {
            if (value == null) throw new ArgumentException("Element ID is missing (None).");
            if (value is ElementId id) value = id.Value;
            if (value is bool || value is double || value is float || value is decimal)
                throw new ArgumentException("Element ID must be an integer.");

            if (value is string text)
            {
                string trimmed = text.Trim();
                bool negative = trimmed.StartsWith("-", StringComparison.Ordinal);
                string digits = negative ? trimmed.Substring(1) : trimmed;
                if (digits.Length == 0 || !TryNormalizeUnicodeDigits(digits, out string asciiDigits))
                    throw new ArgumentException("Element ID must be a decimal integer string.");
                // The sign is put back on the normalized digits so that "-9223372036854775808"
                // parses; its magnitude alone would overflow Int64.
                if (!long.TryParse(negative ? "-" + asciiDigits : asciiDigits, NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out long parsedText))
                    throw new ArgumentException("Element ID is outside the supported Int64 range.");
                return parsedText;
            }
            try
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw new ArgumentException("Element ID must be an integer.");
            }
        }

        public static long SignedOr(this object value, long defaultValue = -1)
        {
            try { return SignedInt64(value); }
            catch (Exception) { return defaultValue; }
        }

        public static long SignedValue(this ElementId identifier) => identifier.Value;

        public static ElementId Create(this object value) => new ElementId(Value(value));

        /// <summary>
        /// Creates an ElementId from a signed value.
        /// </summary>
        public static ElementId FromInt(this object value)
            => new ElementId(SignedInt64(value));

        /// <summary>
        /// Splits on runs of commas, semicolons and whitespace, and parses each token with the
        /// positive-only Value. The first occurrence of each id is kept in input order, and
        /// rejected tokens are collected verbatim, duplicates included. Example: "12, 7;12 x -3"
        /// yields Values [12, 7] and Invalid ["x", "-3"].
        /// </summary>
        public static (List<long> Values, List<string> Invalid) ParseBatchText(string rawText)
        {
            var values = new List<long>();
            var invalid = new List<string>();
            string text = (rawText ?? string.Empty).Trim();
            if (text.Length == 0) return (values, invalid);
            var seen = new HashSet<long>();
            foreach (string raw in Regex.Split(text, @"[,;\s]+"))
            {
                string token = raw.Trim();
                // A leading separator such as ",5" makes Regex.Split return an empty first token,
                // which is skipped here.
                if (token.Length == 0) continue;
                try
                {
                    long value = Value(token);
                    if (seen.Add(value)) values.Add(value);
                }
                catch (Exception)
                {
                    invalid.Add(token);
                }
            }
            return (values, invalid);
        }

        /// <summary>
        /// ASCII digits pass through, other Unicode decimal digits are replaced by their 0-9 value,
        /// and any other character returns false. The output has the input's length, so callers
        /// must reject empty strings themselves.
        /// </summary>
        private static bool TryNormalizeUnicodeDigits(string s, out string asciiDigits)
        {
            var chars = new char[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch >= '0' && ch <= '9') chars[i] = ch;
                else if (char.IsDigit(ch))
                {
                    int digit = CharUnicodeInfo.GetDecimalDigitValue(ch);
                    if (digit < 0 || digit > 9) { asciiDigits = string.Empty; return false; }
                    chars[i] = (char)('0' + digit);
                }
                else { asciiDigits = string.Empty; return false; }
            }
            asciiDigits = new string(chars);
            return true;
        }
    }
}
