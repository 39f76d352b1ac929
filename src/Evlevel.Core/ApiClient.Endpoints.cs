/*
 * Maps server endpoints onto typed methods of the client. Each method builds a relative path,
 * escaping path ids with E, and hands it to Request<T>, which deserializes the reply, or to Send,
 * which discards it. An optional anonymous-object body and query dictionary go along with it. Both
 * go through Raw, which adds the bearer token, serializes the body and turns every failed status
 * or network error into ApiException. Only ExchangeDesktopCode is sent without the token, so a
 * failed sign-in never fires Unauthorized. UploadAttachment chains three calls, and ActiveSprint
 * and CardReleases parse loosely shaped JSON before returning models.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Evlevel.Core;

public partial class ApiClient
{
    /// <summary>
    /// Short aliases for the shared HttpMethod instances, so each endpoint line reads as verb, path
    /// and body.
    /// </summary>
    private static readonly HttpMethod Get = HttpMethod.Get;
    private static readonly HttpMethod Post = HttpMethod.Post;
    private static readonly HttpMethod Put = HttpMethod.Put;
    private static readonly HttpMethod Patch = HttpMethod.Patch;
    private static readonly HttpMethod Delete = HttpMethod.Delete;

    /// <summary>
    /// Target for the calls status reply. Only Enabled is read, and it stays false when the server
    /// omits it.
    /// </summary>
    private sealed class CallsStatus { public bool Enabled { get; set; } }

    /// <summary>
    /// Escapes a value for use as one path segment, so an id such as "a/b" becomes "a%2Fb" and
    /// cannot add extra segments to the route.
    /// </summary>
    private static string E(string s) => Uri.EscapeDataString(s);

    // ---------- Session + workspaces --------------------------------------

    public Task<SessionResponse> ExchangeDesktopCode(string code, string verifier)
        => Request<SessionResponse>(Post, "auth/desktop/token", new { code, verifier }, auth: false);

    /// <summary>
    /// Sent with the stored token because auth defaults to true. A 401 here raises Unauthorized
    /// before the ApiException is thrown.
    /// </summary>
    public Task<User> Me() => Request<User>(Get, "auth/me");

    public Task<List<Workspace>> Workspaces() => Request<List<Workspace>>(Get, "workspaces");

    public Task<List<WorkspaceMember>> Members(string ws) =>
        Request<List<WorkspaceMember>>(Get, $"workspaces/{E(ws)}/members");

    /// <summary>
    /// The workspace id travels in the query string rather than the path, so Raw escapes it and E
    /// is not needed.
    /// </summary>
    public Task<List<Board>> Boards(string ws) =>
        Request<List<Board>>(Get, "boards", query: new Dictionary<string, string> { ["workspaceId"] = ws });

    /// <summary>
    /// The role is fixed to "chat"; callers cannot choose another role through this method.
    /// </summary>
    public Task<InviteResult> Invite(string ws, string email) =>
        Request<InviteResult>(Post, $"workspaces/{E(ws)}/members/invite",
            new { email, role = "chat" });

    // ---------- Notifications ----------------------------------------------

    public Task<List<AppNotification>> Notifications(int limit = 50) =>
        Request<List<AppNotification>>(Get, "notifications", query: new Dictionary<string, string>
        {
            ["limit"] = limit.ToString(),
        });

    /// <summary>
    /// Send ignores the response body, but a non-success status still surfaces as ApiException with
    /// the server's message or the status fallback.
    /// </summary>
    public Task MarkNotificationRead(string id) => Send(Post, $"notifications/{E(id)}/read");

    public Task MarkAllNotificationsRead() => Send(Post, "notifications/read-all");

    public Task DeleteNotification(string id) => Send(Delete, $"notifications/{E(id)}");

    // ---------- Chat — read ------------------------------------------------

    public Task<List<ChatWorkspace>> ChatWorkspaces() =>
        Request<List<ChatWorkspace>>(Get, "chat/workspaces");

    public Task<List<ChatPerson>> ChatPeople(string ws) =>
        Request<List<ChatPerson>>(Get, $"chat/workspaces/{E(ws)}/people");

    public Task<List<Channel>> Channels(string ws) =>
        Request<List<Channel>>(Get, $"chat/workspaces/{E(ws)}/channels");

    public Task<List<ReadState>> ReadStates(string ws) =>
        Request<List<ReadState>>(Get, $"chat/workspaces/{E(ws)}/read-states");

    public Task<List<ChatProfile>> Profiles(string ws) =>
        Request<List<ChatProfile>>(Get, $"chat/workspaces/{E(ws)}/profiles");

    public Task<List<UserGroup>> Groups(string ws) =>
        Request<List<UserGroup>>(Get, $"chat/workspaces/{E(ws)}/groups");

    /// <summary>
    /// Not scoped to a workspace: the block list belongs to the signed-in user.
    /// </summary>
    public Task<List<BlockedPerson>> Blocks() => Request<List<BlockedPerson>>(Get, "chat/blocks");

    /// <summary>Whether calls are available.</summary>
    public async Task<bool> CallsEnabled()
    {
        // Request turns an empty body into "{}", so an empty reply yields Enabled = false instead
        // of an error.
        var s = await Request<CallsStatus>(Get, "chat/calls/status", auth: true);
        return s.Enabled;
    }

    public Task<CallInfo> StartCall(string channel, bool video) =>
        Request<CallInfo>(Post, $"chat/channels/{E(channel)}/calls", new { video });

    public Task<JoinedCall> JoinCall(string id) => Request<JoinedCall>(Post, $"chat/calls/{E(id)}/join");

    public Task DeclineCall(string id) => Send(Post, $"chat/calls/{E(id)}/decline");

    public Task LeftCall(string id) => Send(Post, $"chat/calls/{E(id)}/left");

    public Task<MessagesPage> Messages(string channel, string? before = null, int limit = 50)
    {
        // Raw sorts query keys before joining them, so with a cursor the URL ends
        // "?before=…&limit=50" whatever order the keys were added in.
        var q = new Dictionary<string, string> { ["limit"] = limit.ToString() };
        // Leaving before unset asks for the newest page. Passing the cursor from the previous page
        // continues further back.
        if (before is not null) q["before"] = before;
        return Request<MessagesPage>(Get, $"chat/channels/{E(channel)}/messages", query: q);
    }

    public Task<List<Message>> Replies(string root) =>
        Request<List<Message>>(Get, $"chat/messages/{E(root)}/replies");

    // ---------- Chat — messages & state -------------------------------------

    public Task<Message> SendMessage(string channel, string body, string clientId,
        string? threadRootId = null, IReadOnlyList<string>? attachmentIds = null) =>
        Request<Message>(Post, $"chat/channels/{E(channel)}/messages",
            new { body, clientId, threadRootId, attachmentIds = attachmentIds is { Count: > 0 } ? attachmentIds : null });

    /// <summary>
    /// Patch replaces only the body text. The server returns the updated message so the caller can
    /// swap it in place.
    /// </summary>
    public Task<Message> EditMessage(string id, string body) =>
        Request<Message>(Patch, $"chat/messages/{E(id)}", new { body });

    public Task DeleteMessage(string id) => Send(Delete, $"chat/messages/{E(id)}");

    public Task<Message> React(string message, string emoji) =>
        Request<Message>(Post, $"chat/messages/{E(message)}/reactions", new { emoji });

    public Task MarkRead(string channel) => Send(Post, $"chat/channels/{E(channel)}/read");

    public Task<UnreadResult> MarkUnread(string message) =>
        Request<UnreadResult>(Post, $"chat/messages/{E(message)}/unread");

    public Task<Message> Pin(string message, bool pinned) =>
        Request<Message>(Post, $"chat/messages/{E(message)}/pin", new { pinned });

    public Task<List<Message>> Pins(string channel) =>
        Request<List<Message>>(Get, $"chat/channels/{E(channel)}/pins");

    public Task<SaveResult> ToggleSave(string message) =>
        Request<SaveResult>(Post, $"chat/messages/{E(message)}/save");

    public Task<List<Message>> Saved(string ws) =>
        Request<List<Message>>(Get, $"chat/workspaces/{E(ws)}/saved");

    /// <summary>
    /// An empty comment is sent as null, so "" and no comment mean the same thing to the server.
    /// </summary>
    public Task Forward(string message, string channel, string? comment) =>
        Send(Post, $"chat/messages/{E(message)}/forward",
            new { channel, comment = string.IsNullOrEmpty(comment) ? null : comment });

    /// <summary>
    /// Json.Iso formats the time the same way as every other date this client sends.
    /// </summary>
    public Task Remind(string message, DateTimeOffset at) =>
        Send(Post, $"chat/messages/{E(message)}/reminders", new { at = Json.Iso(at) });

    public Task<List<Reminder>> Reminders(string ws) =>
        Request<List<Reminder>>(Get, $"chat/workspaces/{E(ws)}/reminders");

    public Task DeleteReminder(string id) => Send(Delete, $"chat/reminders/{E(id)}");

    /// <summary>
    /// The search text goes in the query string, where Raw escapes it, so spaces and symbols in q
    /// are safe.
    /// </summary>
    public Task<List<Message>> Search(string ws, string q) =>
        Request<List<Message>>(Get, $"chat/workspaces/{E(ws)}/search",
            query: new Dictionary<string, string> { ["q"] = q });

    public Task Report(string message, string reason, string? details) =>
        Send(Post, $"chat/messages/{E(message)}/report",
            new { reason, details = string.IsNullOrEmpty(details) ? null : details });

    public Task Block(string user) => Send(Post, $"chat/users/{E(user)}/block");

    public Task Unblock(string user) => Send(Delete, $"chat/users/{E(user)}/block");

    /// <summary>
    /// The list of user ids is sent as given under userIds. The reply is the resulting DM channel.
    /// </summary>
    public Task<Channel> OpenDm(string ws, IReadOnlyList<string> users) =>
        Request<Channel>(Post, $"chat/workspaces/{E(ws)}/dms", new { userIds = users });

    /// <summary>
    /// The bool picks the channel type string "private" or "public". An empty topic becomes null.
    /// </summary>
    public Task<Channel> CreateChannel(string ws, string name, bool isPrivate, string? topic) =>
        Request<Channel>(Post, $"chat/workspaces/{E(ws)}/channels",
            new { name, type = isPrivate ? "private" : "public", topic = string.IsNullOrEmpty(topic) ? null : topic });

    public Task<List<Channel>> BrowseChannels(string ws) =>
        Request<List<Channel>>(Get, $"chat/workspaces/{E(ws)}/channels/browse");

    public Task<Channel> JoinChannel(string id) => Request<Channel>(Post, $"chat/channels/{E(id)}/join");

    public Task LeaveChannel(string id) => Send(Post, $"chat/channels/{E(id)}/leave");

    public Task<Channel> AddChannelMembers(string channel, IReadOnlyList<string> userIds) =>
        Request<Channel>(Post, $"chat/channels/{E(channel)}/members", new { userIds });

    public Task<Channel> UpdateChannel(string id, string? topic = null, string? name = null) =>
        Request<Channel>(Patch, $"chat/channels/{E(id)}", new { topic, name });

    public Task SetMuted(string channel, bool muted) =>
        Send(Patch, $"chat/channels/{E(channel)}/prefs", new { muted });

    /// <summary>
    /// Each empty string becomes null, and a missing expiry is sent as null rather than a formatted
    /// date.
    /// </summary>
    public Task SetStatus(string ws, string? emoji, string? text, DateTimeOffset? expiresAt) =>
        Send(Put, $"chat/workspaces/{E(ws)}/me/status", new
        {
            emoji = string.IsNullOrEmpty(emoji) ? null : emoji,
            text = string.IsNullOrEmpty(text) ? null : text,
            expiresAt = expiresAt is { } d ? Json.Iso(d) : null,
        });

    /// <summary>
    /// Removing the status is a separate DELETE call instead of a PUT with all-null fields.
    /// </summary>
    public Task ClearStatus(string ws) => Send(Delete, $"chat/workspaces/{E(ws)}/me/status");

    public Task SetDnd(string ws, DateTimeOffset? until)
    {
        // body.ToString() produces a string, and Raw sends strings as the JSON text without
        // passing them through Json.Write again.
        var body = new JsonBody();
        body["until"] = until is { } d ? Json.Iso(d) : null;
        return Send(Put, $"chat/workspaces/{E(ws)}/me/dnd", body.ToString());
    }

    public Task<UploadTicket> ReserveUpload(string ws, string filename, string mimeType, long size,
        int? width, int? height) =>
        Request<UploadTicket>(Post, $"chat/workspaces/{E(ws)}/uploads",
            new { filename, mimeType, size, width, height });

    /// <summary>
    /// Creates a card from the chat side with only list, title and description. CreateCard takes a
    /// full payload for the same route.
    /// </summary>
    public Task<CreatedCard> CreateTask(string list, string title, string? description) =>
        Request<CreatedCard>(Post, "cards", new { listId = list, title, description });

    // ---------- Boards / Tasks ---------------------------------------------

    private static Dictionary<string, string> Ws(string ws) =>
        new Dictionary<string, string> { ["workspaceId"] = ws };

    /// <summary>
    /// Returns the caller's own work within one workspace.
    /// </summary>
    public Task<MyWork> MyWork(string ws) => Request<MyWork>(Get, $"workspaces/{E(ws)}/my-work");

    public Task<BoardDetail> Board(string id) => Request<BoardDetail>(Get, $"boards/{E(id)}");

    public Task<Board> CreateBoard(string ws, string title) =>
        Request<Board>(Post, "boards", new { workspaceId = ws, title });

    public Task RenameBoard(string id, string title) => Send(Patch, $"boards/{E(id)}", new { title });

    public Task DeleteBoard(string id) => Send(Delete, $"boards/{E(id)}");

    public Task<List<ArchivedCard>> ArchivedCards(string board) =>
        Request<List<ArchivedCard>>(Get, $"boards/{E(board)}/archived-cards");

    public Task CreateList(string board, string title, string? color = null) =>
        Send(Post, "lists", new { boardId = board, title, color });

    /// <summary>
    /// Only title, color and WIP limit are copied from the patch into the request body.
    /// </summary>
    public Task UpdateList(string id, ListPatch patch) =>
        Send(Patch, $"lists/{E(id)}", new { title = patch.Title, color = patch.Color, wipLimit = patch.WipLimit });

    /// <summary>
    /// The ids are sent in their new order for the whole board, not as one moved item.
    /// </summary>
    public Task ReorderLists(string board, IReadOnlyList<string> ids) =>
        Send(Patch, "lists/reorder", new { boardId = board, orderedIds = ids });

    public Task ArchiveAllCards(string list) => Send(Post, $"lists/{E(list)}/archive-cards");

    public Task DeleteList(string id) => Send(Delete, $"lists/{E(id)}");

    public Task<CardDetail> Card(string id) => Request<CardDetail>(Get, $"cards/{E(id)}");

    public Task<CreatedCard> CreateCard(NewCardPayload payload) =>
        Request<CreatedCard>(Post, "cards", payload.ToJson());

    /// <summary>
    /// The patch's string form goes out unchanged as the request body, for the same reason as in
    /// SetDnd.
    /// </summary>
    public Task UpdateCard(string id, CardPatch patch) => Send(Patch, $"cards/{E(id)}", patch.ToString());

    /// <summary>
    /// Negative positions are clamped, so index -3 is sent as toIndex 0, the top of the list.
    /// </summary>
    public Task MoveCard(string id, string list, int index) =>
        Send(Patch, $"cards/{E(id)}/move", new { listId = list, toIndex = Math.Max(0, index) });

    public Task DeleteCard(string id) => Send(Delete, $"cards/{E(id)}");

    public Task<List<Activity>> CardActivity(string id) => Request<List<Activity>>(Get, $"cards/{E(id)}/activity");

    public Task AddChecklistItem(string card, string text) =>
        Send(Post, $"cards/{E(card)}/checklist", new { text });

    public Task SetChecklistItem(string card, string item, bool done) =>
        Send(Patch, $"cards/{E(card)}/checklist/{E(item)}", new { done });

    public Task DeleteChecklistItem(string card, string item) =>
        Send(Delete, $"cards/{E(card)}/checklist/{E(item)}");

    public Task AddComment(string card, string body) => Send(Post, $"cards/{E(card)}/comments", new { body });

    public Task Assign(string card, string user) => Send(Post, $"cards/{E(card)}/assignees", new { userId = user });

    public Task Unassign(string card, string user) => Send(Delete, $"cards/{E(card)}/assignees/{E(user)}");

    public Task AddLabel(string card, string label) => Send(Post, $"cards/{E(card)}/labels", new { labelId = label });

    public Task RemoveLabel(string card, string label) => Send(Delete, $"cards/{E(card)}/labels/{E(label)}");

    public Task AddBlocker(string card, string blocker) =>
        Send(Post, $"cards/{E(card)}/blockers", new { blockingCardId = blocker });

    public Task RemoveBlocker(string card, string blocker) =>
        Send(Delete, $"cards/{E(card)}/blockers/{E(blocker)}");

    /// <summary>
    /// The body argument is passed positionally as null so the dictionary lands in the query
    /// parameter.
    /// </summary>
    public Task<List<WikiPageRef>> SearchWiki(string ws, string query) =>
        Request<List<WikiPageRef>>(Get, $"wiki/workspaces/{E(ws)}/search", null,
            new Dictionary<string, string> { ["q"] = query });

    public Task LinkWiki(string card, string page) =>
        Send(Post, $"cards/{E(card)}/wiki-links", new { wikiPageId = page });

    public Task UnlinkWiki(string card, string page) => Send(Delete, $"cards/{E(card)}/wiki-links/{E(page)}");

    /// <summary>
    /// The route segment comes from PullRequests.Path for the provider. Only the card id goes
    /// through E.
    /// </summary>
    public Task LinkPullRequest(string card, PullRequestProvider p, string url) =>
        Send(Post, $"cards/{E(card)}/{PullRequests.Path(p)}", new { url });

    public Task UnlinkPullRequest(string card, PullRequestProvider p, string link) =>
        Send(Delete, $"cards/{E(card)}/{PullRequests.Path(p)}/{E(link)}");

    public Task SubmitForApproval(string card) => Send(Post, $"cards/{E(card)}/submit-for-approval");

    /// <summary>
    /// The flag picks the "approve" or "reject" route. Blank or whitespace notes send "{}", and
    /// otherwise the notes are trimmed, so "  ok " is sent as "ok".
    /// </summary>
    public Task ReviewApproval(string card, bool approve, string? notes) =>
        Send(Post, $"cards/{E(card)}/{(approve ? "approve" : "reject")}",
            string.IsNullOrWhiteSpace(notes) ? new { } : new { notes = notes.Trim() });

    public Task<List<CardAttachment>> Attachments(string card) =>
        Request<List<CardAttachment>>(Get, $"attachments/card/{E(card)}");

    public Task DeleteAttachment(string id) => Send(Delete, $"attachments/{E(id)}");

    public Task<PresignedUpload> PresignAttachment(string card, string filename, string mimeType, long size) =>
        Request<PresignedUpload>(Post, "attachments/presign",
            new { cardId = card, filename, mimeType, size });

    /// <summary>
    /// Records the file the storage PUT just wrote, using the file URL and S3 key handed back by
    /// the presign step.
    /// </summary>
    public Task ConfirmAttachment(string card, string filename, PresignedUpload p, long size, string mimeType) =>
        Send(Post, "attachments", new
        {
            cardId = card, filename, url = p.FileUrl, s3Key = p.S3Key, size, mimeType,
        });

    /// <summary>The one-call attachment upload: presign → PUT → confirm.</summary>
    public async Task UploadAttachment(string card, string filename, string mimeType,
        Stream data, long size, IProgress<double>? progress = null)
    {
        // Step one: the server reserves the upload and returns where to PUT the bytes and what to
        // confirm afterwards.
        var p = await PresignAttachment(card, filename, mimeType, size);
        // A missing or relative link is rejected with status 0 before any bytes are sent.
        if (!Uri.TryCreate(p.UploadUrl, UriKind.Absolute, out var url))
            throw new ApiException(0, "The upload link from Evlevel is invalid.");
        try
        {
            // Upload sends with its own HttpClient and no bearer token, because the target is the
            // pre-signed storage URL.
            await Upload(data, size, url,
                new Dictionary<string, string> { ["Content-Type"] = mimeType }, progress);
        }
        catch (HttpRequestException)
        {
            // A transport failure maps to status -1, the same code Raw uses when the server cannot
            // be reached.
            throw new ApiException(-1, "The upload didn’t finish. Check your connection.");
        }
        catch (ApiException ex) when (ex.Status > 0)
        {
            // Only real HTTP statuses from storage are rewrapped with the storage wording.
            // ApiExceptions with status 0 or -1 pass through unchanged.
            throw new ApiException(ex.Status, $"Storage rejected the upload ({ex.Status}).");
        }
        // Confirmation runs only after the PUT succeeded, so no attachment record is requested for
        // bytes that never arrived.
        await ConfirmAttachment(card, filename, p, size, mimeType);
    }

    public async Task<Sprint?> ActiveSprint(string ws)
    {
        // The endpoint genuinely returns null when there isn't one: parse it that way.
        var raw = await Request<JsonElement>(Get, "sprints/active",
            query: Ws(ws));
        // ParseSprint returns a Sprint only for an object with a string "id". A literal null body
        // and the "{}" that Request substitutes for an empty body both come back as null.
        return ParseSprint(raw);
    }

    /// <summary>null when the body is the literal <c>null</c> or an empty object.</summary>
    public static Sprint? ParseSprint(JsonElement e) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty("id", out var id) &&
        id.ValueKind == JsonValueKind.String
            ? Json.Parse<Sprint>(e)
            : null;

    /// <summary>
    /// Either field may be left null to change only the other.
    /// </summary>
    public Task UpdateSprint(string id, string? goal = null, string? status = null) =>
        Send(Patch, $"sprints/{E(id)}", new { goal, status });

    /// <summary>
    /// Always created with status "ACTIVE". A blank goal becomes null and any other goal is
    /// trimmed.
    /// </summary>
    public Task StartSprint(string ws, string name, DateTimeOffset start, DateTimeOffset end, string goal) =>
        Send(Post, "sprints", new
        {
            workspaceId = ws,
            name,
            startDate = Json.Iso(start),
            endDate = Json.Iso(end),
            status = "ACTIVE",
            goal = string.IsNullOrWhiteSpace(goal) ? null : goal.Trim(),
        });

    public Task AddToSprint(string sprint, string card) =>
        Send(Post, $"sprints/{E(sprint)}/cards", new { cardId = card });

    public Task<List<Epic>> Epics(string ws) => Request<List<Epic>>(Get, "epics", query: Ws(ws));
    /// <summary>
    /// The workspace goes in the query string while the draft supplies the body. Updates address
    /// the epic by id alone.
    /// </summary>
    public Task CreateEpic(string ws, EpicDraft d) => Send(Post, "epics", d.ToJson(), query: Ws(ws));
    public Task UpdateEpic(string id, EpicDraft d) => Send(Patch, $"epics/{E(id)}", d.ToJson());
    public Task DeleteEpic(string id) => Send(Delete, $"epics/{E(id)}");

    /// <summary>
    /// The link is expressed entirely in the path, so the PATCH carries no body and Raw sets no
    /// content.
    /// </summary>
    public Task SetEpic(string card, string epic) => Send(Patch, $"epics/{E(epic)}/cards/{E(card)}");
    public Task ClearEpic(string card, string epic) => Send(Delete, $"epics/{E(epic)}/cards/{E(card)}");

    public Task<List<Release>> Releases(string ws) => Request<List<Release>>(Get, "releases", query: Ws(ws));

    public async Task<List<Release>> CardReleases(string card) =>
        ParseCardReleases(await Request<List<JsonElement>>(Get, $"releases/card/{E(card)}"));

    /// <summary>
    /// Rows arrive either wrapped as {"release":{…}} or as the bare release, and wrapped ones are
    /// unwrapped first. Rows that parse to null or have an empty Id are dropped, so
    /// [{"release":{"id":"r1"}}, {"id":"r2"}, {"id":""}] gives r1 and r2.
    /// </summary>
    public static List<Release> ParseCardReleases(IEnumerable<JsonElement> rows) =>
        rows.Select(r => r.ValueKind == JsonValueKind.Object && r.TryGetProperty("release", out var n) &&
            n.ValueKind == JsonValueKind.Object ? n : r)
            .Select(Json.Parse<Release>)
            .Where(r => r is not null && r.Id.Length > 0)
            .Select(r => r!)
            .ToList();

    /// <summary>
    /// A blank version becomes null and others are trimmed. A missing target date is sent as null.
    /// </summary>
    public Task CreateRelease(string ws, string name, string? version, DateTimeOffset? target) =>
        Send(Post, "releases", new
        {
            workspaceId = ws, name,
            version = string.IsNullOrWhiteSpace(version) ? null : version.Trim(),
            targetDate = target is { } d ? Json.Iso(d) : null,
        });

    public Task UpdateRelease(string id, string status) => Send(Patch, $"releases/{E(id)}", new { status });
    public Task DeleteRelease(string id) => Send(Delete, $"releases/{E(id)}");
    /// <summary>
    /// Adding uses a POST with the card id in the body. Removing puts both ids in the path.
    /// </summary>
    public Task AddToRelease(string release, string card) =>
        Send(Post, $"releases/{E(release)}/cards", new { cardId = card });
    /// <summary>
    /// Removes only the card's membership in the release. The release itself is removed by
    /// DeleteRelease.
    /// </summary>
    public Task RemoveFromRelease(string release, string card) =>
        Send(Delete, $"releases/{E(release)}/cards/{E(card)}");
}
