// Stand-in for the Evlevel service: chat. Conversations, messages, threads, reactions, read
// states, saved messages, reminders, blocks, profiles and uploads, with their realtime events.
using Evlevel.Core;
using static Evlevel.Server.RequestJson;

namespace Evlevel.Server;

public static partial class StandIn
{
    static partial void MapChat(WebApplication app, Store store, Hub hub)
    {
        ChatRoutes.Map(app, store, hub);
        CallRoutes.Map(app, store, hub);
    }
}

internal static class ChatRoutes
{
    private const string Api = "/api/chat";

    public static void Map(WebApplication app, Store store, Hub hub)
    {
        // ---- Read ----------------------------------------------------------------------------

        app.MapGet(Api + "/workspaces", (HttpContext ctx) =>
        {
            lock (store.Gate)
                return store.Workspaces.Values.Where(w => store.IsMember(w.Id, ctx.Me())).Select(w => new ChatWorkspace
                {
                    Id = w.Id, Name = w.Name, HasChat = true,
                    Role = store.Members[w.Id].First(m => m.UserId == ctx.Me()).Role,
                }).ToList();
        });

        app.MapGet(Api + "/workspaces/{ws}/people", (HttpContext ctx, string ws) =>
        {
            lock (store.Gate)
            {
                store.WorkspaceOf(ws, ctx.Me());
                return store.Members[ws].Select(m => new ChatPerson { User = store.Ref(m.UserId), Role = m.Role }).ToList();
            }
        });

        app.MapGet(Api + "/workspaces/{ws}/channels", (HttpContext ctx, string ws) =>
        {
            lock (store.Gate) return Mine(store, ctx, ws).ToList();
        });

        app.MapGet(Api + "/workspaces/{ws}/read-states", (HttpContext ctx, string ws) =>
        {
            lock (store.Gate) return Mine(store, ctx, ws).Select(c => store.ReadStateOf(c, ctx.Me())).ToList();
        });

        app.MapGet(Api + "/workspaces/{ws}/profiles", (HttpContext ctx, string ws) =>
        {
            lock (store.Gate)
            {
                store.WorkspaceOf(ws, ctx.Me());
                return store.Members[ws].Select(m => store.ProfileOf(m.UserId)).ToList();
            }
        });

        app.MapGet(Api + "/workspaces/{ws}/groups", (HttpContext ctx, string ws) =>
        {
            lock (store.Gate)
            {
                store.WorkspaceOf(ws, ctx.Me());
                return store.Groups.GetValueOrDefault(ws) ?? [];
            }
        });

        app.MapGet(Api + "/blocks", (HttpContext ctx) =>
        {
            lock (store.Gate)
                return (store.Blocks.GetValueOrDefault(ctx.Me()) ?? []).Select(id => new BlockedPerson { User = store.Ref(id) }).ToList();
        });

        // Top-level messages, newest first; the cursor is the oldest message returned.
        app.MapGet(Api + "/channels/{id}/messages", (HttpContext ctx, string id, string? before, int? limit) =>
        {
            lock (store.Gate)
            {
                store.ChannelOf(id, ctx.Me());
                var all = store.Messages.Where(m => m.ChannelId == id && m.ThreadRootId == null).ToList();
                var end = before is null ? all.Count : Math.Max(0, all.FindIndex(m => m.Id == before));
                var start = Math.Max(0, end - (limit ?? 50));
                var page = all[start..end];
                page.Reverse();
                return new MessagesPage
                {
                    Messages = page.Select(m => store.For(m, ctx.Me())).ToList(),
                    NextCursor = start > 0 ? all[start].Id : null,
                };
            }
        });

        app.MapGet(Api + "/messages/{id}/replies", (HttpContext ctx, string id) =>
        {
            lock (store.Gate)
            {
                var root = store.MessageOf(id, ctx.Me());
                return store.Messages.Where(m => m.ThreadRootId == root.Id).Select(m => store.For(m, ctx.Me())).ToList();
            }
        });

        app.MapGet(Api + "/channels/{id}/pins", (HttpContext ctx, string id) =>
        {
            lock (store.Gate)
            {
                store.ChannelOf(id, ctx.Me());
                return Newest(store.Messages.Where(m => m.ChannelId == id && m.Pinned == true && m.DeletedAt == null), store, ctx);
            }
        });

        app.MapGet(Api + "/workspaces/{ws}/saved", (HttpContext ctx, string ws) =>
        {
            lock (store.Gate)
            {
                var seen = Mine(store, ctx, ws).Select(c => c.Id).ToHashSet();
                return (store.SavedBy.GetValueOrDefault(ctx.Me()) ?? [])
                    .Select(id => store.Messages.First(m => m.Id == id))
                    .Where(m => seen.Contains(m.ChannelId) && m.DeletedAt == null)
                    .Select(m => store.For(m, ctx.Me())).ToList();
            }
        });

        app.MapGet(Api + "/workspaces/{ws}/reminders", (HttpContext ctx, string ws) =>
        {
            lock (store.Gate)
            {
                var seen = Mine(store, ctx, ws).Select(c => c.Id).ToHashSet();
                return store.Reminders.Where(r => r.UserId == ctx.Me() && seen.Contains(r.Reminder.ChannelId)).Select(r => r.Reminder).ToList();
            }
        });

        app.MapGet(Api + "/workspaces/{ws}/search", (HttpContext ctx, string ws, string? q) =>
        {
            lock (store.Gate)
            {
                var seen = Mine(store, ctx, ws).Select(c => c.Id).ToHashSet();
                return Newest(store.Messages.Where(m => seen.Contains(m.ChannelId) && m.DeletedAt == null &&
                    m.Body.Contains(q ?? "", StringComparison.OrdinalIgnoreCase)), store, ctx).Take(50).ToList();
            }
        });

        app.MapGet(Api + "/workspaces/{ws}/channels/browse", (HttpContext ctx, string ws) =>
        {
            lock (store.Gate)
            {
                store.WorkspaceOf(ws, ctx.Me());
                return store.Channels.Values.Where(c => c.WorkspaceId == ws &&
                    (c.Kind == "public" || c.Kind == "private" && c.MemberIds.Contains(ctx.Me()))).ToList();
            }
        });

        // ---- Messages ------------------------------------------------------------------------

        // A repeated clientId from the same person is a retry and gets the message already made.
        app.MapPost(Api + "/channels/{id}/messages", async (HttpContext ctx, string id) =>
        {
            var b = await ctx.Request.Body();
            lock (store.Gate)
            {
                var me = ctx.Me();
                var c = store.ChannelOf(id, me);
                var clientId = Str(b, "clientId");
                if (clientId is not null && store.Messages.FirstOrDefault(m => m.ClientId == clientId && m.AuthorId == me) is { } again)
                    return store.For(again, me);
                var root = Str(b, "threadRootId");
                if (root is not null && !store.Messages.Any(m => m.Id == root && m.ChannelId == id && m.ThreadRootId == null))
                    throw new Fail(404, "That thread is gone.");
                var files = Strs(b, "attachmentIds").Select(a => store.Uploads.TryGetValue(a, out var u) && store.Blobs.ContainsKey(u.Key)
                    ? u.Attachment : throw new Fail(400, "A file hasn’t finished uploading.")).ToList();
                var m = store.AddMessage(c, me, Str(b, "body") ?? "", root);
                m.ClientId = clientId;
                m.Attachments = files;
                Created(store, hub, m);
                return store.For(m, me);
            }
        });

        app.MapPatch(Api + "/messages/{id}", async (HttpContext ctx, string id) =>
        {
            var b = await ctx.Request.Body();
            lock (store.Gate)
            {
                var m = store.MessageOf(id, ctx.Me());
                if (m.AuthorId != ctx.Me() || m.DeletedAt is not null) throw new Fail(403, "You can only edit your own messages.");
                m.Body = Str(b, "body") ?? m.Body;
                m.EditedAt = DateTimeOffset.UtcNow;
                m.Mentions = store.MentionsIn(m.Body, store.Channels[m.ChannelId]);
                Updated(store, hub, m);
                return store.For(m, ctx.Me());
            }
        });

        // A tombstone stays in place of the message, so threads keep their root.
        app.MapDelete(Api + "/messages/{id}", (HttpContext ctx, string id) =>
        {
            lock (store.Gate)
            {
                var m = store.MessageOf(id, ctx.Me());
                var c = store.Channels[m.ChannelId];
                if (m.AuthorId != ctx.Me() && !store.IsAdmin(c.WorkspaceId, ctx.Me()))
                    throw new Fail(403, "You can only delete your own messages.");
                m.DeletedAt = DateTimeOffset.UtcNow;
                m.Body = "";
                m.Attachments = [];
                m.Reactions = [];
                store.ToMembers(hub, c, "chat:message.deleted", new { messageId = m.Id, channelId = c.Id, threadRootId = m.ThreadRootId });
            }
        });

        app.MapPost(Api + "/messages/{id}/reactions", async (HttpContext ctx, string id) =>
        {
            var emoji = Str(await ctx.Request.Body(), "emoji") ?? throw new Fail(400, "Pick an emoji.");
            lock (store.Gate)
            {
                var m = store.MessageOf(id, ctx.Me());
                var r = m.Reactions.FirstOrDefault(x => x.Emoji == emoji);
                if (r is null) m.Reactions.Add(r = new Reaction { Emoji = emoji });
                if (!r.UserIds.Remove(ctx.Me())) r.UserIds.Add(ctx.Me());
                if (r.UserIds.Count == 0) m.Reactions.Remove(r);
                Updated(store, hub, m);
                return store.For(m, ctx.Me());
            }
        });

        app.MapPost(Api + "/channels/{id}/read", (HttpContext ctx, string id) =>
        {
            lock (store.Gate) store.LastRead[(ctx.Me(), store.ChannelOf(id, ctx.Me()).Id)] = DateTimeOffset.UtcNow;
        });

        // Read up to just before the message, so it and everything after count as unread.
        app.MapPost(Api + "/messages/{id}/unread", (HttpContext ctx, string id) =>
        {
            lock (store.Gate)
            {
                var m = store.MessageOf(id, ctx.Me());
                var at = m.CreatedAt.AddMilliseconds(-1);
                store.LastRead[(ctx.Me(), m.ChannelId)] = at;
                return new UnreadResult { LastReadAt = at };
            }
        });

        app.MapPost(Api + "/messages/{id}/pin", async (HttpContext ctx, string id) =>
        {
            var pinned = Flag(await ctx.Request.Body(), "pinned");
            lock (store.Gate)
            {
                var m = store.MessageOf(id, ctx.Me());
                m.Pinned = pinned;
                Updated(store, hub, m);
                return store.For(m, ctx.Me());
            }
        });

        app.MapPost(Api + "/messages/{id}/save", (HttpContext ctx, string id) =>
        {
            lock (store.Gate)
            {
                var m = store.MessageOf(id, ctx.Me());
                if (!store.SavedBy.TryGetValue(ctx.Me(), out var saved)) store.SavedBy[ctx.Me()] = saved = [];
                var now = !saved.Remove(m.Id);
                if (now) saved.Insert(0, m.Id);
                return new SaveResult { Saved = now };
            }
        });

        app.MapPost(Api + "/messages/{id}/forward", async (HttpContext ctx, string id) =>
        {
            var b = await ctx.Request.Body();
            lock (store.Gate)
            {
                var from = store.MessageOf(id, ctx.Me());
                var to = store.ChannelOf(Str(b, "channel") ?? "", ctx.Me());
                var m = store.AddMessage(to, ctx.Me(), Str(b, "comment") ?? "");
                m.Meta = new MessageMeta
                {
                    Forwarded = new ForwardedMessage
                    {
                        MessageId = from.Id, ChannelId = from.ChannelId, AuthorId = from.AuthorId, Body = from.Body,
                        CreatedAt = from.CreatedAt, Attachments = from.Attachments ?? [],
                    },
                };
                Created(store, hub, m);
            }
        });

        app.MapPost(Api + "/messages/{id}/reminders", async (HttpContext ctx, string id) =>
        {
            var at = Date(await ctx.Request.Body(), "at") ?? throw new Fail(400, "Pick when to be reminded.");
            lock (store.Gate)
            {
                var m = store.MessageOf(id, ctx.Me());
                var r = new Reminder { Id = store.NewId("rem"), MessageId = m.Id, ChannelId = m.ChannelId, AuthorId = m.AuthorId, Preview = m.Body, RemindAt = at };
                store.Reminders.Add((ctx.Me(), r));
                return r;
            }
        });

        app.MapDelete(Api + "/reminders/{id}", (HttpContext ctx, string id) =>
        {
            lock (store.Gate)
                if (store.Reminders.RemoveAll(r => r.UserId == ctx.Me() && r.Reminder.Id == id) == 0)
                    throw new Fail(404, "Reminder not found.");
        });

        app.MapPost(Api + "/messages/{id}/report", async (HttpContext ctx, string id) =>
        {
            var b = await ctx.Request.Body();
            lock (store.Gate)
            {
                store.MessageOf(id, ctx.Me());
                store.Reports.Add((ctx.Me(), id, Str(b, "reason") ?? "other", Str(b, "details")));
            }
        });

        app.MapPost(Api + "/users/{userId}/block", (HttpContext ctx, string userId) =>
        {
            lock (store.Gate)
            {
                if (!store.Users.ContainsKey(userId)) throw new Fail(404, "Person not found.");
                if (!store.Blocks.TryGetValue(ctx.Me(), out var set)) store.Blocks[ctx.Me()] = set = [];
                set.Add(userId);
            }
        });

        app.MapDelete(Api + "/users/{userId}/block", (HttpContext ctx, string userId) =>
        {
            lock (store.Gate) store.Blocks.GetValueOrDefault(ctx.Me())?.Remove(userId);
        });

        // ---- Conversations -------------------------------------------------------------------

        // The DM with exactly these people (and me), made the first time it is asked for.
        app.MapPost(Api + "/workspaces/{ws}/dms", async (HttpContext ctx, string ws) =>
        {
            var b = await ctx.Request.Body();
            lock (store.Gate)
            {
                store.WorkspaceOf(ws, ctx.Me());
                var people = Strs(b, "userIds").Append(ctx.Me()).Distinct().ToHashSet();
                if (people.Any(u => !store.IsMember(ws, u))) throw new Fail(404, "Person not found.");
                if (store.Channels.Values.FirstOrDefault(c => c.WorkspaceId == ws && c.Kind == "dm" && people.SetEquals(c.MemberIds)) is { } dm)
                    return dm;
                dm = store.AddChannel(ws, "", "dm", people);
                dm.LastMessageAt = null;
                store.ToMembers(hub, dm, "chat:channel.created", new { channel = dm });
                return dm;
            }
        });

        app.MapPost(Api + "/workspaces/{ws}/channels", async (HttpContext ctx, string ws) =>
        {
            var b = await ctx.Request.Body();
            lock (store.Gate)
            {
                store.WorkspaceOf(ws, ctx.Me());
                var name = Str(b, "name")?.Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(name)) throw new Fail(400, "Give the channel a name.");
                if (store.Channels.Values.Any(c => c.WorkspaceId == ws && c.IsChannel && c.Name == name))
                    throw new Fail(409, $"There’s already a channel named #{name}.");
                var ch = store.AddChannel(ws, name, Str(b, "type") == "private" ? "private" : "public", [ctx.Me()],
                    Str(b, "topic") is { Length: > 0 } t ? t : null);
                store.ToMembers(hub, ch, "chat:channel.created", new { channel = ch });
                return ch;
            }
        });

