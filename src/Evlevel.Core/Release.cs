using System;
using System.Collections.Generic;

namespace Evlevel.Core;

/// <summary>
/// A release — a milestone with its scope. Cards hang off it via their own
/// release_id.
/// </summary>
public sealed class Release
{
    public string  Id          { get; set; } = "";
    public string  Name        { get; set; } = "";
    public string? Version     { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Defaults to the first entry in Statuses.
    /// </summary>
    public string  Status      { get; set; } = "DRAFT";
    public DateTimeOffset? TargetDate { get; set; }

    public List<ReleaseCard>? Cards { get; set; }

    /// <summary>One card assigned to this release.</summary>
    public sealed class ReleaseCard
    {
        public string CardId { get; set; } = "";
        public CardRef? Card { get; set; }
    }

    public static readonly string[] Statuses = ["DRAFT", "RC", "SHIPPED"];
    /// <summary>
    /// Special-cases the abbreviation, because the generic rule would render it as "Rc"; an empty
    /// status throws.
    /// </summary>
    public static string StatusLabel(string s) =>
        s == "RC" ? "Release candidate" : s[..1] + s[1..].ToLowerInvariant();
}
