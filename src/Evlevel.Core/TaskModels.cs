using System.Text.Json.Serialization;

namespace Evlevel.Core;

/// A member assigned to a card.
public sealed class Assignee
{
    public string UserId { get; set; } = "";
    public UserRef User { get; set; } = new();
}

/// A label attached to a card.
public sealed class CardLabel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
}

/// Join row linking a label to a card.
public sealed class LabelLink
{
    public string LabelId { get; set; } = "";
    public CardLabel Label { get; set; } = new();
}

/// How a card repeats. `Frequency` is one of the constants; the rest carry the options it needs.
public sealed class RecurrenceRule
{
    public const string Daily = "daily";
    public const string Weekly = "weekly";
    public const string Monthly = "monthly";
    public const string Custom = "custom";

    /// <summary>
    /// Summary words any value other than daily or monthly, including custom, in weeks.
    /// </summary>
    public string Frequency { get; set; } = Weekly;

    /// Every N days/weeks/months. Null or less than 1 means 1.
    public int? Interval { get; set; } = 1;

    /// <summary>
    /// Day numbers start at 0 for Sunday. Summary skips values outside 0–6, but ToJson still sends
    /// them.
    /// </summary>
    public List<int>? DaysOfWeek { get; set; }

    public string? EndDate { get; set; }

    /// A detached copy, so lists don't share rule objects.
    public RecurrenceRule Copy() => new()
    {
        Frequency = Frequency,
        Interval = Interval,
        DaysOfWeek = DaysOfWeek?.ToList(),
        EndDate = EndDate,
    };

    /// The rule in words: "Daily", "Every 2 weeks on Mon, Wed", "Monthly".
    public string Summary
    {
        get
        {
            // A null, zero or negative Interval reads as 1 here. ToJson still sends the stored
            // value.
            var n = Math.Max(1, Interval ?? 1);
            var desc = Frequency switch
            {
                Daily => n == 1 ? "Daily" : $"Every {n} days",
                Monthly => n == 1 ? "Monthly" : $"Every {n} months",
                _ => n == 1 ? "Weekly" : $"Every {n} weeks",
            };
            var names = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedDayNames;
            // Days are sorted but duplicates are not removed. Weekly, interval 2, days [3, 1, 9]
            // gives "Every 2 weeks on Mon, Wed".
            var days = (DaysOfWeek ?? new()).Where(d => d is >= 0 and < 7).Order().Select(d => names[d]).ToList();
            // Days are shown only for weekly and custom rules.
            return days.Count > 0 && Frequency is not (Daily or Monthly)
                ? $"{desc} on {string.Join(", ", days)}"
                : desc;
        }
    }

    /// JSON object for a request body; fields left unset are omitted.
    public Dictionary<string, object?> ToJson()
    {
        var json = new Dictionary<string, object?> { ["frequency"] = Frequency };
        // Null fields are left out, not sent as null. The DaysOfWeek list goes in as the same
        // instance rather than a copy.
        if (Interval is { } n) json["interval"] = n;
        if (DaysOfWeek is { } days) json["daysOfWeek"] = days;
        if (EndDate is { } end) json["endDate"] = end;
        return json;
    }
}

/// A card that is blocking the card this link belongs to.
public sealed class BlockerLink
{
    public string BlockerId { get; set; } = "";
    public CardRef? Blocker { get; set; }
}

/// A compact card reference.
public sealed class CardRef
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Type { get; set; }
    public string? Priority { get; set; }
    public int? StoryPoints { get; set; }
    public DateTimeOffset? DueDate { get; set; }
    public TitleRef? List { get; set; }
}

public sealed class TitleRef
{
    public string Title { get; set; } = "";
    public string? Name { get; set; }

}

/// Aggregate counts for cheap card footers.
public sealed class CardCounts
{
    public int? Comments { get; set; }
    public int? Attachments { get; set; }
    public int? Cards { get; set; }
}

/// File metadata.
public sealed class CardAttachment
{
    public string Id { get; set; } = "";
    public string Filename { get; set; } = "";
    public string FileUrl { get; set; } = "";
    public long? FileSize { get; set; }
    public string? MimeType { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public UserRef? UploadedBy { get; set; }

    /// True when it should render as an inline image; otherwise it is a file link.
    /// Prefers the recorded MIME type and falls back to the filename extension.
    public bool IsImage
    {
        get
        {
            // The prefix check is case-sensitive. Any other MIME type still falls through to the
            // extension check, so "photo.PNG" sent as "application/octet-stream" counts as an
            // image.
            if (MimeType?.StartsWith("image/") == true) return true;
            string[] exts = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };
            // A filename with no extension gives "", which matches nothing.
            return exts.Contains(Path.GetExtension(Filename).ToLowerInvariant());
        }
    }
}

