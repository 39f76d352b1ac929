/*
 * Maps sidebar selections to page controls and named dialog requests to windows, and registers
 * debug commands that drive the chat and board UI from a single text argument. The static
 * constructor fills two dictionaries, one keyed by sidebar item type and one by dialog name, which
 * Create and CreateDialog later read. Create falls back to a centred placeholder when no page is
 * registered for an item's runtime type, and CreateDialog returns null for unknown names. Both
 * registration methods write into the shared Platform.DebugHooks.Commands dictionary, and the
 * boards registration runs last, so keys defined by both ("type" and "focus") end up with the
 * board handlers.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App;

public static class Pages
{
    static Pages()
    {
        RegisterShell();
        RegisterChat();
        RegisterBoards();
    }

    private static void RegisterChat()
    {
        Page<SidebarItem.ChannelItem>((c, a) => new Chat.ChannelView(a, c.Id));
        Page<SidebarItem.Search>((_, a) => new Chat.SearchView(a));
        Page<SidebarItem.Saved>((_, a) => new Chat.SavedView(a));

        // Each dialog factory receives the text after the first colon of the requested name, or
        // null when the name has no colon.
        Dialog("invite", (a, _) => Chat.ChatDialogs.Invite(a));
        Dialog("newChannel", (a, _) => Chat.ChatDialogs.CreateChannel(a));
        Dialog("browseChannels", (a, _) => Chat.ChatDialogs.BrowseChannels(a));
        Dialog("newMessage", (a, _) => Chat.ChatDialogs.NewMessage(a));
        // These dialogs need a channel id in that suffix, so a bare "addPeople" or
        // "channelDetails" request produces no window.
        Dialog("addPeople", (a, id) => id is not null ? Chat.ChatDialogs.AddPeople(a, id) : null);
        Dialog("channelDetails", (a, id) => id is not null ? Chat.ChatDialogs.ChannelDetails(a, id) : null);
        Dialog("status", (a, _) => Chat.ChatDialogs.Status(a));
        Dialog("groups", (a, _) => Chat.ChatDialogs.Groups(a));
        Dialog("blocked", (a, _) => Chat.ChatDialogs.Blocked(a));
        Dialog("settings", (a, _) => Chat.ChatDialogs.Settings(a));
        Dialog("jump", (a, _) => Chat.JumpTo.Create(a));
        // The suffix here is a value produced by Chat.ChatUi.Hand, and Handed turns it back into a
        // message; if nothing resolves, no window is created.
        Dialog("forward", (a, id) =>
            Chat.ChatUi.Handed(id) is { } m ? Chat.ChatDialogs.Forward(a, m) : null);
        Dialog("report", (a, id) =>
            Chat.ChatUi.Handed(id) is { } m ? Chat.ChatDialogs.Report(a, m) : null);
        Dialog("createTask", (a, id) =>
            Chat.ChatUi.Handed(id) is { } m ? Chat.ChatDialogs.CreateTask(a, m) : null);

        // Searches the conversation of each channel, skipping any that return null, and then the
        // open thread if there is one. It returns the Model of the first item whose Id matches, or
        // null, so a match in a channel wins over the same id in the thread.
        static Message? FindMessage(AppViewModel a, string id) => a.Chat.Channels
            .Select(c => a.Chat.Conversation(c.Id)).Where(l => l != null).SelectMany(l => l)
            .Concat(a.Chat.ThreadRoot is { } root ? a.Chat.Thread(root.Id) : new System.Collections.ObjectModel.ObservableCollection<MessageItem>())
            .FirstOrDefault(m => m.Id == id)?.Model;

        // Every handler takes the app view model and one string argument; commands that look up a
        // message id do nothing when FindMessage finds no match.
        var d = Platform.DebugHooks.Commands;
        d["type"] = (_, text) => Chat.ChatUi.RaiseDebugType(text);
        d["attach"] = (_, path) => Chat.ChatUi.RaiseDebugAttach(path);
        d["preview"] = (_, _) => Chat.ChannelView.Current?.MainComposer?.TogglePreview();
        d["submit"] = (_, _) => Chat.ChannelView.Current?.MainComposer?.Submit();
        // A null Pinned counts as unpinned, so the first call on such a message pins it.
        d["pin"] = (a, id) => { if (FindMessage(a, id) is { } m) a.Chat.SetPinned(m, !(m.Pinned ?? false)); };
        d["save"] = (a, id) => { if (FindMessage(a, id) is { } m) a.Chat.ToggleSaved(m); };
        d["unread"] = (a, id) => { if (FindMessage(a, id) is { } m) a.Chat.MarkUnread(m); };
        d["edit"] = (_, id) => Chat.ChatUi.RequestEdit(id);
        d["focus"] = (a, id) => { if (FindMessage(a, id) is { } m) a.Chat.Jump(m); };
        d["closethread"] = (a, _) => a.Chat.ThreadRoot = null;
        d["search"] = (a, q) => { a.Chat.PendingSearch = q; a.Selection = new SidebarItem.Search(); };
        // These use the same "name:suffix" path as the dialogs above: the message is handed off
        // and the resulting value is appended after the colon, which CreateDialog splits back off.
        d["forward"] = (a, id) => { if (FindMessage(a, id) is { } m) a.Show("forward:" + Chat.ChatUi.Hand(m)); };
        d["report"] = (a, id) => { if (FindMessage(a, id) is { } m) a.Show("report:" + Chat.ChatUi.Hand(m)); };
        d["task"] = (a, id) => { if (FindMessage(a, id) is { } m) a.Show("createTask:" + Chat.ChatUi.Hand(m)); };
        d["viewer"] = (a, id) =>
        {
            // The viewer opens only for the first image attachment, while download saves the first
            // attachment of any kind.
            if (FindMessage(a, id)?.Attachments?.FirstOrDefault(x => x.IsImage) is { } att)
                Chat.ChatUi.ShowDialog(Chat.MessageParts.Viewer(a, att));
        };
        d["download"] = (a, id) =>
        {
            if (FindMessage(a, id)?.Attachments?.FirstOrDefault() is { } att) Chat.Downloader.Save(a, att);
        };
        d["dialogtype"] = (_, text) =>
        {
            // Fills the first TextBox in the top dialog and puts the caret at the end, so "abc"
            // leaves CaretIndex at 3.
            if (TopDialog() is { } w && w.GetVisualDescendants().OfType<TextBox>().FirstOrDefault() is { } box)
            { box.Text = text; box.CaretIndex = text.Length; }
        };
        d["dialogclick"] = (_, label) =>
        {
            // A button matches if it is enabled and either its string content equals the label or
            // a TextBlock inside it does; only the first match gets the Click routed event.
            if (TopDialog()?.GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(b => b.IsEffectivelyEnabled
                    && ((b.Content as string == label) || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == label)))
                is { } btn) btn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };
        d["closedialogs"] = (_, _) =>
        {
            // The window list is copied with ToList first, so the loop does not enumerate the
            // collection that Close changes.
            if (Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime l)
                foreach (var w in l.Windows.Where(w => w != l.MainWindow).ToList()) w.Close();
        };
    }

    /// <summary>
    /// Returns the last visible window in the desktop lifetime's list that is not the main window,
    /// or null under any other lifetime or when no such window is open.
    /// </summary>
    private static Window? TopDialog() =>
        (Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?
        .Windows.LastOrDefault(w => w != (Application.Current.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.MainWindow
            && w.IsVisible);

    private static void RegisterBoards()
    {
        Page<SidebarItem.Home>((_, app) => new Boards.HomePage(app));
        Page<SidebarItem.BoardItem>((item, app) => new Boards.BoardPage(app, item.Id));
        Page<SidebarItem.Releases>((_, app) => new Boards.ReleasesPage(app));
        Page<SidebarItem.Epics>((_, app) => new Boards.EpicsPage(app));

        Dialog("newBoard", (app, _) => Boards.BoardPanels.NewBoardWindow(app));
        // These method groups already have the (app, argument) shape, so no lambda is needed.
        Dialog("renameBoard", Boards.BoardPanels.RenameBoardWindow);
        Dialog("deleteBoard", Boards.BoardPanels.DeleteBoardWindow);
        // Opens only when a board page is current and its model has at least one list; the dialog
        // suffix is passed through as list.
        Dialog("newTask", (_, list) =>
            Boards.BoardPage.Current is { Model.Lists.Count: > 0 } page ? Boards.BoardPanels.NewTaskWindow(page.Context, list) : null);
        Dialog("archivedCards", (_, _) =>
            Boards.BoardPage.Current is { } page ? Boards.BoardPanels.ArchivedWindow(page.Context) : null);
        Dialog("startSprint", (_, _) =>
            Boards.BoardPage.Current is { } page ? Boards.BoardPanels.StartSprintWindow(page.Context) : null);
        CardSheet = (app, id) => new Boards.CardWindow(app, id);

        var d = Platform.DebugHooks.Commands;
        // Stores the mode in settings and also applies it straight away to the current board page,
        // if there is one.
        d["mode"] = (app, arg) => { app.Settings.Set("boardMode", arg); Boards.BoardPage.Current?.SetMode(arg); };
        d["newtask"] = (app, _) => app.Show("newTask");
        d["archived"] = (app, _) => app.Show("archivedCards");
        d["sprint"] = (app, _) => app.Show("startSprint");
        // Each of the filter, mine, group and month commands changes the page context and then
        // calls Render to show the result.
        d["filter"] = (_, arg) => { if (Boards.BoardPage.Current is { } p) { p.Context.Filter.Query = arg; p.Render(); } };
        d["mine"] = (_, _) => { if (Boards.BoardPage.Current is { } p) { p.Context.Filter.OnlyMine = !p.Context.Filter.OnlyMine; p.Render(); } };
        d["filters"] = (_, _) => Boards.BoardPage.Current?.OpenFilters();
        d["group"] = (_, arg) =>
        {
            // The GroupBy name is parsed without regard to case; unknown names leave the grouping
            // unchanged.
            if (Boards.BoardPage.Current is { } page && Enum.TryParse(arg, true, out GroupBy g))
            { page.Context.GroupBy = g; page.Render(); }
        };
        d["move"] = (app, arg) =>
        {
            // Expects exactly three space-separated parts with an integer last, so "a b 2" calls
            // Move("a", "b", 2) and anything else is ignored.
            var p = arg.Split(' ');
            if (p.Length == 3 && int.TryParse(p[2], out var i) && Boards.BoardPage.Current is { } page)
                page.Model.Move(p[0], p[1], i);
        };
        d["refresh"] = (_, _) => { if (Boards.BoardPage.Current is { } page) page.Model.Refresh(); };
        d["dump"] = (_, b) =>
        {
            if (Boards.BoardPage.Current is not { } page) return;
            // Logs only the first card border and each visual inside it, with bounds, visibility,
            // opacity and, for text blocks, their text and foreground.
            foreach (var h in page.GetVisualDescendants().OfType<Border>().Where(h => h.Classes.Contains("card")).Take(1))
                foreach (var x in h.GetSelfAndVisualDescendants())
                    Platform.DebugHooks.Log($"{x.GetType().Name} {x.Bounds} vis={x.IsVisible} op={x.Opacity} {(x as TextBlock)?.Text} fg={(x as TextBlock)?.Foreground}");
        };
        // Remembers the control chosen by the last "focus" command. InputFocus uses it only when
        // the focus manager reports nothing and the control is still attached to the visual tree.
        Control? lastFocused = null;
        IInputElement? InputFocus() =>
            Boards.BoardUi.Owner()?.FocusManager?.GetFocusedElement()
            ?? (lastFocused?.IsAttachedToVisualTree() == true ? lastFocused : null);

        d["type"] = (_, arg) => { if (InputFocus() is TextBox t) t.Text = arg; };
        d["key"] = (_, arg) =>
        {
            // Only a "ctrl+" prefix is recognised, in any case: "ctrl+S" yields the Control
            // modifier and Key.S, while "Enter" yields no modifier.
            var mod = arg.StartsWith("ctrl+", StringComparison.OrdinalIgnoreCase) ? KeyModifiers.Control : 0;
            var name = mod == 0 ? arg : arg[5..];
            if (!Enum.TryParse(name, true, out Key k)) return;
            // Falls back to the owner window when the focused element is missing or not
            // Interactive.
            var el = (InputFocus() as Interactive) ?? Boards.BoardUi.Owner();
            el?.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = k, KeyModifiers = mod });
        };
        d["focus"] = (_, arg) =>
        {
            if (Boards.BoardUi.Owner() is not { } o) return;
            // The control is found by automation name; a Button also has its Command run with a
            // null parameter before it takes focus. lastFocused is set even when nothing matched,
            // which clears the fallback.
            var c = o.GetVisualDescendants().OfType<Control>()
                .FirstOrDefault(x => AutomationProperties.GetName(x) == arg);
            if (c is Button b) b.Command?.Execute(null);
            c?.Focus();
            lastFocused = c;
        };
        d["click"] = (_, arg) =>
        {
            if (Boards.BoardUi.Owner() is not { } o) return;
            // Matches a button by automation name or by string content and raises Click on the
            // first one.
            Control? c = o.GetVisualDescendants().OfType<Button>().FirstOrDefault(x =>
                AutomationProperties.GetName(x) == arg || x.Content as string == arg);
            c?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };
        d["upload"] = (_, arg) => Boards.CardWindow.Current?.UploadPaths([arg]);
        d["filterdialog"] = (_, _) =>
        { if (Boards.BoardPage.Current is { } p) Boards.BoardUi.ShowModal(UiKit.Dialog("Filters", Boards.BoardPanels.FilterPopover(p.Context)), null); };
        d["cardscroll"] = (_, arg) =>
        {
            var a = arg.Split(' ');
            // Expects two space-separated numbers, such as "0 400", parsed with the default
            // culture rules of double.TryParse.
            if (a.Length == 2 && double.TryParse(a[0], out var x) && double.TryParse(a[1], out var y))
                Boards.CardWindow.Current?.ScrollTo(x, y);
        };
        // The argument is a month offset, so "-1" moves the context Month back one month.
        d["month"] = (_, arg) => { if (Boards.BoardPage.Current is { } p && int.TryParse(arg, out var o)) { p.Context.Month = p.Context.Month.AddMonths(o); p.Render(); } };
        d["drag"] = (_, arg) =>
        {
            // The argument has the form "card name|column title".
            var a = arg.Split('|');
            if (a.Length != 2 || Boards.BoardPage.Current is not { } page
                || TopLevel.GetTopLevel(page) is not { } top) return;
            var all = page.GetVisualDescendants().OfType<Border>().ToList();
            var from = all.FirstOrDefault(b => b.Classes.Contains("card") && AutomationProperties.GetName(b) == a[0]);
            // The drop target is the first border as wide as a column that contains a text block equal
            // to the given column title.
            var to = all.FirstOrDefault(b => b.Width == Boards.KanbanView.ColumnWidth && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == a[1]));
            if (from is null || to is null) { Platform.DebugHooks.Log("drag: not found"); return; }
            var pointer = new Pointer(Pointer.GetNextFreeId(),
                PointerType.Mouse, true);
            // Fixed offsets inside the card and the target column are converted to top-level
            // coordinates, which serve as the start and end of the gesture.
            var p0 = from.TranslatePoint(new Point(20, 20), top)!.Value;
            var p1 = to.TranslatePoint(new Point(130, 70), top)!.Value;
            var down = new PointerPointProperties(RawInputModifiers.LeftMouseButton,
                PointerUpdateKind.LeftButtonPressed);
            var move = new PointerPointProperties(RawInputModifiers.LeftMouseButton,
                PointerUpdateKind.Other);
            var up = new PointerPointProperties(RawInputModifiers.None,
                PointerUpdateKind.LeftButtonReleased);
            // Replays one left-button gesture: a press, five moves and a release, all raised on
            // the source border with the same pointer. Move i lies i/5 of the way along the line,
            // so for p0=(20,20) and p1=(520,120) the first move is at (120,40) and the fifth ends
            // at p1.
            from.RaiseEvent(new PointerPressedEventArgs(from, pointer, top, p0, 0, down,
                KeyModifiers.None, 1));
            for (var i = 1; i <= 5; i++)
            {
                var pt = p0 + (p1 - p0) * (i / 5.0);
                from.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent,
                    from, pointer, top, pt, 0, move, KeyModifiers.None));
            }
            from.RaiseEvent(new PointerReleasedEventArgs(from, pointer, top, p1, 0, up,
                KeyModifiers.None, MouseButton.Left));
        };
    }

    /// <summary>
    /// Keyed by the exact runtime type of the sidebar item; Page wraps each typed factory with a
    /// cast to that type.
    /// </summary>
    private static readonly Dictionary<Type, Func<SidebarItem, AppViewModel, Control>> pages = new();
    private static readonly Dictionary<string, Func<AppViewModel, string?, Window?>> dialogs = new();

    /// <summary>
    /// Registering the same item type again replaces the earlier factory.
    /// </summary>
    public static void Page<T>(Func<T, AppViewModel, Control> make) where T : SidebarItem
    {
        pages[typeof(T)] = (item, app) => make((T)item, app);
    }

    /// <summary>
    /// A repeated name replaces the earlier factory.
    /// </summary>
    public static void Dialog(string name, Func<AppViewModel, string?, Window?> make) => dialogs[name] = make;

    public static Control Create(SidebarItem item, AppViewModel app)
    {
        // Lookup uses GetType, so a subclass of a registered item type still gets the placeholder.
        return pages.TryGetValue(item.GetType(), out var make) ? make(item, app) : Placeholder("This part of Evlevel is coming to Windows soon.");
    }

    public static Window? CreateDialog(string name, AppViewModel app)
    {
        // Splitting into at most two parts keeps later colons in the argument: "forward:a:b" gives
        // the name "forward" and the argument "a:b", and "newBoard" gives a null argument.
        var parts = name.Split(':', 2);
        return dialogs.TryGetValue(parts[0], out var make) ? make(app, parts.Length > 1 ? parts[1] : null) : null;
    }

    /// <summary>Card sheet creator; Boards registers it.</summary>
    public static Func<AppViewModel, string, Window>? CardSheet { get; set; }

    public static Control Placeholder(string text)
    {
        return new TextBlock { Text = text, Classes = { "muted" }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>App shell pages.</summary>
    private static void RegisterShell()
    {
        // This view gets the app through DataContext rather than a constructor argument.
        Page<SidebarItem.Activity>((_, a) => new Views.ActivityView { DataContext = a });
    }
}
