/*
 * Merges quotes from three push streams and Yahoo REST polling into one QuoteBoard, all driven by
 * one DispatcherTimer. Stream callbacks and background REST tasks never touch the board or
 * scheduling fields directly. They enqueue closures on a concurrent inbox, and the 250 ms timer
 * drains it on the dispatcher thread. On every fourth tick the timer re-syncs subscriptions,
 * watches the sockets for silence and starts any REST work that is due, each kind guarded by an
 * in-flight flag and by one shared rate-limit pause. Callers construct the service, call Start,
 * supply SetSymbols and optionally SetFinnhubKey, and listen to BoardChanged.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows.Threading;
using Microsoft.Win32;
using TradingOverlay.Diagnostics;

namespace TradingOverlay.Market;

/// <summary>
/// Coordinates the three ways quotes flow into the board and keeps the app frugal with them.
///
/// Traffic model:
/// - Yahoo quotes come from ONE websocket carrying every ticker. A silent connection while a
///   market is open is declared dead and re-established.
/// - Session state is re-evaluated locally every second.
/// - REST snapshots of the whole list run once a minute while the Yahoo stream is alive and every
///   15 seconds while it is not. Symbols the streams have left quiet are polled every 3 seconds.
/// - Charts refresh every five minutes, once a minute while snapshots keep failing, at most two
///   at a time. Their failures stay out of the status panel.
/// - Crypto prices come from Coinbase's public ticker websocket. The optional Finnhub backup
///   applies only to U.S.-listed symbols and claims at most 50 of them.
///
/// Waking from sleep reconnects the streams and refreshes immediately.
/// </summary>
public sealed class MarketDataService : IDisposable
{
    /// <summary>
    /// Upper bound on concurrent chart requests, checked against the size of _chartsInFlight before
    /// each chart is started.
    /// </summary>
    private const int MaxChartsInFlight = 2;
    /// <summary>
    /// Only the first 50 U.S.-listed symbols, in the board's order, are handed to Finnhub. Any
    /// beyond that get no Finnhub trades or quotes.
    /// </summary>
    private const int FinnhubSymbolLimit = 50;

    public QuoteBoard Board { get; } = new();

    public event Action<IReadOnlyCollection<string>>? BoardChanged;
    public event Action? FeedStatusChanged;

    public bool HasFinnhub => _finnhub is not null;

    private readonly Func<DateTimeOffset> _clock;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Cross-thread handoff: socket events and Task.Run continuations enqueue work here, and
    /// OnTimer runs it in FIFO order. A task's result closure is therefore always applied before
    /// the closure its finally block enqueues.
    /// </summary>
    private readonly ConcurrentQueue<Action> _inbox = new();
    private readonly YahooRestClient _rest = new();
    private readonly YahooStreamClient _yahoo = new();
    private readonly CoinbaseStreamClient _coinbase = new();
    private FinnhubClient? _finnhub;
    /// <summary>
    /// Coinbase error texts already logged. Each distinct message is written to the log once for
    /// the life of the service.
    /// </summary>
    private readonly HashSet<string> _coinbaseErrors = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancelled in Dispose. Every background REST task takes its token, so pending requests and
    /// Finnhub's paced loop stop there.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Next time each watched symbol's chart may be fetched. Removing a key here also stops a chart
    /// that is still in flight from being rescheduled.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _chartDue = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _chartsInFlight = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a Finnhub-format symbol back to the board's own symbol. It is rebuilt whenever the
    /// claimed set changes, and trades for unmapped symbols are dropped.
    /// </summary>
    private readonly Dictionary<string, string> _fromFinnhubSymbol = new(StringComparer.OrdinalIgnoreCase);
    private string[] _finnhubSymbols = [];
    private static readonly TimeSpan SnapshotInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan FallbackSnapshotInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ChartInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FallbackChartInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan FinnhubQuoteInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FastPollInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan StreamQuietFor = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan CoinbaseSilenceLimit = TimeSpan.FromSeconds(60);

    private string[] _symbols = [];
    private string[] _coinbaseProducts = [];
    private DateTimeOffset _snapshotDue;
    private DateTimeOffset _finnhubQuoteDue;
    /// <summary>
    /// Shared rate-limit pause: until this time, snapshots, fast polls and charts do not start.
    /// RefreshNow clears it.
    /// </summary>
    private DateTimeOffset _restPausedUntil;
    private DateTimeOffset _lastStreamKick;
    private DateTimeOffset _fastDue;
    private DateTimeOffset? _coinbaseConnectedAt;
    private DateTimeOffset _lastCoinbaseKick;
    private bool _snapshotInFlight;
    private bool _fastInFlight;
    private bool _finnhubQuotesInFlight;
    /// <summary>
    /// Consecutive failed full snapshots. It drives Backoff, switches charts to the one-minute
    /// interval at two or more, and resets on the next success.
    /// </summary>
    private int _quoteFailures;
    /// <summary>
    /// Counts timer ticks. With a 250 ms interval, EverySecond runs on ticks 0, 4, 8 and so on, so
    /// the first tick already schedules work.
    /// </summary>
    private int _ticks;
    private bool _started;
    private bool _disposed;

    public MarketDataService(Dispatcher dispatcher, Func<DateTimeOffset>? clock = null)
    {
        // The clock can be injected, so every due-time comparison can be driven by a supplied time
        // source instead of the wall clock.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        _timer.Tick += (_, _) => OnTimer();

        // Ticks are only queued here. The board changes on the next timer drain and is reported
        // through TakeDirty on that same tick.
        _yahoo.PricingReceived += (pricing, at) => _inbox.Enqueue(() => Board.ApplyYahooTick(pricing, at));
        _yahoo.StateChanged += (state, error) => _inbox.Enqueue(() =>
        {
            AppLog.Write($"Yahoo stream {state}" + (error is not null ? ": " + error : null));
            Board.Feeds.YahooStream = state;
            if (state == SocketState.Connected)
            {
                // The connect time is the starting point for WatchYahooStream's silence check
                // until the first message arrives.
                Board.Feeds.YahooConnectedAt = _clock();
                Board.Feeds.YahooStreamError = null;
            }
            else if (error is not null) Board.Feeds.YahooStreamError = error;
            FeedStatusChanged?.Invoke();
        });
        _coinbase.TickReceived += (tick, at) => _inbox.Enqueue(() => Board.ApplyCoinbaseTick(tick.ProductId, tick, at));
        _coinbase.StateChanged += (state, error) => _inbox.Enqueue(() =>
        {
            AppLog.Write($"Coinbase stream {state}" + (error is not null ? ": " + error : null));
            Board.Feeds.CoinbaseStream = state;
            if (state == SocketState.Connected)
            {
                // Kept privately, not on Feeds. WatchCoinbase uses it as the silence baseline
                // before any Coinbase message.
                _coinbaseConnectedAt = _clock();
                Board.Feeds.CoinbaseError = null;
            }
            else if (error is not null) Board.Feeds.CoinbaseError = error;
            FeedStatusChanged?.Invoke();
        });
        _coinbase.StreamError += message => _inbox.Enqueue(() =>
        {
            if (_coinbaseErrors.Add(message)) AppLog.Write("Coinbase: " + message);
        });

        // SystemEvents is static and keeps this handler, and with it the whole service, alive
        // until Dispose unsubscribes.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    public void Start()
    {
        // Idempotent, and refused after Dispose, so the timer and sockets are never restarted on a
        // disposed service.
        if (_started || _disposed) return;
        _started = true;
        // Makes the first full snapshot due at once. ScheduleSnapshot still waits until SetSymbols
        // has supplied a non-empty list.
        _snapshotDue = _clock();
        _yahoo.Start();
        _coinbase.Start();
        _timer.Start();
    }

    public void SetSymbols(IReadOnlyList<string> symbols)
    {
        // Copied into a new array instead of kept by reference. A snapshot task already in flight
        // holds the old array and requests exactly what it captured.
        _symbols = [.. symbols];
        var now = _clock();
        Board.SetSymbols(_symbols, now);
        _yahoo.SetSymbols(_symbols);
        // Drops chart schedules for removed symbols, compared case-insensitively. A chart in
        // flight for one of them then finishes without being rescheduled.
        foreach (var removed in _chartDue.Keys.Where(k => !_symbols.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
            _chartDue.Remove(removed);
        // TryAdd leaves existing symbols on their current schedule and makes only new ones due
        // now. For example, going from [AAPL] to [AAPL, MSFT] fetches just MSFT's chart
        // immediately.
        foreach (var symbol in _symbols) _chartDue.TryAdd(symbol, now);
        _snapshotDue = now;
        SyncFinnhubSymbols();
    }

    public void SetFinnhubKey(string? apiKey)
    {
        // State is cleared before the old client is disposed, so the _finnhub == client checks in
        // its pending callbacks already fail.
        var previous = _finnhub;
        _finnhub = null;
        _finnhubSymbols = [];
        _fromFinnhubSymbol.Clear();
        // The old client's queued callbacks stay gated behind _finnhub == client and are ignored.
        if (previous is not null) _ = previous.DisposeAsync().AsTask();

        Board.Feeds.FinnhubEnabled = apiKey is not null;
        Board.Feeds.FinnhubStream = SocketState.Idle;
        Board.Feeds.FinnhubError = null;

        if (apiKey is not null)
        {
            // Each handler captures this particular client. Comparing it to _finnhub by reference
            // discards events that arrive after another key, or no key, has replaced it.
            var client = new FinnhubClient(apiKey);
            client.TradeReceived += (trade, at) => _inbox.Enqueue(() =>
            {
                if (_finnhub == client && _fromFinnhubSymbol.TryGetValue(trade.Symbol, out var local))
                    Board.ApplyFinnhubTrade(local, trade, at);
            });
            client.StateChanged += (state, error) => _inbox.Enqueue(() =>
            {
                if (_finnhub != client) return;
                AppLog.Write($"Finnhub stream {state}" + (error is not null ? ": " + error : null));
                Board.Feeds.FinnhubStream = state;
                if (state == SocketState.Connected) Board.Feeds.FinnhubError = null;
                else if (error is not null) Board.Feeds.FinnhubError = error;
                FeedStatusChanged?.Invoke();
            });
            client.StreamError += message => _inbox.Enqueue(() =>
            {
                if (_finnhub != client) return;
                Board.Feeds.FinnhubError = message;
                FeedStatusChanged?.Invoke();
            });
            _finnhub = client;
            client.Start();
            _finnhubQuoteDue = _clock();
            // Because _finnhubSymbols was just emptied, any U.S.-listed symbols on the board count
            // as a change, and the new client receives its subscription list here.
            SyncFinnhubSymbols();
        }
        FeedStatusChanged?.Invoke();
    }

    // --- User-initiated work ---------------------------------------------------------------

    /// <summary>Pull data now: after adding a ticker, changing a key, or waking.</summary>
    public void RefreshNow()
    {
        var now = _clock();
        _snapshotDue = now;
        _restPausedUntil = default; // an explicit refresh overrides a 429 pause
        _finnhubQuoteDue = now;
        // Every chart becomes due, but ScheduleCharts still starts at most two at a time, oldest
        // first.
        foreach (var key in _chartDue.Keys.ToList()) _chartDue[key] = now;
        _fastDue = now;
        _yahoo.Reconnect("Refreshed.");
        _coinbase.Reconnect("Refreshed.");
        _finnhub?.Reconnect("Refreshed.");
    }

    /// <summary>One-shot chart for the entry box. Never added to the polled set.</summary>
    public async Task<LookupResult> LookupAsync(string text, CancellationToken cancellationToken)
    {
        // Returns at the first stage that yields an answer: a direct quote, then a chart, then a
        // company-name search.
        var symbol = SymbolRules.Normalize(text);
        if (symbol.Length == 0) return new LookupResult(null, [], "Type a symbol or a company name.");

        // Network and rate-limit failures in this first stage are ignored, and the chart stage is
        // tried next.
        if (SymbolRules.IsValidSyntax(symbol))
            try
            {
                var quotes = await _rest.GetQuotesAsync([symbol], cancellationToken).ConfigureAwait(false);
                // The result must carry the requested symbol, after any alias correction, and
                // either a price or a non-empty quote type to count as a real listing.
                var direct = MatchRequested(quotes, [symbol])
                    .FirstOrDefault(q => string.Equals(q.Info.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
                                         && (q.Price is not null || q.Info.QuoteType.Length > 0));
                if (direct is not null)
                    return new LookupResult(direct.Info, [], null);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or RateLimitedException)
            {
            }

        if (SymbolRules.IsValidSyntax(symbol))
            try
            {
                var chart = await _rest.GetChartAsync(symbol, cancellationToken).ConfigureAwait(false);
                // The chart's info is relabelled with the typed symbol, in case Yahoo answered
                // under another name.
                return new LookupResult(chart.Snapshot.Info with { Symbol = symbol }, [], null);
            }
            catch (SymbolNotFoundException)
            {
                // Not a ticker. Fall through to name search.
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or RateLimitedException)
            {
                // Unlike the first stage, a network failure here ends the lookup with a message
                // and no name search.
                return new LookupResult(null, [], "Could not reach Yahoo Finance: " + ex.Message);
            }

        try
        {
            // Searches with the raw text, not the normalized symbol. Input that fails symbol
            // syntax comes straight here.
            var matches = await _rest.SearchAsync(text, cancellationToken).ConfigureAwait(false);
            return new LookupResult(null, matches,
                matches.Count == 0 ? "No symbol or company matches \"" + text.Trim() + "\"." : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or RateLimitedException)
        {
            return new LookupResult(null, [], "Search failed: " + ex.Message);
        }
    }

    /// <summary>Feed health lines for the status flyout.</summary>
    public IReadOnlyList<string> DescribeFeeds()
    {
        var feeds = Board.Feeds;
        // Always returns four rows in a fixed order: Yahoo stream, Yahoo snapshots, Coinbase,
        // Finnhub.
        var rows = new List<string>(4);
        rows.Add(feeds.YahooStream switch
        {
            SocketState.Connected =>
                Board.YahooStreamAlive ? "Yahoo live stream: connected" : "Yahoo live stream: connected, but silent",
            SocketState.Idle => "Yahoo live stream: idle (no tickers)",
            _ => "Yahoo live stream: reconnecting" + ErrorSuffix(feeds.YahooStreamError),
        });
        // Snapshots show as failing only when the latest failure is newer than the latest success.
        // A failure followed by a success reads "OK at".
        rows.Add(feeds.RestLastFailureAt is { } failed && (feeds.RestLastSuccessAt is null || failed > feeds.RestLastSuccessAt)
            ? "Yahoo snapshots: failing" + ErrorSuffix(feeds.RestError)
            : "Yahoo snapshots: " + (feeds.RestLastSuccessAt is { } at ? "OK at " + TimeText.Clock(at) : "waiting"));
        rows.Add(feeds.CoinbaseStream switch
        {
            SocketState.Connected => "Coinbase crypto stream: connected",
            SocketState.Idle => "Coinbase crypto stream: idle (no crypto tickers)",
            _ => "Coinbase crypto stream: reconnecting" + ErrorSuffix(feeds.CoinbaseError),
        });
        rows.Add(!feeds.FinnhubEnabled ? "Finnhub backup: off (add a key in Settings)"
            : feeds.FinnhubStream == SocketState.Connected ? "Finnhub backup: connected"
            : "Finnhub backup: " + (feeds.FinnhubStream == SocketState.Idle ? "idle (no US tickers)" : "reconnecting")
              + ErrorSuffix(feeds.FinnhubError));
        return rows;
    }

    // --- The pump --------------------------------------------------------------------------

    private void OnTimer()
    {
        // Drains at most 5000 actions per tick, so a burst of ticks cannot hold the dispatcher
        // indefinitely. The rest wait for the next tick 250 ms later.
        for (var i = 0; i < 5000 && _inbox.TryDequeue(out var action); i++)
        {
            // An action that throws is dropped, and the actions after it still run.
            try { action(); }
            catch (Exception) { }
        }

        if (_ticks++ % 4 == 0)
            EverySecond();

        // Reports the symbols the drained actions and the clock evaluation marked as changed, once
        // per tick.
        var dirty = Board.TakeDirty();
        if (dirty.Count > 0) BoardChanged?.Invoke(dirty);
    }

    private void EverySecond()
    {
        var now = _clock();
        // Copies the socket's last-message time onto the board before EvaluateClock runs.
        Board.Feeds.YahooLastMessageAt = _yahoo.LastMessageAt;
        Board.EvaluateClock(now);
        // Subscriptions are re-synced before the watchers and schedulers, so new crypto or U.S.
        // symbols are subscribed in the same second they appear.
        SyncFinnhubSymbols();
        SyncCoinbaseProducts();
        WatchYahooStream(now);
        WatchCoinbase(now);
        ScheduleSnapshot(now);
        ScheduleFastPoll(now);
        ScheduleCharts(now);
        ScheduleFinnhubQuotes(now);
    }

    private void WatchYahooStream(DateTimeOffset now)
    {
        // Silence only counts while the socket reports Connected and some market is trading. A
        // quiet stream outside trading hours is left alone.
        if (_yahoo.State != SocketState.Connected || !Board.AnyTrading()) return;
        var last = _yahoo.LastMessageAt ?? Board.Feeds.YahooConnectedAt;
        // The second condition throttles reconnects. After a kick, another can come only once the
        // limit has passed again, even if the stream stays silent.
        if (last is { } at && now - at > QuoteBoard.StreamSilenceLimit && now - _lastStreamKick > QuoteBoard.StreamSilenceLimit)
        {
            _lastStreamKick = now;
            _yahoo.Reconnect("No prices for 90 seconds while a market is open.");
        }
    }

    private void WatchCoinbase(DateTimeOffset now)
    {
        if (_coinbase.State != SocketState.Connected || _coinbaseProducts.Length == 0) return;
        // Crypto trades around the clock, so a minute without any message since connecting means the socket is dead.
        var last = TickerState.Latest(_coinbase.LastMessageAt, _coinbaseConnectedAt);
        // Same throttle as the Yahoo watcher: at most one Coinbase reconnect per 60 seconds.
        if (last is { } at && now - at > CoinbaseSilenceLimit && now - _lastCoinbaseKick > CoinbaseSilenceLimit)
        {
            _lastCoinbaseKick = now;
            _coinbase.Reconnect("No trades for 60 seconds.");
        }
    }

    private void SyncCoinbaseProducts()
    {
        var products = Board.CryptoSymbols().ToArray();
        // SequenceEqual is order-sensitive, so the same products in a different order are also
        // resent to the socket.
        if (products.SequenceEqual(_coinbaseProducts, StringComparer.OrdinalIgnoreCase)) return;
        _coinbaseProducts = products;
        _coinbase.SetProducts(products);
    }

    private void ScheduleFastPoll(DateTimeOffset now)
    {
        // It only asks for quiet symbols, so with healthy streams it does nothing and its request
        // rate is independent of how many tickers are watched.
        if (_fastInFlight || now < _fastDue || now < _restPausedUntil) return;
        // Asks the board for symbols without stream data for the last 8 seconds. With healthy
        // streams this is empty and no request is made.
        var symbols = Board.SymbolsNeedingPoll(now, StreamQuietFor).ToArray();
        if (symbols.Length == 0) return;
        _fastInFlight = true;
        var token = _lifetime.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                var snapshots = MatchRequested(
                    await _rest.GetQuotesAsync(symbols, token).ConfigureAwait(false), symbols);
                var at = _clock();
                _inbox.Enqueue(() =>
                {
                    foreach (var snapshot in snapshots) Board.ApplySnapshot(snapshot, at);
                    // A fast poll records a REST success but does not clear RestError or
                    // _quoteFailures. Only a full snapshot resets those.
                    Board.Feeds.RestLastSuccessAt = at;
                });
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (RateLimitedException)
            {
                _inbox.Enqueue(() =>
                {
                    // Sets the shared pause, which also holds back full snapshots and charts for
                    // two minutes.
                    _restPausedUntil = _clock() + TimeSpan.FromMinutes(2);
                    AppLog.Write("Yahoo is rate limiting quote polls; pausing them for 2 minutes.");
                });
            }
            catch (Exception) { }
            finally
            {
                _inbox.Enqueue(() =>
                {
                    _fastInFlight = false;
                    // The next fast poll is timed from completion, not from the start, so a slow
                    // request leaves 3 seconds of idle time before the next one.
                    _fastDue = _clock() + FastPollInterval;
                });
            }
        }, token);
    }

    /// <summary>
    /// Yahoo may answer a request under a different symbol than the one asked for, which would
    /// leave the board waiting on a quote it already has under another name. Only the symbol is
    /// corrected, and only when the alias is unambiguous: a short `&lt;quote&gt;=X` answer for a
    /// requested `USD&lt;quote&gt;=X` pair, or a single leftover answer for a single unanswered request.
    /// </summary>
    internal static IReadOnlyList<QuoteSnapshot> MatchRequested(
        IReadOnlyList<QuoteSnapshot> results, IReadOnlyCollection<string> requested)
    {
        var wanted = new HashSet<string>(requested, StringComparer.OrdinalIgnoreCase);
        var unmatched = new HashSet<string>(requested, StringComparer.OrdinalIgnoreCase);
        // Unmatched starts as every requested symbol and loses each one some result answered under
        // its own name.
        foreach (var quote in results) unmatched.Remove(quote.Info.Symbol);

        var matched = new List<QuoteSnapshot>(results.Count);
        // Leftovers are results under names that were never requested. They are dropped unless one
        // of the two alias rules applies.
        var leftovers = results.Where(r => !wanted.Contains(r.Info.Symbol)).ToList();
        matched.AddRange(results.Where(r => wanted.Contains(r.Info.Symbol)));

        foreach (var leftover in leftovers)
        {
            var symbol = leftover.Info.Symbol;
            string? alias = null;
            // FX rule. For example, requesting USDJPY=X and getting back JPY=X (five characters,
            // ending =X) renames the result to USDJPY=X.
            if (symbol.Length == 5 && symbol.EndsWith("=X", StringComparison.OrdinalIgnoreCase)
                && unmatched.Contains("USD" + symbol))
                alias = "USD" + symbol;
            else if (leftovers.Count == 1 && unmatched.Count == 1)
                alias = unmatched.First();
            if (alias is null) continue;
            unmatched.Remove(alias);
            // Only the symbol changes. The rest of the snapshot is kept as is, and the alias is
            // upper-cased.
            matched.Add(leftover with { Info = leftover.Info with { Symbol = alias.ToUpperInvariant() } });
        }
        return matched;
    }

    private void ScheduleSnapshot(DateTimeOffset now)
    {
        if (_snapshotInFlight || _symbols.Length == 0 || now < _snapshotDue || now < _restPausedUntil) return;
        _snapshotInFlight = true;
        // Captures the current array. SetSymbols swaps in a new array instead of mutating this
        // one, so the request and MatchRequested see a consistent list.
        var symbols = _symbols;
        var token = _lifetime.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                var results = await _rest.GetQuotesAsync(symbols, token).ConfigureAwait(false);
                var snapshots = MatchRequested(results, symbols);
                var at = _clock();
                _inbox.Enqueue(() =>
                {
                    foreach (var snapshot in snapshots) Board.ApplySnapshot(snapshot, at);
                    if (_quoteFailures > 0)
                        AppLog.Write($"Yahoo snapshots recovered after {_quoteFailures} failures.");
                    Board.Feeds.RestLastSuccessAt = at;
                    Board.Feeds.RestError = null;
                    _quoteFailures = 0;
                    FeedStatusChanged?.Invoke();
                });
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                var failedAt = _clock();
                _inbox.Enqueue(() =>
                {
                    _quoteFailures++;
                    // Only the first failure in a run is logged. Later ones update only the status
                    // fields.
                    if (_quoteFailures == 1)
                        AppLog.Write("Yahoo snapshots failing: " + ex.Message);
                    Board.Feeds.RestLastFailureAt = failedAt;
                    Board.Feeds.RestError = ex.Message;
                    // Only rate limiting sets the pause, lengthened by Backoff. Other failures
                    // retry at the normal 15-second or one-minute interval.
                    if (ex is RateLimitedException) _restPausedUntil = failedAt + Backoff(_quoteFailures);
                    FeedStatusChanged?.Invoke();
                });
            }
            finally
            {
                _inbox.Enqueue(() =>
                {
                    _snapshotInFlight = false;
                    // While the Yahoo stream delivers, these are a reconcile and once a minute is enough. Polling speeds up
                    // the moment the stream goes silent, so nothing is missed.
                    _snapshotDue = _clock() + (Board.YahooStreamAlive ? SnapshotInterval : FallbackSnapshotInterval);
                });
            }
        }, token);
    }

    private void ScheduleCharts(DateTimeOffset now)
    {
        // During a rate-limit pause no chart starts, though charts already in flight finish.
        if (now < _restPausedUntil) return;
        // Oldest-due first, a few at a time: Yahoo answers 429 to many parallel chart requests.
        foreach (var (symbol, due) in _chartDue.OrderBy(kv => kv.Value))
        {
            // Stops scanning as soon as two charts are in flight. Because entries are ordered by
            // due time, the most overdue symbols get the free slots.
            if (_chartsInFlight.Count >= MaxChartsInFlight) return;
            if (due <= now && !_chartsInFlight.Contains(symbol)) StartChart(symbol);
        }
    }

    private void StartChart(string symbol)
    {
        _chartsInFlight.Add(symbol);
        var token = _lifetime.Token;
        _ = Task.Run(async () =>
        {
            TimeSpan? next = null;
            try
            {
                var chart = await _rest.GetChartAsync(symbol, token).ConfigureAwait(false);
                var at = _clock();
                _inbox.Enqueue(() => Board.ApplyChart(symbol, chart, at));
            }
            catch (SymbolNotFoundException ex)
            {
                _inbox.Enqueue(() => Board.MarkError(symbol, ex.Message));
                // Unknown symbols are marked as errors on the board and retried only after 30
                // minutes.
                next = TimeSpan.FromMinutes(30);
            }
            catch (RateLimitedException)
            {
                // Besides delaying this chart by two minutes, this pauses all REST polling for two
                // minutes.
                _inbox.Enqueue(() => _restPausedUntil = _clock() + TimeSpan.FromMinutes(2));
                next = TimeSpan.FromMinutes(2);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            // Other chart failures are retried after 30 seconds and kept out of the status panel.
            catch (Exception) { next = TimeSpan.FromSeconds(30); }
            finally
            {
                _inbox.Enqueue(() =>
                {
                    _chartsInFlight.Remove(symbol);
                    if (!_chartDue.ContainsKey(symbol)) return;
                    // A specific failure delay wins. After a success, charts refresh every minute
                    // once two or more snapshots have failed in a row, and otherwise every five
                    // minutes.
                    var due = next ?? (_quoteFailures >= 2 ? FallbackChartInterval : ChartInterval);
                    _chartDue[symbol] = _clock() + due;
                });
            }
        }, token);
    }

    private void ScheduleFinnhubQuotes(DateTimeOffset now)
    {
        // Pattern matching copies the current client into finnhub. The loop keeps using it even if
        // the key changes, and its results are then discarded by the reference checks.
        if (_finnhub is not { } finnhub || _finnhubQuotesInFlight || now < _finnhubQuoteDue) return;
        var targets = _finnhubSymbols.ToArray();
        if (targets.Length == 0)
        {
            // With no claimed symbols, checks again in 30 seconds instead of waiting the full five
            // minutes.
            _finnhubQuoteDue = now + TimeSpan.FromSeconds(30);
            return;
        }
        _finnhubQuotesInFlight = true;
        var token = _lifetime.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var symbol in targets)
                {
                    try
                    {
                        // Quotes are fetched one symbol at a time. With the 1.1-second pause
                        // below, 50 claimed symbols take at least 55 seconds per round.
                        var quote = await finnhub.GetQuoteAsync(SymbolRules.ToFinnhubSymbol(symbol), token).ConfigureAwait(false);
                        if (quote is not null)
                        {
                            var at = _clock();
                            _inbox.Enqueue(() =>
                            {
                                if (_finnhub == finnhub) Board.ApplyFinnhubQuote(symbol, quote, at);
                            });
                        }
                    }
                    catch (ApiKeyRejectedException ex)
                    {
                        _inbox.Enqueue(() =>
                        {
                            if (_finnhub != finnhub) return;
                            Board.Feeds.FinnhubError = ex.Message;
                            FeedStatusChanged?.Invoke();
                        });
                        // A rejected key ends the whole round. The next round still follows five
                        // minutes after this one finishes.
                        return;
                    }
                    catch (RateLimitedException) { return; }
                    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
                    {
                    }
                    await Task.Delay(1100, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                _inbox.Enqueue(() =>
                {
                    _finnhubQuotesInFlight = false;
                    // Measured from the end of the round, so a full round plus five minutes passes
                    // between starts.
                    _finnhubQuoteDue = _clock() + FinnhubQuoteInterval;
                });
            }
        }, token);
    }

    private void SyncFinnhubSymbols()
    {
        if (_finnhub is null) return;
        // Take keeps the board's order, so which 50 symbols are claimed depends on the order
        // UsListedSymbols yields them.
        var claimed = Board.UsListedSymbols().Take(FinnhubSymbolLimit).ToArray();
        if (claimed.SequenceEqual(_finnhubSymbols, StringComparer.OrdinalIgnoreCase)) return;
        _finnhubSymbols = claimed;
        _fromFinnhubSymbol.Clear();
        foreach (var symbol in claimed) _fromFinnhubSymbol[SymbolRules.ToFinnhubSymbol(symbol)] = symbol;
        _finnhub.SetSymbols(claimed.Select(SymbolRules.ToFinnhubSymbol));
        // A changed claim makes a fresh quote round due at once, so newly claimed symbols get a
        // Finnhub quote without waiting for the normal interval.
        _finnhubQuoteDue = _clock();
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
            _inbox.Enqueue(RefreshNow);
    }

    /// <summary>
    /// Doubles from 15 seconds: 1 failure gives 15 s, 2 give 30 s, 3 give 60 s, 4 give 120 s, and 5
    /// or more give 240 s. Callers pass the count after incrementing it, so it is at least 1.
    /// </summary>
    private static TimeSpan Backoff(int failures) =>
        TimeSpan.FromSeconds(Math.Min(300, 15 * Math.Pow(2, Math.Min(failures, 5) - 1)));

    private static string ErrorSuffix(string? error) => string.IsNullOrWhiteSpace(error) ? string.Empty : " (" + error + ")";

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Detached first, so a resume event cannot queue a refresh into a service that is shutting
        // down.
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _timer.Stop();
        // Cancelling before disposing the sockets stops pending REST requests and the Finnhub
        // quote loop from waiting on them.
        _lifetime.Cancel();
        var disposals = new List<Task> { _yahoo.DisposeAsync().AsTask(), _coinbase.DisposeAsync().AsTask() };
        if (_finnhub is not null) disposals.Add(_finnhub.DisposeAsync().AsTask());
        // Waits at most two seconds for the three socket clients to close. Failures and timeouts
        // are ignored so Dispose always completes.
        try { Task.WhenAll(disposals).Wait(TimeSpan.FromSeconds(2)); } catch { }
        _rest.Dispose();
        _lifetime.Dispose();
    }
}
