/*
 * Holds a note's text together with per-unit boolean style flags and per-paragraph text, level and
 * number width. Two snapshots compare equal by value when every one of these parts matches in
 * order. The hash uses the text alone, which stays consistent with that equality.
 */
using System;
using System.Collections.Generic;

namespace Veltavex.Tools.Capitalizer;

/// <summary>
/// Capitalizer rich text snapshot sonucu.
/// </summary>
public sealed class FormattedNoteSnapshot : IEquatable<FormattedNoteSnapshot>
{
    public string Text { get; }

    /// <summary>
    /// Karakter bazli stil bayraklari.
    /// </summary>
    public IReadOnlyList<bool[]> UnitStyles { get; }

    /// <summary>
    /// (Text, Level, NumberWidth) paragraph layout bilgisi.
    /// </summary>
    public IReadOnlyList<(string Text, int Level, int NumberWidth)> Paragraphs { get; }

    public FormattedNoteSnapshot(
        string text,
        IReadOnlyList<bool[]> unitStyles,
        IReadOnlyList<(string Text, int Level, int NumberWidth)> paragraphs)
    {
        // Null inputs become empty values, so Equals can read Text, Count and entries without null
        // checks on the properties.
        Text = text ?? string.Empty;
        UnitStyles = unitStyles ?? Array.Empty<bool[]>();
        Paragraphs = paragraphs ?? Array.Empty<(string, int, int)>();
    }

    public bool Equals(FormattedNoteSnapshot other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        if (!string.Equals(Text, other.Text, StringComparison.Ordinal)) return false;
        // Unequal counts end the check early, before any element-wise comparison.
        if (UnitStyles.Count != other.UnitStyles.Count || Paragraphs.Count != other.Paragraphs.Count) return false;
        // Style arrays are compared element by element because bool[] equality is by reference.
        // Two arrays of different length never match.
        for (int i = 0; i < UnitStyles.Count; i++)
        {
            var a = UnitStyles[i];
            var b = other.UnitStyles[i];
            if (a.Length != b.Length) return false;
            for (int j = 0; j < a.Length; j++)
                if (a[j] != b[j]) return false;
        }
        for (int i = 0; i < Paragraphs.Count; i++)
        {
            var (ta, la, wa) = Paragraphs[i];
            var (tb, lb, wb) = other.Paragraphs[i];
            if (!string.Equals(ta, tb, StringComparison.Ordinal) || la != lb || wa != wb) return false;
        }
        return true;
    }

    public override bool Equals(object obj) => Equals(obj as FormattedNoteSnapshot);

    /// <summary>
    /// Equal snapshots always share ordinal-equal Text, so hashing only Text is consistent with
    /// Equals. Snapshots that differ only in styles or paragraphs share a hash.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Text);
}
