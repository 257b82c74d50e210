using System.Text.Json;

namespace TradingOverlay.Market;

/// <summary>
/// Yahoo Finance's live price stream: protobuf "pricing" frames for the subscribed symbols, decoded
/// by <see cref="YahooPricingDecoder"/>. Heartbeat frames only keep the connection counted as alive.
/// </summary>
internal sealed class YahooStreamClient() : SubscribedStreamClient("Yahoo", "wss://streamer.finance.yahoo.com/?version=2")
{
    public event Action<YahooPricing, DateTimeOffset>? PricingReceived;

    public void SetSymbols(IEnumerable<string> symbols) => SetWanted(symbols);

    // {"subscribe":["AAPL"]}
    protected override string Command(string verb, string item) =>
        JsonSerializer.Serialize(new Dictionary<string, string[]> { [verb] = [item] });

    internal override void OnMessage(string text)
    {
        if (YahooPricingDecoder.TryDecodeMessage(text, out YahooPricing? pricing)
            && pricing!.QuoteType != YahooPricingDecoder.QuoteTypeHeartbeat)
            PricingReceived?.Invoke(pricing, DateTimeOffset.UtcNow);
    }
}
