/*
 * Plain data shapes that carry a QC run from start to finish: the findings gathered into
 * OfflineQcInputData, the evaluation results built from them, remediation plans with their
 * per-action execution results and outcome summaries, AI proposal coverage, custom rule
 * definitions, and history snapshots with their diffs. The only behaviour is ResolvePrimaryId.
 * Every list and nested object starts out non-null, and every string starts empty or at a fixed
 * default. Readers can therefore iterate without null checks unless a caller assigns null. Every
 * dictionary compares its keys ordinally and ignores case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Veltavex.Tools.AiQcChecker
{
    /// <summary>
    /// One Category and Mark pair shared by several elements. Count is a separate field from
    /// ElementIds, and nothing here keeps the two equal.
    /// </summary>
    public sealed class DuplicateMarkViolationGroup
    {
        public string Category { get; set; } = string.Empty;
        public string Mark { get; set; } = string.Empty;
        public int Count { get; set; }
        public List<long> ElementIds { get; set; } = new List<long>();
    }

    /// <summary>
    /// Both totals are plain stored fields, not computed from Violations or AffectedElementIds.
    /// Whoever fills the result must keep them in step with the lists.
    /// </summary>
    public sealed class DuplicateMarkEvaluationResult
    {
        public int DuplicateGroupCount { get; set; }
        public int AffectedElementCount { get; set; }
        public List<DuplicateMarkViolationGroup> Violations { get; set; } = new List<DuplicateMarkViolationGroup>();
        public List<long> AffectedElementIds { get; set; } = new List<long>();
    }

    public sealed class OfflineQcEvaluationResult
    {
        /// <summary>
        /// Status starts as "ok" and ScopeViewName as "Active Document", the same default as
        /// OfflineQcInputData.ScopeViewName. An untouched result therefore reports "ok" for the
        /// default scope.
        /// </summary>
        public string Status { get; set; } = "ok";
        public string ScopeViewName { get; set; } = "Active Document";
        public List<QcIssueRecord> Issues { get; set; } = new List<QcIssueRecord>();
        public List<long> MappedElementIds { get; set; } = new List<long>();
        public OfflineQcSummary Summary { get; set; } = new OfflineQcSummary();
        public string ReportMarkdown { get; set; } = string.Empty;
    }

    /// <summary>
    /// Switches for ten offline checks. Each defaults to true, so a new instance enables every
    /// check and callers turn individual ones off.
    /// </summary>
    public sealed class OfflineQcRuleOptions
    {
        public bool CheckDuplicateMarks { get; set; } = true;
        public bool CheckUnplacedRooms { get; set; } = true;
        public bool CheckIncompleteFinishes { get; set; } = true;
        public bool CheckActiveUnderlays { get; set; } = true;
        public bool CheckViewportDrift { get; set; } = true;
        public bool CheckWallCoordination { get; set; } = true;
        public bool CheckNamingCompliance { get; set; } = true;
        public bool CheckAnnotationCollisions { get; set; } = true;
        public bool CheckDoorFireAcoustic { get; set; } = true;
        public bool CheckMepConnectivity { get; set; } = true;
    }

    /// <summary>
    /// One record shape reused by every finding list in OfflineQcInputData and its nested finding
    /// groups. Each kind of finding fills only the id and text fields that apply to it and leaves
    /// the rest at 0 or empty.
    /// </summary>
    public sealed class OfflineQcElementItem
    {
        public long ElementId { get; set; }
        public long ViewId { get; set; }
        public long ViewportId { get; set; }
        public long TagId { get; set; }
        public long ElementAId { get; set; }
        public long ElementBId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string ViewName { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public double DriftDistanceMm { get; set; }
        public List<string> MissingFields { get; set; } = new List<string>();
        /// <summary>
        /// Returns the first positive id in a fixed order: ElementId, ViewId, ViewportId, TagId,
        /// then ElementAId. ElementBId is never consulted, and zero or negative values count as
        /// unset. For example, with ElementId 0, ViewId 0 and ViewportId 512, the result is 512
        /// even if TagId is also set. With every id at 0 the result is 0L, meaning no id was found.
        /// </summary>
        public long ResolvePrimaryId()
        {
            if (ElementId > 0) return ElementId;
            if (ViewId > 0) return ViewId;
            if (ViewportId > 0) return ViewportId;
            if (TagId > 0) return TagId;
            if (ElementAId > 0) return ElementAId;
            return 0L;
        }
    }

    public sealed class OfflineQcWallFindings
    {
        public List<OfflineQcElementItem> SliverWalls { get; set; } = new List<OfflineQcElementItem>();
        public List<OfflineQcElementItem> OverPerforated { get; set; } = new List<OfflineQcElementItem>();
        public List<OfflineQcElementItem> UnsyncedInserts { get; set; } = new List<OfflineQcElementItem>();
    }

    public sealed class OfflineQcNamingFindings
    {
        public List<OfflineQcElementItem> AccidentalCopyNames { get; set; } = new List<OfflineQcElementItem>();
        public List<OfflineQcElementItem> ForbiddenCharNames { get; set; } = new List<OfflineQcElementItem>();
    }

    public sealed class OfflineQcAnnotationFindings
    {
        public List<OfflineQcElementItem> OrphanedTags { get; set; } = new List<OfflineQcElementItem>();
        public List<OfflineQcElementItem> PlaceholderNotes { get; set; } = new List<OfflineQcElementItem>();
        public List<OfflineQcElementItem> Collisions { get; set; } = new List<OfflineQcElementItem>();
    }

    /// <summary>
    /// Every collection and findings group starts empty, so a check with nothing gathered sees zero
    /// items rather than null.
    /// </summary>
    public sealed class OfflineQcInputData
    {
        public string ScopeViewName { get; set; } = "Active Document";
        public List<DuplicateMarkRecord> ElementsWithMarks { get; set; } = new List<DuplicateMarkRecord>();
        public List<OfflineQcElementItem> UnplacedRooms { get; set; } = new List<OfflineQcElementItem>();
        public List<OfflineQcElementItem> IncompleteFinishRooms { get; set; } = new List<OfflineQcElementItem>();
        public List<OfflineQcElementItem> ActiveUnderlayViews { get; set; } = new List<OfflineQcElementItem>();
        public List<OfflineQcElementItem> DriftedViewports { get; set; } = new List<OfflineQcElementItem>();
        public OfflineQcWallFindings WallFindings { get; set; } = new OfflineQcWallFindings();
        public OfflineQcNamingFindings NamingFindings { get; set; } = new OfflineQcNamingFindings();
        public OfflineQcAnnotationFindings AnnotationFindings { get; set; } = new OfflineQcAnnotationFindings();
        public List<DoorWallFireRecord> DoorWallRecords { get; set; } = new List<DoorWallFireRecord>();
    }

    /// <summary>
    /// Door and host-wall values side by side. Fire ratings are free strings, compared as whatever
    /// text was gathered. The STC values are ints defaulting to 0, so an unset STC cannot be told
    /// apart from a stated 0.
    /// </summary>
    public sealed class DoorWallFireRecord
    {
        public long DoorId { get; set; }
        public string DoorMark { get; set; } = string.Empty;
        public string DoorFireRating { get; set; } = string.Empty;
        public string WallFireRating { get; set; } = string.Empty;
        public int DoorStc { get; set; }
        public int WallStc { get; set; }
        public long HostWallId { get; set; }
        public string LevelName { get; set; } = string.Empty;
    }

    /// <summary>
    /// CheckedCount and the two mismatch counts are stored fields, not derived from Issues or
    /// AffectedDoorIds.
    /// </summary>
    public sealed class DoorWallMismatchEvaluationResult
    {
        public int CheckedCount { get; set; }
        public int FireMismatchCount { get; set; }
        public int AcousticMismatchCount { get; set; }
        public List<QcIssueRecord> Issues { get; set; } = new List<QcIssueRecord>();
        public List<long> AffectedDoorIds { get; set; } = new List<long>();
    }

    public sealed class AnnotationEvidenceItem
    {
        public long Id { get; set; }
        public string Category { get; set; } = "Annotation";
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// Null means no view box was supplied. The type does not fix the array's length.
        /// </summary>
        public double[]? ViewBox { get; set; }
        public bool Collision { get; set; }
    }

    public sealed class RemediationOptions
    {
        /// <summary>
        /// FixMissingMarks is the only fix defaulting to false, so mark assignment stays off unless
        /// a caller enables it. The other three fixes are on by default.
        /// </summary>
        public bool FixMissingMarks { get; set; }
        public bool FixUnplacedRooms { get; set; } = true;
        public bool FixActiveUnderlays { get; set; } = true;
        public bool FixCrowdedDimensions { get; set; } = true;
        /// <summary>
        /// The mark prefix, start index and pad width are kept together with the options. Nothing
        /// here validates them, so a negative start or width is stored as given.
        /// </summary>
        public string MarkPrefix { get; set; } = "PRM-";
        public int MarkStartIndex { get; set; } = 1;
        public int MarkPadWidth { get; set; } = 3;
    }

    public sealed class MissingMarkCandidate
    {
        public long ElementId { get; set; }
        public string Category { get; set; } = "Elements";
        public string CurrentMark { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    public sealed class MarkAssignmentProposal
    {
        public long ElementId { get; set; }
        public string Category { get; set; } = "Elements";
        public string ProposedMark { get; set; } = string.Empty;
    }

    /// <summary>
    /// The three totals are stored fields, not computed from Actions, and must be set alongside it.
    /// </summary>
    public sealed class RemediationPlan
    {
        public RemediationOptions Options { get; set; } = new RemediationOptions();
        public List<RemediationActionItem> Actions { get; set; } = new List<RemediationActionItem>();
        public int TotalActionGroups { get; set; }
        public int TotalCandidateElements { get; set; }
        public bool HasRemediableItems { get; set; }
    }

    public sealed class RemediationExecutionResults
    {
        /// <summary>
        /// Keys compare ordinally and ignore case, so "fix_rooms" and "FIX_ROOMS" address the same
        /// entry. A second Add with either spelling throws a duplicate-key exception.
        /// </summary>
        public Dictionary<string, RemediationActionExecutionResult> ByAction { get; set; } = new Dictionary<string, RemediationActionExecutionResult>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// SavedHours and EstimatedCostSavedUsd are stored next to SavedMinutes and HourlyRateUsd
    /// rather than calculated from them here.
    /// </summary>
    public sealed class RemediationSavingsEstimate
    {
        public int TotalFixedCount { get; set; }
        public double SavedMinutes { get; set; }
        public double SavedHours { get; set; }
        public double HourlyRateUsd { get; set; }
        public double EstimatedCostSavedUsd { get; set; }
    }

    public sealed class RemediationOutcomeSummary
    {
        /// <summary>
        /// Starts as "no_op" with every total at 0 and both lists empty, the state before any
        /// action outcome is recorded.
        /// </summary>
        public string Status { get; set; } = "no_op";
        public int TotalPlanned { get; set; }
        public int TotalFixed { get; set; }
        public int TotalSkipped { get; set; }
        public int TotalErrors { get; set; }
        public List<RemediationOutcomeSummaryRow> SummaryRows { get; set; } = new List<RemediationOutcomeSummaryRow>();
        public List<string> Errors { get; set; } = new List<string>();
        public RemediationSavingsEstimate Savings { get; set; } = new RemediationSavingsEstimate();
    }

    public sealed class AiQcValidationResult
    {
        public string ReportMarkdown { get; set; } = string.Empty;
        public List<QcIssueRecord> Issues { get; set; } = new List<QcIssueRecord>();
        public List<long> SelectableElementIds { get; set; } = new List<long>();
    }

    public sealed class AiProposalRecord
    {
        /// <summary>
        /// A null ElementId lets a proposal exist without a target element. Confidence is 0.85
        /// unless set.
        /// </summary>
        public long? ElementId { get; set; }
        public double Confidence { get; set; } = 0.85;
    }

    public sealed class AiProposalCoverageSummary
    {
        public int CandidateCount { get; set; }
        public int ValidProposalCount { get; set; }
        public int RejectedHallucinationCount { get; set; }
        public double CoveragePct { get; set; }
        public double AvgConfidence { get; set; }
        /// <summary>
        /// The grade starts at "D", while the coverage and confidence figures start at 0.
        /// SeverityBreakdown keys compare without case.
        /// </summary>
        public string ConfidenceGrade { get; set; } = "D";
        public Dictionary<string, int> SeverityBreakdown { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public List<long> CoveredElementIds { get; set; } = new List<long>();
    }

    public sealed class QcCustomRuleDefinition
    {
        public string RuleId { get; set; } = "QC-CUSTOM-01";
        public string Title { get; set; } = "Custom QC Rule";
        public string Category { get; set; } = "Custom Rules";
        public string Severity { get; set; } = "Medium";
        public string TargetCategory { get; set; } = string.Empty;
        public string ParameterName { get; set; } = string.Empty;
        /// <summary>
        /// The defaults describe a rule with operator "not_empty" and an empty expected value.
        /// TargetCategory and ParameterName start empty and name nothing until set.
        /// </summary>
        public string Operator { get; set; } = "not_empty";
        public string ExpectedValue { get; set; } = string.Empty;
        public string Recommendation { get; set; } = "Update element parameter to satisfy project custom QC rule.";
    }

    public sealed class QcHistorySnapshot
    {
        /// <summary>
        /// The timestamp is taken when the object is constructed. It uses the round-trip "o" format
        /// with invariant culture, so the UTC text has a fixed layout, sorts in time order and
        /// parses back exactly.
        /// </summary>
        public string TimestampUtc { get; set; } = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        public string DocumentTitle { get; set; } = string.Empty;
        public string ScopeViewName { get; set; } = string.Empty;
        public double QcScore { get; set; }
        /// <summary>
        /// A fresh snapshot has grade "A" with a zero score and zero counts. RuleCounts keys ignore
        /// case.
        /// </summary>
        public string QcGrade { get; set; } = "A";
        public int TotalIssues { get; set; }
        public int HighCount { get; set; }
        public int MediumCount { get; set; }
        public int LowCount { get; set; }
        public Dictionary<string, int> RuleCounts { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>One element with a non-empty Mark, as the duplicate-mark rule reads it.</summary>
    public sealed class DuplicateMarkRecord
    {
        public long ElementId { get; set; }
        public string Category { get; set; } = "Elements";
        public string Mark { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>Score and count changes of a QC run against the one before; "baseline" when there was none.</summary>
    public sealed class QcHistoryDiff
    {
        public double ScoreDelta { get; set; }
        public int IssueCountDelta { get; set; }
        public int HighDelta { get; set; }
        public int MediumDelta { get; set; }
        public int LowDelta { get; set; }
        public List<string> ResolvedRules { get; set; } = new List<string>();
        public List<string> NewRules { get; set; } = new List<string>();
        public List<string> PersistentRules { get; set; } = new List<string>();
        public string TrendDirection { get; set; } = "baseline";
    }

    /// <summary>What the remediation plan reads from the model: the targets of each fix.</summary>
    public sealed class RemediationAuditSnapshot
    {
        public List<long> UnplacedRoomIds { get; set; } = new List<long>();
        public List<long> ActiveUnderlayViewIds { get; set; } = new List<long>();
        public List<long> CrowdedDimensionIds { get; set; } = new List<long>();
        public List<MissingMarkCandidate> MissingMarkElements { get; set; } = new List<MissingMarkCandidate>();
        /// <summary>
        /// Plain strings kept as given, so duplicates and case variants of a mark remain separate
        /// entries.
        /// </summary>
        public List<string> ExistingMarks { get; set; } = new List<string>();
    }

    public sealed class RemediationActionItem
    {
        public string ActionId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string RiskLevel { get; set; } = string.Empty;
        /// <summary>
        /// CandidateCount is a stored field, separate from TargetIds.Count and Assignments.
        /// </summary>
        public int CandidateCount { get; set; }
        public List<long> TargetIds { get; set; } = new List<long>();
        public string Description { get; set; } = string.Empty;
        public List<MarkAssignmentProposal> Assignments { get; set; } = new List<MarkAssignmentProposal>();
    }

    public sealed class RemediationActionExecutionResult
    {
        /// <summary>
        /// FixedCount is stored beside FixedIds rather than read from its length.
        /// </summary>
        public int FixedCount { get; set; }
        public List<long> FixedIds { get; set; } = new List<long>();
        public List<string> Skipped { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
    }

    public sealed class RemediationOutcomeSummaryRow
    {
        public string ActionId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public int PlannedCount { get; set; }
        public int FixedCount { get; set; }
        public int SkippedCount { get; set; }
        public int ErrorCount { get; set; }
    }
}
