using System;

namespace Veltavex.Shared.Tools
{
    /// <summary>
    /// Tags a class with a tool identifier. A null identifier is stored as an empty string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class VeltavexToolAttribute : Attribute
    {
        public string ToolId { get; }

        public VeltavexToolAttribute(string toolId)
        {
            // A null id is stored as an empty string, so ToolId is never null.
            ToolId = toolId ?? string.Empty;
        }
    }
}
