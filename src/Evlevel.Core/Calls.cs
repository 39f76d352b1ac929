using System.Text.Json;

namespace Evlevel.Core;

/// A voice or video call in a conversation.
public sealed class CallInfo
{
    public string Id { get; set; } = "";
    public string ChannelId { get; set; } = "";
    public string? StartedById { get; set; }
    /// Null counts as voice only.
    public bool? Video { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    /// Null while the call is in progress.
    public DateTimeOffset? EndedAt { get; set; }
    /// "missed", "declined", or anything else for a call that ended normally.
    public string? Outcome { get; set; }
    public int? DurationSec { get; set; }
    public List<CallParticipant>? Participants { get; set; }
    public List<string>? DeclinedUserIds { get; set; }
}

public sealed class CallParticipant
{
    public string UserId { get; set; } = "";
    public DateTimeOffset? JoinedAt { get; set; }
    public DateTimeOffset? LeftAt { get; set; }
}

/// What joining a call gives: the call page's address and the media token.
public sealed class JoinedCall
{
    public string Url { get; set; } = "";
    public string Token { get; set; } = "";
    public CallInfo? Call { get; set; }
}

/// A message from the call page: connected, state, left, disconnected, noanswer or failed.
public sealed class CallPageEvent
{
    public string Type { get; set; } = "";
    public bool Mic { get; set; }
    public bool Camera { get; set; }
    public string? Sharing { get; set; }
    public int Remote { get; set; }
    /// The error text, or for "noanswer" the callee's name.
    public string? Message { get; set; }

    /// Null for anything that is not an object with a type. A JSON string holding the object is
    /// read too, as a page that posts JSON.stringify(...) sends it.
    public static CallPageEvent? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.String) return Parse(root.GetString());
            if (root.ValueKind != JsonValueKind.Object) return null;
            var e = Json.Parse<CallPageEvent>(root);
            return string.IsNullOrWhiteSpace(e?.Type) ? null : e;
        }
        catch (JsonException) { return null; }
    }
}

/// Rules about calls that the conversation view and the ring follow.
public static class CallLogic
{
    /// People in the call now, each counted once.
    public static int InCallCount(CallInfo call) =>
        (call.Participants ?? []).Where(p => p.LeftAt is null).Select(p => p.UserId).Distinct().Count();

    /// The call running in a conversation (oldest message first), or null. The newest card of
    /// each call decides its state.
    public static CallInfo? LiveCall(IEnumerable<Message> conversation)
    {
        var seen = new HashSet<string>();
        foreach (var m in conversation.Reverse())
        {
            if (m.IsDeleted || m.Meta?.Call is not { } call || !seen.Add(call.Id)) continue;
            if (call.EndedAt is null) return call;
        }
        return null;
    }

    /// A new message with the call card replaced; the original and its meta stay as they were.
    public static Message WithCall(Message m, CallInfo call)
    {
        var copy = m.Copy();
        copy.Meta = m.Meta?.Copy() ?? new MessageMeta();
        copy.Meta.Call = call;
        return copy;
    }

    /// The ring stops when the call ends, or when I answered or declined it elsewhere; someone
    /// else joining does not stop it.
    public static bool StopsRinging(CallInfo call, string meId) =>
        call.EndedAt is not null ||
        (call.Participants ?? []).Any(p => p.UserId == meId && p.LeftAt is null) ||
        (call.DeclinedUserIds ?? []).Contains(meId);
}
