namespace Veltavex.Tools.RoomTo3D
{
    /// <summary>
    /// Deriving from OperationCanceledException means handlers that catch ordinary cancellation
    /// also catch this exception.
    /// </summary>
    public sealed class RoomShapeCancelled : System.OperationCanceledException
    {
        public RoomShapeCancelled(string message = "Room shape creation cancelled") : base(message) { }
    }
}
