/*
 * Exercises the board helpers in Evlevel.Core: filtering, sorting, grouping, due status and
 * calendar math. The cards are CardSummary values built by the Card helper with only the fields a
 * case needs. A fixed local Now is passed in explicitly, so date results do not depend on the
 * clock.
 */
using Evlevel.Core;

namespace Evlevel.Tests.Core;

public class BoardLogicTests
{
    /// <summary>
    /// Title is "Card " plus the id, which the query case relies on; a label or user becomes a
    /// one-item list, and is otherwise an empty list.
    /// </summary>
    static CardSummary Card(string id, string list = "l1", Priority? p = null, DateTimeOffset? due = null, string? label = null,
        string? user = null, string type = "TASK", DateTimeOffset? start = null) => new()
    {
        Id = id, Title = "Card " + id, ListId = list, Priority = p, DueDate = due, StartDate = start, Type = type,
        Labels = label is null ? [] : [new LabelLink { Label = new CardLabel { Name = label } }],
        Assignees = user is null ? [] : [new Assignee { UserId = user, User = new UserRef { Id = user, Name = user } }],
    };

    /// <summary>
    /// Built from a local DateTime, so calendar-day comparisons use the machine's zone
    /// consistently.
    /// </summary>
    static readonly DateTimeOffset Now = new(new DateTime(2026, 12, 9, 10, 0, 0, DateTimeKind.Local));

    [Fact]
    public void Filter_counts_chips_and_matches_every_axis()
    {
        var f = new BoardFilter();
        Assert.False(f.IsActive);
        f.Priorities.Add(Priority.HIGH);
        f.Labels.Add("bug");
        f.Due = DueFilter.Week;
        // Priority, label and due each count as one chip, giving 3; the query and OnlyMine set
        // below count none, yet they still make the filter active.
        Assert.Equal(3, f.ActiveCount);
        // The label matches despite different case ("Bug" against "bug"); a card due in two days
        // is inside Week, while one due in nine days is not.
        Assert.True(f.Matches(Card("a", p: Priority.HIGH, due: Now.AddDays(2), label: "Bug"), null, now: Now));
        Assert.False(f.Matches(Card("b", p: Priority.LOW, due: Now.AddDays(2), label: "Bug"), null, now: Now));
        Assert.False(f.Matches(Card("c", p: Priority.HIGH, due: Now.AddDays(9), label: "Bug"), null, now: Now));
        f.Clear();
        // "card a" matches the title "Card a", so the query ignores case.
        f.Query = "card a";
        f.OnlyMine = true;
        Assert.Equal(0, f.ActiveCount);
        Assert.True(f.IsActive);
        Assert.True(f.Matches(Card("a", user: "me"), "me"));
        Assert.False(f.Matches(Card("a", user: "you"), "me"));
        f.BlockedOnly = true;
        // With BlockedOnly set, the card matches only when the caller passes blocked as true.
        Assert.True(f.Matches(Card("a", user: "me"), "me", blocked: true));
        Assert.False(f.Matches(Card("a", user: "me"), "me"));
    }

    [Fact]
    public void Sort_puts_missing_values_last_in_both_directions_and_keeps_ties()
    {
        var cards = new[] { Card("a", p: null), Card("b", p: Priority.LOW), Card("c", p: Priority.CRITICAL), Card("d", p: Priority.LOW) };
        // Ascending puts CRITICAL first, the two LOW cards keep their input order (b before d),
        // and the card with no priority stays last in both directions.
        Assert.Equal(["c", "b", "d", "a"], CardSortKey.Priority.Sort(cards).Select(c => c.Id));
        Assert.Equal(["b", "d", "c", "a"], CardSortKey.Priority.Sort(cards, ascending: false).Select(c => c.Id));
        // With no sort key, the list order decides; l9 is missing from the map, so its card goes
        // last.
        var byList = CardSortKey.None.Sort([Card("x", "l2"), Card("y", "l9"), Card("z", "l1")], listOrder: new Dictionary<string, int> { ["l1"] = 0, ["l2"] = 1 });
        Assert.Equal(["z", "x", "y"], byList.Select(c => c.Id));
    }

