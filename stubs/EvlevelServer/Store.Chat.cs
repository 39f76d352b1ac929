// Stand-in for the Evlevel service: the chat half of the in-memory store (conversations, messages,
// read states, profiles, calls, uploads and the stored files), with its seed.
using Evlevel.Core;

namespace Evlevel.Server;

public sealed partial class Store
{
    public Dictionary<string, Channel> Channels { get; } = [];
    /// Every message and reply, oldest first.
    public List<Message> Messages { get; } = [];
    /// (user, channel) → when the user last read it; missing means never.
    public Dictionary<(string, string), DateTimeOffset> LastRead { get; } = [];
    public HashSet<(string, string)> Muted { get; } = [];
    /// User → ids of the messages they saved, newest first.
    public Dictionary<string, List<string>> SavedBy { get; } = [];
    /// Reminders with whom they are for (a reminder's AuthorId is the message's author).
    public List<(string UserId, Reminder Reminder)> Reminders { get; } = [];
    public List<(string UserId, string MessageId, string Reason, string? Details)> Reports { get; } = [];
    /// User → the people they blocked.
    public Dictionary<string, HashSet<string>> Blocks { get; } = [];
    public Dictionary<string, ChatProfile> Profiles { get; } = [];
    /// Workspace → its user groups.
    public Dictionary<string, List<UserGroup>> Groups { get; } = [];
    public Dictionary<string, CallInfo> Calls { get; } = [];
    /// Reserved chat uploads by attachment id, with the storage key their bytes go to.
    public Dictionary<string, (ChatAttachment Attachment, string Key)> Uploads { get; } = [];
    /// The files PUT to /storage/{key}.
    public Dictionary<string, (byte[] Data, string ContentType)> Blobs { get; } = [];
    /// One-time sign-in codes → who signed in and the PKCE challenge.
    public Dictionary<string, (string UserId, string Challenge)> SignInCodes { get; } = [];
    /// Addresses invited without an account: workspace → emails.
    public Dictionary<string, List<string>> Invites { get; } = [];
    /// People whose app reported them idle.
    public HashSet<string> Away { get; } = [];

    /// The conversation, when the user is in it; 404 otherwise.
    public Channel ChannelOf(string id, string userId) =>
        Channels.TryGetValue(id, out var c) && c.MemberIds.Contains(userId) ? c : throw new Fail(404, "Conversation not found.");

    /// The message, when the user is in its conversation; 404 otherwise.
    public Message MessageOf(string id, string userId)
    {
        var m = Messages.FirstOrDefault(x => x.Id == id) ?? throw new Fail(404, "Message not found.");
        ChannelOf(m.ChannelId, userId);
        return m;
    }

    /// A copy for one viewer, with their own saved flag.
    public Message For(Message m, string userId)
    {
        var c = m.Copy();
        c.Saved = SavedBy.TryGetValue(userId, out var s) && s.Contains(m.Id);
        return c;
    }

    public bool IsAdmin(string workspaceId, string userId) =>
        Members.TryGetValue(workspaceId, out var list) && list.Any(m => m.UserId == userId && m.Role is "OWNER" or "ADMIN");

    /// The people a message notifies: named users, groups, and everyone for @channel / @here.
    public List<string> MentionsIn(string body, Channel c) =>
        MessageFormat.Tokens(body).SelectMany(t => t switch
        {
            MessageToken.Mention x => [x.UserId],
            MessageToken.Broadcast => c.MemberIds,
            MessageToken.Group g => Groups.GetValueOrDefault(c.WorkspaceId)?.FirstOrDefault(x => x.Id == g.Id)?.MemberIds ?? [],
            _ => (IEnumerable<string>)[],
        }).Distinct().ToList();

    /// Unread and mention counts from the top-level messages of others after the last read.
    public ReadState ReadStateOf(Channel c, string userId)
    {
        DateTimeOffset? last = LastRead.TryGetValue((userId, c.Id), out var at) ? at : null;
        var unread = Messages.Where(m => m.ChannelId == c.Id && m.ThreadRootId == null && m.DeletedAt == null &&
                                         m.AuthorId != userId && (last is null || m.CreatedAt > last)).ToList();
        return new ReadState
        {
            ChannelId = c.Id, LastReadAt = last, Muted = Muted.Contains((userId, c.Id)),
            UnreadCount = unread.Count, MentionCount = unread.Count(m => m.Mentions?.Contains(userId) == true),
        };
    }

