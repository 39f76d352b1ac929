using Evlevel.Core;

namespace Evlevel.Tests;

/// Boards, cards and planning on the stand-in, through the Core's ApiClient. The seed's board b1 has
/// lists l1–l3; ACME-1 (overdue), ACME-3 (due in 3 days) and ACME-4 (no due date) are Ann's (u1),
/// ACME-2 (due today) is Bo's (u2).
public sealed class ServerBoardTests : IAsyncLifetime
{
    private StandInServer server = null!;
    private ApiClient api = null!;

    public async Task InitializeAsync() { server = await StandInServer.Start(); api = server.Client("u1"); }
    public async Task DisposeAsync() => await server.DisposeAsync();

    [Fact]
    public async Task BoardListsAndCardMovesRenumberPositions()
    {
        var board = await api.CreateBoard("ws1", "Launch");
        Assert.Contains(await api.Boards("ws1"), b => b.Id == board.Id && b.Title == "Launch");
        await api.CreateList(board.Id, "Todo", "#2f81f7");
        await api.CreateList(board.Id, "Done");
        var lists = (await api.Board(board.Id)).Lists;
        Assert.Equal(["Todo", "Done"], lists.Select(l => l.Title));

        var a = await api.CreateCard(new NewCardPayload(lists[0].Id, "A", Priority: Priority.HIGH, Type: CardType.Bug));
        await api.CreateTask(lists[0].Id, "B", "made from a message");
        var c = await api.CreateCard(new NewCardPayload(lists[0].Id, "C"));
        await api.MoveCard(c.Id, lists[0].Id, 0);
        await api.MoveCard(a.Id, lists[1].Id, 0);

        var after = (await api.Board(board.Id)).Lists;
        Assert.Equal([("C", 0d), ("B", 1d)], after[0].Cards.Select(x => (x.Title, x.Position)));
        Assert.Equal(("A", "BUG"), (Assert.Single(after[1].Cards).Title, after[1].Cards[0].Type));
        var moved = (await api.CardActivity(a.Id))[0];
        Assert.Equal(("card.moved", "Todo", "Done"), (moved.ActionType, moved.OldValue, moved.NewValue));
    }

    [Fact]
    public async Task CardPatchClearsOnlyWhatItSendsAsNull()
    {
        var card = await api.CreateCard(new NewCardPayload("l1", "Dated", "notes", Priority.LOW, DueDate: DateTimeOffset.UtcNow.AddDays(2), StoryPoints: 3));
        await api.UpdateCard(card.Id, new CardPatch().Due(null).Title("Undated"));

        var d = await api.Card(card.Id);
        Assert.Equal(("Undated", "notes", 3, Priority.LOW, (DateTimeOffset?)null), (d.Title, d.Description, d.StoryPoints, d.Priority, d.DueDate));
        Assert.Contains(d.Activities!, x => x.ActionType == "card.due_date_changed" && x.NewValue is null);
    }

    [Fact]
    public async Task ChecklistAndCommentReachTheAssignee()
    {
        await api.AddChecklistItem("ACME-2", "Draft");
        var item = Assert.Single((await api.Card("ACME-2")).ChecklistItems);
        await api.SetChecklistItem("ACME-2", item.Id, true);
        await api.AddComment("ACME-2", "Looks **good**");

        var card = await api.Card("ACME-2");
        Assert.True(Assert.Single(card.ChecklistItems).IsComplete);
        Assert.Equal(("Looks **good**", "u1"), (Assert.Single(card.Comments).Body, card.Comments[0].AuthorId));
        var summary = (await api.Board("b1")).Lists[0].Cards.Single(c => c.Id == "ACME-2");
        Assert.Equal((1, 1, 1), (summary.ChecklistTotal, summary.ChecklistDone, summary.Count!.Comments));
        Assert.Contains(server.Store.Notifications["u2"], n => n.EntityId == "ACME-2" && n.Message == "Ann Lee commented on “Write the release notes”");

        await api.DeleteChecklistItem("ACME-2", item.Id);
        Assert.Empty((await api.Card("ACME-2")).ChecklistItems);
    }

    [Fact]
    public async Task AttachmentIsPresignedPutAndConfirmed()
    {
        var bytes = "hello"u8.ToArray();
        await api.UploadAttachment("ACME-3", "notes.txt", "text/plain", new MemoryStream(bytes), bytes.Length);

        var a = Assert.Single(await api.Attachments("ACME-3"));
        Assert.Equal(("notes.txt", 5L, "u1"), (a.Filename, a.FileSize, a.UploadedBy?.Id));
        using var http = new HttpClient();
        Assert.Equal("hello", await http.GetStringAsync(a.FileUrl));
    }

    [Fact]
    public async Task MyWorkBucketsMyCardsByDueDate()
    {
        await api.Assign("ACME-2", "u1");
        var work = await api.MyWork("ws1");
        Assert.Equal(["ACME-1"], work.Overdue.Select(c => c.Id));
        Assert.Equal(["ACME-2"], work.DueToday.Select(c => c.Id));
        Assert.Equal(["ACME-3"], work.ThisWeek.Select(c => c.Id));
        Assert.Equal(["ACME-4"], work.NoDueDate.Select(c => c.Id));
        Assert.Equal(("Product", "Todo"), (work.Overdue[0].BoardTitle, work.Overdue[0].ListTitle));

        // Done, it is no longer overdue.
        await api.UpdateCard("ACME-1", new CardPatch().Completed(DateTimeOffset.UtcNow));
        Assert.Empty((await api.MyWork("ws1")).Overdue);
    }

    [Fact]
    public async Task EpicsAndReleasesNeedTheProPlan()
    {
        Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => api.Epics("ws1"))).Status);
        server.Store.Workspaces["ws1"].Plan = "PRO";

        await api.CreateEpic("ws1", new EpicDraft("Onboarding", null, "#2f81f7", null, null));
        var epic = Assert.Single(await api.Epics("ws1"));
        await api.SetEpic("ACME-3", epic.Id);
        Assert.Equal(epic.Id, (await api.Card("ACME-3")).EpicEntityId);
        epic = Assert.Single(await api.Epics("ws1"));
        Assert.Equal(("OPEN", 1, 0), (epic.Status, epic.Count?.Cards, epic.Progress));

        await api.CreateRelease("ws1", "Winter", "1.2", null);
        var release = Assert.Single(await api.Releases("ws1"));
        await api.AddToRelease(release.Id, "ACME-1");
        await api.UpdateRelease(release.Id, "SHIPPED");
        release = Assert.Single(await api.CardReleases("ACME-1"));
        Assert.Equal(("Winter", "SHIPPED", "Fix the sign-in redirect"), (release.Name, release.Status, Assert.Single(release.Cards!).Card?.Title));
    }
}
