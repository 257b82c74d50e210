namespace TradingOverlay.Market;

/// <summary>
/// A stream that subscribes to a set of symbols over a <see cref="ReconnectingWebSocket"/>, kept the
/// way FinnhubClient keeps its own: the wanted set, the set whose sends went through, the
/// difference sent only while connected, and the whole wanted set sent again on every connect, one
/// command per item so an item the server refuses fails alone. An empty set switches the socket off.
/// </summary>
internal abstract class SubscribedStreamClient : IAsyncDisposable
{
    private readonly ReconnectingWebSocket _socket;
    private readonly object _gate = new();
    private HashSet<string> _wanted = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _subscribed = new(StringComparer.OrdinalIgnoreCase);

    protected SubscribedStreamClient(string name, string endpoint)
    {
        _socket = new ReconnectingWebSocket(name, () => new Uri(endpoint), OnConnectedAsync, OnMessage);
        _socket.StateChanged += (state, error) => StateChanged?.Invoke(state, error);
    }

    public event Action<SocketState, string?>? StateChanged;

    public SocketState State => _socket.State;
    public DateTimeOffset? LastMessageAt => _socket.LastMessageAt;

    public void Start() => _socket.Start();

    public void Reconnect(string reason) => _socket.Reconnect(reason);

    /// <summary>The subscribe or unsubscribe command for one item, serialised, not concatenated.</summary>
    protected abstract string Command(string verb, string item);

    internal abstract void OnMessage(string text);

    protected void SetWanted(IEnumerable<string> items)
    {
        string[] add, remove;
        bool enabled;
        lock (_gate)
        {
            _wanted = new HashSet<string>(items, StringComparer.OrdinalIgnoreCase);
            // Against the sends that went through, so an item whose send failed is tried again next time.
            add = _wanted.Except(_subscribed, StringComparer.OrdinalIgnoreCase).ToArray();
            remove = _subscribed.Except(_wanted, StringComparer.OrdinalIgnoreCase).ToArray();
            enabled = _wanted.Count > 0;
        }
        _socket.Enabled = enabled;
        if (_socket.State == SocketState.Connected) _ = SendAsync(add, remove, CancellationToken.None);
    }

    private async Task OnConnectedAsync(CancellationToken cancellationToken)
    {
        string[] wanted;
        lock (_gate)
        {
            wanted = _wanted.ToArray();
            _subscribed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        await SendAsync(wanted, [], cancellationToken).ConfigureAwait(false);
    }

    private async Task SendAsync(string[] add, string[] remove, CancellationToken cancellationToken)
    {
        foreach (var item in add)
            if (await _socket.SendAsync(Command("subscribe", item), cancellationToken).ConfigureAwait(false))
                lock (_gate) _subscribed.Add(item);
        foreach (var item in remove)
            if (await _socket.SendAsync(Command("unsubscribe", item), cancellationToken).ConfigureAwait(false))
                lock (_gate) _subscribed.Remove(item);
    }

    public ValueTask DisposeAsync() => _socket.DisposeAsync();
}
