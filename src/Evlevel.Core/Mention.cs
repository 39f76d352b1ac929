using System.Linq;

namespace Evlevel.Core;

/// <summary>"@name" autocomplete: extract the live query (text after the last @, unbroken)
/// and insert "@name " on pick.</summary>
public static class Mention
{
    public static string? Query(string text)
    {
        var at = text.LastIndexOf('@');
        if (at < 0) return null;
        // An "@" glued to a preceding non-space character, as in an email address, starts no
        // mention; returns null so no list shows.
        if (at > 0 && !char.IsWhiteSpace(text[at - 1])) return null;
        var q = text[(at + 1)..];
        // Null once the query holds a newline, runs past 30 chars or begins with a space; "@ ann"
        // is not a mention.
        return q.Contains('\n') || q.Length > 30 || q.StartsWith(' ') ? null : q;
    }

    public static string Insert(string name, string text)
    {
        var at = text.LastIndexOf('@');
        // Drops everything from the last "@" on, so "hi @an" becomes "hi @Ann ".
        return at >= 0 ? text[..at] + "@" + name + " " : text + "@" + name + " ";
    }

    /// <summary>Prefix match over the whole display name or any of its words.</summary>
    public static List<T> Matches<T>(
        IEnumerable<T> people, Func<T, string> name, string query, int limit = 6)
    {
        var q = query.ToLowerInvariant();
        // An empty query lists everyone, capped by limit.
        var hits = q.Length == 0 ? people : people.Where(p =>
        {
            var n = name(p).ToLowerInvariant();
            return n.StartsWith(q) || n.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(w => w.StartsWith(q));
        });
        return hits.Take(limit).ToList();
    }
}
