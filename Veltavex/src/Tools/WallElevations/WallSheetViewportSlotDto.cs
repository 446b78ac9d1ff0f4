/*
 * Describes one placed viewport: which view it holds, its sheet and grid position, its crop and
 * box sizes, and its centre.
 */
namespace Veltavex.Tools.WallElevations
{
    public sealed class WallSheetViewportSlotDto
    {
        public string SlotKey { get; set; } = "";
        public string ElementIdText { get; set; } = "";
        public string ViewTitle { get; set; } = "";
        public string LevelName { get; set; } = "";
        /// <summary>
        /// Sheet, row and column indexes start at 1 by default.
        /// </summary>
        public int SheetIndex { get; set; } = 1;
        public int RowIndex { get; set; } = 1;
        public int ColumnIndex { get; set; } = 1;
        public bool IsPlanView { get; set; } = false;
        public double CropWidthMm { get; set; }
        public double CropHeightMm { get; set; }
        public double BoxWidthMm { get; set; }
        public double BoxHeightMm { get; set; }
        /// <summary>
        /// The centre is held both in millimetres and in feet, so a change to one pair must be
        /// matched in the other.
        /// </summary>
        public double CenterXMm { get; set; }
        public double CenterYMm { get; set; }
        public double CenterXFt { get; set; }
        public double CenterYFt { get; set; }
        public bool IsCustomPosition { get; set; } = false;
    }
}
