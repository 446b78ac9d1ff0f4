namespace Veltavex.Tools.AiQcChecker
{
    /// <summary>
    /// Counts and score of one QC evaluation: TotalIssues also counts severities outside
    /// High/Medium/Low; QcScore is 0..100 with its letter grade.
    /// </summary>
    public sealed class OfflineQcSummary
    {
        public int TotalIssues { get; set; }
        public int HighCount { get; set; }
        public int MediumCount { get; set; }
        public int LowCount { get; set; }
        public double QcScore { get; set; }
        public string QcGrade { get; set; } = string.Empty;
        public int MappedElementCount { get; set; }
    }
}
