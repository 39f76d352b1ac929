using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Evlevel.App.Ui;

namespace Evlevel.App.Platform;

/// <summary>
/// Desktop notifications as small popup windows at the bottom right of the screen; a click raises
/// Activated with the route it was shown with. The badge (unread count) is announced through
/// BadgeChanged, which the main window shows in its title.
/// </summary>
public static class Notifier
{
    private const int MaxShown = 3;
    private static readonly List<Window> shown = [];

    public static event Action<IReadOnlyDictionary<string, string>>? Activated;
    public static event Action<int>? BadgeChanged;

    /// <summary>The popups need no setup.</summary>
    public static void Init() { }

    /// <summary>Runs from the uninstall hook before Avalonia starts; the popups leave nothing behind.</summary>
    public static void Uninstall() { }

    public static void SetBadge(int count) => BadgeChanged?.Invoke(count);

    public static void Show(string title, string body, IReadOnlyDictionary<string, string> route)
    {
        if (DebugHooks.Dir is not null) { DebugHooks.Log($"notify {title}: {body}"); return; }
        Dispatcher.UIThread.Post(() =>
        {
            if (shown.Count >= MaxShown) shown[0].Close();
            var text = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis },
                }
            };
            var logo = new Image { Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Top, Source = new Bitmap(AssetLoader.Open(new Uri("avares://Evlevel/Assets/evlevel-256.png"))) };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
            grid.Children.Add(logo);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            var w = new Window
            {
                Width = 340, SizeToContent = SizeToContent.Height, SystemDecorations = SystemDecorations.None,
                Topmost = true, ShowActivated = false, ShowInTaskbar = false, CanResize = false,
                Content = new Border { Padding = new Thickness(14), BorderThickness = new Thickness(1), Child = grid, Cursor = new Cursor(StandardCursorType.Hand) }
                    .Res(Border.BackgroundProperty, "Surface").Res(Border.BorderBrushProperty, "BorderHi"),
            };
            w.PointerPressed += (_, _) => { w.Close(); Activated?.Invoke(route); };
            w.Closed += (_, _) => { shown.Remove(w); Place(); };
            // Its height is known once it has sized itself to the text.
            w.SizeChanged += (_, _) => Place();
            shown.Add(w);
            w.Show();
            Place();
            DispatcherTimer.RunOnce(w.Close, TimeSpan.FromSeconds(6));
        });
    }

    /// <summary>Stacks the open popups upwards from the bottom right of the (primary) screen's working area.</summary>
    private static void Place()
    {
        var y = 0.0;
        foreach (var w in shown.AsEnumerable().Reverse())
        {
            if ((w.Screens.Primary ?? w.Screens.All.FirstOrDefault()) is not { } screen) return;
            var area = screen.WorkingArea;
            var scale = screen.Scaling;
            var h = w.ClientSize.Height * scale;
            y += h + 12 * scale;
            w.Position = new PixelPoint(area.Right - (int)((340 + 12) * scale), area.Bottom - (int)y);
        }
    }
}
