using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Veltavex.Shared.Core;
using Veltavex.Shared.Tools;
using Veltavex.UI;

namespace Veltavex.Shared.Studio
{
    /// <summary>
    /// The studio window: a tool page in WebView2 over a status bar. It only hosts; what the page
    /// posts goes to StudioWebMessageRouter, which runs the handler and answers the page.
    /// </summary>
    public sealed class StudioWebViewWindow : Window
    {
        private readonly WebView2Bridge _bridge = new WebView2Bridge();
        private readonly StudioWebMessageRouter _router;
        private readonly string _pageKey;
        private bool _cancelled;

        private StudioWebViewWindow(ToolLaunchContext ctx, IStudioToolHandler handler, string title, string pageKey)
        {
            Handler = handler;
            _pageKey = pageKey;
            Title = title;
            Width = 1280;
            Height = 860;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _router = new StudioWebMessageRouter(ctx, handler, ExecuteScript, UpdateStudioHtml, () => OpenClassic?.Invoke());
            StatusBar = new StudioStatusBar(Ui.VeltavexTheme.IsHostDarkTheme(), ThemeShell.GetUiLanguage());
            StatusBar.CancelRequested += (_, _) => _cancelled = true;
            if (ctx.MainWindowHandle != IntPtr.Zero) new WindowInteropHelper(this).Owner = ctx.MainWindowHandle;
            Closed += (_, _) => _bridge.Dispose();
        }

        public IStudioToolHandler Handler { get; }

        public StudioStatusBar StatusBar { get; }

        /// <summary>True once the status bar's cancel button was pressed, until ResetOperationCancellation.</summary>
        public bool IsOperationCancelled => _cancelled;

        /// <summary>Runs when the page asks for the classic window (the window closes first).</summary>
        private Action OpenClassic { get; set; }

        public void ResetOperationCancellation() => _cancelled = false;

        /// <summary>
        /// Opens the handler's page. When the studio cannot be opened the fallback (the classic
        /// window) runs at once; with rehostFallback it also runs when WebView2 fails after the
        /// window opened, which then closes.
        /// </summary>
        public static StudioWebViewWindow Launch(ToolLaunchContext ctx, IStudioToolHandler handler, string title = null, string tagline = null, Action fallback = null, bool rehostFallback = false)
        {
            try
            {
                string html = ThemeShell.EnhanceStudioHtmlForWebView(handler.RenderInitialHtml(ctx), handler.ToolId, tagline);
                return Open(ctx, handler, title ?? "Solve Veltavex — " + handler.ToolId, handler.ToolId, html, fallback, rehostFallback);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Studio could not open: " + ex.Message);
                fallback?.Invoke();
                return null;
            }
        }

        /// <summary>Opens a ready page; with a backend its posts are routed to that handler.</summary>
        public static StudioWebViewWindow LaunchHtml(ToolLaunchContext ctx, string html, string title, string studioId = null, IStudioToolHandler backend = null)
            => Open(ctx, backend, title, studioId ?? backend?.ToolId ?? "studio", ThemeShell.EnhanceStudioHtmlForWebView(html, studioId ?? backend?.ToolId), null, false);

        private static StudioWebViewWindow Open(ToolLaunchContext ctx, IStudioToolHandler handler, string title, string pageKey, string html, Action fallback, bool rehostFallback)
        {
            var window = new StudioWebViewWindow(ctx, handler, title, pageKey);
            if (!window._bridge.TryCreateControl(out string reason)) throw new InvalidOperationException(reason);
            window.OpenClassic = () => { window.Close(); fallback?.Invoke(); };
            if (rehostFallback)
                window._bridge.InitializationFailed += _ => window.Dispatcher.BeginInvoke(window.OpenClassic);
            window._bridge.MessageReceived += message => window.Dispatcher.BeginInvoke(new Action(() => window._router.HandleWebMessage(message)));
            // Studio links navigate to veltavex:// or revit://; they are routed, not followed.
            window._bridge.Control.NavigationStarting += (_, e) =>
            {
                if (StudioRouter.ParseVeltavexUri(e.Uri) == null) return;
                e.Cancel = true;
                window._router.HandleWebMessage(e.Uri);
            };
            var dock = new DockPanel();
            DockPanel.SetDock(window.StatusBar, Dock.Bottom);
            dock.Children.Add(window.StatusBar);
            dock.Children.Add(window._bridge.Control);
            window.Content = dock;
            window._bridge.NavigateToHtmlFile(window.WritePage(html));
            window.Show();
            return window;
        }

        /// <summary>The page is written to a file and loaded from there (NavigateToString is size-limited).</summary>
        private string WritePage(string html)
        {
            string path = UserConfig.UserFile("studio", string.Concat(_pageKey.Split(Path.GetInvalidFileNameChars())) + ".html");
            UserConfig.AtomicWrite(path, html);
            return path;
        }

        public void ExecuteScript(string js)
            => Dispatcher.BeginInvoke(new Action(() => _bridge.ExecuteScript(js)));

        /// <summary>Replaces the page, keeping the search, scroll and filter state the page stores.</summary>
        public void UpdateStudioHtml(string html, IDictionary<string, object> uiState = null)
        {
            string path = WritePage(ThemeShell.EnhanceStudioHtmlForWebView(html, _pageKey));
            ExecuteScript(StudioRouter.BuildWebViewReloadWithStateScript(new Uri(path).AbsoluteUri + "?t=" + DateTime.Now.Ticks, uiState));
        }

        public void UpdateProgress(int current, int total, string phase)
        {
            Dispatcher.BeginInvoke(new Action(() => StatusBar.UpdateProgress(current, total, phase)));
            ExecuteScript("if(window.__veltavexUpdateProgress)window.__veltavexUpdateProgress(" + current + "," + total + "," + Json.Dumps(phase ?? string.Empty) + ",'running');");
        }
    }
}
