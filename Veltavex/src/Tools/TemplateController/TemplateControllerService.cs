/*
 * Audits and renames the names of Revit families, system types, materials, views, sheets and
 * levels, then renders the results as an HTML page or exports them to a file. The three collectors
 * (ValidateFamiliesInProject, ValidateMaterialsInProject and CollectFileHealthData) each turn
 * model elements into row dictionaries with one shared key set. PrecollectProjectData merges those
 * rows with a loaded reference dictionary, a collision simulation and a health summary into one
 * audit map. RenderNamingControllerHtmlReport and ExportNamingAuditDirect consume that map, while
 * BatchRenameElements takes invalid rows back, re-checks each element's live name against its row
 * and renames them inside one checked transaction. Settings persist through UserConfig under the
 * NamingController key, and the long loops poll an optional cancellation callback and throw
 * OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using RevitDoc = Autodesk.Revit.DB.Document;
using TokenMap = System.Collections.Generic.Dictionary<string, object>;

namespace Veltavex.Tools.TemplateController
{
    /// <summary>
    /// A static class with no fields besides the constants below, so every method works only on the
    /// document, options or audit data passed to it, and nothing is kept between calls.
    /// </summary>
    public static class TemplateControllerService
    {
        /// <summary>
        /// Transaction names handed to Transactions.ExecuteChecked.
        /// BatchStandardizeInvalidNamingDirect picks one of the standardize names from the scopes
        /// that are enabled, and BatchRenameElements uses TxBatchRename when it is given a blank
        /// name.
        /// </summary>
        public const string TxBatchRename = "Veltavex - Batch Rename Elements";
        public const string TxStandardizeFamilies = "Veltavex - Standardize Family Naming";
        public const string TxStandardizeMaterials = "Veltavex - Standardize Material Naming";
        public const string TxFixFileHealth = "Veltavex - Fix File Health Naming";
        public const string TxStandardizeAll = "Veltavex - Standardize All Naming";
        public const string TxCustomSelectedRename = "Veltavex - Custom Selected Rename";
        public const string TxRollbackRename = "Veltavex - Rollback Naming Batch";

        /// <summary>
        /// Returns the saved NamingController settings and supplies UserConfig.GetUserConfig with
        /// defaults. PrecollectProjectData later reads csv_path, csv_delimiter, naming_prefix,
        /// separator, ascii_only and allow_spaces back from this map. The empty csv_path default
        /// leads LoadCsvConventions to a bundled reference instead of a user file.
        /// </summary>
        public static TokenMap LoadSettings()
        {
            return UserConfig.GetUserConfig("NamingController", new TokenMap
            {
                ["csv_path"] = string.Empty,
                ["csv_delimiter"] = "auto",
                ["naming_prefix"] = string.Empty,
                ["separator"] = "_",
                ["ascii_only"] = true,
                ["allow_spaces"] = true,
                ["filter_invalid_only"] = true,
                ["last_export_dir"] = string.Empty,
            });
        }

        /// <summary>
        /// Writes under the same NamingController key that LoadSettings reads, so values saved here
        /// become the fallbacks PrecollectProjectData uses when an option is missing.
        /// </summary>
        public static void SaveSettings(System.Collections.Generic.IDictionary<string, object> values)
        {
            UserConfig.SaveUserConfig("NamingController", values);
        }

        /// <summary>
        /// Wraps a progress callback so that a sub-task reporting its own cur/tot lands in the band
        /// from start to start+span of an overall scale of 0 to total. For example, with start 20
        /// and span 28, a report of 1 of 4 gives ratio 0.25, then 20 + round(7) = 27, and the outer
        /// callback receives (27, 100, phase). A null callback gives null back, so callees can keep
        /// calling progress?.Invoke.
        /// </summary>
        private static Action<int, int, string> ScaleProgress(Action<int, int, string> progress, int start, int span, int total = 100)
        {
            return progress is null
                ? null
                : (cur, tot, phase) =>
                {
                    // Clamps the ratio to the range 0 to 1 so counts that are too high or negative
                    // cannot leave the band. A tot of 0 or less counts as finished, giving ratio
                    // 1.
                    var ratio = tot > 0 ? Math.Min(1.0, Math.Max(0.0, (double)cur / tot)) : 1.0;
                    // Also clamps the mapped value to the range 0 to total, in case start plus
                    // span runs past the overall scale.
                    var mapped = Math.Min(total, Math.Max(0, start + (int)Math.Round(span * ratio)));
                    progress(mapped, total, phase);
                };
        }

        /// <summary>
        /// Builds one audit row for each non-in-place family and for each wall, floor, roof and
        /// ceiling type, sorted by name within each group. Each name can have its copy suffix
        /// stripped, is checked by the UniFormat rule, and then goes through the find/replace,
        /// upper-case and ASCII transforms. A row is valid only if the rule passes and the
        /// transformed suggestion equals the current name exactly. A null document, or both include
        /// flags false, gives an empty list.
        /// </summary>
        public static List<TokenMap> ValidateFamiliesInProject(
            RevitDoc doc, string prefix = null, string separator = "_", bool asciiOnly = true,
            string findText = null, string replaceText = null, bool stripCopy = false, bool enforceUpper = false,
            bool allowSpacesWithWarning = false, Action<int, int, string> progress = null,
            bool includeFamilies = true, bool includeSystemTypes = true, Func<bool> isCancelled = null)
        {
            progress?.Invoke(1, 4, "Family adlandirmasi taranıyor...");
            var rows = new List<TokenMap>();
            // The early return comes after the first progress report, so a caller still sees that
            // step when nothing is scanned.
            if (doc is null || (!includeFamilies && !includeSystemTypes)) return rows;

            // 1. Family Taxonomy check
            if (includeFamilies)
            {
                // Sorted case-insensitively by name, so rows come out in the same order whatever
                // order the collector yields.
                var fams = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var family in fams)
                {
                    // Cancellation is polled before each family. A cancel throws, and the rows
                    // gathered so far go with the local list.
                    if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                    // In-place families are skipped, so they never appear in the audit or in any
                    // batch rename built from its rows.
                    if (family.IsInPlace) continue;

                    // A family without a category is validated as Generic Models.
                    var catName = family.FamilyCategory?.Name ?? "Generic Models";
                    var currentName = family.Name ?? string.Empty;
                    // A blank name produces no row at all, rather than an invalid one.
                    if (string.IsNullOrWhiteSpace(currentName)) continue;

                    // With stripCopy on, the rule sees the name without its copy suffix, while
                    // currentName keeps the original, so the comparison below still flags the
                    // element for renaming.
                    var targetBase = stripCopy ? TemplateControllerRules.StripCopySuffix(currentName) : currentName;
                    var result = TemplateControllerRules.ValidateUniFormat(targetBase, catName, prefix, separator, asciiOnly, allowSpacesWithWarning);
                    // The rule result is read by indexer, so ValidateUniFormat must return the
                    // suggested_name, is_valid, reason and uniformat_code keys, or a
                    // KeyNotFoundException is thrown. The transforms receive both the rule's
                    // suggestion and the untouched current name.
                    var suggested = TemplateControllerRules.ApplyNamingTransforms(TurkishText.ToUnicode(result["suggested_name"]), currentName, findText, replaceText, stripCopy, enforceUpper, asciiOnly);

                    // The id is stored both as a raw value, used for element lookups when
                    // renaming, and as an invariant-culture string, used in HTML attributes and
                    // export files.
                    var id = Ids.SafeValue(family.Id);
                    bool isValidRule = (result["is_valid"] is bool rb && rb);
                    // Because the comparison is ordinal, a name that passes the rule but differs
                    // from the transformed suggestion, even only in case after enforceUpper, is
                    // still marked incorrect.
                    bool isCorrect = isValidRule && string.Equals(suggested, currentName, StringComparison.Ordinal);
                    // has_space_warning is optional in the rule result. Any literal space in the
                    // current name also raises the warning.
                    bool spaceWarn = (result.TryGetValue("has_space_warning", out var sw) && sw is bool b && b) || currentName.Contains(' ');
                    // There are three outcomes. A correct name without spaces gets the plain valid
                    // status, a correct name with a space gets the warning status, and any other
                    // name gets the UniFormat error status. A space never turns an invalid name
                    // into a warning.
                    var status = isCorrect ? (spaceWarn ? "UYARI (Boşluk)" : "GEÇERLİ") : "HATALI (UniFormat)";

                    // The key set is shared with the material and file-health rows. suggested_name
                    // and correct_name carry the same value, as do reason and validation_message.
                    // can_rename is false whenever the element's document is read-only, and batch
                    // standardizing filters on it.
                    rows.Add(new TokenMap
                    {
                        ["element_id"] = id,
                        ["id"] = id.ToString(CultureInfo.InvariantCulture),
                        ["section"] = "Family / Type",
                        ["namespace"] = "Family",
                        ["element_kind"] = "Family",
                        ["element_type"] = "Family",
                        ["category"] = catName,
                        ["current_name"] = currentName,
                        ["suggested_name"] = suggested,
                        ["correct_name"] = suggested,
                        ["is_valid"] = isCorrect,
                        ["has_space_warning"] = spaceWarn,
                        ["status"] = status,
                        ["reason"] = TurkishText.ToUnicode(result["reason"]),
                        ["validation_message"] = TurkishText.ToUnicode(result["reason"]),
                        ["uniformat_code"] = TurkishText.ToUnicode(result["uniformat_code"]),
                        ["masterformat_code"] = string.Empty,
                        ["can_rename"] = !family.Document.IsReadOnly,
                    });
                }
            }

            // 2. System Type check
            if (includeSystemTypes)
            {
                // Only these four ElementType classes are audited as system types. Other
                // ElementType subclasses are not collected by this method.
                var types = new[] { typeof(WallType), typeof(FloorType), typeof(RoofType), typeof(CeilingType) };
                foreach (var tType in types)
                {
                    // Cancellation is checked before each class collector runs and again before
                    // each type inside it.
                    if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                    var sysTypes = new FilteredElementCollector(doc).OfClass(tType).Cast<ElementType>().OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
                    foreach (var eType in sysTypes)
                    {
                        if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                        // Without a category, the class name is used with Type replaced by s. For
                        // example, WallType becomes Walls and CeilingType becomes Ceilings.
                        var catName = eType.Category?.Name ?? tType.Name.Replace("Type", "s");
                        var currentName = eType.Name ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(currentName)) continue;

                        var targetBase = stripCopy ? TemplateControllerRules.StripCopySuffix(currentName) : currentName;
                        var result = TemplateControllerRules.ValidateUniFormat(targetBase, catName, prefix, separator, asciiOnly, allowSpacesWithWarning);
                        var suggested = TemplateControllerRules.ApplyNamingTransforms(TurkishText.ToUnicode(result["suggested_name"]), currentName, findText, replaceText, stripCopy, enforceUpper, asciiOnly);

                        var id = Ids.SafeValue(eType.Id);
                        bool isValidRule = (result["is_valid"] is bool rb && rb);
                        bool isCorrect = isValidRule && string.Equals(suggested, currentName, StringComparison.Ordinal);
                        bool spaceWarn = (result.TryGetValue("has_space_warning", out var sw) && sw is bool b && b) || currentName.Contains(' ');
                        var status = isCorrect ? (spaceWarn ? "UYARI (Boşluk)" : "GEÇERLİ") : "HATALI (UniFormat)";

                        // namespace is ElementType: followed by the category, while element_kind
                        // keeps the class name. The HTML report counts any family-section row
                        // whose kind is not Family as a system type.
                        rows.Add(new TokenMap
                        {
                            ["element_id"] = id,
                            ["id"] = id.ToString(CultureInfo.InvariantCulture),
                            ["section"] = "Family / Type",
                            ["namespace"] = "ElementType:" + catName,
                            ["element_kind"] = tType.Name,
                            ["element_type"] = tType.Name,
                            ["category"] = catName,
                            ["current_name"] = currentName,
                            ["suggested_name"] = suggested,
                            ["correct_name"] = suggested,
                            ["is_valid"] = isCorrect,
                            ["has_space_warning"] = spaceWarn,
                            ["status"] = status,
                            ["reason"] = TurkishText.ToUnicode(result["reason"]),
                            ["validation_message"] = TurkishText.ToUnicode(result["reason"]),
                            ["uniformat_code"] = TurkishText.ToUnicode(result["uniformat_code"]),
                            ["masterformat_code"] = string.Empty,
                            ["can_rename"] = !eType.Document.IsReadOnly,
                        });
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Runs the same row pipeline as the family scan, but over every material with a non-blank
        /// name, using the MasterFormat rule with the material class as its category. Status has
        /// only two outcomes here. The space warning comes from double spaces or from leading or
        /// trailing whitespace, not from a single inner space.
        /// </summary>
        public static List<TokenMap> ValidateMaterialsInProject(
            RevitDoc doc, string prefix = null, bool asciiOnly = true,
            string findText = null, string replaceText = null, bool stripCopy = false, bool enforceUpper = false,
            Action<int, int, string> progress = null, Func<bool> isCancelled = null, string separator = "_")
        {
            // The progress callback is called once here; the material loop itself only polls
            // cancellation.
            progress?.Invoke(1, 2, "Malzeme adlandirmasi denetleniyor...");
            var rows = new List<TokenMap>();
            if (doc is null) return rows;

            var materials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var mat in materials)
            {
                if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                var currentName = mat.Name ?? string.Empty;
                if (string.IsNullOrWhiteSpace(currentName)) continue;

                // A blank or whitespace-only material class groups the material under Materials.
                var catName = string.IsNullOrWhiteSpace(mat.MaterialClass) ? "Materials" : mat.MaterialClass;
                var targetBase = stripCopy ? TemplateControllerRules.StripCopySuffix(currentName) : currentName;
                // The argument order differs from ValidateUniFormat: asciiOnly comes before
                // separator, and no space-warning flag is passed.
                var result = TemplateControllerRules.ValidateMasterFormat(targetBase, catName, prefix, asciiOnly, separator);
                var suggested = TemplateControllerRules.ApplyNamingTransforms(TurkishText.ToUnicode(result["suggested_name"]), currentName, findText, replaceText, stripCopy, enforceUpper, asciiOnly);

                var id = Ids.SafeValue(mat.Id);
                bool isValidRule = (result["is_valid"] is bool rb && rb);
                bool isCorrect = isValidRule && string.Equals(suggested, currentName, StringComparison.Ordinal);
                // A single inner space, as in 'Concrete Grey', raises no warning, while 'Concrete
                // Grey' or ' Concrete' does.
                bool spaceWarn = currentName.Contains("  ") || currentName != currentName.Trim();

                // The code columns are the reverse of family rows: uniformat_code is empty and
                // masterformat_code comes from the rule result.
                rows.Add(new TokenMap
                {
                    ["element_id"] = id,
                    ["id"] = id.ToString(CultureInfo.InvariantCulture),
                    ["section"] = "Material",
                    ["namespace"] = "Material",
                    ["element_kind"] = "Material",
                    ["element_type"] = "Material",
                    ["category"] = catName,
                    ["current_name"] = currentName,
                    ["suggested_name"] = suggested,
                    ["correct_name"] = suggested,
                    ["is_valid"] = isCorrect,
                    ["has_space_warning"] = spaceWarn,
                    ["status"] = isCorrect ? "GEÇERLİ" : "HATALI (MasterFormat)",
                    ["reason"] = TurkishText.ToUnicode(result["reason"]),
                    ["validation_message"] = TurkishText.ToUnicode(result["reason"]),
                    ["uniformat_code"] = string.Empty,
                    ["masterformat_code"] = TurkishText.ToUnicode(result["masterformat_code"]),
                    ["can_rename"] = !mat.Document.IsReadOnly,
                });
            }
            return rows;
        }

        /// <summary>
        /// Audits views, sheets and levels with the file-health naming rule. Internal and browser
        /// view types are skipped, and sheets and other views are filtered by their own flags.
        /// Levels are appended afterwards in elevation order. Unlike the other collectors it takes
        /// no progress callback, and it sets the space warning only on rows that are otherwise
        /// correct.
        /// </summary>
        public static List<TokenMap> CollectFileHealthData(
            RevitDoc doc, string prefix = null, string separator = "_", bool asciiOnly = true,
            bool includeViews = true, bool includeSheets = true, string findText = null, string replaceText = null,
            bool includeLevels = true, bool stripCopy = false, bool enforceUpper = false, Func<bool> isCancelled = null)
        {
            var rows = new List<TokenMap>();
            // A null document, or all three scopes switched off, gives an empty list.
            if (doc is null || (!includeViews && !includeSheets && !includeLevels)) return rows;

            if (includeViews || includeSheets)
            {
                var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var view in views)
                {
                    if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                    // These view types are not user-facing views, so they are neither audited nor
                    // offered for renaming.
                    if (view.ViewType == ViewType.Internal || view.ViewType == ViewType.ProjectBrowser || view.ViewType == ViewType.SystemBrowser) continue;
                    bool isSheet = view is ViewSheet;
                    if (isSheet && !includeSheets) continue;
                    if (!isSheet && !includeViews) continue;

                    var currentName = view.Name ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(currentName)) continue;

                    // The order of the checks decides the label: sheet first, then template, then
                    // schedule. A schedule with IsTemplate true is therefore labelled
                    // ViewTemplate. A plain view's category includes its ViewType, so a floor plan
                    // gives 'Views (FloorPlan)'.
                    var namespaceType = isSheet ? "ViewSheet" : view.IsTemplate ? "ViewTemplate" : view is ViewSchedule ? "ViewSchedule" : "View";
                    var catName = isSheet ? "Sheets" : view.IsTemplate ? "View Templates" : view is ViewSchedule ? "Schedules" : $"Views ({view.ViewType})";

                    var targetBase = stripCopy ? TemplateControllerRules.StripCopySuffix(currentName) : currentName;
                    // EvaluateFileHealthRules also receives stripCopy, which the UniFormat and
                    // MasterFormat rules do not.
                    var result = TemplateControllerRules.EvaluateFileHealthRules(targetBase, prefix, separator, asciiOnly, stripCopy);
                    var suggested = TemplateControllerRules.ApplyNamingTransforms(TurkishText.ToUnicode(result["suggested_name"]), currentName, findText, replaceText, stripCopy, enforceUpper, asciiOnly);

                    var id = Ids.SafeValue(view.Id);
                    bool isValidRule = (result["is_valid"] is bool rb && rb);
                    bool isCorrect = isValidRule && string.Equals(suggested, currentName, StringComparison.Ordinal);
                    bool spaceWarn = currentName.Contains(' ');

                    // has_space_warning is combined with isCorrect, so an invalid view or sheet
                    // never carries the warning flag, even when its name has spaces.
                    rows.Add(new TokenMap
                    {
                        ["element_id"] = id,
                        ["id"] = id.ToString(CultureInfo.InvariantCulture),
                        ["section"] = "View / Schedule",
                        ["namespace"] = namespaceType,
                        ["element_kind"] = namespaceType,
                        ["element_type"] = namespaceType,
                        ["category"] = catName,
                        ["current_name"] = currentName,
                        ["suggested_name"] = suggested,
                        ["correct_name"] = suggested,
                        ["is_valid"] = isCorrect,
                        ["has_space_warning"] = isCorrect && spaceWarn,
                        ["status"] = isCorrect ? "GEÇERLİ" : "HATALI (Görünüm/Metraj)",
                        ["reason"] = TurkishText.ToUnicode(result["reason"]),
                        ["validation_message"] = TurkishText.ToUnicode(result["reason"]),
                        ["uniformat_code"] = string.Empty,
                        ["masterformat_code"] = string.Empty,
                        ["can_rename"] = !view.Document.IsReadOnly,
                    });
                }
            }

            if (includeLevels)
            {
                // Levels are ordered by ascending Elevation rather than by name, so the lowest
                // level comes first.
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                foreach (var level in levels)
                {
                    if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                    var currentName = level.Name ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(currentName)) continue;

                    var targetBase = stripCopy ? TemplateControllerRules.StripCopySuffix(currentName) : currentName;
                    var result = TemplateControllerRules.EvaluateFileHealthRules(targetBase, prefix, separator, asciiOnly, stripCopy);
                    var suggested = TemplateControllerRules.ApplyNamingTransforms(TurkishText.ToUnicode(result["suggested_name"]), currentName, findText, replaceText, stripCopy, enforceUpper, asciiOnly);

                    var id = Ids.SafeValue(level.Id);
                    bool isValidRule = (result["is_valid"] is bool rb && rb);
                    bool isCorrect = isValidRule && string.Equals(suggested, currentName, StringComparison.Ordinal);
                    bool spaceWarn = currentName.Contains(' ');

                    // Levels share the View / Schedule section and status text. The HTML report
                    // counts kind Level together with sheets in its filter pills.
                    rows.Add(new TokenMap
                    {
                        ["element_id"] = id,
                        ["id"] = id.ToString(CultureInfo.InvariantCulture),
                        ["section"] = "View / Schedule",
                        ["namespace"] = "Level",
                        ["element_kind"] = "Level",
                        ["element_type"] = "Level",
                        ["category"] = "Levels",
                        ["current_name"] = currentName,
                        ["suggested_name"] = suggested,
                        ["correct_name"] = suggested,
                        ["is_valid"] = isCorrect,
                        ["has_space_warning"] = isCorrect && spaceWarn,
                        ["status"] = isCorrect ? "GEÇERLİ" : "HATALI (Görünüm/Metraj)",
                        ["reason"] = TurkishText.ToUnicode(result["reason"]),
                        ["validation_message"] = TurkishText.ToUnicode(result["reason"]),
                        ["uniformat_code"] = string.Empty,
                        ["masterformat_code"] = string.Empty,
                        ["can_rename"] = !level.Document.IsReadOnly,
                    });
                }
            }

            return rows;
        }

        /// <summary>
        /// Returns true only for a bundled reference file name that is not an existing file on
        /// disk. Only the file-name part is compared, case-insensitively, so any folder prefix
        /// still matches. A real file with the same name returns false and is read from disk
        /// instead.
        /// </summary>
        public static bool IsBundledReferenceVirtualName(string pathOrName)
        {
            var candidate = (pathOrName ?? string.Empty).Trim();
            if (candidate.Length == 0 || System.IO.File.Exists(candidate)) return false;
            var name = Path.GetFileName(candidate);
            return string.Equals(name, "REFXX-PAA-XX-XX-IM-R-IMGT-0010-A01.csv", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "REFXX-PAA-XX-XX-IM-R-IMGT-0010-A01.txt", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "templates.json", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "naming_conventions.json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves one of the bundled reference names to its text through
        /// TemplateControllerRules.ReadEmbeddedOrDiskText, which gets an embedded resource name
        /// followed by one or more relative disk paths. Returns false for an unknown name, or when
        /// the loaded text is null, empty or whitespace-only. In those cases the out values stay
        /// empty or null.
        /// </summary>
        private static bool TryLoadBundledReferenceContent(string pathOrName, out string canonicalName, out string content)
        {
            canonicalName = string.Empty;
            content = null;
            var candidate = (pathOrName ?? string.Empty).Trim();
            if (candidate.Length == 0) return false;

            var name = Path.GetFileName(candidate);
            if (string.Equals(name, "REFXX-PAA-XX-XX-IM-R-IMGT-0010-A01.csv", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "REFXX-PAA-XX-XX-IM-R-IMGT-0010-A01.txt", StringComparison.OrdinalIgnoreCase))
            {
                // The csv and txt spellings both map to the .csv canonical name, even though the
                // embedded resource name ends in .txt. Later extension checks therefore treat both
                // as delimited text, not JSON.
                canonicalName = "REFXX-PAA-XX-XX-IM-R-IMGT-0010-A01.csv";
                content = TemplateControllerRules.ReadEmbeddedOrDiskText(
                    "Veltavex.Tools.TemplateController.REFXX-PAA-XX-XX-IM-R-IMGT-0010-A01.txt",
                    Path.Combine("Tools", "TemplateController", "REFXX-PAA-XX-XX-IM-R-IMGT-0010-A01.csv"),
                    Path.Combine("Tools", "TemplateController", "REFXX-PAA-XX-XX-IM-R-IMGT-0010-A01.txt"));
                return !string.IsNullOrWhiteSpace(content);
            }

            if (string.Equals(name, "templates.json", StringComparison.OrdinalIgnoreCase))
            {
                canonicalName = "templates.json";
                content = TemplateControllerRules.ReadEmbeddedOrDiskText(
                    "Veltavex.Tools.TemplateController.templates.json",
                    Path.Combine("Tools", "TemplateController", "templates.json"));
                return !string.IsNullOrWhiteSpace(content);
            }

            if (string.Equals(name, "naming_conventions.json", StringComparison.OrdinalIgnoreCase))
            {
                canonicalName = "naming_conventions.json";
                content = TemplateControllerRules.ReadEmbeddedOrDiskText(
                    "Veltavex.Tools.TemplateController.naming_conventions.json",
                    Path.Combine("Tools", "TemplateController", "naming_conventions.json"));
                return !string.IsNullOrWhiteSpace(content);
            }

            // An unknown name leaves canonicalName empty and content null.
            return false;
        }

        /// <summary>
        /// Loads and parses the naming reference. Sources are tried in this order: an existing file
        /// at csvPath, then a bundled reference whose file name matches csvPath, then a bundled
        /// source chosen by referencePreset. The preset is used when csvPath is empty, or when it
        /// is missing and fallbackToBundledIfMissing is set. The text is parsed as JSON or as
        /// delimited text, and the result then gets csv_path, optional fallback markers and an HTML
        /// preview built with 8 as the row argument.
        /// </summary>
        public static TokenMap LoadCsvConventions(
            string csvPath = null, string delimiterMode = "auto", int codeCol = 0, int descCol = 1, int categoryCol = -1, bool hasHeader = true,
            string referencePreset = "custom", bool fallbackToBundledIfMissing = false)
        {
            var effectivePath = (csvPath ?? string.Empty).Trim();
            string content = null;
            string missingPath = null;
            if (!string.IsNullOrEmpty(effectivePath))
            {
                if (File.Exists(effectivePath))
                {
                    // Disk files are read as UTF-8. An existing file always takes precedence over
                    // a bundled name, even if it has a bundled name.
                    content = File.ReadAllText(effectivePath, Encoding.UTF8);
                }
                else if (TryLoadBundledReferenceContent(effectivePath, out var bundledCanonical, out var bundledContent))
                {
                    effectivePath = bundledCanonical;
                    content = bundledContent;
                }
                else
                {
                    // Without the fallback flag, a missing custom path throws
                    // FileNotFoundException. With it, the path is kept for the warning below and
                    // effectivePath is cleared so the preset branch runs next.
                    if (!fallbackToBundledIfMissing) throw new FileNotFoundException("Seçilen referans sözlüğü bulunamadı.", effectivePath);
                    missingPath = effectivePath;
                    effectivePath = string.Empty;
                }
            }

            if (string.IsNullOrEmpty(effectivePath))
            {
                // Preset matching is trimmed and case-insensitive. Any value other than the two
                // JSON presets, including custom and null, selects the bundled reference table.
                var preset = (referencePreset ?? "custom").Trim().ToLowerInvariant();
                if (preset == "bundled_templates_json")
                {
                    effectivePath = "templates.json";
                    content = TemplateControllerRules.ReadEmbeddedOrDiskText("Veltavex.Tools.TemplateController.templates.json", Path.Combine("Tools", "TemplateController", "templates.json"));
                }
                else if (preset == "bundled_conventions_json")
                {
                    effectivePath = "naming_conventions.json";
                    content = TemplateControllerRules.ReadEmbeddedOrDiskText("Veltavex.Tools.TemplateController.naming_conventions.json", Path.Combine("Tools", "TemplateController", "naming_conventions.json"));
                }
                else
                {
                    effectivePath = "REFXX-PAA-XX-XX-IM-R-IMGT-0010-A01.csv";
                    content = TemplateControllerRules.ReadEmbeddedOrDiskText("Veltavex.Tools.TemplateController.REFXX-PAA-XX-XX-IM-R-IMGT-0010-A01.txt", Path.Combine("Tools", "TemplateController", "REFXX-PAA-XX-XX-IM-R-IMGT-0010-A01.csv"), Path.Combine("Tools", "TemplateController", "REFXX-PAA-XX-XX-IM-R-IMGT-0010-A01.txt"));
                }
            }

            // Null content becomes an empty string, so the prefix checks below cannot throw.
            var trimmed = (content ?? string.Empty).TrimStart();
            // JSON is chosen by any one of these: a .json extension, a delimiterMode of json, or
            // text that starts with { or [ after leading whitespace. For example,
            // naming_conventions.json resolved from the bundle is parsed as JSON by its extension
            // alone.
            var isJson = string.Equals(Path.GetExtension(effectivePath), ".json", StringComparison.OrdinalIgnoreCase)
                || string.Equals(delimiterMode, "json", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("{", StringComparison.Ordinal)
                || trimmed.StartsWith("[", StringComparison.Ordinal);

            var result = isJson
                ? TemplateControllerRules.ParseJsonNamingReference(content, effectivePath)
                : TemplateControllerRules.ParseCsvNamingConventions(content, delimiterMode, codeCol, descCol, categoryCol, hasHeader);

            // csv_path is overwritten with the resolved path, which is the canonical bundled name
            // whenever a bundle supplied the text.
            result["csv_path"] = effectivePath;
            if (!string.IsNullOrEmpty(missingPath))
            {
                result["fallback_used"] = true;
                result["missing_csv_path"] = missingPath;
                // The warning is appended to an existing warnings value only if that value
                // implements IList<string>. Otherwise a new list holding just this warning
                // replaces it.
                if (result.TryGetValue("warnings", out var warnObj) && warnObj is System.Collections.Generic.IList<string> list)
                    list.Add($"Önceki referans dosyası bulunamadığı için varsayılan ISO 19650 sözlüğü yüklendi: {missingPath}");
                else
                    result["warnings"] = new System.Collections.Generic.List<string> { $"Önceki referans dosyası bulunamadığı için varsayılan ISO 19650 sözlüğü yüklendi: {missingPath}" };
            }
            result["preview_html"] = TemplateControllerRules.BuildReferenceTablePreviewHtml(result, 8);
            return result;
        }

        /// <summary>
        /// Runs the full audit for the studio. Options override saved settings key by key, and the
        /// reference dictionary is loaded with missing-file fallback on. The collectors run for the
        /// enabled scopes, and the optional reference mapping is applied. Invalid rows are then
        /// simulated as a batch rename and all rows are summarised. The returned map carries the
        /// row lists, reference data, simulation, summary and effective settings.
        /// </summary>
        public static TokenMap PrecollectProjectData(RevitDoc doc, System.Collections.Generic.IDictionary<string, object> options = null, Action<int, int, string> progress = null, Func<bool> isCancelled = null, string lang = "tr")
        {
            progress?.Invoke(5, 100, "Denetim seçenekleri okunuyor...");
            if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");

            var settings = LoadSettings();

            // Reads an integer column index from options, parsed with the invariant culture. A
            // missing or non-numeric value uses the fallback, so code_col defaults to 0, desc_col
            // to 1 and category_col to -1.
            int Column(string key, int fallback)
            {
                return options != null && options.TryGetValue(key, out var raw) && int.TryParse(TurkishText.ToUnicode(raw), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : fallback;
            }

            // Prefix precedence is the naming_prefix option, then the prefix option, then the
            // saved naming_prefix. A blank option falls through to the next, because
            // GetStringOption ignores whitespace-only values.
            var prefix = GetStringOption(options, "naming_prefix", GetStringOption(options, "prefix", TurkishText.ToUnicode(settings.TryGetValue("naming_prefix", out var savedPrefix) ? savedPrefix : "")));
            // A separator option of exactly one space is kept as is, because GetStringOption trims
            // values and would turn ' ' into an empty string and fall back. Any other value goes
            // through GetStringOption with the saved separator as fallback.
            var separator = (options != null && options.TryGetValue("separator", out var sepObj) && sepObj != null ? TurkishText.ToUnicode(sepObj) : string.Empty) == " " ? " " : GetStringOption(options, "separator", TurkishText.ToUnicode(settings.TryGetValue("separator", out var savedSeparator) ? savedSeparator : "_"));
            // A separator that is still empty after both lookups becomes the underscore.
            if (string.IsNullOrEmpty(separator)) separator = "_";

            // A saved boolean is used only if it is stored as a bool; any other stored type falls
            // back to true.
            bool asciiOnly = GetBoolOption(options, "ascii_only", settings.TryGetValue("ascii_only", out var savedAscii) && savedAscii is bool savedAsciiValue ? savedAsciiValue : true);
            bool allowSpaces = GetBoolOption(options, "allow_spaces", settings.TryGetValue("allow_spaces", out var savedSpaces) && savedSpaces is bool savedSpacesValue ? savedSpacesValue : true);
            // These options have no saved setting, so they default to off or empty on every call
            // that omits them.
            bool stripCopy = GetBoolOption(options, "strip_copy", false);
            bool enforceUpper = GetBoolOption(options, "enforce_upper", false);
            bool useCsvMapping = GetBoolOption(options, "use_csv_mapping", false);
            string findText = GetStringOption(options, "find_text", string.Empty);
            string replaceText = GetStringOption(options, "replace_text", string.Empty);

            string csvPath = GetStringOption(options, "csv_path", TurkishText.ToUnicode(settings.TryGetValue("csv_path", out var savedCsvPath) ? savedCsvPath : ""));
            string csvDelimiter = GetStringOption(options, "csv_delimiter", TurkishText.ToUnicode(settings.TryGetValue("csv_delimiter", out var savedDelimiter) ? savedDelimiter : "auto"));
            string referencePreset = GetStringOption(options, "reference_preset", "custom");

            bool catFamilies = GetBoolOption(options, "cat_families", true);
            // The cat_walltypes option gates all four system type classes, not only wall types.
            bool catTypes = GetBoolOption(options, "cat_walltypes", true);
            bool catMaterials = GetBoolOption(options, "cat_materials", true);
            bool catViews = GetBoolOption(options, "cat_views", true);
            bool catSheets = GetBoolOption(options, "cat_sheets", true);
            bool catLevels = GetBoolOption(options, "cat_levels", true);

            progress?.Invoke(12, 100, "Referans CSV/JSON kurallari yükleniyor...");
            // The reference is loaded whether or not use_csv_mapping is on, and it is returned
            // under csv, where the report's rules tab reads it. With the fallback flag set, a
            // saved path that no longer exists loads the bundled reference instead of throwing.
            var csv = LoadCsvConventions(
                string.IsNullOrWhiteSpace(csvPath) ? null : csvPath,
                csvDelimiter,
                Column("code_col", 0),
                Column("desc_col", 1),
                Column("category_col", -1),
                GetBoolOption(options, "csv_has_header", true),
                referencePreset,
                fallbackToBundledIfMissing: true);

            // The family and type scan reports into the band from 20 to 48 through ScaleProgress.
            var families = (catFamilies || catTypes)
                ? ValidateFamiliesInProject(doc, prefix, separator, asciiOnly, findText, replaceText, stripCopy, enforceUpper, allowSpaces,
                    ScaleProgress(progress, 20, 28), includeFamilies: catFamilies, includeSystemTypes: catTypes, isCancelled: isCancelled)
                : new List<TokenMap>();

            progress?.Invoke(50, 100, "Malzeme adlandirmasi denetleniyor...");
            // Materials map into the band from 50 to 68. The file-health scan gets no scaled
            // callback, only the fixed step reported before it.
            var materials = catMaterials
                ? ValidateMaterialsInProject(doc, prefix, asciiOnly, findText, replaceText, stripCopy, enforceUpper,
                    ScaleProgress(progress, 50, 18), isCancelled, separator)
                : new List<TokenMap>();

            progress?.Invoke(70, 100, "Görünüm, pafta ve katlar taranıyor...");
            var fileHealth = (catViews || catSheets || catLevels)
                ? CollectFileHealthData(doc, prefix, separator, asciiOnly, catViews, catSheets, findText, replaceText, catLevels, stripCopy, enforceUpper, isCancelled)
                : new List<TokenMap>();

            // A last cancellation check before the mapping and the simulation, which are not given
            // the callback.
            if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");

            int matchedCount = 0;
            if (useCsvMapping)
            {
                progress?.Invoke(84, 100, "Referans sözlük eşleştirmesi uygulanıyor...");
                // allForCsv holds the same row dictionaries as the three lists, so any change the
                // mapping makes to a row also shows in families, materials and fileHealth. The
                // count it returns is stored as csv_matched_count.
                var allForCsv = new List<TokenMap>(families.Count + materials.Count + fileHealth.Count);
                allForCsv.AddRange(families);
                allForCsv.AddRange(materials);
                allForCsv.AddRange(fileHealth);
                matchedCount = TemplateControllerHistory.ApplyReferenceDictionaryMapping(allForCsv, csv, prefix, separator, asciiOnly, findText, replaceText, stripCopy, enforceUpper, lang);
            }

            progress?.Invoke(92, 100, "Denetim özeti derleniyor...");
            // Only rows not marked valid go into the simulation. currentNames lists the names of
            // every audited row, valid or not, so the simulation also sees names that will stay as
            // they are.
            var allRows = families.Concat(materials).Concat(fileHealth).Where(r => !(r["is_valid"] is bool b && b)).Cast<IDictionary<string, object>>().ToList();
            var currentNames = families.Concat(materials).Concat(fileHealth).Select(r => TurkishText.ToUnicode(r["current_name"])).ToList();
            var simulation = TemplateControllerRules.SimulateBatchNamingCollisionFreePlan(allRows, currentNames);
            // The summary is computed over all rows in each list, not only the invalid ones.
            var execHealth = TemplateControllerRules.SummarizeNamingControllerExecutiveHealth(families.Cast<IDictionary<string, object>>(), materials.Cast<IDictionary<string, object>>(), fileHealth.Cast<IDictionary<string, object>>());

            // options is copied into a new dictionary, so later edits to the caller's map do not
            // change the returned audit. A null options gives an empty map, and a null document
            // gives the default model title.
            return new TokenMap
            {
                ["families"] = families,
                ["materials"] = materials,
                ["file_health"] = fileHealth,
                ["csv"] = csv,
                ["simulation"] = simulation,
                ["exec_health"] = execHealth,
                ["prefix"] = prefix,
                ["separator"] = separator,
                ["ascii_only"] = asciiOnly,
                ["allow_spaces"] = allowSpaces,
                ["strip_copy"] = stripCopy,
                ["enforce_upper"] = enforceUpper,
                ["use_csv_mapping"] = useCsvMapping,
                ["csv_matched_count"] = matchedCount,
                ["model_title"] = doc?.Title ?? "Revit BIM Model",
                ["options"] = options != null ? new Dictionary<string, object>(options) : new Dictionary<string, object>(),
            };
        }

        /// <summary>
        /// Renames one element after the target passes EvaluateTargetNameForRename, writing the
        /// rule's normalized_name rather than targetName itself. Returns false with a message for a
        /// null element, a read-only document, a rejected name or any exception from the Name
        /// setter. An element that already has the normalized name returns true without writing.
        /// Revit only accepts the write inside an open transaction, which BatchRenameElements
        /// provides.
        /// </summary>
        public static bool RenameElementUsingAccessor(Element elem, string targetName, out string error)
        {
            error = string.Empty;
            if (elem is null)
            {
                error = "Element not found.";
                return false;
            }
            if (elem.Document.IsReadOnly)
            {
                error = "Element is read-only.";
                return false;
            }

            var eval = TemplateControllerRules.EvaluateTargetNameForRename(targetName, false);
            bool isAllowed = (eval["is_allowed"] is bool b && b);
            if (!isAllowed)
            {
                error = TurkishText.ToUnicode(eval["error_message"]);
                // A rejection that comes without a message still reports a generic reason.
                if (string.IsNullOrWhiteSpace(error)) error = "Target name is empty or invalid.";
                return false;
            }

            var normalized = TurkishText.ToUnicode(eval["normalized_name"]);
            try
            {
                if (string.Equals(elem.Name, normalized, StringComparison.Ordinal)) return true;
                elem.Name = normalized;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Applies a rename plan to the model in one checked transaction.
        /// SimulateBatchNamingCollisionFreePlan turns the candidate rows into operations. Each
        /// operation's element must still exist and still carry its reviewed current_name, checked
        /// once before the transaction and again inside it, or the whole call throws. A
        /// verification delegate then confirms that each renamed element keeps its UniqueId and its
        /// new name. The result counts renamed and unchanged items and includes rollback entries
        /// built from the simulation's rollback_map.
        /// </summary>
        public static TokenMap BatchRenameElements(
            RevitDoc doc,
            IEnumerable<IDictionary<string, object>> candidates,
            string transactionName = TxBatchRename,
            Action<int, int, string> progress = null,
            Func<bool> isCancelled = null)
        {
            // Null candidates are treated as an empty batch.
            var items = candidates?.ToList() ?? new List<IDictionary<string, object>>();
            var simulation = TemplateControllerRules.SimulateBatchNamingCollisionFreePlan(items);
            var operations = simulation["operations"] as List<TokenMap> ?? new List<TokenMap>();

            var renamed = 0;
            // skipped starts from the simulation's unchanged_count, not from the number of rows.
            var skipped = Convert.ToInt32(simulation["unchanged_count"], CultureInfo.InvariantCulture);
            var failed = 0;
            var errors = new List<string>();

            // With no document, or nothing to rename, skipped reports every candidate row and the
            // rollback map is passed through, but no rollback entries are built.
            if (doc is null || operations.Count == 0)
            {
                return new TokenMap
                {
                    ["renamed"] = 0,
                    ["skipped"] = items.Count,
                    ["failed"] = 0,
                    ["errors"] = errors,
                    ["rollback_map"] = simulation["rollback_map"],
                    ["rollback_entries"] = new List<TokenMap>(),
                };
            }

            if (isCancelled?.Invoke() == true) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");

            // Atomic pre-validation - zero-touch strict protection
            foreach (var op in operations)
            {
                // This check runs before any transaction is opened, so a stale plan fails without
                // touching the model. A name edited since the audit, or a deleted element, aborts
                // the whole batch rather than skipping that one row.
                if (isCancelled?.Invoke() == true) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                var elemId = Ids.SafeValue(op["element_id"], 0L);
                var elem = doc.GetElement(Ids.Create(elemId));
                if (elem is null || !elem.IsValidObject || elem.Name != TurkishText.ToUnicode(op["current_name"]))
                {
                    throw new InvalidOperationException("A naming target changed after review. Refresh naming validation before applying.");
                }
            }

            // Execute batch renames inside ONE atomic Transaction with commit-time post-validation
            var retained = new List<(ElementId ElementId, string UniqueId, string Name)>();
            var spaceWarningNames = new List<string>();
            // ExecuteChecked receives the transaction name, a delegate that performs the renames,
            // and a verification delegate that returns true or throws. A blank transactionName
            // falls back to TxBatchRename.
            Veltavex.Shared.Revit.Transactions.ExecuteChecked(doc, string.IsNullOrWhiteSpace(transactionName) ? TxBatchRename : transactionName, () =>
            {
                // Revalidate against the live transaction snapshot before changing the model.
                foreach (var op in operations)
                {
                    if (isCancelled?.Invoke() == true) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                    var elemId = Ids.SafeValue(op["element_id"], 0L);
                    var elem = doc.GetElement(Ids.Create(elemId));
                    if (elem is null || !elem.IsValidObject || elem.Name != TurkishText.ToUnicode(op["current_name"]))
                        throw new InvalidOperationException("A naming target changed after review. Refresh naming validation before applying.");
                }

                var totalOps = operations.Count;
                foreach (var op in operations)
                {
                    if (isCancelled?.Invoke() == true) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                    var elemId = Ids.SafeValue(op["element_id"], 0L);
                    var elem = doc.GetElement(Ids.Create(elemId));
                    // final_name comes from the simulation and is normalized once more here. The
                    // normalized target is the value recorded for the verification pass.
                    var target = TemplateControllerRules.NormalizeEditableTargetName(TurkishText.ToUnicode(op["final_name"]), false);

                    // Progress counts the renames done so far plus one; for example, the third of
                    // 40 operations reports (3, 40). Math.Max keeps the reported total at least 1.
                    progress?.Invoke(renamed + 1, Math.Max(1, totalOps), $"Öğe adı hazırlanıyor ({renamed + 1}/{totalOps}): {target}");
                    // A single failed rename throws, so no further renames are attempted and the
                    // message carries the reason from RenameElementUsingAccessor.
                    if (!RenameElementUsingAccessor(elem, target, out var renameError))
                    {
                        throw new InvalidOperationException("Naming change failed: " + renameError);
                    }

                    // The UniqueId is kept so the verification pass can confirm that the element
                    // found at that id is still the same element.
                    retained.Add((elem.Id, elem.UniqueId, target));
                    // Targets containing spaces are still renamed; they are also collected and
                    // returned as warnings with a count.
                    if (target.Contains(' ')) spaceWarningNames.Add(target);
                    renamed++;
                }
                // The last progress step is sent at full count just before the work delegate
                // returns.
                progress?.Invoke(totalOps, Math.Max(1, totalOps), $"Revit modeli yeniden oluşturuluyor ve {totalOps} adlandırma kaydediliyor (büyük modellerde 1-3 dk sürebilir)...");
            }, () =>
            {
                // Revalidate after commit
                foreach (var item in retained)
                {
                    var now = doc.GetElement(item.ElementId);
                    if (now is null || now.UniqueId != item.UniqueId || now.Name != item.Name)
                        throw new InvalidOperationException("A naming change did not persist after commit.");
                }
                return true;
            });

            // Rollback entries are built from the simulation's map and the original candidate
            // rows, and only after the transaction call returns without throwing.
            var rollbackEntries = TemplateControllerHistory.BuildRollbackEntries(simulation["rollback_map"] as IDictionary<string, string>, items);

            return new TokenMap
            {
                ["renamed"] = renamed,
                ["skipped"] = skipped,
                ["failed"] = failed,
                ["errors"] = errors,
                ["space_warning_count"] = spaceWarningNames.Count,
                ["warnings"] = spaceWarningNames,
                ["rollback_map"] = simulation["rollback_map"],
                ["rollback_entries"] = rollbackEntries,
            };
        }

        /// <summary>Toplu ISO 19650 standartlaştırma uygular — Family, Malzeme ve/veya Dosya Hijyeni</summary>
        public static TokenMap BatchStandardizeInvalidNamingDirect(RevitDoc doc,
            bool doFamilies = true,
            bool doMaterials = true,
            bool doFileHealth = false,
            string prefix = null,
            string separator = "_",
            bool asciiOnly = true,
            string transactionName = null,
            bool allowSpacesWithWarning = false,
            Action<int, int, string> progress = null)
        {
            // Gathers rows that are both invalid and renameable from each enabled scanner, then
            // passes them to BatchRenameElements with no cancellation callback. Find/replace,
            // strip-copy and upper-case options are not passed to the scanners, so their
            // suggestions come only from the prefix, separator, ASCII and space rules.
            var candidates = new List<IDictionary<string, object>>();

            if (doFamilies)
            {
                progress?.Invoke(10, 100, "Geçersiz family adları taranıyor...");
                var famRows = ValidateFamiliesInProject(doc, prefix, separator, asciiOnly, allowSpacesWithWarning: allowSpacesWithWarning, progress: ScaleProgress(progress, 10, 20));
                // A row becomes a candidate only if is_valid is not true and can_rename is true,
                // so elements in a read-only document add nothing.
                candidates.AddRange(famRows.Where(r => !(r["is_valid"] is bool b && b) && r["can_rename"] is bool cb && cb));
            }

            if (doMaterials)
            {
                progress?.Invoke(30, 100, "Geçersiz malzeme adları taranıyor...");
                var matRows = ValidateMaterialsInProject(doc, prefix, asciiOnly, progress: ScaleProgress(progress, 30, 15), separator: separator);
                candidates.AddRange(matRows.Where(r => !(r["is_valid"] is bool b && b) && r["can_rename"] is bool cb && cb));
            }

            if (doFileHealth)
            {
                progress?.Invoke(45, 100, "Görünüm, pafta ve çizgi adları taranıyor...");
                // File health always includes views and sheets here, and it includes levels
                // through the parameter default.
                var hlthRows = CollectFileHealthData(doc, prefix, separator, asciiOnly, includeViews: true, includeSheets: true);
                candidates.AddRange(hlthRows.Where(r => !(r["is_valid"] is bool b && b) && r["can_rename"] is bool cb && cb));
            }

            // An explicit transactionName always wins. Otherwise, exactly one enabled scope picks
            // its own name, and any other combination, including no scopes at all, uses
            // TxStandardizeAll.
            var tx = transactionName ?? (doFamilies && !doMaterials && !doFileHealth ? TxStandardizeFamilies : !doFamilies && doMaterials && !doFileHealth ? TxStandardizeMaterials : !doFamilies && !doMaterials && doFileHealth ? TxFixFileHealth : TxStandardizeAll);
            progress?.Invoke(55, 100, "Toplu adlandırma uygulanıyor...");
            // The rename phase reports into the band from 55 to 100.
            return BatchRenameElements(doc, candidates, tx, ScaleProgress(progress, 55, 45));
        }

        /// <summary>
        /// A wrapper for a single id. An id of zero or below, or a missing document, selects
        /// nothing and returns 0.
        /// </summary>
        public static int SelectNamingInstancesDirect(Autodesk.Revit.UI.UIDocument uiDoc, long elementId)
        {
            if (uiDoc?.Document is null || elementId <= 0) return 0;
            return SelectNamingInstancesBatchDirect(uiDoc, new[] { elementId });
        }

        /// <summary>
        /// Turns audited ids into a model selection of their instances. A family expands to the
        /// instances of its symbols, an element type expands to every non-type element of that
        /// type, and any other element selects itself. When nothing is found, the audited elements
        /// themselves are selected. Returns the number of ids handed to the selection.
        /// </summary>
        public static int SelectNamingInstancesBatchDirect(Autodesk.Revit.UI.UIDocument uiDoc, IEnumerable<long> elementIds, Action<int, int, string> progress = null, Func<bool> isCancelled = null)
        {
            if (uiDoc?.Document is null || elementIds is null) return 0;
            var doc = uiDoc.Document;

            // Non-positive ids are dropped and duplicates removed before any lookup.
            var candidateIds = elementIds.Where(id => id > 0).Distinct().ToList();
            if (candidateIds.Count == 0) return 0;

            var typeIds = new HashSet<ElementId>();
            var systemTypeIds = new HashSet<ElementId>();
            var selectedIds = new HashSet<ElementId>();

            foreach (var id in candidateIds)
            {
                if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                var element = doc.GetElement(Ids.Create(id));
                if (element is null) continue;
                if (element is Family family)
                {
                    // A family with no symbols is selected directly, since it has no instances to
                    // expand to.
                    var symbols = family.GetFamilySymbolIds();
                    if (symbols is not null && symbols.Count > 0)
                    {
                        foreach (var sid in symbols) typeIds.Add(sid);
                    }
                    else
                    {
                        selectedIds.Add(family.Id);
                    }
                }
                else if (element is ElementType eType)
                {
                    systemTypeIds.Add(eType.Id);
                }
                else
                {
                    selectedIds.Add(element.Id);
                }
            }

            if (typeIds.Count > 0)
            {
                progress?.Invoke(35, 100, "Family örnekleri taranıyor...");
                var matchedFamilyInstances = new HashSet<ElementId>();
                // One pass over every FamilyInstance, matched by type id against all symbol ids
                // collected above.
                foreach (var fi in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.FamilyInstance)).Cast<Autodesk.Revit.DB.FamilyInstance>())
                {
                    if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                    if (typeIds.Contains(fi.GetTypeId()))
                        matchedFamilyInstances.Add(fi.Id);
                }
                foreach (var fid in matchedFamilyInstances) selectedIds.Add(fid);
            }

            if (systemTypeIds.Count > 0)
            {
                progress?.Invoke(65, 100, "Sistem tipi örnekleri taranıyor...");
                // Every non-type element in the document is visited, whatever its category, and
                // matched by type id.
                foreach (var element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    if (isCancelled != null && isCancelled()) throw new OperationCanceledException("İşlem kullanıcı tarafından iptal edildi.");
                    if (systemTypeIds.Contains(element.GetTypeId()))
                        selectedIds.Add(element.Id);
                }
            }

            // Fallback for when nothing matched, such as a wall type with no placed walls: the
            // type or family element itself is selected.
            if (selectedIds.Count == 0)
            {
                foreach (var id in candidateIds)
                {
                    var e = doc.GetElement(Ids.Create(id));
                    if (e is not null) selectedIds.Add(e.Id);
                }
            }

            var finalIds = selectedIds.ToList();

            // Any exception from setting the selection or showing the elements is swallowed, and
            // the count is returned either way.
            try
            {
                uiDoc.Selection.SetElementIds(finalIds);
                // The view zooms to the selection only when it has between 1 and 25 elements;
                // larger selections are set without moving the view.
                if (finalIds.Count > 0 && finalIds.Count <= 25) uiDoc.ShowElements(finalIds);
            }
            catch { }

            return finalIds.Count;
        }

        /// <summary>
        /// Makes a view or sheet the active view and returns a confirmation message. lang only
        /// picks English or Turkish messages. An invalid id, a non-view element, an invalid object
        /// or a view template throws InvalidOperationException.
        /// </summary>
        public static string OpenViewDirect(Autodesk.Revit.UI.UIDocument uiDoc, long elementId, string lang = "tr")
        {
            var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
            if (uiDoc?.Document is null || elementId <= 0) throw new System.InvalidOperationException(isEn ? "No valid view selected." : "Açılacak geçerli bir görünüş seçilmedi.");
            var elem = uiDoc.Document.GetElement(Ids.Create(elementId));
            if (elem is not Autodesk.Revit.DB.View view || !view.IsValidObject || view.IsTemplate)
                throw new System.InvalidOperationException(isEn ? "Target element is not an openable View / Sheet (or is a View Template)." : "Hedef eleman açılabilir bir Görünüş / Pafta değil (veya bir View Template şablonu).");

            uiDoc.ActiveView = view;
            return isEn ? $"Opened view: {view.Name}" : $"Görünüş açıldı: {view.Name}";
        }

                /// <summary>
                /// Writes the audit rows to CSV or XLSX and returns the final path; any format
                /// other than xlsx means CSV. An existing folder gets a timestamped report name
                /// inside it, and a file path with another extension has its extension replaced. An
                /// empty path goes to the user reports directory with a timestamped name. For
                /// example, reports/audit.txt with format csv becomes reports/audit.csv.
                /// </summary>
                public static string ExportNamingAuditDirect(System.Collections.Generic.IDictionary<string, object> auditData, string exportPath = null, string format = "csv")
        {
            var ext = string.Equals(format, "xlsx", StringComparison.OrdinalIgnoreCase) ? ".xlsx" : ".csv";
            var path = (exportPath ?? string.Empty).Trim();
            // An existing folder gets the default report name inside it.
            if (path.Length > 0 && Directory.Exists(path))
                path = Path.Combine(path, "Naming_Validation_Report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ext);
            if (path.Length > 0 && !string.Equals(Path.GetExtension(path), ext, StringComparison.OrdinalIgnoreCase))
            {
                path = Path.ChangeExtension(path, ext);
            }
            if (string.IsNullOrEmpty(path))
            {
                var tsDef = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                path = Path.Combine(UserConfig.UserDirectory("reports"), $"Naming_Validation_Report_{tsDef}{ext}");
            }

            var rows = new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
            // Rows are taken from families, then materials, then file_health. A value that is not
            // an enumerable of IDictionary<string, object> is skipped without error.
            if (auditData.TryGetValue("families", out var fObj) && fObj is System.Collections.Generic.IEnumerable<System.Collections.Generic.IDictionary<string, object>> fRows) rows.AddRange(fRows);
            if (auditData.TryGetValue("materials", out var mObj) && mObj is System.Collections.Generic.IEnumerable<System.Collections.Generic.IDictionary<string, object>> mRows) rows.AddRange(mRows);
            if (auditData.TryGetValue("file_health", out var hObj) && hObj is System.Collections.Generic.IEnumerable<System.Collections.Generic.IDictionary<string, object>> hRows) rows.AddRange(hRows);

            if (ext == ".xlsx")
            {
                // headersX and keysX are parallel arrays: header i is filled from key i, and a
                // missing key becomes empty text.
                var headersX = new[] { "ElementId", "Section", "Category", "CurrentName", "SuggestedName", "Status", "RuleMessage", "UniFormatCode", "MasterFormatCode" };
                var keysX = new[] { "element_id", "section", "category", "current_name", "suggested_name", "status", "reason", "uniformat_code", "masterformat_code" };
                var dataX = rows.Select(row => (IDictionary<string, object>)headersX.Select((h, i) => new { header = h, value = (object)TurkishText.ToUnicode(row.TryGetValue(keysX[i], out var v) ? v : string.Empty) }).ToDictionary(cell => cell.header, cell => cell.value)).ToList();
                // The Excel branch hands header-keyed dictionaries to ReportExport.ExportReport
                // and returns without building the CSV text.
                Veltavex.Shared.Reports.ReportExport.ExportReport(
                    headersX,
                    dataX,
                    path,
                    "Excel",
                    null,
                    "Naming Audit");
                return path;
            }

            var sb = new StringBuilder();
            // The header order must match the field order in the Join below, because fields are
            // written by position.
            sb.AppendLine("ElementId,Section,Category,CurrentName,SuggestedName,Status,RuleMessage,UniFormatCode,MasterFormatCode");

            foreach (var row in rows)
            {
                // Every field goes through CsvEscape, so each value is quoted whatever its
                // content, including the numeric id.
                var line = string.Join(",",
                    CsvEscape(TurkishText.ToUnicode(row.TryGetValue("element_id", out var v1) ? v1 : "")),
                    CsvEscape(TurkishText.ToUnicode(row.TryGetValue("section", out var v2) ? v2 : "")),
                    CsvEscape(TurkishText.ToUnicode(row.TryGetValue("category", out var v3) ? v3 : "")),
                    CsvEscape(TurkishText.ToUnicode(row.TryGetValue("current_name", out var v4) ? v4 : "")),
                    CsvEscape(TurkishText.ToUnicode(row.TryGetValue("suggested_name", out var v5) ? v5 : "")),
                    CsvEscape(TurkishText.ToUnicode(row.TryGetValue("status", out var v6) ? v6 : "")),
                    CsvEscape(TurkishText.ToUnicode(row.TryGetValue("reason", out var v7) ? v7 : "")),
                    CsvEscape(TurkishText.ToUnicode(row.TryGetValue("uniformat_code", out var v8) ? v8 : "")),
                    CsvEscape(TurkishText.ToUnicode(row.TryGetValue("masterformat_code", out var v9) ? v9 : ""))
                );
                sb.AppendLine(line);
            }

            // The UTF-8 byte order mark is prepended by hand because Encoding.GetBytes does not
            // emit one.
            var preamble = System.Text.Encoding.UTF8.GetPreamble();
            var dataBytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
            var allBytes = new byte[preamble.Length + dataBytes.Length];
            System.Buffer.BlockCopy(preamble, 0, allBytes, 0, preamble.Length);
            System.Buffer.BlockCopy(dataBytes, 0, allBytes, preamble.Length, dataBytes.Length);
            // The whole file is written in a single UserConfig.AtomicWriteBytes call.
            UserConfig.AtomicWriteBytes(path, allBytes);

            return path;
        }

        /// <summary>
        /// Always wraps the value in double quotes and doubles any embedded quotes, so a"b becomes
        /// "a""b". Null or empty becomes a bare pair of quotes.
        /// </summary>
        private static string CsvEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return "\"\"";
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

                /// <summary>Tool-specific executive health cards + charts for the studio lower deck.</summary>
        public static string BuildToolSpecificStudioDeckHtml(string lang = "tr")
        {
            // Passes null options and null reference data, so the deck is built without a live
            // audit.
            return TemplateControllerRules.BuildNamingControllerDeckHtml(null, null, lang);
        }

        /// <summary>Tool-specific executive health cards + charts using live audit options and CSV summary.</summary>
        public static string BuildToolSpecificStudioDeckHtml(System.Collections.Generic.IDictionary<string, object> options, System.Collections.Generic.IDictionary<string, object> csvData, string lang = "tr")
        {
            // RenderNamingControllerHtmlReport calls this overload with the audit's options and
            // the loaded reference map.
            return TemplateControllerRules.BuildNamingControllerDeckHtml(options, csvData, lang);
        }

        /// <summary>
        /// Builds the full studio HTML page from an audit map such as PrecollectProjectData
        /// returns, plus the optional dryrun_preview, rollback_batches, history_snapshots and
        /// standby keys. Dynamic text goes through EscapeHtml. CSS braces in the template are
        /// doubled because the page is one interpolated verbatim string. The page and the tool deck
        /// are then passed to ThemeShell.EnhanceStudioHtmlForWebView.
        /// </summary>
        public static string RenderNamingControllerHtmlReport(System.Collections.Generic.IDictionary<string, object> auditData, string lang = "tr")
        {
            // A null audit map renders an empty report instead of throwing.
            var r = auditData ?? new System.Collections.Generic.Dictionary<string, object>();
            var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", System.StringComparison.OrdinalIgnoreCase);
            string T(string sl, string st) => isEn ? st : sl;
            string Esc(string s) => TemplateControllerRules.EscapeHtml(s);
            var langCode = isEn ? "en" : "tr";

            // Row lists are matched as IEnumerable<Dictionary<string, object>>, which the
            // List<TokenMap> values from PrecollectProjectData satisfy.
            var families = r.TryGetValue("families", out var fObj) && fObj is System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object>> famsEnum ? famsEnum.ToList() : new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            var materials = r.TryGetValue("materials", out var mObj) && mObj is System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object>> matsEnum ? matsEnum.ToList() : new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            var fileHealth = r.TryGetValue("file_health", out var hObj) && hObj is System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object>> healthEnum ? healthEnum.ToList() : new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            // A supplied exec_health is used as is; otherwise the summary is recomputed from the
            // three row lists.
            var execHealth = r.TryGetValue("exec_health", out var execObj) && execObj is System.Collections.Generic.IDictionary<string, object> ex ? ex : TemplateControllerRules.SummarizeNamingControllerExecutiveHealth(families, materials, fileHealth);

            // The summary must hold total_audited, total_invalid, total_fixable and
            // overall_compliance_pct, which are read by indexer. Only total_valid is optional.
            int totalAudited = System.Convert.ToInt32(execHealth["total_audited"], CultureInfo.InvariantCulture);
            int validCount = execHealth.TryGetValue("total_valid", out var vc) && vc != null ? System.Convert.ToInt32(vc, CultureInfo.InvariantCulture) : System.Math.Max(0, totalAudited - System.Convert.ToInt32(execHealth["total_invalid"], CultureInfo.InvariantCulture));
            int totalInvalid = System.Convert.ToInt32(execHealth["total_invalid"], CultureInfo.InvariantCulture);
            int totalFixable = System.Convert.ToInt32(execHealth["total_fixable"], CultureInfo.InvariantCulture);
            double overallPct = System.Convert.ToDouble(execHealth["overall_compliance_pct"], CultureInfo.InvariantCulture);
            // Standby shows only when the flag is truthy and nothing was audited, so a standby
            // flag left over after a real scan has no effect.
            bool isStandby = r.TryGetValue("standby", out var sVal) && PyText.Truthy(sVal) && totalAudited == 0;
            var modelTitle = r.TryGetValue("model_title", out var mtObj) && mtObj != null && !string.IsNullOrWhiteSpace(TurkishText.ToUnicode(mtObj)) ? TurkishText.ToUnicode(mtObj) : "Revit BIM Model";
            int csvMatchedCount = r.TryGetValue("csv_matched_count", out var cmObj) && cmObj != null ? System.Convert.ToInt32(cmObj, CultureInfo.InvariantCulture) : 0;
            bool csvMappingActive = r.TryGetValue("use_csv_mapping", out var cmaObj) && cmaObj is bool cmaVal && cmaVal;

            var gaugeSvg = TemplateControllerRules.RenderNamingIso19650ComplianceGaugeSvg(execHealth, langCode);
            var donutSvg = TemplateControllerRules.RenderNamingIso19650DonutSvg(execHealth, langCode);

            // Filter-pill counts: every material row counts as a material. In the family section,
            // kind Family counts as a family and any other kind as a system type. In the health
            // section, sheets and levels share one count, and all other kinds, templates and
            // schedules included, count as views.
            int familyCount = 0, typeCount = 0, materialCount = materials.Count, viewCount = 0, sheetCount = 0;
            var sb = new StringBuilder();
            foreach (var (section, rowsList) in new[] { ("family", families), ("material", materials), ("health", fileHealth) })
            {
                foreach (var row in rowsList)
                {
                    // The string id falls back to element_id, then to empty text.
                    var id = TurkishText.ToUnicode(row.TryGetValue("id", out var rid) ? rid : (row.TryGetValue("element_id", out var reid) ? reid : ""));
                    var sectionLabel = TurkishText.ToUnicode(row.TryGetValue("section", out var secO) ? secO : section);
                    var elementKind = row.TryGetValue("element_kind", out var ekO) ? TurkishText.ToUnicode(ekO) : section;
                    var category = TurkishText.ToUnicode(row.TryGetValue("category", out var catO) ? catO : "");
                    var current = TurkishText.ToUnicode(row.TryGetValue("current_name", out var curO) ? curO : "");
                    var suggested = TurkishText.ToUnicode(row.TryGetValue("suggested_name", out var sugO) ? sugO : "");
                    var status = TurkishText.ToUnicode(row.TryGetValue("status", out var stO) ? stO : "");
                    var reason = TurkishText.ToUnicode(row.TryGetValue("reason", out var rsnO) ? rsnO : "");
                    var refCode = row.TryGetValue("ref_code", out var rcO) ? TurkishText.ToUnicode(rcO) : "";

                    bool isValid = row.TryGetValue("is_valid", out var ivObj) && ivObj is bool iv && iv;
                    bool hasSpaceWarning = row.TryGetValue("has_space_warning", out var swObj) && swObj is bool sw && sw;

                    if (section == "family") { if (string.Equals(elementKind, "Family", StringComparison.Ordinal)) familyCount++; else typeCount++; }
                    else if (section == "health") { if (elementKind == "ViewSheet" || elementKind == "Level") sheetCount++; else viewCount++; }

                    // Ordinal comparison, so a difference only in case still counts as a needed
                    // rename.
                    bool isRenameNeeded = !string.Equals(current, suggested, StringComparison.Ordinal);
                    var inlineDiffHtml = TemplateControllerRules.RenderNamingInlineDiffHtml(current, suggested);

                    // Invalid takes precedence over the space warning when choosing the badge
                    // class.
                    var statusBadgeClass = !isValid ? "badge-invalid" : (hasSpaceWarning ? "badge-warn" : "badge-valid");
                    var refBadge = !string.IsNullOrEmpty(refCode) ? $"<div><span class=\"nc-ref-pill\">{Esc(T("Sözlük", "Ref"))}: {Esc(refCode)}</span></div>" : string.Empty;

                    // Only View, ViewSheet and ViewSchedule rows get an open-view button.
                    // Templates, levels and all other kinds get a select button.
                    var actBtn = (elementKind == "View" || elementKind == "ViewSheet" || elementKind == "ViewSchedule") 
                        ? $"<button type=\"button\" class=\"nc-row-act\" onclick=\"if(window.ncOpenView)window.ncOpenView('{Esc(id)}')\">{Esc(T("Görünümü Aç", "Open View"))}</button>"
                        : $"<button type=\"button\" class=\"nc-row-act\" onclick=\"if(window.ncSelectSingle)window.ncSelectSingle('{Esc(id)}')\">{Esc(T("Modelde Seç", "Select"))}</button>";

                    // A row is pre-checked, and marked with data-fixable 1, only when it is
                    // invalid and its suggestion differs from the current name. data-kind carries
                    // the same values the filter pills name, such as kind:Family.
                    sb.AppendLine($@"<tr data-section=""{section}"" data-kind=""{Esc(elementKind)}"" data-valid=""{(isValid ? "1" : "0")}"" data-space-warn=""{(hasSpaceWarning ? "1" : "0")}"" data-fixable=""{(!isValid && isRenameNeeded ? "1" : "0")}"">
  <td><input type=""checkbox"" class=""nc-chk"" data-element-id=""{Esc(id)}"" {(!isValid && isRenameNeeded ? "checked" : "")} /></td>
  <td><span class=""pill"">{Esc(sectionLabel)}</span>{refBadge}</td>
  <td><a class=""id-pill"" href=""revit://veltavex?cmd=focus&amp;ids={Esc(id)}""><code>{Esc(id)}</code></a>{actBtn}</td>
  <td>{Esc(category)}</td>
  <td>{Esc(current)}</td>
  <td>{inlineDiffHtml}<div style=""margin-top:4px;""><input type=""text"" class=""nc-target-input"" data-element-id=""{Esc(id)}"" data-current-name=""{Esc(current)}"" value=""{Esc(suggested)}"" style=""width:100%;font-size:11px;"" /></div></td>
  <td><span class=""{statusBadgeClass}"">{Esc(status)}</span></td>
  <td>{Esc(reason)}</td>
</tr>");
                }
            }

            // An empty table gets one full-width row: the scan prompt in standby, otherwise the
            // no-elements message.
            if (sb.Length == 0)
            {
                var emptyText = isStandby ? T("Henüz tarama çalıştırılmadı. Yukarıdaki 'Projeyi Tara & Doğrula' düğmesine tıklayın.", "No audit run yet. Click 'Scan & Validate Project' above.") : T("Denetlenecek eleman bulunamadı veya seçili kapsamda öğe yok.", "No elements found to audit or all scope sections are hidden.");
                sb.AppendLine($"<tr><td colspan=\"8\" style=\"text-align:center;color:var(--prm-muted,#475569);padding:16px;\">{Esc(emptyText)}</td></tr>");
            }

            var csvSb = new StringBuilder();
            var csvPathStr = "";
            int csvRuleCount = 0;
            IDictionary<string, object> csvDict = null;
            if (r.TryGetValue("csv", out var cObj) && cObj is IDictionary<string, object> cMap)
            {
                csvDict = cMap;
                // Each rule must carry the code, description and section keys, which are read by
                // indexer.
                if (csvDict.TryGetValue("rules", out var rO) && rO is System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object>> rEnum)
                {
                    var rr = rEnum.ToList();
                    csvRuleCount = rr.Count;
                    // csvPathStr is escaped piece by piece here because it is later placed into
                    // the page without further escaping.
                    csvPathStr = rr.Count + " " + T("referans kayıt.", "reference rules.") + " " + Esc(TurkishText.ToUnicode(csvDict.TryGetValue("csv_path", out var pO) ? pO : ""));
                    if (csvDict.TryGetValue("error", out var eO) && !string.IsNullOrWhiteSpace(TurkishText.ToUnicode(eO))) csvPathStr += " — " + Esc(TurkishText.ToUnicode(eO));
                    foreach (var kvp in rr)
                    {
                        var code = TurkishText.ToUnicode(kvp["code"]);
                        var desc = TurkishText.ToUnicode(kvp["description"]);
                        var sec = TurkishText.ToUnicode(kvp["section"]);
                        csvSb.AppendLine($"<tr><td><code>{Esc(code)}</code></td><td>{Esc(desc)}</td><td>{Esc(sec)}</td></tr>");
                    }
                }
            }

            var breakdownGroups = TemplateControllerReportHtml.BuildBreakdownGroups(families.Concat(materials).Concat(fileHealth).ToList(), isEn);
            var chartBarsHtml = new StringBuilder();
            foreach (var (key, label, total, valid, invalid) in breakdownGroups)
            {
                // An empty group shows 100 percent. For example, 3 valid out of 8 gives 37.5,
                // shown as 38% in the label and as a bar width of 37.5%.
                double pct = total > 0 ? System.Math.Round((valid * 100.0) / total, 1) : 100.0;
                chartBarsHtml.Append($@"<div class=""nc-hero-bar-item"">
  <div class=""nc-hero-bar-head""><span>{Esc(label)}</span><span>{valid}/{total} ({pct.ToString("0", CultureInfo.InvariantCulture)}%)</span></div>
  <div class=""nc-hero-bar-track""><div class=""nc-hero-bar-fill"" style=""width:{pct.ToString("0.0", CultureInfo.InvariantCulture)}%""></div></div>
</div>");
            }

            // Dry-Run, Rollback, & Compliance History Sections
            var dryRunSectionHtml = BuildDryRunSectionHtml(r, langCode);
            // rollbackCount comes back through the out parameter and becomes the badge on the
            // third tab.
            var rollbackSectionHtml = BuildRollbackSectionHtml(r, langCode, out int rollbackCount);
            var historySectionHtml = BuildHistorySectionHtml(r, langCode);

            // The audit's options map, or null, is passed on to the tool deck.
            var enVal = r.TryGetValue("options", out var opObj) && opObj is System.Collections.Generic.IDictionary<string, object> opDict ? opDict : null;

            // All three panes are in the page. Only the audit pane starts without display:none,
            // and the tab and pill buttons call window functions only if they are defined.
            var html = $@"<!DOCTYPE html>
<html lang=""{(isEn ? "en" : "tr")}"">
<head>
  <meta charset=""utf-8"" />
  <title>{Esc(T("Naming & Template Controller — Standart İsimlendirme Stüdyosu", "Naming & Template Controller — Standard Naming Studio"))}</title>
  <style>
    :root {{ --nc-bg:#f4f7fb; --nc-card:#ffffff; --nc-alt:#f8fafc; --nc-ink:#0f172a; --nc-muted:#475569; --nc-line:#d6e0eb; --nc-brand:#1d4ed8; }}
    html.prm-dark, html[data-theme='dark'] {{ --nc-bg:#0b111e; --nc-card:#111927; --nc-alt:#172235; --nc-ink:#f8fafc; --nc-muted:#cbd5e1; --nc-line:#263449; --nc-brand:#60a5fa; }}
    body {{ font-family:'Segoe UI', system-ui, sans-serif; background:var(--nc-bg); color:var(--nc-ink); margin:0; padding:16px; }}
    .nc-hero {{ display:grid; grid-template-columns:1.4fr 1fr auto; gap:16px; align-items:center; background:linear-gradient(135deg,#0f172a 0%,#1e3a8a 60%,#1d4ed8 100%); color:#ffffff; border-radius:14px; padding:18px 22px; margin-bottom:14px; box-shadow:0 8px 24px rgba(15,23,42,0.16); }}
    @media(max-width:1020px){{ .nc-hero {{ grid-template-columns:1fr; }} }}
    .nc-hero h1 {{ margin:0 0 4px 0; font-size:19px; color:#ffffff; }}
    .nc-hero p {{ margin:0; font-size:12.5px; color:#cbd5e1; }}
    .nc-hero-pills {{ display:flex; flex-wrap:wrap; gap:6px; margin-top:10px; }}
    .nc-hero-pill {{ display:inline-flex; align-items:center; gap:4px; padding:3px 9px; border-radius:999px; font-size:11px; font-weight:600; background:rgba(255,255,255,0.14); color:#f8fafc; border:1px solid rgba(255,255,255,0.2); }}
    .nc-hero-bars {{ display:flex; flex-direction:column; gap:6px; min-width:220px; }}
    .nc-hero-bar-head {{ display:flex; justify-content:space-between; font-size:11px; color:#e2e8f0; margin-bottom:2px; }}
    .nc-hero-bar-track {{ height:6px; border-radius:999px; background:rgba(255,255,255,0.16); overflow:hidden; }}
    .nc-hero-bar-fill {{ height:100%; background:#38bdf8; border-radius:999px; }}
    .nc-hero-right {{ display:flex; align-items:center; gap:14px; justify-content:flex-end; }}
    .nc-export-wrap {{ position:relative; }}
    .nc-export-trigger {{ background:rgba(255,255,255,0.16); color:#fff; border:1px solid rgba(255,255,255,0.3); border-radius:8px; padding:8px 12px; font-size:12px; font-weight:600; cursor:pointer; display:inline-flex; align-items:center; gap:6px; }}
    .nc-export-menu {{ position:absolute; right:0; top:110%; min-width:220px; background:var(--nc-card); color:var(--nc-ink); border:1px solid var(--nc-line); border-radius:10px; padding:6px; box-shadow:0 10px 30px rgba(15,23,42,0.22); z-index:900; display:none; }}
    .nc-export-menu.is-open {{ display:block; }}
    .nc-export-item {{ width:100%; text-align:left; background:transparent; color:var(--nc-ink); border:0; border-radius:6px; padding:8px 10px; font-size:12px; cursor:pointer; display:block; }}
    .nc-export-item:hover {{ background:var(--nc-alt); color:var(--nc-brand); }}
    .kpi-row {{ display:grid; grid-template-columns:repeat(auto-fit,minmax(180px,1fr)); gap:12px; margin-bottom:12px; }}
    .kpi-card {{ background:var(--nc-card); border:1px solid var(--nc-line); border-top:3px solid var(--nc-brand); border-radius:10px; padding:12px 14px; }}
    .kpi-label {{ font-size:11px; font-weight:700; text-transform:uppercase; color:var(--nc-muted); }}
    .kpi-val {{ font-size:22px; font-weight:800; margin-top:4px; color:var(--nc-ink); }}
    .nc-tabs {{ display:flex; gap:8px; flex-wrap:wrap; margin:12px 0; border-bottom:1px solid var(--nc-line); padding-bottom:8px; }}
    .nc-tab-btn {{ display:inline-flex; align-items:center; gap:7px; padding:8px 14px; border-radius:8px; border:1px solid var(--nc-line); background:var(--nc-card); color:var(--nc-muted); font-size:12.5px; font-weight:600; cursor:pointer; }}
    .nc-tab-btn.is-active {{ background:var(--nc-brand); color:#fff; border-color:var(--nc-brand); }}
    .nc-tab-badge {{ font-size:10.5px; padding:1px 7px; border-radius:999px; background:rgba(148,163,184,0.2); color:inherit; font-weight:700; }}
    .nc-tab-btn.is-active .nc-tab-badge {{ background:rgba(255,255,255,0.22); color:#fff; }}
    .nc-cat-pills {{ display:flex; flex-wrap:wrap; gap:6px; margin-bottom:10px; }}
    .nc-cat-pill {{ padding:5px 10px; border-radius:999px; border:1px solid var(--nc-line); background:var(--nc-card); color:var(--nc-muted); font-size:11.5px; font-weight:600; cursor:pointer; }}
    .nc-cat-pill.is-active {{ background:var(--nc-brand); color:#fff; border-color:var(--nc-brand); }}
    table {{ width:100%; border-collapse:collapse; background:var(--nc-card); border:1px solid var(--nc-line); border-radius:10px; overflow:hidden; font-size:12px; }}
    th, td {{ padding:8px 10px; border-bottom:1px solid var(--nc-line); text-align:left; vertical-align:top; }}
    th {{ background:var(--nc-alt); color:var(--nc-ink); font-weight:700; font-size:11px; text-transform:uppercase; }}
    .diff-tag.old {{ background:#fee2e2; color:#991b1b; padding:1px 5px; border-radius:4px; text-decoration:line-through; }}
    .diff-tag.new {{ background:#dcfce7; color:#166534; padding:1px 5px; border-radius:4px; font-weight:600; }}
    .badge-valid {{ background:#dcfce7; color:#166534; padding:2px 7px; border-radius:999px; font-weight:700; font-size:11px; }}
    .badge-warn {{ background:#fef3c7; color:#92400e; padding:2px 7px; border-radius:999px; font-weight:700; font-size:11px; }}
    .badge-invalid {{ background:#fee2e2; color:#991b1b; padding:2px 7px; border-radius:999px; font-weight:700; font-size:11px; }}
    .nc-ref-pill {{ display:inline-block; margin-top:4px; background:#dbeafe; color:#1e40af; padding:1px 6px; border-radius:4px; font-size:10px; font-weight:700; }}
    .nc-row-act {{ display:block; margin-top:4px; background:var(--nc-alt); color:var(--nc-brand); border:1px solid var(--nc-line); border-radius:5px; padding:2px 7px; font-size:10.5px; font-weight:600; cursor:pointer; }}
    .nc-panel-card {{ background:var(--nc-card); border:1px solid var(--nc-line); border-radius:10px; padding:14px 16px; margin-bottom:14px; }}
    .nc-panel-card h3 {{ margin:0 0 10px 0; font-size:14.5px; color:var(--nc-ink); }}
    .nc-standby-btn {{ background:var(--nc-brand); color:#ffffff; border:0; border-radius:8px; padding:8px 14px; font-size:12.5px; font-weight:700; cursor:pointer; white-space:nowrap; }}
    .nc-pager {{ display:flex; align-items:center; justify-content:space-between; gap:10px; margin-top:10px; padding:10px 12px; background:var(--nc-card); border:1px solid var(--nc-line); border-radius:8px; font-size:12px; }}
    .nc-empty-note {{ color:var(--nc-muted); font-size:12px; padding:6px 0; }}
    .id-pill {{ color:#1D4ED8; font-weight:600; text-decoration:none; }}
    html[data-theme='dark'] .id-pill, html.prm-dark .id-pill {{ color:#93C5FD; }}
  </style>
</head>
<body>
  <header class=""nc-hero"">
    <div>
      <h1>{Esc(T("Template & Naming Controller Stüdyosu", "Template & Naming Controller Studio"))}</h1>
      <p>{Esc(T("ISO 19650, UniFormat & MasterFormat kurumsal BIM adlandırma denetimi, simülasyon ve geri alma merkezi", "Enterprise BIM naming audit, Dry-Run collision simulation & rollback workbench"))}</p>
      <div class=""nc-hero-pills"">
        <span class=""nc-hero-pill"">{Esc(T("Model", "Model"))}: {Esc(modelTitle)}</span>
        <span class=""nc-hero-pill"">{Esc(T("Denetlenen", "Audited"))}: {totalAudited}</span>
        <span class=""nc-hero-pill"">{Esc(T("Sözlük Eşleşmesi", "Dict Match"))}: {(csvMappingActive ? csvMatchedCount.ToString(CultureInfo.InvariantCulture) : T("Kapalı", "Off"))}</span>
      </div>
    </div>
    <div class=""nc-hero-bars"">{chartBarsHtml}</div>
    <div class=""nc-hero-right"">
      {donutSvg}
      <div class=""nc-export-wrap"">
        <button type=""button"" id=""ncExportMenuBtn"" class=""nc-export-trigger"" onclick=""if(window.ncToggleReportsMenu)window.ncToggleReportsMenu()"">{Esc(T("Raporlar & Dışa Aktar", "Reports & Export"))}</button>
        <div id=""ncExportMenu"" class=""nc-export-menu"">
          <button type=""button"" class=""nc-export-item"" data-prm-action=""export_csv"">{Esc(T("Denetim Tablosu (.csv)", "Audit Table (.csv)"))}</button>
          <button type=""button"" class=""nc-export-item"" data-prm-action=""export_xlsx"">{Esc(T("Excel Çalışma Kitabı (.xlsx)", "Excel Workbook (.xlsx)"))}</button>
          <button type=""button"" class=""nc-export-item"" data-prm-action=""export_html_report"">{Esc(T("Yazdırılabilir Yönetici Raporu (.html)", "Printable Executive Report (.html)"))}</button>
          <button type=""button"" class=""nc-export-item"" data-prm-action=""export_rollback_csv"">{Esc(T("Son Rollback Haritası (.csv)", "Latest Rollback Map (.csv)"))}</button>
        </div>
      </div>
    </div>
  </header>
  <div class=""kpi-row"">
    <div class=""kpi-card""><div class=""kpi-label"">{Esc(T("Toplam Denetlenen Öğe", "Total Audited Items"))}</div><div class=""kpi-val"">{(isStandby ? "-" : totalAudited.ToString(CultureInfo.InvariantCulture))}</div></div>
    <div class=""kpi-card""><div class=""kpi-label"">{Esc(T("ISO 19650 Uyum Oranı", "ISO 19650 Compliance"))}</div><div class=""kpi-val"">{(isStandby ? Esc(T("Beklemede", "Standby")) : (isEn ? overallPct.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "%" + overallPct.ToString("0.0", CultureInfo.InvariantCulture)))}</div></div>
    <div class=""kpi-card""><div class=""kpi-label"">{Esc(T("Hatalı İsimlendirme", "Non-Compliant"))}</div><div class=""kpi-val"">{(isStandby ? "-" : totalInvalid.ToString(CultureInfo.InvariantCulture))}</div></div>
    <div class=""kpi-card""><div class=""kpi-label"">{Esc(T("Otomatik Onarılabilir", "Auto-Fixable"))}</div><div class=""kpi-val"">{(isStandby ? "-" : totalFixable.ToString(CultureInfo.InvariantCulture))}</div></div>
  </div>
  <div style=""margin-bottom:12px;"">{gaugeSvg}</div>
  <nav id=""ncTabBar"" class=""nc-tabs"">
    <button type=""button"" class=""nc-tab-btn is-active"" data-nc-tab=""audit"" onclick=""if(window.ncSwitchTab)window.ncSwitchTab('audit')"">{Esc(T("Denetim & Satır İçi Düzenleme", "Audit & Inline Editing"))} <span class=""nc-tab-badge"">{totalAudited}</span></button>
    <button type=""button"" class=""nc-tab-btn"" data-nc-tab=""rules"" onclick=""if(window.ncSwitchTab)window.ncSwitchTab('rules')"">{Esc(T("Kural & Referans Sözlük", "Rules & Reference Dictionary"))} <span class=""nc-tab-badge"">{csvRuleCount}</span></button>
    <button type=""button"" class=""nc-tab-btn"" data-nc-tab=""dryrun"" onclick=""if(window.ncSwitchTab)window.ncSwitchTab('dryrun')"">{Esc(T("Dry-Run, Rollback & Geçmiş", "Dry-Run, Rollback & History"))} <span class=""nc-tab-badge"">{rollbackCount}</span></button>
  </nav>
  <section id=""ncTabAudit"" class=""nc-tab-pane is-active"" data-nc-pane=""audit"">
    {(isStandby ? $@"<div id=""ncStandbyCard"" class=""nc-panel-card"" style=""border-left:4px solid var(--nc-brand);display:flex;justify-content:space-between;align-items:center;gap:14px;flex-wrap:wrap;margin-bottom:12px;""><div><h3 style=""margin:0 0 4px 0;"">{Esc(T("Hızlı Açılış — İsteğe Bağlı Proje İsimlendirme Taraması", "Fast Open — On-Demand Project Naming Audit"))}</h3><p style=""margin:0;font-size:12px;color:var(--nc-muted);"">{Esc(T("Açılış gecikmesini önlemek için Family, Malzeme, Görünüş, Şablon ve Pafta taraması başlangıçta çalıştırılmadı. Kuralları düzenleyip aşağıdaki düğmeyle taramayı başlatabilirsiniz.", "Family, Material, View, Template, and Sheet scans are paused on open for instant startup. Configure rules and click below to scan."))}</p></div><button type=""button"" class=""nc-standby-btn"" data-prm-action=""validate_all"">{Esc(T("Projeyi Tara & Doğrula", "Scan & Validate Project"))}</button></div>" : "")}
    <div id=""ncCatPills"" class=""nc-cat-pills"">
      <button type=""button"" class=""nc-cat-pill is-active"" data-nc-sec-pill="""" onclick=""if(window.ncPickSection)window.ncPickSection('')"">{Esc(T("Tümü", "All"))} ({totalAudited})</button>
      <button type=""button"" class=""nc-cat-pill"" data-nc-sec-pill=""kind:Family"" onclick=""if(window.ncPickSection)window.ncPickSection('kind:Family')"">Family ({familyCount})</button>
      <button type=""button"" class=""nc-cat-pill"" data-nc-sec-pill=""kind:SystemType"" onclick=""if(window.ncPickSection)window.ncPickSection('kind:SystemType')"">{Esc(T("Sistem Tipleri", "System Types"))} ({typeCount})</button>
      <button type=""button"" class=""nc-cat-pill"" data-nc-sec-pill=""material"" onclick=""if(window.ncPickSection)window.ncPickSection('material')"">{Esc(T("Malzeme", "Materials"))} ({materialCount})</button>
      <button type=""button"" class=""nc-cat-pill"" data-nc-sec-pill=""kind:View"" onclick=""if(window.ncPickSection)window.ncPickSection('kind:View')"">{Esc(T("Görünüşler", "Views"))} ({viewCount})</button>
      <button type=""button"" class=""nc-cat-pill"" data-nc-sec-pill=""kind:ViewSheet"" onclick=""if(window.ncPickSection)window.ncPickSection('kind:ViewSheet')"">{Esc(T("Paftalar", "Sheets"))} ({sheetCount})</button>
    </div>
    <table id=""ncAuditTable"">
      <thead>
        <tr>
          <th>{Esc(T("Seç", "Select"))}</th>
          <th>{Esc(T("Bölüm", "Section"))}</th>
          <th>Id</th>
          <th>{Esc(T("Kategori", "Category"))}</th>
          <th>{Esc(T("Mevcut İsim", "Current Name"))}</th>
          <th>{Esc(T("Önerilen / Hedef İsim", "Suggested / Target Name"))}</th>
          <th>{Esc(T("Durum", "Status"))}</th>
          <th>{Esc(T("Açıklama / Kural", "Rule / Reason"))}</th>
        </tr>
      </thead>
      <tbody>
        {sb}
      </tbody>
    </table>
    <div id=""ncPager"" class=""nc-pager"" style=""display:none;""></div>
  </section>
  <section id=""ncTabRules"" class=""nc-tab-pane"" data-nc-pane=""rules"" style=""display:none;"">
    <div id=""ncRulesDeckSlot""></div>
    <div class=""nc-panel-card"" style=""margin-top:14px;"">
      <h3>{Esc(T("CSV / TSV / JSON Referans Sözlük (ISO 19650 Kuralları)", "CSV / TSV / JSON Reference Dictionary (ISO 19650 Rules)"))}</h3>
      <p>{csvPathStr}</p>
      <label>{Esc(T("Referans tabloda ara", "Search reference dictionary"))} <input type=""search"" id=""ncCsvSearch"" oninput=""if(window.ncFilterCsv)ncFilterCsv(this.value)""/></label>
      <table id=""ncCsvTable"" style=""margin-top:10px;"">
        <thead><tr><th>{Esc(T("Kod", "Code"))}</th><th>{Esc(T("Açıklama", "Description"))}</th><th>{Esc(T("Bölüm", "Section"))}</th></tr></thead>
        <tbody>{csvSb}</tbody>
      </table>
    </div>
  </section>
  <section id=""ncTabDryrun"" class=""nc-tab-pane"" data-nc-pane=""dryrun"" style=""display:none;"">
    {dryRunSectionHtml}
    {rollbackSectionHtml}
    {historySectionHtml}
  </section>
</body>
</html>";
            // The deck gets the live options and reference map, unlike the parameterless overload.
            var toolDeck = BuildToolSpecificStudioDeckHtml(enVal, csvDict, langCode);
            return Veltavex.Shared.Studio.ThemeShell.EnhanceStudioHtmlForWebView(html, "naming_controller", toolDeck, langCode);
        }

        /// <summary>
        /// Renders the dry-run panel. With a dryrun_preview map, it shows the scope and counters,
        /// an operations table with inline diffs, and the apply and re-simulate buttons. Without
        /// one, it shows a preview button for each scope. Missing counters read as 0.
        /// </summary>
        private static string BuildDryRunSectionHtml(System.Collections.Generic.IDictionary<string, object> data, string lang)
        {
            var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", System.StringComparison.OrdinalIgnoreCase);
            string T(string tr, string en) => isEn ? en : tr;
            string Esc(string s) => TemplateControllerRules.EscapeHtml(s);

            var sb = new StringBuilder();
            sb.Append("<div id=\"ncDryRunPanel\" class=\"nc-panel-card\">");
            sb.Append($"<h3>{Esc(T("Dry-Run Simülasyonu & Çakışma Ön Kontrolü", "Dry-Run Simulation & Collision Pre-Check"))}</h3>");

            if (data.TryGetValue("dryrun_preview", out var prevObj) && prevObj is IDictionary<string, object> prev)
            {
                var scopeLbl = prev.TryGetValue("scope_label", out var slObj) ? TurkishText.ToUnicode(slObj) : "";
                int totalOps = prev.TryGetValue("total_operations", out var toObj) && toObj != null ? System.Convert.ToInt32(toObj, CultureInfo.InvariantCulture) : 0;
                int collResolved = prev.TryGetValue("collision_resolved_count", out var crObj) && crObj != null ? System.Convert.ToInt32(crObj, CultureInfo.InvariantCulture) : 0;
                int spaceWarns = prev.TryGetValue("space_warning_count", out var swObj) && swObj != null ? System.Convert.ToInt32(swObj, CultureInfo.InvariantCulture) : 0;

                sb.Append("<div class=\"nc-hero-pills\" style=\"margin:0 0 10px 0;\">");
                sb.Append($"<span class=\"badge-ref\">{Esc(T("Kapsam", "Scope"))}: {Esc(scopeLbl)}</span>");
                sb.Append($"<span class=\"badge-valid\">{Esc(T("Değişecek Öğe", "Pending Renames"))}: {totalOps}</span>");
                sb.Append($"<span class=\"badge-warn\">{Esc(T("Çakışma Önleme", "Collision Suffixes"))}: {collResolved}</span>");
                sb.Append($"<span class=\"badge-warn\">{Esc(T("Boşluk Uyarısı", "Space Warnings"))}: {spaceWarns}</span>");
                sb.Append("</div>");

                if (prev.TryGetValue("operations", out var opsObj) && opsObj is System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object>> opsEnum)
                {
                    var opsList = opsEnum.ToList();
                    if (opsList.Count > 0)
                    {
                        sb.Append($"<table><thead><tr><th>ID</th><th>{Esc(T("Alan", "Namespace"))}</th><th>{Esc(T("Mevcut İsim", "Current Name"))}</th><th>{Esc(T("Sonuç İsim", "Final Target"))}</th><th>{Esc(T("Durum", "Check"))}</th></tr></thead><tbody>");
                        // Only the first 250 operations are rendered, while the counters above
                        // still show the full total_operations.
                        foreach (var row in opsList.Take(250))
                        {
                            var idStr = TurkishText.ToUnicode(row.TryGetValue("element_id", out var rIdO) ? rIdO : "");
                            var nsStr = TurkishText.ToUnicode(row.TryGetValue("namespace", out var rNsO) ? rNsO : "");
                            var curStr = TurkishText.ToUnicode(row.TryGetValue("current_name", out var rCurO) ? rCurO : "");
                            var finStr = TurkishText.ToUnicode(row.TryGetValue("final_name", out var rFinO) ? rFinO : "");
                            bool collResolvedRow = row.TryGetValue("collision_resolved", out var crRowO) && crRowO is bool crr && crr;
                            var checkStr = collResolvedRow ? T("Çakışma Eki (_01)", "Collision Resolved") : T("Hazır", "Ready");
                            var checkClass = collResolvedRow ? "badge-warn" : "badge-valid";
                            sb.Append($"<tr><td><code>{Esc(idStr)}</code></td><td>{Esc(nsStr)}</td><td>{Esc(curStr)}</td><td>{TemplateControllerRules.RenderNamingInlineDiffHtml(curStr, finStr)}</td><td><span class=\"{checkClass}\">{Esc(checkStr)}</span></td></tr>");
                        }
                        sb.Append("</tbody></table>");
                    }
                }

                sb.Append($"<div style=\"display:flex;gap:8px;flex-wrap:wrap;margin-top:12px;\">\r\n  <button type=\"button\" class=\"prm-btn prm-btn-primary\" data-prm-action=\"apply_dryrun\">{Esc(T("Simülasyonu Onayla ve Revit'e Uygula", "Approve Simulation & Apply to Revit"))}</button>\r\n  <button type=\"button\" class=\"prm-btn\" onclick=\"if(window.ncRunDryRun)window.ncRunDryRun('fix_all')\">{Esc(T("Tümü İçin Yeniden Simüle Et", "Re-Simulate All"))}</button>\r\n</div>");
            }
            else
            {
                sb.Append($"<p class=\"nc-empty-note\">{Esc(T("Henüz bir Dry-Run önizlemesi çalıştırılmadı. Revit modelini değiştirmeden önce aşağıdaki kapsamlar için etki analizini çalıştırın:", "No Dry-Run simulation executed yet. Preview before/after diffs and collision safety before modifying Revit:"))}</p>");
                sb.Append($"<div style=\"display:flex;gap:8px;flex-wrap:wrap;\">\r\n  <button type=\"button\" class=\"prm-btn\" onclick=\"if(window.ncRunDryRun)window.ncRunDryRun('selected')\">{Esc(T("Seçili Satırları Önizle", "Preview Selected Rows"))}</button>\r\n  <button type=\"button\" class=\"prm-btn\" onclick=\"if(window.ncRunDryRun)window.ncRunDryRun('fix_families')\">{Esc(T("Family / Sistem Tipleri Önizle", "Preview Families / System Types"))}</button>\r\n  <button type=\"button\" class=\"prm-btn\" onclick=\"if(window.ncRunDryRun)window.ncRunDryRun('fix_materials')\">{Esc(T("Malzemeleri Önizle", "Preview Materials"))}</button>\r\n  <button type=\"button\" class=\"prm-btn\" onclick=\"if(window.ncRunDryRun)window.ncRunDryRun('fix_views')\">{Esc(T("Görünüşleri Önizle", "Preview Views"))}</button>\r\n  <button type=\"button\" class=\"prm-btn prm-btn-primary\" onclick=\"if(window.ncRunDryRun)window.ncRunDryRun('fix_all')\">{Esc(T("Tüm Onarılabilir Öğeleri Önizle", "Preview All Fixable Items"))}</button>\r\n</div>");
            }

            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders the rollback table in reverse of the stored batch order, one row per batch, with
        /// rollback and CSV-export buttons keyed by batch_id. The batch count is returned through
        /// rollbackCount.
        /// </summary>
        private static string BuildRollbackSectionHtml(System.Collections.Generic.IDictionary<string, object> data, string lang, out int rollbackCount)
        {
            var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", System.StringComparison.OrdinalIgnoreCase);
            string T(string tr, string en) => isEn ? en : tr;
            string Esc(string s) => TemplateControllerRules.EscapeHtml(s);

            var batches = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            if (data.TryGetValue("rollback_batches", out var obj) && obj is System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object>> bEnum)
                batches = bEnum.ToList();

            rollbackCount = batches.Count;
            var sb = new StringBuilder();
            sb.Append("<div id=\"ncRollbackPanel\" class=\"nc-panel-card\">");
            sb.Append($"<h3>{Esc(T("Geri Alma (1-Tık Rollback) Kayıtları", "One-Click Rollback History"))}</h3>");

            if (batches.Count == 0)
            {
                sb.Append($"<p class=\"nc-empty-note\">{Esc(T("Henüz geri alınabilir bir toplu adlandırma kaydı yok. Her toplu adlandırma sonrasında geri alma haritası burada kalıcı olarak saklanır.", "No rollback batches recorded yet. Every batch rename automatically persists a reversible map here."))}</p>");
            }
            else
            {
                sb.Append($"<table><thead><tr><th>{Esc(T("Zaman", "Timestamp"))}</th><th>{Esc(T("İşlem", "Action"))}</th><th>{Esc(T("Öğe Sayısı", "Items"))}</th><th>{Esc(T("Geri Alma", "Actions"))}</th></tr></thead><tbody>");
                // Reversing puts the last stored batch in the first table row.
                foreach (var b in batches.AsEnumerable().Reverse())
                {
                    var bidStr = TurkishText.ToUnicode(b.TryGetValue("batch_id", out var bidO) ? bidO : "");
                    var tsStr = TurkishText.ToUnicode(b.TryGetValue("timestamp_iso", out var tsO) ? tsO : "");
                    var actStr = TurkishText.ToUnicode(b.TryGetValue("action", out var actO) ? actO : "");
                    var cntStr = TurkishText.ToUnicode(b.TryGetValue("count", out var cntO) ? cntO : "0");
                    sb.Append($@"<tr>
  <td>{Esc(tsStr)}</td>
  <td><code>{Esc(actStr)}</code></td>
  <td><strong>{Esc(cntStr)}</strong></td>
  <td>
    <button type=""button"" class=""prm-btn"" onclick=""if(window.ncRollback)window.ncRollback('{Esc(bidStr)}')"">{Esc(T("Geri Al (Rollback)", "Rollback Batch"))}</button>
    <button type=""button"" class=""prm-btn"" onclick=""if(window.ncExportRollback)window.ncExportRollback('{Esc(bidStr)}')"">{Esc(T("Rollback CSV", "Rollback CSV"))}</button>
  </td>
</tr>");
                }
                sb.Append("</tbody></table>");
            }
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders the compliance trend: a sparkline built from all snapshots, then a table of at
        /// most 10 snapshots with the last stored first. A missing count shows 0, and a missing
        /// percentage shows 100.
        /// </summary>
        private static string BuildHistorySectionHtml(System.Collections.Generic.IDictionary<string, object> data, string lang)
        {
            var isEn = string.Equals((lang ?? string.Empty).Trim(), "en", System.StringComparison.OrdinalIgnoreCase);
            string T(string tr, string en) => isEn ? en : tr;
            string Esc(string s) => TemplateControllerRules.EscapeHtml(s);

            var snaps = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            if (data.TryGetValue("history_snapshots", out var obj) && obj is System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object>> hEnum)
                snaps = hEnum.ToList();

            var sb = new StringBuilder();
            sb.Append("<div id=\"ncHistoryPanel\" class=\"nc-panel-card\">");
            sb.Append($"<h3>{Esc(T("Proje ISO 19650 Uyum Geçmişi & Trend", "Project ISO 19650 Compliance History & Trend"))}</h3>");
            sb.Append(TemplateControllerHistory.BuildComplianceSparklineSvg(snaps, lang));

            if (snaps.Count > 0)
            {
                sb.Append($"<table style=\"margin-top:10px;\"><thead><tr><th>{Esc(T("Zaman", "Timestamp"))}</th><th>{Esc(T("Tetik", "Trigger"))}</th><th>{Esc(T("Denetlenen", "Audited"))}</th><th>{Esc(T("Uyumlu", "Compliant"))}</th><th>{Esc(T("Uyum %", "Rate %"))}</th></tr></thead><tbody>");
                foreach (var s in snaps.AsEnumerable().Reverse().Take(10))
                {
                    var tsStr = TurkishText.ToUnicode(s.TryGetValue("timestamp_iso", out var tsO) ? tsO : "");
                    var actStr = TurkishText.ToUnicode(s.TryGetValue("action", out var actO) ? actO : "");
                    var totalStr = TurkishText.ToUnicode(s.TryGetValue("total_audited", out var tO) ? tO : "0");
                    var compStr = TurkishText.ToUnicode(s.TryGetValue("compliant_count", out var cO) ? cO : "0");
                    var pctStr = TurkishText.ToUnicode(s.TryGetValue("overall_compliance_pct", out var pO) ? pO : "100");
                    sb.Append($"<tr><td>{Esc(tsStr)}</td><td><code>{Esc(actStr)}</code></td><td>{Esc(totalStr)}</td><td>{Esc(compStr)}</td><td><strong>{Esc(pctStr)}%</strong></td></tr>");
                }
                sb.Append("</tbody></table>");
            }
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the trimmed option text, or the fallback when the key is missing, null or
        /// whitespace-only. For example, ' ABC ' gives ABC, and '   ' gives the fallback.
        /// </summary>
        private static string GetStringOption(IDictionary<string, object> options, string key, string fallback)
        {
            if (options is not null && options.TryGetValue(key, out var raw) && raw is not null)
            {
                var text = TurkishText.ToUnicode(raw).Trim();
                if (text.Length > 0) return text;
            }
            return fallback;
        }

        /// <summary>
        /// Accepts a real bool, or the text forms 1, true, yes, on and 0, false, no, off in any
        /// case and with surrounding spaces. Anything else, such as 'maybe' or the number 2,
        /// returns the fallback.
        /// </summary>
        private static bool GetBoolOption(IDictionary<string, object> options, string key, bool fallback)
        {
            if (options is null || !options.TryGetValue(key, out var raw) || raw is null) return fallback;
            if (raw is bool b) return b;

            var text = TurkishText.ToUnicode(raw).Trim().ToLowerInvariant();
            if (text == "1" || text == "true" || text == "yes" || text == "on") return true;
            if (text == "0" || text == "false" || text == "no" || text == "off") return false;
            return fallback;
        }
    }
}
