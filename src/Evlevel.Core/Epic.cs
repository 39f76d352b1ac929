using System;
using System.Text.Json.Serialization;

namespace Evlevel.Core;

/// <summary>An epic. Cards hang off it via epic_id; it arrives with _count
/// rather than the cards themselves.</summary>
public sealed class Epic
{
    public string  Id          { get; set; } = "";
    public string  Title       { get; set; } = "";
    public string? Description { get; set; }
    public string? Color       { get; set; }
    public string  Status      { get; set; } = "OPEN";
    public DateTimeOffset? StartDate  { get; set; }
    public DateTimeOffset? TargetDate { get; set; }
    /// <summary>0–100, or null.</summary>
    public int? Progress { get; set; }
    /// <summary>
    /// Maps the "_count" JSON field; it stays null when the payload leaves the field out.
    /// </summary>
    [JsonPropertyName("_count")] public CardCounts? Count { get; set; }

    /// <summary>
    /// StatusLabel recognises these values; any other one gets the generic capitalising rule.
    /// </summary>
    public static readonly string[] Statuses = ["OPEN", "IN_PROGRESS", "DONE", "CANCELLED"];
    /// <summary>
    /// Turns "CANCELLED" into "Cancelled" by keeping the first letter and lowering the rest; an
    /// empty string throws on the slice.
    /// </summary>
    public static string StatusLabel(string s) =>
        s == "IN_PROGRESS" ? "In progress" : s[..1] + s[1..].ToLowerInvariant();
}
