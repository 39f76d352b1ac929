/*
 * Builds the board screen's filter popover and chip bar, the active-sprint banner, and the modal
 * windows for starting sprints, creating, renaming and deleting boards, creating tasks and
 * managing archived cards. Filter editors write straight into the shared BoardContext filter and
 * call ctx.Render. The windows call the API through the app view model, then reload the board
 * model or update the sidebar collection. Every window is assembled from the Dialog, Form, Combo
 * and Prompt helpers at the end, and holds its own Window variable so button callbacks can close
 * it after a successful call.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Boards;

/// <summary>The board's panels and modal windows: filters, the sprint banner, and the board, task,
/// archive and sprint dialogs.</summary>
public static class BoardPanels
{
    // ——— filters ———————————————————————————————————————————————————————————————————————————

    /// <summary>Editors for every filter axis; each change re-renders the board at once.</summary>
    public static Control FilterPopover(BoardContext ctx, Action? changed = null)
    {
        var f = ctx.Filter;
        // Every filter edit re-renders the board first, then runs the caller's optional callback.
        void Apply() { ctx.Render(); changed?.Invoke(); }
        CheckBox Check(string label, bool on, Action<bool> set)
        {
            var box = new CheckBox { Content = label, IsChecked = on };
            // The setter runs before Apply, so the render already sees the new value; IsChecked is
            // nullable, so it is compared with true.
            box.IsCheckedChanged += (_, _) => { set(box.IsChecked == true); Apply(); };
            return box;
        }
        // Checking adds the value and clearing removes it; the HashSet ignores a repeated add, and
        // removing a missing value does nothing.
        void Toggle<T>(HashSet<T> set, T value, bool on) { if (on) set.Add(value); else set.Remove(value); }

        var root = BoardUi.V(10);
        root.Width = 280;
        // Clear is enabled only when at least one filter was active at the moment the popover was
        // built.
        root.Children.Add(BoardUi.Cols("*,Auto", 8, UiKit.Text("Filters", "h2"),
            UiKit.Button("Clear", () => { f.Clear(); Apply(); }, "link").With(b => b.IsEnabled = f.ActiveCount > 0)));

        // Assignee options come from the cards currently on the board, one per user id, sorted by
        // display name with Name as the fallback; with no assigned cards the group is left out.
        var people = ctx.Model.AllCards.SelectMany(c => c.Assignees ?? []).DistinctBy(a => a.UserId)
            .OrderBy(a => a.User.DisplayName ?? a.User.Name).ToList();
        if (people.Count > 0)
            root.Children.Add(Group("ASSIGNEE", people.Select(a =>
                Check(a.User.DisplayName ?? a.User.Name, f.Assignees.Contains(a.UserId), on => Toggle(f.Assignees, a.UserId, on)))));
        root.Children.Add(Group("PRIORITY", Priorities.All.Select(p =>
            Check(Priorities.Label(p), f.Priorities.Contains(p), on => Toggle(f.Priorities, p, on)))));
        // Label filters hold lower-case names: that is what the filter compares against.
        var labels = ctx.Model.Labels;
        if (labels.Count > 0)
            root.Children.Add(Group("LABEL", labels.Select(l =>
                Check(l.Name, f.Labels.Contains(l.Name.ToLowerInvariant()), on => Toggle(f.Labels, l.Name.ToLowerInvariant(), on)))));
        // There is one checkbox per DueFilter value, but the filter holds at most one. Checking an
        // option sets it. Unchecking clears it only when that value is still current, so
        // unchecking an option that was already replaced keeps the newer choice.
        root.Children.Add(Group("DUE", Enum.GetValues<DueFilter>().Select(d =>
            Check(d.Label(), f.Due == d, on => f.Due = on ? d : f.Due == d ? null : f.Due))));
        root.Children.Add(Group("MORE",
        [
            Check("Only blocked cards", f.BlockedOnly, on => f.BlockedOnly = on),
            Check("Only my cards", f.OnlyMine, on => f.OnlyMine = on),
        ]));
        // The popover is capped at 560 high and scrolls vertically; horizontal scrolling is
        // disabled, so content is held to the 280-wide column.
        return new ScrollViewer { Content = root, MaxHeight = 560, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        // A titled group: the section heading followed by its checkboxes in a tight vertical
        // stack.
        static Control Group(string title, IEnumerable<Control> items) => BoardUi.V(4, [BoardUi.Section(title), .. items]);
    }

    /// <summary>One removable chip per active filter, plus Clear all.</summary>
    public static Control FilterChips(BoardContext ctx, Action clearSearch)
    {
        var f = ctx.Filter;
        var flow = BoardUi.Flow();
        // Each chip removes its own filter and then re-renders the board; the search chip also
        // calls clearSearch so the search box empties along with the query.
        void Chip(string text, Action remove)
        {
            var b = new Button
            {
                Classes = { "quiet" }, Padding = new Thickness(8, 2),
                Content = BoardUi.H(4, UiKit.Text(text).With(t => t.FontSize = 12), UiKit.Icon("x", 11)),
            };
            AutomationProperties.SetName(b, "Remove filter " + text);
            b.Click += (_, _) => { remove(); ctx.Render(); };
            flow.Children.Add(b);
        }
        // Maps user id to display name for assignee chips; an id whose user is on no current card
        // is shown as the raw id.
        var names = ctx.Model.AllCards.SelectMany(c => c.Assignees ?? []).DistinctBy(a => a.UserId)
            .ToDictionary(a => a.UserId, a => a.User.DisplayName ?? a.User.Name);

        // The query is trimmed before the test, so a whitespace-only search gets no chip, and "
        // bug " shows as “bug”.
        if (f.Query.Trim().Length > 0) Chip($"“{f.Query.Trim()}”", () => { f.Query = ""; clearSearch(); });
        if (f.OnlyMine) Chip("My cards", () => f.OnlyMine = false);
        // Each set is copied with ToList before iterating, so the loops read a fixed snapshot.
        foreach (var a in f.Assignees.ToList()) Chip(names.GetValueOrDefault(a, a), () => f.Assignees.Remove(a));
        foreach (var p in f.Priorities.ToList()) Chip(Priorities.Label(p), () => f.Priorities.Remove(p));
        // Stored label names are lower-case, so the chip looks up the label with a matching
        // lower-cased name to show its own casing, e.g. stored "urgent" shows "Urgent"; with no
        // match the stored name is shown.
        foreach (var l in f.Labels.ToList()) Chip(ctx.Model.Labels.FirstOrDefault(x => x.Name.ToLowerInvariant() == l)?.Name ?? l, () => f.Labels.Remove(l));
        if (f.Due is { } d) Chip(d.Label(), () => f.Due = null);
        if (f.BlockedOnly) Chip("Blocked", () => f.BlockedOnly = false);

        // Compares the cards passing the filter with every card on the board, e.g. "Showing 3 of
        // 12 cards".
        int shown = ctx.Visible.Count, all = ctx.Model.AllCards.Count();
        // Clear all resets every filter through ClearAll, empties the search box and re-renders
        // once.
        var clear = UiKit.Button("Clear all", () => { f.ClearAll(); clearSearch(); ctx.Render(); }, "link");
        return BoardUi.Bar(BoardUi.Cols("Auto,*,Auto", 10,
                UiKit.Text($"Showing {shown} of {all} cards", "small").With(t => t.VerticalAlignment = VerticalAlignment.Center),
                flow, clear.With(b => b.VerticalAlignment = VerticalAlignment.Center)),
            "Surface", new Thickness(20, 6, 14, 6), true);
    }

    // ——— sprint ————————————————————————————————————————————————————————————————————————————

    /// <summary>The active sprint: dates, days left, progress, an editable goal and Complete sprint.</summary>
    public static Control SprintBanner(BoardContext ctx, Sprint sprint)
    {
        var (done, total) = sprint.Progress;
        int left = sprint.DaysLeft();
        // Worked cases: left 3 gives "3 days left", 1 gives "1 day left", 0 gives "Ends today", -1
        // gives "Ended 1 day ago", and -4 gives "Ended 4 days ago".
        string when = left > 1 ? $"{left} days left" : left == 1 ? "1 day left" : left == 0 ? "Ends today" : $"Ended {-left} day{(left == -1 ? "" : "s")} ago";
        // Both dates are shown in local time as day and abbreviated month.
        var dates = $"{sprint.StartDate.ToLocalTime():d MMM} – {sprint.EndDate.ToLocalTime():d MMM}";

        var goal = new TextBox { Text = sprint.Goal ?? "", Watermark = "Add a sprint goal", MinWidth = 220, Padding = new Thickness(8, 3) };
        AutomationProperties.SetName(goal, "Sprint goal");
        // The goal is sent only when its text differs from the sprint's stored goal, with null
        // read as empty; the save is not awaited.
        void SaveGoal() { if ((goal.Text ?? "") != (sprint.Goal ?? "")) _ = ctx.Model.SaveGoal(goal.Text ?? ""); }
        goal.LostFocus += (_, _) => SaveGoal();
        goal.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) SaveGoal(); };

        // The sprint closes only after the confirm dialog returns true; that dialog is owned by
        // the window holding the goal box.
        var complete = UiKit.Button("Complete sprint", async () =>
        {
            if (await BoardUi.Confirm(goal, $"Complete {sprint.Name}?", "Unfinished cards leave the sprint.", "Complete sprint"))
                await ctx.Model.CloseSprint();
        }, "quiet");

        // The progress bar's maximum is at least 1, so a sprint with no cards shows an empty bar
        // rather than a zero-range one, while the text still reads "0/0 done".
        return BoardUi.Bar(BoardUi.Cols("Auto,Auto,Auto,*,Auto,Auto", 10,
                UiKit.Icon("flag", 14, "Accent"),
                UiKit.Text(sprint.Name).With(t => { t.FontWeight = FontWeight.SemiBold; t.VerticalAlignment = VerticalAlignment.Center; }),
                UiKit.Text($"{dates} · {when}", "small").With(t => t.VerticalAlignment = VerticalAlignment.Center),
                goal,
                BoardUi.H(6, BoardUi.Progress(done, Math.Max(total, 1), "Ok", 90).With(p => p.VerticalAlignment = VerticalAlignment.Center),
                    UiKit.Text($"{done}/{total} done", "small").With(t => t.VerticalAlignment = VerticalAlignment.Center)),
                complete),
            "Surface", new Thickness(20, 6, 14, 6), true);
    }

    /// <summary>
    /// Start defaults to today and end to fourteen days later; the Start button needs a workspace
    /// and a non-blank name, and on success it closes the window and reloads the board's extras.
    /// </summary>
    public static Window StartSprintWindow(BoardContext ctx)
    {
        var app = ctx.App;
        // w is assigned only after the button is built, so the callback reads it at click time,
        // once Dialog has returned.
        Window? w = null;
        var name = new TextBox { Watermark = "e.g. Sprint 12" };
        var start = BoardUi.DatePicker(DateTime.Today, 150);
        var end = BoardUi.DatePicker(DateTime.Today.AddDays(14), 150);
        var goal = new TextBox { Watermark = "What should this sprint achieve?", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 60 };
        var create = UiKit.Button("Start sprint", async () =>
        {
            var ws = app.WorkspaceId;
            if (ws is null || string.IsNullOrWhiteSpace(name.Text)) return;
            try
            {
                // A cleared picker falls back to today or today plus fourteen days, and each date
                // passes through CalendarMath.Move with no previous value before being sent.
                await app.Api.StartSprint(ws, name.Text.Trim(), CalendarMath.Move(null, start.SelectedDate ?? DateTime.Today),
                    CalendarMath.Move(null, end.SelectedDate ?? DateTime.Today.AddDays(14)), goal.Text ?? "");
                w?.Close();
                await ctx.Model.LoadExtras();
            }
            catch (Exception e) { app.ShowError(Planning.LoadError(e, "Sprints")); }
        }, "brand");
        w = Dialog("Start a sprint", Form(("Name", name), ("Start", start), ("End", end), ("Goal", goal)), create);
        w.Opened += (_, _) => name.Focus();
        return w;
    }

    // ——— boards ————————————————————————————————————————————————————————————————————————————

    /// <summary>Creates the board and its template's lists, lists it in the sidebar and opens it.</summary>
    public static async Task<Board?> CreateBoard(AppViewModel app, string title, BoardTemplate template)
    {
        // Nothing is sent without a workspace or with a blank title; the title is trimmed, so "
        // Q3 plan " becomes "Q3 plan".
        var ws = app.WorkspaceId;
        if (ws is null || title.Trim().Length == 0) return null;
        try
        {
            var b = await app.Api.CreateBoard(ws, title.Trim());
            // Lists are created one after another in ListSpecs order, each call awaited before the
            // next.
            foreach (var (t, color) in template.ListSpecs) await app.Api.CreateList(b.Id, t, color);
            // The board joins the sidebar collection and becomes the selection only after every
            // list call has succeeded; any failure is shown and null is returned.
            app.Boards.Add(b);
            app.Selection = new SidebarItem.BoardItem(b.Id);
            return b;
        }
        catch (Exception e) { app.ShowError(e); return null; }
    }

    public static Window NewBoardWindow(AppViewModel app)
    {
        Window? w = null;
        var name = new TextBox { Watermark = "e.g. Website relaunch" };
        // The first template is preselected.
        var picked = BoardTemplate.All[0];
        var templates = new UniformGrid { Columns = 2 };
        // Paint rebuilds every template button, so only the picked one gets the accent icon and
        // border; clicking a button changes picked and repaints.
        void Paint()
        {
            templates.Children.Clear();
            foreach (var t in BoardTemplate.All)
            {
                var on = t == picked;
                var b = new Button
                {
                    Classes = { "ghost" }, Margin = new Thickness(3), Padding = new Thickness(10, 8),
                    HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                    BorderThickness = new Thickness(1),
                    Content = BoardUi.Cols("Auto,*", 8, UiKit.Icon(t.Icon, 16, on ? "Accent" : "Text3"),
                        BoardUi.V(2, UiKit.Text(t.Name).With(x => x.FontWeight = FontWeight.SemiBold),
                            UiKit.Text(t.Lists.Length == 0 ? "Start empty" : string.Join(" · ", t.Lists), "small"))),
                };
                b.Res(Button.BorderBrushProperty, on ? "Accent" : "Border");
                AutomationProperties.SetName(b, "Template " + t.Name);
                b.Click += (_, _) => { picked = t; Paint(); };
                templates.Children.Add(b);
            }
        }
        Paint();
        var create = UiKit.Button("Create board", async () =>
        {
            // The window stays open when CreateBoard returns null, so the name can be edited and
            // tried again.
            if (await CreateBoard(app, name.Text ?? "", picked) is not null) w?.Close();
        }, "brand");
        w = Dialog("New board", BoardUi.V(12, Form(("Name", name)), BoardUi.Section("TEMPLATE"), templates), create, 520);
        w.Opened += (_, _) => name.Focus();
        return w;
    }

    public static Window? RenameBoardWindow(AppViewModel app, string? boardId)
    {
        // Returns no window when no board has this id.
        var i = app.Boards.ToList().FindIndex(b => b.Id == boardId);
        if (i < 0) return null;
        var board = app.Boards[i];
        return Prompt("Rename board", "Name", board.Title, "Rename", async title =>
        {
            try
            {
                await app.Api.RenameBoard(board.Id, title);
                // Replacing the item raises CollectionChanged, which rebuilds the sidebar.
                var at = app.Boards.IndexOf(board);
                // The board is looked up again at save time, since the collection can change while
                // the prompt is open; the with expression swaps in a copy carrying the new title,
                // and a board no longer listed is only renamed on the server.
                if (at >= 0) app.Boards[at] = board with { Title = title };
                // If the renamed board is the one on screen, its page model reloads to pick up the
                // new title.
                if (BoardPage.Current?.Model.Id == board.Id) _ = BoardPage.Current.Model.Load();
            }
            catch (Exception e) { app.ShowError(e); }
        });
    }

    public static Window? DeleteBoardWindow(AppViewModel app, string? boardId)
    {
        // Returns no window when no board has this id.
        if (app.Boards.FirstOrDefault(b => b.Id == boardId) is not { } board) return null;
        Window? w = null;
        var delete = UiKit.Button("Delete board", async () =>
        {
            // The board's page is closed first, so the change event the delete sends cannot make it
            // reload a board that is gone.
            var was = app.Selection;
            // Only when the board being deleted is selected does the selection move to Home; the
            // previous selection is kept in was and restored if the delete fails.
            if (was is SidebarItem.BoardItem s && s.Id == board.Id) app.Selection = new SidebarItem.Home();
            try
            {
                await app.Api.DeleteBoard(board.Id);
                // The sidebar entry and the dialog go only after the server call returns; a toast
                // then names the deleted board.
                app.Boards.Remove(board);
                w?.Close();
                app.ShowToast($"Deleted “{board.Title}”", null);
            }
            catch (Exception e) { app.Selection = was; app.ShowError(e); }
        }, "brand");
        // The action button takes the Err background, marking it as destructive.
        delete.Res(Button.BackgroundProperty, "Err");
        w = Dialog($"Delete “{board.Title}”?", UiKit.Wrap("Its lists and cards are deleted with it. This can’t be undone.", "muted"), delete);
        return w;
    }

    // ——— cards —————————————————————————————————————————————————————————————————————————————

    public static Window NewTaskWindow(BoardContext ctx, string? listId)
    {
        var app = ctx.App;
        Window? w = null;
        var lists = ctx.Model.Lists;
        var title = new TextBox { Watermark = "What needs doing?" };
        var description = new TextBox { Watermark = "Description (Markdown)", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 80 };
        // The List combo starts on listId when that list is on the board, else on the first list;
        // with no lists it starts on no item, and creation is then blocked.
        var list = Combo(lists.Select(l => (l.Id, l.Title)), listId is not null && lists.Any(l => l.Id == listId) ? listId : lists.FirstOrDefault()?.Id ?? "");
        var type = Combo(CardTypes.All.Select(t => (t.ToString(), t.Label())), CardType.Task.ToString());
        // Priority and Points start on an empty value labelled None or —. An empty Points value
        // fails int.TryParse and is sent as null, so picking 5 sends 5 and leaving — sends no
        // points.
        var priority = Combo(Priorities.All.Select(p => (p.ToString(), p.Label())).Prepend(("", "None")), "");
        var points = Combo(StoryPoints.Scale.Select(n => (n.ToString(), n.ToString())).Prepend(("", "—")), "");
        var due = new CalendarDatePicker { Width = 150, Watermark = "No due date" };
        var create = UiKit.Button("Create task", async () =>
        {
            var t = title.Text?.Trim() ?? "";
            // Creation needs a non-blank trimmed title and a picked, non-empty list id.
            if (t.Length == 0 || Picked(list) is not { Length: > 0 } l) return;
            try
            {
                // Type falls back to Task when nothing is picked; a set due date passes through
                // CalendarMath.Move with no previous value.
                await app.Api.CreateCard(new NewCardPayload(l, t, description.Text,
                    Priorities.Parse(Picked(priority)), Enum.Parse<CardType>(Picked(type) ?? "Task"), null,
                    due.SelectedDate is { } d ? CalendarMath.Move(null, d) : null,
                    int.TryParse(Picked(points), out var n) ? n : null));
                // The window closes before the board reloads.
                w?.Close();
                await ctx.Model.Load();
            }
            catch (Exception e) { app.ShowError(e); }
        }, "brand");
        w = Dialog("New task", Form(("Title", title), ("Description", description), ("List", list), ("Type", type),
            ("Priority", priority), ("Due", due), ("Points", points)), create, 500);
        w.Opened += (_, _) => title.Focus();
        return w;
    }

    public static Window ArchivedWindow(BoardContext ctx)
    {
        var app = ctx.App;
        var rows = BoardUi.V(2);
        // Load clears the rows, fetches the archived cards and adds one row per card; a fetch
        // error leaves only the message, and an empty result shows the empty state.
        async Task Load()
        {
            rows.Children.Clear();
            List<ArchivedCard> cards;
            try { cards = await app.Api.ArchivedCards(ctx.Model.Id); }
            catch (Exception e) { rows.Children.Add(UiKit.Wrap(e.Message, "error")); return; }
            if (cards.Count == 0) rows.Children.Add(BoardUi.Empty("archive", "No archived cards"));
            foreach (var c in cards)
            {
                // The subtitle joins the list title and "archived" plus a relative time, dropping
                // null parts, so a card without UpdatedAt shows only its list title.
                var sub = string.Join(" · ", new[] { c.List?.Title, c.UpdatedAt is { } u ? "archived " + Format.Relative(u) : null }.Where(s => s is not null));
                // Restoring un-archives through an update patch with Archived(false).
                var restore = UiKit.Button("Restore", async () => await Act(() => app.Api.UpdateCard(c.Id, new CardPatch().Archived(false))), "quiet");
                AutomationProperties.SetName(restore, "Restore " + c.Title);
                var delete = UiKit.IconButton("trash", "Delete " + c.Title, async () =>
                {
                    // Deleting asks first, with the confirm marked as dangerous.
                    if (await BoardUi.Confirm(rows, $"Delete “{c.Title}”?", "This can’t be undone.", "Delete", true))
                        await Act(() => app.Api.DeleteCard(c.Id));
                }, 14);
                rows.Children.Add(BoardUi.Cols("*,Auto,Auto", 8,
                    BoardUi.V(2, UiKit.Text(c.Title).With(t => t.FontWeight = FontWeight.Medium), UiKit.Text(sub, "small")),
                    restore.With(b => b.VerticalAlignment = VerticalAlignment.Center), delete).With(g => g.Margin = new Thickness(4, 6)));
            }
        }
        // Act runs one call, shows any failure, and then refreshes both the archive list and the
        // board either way, so the two stay in step.
        async Task Act(Func<Task> call)
        {
            try { await call(); }
            catch (Exception e) { app.ShowError(e); }
            await Load();
            await ctx.Model.Load();
        }
        Window? w = null;
        w = UiKit.Dialog("Archived cards", BoardUi.V(12, UiKit.Text("Archived cards", "h2"),
            new ScrollViewer { Content = rows, MaxHeight = 420, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled },
            BoardUi.Buttons(UiKit.Button("Close", () => w?.Close(), "quiet"))), 480);
        // The list loads each time the window opens, not when it is built.
        w.Opened += (_, _) => _ = Load();
        return w;
    }

    // ——— building blocks ———————————————————————————————————————————————————————————————————

    /// <summary>A one-field dialog: the field starts with <paramref name="initial"/>, and OK or Enter saves a non-blank value.</summary>
    public static Window Prompt(string title, string label, string initial, string ok, Func<string, Task> save)
    {
        Window? w = null;
        var box = new TextBox { Text = initial };
        // Save is shared by Enter and the OK button. Blank input is ignored and the window stays
        // open; otherwise the window closes before save runs, so the callback's own errors appear
        // after the dialog is gone.
        async void Save()
        {
            var t = box.Text?.Trim() ?? "";
            if (t.Length == 0) return;
            w?.Close();
            await save(t);
        }
        box.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) Save(); };
        w = Dialog(title, Form((label, box)), UiKit.Button(ok, Save, "brand"), 400);
        // On open the field is focused with its text selected, so typing replaces the initial
        // value.
        w.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        return w;
    }

    /// <summary>Title, body and a Cancel + action row, in the app's dialog frame.</summary>
    private static Window Dialog(string title, Control body, Button action, double width = 460)
    {
        Window? w = null;
        // As the default button, the action runs when Enter is pressed in the dialog.
        action.IsDefault = true;
        // Cancel closes through w, which is set by the time any click can happen.
        w = UiKit.Dialog(title, BoardUi.V(16, UiKit.Text(title, "h2"), body,
            BoardUi.Buttons(UiKit.Button("Cancel", () => w?.Close(), "quiet"), action)), width);
        return w;
    }

    public static ComboBox Combo(IEnumerable<(string Value, string Label)> options, string selected, Action<string>? changed = null)
    {
        var combo = new ComboBox { MinWidth = 150 };
        foreach (var (value, label) in options)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            combo.Items.Add(item);
            // Selection goes to the last item whose value equals selected; if none matches, the
            // combo starts with nothing selected.
            if (value == selected) combo.SelectedItem = item;
        }
        // The handler is attached after the initial selection, so building the combo does not fire
        // changed, and a cleared selection, where Picked is null, is not reported.
        if (changed is not null)
            combo.SelectionChanged += (_, _) => { if (Picked(combo) is { } v) changed(v); };
        return combo;
    }

    /// <summary>
    /// Null when nothing is selected or the item's Tag is not a string.
    /// </summary>
    public static string? Picked(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as string;

    public static Control Form(params (string Label, Control Field)[] rows)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 10, ColumnSpacing = 12 };
        // Row i gets the label in column 0, centred vertically, and the field in column 1, which
        // takes the remaining width.
        for (int i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = UiKit.Text(rows[i].Label, "small").With(t => t.VerticalAlignment = VerticalAlignment.Center);
            Grid.SetRow(label, i);
            Grid.SetRow(rows[i].Field, i);
            Grid.SetColumn(rows[i].Field, 1);
            grid.Children.Add(label);
            grid.Children.Add(rows[i].Field);
        }
        return grid;
    }
}
