/*
 * Shared building blocks for the board views: stacks and grids that skip null children, menu
 * items, tool and segmented buttons, bars, progress bars, pills, avatars, and helpers that pick an
 * owning window for dialogs, the clipboard and links. Colours come from theme resources through
 * UiKit and C, except priority colours, which are fixed. The owner lookup prefers the open card
 * sheet, so confirmations and modals raised while it is open are owned by it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Evlevel.App.Controls;
using Evlevel.App.Dialogs;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Boards;

/// <summary>
/// Layout helpers of the board views. HomePage imports this and UiKit statically, so no member
/// here shares a name with one of UiKit's.
/// </summary>
public static class BoardUi
{
    /// <summary>
    /// Works on any T, while the ControlExtensions version is limited to controls.
    /// </summary>
    public static T With<T>(T x, Action<T> f) { f(x); return x; }

    public static IBrush B(Color c, double opacity = 1) => new SolidColorBrush(c, opacity);

    /// <summary>A theme colour, resolved against the current theme.</summary>
    public static Color C(string key) => (UiKit.Brush(key) as ISolidColorBrush)?.Color ?? Colors.Gray;

    public static StackPanel H(double spacing, params Control?[] children) => Stack(Orientation.Horizontal, spacing, children);

    public static StackPanel V(double spacing, params Control?[] children) => Stack(Orientation.Vertical, spacing, children);

    /// <summary>Skips null children.</summary>
    private static StackPanel Stack(Orientation o, double spacing, Control?[] children)
    {
        var s = new StackPanel { Orientation = o, Spacing = spacing };
        // Null children are skipped, so callers can pass conditional controls such as "x is null ?
        // null : control".
        foreach (var c in children) if (c is not null) s.Children.Add(c);
        return s;
    }

    /// <summary>Child i goes to column i; a null leaves its column empty.</summary>
    public static Grid Cols(string columnDefinitions, double spacing, params Control?[] children)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(columnDefinitions), ColumnSpacing = spacing };
        for (var i = 0; i < children.Length; i++)
        {
            // A null still counts as a column, so later children keep their index: Cols("*,Auto",
            // 8, null, b) puts b in column 1 and leaves column 0 empty.
            if (children[i] is not { } c) continue;
            Grid.SetColumn(c, i);
            g.Children.Add(c);
        }
        return g;
    }

    public static MenuItem Item(string header, Action run, string? icon = null, bool enabled = true, bool check = false)
    {
        // When check is true a check icon replaces any given icon, marking the current choice;
        // otherwise the icon is shown, or none when it is null.
        var m = new MenuItem
        {
            Header = header,
            IsEnabled = enabled,
            Icon = check ? new Icon { Kind = "check", Size = 14 } : icon is null ? null : new Icon { Kind = icon, Size = 14 },
        };
        m.Click += (_, _) => run();
        return m;
    }

    /// <summary>
    /// The items are copied into a list before becoming the ItemsSource.
    /// </summary>
    public static MenuItem Sub(string header, IEnumerable<object> items) => new() { Header = header, ItemsSource = items.ToList() };

    /// <summary>A centred empty state: an icon, a title and an optional line of text.</summary>
    public static Control Empty(string icon, string title, string? body = null) => V(8,
        With(UiKit.Icon(icon, 30, "Text3"), i => i.HorizontalAlignment = HorizontalAlignment.Center),
        With(UiKit.Text(title, "h2"), t => t.HorizontalAlignment = HorizontalAlignment.Center),
        body is null ? null : With(UiKit.Wrap(body, "muted"), t => { t.TextAlignment = TextAlignment.Center; t.MaxWidth = 360; }))
        .With(s => { s.HorizontalAlignment = HorizontalAlignment.Center; s.VerticalAlignment = VerticalAlignment.Center; s.Margin = new Thickness(24, 48); });

    /// <summary>An icon (and label) button that runs through its Command, which the debug "focus" command executes.</summary>
    public static Button ToolButton(string icon, string? label, Action run, string? tip = null, string cls = "quiet")
    {
        // The action runs through a RelayCommand rather than a Click handler, so anything
        // executing the button's Command runs the same action.
        var b = new Button
        {
            Content = H(6, UiKit.Icon(icon, 14, "Text2"), label is null ? null : new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }),
            Command = new RelayCommand(run),
        };
        b.Classes.Add(cls);
        if (tip is not null) ToolTip.SetTip(b, tip);
        // The accessible name is the label, or the tooltip when there is no label.
        AutomationProperties.SetName(b, label ?? tip);
        return b;
    }

    /// <summary>A pill group; the selected option is highlighted.</summary>
    public static Control Segmented(IEnumerable<(string Id, string Label, string Icon)> options, string selected, Action<string> pick)
    {
        var row = H(2);
        foreach (var (id, label, icon) in options)
        {
            var b = new Button { Content = H(6, new Icon { Kind = icon, Size = 14 }, new TextBlock { Text = label }), Padding = new Thickness(10, 5) };
            b.Classes.Add("ghost");
            AutomationProperties.SetName(b, label);
            // Only the option whose id equals selected gets the Surface3 background and Text
            // foreground; a click just calls pick with the id, and the caller rebuilds the group.
            if (id == selected) b.Res(Button.BackgroundProperty, "Surface3").Res(Button.ForegroundProperty, "Text");
            b.Click += (_, _) => pick(id);
            row.Children.Add(b);
        }
        return new Border { Child = row, Padding = new Thickness(2), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) }
            .Res(Border.BorderBrushProperty, "Border");
    }

    public static Control Bar(Control content, string backgroundKey, Thickness padding, bool bottomBorder = false)
    {
        var b = new Border { Child = content, Padding = padding }.Res(Border.BackgroundProperty, backgroundKey);
        // The bottom border is one unit thick and uses the Border resource.
        if (bottomBorder) b.With(x => x.BorderThickness = new Thickness(0, 0, 0, 1)).Res(Border.BorderBrushProperty, "Border");
        return b;
    }

    public static TextBlock Section(string text) => UiKit.Text(text, "section");

    public static ProgressBar Progress(double value, double max, string brushKey, double width)
    {
        var p = new ProgressBar { Minimum = 0, Maximum = max, Value = value, Height = 6, MinHeight = 6 };
        // A NaN width leaves Width unset, so the bar stretches to its container, as the card
        // sheet's checklist uses it.
        if (!double.IsNaN(width)) p.Width = width;
        return p.Res(ProgressBar.ForegroundProperty, brushKey);
    }

    public static CalendarDatePicker DatePicker(DateTime initial, double width) => new() { SelectedDate = initial, Width = width };

    /// <summary>A right-aligned row of buttons.</summary>
    public static Control Buttons(params Control[] buttons) => H(8, buttons).With(s => s.HorizontalAlignment = HorizontalAlignment.Right);

    /// <summary>
    /// The confirm is owned by the window holding owner, or by Owner() when owner is in none.
    /// </summary>
    public static Task<bool> Confirm(Control owner, string title, string body, string okLabel, bool danger = false) =>
        ConfirmDialog.Ask(TopLevel.GetTopLevel(owner) as Window ?? Owner(), title, body, okLabel, danger);

    public static void ShowModal(Window w, Control? owner)
    {
        // Shows modally over the owner's window or Owner(); when neither exists the window opens
        // modeless.
        if (((owner is null ? null : TopLevel.GetTopLevel(owner) as Window) ?? Owner()) is { } o) w.ShowDialog(o);
        else w.Show();
    }

    /// <summary>The window that owns modals and takes debug input: the open card, else the active or main window.</summary>
    public static Window? Owner() => CardWindow.Current ?? ConfirmDialog.DefaultOwner();

    /// <summary>
    /// Each named priority has a fixed colour; every other value shares the default.
    /// </summary>
    public static Color PriorityColor(Priority p) => Color.Parse(p switch
    {
        Priority.CRITICAL => "#F87171",
        Priority.HIGH => "#F59E0B",
        Priority.MEDIUM => "#60A5FA",
        _ => "#94A3B8",
    });

    /// <summary>
    /// Task and any other unlisted type use the Info colour.
    /// </summary>
    public static Color TypeColor(CardType t) => C(t switch
    {
        CardType.Bug => "Err",
        CardType.Story => "Accent",
        CardType.Epic => "Purple",
        CardType.ChangeRequest => "Warn",
        CardType.Subtask => "Text3",
        _ => "Info",
    });

    public static Color ListColor(string? hex) => UiKit.Hex(hex, C("Text3"));

    /// <summary>
    /// No pill without a due date; otherwise the chip colour follows Due.Of, which also takes the
    /// completion time into account.
    /// </summary>
    public static Control? DuePill(DateTimeOffset? due, DateTimeOffset? completedAt) => due is not { } d ? null
        : UiKit.Chip(Format.DueLabel(d), C(Due.Of(d, completedAt) switch
        {
            DueStatus.Overdue => "Err",
            DueStatus.Today => "Warn",
            DueStatus.Completed => "Ok",
            _ => "Text3",
        }), false, "calendar");

    /// <summary>Up to three overlapping avatars, then "+N".</summary>
    public static Control Avatars(IEnumerable<(string Name, string? AvatarUrl)> people, double size)
    {
        // The people are materialised once so they can be counted and enumerated.
        var all = people.ToList();
        // Negative spacing of a quarter of the size overlaps the avatars.
        var row = H(-size / 4);
        foreach (var (name, url) in all.Take(3))
        {
            var a = new Avatar { NameText = name, Url = url, Size = size };
            ToolTip.SetTip(a, name);
            row.Children.Add(a);
        }
        // For five people at size 24, three avatars overlap by 6 each, then a "+2" chip follows
        // with a left margin of 8 to clear the overlap.
        if (all.Count > 3) row.Children.Add(With(UiKit.Chip("+" + (all.Count - 3), C("Text3")), c => c.Margin = new Thickness(size / 4 + 2, 0, 0, 0)));
        return row;
    }

    public static WrapPanel Flow() => new() { ItemSpacing = 6, LineSpacing = 6 };

    /// <summary>
    /// With no from control the Owner() window's clipboard is used; without a top level or
    /// clipboard nothing is copied and a completed task is returned.
    /// </summary>
    public static Task CopyText(Control? from, string text) =>
        TopLevel.GetTopLevel(from ?? Owner())?.Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;

    public static string WebLink(AppViewModel app, string cardId) => app.Config.Web("/board?card=" + cardId).ToString();

    public static void Open(string url)
    {
        // Strings that do not parse as absolute URIs are ignored.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u)) AppViewModel.OpenUrl(u);
    }
}

/// <summary>x.With(f): runs f on the control and returns it, for chaining inside expressions.</summary>
public static class ControlExtensions
{
    public static T With<T>(this T x, Action<T> f) where T : Control { f(x); return x; }
}
