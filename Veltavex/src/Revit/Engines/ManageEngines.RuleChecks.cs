/*
 * Provides the yes/no checks and per-run state objects that the ManageEngines audit and fix
 * routines use while turning Revit elements into result rows. RuleCheckPredicates reads walls,
 * views, sheets, families, imports, links and warnings, and turns Revit API exceptions into a
 * fixed default per check. FixRunState, SheetAuditState and RuleAuditState each tally PASS, WARN
 * and FAIL while appending ToolResultRow entries. The audit states also hold id sets that must be
 * filled before their membership tests are called. CodePrefixFilter and the wave and status tests
 * then narrow the collected rows.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Veltavex.Core;

namespace Veltavex.Revit.Engines;

public static partial class ManageEngines
{
    private sealed partial class RuleCheckPredicates
    {
        internal double WallLengthMeters(Autodesk.Revit.DB.Wall w)
        {
            // The length parameter is read in Revit's internal feet and scaled by FeetToMeters, so
            // the result is in meters.
            return ManageEngines.GetParamDouble(w, Autodesk.Revit.DB.BuiltInParameter.CURVE_ELEM_LENGTH) * ManageEngines.FeetToMeters;
        }

        internal bool HasNoViewTemplate(View v)
        {
            // An unset template id has a value of zero or below (InvalidElementId is -1), so any
            // non-positive id counts as no template.
            return ManageEngines.GetIdValue(v.ViewTemplateId) <= 0L;
        }

        internal bool LacksViewTemplate(View v)
        {
            return ManageEngines.GetIdValue(v.ViewTemplateId) <= 0L;
        }

        /// <summary>
        /// Passes only when VIEW_SCALE exists and holds an integer scale above zero.
        /// </summary>
        internal bool HasScaleElement(View v)
        {
            Parameter parameter = v.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.VIEW_SCALE);
            return parameter != null && parameter.AsInteger() > 0;
        }

        internal bool HasCopySuffix(View v)
        {
            // A null name becomes an empty string, so the regex never receives null.
            return ManageEngines.CopySuffixRegex.IsMatch(((Element) v).Name ?? "");
        }

        internal bool CannotBePrinted(View v)
        {
            return !v.CanBePrinted;
        }

        internal bool IsDefault3DView(View v)
        {
            // Contains is case-sensitive and matches "{3D}" anywhere in the name, not only a whole
            // name.
            return ((Element) v).Name.Contains("{3D}");
        }

        internal bool IsEmptySheet(ViewSheet s)
        {
            try
            {
                // A null placed-view collection counts as zero views, so the sheet is reported
                // empty.
                return (s.GetAllPlacedViews()?.Count ?? 0) == 0;
            }
            catch
            {
                // If the placed views cannot be read, the sheet is not reported empty.
                return false;
            }
        }

        internal bool HasInvalidSheetNumber(ViewSheet s)
        {
            // Any space flags the number, including inner ones, so "A 101" is invalid; "Unnamed"
            // matches in any letter case.
            return string.IsNullOrWhiteSpace(s.SheetNumber) || s.SheetNumber.Equals("Unnamed", StringComparison.OrdinalIgnoreCase) || s.SheetNumber.Contains(" ");
        }

        internal bool HasInvalidSheetName(ViewSheet s)
        {
            return string.IsNullOrWhiteSpace(((Element) s).Name) || ((Element) s).Name.Equals("Unnamed", StringComparison.OrdinalIgnoreCase) || ManageEngines.CopySuffixRegex.IsMatch(((Element) s).Name);
        }

        internal bool IsTitleBlockTooSmall(Element tb)
        {
            // Sheet width and height are converted from feet to millimeters, and either one under
            // 100 mm flags the title block.
            return ManageEngines.GetParamDouble(tb, BuiltInParameter.SHEET_WIDTH) * ManageEngines.FeetToMm < 100.0 || ManageEngines.GetParamDouble(tb, BuiltInParameter.SHEET_HEIGHT) * ManageEngines.FeetToMm < 100.0;
        }

        internal bool LacksApprovedBy(ViewSheet s)
        {
            return string.IsNullOrWhiteSpace(ManageEngines.GetParamText(s, BuiltInParameter.SHEET_APPROVED_BY));
        }

        internal bool HasTooManyViews(ViewSheet s)
        {
            try
            {
                // Only more than 12 placed views is flagged, so a sheet with exactly 12 passes; a
                // read failure counts as not too many.
                return (s.GetAllPlacedViews()?.Count ?? 0) > 12;
            }
            catch
            {
                return false;
            }
        }

        internal bool IsSheetNameNotUpperCase(ViewSheet s)
        {
            // Blank names are never flagged. Otherwise the name is compared ordinally with its
            // upper-cased copy under TrCulture, so "Plan A" against "PLAN A" returns true.
            return !string.IsNullOrWhiteSpace(((Element) s).Name) && !string.Equals(((Element) s).Name, ((Element) s).Name.ToUpper(ManageEngines.TrCulture), StringComparison.Ordinal);
        }

        internal bool IsInPlaceFamily(FamilyInstance fi)
        {
            try
            {
                // The null-conditional chain plus "== true" makes a missing symbol or family
                // return false instead of throwing.
                return fi.Symbol?.Family?.IsInPlace == true;
            }
            catch
            {
                return false;
            }
        }

        internal bool SymbolHasCopySuffix(FamilySymbol fs)
        {
            return ManageEngines.CopySuffixRegex.IsMatch(((Element) fs).Name ?? "");
        }

        internal bool HasNoCategory(FamilyInstance fi)
        {
            Category category = fi.Category;
            return category == null || string.IsNullOrWhiteSpace(category.Name);
        }

        internal bool IsImported(ImportInstance i)
        {
            // IsImported and IsLinked are exact opposites on the same flag, so each import
            // instance falls into exactly one of them.
            return !i.IsLinked;
        }

        internal bool IsLinked(ImportInstance i)
        {
            return i.IsLinked;
        }

        internal bool IsUnloadedLink(RevitLinkInstance l)
        {
            try
            {
                // A null link document means the link is not loaded. Unlike the sheet checks, an
                // exception here counts as unloaded.
                return l.GetLinkDocument() == null;
            }
            catch
            {
                return true;
            }
        }

        internal bool AffectsManyElements(FailureMessage w)
        {
            try
            {
                // Flags warnings with three or more failing elements; a null list counts as zero.
                return (w.GetFailingElements()?.Count ?? 0) >= 3;
            }
            catch
            {
                return false;
            }
        }

        internal string GetWarningDescription(FailureMessage w)
        {
            try
            {
                return w.GetDescriptionText() ?? "";
            }
            catch
            {
                return "";
            }
        }

        internal bool IsInRange1To4(ToolResultRow r)
        {
            // Category text is parsed into a wave number and tested against the range. A row coded
            // "ENT-75" passes this and every other range test whatever its category.
            return ManageEngines.ParseWaveNumber(r.category) is >= 1 and <= 4 || r.code == "ENT-75";
        }

        internal bool IsInRange5To8(ToolResultRow r)
        {
            return ManageEngines.ParseWaveNumber(r.category) is >= 5 and <= 8 || r.code == "ENT-75";
        }

        internal bool IsInRange9To12(ToolResultRow r)
        {
            return ManageEngines.ParseWaveNumber(r.category) is >= 9 and <= 12 || r.code == "ENT-75";
        }

        internal bool IsInRange13To15(ToolResultRow r)
        {
            return ManageEngines.ParseWaveNumber(r.category) is >= 13 and <= 15 || r.code == "ENT-75";
        }

        internal bool IsNotPass(ToolResultRow r)
        {
            return r.status != "PASS";
        }
    }

    /// <summary>
    /// Holds counters and rows for one fix run. Each CountFixed method adds one to fixedCount, and
    /// IsAcceptable decides which rows need no further action.
    /// </summary>
    private sealed class FixRunState
    {
        public int pass;

        public int warn;

        public int fail;

        public List<ToolResultRow> rows;

        public int fixedCount;

        public bool allowSpaces;

        public Action countFixedAction1;

        public Action countFixedAction2;

        public Action countFixedAction3;

        public Action countFixedAction4;

        public Action countFixedAction5;

        public Action countFixedAction6;

        internal void AddRow(long elementId, string code, string name, string category, string metric, string status, string detail)
        {
            // Exact, case-sensitive status matching picks the counter to increment. Any other
            // status still adds a row but changes no counter.
            int num = status == "PASS" ? this.pass++ : (status == "WARN" ? this.warn++ : (status == "FAIL" ? this.fail++ : 0));
            this.rows.Add(new ToolResultRow
            {
                elementId = elementId,
                code = code,
                name = name,
                category = category,
                metric = metric,
                status = status,
                detail = detail
            });
        }

        internal void CountFixed1()
        {
            this.fixedCount++;
        }

        internal void CountFixed2()
        {
            this.fixedCount++;
        }

        internal void CountFixed3()
        {
            this.fixedCount++;
        }

        internal void CountFixed4()
        {
            this.fixedCount++;
        }

        internal void CountFixed5()
        {
            this.fixedCount++;
        }

        internal void CountFixed6()
        {
            this.fixedCount++;
        }

        internal bool IsAcceptable(ToolResultRow r)
        {
            // A row is acceptable when it passed, or when allowSpaces is set and its code ends
            // with ".SPC" in any case.
            return r.status == "PASS" || (this.allowSpaces && r.code.EndsWith(".SPC", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Tallies sheet audit rows. placedViewIds must be filled with the ids of views already on
    /// sheets before IsNotPlaced is used.
    /// </summary>
    private sealed class SheetAuditState
    {
        public int pass;

        public int warn;

        public int fail;

        public List<ToolResultRow> rows;

        public HashSet<long> placedViewIds;

        internal void AddRow(long elementId, string code, string name, string category, string metric, string status, string detail)
        {
            int num = status == "PASS" ? this.pass++ : (status == "WARN" ? this.warn++ : (status == "FAIL" ? this.fail++ : 0));
            this.rows.Add(new ToolResultRow
            {
                elementId = elementId,
                code = code,
                name = name,
                category = category,
                metric = metric,
                status = status,
                detail = detail
            });
        }

        internal bool IsNotPlaced(View v)
        {
            // The view id is converted through GetIdValue to a long so it matches the keys stored
            // in placedViewIds.
            return !this.placedViewIds.Contains(ManageEngines.GetIdValue(v.Id));
        }
    }

    private sealed class CodePrefixFilter
    {
        public string codePrefix;

        internal bool Matches(ToolResultRow r)
        {
            // The prefix test ignores case, and an empty prefix matches every row. Rows coded
            // exactly "HLT-08" or "HLT-FIX" are kept whatever the prefix.
            return r.code.StartsWith(this.codePrefix, StringComparison.OrdinalIgnoreCase) || r.code == "HLT-08" || r.code == "HLT-FIX";
        }
    }

    private sealed class RuleAuditState
    {
        public int pass;

        public int warn;

        public int fail;

        public List<ToolResultRow> rows;

        public HashSet<long> levelIdsWithElements;

        public HashSet<long> placedIds;

        public HashSet<long> usedSymbolIds;

        public string waveFilter;

        public string statusFilter;

        /// <summary>
        /// Holds the counters, rows and id sets for one rule audit. AddRule counts every status
        /// other than PASS and WARN as a failure, so an unknown status adds to fail here, unlike
        /// AddRow.
        /// </summary>
        internal void AddRule(int ruleNumber, string waveLabel, string title, long elementId, string metric, string status, string detail)
        {
            if (status == "PASS")
            {
                this.pass++;
            }
            else if (status == "WARN")
            {
                this.warn++;
            }
            else
            {
                this.fail++;
            }

            // Rule numbers are zero-padded to two digits, so rule 7 becomes "ENT-07", 75 becomes
            // "ENT-75" and 123 stays "ENT-123".
            this.rows.Add(new ToolResultRow
            {
                elementId = elementId,
                code = $"ENT-{ruleNumber:D2}",
                name = title,
                category = waveLabel,
                metric = metric,
                status = status,
                detail = detail
            });
        }

        internal bool IsLevelUnused(Level l)
        {
            // Levels whose id is missing from levelIdsWithElements are reported unused, so that
            // set must be complete before this runs.
            return !this.levelIdsWithElements.Contains(ManageEngines.GetIdValue(l.Id));
        }

        internal bool IsViewNotPlaced(View v)
        {
            return !this.placedIds.Contains(ManageEngines.GetIdValue(v.Id));
        }

        internal bool IsSymbolUnused(FamilySymbol fs)
        {
            return !this.usedSymbolIds.Contains(ManageEngines.GetIdValue(fs.Id));
        }

        internal bool MatchesWave(ToolResultRow r)
        {
            // waveFilter is matched as a case-insensitive prefix of the row's category text, and
            // "ENT-75" rows pass whatever the wave.
            return r.category.StartsWith(this.waveFilter, StringComparison.OrdinalIgnoreCase) || r.code == "ENT-75";
        }

        internal bool MatchesStatus(ToolResultRow r)
        {
            // Status matching ignores case, so a filter of "warn" selects "WARN" rows.
            return string.Equals(r.status, this.statusFilter, StringComparison.OrdinalIgnoreCase);
        }
    }
}
