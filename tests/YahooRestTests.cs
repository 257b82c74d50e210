/*
 * Runs YahooRestClient's static parsers over hand-built JSON for the quote, chart and search
 * responses, then carries the quote and chart results into a board to check the formatted rows.
 * Timestamps are built from the Boards.UsDay trading day, so the after-hours and session cases
 * line up with its regular close. The parsers take JsonNode trees directly, so no request is sent.
 * Chart error responses are expected to throw one of two exception types, depending on whether the
 * symbol is unknown.
 */
using System.Text.Json.Nodes;
using TradingOverlay.Market;

namespace TradingOverlay.Tests;

public class YahooRestTests
{
    /// <summary>
    /// Unix seconds of the regular session's end; it is used as regularMarketTime and as the base
    /// for the post-market time.
    /// </summary>
    private static readonly long Close = Boards.UsDay.RegularEnd.ToUnixTimeSeconds();

    [Fact]
    public void QuoteSnapshotsReachTheRowsWithTheAfterHoursPrice()
    {
        // With $$ raw strings, interpolation needs {{ }}, so single braces stay literal JSON.
        var snapshots = YahooRestClient.ParseQuotes(JsonNode.Parse($$"""
            {"quoteResponse":{"result":[
              {"symbol":"AAPL","longName":"Apple Inc.","shortName":"Apple","quoteType":"EQUITY","exchange":"NMS",
               "fullExchangeName":"NasdaqGS","currency":"USD","priceHint":2,"exchangeDataDelayedBy":0,
               "hasPrePostMarketData":true,"marketState":"POST","regularMarketPrice":190.5,"regularMarketChange":-1.25,
               "regularMarketChangePercent":-0.6519,"regularMarketTime":{{Close}},"regularMarketPreviousClose":191.75,
               "regularMarketDayHigh":192,"regularMarketDayLow":189.5,"postMarketPrice":191.4,"postMarketTime":{{Close + 1800}} },
              {"symbol":"SHOP.TO","shortName":"Shopify","quoteType":"EQUITY","exchange":"TOR","regularMarketPrice":150}
            ],"error":null} }
            """));

        var shop = snapshots[1];
        // The SHOP.TO entry gives neither a delay nor a price hint, yet 15 minutes and 2 are
        // expected, and with no marketState the session is Unknown.
        Assert.Equal(("Shopify", 15, 2, false, MarketSession.Unknown),
            (shop.Info.Name, shop.Info.DelayMinutes, shop.Info.PriceHint, shop.Info.HasPrePost, shop.Session));
        Assert.Equal(new double?[] { null, null, null, null, null, null },
            [shop.Change, shop.ChangePercent, shop.PreviousClose, shop.DayHigh, shop.PostPrice, shop.PrePrice]);
        // With no regularMarketTime the price time stays null.
        Assert.Null(shop.PriceTime);

        var board = Boards.With("AAPL", "SHOP.TO");
        // 1900 seconds after the close, which is 100 seconds after the post-market quote.
        var now = DateTimeOffset.FromUnixTimeSeconds(Close + 1900);
        foreach (var snapshot in snapshots) board.ApplySnapshot(snapshot, now);
        var row = Boards.Row(board, "AAPL", now);
        // longName wins over shortName for the caption; negative values use the minus sign U+2212
        // rather than a hyphen, and −0.6519 rounds to −0.65%.
        Assert.Equal(("Apple Inc.", "190.50", "−1.25", "−0.65%"), (row.Caption, row.PriceText, row.ChangeText, row.PercentText));
        // The after-hours percent is measured against the regular price: (191.4 − 190.5) / 190.5 ≈
        // 0.47%.
        Assert.Equal(("AH", "191.40", "+0.47%"), (row.ExtLabel, row.ExtPriceText, row.ExtPercentText));
        var shopRow = Boards.Row(board, "SHOP.TO", now);
        // The 15 minute delay shows as the tag, and with no change in the snapshot the change text
        // stays null.
        Assert.Equal(("150.00", "15 MIN", null), (shopRow.PriceText, shopRow.Tag, shopRow.ChangeText));
    }

    [Theory]
    [InlineData("PRE", MarketSession.Pre)]
    [InlineData("REGULAR", MarketSession.Regular)]
    [InlineData("POSTPOST", MarketSession.Closed)]
    [InlineData("CLOSED", MarketSession.Closed)]
    [InlineData("SOMETHING", MarketSession.Unknown)]
    public void MarketStateNamesTheSession(string state, MarketSession session) =>
        Assert.Equal(session, YahooRestClient.ParseQuotes(JsonNode.Parse(
            $$"""{"quoteResponse":{"result":[{"symbol":"X","marketState":"{{state}}"} ] } }"""))[0].Session);

