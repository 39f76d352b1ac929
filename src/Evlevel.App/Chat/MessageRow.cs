using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Chat;

/// <summary>
/// One message in a conversation or thread: day and "New" separators, the author line, the body
/// and everything attached to it, reactions, the thread link, and a hover bar with the actions.
/// Rows are virtualised, so the row listens to its item only while it is on screen.
/// </summary>
public sealed class MessageRow : UserControl
{
    /// <summary>
    /// The reactions offered in one click on the hover bar; any other emoji goes through the
    /// picker.
    /// </summary>
    static readonly string[] Quick = ["👍", "❤️", "😂"];

    readonly AppViewModel app;
    readonly MessageItem item;
    readonly bool inThread;
    readonly Action? openThread;
    readonly Border frame = new() { BorderThickness = new Thickness(3, 0, 0, 0) };
    Control? bar;
    TextBlock? gutterTime;
    /// <summary>The inline editor, kept across rebuilds so an update to the message does not lose the edit.</summary>
    TextBox? editor;
    /// <summary>Menus and pickers open from the hover bar; the bar stays while any is open.</summary>
    int menusOpen;
    bool hovered, queued;
    /// <summary>What the row was last built from, so coming back on screen rebuilds only when it changed.</summary>
    object? shown;

    ChatModel Chat => app.Chat;

    public MessageRow(AppViewModel app, MessageItem item, bool inThread, Action? openThread)
    {
        this.app = app;
        this.item = item;
        this.inThread = inThread;
        this.openThread = openThread;
        // The frame outlives every rebuild, so these hover handlers are attached once here and not
        // in Build.
        frame.PointerEntered += (_, _) => { hovered = true; SyncBar(); };
        frame.PointerExited += (_, _) => { hovered = false; SyncBar(); };
        Build();
        // Handlers live only while the row is on screen. Otherwise off-screen rows would keep
        // rebuilding, and the static edit event would hold every row ever built.
        AttachedToVisualTree += (_, _) =>
        {
            item.PropertyChanged += OnItem;
            ChatUi.EditRequested += OnEditRequested;
            // A change that arrived while detached was missed, so compare with what was shown and
            // rebuild only if it differs.
            if (!Equals(shown, State())) Build();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            item.PropertyChanged -= OnItem;
            ChatUi.EditRequested -= OnEditRequested;
        };
    }

    void OnItem(object? sender, PropertyChangedEventArgs e)
    {
        // Highlighting only changes colours, so it retints without a rebuild.
        if (e.PropertyName == nameof(MessageItem.Highlighted)) { Tint(); return; }
        // An empty or null name means every property changed. Any other property not listed here
        // does not affect the row.
        if (e.PropertyName is not (nameof(MessageItem.Model) or "" or null or nameof(MessageItem.Compact) or nameof(MessageItem.DayLabel)
            or nameof(MessageItem.IsFirstNew) or nameof(MessageItem.Failed))) return;
        // Replace raises Model and "" together: one rebuild for both.
        if (queued) return;
        queued = true;
        // queued is cleared before Build, so a change raised during the build schedules one more.
        Dispatcher.UIThread.Post(() => { queued = false; Build(); });
    }

    void OnEditRequested(string id)
    {
        if (id == item.Id) OpenEditor();
    }

    /// <summary>
    /// A value tuple compares field by field, so Equals on two states is true only when every field
    /// matches.
    /// </summary>
    object State() => (item.Model, item.Compact, item.DayLabel, item.IsFirstNew, item.Failed);

