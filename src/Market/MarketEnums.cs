namespace TradingOverlay.Market;

/// <summary>
/// A feed socket's life cycle. Idle is the default: a socket that has not been started or has
/// nothing to carry.
/// </summary>
public enum SocketState { Idle, Connecting, Connected, Waiting }

/// <summary>
/// Which part of the trading day an instrument is in. Unknown is the default, before any source
/// has said.
/// </summary>
public enum MarketSession { Unknown, Pre, Regular, Post, Overnight, Closed }

/// <summary>
/// What a row's data condition is. A new row is Loading until its first clock pass.
/// </summary>
public enum RowStatus { Loading, Live, Delayed, Backup, Closed, Stale, Error }

/// <summary>The feed a displayed price came from.</summary>
public enum QuoteSource { Yahoo, Finnhub, Coinbase }
