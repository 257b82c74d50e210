using System.Globalization;
using System.Linq;
using TradingOverlay.Design;
using TradingOverlay.Market;

namespace TradingOverlay.Controls;

/// <summary>Decides what a row shows. It only reads the state, so it has no state of its own and can be shared.</summary>
public static class RowPresenter
{
    private const string Minus = "−";      // U+2212

    public static RowView Build(TickerState state, RowOptions options, DateTimeOffset now)
    {
        var info = state.Info;
        // Without info or a hint, two decimals are used. The clamp keeps the "N" format between 0
        // and 6.
        int decimals = Math.Clamp(info?.PriceHint ?? 2, 0, 6);

        double? price = state.Price;
        (double? change, double? percent) = state.DayChange;
        var dayDirection = DirectionOf(change, decimals);
        (string? tag, TagKind tagKind) = TagFor(state);

        string? extLabel = null;
        string? extPriceText = null;
        string? extPercentText = null;
        Direction extDirection = Direction.Unknown;
        if (options.ShowExtended && ShowsExtended(state) &&
            state.ExtPrice is { } extPrice)
        {
            // Every session other than Pre and Overnight is labeled after hours.
            extLabel = state.ExtSession switch {
                MarketSession.Pre => "PM",
                MarketSession.Overnight => "OVN",
                _ => "AH" };
            extPriceText = FormatPrice(extPrice, decimals);
            // The percentage is always measured on the regular close, not the day's
            // change, so it reads the same wherever it is shown.
            if (price is double regular && regular > 0)
            {
                double extChange = extPrice - regular;
                // For example, a close of 100 and an extended price of 101.5 give "+1.50%".
                // Without a positive regular price, the percent stays null and the direction
                // Unknown.
                extPercentText = FormatPercent(extChange / regular * 100);
                extDirection = DirectionOf(extChange, decimals);
            }
        }

        string? rangeHigh = null, rangeLow = null;
        double? rangePosition = null;
        if (state.RangeHigh is { } high && state.RangeLow is { } low && high >= low)
        {
            if (options.ShowDayRange)
            {
                rangeHigh = FormatPrice(high, decimals);
                rangeLow = FormatPrice(low, decimals);
            }
            // High must exceed low here to avoid dividing by zero. The clamp keeps a price outside
            // the stored range at an end. For example, low 100, high 110 and price 104 give 0.4.
            if (price is double current && high > low)
                rangePosition = Math.Clamp((current - low) / (high - low), 0, 1);
        }

        return new RowView(
            Symbol: state.Symbol,
            Caption: info?.Name ?? (state.Error != null ? "Unknown symbol" : "Loading…"),
            Tag: tag,
            TagKind: tagKind,
            PriceText: price is double p ? FormatPrice(p, decimals) : "--",
            Unit: UnitFor(info),
            Direction: dayDirection,
            ChangeText: options.ShowChange && change is double c ? FormatSigned(c, decimals) : null,
            PercentText: options.ShowChange && percent is double pct ? FormatPercent(pct) : null,
            ExtLabel: extLabel,
            ExtPriceText: extPriceText,
            ExtPercentText: extPercentText,
            ExtDirection: extDirection,
            HighText: rangeHigh,
            LowText: rangeLow,
            RangePosition: rangePosition,
            Spark: options.ShowSparkline ? BuildSpark(state, options.ShowExtended) : null,
            Dimmed: state.Status
                is RowStatus.Error or RowStatus.Closed or RowStatus.Stale,
            Tooltip: BuildTooltip(state, now));
    }

    // Formatting

    /// <summary>The unsigned number for a cell, for example "152.30" and "1,234.50".</summary>
    public static string FormatPrice(double value, int decimals)
        => value.ToString("N" + Math.Clamp(decimals, 0, 6),
                          CultureInfo.InvariantCulture);

    /// <summary>The number for a change, with a grouped thousands column and a plus or minus sign unless it rounds to zero.</summary>
    public static string FormatSigned(double value, int decimals)
    {
        string magnitude = Math.Abs(value).ToString(
            "N" + Math.Clamp(decimals, 0, 6), CultureInfo.InvariantCulture);
        // A value that rounds to zero gets no sign, so -0.004 at two decimals shows "0.00", not
        // "−0.00".
        return IsZeroAt(value, decimals) ? magnitude : (value > 0 ? "+" : Minus) + magnitude;
    }

