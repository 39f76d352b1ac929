using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evlevel.App.Chat;
using Evlevel.App.Platform;
using Evlevel.App.ViewModels;
using Evlevel.Core;
using static Evlevel.Tests.HeadlessApp;

namespace Evlevel.Tests;

/// The chat jobs as a user works them: the channel view, its composer and rows, and the chat model,
/// against the stand-in in-process.
[Collection("App")]
public class ChatTests
{
    /// <summary>
    /// Signs in, then waits until chat is available, the socket is online and presence has loaded,
    /// so each test starts with channels and live events ready. Single throws unless exactly one
    /// channel is named "general".
    /// </summary>
    static async Task<(AppViewModel App, Channel General)> Chat(StandInServer server, string userId = "u1")
    {
        var app = await SignedIn(server, userId);
        await Until(() => app.Chat.Available && app.SocketOnline && app.Chat.Presence.Count > 0);
        return (app, app.Chat.Channels.Single(c => c.Name == "general"));
    }

    /// Every text shown, runs of rich text included.
    static List<string> Words(Avalonia.Visual root) => root.GetVisualDescendants().OfType<TextBlock>()
        .SelectMany(t => t.Inlines is { Count: > 0 } runs ? runs.OfType<Run>().Select(r => r.Text ?? "") : [t.Text ?? ""]).ToList();

    /// <summary>
    /// Joins all words with no separator, so text split across several runs (bold, a mention) still
    /// matches as one string.
    /// </summary>
    static bool Shows(Avalonia.Visual root, string text) => string.Concat(Words(root)).Contains(text);

    /// Picks an item of a message row's More menu, as the hover bar's ⋯ button opens it.
    static void Pick(Avalonia.Visual window, string text, params string[] path)
    {
        // Takes the first row whose words contain the text; if no row does, First throws.
        var row = window.GetVisualDescendants().OfType<MessageRow>().First(r => Shows(r, text));
        var menu = (MenuFlyout)ButtonFor(row, "More actions").Flyout!;
        // Opens the flyout anchored at the row, the way the ⋯ button would, before its items are
        // used.
        menu.ShowAt(row);
        IEnumerable<object> items = menu.Items.Cast<object>();
        MenuItem? item = null;
        // Walks the menu one level per header: each header picks the single MenuItem with that
        // header at the current level, then descends into its items. With "Remind me", "In 20
        // minutes", for example, the second item ends up clicked. The path needs at least one
        // header.
        foreach (var header in path) items = (item = items.OfType<MenuItem>().Single(m => m.Header as string == header)).Items.Cast<object>();
        // Raising ClickEvent on the item runs its action with no pointer input.
        item!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // Closes the flyout so the next Pick starts from a closed menu.
        menu.Hide();
    }

    /// <summary>
    /// Reads the only message of a page asked for with null and 1, which the tests treat as the
    /// channel's latest. An empty page throws.
    /// </summary>
    static async Task<Message> Latest(ApiClient api, string channel) => (await api.Messages(channel, null, 1)).Messages[0];

