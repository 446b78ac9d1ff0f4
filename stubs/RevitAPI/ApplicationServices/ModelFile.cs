// Stand-in for Revit's API: reads and writes the JSON model files the stand-in opens in place of .rvt files.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices;

public static class ModelFile
{
    public static Document Load(Application application, string path) =>
        throw new Autodesk.Revit.Exceptions.InvalidOperationException("Model file reading is not written yet: " + path);
}