    public static string FormatPercent(double percent)
    {
        // Percentages always show two decimals, whatever the instrument's precision.
        string magnitude = Math.Abs(percent).ToString("0.00", CultureInfo.InvariantCulture) + "%";
        return IsZeroAt(percent, 2) ? magnitude
            : (percent > 0 ? "+" : Minus) + magnitude;
    }

    // What the cell is colored with

    /// <summary>Which way a change counts as. Unknown while there is nothing to compare against, otherwise the sign rounded at the instrument's own precision, because 0.004% in a row that shows two decimals does not deserve a color.</summary>
    public static Direction DirectionOf(double? change, int decimals)
    {
        if (change is not double value) return Direction.Unknown;
        if (IsZeroAt(value, decimals)) return Direction.Flat;
        return value > 0 ? Direction.Up : Direction.Down;
    }

    /// <summary>
    /// The rounding uses the same 0 to 6 clamp as the formatting, so the color and the shown digits
    /// agree.
    /// </summary>
    private static bool IsZeroAt(double value, int decimals)
        => Math.Round(Math.Abs(value), Math.Clamp(decimals, 0, 6),
                       MidpointRounding.AwayFromZero) == 0;

    private static string? UnitFor(InstrumentInfo? info)
    {
        if (info is null || info.Currency.Length == 0) return null;
        // USD carries no unit, which keeps the common case quiet.
        if (string.Equals(info.Currency, "USD", StringComparison.OrdinalIgnoreCase)) return null;
        // Index and currency rows show no unit even when they have a currency.
        return info.QuoteType is "INDEX" or "CURRENCY" ? null : info.Currency.ToUpperInvariant();
    }

    private static (string? tag, TagKind kind) TagFor(TickerState state)
        => state.Status switch {
            RowStatus.Loading => ("LOADING", TagKind.Muted),
            RowStatus.Error => ("NO DATA", TagKind.Error),
            RowStatus.Stale => ("STALE", TagKind.Stale),
            RowStatus.Closed => ("CLOSED", TagKind.Muted),
            RowStatus.Backup => ("FINNHUB", TagKind.Backup),
            RowStatus.Delayed => ($"{state.Info?.DelayMinutes} MIN", TagKind.Delayed),
            _ => (null, TagKind.None),
        };

    /// <summary>Whether the extended hours column should carry anything. Only for instruments that have extended sessions, only when the extended price is newer than the regular-session quote, and only outside the pre-market unless the extended price is itself a pre-market one.</summary>
    private static bool ShowsExtended(TickerState state)
    {
        if (state.Info?.HasPrePost != true || state.ExtPrice is null) return false;
        // An extended quote no newer than the regular one is hidden. When either time is missing,
        // this check is skipped.
        if (state.YahooPriceTime is { } regularAt && state.ExtTime is { } extAt
                                                  && extAt <= regularAt) return false;
        return state.Session switch {
            MarketSession.Pre => state.ExtSession is MarketSession.Pre,
            MarketSession.Post or MarketSession.Overnight or MarketSession.Closed
                              => state.ExtSession is MarketSession.Post
                                                          or MarketSession.Overnight,
            _ => false,
        };
    }

    // The sparkline, already as coordinates. The cell only joins the points.

