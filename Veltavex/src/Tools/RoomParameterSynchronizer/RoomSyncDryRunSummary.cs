/*
 * Holds the counts a room parameter synchronization dry run reports, each set once through init,
 * plus the per-item results.
 */
using System.Collections.Generic;

namespace Veltavex.Tools.RoomParameterSynchronizer
{
    public sealed class RoomSyncDryRunSummary
    {
        public int TargetRoomCount { get; init; }
        public int SelectedParameterCount { get; init; }
        public int RoomsWithChanges { get; init; }
        public int PlannedParameterWrites { get; init; }
        public int UnchangedValues { get; init; }
        public int UnsetSourceSkips { get; init; }
        /// <summary>
        /// Defaults to an empty array, so it is non-null when left unset.
        /// </summary>
        public IReadOnlyList<RoomSyncDryRunItem> Items { get; init; } = System.Array.Empty<RoomSyncDryRunItem>();
    }
}
