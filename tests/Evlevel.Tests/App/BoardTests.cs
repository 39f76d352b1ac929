using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Evlevel.App.Boards;
using Evlevel.App.ViewModels;
using Evlevel.Core;
using static Evlevel.Tests.HeadlessApp;

namespace Evlevel.Tests;

/// The board and card jobs through BoardModel, CardOps, the board panels and the card sheet, on the stand-in.
[Collection("App")]
public class BoardTests
{
    /// The stand-in and an app signed in to it as Ann; signing out on dispose closes the socket,
    /// so the stand-in stops at once.
    private sealed class Session(StandInServer server, AppViewModel app) : IAsyncDisposable
    {
        public StandInServer Server => server;
        public AppViewModel App => app;

        /// <summary>
        /// Each call builds its own server and store, so tests never share cards, ids or board
        /// state.
        /// </summary>
        public static async Task<Session> Start()
        {
            var server = await StandInServer.Start();
            return new Session(server, await SignedIn(server));
        }

        public async ValueTask DisposeAsync()
        {
            // Signing out comes before disposing the server, so the socket is already closed when
            // the server stops.
            app.SignOut();
            await server.DisposeAsync();
        }
    }

    /// <summary>
    /// NewTask and Render do nothing, so the model can run without a board page; "b1" is the seeded
    /// board.
    /// </summary>
    private static BoardContext Context(AppViewModel app, string boardId = "b1") =>
        new() { App = app, Model = new BoardModel(boardId, app), NewTask = _ => { }, Render = () => { } };

    /// <summary>
    /// Refresh runs before the context is returned, so Lists and AllCards are filled when a test
    /// reads them.
    /// </summary>
    private static async Task<BoardContext> Loaded(AppViewModel app)
    {
        var ctx = Context(app);
        await ctx.Model.Refresh();
        return ctx;
    }

    /// <summary>
    /// Single throws when the title is missing or appears twice, so a failed add or a stray copy
    /// fails the test here.
    /// </summary>
    private static CardSummary Card(BoardModel m, string title) => m.AllCards.Single(c => c.Title == title);

    /// <summary>
    /// Awaiting Loading makes sure sheet.Card is set before any test reads or edits it.
    /// </summary>
    private static async Task<CardWindow> Sheet(AppViewModel app, string cardId)
    {
        var sheet = new CardWindow(app, cardId);
        sheet.Show();
        await sheet.Loading;
        return sheet;
    }

    [AvaloniaFact]
    public async Task New_board_from_a_template_gets_its_lists_and_opens()
    {
        await using var session = await Session.Start();
        var (server, app) = (session.Server, session.App);
        var w = BoardPanels.NewBoardWindow(app);
        w.Show();
        w.GetVisualDescendants().OfType<TextBox>().First().Text = "Roadmap";
        // Choosing the Bug Tracker template decides the five lists asserted below.
        Click(ButtonFor(w, "Bug Tracker"));
        Click(ButtonFor(w, "Create board"));
        await Until(() => app.Boards.Any(b => b.Title == "Roadmap"));
        var board = app.Boards.Single(b => b.Title == "Roadmap");
        Assert.Equal(new SidebarItem.BoardItem(board.Id), app.Selection);
        // A fresh client for u1 reads the board back, so the lists are checked on the server and
        // not in the app's cache.
        var lists = (await server.Client("u1").Board(board.Id)).Lists;
        Assert.Equal(["Reported", "Triaged", "In Progress", "Fixed", "Closed"], lists.Select(l => l.Title));
        Assert.Equal(ListColors.Color(4), lists[4].Color);
        Assert.False(w.IsVisible);
    }

    [AvaloniaFact]
    public async Task Rename_and_delete_a_board_update_the_sidebar_and_leave_its_page()
    {
        await using var session = await Session.Start();
        var (server, app) = (session.Server, session.App);
        var rename = BoardPanels.RenameBoardWindow(app, "b1")!;
        rename.Show();
        rename.GetVisualDescendants().OfType<TextBox>().First().Text = "Platform";
        Click(ButtonFor(rename, "Rename"));
        await Until(() => app.Boards.Single().Title == "Platform");
        Assert.Equal("Platform", server.Store.Boards["b1"].Title);
        // An unknown board id gives no rename window at all.
        Assert.Null(BoardPanels.RenameBoardWindow(app, "nope"));

        // The board is selected first so that deleting it visibly moves the selection back to
        // Home.
        app.Selection = new SidebarItem.BoardItem("b1");
        var delete = BoardPanels.DeleteBoardWindow(app, "b1")!;
        delete.Show();
        Click(ButtonFor(delete, "Delete board"));
        await Until(() => app.Boards.Count == 0);
        Assert.Equal(new SidebarItem.Home(), app.Selection);
        Assert.False(server.Store.Boards.ContainsKey("b1"));
    }