/// Naming and detection for pull-request providers.
public static class PullRequests
{
    /// The API path segment.
    public static string Path(this PullRequestProvider p) => p switch
    {
        PullRequestProvider.GitHub => "github-links",
        PullRequestProvider.AzureDevOps => "azuredevops-links",
        _ => "bitbucket-links",
    };

    public static string Label(this PullRequestProvider p) => p switch
    {
        PullRequestProvider.GitHub => "GitHub",
        PullRequestProvider.AzureDevOps => "Azure DevOps",
        _ => "Bitbucket",
    };

    /// The provider that serves a PR URL, or null when unrecognised.
    public static PullRequestProvider? Detect(string url)
    {
        // Matches anywhere in the URL, checked in this order, so a URL that names two hosts
        // resolves to the first match. The url must not be null.
        var u = url.ToLowerInvariant();
        if (u.Contains("github.com")) return PullRequestProvider.GitHub;
        if (u.Contains("dev.azure.com") || u.Contains("visualstudio.com")) return PullRequestProvider.AzureDevOps;
        if (u.Contains("bitbucket.org")) return PullRequestProvider.Bitbucket;
        return null;
    }
}

/// Pull request metadata.
public sealed class PullRequestLink
{
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Status { get; set; }
    public int? PrNumber { get; set; }
    public int? PrId { get; set; }
    public string? Repo { get; set; }
    public string? RepoPath { get; set; }
    public string? RepoSlug { get; set; }
    /// <summary>
    /// PrNumber takes precedence over PrId when both are set.
    /// </summary>
    public int? Number => PrNumber ?? PrId;
    /// <summary>
    /// Falls back from Repo to RepoSlug, then to RepoPath.
    /// </summary>
    public string? Repository => Repo ?? RepoSlug ?? RepoPath;
}

/// Wiki page metadata.
public sealed class WikiPageRef
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Emoji { get; set; }
    public string? SpaceId { get; set; }
    public TitleRef? Space { get; set; }
}

/// A wiki page linked to a card.
public sealed class WikiLink
{
    public string Id { get; set; } = "";
    public string PageId { get; set; } = "";
    public WikiPageRef? Page { get; set; }
}

/// A card in the workspace archive, with the list it was archived from.
public sealed class ArchivedCard
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string ListId { get; set; } = "";
    public DateTimeOffset? UpdatedAt { get; set; }
    public TitleRef? List { get; set; }
}

/// Presigned upload response.
public sealed class PresignedUpload
{
    public string UploadUrl { get; set; } = "";
    public string S3Key { get; set; } = "";
    public string FileUrl { get; set; } = "";
}

/// Card summary as returned by lists/search.
public sealed class CardSummary
{
    public string Id { get; set; } = "";
    public string ListId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>
    /// The raw string is what gets serialized, so a priority this code doesn't know survives a
    /// round trip. The Priority property only reads and writes it.
    /// </summary>
    [JsonPropertyName("priority")]
    public string? PriorityName { get; set; }

    /// Card type. The API sends one of its own names; null is treated as a task.
    public string? Type { get; set; }
    public DateTimeOffset? StartDate { get; set; }
    public DateTimeOffset? DueDate { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public int? StoryPoints { get; set; }
    public double Position { get; set; }
    public List<Assignee>? Assignees { get; set; }
    public List<LabelLink>? Labels { get; set; }
    public int? ChecklistTotal { get; set; }
    public int? ChecklistDone { get; set; }
    public string? EpicEntityId { get; set; }
    public RecurrenceRule? RecurrenceRule { get; set; }
    public List<BlockerLink>? BlockedBy { get; set; }
    [JsonPropertyName("_count")]
    public CardCounts? Count { get; set; }

    /// <summary>
    /// The setter stores the enum name, such as "HIGH", and null clears it. The getter gives null
    /// for text it can't parse.
    /// </summary>
    [JsonIgnore]
    public Priority? Priority { get => Priorities.Parse(PriorityName); set => PriorityName = value?.ToString(); }

    /// The card's type; anything unrecognised is treated as a task.
    [JsonIgnore]
    public CardType Kind => CardTypes.Parse(Type);

    /// True when an undone card is past its due date.
    public bool IsOverdue(DateTimeOffset? now = null) =>
        DueDate is { } due && CompletedAt is null && due.ToLocalTime().Date < (now ?? DateTimeOffset.Now).ToLocalTime().Date;

    /// <summary>
    /// Shallow copy: the assignee, label and blocker lists and the RecurrenceRule are shared with
    /// the original.
    /// </summary>
    public CardSummary Copy() => (CardSummary)MemberwiseClone();
}

/// A list (column) on a board.
public sealed class CardList
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public double Position { get; set; }
    public string? Color { get; set; }
    public int? WipLimit { get; set; }
    public List<CardSummary> Cards { get; set; } = new();

