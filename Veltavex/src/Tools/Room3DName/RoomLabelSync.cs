/*
 * Plain data types for room-label syncing. RoomLabelRecord round-trips through string-keyed
 * dictionaries using snake_case keys, reading loosely typed values with fallbacks. The placement
 * and collision-plan types flatten into nested dictionaries the same way. The sync and dry-run
 * summaries only hold counters and lists. The two exception types tie cancellation and review
 * failures to the standard .NET exception families.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Room3DName;

/// <summary>
/// Because this derives from OperationCanceledException, any handler that catches cancellation also
/// catches it, and its default message is used.
/// </summary>
public sealed class RoomLabelCancelledException : OperationCanceledException
{
    public RoomLabelCancelledException(
        string message = "Cancelled. No label or family changes retained.")
        : base(message)
    {
    }
}

/// <summary>
/// Because this derives from ArgumentException, code that catches ArgumentException also catches
/// these review failures.
/// </summary>
public sealed class RoomLabelReviewError : ArgumentException
{
    public RoomLabelReviewError(string message)
        : base(message)
    {
    }
}

public sealed class RoomLabelRecord
{
    public string RoomId { get; set; } = string.Empty;
    public string RoomNumber { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
    public string LevelName { get; set; } = "-";
    public string AreaDisplay { get; set; } = "0 m²";
    public string Status { get; set; } = "Ready";
    public string OwnedLabelId { get; set; } = string.Empty;
    public string VolumeDisplay { get; set; } = string.Empty;
    public string Department { get; set; } = string.Empty;
    public double XMm { get; set; }
    public double YMm { get; set; }
    public double BaseZMm { get; set; }
    public double ClearHeightMm { get; set; } = 3000d;

    /// <summary>
    /// The keys match those read by FromDictionary, but the defaults differ: a new record writes "0
    /// m²" for area, while a dictionary missing area_display reads back as "-".
    /// </summary>
    public Dictionary<string, object?> ToDictionary() => new(StringComparer.Ordinal)
    {
        ["room_id"] = RoomId,
        ["room_number"] = RoomNumber,
        ["room_name"] = RoomName,
        ["level_name"] = LevelName,
        ["area_display"] = AreaDisplay,
        ["volume_display"] = VolumeDisplay,
        ["department"] = Department,
        ["status"] = Status,
        ["owned_label_id"] = OwnedLabelId,
        ["x_mm"] = XMm,
        ["y_mm"] = YMm,
        ["base_z_mm"] = BaseZMm,
        ["clear_height_mm"] = ClearHeightMm
    };

    /// <summary>
    /// A null dictionary yields a record with every property at its default. A missing key, a null
    /// value or an empty converted string falls back per property.
    /// </summary>
    public static RoomLabelRecord FromDictionary(IDictionary<string, object?>? dict)
    {
        if (dict is null) return new RoomLabelRecord();
        return new RoomLabelRecord
        {
            RoomId = GetStr(dict, "room_id", GetStr(dict, "id", string.Empty)),
            RoomNumber = GetStr(dict, "room_number", string.Empty),
            RoomName = GetStr(dict, "room_name", GetStr(dict, "name", string.Empty)),
            LevelName = GetStr(dict, "level_name", "-"),
            AreaDisplay = GetStr(dict, "area_display", "-"),
            VolumeDisplay = GetStr(dict, "volume_display", string.Empty),
            Department = GetStr(dict, "department", string.Empty),
            Status = GetStr(dict, "status", "Ready"),
            OwnedLabelId = GetStr(dict, "owned_label_id", string.Empty),
            XMm = GetDouble(dict, "x_mm", 0d),
            YMm = GetDouble(dict, "y_mm", 0d),
            BaseZMm = GetDouble(dict, "base_z_mm", 0d),
            ClearHeightMm = GetDouble(dict, "clear_height_mm", 3000d)
        };
    }

    private static string GetStr(IDictionary<string, object?> d, string key, string fallback)
    {
        // Missing keys and null values return fallback. The value goes through
        // TurkishText.ToUnicode with trimEnds set, and an empty result also returns fallback, so
        // blank text never overwrites a default.
        if (!d.TryGetValue(key, out var v) || v is null) return fallback;
        var s = TurkishText.ToUnicode(v, trimEnds: true);
        return s.Length > 0 ? s : fallback;
    }

    private static double GetDouble(IDictionary<string, object?> d, string key, double fallback)
    {
        if (!d.TryGetValue(key, out var v) || v is null || v is bool) return fallback;
        try
        {
            // Strings are parsed with invariant culture, so "3.5" gives 3.5 whatever the machine
            // locale.
            return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            // Non-numeric strings or objects that cannot convert throw, and the catch turns them
            // into the fallback instead of failing the whole record.
            return fallback;
        }
    }
}

public sealed class RoomLabelPlacementItem
{
    /// <summary>
    /// This RoomId is typed object, unlike the string in RoomLabelRecord, so ToDictionary passes
    /// through whatever id type was assigned.
    /// </summary>
    public object RoomId { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
    public double BaseZMm { get; set; }
    public double FinalXMm { get; set; }
    public double FinalYMm { get; set; }
    public double FinalZMm { get; set; }
    public bool NudgeApplied { get; set; }

    public Dictionary<string, object?> ToDictionary() => new(StringComparer.Ordinal)
    {
        ["room_id"] = RoomId,
        ["room_name"] = RoomName,
        ["base_z_mm"] = BaseZMm,
        ["final_x_mm"] = FinalXMm,
        ["final_y_mm"] = FinalYMm,
        ["final_z_mm"] = FinalZMm,
        ["nudge_applied"] = NudgeApplied
    };
}

public sealed class RoomLabelCollisionPlan
{
    public List<RoomLabelPlacementItem> Labels { get; set; } = new();
    public int TotalLabels { get; set; }
    public int CollisionResolvedCount { get; set; }
    public double MinXySpacingMm { get; set; }

    public Dictionary<string, object?> ToDictionary() => new(StringComparer.Ordinal)
    {
        ["total_labels"] = TotalLabels,
        ["collision_resolved_count"] = CollisionResolvedCount,
        ["min_xy_spacing_mm"] = MinXySpacingMm,
        ["labels"] = Labels.Select(x => (object)x.ToDictionary()).ToList()
    };
}

public sealed class RoomLabelSyncSummary
{
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public int DeletedOrphans { get; set; }
    public int SkippedOtherContext { get; set; }
    public int SkippedUnplacedRooms { get; set; }
    public int SkippedInvalidRooms { get; set; }
    public int SkippedContextRooms { get; set; }
    public int SkippedPinnedLabels { get; set; }
    public int SkippedGroupedLabels { get; set; }
    public int SkippedUnavailableRooms { get; set; }
    public int SkippedUnavailableLabels { get; set; }
    public List<RoomLabelRecord> Records { get; set; } = new();
}

public sealed class RoomLabelDryRunItem
{
    public string RoomId { get; set; } = string.Empty;
    public string RoomNumber { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
    public string LevelName { get; set; } = "-";
    public string Action { get; set; } = "create";
    public string OwnedLabelId { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
}

public sealed class RoomLabelDryRunSummary
{
    public string ScopeMode { get; set; } = "all_rooms";
    public int TotalTargetRooms { get; set; }
    public int WillCreate { get; set; }
    public int WillUpdate { get; set; }
    public int WillLeaveUnchanged { get; set; }
    public int WillDeleteOrphans { get; set; }
    public int SkippedRooms { get; set; }
    public int CollisionOffsetCount { get; set; }
    /// <summary>
    /// This is computed from the three counters on each read. Unchanged and skipped rooms are left
    /// out, so 2 creates, 1 update and 0 orphans give 3.
    /// </summary>
    public int TotalMutations => WillCreate + WillUpdate + WillDeleteOrphans;
    public List<string> Warnings { get; set; } = new();
    public List<RoomLabelDryRunItem> Items { get; set; } = new();
}
