using System;
using System.Collections.Generic;
using System.Linq;

namespace Evlevel.Core;

/// <summary>
/// A time-boxed cadence on a board, with its pipeline — the cards committed
/// for the iteration.
/// </summary>
public sealed class Sprint
{
    public string  Id     { get; set; } = "";
    public string  Name   { get; set; } = "";
    public string? Goal   { get; set; }
    public string  Status { get; set; } = "";
    public DateTimeOffset StartDate { get; set; }
    public DateTimeOffset EndDate   { get; set; }

    /// <summary>
    /// Null and empty both count as no commitment: Progress then gives (0, 0) and Contains gives
    /// false.
    /// </summary>
    public List<SprintCard>? Cards { get; set; }

    /// <summary>A card committed to this sprint.</summary>
    public sealed class SprintCard
    {
        public string CardId { get; set; } = "";
        /// Explicit completed flag, independent of where the card sits.
        public bool?  Completed { get; set; }
        public CardRef? Card { get; set; }

        /// "Done" is the explicit completed flag or, failing that, the card
        /// already sitting in the board's Done list. Either counts.
        public bool IsDone => Completed == true || ListKind.IsDone(Card?.List?.Title);
    }

    /// <summary>
    /// Compared by id alone, so a SprintCard with no Card attached still counts as committed.
    /// </summary>
    public bool Contains(string cardId) => Cards?.Any(c => c.CardId == cardId) == true;

    /// <summary>How far through the commitment the sprint is: (done, total).</summary>
    public (int Done, int Total) Progress =>
        (Cards?.Count(c => c.IsDone) ?? 0, Cards?.Count ?? 0);

    /// <summary>
    /// Whole days from today to the end date — negative once past.
    /// </summary>
    public int DaysLeft(DateTimeOffset? now = null)
    {
        // Both ends drop to local calendar dates, so a sprint ending tonight reads 0 all day and
        // flips to -1 after midnight.
        var n = (now ?? DateTimeOffset.Now).ToLocalTime().Date;
        return CalendarMath.Days(n, EndDate.ToLocalTime().Date);
    }
}
