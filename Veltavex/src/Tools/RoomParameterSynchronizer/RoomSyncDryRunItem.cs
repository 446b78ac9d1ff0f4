namespace Veltavex.Tools.RoomParameterSynchronizer
{
    /// <summary>
    /// One planned parameter write of a dry run: the target and source rooms, the parameter, its
    /// current and proposed values, and whether it would change or is skipped for an unset source.
    /// </summary>
    public sealed class RoomSyncDryRunItem
    {
        public string TargetRoomId { get; init; }
        public string TargetRoomLabel { get; init; }
        public string SourceRoomLabel { get; init; }
        public string ParameterName { get; init; }
        public string CurrentValue { get; init; }
        public string ProposedValue { get; init; }
        public bool WillChange { get; init; }
        public bool UnsetSource { get; init; }
    }
}
