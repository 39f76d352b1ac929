using System.Text.Json;
using Evlevel.Core;

namespace Evlevel.App.Boards;

/// <summary>
/// Everything a board window shows: the board, its active sprint, its epics and who is
/// viewing it.
/// </summary>
public sealed class BoardModel
{
    private CancellationTokenSource? reload;

    public BoardModel(string id, ViewModels.AppViewModel app)
    {
        Id = id;
        App = app;
        Epics = [];
        Viewers = [];
        BlockedIds = [];
    }

    public string Id { get; }

    public ViewModels.AppViewModel App { get; }
    private ApiClient Api => App.Api;

    /// <summary>The loaded board, or null until the first load succeeds.</summary>
    public BoardDetail? Board { get; private set; }

    /// <summary>
    /// The text that fills the window when there is nothing to show, or null to show it.
    /// Only a failed first load sets it; a later failure goes to a banner and the window
    /// keeps what it had.
    /// </summary>
    public string? Error { get; private set; }

    /// <summary>The workspace's active sprint, if any.</summary>
    public Sprint? Sprint { get; private set; }

    public List<Epic> Epics { get; private set; }
    public List<PresenceUser> Viewers { get; private set; }

    /// <summary>Cards other cards block (BLOCKS edges), tracked client-side so the badge updates instantly.</summary>
    public HashSet<string> BlockedIds { get; }

    public event Action? Changed;

    /// <summary>Raised when a card's blocked state may have flipped.</summary>
    public static event Action<string, bool>? BlockersChanged;

    /// <summary>
    /// The event is static, so every open board hears about every card.
    /// </summary>
    public static void ReportBlocked(string cardId, bool blocked)
    {
        BlockersChanged?.Invoke(cardId, blocked);
    }

    private void Notify() => Changed?.Invoke();

    /// <summary>
    /// Reads the board. A failure keeps whatever it had, so a flaky connection cannot
    /// blank the board.
    /// </summary>
    public async Task Load()
    {
        try
        {
            Board = await Api.Board(Id);
            Error = null;
        }
        catch (Exception e)
        {
            // The first load has nothing to keep, so its failure fills the window. Later failures
            // only show a banner.
            if (Board is null) Error = e.Message;
            else App.ShowError(e);
        }
        Notify();
    }

    /// <summary>
    /// The active sprint and the epics, fetched together; a failed epics fetch keeps
    /// whatever the window had.
    /// </summary>
    public async Task LoadExtras()
    {
        string? ws = App.WorkspaceId;
        if (ws is null) return;

        // Both requests start before either is awaited, so they run together.
        var sprint = Api.ActiveSprint(ws);
        var epics = Api.Epics(ws);
        // A failed sprint fetch clears the sprint, but a failed epics fetch keeps the previous
        // epics.
        try { Sprint = await sprint; }
        catch { Sprint = null; }
        try { Epics = await epics; }
        catch { }
        Notify();
    }

    /// <summary>
    /// The board is loaded first, and the sprint and epics follow.
    /// </summary>
    public async Task Refresh()
    {
        await Load();
        await LoadExtras();
    }

    /// <summary>
    /// Apply a ws event; a board-scoped event for another board is ignored. Presence
    /// frames carry their users inline and need no fetch; data events coalesce to one
    /// reload, after a short burst, so a purge does not fetch per row.
    /// </summary>
    public void Handle(string name, JsonElement data)
    {
        if (name == "presence:update")
        {
            if (Json.Parse<PresenceUpdate>(data) is { } p && p.BoardId == Id)
            {
                // This leaves out the current user. While App.Me is null, only users with a null
                // UserId are dropped.
                Viewers = p.Users.Where(u => u.UserId != App.Me?.Id).ToList();
                Notify();
            }
            return;
        }

        // An event is skipped only when it names a different board by a string boardId. Events
        // without one still trigger a reload.
        if (data.ValueKind == JsonValueKind.Object
            && data.TryGetProperty("boardId", out JsonElement bid) && bid.ValueKind == JsonValueKind.String
            && bid.GetString() != Id) return;

        ScheduleReload();
    }

