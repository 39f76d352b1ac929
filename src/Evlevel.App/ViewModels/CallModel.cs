using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Evlevel.App.Calls;
using Evlevel.App.Platform;
using Evlevel.Core;

namespace Evlevel.App.ViewModels;

public sealed partial class CallModel : ObservableObject
{
    public enum CallPhase { Idle, Connecting, Live }

    /// A call without an answer yet, to be rung.
    public sealed record IncomingCall(CallInfo Call, string FromUserId);

    private readonly ApiClient api;
    private readonly AppViewModel app;

    [ObservableProperty] private CallPhase phase = CallPhase.Idle;
    [ObservableProperty] private CallInfo? call;
    [ObservableProperty] private IncomingCall? incoming;

    [ObservableProperty] private bool micOn, cameraOn;
    [ObservableProperty] private string? sharing;
    [ObservableProperty] private int remoteCount;
    [ObservableProperty] private string? notice;

    /// The window holding the call page. Closing it hangs the call up.
    private CallWindow? window;
    private RingWindow? ringWindow;
    private CancellationTokenSource? ringTimeout;
    /// A call is being started: further clicks do nothing until it is joined or has failed.
    private bool busy;
    /// The page has been asked to hang up and has not left yet.
    private bool leaving;

    public CallModel(ApiClient api, AppViewModel app)
    {
        this.api = api;
        this.app = app;
    }

    public bool InCall => Phase != CallPhase.Idle;

    partial void OnPhaseChanged(CallPhase value) => OnPropertyChanged(nameof(InCall));

    // ---- starting and joining ----

    /// Start a call from a channel. Becomes the caller's call once someone answers.
    public async void Start(string channelId, bool video)
    {
        if (InCall)
        {
            // Starting again in the channel of the current call just brings its window forward.
            if (Call?.ChannelId == channelId) ShowWindow();
            else app.ShowError("You’re already in a call. Leave it first.");
            return;
        }
        // CanCall may open the web app or a runtime prompt, so it runs before busy is set.
        if (!CanCall(channelId) || busy) return;

        busy = true;
        try
        {
            var call = await api.StartCall(channelId, video);
            await Join(call, video);
        }
        catch (Exception e) { app.ShowError("Couldn’t start the call: " + e.Message); }
        finally { busy = false; }
    }

    public async Task Join(CallInfo c, bool? video = null)
    {
        if (InCall)
        {
            if (Call?.Id == c.Id) ShowWindow();
            else app.ShowError("You’re already in a call. Leave it first.");
            return;
        }

        DismissRing();
        if (!CanCall(c.ChannelId)) return;

        Call = c;
        Phase = CallPhase.Connecting;
        var mic = DebugHooks.Dir == null;   // no microphone when driven off a fixture
        // The camera needs the mic to be allowed too. Without an explicit choice it follows the
        // call's own flag, and a null flag counts as voice only.
        var camera = mic && (video ?? c.Video == true);
        Notice = null;
        Sharing = null;
        RemoteCount = 0;

        var w = new CallWindow(this, Title);
        window = w;
        w.Show();

        try
        {
            var joined = await api.JoinCall(c.Id);
            // The user may have hung up while the token was being fetched.
            if (window != w) return;

            if (joined.Call is { } updated) Call = updated;

            // DM squares are drawn from the people on the call, names and all.
            var channel = app.Chat.Channel(c.ChannelId);
            // The list includes the local user, and Distinct stops ToDictionary from throwing when
            // the user is already a member.
            var ids = (channel?.MemberIds ?? []).Append(app.Chat.MeId).Distinct().ToList();
            // Only a DM with at most two members has a single partner. Group DMs fall back to the
            // title for the avatar.
            var dm = channel is { IsDm: true, MemberIds.Count: <= 2 } ? channel.Partner(app.Chat.MeId) : null;

            // Avatars with no URL are left out of the map, while every id gets a name.
            w.Send(new
            {
                type = "join",
                url = joined.Url,
                token = joined.Token,
                title = Title,
                isDm = IsDm,
                mic,
                camera,
                sound = app.SoundOn,
                avatarName = dm is { } partner ? app.Chat.Name(partner) : Title,
                notifyMissed = dm != null && dm != app.Chat.MeId && app.Chat.PresenceOf(dm) == "offline",
                localName = app.Me?.DisplayName ?? "You",
                names = ids.ToDictionary(id => id, app.Chat.Name),
                avatars = ids.Select(id => (id, avatar: app.Chat.AvatarUrl(id)!)).Where(x => !string.IsNullOrEmpty(x.avatar)).ToDictionary(x => x.id, x => x.avatar)
            });
        }
        catch (Exception e)
        {
            // Another call or a hang-up already owns the state; tearing down here would close that
            // newer window.
            if (window != w) return;
            await Teardown(tellServer: true);
            app.ShowError("Couldn’t join the call: " + e.Message);
        }
    }

