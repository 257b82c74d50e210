/*
 * Checks the live-price path: Yahoo pricing frames are decoded and applied to a QuoteBoard,
 * Finnhub quote JSON is parsed, and a Finnhub trade stands in on a row until the next Yahoo tick.
 * Each test builds its board with the Boards helpers, sets the feed states by hand, applies data
 * with an explicit "now", and then reads the presented row.
 */
using System.Text.Json;
using TradingOverlay.Design;
using TradingOverlay.Market;

namespace TradingOverlay.Tests;

public class LivePriceTests
{
    [Fact]
    public void YahooPricingFrameReachesTheRowWithTheInstrumentsDecimals()
    {
        var board = Boards.With("USDCAD=X");
        board.Find("USDCAD=X")!.Info =
            new InstrumentInfo("USDCAD=X", "USD/CAD", "CURRENCY", "CCY", "CCY", "CAD", 4, 0, false);
        board.Feeds.YahooStream = SocketState.Connected;

        // With the instrument's 4 decimals the float price shows as 1.3725, and changePercent
        // −0.0874 rounds to two places as −0.09%.
        string frame = Frames.Pricing("USDCAD=X", 1.3725f, Boards.Now.AddSeconds(-1), quoteType: 11,
            change: -0.0012f, changePercent: -0.0874f);
        board.ApplyYahooTick(Frames.Decode(frame), Boards.Now);
        var row = Boards.Row(board, "USDCAD=X");

        Assert.Equal("1.3725", row.PriceText);
        // Negative values are printed with the minus sign U+2212, not an ASCII hyphen.
        Assert.Equal("−0.0012", row.ChangeText);
        Assert.Equal("−0.09%", row.PercentText);
        Assert.Equal(Direction.Down, row.Direction);
        Assert.Null(row.Unit);
        Assert.Null(row.Tag);
    }

    [Fact]
    public void FramesThatAreNotPricingAreRefused()
    {
        // A heartbeat is refused on its type even though its message is valid base64.
        Assert.False(YahooPricingDecoder.TryDecodeMessage("{\"type\":\"heartbeat\",\"message\":\"CgRBQVBM\"}", out _));
        // The type is pricing, but a message that is not base64 still fails.
        Assert.False(YahooPricingDecoder.TryDecodeMessage("{\"type\":\"pricing\",\"message\":\"not base64!\"}", out _));
        // A protobuf without field 1 has no symbol to key it to.
        Assert.False(YahooPricingDecoder.TryDecodeMessage(Convert.ToBase64String([0x15, 0, 0, 0x80, 0x3F]), out _));
        // A zero price decodes but leaves Price null, so a zero never reaches a row as a real
        // price.
        var priceless = Frames.Decode(Frames.Pricing("AAPL", 0f, Boards.Now));
        Assert.Null(priceless.Price);
    }

    [Fact]
    public void FinnhubQuoteNeedsAPositiveCurrentPrice()
    {
        // A low of 0 becomes null while c, h and pc are kept, and t is read as Unix seconds.
        var quote = FinnhubClient.ParseQuote(JsonDocument.Parse(
            """{"c":189.5,"h":190.25,"l":0,"pc":188,"t":1765724400}""").RootElement);
        Assert.Equal(new FinnhubQuote(189.5, 190.25, null, 188, DateTimeOffset.FromUnixTimeSeconds(1765724400)), quote);
        // A zero current price, a missing c, and a root that is not an object all give null.
        Assert.Null(FinnhubClient.ParseQuote(JsonDocument.Parse("""{"c":0,"pc":188}""").RootElement));
        Assert.Null(FinnhubClient.ParseQuote(JsonDocument.Parse("""{"pc":188}""").RootElement));
        Assert.Null(FinnhubClient.ParseQuote(JsonDocument.Parse("[]").RootElement));
    }

    [Fact]
    public void FinnhubTradeTakesOverAQuietUsRowAndIsTagged()
    {
        var board = new QuoteBoard();
        var start = Boards.Now.AddMinutes(-5);
        board.SetSymbols(["AAPL"], start);
        var state = board.Find("AAPL")!;
        // The row's own price of 190 dates from start, five minutes back, and the change is
        // measured from previousClose 188: the trade at 191.5 gives +3.50.
        board.ApplySnapshot(Boards.Snapshot(Boards.Stock("AAPL"), MarketSession.Regular, 190, 2,
            start, previousClose: 188), start);
        state.Periods = Boards.UsDay;
        board.Feeds.YahooStream = SocketState.Connected;
        board.Feeds.YahooConnectedAt = start;
        // The Yahoo stream is connected and heard from five seconds ago, yet the Finnhub trade
        // still takes the row.
        board.Feeds.YahooLastMessageAt = Boards.Now.AddSeconds(-5);
        board.Feeds.FinnhubEnabled = true;
        board.Feeds.FinnhubStream = SocketState.Connected;

        board.ApplyFinnhubTrade("AAPL", new FinnhubTrade("AAPL", 191.5, Boards.Now.AddSeconds(-1)), Boards.Now);
        var row = Boards.Row(board, "AAPL");

        // Finnhub becomes the active source and the row carries a FINNHUB tag of the Backup kind.
        Assert.Equal(QuoteSource.Finnhub, state.ActiveSource);
        Assert.Equal("FINNHUB", row.Tag);
        Assert.Equal(TagKind.Backup, row.TagKind);
        Assert.Equal("191.50", row.PriceText);
        Assert.Equal("+3.50", row.ChangeText);

        // A Yahoo tick makes Yahoo the source again.
        board.ApplyYahooTick(Frames.Decode(Frames.Pricing("AAPL", 191.75f, Boards.Now, change: 3.75f)), Boards.Now);
        // The tag clears once Yahoo is the source again.
        Assert.Null(Boards.Row(board, "AAPL").Tag);
        Assert.Equal(QuoteSource.Yahoo, state.ActiveSource);
    }
}
