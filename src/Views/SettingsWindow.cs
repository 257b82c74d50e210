/*
 * Edits the shared AppConfig live: each change is written into the config and pushed to the market
 * service and the overlay, and ticker and key changes are also saved. The constructor first copies
 * the config and system state into the controls while _loading is set, then wires the handlers.
 * Every ticker edit goes through ApplySymbols, which normalizes the list, hands it to the market
 * service, rebuilds the overlay rows, saves, and redraws the list. When the window closes, it
 * drops its market event subscriptions and cancels _closing, so any pending lookup or key test
 * ends quietly.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using TradingOverlay.Configuration;
using TradingOverlay.Market;

namespace TradingOverlay.Views;

/// <summary>
/// Everything the overlay can be told, in one window.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// One row in either the ticker list or the suggestion list; a Name of "Loading…" marks a
    /// ticker whose instrument facts are not known yet, and OnBoardChanged looks for that exact
    /// text.
    /// </summary>
    public sealed record ListItem(string Symbol, string Name, string Detail);

    private readonly AppConfig _config;
    private readonly MarketDataService _market;
    private readonly OverlayWindow _overlay;
    /// <summary>
    /// Passed to every lookup and key test, and cancelled and disposed in the Closed handler.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Instrument facts from exact lookups, keyed case-insensitively, so a new row can be described
    /// before the market board has its own facts for that symbol.
    /// </summary>
    private readonly Dictionary<string, InstrumentInfo> _lookedUp =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True while the window is copying the configuration into its
    /// controls, so populating them does not immediately write back through the
    /// same event handlers the user's changes go through.</summary>
    private bool _loading = true;

    public SettingsWindow(AppConfig config, MarketDataService market, OverlayWindow overlay)
    {
        _config = config;
        _market = market;
        _overlay = overlay;
        InitializeComponent();

        ShowChangeBox.IsChecked = _config.ShowChange;
        ShowSparklineBox.IsChecked = _config.ShowSparkline;
        ShowExtendedBox.IsChecked = _config.ShowExtendedHours;
        ShowRangeBox.IsChecked = _config.ShowDayRange;
        ScaleSlider.Value = _config.Scale;
        ScrimSlider.Value = _config.ScrimOpacity;
        OpacitySlider.Value = _config.Opacity;
        ClickThroughBox.IsChecked = _config.ClickThrough;
        // Startup and shortcut state are read from Windows rather than from the config, so the
        // boxes show what is actually in place.
        StartupBox.IsChecked = StartupRegistration.IsEnabled();
        ShortcutBox.IsChecked = DesktopShortcut.Exists();
        UpdateSliderLabels();
        // A null message shows only the baseline text saying whether a key is saved.
        UpdateKeyStatus(null);

        RefreshList();
        RefreshFeedStatus();
        // From here on, ApplyOption passes changes through to the config.
        _loading = false;

        AddButton.Click += async (_, _) => await AddAsync();
        AddBox.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            // Marking Enter handled stops any other handler from acting on the same key press.
            e.Handled = true;
            await AddAsync();
        };
        AddSuggestionButton.Click += (_, _) => AddSelectedSuggestion();
        SuggestionList.MouseDoubleClick += (_, _) => AddSelectedSuggestion();
        DismissSuggestionsButton.Click += (_, _) => SuggestionPanel.Visibility = Visibility.Collapsed;

        MoveUpButton.Click += (_, _) => MoveSelected(-1);
        MoveDownButton.Click += (_, _) => MoveSelected(+1);
        RemoveButton.Click += (_, _) => RemoveSelected();
        TickerList.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Delete)
                return;
            e.Handled = true;
            RemoveSelected();
        };

        ShowChangeBox.Click += (_, _) => ApplyOption(() => _config.ShowChange = ShowChangeBox.IsChecked == true);
        ShowSparklineBox.Click += (_, _) => ApplyOption(() => _config.ShowSparkline = ShowSparklineBox.IsChecked == true);
        ShowExtendedBox.Click += (_, _) => ApplyOption(() => _config.ShowExtendedHours = ShowExtendedBox.IsChecked == true);
        ShowRangeBox.Click += (_, _) => ApplyOption(() => _config.ShowDayRange = ShowRangeBox.IsChecked == true);
        ScaleSlider.ValueChanged += (_, _) => ApplyOption(() => _config.Scale = ScaleSlider.Value);
        ScrimSlider.ValueChanged += (_, _) => ApplyOption(() => _config.ScrimOpacity = ScrimSlider.Value);
        OpacitySlider.ValueChanged += (_, _) => ApplyOption(() => _config.Opacity = OpacitySlider.Value);
        // This sets the overlay property directly and skips ApplyOption, so the _loading guard
        // does not apply.
        ClickThroughBox.Click += (_, _) => _overlay.ClickThrough = ClickThroughBox.IsChecked == true;

        StartupBox.Click += (_, _) => ApplyStartup();
        ShortcutBox.Click += (_, _) => ApplyShortcut();

        SaveKeyButton.Click += async (_, _) => await SaveKeyAsync();
        KeyBox.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            await SaveKeyAsync();
        };
        TestKeyButton.Click += async (_, _) => await TestKeyAsync();
        RemoveKeyButton.Click += (_, _) => RemoveKey();
        FinnhubLink.RequestNavigate += (_, e) =>
        {
            OpenInBrowser(e.Uri.AbsoluteUri);
            e.Handled = true;
        };

        ResetPositionButton.Click += (_, _) => _overlay.ResetPosition();
        RefreshButton.Click += (_, _) =>
        {
            _market.RefreshNow();
            AddStatus.Text = "Refreshing prices and reconnecting the live streams…";
        };
        CloseButton.Click += (_, _) => Close();

        // The market service outlives this window. Unsubscribe on close.
        _market.FeedStatusChanged += RefreshFeedStatus;
        _market.BoardChanged += OnBoardChanged;
        // The handlers are detached before the token is cancelled and disposed, so no feed or
        // board event reaches a closed window.
        Closed += (_, _) =>
        {
            _market.FeedStatusChanged -= RefreshFeedStatus;
            _market.BoardChanged -= OnBoardChanged;
            _closing.Cancel();
            _closing.Dispose();
        };

        // Focus waits for Loaded because the text box cannot take focus before the window is
        // shown.
        Loaded += (_, _) => AddBox.Focus();
    }

    // ---- The ticker list ---------------------------------------------------

    private async Task AddAsync()
    {
        var query = AddBox.Text.Trim();
        if (query.Length == 0)
        {
            AddStatus.Text = "Type a symbol such as AAPL or SHOP.TO, or a company name.";
            return;
        }
        // The 40-ticker cap is checked before the network lookup, so a full list costs no request.
        if (_config.Symbols.Count >= 40)
        {
            AddStatus.Text = "The overlay holds up to 40 tickers. Remove one first.";
            return;
        }

        // The button is re-enabled in finally, so a failed or cancelled lookup never leaves it
        // disabled.
        AddButton.IsEnabled = false;
        AddStatus.Text = "Looking up \"" + query + "\"…";
        SuggestionPanel.Visibility = Visibility.Collapsed;
        try
        {
            var result = await _market.LookupAsync(query, _closing.Token);
            if (result.Exact is { } exact)
            {
                // The box is cleared only when the symbol was actually added, so a duplicate
                // leaves the typed text in place.
                if (AddSymbol(exact.Symbol, exact))
                    AddBox.Clear();
                return;
            }

            if (result.Suggestions.Count > 0)
            {
                // The first match is preselected so that Add or a double-click works without first
                // clicking a row.
                SuggestionList.ItemsSource = result.Suggestions
                    .Select(m => new ListItem(m.Symbol, m.Name, $"{m.Type} · {m.Exchange}"))
                    .ToList();
                SuggestionList.SelectedIndex = 0;
                SuggestionPanel.Visibility = Visibility.Visible;
                AddStatus.Text = "\"" + query + "\" is not a symbol. Pick a match:";
                return;
            }

            // A lookup error message is preferred over the generic no-match text.
            AddStatus.Text = result.Error ?? "Nothing matched \"" + query + "\".";
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            AddButton.IsEnabled = true;
        }
    }

    private void AddSelectedSuggestion()
    {
        if (SuggestionList.SelectedItem is not ListItem item)
            return;
        // Suggestions carry no InstrumentInfo, so the row shows "Loading…" until the board
        // supplies facts.
        if (AddSymbol(item.Symbol, info: null))
        {
            SuggestionPanel.Visibility = Visibility.Collapsed;
            AddBox.Clear();
        }
    }

    private bool AddSymbol(string symbol, InstrumentInfo? info)
    {
        // Normalizing before the duplicate check lets different spellings of the same symbol count
        // as duplicates.
        symbol = SymbolRules.Normalize(symbol);
        if (_config.Symbols.Contains(symbol, StringComparer.OrdinalIgnoreCase))
        {
            AddStatus.Text = symbol + " is already on the overlay.";
            return false;
        }
        if (info is not null)
            _lookedUp[symbol] = info;

        _config.Symbols.Add(symbol);
        ApplySymbols(symbol);

        // With DelayMinutes 15 and a name, the status reads "Added X — Name. Its exchange delays
        // this feed by 15 minutes."; when info is null, only "Added X." is shown.
        var delay = info is { DelayMinutes: > 0 }
            ? $" Its exchange delays this feed by {info.DelayMinutes} minutes."
            : string.Empty;
        AddStatus.Text = $"Added {symbol}{(info is null ? string.Empty : " — " + info.Name)}.{delay}";
        return true;
    }

    private void MoveSelected(int offset)
    {
        var from = TickerList.SelectedIndex;
        var to = from + offset;
        // Moves that would leave the list are ignored: with 3 symbols, moving index 0 up gives -1
        // and moving index 2 down gives 3, and both return.
        if (from < 0 || to < 0 || to >= _config.Symbols.Count)
            return;
        (_config.Symbols[from], _config.Symbols[to]) = (_config.Symbols[to], _config.Symbols[from]);
        // Selection follows the moved symbol to its new position.
        ApplySymbols(_config.Symbols[to]);
    }

    private void RemoveSelected()
    {
        if (TickerList.SelectedItem is not ListItem item)
            return;
        var index = TickerList.SelectedIndex;
        _config.Symbols.RemoveAll(s => string.Equals(s, item.Symbol, StringComparison.OrdinalIgnoreCase));
        // The row now at the removed index is selected, or the last row if the removed one was
        // last: removing index 2 of 3 leaves 2 rows and selects Min(2, 1) = 1.
        var select = _config.Symbols.Count == 0
            ? null
            : _config.Symbols[Math.Min(index, _config.Symbols.Count - 1)];
        ApplySymbols(select);
        AddStatus.Text = "Removed " + item.Symbol + ".";
    }

    private void ApplySymbols(string? select)
    {
        // The order is fixed: the market service and overlay get the normalized list first, then
        // it is saved, then the list control is rebuilt from it.
        _config.Symbols = AppConfig.NormalizeSymbols(_config.Symbols);
        _market.SetSymbols(_config.Symbols);
        _overlay.RebuildRows();
        ConfigStore.Save(_config);
        RefreshList(select);
    }

    private void RefreshList(string? select = null)
    {
        // With no symbol given, the current selection is kept across the rebuild.
        select ??= (TickerList.SelectedItem as ListItem)?.Symbol;
        var items = _config.Symbols.Select(symbol =>
        {
            // Board facts take priority over the cached lookup, which only fills the gap until the
            // board has them.
            var info = _market.Board.Find(symbol)?.Info ?? _lookedUp.GetValueOrDefault(symbol);
            if (info is null)
                return new ListItem(symbol, "Loading…", string.Empty);
            var detail = SymbolRules.DescribeQuoteType(info.QuoteType) + " · " + info.ExchangeName;
            if (info.DelayMinutes > 0)
                detail += $" · {info.DelayMinutes} min delay";
            return new ListItem(symbol, info.Name, detail);
        }).ToList();

        TickerList.ItemsSource = items;
        if (select is not null)
        {
            TickerList.SelectedItem = items.FirstOrDefault(i =>
                string.Equals(i.Symbol, select, StringComparison.OrdinalIgnoreCase));
            if (TickerList.SelectedItem is not null)
                TickerList.ScrollIntoView(TickerList.SelectedItem);
        }
    }

    private void OnBoardChanged(IReadOnlyCollection<string> dirty)
    {
        // Nothing is done until RefreshList has built the list at least once.
        if (TickerList.ItemsSource is not IEnumerable<ListItem> items)
            return;
        // Only rebuild when a row that was showing "Loading…" now has instrument
        // facts to show. Rebuilding on every refresh would reset the selection a
        // user is reading.
        if (items.Any(i => i.Name == "Loading…" && _market.Board.Find(i.Symbol)?.Info is not null))
            RefreshList();
    }

    // ---- Options -----------------------------------------------------------

    private void ApplyOption(Action change)
    {
        // While the constructor is populating controls, events from that population must not write
        // back into the config.
        if (_loading)
            return;
        change();
        UpdateSliderLabels();
        _overlay.ApplySettingsFromConfig();
    }

    private void UpdateSliderLabels()
    {
        // Slider values are fractions shown as percentages: 0.85 becomes "85%", formatted in the
        // invariant culture so the text does not vary with regional settings.
        ScaleText.Text = (ScaleSlider.Value * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        ScrimText.Text = (ScrimSlider.Value * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        OpacityText.Text = (OpacitySlider.Value * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    private void ApplyStartup()
    {
        var enable = StartupBox.IsChecked == true;
        var ok = StartupRegistration.SetEnabled(enable);
        // The box is re-read from the registry, so it shows what Windows holds even when
        // SetEnabled failed.
        StartupBox.IsChecked = StartupRegistration.IsEnabled();
        StartupStatus.Text = ok
            ? enable
                ? "Trading Overlay will start when you sign in."
                : "Trading Overlay will not start automatically."
            : "Windows did not accept the change. Try again, or check that the Run key is not blocked by policy.";
    }

    private void ApplyShortcut()
    {
        var create = ShortcutBox.IsChecked == true;
        // The outcome is reported in the same StartupStatus text as the startup option.
        var ok = create ? DesktopShortcut.Create() : DesktopShortcut.Remove();
        ShortcutBox.IsChecked = DesktopShortcut.Exists();
        StartupStatus.Text = ok
            ? create
                ? "Desktop shortcut created."
                : "Desktop shortcut removed."
            : "Windows would not update the desktop shortcut. Check the desktop folder is writable, then try again.";
    }

    // ---- Finnhub backup ----------------------------------------------------

    private async Task SaveKeyAsync()
    {
        var key = KeyBox.Password.Trim();
        // A key shorter than 8 characters or containing whitespace is rejected before anything is
        // stored.
        if (key.Length < 8 || key.Any(char.IsWhiteSpace))
        {
            KeyStatus.Text = "Paste the API key from your Finnhub dashboard first.";
            return;
        }
        // The key is encrypted, saved and given to the market service before the test runs, so it
        // stays saved even if the test then fails.
        _config.FinnhubKeyProtected = SecretStore.Protect(key);
        ConfigStore.Save(_config);
        _market.SetFinnhubKey(key);
        // The password box is cleared so the plain key does not stay in the control.
        KeyBox.Clear();
        KeyStatus.Text = "Key saved, encrypted for your Windows account. Testing it…";
        try
        {
            var (ok, message) = await FinnhubClient.TestKeyAsync(key, _closing.Token);
            UpdateKeyStatus(message, ok);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task TestKeyAsync()
    {
        var typed = KeyBox.Password.Trim();
        // A typed key is tested in preference to the saved one and is not saved by testing.
        var key = typed.Length > 0
            ? typed
            : SecretStore.TryUnprotect(_config.FinnhubKeyProtected);
        if (key is null)
        {
            KeyStatus.Text = "No key to test. Paste one above.";
            return;
        }
        TestKeyButton.IsEnabled = false;
        KeyStatus.Text = "Testing…";
        try
        {
            var (ok, message) = await FinnhubClient.TestKeyAsync(key, _closing.Token);
            UpdateKeyStatus(message, ok);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            TestKeyButton.IsEnabled = true;
        }
    }

    private void RemoveKey()
    {
        _config.FinnhubKeyProtected = null;
        ConfigStore.Save(_config);
        _market.SetFinnhubKey(null);
        KeyBox.Clear();
        UpdateKeyStatus("Key removed. The overlay runs on Yahoo Finance alone.");
    }

    private void UpdateKeyStatus(string? message, bool ok = true)
    {
        // A key counts as present only if the stored value can be decrypted.
        var present = SecretStore.TryUnprotect(_config.FinnhubKeyProtected) is not null;
        var baseline = present ? "A key is saved (encrypted)." : "No key saved; Finnhub backup is off.";
        // A failed test shows the message followed by the baseline text; a successful one shows
        // only the message, and Trim removes the trailing space left by the empty baseline.
        KeyStatus.Text = message is null ? baseline : (message + " " + (ok ? string.Empty : baseline)).Trim();
        RemoveKeyButton.IsEnabled = present;
    }

    // ---- Status ------------------------------------------------------------

    private void RefreshFeedStatus() =>
        FeedStatus.Text = string.Join(Environment.NewLine, _market.DescribeFeeds());

    private static void OpenInBrowser(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with the default browser instead of
            // trying to run it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // No browser association is unusual on Windows; the visible text
            // still tells the user where to go.
        }
    }
}