    private bool CanCall(string channelId)
    {
        if (!CallWindow.Supported)
        {
            // No call window here: the call is handed over to the web app.
            app.OpenChatWeb($"/w/{app.Chat.WorkspaceId}/c/{channelId}");
            return false;
        }
        if (CallWindow.RuntimeVersion() == null)
        {
            CallWindow.ShowRuntimeMissing();
            return false;
        }
        return true;
    }

    // ---- in the call ----

    public void Leave()
    {
        if (!InCall) return;
        // Let the page hang up so the other side sees a goodbye rather than a dropped socket, but
        // without trapping the user if the page is not there to do it.
        if (window is { PageReady: true } w && !leaving)
        {
            // A second Leave while this flag is set takes the other branch and tears down at once,
            // so a page that never answers cannot trap the user.
            leaving = true;
            w.Send(new { type = "leave" });
            _ = LeaveSoon(Call?.Id);
        }
        else
        {
            _ = Teardown(tellServer: true);
        }
    }

    private async Task LeaveSoon(string? id)
    {
        await Task.Delay(TimeSpan.FromSeconds(2));
        // Runs only if no "left" came first: Teardown clears leaving, and a new call has a
        // different id.
        if (leaving && Call?.Id == id) await Teardown(tellServer: true);
    }

    private async Task Teardown(bool tellServer)
    {
        var id = Call?.Id;
        // The window is taken and the field cleared before CloseNow, so the WindowClosed it may
        // raise sees a different window and does not tear down a second time.
        var w = window;
        window = null;
        leaving = false;
        // Phase goes to Idle before any await, so InCall is false at once and a new Start or Join
        // is not refused while the server is told.
        Phase = CallPhase.Idle;
        Call = null;
        Sharing = null;
        MicOn = CameraOn = false;
        RemoteCount = 0;
        Notice = null;
        w?.CloseNow();

        if (tellServer && id != null)
        {
            try { await api.LeftCall(id); }
            catch { /* already gone */ }
        }
    }

    public void ShowWindow() => window?.Bring();

    public void WindowClosed(CallWindow w)
    {
        if (window != w) return;          // a newer window already took over
        window = null;
        _ = Teardown(tellServer: true);   // the user closed it: hang up
    }

    // ---- whatever the page tells us ----

    public void FromPage(CallPageEvent e)
    {
        // After teardown the window is null, so late events from the closed page change nothing.
        if (window == null) return;       // a call page that already died says nothing for it
        switch (e.Type)
        {
            case "connected":
                Phase = CallPhase.Live;
                break;
            case "state":
                MicOn = e.Mic; CameraOn = e.Camera; Sharing = e.Sharing; RemoteCount = e.Remote;
                break;
            case "left":
                _ = Teardown(tellServer: true);
                break;
            case "disconnected":
                _ = Teardown(tellServer: true);
                if (e.Message != null) app.ShowError(e.Message);
                break;
            case "noanswer":
                // The name is read before Teardown, because Title depends on Call, which Teardown
                // clears.
                var name = e.Message ?? Title;
                _ = Teardown(tellServer: true);
                app.ShowToast($"No answer from {name}. They’ll see a missed call.", null);
                break;
            case "failed":
                _ = Teardown(tellServer: true);
                app.ShowError("Couldn’t join the call: " + (e.Message ?? "unknown error"));
                break;
        }
    }

    /// The page could not load at all (the WebView2 runtime is missing, say).
    public void PageFailed(string? message, bool runtimeMissing)
    {
        if (window == null) return;
        _ = Teardown(tellServer: true);
        if (runtimeMissing) CallWindow.ShowRuntimeMissing();
        else app.ShowError(message!);
    }

    public void ToggleMic() => window?.Send(new { type = "mic" });
    public void ToggleCamera() => window?.Send(new { type = "camera" });
    public void ToggleShare() => window?.Send(new { type = "share" });

