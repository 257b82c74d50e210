/*
 * Immutable records that bundle a quote snapshot with time-stamped price points and trading
 * periods.
 */
namespace TradingOverlay.Market;

public readonly record struct SparkPoint(DateTimeOffset Time, double Price);

public sealed record ChartData(
    QuoteSnapshot Snapshot,
    IReadOnlyList<SparkPoint> Points,
    TradingPeriods Periods);
