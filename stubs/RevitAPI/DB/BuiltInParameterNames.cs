// Stand-in for Revit's API (Autodesk.Revit.DB.BuiltInParameterNames): the display names the stand-in gives built-in parameters (so LookupParameter finds them by name).
namespace Autodesk.Revit.DB;

internal static class BuiltInParameterNames
{
    private static readonly Dictionary<BuiltInParameter, string> Names = new()
    {
        [BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS] = "Comments",
        [BuiltInParameter.ALL_MODEL_MARK] = "Mark",
        [BuiltInParameter.ALL_MODEL_TYPE_COMMENTS] = "Type Comments",
        [BuiltInParameter.ALL_MODEL_TYPE_MARK] = "Type Mark",
        [BuiltInParameter.ALL_MODEL_TYPE_NAME] = "Type Name",
        [BuiltInParameter.SYMBOL_NAME_PARAM] = "Type Name",
        [BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM] = "Family and Type",
        [BuiltInParameter.ROOM_NAME] = "Name",
        [BuiltInParameter.ROOM_NUMBER] = "Number",
        [BuiltInParameter.ROOM_AREA] = "Area",
        [BuiltInParameter.ROOM_PERIMETER] = "Perimeter",
        [BuiltInParameter.ROOM_VOLUME] = "Volume",
        [BuiltInParameter.ROOM_DEPARTMENT] = "Department",
        [BuiltInParameter.ROOM_LEVEL_ID] = "Level",
        [BuiltInParameter.ROOM_FINISH_FLOOR] = "Floor Finish",
        [BuiltInParameter.ROOM_FINISH_WALL] = "Wall Finish",
        [BuiltInParameter.ROOM_FINISH_CEILING] = "Ceiling Finish",
        [BuiltInParameter.ROOM_FINISH_BASE] = "Base Finish",
        [BuiltInParameter.ROOM_UPPER_OFFSET] = "Limit Offset",
        [BuiltInParameter.ROOM_LOWER_OFFSET] = "Base Offset",
        [BuiltInParameter.SHEET_NUMBER] = "Sheet Number",
        [BuiltInParameter.SHEET_NAME] = "Sheet Name",
        [BuiltInParameter.CURVE_ELEM_LENGTH] = "Length",
        [BuiltInParameter.HOST_AREA_COMPUTED] = "Area",
        [BuiltInParameter.HOST_THICKNESS_PARAM] = "Thickness",
        [BuiltInParameter.WALL_USER_HEIGHT_PARAM] = "Unconnected Height",
        [BuiltInParameter.WALL_BASE_CONSTRAINT] = "Base Constraint",
        [BuiltInParameter.WALL_BASE_OFFSET] = "Base Offset",
        [BuiltInParameter.WALL_TOP_OFFSET] = "Top Offset",
        [BuiltInParameter.WALL_HEIGHT_TYPE] = "Top Constraint",
        [BuiltInParameter.FUNCTION_PARAM] = "Function",
        [BuiltInParameter.FIRE_RATING] = "Fire Rating",
        [BuiltInParameter.KEYNOTE_PARAM] = "Keynote",
        [BuiltInParameter.WINDOW_WIDTH] = "Width",
        [BuiltInParameter.WINDOW_HEIGHT] = "Height",
        [BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM] = "Sill Height",
        [BuiltInParameter.FAMILY_BASE_LEVEL_PARAM] = "Base Level",
        [BuiltInParameter.FAMILY_TOP_LEVEL_PARAM] = "Top Level",
        [BuiltInParameter.VIEW_SCALE] = "View Scale",
        [BuiltInParameter.VIEW_DETAIL_LEVEL] = "Detail Level",
        [BuiltInParameter.VIEW_PHASE] = "Phase",
        [BuiltInParameter.PLAN_VIEW_LEVEL] = "Associated Level",
        [BuiltInParameter.TEXT_SIZE] = "Text Size",
        [BuiltInParameter.TEXT_FONT] = "Text Font",
    };

    /// <summary>
    /// An unlisted parameter gets its enum name in this stub, not the display name Revit shows.
    /// </summary>
    public static string NameOf(BuiltInParameter parameterId) => Names.TryGetValue(parameterId, out string? name) ? name : parameterId.ToString();
}
