using System.Text;
using System.Text.RegularExpressions;

namespace Evlevel.Core;

/// The line under a conversation that says who is typing.
public static class TypingText
{
    public static string For(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => $"{names[0]} is typing…",
        2 => $"{names[0]} and {names[1]} are typing…",
        3 => $"{names[0]}, {names[1]} and {names[2]} are typing…",
        _ => "Several people are typing…",
    };
}

/// The app's own author in chat: it writes the app conversation and never appears in People.
public static class ChatEmbed
{
    public const string BotUserId = "evlevel";
}

/// How long a status stays.
public static class StatusExpiry
{
    public static readonly (string value, string label)[] Options =
    [
        ("30m", "30 minutes"), ("1h", "1 hour"), ("4h", "4 hours"),
        ("today", "Today"), ("week", "This week"), ("never", "Don’t clear"),
    ];

    /// The moment a status set now clears: a span, local midnight, the next Monday, or never.
    public static DateTimeOffset? For(string value, DateTimeOffset now)
    {
        var midnight = new DateTimeOffset(now.LocalDateTime.Date.AddDays(1));
        return value switch
        {
            "30m" => now.AddMinutes(30),
            "1h" => now.AddHours(1),
            "4h" => now.AddHours(4),
            "today" => midnight,
            "week" => new DateTimeOffset(now.LocalDateTime.Date.AddDays(7 - ((int)now.LocalDateTime.DayOfWeek + 6) % 7)),
            _ => null,
        };
    }
}

/// Finding people by what someone typed: a name, an @handle or an e-mail.
public static class PeopleMatch
{
    public static string Query(string? text)
    {
        var q = (text ?? "").Trim();
        return q.StartsWith('@') ? q[1..] : q;
    }

    /// The name or any word of it starts with the query, or the e-mail contains it.
    public static bool Matches(string? query, string? name, string? email)
    {
        var q = Query(query).ToLowerInvariant();
        if (q.Length == 0) return true;
        var n = (name ?? "").ToLowerInvariant();
        return n.StartsWith(q) || n.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(w => w.StartsWith(q)) ||
               (email ?? "").ToLowerInvariant().Contains(q);
    }

    /// The person a typed entry names: the whole name, a word of it, the name without spaces or the
    /// e-mail's local part; the first match wins.
    public static T? Existing<T>(string text, IEnumerable<T> people, Func<T, string?> name, Func<T, string?> email) where T : class
    {
        var t = text.Trim().TrimStart('@').ToLowerInvariant();
        if (t.Length == 0) return null;
        return people.FirstOrDefault(p =>
        {
            var n = (name(p) ?? "").ToLowerInvariant();
            var local = (email(p) ?? "").ToLowerInvariant().Split('@')[0];
            return n == t || n.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(t) ||
                   n.Replace(" ", "") == t || (local.Length > 0 && local == t);
        });
    }
}

/// A channel name as it is stored: lower case, words joined by "-".
public static partial class ChannelSlug
{
    public static string Make(string name)
    {
        var sb = new StringBuilder();
        foreach (var c in name.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c) || c is '-' or '_') sb.Append(c);
            else if (char.IsWhiteSpace(c) || char.IsPunctuation(c) || char.IsSeparator(c)) sb.Append('-');
        }
        var s = Dashes().Replace(sb.ToString(), "-").Trim('-');
        return s.Length > 80 ? s[..80].Trim('-') : s;
    }

    [GeneratedRegex("-{2,}")]
    private static partial Regex Dashes();
}

/// The "@name" being typed before the caret, as Mention.Query finds it, with where it starts.
public static class MentionQuery
{
    public static (int start, string query)? Find(string textBeforeCaret) =>
        Mention.Query(textBeforeCaret) is { } q ? (textBeforeCaret.LastIndexOf('@'), q.ToLowerInvariant()) : null;
}

/// Languages offered for a code block; the value follows the opening fence.
public static class CodeLanguages
{
    public static readonly IReadOnlyList<(string Value, string Label)> All =
    [
        ("", "Plain text"), ("bash", "Bash"), ("csharp", "C#"), ("css", "CSS"), ("go", "Go"), ("html", "HTML"),
        ("java", "Java"), ("javascript", "JavaScript"), ("json", "JSON"), ("kotlin", "Kotlin"), ("python", "Python"),
        ("ruby", "Ruby"), ("rust", "Rust"), ("sql", "SQL"), ("swift", "Swift"), ("typescript", "TypeScript"), ("yaml", "YAML"),
    ];
}

/// The parts of a search result to highlight: every term of the query, sorted and merged.
public static class SearchHighlight
{
    public static IReadOnlyList<(int Start, int Length)> Ranges(string text, string? query)
    {
        var hits = new List<(int Start, int End)>();
        foreach (var term in (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            for (var at = text.IndexOf(term, StringComparison.OrdinalIgnoreCase); at >= 0;
                 at = text.IndexOf(term, at + 1, StringComparison.OrdinalIgnoreCase))
                hits.Add((at, at + term.Length));
        var merged = new List<(int Start, int End)>();
        foreach (var h in hits.OrderBy(h => h.Start))
        {
            if (merged.Count > 0 && h.Start <= merged[^1].End)
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, h.End));
            else merged.Add(h);
        }
        return merged.Select(r => (r.Start, r.End - r.Start)).ToList();
    }
}

/// The cards a message links to on this web app, as "/board?card=id" links.
public static partial class CardLinks
{
    public static IReadOnlyList<string> Ids(string body, string webHost)
    {
        var ids = new List<string>();
        foreach (Match m in UrlRx().Matches(body))
        {
            if (!Uri.TryCreate(m.Value, UriKind.Absolute, out var u) ||
                !string.Equals(u.Host, webHost, StringComparison.OrdinalIgnoreCase)) continue;
            var card = u.Query.TrimStart('?').Split('&')
                .Select(p => p.Split('=', 2))
                .FirstOrDefault(p => p.Length == 2 && p[0] == "card") is { } kv ? Uri.UnescapeDataString(kv[1]) : "";
            if (card.Length > 0 && !ids.Contains(card)) ids.Add(card);
        }
        return ids;
    }

    [GeneratedRegex(@"https?://[^\s<>()\[\]]+")]
    private static partial Regex UrlRx();
}
