/*
 * Turns an activity event's type code plus its old and new values into a short English phrase,
 * such as renamed it to “Plan”. Describe picks the phrase by exact match on the type string. It
 * calls the helpers below to quote names, capitalise priority words and format stored dates. Any
 * unknown type falls back to the code itself, with dots and underscores turned into spaces.
 */
using System.Globalization;

namespace Evlevel.Core;

/// The plain-language description of an activity event.
public static class ActivityText
{
    /// <summary>
    /// Either value may be null, and each arm supplies its own wording for that case; for example,
    /// assignee.removed tries old, then new, then "someone". An unmatched type such as
    /// "board.renamed_x" becomes "board renamed x".
    /// </summary>
    public static string Describe(string type, string? old, string? @new) => type switch
    {
        "card.created"                 => "created this card",
        "card.title_changed"           => $"renamed it to {Quote(@new)}",
        "card.description_changed"     => "updated the description",
        "card.moved"                   => $"moved it from {old ?? "a list"} to {@new ?? "another list"}",
        "card.priority_changed"        => $"changed priority {(old == null ? "" : $"from {Capitalize(old)} ")}to {Capitalize(@new ?? "none")}",
        "card.due_date_changed"        => @new == null ? "removed the due date" : $"set the due date to {FormatDate(@new)}",
        "card.start_date_changed"      => @new == null ? "removed the start date" : $"set the start date to {FormatDate(@new)}",
        "card.estimate_changed"        => $"changed the estimate to {(@new == null ? "none" : @new + "h")}",
        "card.type_changed"            => $"changed the type to {CardTypes.Label(CardTypes.Parse(@new))}",
        "card.archived"                => "archived this card",
        "card.unarchived"              => "restored this card",
        "card.completed"               => "marked it complete",
        "card.uncompleted"             => "reopened it",
        "card.deleted"                 => "deleted this card",
        "card.submitted_for_approval"  => "submitted it for approval",
        "card.approved"                => @new == null ? "approved it" : $"approved it: {@new}",
        "card.rejected"                => @new == null ? "rejected it" : $"rejected it: {@new}",
        "card.recurrence_spawned"      => "created the next recurrence",
        "assignee.added"               => $"assigned {@new ?? "someone"}",
        "assignee.removed"             => $"unassigned {old ?? @new ?? "someone"}",
        "label.added"                  => $"added label {Quote(@new)}",
        "label.removed"                => $"removed label {Quote(@new ?? old)}",
        "comment.added"                => "commented",
        "comment.edited"               => "edited a comment",
        "comment.deleted"              => "deleted a comment",
        "checklist.item_completed"     => $"completed {Quote(@new ?? old)}",
        "checklist.item_uncompleted"   => $"unchecked {Quote(@new ?? old)}",
        "release.linked"               => $"added it to release {Quote(@new)}",
        "release.unlinked"             => $"removed it from release {Quote(old ?? @new)}",
        "blocker.added"                => $"marked it blocked by {Quote(@new)}",
        "blocker.removed"              => $"removed blocker {Quote(old ?? @new)}",
        _                              => type.Replace('.', ' ').Replace('_', ' '),
    };

    /// <summary>
    /// Wraps the value in typographic curly quotes; null gives an empty string, not a pair of empty
    /// quotes.
    /// </summary>
    internal static string Quote(string? s) => s == null ? "" : $"“{s}”";

    /// <summary>
    /// Title-cases one word using the invariant culture, so "HIGH" and "high" both become "High";
    /// an empty string is returned unchanged.
    /// </summary>
    internal static string Capitalize(string s) => s.Length == 0 ? s : s[..1].ToUpperInvariant() + s[1..].ToLowerInvariant();

    /// <summary>
    /// Only strings containing a colon, meaning they have a time part, are moved to local time. A
    /// date-only value parses as UTC midnight, and converting it in a zone behind UTC would show
    /// the previous day. The output uses the current culture's month names in the "d MMM yyyy"
    /// pattern.
    /// </summary>
    internal static string FormatDate(string? s)
    {
        // Null means the date was cleared.
        if (s == null) return "none";
        // A string without an offset is read as UTC and then shown in local time; a date with no
        // time part is shown as that day. Unparseable input is returned as given.
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? (s.Contains(':') ? d.ToLocalTime() : d).ToString("d MMM yyyy", CultureInfo.CurrentCulture)
            : s;
    }
}
