namespace Veltavex.Core
{
    /// <summary>
    /// What the studio hub asks of its host (Revit): the model's name and numbers, tool runs and
    /// element selection.
    /// </summary>
    public interface IStudioHost
    {
        string ModelName { get; }
        string RevitVersion { get; }
        bool IsPreview { get; }
        ModelTelemetrySummary ReadTelemetry();
        ToolModelContext ReadModelContext();
        ToolExecutionReport ExecuteTool(string toolId, string argument = null);
        void SelectElement(long elementId);
    }
}
