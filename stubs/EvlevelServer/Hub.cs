// Stand-in for the Evlevel service: realtime rooms. Each socket joins "user:{id}", "ws:{id}" and
// "board:{id}" rooms; Emit sends a Socket.IO event frame 42["name",data] to every socket in one.
using System.Collections.Concurrent;
using Evlevel.Core;

namespace Evlevel.Server;

public sealed class Hub
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Func<string, Task>>> rooms = new();

    public void Join(string room, string socketId, Func<string, Task> send) =>
        rooms.GetOrAdd(room, _ => new())[socketId] = send;

    public void Leave(string room, string socketId)
    {
        if (rooms.TryGetValue(room, out var r)) r.TryRemove(socketId, out _);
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
