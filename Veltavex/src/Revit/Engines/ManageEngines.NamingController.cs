/*
 * Audits Revit element names for levels, view templates, views, sheets, wall types and family
 * symbols against naming rules, and on fix sub-actions renames them. The result is a tool report
 * with one row per checked element. RunNamingController parses the argument payload, collects the
 * elements and passes each one to a local checker. The checker either adds a PASS, WARN or FAIL
 * row or, when a transaction is open, writes a normalized name and adds a fix row. All checkers
 * share the rows list, the status and fix counters, and per-scope sets of names in use, which
 * renames keep current so later renames in the same run avoid collisions. The transaction starts
 * before any checker runs and is committed only after all of them finish; the compliance filter
 * trims the rows last.
 */
using System.Globalization;
using System.IO.Compression;
using Autodesk.Revit.DB;
using Veltavex.Core;

namespace Veltavex.Revit.Engines;

public static partial class ManageEngines
{
    /// <summary>
    /// Runs the whole audit or fix in one call. The returned counts come from every row added, and
    /// the row list is filtered afterwards.
    /// </summary>
    public static ToolExecutionReport RunNamingController(Document doc, StudioToolCard tool, string? argument = null)
    {
        var payload = ToolActionPayload.Parse(argument);
        // With no sub-action the run is a pure audit. Any sub-action starting with "fix" opens a
        // transaction, and "fix_views" or "fix_families" also narrow which scopes run.
        var subAction = payload.subAction ?? "audit";

        // Each scope is on unless the payload turns it off.
        bool catFamilies = payload.GetBool("cat_families", true);
        bool catViews = payload.GetBool("cat_views", true);
        bool catSheets = payload.GetBool("cat_sheets", true);
        bool catLevels = payload.GetBool("cat_levels", true);
        bool catWallTypes = payload.GetBool("cat_walltypes", true);

        // The uppercase rule is off by default and applies to templates, views, wall types and
        // family symbols. Levels always enforce uppercase, and sheet titles are checked for
        // uppercase regardless of this flag.
        bool enforceUpper = payload.GetBool("enforce_upper", false);
        bool allowSpaces = payload.GetBool("allow_spaces", true);
        // Recognized values are "compliant", "invalid" and "space_warn"; any other value keeps
        // every row.
        string complianceFilter = payload.GetString("compliance_filter", "all");

        var rows = new List<ToolResultRow>();
        var pass = 0;
        var warn = 0;
        var fail = 0;
        var fixedCount = 0;

        // Templates and regular views both come from this single collection, so the "View" name
        // set covers templates too.
        var allViews = new FilteredElementCollector(doc).OfClass(typeof(View)).WhereElementIsNotElementType()
            .Cast<View>().ToList();
        var viewTemplates = allViews.Where(v => v.IsTemplate).ToList();
        // Only plan, ceiling, section, elevation, 3D and engineering plan views are checked;
        // schedules, legends, drafting views and other view types are skipped.
        var standardViews = allViews.Where(v => !v.IsTemplate && (
            v.ViewType == ViewType.FloorPlan ||
            v.ViewType == ViewType.CeilingPlan ||
            v.ViewType == ViewType.Section ||
            v.ViewType == ViewType.Elevation ||
            v.ViewType == ViewType.ThreeD ||
            v.ViewType == ViewType.EngineeringPlan)).ToList();

        // Placeholder sheets are excluded, so they are neither checked nor counted as used sheet
        // names.
        var sheets = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheet))
            .WhereElementIsNotElementType()
            .Cast<ViewSheet>()
            .Where(s => !s.IsPlaceholder)
            .ToList();

        // Sorting by elevation makes level rows appear from lowest to highest.
        var levels = new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .WhereElementIsNotElementType()
            .Cast<Level>()
            .OrderBy(l => l.Elevation)
            .ToList();

        // Wall Types (WallType)
        var wallTypes = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Walls)
            .WhereElementIsElementType()
            .ToElements();

        // Family Symbols (Air Terminal, Mechanical Devices, etc.)
        var allFamilySymbols = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .WhereElementIsElementType()
            .Cast<FamilySymbol>()
            .Take(80)
            .ToList();

        // The name sets are case-insensitive, so "W_EXT" and "w_ext" count as the same name when a
        // rename is made unique. The family-symbol set holds only the 80 symbols collected above,
        // while the wall-type set holds every wall type, even though only 60 are checked.
        var usedNames = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["View"] = new HashSet<string>(allViews.Select(v => v.Name ?? ""), StringComparer.OrdinalIgnoreCase),
            ["Sheet"] = new HashSet<string>(sheets.Select(s => s.Name ?? ""), StringComparer.OrdinalIgnoreCase),
            ["Level"] = new HashSet<string>(levels.Select(l => l.Name ?? ""), StringComparer.OrdinalIgnoreCase),
            ["WallType"] = new HashSet<string>(wallTypes.Select(w => w.Name ?? ""), StringComparer.OrdinalIgnoreCase),
            ["FamilySymbol"] = new HashSet<string>(allFamilySymbols.Select(f => f.Name ?? ""), StringComparer.OrdinalIgnoreCase)
        };

        // Renaming needs an open transaction, so one is opened only for fix sub-actions.
        var allowTransaction = subAction.StartsWith("fix", StringComparison.OrdinalIgnoreCase); // Opens for FIX processes
        Transaction? trans = null;
        if (allowTransaction)
        {
            // If Start throws, for example because another transaction is already active, trans
            // stays null. Every checker then receives autoFix false and the run degrades to
            // suggestions only.
            try
            {
                trans = new Transaction(doc, "Veltavex Naming Controller Normalize");
                trans.Start();
            }
            catch
            {
                trans = null;
            }
        }

        // Levels run only when the sub-action is neither fix_views nor fix_families; this flag
        // gates nothing else.
        var allowAudit = !string.Equals(subAction, "fix_views", StringComparison.OrdinalIgnoreCase) && !string.Equals(subAction, "fix_families", StringComparison.OrdinalIgnoreCase);
        // fix_families skips templates, views and sheets; fix_views skips wall types and family
        // symbols.
        var allowViews = !string.Equals(subAction, "fix_families", StringComparison.OrdinalIgnoreCase);
        var allowFamilies = !string.Equals(subAction, "fix_views", StringComparison.OrdinalIgnoreCase);

        try
        {
            // Levels use a fixed prefix list and forced uppercase, whatever enforce_upper says.
            if (catLevels && allowAudit && allowFamilies)
            {
                foreach (var level in levels)
                {
                    AuditOrFixElementName(
                        level, "Level", "NAM-LVL", "Level (Kat)",
                        [
                            "KAT", "B", "Z", "ÇATI", "BODRUM", "ZEMİN", "NORMAL", "ASMA",
                            "0", "1", "2", "3", "4", "5", "-", "+"
                        ],
                        true, trans != null, allowSpaces, usedNames["Level"],
                        () => fixedCount++, AddRow
                    );
                }
            }

            // Templates are not capped, while regular views below are limited to the first 80.
            if (catViews && allowViews)
            {
                foreach (var tmpl in viewTemplates)
                {
                    // When a template's prefix is missing, the fixer prepends "VT_".
                    AuditOrFixElementName(
                        tmpl, "View", "NAM-VTM", "View Template",
                        ["VT_", "VT-", "ARC_", "STR_", "MEP_", "MİM_", "ŞBL_", "0", "1", "2"],
                        enforceUpper, trans != null, allowSpaces, usedNames["View"],
                        () => fixedCount++, AddRow
                    );
                }

                foreach (var view in standardViews.Take(80))
                {
                    AuditOrFixElementName(
                        view, "View", "NAM-VW", $"View ({view.ViewType})", Array.Empty<string>(),
                        enforceUpper, trans != null, allowSpaces, usedNames["View"],
                        () => fixedCount++, AddRow
                    );
                }
            }

            // Sheets have their own checker because both the sheet number and the title are
            // checked and fixed.
            if (catSheets && allowViews)
            {
                foreach (var sheet in sheets.Take(80))
                {
                    AuditOrFixSheetNaming(sheet, trans != null, allowSpaces, usedNames["Sheet"], () => fixedCount++, AddRow);
                }
            }

            // Wall types that miss every listed prefix get "W_" prepended on fix.
            if (catWallTypes && allowFamilies)
            {
                foreach (var wt in wallTypes.Take(60))
                {
                    AuditOrFixElementName(
                        wt, "WallType", "NAM-WLT", "Wall Type (Duvar Tipi)",
                        ["W-", "W_", "DW-", "DW_", "DUV", "ARC_", "EXT", "INT", "İÇ", "DIŞ", "PRMT"],
                        enforceUpper, trans != null, allowSpaces, usedNames["WallType"],
                        () => fixedCount++, AddRow
                    );
                }
            }

            // The family-symbol list was already capped at 80 when collected, so no further Take
            // is needed here.
            if (catFamilies && allowFamilies)
            {
                foreach (var fs in allFamilySymbols)
                {
                    // An empty prefix list turns the prefix rule off for family symbols, as it
                    // does for regular views.
                    AuditOrFixElementName(
                        fs, "FamilySymbol", "NAM-FAM", $"FamilySymbol ({SafeCategoryName(fs, "Family")})", Array.Empty<string>(),
                        enforceUpper, trans != null, allowSpaces, usedNames["FamilySymbol"],
                        () => fixedCount++, AddRow
                    );
                }
            }

            // All renames are committed together, or none are if anything above throws.
            trans?.Commit();
        }
        catch
        {
            // Failures are swallowed, so rows added before the exception are still reported even
            // though their renames are rolled back.
            if (trans != null)
            {
                try { trans.RollBack(); } catch { }
            }
        }
        finally
        {
            // Disposing a started transaction that was neither committed nor rolled back also
            // discards its changes.
            trans?.Dispose();
        }

        // Filter the report by compliance category (Revit compliance filter)
        if (string.Equals(complianceFilter, "compliant", StringComparison.OrdinalIgnoreCase))
        {
            // Successful fixes are reported as PASS with a .FIX code, so they also count as
            // compliant.
            rows = rows.Where(r => r.status == "PASS").ToList();
        }
        else if (string.Equals(complianceFilter, "invalid", StringComparison.OrdinalIgnoreCase))
        {
            // Space-only warnings (.SPC) are left out of the invalid view; fix rows that kept a
            // space are also WARN with .SPC, so they are dropped here too.
            rows = rows.Where(r => r.status == "FAIL" || (r.status == "WARN" && !r.code.EndsWith(".SPC", StringComparison.OrdinalIgnoreCase))).ToList();
        }
        else if (string.Equals(complianceFilter, "space_warn", StringComparison.OrdinalIgnoreCase))
        {
            // This keeps rows whose displayed name contains a space even when they are FAIL or
            // PASS, because sheet rows always display "number - title".
            rows = rows.Where(r => r.code.EndsWith(".SPC", StringComparison.OrdinalIgnoreCase) || r.name.Contains(' ')).ToList();
        }

        // fixedCount counts elements renamed in this run, including sheets, and only these rows
        // were actually changed.
        var titlePrefix = subAction.StartsWith("fix", StringComparison.OrdinalIgnoreCase)
            ? $"Otomatik Normalizasyon Tamamlandı ({fixedCount} ad düzeltildi)"
            : "Adlandırma Standartları Denetimi";

        return new ToolExecutionReport
        {
            toolId = tool.id,
            toolTitle = tool.title,
            executedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            passCount = pass,
            warnCount = warn,
            failCount = fail,
            summary = $"{titlePrefix} • {rows.Count} öğe listelendi ({pass} PASS, {warn} WARN, {fail} FAIL).",
            rows = rows
        };

        // Local function shared by every checker through a delegate. It appends the row and bumps
        // the counter that matches its status; any other status string is added without being
        // counted.
        void AddRow(long id, string code, string name, string category, string value, string status, string message)
        {
            rows.Add(new ToolResultRow
            {
                elementId = id,
                code = code,
                name = name,
                category = category,
                metric = value,
                status = status,
                detail = message
            });

            if (status == "PASS")
            {
                pass++;
            }
            else if (status == "WARN")
            {
                warn++;
            }
            else if (status == "FAIL")
            {
                fail++;
            }
        }

        // ─── CORE AUDIT & NORMALIZE ENGINE ──────────────────────────────
        void AuditOrFixElementName(
            Element elem,
            string scope,
            string code,
            string categoryLabel,
            string[] requiredPrefixes,
            bool enforceUpperCase,
            bool autoFix,
            bool allowSpaces,
            HashSet<string> usedNames,
            Action onFixed,
            Action<long, string, string, string, string, string, string> addRow)
        {
            // The element id is taken once and used for every row about this element.
            var id = GetIdValue(elem.Id);
            var rawName = elem.Name ?? string.Empty;

            // A blank name produces a single FAIL row, with a placeholder built from the scope and
            // id shown as the name; no other checks or fixes run.
            if (string.IsNullOrWhiteSpace(rawName))
            {
                addRow(id, code, $"({scope} #{id})", categoryLabel, "(Boş Ad)", "FAIL", "Eleman adı boş bırakılmış.");
                return;
            }

            var faults = new List<string>();
            // Leading or trailing whitespace, or a match of the shared multi-space pattern, counts
            // as an extra-space fault.
            var leadTrailSpaceFault = !string.Equals(rawName, rawName.Trim(), StringComparison.Ordinal) || MultiSpaceRegex.IsMatch(rawName);
            var hasSpace = rawName.Contains(' ');

            // The plain-space fault is checked only when there is no extra-space fault, so a name
            // gets at most one space-related fault.
            if (leadTrailSpaceFault)
            {
                faults.Add("Fazla boşluk");
            }
            else if (hasSpace && !allowSpaces)
            {
                faults.Add("Boşluk karakteri (ISO 19650 '_' veya '-' önerir)");
            }

            // Check for copy suffix (Copy, Kopya)
            var hasCopySuffix = CopySuffixRegex.IsMatch(rawName);
            // Copy suffixes and generic names are the two faults that later make a suggestion row
            // FAIL rather than WARN.
            if (hasCopySuffix)
            {
                faults.Add("Kopya ('Copy/Kopya') eki");
            }

            // Check for generic/default name (Generic, Default)
            var hasGenericName = rawName.IndexOf("Generic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 rawName.IndexOf("Default", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 rawName.Equals("Unnamed", StringComparison.OrdinalIgnoreCase);
            if (hasGenericName)
            {
                faults.Add("Jenerik ('Generic/Default') ad");
            }

            // Prefix check
            var hasPrefixFault = false;
            // An empty prefix list switches the prefix rule off entirely.
            if (requiredPrefixes.Length > 0)
            {
                var trimmed = rawName.Trim();
                // A name containing a dot is exempt from the prefix rule. For example, with the
                // template list, "VT_Plan" passes, "Plan 1.2" passes because of its dot, and
                // "Plan" fails.
                hasPrefixFault = !requiredPrefixes.Any(p => trimmed.StartsWith(p, StringComparison.OrdinalIgnoreCase)) &&
                                 !trimmed.Contains('.');
                if (hasPrefixFault)
                {
                    faults.Add("Standart önek eksik");
                }
            }

            // Capitalization check
            if (enforceUpperCase)
            {
                // Uppercasing uses the shared culture, so characters such as dotted and dotless i
                // are compared the way that culture cases them.
                var upper = rawName.ToUpper(TrCulture);
                if (!string.Equals(rawName, upper, StringComparison.Ordinal))
                {
                    faults.Add("Küçük harf kullanımı");
                }
            }

            // A name with no faults never gets renamed, even in a fix run.
            if (faults.Count == 0)
            {
                // Remove-Space policy for a PASS naming check: an internal space alone (no other fault)
                // is not a hard fail; with allowSpaces the element is treated as uyarı ile uygun (WARN, .SPC).
                if (hasSpace && allowSpaces)
                {
                    addRow(id, code + ".SPC", rawName, categoryLabel, "Uyarı İle Uygun (Boşluk)", "WARN", "İsim boşluk karakteri içeriyor (ISO 19650 '_' veya '-' önerir; uyarı ile kullanılabilir).");
                }
                else
                {
                    addRow(id, code, rawName, categoryLabel, "Standartlara Uygun", "PASS", "Adlandırma kurumsal BEP standardına tam uyumlu.");
                }
                return;
            }

            // Normalization (fix)
            var fixedName = MultiSpaceRegex.Replace(rawName.Trim(), " ");
            // The copy suffix is stripped after whitespace is collapsed, then trimmed again so no
            // space is left where the suffix was.
            fixedName = CopySuffixRegex.Replace(fixedName, "").Trim();
            // Spaces become underscores only when spaces are disallowed. For example, wall type
            // "Brick 200" with allow_spaces off becomes "Brick_200", then "W_Brick_200" below,
            // assuming neither regex changes it.
            if (!allowSpaces)
            {
                fixedName = fixedName.Replace(" ", "_");
            }

            // If stripping left nothing, the trimmed original is used so that a name is never set
            // to empty.
            if (string.IsNullOrWhiteSpace(fixedName))
            {
                fixedName = rawName.Trim();
            }

            if (enforceUpperCase)
            {
                fixedName = fixedName.ToUpper(TrCulture);
            }

            // Only template and wall-type scopes get an automatic prefix; level prefix faults are
            // reported but not fixed by adding a prefix.
            if (hasPrefixFault && scope == "View" && code == "NAM-VTM" && !fixedName.StartsWith("VT_", StringComparison.OrdinalIgnoreCase))
            {
                fixedName = "VT_" + fixedName;
            }
            else if (hasPrefixFault && scope == "WallType" && !fixedName.StartsWith("W_", StringComparison.OrdinalIgnoreCase))
            {
                fixedName = "W_" + fixedName;
            }

            // A rename happens only with an open transaction and a real change. A case-only change
            // still counts, because this comparison is ordinal.
            if (autoFix && !string.Equals(rawName, fixedName, StringComparison.Ordinal))
            {
                // The original name is passed along so that a case-only rename of the element's
                // own name is not treated as a collision.
                var finalUnique = EnsureUniqueName(fixedName, rawName, usedNames);
                try
                {
                    elem.Name = finalUnique;
                    // Updating the set right after the rename lets later elements in this run see
                    // the new name as taken and the old one as free.
                    usedNames.Remove(rawName);
                    usedNames.Add(finalUnique);
                    onFixed();

                    var spaceAssisted = finalUnique.Contains(' ');
                    // A fixed name that still contains a space is reported as a WARN with .SPC
                    // rather than a PASS with .FIX.
                    addRow(id, code + (spaceAssisted ? ".SPC" : ".FIX"), finalUnique, categoryLabel, $"Düzeltildi (Eski: {rawName})", spaceAssisted ? "WARN" : "PASS", spaceAssisted ? $"Boşluk uyarısı ile normalize edildi: '{rawName}' -> '{finalUnique}' (ISO 19650 '_' veya '-' önerir)." : $"Otomatik normalize edildi: '{rawName}' -> '{finalUnique}'.");
                    return;
                }
                catch
                {
                    // fall back to the suggestion row
                }
            }

            // If the rename threw, or was not attempted, a suggestion row is added that lists
            // every detected fault.
            var severity = hasCopySuffix || hasGenericName ? "FAIL" : "WARN";
            addRow(id, code, rawName, categoryLabel, $"Öneri: {fixedName}", severity, $"Tespit: {string.Join(", ", faults)}. Önerilen standart ad: '{fixedName}'.");
        }

        // Sheet numbers and titles are checked separately. Title uppercase is always required, and
        // the fix always uppercases the title.
        void AuditOrFixSheetNaming(
            ViewSheet sheet,
            bool autoFix,
            bool allowSpaces,
            HashSet<string> usedNames,
            Action onFixed,
            Action<long, string, string, string, string, string, string> addRow)
        {
            var id = GetIdValue(sheet.Id);
            var number = sheet.SheetNumber ?? "";
            var title = sheet.Name ?? "";
            var faults = new List<string>();

            // An internal space in either the number or the title triggers the space warning when
            // there are no faults.
            var hasSpace = number.Contains(" ") || title.Contains(" ");

            // A blank number is always a fault; a space in the number is a fault only when spaces
            // are disallowed.
            if (string.IsNullOrWhiteSpace(number) || !allowSpaces && number.Contains(" "))
            {
                faults.Add("Pafta numarasında boşluk/eksik");
            }
            if (string.IsNullOrWhiteSpace(title) || title.Equals("Unnamed", StringComparison.OrdinalIgnoreCase))
            {
                faults.Add("İsimsiz ('Unnamed') pafta");
            }
            if (CopySuffixRegex.IsMatch(title))
            {
                faults.Add("Kopya ('Copy/Kopya') eki");
            }

            // The uppercase check is skipped for blank titles, which are already reported as
            // unnamed.
            var upperTitle = title.ToUpper(TrCulture);
            if (!string.IsNullOrWhiteSpace(title) && !string.Equals(title, upperTitle, StringComparison.Ordinal))
            {
                faults.Add("Küçük harf başlık");
            }

            // As with other elements, a space-only sheet gets WARN with .SPC when spaces are
            // allowed.
            if (faults.Count == 0)
            {
                if (hasSpace && allowSpaces)
                {
                    addRow(id, "NAM-SHT.SPC", $"{number} - {title}", "ViewSheet (Pafta)", "Uyarı İle Uygun (Boşluk)", "WARN", "Uyarı: Pafta adı/numarası boşluk karakteri içeriyor (ISO 19650 '_' veya '-' önerir; uyarı ile kullanılabilir).");
                }
                else
                {
                    addRow(id, "NAM-SHT", $"{number} - {title}", "ViewSheet (Pafta)", "Standartlara Uygun", "PASS", "Pafta numarası ve başlığı standartlara uygun.");
                }
                return;
            }

            // A title that becomes empty after stripping is replaced by "PAFTA", so a sheet is
            // never renamed to a blank title.
            var fixTitle = MultiSpaceRegex.Replace(CopySuffixRegex.Replace(title.Trim(), "").Trim(), " ").ToUpper(TrCulture);
            if (string.IsNullOrWhiteSpace(fixTitle))
            {
                fixTitle = "PAFTA";
            }

            // With spaces disallowed, number spaces become hyphens rather than underscores; for
            // example "A 101" becomes "A-101".
            var fixNumber = allowSpaces ? MultiSpaceRegex.Replace(number.Trim(), " ").ToUpperInvariant() : number.Trim().Replace(" ", "-").ToUpperInvariant();

            // The title and number are set independently, so a failure on the number still leaves
            // the title change in the transaction.
            if (autoFix)
            {
                try
                {
                    var changed = false;
                    // Only the new title is added to the used-name set; the old title stays in it.
                    if (!string.Equals(title, fixTitle, StringComparison.Ordinal))
                    {
                        sheet.Name = fixTitle;
                        usedNames.Add(fixTitle);
                        changed = true;
                    }
                    // A blank number is never written back, since fixNumber would also be blank.
                    if (!string.IsNullOrWhiteSpace(fixNumber) && !string.Equals(number, fixNumber, StringComparison.Ordinal))
                    {
                        sheet.SheetNumber = fixNumber;
                        changed = true;
                    }

                    // If neither value differed, the code falls through to a suggestion row even
                    // in a fix run.
                    if (changed)
                    {
                        onFixed();
                        addRow(id, "NAM-SHT.FIX", $"{sheet.SheetNumber} - {sheet.Name}", "ViewSheet (Pafta)", "Normalize Edildi", "PASS", $"Pafta adı/numarası '{sheet.SheetNumber} - {sheet.Name}' olarak güncellendi.");
                        return;
                    }
                }
                catch { }
            }

            // A copy suffix or blank title makes the sheet row FAIL; other sheet faults are WARN.
            var severity = CopySuffixRegex.IsMatch(title) || string.IsNullOrWhiteSpace(title) ? "FAIL" : "WARN";
            addRow(id, "NAM-SHT", $"{number} - {title}", "ViewSheet (Pafta)", $"Öneri: {fixNumber} - {fixTitle}", severity, $"Tespit: {string.Join(", ", faults)}.");
        }

        // Returns the desired name unchanged when it is free or differs from the current name only
        // in case. Otherwise it tries numbered variants: if "W_EXT" is taken it tries "W_EXT_02",
        // "W_EXT_03" and so on.
        static string EnsureUniqueName(string desired, string current, HashSet<string> usedNames)
        {
            if (string.Equals(desired, current, StringComparison.OrdinalIgnoreCase) || !usedNames.Contains(desired))
            {
                return desired;
            }
            // Numbering starts at 2 with two digits, so the candidates run from _02 through _99.
            for (var i = 2; i <= 99; i++)
            {
                var alt = $"{desired}_{i:D2}";
                if (!usedNames.Contains(alt))
                {
                    return alt;
                }
            }
            // If all 98 variants are taken, the desired name is returned as is, and setting it may
            // then throw, which leads to a suggestion row.
            return desired;
        }
    }
}
