using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace TradingOverlay.Market;

/// <summary>
/// The <c>us-stock</c> source, for people with a Finnhub API key.
///
/// <para>Two connections:</para>
/// <list type="bullet">
///   <item><description>REST quotes (<c>/api/v1/quote</c>), one call per symbol.</description></item>
///   <item><description>Trade stream (<c>wss://ws.finnhub.io</c>): every trade for a subscribed
///   symbol. Only subscribed symbols are sent.</description></item>
/// </list>
/// <para>The key is a query parameter on the WebSocket URL, so connection state messages are
/// redacted before they are passed on.</para>
/// </summary>
internal sealed class FinnhubClient : IAsyncDisposable
{
    private const string RestBase = "https://finnhub.io/api/v1/";

    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly ReconnectingWebSocket _socket;

    private readonly object _gate = new();
    private HashSet<string> _wanted = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _subscribed = new(StringComparer.OrdinalIgnoreCase);

    public FinnhubClient(string apiKey)
    {
        _apiKey = apiKey;
        _http = CreateHttpClient(apiKey);
        _socket = new ReconnectingWebSocket(
            name: "Finnhub",
            endpoint: () => new Uri("wss://ws.finnhub.io?token=" + Uri.EscapeDataString(_apiKey)),
            onConnected: OnConnectedAsync,
            onMessage: OnMessage)
        {
            MaxBackoff = TimeSpan.FromMinutes(5),
        };
        // Errors can contain the socket URL and so the key; they are redacted before any listener
        // sees them.
        _socket.StateChanged += (state, error) => StateChanged?.Invoke(state, Redact(error));
    }

    public event Action<FinnhubTrade, DateTimeOffset>? TradeReceived;
    public event Action<SocketState, string?>? StateChanged;
    public event Action<string>? StreamError;

    public SocketState State => _socket.State;
    public DateTimeOffset? LastMessageAt => _socket.LastMessageAt;

    public void Start() => _socket.Start();

    public void Reconnect(string reason) => _socket.Reconnect(reason);

    // ------------------------------------------------------------------ subscriptions

    /// <summary>Make the live set this; only the difference is sent, and it survives a drop.</summary>
    public void SetSymbols(IEnumerable<string> finnhubSymbols)
    {
        string[] add, remove;
        bool enabled;
        // The diff is taken under the lock, but socket calls happen outside it so a slow send
        // never blocks the lock.
        lock (_gate)
        {
            var wanted = new HashSet<string>(finnhubSymbols, StringComparer.OrdinalIgnoreCase);
            // The diff is against _subscribed (sends that went through), not the previous _wanted.
            // A symbol whose send failed is therefore tried again on the next call.
            add = wanted.Except(_subscribed, StringComparer.OrdinalIgnoreCase).ToArray();
            remove = _subscribed.Except(wanted, StringComparer.OrdinalIgnoreCase).ToArray();
            _wanted = wanted;
            // An empty set switches the socket off rather than holding an idle connection.
            enabled = wanted.Count > 0;
        }

        _socket.Enabled = enabled;
        // Diffs go out only on a live connection. Otherwise OnConnectedAsync subscribes the whole
        // of _wanted on the next connect, so nothing computed here is lost.
        if (_socket.State != SocketState.Connected || (add.Length == 0 && remove.Length == 0)) return;
        // Fire-and-forget. _subscribed changes only as each send succeeds, and two overlapping
        // calls may both send the same symbol.
        _ = SyncAsync(add, remove);
    }

    // ------------------------------------------------------------------ REST

    /// <summary>
    /// One symbol's quote. Throws <see cref="ApiKeyRejectedException"/> or
    /// <see cref="RateLimitedException"/> so the caller can stop and explain rather than retry.
    /// </summary>
    public async Task<FinnhubQuote?> GetQuoteAsync(string finnhubSymbol, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(
            $"quote?symbol={Uri.EscapeDataString(finnhubSymbol)}", cancellationToken).ConfigureAwait(false);

        // This must run before EnsureSuccessStatusCode, or 401/403/429 would surface as a plain
        // HttpRequestException.
        ThrowForStatus(response.StatusCode);
        response.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        return ParseQuote(doc.RootElement);
    }

    /// <summary>Settings' test button. Runs its own client so a typed-but-unsaved key can be tried.</summary>
    public static async Task<(bool Ok, string Message)> TestKeyAsync(string apiKey, CancellationToken cancellationToken)
    {
        using var http = CreateHttpClient(apiKey);
        try
        {
            using var response = await http.GetAsync("quote?symbol=AAPL", cancellationToken).ConfigureAwait(false);
            ThrowForStatus(response.StatusCode);
            response.EnsureSuccessStatusCode();

            using var doc = JsonDocument.Parse(
                await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
            var quote = ParseQuote(doc.RootElement);

            // Ok is true even without a price, because a non-error status already means the key
            // was accepted.
            return quote?.Current is { } price
                ? (true, $"Key works. Finnhub quotes AAPL at {price.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}.")
                : (true, "Key accepted, but Finnhub returned no AAPL price right now.");
        }
        catch (ApiKeyRejectedException)
        {
            return (false, "Finnhub rejected this key. Copy it again from finnhub.io/dashboard.");
        }
        catch (RateLimitedException)
        {
            return (false, "Finnhub is rate limiting this key. Wait a minute and test again.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return (false, "Could not reach Finnhub: " + e.Message);
        }
    }

    private static HttpClient CreateHttpClient(string apiKey)
    {
        var http = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            ConnectTimeout = TimeSpan.FromSeconds(10),
        })
        {
            // RestBase ends in a slash, so "quote?symbol=X" resolves to /api/v1/quote. Without the
            // slash it would replace "v1".
            BaseAddress = new Uri(RestBase),
            Timeout = TimeSpan.FromSeconds(15),
        };

        // The token goes in a header, so it never appears in a REST URL.
        http.DefaultRequestHeaders.Add("X-Finnhub-Token", apiKey);
        return http;
    }