    [AvaloniaFact]
    public async Task A_message_typed_in_the_channel_reaches_the_other_member_and_their_answer_shows_in_the_view()
    {
        await using var server = await StandInServer.Start();
        var (app, general) = await Chat(server);
        var view = new ChannelView(app, general.Id);
        var window = Shown(view);
        await Until(() => Words(window).Contains("Welcome to Acme! Say hi here."));

        // Markdown and a typed "@Bo Park"; the server check below expects the mention stored as
        // "<@u2>" with the asterisks untouched.
        view.MainComposer.Input.Text = "Lunch at *noon*, @Bo Park?";
        view.MainComposer.Submit();
        // The input clears as soon as Submit runs, before the server has answered.
        Assert.Equal("", view.MainComposer.Input.Text);
        await Until(async () => (await Latest(server.Client("u2"), general.Id)).Body == "Lunch at *noon*, <@u2>?");
        // Waits until nothing is pending, so the optimistic copy has been settled by the server.
        await Until(() => app.Chat.Conversation(general.Id)!.All(m => !m.Model.IsPending));

        // Bo, in an app of his own: his typing shows under the conversation, then his answer in it.
        var (bo, _) = await Chat(server, "u2");
        // Bo's typing goes through his own socket; the text appears in u1's window.
        bo.Chat.TypingNow(general.Id);
        await Until(() => Texts(window).Contains("Bo Park is typing…"));
        bo.Chat.Send("Sure, see you **there**", general.Id);
        // The bold word stands as its own run, so Contains matches it exactly.
        await Until(() => Words(window).Contains("there"));
        Assert.Contains("noon", Words(window));
        bo.SignOut();
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task Scrolling_to_the_top_loads_the_older_page_above()
    {
        await using var server = await StandInServer.Start();
        var bo = server.Client("u2");
        var random = (await bo.Channels("ws1")).Single(c => c.Name == "random");
        // 60 notes plus the one seeded message in #random makes 61 messages.
        for (var i = 1; i <= 60; i++) await bo.SendMessage(random.Id, $"note {i}", $"cl_{i}");
        var (app, _) = await Chat(server);
        var view = new ChannelView(app, random.Id);
        var window = Shown(view);
        await Until(() => Words(window).Contains("note 60"));
        // The first page holds 50 messages: notes 11 to 60.
        Assert.Equal(50, app.Chat.Conversation(random.Id)!.Count);

        // Taken off screen and put back, the view still follows its conversation: the older page
        // shows in its list, and a jump waiting for that page lands.
        window.Content = null;
        window.Content = view;
        // Note 5 lies in the 11 older messages not yet loaded, so the jump has to wait for the
        // older page.
        app.Chat.FocusMessageId = (await bo.Messages(random.Id, null, 100)).Messages.Single(m => m.Body == "note 5").Id;
        // Lets the pending layout and binding work run before the scroller is looked up.
        Dispatcher.UIThread.RunJobs();
        // Picks the scroller whose content is taller than its viewport, the one that can actually
        // scroll.
        var scroll = window.GetVisualDescendants().OfType<ScrollViewer>().First(s => s.Extent.Height > s.Viewport.Height);
        // Scrolling to the top is what asks for the older page.
        scroll.Offset = new Avalonia.Vector(0, 0);
        // 61 means both pages are in: the 50 from before and the remaining 11, including the
        // seeded message.
        await Until(() => app.Chat.Conversation(random.Id)!.Count == 61 && !app.Chat.HasOlder(random.Id));
        Assert.Equal("Anyone up for lunch?", app.Chat.Conversation(random.Id)![0].Model.Body);
        await Until(() => app.Chat.FocusMessageId == null);
        // The list shows one more item than there are messages.
        Assert.Equal(62, window.GetVisualDescendants().OfType<ItemsControl>().Single(i => i.ItemCount > 1).ItemCount);

        // A view opened again on the loaded conversation keeps the reader's place, scrolled up,
        // when a message arrives.
        window.Content = new ChannelView(app, random.Id);
        // The predicate re-finds the scroller on each poll, because the new view builds its own,
        // and waits until it opens away from the top.
        await Until(() => (scroll = window.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault(s => s.Extent.Height > s.Viewport.Height)!) is { Offset.Y: > 0 });
        // The pause lets the view's own opening scroll settle, so it can't undo the move to the
        // top that follows.
        await Task.Delay(200);
        scroll.Offset = new Avalonia.Vector(0, 0);
        await bo.SendMessage(random.Id, "note 61", "cl_61");
        await Until(() => app.Chat.Conversation(random.Id)!.Count == 62);
        await Task.Delay(200);
        // Still at 0 after the new message: a reader scrolled up is not pulled down to the bottom.
        Assert.Equal(0, scroll.Offset.Y);
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task Up_arrow_opens_the_inline_editor_on_my_last_message_and_delete_leaves_a_tombstone()
    {
        await using var server = await StandInServer.Start();
        var (app, general) = await Chat(server);
        var window = Shown(new ChannelView(app, general.Id));
        await Until(() => Words(window).Contains("Welcome to Acme! Say hi here."));
        // My last own message here is the seeded welcome.
        var mine = app.Chat.LastOwn(general.Id, null)!;

        // The editor is found as the only TextBox that holds the message's current text.
        ChatUi.RequestEdit(mine.Id);
        var editor = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Text == "Welcome to Acme! Say hi here.");
        editor.Text = "Welcome to Acme, @Bo Park!";
        Click(ButtonFor(window, "Save"));
        var ann = server.Client("u1");
        // The edit counts as saved once the mention is stored as "<@u2>" and EditedAt is set.
        await Until(async () => (await ann.Messages(general.Id)).Messages.Any(m => m.Body == "Welcome to Acme, <@u2>!" && m.EditedAt != null));
        await Until(() => Texts(window).Contains("(edited)") && Words(window).Contains("@Bo Park"));

        // The row is found by its new text, because the old text is gone.
        Pick(window, "@Bo Park", "Delete…");
        // The delete confirmation opens as a window owned by the test window.
        await Until(() => window.OwnedWindows.Count == 1);
        Click(ButtonFor(window.OwnedWindows[0], "Delete"));
        await Until(() => Texts(window).Contains("This message was deleted."));
        // The message is still listed, with DeletedAt set; that is what the view draws as the
        // tombstone.
        Assert.NotNull((await ann.Messages(general.Id)).Messages.Single(m => m.Id == mine.Id).DeletedAt);
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task Reactions_pins_and_saves_toggle_on_the_server_and_show_in_the_row()
    {
        await using var server = await StandInServer.Start();
        var (app, general) = await Chat(server);
        var window = Shown(new ChannelView(app, general.Id));
        await Until(() => app.Chat.Conversation(general.Id)!.Count > 0);
        var item = app.Chat.Conversation(general.Id)!.First(m => m.Model.AuthorId == "u2");
        var ann = server.Client("u1");

        // Reacting once adds the reaction, shown as "🎉 1"; the same call again removes it.
        app.Chat.React(item.Model, "🎉");
        await Until(() => Words(window).Contains("🎉 1"));
        app.Chat.React(item.Model, "🎉");
        await Until(() => item.Model.Reactions.Count == 0);

        app.Chat.SetPinned(item.Model, true);
        await Until(async () => (await ann.Pins(general.Id)).Any(p => p.Id == item.Id));
        app.Chat.ToggleSaved(item.Model);
        await Until(async () => (await ann.Saved("ws1")).Any(s => s.Id == item.Id));
        Assert.True(item.Model.Saved);
        Assert.True(item.Model.Pinned);
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task Mark_unread_keeps_the_open_channel_unread_and_shows_the_new_line()
    {
        await using var server = await StandInServer.Start();
        var (app, general) = await Chat(server);
        var window = Shown(new ChannelView(app, general.Id));
        // Waits until the open channel has been read (unread 0), so the later unread count comes
        // from Mark unread alone.
        await Until(() => app.Chat.Conversation(general.Id)!.Count > 0 && app.Chat.Reads[general.Id].UnreadCount == 0);
        var bos = app.Chat.Conversation(general.Id)!.First(m => m.Model.AuthorId == "u2");

        await Until(() => Shows(window, "the launch board is ready for review."));
        Pick(window, "the launch board is ready for review.", "Mark unread");
        await Until(() => app.Chat.KeepUnread.Contains(general.Id));
        // Bo's message becomes the first new one, which the "New" line is drawn above.
        Assert.True(bos.IsFirstNew);
        // MarkRead while the channel is kept unread leaves it unread, both in the model and on the
        // server.
        app.Chat.MarkRead(general.Id);
        Assert.True(app.Chat.Reads[general.Id].UnreadCount > 0);
        Assert.Contains("New", Texts(window));
        Assert.True((await server.Client("u1").ReadStates("ws1")).Single(r => r.ChannelId == general.Id).UnreadCount > 0);
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task Blocking_from_a_message_swaps_the_DM_composer_for_an_unblock_bar()
    {
        await using var server = await StandInServer.Start();
        var (app, _) = await Chat(server);
        // The seed has exactly one DM, with Bo.
        var dm = app.Chat.Channels.Single(c => c.IsDm);
        var window = Shown(new ChannelView(app, dm.Id));
        await Until(() => Shows(window, "Got a minute for a quick call?"));

        Pick(window, "Got a minute for a quick call?", "Block Bo Park");
        await Until(() => Texts(window).Contains("You blocked Bo Park."));
        Assert.Equal("u2", (await server.Client("u1").Blocks()).Single().User.Id);
        Click(ButtonFor(window, "Unblock"));
        // The composer comes back once the block is lifted.
        await Until(() => window.GetVisualDescendants().OfType<Composer>().Any());
        Assert.Empty(await server.Client("u1").Blocks());
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task A_reply_in_a_thread_lands_in_the_thread_and_counts_on_the_root()
    {
        await using var server = await StandInServer.Start();
        var (app, general) = await Chat(server);
        var window = Shown(new ChannelView(app, general.Id));
        await Until(() => app.Chat.Conversation(general.Id)!.Count > 0);
        var root = app.Chat.Conversation(general.Id)![0];

        // The label is built with the same Format.Relative call the view uses, so it matches
        // exactly; the seeded root has one reply.
        Click(ButtonFor(window, "1 reply · Last reply " + Format.Relative(root.Model.LastReplyAt!.Value)));
        Assert.Same(root, app.Chat.ThreadRoot);
        await Until(() => Words(window).Contains("Hi all :wave:"));
        app.Chat.Send("Glad to be here", general.Id, root.Id);
        // Two replies after this one, and the reply has settled (no longer pending).
        await Until(() => root.Model.ReplyCount == 2 && app.Chat.Thread(root.Id).Any(r => r.Model.Body == "Glad to be here" && !r.Model.IsPending));
        // [^1] is the newest reply as the server returns them.
        Assert.Equal("Glad to be here", (await server.Client("u2").Replies(root.Id))[^1].Body);
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task Forward_posts_the_message_in_another_conversation_remind_lists_it_for_later_and_create_task_files_it()
    {
        await using var server = await StandInServer.Start();
        var (app, general) = await Chat(server);
        var window = Shown(new ChannelView(app, general.Id));
        // Routes the app's dialog requests to owned windows of the test window, so the tests can
        // find them in OwnedWindows.
        app.ShowDialog += name => Evlevel.App.Pages.CreateDialog(name, app)!.ShowDialog(window);
        const string text = "the launch board is ready for review.";
        await Until(() => Shows(window, text));
        var m = app.Chat.Conversation(general.Id)!.First(x => x.Model.AuthorId == "u2").Model;
        var random = app.Chat.Channels.Single(c => c.Name == "random");
        var ann = server.Client("u1");

        Pick(window, text, "Forward…");
        var dialog = window.OwnedWindows.Single();
        // Chooses #random as the destination; the last TextBox holds the forwarding note.
        Click(ButtonFor(dialog, "#random"));
        dialog.GetVisualDescendants().OfType<TextBox>().Last().Text = "look, @Bo Park";
        Click(ButtonFor(dialog, "Forward"));
        // The dialog closed and the toast is shown.
        await Until(() => app.Toast == "Forwarded" && window.OwnedWindows.Count == 0);
        var forwarded = await Latest(ann, random.Id);
        Assert.Equal("look, <@u2>", forwarded.Body);
        // The forward records the original message's id in its meta.
        Assert.Equal(m.Id, forwarded.Meta!.Forwarded!.MessageId);

        Pick(window, text, "Remind me", "In 20 minutes");
        await Until(() => app.Toast == "I’ll remind you in 20 minutes.");
        Assert.Equal(m.Id, (await ann.Reminders("ws1")).Single().MessageId);

        Pick(window, text, "Create task…");
        dialog = window.OwnedWindows.Single();
        // Sets the first ComboBox to its first entry; the Create task button is awaited as enabled
        // only after that.
        dialog.GetVisualDescendants().OfType<ComboBox>().First().SelectedIndex = 0;
        await Until(() => ButtonFor(dialog, "Create task").IsEnabled);
        Click(ButtonFor(dialog, "Create task"));
        await Until(() => app.Toast == "Task created");
        // The new card lands in the first list of board b1, and its title ends with the message
        // text.
        Assert.Contains((await ann.Board("b1")).Lists[0].Cards, c => c.Title.EndsWith(text));
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task Search_shows_the_hits_and_a_hit_opens_its_conversation_on_the_message()
    {
        await using var server = await StandInServer.Start();
        var (app, general) = await Chat(server);
        // The 60 notes push the hit out of the latest page.
        for (var i = 1; i <= 60; i++) await server.Client("u2").SendMessage(general.Id, $"note {i}", $"cl_{i}");
        // Set before the view is built, so the view searches as soon as it opens.
        app.Chat.PendingSearch = "launch board";
        var window = Shown(new SearchView(app));
        await Until(() => Texts(window).Contains("1 result"));

        Click(window.GetVisualDescendants().OfType<Button>().Single(b => Texts(b).Contains("Bo Park")));
        var hit = (await server.Client("u1").Search("ws1", "launch board")).Single();
        // Clicking the hit selects its channel and asks for focus on that message.
        await Until(() => app.Selection is SidebarItem.ChannelItem c && c.Id == hit.ChannelId && app.Chat.FocusMessageId == hit.Id);
        // The conversation opens on the hit, above the latest page, and stays there.
        var scroll = Shown(new ChannelView(app, hit.ChannelId)).GetVisualDescendants().OfType<MessageList>().Single().GetVisualDescendants().OfType<ScrollViewer>().First();
        // FocusMessageId going back to null marks the jump as done; the pause lets the layout
        // settle.
        await Until(() => app.Chat.FocusMessageId == null); await Task.Delay(500);
        // More than 48 above the lowest offset: the view rests on the hit, not at the bottom.
        Assert.True(scroll.Offset.Y < scroll.Extent.Height - scroll.Viewport.Height - 48);
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task A_DM_opens_once_and_a_channel_is_created_joined_and_left()
    {
        await using var server = await StandInServer.Start();
        var (app, _) = await Chat(server);
        var dm = await app.Chat.StartDm(["u3"]);
        // Starting the same DM again returns the existing one, not a second one.
        Assert.Equal(dm, await app.Chat.StartDm(["u3"]));
        Assert.Contains(app.Chat.DirectMessages, d => d.Id == dm && d.Title == "Cy Diaz");

        var id = await app.Chat.CreateChannel("design-crit", "Fridays", false);
        Assert.Contains(app.Chat.PublicChannels, c => c.Id == id);
        var (bo, _) = await Chat(server, "u2");
        // Join returns true on success; the channel then appears in Bo's public list.
        Assert.True(await bo.Chat.Join(id!));
        Assert.Contains(bo.Chat.PublicChannels, c => c.Id == id);

        app.Selection = new SidebarItem.ChannelItem(id!);
        // The left channel is the selected one, so selection falls back to Home.
        await app.Chat.LeaveChannel(id!);
        Assert.DoesNotContain(app.Chat.PublicChannels, c => c.Id == id);
        Assert.IsType<SidebarItem.Home>(app.Selection);
        // Read as Bo, since u1 is no longer a member.
        Assert.DoesNotContain("u1", (await server.Client("u2").Channels("ws1")).Single(c => c.Id == id).MemberIds);
        bo.SignOut();
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task A_file_uploads_with_progress_and_is_sent_with_the_message()
    {
        await using var server = await StandInServer.Start();
        var (app, general) = await Chat(server);
        var path = Path.Combine(HeadlessApp.DebugDir, "notes.txt");
        await File.WriteAllTextAsync(path, "meeting notes");
        var queue = new UploadQueue();

        // With no workspace, the queue sets an error and adds nothing.
        queue.Add([path], null, app.Api);
        Assert.Equal("Files can’t be sent here.", queue.Error);
        Assert.Empty(queue.Items);

        queue.Add([path], "ws1", app.Api);
        // Busy is true right after Add, while the upload runs.
        Assert.True(queue.Busy);
        await Until(() => queue.Items.Single() is { State: UploadState.Done, Progress: 1 });
        // Ready is taken before Clear, then sent with an empty body.
        var ready = queue.Ready;
        queue.Clear();
        app.Chat.Send("", general.Id, null, ready);

        var bo = server.Client("u2");
        await Until(async () => (await Latest(bo, general.Id)).Attachments?.Count == 1);
        var file = (await Latest(bo, general.Id)).Attachments!.Single();
        // 13 is the byte length of "meeting notes" (7 + 1 + 5).
        Assert.Equal(("notes.txt", "text/plain", 13L), (file.Name, file.MimeType, file.Size));
        Assert.Equal("meeting notes", await new HttpClient().GetStringAsync(file.Url));
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task A_status_is_set_for_everyone_and_cleared()
    {
        await using var server = await StandInServer.Start();
        var (app, _) = await Chat(server);
        // "never" gives a status with no end time.
        await app.Chat.SetStatus("🌴", "On holiday", StatusExpiry.For("never", DateTimeOffset.Now));
        // The label joins the emoji and the text with a space.
        Assert.Equal("🌴 On holiday", app.Chat.MyStatus!.Label);
        var bo = server.Client("u2");
        Assert.Equal("On holiday", (await bo.Profiles("ws1")).Single(p => p.UserId == "u1").Status!.Text);

        // Clearing shows on the server too; Bo's view of the profile has no status.
        await app.Chat.ClearStatus();
        Assert.Null(app.Chat.MyStatus);
        Assert.Null((await bo.Profiles("ws1")).Single(p => p.UserId == "u1").Status);
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task Message_text_draws_blocks_and_names_mentions_groups_and_broadcasts()
    {
        await using var server = await StandInServer.Start();
        var (app, _) = await Chat(server);
        var group = app.Chat.Groups.Single();
        // One body covers a heading, a checked task, an ordered item, a quote, a fenced block with
        // a language, a table and triple backticks used inline.
        var body = $"## Plan\n- [x] <@u2> done\n3. <!group:{group.Id}> next\n> <!here> quoted\n```sql\nselect 1\n```\n| a | b |\n|---|---|\n| 1 | 2 |\n\nsee ```x = 1``` then";
        var texts = Words(Shown(MessageText.Build(app, body, 14)));
        foreach (var t in new[] { "Plan", "3.", "sql", "select 1", "a", "2", "see", "x = 1", "then" }) Assert.Contains(t, texts);
        // Exactly three runs start with '@', in order: the user's name, the group's handle and the
        // broadcast; the raw tokens are not shown.
        Assert.Equal(["@Bo Park", "@design", "@here"], texts.Where(r => r.StartsWith('@')).ToList());
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task The_composer_completes_a_mention_inserts_a_code_block_keeps_the_draft_and_previews_with_room()
    {
        await using var server = await StandInServer.Start();
        var (app, general) = await Chat(server);
        var composer = new Composer(app, general, null, new UploadQueue(), "Message", false);
        Shown(composer);
        composer.Input.Text = "hi @bo";
        // The caret at 6 sits right after "@bo", which opens the mention list.
        composer.Input.CaretIndex = 6;
        Dispatcher.UIThread.RunJobs();
        // With the mention list open, Submit takes the suggestion instead of sending; it inserts
        // the full name and a trailing space.
        composer.Submit();
        Assert.Equal("hi @Bo Park ", composer.Input.Text);

        var code = (MenuFlyout)ButtonFor(composer, "Code block — pick a language").Flyout!;
        code.ShowAt(composer);
        code.Items.OfType<MenuItem>().Single(m => m.Header as string == "C#").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // The block goes on a new line, fenced with "csharp".
        Assert.Equal("hi @Bo Park \n```csharp\n\n```", composer.Input.Text);
        // The chosen language is kept in settings for the next block.
        Assert.Equal("csharp", app.Settings.Get("codeLang"));
        Dispatcher.UIThread.RunJobs();
        // A fresh composer for the same channel opens with the same text, so the draft survived.
        Assert.Equal(composer.Input.Text, new Composer(app, general, null, new UploadQueue(), "Message", false).Input.Text);

        // A divider goes in after selected text, which stays.
        composer.Input.Text = "keep me";
        composer.Input.SelectAll();
        var format = (MenuFlyout)ButtonFor(composer, "Formatting").Flyout!;
        format.ShowAt(composer);
        format.Items.OfType<MenuItem>().Single(m => m.Header as string == "Divider   ---").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        format.Hide();
        // The selected text stays, and the divider follows it on its own line.
        Assert.Equal("keep me\n---\n", composer.Input.Text);

        composer.Input.Text = "Preview **this**";
        composer.TogglePreview();
        // The preview renders the bold run, and the block is given at least the height it asked
        // for, so nothing is clipped.
        await Until(() => composer.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.Inlines?.OfType<Run>().Any(r => r.Text == "this") == true && t.Bounds.Height > 0 && t.Bounds.Height >= t.DesiredSize.Height));
        app.SignOut();
    }

    [Fact]
    public void Downloads_never_overwrite_and_stay_in_the_folder()
    {
        // Both a.pdf and a (1).pdf are already taken in /d.
        var taken = new HashSet<string> { Path.Combine("/d", "a.pdf"), Path.Combine("/d", "a (1).pdf") };
        // The first free numbered name is a (2).pdf.
        Assert.Equal(Path.Combine("/d", "a (2).pdf"), DownloadPath.Unique("/d", "a.pdf", taken.Contains));
        // Directory parts of the name are dropped, so the file lands in /d as passwd.
        Assert.Equal(Path.Combine("/d", "passwd"), DownloadPath.Unique("/d", "../../etc/passwd", taken.Contains));
    }
}
