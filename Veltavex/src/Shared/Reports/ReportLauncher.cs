using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Veltavex.Shared.Core;

namespace Veltavex.Shared.Reports
{
    /// <summary>
    /// Report launch request handed to the registered host report opener.
    /// Host-native objects travel in the optional properties.
    /// </summary>
    public sealed class ReportLaunchRequest
    {
        public string HtmlText { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string OutputPath { get; set; } = string.Empty;
        public bool OpenBrowser { get; set; } = true;

        /// <summary>Host-native Document, when available.</summary>
        public object? Doc { get; set; }
        /// <summary>Host-native UIDocument, when available.</summary>
        public object? UiDoc { get; set; }
        /// <summary>Host-native custom event handler, when available.</summary>
        public object? CustomHandler { get; set; }
        /// <summary>Host-native classic window, when available.</summary>
        public object? ClassicWin { get; set; }
        public string? ScriptPath { get; set; }

        public Dictionary<string, object?> ToDictionary()
        {
            return new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["html_text"] = HtmlText,
                ["title"] = Title,
                ["output_path"] = OutputPath,
                ["open_browser"] = OpenBrowser,
                ["doc"] = Doc,
                ["uidoc"] = UiDoc,
                ["custom_handler"] = CustomHandler,
                ["classic_win"] = ClassicWin,
                ["script_path"] = ScriptPath
            };
        }
    }

    /// <summary>
    /// Host-shared report launching. A registered host opener receives the
    /// report as a <see cref="ReportLaunchRequest"/>. When no opener is
    /// registered, or the opener fails, the saved file is opened in the
    /// system browser.
    /// </summary>
    public static class ReportLauncher
    {
        /// <summary>
        /// Holds one opener at a time; each RegisterReportOpener overload replaces whatever was
        /// registered before.
        /// </summary>
        private static Func<ReportLaunchRequest, object?>? _reportOpener;

        /// <summary>
        /// Saves the HTML through <see cref="HtmlReportBuilder"/> under the file name
        /// part of <c>filename</c> and opens it.
        /// </summary>
        public static string OpenHtmlContent(string filename, string html)
        {
            // Only the file name part of filename is passed, so any directory in it is dropped.
            return HtmlReportBuilder.SaveAndOpenHtmlReport(
                html,
                Path.GetFileName(filename),
                null,
                true,
                null,
                null,
                null,
                null,
                null
            );
        }

        /// <summary>Register the host's report opener function.</summary>
        public static void RegisterReportOpener(Func<ReportLaunchRequest, object?> openerFn)
        {
            _reportOpener = openerFn;
        }

        /// <summary>Register the host's report opener as an Action. The opener
        /// result is always null. Passing null unregisters the opener.</summary>
        public static void RegisterReportOpener(Action<ReportLaunchRequest> openerAction)
        {
            if (openerAction == null) { _reportOpener = null; return; }
            // Wraps the Action so every opener is stored under one Func shape; the host's result
            // is always null.
            _reportOpener = req => { openerAction(req); return null; };
        }

        /// <summary>
        /// Dictionary-friendly overload for hosts whose opener takes the request as
        /// keyed values (see <see cref="ReportLaunchRequest.ToDictionary"/>).
        /// Passing null unregisters the opener.
        /// </summary>
        public static void RegisterReportOpener(Func<IDictionary<string, object?>, object?> dictOpener)
        {
            if (dictOpener == null) { _reportOpener = null; return; }
            // The dictionary is built per call, so the host receives a fresh ordinal-keyed map for
            // each launch.
            _reportOpener = req => dictOpener(req.ToDictionary());
        }

        /// <summary>Return the current registered report opener (if any).</summary>
        public static Func<ReportLaunchRequest, object?>? GetReportOpener()
        {
            return _reportOpener;
        }

        /// <summary>
        /// Hands the report to the registered host opener, or opens the saved
        /// file in the system browser.
        /// </summary>
        /// <param name="htmlText">Raw HTML source, or the path of a saved report
        /// when called with this argument only.</param>
        /// <param name="title">Preferred title for the document.</param>
        /// <param name="outputPath">Path of the saved report file.</param>
        /// <param name="doc">Host Document (optional).</param>
        /// <param name="uidoc">Host UIDocument (optional).</param>
        /// <param name="customHandler">Host custom event handler (optional).</param>
        /// <param name="classicWin">Host classic window (optional).</param>
        /// <param name="scriptPath">Script file path (optional).</param>
        /// <param name="fallbackWebbrowser">If true, open <paramref name="outputPath"/> in
        /// the system browser when no opener is registered or the opener fails.</param>
        /// <returns>The registered opener's return value; otherwise null.</returns>
        public static object? OpenSavedHtmlReport(
            string htmlText,
            string? title = null,
            string? outputPath = null,
            object? doc = null,
            object? uidoc = null,
            object? customHandler = null,
            object? classicWin = null,
            string? scriptPath = null,
            bool fallbackWebbrowser = true)
        {
            // One-argument call shape: OpenSavedHtmlReport(outputPath).
            if (outputPath == null && title == null
                && !string.IsNullOrEmpty(htmlText)
                && !htmlText.TrimStart().StartsWith("<", StringComparison.Ordinal)
                && File.Exists(htmlText))
            {
                // The path-only call shape is recognised when title and outputPath are null, the
                // text does not start with '<' and names an existing file; its contents become the
                // HTML.
                outputPath = htmlText;
                // An unreadable file still leaves outputPath set, so the browser branch can try to
                // open it.
                try { htmlText = File.ReadAllText(outputPath); }
                catch { htmlText = string.Empty; }
            }

            // Read once into a local so a concurrent unregister cannot null the delegate between
            // the check and the call.
            var opener = _reportOpener;
            if (opener is not null)
            {
                try
                {
                    // Null arguments become empty strings because the request's text properties
                    // are non-null.
                    var req = new ReportLaunchRequest
                    {
                        HtmlText = htmlText ?? string.Empty,
                        Title = title ?? string.Empty,
                        OutputPath = outputPath ?? string.Empty,
                        OpenBrowser = true,
                        Doc = doc,
                        UiDoc = uidoc,
                        CustomHandler = customHandler,
                        ClassicWin = classicWin,
                        ScriptPath = scriptPath
                    };
                    // Any result, including null, is returned as-is; the browser branch runs only
                    // when the opener throws.
                    return opener(req);
                }
                catch
                {
                    // Fall through to the system-browser branch.
                }
            }

            // An empty outputPath means there is no file to open, so nothing happens and null is
            // returned.
            if (fallbackWebbrowser && !string.IsNullOrEmpty(outputPath))
            {
                try
                {
                    // A null or empty URI from the conversion skips Process.Start rather than
                    // throwing.
                    string? uri = TurkishText.PathToFileUri(outputPath);
                    if (!string.IsNullOrEmpty(uri))
                        Process.Start(new ProcessStartInfo(uri)
                        {
                            UseShellExecute = true,
                        });
                }
                catch { /* no host found, rely on caller */ }
            }

            // Null is returned both when the browser was started and when nothing could be opened.
            return null;
        }
    }
}