    [Fact]
    public void ChartGivesTheSparklineAndTheSessions()
    {
        long start = Boards.UsDay.RegularStart.ToUnixTimeSeconds();
        // Three bars 300 seconds apart from the regular open; the null close in the middle is
        // skipped, so only two points remain.
        string json = $$"""
            {"chart":{"result":[{"meta":{"currency":"USD","symbol":"SPY","exchangeName":"PCX","fullExchangeName":"NYSEArca",
              "instrumentType":"ETF","regularMarketTime":{{start + 600}},"hasPrePostMarketData":true,"regularMarketPrice":602,
              "chartPreviousClose":598,"regularMarketDayHigh":603,"regularMarketDayLow":597,"shortName":"SPDR S&P 500",
              "priceHint":2,"currentTradingPeriod":{
                "pre":{"start":{{Boards.UsDay.PreStart!.Value.ToUnixTimeSeconds()}},"end":{{start}} },
                "regular":{"start":{{start}},"end":{{Close}} },
                "post":{"start":{{Close}},"end":{{Boards.UsDay.PostEnd!.Value.ToUnixTimeSeconds()}} } } },
              "timestamp":[{{start}},{{start + 300}},{{start + 600}}],
              "indicators":{"quote":[{"close":[600,null,602]}]} }],"error":null} }
            """;
        // The session comes out Regular at Boards.Now and Closed a day later, so it is worked out
        // from the trading periods and the time passed in.
        var chart = YahooRestClient.ParseChart(JsonNode.Parse(json), "SPY", Boards.Now);

        // currentTradingPeriod is read back into periods equal to Boards.UsDay.
        Assert.Equal(Boards.UsDay, chart.Periods);
        Assert.Equal([600.0, 602.0], chart.Points.Select(p => p.Price));
        Assert.Equal(("SPDR S&P 500", "ETF", MarketSession.Regular, 598.0),
            (chart.Snapshot.Info.Name, chart.Snapshot.Info.QuoteType, chart.Snapshot.Session, chart.Snapshot.PreviousClose));
        Assert.Equal(MarketSession.Closed,
            YahooRestClient.ParseChart(JsonNode.Parse(json), "SPY", Boards.Now.AddDays(1)).Snapshot.Session);

        // The board holds the symbol in lower case, and Info.Symbol keeps that spelling rather
        // than the chart's SPY.
        var board = Boards.With("spy");
        board.ApplyChart("spy", chart, Boards.Now);
        var row = Boards.Row(board, "spy");
        Assert.Equal("spy", board.Find("spy")!.Info!.Symbol);
        Assert.Equal(MarketSession.Regular, board.Find("spy")!.Session);
        Assert.Equal(2, row.Spark!.Points.Count);
        // Change is taken against chartPreviousClose: 602 − 598 = +4.00.
        Assert.Equal(("602.00", "+4.00"), (row.PriceText, row.ChangeText));
    }

    [Fact]
    public void ChartErrorsSayWhetherTheSymbolIsUnknown()
    {
        // A Not Found error code becomes SymbolNotFoundException; other codes, such as Bad Request
        // below, become HttpRequestException.
        Assert.Throws<SymbolNotFoundException>(() => YahooRestClient.ParseChart(JsonNode.Parse(
            """{"chart":{"result":null,"error":{"code":"Not Found","description":"No data found, symbol may be delisted"}}}"""),
            "NOPE", Boards.Now));
        Assert.Throws<HttpRequestException>(() => YahooRestClient.ParseChart(JsonNode.Parse(
            """{"chart":{"result":null,"error":{"code":"Bad Request","description":"Invalid input"}}}"""), "X", Boards.Now));
    }

    [Fact]
    public void SearchMatchesFallBackToShorterNames()
    {
        // Name falls back from longname to shortname to the symbol itself, exchange from exchDisp
        // to exchange, and type from typeDisp to quoteType to empty; an entry with no symbol is
        // skipped.
        var matches = YahooRestClient.ParseSearch(JsonNode.Parse("""
            {"quotes":[
              {"symbol":"AAPL","longname":"Apple Inc.","shortname":"Apple","exchDisp":"NASDAQ","exchange":"NMS","typeDisp":"Equity","quoteType":"EQUITY"},
              {"symbol":"APLE","shortname":"Apple Hospitality","exchange":"NYQ","quoteType":"EQUITY"},
              {"symbol":"APC.F","exchange":"FRA"},
              {"index":"news","name":"no symbol"}]}
            """));
        Assert.Equal([
            new SymbolMatch("AAPL", "Apple Inc.", "NASDAQ", "Equity"),
            new SymbolMatch("APLE", "Apple Hospitality", "NYQ", "EQUITY"),
            new SymbolMatch("APC.F", "APC.F", "FRA", "")], matches);
    }
}
