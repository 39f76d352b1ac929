using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evlevel.Core;

/// <summary>
/// Date arithmetic for the board's Calendar/Timeline views. "Today" can be
/// passed in rather than read from the clock, so the grid/spread logic is
/// testable without a UI.
/// </summary>
public static class CalendarMath
{
    /// <summary>
    /// The 42 cells (6 weeks × 7 days) of a calendar page for
    /// <paramref name="month"/>, starting at the first displayed day — i.e.
    /// padded so the page always renders as a full 6-row grid and the month's
    /// own days fall wherever they naturally land. Always 42 cells even when
    /// the month itself would only need 5 rows: that keeps a month picker's
    /// height stable as you flip between months.
    /// </summary>
    public static List<DateTime> MonthGrid(DateTime month, DayOfWeek? firstDay = null)
    {
        var first = new DateTime(month.Year, month.Month, 1);
        var week = firstDay ?? CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        // Days to step back to the week's first day; the +7 keeps the result non-negative. For a
        // month starting Wednesday with Monday first, (3-1+7)%7 = 2.
        var offset = ((int)first.DayOfWeek - (int)week + 7) % 7;
        var start = first.AddDays(-offset);
        // 42 cells always reach past the month's last day, since at most six days sit before the
        // 1st and no month exceeds 31 days.
        return Enumerable.Range(0, 42).Select(i => start.AddDays(i)).ToList();
    }

    /// <summary>Whole days from <paramref name="a"/> to <paramref name="b"/>, date-only (time-of-day ignored).</summary>
    public static int Days(DateTime a, DateTime b) => (int)Math.Round((b.Date - a.Date).TotalDays);

    /// <summary>
    /// Reschedules a card to <paramref name="day"/>, keeping its existing
    /// time-of-day rather than resetting it to midnight. Falls back to noon
    /// when the card has no time yet.
    /// </summary>
    public static DateTimeOffset Move(DateTimeOffset? original, DateTime day)
    {
        // Time of day is read in local time, so the card keeps the same wall-clock time on the new
        // day.
        var tod = original?.ToLocalTime().TimeOfDay ?? TimeSpan.FromHours(12);
        return new DateTimeOffset(DateTime.SpecifyKind(day.Date + tod, DateTimeKind.Local));
    }

    /// <summary>
    /// The date range a timeline view should draw: starts a week before the
    /// earliest date involved (so nothing sits flush against the edge) and
    /// runs at least four weeks, growing past that again only if the content
    /// itself demands it.
    /// </summary>
    public static (DateTime Start, int Days) TimelineRange(IEnumerable<CardSummary> cards, DateTime? today = null)
    {
        var now = today ?? DateTime.Today;
        var dates = cards.SelectMany(c => new DateTimeOffset?[] { c.StartDate, c.DueDate })
                         .Where(d => d.HasValue).Select(d => d!.Value.ToLocalTime().Date)
                         .Append(now.Date).ToList();
        var min = dates.Min();
        var max = dates.Max();
        var start = min.AddDays(-7);
        // 15 days of padding after the last date; e.g. dates spanning 10 days give 7+10+15 = 32
        // days.
        var span = Math.Max(28, Days(start, max) + 15);
        return (start, span);
    }

    /// <summary>
    /// Where a card's bar begins and how long it runs, in days from
    /// <paramref name="origin"/> — null when the card has no date at all to
    /// plot. A card with only a due date gets a single-day bar on that date;
    /// one with only a start date a single-day bar as well, so every card
    /// with any dates appears somewhere rather than disappearing.
    /// </summary>
    public static (int StartOffset, int LengthDays)? Bar(CardSummary c, DateTime origin)
    {
        // Due date is the end when it exists; otherwise the start date stands in as a one-day bar.
        if ((c.DueDate ?? c.StartDate) is not { } end) return null;
        var endDay = end.ToLocalTime().Date;
        var startDay = c.StartDate is { } s ? s.ToLocalTime().Date : (DateTime?)null;
        // If the start falls after the due date, the bar collapses to the due day and its length
        // never drops below one.
        var barStart = startDay is { } sd && sd < endDay ? sd : endDay;
        return (Days(origin, barStart), Days(barStart, endDay) + 1);
    }
}
