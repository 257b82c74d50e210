/*
 * Builds rows through Boards.Row from snapshots, ticks and error marks, and checks the
 * presentation rules: the extended-hours label and percent, the day-range texts and marker, status
 * tags and captions, and rounding of signs and direction at an instrument's precision. RowOptions
 * flags switch individual parts of a row off.
 */
using TradingOverlay.Controls;
using TradingOverlay.Design;
using TradingOverlay.Market;

namespace TradingOverlay.Tests;

public class RowRuleTests
{
    /// <summary>
    /// Snapshots are stamped an hour before Boards.Now, so they are old enough for an extended
    /// price stamped at Now to count as newer.
    /// </summary>
    private static readonly DateTimeOffset Close = Boards.Now.AddHours(-1);

    [Theory]
    [InlineData(MarketSession.Pre, "PM")]
    [InlineData(MarketSession.Post, "AH")]
    [InlineData(MarketSession.Closed, "AH")]
    public void ExtendedPriceIsLabelledAndMeasuredOnTheRegularPrice(MarketSession session, string label)
    {
        var board = Boards.With("SPY");
        bool pre = session == MarketSession.Pre;
        // An extended price of 101.5 is measured against the regular price of 100, giving +1.50%
        // and Up. Pre is labelled PM, while both Post and Closed are labelled AH.
        board.ApplySnapshot(Boards.Snapshot(Boards.Stock("SPY"), session, 100, 1, Close,
            prePrice: pre ? 101.5 : null, postPrice: pre ? null : 101.5, extTime: Boards.Now), Boards.Now);

        var row = Boards.Row(board, "SPY");
        Assert.Equal(label, row.ExtLabel);
        Assert.Equal("101.50", row.ExtPriceText);
        Assert.Equal("+1.50%", row.ExtPercentText);
        Assert.Equal(Direction.Up, row.ExtDirection);
        // With the third RowOptions flag off, no extended label is shown.
        Assert.Null(Boards.Row(board, "SPY", options: new RowOptions(true, true, false, true)).ExtLabel);
    }

    [Fact]
    public void ExtendedPriceIsHiddenWhenItIsNoNewerOrTheInstrumentHasNoExtendedHours()
    {
        var board = Boards.With("SPY", "SHOP.TO");
        // SPY's post price is stamped a minute before its regular quote, so it is no newer and is
        // hidden. SHOP.TO has no extended hours, so its newer post price is hidden as well.
        board.ApplySnapshot(Boards.Snapshot(Boards.Stock("SPY"), MarketSession.Post, 100, 1, Close,
            postPrice: 99, extTime: Close.AddMinutes(-1)), Boards.Now);
        board.ApplySnapshot(Boards.Snapshot(Boards.Stock("SHOP.TO", 15, prePost: false), MarketSession.Post, 100, 1,
            Close, postPrice: 99, extTime: Boards.Now), Boards.Now);

        Assert.Null(Boards.Row(board, "SPY").ExtLabel);
        Assert.Null(Boards.Row(board, "SHOP.TO").ExtPriceText);
    }

    [Fact]
    public void DayRangeMarksWhereThePriceStands()
    {
        var board = Boards.With("SPY");
        // A price of 104 in a range of 100–110 stands at (104 − 100) / (110 − 100) = 0.4.
        board.ApplySnapshot(Boards.Snapshot(Boards.Stock("SPY"), MarketSession.Regular, 104, 1, Close,
            dayHigh: 110, dayLow: 100), Boards.Now);
        var row = Boards.Row(board, "SPY");
        Assert.Equal(("100.00", "110.00"), (row.LowText, row.HighText));
        Assert.Equal(0.4, row.RangePosition!.Value, 6);

        // The texts follow the option; the marker does not.
        row = Boards.Row(board, "SPY", options: new RowOptions(true, true, true, false));
        Assert.Null(row.HighText);
        Assert.Equal(0.4, row.RangePosition!.Value, 6);

        // A live price beyond the range widens it.
        board.ApplyYahooTick(Frames.Decode(Frames.Pricing("SPY", 112f, Boards.Now)), Boards.Now);
        row = Boards.Row(board, "SPY");
        Assert.Equal(("112.00", 1.0), (row.HighText, row.RangePosition));
    }

    [Fact]
    public void TagsFollowTheRowStatus()
    {
        // Each symbol exercises one status: NEW is never priced, BAD is marked as an error, SHUT
        // has a closed session, SHOP.TO is 15 minutes delayed, and QUIET was last applied 21
        // minutes before Now.
        var board = Boards.With("NEW", "BAD", "SHUT", "SHOP.TO", "QUIET");
        board.MarkError("BAD", "Yahoo Finance has no data for BAD.");
        board.ApplySnapshot(Boards.Snapshot(Boards.Stock("SHUT"), MarketSession.Closed, 50, null, Close), Boards.Now);
        board.ApplySnapshot(Boards.Snapshot(Boards.Stock("SHOP.TO", 15, prePost: false), MarketSession.Regular,
            80, 1, Close), Boards.Now);
        board.ApplySnapshot(Boards.Snapshot(Boards.Stock("QUIET"), MarketSession.Regular, 10, 1, Close),
            Boards.Now.AddMinutes(-21));

        Assert.Equal(("LOADING", TagKind.Muted), Tag(board, "NEW"));
        Assert.Equal("Loading…", Boards.Row(board, "NEW").Caption);
        Assert.Equal(("NO DATA", TagKind.Error), Tag(board, "BAD"));
        Assert.Equal("Unknown symbol", Boards.Row(board, "BAD").Caption);
        Assert.Equal(("CLOSED", TagKind.Muted), Tag(board, "SHUT"));
        Assert.True(Boards.Row(board, "SHUT").Dimmed);
        Assert.Equal(("15 MIN", TagKind.Delayed), Tag(board, "SHOP.TO"));
        Assert.Equal(("STALE", TagKind.Stale), Tag(board, "QUIET"));

        // A row that never gets a price goes stale after a minute.
        Assert.Equal(("STALE", TagKind.Stale), Tag(board, "NEW", Boards.Now.AddSeconds(61)));
    }

    [Fact]
    public void SignsAndDirectionRoundAtTheInstrumentsPrecision()
    {
        // Values are rounded before the sign is chosen: −0.004 at 2 decimals prints 0.00 with no
        // sign. Negative values get U+2212 and thousands separators, and positive values get "+".
        Assert.Equal("0.00", RowPresenter.FormatSigned(-0.004, 2));
        Assert.Equal("−1,234.50", RowPresenter.FormatSigned(-1234.5, 2));
        Assert.Equal("+0.0040", RowPresenter.FormatSigned(0.004, 4));
        // Direction also rounds: 0.004 is Flat at 2 decimals but Up at 4, and a null value is
        // Unknown.
        Assert.Equal(Direction.Flat, RowPresenter.DirectionOf(0.004, 2));
        Assert.Equal(Direction.Up, RowPresenter.DirectionOf(0.004, 4));
        Assert.Equal(Direction.Unknown, RowPresenter.DirectionOf(null, 2));
        Assert.Equal("0.00%", RowPresenter.FormatPercent(-0.001));
    }

    /// <summary>
    /// Returns a row's tag and tag kind together, with now defaulting to Boards.Row's own choice
    /// when it is omitted.
    /// </summary>
    private static (string?, TagKind) Tag(QuoteBoard board, string symbol, DateTimeOffset? now = null)
    {
        var row = Boards.Row(board, symbol, now);
        return (row.Tag, row.TagKind);
    }
}
