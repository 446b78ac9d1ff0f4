/*
 * Describes an MCP server entry: installed and enabled flags (both false by default), config path,
 * server name and URL with defaults, and a list of discovered paths.
 */
using System.Collections.Generic;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.AiQcChecker;

public sealed class McpStatusReport
{
    public bool Installed { get; set; }
    public string ConfigPath { get; set; } = string.Empty;
    public string ServerName { get; set; } = "pyrevit";
    public string ServerUrl { get; set; } = "http://localhost:48884/mcp/";
    public bool Enabled { get; set; }
    public List<string> DiscoveredPaths { get; set; } = new();
}
