/*
 * Simulates a ribbon click on the model health command with a recording tool registered under
 * solve.health. The test checks that the click launches nothing and that Execute fails with the
 * WPF load error in its message. The earlier registration is restored in finally.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Veltavex.Revit;
using Veltavex.Shared.Tools;

namespace Veltavex.Tests;

// A ribbon click as Revit makes it (ExternalCommandData, then Execute), with the licence stand-in refusing.
public class StartRibbonTests : IClassFixture<CoreLicenseServerFixture>
{
    public StartRibbonTests(CoreLicenseServerFixture server) { }

    private sealed class RecordingTool : IVeltavexTool
    {
        public List<string> Launches { get; } = new();
        public string ToolId => "solve.health";
        public void LaunchStudio(ToolLaunchContext context) => Launches.Add("studio");
        public void LaunchClassic(ToolLaunchContext context) => Launches.Add("classic");
    }

    [Fact]
    public void Unlicensed_tool_click_goes_to_the_studio_hub_and_never_launches_the_tool()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("veltavex-click").FullName, "model.json");
        File.WriteAllText(path, """{ "title": "Click Test", "levels": [ { "id": "L0", "name": "00", "elevation": 0 } ] }""");
        var uiApp = new UIApplication(new Application());
        uiApp.OpenAndActivateDocument(path);

        ToolRegistry.GetRegisteredToolIds();
        var registered = ToolRegistry.GetTool("solve.health");
        var recording = new RecordingTool();
        ToolRegistry.Register(recording, "solve.health");
        try
        {
            string message = string.Empty;
            // Execute returns a Result and writes its error into message, which is passed by ref.
            Result result = new ModelHealthCommand().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());

            Assert.Empty(recording.Launches);
            // The launch went on to the hub window, whose WPF assembly does not load on this machine.
            Assert.Equal(Result.Failed, result);
            Assert.Contains("'PresentationFramework", message);
        }
        finally
        {
            // When no tool was registered before, the recording tool stays registered.
            if (registered is not null) ToolRegistry.Register(registered, "solve.health");
        }
    }
}
