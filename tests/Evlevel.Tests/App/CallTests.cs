using System.Collections.Concurrent;
using Avalonia.Headless.XUnit;
using Evlevel.App.Calls;
using Evlevel.App.Services;
using Evlevel.App.ViewModels;
using static Evlevel.Tests.HeadlessApp;

namespace Evlevel.Tests;

/// Calls as the app runs them here, off Windows: the ring of a call someone else starts, its end,
/// and the hand-over of your own calls to the chat web app.
[Collection("App")]
public class CallTests
{
    [AvaloniaFact]
    public async Task A_ring_shows_who_calls_and_Decline_reaches_the_caller()
    {
        await using var server = await StandInServer.Start();
        var app = await SignedIn(server);
        await Until(() => app.SocketOnline && app.Chat.Channels.Count > 0);
        // The caller's own socket, to see what the server tells them.
        var heard = new ConcurrentQueue<(string name, string data)>();
        using var bo = new RealtimeClient(server.Config.SocketUrl, () => server.Store.IssueToken("u2"));
        bo.EventReceived += (name, data) => heard.Enqueue((name, data.GetRawText()));
        bo.Start();
        await Until(() => bo.Online);

        var call = await server.Client("u2").StartCall("ch5", video: true);
        await Until(() => app.Calls.Incoming?.Call.Id == call.Id);
        Assert.Equal("u2", app.Calls.Incoming!.FromUserId);

        var ring = new RingWindow(app, app.Calls.Incoming);
        ring.Show();
        Assert.Contains("Bo Park is calling you", Texts(ring));
        Assert.Contains("Video call in #random", Texts(ring));
        Click(ButtonFor(ring, "Decline"));

        Assert.Null(app.Calls.Incoming);
        await Until(() => heard.Any(e => e.name == "chat:call.declined" && e.data.Contains($"\"callId\":\"{call.Id}\"") && e.data.Contains("\"userId\":\"u1\"")));
        // Everyone rung said no, so the call is over.
        lock (server.Store.Gate) Assert.Equal("declined", server.Store.Calls[call.Id].Outcome);
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task A_call_that_ends_while_ringing_stops_the_ring_and_its_card_turns_missed()
    {
        await using var server = await StandInServer.Start();
        var app = await SignedIn(server);
        await Until(() => app.SocketOnline && app.Chat.Channels.Count > 0);
        await app.Chat.LoadLatest("ch5");

        var bo = server.Client("u2");
        var call = await bo.StartCall("ch5", video: false);
        await Until(() => app.Calls.Incoming != null && app.Chat.LiveCall("ch5")?.Id == call.Id);
        var card = app.Chat.Conversation("ch5")!.Last(m => m.Model.Meta?.Call?.Id == call.Id);

        // The caller hangs up before anyone answered.
        await bo.LeftCall(call.Id);
        await Until(() => app.Calls.Incoming == null);
        await Until(() => card.Model.Meta!.Call!.Outcome == "missed");
        Assert.NotNull(card.Model.Meta!.Call!.EndedAt);
        Assert.Null(app.Chat.LiveCall("ch5"));
        app.SignOut();
    }

    [AvaloniaFact]
    public async Task Starting_a_call_off_Windows_opens_the_channel_in_the_chat_web_app()
    {
        await using var server = await StandInServer.Start();
        var app = await SignedIn(server);
        await Until(() => app.Chat.Channels.Count > 0);
        var log = Path.Combine(DebugDir, "log.txt");

        app.Selection = new SidebarItem.ChannelItem("ch6");
        app.Calls.Debug("video");

        Assert.Contains($"open {server.Base}chat/w/ws1/c/ch6", File.ReadAllText(log));
        Assert.Equal(CallModel.CallPhase.Idle, app.Calls.Phase);
        // Nothing was started on the server: the web app does that.
        lock (server.Store.Gate) Assert.DoesNotContain(server.Store.Calls.Values, c => c.ChannelId == "ch6");
        app.SignOut();
    }
}
