/*
 * Builds Avalonia controls in code for the views: text blocks, icons, buttons, status chips,
 * cards, dividers and small modal dialogs, each configured and returned ready to add to a panel.
 * Colours reach controls in two ways: Brush and Divider read a theme resource once, at the moment
 * of the call, while Icon and ResourceBindings.Res bind a property to the resource's observable so
 * the value follows later theme changes. Chip and Hex work from explicit colours instead of
 * resources. The helpers keep no state; each call returns a new control.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Evlevel.App.Controls;

namespace Evlevel.App.Ui;

/// <summary>Composition helpers shared by the views.</summary>
public static class UiKit
{
    /// <summary>A theme brush resolved against the active theme, gray when it is missing.</summary>
    public static IBrush Brush(string key) =>
        Application.Current?.FindResource(Application.Current.ActualThemeVariant, key) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Each class name is added so styles can select on it; text too long for its space is cut with
    /// an ellipsis instead of wrapping.
    /// </summary>
    public static TextBlock Text(string text, params string[] classes)
    {
        var tb = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis };
        foreach (var c in classes) tb.Classes.Add(c);
        return tb;
    }

    /// <summary>
    /// Goes through Text so class handling stays identical, then turns trimming off, since wrapped
    /// text grows onto more lines instead of being cut.
    /// </summary>
    public static TextBlock Wrap(string text, params string[] classes)
    {
        var tb = Text(text, classes);
        tb.TextWrapping = TextWrapping.Wrap;
        tb.TextTrimming = TextTrimming.None;
        return tb;
    }

    public static Icon Icon(string kind, double size = 16, string token = "Text3")
    {
        var icon = new Icon
        {
            Kind = kind,
            Size = size,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Binding to the resource observable, rather than assigning Brush(token) once, keeps the
        // icon colour in step when the resource changes, such as on a theme switch.
        icon.Bind(Evlevel.App.Controls.Icon.ForegroundProperty, icon.GetResourceObservable(token));
        return icon;
    }

    /// <summary>ResourceBindings.Res as a plain static, for files that import UiKit statically.</summary>
    public static T Res<T>(T control, AvaloniaProperty property, string key) where T : Control =>
        ResourceBindings.Res(control, property, key);

    /// <summary>
    /// The click handler drops the sender and event arguments, so callers pass a plain
    /// parameterless action.
    /// </summary>
    public static Button Button(string text, Action onClick, params string[] classes)
    {
        var b = new Button { Content = text };
        foreach (var c in classes) b.Classes.Add(c);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// The tip serves as both tooltip and automation name, so an assistive tool still gets a label
    /// for a button whose only content is an icon.
    /// </summary>
    public static Button IconButton(string icon, string tip, Action onClick, double size = 16)
    {
        var b = new Button { Content = new Icon { Kind = icon, Size = size } };
        b.Classes.Add("ghost");
        ToolTip.SetTip(b, tip);
        AutomationProperties.SetName(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>A tinted status chip: a dot or icon plus a label on a translucent background of the same colour,
    /// so it adapts to any status without per-state resources.</summary>
    public static Border Chip(string text, Color color, bool dot = false, string? icon = null)
    {
        // All parts draw from one colour: dot, icon and text at full strength, the background at
        // opacity 0.08 and the border at 0.28, so a red status gives red text on a faint red fill
        // with a slightly stronger red edge.
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var fg = new SolidColorBrush(color);
        if (dot) inner.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = fg, VerticalAlignment = VerticalAlignment.Center });
        if (icon is not null) inner.Children.Add(new Icon { Kind = icon, Size = 11, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        inner.Children.Add(new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.Medium, Foreground = fg });
        // Left alignment keeps the chip only as wide as its content even inside a stretching
        // parent.
        return new Border
        {
            Classes = { "chip" },
            Child = inner,
            Background = new SolidColorBrush(color, 0.08),
            BorderBrush = new SolidColorBrush(color, 0.28),
            HorizontalAlignment = HorizontalAlignment.Left
        };
    }

    /// <summary>Parse a colour string, falling back when it is missing or invalid.</summary>
    public static Color Hex(string? hex, Color fallback) => hex is not null && Color.TryParse(hex, out var c) ? c : fallback;

    /// <summary>
    /// The same padding goes on all four sides, 12 by default; the look comes from styles matching
    /// the card class.
    /// </summary>
    public static Border Card(Control child, double padding = 12)
    {
        var b = new Border { Child = child, Padding = new Thickness(padding) };
        b.Classes.Add("card");
        return b;
    }

    /// <summary>
    /// A one-pixel line whose length comes from layout; its brush is read once through Brush, so it
    /// keeps the colour of the theme active when it was built.
    /// </summary>
    public static Border Divider(bool vertical = false) => vertical
        ? new Border { Width = 1, Background = Brush("Border") }
        : new Border { Height = 1, Background = Brush("Border") };

    /// <summary>A small modal window around content, with a title, closed by Escape.</summary>
    public static Window Dialog(string title, Control content, double width = 460, double? height = null)
    {
        // Without a height the window sizes itself to the content's height and cannot be resized;
        // with a height it gets that fixed height and becomes resizable.
        var window = new Window
        {
            Title = title,
            Width = width,
            SizeToContent = height is null ? SizeToContent.Height : SizeToContent.Manual,
            CanResize = height is not null,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Content = new Border { Padding = new Thickness(22), Child = content }
        };
        if (height is { } h) window.Height = h;
        window.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) window.Close(); };
        return window;
    }
}

/// <summary>Bind a control's resource brush so it follows the theme: <c>x.Res&lt;TextBlock&gt;(TextBlock.ForegroundProperty, "Text")</c>.</summary>
public static class ResourceBindings
{
    /// <summary>
    /// Returns the control so the call chains inside an expression, as SignInView does with its
    /// background Border.
    /// </summary>
    public static T Res<T>(this T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }
}
