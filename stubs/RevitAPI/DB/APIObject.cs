// Stand-in for Revit's API (Autodesk.Revit.DB.APIObject): base of the API's disposable objects.
namespace Autodesk.Revit.DB;

public class APIObject : IDisposable
{
    public virtual bool IsReadOnly => false;
    public virtual bool IsValidObject => true;
    public virtual void Dispose() { }
}
