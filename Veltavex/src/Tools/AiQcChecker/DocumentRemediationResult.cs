/*
 * Result containers for remediation. One pairs a plan, its execution results and an outcome
 * summary, each non-null by default. The other holds counts of cleared underlays and stamped
 * elements plus an error list.
 */
using System.Collections.Generic;
using Veltavex.Tools.AiQcChecker;

namespace Veltavex.Tools.AiQcChecker;

public sealed class DocumentRemediationResult
{
    public RemediationPlan Plan { get; set; } = new RemediationPlan();
    public RemediationExecutionResults ExecutionResults { get; set; } = new RemediationExecutionResults();
    public RemediationOutcomeSummary Summary { get; set; } = new RemediationOutcomeSummary();
}

public sealed class DeterministicRemediationStampResult
{
    public int ClearedUnderlays { get; set; }
    public int StampedElements { get; set; }
    public List<string> Errors { get; set; } = new();
}
