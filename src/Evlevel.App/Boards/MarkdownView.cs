/*
 * Turns Markdown text into an Avalonia control tree. Render takes the parsed blocks from
 * Markdown.Blocks and stacks one control per block, and Block picks a layout for each block kind.
 * Every block except code and rules passes its text through Inline, which takes runs from
 * Markdown.Inline and builds one wrapping, selectable text block. Task lines get a checkbox button
 * that reports the task's line number to the caller's toggleTask callback; without a callback that
 * button is disabled. Colours are named by theme resource keys and applied through
 * ResourceBindings.Res.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Evlevel.App.Ui;
using Evlevel.Core;

namespace Evlevel.App.Boards;

/// <summary>Renders the Markdown model. The parsing logic lives in Evlevel.Core (platform-free);
/// this is only the Avalonia rendering of each block and inline run.</summary>
public static class MarkdownView
{
    public static Control Render(string text, Action<int>? toggleTask = null)
    {
        var root = new StackPanel { Spacing = 6 };
        foreach (var b in Markdown.Blocks(text)) root.Children.Add(Block(b, toggleTask));
        return root;
    }

    /// <summary>
    /// Heading size comes from its level: level 1 is 18, level 2 is 15.5, and any other level, e.g.
    /// 3, is 14. Any block kind not matched by an earlier arm falls to the discard arm and renders
    /// as a one-pixel rule.
    /// </summary>
    static Control Block(MarkdownBlock b, Action<int>? toggleTask) => b switch
    {
        MarkdownBlock.Heading h => BoardUi.With(Inline(h.Text, h.Level == 1 ? 18 : h.Level == 2 ? 15.5 : 14, "Text", FontWeight.SemiBold),
                                                t => t.Margin = new Thickness(0, 4, 0, 0)),
        MarkdownBlock.Paragraph p => BoardUi.With(Inline(p.Text, 13.5, "Text2"), t => t.LineHeight = 20),
        MarkdownBlock.Bullet g    => Lead("•", Inline(g.Text, 13.5, "Text2")),
        MarkdownBlock.Numbered n  => Lead(n.Number + ".", Inline(n.Text, 13.5, "Text2")),
        MarkdownBlock.Task k      => TaskRow(k, toggleTask),
        MarkdownBlock.Quote q     => BoardUi.Cols("Auto,*", 8, new Control[]
        {
            ResourceBindings.Res(new Border { Width = 3 }, Border.BackgroundProperty, "BorderHi"),
            BoardUi.With(Inline(q.Text, 13.5, "Text3"), x => x.FontStyle = FontStyle.Italic),
        }),
        MarkdownBlock.Code c      => ResourceBindings.Res(new Border
        {
            Padding = new Thickness(10), CornerRadius = new CornerRadius(6),
            Child = BoardUi.With(new SelectableTextBlock { Text = c.Text, FontSize = 12, TextWrapping = TextWrapping.Wrap },
                       t => t.FontFamily = Application.Current?.FindResource("GeistMono") as FontFamily ?? FontFamily.Default),
        }, Border.BackgroundProperty, "Surface3"),
        _ => ResourceBindings.Res(new Border { Height = 1, Margin = new Thickness(0, 4) }, Border.BackgroundProperty, "Border"),
    };

    /// <summary>Marker | body — the shape every list line takes (bullet, number, or checkbox).</summary>
    static Control Lead(string mark, Control body) => BoardUi.Cols("Auto,*", 7, new Control[]
    {
        ResourceBindings.Res(new TextBlock { Text = mark, FontSize = 13.5, MinWidth = 10 }, TextBlock.ForegroundProperty, "Text3"),
        body,
    });

    /// <summary>
    /// Lays out the same marker-and-body row as Lead, but the marker is a button that reflects and
    /// toggles the done state.
    /// </summary>
    static Control TaskRow(MarkdownBlock.Task t, Action<int>? toggle)
    {
        var box = new Button
        {
            Content = UiKit.Icon(t.Done ? "square-check" : "square", 15, t.Done ? "Accent" : "Text3"),
            Classes = { "ghost" }, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0), IsEnabled = toggle is not null,
        };
        // The accessible name describes what a click will do, which is the opposite of the current
        // state.
        AutomationProperties.SetName(box, t.Done ? "Mark not done" : "Mark done");
        // Only the task's source line number is passed back, so the caller decides how to flip it
        // and re-render. The null check also covers the case where there is no callback.
        box.Click += (_, _) => toggle?.Invoke(t.Line);
        var body = Inline(t.Text, 13.5, t.Done ? "Text3" : "Text2");
        // Done tasks are both muted to Text3 and struck through.
        if (t.Done) body.TextDecorations = TextDecorations.Strikethrough;
        return BoardUi.Cols("Auto,*", 7, [box, body]);
    }

    /// <summary>Inline runs: bold/italic merge as TextElement properties; code becomes a styled run;
    /// links become an inline <see cref="Button"/> that opens the URL in the browser (tooltip shows
    /// the target), so a reference like "[a link](https://…)" is clickable inline.</summary>
    public static SelectableTextBlock Inline(string s, double size, string brush, FontWeight? weight = null)
    {
        // When no weight is given, the text is Regular; headings pass SemiBold.
        var block = new SelectableTextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap, FontWeight = weight ?? FontWeight.Regular };
        ResourceBindings.Res(block, TextBlock.ForegroundProperty, brush);
        foreach (var r in Markdown.Inline(s))
        {
            // Link runs become a button hosted inline, so they can take clicks and show the URL as
            // a tooltip, which a plain Run cannot.
            if (r.Link is { } url)
            {
                var label = new TextBlock { Text = r.Text, FontSize = size, TextDecorations = TextDecorations.Underline };
                var link = new Button { Content = label, Classes = { "link" }, Padding = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
                ToolTip.SetTip(link, url);
                link.Click += (_, _) => BoardUi.Open(url);
                // TextBottom alignment keeps the hosted button level with the surrounding text
                // line.
                block.Inlines!.Add(new InlineUIContainer { Child = link, BaselineAlignment = BaselineAlignment.TextBottom });
            }
            else
            {
                var run = new Run(r.Text);
                // Bold, italic and code flags are applied independently, so a run can combine
                // them.
                if (r.Bold) run.FontWeight = FontWeight.SemiBold;
                if (r.Italic) run.FontStyle = FontStyle.Italic;
                // Code runs are one point smaller than the block, e.g. 13.5 becomes 12.5. They
                // fall back to the default font when the GeistMono resource or the application is
                // unavailable.
                if (r.Code) { run.FontFamily = Application.Current?.FindResource("GeistMono") as FontFamily ?? FontFamily.Default; run.FontSize = size - 1; run.Background = BoardUi.B(BoardUi.C("Surface3"), 1); }
                block.Inlines!.Add(run);
            }
        }
        return block;
    }
}
