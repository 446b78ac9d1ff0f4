using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Shared.Tools;

namespace Veltavex.Tests;

// stubs/RevitHost/samples/walls.json opened in the stand-in: a 8 x 5 m box of 3 m high walls W-01..W-04 with
// a partition W-05 at x = 4 m, a 900 x 2100 door in W-05, a 1200 x 1500 window in W-01 and a duct
// silencer crossing W-05; the Level 1 plan is active.
internal sealed class WallSampleModel
{
    public const double Mm = 1.0 / 304.8;
    public Document Doc = null!;
    public ToolLaunchContext Context = null!;

    public static WallSampleModel Open(string sample = "walls.json")
    {
        var app = new Application();
        var m = new WallSampleModel { Doc = ModelFile.Read(app, File.ReadAllText(Sample(sample))) };
        var uiDoc = new UIDocument(m.Doc) { ActiveView = m.Doc.ActiveView };
        m.Context = new ToolLaunchContext(new UIApplication(app) { ActiveUIDocument = uiDoc });
        return m;
    }

    public List<Wall> Walls => new FilteredElementCollector(Doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
    public Wall Wall(string mark) => Walls.Single(w => Mark(w) == mark);
    public FamilyInstance Hosted(string mark) =>
        new FilteredElementCollector(Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Single(f => (f.Host as Wall) is Wall w && Mark(w) == mark);
    public static string Mark(Element e) => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty;

    private static string Sample(string sample, [CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "RevitHost", "samples", sample);
}
