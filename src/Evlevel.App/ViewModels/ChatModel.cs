/*
 * Holds the chat state for one workspace and keeps it in step with the server API and the realtime
 * socket. Load fetches channels, read states, people, blocks, profiles, groups and the calls flag
 * concurrently, then RebuildLists projects channels into the two sidebar collections and
 * JoinRealtime subscribes. From then on Handle applies socket events to the same dictionaries and
 * to per-channel and per-thread message lists, which Insert and Upsert keep ordered by creation
 * time and free of duplicate ids or client ids. Sends and several toggles change local state
 * first, then roll back or flag the item when the server call fails. Reset runs when the workspace
 * changes, so nothing from the previous one remains.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Evlevel.Core;
namespace Evlevel.App.ViewModels;
public sealed partial class ChatModel : ObservableObject
{
    private readonly ApiClient api;
    /// <summary>
    /// Supplies the current user, realtime connection, settings, selection, members and
    /// notifications; this model calls back into it for badges, errors and toasts.
    /// </summary>
    private readonly AppViewModel app;

    /// <summary>
    /// The toolkit generates a notifying PascalCase property for each of these fields, and the code
    /// assigns those (WorkspaceId, not workspaceId) so bindings are told of changes.
    /// </summary>
    [ObservableProperty] private string? workspaceId;
    [ObservableProperty] private bool available;
    /// <summary>
    /// Raw role text from the workspace list; IsAdmin and IsGuest compare it against OWNER, ADMIN
    /// and GUEST.
    /// </summary>
    [ObservableProperty] private string? role;
    [ObservableProperty] private bool callsEnabled;
    [ObservableProperty] private string? visibleChannelId;
    /// <summary>
    /// The message whose thread panel is shown; Jump sets it, and a message.updated event for the
    /// same id refreshes it in place.
    /// </summary>
    [ObservableProperty] private MessageItem? threadRoot;
    [ObservableProperty] private string? focusMessageId;
    [ObservableProperty] private string? pendingSearch;

    /// <summary>
    /// A plain List, replaced on Load and mutated in place elsewhere; every change must be followed
    /// by RebuildLists, which also raises the Channels change notification.
    /// </summary>
    public List<Channel> Channels { get; private set; } = [];
    public ObservableCollection<ChannelItem> PublicChannels { get; } = [];
    public ObservableCollection<ChannelItem> DirectMessages { get; } = [];
    /// <summary>
    /// ReadState objects here are mutated in place by MarkRead, BumpChannel, MarkUnread and
    /// SetMuted; RefreshBadges then copies them onto sidebar items.
    /// </summary>
    public Dictionary<string, ReadState> Reads { get; private set; } = [];
    public Dictionary<string, UserRef> People { get; private set; } = [];
    /// <summary>
    /// Only holds users whose role came back non-null, so a missing key means no known role.
    /// </summary>
    public Dictionary<string, string> PeopleRoles { get; private set; } = [];
    public Dictionary<string, ChatProfile> Profiles { get; private set; } = [];
    /// <summary>userId → online | offline.</summary>
    public Dictionary<string, string> Presence { get; private set; } = [];
    public event Action? PeopleChanged;
    /// <summary>Who's typing where changed (a channel/thread key).</summary>
    public event Action<string>? TypingChanged;
    /// <summary>A call message arrived or was updated.</summary>
    public event Action<string>? CallChanged;

    public List<UserGroup> Groups { get; private set; } = [];
    /// <summary>
    /// Blocked user ids suppress DM badges, typing names, notifications and incoming rings.
    /// </summary>
    public HashSet<string> Blocked { get; private set; } = [];

    /// <summary>
    /// Top-level messages per channel id; a key exists once a channel was opened or searched, and
    /// Insert drops top-level messages for channels without one.
    /// </summary>
    private readonly Dictionary<string, ObservableCollection<MessageItem>> messages = [];
    /// <summary>
    /// Cursor for the next older page per channel; null means no older page is known, which
    /// HasOlder reports as false.
    /// </summary>
    private readonly Dictionary<string, string?> cursors = [];
    /// <summary>
    /// Replies keyed by thread root message id, created on first access through Thread.
    /// </summary>
    private readonly Dictionary<string, ObservableCollection<MessageItem>> threads = [];
    /// <summary>channelId|thread → userId → when they last started typing.</summary>
    private readonly Dictionary<string, Dictionary<string, DateTimeOffset>> typing = [];
    /// <summary>"NEW" separator: the first message after this instant.</summary>
    private readonly Dictionary<string, DateTimeOffset?> newLine = [];
    /// <summary>Messages that failed to send; sender retried by hand.</summary>
    public Dictionary<string, PendingSend> Failed { get; } = [];
    /// <summary>
    /// Channels the user marked unread; MarkRead and the automatic read in BumpChannel skip them
    /// until Leave removes the entry.
    /// </summary>
    public HashSet<string> KeepUnread { get; } = [];

    /// <summary>
    /// The last away state sent, so IdleChanged emits only on transitions and JoinRealtime can
    /// repeat it on a fresh connection.
    /// </summary>
    private bool away;

    public ChatModel(ApiClient api, AppViewModel app)
    {
        this.api = api;
        this.app = app;
    }

    /// <summary>
    /// Falls back to an empty string when the app has no current user.
    /// </summary>
    public string MeId => app.Me?.Id ?? "";
    public bool IsAdmin => Role is "OWNER" or "ADMIN";
    public bool IsGuest => Role == "GUEST";
    /// <summary>
    /// False when this user has no profile loaded yet.
    /// </summary>
    public bool DndOn => Profiles.TryGetValue(MeId, out var m) && m.DndOn;

    /// <summary>
    /// Public dictionaries are replaced with new ones rather than cleared, while private ones are
    /// cleared; RebuildLists then empties both sidebar collections because Channels is now empty.
    /// </summary>
    public void Reset()
    {
        WorkspaceId = null;
        Available = false;
        Role = null;
        CallsEnabled = false;
        VisibleChannelId = null;
        ThreadRoot = null;
        FocusMessageId = null;
        Channels = [];
        Reads = [];
        People = [];
        PeopleRoles = [];
        Profiles = [];
        Presence = [];
        Groups = [];
        Blocked = [];
        messages.Clear();
        cursors.Clear();
        threads.Clear();
        typing.Clear();
        newLine.Clear();
        Failed.Clear();
        KeepUnread.Clear();
        RebuildLists();
    }

    public async Task Load(string workspace)
    {
        // Only a workspace change resets, so reloading the same workspace keeps already loaded
        // message lists and cursors.
        if (WorkspaceId != workspace) Reset();
        WorkspaceId = workspace;
        try
        {
            var ws = (await api.ChatWorkspaces()).FirstOrDefault(w => w.Id == workspace);
            Available = ws?.HasChat == true;
            Role = ws?.Role;
            // Without chat, the sidebar is rebuilt from whatever channels remain and nothing else
            // is fetched.
            if (!Available) { RebuildLists(); return; }
            // All requests start before any is awaited so they run concurrently; channels alone is
            // not wrapped in Try, so its failure throws into the catch and hides chat, while the
            // others fall back to empty values.
            var channels = api.Channels(workspace);
            var reads = Try(api.ReadStates(workspace));
            var peopleTask = Try(api.ChatPeople(workspace));
            var blocked = Try(api.Blocks());
            var profiles = Try(api.Profiles(workspace));
            var groups = Try(api.Groups(workspace));
            var calls = Try(api.CallsEnabled());
            Channels = await channels;
            // Grouping by channel and keeping the first entry stops ToDictionary throwing if the
            // server repeats a channel id; the same pattern guards people and profiles.
            Reads = ((await reads) ?? []).GroupBy(x => x.ChannelId).ToDictionary(x => x.Key, x => x.First());
            var people = (await peopleTask) ?? [];
            People = people.GroupBy(x => x.User.Id).ToDictionary(x => x.Key, x => x.First().User);
            PeopleRoles = people.Where(x => x.Role != null).GroupBy(x => x.User.Id).ToDictionary(x => x.Key, x => x.First().Role!);
            Blocked = ((await blocked) ?? []).Select(x => x.User.Id).ToHashSet();
            Profiles = ((await profiles) ?? []).GroupBy(x => x.UserId).ToDictionary(x => x.Key, x => x.First());
            Groups = (await groups) ?? [];
            // A failed calls request yields default(bool), so calls stay disabled.
            CallsEnabled = await calls;
            RebuildLists();
            // Runs after RebuildLists so the presence callback finds sidebar items to update.
            JoinRealtime();
            app.UpdateBadge();
        }
        catch
        {
            // Optional feature: just stays hidden.
            Available = false;
            RebuildLists();
        }
    }

    /// <summary>
    /// Swallows any exception and returns default, which is null for reference results and false
    /// for bool.
    /// </summary>
    private static async Task<T?> Try<T>(Task<T> t) { try { return await t; } catch { return default; } }

    /// <summary>Join the workspace room and report whether this window is looking.</summary>
    public void JoinRealtime()
    {
        // Does nothing without a workspace, with chat unavailable, or without a realtime
        // connection.
        if (WorkspaceId is not { } ws || !Available || app.Realtime is not { } rt) return;
        rt.Emit("chat:join_workspace", new { workspaceId = ws });
        // The reply replaces Presence wholesale; non-object replies are ignored and entries whose
        // value is not a string are dropped.
        rt.Emit("chat:presence_list", new { workspaceId = ws }, data =>
        {
            if (data.ValueKind != JsonValueKind.Object) return;
            Presence = data.EnumerateObject()
                .Where(x => x.Value.ValueKind == JsonValueKind.String)
                .ToDictionary(x => x.Name, x => x.Value.GetString()!);
            RefreshPresence();
        });
        // A new connection starts without the away flag, so it is re-sent when the user is already
        // away.
        if (away) rt.Emit("chat:away", new { away = true });
    }

    /// <summary>Realtime events are not replayed, so after a reconnect rebuild from the API.</summary>
    public async Task RefreshAfterReconnect()
    {
        // Each fetch is independent: a null result keeps the previous data instead of clearing it.
        if (WorkspaceId is not { } ws || !Available) return;
        var channels = await Try(api.Channels(ws));
        if (channels != null) Channels = channels;
        var reads = await Try(api.ReadStates(ws));
        if (reads != null) Reads = reads.GroupBy(x => x.ChannelId).ToDictionary(x => x.Key, x => x.First());
        var profiles = await Try(api.Profiles(ws));
        if (profiles != null) Profiles = profiles.GroupBy(x => x.UserId).ToDictionary(x => x.Key, x => x.First());
        RebuildLists();
        // Iterates a snapshot of the keys and reloads one channel at a time; LoadLatest merges
        // into existing lists, so scroll-back history stays.
        foreach (var id in messages.Keys.ToList()) await LoadLatest(id);
        app.UpdateBadge();
    }

    public async Task RefreshPeople()
    {
        if (WorkspaceId is not { } ws) return;
        // Adds or overwrites entries and never removes people missing from the response.
        if (await Try(api.ChatPeople(ws)) is not { } people) return;
        foreach (var p in people)
        {
            People[p.User.Id] = p.User;
            if (p.Role != null) PeopleRoles[p.User.Id] = p.Role;
        }
        RefreshTitles();
        PeopleChanged?.Invoke();
    }

    public ObservableCollection<MessageItem>? Conversation(string channelId)
        => messages.GetValueOrDefault(channelId);

    /// <summary>
    /// Creates and stores an empty list on first access so a view can bind to it before replies
    /// load.
    /// </summary>
    public ObservableCollection<MessageItem> Thread(string rootId)
        => threads.TryGetValue(rootId, out var list) ? list : threads[rootId] = [];

    public bool HasOlder(string channelId) => cursors.TryGetValue(channelId, out var c) && c != null;

    /// <summary>
    /// Fetches the newest 50 messages; on failure returns quietly and leaves the list as it was.
    /// </summary>
    public async Task LoadLatest(string channelId)
    {
        MessagesPage page;
        try { page = await api.Messages(channelId, null, 50); } catch { return; }
        // Realtime can land while this page is in flight; keep those by id.
        var incoming = page.Messages.AsEnumerable().Reverse().ToList();
        // A non-empty list is merged by id and keeps its cursor, so older pages already loaded
        // stay reachable; only a fresh list takes the page's cursor.
        if (messages.TryGetValue(channelId, out var existing) && existing.Count > 0)
            foreach (var m in incoming) Upsert(existing, m);
        else
        {
            // Reuses the empty list Open or Find placed in the dictionary, so views already bound
            // to it see the items.
            var list = existing ?? (messages[channelId] = []);
            foreach (var m in incoming) list.Add(new(m));
            cursors[channelId] = page.NextCursor;
        }
        Decorate(channelId);
    }

    /// <summary>
    /// Requires a known cursor; each page message not already present is inserted at index 0, so a
    /// newest-first page [m50, m49, … m1] ends up as m1…m50 ahead of the existing items.
    /// </summary>
    public async Task LoadOlder(string channelId)
    {
        if (!cursors.TryGetValue(channelId, out var cursor) || cursor == null) return;
        MessagesPage page;
        try { page = await api.Messages(channelId, cursor, 50); } catch { return; }
        var list = messages[channelId];
        foreach (var m in page.Messages)
            if (list.All(x => x.Id != m.Id)) list.Insert(0, new(m));
        // A null NextCursor here ends paging, which HasOlder then reports.
        cursors[channelId] = page.NextCursor;
        Decorate(channelId);
    }

    /// <summary>
    /// Replaces the thread's contents wholesale and decorates with no separator line; a failed
    /// request leaves the list untouched.
    /// </summary>
    public async Task LoadThread(string rootId)
    {
        try
        {
            var replies = await api.Replies(rootId);
            var list = Thread(rootId);
            list.Clear();
            foreach (var r in replies) list.Add(new(r));
            DecorateList(list, null);
        }
        catch { }
    }

    /// <summary>
    /// Makes the channel visible, sets its NEW separator, loads or re-decorates messages, then
    /// marks it read.
    /// </summary>
    public void Open(string channelId)
    {
        VisibleChannelId = channelId;
        var read = Reads.GetValueOrDefault(channelId);
        // Computed before MarkRead resets the read state; with UnreadCount 3 and LastReadAt 10:00
        // the separator precedes the first message from someone else after 10:00, and with no
        // LastReadAt it precedes the first such message at all.
        newLine[channelId] = read is { UnreadCount: > 0 } ? read.LastReadAt ?? DateTimeOffset.MinValue : null;
        if (!messages.ContainsKey(channelId))
        {
            messages[channelId] = [];
            cursors[channelId] = null;
            // Fire and forget; LoadLatest decorates the list when its page arrives.
            _ = LoadLatest(channelId);
        }
        else Decorate(channelId);
        MarkRead(channelId);
    }

    public void Leave(string channelId)
    {
        // Remembering a manual mark-unread would otherwise pin the channel forever.
        KeepUnread.Remove(channelId);
        if (VisibleChannelId == channelId) VisibleChannelId = null;
    }

    /// <summary>
    /// Skips channels kept unread and ones already at zero; counts are cleared locally first and
    /// the server call's errors are ignored through Quiet.
    /// </summary>
    public void MarkRead(string channelId)
    {
        if (KeepUnread.Contains(channelId)) return;
        if (!Reads.TryGetValue(channelId, out var r) || (r.UnreadCount == 0 && r.MentionCount == 0)) return;
        r.UnreadCount = 0;
        r.MentionCount = 0;
        r.LastReadAt = DateTimeOffset.Now;
        RefreshBadges();
        _ = Quiet(api.MarkRead(channelId));
    }

    /// <summary>Unread-state mutations emit no socket event, so own clients are told locally too (Slack does the same).</summary>
    public async void MarkUnread(Message m)
    {
        try
        {
            var result = await api.MarkUnread(m.Id);
            KeepUnread.Add(m.ChannelId);
            // Count from what's loaded, matching the server count Slack shows.
            var loaded = Conversation(m.ChannelId) ?? [];
            // Counts loaded top-level messages from others at or after the chosen one; marking
            // from a message followed by two of yours and three from others gives 3.
            var unread = loaded.Count(x => x.Model.CreatedAt >= m.CreatedAt && x.Model.AuthorId != MeId && x.Model.ThreadRootId == null);
            var read = Reads.GetValueOrDefault(m.ChannelId) ?? (Reads[m.ChannelId] = new ReadState { ChannelId = m.ChannelId });
            read.LastReadAt = result.LastReadAt;
            // At least 1, so marking your own last message still shows the channel as unread.
            read.UnreadCount = Math.Max(unread, 1);
            // Uses the server's LastReadAt so the separator matches the new read point.
            newLine[m.ChannelId] = result.LastReadAt ?? DateTimeOffset.MinValue;
            Decorate(m.ChannelId);
            RefreshBadges();
        }
        catch (Exception e) { app.ShowError(e); }
    }

    /// <summary>
    /// Muted channels add only mentions, blocked DMs add nothing, channels without a read state add
    /// zero; channel A unmuted with 4 unread plus muted B with 9 unread and 1 mention totals 5.
    /// </summary>
    public int UnreadTotal => Channels.Sum(c =>
    {
        if (!Reads.TryGetValue(c.Id, out var r)) return 0;
        if (IsBlockedDm(c)) return 0;
        return r.Muted ? r.MentionCount : r.UnreadCount;
    });

    public bool IsMuted(string channelId) => Reads.GetValueOrDefault(channelId)?.Muted ?? false;

    /// <summary>
    /// Tries the bot id, then chat people, then app members, and ends with "Unknown".
    /// </summary>
    public string Name(string userId)
    {
        if (userId == ChatEmbed.BotUserId) return "Evlevel";
        return People.GetValueOrDefault(userId)?.Name ?? app.Members.GetValueOrDefault(userId)?.Name ?? "Unknown";
    }

    public string? AvatarUrl(string userId) => (People.GetValueOrDefault(userId) ?? app.Members.GetValueOrDefault(userId))?.AvatarUrl;
    public string? GroupHandle(string id) => Groups.FirstOrDefault(g => g.Id == id)?.Handle;

    /// <summary>
    /// A DM titles itself with the other members' names sorted and comma-joined, so members Zoe and
    /// Ann give "Ann, Zoe"; a DM with only yourself shows your own name with "(you)".
    /// </summary>
    public string Title(Channel c) => c.Kind switch
    {
        "dm" => string.Join(", ", (c.MemberIds.Where(m => m != MeId).Select(Name).OrderBy(x => x)).ToList() is { Count: > 0 } others
            ? others : [Name(MeId) + " (you)"]),
        "app" => "Evlevel",
        _ => c.Name
    };

    /// <summary>
    /// Returns the status only while it is live, otherwise null.
    /// </summary>
    public ChatProfile.StatusInfo? Status(string userId)
        => Profiles.TryGetValue(userId, out var p) && p.Status is { IsLive: true } s ? s : null;
    public bool Dnd(string userId) => Profiles.TryGetValue(userId, out var p) && p.DndOn;
    public string PresenceOf(string userId) => Presence.GetValueOrDefault(userId) ?? "offline";

    /// <summary>
    /// A DM counts as blocked when its partner is in Blocked.
    /// </summary>
    public bool IsBlockedDm(Channel c) => c.IsDm && Blocked.Contains(c.Partner(MeId) ?? "");

    public Channel? Channel(string id) => Channels.FirstOrDefault(c => c.Id == id);

    public void RebuildLists()
    {
        // The sidebar keeps one item per channel so selection, context menus and the
        // per-row subscriptions (presence/typing/badges) survive recomputation.
        Sync(PublicChannels, Channels.Where(c => c.IsChannel && c.Archived != true).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase));
        // DM list: app conversations first, then the most recent activity first, with no
        // LastMessageAt sorting last.
        Sync(DirectMessages, Channels.Where(c => c.IsDm || c.IsApp).OrderBy(c => c.IsApp ? 0 : 1).ThenByDescending(c => c.LastMessageAt ?? DateTimeOffset.MinValue));
        RefreshTitles();
        RefreshBadges();
        RefreshPresence();
        // Channels is a plain List, so observers learn of changes only through this notification.
        OnPropertyChanged(nameof(Channels));
    }

    /// <summary>
    /// Reorders target in place to match source: target [A,B,C] with source [C,A] moves C to 0,
    /// leaves A at 1, then trims B, ending [C,A]; kept items are updated rather than recreated.
    /// </summary>
    private static void Sync(ObservableCollection<ChannelItem> target, IEnumerable<Channel> source)
    {
        var items = source.ToList();
        var keep = target.ToDictionary(i => i.Id);
        for (var i = 0; i < items.Count; i++)
        {
            var c = items[i];
            if (keep.TryGetValue(c.Id, out var existing))
            {
                existing.Replace(c);
                var at = target.IndexOf(existing);
                if (at != i) target.Move(at, i);
            }
            else target.Insert(i, new ChannelItem(c));
        }
        while (target.Count > items.Count) target.RemoveAt(target.Count - 1);
    }

    private IEnumerable<ChannelItem> AllItems => PublicChannels.Concat(DirectMessages);

    private void RefreshTitles()
    {
        foreach (var item in AllItems)
        {
            item.Title = Title(item.Model);
            item.PartnerId = item.IsPersonDm ? item.Model.Partner(MeId) : null;
            // A status emoji appears only for a DM partner other than yourself.
            item.StatusEmoji = item.PartnerId is { } p && p != MeId ? Status(p)?.Emoji : null;
        }
    }

    /// <summary>
    /// Applies the same muted and blocked rules as UnreadTotal to each sidebar item, then updates
    /// the total and the app badge.
    /// </summary>
    public void RefreshBadges()
    {
        foreach (var item in AllItems)
        {
            var read = Reads.GetValueOrDefault(item.Id);
            var blocked = IsBlockedDm(item.Model);
            item.Muted = read?.Muted ?? false;
            item.Mentions = blocked ? 0 : read?.MentionCount ?? 0;
            item.Unread = blocked || read == null ? 0 : read.Muted ? read.MentionCount : read.UnreadCount;
        }
        OnPropertyChanged(nameof(UnreadTotal));
        app.UpdateBadge();
    }

    private void RefreshPresence()
    {
        foreach (var item in AllItems)
        {
            var id = item.PartnerId;
            // Items without a partner, such as channels and group conversations, always show
            // offline.
            item.Presence = id != null ? PresenceOf(id) : "offline";
        }
        PeopleChanged?.Invoke();
    }

    /// <summary>
    /// Drafts live in app settings keyed by channel and thread, with an empty thread part for the
    /// main conversation.
    /// </summary>
    public string Draft(string channelId, string? thread) => app.Settings.Get($"draft:{channelId}:{thread}") ?? "";
    public void SaveDraft(string text, string channelId, string? thread)
        => app.Settings.Set($"draft:{channelId}:{thread}", string.IsNullOrWhiteSpace(text) ? null : text);

    /// <summary>Wire format for what's typed: @Name and @group become stable ids.</summary>
    public string Encode(string text)
        => MessageFormat.EncodeMentions(text.Trim(), People.Select(p => (p.Key, p.Value.Name)), Groups.Select(g => (g.Id, g.Handle)));

    /// <summary>The plain text a user typed for this message, for editing.</summary>
    public string Editable(Message m)
        => MessageFormat.Editable(m.Body, Name, GroupHandle);

    public void Send(string text, string channelId, string? threadRootId = null, IReadOnlyList<ChatAttachment>? attachments = null)
    {
        // Encode trims first, so whitespace-only text with no attachments sends nothing.
        var body = Encode(text);
        attachments ??= [];
        if (body.Length == 0 && attachments.Count == 0) return;
        // Unique per send so two notes in one second are not treated as a retry.
        var clientId = "cl_" + Guid.NewGuid().ToString("N");
        // A local placeholder shown at once; its id starts with "pending-" and its ClientId lets
        // the server's echo replace it in Upsert.
        var pending = new Message
        {
            Id = "pending-" + clientId,
            ClientId = clientId,
            ChannelId = channelId,
            AuthorId = MeId,
            Body = body,
            CreatedAt = DateTimeOffset.Now,
            ThreadRootId = threadRootId,
            ReplyCount = 0,
            Attachments = [.. attachments]
        };
        // A top-level placeholder only appears when the channel's message list exists.
        Insert(pending);
        Deliver(new(body, channelId, threadRootId, [.. attachments.Select(a => a.Id)]), clientId);
    }

    /// <summary>Re-send a message that failed (the way Slack does: a red retry control).</summary>
    public void Retry(Message m)
    {
        // Proceeds only while the client id is in Failed, and removes it before resending, so a
        // second tap during delivery does nothing.
        if (m.ClientId is not { } clientId || !Failed.Remove(clientId, out var old)) return;
        SetFailed(m, false);
        Deliver(old, clientId);
    }

    public void DiscardFailed(Message m)
    {
        if (m.ClientId is { } clientId) Failed.Remove(clientId);
        Remove(m.Id, m.ChannelId, m.ThreadRootId);
    }

    /// <summary>
    /// Exceptions are handled inside, as this is async void; on failure the payload is kept under
    /// the same client id for Retry and the matching item is flagged.
    /// </summary>
    private async void Deliver(PendingSend p, string clientId)
    {
        try
        {
            var sent = await api.SendMessage(p.ChannelId, p.Body, clientId, p.ThreadRootId, p.AttachmentIds);
            Insert(sent);
        }
        catch
        {
            Failed[clientId] = p;
            // Replies are looked up through Thread, which creates the thread list if it is
            // missing.
            if ((p.ThreadRootId == null ? Conversation(p.ChannelId) : Thread(p.ThreadRootId))
                ?.FirstOrDefault(x => x.Model.ClientId == clientId) is { } item) item.Failed = true;
        }
    }

    private void SetFailed(Message m, bool failed)
    {
        if ((m.ThreadRootId == null ? Conversation(m.ChannelId) : Thread(m.ThreadRootId))?
            .FirstOrDefault(x => x.Id == m.Id) is { } item) item.Failed = failed;
    }

    public async void Edit(Message m, string text)
    {
        var body = Encode(text);
        // Nothing is sent when the encoded text is empty or unchanged.
        if (body.Length == 0 || body == m.Body) return;
        try
        {
            var updated = await api.EditMessage(m.Id, body);
            Insert(updated);
        }
        catch (Exception e) { app.ShowError(e); }
    }

    /// <summary>Mine, top-level or in one thread, for Up-Arrow editing.</summary>
    public Message? LastOwn(string channelId, string? thread)
    {
        var list = thread == null ? Conversation(channelId) : Thread(thread);
        // Skips deleted, still pending and system messages, returning the latest remaining own
        // message or null.
        return list?.Select(x => x.Model).LastOrDefault(m => m.AuthorId == MeId && !m.IsDeleted && !m.IsPending && m.Type != "system");
    }

    public async void Delete(Message m)
    {
        try
        {
            await api.DeleteMessage(m.Id);
            // The local tombstone is applied only after the server confirms the delete.
            MarkDeleted(m.Id, m.ChannelId, m.ThreadRootId);
        }
        catch (Exception e) { app.ShowError(e); }
    }

    public async void React(Message m, string emoji)
    {
        try
        {
            var updated = await api.React(m.Id, emoji);
            Insert(updated);
        }
        catch (Exception e) { app.ShowError(e); }
    }

    public async void SetPinned(Message m, bool pinned)
    {
        try
        {
            Insert(await api.Pin(m.Id, pinned));
        }
        catch (Exception e) { app.ShowError(e); }
    }

    public async void ToggleSaved(Message m)
    {
        // Flips Saved on a copy, applies it, then applies the server's value, and on failure puts
        // back the original; onlyIfKnown keeps it from adding the message to lists that don't hold
        // it.
        var optimistic = m.Copy();
        optimistic.Saved = !(m.Saved ?? false);
        Insert(optimistic, onlyIfKnown: true);
        try
        {
            var result = await api.ToggleSave(m.Id);
            // A fresh copy, since the earlier one now serves as an item's model.
            optimistic = optimistic.Copy();
            optimistic.Saved = result.Saved;
            Insert(optimistic, onlyIfKnown: true);
        }
        catch (Exception e)
        {
            Insert(m, onlyIfKnown: true);
            app.ShowError(e);
        }
    }

    public async void Remind(Message m, DateTimeOffset at)
    {
        try
        {
            await api.Remind(m.Id, at);
            app.ShowToast($"I’ll remind you {Format.Relative(at)}.", null);
        }
        catch (Exception e) { app.ShowError(e); }
    }

    public async Task<bool> Forward(Message m, string channelId, string comment)
    {
        // Returns false after showing the error.
        try { await api.Forward(m.Id, channelId, Encode(comment)); return true; }
        catch (Exception e) { app.ShowError(e); return false; }
    }

    public void TypingNow(string channelId, string? thread = null)
    {
        // Throttles to one emit per 2.5 seconds across all channels; receivers keep an entry for
        // 4.5 seconds, so steady typing stays visible.
        if (DateTimeOffset.Now - lastTyping < TimeSpan.FromSeconds(2.5)) return;
        lastTyping = DateTimeOffset.Now;
        app.Realtime?.Emit("chat:typing", new Dictionary<string, object?> { ["channelId"] = channelId, ["threadRootId"] = thread });
    }

    private DateTimeOffset lastTyping = DateTimeOffset.MinValue;

    /// <summary>Opens (finding or creating) the right conversation.</summary>
    public async Task<string?> StartDm(IReadOnlyList<string> userIds)
    {
        if (WorkspaceId is not { } ws) return null;
        try
        {
            var dm = await api.OpenDm(ws, userIds);
            // The opened DM is added to the sidebar only when it is not already known.
            if (Channels.All(c => c.Id != dm.Id)) { Channels.Add(dm); RebuildLists(); }
            return dm.Id;
        }
        catch (Exception e) { app.ShowError(e); return null; }
    }

    public async Task<bool> Report(Message m, string reason, string details)
    {
        try { await api.Report(m.Id, reason, details); return true; }
        catch (Exception e) { app.ShowError(e); return false; }
    }

    public async void Block(string userId)
    {
        // Applied locally at once and reverted when the server rejects it; Unblock mirrors this.
        Blocked.Add(userId);
        RefreshBadges();
        PeopleChanged?.Invoke();
        try { await api.Block(userId); }
        catch (Exception e) { Blocked.Remove(userId); RefreshBadges(); app.ShowError(e); }
    }

    public async void Unblock(string userId)
    {
        Blocked.Remove(userId);
        RefreshBadges();
        PeopleChanged?.Invoke();
        try { await api.Unblock(userId); }
        catch (Exception e) { Blocked.Add(userId); RefreshBadges(); app.ShowError(e); }
    }

    public async Task<string?> CreateChannel(string name, string? topic, bool isPrivate)
    {
        if (WorkspaceId is not { } ws) return null;
        try
        {
            var c = await api.CreateChannel(ws, name, isPrivate, topic);
            if (Channels.All(x => x.Id != c.Id)) { Channels.Add(c); RebuildLists(); }
            return c.Id;
        }
        catch (Exception e) { app.ShowError(e); return null; }
    }

    public async Task<bool> Join(string channelId)
    {
        try { Upsert(await api.JoinChannel(channelId)); return true; }
        catch (Exception e) { app.ShowError(e); return false; }
    }

    public async Task<bool> AddMembers(string channelId, IReadOnlyList<string> userIds)
    {
        // Unlike its neighbours this has no catch, so API errors reach the caller.
        if (userIds.Count == 0) return false;
        Upsert(await api.AddChannelMembers(channelId, userIds));
        return true;
    }

    public async Task LeaveChannel(string channelId)
    {
        try
        {
            await api.LeaveChannel(channelId);
            Channels.RemoveAll(c => c.Id == channelId);
            // Drops the loaded messages and moves selection home when the left channel was
            // selected.
            messages.Remove(channelId);
            RebuildLists();
            if (app.Selection is SidebarItem.ChannelItem c && c.Id == channelId)
                app.Selection = new SidebarItem.Home();
        }
        catch (Exception e) { app.ShowError(e); }
    }

    public async void SetTopic(string channelId, string topic)
    {
        try { Upsert(await api.UpdateChannel(channelId, topic, null)); }
        catch (Exception e) { app.ShowError(e); }
    }

    public async void Rename(string channelId, string name)
    {
        try { Upsert(await api.UpdateChannel(channelId, null, name)); }
        catch (Exception e) { app.ShowError(e); }
    }

    public async void SetMuted(string channelId, bool muted)
    {
        // Creates a read state when missing, and restores the previous muted value on failure.
        var r = Reads.GetValueOrDefault(channelId) ?? (Reads[channelId] = new ReadState { ChannelId = channelId });
        var before = r.Muted;
        r.Muted = muted;
        RefreshBadges();
        try { await api.SetMuted(channelId, muted); }
        catch (Exception e) { r.Muted = before; RefreshBadges(); app.ShowError(e); }
    }

    /// <summary>
    /// Replaces the channel with the same id or appends it, then rebuilds both sidebar lists.
    /// </summary>
    private void Upsert(Channel c)
    {
        var i = Channels.FindIndex(x => x.Id == c.Id);
        if (i >= 0) Channels[i] = c; else Channels.Add(c);
        RebuildLists();
    }

    // --- Status -----------------------------------------------------------

    public async Task SetStatus(string? emoji, string? text, DateTimeOffset? clearAfter)
    {
        if (WorkspaceId is not { } ws) return;
        try
        {
            await api.SetStatus(ws, emoji, text, clearAfter);
            // The local profile changes only after the server accepts; blank emoji or text are
            // stored as null.
            var profile = Profiles.GetValueOrDefault(MeId) ?? (Profiles[MeId] = new ChatProfile { UserId = MeId });
            profile.Status = new ChatProfile.StatusInfo
            {
                Emoji = NullIfEmpty(emoji),
                Text = NullIfEmpty(text),
                ExpiresAt = clearAfter
            };
            PeopleChanged?.Invoke();
            OnPropertyChanged(nameof(MyStatus));
        }
        catch (Exception e) { app.ShowError(e); }
    }

    public async Task ClearStatus()
    {
        if (WorkspaceId is not { } ws) return;
        try
        {
            await api.ClearStatus(ws);
            if (Profiles.TryGetValue(MeId, out var p)) p.Status = null;
            PeopleChanged?.Invoke();
            OnPropertyChanged(nameof(MyStatus));
        }
        catch (Exception e) { app.ShowError(e); }
    }

    public async Task SetDnd(DateTimeOffset? until)
    {
        if (WorkspaceId is not { } ws) return;
        try
        {
            await api.SetDnd(ws, until);
            var profile = Profiles.GetValueOrDefault(MeId) ?? (Profiles[MeId] = new ChatProfile { UserId = MeId });
            profile.DndUntil = until;
            // Raised so bindings re-read DndOn from the updated profile.
            OnPropertyChanged(nameof(DndOn));
            PeopleChanged?.Invoke();
        }
        catch (Exception e) { app.ShowError(e); }
    }

    public ChatProfile.StatusInfo? MyStatus => Status(MeId);

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // --- Presence / away ---------------------------------------------------

    public void IdleChanged(TimeSpan idle)
    {
        // Away after more than 10 minutes idle; 9 minutes gives false, 11 gives true, and only a
        // change is emitted.
        var now = idle > TimeSpan.FromMinutes(10);
        if (now == away) return;
        away = now;
        app.Realtime?.Emit("chat:away", new { away = now });
    }

    /// <summary>Open the conversation containing the message, showing the thread when it is one.</summary>
    public async void Jump(Message m)
    {
        // Selection first; a reply loads its root into the channel and opens it unless that thread
        // is already shown. FocusMessageId is set even when the search fails.
        app.Selection = new SidebarItem.ChannelItem(m.ChannelId);
        if (m.ThreadRootId is { } root)
        {
            if (ThreadRoot?.Id != root && await Find(root, m.ChannelId) is { } r) ThreadRoot = r;
        }
        else await Find(m.Id, m.ChannelId);
        FocusMessageId = m.Id;
    }

    public async Task<MessageItem?> Find(string id, string channelId)
    {
        // Ensures the channel has a list holding the newest page before searching.
        if (Conversation(channelId) is not { Count: > 0 })
        {
            messages.TryAdd(channelId, []);
            await LoadLatest(channelId);
        }
        // Search results are older than the oldest page when not recent; step back a few times.
        for (var i = 0; i < 10; i++)
        {
            if (Conversation(channelId)!.FirstOrDefault(x => x.Id == id) is { } hit) return hit;
            if (!HasOlder(channelId)) break;
            await LoadOlder(channelId);
        }
        // Checks again because the last LoadOlder in the loop was not followed by a check.
        var found = Conversation(channelId)!.FirstOrDefault(x => x.Id == id);
        if (found == null) app.ShowError("Couldn’t find that message. It may be too old or deleted.");
        return found;
    }

    public Uri Link(Message m)
    {
        var p = $"/w/{WorkspaceId}/c/{m.ChannelId}?msg={m.Id}";
        // Thread replies also carry their root, so the link can open the thread.
        if (m.ThreadRootId is { } t) p += "&thread=" + t;
        return app.Config.Chat(p);
    }

    // --- Realtime ----------------------------------------------------------

    public void Handle(string name, JsonElement data)
    {
        switch (name)
        {
            case "chat:message.created":
                if (Json.Parse<MessageEnvelope>(data)?.Message is not { } m) return;
                // An unknown non-bot author triggers a background refresh so their name resolves.
                if (!People.ContainsKey(m.AuthorId) && !m.IsBot) _ = RefreshPeople();
                Insert(m, onlyIfKnown: false);
                // Top-level messages update the channel's unread state and order, while replies
                // only touch the root's LastReplyAt.
                if (m.ThreadRootId == null) BumpChannel(m); else BumpThreadRoot(m);
                NotifyIfNeeded(m);
                if (m.Meta?.Call != null) CallChanged?.Invoke(m.ChannelId);
                break;
            case "chat:message.updated":
                if (Json.Parse<MessageEnvelope>(data)?.Message is not { } u) return;
                // Only messages already loaded are updated; ThreadRoot may be an item held outside
                // any list, so it is replaced separately.
                Insert(u, onlyIfKnown: true);
                if (ThreadRoot?.Id == u.Id) ThreadRoot.Replace(u);
                if (u.Meta?.Call != null) CallChanged?.Invoke(u.ChannelId);
                break;
            case "chat:message.deleted":
                if (Json.Parse<DeletedEnvelope>(data) is not { } d) return;
                MarkDeleted(d.MessageId, d.ChannelId, d.ThreadRootId);
                break;
            case "chat:channel.created":
            case "chat:channel.updated":
                // Events for other workspaces are ignored.
                if (Json.Parse<ChannelEnvelope>(data)?.Channel is not { } ch || ch.WorkspaceId != WorkspaceId) return;
                // A channel we are no longer a member of drops out of the lists.
                if (!ch.MemberIds.Contains(MeId))
                {
                    Channels.RemoveAll(x => x.Id == ch.Id);
                    RebuildLists();
                }
                else Upsert(ch);
                break;
            case "chat:typing":
                // Your own typing echo is ignored.
                if (Json.Parse<TypingEnvelope>(data) is not { } t || t.UserId == MeId) return;
                var key = $"{t.ChannelId}|{t.ThreadRootId}";
                if (!typing.TryGetValue(key, out var who)) who = typing[key] = [];
                who[t.UserId] = DateTimeOffset.Now;
                TypingChanged?.Invoke(key);
                // Each event schedules its own expiry pass.
                _ = ExpireTypingSoon(key);
                break;
            case "chat:prefs.updated":
                // Ignored for channels without a read state.
                if (Json.Parse<PrefsEnvelope>(data) is not { } p || !Reads.TryGetValue(p.ChannelId, out var read)) return;
                read.Muted = p.Muted;
                RefreshBadges();
                break;
            case "chat:presence":
                if (Json.Parse<PresenceEnvelope>(data) is not { } pr) return;
                if (pr.Status == "offline") Presence.Remove(pr.UserId);
                else Presence[pr.UserId] = pr.Status;
                RefreshPresence();
                break;
            case "chat:profile.updated":
                // The whole profile is replaced; MyStatus is raised as the update may be your own.
                if (Json.Parse<ChatProfile>(data) is not { } prof) return;
                Profiles[prof.UserId] = prof;
                RefreshTitles();
                PeopleChanged?.Invoke();
                OnPropertyChanged(nameof(MyStatus));
                break;
            case "chat:groups.updated":
                _ = ReloadGroups();
                break;
            case "chat:call.ringing":
                // Rings are dropped while DND is on or when the caller is blocked.
                if (Json.Parse<RingEnvelope>(data) is not { } ring || DndOn || Blocked.Contains(ring.FromUserId)) return;
                app.Calls.Ring(ring.Call, ring.FromUserId);
                break;
            case "chat:call.updated":
                if (Json.Parse<CallEnvelope>(data)?.Call is not { } c) return;
                UpdateCallCard(c);
                app.Calls.Updated(c);
                CallChanged?.Invoke(c.ChannelId);
                break;
            case "chat:call.declined":
                if (Json.Parse<DeclinedEnvelope>(data) is { } dn) app.Calls.Declined(dn.CallId, dn.UserId);
                break;
        }
    }

    /// <summary>
    /// Derived only from loaded messages, so an unopened channel reports no live call.
    /// </summary>
    public CallInfo? LiveCall(string channelId) => Conversation(channelId) is { } list
        ? CallLogic.LiveCall(list.Select(x => x.Model)) : null;

    private void UpdateCallCard(CallInfo call)
    {
        if (Conversation(call.ChannelId) is not { } list) return;
        // Updates the latest loaded message carrying that call id.
        if (list.LastOrDefault(x => x.Model.Meta?.Call?.Id == call.Id) is { } item)
            item.Replace(CallLogic.WithCall(item.Model, call));
    }

    private async Task ReloadGroups()
    {
        if (WorkspaceId is not { } ws || await Try(api.Groups(ws)) is not { } g) return;
        Groups = g;
        PeopleChanged?.Invoke();
    }

    /// <summary>
    /// Lists names seen typing within the last 4.5 seconds, excluding blocked users, sorted.
    /// </summary>
    public List<string> Typers(string channelId, string? thread = null)
    {
        var now = DateTimeOffset.Now;
        if (!typing.TryGetValue($"{channelId}|{thread}", out var who)) return [];
        return who.Where(x => now - x.Value < TimeSpan.FromSeconds(4.5) && !Blocked.Contains(x.Key))
            .Select(x => Name(x.Key)).OrderBy(x => x).ToList();
    }

    private async Task ExpireTypingSoon(string key)
    {
        // Waits slightly past the 4.5-second window so entries from this event are stale; typing
        // at 0s and 3s leaves the 3s entry at the first pass (1.6s old) and removes it at the
        // second.
        await Task.Delay(TimeSpan.FromSeconds(4.6));
        if (typing.TryGetValue(key, out var who))
        {
            var now = DateTimeOffset.Now;
            foreach (var stale in who.Where(x => now - x.Value >= TimeSpan.FromSeconds(4.5)).Select(x => x.Key).ToList()) who.Remove(stale);
        }
        TypingChanged?.Invoke(key);
    }

    /// <summary>
    /// Updates activity time, then one of three paths: your own message adds nothing; a visible,
    /// active channel not kept unread is marked read on the server; otherwise counts grow. Each
    /// path rebuilds to re-sort by recency.
    /// </summary>
    private void BumpChannel(Message m)
    {
        if (Channel(m.ChannelId) is { } c) c.LastMessageAt = m.CreatedAt;
        if (m.AuthorId == MeId) { RebuildLists(); return; }
        if (VisibleChannelId == m.ChannelId && app.IsActive && !KeepUnread.Contains(m.ChannelId))
        {
            _ = Quiet(api.MarkRead(m.ChannelId));
            RebuildLists();
            return;
        }
        var read = Reads.GetValueOrDefault(m.ChannelId) ?? (Reads[m.ChannelId] = new ReadState { ChannelId = m.ChannelId });
        read.UnreadCount++;
        if (MentionsMe(m)) read.MentionCount++;
        RebuildLists();
    }

    private void BumpThreadRoot(Message m)
    {
        if (m.ThreadRootId is not { } root
            || Conversation(m.ChannelId)?.FirstOrDefault(x => x.Id == root) is not { } r) return;
        // Replaced with a copy so the item's bindings see the new LastReplyAt.
        var copy = r.Model.Copy();
        copy.LastReplyAt = m.CreatedAt;
        r.Replace(copy);
    }

    public bool MentionsMe(Message m)
    {
        // Direct mentions are checked first, then group tokens whose group includes you.
        if (m.Mentions?.Contains(MeId) == true) return true;
        // A group you are in counts as a mention, like your own handle.
        return MessageFormat.Tokens(m.Body).OfType<MessageToken.Group>()
            .Any(g => Groups.FirstOrDefault(x => x.Id == g.Id)?.MemberIds.Contains(MeId) == true);
    }

    private void NotifyIfNeeded(Message m)
    {
        // No notification for your own messages, blocked authors, or while DND is on.
        if (m.AuthorId == MeId || Blocked.Contains(m.AuthorId) || DndOn) return;
        if (Channel(m.ChannelId) is not { } c) return;
        var mention = MentionsMe(m);
        var isDm = c.IsDm || c.IsApp;
        // Channel messages notify only on a mention; DMs and app chats notify unless muted, and a
        // mention notifies even when muted.
        if (!mention && (!isDm || IsMuted(c.Id))) return;
        var title = isDm ? Name(m.AuthorId) : $"{Name(m.AuthorId)} in #{c.Name}";
        var route = new Dictionary<string, string> { ["channelId"] = c.Id };
        // Replies carry thread and message ids so opening the notification lands on the reply.
        if (m.ThreadRootId != null) { route["threadRootId"] = m.ThreadRootId; route["messageId"] = m.Id; }
        var text = MessageFormat.Plain(m.Body, Name);
        // Falls back to an attachment summary when the plain text is empty.
        app.Notify(title, text.Length > 0 ? text : AttachmentSummary(m), route);
    }

    /// <summary>
    /// No attachments give an empty string, one gives "Sent a file", three give "Sent 3 files".
    /// </summary>
    public static string AttachmentSummary(Message m) => m.Attachments?.Count switch
    {
        null or 0 => "",
        1 => "Sent a file",
        var n => $"Sent {n} files"
    };

    // --- Message list maintenance -----------------------------------------

    public void Insert(Message m, bool onlyIfKnown = false)
    {
        // A reply goes into its thread list, which is created unless onlyIfKnown; with onlyIfKnown
        // only messages already present are updated.
        if (m.ThreadRootId is { } root)
        {
            if (!threads.TryGetValue(root, out var thread))
            {
                if (onlyIfKnown) return;
                thread = Thread(root);
            }
            if (onlyIfKnown && thread.All(x => x.Id != m.Id)) return;
            Upsert(thread, m);
            DecorateList(thread, null);
            return;
        }
        // Top-level messages for channels with no loaded list are dropped.
        if (!messages.TryGetValue(m.ChannelId, out var list)) return;
        if (onlyIfKnown && list.All(x => x.Id != m.Id)) return;
        Upsert(list, m);
        Decorate(m.ChannelId);
    }

    private static void Upsert(ObservableCollection<MessageItem> list, Message m)
    {
        // A send echoes back with your clientId before message.created arrives: replace that.
        if (list.FirstOrDefault(x => x.Id == m.Id || (x.Model.ClientId != null && x.Model.ClientId == m.ClientId)) is { } existing)
        {
            // Lists like search keep their own copies; carry what those track across.
            m.Saved ??= existing.Model.Saved;
            existing.Replace(m);
            // A matched message has come back from the server, so any failed flag is cleared.
            existing.Failed = false;
            return;
        }
        // Scans back from the end past later messages; with times 1,2,4 a message at 3 lands at
        // index 2, and equal times go after existing ones.
        var i = list.Count;
        while (i > 0 && list[i - 1].Model.CreatedAt > m.CreatedAt) i--;
        list.Insert(i, new(m));
    }

    private void Remove(string id, string channelId, string? thread)
    {
        var list = thread == null ? Conversation(channelId) : Thread(thread);
        if (list?.FirstOrDefault(x => x.Id == id) is { } existing) list.Remove(existing);
        // Only top-level lists are re-decorated after removal.
        if (thread == null) Decorate(channelId);
    }

    /// <summary>
    /// Keeps a tombstone in place instead of removing it, emptying body, reactions and attachments
    /// on a copy.
    /// </summary>
    private void MarkDeleted(string id, string channelId, string? thread)
    {
        var list = thread == null ? Conversation(channelId) : threads.GetValueOrDefault(thread!);
        if (list?.FirstOrDefault(x => x.Id == id) is not { } existing) return;
        var copy = existing.Model.Copy();
        copy.DeletedAt = DateTimeOffset.Now;
        copy.Body = "";
        copy.Reactions = [];
        copy.Attachments = [];
        existing.Replace(copy);
    }

    private void Decorate(string channelId)
    {
        if (Conversation(channelId) is { } list) DecorateList(list, newLine.GetValueOrDefault(channelId));
    }

    private void DecorateList(ObservableCollection<MessageItem> list, DateTimeOffset? line)
    {
        // The separator sits on the first message from someone else created strictly after the
        // line.
        var newFrom = line is { } l
            ? list.FirstOrDefault(x => x.Model.CreatedAt > l && x.Model.AuthorId != MeId)?.Id : null;
        Message? before = null;
        foreach (var item in list)
        {
            var m = item.Model;
            // Day labels compare local calendar dates, so the first message of each local day gets
            // one.
            var newDay = before == null || before.CreatedAt.ToLocalTime().Date != m.CreatedAt.ToLocalTime().Date;
            item.DayLabel = newDay ? Format.Day(m.CreatedAt) : null;
            item.IsFirstNew = item.Id == newFrom;
            // Compact only when it is plainly the same person minutes later.
            item.Compact = !newDay && !item.IsFirstNew && before is { } prev
                && prev.AuthorId == m.AuthorId && m.CreatedAt - prev.CreatedAt < TimeSpan.FromMinutes(5)
                && !prev.IsDeleted && m.Type != "system" && prev.Type != "system" && m.Meta?.Forwarded == null;
            // Failed flags are recomputed from Failed, so redecorating keeps retry controls on
            // unsent messages.
            item.Failed = m.ClientId != null && Failed.ContainsKey(m.ClientId);
            before = m;
        }
    }

    /// <summary>
    /// Awaits and discards any exception, for fire-and-forget calls whose failure needs no
    /// reaction.
    /// </summary>
    private static async Task Quiet(Task t) { try { await t; } catch { } }

    /// <summary>
    /// Everything Deliver needs to send or resend one message.
    /// </summary>
    public sealed record PendingSend(string Body, string ChannelId, string? ThreadRootId, IReadOnlyList<string> AttachmentIds);

    /// <summary>
    /// Payload shapes for the realtime events Handle parses; a missing inner object makes its case
    /// return.
    /// </summary>
    private sealed class MessageEnvelope
    {
        public Message? Message { get; set; }
    }

    private sealed class ChannelEnvelope
    {
        public Channel? Channel { get; set; }
    }

    private sealed class DeletedEnvelope
    {
        public string? ThreadRootId { get; set; }
        public string ChannelId { get; set; } = "";
        public string MessageId { get; set; } = "";
    }

    private sealed class TypingEnvelope
    {
        public string? ThreadRootId { get; set; }
        public string ChannelId { get; set; } = "";
        public string UserId { get; set; } = "";
    }

    private sealed class PrefsEnvelope
    {
        public bool Muted { get; set; }
        public string ChannelId { get; set; } = "";
    }

    private sealed class PresenceEnvelope
    {
        public string UserId { get; set; } = "";
        public string Status { get; set; } = "";
    }

    private sealed class RingEnvelope
    {
        /// <summary>
        /// Defaults to an empty CallInfo, so a payload without a call still yields an object.
        /// </summary>
        public CallInfo Call { get; set; } = new();
        public string FromUserId { get; set; } = "";
    }

    private sealed class CallEnvelope
    {
        public CallInfo? Call { get; set; }
    }

    private sealed class DeclinedEnvelope
    {
        public string CallId { get; set; } = "";
        public string UserId { get; set; } = "";
    }
}
