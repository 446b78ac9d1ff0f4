/*
 * Converts note text between letter-case styles along two independent paths and builds review data
 * around them. CaseMappingEntries validates the mode, splits text into scalars via ScalarRanges,
 * groups them into paragraphs at carriage returns and vertical tabs, gives each scalar a
 * replacement, then rebuilds the string while recording each scalar's old and new span;
 * CaseMapping and PreviewAllCaseModes wrap it. TransformCapitalizerText is a separate char-based
 * path with its own mode names, find/replace and space trimming. SummarizeCapitalizerPreview feeds
 * note records through CaseMapping, and its output drives the CSV rows and the SVG gauge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Capitalizer
{
    public static class TextCase
    {
        /// <summary>
        /// Modes run by PreviewAllCaseModes; lower_snake_case is accepted by CaseMappingEntries
        /// through SupportedModes but is not previewed.
        /// </summary>
        public static readonly string[] Modes = new[]
        {
            "capitalize", "title_case", "lowercase", "sentence_case", "all_caps",
            "camel_case", "lower_camel_case", "snake_case", "kebab_case", "dot_case",
            "alternating_case", "reverse_case",
        };

        public static readonly string[] SupportedModes = new[]
        {
            "capitalize", "title_case", "lowercase", "sentence_case", "all_caps",
            "camel_case", "lower_camel_case", "snake_case", "kebab_case", "dot_case",
            "alternating_case", "reverse_case", "lower_snake_case"
        };

        /// <summary>
        /// Small words that the title-case modes keep lower-case when they are not the first word;
        /// entries are lower-case and compared ordinally, so both title-case paths lower-case the
        /// word and strip punctuation before looking it up.
        /// </summary>
        public static readonly HashSet<string> Articles = new HashSet<string>(
            new[] { "a", "an", "the", "and", "but", "or", "for", "nor", "on", "at", "to", "from", "by", "in" },
            StringComparer.Ordinal);

        /// <summary>
        /// Ordinal set that CaseMappingEntries uses to reject any mode outside SupportedModes,
        /// including case variants such as "Title_Case".
        /// </summary>
        private static readonly HashSet<string> SupportedModeSet = new HashSet<string>(
            SupportedModes,
            StringComparer.Ordinal);

        /// <summary>
        /// Counts UTF-16 code units, so a surrogate pair counts as 2 and null as 0.
        /// </summary>
        public static int Utf16Length(string value)
        {
            return (value ?? string.Empty).Length;
        }

        /// <summary>
        /// Splits text into one entry per Unicode scalar: BMP characters get Length 1 and surrogate
        /// pairs Length 2, with Start as the UTF-16 offset and Replacement set to the source. For
        /// "a" followed by a surrogate pair, the entries are (Start 0, Length 1) and (Start 1,
        /// Length 2). A high surrogate with no low surrogate after it, or a lone low surrogate,
        /// throws ArgumentException.
        /// </summary>
        public static List<ScalarRangeEntry> ScalarRanges(string value)
        {
            string text = value ?? string.Empty;
            List<ScalarRangeEntry> entries = new List<ScalarRangeEntry>(text.Length);
            int index = 0;
            while (index < text.Length)
            {
                char current = text[index];
                // High surrogate range: it must be followed by a low surrogate to form one scalar.
                if (current >= '\uD800' && current <= '\uDBFF')
                {
                    if (index + 1 >= text.Length)
                    {
                        throw new ArgumentException("Text contains an unpaired Unicode surrogate");
                    }
                    char next = text[index + 1];
                    if (next < '\uDC00' || next > '\uDFFF')
                    {
                        throw new ArgumentException("Text contains an unpaired Unicode surrogate");
                    }
                    string scalar = text.Substring(index, 2);
                    entries.Add(new ScalarRangeEntry { Source = scalar, Start = index, Length = 2, Replacement = scalar });
                    index += 2;
                    continue;
                }

                // A low surrogate reached here had no high surrogate before it.
                if (current >= '\uDC00' && current <= '\uDFFF')
                {
                    throw new ArgumentException("Text contains an unpaired Unicode surrogate");
                }

                string bmpScalar = text.Substring(index, 1);
                entries.Add(new ScalarRangeEntry { Source = bmpScalar, Start = index, Length = 1, Replacement = bmpScalar });
                index++;
            }

            return entries;
        }

        /// <summary>
        /// Returns only the rebuilt text from CaseMappingEntries plus a flag that is true just for
        /// all_caps; a null culture behaves like an empty one, so no Turkish rules apply.
        /// Exceptions from CaseMappingEntries propagate.
        /// </summary>
        public static (string Text, bool PreviewCapsOnly) CaseMapping(string text, string mode, string cultureName = null)
        {
            var result = CaseMappingEntries(text, mode, cultureName);
            bool previewCapsOnly = string.Equals(mode, "all_caps", StringComparison.Ordinal);
            return (result.Text, previewCapsOnly);
        }

        /// <summary>
        /// The mode must exactly match a member of SupportedModes. Every scalar entry gets a
        /// Replacement, the replacements are concatenated in source order, and each entry records
        /// NewStart and NewLength, so callers can map old spans to new ones even when lengths
        /// change ("ß" upper-cases to "SS", turning 1 code unit into 2).
        /// </summary>
        public static (string Text, List<ScalarRangeEntry> Entries) CaseMappingEntries(string value, string mode, string culture = "")
        {
            if (string.IsNullOrEmpty(mode) || !SupportedModeSet.Contains(mode))
            {
                throw new ArgumentException("Unsupported text case mode: " + mode);
            }

            string text = value ?? string.Empty;
            // Line feeds are rejected rather than treated as breaks; SummarizeCapitalizerPreview
            // converts CRLF and LF to CR before calling in.
            if (text.IndexOf('\n') >= 0)
            {
                throw new ArgumentException("Revit formatted text must use carriage returns, not line feeds");
            }

            // Keeps only the language subtag: "tr_TR" becomes "tr-tr" and then "tr", so Turkish
            // and Azerbaijani cultures turn on the dotted and dotless i rules.
            string language = (culture ?? string.Empty).ToLowerInvariant().Replace('_', '-').Split('-')[0];
            bool turkish = language == "tr" || language == "az";

            string Upper(string scalar)
            {
                if (turkish && scalar == "i") return "İ";
                if (scalar == "ı") return "I";
                if (scalar == "ß") return "SS";
                return scalar.ToUpperInvariant();
            }

            string Lower(string scalar)
            {
                if (turkish && scalar == "I") return "ı";
                if (scalar == "İ") return "i";
                return scalar.ToLowerInvariant();
            }

            // Paragraphs hold the same entry objects as entries, so setting Replacement inside a
            // paragraph is what the final rebuild reads.
            var entries = ScalarRanges(text);
            var paragraphs = new List<List<ScalarRangeEntry>>();
            var current = new List<ScalarRangeEntry>();
            foreach (ScalarRangeEntry entry in entries)
            {
                // A carriage return or vertical tab ends a paragraph and is emitted unchanged; it
                // never joins a paragraph, so the per-paragraph indices used by the capitalize,
                // alternating and sentence rules restart after each break.
                if (entry.Source == "\r" || entry.Source == "\u000B")
                {
                    paragraphs.Add(current);
                    current = new List<ScalarRangeEntry>();
                    entry.Replacement = entry.Source;
                }
                else
                {
                    current.Add(entry);
                }
            }
            // The last paragraph is added even when empty, so text with no breaks forms one
            // paragraph and text ending in a break yields a trailing empty one.
            paragraphs.Add(current);

            foreach (List<ScalarRangeEntry> paragraph in paragraphs)
            {
                // Word-based modes: a word is a run of non-whitespace scalars, stored as indices
                // into the paragraph.
                if (mode == "camel_case" || mode == "lower_camel_case" ||
                    mode == "snake_case" || mode == "lower_snake_case" ||
                    mode == "kebab_case" || mode == "dot_case" || mode == "title_case")
                {
                    var words = new List<List<int>>();
                    var currentWord = new List<int>();
                    for (int index = 0; index < paragraph.Count; index++)
                    {
                        if (IsScalarWhiteSpace(paragraph[index].Source))
                        {
                            if (currentWord.Count > 0)
                            {
                                words.Add(currentWord);
                                currentWord = new List<int>();
                            }
                        }
                        else
                        {
                            currentWord.Add(index);
                        }
                    }
                    if (currentWord.Count > 0) words.Add(currentWord);

                    // Every mode except title_case deletes all whitespace; the separator modes
                    // then write their separator back into one whitespace slot per word gap.
                    if (mode != "title_case")
                    {
                        foreach (ScalarRangeEntry entry in paragraph)
                        {
                            if (IsScalarWhiteSpace(entry.Source)) entry.Replacement = string.Empty;
                        }
                    }

                    for (int wordIndex = 0; wordIndex < words.Count; wordIndex++)
                    {
                        List<int> word = words[wordIndex];
                        var joined = new StringBuilder(word.Count);
                        foreach (int entryIndex in word)
                        {
                            joined.Append(Lower(paragraph[entryIndex].Source));
                        }
                        // Lower-cased word with surrounding brackets, quotes and sentence
                        // punctuation trimmed, used only for the Articles lookup, so "(The"
                        // matches "the".
                        string word_lower = joined.ToString().Trim(PunctStripChars);
                        
                        // Position within the word of the first single-unit letter; if the word
                        // has none, it stays 0 and the first scalar is the one capitalized.
                        int firstLetterIndex = 0;
                        for (int j = 0; j < word.Count; j++)
                        {
                            int entryIndex = word[j];
                            if (IsScalarAlpha(paragraph[entryIndex].Source))
                            {
                                firstLetterIndex = j;
                                break;
                            }
                        }
                        
                        for (int localIndex = 0; localIndex < word.Count; localIndex++)
                        {
                            int entryIndex = word[localIndex];
                            string scalar = paragraph[entryIndex].Source;
                            string replacement;
                            // snake_case upper-cases every scalar, while lower_snake_case,
                            // kebab_case and dot_case lower-case them.
                            if (mode == "snake_case")
                            {
                                replacement = Upper(scalar);
                            }
                            else if (mode == "lower_snake_case" || mode == "kebab_case" || mode == "dot_case")
                            {
                                replacement = Lower(scalar);
                            }
                            else
                            {
                                // Camel and title modes capitalize only the first letter of each
                                // word; lower_camel_case keeps the first word fully lower, and
                                // title_case lowers article words after the first, so "the end of
                                // the road" becomes "The End Of the Road".
                                bool shouldCapitalize = localIndex == firstLetterIndex;
                                if (mode == "lower_camel_case" && wordIndex == 0) shouldCapitalize = false;
                                if (mode == "title_case" && wordIndex > 0 && Articles.Contains(word_lower)) shouldCapitalize = false;
                                
                                replacement = shouldCapitalize ? Upper(scalar) : Lower(scalar);
                            }
                            paragraph[entryIndex].Replacement = replacement;
                        }

                        // For each word after the first, the scalar right after the previous
                        // word's last index is whitespace, since that is what ended the word, so
                        // it receives the separator; any further whitespace in the gap stays
                        // empty. In kebab_case, "ab  cd" gives "ab-cd".
                        if (wordIndex > 0)
                        {
                            if (mode == "snake_case" || mode == "lower_snake_case" || mode == "kebab_case" || mode == "dot_case")
                            {
                                string sep = mode switch {
                                    "snake_case" => "_",
                                    "lower_snake_case" => "_",
                                    "kebab_case" => "-",
                                    "dot_case" => ".",
                                    _ => "_"
                                };
                                var prevWord = words[wordIndex - 1];
                                int lastIndexInPrevWord = prevWord[prevWord.Count - 1];
                                int spaceIndex = lastIndexInPrevWord + 1;
                                if (spaceIndex >= 0 && spaceIndex < paragraph.Count)
                                {
                                    paragraph[spaceIndex].Replacement = sep;
                                }
                            }
                        }
                    }
                }
                else if (mode == "capitalize" || mode == "lowercase" || mode == "all_caps" || mode == "sentence_case" || mode == "alternating_case" || mode == "reverse_case")
                {
                    // Index of the paragraph's first single-unit letter, defaulting to 0 when
                    // there is none; capitalize upper-cases only this scalar and lowers the rest.
                    int firstAlphaIndex = 0;
                    for (int i = 0; i < paragraph.Count; i++)
                    {
                        if (IsScalarAlpha(paragraph[i].Source))
                        {
                            firstAlphaIndex = i;
                            break;
                        }
                    }

                    bool sentenceIsStart = true;
                    for (int index = 0; index < paragraph.Count; index++)
                    {
                        ScalarRangeEntry entry = paragraph[index];
                        string scalar = entry.Source;
                        string replacement;
                        if (mode == "all_caps")
                        {
                            replacement = Upper(scalar);
                        }
                        else if (mode == "lowercase")
                        {
                            replacement = Lower(scalar);
                        }
                        else if (mode == "capitalize")
                        {
                            replacement = (index == firstAlphaIndex) ? Upper(scalar) : Lower(scalar);
                        }
                        else if (mode == "alternating_case")
                        {
                            // Parity follows the paragraph index and counts spaces and
                            // punctuation: "abc" becomes "aBc", and the pattern restarts after
                            // each break.
                            replacement = (index % 2 != 0) ? Upper(scalar) : Lower(scalar);
                        }
                        else if (mode == "reverse_case")
                        {
                            // Any scalar that char.IsUpper does not report as upper-case,
                            // including surrogate pairs and non-letters, goes through Upper.
                            replacement = IsScalarUpper(scalar) ? Lower(scalar) : Upper(scalar);
                        }
                        else // sentence_case
                        {
                            // A sentence starts at the paragraph start and again after ., ? or !
                            // directly followed by whitespace, and only the first letter after
                            // that is upper-cased: "hi. yes" becomes "Hi. Yes", while "v1.2 ok"
                            // becomes "V1.2 ok".
                            bool isAlpha = IsScalarAlpha(scalar);
                            replacement = sentenceIsStart && isAlpha ? Upper(scalar) : Lower(scalar);
                            if (isAlpha) sentenceIsStart = false;
                            if (scalar == "." || scalar == "?" || scalar == "!")
                            {
                                if (index + 1 < paragraph.Count && IsScalarWhiteSpace(paragraph[index + 1].Source))
                                {
                                    sentenceIsStart = true;
                                }
                            }
                        }
                        entry.Replacement = replacement;
                    }
                }
                else
                {
                    foreach (ScalarRangeEntry entry in paragraph)
                    {
                        entry.Replacement = entry.Source;
                    }
                }
            }

            // Entries with no replacement fall back to their source text; offset adds up the
            // replaced lengths, so NewStart is the position in the rebuilt string.
            int offset = 0;
            var rebuilt = new StringBuilder(text.Length);
            foreach (ScalarRangeEntry entry in entries)
            {
                string replacement = entry.Replacement ?? entry.Source;
                entry.Replacement = replacement;
                entry.NewStart = offset;
                entry.NewLength = replacement.Length;
                offset += replacement.Length;
                rebuilt.Append(replacement);
            }
            string result = rebuilt.ToString();
            // One trailing carriage return is not counted toward the 30,000 limit, so a
            // 30,000-character result followed by a final CR is accepted.
            int visibleLength = result.EndsWith("\r", StringComparison.Ordinal) ? result.Length - 1 : result.Length;
            if (visibleLength > 30000)
            {
                throw new ArgumentException("Case conversion would exceed Revit's 30,000-character limit");
            }
            return (result, entries);
        }

        /// <summary>
        /// Runs CaseMapping for each entry of Modes with a Turkish default culture, keyed by mode;
        /// a mode that throws, for example on line feeds or unpaired surrogates, aborts the whole
        /// preview.
        /// </summary>
        public static Dictionary<string, string> PreviewAllCaseModes(string value, string culture = "tr-TR")
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var mode in Modes)
            {
                string transformed = CaseMapping(value, mode, culture).Text;
                result[mode] = transformed;
            }
            return result;
        }

        /// <summary>
        /// Char-based conversion with its own mode vocabulary ("upper", "title", "pascal_case",
        /// "reverse_text" and others), applied after input normalization, find/replace and optional
        /// space trimming; it works on UTF-16 chars rather than scalars, and any unmatched mode
        /// falls back to upper case.
        /// </summary>
        public static string TransformCapitalizerText(
            object rawText,
            string caseMode = "upper",
            bool turkishLocale = true,
            string findReplace = "",
            bool trimSpaces = true,
            bool? useTurkish = null,
            string findText = "",
            string replaceText = "")
        {
            // Starts from turkishLocale; useTurkish, when given, overrides it further down, and
            // because the local helpers read this variable at call time, the override reaches
            // every conversion.
            bool turkish = turkishLocale;

            string UpperText(string txt)
            {
                if (string.IsNullOrEmpty(txt)) return txt;
                // Turkish mode rewrites i to İ before invariant upper-casing so it keeps its dot;
                // ı always becomes I.
                string converted = turkish ? txt.Replace("i", "İ").Replace("ı", "I") : txt.Replace("ı", "I");
                return converted.ToUpperInvariant();
            }

            string LowerText(string txt)
            {
                if (string.IsNullOrEmpty(txt)) return txt;
                string converted = turkish ? txt.Replace("İ", "i").Replace("I", "ı") : txt.Replace("İ", "i");
                return converted.ToLowerInvariant();
            }

            // Lower-cases any leading non-letters, upper-cases the first letter and lowers the
            // rest, so "(hELLO" becomes "(Hello"; a word with no letter is simply lowered.
            string CapitalizeWord(string w)
            {
                if (string.IsNullOrEmpty(w)) return w;
                int position = 0;
                while (position < w.Length && !char.IsLetter(w[position]))
                {
                    position++;
                }
                if (position >= w.Length)
                {
                    return LowerText(w);
                }
                return LowerText(w.Substring(0, position)) + UpperText(w.Substring(position, 1)) + LowerText(w.Substring(position + 1));
            }

            string normalized = TurkishText.ToUnicode(rawText ?? string.Empty, preserveRevitBreaks: true);
            // Empty input returns at once, before the find/replace and mode steps run.
            if (string.IsNullOrEmpty(normalized)) return normalized;

            if (useTurkish.HasValue)
            {
                turkish = useTurkish.Value;
            }

            if (!string.IsNullOrEmpty(findText))
            {
                // findText and replaceText also pass through TurkishText.ToUnicode so they match
                // the normalized text; this case-sensitive replacement runs before the findReplace
                // pair, which then sees its output.
                normalized = normalized.Replace(TurkishText.ToUnicode(findText, true), TurkishText.ToUnicode(replaceText ?? string.Empty, true));
            }

            string searchReplace = TurkishText.ToUnicode(findReplace ?? string.Empty, preserveRevitBreaks: true).Trim();
            // findReplace is "search|replace", split at the first pipe, so "a|b|c" replaces "a"
            // with "b|c"; with no pipe or an empty search part nothing is replaced. The whole
            // value is trimmed before splitting.
            int pipeIndex = searchReplace.IndexOf('|');
            if (pipeIndex >= 0)
            {
                string searchPart = searchReplace.Substring(0, pipeIndex);
                string replacePart = searchReplace.Substring(pipeIndex + 1);
                if (!string.IsNullOrEmpty(searchPart))
                {
                    normalized = normalized.Replace(searchPart, replacePart);
                }
            }

            if (trimSpaces)
            {
                // Collapses runs of two or more spaces or tabs into one space and trims both ends;
                // single tabs are kept.
                normalized = Regex.Replace(normalized, @"[ \t]{2,}", " ").Trim();
            }

            // The mode is trimmed and lower-cased, so " Title " matches "title".
            string mode = TurkishText.ToUnicode(caseMode ?? "upper", preserveRevitBreaks: true).Trim().ToLowerInvariant();

            if (mode == "upper" || mode == "all_caps")
            {
                return UpperText(normalized);
            }
            if (mode == "lower" || mode == "lowercase")
            {
                return LowerText(normalized);
            }
            if (mode == "capitalize")
            {
                int position = 0;
                while (position < normalized.Length && !char.IsLetter(normalized[position]))
                {
                    position++;
                }
                if (position >= normalized.Length)
                {
                    return LowerText(normalized);
                }
                return LowerText(normalized.Substring(0, position)) + UpperText(normalized.Substring(position, 1)) + LowerText(normalized.Substring(position + 1));
            }
            // Splits on single spaces only, so other whitespace stays inside a word;
            // capitalize_words and initial_caps capitalize every word, while title and title_case
            // keep Articles words after the first in lower case.
            if (mode == "title" || mode == "title_case" || mode == "capitalize_words" || mode == "initial_caps")
            {
                var words = normalized.Split(' ');
                var transformedWords = new List<string>(words.Length);
                for (int index = 0; index < words.Length; index++)
                {
                    string rawWord = words[index];
                    string lowerWord = LowerText(rawWord).Trim(PunctStripChars);
                    if ((mode == "title" || mode == "title_case") && index > 0 && Articles.Contains(lowerWord))
                    {
                        transformedWords.Add(LowerText(rawWord));
                    }
                    else
                    {
                        transformedWords.Add(CapitalizeWord(rawWord));
                    }
                }
                return string.Join(" ", transformedWords);
            }
            if (mode == "sentence" || mode == "sentence_case")
            {
                var resultBuilder = new StringBuilder(normalized.Length);
                bool capitalizeFirst = true;
                // Works one UTF-16 char at a time; a sentence restarts after ., ? or ! followed by
                // any whitespace.
                for (int i = 0; i < normalized.Length; i++)
                {
                    char ch = normalized[i];
                    string chStr = ch.ToString();
                    if (char.IsLetter(ch))
                    {
                        resultBuilder.Append(capitalizeFirst ? UpperText(chStr) : LowerText(chStr));
                        capitalizeFirst = false;
                    }
                    else
                    {
                        resultBuilder.Append(ch);
                        if (ch == '.' || ch == '?' || ch == '!')
                        {
                            if (i + 1 < normalized.Length && char.IsWhiteSpace(normalized[i + 1]))
                            {
                                capitalizeFirst = true;
                            }
                        }
                    }
                }
                return resultBuilder.ToString();
            }
            if (mode == "reverse_text")
            {
                // Reverses UTF-16 code units, not scalars.
                char[] reversed = normalized.ToCharArray();
                Array.Reverse(reversed);
                return new string(reversed);
            }

            // Hyphens, underscores and dots become spaces before the whitespace split, so
            // "floor-plan_v2.a" yields floor, plan, v2 and a for the join-based modes below.
            var compactWords = PyText.SplitWhitespace(normalized.Replace("-", " ").Replace("_", " ").Replace(".", " "));
            if (mode == "upper_snake_case")
            {
                return string.Join("_", compactWords.Select(UpperText));
            }
            if (mode == "snake_case" || mode == "lower_snake_case")
            {
                return string.Join("_", compactWords.Select(LowerText));
            }
            if (mode == "kebab_case")
            {
                return string.Join("-", compactWords.Select(LowerText));
            }
            if (mode == "dot_case")
            {
                return string.Join(".", compactWords.Select(LowerText));
            }
            if (mode == "pascal_case")
            {
                return string.Join("", compactWords.Select(CapitalizeWord));
            }
            if (mode == "camel_case" || mode == "lower_camel_case")
            {
                // An input with no words gives an empty string; otherwise the first word is fully
                // lowered and the remaining words are capitalized and joined with no separator.
                if (compactWords.Count == 0) return string.Empty;
                return LowerText(compactWords[0]) + string.Join("", compactWords.Skip(1).Select(CapitalizeWord));
            }
            if (mode == "alternating_case")
            {
                var builder = new StringBuilder(normalized.Length);
                for (int i = 0; i < normalized.Length; i++)
                {
                    string chStr = normalized[i].ToString();
                    // Even positions go lower and odd ones upper, counting every char including
                    // spaces.
                    builder.Append(i % 2 == 0 ? LowerText(chStr) : UpperText(chStr));
                }
                return builder.ToString();
            }
            if (mode == "reverse_case" || mode == "toggle_case")
            {
                var builder = new StringBuilder(normalized.Length);
                for (int i = 0; i < normalized.Length; i++)
                {
                    string chStr = normalized[i].ToString();
                    string upperCh = UpperText(chStr);
                    string lowerCh = LowerText(chStr);
                    // A char counts as upper-case when upper-casing leaves it unchanged and
                    // lower-casing changes it; every other char is sent through UpperText.
                    if (chStr == upperCh && chStr != lowerCh)
                    {
                        builder.Append(lowerCh);
                    }
                    else
                    {
                        builder.Append(upperCh);
                    }
                }
                return builder.ToString();
            }

            // Default fallback
            return UpperText(normalized);
        }

        /// <summary>
        /// Applies the fixed ArchAbbrevReplacements to each note's text and reports, per note, the
        /// original and resulting text and which pairs matched. Records can be a
        /// CapitalizerPreviewRecord, or a generic or non-generic dictionary with note_id and
        /// before, with text as the fallback; nulls and other types are skipped and do not count in
        /// total_notes.
        /// </summary>
        public static Dictionary<string, object> AuditTurkishArchitecturalAbbreviationsAndTerminology(IEnumerable noteRecords)
        {
            var items = new List<Dictionary<string, object>>();
            int flaggedCount = 0;

            if (noteRecords != null)
            {
                foreach (object record in noteRecords)
                {
                    if (record == null) continue;

                    object noteId = null;
                    string before = string.Empty;

                    if (record is CapitalizerPreviewRecord preview)
                    {
                        noteId = preview.NoteId;
                        before = preview.Before ?? string.Empty;
                    }
                    else if (record is IDictionary<string, object> dict)
                    {
                        dict.TryGetValue("note_id", out noteId);
                        if (dict.TryGetValue("before", out object beforeObj) && beforeObj != null)
                        {
                            // Dictionary values go through TurkishText.ToUnicode, while a
                            // CapitalizerPreviewRecord's Before is used as it is.
                            before = TurkishText.ToUnicode(beforeObj, preserveRevitBreaks: false);
                        }
                        else if (dict.TryGetValue("text", out object textObj) && textObj != null)
                        {
                            before = TurkishText.ToUnicode(textObj, preserveRevitBreaks: false);
                        }
                    }
                    else if (record is IDictionary idict)
                    {
                        if (idict.Contains("note_id")) noteId = idict["note_id"];
                        if (idict.Contains("before") && idict["before"] != null)
                        {
                            before = TurkishText.ToUnicode(idict["before"], preserveRevitBreaks: false);
                        }
                        else if (idict.Contains("text") && idict["text"] != null)
                        {
                            before = TurkishText.ToUnicode(idict["text"], preserveRevitBreaks: false);
                        }
                    }
                    else
                    {
                        continue;
                    }

                    string normalized = before;
                    var appliedFixes = new List<string>();

                    // Pairs run in array order with ordinal matching, each on the output of the
                    // previous one, and a pair is recorded only if it is found at that point;
                    // "alan 12 m2" gives "alan 12 m²" with applied_fixes ["m2->m²"].
                    foreach (var rep in ArchAbbrevReplacements)
                    {
                        string wrong = rep.Item1;
                        string right = rep.Item2;
                        if (normalized.IndexOf(wrong, StringComparison.Ordinal) >= 0)
                        {
                            normalized = normalized.Replace(wrong, right);
                            appliedFixes.Add(wrong + "->" + right);
                        }
                    }

                    // flagged_count counts notes whose text changed at all, not the number of
                    // fixes applied.
                    bool needsNorm = !string.Equals(normalized, before, StringComparison.Ordinal);
                    if (needsNorm)
                    {
                        flaggedCount++;
                    }

                    items.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["note_id"] = noteId,
                        ["original_text"] = before,
                        ["normalized_text"] = normalized,
                        ["needs_normalization"] = needsNorm,
                        ["applied_fixes"] = appliedFixes
                    });
                }
            }

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["total_notes"] = items.Count,
                ["flagged_count"] = flaggedCount,
                ["items"] = items
            };
        }

        /// <summary>
        /// Builds before/after rows for note records: the after text is the record's explicit after
        /// when one is present, otherwise CaseMapping of before in the given mode and culture.
        /// Unlike the audit, every non-null record counts toward total_notes, and a record of an
        /// unrecognized type still yields a row with a null id, an empty before and changed false.
        /// </summary>
        public static Dictionary<string, object> SummarizeCapitalizerPreview(
            IEnumerable noteRecords,
            string mode = "capitalize",
            string culture = "tr-TR")
        {
            var previewRows = new List<Dictionary<string, object>>();
            int changedCount = 0;
            int total = 0;

            if (noteRecords != null)
            {
                foreach (object record in noteRecords)
                {
                    if (record == null) continue;
                    total++;

                    object noteId = null;
                    string category = "TextNote";
                    string before = string.Empty;
                    bool hasExplicitAfter = false;
                    string explicitAfter = null;

                    if (record is CapitalizerPreviewRecord preview)
                    {
                        noteId = preview.NoteId;
                        category = string.IsNullOrEmpty(preview.Category) ? "TextNote" : preview.Category;
                        before = preview.Before ?? string.Empty;
                        hasExplicitAfter = preview.HasExplicitAfter;
                        explicitAfter = preview.After;
                    }
                    else if (record is IDictionary<string, object> dict)
                    {
                        dict.TryGetValue("note_id", out noteId);
                        if (dict.TryGetValue("category", out object catObj) && catObj != null && !string.IsNullOrEmpty(catObj.ToString()))
                        {
                            category = catObj.ToString();
                        }
                        if (dict.TryGetValue("before", out object befObj) && befObj != null)
                        {
                            before = befObj.ToString() ?? string.Empty;
                        }
                        // A present after key counts as explicit even when its value is null,
                        // which becomes an empty string.
                        if (dict.ContainsKey("after"))
                        {
                            hasExplicitAfter = true;
                            explicitAfter = dict["after"]?.ToString() ?? string.Empty;
                        }
                    }
                    else if (record is IDictionary idict)
                    {
                        if (idict.Contains("note_id")) noteId = idict["note_id"];
                        if (idict.Contains("category") && idict["category"] != null && !string.IsNullOrEmpty(idict["category"].ToString()))
                        {
                            category = idict["category"].ToString();
                        }
                        if (idict.Contains("before") && idict["before"] != null)
                        {
                            before = idict["before"].ToString() ?? string.Empty;
                        }
                        if (idict.Contains("after"))
                        {
                            hasExplicitAfter = true;
                            explicitAfter = idict["after"]?.ToString() ?? string.Empty;
                        }
                    }

                    string transformedAfter;
                    if (!hasExplicitAfter)
                    {
                        // Line breaks become lone carriage returns because CaseMappingEntries
                        // rejects line feeds; an unsupported mode throws out of this method.
                        string beforeNorm = before.Replace("\r\n", "\r").Replace("\n", "\r");
                        transformedAfter = CaseMapping(beforeNorm, mode, culture).Text;
                    }
                    else
                    {
                        transformedAfter = explicitAfter ?? string.Empty;
                    }

                    // The after text is compared with the original before, so a note whose only
                    // difference is CRLF or LF normalization counts as changed.
                    bool changed = !string.Equals(before, transformedAfter, StringComparison.Ordinal);
                    if (changed)
                    {
                        changedCount++;
                    }

                    previewRows.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["note_id"] = noteId,
                        ["category"] = category,
                        ["before"] = before,
                        ["after"] = transformedAfter,
                        ["changed"] = changed
                    });
                }
            }

            // mode and culture are echoed back with their defaults substituted for null;
            // unchanged_count is derived from the two counts rather than counted.
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["total_notes"] = total,
                ["changed_count"] = changedCount,
                ["unchanged_count"] = total - changedCount,
                ["mode"] = mode ?? "capitalize",
                ["culture"] = culture ?? "tr-TR",
                ["preview_rows"] = previewRows
            };
        }

        /// <summary>
        /// Flattens SummarizeCapitalizerPreview rows into CSV-ready dictionaries with PascalCase
        /// column names, repeating mode and culture on each row.
        /// </summary>
        public static List<Dictionary<string, object>> ExportCapitalizerCsvRows(
            IEnumerable noteRecords,
            string mode = "capitalize",
            string culture = "tr-TR")
        {
            var summary = SummarizeCapitalizerPreview(noteRecords, mode, culture);
            var rowsList = new List<Dictionary<string, object>>();
            
            string modeStr = summary["mode"]?.ToString() ?? "capitalize";
            string cultureStr = summary["culture"]?.ToString() ?? "tr-TR";

            if (summary.TryGetValue("preview_rows", out object previewRowsObj))
            {
                if (previewRowsObj is IEnumerable enumerable)
                {
                    foreach (object prevObj in enumerable)
                    {
                        if (prevObj is IDictionary<string, object> row)
                        {
                            string idStr = row.TryGetValue("note_id", out object idObj) && idObj != null && !string.IsNullOrEmpty(idObj.ToString()) ? idObj.ToString() : string.Empty;
                            string catStr = row.TryGetValue("category", out object catObj) && catObj != null && !string.IsNullOrEmpty(catObj.ToString()) ? catObj.ToString() : "TextNote";
                            // Carriage returns become spaces so each multi-paragraph note stays on
                            // a single CSV line.
                            string beforeStr = row.TryGetValue("before", out object befObj) && befObj != null ? (befObj.ToString() ?? string.Empty).Replace("\r", " ") : string.Empty;
                            string afterStr = row.TryGetValue("after", out object aftObj) && aftObj != null ? (aftObj.ToString() ?? string.Empty).Replace("\r", " ") : string.Empty;
                            // A missing changed key reads as false; otherwise PyText.Truthy
                            // decides.
                            bool changed = row.TryGetValue("changed", out object chgObj) && PyText.Truthy(chgObj);

                            rowsList.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                            {
                                ["NoteId"] = idStr,
                                ["Category"] = catStr,
                                ["BeforeText"] = beforeStr,
                                ["AfterText"] = afterStr,
                                ["Mode"] = modeStr,
                                ["Culture"] = cultureStr,
                                ["Changed"] = changed
                            });
                        }
                    }
                }
            }
            return rowsList;
        }

        /// <summary>
        /// Draws a fixed 320x52 SVG bar showing how many notes would change and how many would not,
        /// using the same summary as SummarizeCapitalizerPreview; a null record list gives zero
        /// notes and an empty bar.
        /// </summary>
        public static string RenderCapitalizerDiffGaugeSvg(
            IEnumerable noteRecords = null,
            string mode = "capitalize",
            string culture = "tr-TR")
        {
            var summary = SummarizeCapitalizerPreview(noteRecords, mode, culture);
            int changed = Convert.ToInt32(summary["changed_count"], CultureInfo.InvariantCulture);
            int total = Convert.ToInt32(summary["total_notes"], CultureInfo.InvariantCulture);
            int unchanged = Math.Max(0, total - changed);
            int denom = Math.Max(1, total);
            // Scales changed/total to the 296-unit track, rounds to whole units and clamps to
            // 4..288 when anything changed: 3 of 10 gives 88.8, rounded to 89; 1 of 1000 gives 4;
            // all changed gives 288. Zero changed draws width 0, and denom avoids division by
            // zero.
            int barWidth = changed > 0 ? Math.Max(4, Math.Min(288, (int)PyText.Round((changed / (double)denom) * 296, 0))) : 0;

            // string.Format fills {0} with changed, {1} with unchanged and {2} with the bar width;
            // the invariant culture keeps the numbers in plain digits.
            return string.Format(
                CultureInfo.InvariantCulture,
                "<svg viewBox='0 0 320 52' width='100%' height='52' xmlns='http://www.w3.org/2000/svg' style='background:#F8FAFC;border:1px solid #CBD5E1;border-radius:8px;display:block;margin-top:6px;'>" +
                "<text x='12' y='16' font-family='Segoe UI,sans-serif' font-size='8.5' font-weight='800' fill='#1763AB'>METİN DÖNÜŞÜM ORANI (DEĞİŞECEK: {0} | UYGUN: {1})</text>" +
                "<rect x='12' y='24' width='296' height='14' rx='4' fill='#E2E8F0'/>" +
                "<rect x='12' y='24' width='{2}' height='14' rx='4' fill='#1763AB'/>" +
                "</svg>",
                changed,
                unchanged,
                barWidth);
        }

        /// <summary>
        /// Leading and trailing characters trimmed from a word before the Articles lookup in both
        /// title-case paths.
        /// </summary>
        private static readonly char[] PunctStripChars = "([{\"'«“‘)]}\"'»”’.,;:!?".ToCharArray();

        /// <summary>
        /// Ordinal substring replacement pairs used by the audit, applied in this order.
        /// </summary>
        private static readonly (string, string)[] ArchAbbrevReplacements = new[]
        {
            ("m2", "m²"), ("M2", "m²"), ("cm2", "cm²"), ("m3", "m³"), ("M3", "m³"),
            ("c30/37", "C30/37"), ("c25/30", "C25/30"), ("b420c", "B420C"),
            ("Ã¼", "ü"), ("Ã¶", "ö"), ("Ã§", "ç"), ("Ä±", "ı"), ("Å\u009F", "ş"), ("Ä\u009F", "ğ")
        };

        /// <summary>
        /// True only for a non-empty scalar made entirely of whitespace chars; it decides word
        /// boundaries and sentence restarts.
        /// </summary>
        private static bool IsScalarWhiteSpace(string scalar)
        {
            return !string.IsNullOrEmpty(scalar) && scalar.All(char.IsWhiteSpace);
        }

        /// <summary>
        /// Only single-unit scalars can count as letters, so a letter outside the BMP is never
        /// taken as a first letter or as a sentence start.
        /// </summary>
        private static bool IsScalarAlpha(string scalar)
        {
            return scalar.Length == 1 && char.IsLetter(scalar[0]);
        }

        /// <summary>
        /// Same single-unit rule, so reverse_case always sends surrogate-pair scalars through
        /// Upper.
        /// </summary>
        private static bool IsScalarUpper(string scalar)
        {
            return scalar.Length == 1 && char.IsUpper(scalar[0]);
        }
    }
}
