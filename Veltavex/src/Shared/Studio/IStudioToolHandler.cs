/*
 * Contract for a tool's studio side: it renders starting HTML for a launch context and answers
 * named sub-actions, returning strings.
 */
using System.Collections.Generic;
using Veltavex.Shared.Tools;

namespace Veltavex.Shared.Studio
{
    public interface IStudioToolHandler
    {
       
        string ToolId { get; }
        string RenderInitialHtml(ToolLaunchContext ctx);
        /// <summary>
        /// The payload values are typed only as object, so each handler must cast and check them
        /// itself.
        /// </summary>
        string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, System.Collections.Generic.IDictionary<string, object> payload);
    }
}
