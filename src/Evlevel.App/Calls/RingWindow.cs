using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Evlevel.App.Chat;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;

namespace Evlevel.App.Calls;

/// <summary>
/// The small always-on-top window of an incoming call: who calls and where, with Decline and Accept.
/// Closing it dismisses the ring.
/// </summary>
public sealed class RingWindow : Window
{
    public RingWindow(AppViewModel app, CallModel.IncomingCall call)
    {
        var video = call.Call.Video == true;
        var who = app.Chat.Name(call.FromUserId);
        Title = $"{who} is calling you";
        Width = 340;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Topmost = true;
        // The ring must not take the keyboard from whatever the user is typing in.
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Evlevel/Assets/evlevel.ico")));

        var where = app.Chat.Channel(call.Call.ChannelId) is { IsDm: false } ch ? $" in #{ch.Name}" : "";
        var text = ChatUi.Column(2,
            ChatUi.With(UiKit.Text($"{who} is calling you"), t => t.FontWeight = FontWeight.SemiBold),
            UiKit.Text($"{(video ? "Video" : "Voice")} call{where}", "small"));
        text.VerticalAlignment = VerticalAlignment.Center;

        var accept = UiKit.Button("", app.Calls.Accept, "brand");
        accept.Content = ChatUi.Row(6, new Controls.Icon { Kind = video ? "video" : "phone", Size = 14, Foreground = Brushes.White },
            ChatUi.With(UiKit.Text("Accept"), t => t.Foreground = Brushes.White));
        var buttons = ChatUi.Row(8,
            ChatUi.With(UiKit.Button("Decline", app.Calls.Decline, "quiet"), b => b.Res(TemplatedControl.ForegroundProperty, "Err")),
            accept);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;

        Content = new Border
        {
            Padding = new Thickness(16),
            Child = ChatUi.Column(14, ChatUi.Row(12, ChatUi.Avatar(app, call.FromUserId, 40, false), text), buttons)
        };

        // Closed by the user: the ring stops. When the model closed it, this ring is no longer
        // the incoming one and nothing happens.
        Closed += (_, _) => { if (app.Calls.Incoming == call) app.Calls.DismissRing(); };
    }
}
