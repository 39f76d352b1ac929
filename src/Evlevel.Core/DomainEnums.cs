namespace Evlevel.Core;

/// <summary>
/// Declaration order is the rank: CRITICAL is 0 and most urgent, LOW is 3. Reordering members
/// changes Rank and any sort built on it.
/// </summary>
public enum Priority
{
    CRITICAL,
    HIGH,
    MEDIUM,
    LOW
}

/// Card type. `Task` is the default when none is chosen.
public enum CardType
{
    Bug,
    Story,
    Epic,
    Subtask,
    ChangeRequest,
    Task
}

/// Pull-request hosting providers.
public enum PullRequestProvider
{
    GitHub,
    AzureDevOps,
    Bitbucket
}

/// Parsing + labels for priorities.
public static class Priorities
{
    public static readonly Priority[] All =
        { Priority.CRITICAL, Priority.HIGH, Priority.MEDIUM, Priority.LOW };

    /// <summary>
    /// Matching ignores case, so "high" and "High" both parse. IsDefined rejects numeric strings
    /// such as "9" that TryParse alone would accept; null or empty input gives null.
    /// </summary>
    public static Priority? Parse(string? s) =>
        Enum.TryParse<Priority>(s, true, out var p) && Enum.IsDefined(p) ? p : null;

    /// <summary>
    /// Lower means more urgent, so an ascending sort puts CRITICAL first.
    /// </summary>
    public static int Rank(this Priority p) => (int)p;

    /// Display label: "Critical", "High", "Medium", "Low".
    public static string Label(this Priority p)
    {
        var n = p.ToString();
        // Upper-cases the first letter and lower-cases the rest, so "CRITICAL" becomes "Critical".
        return n[..1] + n[1..].ToLowerInvariant();
    }
}

/// Parsing / API naming / labels / icons for card types.
public static class CardTypes
{
    /// <summary>
    /// Declaration order, with Task last.
    /// </summary>
    public static readonly CardType[] All = Enum.GetValues<CardType>();

    /// Parses an API value; unknown or absent falls back to Task.
    public static CardType Parse(string? api) =>
        (api ?? "").Replace("-", "").Replace("_", "").ToUpperInvariant() switch
        {
            "BUG" => CardType.Bug,
            "STORY" => CardType.Story,
            "EPIC" => CardType.Epic,
            "SUBTASK" => CardType.Subtask,
            "CHANGEREQUEST" => CardType.ChangeRequest,
            _ => CardType.Task,
        };

    /// The API/database value.
    public static string Api(this CardType t) =>
        t == CardType.ChangeRequest ? "CHANGE_REQUEST" : t.ToString().ToUpperInvariant();

    /// <summary>
    /// ChangeRequest is the only type whose label differs from its enum name.
    /// </summary>
    public static string Label(this CardType t) =>
        t == CardType.ChangeRequest ? "Change request" : t.ToString();

    /// Icon name per type.
    public static string Icon(this CardType t) => t switch
    {
        CardType.Bug => "bug",
        CardType.Story => "book",
        CardType.Epic => "zap",
        CardType.Subtask => "corner-down-right",
        CardType.ChangeRequest => "repeat",
        _ => "square-check",
    };
}

public static class StoryPoints
{
    /// Fibonacci scale.
    public static readonly int[] Scale = { 1, 2, 3, 5, 8, 13, 21 };
}

/// Custom list colors and list conventions.
public static class ListColors
{
    /// <summary>
    /// Names is indexed by position in this array, so both must keep the same length and order.
    /// Color wraps both ways: index 9 gives "#2f81f7", and -1 gives "#d29922".
    /// </summary>
    public static readonly string[] All =
        { "#7d8590", "#2f81f7", "#a371f7", "#39c5cf", "#3fb950", "#db6d28", "#f85149", "#d29922" };

    private static readonly string[] Names =
        { "Gray", "Blue", "Purple", "Teal", "Green", "Orange", "Red", "Yellow" };

    /// Color for a list's index, so colors stay stable. Wraps around.
    public static string Color(int i) => All[((i % All.Length) + All.Length) % All.Length];

    /// Display name of a color, falling back to the hex.
    public static string Name(string hex)
    {
        // Ignores case, so "#2F81F7" still resolves to "Blue".
        var i = Array.FindIndex(All, h => h.Equals(hex, StringComparison.OrdinalIgnoreCase));
        return i >= 0 ? Names[i] : hex;
    }
}

/// List-title conventions. A list whose title says "Done" counts as completed work.
public static class ListKind
{
    public static bool IsDone(string? title)
    {
        // A null title counts as not done. Matching is on substrings in any case, so "Shipped this
        // week" counts.
        var t = (title ?? "").ToLowerInvariant();
        return t.Contains("done") || t.Contains("complete") || t.Contains("shipped");
    }
}