    public ChatProfile ProfileOf(string userId) =>
        Profiles.TryGetValue(userId, out var p) ? p : Profiles[userId] = new ChatProfile { UserId = userId };

    /// "active", "away" or "offline": offline without a connected socket.
    public string PresenceOf(Hub hub, string userId) =>
        hub.Sockets("user:" + userId).Count == 0 ? "offline" : Away.Contains(userId) ? "away" : "active";

    /// Sends an event to every member of a conversation, and to anyone else named.
    public void ToMembers(Hub hub, Channel c, string name, object data, params string[] also)
    {
        foreach (var id in c.MemberIds.Concat(also).Distinct()) hub.ToUser(id, name, data);
    }

    public Channel AddChannel(string workspaceId, string name, string kind, IEnumerable<string> members, string? topic = null)
    {
        var c = new Channel
        {
            Id = NewId("ch"), WorkspaceId = workspaceId, Name = name, Kind = kind, Topic = topic,
            MemberIds = members.Distinct().ToList(), LastMessageAt = DateTimeOffset.UtcNow,
        };
        Channels[c.Id] = c;
        return c;
    }

    /// Stores a message in a conversation: mentions read from the body, the conversation's last
    /// activity and, for a reply, the root's reply count and last reply time.
    public Message AddMessage(Channel c, string authorId, string body, string? threadRootId = null, DateTimeOffset? at = null)
    {
        var m = new Message
        {
            Id = NewId("m"), ChannelId = c.Id, AuthorId = authorId, Body = body, CreatedAt = at ?? DateTimeOffset.UtcNow,
            ThreadRootId = threadRootId, Type = "message", Mentions = MentionsIn(body, c),
        };
        Messages.Add(m);
        if (threadRootId is not null && Messages.FirstOrDefault(x => x.Id == threadRootId) is { } root)
        {
            root.ReplyCount++;
            root.LastReplyAt = m.CreatedAt;
        }
        else c.LastMessageAt = m.CreatedAt;
        return m;
    }

    /// Each person's app conversation, where Evlevel itself writes to them.
    public Channel AppChannel(string workspaceId, string userId) =>
        Channels.Values.FirstOrDefault(c => c.WorkspaceId == workspaceId && c.Kind == "app" && c.MemberIds.Contains(userId))
        ?? AddChannel(workspaceId, "evlevel", "app", [userId, ChatEmbed.BotUserId]);

    /// #general and #random, a private channel, a DM, everyone's app conversation, a thread, a
    /// user group and a notification.
    partial void SeedChat()
    {
        var t = DateTimeOffset.UtcNow.AddHours(-3);
        var general = AddChannel("ws1", "general", "public", ["u1", "u2", "u3"], "Company-wide news and questions");
        var random = AddChannel("ws1", "random", "public", ["u1", "u2"]);
        var leads = AddChannel("ws1", "leads", "private", ["u1", "u2"], "Planning, just the two of us");
        var dm = AddChannel("ws1", "", "dm", ["u1", "u2"]);
        Groups["ws1"] = [new UserGroup { Id = NewId("g"), Handle = "design", Name = "Design", Description = "Ann and Cy", MemberIds = ["u1", "u3"] }];

        var welcome = AddMessage(general, "u1", "Welcome to Acme! Say hi here.", at: t);
        AddMessage(general, "u3", "Hi all :wave:", welcome.Id, t.AddMinutes(5));
        AddMessage(general, "u2", "<@u1> the launch board is ready for review.", at: t.AddMinutes(30));
        AddMessage(general, "u3", $"<!group:{Groups["ws1"][0].Id}> new mockups are in.", at: t.AddMinutes(40));
        AddMessage(random, "u2", "Anyone up for lunch?", at: t.AddMinutes(50));
        AddMessage(leads, "u1", "Let's plan the next sprint on Monday.", at: t.AddMinutes(60));
        AddMessage(dm, "u2", "Got a minute for a quick call?", at: t.AddMinutes(70));
        foreach (var u in new[] { "u1", "u2", "u3" })
        {
            AddMessage(AppChannel("ws1", u), ChatEmbed.BotUserId, "Mentions, assignments and reminders from Evlevel arrive here.", at: t);
            LastRead[(u, general.Id)] = t.AddMinutes(10);
        }
        Notifications["u1"] = [new AppNotification { Id = NewId("n"), Message = "Bo Park mentioned you in #general", CreatedAt = t.AddMinutes(30) }];
    }
}
