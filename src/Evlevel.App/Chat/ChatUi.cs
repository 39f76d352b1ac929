using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Evlevel.App.Controls;
using Evlevel.App.Dialogs;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Chat;

/// <summary>
/// Layout helpers of the chat views. SearchSavedView imports this and UiKit statically, so no
/// member here shares a name with one of UiKit's.
/// </summary>
public static class ChatUi
{
    private static readonly Dictionary<string, Message> handed = [];
    private static int handles;

    public static T With<T>(T x, Action<T> f) { f(x); return x; }

    public static StackPanel Row(double spacing, params Control[] children) => Stack(Orientation.Horizontal, spacing, children);

    public static StackPanel Column(double spacing, params Control[] children) => Stack(Orientation.Vertical, spacing, children);

    private static StackPanel Stack(Orientation o, double spacing, Control[] children)
    {
        var s = new StackPanel { Orientation = o, Spacing = spacing };
        s.Children.AddRange(children);
        return s;
    }

    /// <summary>Child i goes to column i; a null leaves its column empty.</summary>
    public static Grid Columns(string columnDefinitions, params Control?[] children) => Boards.BoardUi.Cols(columnDefinitions, 8, children);

    public static MenuItem Item(string header, Action run, string? icon = null)
    {
        var m = new MenuItem { Header = header, Icon = icon is null ? null : new Icon { Kind = icon, Size = 14 } };
        m.Click += (_, _) => run();
        return m;
    }

    public static TextBox Field(string placeholder, string? text = null, bool multiline = false)
    {
        var t = new TextBox { Watermark = placeholder, Text = text, Padding = new Thickness(10, 8) };
        if (multiline) { t.AcceptsReturn = true; t.TextWrapping = TextWrapping.Wrap; t.MinHeight = 64; }
        return t;
    }

    public static IBrush Tint(string key, double opacity) => new SolidColorBrush(ColorOf(key), opacity);

    /// <summary>A theme colour, resolved against the current theme.</summary>
    public static Color ColorOf(string key) => Boards.BoardUi.C(key);

    /// <summary>A right-aligned row of buttons.</summary>
    public static StackPanel Buttons(params Control[] buttons) => With(Row(8, buttons), s =>
    {
        s.HorizontalAlignment = HorizontalAlignment.Right;
        s.Margin = new Thickness(0, 6, 0, 0);
    });

    public static string ConversationTitle(ChatModel chat, Channel c) => c.IsChannel ? "#" + c.Name : chat.Title(c);

    public static string ConversationIcon(Channel c) => c.Kind switch { "private" => "lock", "public" => "hash", _ => "users" };

    public static Control Avatar(AppViewModel app, string userId, double size, bool presence) => new Controls.Avatar
    {
        NameText = app.Chat.Name(userId),
        Url = app.Chat.AvatarUrl(userId),
        Size = size,
        Presence = presence ? app.Chat.PresenceOf(userId) : null,
    };

    public static Control AppIcon(double size) => new Image
    {
        Width = size, Height = size,
        Source = new Bitmap(AssetLoader.Open(new Uri("avares://Evlevel/Assets/evlevel-256.png"))),
    };

    /// <summary>One line of a message, for lists and previews.</summary>
    public static string Preview(ChatModel chat, Message m)
    {
        if (m.IsDeleted) return "This message was deleted.";
        var text = MessageFormat.Plain(m.Body, chat.Name);
        return text.Length > 0 ? text : ChatModel.AttachmentSummary(m);
    }

    public static Task<bool> Confirm(Window owner, string title, string body, string okLabel, bool danger = false) =>
        ConfirmDialog.Ask(owner, title, body, okLabel, danger);

    /// <summary>Shows a window modal over the anchor's window, else the active or main one.</summary>
    public static void ShowDialog(Window w, Control? anchor = null)
    {
        if (((anchor is null ? null : TopLevel.GetTopLevel(anchor) as Window) ?? ConfirmDialog.DefaultOwner()) is { } owner)
            w.ShowDialog(owner);
        else w.Show();
    }

    /// <summary>Dialog names carry only strings: a message is handed over under a short handle.</summary>
    public static string Hand(Message m)
    {
        var h = "h" + ++handles;
        handed[h] = m;
        return h;
    }

    public static Message? Handed(string? handle) => handle is not null && handed.Remove(handle, out var m) ? m : null;

    /// <summary>Asks the message row with this id to open its inline editor.</summary>
    public static event Action<string>? EditRequested;
    public static void RequestEdit(string messageId) => EditRequested?.Invoke(messageId);

    /// <summary>Debug commands for the channel composer.</summary>
    public static event Action<string>? DebugType;
    public static event Action<string>? DebugAttach;
    public static void RaiseDebugType(string text) => DebugType?.Invoke(text);
    public static void RaiseDebugAttach(string path) => DebugAttach?.Invoke(path);
}
