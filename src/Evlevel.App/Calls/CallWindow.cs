using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Styling;
using Evlevel.App.Chat;
using Evlevel.App.ViewModels;
using Evlevel.Core;
using Evlevel.App.Ui;

namespace Evlevel.App.Calls;

/// <summary>
/// The call window: a Evlevel-branded shell around a WebView2 that hosts the call page
/// and relays its messages to the call model.
/// </summary>
public sealed class CallWindow : Window
{
    /// <summary>
    /// Callers should check this before creating a window, since the host depends on WebView2.
    /// </summary>
    public static bool Supported => OperatingSystem.IsWindows();     // WebView2 is Windows-only here

    private readonly WebView2Host web = new();
    private bool closing;

    public CallWindow(CallModel calls, string title)
    {
        Title = title;
        Width = 960; Height = 620; MinWidth = 560; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        RequestedThemeVariant = ThemeVariant.Dark;
        Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#0B0F17"));
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Evlevel/Assets/evlevel.ico")));

        web.MessageReceived += json =>
        {
            // Messages that CallPageEvent.Parse rejects (null result) are dropped silently rather
            // than passed to the call model.
            if (CallPageEvent.Parse(json) is { } e) calls.FromPage(e);
        };
        web.Failed += (message, runtimeMissing) => calls.PageFailed(message, runtimeMissing);

        Content = web;
        Activated += (_, _) => web.FocusPage();         // give focus back to the page when the window is activated
        PositionChanged += (_, _) => web.ParentMoved(); // tell the embedded page the window moved
        Closing += (_, e) =>
        {
            // The closing flag is set only by CloseNow, so a user close is cancelled and turned
            // into a leave request; other close reasons (app shutdown, owner closing) pass through
            // unhindered.
            if (closing || e.CloseReason != WindowCloseReason.WindowClosing) return;
            e.Cancel = true;
            calls.Leave();
        };
        Closed += (_, _) => calls.WindowClosed(this);
    }

    public bool PageReady => web.PageReady;

    public void Send(object message) => web.Post(Json.Write(message));

    /// <summary>Actually close — the only path that skips the hang-up prompt.</summary>
    public void CloseNow()
    {
        // Set before Close() so the Closing handler lets this close through instead of cancelling
        // it and calling Leave again.
        closing = true;
        // Shut the embedded page down before the window itself closes.
        web.Close();
        Close();
    }

    public void Bring()         // restore from minimized and bring to the front
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>The Evergreen WebView2 Runtime version, or null when it isn't installed.</summary>
    public static string? RuntimeVersion() => WebView2Host.RuntimeVersion();

    /// <summary>The actionable dialog for a missing runtime: a one-time install that unlocks every call.</summary>
    public static void ShowRuntimeMissing()
    {
        // Declared before the buttons so their click handlers can close the dialog; it is assigned
        // below before the dialog is shown, so the null-forgiving uses are only reached once w is
        // set.
        Window? w = null;
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(UiKit.Text("Install WebView2 to make calls", "h2"));
        body.Children.Add(UiKit.Wrap("Evlevel calls run in Microsoft Edge WebView2, which isn’t installed on this PC. " +
            "Install the free Evergreen Runtime from Microsoft, then try the call again.", "body"));
        body.Children.Add(ChatUi.With(ChatUi.Row(8,
            UiKit.Button("Get WebView2 Runtime", () => { AppViewModel.OpenUrl(new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703")); w!.Close(); }, "brand"),
            UiKit.Button("Not now", () => w!.Close(), "quiet")), r => r.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right));
        w = UiKit.Dialog("Calls need WebView2", body, 460);
        ChatUi.ShowDialog(w, null);
    }
}
