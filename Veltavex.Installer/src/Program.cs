/*
 * Installs, updates and removes a Revit add-in for the current user by writing a zipped payload
 * and an .addin manifest under the roaming Addins folder for each chosen Revit year. Main chooses
 * between a silent path, driven by /quiet or /qn and optionally /uninstall, and a WPF window whose
 * buttons call the same PerformInstall and PerformUninstall routines. For each year the install
 * first sweeps stale fallback folders, then extracts into the fixed VeltavexStudio folder; if that
 * throws, it extracts into a new timestamped sibling and points the manifest there instead. The
 * manifest is written last, only after the extracted files pass the required-file check. Uninstall
 * deletes the manifests and every matching folder, and reports whether any folder could not be
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Veltavex.Installer;

internal static class Program
{
    private const string ProductName = "Solve Veltavex";
    private const string PublisherName = "Contoso Design Works";
    /// <summary>
    /// Written unchanged into every manifest that BuildManifestXml produces.
    /// </summary>
    private const string AddinId = "B9318E42-67D4-4C9E-A517-9F20D14E8C01";
    // Version is resolved from the executing assembly's InformationalVersion
    // attribute, then its assembly version, and falls back to a hardcoded
    // value only if neither yields a usable version.
    private static readonly string ProductVersion = ResolveProductVersion();
    /// <summary>
    /// Drives the year checkboxes and the quiet install, which takes all of them, and the
    /// uninstall, which sweeps every listed year whatever was installed.
    /// </summary>
    private static readonly string[] SupportedYears = new[] { "2024", "2025", "2026" };
    /// <summary>
    /// Years listed here get the net48 payload and skip the deps.json check, and every other
    /// supported year gets net8. For example, 2024 reads Payload.net48.zip and 2025 reads
    /// Payload.net8.zip.
    /// </summary>
    private static readonly string[] Net48Years = new[] { "2024" };

    [STAThread]
    private static int Main(string[] args)
    {
        // Flags must match a whole argument, ignoring case, so /QUIET counts but /quiet:true does
        // not.
        bool isQuiet = args.Any(a => a.Equals("/quiet", StringComparison.OrdinalIgnoreCase) || a.Equals("/qn", StringComparison.OrdinalIgnoreCase));
        bool isUninstall = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));

        if (isQuiet)
        {
            // With no window, the exit code is the only signal: 0 on success and 1 on any
            // exception, whose message is dropped. A quiet install always targets every supported
            // year.
            try
            {
                if (isUninstall)
                {
                    PerformUninstall(out _);
                }
                else
                {
                    PerformInstall(SupportedYears, out _);
                }
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        // Interactive GUI Mode
        return RunWindow(isUninstall);
    }

    // Apart from Main, so /quiet runs where the WPF assemblies are absent.
    private static int RunWindow(bool isUninstall)
    {
        // Application.Run blocks until the window closes, and the exit code is 0 here whatever the
        // buttons reported.
        var app = new Application();
        var window = BuildInstallerWindow(isUninstall);
        app.Run(window);
        return 0;
    }

    private static Window BuildInstallerWindow(bool startUninstall)
    {
        var window = new Window
        {
            Title = $"Solve Veltavex v{ProductVersion} Kurulum Sihirbazı",
            Width = 580,
            Height = 440,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(12, 16, 26)),
            Foreground = Brushes.White
        };

        var panel = new StackPanel { Margin = new Thickness(28) };

        panel.Children.Add(new TextBlock
        {
            Text = "SOLVE VELTAVEX",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(244, 247, 255))
        });

        panel.Children.Add(new TextBlock
        {
            Text = $"Bağımsız C# Revit Eklentisi • v{ProductVersion} (Revit 2024 / 2025 / 2026)",
            FontSize = 12.5,
            Margin = new Thickness(0, 4, 0, 18),
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184))
        });

        var yearsPanel = new WrapPanel { Margin = new Thickness(0, 4, 0, 16) };
        // Keyed by year so the install handler can turn the checked boxes back into year strings.
        // Every box starts checked.
        var yearChecks = new Dictionary<string, CheckBox>();
        foreach (string year in SupportedYears)
        {
            var check = new CheckBox
            {
                Content = $"Revit {year}",
                IsChecked = true,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 6, 18, 6),
                FontSize = 13.0
            };
            yearChecks[year] = check;
            yearsPanel.Children.Add(check);
        }
        panel.Children.Add(yearsPanel);

        // Sampled once when the window is built, so this note is not refreshed if Revit starts or
        // closes later.
        bool running = IsRevitRunning();
        var statusBox = new TextBlock
        {
            Text = running
                ? "Not: Revit şu anda açık. Kurulum sihirbazı kilitli DLL dosyalarını otomatik aşarak yeni sürümü yan klasöre kuracaktır (etkili olması için kurulumdan sonra Revit'i yeniden başlatın)."
                : "Kuruluma hazır. Hedef: %APPDATA%\\Autodesk\\Revit\\Addins\\2024, 2025 veya 2026",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(running ? Color.FromRgb(251, 191, 36) : Color.FromRgb(165, 180, 252)),
            Margin = new Thickness(0, 8, 0, 22),
            FontSize = 12.5
        };
        panel.Children.Add(statusBox);

        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal };

        var installButton = new Button
        {
            Content = startUninstall ? "Eklentiyi Kaldır" : "Solve Veltavex'yi Kur",
            Padding = new Thickness(20, 10, 20, 10),
            Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 0, 12, 0)
        };

        var uninstallButton = new Button
        {
            Content = "Kaldır (Uninstall)",
            Padding = new Thickness(16, 10, 16, 10),
            Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };

        installButton.Click += (_, _) =>
        {
            // In uninstall mode the primary button replays a click on the uninstall button, so
            // both buttons share one handler and one status display.
            if (startUninstall) { uninstallButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); return; }
            try
            {
                // Only checked years are passed, in SupportedYears order. With none checked the
                // loop does nothing, and the message reports 0 versions.
                int count = PerformInstall(yearChecks.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToArray(), out bool usedSideBySide);
                statusBox.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));
                // Revit is checked again here, so the restart advice appears when a fallback
                // folder was used or when Revit is open at completion.
                statusBox.Text = usedSideBySide || IsRevitRunning()
                    ? $"✓ Kurulum tamamlandı ({count} Revit sürümü). Açık olan Revit oturumu nedeniyle yeni dosyalar kilitlenmeden güncellendi. Yeni 'Solve Veltavex' sekmesini görmek için lütfen açık Revit penceresini kapatıp yeniden başlatın."
                    : $"✓ Kurulum tamamlandı ({count} Revit sürümü). Revit'i başlatarak üst şeritteki 'Solve Veltavex' sekmesinden erişebilirsiniz.";
            }
            catch (Exception ex)
            {
                statusBox.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                statusBox.Text = "Hata: " + ex.Message;
            }
        };

        uninstallButton.Click += (_, _) =>
        {
            try
            {
                // hadLockedFiles is true only when a folder delete threw. The manifests are
                // removed either way, which is why that message speaks only of leftover DLLs.
                PerformUninstall(out bool hadLockedFiles);
                statusBox.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));
                statusBox.Text = hadLockedFiles
                    ? "✓ Eklenti kaydı (.addin) kaldırıldı. Açık olan Revit kapatıldığında kalan DLL dosyaları devre dışı kalacaktır."
                    : "✓ Solve Veltavex tüm Revit sürümlerinden kaldırıldı.";
            }
            catch (Exception ex)
            {
                statusBox.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                statusBox.Text = "Hata: " + ex.Message;
            }
        };

        buttonRow.Children.Add(installButton);
        buttonRow.Children.Add(uninstallButton);
        panel.Children.Add(buttonRow);

        window.Content = panel;
        return window;
    }

    private static bool IsRevitRunning()
    {
        try
        {
            // Matches by process name without the extension. Any failure to enumerate processes
            // counts as not running.
            return Process.GetProcessesByName("Revit").Length > 0;
        }
        catch
        {
            return false;
        }
    }

    internal static int PerformInstall(IEnumerable<string> years, out bool usedSideBySide)
    {
        usedSideBySide = false;
        // Roaming application data, so the add-in is installed for the current user only.
        string addinRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        addinRoot = Path.Combine(addinRoot, "Autodesk", "Revit", "Addins");
        int installedCount = 0;

        foreach (string year in years)
        {
            bool useNet48 = Net48Years.Contains(year);
            string flavor = useNet48 ? "net48" : "net8";

            string yearDir = Path.Combine(addinRoot, year);
            Directory.CreateDirectory(yearDir);

            // Clean up orphaned side-by-side folders left by earlier installs
            // when the in-use assembly could not be overwritten.
            TryCleanupOldFolders(yearDir);

            string toolFolder = Path.Combine(yearDir, "VeltavexStudio");
            string targetAssemblyFolder = toolFolder;

            // A throw from the first extraction, whether from a locked file or anything else,
            // switches to the fallback folder. If the fallback extraction also throws, the
            // exception escapes, and years already processed keep their new manifests.
            try
            {
                ExtractPayloadToFolder(flavor, useNet48, toolFolder);
            }
            catch (Exception)
            {
                // Revit likely has the DLL locked. Install into a timestamped,
                // side-by-side folder so the new build is usable after a
                // Revit restart instead of silently keeping the stale build.
                usedSideBySide = true;
                // A UTC stamp to the second. The folder name it produces matches the
                // VeltavexStudio_* pattern that TryCleanupOldFolders and PerformUninstall sweep.
                string stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                targetAssemblyFolder = Path.Combine(yearDir, $"VeltavexStudio_{stamp}");
                ExtractPayloadToFolder(flavor, useNet48, targetAssemblyFolder);
            }

            string addinFilePath = Path.Combine(yearDir, "VeltavexStudio.addin");
            string assemblyPath = Path.Combine(targetAssemblyFolder, "Veltavex.Revit.dll");
            // Written without a byte order mark, to match the utf-8 header. It runs only after an
            // extraction succeeded, so a year whose extraction failed keeps its previous manifest.
            File.WriteAllText(addinFilePath, BuildManifestXml(assemblyPath), new UTF8Encoding(false));
            installedCount++;
        }

        return installedCount;
    }

    /// <summary>
    /// A caller can pass payload in place of the embedded resource. That stream is then disposed
    /// here as well.
    /// </summary>
    internal static void ExtractPayloadToFolder(string flavor, bool useNet48, string targetFolder, Stream? payload = null)
    {
        Directory.CreateDirectory(targetFolder);
        // The trailing separator makes the StartsWith check reject sibling folders. For example,
        // root "...\VeltavexStudio\" does not match "...\VeltavexStudio_x\a.dll".
        string rootFullPath = Path.GetFullPath(targetFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using Stream payloadStream = payload ?? Assembly.GetExecutingAssembly().GetManifestResourceStream($"Payload.{flavor}.zip")
            ?? throw new InvalidDataException("The selected runtime payload is missing.");
        using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Entry names use forward slashes, so they are converted and then resolved. An entry
            // such as ../x.dll resolves outside the root and is rejected before anything is
            // written for it.
            string fullPath = Path.GetFullPath(Path.Combine(
                rootFullPath,
                entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            if (!fullPath.StartsWith(rootFullPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Payload contains an invalid path.");
            // Zip directory entries have an empty Name because their FullName ends in a slash, so
            // they only create the folder.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(fullPath);
                continue;
            }
            // File.Create truncates an existing file, so extracting over an earlier install
            // overwrites matching files in place. Files not in the archive stay as they are.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            using Stream source = entry.Open();
            using FileStream destination = File.Create(fullPath);
            source.CopyTo(destination);
        }

        // Checked on disk after extraction, so a file left by an earlier install also satisfies
        // the check.
        string[] required = new[]
        {
            "Veltavex.Core.dll",
            "Veltavex.UI.dll",
            "Veltavex.Revit.dll",
            "Microsoft.Web.WebView2.Core.dll",
            "Microsoft.Web.WebView2.Wpf.dll",
            "runtimes/win-x64/native/WebView2Loader.dll"
        };
        foreach (string file in required)
        {
            string path = Path.Combine(rootFullPath, file.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
                throw new InvalidDataException("Incomplete add-in payload: " + file);
        }
        // Only the net8 flavor must carry a deps.json next to the Revit assembly.
        if (!useNet48 && !File.Exists(Path.Combine(rootFullPath, "Veltavex.Revit.deps.json")))
            throw new InvalidDataException("The net8 dependency manifest is missing.");

        // The loader is copied from the runtimes subfolder into the root, replacing any earlier
        // copy.
        File.Copy(Path.Combine(rootFullPath, "runtimes", "win-x64", "native", "WebView2Loader.dll"),
                  Path.Combine(rootFullPath, "WebView2Loader.dll"), overwrite: true);
    }

    /// <summary>
    /// Removes timestamped fallback folders, except the one the current manifest points at,
    /// and any leftover *.old_* files
    /// that a previous update could not delete while they were locked.
    /// Safe to call repeatedly.
    /// </summary>
    private static void TryCleanupOldFolders(string yearDir)
    {
        if (!Directory.Exists(yearDir))
        {
            return;
        }

        try
        {
            // The underscore limits this to timestamped fallbacks, so the primary
            // VeltavexStudio folder is never removed here. The fallback the existing manifest
            // points at (Revit may have loaded it) is kept, matched as BuildManifestXml writes it.
            string addinFilePath = Path.Combine(yearDir, "VeltavexStudio.addin");
            // With no manifest the string is empty, so no fallback is protected and every
            // timestamped folder can be deleted.
            string manifest = File.Exists(addinFilePath) ? File.ReadAllText(addinFilePath) : string.Empty;
            foreach (string dir in Directory.GetDirectories(yearDir, "VeltavexStudio_*"))
            {
                // GetDirectories returns paths that start with yearDir as given, the same prefix
                // PerformInstall used. The path is escaped just as BuildManifestXml escapes it, so
                // an exact substring match can succeed.
                if (manifest.Contains("<Assembly>" + SecurityElement.Escape(Path.Combine(dir, "Veltavex.Revit.dll")) + "</Assembly>")) continue;
                try
                {
                    Directory.Delete(dir, recursive: true);
                }
                catch
                {
                    // Still locked — leave it for a later install.
                }
            }

            string currentDir = Path.Combine(yearDir, "VeltavexStudio");
            if (Directory.Exists(currentDir))
            {
                // These names come from ExtractResource, which renames a locked file to
                // name.old_ticks before rewriting it.
                foreach (string stale in Directory.GetFiles(currentDir, "*.old_*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.Delete(stale);
                    }
                    catch
                    {
                        // Still locked; left for a later install.
                    }
                }
            }
        }
        catch
        {
            // Cleanup is best-effort; a failure here must never block
            // the install itself.
        }
    }

    /// <summary>
    /// Walks every supported year, not only the installed ones, and skips year folders that do not
    /// exist.
    /// </summary>
    internal static void PerformUninstall(out bool hadLockedFiles)
    {
        hadLockedFiles = false;
        string addinRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        addinRoot = Path.Combine(addinRoot, "Autodesk", "Revit", "Addins");
        foreach (string year in SupportedYears)
        {
            string yearDir = Path.Combine(addinRoot, year);
            if (!Directory.Exists(yearDir)) continue;

            string addinFilePath = Path.Combine(yearDir, "VeltavexStudio.addin");
            // This delete sits outside any try, so a failure here ends the uninstall for the
            // remaining years and reaches the caller.
            if (File.Exists(addinFilePath)) File.Delete(addinFilePath);

            // Also remove any side-by-side fallback folders that may have
            // been left behind by earlier installs.
            foreach (string dir in Directory.GetDirectories(yearDir, "VeltavexStudio*"))
            {
                try
                {
                    // The pattern has no underscore, so it also matches the primary VeltavexStudio
                    // folder, which is deleted along with every fallback.
                    Directory.Delete(dir, recursive: true);
                }
                catch
                {
                    // A folder Revit still holds is left in place and only flagged, and the loop
                    // moves on to the next folder.
                    hadLockedFiles = true;
                }
            }
        }
    }

    private static string ResolveProductVersion()
    {
        try
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // Build metadata after a plus sign is dropped, so 2.4.1+abc123 becomes 2.4.1.
                int plus = informational.IndexOf('+');
                string core = plus >= 0 ? informational.Substring(0, plus) : informational;
                core = core.Trim();
                if (core.Length > 0)
                {
                    return core;
                }
            }

            Version? detected = assembly.GetName().Version;
            // A version of 0.0.0.x counts as unset. Build is -1 when only two parts were given, so
            // Math.Max turns 3.1 into 3.1.0.
            if (detected is not null && (detected.Major > 0 || detected.Minor > 0 || detected.Build > 0))
            {
                return $"{detected.Major}.{detected.Minor}.{Math.Max(0, detected.Build)}";
            }
        }
        catch
        {
            // Fall through to the hardcoded version so the UI never breaks.
        }

        return "2.4.1";
    }

    private static string BuildManifestXml(string assemblyPath)
    {
        // Escaping keeps XML-special characters valid. A folder named A&B is written as A&amp;B,
        // the form TryCleanupOldFolders searches for.
        string escapedPath = SecurityElement.Escape(assemblyPath);
        return $@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""no""?>
<RevitAddIns>
  <AddIn Type=""Application"">
    <Name>Solve Veltavex</Name>
    <Assembly>{escapedPath}</Assembly>
    <AddInId>{AddinId}</AddInId>
    <FullClassName>Veltavex.Revit.App</FullClassName>
    <VendorId>IXDATRA</VendorId>
    <VendorDescription>Contoso Design Works</VendorDescription>
  </AddIn>
</RevitAddIns>";
    }

    /// <summary>
    /// Copies one embedded resource to a file, and returns without doing anything when the resource
    /// is absent.
    /// </summary>
    private static void ExtractResource(string logicalName, string destinationPath)
    {
        using Stream? input = Assembly.GetExecutingAssembly().GetManifestResourceStream(logicalName);
        if (input is null) return;

        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

        try
        {
            using FileStream output = File.Create(destinationPath);
            input.CopyTo(output);
        }
        catch (IOException)
        {
            // The destination file is locked; move it aside first and
            // retry.
            string lockedBackup = destinationPath + $".old_{DateTime.UtcNow.Ticks}";
            // The locked file is renamed to a ticks-suffixed .old_ name, which
            // TryCleanupOldFolders later tries to delete.
            File.Move(destinationPath, lockedBackup);

            // Rewinds the resource in case the first attempt had already read part of it before
            // failing.
            input.Position = 0;
            using FileStream retryOutput = File.Create(destinationPath);
            input.CopyTo(retryOutput);
        }
    }
}
