/*
 * Holds settings whose properties can be set only in an object initializer; any property left
 * unset keeps the default shown.
 */
using System.Collections.Generic;

namespace Veltavex.Tools.RoomTo3D;

public sealed class RoomTo3DDeckState
{
    public bool IsMass { get; init; }
    public string Lang { get; init; } = "tr";
    /// <summary>
    /// This is the only property typed as nullable, and it has no default, so it is null unless
    /// set.
    /// </summary>
    public Dictionary<string, object>? UiState { get; init; }
    public IList<string> Levels { get; init; } = new List<string>();
    public IList<string> SelectedLevels { get; init; } = new List<string>();
    /// <summary>
    /// Each template is a string-to-string dictionary, and the list starts empty rather than null.
    /// </summary>
    public IList<Dictionary<string, string>> RftTemplates { get; init; } = new List<Dictionary<string, string>>();
    public string InitialRftPath { get; init; } = string.Empty;
    public string DefaultGenericRftPath { get; init; } = string.Empty;
    public string DefaultMassRftPath { get; init; } = string.Empty;
    public string Prefix { get; init; } = "RoomShape_";
    public string CreationMode { get; init; } = "family";
    public string HeightMode { get; init; } = "fixed";
    /// <summary>
    /// Preview rows store object values, so readers must cast each field.
    /// </summary>
    public IList<Dictionary<string, object>> PreviewRecords { get; init; } = new List<Dictionary<string, object>>();
    public string DryRunSummaryHtml { get; init; } = string.Empty;
}
