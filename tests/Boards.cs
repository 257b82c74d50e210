using TradingOverlay.Controls;
using TradingOverlay.Market;

namespace TradingOverlay.Tests;

/// <summary>Boards and instruments the tests start from.</summary>
internal static class Boards
{
    public static readonly DateTimeOffset Now = new(2026, 12, 14, 15, 0, 0, TimeSpan.Zero);
    public static readonly RowOptions AllParts = new(true, true, true, true);

    /// <summary>The New York day of <see cref="Now"/>: pre 09:00–14:30, regular 14:30–21:00, post 21:00–01:00 UTC.</summary>
    public static readonly TradingPeriods UsDay = new(
        Now.Date.AddHours(9), Now.Date.AddHours(14.5), Now.Date.AddHours(14.5),
        Now.Date.AddHours(21), Now.Date.AddHours(21), Now.Date.AddHours(25));

    public static InstrumentInfo Stock(string symbol, int delay = 0, bool prePost = true) =>
        new(symbol, symbol + " Inc.", "EQUITY", "NMS", "NasdaqGS", "USD", 2, delay, prePost);

    public static InstrumentInfo Crypto(string symbol) =>
        new(symbol, symbol, "CRYPTOCURRENCY", "CCC", "CCC", "USD", 2, 0, false);

    public static QuoteBoard With(params string[] symbols)
    {
        var board = new QuoteBoard();
        board.SetSymbols(symbols, Now);
        return board;
    }

    public static QuoteSnapshot Snapshot(InstrumentInfo info, MarketSession session, double? price,
        double? change = null, DateTimeOffset? priceTime = null, double? previousClose = null,
        double? dayHigh = null, double? dayLow = null, double? prePrice = null, double? postPrice = null,
        DateTimeOffset? extTime = null) =>
        new(info, session, price, change, null, priceTime, previousClose, dayHigh, dayLow,
            prePrice, prePrice is null ? null : extTime, postPrice, postPrice is null ? null : extTime);

    public static RowView Row(QuoteBoard board, string symbol, DateTimeOffset? now = null, RowOptions? options = null)
    {
        board.EvaluateClock(now ?? Now);
        return RowPresenter.Build(board.Find(symbol)!, options ?? AllParts, now ?? Now);
    }
}
