/*
 * Shows a small topmost WPF window with a phase label, a progress bar, a counter and an optional
 * cancel button, and keeps it responsive while the caller's loop runs on the UI thread. The
 * constructor builds and shows the window. It tries to make the given handle or the process main
 * window its owner, and attaches to the status bar of the last visible themed window if one
 * exists. Callers then call UpdateProgress repeatedly, poll Cancelled between items, and finish
 * with Dispose or Close. The constructor and each drawn update pump the dispatcher through
 * DoEvents so rendering and clicks are handled without leaving the loop.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Veltavex.UI;

namespace Veltavex.Shared.Ui
{
    /// <summary>
    /// Shared lightweight progress/cancel window for long-running Revit tools.
    /// Renders as its own WPF window while the tool's C# loop runs synchronously.
    /// </summary>
    public sealed class ProgressDialog : IDisposable
    {
        /// <summary>
        /// These are assigned only inside the constructor's try block, so if construction throws
        /// they can stay null, which is why later members null-check them.
        /// </summary>
        private readonly Window _window;
        private readonly ProgressBar _progressBar;
        private readonly TextBlock _phaseText;
        private readonly TextBlock _counterText;
        private readonly Button? _cancelButton;
        private readonly StudioStatusBar? _parentStatusBar;
        /// <summary>
        /// Set once by Dispose and also read by the Closing handler, so the window closing during
        /// Dispose is not taken as a user cancel.
        /// </summary>
        private bool _disposed;

        public string Title { get; set; }
        public bool Cancellable { get; }
        /// <summary>
        /// Throttle for redraws, at least 1. With Step 5, UpdateProgress draws for counts 0, 1, 5,
        /// 10 and so on, plus the count equal to Total, and skips the rest.
        /// </summary>
        public int Step { get; }
        public bool Cancelled { get; private set; }
        public int Current { get; private set; }
        public int Total { get; private set; }
        /// <summary>
        /// Same value as Cancelled, exposed under a lower-case name.
        /// </summary>
        public bool cancelled => Cancelled;

        public ProgressDialog(
            string title = "Veltavex",
            bool cancellable = true,
            int step = 1,
            nint? ownerHandle = null)
        {
            // A null, empty or whitespace title falls back to the default.
            Title       = string.IsNullOrWhiteSpace(title) ? "Veltavex" : title;
            Cancellable = cancellable;
            Step        = Math.Max(1, step);

            try
            {
                _window = new Window
                {
                    Title                 = Title,
                    Width                 = 460,
                    Height                = cancellable ? 190 : 150,
                    MinWidth              = 400,
                    MinHeight             = 140,
                    ResizeMode            = System.Windows.ResizeMode.NoResize,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                    ShowInTaskbar         = false,
                    Topmost               = true,
                };

                // An explicit handle wins; otherwise the process main window handle is used, and
                // zero means no owner.
                var useOwner = ownerHandle ?? TryGetMainWindowHandle();
                if (useOwner != IntPtr.Zero)
                {
                    // With an owner the dialog centres on that window; if setting the owner
                    // throws, the dialog keeps its screen-centred start position.
                    try
                    {
                        var interop = new WindowInteropHelper(_window);
                        interop.Owner = useOwner;
                        _window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                    catch
                    {
                    }
                }

                var root = new StackPanel
                {
                    Orientation       = System.Windows.Controls.Orientation.Vertical,
                    VerticalAlignment = VerticalAlignment.Center,
                };

                _phaseText = new TextBlock
                {
                    Text          = Title,
                    FontSize      = 13,
                    FontWeight    = System.Windows.FontWeights.SemiBold,
                    TextTrimming  = TextTrimming.CharacterEllipsis,
                    Margin        = new Thickness(0, 0, 0, 8),
                };
                root.Children.Add(_phaseText);

                _progressBar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 100,
                    Value   = 0,
                    Height  = 18,
                    Margin  = new Thickness(0, 0, 0, 8),
                };
                root.Children.Add(_progressBar);

                var footerGrid = new Grid();
                footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

                _counterText = new TextBlock
                {
                    Text               = "0 / 0",
                    FontSize           = 11.5,
                    VerticalAlignment  = VerticalAlignment.Center,
                    Foreground         = new System.Windows.Media.SolidColorBrush(
                                            System.Windows.Media.Color.FromRgb(0x64, 0x74, 0x8B)),
                };
                Grid.SetColumn(_counterText, 0);
                footerGrid.Children.Add(_counterText);

                if (cancellable)
                {
                    _cancelButton = new Button
                    {
                        Content     = "İptal / Cancel",
                        MinWidth    = 100,
                        Height      = 28,
                        Padding     = new Thickness(10, 3, 10, 3),
                    };
                    // The click only sets the flag, so the caller's loop must read Cancelled and
                    // stop on its own. Disabling the button blocks repeat clicks. The cancelling
                    // text stays until a later UpdateProgress passes a non-blank phase.
                    _cancelButton.Click += (_, __) =>
                    {
                        Cancelled = true;
                        _cancelButton.IsEnabled = false;
                        if (_phaseText is not null)
                            _phaseText.Text = "İptal ediliyor... / Cancelling...";
                    };
                    Grid.SetColumn(_cancelButton, 1);
                    footerGrid.Children.Add(_cancelButton);
                }

                root.Children.Add(footerGrid);
                _window.Content = root;

                // Closing through the title bar counts as a cancel for cancellable dialogs, but
                // not once Dispose has set _disposed before closing the window itself.
                _window.Closing += (_, __) =>
                {
                    if (!_disposed && Cancellable)
                        Cancelled = true;
                };

                VeltavexTheme.ApplyWindowStyle(_window, null, showBackButton: false);
                _parentStatusBar = FindActiveParentStatusBar(_window);
                _parentStatusBar?.BeginOperation(Title, 5, false);
                _window.Show();
                // One pump so the window paints before the caller's first work item blocks the
                // thread.
                DoEvents();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the last window in Application.Current.Windows that is not this dialog, is visible
        /// and has a status bar. It returns null when there is no application, no match, or any
        /// exception.
        /// </summary>
        private static StudioStatusBar? FindActiveParentStatusBar(Window self)
        {
            try
            {
                var windows = Application.Current?.Windows;
                if (windows is null)
                    return null;
                var owner = windows.OfType<Window>()
                    .LastOrDefault(w => !ReferenceEquals(w, self) && w.IsVisible && VeltavexTheme.GetStatusBar(w) is not null);
                return owner is null ? null : VeltavexTheme.GetStatusBar(owner);
            }
            catch
            {
                return null;
            }
        }

        // --- Public API ---

        public void UpdateProgress(int current, int total, string? phase = null)
        {
            // Current is clamped to 0 and Total to at least 1, so the percentage below never
            // divides by zero. For example, UpdateProgress(25, 200) draws "25 / 200 (12%)",
            // because 12.5 rounds to the even 12.
            Current = Math.Max(0, current);
            Total   = Math.Max(1, total);

            // Skipped calls still record Current and Total, so Dispose reports the latest counts,
            // but the label, bar and parent bar keep their older values.
            if (Step > 1 && Current != Total && Current > 1 && (Current % Step) != 0)
                return;

            try
            {
                if (_progressBar is not null)
                {
                    // Maximum is reset on every drawn call so the bar scales to the real count
                    // rather than its initial 0–100 range, and the value is capped at Total.
                    _progressBar.Minimum = 0;
                    _progressBar.Maximum = Total;
                    _progressBar.Value   = Math.Min(Current, Total);
                }

                // A blank phase leaves the previous label text in place.
                if (_phaseText is not null && !string.IsNullOrWhiteSpace(phase))
                    _phaseText.Text = phase;

                if (_counterText is not null)
                {
                    int pct = (int)Math.Round(Current * 100.0 / Total);
                    _counterText.Text = $"{Current} / {Total} ({pct}%)";
                }

                // The phase falls back to Title when it is blank. The parent bar is driven with the
                // same counts.
                _parentStatusBar?.UpdateProgress(Current, Total,
                    string.IsNullOrWhiteSpace(phase) ? Title : phase!);

                // Lets the new values render and processes pending clicks, so Cancelled can turn
                // true during this call.
                DoEvents();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Defaults total to 100 so a caller can pass a percentage alone.
        /// </summary>
        public void update_progress(int current, int total = 100, string? phase = null)
            => UpdateProgress(current, total, phase);

        /// <summary>
        /// Queues a Background-priority callback that ends a nested frame, then pushes that frame.
        /// Work queued at higher priority, such as input and rendering, runs before control
        /// returns. It uses the application's dispatcher, or the current thread's when there is
        /// none, and returns at once if shutdown has begun.
        /// </summary>
        public static void DoEvents()
        {
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher
                                 ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
                if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    return;
                var frame = new System.Windows.Threading.DispatcherFrame();
                dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new System.Windows.Threading.DispatcherOperationCallback(obj =>
                    {
                        if (obj is System.Windows.Threading.DispatcherFrame f) f.Continue = false;
                        return null!;
                    }),
                    frame);
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Calling Close and then Dispose does no extra work, because the second call returns
        /// early.
        /// </summary>
        public void Close() => Dispose();

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (_parentStatusBar is not null)
                {
                    // The Cancelled flag picks the status bar message, and the completed message
                    // carries the last recorded counts.
                    if (Cancelled)
                        _parentStatusBar.SetCancelled("İşlem iptal edildi.");
                    else
                        _parentStatusBar.SetCompleted(Title + " tamamlandı.", Current, Total);
                }
            }
            catch
            {
            }
            // Runs after _disposed is set, so the Closing handler does not flag a cancel.
            try { _window?.Close(); }
            catch { }
        }

        /// <summary>
        /// Returns zero when the process lookup throws, the same value the handle has when the
        /// process has no main window.
        /// </summary>
        private static nint TryGetMainWindowHandle()
        {
            try
            {
                return Process.GetCurrentProcess().MainWindowHandle;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }
    }
}
