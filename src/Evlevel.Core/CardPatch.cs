/*
 * Builds the JSON body for a card update by chaining setters. Each setter writes one value under
 * the API's field name into the shared Body and returns the same instance, and ToString yields
 * that body as text.
 */
namespace Evlevel.Core;

/// <summary>The card-level fields a PATCH can carry. The API update takes many fields in one body; this
/// is the strongly-named wrapper so callers stop hand-building JSON.</summary>
public sealed class CardPatch
{
    /// <summary>
    /// Keys are added only by the setters below, so a field is written only if its setter was
    /// called.
    /// </summary>
    public JsonBody Body { get; } = new();
    public CardPatch Title(string v) { Body["title"] = v; return this; }
    public CardPatch Description(string v) { Body["description"] = v; return this; }
    /// <summary>
    /// Sends the enum member's name, not its numeric value.
    /// </summary>
    public CardPatch Priority(Priority v) { Body["priority"] = v.ToString(); return this; }
    public CardPatch Type(CardType v) { Body["type"] = CardTypes.Api(v); return this; }
    public CardPatch Archived(bool v) { Body["isArchived"] = v; return this; }
    /// <summary>
    /// Null stores an explicit null under the key instead of a timestamp; otherwise Json.Iso
    /// formats the value.
    /// </summary>
    public CardPatch Due(DateTimeOffset? v) { Body["dueDate"] = v == null ? null : Json.Iso(v.Value); return this; }
    public CardPatch Start(DateTimeOffset? v) { Body["startDate"] = v == null ? null : Json.Iso(v.Value); return this; }
    public CardPatch Completed(DateTimeOffset? v) { Body["completedAt"] = v == null ? null : Json.Iso(v.Value); return this; }
    public CardPatch Points(int? v) { Body["storyPoints"] = v; return this; }
    public CardPatch Estimate(int? v) { Body["estimate"] = v; return this; }
    public CardPatch TimeSpent(int? v) { Body["timeSpent"] = v; return this; }
    /// <summary>
    /// A null rule stores null; otherwise the rule's own ToJson output is nested under
    /// recurrenceRule.
    /// </summary>
    public CardPatch Recurrence(RecurrenceRule? v) { Body["recurrenceRule"] = v?.ToJson(); return this; }
    public override string ToString() => Body.ToString();
}
