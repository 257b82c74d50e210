using System;

namespace TradingOverlay.Market;

/// <summary>
/// A settable property bag holding each feed's socket state, activity times and latest error text.
/// </summary>
public sealed class FeedHealth
{
    public SocketState YahooStream { get; set; }
    public DateTimeOffset? YahooConnectedAt { get; set; }
    public DateTimeOffset? YahooLastMessageAt { get; set; }
    public string? YahooStreamError { get; set; }
    public DateTimeOffset? RestLastSuccessAt { get; set; }
    public DateTimeOffset? RestLastFailureAt { get; set; }
    public string? RestError { get; set; }
    public bool FinnhubEnabled { get; set; }
    public SocketState FinnhubStream { get; set; }
    public string? FinnhubError { get; set; }
    public SocketState CoinbaseStream { get; set; }
    public string? CoinbaseError { get; set; }
}
