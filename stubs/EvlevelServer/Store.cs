// Stand-in for the Evlevel service: the in-memory store, seeded at start. Session and workspace data
// live here; Store.Chat.cs and Store.Boards.cs hold the rest. Every handler locks Gate.
using Evlevel.Core;

namespace Evlevel.Server;

public sealed partial class Store
{
    public readonly object Gate = new();
    private int next;

    public Dictionary<string, User> Users { get; } = [];
    /// Bearer token → user id.
    public Dictionary<string, string> Tokens { get; } = [];
    public Dictionary<string, Workspace> Workspaces { get; } = [];
    /// Workspace id → its members.
    public Dictionary<string, List<WorkspaceMember>> Members { get; } = [];
    /// User id → notifications, newest first.
    public Dictionary<string, List<AppNotification>> Notifications { get; } = [];

    public string NewId(string prefix) => $"{prefix}{Interlocked.Increment(ref next)}";

    public string? UserByToken(string token)
    {
        lock (Gate) return Tokens.TryGetValue(token, out var id) ? id : null;
    }

    public string IssueToken(string userId)
    {
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        lock (Gate) Tokens[token] = userId;
        return token;
    }

    public UserRef Ref(string userId) => Users.TryGetValue(userId, out var u)
        ? new UserRef { Id = u.Id, Name = u.DisplayName, DisplayName = u.DisplayName, Email = u.Email, AvatarUrl = u.AvatarUrl }
        : new UserRef { Id = userId, Name = userId };

    public bool IsMember(string workspaceId, string userId) =>
        Members.TryGetValue(workspaceId, out var list) && list.Any(m => m.UserId == userId);

    /// The workspace, when the user belongs to it; 404 otherwise.
    public Workspace WorkspaceOf(string workspaceId, string userId) =>
        Workspaces.TryGetValue(workspaceId, out var w) && IsMember(workspaceId, userId)
            ? w : throw new Fail(404, "Workspace not found.");

    /// Adds a notification for a user and tells their sockets.
    public AppNotification Notify(Hub hub, string userId, string message, string? entityId)
    {
        var n = new AppNotification { Id = NewId("n"), Message = message, CreatedAt = DateTimeOffset.UtcNow, EntityId = entityId };
        if (!Notifications.TryGetValue(userId, out var list)) Notifications[userId] = list = [];
        list.Insert(0, n);
        hub.ToUser(userId, "notification:created", new { notification = n });
        return n;
    }

    public User AddUser(string id, string name, string email)
    {
        var u = new User { Id = id, DisplayName = name, Email = email };
        Users[id] = u;
        return u;
    }

    public void AddMember(string workspaceId, string userId, string role)
    {
        if (!Members.TryGetValue(workspaceId, out var list)) Members[workspaceId] = list = [];
        if (list.All(m => m.UserId != userId))
            list.Add(new WorkspaceMember { Id = NewId("wm"), UserId = userId, Role = role, User = Ref(userId) });
    }

    /// Three people in one workspace on the FREE plan, with chat and projects.
    public static Store Seeded()
    {
        var s = new Store();
        s.AddUser("u1", "Ann Lee", "ann@example.com");
        s.AddUser("u2", "Bo Park", "bo@example.com");
        s.AddUser("u3", "Cy Diaz", "cy@example.com");
        s.Workspaces["ws1"] = new Workspace { Id = "ws1", Name = "Acme", Plan = "FREE", HasProjects = true };
        s.AddMember("ws1", "u1", "OWNER");
        s.AddMember("ws1", "u2", "ADMIN");
        s.AddMember("ws1", "u3", "MEMBER");
        s.SeedChat();
        s.SeedBoards();
        return s;
    }

    partial void SeedChat();
    partial void SeedBoards();
}
