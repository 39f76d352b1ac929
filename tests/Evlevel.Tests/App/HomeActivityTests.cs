using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Evlevel.App.Boards;
using Evlevel.App.Views;
using static Evlevel.Tests.HeadlessApp;

namespace Evlevel.Tests;

/// Home (my work) and Activity as the user works them, on the app model and the stand-in.
[Collection("App")]
public class HomeActivityTests
{
    [AvaloniaFact]
    public async Task Home_lists_my_cards_by_due_date_opens_one_and_completes_one_with_undo()
    {
        await using var server = await StandInServer.Start();
        var app = await SignedIn(server);
        var window = Shown(new HomePage(app));
        // The page fills after its load returns, so the test waits for a known card title before
        // reading the texts.
        await Until(() => Texts(window).Contains("Fix the sign-in redirect"));
        var texts = Texts(window);
        // Texts come in visual order, so a section heading with a smaller index than a card shows
        // that the card sits under that heading; a card outside this user's work must not appear
        // at all.
        Assert.True(texts.IndexOf("Overdue") < texts.IndexOf("Fix the sign-in redirect"));
        Assert.True(texts.IndexOf("No due date") < texts.IndexOf("Attach files to cards"));
        Assert.DoesNotContain("Write the release notes", texts);

        var ann = server.Client("u1");
        // The overdue card is read from the server's answer for ws1, and Single also asserts that
        // the seed has exactly one.
        var overdue = (await ann.MyWork("ws1")).Overdue.Single();
        var title = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == overdue.Title);
        // TranslatePoint maps a point inside the title into window coordinates, so the press and
        // release below are a real pointer click on the row.
        var at = title.TranslatePoint(new Point(4, 4), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Assert.Equal(overdue.Id, app.OpenCardId);
        app.OpenCardId = null;

        // The completion button is found by its automation name, which carries the card title.
        Click(ButtonFor(window, "Mark complete: " + overdue.Title));
        // The toast text uses typographic quotes and must match exactly.
        await Until(() => app.Toast == $"Completed “{overdue.Title}”");
        Assert.NotNull((await ann.Card(overdue.Id)).CompletedAt);
        // UndoToast clears the toast at once, while the server's reverting of the completion is
        // awaited separately below.
        app.UndoToast();
        Assert.Null(app.Toast);
        await Until(async () => (await ann.Card(overdue.Id)).CompletedAt is null);
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task Activity_takes_a_notification_live_then_opens_marks_all_read_and_deletes()
    {
        await using var server = await StandInServer.Start();
        var app = await SignedIn(server);
        // The notification comes over the socket, so the link must be online before Bo acts.
        await Until(() => app.SocketOnline);
        var window = Shown(new ActivityView { DataContext = app });
        Assert.Equal(1, app.UnreadNotifications);

        // Bo assigns Ann a card: the notification arrives over the socket, on top.
        var bo = server.Client("u2");
        var card = (await bo.MyWork("ws1")).All.First(c => c.Title == "Write the release notes");
        await bo.Assign(card.Id, "u1");
        // A second entry means the pushed notification was added, and index 0 shows it goes on
        // top.
        await Until(() => app.Notifications.Count == 2);
        var fresh = app.Notifications[0];
        Assert.Equal(card.Id, fresh.EntityId);
        Assert.Equal(2, app.UnreadNotifications);

        // Opening it opens the card and marks it read, here and on the server.
        await Until(() => Texts(window).Contains(fresh.Message));
        Click(ButtonFor(window, fresh.Message));
        await Until(() => app.OpenCardId == card.Id);
        Assert.Equal(1, app.UnreadNotifications);
        var ann = server.Client("u1");
        Assert.True((await ann.Notifications()).Single(n => n.Id == fresh.Id).IsRead);

        Click(ButtonFor(window, "Mark all as read"));
        // Checked at once, without Until: the count drops locally, and the server catches up
        // later.
        Assert.Equal(0, app.UnreadNotifications);
        await Until(async () => (await ann.Notifications()).All(n => n.IsRead));

        // Delete on the card's row removes it from the list and the server, and opens nothing.
        app.OpenCardId = null;
        // The Delete button is looked up inside this notification's row, so another row's Delete
        // cannot be clicked; a null OpenCardId afterwards shows the row itself did not open.
        var row = window.GetVisualDescendants().OfType<Button>().First(b => Texts(b).Contains(fresh.Message));
        Click(ButtonFor(row, "Delete"));
        await Until(() => app.Notifications.Count == 1);
        Assert.DoesNotContain(await ann.Notifications(), n => n.Id == fresh.Id);
        Assert.Null(app.OpenCardId);
        app.SignOut();
    }
}
