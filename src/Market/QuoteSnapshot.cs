namespace TradingOverlay.Market;

/// <summary>
/// One point-in-time view of an instrument. Immutable: the fetcher builds a new one each cycle and the
/// UI marshals the whole value at once. Every market field is nullable because the upstream
/// omits fields legitimately, and an honest absence is different from a zero.
/// </summary>
public sealed record QuoteSnapshot(
    InstrumentInfo Info,
    MarketSession Session,
    double? Price,
    double? Change,
    double? ChangePercent,
    DateTimeOffset? PriceTime,
    double? PreviousClose,
    double? DayHigh,
    double? DayLow,
    double? PrePrice,
    DateTimeOffset? PreTime,
    double? PostPrice,
    DateTimeOffset? PostTime);