    [AvaloniaFact]
    public async Task Adding_a_list_takes_the_next_colour_and_adding_then_moving_a_card_lands_it()
    {
        await using var session = await Session.Start();
        var (server, app) = (session.Server, session.App);
        var m = (await Loaded(app)).Model;
        // The title is trimmed to "QA"; it becomes Lists[3], after the three seeded lists.
        await m.AddList("  QA ");
        Assert.Equal("QA", m.Lists[3].Title);
        Assert.Equal(ListColors.Color(3), m.Lists[3].Color);

        await m.AddCard("Write the tests", "l1");
        var card = Card(m, "Write the tests");
        Assert.Equal("l1", card.ListId);
        // l2 holds "Design the onboarding flow" and "Attach files to cards"; index 1 puts the new
        // card between them, which the server's position order shows as l2[1].
        await m.Move(card.Id, "l2", 1);
        var l2 = (await server.Client("u1").Board("b1")).Lists.Single(l => l.Id == "l2").Cards;
        Assert.Equal(card.Id, l2[1].Id);
    }

    [AvaloniaFact]
    public async Task Dragging_a_card_onto_a_filtered_column_lands_before_the_card_under_the_pointer()
    {
        await using var session = await Session.Start();
        var (server, app) = (session.Server, session.App);
        var page = new BoardPage(app, "b1");
        var window = Shown(page);
        await Until(() => Texts(window).Contains("Write the release notes"));
        // Only the second card of Todo has the label: the drop counts the hidden first one too.
        page.Context.Filter.Labels.Add("feature");
        page.Render();
        await Until(() => Texts(window).Contains("Attach files to cards") && !Texts(window).Contains("Fix the sign-in redirect"));
        _ = Evlevel.App.Pages.CardSheet; // registers the debug commands
        // The drag hit-tests the rendered scene, so it is drawn first; a board refresh arriving
        // between the drawing and the drag leaves the scene stale, so the drag is tried again.
        await Until(async () =>
        {
            if ((await server.Client("u1").Board("b1")).Lists[0].Cards.Count == 3) return true;
            Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            // The argument gives the card title and the target column title, split by "|".
            Evlevel.App.Platform.DebugHooks.Commands["drag"](app, "Attach files to cards|Todo");
            // The pause leaves the drop's request time to reach the server before the next check.
            await Task.Delay(300);
            return false;
        });
        var todo = (await server.Client("u1").Board("b1")).Lists[0].Cards.Select(c => c.Title);
        // The card lands above "Write the release notes", the card under the pointer, and still
        // after the hidden "Fix the sign-in redirect".
        Assert.Equal(["Fix the sign-in redirect", "Attach files to cards", "Write the release notes"], todo);

        // Two changes in a row in the open Filters flyout both show in it.
        var filters = (Flyout)page.GetVisualDescendants().OfType<Button>().Single(b => b.Flyout is Flyout).Flyout!;
        filters.ShowAt(page);
        // Checkboxes are found by their label text inside the flyout's content.
        CheckBox Box(string text) => ((Control)filters.Content!).GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Content as string == text);
        Box("Overdue").IsChecked = true;
        Box("Due today").IsChecked = true;
        // After ticking Overdue and then Due today, only Due today holds and Overdue shows
        // unticked, so these due options exclude each other.
        Assert.Equal((DueFilter.Today, false), (page.Context.Filter.Due, Box("Overdue").IsChecked == true));
        filters.Hide();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Card_sheet_edits_fields_and_moves_the_card_to_the_end_of_another_list()
    {
        await using var session = await Session.Start();
        var (server, app) = (session.Server, session.App);
        // Opening a card while another's sheet is open swaps the sheet in the main window.
        var main = new Evlevel.App.Views.MainWindow { DataContext = app }; main.Show();
        // Setting OpenCardId is what opens a sheet; the wait confirms the main window owns exactly
        // one.
        app.OpenCardId = "ACME-4"; await Until(() => main.OwnedWindows.Count == 1);
        app.OpenCardId = "ACME-2"; await Until(() => main.OwnedWindows is [CardWindow { Title: "Write the release notes" }]);
        Assert.Equal("ACME-2", app.OpenCardId);
        // Clearing OpenCardId closes the owned sheet.
        app.OpenCardId = null; await Until(() => main.OwnedWindows.Count == 0);
        var sheet = await Sheet(app, "ACME-2");
        Assert.Equal("Write the release notes", sheet.Title);
        var due = new DateTimeOffset(2027, 3, 1, 12, 0, 0, TimeSpan.Zero);
        // One patch carries several fields; the next assertions read them back from the sheet's
        // reloaded Card.
        await sheet.Save(new CardPatch().Title("Write the notes").Priority(Priority.HIGH).Type(CardType.Bug).Due(due).Points(5)
            .Description("- [ ] draft"));
        var c = sheet.Card!;
        Assert.Equal(("Write the notes", Priority.HIGH, CardType.Bug, due, 5), (c.Title, c.Priority!.Value, c.Kind, c.DueDate!.Value, c.StoryPoints!.Value));
        Assert.Equal("Write the notes", sheet.Title);
        // A null due date clears the field instead of being ignored.
        await sheet.Save(new CardPatch().Due(null));
        Assert.Null(sheet.Card!.DueDate);

        // MoveTo without a position puts the card last in l2, hence l2[^1].
        await sheet.MoveTo("l2");
        var l2 = (await server.Client("u1").Board("b1")).Lists.Single(l => l.Id == "l2").Cards;
        Assert.Equal("ACME-2", l2[^1].Id);
        Assert.Contains(sheet.Card!.Activities ?? [], a => a.ActionType == "card.moved");
    }

