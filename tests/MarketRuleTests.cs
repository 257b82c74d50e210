/*
 * Tests the market rules: which session an instant or a tick falls in, how spark points are
 * bucketed, capped and merged with chart data, how symbols are normalised and classified, and how
 * elapsed time is worded. Every case works from the fixed Boards.Now and the US trading day in
 * Boards.UsDay.
 */
using TradingOverlay.Market;

namespace TradingOverlay.Tests;

public class MarketRuleTests
{
    private static readonly TradingPeriods Day = Boards.UsDay;

    /// <summary>
    /// Hours are offsets from midnight of Boards.Now's date. Starts are inclusive: 9 is already
    /// covered as Pre, and 21 is already Post while 20.99 is still Regular. 25 falls on the next
    /// day, outside the periods.
    /// </summary>
    [Theory]
    [InlineData(8.99, false, MarketSession.Closed)]
    [InlineData(9, true, MarketSession.Pre)]
    [InlineData(14.5, true, MarketSession.Regular)]
    [InlineData(20.99, true, MarketSession.Regular)]
    [InlineData(21, true, MarketSession.Post)]
    [InlineData(25, false, MarketSession.Closed)]
    public void TradingPeriodsNameTheSessionAtAnInstant(double hour, bool covered, MarketSession session)
    {
        var at = Boards.Now.Date.AddHours(hour);
        Assert.Equal(covered, Day.Covers(at));
        Assert.Equal(session, Day.SessionAt(at));
    }

    [Fact]
    public void TradingPeriodsWithoutExtendedHoursSpanTheRegularSession()
    {
        // With PreStart moved to RegularEnd and no PostEnd there are no extended hours, so First
        // and Last shrink to the regular bounds and half an hour after the close reads Closed.
        var regular = Day with { PreStart = Day.RegularEnd, PostEnd = null };
        Assert.Equal((Day.RegularStart, Day.RegularEnd), (regular.First, regular.Last));
        Assert.Equal(MarketSession.Closed, regular.SessionAt(Day.RegularEnd.AddMinutes(30)));
    }

    [Fact]
    public void TicksAreClassifiedByPeriodsThenByTheMarketHoursCode()
    {
        var board = Boards.With("SPY", "SHOP.TO", "BTC-USD");
        var spy = board.Find("SPY")!;
        spy.Info = Boards.Stock("SPY");
        // With no Periods set, the last argument, a market-hours code, decides: for SPY 0 gives
        // Pre, 2 gives Post and 4 gives Overnight.
        Assert.Equal(MarketSession.Pre, QuoteBoard.ClassifyTick(spy, Boards.Now, 0));
        Assert.Equal(MarketSession.Post, QuoteBoard.ClassifyTick(spy, Boards.Now, 2));
        Assert.Equal(MarketSession.Overnight, QuoteBoard.ClassifyTick(spy, Boards.Now, 4));

        // Once Periods are set they win over the code: the same instant with code 0 is now
        // Regular.
        spy.Periods = Day;
        Assert.Equal(MarketSession.Regular, QuoteBoard.ClassifyTick(spy, Boards.Now, 0));
        // A trade inside the day's periods but between its sessions is overnight trading.
        spy.Periods = Day with { PreEnd = Day.PreStart!.Value.AddHours(1) };
        Assert.Equal(MarketSession.Overnight, QuoteBoard.ClassifyTick(spy, Day.RegularStart.AddHours(-1), 1));

        var shop = board.Find("SHOP.TO")!;
        shop.Info = Boards.Stock("SHOP.TO", 15, prePost: false);
        var btc = board.Find("BTC-USD")!;
        btc.Info = Boards.Crypto("BTC-USD");
        // An instrument without extended hours (prePost false) and a crypto pair read Regular even
        // for codes 2 and 4.
        Assert.Equal(MarketSession.Regular, QuoteBoard.ClassifyTick(shop, Boards.Now, 2));
        Assert.Equal(MarketSession.Regular, QuoteBoard.ClassifyTick(btc, Boards.Now, 4));
    }

    [Fact]
    public void SparkPointsKeepOnePerFiveMinuteBucketInTimeOrder()
    {
        var state = Boards.With("SPY").Find("SPY")!;
        // 1,765,724,400 is 300 × 5,885,748, so this instant starts a five-minute bucket.
        var bucket = DateTimeOffset.FromUnixTimeSeconds(1_765_724_400);
        // Points at +10 s and +290 s share the bucket, so 101 replaces 100 and the point is
        // stamped at the bucket start. The point at +300 s opens the next bucket, and the point at
        // −1 s is older than the newest point and is dropped.
        QuoteBoard.AddSparkPoint(state, bucket.AddSeconds(10), 100);
        QuoteBoard.AddSparkPoint(state, bucket.AddSeconds(290), 101);
        QuoteBoard.AddSparkPoint(state, bucket.AddSeconds(300), 102);
        QuoteBoard.AddSparkPoint(state, bucket.AddSeconds(-1), 99);

        Assert.Equal([new SparkPoint(bucket, 101), new SparkPoint(bucket.AddMinutes(5), 102)], state.Spark);

        // Two points plus 699 more (i from 2 to 700) make 701 buckets. The list keeps only the
        // newest 350, ending at bucket + 3,500 minutes.
        for (int i = 2; i <= 700; i++) QuoteBoard.AddSparkPoint(state, bucket.AddMinutes(5 * i), i);
        Assert.Equal(350, state.Spark.Count);
        Assert.Equal(bucket.AddMinutes(5 * 700), state.Spark[^1].Time);
    }