        app.MapPost(Api + "/channels/{id}/join", (HttpContext ctx, string id) =>
        {
            lock (store.Gate)
            {
                if (!store.Channels.TryGetValue(id, out var c) || !store.IsMember(c.WorkspaceId, ctx.Me()) || c.Kind == "private" && !c.MemberIds.Contains(ctx.Me()))
                    throw new Fail(404, "Channel not found.");
                if (c.Kind != "public") throw new Fail(403, "Only public channels can be joined.");
                if (!c.MemberIds.Contains(ctx.Me())) c.MemberIds.Add(ctx.Me());
                store.LastRead[(ctx.Me(), c.Id)] = DateTimeOffset.UtcNow;
                store.ToMembers(hub, c, "chat:channel.updated", new { channel = c });
                return c;
            }
        });

        app.MapPost(Api + "/channels/{id}/leave", (HttpContext ctx, string id) =>
        {
            lock (store.Gate)
            {
                var c = store.ChannelOf(id, ctx.Me());
                c.MemberIds.Remove(ctx.Me());
                store.ToMembers(hub, c, "chat:channel.updated", new { channel = c }, ctx.Me());
            }
        });

        app.MapPost(Api + "/channels/{id}/members", async (HttpContext ctx, string id) =>
        {
            var b = await ctx.Request.Body();
            lock (store.Gate)
            {
                var c = store.ChannelOf(id, ctx.Me());
                var add = Strs(b, "userIds");
                if (add.FirstOrDefault(u => !store.IsMember(c.WorkspaceId, u)) is { } stranger)
                    throw new Fail(400, $"{store.Ref(stranger).Name} isn’t in this workspace.");
                c.MemberIds.AddRange(add.Except(c.MemberIds).Distinct().ToList());
                store.ToMembers(hub, c, "chat:channel.updated", new { channel = c });
                return c;
            }
        });

