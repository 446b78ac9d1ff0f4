// Stand-in for Revit's API (Autodesk.Revit.UI.Result, IExternalCommand, IExternalApplication, IExternalCommandAvailability, ExternalCommandData): the entry points of an add-in.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public enum Result
{
    Failed = -1,
    Succeeded = 0,
    Cancelled = 1,
}

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

public interface IExternalCommandAvailability
{
    bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
}

/// <summary>
/// Only Application is carried; Revit's ExternalCommandData also gives the active View and
/// JournalData.
/// </summary>
public class ExternalCommandData : APIObject
{
    public ExternalCommandData(UIApplication application) { Application = application; }

    public UIApplication Application { get; }
}