    // ---- ringing ----

    /// Ring for a call somebody else started.
    public void Ring(CallInfo c, string? fromUserId)
    {
        // A ring for the call already ringing, during a call, or with do-not-disturb on is dropped
        // without replacing the current ring.
        if (InCall || Incoming?.Call.Id == c.Id || app.Chat.DndOn) return;

        DismissRing();
        var item = Incoming = new IncomingCall(c, fromUserId!);
        ringWindow = new RingWindow(app, item);
        ringWindow.Show();
        if (app.SoundOn) RingSound.Start();

        // Stop ringing on our own if nobody answers in time.
        var src = ringTimeout = new CancellationTokenSource();
        _ = StopRingingLater(c.Id, src.Token);
    }

    private async Task StopRingingLater(string id, CancellationToken stop)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(45), stop); }
        catch (OperationCanceledException) { return; }
        // The id check keeps a timer that outlived its ring from dismissing a newer one.
        if (Incoming?.Call.Id == id) DismissRing();
    }

    public void Accept()
    {
        // Join dismisses the ring itself before it opens the call window.
        if (Incoming?.Call is { } c) _ = Join(c);
    }

    public async void Decline()
    {
        if (Incoming?.Call is not { } c) return;
        DismissRing();
        try { await api.DeclineCall(c.Id); }
        catch { /* already gone */ }
    }

    public void DismissRing()
    {
        ringTimeout?.Cancel();
        ringTimeout = null;
        // The sound is stopped only while something is ringing.
        if (Incoming != null) RingSound.Stop();
        Incoming = null;
        // The field is cleared before Close, so a DismissRing reached again while the window
        // closes finds nothing left to close.
        var w = ringWindow;
        ringWindow = null;
        w?.Close();
    }

    /// The call changes while someone is on it, or when it ends.
    public void Updated(CallInfo c)
    {
        if (Incoming?.Call.Id == c.Id && CallLogic.StopsRinging(c, app.Chat.MeId)) DismissRing();
        // An ended call is not stored. Teardown comes through the page's own events instead.
        if (Call?.Id == c.Id && c.EndedAt == null) Call = c;
    }

    public void Declined(string callId, string userId)
    {
        if (Call?.Id != callId) return;
        Notice = $"{app.Chat.Name(userId)} declined.";
        window?.Send(new { type = "notice", text = Notice });

        // On a one-to-one call somebody saying no means you are on your own.
        if (IsDm && RemoteCount == 0) _ = EndIfStillAlone(callId);
    }

    private async Task EndIfStillAlone(string callId)
    {
        await Task.Delay(TimeSpan.FromSeconds(2));
        // Both are checked again because the call may have changed or someone may have joined
        // during the wait.
        if (Call?.Id == callId && RemoteCount == 0) Leave();
    }

    // ---- what the window shows ----

    public bool IsDm => app.Chat.Channel(Call?.ChannelId ?? "")?.IsDm == true;

    public string Title
    {
        get
        {
            var c = app.Chat.Channel(Call?.ChannelId ?? "");
            // With no call, or a channel not known locally, the window is simply titled "Call".
            if (c == null) return "Call";
            return c.IsDm ? app.Chat.Title(c) : $"#{c.Name}";
        }
    }

    /// A one-line summary of the call state, for the debug hook.
    public string Describe() =>
        $"call={Phase} callId={Call?.Id ?? "-"} mic={MicOn} camera={CameraOn} sharing={Sharing ?? "-"} " +
        $"remote={RemoteCount} incoming={Incoming?.Call.Id ?? "-"} notice={Notice ?? "-"}";

    /// Drives the same paths a click does, from a debug command.
    public void Debug(string what)
    {
        switch (what)
        {
            case "voice" or "video" when app.Selection is SidebarItem.ChannelItem ch: Start(ch.Id, what == "video"); break;
            case "leave": Leave(); break;
            case "accept": Accept(); break;
            case "decline": Decline(); break;
            case "mic": ToggleMic(); break;
            case "camera": ToggleCamera(); break;
            case "share": ToggleShare(); break;
        }
    }

    public void Reset()
    {
        DismissRing();
        // Any ring is dismissed first, and a live or connecting call is hung up with the server
        // told.
        if (InCall) _ = Teardown(tellServer: true);
    }
}
