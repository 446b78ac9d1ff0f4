/*
 * Describes one view given to sheet layout, with crop sizes in millimetres and level data for
 * grouping.
 */
namespace Veltavex.Tools.WallElevations
{
    public sealed class WallSheetInputItemDto
    {
        public string ElementIdText { get; set; } = "";
        public string ViewTitle { get; set; } = "";
        public string SlotKey { get; set; } = "";
        public string LevelName { get; set; } = "";
        public double LevelElevationFt { get; set; }
        /// <summary>
        /// When unset, the crop size defaults to 3600 by 3000 mm.
        /// </summary>
        public double CropWidthMm { get; set; } = 3600;
        public double CropHeightMm { get; set; } = 3000;
        public bool IsPlanView { get; set; } = false;
    }
}
