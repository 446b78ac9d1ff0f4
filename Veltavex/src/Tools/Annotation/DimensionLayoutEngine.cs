using System.Text.Json;
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.Annotation;

/// <summary>Keys and kinds of the dimensions this tool tracks.</summary>
internal static class DimensionLayoutEngine
{
    public static string DimensionKey(ElementId id) => "dimension:" + Ids.Text(id);

    /// <summary>A dimension this tool stamped as a room-clear row (measured between finished Room boundaries).</summary>
    public static bool IsFinishedRoomBoundaryDimension(Dimension dimension)
    {
        var state = DimensionIdentity.RecordState(dimension);
        if (string.IsNullOrEmpty(state) || state == "null") return false;
        using var record = JsonDocument.Parse(state);
        return record.RootElement.TryGetProperty("row_kind", out var kind) && kind.ValueKind == JsonValueKind.String && kind.GetString() == "room_clear";
    }
}

/// <summary>The drawing tolerance the overview and Room rows compare coordinates with: 1 mm in feet.</summary>
internal static class DrawingTolerance
{
    public const double Feet = 1.0 / 304.8;
}

/// <summary>Kinds of native reference addresses the Room rows accept.</summary>
internal static class NativeAddressKinds
{
    public const string RoomFinishBoundaryHost = "room_finish_boundary_host";

    /// <summary>A Room finish boundary is measured to a linear or surface reference of its host.</summary>
    public static bool Matches(this Reference? reference, string kind) =>
        reference is not null && kind == RoomFinishBoundaryHost
        && reference.ElementReferenceType is ElementReferenceType.REFERENCE_TYPE_LINEAR or ElementReferenceType.REFERENCE_TYPE_SURFACE;
}
