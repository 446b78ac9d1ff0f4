using System.Collections.Generic;

namespace Veltavex.Tools.AiQcChecker
{
    /// <summary>
    /// One QC finding, from the deterministic rules, Gemini or a custom rule. ElementId is the
    /// primary element (null when none); AffectedIds lists every element the finding touches.
    /// </summary>
    public sealed class QcIssueRecord
    {
        public string RuleId { get; set; } = string.Empty;
        public string RuleCode { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Discipline { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Recommendation { get; set; } = string.Empty;
        public long? ElementId { get; set; }
        public List<long> AffectedIds { get; set; } = new List<long>();
        public string ElementSummary { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public bool AutoFixAvailable { get; set; }
    }
}
