using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Avalonia.Threading;
using Evlevel.App.Platform;
using Evlevel.Core;

namespace Evlevel.App.Services;

/// <summary>
/// Socket.IO v5 over Engine.IO v4 on a plain WebSocket: connects with the session token, answers
/// the server's pings, raises events and acks, and reconnects with back-off until disposed.
/// </summary>
public sealed class RealtimeClient : IDisposable
{
    private static readonly JsonElement NoData = JsonDocument.Parse("null").RootElement;

    private readonly Uri url;
    private readonly Func<string?> token;
    private readonly CancellationTokenSource life = new();
    // ClientWebSocket allows one send at a time.
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private readonly ConcurrentDictionary<int, Action<JsonElement>> acks = new();
    private ClientWebSocket? socket;
    private CancellationTokenSource? backoff;
    private int nextAck;
    private bool everConnected;

    public RealtimeClient(Uri socketUrl, Func<string?> token)
    {
        url = socketUrl;
        this.token = token;
    }

    public bool Online { get; private set; }
    /// <summary>Raised on the receive thread; true when this is a reconnect.</summary>
    public event Action<bool>? Connected;
    public event Action? Disconnected;
    /// <summary>Every server event, raised on the receive thread.</summary>
    public event Action<string, JsonElement>? EventReceived;

    public void Start() => _ = Task.Run(Run);

    /// <summary>Sends an event; dropped while offline (the app re-joins its rooms on Connected). Acks run on the UI thread.</summary>
    public void Emit(string name, object? data, Action<JsonElement>? ack = null)
    {
        if (!Online) return;
        var id = "";
        if (ack is not null)
        {
            var n = Interlocked.Increment(ref nextAck);
            acks[n] = ack;
            id = n.ToString();
        }
        _ = Send("42" + id + Json.Write(new object?[] { name, data }));
    }

    /// <summary>The window came forward: if the link is down and waiting to retry, retry now.</summary>
    public void Nudge()
    {
        try { backoff?.Cancel(); }
        catch (ObjectDisposedException) { /* the wait just ended */ }
    }

    public void Dispose()
    {
        life.Cancel();
        socket?.Abort();
    }

    private async Task Run()
    {
        var delay = 1.0;
        while (!life.IsCancellationRequested)
        {
            var reached = false;
            try { reached = await Session(); }
            catch (Exception e)
            {
                if (!life.IsCancellationRequested) DebugHooks.Log("socket " + e.Message);
            }
            if (Online)
            {
                Online = false;
                acks.Clear();
                Disconnected?.Invoke();
            }
            if (life.IsCancellationRequested) return;
            if (reached) delay = 1;
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(life.Token))
            {
                backoff = wait;
                try { await Task.Delay(TimeSpan.FromSeconds(delay + Random.Shared.NextDouble() * delay / 2), wait.Token); }
                catch (OperationCanceledException) { }
                backoff = null;
            }
            delay = Math.Min(delay * 2, 30);
        }
    }

    /// <summary>One connection, until it drops. True when the server accepted it.</summary>
    private async Task<bool> Session()
    {
        using var ws = new ClientWebSocket();
        if (token() is { } t) ws.Options.SetRequestHeader("Authorization", "Bearer " + t);
        await ws.ConnectAsync(url, life.Token);
        socket = ws;
        var open = await Receive(ws, TimeSpan.FromSeconds(20));
        if (open is null || !open.StartsWith('0')) return false;
        using (var doc = JsonDocument.Parse(open[1..]))
        {
            var o = doc.RootElement;
            // No packet within ping interval + timeout means the link is dead.
            var silence = TimeSpan.FromMilliseconds(Ms(o, "pingInterval", 25000) + Ms(o, "pingTimeout", 20000));
            await Send("40" + Json.Write(new { token = token() }));
            var accepted = false;
            while (await Receive(ws, silence) is { } packet)
            {
                if (packet == "2") { await Send("3"); continue; }
                if (packet.StartsWith('1')) break;
                if (!packet.StartsWith('4') || packet.Length < 2) continue;
                switch (packet[1])
                {
                    case '0':
                        accepted = true;
                        Online = true;
                        Connected?.Invoke(everConnected);
                        everConnected = true;
                        break;
                    case '1':
                        return accepted;
                    case '4':
                        DebugHooks.Log("socket refused " + packet[2..]);
                        return accepted;
                    case '2':
                        OnEvent(packet[2..]);
                        break;
                    case '3':
                        OnAck(packet[2..]);
                        break;
                }
            }
            return accepted;
        }
    }

    private void OnEvent(string body)
    {
        var (id, json) = SplitId(body);
        using var doc = JsonDocument.Parse(json);
        var a = doc.RootElement;
        if (a.ValueKind == JsonValueKind.Array && a.GetArrayLength() > 0 && a[0].GetString() is { } name)
            EventReceived?.Invoke(name, a.GetArrayLength() > 1 ? a[1] : NoData);
        if (id is { } n) _ = Send($"43{n}[]");
    }

    private void OnAck(string body)
    {
        var (id, json) = SplitId(body);
        if (id is not { } n || !acks.TryRemove(n, out var ack)) return;
        using var doc = JsonDocument.Parse(json);
        var a = doc.RootElement;
        var payload = a.ValueKind == JsonValueKind.Array && a.GetArrayLength() > 0 ? a[0].Clone() : default;
        Dispatcher.UIThread.Post(() => ack(payload));
    }

    /// <summary>"12[...]" → (12, "[...]"); "[...]" → (null, "[...]").</summary>
    private static (int? Id, string Json) SplitId(string body)
    {
        var i = 0;
        while (i < body.Length && char.IsAsciiDigit(body[i])) i++;
        return (i > 0 ? int.Parse(body[..i]) : null, body[i..]);
    }

    private static double Ms(JsonElement o, string name, double fallback) =>
        o.TryGetProperty(name, out var v) && v.TryGetDouble(out var d) ? d : fallback;

    private async Task Send(string text)
    {
        if (socket is not { State: WebSocketState.Open } ws) return;
        await sendGate.WaitAsync();
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, life.Token); }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        finally { sendGate.Release(); }
    }

    /// <summary>One whole text message, or null when the socket closes or stays silent too long.</summary>
    private async Task<string?> Receive(ClientWebSocket ws, TimeSpan silence)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
        timeout.CancelAfter(silence);
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, timeout.Token);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            text.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length);
        }
    }
}
