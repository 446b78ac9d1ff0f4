using System.IO.Compression;
using System.Xml.Linq;
using Veltavex.Installer;

namespace Veltavex.Tests;

[CollectionDefinition("Roaming profile", DisableParallelization = true)]
public class RoamingProfileCollection { }

// The installer writes under ApplicationData, which here follows XDG_CONFIG_HOME: each test points it at a temp folder.
[Collection("Roaming profile")]
public class InstallerTests : IDisposable
{
    private readonly string? _savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _profile = Directory.CreateTempSubdirectory("veltavex-profile").FullName;

    public InstallerTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _profile);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfigHome);
        Directory.Delete(_profile, recursive: true);
    }

    private string YearDir(string year) => Path.Combine(_profile, "Autodesk", "Revit", "Addins", year);

    [Fact]
    public void Install_writes_each_years_manifest_at_the_extracted_addin_and_uninstall_removes_them()
    {
        string[] years = { "2025", "2026" };
        Assert.Equal(2, Program.PerformInstall(years, out bool sideBySide));
        Assert.False(sideBySide);
        foreach (string year in years)
        {
            string assembly = (string)XDocument.Load(Path.Combine(YearDir(year), "VeltavexStudio.addin")).Descendants("Assembly").Single();
            Assert.Equal(Path.Combine(YearDir(year), "VeltavexStudio", "Veltavex.Revit.dll"), assembly);
            Assert.True(File.Exists(assembly));
            Assert.True(File.Exists(Path.Combine(YearDir(year), "VeltavexStudio", "WebView2Loader.dll")));
        }

        Program.PerformUninstall(out bool hadLockedFiles);
        Assert.False(hadLockedFiles);
        foreach (string year in years)
            Assert.Empty(Directory.GetFileSystemEntries(YearDir(year), "VeltavexStudio*"));
    }

    [Fact]
    public void A_year_whose_payload_is_not_embedded_fails_and_the_later_years_are_skipped()
    {
        // Revit 2024 takes Payload.net48.zip, which is not built (see the README).
        Assert.Throws<InvalidDataException>(() => Program.PerformInstall(new[] { "2024", "2025" }, out _));
        Assert.False(File.Exists(Path.Combine(YearDir("2024"), "VeltavexStudio.addin")));
        Assert.False(Directory.Exists(YearDir("2025")));
    }

    [Theory]
    [InlineData("../outside.dll")]
    [InlineData("../VeltavexStudio_x/Veltavex.Revit.dll")]
    public void A_payload_entry_that_would_land_outside_the_target_folder_is_refused(string entryName)
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (Stream entry = archive.CreateEntry(entryName).Open())
            entry.WriteByte(1);
        zip.Position = 0;
        string target = Path.Combine(_profile, "VeltavexStudio");

        Assert.Throws<InvalidDataException>(() => Program.ExtractPayloadToFolder("net8", false, target, zip));
        Assert.False(File.Exists(Path.GetFullPath(Path.Combine(target, entryName))));
    }
}
