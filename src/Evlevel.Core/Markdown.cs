/*
 * Parses a card description as line-based Markdown. Blocks scans the lines once into headings,
 * tasks, bullets, numbered items, quotes, dividers, fenced code and paragraphs. Inline splits a
 * block's text into styled runs, and ToggleTask rewrites one checkbox in the raw text. Task blocks
 * carry their source line index, which is the value ToggleTask expects, so a box can be flipped by
 * editing the text and parsing it again.
 */
using System.Text.RegularExpressions;

namespace Evlevel.Core;

/// <summary>Block-level model for the description: the lines you wrote are the lines rendered, so the saved
/// text is the authored text. We never hold a rich tree we'd have to serialise back out.</summary>
public static partial class Markdown
{
    public static List<MarkdownBlock> Blocks(string text)
    {
        var output = new List<MarkdownBlock>();
        // para gathers consecutive plain lines; code is non-null only while inside a fence and
        // acts as the mode flag.
        List<string>? para = null;
        List<string>? code = null;
        // Emits the pending paragraph, joining its trimmed lines with newlines, then empties it.
        // It is called before every other block, so a paragraph never spans one.
        void Flush() { if (para is { Count: > 0 }) { output.Add(new MarkdownBlock.Paragraph(string.Join("\n", para))); para.Clear(); } }

        // Splitting after CRLF normalisation gives the same line count as ToggleTask's split on
        // '\n', so the indices stored in Task blocks line up.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var trimmed = line.Trim();
            // Any line that starts with three backticks toggles the fence, so text after the
            // opening backticks, such as a language name, is dropped.
            if (trimmed.StartsWith("```"))
            {
                if (code != null) { output.Add(new MarkdownBlock.Code(string.Join("\n", code))); code = null; }
                else { Flush(); code = new List<string>(); }
                continue;
            }
            // Inside a fence the untrimmed line is kept, preserving its indentation, and no other
            // rule applies.
            if (code != null) { code.Add(line); continue; }
            if (trimmed.Length == 0) { Flush(); continue; }
            if (trimmed is "---" or "***") { Flush(); output.Add(new MarkdownBlock.Divider()); continue; }

            Match m;
            // Whitespace is required after the hashes, so "#tag" stays paragraph text and seven
            // hashes fail the 1–6 limit.
            if ((m = HeadingRx().Match(trimmed)).Success) { Flush(); output.Add(new MarkdownBlock.Heading(m.Groups[1].Length, m.Groups[2].Value)); continue; }
            // This test must run before the bullet test, because "- [ ] item" also matches
            // BulletRx; both x and X count as checked.
            if ((m = TaskRx().Match(trimmed)).Success) { Flush(); output.Add(new MarkdownBlock.Task(m.Groups[1].Value != " ", m.Groups[2].Value, i)); continue; }
            if ((m = BulletRx().Match(trimmed)).Success) { Flush(); output.Add(new MarkdownBlock.Bullet(m.Groups[1].Value)); continue; }
            if ((m = NumberRx().Match(trimmed)).Success) { Flush(); output.Add(new MarkdownBlock.Numbered(m.Groups[1].Value, m.Groups[2].Value)); continue; }
            // Only one '>' is removed, so "> > nested" yields "> nested".
            if (trimmed.StartsWith('>')) { Flush(); output.Add(new MarkdownBlock.Quote(trimmed[1..].Trim())); continue; }

            para ??= new List<string>();
            para.Add(trimmed);
        }
        // An unclosed fence at the end still becomes a code block rather than being lost.
        if (code != null) output.Add(new MarkdownBlock.Code(string.Join("\n", code)));
        Flush();
        return output;
    }

    /// Flip the checkbox on a given source line. It is a pure text edit.
    public static string ToggleTask(string text, int line)
    {
        var lines = text.Split('\n');
        // An out-of-range line leaves the text unchanged.
        if (line < 0 || line >= lines.Length) return text;
        var l = lines[line];
        int at;
        // An unchecked box is looked for first. Only if there is none is a checked one, in either
        // case, turned back to "[ ]". Only the first match on the line is edited.
        if ((at = l.IndexOf("[ ]", StringComparison.Ordinal)) >= 0) lines[line] = l[..at] + "[x]" + l[(at + 3)..];
        else if ((at = l.IndexOf("[x]", StringComparison.OrdinalIgnoreCase)) >= 0) lines[line] = l[..at] + "[ ]" + l[(at + 3)..];
        return string.Join("\n", lines);
    }

    /// Inline pass: `code`, **bold**, *italic*/_italic_, [label](url) and bare URLs. Nested emphasis is not
    /// supported.
    public static List<InlineRun> Inline(string s)
    {
        var runs = new List<InlineRun>();
        int last = 0;
        // Matches are non-overlapping and run left to right; at a given position the first
        // alternative in the pattern wins. For "see **x** now" the runs are "see ", bold "x" and "
        // now".
        foreach (Match m in InlineRx().Matches(s))
        {
            if (m.Index > last) runs.Add(new InlineRun(s[last..m.Index]));
            if (m.Groups["code"].Success) runs.Add(new InlineRun(m.Groups["code"].Value, Code: true));
            else if (m.Groups["bold"].Success) runs.Add(new InlineRun(m.Groups["bold"].Value, Bold: true));
            else if (m.Groups["bold2"].Success) runs.Add(new InlineRun(m.Groups["bold2"].Value, Bold: true));
            else if (m.Groups["it"].Success) runs.Add(new InlineRun(m.Groups["it"].Value, Italic: true));
            else if (m.Groups["it2"].Success) runs.Add(new InlineRun(m.Groups["it2"].Value, Italic: true));
            else if (m.Groups["label"].Success) runs.Add(new InlineRun(m.Groups["label"].Value, Link: m.Groups["url"].Value));
            else if (m.Groups["bare"].Success) runs.Add(new InlineRun(m.Groups["bare"].Value, Link: m.Groups["bare"].Value));
            last = m.Index + m.Length;
        }
        // Adds any plain text after the last match; an empty input gives an empty list.
        if (last < s.Length) runs.Add(new InlineRun(s[last..]));
        return runs;
    }

    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")]
    private static partial Regex HeadingRx();
    [GeneratedRegex(@"^[-*+]\s+\[([ xX])\]\s*(.*)$")]
    private static partial Regex TaskRx();
    [GeneratedRegex(@"^[-*+]\s+(.*)$")]
    private static partial Regex BulletRx();
    /// <summary>
    /// Accepts "1." or "1)" and keeps the number text as written.
    /// </summary>
    [GeneratedRegex(@"^(\d+)[.)]\s+(.*)$")]
    private static partial Regex NumberRx();
    /// <summary>
    /// The italic lookarounds reject a word character just before or after the markers, so
    /// snake_case names like a_b_c stay plain. Bare URLs end at whitespace or a ')'.
    /// </summary>
    [GeneratedRegex(@"`(?<code>[^`]+)`|\*\*(?<bold>[^*]+)\*\*|__(?<bold2>[^_]+)__|(?<![\w*])\*(?<it>[^*\s][^*]*)\*(?!\w)|(?<!\w)_(?<it2>[^_\s][^_]*)_(?!\w)|\[(?<label>[^\]]+)\]\((?<url>[^)\s]+)\)|(?<bare>https?://[^\s)]+)")]
    private static partial Regex InlineRx();
}
