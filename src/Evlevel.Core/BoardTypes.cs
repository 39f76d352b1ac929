namespace Evlevel.Core;

/// The axis a board's cards are banded by; None is the plain board.
public enum GroupBy { None, Priority, Type, Assignee, Label }

/// One band of cards: Key is "all", "~" for the band with no value, or the axis value.
public sealed record CardGroup(string Key, string Title, List<CardSummary> Cards);

public enum DueStatus { Completed, None, Upcoming, Today, Overdue }

/// A card as a chat unfurl shows it. Priority is the server's name, such as "HIGH".
public sealed class ChatCardSummary
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Priority { get; set; }
    public DateTimeOffset? DueDate { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}

/// A board's lists, for picking where a task made from a message goes.
public sealed class ChatTaskBoard
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public List<ListRef> Lists { get; set; } = [];

    public sealed class ListRef
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public double Position { get; set; }
    }
}

public sealed class CreatedCard
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
}

/// An epic's fields to create or change. A null field is left out, so it keeps its value.
public sealed record EpicDraft(string? Title, string? Description, string? Color, string? Status, DateTimeOffset? TargetDate)
{
    public string ToJson()
    {
        var o = new JsonBody();
        if (Title is not null) o["title"] = Title;
        if (Description is not null) o["description"] = Description;
        if (Color is not null) o["color"] = Color;
        if (Status is not null) o["status"] = Status;
        if (TargetDate is { } d) o["targetDate"] = Json.Iso(d);
        return o.ToString();
    }
}
