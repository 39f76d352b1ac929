using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Boards;

// One workspace's board, held across visits.
//
// Boards used to build and then fully rebuild their state on every render -- every card click,
// drag, menu item -- resetting the filter panel, the quick-add draft and the scroll positions.
public sealed class BoardContext
{
    /// <summary>
    /// Holds view state for one board so that re-rendering does not reset filter, sort, drafts or
    /// scroll positions.
    /// </summary>
    public required AppViewModel App { get; init; }
    public required BoardModel Model { get; init; }
    public BoardFilter Filter { get; } = new();
    public GroupBy GroupBy { get; set; }

    // The draft text of a list's add-a-card row is model state, not view state: a poll or a drag
    // two columns over must not throw away a card the user was part-way through typing.
    public string AddDraft { get; set; } = "";
    /// <summary>
    /// Id of the list whose add-a-card row is open; null when none is.
    /// </summary>
    public string? AddingList { get; set; }

    public required Action<string> NewTask { get; init; }
    public required Action Render { get; init; }
    /// <summary>
    /// Keyed by list id; a list's scroll offset survives re-renders of the board.
    /// </summary>
    public Dictionary<string, Vector> ColumnScroll { get; } = new();
    public Vector BoardScroll { get; set; }
    /// <summary>
    /// Set once when the context is created, then changed only by whoever assigns it.
    /// </summary>
    public DateTime Month { get; set; } = DateTime.Today;

    // The timeline chart is ~1700px against a ~1100px panel; rebuilding the page used to
    // jump it to the left edge every time.
    public double? TimelineScroll { get; set; }
    public CardSortKey Sort { get; set; } = CardSortKey.Due;
    public bool Ascending { get; set; } = true;
    public Vector PageScroll { get; set; }

    /// <summary>
    /// The blocked flag is worked out from the model, so filters can test it without the card
    /// carrying it.
    /// </summary>
    public bool Passes(CardSummary c) => Filter.Matches(c, App.Me?.Id, Model.IsBlocked(c));
    /// <summary>
    /// Builds a fresh list on every read; callers that use it more than once should keep the
    /// result.
    /// </summary>
    public List<CardSummary> Visible => Model.AllCards.Where(Passes).ToList();

    public void Open(string cardId) => App.OpenCardId = cardId;
}
