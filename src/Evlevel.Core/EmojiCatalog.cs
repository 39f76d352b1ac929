/*
 * Builds the emoji picker's category lists and a lookup from each emoji to its name string from
 * one static table. Search ranks emoji by that string, and Name returns the part before "|" for
 * tooltips. Table is declared first because static initializers run in text order, and Groups and
 * Names both read it.
 */
namespace Evlevel.Core;

/// A small built-in emoji table, by category: each emoji with its name, then "|" and more search words.
public static class EmojiCatalog
{
    /// <summary>
    /// Each emoji must appear only once across all categories, because ToDictionary below throws on
    /// a duplicate key and that stops the whole class from initializing. Keep names lower case:
    /// Search lowers only the query, not the table.
    /// </summary>
    private static readonly (string Title, (string Emoji, string Name)[] Items)[] Table =
    [
        ("Smileys", [
            ("😀", "grinning face|smile happy"), ("😄", "smiling face with open mouth|happy"), ("😂", "face with tears of joy|laugh"),
            ("🙂", "slightly smiling face"), ("😉", "winking face|wink"), ("😊", "smiling face with smiling eyes|blush"),
            ("😍", "smiling face with heart eyes|love"), ("😎", "smiling face with sunglasses|cool"), ("🤔", "thinking face|hmm"),
            ("😐", "neutral face"), ("😅", "grinning face with sweat|relief"), ("😢", "crying face|sad"),
            ("😭", "loudly crying face|sob"), ("😡", "pouting face|angry"), ("😴", "sleeping face|tired"),
            ("🤒", "face with thermometer|sick ill"), ("🥳", "partying face|celebrate"), ("😬", "grimacing face|awkward"),
        ]),
        ("People", [
            ("👍", "thumbs up|yes ok approve"), ("👎", "thumbs down|no"), ("👏", "clapping hands|applause"),
            ("🙌", "raising hands|hooray"), ("🙏", "folded hands|thanks please"), ("👋", "waving hand|hello bye"),
            ("💪", "flexed biceps|strong"), ("🤝", "handshake|deal agree"), ("👀", "eyes|look watching"),
            ("✌️", "victory hand|peace"), ("👌", "ok hand|perfect"), ("🤷", "person shrugging|shrug"),
        ]),
        ("Nature", [
            ("🌴", "palm tree|holiday vacation"), ("🌙", "crescent moon|night"), ("☀️", "sun|sunny"),
            ("🌧️", "cloud with rain"), ("🌈", "rainbow"), ("🌱", "seedling|plant grow"),
            ("🐶", "dog face|puppy"), ("🐱", "cat face|kitten"), ("🐛", "bug|insect"),
        ]),
        ("Food", [
            ("☕", "hot beverage|coffee tea"), ("🍕", "pizza"), ("🍔", "hamburger|burger"),
            ("🍰", "shortcake|cake"), ("🍎", "red apple|fruit"), ("🍺", "beer mug"),
        ]),
        ("Activities", [
            ("🎉", "party popper|tada celebrate"), ("🎊", "confetti ball"), ("🏆", "trophy|win"),
            ("⚽", "soccer ball|football"), ("🎮", "video game"), ("🎵", "musical note|music"),
        ]),
        ("Travel", [
            ("🚌", "bus|commute"), ("🚗", "automobile|car"), ("✈️", "airplane|flight travel"),
            ("🏡", "house with garden|home remote"), ("🏢", "office building|work"), ("🚀", "rocket|launch ship"),
        ]),
        ("Objects", [
            ("📅", "calendar|meeting date"), ("💻", "laptop|computer"), ("📌", "pushpin|pin"),
            ("📎", "paperclip|attachment"), ("🔒", "locked|lock"), ("💡", "light bulb|idea"),
            ("📝", "memo|note write"), ("🔔", "bell|notification"), ("🎧", "headphone|listen"),
        ]),
        ("Symbols", [
            ("❤️", "red heart|love"), ("✅", "check mark button|done yes"), ("❌", "cross mark|no"),
            ("🔥", "fire|hot lit"), ("⭐", "star"), ("💯", "hundred points|perfect"),
            ("⚠️", "warning|caution"), ("❓", "question mark"), ("➕", "plus"),
        ]),
    ];

    /// <summary>
    /// Category and item order follow the table. Only the emoji are kept here; the names go to the
    /// Names lookup.
    /// </summary>
    public static IReadOnlyList<(string Title, IReadOnlyList<string> Emoji)> Groups { get; } =
        Table.Select(g => (g.Title, (IReadOnlyList<string>)g.Items.Select(i => i.Emoji).ToList())).ToList();

    /// <summary>
    /// Search enumerates this dictionary and OrderBy is stable, so results within one rank come out
    /// in the dictionary's enumeration order.
    /// </summary>
    private static readonly Dictionary<string, string> Names = Table.SelectMany(g => g.Items)
        .ToDictionary(i => i.Emoji, i => i.Name);

    /// Names that start with the query, or have a word that does, come before names that only
    /// contain it.
    public static IReadOnlyList<string> Search(string query)
    {
        var q = query.Trim().ToLowerInvariant();
        // A blank query returns nothing, not the whole table.
        if (q.Length == 0) return [];
        // "|" becomes a space, so the extra search words are ranked like name words. For "lo",
        // "red heart|love" is rank 0 because the word "love" starts with it. "cloud with rain" is
        // rank 1 because it only contains "lo" inside "cloud". Rank 2 is dropped. The whole-string
        // StartsWith lets a query with a space, such as "red he", rank 0.
        return Names
            .Select(kv => (kv.Key, Words: kv.Value.Replace('|', ' ')))
            .Select(x => (x.Key, Rank: x.Words.StartsWith(q) || x.Words.Split(' ').Any(w => w.StartsWith(q)) ? 0
                : x.Words.Contains(q) ? 1 : 2))
            .Where(x => x.Rank < 2)
            .OrderBy(x => x.Rank)
            .Select(x => x.Key)
            .ToList();
    }

    /// The emoji's name for a tooltip; null for an emoji the table doesn't hold.
    public static string? Name(string emoji) => Names.TryGetValue(emoji, out var n) ? n.Split('|')[0] : null;
}
