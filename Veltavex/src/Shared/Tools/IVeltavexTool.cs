/*
 * Contract for a tool, keyed by ToolId, that starts from a launch context in studio or classic
 * mode.
 */
namespace Veltavex.Shared.Tools
{
    public interface IVeltavexTool
    {
        string ToolId { get; }
        void LaunchStudio(ToolLaunchContext context);
        void LaunchClassic(ToolLaunchContext context);
    }
}
