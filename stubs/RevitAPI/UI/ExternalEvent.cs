// Stand-in for Revit's API (Autodesk.Revit.UI.ExternalEvent, IExternalEventHandler, ExternalEventRequest): Raise queues the handler; the host's loop (UIApplication.PumpExternalEvents) runs it on the API thread.
namespace Autodesk.Revit.UI;

public enum ExternalEventRequest
{
    Accepted = 0,
    Pending = 1,
    Denied = 2,
    TimedOut = 3,
}

public interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}

public class ExternalEvent : IDisposable
{
    private static readonly object Sync = new();
    private static readonly List<ExternalEvent> Raised = new();
    private readonly IExternalEventHandler handler;
    private bool disposed;

    private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

    public static ExternalEvent Create(IExternalEventHandler handler) =>
        new(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("handler"));

    public ExternalEventRequest Raise()
    {
        lock (Sync)
        {
            if (disposed) return ExternalEventRequest.Denied;
            if (Raised.Contains(this)) return ExternalEventRequest.Pending;
            Raised.Add(this);
            return ExternalEventRequest.Accepted;
        }
    }

    public void Dispose()
    {
        lock (Sync) { disposed = true; Raised.Remove(this); }
    }

    // Runs each raised event once, in the order raised (events raised meanwhile wait for the next pump).
    internal static int RunPending(UIApplication app)
    {
        List<ExternalEvent> due;
        lock (Sync) { due = Raised.ToList(); Raised.Clear(); }
        foreach (ExternalEvent e in due) e.handler.Execute(app);
        return due.Count;
    }
}
