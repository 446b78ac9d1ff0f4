// The host's "guide" command: the master tool guide's standalone HTML (the page the About view opens), written to --out.
using System.Text;

namespace RevitHost;

public sealed partial class Session
{
    public int Guide()
    {
        Directory.CreateDirectory(OutputFolder);
        string path = Path.Combine(OutputFolder, "Veltavex_Master_Tool_Guide.html");
        File.WriteAllText(path, Veltavex.UI.MasterToolGuide.BuildStandaloneHtml(Document.Title, Application.VersionNumber), new UTF8Encoding(false));
        Console.WriteLine($"master tool guide: {Veltavex.UI.MasterToolGuide.GetAllTools().Count} tools -> {path}");
        return 0;
    }
}