    [AvaloniaFact]
    public async Task Card_sheet_checklist_comment_assignee_and_label()
    {
        await using var session = await Session.Start();
        var (server, app) = (session.Server, session.App);
        var sheet = await Sheet(app, "ACME-2");
        // A whitespace-only title adds no checklist item.
        await sheet.AddChecklistItem("  ");
        Assert.Empty(sheet.Card!.ChecklistItems);
        await sheet.AddChecklistItem("Draft");
        await sheet.AddChecklistItem("Review");
        var draft = sheet.Card!.ChecklistItems.First();
        await sheet.SetChecklistItem(draft.Id, true);
        // Index 1 is "Review", so only the ticked "Draft" remains.
        await sheet.DeleteChecklistItem(sheet.Card!.ChecklistItems[1].Id);
        Assert.Equal([("Draft", true)], sheet.Card!.ChecklistItems.Select(i => (i.Title, i.IsComplete)));

        // Surrounding spaces are trimmed while the markdown inside the comment is kept.
        await sheet.AddComment(" Looks **good** ");
        Assert.Equal("Looks **good**", sheet.Card!.Comments.Single().Body);

        // ACME-2 starts assigned to u2, so toggling u3 adds a person and toggling u2 removes one.
        await sheet.ToggleAssignee("u3");
        Assert.Contains(sheet.Card!.Assignees, a => a.UserId == "u3");
        await sheet.ToggleAssignee("u2");
        Assert.DoesNotContain(sheet.Card!.Assignees, a => a.UserId == "u2");

        // Label ids come from NewId at seeding, so the Bug label is looked up in the store instead
        // of hard-coded.
        var bug = server.Store.BoardLabels["b1"].Single(l => l.Name == "Bug");
        // ACME-2 starts with only the Feature label, so Bug is added by the first toggle and
        // removed by the second.
        await sheet.ToggleLabel(bug.Id);
        Assert.Contains(sheet.Card!.Labels, l => l.LabelId == bug.Id);
        await sheet.ToggleLabel(bug.Id);
        Assert.DoesNotContain(sheet.Card!.Labels, l => l.LabelId == bug.Id);
        Assert.Null(app.Error);
    }

