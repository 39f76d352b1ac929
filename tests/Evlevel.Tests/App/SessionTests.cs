using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Evlevel.App.Chat;
using Evlevel.App.ViewModels;
using Evlevel.Core;
using static Evlevel.Tests.HeadlessApp;

namespace Evlevel.Tests;

/// The session as AppViewModel runs it against the stand-in: browser sign-in, a stored session and
/// its end, workspaces, and the realtime link into chat.
[Collection("App")]
public class SessionTests
{
    [AvaloniaFact]
    public async Task Browser_sign_in_runs_from_the_stand_in_form_back_through_the_link()
    {
        await using var server = await StandInServer.Start();
        var app = NewApp(server);
        await app.Start();
        Assert.Equal(Phase.SignedOut, app.Phase);

        app.BeginSignIn();
        Assert.Equal(Phase.WaitingForBrowser, app.Phase);
        // The browser's part: the page opened at the written address, its form posted with an email.
        var url = new Uri(File.ReadAllText(Path.Combine(DebugDir, "signin-url.txt")));
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        Assert.Contains("<form", await browser.GetStringAsync(url));
        var form = url.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2))
            .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        form["email"] = "ann@example.com";
        var answer = await browser.PostAsync(url, new FormUrlEncodedContent(form));
        Assert.Equal(HttpStatusCode.Found, answer.StatusCode);
        var link = answer.Headers.Location!;

        app.HandleUrl(link);
        await Until(() => app.Phase == Phase.SignedIn && app.Workspace != null);
        Assert.Equal("Ann Lee", app.Me!.DisplayName);
        Assert.Equal("Acme", app.Workspace!.Name);
        Assert.NotNull(app.Settings.Get("auth.token"));

        // The attempt is used up: the same link again is refused, and the session stays.
        app.HandleUrl(link);
        Assert.Equal("That sign-in link is out of date. Please try again.", app.Error);
        Assert.Equal(Phase.SignedIn, app.Phase);
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task A_stored_session_restores_with_the_socket_and_a_401_later_signs_out()
    {
        await using var server = await StandInServer.Start();
        var app = await SignedIn(server);
        Assert.Equal(Phase.SignedIn, app.Phase);
        Assert.Equal("Ann Lee", app.Me!.DisplayName);
        Assert.Contains(app.Boards, b => b.Title == "Product");
        Assert.True(app.CanInvite);
        await Until(() => app.SocketOnline);
        // The shell given another model lays out its parts again around it.
        var shell = new Evlevel.App.Views.ShellView { DataContext = app };
        var frame = Shown(shell);
        shell.DataContext = new AppViewModel(server.Config);
        Assert.Contains("Evlevel", Texts(shell));
        frame.Close();
        // Inviting a member already in fails for that address alone, and Retry brings back the form with it.
        var invite = ChatDialogs.Invite(app); invite.Show();
        var emails = invite.GetVisualDescendants().OfType<TextBox>().Single(); emails.Text = "dana@newco.example, bo@example.com";
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Click(ButtonFor(invite, "Invite 2 people"));
        await Until(() => invite.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == "Retry 1 failed"));
        Click(ButtonFor(invite, "Retry 1 failed"));
        Assert.Equal("bo@example.com", emails.Text);
        Assert.True(ButtonFor(invite, "Send invite").IsEnabled);
        invite.Close();

        // The server forgets every token: the next request answers 401.
        lock (server.Store.Gate) server.Store.Tokens.Clear();
        await app.LoadWorkspace();
        await Until(() => app.Phase == Phase.SignedOut);
        Assert.Equal("Your session has ended. Please sign in again.", app.Error);
        Assert.Null(app.Settings.Get("auth.token"));
        Assert.Null(app.Realtime);
        Assert.Empty(app.Boards);
    }

    [AvaloniaFact]
    public async Task Start_signs_out_on_a_dead_token_and_keeps_a_cached_profile_when_offline()
    {
        await using var server = await StandInServer.Start();
        var app = NewApp(server);
        app.Settings.Set("auth.token", "forgotten");
        await app.Start();
        Assert.Equal(Phase.SignedOut, app.Phase);
        Assert.Equal("Your session has ended. Please sign in again.", app.Error);
        Assert.Null(app.Settings.Get("auth.token"));

        // Nothing listens on port 9: with the profile from the last run the app carries on offline.
        var offline = new Uri("http://127.0.0.1:9/");
        var cut = new AppViewModel(new EvlevelConfig(new Uri(offline, "api/"), new Uri(offline, "web/"), new Uri(offline, "chat/")));
        cut.Settings.Set("auth.token", "t");
        cut.Settings.Set("auth.user", Json.Write(new User { Id = "u1", DisplayName = "Ann Lee", Email = "ann@example.com" }));
        await cut.Start();
        Assert.Equal(Phase.SignedIn, cut.Phase);
        Assert.Equal("Ann Lee", cut.Me!.DisplayName);
        Assert.NotNull(cut.Error);
        cut.SignOut();

        // Without one it stays signed out, keeping the token for a retry.
        var bare = new AppViewModel(cut.Config);
        bare.Settings.Set("auth.token", "t");
        await bare.Start();
        Assert.Equal(Phase.SignedOut, bare.Phase);
        Assert.Equal("Can’t reach Evlevel. Check your connection.", bare.Error);
        Assert.Equal("t", bare.Settings.Get("auth.token"));
    }

    [AvaloniaFact]
    public async Task Switching_workspace_reloads_it_and_the_next_start_returns_to_it()
    {
        await using var server = await StandInServer.Start();
        lock (server.Store.Gate)
        {
            server.Store.Workspaces["ws2"] = new Workspace { Id = "ws2", Name = "Beta", Plan = "FREE" };
            server.Store.AddMember("ws2", "u1", "MEMBER");
        }
        var app = await SignedIn(server);
        Assert.Equal("ws1", app.WorkspaceId);
        app.Selection = new SidebarItem.BoardItem(app.Boards[0].Id);
        app.OpenCardId = "c1";

        await app.SwitchWorkspace(app.Workspaces.Single(w => w.Id == "ws2"));
        Assert.Equal("Beta", app.Workspace!.Name);
        Assert.Equal(new SidebarItem.Home(), app.Selection);
        Assert.Null(app.OpenCardId);
        Assert.Empty(app.Boards);
        Assert.False(app.CanInvite);

        var again = new AppViewModel(server.Config);
        await again.Start();
        Assert.Equal("ws2", again.WorkspaceId);
        again.SignOut();
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task A_message_sent_by_someone_else_reaches_the_chat_model_over_the_socket()
    {
        await using var server = await StandInServer.Start();
        var app = await SignedIn(server);
        // The presence list answers the join, so the workspace room is joined once it is in.
        await Until(() => app.SocketOnline && app.Chat.Presence.Count > 0);
        var general = app.Chat.Channels.Single(c => c.Name == "general");
        await app.Chat.LoadLatest(general.Id);
        var unread = app.Chat.UnreadTotal;

        await server.Client("u2").SendMessage(general.Id, "Stand-up moved to 10:30", "client-1");
        await Until(() => app.Chat.Conversation(general.Id)!.Any(m => m.Model.Body == "Stand-up moved to 10:30"));
        Assert.Equal(unread + 1, app.Chat.UnreadTotal);
        app.SignOut();
    }
}
