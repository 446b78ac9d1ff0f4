/*
 * Holds a per-slot layout override keyed by SlotKey. Each nullable field left null gives no value
 * for that property.
 */
namespace Veltavex.Tools.WallElevations
{
    public sealed class WallSheetSlotOverrideDto
    {
        public string SlotKey { get; set; } = "";
        public int? SheetIndex { get; set; }
        public double? NormalizedX { get; set; }
        public double? NormalizedY { get; set; }
        public double? CenterXMm { get; set; }
        public double? CenterYMm { get; set; }
    }
}
