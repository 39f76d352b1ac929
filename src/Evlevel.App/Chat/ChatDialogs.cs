/*
 * Builds the chat's modal dialogs as Avalonia control trees in code, each returned by a public
 * method as the window from UiKit.Dialog. Inside each method, local functions and lambdas share
 * captured state such as the picked ids, a busy flag, the selected target and the window variable
 * `w`. User input triggers a redraw function that clears a panel and rebuilds its rows from the
 * current state and the chat view model. `w` starts null and is assigned from UiKit.Dialog at the
 * end, so button handlers that close the dialog run only once the window exists. Small helpers at
 * the top and bottom give rows, scroll frames, sections and buttons a shared look.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Chat;

/// The chat's modal dialogs. Pickers and the theme switch apply as soon as they change.
public static class ChatDialogs {
    static TextBlock Title(string s) => UiKit.Text(s, "h2");
    static TextBlock Hint(string s) => UiKit.Wrap(s, "small");
    /// <summary>
    /// IsDefault lets Enter in the window press this button, so each dialog's main action fires on
    /// Enter.
    /// </summary>
    static Button Brand(string s, Action run) => ChatUi.With(UiKit.Button(s, run, "brand"), b => b.IsDefault = true);
    static Button Quiet(string s, Action run) => UiKit.Button(s, run, "quiet");
    // Full-width list row: ghost button, content stretched, with a bit more vertical breathing room than
    // the stock label padding. Shared by the people pickers, forward, status, and groups rows.
    static Button ListRow(Control content, Action? click = null) {
        var b = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
                             HorizontalContentAlignment = HorizontalAlignment.Stretch,
                             Padding = new Thickness(8, 6) };
        b.Classes.Add("ghost");
        // Rows built without a click action stay inert. The callback is wrapped so callers pass a
        // plain Action instead of a sender/args handler.
        if (click != null) b.Click += (_, _) => click();
        return b;
    }

    // A person's avatar + name (+ optional second line) — used by the pickers, the member list and the blocked list.
    static Control Person(AppViewModel app, string id, string? sub = null) {
        var chat = app.Chat;
        // The viewer's own entry gets " (you)" appended to the display name, so the same helper
        // serves both self and others.
        var text = ChatUi.Column(1, ChatUi.With(UiKit.Text(chat.Name(id) + (id == chat.MeId ? " (you)" : "")), t => t.FontWeight = FontWeight.Medium));
        // The second line is added only when a sub text is given, so rows without a status or
        // email stay one line tall.
        if (!string.IsNullOrEmpty(sub)) text.Children.Add(UiKit.Text(sub!, "small"));
        text.VerticalAlignment = VerticalAlignment.Center;
        return ChatUi.Row(10, ChatUi.With(ChatUi.Avatar(app, id, 26, true), a => a.VerticalAlignment = VerticalAlignment.Center), text);
    }

    // A fixed-height border framing a scrolling list.
    static Border Scroll(Control content, double height) {
        // The height is fixed so the dialog keeps its size however many rows the list has.
        // Overflow scrolls vertically inside the frame.
        var b = new Border { Height = height, CornerRadius = new CornerRadius(8),
                             BorderThickness = new Thickness(1), Padding = new Thickness(4) };
        // Horizontal scrolling is disabled, so rows are measured at the visible width and never
        // scroll sideways.
        b.Child = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        return b;
    }

    /// <summary>
    /// Generic over Border so the same instance comes back typed for chaining. It applies the
    /// "Border" and "Surface" resource keys to the brush and background through Res.
    /// </summary>
    static T Bordered<T>(T b) where T : Border => b.Res(Border.BorderBrushProperty, "Border").Res(Border.BackgroundProperty, "Surface");

    // ——— invite people (admins) —————————————————————————————————————————————————————————————
    public static Window Invite(AppViewModel app) {
        // Assigned on the last line. Closures only dereference it with w! after the dialog has
        // been created.
        Window? w = null;
        var root = new StackPanel { Spacing = 12 };
        var input = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                                  Height = 96, Padding = new Thickness(10, 8),
                                  Watermark = "ada@company.example, tunde@company.example\nPaste a list — commas, spaces or new lines." };
        var problems = new StackPanel { Spacing = 4 };
        // Built with a no-op action because the real handler is async and needs Refresh and
        // ShowResults, which are declared further down.
        var send = Brand("Send invite", () => { });
        // Shared by the click handler and Refresh. While it is true, Refresh shows "Sending…" and
        // keeps the button disabled.
        bool busy = false;
        send.Click += async (_, _) => {
            // Without a workspace id there is nowhere to invite to, so the click does nothing.
            var ws = app.WorkspaceId; if (ws == null) return;
            // The text is parsed again at click time, so the addresses sent always match the box
            // and not the last Refresh.
            var emails = InviteEmails.Parse(input.Text ?? "").Valid;
            // This repeats the enable rule in Refresh. For example, 51 valid addresses, or none,
            // makes the click a no-op.
            if (emails.Count == 0 || emails.Count > 50) return;

            // Refresh runs right after the flag is set, so the label and disabled state change
            // before the first request goes out.
            busy = true; Refresh();
            // Each address gets its own row in the result list, so one bad read — an existing
            // account, a stale seat count — never sinks the rest of the batch.
            var output = new List<(string email, bool ok, string note)>();
            // Requests are awaited one after another, so with ten addresses the tenth waits for
            // the nine before it.
            foreach (var email in emails) {
                try {
                    var r = await app.Api.Invite(ws, email);
                    // Added marks someone joined directly; otherwise the server emailed an invite.
                    // The note shown in the result row differs accordingly.
                    output.Add((email, true, r.Added ? "Added — they can sign in now" : "Invite emailed"));
                } catch (Exception e) {
                    // The exception message becomes that row's note, and the loop carries on with
                    // the next address.
                    output.Add((email, false, e.Message));
                }
            }
            // Adding to the workspace grows the people table. Refresh it so
            // the new members resolve to real names.
            if (output.Any(o => o.ok)) { await app.Chat.RefreshPeople(); await app.LoadWorkspace(); }
            // Refresh is not called here because ShowResults replaces the form. Refresh runs again
            // through ShowForm if the user retries.
            busy = false;
            ShowResults(output);
        };
        // Every edit re-validates, so the problem lines and the button label track the text as it
        // is typed or pasted.
        input.TextChanged += (_, _) => Refresh();

        void Refresh() {
            // Parse splits the text into valid and invalid entries. The invalid list is trimmed
            // below when an entry names an existing member.
            var (valid, invalid) = InviteEmails.Parse(input.Text ?? "");

            problems.Children.Clear();

            // Recognise names of people already in the workspace, so pasting a teammate's
            // name points at the right member instead of a bare "not an email".
            var everyone = app.Chat.People.Values.Where(u => u.Id != ChatEmbed.BotUserId).ToList();
            // The loop walks a ToList snapshot because entries are removed from `invalid` inside
            // it.
            foreach (var email in invalid.ToList()) {
                var existing = PeopleMatch.Existing(email, everyone, u => u.DisplayName, u => u.Email);
                if (existing == null) continue;

                // A recognised member name no longer counts as "not an email"; it gets its own
                // explanation instead.
                invalid.Remove(email);
                // At most three of these notes are shown. With five teammates' names pasted, three
                // notes appear and the other two are dropped from the error list without a note.
                if (problems.Children.Count < 3)
                    problems.Children.Add(ChatUi.With(UiKit.Wrap($"{email} isn’t an email — {existing.Name} is already in this workspace. Use Add people in a channel to add them.", "error"), t => t.FontSize = 12.5));
            }

            // Only the first three bad entries are named. Five bad entries read "Not an email: a,
            // b, c and 2 more".
            if (invalid.Count > 0) problems.Children.Add(ChatUi.With(UiKit.Wrap("Not an email: " + string.Join(", ", invalid.Take(3)) + (invalid.Count > 3 ? $" and {invalid.Count - 3} more" : ""), "error"), t => t.FontSize = 12.5));
            bool over = valid.Count > 50;
            if (over) problems.Children.Add(ChatUi.With(UiKit.Wrap("Invite up to 50 people at a time.", "error"), t => t.FontSize = 12.5));
            // Busy wins over the count. Otherwise 3 valid addresses give "Invite 3 people", and 1
            // or 0 give "Send invite".
            send.Content = busy ? "Sending…" : valid.Count > 1 ? $"Invite {valid.Count} people" : "Send invite";
            // Invalid entries alone do not block sending. The button needs at least one valid
            // address, no more than 50, and no send in flight.
            send.IsEnabled = valid.Count > 0 && !over && !busy;
        }

        // One row per address; any failure offers a retry for just the ones that failed.
        void ShowResults(List<(string email, bool ok, string note)> results) {
            // The result view replaces the whole form. `input` and `send` stay alive in the
            // closure so a retry can put them back.
            root.Children.Clear();
            root.Children.Add(Title("Invite people to " + (app.Workspace?.Name ?? "your workspace")));

            var list = new StackPanel { Spacing = 6 };
            // Each result row has three columns: a check or x icon, the address, and the
            // right-aligned note, capped at two lines.
            foreach (var r in results)
                list.Children.Add(ChatUi.Columns("Auto,Auto,*", UiKit.Icon(r.ok ? "check" : "x", 14, r.ok ? "Ok" : "Err"), UiKit.Text(r.email),
                    ChatUi.With(UiKit.Wrap(r.note), t => { t.FontSize = 12; t.Res(TextBlock.ForegroundProperty, r.ok ? "Text3" : "Err"); t.TextAlignment = TextAlignment.Right; t.MaxLines = 2; })));
            root.Children.Add(new ScrollViewer { MaxHeight = 280, Content = list });

            var failed = results.Where(r => !r.ok).ToList();
            // Done becomes the default button of the result view, so Enter closes the dialog.
            var actions = ChatUi.Buttons(Brand("Done", () => w!.Close()));
            if (failed.Count > 0)
                actions.Children.Insert(0, Quiet($"Retry {failed.Count} failed", () => {
                    // Only the failed addresses go back into the box, one per line. ShowForm then
                    // runs Refresh, so they are re-validated before sending.
                    input.Text = string.Join("\n", failed.Select(f => f.email));
                    ShowForm();
                }));
            root.Children.Add(actions);
        }

        void ShowForm() {
            root.Children.Clear();
            root.Children.Add(Title("Invite people to " + (app.Workspace?.Name ?? "your workspace")));
            root.Children.Add(ChatUi.With(UiKit.Text("Email addresses", "small"), t => { t.FontSize = 12.5; }));
            root.Children.Add(input);
            root.Children.Add(Hint("People who already use Evlevel join right away. Everyone else gets an email with a link to join."));
            root.Children.Add(problems);
            // a retry comes back here while send still sits in the first form's button row
            (send.Parent as Panel)?.Children.Remove(send);
            root.Children.Add(ChatUi.Buttons(Quiet("Cancel", () => w!.Close()), send));
            // Recomputes the problems, label and enabled state for whatever text the box now
            // holds, including retried addresses.
            Refresh();
            // Focusing is deferred to a later dispatcher turn, after the rebuilt tree is attached,
            // so the call reaches a live text box.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => input.Focus());
        }

        // The form is built once before the dialog exists, so `root` is already filled when it is
        // handed to UiKit.Dialog.
        ShowForm();
        return w = UiKit.Dialog("Invite people", root, 480)!;
    }

    // ——— create a channel ——————————————————————————————————————————————————————————————————
    public static Window CreateChannel(AppViewModel app) {
        Window? w = null;
        var name = ChatUi.Field("Name, e.g. marketing");
        var slugHint = UiKit.Text("", "small");
        var topic = ChatUi.Field("Topic (optional)");
        var isPublic = new RadioButton { Content = "Public — anyone in the workspace can join", IsChecked = true, GroupName = "vis" };
        var isPrivate = new RadioButton { Content = "Private — only invited people", GroupName = "vis" };
        var create = Brand("Create", () => { });
        create.Click += async (_, _) => {
            // The slug is recomputed at click time. An empty slug, for example from a blank name,
            // makes the click a no-op.
            var slug = ChannelSlug.Make(name.Text ?? "");
            if (slug.Length == 0) return;
            // Disabled while the request runs so a second click can't create a duplicate. It is
            // re-enabled afterwards whatever the result.
            create.IsEnabled = false;
            // A channel's topic is capped at 200 chars; cut rather than fail.
            var topicText = topic.Text ?? "";
            // IsChecked is a nullable bool, so only an explicit true makes the channel private.
            var id = await app.Chat.CreateChannel(slug, topicText.Length > 200 ? topicText.Substring(0, 200) : topicText, isPrivate.IsChecked == true);
            // A null id means creation did not succeed. The dialog stays open with the fields
            // intact so the user can try again.
            if (id != null) { app.Selection = new SidebarItem.ChannelItem(id); w?.Close(); }
            create.IsEnabled = true;
        };
        void UpdateSlug() {
            var slug = ChannelSlug.Make(name.Text ?? "");
            // The hint appears only when ChannelSlug.Make changes what was typed. Identical text,
            // or an empty box, shows nothing.
            slugHint.Text = !string.IsNullOrEmpty(name.Text) && slug != name.Text ? "Will be created as #" + slug : "";
            slugHint.IsVisible = slugHint.Text.Length > 0;
            // Create stays disabled until the name yields a non-empty slug.
            create.IsEnabled = slug.Length > 0;
        }
        name.TextChanged += (_, _) => UpdateSlug();
        // Run once up front so the hint starts hidden and Create starts disabled on the empty
        // name.
        UpdateSlug();
        var body = ChatUi.Column(14,
            Title("Create a channel"),
            UiKit.Wrap("Channels are where your team talks about a topic, project or team.", "muted"),
            ChatUi.Column(4, name, slugHint),
            topic,
            ChatUi.Column(6, isPublic, isPrivate),
            ChatUi.Buttons(Quiet("Cancel", () => w!.Close()), create));
        w = UiKit.Dialog("Create a channel", body, 460)!;
        // Focus is set on Opened so the name box has focus once the window is shown.
        w.Opened += (_, _) => name.Focus();
        return w;
    }

    // ——— browse channels ——————————————————————————————————————————————————————————————————
    public static Window BrowseChannels(AppViewModel app) {
        Window? w = null;
        var chat = app.Chat;
        var list = new StackPanel { Spacing = 2 };
        // Null means the list is still loading. Fill shows an indeterminate progress bar in that
        // state.
        List<Channel>? all = null;
        // Declared before Fill so the closure can reference it. It is assigned before the first
        // call to Fill.
        TextBox? search = null;
        void Fill() {
            list.Children.Clear();
            if (all == null) {
                list.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 3, MinHeight = 3, Margin = new Thickness(20) });
                return;
            }
            // The query is trimmed and lowercased, and an empty query shows every channel.
            string q = search!.Text?.Trim().ToLowerInvariant() ?? "";
            // A channel is kept when its name contains the query, or its lowercased topic does. A
            // missing topic counts as no match.
            var shown = all.Where(c => q.Length == 0 || c.Name.Contains(q) || (c.Topic?.ToLowerInvariant().Contains(q) ?? false)).ToList();
            if (shown.Count == 0) {
                list.Children.Add(ChatUi.With(UiKit.Text("No channels found.", "muted"), t => t.Margin = new Thickness(10)));
                return;
            }
            foreach (var c in shown) {
                // Membership decides the action button: members get Open, everyone else gets Join.
                bool joined = c.MemberIds.Contains(chat.MeId);
                var info = ChatUi.Column(2,
                    ChatUi.Row(5, UiKit.Icon(c.Kind == "private" ? "lock" : "hash", 13, "Text3"), ChatUi.With(UiKit.Text(c.Name), t => t.FontWeight = FontWeight.SemiBold)),
                    UiKit.Text($"{c.MemberIds.Count} member{(c.MemberIds.Count == 1 ? "" : "s")}" + (string.IsNullOrEmpty(c.Topic) ? "" : " · " + c.Topic), "small"));
                var action = joined ? Quiet("Open", () => { app.Selection = new SidebarItem.ChannelItem(c.Id); w!.Close(); })
                                    : UiKit.Button("Join", async () => { if (await chat.Join(c.Id)) { app.Selection = new SidebarItem.ChannelItem(c.Id); w!.Close(); } }, "brand");
                ChatUi.With(action, b => { b.VerticalAlignment = VerticalAlignment.Center; });
                list.Children.Add(new Border { Padding = new Thickness(8, 6), Child = ChatUi.Columns("*,Auto", info, action) });
            }
        }
        var close = Quiet("Done", () => w!.Close());
        var header = ChatUi.Columns("*,Auto", Title("Browse channels"), close);
        search = ChatUi.Field("Search channels");
        search.TextChanged += (_, _) => Fill();
        // The first Fill runs while `all` is still null, so the dialog opens showing the progress
        // bar.
        Fill();
        var body = ChatUi.Column(12, header, search, Bordered(Scroll(list, 360)));
        w = UiKit.Dialog("Browse channels", body, 520)!;
        // Loading starts once the window is open, so the dialog appears at once and is filled in
        // when the request returns.
        w.Opened += async (_, _) => {
            search!.Focus();
            string? wsId = chat.WorkspaceId; if (wsId == null) return;
            // On failure the error is shown and an empty list is used, so "No channels found."
            // replaces the progress bar.
            try { all = await app.Api.BrowseChannels(wsId); } catch (Exception e) { app.ShowError(e); all = new List<Channel>(); }
            Fill();
        };
        return w;
    }

    // ——— channel details (members / topic / notifications / leave) ——————————————————————
    public static Window? ChannelDetails(AppViewModel app, string id) {
        var chat = app.Chat;
        var c = chat.Channel(id);
        // An unknown id gives no window at all, so callers must handle null.
        if (c == null) return null;
        Window? w = null;
        var root = new StackPanel { Spacing = 12 };

        var header = ChatUi.Columns("*,Auto", Title(ChatUi.ConversationTitle(chat, c)),
            Quiet("Done", () => w!.Close()));
        root.Children.Add(header);

        // Editable topic + name.
        if (!c.IsDm) {
            if (chat.IsAdmin) {
                var nameBox = ChatUi.Field("Name", c.Name);
                nameBox.KeyDown += (_, e) => {
                    // Enter saves only a non-blank name that differs from the current one. The
                    // text is passed through ChannelSlug.Make first, and the toast is shown right
                    // after calling Rename.
                    if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(nameBox.Text) && nameBox.Text != c.Name) {
                        chat.Rename(c.Id, ChannelSlug.Make(nameBox.Text!)); app.ShowToast("Channel renamed");
                    }
                };
                root.Children.Add(ChatUi.Column(4, UiKit.Text("Name", "small"), nameBox));
            }
            var topic = ChatUi.Field("Add a topic", c.Topic);
            // Enter saves whatever is in the box, so an empty box sends an empty topic.
            topic.KeyDown += (_, e) => { if (e.Key == Key.Enter) { chat.SetTopic(c.Id, topic.Text ?? ""); app.ShowToast("Topic updated"); } };
            root.Children.Add(ChatUi.Column(4, UiKit.Text("Topic", "small"), topic, Hint("Press Enter to save.")));
        }

        // Notifications.
        var mute = new ToggleSwitch { IsChecked = chat.IsMuted(c.Id), OnContent = "Muted", OffContent = "Not muted" };
        // The toggle applies immediately on every change; there is no Save step.
        mute.IsCheckedChanged += (_, _) => chat.SetMuted(c.Id, mute.IsChecked == true);
        root.Children.Add(ChatUi.Column(2,
            ChatUi.Columns("*,Auto", ChatUi.With(UiKit.Text("Mute this conversation"), t => t.VerticalAlignment = VerticalAlignment.Center), mute),
            Hint("Muted conversations don’t show unread badges or notifications, except when you’re mentioned.")));

        // Members.
        root.Children.Add(UiKit.Text($"MEMBERS ({c.MemberIds.Count})", "section"));
        var members = new StackPanel { Spacing = 2 };
        string me = chat.MeId;
        // The viewer comes first, then everyone else by name ignoring case, for example me, "ana",
        // "Bob".
        foreach (string m in c.MemberIds.OrderBy(x => x == me ? 0 : 1).ThenBy(chat.Name, StringComparer.OrdinalIgnoreCase)) {
            // The viewer's own row gets an empty Border in the action column. Everyone else gets
            // Message, which starts a DM with just that person and switches to it.
            Control act = m == me ? new Border() : ChatUi.With(Quiet("Message", async () => {
                if (await chat.StartDm([m]) is { } dm) { app.Selection = new SidebarItem.ChannelItem(dm); w!.Close(); }
            }), b => b.VerticalAlignment = VerticalAlignment.Center);
            // The second line is the member's status label, if they have one.
            members.Children.Add(new Border { Padding = new Thickness(6, 4), Child = ChatUi.Columns("*,Auto", Person(app, m, chat.Status(m)?.Label), act) });
        }
        root.Children.Add(Bordered(Scroll(members, 220)));

        // Add people (channels only) and Leave.
        if (c.IsChannel) {
            // Two columns: the add or invite action on the left and Leave pinned to column 1 on
            // the right.
            var actions = ChatUi.Columns("*,Auto");
            // Adding people takes priority. The workspace invite link is offered only to those who
            // can't add people here but can invite.
            if (CanAddPeople(app, c))
                actions.Children.Add(ChatUi.With(Quiet("Add people…", () => { w!.Close(); app.Show("addPeople:" + c.Id); }), b => { b.VerticalAlignment = VerticalAlignment.Center; b.HorizontalAlignment = HorizontalAlignment.Left; }));
            else if (app.CanInvite)
                actions.Children.Add(ChatUi.With(UiKit.Button($"Invite people to {app.Workspace?.Name ?? "the workspace"}…", () => { w!.Close(); app.Show("invite"); }, "link"), b => { b.VerticalAlignment = VerticalAlignment.Center; }));
            var leave = ChatUi.With(UiKit.Button("Leave channel…", async () => {
                // Private channels warn that rejoining needs an invite; public ones point to
                // Browse channels.
                string leaveSub = c.Kind == "private" ? "It’s private, so you’ll need someone to invite you back." : "You can rejoin it any time from Browse channels.";
                // The channel is left only after the confirmation returns true. The dialog closes
                // after the leave call completes.
                if (await ChatUi.Confirm(w!, $"Leave #{c.Name}?", leaveSub, "Leave", true)) { await chat.LeaveChannel(c.Id); w!.Close(); }
            }, "quiet"), b => b.Res(TemplatedControl.ForegroundProperty, "Err"));
            Grid.SetColumn(leave, 1);
            actions.Children.Add(leave);
            root.Children.Add(actions);
        }

        w = UiKit.Dialog(ChatUi.ConversationTitle(chat, c), root, 480)!;
        return w;
    }

    /// "Add people" is offered on channels to members of that channel who aren't guests.
    public static bool CanAddPeople(AppViewModel app, Channel c) =>
        c.IsChannel && !app.Chat.IsGuest && c.MemberIds.Contains(app.Chat.MeId);

    // ——— add people to an existing channel ———————————————————————————————————————————————
    public static Window? AddPeople(AppViewModel app, string channelId) {
        var chat = app.Chat;
        var c = chat.Channel(channelId);
        // Only real channels accept added members; a DM id, like an unknown id, returns null.
        if (c == null || !c.IsChannel) return null;
        Window? w = null;
        var picked = new List<string>();
        var chips = new WrapPanel();
        var search = ChatUi.Field("Search by name, @handle or email");
        var list = new StackPanel { Spacing = 1 };
        var error = ChatUi.With(UiKit.Wrap("", "error"), t => { t.FontSize = 12.5; t.IsVisible = false; });
        bool busy = false;
        // Declared with null! first because Confirm reaches `add` through UpdateButton. Turning
        // Confirm into a delegate requires everything it captures to be definitely assigned.
        Button add = null!;
        add = Brand("Add", Confirm);

        // Passing null or an empty string hides the error line; any other text shows it.
        void ShowError(string? message) { error.Text = message ?? ""; error.IsVisible = !string.IsNullOrEmpty(message); }

        // Everyone in the workspace who can be added: not the app, not me, not already in
        // this channel, not blocked and not a guest.
        List<string> Candidates() {
            // The channel is looked up again on each redraw, so people who joined since the dialog
            // opened drop out of the list. If the lookup fails, it falls back to the channel
            // captured at open.
            var inChannel = (chat.Channel(channelId) ?? c).MemberIds.ToHashSet();
            string q = search.Text ?? "";
            // PeopleMatch.Matches applies the search text to display name and email. Roles are
            // compared to the literal "GUEST", and someone with no role entry is allowed.
            return chat.People
                .Where(p => p.Key != ChatEmbed.BotUserId && p.Key != chat.MeId && !inChannel.Contains(p.Key) && !chat.Blocked.Contains(p.Key) && chat.PeopleRoles.GetValueOrDefault(p.Key) != "GUEST" && PeopleMatch.Matches(q, p.Value.DisplayName, p.Value.Email))
                .OrderBy(p => chat.Name(p.Key), StringComparer.OrdinalIgnoreCase)
                .Select(p => p.Key)
                .ToList();
        }

        void UpdateButton() {
            // Busy wins. Otherwise 2 or more picks give "Add 2 people", and 0 or 1 give "Add".
            add.Content = busy ? "Adding…" : picked.Count > 1 ? $"Add {picked.Count} people" : "Add";
            // Enabled for 1 to 50 picks while idle. At 51 picks the button is disabled and the
            // error line explains why.
            add.IsEnabled = picked.Count > 0 && picked.Count <= 50 && !busy;
        }

        void FillChips() {
            chips.Children.Clear();
            foreach (string id in picked) {
                var chip = new Border { CornerRadius = new CornerRadius(99), Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 6, 6),
                    Child = ChatUi.Row(5,
                        ChatUi.With(ChatUi.Avatar(app, id, 18, true), a => a.VerticalAlignment = VerticalAlignment.Center),
                        ChatUi.With(UiKit.Text(chat.Name(id)), t => { t.FontSize = 12.5; t.VerticalAlignment = VerticalAlignment.Center; }),
                        UiKit.IconButton("x", "Remove " + chat.Name(id), () => { picked.Remove(id); ShowError(null); FillChips(); }, 10)) }
                    .Res(Border.BackgroundProperty, "Surface3");
                chips.Children.Add(chip);
            }
            // An empty chip panel is hidden so it takes no space above the search box.
            chips.IsVisible = picked.Count > 0;
            // Every chip change ends in a list redraw, so check marks and tints stay in step with
            // `picked`.
            FillList();
        }
        void FillList() {
            list.Children.Clear();
            var pool = Candidates();
            if (pool.Count == 0) {
                // The empty-state text depends on the query: a search gets "No one … matches", and
                // no search means everyone is already in.
                string q = PeopleMatch.Query(search.Text);
                list.Children.Add(ChatUi.With(UiKit.Wrap(q.Length > 0 ? $"No one in the workspace matches “{q}”." : "Everyone in the workspace is already in this channel.", "muted"), t => t.Margin = new Thickness(10)));
            }
            foreach (string id in pool) {
                bool on = picked.Contains(id);
                Control mark = on ? UiKit.Icon("check-circle", 18, "Accent") : new Border();
                var row = ListRow(
                    ChatUi.Columns("*,Auto", Person(app, id, chat.People.GetValueOrDefault(id)?.Email), ChatUi.With(mark, cc => cc.VerticalAlignment = VerticalAlignment.Center)),
                    () => {
                        // Remove returns false when the id was not picked, and that case becomes
                        // an add. A click on a picked row therefore unpicks it, and a click on any
                        // other row picks it.
                        bool added = !picked.Remove(id);
                        if (added) picked.Add(id);
                        // The limit is checked after the toggle. Picking a 51st person shows the
                        // message, and unpicking one clears it.
                        ShowError(picked.Count > 50 ? "Add up to 50 people at a time." : null);
                        // After a pick the search box still holds the query that found that person;
                        // clear it so the next person is a few key presses away.
                        if (added && !string.IsNullOrEmpty(search.Text)) { search.Text = ""; search.Focus(); }
                        else FillChips();   // this already ends by calling FillList
                    });
                // Picked rows get a faint accent tint alongside the check mark.
                if (on) row.Background = ChatUi.Tint("Accent", 0.10);
                list.Children.Add(row);
            }
            // The button is updated at the end of every list redraw, so its label and state follow
            // each pick.
            UpdateButton();
        }
        // async void because it serves as the button's Action. Failures are caught inside and
        // shown in the error line.
        async void Confirm() {
            // Guards against an empty selection and against a second call while one is in flight.
            if (picked.Count == 0 || busy) return;
            busy = true; ShowError(null); UpdateButton();
            try {
                // The count is taken before the await, and a copy of the list is sent, so the
                // toast reports the people actually submitted.
                int count = picked.Count;
                await chat.AddMembers(channelId, picked.ToList());
                app.ShowToast($"Added {count} {(count == 1 ? "person" : "people")} to #{c.Name}");
                // The dialog closes only on success. On failure the picks stay in place and the
                // message is shown.
                w!.Close();
            } catch (Exception e) { ShowError(e.Message); }
            // Runs after both success and failure, so the button returns to its idle label and
            // state.
            busy = false; UpdateButton();
        }

        // Typing redraws through FillChips, which ends by refilling the candidate list.
        search.TextChanged += (_, _) => FillChips();
        // The Down arrow moves focus from the search box to the first row, for keyboard picking.
        search.KeyDown += (_, e) => { if (e.Key == Key.Down) list.Children.OfType<Button>().FirstOrDefault()?.Focus(); };
        // Initial build: the chips stay hidden and the list shows every candidate.
        FillChips();

        var body = ChatUi.Column(12,
            Title("Add people to #" + c.Name),
            Hint(c.Kind == "private" ? "They’ll be able to see this private channel and its history." : "They’ll see the channel in their sidebar and get its messages."),
            chips, search, Bordered(Scroll(list, 300)), error,
            ChatUi.Buttons(Quiet("Cancel", () => w!.Close()), add));
        // Shown only to those who can invite. It closes this dialog and opens the email invite
        // dialog.
        if (app.CanInvite) body.Children.Add(new Border { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 10, 0, 0), Child = ChatUi.With(UiKit.Button($"Not in {app.Workspace?.Name ?? "the workspace"} yet? Invite by email…", () => { w!.Close(); app.Show("invite"); }, "link"), b => b.HorizontalAlignment = HorizontalAlignment.Left) }.Res(Border.BorderBrushProperty, "Border"));
        w = UiKit.Dialog("Add people to #" + c.Name, body, 500)!;
        w.Opened += (_, _) => search.Focus();
        return w;
    }

    // ——— new message (1:1 or group) ————————————————————————————————————————————————————————
    public static Window NewMessage(AppViewModel app) {
        Window? w = null;
        var chat = app.Chat;
        var picked = new List<string>();
        var chips = new WrapPanel();
        var search = ChatUi.Field("Find people");
        var list = new StackPanel { Spacing = 1 };
        var note = ChatUi.With(UiKit.Text("", "small"), t => t.VerticalAlignment = VerticalAlignment.Center);
        var open = Brand("Open", Confirm);

        // Key selector for sorting the people list by resolved name.
        Func<KeyValuePair<string, UserRef>, string> name = p => chat.Name(p.Key);
        void FillChips() {
            chips.Children.Clear();
            foreach (string id in picked) {
                var chip = new Border { CornerRadius = new CornerRadius(99), Padding = new Thickness(10, 3, 4, 3), Margin = new Thickness(0, 0, 6, 6),
                    Child = ChatUi.Row(2, ChatUi.With(UiKit.Text(chat.Name(id)), t => { t.FontSize = 12.5; t.VerticalAlignment = VerticalAlignment.Center; }),
                        UiKit.IconButton("x", "Remove", () => { picked.Remove(id); FillChips(); }, 10)) }.Res(Border.BackgroundProperty, "Surface3");
                chips.Children.Add(chip);
            }
            chips.IsVisible = picked.Count > 0;
            FillList();
        }
        void FillList() {
            list.Children.Clear();
            string q = search.Text?.Trim().ToLowerInvariant() ?? "";
            // Blocked people are left out. The query is matched case-insensitively against name or
            // email, a missing email never matches, and results are sorted by name ignoring case.
            foreach (var (id, u) in chat.People.Where(p => !chat.Blocked.Contains(p.Key) && (q.Length == 0 || p.Value.Name.ToLowerInvariant().Contains(q) || (p.Value.Email?.ToLowerInvariant().Contains(q) ?? false))).OrderBy(name, StringComparer.OrdinalIgnoreCase)) {
                bool on = picked.Contains(id);
                Control mark = on ? UiKit.Icon("check-circle", 18, "Accent") : new Border();
                var row = ListRow(
                    ChatUi.Columns("*,Auto", Person(app, id, u.Email), ChatUi.With(mark, cc => cc.VerticalAlignment = VerticalAlignment.Center)),
                    () => { if (!picked.Remove(id)) picked.Add(id); FillChips(); });
                list.Children.Add(row);
            }
            // The note appears only with two or more picks, for example "Group conversation with 3
            // people".
            note.Text = picked.Count > 1 ? $"Group conversation with {picked.Count} people" : "";
            open.IsEnabled = picked.Count > 0;
        }
        async void Confirm() {
            if (picked.Count == 0) return;
            // All picks are passed to StartDm. A null result leaves the dialog open; otherwise the
            // conversation is selected and the dialog closed.
            if (await chat.StartDm(picked) is { } id) { app.Selection = new SidebarItem.ChannelItem(id); w!.Close(); }
        }

        // Typing redraws only the list; the chips are unaffected by the search.
        search.TextChanged += (_, _) => FillList();
        search.KeyDown += (_, e) => { if (e.Key == Key.Down) list.Children.OfType<Button>().FirstOrDefault()?.Focus(); };
        // Start on the full people list; typing narrows it.
        FillChips();
        var footer = ChatUi.Columns("*,Auto,Auto", note, Quiet("Cancel", () => w!.Close()), open);
        var body = ChatUi.Column(12, Title("New message"), chips, search, Bordered(Scroll(list, 320)), footer);
        w = UiKit.Dialog("New message", body, 480)!;
        w.Opened += (_, _) => search.Focus();
        return w;
    }

    // ——— forward ———————————————————————————————————————————————————————————————————————————
    public static Window Forward(AppViewModel app, Message m) {
        Window? w = null;
        var chat = app.Chat;
        // Id of the single chosen conversation. It persists even when a new search hides its row.
        string? target = null;
        var search = ChatUi.Field("Find a conversation");
        var list = new StackPanel { Spacing = 1 };
        var comment = ChatUi.Field("Add a comment (optional)", multiline: true);
        Button send = null!;
        // Declared with null! first because FillList, reached from Confirm, sets send.IsEnabled,
        // so `send` must be assigned before Confirm becomes a delegate.
        send = Brand("Forward", Confirm);

        void FillList() {
            list.Children.Clear();
            string q = search.Text?.Trim().ToLowerInvariant() ?? "";
            // Candidates are public channels followed by DMs, leaving out app conversations,
            // archived ones and blocked DMs. A null Archived counts as not archived, and the query
            // is matched against the lowercased title.
            foreach (var c in chat.PublicChannels.Concat(chat.DirectMessages).Select(i => i.Model).Where(c => !c.IsApp && !(c.Archived ?? false) && !chat.IsBlockedDm(c) && (q.Length == 0 || chat.Title(c).ToLowerInvariant().Contains(q)))) {
                // Clicking picks the conversation and redraws so the highlight moves to it.
                var row = ListRow(ChatUi.Row(8, UiKit.Icon(ChatUi.ConversationIcon(c), 15, "Text3"), UiKit.Text(ChatUi.ConversationTitle(chat, c))), () => { target = c.Id; FillList(); });
                if (c.Id == target) row.Background = ChatUi.Tint("Accent", 0.14);
                list.Children.Add(row);
            }
            send.IsEnabled = target != null;
        }
        async void Confirm() {
            if (target == null) return;
            send.IsEnabled = false;
            // On success a toast is shown and the dialog closes. A false result keeps it open, and
            // the button is enabled again.
            if (await chat.Forward(m, target, comment.Text ?? "")) { app.ShowToast("Forwarded"); w!.Close(); }
            send.IsEnabled = true;
        }

        search.TextChanged += (_, _) => FillList();
        FillList();
        var body = ChatUi.Column(12, Title("Forward message"),
            ChatUi.With(UiKit.Wrap("“" + ChatUi.Preview(chat, m) + "”", "muted"), t => t.MaxLines = 3),
            search, Bordered(Scroll(list, 220)), comment,
            ChatUi.Buttons(Quiet("Cancel", () => w!.Close()), send));
        w = UiKit.Dialog("Forward message", body, 480)!;
        w.Opened += (_, _) => search.Focus();
        return w;
    }

    // ——— create a Evlevel task from a message ——————————————————————————————————————————————
    public static Window CreateTask(AppViewModel app, Message m) {
        Window? w = null;
        var chat = app.Chat;
        // Items are board titles in app.Boards order, so SelectedIndex indexes app.Boards
        // directly.
        var boards = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = app.Boards.Select(b => b.Title).ToList(),
            PlaceholderText = app.Boards.Count == 0 ? "No boards yet" : "Choose a board" };
        var lists = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "Choose a list", IsEnabled = false };
        // Kept parallel to the items of `lists`, so lists.SelectedIndex indexes this list.
        List<ChatTaskBoard.ListRef> listRefs = new();
        string plain = MessageFormat.Plain(m.Body, chat.Name);
        // The title is prefilled with the message's plain text, cut to 120 characters; a
        // 300-character message yields its first 120.
        var title = ChatUi.Field("Title", plain.Length > 120 ? plain.Substring(0, 120) : plain, multiline: true);
        title.MinHeight = 40;
        Button create = null!;
        create = Brand("Create task", Confirm);

        // Create needs a chosen list and a non-blank title.
        void Refresh() => create.IsEnabled = lists.SelectedIndex >= 0 && !string.IsNullOrWhiteSpace(title.Text);
        async void Confirm() {
            if (lists.SelectedIndex < 0) return;
            create.IsEnabled = false;
            // The description quotes the message, then names the author and links back to the
            // message.
            string desc = $"> {plain}\n\n— {chat.Name(m.AuthorId)} in Evlevel Chat: {chat.Link(m)}";
            try {
                // The list id comes from the parallel listRefs, and the title is trimmed before
                // sending.
                var card = await app.Api.CreateTask(listRefs[lists.SelectedIndex].Id, title.Text!.Trim(), desc);
                var url = app.Config.Web("/board?card=" + card.Id);
                // Reply in the message's thread with a link back, so the task is discoverable.
                chat.Send($"Created a Evlevel task: {url}", m.ChannelId, m.ThreadRootId ?? m.Id);
                app.ShowToast("Task created"); w!.Close();
            } catch (Exception e) { app.ShowError(e); Refresh(); }
        }
        boards.SelectionChanged += async (_, _) => {
            // Cleared before loading, so Create can't submit a list that belongs to the previous
            // board while the new lists arrive.
            lists.ItemsSource = null; lists.IsEnabled = false; listRefs = new(); Refresh();
            if (boards.SelectedIndex < 0) return;
            var board = app.Boards[boards.SelectedIndex];
            try {
                var l = (await app.Api.ChatTaskBoardLists(board.Id)).Lists;
                // Drop the answer if the user has moved on to another board in the meantime.
                if (app.Boards.ElementAtOrDefault(boards.SelectedIndex)?.Id != board.Id) return;
                // Sorted by Position, and the combo is filled from this same ordered list, so
                // index i on screen is listRefs[i].
                listRefs = l.OrderBy(x => x.Position).ToList();
                lists.ItemsSource = listRefs.Select(x => x.Title).ToList();
                lists.IsEnabled = listRefs.Count > 0;
                // The first list is picked automatically, which through its SelectionChanged
                // handler enables Create if the title is set.
                if (listRefs.Count > 0) lists.SelectedIndex = 0;
            } catch (Exception e) { app.ShowError(e); }
            Refresh();
        };
        lists.SelectionChanged += (_, _) => Refresh();
        title.TextChanged += (_, _) => Refresh();
        var body = ChatUi.Column(12, Title("Create a Evlevel task"),
            ChatUi.Column(4, UiKit.Text("Board", "small"), boards),
            ChatUi.Column(4, UiKit.Text("List", "small"), lists),
            ChatUi.Column(4, UiKit.Text("Title", "small"), title),
            Hint("The message is quoted in the task, and a link to the task is posted in the message’s thread."),
            ChatUi.Buttons(Quiet("Cancel", () => w!.Close()), create));
        // Create starts disabled because no list is chosen yet.
        Refresh();
        // Selecting board 0 fires SelectionChanged, which starts loading that board's lists.
        if (app.Boards.Count > 0) boards.SelectedIndex = 0;
        return w = UiKit.Dialog("Create a Evlevel task", body, 480)!;
    }

    // ——— report message ————————————————————————————————————————————————————————————————————
    public static Window Report(AppViewModel app, Message m) {
        Window? w = null;
        var chat = app.Chat;
        // Each pair is a reason code sent to the server and the label shown; the first is
        // preselected.
        var reasons = new[] { ("spam", "Spam"), ("harassment", "Harassment or bullying"), ("hate", "Hate speech"), ("sexual", "Sexual content"), ("violence", "Violence or threats"), ("other", "Something else") };
        // Tag holds the reason code, read back when the report is sent.
        var radios = reasons.Select((r, i) => new RadioButton { Content = r.Item2, GroupName = "reason", IsChecked = i == 0, Tag = r.Item1 }).ToList();
        var details = ChatUi.Field("Anything else admins should know? (optional)", multiline: true);
        var root = new StackPanel { Spacing = 12 };
        var send = Brand("Report", () => { });
        send.Click += async (_, _) => {
            send.IsEnabled = false;
            // The group starts with the first radio checked, so First finds a checked one.
            string reason = (string)radios.First(r => r.IsChecked == true).Tag!;
            // If reporting does not succeed the dialog simply closes, without the thank-you view.
            if (!await chat.Report(m, reason, details.Text ?? "")) { w!.Close(); return; }
            // On success the form is replaced in place by the confirmation and a Done button.
            root.Children.Clear();
            root.Children.Add(ChatUi.Row(8, UiKit.Icon("check-circle", 18, "Ok"), ChatUi.With(UiKit.Text("Thanks — workspace admins have been told."), t => { t.FontWeight = FontWeight.SemiBold; t.Res(TextBlock.ForegroundProperty, "Ok"); })));
            root.Children.Add(UiKit.Wrap("They’ll review the message. " + chat.Name(m.AuthorId) + " isn’t told who reported it.", "muted"));
            root.Children.Add(ChatUi.Buttons(Brand("Done", () => w!.Close())));
        };
        root.Children.Add(Title("Report message"));
        root.Children.Add(ChatUi.With(UiKit.Wrap("“" + ChatUi.Preview(chat, m) + "”", "muted"), t => t.MaxLines = 3));
        var reasonList = new StackPanel { Spacing = 4 };
        foreach (var r in radios) reasonList.Children.Add(r);
        root.Children.Add(reasonList);
        root.Children.Add(details);
        root.Children.Add(ChatUi.Buttons(Quiet("Cancel", () => w!.Close()), send));
        return w = UiKit.Dialog("Report message", root, 440)!;
    }

    // ——— blocked people —————————————————————————————————————————————————————————————————————
    public static Window Blocked(AppViewModel app) {
        Window? w = null;
        var chat = app.Chat;
        var list = new StackPanel { Spacing = 2 };
        void Fill() {
            list.Children.Clear();
            if (chat.Blocked.Count == 0) { list.Children.Add(ChatUi.With(UiKit.Text("You haven’t blocked anyone.", "muted"), t => t.Margin = new Thickness(10))); return; }
            // Blocked people are listed sorted by resolved name.
            foreach (string id in chat.Blocked.OrderBy(chat.Name)) {
                string pid = id;
                var row = ChatUi.Columns("*,Auto", Person(app, pid),
                    ChatUi.With(Quiet("Unblock", () => { chat.Unblock(pid); Fill(); }), b => b.VerticalAlignment = VerticalAlignment.Center));
                list.Children.Add(new Border { Padding = new Thickness(6, 4), Child = row });
            }
        }
        var body = ChatUi.Column(12, Title("Blocked people"), Bordered(Scroll(list, 200)),
            ChatUi.Buttons(Brand("Done", () => w!.Close())));
        Fill();
        return w = UiKit.Dialog("Blocked people", body, 420)!;
    }

    // ——— set a status ——————————————————————————————————————————————————————————————————————
    public static Window Status(AppViewModel app) {
        Window? w = null;
        var chat = app.Chat;
        var mine = chat.MyStatus;
        // Starts from the current status, or no emoji if there is none.
        string emoji = mine?.Emoji ?? "";
        // The expiry preselection: no status gives "today", a status without an expiry gives
        // "never", and a status with an expiry gives "today".
        string clear = mine == null ? "today" : mine.ExpiresAt == null ? "never" : "today";
        var emojiButton = new Button { Width = 44, Padding = new Thickness(0, 6), HorizontalContentAlignment = HorizontalAlignment.Center };
        emojiButton.Classes.Add("quiet");
        var text = ChatUi.Field("What’s your status?", mine?.Text);
        // Short input: a status line is a few words.
        text.MaxLength = 100;
        // Items come from StatusExpiry.Options in order, so SelectedIndex maps straight back to an
        // option.
        var clearBox = new ComboBox { ItemsSource = StatusExpiry.Options.Select(o => o.label).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
        var save = Brand("Save", () => { });

        void Refresh() {
            // With no emoji chosen, a placeholder face is shown at half opacity.
            emojiButton.Content = new TextBlock { Text = emoji.Length == 0 ? "🙂" : emoji, FontSize = 18, Opacity = emoji.Length == 0 ? 0.5 : 1.0 };
            // Selects the option whose value equals `clear`; -1 leaves nothing selected.
            clearBox.SelectedIndex = Array.FindIndex(StatusExpiry.Options, o => o.value == clear);
            // Saving needs either an emoji or some non-blank text.
            save.IsEnabled = emoji.Length > 0 || !string.IsNullOrWhiteSpace(text.Text);
        }

        emojiButton.Flyout = EmojiPicker.Flyout(e => { emoji = e; Refresh(); });
        async void SaveAndClose() {
            // The expiry is worked out from the chosen option and the time at the moment of
            // saving, not when the dialog opened.
            await chat.SetStatus(emoji, text.Text ?? "", StatusExpiry.For(clear, DateTimeOffset.Now));
            w!.Close();
        }
        save.Click += (_, _) => SaveAndClose();
        // Refresh setting SelectedIndex also lands here, which writes back the same value it was
        // set from.
        clearBox.SelectionChanged += (_, _) => { if (clearBox.SelectedIndex >= 0) clear = StatusExpiry.Options[clearBox.SelectedIndex].value; };
        // Same rule as in Refresh, applied without rebuilding the emoji button.
        text.TextChanged += (_, _) => save.IsEnabled = emoji.Length > 0 || !string.IsNullOrWhiteSpace(text.Text);

        var presets = new StackPanel { Spacing = 1 };
        // Emoji, message, then how long to keep it.
        var ex = new[] { ("📅", "In a meeting", "1h"), ("🚌", "Commuting", "30m"), ("🤒", "Out sick", "today"), ("🌴", "On holiday", "never"), ("🏡", "Working remotely", "today") };
        for (int i = 0; i < ex.Length; i++) {
            var (e, label, after) = ex[i];
            // Shows the display label of the preset's expiry value, looked up in
            // StatusExpiry.Options.
            var t = StatusExpiry.Options.First(o => o.value == after).label;
            presets.Children.Add(ListRow(ChatUi.Columns("Auto,*,Auto",
                new TextBlock { Text = e, FontSize = 15 }, UiKit.Text(label), UiKit.Text(t, "small")),
                () => { emoji = e; text.Text = label; clear = after; Refresh(); }));
        }

        // Four columns: Clear status in column 0, a stretching gap, then Cancel in column 2 and
        // Save in column 3.
        var footer = ChatUi.Columns("Auto,*,Auto,Auto");
        // Offered only when a status is already set. It clears the status and closes without
        // saving the form.
        if (mine != null) footer.Children.Add(Quiet("Clear status", async () => { await chat.ClearStatus(); w!.Close(); }));
        footer.Children.Add(ChatUi.With(Quiet("Cancel", () => w!.Close()), b => Grid.SetColumn(b, 2)));
        footer.Children.Add(ChatUi.With(save, b => Grid.SetColumn(b, 3)));

        Refresh();
        var body = ChatUi.Column(14, Title("Set a status"),
            ChatUi.Columns("Auto,*", emojiButton, text), presets, ChatUi.Columns("Auto,*",
                ChatUi.With(UiKit.Text("Clear after"), t => t.VerticalAlignment = VerticalAlignment.Center), clearBox), footer);
        w = UiKit.Dialog("Set a status", body, 440)!;
        w.Opened += (_, _) => text.Focus();
        return w;
    }

    // ——— user groups ————————————————————————————————————————————————————————————————————————
    public static Window Groups(AppViewModel app) {
        Window? w = null;
        var chat = app.Chat;
        var list = new StackPanel { Spacing = 10 };
        // With no groups, a single muted line stands in for the list.
        if (chat.Groups.Count == 0)
            list.Children.Add(ChatUi.With(UiKit.Text("No groups yet.", "muted"), t => t.Margin = new Thickness(8)));
        foreach (var g in chat.Groups) {
            var row = ChatUi.Columns("Auto,*,Auto",
                ChatUi.With(UiKit.Text("@" + g.Handle), t => t.FontWeight = FontWeight.SemiBold),
                UiKit.Text(g.Name, "muted"));
            var item = ChatUi.Column(3, row);
            // Groups the viewer belongs to get a badge in the row's third column.
            if (g.MemberIds.Contains(chat.MeId)) {
                var badge = UiKit.Chip("You’re in it", ChatUi.ColorOf("Accent"));
                Grid.SetColumn(badge, 2);
                row.Children.Add(badge);
            }
            if (!string.IsNullOrEmpty(g.Description)) item.Children.Add(UiKit.Wrap(g.Description!, "small"));
            // Member names are resolved, sorted, joined with commas and capped at two lines.
            item.Children.Add(ChatUi.With(UiKit.Wrap(string.Join(", ", g.MemberIds.Select(chat.Name).Order()), "small"), t => { t.MaxLines = 2; t.Res(TextBlock.ForegroundProperty, "Text3"); }));
            list.Children.Add(new Border { Padding = new Thickness(8, 4), Child = item });
        }
        var header = ChatUi.Columns("*,Auto", Title("User groups"), Quiet("Done", () => w!.Close()));
        var body = ChatUi.Column(12, header,
            UiKit.Wrap("Mention a group, like @design, to notify everyone in it.", "muted"),
            Bordered(Scroll(list, 300)));
        // Only admins see the link to manage groups on the web.
        if (chat.IsAdmin)
            body.Children.Add(ChatUi.With(UiKit.Button("Manage groups on the web…", () => {
                app.OpenChatWeb("/w/" + chat.WorkspaceId);
            }, "link"), b => b.HorizontalAlignment = HorizontalAlignment.Left));
        return w = UiKit.Dialog("User groups", body, 480)!;
    }

    // ——— settings (native, not HTML) ——————————————————————————————————————————————————————
    public static Window Settings(AppViewModel app) {
        Window? w = null;
        var me = app.Me;
        // Signed out, the account section shows a single line instead of the name, email and
        // actions.
        var account = me == null
            ? Section("Account", UiKit.Text("Not signed in.", "muted"))
            : Section("Account", Row("Name", me.DisplayName), Row("Email", me.Email),
                ChatUi.Row(8, Quiet("Edit profile on the web…", () => app.OpenWeb("/profile")),
                    ChatUi.With(UiKit.Button("Sign out of this PC", () => { w!.Close(); app.SignOut(); }, "quiet"), b => b.Res(TemplatedControl.ForegroundProperty, "Err"))));

        // The plan name is capitalised: "PRO" becomes "Pro" and "team" becomes "Team". A null or
        // empty plan shows "—".
        string plan = app.Workspace?.Plan is { Length: > 0 } p ? char.ToUpper(p[0]) + p[1..].ToLowerInvariant() : "—";

        // Notifications + appearance apply as soon as they change.
        var notify = new ToggleSwitch { IsChecked = app.Settings.Get("notificationsOn") != "false", OnContent = "", OffContent = "" };
        notify.IsCheckedChanged += (_, _) => app.Settings.Set("notificationsOn", notify.IsChecked == true ? "true" : "false");
        var sound = new ToggleSwitch { IsChecked = app.SoundOn, OnContent = "", OffContent = "" };
        sound.IsCheckedChanged += (_, _) => app.SoundOn = sound.IsChecked == true;
        var themes = new[] { "system", "light", "dark" };
        // An unrecognised stored choice gives index -1, which Math.Max turns into 0 ("system");
        // "dark" gives 2.
        var theme = new ComboBox { ItemsSource = new[] { "Match Windows", "Light", "Dark" }, SelectedIndex = Math.Max(0, Array.IndexOf(themes, app.ThemeChoice)), MinWidth = 160 };
        // Maps the chosen index back to its stored value through the same `themes` array.
        theme.SelectionChanged += (_, _) => { if (theme.SelectedIndex >= 0) app.ThemeChoice = themes[theme.SelectedIndex]; };

        var body = ChatUi.Column(16, Title("Settings"),
            account,
            Section("Subscription", Row("Plan", plan), ChatUi.With(Quiet("Manage subscription…", () => app.OpenWeb("/billing")), b => b.HorizontalAlignment = HorizontalAlignment.Left)),
            Section("Appearance",
                ChatUi.Columns("*,Auto", ChatUi.With(UiKit.Wrap("Theme"), t => t.VerticalAlignment = VerticalAlignment.Center), theme),
                Hint("Match Windows follows your light or dark mode setting, and changes with it.")),
            Section("Notifications",
                ChatUi.Columns("*,Auto", ChatUi.With(UiKit.Wrap("Show notifications for direct messages and mentions"), t => t.VerticalAlignment = VerticalAlignment.Center), notify),
                ChatUi.Columns("*,Auto", ChatUi.With(UiKit.Wrap("Play a sound"), t => t.VerticalAlignment = VerticalAlignment.Center), sound),
                Hint("Pause notifications for a while from your account menu in the sidebar. Mute a channel from its details.")),
            Section("About", Row("Version", app.Updater.CurrentVersion)),
            ChatUi.Buttons(Brand("Done", () => w!.Close())));
        return w = UiKit.Dialog("Settings", body, 480)!;
    }

    // A titled card of rows, and a label / value row inside it.
    internal static Control Section(string title, params Control[] rows) {
        // The rows are stacked in a padded card under an uppercased section title.
        var card = ChatUi.Column(10, rows);
        return ChatUi.Column(6, UiKit.Text(title.ToUpperInvariant(), "section"), UiKit.Card(card, 14));
    }
    /// <summary>
    /// Label on the left, muted; value right-aligned in the stretching column.
    /// </summary>
    internal static Control Row(string label, string value) =>
        ChatUi.Columns("Auto,*", UiKit.Text(label, "muted"), ChatUi.With(UiKit.Text(value), t => t.HorizontalAlignment = HorizontalAlignment.Right));
}
