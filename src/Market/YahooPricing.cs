/*
 * Immutable pricing record in which price, change and day figures may be null, while quote type
 * and market hours are required integers.
 */
namespace TradingOverlay.Market;

public sealed record YahooPricing(
    string Symbol,
    double? Price,
    DateTimeOffset Time,
    int QuoteType,
    int MarketHours,
    double? Change,
    double? ChangePercent,
    double? DayHigh,
    double? DayLow,
    double? PreviousClose,
    int? PriceHint);
