/*
 * Builds a WPF status bar in code and keeps its visuals in step with a small progress state
 * machine: Idle, Running, Completed, Cancelled, Error and Warning. Callers drive it through
 * BeginOperation, UpdateProgress and the Set* methods. Each one marshals onto the UI thread via
 * RunOnUi, updates the public state properties, then calls RefreshVisualState to copy those values
 * into the controls and recolour them for the current state and theme. When a call comes from the
 * UI thread itself, PumpUiFrame can run nested dispatcher frames so the bar repaints and the
 * cancel button can be clicked during synchronous work. Text is localised to Turkish or English
 * through the normalised _lang value.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Veltavex.UI;

/// <summary>
/// Status bar that shows operation progress and result state.
/// </summary>
public sealed class StudioStatusBar : Border
{
    /// <summary>
    /// Fixed outer width of the progress track in device-independent pixels.
    /// </summary>
    private const double TrackWidth = 212;
    /// <summary>
    /// Drawable width inside the track: the outer 212 minus the 1-pixel border on each side. The
    /// fill width is computed against this value.
    /// </summary>
    private const double TrackInnerWidth = 210;

    private readonly Ellipse _statusDot;
    private readonly Border _stateBadge;
    private readonly TextBlock _stateBadgeTextBlock;
    private readonly TextBlock _phaseTextBlock;
    private readonly TextBlock _counterTextBlock;
    private readonly Border _trackBorder;
    private readonly Border _fillBorder;
    private readonly Border _tick0;
    private readonly Border _tick1;
    private readonly Border _tick2;
    private readonly Border _percentBadge;
    private readonly TextBlock _percentTextBlock;
    private readonly TextBlock _elapsedTextBlock;
    private readonly Button _cancelButton;
    private readonly TextBlock _trailingTextBlock;

    private bool _isDark;
    private string _lang;
    private bool _canCancel;
    private bool _isPumpingFrame;
    /// <summary>
    /// Measures the whole operation for ElapsedText and snapshots. It is restarted by
    /// BeginOperation, stopped by the Completed, Cancelled and Error setters, and reset by SetIdle.
    /// </summary>
    private readonly Stopwatch _operationStopwatch = new();
    /// <summary>
    /// Measures time since the last UI pump. UpdateProgress passes it to the throttling check and
    /// restarts it whenever a pump happens.
    /// </summary>
    private readonly Stopwatch _pumpStopwatch = new();
    /// <summary>
    /// Percent and phase that were on screen at the last pump. They let UpdateProgress skip pumping
    /// when nothing visible has changed; every Set* method and BeginOperation resets them to the
    /// values it shows.
    /// </summary>
    private int _lastPumpedPercent = -1;
    private string _lastPumpedPhase = string.Empty;

    /// <summary>
    /// Raised from the cancel button's click handler and from TriggerCancelForTest. The bar never
    /// changes its own state when this fires; the subscriber must follow up with SetCancelled or
    /// another setter.
    /// </summary>
    public event EventHandler? CancelRequested;

    public StudioProgressState State { get; private set; }

    public string PhaseText { get; private set; } = string.Empty;

    public string StateBadgeText { get; private set; } = string.Empty;

    public string PercentText { get; private set; } = string.Empty;

    public string CounterText { get; private set; } = string.Empty;

    public string ElapsedText { get; private set; } = string.Empty;

    public int Percent { get; private set; }

    public int Current { get; private set; }

    public int Total { get; private set; }

    /// <summary>
    /// Complement of FillStarWeight, so the two always add up to 100. For example, 30% gives 30 and
    /// 70. It starts at 100, matching an empty bar.
    /// </summary>
    public double RemainingStarWeight { get; private set; } = 100;

    public double FillStarWeight { get; private set; }

    /// <summary>
    /// Width given to the fill border, in pixels. It is 0 at 0%, otherwise at least 6, and at most
    /// TrackInnerWidth.
    /// </summary>
    public double FillPixelWidth { get; private set; }

    /// <summary>
    /// Reads a dependency property of the button, so it has to be read on the UI thread.
    /// </summary>
    public bool IsCancelButtonVisible => _cancelButton.Visibility == Visibility.Visible;

    public string TrailingText
    {
        get => _trailingTextBlock.Text ?? string.Empty;
        // Null becomes an empty string. Whitespace-only text is stored but collapses the block, so
        // it takes no room in the right panel.
        set
        {
            RunOnUi(() =>
            {
                var text = value ?? string.Empty;
                _trailingTextBlock.Text = text;
                _trailingTextBlock.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
            });
        }
    }

    /// <summary>
    /// Parameterless constructor for code or markup that needs one. It uses the same dark theme and
    /// Turkish defaults as the other constructor.
    /// </summary>
    public StudioStatusBar() : this(true, "tr")
    {
    }

    /// <summary>
    /// Any lang value that is not recognised as English is normalised to "tr" before the first
    /// labels are built.
    /// </summary>
    public StudioStatusBar(bool dark = true, string lang = "tr")
    {
        _isDark = dark;
        _lang = NormalizeLang(lang);

        Height = 40;
        MinHeight = 38;
        BorderThickness = new Thickness(0, 2, 0, 0);
        Padding = new Thickness(12, 0, 12, 0);
        SnapsToDevicePixels = true;

        // Seven columns: dot, state badge, phase text, counter, track, percent badge and right
        // panel. Only the phase column is star-sized, so it takes the leftover width and trims
        // long text with an ellipsis.
        var g = new Grid { VerticalAlignment = VerticalAlignment.Center };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _statusDot = new Ellipse
        {
            Width = 9,
            Height = 9,
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(_statusDot, 0);
        g.Children.Add(_statusDot);

        _stateBadgeTextBlock = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        _stateBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            Child = _stateBadgeTextBlock
        };
        Grid.SetColumn(_stateBadge, 1);
        g.Children.Add(_stateBadge);

        _phaseTextBlock = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(_phaseTextBlock, 2);
        g.Children.Add(_phaseTextBlock);

        _counterTextBlock = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 2, 0),
            Visibility = Visibility.Collapsed
        };
        Grid.SetColumn(_counterTextBlock, 3);
        g.Children.Add(_counterTextBlock);

        // The track clips its content so the rounded fill cannot draw outside the rounded border.
        _trackBorder = new Border
        {
            Width = TrackWidth,
            Height = 14,
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
            SnapsToDevicePixels = true
        };

        var trackInner = new Grid
        {
            Height = 12,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        _fillBorder = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            Height = 12,
            Width = 0,
            CornerRadius = new CornerRadius(6),
            Visibility = Visibility.Collapsed,
            SnapsToDevicePixels = true
        };
        trackInner.Children.Add(_fillBorder);

        // Overlay drawn on top of the fill. It ignores hit testing, so it never intercepts mouse
        // input.
        var ticksGrid = new Grid
        {
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Four equal columns, with the right border drawn on only the first three. That puts tick
        // lines at 25%, 50% and 75% of the inner width.
        for (var i = 0; i < 4; i++)
        {
            ticksGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        _tick0 = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        Grid.SetColumn(_tick0, 0);
        ticksGrid.Children.Add(_tick0);

        _tick1 = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        Grid.SetColumn(_tick1, 1);
        ticksGrid.Children.Add(_tick1);

        _tick2 = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        Grid.SetColumn(_tick2, 2);
        ticksGrid.Children.Add(_tick2);

        trackInner.Children.Add(ticksGrid);
        _trackBorder.Child = trackInner;
        Grid.SetColumn(_trackBorder, 4);
        g.Children.Add(_trackBorder);

        _percentTextBlock = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11.5,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };

        _percentBadge = new Border
        {
            MinWidth = 50,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = _percentTextBlock
        };
        Grid.SetColumn(_percentBadge, 5);
        g.Children.Add(_percentBadge);

        var rightPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };

        _elapsedTextBlock = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Visibility = Visibility.Collapsed
        };
        rightPanel.Children.Add(_elapsedTextBlock);

        _cancelButton = new Button
        {
            Content = GetCancelLabel(),
            Height = 22,
            Padding = new Thickness(9, 0, 9, 0),
            Margin = new Thickness(0, 0, 6, 0),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        // The handler only raises the event; whether anything stops is up to the subscriber.
        _cancelButton.Click += (_, _) => CancelRequested?.Invoke(this, EventArgs.Empty);
        rightPanel.Children.Add(_cancelButton);

        _trailingTextBlock = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        rightPanel.Children.Add(_trailingTextBlock);

        Grid.SetColumn(rightPanel, 6);
        g.Children.Add(rightPanel);

        Child = g;

        // Theme goes first so every brush exists. SetIdle then sets the initial Idle state, the
        // localised "Ready" text and 0%.
        ApplyTheme(_isDark);
        SetIdle();
    }

    /// <summary>
    /// Rebuilds every theme brush for dark or light mode, then calls RefreshVisualState so the
    /// colours that depend on state are reapplied for the new theme.
    /// </summary>
    public void ApplyTheme(bool dark)
    {
        RunOnUi(() =>
        {
            _isDark = dark;

            // This border brush is overwritten straight away by ApplyStatePalette inside
            // RefreshVisualState. The state palette always decides the final top-border colour.
            Background = CreateFrozenBrush(dark ? "#0F172A" : "#EDF2F8");
            BorderBrush = CreateFrozenBrush(dark ? "#1E293B" : "#CBD5E1");

            _phaseTextBlock.Foreground = CreateFrozenBrush(dark ? "#E2E8F0" : "#0F172A");
            _counterTextBlock.Foreground = CreateFrozenBrush(dark ? "#94A3B8" : "#475569");
            _elapsedTextBlock.Foreground = CreateFrozenBrush(dark ? "#94A3B8" : "#475569");
            _trailingTextBlock.Foreground = CreateFrozenBrush(dark ? "#94A3B8" : "#475569");

            _trackBorder.Background = CreateFrozenBrush(dark ? "#1E293B" : "#DCE5F2");
            _trackBorder.BorderBrush = CreateFrozenBrush(dark ? "#334155" : "#B8C7DC");

            var tickBrush = CreateFrozenBrush(dark ? "#28FFFFFF" : "#33475569");
            _tick0.BorderBrush = tickBrush;
            _tick1.BorderBrush = tickBrush;
            _tick2.BorderBrush = tickBrush;

            _cancelButton.Background = CreateFrozenBrush(dark ? "#3F1720" : "#FEE2E2");
            _cancelButton.BorderBrush = CreateFrozenBrush(dark ? "#B91C1C" : "#FCA5A5");
            _cancelButton.Foreground = CreateFrozenBrush(dark ? "#FCA5A5" : "#991B1B");

            RefreshVisualState();
        });
    }

    /// <summary>
    /// Re-normalises the language, relabels the cancel button, and refreshes the visuals so the
    /// badge and percent text are formatted in the new language. Phase text that was already set
    /// keeps its old wording.
    /// </summary>
    public void SetLanguage(string lang)
    {
        RunOnUi(() =>
        {
            _lang = NormalizeLang(lang);
            _cancelButton.Content = GetCancelLabel();
            RefreshVisualState();
        });
    }

    /// <summary>
    /// Returns to Idle. It resets both stopwatches so no elapsed time is shown, clears the
    /// counters, and turns off cancellation. A percent of 150 is clamped to 100 and -5 becomes 0.
    /// </summary>
    public void SetIdle(string? message = null, int percent = 0)
    {
        RunOnUi(() =>
        {
            _operationStopwatch.Reset();
            _pumpStopwatch.Reset();
            _canCancel = false;

            State = StudioProgressState.Idle;
            Current = 0;
            Total = 0;
            Percent = Math.Max(0, Math.Min(100, percent));
            PhaseText = string.IsNullOrWhiteSpace(message) 
                ? ToolProgressMath.IsEnglish(_lang) ? "Ready" : "Hazır" 
                : message.Trim();
            CounterText = string.Empty;
            ElapsedText = string.Empty;
            // Makes the idle values the new baseline for the pump throttling in UpdateProgress.
            _lastPumpedPercent = Percent;
            _lastPumpedPhase = PhaseText;

            RefreshVisualState();
        });
    }

    /// <summary>
    /// Starts a Running operation with an empty counter and a starting percent, clamped to 0–100. A
    /// blank phase falls back to the generic action label from HumanizeActionLabel.
    /// </summary>
    public void BeginOperation(string phase, int initialPercent = 5, bool cancellable = true)
    {
        // Read before RunOnUi on purpose: inside a marshalled Invoke, CheckAccess would always be
        // true. The value is true only when the caller was already on the UI thread, or when there
        // is no dispatcher.
        var dispatcherHealthy = Dispatcher is null || Dispatcher.CheckAccess();
        RunOnUi(() =>
        {
            _operationStopwatch.Restart();
            _pumpStopwatch.Restart();
            _canCancel = cancellable;

            State = StudioProgressState.Running;
            Current = 0;
            Total = 0;
            Percent = Math.Max(0, Math.Min(100, initialPercent));
            PhaseText = string.IsNullOrWhiteSpace(phase) 
                ? ToolProgressMath.HumanizeActionLabel(null, _lang) 
                : phase.Trim();
            CounterText = string.Empty;
            ElapsedText = string.Empty;
            _lastPumpedPercent = Percent;
            _lastPumpedPhase = PhaseText;

            RefreshVisualState();

            // Forces one repaint so the new state shows even if the caller goes on to block the UI
            // thread with synchronous work.
            if (dispatcherHealthy && IsVisible)
            {
                PumpUiFrame();
            }
        });
    }

    /// <summary>
    /// Reports that current of total steps are done. If the bar is not Running, it switches back to
    /// Running and starts any stopped stopwatch, but it leaves _canCancel as the last setter left
    /// it.
    /// </summary>
    public void UpdateProgress(int current, int total, string? phase = null, bool pumpUi = false)
    {
        var dispatcherHealthy = Dispatcher is null || Dispatcher.CheckAccess();
        RunOnUi(() =>
        {
            // This path also runs after Warning. The stopwatches are still running then, so
            // elapsed time carries on from where the operation started.
            if (State != StudioProgressState.Running)
            {
                if (!_operationStopwatch.IsRunning)
                {
                    _operationStopwatch.Restart();
                }

                if (!_pumpStopwatch.IsRunning)
                {
                    _pumpStopwatch.Restart();
                }

                State = StudioProgressState.Running;
            }

            // Guards bad counts. For example, total 0 with current 5 gives safeTotal 1 and
            // safeCurrent 1, and current -3 with total 10 gives 0 of 10.
            var safeTotal = Math.Max(1, total);
            var safeCurrent = Math.Max(0, Math.Min(safeTotal, current));
            var percent = ToolProgressMath.ComputePercent(safeCurrent, safeTotal);
            // Phase priority: the new phase if it is not blank, then the phase already shown, then
            // the generic action label.
            var nextPhase = !string.IsNullOrWhiteSpace(phase)
                ? phase.Trim()
                : !string.IsNullOrWhiteSpace(PhaseText)
                    ? PhaseText
                    : ToolProgressMath.HumanizeActionLabel(null, _lang);

            // Evaluated before the properties change, so the comparison uses the last pumped
            // percent and phase, not the values about to be assigned. Pumping needs the caller to
            // ask for it, the caller to be on the UI thread, and ShouldPumpUiFrame to agree.
            var shouldPump = pumpUi
                && dispatcherHealthy
                && ToolProgressMath.ShouldPumpUiFrame(
                    previousPercent: _lastPumpedPercent,
                    nextPercent: percent,
                    previousPhase: _lastPumpedPhase,
                    nextPhase: nextPhase,
                    elapsedSinceLastPumpMs: _pumpStopwatch.ElapsedMilliseconds,
                    current: safeCurrent,
                    total: safeTotal);

            Current = safeCurrent;
            Total = safeTotal;
            Percent = percent;
            PhaseText = nextPhase;
            CounterText = ToolProgressMath.FormatCounter(safeCurrent, safeTotal);
            ElapsedText = ToolProgressMath.FormatElapsed(_operationStopwatch.Elapsed, _lang);

            RefreshVisualState();

            // The baseline and the throttle stopwatch only move forward when a pump actually
            // happens. Skipped updates still count toward the next decision.
            if (shouldPump)
            {
                _lastPumpedPercent = percent;
                _lastPumpedPhase = nextPhase;
                _pumpStopwatch.Restart();
                PumpUiFrame();
            }
        });
    }

    /// <summary>
    /// Finishes the operation at 100% and freezes the elapsed time. A positive total replaces the
    /// counter; otherwise the counter is cleared.
    /// </summary>
    public void SetCompleted(string? message = null, int current = 0, int total = 0)
    {
        var dispatcherHealthy = Dispatcher is null || Dispatcher.CheckAccess();
        RunOnUi(() =>
        {
            _operationStopwatch.Stop();
            _canCancel = false;

            State = StudioProgressState.Completed;
            Percent = 100;

            if (total > 0)
            {
                Total = total;
                // A missing current means all done. For example, current 0 with total 10 shows
                // 10/10, and current 12 with total 10 is capped to 10/10.
                Current = current > 0 ? Math.Min(total, current) : total;
                CounterText = ToolProgressMath.FormatCounter(Current, Total);
            }
            else
            {
                Current = 0;
                Total = 0;
                CounterText = string.Empty;
            }

            PhaseText = string.IsNullOrWhiteSpace(message) 
                ? ToolProgressMath.IsEnglish(_lang) ? "Completed" : "Tamamlandı" 
                : message.Trim();
            ElapsedText = ToolProgressMath.FormatElapsed(_operationStopwatch.Elapsed, _lang);
            _lastPumpedPercent = 100;
            _lastPumpedPhase = PhaseText;

            RefreshVisualState();

            if (dispatcherHealthy && IsVisible)
            {
                PumpUiFrame();
            }
        });
    }

    /// <summary>
    /// Freezes the elapsed time and hides the cancel button. It keeps the existing percent and
    /// counter, so the bar still shows how far the work got.
    /// </summary>
    public void SetCancelled(string? message = null)
    {
        var dispatcherHealthy = Dispatcher is null || Dispatcher.CheckAccess();
        RunOnUi(() =>
        {
            _operationStopwatch.Stop();
            _canCancel = false;

            State = StudioProgressState.Cancelled;
            PhaseText = string.IsNullOrWhiteSpace(message) 
                ? ToolProgressMath.IsEnglish(_lang) ? "Operation cancelled." : "İşlem iptal edildi." 
                : message.Trim();
            ElapsedText = ToolProgressMath.FormatElapsed(_operationStopwatch.Elapsed, _lang);

            RefreshVisualState();

            if (dispatcherHealthy && IsVisible)
            {
                PumpUiFrame();
            }
        });
    }

    /// <summary>
    /// Same flow as SetCancelled, but with the Error state and red palette. Percent and counter
    /// stay where the last update left them.
    /// </summary>
    public void SetError(string? message = null)
    {
        var dispatcherHealthy = Dispatcher is null || Dispatcher.CheckAccess();
        RunOnUi(() =>
        {
            _operationStopwatch.Stop();
            _canCancel = false;

            State = StudioProgressState.Error;
            PhaseText = string.IsNullOrWhiteSpace(message) 
                ? ToolProgressMath.IsEnglish(_lang) ? "Operation failed." : "İşlem sırasında hata oluştu." 
                : message.Trim();
            ElapsedText = ToolProgressMath.FormatElapsed(_operationStopwatch.Elapsed, _lang);

            RefreshVisualState();

            if (dispatcherHealthy && IsVisible)
            {
                PumpUiFrame();
            }
        });
    }

    /// <summary>
    /// Moves to Warning, optionally with a new percent clamped to 0–100. The operation stopwatch is
    /// not stopped, and _canCancel is not cleared. A later UpdateProgress therefore returns to
    /// Running with the cancel button shown again if it was allowed before.
    /// </summary>
    public void SetWarning(string? message = null, int? percent = null)
    {
        var dispatcherHealthy = Dispatcher is null || Dispatcher.CheckAccess();
        RunOnUi(() =>
        {
            if (percent.HasValue)
            {
                Percent = Math.Max(0, Math.Min(100, percent.Value));
            }

            if (State == StudioProgressState.Running)
            {
                _canCancel = _canCancel && State == StudioProgressState.Running;
            }

            // The cancel button is shown only in Running, so it collapses here whatever _canCancel
            // holds.
            State = StudioProgressState.Warning;
            PhaseText = string.IsNullOrWhiteSpace(message) 
                ? ToolProgressMath.IsEnglish(_lang) ? "Warning" : "Uyarı" 
                : message.Trim();
            // Because the stopwatch may still be running, this is a point-in-time value. It only
            // changes on a later update.
            ElapsedText = ToolProgressMath.FormatElapsed(_operationStopwatch.Elapsed, _lang);

            RefreshVisualState();

            if (dispatcherHealthy && IsVisible)
            {
                PumpUiFrame();
            }
        });
    }

    /// <summary>
    /// Returns the current values without marshalling to the UI thread. The elapsed time is read
    /// live from the stopwatch, and the cancel flag is reported only while Running.
    /// </summary>
    public StudioProgressSnapshot GetSnapshot()
    {
        return new StudioProgressSnapshot(
            State,
            Current,
            Total,
            Percent,
            PhaseText,
            _operationStopwatch.Elapsed,
            _canCancel && State == StudioProgressState.Running);
    }

    /// <summary>
    /// Raises CancelRequested as a button click would, on the UI thread. Any exception from a
    /// handler is swallowed by RunOnUi.
    /// </summary>
    public void TriggerCancelForTest()
    {
        RunOnUi(() => CancelRequested?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// Does nothing unless the bar is visible, the caller is on the UI thread, and the dispatcher
    /// is not shutting down. It first forces layout, then runs two nested dispatcher frames in
    /// turn.
    /// </summary>
    public void PumpUiFrame()
    {
        // Re-entrancy guard. Handlers that run inside the nested frames, such as a cancel click
        // that triggers another update, cannot start a second nested pump.
        if (_isPumpingFrame)
        {
            return;
        }

        try
        {
            if (!IsVisible)
            {
                return;
            }

            var dispatcher = Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished || !dispatcher.CheckAccess())
            {
                return;
            }

            _isPumpingFrame = true;
            // Marks the visual dirty and runs layout synchronously, so the new widths and text are
            // measured before the render pass is let through.
            InvalidateVisual();
            UpdateLayout();

            // The callback is queued at Render priority and only ends the frame. PushFrame
            // therefore processes the queued work of Render priority or higher, including the
            // pending render, and then returns.
            var renderFrame = new DispatcherFrame();
            dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Render,
                new DispatcherOperationCallback(obj =>
                {
                    if (obj is DispatcherFrame frame)
                    {
                        frame.Continue = false;
                    }

                    return null;
                }),
                renderFrame);
            Dispatcher.PushFrame(renderFrame);

            // A second frame, ended by a callback at Input priority. It lets pending work down to
            // that priority run, such as a click on the cancel button, before control goes back to
            // the caller.
            var inputFrame = new DispatcherFrame();
            dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new DispatcherOperationCallback(obj =>
                {
                    if (obj is DispatcherFrame frame)
                    {
                        frame.Continue = false;
                    }

                    return null;
                }),
                inputFrame);
            Dispatcher.PushFrame(inputFrame);
        }
        catch
        {
            // Progress UI must never fail because of render/input timing issues.
        }
        finally
        {
            // Always cleared, including after early returns and swallowed exceptions, so a failed
            // pump cannot block later ones.
            _isPumpingFrame = false;
        }
    }

    /// <summary>
    /// Pushes the state properties into the controls. It has to run on the UI thread; every caller
    /// reaches it through RunOnUi or the constructor.
    /// </summary>
    private void RefreshVisualState()
    {
        StateBadgeText = ToolProgressMath.FormatStateBadge(State, _lang);
        _stateBadgeTextBlock.Text = StateBadgeText;

        _phaseTextBlock.Text = PhaseText;
        _phaseTextBlock.ToolTip = string.IsNullOrEmpty(PhaseText) ? null : PhaseText;

        _counterTextBlock.Text = CounterText;
        _counterTextBlock.Visibility = string.IsNullOrEmpty(CounterText) ? Visibility.Collapsed : Visibility.Visible;

        // Percent is clamped again here because SetCompleted and SetWarning assign it directly.
        double safePercent = Math.Max(0, Math.Min(100, Percent));
        var fillStar = safePercent;
        var restStar = 100.0 - safePercent;

        FillStarWeight = fillStar;
        RemainingStarWeight = restStar;

        // The fill is proportional to TrackInnerWidth, rounded to one decimal, with a 6-pixel
        // minimum so a tiny percent stays visible. For example, 1% gives 2.1 and is raised to 6,
        // 50% gives 105, and 100% gives 210. At 0% the fill is collapsed.
        var rawWidth = safePercent <= 0 ? 0.0 : Math.Max(6.0, Math.Round(TrackInnerWidth * safePercent / 100.0, 1));
        if (rawWidth > TrackInnerWidth)
        {
            rawWidth = TrackInnerWidth;
        }

        FillPixelWidth = rawWidth;

        _fillBorder.Width = rawWidth;
        _fillBorder.Visibility = safePercent <= 0
            ? Visibility.Collapsed
            : Visibility.Visible;

        // The palette goes after the geometry, and the percent text after that. The cancel button
        // visibility is decided last from the state and _canCancel.
        ApplyStatePalette();
        RefreshPercentAndElapsedText();

        _cancelButton.Visibility = State == StudioProgressState.Running && _canCancel
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void RefreshPercentAndElapsedText()
    {
        PercentText = ToolProgressMath.FormatPercent(Percent, _lang);
        _percentTextBlock.Text = PercentText;

        _elapsedTextBlock.Text = ElapsedText;
        _elapsedTextBlock.Visibility = string.IsNullOrEmpty(ElapsedText) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Picks the dot, border, gradient and badge colours for the current state. Badge colours also
    /// depend on the theme. Any state without its own case, including Idle, gets the neutral grey
    /// and blue set.
    /// </summary>
    private void ApplyStatePalette()
    {
        string statusDot;
        string borderColor;
        string barStart;
        string barEnd;
        string badgeBg;
        string badgeBorder;
        string badgeText;

        switch (State)
        {
            case StudioProgressState.Running:
                statusDot = "#38BDF8";
                borderColor = "#2563EB";
                barStart = "#2563EB";
                barEnd = "#38BDF8";
                badgeBg = _isDark ? "#172554" : "#DBEAFE";
                badgeBorder = _isDark ? "#2563EB" : "#93C5FD";
                badgeText = _isDark ? "#93C5FD" : "#1D4ED8";
                break;

            case StudioProgressState.Completed:
                statusDot = "#10B981";
                borderColor = "#10B981";
                barStart = "#059669";
                barEnd = "#10B981";
                badgeBg = _isDark ? "#0D2B23" : "#DCFCE7";
                badgeBorder = _isDark ? "#10B981" : "#86EFAC";
                badgeText = _isDark ? "#6EE7B7" : "#047857";
                break;

            // Warning and Cancelled share the amber palette; only the badge text tells them apart.
            case StudioProgressState.Warning:
            case StudioProgressState.Cancelled:
                statusDot = "#F59E0B";
                borderColor = "#F59E0B";
                barStart = "#D97706";
                barEnd = "#F59E0B";
                badgeBg = _isDark ? "#29200E" : "#FEF3C7";
                badgeBorder = _isDark ? "#D97706" : "#FCD34D";
                badgeText = _isDark ? "#FCD34D" : "#B45309";
                break;

            case StudioProgressState.Error:
                statusDot = "#EF4444";
                borderColor = "#EF4444";
                barStart = "#DC2626";
                barEnd = "#F87171";
                badgeBg = _isDark ? "#2A1519" : "#FEE2E2";
                badgeBorder = _isDark ? "#EF4444" : "#FCA5A5";
                badgeText = _isDark ? "#FCA5A5" : "#B91C1C";
                break;

            default:
                statusDot = "#64748B";
                borderColor = _isDark ? "#1E293B" : "#CBD5E1";
                barStart = "#3B82F6";
                barEnd = "#60A5FA";
                badgeBg = _isDark ? "#1E293B" : "#E2E8F0";
                badgeBorder = _isDark ? "#334155" : "#CBD5E1";
                badgeText = _isDark ? "#CBD5E1" : "#334155";
                break;
        }

        BorderBrush = CreateFrozenBrush(borderColor);
        _statusDot.Fill = CreateFrozenBrush(statusDot);

        // Horizontal gradient running from barStart on the left to barEnd on the right, frozen
        // like the solid brushes.
        var barBrush = new LinearGradientBrush(
            ColorFromHex(barStart),
            ColorFromHex(barEnd),
            new System.Windows.Point(0, 0.5),
            new System.Windows.Point(1, 0.5));

        if (barBrush.CanFreeze)
        {
            barBrush.Freeze();
        }

        _fillBorder.Background = barBrush;

        // One set of frozen brushes is shared by the state badge and the percent badge, so both
        // always match.
        var badgeBrush = CreateFrozenBrush(badgeBg);
        var badgeBorderBrush = CreateFrozenBrush(badgeBorder);
        var badgeTextBrush = CreateFrozenBrush(badgeText);

        _stateBadge.Background = badgeBrush;
        _stateBadge.BorderBrush = badgeBorderBrush;
        _stateBadgeTextBlock.Foreground = badgeTextBrush;

        _percentBadge.Background = badgeBrush;
        _percentBadge.BorderBrush = badgeBorderBrush;
        _percentTextBlock.Foreground = badgeTextBrush;
    }

    private string GetCancelLabel()
    {
        if (!ToolProgressMath.IsEnglish(_lang))
        {
            return "Durdur";
        }

        return "Stop";
    }

    /// <summary>
    /// Reduces any input to "en" or "tr". Every value that IsEnglish rejects becomes Turkish.
    /// </summary>
    private static string NormalizeLang(string? lang)
    {
        if (!ToolProgressMath.IsEnglish(lang))
        {
            return "tr";
        }

        return "en";
    }

    /// <summary>
    /// Runs the action inline when there is no dispatcher or when already on the UI thread. During
    /// dispatcher shutdown it drops the action silently. Otherwise it uses a blocking Invoke, so
    /// the calling thread waits until the UI work is done.
    /// </summary>
    private void RunOnUi(Action action)
    {
        try
        {
            var dispatcher = Dispatcher;

            if (dispatcher is null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            // Any exception is swallowed, both from marshalling and from the action itself, so a
            // failed update leaves the previous visuals in place instead of throwing to the
            // caller.
            dispatcher.Invoke(action);
        }
        catch
        {
            // Progress UI must never fail because of dispatcher timing issues.
        }
    }

    /// <summary>
    /// Creates a new brush on every call and freezes it when possible. A frozen brush cannot be
    /// modified and can be assigned to several controls, as ApplyStatePalette does.
    /// </summary>
    private static Brush CreateFrozenBrush(string hex)
    {
        var brush = new SolidColorBrush(ColorFromHex(hex));

        if (brush.CanFreeze)
        {
            brush.Freeze();
        }

        return brush;
    }

    /// <summary>
    /// Parses a colour string with WPF's ColorConverter. Any parse failure, or a result that is not
    /// a Color, gives Transparent instead of throwing.
    /// </summary>
    private static Color ColorFromHex(string hex)
    {
        try
        {
            var converted = ColorConverter.ConvertFromString(hex);
            if (converted is Color color)
            {
                return color;
            }
        }
        catch
        {
            // fallback below
        }

        return Colors.Transparent;
    }
}
