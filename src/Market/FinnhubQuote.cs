using System;

namespace TradingOverlay.Market;

/// <summary>
/// Every field is nullable so that a quote missing any value can still be represented.
/// </summary>
public sealed record FinnhubQuote(double? Current, double? High, double? Low, double? PreviousClose, DateTimeOffset? Time);

public sealed class ApiKeyRejectedException : Exception
{
    public ApiKeyRejectedException() : base("Finnhub rejected the API key.") { }
}
