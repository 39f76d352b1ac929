using System.Collections.Generic;
using System.Linq;

namespace Evlevel.Core;

/// <summary>
/// Predefined board blueprints.
/// </summary>
public sealed record BoardTemplate(string Id, string Name, string Icon, string[] Lists)
{
    /// <summary>The full template index. The first entry, "blank", yields an empty board.</summary>
    public static readonly BoardTemplate[] All =
    [
        new("blank", "Blank", "board", []),
        new("software", "Software Dev", "sliders", ["Backlog", "Todo", "In Progress", "Review", "Done"]),
        new("product", "Product Launch", "send", ["Research", "Planning", "Development", "QA", "Launched"]),
        new("marketing", "Marketing", "megaphone", ["Ideas", "In Review", "Approved", "In Progress", "Published"]),
        new("bugs", "Bug Tracker", "bug", ["Reported", "Triaged", "In Progress", "Fixed", "Closed"]),
    ];

    /// <summary>Title and colour of each built-in list, the colour chosen by its position.</summary>
    public IEnumerable<(string Title, string Color)> ListSpecs =>
        Lists.Select((t, i) => (t, ListColors.Color(i)));
}
