namespace TradingOverlay.Market;

/// <summary>
/// What the provider says an instrument is, taken once when it is added and kept for the life of the
/// item. Every field here is fact from the provider's own record; nothing is derived from the ticker
/// spelling, which can both claim equity while naming a pair and claim crypto while naming an ETF.
/// </summary>
public sealed record InstrumentInfo(
    string Symbol,
    string Name,
    string QuoteType,
    string Exchange,
    string ExchangeName,
    string Currency,
    int PriceHint,
    int DelayMinutes,
    bool HasPrePost)
{
    /// <summary>
    /// Whether this is a plain equity or ETF listed in the United States, the single category that
    /// reports extended-hours sessions. Judged from the provider's quote type and exchange, never the
    /// ticker spelling, so a European fund cannot be marked US-listed by its symbol.
    /// </summary>
    public bool IsUsListedEquity => SymbolRules.IsUsListedEquity(QuoteType, Exchange);

    /// <summary>
    /// Exact, case-sensitive match on the provider's quote type.
    /// </summary>
    public bool IsCrypto => QuoteType == "CRYPTOCURRENCY";
}

/// <summary>
/// The session boundaries of one trading day. The regular session is always present; the pre- and
/// post-market bounds are absent where the instrument has none.
/// </summary>
public sealed record TradingPeriods(
    DateTimeOffset? PreStart,
    DateTimeOffset? PreEnd,
    DateTimeOffset RegularStart,
    DateTimeOffset RegularEnd,
    DateTimeOffset? PostStart,
    DateTimeOffset? PostEnd)
{
    /// <summary>
    /// A pre-market start at or after the regular start is ignored, so First is never later than
    /// RegularStart; Last mirrors this with the post end.
    /// </summary>
    public DateTimeOffset First => PreStart is { } preStart && preStart < RegularStart ? preStart : RegularStart;

    public DateTimeOffset Last => PostEnd is { } postEnd && postEnd > RegularEnd ? postEnd : RegularEnd;

    /// <summary>
    /// Half-open: the instant Last itself is outside the day.
    /// </summary>
    public bool Covers(DateTimeOffset t) => t >= First && t < Last;

    public MarketSession SessionAt(DateTimeOffset t)
    {
        // Regular is tested first, so it wins wherever a pre or post window overlaps it; a window
        // missing either bound never matches.
        if (t >= RegularStart && t < RegularEnd) return MarketSession.Regular;
        if (PreStart is { } preStart && PreEnd is { } preEnd && t >= preStart && t < preEnd)
            return MarketSession.Pre;
        if (PostStart is { } postStart && PostEnd is { } postEnd && t >= postStart && t < postEnd)
            return MarketSession.Post;
        return MarketSession.Closed;
    }
}
