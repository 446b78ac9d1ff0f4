/*
 * Turns AI-proposed dimension groups into Revit dimensions and holds the saved settings for the
 * dimension builder. AiDimensionService.ApplyDimensions picks a style, either the one passed in or
 * the first from LinearDimensionTypes. It then rewrites each group's keys into one form, validates
 * the groups against the view's dimension context, prepares a preview and creates the dimensions.
 * Failures come back as a result dictionary rather than an exception. AutoDimensionConfig supplies
 * the default settings snapshot under a fixed config name, and PresetValues returns the subset of
 * those keys that a preset index overrides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Veltavex.Tools.Annotation
{
    // ------------------------------ AiDimensionService ------------------------------
    /// <summary>
    /// Linear dimension style list and ApplyDimensions that normalizes, validates,
    /// previews and creates AI-proposed dimension groups.
    /// </summary>
    public static class AiDimensionService
    {
        /// <summary>Linear/diagonal DimensionType elements in the document, sorted.</summary>
        public static List<DimensionType> LinearDimensionTypes(Document doc)
        {
            // A null or invalid document gets this empty list back, so callers see no styles
            // rather than an exception.
            var types = new List<DimensionType>();
            if (doc == null || !doc.IsValidObject)
                return types;

            // A failure of the collector itself is swallowed, and any types gathered before the
            // failure are still returned.
            try
            {
                using var collector = new FilteredElementCollector(doc).OfClass(typeof(DimensionType));
                foreach (DimensionType dt in collector.Cast<DimensionType>())
                {
                    // A type that is invalid, or whose StyleType throws, is skipped, so one bad
                    // type does not drop the rest.
                    if (dt == null || !dt.IsValidObject)
                        continue;
                    try
                    {
                        // Only linear and diagonal styles are kept, and every other
                        // DimensionStyleType value is left out.
                        if (dt.StyleType == DimensionStyleType.Linear || dt.StyleType == DimensionStyleType.Diagonal)
                            types.Add(dt);
                    }
                    catch
                    {
                        // ignore individual type errors
                    }
                }
            }
            catch
            {
                // ignore
            }

            // Names are compared case-insensitively, so types named "Style A" and "style a"
            // collapse to the first one found. The survivors are sorted by name, which means
            // FirstOrDefault in ApplyDimensions yields the alphabetically first style.
            return types
                .GroupBy(d => AutoDimensionService.SafeElementName(d), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(d => AutoDimensionService.SafeElementName(d), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Normalizes, validates, previews and creates the proposed dimension groups.</summary>
        public static Dictionary<string, object> ApplyDimensions(
            Document doc,
            View view,
            IReadOnlyList<Dictionary<string, object>> proposedGroups,
            DimensionType? dimType = null,
            double defaultOffsetMm = 600.0)
        {
            // Every exception below is caught and turned into the error dictionary from
            // DimensionErrorResult, including the ArgumentExceptions for empty input or a missing
            // style. Callers therefore read success from the result instead of catching.
            try
            {
                if (proposedGroups == null || proposedGroups.Count == 0)
                    throw new ArgumentException("No valid AI dimension groups to apply.");

                // Without an explicit dimType, the alphabetically first linear or diagonal style
                // is used. If the document has none, the call ends in the error result.
                DimensionType style = dimType ?? LinearDimensionTypes(doc).FirstOrDefault()
                    ?? throw new ArgumentException("Select a linear dimension style.");
                // The context is built once and shared by the validation of every group.
                var context = DimensionReferences.DimensionContext(doc, view, null);

                var normalized = proposedGroups.Select(group =>
                {
                    // Each group's entries are copied into a new dictionary, so the normalization
                    // below never adds or replaces keys in the caller's dictionaries.
                    var copy = new Dictionary<string, object>(group);
                    if (!copy.ContainsKey("elements"))
                    {
                        // When a group has no "elements" key, its ids are taken from GroupIds and
                        // written as invariant-culture strings, so every copy carries an
                        // "elements" entry.
                        copy["elements"] = AiDimensionPreviewService.GroupIds(group)
                            .Select(id => id.ToString(CultureInfo.InvariantCulture))
                            .ToArray();
                    }

                    // The indexer requires a "direction" key. A group without one throws, and the
                    // catch turns the whole call into an error result.
                    string direction = Convert.ToString(copy["direction"], CultureInfo.InvariantCulture) ?? "";
                    // Direction is matched case-insensitively: "HORIZONTAL" becomes "Horizontal"
                    // and "vertical" becomes "Vertical". Any other text is passed through
                    // unchanged.
                    copy["direction"] = direction.Equals("horizontal", StringComparison.OrdinalIgnoreCase)
                        ? "Horizontal"
                        : direction.Equals("vertical", StringComparison.OrdinalIgnoreCase)
                            ? "Vertical"
                            : direction;

                    // An existing "side" wins. Only when it is missing is "position" mapped,
                    // case-sensitively: "top" becomes "above" and "bottom" becomes "below", while
                    // "Top" or "left" are copied as they are.
                    if (!copy.ContainsKey("side") && copy.TryGetValue("position", out object? position))
                    {
                        string pos = Convert.ToString(position, CultureInfo.InvariantCulture) ?? "";
                        copy["side"] = pos == "top" ? "above" : pos == "bottom" ? "below" : pos;
                    }
                    return copy;
                }).ToList();

                // Validate receives the normalized groups wrapped under a "dimension_groups" key,
                // together with the view context.
                var validated = AiDimensionRules.Validate(
                    new Dictionary<string, object> { ["dimension_groups"] = normalized }, context);
                // The offset is converted from millimetres to Revit's internal feet by dividing by
                // 304.8, so the default 600 mm becomes about 1.969 ft.
                var preview = AiDimensionPreviewService.Prepare(doc, view, validated, style, defaultOffsetMm / 304.8);
                var createdIds = AiDimensionPreviewService.Apply(doc, view, preview, null);

                // The result carries the ids Apply created and their count, together with the
                // Skipped list from the preview that Prepare built.
                return new Dictionary<string, object>
                {
                    ["success"] = true,
                    ["created_count"] = createdIds.Count,
                    ["created_ids"] = createdIds,
                    ["skipped"] = preview.Skipped
                };
            }
            catch (Exception ex)
            {
                return Veltavex.Shared.Revit.Transactions.DimensionErrorResult(ex, null);
            }
        }
    }

    // ------------------------------ AutoDimensionConfig ------------------------------
    /// <summary>
    /// Persisted last-settings snapshot for the dimension builder.
    /// </summary>
    public static class AutoDimensionConfig
    {
        /// <summary>
        /// Name that CreateConfigManager passes to the manager together with the defaults.
        /// </summary>
        public const string ConfigName = "auto_dimension_config";

        /// <summary>
        /// Builds a new dictionary with ordinal key matching on each call, so a caller can change
        /// it without affecting later defaults. Indexes are ints and switches are bools, but
        /// distances, spacings and the scan step are strings such as "200" or "6", so readers must
        /// convert per key.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, object> DefaultSettings() =>
            new(StringComparer.Ordinal)
            {
                ["preset_index"]               = 0,
                ["layout_family_index"]        = 0,
                ["overview_scan_step"]         = "1000",
                ["overview_hierarchy_index"]   = 1,
                ["overview_view_name"]         = "",
                ["method_index"]               = 1,
                ["include_detail"]             = true,
                ["include_overall"]            = true,
                ["include_bays"]               = false,
                ["include_facade_overall"]     = false,
                ["include_room_clear"]         = false,
                ["include_interior_chain"]     = false,
                ["include_grids"]              = false,
                ["include_columns"]            = false,
                ["smart_curation"]             = true,
                ["continuous_chains"]          = true,
                ["native_room_dimensions"]     = false,
                ["include_interior_wall_details"] = true,
                ["surface_lane_layout"]        = false,
                ["surface_clearance_paper"]    = "8",
                ["room_lane_paper"]            = "6",
                ["direction_index"]            = 0,
                ["include_doors"]              = false,
                ["include_windows"]            = false,
                ["opening_reference_mode_index"] = 0,
                ["dimension_style_name"]       = "",
                ["offset_mm"]                  = "200",
                ["face_index"]                 = 0,
                ["nearby_distance_mm"]         = "100",
                ["row_spacing_mode_index"]     = 0,
                ["row_spacing_mm"]             = "300",
                ["paper_spacing_mm"]           = "6",
                ["wall_type_filter_enabled"]   = false,
                ["selected_wall_types"]        = new System.Collections.Generic.List<string>()
            };

        /// <summary>
        /// Each call creates a new manager from ConfigName and a fresh copy of the defaults.
        /// </summary>
        public static Veltavex.Shared.Core.UserConfig.ConfigManager CreateConfigManager() =>
            new(ConfigName, DefaultSettings());

        /// <summary>
        /// Each preset sets only the fifteen layout, method and include keys; offsets, style name,
        /// spacing and wall-type filters are never part of one. Preset 0 holds exactly the values
        /// DefaultSettings has for these keys.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, object> PresetValues(int presetIndex)
        {
            switch (presetIndex)
            {
                case 0:
                    return new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["layout_family_index"]        = 0,
                        ["method_index"]               = 1,
                        ["include_detail"]             = true,
                        ["include_overall"]            = true,
                        ["include_bays"]               = false,
                        ["include_facade_overall"]     = false,
                        ["include_room_clear"]         = false,
                        ["include_interior_chain"]     = false,
                        ["include_grids"]              = false,
                        ["include_columns"]            = false,
                        ["smart_curation"]             = true,
                        ["continuous_chains"]          = true,
                        ["native_room_dimensions"]     = false,
                        ["include_interior_wall_details"] = true,
                        ["surface_lane_layout"]        = false
                    };
                // Preset 1 differs from preset 0 by method_index 0 and by turning off
                // include_overall and continuous_chains.
                case 1:
                    return new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["layout_family_index"]        = 0,
                        ["method_index"]               = 0,
                        ["include_detail"]             = true,
                        ["include_overall"]            = false,
                        ["include_bays"]               = false,
                        ["include_facade_overall"]     = false,
                        ["include_room_clear"]         = false,
                        ["include_interior_chain"]     = false,
                        ["include_grids"]              = false,
                        ["include_columns"]            = false,
                        ["smart_curation"]             = true,
                        ["continuous_chains"]          = false,
                        ["native_room_dimensions"]     = false,
                        ["include_interior_wall_details"] = true,
                        ["surface_lane_layout"]        = false
                    };
                // Preset 2 drops the detail and interior wall detail chains from preset 0 and adds
                // the facade overall.
                case 2:
                    return new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["layout_family_index"]        = 0,
                        ["method_index"]               = 1,
                        ["include_detail"]             = false,
                        ["include_overall"]            = true,
                        ["include_bays"]               = false,
                        ["include_facade_overall"]     = true,
                        ["include_room_clear"]         = false,
                        ["include_interior_chain"]     = false,
                        ["include_grids"]              = false,
                        ["include_columns"]            = false,
                        ["smart_curation"]             = true,
                        ["continuous_chains"]          = true,
                        ["native_room_dimensions"]     = false,
                        ["include_interior_wall_details"] = false,
                        ["surface_lane_layout"]        = false
                    };
                // Preset 4 turns on bays, facade overall, grids, columns, native room dimensions
                // and surface lanes, and turns off interior wall details.
                case 4:
                    return new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["layout_family_index"]        = 0,
                        ["method_index"]               = 1,
                        ["include_detail"]             = true,
                        ["include_overall"]            = true,
                        ["include_bays"]               = true,
                        ["include_facade_overall"]     = true,
                        ["include_room_clear"]         = false,
                        ["include_interior_chain"]     = false,
                        ["include_grids"]              = true,
                        ["include_columns"]            = true,
                        ["smart_curation"]             = true,
                        ["continuous_chains"]          = true,
                        ["native_room_dimensions"]     = true,
                        ["include_interior_wall_details"] = false,
                        ["surface_lane_layout"]        = true
                    };
                // Preset 5 is the only preset with layout_family_index 1, and the only one that
                // adds the interior chain.
                case 5:
                    return new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["layout_family_index"]        = 1,
                        ["method_index"]               = 1,
                        ["include_detail"]             = true,
                        ["include_overall"]            = true,
                        ["include_bays"]               = false,
                        ["include_facade_overall"]     = true,
                        ["include_room_clear"]         = false,
                        ["include_interior_chain"]     = true,
                        ["include_grids"]              = true,
                        ["include_columns"]            = false,
                        ["smart_curation"]             = true,
                        ["continuous_chains"]          = true,
                        ["native_room_dimensions"]     = false,
                        ["include_interior_wall_details"] = false,
                        ["surface_lane_layout"]        = true
                    };
                // Indexes without a case, 3 among them, and any negative value get an empty
                // dictionary, so no keys are supplied.
                default:
                    return new System.Collections.Generic.Dictionary<string, object>();
            }
        }
    }
}
