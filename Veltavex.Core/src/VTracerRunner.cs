/*
 * Turns PNG bytes into SVG text by running an external vtracer process in a fresh temp folder.
 * ResolveExePath picks the program and BuildArguments turns VTracerOptions into command-line
 * flags. Run writes input.png, starts the process, polls every 100 ms for exit, cancellation or
 * timeout, and then reads output.svg. The folder is deleted in every case, so the SVG must be read
 * before Run returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Veltavex.Core
{
    /// <summary>
    /// Runs the vtracer program on a PNG and reads back the SVG it writes. The program is the one
    /// the VELTAVEX_VTRACER setting names, else vtracer.exe beside the add-in's own assemblies, else "vtracer" on the PATH.
    /// </summary>
    public static class VTracerRunner
    {
        public const string PathSetting = "VELTAVEX_VTRACER";

        public static string ResolveExePath()
        {
            var configured = Environment.GetEnvironmentVariable(PathSetting);
            // A configured path is used as given, without checking that the file exists.
            if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim();
            var beside = Path.Combine(Path.GetDirectoryName(typeof(VTracerRunner).Assembly.Location) ?? string.Empty, "vtracer.exe");
            // With no vtracer.exe beside the assembly, the bare name is left for the system to
            // find on the PATH.
            return File.Exists(beside) ? beside : "vtracer";
        }

        /// <summary>vtracer's command line: input, output, colour mode, hierarchy, curve mode and the tracing numbers.</summary>
        public static List<string> BuildArguments(string inputPath, string outputPath, VTracerOptions o)
        {
            // Invariant formatting keeps the numbers free of local digit or group characters.
            string F(int v) => v.ToString(CultureInfo.InvariantCulture);
            return new List<string>
            {
                "--input", inputPath, "--output", outputPath,
                "--colormode", string.Equals(o.Clustering, "binary", StringComparison.OrdinalIgnoreCase) ? "bw" : "color",
                "--hierarchical", o.Hierarchical, "--mode", o.Mode,
                "--filter_speckle", F(o.FilterSpeckle), "--color_precision", F(o.ColorPrecision),
                "--gradient_step", F(o.GradientStep), "--path_precision", F(o.PathPrecision),
            };
        }

        public static VTracerRunResult Run(byte[] png, VTracerOptions options, Func<bool>? shouldCancel = null, int timeoutMs = 120000)
        {
            var exe = ResolveExePath();
            // A new GUID folder per run keeps concurrent runs from overwriting each other's files.
            var dir = Path.Combine(Path.GetTempPath(), "veltavex_vtracer_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var input = Path.Combine(dir, "input.png");
            var output = Path.Combine(dir, "output.svg");
            var sw = Stopwatch.StartNew();
            try
            {
                File.WriteAllBytes(input, png);
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true };
                foreach (var a in BuildArguments(input, output, options)) psi.ArgumentList.Add(a);
                // A missing program surfaces as a Win32Exception, which the catch below turns into
                // a failed result.
                using var process = Process.Start(psi) ?? throw new InvalidOperationException("vtracer could not be started: " + exe);
                // Both streams are read asynchronously so a full output pipe cannot stall vtracer;
                // standard output is drained and discarded.
                var stderr = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEndAsync();
                while (!process.WaitForExit(100))
                {
                    // Checked every 100 ms; with the default of 120000 ms, a run still going after
                    // two minutes is killed.
                    if ((shouldCancel != null && shouldCancel()) || sw.ElapsedMilliseconds > timeoutMs)
                    {
                        // Kills the whole process tree; an error from killing, such as the process
                        // having already exited, is ignored.
                        try { process.Kill(true); } catch { }
                        // Asking again separates the two causes: cancellation throws, while a
                        // timeout returns a failed result with exit code -1.
                        if (shouldCancel != null && shouldCancel()) throw new OperationCanceledException();
                        return new VTracerRunResult { StdErr = "vtracer timed out.", ElapsedMs = sw.ElapsedMilliseconds, ExitCode = -1, ExePath = exe };
                    }
                }
                // This untimed wait follows the timed loop so the redirected output reads are
                // complete before stderr.Result is used.
                process.WaitForExit();
                // Success needs both a zero exit code and an output file.
                var ok = process.ExitCode == 0 && File.Exists(output);
                return new VTracerRunResult
                {
                    Success = ok,
                    SvgContent = ok ? File.ReadAllText(output) : string.Empty,
                    StdErr = stderr.Result,
                    ElapsedMs = sw.ElapsedMilliseconds,
                    ExitCode = process.ExitCode,
                    ExePath = exe,
                };
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Only a failure to start the program becomes a result here; other exceptions
                // propagate after the folder cleanup.
                return new VTracerRunResult { StdErr = ex.Message, ElapsedMs = sw.ElapsedMilliseconds, ExitCode = -1, ExePath = exe };
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
