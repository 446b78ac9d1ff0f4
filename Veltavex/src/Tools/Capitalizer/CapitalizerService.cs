/*
 * Changes the letter case of Revit text notes while keeping per-character styles and
 * paragraph/list settings, and builds an HTML preview of case changes for notes, rooms, views and
 * sheets. Writing goes ChangeNotes → PrepareNote → PrepareFormattedTextInPlace: optional
 * find/replace and whitespace trimming run first, then TextCase supplies per-scalar replacements
 * whose styles are read before and reapplied after each edit. Snapshots of text, style flags and
 * paragraph tuples are compared before, during and after one transaction inside a transaction
 * group. Previewing goes CollectCapitalizerPreviewRecords → RenderCapitalizerHtmlReport →
 * WriteAndOpenCapitalizerHtmlReport. The only shared state is static read-only tables, and the
 * Styles order fixes what each index of every flags array means.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Core;
using Veltavex.Shared.Studio;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Veltavex.Tools.Capitalizer
{
    /// <summary>
    /// Holds no mutable state; every method works only on its arguments and the read-only tables
    /// below.
    /// </summary>
    public static class CapitalizerService
    {
        /// <summary>
        /// Index i of every bool[] flags array refers to Styles[i]; GetStyleStatus and
        /// SetStyleStatus switch on these exact names, so renaming an entry without changing both
        /// switches makes it read as None and never be set.
        /// </summary>
        public static readonly string[] Styles = { "Bold", "Italic", "Underline", "Subscript", "Superscript", "AllCaps" };
        /// <summary>
        /// Matches runs of spaces and tabs only; carriage returns and vertical tabs are excluded,
        /// so a run never reaches across a paragraph or line break.
        /// </summary>
        private static readonly Regex WsRunRegex = new Regex(@"[ \t]+", RegexOptions.Compiled);
        /// <summary>
        /// Checked against ViewType.ToString() with an ordinal substring test, so any view type
        /// whose name contains one of these words is left out of the preview.
        /// </summary>
        private static readonly HashSet<string> SkipViewTypes = new HashSet<string>(StringComparer.Ordinal) { "ProjectBrowser", "SystemBrowser", "Internal", "Undefined" };

        /// <summary>
        /// Forwards to TextCase and returns the mapped text with the flag TextCase reports.
        /// </summary>
        public static ValueTuple<string, bool> CaseMapping(string text, string mode, string cultureName = null)
        {
            return TextCase.CaseMapping(text, mode, cultureName);
        }

        /// <summary>
        /// Forwards to TextCase; the entries give start, length and replacement per scalar, which
        /// PrepareFormattedTextInPlace uses to edit the formatted text range by range.
        /// </summary>
        public static ValueTuple<string, List<ScalarRangeEntry>> CaseMappingEntries(string value, string mode, string culture = "")
        {
            return TextCase.CaseMappingEntries(value, mode, culture);
        }

        /// <summary>
        /// Returns the selected elements that are TextNote instances, in selection order; a null
        /// document or UI document, an unreadable selection or an empty selection gives an empty
        /// list.
        /// </summary>
        public static IList<Element> GetSelectedTextNotes(Document doc, UIDocument uidoc)
        {
            var result = new List<Element>();
            if (doc == null || uidoc == null) return result;
            ICollection<ElementId> ids;
            // A failure reading the selection is treated the same as having nothing selected.
            try { ids = uidoc.Selection?.GetElementIds(); }
            catch { ids = null; }
            if (ids == null || ids.Count == 0) return result;
            foreach (ElementId id in ids)
            {
                if (id == null) continue;
                Element el = null;
                // An id that cannot be resolved is skipped rather than aborting the whole
                // collection.
                try { el = doc.GetElement(id); } catch { el = null; }
                // Selected elements of other classes are dropped without notice.
                if (el is TextNote) result.Add(el);
            }
            return result;
        }

        /// <summary>
        /// Collects text note instances (element types excluded) through a view-scoped collector; a
        /// null document or view gives an empty list.
        /// </summary>
        public static IList<Element> GetViewTextNotes(Document doc, View activeView)
        {
            if (doc == null || activeView == null) return new List<Element>();
            using (var col = new FilteredElementCollector(doc, activeView.Id)
                .OfCategory(BuiltInCategory.OST_TextNotes)
                .WhereElementIsNotElementType())
            {
                // The list is materialized before the using block disposes the collector, and the
                // class test narrows the category result to TextNote objects.
                return col.ToElements().Where(el => el is TextNote).ToList();
            }
        }

        /// <summary>
        /// Same as GetViewTextNotes but across the whole document.
        /// </summary>
        public static IList<Element> GetAllTextNotes(Document doc)
        {
            if (doc == null) return new List<Element>();
            using (var col = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TextNotes)
                .WhereElementIsNotElementType())
            {
                return col.ToElements().Where(el => el is TextNote).ToList();
            }
        }

        // ==== Rich Text style preservation ====

        public static bool[] ReadSpanStyleFlags(FormattedText formatted, TextRange span)
        {
            // Returns one flag per Styles entry for the span. A span longer than one code unit is
            // split into single units that are read recursively, and all units must agree, so a
            // surrogate pair whose halves differ in bold throws. A single unit reporting any
            // status other than All or None also throws, because one bool cannot hold a mixed
            // state.
            if (formatted == null) throw new ArgumentNullException(nameof(formatted));
            if (span == null) throw new ArgumentNullException(nameof(span));
            // Characters spanning several UTF-16 code units: query each code unit independently.
            if (span.Length > 1)
            {
                // acc keeps the previous unit's flags; each new unit must equal it, so the result
                // is the flags shared by every unit.
                bool[] acc = null;
                for (int i = span.Start; i < span.Start + span.Length; i++)
                {
                    using (var one = new TextRange(i, 1))
                    {
                        bool[] unit = ReadSpanStyleFlags(formatted, one);
                        if (acc != null && !StyleFlagsEqual(unit, acc)) throw new ArgumentException("Cannot preserve differing styles inside one Unicode character");
                        acc = unit;
                    }
                }
                return acc ?? new bool[Styles.Length];
            }
            var flags = new bool[Styles.Length];
            for (int i = 0; i < Styles.Length; i++)
            {
                string style = Styles[i];
                FormatStatus status = GetStyleStatus(formatted, style, span);
                // Anything other than All or None means the style is only partly applied inside
                // one code unit, which cannot be restored later.
                if (status != FormatStatus.All && status != FormatStatus.None)
                    throw new ArgumentException("Cannot preserve mixed " + style + " formatting within one Unicode character");
                // A style counts as on only when Revit reports it for the whole span.
                flags[i] = status == FormatStatus.All;
            }
            return flags;
        }

        /// <summary>
        /// Builds one (list type name, indent level, list start number) tuple per carriage return
        /// in the text, read at that return's code unit; text without a carriage return gives an
        /// empty list. ParagraphsEqual compares these lists before and after an edit.
        /// </summary>
        public static List<ValueTuple<string, int, int>> ReadParagraphs(FormattedText formatted, string text)
        {
            var result = new List<ValueTuple<string, int, int>>();
            foreach (var range in TextCase.ScalarRanges(text ?? string.Empty))
            {
                // Only the carriage return marks a paragraph here; vertical tabs are not counted,
                // so soft breaks add no tuples.
                if (string.Equals(range.Source, "\r", StringComparison.Ordinal))
                {
                    using (var sub = new TextRange(range.Start, 1))
                    {
                        // The list type is stored as its enum name so the tuples compare with
                        // plain ordinal string equality.
                        result.Add(new ValueTuple<string, int, int>(
                            formatted.GetListType(sub).ToString(),
                            formatted.GetIndentLevel(sub),
                            formatted.GetListStartNumber(sub)));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Captures the plain text, one style-flags array per UTF-16 code unit, and the paragraph
        /// tuples; equal snapshots mean neither text nor tracked formatting differs. Any mixed
        /// style within one code unit makes it throw through ReadSpanStyleFlags.
        /// </summary>
        public static FormattedNoteSnapshot FormattedSnapshot(FormattedText formatted)
        {
            if (formatted == null) throw new ArgumentNullException(nameof(formatted));
            // A null plain text is treated as empty, giving an empty flag list and no paragraphs.
            string source = formatted.GetPlainText() ?? string.Empty;
            var flags = new List<bool[]>();
            foreach (var range in TextCase.ScalarRanges(source))
            {
                // Each code unit of a scalar gets its own entry, so a surrogate pair adds two
                // arrays and the list length follows the UTF-16 length of the text.
                for (int i = range.Start; i < range.Start + range.Length; i++)
                {
                    using (var single = new TextRange(i, 1))
                        flags.Add(ReadSpanStyleFlags(formatted, single));
                }
            }
            var paragraphs = ReadParagraphs(formatted, source);
            return new FormattedNoteSnapshot(source, flags, paragraphs);
        }

        /// <summary>
        /// Sets every tracked style on the range to the requested flag, then reads it back and
        /// throws if Revit kept something else. Null flags or a non-positive length return at once;
        /// deletions and edits with no sampled style rely on this.
        /// </summary>
        public static void ApplyStyleFlags(FormattedText formatted, int utf16Start, int utf16Len, bool[] flags)
        {
            if (flags == null || utf16Len <= 0) return;
            using (var span = new TextRange(utf16Start, utf16Len))
            {
                // The false pass clears every style that should be off, then the true pass sets
                // the ones that should be on; each style is written exactly once across the two
                // passes.
                foreach (bool enabled in new[] { false, true })
                {
                    // Bounded by both lengths, so a short flags array leaves the remaining styles
                    // unwritten; the read-back below then fails, since StyleFlagsEqual requires
                    // equal lengths.
                    for (int i = 0; i < Styles.Length && i < flags.Length; i++)
                    {
                        if (flags[i] == enabled) SetStyleStatus(formatted, Styles[i], span, flags[i]);
                    }
                }
                // The read-back uses ReadSpanStyleFlags, so a replacement longer than one unit is
                // checked unit by unit and any unit that differs throws as well.
                if (!StyleFlagsEqual(ReadSpanStyleFlags(formatted, span), flags))
                    throw new ArgumentException("Revit did not retain replacement character formatting");
            }
        }

        /// <summary>
        /// Gives the width of the first scalar of the text as measured by TextCase.Utf16Length: a
        /// leading high and low surrogate pair is measured together, otherwise only the first char;
        /// null or empty gives 0.
        /// </summary>
        private static int FirstScalarUtf16Width(string textVal)
        {
            if (string.IsNullOrEmpty(textVal)) return 0;
            if (textVal.Length >= 2 && char.IsHighSurrogate(textVal[0]) && char.IsLowSurrogate(textVal[1]))
                return TextCase.Utf16Length(textVal.Substring(0, 2));
            return TextCase.Utf16Length(textVal.Substring(0, 1));
        }

        /// <summary>
        /// Applies a "find|replacement" instruction to every ordinal match in the plain text. It
        /// returns false without editing when there is no '|', the find part is empty, or find
        /// equals replacement. Matches are collected left to right with their offset, width and the
        /// style of their first scalar, then replaced from last to first so that earlier offsets
        /// stay valid.
        /// </summary>
        public static bool ApplyFindReplaceSpans(FormattedText formatted, string findReplace)
        {
            // Trimming happens before the split, so only the outer ends lose spaces: " ab | cd "
            // gives find "ab " and replacement " cd".
            string fr = (findReplace ?? string.Empty).Trim();
            // Only the first pipe splits; "a|b|c" gives find "a" and replacement "b|c".
            int idx = fr.IndexOf('|');
            if (idx < 0) return false;
            string findRaw = fr.Substring(0, idx);
            string replRaw = fr.Substring(idx + 1);
            // Line and paragraph breaks are removed from the find text, so a match can never cover
            // a break.
            string find = findRaw.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\v", string.Empty);
            // Breaks in the replacement become spaces (CRLF becomes one space), so a replacement
            // never adds paragraphs, which the later paragraph check would reject.
            string repl = replRaw.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ").Replace("\v", " ");
            // Returns false when there is nothing to search for or the replacement would change
            // nothing.
            if (string.IsNullOrEmpty(find) || string.Equals(find, repl, StringComparison.Ordinal)) return false;

            string current = formatted.GetPlainText() ?? string.Empty;
            var matches = new List<ValueTuple<int, int, string, bool[]>>();
            int pos = 0;
            // Both widths are computed once, because every match of the same find string has the
            // same size.
            int firstScalarWidth = FirstScalarUtf16Width(find);
            int findWidth = TextCase.Utf16Length(find);
            while (true)
            {
                // An ordinal, case-sensitive search: "Ab" does not match "ab".
                int rawIdx = current.IndexOf(find, pos, StringComparison.Ordinal);
                if (rawIdx < 0) break;
                // Turns the char index into a text-range offset by measuring the text before the
                // match with the same helper used for every other range in this class.
                int u = TextCase.Utf16Length(current.Substring(0, rawIdx));
                bool[] repFlags = null;
                // Deletions (empty replacement) sample no style; their null flags later make
                // ApplyStyleFlags do nothing.
                if (!string.IsNullOrEmpty(repl) && firstScalarWidth > 0)
                {
                    // Only the first scalar of the match is sampled, and all inserted text takes
                    // its style; it throws if that scalar's styles are mixed.
                    using (var span = new TextRange(u, firstScalarWidth))
                        repFlags = ReadSpanStyleFlags(formatted, span);
                }
                matches.Add(new ValueTuple<int, int, string, bool[]>(u, findWidth, repl, repFlags));
                // Searching resumes after the whole match, so matches never overlap: "aa" in "aaa"
                // matches once, at 0.
                pos = rawIdx + find.Length;
            }
            // Returns false when the find text does not occur at all.
            if (matches.Count == 0) return false;

            // Editing from the end backwards means a replacement of a different length never
            // shifts the offsets still waiting to be applied.
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                var m = matches[i];
                using (var span = new TextRange(m.Item1, m.Item2))
                    formatted.SetPlainText(span, m.Item3);
                // The new range length is measured from the replacement text, so the style covers
                // exactly the inserted characters.
                ApplyStyleFlags(formatted, m.Item1, TextCase.Utf16Length(m.Item3), m.Item4);
            }
            return true;
        }

        /// <summary>
        /// Cleans spaces and tabs paragraph by paragraph. Runs at either end of a paragraph are
        /// deleted, inner runs of two or more shrink to one space, and a lone inner tab becomes a
        /// space. For example " a  b\tc " becomes "a b c", with the new spaces styled like the tab
        /// they replace. It returns false for empty text or when nothing qualifies.
        /// </summary>
        public static bool ApplyTrimSpacesSpans(FormattedText formatted)
        {
            string current = formatted.GetPlainText() ?? string.Empty;
            if (string.IsNullOrEmpty(current)) return false;
            // Per-paragraph trim to avoid collapsing across \r / VT.
            var boundaries = new List<ValueTuple<int, int>>();
            // runStart marks where the current paragraph begins; each break closes the segment
            // before it and moves the start just past the break.
            int runStart = 0;
            for (int i = 0; i < current.Length; i++)
            {
                char ch = current[i];
                // Carriage return and vertical tab both end a segment, so neither is ever part of
                // a trimmed run.
                if (ch == '\r' || ch == '\u000B')
                {
                    boundaries.Add(new ValueTuple<int, int>(runStart, i));
                    runStart = i + 1;
                }
            }
            // Adds the last segment: the text after the final break, or the whole text when there
            // is no break.
            boundaries.Add(new ValueTuple<int, int>(runStart, current.Length));
            var replacements = new List<ValueTuple<int, int, string, bool[]>>();
            foreach (var b in boundaries)
            {
                int first = b.Item1;
                int last = b.Item2;
                // Empty segments, such as those between two adjacent breaks, have nothing to trim.
                if (first >= last) continue;
                string paraSlice = current.Substring(first, last - first);
                foreach (Match m in WsRunRegex.Matches(paraSlice))
                {
                    int rs = m.Index;
                    int re = m.Index + m.Length;
                    int absStart = first + rs;
                    int absEnd = first + re;
                    // A run touching the start or end of its segment is deleted entirely,
                    // including a segment that is all whitespace.
                    if (rs == 0 || re == paraSlice.Length)
                    {
                        int u = TextCase.Utf16Length(current.Substring(0, absStart));
                        int len = TextCase.Utf16Length(current.Substring(absStart, absEnd - absStart));
                        replacements.Add(new ValueTuple<int, int, string, bool[]>(u, len, string.Empty, null));
                    }
                    else if (re - rs >= 2)
                    {
                        // When the run starts with a space, that space and its formatting stay in
                        // place and only the characters after it are removed; "a  \tb" keeps the
                        // first space and drops the rest.
                        if (current[absStart] == ' ')
                        {
                            int u = TextCase.Utf16Length(current.Substring(0, absStart + 1));
                            int len = TextCase.Utf16Length(current.Substring(absStart + 1, absEnd - (absStart + 1)));
                            replacements.Add(new ValueTuple<int, int, string, bool[]>(u, len, string.Empty, null));
                        }
                        else
                        {
                            // A run starting with a tab is replaced as a whole by one space, using
                            // the tab's style so the visible formatting carries over.
                            int u = TextCase.Utf16Length(current.Substring(0, absStart));
                            int len = TextCase.Utf16Length(current.Substring(absStart, absEnd - absStart));
                            bool[] flags;
                            using (var span = new TextRange(u, 1))
                                flags = ReadSpanStyleFlags(formatted, span);
                            replacements.Add(new ValueTuple<int, int, string, bool[]>(u, len, " ", flags));
                        }
                    }
                    else if (current[absStart] == '\t')
                    {
                        // A single inner tab is swapped for a space of the same style; a single
                        // inner space falls through every branch and is left as it is.
                        int u = TextCase.Utf16Length(current.Substring(0, absStart));
                        bool[] flags;
                        using (var span = new TextRange(u, 1))
                            flags = ReadSpanStyleFlags(formatted, span);
                        replacements.Add(new ValueTuple<int, int, string, bool[]>(u, 1, " ", flags));
                    }
                }
            }
            // Returns false when no run needs changing.
            if (replacements.Count == 0) return false;
            // Replacements were collected by ascending offset across segments, so applying them in
            // reverse keeps the earlier offsets valid.
            for (int i = replacements.Count - 1; i >= 0; i--)
            {
                var r = replacements[i];
                using (var span = new TextRange(r.Item1, r.Item2))
                    formatted.SetPlainText(span, r.Item3);
                // Deletions carry empty text and null flags, so ApplyStyleFlags returns without
                // work for them.
                ApplyStyleFlags(formatted, r.Item1, TextCase.Utf16Length(r.Item3), r.Item4);
            }
            return true;
        }

        /// <summary>
        /// Prepares mutated formatted text without writing it to the note.
        /// The caller must apply it with SetFormattedText inside its transaction and dispose it when finished.
        /// </summary>
        public static (FormattedText Rich, string NewText)? PrepareNote(
            TextNote note, string mode, string culture = "", string findReplace = "", bool trimSpaces = false)
        {
            // Ownership of the formatted text passes to the caller only on a non-null result; when
            // nothing changes or any step throws, the finally block disposes it.
            if (note == null) throw new ArgumentNullException(nameof(note));
            FormattedText formatted = null;
            // Set only after preparation succeeds, so the finally block can tell an abandoned
            // object from one that was handed back.
            bool transferred = false;
            try
            {
                formatted = note.GetFormattedText();
                var result = PrepareFormattedTextInPlace(formatted, mode, culture, findReplace, trimSpaces);
                // A null result means there is nothing to write, and the unused formatted text is
                // disposed in the finally block.
                if (!result.HasValue) return null;
                transferred = true;
                return new ValueTuple<FormattedText, string>(formatted, result.Value.Item2);
            }
            finally
            {
                // Errors from disposing are swallowed so they cannot hide an exception already in
                // flight.
                if (!transferred && formatted != null) { try { formatted.Dispose(); } catch { } }
            }
        }

        public static ValueTuple<FormattedText, string>? PrepareFormattedTextInPlace(
            FormattedText formatted, string mode, string culture = "", string findReplace = "", bool trimSpaces = false)
        {
            // Edits the given formatted text in place and returns it with the new plain text, or
            // returns null when there is nothing to change. Case-only requests map first and
            // return before touching anything if the text is unchanged. Requests with find/replace
            // or trimming snapshot the text, run those edits, then map the case of the edited
            // text. Both paths then rewrite only the changed scalars, and they throw if the final
            // text or the paragraph/list settings do not match what was intended.
            if (formatted == null) throw new ArgumentNullException(nameof(formatted));
            string current = formatted.GetPlainText() ?? string.Empty;
            // A findReplace of only whitespace does not count as a text operation, while any
            // non-blank value, even one without a pipe, sends the call down the snapshot path.
            bool anyTextOp = !string.IsNullOrWhiteSpace(findReplace) || trimSpaces;
            List<ValueTuple<string, int, int>> oldParas;
            FormattedNoteSnapshot originalOuterSnapshot = null;
            string newPlain;
            List<ScalarRangeEntry> entries;
            if (!anyTextOp)
            {
                var mapped = TextCase.CaseMappingEntries(current, mode, culture);
                newPlain = mapped.Item1;
                entries = mapped.Item2;
                // Nothing is read or edited when the case mapping changes nothing.
                if (string.Equals(newPlain, current, StringComparison.Ordinal)) return null;
                oldParas = ReadParagraphs(formatted, current);
            }
            else
            {
                oldParas = ReadParagraphs(formatted, current);
                // The full snapshot is kept so that, at the end, a net zero change (for example a
                // replacement that is undone by the case mapping) can be told apart from a real
                // edit.
                originalOuterSnapshot = FormattedSnapshot(formatted);
                if (!string.IsNullOrEmpty(findReplace)) ApplyFindReplaceSpans(formatted, findReplace);
                if (trimSpaces) ApplyTrimSpacesSpans(formatted);
                // Re-read after the text edits so that the case mapping entries' offsets refer to
                // the edited text, not the original.
                current = formatted.GetPlainText() ?? string.Empty;
                var mapped = TextCase.CaseMappingEntries(current, mode, culture);
                newPlain = mapped.Item1;
                entries = mapped.Item2;
            }
            if (!string.Equals(newPlain, current, StringComparison.Ordinal))
            {
                // Preserve per-element character formatting (e.g. superscript m²) on replaced scalars.
                var replacements = new List<ValueTuple<ScalarRangeEntry, bool[]>>();
                foreach (var entry in entries)
                {
                    // Unchanged scalars are skipped so their formatting is never rewritten.
                    if (string.Equals(entry.Source, entry.Replacement, StringComparison.Ordinal)) continue;
                    bool[] flags = null;
                    // Deleted scalars need no style, so their flags stay null.
                    if (!string.IsNullOrEmpty(entry.Replacement))
                    {
                        // Every style is read before any edit, while the entry offsets still point
                        // at the original scalars.
                        using (var span = new TextRange(entry.Start, entry.Length))
                            flags = ReadSpanStyleFlags(formatted, span);
                    }
                    replacements.Add(new ValueTuple<ScalarRangeEntry, bool[]>(entry, flags));
                }
                // Applying the edits from the end backwards keeps each entry's start offset valid
                // even when a replacement differs in length, such as a one-char scalar mapping to
                // two chars.
                for (int i = replacements.Count - 1; i >= 0; i--)
                {
                    var item = replacements[i];
                    var entry = item.Item1;
                    var flags = item.Item2;
                    using (var span = new TextRange(entry.Start, entry.Length))
                        formatted.SetPlainText(span, entry.Replacement);
                    if (flags != null)
                        ApplyStyleFlags(formatted, entry.Start, entry.NewLength, flags);
                }
            }
            // Applies only to the text-operation path: if text and all tracked formatting match
            // the starting snapshot, the call counts as a no-op and returns null.
            if (anyTextOp && originalOuterSnapshot != null && FormattedSnapshot(formatted).Equals(originalOuterSnapshot)) return null;
            // Confirms Revit holds exactly the text the mapping produced; any difference aborts
            // before the caller writes the note.
            if (!string.Equals(formatted.GetPlainText() ?? string.Empty, newPlain, StringComparison.Ordinal))
                throw new ArgumentException("Revit did not retain the requested text content");
            // Paragraph tuples are re-read at the new carriage returns and must match the
            // originals in count, order and value; a change in list type, indent or start number
            // throws.
            if (!ParagraphsEqual(ReadParagraphs(formatted, newPlain), oldParas))
                throw new ArgumentException("Case conversion would change paragraph/list formatting");
            return new ValueTuple<FormattedText, string>(formatted, newPlain);
        }

        private static TextNote LiveNote(Document document, ValueTuple<string, long> identity)
        {
            // Resolves the note again by UniqueId and requires that it is still a valid TextNote
            // in the same document with the same UniqueId and numeric id; any mismatch, or an
            // empty UniqueId, throws and asks the user to refresh.
            var (uniqueId, id) = identity;
            Element element = null;
            // A failed lookup is treated as not found and ends in the identity exception below.
            try { element = !string.IsNullOrEmpty(uniqueId) ? document.GetElement(uniqueId) : null; }
            catch { element = null; }
            var note = element as TextNote;
            if (note == null || !note.IsValidObject
                || !object.Equals(note.Document, document)
                || !string.Equals(note.UniqueId, uniqueId, StringComparison.Ordinal) || Ids.SafeValue(note.Id, 0L) != id)
                throw new ArgumentException("A text note identity changed. Refresh the selection before applying.");
            return note;
        }

        private static FormattedNoteSnapshot NoteSnapshot(TextNote note)
        {
            // Takes a fresh formatted text from the note and disposes it as soon as the snapshot
            // is built.
            using (var formatted = note.GetFormattedText()) return FormattedSnapshot(formatted);
        }

        public static CapitalizerChangeResult ChangeNotes(
            Document doc, IList<Element> textNotes, string mode, string cultureName = "",
            Func<bool> cancelled = null, Action<int, int> progress = null,
            string findReplace = "", bool trimSpaces = false)
        {
            // Adapts a two-argument progress callback to the three-argument form by dropping the
            // stage label.
            return ChangeNotes(doc, textNotes, mode, cultureName, cancelled,
                progress == null ? (Action<int, int, string>)null : (cur, tot, _) => progress(cur, tot),
                findReplace, trimSpaces);
        }

        /// <summary>
        /// Applies case conversion and optional text edits to the given notes in two phases: every
        /// note is prepared and checked with no transaction open, then all writes happen in one
        /// transaction inside a group. Cancellation is polled between steps and returns (false,
        /// true, 0, 0); a run where no note changes returns (true, false, 0, note count); success
        /// returns the changed count and the unchanged count.
        /// </summary>
        public static CapitalizerChangeResult ChangeNotes(
            Document doc, IList<Element> textNotes, string mode, string cultureName,
            Func<bool> cancelled, Action<int, int, string> progress,
            string findReplace = "", bool trimSpaces = false)
        {
            // A null cancellation callback means the run can never be cancelled.
            bool IsCancelled() => cancelled != null && cancelled();
            // A missing, invalid or read-only document is rejected before any note is examined.
            if (doc == null || !doc.IsValidObject || doc.IsReadOnly)
                throw new ArgumentException("An open writable document is required.");
            // Each note is tracked as a (UniqueId, numeric id) pair; duplicates are dropped,
            // keeping the order in which they first appear.
            var identities = new List<ValueTuple<string, long>>();
            var seenIdentities = new HashSet<ValueTuple<string, long>>();
            if (textNotes != null)
            {
                foreach (var element in textNotes)
                {
                    // Both reference equality and Equals are accepted as "same document", so an
                    // equal wrapper for the same document passes.
                    if (!(element is TextNote note) || !note.IsValidObject || (!ReferenceEquals(note.Document, doc) && !object.Equals(note.Document, doc)))
                        throw new ArgumentException("A selected text note is invalid or belongs to another document.");
                    var identity = new ValueTuple<string, long>(note.UniqueId ?? string.Empty, Ids.SafeValue(note.Id, 0L));
                    // Called only to confirm the identity resolves back to this note right now;
                    // the result is discarded, and any mismatch throws before preparation starts.
                    LiveNote(doc, identity);
                    if (seenIdentities.Add(identity)) identities.Add(identity);
                }
            }
            // Phase 1: prepare/validate every note before mutating Revit.
            var prepared = new List<ValueTuple<ValueTuple<string, long>, FormattedText, FormattedNoteSnapshot>>();
            // Holds (identity, before, expected after) for every note, including unchanged ones
            // whose expected after is their original snapshot.
            var snapshots = new List<ValueTuple<ValueTuple<string, long>, FormattedNoteSnapshot, FormattedNoteSnapshot>>();
            // Owns every prepared FormattedText so that it can be disposed exactly once, whatever
            // way the method exits.
            var preparedResources = new List<FormattedText>();
            void DisposePrepared()
            {
                // Disposal runs in reverse order and collects errors so that every resource gets
                // its turn; one error is rethrown as is, several are rethrown as an
                // AggregateException.
                var cleanupErrors = new List<Exception>();
                for (int i = preparedResources.Count - 1; i >= 0; i--)
                {
                    var resource = preparedResources[i];
                    try { resource?.Dispose(); } catch (Exception ex) { cleanupErrors.Add(ex); }
                }
                // Clearing the list makes a second call, from the finally block, a no-op.
                preparedResources.Clear();
                if (cleanupErrors.Count == 1) throw cleanupErrors[0];
                if (cleanupErrors.Count > 1) throw new AggregateException("Prepared formatted text disposal failed", cleanupErrors);
            }
            void AuthoritativelyValidateSnapshots()
            {
                // Re-reads every note from the document and requires it to equal its expected
                // after snapshot; unchanged notes must still match their original.
                foreach (var item in snapshots)
                {
                    var identity = item.Item1; var expectedAfter = item.Item3;
                    var live = NoteSnapshot(LiveNote(doc, identity));
                    if (!live.Equals(expectedAfter)) throw new InvalidOperationException("Text note did not retain its requested content and formatting");
                }
            }
            // These locals tell the finally block what exists and how far the run got.
            Transaction tx = null;
            TransactionGroup group = null;
            bool committed = false;
            bool assimilated = false;
            Exception primaryFailure = null;
            try
            {
            // Phase one: builds snapshots and prepared formatted text for each note without
            // changing the document.
            for (int i = 0; i < identities.Count; i++)
            {
                // Cancelling here needs no rollback, since no transaction has been opened yet.
                if (IsCancelled()) return new CapitalizerChangeResult(false, true, 0, 0);
                var identity = identities[i];
                var live = LiveNote(doc, identity);
                // The original snapshot comes from the note itself; PrepareNote edits a separate
                // FormattedText, so the note is still untouched at this point.
                var originalSnapshot = NoteSnapshot(live);
                // The two calls differ only in whether the text-operation arguments are passed;
                // the case-only call uses their defaults.
                ValueTuple<FormattedText, string>? res = (!string.IsNullOrEmpty(findReplace) || trimSpaces)
                    ? PrepareNote(live, mode, cultureName, findReplace, trimSpaces)
                    : PrepareNote(live, mode, cultureName);
                var afterSnapshot = originalSnapshot;
                // A prepared text is registered for disposal first, then recorded with the
                // original snapshot as the state the note must still be in when written.
                if (res.HasValue) { preparedResources.Add(res.Value.Item1); prepared.Add(new ValueTuple<ValueTuple<string, long>, FormattedText, FormattedNoteSnapshot>(identity, res.Value.Item1, originalSnapshot)); afterSnapshot = FormattedSnapshot(res.Value.Item1); }
                snapshots.Add(new ValueTuple<ValueTuple<string, long>, FormattedNoteSnapshot, FormattedNoteSnapshot>(identity, originalSnapshot, afterSnapshot));
                if (progress != null) progress(i + 1, identities.Count, "Checking formatting");
            }
            if (IsCancelled()) return new CapitalizerChangeResult(false, true, 0, 0);
            // Before anything is written, every note must still match the snapshot taken at the
            // start of its preparation.
            foreach (var item in snapshots)
            {
                var identity = item.Item1; var expected = item.Item2;
                var live = NoteSnapshot(LiveNote(doc, identity));
                if (!live.Equals(expected)) throw new ArgumentException("A text note changed after preparation. Refresh before applying.");
            }
            // With nothing to write, no transaction or group is opened and every note counts as
            // unchanged.
            if (prepared.Count == 0) return new CapitalizerChangeResult(true, false, 0, identities.Count);
            // The group wraps the single transaction so the change can be assimilated at the end,
            // and so the finally block has a group to roll back if a later step fails.
            group = new TransactionGroup(doc, "Capitalizer"); Transactions.StartChecked(group);
            tx = new Transaction(doc, "Capitalizer"); Transactions.StartChecked(tx);
            for (int i = 0; i < prepared.Count; i++)
            {
                // Cancelling here rolls back the open transaction; the group is left to the
                // cleanup list in the finally block.
                if (IsCancelled()) { Transactions.RollbackIfStarted(tx); return new CapitalizerChangeResult(false, true, 0, 0); }
                var item = prepared[i]; var identity = item.Item1; var formatted = item.Item2; var expected = item.Item3;
                var note = LiveNote(doc, identity);
                // Each note is checked again just before it is written, so any change made after
                // preparation aborts the whole run.
                if (!NoteSnapshot(note).Equals(expected)) throw new ArgumentException("A text note changed after preparation. Refresh before applying.");
                note.SetFormattedText(formatted);
                if (progress != null) progress(i + 1, prepared.Count, "Changing case");
            }
            if (IsCancelled()) { Transactions.RollbackIfStarted(tx); return new CapitalizerChangeResult(false, true, 0, 0); }
            // Regenerating before validation means the snapshots are read from the updated
            // document.
            doc.Regenerate();
            // A mismatch throws while the transaction is still open, so the cleanup rolls it back.
            AuthoritativelyValidateSnapshots();
            if (IsCancelled()) { Transactions.RollbackIfStarted(tx); return new CapitalizerChangeResult(false, true, 0, 0); }
            Transactions.CommitChecked(tx, "Transaction commit");
            if (IsCancelled()) return new CapitalizerChangeResult(false, true, 0, 0);
            // Validated again after commit; a failure here leaves the group unassimilated for the
            // cleanup to handle.
            AuthoritativelyValidateSnapshots();
            if (IsCancelled()) return new CapitalizerChangeResult(false, true, 0, 0);
            // Prepared texts are no longer needed once the committed state has been checked.
            DisposePrepared();
            // Marked committed before the transaction is disposed, so the finally block does not
            // add a rollback or a second dispose for it.
            committed = true;
            tx.Dispose();
            if (IsCancelled()) return new CapitalizerChangeResult(false, true, 0, 0);
            // assimilated is set only after this succeeds, and the cleanup routine receives it.
            Transactions.AssimilateChecked(group, "Group assimilation");
            assimilated = true;
            return new CapitalizerChangeResult(true, false, prepared.Count, identities.Count - prepared.Count);
            }
            catch (Exception ex) { primaryFailure = ex; throw; }
            finally
            {
                // Builds the cleanup steps in order: dispose the prepared texts (a no-op if
                // already done), roll back and dispose the transaction if it was not committed,
                // then roll back and dispose the group if it exists; the primary failure and the
                // assimilated flag go to Transactions.CleanupActions with them.
                var cleanupActions = new List<ValueTuple<string, Action>> { ("Prepared formatted text disposal", DisposePrepared) };
                // Copies into locals so the lambdas capture fixed references.
                if (tx != null && !committed) { var txFinal = tx; cleanupActions.Add(("Capitalizer transaction rollback", () => Transactions.RollbackIfStarted(txFinal))); cleanupActions.Add(("Capitalizer transaction disposal", () => txFinal.Dispose())); }
                if (group != null) { var groupFinal = group; cleanupActions.Add(("Capitalizer group rollback", () => Transactions.RollbackIfStarted(groupFinal))); cleanupActions.Add(("Capitalizer group disposal", () => groupFinal.Dispose())); }
                Transactions.CleanupActions(cleanupActions, primaryFailure, assimilated);
            }
        }

        /// <summary>
        /// Collects preview records for text notes, rooms, views and sheets within the given scope.
        /// </summary>
        public static List<CapitalizerPreviewRecord> CollectCapitalizerPreviewRecords(
            Document doc,
            UIDocument uidoc = null,
            string scope = "all",
            bool includeNotes = true,
            bool includeRooms = true,
            bool includeViews = true,
            bool includeSheets = true)
        {
            // A null document gives an empty list.
            var outList = new List<CapitalizerPreviewRecord>();
            if (doc == null) return outList;
            // The scope goes through TurkishText.ToUnicode, then is trimmed and lower-cased;
            // "view" is an alias for "current_view", and any value other than "selected" or
            // "current_view" falls through to the whole-document branches.
            string scopeNorm = TurkishText.ToUnicode(scope ?? "all", true).Trim().ToLowerInvariant();
            if (scopeNorm == "view") scopeNorm = "current_view";
            View activeView = null;
            // An unreadable active view counts as none, which sends the current-view branches down
            // their fallback paths.
            try { activeView = doc.ActiveView; } catch { activeView = null; }

            // Holds the positive numeric ids of the selection, used to filter rooms, views and
            // sheets; text notes read the selection again directly.
            var selectedIds = new HashSet<long>();
            if (scopeNorm == "selected" && uidoc != null)
            {
                try
                {
                    var sel = uidoc.Selection?.GetElementIds();
                    if (sel != null)
                        foreach (var idv in sel)
                        {
                            long v = Ids.SafeValue(idv, 0L);
                            if (v > 0) selectedIds.Add(v);
                        }
                }
                catch { /* ignore */ }
            }

            if (includeNotes)
            {
                var notes = new List<TextNote>();
                // With the "selected" scope and no UI document, no notes are collected.
                if (scopeNorm == "selected")
                {
                    if (uidoc != null)
                    {
                        try
                        {
                            var sel = uidoc.Selection?.GetElementIds();
                            if (sel != null)
                                foreach (var idv in sel)
                                {
                                    // An exception partway through keeps the notes already
                                    // gathered and silently drops the rest.
                                    if (doc.GetElement(idv) is TextNote tn) notes.Add(tn);
                                }
                        }
                        catch { /* ignore */ }
                    }
                }
                else if (scopeNorm == "current_view" && activeView != null)
                {
                    using (var col = new FilteredElementCollector(doc, activeView.Id)
                        .OfCategory(BuiltInCategory.OST_TextNotes)
                        .WhereElementIsNotElementType())
                        foreach (var el in col.ToElements())
                            if (el is TextNote tn) notes.Add(tn);
                }
                else
                {
                    using (var col = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_TextNotes)
                        .WhereElementIsNotElementType())
                        foreach (var el in col.ToElements())
                            if (el is TextNote tn) notes.Add(tn);
                }
                // Unlike rooms, views and sheets, a note whose text fails to convert is still
                // listed, with an empty Before value.
                foreach (var tn in notes)
                {
                    string sRaw = string.Empty;
                    try { sRaw = TurkishText.ToUnicode(tn.Text ?? string.Empty, true); }
                    catch { sRaw = string.Empty; }
                    outList.Add(new CapitalizerPreviewRecord { NoteId = ElementIdText(tn), Category = "TextNote", Before = sRaw });
                }
            }

            if (includeRooms)
            {
                IList<Element> rooms = Array.Empty<Element>();
                try
                {
                    // The current-view scope without an active view falls back to a document-wide
                    // room collector.
                    using (var col = scopeNorm == "current_view" && activeView != null
                        ? new FilteredElementCollector(doc, activeView.Id).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                        : new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
                        rooms = col.ToElements();
                }
                catch { rooms = Array.Empty<Element>(); }
                // For the "selected" scope, rooms are collected document-wide and then narrowed to
                // the selected ids.
                if (scopeNorm == "selected")
                    rooms = rooms.Where(rm => selectedIds.Contains(Ids.SafeValue(rm?.Id, 0L))).ToList();
                foreach (var el in rooms)
                {
                    string room = string.Empty;
                    try
                    {
                        // The room name parameter is tried first, then the element name; a room
                        // for which both give an empty value is left out.
                        var p = el.get_Parameter(BuiltInParameter.ROOM_NAME);
                        if (p != null) room = TurkishText.ToUnicode(p.AsString() ?? string.Empty, true);
                    }
                    catch { room = string.Empty; }
                    if (string.IsNullOrEmpty(room))
                    {
                        try { room = TurkishText.ToUnicode(el.Name ?? string.Empty, true); }
                        catch { room = string.Empty; }
                    }
                    if (!string.IsNullOrEmpty(room))
                        outList.Add(new CapitalizerPreviewRecord { NoteId = ElementIdText(el), Category = "Room", Before = room });
                }
            }

            if (includeViews)
            {
                IList<Element> views = Array.Empty<Element>();
                try
                {
                    // Views are collected document-wide and then narrowed by scope: selected ids,
                    // or only the active view for the current-view scope.
                    using (var col = new FilteredElementCollector(doc).OfClass(typeof(View)))
                        views = col.ToElements();
                }
                catch { views = Array.Empty<Element>(); }
                if (scopeNorm == "selected")
                    views = views.Where(vw => selectedIds.Contains(Ids.SafeValue(vw?.Id, 0L))).ToList();
                else if (scopeNorm == "current_view" && activeView != null)
                    views = new List<Element> { activeView };
                foreach (var el in views)
                {
                    if (!(el is View vw)) continue;
                    bool isTpl = false;
                    // A view whose template flag cannot be read is treated as a template and
                    // skipped.
                    try { isTpl = vw.IsTemplate; } catch { isTpl = true; }
                    if (isTpl) continue;
                    // Sheets are views too; they are skipped here because the sheet section adds
                    // them with their own category.
                    if (vw is ViewSheet) continue; // sheets handled below
                    string vtStr = string.Empty;
                    try { vtStr = vw.ViewType.ToString(); } catch { vtStr = string.Empty; }
                    // View types such as browsers are dropped by the substring test against
                    // SkipViewTypes.
                    if (SkipViewTypes.Any(sk => vtStr.IndexOf(sk, StringComparison.Ordinal) >= 0)) continue;
                    string vname = string.Empty;
                    try { vname = TurkishText.ToUnicode(vw.Name ?? string.Empty, true); }
                    catch { vname = string.Empty; }
                    if (!string.IsNullOrEmpty(vname))
                        outList.Add(new CapitalizerPreviewRecord { NoteId = ElementIdText(vw), Category = "View", Before = vname });
                }
            }

            if (includeSheets)
            {
                IList<Element> sheets = Array.Empty<Element>();
                try
                {
                    using (var col = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
                        sheets = col.ToElements();
                }
                catch { sheets = Array.Empty<Element>(); }
                // With the current-view scope only the active view counts, and only when it is a
                // sheet; otherwise no sheets are added.
                if (scopeNorm == "selected")
                    sheets = sheets.Where(sh => selectedIds.Contains(Ids.SafeValue(sh?.Id, 0L))).ToList();
                else if (scopeNorm == "current_view")
                {
                    var candidate = activeView as ViewSheet;
                    sheets = candidate != null ? new List<Element> { candidate } : Array.Empty<Element>();
                }
                foreach (var el in sheets)
                {
                    if (!(el is ViewSheet sh)) continue;
                    bool tpl = false;
                    // Unlike views, a sheet whose template flag cannot be read is treated as not a
                    // template and kept.
                    try { tpl = sh.IsTemplate; } catch { tpl = false; }
                    if (tpl) continue;
                    string sname = string.Empty;
                    try { sname = TurkishText.ToUnicode(sh.Name ?? string.Empty, true); }
                    catch { sname = string.Empty; }
                    if (!string.IsNullOrEmpty(sname))
                        outList.Add(new CapitalizerPreviewRecord { NoteId = ElementIdText(sh), Category = "Sheet", Before = sname });
                }
            }

            return outList;
        }

        /// <summary>
        /// Builds the HTML preview report for Capitalizer.
        /// </summary>
        public static string RenderCapitalizerHtmlReport(
            IEnumerable<CapitalizerPreviewRecord> noteRecords,
            string defaultMode = "capitalize",
            string defaultCulture = "tr-TR",
            string scopeLabel = null,
            string lang = null,
            bool enhanceForStudio = false)
        {
            // A null record source gives an empty report rather than an exception.
            var records = (noteRecords ?? Enumerable.Empty<CapitalizerPreviewRecord>()).ToList();
            // Empty mode or culture values fall back to the same defaults as the parameters.
            string md = string.IsNullOrEmpty(defaultMode) ? "capitalize" : defaultMode;
            string cu = string.IsNullOrEmpty(defaultCulture) ? "tr-TR" : defaultCulture;

            // Audit item details are later looked up by record position, so item i is shown on row
            // i.
            var audit = TextCase.AuditTurkishArchitecturalAbbreviationsAndTerminology(records);
            // A missing or differently typed "items" entry gives an empty list, so every row shows
            // the default fixes label.
            var item_details = audit.TryGetValue("items", out var _idObj) && _idObj is List<Dictionary<string, object>> _il ? _il : new List<Dictionary<string, object>>();

            // Maps each category to (label, background colour, text colour); a category not in the
            // map uses its own name with neutral colours.
            var categoryMap = new Dictionary<string, ValueTuple<string, string, string>>(StringComparer.Ordinal)
            {
                ["TextNote"] = new ValueTuple<string, string, string>("TextNote", "#EFF6FF", "#1763AB"),
                ["Room"] = new ValueTuple<string, string, string>("Oda (Room)", "#FEF3C7", "#B45309"),
                ["View"] = new ValueTuple<string, string, string>("Görünüm (View)", "#F3E8FF", "#7E22CE"),
                ["Sheet"] = new ValueTuple<string, string, string>("Pafta (Sheet)", "#DCFCE7", "#15803D"),
            };

            int diffCount = 0;
            var itemsSb = new StringBuilder();

            for (int i = 0; i < records.Count; i++)
            {
                var r = records[i];
                string bef = r.Before ?? string.Empty;
                string aft;
                // An explicit After value is shown exactly as given; otherwise it is computed with
                // the report's mode and culture.
                if (r.HasExplicitAfter)
                {
                    aft = r.After ?? string.Empty;
                }
                else
                {
                    // CRLF and LF are both changed to CR before mapping, so "a\r\nb" is mapped as
                    // "a\rb" in the same paragraph form as note text.
                    string norm = bef.Replace("\r\n", "\r").Replace("\n", "\r");
                    var maps_ = TextCase.CaseMapping(norm, md, cu);
                    aft = maps_.Item1;
                }

                string cat = (r.Category ?? "TextNote").Trim();
                if (string.IsNullOrEmpty(cat)) cat = "TextNote";
                // For text notes, one trailing carriage return is removed from both sides before
                // comparing, so a final paragraph mark neither shows nor counts as a change.
                if (string.Equals(cat, "TextNote", StringComparison.Ordinal))
                {
                    if (bef.EndsWith("\r", StringComparison.Ordinal)) bef = bef.Substring(0, bef.Length - 1);
                    if (aft.EndsWith("\r", StringComparison.Ordinal)) aft = aft.Substring(0, aft.Length - 1);
                }

                // The comparison is ordinal, so a change of letter case alone marks the row as
                // changed.
                bool isChanged = !string.Equals(bef, aft, StringComparison.Ordinal);
                if (isChanged) diffCount++;

                ValueTuple<string, string, string> cStyle;
                if (!categoryMap.TryGetValue(cat, out cStyle))
                    cStyle = new ValueTuple<string, string, string>(cat, "#F1F5F9", "#334155");

                string fixesVal = "Standart";
                // Applied fixes must be an IEnumerable<string>; they are joined with commas, and
                // an empty join keeps the default label.
                if (i < item_details.Count && item_details[i].TryGetValue("applied_fixes", out var fObj))
                {
                    if (fObj is IEnumerable<string> flist)
                    {
                        string joined = string.Join(", ", flist);
                        if (!string.IsNullOrEmpty(joined)) fixesVal = joined;
                    }
                }

                string bgStatus = isChanged ? "#EFF6FF" : "#ECFDF5";
                string colorStatus = isChanged ? "#1763AB" : "#059669";
                string stateLabel = isChanged ? "Will Format" : "Unchanged";

                string nid = r.NoteId ?? string.Empty;
                // Carriage returns become spaces so multi-paragraph text stays on one line in the
                // attributes and cells.
                string safeBeforeAttr = bef.Replace("\r", " ");
                string safeAfterAttr = aft.Replace("\r", " ");

                // Placeholder 0 (the element id) fills the data attribute, the id cell and the
                // focus link; every text value goes through EscapeAttr, while the colours come
                // straight from the fixed category map.
                itemsSb.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "<tr class='cap-row' style='cursor:pointer;' onclick='selectCapRow(this)' data-nid='{0}' data-category='{7}' " +
                    "data-before='{1}' data-after='{2}' data-fixes='{3}' data-status='{4}'>" +
                    "<td><code>{0}</code></td>" +
                    "<td class='cap-col-category'><span style='background:{8};color:{9};padding:2px 7px;border-radius:999px;font-size:10.5px;font-weight:700;'>{10}</span></td>" +
                    "<td class='cap-col-before'><span style='color:#475569;'>{1}</span></td>" +
                    "<td class='cap-col-after'><strong style='color:#0F172A;'>{2}</strong></td>" +
                    "<td><code>{3}</code></td>" +
                    "<td class='cap-col-status'><span style='background:{5};color:{6};padding:3px 8px;border-radius:999px;font-size:11px;font-weight:700;'>{4}</span></td>" +
                    "<td><a class='act-btn' href='revit://veltavex?cmd=focus&amp;ids={0}' onclick='event.stopPropagation();'>Odakla</a></td>" +
                    "</tr>",
                    EscapeAttr(nid), EscapeAttr(safeBeforeAttr), EscapeAttr(safeAfterAttr), EscapeAttr(fixesVal), EscapeAttr(stateLabel), bgStatus, colorStatus, EscapeAttr(cat), cStyle.Item2, cStyle.Item3, EscapeAttr(cStyle.Item1));
            }

            // The flagged count is used only when the audit stores it as a boxed int; otherwise 0
            // is shown.
            int flaggedCount = audit.TryGetValue("flagged_count", out var _clObj) && _clObj is int ? (int)_clObj : 0;
            string svgChart = TextCase.RenderCapitalizerDiffGaugeSvg(records, md, cu);

            // Only "en", trimmed and in any case, selects English; any other value, including
            // null, gives Turkish labels.
            bool isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            string T(string tr, string en) => isEn ? en : tr;

            // Literal braces in the CSS and script are doubled because the whole page passes
            // through string.Format. The search box hides rows that do not contain the query,
            // using window.__prmTrMatch when the host provides it and a lower-case substring test
            // otherwise. Clicking a row copies its data attributes into the inspector and repoints
            // the focus and select links; a selection message from Revit activates the row whose
            // id matches; and the first row is selected once the page loads.
            string html = string.Format(
                CultureInfo.InvariantCulture,
                "<!DOCTYPE html>\n" +
                "<html lang='{10}'><head><meta charset='utf-8'/><title>Capitalizer — {11}</title>" +
                "<style>" +
                ":root{{--bg:#F8FAFC;--card:#FFFFFF;--alt:#F1F5F9;--ink:#0F172A;--muted:#475569;--line:#CBD5E1;--brand:#1763AB;--brand-soft:#EFF6FF;--good:#059669;--warn:#D97706;--bad:#DC2626;--bad-bg:#FEF2F2;--good-bg:#ECFDF5;}}" +
                "html.prm-dark,html[data-theme='dark']{{--bg:#0B111E;--card:#111927;--alt:#172235;--ink:#F8FAFC;--muted:#CBD5E1;--line:#263449;--brand:#60A5FA;--brand-soft:rgba(59,130,246,0.18);--good:#34D399;--warn:#FBBF24;--bad:#F87171;--bad-bg:rgba(239,68,68,0.18);--good-bg:rgba(16,185,129,0.18);}}" +
                "*{{box-sizing:border-box;}}" +
                "body{{font-family:'Segoe UI',Inter,system-ui,sans-serif;background:var(--bg);color:var(--ink);margin:0;padding:20px 24px;}}" +
                ".card{{background:var(--card);border:1px solid var(--line);border-radius:10px;padding:16px 20px;margin-bottom:16px;box-shadow:0 1px 2px rgba(15,23,42,0.03);}}" +
                "h1{{margin:0 0 6px 0;font-size:19px;color:var(--ink);}}" +
                ".kpi-grid{{display:grid;grid-template-columns:repeat(auto-fit,minmax(160px,1fr));gap:12px;margin:12px 0 4px 0;}}" +
                ".kpi{{background:var(--alt);border:1px solid var(--line);border-radius:8px;padding:12px;}}" +
                ".kpi-val{{font-size:20px;font-weight:800;color:var(--brand);}}" +
                ".kpi-lbl{{font-size:11px;color:var(--muted);text-transform:uppercase;font-weight:700;}}" +
                ".split-layout{{display:grid;grid-template-columns:minmax(0,1fr) 350px;gap:16px;align-items:start;}}" +
                ".panel{{background:var(--card);border:1px solid var(--line);border-radius:10px;padding:14px;}}" +
                ".inspector-pane{{background:var(--card);border:1px solid var(--line);border-radius:10px;padding:16px;position:sticky;top:16px;}}" +
                "input[type=search]{{width:100%;padding:8px 12px;border-radius:6px;border:1px solid var(--line);background:var(--card);color:var(--ink);margin-bottom:12px;}}" +
                "table{{width:100%;border-collapse:collapse;font-size:12px;}}" +
                "th,td{{padding:8px 10px;border-bottom:1px solid var(--line);text-align:left;}}" +
                "th{{background:var(--alt);color:var(--ink);font-size:11px;text-transform:uppercase;position:sticky;top:0;}}" +
                "tr.cap-row:hover{{background:var(--brand-soft);}}" +
                "tr.cap-row.active-row{{background:var(--brand-soft);outline:1px solid var(--brand);}}" +
                ".act-btn{{text-decoration:none;font-size:11px;font-weight:700;padding:4px 8px;border-radius:5px;background:var(--brand-soft);color:var(--brand);border:1px solid var(--line);}}" +
                "@page{{size:A4 landscape;margin:12mm;}}" +
                "@media print{{body{{background:#fff;color:#000;padding:0}}.inspector-pane,input[type=search]{{display:none!important}}.split-layout{{grid-template-columns:1fr}}}}" +
                "</style></head>" +
                "<body>" +
                "<div class='card'>" +
                "<div style='font-size:11px;font-weight:800;color:var(--brand);text-transform:uppercase;letter-spacing:0.06em;'>VELTAVEX TURKISH ORTHOGRAPHY &amp; ARCHITECTURAL TERMINOLOGY ENGINE</div>" +
                "<h1>Capitalizer — {0}</h1>" +
                "<div style='color:var(--muted);font-size:12.5px;'>{13}: <strong>{1}</strong> | {14}: <strong>{2}</strong></div>" +
                "<div class='kpi-grid'>" +
                "<div class='kpi'><div class='kpi-val'>{3}</div><div class='kpi-lbl'>{15}</div></div>" +
                "<div class='kpi'><div class='kpi-val'>{4}</div><div class='kpi-lbl'>{16}</div></div>" +
                "<div class='kpi'><div class='kpi-val' style='color:var(--good);'>{5}</div><div class='kpi-lbl'>{17}</div></div>" +
                "<div class='kpi'><div class='kpi-val' style='color:var(--warn);'>{6}</div><div class='kpi-lbl'>{18}</div></div>" +
                "</div></div>" +

                "<div class='split-layout'>" +
                "<div class='panel'>" +
                "<input type='search' id='q' placeholder='{19}' oninput=\"var v=this.value;var r=document.querySelectorAll('#tb tr');for(var i=0;i<r.length;i++){{var t=r[i].innerText||r[i].textContent||'';var ok=!v||(window.__prmTrMatch?window.__prmTrMatch(t,v):t.toLowerCase().indexOf(v.toLowerCase())>-1);r[i].style.display=ok?'':'none';}}\"/>" +
                "<table><thead><tr><th>{20}</th><th>{21}</th><th>{22}</th><th>{23}</th><th>{24}</th><th>{25}</th><th>{26}</th></tr></thead><tbody id='tb'>{7}</tbody></table>" +
                "</div>" +
                
                "<aside class='inspector-pane' id='liveCapitalizerInspector'>" +
                "<div style='font-size:11px;font-weight:800;color:var(--brand);text-transform:uppercase;margin-bottom:6px;'>{27}</div>" +
                "<div id='capInspTitle' style='font-size:15px;font-weight:800;color:var(--ink);margin-bottom:8px;'>{28}</div>" +
                "<div id='capInspSvgBox' style='margin-bottom:8px;'><svg viewBox='0 0 320 88' width='100%' height='88' xmlns='http://www.w3.org/www.w3.org/2000/svg' style='background:#F8FAFC;border:1px solid #CBD5E1;border-radius:8px;display:block;'>" +
                "<rect x='12' y='14' width='130' height='60' rx='5' fill='#FFFFFF' stroke='#1763AB' stroke-width='1.5'/><text x='20' y='34' font-family='Segoe UI,sans-serif' font-size='8' font-weight='800' fill='#1763AB'>TÜRKÇE ORTOGRAFİ</text><text x='20' y='54' font-family='Consolas,monospace' font-size='11' font-weight='800' fill='#0F172A'>i &rarr; İ &nbsp;|&nbsp; ı &rarr; I</text>" +
                "<rect x='156' y='14' width='152' height='60' rx='5' fill='#ECFDF5' stroke='#059669' stroke-width='1.5'/><text x='164' y='34' font-family='Segoe UI,sans-serif' font-size='8' font-weight='800' fill='#065F46'>MİMARİ BİRİMLER</text><text x='164' y='54' font-family='Consolas,monospace' font-size='10.5' font-weight='800' fill='#0F172A'>m2 &rarr; m&sup2; | C30/37</text>" +
                "</svg>{8}</div>" + 
                "<div style='background:var(--bad-bg);border:1px solid var(--line);border-radius:8px;padding:8px 10px;font-size:12px;margin-bottom:8px;'><div style='font-size:10px;font-weight:800;color:var(--bad);'>{29}</div><div id='capInspBefore' style='color:var(--ink);margin-top:2px;'>-</div></div>" +
                "<div style='background:var(--good-bg);border:1px solid var(--line);border-radius:8px;padding:8px 10px;font-size:12px;margin-bottom:10px;'><div style='font-size:10px;font-weight:800;color:var(--good);'>{30} ({9})</div><div id='capInspAfter' style='color:var(--ink);font-weight:700;margin-top:2px;'>-</div></div>" +
                "<div style='font-size:11.5px;color:var(--muted);margin-bottom:12px;'>{31}: <strong id='capInspFixes'>-</strong></div>" +
                "<div style='display:flex;gap:6px;flex-wrap:wrap;'>" +
                "<a id='capInspFocusBtn' class='act-btn' href='revit://veltavex?cmd=focus&amp;ids=' style='flex:1;display:inline-flex;align-items:center;justify-content:center;gap:5px;padding:8px;'><svg width='13' height='13' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><circle cx='12' cy='12' r='10'/><circle cx='12' cy='12' r='6'/><circle cx='12' cy='12' r='2'/></svg>{32}</a>" +
                "<a id='capInspSelBtn' class='act-btn' href='revit://veltavex?cmd=select&amp;ids=' style='flex:1;display:inline-flex;align-items:center;justify-content:center;gap:5px;padding:8px;'><svg width='13' height='13' viewBox='0 0 24 24' fill='none' stroke='currentColor' stroke-width='2' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><circle cx='11' cy='11' r='8'/><line x1='21' y1='21' x2='16.65' y2='16.65'/></svg>{33}</a></div>" +
                "</aside>" +
                "</div>" +

                "<script>" +
                "function selectCapRow(tr){{var all=document.querySelectorAll('.cap-row');for(var i=0;i<all.length;i++)all[i].classList.remove('active-row');" +
                "tr.classList.add('active-row');var nid=tr.getAttribute('data-nid')||'-';var ctg=tr.getAttribute('data-category')||'TextNote';" +
                "document.getElementById('capInspTitle').textContent=ctg + ' #' + nid;document.getElementById('capInspBefore').textContent=tr.getAttribute('data-before')||'-';document.getElementById('capInspAfter').textContent=tr.getAttribute('data-after')||'-';" +
                "document.getElementById('capInspFixes').textContent=tr.getAttribute('data-fixes')||'-';" +
                "document.getElementById('capInspFocusBtn').setAttribute('href','revit://veltavex?cmd=focus&ids='+encodeURIComponent(nid));" +
                "var sBtn=document.getElementById('capInspSelBtn');if(sBtn)sBtn.setAttribute('href','revit://veltavex?cmd=select&ids='+encodeURIComponent(nid));}}" +
                "window.onRevitActionCompleted=function(p){{return p&&p.ok;}};" +
                "window.onRevitSelectionInspected=function(p){{if(!p)return;var eid=String(p.element_id||(p.element_ids&&p.element_ids[0])||(typeof p==='string'?p.split(',')[0]:'')||'');var rows=document.querySelectorAll('.cap-row');for(var i=0;i<rows.length;i++){{if(rows[i].getAttribute('data-nid')===eid){{selectCapRow(rows[i]);break;}}}}}};" +
                "window.addEventListener('DOMContentLoaded',function(){{var f=document.querySelector('.cap-row');if(f)selectCapRow(f);}});" +
                "</script>" +
                "</body></html>",
                /* 0 */ EscapeHtml(T("Metin Notları (TextNote) Harf Dönüşüm ve Teknik Terminoloji Raporu", "TextNote Case Formatting & Technical Terminology Report")),
                /* 1 */ EscapeHtml(md),
                /* 2 */ EscapeHtml(cu),
                /* 3 */ records.Count,
                /* 4 */ diffCount,
                /* 5 */ records.Count - diffCount,
                /* 6 */ flaggedCount,
                /* 7 */ itemsSb.ToString(),
                /* 8 */ svgChart,
                /* 9 */ EscapeHtml(cu),
                /* 10 */ isEn ? "en" : "tr",
                /* 11 */ EscapeHtml(T("Metin Notları (TextNote) Harf Dönüşüm Raporu", "TextNote Formatting Preview Report")),
                /* 12 */ string.Empty,
                /* 13 */ EscapeHtml(T("Biçim", "Mode")),
                /* 14 */ EscapeHtml(T("Dil/Alfabe", "Culture")),
                /* 15 */ EscapeHtml(T("Önizlemedeki Öğe", "Items in Preview")),
                /* 16 */ EscapeHtml(T("Değişecek Öğe", "Will Format")),
                /* 17 */ EscapeHtml(T("Değişmeyecek Öğe", "Unchanged")),
                /* 18 */ EscapeHtml(T("Birim / Mojibake Düzeltmesi", "Unit / Mojibake Hints")),
                /* 19 */ EscapeAttr(T("Eleman ID, kategori veya metin içeriği ara...", "Search Element ID, category, or text...")),
                /* 20 */ EscapeHtml(T("Eleman ID", "Element ID")),
                /* 21 */ EscapeHtml(T("Kategori", "Category")),
                /* 22 */ EscapeHtml(T("Mevcut Metin / Ad", "Current Text / Name")),
                /* 23 */ EscapeHtml(T("Dönüştürülmüş Yeni Metin", "Formatted Text")),
                /* 24 */ EscapeHtml(T("Birim / Terminoloji", "Terminology")),
                /* 25 */ EscapeHtml(T("Durum", "Status")),
                /* 26 */ EscapeHtml(T("Aksiyon", "Action")),
                /* 27 */ EscapeHtml(T("CANLI METİN FARK (DIFF) DENETÇİSİ", "LIVE TEXT DIFF INSPECTOR")),
                /* 28 */ EscapeHtml(T("Bir Satır Seçin", "Select a Row")),
                /* 29 */ EscapeHtml(T("ESKİ METİN", "BEFORE TEXT")),
                /* 30 */ EscapeHtml(T("YENİ METİN", "PROPOSED TEXT")),
                /* 31 */ EscapeHtml(T("Terminoloji", "Terminology")),
                /* 32 */ EscapeHtml(T("Metne Odakla", "Focus Text")),
                /* 33 */ EscapeHtml(T("Seç", "Select"))
            );
            // Branding is added after formatting, so braces in the injected markup never reach
            // string.Format.
            html = BrandAssetsHtml.InjectVeltavexBrandingIntoHtml(html, 24);

            if (enhanceForStudio)
            {
                // Without a language the configured UI language is used; a given value is
                // normalized, with Turkish as the fallback.
                string studioLang = string.IsNullOrEmpty(lang) ? UserConfig.GetUiLanguage() : UserConfig.NormalizeUiLanguage(lang, "tr");
                // In studio mode the report is wrapped by ThemeShell together with a deck from
                // CapitalizerStudio, built from fixed arguments.
                return ThemeShell.EnhanceStudioHtmlForWebView(html, "capitalizer",
                    CapitalizerStudio.GetStudioDeckHtml("selected", "capitalize", true, "Ofis 101 - (istanbul) kuzey kanadı"), studioLang);
            }

            return html;
        }

        public static string WriteAndOpenCapitalizerHtmlReport(
            Document doc,
            UIDocument uidoc = null,
            string defaultMode = "capitalize",
            string defaultCulture = "tr-TR",
            string scope = "all",
            string outputPath = null,
            bool openBrowser = true)
        {
            // Collects records of all four categories for the requested scope.
            var recs = CollectCapitalizerPreviewRecords(doc, uidoc, scope, true, true, true, true);
            // When a narrower scope finds nothing, the report falls back to the whole document
            // instead of opening empty; the ordinal ignore-case test means only a literal "all"
            // skips the retry.
            if (recs.Count == 0 && !string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase))
                recs = CollectCapitalizerPreviewRecords(doc, uidoc, "all", true, true, true, true);
            // Always renders in studio mode with the default language choice.
            string html = RenderCapitalizerHtmlReport(recs, defaultMode, defaultCulture, null, null, true);
            // Without an output path a fixed file name in the temp folder is used, so each run
            // overwrites the previous report.
            string path = !string.IsNullOrEmpty(outputPath)
                ? outputPath
                : Path.Combine(Path.GetTempPath(), "veltavex_capitalizer_report.html");
            // Written as UTF-8 without a byte order mark; the page declares its own charset in a
            // meta tag.
            File.WriteAllText(path, html, new UTF8Encoding(false));
            if (openBrowser)
            {
                try
                {
                    // Shell execution opens the file with whatever program the system associates
                    // with .html; a failure to start it is ignored and the path is still returned.
                    var psi = new ProcessStartInfo { FileName = path, UseShellExecute = true };
                    Process.Start(psi);
                }
                catch { /* ignore */ }
            }
            return path;
        }

        internal static string ElementIdText(Element el)
        {
            // A positive numeric id is written with invariant digits; otherwise Ids.IdText is
            // tried, and if that throws, an empty string is returned.
            var idObj = el?.Id;
            long iv = Ids.SafeValue(idObj, 0L);
            if (iv > 0) return iv.ToString(CultureInfo.InvariantCulture);
            try { return Ids.IdText(idObj); } catch { return string.Empty; }
        }

        internal static string EscapeAttr(string val)
        {
            // The ampersand is replaced first so that entities added by the later replacements are
            // not escaped again: "a&'b" becomes "a&amp;&#39;b".
            string s = val ?? string.Empty;
            return s.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("'", "&#39;")
                    .Replace("\"", "&quot;");
        }

        internal static string EscapeHtml(string val)
        {
            // Escapes only &, < and >; quotes are kept, so this result belongs in element content,
            // not in attribute values.
            string s = val ?? string.Empty;
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Maps a style name to its Revit status getter; an unknown name reports None, which
        /// ReadSpanStyleFlags reads as off.
        /// </summary>
        private static FormatStatus GetStyleStatus(FormattedText formattedText, string styleName, TextRange span)
        {
            switch (styleName)
            {
                case "Bold": return formattedText.GetBoldStatus(span);
                case "Italic": return formattedText.GetItalicStatus(span);
                case "Underline": return formattedText.GetUnderlineStatus(span);
                case "Subscript": return formattedText.GetSubscriptStatus(span);
                case "Superscript": return formattedText.GetSuperscriptStatus(span);
                case "AllCaps": return formattedText.GetAllCapsStatus(span);
                default: return FormatStatus.None;
            }
        }

        /// <summary>
        /// Maps a style name to its Revit setter; an unknown name does nothing.
        /// </summary>
        private static void SetStyleStatus(FormattedText formattedText, string styleName, TextRange span, bool enabled)
        {
            switch (styleName)
            {
                case "Bold": formattedText.SetBoldStatus(span, enabled); break;
                case "Italic": formattedText.SetItalicStatus(span, enabled); break;
                case "Underline": formattedText.SetUnderlineStatus(span, enabled); break;
                case "Subscript": formattedText.SetSubscriptStatus(span, enabled); break;
                case "Superscript": formattedText.SetSuperscriptStatus(span, enabled); break;
                case "AllCaps": formattedText.SetAllCapsStatus(span, enabled); break;
            }
        }

        /// <summary>
        /// Arrays are equal when they are the same instance, or when they have the same length and
        /// the same value at every index.
        /// </summary>
        private static bool StyleFlagsEqual(bool[] a, bool[] b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Paragraph lists must match in count and order, with ordinal list-type names and equal
        /// indent and start numbers; [("None",0,1)] and [("None",1,1)] differ.
        /// </summary>
        private static bool ParagraphsEqual(IReadOnlyList<ValueTuple<string, int, int>> a, IReadOnlyList<ValueTuple<string, int, int>> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (!string.Equals(a[i].Item1, b[i].Item1, StringComparison.Ordinal) || a[i].Item2 != b[i].Item2 || a[i].Item3 != b[i].Item3) return false;
            }
            return true;
        }
    }
}
