/*
 * Holds a wall id, a reason that defaults to "unknown", and a count.
 */
namespace Veltavex.Tools.DimensionInspector;

public sealed class WallEndDiagnosticRecord
{
    public long WallId { get; init; }
    public string Reason { get; init; } = "unknown";
    public int FoundCount { get; init; }
}
