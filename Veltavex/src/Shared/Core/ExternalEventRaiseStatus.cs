/*
 * Lists four outcomes that a request to raise an external event can report.
 */
namespace Veltavex.Shared.Core;

public enum ExternalEventRaiseStatus
{
    Accepted,
    Unavailable,
    Denied,
    TimedOut
}
