/*
 * Block-level Markdown content as nested record kinds, each carrying inline token lists or list
 * items for its own shape.
 */
using System.Collections.Generic;

namespace Evlevel.Core;

public abstract record MDBlock {
    public sealed record Paragraph(List<MessageToken> Inlines) : MDBlock;

    public sealed record Heading(int Level, List<MessageToken> Inlines) : MDBlock;

    public sealed record List(bool Ordered, int Start, System.Collections.Generic.List<MDListItem> Items) : MDBlock;

    public sealed record Quote(System.Collections.Generic.List<System.Collections.Generic.List<MessageToken>> Lines) : MDBlock;

    public sealed record Code(string Text, string Lang) : MDBlock;

    public sealed record Rule() : MDBlock;

    /// <summary>
    /// Header holds one token list per cell; each row is a list of cells, each cell its own token
    /// list.
    /// </summary>
    public sealed record Table(System.Collections.Generic.List<System.Collections.Generic.List<MessageToken>> Header, System.Collections.Generic.List<System.Collections.Generic.List<System.Collections.Generic.List<MessageToken>>> Rows) : MDBlock;
}