    /// <summary>Collapses a burst of events into one reload, after a short quiet period.</summary>
    public void ScheduleReload(int ms = 400)
    {
        // Each call cancels the pending delay, so only the last call in a burst runs Load.
        reload?.Cancel();
        var cts = reload = new CancellationTokenSource();
        // The delay's continuation runs on the thread pool, and Load changes state and raises
        // Changed, so it is posted to the UI thread.
        _ = Task.Delay(ms, cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = Load());
        }, TaskScheduler.Default);
    }

    /// <summary>Updates the blocked badge for one card without waiting for a reload.</summary>
    public void SetBlocked(string cardId, bool blocked)
    {
        // Add and Remove return false when nothing changed, so Changed fires only on a real flip.
        if (blocked ? BlockedIds.Add(cardId) : BlockedIds.Remove(cardId)) Notify();
    }

    // ---- derived state ---------------------------------------------------

    /// <summary>The board's lists, or none before it has loaded.</summary>
    public List<CardList> Lists => Board?.Lists ?? [];

    public IEnumerable<CardSummary> AllCards => Lists.SelectMany(l => l.Cards);

    /// <summary>
    /// ToDictionary throws if two lists share an id.
    /// </summary>
    public Dictionary<string, int> ListOrder =>
        Lists.Select((l, i) => (l.Id, i)).ToDictionary(x => x.Id, x => x.i);

    public CardList List(string id) => Lists.FirstOrDefault(l => l.Id == id);
    public CardSummary Card(string id) => AllCards.FirstOrDefault(c => c.Id == id);
    public Epic? Epic(string id) => id is null ? null : Epics.FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// A card counts as blocked if it was marked locally or its loaded BlockedBy has entries.
    /// Clearing the local mark does not unblock it until a reload drops those entries.
    /// </summary>
    public bool IsBlocked(CardSummary c) => BlockedIds.Contains(c.Id) || (c.BlockedBy ?? []).Count > 0;

    /// <summary>Everyone currently viewing a given card.</summary>
    public List<PresenceUser> ViewersOf(string cardId) => Viewers.Where(v => v.CardId == cardId).ToList();

    /// <summary>Distinct labels across every card on the board, by name.</summary>
    public List<CardLabel> Labels => AllCards.SelectMany(c => c.Labels ?? [])
        .Select(l => l.Label).DistinctBy(l => l.Id).OrderBy(l => l.Name).ToList();

    // ---- local mutation (optimistic maps -> rollback on error) ----

    private void MutateCard(string id, Action<CardSummary> f)
    {
        // The change is applied to every card with this id, and Changed fires even if none
        // matched.
        foreach (var c in Lists.SelectMany(l => l.Cards)) if (c.Id == id) f(c);
        Notify();
    }

    /// <summary>A copy of the loaded board, captured so a failed change can undo itself.</summary>
    private BoardDetail? Snapshot() => Board?.Copy();

    private void Fail(Exception e, BoardDetail? restore)
    {
        // With a null snapshot there was no board to restore, so the current one stays.
        if (restore is not null) Board = restore;
        App.ShowError(e);
        Notify();
    }

    /// <summary>Moves a card to a list at an index, optimistically, rolling back on error.</summary>
    public async Task Move(string cardId, string listId, int index)
    {
        var b = Board;
        if (b is null) return;
        var from = b.Lists.FirstOrDefault(l => l.Cards.Any(c => c.Id == cardId));
        var to = b.Lists.FirstOrDefault(l => l.Id == listId);
        if (from is null || to is null) return;
        // This is taken before any list is touched, so Fail can put back the board exactly as it
        // was.
        var before = Snapshot();

        // The same-list case must adjust the index because removing the card first shifts every
        // later card down by one. For example, with the card at 1 dropped at 3, the target becomes
        // 2, which is still just before the card that was at 3.
        int i = from.Cards.FindIndex(c => c.Id == cardId);
        int clamped = Math.Clamp(index, 0, to.Cards.Count);
        if (from == to && i < clamped) clamped--;
        // The drop lands where the card already sits, so nothing changes locally and no request is
        // sent.
        if (from == to && i == clamped) return;

        var card = from.Cards[i];
        from.Cards.RemoveAt(i);
        card.ListId = listId;
        // Min keeps the insert inside the list as it stands after the removal.
        to.Cards.Insert(Math.Min(clamped, to.Cards.Count), card);
        Notify();

        // The server gets the adjusted index, which is the position counted after the card has
        // left its old slot.
        try { await Api.MoveCard(cardId, listId, clamped); }
        catch (Exception e) { Fail(e, before); return; }

        // A move between lists picks the board up again once things have settled.
        if (from != to) ScheduleReload(800);
    }

    /// <summary>Creates a card in a list, then reloads.</summary>
    public async Task AddCard(string title, string listId)
    {
        string t = title.Trim();
        if (t.Length == 0) return;
        try
        {
            await Api.CreateCard(new NewCardPayload(listId, t, null, null, null, null, null, null));
            await Load();
        }
        catch (Exception e) { App.ShowError(e); }
    }

    /// <summary>Applies a card change locally and sends it, rolling back on error.</summary>
    public async Task Update(string id, CardPatch patch, Action<CardSummary> local)
    {
        var before = Snapshot();
        MutateCard(id, local);

        try { await Api.UpdateCard(id, patch); }
        catch (Exception e) { Fail(e, before); }
    }

    /// <summary>Moves a card's due date to another day.</summary>
    public Task SetDue(string id, DateTime day)
    {
        if (Card(id) is not { } c) return Task.CompletedTask;
        DateTimeOffset due = CalendarMath.Move(c.DueDate, day);
        return Update(id, new CardPatch().Due(due), x => x.DueDate = due);
    }

    /// <summary>Moves a dated card by whole days, shifting its start and due together, so one that spans several keeps its length.</summary>
    public Task Shift(string id, int days)
    {
        // Zero days sends nothing. A missing start or due stays missing and is left out of the
        // patch.
        if (days == 0 || Card(id) is not { } c) return Task.CompletedTask;
        var start = c.StartDate?.AddDays(days);
        var due = c.DueDate?.AddDays(days);
        var patch = new CardPatch();
        if (due is not null) patch.Due(due);
        if (start is not null) patch.Start(start);
        return Update(id, patch, x => { x.StartDate = start; x.DueDate = due; });
    }

    /// <summary>Completes or reopens a card with an optimistic completedAt, rolling back on error.</summary>
    public async Task SetComplete(CardSummary c, bool done)
    {
        // This is the local clock, used only for the optimistic value shown until the next reload.
        DateTimeOffset? now = done ? DateTimeOffset.Now : null;
        await Update(c.Id, new CardPatch().Completed(now), x => x.CompletedAt = now);
        // Undoing from the toast clears completedAt through the same optimistic path.
        if (done) App.ShowToast($"Completed “{c.Title}”", async () => await Update(c.Id, new CardPatch().Completed(null), x => x.CompletedAt = null));
    }

    /// <summary>Toggles a user's assignment on a card.</summary>
    public async Task ToggleAssignee(CardSummary c, string user)
    {
        try
        {
            if (c.Assignees?.Any(a => a.UserId == user) == true) await Api.Unassign(c.Id, user);
            else await Api.Assign(c.Id, user);
            await Load();
        }
        catch (Exception e) { App.ShowError(e); }
    }

    public async Task Archive(CardSummary c)
    {
        // Remove it now; the archive reloads the board if it fails.
        foreach (var l in Lists) l.Cards.RemoveAll(x => x.Id == c.Id);
        Notify();

        await CardOps.Archive(App, c.Id, c.Title, Load);
    }

    /// <summary>Deletes a card for good (not a soft archive) after a confirm, then reloads.</summary>
    public async Task Delete(CardSummary c)
    {
        if (await CardOps.Delete(App, c.Id, c.Title)) await Load();
    }

    /// <summary>Duplicates a card with its labels, then reloads.</summary>
    public async Task Duplicate(CardSummary c)
    {
        await CardOps.Duplicate(App, c.ListId, c.Title, c.Description, c.Priority, c.StoryPoints, c.Type,
            (c.Labels ?? []).Select(l => l.LabelId));
        await Load();
    }

    /// <summary>Adds a list to this board, picking a colour when none is given.</summary>
    public async Task AddList(string title, string? color = null)
    {
        string t = title.Trim();
        if (t.Length == 0) return;
        // The default colour comes from the current list count, so with 3 lists the new one gets
        // ListColors.Color(3).
        try { await Api.CreateList(Id, t, color ?? ListColors.Color(Lists.Count)); await Load(); }
        catch (Exception e) { App.ShowError(e); }
    }

    /// <summary>Changes a list's title, colour, or limit, rolling back on error.</summary>
    public async Task UpdateList(string listId, ListPatch patch)
    {
        var before = Snapshot();
        if (List(listId) is { } l)
        {
            if (patch.Title is not null) l.Title = patch.Title;
            if (patch.Color is not null) l.Color = patch.Color;
            if (patch.WipLimit is not null) l.WipLimit = patch.WipLimit;
            Notify();
        }
        try { await Api.UpdateList(listId, patch); }
        catch (Exception e) { Fail(e, before); }
    }

    /// <summary>Moves a list to an index, optimistically, rolling back on error.</summary>
    public async Task MoveList(string listId, int index)
    {
        var board = Board;
        if (board is null) return;
        int i = board.Lists.FindIndex(l => l.Id == listId);
        if (i < 0) return;

        var before = Snapshot();
        var list = board.Lists[i];
        board.Lists.RemoveAt(i);
        // The clamp uses the count after removal, so any index past the end appends. For example,
        // with 4 lists, index 10 becomes 3.
        board.Lists.Insert(Math.Clamp(index, 0, board.Lists.Count), list);
        Notify();
        // The server gets the whole new order, not the single index.
        try { await Api.ReorderLists(Id, board.Lists.Select(x => x.Id).ToList()); }
        catch (Exception e) { Fail(e, before); }
    }

    /// <summary>Archives every card of the list, reloads, and reports the count.</summary>
    public async Task ArchiveAllCards(CardList list)
    {
        try
        {
            // The count comes from the cards this window held before the request.
            int n = list.Cards.Count;
            await Api.ArchiveAllCards(list.Id);
            await Load();
            App.ShowToast($"Archived {n} card{(n == 1 ? "" : "s")} in {list.Title}", null);
        }
        catch (Exception e) { App.ShowError(e); }
    }

    /// <summary>Deletes a list and its cards, and reloads.</summary>
    public async Task DeleteList(CardList list)
    {
        try
        {
            await Api.DeleteList(list.Id);
            await Load();
            App.ShowToast($"Deleted list “{list.Title}”", null);
        }
        catch (Exception e) { App.ShowError(e); }
    }

    /// <summary>Sets the sprint goal, rolling back on error.</summary>
    public async Task SaveGoal(string goal)
    {
        if (Sprint is not { } s) return;
        var before = s.Goal;
        s.Goal = goal; Notify();
        try { await Api.UpdateSprint(s.Id, goal, null); }
        catch (Exception e) { s.Goal = before; App.ShowError(e); Notify(); }
    }

    public async Task CloseSprint()
    {
        if (Sprint is not { } s) return;
        try
        {
            // The sprint is cleared only after the server accepts the close.
            await Api.UpdateSprint(s.Id, null, "CLOSED"); Sprint = null; Notify();
            App.ShowToast($"Closed {s.Name}", null);
        }
        catch (Exception e) { App.ShowError(e); }
    }
}
