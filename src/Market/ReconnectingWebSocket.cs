/*
 * Runs one background loop, started by Start, that builds a fresh ClientWebSocket for each
 * attempt, connects within 15 seconds, awaits the onConnected callback, then reads frames and
 * passes each complete text message to onMessage until the socket closes or fails. After a drop
 * the loop waits for a doubling backoff plus up to 750 ms of jitter. Enabled, Reconnect and
 * DisposeAsync interrupt that wait by releasing _wake, and they end an attempt by aborting the
 * socket published in _socket. SendAsync runs on the caller's side against that same published
 * socket, with _sendLock letting one send through at a time.
 */
using System.Buffers;
using System.IO;
using System.Net.WebSockets;
using System.Text;

namespace TradingOverlay.Market;

/// <summary>
/// Keeps a WebSocket alive: connects, pumps messages, and reconnects with bounded exponential
/// backoff (with jitter) whenever the socket drops. A socket that stays up for a minute resets the backoff.
/// </summary>
internal sealed class ReconnectingWebSocket : IAsyncDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A connection that lasted at least this long resets _backoff to InitialBackoff after it
    /// drops.
    /// </summary>
    private static readonly TimeSpan StableAfter = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan InitialBackoff = TimeSpan.FromSeconds(1);
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, the limit on one reassembled message in ReceiveAsync.
    /// </summary>
    private const int MaxMessageBytes = 1 << 20;

    private readonly string _name;
    private readonly Func<Uri> _endpoint;
    private readonly Action<ClientWebSocketOptions>? _configure;
    private readonly Func<CancellationToken, Task> _onConnected;
    private readonly Action<string> _onMessage;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Starts with no permits; each Signal adds one, and WaitForWakeAsync takes one and drains the
    /// rest.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Set by RunAsync for one attempt and cleared in its finally; SendAsync and AbortCurrent read
    /// it from other threads.
    /// </summary>
    private ClientWebSocket? _socket;
    private Task? _loop;
    /// <summary>
    /// Base of the next wait, doubled after each wait: with the defaults it goes 1, 2, 4, 8, 16,
    /// 32, then 60 seconds.
    /// </summary>
    private TimeSpan _backoff = InitialBackoff;
    private volatile bool _enabled;
    /// <summary>
    /// UTC ticks of the last complete message; zero means none yet, which LastMessageAt reports as
    /// null.
    /// </summary>
    private long _lastMessageTicks;
    /// <summary>
    /// Stored as an int so SetState can swap it with Interlocked.Exchange.
    /// </summary>
    private int _state;

    /// <summary>Upper bound for the reconnect backoff.</summary>
    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromSeconds(60);

    public ReconnectingWebSocket(string name, Func<Uri> endpoint, Func<CancellationToken, Task> onConnected,
                                 Action<string> onMessage, Action<ClientWebSocketOptions>? configure = null)
    {
        _name = name;
        _endpoint = endpoint;
        _onConnected = onConnected;
        _onMessage = onMessage;
        _configure = configure;
    }

    public event Action<SocketState, string?>? StateChanged;

    public SocketState State => (SocketState)Volatile.Read(ref _state);
    public string? LastError { get; private set; }
    public DateTimeOffset? LastMessageAt
    {
        get
        {
            long ticks = Interlocked.Read(ref _lastMessageTicks);
            return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
        }
    }
    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Setting the current value again neither aborts nor wakes the loop.
            if (_enabled == value)
            {
                return;
            }

            _enabled = value;
            if (!value)
            {
                // Aborting ends the pending connect or receive, so the loop reaches its enabled
                // check and goes idle without a backoff wait.
                AbortCurrent();
            }
            // Wakes the loop from its idle wait after enabling, or from a backoff wait.
            Signal();
        }
    }

    public void Start()
    {
        _loop ??= Task.Run(RunAsync);
    }

    /// <summary>Drops the current connection and reconnects immediately, bypassing the backoff.</summary>
    public void Reconnect(string reason)
    {
        // RunAsync records errors with ??=, so this reason survives the abort it triggers; the
        // permit from Signal makes the next backoff wait return at once.
        LastError = reason;
        _backoff = InitialBackoff;
        AbortCurrent();
        Signal();
    }

    private void Signal()
    {
        // Release on a disposed semaphore throws, so Enabled and Reconnect stay harmless after
        // DisposeAsync.
        try
        {
            _wake.Release();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>Sends a text frame. Returns false — without throwing — when the socket isn't open
    /// or the send fails.</summary>
    public async Task<bool> SendAsync(string text, CancellationToken cancellationToken)
    {
        // One read of the field, so the Open check and the send use the same socket even if the
        // loop clears _socket meanwhile.
        ClientWebSocket? socket = _socket;
        if (socket is not { State: WebSocketState.Open })
        {
            return false;
        }

        // Cancellation of the caller's token while waiting here is not caught and propagates.
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text,
                endOfMessage: true, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task RunAsync()
    {
        CancellationToken lifetime = _lifetime.Token;
        while (!lifetime.IsCancellationRequested)
        {
            if (!_enabled)
            {
                SetState(SocketState.Idle, null);
                await WaitForWakeAsync(Timeout.InfiniteTimeSpan, lifetime).ConfigureAwait(false);
                continue;
            }

            // A new socket per attempt; the using disposes it at the end of this iteration.
            using var socket = new ClientWebSocket();
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            // Runs after the 20-second keep-alive default, so the callback can override it.
            _configure?.Invoke(socket.Options);

            // MinValue marks an attempt that never connected, so a failed connect never resets the
            // backoff.
            DateTimeOffset connectedAt = DateTimeOffset.MinValue;
            try
            {
                SetState(SocketState.Connecting, null);
                // Published before connecting, so Enabled and Reconnect abort an attempt in progress;
                // SendAsync still sends only on an open socket. Cleared per attempt, so the catch
                // below keeps a reason Reconnect gave.
                _socket = socket;
                LastError = null;
                using (var connect = CancellationTokenSource.CreateLinkedTokenSource(lifetime))
                {
                    // The linked source ends the connect on disposal or after 15 seconds; a
                    // timeout reaches the first catch and Describe turns it into the timeout
                    // message.
                    connect.CancelAfter(ConnectTimeout);
                    await socket.ConnectAsync(_endpoint(), connect.Token).ConfigureAwait(false);
                }
                connectedAt = DateTimeOffset.UtcNow;
                LastError = null;
                SetState(SocketState.Connected, null);

                // Any exception here ends the attempt through the catch below, like a receive
                // failure.
                await _onConnected(lifetime).ConfigureAwait(false);
                await ReceiveAsync(socket, lifetime).ConfigureAwait(false);
                // ReceiveAsync also returns normally when the socket leaves Open; this fills in a
                // reason only if none was recorded.
                LastError ??= "The server closed the connection.";
            }
            catch (Exception ex) when (!lifetime.IsCancellationRequested)
            {
                LastError ??= Describe(ex);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            finally
            {
                // Cleared so SendAsync and AbortCurrent stop seeing a socket that the using is
                // about to dispose.
                _socket = null;
            }

            if (lifetime.IsCancellationRequested)
            {
                break;
            }

            // Example: a socket that stayed up 90 seconds sends the next delay back to about 1
            // second; one that dropped after 30 seconds keeps the doubled backoff.
            if (connectedAt != DateTimeOffset.MinValue && DateTimeOffset.UtcNow - connectedAt >= StableAfter)
            {
                _backoff = InitialBackoff;
            }

            // Disabled during the attempt: skip the wait, and the top of the loop reports Idle.
            if (!_enabled)
            {
                continue;
            }

            // SetState lets Waiting through even when repeated, so every retry's error reaches
            // listeners.
            SetState(SocketState.Waiting, LastError);
            // Next excludes 750, so a 4-second backoff gives a delay from 4.000 to 4.749 seconds.
            TimeSpan delay = _backoff + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 750));
            // Capped at MaxBackoff: with the 60-second default, 32 seconds doubles to 60, not 64.
            _backoff = TimeSpan.FromTicks(Math.Min(MaxBackoff.Ticks, _backoff.Ticks * 2));
            await WaitForWakeAsync(delay, lifetime).ConfigureAwait(false);
        }

        // Reached when the loop ends on cancellation.
        SetState(SocketState.Idle, null);
    }

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        byte[] buffer = ArrayPool<byte>.Shared.Rent(16 * 1024);
        // Collects the chunks of one message until EndOfMessage, since a message can span several
        // receives.
        var message = new ArrayBufferWriter<byte>(16 * 1024);
        try
        {
            while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                ValueWebSocketReceiveResult result = await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Replace removes the space left by an empty description: "(NormalClosure )"
                    // becomes "(NormalClosure)".
                    LastError = $"Closed by server ({socket.CloseStatus} {socket.CloseStatusDescription}).".Replace(" )", ")");
                    try
                    {
                        // Answers the server's close; any failure is ignored and the method still
                        // returns.
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty,
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                    return;
                }

                message.Write(buffer.AsSpan(0, result.Count));
                // Checked after every chunk, so an oversized message throws as soon as it passes
                // the limit; RunAsync records the text as LastError and reconnects with backoff.
                if (message.WrittenCount > MaxMessageBytes)
                {
                    throw new InvalidDataException(_name + " sent a message larger than 1 MB.");
                }
                if (!result.EndOfMessage)
                {
                    continue;
                }

                // Stamped for every complete message, binary ones included, before dispatch.
                Interlocked.Exchange(ref _lastMessageTicks, DateTimeOffset.UtcNow.UtcTicks);
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    // Decoded only once the whole message is in, so a multi-byte character split
                    // across chunks still decodes correctly.
                    string text = Encoding.UTF8.GetString(message.WrittenSpan);
                    try
                    {
                        _onMessage(text);
                    }
                    catch
                    {
                        // A bad frame shouldn't tear the connection down.
                    }
                }
                // Reset after binary messages too, so the next message starts empty.
                message.ResetWrittenCount();
            }
        }
        finally
        {
            // Returned even when a receive throws.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Returns on a signal, on timeout or on cancellation, without throwing on cancellation.
    /// </summary>
    private async Task WaitForWakeAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            await _wake.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            // Collapse any other pending signals so a burst of enqueues doesn't spin the loop.
            while (_wake.CurrentCount > 0 && _wake.Wait(0))
            {
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void AbortCurrent()
    {
        try
        {
            // Abort makes a pending ConnectAsync or ReceiveAsync fail, which ends the current
            // attempt.
            _socket?.Abort();
        }
        catch
        {
        }
    }

    private void SetState(SocketState state, string? error)
    {
        // A repeated state raises nothing, except Waiting, which is raised on each retry.
        if (Interlocked.Exchange(ref _state, (int)state) == (int)state && state != SocketState.Waiting)
        {
            return;
        }
        StateChanged?.Invoke(state, error);
    }

    /// <summary>
    /// A connect timeout surfaces as OperationCanceledException; a WebSocketException also shows
    /// its inner exception's message.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        OperationCanceledException => "Timed out while connecting.",
        WebSocketException { InnerException: { } inner } => $"{ex.Message} ({inner.Message})",
        _ => ex.Message
    };

    public async ValueTask DisposeAsync()
    {
        // Cancelling before the abort makes the loop exit instead of treating the aborted receive
        // as a drop to retry.
        _lifetime.Cancel();
        AbortCurrent();
        _wake.Release();
        if (_loop != null)
        {
            try
            {
                // Waits at most 3 seconds; a timeout or a faulted loop is ignored, and the
                // disposals below run regardless.
                await _loop.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
            catch
            {
            }
        }
        _lifetime.Dispose();
        _sendLock.Dispose();
        _wake.Dispose();
    }
}
