/*
 * Builds the signed-in layout in code. A fixed-width sidebar holds the workspace switcher, the
 * navigation rows, the update banner and the account bar. Beside it, a content pane holds the
 * error bar, the selected page and a floating toast. Nothing is built until the DataContext
 * becomes a new AppViewModel; the view then subscribes to that model's property and collection
 * events, and each event redraws only the part that shows it. Navigation and account rebuilds are
 * posted to the UI dispatcher, and a dictionary of row buttons lets the selection highlight change
 * without rebuilding the sidebar.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Evlevel.App.Controls;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;
using static Evlevel.App.Ui.ResourceBindings;
using static Evlevel.App.Ui.UiKit;

namespace Evlevel.App.Views;

/// The signed-in frame: sidebar, page area, banners, toast and account bar.
public sealed class ShellView : UserControl
{
    /// <summary>
    /// The model the view was last built for, compared by reference so the same model set again
    /// does not rebuild; later methods use app! because they only run after Build has set it.
    /// </summary>
    private AppViewModel? app;
    /// <summary>
    /// Hosts the current page; only ShowPage replaces its Content.
    /// </summary>
    private readonly ContentControl page = new();
    private readonly StackPanel nav = new() { Spacing = 1 };
    /// <summary>
    /// Maps each sidebar item to its button and is refilled together with nav on every rebuild. An
    /// item equal to one already present overwrites that entry, so only the later button would be
    /// highlighted.
    /// </summary>
    private readonly Dictionary<SidebarItem, Button> rows = [];
    /// <summary>
    /// These parts are created once and moved into each new layout by Build; the Build and Sync
    /// methods fill them in place rather than replacing them.
    /// </summary>
    private readonly Border errorBar, toastBox, updateBanner;
    private readonly Button workspaceButton;
    private readonly StackPanel accountBar;
    /// <summary>
    /// The selection that page currently shows; ShowPage skips work while it matches, and Redraw
    /// clears it to force a fresh page.
    /// </summary>
    private SidebarItem shownPage;
    /// <summary>
    /// True while a background-priority rebuild is queued, so a burst of channel changes queues
    /// only one.
    /// </summary>
    private bool navQueued;
    /// <summary>The app channel's logo, loaded once for every sidebar rebuild.</summary>
    private static readonly Lazy<Avalonia.Media.Imaging.Bitmap> Logo = new(() =>
    {
        // The stream is disposed once the bitmap is constructed. Lazy defers loading until the
        // first app-kind channel row asks for Value.
        using var stream = AssetLoader.Open(new Uri("avares://Evlevel/Assets/evlevel-256.png"));
        return new Avalonia.Media.Imaging.Bitmap(stream);
    });

    public ShellView()
    {
        // The error bar, toast and update banner start hidden and become visible only when their
        // Sync or Build method finds something to show.
        errorBar = new Border { IsVisible = false, Padding = new Thickness(12, 9), BorderThickness = new Thickness(0, 0, 0, 1) };
        toastBox = new Border { IsVisible = false, CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 18), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
        updateBanner = new Border { IsVisible = false, Margin = new Thickness(10, 6), Padding = new Thickness(10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        workspaceButton = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8) };
        workspaceButton.Classes.Add("quiet");
        accountBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        DataContextChanged += (_, __) =>
        {
            // Build runs every time DataContext becomes another AppViewModel; the same one set
            // again keeps the view as it is. Before that, the view has no content.
            if (DataContext is AppViewModel a && a != app) { app = a; Build(); }
        };
        // The application outlives this view, so its theme handler is held only while shown.
        AttachedToVisualTree += (_, __) => { if (Application.Current is { } theme) theme.ActualThemeVariantChanged += OnThemeChanged; };
        DetachedFromVisualTree += (_, __) => { if (Application.Current is { } theme) theme.ActualThemeVariantChanged -= OnThemeChanged; };
    }

    /// <summary>
    /// Moves the kept parts into a new layout, subscribes to the model, then fills every part. The
    /// layout has to exist before the fills, because they write into the kept controls rather than
    /// returning new ones.
    /// </summary>
    private void Build()
    {
        // A second build takes the kept parts out of the old layout before placing them again.
        foreach (var kept in new Control[] { workspaceButton, updateBanner, accountBar, nav, errorBar, page, toastBox })
            if (kept.Parent is Panel panel) panel.Children.Remove(kept); else if (kept.Parent is Decorator decorator) decorator.Child = null;
        // The top and bottom children are docked first, so the ScrollViewer added last fills the
        // height between them; the nav scrolls while the workspace button and account bar stay
        // put.
        var sidebar = Res(new DockPanel { Width = 260 }, Panel.BackgroundProperty, "Surface");
        sidebar.Children.Add(Dock(new Border { Padding = new Thickness(10, 10, 10, 6), Child = workspaceButton }, Avalonia.Controls.Dock.Top));
        sidebar.Children.Add(Dock(new StackPanel
        {
            Children =
            {
                updateBanner,
                Res(new Border { Height = 1 }, Border.BackgroundProperty, "Border"),
                new Border { Padding = new Thickness(12, 9), Child = accountBar }
            }
        }, Avalonia.Controls.Dock.Bottom));
        sidebar.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border { Padding = new Thickness(0, 4, 0, 12), Child = nav }
        });

        // The Auto row holds the error bar, which takes no space while hidden; the star row gives
        // the page the rest.
        var content = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        content.Children.Add(errorBar);
        Grid.SetRow(page, 1);
        content.Children.Add(page);
        // Panel overlays its children, and toastBox comes after content, so the toast is drawn
        // above the page at bottom centre.
        var pane = Res(new Panel { Children = { content, toastBox } }, Panel.BackgroundProperty, "Bg");

        // The sidebar and a one-pixel divider dock left, and the pane, added last, fills the
        // remaining width.
        Content = new DockPanel
        {
            Children =
            {
                Dock(sidebar, Avalonia.Controls.Dock.Left),
                Dock(Res(new Border { Width = 1 }, Border.BackgroundProperty, "Border"), Avalonia.Controls.Dock.Left),
                pane
            }
        };

        // Chat changes are routed by property name: availability and role change which sidebar
        // sections exist, while status and do-not-disturb only change the account bar.
        app!.PropertyChanged += OnApp;
        app.Chat.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(ChatModel.Available) or nameof(ChatModel.Role)) RebuildNav(); if (e.PropertyName is nameof(ChatModel.MyStatus) or nameof(ChatModel.DndOn)) BuildAccount(); };
        app.Chat.PublicChannels.CollectionChanged += (_, __) => RebuildNav();
        app.Chat.DirectMessages.CollectionChanged += (_, __) => RebuildNav();
        app.Boards.CollectionChanged += (_, __) => RebuildNav();
        app.Notifications.CollectionChanged += (_, __) => RebuildNav();
        // Posted rather than run inline, so the banner is built on the UI thread whichever thread
        // raises the updater event.
        app.Updater.PropertyChanged += (_, __) => Avalonia.Threading.Dispatcher.UIThread.Post(BuildUpdateBanner);

        // The account bar and nav are posted, so they appear after Build returns; the page, error
        // bar and toast are filled at once.
        BuildWorkspaceButton(); BuildAccount(); BuildUpdateBanner();
        RebuildNav(); ShowPage(); SyncError(); SyncToast();
    }

    /// <summary>
    /// Ignored until a model is attached, since Redraw reads app; the redraw is queued on the
    /// dispatcher.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e) { if (app is not null) Avalonia.Threading.Dispatcher.UIThread.Post(Redraw); }

    /// <summary>
    /// Several parts read brushes only once, such as the workspace mark's Brand colour, the white
    /// badge text and the banner's fixed colour. After a theme change every part is rebuilt so each
    /// picks up the new variant.
    /// </summary>
    private void Redraw()
    {
        // Without this, ShowPage would return early because the selection has not changed, leaving
        // the old page in place.
        shownPage = null!;
        ShowPage(); BuildWorkspaceButton(); BuildAccount(); BuildUpdateBanner(); RebuildNav(); SyncError(); SyncToast();
    }

    /// <summary>
    /// Sets the attached Dock value and hands back the same control, so it can be placed inline
    /// inside collection initialisers.
    /// </summary>
    private static T Dock<T>(T c, Avalonia.Controls.Dock d) where T : Control { DockPanel.SetDock(c, d); return c; }

    // ----- reactions -----

    private void OnApp(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Property names not listed here are ignored. A Selection change swaps the page and
        // restyles the existing rows, without a sidebar rebuild.
        switch (e.PropertyName)
        {
            case nameof(AppViewModel.Selection): ShowPage(); HighlightSelection(); break;
            case nameof(AppViewModel.Workspace): BuildWorkspaceButton(); RebuildNav(); break;
            case nameof(AppViewModel.Me):
            case nameof(AppViewModel.SocketOnline): BuildAccount(); break;
            case nameof(AppViewModel.Error): SyncError(); break;
            case nameof(AppViewModel.ToastUndo):
            case nameof(AppViewModel.Toast): SyncToast(); break;
            // CanInvite decides whether the Invite row exists, and UnreadNotifications sets the
            // Activity badge; both need the rows rebuilt.
            case nameof(AppViewModel.CanInvite):
            case nameof(AppViewModel.UnreadNotifications): RebuildNav(); break;
        }
    }

    private void ShowPage()
    {
        // Reselecting the current page keeps the existing page instance and its state. The first
        // call always creates a page, because Content is still null.
        if (shownPage == app!.Selection && page.Content is not null) return;
        shownPage = app.Selection;
        page.Content = Pages.Create(app.Selection, app);
    }

    // ----- workspace button -----

    private void BuildWorkspaceButton()
    {
        // The mark shows the first letter of the workspace name, upper-cased: "acme" gives "A".
        // With no workspace it falls back to "P".
        var ws = app!.Workspace;
        var mark = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(8),
            Background = (IBrush?)Application.Current!.FindResource("Brand"),
            Child = new TextBlock { Text = (ws?.Name ?? "P")[..1].ToUpperInvariant(), Foreground = Brushes.White, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        var names = new StackPanel
        {
            Spacing = 1, VerticalAlignment = VerticalAlignment.Center,
            Children = { Text(ws?.Name ?? "Evlevel"), Text(ws?.Plan is { } p ? char.ToUpper(p[0]) + p[1..].ToLower() + " plan" : null, "small") }
        };
        ((TextBlock)names.Children[0]).FontWeight = FontWeight.SemiBold;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        grid.Children.Add(mark);
        Grid.SetColumn(names, 1);
        grid.Children.Add(names);
        var chevron = UiKit.Icon("chevrons-updown", 12, "Text3");
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(chevron);
        workspaceButton.Content = grid;
        Avalonia.Automation.AutomationProperties.SetName(workspaceButton, "Switch workspace");

        // The menu is rebuilt on each call, so it lists the model's current workspaces; the check
        // mark goes on the one whose Id matches the active workspace.
        var flyout = new MenuFlyout();
        foreach (var w in app.Workspaces)
        {
            var item = new MenuItem { Header = w.Name, Icon = w.Id == ws?.Id ? new Icon { Kind = "check", Size = 14 } : null };
            item.Click += async (_, _) => await app.SwitchWorkspace(w);
            flyout.Items.Add(item);
        }
        flyout.Items.Add(new Separator());
        var create = new MenuItem { Header = "Create a workspace on the web…" };
        create.Click += (_, _) => app.OpenWeb("/home");
        flyout.Items.Add(create);
        workspaceButton.Flyout = flyout;
    }

    // ----- sidebar rows -----

    private void RebuildNav()
    {
        // Each call queues its own rebuild; repeated calls are not merged, unlike RebuildNavSoon.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => RebuildNavCore());
    }

    private void RebuildNavCore()
    {
        // nav and rows are cleared together, so rows only ever holds buttons that are in the
        // sidebar now.
        nav.Children.Clear(); rows.Clear();

        Row(new SidebarItem.Home(), "Home", "home");
        Row(new SidebarItem.Activity(), "Activity", "bell", badge: app!.UnreadNotifications);

        // With no workspace loaded, the project sections are shown.
        var projectsOn = app.Workspace?.HasProjects ?? true;
        if (projectsOn)
        {
            Header("BOARDS", ("plus", "New board", () => app.Show("newBoard")));
            foreach (var b in app.Boards)
            {
                // Board actions pass the board id inside the command string, for example
                // "renameBoard:" followed by the id.
                var row = Row(new SidebarItem.BoardItem(b.Id), b.Title, "board");
                var menu = new ContextMenu();
                menu.Items.Add(MenuItem("Rename…", () => app.Show("renameBoard:" + b.Id)));
                menu.Items.Add(MenuItem("Delete…", () => app.Show("deleteBoard:" + b.Id)));
                row.ContextMenu = menu;
            }
            Row(new SidebarItem.Releases(), "Releases", "package");
            Row(new SidebarItem.Epics(), "Epics", "zap");
        }

        var chat = app.Chat;
        // All chat rows, including search, saved items and the invite action, exist only while
        // chat is Available.
        if (chat.Available)
        {
            nav.Children.Add(new Border { Height = 10 });
            Row(new SidebarItem.Search(), "Search messages", "search");
            Row(new SidebarItem.Saved(), "Saved items", "bookmark");
            if (app.CanInvite) Action("Invite people", "user-plus", () => app.Show("invite"));

            // Guests get the channels header without its add button.
            if (chat.IsGuest) Header("CHANNELS");
            else Header("CHANNELS", ("plus", "Add channels", () => ChannelMenu()));
            foreach (var ch in chat.PublicChannels) ChannelRow(ch);

            Header("DIRECT MESSAGES", ("edit", "New message", () => app.Show("newMessage")));
            foreach (var dm in chat.DirectMessages) ChannelRow(dm);
        }

        // New buttons start unstyled, so the current selection is reapplied after every rebuild.
        HighlightSelection();
    }

    private void ChannelMenu()
    {
        var m = new MenuFlyout();
        m.Items.Add(MenuItem("Create a channel…", () => app!.Show("newChannel")));
        m.Items.Add(MenuItem("Browse channels…", () => app!.Show("browseChannels")));
        // The flyout opens at the pointer position, with nav as its placement target.
        m.ShowAt(nav, true);
    }

    private static MenuItem MenuItem(string header, Action run)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => run();
        return item;
    }

    private void Header(string text, (string, string, Action)? action = null)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(18, 14, 10, 4) };
        grid.Children.Add(Text(text, "section"));
        // When an action tuple is given, its icon button sits in the right column, tinted with the
        // Accent resource.
        if (action is var (icon, tip, run))
        {
            var b = IconButton(icon, tip, run);
            b.Padding = new Thickness(4, 2);
            Res(b, Avalonia.Controls.Button.ForegroundProperty, "Accent");
            Grid.SetColumn(b, 1);
            grid.Children.Add(b);
        }
        nav.Children.Add(grid);
    }

    /// <summary>
    /// Adds a selectable row and records it in rows, so HighlightSelection can find it. A trail
    /// control replaces the numeric badge; the badge appears only when there is no trail and the
    /// count is above zero. Bold wins over dim for the label colour.
    /// </summary>
    private Button Row(SidebarItem item, string title, string icon, int badge = 0,
        Control? lead = null, bool bold = false, bool dim = false, Control? trail = null)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        grid.Children.Add(lead ?? UiKit.Icon(icon, 15, "Text3"));
        var label = Text(title);
        label.FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal;
        Res(label, TextBlock.ForegroundProperty, bold ? "Text" : dim ? "Text4" : "Text2");
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        if (trail != null)
        {
            Grid.SetColumn(trail, 2);
            grid.Children.Add(trail);
        }
        else if (badge > 0)
        {
            var b = Badge(badge, "Surface3", "Text2");
            Grid.SetColumn(b, 2);
            grid.Children.Add(b);
        }

        var button = new Button
        {
            Content = grid,
            Classes = { "ghost", "navrow" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 6),
            Margin = new Thickness(8, 0)
        };
        // Selecting goes through the model; the resulting Selection change reaches OnApp, which
        // swaps the page and the highlight.
        button.Click += (_, _) => app!.Selection = item;
        rows[item] = button;
        nav.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Unlike Row, the button runs its action and is not recorded in rows, so it never changes or
    /// shows the selection.
    /// </summary>
    private void Action(string title, string icon, Action run)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(UiKit.Icon(icon, 15, "Text3"));
        row.Children.Add(Res(Text(title), TextBlock.ForegroundProperty, "Text2"));
        var button = new Button
        {
            Content = row,
            Classes = { "ghost" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 6),
            Margin = new Thickness(8, 0)
        };
        button.Click += (_, _) => run();
        nav.Children.Add(button);
    }

    private static Border Badge(int n, string bg, string fg, bool white = false)
    {
        // Counts above 99 are capped: 150 shows "99+" and 7 shows "7".
        var t = new TextBlock { Text = n > 99 ? "99+" : n.ToString(), FontSize = 10.5, FontWeight = FontWeight.Bold };
        // With white set, a fixed white brush is used and fg is not read.
        if (white) t.Foreground = Brushes.White; else Res(t, TextBlock.ForegroundProperty, fg);
        var pill = new Border { CornerRadius = new CornerRadius(99), Padding = new Thickness(6, 1), Child = t, VerticalAlignment = VerticalAlignment.Center };
        return Res(pill, Border.BackgroundProperty, bg);
    }

    private void ChannelRow(ChannelItem c)
    {
        // App-kind channels show the logo, direct messages with a person show that person's
        // avatar, and every other case shows the channel icon. A missing partner id is passed as
        // an empty string.
        Control lead = c.Model.Kind switch
        {
            "app" => new Image { Source = Logo.Value, Width = 18, Height = 18 },
            "dm" when c.IsPersonDm => new Avatar { NameText = app!.Chat.Name(c.PartnerId ?? ""), Url = app.Chat.AvatarUrl(c.PartnerId ?? ""), Size = 18, Presence = c.Presence },
            _ => UiKit.Icon(c.Icon, 15, "Text3")
        };
        var trail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        if (c.StatusEmoji is { } emoji) trail.Children.Add(new TextBlock { Text = emoji, FontSize = 11 });
        if (c.Muted) trail.Children.Add(UiKit.Icon("bell-off", 11, "Text4"));
        // The mention badge takes the place of the unread badge; a channel never shows both.
        if (c.ShowMentionBadge) trail.Children.Add(Badge(c.Mentions, "Err", "Text", true));
        else if (c.ShowUnreadBadge) trail.Children.Add(Badge(c.Unread, "Info", "Text", true));

        // Loud channels get a bold label and muted ones a dimmed label, through Row's colour
        // rules.
        var button = Row(new SidebarItem.ChannelItem(c.Id), c.Title, c.Icon, lead: lead, bold: c.Loud, dim: c.Muted, trail: trail);

        var menu = new ContextMenu();
        // The label and target use the muted value read at build time; the item's change then
        // rebuilds the sidebar, which refreshes both.
        menu.Items.Add(MenuItem(c.Muted ? "Unmute" : "Mute", () => app!.Chat.SetMuted(c.Id, !c.Muted)));
        if (c.Unread > 0) menu.Items.Add(MenuItem("Mark as read", () => app!.Chat.MarkRead(c.Id)));
        if (c.Model.IsChannel)
        {
            // The link is built from the chat config, the workspace id and the channel id; if
            // there is no top level or clipboard, nothing is copied.
            menu.Items.Add(MenuItem("Copy link", () => TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(app!.Config.Chat($"/w/{app.Chat.WorkspaceId}/c/{c.Id}").ToString())));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("Leave channel", () => app!.Chat.LeaveChannel(c.Id)));
        }
        button.ContextMenu = menu;
        // Rebuild the sidebar when the item's own state changes.
        c.PropertyChanged -= ChannelChanged;
        // Removing before adding keeps a single handler per item, even though every rebuild calls
        // this again for the same object.
        c.PropertyChanged += ChannelChanged;
    }

    private void ChannelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RebuildNavSoon();
    /// <summary>
    /// Merges bursts of item changes: the first one queues a background-priority callback, and
    /// later ones return while navQueued is set. Ten channels changing their unread counts in one
    /// pass give one rebuild, which RebuildNav then posts once more.
    /// </summary>
    private void RebuildNavSoon()
    {
        if (navQueued) return;
        navQueued = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { navQueued = false; RebuildNav(); }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void HighlightSelection()
    {
        // Only buttons made by Row are in rows; a selected button gets the "selected" class and
        // the Surface3 background, and all others go transparent.
        foreach (var (item, button) in rows)
        {
            var on = item == app!.Selection;
            button.Classes.Set("selected", on);
            if (on) Res(button, Avalonia.Controls.Button.BackgroundProperty, "Surface3");
            else button.Background = Brushes.Transparent;
        }
    }

    // ----- account bar -----

    private void BuildAccount()
    {
        // Posted like RebuildNav, so several status or connection changes in a row each queue a
        // fresh bar.
        Avalonia.Threading.Dispatcher.UIThread.Post(BuildAccountCore);
    }

    private void BuildAccountCore()
    {
        accountBar.Children.Clear();
        var me = app!.Me;
        accountBar.Children.Add(new Avatar { NameText = me?.DisplayName, Url = me?.AvatarUrl, Size = 26 });

        var status = app.Chat.MyStatus;
        var sub = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Online with a status shows the status label; otherwise a dot and text show the
        // connection. Online without a status gives an Ok-coloured dot and "Connected", and
        // offline gives a Text4 dot and "Reconnecting…".
        if (app.SocketOnline && status is not null)
            sub.Children.Add(Text(status.Label, "small"));
        else
        {
            sub.Children.Add(Res(new Avalonia.Controls.Shapes.Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center },
                Avalonia.Controls.Shapes.Shape.FillProperty, app.SocketOnline ? "Ok" : "Text4"));
            sub.Children.Add(Text(app.SocketOnline ? "Connected" : "Reconnecting…", "small"));
        }
        if (app.Chat.DndOn) sub.Children.Add(new TextBlock { Text = "🌙", FontSize = 10 });

        var who = new StackPanel
        {
            Spacing = 1, Width = 160,
            Children = { Text(me?.DisplayName), sub }
        };
        ((TextBlock)who.Children[0]).FontWeight = FontWeight.Medium;
        accountBar.Children.Add(who);

        // The button's click does nothing itself; its flyout carries the menu. The menu is built
        // now, so BuildAccount must run again for it to show a new status or do-not-disturb state.
        var more = IconButton("more", "Account", () => { });
        more.Flyout = AccountMenu();
        accountBar.Children.Add(more);
    }

    /// <summary>
    /// The chat section appears only while chat is Available. Its labels depend on whether a status
    /// and do-not-disturb are set, and "Resume notifications" is offered only while paused.
    /// </summary>
    private MenuFlyout AccountMenu()
    {
        var m = new MenuFlyout();
        var chat = app!.Chat;
        if (chat.Available)
        {
            m.Items.Add(MenuItem(chat.MyStatus is null ? "Set a status…" : "Edit status…", () => app!.Show("status")));
            if (chat.MyStatus is not null) m.Items.Add(MenuItem("Clear status", () => chat.ClearStatus()));
            var dnd = new MenuItem { Header = chat.DndOn ? "Notifications paused" : "Pause notifications" };
            if (chat.DndOn) dnd.Items.Add(MenuItem("Resume notifications", () => chat.SetDnd(null)));
            dnd.Items.Add(MenuItem("For 30 minutes", () => chat.SetDnd(DateTimeOffset.Now.AddMinutes(30))));
            dnd.Items.Add(MenuItem("For 1 hour", () => chat.SetDnd(DateTimeOffset.Now.AddHours(1))));
            dnd.Items.Add(MenuItem("For 2 hours", () => chat.SetDnd(DateTimeOffset.Now.AddHours(2))));
            // DateTime.Today has local kind, so this becomes 9:00 tomorrow at the machine's
            // current local offset.
            dnd.Items.Add(MenuItem("Until tomorrow 9:00", () => chat.SetDnd(new DateTimeOffset(DateTime.Today.AddDays(1).AddHours(9)))));
            m.Items.Add(dnd);
            m.Items.Add(MenuItem("User groups…", () => app!.Show("groups")));
            if (app.CanInvite) m.Items.Add(MenuItem("Invite people…", () => app!.Show("invite")));
            m.Items.Add(new Separator());
        }
        m.Items.Add(MenuItem("Settings…", () => app!.Show("settings")));
        // The check runs with true, and any non-null result is shown as a toast.
        m.Items.Add(MenuItem("Check for updates…", async () => { var c = await app!.Updater.Check(true); if (c is not null) app.ShowToast(c); }));
        m.Items.Add(MenuItem("Blocked people…", () => app!.Show("blocked")));
        m.Items.Add(MenuItem("Manage subscription…", () => app!.OpenWeb("/billing")));
        m.Items.Add(MenuItem("Open Evlevel on the web", () => app!.OpenWeb("/board")));
        m.Items.Add(new Separator());
        m.Items.Add(MenuItem("Sign out", () => app!.SignOut()));
        return m;
    }

    // ----- update banner -----

    private void BuildUpdateBanner()
    {
        // The banner is visible only when a ready version exists; with none, its old content is
        // left in place but hidden.
        var version = app!.Updater.ReadyVersion;
        updateBanner.IsVisible = version is not null;
        if (version is null) return;
        Res(updateBanner, Border.BorderBrushProperty, "Accent");
        // A fixed colour at 8% opacity rather than a theme resource, so Redraw has to rebuild it
        // on theme changes.
        updateBanner.Background = new SolidColorBrush(Color.Parse("#68D8AE"), 0.08);
        var restart = UiKit.Button("Restart to update", () => app.Updater.RestartToUpdate(), "link");
        updateBanner.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children =
            {
                UiKit.Icon("download", 16, "Accent"),
                new StackPanel { Children = { Text($"Evlevel {version} is ready"), restart } }
            }
        };
    }

    // ----- banners -----

    private void SyncError()
    {
        // The bar is rebuilt from scratch on every call. Dismiss clears Error on the model, and
        // the bar is hidden again through the Error case in OnApp.
        errorBar.IsVisible = app!.Error is not null;
        if (app.Error is null) return;
        Res(errorBar, Border.BackgroundProperty, "Surface");
        Res(errorBar, Border.BorderBrushProperty, "Border");
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
        row.Children.Add(UiKit.Icon("alert", 16, "Warn"));
        var msg = Wrap(app.Error);
        Grid.SetColumn(msg, 1);
        row.Children.Add(msg);
        var dismiss = IconButton("x", "Dismiss", () => app.Error = null, 14);
        Grid.SetColumn(dismiss, 2);
        row.Children.Add(dismiss);
        errorBar.Child = row;
    }

    private void SyncToast()
    {
        // Both Toast and ToastUndo changes lead here. The Undo link is added only when an undo is
        // present, so a toast can be shown with or without it.
        toastBox.IsVisible = app!.Toast is not null;
        if (app.Toast is null) return;
        Res(toastBox, Border.BackgroundProperty, "Surface");
        Res(toastBox, Border.BorderBrushProperty, "BorderHi");
        toastBox.BoxShadow = BoxShadows.Parse("0 6 14 0 #40000000");
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(UiKit.Icon("check-circle", 16, "Ok"));
        row.Children.Add(Text(app.Toast));
        if (app.ToastUndo is not null) row.Children.Add(UiKit.Button("Undo", () => app.UndoToast(), "link"));
        row.Children.Add(IconButton("x", "Dismiss", () => app.DismissToast(), 12));
        toastBox.Child = row;
    }
}
