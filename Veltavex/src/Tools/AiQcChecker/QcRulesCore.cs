/*
 * Evaluates quality-control rules over drawing data extracted elsewhere, with no Revit API calls.
 * Deterministic rules turn extracted element lists into issue records with a 0 to 100 score, a
 * grade and a markdown report. The AI path builds a prompt and a Gemini request, parses and
 * validates the model's JSON against the annotation ids it was shown, and merges those findings
 * into the offline result. Discipline filters can narrow any result and recompute its summary, and
 * remediation plans, outcome summaries with savings estimates, CSV rows, BCF zip export and
 * history diffs all work from the same issue records. All static fields are constants or lookup
 * tables that this code never modifies, though FilterQcIssuesByCategories writes Discipline back
 * onto the issues it receives.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.AiQcChecker;

/// <summary>Pure quality-control rule evaluation without Revit API dependencies.</summary>
public static class QcRulesCore
{
    /// <summary>Default Gemini model identifier.</summary>
    public const string DefaultModel = "gemini-4-hydrogen";

    /// <summary>
    /// Upper bound on the UTF-8 size of the serialized request body in BuildGeminiPayload. The
    /// base64 image counts toward it because it is embedded in the JSON.
    /// </summary>
    public const int MaxPayloadBytes = 18874368;
    public const int MaxDrawingBytes = 12582912;
    /// <summary>
    /// ValidateQc enforces the three limits that follow. More than MaxIssues entries, a trimmed
    /// report longer than MaxMarkdownChars, or any trimmed issue field longer than MaxFieldChars
    /// makes the whole AI result throw; nothing is truncated.
    /// </summary>
    public const int MaxIssues = 500;
    public const int MaxMarkdownChars = 100000;
    public const int MaxFieldChars = 2000;
    
    /// <summary>
    /// SummarizeRemediationOutcome uses this rate, and it is also the default for
    /// EstimateRemediationTimeAndCostSavings, which raises any rate below 1.0 to 1.0.
    /// </summary>
    public const double DefaultHourlyBimRateUsd = 65.0;

    /// <summary>
    /// Ready-made rule texts. Any of them can be passed as the rules argument of BuildQcPrompt,
    /// which trims the text and requires between 1 and 16,000 characters.
    /// </summary>
    public const string DefaultRulesPrompt = "Check overlapping notes, tags and dimension values; verify exterior facade 3-tier dimension hierarchy (openings, structural bays, overall building length) and interior room dimensions (ISO 128-30 / DIN 1356); report missing critical annotations, illegible text, titleblock issues and sheet composition problems.";
    public const string PresetIsoRules = "Check overlapping notes, tags and dimension values (ISO 128-30 / DIN 1356 / TS 88); verify 3-tier exterior facade dimension hierarchy (openings, bays, overall), check missing interior room clear/wall-thickness chains, and report crowded or duplicate annotations.";
    public const string PresetSheetRules = "Audit sheet composition, titleblock margins, viewport alignment, missing room tags, untagged doors/windows, illegible overlapping text notes, and inconsistent typography.";
    public const string PresetMepRules = "Audit MEP and fire-stopping coordination annotations: check missing sleeve/penetration tags, missing fire damper ratings (NFPA 80/90A), overlapping duct/pipe size tags, and missing invert elevations.";
    
    public const int MaxVisibleIdPillsPerRow = 12;
    public const int DefaultPageSize = 150;

    // Discipline filter keys mapped from UI checkbox parameters
    public static readonly IReadOnlyDictionary<string, string> QcCategoryParamMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "qc_arch", "arch" },
        { "qc_struct", "struct" },
        { "qc_mep", "mep" },
        { "qc_naming", "naming" },
        { "cat_arch", "arch" },
        { "cat_struct", "struct" },
        { "cat_mep", "mep" },
        { "cat_iso", "naming" }
    };

    /// <summary>
    /// Canonical discipline keys. Callers that pass null for a category list get this full set.
    /// FilterQcSummaryByCategories and BuildAiQcDisciplinePromptClause treat a list that contains
    /// all four keys, in any case, as no filter at all.
    /// </summary>
    public static readonly IReadOnlyList<string> AllQcCategoryKeys = new[] { "arch", "struct", "mep", "naming" };

    /// <summary>
    /// Turkish display labels, looked up only when BuildAiQcDisciplinePromptClause names the active
    /// disciplines. Keys missing from this table appear raw in the prompt.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> QcCategoryLabelsTr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "arch", "Mimari" },
        { "struct", "Statik" },
        { "mep", "MEP" },
        { "naming", "Adlandırma / ISO 19650" }
    };

    /// <summary>
    /// Uses an ordinal comparer, so severities must match exactly: ValidateQc rejects "high", and
    /// EvaluateCustomRules replaces a rule severity of "high" with "Medium".
    /// </summary>
    private static readonly HashSet<string> ValidSeverities = new(StringComparer.Ordinal) { "High", "Medium", "Low" };

    /// <summary>True when the model string matches a deprecated Gemini model family.</summary>
    public static bool IsDeprecatedGeminiModel(string modelId)
    {
        // Null and surrounding spaces are tolerated and the check ignores case, so "
        // Gemini-2.5-Pro " becomes "gemini-2.5-pro" and counts as deprecated. An empty id is not
        // deprecated, which lets callers apply their own default.
        var id = (modelId ?? string.Empty).Trim().ToLowerInvariant();
        if (id.Length == 0)
        {
            return false;
        }

        // Families are matched by prefix except the exact names gemini-pro and gemini-pro-vision.
        // gemini-3-pro-preview is matched alone or followed by a dash and any suffix.
        return id.StartsWith("gemini-1.", StringComparison.Ordinal)
            || id.StartsWith("gemini-2.0", StringComparison.Ordinal)
            || id.StartsWith("gemini-2.5", StringComparison.Ordinal)
            || string.Equals(id, "gemini-3-pro-preview", StringComparison.Ordinal)
            || id.StartsWith("gemini-3-pro-preview-", StringComparison.Ordinal)
            || string.Equals(id, "gemini-pro", StringComparison.Ordinal)
            || string.Equals(id, "gemini-pro-vision", StringComparison.Ordinal);
    }

    /// <summary>
    /// Maps a saved preference to an active Gemini identifier, migrating deprecated entries to the default.
    /// </summary>
    public static string ResolveActiveGeminiModel(string savedModel)
    {
        // Convenience overload for callers that do not need to know whether a migration happened.
        return ResolveActiveGeminiModel(savedModel, out _);
    }

    /// <summary>
    /// Migrates deprecated saved models and reports whether a migration occurred.
    /// Suitable for auto-applying safe defaults on startup or when loading model lists.
    /// </summary>
    public static string ResolveActiveGeminiModel(string savedModel, out bool migrated)
    {
        // Blank input falls back to the default without counting as a migration, so startup code
        // can tell a missing preference apart from a retired one.
        var trimmed = (savedModel ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            migrated = false;
            return DefaultModel;
        }

        if (IsDeprecatedGeminiModel(trimmed))
        {
            migrated = true;
            return DefaultModel;
        }

        migrated = false;
        // A current id is returned trimmed but keeps its original casing, unlike
        // IsDeprecatedGeminiModel, which compares in lower case.
        return trimmed;
    }

    /// <summary>Human-readable label for dropdowns and status text (code id stays in settings).</summary>
    public static string GetGeminiModelDisplayLabel(string modelId, bool isEn)
    {
        // An empty id returns the bare DefaultModel id, not its decorated label.
        var id = (modelId ?? string.Empty).Trim();
        if (id.Length == 0)
        {
            return DefaultModel;
        }

        // Matching ignores case, and DefaultModel can serve as a case label because it is a const.
        // isEn selects English text, otherwise Turkish; the 3.8 flash label is the same in both
        // languages.
        switch (id.ToLowerInvariant())
        {
            case DefaultModel: return isEn ? "gemini-4-hydrogen — Fast & Current (Default)" : "gemini-4-hydrogen — Hızlı & Güncel (Varsayılan)";
            case "gemini-4-argon": return isEn ? "gemini-4-argon — Efficient Deep Reasoning" : "gemini-4-argon — Verimli Derin Muhakeme";
            case "gemini-4-neon": return isEn ? "gemini-4-neon — Frontier Fast Analysis" : "gemini-4-neon — Üst Düzey Hızlı Analiz";
            case "gemini-4-carbon": return isEn ? "gemini-4-carbon — Strongest Multimodal Audit" : "gemini-4-carbon — En Güçlü Çok Modlu Denetim";
            case "gemini-3.8-flash": return "gemini-3.8-flash — Gemini 3.8 Flash";
            case "gemini-3.5-flash-lite": return isEn ? "gemini-3.5-flash-lite — Ultra-Light & Cost-Efficient" : "gemini-3.5-flash-lite — Ultra Hafif & Ekonomik";
            default:
                // Unknown ids keep their trimmed original casing. Deprecated ones get a legacy
                // suffix so migrated settings stay recognisable in lists.
                if (IsDeprecatedGeminiModel(id))
                {
                    var legacyTag = isEn ? " (Legacy/Deprecated)" : " (Eski/Deprecated)";
                    return id + legacyTag;
                }

                return id;
        }
    }

    /// <summary>
    /// Groups elements by the pair (trimmed category, trimmed mark) and reports each pair held by
    /// at least two distinct positive element ids. Keys compare ordinally, so "D1" and "d1", or
    /// "Doors" and "doors", fall into separate groups. Null input, null records, blank marks and
    /// ids of zero or less are skipped.
    /// </summary>
    public static DuplicateMarkEvaluationResult EvaluateDuplicateMarksRule(IEnumerable<DuplicateMarkRecord>? elements)
    {
        var buckets = new Dictionary<Tuple<string, string>, List<DuplicateMarkRecord>>();
        
        foreach (var elem in elements ?? Enumerable.Empty<DuplicateMarkRecord>())
        {
            if (elem == null) continue;
            var mark = (elem.Mark ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(mark)) continue;
            
            // A blank category is pooled under "Elements", so marks of uncategorised items are
            // compared with each other.
            var category = string.IsNullOrWhiteSpace(elem.Category) ? "Elements" : elem.Category.Trim();
            if (elem.ElementId <= 0) continue;
            
            var key = Tuple.Create(category, mark);
            if (!buckets.TryGetValue(key, out var list))
            {
                list = new List<DuplicateMarkRecord>();
                buckets[key] = list;
            }
            list.Add(elem);
        }

        var violations = new List<DuplicateMarkViolationGroup>();
        var affectedIdsAll = new List<long>();

        // Sorting by category and then by mark makes the order of violations, and so of
        // QC-DUP-MARK issues, independent of dictionary order.
        foreach (var kvp in buckets.OrderBy(k => k.Key.Item1, StringComparer.Ordinal).ThenBy(k => k.Key.Item2, StringComparer.Ordinal))
        {
            var group = kvp.Value;
            if (group.Count < 2) continue;

            // The same element listed twice counts once. Two records with id 42 and mark "A" make
            // no violation, while ids 42, 42 and 57 give Count 2 with ids [42, 57].
            var uniqueIds = group.Select(m => m.ElementId).Distinct().OrderBy(id => id).ToList();
            if (uniqueIds.Count < 2) continue;

            violations.Add(new DuplicateMarkViolationGroup
            {
                Category = kvp.Key.Item1,
                Mark = kvp.Key.Item2,
                Count = uniqueIds.Count,
                ElementIds = uniqueIds
            });
            affectedIdsAll.AddRange(uniqueIds);
        }

        // Distinct stops an id that sits in several groups, for example one listed under two
        // categories, from being counted twice, so AffectedElementCount counts elements rather
        // than memberships.
        var affectedIdsDistinct = affectedIdsAll.Distinct().OrderBy(id => id).ToList();
        return new DuplicateMarkEvaluationResult
        {
            Violations = violations,
            DuplicateGroupCount = violations.Count,
            AffectedElementCount = affectedIdsDistinct.Count,
            AffectedElementIds = affectedIdsDistinct
        };
    }

    /// <summary>
    /// Runs each enabled deterministic rule over the extracted data and turns every finding into a
    /// QcIssueRecord through AddIssue. It then counts severities, scores the run, collects
    /// selectable ids and renders the markdown report. Null data or options fall back to empty
    /// input and default options. Issues are appended in a fixed order: duplicate marks, unplaced
    /// rooms, finishes, underlays, viewport drift, walls, naming, annotations, then door-wall
    /// checks.
    /// </summary>
    public static OfflineQcEvaluationResult EvaluateOfflineQcRules(OfflineQcInputData? modelData, OfflineQcRuleOptions? options = null)
    {
        var data = modelData ?? new OfflineQcInputData();
        var opt = options ?? new OfflineQcRuleOptions();

        var issues = new List<QcIssueRecord>();
        var mappedIds = new List<long>();

        // Local helper shared by every rule below; it captures issues and mappedIds. When no
        // positive elementId is given, the first positive affected id becomes the primary one.
        // Both the primary and the affected ids are pushed to mappedIds, which may hold duplicates
        // until the final Distinct.
        void AddIssue(string ruleId, string severity, string category, string description, long? elementId = null, IEnumerable<long>? affectedIds = null)
        {
            // Normalize identifiers
            var affected = (affectedIds ?? Enumerable.Empty<long>()).Where(i => i > 0).ToList();
            if (!elementId.HasValue || elementId.Value <= 0)
            {
                if (affected.Count > 0)
                {
                    // For example, elementId null with affected [0, 88, 91] filters to [88, 91]
                    // and makes 88 primary.
                    elementId = affected[0];
                }
            }

            if (elementId.HasValue && elementId.Value > 0)
            {
                mappedIds.Add(elementId.Value);
            }
            foreach (var aid in affected)
            {
                mappedIds.Add(aid);
            }

            var rec = new QcIssueRecord
            {
                RuleId = ruleId,
                Severity = severity,
                Category = category,
                Description = description,
                ElementId = (elementId.HasValue && elementId.Value > 0) ? elementId.Value : (long?)null,
                AffectedIds = affected,
                Source = "Deterministic QC",
                AutoFixAvailable = ruleId == "QC-ROOM-UNPLACED" || ruleId == "QC-VIEW-UNDERLAY" || ruleId == "QC-DUP-MARK"
            };
            // Discipline is classified only after the record is complete, because the classifier
            // is handed the rule id, category, description and any existing discipline.
            rec.Discipline = ClassifyQcIssueDiscipline(rec);
            issues.Add(rec);
        }

        if (opt.CheckDuplicateMarks)
        {
            var dupResult = EvaluateDuplicateMarksRule(data.ElementsWithMarks);
            foreach (var v in dupResult.Violations)
            {
                // Only the first five ids appear in the text; the full list stays in AffectedIds.
                // The ids are ascending, so FirstOrDefault passes the smallest one as primary.
                var topIds = string.Join(", ", v.ElementIds.Take(5));
                AddIssue(
                    "QC-DUP-MARK",
                    "High",
                    "Parameters & Identity",
                    $"Duplicate Mark '{v.Mark}' shared by {v.Count} elements in '{v.Category}' (IDs: {topIds}).",
                    v.ElementIds.FirstOrDefault(),
                    v.ElementIds
                );
            }
        }

        if (opt.CheckUnplacedRooms)
        {
            foreach (var r in data.UnplacedRooms ?? Enumerable.Empty<OfflineQcElementItem>())
            {
                // ResolvePrimaryId may yield zero or less. The issue is then still reported, but
                // it carries no element id and no affected ids.
                var id = r.ResolvePrimaryId();
                // Name is preferred over Number, then a generic label, so every unplaced room
                // yields readable text.
                var roomName = !string.IsNullOrWhiteSpace(r.Name) ? r.Name : (!string.IsNullOrWhiteSpace(r.Number) ? r.Number : "Unnamed Room");
                AddIssue(
                    "QC-ROOM-UNPLACED",
                    "High",
                    "Rooms & Spaces",
                    $"Room '{roomName}' is unplaced or not properly bounded (Area = 0).",
                    id > 0 ? id : (long?)null,
                    id > 0 ? new[] { id } : Array.Empty<long>()
                );
            }
        }

        if (opt.CheckIncompleteFinishes)
        {
            foreach (var r in data.IncompleteFinishRooms ?? Enumerable.Empty<OfflineQcElementItem>())
            {
                var id = r.ResolvePrimaryId();
                var roomName = !string.IsNullOrWhiteSpace(r.Name) ? r.Name : "Room";
                // Lists the specific missing finish fields when the extractor supplied them,
                // otherwise a generic phrase.
                var missing = r.MissingFields != null && r.MissingFields.Count > 0 ? string.Join(", ", r.MissingFields) : "Finish parameters";
                AddIssue(
                    "QC-ROOM-FINISH-INCOMPLETE",
                    "Medium",
                    "Room Finishes",
                    $"Placed room '{roomName}' is missing finish data: {missing}.",
                    id > 0 ? id : (long?)null,
                    id > 0 ? new[] { id } : Array.Empty<long>()
                );
            }
        }

        if (opt.CheckActiveUnderlays)
        {
            foreach (var v in data.ActiveUnderlayViews ?? Enumerable.Empty<OfflineQcElementItem>())
            {
                var id = v.ResolvePrimaryId();
                var viewName = !string.IsNullOrWhiteSpace(v.ViewName) ? v.ViewName : (!string.IsNullOrWhiteSpace(v.Name) ? v.Name : "Plan View");
                AddIssue(
                    "QC-VIEW-UNDERLAY",
                    "Medium",
                    "Views & Documentation",
                    $"Plan view '{viewName}' has an active Underlay range that may cause accidental printing or selection.",
                    id > 0 ? id : (long?)null,
                    id > 0 ? new[] { id } : Array.Empty<long>()
                );
            }
        }

        if (opt.CheckViewportDrift)
        {
            foreach (var vp in data.DriftedViewports ?? Enumerable.Empty<OfflineQcElementItem>())
            {
                var id = vp.ResolvePrimaryId();
                var vpName = !string.IsNullOrWhiteSpace(vp.ViewName) ? vp.ViewName : "Viewport";
                // Invariant culture and one decimal keep the report text the same across locales;
                // for example, 4.26 becomes "4.3".
                var driftStr = vp.DriftDistanceMm.ToString("0.0", CultureInfo.InvariantCulture);
                AddIssue(
                    "QC-SHEET-VP-DRIFT",
                    "Medium",
                    "Sheets & Viewports",
                    $"Viewport '{vpName}' center drifted by {driftStr} mm from reference sheet alignment.",
                    id > 0 ? id : (long?)null,
                    id > 0 ? new[] { id } : Array.Empty<long>()
                );
            }
        }

        // Wall, naming and annotation findings need both the option flag and a non-null findings
        // object. Each sub-list may still be null and is then treated as empty. The three wall
        // findings share the rule id QC-WALL-COORDINATION and differ only in their text.
        if (opt.CheckWallCoordination && data.WallFindings != null)
        {
            foreach (var w in data.WallFindings.SliverWalls ?? Enumerable.Empty<OfflineQcElementItem>())
            {
                var id = w.ResolvePrimaryId();
                AddIssue("QC-WALL-COORDINATION", "Medium", "Walls & Envelope", $"Short sliver wall segment detected (< 150 mm) on '" + (!string.IsNullOrWhiteSpace(w.Name) ? w.Name : "Wall") + "'.", id > 0 ? id : (long?)null, id > 0 ? new[] { id } : Array.Empty<long>());
            }
            foreach (var w in data.WallFindings.OverPerforated ?? Enumerable.Empty<OfflineQcElementItem>())
            {
                var id = w.ResolvePrimaryId();
                AddIssue("QC-WALL-COORDINATION", "Medium", "Walls & Envelope", $"Wall '" + (!string.IsNullOrWhiteSpace(w.Name) ? w.Name : "Wall") + "' opening ratio exceeds 65% of host area.", id > 0 ? id : (long?)null, id > 0 ? new[] { id } : Array.Empty<long>());
            }
            foreach (var w in data.WallFindings.UnsyncedInserts ?? Enumerable.Empty<OfflineQcElementItem>())
            {
                var id = w.ResolvePrimaryId();
                AddIssue("QC-WALL-COORDINATION", "Medium", "Walls & Envelope", $"Hosted door/window '" + (!string.IsNullOrWhiteSpace(w.Name) ? w.Name : "Insert") + "' has missing or unsynced Mark.", id > 0 ? id : (long?)null, id > 0 ? new[] { id } : Array.Empty<long>());
            }
        }

        if (opt.CheckNamingCompliance && data.NamingFindings != null)
        {
            foreach (var n in data.NamingFindings.AccidentalCopyNames ?? Enumerable.Empty<OfflineQcElementItem>())
            {
                var id = n.ResolvePrimaryId();
                AddIssue("QC-NAMING-COMPLIANCE", "Low", "Template & Naming", $"View/Sheet '" + (!string.IsNullOrWhiteSpace(n.Name) ? n.Name : "Item") + "' contains accidental copy suffix ('Copy 1' / 'Kopya').", id > 0 ? id : (long?)null, id > 0 ? new[] { id } : Array.Empty<long>());
            }
            foreach (var n in data.NamingFindings.ForbiddenCharNames ?? Enumerable.Empty<OfflineQcElementItem>())
            {
                var id = n.ResolvePrimaryId();
                AddIssue("QC-NAMING-COMPLIANCE", "Low", "Template & Naming", $"View/Sheet '" + (!string.IsNullOrWhiteSpace(n.Name) ? n.Name : "Item") + "' contains non-standard special characters.", id > 0 ? id : (long?)null, id > 0 ? new[] { id } : Array.Empty<long>());
            }
        }

        if (opt.CheckAnnotationCollisions && data.AnnotationFindings != null)
        {
            foreach (var t in data.AnnotationFindings.OrphanedTags ?? Enumerable.Empty<OfflineQcElementItem>())
            {
                var id = t.ResolvePrimaryId();
                AddIssue("QC-ANNOTATION-COLLISION", "Low", "Annotations & Tags", $"Tag '" + (!string.IsNullOrWhiteSpace(t.Name) ? t.Name : "IndependentTag") + "' is orphaned or has blank text.", id > 0 ? id : (long?)null, id > 0 ? new[] { id } : Array.Empty<long>());
            }
            foreach (var n in data.AnnotationFindings.PlaceholderNotes ?? Enumerable.Empty<OfflineQcElementItem>())
            {
                var id = n.ResolvePrimaryId();
                AddIssue("QC-ANNOTATION-COLLISION", "Low", "Annotations & Tags", $"TextNote contains unverified placeholder text ('" + (!string.IsNullOrWhiteSpace(n.Name) ? n.Name : "TODO/TBD") + "').", id > 0 ? id : (long?)null, id > 0 ? new[] { id } : Array.Empty<long>());
            }
            foreach (var c in data.AnnotationFindings.Collisions ?? Enumerable.Empty<OfflineQcElementItem>())
            {
                // Collision items carry two ids. A falls back to the item's primary id and B does
                // not. Only positive ids become affected ids, so a collision with B = 0 selects
                // just A, although the text still prints ID 0.
                var idA = c.ElementAId > 0 ? c.ElementAId : c.ResolvePrimaryId();
                var idB = c.ElementBId;
                var affected = new List<long>();
                if (idA > 0) affected.Add(idA);
                if (idB > 0) affected.Add(idB);
                AddIssue("QC-ANNOTATION-COLLISION", "Low", "Annotations & Tags", $"Overlapping annotation bounding boxes detected between ID {idA} and ID {idB}.", idA > 0 ? idA : (long?)null, affected);
            }
        }

        // Optional Fire & Acoustic door–wall compliance checks
        if (data.DoorWallRecords != null && data.DoorWallRecords.Count > 0)
        {
            // Door-wall checks have no option flag; they run whenever records are present. Their
            // issues are built outside AddIssue, so discipline and mapped ids are added here by
            // hand in the same way.
            var fireEval = EvaluateFireAndAcousticDoorWallMismatchRule(data.DoorWallRecords);
            foreach (var issue in fireEval.Issues)
            {
                issue.Discipline = ClassifyQcIssueDiscipline(issue);
                issues.Add(issue);
                if (issue.ElementId.HasValue && issue.ElementId.Value > 0)
                {
                    mappedIds.Add(issue.ElementId.Value);
                }
                foreach (var id in issue.AffectedIds)
                {
                    if (id > 0)
                    {
                        mappedIds.Add(id);
                    }
                }
            }
        }

        // Severities are counted ignoring case. A severity other than High, Medium or Low adds to
        // TotalIssues but to no bucket and no penalty.
        var highCount = issues.Count(i => string.Equals(i.Severity, "High", StringComparison.OrdinalIgnoreCase));
        var mediumCount = issues.Count(i => string.Equals(i.Severity, "Medium", StringComparison.OrdinalIgnoreCase));
        var lowCount = issues.Count(i => string.Equals(i.Severity, "Low", StringComparison.OrdinalIgnoreCase));

        var (score, grade) = ComputeScoreAndGrade(highCount, mediumCount, lowCount);
        // mappedIds can repeat ids across rules. The final list is positive, unique and ascending,
        // and its count feeds MappedElementCount.
        var uniqueMapped = mappedIds.Where(id => id > 0).Distinct().OrderBy(id => id).ToList();

        // A blank scope name reads "Active Document" in both the result and the report header.
        var scope = string.IsNullOrWhiteSpace(data.ScopeViewName) ? "Active Document" : data.ScopeViewName;
        var summary = new OfflineQcSummary
        {
            TotalIssues = issues.Count,
            HighCount = highCount,
            MediumCount = mediumCount,
            LowCount = lowCount,
            QcScore = score,
            QcGrade = grade,
            MappedElementCount = uniqueMapped.Count
        };

        var md = BuildOfflineQcMarkdown(scope, summary, issues);

        return new OfflineQcEvaluationResult
        {
            Status = "ok",
            ScopeViewName = scope,
            Issues = issues,
            MappedElementIds = uniqueMapped,
            Summary = summary,
            ReportMarkdown = md
        };
    }

    /// <summary>
    /// Each High issue costs 12 points, each Medium 5 and each Low 2, subtracted from 100, rounded
    /// to one decimal and clamped to 0..100. For example, 1 High and 1 Low give 100 - 14 = 86,
    /// grade B, and 2 High, 3 Medium and 4 Low give 100 - 47 = 53, grade F. Grade bands start at
    /// 90, 80, 70 and 60.
    /// </summary>
    public static (double Score, string Grade) ComputeScoreAndGrade(int highCount, int medCount, int lowCount)
    {
        var penalty = (highCount * 12.0) + (medCount * 5.0) + (lowCount * 2.0);
        var scoreVal = Math.Round(100.0 - penalty, 1);
        // Nine High issues already give -8, which clamps to 0. The upper clamp only matters for
        // negative counts; for example, -1 High would give 112, clamped to 100.
        if (scoreVal < 0) scoreVal = 0;
        if (scoreVal > 100) scoreVal = 100;

        var grade = "A";
        if (scoreVal >= 90) grade = "A";
        else if (scoreVal >= 80) grade = "B";
        else if (scoreVal >= 70) grade = "C";
        else if (scoreVal >= 60) grade = "D";
        else grade = "F";

        return (scoreVal, grade);
    }

    /// <summary>
    /// Builds a markdown header with the score, the counts and the selectable element count, then
    /// lists at most the first 35 issues in the order given. Later issues exist only in the data,
    /// not in the text. Null or empty issues produce a single all-passed line.
    /// </summary>
    public static string BuildOfflineQcMarkdown(string scopeView, OfflineQcSummary summary, IReadOnlyList<QcIssueRecord>? issues)
    {
        var lines = new List<string>
        {
            $"## Deterministic Offline QC Audit — {scopeView}",
            string.Empty,
            $"- **Quality Score:** `{summary.QcScore.ToString("0.0", CultureInfo.InvariantCulture)} / 100` (Grade **{summary.QcGrade}**)",
            $"- **Total Findings:** `{summary.TotalIssues}` (`High: {summary.HighCount}`, `Medium: {summary.MediumCount}`, `Low: {summary.LowCount}`)",
            $"- **Selectable Elements:** `{summary.MappedElementCount}`",
            string.Empty
        };

        if (issues == null || issues.Count == 0)
        {
            lines.Add("All deterministic offline quality rules passed without findings.");
        }
        else
        {
            lines.Add("### Key Findings");
            foreach (var i in issues.Take(35))
            {
                // The element id suffix appears only for issues with a primary id; ids that are
                // only in AffectedIds are not listed.
                var pill = i.ElementId.HasValue ? $" (Element ID `{i.ElementId.Value}`)" : string.Empty;
                lines.Add($"- **[{i.Severity}] {i.Category} (`{i.RuleId}`):** {i.Description}{pill}");
            }
        }

        // Lines are joined with a bare newline character on every platform.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Checks each door against its host wall for fire rating and sound insulation, skipping null
    /// records and door ids of zero or less. CheckedCount counts every remaining record, including
    /// doors with no findings. A door can raise both a fire issue and an acoustic issue, so
    /// AffectedDoorIds is de-duplicated.
    /// </summary>
    public static DoorWallMismatchEvaluationResult EvaluateFireAndAcousticDoorWallMismatchRule(IEnumerable<DoorWallFireRecord>? doorRecords)
    {
        var issues = new List<QcIssueRecord>();
        var affectedIds = new List<long>();
        var fireCount = 0;
        var acousticCount = 0;
        var checkedCount = 0;

        foreach (var dr in doorRecords ?? Enumerable.Empty<DoorWallFireRecord>())
        {
            if (dr == null) continue;
            var doorId = dr.DoorId;
            if (doorId <= 0) continue;
            checkedCount++;

            var doorMark = !string.IsNullOrWhiteSpace(dr.DoorMark) ? dr.DoorMark.Trim() : $"Door #{doorId}";
            // Ratings are free text and go through ParseRatingMinutes. An unparseable wall rating
            // therefore reads as 0 and turns the fire check off for that door.
            var doorRating = ParseRatingMinutes(dr.DoorFireRating);
            var wallRating = ParseRatingMinutes(dr.WallFireRating);
            // Negative STC values clamp to 0, which turns off the acoustic check below because it
            // requires a positive door STC.
            var doorStc = Math.Max(0, dr.DoorStc);
            var wallStc = Math.Max(0, dr.WallStc);

            if (wallRating > 0)
            {
                // Walls of 90 minutes or more need three quarters of their rating, never less than
                // 60; lower-rated walls need a door of equal rating. Math.Round rounds halves to
                // even. Examples: a 120-min wall needs 90, a 90-min wall needs 67.5 rounded to 68,
                // a 60-min wall needs 60, and a 45-min wall needs 45.
                var required = wallRating >= 90 ? Math.Max(60, (int)Math.Round(wallRating * 0.75)) : wallRating;
                // A door with no parseable rating in a rated wall is reported as missing a rating,
                // with a different message from a door whose rating is too low.
                if (doorRating <= 0)
                {
                    fireCount++;
                    affectedIds.Add(doorId);
                    issues.Add(new QcIssueRecord
                    {
                        RuleId = "QC-DOOR-FIRE-MISMATCH",
                        Severity = "High",
                        Category = "Fire & Life Safety (NFPA 80)",
                        Description = $"Door '{doorMark}' in {wallRating}-min fire-rated wall has no Fire Rating assigned (min {required}-min required).",
                        ElementId = doorId,
                        AffectedIds = new List<long> { doorId }
                    });
                }
                else if (doorRating < required)
                {
                    fireCount++;
                    affectedIds.Add(doorId);
                    issues.Add(new QcIssueRecord
                    {
                        RuleId = "QC-DOOR-FIRE-MISMATCH",
                        Severity = "High",
                        Category = "Fire & Life Safety (NFPA 80)",
                        Description = $"Door '{doorMark}' Fire Rating ({doorRating} min) is lower than required {required} min for {wallRating}-min host wall.",
                        ElementId = doorId,
                        AffectedIds = new List<long> { doorId }
                    });
                }
            }

            // The acoustic rule applies only to walls of STC 45 or more, and only when the door
            // has a known STC more than 15 below the wall's. Example: wall 50 and door 30 give 45
            // < 50, which raises an issue; door 35 gives 50 < 50, which does not.
            if (wallStc >= 45 && doorStc > 0 && doorStc + 15 < wallStc)
            {
                acousticCount++;
                affectedIds.Add(doorId);
                issues.Add(new QcIssueRecord
                {
                    RuleId = "QC-DOOR-ACOUSTIC-GAP",
                    Severity = "Medium",
                    Category = "Acoustic Performance",
                    Description = $"Door '{doorMark}' STC ({doorStc}) is more than 15 dB below host wall STC ({wallStc}), creating acoustic flanking risk.",
                    ElementId = doorId,
                    AffectedIds = new List<long> { doorId }
                });
            }
        }

        return new DoorWallMismatchEvaluationResult
        {
            Issues = issues,
            CheckedCount = checkedCount,
            FireMismatchCount = fireCount,
            AcousticMismatchCount = acousticCount,
            AffectedDoorIds = affectedIds.Distinct().OrderBy(id => id).ToList()
        };
    }

    /// <summary>
    /// Takes the first run of one to three digits anywhere in the text. "90 min" gives 90, "1 hr"
    /// gives 60 (an hour unit right after the number is read as hours), and "1200" gives 120. No
    /// digits or a zero yields 0.
    /// </summary>
    public static int ParseRatingMinutes(string? value)
    {
        // Null or blank input returns 0 before the regex runs.
        if (string.IsNullOrWhiteSpace(value)) return 0;
        // Spaces or a single dash may sit between the number and the hour unit, so "2-hr" and "2
        // h" both yield 120. Only the first run of digits counts, so "EI 60 / 90" yields 60.
        var match = Regex.Match(value ?? string.Empty, @"(\d{1,3})\s*-?\s*(h)?", RegexOptions.IgnoreCase);
        if (!match.Success) return 0;
        // A run of zeros such as "0 min" fails the m > 0 test and returns 0, the same as no
        // rating.
        return int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) && m > 0 ? m * (match.Groups[2].Success ? 60 : 1) : 0;
    }

    /// <summary>
    /// Turns UI checkbox parameters into active discipline keys. With no dictionary, or when none
    /// of the recognised checkbox names is present, every discipline is active. Once any recognised
    /// name appears, only truthy ones count, so names that are all present but all false yield an
    /// empty list.
    /// </summary>
    public static List<string> NormalizeQcCategoryFilters(IDictionary<string, object>? paramsDict)
    {
        if (paramsDict == null || paramsDict.Count == 0)
        {
            return AllQcCategoryKeys.ToList();
        }

        var hasAnyCheckbox = QcCategoryParamMap.Keys.Any(k => paramsDict.ContainsKey(k));
        if (!hasAnyCheckbox)
        {
            return AllQcCategoryKeys.ToList();
        }

        var active = new List<string>();
        foreach (var kvp in QcCategoryParamMap)
        {
            // Both key families map onto the same four keys, so either qc_mep or cat_mep being
            // truthy enables "mep", and the Contains check keeps it from being added twice. Values
            // are read through invariant ToString and lower-cased, so true, "1", "Yes" and "ON"
            // are truthy while 0, "false" and null are not.
            if (paramsDict.TryGetValue(kvp.Key, out var raw) && raw != null)
            {
                var valStr = Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim().ToLowerInvariant() ?? string.Empty;
                if (valStr == "1" || valStr == "true" || valStr == "yes" || valStr == "on")
                {
                    if (!active.Contains(kvp.Value, StringComparer.OrdinalIgnoreCase))
                    {
                        active.Add(kvp.Value);
                    }
                }
            }
        }

        return active;
    }

    /// <summary>
    /// A null issue defaults to "arch". Otherwise all classification happens in
    /// OfflineQcSourceRules.Classify, which receives the issue fields under snake-case keys,
    /// including any discipline already set.
    /// </summary>
    public static string ClassifyQcIssueDiscipline(QcIssueRecord? issue)
    {
        if (issue == null) return "arch";
        return OfflineQcSourceRules.Classify(new Dictionary<string, object?>
        {
            ["id"] = issue.RuleId,
            ["rule_code"] = issue.RuleCode,
            ["category"] = issue.Category,
            ["title"] = issue.Title,
            ["description"] = issue.Description,
            ["discipline"] = issue.Discipline
        });
    }

    /// <summary>
    /// Null categories means every discipline, and an empty list returns no issues. Every issue
    /// seen has its Discipline property overwritten in place, so the caller's objects change even
    /// when they are filtered out.
    /// </summary>
    public static List<QcIssueRecord> FilterQcIssuesByCategories(IEnumerable<QcIssueRecord>? issues, IEnumerable<string>? activeCategories)
    {
        var active = new HashSet<string>(activeCategories ?? AllQcCategoryKeys, StringComparer.OrdinalIgnoreCase);
        var filtered = new List<QcIssueRecord>();
        if (active.Count == 0) return filtered;

        foreach (var issue in issues ?? Enumerable.Empty<QcIssueRecord>())
        {
            if (issue == null) continue;
            string disc = ClassifyQcIssueDiscipline(issue);
            issue.Discipline = disc;
            if (active.Contains(disc))
            {
                filtered.Add(issue);
            }
        }
        return filtered;
    }

    public static OfflineQcEvaluationResult FilterQcSummaryByCategories(OfflineQcEvaluationResult? qcResult, IEnumerable<string>? activeCategories)
    {
        if (qcResult == null) return new OfflineQcEvaluationResult();

        var activeList = (activeCategories ?? AllQcCategoryKeys).ToList();
        var isAllActive = AllQcCategoryKeys.All(k => activeList.Contains(k, StringComparer.OrdinalIgnoreCase));
        // When all four disciplines are active, the very same result object is returned untouched.
        if (isAllActive) return qcResult;

        // Otherwise the summary, score, ids and markdown are all rebuilt from the filtered issues.
        // An empty category list therefore yields zero issues and a score of 100, grade A.
        var filteredIssues = FilterQcIssuesByCategories(qcResult.Issues, activeList);

        var highCount = filteredIssues.Count(i => string.Equals(i.Severity, "High", StringComparison.OrdinalIgnoreCase));
        var mediumCount = filteredIssues.Count(i => string.Equals(i.Severity, "Medium", StringComparison.OrdinalIgnoreCase));
        var lowCount = filteredIssues.Count(i => string.Equals(i.Severity, "Low", StringComparison.OrdinalIgnoreCase));

        var (score, grade) = ComputeScoreAndGrade(highCount, mediumCount, lowCount);

        // Ids are gathered again from the kept issues only, so elements of hidden disciplines drop
        // out of the selectable list.
        var mappedIds = new List<long>();
        foreach (var i in filteredIssues)
        {
            if (i.ElementId.HasValue && i.ElementId.Value > 0)
            {
                mappedIds.Add(i.ElementId.Value);
            }
            foreach (var aid in i.AffectedIds)
            {
                if (aid > 0)
                {
                    mappedIds.Add(aid);
                }
            }
        }
        var uniqueSorted = mappedIds.Distinct().OrderBy(id => id).ToList();

        var updatedSummary = new OfflineQcSummary
        {
            TotalIssues = filteredIssues.Count,
            HighCount = highCount,
            MediumCount = mediumCount,
            LowCount = lowCount,
            QcScore = score,
            QcGrade = grade,
            MappedElementCount = uniqueSorted.Count
        };

        return new OfflineQcEvaluationResult
        {
            Status = qcResult.Status,
            ScopeViewName = qcResult.ScopeViewName,
            Issues = filteredIssues,
            MappedElementIds = uniqueSorted,
            Summary = updatedSummary,
            ReportMarkdown = BuildOfflineQcMarkdown(qcResult.ScopeViewName, updatedSummary, filteredIssues)
        };
    }

    /// <summary>
    /// Returns an empty clause for an empty list or when all disciplines are active, so
    /// BuildQcPrompt adds nothing in those cases. Otherwise it names the active disciplines by
    /// their Turkish labels; for example, [mep] gives "... related to: MEP. Ignore unrelated
    /// disciplines."
    /// </summary>
    public static string BuildAiQcDisciplinePromptClause(IEnumerable<string>? activeCategories)
    {
        var active = (activeCategories ?? AllQcCategoryKeys).ToList();
        if (active.Count == 0 || AllQcCategoryKeys.All(k => active.Contains(k, StringComparer.OrdinalIgnoreCase)))
        {
            return string.Empty;
        }

        var labels = active.Select(k => QcCategoryLabelsTr.TryGetValue(k, out var l) ? l : k).ToList();
        return "\n\n[DISCIPLINE FOCUS FILTER]: Focus strictly on findings related to: " + string.Join(", ", labels) + ". Ignore unrelated disciplines.";
    }

    /// <summary>
    /// Combines offline and AI findings into one result. Offline issues are copied into new records
    /// with Source forced to Deterministic QC and their discipline reclassified. AI issues get
    /// defaults for a blank rule id, severity or category. The offline summary is kept as it is, so
    /// AI issues add to Issues and MappedElementIds but not to counts, score or grade, and Status
    /// is always ok.
    /// </summary>
    public static OfflineQcEvaluationResult MergeOfflineAndAiQcFindings(OfflineQcEvaluationResult? offlineResult, AiQcValidationResult? aiResult)
    {
        var off = offlineResult ?? new OfflineQcEvaluationResult();
        var ai = aiResult ?? new AiQcValidationResult();

        var combinedIssues = new List<QcIssueRecord>();
        // Starts from the offline result's stored mapped ids rather than rebuilding them from the
        // offline issues.
        var combinedMappedIds = new List<long>(off.MappedElementIds ?? new List<long>());

        foreach (var i in off.Issues ?? Enumerable.Empty<QcIssueRecord>())
        {
            combinedIssues.Add(new QcIssueRecord
            {
                RuleId = i.RuleId,
                RuleCode = i.RuleCode,
                Title = i.Title,
                Severity = i.Severity,
                Category = i.Category,
                Description = i.Description,
                ElementId = i.ElementId,
                AffectedIds = new List<long>(i.AffectedIds ?? new List<long>()),
                Source = "Deterministic QC",
                Recommendation = i.Recommendation,
                ElementSummary = i.ElementSummary,
                Discipline = ClassifyQcIssueDiscipline(i),
                AutoFixAvailable = i.AutoFixAvailable
            });
        }

        foreach (var i in ai.Issues ?? Enumerable.Empty<QcIssueRecord>())
        {
            if (i.ElementId.HasValue && i.ElementId.Value > 0)
            {
                combinedMappedIds.Add(i.ElementId.Value);
            }
            // AI issues keep only their primary element id as the affected list; any AffectedIds
            // on the incoming AI record are not carried over.
            combinedIssues.Add(new QcIssueRecord
            {
                RuleId = string.IsNullOrWhiteSpace(i.RuleId) ? "AI-VISION-QC" : i.RuleId,
                Severity = string.IsNullOrWhiteSpace(i.Severity) ? "Medium" : i.Severity,
                Category = string.IsNullOrWhiteSpace(i.Category) ? "AI Visual Review" : i.Category,
                Description = i.Description ?? string.Empty,
                ElementId = i.ElementId,
                AffectedIds = i.ElementId.HasValue && i.ElementId.Value > 0 ? new List<long> { i.ElementId.Value } : new List<long>(),
                Source = "Gemini AI",
                Discipline = ClassifyQcIssueDiscipline(i)
            });
        }

        // SelectableElementIds from ValidateQc are added as well. They repeat the issue ids and
        // disappear in the Distinct below.
        foreach (var id in ai.SelectableElementIds ?? Enumerable.Empty<long>())
        {
            if (id > 0) combinedMappedIds.Add(id);
        }

        var mergedMapped = combinedMappedIds.Where(id => id > 0).Distinct().OrderBy(id => id).ToList();

        var baseMd = (off.ReportMarkdown ?? string.Empty).Trim();
        var aiMd = (ai.ReportMarkdown ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(aiMd))
        {
            // The AI report is appended under its own heading after a horizontal rule. With no
            // offline text it stands alone, and with no AI text the offline report is kept
            // unchanged.
            baseMd = string.IsNullOrEmpty(baseMd) ? aiMd : baseMd + "\n\n---\n\n## Gemini AI Visual Audit\n\n" + aiMd;
        }

        return new OfflineQcEvaluationResult
        {
            Status = "ok",
            ScopeViewName = off.ScopeViewName,
            Issues = combinedIssues,
            MappedElementIds = mergedMapped,
            Summary = off.Summary ?? new OfflineQcSummary(),
            ReportMarkdown = baseMd
        };
    }

    /// <summary>
    /// Produces a header row and one six-cell row per issue: offline issues first, then the
    /// optional AI list. Cell values are raw strings, and no quoting or escaping is applied here.
    /// </summary>
    public static List<List<string>> ExportOfflineQcCsvRows(OfflineQcEvaluationResult? qcResult, IEnumerable<QcIssueRecord>? aiIssues = null)
    {
        var rows = new List<List<string>>
        {
            new List<string> { "Source", "Rule ID", "Severity", "Category", "Element ID", "Description" }
        };

        // Offline rows label a blank source as Deterministic QC, so merged results whose AI issues
        // carry Gemini AI as their source keep that label.
        if (qcResult?.Issues != null)
        {
            foreach (var i in qcResult.Issues)
            {
                rows.Add(new List<string>
                {
                    string.IsNullOrWhiteSpace(i.Source) ? "Deterministic QC" : i.Source,
                    i.RuleId ?? string.Empty,
                    i.Severity ?? string.Empty,
                    i.Category ?? string.Empty,
                    i.ElementId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    i.Description ?? string.Empty
                });
            }
        }

        if (aiIssues != null)
        {
            foreach (var i in aiIssues)
            {
                rows.Add(new List<string>
                {
                    string.IsNullOrWhiteSpace(i.Source) ? "Gemini AI" : i.Source,
                    string.IsNullOrWhiteSpace(i.RuleId) ? "AI-VISION-QC" : i.RuleId,
                    string.IsNullOrWhiteSpace(i.Severity) ? "Medium" : i.Severity,
                    string.IsNullOrWhiteSpace(i.Category) ? "AI Visual Review" : i.Category,
                    i.ElementId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    i.Description ?? string.Empty
                });
            }
        }

        return rows;
    }

    /// <summary>SVG and HTML report rendering.</summary>
    public static string RenderQcHealthDonutSvg(OfflineQcSummary? summary, int aiCount = 0, string lang = "tr")
        => QcReportRenderer.RenderQcHealthDonutSvg(summary, aiCount, lang, false);

    /// <summary>
    /// These wrappers forward unchanged to QcReportRenderer. Callers that omit arguments get the
    /// defaults declared here, such as a 760 by 270 evidence canvas and the "tr" language code.
    /// </summary>
    public static string RenderQcAnnotationEvidenceSvg(IEnumerable<AnnotationEvidenceItem>? annotations, string viewName = "Active View", int width = 760, int height = 270, string lang = "tr")
        => QcReportRenderer.RenderQcAnnotationEvidenceSvg(annotations, viewName, width, height, lang);

    public static string RenderHybridQcSeverityGaugeSvg(OfflineQcSummary? summary, int aiCount = 0, string lang = "tr")
        => QcReportRenderer.RenderHybridQcSeverityGaugeSvg(summary, aiCount, lang);

    public static string RenderOfflineQcHtmlReportString(OfflineQcEvaluationResult? qcResult, IEnumerable<QcIssueRecord>? aiFindings = null, bool hasClassicWin = false, IEnumerable<AnnotationEvidenceItem>? annotations = null, string lang = "tr", QcDryRunPreview? dryRunPreview = null, IEnumerable<QcHistorySnapshot>? historySnapshots = null, QcHistoryDiff? historyDiff = null, IDictionary<string, object?>? uiState = null)
        => QcReportRenderer.RenderOfflineQcHtmlReportString(qcResult, aiFindings, hasClassicWin, annotations, lang, dryRunPreview, historySnapshots, historyDiff, uiState);

    /// <summary>
    /// Sanitises remediation options into a new object. The prefix defaults to "PRM-" when null or
    /// blank. It then loses backslash, colon, braces, brackets, pipe, semicolon, angle brackets,
    /// question mark, backtick and tilde, and is cut to 16 characters. Example: " A:B{1} " becomes
    /// "AB1".
    /// </summary>
    public static RemediationOptions NormalizeRemediationOptions(RemediationOptions? options)
    {
        var raw = options ?? new RemediationOptions();
        var prefix = (raw.MarkPrefix ?? "PRM-").Trim();
        // The empty check runs before stripping, so a prefix made only of removed characters, such
        // as "::", ends up empty. GenerateCollisionFreeMarks later replaces an empty prefix with
        // "M-".
        if (prefix.Length == 0) prefix = "PRM-";
        foreach (var bad in new[] { "\\", ":", "{", "}", "[", "]", "|", ";", "<", ">", "?", "`", "~" })
        {
            prefix = prefix.Replace(bad, string.Empty);
        }
        if (prefix.Length > 16) prefix = prefix[..16];

        var startIdx = Math.Max(1, raw.MarkStartIndex > 0 ? raw.MarkStartIndex : 1);
        // The start index is at least 1. The pad width defaults to 3 when not positive and is
        // clamped to 1..6, so 9 becomes 6 and 0 becomes 3.
        var padWidth = Math.Max(1, Math.Min(6, raw.MarkPadWidth > 0 ? raw.MarkPadWidth : 3));

        return new RemediationOptions
        {
            FixUnplacedRooms = raw.FixUnplacedRooms,
            FixActiveUnderlays = raw.FixActiveUnderlays,
            FixCrowdedDimensions = raw.FixCrowdedDimensions,
            FixMissingMarks = raw.FixMissingMarks,
            MarkPrefix = prefix,
            MarkStartIndex = startIdx,
            MarkPadWidth = padWidth
        };
    }

    /// <summary>
    /// Proposes sequential marks, made of the prefix plus a zero-padded counter, for candidates
    /// without a current mark. A proposed mark never repeats one in existingMarks or on any
    /// candidate, and clashes are detected ignoring case. Candidates are handled by category and
    /// then by element id, so the same input always yields the same assignments.
    /// </summary>
    public static List<MarkAssignmentProposal> GenerateCollisionFreeMarks(
        IEnumerable<MissingMarkCandidate>? elements,
        IEnumerable<string>? existingMarks = null,
        string prefix = "M-",
        int startIndex = 1,
        int padWidth = 3)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The candidates' own existing marks are reserved too, so a candidate that already has
        // M-001 blocks that mark for the others.
        foreach (var mark in existingMarks ?? Enumerable.Empty<string>())
        {
            var t = (mark ?? string.Empty).Trim();
            if (t.Length > 0) used.Add(t);
        }
        foreach (var elem in elements ?? Enumerable.Empty<MissingMarkCandidate>())
        {
            var t = (elem?.CurrentMark ?? string.Empty).Trim();
            if (t.Length > 0) used.Add(t);
        }

        // Arguments are clamped the same way NormalizeRemediationOptions does, but here the prefix
        // only falls back to "M-" and is not stripped.
        var pre = string.IsNullOrWhiteSpace(prefix) ? "M-" : prefix.Trim();
        var idx = Math.Max(1, startIndex);
        var pad = Math.Max(1, Math.Min(6, padWidth));
        var ordered = (elements ?? Enumerable.Empty<MissingMarkCandidate>())
            .Where(e => e != null && e.ElementId > 0)
            .OrderBy(e => e.Category ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(e => e.ElementId)
            .ToList();

        var proposals = new List<MarkAssignmentProposal>();
        foreach (var elem in ordered)
        {
            // Candidates that already have a mark are skipped, but their mark stays reserved. A
            // candidate listed twice without a mark receives two proposals.
            if (!string.IsNullOrWhiteSpace(elem.CurrentMark)) continue;
            string candidate;
            // The counter skips taken marks and never goes back. Example: prefix M-, pad 3, start
            // 1, with existing "m-001" and "M-002": M-001 and M-002 are both taken, so M-003 is
            // proposed and the next candidate starts at M-004. PadLeft never truncates, so index
            // 1000 with pad 3 gives M-1000.
            do
            {
                candidate = pre + idx.ToString(CultureInfo.InvariantCulture).PadLeft(pad, '0');
                idx++;
            }
            while (used.Contains(candidate));

            used.Add(candidate);
            proposals.Add(new MarkAssignmentProposal
            {
                ElementId = elem.ElementId,
                Category = string.IsNullOrWhiteSpace(elem.Category) ? "Elements" : elem.Category,
                ProposedMark = candidate
            });
        }
        return proposals;
    }

    /// <summary>
    /// Turns an audit snapshot into up to four action groups in a fixed order: delete rooms, clear
    /// underlays, stagger dimensions, assign marks. Each group is added only when its option is on
    /// and it has targets. Target ids are positive, unique and sorted. Options are normalised
    /// first, so the plan records the values actually used.
    /// </summary>
    public static RemediationPlan BuildRemediationPlan(RemediationAuditSnapshot? auditSnapshot, RemediationOptions? options = null)
    {
        var audit = auditSnapshot ?? new RemediationAuditSnapshot();
        var opts = NormalizeRemediationOptions(options);

        var actions = new List<RemediationActionItem>();

        // 1. Unplaced / Redundant schedule rooms → Delete
        var unplacedIds = (audit.UnplacedRoomIds ?? new List<long>()).Where(id => id > 0).Distinct().OrderBy(id => id).ToList();
        if (opts.FixUnplacedRooms && unplacedIds.Count > 0)
        {
            actions.Add(new RemediationActionItem
            {
                ActionId = "delete_unplaced_rooms",
                Title = "Delete Unplaced / Redundant Schedule Rooms",
                Category = "Rooms & Spaces",
                RiskLevel = "Medium",
                CandidateCount = unplacedIds.Count,
                TargetIds = unplacedIds,
                Description = $"Deletes {unplacedIds.Count} unplaced room element(s) with no spatial location."
            });
        }

        // 2. Active plan view underlays → Clear
        var underlayIds = (audit.ActiveUnderlayViewIds ?? new List<long>()).Where(id => id > 0).Distinct().OrderBy(id => id).ToList();
        if (opts.FixActiveUnderlays && underlayIds.Count > 0)
        {
            actions.Add(new RemediationActionItem
            {
                ActionId = "clear_active_underlays",
                Title = "Clear Active Plan View Underlays",
                Category = "Views & Documentation",
                RiskLevel = "Low",
                CandidateCount = underlayIds.Count,
                TargetIds = underlayIds,
                Description = $"Clears active underlay base level on {underlayIds.Count} non-template plan view(s)."
            });
        }

        // 3. Crowded short dimensions → Stagger text
        var crowdedIds = (audit.CrowdedDimensionIds ?? new List<long>()).Where(id => id > 0).Distinct().OrderBy(id => id).ToList();
        if (opts.FixCrowdedDimensions && crowdedIds.Count > 0)
        {
            actions.Add(new RemediationActionItem
            {
                ActionId = "stagger_crowded_dimensions",
                Title = "Stagger Crowded Short Dimension Text",
                Category = "Annotations & Dimensions",
                RiskLevel = "Low",
                CandidateCount = crowdedIds.Count,
                TargetIds = crowdedIds,
                Description = $"Applies alternating text offsets to {crowdedIds.Count} crowded dimension element(s)."
            });
        }

        // 4. Missing element marks → Assign collision-free sequential marks
        if (opts.FixMissingMarks && audit.MissingMarkElements != null && audit.MissingMarkElements.Count > 0)
        {
            // Mark proposals are computed at planning time and stored in Assignments, so running
            // the plan applies exactly these marks. The action is added only when at least one
            // candidate lacks a mark.
            var proposals = GenerateCollisionFreeMarks(
                audit.MissingMarkElements,
                audit.ExistingMarks,
                opts.MarkPrefix,
                opts.MarkStartIndex,
                opts.MarkPadWidth
            );
            if (proposals.Count > 0)
            {
                actions.Add(new RemediationActionItem
                {
                    ActionId = "populate_missing_marks",
                    Title = "Populate Missing Element Marks",
                    Category = "Parameters & Identity",
                    RiskLevel = "Low",
                    CandidateCount = proposals.Count,
                    TargetIds = proposals.Select(a => a.ElementId).ToList(),
                    Assignments = proposals,
                    Description = $"Assigns sequential collision-free marks ({opts.MarkPrefix}...) to {proposals.Count} element(s)."
                });
            }
        }

        // The total counts candidates per group, so an element in two groups counts twice.
        // HasRemediableItems is true exactly when any group exists, because groups are only added
        // with a positive count.
        var totalCount = actions.Sum(a => a.CandidateCount);

        return new RemediationPlan
        {
            Options = opts,
            Actions = actions,
            TotalActionGroups = actions.Count,
            TotalCandidateElements = totalCount,
            HasRemediableItems = totalCount > 0
        };
    }

    /// <summary>
    /// Estimates how much designer/drafter time and billable hours are saved when bulk-fixing annotations, underlays, and tags programmatically.
    /// </summary>
    public static RemediationSavingsEstimate EstimateRemediationTimeAndCostSavings(int totalFixedCount, IDictionary<string, int>? breakdownByAction = null, double hourlyRateUsd = DefaultHourlyBimRateUsd)
    {
        // Minutes saved per fixed item for each action id. Staggering dimensions weighs most at
        // 1.25 minutes, clearing underlays least at 0.50.
        var weights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["delete_unplaced_rooms"] = 0.75,
            ["clear_active_underlays"] = 0.50,
            ["stagger_crowded_dimensions"] = 1.25,
            ["populate_missing_marks"] = 0.90
        };
        // Applies to action ids missing from the table, and to the whole count when no breakdown
        // is given.
        var defaultWeight = 0.85;

        double totalMinutes = 0.0;
        // A non-empty breakdown replaces totalFixedCount in the minute total; totalFixedCount then
        // only appears in the result. Negative counts clamp to 0. Example: 10 marks and 4
        // dimensions give 10 × 0.90 + 4 × 1.25 = 14 minutes, which is 0.23 hours or 15.17 USD at
        // the default rate of 65.
        if (breakdownByAction != null && breakdownByAction.Count > 0)
        {
            foreach (var item in breakdownByAction)
            {
                var count = Math.Max(0, item.Value);
                var w = weights.TryGetValue(item.Key, out var customW) ? customW : defaultWeight;
                totalMinutes += count * w;
            }
        }
        else
        {
            totalMinutes = Math.Max(0, totalFixedCount) * defaultWeight;
        }

        var hours = totalMinutes / 60.0;
        // Rates below 1.0, including zero and negative ones, are raised to 1.0, so the rate alone
        // cannot make the cost zero or negative.
        var safeRate = Math.Max(1.0, hourlyRateUsd);
        var costSaved = hours * safeRate;

        return new RemediationSavingsEstimate
        {
            TotalFixedCount = Math.Max(0, totalFixedCount),
            SavedMinutes = Math.Round(totalMinutes, 1),
            SavedHours = Math.Round(hours, 2),
            HourlyRateUsd = Math.Round(safeRate, 2),
            EstimatedCostSavedUsd = Math.Round(costSaved, 2)
        };
    }

    /// <summary>
    /// Matches each planned action to its execution result by action id and tallies planned, fixed,
    /// skipped and error counts. The fixed count for each action feeds the savings estimate at the
    /// default hourly rate.
    /// </summary>
    public static RemediationOutcomeSummary SummarizeRemediationOutcome(RemediationPlan? plan, RemediationExecutionResults? executionResults = null)
    {
        var p = plan ?? new RemediationPlan();
        var results = executionResults ?? new RemediationExecutionResults();

        var totalPlanned = 0;
        var totalFixed = 0;
        var totalSkipped = 0;
        var errors = new List<string>();
        var summaryRows = new List<RemediationOutcomeSummaryRow>();
        var breakdownFixed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var act in p.Actions ?? Enumerable.Empty<RemediationActionItem>())
        {
            var plannedCount = act.CandidateCount;
            totalPlanned += plannedCount;

            // A missing entry leaves res null and every count at 0, so the row shows as Skipped.
            results.ByAction.TryGetValue(act.ActionId, out var res);
            var fixedCount = res?.FixedCount ?? 0;
            var skippedCount = res?.Skipped?.Count ?? 0;
            var errorCount = res?.Errors?.Count ?? 0;

            totalFixed += fixedCount;
            totalSkipped += skippedCount;
            breakdownFixed[act.ActionId] = fixedCount;

            if (res?.Errors != null && res.Errors.Count > 0)
            {
                errors.AddRange(res.Errors);
            }

            // A row is Applied if any item was fixed, even when some items errored. Otherwise it
            // is Failed if there was any error, and Skipped if nothing happened at all.
            summaryRows.Add(new RemediationOutcomeSummaryRow
            {
                ActionId = act.ActionId,
                Title = act.Title,
                PlannedCount = plannedCount,
                FixedCount = fixedCount,
                SkippedCount = skippedCount,
                ErrorCount = errorCount,
                Status = fixedCount > 0 ? "Applied" : (errorCount > 0 ? "Failed" : "Skipped")
            });
        }

        string resultStatus;
        // Overall status is no_op with nothing planned, completed when something was fixed without
        // any error, and partial when fixes and errors mix. It is failed in every other case,
        // which also covers runs where every item was skipped without an error.
        if (totalPlanned == 0)
        {
            resultStatus = "no_op";
        }
        else if (totalFixed > 0 && errors.Count == 0)
        {
            resultStatus = "completed";
        }
        else if (totalFixed > 0)
        {
            resultStatus = "partial";
        }
        else
        {
            resultStatus = "failed";
        }

        var savings = EstimateRemediationTimeAndCostSavings(totalFixed, breakdownFixed, DefaultHourlyBimRateUsd);

        return new RemediationOutcomeSummary
        {
            Status = resultStatus,
            TotalPlanned = totalPlanned,
            TotalFixed = totalFixed,
            TotalSkipped = totalSkipped,
            TotalErrors = errors.Count,
            SummaryRows = summaryRows,
            Errors = errors,
            Savings = savings
        };
    }

    /// <summary>
    /// Serialises as many leading annotation items as fit in maxBytes of UTF-8 JSON and reports how
    /// many were kept and how many omitted. Item order is preserved and items are only dropped from
    /// the end. The budget is at least 64 bytes.
    /// </summary>
    public static (string Json, int Included, int Omitted) TrimAnnotationItemsToByteBudget(
        IList<Dictionary<string, object?>>? items,
        int maxBytes)
    {
        if (items == null || items.Count == 0)
        {
            return ("[]", 0, 0);
        }

        var budget = Math.Max(64, maxBytes);
        var fullJson = Json.Serialize(items, true);
        // When the full list fits, or holds only one item, it is returned whole, even if that
        // single item exceeds the budget.
        if (Encoding.UTF8.GetByteCount(fullJson) <= budget || items.Count <= 1)
        {
            return (fullJson, items.Count, 0);
        }

        // Runs a binary search over prefix lengths 1 to count-1, which relies on the JSON growing
        // as items are added. The first item is always kept, so the result can still exceed the
        // budget. Example with 10 items of which 6 fit: mid 5 fits and lo becomes 6; mid 7 fails
        // and hi becomes 6; mid 6 fits and lo becomes 7; the loop ends with 6 included and 4
        // omitted.
        var itemList = items as List<Dictionary<string, object?>> ?? items.ToList();
        var lo = 1;
        var hi = itemList.Count - 1;
        var bestCount = 1;
        var bestJson = Json.Serialize(itemList.GetRange(0, 1), true);

        while (lo <= hi)
        {
            var mid = lo + (hi - lo) / 2;
            var candidateJson = Json.Serialize(itemList.GetRange(0, mid), true);
            if (Encoding.UTF8.GetByteCount(candidateJson) <= budget)
            {
                bestCount = mid;
                bestJson = candidateJson;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        var omitted = itemList.Count - bestCount;
        return (bestJson, bestCount, omitted);
    }

    /// <summary>
    /// Builds the text prompt from fixed instructions, the JSON response schema that ValidateQc
    /// later enforces, the view context, the annotation counts, the user rules and the mapped
    /// annotations JSON. Throws ArgumentException when the rules are empty, or longer than 16,000
    /// characters, after trimming.
    /// </summary>
    public static string BuildQcPrompt(
        string viewName,
        string viewType,
        string rules,
        string annotationsJson,
        int totalAnnotations,
        int truncatedAnnotations,
        IEnumerable<string>? activeCategories = null)
    {
        var text = (rules ?? string.Empty).Trim();
        if (text.Length == 0) throw new ArgumentException("Quality control rules cannot be empty.");
        if (text.Length > 16000) throw new ArgumentException("Quality control rules exceed 16,000 characters.");

        var disciplineClause = BuildAiQcDisciplinePromptClause(activeCategories);
        // The discipline clause is appended only if the rules plus the clause stay within 16,000
        // characters. Otherwise it is dropped and the rules go out without a discipline focus.
        if (!string.IsNullOrEmpty(disciplineClause) && text.Length + disciplineClause.Length <= 16000)
        {
            text = text + disciplineClause;
        }

        // The view name, view type and annotationsJson are inserted exactly as given. ValidateQc
        // accepts an element_id only if it is in the mappedIds it receives, so the ids listed here
        // and the ids passed there need to agree.
        return "You are a Revit drawing quality reviewer. Perform a visual and annotation check only; do not claim code compliance.\n"
            + "Return ONLY valid JSON matching this schema:\n"
            + "{\"required\":[\"report_markdown\",\"issues\"],\"type\":\"object\",\"properties\":{\"report_markdown\":{\"type\":\"string\"},\"issues\":{\"items\":{\"required\":[\"description\",\"category\",\"severity\"],\"type\":\"object\",\"properties\":{\"category\":{\"type\":\"string\"},\"description\":{\"type\":\"string\"},\"severity\":{\"enum\":[\"High\",\"Medium\",\"Low\"],\"type\":\"string\"},\"element_id\":{\"type\":[\"integer\",\"null\"]}}},\"type\":\"array\"}}}\n"
            + "Only set element_id to an id from MAPPED_ANNOTATIONS when that exact annotation is implicated; otherwise use null.\n"
            + "Note: annotations inside viewports on sheets are not mapped individually unless present in MAPPED_ANNOTATIONS.\n"
            + "VIEW_NAME: " + viewName + "\nVIEW_TYPE: " + viewType + "\n"
            + $"ANNOTATION_TOTAL: {totalAnnotations}\n"
            + $"ANNOTATION_TRUNCATED: {truncatedAnnotations}\n"
            + "USER_RULES:\n" + text + "\nMAPPED_ANNOTATIONS:\n" + annotationsJson;
    }

    /// <summary>
    /// Checks the model's parsed answer against the schema from BuildQcPrompt, accepting either a
    /// dictionary or a JSON string. Any violation throws ArgumentException, so one bad issue
    /// rejects the whole answer instead of being skipped.
    /// </summary>
    public static AiQcValidationResult ValidateQc(object? resultObj, IEnumerable<long>? mappedIds)
    {
        IDictionary<string, object?>? result = resultObj as IDictionary<string, object?>;
        if (result == null && resultObj is string str)
        {
            result = Json.DeserializeDictionary(str);
        }
        if (result == null)
        {
            throw new ArgumentException("AI QC result must be a JSON object.");
        }

        // report_markdown must be a string that is non-empty and at most MaxMarkdownChars long
        // after trimming; all three failures give the same message.
        var rm = result.TryGetValue("report_markdown", out var rmVal) ? rmVal as string : null;
        if (rm == null)
        {
            throw new ArgumentException("report_markdown must be a non-empty string.");
        }

        var reportMarkdown = rm.Trim();
        if (string.IsNullOrEmpty(reportMarkdown) || reportMarkdown.Length > MaxMarkdownChars)
        {
            throw new ArgumentException("report_markdown must be a non-empty string.");
        }

        // A string is enumerable, so it is excluded explicitly; otherwise "issues": "none" would
        // be read as a list of characters.
        if (!result.TryGetValue("issues", out var issuesObj) || issuesObj == null || issuesObj is string || issuesObj is not System.Collections.IEnumerable)
        {
            throw new ArgumentException("issues must be a list.");
        }

        var issuesList = (issuesObj as System.Collections.IEnumerable)!.Cast<object>().ToList();
        // More than MaxIssues entries is rejected outright, not truncated.
        if (issuesList.Count > MaxIssues)
        {
            throw new ArgumentException("issues must be a list.");
        }

        var allowed = new HashSet<long>(mappedIds ?? Enumerable.Empty<long>());
        var validatedIssues = new List<QcIssueRecord>();
        var selectable = new List<long>();

        foreach (var raw in issuesList)
        {
            if (raw is not IDictionary<string, object?> issue)
            {
                throw new ArgumentException("Each issue must be an object.");
            }

            var description = RequireBoundedText(issue.TryGetValue("description", out var den) ? den : null, "issue.description");
            var category = RequireBoundedText(issue.TryGetValue("category", out var cat) ? cat : null, "issue.category");
            var severity = RequireBoundedText(issue.TryGetValue("severity", out var sev) ? sev : null, "issue.severity");
            // Severity must be exactly High, Medium or Low. RequireBoundedText has already trimmed
            // it, so " High " passes but "high" does not.
            if (!ValidSeverities.Contains(severity))
            {
                throw new ArgumentException("issue.severity must be High, Medium, or Low.");
            }

            long? elementId = null;
            // A null element_id is allowed. A present one must be an int or a long and must belong
            // to mappedIds. Example: with mappedIds {10, 20}, an element_id of 30 throws "Unknown
            // issue element_id: 30".
            if (issue.TryGetValue("element_id", out var eid) && eid != null)
            {
                var id = RequireIntId(eid);
                if (!allowed.Contains(id))
                {
                    throw new ArgumentException($"Unknown issue element_id: {id}");
                }
                elementId = id;
                // SelectableElementIds holds each id once, in order of first appearance.
                if (!selectable.Contains(id))
                {
                    selectable.Add(id);
                }
            }

            validatedIssues.Add(new QcIssueRecord
            {
                RuleId = "AI-VISION-QC",
                Description = description,
                Category = category,
                Severity = severity,
                ElementId = elementId,
                AffectedIds = elementId.HasValue ? new List<long> { elementId.Value } : new List<long>(),
                Source = "Gemini AI"
            });
        }

        return new AiQcValidationResult
        {
            ReportMarkdown = reportMarkdown,
            Issues = validatedIssues,
            SelectableElementIds = selectable
        };
    }

    /// <summary>
    /// Shared check for description, category and severity. The value must be a string that is
    /// non-empty and at most MaxFieldChars long after trimming, and the trimmed text is returned.
    /// </summary>
    private static string RequireBoundedText(object? value, string field)
    {
        if (value is not string str)
        {
            throw new ArgumentException($"{field} must be a non-empty string.");
        }

        var text = str.Trim();
        if (string.IsNullOrEmpty(text) || text.Length > MaxFieldChars)
        {
            throw new ArgumentException($"{field} must be a non-empty string.");
        }
        return text;
    }

    private static long RequireIntId(object? value)
    {
        // && binds tighter than ||, so this throws for a bool or for anything that is neither an
        // int nor a long. Doubles, decimals and numeric strings are rejected.
        if (value is bool || value is not int && value is not long)
        {
            throw new ArgumentException("Element id must be an integer.");
        }
        // An int is widened to long; a long is unboxed directly.
        return value is int i ? i : (long)value!;
    }

    public static AiProposalCoverageSummary SummarizeAiDimensionAndQcProposalCoverage(
        IEnumerable<long>? candidateElementIds = null,
        IEnumerable<AiProposalRecord>? aiProposals = null,
        IEnumerable<QcIssueRecord>? qcIssues = null)
    {
        // Measures how many candidate elements the AI proposals and QC issues touch, how many
        // references point outside the candidate set, and the mean proposal confidence. Candidate
        // ids of zero or less are dropped.
        var candidateSet = new HashSet<long>((candidateElementIds ?? Enumerable.Empty<long>()).Where(id => id > 0));
        var coveredSet = new HashSet<long>();
        var validProposalCount = 0;
        var rejectedHallucinationCount = 0;
        var proposalConfidences = new List<double>();

        foreach (var prop in aiProposals ?? Enumerable.Empty<AiProposalRecord>())
        {
            // A non-null proposal is valid only when its id is a candidate. A non-null proposal
            // with no id, a non-positive id or an id outside the set counts as rejected. Null
            // proposals count as neither.
            if (prop != null && prop.ElementId.HasValue && prop.ElementId.Value > 0 && candidateSet.Contains(prop.ElementId.Value))
            {
                validProposalCount++;
                coveredSet.Add(prop.ElementId.Value);
                // Confidence is clamped to 0..1 before averaging, so 1.4 counts as 1.0.
                var clampedConf = Math.Max(0.0, Math.Min(1.0, prop.Confidence));
                proposalConfidences.Add(clampedConf);
            }
            else if (prop != null)
            {
                rejectedHallucinationCount++;
            }
        }

        var qcBreakdown = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["High"] = 0, ["Medium"] = 0, ["Low"] = 0 };
        foreach (var iss in qcIssues ?? Enumerable.Empty<QcIssueRecord>())
        {
            if (iss == null) continue;
            // A blank severity counts as Medium. The dictionary ignores case, so "high" counts
            // under High, and unknown severities are not tallied.
            var sev = string.IsNullOrWhiteSpace(iss.Severity) ? "Medium" : iss.Severity.Trim();
            if (qcBreakdown.ContainsKey(sev)) qcBreakdown[sev]++;
            if (iss.ElementId.HasValue && iss.ElementId.Value > 0)
            {
                // With no candidates, every positive QC id counts as covered. With candidates, ids
                // outside them count as rejected.
                if (candidateSet.Count == 0 || candidateSet.Contains(iss.ElementId.Value))
                {
                    coveredSet.Add(iss.ElementId.Value);
                }
                else
                {
                    rejectedHallucinationCount++;
                }
            }
        }

        // Coverage is the share of candidates covered, as a percentage with one decimal; for
        // example, 8 of 20 gives 40.0. With no candidates it is 0, even if QC issues covered some
        // ids.
        var covPct = candidateSet.Count > 0 ? Math.Round((double)coveredSet.Count / candidateSet.Count * 100.0, 1) : 0.0;
        var avgConf = proposalConfidences.Count > 0 ? Math.Round(proposalConfidences.Average(), 3) : 0.0;

        string confGrade;
        // Grade A needs an average of at least 0.85 and no rejections; the same average with one
        // rejection drops to B. With no valid proposals the average is 0 and the grade is D.
        if (avgConf >= 0.85 && rejectedHallucinationCount == 0) confGrade = "A";
        else if (avgConf >= 0.70) confGrade = "B";
        else if (avgConf >= 0.50) confGrade = "C";
        else confGrade = "D";

        return new AiProposalCoverageSummary
        {
            CandidateCount = candidateSet.Count,
            ValidProposalCount = validProposalCount,
            RejectedHallucinationCount = rejectedHallucinationCount,
            CoveragePct = covPct,
            AvgConfidence = avgConf,
            SeverityBreakdown = qcBreakdown,
            CoveredElementIds = coveredSet.OrderBy(id => id).ToList(),
            ConfidenceGrade = confGrade
        };
    }

    /// <summary>Default model list used when the model catalog response cannot be used.</summary>
    public static readonly IReadOnlyList<string> DefaultModels = new[]
    {
        "gemini-4-hydrogen",
        "gemini-4-argon",
        "gemini-4-neon",
        "gemini-4-carbon",
        "gemini-3.8-flash",
        "gemini-3.5-flash-lite"
    };

    /// <summary>
    /// Builds the generateContent request body: one content entry holding the prompt text part and
    /// an inline base64 image part, with a low temperature and JSON response mode. A blank image or
    /// prompt throws, and a blank mimeType becomes image/png.
    /// </summary>
    public static byte[] BuildGeminiPayload(string imageBase64, string prompt, string mimeType = "image/png")
    {
        if (string.IsNullOrWhiteSpace(imageBase64) || string.IsNullOrWhiteSpace(prompt))
        {
            throw new ArgumentException("Image and prompt are required.");
        }

        var payloadObj = new Dictionary<string, object?>
        {
            ["contents"] = new object?[]
            {
                new Dictionary<string, object?>
                {
                    ["parts"] = new object?[]
                    {
                        new Dictionary<string, object?> { ["text"] = prompt },
                        new Dictionary<string, object?>
                        {
                            ["inline_data"] = new Dictionary<string, object?>
                            {
                                ["mime_type"] = string.IsNullOrWhiteSpace(mimeType) ? "image/png" : mimeType,
                                ["data"] = imageBase64
                            }
                        }
                    }
                }
            },
            ["generationConfig"] = new Dictionary<string, object?>
            {
                ["temperature"] = 0.1,
                ["responseMimeType"] = "application/json"
            }
        };

        // Size is checked on the final UTF-8 bytes, so the base64 image, the prompt and the JSON
        // overhead together must stay within MaxPayloadBytes.
        var json = Json.Serialize(payloadObj, true);
        var bytes = Encoding.UTF8.GetBytes(json);
        if (bytes.Length > MaxPayloadBytes)
        {
            throw new ArgumentException("Export payload exceeds maximum size.");
        }
        return bytes;
    }

    /// <summary>
    /// Reads only the first candidate, joins the text of all its parts in order, and parses that
    /// text as a JSON object. Non-text parts are ignored, and each missing level throws
    /// ArgumentException.
    /// </summary>
    public static IDictionary<string, object?> ParseGeminiResponse(string rawJson)
    {
        var response = Json.DeserializeDictionary(rawJson);
        if (response == null || !response.TryGetValue("candidates", out var candidatesObj) || candidatesObj is not System.Collections.IEnumerable candidates)
        {
            throw new ArgumentException("Gemini returned no candidates.");
        }

        var candidate = candidates.Cast<object>().FirstOrDefault() as IDictionary<string, object?>;
        if (candidate == null || !candidate.TryGetValue("content", out var contentObj) || contentObj is not IDictionary<string, object?> content ||
            !content.TryGetValue("parts", out var partsObj) || partsObj is not System.Collections.IEnumerable parts)
        {
            throw new ArgumentException("Gemini returned no text content.");
        }

        var textBuilder = new StringBuilder();
        foreach (var p in parts.Cast<object>())
        {
            if (p is IDictionary<string, object?> dict && dict.TryGetValue("text", out var textVal) && textVal is string s)
            {
                textBuilder.Append(s);
            }
        }

        var body = textBuilder.ToString().Trim();
        if (string.IsNullOrEmpty(body))
        {
            throw new ArgumentException("Gemini returned no text content.");
        }

        // Handles bodies wrapped in a markdown code fence. Backtick characters are trimmed from
        // both ends, then a leading json tag is removed. For example, a fence opened with json,
        // holding an object and closed again, becomes just the object text.
        if (body.StartsWith("```", StringComparison.Ordinal))
        {
            body = body.Trim('`').Trim();
            if (body.StartsWith("json", StringComparison.OrdinalIgnoreCase))
            {
                body = body.Substring(4).Trim();
            }
        }

        var parsed = Json.DeserializeDictionary(body);
        if (parsed == null)
        {
            throw new ArgumentException("Gemini response was not valid JSON.");
        }

        return parsed;
    }

    /// <summary>
    /// Turns a model-list response into selectable ids. It falls back to DefaultModels when the
    /// response has no models list or when nothing survives the filters.
    /// </summary>
    public static List<string> ParseGeminiModelsResponse(string rawJson)
    {
        var response = Json.DeserializeDictionary(rawJson);
        if (response == null || !response.TryGetValue("models", out var modelsObj) || modelsObj is not System.Collections.IEnumerable models)
        {
            return DefaultModels.ToList();
        }

        var ids = new List<string>();
        foreach (var m in models.Cast<object>())
        {
            if (m is not IDictionary<string, object?> dict)
            {
                continue;
            }

            var name = dict.TryGetValue("name", out var nVal) ? (Convert.ToString(nVal, CultureInfo.InvariantCulture) ?? string.Empty) : string.Empty;
            // A leading models/ prefix is removed so ids compare directly with settings and with
            // DefaultModels.
            if (name.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(7);
            }

            if (!name.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var lowerName = name.ToLowerInvariant();
            // Excludes any id that contains one of the listed substrings anywhere in its
            // lower-cased form.
            if (lowerName.Contains("embedding") || lowerName.Contains("aqa") || lowerName.Contains("tts") || lowerName.Contains("audio") || lowerName.Contains("imagen") || lowerName.Contains("veo") || lowerName.Contains("robotics") || lowerName.Contains("computer-use") || lowerName.Contains("deep-research") || lowerName.Contains("live") || lowerName.Contains("nano-banana"))
            {
                continue;
            }

            // A model that lists its generation methods must include generateContent; a model with
            // no such list is kept.
            if (dict.TryGetValue("supportedGenerationMethods", out var methodsObj) && methodsObj is System.Collections.IEnumerable methods)
            {
                if (!methods.Cast<object>().Any(method => string.Equals(Convert.ToString(method, CultureInfo.InvariantCulture), "generateContent", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
            }

            if (!ids.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                ids.Add(name);
            }
        }

        if (ids.Count == 0)
        {
            return DefaultModels.ToList();
        }

        // If any non-deprecated id exists, the oldest families (1.x, 2.0, gemini-pro and
        // gemini-pro-vision) are dropped. 2.5 and 3-pro-preview ids remain, even though
        // IsDeprecatedGeminiModel flags them. If only deprecated ids came back, all of them are
        // kept.
        var hasCurrentModels = ids.Any(m => !IsDeprecatedGeminiModel(m));
        var candidateIds = ids;
        if (hasCurrentModels)
        {
            candidateIds = ids.Where(m =>
            {
                var x = m.ToLowerInvariant();
                return !x.StartsWith("gemini-1.", StringComparison.Ordinal) &&
                       !x.StartsWith("gemini-2.0", StringComparison.Ordinal) &&
                       !string.Equals(x, "gemini-pro", StringComparison.Ordinal) &&
                       !string.Equals(x, "gemini-pro-vision", StringComparison.Ordinal);
            }).ToList();
        }

        if (candidateIds.Count == 0)
        {
            candidateIds = ids;
        }

        // Known preset models come first, the remaining ones follow by rank.
        var orderedIds = new List<string>();
        // DefaultModels that are present come first, in DefaultModels order and with the casing
        // the service returned.
        foreach (var preferred in DefaultModels)
        {
            var match = candidateIds.FirstOrDefault(m => string.Equals(m, preferred, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(match) && !orderedIds.Contains(match, StringComparer.OrdinalIgnoreCase))
            {
                orderedIds.Add(match);
            }
        }

        // Rank 0 is for current gemini-4 ids, 1 for current gemini-3 ids, 2 for gemini-2.5, and 3
        // for everything else, including gemini-3-pro-preview. Within a rank, names sort
        // descending, so gemini-3.8-pro would come before gemini-3.5-pro.
        int Rank(string modelId)
        {
            var x = modelId.ToLowerInvariant();
            if (!IsDeprecatedGeminiModel(x) && x.StartsWith("gemini-4", StringComparison.Ordinal)) return 0;
            if (!IsDeprecatedGeminiModel(x) && x.StartsWith("gemini-3", StringComparison.Ordinal)) return 1;
            if (x.StartsWith("gemini-2.5", StringComparison.Ordinal)) return 2;
            return 3;
        }

        var ranked = candidateIds.OrderBy(Rank).ThenByDescending(x => x, StringComparer.OrdinalIgnoreCase);
        foreach (var id in ranked)
        {
            if (!orderedIds.Contains(id, StringComparer.OrdinalIgnoreCase))
            {
                orderedIds.Add(id);
            }
        }

        return orderedIds;
    }

    /// <summary>
    /// Contents of the bcf.version entry of a BCF 2.1 archive; ExportQcBcfZipBytes writes it before
    /// any topic.
    /// </summary>
    public static string BuildBcfVersionXml()
    {
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
               "<Version VersionId=\"2.1\" xsi:noNamespaceSchemaLocation=\"version.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\n" +
               "  <DetailedVersion>2.1</DetailedVersion>\n" +
               "</Version>";
    }

    /// <summary>
    /// Builds one BCF markup document for an issue. Severity High maps to Critical, Medium to
    /// Normal, and anything else, including a null issue, to Minor. The creation date is the
    /// current UTC time, so two calls for the same issue differ, and a random GUID is used when no
    /// topicGuid is given.
    /// </summary>
    public static string BuildBcfMarkupXml(QcIssueRecord? issue, string projectName = "Veltavex BIM QC", string author = "Veltavex AI QC", Guid? topicGuid = null)
    {
        var guid = topicGuid ?? Guid.NewGuid();
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var priority = string.Equals(issue?.Severity, "High", StringComparison.OrdinalIgnoreCase) ? "Critical" :
                       string.Equals(issue?.Severity, "Medium", StringComparison.OrdinalIgnoreCase) ? "Normal" : "Minor";
        // The title reads like "[QC-DUP-MARK] Parameters & Identity"; the ampersand is escaped
        // when it is written.
        var title = "[" + (issue?.RuleId ?? "QC") + "] " + (issue?.Category ?? "BIM QC Issue");
        var desc = issue?.Description ?? string.Empty;
        if (issue != null && issue.ElementId.HasValue)
        {
            desc += $" (Revit ElementId: {issue.ElementId.Value})";
        }

        // Every free-text value goes through SecurityElementEscape, which HTML-encodes angle
        // brackets, ampersands and quotes, so the text fits both element content and the quoted
        // TopicType attribute.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
               "<Markup xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"markup.xsd\">\n" +
               "  <Header>\n" +
               "    <File IfcProject=\"\" IfcSpatialStructureElement=\"\" isExternal=\"true\">\n" +
               "      <Filename>" + SecurityElementEscape(projectName) + "</Filename>\n" +
               "      <Date>" + timestamp + "</Date>\n" +
               "    </File>\n" +
               "  </Header>\n" +
               $"  <Topic Guid=\"{guid:D}\" TopicType=\"{SecurityElementEscape(issue?.Category ?? "QC")}\" TopicStatus=\"Open\">\n" +
               "    <ReferenceLink>" + SecurityElementEscape(issue?.RuleId ?? "QC") + "</ReferenceLink>\n" +
               "    <Title>" + SecurityElementEscape(title) + "</Title>\n" +
               "    <Priority>" + SecurityElementEscape(priority) + "</Priority>\n" +
               "    <CreationDate>" + timestamp + "</CreationDate>\n" +
               "    <CreationAuthor>" + SecurityElementEscape(author) + "</CreationAuthor>\n" +
               "    <Description>" + SecurityElementEscape(desc) + "</Description>\n" +
               "  </Topic>\n" +
               "</Markup>";
    }

    /// <summary>
    /// Writes an in-memory BCF zip: the version file first, then one folder per non-null issue,
    /// named by a GUID and holding markup.bcf.
    /// </summary>
    public static byte[] ExportQcBcfZipBytes(IEnumerable<QcIssueRecord>? issues, string projectName = "Veltavex BIM QC", string author = "Veltavex AI QC")
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
        // archive at the end of this block writes the zip directory, which has to happen before
        // ToArray or the bytes would be incomplete.
        using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteZipTextEntry(archive, "bcf.version", BuildBcfVersionXml());
            var idx = 0;
            foreach (var iss in issues ?? Enumerable.Empty<QcIssueRecord>())
            {
                if (iss == null) continue;
                idx++;
                // The topic GUID is built from 16 bytes: the 1-based issue index in bytes 0-3, the
                // element id (0 when absent) in bytes 4-11, and the rule id hash in bytes 12-15.
                // The index differs for every issue, so folder names within one export do not
                // collide, even for identical issues.
                var seedBytes = new byte[16];
                BitConverter.GetBytes(idx).CopyTo(seedBytes, 0);
                BitConverter.GetBytes(iss.ElementId ?? 0L).CopyTo(seedBytes, 4);
                BitConverter.GetBytes((iss.RuleId ?? "QC").GetHashCode()).CopyTo(seedBytes, 8);
                var issGuid = new Guid(seedBytes);

                var topicGuid = issGuid.ToString("D", CultureInfo.InvariantCulture);
                var markupXml = BuildBcfMarkupXml(iss, projectName, author, issGuid);
                WriteZipTextEntry(archive, $"{topicGuid}/markup.bcf", markupXml);
            }
        }
        return ms.ToArray();
    }

    private static void WriteZipTextEntry(System.IO.Compression.ZipArchive archive, string entryPath, string content)
    {
        // Entries use UTF-8 without a byte-order mark and the fastest compression level. Disposing
        // the writer flushes and closes the entry stream.
        using var writer = new StreamWriter(archive.CreateEntry(entryPath, System.IO.Compression.CompressionLevel.Fastest).Open(), new UTF8Encoding(false));
        writer.Write(content);
    }

    private static string SecurityElementEscape(string? input)
    {
        // Null becomes an empty string before encoding.
        return System.Net.WebUtility.HtmlEncode(input ?? string.Empty);
    }

    /// <summary>
    /// Evaluates user-defined QC custom rules against extracted BIM element properties.
    /// </summary>
    public static List<QcIssueRecord> EvaluateCustomRules(IEnumerable<QcCustomRuleDefinition>? rules, IEnumerable<IDictionary<string, object?>>? elements)
    {
        // Elements are materialised once and checked against every rule in turn, so issues come
        // out grouped by rule. Rules that are null or have a blank ParameterName are skipped.
        var issues = new List<QcIssueRecord>();
        var elemList = elements?.ToList() ?? new List<IDictionary<string, object?>>();

        foreach (var rule in rules ?? Enumerable.Empty<QcCustomRuleDefinition>())
        {
            if (rule == null || string.IsNullOrWhiteSpace(rule.ParameterName)) continue;

            foreach (var props in elemList)
            {
                if (props == null) continue;

                var category = props.TryGetValue("Category", out var catVal) ? (Convert.ToString(catVal, CultureInfo.InvariantCulture) ?? string.Empty) : string.Empty;
                // A rule with a target category applies only to elements whose Category property
                // matches it, ignoring case, after trimming. A rule without one applies to every
                // element.
                if (!string.IsNullOrWhiteSpace(rule.TargetCategory) && !string.Equals(rule.TargetCategory.Trim(), category.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A missing parameter leaves paramVal null, which reads as an empty string, so
                // not_empty fails and is_empty passes.
                props.TryGetValue(rule.ParameterName, out var paramVal);
                var matches = EvaluateRuleCondition(rule.Operator, paramVal, rule.ExpectedValue);

                // An issue is raised when the condition does not hold, because the rule describes
                // the expected state.
                if (!matches)
                {
                    long elemId = 0;
                    if (props.TryGetValue("ElementId", out var idVal) && idVal != null)
                    {
                        // The ElementId property is read through its invariant string form, so
                        // longs, ints and numeric strings all work. Anything unparseable leaves 0,
                        // and the issue then has no element.
                        long.TryParse(Convert.ToString(idVal, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out elemId);
                    }

                    // Severity is kept only if it matches High, Medium or Low exactly; otherwise
                    // it becomes Medium. Blank rule ids and categories get generic defaults.
                    issues.Add(new QcIssueRecord
                    {
                        RuleId = string.IsNullOrWhiteSpace(rule.RuleId) ? "QC-CUSTOM" : rule.RuleId,
                        Severity = ValidSeverities.Contains(rule.Severity) ? rule.Severity : "Medium",
                        Category = string.IsNullOrWhiteSpace(rule.Category) ? "Custom Rules" : rule.Category,
                        Description = $"{rule.Title}: Parameter '{rule.ParameterName}' value '{Convert.ToString(paramVal, CultureInfo.InvariantCulture)}' failed condition '{rule.Operator} {rule.ExpectedValue}'.",
                        ElementId = elemId > 0 ? elemId : null,
                        AffectedIds = elemId > 0 ? new List<long> { elemId } : new List<long>(),
                        Recommendation = rule.Recommendation
                    });
                }
            }
        }
        return issues;
    }

    /// <summary>
    /// Evaluates a single rule condition against actual element value.
    /// </summary>
    public static bool EvaluateRuleCondition(string? op, object? actualValue, string? expectedValue)
    {
        // A null operator defaults to not_empty. Values are compared as trimmed invariant strings,
        // ignoring case.
        var oper = (op ?? "not_empty").Trim().ToLowerInvariant();
        var actualStr = Convert.ToString(actualValue, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        var expectedStr = (expectedValue ?? string.Empty).Trim();

        switch (oper)
        {
            case "not_empty":
                return !string.IsNullOrEmpty(actualStr);
            case "is_empty":
                return string.IsNullOrEmpty(actualStr);
            case "equals":
            case "==":
                return string.Equals(actualStr, expectedStr, StringComparison.OrdinalIgnoreCase);
            case "not_equals":
            case "!=":
                return !string.Equals(actualStr, expectedStr, StringComparison.OrdinalIgnoreCase);
            // An empty expected value is contained in every string, so without an expected value
            // contains always passes and not_contains always fails.
            case "contains":
                return actualStr.IndexOf(expectedStr, StringComparison.OrdinalIgnoreCase) >= 0;
            case "not_contains":
                return actualStr.IndexOf(expectedStr, StringComparison.OrdinalIgnoreCase) < 0;
            case "starts_with":
                return actualStr.StartsWith(expectedStr, StringComparison.OrdinalIgnoreCase);
            case "ends_with":
                return actualStr.EndsWith(expectedStr, StringComparison.OrdinalIgnoreCase);
            // The pattern is the rule's expected value. An invalid pattern makes Regex.IsMatch
            // throw ArgumentException, and EvaluateCustomRules has no catch for it.
            case "regex":
                return System.Text.RegularExpressions.Regex.IsMatch(actualStr, expectedStr, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Numeric operators pass only when both sides parse as invariant doubles, so a blank
            // or non-numeric value fails and is reported. Example: gte with actual "2.5" and
            // expected "3" returns false and raises an issue; actual "2,5" does not parse and
            // fails as well.
            case "gt":
            case ">":
                return TryParseDouble(actualStr, out var valGt) && TryParseDouble(expectedStr, out var expGt) && valGt > expGt;
            case "gte":
            case ">=":
                return TryParseDouble(actualStr, out var valGte) && TryParseDouble(expectedStr, out var expGte) && valGte >= expGte;
            case "lt":
            case "<":
                return TryParseDouble(actualStr, out var valLt) && TryParseDouble(expectedStr, out var expLt) && valLt < expLt;
            case "lte":
            case "<=":
                return TryParseDouble(actualStr, out var valLte) && TryParseDouble(expectedStr, out var expLte) && valLte <= expLte;
            // Unknown operators always pass, so a misspelled operator never produces issues.
            default:
                return true;
        }
    }

    private static bool TryParseDouble(string? text, out double value)
    {
        // NumberStyles.Float accepts signs, decimals and exponents, but not thousands separators.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Builds a history snapshot from a completed QC run.
    /// </summary>
    public static QcHistorySnapshot CreateHistorySnapshot(OfflineQcEvaluationResult? result, string documentTitle = "")
    {
        // Snapshot of one run. Scores and counts are copied from the stored summary rather than
        // recounted, while RuleCounts tallies issues per rule id, with blank ids under QC-UNKNOWN.
        var r = result ?? new OfflineQcEvaluationResult();
        var sum = r.Summary ?? new OfflineQcSummary();
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var iss in r.Issues ?? Enumerable.Empty<QcIssueRecord>())
        {
            var rule = string.IsNullOrWhiteSpace(iss.RuleId) ? "QC-UNKNOWN" : iss.RuleId;
            counts[rule] = (counts.TryGetValue(rule, out var c) ? c : 0) + 1;
        }

        // The timestamp uses the round-trip "o" format in UTC. A missing scope or grade falls back
        // to "Active Document" or "A".
        return new QcHistorySnapshot
        {
            TimestampUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            DocumentTitle = documentTitle ?? string.Empty,
            ScopeViewName = r.ScopeViewName ?? "Active Document",
            QcScore = sum.QcScore,
            QcGrade = sum.QcGrade ?? "A",
            TotalIssues = sum.TotalIssues,
            HighCount = sum.HighCount,
            MediumCount = sum.MediumCount,
            LowCount = sum.LowCount,
            RuleCounts = counts
        };
    }

    /// <summary>
    /// Computes a diff between a current and previous QC run snapshot.
    /// </summary>
    public static QcHistoryDiff ComputeHistoryDiff(QcHistorySnapshot? previous, QcHistorySnapshot current)
    {
        // current is read without a null check. With no previous run, every rule in the current
        // snapshot counts as new and the trend is baseline; ResolvedRules keeps its default.
        if (previous == null)
        {
            return new QcHistoryDiff
            {
                ScoreDelta = 0.0,
                IssueCountDelta = 0,
                TrendDirection = "baseline",
                NewRules = current.RuleCounts.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList(),
                PersistentRules = new List<string>()
            };
        }

        // The score delta is rounded to one decimal, so the ±0.05 threshold below treats any
        // change of 0.1 or more as a trend. Example: 82.0 to 85.5 gives +3.5, improved; 70.0 to
        // 70.0 is stable.
        var scoreDelta = Math.Round(current.QcScore - previous.QcScore, 1);
        var issueDelta = current.TotalIssues - previous.TotalIssues;

        // A rule count of zero is treated like an absent rule. Resolved rules had findings before
        // and none now, new rules have findings now and none before, and persistent rules have
        // findings in both.
        var resolved = previous.RuleCounts.Keys.Where(k => previous.RuleCounts[k] > 0 && (!current.RuleCounts.ContainsKey(k) || current.RuleCounts[k] == 0)).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        var newlyFound = current.RuleCounts.Keys.Where(k => current.RuleCounts[k] > 0 && (!previous.RuleCounts.ContainsKey(k) || previous.RuleCounts[k] == 0)).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        var persistent = current.RuleCounts.Keys.Where(k => current.RuleCounts[k] > 0 && previous.RuleCounts.ContainsKey(k) && previous.RuleCounts[k] > 0).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();

        var trend = "stable";
        if (scoreDelta > 0.05) trend = "improved";
        else if (scoreDelta < -0.05) trend = "regressed";

        return new QcHistoryDiff
        {
            ScoreDelta = scoreDelta,
            IssueCountDelta = issueDelta,
            HighDelta = current.HighCount - previous.HighCount,
            MediumDelta = current.MediumCount - previous.MediumCount,
            LowDelta = current.LowCount - previous.LowCount,
            ResolvedRules = resolved,
            NewRules = newlyFound,
            PersistentRules = persistent,
            TrendDirection = trend
        };
    }
}
