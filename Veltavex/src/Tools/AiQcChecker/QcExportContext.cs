/*
 * Carries one view's name and type, its mapped element ids, annotation evidence with total and
 * truncated counts, and a prompt. The strings and lists start empty rather than null.
 */
using System.Collections.Generic;
using Veltavex.Tools.AiQcChecker;

namespace Veltavex.Tools.AiQcChecker;

public sealed class QcExportContext
{
    public string ViewName { get; set; } = string.Empty;
    public string ViewType { get; set; } = string.Empty;
    public List<long> MappedIds { get; set; } = new();
    public List<AnnotationEvidenceItem> Annotations { get; set; } = new();
    public int AnnotationTotal { get; set; }
    public int AnnotationTruncated { get; set; }
    public string Prompt { get; set; } = string.Empty;
}
