/*
 * Carries the outcome of the logo pipeline as a mutable data object, with counts, ids, names and
 * elapsed time all filled in by the caller.
 */
using System.Collections.Generic;

namespace Veltavex.Tools.LogoToVector;

/// <summary>
/// Компактный ответ логотипного пайплайна.
/// </summary>
public sealed class LogoApplyResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string OutputMode { get; set; } = "";
    public string TargetDocTitle { get; set; } = "";
    public string TargetViewName { get; set; } = "";
    public string FamilyName { get; set; } = "";
    public string SavedRfaPath { get; set; } = "";
    public string TitleBlockName { get; set; } = "";
    /// <summary>
    /// Unlike the other strings, this one starts as "keep" rather than empty.
    /// </summary>
    public string OriginalImageDisposition { get; set; } = "keep";
    public bool ReloadedTitleBlock { get; set; }
    public int CreatedRegionCount { get; set; }
    public int CreatedTypeCount { get; set; }
    public int SkippedRegionCount { get; set; }
    public long GroupId { get; set; }
    public long FamilyInstanceId { get; set; }
    public long ElapsedMs { get; set; }
    /// <summary>
    /// Starts as an empty list, so warnings can be added without a null check.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
}
