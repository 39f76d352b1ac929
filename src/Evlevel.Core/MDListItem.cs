/*
 * Holds one list item as an optional checked flag plus its message tokens, built and deconstructed
 * positionally.
 */
using System.Collections.Generic;

namespace Evlevel.Core;

public sealed record MDListItem
{
    public MDListItem(bool? Checked, List<MessageToken> Content)
    {
        this.Checked = Checked;
        this.Content = Content;
    }

    public bool? Checked { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so items with separate but identical token
    /// lists are unequal.
    /// </summary>
    public List<MessageToken> Content { get; init; }

    public void Deconstruct(out bool? Checked, out List<MessageToken> Content)
    {
        Checked = this.Checked;
        Content = this.Content;
    }
}