    /// True when the list has more cards than its WIP limit allows.
    public bool OverLimit => WipLimit is > 0 && Cards.Count > WipLimit;

    public CardList Copy()
    {
        // A new Cards list means adding or removing cards doesn't touch the original. The
        // CardSummary objects themselves are still shared.
        var l = (CardList)MemberwiseClone();
        l.Cards = Cards.ToList();
        return l;
    }
}

/// Full board payload: lists with their cards.
public sealed class BoardDetail
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string Title { get; set; } = "";
    public List<CardList> Lists { get; set; } = new();

    /// A copy with its own lists and card collections.
    public BoardDetail Copy()
    {
        var b = (BoardDetail)MemberwiseClone();
        // Each list gets its own card collection through CardList.Copy. Cards are still the same
        // instances.
        b.Lists = Lists.Select(l => l.Copy()).ToList();
        return b;
    }
}

public sealed class ChecklistItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public bool IsComplete { get; set; }
    public double Position { get; set; }
}

public sealed class Checklist
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public List<ChecklistItem> Items { get; set; } = new();
}

public sealed class Comment
{
    public string Id { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public UserRef Author { get; set; } = new();
    public string? AuthorId { get; set; }
}

public sealed class Activity
{
    public string Id { get; set; } = "";
    public string ActionType { get; set; } = "";
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public UserRef? User { get; set; }
}

public sealed class BoardRef
{
    public string Id { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
}

/// Full card payload.
public sealed class CardDetail
{
    public string Id { get; set; } = "";
    public string ListId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    [JsonPropertyName("priority")]
    public string? PriorityName { get; set; }

    /// Card type. The API sends one of its own names; null is treated as a task.
    public string? Type { get; set; }
    public DateTimeOffset? StartDate { get; set; }
    public DateTimeOffset? DueDate { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public int? StoryPoints { get; set; }
    public BoardRef? Board { get; set; }
    public string? BoardId { get; set; }
    public List<Assignee> Assignees { get; set; } = new();
    public List<LabelLink> Labels { get; set; } = new();
    public List<Checklist> Checklists { get; set; } = new();
    public List<Comment> Comments { get; set; } = new();
    public List<Activity>? Activities { get; set; }
    public bool? IsArchived { get; set; }
    public int? Estimate { get; set; }
    public int? TimeSpent { get; set; }
    public RecurrenceRule? RecurrenceRule { get; set; }
    public string? ApprovalStatus { get; set; }
    public string? ApprovalNotes { get; set; }
    public string? EpicEntityId { get; set; }
    public List<CardAttachment>? Attachments { get; set; }
    public List<PullRequestLink>? GithubLinks { get; set; }
    public List<PullRequestLink>? AzureDevOpsLinks { get; set; }
    public List<PullRequestLink>? BitbucketLinks { get; set; }
    public List<BlockerLink>? BlockedBy { get; set; }
    public List<WikiLink>? WikiLinks { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }

    /// <summary>
    /// Same mapping as CardSummary.Priority: unknown text reads as null.
    /// </summary>
    [JsonIgnore]
    public Priority? Priority { get => Priorities.Parse(PriorityName); set => PriorityName = value?.ToString(); }

    /// The card's type; anything unrecognised is treated as a task.
    [JsonIgnore]
    public CardType Kind => CardTypes.Parse(Type);

    /// <summary>
    /// An explicit BoardId wins over the nested Board.
    /// </summary>
    [JsonIgnore]
    public string? BoardKey => BoardId ?? Board?.Id;

    /// Every pull-request link, tagged with the provider that owns it.
    public IEnumerable<(PullRequestProvider Provider, PullRequestLink Link)> PullRequests =>
        (GithubLinks ?? new()).Select(l => (PullRequestProvider.GitHub, l))
        .Concat((AzureDevOpsLinks ?? new()).Select(l => (PullRequestProvider.AzureDevOps, l)))
        .Concat((BitbucketLinks ?? new()).Select(l => (PullRequestProvider.Bitbucket, l)));

    /// Flattened checklist items.
    public List<ChecklistItem> ChecklistItems =>
        Checklists.SelectMany(c => c.Items.OrderBy(i => i.Position)).ToList();
}

/// A card assigned to me.
public sealed class MyWorkCard
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string BoardId { get; set; } = "";
    public string BoardTitle { get; set; } = "";
    public string ListTitle { get; set; } = "";
    [JsonPropertyName("priority")]
    public string? PriorityName { get; set; }
    public DateTimeOffset? DueDate { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }

    /// <summary>
    /// Read-only here; the stored string is never rewritten.
    /// </summary>
    [JsonIgnore]
    public Priority? Priority => Priorities.Parse(PriorityName);
}
