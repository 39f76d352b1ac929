using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evlevel.Core;
using Evlevel.App.Controls;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;

namespace Evlevel.App.Chat;

/// <summary>The open channel: header, message list, and a compose box.
/// Built once per channel and kept: the chat state and message lists live in <see cref="ChatModel"/>,
/// so this view never loses anything when it is laid out or opened.</summary>
public sealed class ChannelView : UserControl
{
    readonly AppViewModel app;
    readonly string id;
    Channel? channel;

    ChatModel Chat => app.Chat;

    // Set up by Build() and BuildFooter().
    Composer composer = null!;
    MessageList list = null!;
    bool? blockedShown;
    readonly ContentControl header = new();
    readonly ContentControl footer = new();
    readonly ContentControl threadHost = new();
    readonly Border threadDivider = new Border { Width = 1, IsVisible = false }.Res(Border.BackgroundProperty, "Border");
    readonly TextBlock typing = TypingLine();
    readonly UploadQueue uploads = new();
    string? threadShown;
    ThreadPanel? thread;
    /// <summary>True until the first page of this channel has come back from the server, so the
    /// empty state can say "loading" instead of inviting you to start a conversation.</summary>
    bool loadingFirst = true;
    bool opened;
    // Rebuilds the intro row in place.
    Action? refreshIntro;
    /// <summary>Which call the header was last built for.</summary>
    string? callKey;

    /// <summary>The live channel view, so in-app notifications can know whether you are looking at it.</summary>
    public static ChannelView? Current { get; private set; }

    /// <summary>The channel's send box.</summary>
    public Composer MainComposer => composer;

    /// <summary>The typing line, always there and empty when nobody is typing.</summary>
    static TextBlock TypingLine() => new TextBlock
    {
        FontSize = 11.5,
        Margin = new Thickness(18, 2, 16, 3),
        Height = 18, // a fixed line: the typing line appearing must never move the messages
        TextTrimming = TextTrimming.CharacterEllipsis,
    }.Res(TextBlock.ForegroundProperty, "Text3");

    public ChannelView(AppViewModel app, string id)
    {
        this.app = app;
        this.id = id;
        Build();
        AttachedToVisualTree += (_, _) => Attach();
        DetachedFromVisualTree += (_, _) => Detach();
    }

    void Build()
    {
        channel = Chat.Channel(id);
        if (channel is null)
        {
            Content = Pages.Placeholder(Chat.Available ? "Conversation not found" : "Loading…");
            return;
        }
        OpenOnce();
        var conv = Chat.Conversation(id);
        // The model survives the view being rebuilt, so drop any earlier hookup first.
        conv.CollectionChanged -= OnMessages;
        conv.CollectionChanged += OnMessages;
        var c = channel;

        // The intro is a leading row inside the list, ahead of every message.
        list = new MessageList(conv, [new IntroRow()],
            o => o switch
            {
                IntroRow => Intro(conv),
                MessageItem m => new MessageRow(app, m, false,
                    c.IsApp ? null : () => Chat.ThreadRoot = m),
                _ => new Border(),
            },
            loadOlder: () => Chat.LoadOlder(id), hasOlder: () => Chat.HasOlder(id))
        {
            IsMine = m => m.Model.AuthorId == Chat.MeId,
        };

        var dock = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);
        var divider = UiKit.Divider(false);
        DockPanel.SetDock(divider, Dock.Top);
        dock.Children.Add(divider);
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(footer);
        dock.Children.Add(list);

        // The app channel takes no posts, so nothing can be dropped on it.
        var content = DropTarget(dock, () => composer, enabled: !c.IsApp);

        // The open thread sits as a third column and holds its own width while you read.
        var outer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        outer.Children.Add(content);
        Grid.SetColumn(threadDivider, 1);
        outer.Children.Add(threadDivider);
        Grid.SetColumn(threadHost, 2);
        outer.Children.Add(threadHost);
        Content = outer;

        BuildHeader();
        BuildFooter();
        SyncThread();

