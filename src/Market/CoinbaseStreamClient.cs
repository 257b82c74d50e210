using System.Globalization;
using System.Text.Json;

namespace TradingOverlay.Market;

/// <summary>
/// Coinbase Exchange's public feed: the "ticker" channel gives every trade of the subscribed
/// products with the trailing 24-hour open, high and low. Product ids are the board's crypto symbols
/// as they stand (BTC-USD).
/// </summary>
internal sealed class CoinbaseStreamClient() : SubscribedStreamClient("Coinbase", "wss://ws-feed.exchange.coinbase.com")
{
    public event Action<CoinbaseTick, DateTimeOffset>? TickReceived;
    public event Action<string>? StreamError;

    public void SetProducts(IEnumerable<string> productIds) => SetWanted(productIds);

    // {"type":"subscribe","product_ids":["BTC-USD"],"channels":["ticker"]}
    protected override string Command(string verb, string item) =>
        JsonSerializer.Serialize(new { type = verb, product_ids = new[] { item }, channels = new[] { "ticker" } });

    internal override void OnMessage(string text)
    {
        var receivedAt = DateTimeOffset.UtcNow;
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        switch (Text(root, "type"))
        {
            case "error":
                string message = Text(root, "message") ?? "unknown error";
                StreamError?.Invoke(Text(root, "reason") is { } reason ? $"{message} ({reason})" : message);
                break;
            case "ticker" when ParseTicker(root, receivedAt) is { } tick:
                TickReceived?.Invoke(tick, receivedAt);
                break;
        }
    }

    /// <summary>
    /// A ticker without a product or a positive price is dropped; a missing or unparsable 24-hour
    /// field is null, and a missing time is the receive time.
    /// </summary>
    internal static CoinbaseTick? ParseTicker(JsonElement root, DateTimeOffset receivedAt)
    {
        if (Text(root, "product_id") is not { } product || Number(root, "price") is not { } price || price <= 0)
            return null;
        var time = DateTimeOffset.TryParse(Text(root, "time"), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var at) ? at : receivedAt;
        return new CoinbaseTick(product, price, Number(root, "open_24h"), Number(root, "high_24h"),
            Number(root, "low_24h"), time);
    }

    private static string? Text(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var el)
           && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    // Coinbase sends its numbers as strings in the invariant culture.
    private static double? Number(JsonElement root, string name)
        => double.TryParse(Text(root, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
           && double.IsFinite(value) ? value : null;
}
