/*
 * Immutable record of one trade, holding its symbol, price and timestamp.
 */
namespace TradingOverlay.Market;

public sealed record FinnhubTrade(string Symbol, double Price, DateTimeOffset Time);
