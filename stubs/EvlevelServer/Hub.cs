// Stand-in for the Evlevel service: realtime rooms. Each socket joins "user:{id}", "ws:{id}" and
// "board:{id}" rooms; Emit sends a Socket.IO event frame 42["name",data] to every socket in one.
using System.Collections.Concurrent;
using System.Text.Json;
using Evlevel.Core;

namespace Evlevel.Server;

/// One event a client sent: who sent it, from which socket, and how to reach that socket.
public sealed record ClientEvent(string UserId, string SocketId, Func<string, Task> Send, JsonElement Data);

public sealed class Hub
{
    /// Handlers of client events by name; a non-null result answers the event's ack.
    public Dictionary<string, Func<ClientEvent, object?>> Handlers { get; } = [];

    /// Raised with the user and socket id when a socket closes, after it has left every room.
    public event Action<string, string>? Disconnected;

    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Func<string, Task>>> rooms = new();

    public void Join(string room, string socketId, Func<string, Task> send) =>
        rooms.GetOrAdd(room, _ => new())[socketId] = send;

    public void Leave(string room, string socketId)
    {
        if (rooms.TryGetValue(room, out var r)) r.TryRemove(socketId, out _);
    }

    public void LeaveAll(string userId, string socketId)
    {
        foreach (var r in rooms.Values) r.TryRemove(socketId, out _);
        Disconnected?.Invoke(userId, socketId);
    }

    public IReadOnlyCollection<string> Sockets(string room) =>
        rooms.TryGetValue(room, out var r) ? r.Keys.ToList() : [];

    public void Emit(string room, string name, object data, string? exceptSocket = null)
    {
        if (!rooms.TryGetValue(room, out var r)) return;
        var frame = "42" + Json.Write(new object[] { name, data });
        foreach (var (id, send) in r)
            if (id != exceptSocket) _ = send(frame);
    }

    public void ToUser(string userId, string name, object data) => Emit("user:" + userId, name, data);
}
