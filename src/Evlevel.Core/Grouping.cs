using System;
using System.Collections.Generic;
using System.Linq;

namespace Evlevel.Core;

/// <summary>
/// How a board's cards are divided into bands. Pure presentation.
/// </summary>
public static class Grouping
{
    public static string Label(this GroupBy g) => g switch
    {
        GroupBy.None => "No grouping",
        _ => g.ToString(),
    };

    /// <summary>
    /// Buckets cards by the given axis. A card with several assignees or
    /// labels lands in each of them; cards with none land together under an
    /// "Unassigned"/"No label" bucket rather than being dropped.
    /// </summary>
    public static List<CardGroup> Groups(this GroupBy by, IEnumerable<CardSummary> cards)
    {
        var all = cards.ToList();
        if (by == GroupBy.None)
        {
            // One bucket holding every card in its arrival order, with no sorting.
            return [new CardGroup("all", "All cards", all)];
        }

        var order = new List<string>();
        var titles = new Dictionary<string, string>();
        var buckets = new Dictionary<string, List<CardSummary>>();
        void AddCard(string key, string title, CardSummary c)
        {
            // The first card seen fixes both the bucket's place in order and its title.
            if (!buckets.ContainsKey(key))
            {
                order.Add(key);
                titles[key] = title;
                buckets[key] = [];
            }
            buckets[key].Add(c);
        }

        foreach (var c in all)
        {
            switch (by)
            {
                case GroupBy.Priority:
                    // "~" is the key for the no-value bucket; every axis reuses it so the ordering
                    // step can put it last.
                    var p = c.Priority?.ToString() ?? "~";
                    AddCard(p, c.Priority is Priority pp ? Priorities.Label(pp) : "No priority", c);
                    break;
                case GroupBy.Type:
                    AddCard(c.Kind.ToString(), CardTypes.Label(c.Kind), c);
                    break;
                case GroupBy.Assignee:
                {
                    var assignees = c.Assignees ?? [];
                    if (assignees.Count == 0) AddCard("~", "Unassigned", c);
                    foreach (var a in assignees) AddCard(a.UserId, a.User.Name, c);
                    break;
                }
                case GroupBy.Label:
                {
                    var labels = c.Labels ?? [];
                    if (labels.Count == 0) AddCard("~", "No label", c);
                    // The key is lowercased, so "Bug" and "bug" share one bucket titled after
                    // whichever came first.
                    foreach (var l in labels) AddCard(l.Label.Name.ToLowerInvariant(), l.Label.Name, c);
                    break;
                }
            }
        }

        // Order by the axis's own rank rather than insertion order: priority
        // by its rank, type in the enum's order, and for assignee/label a
        // case-insensitive sort by title with the empty bucket last.
        var s = by switch
        {
            GroupBy.Priority => order.OrderBy(k =>
                Priorities.Parse(k) is Priority p ? Priorities.Rank(p) : 9),
            GroupBy.Type => order.OrderBy(k =>
                Enum.TryParse<CardType>(k, out var t) ? (int)t : 9),
            _ => order
                .OrderBy(k => k == "~" ? 1 : 0)
                .ThenBy(titles.GetValueOrDefault, StringComparer.CurrentCultureIgnoreCase),
        };
        // Buckets are only made when a card lands in them, so empty groups never appear.
        return s.Select(k => new CardGroup(k, titles[k], buckets[k])).ToList();
    }
}
