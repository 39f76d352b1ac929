/*
 * Plain records and enums for boards, lists, cards, members, labels, card activity and user search
 * results, plus two payload records for creating cards and patching lists. Of these, only
 * NewCardPayload builds its own JSON body: it starts from the two required fields and adds each
 * optional field only when it holds a value.
 */
using System.Text.Json;

namespace Evlevel.Core;

internal sealed record HttpCall(HttpMethod Method, string Url, string? Body, string Op);

public enum BoardStatus { active, archived }
public enum Role { owner, admin, member, viewer, guest }
public enum MemberStatus { pending, active, removed }
public enum CardActivityKind { comment, system }

public sealed record Board(string Id, string Title, string OrganizationId, BoardStatus Status, int Position, DateTime? UpdatedAt);
public sealed record BoardList(string Id, string BoardId, string Title, string? Color, int Position, int? WipLimit, bool Archived);
public sealed record Card(string Id, string BoardId, string ListId, string? DisplayId, string Title, string? Description, Priority Priority, CardType Type, DateTime? StartDate, DateTime? DueDate, string? AssigneeId, List<string> LabelIds, int? StoryPoints, int Position);
public sealed record BoardMember(string Id, string BoardId, string? UserId, Role Role, MemberStatus Status);
public sealed record BoardLabel(string Id, string BoardId, string Name, string Color);
/// <summary>
/// Labels is nullable while the other collections are not, so code reading it must handle a missing
/// label list.
/// </summary>
public sealed record BoardWithData(Board Board, List<BoardList> Lists, List<Card> Cards, List<BoardMember> Members, List<BoardLabel>? Labels);
public sealed record CardActivityAuthor(string? UserId, string? Name, string? Handle, string? AvatarUrl);
public sealed record CardActivityEntry(string Id, string? UserId, CardActivityKind Type, string Text, DateTime CreatedAt, CardActivityAuthor? Author);
public sealed record UserSearchResult(string Id, string Name, string Handle, string? AvatarUrl, bool IsMember);

public sealed record NewCardPayload(string ListId, string Title, string? Description = null, Priority? Priority = null, CardType? Type = null, DateTimeOffset? StartDate = null, DateTimeOffset? DueDate = null, int? StoryPoints = null)
{
    /// <summary>
    /// For example, ListId "l1", Title "Fix", StoryPoints 3 and everything else null yields a body
    /// with only listId, title and storyPoints.
    /// </summary>
    public string ToJson()
    {
        var o = new JsonBody { ["listId"] = ListId, ["title"] = Title };
        // Both a null and an empty description are omitted rather than sent.
        if (!string.IsNullOrEmpty(Description)) o["description"] = Description;
        // Priority is written by its enum name through ToString, while Type goes through
        // CardTypes.Api, so the two are converted differently.
        if (Priority is { } p) o["priority"] = p.ToString();
        if (Type is { } t) o["type"] = CardTypes.Api(t);
        // Both dates go through Json.Iso, and a null date leaves its key out of the body.
        if (StartDate is { } s) o["startDate"] = Json.Iso(s);
        if (DueDate is { } d) o["dueDate"] = Json.Iso(d);
        // Zero story points are still sent. Only null leaves the field out.
        if (StoryPoints is { } n) o["storyPoints"] = n;
        return o.ToString();
    }
}

public sealed record ListPatch(string? Title = null, string? Color = null, int? WipLimit = null);
