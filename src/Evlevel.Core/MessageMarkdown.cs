/*
 * Turns a chat message body into a flat list of blocks in one pass over its lines, with
 * MessageFormat.Tokens building each block's inline tokens. Parse carries three pieces of state
 * between lines, the pending paragraph and the list and quote still being extended, and its Flush
 * closes all three whenever another kind of block begins. Runs calls Parse and flattens the blocks
 * back into token runs in order.
 */
using System.Text.RegularExpressions;

namespace Evlevel.Core;

/// <summary>Block markup for chat messages: fenced code, rules, headings, tables, lists, quotes and
/// paragraphs, each holding MessageFormat's inline tokens.</summary>
public static partial class MessageMarkdown
{
    public static List<MDBlock> Parse(string body)
    {
        var blocks = new List<MDBlock>();
        // Paragraph and code lines are kept untrimmed, so folding CRLF here stops each of them
        // from ending in a stray \r.
        var lines = body.Replace("\r\n", "\n").Split('\n');
        var para = new List<string>();
        MDBlock.List? list = null;
        MDBlock.Quote? quote = null;

        // Emits the pending lines as one newline-joined paragraph and forgets the open list and
        // quote, so the next item or quote line starts a new block.
        void Flush()
        {
            if (para.Count > 0) blocks.Add(new MDBlock.Paragraph(MessageFormat.Tokens(string.Join("\n", para))));
            para.Clear();
            list = null;
            quote = null;
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var trimmed = line.Trim();
            Match m;
            // A fence opens a code block that runs to the closing fence, or to the end; a fence
            // closed on its own line is inline code and stays in the paragraph.
            if (trimmed.StartsWith("```") && !trimmed[3..].Contains("```"))
            {
                Flush();
                var code = new List<string>();
                // Stops on the closing fence without consuming it, and the outer i++ then steps
                // past it. Without a closing fence, the rest of the body becomes code.
                for (i++; i < lines.Length && !lines[i].Trim().StartsWith("```"); i++) code.Add(lines[i]);
                blocks.Add(new MDBlock.Code(string.Join("\n", code), trimmed[3..].Trim()));
                continue;
            }
            if (trimmed.Length == 0) { Flush(); continue; }
            if (RuleRx().IsMatch(trimmed)) { Flush(); blocks.Add(new MDBlock.Rule()); continue; }
            if ((m = HeadingRx().Match(trimmed)).Success)
            {
                Flush();
                // Seven or more # fail the pattern, because the seventh is not whitespace, so such
                // a line ends up as paragraph text.
                blocks.Add(new MDBlock.Heading(m.Groups[1].Length, MessageFormat.Tokens(m.Groups[2].Value)));
                continue;
            }
            if (trimmed.StartsWith('|') && i + 1 < lines.Length && SeparatorRx().IsMatch(lines[i + 1].Trim()))
            {
                Flush();
                var header = Cells(trimmed);
                var rows = new List<List<List<MessageToken>>>();
                for (i += 2; i < lines.Length && lines[i].Trim().StartsWith('|'); i++) rows.Add(Cells(lines[i].Trim()));
                // The i += 2 skipped the header and the separator. Stepping back here lets the
                // outer i++ land on the first line after the table instead of skipping it.
                i--;
                blocks.Add(new MDBlock.Table(header, rows));
                continue;
            }
            if (ListItem(trimmed) is var (ordered, number, item))
            {
                if (list is null || list.Ordered != ordered)
                {
                    Flush();
                    // Tasks count as unordered, so they share a list with bullets. Only the first
                    // item's number sets the start: "3." then "7." is one list starting at 3.
                    list = new MDBlock.List(ordered, ordered ? number : 1, []);
                    blocks.Add(list);
                }
                list.Items.Add(item);
                continue;
            }
            // Tested on the line with only its leading space removed, so quoted text keeps its
            // trailing spaces; one space after > is dropped.
            if ((m = QuoteRx().Match(line.TrimStart())).Success)
            {
                if (quote is null)
                {
                    Flush();
                    quote = new MDBlock.Quote([]);
                    blocks.Add(quote);
                }
                quote.Lines.Add(MessageFormat.Tokens(m.Groups[1].Value));
                continue;
            }
            // A plain line ends a list or quote and joins the paragraph.
            if (list is not null || quote is not null) Flush();
            para.Add(line);
        }
        Flush();
        return blocks;
    }

    /// The inline tokens of every block in order, for flattening to plain text.
    public static List<List<MessageToken>> Runs(string body)
    {
        var runs = new List<List<MessageToken>>();
        foreach (var b in Parse(body))
        {
            switch (b)
            {
                case MDBlock.Paragraph p: runs.Add(p.Inlines); break;
                case MDBlock.Heading h: runs.Add(h.Inlines); break;
                case MDBlock.List l: runs.AddRange(l.Items.Select(x => x.Content)); break;
                case MDBlock.Quote q: runs.AddRange(q.Lines); break;
                case MDBlock.Code c: runs.Add([new MessageToken.CodeBlock(c.Text)]); break;
                case MDBlock.Table t: runs.AddRange(t.Header); runs.AddRange(t.Rows.SelectMany(r => r)); break;
            }
        }
        return runs;
    }

    /// <summary>
    /// Task is tried before bullet, so "- [x] done" is a finished task, not a bullet reading "[x]
    /// done". A number too big for int makes the line no list item.
    /// </summary>
    private static (bool Ordered, int Number, MDListItem Item)? ListItem(string line)
    {
        Match m;
        if ((m = TaskRx().Match(line)).Success)
            return (false, 1, new MDListItem(m.Groups[1].Value != " ", MessageFormat.Tokens(m.Groups[2].Value)));
        if ((m = BulletRx().Match(line)).Success)
            return (false, 1, new MDListItem(null, MessageFormat.Tokens(m.Groups[1].Value)));
        if ((m = NumberRx().Match(line)).Success && int.TryParse(m.Groups[1].Value, out var n))
            return (true, n, new MDListItem(null, MessageFormat.Tokens(m.Groups[2].Value)));
        return null;
    }

    /// One leading and one trailing pipe are dropped; the rest split into trimmed cells.
    private static List<List<MessageToken>> Cells(string row)
    {
        // "| a || b |" gives the cells a, empty and b.
        if (row.StartsWith('|')) row = row[1..];
        if (row.EndsWith('|')) row = row[..^1];
        return row.Split('|').Select(c => MessageFormat.Tokens(c.Trim())).ToList();
    }

    [GeneratedRegex(@"^(-{3,}|\*{3,}|_{3,})$")]
    private static partial Regex RuleRx();
    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")]
    private static partial Regex HeadingRx();
    [GeneratedRegex(@"^\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)*\|?\s*$")]
    private static partial Regex SeparatorRx();
    [GeneratedRegex(@"^[-*+]\s+\[([ xX])\]\s*(.*)$")]
    private static partial Regex TaskRx();
    [GeneratedRegex(@"^[-*+]\s+(.*)$")]
    private static partial Regex BulletRx();
    [GeneratedRegex(@"^(\d+)[.)]\s+(.*)$")]
    private static partial Regex NumberRx();
    [GeneratedRegex(@"^>\s?(.*)$")]
    private static partial Regex QuoteRx();
}
