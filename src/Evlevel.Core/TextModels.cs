namespace Evlevel.Core;

/// One piece of a chat message's inline markup.
public abstract record MessageToken
{
    public sealed record Text(string Value) : MessageToken;
    public sealed record Bold(string Value) : MessageToken;
    public sealed record Italic(string Value) : MessageToken;
    public sealed record Strike(string Value) : MessageToken;
    public sealed record Code(string Value) : MessageToken;
    public sealed record CodeBlock(string Value) : MessageToken;
    public sealed record Link(string Value) : MessageToken;
    public sealed record NamedLink(string Label, string Url) : MessageToken;
    public sealed record Mention(string UserId) : MessageToken;
    /// "channel" or "here".
    public sealed record Broadcast(string Value) : MessageToken;
    public sealed record Group(string Id) : MessageToken;
}

/// A block of a card description; Task keeps its source line so it can be toggled.
public abstract record MarkdownBlock
{
    public sealed record Paragraph(string Text) : MarkdownBlock;
    public sealed record Heading(int Level, string Text) : MarkdownBlock;
    public sealed record Bullet(string Text) : MarkdownBlock;
    public sealed record Numbered(string Number, string Text) : MarkdownBlock;
    public sealed record Task(bool Done, string Text, int Line) : MarkdownBlock;
    public sealed record Quote(string Text) : MarkdownBlock;
    public sealed record Code(string Text) : MarkdownBlock;
    public sealed record Divider() : MarkdownBlock;
}

/// A styled run of description text; a run with a Link is a link.
public sealed record InlineRun(string Text, bool Bold = false, bool Italic = false, bool Code = false, string? Link = null);
