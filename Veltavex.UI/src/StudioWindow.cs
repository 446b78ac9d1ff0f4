/*
 * Hosts the tool studio window for a Revit model. It lists the catalog's tools, tracks which view
 * is shown (license, about or a single tool), runs tools through the host and shows their reports,
 * either in a WebView2 page or in a classic WPF grid. State flows to the page through
 * BuildBootState, which takes a snapshot of the view mode, session, telemetry and last report, and
 * PushWebViewState, which passes that snapshot to a script function. The page answers with JSON
 * commands, which OnWebViewMessageReceived dispatches on the window's dispatcher. Tool runs go
 * through ExecuteToolById, which checks tool and module access, reports progress to both the
 * status bar and the page, and may hand the Revit work to ExternalApiRunner. A static part stores
 * per-service secrets in a JSON file whose values are DPAPI-encrypted for the current user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Veltavex.Core;

namespace Veltavex.UI
{
    public partial class StudioWindow : Window
    {
        /// <summary>
        /// Supplies the model name, Revit version, telemetry, model context, tool execution and
        /// element selection. The constructor does not check it for null and most members
        /// dereference it, so a host must be supplied.
        /// </summary>
        private readonly IStudioHost host;
        /// <summary>
        /// Catalog snapshot taken once in the constructor, with both icon data URIs filled in. The
        /// same list feeds the WPF list box, the search filter, the page's boot state and the
        /// case-insensitive id lookups.
        /// </summary>
        private readonly List<StudioToolCard> allTools;
        /// <summary>
        /// Null until a WebView2 control has been created successfully, and set back to null when
        /// the window closes. Senders also check IsReady, because the page cannot take scripts
        /// before the bridge reports that it is initialised.
        /// </summary>
        private WebView2Bridge webViewBridge;
        /// <summary>
        /// True only while the page is on screen. It decides whether the auth button opens the
        /// page's modal or the WPF dialog, and which label the mode toggle shows.
        /// </summary>
        private bool webViewActive;
        /// <summary>
        /// Set by ConfigureMode and by the set_view_mode command. Login and trial handlers also
        /// force "tool" before they auto-run a focused tool.
        /// </summary>
        private string viewMode = "license"; // "license" | "tool" | "about"
        /// <summary>
        /// An empty string means no tool is focused. Otherwise it holds the trimmed id, matched
        /// case-insensitively against the catalog.
        /// </summary>
        private string focusedToolId = "";
        /// <summary>
        /// Changed only by the constructor and SwitchCategory, and read only when the boot state is
        /// built for the page.
        /// </summary>
        private string activeCategory = "all";
        /// <summary>
        /// Replaced only when a host-run tool completes and the window is still open. It drives the
        /// report buttons, the about-view button label and the paths that IsOpenableReportPath
        /// accepts.
        /// </summary>
        private ToolExecutionReport lastReport;
        /// <summary>
        /// Set by the Closed handler. Late dispatcher callbacks and progress pushes check it so
        /// they do not touch a closed window or a disposed bridge.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Kept so RefreshHeaderLabels can restore the studio icon when the view returns to license
        /// after a tool or about icon was shown.
        /// </summary>
        private ImageSource _studioIcon;

        /// <summary>Optional API thread marshalling hook. WPF-only usage runs inline on the UI thread.</summary>
        public Action<Action> ExternalApiRunner { get; set; }

        /// <summary>Optional hook to launch a real native Revit command/tool flow.</summary>
        public Func<string, bool> NativeToolLauncher { get; set; }

        /// <summary>Optional callback to open the generated Master Tool Guide HTML in the user browser.</summary>
        public Action<string> MasterGuideLauncher { get; set; }

        /// <summary>
        /// Encrypts a byte blob with the current user's DPAPI key. DpapiProtect is its only caller,
        /// and the description string passed there is stored inside the cipher blob.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CryptProtectData(
            ref DataBlob pPlainText,
            string szDataDescr,
            IntPtr pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            out DataBlob pCipherText);

        /// <summary>
        /// Decrypts a blob produced by CryptProtectData. DpapiUnprotect passes a zero description
        /// pointer, so the stored description is not returned.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pCipherText,
            IntPtr ppszDataDescr,
            IntPtr pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            out DataBlob pPlainText);

        /// <summary>
        /// Releases the output buffer that DPAPI allocates for its result. Both DPAPI wrappers call
        /// it after copying the bytes into a managed array.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// CRYPTPROTECT_UI_FORBIDDEN: DPAPI fails instead of showing any prompt, so encryption and
        /// decryption never block on a dialog.
        /// </summary>
        private const int CryptprotectUiForbidden = 0x1;

        /// <summary>
        /// Mirrors the Win32 DATA_BLOB layout, a byte count followed by a pointer. The sequential
        /// layout makes the marshalled struct match what crypt32 expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Read-only view of the same list the window uses, so callers see the icon URIs filled in
        /// by the constructor.
        /// </summary>
        public IReadOnlyList<StudioToolCard> Tools => allTools;
        public ToolExecutionReport LastReport => lastReport;

        /// <summary>
        /// The initialToolId parameter also selects the view: blank, "license" or "solve.license"
        /// open the license view, "about" or "solve.about" open the about view, and any other text
        /// is taken as a tool id to focus.
        /// </summary>
        public StudioWindow(IStudioHost host, string initialCategory = null, string initialToolId = null)
        {
            this.host = host;
            // A blank category keeps the default "all".
            if (!string.IsNullOrWhiteSpace(initialCategory))
            {
                activeCategory = initialCategory;
            }
            
            // ToList copies the catalog sequence so the icon assignments below stay on these same
            // card objects for the window's lifetime.
            allTools = StudioCatalog.GetAllTools().ToList();
            foreach (var t in allTools)
            {
                // Light and dark icon URIs are embedded in each card because the cards are
                // serialised whole into the page state.
                t.iconDataUri = BrandAssets.GetToolIconDataUri(t.id);
                t.iconDarkDataUri = BrandAssets.GetToolIconDataUri(t.id, dark: true);
            }

            // Runs before InitializeComponent so viewMode and focusedToolId are already set when
            // the window icon is chosen a few lines below.
            ConfigureMode(initialToolId);
            InitializeComponent();
            HubStatusBar.ApplyTheme(false);
            // BuildBootState later reads PhaseText from the status bar, so it has to be
            // initialised before InitializeWebViewStudio writes the page.
            HubStatusBar.SetIdle("Hazır.");

            // Set rich native Studio window icon (Taskbar, title bar & Alt+Tab)
            var studioIconImg = BrandAssets.CreateStudioIcon(64);
            _studioIcon = studioIconImg;
            // Icon precedence: the about view gets the about icon, a focused tool gets its own
            // icon, and otherwise the studio icon is used. For example, initialToolId
            // "solve.about" picks the about icon because ConfigureMode left focusedToolId empty.
            Icon = viewMode == "about" ? BrandAssets.CreateToolWindowIcon("solve.about", 64) :
                   !string.IsNullOrWhiteSpace(focusedToolId) ? BrandAssets.CreateToolWindowIcon(focusedToolId, 64) :
                   studioIconImg;
            HeaderIcon.Source = studioIconImg;
            OpenHtmlReportBtn.Content = "HTML Raporu Aç";
            OpenCsvReportBtn.Content = "CSV Raporu Aç";

            // Selecting index 0 raises SelectionChanged, which fills the title, description and
            // run-button state for the first card.
            ToolsListBox.ItemsSource = allTools;
            if (allTools.Count > 0)
            {
                ToolsListBox.SelectedIndex = 0;
            }

            // May resize the window for the chosen view and sets the auth button text from the
            // current session.
            RefreshHeaderLabels();
            // Marks the window closed before disposing the bridge, so queued callbacks that check
            // _closed stop before they touch it.
            Closed += (_, _) =>
            {
                _closed = true;
                webViewBridge?.Dispose();
                webViewBridge = null;
            };

            // Called after the status bar and labels are set, because the HTML it writes embeds a
            // boot state built from them.
            InitializeWebViewStudio();

            // A focused tool runs automatically only if it is already authorised. Otherwise the
            // window opens on that tool's view without running it, and the user must sign in
            // first.
            if (!string.IsNullOrWhiteSpace(focusedToolId))
            {
                if (AccessControl.IsToolAuthorized(focusedToolId, out _))
                {
                    // Deferred to Loaded so the tool runs after the window is on screen and the
                    // progress it reports can be seen.
                    Loaded += (_, _) =>
                    {
                        // Exceptions from the automatic run are turned into an error status
                        // instead of escaping the Loaded event.
                        try { ExecuteToolById(focusedToolId); }
                        catch (Exception ex) { SetHubStatus(ex.Message, StudioProgressState.Error); }
                    };
                }
            }
        }

        /// <summary>"license"/"about" görünüm modu normalizasyonu.</summary>
        private static bool TryNormalizeSpecialViewMode(string raw, out string normalizedMode)
        {
            // Null or blank input counts as license. This is why ConfigureMode(null) and
            // SwitchCategory without a tool id fall back to the license view.
            if (string.IsNullOrWhiteSpace(raw) ||
                string.Equals(raw.Trim(), "license", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw.Trim(), "solve.license", StringComparison.OrdinalIgnoreCase))
            {
                normalizedMode = "license";
                return true;
            }

            // Example: " Solve.About " trims and compares case-insensitively to "solve.about", so
            // it yields "about". A value such as "wall.check" matches neither branch and returns
            // false.
            if (string.Equals(raw.Trim(), "about", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw.Trim(), "solve.about", StringComparison.OrdinalIgnoreCase))
            {
                normalizedMode = "about";
                return true;
            }

            // On false the mode is empty, and callers treat the raw value as a tool id.
            normalizedMode = "";
            return false;
        }

        /// <summary>Açılabilir Veltavex HTTPS ana bilgisayarı; aksi halde false.</summary>
        public static bool TryGetAllowedExternalUrl(string rawUrl, out string safeUrl)
        {
            // Set to empty first so every false return leaves the out value empty.
            safeUrl = string.Empty;
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            // Only absolute URIs pass. Relative text or malformed input fails here.
            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
            {
                return false;
            }

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A URL that names a port other than the https default is rejected, while an explicit
            // :443 still counts as the default. URLs with user info are also rejected.
            if (!uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo))
            {
                return false;
            }

            // Any query string or fragment rejects the URL.
            if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            {
                return false;
            }

            // Only a bare host passes. An empty path or "/" is accepted, and any deeper path
            // fails.
            if (!string.IsNullOrEmpty(uri.AbsolutePath) && uri.AbsolutePath != "/")
            {
                return false;
            }

            // The comparison uses the lower-cased host, so upper-case input for an allowed host
            // still passes.
            var hostName = uri.Host.ToLowerInvariant();
            if (hostName != "www.studio-vendor.example" &&
                hostName != "studio-suite.example")
            {
                return false;
            }

            safeUrl = "https://" + hostName;
            return true;
        }

        private void SetHubStatus(string message, StudioProgressState state = StudioProgressState.Idle)
        {
            // Maps each progress state to the matching status bar setter. Idle, and any state not
            // listed, shows the message as idle.
            switch (state)
            {
                case StudioProgressState.Completed:
                    HubStatusBar.SetCompleted(message);
                    break;
                case StudioProgressState.Warning:
                    HubStatusBar.SetWarning(message);
                    break;
                case StudioProgressState.Error:
                    HubStatusBar.SetError(message);
                    break;
                case StudioProgressState.Cancelled:
                    HubStatusBar.SetCancelled(message);
                    break;
                default:
                    HubStatusBar.SetIdle(message);
                    break;
            }
        }

        private void PushHubProgressToWebView(int current, int total, string phase, string state)
        {
            // Progress is dropped silently while the page is not ready or after the window has
            // closed. The status bar shows progress on its own.
            if (_closed || webViewBridge == null || !webViewBridge.IsReady)
            {
                return;
            }

            // The strings are JSON-encoded so quotes or line breaks in a phase message become
            // valid script literals. The total is clamped to at least 1, so the page never
            // receives a zero denominator.
            var safePhase = StudioHtml.SerializeJson(phase ?? string.Empty);
            var safeState = StudioHtml.SerializeJson(state ?? string.Empty);
            // The "&&" guard makes the call a no-op if the page has not defined the function.
            webViewBridge.ExecuteScript(
                $"window.__veltavexUpdateProgress && window.__veltavexUpdateProgress({current}, {Math.Max(1, total)}, {safePhase}, {safeState});");
        }

        private void LaunchMasterGuide()
        {
            // The guide HTML is built first, because a launcher takes the HTML text itself rather
            // than a file path.
            string html = MasterToolGuide.BuildStandaloneHtml(host.ModelName, host.RevitVersion);
            if (MasterGuideLauncher != null)
            {
                MasterGuideLauncher.Invoke(html);
                SetHubStatus("Master Tool Guide açıldı.", StudioProgressState.Completed);
                return;
            }

            // Without a launcher the guide is written to a file and opened through the shell, so
            // the default handler for that file type is used.
            string path = MasterToolGuide.WriteStandaloneHtmlFile(host.ModelName, host.RevitVersion);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            SetHubStatus("Master Tool Guide HTML dosyası açıldı.", StudioProgressState.Completed);
        }

        private void ConfigureMode(string toolId)
        {
            // A special mode clears the focused tool, so header labels and the page stop showing
            // the previous tool.
            if (TryNormalizeSpecialViewMode(toolId, out var mode))
            {
                viewMode = mode;
                focusedToolId = "";
                return;
            }

            // Anything else, including an id missing from the catalog, selects tool view with the
            // trimmed id.
            viewMode = "tool";
            focusedToolId = (toolId ?? "").Trim();
        }

        public void FocusAndRunTool(string toolId)
        {
            // The labels and the page are refreshed before the run, so the view switches even when
            // the tool is not authorised and is then skipped.
            ConfigureMode(toolId);
            RefreshHeaderLabels();
            PushWebViewState();
            
            // An unauthorised tool is skipped without an error. Exceptions from an authorised run
            // propagate to the caller.
            if (!string.IsNullOrWhiteSpace(focusedToolId) && AccessControl.IsToolAuthorized(focusedToolId, out _))
            {
                ExecuteToolById(focusedToolId);
            }
        }

        public void SwitchCategory(string category, string autoRunToolId = null)
        {
            // A blank category keeps the current one.
            if (!string.IsNullOrWhiteSpace(category))
            {
                activeCategory = category;
            }
            // A null autoRunToolId switches to the license view, because
            // TryNormalizeSpecialViewMode treats blank input as license.
            FocusAndRunTool(autoRunToolId);
        }

        private void RefreshHeaderLabels()
        {
            var session = AccessControl.GetSession();
            // Looked up case-insensitively. If the id is not in the catalog, the tool branch is
            // skipped and the license branch's title, icon and size apply even though viewMode
            // stays "tool".
            var focusedTool = allTools.FirstOrDefault(t => string.Equals(t.id, focusedToolId, StringComparison.OrdinalIgnoreCase));

            if (viewMode == "tool" && focusedTool != null)
            {
                Title = $"{focusedTool.title} — {host.ModelName} (Revit {host.RevitVersion})";
                Icon = BrandAssets.CreateToolWindowIcon(focusedTool.id, 64);
                OpenHtmlReportBtn.Content = "HTML Raporu Aç";
                // Tool and about views widen a window narrower than 1000 to 1220 wide. Preview
                // hosts keep their size.
                if (!host.IsPreview && Width < 1000)
                {
                    Width = 1220;
                    Height = 810;
                }
            }
            else if (viewMode == "about")
            {
                Title = $"Solve Veltavex • Uygulama Tanıtımları & Master Tool Guide (Revit {host.RevitVersion})";
                Icon = BrandAssets.CreateToolWindowIcon("solve.about", 64);
                // With no report yet, the same button opens the guide, which matches the fallback
                // in OpenHtmlReport_Click.
                OpenHtmlReportBtn.Content = lastReport == null ? "Master Tool Guide (HTML) Aç" : "HTML Raporu Aç";
                if (!host.IsPreview && Width < 1000)
                {
                    Width = 1220;
                    Height = 820;
                }
            }
            else
            {
                Title = $"Veltavex • Ana Lisans & Hesap Yönetimi (Revit {host.RevitVersion})";
                if (_studioIcon != null)
                {
                    Icon = _studioIcon;
                }
                OpenHtmlReportBtn.Content = "HTML Raporu Aç";
                // The license view shrinks a window wider than 900 down to 760 × 650. Together
                // with the widening rule this lets the window switch sizes when the view changes.
                if (!host.IsPreview && Width > 900)
                {
                    Width = 760;
                    Height = 650;
                }
            }

            // The in-window title label copies Title, so it must be set after the branch above.
            WindowTitleLabel.Text = Title;
            ModelLabel.Text = $"{host.ModelName}  •  Revit {host.RevitVersion}  •  Bağımsız C# BIM & Mevzuat Platformu";
            HubStatusBar.TrailingText = $"Cihaz: {AccessControl.GetMachineCode()}";

            // Label precedence: a full or trial session, then community access, then a
            // module-level denial, then the sign-in prompt. A trial shows its days remaining, and
            // a paid plan shows the plan name.
            if (session.authorized)
            {
                AuthButton.Content = session.isTrial
                    ? $"Deneme ({session.daysRemaining} Gün) • {session.email}"
                    : $"Pro • {session.email} ({session.plan})";
            }
            else if (session.communityAccess)
            {
                AuthButton.Content = $"Ücretsiz (4 Araç) • {session.email}";
            }
            else if (AccessControl.TryGetModuleAccessDenial(AccessControl.CurrentModuleId, out var moduleSession, out var moduleReason))
            {
                AuthButton.Content = $"{moduleSession.email} (Solve Modül Yetkisi Yok)";
                SetHubStatus(moduleReason, StudioProgressState.Warning);
            }
            else
            {
                AuthButton.Content = "Giriş Yap / 14 Gün Ücretsiz Dene";
            }
        }

        private void InitializeWebViewStudio()
        {
            try
            {
                var args = Environment.GetCommandLineArgs();
                // The --smoke flag is matched case-insensitively against any process argument.
                var smokeRun = args.Any(arg => string.Equals(arg, "--smoke", StringComparison.OrdinalIgnoreCase));

                // The HTML file embeds the current boot state, so the page starts with real data
                // before any push. It is written even for a smoke run, before the early return.
                var htmlPath = StudioHtml.WriteStudioHtmlFile(StudioHtml.SerializeJson(BuildBootState()));
                // Smoke runs stop here, without creating a bridge, so the field stays null and no
                // page is loaded.
                if (smokeRun)
                {
                    ModeToggleButton.Content = "WebView2 Studio";
                    return;
                }

                var bridge = new WebView2Bridge();
                bridge.MessageReceived += OnWebViewMessageReceived;
                // Both bridge events are posted to the window's dispatcher before they touch WPF
                // elements.
                bridge.InitializationFailed += reason => Dispatcher.BeginInvoke(() =>
                {
                    SetWebViewMode(false);
                    SetHubStatus(reason, StudioProgressState.Error);
                });
                // The first push happens here because PushWebViewState returns early until the
                // bridge is ready.
                bridge.Initialized += () => Dispatcher.BeginInvoke(() =>
                {
                    PushWebViewState();
                });

                // The bridge is stored before SetWebViewMode(true) because that method requires
                // webViewBridge.Control. On failure the field stays null and the classic grid is
                // shown.
                if (bridge.TryCreateControl(out var failureReason) && bridge.Control != null)
                {
                    webViewBridge = bridge;
                    WebViewHostContainer.Child = bridge.Control;
                    SetWebViewMode(true);
                    bridge.NavigateToHtmlFile(htmlPath);
                }
                else
                {
                    SetWebViewMode(false);
                }
            }
            catch
            {
                SetWebViewMode(false);
            }
        }

        private void SetWebViewMode(bool active)
        {
            // The page mode is active only when it was requested and a control exists, so
            // SetWebViewMode(true) without a bridge still shows the classic grid.
            webViewActive = active && webViewBridge?.Control != null;
            WebViewHostContainer.Visibility = webViewActive ? Visibility.Visible : Visibility.Collapsed;
            ClassicWpfGrid.Visibility = webViewActive ? Visibility.Collapsed : Visibility.Visible;
            // The toggle names the mode it would switch to.
            ModeToggleButton.Content = webViewActive ? "Klasik WPF" : "WebView2 Studio";
        }

        private StudioBootStateDto BuildBootState()
        {
            // Read fresh on every call, so each push reflects sign-in, sign-out or expiry that
            // happened since the last one.
            var session = AccessControl.GetSession();
            // Telemetry and model context are read from the host each time, so every push gives
            // the page current model data.
            return new StudioBootStateDto
            {
                viewMode = viewMode,
                focusedToolId = focusedToolId,
                activeCategory = activeCategory,
                telemetry = host.ReadTelemetry(),
                modelContext = host.ReadModelContext(),
                tools = allTools,
                lastReport = lastReport,
                statusText = string.IsNullOrWhiteSpace(HubStatusBar.PhaseText) ? "Hazır." : HubStatusBar.PhaseText,
                access = new StudioAccessDto
                {
                    identity = AccessControl.GetIdentityLabel(),
                    email = session.email,
                    displayName = session.displayName,
                    company = session.company,
                    plan = session.plan,
                    expiresAt = session.expiresAt,
                    machineCode = AccessControl.GetMachineCode(),
                    authorized = session.authorized,
                    communityAccess = session.communityAccess,
                    isTrial = session.isTrial,
                    daysRemaining = session.authorized ? (session.daysRemaining > 0 ? session.daysRemaining : 14) : session.daysRemaining,
                    allowedModules = session.AllowedModules,
                    freeToolIds = AccessControl.TrialEvergreenToolIds.ToList()
                }
            };
        }

        public void PushWebViewState(string toast = null)
        {
            // A closed window pushes nothing and leaves its labels alone.
            if (_closed) return;
            // Labels are refreshed even when the page is not ready, so classic mode stays current
            // as well.
            RefreshHeaderLabels();
            if (webViewBridge == null || !webViewBridge.IsReady)
            {
                return;
            }

            var stateJson = StudioHtml.SerializeJson(BuildBootState());
            // A missing toast is sent as a JSON null literal instead of an empty string.
            var toastJson = string.IsNullOrWhiteSpace(toast) ? "null" : StudioHtml.SerializeJson(toast);
            // The page function is optional, and the "&&" guard turns the call into a no-op if it
            // is absent.
            webViewBridge.ExecuteScript($"window.onStudioState && window.onStudioState({stateJson}, {toastJson});");
        }

        private void OnWebViewMessageReceived(string raw)
        {
            // Each message is posted to the dispatcher, so its handling runs on the UI thread in
            // arrival order.
            Dispatcher.BeginInvoke(() =>
            {
                // Unparseable messages return null and are ignored. Command names not listed in
                // the switch also fall through without effect.
                var cmd = StudioHtml.DeserializeCommand(raw);
                if (cmd == null)
                {
                    return;
                }

                try
                {
                    switch (cmd.cmd)
                    {
                        case "firebase_login":
                        {
                            // Null credentials become empty strings. A failed sign-in throws into
                            // the catch below.
                            var session = AccessControl.SignInWithFirebase(cmd.email ?? "", cmd.password ?? "");
                            // A session with community access but no full authorisation gets a
                            // warning status. Any other result, including a full authorisation,
                            // takes the second branch.
                            if (!session.authorized && session.communityAccess)
                            {
                                SetHubStatus($"Ücretsiz sürüm oturumu açıldı: {session.email} (4 temel araç süresiz açık; Pro araçlar için lisans gereklidir).", StudioProgressState.Warning);
                                // The focused tool runs after sign-in only when the new session
                                // authorises it.
                                if (!string.IsNullOrWhiteSpace(focusedToolId) && AccessControl.IsToolAuthorized(focusedToolId, out _))
                                {
                                    viewMode = "tool";
                                    ExecuteToolById(focusedToolId);
                                }
                                PushWebViewState($"Ücretsiz sürüm (4 temel araç) aktif: {session.email}. Pro araçlar için lisans gereklidir.");
                            }
                            else
                        {
                            SetHubStatus($"Oturum açıldı: {session.email} ({session.plan})", StudioProgressState.Completed);
                            if (!string.IsNullOrWhiteSpace(focusedToolId) && AccessControl.IsToolAuthorized(focusedToolId, out _))
                            {
                                viewMode = "tool";
                                ExecuteToolById(focusedToolId);
                            }
                            PushWebViewState("✓ Hoş geldiniz, " + session.email + "!");
                        }
                        break;
                        }
                        case "start_trial":
                        {
                            // Both consent flags from the page are passed through unchanged.
                            var session = AccessControl.StartFreeTrial(cmd.email, cmd.password, cmd.displayName, cmd.company, cmd.kvkkConsent, cmd.commercialConsent);
                            SetHubStatus($"14 günlük ücretsiz deneme başlatıldı: {session.email} (deneme sonrası 4 temel araç süresiz ücretsiz)", StudioProgressState.Completed);
                            if (!string.IsNullOrWhiteSpace(focusedToolId) && AccessControl.IsToolAuthorized(focusedToolId, out _))
                            {
                                viewMode = "tool";
                                ExecuteToolById(focusedToolId);
                            }
                            PushWebViewState("✓ 14 Günlük Ücretsiz Deneme (" + session.email + ") başlatıldı! Deneme sonrası 4 temel araç süresiz açık kalır.");
                            break;
                        }
                        case "forgot_password":
                        {
                            // The returned message is shown both as the status and as a toast.
                            var resultMsg = AccessControl.SendPasswordResetEmail(cmd.email);
                            SetHubStatus(resultMsg, StudioProgressState.Completed);
                            PushWebViewState(resultMsg);
                            break;
                        }
                        case "activate_key":
                        {
                            // The focused tool is run here without a pre-check, but
                            // ExecuteToolById checks access itself, so a tool that is still
                            // unauthorised throws into the catch below.
                            AccessControl.SaveAuthorization(cmd.key ?? "");
                            SetHubStatus("Donanım lisans anahtarı doğrulandı ve etkinleştirildi.", StudioProgressState.Completed);
                            if (!string.IsNullOrWhiteSpace(focusedToolId))
                            {
                                viewMode = "tool";
                                ExecuteToolById(focusedToolId);
                            }
                            PushWebViewState("Lisans anahtarınız başarıyla etkinleştirildi.");
                            break;
                        }
                        case "firebase_logout":
                            AccessControl.SignOut();
                            SetHubStatus("Oturum kapatıldı.", StudioProgressState.Idle);
                            PushWebViewState("Oturum kapatıldı.");
                            break;
                        case "refresh_telemetry":
                            // Progress starts at 30. The status update and the push, which
                            // re-reads telemetry through BuildBootState, happen inside the
                            // runner's action, so they run only when the runner executes it.
                            HubStatusBar.BeginOperation("Model istatistikleri güncelleniyor...", 30);
                            RunInRevitContext(() =>
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    // The runner may run the action after the window has closed.
                                    if (_closed) return;
                                    SetHubStatus("Model istatistikleri güncellendi.", StudioProgressState.Completed);
                                    PushWebViewState("Model istatistikleri güncellendi.");
                                });
                            });
                            break;
                        case "run_tool":
                            // The optional argument is forwarded to the host along with the tool
                            // id.
                            if (!string.IsNullOrWhiteSpace(cmd.toolId))
                            {
                                ExecuteToolById(cmd.toolId, cmd.argument);
                            }
                            break;
                        case "select_element":
                            // Only positive ids are sent to the host. The value is copied to a
                            // local before the lambda captures it.
                            if (cmd.elementId > 0)
                            {
                                var id = cmd.elementId;
                                RunInRevitContext(() => host.SelectElement(id));
                            }
                            break;
                        case "open_file":
                            // A path is opened only if it exists and matches the last report or
                            // lies under the reports folder.
                            if (!string.IsNullOrWhiteSpace(cmd.path) && File.Exists(cmd.path) && IsOpenableReportPath(cmd.path))
                            {
                                Process.Start(new ProcessStartInfo(cmd.path) { UseShellExecute = true });
                            }
                            break;
                        case "set_view_mode":
                            // The mode text is taken from viewMode, then argument, then value. An
                            // unrecognised mode falls back to license.
                            var rawViewMode = !string.IsNullOrWhiteSpace(cmd.viewMode) ? cmd.viewMode : (cmd.argument ?? cmd.value ?? "license");
                            if (!TryNormalizeSpecialViewMode(rawViewMode, out var normalizedMode))
                            {
                                normalizedMode = "license";
                            }
                            viewMode = normalizedMode;
                            focusedToolId = "";
                            // Only the labels are refreshed. No state push follows, so the page
                            // keeps its own view.
                            RefreshHeaderLabels();
                            break;
                        case "open_master_guide":
                            LaunchMasterGuide();
                            break;
                        case "open_url":
                            // The URL comes from url, then argument, then value, and only the
                            // rebuilt safeUrl is ever opened.
                            var rawUrl = !string.IsNullOrWhiteSpace(cmd.url) ? cmd.url : (cmd.argument ?? cmd.value);
                            if (!TryGetAllowedExternalUrl(rawUrl, out var safeUrl))
                            {
                                // The catch below turns this into an error status and a warning
                                // toast.
                                throw new ArgumentException("Yalnızca doğrulanmış Veltavex adresleri açılabilir.");
                            }
                            Process.Start(new ProcessStartInfo(safeUrl) { UseShellExecute = true });
                            break;
                        case "submit_support_report":
                        {
                            // The message is taken from message, then argument, then value,
                            // trimmed. Empty text is rejected before any report is sent.
                            var message = (cmd.message ?? cmd.argument ?? cmd.value ?? string.Empty).Trim();
                            if (string.IsNullOrWhiteSpace(message))
                            {
                                throw new ArgumentException("Destek raporu mesajı boş olamaz.");
                            }

                            // A missing severity defaults to "feedback".
                            var severity = string.IsNullOrWhiteSpace(cmd.severity) ? "feedback" : cmd.severity.Trim();
                            // No host snapshot is attached, and the Revit version is passed as
                            // revitReason.
                            var reportId = AccessControl.SubmitErrorReport(
                                message: message,
                                hostSnapshot: null,
                                severity: severity,
                                revitReason: host.RevitVersion,
                                force: false);

                            // The page receives a dedicated result callback with the report id
                            // before the general state push.
                            var supportResultPayload = StudioHtml.SerializeJson(new StudioSupportResultDto
                            {
                                ok = true,
                                reportId = reportId,
                                message = $"Destek bildiriminiz kaydedildi (Kayıt No: {reportId})."
                            });
                            webViewBridge?.ExecuteScript("window.__veltavexOnSupportReportResult && " +
                                                         "window.__veltavexOnSupportReportResult(" + supportResultPayload + ");");
                            SetHubStatus($"Destek bildirimi gönderildi ({reportId}).", StudioProgressState.Completed);
                            PushWebViewState($"✓ Raporunuz iletildi (#{reportId}).");
                            break;
                        }
                        case "open_reports_folder":
                        {
                            // Opens the same Documents subfolder that IsOpenableReportPath
                            // accepts, creating it first if needed. The path is quoted for
                            // explorer because it contains spaces.
                            string defaultFolder = System.IO.Path.Combine(
                                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                                "Veltavex Studio Reports");
                            System.IO.Directory.CreateDirectory(defaultFolder);
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + defaultFolder + "\"") { UseShellExecute = true });
                            break;
                        }
                        case "save_credential":
                        case "delete_credential":
                        case "check_credential":
                        {
                            // All three credential actions share one handler, and the result
                            // reaches the page through a dedicated callback instead of a state
                            // push.
                            var result = HandleCredentialCommand(cmd);
                            var resultPayload = StudioHtml.SerializeJson(result);
                            webViewBridge?.ExecuteScript("window.__veltavexOnCredentialResult && " +
                                                         "window.__veltavexOnCredentialResult(" + resultPayload + ");");
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed support report also sends a result with ok false, so the page's
                    // support form gets a callback on both paths.
                    if (string.Equals(cmd.cmd, "submit_support_report", StringComparison.OrdinalIgnoreCase))
                    {
                        var supportErrorPayload = StudioHtml.SerializeJson(new StudioSupportResultDto
                        {
                            ok = false,
                            reportId = "",
                            message = ex.Message
                        });
                        webViewBridge?.ExecuteScript("window.__veltavexOnSupportReportResult && " +
                                                     "window.__veltavexOnSupportReportResult(" + supportErrorPayload + ");");
                    }
                    // Every command failure ends up as an error status and a warning toast.
                    SetHubStatus(ex.Message, StudioProgressState.Error);
                    PushWebViewState("Uyarı: " + ex.Message);
                }
            });
        }

        public ToolExecutionReport ExecuteToolById(string toolId, string argument = null)
        {
            // Tool-level authorisation is checked first, and its reason becomes the exception
            // message.
            if (!AccessControl.IsToolAuthorized(toolId, out var reason))
            {
                throw new InvalidOperationException(reason);
            }

            // The module check applies only to tools found in the catalog. An unknown id passes on
            // tool authorisation alone.
            var card = allTools.FirstOrDefault(t => string.Equals(t.id, toolId, StringComparison.OrdinalIgnoreCase));
            if (card != null)
            {
                var moduleSession = AccessControl.GetSession();
                if (!moduleSession.HasModuleAccess(card.moduleId))
                {
                    throw new InvalidOperationException($"Hesabınızın '{card.moduleId}' modülü için yetkisi bulunmuyor.");
                }
            }

            // An id missing from the catalog uses the raw id as its title.
            string title = card?.title ?? toolId;
            HubStatusBar.BeginOperation($"{title} çalıştırılıyor...", 10);
            PushHubProgressToWebView(10, 100, $"{title} çalıştırılıyor...", "running");
            // Pumps the UI once so the 10% status is drawn before the work that may block the
            // thread.
            HubStatusBar.PumpUiFrame();

            try
            {
                // When the native launcher accepts the tool, the host is not asked to run it, and
                // lastReport stays unchanged.
                if (NativeToolLauncher != null && NativeToolLauncher(toolId))
                {
                    var launchMessage = $"✓ {title} başlatıldı.";
                    HubStatusBar.SetCompleted(launchMessage);
                    PushHubProgressToWebView(100, 100, launchMessage, "completed");
                    // The window is closed at Background priority so the completed status is drawn
                    // before it goes away.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        if (!_closed)
                        {
                            Close();
                        }
                    }));
                    return new ToolExecutionReport { toolId = toolId, toolTitle = title, summary = "Native Revit tool launch queued." };
                }

                // Assigned inside the runner's action. If the runner defers the action, this is
                // still null when the method returns.
                ToolExecutionReport report = null;
                RunInRevitContext(() =>
                {
                    // Dispatcher.Invoke marshals UI updates to the UI thread whether the runner
                    // runs the action inline or on another thread.
                    Dispatcher.Invoke(() =>
                    {
                        if (!_closed)
                        {
                            HubStatusBar.UpdateProgress(35, 100, "Revit verileri analiz ediliyor...");
                            PushHubProgressToWebView(35, 100, "Revit verileri analiz ediliyor...", "running");
                        }
                    });

                    report = host.ExecuteTool(toolId, argument);
                    
                    Dispatcher.Invoke(() =>
                    {
                        if (!_closed)
                        {
                            HubStatusBar.UpdateProgress(75, 100, "Rapor dosyaları oluşturuluyor...");
                            PushHubProgressToWebView(75, 100, "Rapor dosyaları oluşturuluyor...", "running");
                        }
                    });

                    // The report files are written before the UI update and outside any _closed
                    // check, so they are saved even if the window closed during the run.
                    StudioReportExporter.SaveReportFiles(report, host.ModelName);

                    Dispatcher.Invoke(() =>
                    {
                        if (_closed) return;

                        // lastReport changes only here, after saving, so the HTML and CSV buttons
                        // point at the saved files.
                        lastReport = report;
                        ResultsGrid.ItemsSource = report.rows;
                        SelectedToolTitle.Text = $"{report.toolTitle} ({report.rows.Count} Kayıt)";
                        SelectedToolDesc.Text = $"{report.summary} • PASS: {report.passCount} | WARN: {report.warnCount} | FAIL: {report.failCount}";
                        var completeMessage = $"✓ {report.toolTitle} tamamlandı ({report.rows.Count} satır). Rapor kaydedildi.";
                        HubStatusBar.SetCompleted(completeMessage, report.rows.Count, report.rows.Count);
                        // Completion uses the row counts as both values, clamped to at least 1.
                        // For example, 0 rows gives 1 of 1, which the page shows as complete.
                        PushHubProgressToWebView(
                            Math.Max(1, report.rows.Count),
                            Math.Max(1, report.rows.Count),
                            completeMessage,
                            "completed");
                        PushWebViewState("✓ " + report.toolTitle + " tamamlandı!");
                    });
                });

                // With a deferred runner, report is still null here, so the previous report is
                // returned, or a stub carrying only the tool id.
                return report ?? lastReport ?? new ToolExecutionReport { toolId = toolId };
            }
            catch (Exception ex)
            {
                // The failure is shown at the current percentage and then rethrown, so callers can
                // show their own message.
                HubStatusBar.SetError(ex.Message);
                PushHubProgressToWebView(HubStatusBar.Percent, 100, ex.Message, "error");
                throw;
            }
        }

        private bool IsOpenableReportPath(string path)
        {
            try
            {
                // GetFullPath resolves relative and ".." segments, so a path that climbs out of
                // the reports folder fails the prefix test below.
                var full = Path.GetFullPath(path);
                // The two paths of the last report pass wherever they are stored.
                foreach (var known in new[] { lastReport?.htmlReportPath, lastReport?.csvReportPath })
                {
                    if (!string.IsNullOrWhiteSpace(known) &&
                        string.Equals(Path.GetFullPath(known), full, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                var reportsRoot = Path.GetFullPath(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "Veltavex Studio Reports"));
                // The trailing separator stops a sibling such as "Veltavex Studio Reports2"
                // from passing the prefix test.
                if (!reportsRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    reportsRoot += Path.DirectorySeparatorChar;
                }
                return full.StartsWith(reportsRoot, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private void RunInRevitContext(Action action)
        {
            // A runner can schedule the action for later or run it on another thread. Callers must
            // not assume it has finished when this returns.
            if (ExternalApiRunner != null)
            {
                ExternalApiRunner(action);
                return;
            }

            // Without a runner, the action runs inline on the calling thread.
            action();
        }

        private void ToggleMode_Click(object sender, RoutedEventArgs e)
        {
            // Switching is possible only once a control exists. In smoke or fallback mode the
            // button does nothing.
            if (webViewBridge?.Control != null)
            {
                SetWebViewMode(!webViewActive);
            }
        }

        private void Auth_Click(object sender, RoutedEventArgs e)
        {
            // In page mode the page's own modal handles sign-in, and the WPF dialog is not shown.
            if (webViewActive)
            {
                webViewBridge?.ExecuteScript("window.openAuthModal && window.openAuthModal();");
                return;
            }

            if (ShowWpfAuthDialog())
            {
                // After a successful dialog, the focused tool runs only if the new session
                // authorises it. Errors go to the status bar.
                if (!string.IsNullOrWhiteSpace(focusedToolId) && AccessControl.IsToolAuthorized(focusedToolId, out _))
                {
                    viewMode = "tool";
                    try { ExecuteToolById(focusedToolId); }
                    catch (Exception ex) { SetHubStatus(ex.Message, StudioProgressState.Error); }
                }
            }
        }

        public bool ShowWpfAuthDialog()
        {
            // The current session prefills the email and chooses the explanatory text.
            var session = AccessControl.GetSession();
            // The dialog reuses the window's background, foreground and icon, and is centred on
            // this window.
            var dlg = new Window
            {
                Title = "Veltavex Studio • Giriş ve 14 Günlük Ücretsiz Deneme",
                Width = 540,
                Height = 470,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = Background,
                Foreground = Foreground,
                Icon = Icon
            };

            var root = new StackPanel { Margin = new Thickness(22) };
            root.Children.Add(new TextBlock
            {
                Text = "Kullanıcı Girişi & 14 Günlük Ücretsiz Deneme",
                FontSize = 17,
                FontWeight = FontWeights.Bold
            });

            root.Children.Add(new TextBlock
            {
                Text = $"Cihaz Kodu (HWID): {AccessControl.GetMachineCode()}",
                Margin = new Thickness(0, 4, 0, 12),
                Opacity = 0.75
            });

            // Email input
            root.Children.Add(new TextBlock { Text = "E-posta Adresi:", FontWeight = FontWeights.SemiBold });
            var emailBox = new TextBox { Text = session.email, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 8) };
            root.Children.Add(emailBox);

            // Password input
            root.Children.Add(new TextBlock { Text = "Şifre:", FontWeight = FontWeights.SemiBold });
            // A PasswordBox is used so the typed password is read only through its Password
            // property.
            var passBox = new PasswordBox { Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 8) };
            root.Children.Add(passBox);

            // Consents
            var kvkkCheck = new CheckBox
            {
                IsChecked = true,
                Content = new TextBlock { Text = "6698 sayılı KVKK Aydınlatma Metni ve Açık Rıza onayını kabul ediyorum.", TextWrapping = TextWrapping.Wrap, FontSize = 11.5 },
                Margin = new Thickness(0, 4, 0, 4)
            };
            root.Children.Add(kvkkCheck);

            var etkCheck = new CheckBox
            {
                IsChecked = true,
                Content = new TextBlock { Text = "6563 sayılı ETK kapsamında ürün güncelleme ve kampanya iletilerine izin veriyorum.", TextWrapping = TextWrapping.Wrap, FontSize = 11.5 },
                Margin = new Thickness(0, 2, 0, 10)
            };
            root.Children.Add(etkCheck);

            // Session state label
            var stateLabel = new TextBlock
            {
                Text = session.authorized 
                    ? $"Aktif Oturum: {session.email} ({session.plan})" 
                    : (session.communityAccess 
                        ? $"Ücretsiz Sürüm: {session.email} (Deneme sonrası 4 temel araç süresiz açık • Pro araçlar için lisans gereklidir)." 
                        : "Mevcut hesabınızla giriş yapın veya 14 günlük ücretsiz deneme başlatın."),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 14)
            };
            root.Children.Add(stateLabel);

            // Actions Row
            var actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            // Btn: Start Free Trial
            var trialButton = new Button
            {
                Content = "14 Gün Ücretsiz Dene",
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(0, 0, 8, 0),
                FontWeight = FontWeights.SemiBold
            };
            trialButton.Click += (_, _) =>
            {
                try
                {
                    // A null display name and company are passed, since the dialog does not ask
                    // for them.
                    var trialSession = AccessControl.StartFreeTrial(emailBox.Text, passBox.Password, null, null, kvkkCheck.IsChecked == true, etkCheck.IsChecked == true);
                    PushWebViewState("14 Günlük Deneme Başlatıldı: " + trialSession.email);
                    // Setting DialogResult closes the dialog and makes ShowDialog return true.
                    dlg.DialogResult = true;
                }
                catch (Exception ex)
                {
                    // On failure the dialog stays open with the error text, so the user can
                    // correct the input and retry.
                    stateLabel.Text = ex.Message;
                }
            };
            actions.Children.Add(trialButton);

            // Btn: Login
            var loginButton = new Button
            {
                Content = "Giriş Yap",
                Padding = new Thickness(18, 7, 18, 7),
                FontWeight = FontWeights.Bold
            };
            loginButton.Click += (_, _) =>
            {
                try
                {
                    var loginSession = AccessControl.SignInWithFirebase(emailBox.Text, passBox.Password);
                    PushWebViewState("✓ Hoş geldiniz, " + loginSession.email + "!");
                    dlg.DialogResult = true;
                }
                catch (Exception ex)
                {
                    stateLabel.Text = ex.Message;
                }
            };
            actions.Children.Add(loginButton);

            root.Children.Add(actions);
            dlg.Content = root;
            // Returns true only after a successful button. Closing the dialog any other way
            // returns false.
            return dlg.ShowDialog() == true;
        }

        private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Matching is a case-insensitive substring test on the title, subtitle and category
            // label joined by spaces. For example, "ORAN" matches a subtitle containing "oran".
            var q = (SearchBox.Text ?? "").Trim().ToLowerInvariant();
            // A blank query restores the full list. A filtered result is a new list, so the full
            // list itself is never changed.
            ToolsListBox.ItemsSource = string.IsNullOrWhiteSpace(q)
                ? allTools
                : allTools.Where(t => (t.title + " " + t.subtitle + " " + t.categoryLabel).ToLowerInvariant().Contains(q)).ToList();
        }

        private void ToolsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ToolsListBox.SelectedItem is StudioToolCard t)
            {
                // The badge is shown in parentheses after the title.
                SelectedToolTitle.Text = t.title + " (" + t.badge + ")";
                SelectedToolDesc.Text = t.subtitle;
                // Only cards whose status is "active" can be run from the classic view.
                RunSelectedButton.IsEnabled = t.status == "active";
            }
        }

        private void RunSelected_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var t = ToolsListBox.SelectedItem as StudioToolCard;
            if (t == null)
            {
                return;
            }
            // An unauthorised tool opens the sign-in dialog first. If the dialog is cancelled
            // nothing runs, and after a sign-in ExecuteToolById still rechecks access.
            if (!AccessControl.IsToolAuthorized(t.id, out _)) { if (!ShowWpfAuthDialog()) return; }
            try
            {
                ExecuteToolById(t.id);
            }
            catch (Exception ex)
            {
                SetHubStatus(ex.Message, StudioProgressState.Error);
                // Failures are shown both in the status bar and in a message box.
                System.Windows.MessageBox.Show(this, ex.Message, "Veltavex Studio", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OpenHtmlReport_Click(object sender, RoutedEventArgs e)
        {
            // The last report's HTML is opened only when its file still exists on disk.
            if (!string.IsNullOrWhiteSpace(lastReport?.htmlReportPath) && File.Exists(lastReport.htmlReportPath))
            {
                Process.Start(new ProcessStartInfo(lastReport.htmlReportPath) { UseShellExecute = true });
                return;
            }

            // With no report file in the about view, the button opens the guide, which matches the
            // label RefreshHeaderLabels sets.
            if (string.Equals(viewMode, "about", StringComparison.Ordinal))
            {
                LaunchMasterGuide();
            }
        }

        private void OpenCsvReport_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when there is no report or its CSV file is missing.
            if (!string.IsNullOrWhiteSpace(lastReport?.csvReportPath) && File.Exists(lastReport.csvReportPath))
            {
                Process.Start(new ProcessStartInfo(lastReport.csvReportPath) { UseShellExecute = true });
            }
        }

        /// <summary>Test edilebilir kimlik bilgisi komutu (istenirse UI çağırabilir).</summary>
        public static StudioCredentialResultDto HandleCredentialCommand(StudioWebCommand cmd, string secretsFileOverride = null)
        {
            // The action is lower-cased and the service falls back to key when service is blank.
            // For example, cmd "Check_Credential" with key " Maps " gives action
            // "check_credential" and service "maps".
            var action = (cmd?.cmd ?? string.Empty).Trim().ToLowerInvariant();
            var rawService = (string.IsNullOrWhiteSpace(cmd?.service) ? cmd?.key : cmd?.service) ?? string.Empty;
            var service = rawService.Trim().ToLowerInvariant();
            // All flags start false, so any path that returns early reports failure.
            var res = new StudioCredentialResultDto
            {
                action = action,
                service = service,
                ok = false,
                has_secret = false,
                configured = false,
                masked_preview = string.Empty,
                error = string.Empty
            };

            // Without a service name nothing is read or written.
            if (string.IsNullOrEmpty(service))
            {
                res.error = "missing_service";
                return res;
            }

            try
            {
                if (action == "save_credential")
                {
                    // The secret comes from secret, then value. An empty secret removes the stored
                    // entry instead of saving it.
                    var raw = !string.IsNullOrEmpty(cmd?.secret) ? cmd.secret : (cmd?.value ?? string.Empty);
                    StoreSecretDpapi(service, raw, secretsFileOverride);
                    var normalized = (raw ?? string.Empty).Trim();
                    res.ok = true;
                    // The flags and the preview come from the trimmed value.
                    res.has_secret = normalized.Length > 0;
                    res.configured = res.has_secret;
                    res.masked_preview = MaskSecretPreview(normalized);
                }
                else if (action == "delete_credential")
                {
                    // Deleting writes an empty secret, which removes the entry from the store
                    // file.
                    StoreSecretDpapi(service, string.Empty, secretsFileOverride);
                    res.ok = true;
                    res.has_secret = false;
                    res.configured = false;
                    res.masked_preview = string.Empty;
                }
                else if (action == "check_credential")
                {
                    // The check goes through LoadSecretDpapi, so an environment variable override
                    // also counts as configured.
                    var raw = LoadSecretDpapi(service, secretsFileOverride);
                    var normalized = (raw ?? string.Empty).Trim();
                    res.ok = true;
                    res.has_secret = normalized.Length > 0;
                    res.configured = res.has_secret;
                    res.masked_preview = MaskSecretPreview(normalized);
                }
                else
                {
                    // Any other action leaves ok false.
                    res.error = "unsupported_credential_action";
                }
            }
            catch
            {
                // Every exception collapses into one generic error code, and no exception detail
                // reaches the page.
                res.ok = false;
                res.has_secret = false;
                res.configured = false;
                res.masked_preview = string.Empty;
                res.error = "credential_operation_failed";
            }
            return res;
        }

        private static string GetSecretsFilePath(string overridePath = null)
        {
            // An override path is used as given after its directory is created. Errors while
            // creating the directory are swallowed, so a bad path fails later on read or write.
            if (overridePath != null && !string.IsNullOrWhiteSpace(overridePath))
            {
                var dir = Path.GetDirectoryName(overridePath);
                if (dir != null && !string.IsNullOrWhiteSpace(dir))
                {
                    try { Directory.CreateDirectory(dir); } catch { }
                }
                return overridePath;
            }

            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrEmpty(appData))
            {
                // If the roaming application data folder cannot be resolved, the system temp
                // folder is used instead.
                appData = Path.GetTempPath();
            }
            var folder = Path.Combine(appData, "Veltavex", "settings");
            // Errors while creating the folder are ignored here and surface when the file is
            // written.
            try { Directory.CreateDirectory(folder); } catch { }
            return Path.Combine(folder, "credentials.dpapi.json");
        }

        private static void StoreSecretDpapi(string serviceName, string secretValue, string overridePath = null)
        {
            // The service is normalised the same way as in LoadSecretDpapi, so saved and loaded
            // keys match.
            var service = (serviceName ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(service))
            {
                return;
            }

            var path = GetSecretsFilePath(overridePath);
            // The whole store is read, changed and rewritten, so two concurrent writers can lose
            // one another's change. A file that cannot be read fails the save instead of being
            // replaced with only this entry.
            var store = ReadSecretStore(path);
            if (store == null) throw new IOException("Credential store could not be read.");
            if (string.IsNullOrEmpty(secretValue))
            {
                // An empty value removes the key. Removing a key that is not there is not an
                // error, and the file is still rewritten.
                store.Remove(service);
            }
            else
            {
                // Non-empty text always gives non-empty UTF-8 bytes, so a null here means the
                // DPAPI call failed.
                var protectedBytes = DpapiProtect(Encoding.UTF8.GetBytes(secretValue));
                if (protectedBytes == null)
                {
                    throw new InvalidOperationException("dpapi_protect_failed");
                }
                // Values carry a "dpapi:" prefix followed by Base64 cipher bytes, and the loader
                // requires that prefix.
                store[service] = "dpapi:" + Convert.ToBase64String(protectedBytes);
            }
            WriteSecretStore(path, store);
        }

        private static string LoadSecretDpapi(string serviceName, string overridePath = null)
        {
            // An empty service name returns an empty secret without checking the environment or
            // the file.
            var service = (serviceName ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(service))
            {
                return string.Empty;
            }

            try
            {
                // An environment variable overrides the encrypted file. The name is built from the
                // lower-cased service upper-cased with dashes turned into underscores, so service
                // "map-key" reads VELTAVEX_MAP_KEY_SECRET. Any failure reading it falls
                // through to the file.
                var envValue = Environment.GetEnvironmentVariable("VELTAVEX_" + service.ToUpperInvariant().Replace('-', '_') + "_SECRET");
                if (!string.IsNullOrWhiteSpace(envValue))
                {
                    return envValue.Trim();
                }
            }
            catch { }

            // The file is read again on each lookup, so a change made by another process is seen.
            var path = GetSecretsFilePath(overridePath);
            var store = ReadSecretStore(path);
            // A missing file, an unreadable file and an absent key all read as no secret.
            if (store == null || !store.TryGetValue(service, out var stored) || stored == null)
            {
                return string.Empty;
            }

            // Entries without the prefix read as empty, so plain-text values are never returned.
            if (!stored.StartsWith("dpapi:", StringComparison.Ordinal))
            {
                return string.Empty;
            }

            try
            {
                // Invalid Base64 throws, and the catch below returns an empty string.
                var cipher = Convert.FromBase64String(stored.Substring("dpapi:".Length));
                var unprotected = DpapiUnprotect(cipher);
                // A null from DPAPI, such as for a blob it rejects, reads as no secret.
                return unprotected != null ? Encoding.UTF8.GetString(unprotected) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string MaskSecretPreview(string secret)
        {
            // Empty input gives an empty preview, which the result uses to mean no secret.
            if (string.IsNullOrEmpty(secret))
            {
                return string.Empty;
            }
            // Longer secrets show only their last four characters. For example, "abcdefghij" (10
            // characters) gives six asterisks followed by "ghij".
            if (secret.Length > 6)
            {
                return new string('*', secret.Length - 4) + secret.Substring(secret.Length - 4);
            }
            // Secrets of six characters or fewer reveal nothing and show a fixed four asterisks.
            return "****";
        }

        private static Dictionary<string, string> ReadSecretStore(string path)
        {
            // Keys are compared case-insensitively. A file holding "Maps" and "maps" collapses to
            // one entry, and only one of the two values is kept.
            var store = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A missing or blank file yields an empty store, so the first save creates the
                // file.
                if (!File.Exists(path))
                {
                    return store;
                }
                var rawJson = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(rawJson))
                {
                    return store;
                }
                // A file that is not a flat string-to-string JSON object throws and reads as null,
                // like a file that cannot be read.
                var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(rawJson);
                if (parsed != null)
                {
                    foreach (var kvp in parsed)
                    {
                        // Blank keys are dropped. Null values are kept here and filtered out on
                        // write.
                        if (!string.IsNullOrWhiteSpace(kvp.Key))
                        {
                            store[kvp.Key] = kvp.Value;
                        }
                    }
                }
            }
            catch
            {
                // Null tells a failed read apart from an empty store, and the writer refuses to
                // save over it.
                return null;
            }
            return store;
        }

        private static void WriteSecretStore(string path, Dictionary<string, string> store)
        {
            // Blank keys and null values are skipped, so they never reach the file.
            var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in store)
            {
                if (string.IsNullOrWhiteSpace(kvp.Key) || kvp.Value == null)
                {
                    continue;
                }
                normalized[kvp.Key] = kvp.Value;
            }
            var json = JsonSerializer.Serialize(normalized, new JsonSerializerOptions { WriteIndented = true });
            // The whole file is rewritten as indented JSON in UTF-8 without a byte order mark.
            File.WriteAllText(path, json, new UTF8Encoding(false));
        }

        private static byte[] DpapiProtect(byte[] plainBytes)
        {
            // Empty input returns null, the same as a DPAPI failure.
            if (plainBytes == null || plainBytes.Length == 0)
            {
                return null;
            }
            // The plain bytes are copied into unmanaged memory for the blob, and the finally block
            // below frees that memory on every path.
            var inPtr = Marshal.AllocHGlobal(plainBytes.Length);
            try
            {
                Marshal.Copy(plainBytes, 0, inPtr, plainBytes.Length);
                var inBlob = new DataBlob
                {
                    cbData = plainBytes.Length,
                    pbData = inPtr
                };
                // Called with no extra entropy and no prompt struct, and with UI forbidden. The
                // description string is stored with the cipher.
                if (!CryptProtectData(
                        ref inBlob,
                        "VeltavexCredential",
                        IntPtr.Zero,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        CryptprotectUiForbidden,
                        out var outBlob))
                {
                    // A failed call returns null, and StoreSecretDpapi turns that into an
                    // exception.
                    return null;
                }
                try
                {
                    var outBytes = new byte[outBlob.cbData];
                    // The output is copied into a managed array before the DPAPI buffer is freed.
                    Marshal.Copy(outBlob.pbData, outBytes, 0, outBlob.cbData);
                    return outBytes;
                }
                finally
                {
                    if (outBlob.pbData != IntPtr.Zero)
                    {
                        // The output buffer belongs to DPAPI and is released with LocalFree, not
                        // Marshal.FreeHGlobal.
                        LocalFree(outBlob.pbData);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(inPtr);
            }
        }

        private static byte[] DpapiUnprotect(byte[] cipherBytes)
        {
            // Empty or null cipher returns null, which the loader reads as no secret.
            if (cipherBytes == null || cipherBytes.Length == 0)
            {
                return null;
            }
            // Mirrors DpapiProtect: the cipher is copied into unmanaged memory, and the finally
            // block frees it.
            var inPtr = Marshal.AllocHGlobal(cipherBytes.Length);
            try
            {
                Marshal.Copy(cipherBytes, 0, inPtr, cipherBytes.Length);
                var inBlob = new DataBlob
                {
                    cbData = cipherBytes.Length,
                    pbData = inPtr
                };
                // No description is requested back, and UI is forbidden, so a blob that needs a
                // prompt fails instead.
                if (!CryptUnprotectData(
                        ref inBlob,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        CryptprotectUiForbidden,
                        out var outBlob))
                {
                    // Decryption fails for blobs that DPAPI rejects, such as corrupted data or a
                    // blob protected for another user, and the result is null.
                    return null;
                }
                try
                {
                    var outBytes = new byte[outBlob.cbData];
                    Marshal.Copy(outBlob.pbData, outBytes, 0, outBlob.cbData);
                    return outBytes;
                }
                finally
                {
                    if (outBlob.pbData != IntPtr.Zero)
                    {
                        // The plain-text buffer returned by DPAPI is freed after copying, as on
                        // the encrypt path.
                        LocalFree(outBlob.pbData);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(inPtr);
            }
        }
    }
}
