using System;
using System.Collections.Generic;
using System.Linq;

namespace Evlevel.Core;

public enum DueFilter { Overdue, Today, Week, NoDate }

public static class DueFilters
{
    public static string Label(this DueFilter d) => d switch
    {
        DueFilter.Overdue => "Overdue",
        DueFilter.Today => "Due today",
        DueFilter.Week => "Due this week",
        _ => "No due date",
    };
}

/// <summary>
/// Which cards a board shows. Filters only — nothing here reorders or regroups
/// anything — and nil/empty on any axis means that axis doesn't filter.
/// </summary>
public sealed class BoardFilter
{
    /// Search, matched against the title, description and label names.
    public string Query { get; set; } = "";

    public HashSet<string> Assignees { get; set; } = [];
    public HashSet<Priority> Priorities { get; set; } = [];
    public HashSet<string> Labels { get; set; } = [];
    public DueFilter? Due { get; set; }

    /// Only cards that are blocked.
    public bool BlockedOnly { get; set; }

    /// Narrow to cards I'm the assignee of.
    public bool OnlyMine { get; set; }

    /// The filter chips that are on, one per selected value; search and My cards are not chips.
    public int ActiveCount => Assignees.Count + Priorities.Count + Labels.Count + (Due is null ? 0 : 1) + (BlockedOnly ? 1 : 0);

    /// True if any filter chip, the search field or the My-cards intent is on.
    public bool IsActive => ActiveCount > 0 || Query.Trim().Length > 0 || OnlyMine;

    /// <summary>
    /// Leaves the search text and OnlyMine alone; ClearAll resets those as well.
    /// </summary>
    public void Clear()
    {
        Assignees.Clear(); Priorities.Clear(); Labels.Clear();
        Due = null; BlockedOnly = false;
    }

    public void ClearAll()
    {
        Clear();
        Query = "";
        OnlyMine = false;
    }

    public bool Matches(CardSummary c, string? me, bool blocked = false, DateTimeOffset? now = null)
    {
        // Matching is case-insensitive: the query is lowered here and the haystack is lowered
        // below.
        var q = Query.Trim().ToLowerInvariant();
        var labelNames = (c.Labels ?? []).Select(l => l.Label.Name.ToLowerInvariant()).ToList();
        if (q.Length > 0)
        {
            var hay = string.Join(" ", new[] { c.Title, c.Description ?? "" }.Concat(labelNames)).ToLowerInvariant();
            if (!hay.Contains(q)) return false;
        }
        var assigneeIds = (c.Assignees ?? []).Select(a => a.UserId).ToHashSet();
        // With no current user known, OnlyMine is ignored instead of hiding every card.
        if (OnlyMine && me is not null && !assigneeIds.Contains(me)) return false;
        if (Assignees.Count > 0 && !Assignees.Overlaps(assigneeIds)) return false;
        // Once a priority filter is on, a card without a priority never matches.
        if (Priorities.Count > 0 && !(c.Priority is Priority p && Priorities.Contains(p))) return false;
        // Label names were lowered above, so this filter matches only if its stored names are
        // lowercase too.
        if (Labels.Count > 0 && !Labels.Overlaps(labelNames)) return false;
        if (Due is DueFilter d)
        {
            var today = (now ?? DateTimeOffset.Now).ToLocalTime().Date;
            var day = c.DueDate?.ToLocalTime().Date;
            var hit = d switch
            {
                DueFilter.NoDate => day is null,
                DueFilter.Overdue => day is DateTime x && x < today,
                DueFilter.Today => day == today,
                _ => day is DateTime x && x >= today && x < today.AddDays(7),
            };
            if (!hit) return false;
        }
        // The caller's blocked flag or any BlockedBy entry is enough to pass.
        if (BlockedOnly && !blocked && ((c.BlockedBy ?? []).Count == 0)) return false;
        return true;
    }
}
