/*
 * Tests the installer's Program methods against a throwaway profile folder. Install writes one
 * manifest per Revit year pointing at an extracted payload folder, and uninstall removes them.
 * Reinstall keeps a fallback folder that the current manifest still uses, and extraction refuses
 * zip entries that would land outside the target folder. XDG_CONFIG_HOME is process-wide, so every
 * class in the shared collection runs one at a time.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Veltavex.Installer;

namespace Veltavex.Tests;

/// <summary>
/// DisableParallelization stops this collection from running alongside other collections. The
/// classes in it already run one after another.
/// </summary>
[CollectionDefinition("Roaming profile", DisableParallelization = true)]
public class RoamingProfileCollection { }

// The installer writes under ApplicationData, which here follows XDG_CONFIG_HOME: each test points it at a temp folder.
[Collection("Roaming profile")]
public class InstallerTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the old value is saved before it is
    /// overwritten. Dispose restores it; if the variable was unset, setting null removes it again.
    /// </summary>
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
        string[] years = { "2024", "2025", "2026" };
        // PerformInstall returns how many years it installed, 3 here, and reports no side-by-side
        // install on a clean profile.
        Assert.Equal(3, Program.PerformInstall(years, out bool sideBySide));
        Assert.False(sideBySide);
        foreach (string year in years)
        {
            var manifest = XDocument.Load(Path.Combine(YearDir(year), "VeltavexStudio.addin"));
            string assembly = (string)manifest.Descendants("Assembly").Single();
            string folder = Path.Combine(YearDir(year), "VeltavexStudio");
            Assert.Equal(Path.Combine(folder, "Veltavex.Revit.dll"), assembly);
            Assert.Equal("Veltavex.Revit.App", (string)manifest.Descendants("FullClassName").Single());
            Assert.True(File.Exists(assembly));
            Assert.True(File.Exists(Path.Combine(folder, "WebView2Loader.dll")));
            Assert.True(File.Exists(Path.Combine(folder, "MiniExcel.dll")));
            // 2024 (Revit on .NET Framework 4.8) gets Payload.net48.zip, which has no deps.json; the others get Payload.net8.zip.
            Assert.Equal(year != "2024", File.Exists(Path.Combine(folder, "Veltavex.Revit.deps.json")));
        }

        // The VeltavexStudio* pattern matches the manifest, the payload folder and any suffixed
        // fallback folder.
        Program.PerformUninstall(out bool hadLockedFiles);
        Assert.False(hadLockedFiles);
        foreach (string year in years)
            Assert.Empty(Directory.GetFileSystemEntries(YearDir(year), "VeltavexStudio*"));
    }

    [Fact]
    public void Reinstall_keeps_the_fallback_folder_the_current_manifest_points_at()
    {
        Program.PerformInstall(new[] { "2025" }, out _);
        string manifest = Path.Combine(YearDir("2025"), "VeltavexStudio.addin");
        string fallback = Path.Combine(YearDir("2025"), "VeltavexStudio_20240101_000000");
        Directory.CreateDirectory(fallback);
        File.WriteAllText(Path.Combine(fallback, "Veltavex.Revit.dll"), "loaded by Revit");
        // Points the manifest's Assembly path into the fallback folder, as if that were the copy
        // Revit had loaded.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace(Path.Combine(YearDir("2025"), "VeltavexStudio", "Veltavex.Revit.dll"), Path.Combine(fallback, "Veltavex.Revit.dll")));

        Program.PerformInstall(new[] { "2025" }, out _);

        // The second install must not delete the folder the existing manifest points at.
        Assert.True(File.Exists(Path.Combine(fallback, "Veltavex.Revit.dll")));
    }

    /// <summary>
    /// The second entry names a sibling folder whose name begins with the target folder's name. A
    /// check that only compared path prefixes would let it through.
    /// </summary>
    [Theory]
    [InlineData("../outside.dll")]
    [InlineData("../VeltavexStudio_x/Veltavex.Revit.dll")]
    public void A_payload_entry_that_would_land_outside_the_target_folder_is_refused(string entryName)
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (Stream entry = archive.CreateEntry(entryName).Open())
            entry.WriteByte(1);
        // Disposing the archive writes the finished zip into the stream, which leaveOpen keeps
        // usable. Rewinding lets extraction read it from the start.
        zip.Position = 0;
        string target = Path.Combine(_profile, "VeltavexStudio");

        Assert.Throws<InvalidDataException>(() => Program.ExtractPayloadToFolder("net8", false, target, zip));
        // Nothing may be written at the entry's resolved location either.
        Assert.False(File.Exists(Path.GetFullPath(Path.Combine(target, entryName))));
    }
}
