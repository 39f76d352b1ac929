namespace Evlevel.Core;

using System.Text.RegularExpressions;

/// <summary>Inline markup for chat messages.</summary>
public static partial class MessageFormat
{
    /// <summary>Inline markup: code, mentions, bold, italic, strike and links. Order decides precedence.</summary>
    [GeneratedRegex(@"```([\s\S]+?)```|`([^`\n]+)`|<@([A-Za-z0-9_-]+)>|<!(channel|here)>|<!group:([A-Za-z0-9_-]+)>|\[([^\]\n]+)\]\(((?:https?://|mailto:)[^\s)]+)\)|\*\*([^*\n]+)\*\*|(?<![A-Za-z0-9_])__([^_\n]+)__(?![A-Za-z0-9_])|~~([^~\n]+)~~|~([^~\n]+)~|(?<![A-Za-z0-9])_([^_\n]+)_(?![A-Za-z0-9])|(?<![*A-Za-z0-9])\*(?![\s*])([^*\n]+?)(?<!\s)\*(?![*A-Za-z0-9])|(https?://[^\s<>()]+[^\s<>().,;:!?""])")]
    private static partial Regex Pattern();

    // Split a message body into markdown tokens, keeping the plain-text gaps between them.
    public static List<MessageToken> Tokens(string body)
    {
        var tokens = new List<MessageToken>();
        var at = 0;
        foreach (Match m in Pattern().Matches(body))
        {
            // Text between matches, and before the first, is kept as plain text, so joining every
            // token's text gives back the body without its markup.
            if (m.Index > at) tokens.Add(new MessageToken.Text(body[at..m.Index]));
            // Only newlines are trimmed from a fenced block, so indentation on its first line
            // survives.
            if (GroupText(1) is { } block) tokens.Add(new MessageToken.CodeBlock(block.Trim('\n', '\r')));
            else if (GroupText(2) is { } code) tokens.Add(new MessageToken.Code(code));
            else if (GroupText(3) is { } userId) tokens.Add(new MessageToken.Mention(userId));
            else if (GroupText(4) is { } all) tokens.Add(new MessageToken.Broadcast(all));
            else if (GroupText(5) is { } groupId) tokens.Add(new MessageToken.Group(groupId));
            else if (GroupText(6) is { } label && GroupText(7) is { } url) tokens.Add(new MessageToken.NamedLink(label, url));
            else if ((GroupText(8) ?? GroupText(9)) is { } b) tokens.Add(new MessageToken.Bold(b));
            else if ((GroupText(10) ?? GroupText(11)) is { } s) tokens.Add(new MessageToken.Strike(s));
            else if ((GroupText(12) ?? GroupText(13)) is { } i) tokens.Add(new MessageToken.Italic(i));
            else if (GroupText(14) is { } link) tokens.Add(new MessageToken.Link(link));
            // Matches never overlap, so the next gap starts right after this one.
            at = m.Index + m.Length;

            // An alternative that did not take part in the match yields null, so only the branch
            // that matched produces a token.
            string? GroupText(int index) => m.Groups[index].Success ? m.Groups[index].Value : null;
        }
        // Text after the last match; an empty body gives an empty list.
        if (at < body.Length) tokens.Add(new MessageToken.Text(body[at..]));
        return tokens;
    }

    // The markup flattened to its readable text — the line a notification shows.
    public static string Plain(string body, Func<string, string> name) =>
        string.Join(" ", string.Concat(MessageMarkdown.Runs(body)
            .SelectMany(r => r.Append(new MessageToken.Text(" ")))
            .Select(t => t switch
            {
                MessageToken.Text x => x.Value,
                MessageToken.Bold x => x.Value,
                MessageToken.Italic x => x.Value,
                MessageToken.Strike x => x.Value,
                MessageToken.Code x => x.Value,
                MessageToken.CodeBlock x => x.Value,
                MessageToken.Link x => x.Value,
                MessageToken.NamedLink x => x.Label,
                MessageToken.Mention x => "@" + name(x.UserId),
                MessageToken.Broadcast x => "@" + x.Value,
                MessageToken.Group => "@group",
                _ => "",
            }))
        .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    // Turn "@" mentions in plain text into their storage tokens, so a message you type
    // out — or paste in — arrives as an @mention and notifies the right people.
    public static string EncodeMentions(string text, IEnumerable<(string Id, string Name)> people,
        IEnumerable<(string Id, string Name)>? groups = null)
    {
        // Longest names go first, so "@Ann Lee" is replaced before "@Ann" can take a prefix of it.
        var s = text;
        foreach (var (id, name) in people.Where(p => p.Name.Length > 0).OrderByDescending(p => p.Name.Length))
            s = ReplaceWord(s, "@" + name, $"<@{id}>");
        // Group references resolve before @channel/@here, so a group literally named "channel" still wins.
        foreach (var (id, name) in (groups ?? []).Where(g => g.Name.Length > 0).OrderByDescending(g => g.Name.Length))
            s = ReplaceWord(s, "@" + name, $"<!group:{id}>");
        // Runs after names and groups, so a person or group named "channel" is encoded as that
        // person or group, not as a broadcast.
        s = ReplaceWord(s, "@channel", "<!channel>");
        return ReplaceWord(s, "@here", "<!here>");
    }

    /// <summary>
    /// Same mention syntax as in Pattern, but without the other markup, so only mention tokens are
    /// rewritten.
    /// </summary>
    [GeneratedRegex(@"<@([A-Za-z0-9_-]+)>|<!(channel|here)>|<!group:([A-Za-z0-9_-]+)>")]
    private static partial Regex MentionPattern();

    // The stored body with mentions rewritten as plain "@name" — what the message box shows while you edit.
    // Resolves a person's current name; groups likewise, falling back to "group" if the group is gone.
    public static string Editable(string body, Func<string, string> name, Func<string, string?> group) =>
        MentionPattern().Replace(body, m =>
            m.Groups[1].Success ? "@" + name(m.Groups[1].Value)
            : m.Groups[2].Success ? "@" + m.Groups[2].Value
            : "@" + (group(m.Groups[3].Value) ?? "group"));

    // Replace a whole @word — letters, digits, - and _ right after it mean it's a longer word.
    private static string ReplaceWord(string s, string word, string rep) =>
        Regex.Replace(s, Regex.Escape(word) + @"(?![A-Za-z0-9_-])", rep.Replace("$", "$$"));
}
