/*
 * Shows one board as a toolbar, a banner strip and a body that holds one of four views, picked
 * from a stored setting. Model changes, filter edits, mode switches and shortcuts all go through
 * Render, which posts at most one background rebuild at a time. RenderNow then rebuilds the
 * toolbar, banners and body from the model and the shared BoardContext. While attached, the page
 * is the static Current, joins the board and passes socket events and blocker changes to the model
 * on the UI thread. Detaching undoes each subscription.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.Input;
using Evlevel.App.Controls;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Boards;

/// <summary>The board page: toolbar, four views, banners, and the live wiring.</summary>
public sealed class BoardPage : UserControl
{
    /// <summary>
    /// Id is the value stored under boardMode and matched in RenderNow's switch; Label and Icon
    /// feed the segmented control.
    /// </summary>
    public static readonly (string Id, string Label, string Icon)[] Modes = [("board", "Board", "kanban"), ("list", "List", "list"), ("calendar", "Calendar", "calendar"), ("timeline", "Timeline", "timeline")];

    private readonly AppViewModel app;
    private readonly BoardModel model;
    private readonly BoardContext ctx;
    private readonly TextBox search = new()
    {
        Watermark = "Filter cards",
        Width = 160,
        Padding = new Thickness(28, 5, 8, 5),
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly ContentControl toolbar = new();
    private readonly ContentControl titleHost = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl modesHost = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl actionsHost = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl mineHost = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel banners = new();
    private readonly ContentControl body = new();
    /// <summary>
    /// Created once with an empty click action, because the flyout set in the constructor does the
    /// work; Toolbar only swaps its content and foreground on each render.
    /// </summary>
    private readonly Button filtersButton = BoardUi.ToolButton("filter", "Filters", () => { }, "Filter by assignee, priority, label, due date").With(b => b.VerticalAlignment = VerticalAlignment.Center);
    /// <summary>
    /// True while a RenderNow post is pending, so further Render calls are dropped until it runs.
    /// </summary>
    private bool queued;
    /// <summary>
    /// Kept so Detach removes the key handler from the same top level it was added to.
    /// </summary>
    private TopLevel? top;

    /// <summary>
    /// Cleared on detach only if it still points to this page, so another page that attached in
    /// between keeps its place.
    /// </summary>
    public static BoardPage? Current { get; private set; }
    public BoardModel Model => model;
    public BoardContext Context => ctx;

    /// <summary>The view mode, kept as a local preference.</summary>
    private string Mode
    {
        get
        {
            // Read on every access, so a stored id missing from Modes (say "gantt") falls back to
            // "board".
            string? m = app.Settings.Get("boardMode");
            return m is not null && Modes.Any(x => x.Id == m) ? m : "board";
        }
    }

    public BoardPage(AppViewModel app, string boardId)
    {
        this.app = app;
        model = new BoardModel(boardId, app);
        // Views and panels share this context; NewTask and Render are handed over as delegates so
        // they can open the modal and ask for rebuilds.
        ctx = new BoardContext
        {
            App = app,
            Model = model,
            NewTask = NewTask,
            Render = Render,
        };

        Focusable = true;
        AutomationProperties.SetName(search, "Filter cards");
        search.TextChanged += (_, _) =>
        {
            // Writes and re-renders only when the text really differs, with null treated as "", so
            // clearing an already empty box does nothing.
            if (ctx.Filter.Query != (search.Text ?? "")) { ctx.Filter.Query = search.Text ?? ""; Render(); }
        };
        search.KeyDown += (_, e) =>
        {
            // Clearing the text re-renders through TextChanged; focus goes back to the page, which
            // is Focusable for this reason.
            if (e.Key == Key.Escape) { search.Text = ""; Focus(); }
        };

        // The filter box carries its own magnifier.
        Panel searchBox = new();
        searchBox.Children.Add(search);
        // The icon sits inside the box's left padding; hit testing is off so clicks reach the text
        // box underneath.
        searchBox.Children.Add(UiKit.Icon("search", 13, "Text4").With(i => { i.Margin = new Thickness(9, 0, 0, 0); i.HorizontalAlignment = HorizontalAlignment.Left; i.IsHitTestVisible = false; }));
        searchBox.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(searchBox, "Filter cards (Ctrl+F)");

        modesHost.Margin = new Thickness(14, 0, 0, 0);
        // Seven columns: title, modes, a null star spacer that pushes the rest right, search,
        // mine, filters and actions.
        toolbar.Content = BoardUi.Bar(BoardUi.Cols("Auto,Auto,*,Auto,Auto,Auto,Auto", 6, titleHost, modesHost, null, searchBox, mineHost, filtersButton, actionsHost),
            "Surface", new Thickness(20, 10, 14, 10));

        DockPanel root = new();
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        DockPanel.SetDock(banners, Dock.Top);
        root.Children.Add(banners);
        root.Children.Add(body);
        Content = root;
        // Spinner shown until a RenderNow with a loaded board, or with an error, replaces it.
        body.Content = new ProgressBar { IsIndeterminate = true, Width = 160, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };

        // The filter flyout's content is built when it opens, so it can re-evaluate
        // against the current Filter each time.
        Flyout flyout = new() { Placement = PlacementMode.BottomEdgeAlignedRight };
        // The callback rebuilds the popover in place, with itself as the callback again, so it
        // reflects every filter change while the flyout stays open; Opening rebuilds it too.
        void FillFilters() => flyout.Content = BoardPanels.FilterPopover(ctx, FillFilters);
        flyout.Opening += (_, _) => FillFilters();
        filtersButton.Flyout = flyout;

        // Subscribed before Refresh so that its result triggers a render.
        model.Changed += Render;
        AttachedToVisualTree += (_, _) => Attach();
        DetachedFromVisualTree += (_, _) => Detach();
        // The first render fills the toolbar and keeps the spinner, since the board isn't loaded
        // yet.
        Render();
        model.Refresh();
    }

    private void Attach()
    {
        Current = this;
        app.JoinBoard(model.Id);
        app.BoardEvent += OnEvent;
        app.PropertyChanged += OnApp;
        BoardModel.BlockersChanged += OnBlockers;
        top = TopLevel.GetTopLevel(this);
        // Tunnel routing lets the page see shortcuts before focused children do; events already
        // handled are skipped.
        top?.AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private void Detach()
    {
        if (Current == this) Current = null;
        app.LeaveBoard(model.Id);
        app.BoardEvent -= OnEvent;
        app.PropertyChanged -= OnApp;
        BoardModel.BlockersChanged -= OnBlockers;
        top?.RemoveHandler(KeyDownEvent, OnKey);
        top = null;
    }

    /// <summary>Board events drain on the socket thread; the model is UI state.</summary>
    private void OnEvent(string name, System.Text.Json.JsonElement data)
    {
        // Cloned because the posted lambda runs later, after the handler returns and the original
        // element may no longer be usable.
        var copy = data.Clone();
        Avalonia.Threading.Dispatcher.UIThread.Post(() => model.Handle(name, copy));
    }

    private void OnBlockers(string id, bool blocked)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() => model.SetBlocked(id, blocked));

    private void OnApp(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Closing the card window may follow an edit the model never saw.
        if (e.PropertyName == nameof(AppViewModel.OpenCardId) && app.OpenCardId is null)
        {
            // Schedules a reload and reloads the extras whenever OpenCardId becomes null.
            model.ScheduleReload(150);
            model.LoadExtras();
        }
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Shortcuts are ignored while the page is hidden or a card is open.
        if (!IsEffectivelyVisible || app.OpenCardId is not null) return;
        // Ignores keys from a window other than the one this page is attached to.
        if (sender is Window w && w != top) return;
        // Meta counts as Ctrl, so Command-based shortcuts work too.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        if (ctrl && e.Key == Key.N) { NewTask(null); e.Handled = true; return; }
        if (ctrl && e.Key == Key.F) { FocusFilter(); e.Handled = true; return; }
        // F5 and Ctrl+R both refresh.
        if (e.Key == Key.F5 || (ctrl && e.Key == Key.R))
        {
            model.Refresh(); e.Handled = true;
        }
    }

    public void FocusFilter()
    {
        search.Focus();
        search.SelectAll();
    }

    /// <summary>Coalesces property-change storms into one rebuild per dispatch tick.</summary>
    public void Render()
    {
        if (queued) return;
        queued = true;
        // Three Render calls in one tick produce one post. queued is reset before RenderNow, so a
        // Render requested during the rebuild posts a new one.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { queued = false; RenderNow(); }, Avalonia.Threading.DispatcherPriority.Background);
    }

    public void SetMode(string mode)
    {
        app.Settings.Set("boardMode", mode);
        Render();
    }

    private void RenderNow()
    {
        Toolbar();
        // Banners are rebuilt from scratch each time: a sprint banner if there is a sprint, filter
        // chips if any filter is active.
        banners.Children.Clear();
        if (model.Sprint is { } sp) banners.Children.Add(BoardPanels.SprintBanner(ctx, sp));
        // The chips' clear action empties the search box; TextChanged then updates the query and
        // renders.
        if (ctx.Filter.IsActive) banners.Children.Add(BoardPanels.FilterChips(ctx, () => search.Text = ""));

        // With no board and no error, the body keeps what it already shows, at first the spinner.
        if (model.Board is null)
        {
            if (model.Error is { } msg)
                body.Content = BoardUi.V(12,
                        BoardUi.Empty("alert", "Couldn’t load this board", msg),
                        UiKit.Button("Try again", () => model.Refresh(), "quiet").With(b => b.HorizontalAlignment = HorizontalAlignment.Center))
                    .With(x => x.VerticalAlignment = VerticalAlignment.Center);
            return;
        }

        var visible = ctx.Visible;
        // Mode never returns an unknown id, so the default arm means "board". The empty-board
        // prompt appears only with no lists and no grouping.
        body.Content = Mode switch
        {
            "list" => BoardAltViews.Table(ctx, visible),
            "calendar" => BoardAltViews.Calendar(ctx, visible),
            "timeline" => BoardAltViews.Timeline(ctx, visible),
            _ => model.Lists.Count == 0 && ctx.GroupBy == GroupBy.None ? EmptyBoard() : KanbanView.Build(ctx),
        };
    }

    private Control EmptyBoard()
    {
        TextBox adder = new() { Watermark = "First list, e.g. To Do", Width = 260 };
        // Enter starts adding the list without awaiting; the page re-renders through the model's
        // Changed event.
        adder.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = model.AddList(adder.Text ?? ""); };
        return BoardUi.V(12,
                BoardUi.Empty("kanban", "This board has no lists yet", "Add a list to start organising cards."),
                adder.With(b => b.HorizontalAlignment = HorizontalAlignment.Center))
            .With(x => x.VerticalAlignment = VerticalAlignment.Center);
    }

    private void Toolbar()
    {
        // Loaded board title first, then the title from the app's board list, then "Board".
        string name = model.Board?.Title ?? app.Boards.FirstOrDefault(b => b.Id == model.Id)?.Title ?? "Board";
        TextBlock title = UiKit.Text(name, "h2").With(t => { t.MaxWidth = 240; });
        Control modes = BoardUi.Segmented(Modes.Select(m => (m.Id, m.Label, m.Icon)), Mode, SetMode);
        AutomationProperties.SetName(modes, "View");

        BoardFilter f = ctx.Filter;
        // The toggle flips OnlyMine on ctx.Filter as it was at this render.
        Button mine = BoardUi.ToolButton("user-check", null, () => { f.OnlyMine = !f.OnlyMine; Render(); },
                f.OnlyMine ? "Showing only my cards" : "Only my cards", "ghost");
        if (f.OnlyMine)
            mine.Res(Button.BackgroundProperty, "Surface3")
                .Res(Button.ForegroundProperty, "Accent");

        filtersButton.Content = BoardUi.H(6,
            new Icon { Kind = "filter", Size = 14 },
            new TextBlock { Text = f.ActiveCount > 0 ? $"Filters ({f.ActiveCount})" : "Filters", VerticalAlignment = VerticalAlignment.Center });
        // The button outlives renders, so the accent is cleared explicitly once no filters are
        // active.
        if (f.ActiveCount > 0) filtersButton.Res(Button.ForegroundProperty, "Accent");
        else filtersButton.ClearValue(Button.ForegroundProperty);

        Button group = BoardUi.ToolButton("layers", ctx.GroupBy == GroupBy.None ? null : ctx.GroupBy.ToString(),
            () => { }, "Group by (swimlanes)");
        MenuFlyout md = new();
        // One item per GroupBy value, with the current grouping checked; picking one sets it on
        // the context and renders.
        foreach (GroupBy g in Enum.GetValues<GroupBy>())
            md.Items.Add(BoardUi.Item(Grouping.Label(g), () => { ctx.GroupBy = g; Render(); }, null, true, g == ctx.GroupBy));
        group.Flyout = md;

        Button add = BoardUi.ToolButton("edit", "New task", () => NewTask(null), "New task (Ctrl+N)", "brand")
            .With(b => b.IsEnabled = model.Lists.Count > 0);
        Button refresh = UiKit.IconButton("refresh", "Refresh (F5)", () => model.Refresh(), 15);
        Button more = UiKit.IconButton("more", "More board actions", () => { }, 16);
        MenuFlyout m = new();
        m.Items.Add(BoardUi.Item("Archived cards…", ShowArchived, "archive"));
        // Starting a sprint is offered only while no sprint is running.
        if (model.Sprint is null) m.Items.Add(BoardUi.Item("Start a sprint…", StartSprint, "flag"));
        m.Items.Add(new Separator());
        m.Items.Add(BoardUi.Item("Rename board…", () => app.Show($"renameBoard:{model.Id}"), "pencil"));
        m.Items.Add(BoardUi.Item("Open on the web", () => app.OpenWeb("/board"), "external"));
        m.Items.Add(new Separator());
        m.Items.Add(BoardUi.Item("Delete board…", () => app.Show($"deleteBoard:{model.Id}"), "trash"));
        more.Flyout = m;

        titleHost.Content = title;
        modesHost.Content = modes;
        mineHost.Content = mine;
        actionsHost.Content = BoardUi.H(6, group, add, refresh, more);
    }

    public void OpenFilters() => filtersButton.Flyout?.ShowAt(filtersButton);

    /// <summary>Opens the new task modal.</summary>
    public void NewTask(string? listId)
    {
        // The same guard covers Ctrl+N, which bypasses the disabled button.
        if (model.Lists.Count == 0) return;
        BoardUi.ShowModal(BoardPanels.NewTaskWindow(ctx, listId), this);
    }

    /// <summary>Presents the archived-cards lister.</summary>
    public void ShowArchived() => BoardUi.ShowModal(BoardPanels.ArchivedWindow(ctx), this);

    public void StartSprint() => BoardUi.ShowModal(BoardPanels.StartSprintWindow(ctx), this);
}
