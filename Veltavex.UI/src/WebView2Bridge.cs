/*
 * Owns one WebView2 control for the hub page. TryCreateControl builds it with a per-user profile
 * folder and starts core initialization without waiting. OnCoreInitialized hooks the page's
 * messages and sets IsReady, and OnNavigationCompleted raises Initialized after the first
 * successful load. Scripts sent before IsReady are dropped, and NavigateToHtmlFile needs a
 * successful TryCreateControl first.
 */
using System;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Veltavex.UI
{
    /// <summary>
    /// Holds the hub's WebView2 control: the page's posted messages come out as JSON text, and
    /// scripts go in once the core is ready.
    /// </summary>
    public sealed class WebView2Bridge : IDisposable
    {
        private WebView2 control;
        /// <summary>
        /// Set by the first successful navigation so Initialized is raised only once.
        /// </summary>
        private bool navigated;

        /// <summary>
        /// Delivers WebMessageAsJson, so a string the page posts arrives as quoted JSON text.
        /// </summary>
        public event Action<string> MessageReceived;
        public event Action<string> InitializationFailed;
        /// <summary>Raised once, when the first page has loaded, so state pushed then reaches it.</summary>
        public event Action Initialized;

        public WebView2 Control => control;
        public bool IsReady { get; private set; }

        public bool TryCreateControl(out string failureReason)
        {
            failureReason = string.Empty;
            try
            {
                control = new WebView2
                {
                    // Revit's own folder is not writable, so the browser profile lives per user.
                    CreationProperties = new CoreWebView2CreationProperties
                    {
                        UserDataFolder = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Veltavex", "WebView2")
                    }
                };
                control.CoreWebView2InitializationCompleted += OnCoreInitialized;
                control.NavigationCompleted += OnNavigationCompleted;
                // Not awaited; an initialization failure arrives through InitializationFailed
                // rather than the catch below.
                _ = control.EnsureCoreWebView2Async();
                return true;
            }
            catch (Exception ex)
            {
                failureReason = ex.Message;
                // Cleared on failure, so Control is null and Dispose has nothing to release.
                control = null;
                return false;
            }
        }

        private void OnCoreInitialized(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                InitializationFailed?.Invoke("WebView2 başlatılamadı: " + e.InitializationException?.Message);
                return;
            }

            // The message handler is attached only after a successful core start, which is also
            // when scripts start being accepted.
            control.CoreWebView2.WebMessageReceived += (_, args) => MessageReceived?.Invoke(args.WebMessageAsJson);
            IsReady = true;
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A failed navigation does not count, so the next successful one still raises
            // Initialized.
            if (navigated || !e.IsSuccess)
            {
                return;
            }

            navigated = true;
            Initialized?.Invoke();
        }

        public void NavigateToHtmlFile(string path)
        {
            // The path must be absolute; a relative path makes the Uri constructor throw.
            control.Source = new Uri(path, UriKind.Absolute);
        }

        public void ExecuteScript(string js)
        {
            if (IsReady)
            {
                // The script runs without waiting, and its result is discarded.
                _ = control.ExecuteScriptAsync(js);
            }
        }

        public void Dispose()
        {
            // Cleared first, so scripts arriving during or after disposal are dropped.
            IsReady = false;
            control?.Dispose();
            control = null;
        }
    }
}