    /// <remarks>
    /// 401 and 403 mean the key was refused and 429 means rate limiting, so access problems and
    /// limiting stay distinct to the caller.
    /// </remarks>
    private static void ThrowForStatus(HttpStatusCode status)
    {
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new ApiKeyRejectedException();
        if (status is HttpStatusCode.TooManyRequests)
            throw new RateLimitedException("Finnhub");
        // Anything else surfaces through EnsureSuccessStatusCode with its numeric code.
    }

    // ------------------------------------------------------------------ parsing

    /// <summary>
    /// Internal rather than private so the parsing can be exercised without a network or a key.
    /// </summary>
    internal static FinnhubQuote? ParseQuote(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;

        // A quote without a positive current price is treated as no quote at all.
        var c = Positive(root, "c");
        if (c is null) return null;

        // A missing, non-integer or non-positive time gives a null timestamp, not the 1970 epoch.
        long? t = root.TryGetProperty("t", out var tEl) && tEl.TryGetInt64(out var tsec) && tsec > 0 ? tsec : null;

        // High, low and previous close are each independently nullable; only the current price is
        // required.
        return new FinnhubQuote(c, Positive(root, "h"), Positive(root, "l"),
            Positive(root, "pc"), t is null ? null : DateTimeOffset.FromUnixTimeSeconds(t.Value));
    }

    /// <summary>
    /// A field Finnhub omits, nulls or reports as 0 (or less) is read as absent.
    /// </summary>
    private static double? Positive(JsonElement root, string name)
        => root.TryGetProperty(name, out var el)
           && el.ValueKind == JsonValueKind.Number
           && el.TryGetDouble(out var v)
           && double.IsFinite(v)
           && v > 0
            ? v
            : null;

    // ------------------------------------------------------------------ stream

    private async Task SyncAsync(string[] add, string[] remove)
    {
        foreach (var symbol in add)
        {
            if (await _socket.SendAsync(Command("subscribe", symbol), CancellationToken.None).ConfigureAwait(false))
                lock (_gate) _subscribed.Add(symbol);
        }

        foreach (var symbol in remove)
        {
            if (await _socket.SendAsync(Command("unsubscribe", symbol), CancellationToken.None).ConfigureAwait(false))
                lock (_gate) _subscribed.Remove(symbol);
        }
    }

    private async Task OnConnectedAsync(CancellationToken cancellationToken)
    {
        // Nothing from the old session carries over; mark everything unacknowledged and re-ask.
        string[] wanted;
        lock (_gate)
        {
            wanted = _wanted.ToArray();
            // A fresh set rather than Clear, because the old set's contents describe the dropped
            // session.
            _subscribed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        foreach (var symbol in wanted)
        {
            if (await _socket.SendAsync(Command("subscribe", symbol), cancellationToken).ConfigureAwait(false))
                lock (_gate) _subscribed.Add(symbol);
        }
    }

    private void OnMessage(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var type = root.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;

        if (type == "error")
        {
            // An error the server reported on the stream, passed on to the caller.
            var msg = root.TryGetProperty("msg", out var msgEl) ? msgEl.GetString() ?? "unknown error" : "unknown error";
            StreamError?.Invoke(msg);
            return;
        }

        if (type != "trade" || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            return;

        // One receive time for the whole batch, so every trade in a message shares it.
        var receivedAt = DateTimeOffset.UtcNow;
        foreach (var item in data.EnumerateArray())
        {
            if (!item.TryGetProperty("s", out var sEl)) continue;
            var symbol = sEl.GetString();
            if (symbol is null || symbol.Length == 0) continue;

            // Trades with a missing or non-positive price are dropped, like non-positive quote
            // fields.
            if (!item.TryGetProperty("p", out var pEl) || !pEl.TryGetDouble(out var price) || price <= 0) continue;
            // Trade times are Unix milliseconds, unlike the quote's seconds. For example,
            // 1700000000000 ms and 1700000000 s are the same instant.
            if (!item.TryGetProperty("t", out var tEl) || !tEl.TryGetInt64(out var ms)) continue;

            TradeReceived?.Invoke(new FinnhubTrade(symbol, price, DateTimeOffset.FromUnixTimeMilliseconds(ms)), receivedAt);
        }
    }

    /// <summary>
    /// Serialising rather than concatenating keeps odd symbols valid JSON, e.g.
    /// {"type":"subscribe","symbol":"AAPL"}.
    /// </summary>
    private static string Command(string verb, string symbol)
        => JsonSerializer.Serialize(new Dictionary<string, string> { ["type"] = verb, ["symbol"] = symbol });

    private string? Redact(string? text) => text?.Replace(_apiKey, "•••", StringComparison.Ordinal);

    public async ValueTask DisposeAsync()
    {
        // The socket is disposed first, so no connect callback runs against a disposed HttpClient.
        await _socket.DisposeAsync().ConfigureAwait(false);
        _http.Dispose();
    }
}