    void Build()
    {
        // Recorded first, so a change noticed during the build is not mistaken for the shown
        // state.
        shown = State();
        var m = item.Model;
        // The frame and the editor are reused: take them out of the tree they were last built into.
        if (frame.Parent is Panel old) old.Children.Remove(frame);
        // The editor was placed inside the panel from Editor(), which this build replaces.
        if (editor?.Parent is Panel box) box.Children.Remove(editor);
        var col = new StackPanel();
        if (item.DayLabel is { } day) col.Children.Add(DaySeparator(day));
        // A thread shows its root without the channel's "New" line.
        if (item.IsFirstNew && !inThread) col.Children.Add(NewSeparator());

        var content = new StackPanel { Spacing = 4 };
        if (!item.Compact)
        {
            var name = ChatUi.With(UiKit.Text(Chat.Name(m.AuthorId)), t => { t.FontWeight = FontWeight.SemiBold; t.VerticalAlignment = VerticalAlignment.Center; });
            var time = ChatUi.With(UiKit.Text(Format.Time(m.CreatedAt), "small"), t => t.VerticalAlignment = VerticalAlignment.Center);
            ToolTip.SetTip(time, Format.Full(m.CreatedAt));
            var head = ChatUi.Row(8, name, time);
            if (m.EditedAt is { } edited && !m.IsDeleted)
                head.Children.Add(ChatUi.With(UiKit.Text("(edited)", "small"), t => { t.VerticalAlignment = VerticalAlignment.Center; ToolTip.SetTip(t, Format.Full(edited)); }));
            content.Children.Add(head);
        }
        foreach (var part in Body(m)) content.Children.Add(part);

        Control gutter;
        if (item.Compact)
        {
            // The time in a compact gutter shows only on hover; SyncBar keeps it in step
            // afterwards.
            gutterTime = ChatUi.With(UiKit.Text(Format.Time(m.CreatedAt), "small"), t => { t.FontSize = 10; t.IsVisible = hovered; t.Margin = new Thickness(0, 3, 0, 0); });
            ToolTip.SetTip(gutterTime, Format.Full(m.CreatedAt));
            gutter = new Panel { Width = 36, Children = { gutterTime } };
        }
        else
        {
            // Cleared so SyncBar does not touch the time of a compact build that is no longer
            // shown.
            gutterTime = null;
            gutter = m.IsBot ? ChatUi.AppIcon(36) : ChatUi.Avatar(app, m.AuthorId, 36, false);
            gutter.VerticalAlignment = VerticalAlignment.Top;
            gutter.Margin = new Thickness(0, 2, 0, 0);
        }
        var grid = ChatUi.Columns("Auto,*", gutter, content);
        grid.ColumnSpacing = 10;
        content.VerticalAlignment = VerticalAlignment.Top;

        // Pending, deleted and system messages offer no actions.
        bar = m.IsPending || m.IsDeleted || m.Type == "system" ? null : HoverBar(m);
        var layer = new Panel { Children = { grid } };
        if (bar != null) layer.Children.Add(bar);
        frame.Child = layer;
        frame.Padding = new Thickness(13, item.Compact ? 2 : 8, 16, 2);
        // A pending message is dimmed until sent. A failed one is shown at full strength next to
        // its Retry and Delete.
        frame.Opacity = m.IsPending && !item.Failed ? 0.6 : 1;
        // A rebuild makes new controls, so the tint and bar visibility are applied again from the
        // current state.
        Tint();
        SyncBar();
        col.Children.Add(frame);
        Content = col;
    }

    /// <summary>What the message says and carries, top to bottom.</summary>
    IEnumerable<Control> Body(Message m)
    {
        if (m.IsDeleted)
        {
            yield return ChatUi.With(UiKit.Wrap("This message was deleted.", "muted"), t => t.FontStyle = FontStyle.Italic);
            yield break;
        }
        // While editing, the editor takes the place of the text.
        if (editor != null) yield return Editor();
        else if (m.Type == "system") yield return UiKit.Wrap(MessageFormat.Plain(m.Body, Chat.Name), "muted");
        else if (m.Body.Length > 0) yield return MessageText.Build(app, m.Body, 14);
        // A compact row has no header to carry the mark.
        if (item.Compact && m.EditedAt != null && editor == null) yield return UiKit.Text("(edited)", "small");
        if (MessageParts.Attachments(app, m.Attachments ?? []) is { } files) yield return files;
        foreach (var p in m.Meta?.Previews ?? []) yield return MessageParts.LinkPreview(p);
        if (MessageParts.CardUnfurls(app, m.Body) is { } cards) yield return cards;
        if (m.Meta?.Forwarded is { } f) yield return MessageParts.Forwarded(app, f);
        if (m.Meta?.Call is { } call) yield return MessageParts.Call(app, call);
        // Track is passed so a reaction flyout keeps the bar up like the bar's own menus.
        if (m.Reactions.Count > 0) yield return MessageParts.Reactions(app, m, Track);
        if (item.Failed)
        {
            var note = ChatUi.With(UiKit.Text("Not sent."), t => { t.FontSize = 12; t.VerticalAlignment = VerticalAlignment.Center; t.Res(TextBlock.ForegroundProperty, "Err"); });
            yield return ChatUi.Row(10, note, UiKit.Button("Retry", () => Chat.Retry(m), "link"), UiKit.Button("Delete", () => Chat.DiscardFailed(m), "link"));
        }
        if (!inThread && m.ReplyCount > 0 && openThread != null)
        {
            var label = $"{m.ReplyCount} {(m.ReplyCount == 1 ? "reply" : "replies")}"
                        + (m.LastReplyAt is { } last ? $" · Last reply {Format.Relative(last)}" : "");
            var link = UiKit.Button(label, openThread, "link");
            link.FontSize = 12.5;
            link.HorizontalAlignment = HorizontalAlignment.Left;
            yield return link;
        }
    }