        // An empty topic clears it; a name or topic left out stays as it is.
        app.MapPatch(Api + "/channels/{id}", async (HttpContext ctx, string id) =>
        {
            var b = await ctx.Request.Body();
            lock (store.Gate)
            {
                var c = store.ChannelOf(id, ctx.Me());
                if (Str(b, "topic") is { } topic) c.Topic = topic.Length > 0 ? topic : null;
                if (Str(b, "name")?.Trim().ToLowerInvariant() is { Length: > 0 } name) c.Name = name;
                store.ToMembers(hub, c, "chat:channel.updated", new { channel = c });
                return c;
            }
        });

        app.MapPatch(Api + "/channels/{id}/prefs", async (HttpContext ctx, string id) =>
        {
            var muted = Flag(await ctx.Request.Body(), "muted");
            lock (store.Gate)
            {
                var c = store.ChannelOf(id, ctx.Me());
                if (muted) store.Muted.Add((ctx.Me(), c.Id)); else store.Muted.Remove((ctx.Me(), c.Id));
                hub.ToUser(ctx.Me(), "chat:prefs.updated", new { channelId = c.Id, muted });
            }
        });

        // ---- Profile -------------------------------------------------------------------------

        app.MapPut(Api + "/workspaces/{ws}/me/status", async (HttpContext ctx, string ws) =>
        {
            var b = await ctx.Request.Body();
            Profile(store, hub, ctx, ws, p => p.Status = new ChatProfile.StatusInfo
            {
                Emoji = Str(b, "emoji"), Text = Str(b, "text"), ExpiresAt = Date(b, "expiresAt"),
            });
        });

