/*
 * Backs a category visibility cleanup tool. It sorts categories into tabs, reads and validates
 * saved JSON selection profiles, matches them against the live categories, plans and applies hide
 * or unhide changes in memory with undo and redo, and renders the HTML and script of the command
 * deck. Selection bytes go through ParseSelectionBytes, then NormalizeSelection (which uses
 * CategoryKey), then ResolveSelection, giving category IDs per group. Those IDs and the target IDs
 * go to PrepareInMemoryPlan, whose VisibilityOperationPlan feeds BuildDryRunPreviewSummary for
 * preview and ApplyInMemoryPlan for the change. The plan must be applied with the same document
 * tag it was built with. ApplyInMemoryPlan checks every snapshot before it writes anything.
 * VisibilityHistoryStack keeps committed plans so they can be re-run or reverted through
 * ApplyInMemoryPlan's restore flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;
using Veltavex.Shared.Studio;

namespace Veltavex.Tools.RemoveCategories
{
    /// <summary>
    /// Backend model helpers for category visibility cleanup.
    /// </summary>
    public static class CategorySelectionPlan
    {
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes. ParseSelectionBytes checks this against the raw byte
        /// count before decoding, so a UTF-8 byte order mark counts toward the limit.
        /// </summary>
        public const int MaxSelectionFileBytes = 2 * 1024 * 1024;
        /// <summary>
        /// NormalizeSelection applies this per section, not to the file as a whole, so a selection
        /// can hold up to 20,000 rows in each of the four AllGroups sections.
        /// </summary>
        public const int MaxSelectionRows = 20000;
        /// <summary>
        /// These are the two required sections: NormalizeSelection throws if either key is absent.
        /// DiffSavedCategorySelectionProfiles compares only these two and ignores the optional
        /// sections.
        /// </summary>
        public static readonly string[] Groups = { "model_categories", "annotation_categories" };
        /// <summary>
        /// Every section key that NormalizeSelection, ResolveSelection and SelectionPlan walk, in
        /// this order, so skipped items come out grouped in this order. ResolveSelection indexes
        /// SelectionPlanResult.Selected with these keys without checking, so they must stay
        /// identical to the keys that Selected is seeded with.
        /// </summary>
        public static readonly string[] AllGroups = { "model_categories", "annotation_categories", "analytical_categories", "import_categories" };

        /// <summary>
        /// The tab keys match the data-rc-tab values of the deck's tab buttons. Apart from "all",
        /// which only the client-side filter uses, they are the values ClassifyCategoryTab can
        /// return.
        /// </summary>
        public static readonly string[] CategoryTabs = { "all", "model", "annotation", "analytical", "imports" };

        /// <summary>
        /// MatchesClutterPreset tests these as folded substrings of a category name. English and
        /// Turkish terms are both listed, and one Turkish term appears both with and without its
        /// Turkish letter, so either spelling in a name is caught.
        /// </summary>
        public static readonly string[] ClutterKeywords = { "furniture", "planting", "entourage", "parking", "site", "casework", "mobilya", "peyzaj", "tefris", "tefriş", "otopark" };

        /// <summary>
        /// Icon markup placed as-is, without escaping, into the deck's buttons, pills and banners.
        /// Every icon strokes with currentColor, so it takes the text colour of the element it sits
        /// in, including under the dark theme variables.
        /// </summary>
        internal const string SvgHide = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M1.5 8C3 4.8 5.4 3.5 8 3.5C10.6 3.5 13 4.8 14.5 8C13 11.2 10.6 12.5 8 12.5C5.4 12.5 3 11.2 1.5 8Z'/><path d='M2.5 2.5L13.5 13.5' stroke-linecap='round'/></svg>";
        internal const string SvgEye = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M1.5 8C3 4.8 5.4 3.5 8 3.5C10.6 3.5 13 4.8 14.5 8C13 11.2 10.6 12.5 8 12.5C5.4 12.5 3 11.2 1.5 8Z'/><circle cx='8' cy='8' r='2'/></svg>";
        internal const string SvgReset = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M3 5.5A5.5 5.5 0 1 1 2.8 10' stroke-linecap='round'/><path d='M2.5 2.5V6H6' stroke-linecap='round' stroke-linejoin='round'/></svg>";
        internal const string SvgBolt = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M9 1.5L3.5 9H8L7 14.5L12.5 7H8L9 1.5Z' stroke-linejoin='round'/></svg>";
        internal const string SvgUndo = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M5 4L2 7L5 10' stroke-linecap='round' stroke-linejoin='round'/><path d='M2.5 7H10A3.5 3.5 0 1 1 10 14H8' stroke-linecap='round'/></svg>";
        internal const string SvgRedo = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M11 4L14 7L11 10' stroke-linecap='round' stroke-linejoin='round'/><path d='M13.5 7H6A3.5 3.5 0 1 0 6 14H8' stroke-linecap='round'/></svg>";
        internal const string SvgSave = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M2.5 2.5H11.5L13.5 4.5V13.5H2.5V2.5Z' stroke-linejoin='round'/><path d='M5 2.5V6H10.5V2.5'/><rect x='5' y='9' width='6' height='4.5'/></svg>";
        internal const string SvgFolder = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M2 4H6.5L8 5.5H14V13H2V4Z' stroke-linejoin='round'/></svg>";
        internal const string SvgTrash = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M3 4.5H13M6 2.5H10M5 4.5V13.5H11V4.5' stroke-linecap='round' stroke-linejoin='round'/></svg>";
        internal const string SvgSearch = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><circle cx='7' cy='7' r='4.5'/><path d='M10.5 10.5L14 14' stroke-linecap='round'/></svg>";
        internal const string SvgDownload = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M8 2.5V10.5M8 10.5L5 7.5M8 10.5L11 7.5' stroke-linecap='round' stroke-linejoin='round'/><path d='M3 13.5H13' stroke-linecap='round'/></svg>";
        internal const string SvgWarn = "<svg width='16' height='16' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M8 2L14.5 13.5H1.5L8 2Z' stroke-linejoin='round'/><path d='M8 6.5V9.5M8 11.5V11.8' stroke-linecap='round'/></svg>";
        internal const string SvgReport = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.6' aria-hidden='true'><path d='M3 2H10L13 5V14H3V2Z' stroke-linejoin='round'/><path d='M5.5 7.5H10.5M5.5 10.5H9' stroke-linecap='round'/></svg>";
        internal const string SvgCheck = "<svg width='15' height='15' viewBox='0 0 16 16' fill='none' stroke='currentColor' stroke-width='1.8' aria-hidden='true'><path d='M3 8.5L6.5 12L13 4.5' stroke-linecap='round' stroke-linejoin='round'/></svg>";

        /// <summary>
        /// Classifies a category tab using native Revit ParentCategory.Name and native CategoryId.
        /// </summary>
        public static string ClassifyCategoryTab(string parentOrGroupName, long categoryId, string categoryName = null)
        {
            // Both names are folded through TurkishText.TrFold. Every rule below then compares the
            // folded text with ordinal prefix and suffix tests against the literals shown, so a
            // new literal must be written in the form TrFold produces or it will never match.
            var parent = TurkishText.TrFold(parentOrGroupName);
            var catName = TurkishText.TrFold(categoryName);

            // 1. Imports priority (strict prefix matches and DWG/DXF extension)
            if (parent.StartsWith("import", StringComparison.Ordinal)
                || parent.StartsWith("ithal", StringComparison.Ordinal)
                || catName.EndsWith(".dwg", StringComparison.Ordinal)
                || catName.EndsWith(".dxf", StringComparison.Ordinal)
                || catName.EndsWith(".sat", StringComparison.Ordinal)
                || catName.Contains("imports in families")
                || (categoryId > 0 && parent.StartsWith("model", StringComparison.Ordinal)))
            {
                // Import rules are checked first, so a category name ending in .dwg, .dxf or .sat
                // wins over any parent rule. The last clause also sends every positive ID under a
                // parent starting with "model" here. So the plain "model" rule further down only
                // catches zero or negative IDs: a "model…" parent with ID 120 gives "imports",
                // with ID -5 gives "model".
                return "imports";
            }
            // Analytical is tested before annotation and model, with an English prefix and a
            // Turkish prefix. A parent that starts with "analytical" is therefore never classed as
            // model, whatever its ID.
            if (parent.StartsWith("analytical", StringComparison.Ordinal) || parent.StartsWith("analitik", StringComparison.Ordinal))
            {
                return "analytical";
            }
            // Two spellings of the Turkish prefix are accepted, one with and one without Turkish
            // letters, alongside the English "annotation". Either form of the folded parent text
            // lands on the annotation tab.
            if (parent.StartsWith("annotation", StringComparison.Ordinal) || parent.StartsWith("açıklama", StringComparison.Ordinal) || parent.StartsWith("aciklama", StringComparison.Ordinal))
            {
                return "annotation";
            }
            // Reached only by zero or negative IDs, because any positive ID under a "model" parent
            // was already sent to imports by the first rule.
            if (parent.StartsWith("model", StringComparison.Ordinal))
            {
                return "model";
            }
            
            // Fallback: any custom positive ID not caught by rules above is also considered Imported (project CAD imports)
            if (categoryId <= 0)
            {
                // Fallback for parents that match no prefix: IDs of zero or below go to "model"
                // and positive IDs go to "imports". With the parent "Root Category", which
                // ExportCategoryVisibilityCsvRows supplies by default, ID -1 gives "model" and ID
                // 7 gives "imports", unless the name matched an import suffix first.
                return "model";
            }
            return "imports";
        }

        /// <summary>
        /// Prepare an in-memory visibility operation plan (zero Revit side effects).
        /// </summary>
        /// <param name="documentTag">Optional document scope; ApplyInMemoryPlan must receive the same reference/tag.</param>
        public static VisibilityOperationPlan PrepareInMemoryPlan(
            IDictionary<(string TargetId, string CategoryId), bool> currentStates,
            IEnumerable<string> targetIds,
            IEnumerable<string> categoryIds,
            ISet<(string TargetId, string CategoryId)> unsupportedPairs = null,
            bool desiredHidden = true,
            object documentTag = null,
            IDictionary<(string TargetId, string CategoryId), TemplateLockSnapshot> templateStates = null)
        {
            // A null tag becomes the string "default_doc". ApplyInMemoryPlan compares tags only
            // when its own tag argument is non-null, so an untagged plan can still be applied
            // untagged, but any non-null tag other than that string will be refused.
            var plan = new VisibilityOperationPlan
            {
                DocumentTag = documentTag ?? "default_doc",
                DesiredHidden = desiredHidden,
            };

            // Deduplicates targets with ordinal comparison. Its final count becomes TargetCount,
            // so repeated target IDs neither add snapshots twice nor inflate the count.
            var seenTargets = new HashSet<string>(StringComparer.Ordinal);
            // Every category ID goes through CategoryKey, so one invalid ID (null, floating point,
            // 0, -1, malformed text) throws before any snapshot is built. Equal forms such as 42,
            // 42L and "042" collapse to "42". Ordinal sorting fixes the snapshot order: "-5",
            // "10", "9".
            var normalizedCats = categoryIds.Select(CategoryKey).Distinct(StringComparer.Ordinal).OrderBy(c => c, StringComparer.Ordinal).ToList();

            foreach (var rawTarget in targetIds)
            {
                // Target IDs are used raw, without normalisation, both as dedup keys and inside
                // the state keys. "A" and "a" are therefore two different targets, and the caller
                // must use the same spelling in currentStates.
                if (!seenTargets.Add(rawTarget))
                {
                    continue; // Skip duplicate targets
                }

                foreach (var cat in normalizedCats)
                {
                    var key = (rawTarget, cat);
                    // A listed unsupported pair is counted and left out of both Snapshots and
                    // Changes. ApplyInMemoryPlan therefore never checks or writes it.
                    if (unsupportedPairs != null && unsupportedPairs.Contains(key))
                    {
                        plan.Unsupported++;
                        continue;
                    }

                    TemplateLockSnapshot template;
                    // A missing or null template entry becomes an uncontrolled snapshot that only
                    // sets TargetId, leaving TemplateId "-1" and null TemplateUid and Group.
                    // ApplyInMemoryPlan builds the same default for a missing entry, so both sides
                    // compare equal when neither map knows the pair.
                    if (templateStates == null || !templateStates.TryGetValue(key, out template) || template == null)
                    {
                        template = new TemplateLockSnapshot { TargetId = rawTarget, Controlled = false };
                    }

                    // A template-controlled pair is counted in both TemplateLocked and
                    // Unsupported. BuildDryRunPreviewSummary subtracts one from the other: three
                    // listed unsupported pairs plus two locked ones give Unsupported 5 and
                    // TemplateLocked 2, reported as unsupported_count 3.
                    if (template.Controlled)
                    {
                        plan.TemplateLocked++;
                        plan.Unsupported++;
                        continue;
                    }

                    // The state values are hidden flags (true means hidden), because they are
                    // compared with desiredHidden. A pair missing from currentStates is read as
                    // false, that is visible. ApplyInMemoryPlan reads missing pairs the same way.
                    var before = currentStates.TryGetValue(key, out var val) && val;
                    var snapshot = new VisibilitySnapshot
                    {
                        TargetUniqueId = rawTarget,
                        CategoryId = cat,
                        Before = before,
                        After = desiredHidden,
                        Template = template,
                    };
                    // Every evaluated pair is recorded here, including pairs that will not change.
                    // A forward apply re-checks all of them. Changes holds the same snapshot
                    // instances, not copies.
                    plan.Snapshots.Add(snapshot);

                    // With desiredHidden true: a pair that is already hidden only raises
                    // Unchanged, while a visible pair goes into Changes as a hide. Every
                    // snapshot's After equals desiredHidden, so all entries in Changes move in the
                    // same direction.
                    if (before == desiredHidden)
                    {
                        plan.Unchanged++;
                    }
                    else
                    {
                        plan.Changes.Add(snapshot);
                    }
                }
            }

            // Counts distinct targets even if all their pairs were unsupported or template-locked,
            // so TargetCount can be non-zero while Snapshots is empty.
            plan.TargetCount = seenTargets.Count;
            return plan;
        }

        /// <summary>
        /// Applies or inverts the operation plan states. Validates pre-states first, then mutates.
        /// </summary>
        /// <param name="documentTag">Optional document scope; must match plan.DocumentTag.</param>
        public static int ApplyInMemoryPlan(
            IDictionary<(string TargetId, string CategoryId), bool> currentStates,
            VisibilityOperationPlan plan,
            bool restore = false,
            object documentTag = null,
            IDictionary<(string TargetId, string CategoryId), TemplateLockSnapshot> templateStates = null)
        {
            // A null plan throws at once. The tag check that follows uses object.Equals, so string
            // tags match by value and other tag objects by their own Equals. Passing no tag skips
            // the check.
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (documentTag != null && !object.Equals(plan.DocumentTag, documentTag))
            {
                throw new ArgumentException("Visibility history belongs to another document.");
            }

            // Validate all snapshots first before mutating anything (all-or-nothing)
            var snapshotsToValidate = restore ? plan.Changes : (plan.Snapshots.Count > 0 ? plan.Snapshots : plan.Changes);
            // A forward apply checks every snapshot, so a pair that was unchanged at plan time but
            // has been altered since also aborts the apply. A restore checks only Changes, because
            // only those pairs were written. When Snapshots is empty, Changes is checked instead.
            foreach (var snap in snapshotsToValidate)
            {
                // The template re-check runs only when the caller passes templateStates. A pair
                // that is now template-controlled throws. So does any field difference from the
                // snapshot taken at plan time, for example TemplateId "-1" becoming "77" or a
                // different Group.
                if (templateStates != null)
                {
                    templateStates.TryGetValue((snap.TargetUniqueId, snap.CategoryId), out var currentTemplate);
                    currentTemplate ??= new TemplateLockSnapshot { TargetId = snap.TargetUniqueId, Controlled = false };
                    if (currentTemplate.Controlled)
                    {
                        throw new ArgumentException("View template visibility control changed since this operation. Refresh the tool and try again.");
                    }
                    if (!currentTemplate.Equals(snap.Template))
                    {
                        throw new ArgumentException("View template visibility control changed since this operation. Refresh the tool and try again.");
                    }
                }
                // A forward apply expects the planned Before and a restore expects the applied
                // After. For a hide change (Before false, After true), an apply needs the pair
                // visible now and an undo needs it hidden now. Any mismatch throws before a single
                // write.
                var expectedBefore = restore ? snap.After : snap.Before;
                var current = currentStates.TryGetValue((snap.TargetUniqueId, snap.CategoryId), out var v) && v;
                if (current != expectedBefore)
                {
                    throw new ArgumentException("Category visibility changed since this operation. Use Revit Undo or refresh the tool.");
                }
            }

            // Runs only after validation. A plan with no changes therefore still throws if its
            // snapshots have drifted, and otherwise returns 0 without touching state.
            if (plan.Changes.Count == 0)
            {
                return 0;
            }

            // Writes happen only once every check above has passed, giving the all-or-nothing
            // behaviour. A forward apply writes After and a restore writes Before. The return
            // value is the number of pairs written, the same in both directions.
            foreach (var snap in plan.Changes)
            {
                var targetState = restore ? snap.Before : snap.After;
                currentStates[(snap.TargetUniqueId, snap.CategoryId)] = targetState;
            }

            return plan.Changes.Count;
        }

        /// <summary>
        /// Reads and decodes strict UTF-8 JSON category-selection bytes.
        /// </summary>
        public static Dictionary<string, object> ParseSelectionBytes(byte[] rawBytes)
        {
            // A null buffer gets the same message as a JSON root that is not an object, so callers
            // see a single error for "no usable selection".
            if (rawBytes == null)
            {
                throw new ArgumentException("A category selection must contain a JSON object.");
            }
            // The size is checked before decoding, so an oversized file is refused without
            // building a string from it.
            if (rawBytes.Length > MaxSelectionFileBytes)
            {
                throw new ArgumentException("Category selection exceeds the 2 MB limit.");
            }
            string jsonStr;
            // Strip UTF-8 BOM if present
            if (rawBytes.Length >= 3 && rawBytes[0] == 0xEF && rawBytes[1] == 0xBB && rawBytes[2] == 0xBF)
            {
                // Skips the three UTF-8 byte order mark bytes (EF BB BF) by decoding from offset
                // 3. Encoding.UTF8 turns invalid byte sequences into the replacement character
                // instead of throwing, so malformed UTF-8 reaches the JSON parser as text.
                jsonStr = Encoding.UTF8.GetString(rawBytes, 3, rawBytes.Length - 3);
            }
            else
            {
                // Without a byte order mark, the whole buffer is decoded as UTF-8.
                jsonStr = Encoding.UTF8.GetString(rawBytes);
            }

            // Only a JSON object parsed into Dictionary<string, object> is accepted. An array,
            // string, number or null root becomes null through the as-cast and is rejected with
            // the object message.
            var data = Json.Parse(jsonStr) as Dictionary<string, object>;
            if (data == null)
            {
                throw new ArgumentException("A category selection must contain a JSON object.");
            }
            return data;
        }

        /// <summary>
        /// Matches an optional leading minus and then ASCII digits up to the true end of the text.
        /// \z, unlike $, rejects a trailing newline. A plus sign, spaces or a decimal point fail.
        /// Leading zeros and "-0" pass here and are dealt with after parsing.
        /// </summary>
        private static readonly Regex SignedDecimalRegex = new Regex("^-?[0-9]+\\z", RegexOptions.Compiled);

        /// <summary>
        /// Canonicalizes Int32/Int64/decimal-string Int64 to a signed invariant decimal string.
        /// Rejects non-integer JSON numbers and places 0/-1 outside the public selection grammar.
        /// </summary>
        public static string CategoryKey(object value)
        {
            // Floating and decimal types are refused even when they hold whole numbers, so JSON
            // 5.0 as a double throws. bool and null are refused as well, which is why a row
            // without an "id" fails here.
            if (value == null || value is bool || value is double || value is float || value is decimal)
            {
                throw new ArgumentException("Category IDs must be signed integers or decimal strings.");
            }

            long number;
            if (value is string text)
            {
                // Text must match the regex, so "+5", " 5" and "5.0" all throw with the type
                // message and not the range message.
                if (!SignedDecimalRegex.IsMatch(text))
                {
                    throw new ArgumentException("Category IDs must be signed integers or decimal strings.");
                }
                // Text that matches the pattern but is beyond Int64, such as
                // "9223372036854775808", fails TryParse and gets the range message. Leading zeros
                // parse away: "007" becomes 7.
                if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number))
                {
                    throw new ArgumentException("Category ID is outside the supported signed Int64 range.");
                }
            }
            else if (value is int || value is long || value is short || value is byte || value is sbyte)
            {
                // Only signed integer types and byte are widened to long. Unsigned types such as
                // uint, ulong and ushort fall to the else branch and throw.
                number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            else
            {
                throw new ArgumentException("Category IDs must be signed integers or decimal strings.");
            }

            // 0 and -1 are refused after parsing, which also catches "-0", "00" and "-001". They
            // share the range message.
            if (number == 0L || number == -1L)
            {
                throw new ArgumentException("Category ID is outside the supported signed Int64 range.");
            }

            // Produces the canonical key, an invariant signed decimal with no leading zeros:
            // "-0042" becomes "-42". All dictionaries here compare these keys ordinally, so this
            // form is what makes IDs line up.
            return number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Validates schema and returns category_id -> {"name","parent_id","parent_name"}.
        /// Row Name remains a display snapshot; Parent* is provenance used by exact ID validation.
        /// </summary>
        public static Dictionary<string, Dictionary<string, CategorySelectionRecord>> NormalizeSelection(object data)
        {
            // Accepts any IDictionary<string, object>, including the Dictionary that
            // ParseSelectionBytes returns. Arrays or other values at the top level throw.
            if (!(data is IDictionary<string, object> dict))
            {
                throw new ArgumentException("A category selection must contain a JSON object.");
            }

            var normalized = new Dictionary<string, Dictionary<string, CategorySelectionRecord>>(StringComparer.Ordinal);
            // The result always holds all four AllGroups keys. A missing core section throws, and
            // a missing optional section becomes an empty map, so later code can index any group.
            foreach (var group in AllGroups)
            {
                bool isCoreGroup = Array.IndexOf(Groups, group) >= 0;
                if (!dict.TryGetValue(group, out object rows))
                {
                    if (isCoreGroup)
                    {
                        throw new ArgumentException($"Selection section {group} must contain a list.");
                    }
                    normalized[group] = new Dictionary<string, CategorySelectionRecord>(StringComparer.Ordinal);
                    continue;
                }

                // A key that is present must hold a list. A null value fails the pattern, so an
                // optional section written as null throws even though an absent one is allowed.
                if (!(rows is System.Collections.IList sourceRows) || rows is string)
                {
                    throw new ArgumentException($"Selection section {group} must contain a list.");
                }
                // The row limit is checked on the section's raw count before any row is validated,
                // duplicate rows included.
                if (sourceRows.Count > MaxSelectionRows)
                {
                    throw new ArgumentException("A category selection exceeds the 20,000-row limit.");
                }

                var byId = new Dictionary<string, CategorySelectionRecord>(StringComparer.Ordinal);
                foreach (var rowObj in sourceRows)
                {
                    // Each row must be a dictionary whose "name" is a string, and an empty string
                    // is allowed. A missing "id" is not caught here: CategoryKey(null) throws on
                    // the next line with the ID message.
                    if (!(rowObj is IDictionary<string, object> row) || !row.TryGetValue("name", out object nameObj) || !(nameObj is string name))
                    {
                        throw new ArgumentException("Each category selection row needs an ID and a name.");
                    }

                    var cid = CategoryKey(row.TryGetValue("id", out object idValue) ? idValue : null);
                    var record = new CategorySelectionRecord
                    {
                        Id = cid,
                        Name = name,
                    };

                    // Parent provenance is all-or-nothing: both keys or neither. A row with
                    // neither keeps HasParentProvenance false, which ResolveSelection treats as a
                    // legacy row.
                    var hasParentId = row.ContainsKey("parent_id");
                    var hasParentName = row.ContainsKey("parent_name");
                    if (hasParentId || hasParentName)
                    {
                        if (!hasParentId || !hasParentName)
                        {
                            throw new ArgumentException("Category parent provenance requires both an ID and name.");
                        }

                        var rawParentId = row["parent_id"];
                        var rawParentName = row["parent_name"];
                        // A null parent_id marks a top-level category and requires parent_name to
                        // be null too. The flag is still set, so a top-level row with nulls stays
                        // distinct from a legacy row that has no keys at all.
                        if (rawParentId == null)
                        {
                            if (rawParentName != null)
                            {
                                throw new ArgumentException("A top-level category cannot have a parent name.");
                            }
                            record.HasParentProvenance = true;
                            record.ParentId = null;
                            record.ParentName = null;
                        }
                        else
                        {
                            // A non-null parent ID is canonicalised and needs a non-empty string
                            // name. Because both IDs are canonical before the self-parent test, id
                            // 42 with parent_id "042" compares "42" to "42" and throws.
                            var parentId = CategoryKey(rawParentId);
                            if (!(rawParentName is string parentName) || string.IsNullOrEmpty(parentName))
                            {
                                throw new ArgumentException("A subcategory needs its parent category name.");
                            }
                            if (string.Equals(parentId, cid, StringComparison.Ordinal))
                            {
                                throw new ArgumentException("A category cannot be its own parent.");
                            }
                            record.HasParentProvenance = true;
                            record.ParentId = parentId;
                            record.ParentName = parentName;
                        }
                    }

                    // Within one group, repeated IDs with identical name and provenance collapse
                    // silently onto the first row, and any difference throws. byId is rebuilt for
                    // each group, so the same ID may appear in two groups.
                    if (byId.TryGetValue(cid, out var existingRecord))
                    {
                        if (!existingRecord.SameProvenanceAs(record))
                        {
                            throw new ArgumentException("One category ID has conflicting saved names or parents.");
                        }
                        continue;
                    }
                    byId[cid] = record;
                }
                normalized[group] = byId;
            }

            return normalized;
        }

        /// <summary>
        /// Intersects a saved selection with live categories using exact Name and Parent provenance,
        /// normalized independently per group. Row Names remain non-authoritative snapshots.
        /// </summary>
        public static SelectionPlanResult ResolveSelection(
            object selectionData,
            IDictionary<string, Dictionary<string, CategorySelectionRecord>> available)
        {
            // Null live data throws first. NormalizeSelection then validates the whole saved
            // selection, so a malformed file throws before any partial result exists.
            if (available == null)
            {
                throw new ArgumentNullException(nameof(available));
            }

            var normalized = NormalizeSelection(selectionData);
            var result = new SelectionPlanResult();
            foreach (var group in AllGroups)
            {
                // A group that is missing or null in the live data is treated as empty, so every
                // saved row in that group is reported as unavailable and none is selected.
                var liveRecords = available.TryGetValue(group, out var groupRecords) && groupRecords != null
                    ? groupRecords
                    : new Dictionary<string, CategorySelectionRecord>(StringComparer.Ordinal);
                // Guards the lookup only: NormalizeSelection always returns all AllGroups keys
                // with non-null maps.
                if (!normalized.TryGetValue(group, out var savedRecords) || savedRecords == null)
                {
                    continue;
                }
                foreach (var (cid, saved) in savedRecords)
                {
                    var savedName = saved.Name;
                    string skipReason = null;
                    if (!liveRecords.TryGetValue(cid, out var live) || live == null)
                    {
                        // Lookup is by canonical ID within the same group only. A category saved
                        // under one group and live under another is reported unavailable.
                        skipReason = "Category is unavailable in this document or category group.";
                    }
                    else if (long.Parse(cid, CultureInfo.InvariantCulture) > 0L)
                    {
                        // Only positive IDs get the name and parent checks; a non-positive ID
                        // found in the group is accepted on the ID alone. A positive ID needs
                        // provenance, an exact ordinal name, an equal ParentId (null equals null
                        // for top-level) and, when the parent ID is positive, an equal parent
                        // name. Saved 900 "X" under parent -12 still matches when the live parent
                        // name differs.
                        if (!saved.HasParentProvenance)
                        {
                            // Legacy imports can prove the ID root but not a claimed child path.
                            skipReason = "Legacy project category lacks parent provenance; select it again and save a new file.";
                        }
                        else if (!string.Equals(live.Name, savedName, StringComparison.Ordinal))
                        {
                            skipReason = "Project category ID belongs to a different name; review the source project.";
                        }
                        else if (!string.Equals(live.ParentId, saved.ParentId, StringComparison.Ordinal))
                        {
                            skipReason = "Project subcategory belongs to a different parent category.";
                        }
                        else if (saved.ParentId != null && long.Parse(saved.ParentId, CultureInfo.InvariantCulture) > 0L
                            && !string.Equals(live.ParentName, saved.ParentName, StringComparison.Ordinal))
                        {
                            skipReason = "Project parent category ID belongs to a different name.";
                        }
                    }

                    if (skipReason != null)
                    {
                        // A skipped item keeps the saved name, not the live one, together with the
                        // first failing reason. Items appear in AllGroups order, then in the saved
                        // group's insertion order.
                        result.Skipped.Add(new SkippedCategoryItem
                        {
                            Id = cid,
                            Name = savedName,
                            Reason = skipReason,
                        });
                        continue;
                    }
                    // The set stops an ID from being added twice within one group. Selected is
                    // seeded with every AllGroups key, so this indexer always finds its set.
                    result.Selected[group].Add(cid);
                }
            }

            return result;
        }

        /// <summary>
        /// Dictionary compatibility wrapper retained for already-converted Revit element IDs
        /// and legacy tests. Converts each retained record into a typed provenance object,
        /// not merely a group-wide set of IDs.
        /// </summary>
        public static SelectionPlanResult SelectionPlan(object selectionData, IDictionary<string, Dictionary<string, Dictionary<string, object>>> available)
        {
            // Turns raw per-category dictionaries into records for each group in AllGroups. Groups
            // that are missing or null in the input become empty, which makes their saved rows
            // unavailable.
            var typedAvailable = new Dictionary<string, Dictionary<string, CategorySelectionRecord>>(StringComparer.Ordinal);
            foreach (var group in AllGroups)
            {
                var typedGroup = new Dictionary<string, CategorySelectionRecord>(StringComparer.Ordinal);
                if (available != null && available.TryGetValue(group, out var rawGroup) && rawGroup != null)
                {
                    foreach (var kv in rawGroup)
                    {
                        // Entries whose value is null are dropped, so those IDs resolve as
                        // unavailable rather than matching on the ID alone.
                        if (kv.Value != null)
                        {
                            // Keys are used as they are, not passed through CategoryKey. A live
                            // key "042" will not match the canonical saved key "42". Provenance
                            // counts as present only when both parent keys exist. A missing or
                            // null name becomes the empty string, while missing parent values stay
                            // null.
                            typedGroup[kv.Key] = new CategorySelectionRecord
                            {
                                Id = kv.Key,
                                Name = kv.Value.TryGetValue("name", out var nameStr) && nameStr != null ? TurkishText.ToUnicode(nameStr) : string.Empty,
                                HasParentProvenance = kv.Value.ContainsKey("parent_id") && kv.Value.ContainsKey("parent_name"),
                                ParentId = kv.Value.TryGetValue("parent_id", out var pidStr) && pidStr != null ? TurkishText.ToUnicode(pidStr) : null,
                                ParentName = kv.Value.TryGetValue("parent_name", out var pnameStr) && pnameStr != null ? TurkishText.ToUnicode(pnameStr) : null,
                            };
                        }
                    }
                }
                typedAvailable[group] = typedGroup;
            }
            // All matching rules stay in ResolveSelection. This wrapper only changes the shape of
            // the live data.
            return ResolveSelection(selectionData, typedAvailable);
        }

        /// <summary>
        /// Compares two saved selection profiles per core group: added, removed and unchanged category IDs.
        /// </summary>
        public static Dictionary<string, object> DiffSavedCategorySelectionProfiles(object profileA, object profileB)
        {
            // Both profiles go through full validation, so either one being malformed throws
            // rather than producing a partial diff.
            var normalizedA = NormalizeSelection(profileA);
            var normalizedB = NormalizeSelection(profileB);
            var groups = new Dictionary<string, object>(StringComparer.Ordinal);
            var totalAdded = 0;
            var totalRemoved = 0;
            // Only the two core groups are compared. Optional analytical and import sections have
            // no effect on the counts.
            foreach (var group in Groups)
            {
                var mapA = normalizedA[group];
                var mapB = normalizedB[group];
                var idsA = new HashSet<string>(mapA.Keys, StringComparer.Ordinal);
                var idsB = new HashSet<string>(mapB.Keys, StringComparer.Ordinal);
                // Added IDs are in B but not A and take their names from B. Removed IDs take their
                // names from A. Both lists are sorted ordinally. A {1,2} and B {2,3} give added
                // [3], removed [1], unchanged_count 1. A name or parent change on a shared ID
                // still counts as unchanged.
                var added = idsB.Except(idsA, StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
                var removed = idsA.Except(idsB, StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
                var unchanged = idsA.Intersect(idsB, StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
                totalAdded += added.Count;
                totalRemoved += removed.Count;
                groups[group] = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["added"] = added.Select(cid => (object)new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["id"] = cid,
                        ["name"] = mapB[cid].Name,
                    }).ToList(),
                    ["removed"] = removed.Select(cid => (object)new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["id"] = cid,
                        ["name"] = mapA[cid].Name,
                    }).ToList(),
                    ["unchanged_count"] = unchanged.Count,
                };
            }
            // Totals add up over the two core groups. Unchanged counts appear only per group.
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["total_added_count"] = totalAdded,
                ["total_removed_count"] = totalRemoved,
                ["groups"] = groups,
            };
        }

        /// <summary>
        /// Folded substring search over a category name and its subcategory names.
        /// </summary>
        public static bool MatchesCategorySearch(string categoryName, IEnumerable<string> subcategoryNames, string searchText)
        {
            // A search whose folded form is empty matches every category, so a blank search box
            // filters nothing out.
            var query = TurkishText.TrFold(searchText);
            if (string.IsNullOrEmpty(query))
            {
                return true;
            }
            // Ordinal substring test on folded text: the category name first, then each
            // subcategory in turn. The first hit returns true. A null subcategory list is skipped.
            if (TurkishText.TrFold(categoryName).IndexOf(query, StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            if (subcategoryNames != null)
            {
                foreach (var sub in subcategoryNames)
                {
                    if (TurkishText.TrFold(sub).IndexOf(query, StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when the category name contains one of the clutter keywords.
        /// </summary>
        public static bool MatchesClutterPreset(string categoryName)
        {
            // An empty folded name never counts as clutter.
            var foldName = TurkishText.TrFold(categoryName);
            if (string.IsNullOrEmpty(foldName))
            {
                return false;
            }
            foreach (var keyword in ClutterKeywords)
            {
                // Each keyword is folded on every call so it compares in the same form as the
                // name. An empty folded keyword is skipped, because IndexOf with an empty string
                // returns 0 and would match every name.
                var foldKeyword = TurkishText.TrFold(keyword);
                if (!string.IsNullOrEmpty(foldKeyword) && foldName.IndexOf(foldKeyword, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One category row, either from a saved selection or from live data. All comparisons on
        /// its strings are exact ordinal comparisons.
        /// </summary>
        public sealed class CategorySelectionRecord
        {
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            /// <summary>True when this row carries an exact parent ID/name pair.</summary>
            public bool HasParentProvenance { get; set; }
            /// <summary>Null for top-level categories; exact signed-decimal parent ID for subcategories.</summary>
            public string ParentId { get; set; }
            /// <summary>Live ParentCategory.Name required with ParentId, including for imports.</summary>
            public string ParentName { get; set; }

            /// <summary>Exact name/parent equality. HasParentProvenance distinguishes top-level null from missing legacy data.</summary>
            public bool SameProvenanceAs(CategorySelectionRecord other)
            {
                // Compares name and provenance but not Id. NormalizeSelection calls it only for
                // rows that already share an ID.
                if (other == null) return false;
                return string.Equals(Name, other.Name, StringComparison.Ordinal)
                    && HasParentProvenance == other.HasParentProvenance
                    && string.Equals(ParentId, other.ParentId, StringComparison.Ordinal)
                    && string.Equals(ParentName, other.ParentName, StringComparison.Ordinal);
            }

            /// <summary>
            /// HasParentProvenance is not written out, so a legacy record and a top-level record
            /// both produce null parent_id and parent_name. Read back through NormalizeSelection,
            /// both keys are present and null, so the legacy record comes back as a top-level
            /// record with provenance.
            /// </summary>
            public Dictionary<string, object> ToDictionary() => new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["id"] = Id,
                ["name"] = Name,
                ["parent_id"] = ParentId,
                ["parent_name"] = ParentName,
            };
        }

        /// <summary>
        /// One saved row that ResolveSelection could not match, with its saved name and the reason
        /// for the skip.
        /// </summary>
        public sealed class SkippedCategoryItem
        {
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Reason { get; set; } = string.Empty;
            public Dictionary<string, object> ToDictionary() => new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["id"] = Id,
                ["name"] = Name,
                ["reason"] = Reason,
            };
        }

        /// <summary>
        /// The output of ResolveSelection: the matched IDs per group plus the skipped rows.
        /// </summary>
        public sealed class SelectionPlanResult
        {
            /// <summary>
            /// Seeded with the four AllGroups keys, each with an ordinal set. ResolveSelection adds
            /// to these sets without checking that a key exists.
            /// </summary>
            public Dictionary<string, HashSet<string>> Selected { get; } = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
            {
                ["model_categories"] = new HashSet<string>(StringComparer.Ordinal),
                ["annotation_categories"] = new HashSet<string>(StringComparer.Ordinal),
                ["analytical_categories"] = new HashSet<string>(StringComparer.Ordinal),
                ["import_categories"] = new HashSet<string>(StringComparer.Ordinal),
            };
            public List<SkippedCategoryItem> Skipped { get; } = new List<SkippedCategoryItem>();
            /// <summary>
            /// Adds up across groups, so an ID matched in two groups is counted twice.
            /// </summary>
            public int Matched => Selected.Values.Sum(s => s.Count);
            /// <summary>
            /// Each set is copied into a new HashSet, so changing the returned dictionary does not
            /// alter Selected.
            /// </summary>
            public Dictionary<string, object> ToDictionary() => new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["selected"] = Selected.ToDictionary(kv => kv.Key, kv => (object)new HashSet<string>(kv.Value, StringComparer.Ordinal), StringComparer.Ordinal),
                ["skipped"] = Skipped.Select(s => (object)s.ToDictionary()).ToList(),
                ["matched"] = Matched,
            };
        }

        /// <summary>
        /// Role-based V/G visibility preset for clutter-free architectural varyantları.
        /// </summary>
        public sealed class RoleVgPreset
        {
            /// <summary>
            /// Fields of one discipline preset. CategoriesToHide holds category name tokens, which
            /// MatchCategoryNameToPresetTokens compares against category names.
            /// </summary>
            public string PresetId { get; set; } = string.Empty;
            public string AliasId { get; set; } = string.Empty;
            public string TitleTr { get; set; } = string.Empty;
            public string[] CategoriesToHide { get; set; } = Array.Empty<string>();
            public string RationaleTr { get; set; } = string.Empty;

            /// <summary>
            /// AliasId is left out of the output, although ResolveRoleVgPreset accepts it as a
            /// lookup key.
            /// </summary>
            public Dictionary<string, object> ToDictionary() => new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["preset_id"] = PresetId,
                ["title_tr"] = TitleTr,
                ["categories_to_hide"] = CategoriesToHide.Cast<object>().ToList(),
                ["rationale_tr"] = RationaleTr,
            };
        }

        /// <summary>
        /// View template lock state of one target/category pair at plan time.
        /// </summary>
        public sealed class TemplateLockSnapshot : IEquatable<TemplateLockSnapshot>
        {
            /// <summary>
            /// TargetId is set by both the planner and the applier when they build a default
            /// snapshot, so it takes part in the equality check.
            /// </summary>
            public string TargetId { get; set; } = string.Empty;
            public bool IsTemplate { get; set; }
            /// <summary>
            /// Defaults to "-1" and is compared as a string, so a stored "-1" and a default
            /// snapshot compare equal.
            /// </summary>
            public string TemplateId { get; set; } = "-1";
            public string TemplateUid { get; set; }
            public string Group { get; set; }
            public bool Controlled { get; set; }

            /// <summary>
            /// All six fields must match, using ordinal comparison for strings. ApplyInMemoryPlan
            /// relies on this to detect any change to template control between planning and
            /// applying.
            /// </summary>
            public bool Equals(TemplateLockSnapshot other)
            {
                if (other == null) return false;
                return string.Equals(TargetId, other.TargetId, StringComparison.Ordinal)
                    && IsTemplate == other.IsTemplate
                    && string.Equals(TemplateId, other.TemplateId, StringComparison.Ordinal)
                    && string.Equals(TemplateUid, other.TemplateUid, StringComparison.Ordinal)
                    && string.Equals(Group, other.Group, StringComparison.Ordinal)
                    && Controlled == other.Controlled;
            }

            public override bool Equals(object obj) => Equals(obj as TemplateLockSnapshot);

            /// <summary>
            /// Combines the same six fields that Equals uses, with the 17/31 scheme inside
            /// unchecked so that overflow wraps instead of throwing. Equal snapshots therefore hash
            /// equally.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hash = 17;
                    hash = hash * 31 + (TargetId?.GetHashCode() ?? 0);
                    hash = hash * 31 + IsTemplate.GetHashCode();
                    hash = hash * 31 + (TemplateId?.GetHashCode() ?? 0);
                    hash = hash * 31 + (TemplateUid?.GetHashCode() ?? 0);
                    hash = hash * 31 + (Group?.GetHashCode() ?? 0);
                    hash = hash * 31 + Controlled.GetHashCode();
                    return hash;
                }
            }
        }

        /// <summary>
        /// One target and category pair. Before and After are hidden flags. Template defaults to a
        /// fresh uncontrolled snapshot.
        /// </summary>
        public sealed class VisibilitySnapshot
        {
            public string TargetUniqueId { get; set; } = string.Empty;
            public string CategoryId { get; set; } = string.Empty;
            public bool Before { get; set; }
            public bool After { get; set; }
            public TemplateLockSnapshot Template { get; set; } = new TemplateLockSnapshot();
        }

        /// <summary>
        /// Changes is a subset of Snapshots and shares its instances. The counters are filled by
        /// PrepareInMemoryPlan and read by BuildDryRunPreviewSummary.
        /// </summary>
        public sealed class VisibilityOperationPlan
        {
            public object DocumentTag { get; set; }
            public bool DesiredHidden { get; set; } = true;
            public int TargetCount { get; set; }
            public int Unchanged { get; set; }
            public int Unsupported { get; set; }
            public int TemplateLocked { get; set; }
            public List<VisibilitySnapshot> Changes { get; } = new List<VisibilitySnapshot>();
            public List<VisibilitySnapshot> Snapshots { get; } = new List<VisibilitySnapshot>();
        }

        /// <summary>
        /// Session undo/redo stack of committed visibility operation plans.
        /// </summary>
        public sealed class VisibilityHistoryStack
        {
            /// <summary>
            /// Both lists are used as stacks whose top is the last element.
            /// </summary>
            private readonly List<VisibilityOperationPlan> _undoStack = new List<VisibilityOperationPlan>();
            private readonly List<VisibilityOperationPlan> _redoStack = new List<VisibilityOperationPlan>();

            public int UndoCount => _undoStack.Count;
            public int RedoCount => _redoStack.Count;
            public bool CanUndo => _undoStack.Count > 0;
            public bool CanRedo => _redoStack.Count > 0;

            /// <summary>
            /// Null plans and plans with no changes are ignored, so a no-op operation leaves the
            /// redo stack intact. Recording a real plan clears redo.
            /// </summary>
            public void RecordCommitted(VisibilityOperationPlan plan)
            {
                if (plan == null || plan.Changes.Count == 0)
                {
                    return;
                }
                _undoStack.Add(plan);
                _redoStack.Clear();
            }

            /// <summary>
            /// Peek and Commit are separate so a caller can apply the plan in between and move it
            /// between stacks only after that succeeds. An empty stack throws.
            /// </summary>
            public VisibilityOperationPlan PeekUndo()
            {
                if (_undoStack.Count == 0)
                {
                    throw new InvalidOperationException("No operations to undo");
                }
                return _undoStack[_undoStack.Count - 1];
            }

            /// <summary>
            /// PeekUndo throws on an empty stack before anything is removed. The plan then moves to
            /// the redo stack unchanged.
            /// </summary>
            public VisibilityOperationPlan CommitUndo()
            {
                var plan = PeekUndo();
                _undoStack.RemoveAt(_undoStack.Count - 1);
                _redoStack.Add(plan);
                return plan;
            }

            public VisibilityOperationPlan PeekRedo()
            {
                if (_redoStack.Count == 0)
                {
                    throw new InvalidOperationException("No operations to redo");
                }
                return _redoStack[_redoStack.Count - 1];
            }

            /// <summary>
            /// Mirror of CommitUndo: moves the newest redo plan back onto the undo stack.
            /// </summary>
            public VisibilityOperationPlan CommitRedo()
            {
                var plan = PeekRedo();
                _redoStack.RemoveAt(_redoStack.Count - 1);
                _undoStack.Add(plan);
                return plan;
            }

            public void Clear()
            {
                _undoStack.Clear();
                _redoStack.Clear();
            }
        }

        /// <summary>
        /// Role-based V/G preset'lerini önerir.
        /// Finite, auditable variant list — no runtime disk I/O, temp-file, or network side-effects.
        /// </summary>
        public static IReadOnlyList<RoleVgPreset> RecommendRoleBasedCategoryVisibilityPresets()
        {
            // Builds new objects on every call, so callers may change the returned presets without
            // affecting later calls. ResolveRoleVgPreset matches the array positions 0 to 4 by
            // their decimal text.
            return new[]
            {
                new RoleVgPreset
                {
                    PresetId = "MIMARI_BASKI_TEMIZLIGI",
                    AliasId = "arch_permit",
                    TitleTr = "Mimari Pafta & Baskı Temizliği",
                    CategoriesToHide = new[] { "Mass", "Reference Planes", "Scope Boxes", "Lines (<Room Separation>)", "Analytical Spaces" },
                    RationaleTr = "Pafta baskısında görünmemesi gereken kütle, referans düzlemi, kapsam kutusu ve mahal ayırma çizgilerini gizler.",
                },
                new RoleVgPreset
                {
                    PresetId = "STATIK_KALIP_PLANI",
                    AliasId = "str_analysis",
                    TitleTr = "Statik Kalıp & Donatı Planı Hazırlığı",
                    CategoriesToHide = new[] { "Furniture", "Furniture Systems", "Planting", "Casework", "Specialty Equipment", "Rooms" },
                    RationaleTr = "Kalıp ve donatı planlarında mimari tefrişat, sabit mobilya, peyzaj ve mahal dolgularını gizler.",
                },
                new RoleVgPreset
                {
                    PresetId = "MEP_KOORDINASYON",
                    AliasId = "mep_clash",
                    TitleTr = "MEP Tesisat Koordinasyon Görünümü",
                    CategoriesToHide = new[] { "Furniture", "Planting", "Entourage", "Site", "Topography" },
                    RationaleTr = "Boru, kanal ve kablo tavası koordinasyonunda tefrişat ve vaziyet kalabalığını gizler.",
                },
                new RoleVgPreset
                {
                    PresetId = "YANGIN_TAHLIYE_PLANI",
                    AliasId = "fire_egress",
                    TitleTr = "Yangın Kaçış & Tahliye Şeması",
                    CategoriesToHide = new[] { "Dimensions", "Spot Elevations", "Grids", "Sections", "Elevations" },
                    RationaleTr = "Yangın kaçış paftalarında teknik ölçü, kot, kesit çizgisi ve aks kalabalığını gizler.",
                },
                new RoleVgPreset
                {
                    PresetId = "SUNUM_PAFTASI",
                    AliasId = "clutter_clean",
                    TitleTr = "Müşteri / Yarışma Sunum Planı",
                    CategoriesToHide = new[] { "Grids", "Levels", "Reference Planes", "Scope Boxes", "Sections", "Elevations", "Callouts" },
                    RationaleTr = "Mimari sunum paftalarında tüm teknik kesit/görünüş sembollerini ve aksları tek tıkla gizler.",
                },
            };
        }

        /// <summary>
        /// Role-based V/G preset variantını ID, preset_id veya başlık ile çözümler.
        /// </summary>
        public static RoleVgPreset? ResolveRoleVgPreset(object? presetId)
        {
            // Null or blank input resolves to null. Surrounding whitespace is removed before any
            // comparison.
            var cleaned = (TurkishText.ToUnicode(presetId) ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(cleaned)) return null;
            // IDs and aliases are compared after upper-casing with the invariant culture, so
            // "mep_clash" matches "MEP_CLASH". Titles and the built-in key are compared in folded
            // form.
            var idKey = cleaned.ToUpperInvariant();
            var foldKey = TurkishText.TrFold(cleaned);
            var presets = RecommendRoleBasedCategoryVisibilityPresets();
            // Checked before the list, so an input whose folded form is "clutter_clean" returns
            // this separate built-in preset. The list preset whose alias is also "clutter_clean"
            // can therefore not be reached through that input, only through its ID, index or
            // title.
            if (string.Equals(foldKey, "clutter_clean", StringComparison.Ordinal))
            {
                return new RoleVgPreset
                {
                    PresetId = "clutter_clean",
                    AliasId = "clutter_clean",
                    TitleTr = "Mobilya, Peyzaj, Tefriş & Site Temizliği",
                    CategoriesToHide = new[] { "Furniture", "Furniture Systems", "Planting", "Entourage", "Parking", "Site", "Topography", "Casework" },
                    RationaleTr = "Tefrişat, peyzaj, otopark ve vaziyet kalabalığını gizler.",
                };
            }
            // For each preset in order, the tests are: preset ID, alias, index text compared with
            // the trimmed input, then folded title. The first preset with any hit wins. "2" gives
            // MEP_KOORDINASYON, while "02" and "-1" match nothing.
            for (int idx = 0; idx < presets.Count; idx++)
            {
                var preset = presets[idx];
                if (string.Equals(preset.PresetId.ToUpperInvariant(), idKey, StringComparison.Ordinal)
                    || string.Equals(preset.AliasId.ToUpperInvariant(), idKey, StringComparison.Ordinal)
                    || string.Equals(idx.ToString(CultureInfo.InvariantCulture), cleaned, StringComparison.Ordinal)
                    || string.Equals(TurkishText.TrFold(preset.TitleTr), foldKey, StringComparison.Ordinal))
                {
                    return preset;
                }
            }
            return null;
        }

        /// <summary>
        /// Bir kategori adının (Parent) ve preset listesindeki token ile eşleşip eşleşmediğini denetler.
        /// </summary>
        public static bool MatchCategoryNameToPresetTokens(string? categoryName, string? parentName, IEnumerable<string>? presetCategories)
        {
            // Name and parent are folded and trimmed. An empty name or a null token list never
            // matches.
            var foldName = TurkishText.TrFold(categoryName).Trim();
            var foldParent = TurkishText.TrFold(parentName).Trim();
            if (string.IsNullOrEmpty(foldName) || presetCategories == null) return false;
            foreach (var item in presetCategories)
            {
                // Each token is converted and trimmed, and empty tokens are skipped.
                var cleanItem = (TurkishText.ToUnicode(item) ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(cleanItem)) continue;
                // 1. Parent-aware match: "Subcategory (Parent)" or "Subcategory (<Parent>)" format
                int parenIdx = cleanItem.IndexOf('(');
                // The "Prefix (Inner)" form is checked first. The text in parentheses is compared
                // with the category's own name and the prefix with its parent. "Lines (<Room
                // Separation>)" matches a category named "Room Separation" whose parent is
                // "Lines". An empty parent or an empty prefix drops the parent condition.
                if (parenIdx >= 0 && cleanItem.EndsWith(")", StringComparison.Ordinal))
                {
                    var sub = cleanItem.Substring(0, parenIdx);
                    // The length drops the opening parenthesis and the final one. For "A (B)", the
                    // first '(' is at 2 and the length is 5 - 2 - 2 = 1, giving "B". Only the
                    // first opening parenthesis counts.
                    var par = cleanItem.Substring(parenIdx + 1, cleanItem.Length - parenIdx - 2);
                    var foldSub = TurkishText.TrFold(sub).Trim();
                    var foldPar = TurkishText.TrFold(par).Trim();
                    // Angle brackets are trimmed only at the ends, so "<Room Separation>" also
                    // matches a name without brackets.
                    var strippedPar = foldPar.Trim(new char[] { '<', '>' }).Trim();

                    if ((string.Equals(foldName, foldPar, StringComparison.Ordinal) || string.Equals(foldName, strippedPar, StringComparison.Ordinal))
                        && (string.IsNullOrEmpty(foldParent) || string.IsNullOrEmpty(foldSub) || string.Equals(foldParent, foldSub, StringComparison.Ordinal)))
                    {
                        return true;
                    }
                }
                // 2. Simple match
                var fold = TurkishText.TrFold(cleanItem).Trim();
                var strippedFold = fold.Trim(new char[] { '<', '>' }).Trim();
                if (string.Equals(foldName, fold, StringComparison.Ordinal) || string.Equals(foldName, strippedFold, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Seçili kategoriler × seçili hedef görünümler/şablonlar kombinasyon matrix'i özetler.
        /// </summary>
        public static Dictionary<string, object> SummarizeCategoryVisibilityMatrix(
            IEnumerable<IDictionary<string, object>>? categoryRecords,
            IEnumerable<IDictionary<string, object>>? targetRecords)
        {
            // Null inputs count as empty lists, giving zero counts and no root names.
            var cats = (categoryRecords ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
            var tgts = (targetRecords ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
            var roots = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in cats)
            {
                object parentName;
                // A missing or null parent name counts as "Root Category". Names are trimmed,
                // blank ones are skipped, and the rest are deduplicated ordinally and sorted
                // before output.
                var parent = TurkishText.ToUnicode(c.TryGetValue("parent_name", out parentName) && parentName != null ? parentName : "Root Category").Trim();
                if (!string.IsNullOrEmpty(parent)) roots.Add(parent);
            }
            // A target counts as a template when its lower-cased kind text contains "template".
            // Every other target, including one without a kind, counts as a view.
            var templateTargetCount = tgts.Count(t =>
            {
                object kind;
                return TurkishText.ToUnicode(t.TryGetValue("kind", out kind) ? kind : string.Empty).ToLowerInvariant().Contains("template");
            });
            var viewTargetCount = tgts.Count - templateTargetCount;
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["category_count"] = cats.Count,
                ["target_count"] = tgts.Count,
                ["total_combinations"] = cats.Count * tgts.Count,
                ["template_target_count"] = templateTargetCount,
                ["view_target_count"] = viewTargetCount,
                ["root_categories"] = roots.OrderBy(r => r, StringComparer.Ordinal).ToList(),
            };
        }

        /// <summary>
        /// Combination Matrix CSV rows (category x target).
        /// </summary>
        public static List<Dictionary<string, string>> ExportCategoryVisibilityCsvRows(
            IEnumerable<IDictionary<string, object>>? categoryRecords,
            IEnumerable<IDictionary<string, object>>? targetRecords)
        {
            var cats = (categoryRecords ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
            var tgts = (targetRecords ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
            // The capacity is the product of the two counts. Rows come out target by target: every
            // category for the first target, then every category for the next.
            var rows = new List<Dictionary<string, string>>(cats.Count * tgts.Count);
            foreach (var tgt in tgts)
            {
                // FirstNonEmpty tries each key in turn, so "id" wins over "target_id" when both
                // are non-blank.
                var tId = FirstNonEmpty(tgt, "id", "target_id");
                var tName = FirstNonEmpty(tgt, "name", "target_name");
                var tKind = FirstNonEmpty(tgt, "kind");
                // A target without a kind is labelled "View / Template".
                if (string.IsNullOrEmpty(tKind)) tKind = "View / Template";
                foreach (var cat in cats)
                {
                    var cId = FirstNonEmpty(cat, "id", "category_id");
                    var cName = FirstNonEmpty(cat, "name", "category_name");
                    var cParent = FirstNonEmpty(cat, "parent_name");
                    // Defaulting the parent before classifying means ClassifyCategoryTab receives
                    // "Root Category" as the parent, which reaches its ID fallback unless the name
                    // matches an import suffix.
                    if (string.IsNullOrEmpty(cParent)) cParent = "Root Category";
                    var cGroup = FirstNonEmpty(cat, "category_group");
                    if (string.IsNullOrEmpty(cGroup))
                    {
                        // An ID that does not parse becomes -1, which ClassifyCategoryTab's
                        // fallback places in "model" rather than "imports". A group value already
                        // on the row is used as-is and never checked.
                        var cidLong = long.TryParse(cId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cidParsed) ? cidParsed : -1L;
                        cGroup = ClassifyCategoryTab(cParent, cidLong, cName);
                    }
                    rows.Add(new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["TargetId"] = tId,
                        ["TargetName"] = tName,
                        ["TargetKind"] = tKind,
                        ["CategoryId"] = cId,
                        ["CategoryName"] = cName,
                        ["ParentCategory"] = cParent,
                        ["CategoryGroup"] = cGroup,
                    });
                }
            }
            return rows;
        }

        /// <summary>
        /// Returns the first value that is non-null and non-blank after conversion and trimming.
        /// Otherwise it returns the empty string, never null.
        /// </summary>
        private static string FirstNonEmpty(IDictionary<string, object> dict, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (dict.TryGetValue(key, out var val) && val != null)
                {
                    var s = TurkishText.ToUnicode(val).Trim();
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Unified XLSX export-ready report payload.
        /// </summary>
        public static Dictionary<string, object> BuildCategoryVisibilityExportReport(
            IEnumerable<IDictionary<string, object>>? categoryRecords,
            IEnumerable<IDictionary<string, object>>? targetRecords)
        {
            // Reuses the CSV rows and renames their keys to the display headers. The headers list
            // sets the column order. numeric_columns is empty, so every column, IDs included, is
            // listed as non-numeric.
            var rows = ExportCategoryVisibilityCsvRows(categoryRecords, targetRecords);
            var headers = new List<string>
            {
                "Target ID", "Target Name", "Target Kind", "Category ID", "Category Name", "Parent Category", "Category Group"
            };
            var reportRows = rows.Select(r => new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["Target ID"] = r["TargetId"],
                ["Target Name"] = r["TargetName"],
                ["Target Kind"] = r["TargetKind"],
                ["Category ID"] = r["CategoryId"],
                ["Category Name"] = r["CategoryName"],
                ["Parent Category"] = r["ParentCategory"],
                ["Category Group"] = r["CategoryGroup"],
            }).ToList();

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["sheet_name"] = "Category Visibility Matrix",
                ["headers"] = headers,
                ["numeric_columns"] = new List<string>(),
                ["rows"] = reportRows,
                ["warning_rows"] = 0,
            };
        }

        /// <summary>
        /// Normalizes a profile name to a safe .json file name.
        /// </summary>
        public static string NormalizeSafeProfileFileName(string? profileName, string fallbackStem = "category_selection")
        {
            // GetFileNameWithoutExtension removes any folder part and the last extension. Only
            // letters, digits, '_', '-' and spaces survive, and spaces become '_'. Underscores are
            // trimmed at the ends and runs of them collapse. "  a  b .json" gives "a_b.json". If
            // nothing is left, the fallback stem, which is not cleaned, is used.
            var raw = (profileName ?? string.Empty).Trim();
            var stem = System.IO.Path.GetFileNameWithoutExtension(raw);
            var safe = new StringBuilder();
            foreach (var ch in stem)
            {
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == ' ')
                {
                    safe.Append(ch == ' ' ? '_' : ch);
                }
            }
            var cleaned = Regex.Replace(safe.ToString().Trim('_'), @"_+", "_");
            if (string.IsNullOrEmpty(cleaned)) cleaned = fallbackStem;
            return cleaned + ".json";
        }

        public static List<string> ListSavedSelectionProfiles(string? selectionsDirectory = null)
        {
            // A blank directory argument means the user "selections" folder from UserConfig. A
            // folder that does not exist gives an empty list, not an error.
            var dir = string.IsNullOrWhiteSpace(selectionsDirectory) ? UserConfig.UserDirectory("selections") : selectionsDirectory;
            if (!Directory.Exists(dir)) return new List<string>();
            // Returns bare file names, never full paths, sorted without regard to case, for use as
            // profile list options.
            return Directory.GetFiles(dir, "*.json")
                .Select(Path.GetFileName)
                .Where(name => !string.IsNullOrEmpty(name))
                .Select(name => name!)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static string ResolveSafeSelectionProfilePath(string? profileNameOrFile, string? selectionsDirectory = null)
        {
            // The base folder is turned into a full path first, so the containment check below
            // compares two absolute paths.
            var dir = Path.GetFullPath(string.IsNullOrWhiteSpace(selectionsDirectory) ? UserConfig.UserDirectory("selections") : selectionsDirectory);
            var raw = (profileNameOrFile ?? string.Empty).Trim();
            // Path.GetFileName keeps only the last path segment, so "sub/../x" becomes "x". Blank
            // input throws with a Turkish message.
            var filename = Path.GetFileName(raw);
            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentException("Geçerli bir profil adı belirtilmedi.");
            }
            // ".json" is appended unless the name already ends with it in any letter case, so "a"
            // and "a.JSON" both resolve to a .json file.
            if (!filename.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                filename += ".json";
            }
            var target = Path.GetFullPath(Path.Combine(dir, filename));
            // The combined full path must start with the base folder plus one separator, compared
            // without regard to case. A folder "C:\Sel" with input "a" gives "C:\Sel\a.json" and
            // passes. Anything that resolves elsewhere throws.
            if (!target.StartsWith(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Profil yolu seçim klasörünün dışına çıkamaz.");
            }
            return target;
        }

        public static bool DeleteSavedSelectionProfile(string? profileNameOrFile, string? selectionsDirectory = null)
        {
            // Invalid names throw from the path resolver. A missing file returns false, and true
            // is returned only after File.Delete runs.
            var full = ResolveSafeSelectionProfilePath(profileNameOrFile, selectionsDirectory);
            if (!File.Exists(full)) return false;
            File.Delete(full);
            return true;
        }

        /// <summary>
        /// Dry-run önizleme için tüm değişiklik dökümü üretir.
        /// </summary>
        public static Dictionary<string, object> BuildDryRunPreviewSummary(
            VisibilityOperationPlan plan,
            int selectedCategoryCount,
            IDictionary<string, string>? targetNamesByUid = null,
            IDictionary<string, string>? targetKindsByUid = null,
            IDictionary<string, string>? categoryNamesById = null,
            string lang = "tr")
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            // Only "en", in any case and trimmed, selects English labels. Every other value, null
            // included, gives Turkish.
            var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            // Every change in a plan from PrepareInMemoryPlan has After equal to DesiredHidden, so
            // one of these two counts is always zero for such a plan.
            var willHide = plan.Changes.Count(c => !c.Before && c.After);
            var willUnhide = plan.Changes.Count(c => c.Before && !c.After);
            var templateLocked = Math.Max(0, plan.TemplateLocked);
            // Takes the template-locked pairs out of Unsupported, since PrepareInMemoryPlan counts
            // them in both, and clamps the result at zero. Unsupported 5 and TemplateLocked 2 give
            // 3.
            var unsupported = Math.Max(0, plan.Unsupported - templateLocked);

            var previewRows = new List<Dictionary<string, object>>();
            // Only the first 100 changes become preview rows, while the counts still cover every
            // change. Rows follow plan order: targets as given, categories sorted ordinally.
            foreach (var snap in plan.Changes.Take(100))
            {
                string? uname;
                // A missing or empty display name falls back to the raw unique ID. A missing kind
                // falls back to the snapshot's IsTemplate flag.
                var tname = targetNamesByUid != null && targetNamesByUid.TryGetValue(snap.TargetUniqueId, out uname) && !string.IsNullOrEmpty(uname) ? uname : snap.TargetUniqueId;
                string? ukind;
                var tkind = targetKindsByUid != null && targetKindsByUid.TryGetValue(snap.TargetUniqueId, out ukind) && !string.IsNullOrEmpty(ukind) ? ukind : (snap.Template.IsTemplate ? "View Template" : "View");
                string? uCatName;
                var cname = categoryNamesById != null && categoryNamesById.TryGetValue(snap.CategoryId, out uCatName) && !string.IsNullOrEmpty(uCatName) ? uCatName : snap.CategoryId;
                var before = snap.Before ? (isEn ? "Hidden" : "Gizli") : (isEn ? "Visible" : "Görünür");
                var after = snap.After ? (isEn ? "Hidden" : "Gizli") : (isEn ? "Visible" : "Görünür");
                // The status follows After alone: a hidden result is labelled as a hide and a
                // visible result as an unhide.
                var status = snap.After ? (isEn ? "WILL_HIDE" : "GİZLENECEK") : (isEn ? "WILL_UNHIDE" : "GÖSTERİLECEK");
                previewRows.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["target_uid"] = snap.TargetUniqueId,
                    ["target_name"] = tname,
                    ["target_kind"] = tkind,
                    ["category_id"] = snap.CategoryId,
                    ["category_name"] = cname,
                    ["before_state"] = before,
                    ["after_state"] = after,
                    ["status"] = status,
                });
            }

            var action = plan.DesiredHidden ? (isEn ? "Hide Categories" : "Kategorileri Gizle") : (isEn ? "Unhide Categories" : "Kategorileri Göster");
            // Counts are clamped at zero. total_unsupported_count keeps the raw Unsupported value,
            // template-locked pairs included, next to the split counts.
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["desired_hidden"] = plan.DesiredHidden,
                ["action_label"] = action,
                ["category_count"] = Math.Max(0, selectedCategoryCount),
                ["target_count"] = Math.Max(0, plan.TargetCount),
                ["will_change_count"] = plan.Changes.Count,
                ["will_hide_count"] = willHide,
                ["will_unhide_count"] = willUnhide,
                ["already_set_count"] = Math.Max(0, plan.Unchanged),
                ["template_locked_count"] = templateLocked,
                ["unsupported_count"] = unsupported,
                ["total_unsupported_count"] = Math.Max(0, plan.Unsupported),
                ["preview_rows"] = previewRows,
            };
        }

        /// <summary>
        /// V/G Matrix scope preview (Categories x Targets combo).
        /// </summary>
        public static string RenderCategoryVisibilityMatrixGaugeSvg(int categoryCount, int targetCount, string lang = "tr")
        {
            var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            var cats = Math.Max(0, categoryCount);
            var tgts = Math.Max(0, targetCount);
            var combos = cats * tgts;
            // The bar is 18 px per category, clamped to at most 296, the width of the background
            // track in the markup. With no categories it is 24. Five categories give 90, twenty
            // give 360, which clamps to 296. The target count affects only the title.
            int fillWidth = cats > 0 ? Math.Max(6, Math.Min(296, cats * 18)) : 24;
            var titleText = isEn
                ? string.Format(CultureInfo.InvariantCulture, "V/G MATRIX SCOPE ({0} CATEGORIES x {1} TARGETS = {2} CELLS)", cats, tgts, combos)
                : string.Format(CultureInfo.InvariantCulture, "V/G MATRİS KAPSAMI ({0} KATEGORİ x {1} HEDEF = {2} KOMBİNASYON)", cats, tgts, combos);
            // The title is escaped once and used both in aria-label and in the visible text. The
            // fill width is formatted with the invariant culture so the markup gets a plain
            // integer.
            return string.Format(
                CultureInfo.InvariantCulture,
                "<svg class='rc-gauge-svg' viewBox='0 0 320 52' width='100%' height='52' role='img' aria-label='{0}' xmlns='http://www.w3.org/2000/svg' style='background:var(--rc-alt,#F8FAFC);border:1px solid var(--rc-line,#CBD5E1);border-radius:8px;display:block;margin-top:6px;'><text x='12' y='16' font-family='Segoe UI,sans-serif' font-size='8.5' font-weight='800' fill='#1763AB'>{0}</text><rect x='12' y='24' width='296' height='14' rx='4' fill='#E2E8F0'/><rect x='12' y='24' width='{1}' height='14' rx='4' fill='#1D4ED8'/></svg>",
                PyText.HtmlEscape(titleText, true),
                fillWidth);
        }

        private static string SafeScriptJson(object? value)
        {
            return Json.Serialize(value).Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("&", "\\u0026").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
        }

        /// <summary>
        /// A null dictionary, missing key or null value returns the fallback, and so does any
        /// failure inside Convert.ToInt32. A double 2.5 is rounded to even, giving 2, and the text
        /// "12" converts to 12.
        /// </summary>
        private static int ReadDictInt(IDictionary<string, object>? dict, string key, int fallback = 0)
        {
            object value;
            if (dict == null || !dict.TryGetValue(key, out value) || value == null)
            {
                return fallback;
            }
            try
            {
                return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Only a missing key or a null value gives the fallback. An empty string that is present
        /// is returned as-is, so callers may get "" instead of their default.
        /// </summary>
        private static string ReadDictStr(IDictionary<string, object>? dict, string key, string fallback = "")
        {
            object value;
            if (dict == null || !dict.TryGetValue(key, out value) || value == null)
            {
                return fallback;
            }
            return TurkishText.ToUnicode(value);
        }

        /// <summary>
        /// Null becomes empty before escaping. HtmlEscapeU below makes exactly the same call.
        /// </summary>
        internal static string HtmlEscapeSafe(string s)
        {
            return PyText.HtmlEscape(s ?? string.Empty, true);
        }

        internal static string HtmlEscapeU(string s)
        {
            return PyText.HtmlEscape(s ?? string.Empty, true);
        }

        /// <summary>
        /// Revit chrome-less pencere için Studio Command Deck HTML + Dry Run Preview kartı + Undo/Redo göstergeleri.
        /// </summary>
        public static string BuildStudioCommandDeckHtml(
            IDictionary<string, object>? lockInfo = null,
            IEnumerable<string>? savedProfiles = null,
            IDictionary<string, object>? settings = null,
            string lang = "tr",
            IDictionary<string, object>? uiState = null,
            IDictionary<string, object>? kpiStats = null,
            IDictionary<string, object>? dryRunPreview = null)
        {
            // T returns the English or the Turkish text by the same "en" test as the summary
            // builder. langLiteral hands that same choice to the client script.
            var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            string T(string tr, string en) => isEn ? en : tr;
            var langLiteral = isEn ? "en" : "tr";

            // Kayıtlı profiller dropdown
            var profilesList = (savedProfiles ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            var profileOptions = new StringBuilder();
            // An empty profile list gives a single placeholder option with an empty value, so a
            // profile action sent without a choice carries an empty name.
            if (profilesList.Count == 0)
            {
                profileOptions.Append($"<option value=''>{PyText.HtmlEscape(T("Kayıtlı JSON profili yok", "No saved JSON profiles"))}</option>");
            }
            else
            {
                foreach (var prof in profilesList)
                {
                    // Each name is escaped once and used both as the option value and as its text.
                    var esc = PyText.HtmlEscape(prof, true);
                    profileOptions.Append($"<option value='{esc}'>{esc}</option>");
                }
            }

            // Locked only when is_locked holds a real bool true. A string such as "true" leaves
            // the deck unlocked.
            var isLocked = lockInfo != null && lockInfo.TryGetValue("is_locked", out var lockedVal) && lockedVal is bool lb && lb;
            // "View Template" is the default only when lockInfo exists but lacks the key. With no
            // lockInfo at all, the name is empty.
            var tmplName = lockInfo != null ? ReadDictStr(lockInfo, "template_name", "View Template") : string.Empty;
            var activeViewName = lockInfo != null ? ReadDictStr(lockInfo, "active_view_name", "-") : "-";

            var totalCats = ReadDictInt(kpiStats, "total_categories", 0);
            var hiddenCats = ReadDictInt(kpiStats, "hidden_categories", 0);
            var totalTargets = ReadDictInt(kpiStats, "total_targets", 0);
            var templateTargets = ReadDictInt(kpiStats, "template_targets", 0);
            // Unless the caller supplies the view count, it is derived: 10 targets with 3
            // templates give 7 views, never below zero.
            var viewTargets = ReadDictInt(kpiStats, "view_targets", Math.Max(0, totalTargets - templateTargets));
            var undoCount = ReadDictInt(kpiStats, "undo_count", 0);
            var redoCount = ReadDictInt(kpiStats, "redo_count", 0);

            // Style Overrides
            var styleBlock = "<style id='rc-studio-theme'>:root{--rc-bg:#F4F7FB;--rc-card:#FFFFFF;--rc-alt:#F8FAFC;--rc-ink:#0F172A;--rc-muted:#475569;--rc-line:#D6E0EB;--rc-brand:#1D4ED8;--rc-brand-soft:#EFF6FF;--rc-warn-bg:#FEF3C7;--rc-warn-bd:#F59E0B;--rc-warn-ink:#92400E;--rc-good-bg:#DCFCE7;--rc-good-ink:#166534;--rc-bad-bg:#FEE2E2;--rc-bad-ink:#991B1B;}html.prm-dark,html[data-theme='dark']{--rc-bg:#0B111E;--rc-card:#111927;--rc-alt:#172235;--rc-ink:#F8FAFC;--rc-muted:#CBD5E1;--rc-line:#263449;--rc-brand:#60A5FA;--rc-brand-soft:#1E293B;--rc-warn-bg:rgba(245,158,11,0.18);--rc-warn-bd:#F59E0B;--rc-warn-ink:#FCD34D;--rc-good-bg:rgba(16,185,129,0.2);--rc-good-ink:#6EE7B7;--rc-bad-bg:rgba(239,68,68,0.2);--rc-bad-ink:#FCA5A5;}.rc-hero{display:flex;align-items:center;justify-content:space-between;gap:14px;flex-wrap:wrap;background:linear-gradient(135deg,#0F172A 0%,#1E3A8A 62%,#1D4ED8 100%);color:#F8FAFC;padding:14px 18px;border-radius:12px;margin-bottom:12px;}.rc-hero-title{font-size:16px;font-weight:800;margin:0 0 3px 0;color:#FFFFFF;}.rc-hero-sub{font-size:12px;margin:0;color:#CBD5E1;}.rc-hero-pills{display:flex;gap:6px;flex-wrap:wrap;align-items:center;}.rc-pill{display:inline-flex;align-items:center;gap:5px;padding:4px 10px;border-radius:999px;font-size:11px;font-weight:700;background:rgba(255,255,255,0.14);color:#F8FAFC;border:1px solid rgba(255,255,255,0.22);}.rc-pill.is-warn{background:rgba(245,158,11,0.28);border-color:#F59E0B;color:#FEF3C7;}.rc-pill.is-good{background:rgba(16,185,129,0.24);border-color:#10B981;color:#D1FAE5;}.rc-kpi-grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(145px,1fr));gap:10px;margin-bottom:12px;}.rc-kpi{background:var(--rc-card);border:1px solid var(--rc-line);border-top:3px solid var(--rc-brand);border-radius:9px;padding:10px 12px;color:var(--rc-ink);}.rc-kpi.is-warn{border-top-color:#D97706;}.rc-kpi.is-good{border-top-color:#059669;}.rc-kpi-lbl{font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:0.35px;color:var(--rc-muted);}.rc-kpi-val{font-size:18px;font-weight:800;margin-top:2px;color:var(--rc-ink);}.rc-kpi-sub{font-size:11px;color:var(--rc-muted);margin-top:2px;}.rc-lock-banner{display:flex;align-items:center;justify-content:space-between;gap:10px;flex-wrap:wrap;padding:9px 12px;border-radius:8px;background:var(--rc-warn-bg);border:1px solid var(--rc-warn-bd);color:var(--rc-warn-ink);font-size:12px;margin-bottom:10px;}.rc-studio-tabs{display:flex;gap:6px;flex-wrap:wrap;border-bottom:1px solid var(--rc-line);padding-bottom:8px;margin-bottom:10px;}.rc-studio-tab-btn{background:var(--rc-alt);color:var(--rc-ink);border:1px solid var(--rc-line);border-radius:8px;padding:7px 13px;font-size:12px;font-weight:700;cursor:pointer;display:inline-flex;align-items:center;gap:6px;}.rc-studio-tab-btn.is-active{background:var(--rc-brand);color:#FFFFFF;border-color:var(--rc-brand);}html.prm-dark .rc-studio-tab-btn.is-active,html[data-theme='dark'] .rc-studio-tab-btn.is-active{color:#0B111E;}.rc-studio-pane{display:block;}.rc-studio-pane.is-hidden{display:none;}.rc-filter-row{display:flex;gap:8px;flex-wrap:wrap;align-items:center;margin:8px 0;}.rc-filter-row input[type='search'],.rc-filter-row input[type='text']{background:var(--rc-card);color:var(--rc-ink);border:1px solid var(--rc-line);border-radius:6px;padding:6px 9px;font-size:12px;min-width:190px;}.rc-filter-row label{display:inline-flex;align-items:center;gap:5px;font-size:12px;color:var(--rc-ink);}.rc-dryrun-card{background:var(--rc-alt);border:1px solid var(--rc-line);border-radius:9px;padding:12px;margin-bottom:10px;color:var(--rc-ink);}.rc-dryrun-pills{display:flex;gap:8px;flex-wrap:wrap;margin:8px 0;}.rc-badge{display:inline-flex;align-items:center;padding:3px 8px;border-radius:999px;font-size:11px;font-weight:700;background:var(--rc-brand-soft);color:var(--rc-brand);}.rc-badge.good{background:var(--rc-good-bg);color:var(--rc-good-ink);}.rc-badge.warn{background:var(--rc-warn-bg);color:var(--rc-warn-ink);}.rc-badge.bad{background:var(--rc-bad-bg);color:var(--rc-bad-ink);}.rc-dryrun-tbl{width:100%;border-collapse:collapse;font-size:11.5px;margin-top:8px;background:var(--rc-card);color:var(--rc-ink);}.rc-dryrun-tbl th{text-align:left;padding:6px 8px;background:var(--rc-alt);border-bottom:1px solid var(--rc-line);font-size:10.5px;text-transform:uppercase;color:var(--rc-muted);}.rc-dryrun-tbl td{padding:6px 8px;border-bottom:1px solid var(--rc-line);}.rc-pager{display:none;align-items:center;justify-content:space-between;gap:10px;padding:8px 12px;margin:8px 0;background:var(--rc-alt);border:1px solid var(--rc-line);border-radius:8px;font-size:12px;color:var(--rc-ink);}.rc-open-view-btn{background:var(--rc-brand-soft);color:var(--rc-brand);border:1px solid var(--rc-line);border-radius:5px;padding:3px 8px;font-size:11px;font-weight:600;cursor:pointer;}html.prm-dark .prm-rc-gauge-card,html[data-theme='dark'] .prm-rc-gauge-card{background:var(--rc-card)!important;border-color:var(--rc-line)!important;color:var(--rc-ink)!important;}</style>";

            // The icon goes in unescaped. The label is joined to the template name before
            // escaping, so the name is escaped as well.
            var pillLock = isLocked
                ? $"<span class='rc-pill is-warn'>{SvgWarn} {PyText.HtmlEscape(T("Şablon Kilitli: ", "Template Locked: ") + tmplName)}</span>"
                : $"<span class='rc-pill is-good'>{SvgCheck} {PyText.HtmlEscape(T("Şablon Kilidi Yok", "No Template Lock"))}</span>";

            // The undo and redo counts are plain integers written in unescaped, while every text
            // that comes from input is escaped.
            var heroBlock = $"<div class='rc-hero'><div><div class='rc-hero-title'>{PyText.HtmlEscape(T("V/G Kategori Görünürlük Stüdyosu", "V/G Category Visibility Studio"))}</div><div class='rc-hero-sub'>{PyText.HtmlEscape(T("Aktif Görünüm: ", "Active View: ") + activeViewName)} &bull; Model &bull; Annotation &bull; Analytical &bull; Imports (DWG)</div></div><div class='rc-hero-pills'>{pillLock}<span class='rc-pill' id='rcHistoryPill'>Undo: {undoCount} / Redo: {redoCount}</span></div></div>";

            // The client script overwrites the two value elements with ids rcKpiTotalCats and
            // rcKpiHiddenCats when they show 0 and the category table has rows to count.
            var kpiBlock = "<div class='rc-kpi-grid'>"
                + $"<div class='rc-kpi'><div class='rc-kpi-lbl'>{PyText.HtmlEscape(T("Toplam Kategori", "Total Categories"))}</div><div class='rc-kpi-val' id='rcKpiTotalCats'>{totalCats}</div><div class='rc-kpi-sub'>{PyText.HtmlEscape(T("4 V/G Grubu", "4 V/G Groups"))}</div></div>"
                + $"<div class='rc-kpi {(hiddenCats > 0 ? "is-warn" : "is-good")}'><div class='rc-kpi-lbl'>{PyText.HtmlEscape(T("Gizli Kategori", "Hidden Categories"))}</div><div class='rc-kpi-val' id='rcKpiHiddenCats'>{hiddenCats}</div><div class='rc-kpi-sub'>{PyText.HtmlEscape(T("Aktif Görünüm", "In Active View"))}</div></div>"
                + $"<div class='rc-kpi'><div class='rc-kpi-lbl'>{PyText.HtmlEscape(T("Hedef Görünüm / Şablon", "Target Views / Templates"))}</div><div class='rc-kpi-val'>{totalTargets}</div><div class='rc-kpi-sub'>{templateTargets} {PyText.HtmlEscape(T("şablon", "templates"))} / {viewTargets} {PyText.HtmlEscape(T("görünüm", "views"))}</div></div>"
                + $"<div class='rc-kpi {(isLocked ? "is-warn" : "is-good")}'><div class='rc-kpi-lbl'>{PyText.HtmlEscape(T("Şablon Kilidi", "Template Lock"))}</div><div class='rc-kpi-val'>{PyText.HtmlEscape(isLocked ? T("Kilitli", "Locked") : T("Serbest", "Unlocked"))}</div><div class='rc-kpi-sub'>{PyText.HtmlEscape(isLocked ? tmplName : T("Doğrudan V/G", "Direct V/G"))}</div></div>"
                + $"<div class='rc-kpi'><div class='rc-kpi-lbl'>{PyText.HtmlEscape(T("Undo / Redo Derinliği", "Undo / Redo Depth"))}</div><div class='rc-kpi-val'>{undoCount} / {redoCount}</div><div class='rc-kpi-sub'>{PyText.HtmlEscape(T("Oturum Geçmişi", "Session History"))}</div></div>"
                + "</div>";

            var lockWarn = string.Empty;
            // The banner appears only when locked. English gets a fixed message built from the
            // view and template names. Turkish uses warning_tr when it is non-empty and otherwise
            // builds its own message. Its button dispatches "target_active_template".
            if (isLocked && lockInfo != null)
            {
                var warnOrig = ReadDictStr(lockInfo, "warning_tr");
                var finalWarn = isEn
                    ? $"Active view '{activeViewName}' V/G Overrides are locked by View Template '{tmplName}'. Target the template or choose 'Active View + Template'."
                    : (string.IsNullOrEmpty(warnOrig) ? $"Aktif görünüm '{activeViewName}', '{tmplName}' şablonu tarafından kilitli." : warnOrig);
                lockWarn = $"<div class='prm-rc-lock-banner rc-lock-banner'><span style='display:flex;align-items:center;gap:6px;'>{SvgWarn} <strong>{PyText.HtmlEscape(T("Şablon Kilidi", "Template Lock"))} ({PyText.HtmlEscape(tmplName)}):</strong> {PyText.HtmlEscape(finalWarn)}</span><button type='button' class='prm-btn' onclick=\"return window.__rcDispatch('target_active_template')\">{PyText.HtmlEscape(T("Şablonu Hedefle", "Target Template"))}</button></div>";
            }

            // The categories tab starts active, matching the only pane rendered without is-hidden.
            // updateCount replaces the zero counter text once the script runs.
            var tabsBlock = $"<div class='rc-studio-tabs' role='tablist'>{$"<button type='button' class='rc-studio-tab-btn is-active' data-rc-studio-tab='categories' onclick=\"return window.__rcSwitchStudioTab('categories')\">{SvgHide} {PyText.HtmlEscape(T("1. Kategoriler & Kapsam", "1. Categories & Scope"))}</button><button type='button' class='rc-studio-tab-btn' data-rc-studio-tab='presets' onclick=\"return window.__rcSwitchStudioTab('presets')\">{SvgBolt} {PyText.HtmlEscape(T("2. Preset & Profiller", "2. Presets & Profiles"))}</button><button type='button' class='rc-studio-tab-btn' data-rc-studio-tab='preview' onclick=\"return window.__rcSwitchStudioTab('preview')\">{SvgReport} {PyText.HtmlEscape(T("3. Önizleme, Geçmiş & Rapor", "3. Preview, History & Export"))}</button>"}<span id='rcSelCounter' style='align-self:center;font-size:12px;color:var(--rc-muted);margin-left:auto;'>0 {PyText.HtmlEscape(T("kategori", "categories"))} | 0 {PyText.HtmlEscape(T("hedef seçili", "targets selected"))}</span></div>";

            // The hidden input rcCategoryTab holds the current tab key that __rcFilterTables
            // reads. Changing the visibility mode select calls __rcSyncCmdBar, so the command bar
            // label follows the chosen action.
            var panelCategories = $@"<div class='rc-studio-pane' data-rc-studio-pane='categories'><div class='prm-deck-box prm-deck-span-2'><div class='prm-deck-label'>{PyText.HtmlEscape(T("Kategori Grupları (5 Sekme) & Hedef Kapsam (5 Kapsam)", "Category Groups (5 Tabs) & Target Scope (5 Scopes)"))}</div><div class='rc-tab-bar' style='display:flex;gap:6px;flex-wrap:wrap;margin-bottom:8px;'><input type='hidden' id='rcCategoryTab' data-prm-key='category_tab' value='all'/><button type='button' class='prm-btn rc-tab-btn prm-btn-primary' data-rc-tab='all' onclick=""return window.__rcSetCategoryTab('all')"">{PyText.HtmlEscape(T("Tümü (All)", "All"))}</button><button type='button' class='prm-btn rc-tab-btn' data-rc-tab='model' onclick=""return window.__rcSetCategoryTab('model')"">Model</button><button type='button' class='prm-btn rc-tab-btn' data-rc-tab='annotation' onclick=""return window.__rcSetCategoryTab('annotation')"">Annotation</button><button type='button' class='prm-btn rc-tab-btn' data-rc-tab='analytical' onclick=""return window.__rcSetCategoryTab('analytical')"">Analytical</button><button type='button' class='prm-btn rc-tab-btn' data-rc-tab='imports' onclick=""return window.__rcSetCategoryTab('imports')"">Imports (DWG)</button></div><div class='rc-filter-row'><input type='search' id='rcCatSearch' placeholder='{PyText.HtmlEscape(T("Kategori veya alt kategori ara...", "Search categories or subcategories..."))}' oninput='window.__rcFilterTables()'/><label><input type='checkbox' id='rcHiddenOnly' onchange='window.__rcFilterTables()'/> {PyText.HtmlEscape(T("Yalnız Gizli Olanlar", "Hidden Only"))}</label><input type='search' id='rcTgtSearch' placeholder='{PyText.HtmlEscape(T("Hedef görünüm / şablon ara...", "Search target views / templates..."))}' oninput='window.__rcFilterTables()'/><button type='button' class='prm-btn' onclick=""return window.__rcSelectVisibleCategories(true)"">{PyText.HtmlEscape(T("Görünenleri Seç", "Select Visible"))}</button><button type='button' class='prm-btn' onclick=""return window.__rcSelectVisibleCategories(false)"">{PyText.HtmlEscape(T("Seçimi Temizle", "Clear Selection"))}</button></div><div class='prm-deck-row'><label class='prm-field'>{PyText.HtmlEscape(T("Hedef Kapsam (Target Scope)", "Target Scope"))}<select id='rcTargetScope' data-prm-key='target_scope'><option value='active_view' selected>{PyText.HtmlEscape(T("Sadece Aktif Görünüm", "Active View Only"))}</option><option value='active_and_template'>{PyText.HtmlEscape(T("Aktif Görünüm + Bağlı Şablon", "Active View + Assigned Template"))}</option><option value='selected_targets'>{PyText.HtmlEscape(T("Tablodan İşaretlenen Görünüm & Şablonlar", "Checked Views & Templates in Table"))}</option><option value='all_templates'>{PyText.HtmlEscape(T("Tüm View Template'ler", "All View Templates"))}</option><option value='all_views'>{PyText.HtmlEscape(T("Tüm Proje Görünümleri", "All Project Views"))}</option></select></label><label class='prm-field'>{PyText.HtmlEscape(T("Görünürlük İşlemi", "Visibility Action"))}<select id='rcVisMode' data-prm-key='visibility_mode' onchange='window.__rcSyncCmdBar()'><option value='hide' selected>{PyText.HtmlEscape(T("Seçili Kategorileri Gizle (Hide)", "Hide Selected Categories"))}</option><option value='unhide'>{PyText.HtmlEscape(T("Seçili Kategorileri Göster (Unhide)", "Unhide Selected Categories"))}</option><option value='reset'>{PyText.HtmlEscape(T("Gizli / Kritik Kategorileri Sıfırla (Reset)", "Reset Hidden Categories"))}</option></select></label></div><div class='prm-deck-row' style='margin-top:8px;'><button type='button' class='prm-btn' onclick=""return window.__rcDispatch('studio_preview')"">{SvgSearch} {PyText.HtmlEscape(T("Dry-Run Önizleme", "Dry-Run Preview"))}</button><button type='button' class='prm-btn prm-btn-primary' id='rcPrimaryActionBtn' onclick=""return window.__rcDispatch('studio_hide_categories')"">{SvgHide} {PyText.HtmlEscape(T("Seçili Kategorileri Gizle", "Hide Selected Categories"))}</button><button type='button' class='prm-btn' onclick=""return window.__rcDispatch('studio_unhide_categories')"">{SvgEye} {PyText.HtmlEscape(T("Seçili Kategorileri Göster", "Unhide Selected Categories"))}</button><button type='button' class='prm-btn' onclick=""return window.__rcDispatch('studio_reset_categories')"">{SvgReset} {PyText.HtmlEscape(T("Sıfırla (Reset)", "Reset Hidden"))}</button></div></div></div>";

            // The preset option values are alias IDs plus "clutter_clean", all of which
            // ResolveRoleVgPreset accepts. The profile options built above go into the
            // saved-profile select.
            var panelPresets = $@"<div class='rc-studio-pane is-hidden' data-rc-studio-pane='presets'><div class='prm-deck-box'><div class='prm-deck-label'>{PyText.HtmlEscape(T("Disiplin Bazlı V/G Presetleri & Hızlı Anahtarlar", "Discipline V/G Presets & Quick Toggles"))}</div><div class='prm-deck-row'><label class='prm-field'>{PyText.HtmlEscape(T("Disiplin Preseti", "Discipline Preset"))}<select id='rcRolePreset' data-prm-key='preset'><option value='clutter_clean' selected>{PyText.HtmlEscape(T("Mobilya, Peyzaj, Tefriş & Site Temizliği", "Clutter Clean (Furniture, Planting & Site)"))}</option><option value='arch_permit'>{PyText.HtmlEscape(T("Mimari Ruhsat & Baskı (Referans/Kütle/Oda Ayrım)", "Architectural Permit & Print Cleanup"))}</option><option value='str_analysis'>{PyText.HtmlEscape(T("Statik Kalıp Planı (Mimari Tefriş & Mahal Gizle)", "Structural Formwork Plan"))}</option><option value='mep_clash'>{PyText.HtmlEscape(T("MEP Koordinasyon (Tefriş & Topoğrafya Gizle)", "MEP Coordination View"))}</option><option value='fire_egress'>{PyText.HtmlEscape(T("Yangın Tahliye Şeması (Ölçü/Aks/Kesit Gizle)", "Fire Egress & Life Safety Plan"))}</option></select></label><button type='button' class='prm-btn prm-btn-primary' style='align-self:flex-end;' onclick=""return window.__rcDispatch('studio_apply_preset')"">{SvgBolt} {PyText.HtmlEscape(T("Hazır Preset Uygula", "Apply Discipline Preset"))}</button></div><div class='prm-deck-checks' style='margin-top:8px;'><label><input type='checkbox' data-prm-key='preset_imports'/> {PyText.HtmlEscape(T("CAD İthalatları (Imports)", "CAD Imports"))}</label><label><input type='checkbox' data-prm-key='preset_analytical'/> {PyText.HtmlEscape(T("Analitik Kategoriler", "Analytical Categories"))}</label><label><input type='checkbox' data-prm-key='preset_mep'/> {PyText.HtmlEscape(T("MEP Kategorileri", "MEP Categories"))}</label><label><input type='checkbox' data-prm-key='preset_furniture'/> {PyText.HtmlEscape(T("Tefriş & Mobilya", "Furniture & Clutter"))}</label></div></div><div class='prm-deck-box' style='margin-top:10px;'><div class='prm-deck-label'>{PyText.HtmlEscape(T("JSON Seçim Profilleri (.json)", "JSON Selection Profiles (.json)"))}</div><div class='prm-deck-row'><label class='prm-field'>{PyText.HtmlEscape(T("Yeni Profil Adı", "New Profile Name"))}<input type='text' id='rcProfileName' data-prm-key='profile_name' value='studio_vg_profile'/></label><label class='prm-field'>{PyText.HtmlEscape(T("Kayıtlı Profiller", "Saved Profiles"))}<select id='rcSelectedProfile' data-prm-key='selected_profile'>{profileOptions}</select></label></div><div class='prm-deck-row' style='margin-top:8px;'><button type='button' class='prm-btn' onclick=""return window.__rcDispatch('studio_save_profile')"">{SvgSave} {PyText.HtmlEscape(T("Profili Kaydet", "Save Profile"))}</button><button type='button' class='prm-btn' onclick=""return window.__rcDispatch('studio_load_profile')"">{SvgFolder} {PyText.HtmlEscape(T("Profil Yükle & Uygula", "Load & Apply Profile"))}</button><button type='button' class='prm-btn' onclick=""return window.__rcDispatch('studio_delete_profile')"">{SvgTrash} {PyText.HtmlEscape(T("Profili Sil", "Delete Profile"))}</button></div></div></div>";

            var dryRunFragment = BuildDryRunPreviewHtmlFragment(dryRunPreview, isEn);
            // The undo and redo buttons get the disabled attribute when their count is zero,
            // matching the disabled flags in the script's command bar settings.
            var panelPreview = $"<div class='rc-studio-pane is-hidden' data-rc-studio-pane='preview'>{dryRunFragment}<div class='prm-deck-box'><div class='prm-deck-label'>{PyText.HtmlEscape(T("Oturum Geçmişi (Undo/Redo) & Rapor Dışa Aktarımı", "Session History (Undo/Redo) & Report Export"))}</div><div class='prm-deck-row'>{$"<button type='button' class='prm-btn' id='rcUndoBtn' {(undoCount == 0 ? "disabled " : string.Empty)}onclick=\"return window.__rcDispatch('studio_undo')\">{SvgUndo} {PyText.HtmlEscape(T("Geri Al (Undo)", "Undo"))} ({undoCount})</button>"}{$"<button type='button' class='prm-btn' id='rcRedoBtn' {(redoCount == 0 ? "disabled " : string.Empty)}onclick=\"return window.__rcDispatch('studio_redo')\">{SvgRedo} {PyText.HtmlEscape(T("Yinele (Redo)", "Redo"))} ({redoCount})</button>"}<button type='button' class='prm-btn' onclick=\"return window.__rcDispatch('audit')\">{SvgSearch} {PyText.HtmlEscape(T("Envanteri Yenile", "Refresh Audit"))}</button><button type='button' class='prm-btn prm-btn-primary' onclick=\"return window.__rcDispatch('export_html_report')\">{SvgReport} {PyText.HtmlEscape(T("Yazdırılabilir HTML Rapor", "Printable HTML Report"))}</button><button type='button' class='prm-btn' onclick=\"return window.__rcDispatch('export_xlsx')\">{SvgDownload} XLSX</button><button type='button' class='prm-btn' onclick=\"return window.__rcDispatch('export_csv')\">{SvgDownload} CSV</button></div></div></div>";

            // The markup order is styles, hero, KPI grid, optional lock banner, then the tabs and
            // three panes in a wrapper, followed by a status line and a preview box hidden from
            // the start.
            var fullBody = styleBlock
                + heroBlock
                + kpiBlock
                + lockWarn
                + "<div class='prm-deck-span-2'>"
                + tabsBlock
                + panelCategories
                + panelPresets
                + panelPreview
                + $"<div id='prmDeckStatus' class='prm-deck-status' style='margin-top:8px;font-size:12px;color:var(--rc-muted);'>{PyText.HtmlEscape(T("Hazır — Tablodan kategori işaretleyin, Dry-Run önizlemesi alın veya disiplin preseti uygulayın.", "Ready — Select categories in the matrix, run a Dry-Run preview, or apply a discipline preset."))}</div>"
                + "<div id='prmLivePreviewBox' style='display:none;margin-top:6px;padding:8px 10px;border-radius:6px;background:var(--rc-alt);border:1px solid var(--rc-line);color:var(--rc-ink);font-size:12px;'></div>"
                + "</div>";

            // The tool key "remove_categories" is the same key the client script sends with its
            // actions.
            var cardBlock = ThemeShell.BuildDeckCardWrapper(
                "remove_categories",
                T("CANLI V/G KATEGORİ YÖNETİCİSİ — 5 SEKME / 5 KAPSAM / DRY-RUN / UNDO", "LIVE V/G CATEGORY MANAGER — 5 TABS / 5 SCOPES / DRY-RUN / UNDO"),
                T("View.SetCategoryHidden · Model · Annotation · Analytical · Imports (DWG) · Geri Al / Yinele", "View.SetCategoryHidden · Model · Annotation · Analytical · Imports (DWG) · Undo / Redo"),
                fullBody,
                string.Empty
            );

            // JS scripts (language-aware)
            var scriptBlock = "<script>" + BuildClientInteractionScript(langLiteral, uiState, undoCount, redoCount) + "</script>";
            // The control-state script is added only when settings are given. Both scripts follow
            // the card markup, so its elements are already in the page when the scripts run.
            var stateScript = settings != null ? "<script>" + ThemeShell.BuildControlStateScript(settings) + "</script>" : string.Empty;
            return cardBlock + scriptBlock + stateScript;
        }

        /// <summary>
        /// Dry-run sonucu HTML fragmanı.
        /// </summary>
        private static string BuildDryRunPreviewHtmlFragment(IDictionary<string, object>? dryRunPreview, bool isEn)
        {
            string T(string tr, string en) => isEn ? en : tr;

            // With no preview data, the card shows only an explanation and a button that
            // dispatches "studio_preview".
            if (dryRunPreview == null)
            {
                return "<div class='rc-dryrun-card' id='rcDryRunBox'>"
                     + "<div style='font-weight:700;margin-bottom:6px;'>" + HtmlEscapeU(T("Dry-Run Önizleme (Model Değiştirilmeden Simülasyon)", "Dry-Run Preview (Zero-Mutation Simulation)")) + "</div>"
                     + "<div style='font-size:12px;color:var(--rc-muted);margin-bottom:8px;'>" + HtmlEscapeU(T("Seçili kategori ve hedefler için etkilenecek tüm V/G değişikliklerini, şablon kilitlerini ve değişmeyen kayıtları önceden inceleyin.", "Inspect exact V/G visibility changes, template locks, and unchanged entries before modifying any views.")) + "</div>"
                     + $"<button type='button' class='prm-btn prm-btn-primary' onclick=\"return window.__rcDispatch('studio_preview')\">{SvgSearch} {HtmlEscapeU(T("Dry-Run Simülasyonu Çalıştır", "Run Dry-Run Simulation"))}</button>"
                     + "</div>";
            }

            // These keys are the ones BuildDryRunPreviewSummary writes. A missing or unconvertible
            // value shows as 0.
            var catCount = ReadDictInt(dryRunPreview, "category_count", 0);
            var tgtCount = ReadDictInt(dryRunPreview, "target_count", 0);
            var willChange = ReadDictInt(dryRunPreview, "will_change_count", 0);
            var willHide = ReadDictInt(dryRunPreview, "will_hide_count", 0);
            var willUnhide = ReadDictInt(dryRunPreview, "will_unhide_count", 0);
            var alreadySet = ReadDictInt(dryRunPreview, "already_set_count", 0);
            var templateLocked = ReadDictInt(dryRunPreview, "template_locked_count", 0);
            var unsupported = ReadDictInt(dryRunPreview, "unsupported_count", 0);
            var actionLabel = ReadDictStr(dryRunPreview, "action_label", T("V/G Güncelleme", "V/G Update"));

            var sb = new StringBuilder();
            sb.Append("<div class='rc-dryrun-card' id='rcDryRunBox'>")
              .Append("<div style='display:flex;align-items:center;justify-content:space-between;gap:8px;flex-wrap:wrap;'>")
              .Append($"<strong>{HtmlEscapeU(T("Dry-Run Sonucu: ", "Dry-Run Result: ") + actionLabel)} ({catCount} {HtmlEscapeU(T("kategori", "categories"))} x {tgtCount} {HtmlEscapeU(T("hedef", "targets"))})</strong>");

            // The confirm button appears only when at least one change is planned, so a preview
            // where nothing would change offers no apply action.
            if (willChange > 0)
            {
                sb.Append($"<button type='button' class='prm-btn prm-btn-primary' id='rcConfirmDryRunBtn' onclick=\"return window.__rcDispatch('apply_dryrun')\">{SvgCheck} {HtmlEscapeU(T($"Onayla & Uygula ({willChange} Değişiklik)", $"Confirm & Apply ({willChange} Changes)"))}</button>");
            }

            sb.Append("</div>")
              .Append("<div class='rc-dryrun-pills'>")
              .Append($"<span class='rc-badge good'>{HtmlEscapeU(T("Gizlenecek", "Will Hide"))}: {willHide}</span>")
              .Append($"<span class='rc-badge good'>{HtmlEscapeU(T("Gösterilecek", "Will Unhide"))}: {willUnhide}</span>")
              .Append($"<span class='rc-badge'>{HtmlEscapeU(T("Zaten Aynı", "Already Set"))}: {alreadySet}</span>")
              .Append($"<span class='rc-badge warn'>{HtmlEscapeU(T("Şablon Kilitli", "Template-Locked"))}: {templateLocked}</span>")
              .Append($"<span class='rc-badge bad'>{HtmlEscapeU(T("Desteklenmiyor", "Unsupported"))}: {unsupported}</span>")
              .Append("</div>");

            // preview_rows must be an enumerable that is not a string, and items that are not
            // dictionaries are dropped. The summary's list of dictionaries passes this check.
            if (dryRunPreview.TryGetValue("preview_rows", out var rowsObj) && rowsObj is System.Collections.IEnumerable rowsEnum && !(rowsObj is string))
            {
                var rows = new List<IDictionary<string, object>>();
                foreach (var r in rowsEnum)
                {
                    if (r is IDictionary<string, object> d) rows.Add(d);
                }
                if (rows.Count > 0)
                {
                    sb.Append("<table class='rc-dryrun-tbl'><thead><tr>")
                      .Append($"<th>{HtmlEscapeU(T("Hedef Görünüm / Şablon", "Target View / Template"))}</th>")
                      .Append($"<th>{HtmlEscapeU(T("Tür", "Kind"))}</th>")
                      .Append($"<th>{HtmlEscapeU(T("Kategori ID", "Category ID"))}</th>")
                      .Append($"<th>{HtmlEscapeU(T("Kategori", "Category"))}</th>")
                      .Append($"<th>{HtmlEscapeU(T("Önce -> Sonra", "Before -> After"))}</th>")
                      .Append("</tr></thead><tbody>");
                    // At most 50 rows are shown, although the summary keeps up to 100. The unique
                    // target ID is not shown.
                    foreach (var r in rows.Take(50))
                    {
                        // Every cell goes through HtmlEscapeU, so names from the document cannot
                        // add markup to the table.
                        sb.Append("<tr>")
                          .Append("<td>").Append(HtmlEscapeU(ReadDictStr(r, "target_name", ""))).Append("</td>")
                          .Append("<td>").Append(HtmlEscapeU(ReadDictStr(r, "target_kind", ""))).Append("</td>")
                          .Append("<td><code>").Append(HtmlEscapeU(ReadDictStr(r, "category_id", ""))).Append("</code></td>")
                          .Append("<td>").Append(HtmlEscapeU(ReadDictStr(r, "category_name", ""))).Append("</td>")
                          .Append("<td>").Append(HtmlEscapeU(ReadDictStr(r, "before_state", ""))).Append(" &rarr; <strong>").Append(HtmlEscapeU(ReadDictStr(r, "after_state", ""))).Append("</strong></td>")
                          .Append("</tr>");
                    }
                    sb.Append("</tbody></table>");
                }
            }

            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Tüm Studio etkileşim scriptleri: checkboxlar, sayaçlar, sekme dağılımı, komut çubuğu ve pager.
        /// </summary>
        private static string BuildClientInteractionScript(string lang = "tr", IDictionary<string, object>? uiState = null, int undoCount = 0, int redoCount = 0)
        {
            // lang and uiState are embedded through SafeScriptJson, and the counts as invariant
            // integers. Checkboxes go only on rows whose data-id matches ^-?[1-9][0-9]*$. Rows
            // show 150 per page: 400 matches show 150, then 300, then 400, and the button
            // disappears. Changing tabs resets to page 1. Dispatch joins checked IDs with commas,
            // sends "__NONE__" when checkboxes exist but none are ticked, and sends "" when there
            // are none. It tries triggerVeltavexToolAction, then __veltavexStudioAction, then
            // chrome.webview.postMessage.
            return @"(function(){
  var lang=" + SafeScriptJson(lang) + @"||'tr',isEn=lang==='en',uiState=" + SafeScriptJson(uiState ?? new Dictionary<string, object>()) + @"||{};
  var undoCount=Number(" + undoCount.ToString(CultureInfo.InvariantCulture) + @"||0)||0,redoCount=Number(" + redoCount.ToString(CultureInfo.InvariantCulture) + @"||0)||0;
  var pageSize=150,currentPage=Math.max(1,Number(uiState.page||1)||1);
  function T(tr,en){return isEn?en:tr;}
  function byId(id){return typeof document.getElementById==='function'?document.getElementById(id):null;}
  function all(sel,root){var r=root||document;return typeof r.querySelectorAll==='function'?Array.prototype.slice.call(r.querySelectorAll(sel)):[];}
  function fold(s){return String(s||'').toLocaleLowerCase('tr').replace(/ı/g,'i');}
  function activeStudioTab(){
    var active=all('.rc-studio-tab-btn').filter(function(b){return b.classList&&b.classList.contains('is-active');})[0];
    return active&&typeof active.getAttribute==='function'?String(active.getAttribute('data-rc-studio-tab')||'categories'):String(uiState.active_tab||'categories');
  }
  function captureUiState(){
    var catTab=byId('rcCategoryTab'),catQ=byId('rcCatSearch'),hidOnly=byId('rcHiddenOnly'),tgtQ=byId('rcTgtSearch');
    return {
      active_tab:activeStudioTab(),
      category_tab:catTab?String(catTab.value||'all'):'all',
      search_query:catQ?String(catQ.value||''):'',
      hidden_only:!!(hidOnly&&hidOnly.checked),
      target_search:tgtQ?String(tgtQ.value||''):'',
      page:currentPage,
      scroll_y:typeof window.scrollY==='number'?Math.round(window.scrollY):0
    };
  }
  function resolvePrimaryAction(){
    var modeEl=byId('rcVisMode');
    var mode=modeEl?String(modeEl.value||'hide'):'hide';
    if(mode==='unhide') return {action:'studio_unhide_categories',tr:'Seçili Kategorileri Göster',en:'Unhide Selected Categories'};
    if(mode==='reset') return {action:'studio_reset_categories',tr:'Gizli Kategorileri Sıfırla',en:'Reset Hidden Categories'};
    return {action:'studio_hide_categories',tr:'Seçili Kategorileri Gizle',en:'Hide Selected Categories'};
  }
  var rcCmdBarCfg={
    primary:{
      label:T('Seçili Kategorileri Gizle (0)','Hide Selected Categories (0)'),
      disabled:true,
      onClick:function(){var p=resolvePrimaryAction();window.__rcDispatch(p.action);}
    },
    secondary:[
      {id:'rcCmdDryRun',label:T('Dry-Run Önizle','Dry-Run Preview'),onClick:function(){window.__rcDispatch('studio_preview');}},
      {id:'rcCmdUndo',label:T('Geri Al','Undo')+' ('+undoCount+')',disabled:undoCount===0,onClick:function(){window.__rcDispatch('studio_undo');}},
      {id:'rcCmdRedo',label:T('Yinele','Redo')+' ('+redoCount+')',disabled:redoCount===0,onClick:function(){window.__rcDispatch('studio_redo');}},
      {id:'rcCmdRefresh',label:T('Yenile','Refresh Audit'),onClick:function(){window.__rcDispatch('audit');}}
    ]
  };
  window.__rcSyncCmdBar=function(){
    var cats=all('input.rc-cat-chk:checked').length;
    var p=resolvePrimaryAction();
    var isReset=p.action==='studio_reset_categories';
    var lbl=T(p.tr,p.en)+' ('+cats+')';
    var dis=!isReset&&cats===0;
    rcCmdBarCfg.primary.label=lbl;
    rcCmdBarCfg.primary.disabled=dis;
    if(typeof window.__veltavexUpdateCommandBar==='function'){
      window.__veltavexUpdateCommandBar({primaryLabel:lbl,primaryDisabled:dis});
    }
  };
  function updateCount(){
    var cats=all('input.rc-cat-chk:checked').length;
    var tgts=all('input.rc-tgt-chk:checked').length;
    var el=byId('rcSelCounter');
    if(el) el.textContent=cats+' '+T('kategori','categories')+' | '+tgts+' '+T('hedef seçili','targets selected');
    window.__rcSyncCmdBar();
  }
  function ensureCatPager(catTable){
    var pager=byId('rcCatPager');
    if(!pager&&catTable&&catTable.parentNode&&typeof document.createElement==='function'){
      pager=document.createElement('div');
      pager.id='rcCatPager';
      pager.className='rc-pager';
      if(catTable.nextSibling) catTable.parentNode.insertBefore(pager,catTable.nextSibling);
      else catTable.parentNode.appendChild(pager);
    }
    return pager;
  }
  function updatePager(catTable,matchedCount){
    var pager=ensureCatPager(catTable);
    if(!pager) return;
    if(matchedCount<=pageSize){pager.style.display='none';return;}
    var shown=Math.min(matchedCount,currentPage*pageSize);
    pager.style.display='flex';
    if(typeof document.createElement==='function'){
      pager.innerHTML='';
      var info=document.createElement('span');
      info.textContent=T('Gösterilen kategori: ','Showing categories: ')+shown+' / '+matchedCount;
      pager.appendChild(info);
      if(shown<matchedCount){
        var btn=document.createElement('button');
        btn.type='button';btn.className='prm-btn';
        btn.textContent=T('Sonraki '+pageSize+' Satırı Göster','Show Next '+pageSize+' Rows');
        btn.onclick=function(){window.__rcShowMoreCategories();};
        pager.appendChild(btn);
      }
    }
  }
  window.__rcShowMoreCategories=function(){currentPage++;window.__rcFilterTables();};
  window.__rcSwitchStudioTab=function(tabId){
    var target=String(tabId||'categories');
    uiState.active_tab=target;
    all('.rc-studio-tab-btn').forEach(function(b){
      if(!b.classList) return;
      if(b.getAttribute('data-rc-studio-tab')===target) b.classList.add('is-active');
      else b.classList.remove('is-active');
    });
    all('.rc-studio-pane').forEach(function(p){
      if(!p.classList) return;
      if(p.getAttribute('data-rc-studio-pane')===target) p.classList.remove('is-hidden');
      else p.classList.add('is-hidden');
    });
    return false;
  };
  window.__rcFilterTables=function(){
    var catTable=byId('sec-tbl-1');
    var catTabEl=byId('rcCategoryTab');
    var key=catTabEl?String(catTabEl.value||'all'):'all';
    var catQEl=byId('rcCatSearch');
    var q=fold(catQEl&&catQEl.value).trim();
    var hidEl=byId('rcHiddenOnly');
    var hidOnly=!!(hidEl&&hidEl.checked);
    if(catTable){
      var matched=[];
      all('tbody tr.exec-row',catTable).forEach(function(row){
        var grp=row.getAttribute('data-rc-group')||'model';
        var isHidden=row.getAttribute('data-rc-hidden')==='1';
        var tabOk=(key==='all'||grp===key);
        var hidOk=(!hidOnly||isHidden);
        var qOk=(!q||fold(row.textContent).indexOf(q)>=0);
        if(tabOk&&hidOk&&qOk) matched.push(row);
        else row.style.display='none';
      });
      var limit=matched.length>pageSize?(currentPage*pageSize):matched.length;
      matched.forEach(function(row,idx){row.style.display=(idx<limit)?'':'none';});
      updatePager(catTable,matched.length);
    }
    var tgtTable=byId('sec-tbl-2');
    var tgtQEl=byId('rcTgtSearch');
    var tq=fold(tgtQEl&&tgtQEl.value).trim();
    if(tgtTable){
      all('tbody tr.exec-row',tgtTable).forEach(function(row){
        row.style.display=(!tq||fold(row.textContent).indexOf(tq)>=0)?'':'none';
      });
    }
  };
  function installTableChecks(){
    var catTable=byId('sec-tbl-1');
    if(catTable){
      var th=catTable.querySelector('thead tr');
      if(th&&!th.querySelector('[data-rc-hdr]')){
        var cth=document.createElement('th');cth.textContent=T('Seç','Sel');cth.setAttribute('data-rc-hdr','1');th.insertBefore(cth,th.firstChild);
      }
      var counts={all:0,model:0,annotation:0,analytical:0,imports:0};
      var hiddenCnt=0;
      all('tbody tr.exec-row[data-id]',catTable).forEach(function(row){
        var cid=String(row.getAttribute('data-id')||'').trim();
        var cells=all('td',row);
        var grpText=cells.length>=3?fold(cells[2].textContent):'model';
        var grp=grpText==='annotation'||grpText==='analytical'||grpText==='imports'||grpText==='model'?grpText:'model';
        var stateText=cells.length>=6?fold(cells[5].textContent):'';
        var isHidden=stateText==='hidden'||stateText==='gizli';
        if(isHidden) hiddenCnt++;
        row.setAttribute('data-rc-group',grp);
        row.setAttribute('data-rc-hidden',isHidden?'1':'0');
        counts.all++; counts[grp]=(counts[grp]||0)+1;
        if(!row.querySelector('input.rc-cat-chk')&&/^-?[1-9][0-9]*$/.test(cid)){
          var td=document.createElement('td'),chk=document.createElement('input');
          chk.type='checkbox';chk.className='rc-cat-chk';chk.value=cid;chk.setAttribute('data-rc-cat-id',cid);
          chk.onchange=updateCount;td.appendChild(chk);row.insertBefore(td,row.firstChild);
        }
      });
      var kpiTot=byId('rcKpiTotalCats');if(kpiTot&&Number(kpiTot.textContent||0)===0&&counts.all>0) kpiTot.textContent=String(counts.all);
      var kpiHid=byId('rcKpiHiddenCats');if(kpiHid&&Number(kpiHid.textContent||0)===0&&hiddenCnt>0) kpiHid.textContent=String(hiddenCnt);
      all('.rc-tab-btn').forEach(function(btn){
        var t=btn.getAttribute('data-rc-tab');
        if(!btn.getAttribute('data-base-label')) btn.setAttribute('data-base-label',btn.textContent);
        var lbl=btn.getAttribute('data-base-label');
        if(t&&typeof counts[t]==='number') btn.textContent=lbl+' ('+counts[t]+')';
      });
    }
    var tgtTable=byId('sec-tbl-2');
    if(tgtTable){
      var tth=tgtTable.querySelector('thead tr');
      if(tth&&!tth.querySelector('[data-rc-hdr]')){
        var ntd=document.createElement('th');ntd.textContent=T('Hedef','Target');ntd.setAttribute('data-rc-hdr','1');tth.insertBefore(ntd,tth.firstChild);
        var ath=document.createElement('th');ath.textContent=T('Görünüm','Open');ath.setAttribute('data-rc-open-hdr','1');tth.appendChild(ath);
      }
      all('tbody tr.exec-row[data-id]',tgtTable).forEach(function(row){
        var tid=String(row.getAttribute('data-id')||'').trim();
        var rawCells=all('td',row);
        var kindTxt=rawCells.length>=3?fold(rawCells[2].textContent):'';
        var isTpl=kindTxt.indexOf('template')>=0||kindTxt.indexOf('sablon')>=0||kindTxt.indexOf('şablon')>=0;
        if(!row.querySelector('input.rc-tgt-chk')&&/^-?[1-9][0-9]*$/.test(tid)){
          var td=document.createElement('td'),chk=document.createElement('input');
          chk.type='checkbox';chk.className='rc-tgt-chk';chk.value=tid;chk.setAttribute('data-rc-target-id',tid);
          chk.onchange=updateCount;td.appendChild(chk);row.insertBefore(td,row.firstChild);
        }
        if(!row.querySelector('.rc-open-view-btn')&&typeof document.createElement==='function'){
          var otd=document.createElement('td');
          if(!isTpl&&/^[1-9][0-9]*$/.test(tid)){
            var obtn=document.createElement('button');
            obtn.type='button';obtn.className='rc-open-view-btn';
            obtn.textContent=T('Aç','Open');
            obtn.onclick=(function(vId){return function(){return window.__rcOpenView(vId);};})(tid);
            otd.appendChild(obtn);
          } else {
            otd.textContent='-';
          }
          row.appendChild(otd);
        }
      });
    }
    if(uiState.search_query){var sq=byId('rcCatSearch');if(sq) sq.value=String(uiState.search_query);}
    if(typeof uiState.hidden_only==='boolean'){var ho=byId('rcHiddenOnly');if(ho) ho.checked=uiState.hidden_only;}
    if(uiState.target_search){var tq=byId('rcTgtSearch');if(tq) tq.value=String(uiState.target_search);}
    if(uiState.category_tab){window.__rcSetCategoryTab(String(uiState.category_tab));}
    else {window.__rcFilterTables();}
    if(uiState.active_tab){window.__rcSwitchStudioTab(String(uiState.active_tab));}
    updateCount();
    if(typeof window.scrollTo==='function'&&Number(uiState.scroll_y||0)>0){try{window.scrollTo(0,Number(uiState.scroll_y));}catch(_e){}}
    if(typeof window.__veltavexRegisterCommandBar==='function'){window.__veltavexRegisterCommandBar(rcCmdBarCfg);}
    else {window.__prmPendingCmdBarConfig=rcCmdBarCfg;}
  }
  window.__rcSetCategoryTab=function(tab){
    var key=String(tab||'all');
    var hidden=byId('rcCategoryTab'); if(hidden) hidden.value=key;
    currentPage=1;
    all('.rc-tab-btn').forEach(function(btn){
      if(btn.getAttribute('data-rc-tab')===key) btn.classList.add('prm-btn-primary');
      else btn.classList.remove('prm-btn-primary');
    });
    window.__rcFilterTables();
    return false;
  };
  window.__rcSelectVisibleCategories=function(checked){
    var catTable=byId('sec-tbl-1');
    if(!catTable) return false;
    all('tbody tr.exec-row',catTable).forEach(function(row){
      if(row.style.display!=='none'){
        var chk=row.querySelector('input.rc-cat-chk');
        if(chk) chk.checked=!!checked;
      }
    });
    updateCount();
    return false;
  };
  window.__rcOpenView=function(viewId){
    var extra={view_id:String(viewId||''),element_id:String(viewId||''),ui_state:captureUiState()};
    if(typeof window.triggerVeltavexToolAction==='function')
      return window.triggerVeltavexToolAction('remove_categories','open_view',extra);
    if(typeof window.__veltavexStudioAction==='function')
      window.__veltavexStudioAction('open_view',extra);
    else if(window.chrome&&window.chrome.webview&&typeof window.chrome.webview.postMessage==='function')
      window.chrome.webview.postMessage(JSON.stringify({action:'studio_action',tool:'remove_categories',sub_action:'open_view',payload:extra}));
    return false;
  };
  window.__rcDispatch=function(action){
    var catChecks=all('input.rc-cat-chk');
    var checkedCats=catChecks.filter(function(el){return el.checked;}).map(function(el){return el.value;});
    var tgtChecks=all('input.rc-tgt-chk');
    var checkedTgts=tgtChecks.filter(function(el){return el.checked;}).map(function(el){return el.value;});
    var extra={
      category_ids: catChecks.length?(checkedCats.length?checkedCats.join(','):'__NONE__'):'',
      selected_row_ids: catChecks.length?(checkedCats.length?checkedCats.join(','):'__NONE__'):'',
      target_ids: tgtChecks.length?(checkedTgts.length?checkedTgts.join(','):'__NONE__'):'',
      ui_state: captureUiState()
    };
    if(typeof window.triggerVeltavexToolAction==='function')
      return window.triggerVeltavexToolAction('remove_categories', action, extra);
    if(typeof window.__veltavexStudioAction==='function')
      window.__veltavexStudioAction(action, extra);
    else if(window.chrome&&window.chrome.webview&&typeof window.chrome.webview.postMessage==='function')
      window.chrome.webview.postMessage(JSON.stringify({action:'studio_action',tool:'remove_categories',sub_action:action,payload:extra}));
    return false;
  };
  if(document.readyState==='loading') document.addEventListener('DOMContentLoaded',installTableChecks);
  else installTableChecks();
})();";
        }
    }
}
