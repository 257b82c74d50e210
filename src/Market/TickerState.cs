using System;
using System.Collections.Generic;
using System.Linq;

namespace TradingOverlay.Market;

/// <summary>
/// Mutable per-ticker state. All fields are written on the UI thread only; background
/// code must marshal results before assigning.
/// </summary>
public sealed class TickerState
{
    /// <summary>
    /// Symbol and AddedAt are fixed at construction and never change for this ticker.
    /// </summary>
    internal TickerState(string symbol, DateTimeOffset addedAt)
    {
        Symbol = symbol;
        AddedAt = addedAt;
    }

    public string Symbol { get; }
    public DateTimeOffset AddedAt { get; }

    public InstrumentInfo? Info { get; internal set; }
    public string? Error { get; internal set; }

    // Regular-session snapshot (Yahoo).
    public MarketSession SnapshotSession { get; internal set; }
    public DateTimeOffset? QuoteSnapshotAt { get; internal set; }
    public double? PreviousClose { get; internal set; }
    public double? DayHigh { get; internal set; }
    public double? DayLow { get; internal set; }

    // Extended-hours overlay.
    public double? ExtPrice { get; internal set; }
    public DateTimeOffset? ExtTime { get; internal set; }
    public MarketSession ExtSession { get; internal set; }

    public MarketSession Session { get; internal set; }
    public RowStatus Status { get; internal set; }
    /// <summary>
    /// Starts as an empty list, so it is not null until something reassigns it.
    /// </summary>
    public List<SparkPoint> Spark { get; internal set; } = new();

    /// <summary>Regular-session bell times for the ticker exchange, when known.</summary>
    public TradingPeriods? Periods { get; internal set; }

    // The feed that last updated this ticker. Its price and change are shown
    // together so the move stays in context.
    public QuoteSource ActiveSource { get; internal set; } = QuoteSource.Yahoo;

    // Live per-feed quotes. Null = that feed is not tracking the ticker.
    public double? YahooPrice { get; internal set; }
    public double? YahooChange { get; internal set; }
    public double? YahooChangePercent { get; internal set; }
    public DateTimeOffset? YahooPriceTime { get; internal set; }
    public DateTimeOffset? YahooTickAt { get; internal set; }
    public DateTimeOffset? YahooRestAt { get; internal set; }

    public double? FinnhubPrice { get; internal set; }
    public DateTimeOffset? FinnhubPriceTime { get; internal set; }
    public DateTimeOffset? FinnhubTickAt { get; internal set; }
    public DateTimeOffset? FinnhubQuoteAt { get; internal set; }

    public double? CoinbasePrice { get; internal set; }
    public DateTimeOffset? CoinbasePriceTime { get; internal set; }
    public DateTimeOffset? CoinbaseTickAt { get; internal set; }
    public double? CoinbaseOpen24h { get; internal set; }
    public double? CoinbaseHigh24h { get; internal set; }
    public double? CoinbaseLow24h { get; internal set; }

    /// The feed's own reported 24-hour high/low once it has delivered one, so
    /// the range stays the real session range but never shrinks below the price.
    public double? RangeHigh => ActiveSource == QuoteSource.Coinbase && CoinbaseHigh24h is double high
        ? Math.Max(high, CoinbasePrice ?? high)
        : DayHigh;

    /// <summary>
    /// Mirrors RangeHigh: with low 95 and a live price of 93, the shown low becomes 93.
    /// </summary>
    public double? RangeLow => ActiveSource == QuoteSource.Coinbase && CoinbaseLow24h is double low
        ? Math.Min(low, CoinbasePrice ?? low)
        : DayLow;

    /// <summary>Most recent time any feed heard from this ticker.</summary>
    public DateTimeOffset? LastHeardAt => Latest(YahooTickAt, YahooRestAt, FinnhubTickAt, FinnhubQuoteAt, CoinbaseTickAt);

    /// <summary>The displayed price and the feed it came from.</summary>
    /// <remarks>
    /// The feed that last spoke for this ticker, falling back to another
    /// feed's price — real data beats a blank.
    /// </remarks>
    public double? Price => ActiveSource switch
    {
        QuoteSource.Finnhub => FinnhubPrice ?? YahooPrice,
        QuoteSource.Coinbase => CoinbasePrice ?? YahooPrice,
        _ => YahooPrice ?? FinnhubPrice ?? CoinbasePrice,
    };

    /// When the displayed price was current at its source.
    public DateTimeOffset? PriceTime
    {
        get
        {
            switch (ActiveSource)
            {
                // The active feed's time is used only while that feed has a price. Otherwise the
                // first set time in Yahoo, Finnhub, Coinbase order is returned.
                case QuoteSource.Finnhub when FinnhubPrice is not null: return FinnhubPriceTime;
                case QuoteSource.Coinbase when CoinbasePrice is not null: return CoinbasePriceTime;
                default: return YahooPriceTime ?? FinnhubPriceTime ?? CoinbasePriceTime;
            }
        }
    }

    /// <summary>
    /// Daily change worth showing. Crypto uses Coinbase's trailing 24-hour
    /// window. Yahoo uses its own reported change; everything else is
    /// measured against the previous close.
    /// </summary>
    public (double? Value, double? Percent) DayChange
    {
        get
        {
            var price = Price;
            // Without a displayed price no change is shown, even when a previous close is known.
            if (price is null) return (null, null);

            // The open must be above zero to avoid dividing by zero. For example, a price of 105
            // against an open of 100 gives a change of 5 and 5%.
            if (ActiveSource == QuoteSource.Coinbase && CoinbasePrice is not null && CoinbaseOpen24h is > 0)
            {
                var rollingChange = price.Value - CoinbaseOpen24h.Value;
                return (rollingChange, rollingChange / CoinbaseOpen24h.Value * 100);
            }

            // Both checks guarantee that price here is Yahoo's own, so Yahoo's change applies to
            // it.
            if (ActiveSource == QuoteSource.Yahoo && YahooPrice is not null && YahooChange is not null)
            {
                var value = YahooChange.Value;
                // The previous close is inferred from Yahoo's change. A price of 110 with a change
                // of 10 gives 100, so the fallback percent is 10%.
                var previousClose = price.Value - value;
                var percent = YahooChangePercent
                    ?? (previousClose != 0 ? value / previousClose * 100 : (double?)null);
                return (value, percent);
            }

            // The pattern rejects both null and zero, so the division below is never by zero.
            if (PreviousClose is > 0)
            {
                var value = price.Value - PreviousClose.Value;
                return (value, value / PreviousClose.Value * 100);
            }

            return (null, null);
        }
    }

    /// <summary>
    /// Null entries are skipped. The result is null when every entry is null or none are passed.
    /// </summary>
    internal static DateTimeOffset? Latest(params DateTimeOffset?[] times)
    {
        DateTimeOffset? best = null;
        foreach (var t in times)
            if (t is DateTimeOffset at && (best is null || at > best)) best = at;
        return best;
    }
}