    [AvaloniaFact]
    public async Task A_blocker_added_on_the_sheet_marks_the_card_blocked_on_the_board_and_removing_it_clears_that()
    {
        await using var session = await Session.Start();
        var (server, app) = (session.Server, session.App);
        var m = (await Loaded(app)).Model;
        var reports = new List<(string, bool)>();
        void Heard(string id, bool b) => reports.Add((id, b));
        // BlockersChanged is static; the handler is removed in finally so later tests do not
        // collect reports from this one.
        BoardModel.BlockersChanged += Heard;
        try
        {
            var sheet = await Sheet(app, "ACME-2");
            // ACME-1 becomes a blocker of ACME-2.
            await sheet.SetBlocker("ACME-1", true);
            Assert.Equal("Fix the sign-in redirect", sheet.Card!.BlockedBy!.Single().Blocker!.Title);
            // The board model reloads here, so IsBlocked sees the blocker set through the sheet.
            await m.Load();
            Assert.True(m.IsBlocked(Card(m, "Write the release notes")));
            await sheet.SetBlocker("ACME-1", false);
            Assert.Empty(sheet.Card!.BlockedBy ?? []);
            // One report for adding and one for removing, in that order, both for ACME-2.
            Assert.Equal([("ACME-2", true), ("ACME-2", false)], reports);
        }
        finally { BoardModel.BlockersChanged -= Heard; }
    }

    [AvaloniaFact]
    public async Task Upload_on_the_sheet_stores_the_file_and_lists_it()
    {
        await using var session = await Session.Start();
        var (server, app) = (session.Server, session.App);
        var sheet = await Sheet(app, "ACME-2");
        // The file goes in the debug folder so the upload reads a real path.
        var path = Path.Combine(HeadlessApp.DebugDir, "notes.txt");
        await File.WriteAllTextAsync(path, "release notes draft");
        await sheet.Upload([path]);
        var a = (await server.Client("u1").Attachments("ACME-2")).Single();
        // "release notes draft" is 19 characters of ASCII, hence 19 bytes; the .txt name gives
        // text/plain.
        Assert.Equal(("notes.txt", "text/plain", 19L), (a.Filename, a.MimeType, a.FileSize));
        using var http = new HttpClient();
        // A bare HttpClient with no bearer header fetches the file and gets back the uploaded
        // text.
        Assert.Equal("release notes draft", await http.GetStringAsync(a.FileUrl));
        Assert.Contains("notes.txt", Texts(sheet));

        // After deletion the server lists no attachments for the card.
        await sheet.DeleteAttachment(a.Id);
        Assert.Empty(await server.Client("u1").Attachments("ACME-2"));
    }

    [AvaloniaFact]
    public async Task Archive_hides_the_card_and_the_archived_window_restores_it()
    {
        await using var session = await Session.Start();
        var (server, app) = (session.Server, session.App);
        var ctx = await Loaded(app);
        var m = ctx.Model;
        // Archiving drops the card from AllCards and shows a toast with curly quotes around the
        // title.
        await m.Archive(Card(m, "Write the release notes"));
        Assert.DoesNotContain(m.AllCards, c => c.Title == "Write the release notes");
        Assert.Equal("Archived “Write the release notes”", app.Toast);

        var w = BoardPanels.ArchivedWindow(ctx);
        w.Show();
        await Until(() => Texts(w).Contains("Write the release notes"));
        // Each archived card has a button named "Restore" plus its title.
        Click(ButtonFor(w, "Restore Write the release notes"));
        await Until(() => m.AllCards.Any(c => c.Title == "Write the release notes"));
        // Once the only archived card is restored, the window shows its empty text.
        await Until(() => Texts(w).Contains("No archived cards"));
    }

    [AvaloniaFact]
    public async Task Delete_removes_the_card_for_good_and_duplicate_copies_it_with_its_labels()
    {
        await using var session = await Session.Start();
        var (server, app) = (session.Server, session.App);
        var m = (await Loaded(app)).Model;
        // The copy is titled "Copy of" plus the original title and keeps the original's Feature
        // label.
        await m.Duplicate(Card(m, "Write the release notes"));
        var copy = Card(m, "Copy of Write the release notes");
        Assert.Equal("Feature", copy.Labels!.Single().Label.Name);

        await m.Delete(copy);
        Assert.Equal("Deleted “Copy of Write the release notes”", app.Toast);
        Assert.DoesNotContain(m.AllCards, c => c.Id == copy.Id);
        // Deleting removes the card from the server's store, not only from the board view.
        Assert.False(server.Store.Cards.ContainsKey(copy.Id));
    }

