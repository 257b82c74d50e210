/*
 * Runs ReconnectingWebSocket against a real HttpListener on a loopback port. One test follows a
 * connect, the greeting sent from onConnected, an incoming message, and the reconnect after the
 * server closes. The other disables the socket while its upgrade request is pending and expects it
 * to settle at Idle rather than Connected. The helpers pick a free port, accept an upgrade, and
 * read one text frame.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using TradingOverlay.Market;

namespace TradingOverlay.Tests;

public class ReconnectingWebSocketTests
{
    [Fact]
    public async Task ConnectsSendsReceivesAndReconnectsAfterTheServerCloses()
    {
        using var listener = Listen(out int port);

        var received = Channel.CreateUnbounded<string>();
        // connects is raised with Interlocked on each onConnected call, so "hello 2" proves that a
        // second connection was made.
        int connects = 0;
        // client is declared first so the onConnected lambda can send through the socket that is
        // being built; it is assigned before Start.
        ReconnectingWebSocket? client = null;
        await using var socket = new ReconnectingWebSocket("Test",
            endpoint: () => new Uri($"ws://127.0.0.1:{port}/"),
            onConnected: async token =>
                Assert.True(await client!.SendAsync($"hello {Interlocked.Increment(ref connects)}", token)),
            onMessage: text => received.Writer.TryWrite(text));
        client = socket;
        socket.Enabled = true;
        socket.Start();

        // Bounds every wait so that a connect or reconnect that never happens fails the test
        // instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var first = await Accept(listener);
        Assert.Equal("hello 1", await Receive(first, timeout.Token));
        await first.SendAsync(Encoding.UTF8.GetBytes("tick"), WebSocketMessageType.Text, true, timeout.Token);
        Assert.Equal("tick", await received.Reader.ReadAsync(timeout.Token));
        Assert.Equal(SocketState.Connected, socket.State);
        Assert.NotNull(socket.LastMessageAt);

        // A normal close from the server side is enough to make the client connect again and greet
        // with the next count.
        await first.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token);
        var second = await Accept(listener).WaitAsync(timeout.Token);
        Assert.Equal("hello 2", await Receive(second, timeout.Token));
    }

    [Fact]
    public async Task DisablingDuringAConnectAttemptLeavesItIdle()
    {
        using var listener = Listen(out int port);

        var states = Channel.CreateUnbounded<SocketState>();
        await using var socket = new ReconnectingWebSocket("Test",
            endpoint: () => new Uri($"ws://127.0.0.1:{port}/"),
            onConnected: _ => Task.CompletedTask,
            onMessage: _ => { });
        // States are queued so the test can skip over any Connecting reports.
        socket.StateChanged += (state, _) => states.Writer.TryWrite(state);
        socket.Enabled = true;
        socket.Start();

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The upgrade request has arrived, so the client is still inside its connect.
        var context = await listener.GetContextAsync().WaitAsync(timeout.Token);
        socket.Enabled = false;
        // The accept can fail once the client has been disabled, so any error is ignored.
        try { await context.AcceptWebSocketAsync(null); } catch (Exception) { }

        SocketState next;
        // The first state after Connecting must be Idle, meaning the abandoned attempt never
        // reported Connected.
        do next = await states.Reader.ReadAsync(timeout.Token);
        while (next == SocketState.Connecting);
        Assert.Equal(SocketState.Idle, next);
    }

    private static HttpListener Listen(out int port)
    {
        // Binding port 0 lets the OS pick a free port. The probe is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        return listener;
    }

    private static async Task<WebSocket> Accept(HttpListener listener)
    {
        var context = await listener.GetContextAsync();
        return (await context.AcceptWebSocketAsync(null)).WebSocket;
    }

    private static async Task<string> Receive(WebSocket socket, CancellationToken token)
    {
        // A single ReceiveAsync call reads at most 1,024 bytes, which is enough for the short
        // greetings these tests send.
        var buffer = new byte[1024];
        var result = await socket.ReceiveAsync(buffer, token);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }
}
