using System.Text.Json.Serialization;

namespace Evlevel.Core;

public sealed class ChatWorkspace
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool HasChat { get; set; }
    /// OWNER, ADMIN, MEMBER or GUEST.
    public string? Role { get; set; }
}

public sealed class ChatPerson
{
    public UserRef User { get; set; } = new();
    public string? Role { get; set; }
}

public sealed class BlockedPerson
{
    public UserRef User { get; set; } = new();
}

/// Where the user stands in one conversation.
public sealed class ReadState
{
    public string ChannelId { get; set; } = "";
    public int UnreadCount { get; set; }
    public int MentionCount { get; set; }
    public DateTimeOffset? LastReadAt { get; set; }
    public bool Muted { get; set; }
}

public sealed class UnreadResult
{
    public DateTimeOffset? LastReadAt { get; set; }
}

/// A person's chat status and do-not-disturb.
public sealed class ChatProfile
{
    public string UserId { get; set; } = "";
    public StatusInfo? Status { get; set; }
    public DateTimeOffset? DndUntil { get; set; }

    [JsonIgnore] public bool DndOn => DndUntil is { } u && u > DateTimeOffset.Now;

    public sealed class StatusInfo
    {
        public string? Emoji { get; set; }
        public string? Text { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }

        /// Has something to show and has not expired.
        [JsonIgnore]
        public bool IsLive => (!string.IsNullOrEmpty(Emoji) || !string.IsNullOrEmpty(Text)) &&
                              (ExpiresAt is null || ExpiresAt > DateTimeOffset.Now);

        /// "🌴 On holiday": the emoji and the text, each only when present.
        [JsonIgnore]
        public string Label => string.Join(" ", new[] { Emoji, Text }.Where(s => !string.IsNullOrEmpty(s)));
    }
}

/// A named group of people, mentioned as @handle.
public sealed class UserGroup
{
    public string Id { get; set; } = "";
    public string Handle { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public List<string> MemberIds { get; set; } = [];
}

/// A file attached to a chat message.
public sealed class ChatAttachment
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string? MimeType { get; set; }
    public long? Size { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }

    [JsonIgnore] public bool IsImage => Is("image/", ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp");
    [JsonIgnore] public bool IsVideo => Is("video/", ".mp4", ".mov", ".m4v", ".webm", ".mkv", ".avi");
    [JsonIgnore] public bool IsAudio => Is("audio/", ".mp3", ".wav", ".m4a", ".aac", ".ogg", ".oga", ".flac");

    /// A real MIME type decides alone; a missing or generic one falls back to the extension.
    private bool Is(string mimePrefix, params string[] exts) =>
        !string.IsNullOrEmpty(MimeType) && MimeType != "application/octet-stream"
            ? MimeType.StartsWith(mimePrefix, StringComparison.OrdinalIgnoreCase)
            : exts.Contains(Path.GetExtension(Name).ToLowerInvariant());
}

/// A conversation: a public or private channel, a DM, or the app's own conversation.
public sealed class Channel
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string Name { get; set; } = "";
    /// "public", "private", "dm" or "app".
    public string Kind { get; set; } = "public";
    public string? Topic { get; set; }
    public List<string> MemberIds { get; set; } = [];
    public bool? Archived { get; set; }
    public DateTimeOffset? LastMessageAt { get; set; }

    [JsonIgnore] public bool IsDm => Kind == "dm";
    [JsonIgnore] public bool IsApp => Kind == "app";
    [JsonIgnore] public bool IsChannel => !IsDm && !IsApp;

    /// The other person of a DM; yourself in a note-to-self; null with no members.
    public string? Partner(string meId) => MemberIds.FirstOrDefault(id => id != meId) ?? MemberIds.FirstOrDefault();
}

public sealed class Reaction
{
    public string Emoji { get; set; } = "";
    public List<string> UserIds { get; set; } = [];
}

public sealed class ForwardedMessage
{
    public string MessageId { get; set; } = "";
    public string ChannelId { get; set; } = "";
    public string AuthorId { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public List<ChatAttachment> Attachments { get; set; } = [];
}

public sealed class LinkPreview
{
    public string Url { get; set; } = "";
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? SiteName { get; set; }
    public string? ImageUrl { get; set; }
}

/// What a message carries besides its text: a call card, a forwarded message, link previews.
public sealed class MessageMeta
{
    public CallInfo? Call { get; set; }
    public ForwardedMessage? Forwarded { get; set; }
    public List<LinkPreview>? Previews { get; set; }

    public MessageMeta Copy() => (MessageMeta)MemberwiseClone();
}

public sealed class Message
{
    public string Id { get; set; } = "";
    public string? ClientId { get; set; }
    public string ChannelId { get; set; } = "";
    public string AuthorId { get; set; } = "";
    /// Stored markup: markdown with &lt;@id&gt;, &lt;!channel&gt;, &lt;!here&gt; and &lt;!group:id&gt; tokens.
    public string Body { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? EditedAt { get; set; }
    public string? ThreadRootId { get; set; }
    public int ReplyCount { get; set; }
    public DateTimeOffset? LastReplyAt { get; set; }
    public List<ChatAttachment>? Attachments { get; set; } = [];
    public List<Reaction> Reactions { get; set; } = [];
    /// Per viewer; null when the sender of an event doesn't know it.
    public bool? Saved { get; set; }
    public bool? Pinned { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    /// "system" for system lines.
    public string? Type { get; set; }
    /// Ids of the people the message notifies.
    public List<string>? Mentions { get; set; }
    public MessageMeta? Meta { get; set; }

    [JsonIgnore] public bool IsBot => AuthorId == ChatEmbed.BotUserId;
    [JsonIgnore] public bool IsDeleted => DeletedAt is not null;
    /// Sent optimistically and not yet confirmed by the server.
    [JsonIgnore] public bool IsPending => Id.StartsWith("pending-", StringComparison.Ordinal);

    /// Shallow copy: change top-level members of the copy and replace lists wholesale.
    public Message Copy() => (Message)MemberwiseClone();
}

/// Newest first; NextCursor is null once the oldest page is reached.
public sealed class MessagesPage
{
    public List<Message> Messages { get; set; } = [];
    public string? NextCursor { get; set; }
}

public sealed class SaveResult
{
    public bool Saved { get; set; }
}

public sealed class Reminder
{
    public string Id { get; set; } = "";
    public string MessageId { get; set; } = "";
    public string ChannelId { get; set; } = "";
    public string AuthorId { get; set; } = "";
    /// The message's stored body.
    public string? Preview { get; set; }
    public DateTimeOffset RemindAt { get; set; }
}

/// A reserved chat upload: PUT the bytes to UploadUrl with Headers, then send Attachment.Id.
public sealed class UploadTicket
{
    public ChatAttachment Attachment { get; set; } = new();
    public string UploadUrl { get; set; } = "";
    public Dictionary<string, string>? Headers { get; set; }
}