    [Fact]
    public void ChartPointsMergeWithNewerLivePoints()
    {
        var board = Boards.With("SPY");
        var state = board.Find("SPY")!;
        // Live points sit at t (price 1) and at t+15 (price 4), while the chart covers t to t+10.
        // In the merge the chart replaces the live point at t and keeps the live point newer than
        // its last one, giving 2, 2.5, 3, 4.
        var t = Day.RegularStart;
        QuoteBoard.AddSparkPoint(state, t, 1);
        QuoteBoard.AddSparkPoint(state, t.AddMinutes(15), 4);
        var snapshot = Boards.Snapshot(Boards.Stock("SPY"), MarketSession.Regular, 3, null, t.AddMinutes(10));
        board.ApplyChart("SPY", new ChartData(snapshot,
            [new(t, 2), new(t.AddMinutes(5), 2.5), new(t.AddMinutes(10), 3)], Day), Boards.Now);

        Assert.Equal([2, 2.5, 3, 4], state.Spark.Select(p => p.Price));
        Assert.Equal(Day, state.Periods);
        // Periods and Info are both taken from the chart data.
        Assert.Equal("SPY Inc.", state.Info!.Name);
    }

    [Fact]
    public void SymbolRulesJudgeTheProvidersRecord()
    {
        // Normalize trims and upper-cases, and null becomes an empty string.
        Assert.Equal("BRK-B", SymbolRules.Normalize("  brk-b "));
        Assert.Equal("", SymbolRules.Normalize(null));
        Assert.True(SymbolRules.IsValidSyntax("^GSPC"));
        Assert.True(SymbolRules.IsValidSyntax("USDCAD=X"));
        // Lower case, a leading hyphen and a length of 26 all fail the syntax check.
        Assert.False(SymbolRules.IsValidSyntax("brk-b"));
        Assert.False(SymbolRules.IsValidSyntax("-AB"));
        Assert.False(SymbolRules.IsValidSyntax(new string('A', 26)));

        // The exchange code is matched without regard to case ("pcx" passes). An index, a TOR
        // listing or a null exchange are not US-listed equities.
        Assert.True(SymbolRules.IsUsListedEquity("ETF", "pcx"));
        Assert.False(SymbolRules.IsUsListedEquity("EQUITY", "TOR"));
        Assert.False(SymbolRules.IsUsListedEquity("INDEX", "NMS"));
        Assert.False(SymbolRules.IsUsListedEquity("EQUITY", null));

        // The fallback delay depends on type and exchange: a TOR ETF gets 15, a CME future 10, and
        // an index or a US equity 0.
        Assert.Equal(15, SymbolRules.FallbackDelayMinutes("ETF", "TOR"));
        Assert.Equal(0, SymbolRules.FallbackDelayMinutes("INDEX", "TOR"));
        Assert.Equal(10, SymbolRules.FallbackDelayMinutes("FUTURE", "CME"));
        Assert.Equal(0, SymbolRules.FallbackDelayMinutes("EQUITY", "NMS"));

        // For Finnhub the class separator becomes a dot. DescribeQuoteType maps known types to
        // words, maps an empty type to "Instrument", and passes unknown types through unchanged.
        Assert.Equal("BRK.B", SymbolRules.ToFinnhubSymbol("BRK-B"));
        Assert.Equal("Crypto", SymbolRules.DescribeQuoteType("CRYPTOCURRENCY"));
        Assert.Equal("Instrument", SymbolRules.DescribeQuoteType(""));
        Assert.Equal("OPTION", SymbolRules.DescribeQuoteType("OPTION"));
    }

    /// <summary>
    /// Elapsed times below about two seconds, including negative ones, read "just now". Seconds are
    /// truncated (59.9 gives 59s), 5,400 s (1.5 h) reads "1 h", and 200,000 s (about 2.3 days)
    /// reads "2 d".
    /// </summary>
    [Theory]
    [InlineData(-30, "just now")]
    [InlineData(1.9, "just now")]
    [InlineData(59.9, "59s ago")]
    [InlineData(60, "1 min ago")]
    [InlineData(5400, "1 h ago")]
    [InlineData(200000, "2 d ago")]
    public void AgoIsCoarse(double seconds, string text) =>
        Assert.Equal(text, TimeText.Ago(Boards.Now.AddSeconds(-seconds), Boards.Now));
}
