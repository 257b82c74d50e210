/*
 * Feeds raw text frames straight into the Coinbase and Yahoo stream clients through OnMessage, so
 * no socket is opened, and records which events fire. A parsed Coinbase ticker is carried on into
 * a board built with the Boards helpers, so the test sees the formatted row it produces.
 * Priceless, heartbeat, undecodable and control frames are expected to raise nothing, while a
 * Coinbase error frame is reported through StreamError.
 */
using System.Text.Json;
using TradingOverlay.Market;

namespace TradingOverlay.Tests;

public class StreamClientTests
{
    /// <summary>
    /// One Coinbase ticker frame; prices arrive as JSON strings and the time has six fractional
    /// digits.
    /// </summary>
    private const string Ticker = """
        {"type":"ticker","sequence":1,"product_id":"BTC-USD","price":"105000.50","open_24h":"100000",
         "high_24h":"106000","low_24h":"99000","volume_24h":"1234.5","time":"2026-12-14T14:59:59.123456Z"}
        """;

    [Fact]
    public async Task CoinbaseTickerPricesACryptoRowAgainstItsDayOpen()
    {
        await using var client = new CoinbaseStreamClient();
        var ticks = new List<(CoinbaseTick, DateTimeOffset)>();
        client.TickReceived += (tick, at) => ticks.Add((tick, at));
        client.OnMessage(Ticker);
        var (received, at) = Assert.Single(ticks);

        var board = Boards.With("BTC-USD");
        board.Find("BTC-USD")!.Info = Boards.Crypto("BTC-USD");
        // The stream is marked connected before the tick is applied; the test then expects
        // Coinbase to be the row's active source.
        board.Feeds.CoinbaseStream = SocketState.Connected;
        board.ApplyCoinbaseTick(received.ProductId, received, at);
        var row = Boards.Row(board, "BTC-USD", at);

        Assert.Equal(QuoteSource.Coinbase, board.Find("BTC-USD")!.ActiveSource);
        // The fraction .123456 is kept in full, as 123 milliseconds and 456 microseconds.
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 14, 59, 59, 123, 456, TimeSpan.Zero), received.Time);
        // Change is measured against open_24h: 105000.50 − 100000 = 5000.50, and 5000.50 / 100000
        // = 5.00%.
        Assert.Equal(("105,000.50", "+5,000.50", "+5.00%"), (row.PriceText, row.ChangeText, row.PercentText));
        // Low and high come from low_24h and high_24h, formatted with two decimals.
        Assert.Equal(("99,000.00", "106,000.00"), (row.LowText, row.HighText));
        // No delay tag is expected on a streamed crypto price.
        Assert.Null(row.Tag);
    }

    [Fact]
    public async Task CoinbaseErrorsAreRaisedAndPricelessTickersDropped()
    {
        await using var client = new CoinbaseStreamClient();
        var errors = new List<string>();
        int ticks = 0;
        client.StreamError += errors.Add;
        client.TickReceived += (_, _) => ticks++;

        client.OnMessage("""{"type":"error","message":"Failed to subscribe","reason":"BTC-XYZ is not a valid product"}""");
        // A price of 0 counts as no price, so this ticker raises no event.
        client.OnMessage("""{"type":"ticker","product_id":"BTC-USD","price":"0"}""");
        // A subscriptions confirmation raises neither event.
        client.OnMessage("""{"type":"subscriptions","channels":[]}""");

        // The error text is the message followed by the reason in parentheses.
        Assert.Equal(["Failed to subscribe (BTC-XYZ is not a valid product)"], errors);
        Assert.Equal(0, ticks);
        var now = Boards.Now;
        // A ticker with no price at all parses to null.
        Assert.Null(CoinbaseStreamClient.ParseTicker(JsonDocument.Parse("""{"product_id":"BTC-USD"}""").RootElement, now));
        var bare = CoinbaseStreamClient.ParseTicker(JsonDocument.Parse(
            """{"product_id":"ETH-USD","price":"3500.25","open_24h":"n/a"}""").RootElement, now);
        // A field that is missing or cannot be parsed as a number, such as open_24h of "n/a",
        // becomes null, and the time falls back to the now passed in.
        Assert.Equal(new CoinbaseTick("ETH-USD", 3500.25, null, null, null, now), bare);
    }

    [Fact]
    public async Task YahooStreamRaisesPricingButNotHeartbeats()
    {
        await using var client = new YahooStreamClient();
        var prices = new List<YahooPricing>();
        client.PricingReceived += (pricing, _) => prices.Add(pricing);

        client.OnMessage(Frames.Pricing("AAPL", 190.25f, Boards.Now));
        // Frames carrying the heartbeat quote type are not raised as pricing.
        client.OnMessage(Frames.Pricing("AAPL", 190.25f, Boards.Now, quoteType: YahooPricingDecoder.QuoteTypeHeartbeat));
        // A pricing frame whose message cannot be decoded is dropped without throwing.
        client.OnMessage("""{"type":"pricing","message":"%%%"}""");

        var pricing = Assert.Single(prices);
        Assert.Equal(("AAPL", 190.25, Boards.Now), (pricing.Symbol, pricing.Price, pricing.Time));
    }
}
