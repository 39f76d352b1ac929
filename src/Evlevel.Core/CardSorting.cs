using System;
using System.Collections.Generic;
using System.Linq;

namespace Evlevel.Core;

/// <summary>
/// How a column's cards are ordered within itself. Distinct from
/// <see cref="GroupBy"/>, which buckets cards into bands — this one reorders
/// the cards inside each group, and works whether or not grouping is on.
/// </summary>
public enum CardSortKey { None, Title, Priority, Due, Points }

public static class CardSorting
{
    /// <summary>
    /// Sorts the cards by <paramref name="key"/>. With
    /// <see cref="CardSortKey.None"/> they're ordered by their list's position
    /// in <paramref name="listOrder"/>. Cards with no value for the sort key
    /// always sink to the end, whatever the direction. Ties keep the order
    /// the cards arrived in.
    /// </summary>
    public static List<CardSummary> Sort(this CardSortKey key, IEnumerable<CardSummary> cards, bool ascending = true,
                                         IReadOnlyDictionary<string, int>? listOrder = null)
    {
        // The index keeps the sort stable: when the key gives no answer, arrival order decides.
        var indexed = cards.Select((c, i) => (Card: c, Index: i)).ToList();
        var sorted = indexed.OrderBy(t => t, Comparer<(CardSummary Card, int Index)>.Create(CompareWithIndex));
        return sorted.Select(t => t.Card).ToList();

        int CompareWithIndex((CardSummary Card, int Index) l, (CardSummary Card, int Index) r) =>
            CompareByKey(l.Card, r.Card) ?? l.Index.CompareTo(r.Index);

        int? CompareByKey(CardSummary a, CardSummary b) => key switch
        {
            CardSortKey.Title => ApplyDirection(string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase)),
            CardSortKey.Priority => CompareNullable<int>(a.Priority is { } ap ? Priorities.Rank(ap) : null,
                                                         b.Priority is { } bp ? Priorities.Rank(bp) : null),
            CardSortKey.Due => CompareNullable(a.DueDate, b.DueDate),
            CardSortKey.Points => CompareNullable(a.StoryPoints, b.StoryPoints),
            _ => CompareNullable(GetListRank(a), GetListRank(b)),
        };

        // With no listOrder, or a list missing from it, the rank is null and that card sinks to
        // the end.
        int? GetListRank(CardSummary c) =>
            listOrder is not null && listOrder.TryGetValue(c.ListId, out var rank) ? rank : null;

        // A zero becomes null so that ties fall through to the index comparison.
        int? ApplyDirection(int r) => r != 0 ? (ascending ? r : -r) : null;

        // Nulls sort last regardless of direction: a direction flip would
        // otherwise interleave them with the real values.
        int? CompareNullable<T>(T? x, T? y) where T : struct, IComparable<T>
        {
            if (x is null && y is null) return null;
            // Null sorts after any value before the direction is applied, so flipping the
            // direction never moves nulls to the front.
            if (x is null) return 1;
            if (y is null) return -1;
            return ApplyDirection(x.Value.CompareTo(y.Value));
        }
    }
}