    [Fact]
    public void Grouping_buckets_by_axis_with_the_empty_bucket_last()
    {
        var cards = new[] { Card("a", user: "Zoe"), Card("b"), Card("c", user: "amy"), Card("d", p: Priority.HIGH, type: "BUG") };
        Assert.Equal(["all"], GroupBy.None.Groups(cards).Select(g => g.Key));
        // Assignee groups are ordered ignoring case (amy before Zoe), and the cards without an
        // assignee form the last group.
        Assert.Equal(["amy", "Zoe", "Unassigned"], GroupBy.Assignee.Groups(cards).Select(g => g.Title));
        // Keys differ from titles: the group of cards with no priority has the key "~".
        Assert.Equal(["HIGH", "~"], GroupBy.Priority.Groups(cards).Select(g => g.Key));
        Assert.Equal(["Bug", "Task"], GroupBy.Type.Groups(cards).Select(g => g.Title));
        Assert.Equal(new[] { "Label", "No grouping" }, new[] { GroupBy.Label.Label(), GroupBy.None.Label() });
    }

    [Fact]
    public void Due_status_compares_calendar_days_and_completion_wins()
    {
        // A completion time wins even when the due time has already passed.
        Assert.Equal(DueStatus.Completed, Due.Of(Now.AddDays(-3), Now, Now));
        Assert.Equal(DueStatus.None, Due.Of(null, null, Now));
        // Two hours before Now is still the same calendar day, so the result is Today, not
        // Overdue.
        Assert.Equal(DueStatus.Today, Due.Of(Now.AddHours(-2), null, Now));
        Assert.Equal(DueStatus.Overdue, Due.Of(Now.AddDays(-1), null, Now));
        Assert.Equal(DueStatus.Upcoming, Due.Of(Now.AddDays(1), null, Now));
    }

    [Fact]
    public void Calendar_grid_moves_and_timeline_bars()
    {
        // 42 cells make six weeks of seven days; the grid starts on the Monday on or before the
        // first of the month, here the day before it.
        var grid = CalendarMath.MonthGrid(new DateTime(2026, 12, 1), DayOfWeek.Monday);
        Assert.Equal(42, grid.Count);
        Assert.Equal(new DateTime(2026, 11, 30), grid[0]);
        // Move keeps the time of day and takes the new date; with no time to keep, it uses noon.
        var moved = CalendarMath.Move(new DateTimeOffset(new DateTime(2026, 1, 5, 9, 30, 0, DateTimeKind.Local)), new DateTime(2026, 2, 1));
        Assert.Equal(new DateTime(2026, 2, 1, 9, 30, 0), moved.LocalDateTime);
        Assert.Equal(12, CalendarMath.Move(null, new DateTime(2026, 2, 1)).LocalDateTime.Hour);
        var origin = new DateTime(2026, 12, 1);
        var at = (int d) => new DateTimeOffset(origin.AddDays(d));
        // The bar is (start offset, length in days, both ends counted): days 2 to 5 give (2, 4); a
        // start after the due date gives a one-day bar at the due date; no dates give no bar.
        Assert.Equal((2, 4), CalendarMath.Bar(Card("a", start: at(2), due: at(5)), origin));
        Assert.Equal((5, 1), CalendarMath.Bar(Card("b", start: at(9), due: at(5)), origin));
        Assert.Null(CalendarMath.Bar(Card("c"), origin));
        // One card due on day 3 gives a range starting a week before the origin and spanning 28
        // days.
        Assert.Equal((origin.AddDays(-7), 28), CalendarMath.TimelineRange([Card("d", due: at(3))], origin));
    }
}
