/*
 * Holds the results of a room-material collection run as plain mutable objects: a room coverage
 * summary, per-CSI-division totals with an overall summary, HTML fragments for a dashboard, and a
 * preview of a parameter write. The three summary types flatten themselves through ToDictionary
 * into ordinal string-keyed dictionaries with snake_case keys, turning nested objects into lists
 * and dictionaries. CsiMasterFormatSummary calls each division's ToDictionary, so the shape of a
 * division's output carries into it. Nothing here computes the counts; callers fill the properties
 * before converting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltavex.Tools.RoomMaterialCollector {

public sealed class RoomMaterialCoverageSummary {
    public int TotalRooms { get; set; }
    public int EnclosedRooms { get; set; }
    public int UnenclosedRooms { get; set; }
    public double TotalAreaM2 { get; set; }
    public double TotalVolumeM3 { get; set; }
    public int UniqueWallMaterialsCount { get; set; }
    public int UniqueFloorMaterialsCount { get; set; }
    public int UniqueCeilingMaterialsCount { get; set; }
    public List<KeyValuePair<string, int>> TopMaterials { get; set; } = new();
    /// <summary>
    /// The ordinal comparer makes level names case-sensitive, so "Level 1" and "level 1" are
    /// counted under separate keys.
    /// </summary>
    public Dictionary<string, int> ByLevel { get; set; } = new(StringComparer.Ordinal);
    public int RoomsWithWarnings { get; set; }

    /// <summary>
    /// TopMaterials becomes a list of two-element [name, count] arrays in its current order, so a
    /// pair ("Gypsum", 12) is emitted as ["Gypsum", 12]. ByLevel is copied into a new dictionary,
    /// so entries added to the property afterwards do not show up in the returned map.
    /// </summary>
    public Dictionary<string, object?> ToDictionary()
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["total_rooms"] = TotalRooms,
            ["enclosed_rooms"] = EnclosedRooms,
            ["unenclosed_rooms"] = UnenclosedRooms,
            ["total_area_m2"] = TotalAreaM2,
            ["total_volume_m3"] = TotalVolumeM3,
            ["unique_wall_materials_count"] = UniqueWallMaterialsCount,
            ["unique_floor_materials_count"] = UniqueFloorMaterialsCount,
            ["unique_ceiling_materials_count"] = UniqueCeilingMaterialsCount,
            ["top_materials"] = TopMaterials.Select(kv => (object[])[kv.Key, kv.Value]).ToList(),
            ["rooms_with_warnings"] = RoomsWithWarnings,
            ["by_level"] = ByLevel.ToDictionary(kv => kv.Key, kv => (object?)kv.Value, StringComparer.Ordinal)
        };
    }
}

public sealed class CsiDivisionEntry {
    public int RoomCount { get; set; }
    public int RoomInstances { get; set; }
    public int UniqueMaterialsCount { get; set; }
    public double TotalAreaM2 { get; set; }
    public double TotalVolumeM3 { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public List<string> Materials { get; set; } = new();

    /// <summary>
    /// Some values are written under two keys: Title under csi_division and title, RoomInstances
    /// under entry_count and room_instances, and UniqueMaterialsCount under distinct_material_count
    /// and unique_materials_count. Materials is stored as the same list object, not a copy.
    /// </summary>
    public Dictionary<string, object?> ToDictionary()
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["csi_division"] = Title,
            ["distinct_material_count"] = UniqueMaterialsCount,
            ["room_count"] = RoomCount,
            ["entry_count"] = RoomInstances,
            ["code"] = Code,
            ["title"] = Title,
            ["room_instances"] = RoomInstances,
            ["unique_materials_count"] = UniqueMaterialsCount,
            ["materials"] = Materials,
            ["total_area_m2"] = TotalAreaM2,
            ["total_volume_m3"] = TotalVolumeM3,
        };
    }
}

public sealed class CsiMasterFormatSummary {
    public List<CsiDivisionEntry> Divisions { get; set; } = new();
    public int TotalRoomMaterialTags { get; set; }
    public int TotalUniqueMaterials { get; set; }
    /// <summary>
    /// Stays an empty string until a caller assigns a division.
    /// </summary>
    public string DominantDivision { get; set; } = string.Empty;

    /// <summary>
    /// The area and volume totals are not stored fields; they are summed from Divisions on each
    /// call, and an empty list gives 0. For example, divisions of 10.004 and 5.001 m² sum to
    /// 15.005, which is then passed to PyText.Round with 2 digits (volume uses 3).
    /// </summary>
    public Dictionary<string, object?> ToDictionary()
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["division_count"] = Divisions.Count,
            ["total_area_m2"] = Veltavex.Shared.Core.PyText.Round(Divisions.Sum(d => d.TotalAreaM2), 2),
            ["total_volume_m3"] = Veltavex.Shared.Core.PyText.Round(Divisions.Sum(d => d.TotalVolumeM3), 3),
            ["divisions"] = Divisions.Select(d => (object?)d.ToDictionary()).ToList(),
            ["dominant_division"] = DominantDivision,
            ["total_room_material_tags"] = TotalRoomMaterialTags,
            ["total_unique_materials"] = TotalUniqueMaterials,
        };
    }
}

/// <summary>
/// Each fragment defaults to an empty string, so an unset part contributes no markup.
/// </summary>
public sealed class RoomMaterialCommandDeckFragments {
    public string HeroMetaHtml { get; set; } = string.Empty;
    public string BodyHtml { get; set; } = string.Empty;
    public string JsHtml { get; set; } = string.Empty;
}

public sealed class RoomMaterialWriteDryRunItem {
    public string RoomId { get; set; } = string.Empty;
    public string RoomNumber { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
    public string LevelName { get; set; } = string.Empty;
    public string CurrentValue { get; set; } = string.Empty;
    public string ProposedValue { get; set; } = string.Empty;
    /// <summary>
    /// Every new item starts with the action "update" unless the caller sets another.
    /// </summary>
    public string Action { get; set; } = "update";
}

/// <summary>
/// The counters are separate properties and are not derived from Items here.
/// </summary>
public sealed class RoomMaterialWriteDryRunSummary {
    public int TotalRooms { get; set; }
    public int WillWrite { get; set; }
    public int WillLeaveUnchanged { get; set; }
    public int MissingOrReadOnly { get; set; }
    /// <summary>
    /// Defaults to the "Comments" parameter when no target is given.
    /// </summary>
    public string TargetParameter { get; set; } = "Comments";
    public List<RoomMaterialWriteDryRunItem> Items { get; set; } = new();
}

}
