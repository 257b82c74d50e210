/*
 * Shows one row per ticker from the market board, updates the changed rows and a tray-tooltip
 * summary on each board update, and switches between a locked, click-through state and an edit
 * state where the window can be dragged, closed, or right-clicked for settings. The lock is
 * toggled by a global hotkey or by a mouse chord hook, and a watchdog on a two-second timer
 * reinstalls that hook if it is missing or goes quiet while the cursor moves. Position and
 * settings are written into the config and saved either through a one-second debounce or at once
 * on lock and drag end. The saved position is reapplied on load, retried every two seconds, and
 * rechecked on display changes. OnSourceInitialized supplies the window handle before Initialise
 * runs, and only Initialise lifts the forced click-through and arms the chord.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TradingOverlay.Configuration;
using TradingOverlay.Controls;
using TradingOverlay.Design;
using TradingOverlay.Diagnostics;
using TradingOverlay.Interop;
using TradingOverlay.Market;

namespace TradingOverlay.Views;

public partial class OverlayWindow
{
    /// <summary>
    /// In device-independent units: a press only starts moving the window once either axis has
    /// moved this far.
    /// </summary>
    private const double DragThresholdPx = 3;
    /// <summary>
    /// UpdateSummary stops adding tickers once the newline-joined text would exceed this length.
    /// </summary>
    private const int TooltipLimit = 127; // NotifyIcon.Text hard limit on Windows.

    private readonly AppConfig _config;
    private readonly MarketDataService _market;
    /// <summary>
    /// SaveSoon restarts this timer, so a burst of changes writes the config once, one second after
    /// the last change.
    /// </summary>
    private readonly DispatcherTimer _saveDebounce;

    private GlobalHotKey? _hotKey;
    private readonly MouseChord _chord;
    private DispatcherTimer? _hookWatchdog;
    /// <summary>
    /// Cursor position at the previous watchdog tick; it is null until the first successful read,
    /// so the first tick never counts as movement.
    /// </summary>
    private (int X, int Y)? _lastCursor;
    /// <summary>
    /// Environment.TickCount64 of the last repair attempt; repairs are spaced at least ten seconds
    /// apart.
    /// </summary>
    private long _lastHookRepair;
    /// <summary>
    /// Native handle, set in OnSourceInitialized; it stays zero until then, and
    /// PositionOnPrimaryWorkArea checks for that.
    /// </summary>
    private nint _hwnd;
    private bool _editMode;
    private bool _dragging;
    private bool _dragArmed;
    /// <summary>
    /// False until Initialise finishes. While it is false the window is forced click-through, the
    /// chord target stays cleared and OnClosed skips saving.
    /// </summary>
    private bool _startupComplete;
    private Point _dragOrigin;
    /// <summary>
    /// Case-insensitive, so OnBoardChanged finds a row whatever casing the dirty symbols arrive in.
    /// </summary>
    private readonly Dictionary<string, TickerRow> _rows = new(StringComparer.OrdinalIgnoreCase);
    private Brush _idleBackground = Brushes.Transparent;
    private Brush _editBackground = Brushes.Transparent;
    /// <summary>
    /// Last text sent through SummaryChanged, used to avoid raising it again for an unchanged
    /// summary.
    /// </summary>
    private string _lastSummary = string.Empty;

    public event Action? SettingsMenuRequested;
    public event Action? ExitRequested;
    public event Action<string>? SummaryChanged;

    public OverlayWindow(AppConfig config, MarketDataService market)
    {
        _config = config;
        _market = market;
        InitializeComponent();

        // BeginInvoke queues the toggle on the dispatcher at Input priority instead of running it
        // inside the hook callback.
        _chord = new MouseChord(() => Dispatcher.BeginInvoke(() => ToggleLock("mouse chord"), DispatcherPriority.Input));
        AppLog.Write($"Mouse chord hook installed={_chord.IsInstalled}.");
        Opacity = _config.Opacity;
        ApplyScrim();
        Root.BorderBrush = Theme.Hairline;
        Root.CornerRadius = new CornerRadius(Theme.PanelCorner);
        EditHint.Foreground = Theme.EditEdge;

        _saveDebounce = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _saveDebounce.Tick += (_, _) =>
        {
            _saveDebounce.Stop();
            ConfigStore.Save(_config);
        };

        LocationChanged += (_, _) =>
        {
            // Programmatic moves set _suppressPositionSave, so temporary fallback positions never
            // overwrite the saved preferred position.
            if (!IsLoaded || _suppressPositionSave)
            {
                return;
            }

            _preferredLeft = Left;
            _preferredTop = Top;
            _config.Left = Left;
            _config.Top = Top;
            SaveSoon();
        };
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

        MouseLeftButtonDown += OnDragStart;
        MouseMove += OnDragMove;
        MouseLeftButtonUp += OnDragEnd;
        // Marking the press handled stops it from bubbling to OnDragStart, so clicking the close
        // button does not begin a drag.
        CloseButton.MouseLeftButtonDown += (_, e) => e.Handled = true;
        CloseButton.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            CancelDrag();
            ExitRequested?.Invoke();
        };

        MouseRightButtonUp += (_, e) =>
        {
            if (!_editMode)
            {
                return;
            }

            // Skips the menu when the chord fired recently, so a click that arrives right after a
            // chord toggle does not also open settings.
            if (_chord.FiredRecently(500))
            {
                return;
            }

            e.Handled = true;
            SettingsMenuRequested?.Invoke();
        };

        _market.BoardChanged += OnBoardChanged;

        // Queued rather than run inline, so Initialise executes after the Loaded handlers return.
        Loaded += (_, _) => Dispatcher.BeginInvoke(Initialise, DispatcherPriority.Loaded);
    }

    public bool HotKeyRegistered => _hotKey?.IsRegistered == true;

    /// <summary>
    /// A new snapshot is built on every read, so rows rebuilt after a settings change pick up the
    /// current flags.
    /// </summary>
    private RowOptions Options => new(
        _config.ShowChange,
        _config.ShowSparkline,
        _config.ShowExtendedHours,
        _config.ShowDayRange);

    /// <summary>
    /// The order matters: rows are built and measured before RestorePosition, so positioning uses
    /// the real window size. The startup flag is set before ApplyInputStyles and UpdateChordTarget,
    /// so both see startup as finished.
    /// </summary>
    private void Initialise()
    {
        RebuildRows();
        UpdateLayout();
        RestorePosition();
        if (!_config.OverlayVisible)
        {
            Hide();
        }

        Root.Visibility = Visibility.Visible;

        _startupComplete = true;
        ApplyInputStyles();
        UpdateChordTarget();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var source = (System.Windows.Interop.HwndSource)PresentationSource.FromVisual(this);
        _hwnd = source.Handle;
        ApplyInputStyles();
        _hotKey = new GlobalHotKey(source, () => ToggleLock("Ctrl+Alt+T"));
        AppLog.Write(_hotKey.IsRegistered
            ? "Ctrl+Alt+T registered."
            : "Ctrl+Alt+T is taken by another app; use the mouse chord or the tray instead.");

        // Windows can remove a low-level hook without any signal, so the chord
        // would go dead and nothing would log the break. Poll for it.
        _hookWatchdog = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
        _hookWatchdog.Tick += (_, _) => CheckChordHook();
        _hookWatchdog.Start();
    }

    /// <summary>
    /// Setting EditMode does all the visual, input-style and save work; this method only flips it
    /// and logs the source.
    /// </summary>
    private void ToggleLock(string source)
    {
        EditMode = !EditMode;
        AppLog.Write((EditMode ? "Unlocked" : "Locked") + " by " + source + ".");
    }

    private void UpdateChordTarget()
    {
        // A zero target clears the chord, so it stays inert while the overlay is hidden or still
        // starting up.
        _chord.Target = _startupComplete && _config.OverlayVisible ? _hwnd : nint.Zero;
        if (AppLog.TraceInput)
        {
            AppLog.Write("Chord target " + (_chord.Target == nint.Zero ? "cleared" : "armed") + ".");
        }
    }

    /// <summary>
    /// Runs on each watchdog tick. First it resyncs the chord target if visibility changed, then it
    /// decides whether the hook needs reinstalling. Example: the cursor moved since the last tick
    /// and the hook's last event is 3000 ticks old, so the hook counts as stale; it is reinstalled
    /// only if the previous attempt was more than 10,000 ticks ago.
    /// </summary>
    private void CheckChordHook()
    {
        var target = _startupComplete && _config.OverlayVisible ? _hwnd : nint.Zero;
        if (_chord.Target != target)
        {
            UpdateChordTarget();
        }

        if (!NativeMethods.TryGetCursor(out var x, out var y))
        {
            return;
        }

        // Staleness requires cursor movement, so a hook with no events during an idle mouse is
        // left alone.
        var moved = _lastCursor is { } last && (last.X != x || last.Y != y);
        _lastCursor = (x, y);
        var now = Environment.TickCount64;
        var stale = moved && now - _chord.LastEventTicks > 2500;

        if ((!_chord.IsInstalled || stale) && now - _lastHookRepair > 10_000)
        {
            _lastHookRepair = now;
            AppLog.Write(_chord.IsInstalled
                ? "Mouse chord hook stopped receiving input; reinstalling."
                : "Mouse chord hook is not installed; retrying.");
            _chord.Reinstall();
        }
    }

    /// <summary>
    /// Discards and recreates every row, so it is used for structural changes such as the ticker
    /// list, scale or options. Price updates go through OnBoardChanged instead.
    /// </summary>
    public void RebuildRows()
    {
        Rows.Children.Clear();
        _rows.Clear();

        var options = Options;
        var scale = _config.Scale;
        var now = DateTimeOffset.UtcNow;

        foreach (var state in _market.Board.Tickers)
        {
            // The first row gets no top gap; each later one gets the row gap times scale.
            var row = new TickerRow
            {
                Scale = scale,
                DetailLine = options.HasDetailLine,
                SparkColumn = options.ShowSparkline,
                Margin = new Thickness(0, _rows.Count == 0 ? 0 : Theme.RowGap * scale, 0, 0),
                View = RowPresenter.Build(state, options, now)
            };
            _rows[state.Symbol] = row;
            Rows.Children.Add(row);
        }

        if (_rows.Count == 0)
        {
            Rows.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "No tickers yet — open Settings from the tray icon to add some.",
                Foreground = Theme.NumeralMuted,
                FontFamily = new FontFamily("Bahnschrift Light SemiCondensed"),
                FontSize = 11 * scale,
                Margin = new Thickness(4)
            });
        }

        // Measuring with unbounded space gives the rows' natural width, which the edit hint then
        // wraps to (at least 140). The hint font is 9.5 at scale 1 and 17.1 at scale 2 (9.5 ×
        // 1.8).
        Rows.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        EditHint.MaxWidth = Math.Max(140, Rows.DesiredSize.Width);
        EditHint.FontSize = 9.5 * Math.Max(1, scale * 0.9);
        UpdateSummary();
    }

    /// <summary>
    /// Refreshes only the rows named in the dirty set. Symbols with no row are ignored, because new
    /// rows appear only through RebuildRows. A symbol the board no longer finds keeps its previous
    /// view.
    /// </summary>
    private void OnBoardChanged(IReadOnlyCollection<string> dirty)
    {
        var options = Options;
        var now = DateTimeOffset.UtcNow;
        foreach (var symbol in dirty)
        {
            if (!_rows.TryGetValue(symbol, out var row))
            {
                continue;
            }

            var state = _market.Board.Find(symbol);
            if (state is not null)
            {
                row.View = RowPresenter.Build(state, options, now);
            }
        }

        UpdateSummary();

        // Other always-on-top windows can push this one down, and there is no event
        // for that, so re-assert the topmost position on board updates, rate-limited.
        if (now - _lastTopmostAssert > TimeSpan.FromSeconds(2))
        {
            // The field starts at the default DateTimeOffset, so the first board update always
            // reasserts topmost.
            _lastTopmostAssert = now;
            NativeMethods.AssertTopmost(_hwnd);
        }
    }

    private DateTimeOffset _lastTopmostAssert;

    /// <summary>
    /// Counts each line's length plus one newline for every line after the first. Example: with
    /// 20-character lines, six lines cost 20 + 5 × 21 = 125, and a seventh would make 146, so the
    /// loop stops there. Because it breaks rather than skips, later tickers are dropped even if
    /// they are short. Tickers without a price are left out, and an empty list yields "Trading
    /// Overlay".
    /// </summary>
    private void UpdateSummary()
    {
        // NotifyIcon.Text is capped at 127 characters, and it throws outside that.
        var lines = new List<string>();
        var budget = 0;
        foreach (var state in _market.Board.Tickers)
        {
            if (state.Price is not double price)
            {
                continue;
            }

            var priceHint = state.Info?.PriceHint ?? 2;
            var line = $"{state.Symbol} {RowPresenter.FormatPrice(price, priceHint)}"
                + (state.DayChange.Percent is { } pct ? " " + RowPresenter.FormatPercent(pct) : string.Empty);
            var cost = line.Length + (lines.Count > 0 ? 1 : 0);
            if (budget + cost > TooltipLimit)
            {
                break;
            }

            lines.Add(line);
            budget += cost;
        }

        var summary = lines.Count > 0 ? string.Join('\n', lines) : "Trading Overlay";
        if (summary == _lastSummary)
        {
            return;
        }

        _lastSummary = summary;
        SummaryChanged?.Invoke(summary);
    }

    public void ApplySettingsFromConfig()
    {
        // Clamping first means the opacity, scrim and layout below all work from values in range.
        _config.Clamp();
        Opacity = _config.Opacity;
        ApplyScrim();
        ApplyInputStyles();
        RebuildRows();
        UpdateLayout();
        SaveSoon();
    }

    public bool EditMode
    {
        get => _editMode;
        set
        {
            // Returning on an unchanged value keeps repeated sets from cancelling a drag or
            // forcing a save.
            if (_editMode == value)
            {
                return;
            }

            _editMode = value;
            CancelDrag();
            ApplyInputStyles();
            Root.Background = _editMode ? _editBackground : _idleBackground;
            Root.BorderBrush = _editMode ? Theme.EditEdge : Theme.Hairline;
            Cursor = _editMode ? Cursors.SizeAll : Cursors.Arrow;
            EditHint.Visibility = _editMode ? Visibility.Visible : Visibility.Collapsed;
            CloseButton.Visibility = _editMode ? Visibility.Visible : Visibility.Collapsed;
            if (!_editMode)
            {
                // Locking saves immediately rather than debounced, so a position chosen in edit
                // mode is on disk as soon as the overlay locks.
                SaveNow();
            }
        }
    }

    public bool ClickThrough
    {
        get => _config.ClickThrough;
        set
        {
            // The value lives only in the config; ApplyInputStyles reads it back when computing
            // pass-through.
            _config.ClickThrough = value;
            ApplyInputStyles();
            SaveSoon();
        }
    }

    private void ApplyInputStyles()
    {
        // Click-through while locked so the overlay never steals focus from the game.
        var passThrough = !_startupComplete || (!_editMode && _config.ClickThrough);
        NativeMethods.ApplyOverlayStyles(_hwnd, passThrough);
    }

    private void ApplyScrim()
    {
        // The cast truncates: a scrim opacity of 0.5 gives 127, not 128. The edit background is
        // kept at least 238 opaque, so the panel stays visible while editing even with a faint
        // idle scrim.
        var alpha = (byte)(Math.Clamp(_config.ScrimOpacity, 0, 1) * 255);
        _idleBackground = Theme.Frozen(Theme.WithAlpha(Theme.Panel, alpha));
        _editBackground = Theme.Frozen(Theme.WithAlpha(Theme.Panel, Math.Max(alpha, (byte)238)));
        Root.Background = _editMode ? _editBackground : _idleBackground;
    }

    private double _preferredLeft = double.NaN;
    private double _preferredTop = double.NaN;
    private bool _suppressPositionSave;

    /// <summary>
    /// Position values stay NaN unless the config holds coordinates, and TryApplyPreferred treats
    /// NaN as no saved position.
    /// </summary>
    private void RestorePosition()
    {
        _preferredLeft = _config.Left;
        _preferredTop = _config.Top;

        // Try the saved position first. If it is off every display, fall back to the
        // primary work area for now and keep retrying the saved position.
        if (TryApplyPreferred())
        {
            return;
        }

        PlaceOnPrimary(persist: false);
        StartRestoreRetries();
    }

    /// <summary>
    /// Moves the window to the preferred position under suppression, and uses the native display
    /// check to accept the position or put the window back. The suppression flag is reset in
    /// finally, so an exception cannot leave position saving disabled.
    /// </summary>
    private bool TryApplyPreferred()
    {
        if (double.IsNaN(_preferredLeft) || double.IsNaN(_preferredTop))
        {
            return false;
        }

        var previousLeft = Left;
        var previousTop = Top;

        _suppressPositionSave = true;
        try
        {
            Left = _preferredLeft;
            Top = _preferredTop;
            UpdateLayout();
            if (NativeMethods.IsWindowOnADisplay(_hwnd))
            {
                return true;
            }

            // Put it back; the saved position stays preferred, and a later attempt or
            // the display-change event may still apply it.
            Left = previousLeft;
            Top = previousTop;
            return false;
        }
        finally
        {
            _suppressPositionSave = false;
        }
    }

    private void PlaceOnPrimary(bool persist)
    {
        // Without persist, LocationChanged is muted so the fallback spot is not recorded. With
        // persist, the event records the move and the block below records it again explicitly.
        _suppressPositionSave = !persist;
        try
        {
            PositionOnPrimaryWorkArea();
        }
        finally
        {
            _suppressPositionSave = false;
        }

        if (persist)
        {
            _preferredLeft = Left;
            _preferredTop = Top;
            _config.Left = Left;
            _config.Top = Top;
            SaveSoon();
        }
    }

    /// <summary>
    /// Works in physical pixels when a handle and both native rectangles are available; otherwise
    /// it falls back to WPF units. Example: a primary work area 2880 pixels wide against a WPF work
    /// area 1920 wide gives scale 1.5 and an inset of 36. The window sits bottom-right, but its top
    /// never goes above the work area top plus the inset.
    /// </summary>
    private void PositionOnPrimaryWorkArea()
    {
        if (_hwnd != nint.Zero
            && NativeMethods.TryGetPrimaryWorkArea(out var primary)
            && NativeMethods.TryGetWindowRect(_hwnd, out var frame))
        {
            // Work in physical pixels, scaling the inset by the primary display's factor.
            var scale = SystemParameters.WorkArea.Width > 0
                ? (primary.Right - primary.Left) / SystemParameters.WorkArea.Width
                : 1.0;
            var inset = (int)Math.Round(24 * scale);

            var w = Math.Max(1, frame.Right - frame.Left);
            var h = Math.Max(1, frame.Bottom - frame.Top);
            NativeMethods.MoveWindowTo(
                _hwnd,
                primary.Right - w - inset,
                Math.Max(primary.Top + inset, primary.Bottom - h - inset));
            return;
        }

        Left = SystemParameters.WorkArea.Right - ActualWidth - 24;
        Top = Math.Max(SystemParameters.WorkArea.Top + 24, SystemParameters.WorkArea.Bottom - ActualHeight - 24);
    }

    private DispatcherTimer? _restoreRetry;

    /// <summary>
    /// Allows at most 30 attempts two seconds apart, about a minute, then gives up with the
    /// fallback position in place. Any earlier retry timer is stopped first, so two timers never
    /// run at once.
    /// </summary>
    private void StartRestoreRetries()
    {
        _restoreRetry?.Stop();
        var attempts = 0;
        _restoreRetry = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
        _restoreRetry.Tick += (_, _) =>
        {
            attempts++;
            if (attempts > 30 || TryApplyPreferred())
            {
                _restoreRetry?.Stop();
            }
        };
        _restoreRetry.Start();
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // Marshals onto the window's dispatcher before touching the window. If the saved position
        // still fails and the window is off every display, it falls back without persisting, so
        // the saved position stays preferred.
        Dispatcher.InvokeAsync(() =>
        {
            if (TryApplyPreferred())
            {
                return;
            }

            if (!NativeMethods.IsWindowOnADisplay(_hwnd))
            {
                PlaceOnPrimary(persist: false);
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Stops pending restore retries first, so they cannot move the window back after the user
    /// asked for a reset.
    /// </summary>
    public void ResetPosition()
    {
        _config.OverlayVisible = true;
        Show();
        UpdateChordTarget();
        UpdateLayout();
        _restoreRetry?.Stop();
        PlaceOnPrimary(persist: true);
        SaveNow();
        NativeMethods.AssertTopmost(_hwnd);
    }

    public void ShowOverlay()
    {
        _config.OverlayVisible = true;
        Show();
        UpdateChordTarget();
        NativeMethods.AssertTopmost(_hwnd);
        SaveSoon();
    }

    public void HideOverlay()
    {
        _config.OverlayVisible = false;
        Hide();
        UpdateChordTarget();
        SaveSoon();
    }

    /// <summary>
    /// Only arms the drag; the window does not move until OnDragMove passes the threshold.
    /// Capturing the mouse keeps move and release events coming even when the pointer leaves the
    /// window.
    /// </summary>
    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        if (!_editMode)
        {
            return;
        }

        _dragging = true;
        _dragArmed = false;
        _dragOrigin = e.GetPosition(this);
        CaptureMouse();
    }

    private void OnDragMove(object sender, MouseEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        var p = e.GetPosition(this);
        var dx = p.X - _dragOrigin.X;
        var dy = p.Y - _dragOrigin.Y;

        if (!_dragArmed)
        {
            // Ignore tiny movements so a plain click doesn't nudge the window.
            if (Math.Abs(dx) < DragThresholdPx && Math.Abs(dy) < DragThresholdPx)
            {
                return;
            }
            _dragArmed = true;
        }

        // The window moves by the offset, which carries the origin point back under the pointer,
        // so each later event's dx and dy is only the movement since the last step.
        Left += dx;
        Top += dy;
    }

    private void OnDragEnd(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        // LocationChanged has already copied the final position into the config, so this only
        // forces the write.
        CancelDrag();
        SaveNow();
    }

    private void CancelDrag()
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        _dragArmed = false;
        // Capture is released only if held, since CancelDrag is also called from EditMode and the
        // close button.
        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }
    }

    private void SaveSoon()
    {
        // Stop then Start restarts the one-second interval, pushing the save back on every call.
        _saveDebounce.Stop();
        _saveDebounce.Start();
    }

    private void SaveNow()
    {
        _saveDebounce.Stop();
        ConfigStore.Save(_config);
    }

    /// <summary>
    /// Unsubscribing from the static DisplaySettingsChanged event matters, because a static event
    /// keeps a reference to the window alive. Saving is skipped if Initialise never finished.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _market.BoardChanged -= OnBoardChanged;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _hotKey?.Dispose();
        _hookWatchdog?.Stop();
        _chord.Dispose();
        _restoreRetry?.Stop();
        if (_startupComplete)
        {
            SaveNow();
        }

        base.OnClosed(e);
    }
}
