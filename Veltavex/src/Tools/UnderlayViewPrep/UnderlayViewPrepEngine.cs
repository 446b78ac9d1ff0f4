/*
 * Holds two data shapes for the underlay audit: an init-only result describing how a wall's
 * vertical extent relates to a plan view's cut plane and underlay range, and a mutable per-view
 * status row. The status row is filled through setters and then flattened by ToDictionary into
 * snake_case keys. The HTML report reads rows back by those same key names, so renaming a key here
 * changes what the report finds.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.UnderlayViewPrep;

/// <summary>
/// Result of filtering wall bounds vs a plan view underlay.
/// </summary>
public sealed class WallVerticalRelevanceResult
{
    public bool IsActiveStory { get; init; }
    public bool IntersectsCutPlane { get; init; }
    public bool IntersectsPrimaryRange { get; init; }
    public bool IntersectsUnderlay { get; init; }
    public bool IsUnderlayOnly { get; init; }
    /// <summary>
    /// Init-only setters mean these values can be given only in an object initializer, so a result
    /// cannot change after it is built.
    /// </summary>
    public double WallMinMm { get; init; }
    public double WallMaxMm { get; init; }
    public double CutMm { get; init; }
    /// <summary>
    /// Both labels default to outside_view, so a result built without setting them reads as outside
    /// the view.
    /// </summary>
    public string Classification { get; init; } = "outside_view";
    public string ScopeCategory { get; init; } = "outside_view";
}

/// <summary>
/// Per-view status row for the UnderlayViewPrep audit.
/// </summary>
public sealed class PlanUnderlayStatus
{
    public long ViewId { get; set; }
    public string ViewName { get; set; } = string.Empty;
    public string ViewType { get; set; } = "FloorPlan";
    public string LevelName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so when it is left unset ToDictionary emits null rather than 0.
    /// </summary>
    public double? LevelElevationMm { get; set; }

    public bool HasActiveUnderlay { get; set; }
    /// <summary>
    /// The ids stay null by default while the names default to None and Unbounded, so a view with
    /// no underlay bounds still yields readable placeholder names beside null ids.
    /// </summary>
    public long? UnderlayBaseId { get; set; }
    public string UnderlayBaseName { get; set; } = "None";
    public long? UnderlayTopId { get; set; }
    public string UnderlayTopName { get; set; } = "Unbounded";
    public string UnderlayOrientation { get; set; } = "Look down";

    public bool HasViewTemplate { get; set; }
    public long? TemplateId { get; set; }
    public string TemplateName { get; set; } = "None";
    public bool TemplateLocksUnderlay { get; set; }

    public int ActiveStoryWallCount { get; set; }
    public int UnderlayOnlyWallCount { get; set; }
    public string Severity { get; set; } = "ok";
    public string RecommendedAction { get; set; } = "ready";
    /// <summary>
    /// The defaults describe a view that needs no work: severity ok, action ready and a clean
    /// badge.
    /// </summary>
    public string StatusBadge { get; set; } = "Clean (No Underlay)";
    public string Explanation { get; set; } = string.Empty;

    public bool CropBoxEnabled { get; set; }
    public bool CropBoxVisible { get; set; }
    public bool AnnotationCropActive { get; set; }

    public bool IsOnSheet { get; set; }
    public string SheetNumber { get; set; } = string.Empty;

    /// <summary>
    /// Builds a new dictionary on each call from the current property values, with one snake_case
    /// key per property.
    /// </summary>
    public Dictionary<string, object?> ToDictionary()
    {
        // The ordinal comparer makes lookups case-sensitive, so readers must use these exact
        // lowercase keys.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["view_id"] = ViewId,
            ["view_name"] = ViewName,
            ["view_type"] = ViewType,
            ["level_name"] = LevelName,
            ["level_elevation_mm"] = LevelElevationMm,
            ["has_active_underlay"] = HasActiveUnderlay,
            ["underlay_base_id"] = UnderlayBaseId,
            ["underlay_base_name"] = UnderlayBaseName,
            ["underlay_top_id"] = UnderlayTopId,
            ["underlay_top_name"] = UnderlayTopName,
            ["underlay_orientation"] = UnderlayOrientation,
            ["has_view_template"] = HasViewTemplate,
            ["template_id"] = TemplateId,
            ["template_name"] = TemplateName,
            ["template_locks_underlay"] = TemplateLocksUnderlay,
            ["active_story_wall_count"] = ActiveStoryWallCount,
            ["underlay_only_wall_count"] = UnderlayOnlyWallCount,
            ["severity"] = Severity,
            ["recommended_action"] = RecommendedAction,
            ["status_badge"] = StatusBadge,
            ["explanation"] = Explanation,
            ["crop_box_enabled"] = CropBoxEnabled,
            ["crop_box_visible"] = CropBoxVisible,
            ["annotation_crop_active"] = AnnotationCropActive,
            ["is_on_sheet"] = IsOnSheet,
            ["sheet_number"] = SheetNumber
        };
    }
}