    void Tint()
    {
        var m = item.Model;
        // My own messages are never marked as mentioning me.
        var mention = !m.IsDeleted && m.AuthorId != Chat.MeId && Chat.MentionsMe(m);
        // Highlight wins over the mention tint for the background, but the mention keeps its side
        // border.
        frame.Background = item.Highlighted ? ChatUi.Tint("Accent", 0.14)
            : mention ? ChatUi.Tint("Warn", 0.08) : Brushes.Transparent;
        frame.BorderBrush = mention ? ChatUi.Tint("Warn", 0.9) : Brushes.Transparent;
    }

    void SyncBar()
    {
        var show = hovered || menusOpen > 0;
        if (bar != null) bar.IsVisible = show;
        if (gutterTime != null) gutterTime.IsVisible = show;
    }

    /// <summary>Counts a flyout as open while it shows, so the bar does not vanish under it.</summary>
    void Track(FlyoutBase f)
    {
        f.Opened += (_, _) => { menusOpen++; SyncBar(); };
        // Floored at zero so a Closed without a matching Opened cannot leave the count negative.
        f.Closed += (_, _) => { menusOpen = Math.Max(0, menusOpen - 1); SyncBar(); };
    }

    Control HoverBar(Message m)
    {
        var row = ChatUi.Row(0);
        foreach (var e in Quick)
        {
            var b = new Button { Classes = { "ghost" }, Content = new TextBlock { Text = e, FontSize = 14 }, Padding = new Thickness(6, 3) };
            ToolTip.SetTip(b, "React with " + e);
            b.Click += (_, _) => Chat.React(m, e);
            row.Children.Add(b);
        }
        // The picker is built when asked for, not with every row.
        Button? add = null;
        // The handler refers to add itself. It only runs on click, after the assignment.
        add = UiKit.IconButton("smile", "Add reaction", () =>
        {
            var picker = EmojiPicker.Flyout(e => Chat.React(m, e));
            Track(picker);
            picker.ShowAt(add!);
        }, 15);
        row.Children.Add(add);
        if (openThread != null) row.Children.Add(UiKit.IconButton("message-square", "Reply in thread", openThread, 15));
        row.Children.Add(UiKit.IconButton("bookmark", m.Saved == true ? "Remove from saved items" : "Save for later", () => Chat.ToggleSaved(m), 15));
        // The action is empty because the attached flyout opens the menu.
        var more = UiKit.IconButton("more", "More actions", () => { }, 15);
        var menu = More(m);
        Track(menu);
        more.Flyout = menu;
        row.Children.Add(more);
        return new Border
        {
            Child = row, Padding = new Thickness(2), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -6, 0, 0), BoxShadow = BoxShadows.Parse("0 2 8 0 #30000000"),
        }.Res(Border.BackgroundProperty, "Surface").Res(Border.BorderBrushProperty, "Border");
    }

    MenuFlyout More(Message m)
    {
        var mine = m.AuthorId == Chat.MeId;
        var menu = new MenuFlyout();
        menu.Items.Add(ChatUi.Item("Copy text", () => Copy(Chat.Editable(m))));
        menu.Items.Add(ChatUi.Item("Copy link", () => Copy(Chat.Link(m).ToString()), "link"));
        menu.Items.Add(ChatUi.Item("Mark unread", () => Chat.MarkUnread(m)));
        var remind = new MenuItem { Header = "Remind me", Icon = new Controls.Icon { Kind = "alarm", Size = 14 } };
        // Worked out when picked: the menu is built with the row, maybe long before.
        foreach (var (label, at) in new (string, Func<DateTimeOffset>)[]
                 {
                     ("In 20 minutes", () => DateTimeOffset.Now.AddMinutes(20)), ("In 1 hour", () => DateTimeOffset.Now.AddHours(1)),
                     ("In 3 hours", () => DateTimeOffset.Now.AddHours(3)), ("Tomorrow at 9:00", () => new DateTimeOffset(DateTime.Today.AddDays(1).AddHours(9))),
                 })
            remind.Items.Add(ChatUi.Item(label, () => Chat.Remind(m, at())));
        menu.Items.Add(remind);
        // A null Pinned counts as not pinned.
        menu.Items.Add(ChatUi.Item(m.Pinned == true ? "Unpin" : "Pin to conversation", () => Chat.SetPinned(m, !(m.Pinned ?? false)), "pin"));
        menu.Items.Add(new Separator());
        menu.Items.Add(ChatUi.Item("Forward…", () => app.Show("forward:" + ChatUi.Hand(m)), "corner-up-right"));
        if (app.Workspace?.HasProjects == true)
            menu.Items.Add(ChatUi.Item("Create task…", () => app.Show("createTask:" + ChatUi.Hand(m)), "checklist"));
        if (!mine && !m.IsBot)
        {
            menu.Items.Add(ChatUi.Item("Report…", () => app.Show("report:" + ChatUi.Hand(m)), "flag"));
            if (!Chat.Blocked.Contains(m.AuthorId)) menu.Items.Add(ChatUi.Item($"Block {Chat.Name(m.AuthorId)}", () => Chat.Block(m.AuthorId)));
        }
        // The separator is added only when Edit or Delete follows it.
        if (mine || Chat.IsAdmin) menu.Items.Add(new Separator());
        if (mine) menu.Items.Add(ChatUi.Item("Edit", OpenEditor, "pencil"));
        // The task is discarded on purpose; ConfirmDelete handles its own outcome.
        if (mine || Chat.IsAdmin) menu.Items.Add(ChatUi.Item("Delete…", () => _ = ConfirmDelete(m), "trash"));
        return menu;
    }

    async Task ConfirmDelete(Message m)
    {
        // The confirm dialog needs a Window as owner. In any other top level nothing happens.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        if (await ChatUi.Confirm(owner, "Delete message?", "This message will be removed for everyone. This can’t be undone.", "Delete", true))
            Chat.Delete(m);
    }

    /// <summary>
    /// The copy is not awaited. Without a top level or clipboard it does nothing.
    /// </summary>
    void Copy(string text) => TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text);

    void OpenEditor()
    {
        var m = item.Model;
        // The same rules as the menu, since EditRequested can ask for any message by id.
        if (m.AuthorId != Chat.MeId || m.IsDeleted || m.IsPending) return;
        if (editor == null)
        {
            editor = new TextBox { Text = Chat.Editable(m), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 220, Padding = new Thickness(10, 8) };
            // Tunnel routing lets this handler see Enter before the box inserts a line break.
            editor.AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; CloseEditor(); }
                // Shift+Enter passes to the box as a new line.
                else if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift)) { e.Handled = true; SaveEdit(); }
            }, RoutingStrategies.Tunnel);
            // Built only when the editor is new; a second request just refocuses the open one.
            Build();
        }
        // Posted at background priority so focus lands after the rebuilt row is laid out.
        Dispatcher.UIThread.Post(() => { editor?.Focus(); if (editor != null) editor.CaretIndex = editor.Text?.Length ?? 0; }, DispatcherPriority.Background);
    }

    Control Editor() => new StackPanel
    {
        Spacing = 6,
        Children =
        {
            editor!,
            ChatUi.Row(8, UiKit.Button("Cancel", CloseEditor, "quiet"), UiKit.Button("Save", SaveEdit, "brand"),
                ChatUi.With(UiKit.Text("Escape to cancel · Enter to save", "small"), t => t.VerticalAlignment = VerticalAlignment.Center)),
        },
    };

    void SaveEdit()
    {
        // Read before CloseEditor drops the editor.
        var text = editor?.Text ?? "";
        // The row returns to normal first, so the edit's own update rebuilds a plain row.
        CloseEditor();
        Chat.Edit(item.Model, text);
    }

    void CloseEditor()
    {
        // Dropping the editor means the next open starts again from the current text.
        editor = null;
        Build();
    }

    static Control DaySeparator(string day)
    {
        var chip = new Border
        {
            Padding = new Thickness(10, 2), CornerRadius = new CornerRadius(99), BorderThickness = new Thickness(1),
            Child = ChatUi.With(UiKit.Text(day, "small"), t => t.FontWeight = FontWeight.SemiBold),
        }.Res(Border.BorderBrushProperty, "Border").Res(Border.BackgroundProperty, "Bg");
        var line = ChatUi.With(UiKit.Divider(false), d => d.VerticalAlignment = VerticalAlignment.Center);
        var line2 = ChatUi.With(UiKit.Divider(false), d => d.VerticalAlignment = VerticalAlignment.Center);
        var g = ChatUi.Columns("*,Auto,*", line, chip, line2);
        g.Margin = new Thickness(16, 10, 16, 4);
        return g;
    }

    static Control NewSeparator()
    {
        var line = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Center }.Res(Border.BackgroundProperty, "Err");
        var label = ChatUi.With(UiKit.Text("New"), t => { t.FontSize = 11; t.FontWeight = FontWeight.Bold; t.Res(TextBlock.ForegroundProperty, "Err"); });
        var g = ChatUi.Columns("*,Auto", line, label);
        g.ColumnSpacing = 6;
        g.Margin = new Thickness(16, 6, 16, 2);
        return g;
    }
}
