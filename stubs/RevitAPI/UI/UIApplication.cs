// Stand-in for Revit's API (Autodesk.Revit.UI.UIApplication, UIDocument, UIView): the UI session holding the active document, its view and selection; the thread that made it is the API thread.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public class UIApplication : APIObject
{
    private readonly int apiThreadId = Environment.CurrentManagedThreadId;
    private EventHandler<IdlingEventArgs>? idling;

    public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }

    public Autodesk.Revit.ApplicationServices.Application Application { get; }
    public UIDocument? ActiveUIDocument { get; set; }
    public IntPtr MainWindowHandle => IntPtr.Zero;

    // Handlers may only be added or removed on the API thread, as in Revit outside an API context.
    public event EventHandler<IdlingEventArgs> Idling
    {
        add { RequireApiThread(); idling += value; }
        remove { RequireApiThread(); idling -= value; }
    }

    internal bool OnApiThread => Environment.CurrentManagedThreadId == apiThreadId;

    private void RequireApiThread()
    {
        if (!OnApiThread) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Attempting to handle an event outside a valid Revit API context.");
    }

    // Stand-in host loop: runs the external events raised so far, then raises Idling once. Returns how many events ran.
    public int PumpExternalEvents()
    {
        RequireApiThread();
        int ran = ExternalEvent.RunPending(this);
        idling?.Invoke(this, new IdlingEventArgs());
        return ran;
    }

    public UIDocument OpenAndActivateDocument(string fileName)
    {
        Document document = Application.OpenDocumentFile(fileName);
        ActiveUIDocument = new UIDocument(document) { Application = this };
        return ActiveUIDocument;
    }
}

public class UIDocument : APIObject
{
    public UIDocument(Document document)
    {
        Document = document;
        Selection = new Autodesk.Revit.UI.Selection.Selection(document);
    }

    public Document Document { get; }
    public Autodesk.Revit.UI.Selection.Selection Selection { get; }
    public UIApplication Application { get; init; }

    public View? ActiveView
    {
        get => Document.ActiveView;
        set => Document.ActiveView = value;
    }

    // Shows elements: nothing to zoom to here.
    public void ShowElements(ElementId elementId) { }
    public void ShowElements(ICollection<ElementId> elementIds) { }
    public void ShowElements(Element element) { }
    public void RequestViewChange(View view) => ActiveView = view;
    public void RefreshActiveView() { }

    public IList<UIView> GetOpenUIViews() => ActiveView is null ? new List<UIView>() : new List<UIView> { new UIView(ActiveView) };
}

public class UIView : APIObject
{
    private readonly View view;

    internal UIView(View view) { this.view = view; }

    public ElementId ViewId => view.Id;
    public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { }
}