    [AvaloniaFact]
    public async Task Start_a_sprint_then_add_a_card_from_its_sheet_and_complete_it()
    {
        await using var session = await Session.Start();
        var (server, app) = (session.Server, session.App);
        var ctx = await Loaded(app);
        // The seed has no sprint, so the board starts without one.
        Assert.Null(ctx.Model.Sprint);
        var w = BoardPanels.StartSprintWindow(ctx);
        w.Show();
        w.GetVisualDescendants().OfType<TextBox>().First().Text = "Sprint 1";
        Click(ButtonFor(w, "Start sprint"));
        await Until(() => ctx.Model.Sprint?.Name == "Sprint 1");
        // A newly started sprint reports fourteen days left.
        Assert.Equal(14, ctx.Model.Sprint!.DaysLeft());

        var sheet = await Sheet(app, "ACME-1");
        await sheet.AddToSprint();
        Assert.Contains("In Sprint 1", Texts(sheet));
        // LoadExtras refetches the sprint, so its progress includes the card added from the sheet.
        await ctx.Model.LoadExtras();
        // ACME-1 has no completion time, so the sprint counts none of its one card as done.
        Assert.Equal((0, 1), ctx.Model.Sprint!.Progress);

        await ctx.Model.CloseSprint();
        Assert.Null(ctx.Model.Sprint);
        // After closing, the server reports no active sprint for the workspace.
        Assert.Null(await server.Client("u1").ActiveSprint("ws1"));
    }

    [AvaloniaFact]
    public async Task Epics_and_releases_are_refused_on_free_and_work_on_pro()
    {
        await using var session = await Session.Start();
        var (server, app) = (session.Server, session.App);
        var epics = Shown(new EpicsPage(app));
        // The seeded workspace is on FREE, so the Epics page shows the Pro-plan message instead of
        // epics.
        await Until(() => Texts(epics).Any(t => t.StartsWith("Epics are available on the Pro plan.")));
        var releases = Shown(new ReleasesPage(app));
        await Until(() => Texts(releases).Any(t => t.StartsWith("Releases are available on the Pro plan.")));
        var sheet = await Sheet(app, "ACME-1");
        Assert.Contains(Texts(sheet), t => t.StartsWith("Epics are available on the Pro plan."));

        // The plan is changed straight in the store; the server checks it on each request, so no
        // new sign-in is needed.
        server.Store.Workspaces["ws1"].Plan = "PRO";
        var api = server.Client("u1");
        // The button's command runs directly and opens the create dialog as an owned window.
        ButtonFor(epics, "New epic").Command!.Execute(null);
        var dialog = epics.OwnedWindows.Single();
        dialog.GetVisualDescendants().OfType<TextBox>().First().Text = "Onboarding";
        Click(ButtonFor(dialog, "Create"));
        await Until(() => Texts(epics).Contains("Onboarding"));
        ButtonFor(releases, "New release").Command!.Execute(null);
        dialog = releases.OwnedWindows.Single();
        dialog.GetVisualDescendants().OfType<TextBox>().First().Text = "2.0";
        Click(ButtonFor(dialog, "Create"));
        await Until(() => Texts(releases).Contains("2.0"));

        // On the card: an epic replaces the one before it, and None clears it.
        await api.CreateEpic("ws1", new EpicDraft("Billing", null, null, null, null));
        // The sheet reloads so its epic choices include Billing, which was made through the API.
        await sheet.Reload(true);
        var ids = (await api.Epics("ws1")).ToDictionary(e => e.Title, e => e.Id);
        await sheet.SetEpic(ids["Onboarding"]);
        // Setting Billing replaces Onboarding instead of adding a second epic.
        await sheet.SetEpic(ids["Billing"]);
        Assert.Equal(ids["Billing"], sheet.Card!.EpicEntityId);
        await sheet.SetEpic(null);
        Assert.Null(sheet.Card!.EpicEntityId);

        // Single works because "2.0" is the only release created.
        var release = (await api.Releases("ws1")).Single();
        await sheet.AddToRelease(release.Id);
        Assert.Equal("2.0", (await api.CardReleases("ACME-1")).Single().Name);
        await sheet.RemoveFromRelease(release.Id);
        Assert.Empty(await api.CardReleases("ACME-1"));
        // The status picked on the release's page reaches the server.
        Click(ButtonFor(releases, "2.0"));
        await Until(() => releases.GetVisualDescendants().OfType<ComboBox>().Any());
        releases.GetVisualDescendants().OfType<ComboBox>().Single().SelectedIndex = 2;
        // Picking the third status is expected to store SHIPPED on the server.
        await Until(async () => (await api.Releases("ws1")).Single().Status == "SHIPPED");
        Assert.Null(app.Error);
    }
}
