namespace Evlevel.Core;

/// The signed-in user.
public sealed class User
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string? AvatarUrl { get; set; }
}

/// A person as other records refer to them.
public sealed class UserRef
{
    private string? displayName;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// Falls back to Name when the server sends none.
    public string? DisplayName { get => displayName ?? Name; set => displayName = value; }
    public string? Email { get; set; }
    public string? AvatarUrl { get; set; }
}

/// The answer to the desktop code exchange.
public sealed class SessionResponse
{
    public string Token { get; set; } = "";
    public User? User { get; set; }
}

public sealed class Workspace
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// Null when the server sends none, never empty.
    public string? Plan { get; set; }
    /// True unless the server says otherwise, so boards show by default.
    public bool HasProjects { get; set; } = true;
}

public sealed class WorkspaceMember
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string? Role { get; set; }
    public UserRef User { get; set; } = new();
}

/// True when an existing account was added; false when an invitation was e-mailed.
public sealed class InviteResult
{
    public bool Added { get; set; }
}

public sealed class AppNotification
{
    public string Id { get; set; } = "";
    public string Message { get; set; } = "";
    public bool IsRead { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// The card the notification is about, if any.
    public string? EntityId { get; set; }
}
