// Stand-in for the Evlevel service: calls. A call lives on a call message in its conversation;
// there is no media server, so joining hands back the chat web app's call page and a token.
using System.Security.Cryptography;
using Evlevel.Core;
using static Evlevel.Server.RequestJson;

namespace Evlevel.Server;

internal static class CallRoutes
{
    public static void Map(WebApplication app, Store store, Hub hub)
    {
        app.MapGet("/api/chat/calls/status", () => new { enabled = true });

        // A call already running in the conversation is returned instead of starting a second.
        app.MapPost("/api/chat/channels/{id}/calls", async (HttpContext ctx, string id) =>
        {
            var video = Flag(await ctx.Request.Body(), "video");
            lock (store.Gate)
            {
                var c = store.ChannelOf(id, ctx.Me());
                if (store.Calls.Values.FirstOrDefault(x => x.ChannelId == id && x.EndedAt is null) is { } live) return live;
                var call = new CallInfo
                {
                    Id = store.NewId("call"), ChannelId = id, StartedById = ctx.Me(), Video = video,
                    StartedAt = DateTimeOffset.UtcNow, Participants = [], DeclinedUserIds = [],
                };
                store.Calls[call.Id] = call;
                var m = store.AddMessage(c, ctx.Me(), "");
                m.Type = "call";
                m.Meta = new MessageMeta { Call = call };
                ChatRoutes.Created(store, hub, m);
                foreach (var u in c.MemberIds.Where(u => u != ctx.Me()))
                    hub.ToUser(u, "chat:call.ringing", new { call, fromUserId = ctx.Me() });
                return call;
            }
        });

        app.MapPost("/api/chat/calls/{id}/join", (HttpContext ctx, string id) =>
        {
            lock (store.Gate)
            {
                var call = Live(store, ctx, id);
                if (!call.Participants!.Any(p => p.UserId == ctx.Me() && p.LeftAt is null))
                    call.Participants!.Add(new CallParticipant { UserId = ctx.Me(), JoinedAt = DateTimeOffset.UtcNow });
                Changed(store, hub, call);
                return new JoinedCall
                {
                    Url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/chat/call/{call.Id}",
                    Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                    Call = call,
                };
            }
        });

        // When everyone rung has declined and nobody else joined, the call ends as declined.
        app.MapPost("/api/chat/calls/{id}/decline", (HttpContext ctx, string id) =>
        {
            lock (store.Gate)
            {
                var call = Live(store, ctx, id);
                var c = store.Channels[call.ChannelId];
                if (!call.DeclinedUserIds!.Contains(ctx.Me())) call.DeclinedUserIds.Add(ctx.Me());
                store.ToMembers(hub, c, "chat:call.declined", new { callId = call.Id, userId = ctx.Me() });
                var rung = c.MemberIds.Where(u => u != call.StartedById);
                if (rung.All(call.DeclinedUserIds.Contains) && call.Participants!.All(p => p.UserId == call.StartedById))
                    End(call, "declined");
                Changed(store, hub, call);
            }
        });

        // The call ends when the last person leaves: missed if nobody but its starter came.
        app.MapPost("/api/chat/calls/{id}/left", (HttpContext ctx, string id) =>
        {
            lock (store.Gate)
            {
                var call = Live(store, ctx, id);
                var people = call.Participants!;
                foreach (var p in people.Where(p => p.UserId == ctx.Me() && p.LeftAt is null)) p.LeftAt = DateTimeOffset.UtcNow;
                if (people.All(p => p.LeftAt is not null))
                    End(call, people.All(p => p.UserId == call.StartedById) ? "missed" : "completed");
                Changed(store, hub, call);
            }
        });
    }

    /// A call in one of the user's conversations that has not ended; 404 otherwise.
    private static CallInfo Live(Store store, HttpContext ctx, string id)
    {
        if (!store.Calls.TryGetValue(id, out var call)) throw new Fail(404, "Call not found.");
        store.ChannelOf(call.ChannelId, ctx.Me());
        return call.EndedAt is null ? call : throw new Fail(409, "This call has ended.");
    }

    private static void End(CallInfo call, string outcome)
    {
        call.EndedAt = DateTimeOffset.UtcNow;
        call.Outcome = outcome;
        call.DurationSec = (int)(call.EndedAt - call.StartedAt)!.Value.TotalSeconds;
    }

    /// The call message carries the call itself, so both events show its new state.
    private static void Changed(Store store, Hub hub, CallInfo call)
    {
        var c = store.Channels[call.ChannelId];
        store.ToMembers(hub, c, "chat:call.updated", new { call });
        if (store.Messages.LastOrDefault(m => m.Meta?.Call == call) is { } m) ChatRoutes.Updated(store, hub, m);
    }
}
