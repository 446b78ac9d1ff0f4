// Example host standing in for Revit: opens a JSON model into the Revit stand-in, makes the UIApplication,
// runs one command against it while pumping external events, and can save the changed model.
//
//   RevitHost <command> [args...] [--model model.json] [--out folder] [--save changed.json]
//   commands: info                                      what the model holds
//             studio <tool id> <action>[=json] ...      a tool's studio page, then the page's actions in order
//             guide                                     the master tool guide's standalone HTML
//             click <command class> / hub <tool id> [json]   a ribbon click / a studio hub run (Start.Revit.cs)
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost;

public static class Program
{
    public static int Main(string[] args)
    {
        var rest = new List<string>();
        string model = Path.Combine(AppContext.BaseDirectory, "samples", "basic.json");
        string output = Path.Combine(Directory.GetCurrentDirectory(), "host-out");
        string? save = null;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--model": model = args[++i]; break;
                case "--out": output = args[++i]; break;
                case "--save": save = args[++i]; break;
                default: rest.Add(args[i]); break;
            }
        }
        if (rest.Count == 0)
        {
            Console.Error.WriteLine("usage: RevitHost <info|studio|guide|click|hub> [args...] [--model model.json] [--out folder] [--save changed.json]");
            return 2;
        }

        var session = new Session(model, output);
        int code = rest[0] switch
        {
            "info" => session.Info(),
            "studio" => session.Studio(rest.Skip(1).ToList()),
            "guide" => session.Guide(),
            "click" => session.Click(rest.Skip(1).ToList()),
            "hub" => session.Hub(rest.Skip(1).ToList()),
            _ => Unknown(rest[0]),
        };
        if (save is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(save))!);
            ModelFile.Save(session.Document, save, session.UiDoc.Selection.GetElementIds());
            Console.WriteLine("saved " + Path.GetFullPath(save));
        }
        return code;
    }

    private static int Unknown(string command)
    {
        Console.Error.WriteLine("unknown command: " + command);
        return 2;
    }
}

// The Revit session: the opened model, its UI application and document, and the loop that runs external events.
public sealed partial class Session
{
    public Session(string modelPath, string outputFolder)
    {
        // Revit's family templates folder: here the host's own (samples/Family Templates).
        Application = new Application { FamilyTemplatePath = Path.Combine(AppContext.BaseDirectory, "samples", "Family Templates") };
        UiApp = new UIApplication(Application);
        UiDoc = UiApp.OpenAndActivateDocument(modelPath);
        UiDoc.Selection.SetElementIds(Document.InitialSelection);
        OutputFolder = outputFolder;
    }

    public Application Application { get; }
    public UIApplication UiApp { get; }
    public UIDocument UiDoc { get; }
    public Document Document => UiDoc.Document;
    public string OutputFolder { get; }

    // Runs raised external events until none has run for a few rounds (work posted from other threads gets its turn).
    public void Pump()
    {
        for (int quiet = 0; quiet < 5;)
        {
            if (UiApp.PumpExternalEvents() > 0) quiet = 0;
            else { quiet++; Thread.Sleep(20); }
        }
    }

    public int Info()
    {
        Console.WriteLine($"{Document.Title} ({Document.PathName})");
        foreach (var group in new FilteredElementCollector(Document).GroupBy(e => e.GetType().Name).OrderBy(g => g.Key))
            Console.WriteLine($"  {group.Key}: {group.Count()}");
        foreach (var room in new FilteredElementCollector(Document).OfCategory(BuiltInCategory.OST_Rooms).Cast<Autodesk.Revit.DB.Architecture.Room>())
            Console.WriteLine($"  room {room.Number} {room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()}: {room.get_Parameter(BuiltInParameter.ROOM_AREA)?.AsValueString()}, bounded by "
                + string.Join(", ", room.GetBoundarySegments(new SpatialElementBoundaryOptions()).SelectMany(l => l).Select(s => Document.GetElement(s.ElementId)?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "-")));
        Console.WriteLine($"  active view: {Document.ActiveView?.Name}; selection: {string.Join(",", UiDoc.Selection.GetElementIds())}");
        return 0;
    }
}
