/*
 * Turns a stored message body into Avalonia controls. Build parses it with MessageMarkdown.Parse
 * and either returns one text block or stacks one control per block, chosen by Block. Every text
 * path ends in Inline, which lays out lines of tokens and hands each token to Add. Add styles
 * plain text through Plain and builds mentions with Tag and links with Link. Fenced code becomes a
 * CodeBox, and Paragraph splits code blocks out of a paragraph's tokens. The selectable flag is
 * passed all the way down, so each text block is a SelectableTextBlock when it is set and a plain
 * TextBlock otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Chat;

/// <summary>
/// A stored message body drawn from the Core's chat markdown: blocks from MessageMarkdown, each
/// holding MessageFormat's inline tokens. Mentions show the person's current name.
/// </summary>
public static class MessageText
{
    public static Control Build(AppViewModel app, string body, double fontSize, bool selectable = true)
    {
        var blocks = MessageMarkdown.Parse(body);
        // The common case, one plain paragraph, stays a single text block.
        if (blocks is [MDBlock.Paragraph p] && !p.Inlines.Any(t => t is MessageToken.CodeBlock))
            return Inline(app, [p.Inlines], fontSize, selectable);
        // Several blocks, or a lone paragraph holding a code block, become a vertical stack 6
        // apart, one control per block from Block.
        var col = new StackPanel { Spacing = 6 };
        foreach (var b in blocks) col.Children.Add(Block(app, b, fontSize, selectable));
        return col;
    }

    /// <summary>
    /// Headings grow with their level: level 1 adds 6, level 2 adds 4 and any other level adds 2,
    /// so a heading 1 over a 14 body is 20. A quote gets a 3-wide bar in the lead column with its
    /// lines in the Text2 brush. Any other block kind falls to the default arm, a 1-high rule with
    /// 4 above and below.
    /// </summary>
    static Control Block(AppViewModel app, MDBlock block, double size, bool selectable) => block switch
    {
        MDBlock.Paragraph p => Paragraph(app, p.Inlines, size, selectable),
        MDBlock.Heading h => Inline(app, [h.Inlines], size + (h.Level == 1 ? 6 : h.Level == 2 ? 4 : 2), selectable, weight: FontWeight.SemiBold),
        MDBlock.List l => ListBlock(app, l, size, selectable),
        MDBlock.Quote q => Lead(new Border { Width = 3, CornerRadius = new CornerRadius(2) }.Res(Border.BackgroundProperty, "BorderHi"),
            Inline(app, q.Lines, size, selectable, "Text2")),
        MDBlock.Code c => CodeBox(c.Text, c.Lang, size, selectable),
        MDBlock.Table t => Table(app, t, size, selectable),
        _ => new Border { Height = 1, Margin = new Thickness(0, 4) }.Res(Border.BackgroundProperty, "Border"),
    };

    /// <summary>A fenced block written inside a paragraph breaks it into text, code, text.</summary>
    static Control Paragraph(AppViewModel app, List<MessageToken> tokens, double size, bool selectable)
    {
        // With no code block among the tokens this is a single text block, the same result as
        // Build's shortcut.
        if (!tokens.Any(t => t is MessageToken.CodeBlock)) return Inline(app, [tokens], size, selectable);
        var col = new StackPanel { Spacing = 6 };
        var run = new List<MessageToken>();
        // An empty CodeBlock is appended as a sentinel so the text after the last real block is
        // flushed by the same branch. Its empty value adds no code box.
        foreach (var t in tokens.Append(new MessageToken.CodeBlock("")))
        {
            // Tokens other than code blocks collect in run until the next block or the sentinel.
            if (t is not MessageToken.CodeBlock cb) { run.Add(t); continue; }
            // The text either side of a block starts and ends at the block, without its spaces and line breaks.
            if (run is [MessageToken.Text first, ..]) run[0] = new MessageToken.Text(first.Value.TrimStart());
            if (run is [.., MessageToken.Text last]) run[^1] = new MessageToken.Text(last.Value.TrimEnd());
            // A run of only empty Text tokens is skipped, for example when two blocks are adjacent
            // or only whitespace lay between them, so no empty text block joins the stack.
            if (run.Any(x => x is not MessageToken.Text { Value: "" }))
                col.Children.Add(Inline(app, [run.ToList()], size, selectable));
            run.Clear();
            // Code taken from inside a paragraph carries no language, so its box has no label.
            if (cb.Value.Length > 0) col.Children.Add(CodeBox(cb.Value, "", size, selectable));
        }
        return col;
    }

    static Control ListBlock(AppViewModel app, MDBlock.List l, double size, bool selectable)
    {
        var col = new StackPanel { Spacing = 3 };
        // Ordered items count up from l.Start: with Start 3, the second item shows "4.".
        for (var i = 0; i < l.Items.Count; i++)
        {
            var item = l.Items[i];
            // Checked null means an ordinary item with a number or bullet. Any other value makes
            // it a task item with a checkbox icon one size larger, in Accent when ticked.
            Control mark = item.Checked is { } done
                ? ChatUi.With(UiKit.Icon(done ? "square-check" : "square", size + 1, done ? "Accent" : "Text3"), x => x.VerticalAlignment = VerticalAlignment.Top)
                : new TextBlock { Text = l.Ordered ? $"{l.Start + i}." : "•", FontSize = size, MinWidth = 12 }.Res(TextBlock.ForegroundProperty, "Text3");
            var text = Inline(app, [item.Content], size, selectable, item.Checked == true ? "Text3" : "Text");
            // A ticked item is struck through as well as dimmed, so the state is not colour alone.
            if (item.Checked == true) text.TextDecorations = TextDecorations.Strikethrough;
            col.Children.Add(Lead(mark, text));
        }
        return col;
    }

    /// <summary>
    /// Two columns, the mark at its natural width and the body taking the rest, 8 apart; lists and
    /// quotes share this layout.
    /// </summary>
    static Grid Lead(Control mark, Control body)
    {
        var g = ChatUi.Columns("Auto,*", mark, body);
        g.ColumnSpacing = 8;
        return g;
    }

    static Control CodeBox(string code, string lang, double size, bool selectable)
    {
        var text = selectable ? new SelectableTextBlock() : new TextBlock();
        text.Text = code;
        text.FontFamily = Mono;
        // Code is drawn 1.5 smaller than the body text, and the language label above it appears
        // only when one is given.
        text.FontSize = size - 1.5;
        text.TextWrapping = TextWrapping.Wrap;
        text.Res(TextBlock.ForegroundProperty, "Text");
        var inner = new StackPanel { Spacing = 4 };
        if (lang.Length > 0) inner.Children.Add(UiKit.Text(lang, "small"));
        inner.Children.Add(text);
        return new Border { Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(6), Child = inner }
            .Res(Border.BackgroundProperty, "Surface3");
    }

    static Control Table(AppViewModel app, MDBlock.Table t, double size, bool selectable)
    {
        var columns = t.Rows.Select(r => r.Count).Append(t.Header.Count).Max();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("Auto", columns))), HorizontalAlignment = HorizontalAlignment.Left };
        // The header becomes row 0, which is drawn semi-bold on Surface2.
        var rows = t.Rows.Prepend(t.Header).ToList();
        for (var r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (var c = 0; c < columns; c++)
            {
                var cell = Inline(app, [c < rows[r].Count ? rows[r][c] : []], size - 0.5, selectable, weight: r == 0 ? FontWeight.SemiBold : null);
                var border = new Border { Child = cell, Padding = new Thickness(8, 4), BorderThickness = new Thickness(0, 0, 1, 1) }
                    .Res(Border.BorderBrushProperty, "Border");
                if (r == 0) border.Res(Border.BackgroundProperty, "Surface2");
                Grid.SetRow(border, r);
                Grid.SetColumn(border, c);
                grid.Children.Add(border);
            }
        }
        return new Border { Child = grid, BorderThickness = new Thickness(1, 1, 0, 0), HorizontalAlignment = HorizontalAlignment.Left }
            .Res(Border.BorderBrushProperty, "Border");
    }

    /// <summary>
    /// Falls back to the default font when there is no application or no GeistMono resource.
    /// </summary>
    static FontFamily Mono => Application.Current?.FindResource("GeistMono") as FontFamily ?? FontFamily.Default;

    /// <summary>Lines of inline tokens in one wrapping text block, a line break between lines.</summary>
    static TextBlock Inline(AppViewModel app, IEnumerable<List<MessageToken>> lines, double size, bool selectable,
        string brush = "Text", FontWeight? weight = null)
    {
        var block = selectable ? new SelectableTextBlock() : new TextBlock();
        block.FontSize = size;
        block.TextWrapping = TextWrapping.Wrap;
        block.FontWeight = weight ?? FontWeight.Regular;
        block.Res(TextBlock.ForegroundProperty, brush);
        var inlines = block.Inlines!;
        var first = true;
        foreach (var line in lines)
        {
            // A line break goes between lines, never before the first. Quotes rely on this because
            // they pass several lines.
            if (!first) inlines.Add(new LineBreak());
            first = false;
            foreach (var token in line) Add(app, inlines, token, size);
        }
        return block;
    }

    static void Add(AppViewModel app, InlineCollection inlines, MessageToken token, double size)
    {
        switch (token)
        {
            case MessageToken.Text t: Plain(inlines, t.Value, null); break;
            case MessageToken.Bold b: Plain(inlines, b.Value, r => r.FontWeight = FontWeight.Bold); break;
            case MessageToken.Italic i: Plain(inlines, i.Value, r => r.FontStyle = FontStyle.Italic); break;
            case MessageToken.Strike s: Plain(inlines, s.Value, r => r.TextDecorations = TextDecorations.Strikethrough); break;
            // Inline code is 1 smaller and shaded with Surface3.
            case MessageToken.Code c: inlines.Add(new Run(c.Value) { FontFamily = Mono, FontSize = size - 1, Background = UiKit.Brush("Surface3") }); break;
            // A CodeBlock token reaching here from a heading, list, quote or table stays inline:
            // monospace, 1 smaller, with its newlines turned into line breaks by Plain.
            case MessageToken.CodeBlock c: Plain(inlines, c.Value, r => { r.FontFamily = Mono; r.FontSize = size - 1; }); break;
            case MessageToken.Link l: inlines.Add(Link(app, l.Value, l.Value, size)); break;
            case MessageToken.NamedLink n: inlines.Add(Link(app, n.Label, n.Url, size)); break;
            // The name is looked up through app.Chat.Name each time the message is built, so a
            // renamed person shows the new name. The tint is strong when the mention is the
            // current user.
            case MessageToken.Mention m: inlines.Add(Tag("@" + app.Chat.Name(m.UserId), m.UserId == app.Chat.MeId)); break;
            case MessageToken.Broadcast b: inlines.Add(Tag("@" + b.Value, true)); break;
            // An unknown handle shows "@group". The tint is strong only when the current user is a
            // member; for an unknown group the lookup yields null, so the tint stays weak.
            case MessageToken.Group g: inlines.Add(Tag("@" + (app.Chat.GroupHandle(g.Id) ?? "group"),
                app.Chat.Groups.FirstOrDefault(x => x.Id == g.Id)?.MemberIds.Contains(app.Chat.MeId) == true)); break;
        }
    }

    /// <summary>Text with its newlines as line breaks, each piece styled alike.</summary>
    static void Plain(InlineCollection inlines, string text, Action<Run>? style)
    {
        // "a\n\nb" splits into "a", "", "b", which gives two breaks. Empty pieces add no run, so
        // blank lines survive without empty runs.
        var parts = text.Split('\n');
        for (var i = 0; i < parts.Length; i++)
        {
            if (i > 0) inlines.Add(new LineBreak());
            if (parts[i].Length == 0) continue;
            var run = new Run(parts[i]);
            style?.Invoke(run);
            inlines.Add(run);
        }
    }

    /// <summary>A mention: accent text on an accent tint, stronger when it names me.</summary>
    static Run Tag(string text, bool strong) => new(text)
    {
        FontWeight = FontWeight.SemiBold,
        Foreground = UiKit.Brush("Accent"),
        Background = ChatUi.Tint("Accent", strong ? 0.28 : 0.12),
    };

    /// <summary>A link that opens in the browser; a link to a card on this web app opens the card here.</summary>
    static InlineUIContainer Link(AppViewModel app, string label, string url, double size)
    {
        // The link is a button inside the text so it can be clicked, with its full address shown
        // as the tooltip.
        var button = new Button
        {
            Classes = { "link" }, Padding = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand),
            Content = new TextBlock { Text = label, FontSize = size, TextDecorations = TextDecorations.Underline, TextWrapping = TextWrapping.Wrap },
        };
        ToolTip.SetTip(button, url);
        button.Click += (_, _) =>
        {
            // When a workspace with projects is open and CardLinks.Ids finds a card id for the
            // configured web app host, the first such card opens in the app. Otherwise only an
            // absolute URL is handed to the browser, and anything else does nothing.
            if (app.Workspace?.HasProjects == true && CardLinks.Ids(url, app.Config.WebApp.Host) is [var card, ..]) app.OpenCardId = card;
            else if (Uri.TryCreate(url, UriKind.Absolute, out var u)) AppViewModel.OpenUrl(u);
        };
        return new InlineUIContainer { Child = button, BaselineAlignment = BaselineAlignment.TextBottom };
    }
}