    internal static SparkView? BuildSpark(TickerState state, bool includeExtended)
    {
        var points = state.Spark;
        // A line needs at least two points, so fewer give no chart at all.
        if (points.Count < 2) return null;

        TradingPeriods? periods = state.Periods;
        bool wantExtended = includeExtended && state.Info?.HasPrePost == true;
        // Without trading periods, the window is the first and last point themselves.
        DateTimeOffset first = periods is null ? points[0].Time
            : (wantExtended ? periods.First : periods.RegularStart);
        DateTimeOffset last = periods is null ? points[^1].Time
            : (wantExtended ? periods.Last : periods.RegularEnd);

        var chosen = new List<SparkPoint>(points.Count);
        foreach (var point in points)
            if (point.Time >= first && point.Time <= last) chosen.Add(point);
        // This can happen when the periods do not match the points' dates.
        if (chosen.Count < 2)
        {
            // Too few points inside the session, so the chart's own range is used.
            chosen = points;
            first = points[0].Time;
            last = points[^1].Time;
        }

        double min = chosen.Min(p => p.Price);
        double max = chosen.Max(p => p.Price);

        double? previous = state.PreviousClose;
        if (previous is double close)
        {
            // The slack is the day's range or 0.05% of the close, whichever is larger, so a flat
            // day can still take in a nearby close. For example, a close of 100 on a zero range
            // gives a slack of 0.05, and the close is drawn only within 0.03 of the line. A close
            // further off is dropped so it does not squash the line.
            double slack = Math.Max(max - min, Math.Abs(close) * 0.0005);
            if (close >= min - slack * 0.6 && close <= max + slack * 0.6)
            {
                min = Math.Min(min, close);
                max = Math.Max(max, close);
            }
            else previous = null;
        }

        double span = max - min;
        double totalSeconds = (last - first).TotalSeconds;
        var vertices = new List<SparkVertex>(chosen.Count);
        foreach (var point in chosen)
        {
            // A zero time span puts every point at the left edge instead of dividing by zero.
            double x = totalSeconds > 0
                ? Math.Clamp((point.Time - first).TotalSeconds / totalSeconds, 0, 1) : 0;
            // Higher value higher on the chart. A flat day sits in the middle.
            double y = span > 0 ? 1 - (point.Price - min) / span : 0.5;
            // The end of the regular session counts as extended, and without known periods nothing
            // is marked extended.
            bool extended = periods is not null
                && (point.Time < periods.RegularStart || point.Time >= periods.RegularEnd)
                && state.Info?.HasPrePost == true;
            vertices.Add(new SparkVertex(x, y, extended));
        }

        // No close line is drawn when the span is zero, which also covers a flat day whose close
        // equals the price.
        double? closeY = previous is double anchor && span > 0
            ? 1 - (anchor - min) / span : null;
        return new SparkView(vertices, closeY);
    }

    private static string BuildTooltip(TickerState state, DateTimeOffset now)
    {
        // The reason for each color sits behind the cell so nothing has to be explained in the row.
        var text = new System.Text.StringBuilder();
        var info = state.Info;
        text.Append(info is null ? state.Symbol : $"{info.Name} ({state.Symbol})");
        if (info is not null)
        {
            text.AppendLine().Append(SymbolRules.DescribeQuoteType(info.QuoteType));
            if (info.ExchangeName.Length > 0) text.Append(" · ").Append(info.ExchangeName);
            if (info.Currency.Length > 0) text.Append(" · ").Append(info.Currency.ToUpperInvariant());
        }
        text.AppendLine().AppendLine();
        text.Append("Price: ");
        text.Append(state.ActiveSource switch {
            QuoteSource.Finnhub => "Finnhub backup stream (Yahoo is not delivering this symbol)",
            QuoteSource.Coinbase => "Coinbase trades as they happen; change and range cover the last 24 hours",
            _ => "Yahoo Finance" });
        // A Coinbase row with no delay gets neither "delayed" nor "real time".
        if (info is not null && info.DelayMinutes > 0)
            text.Append($", delayed {info.DelayMinutes} minutes by the exchange");
        else if (info is not null && state.ActiveSource != QuoteSource.Coinbase)
            text.Append(", real time");
        text.AppendLine();
        text.Append("Session: ");
        text.Append(state.Session switch {
            MarketSession.Pre => "pre-market (regular session closed)",
            MarketSession.Regular => "regular trading",
            MarketSession.Post => "after hours (regular session closed)",
            MarketSession.Overnight => "overnight trading",
            MarketSession.Closed => "closed",
            _ => "unknown" });
        if (state.PriceTime is { } when)
            text.AppendLine().Append("Last trade: ").Append(TimeText.Clock(when));
        if (state.LastHeardAt is { } heard)
            text.AppendLine().Append("Last update: ").Append(TimeText.Ago(heard, now));

        string? note = state.Status switch {
            RowStatus.Stale => "Stale: no fresh data from any source. The price shown may be out of date.",
            RowStatus.Error => state.Error,
            _ => null,
        };
        // An Error status whose Error text is null adds no note.
        if (note != null) text.AppendLine().AppendLine().Append(note);
        return text.ToString();
    }
}
