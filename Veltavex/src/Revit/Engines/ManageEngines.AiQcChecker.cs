/*
 * Runs an optional auto-remediation pass on the active view, then a deterministic QC scan of that
 * view, and turns every issue into a report row with PASS/WARN/FAIL tallies. Remediation happens
 * before the scan, so the scan and score reflect any fixes already applied. After the issue rows
 * it adds an all-clear row when there are no issues, and it always adds a final score row. The
 * remaining helpers read element categories and parameters, returning fallbacks instead of
 * throwing, and parse wave numbers out of category labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using Veltavex.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Veltavex.Revit.Engines
{
    /// <summary>
    /// Per-tool report builders. Each returns a <see cref="ToolExecutionReport"/> with
    /// per-element rows plus a short summary line.
    /// </summary>
    public static partial class ManageEngines
    {
        /// <summary>
        /// AI QC Checker: runs the deterministic QC engine on the active view, optionally
        /// applies auto-remediation first, and returns a navigable QC report.
        /// </summary>
        public static ToolExecutionReport RunAiQcChecker(Document doc, StudioToolCard tool, string? argument = null)
        {
            // The local AddRow closure shares these rows and counters, and the counters become the
            // report's pass/warn/fail totals.
            var rows = new List<ToolResultRow>();
            int pass = 0, warn = 0, fail = 0;

            // Tallies by exact status text; a status other than the three known values still adds
            // a row but counts toward nothing.
            void AddRow(long elementId, string code, string name, string category, string metric, string status, string detail)
            {
                if (status == "PASS") pass++;
                else if (status == "WARN") warn++;
                else if (status == "FAIL") fail++;

                rows.Add(new ToolResultRow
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

            // 1. Apply the auto-remediation requested by the payload, if any
            var payload = ToolActionPayload.Parse(argument);
            // Stays 0 unless remediation actually executes; a non-zero value adds a fix-count
            // suffix to both the score row detail and the summary.
            int totalFixed = 0;
            // Only the "remediate_qc" sub-action triggers fixes. Underlay clearing and
            // unplaced-room deletion default on, while dimension staggering and mark population
            // default off unless the payload sets them.
            if (payload.subAction == "remediate_qc")
            {
                // Any failure while planning or executing is swallowed, so totalFixed stays 0 and
                // the QC scan below still runs.
                try
                {
                    var options = new Veltavex.Tools.AiQcChecker.RemediationOptions
                    {
                        FixActiveUnderlays = payload.GetBool("clear_underlay", true),
                        FixUnplacedRooms = payload.GetBool("delete_unplaced_rooms", true),
                        FixCrowdedDimensions = payload.GetBool("stagger_dimensions", false),
                        FixMissingMarks = payload.GetBool("populate_marks", false)
                    };

                    var plan = Veltavex.Tools.AiQcChecker.AiQcCheckerService.PlanDocumentRemediation(doc, doc.ActiveView, options);
                    // Execution is skipped when the plan has nothing to fix, and the same options
                    // and plan object are handed to the executor.
                    if (plan.HasRemediableItems)
                    {
                        var result = Veltavex.Tools.AiQcChecker.AiQcCheckerService.ExecuteDocumentRemediation(doc, doc.ActiveView, options, plan);
                        totalFixed = result.Summary.TotalFixed;
                    }
                }
                catch
                {
                }
            }

            // 2. Run standard deterministic QC scan
            var evalResult = Veltavex.Tools.AiQcChecker.AiQcCheckerService.RunDeterministicDocumentQc(doc, doc.ActiveView);
            // A null issue list is treated as empty, which leads to the all-clear row being added.
            var issues = evalResult.Issues ?? new List<Veltavex.Tools.AiQcChecker.QcIssueRecord>();

            foreach (var issue in issues)
            {
                if (issue == null) continue;

                // The element id comes from ElementId, then the first affected id, then 0; for
                // example, no ElementId and AffectedIds [45, 60] gives 45.
                long elemId = issue.ElementId ?? (issue.AffectedIds != null && issue.AffectedIds.Count > 0 ? issue.AffectedIds[0] : 0);
                // The rule code falls back from RuleCode to RuleId to "QC-RULE", and the title
                // falls back to that code.
                string code = !string.IsNullOrWhiteSpace(issue.RuleCode) ? issue.RuleCode : (!string.IsNullOrWhiteSpace(issue.RuleId) ? issue.RuleId : "QC-RULE");
                string name = !string.IsNullOrWhiteSpace(issue.Title) ? issue.Title : code;
                string cat = "AI-QC • " + (!string.IsNullOrWhiteSpace(issue.Category) ? issue.Category : "Deterministic QC");
                // With three affected ids the count is 3; with none but an element id of 45 it is
                // 1; with neither it is 0.
                int affectedCount = issue.AffectedIds != null && issue.AffectedIds.Count > 0 ? issue.AffectedIds.Count : (elemId > 0 ? 1 : 0);

                // A blank severity is shown as "Medium" in the metric, but the status check below
                // still sees it as blank.
                string metric = string.Format(CultureInfo.InvariantCulture, "{0} öğe ({1})", affectedCount, string.IsNullOrWhiteSpace(issue.Severity) ? "Medium" : issue.Severity);

                // Only "High" in any letter case gives FAIL; every other severity, including
                // blank, gives WARN, so issue rows are never PASS.
                string issueStatus = string.Equals(issue.Severity, "High", StringComparison.OrdinalIgnoreCase) ? "FAIL" : "WARN";
                string detailText = issue.Description ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(issue.Recommendation))
                {
                    // The recommendation replaces an empty description, or is appended to a
                    // non-empty one after a separator.
                    detailText = string.IsNullOrWhiteSpace(detailText) ? issue.Recommendation : detailText + " | Öneri: " + issue.Recommendation;
                }

                AddRow(elemId, code, name, cat, metric, issueStatus, detailText);
            }

            // 3. Append global score / clean bill indicator
            if (issues.Count == 0)
            {
                // Anchored to the project information element so the row can still be selected; it
                // falls back to id 0 when there is none.
                AddRow(doc.ProjectInformation != null ? GetIdValue(doc.ProjectInformation.Id) : 0,
                       "QC-ALL-CLEAR", "Tüm Deterministik QC Kuralları Temiz", "AI-QC • Genel Doğrulama",
                       "0 Bulgu", "PASS", "Mimari, statik, MEP, yangın/akustik ve ISO 19650 adlandırma denetimlerinde bulgu tespit edilmedi.");
            }

            var summary = evalResult.Summary ?? new Veltavex.Tools.AiQcChecker.OfflineQcSummary();
            // The score is clamped to 0–100 before rounding; 104.6 becomes 100, and 79.5 becomes
            // 80 under Math.Round's round-half-to-even rule.
            int score = (int)Math.Round(Math.Max(0.0, Math.Min(100.0, summary.QcScore)));
            string grade = string.IsNullOrWhiteSpace(summary.QcGrade) ? "A" : summary.QcGrade;

            // Thresholds are 80 and above PASS, 60–79 WARN, and below 60 FAIL. Because this row
            // goes through AddRow, the summary tallies include it and any all-clear row.
            AddRow(doc.ProjectInformation != null ? GetIdValue(doc.ProjectInformation.Id) : 0,
                   "AI-QC-SCORE", "AI-QC Deterministik Kalite Endeksi", "AI-QC • Genel Sonuç",
                   string.Format(CultureInfo.InvariantCulture, "{0}/100 (Not: {1})", score, grade),
                   score >= 80 ? "PASS" : (score >= 60 ? "WARN" : "FAIL"),
                   string.Format(CultureInfo.InvariantCulture, "Offline QC Motoru ({0}): {1} bulgu ({2} Yüksek, {3} Orta, {4} Düşük), {5} seçilebilir eleman{6}.",
                       evalResult.ScopeViewName,
                       summary.TotalIssues,
                       summary.HighCount,
                       summary.MediumCount,
                       summary.LowCount,
                       summary.MappedElementCount,
                       totalFixed > 0 ? string.Format(CultureInfo.InvariantCulture, " • {0} Düzeltme Uygulandı", totalFixed) : string.Empty));

            // executedAt uses local machine time in a fixed invariant format.
            return new ToolExecutionReport
            {
                toolId = tool.id,
                toolTitle = tool.title,
                executedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                passCount = pass,
                warnCount = warn,
                failCount = fail,
                summary = string.Format(CultureInfo.InvariantCulture, "AI-QC Deterministik Motoru Tamamlandı • Puan: {0}/100 ({1}) • {2} PASS, {3} WARN, {4} FAIL{5}.", score, grade, pass, warn, fail, totalFixed > 0 ? string.Format(CultureInfo.InvariantCulture, " • {0} Otomatik İyileştirme", totalFixed) : string.Empty),
                rows = rows
            };
        }

        /// <summary>
        /// Returns the fallback when the category is null, its name is blank, or reading it throws.
        /// </summary>
        private static string SafeCategoryName(Element elem, string fallback)
        {
            try
            {
                string name = elem.Category?.Name;
                return string.IsNullOrWhiteSpace(name) ? fallback : name;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Prefers the trimmed string value. For parameters that store no string, it falls back to
        /// the formatted display value. A missing parameter or an exception gives an empty string.
        /// </summary>
        private static string GetParamText(Element elem, BuiltInParameter bip)
        {
            try
            {
                var p = elem.get_Parameter(bip);
                if (p == null) return string.Empty;
                string val = p.AsString();
                if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
                string valStr = p.AsValueString();
                return valStr?.Trim() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Same read order as GetParamText, but finds the parameter by its name instead of a
        /// built-in id.
        /// </summary>
        private static string GetLookupText(Element elem, string name)
        {
            try
            {
                var p = elem.LookupParameter(name);
                if (p == null) return string.Empty;
                string val = p.AsString();
                if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
                string valStr = p.AsValueString();
                return valStr?.Trim() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the raw internal double, so a missing parameter or a read error gives 0, which
        /// looks the same as a real zero.
        /// </summary>
        private static double GetParamDouble(Element elem, BuiltInParameter bip)
        {
            try
            {
                var p = elem.get_Parameter(bip);
                return p != null ? p.AsDouble() : 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        private static readonly CultureInfo TrCulture = new CultureInfo("tr-TR");
        /// <summary>
        /// Matches a trailing copy marker, in any letter case and with an optional dash and number,
        /// or a trailing parenthesised number; for example it matches " Copy 2" in "Wall Copy 2"
        /// and " (3)" in "Sheet (3)".
        /// </summary>
        private static readonly Regex CopySuffixRegex = new Regex(
            @"(\s*[-–—]?\s*(Copy|Kopya|Kopyası)\s*\d*|\s*\(\d+\))\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches any run of two or more whitespace characters.
        /// </summary>
        private static readonly Regex MultiSpaceRegex = new Regex(
            @"\s{2,}",
            RegexOptions.Compiled);

        /// <summary>
        /// Extracts the wave number from a Category label like "Dalga 3" or "Dalga 12 (Geçici)".
        /// Returns 0 for unrecognised labels (e.g. "Sabit", "Ruhsat", "Geçici").
        /// </summary>
        internal static int ParseWaveNumber(string category)
        {
            // The prefix check needs the trailing space, so "Dalga3" returns 0.
            if (string.IsNullOrWhiteSpace(category) || !category.StartsWith("Dalga ", StringComparison.OrdinalIgnoreCase))
                return 0;
            // Digits are read only directly after the prefix; "Dalga 12 (Geçici)" reads "12", and
            // "Dalga x" stops at once, so it returns 0.
            int i = "Dalga ".Length;
            int digitStart = i;
            while (i < category.Length && char.IsDigit(category[i])) i++;
            if (i == digitStart) return 0;
            // A digit run too long to fit in an int fails TryParse, and the method returns 0.
            return int.TryParse(category.Substring(digitStart, i - digitStart), out int n) ? n : 0;
        }
    }
}
