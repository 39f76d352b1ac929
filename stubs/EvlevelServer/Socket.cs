// Stand-in for the Evlevel service: realtime. Socket.IO v5 over Engine.IO v4 on a WebSocket at
// /socket.io/: open packet, connect with {"token"}, ping/pong, events 42[...], acks 43<n>[...].
// Also the chat client events: joining a workspace, presence, away and typing.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evlevel.Core;
using static Evlevel.Server.RequestJson;

namespace Evlevel.Server;

internal static class SocketEndpoint
{
    public static void Map(WebApplication app, Store store, Hub hub)
    {
        Register(store, hub);
        app.Map("/socket.io/", async (HttpContext ctx) =>
        {
            // Only the WebSocket transport is served, and the open packet lists no upgrades. An
            // Engine.IO v4 server also serves HTTP long-polling, and a Socket.IO client starts
            // with polling by default, so a client here must be set to use WebSocket only.
            if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest(new { message = "Only the websocket transport is served." });
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await Run(ws, store, hub, ctx.RequestAborted);
            return Results.Empty;
        });
    }

    private static async Task Run(WebSocket ws, Store store, Hub hub, CancellationToken abort)
    {
        var sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(10)).ToLowerInvariant();
        var gate = new SemaphoreSlim(1);
        async Task Send(string frame)
        {
            await gate.WaitAsync();
            try { if (ws.State == WebSocketState.Open) await ws.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, abort); }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally { gate.Release(); }
        }

        await Send("0" + Json.Write(new { sid, upgrades = Array.Empty<string>(), pingInterval = 25000, pingTimeout = 20000, maxPayload = 1000000 }));
        string? userId = null;
        var lastPong = DateTimeOffset.UtcNow;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(abort);
        // The server pings; a client that stops answering is dropped.
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try { await Task.Delay(25000, stop.Token); } catch (OperationCanceledException) { return; }
                if (DateTimeOffset.UtcNow - lastPong > TimeSpan.FromSeconds(45)) { ws.Abort(); return; }
                await Send("2");
            }
        });
        try
        {
            while (await Receive(ws, stop.Token) is { } text)
            {
                if (text == "3") lastPong = DateTimeOffset.UtcNow;
                else if (text.StartsWith("40"))
                {
                    // Only the main namespace is served. A connect to another namespace, sent as
                    // 40/name,{...}, is not JSON after the 40, so parsing throws and the socket
                    // closes. Socket.IO would answer that with a connect error.
                    var token = text.Length > 2 ? Str(JsonDocument.Parse(text[2..]).RootElement, "token") : null;
                    userId = token is null ? null : store.UserByToken(token);
                    if (userId is null) { await Send("44" + Json.Write(new { message = "Your session has ended. Please sign in again." })); break; }
                    hub.Join("user:" + userId, sid, Send);
                    await Send("40" + Json.Write(new { sid }));
                    Presence(store, hub, userId);
                }
                else if (text.StartsWith("42") && userId is not null) await Dispatch(hub, userId, sid, Send, text[2..]);
                else if (text is "41" or "1") break;
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or JsonException) { }
        finally
        {
            stop.Cancel();
            if (userId is not null)
            {
                hub.LeaveAll(userId, sid);
                lock (store.Gate) if (store.PresenceOf(hub, userId) == "offline") store.Away.Remove(userId);
                Presence(store, hub, userId);
            }
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); } catch (WebSocketException) { }
        }
    }

    /// One whole text message, or null once the socket closes.
    private static async Task<string?> Receive(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[8192];
        using var all = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            all.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return Encoding.UTF8.GetString(all.ToArray());
        }
    }

    /// 42["name",data] or 42<ack>["name",data]: runs the handler of that name, if any, and answers
    /// the ack with what it returns.
    private static async Task Dispatch(Hub hub, string userId, string sid, Func<string, Task> send, string packet)
    {
        var digits = packet.TakeWhile(char.IsDigit).Count();
        using var doc = JsonDocument.Parse(packet[digits..]);
        var args = doc.RootElement;
        if (args.ValueKind != JsonValueKind.Array || args.GetArrayLength() == 0 || args[0].ValueKind != JsonValueKind.String ||
            !hub.Handlers.TryGetValue(args[0].GetString()!, out var handler)) return;
        var data = args.GetArrayLength() > 1 ? args[1].Clone() : default;
        var result = handler(new ClientEvent(userId, sid, send, data));
        if (digits > 0 && result is not null) await send("43" + packet[..digits] + Json.Write(new[] { result }));
    }

    /// The user's presence, to the workspaces they belong to.
    private static void Presence(Store store, Hub hub, string userId)
    {
        lock (store.Gate)
        {
            var status = store.PresenceOf(hub, userId);
            foreach (var ws in store.Workspaces.Keys.Where(w => store.IsMember(w, userId)))
                hub.Emit("ws:" + ws, "chat:presence", new { userId, status });
        }
    }

    private static void Register(Store store, Hub hub)
    {
        hub.Handlers["chat:join_workspace"] = e =>
        {
            var ws = Str(e.Data, "workspaceId");
            lock (store.Gate) if (ws is null || !store.IsMember(ws, e.UserId)) return null;
            hub.Join("ws:" + ws, e.SocketId, e.Send);
            Presence(store, hub, e.UserId);
            return null;
        };

        hub.Handlers["chat:presence_list"] = e =>
        {
            var ws = Str(e.Data, "workspaceId") ?? "";
            lock (store.Gate)
                return store.IsMember(ws, e.UserId)
                    ? store.Members[ws].ToDictionary(m => m.UserId, m => store.PresenceOf(hub, m.UserId)) : new Dictionary<string, string>();
        };

        hub.Handlers["chat:away"] = e =>
        {
            lock (store.Gate) if (Flag(e.Data, "away")) store.Away.Add(e.UserId); else store.Away.Remove(e.UserId);
            Presence(store, hub, e.UserId);
            return null;
        };

        // Relayed to the conversation's other members; the sender's own socket is skipped.
        hub.Handlers["chat:typing"] = e =>
        {
            lock (store.Gate)
            {
                if (Str(e.Data, "channelId") is not { } id || !store.Channels.TryGetValue(id, out var c) || !c.MemberIds.Contains(e.UserId)) return null;
                var typing = new { channelId = id, threadRootId = Str(e.Data, "threadRootId"), userId = e.UserId };
                foreach (var u in c.MemberIds) hub.Emit("user:" + u, "chat:typing", typing, e.SocketId);
            }
            return null;
        };
    }
}
