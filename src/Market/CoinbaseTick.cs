/*
 * Immutable price tick in which the 24-hour open, high and low may be absent.
 */
namespace TradingOverlay.Market;

public sealed record CoinbaseTick(
    string ProductId,
    double Price,
    double? Open24h,
    double? High24h,
    double? Low24h,
    DateTimeOffset Time);
