using System.Collections.Generic;
using System.Linq;

namespace Evlevel.Core;

/// <summary>
/// The just-for-me view: every card you're assigned to, across all your
/// boards, bucketed by when it's due.
/// </summary>
public sealed class MyWork
{
    /// <summary>
    /// Each card sits in exactly one bucket, so the lists never share a card and the All sequence
    /// never yields one twice.
    /// </summary>
    public List<MyWorkCard> Overdue  { get; set; } = [];
    public List<MyWorkCard> DueToday { get; set; } = [];
    public List<MyWorkCard> ThisWeek { get; set; } = [];
    public List<MyWorkCard> Upcoming { get; set; } = [];
    public List<MyWorkCard> NoDueDate { get; set; } = [];

    /// <summary>Everything, in bucket order — for counting or flat lists.</summary>
    public IEnumerable<MyWorkCard> All =>
        Overdue.Concat(DueToday).Concat(ThisWeek).Concat(Upcoming).Concat(NoDueDate);
}
