/*
 * Shows and edits one card in its own window. The constructor starts the first read, and each edit
 * goes through Run, which sends one API call, reports any failure and re-reads the card; Reload
 * then calls Render, which rebuilds the whole sheet from the fields. State that must outlive a
 * rebuild is kept in fields: the description editing flag, the comment draft, wiki search hits and
 * in-flight upload rows. The scroll offset is restored after each rebuild, and the static Current
 * exposes the sheet that is open.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Evlevel.App.Controls;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Boards;

/// <summary>The card sheet: every field of one card, edited in place. Each change is sent on its own
/// and the card is read back, so what the sheet shows is what the server holds.</summary>
public sealed class CardWindow : Window
{
    private readonly AppViewModel app;
    private readonly string cardId;
    private readonly ScrollViewer scroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    /// <summary>
    /// Holds the top bar and archive banner, docked above the scrolling body.
    /// </summary>
    private readonly ContentControl bar = new();
    /// <summary>Uploads in flight; kept across renders so their progress bars survive a reload.</summary>
    private readonly StackPanel uploads = new() { Spacing = 6 };

    /// <summary>
    /// Null until a read succeeds; a later failed read keeps the last good card.
    /// </summary>
    private CardDetail? card;
    /// <summary>
    /// Set only when a read fails before any card has loaded.
    /// </summary>
    private string? error;
    private List<Activity> activity = [];
    private List<CardAttachment> attachments = [];
    private List<Release> cardReleases = [];
    private BoardDetail? board;
    /// <summary>
    /// Null with epicsError set when loading failed, and null with no error when they were never
    /// loaded.
    /// </summary>
    private List<Epic>? epics;
    private List<Release>? releases;
    private string? epicsError, releasesError;
    /// <summary>
    /// Null when there is no active sprint or its fetch failed.
    /// </summary>
    private Sprint? sprint;
    /// <summary>
    /// While true the description shows an editor; Escape clears it before it would close the
    /// window.
    /// </summary>
    private bool editingDescription;
    /// <summary>
    /// The draft lives in a field so re-renders caused by other edits keep unsent text.
    /// </summary>
    private string commentDraft = "";
    /// <summary>
    /// Wiki search results shown under the search box until a page is linked or a new search runs.
    /// </summary>
    private List<WikiPageRef> wikiHits = [];

    public CardWindow(AppViewModel app, string cardId)
    {
        this.app = app;
        this.cardId = cardId;
        Title = "Card";
        Width = 960;
        Height = 780;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(scroll);
        Content = root;
        // Until the first read renders, the body shows an indeterminate progress bar.
        scroll.Content = new ProgressBar { IsIndeterminate = true, Width = 160, Margin = new Thickness(0, 80) };

        // Current follows the last sheet opened; on close it is cleared only if it still points
        // here, so a sheet opened later stays current.
        Opened += (_, _) => Current = this;
        Closed += (_, _) => { if (Current == this) Current = null; };
        KeyDown += (_, e) =>
        {
            // Escape first leaves description editing without saving; a second Escape closes the
            // window.
            if (e.Key != Key.Escape) return;
            if (editingDescription) { editingDescription = false; Render(); }
            else Close();
            e.Handled = true;
        };
        // The first read also fetches the extras: board, sprint, epics and releases.
        Loading = Reload(true);
    }

    /// <summary>The sheet that is open now, if any.</summary>
    public static CardWindow? Current { get; private set; }

    /// <summary>The card as last read, or null before the first read succeeds.</summary>
    public CardDetail? Card => card;

    /// <summary>The first read, started by the constructor.</summary>
    public Task Loading { get; }

    /// <summary>
    /// The paths are copied and the upload is not awaited.
    /// </summary>
    public void UploadPaths(IEnumerable<string> paths) => _ = Upload(paths.ToList());

    public void ScrollTo(double x, double y) => scroll.Offset = new Vector(x, y);

    // ——— reading ———————————————————————————————————————————————————————————————————————————

    /// <summary>Reads the card, its activity, attachments and releases; with <paramref name="extras"/>
    /// also its board, the workspace's epics, releases and sprint, which change less often.</summary>
    public async Task Reload(bool extras = false)
    {
        // A failed read sets error only while no card has loaded, giving the error state; once a
        // card is shown, later failures are shown through the app and the last card stays.
        try { card = await app.Api.Card(cardId); error = null; }
        catch (Exception e)
        {
            if (card is null) error = e.Message;
            else app.ShowError(e);
        }
        if (card is { } c)
        {
            // The workspace comes from the app, else from the card's board.
            var ws = app.WorkspaceId ?? c.Board?.WorkspaceId;
            // All three requests start before any is awaited, so they run concurrently.
            var act = app.Api.CardActivity(cardId);
            var files = app.Api.Attachments(cardId);
            var rel = app.Api.CardReleases(cardId);
            // Try turns failures into null, so each list falls back to the data embedded in the
            // card detail and then to the previous list; releases have no embedded fallback.
            activity = await Try(act) ?? c.Activities ?? activity;
            attachments = await Try(files) ?? c.Attachments ?? attachments;
            cardReleases = await Try(rel) ?? cardReleases;
            if (extras)
            {
                // The board is read only when the card carries a BoardKey, and a failed read keeps
                // the previous board.
                if (c.BoardKey is { } b) board = await Try(app.Api.Board(b)) ?? board;
                if (ws is not null)
                {
                    // Unlike the board, a failed sprint read clears the sprint.
                    sprint = await Try(app.Api.ActiveSprint(ws));
                    try { epics = await app.Api.Epics(ws); epicsError = null; }
                    catch (Exception e) { epics = null; epicsError = Planning.LoadError(e, "Epics"); }
                    try { releases = await app.Api.Releases(ws); releasesError = null; }
                    catch (Exception e) { releases = null; releasesError = Planning.LoadError(e, "Releases"); }
                }
            }
        }
        // Render runs even after a failed read, to show the error state or the refreshed card.
        Render();
    }

    private static async Task<T?> Try<T>(Task<T> call) where T : class
    {
        // Any exception becomes null.
        try { return await call; } catch { return null; }
    }

    /// <summary>Sends one change, shows a failure, and reads the card back either way.</summary>
    private async Task Run(Func<Task> call, bool extras = false)
    {
        // The reload follows whether or not the call failed, so the sheet shows what the server
        // now holds.
        try { await call(); }
        catch (Exception e) { app.ShowError(e); }
        await Reload(extras);
    }

    // ——— the sheet's calls —————————————————————————————————————————————————————————————————

    public Task Save(CardPatch patch) => Run(() => app.Api.UpdateCard(cardId, patch));

    public Task MoveTo(string listId) => Run(async () =>
    {
        // The index is the target list's current card count, placing the card last: a list with 4
        // cards gives index 4; without a loaded board or a known list it is 0. Extras reload so
        // the board's lists refresh.
        int end = board?.Lists.FirstOrDefault(l => l.Id == listId)?.Cards.Count ?? 0;
        await app.Api.MoveCard(cardId, listId, end);
    }, true);

    /// <summary>
    /// Blank text is ignored and the rest is trimmed.
    /// </summary>
    public Task AddChecklistItem(string text) =>
        text.Trim().Length == 0 ? Task.CompletedTask : Run(() => app.Api.AddChecklistItem(cardId, text.Trim()));

    public Task SetChecklistItem(string itemId, bool done) => Run(() => app.Api.SetChecklistItem(cardId, itemId, done));

    public Task DeleteChecklistItem(string itemId) => Run(() => app.Api.DeleteChecklistItem(cardId, itemId));

    public Task AddComment(string body) =>
        body.Trim().Length == 0 ? Task.CompletedTask : Run(() => app.Api.AddComment(cardId, body.Trim()));

    /// <summary>
    /// Assign or unassign is chosen from the card as last read, so the same call toggles.
    /// </summary>
    public Task ToggleAssignee(string userId) => Run(() =>
        card?.Assignees.Any(a => a.UserId == userId) == true ? app.Api.Unassign(cardId, userId) : app.Api.Assign(cardId, userId));

    public Task ToggleLabel(string labelId) => Run(() =>
        card?.Labels.Any(l => l.LabelId == labelId) == true ? app.Api.RemoveLabel(cardId, labelId) : app.Api.AddLabel(cardId, labelId));

    /// <summary>Adds or removes a blocker, then tells every open board whether the card is blocked now.</summary>
    public async Task SetBlocker(string blockerId, bool blocked)
    {
        await Run(() => blocked ? app.Api.AddBlocker(cardId, blockerId) : app.Api.RemoveBlocker(cardId, blockerId));
        // After the reload, the card's BlockedBy count sets the flag reported to boards; nothing
        // is reported when no card has been read.
        if (card is not null) BoardModel.ReportBlocked(cardId, (card.BlockedBy ?? []).Count > 0);
    }

    public Task LinkWiki(string pageId) => Run(() => app.Api.LinkWiki(cardId, pageId));

    public Task UnlinkWiki(string pageId) => Run(() => app.Api.UnlinkWiki(cardId, pageId));

    public Task LinkPullRequest(string url)
    {
        // Detect returns null for URLs it does not recognise; then an error is shown and nothing
        // is sent.
        if (PullRequests.Detect(url) is not { } p)
        {
            app.ShowError("That isn’t a GitHub, Azure DevOps or Bitbucket link.");
            return Task.CompletedTask;
        }
        return Run(() => app.Api.LinkPullRequest(cardId, p, url.Trim()));
    }

    public Task UnlinkPullRequest(PullRequestProvider p, string linkId) => Run(() => app.Api.UnlinkPullRequest(cardId, p, linkId));

    public Task SubmitForApproval() => Run(() => app.Api.SubmitForApproval(cardId));

    public Task Review(bool approve, string? notes) => Run(() => app.Api.ReviewApproval(cardId, approve, notes));

    public Task SetEpic(string? epicId) => Run(async () =>
    {
        // Switching epics clears the old one first, then sets the new: A to B sends clear A then
        // set B, A to null only clears A, and choosing the current epic sends nothing.
        if (card?.EpicEntityId is { } old && old != epicId) await app.Api.ClearEpic(cardId, old);
        if (epicId is not null && epicId != card?.EpicEntityId) await app.Api.SetEpic(cardId, epicId);
    }, true);

    /// <summary>
    /// Does nothing when there is no active sprint.
    /// </summary>
    public Task AddToSprint() => sprint is { } s ? Run(() => app.Api.AddToSprint(s.Id, cardId), true) : Task.CompletedTask;

    public Task AddToRelease(string releaseId) => Run(() => app.Api.AddToRelease(releaseId, cardId), true);

    public Task RemoveFromRelease(string releaseId) => Run(() => app.Api.RemoveFromRelease(releaseId, cardId), true);

    public Task DeleteAttachment(string id) => Run(() => app.Api.DeleteAttachment(id));

    /// <summary>Uploads files one after another, each with its own progress bar, then reads the card back.</summary>
    public async Task Upload(IReadOnlyList<string> paths)
    {
        // Files are uploaded one at a time, in the given order.
        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);
            var progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 4, MinHeight = 4 };
            var row = BoardUi.V(4, UiKit.Text($"Uploading {name}…", "small"), progress);
            uploads.Children.Add(row);
            try
            {
                // The stream is disposed after each upload, and its length is sent as the size.
                await using var data = File.OpenRead(path);
                // Progress reports are posted to the UI thread before they touch the bar.
                await app.Api.UploadAttachment(cardId, name, Services.MimeTypes.Of(path), data, data.Length,
                    new Progress<double>(p => Dispatcher.UIThread.Post(() => progress.Value = p)));
            }
            catch (Exception e) { app.ShowError(e); }
            // The row is removed whether the upload succeeded or failed.
            uploads.Children.Remove(row);
        }
        // One reload follows the whole batch.
        await Reload();
    }

    // ——— rendering —————————————————————————————————————————————————————————————————————————

    private void Render()
    {
        // The scroll offset is saved, and the uploads panel is detached from the previous render's
        // tree so Attachments can add it again, since a control can have only one parent.
        var offset = scroll.Offset;
        (uploads.Parent as Panel)?.Children.Remove(uploads);
        // With no card and no error the loading bar stays in place.
        if (card is not { } c)
        {
            bar.Content = null;
            if (error is not null)
                scroll.Content = BoardUi.Empty("alert", "Couldn’t open this card", error);
            return;
        }
        Title = c.Title;
        bar.Content = TopBar(c);
        // The main column is flexible and the side panel is fixed at 270 wide.
        var body = BoardUi.Cols("*,270", 28, Main(c), Side(c));
        body.Margin = new Thickness(28, 20, 28, 28);
        scroll.Content = body;
        // The offset is restored at Loaded priority, after the new content is laid out, so a
        // rebuild does not jump back to the top.
        Dispatcher.UIThread.Post(() => scroll.Offset = offset, DispatcherPriority.Loaded);
    }

    private Control TopBar(CardDetail c)
    {
        // The breadcrumb joins board and list titles and drops unknown parts, so a list not found
        // shows only the board title.
        var list = board?.Lists.FirstOrDefault(l => l.Id == c.ListId);
        var path = BoardUi.H(6,
            UiKit.Icon(CardTypes.Icon(c.Kind), 14).With(i => i.Foreground = BoardUi.B(BoardUi.TypeColor(c.Kind))),
            UiKit.Text(string.Join(" › ", new[] { board?.Title, list?.Title }.Where(s => s is not null)), "small")
                .With(t => t.VerticalAlignment = VerticalAlignment.Center));
        // The button's own action is empty; its flyout carries the menu.
        var more = UiKit.IconButton("more", "More card actions", () => { }, 16);
        more.Flyout = new MenuFlyout
        {
            Items =
            {
                BoardUi.Item("Duplicate", Duplicate, "copy"),
                BoardUi.Item(c.IsArchived == true ? "Restore" : "Archive", Archive, "archive"),
                new Separator(),
                BoardUi.Item("Delete…", Delete, "trash"),
            },
        };
        var actions = BoardUi.H(4,
            UiKit.IconButton("link", "Copy link", () => _ = CardOps.CopyLink(app, this, cardId), 15),
            UiKit.IconButton("external", "Open on the web", () => BoardUi.Open(BoardUi.WebLink(app, cardId)), 15),
            more,
            UiKit.IconButton("x", "Close", Close, 16));
        var top = BoardUi.Bar(BoardUi.Cols("*,Auto", 8, path, actions), "Surface", new Thickness(20, 8, 12, 8), true);
        // An archived card also gets a banner with Restore beneath the bar.
        if (c.IsArchived != true) return top;
        var banner = BoardUi.Bar(BoardUi.Cols("Auto,*,Auto", 8, UiKit.Icon("archive", 14, "Warn"),
                UiKit.Text("This card is archived.", "small").With(t => t.VerticalAlignment = VerticalAlignment.Center),
                UiKit.Button("Restore", Archive, "quiet")),
            "Surface2", new Thickness(20, 6, 12, 6), true);
        return BoardUi.V(0, top, banner);
    }

    private async void Duplicate()
    {
        if (card is not { } c) return;
        // A null type is sent as "TASK"; when the duplicate returns an id, the app opens that
        // card.
        if (await CardOps.Duplicate(app, c.ListId, c.Title, c.Description, c.Priority, c.StoryPoints, c.Type ?? "TASK",
                c.Labels.Select(l => l.LabelId)) is { } id)
            app.OpenCardId = id;
    }

    private async void Archive()
    {
        if (card is not { } c) return;
        // Restoring is a direct patch; archiving goes through CardOps.Archive with Reload as its
        // callback.
        if (c.IsArchived == true) await Run(() => app.Api.UpdateCard(cardId, new CardPatch().Archived(false)));
        else await CardOps.Archive(app, cardId, c.Title, () => Reload());
    }

    private async void Delete()
    {
        if (card is not { } c) return;
        // The sheet closes only when the delete is confirmed and CardOps.Delete returns true.
        if (await BoardUi.Confirm(bar, $"Delete “{c.Title}”?", "This can’t be undone.", "Delete", true)
            && await CardOps.Delete(app, cardId, c.Title))
            Close();
    }

    private Control Main(CardDetail c)
    {
        bool done = c.CompletedAt is not null;
        var title = new TextBox
        {
            Text = c.Title, FontSize = 20, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0, 4),
        };
        AutomationProperties.SetName(title, "Card title");
        void SaveTitle()
        {
            var t = title.Text?.Trim() ?? "";
            // The title is saved only when it is non-blank after trimming and differs from the
            // card's title.
            if (t.Length > 0 && t != c.Title) _ = Save(new CardPatch().Title(t));
        }
        title.LostFocus += (_, _) => SaveTitle();
        title.KeyDown += (_, e) => { if (e.Key == Key.Enter) { SaveTitle(); e.Handled = true; } };

        // A completed card sends null to reopen it; an open card sends the current time.
        var complete = BoardUi.ToolButton(done ? "check-circle" : "circle", done ? "Completed" : "Mark complete",
            () => _ = Save(new CardPatch().Completed(done ? null : DateTimeOffset.Now)), done ? "Mark incomplete" : "Mark complete", done ? "quiet" : "brand");

        // The approval chip appears only when the card has an approval status.
        var main = BoardUi.V(22, BoardUi.V(8, title, BoardUi.H(8, complete,
            c.ApprovalStatus is { } a ? UiKit.Chip(ApprovalLabel(a), ApprovalColor(a), true).With(x => x.VerticalAlignment = VerticalAlignment.Center) : null)));
        main.Children.Add(Description(c));
        main.Children.Add(Checklist(c));
        main.Children.Add(Attachments());
        main.Children.Add(Links(c));
        main.Children.Add(Comments(c));
        main.Children.Add(ActivityList());
        return main;
    }

    private Control Description(CardDetail c)
    {
        var text = c.Description ?? "";
        // No Add or Edit button is shown while editing.
        var head = Head("DESCRIPTION", editingDescription ? null
            : UiKit.Button(text.Length == 0 ? "Add" : "Edit", () => { editingDescription = true; Render(); }, "link"));
        if (editingDescription)
        {
            var box = new TextBox { Text = text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, Watermark = "Markdown: **bold**, - [ ] task, [link](https://…)" };
            AutomationProperties.SetName(box, "Description");
            // Focus is posted at Loaded priority once the box is attached, so it lands after
            // layout.
            box.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => box.Focus(), DispatcherPriority.Loaded);
            // Saving leaves editing mode before sending, so the reload that follows renders the
            // read-only view.
            var save = UiKit.Button("Save", () =>
            {
                editingDescription = false;
                _ = Save(new CardPatch().Description(box.Text ?? ""));
            }, "brand");
            return BoardUi.V(8, head, box, BoardUi.H(8, save, UiKit.Button("Cancel", () => { editingDescription = false; Render(); }, "quiet")));
        }
        // Ticking a task in the rendered Markdown rewrites the description with that line toggled
        // by Markdown.ToggleTask and saves the whole text.
        Control shown = text.Length == 0
            ? UiKit.Text("No description yet.", "muted")
            : MarkdownView.Render(text, line => _ = Save(new CardPatch().Description(Markdown.ToggleTask(text, line))));
        return BoardUi.V(8, head, shown);
    }

    private Control Checklist(CardDetail c)
    {
        var items = c.ChecklistItems;
        int done = items.Count(i => i.IsComplete);
        // The header counts finished items, e.g. "CHECKLIST · 2/5".
        var col = BoardUi.V(4, Head(items.Count > 0 ? $"CHECKLIST · {done}/{items.Count}" : "CHECKLIST"));
        if (items.Count > 0) col.Children.Add(BoardUi.Progress(done, items.Count, "Ok", double.NaN).With(p => p.Margin = new Thickness(0, 2, 0, 6)));
        foreach (var item in items)
        {
            var check = new CheckBox { IsChecked = item.IsComplete, Content = UiKit.Wrap(item.Title).With(t => { if (item.IsComplete) { t.TextDecorations = TextDecorations.Strikethrough; t.Res(TextBlock.ForegroundProperty, "Text3"); } }) };
            AutomationProperties.SetName(check, item.Title);
            // Each toggle sends the change and reloads the card.
            check.IsCheckedChanged += (_, _) => _ = SetChecklistItem(item.Id, check.IsChecked == true);
            col.Children.Add(BoardUi.Cols("*,Auto", 6, check, UiKit.IconButton("x", "Delete " + item.Title, () => _ = DeleteChecklistItem(item.Id), 12)));
        }
        var add = new TextBox { Watermark = "Add an item and press Enter" };
        AutomationProperties.SetName(add, "Add checklist item");
        // Enter adds the item; AddChecklistItem ignores blank text.
        add.KeyDown += (_, e) => { if (e.Key == Key.Enter) { _ = AddChecklistItem(add.Text ?? ""); e.Handled = true; } };
        col.Children.Add(add);
        return col;
    }

    private Control Attachments()
    {
        var upload = BoardUi.ToolButton("paperclip", "Upload…", PickFiles, "Attach files", "quiet");
        var col = BoardUi.V(6, Head(attachments.Count > 0 ? $"ATTACHMENTS · {attachments.Count}" : "ATTACHMENTS", upload));
        foreach (var a in attachments)
        {
            var open = new Button { Content = UiKit.Text(a.Filename), Classes = { "link" }, HorizontalAlignment = HorizontalAlignment.Left };
            open.Click += (_, _) => BoardUi.Open(a.FileUrl);
            // The subtitle skips null or empty parts, e.g. size and uploader only when there is no
            // date.
            var sub = string.Join(" · ", new[] { Format.Bytes(a.FileSize), a.UploadedBy?.DisplayName, a.CreatedAt is { } t ? Format.Relative(t) : null }
                .Where(s => !string.IsNullOrEmpty(s)));
            col.Children.Add(BoardUi.Cols("Auto,*,Auto", 8,
                UiKit.Icon(a.IsImage ? "image" : "file", 16),
                BoardUi.V(1, open, UiKit.Text(sub, "small")),
                UiKit.IconButton("trash", "Delete " + a.Filename, () => _ = DeleteAttachment(a.Id), 13)));
        }
        // The uploads panel goes last, so in-flight rows sit under the file list.
        col.Children.Add(uploads);
        return col;
    }

    private async void PickFiles()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Attach files", AllowMultiple = true });
        // Picked files without a local path are dropped, and nothing uploads if none remain.
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count > 0) await Upload(paths);
    }

    private Control Links(CardDetail c)
    {
        var col = BoardUi.V(6, Head("LINKS"));
        // A missing emoji leaves a leading space, which Trim removes.
        foreach (var w in c.WikiLinks ?? [])
            col.Children.Add(BoardUi.Cols("Auto,*,Auto", 8, UiKit.Icon("book", 14),
                UiKit.Text($"{w.Page?.Emoji} {w.Page?.Title ?? "Wiki page"}".Trim()).With(t => t.VerticalAlignment = VerticalAlignment.Center),
                UiKit.IconButton("x", "Unlink " + w.Page?.Title, () => _ = UnlinkWiki(w.PageId), 12)));
        foreach (var (p, l) in c.PullRequests)
        {
            var open = new Button { Content = UiKit.Text($"{l.Repository} #{l.Number}".Trim()), Classes = { "link" }, HorizontalAlignment = HorizontalAlignment.Left };
            open.Click += (_, _) => BoardUi.Open(l.Url);
            // The status chip is Purple for "merged" and Ok otherwise; with no status it shows the
            // provider's label.
            col.Children.Add(BoardUi.Cols("Auto,*,Auto,Auto", 8, UiKit.Icon("code", 14), open,
                UiKit.Chip(l.Status ?? p.Label(), BoardUi.C(l.Status == "merged" ? "Purple" : "Ok")),
                UiKit.IconButton("x", "Unlink pull request", () => _ = UnlinkPullRequest(p, l.Id), 12)));
        }

        var wiki = new TextBox { Watermark = "Search wiki pages and press Enter" };
        AutomationProperties.SetName(wiki, "Search wiki");
        wiki.KeyDown += async (_, e) =>
        {
            // Enter without a workspace is ignored and left unhandled.
            if (e.Key != Key.Enter || app.WorkspaceId is not { } ws) return;
            e.Handled = true;
            // A failed search clears the hits; Render then shows whatever hits remain.
            try { wikiHits = await app.Api.SearchWiki(ws, wiki.Text ?? ""); }
            catch (Exception ex) { app.ShowError(ex); wikiHits = []; }
            Render();
        };
        col.Children.Add(wiki);
        // Only hits that are not already linked to the card are offered.
        foreach (var h in wikiHits.Where(h => c.WikiLinks?.Any(w => w.PageId == h.Id) != true))
        {
            // Replace collapses the double space left by a missing emoji; clicking clears the hits
            // before linking, so they disappear on the next render.
            var link = UiKit.Button($"Link {h.Emoji} {h.Title}".Replace("  ", " "), () => { wikiHits = []; _ = LinkWiki(h.Id); }, "quiet");
            col.Children.Add(link);
        }
        var pr = new TextBox { Watermark = "Paste a pull request URL and press Enter" };
        AutomationProperties.SetName(pr, "Pull request URL");
        pr.KeyDown += (_, e) => { if (e.Key == Key.Enter) { _ = LinkPullRequest(pr.Text ?? ""); e.Handled = true; } };
        col.Children.Add(pr);
        return col;
    }

    private Control Comments(CardDetail c)
    {
        var box = new TextBox { Text = commentDraft, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, Watermark = "Write a comment…" };
        AutomationProperties.SetName(box, "Comment");
        // The draft follows every change in the box.
        box.TextChanged += (_, _) => commentDraft = box.Text ?? "";
        var send = UiKit.Button("Comment", () =>
        {
            // The draft is cleared before sending, so the render after AddComment shows an empty
            // box while the typed text is sent.
            var text = commentDraft;
            commentDraft = "";
            _ = AddComment(text);
        }, "brand");
        var col = BoardUi.V(10, Head(c.Comments.Count > 0 ? $"COMMENTS · {c.Comments.Count}" : "COMMENTS"), box,
            send.With(b => b.HorizontalAlignment = HorizontalAlignment.Right));
        // Comments are listed newest first.
        foreach (var m in c.Comments.OrderByDescending(m => m.CreatedAt))
            col.Children.Add(BoardUi.Cols("Auto,*", 10,
                new Avatar { NameText = m.Author.DisplayName, Url = m.Author.AvatarUrl, Size = 26, VerticalAlignment = VerticalAlignment.Top },
                BoardUi.V(3, BoardUi.H(6, UiKit.Text(m.Author.DisplayName ?? "Someone").With(t => t.FontWeight = FontWeight.SemiBold),
                        UiKit.Text(Format.Relative(m.CreatedAt), "small").With(t => t.VerticalAlignment = VerticalAlignment.Center)),
                    MarkdownView.Render(m.Body))));
        return col;
    }

    private Control ActivityList()
    {
        var col = BoardUi.V(6, Head("ACTIVITY"));
        // At most the 50 newest entries, newest first.
        foreach (var a in activity.OrderByDescending(a => a.CreatedAt).Take(50))
            col.Children.Add(BoardUi.Cols("*,Auto", 8,
                UiKit.Wrap($"{a.User?.DisplayName ?? "Someone"} {ActivityText.Describe(a.ActionType, a.OldValue, a.NewValue)}", "small"),
                UiKit.Text(Format.Relative(a.CreatedAt), "small")));
        if (activity.Count == 0) col.Children.Add(UiKit.Text("Nothing yet.", "muted"));
        return col;
    }

    // ——— the side panel ————————————————————————————————————————————————————————————————————

    private Control Side(CardDetail c)
    {
        var side = BoardUi.V(16);
        // The List picker needs a loaded board; picking the current list does nothing.
        if (board is { } b)
            side.Children.Add(Field("List", BoardPanels.Combo(b.Lists.Select(l => (l.Id, l.Title)), c.ListId,
                id => { if (id != c.ListId) _ = MoveTo(id); })));
        // Each picker here compares the pick with the card's current value and saves only on a
        // change.
        side.Children.Add(Field("Type", BoardPanels.Combo(CardTypes.All.Select(t => (t.ToString(), t.Label())), c.Kind.ToString(),
            t => { if (t != c.Kind.ToString()) _ = Save(new CardPatch().Type(Enum.Parse<CardType>(t))); })));
        // Priority has no None option, so a card without one starts with nothing selected.
        side.Children.Add(Field("Priority", BoardPanels.Combo(Priorities.All.Select(p => (p.ToString(), p.Label())), c.Priority?.ToString() ?? "",
            p => { if (p != c.Priority?.ToString()) _ = Save(new CardPatch().Priority(Enum.Parse<Priority>(p))); })));
        side.Children.Add(Field("Start date", Date(c.StartDate, d => new CardPatch().Start(d))));
        side.Children.Add(Field("Due date", Date(c.DueDate, d => new CardPatch().Due(d))));
        // The — option maps to an empty value, which fails int.TryParse and clears the points.
        side.Children.Add(Field("Story points", BoardPanels.Combo(StoryPoints.Scale.Select(n => (n.ToString(), n.ToString())).Prepend(("", "—")),
            c.StoryPoints?.ToString() ?? "", p => { if (p != (c.StoryPoints?.ToString() ?? "")) _ = Save(new CardPatch().Points(int.TryParse(p, out var n) ? n : null)); })));
        side.Children.Add(BoardUi.Cols("*,*", 10,
            Field("Estimate (h)", Hours(c.Estimate, "Estimate", n => new CardPatch().Estimate(n))),
            Field("Time spent (h)", Hours(c.TimeSpent, "Time spent", n => new CardPatch().TimeSpent(n)))));
        // An empty pick clears the recurrence; any other frequency is saved with interval 1, so
        // Weekly sends a weekly rule.
        side.Children.Add(Field("Repeat", BoardPanels.Combo(
            new[] { ("", "Doesn’t repeat"), (RecurrenceRule.Daily, "Daily"), (RecurrenceRule.Weekly, "Weekly"), (RecurrenceRule.Monthly, "Monthly") },
            c.RecurrenceRule?.Frequency ?? "", f =>
            {
                if (f != (c.RecurrenceRule?.Frequency ?? ""))
                    _ = Save(new CardPatch().Recurrence(f.Length == 0 ? null : new RecurrenceRule { Frequency = f, Interval = 1 }));
            })));
        if (c.RecurrenceRule is { } r) side.Children.Add(UiKit.Text(r.Summary, "small"));

        side.Children.Add(Field("Assignees", Tags(
            c.Assignees.Select(a => Tag(a.User.DisplayName ?? a.User.Name, BoardUi.C("Accent"), "assignee", () => ToggleAssignee(a.UserId))),
            "Assign someone", app.Members.Values.OrderBy(u => u.DisplayName).Select(u => BoardUi.Item(u.DisplayName ?? u.Name,
                () => _ = ToggleAssignee(u.Id), null, true, c.Assignees.Any(a => a.UserId == u.Id))))));

        // Label choices are the labels on any card of the loaded board plus the card's own, one
        // per id, sorted by name.
        var boardLabels = (board?.Lists ?? []).SelectMany(l => l.Cards).SelectMany(x => x.Labels ?? [])
            .Concat(c.Labels).Select(l => l.Label).DistinctBy(l => l.Id).OrderBy(l => l.Name);
        side.Children.Add(Field("Labels", Tags(
            c.Labels.Select(l => Tag(l.Label.Name, UiKit.Hex(l.Label.Color, BoardUi.C("Text3")), "label", () => ToggleLabel(l.LabelId))),
            "Add a label", boardLabels.Select(l => BoardUi.Item(l.Name, () => _ = ToggleLabel(l.Id), null, true, c.Labels.Any(x => x.LabelId == l.Id))))));

        var blockers = c.BlockedBy ?? [];
        // Blocker candidates are other cards on the board that do not already block this one, at
        // most 40.
        var candidates = (board?.Lists ?? []).SelectMany(l => l.Cards).Where(x => x.Id != cardId && blockers.All(b => b.BlockerId != x.Id)).Take(40);
        side.Children.Add(Field("Blocked by", Tags(
            blockers.Select(b => Tag(b.Blocker?.Title ?? b.BlockerId, BoardUi.C("Err"), "blocker", () => SetBlocker(b.BlockerId, false))),
            "Add a blocker", candidates.Select(x => BoardUi.Item(x.Title, () => _ = SetBlocker(x.Id, true))))));

        // The Epic field shows the load error, or a picker with None first; it is left out when
        // epics were never loaded.
        if (epicsError is not null) side.Children.Add(Field("Epic", UiKit.Wrap(epicsError, "small")));
        else if (epics is not null)
            side.Children.Add(Field("Epic", BoardPanels.Combo(epics.Select(e => (e.Id, e.Title)).Prepend(("", "None")), c.EpicEntityId ?? "",
                id => { if (id != (c.EpicEntityId ?? "")) _ = SetEpic(id.Length == 0 ? null : id); })));

        // The Sprint field has three states: no active sprint, already in it, or a button to add
        // the card.
        Control sprintField = sprint is not { } s ? UiKit.Text("No active sprint", "muted")
            : s.Contains(cardId) ? UiKit.Text($"In {s.Name}")
            : UiKit.Button($"Add to {s.Name}", () => _ = AddToSprint(), "quiet");
        side.Children.Add(Field("Sprint", sprintField));

        // Release works like Epic; the add menu offers only releases the card is not in.
        if (releasesError is not null) side.Children.Add(Field("Release", UiKit.Wrap(releasesError, "small")));
        else if (releases is not null)
            side.Children.Add(Field("Release", Tags(
                cardReleases.Select(r => Tag(r.Name, Planning.ReleaseColor(r.Status), "release", () => RemoveFromRelease(r.Id))),
                "Add to a release", releases.Where(r => cardReleases.All(x => x.Id != r.Id)).Select(r => BoardUi.Item(r.Name, () => _ = AddToRelease(r.Id))))));

        side.Children.Add(Field("Approval", ApprovalField(c)));
        if (c.CreatedAt is { } created) side.Children.Add(UiKit.Text("Created " + Format.DateTimeShort(created), "small"));
        return side;
    }

    private Control ApprovalField(CardDetail c)
    {
        // Any status other than PENDING, including none, offers submission, with a past outcome
        // and its notes shown above it.
        if (c.ApprovalStatus != "PENDING")
        {
            var submit = UiKit.Button("Submit for approval", () => _ = SubmitForApproval(), "quiet");
            return c.ApprovalStatus is null ? submit
                : BoardUi.V(6, UiKit.Wrap(ApprovalLabel(c.ApprovalStatus) + (string.IsNullOrEmpty(c.ApprovalNotes) ? "" : ": " + c.ApprovalNotes), "small"), submit);
        }
        // While pending, the notes are read when Approve or Reject is clicked.
        var notes = new TextBox { Watermark = "Notes (optional)", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        return BoardUi.V(6, UiKit.Text("Waiting for review", "small"), notes,
            BoardUi.H(6, UiKit.Button("Approve", () => _ = Review(true, notes.Text), "brand"),
                UiKit.Button("Reject", () => _ = Review(false, notes.Text), "quiet")));
    }

    /// <summary>
    /// The first letter stays and the rest is lower-cased, so "APPROVED" becomes "Approved".
    /// </summary>
    private static string ApprovalLabel(string status) => status[..1] + status[1..].ToLowerInvariant();

    /// <summary>
    /// Approved maps to Ok, Rejected to Err, and any other status to Warn.
    /// </summary>
    private static Color ApprovalColor(string status) => BoardUi.C(status == "APPROVED" ? "Ok" : status == "REJECTED" ? "Err" : "Warn");

    private Control Date(DateTimeOffset? value, Func<DateTimeOffset?, CardPatch> patch)
    {
        // The picker shows the local calendar date of the stored value.
        var picker = new CalendarDatePicker { SelectedDate = value?.ToLocalTime().Date, Watermark = "None", HorizontalAlignment = HorizontalAlignment.Stretch };
        picker.SelectedDateChanged += (_, _) =>
        {
            // Clearing sends null; a picked day goes through CalendarMath.Move with the stored
            // value. The save runs only when the local date changes, so re-picking the same day
            // sends nothing.
            DateTimeOffset? d = picker.SelectedDate is { } day ? CalendarMath.Move(value, day) : null;
            if (d?.ToLocalTime().Date != value?.ToLocalTime().Date) _ = Save(patch(d));
        };
        return picker;
    }

    private Control Hours(int? value, string name, Func<int?, CardPatch> patch)
    {
        var box = new TextBox { Text = value?.ToString() ?? "", Watermark = "—" };
        AutomationProperties.SetName(box, name);
        void Commit()
        {
            // Text that is not a whole number, or is negative, becomes null: "3" saves 3, while
            // "-2" or "abc" clears a set value and sends nothing when the field was already empty.
            int? n = int.TryParse(box.Text, out var v) && v >= 0 ? v : null;
            if (n != value) _ = Save(patch(n));
        }
        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        return box;
    }

    private static Control Head(string title, Control? action = null) =>
        BoardUi.Cols("*,Auto", 8, BoardUi.Section(title).With(t => t.VerticalAlignment = VerticalAlignment.Center), action);

    private static Control Field(string label, Control value)
    {
        // Combo boxes stretch to the side panel's width.
        if (value is ComboBox) value.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The label is shown upper-case as a section heading.
        return BoardUi.V(5, BoardUi.Section(label.ToUpperInvariant()), value);
    }

    /// <summary>A chip with an x that removes what it stands for.</summary>
    private Control Tag(string text, Color color, string what, Func<Task> remove)
    {
        var chip = UiKit.Chip(text, color);
        // The remove button is added inside the chip only when the chip's child is a Panel.
        var x = UiKit.IconButton("x", $"Remove {what} {text}", () => _ = remove(), 10);
        x.Padding = new Thickness(1);
        (chip.Child as Panel)?.Children.Add(x);
        return chip;
    }

    /// <summary>The chips, then a + button whose menu offers what can be added.</summary>
    private static Control Tags(IEnumerable<Control> chips, string add, IEnumerable<MenuItem> options)
    {
        var flow = BoardUi.Flow();
        foreach (var chip in chips) flow.Children.Add(chip);
        var items = options.ToList();
        var plus = UiKit.IconButton("plus", add, () => { }, 14);
        // The + button is disabled when nothing can be added; the options are materialised once
        // for the menu.
        plus.IsEnabled = items.Count > 0;
        var menu = new MenuFlyout();
        foreach (var i in items) menu.Items.Add(i);
        plus.Flyout = menu;
        flow.Children.Add(plus);
        return flow;
    }
}
