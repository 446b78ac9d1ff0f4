/*
 * Holds one declarative record check: a code, the field names it concerns, a predicate over a
 * record dictionary, a message and a severity, plus an optional Applies filter. All properties are
 * read-only and set once by the constructor; severity defaults to "warning" and Applies to null.
 */
using Veltavex.Shared.Core;

namespace Veltavex.Tools.EnterpriseBimAuditor;

public sealed class EvidenceRule
{
    public string Code { get; }
    public string[] Fields { get; }
    public Func<IDictionary<string, object?>, bool> Predicate { get; }
    public string Message { get; }
    public string Severity { get; }
    public Func<IDictionary<string, object?>, bool>? Applies { get; }

    public EvidenceRule(
        string code,
        string[] fields,
        Func<IDictionary<string, object?>, bool> predicate,
        string message,
        string severity = "warning",
        Func<IDictionary<string, object?>, bool>? applies = null)
    {
        Code = code;
        Fields = fields;
        Predicate = predicate;
        Message = message;
        Severity = severity;
        Applies = applies;
    }
}
