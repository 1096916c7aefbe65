/*
 * Opens an authenticated WebSocket to a terminal session and then runs three loops at once: one
 * receives output, one sends queued frames and one pings. All three share the lifetime token and
 * the bounded outbound channel. ConnectAsync must finish before RunAsync starts. QueueInput and
 * QueueResize only enqueue frames, and the send loop writes them in order. When any loop ends, the
 * whole bridge shuts down.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace TalveLia.Core;

public sealed class TerminalBridge : IAsyncDisposable
{
    /// <summary>
    /// Supplies the bearer token and the profile that builds the terminal URI.
    /// </summary>
    private ApiClient api;
    private readonly ClientWebSocket socket = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds up to 128 frames and is read only by SendAsync. The Queue methods use TryWrite, so
    /// they fail when the channel is full, while the ping loop's WriteAsync waits for room.
    /// </summary>
    private readonly Channel<(byte[] Bytes, WebSocketMessageType Type)> outbound =
        Channel.CreateBounded<(byte[], WebSocketMessageType)>(
            new BoundedChannelOptions(128) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private Task? running;

    public TerminalBridge(ApiClient api) => this.api = api;
    /// <summary>
    /// Returns false once the lifetime is cancelled, even if the socket still reports Open.
    /// </summary>
    public bool IsOpen => socket.State == WebSocketState.Open && !lifetime.IsCancellationRequested;

    public async Task ConnectAsync(SessionContext context, int cols, int rows, CancellationToken ct)
    {
        socket.Options.SetRequestHeader("Authorization", "Bearer " + api.Token);
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        // The connect stops on caller cancellation, on disposal, or after the 30-second limit set
        // next.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        linked.CancelAfter(TimeSpan.FromSeconds(30));
        await socket.ConnectAsync(api.Profile.TerminalUri(context.Cli, context.SessionId, cols, rows), linked.Token);
    }

    public Task RunAsync(Func<byte[], CancellationToken, Task> output, Action<string> exit) =>
        running = RunLoopAsync(output, exit);

    private async Task RunLoopAsync(Func<byte[], CancellationToken, Task> output, Action<string> exit)
    {
        var ct = lifetime.Token;
        var receive = ReceiveAsync(output, exit, ct);
        var send = SendAsync(ct);
        var ping = PingAsync(ct);
        try
        {
            // Whichever loop ends first, by close, exit, error or cancellation, triggers teardown.
            // Cancel and Abort unblock the pending socket calls in the other two loops.
            await Task.WhenAny(receive, send, ping);
            lifetime.Cancel();
            socket.Abort();
            // WhenAll rethrows a loop's failure. Cancellation is swallowed only when the lifetime
            // token was cancelled, so other exceptions fault the task returned by RunAsync.
            await Task.WhenAll(receive, send, ping);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            // Repeated here so teardown also happens when an exception escapes. TryComplete makes
            // any later queue attempt fail.
            lifetime.Cancel();
            socket.Abort();
            outbound.Writer.TryComplete();
        }
    }

    private async Task ReceiveAsync(Func<byte[], CancellationToken, Task> output,
        Action<string> exit, CancellationToken ct)
    {
        // A message may arrive in several fragments, and their total is capped. For example, 60
        // KiB already buffered plus an 8 KiB fragment makes 68 KiB, which throws.
        const long maximum = 64 * 1024;
        var buffer = new byte[64 * 1024];
        while (!ct.IsCancellationRequested)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                // A Close frame ends the loop without calling exit.
                if (result.MessageType == WebSocketMessageType.Close) return;
                if (message.Length + result.Count > maximum)
                    throw new InvalidDataException("Кадр терминала превышает 64 КиБ.");
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            // Binary frames are terminal output. Text frames are parsed as JSON, which throws
            // JsonException on bad text, and only type "exit" is acted on.
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                await output(message.ToArray(), ct);
                continue;
            }
            using var document = JsonDocument.Parse(message.ToArray());
            if (document.RootElement.TryGetProperty("type", out var type) && type.GetString() == "exit")
            {
                exit("Сервер завершил терминальное подключение.");
                return;
            }
        }
    }

    /// <summary>
    /// Accepts 1 to 16384 bytes, and returns false when the bridge is closed or the channel is
    /// full.
    /// </summary>
    public bool QueueInput(byte[] bytes) =>
        bytes.Length is > 0 and <= 16 * 1024 && IsOpen &&
        outbound.Writer.TryWrite((bytes, WebSocketMessageType.Binary));

    /// <summary>
    /// Sizes are clamped before sending, so 600×2 becomes 500×5.
    /// </summary>
    public bool QueueResize(int cols, int rows) => IsOpen &&
        outbound.Writer.TryWrite((JsonSerializer.SerializeToUtf8Bytes(
            new { type = "resize", cols = Math.Clamp(cols, 20, 500), rows = Math.Clamp(rows, 5, 100) }),
            WebSocketMessageType.Text));

    private async Task SendAsync(CancellationToken ct)
    {
        await foreach (var message in outbound.Reader.ReadAllAsync(ct))
        {
            // Sends each queued item as one complete frame, then pauses 25 ms before the next.
            await socket.SendAsync(new ArraySegment<byte>(message.Bytes), message.Type, true, ct);
            await Task.Delay(25, ct);
        }
    }

    private async Task PingAsync(CancellationToken ct)
    {
        // Queues a JSON ping every 45 s alongside user frames.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(45));
        while (await timer.WaitForNextTickAsync(ct))
            await outbound.Writer.WriteAsync((Encoding.UTF8.GetBytes("{\"type\":\"ping\"}"), WebSocketMessageType.Text), ct);
    }

    public async ValueTask DisposeAsync()
    {
        lifetime.Cancel();
        socket.Abort();
        outbound.Writer.TryComplete();
        // Waits for the loops to stop, ignoring the exception types expected from an aborted
        // shutdown.
        if (running != null) { try { await running; } catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or InvalidDataException or JsonException or TimeoutException) { } }
        socket.Dispose();
        lifetime.Dispose();
    }
}