        // Land on a pending message once the list has measured itself.
        Dispatcher.UIThread.Post(() => FocusPending(), DispatcherPriority.Background);
    }

    /// <summary>The first thing you see in a channel: what it is and who is in it.
    /// Inside the message list, so it scrolls away with the history rather than being pinned there.</summary>
    Control Intro(ObservableCollection<MessageItem> conv)
    {
        var host = new ContentControl();

        void Refresh()
        {
            if (channel is not { } c) return;

            // While there are older pages to come, the channel is not the start of anything yet.
            if (Chat.HasOlder(id) || (conv.Count == 0 && loadingFirst))
            {
                host.Content = new ProgressBar { IsIndeterminate = true, Width = 120, Height = 3, MinHeight = 3,
                    Margin = new Thickness(0, 14), HorizontalAlignment = HorizontalAlignment.Center }
                    .Res(TemplatedControl.ForegroundProperty, "Accent");
                return;
            }

            var inner = new StackPanel { Spacing = 6, Margin = new Thickness(16, 16, 16, 8) };
            var (title, body) = c.Kind switch
            {
                "dm" => (Chat.Title(c), $"This is the start of your conversation with {Chat.Title(c)}."),
                "app" => ("Evlevel", "Mentions, assignments and reminders from Evlevel arrive here."),
                _ => ("#" + c.Name, $"This is the very beginning of #{c.Name}.{(string.IsNullOrEmpty(c.Topic) ? "" : " " + c.Topic)}"),
            };
            inner.Children.Add(ChatUi.With(UiKit.Text(title), t => { t.FontSize = 20; t.FontWeight = FontWeight.Bold; }));
            inner.Children.Add(ChatUi.With(UiKit.Wrap(body, "muted"), t => t.FontSize = 13.5));
            // The add-people offer appears only when you are alone in the channel.
            if (ChatDialogs.CanAddPeople(app, c) && c.MemberIds.Count <= 1)
                inner.Children.Add(ChatUi.With(UiKit.Button("Add people", () => app.Show("addPeople:" + c.Id), "brand"),
                    b => { b.Margin = new Thickness(0, 8, 0, 0); b.HorizontalAlignment = HorizontalAlignment.Left; }));
            host.Content = inner;
        }

        refreshIntro = Refresh;

        // Posted because collection changes may come off the UI thread and this rebuilds controls.
        NotifyCollectionChangedEventHandler h = (_, _) => Dispatcher.UIThread.Post(Refresh);
        // Hooked on attach and unhooked on detach so the intro row does not keep the model's
        // collection holding it after it scrolls out of the list.
        host.AttachedToVisualTree += (_, _) => { conv.CollectionChanged += h; Refresh(); };
        host.DetachedFromVisualTree += (_, _) => conv.CollectionChanged -= h;

        return host;
    }

    void OpenOnce()
    {
        if (opened)
            return;
        opened = true;
        Chat.Open(id);
    }

    void Attach()
    {
        // Attach and Detach pair each subscription one for one; a handler added here without its
        // removal in Detach would keep this view alive through the model.
        Current = this;
        Chat.PropertyChanged += OnChat;
        Chat.PeopleChanged += OnPeople;
        Chat.TypingChanged += OnTyping;
        app.PropertyChanged += OnApp;
        app.Calls.PropertyChanged += OnCalls;
        Chat.CallChanged += OnCallChanged;
        // Detach unhooked the message list; dropped first, as Build may already have hooked it.
        if (Chat.Conversation(id) is { } conv) { conv.CollectionChanged -= OnMessages; conv.CollectionChanged += OnMessages; }
        // Re-entering the visual tree after Detach reset opened must tell the model again that
        // this channel is being looked at.
        if (channel != null) OpenOnce();
        WaitFirstLoad();
    }

    void Detach()
    {
        // Only clears Current if it still points here, so a newer view attached first is not unset
        // by an older one leaving.
        if (Current == this)
            Current = null;
        Chat.PropertyChanged -= OnChat;
        Chat.PeopleChanged -= OnPeople;
        Chat.TypingChanged -= OnTyping;
        app.PropertyChanged -= OnApp;
        app.Calls.PropertyChanged -= OnCalls;
        Chat.CallChanged -= OnCallChanged;
        // The message lists live in the model and survive this view being rebuilt; unhook so the old view is not kept alive.
        var conv = Chat.Conversation(id);
        if (conv != null) conv.CollectionChanged -= OnMessages;
        Chat.Leave(id);
        // Cleared so a later Attach opens the channel again instead of being skipped by OpenOnce.
        opened = false;
    }

    /// <summary>Keeps the "Loading…" empty state up while the first page is still on its way,
    /// then hands over to <see cref="loadingFirst"/> so the intro stops pretending to be empty.</summary>
    async Task WaitFirstLoad()
    {
        // Polls every 100 ms for at most 40 rounds, so the loading state gives up after about 4
        // seconds even if the first page never arrives.
        for (int i = 0; i < 40 && Chat.Conversation(id) is { Count: 0 }; i++)
            await Task.Delay(100);
        loadingFirst = false;
        refreshIntro?.Invoke();
        // An empty channel after the wait: scroll to the bottom so the intro sits where new
        // messages will appear.
        if (Chat.Conversation(id) is { Count: 0 }) list?.ToBottom();
    }

    void OnMessages(object? s, NotifyCollectionChangedEventArgs e)
    {
        // You are looking at this channel, so what arrived is already read.
        Chat.MarkRead(id);
        // A newly arrived page may carry an awaited jump: land on it once the list has measured itself.
        Dispatcher.UIThread.Post(() => FocusPending(), DispatcherPriority.Background);
        // A call can start or end while the conversation loads; show it then.
        if (CallKey() != callKey) Dispatcher.UIThread.Post(BuildHeader);
    }

    void OnCalls(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CallModel.Call) or nameof(CallModel.Phase))
            Dispatcher.UIThread.Post(BuildHeader);
    }

    void OnCallChanged(string channelId)
    {
        if (channelId == id) Dispatcher.UIThread.Post(BuildHeader);
    }

    void OnApp(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only on becoming active: messages that arrived while the window was in the background
        // are marked read when you return.
        if (e.PropertyName == nameof(AppViewModel.IsActive) && app.IsActive)
            Chat.MarkRead(id);
    }

    void OnChat(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ChatModel.Channels):
                // Created while this view was open: build it now.
                if (channel is null && Chat.Channel(id) != null) { Build(); break; }
                // Keeps the last known channel when it disappears from the list, so the header
                // does not go blank.
                channel = Chat.Channel(id) ?? channel;
                BuildHeader();
                refreshIntro?.Invoke();
                break;
            case nameof(ChatModel.ThreadRoot): SyncThread(); break;
            // A blink was asked while this channel was open: land on it right away.
            case nameof(ChatModel.FocusMessageId):
                Dispatcher.UIThread.Post(() => FocusPending(), DispatcherPriority.Background);
                break;
            case nameof(ChatModel.CallsEnabled): BuildHeader(); break;
        }
    }

    void OnPeople() => Dispatcher.UIThread.Post(() => { BuildHeader(); BuildFooter(); });

    void OnTyping(string key)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Keys are "channel|root"; an empty root part means typing in the channel itself,
            // anything else a thread.
            if (key == id + "|") typing.Text = TypingText.For(Chat.Typers(id));
            else if (thread is { } t && key == id + "|" + t.RootId) t.SyncTyping();
        });
    }

    /// <summary>If there is a pending request to land on a message, blink it when this channel — or the thread — shows it.</summary>
    void FocusPending()
    {
        var target = Chat.FocusMessageId;
        if (target is null) return;
        // The pending jump is cleared only once the list or the thread has actually found the
        // message; otherwise it stays for the next page or thread load.
        if ((list?.FocusMessage(target) ?? false) || (thread?.FocusMessage(target) ?? false)) Chat.FocusMessageId = null;
    }

    void BuildHeader()
    {
        if (channel is not { } c)
        {
            return;
        }
        // The app channel carries the application's own mark instead of a generic icon.
        var icon = c.Kind switch
        {
            "app" => ChatUi.AppIcon(20),
            "dm" when c.MemberIds.Count <= 2 && c.Partner(Chat.MeId) is { } pid => ChatUi.Avatar(app, pid, 22, true),
            _ => UiKit.Icon(c.Kind == "private" ? "lock" : c.IsDm ? "users" : "hash", 17, "Text2"),
        };
        icon.VerticalAlignment = VerticalAlignment.Center;
        var label = ChatUi.With(UiKit.Text(c.IsChannel ? c.Name : Chat.Title(c)), t =>
        {
            t.FontSize = 15;
            t.FontWeight = FontWeight.Bold;
        });
        var title = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children = { label } };
        if (Subtitle(c) is { Length: > 0 } sub) title.Children.Add(UiKit.Text(sub, "small"));

        var actions = ChatUi.Row(2);
        actions.VerticalAlignment = VerticalAlignment.Center;
        // Recorded before building so OnMessages can tell whether the call state shown here has
        // gone stale.
        callKey = CallKey();
        // The app channel gets no actions.
        if (!c.IsApp)
        {
            if (CallButton() is { } callButton) actions.Children.Add(callButton);
            // Pinned messages: everything saved here for later.
            var pins = UiKit.IconButton("pin", "Pinned messages", () => { });
            pins.Flyout = PinnedFlyout(c);
            actions.Children.Add(pins);
            if (c.IsDm)
                actions.Children.Add(UiKit.IconButton("info", "Conversation details", () => app.Show("channelDetails:" + id)));
            else
            {
                var members = new Button { Classes = { "ghost" }, Content = ChatUi.Row(5,
                    UiKit.Icon("users", 16, "Text3"),
                    ChatUi.With(UiKit.Text(c.MemberIds.Count.ToString()), t => t.VerticalAlignment = VerticalAlignment.Center)) };
                ToolTip.SetTip(members, "Channel details and members");
                members.Click += (_, _) => app.Show("channelDetails:" + id);
                actions.Children.Add(members);
                if (ChatDialogs.CanAddPeople(app, c))
                    actions.Children.Add(UiKit.IconButton("user-plus", "Add people to this channel", () => app.Show("addPeople:" + id)));
            }
        }

        var row = ChatUi.Columns("Auto,*,Auto", icon, title, actions);
        row.ColumnSpacing = 10;
        header.Content = new Border { Padding = new Thickness(18, 10, 12, 10), Child = row, MinHeight = 56 }
            .Res(Border.BackgroundProperty, "Bg");
    }

    /// <summary>Which call the header is currently showing: my own, one somebody started, or none.</summary>
    string CallKey()
    {
        // Checked before any live call so my own call always wins over a join button for the same
        // channel.
        if (app.Calls.Call?.ChannelId == id) return "mine";
        var live = Chat.LiveCall(id);
        // The in-call count is part of the key, so people joining or leaving also rebuild the
        // header; for example "live:abc:3" becomes "live:abc:4".
        return live is null ? "" : $"live:{live.Id}:{CallLogic.InCallCount(live)}";
    }

    /// <summary>The call control in the channel header: show an open call, join one someone else started, or start one here.</summary>
    Control? CallButton()
    {
        var calls = app.Calls;
        // My own call in this channel: the header control just brings its window back.
        if (calls.Call?.ChannelId == id)
            return CallPill("Show call", "Bring the call window to the front", calls.ShowWindow);
        // Calls can be switched off.
        if (!Chat.CallsEnabled) return null;
        // A call is running here: join it rather than starting a second one.
        if (Chat.LiveCall(id) is { } live)
            return CallPill($"Join call · {CallLogic.InCallCount(live)}", "Join the call going on here", () => calls.Join(live));
        var btn = UiKit.IconButton("phone", "Start a call", () => { });
        var flyout = new MenuFlyout();
        flyout.Items.Add(ChatUi.Item("Voice call", () => calls.Start(id, false), "phone"));
        flyout.Items.Add(ChatUi.Item("Video call", () => calls.Start(id, true), "video"));
        btn.Flyout = flyout;
        return btn;
    }

    static Button CallPill(string label, string tip, Action run)
    {
        var content = ChatUi.Row(6, new Icon { Kind = "phone", Size = 14, Foreground = Brushes.White },
            ChatUi.With(UiKit.Text(label), t =>
            {
                t.Foreground = Brushes.White;
                t.FontWeight = FontWeight.SemiBold;
                t.VerticalAlignment = VerticalAlignment.Center;
            }));
        var b = new Button
        {
            Classes = { "brand" }, Content = content, Padding = new Thickness(10, 5),
            Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => run();
        return b;
    }

    /// <summary>The subtitle under a channel name in its header: for a DM, whether they are around,
    /// do-not-disturb and their status; otherwise the member count or topic.</summary>
    string Subtitle(Channel c)
    {
        // Only a one-to-one DM with a partner other than me gets presence details; a note-to-self
        // or group DM falls through to the member count.
        if (c.IsDm && c.MemberIds.Count <= 2 && c.Partner(Chat.MeId) is { } pid && pid != Chat.MeId)
        {
            var parts = new List<string>();
            parts.Add(Chat.PresenceOf(pid) switch { "active" => "Active", "away" => "Away", _ => "Offline" });
            if (Chat.Dnd(pid)) parts.Add("🌙 Notifications paused");
            if (Chat.Status(pid) is { } status) parts.Add(status.Label);
            return string.Join(" · ", parts);
        }
        return c.IsDm
            ? $"{c.MemberIds.Count} people"
            : c.Topic ?? "";
    }

    /// <summary>The pinned-messages flyout: this channel's pinned messages, each
    /// jumping to its place in the conversation.</summary>
    Flyout PinnedFlyout(Channel c)
    {
        var body = new StackPanel { Spacing = 8 };
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight,
            Content = new StackPanel { Width = 380, Spacing = 10, Children =
            {
                ChatUi.With(UiKit.Text("Pinned messages"), t => { t.FontWeight = FontWeight.SemiBold; t.FontSize = 14; }),
                new ScrollViewer { MaxHeight = 420, Content = body },
            } } };

        // Reloaded on every opening, so pins and unpins made elsewhere show; the list is cleared
        // first because the same panel is reused.
        flyout.Opening += async (_, _) =>
        {
            body.Children.Clear();
            body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 3, MinHeight = 3 });
            List<Message> pins;
            try { pins = await app.Api.Pins(c.Id); }
            catch (Exception e)
            {
                body.Children.Clear();
                body.Children.Add(UiKit.Wrap(e.Message, "error"));
                return;
            }
            body.Children.Clear();
            if (pins.Count == 0)
            {
                body.Children.Add(UiKit.Wrap("Nothing pinned yet. Use ⋯ › Pin on a message to keep it handy here.", "muted"));
                return;
            }
            foreach (var m in pins)
            {
                // Declared before the lambda that removes it, since the Unpin button is built
                // before the card it sits in.
                Border? card = null;
                var meta = ChatUi.Columns("Auto,*,Auto,Auto",
                    ChatUi.With(UiKit.Text(Chat.Name(m.AuthorId)), t => { t.FontWeight = FontWeight.SemiBold; t.FontSize = 12.5; }),
                    ChatUi.With(UiKit.Text(Format.DateTimeShort(m.CreatedAt), "small"),
                        t => t.VerticalAlignment = VerticalAlignment.Center),
                    UiKit.Button("Jump", () => { flyout.Hide(); Chat.Jump(m); }, "link"),
                    UiKit.Button("Unpin", () =>
                    {
                        Chat.SetPinned(m, false);
                        body.Children.Remove(card!);
                    }, "link"));
                var text = ChatUi.With(UiKit.Wrap(ChatUi.Preview(Chat, m)),
                    t => { t.FontSize = 12.5; t.MaxLines = 4; t.Res(TextBlock.ForegroundProperty, "Text2"); });
                card = new Border
                {
                    Padding = new Thickness(8), CornerRadius = new CornerRadius(6),
                    Child = ChatUi.Column(4, meta, text),
                }.Res(Border.BackgroundProperty, "Surface2");
                body.Children.Add(card);
            }
        };
        return flyout;
    }

    /// <summary>Shows the "you blocked X" bar instead of the compose box for a DM you have blocked.
    /// The composer is created once and reused, so what is being written is kept.</summary>
    void BuildFooter()
    {
        if (channel is not { } c)
        {
            return;
        }
        bool blocked = Chat.IsBlockedDm(c);
        // Rebuilding the footer when nothing changed would replace the composer's host and take
        // its focus away.
        if (blockedShown == blocked && footer.Content != null)
            return; // nothing changed: don't steal the composer's focus
        blockedShown = blocked;

        // The app channel takes nothing: a plain line instead of a box that could not send.
        if (c.IsApp)
        {
            footer.Content = new Border { Padding = new Thickness(18, 14), Child =
                UiKit.Wrap("Evlevel tells you here when you’re mentioned or assigned, and delivers your reminders.", "muted") };
            return;
        }

        if (blocked && c.Partner(Chat.MeId) is { } pid)
        {
            footer.Content = new Border { Padding = new Thickness(18, 14), Child =
                ChatUi.Row(12,
                    ChatUi.With(UiKit.Text("You blocked " + Chat.Name(pid) + ".", "muted"), t => t.VerticalAlignment = VerticalAlignment.Center),
                    UiKit.Button("Unblock", () => Chat.Unblock(pid), "quiet")) };
            return;
        }

        // Created once and reused across blocked and unblocked switches, so the draft and the
        // upload queue survive.
        composer ??= new Composer(app, c, null, uploads, c.IsDm ? "Message " + Chat.Title(c) : "Message #" + c.Name, true);

        typing.Text = TypingText.For(Chat.Typers(id));
        // Back from the blocked bar: the typing line and composer still sit in the footer built before it.
        (composer.Parent as Panel)?.Children.Clear();
        footer.Content = new StackPanel { Margin = new Thickness(0, 0, 0, 12), Children = { typing, composer } };
    }

    /// <summary>Shows the thread for the opened root message, or hides the panel when none is open.</summary>
    void SyncThread()
    {
        var root = Chat.ThreadRoot;
        // A thread root from another channel stays in the model but is not shown here.
        bool wanted = root != null && root.Model.ChannelId == id && channel != null;
        // The same root already open keeps its panel, along with its scroll position and draft
        // reply.
        if (wanted && threadShown == root!.Id) return;
        threadShown = wanted ? root!.Id : null;
        // A new panel per root: switching threads drops the earlier panel's composer and its own
        // upload queue.
        thread = wanted ? new ThreadPanel(app, channel!, root!, () => Chat.ThreadRoot = null) : null;
        threadHost.Content = thread;
        threadDivider.IsVisible = wanted;
    }

    /// <summary>Wraps a view so files can be dropped onto it wherever you are in the conversation; the
    /// dashed hint only shows while a file is actually hovering it.</summary>
    static Control DropTarget(Control content, Func<Composer?> target, bool enabled)
    {
        var hint = new Border
        {
            Margin = new Thickness(10), CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(ChatUi.ColorOf("Accent"), 1),
            Background = ChatUi.Tint("Accent", 0.06),
            IsVisible = false, IsHitTestVisible = false,
            Child = ChatUi.With(ChatUi.Row(8, UiKit.Icon("paperclip", 18, "Accent"),
                    ChatUi.With(UiKit.Text("Drop to attach"), t =>
                    {
                        t.FontSize = 15;
                        t.FontWeight = FontWeight.SemiBold;
                        t.Res(TextBlock.ForegroundProperty, "Accent");
                    })),
                r => { r.HorizontalAlignment = HorizontalAlignment.Center; r.VerticalAlignment = VerticalAlignment.Center; }),
        };

        var panel = new Panel { Children = { content, hint } };
        // A disabled target still wraps the content so the layout is the same in every channel.
        if (!enabled)
            return panel;

        DragDrop.SetAllowDrop(panel, true);
        panel.AddHandler(DragDrop.DragEnterEvent, (_, e) =>
        {
            // Only files: text and rows dragged within the app stay out of the way.
            if (e.Data.Contains(DataFormats.Files)) hint.IsVisible = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        panel.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Non-file drags get no effect, so the cursor shows they cannot be dropped here.
            e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        panel.AddHandler(DragDrop.DragLeaveEvent, (_, _) => hint.IsVisible = false,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        panel.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            hint.IsVisible = false;
            // Only files with a local path are attached; items without one are dropped silently.
            var paths = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
            // The composer is read at drop time, since it may not exist yet when the drop target
            // is built.
            if (paths is { Count: > 0 }) target()?.AddFiles(paths);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        return panel;
    }

    sealed class IntroRow
    {
    }

    /// <summary>The thread viewer on the right of the channel: the root message, then its replies, with its own composer.</summary>
    sealed class ThreadPanel : UserControl
    {
        readonly AppViewModel app;
        readonly MessageItem root;
        readonly MessageList list;
        readonly TextBlock typing = ChannelView.TypingLine();

        /// <summary>Which root this panel shows, so the channel view can tell one thread from another.</summary>
        public string RootId => root.Id;

        ChatModel Chat => app.Chat;

        public ThreadPanel(AppViewModel app, Channel channel, MessageItem root, Action close)
        {
            this.app = app;
            this.root = root;
            Width = 380;

            var replies = Chat.Thread(root.Id);
            // The root shown first is a copy from the thread index; the live one updates in place when
            // its text is edited, its reactions change, it is pinned or deleted.
            var live = Chat.Conversation(root.Model.ChannelId)?.FirstOrDefault(x => x.Id == root.Id) ?? root;

            // A flat stream: the root first, then the reply count, then every reply.
            list = new MessageList(replies, new object[] { "root", "count" }, o => o switch
            {
                "root" => new MessageRow(app, live, true, null),
                "count" => RepliesCount(replies),
                MessageItem m => new MessageRow(app, m, true, null),
                _ => new Border(),
            }, null, null)
            {
                IsMine = m => m.Model.AuthorId == Chat.MeId,
            };

            var title = ChatUi.Column(1,
                ChatUi.With(UiKit.Text("Thread"), t => { t.FontWeight = FontWeight.SemiBold; t.FontSize = 14; }),
                UiKit.Text(ChatUi.ConversationTitle(Chat, channel), "small"));
            var head = new Border
                { Padding = new Thickness(14, 10, 10, 10), Child = ChatUi.Columns("*,Auto", title, UiKit.IconButton("x", "Close thread", close, 15)),
                  MinHeight = 56 };

            var dock = new DockPanel();
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);
            var divider = UiKit.Divider(false);
            DockPanel.SetDock(divider, Dock.Top);
            dock.Children.Add(divider);

            Composer? composer = null;
            if (!Chat.IsBlockedDm(channel))
            {
                composer = new Composer(app, channel, root.Id, new UploadQueue(), "Reply…", false);
                var typingHost = new StackPanel { Margin = new Thickness(0, 0, 0, 12), Children = { typing, composer } };
                DockPanel.SetDock(typingHost, Dock.Bottom);
                dock.Children.Add(typingHost);
            }

            dock.Children.Add(list);

            Content = ChannelView.DropTarget(dock, () => composer, composer != null);
            this.Res(TemplatedControl.BackgroundProperty, "Surface");

            KeyDown += (_, e) =>
            {
                // Unhandled Escape only, so a composer or popup that uses Escape first keeps it.
                if (e.Key == Key.Escape && !e.Handled) { e.Handled = true; close(); }
            };

            SyncTyping();
            // Replies are requested after the list is bound, so loaded replies show up through the
            // collection.
            Chat.LoadThread(root.Id);
        }

        /// <summary>The "n replies" rule under the root; updates when a reply arrives.</summary>
        static Control RepliesCount(ObservableCollection<MessageItem> replies)
        {
            var t = UiKit.Text("", "small");
            void Refresh() => t.Text = $"{replies.Count} {(replies.Count == 1 ? "reply" : "replies")}";
            Refresh();
            NotifyCollectionChangedEventHandler h = (_, _) => Refresh();
            // Refreshed on attach as well, because replies may have arrived while the row was
            // detached.
            t.AttachedToVisualTree += (_, _) => { replies.CollectionChanged += h; Refresh(); };
            t.DetachedFromVisualTree += (_, _) => replies.CollectionChanged -= h;
            var line = ChatUi.With(UiKit.Divider(false), d => d.VerticalAlignment = VerticalAlignment.Center);
            var row = ChatUi.Columns("Auto,*", t, line);
            row.Margin = new Thickness(16, 6);
            return row;
        }

        public void SyncTyping() => typing.Text = TypingText.For(Chat.Typers(root.Model.ChannelId, root.Id));

        /// <summary>Scrolls to a reply and blinks it, if this panel shows that thread.</summary>
        public bool FocusMessage(string id) => list.FocusMessage(id);
    }
}