        app.MapDelete(Api + "/workspaces/{ws}/me/status", (HttpContext ctx, string ws) =>
            Profile(store, hub, ctx, ws, p => p.Status = null));

        app.MapPut(Api + "/workspaces/{ws}/me/dnd", async (HttpContext ctx, string ws) =>
        {
            var until = Date(await ctx.Request.Body(), "until");
            Profile(store, hub, ctx, ws, p => p.DndUntil = until);
        });

        // ---- Uploads -------------------------------------------------------------------------

        // The bytes go to /storage/{attachment id}; the message that carries it names the id.
        app.MapPost(Api + "/workspaces/{ws}/uploads", async (HttpContext ctx, string ws) =>
        {
            var b = await ctx.Request.Body();
            lock (store.Gate)
            {
                store.WorkspaceOf(ws, ctx.Me());
                var mime = Str(b, "mimeType") ?? "application/octet-stream";
                var a = new ChatAttachment
                {
                    Id = store.NewId("att"), Name = Str(b, "filename") ?? "file", MimeType = mime,
                    Size = Long(b, "size"), Width = Int(b, "width"), Height = Int(b, "height"),
                };
                a.Url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/storage/{a.Id}";
                store.Uploads[a.Id] = (a, a.Id);
                return new UploadTicket { Attachment = a, UploadUrl = a.Url, Headers = new() { ["Content-Type"] = mime } };
            }
        });
    }

    /// The user's conversations in a workspace.
    private static IEnumerable<Channel> Mine(Store store, HttpContext ctx, string ws)
    {
        store.WorkspaceOf(ws, ctx.Me());
        return store.Channels.Values.Where(c => c.WorkspaceId == ws && c.MemberIds.Contains(ctx.Me()));
    }

    private static List<Message> Newest(IEnumerable<Message> list, Store store, HttpContext ctx) =>
        list.OrderByDescending(m => m.CreatedAt).Select(m => store.For(m, ctx.Me())).ToList();

    /// Tells the members of a new message, and for a reply sends its root's new reply count.
    public static void Created(Store store, Hub hub, Message m)
    {
        var c = store.Channels[m.ChannelId];
        store.ToMembers(hub, c, "chat:message.created", new { message = m });
        if (m.ThreadRootId is { } root) Updated(store, hub, store.Messages.First(x => x.Id == root));
    }

    public static void Updated(Store store, Hub hub, Message m) =>
        store.ToMembers(hub, store.Channels[m.ChannelId], "chat:message.updated", new { message = m });

    private static void Profile(Store store, Hub hub, HttpContext ctx, string ws, Action<ChatProfile> change)
    {
        lock (store.Gate)
        {
            store.WorkspaceOf(ws, ctx.Me());
            var p = store.ProfileOf(ctx.Me());
            change(p);
            hub.Emit("ws:" + ws, "chat:profile.updated", p);
        }
    }
}
