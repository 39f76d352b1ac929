using System;

namespace Evlevel.Core;

/// <summary>Where a card's due date sits: completed, none, later, today, or behind.</summary>
public static class Due
{
    /// A card that's already done isn't overdue any more, whatever its due date says.
    public static DueStatus Of(DateTimeOffset? due, DateTimeOffset? completedAt, DateTimeOffset? now = null)
    {
        // Checked before the due date, so a finished card never reads as overdue.
        if (completedAt is not null) return DueStatus.Completed;
        if (due is null) return DueStatus.None;
        var today = (now ?? DateTimeOffset.Now).ToLocalTime().Date;
        var day = due.Value.ToLocalTime().Date;
        // Only calendar days are compared, so a card due earlier today is Today, not Overdue.
        return day < today ? DueStatus.Overdue : day == today ? DueStatus.Today : DueStatus.Upcoming;
    }
}
