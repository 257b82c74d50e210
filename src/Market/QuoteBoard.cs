/*
 * Keeps one state per ticker, keyed case-insensitively, plus a list in the user's order that
 * drives display and every per-row pass. Snapshots, charts, three streaming feeds and Finnhub
 * quotes flow in through the Apply methods, each ignoring symbols no longer on the board and
 * writing into source-specific fields before marking the row dirty. EvaluateClock then recomputes
 * each row's session, the Yahoo stream's liveness, the row's active source and its status, in that
 * order, because each step reads what the previous one set. Callers drain changed rows with
 * TakeDirty, and spark lines are thinned to one point per five-minute bucket.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TradingOverlay.Market;

// Owns every ticker's state: merges snapshots, charts and streamed ticks per symbol, picks the source
// each row shows, and marks the rows whose display must be refreshed.
public sealed class QuoteBoard {
    // A point inside the current 5-minute bucket replaces the last one rather than adding to it, so a
    // busy tape cannot flood the buffer.
    private const int SparkBucketSeconds = 300;
    /// <summary>
    /// When the live spark exceeds this, the oldest points are cut until half remains, so 701
    /// points drop 351 and keep 350; a chart merge also keeps at most this many chart points.
    /// </summary>
    private const int SparkCapacity = 700;
    /// <summary>
    /// While any row is trading, a connected Yahoo socket counts as alive only if it was heard from
    /// within this window.
    /// </summary>
    public static readonly TimeSpan StreamSilenceLimit = TimeSpan.FromSeconds(90);
    /// <summary>
    /// A trading row with no live stream behind it turns stale after this long without news.
    /// </summary>
    public static readonly TimeSpan TradingStaleAfter = TimeSpan.FromSeconds(150);
    /// <summary>
    /// Any row with a price turns stale after this long without news, whatever its stream state.
    /// </summary>
    public static readonly TimeSpan AnyStaleAfter = TimeSpan.FromMinutes(20);
    // A secondary feed starts carrying a row only after the primary has been silent for this long.
    public static readonly TimeSpan FailoverLead = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Lookups ignore case, so "aapl" and "AAPL" share one state, which keeps the casing of the
    /// symbol that created it.
    /// </summary>
    private readonly Dictionary<string, TickerState> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Same state objects as the dictionary, in the order last passed to SetSymbols.
    /// </summary>
    private readonly List<TickerState> _ordered = new();
    /// <summary>
    /// A set, so many updates to one row between drains yield a single entry.
    /// </summary>
    private readonly HashSet<string> _dirty = new(StringComparer.OrdinalIgnoreCase);

    public FeedHealth Feeds { get; } = new();
    public IReadOnlyList<TickerState> Tickers => _ordered;
    /// <summary>
    /// Only EvaluateClock writes this, so it lags socket changes until the next clock pass.
    /// </summary>
    public bool YahooStreamAlive { get; private set; }
    public bool FinnhubStreamAlive => Feeds.FinnhubEnabled && Feeds.FinnhubStream == SocketState.Connected;
    public bool CoinbaseStreamAlive => Feeds.CoinbaseStream == SocketState.Connected;

    public TickerState? Find(string symbol) => _states.GetValueOrDefault(symbol);

    /// <summary>
    /// Existing states are reused, so prices and sparks survive a reorder; only new symbols get a
    /// fresh state stamped with now, and every kept symbol is marked dirty so its row is redrawn.
    /// </summary>
    public void SetSymbols(IEnumerable<string> symbols, DateTimeOffset now) {
        var ordered = new List<TickerState>();
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string symbol in symbols) {
            // A repeated symbol, in any casing, keeps its first position only.
            if (!keep.Add(symbol)) continue;
            if (!_states.TryGetValue(symbol, out TickerState? state)) {
                state = new TickerState(symbol, now);
                _states[symbol] = state;
            }
            ordered.Add(state);
            _dirty.Add(symbol);
        }
        // The keys are copied first because removing from a dictionary while enumerating its keys
        // throws; dropped symbols make later responses for them fall through the Apply guards.
        foreach (string removed in _states.Keys.Where(k => !keep.Contains(k)).ToList())
            _states.Remove(removed);
        // Refilled in place, so the list handed out through Tickers stays the same object.
        _ordered.Clear();
        _ordered.AddRange(ordered);
    }

    /// <summary>
    /// Copies and clears in one step so a change made after the copy waits for the next drain; an
    /// empty set returns a shared empty array.
    /// </summary>
    public IReadOnlyCollection<string> TakeDirty() {
        if (_dirty.Count == 0)
            return Array.Empty<string>();
        string[] result = _dirty.ToArray();
        _dirty.Clear();
        return result;
    }

    public IReadOnlyList<string> UsListedSymbols() =>
        _ordered.Where(s => s.Info?.IsUsListedEquity == true).Select(s => s.Symbol).ToList();

    public IReadOnlyList<string> CryptoSymbols() =>
        _ordered.Where(s => s.Info?.IsCrypto == true).Select(s => s.Symbol).ToList();

    // Trading rows not served by Coinbase whose latest streamed tick is at least quietFor old.
    public IReadOnlyList<string> SymbolsNeedingPoll(DateTimeOffset now, TimeSpan quietFor) {
        var result = new List<string>();
        foreach (TickerState state in _ordered) {
            if (state.Error != null || state.Info == null || !IsTrading(state)) continue;
            if (state.ActiveSource == QuoteSource.Coinbase) continue;
            // The Finnhub tick only counts while Finnhub is the row's active source; a row that
            // has never ticked has no stamp and is always polled.
            DateTimeOffset? lastTick = TickerState.Latest(state.YahooTickAt,
                state.ActiveSource == QuoteSource.Finnhub ? state.FinnhubTickAt : null);
            // With quietFor of 30 seconds, a tick 10 seconds old skips the row and one 45 seconds
            // old adds it.
            if (lastTick is DateTimeOffset stamp && now - stamp < quietFor) continue;
            result.Add(state.Symbol);
        }
        return result;
    }

    public void ApplySnapshot(QuoteSnapshot snapshot, DateTimeOffset receivedAt) {
        if (!_states.TryGetValue(snapshot.Info.Symbol, out TickerState? state)) {
            return; // user changed the symbol while the request was in flight
        }
        // Info and session are replaced wholesale, and the receive time gates ApplyChart from
        // overwriting these values for the next three minutes.
        state.Info = snapshot.Info;
        state.SnapshotSession = snapshot.Session;
        state.QuoteSnapshotAt = receivedAt;
        ApplySnapshotValues(state, snapshot, receivedAt);
    }

    public void ApplyChart(string symbol, ChartData chart, DateTimeOffset receivedAt) {
        if (!_states.TryGetValue(symbol, out TickerState? state)) {
            return; // user changed the symbol while the request was in flight
        }
        // A chart without trading periods leaves the earlier periods in place.
        if (chart.Periods != null) {
            state.Periods = chart.Periods;
        }
        // Chart history forms the base and only live points newer than the chart's last point are
        // kept after it.
        state.Spark = MergeSpark(chart.Points, state.Spark);

        // Chart info fills in only when no snapshot has arrived yet, and carries the row's own
        // symbol casing.
        state.Info ??= chart.Snapshot.Info with { Symbol = state.Symbol };
        // A snapshot at 10:00 and a chart at 10:02 keep the snapshot's values; a chart at 10:04
        // applies its own; the session is taken from the chart only when no snapshot was ever
        // received.
        if (state.QuoteSnapshotAt == null || receivedAt - state.QuoteSnapshotAt.Value > TimeSpan.FromMinutes(3)) {
            if (state.QuoteSnapshotAt == null) state.SnapshotSession = chart.Snapshot.Session;
            ApplySnapshotValues(state, chart.Snapshot, receivedAt);
        } else {
            // a recent direct snapshot is richer; keep its values
            state.Error = null;
            _dirty.Add(state.Symbol);
        }
    }

    public void ApplyYahooTick(YahooPricing pricing, DateTimeOffset receivedAt) {
        if (!_states.TryGetValue(pricing.Symbol, out TickerState? state)) {
            return; // symbol switched since this connection formed
        }
        // Stamped before the price check, so even a priceless message counts as activity for
        // polling and failover.
        state.YahooTickAt = receivedAt;
        if (pricing.Price is not double price) return;

        MarketSession session = ClassifyTick(state, pricing.Time, pricing.MarketHours);
        bool extended = session is MarketSession.Pre or MarketSession.Post or MarketSession.Overnight;
        if (extended) {
            SetExtended(state, price, pricing.Time, session);
        } else {
            // An out-of-order regular tick is dropped entirely: no spark point and no redraw.
            if (state.YahooPriceTime != null && pricing.Time < state.YahooPriceTime.Value) return;
            state.YahooPrice = price;
            state.YahooPriceTime = pricing.Time;
            state.YahooChange = pricing.Change;
            state.YahooChangePercent = pricing.ChangePercent;
            if (pricing.DayHigh is double dayHigh) state.DayHigh = dayHigh;
            if (pricing.DayLow is double dayLow) state.DayLow = dayLow;
            if (pricing.PreviousClose is double previousClose) state.PreviousClose = previousClose;
            ExtendRange(state, price);
        }

        // Extended-hours prices feed the spark as well.
        AddSparkPoint(state, pricing.Time, price);
        state.Error = null;
        _dirty.Add(state.Symbol);
    }

    public void ApplyFinnhubTrade(string symbol, FinnhubTrade trade, DateTimeOffset receivedAt) {
        if (!_states.TryGetValue(symbol, out TickerState? state)) {
            return; // symbol switched since this connection formed
        }
        state.FinnhubTickAt = receivedAt;
        // Finnhub prices are always stored, but the shared display fields (extended price, day
        // range, spark) only change while Finnhub is the active source.
        bool primary = state.ActiveSource == QuoteSource.Finnhub;
        // Trades carry no market-hours code, so one is derived from the row's session using the
        // codes ClassifyTick reads; Closed or Unknown map to 4, which ClassifyTick treats as
        // overnight unless trading periods cover the trade time.
        int marketHours = SessionFor(state, trade.Time) switch {
            MarketSession.Regular => 1,
            MarketSession.Pre => 0,
            MarketSession.Post => 2,
            _ => 4,
        };
        MarketSession session = ClassifyTick(state, trade.Time, marketHours);
        bool extended = session is MarketSession.Pre or MarketSession.Post or MarketSession.Overnight;
        if (extended) {
            if (primary) SetExtended(state, trade.Price, trade.Time, session);
        } else {
            if (state.FinnhubPriceTime != null && trade.Time < state.FinnhubPriceTime.Value) return;
            state.FinnhubPrice = trade.Price;
            state.FinnhubPriceTime = trade.Time;
            if (primary) ExtendRange(state, trade.Price);
        }
        if (primary) AddSparkPoint(state, trade.Time, trade.Price);
        _dirty.Add(state.Symbol);
    }

    public void ApplyCoinbaseTick(string symbol, CoinbaseTick tick, DateTimeOffset receivedAt) {
        if (!_states.TryGetValue(symbol, out TickerState? state)) {
            return; // symbol switched since this connection formed
        }
        // The receive stamp is updated even when the tick is then rejected as out of order.
        state.CoinbaseTickAt = receivedAt;
        if (state.CoinbasePriceTime != null && tick.Time < state.CoinbasePriceTime.Value) return;
        state.CoinbasePrice = tick.Price;
        state.CoinbasePriceTime = tick.Time;
        // Each 24-hour figure keeps its previous value when a tick omits it.
        state.CoinbaseOpen24h = tick.Open24h ?? state.CoinbaseOpen24h;
        state.CoinbaseHigh24h = tick.High24h ?? state.CoinbaseHigh24h;
        state.CoinbaseLow24h = tick.Low24h ?? state.CoinbaseLow24h;

        // Coinbase ticks only reach the spark while Coinbase is the row's active source.
        if (state.ActiveSource == QuoteSource.Coinbase)
            AddSparkPoint(state, tick.Time, tick.Price);
        state.Error = null;
        _dirty.Add(state.Symbol);
    }

    public void ApplyFinnhubQuote(string symbol, FinnhubQuote quote, DateTimeOffset receivedAt) {
        if (!_states.TryGetValue(symbol, out TickerState? state)) {
            return;
        }
        state.FinnhubQuoteAt = receivedAt;
        // These only fill gaps and never overwrite values from snapshots or Yahoo ticks.
        state.PreviousClose ??= quote.PreviousClose;
        state.DayHigh ??= quote.High;
        state.DayLow ??= quote.Low;
        // The quote's price is taken when no Finnhub price time exists yet, or when the quote is
        // strictly newer; an untimed quote is used only before any timed price.
        if (quote.Current is double current
            && (state.FinnhubPriceTime is not DateTimeOffset since
                || (quote.Time is DateTimeOffset quoteTime && quoteTime > since))) {
            state.FinnhubPrice = current;
            state.FinnhubPriceTime = quote.Time;
        }
        _dirty.Add(state.Symbol);
    }

    public void MarkError(string symbol, string message) {
        if (!_states.TryGetValue(symbol, out TickerState? state)) {
            return;
        }
        // The message stays until a snapshot, chart, Yahoo price tick or Coinbase tick clears it.
        state.Error = message;
        _dirty.Add(symbol);
    }

    public void EvaluateClock(DateTimeOffset now) {
        // Sessions are set first because IsTrading reads the stored session, and anyTrading then
        // decides how strictly the Yahoo stream is judged.
        bool anyTrading = false;
        foreach (TickerState state in _ordered) {
            MarketSession session = SessionFor(state, now);
            if (session != state.Session) {
                state.Session = session;
                _dirty.Add(state.Symbol);
            }
            anyTrading |= IsTrading(state);
        }

        // Falling back to the connect time gives a new connection the full silence window before
        // its first message.
        DateTimeOffset? lastYahooMessage = Feeds.YahooLastMessageAt ?? Feeds.YahooConnectedAt;
        // Connected and trading with the last message 100 seconds ago means not alive; outside
        // trading a connected socket is alive however quiet.
        YahooStreamAlive = Feeds.YahooStream == SocketState.Connected
                           && (!anyTrading
                               || (lastYahooMessage != null && now - lastYahooMessage.Value < StreamSilenceLimit));

        // Source is chosen before status because ComputeStatus reads the ActiveSource set here.
        foreach (TickerState state in _ordered) {
            QuoteSource source = ChooseSource(state, now);
            if (source != state.ActiveSource) {
                state.ActiveSource = source;
                _dirty.Add(state.Symbol);
            }
            RowStatus status = ComputeStatus(state, now);
            if (status != state.Status) {
                state.Status = status;
                _dirty.Add(state.Symbol);
            }
        }
    }

    /// <summary>
    /// Reads sessions stored by the last EvaluateClock rather than computing them.
    /// </summary>
    public bool AnyTrading() => _ordered.Any(IsTrading);

    /// <summary>
    /// Crypto is always regular; other instruments use covering trading periods, then the
    /// snapshot's session, then periods again, so for futures the snapshot session outranks the
    /// periods; nothing known gives Unknown.
    /// </summary>
    internal static MarketSession SessionFor(TickerState state, DateTimeOffset now) {
        if (state.Info?.IsCrypto == true) {
            return MarketSession.Regular;
        }
        if (state.Info?.QuoteType != "FUTURE" && state.Periods is TradingPeriods periods && periods.Covers(now))
            return periods.SessionAt(now);
        if (state.SnapshotSession != MarketSession.Unknown) return state.SnapshotSession;
        return state.Periods is TradingPeriods tradingWindow && tradingWindow.Covers(now)
            ? tradingWindow.SessionAt(now)
            : MarketSession.Unknown;
    }

    /// <summary>
    /// Extended sessions count as trading only for instruments that trade pre and post market.
    /// </summary>
    internal static bool IsTrading(TickerState state) =>
        state.Session switch {
            MarketSession.Regular => true,
            MarketSession.Pre or MarketSession.Post or MarketSession.Overnight => state.Info?.HasPrePost == true,
            _ => false,
        };

    /// <summary>
    /// Crypto uses Coinbase once its stream is alive and a price exists; Finnhub is only considered
    /// for US-listed equities with a Finnhub price while its stream is alive, and takes over at
    /// once when the Yahoo stream is judged dead.
    /// </summary>
    private QuoteSource ChooseSource(TickerState state, DateTimeOffset now) {
        DateTimeOffset Later(DateTimeOffset? a, DateTimeOffset b) => a is DateTimeOffset t && t > b ? t : b;

        if (state.Info?.IsCrypto == true) {
            return CoinbaseStreamAlive && state.CoinbasePrice != null ? QuoteSource.Coinbase : QuoteSource.Yahoo;
        }
        if (!FinnhubStreamAlive || state.Info?.IsUsListedEquity != true || state.FinnhubPrice == null) {
            return QuoteSource.Yahoo;
        }
        if (!YahooStreamAlive) return QuoteSource.Finnhub;

        // Two clocks, because the moment a stream dies and the moment its socket notices are different
        // by a whole TCP/TLS timeout, so the backup feed takes over once the primary has gone quiet.
        DateTimeOffset since = state.YahooTickAt ?? Later(Feeds.YahooConnectedAt, state.AddedAt);
        bool yahooQuiet = now - since > FailoverLead;
        bool finnhubLive = state.FinnhubTickAt is DateTimeOffset last && now - last < FailoverLead;
        if (state.Session != MarketSession.Regular || !yahooQuiet || !finnhubLive) return QuoteSource.Yahoo;

        return QuoteSource.Finnhub;
    }

    private RowStatus ComputeStatus(TickerState state, DateTimeOffset now) {
        // Without a price a row shows its error, or Loading for its first 60 seconds after being
        // added and Stale after that.
        if (state.Price == null) {
            if (state.Error != null) return RowStatus.Error;
            return now - state.AddedAt > TimeSpan.FromSeconds(60) ? RowStatus.Stale : RowStatus.Loading;
        }
        // A row never heard from gets the largest span and so is stale.
        TimeSpan sinceHeard = state.LastHeardAt is DateTimeOffset heard ? now - heard : TimeSpan.MaxValue;
        // A live Yahoo stream counts for every row; Finnhub counts only for US-listed equities.
        bool fresh = YahooStreamAlive
                     || (FinnhubStreamAlive && state.Info?.IsUsListedEquity == true)
                     || state.ActiveSource == QuoteSource.Coinbase;
        if (sinceHeard > AnyStaleAfter) return RowStatus.Stale;
        // A trading row without a live stream last heard 3 minutes ago is Stale; at 2 minutes it
        // falls through.
        if (!fresh && IsTrading(state) && sinceHeard > TradingStaleAfter) return RowStatus.Stale;

        // Extended and closed sessions show Closed even while prices arrive; Unknown falls
        // through.
        if (state.Session is MarketSession.Pre or MarketSession.Post or MarketSession.Closed or MarketSession.Overnight) return RowStatus.Closed;
        if (state.ActiveSource == QuoteSource.Finnhub) return RowStatus.Backup;
        // A missing delay compares as false and shows Live.
        return state.Info?.DelayMinutes > 0 ? RowStatus.Delayed : RowStatus.Live;
    }

    // ---- HELPERS ----

    private void ApplySnapshotValues(TickerState state, QuoteSnapshot snapshot, DateTimeOffset receivedAt) {
        // Shared by ApplySnapshot and ApplyChart; clears any error and stamps the HTTP receive
        // time.
        state.Error = null;
        state.YahooRestAt = receivedAt;

        // Never replace a fresher streamed price with an older HTTP reading.
        if (snapshot.Price is double price
            && (state.YahooPriceTime == null
                || snapshot.PriceTime == null
                || snapshot.PriceTime >= state.YahooPriceTime.Value)) {
            state.YahooPrice = price;
            state.YahooChange = snapshot.Change;
            state.YahooChangePercent = snapshot.ChangePercent;
            // A snapshot without a price time still replaces the price but keeps the stream's time
            // as the ordering clock.
            state.YahooPriceTime = snapshot.PriceTime ?? state.YahooPriceTime;
        }
        // A zero previous close or day high/low is a placeholder, not a price.
        if (snapshot.PreviousClose is double previous && previous > 0) state.PreviousClose = snapshot.PreviousClose;
        if (snapshot.DayHigh is double high && high > 0) state.DayHigh = snapshot.DayHigh;
        if (snapshot.DayLow is double low && low > 0) state.DayLow = snapshot.DayLow;

        // Keep the day range covering the live price when it is no older than the snapshot and from
        // the same half day.
        if (state.YahooPrice is double liveYahoo && state.YahooPriceTime is DateTimeOffset liveAt
            && snapshot.PriceTime is DateTimeOffset snap && liveAt >= snap
            && liveAt - snap < TimeSpan.FromHours(12)) ExtendRange(state, liveYahoo);

        // Extended prices only apply to instruments with pre/post trading; the post price is used
        // in any session other than Pre or Regular, if no older than the regular price, and
        // missing times fall back to the receive time.
        if (snapshot.Info.HasPrePost) {
            if (snapshot.Session == MarketSession.Pre && snapshot.PrePrice is double pre) {
                SetExtended(state, pre, snapshot.PreTime ?? receivedAt, MarketSession.Pre);
            } else if (snapshot.Session is not (MarketSession.Pre or MarketSession.Regular)
                       && snapshot.PostPrice is double post
                       && (snapshot.PostTime == null || snapshot.PriceTime == null
                           || snapshot.PostTime >= snapshot.PriceTime)) {
                SetExtended(state, post, snapshot.PostTime ?? receivedAt, MarketSession.Post);
            }
        }

        _dirty.Add(state.Symbol);
    }

    internal static MarketSession ClassifyTick(TickerState state, DateTimeOffset time, int marketHours) {
        // A missing Info skips this test and falls through to periods or the feed's code.
        if (state.Info is { HasPrePost: false } || state.Info?.IsCrypto == true) {
            return MarketSession.Regular;
        }
        if (state.Periods is TradingPeriods periods && periods.Covers(time)) {
            MarketSession session = periods.SessionAt(time);
            // A tick landing in a closed period is classed as overnight.
            return session != MarketSession.Closed ? session : MarketSession.Overnight;
        }
        return marketHours switch {
            0 => MarketSession.Pre,
            1 => MarketSession.Regular,
            2 => MarketSession.Post,
            _ => MarketSession.Overnight,
        };
    }

    /// <summary>
    /// Only widens existing bounds; a missing high or low stays missing.
    /// </summary>
    private static void ExtendRange(TickerState state, double price) {
        if (state.DayHigh is double high && price > high) state.DayHigh = price;
        if (state.DayLow is double low && price < low) state.DayLow = price;
    }

    private static void SetExtended(TickerState state, double price, DateTimeOffset time, MarketSession session) {
        // Older extended prices are ignored; an equal timestamp overwrites.
        if (state.ExtTime != null && time < state.ExtTime.Value) return;
        state.ExtPrice = price;
        state.ExtTime = time;
        state.ExtSession = session;
    }

    internal static void AddSparkPoint(TickerState state, DateTimeOffset time, double price) {
        // Floors to the bucket start, so 10:07:42 becomes 10:05:00; a tick at 10:09:59 replaces
        // that point's price, 10:10:00 starts a new point and anything before the last bucket is
        // dropped.
        long bucket = time.ToUnixTimeSeconds() / SparkBucketSeconds * SparkBucketSeconds;
        List<SparkPoint> spark = state.Spark;
        if (spark.Count > 0) {
            SparkPoint last = spark[^1];
            long lastBucket = last.Time.ToUnixTimeSeconds() / SparkBucketSeconds * SparkBucketSeconds;
            if (bucket == lastBucket) {
                spark[^1] = last with { Price = price };
                return;
            }
            if (bucket < lastBucket) return;
        }
        spark.Add(new SparkPoint(DateTimeOffset.FromUnixTimeSeconds(bucket), price));
        if (spark.Count > SparkCapacity) spark.RemoveRange(0, spark.Count - SparkCapacity / 2);
    }

    /// <summary>
    /// Returns a new list; an empty chart keeps all live points, and the result can exceed capacity
    /// until the next AddSparkPoint trims it.
    /// </summary>
    private static List<SparkPoint> MergeSpark(IReadOnlyList<SparkPoint> chart, List<SparkPoint> live) {
        var merged = new List<SparkPoint>(chart.Count + 8);
        merged.AddRange(chart.Count <= SparkCapacity ? chart : chart.Skip(chart.Count - SparkCapacity));
        DateTimeOffset latest = merged.Count > 0 ? merged[^1].Time : DateTimeOffset.MinValue;
        foreach (SparkPoint point in live) {
            if (point.Time > latest) merged.Add(point);
        }
        return merged;
    }
}
