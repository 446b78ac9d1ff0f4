namespace Veltavex.Tools.WallOpeningByElements;

/// <summary>
/// Whether a candidate element may be associated with a room: it must stand in the room's phase
/// (new or existing there, or be unphased) and in the room's design option (or the Main Model, -1).
/// </summary>
internal static class FinishAssociationRules
{
    internal static Dictionary<string, object?> ClassifyCandidate(string phaseStatus, long roomOptionId, long candidateOptionId)
    {
        string status = phaseStatus ?? "None";
        if (status is not ("None" or "New" or "Existing"))
            return Decision(false, "phase_excluded", $"Candidate is not present in the room phase ({status})");
        if (candidateOptionId != -1 && candidateOptionId != roomOptionId)
            return Decision(false, "option_excluded", "Candidate belongs to a design option other than this option room");
        return Decision(true, "eligible", "Candidate stands in the room phase and in this option room");
    }

    private static Dictionary<string, object?> Decision(bool eligible, string status, string reason) =>
        new(StringComparer.Ordinal) { ["eligible"] = eligible, ["status"] = status, ["reason"] = reason };
}
