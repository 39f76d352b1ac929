/*
 * Builds a quick-navigation dialog: a query box above a list of boards, non-archived
 * conversations, people who have no one-to-one conversation yet, and optionally a message-search
 * entry. Candidates gathers and filters entries from the app and chat models. Fill renders them as
 * buttons and tints the one at index pick. Typing recomputes the entries and resets pick to the
 * top. Up and Down move the highlight. Enter or a click runs the entry's action through Go, which
 * closes the window first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Chat;

/// <summary>Ctrl+K: jump to any board, conversation or person, plus message search for the text you typed.</summary>
public static class JumpTo
{
    /// <summary>
    /// Ids are prefixed "b", "c" or "p", or are "search". Unread orders the empty-query list and
    /// drives the badge.
    /// </summary>
    sealed record Entry(string Id, string Title, string Icon, Action Go, int Unread = 0);

    public static Window Create(AppViewModel app)
    {
        Window? w = null;
        var chat = app.Chat;
        var query = new TextBox { Watermark = "Jump to a board, conversation or person…", FontSize = 16, Padding = new(14, 12), BorderThickness = new(0), Background = Brushes.Transparent };
        var list = new StackPanel { Spacing = 1 };
        var scroll = new ScrollViewer { Content = list, Height = 380, Padding = new Thickness(6) };
        var entries = new List<Entry>();
        // Index into entries, which is also the index of the matching button in list.
        var pick = 0;

        void Go(Action a)
        {
            w?.Close();
            a();
        }

        List<Entry> Candidates()
        {
            var list = new List<Entry>();
            list.AddRange(app.Boards.Select(b => new Entry("b" + b.Id, b.Title, "board", () => app.Selection = new SidebarItem.BoardItem(b.Id))));
            var convs = chat.Channels.Where(c => c.Archived != true).ToList();
            // Muted conversations count only mentions; blocked DMs and conversations with no read
            // state show 0.
            list.AddRange(convs.Select(c => new Entry("c" + c.Id, ChatUi.ConversationTitle(chat, c), ChatUi.ConversationIcon(c),
                () => app.Selection = new SidebarItem.ChannelItem(c.Id),
                chat.Reads.TryGetValue(c.Id, out var rs) && !chat.IsBlockedDm(c) ? (rs.Muted ? rs.MentionCount : rs.UnreadCount) : 0)));
            // People without a conversation yet: picking one starts the DM.
            var withDm = convs.Where(c => c.IsDm && c.MemberIds.Count <= 2).Select(c => c.Partner(chat.MeId)).ToHashSet();
            // withDm holds partners of DMs with at most two members. A person is listed only if
            // they are not in it, not blocked and not the current user. Picking one awaits StartDm
            // and selects the channel only if an id comes back.
            list.AddRange(chat.People.Keys.Where(p => !withDm.Contains(p) && !chat.Blocked.Contains(p) && p != chat.MeId)
                .Select(p => new Entry("p" + p, chat.Name(p), "user-plus", async () =>
                {
                    if (await chat.StartDm([p]) is { } id) app.Selection = new SidebarItem.ChannelItem(id);
                })));
            var q = query.Text?.Trim() ?? "";
            // With an empty query, the top 30 entries of any kind by unread count are shown.
            // Otherwise every title containing the query, ignoring case, is shown in build order
            // with no cap; for example, "de" matches both "Design" and "Release dev".
            var ranked = q.Length == 0 ? list.OrderByDescending(e => e.Unread).Take(30).ToList() : list.Where(e => e.Title.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            // The message-search entry is always last. It needs at least two characters and an
            // available chat, and it stores the query in PendingSearch before switching views.
            if (q.Length >= 2 && chat.Available) ranked.Add(new Entry("search", $"Search messages for “{q}”", "search", () =>
            {
                chat.PendingSearch = q;
                app.Selection = new SidebarItem.Search();
            }));
            return ranked;
        }

        void Fill()
        {
            list.Children.Clear();
            for (var i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                var row = ChatUi.Columns("Auto,*,Auto",
                    UiKit.Icon(e.Icon, 15, "Text3"),
                    UiKit.Text(e.Title));
                if (e.Unread > 0)
                {
                    var badge = ChatUi.With(UiKit.Text(e.Unread.ToString(), "small"), t => t.FontWeight = FontWeight.Bold);
                    Grid.SetColumn(badge, 2);
                    row.Children.Add(badge);
                }
                // Buttons cannot take focus, so the query box keeps it and goes on receiving arrow
                // keys and Enter.
                var btn = new Button { Content = row, Classes = { "ghost" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new(10, 7), Focusable = false };
                if (i == pick) btn.Background = ChatUi.Tint("Accent", 0.14);
                btn.Click += (_, _) => Go(e.Go);
                list.Children.Add(btn);
            }
            if (entries.Count == 0) list.Children.Add(ChatUi.With(UiKit.Text("Nothing matches.", "muted"), t => t.Margin = new Thickness(10)));
            // Child index equals pick because each entry adds exactly one button.
            list.Children.ElementAtOrDefault(pick)?.BringIntoView();
        }

        query.TextChanged += (_, _) => { entries = Candidates(); pick = 0; Fill(); };
        // Tunnel routing lets this handler see Up, Down and Enter before the TextBox handles them
        // itself.
        query.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Up: pick = Math.Max(0, pick - 1); Fill(); e.Handled = true; break;
                case Key.Down: pick = Math.Min(entries.Count - 1, pick + 1); Fill(); e.Handled = true; break;
                case Key.Enter:
                    // An out-of-range pick yields null, so Enter with nothing listed does nothing
                    // but is still consumed.
                    if (entries.ElementAtOrDefault(pick) is { } hit) Go(hit.Go);
                    e.Handled = true;
                    break;
            }
        }, RoutingStrategies.Tunnel);
        entries = Candidates();
        Fill();

        var body = new DockPanel();
        DockPanel.SetDock(query, Dock.Top);
        body.Children.Add(query);
        var sep = UiKit.Divider(); DockPanel.SetDock(sep, Dock.Top);
        body.Children.Add(sep);
        body.Children.Add(scroll);
        // The content's Padding is then zeroed so the query and list reach the dialog's edges; the
        // cast expects the dialog's content to be a Border.
        w = UiKit.Dialog("Jump to", body, 560);
        ((Border)w.Content!).Padding = new Thickness(0);
        w.Opened += (_, _) => query.Focus();
        return w;
    }
}
