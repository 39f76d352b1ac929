using System.Collections.Generic;

namespace Evlevel.Core;

/// <summary>One person on a board, for the live presence strip.</summary>
public sealed class PresenceUser
{
    public string  UserId      { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? AvatarUrl   { get; set; }
    /// <summary>The card they're on, if any.</summary>
    public string? CardId      { get; set; }
}

/// <summary>The board's full presence set.</summary>
public sealed class PresenceUpdate
{
    public string BoardId { get; set; } = "";
    /// <summary>
    /// Holds the full set rather than a delta, so applying an update replaces the previous list
    /// outright.
    /// </summary>
    public List<PresenceUser> Users { get; set; } = [];
}
