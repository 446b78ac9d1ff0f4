/*
 * Carries what a room-to-3D shape build needs from a Revit model. Room3DModelContext copies the
 * document, the room, its phase and a design option into ids and names when it is constructed, and
 * Describe flattens them into a snake_case dictionary. RoomShapeRequest bundles that context with
 * the room, its vertical extent, boundary loops and naming data. RoomShapeFamilyLoadOptions
 * answers Revit's family-load callbacks from a single overwrite flag.
 */
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.RoomTo3D;

/// <summary>
/// Derives from ArgumentException, so handlers written for ArgumentException also catch it.
/// </summary>
public sealed class Room3DContextError : ArgumentException
{
    public Room3DContextError(string message) : base(message) { }
}

public sealed class Room3DModelContext
{
    public Document Document { get; }
    public string RoomUid { get; }
    public long RoomId { get; }
    public long PhaseId { get; }
    public string PhaseUid { get; }
    public string PhaseName { get; }
    public long OptionId { get; }
    public string OptionUid { get; }
    public string OptionName { get; }

    /// <summary>
    /// Values are read from room and phase here, so later changes to those elements do not show up
    /// in this object. Element ids pass through Ids.Value to become long. optionName falls back to
    /// "Main Model", while optionUid is stored as passed.
    /// </summary>
    public Room3DModelContext(
        Document document,
        Element room,
        Phase phase,
        long optionId,
        string? optionUid,
        string? optionName)
    {
        Document = document;
        RoomUid = room.UniqueId;
        RoomId = Ids.Value(room.Id);
        PhaseId = Ids.Value(phase.Id);
        PhaseUid = phase.UniqueId;
        PhaseName = phase.Name ?? string.Empty;
        OptionId = optionId;
        OptionUid = optionUid!;
        OptionName = optionName ?? "Main Model";
    }

    public Dictionary<string, object?> Describe() => new(StringComparer.Ordinal)
    {
        ["room_id"] = RoomId,
        ["room_uid"] = RoomUid,
        ["phase_id"] = PhaseId,
        ["phase_uid"] = PhaseUid,
        ["phase"] = PhaseName,
        ["option_id"] = OptionId,
        ["option_uid"] = OptionUid,
        ["option"] = OptionName
    };
}

public sealed class RoomShapeFamilyLoadOptions : IFamilyLoadOptions
{
    private readonly bool _overwriteExisting;

    public RoomShapeFamilyLoadOptions(bool overwriteExisting = true)
    {
        _overwriteExisting = overwriteExisting;
    }

    /// <summary>
    /// The returned flag tells Revit whether to load over the existing family, and the same flag
    /// decides whether its parameter values are overwritten. familyInUse does not change the
    /// answer.
    /// </summary>
    public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
    {
        overwriteParameterValues = _overwriteExisting;
        return _overwriteExisting;
    }

    public bool OnSharedFamilyFound(
        Family sharedFamily,
        bool familyInUse,
        out FamilySource source,
        out bool overwriteParameterValues)
    {
        // FamilySource.Family takes the shared subfamily from the family being loaded rather than
        // from the copy already in the project.
        source = FamilySource.Family;
        overwriteParameterValues = _overwriteExisting;
        return _overwriteExisting;
    }
}

public sealed class RoomShapeRequest
{
    public Autodesk.Revit.DB.Architecture.Room Room { get; init; } = null!;
    public double Bottom { get; init; }
    public double Height { get; init; }
    public IList<CurveLoop> Profile { get; init; } = new List<CurveLoop>();
    public Room3DModelContext Context { get; init; } = null!;
    /// <summary>
    /// Unlike the other members, Refresh can be reassigned after construction.
    /// </summary>
    public Func<RoomShapeRequest>? Refresh { get; set; }
    public string Prefix { get; init; } = "RoomShape_";
    public Dictionary<string, string> RoomData { get; init; } =
        new(StringComparer.Ordinal);
    public string LevelUid { get; init; } = string.Empty;
    public bool Generic { get; init; } = true;
    public string TemplateHash { get; init; } = string.Empty;
    public Dictionary<string, object?> Options { get; init; } =
        new(StringComparer.Ordinal);
}
