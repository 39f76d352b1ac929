/*
 * Checks the pure text helpers in Evlevel.Core by passing fixed strings to each one and comparing
 * the result with an expected value. The helpers covered are chat tokens and blocks, plain text,
 * mention encoding, search ranges, card links, naming helpers and status expiry, plus the separate
 * description markdown. No test shares state with another, and token and block results are
 * compared by value.
 */
using Evlevel.Core;
using T = Evlevel.Core.MessageToken;

namespace Evlevel.Tests.Core;

public class ChatMarkupTests
{
    [Fact]
    public void Tokens_split_inline_markup_and_keep_the_gaps()
    {
        // The expected tokens keep every space between markup as its own Text token, and the final
        // "." is split off so it is not part of the bare link.
        Assert.Equal(
            new MessageToken[] { new T.Text("Hi "), new T.Bold("b"), new T.Text(" "), new T.Mention("u1"), new T.Text(" "),
                new T.Broadcast("here"), new T.Text(" "), new T.Group("g1"), new T.Text(" "), new T.NamedLink("x", "https://a.b"),
                new T.Text(" "), new T.Strike("s"), new T.Text(" "), new T.Code("c"), new T.Text(" "), new T.Link("https://x.y/z"), new T.Text(".") },
            MessageFormat.Tokens("Hi **b** <@u1> <!here> <!group:g1> [x](https://a.b) ~~s~~ `c` https://x.y/z."));
    }

    [Fact]
    public void Blocks_cover_code_lists_quotes_tables_and_paragraphs()
    {
        // Two adjacent lines join into one paragraph and the blank line ends it. The checkbox
        // items and the "3." item come back as two separate List blocks.
        var blocks = MessageMarkdown.Parse("# Title\nline one\nline two\n\n- [x] done\n- [ ] open\n3. three\n> quoted\n---\n| A | B |\n|---|---|\n| 1 | |\n```js\nlet x;\n  y\n```");
        Assert.Collection(blocks,
            b => Assert.Equal(1, Assert.IsType<MDBlock.Heading>(b).Level),
            b => Assert.Equal([new T.Text("line one\nline two")], Assert.IsType<MDBlock.Paragraph>(b).Inlines),
            b => Assert.Equal(new bool?[] { true, false }, Assert.IsType<MDBlock.List>(b).Items.Select(i => i.Checked)),
            b => Assert.Equal((true, 3), (Assert.IsType<MDBlock.List>(b).Ordered, ((MDBlock.List)b).Start)),
            b => Assert.Equal([new T.Text("quoted")], Assert.Single(Assert.IsType<MDBlock.Quote>(b).Lines)),
            b => Assert.IsType<MDBlock.Rule>(b),
            b =>
            {
                var t = Assert.IsType<MDBlock.Table>(b);
                Assert.Equal(2, t.Header.Count);
                // The empty second cell stays as an empty inline list, so the row still has as
                // many cells as the header.
                Assert.Equal([[new T.Text("1")], []], Assert.Single(t.Rows));
            },
            b => Assert.Equal(new MDBlock.Code("let x;\n  y", "js"), b));
    }

    [Fact]
    public void Inline_fence_stays_in_the_paragraph_and_an_unclosed_fence_runs_to_the_end()
    {
        // A fence that opens and closes on one line is an inline CodeBlock token inside a
        // paragraph, not a Code block.
        Assert.IsType<T.CodeBlock>(Assert.IsType<MDBlock.Paragraph>(Assert.Single(MessageMarkdown.Parse("```x```"))).Inlines[0]);
        // The fence has no closing line, so its body runs to the end of the input, and there is no
        // language after the backticks.
        Assert.Equal(new MDBlock.Code("a\nb", ""), Assert.Single(MessageMarkdown.Parse("```\na\nb")));
    }

    [Fact]
    public void Plain_flattens_blocks_and_names_mentions()
    {
        // Bold markers and the checkbox are dropped, lines are joined with spaces, the user id is
        // named through the lookup, and the broadcast shows as "@channel".
        Assert.Equal("Deploy done tests @Ann @channel", MessageFormat.Plain("**Deploy** done\n- [x] tests <@u1> <!channel>", id => id == "u1" ? "Ann" : id));
    }

    [Fact]
    public void Mentions_are_encoded_longest_first_and_decoded_for_editing()
    {
        // "@Ann Lee" must be taken as u1 before "@Ann" can match it as u2. "@Annabel" stays plain
        // text because "Ann" only matches a whole word.
        var body = MessageFormat.EncodeMentions("@Ann Lee and @Ann ask @design @here @Annabel", [("u1", "Ann Lee"), ("u2", "Ann")], [("g1", "design")]);
        Assert.Equal("<@u1> and <@u2> ask <!group:g1> <!here> @Annabel", body);
        // The group lookup returns null, so the group mention falls back to "@group".
        Assert.Equal("@Ann Lee and @Ann ask @group @here @Annabel", MessageFormat.Editable(body, id => id == "u1" ? "Ann Lee" : "Ann", _ => null));
    }

    [Fact]
    public void Mention_query_finds_the_at_before_the_caret()
    {
        // The '@' is at index 4 of "hey @An", and the query comes back lowercased.
        Assert.Equal((4, "an"), MentionQuery.Find("hey @An"));
        // An '@' inside a word, or followed by a space, starts no query.
        Assert.Null(MentionQuery.Find("mail a@b"));
        Assert.Null(MentionQuery.Find("@ ann"));
    }

    [Fact]
    public void Search_highlight_merges_overlapping_terms()
    {
        // "dep" matches at 0 and 11 regardless of case, and "ploy" covers 2 to 6. The overlapping
        // 0–3 and 2–6 merge into (0, 6).
        Assert.Equal([(0, 6), (11, 3)], SearchHighlight.Ranges("Deploy it, dep", "dep ploy"));
        Assert.Empty(SearchHighlight.Ranges("text", ""));
    }

    [Fact]
    public void Card_links_are_read_from_this_web_host_only()
    {
        Assert.Equal(["c1", "c 2"], CardLinks.Ids("see http://web.test/board?card=c1 and [x](http://web.test/board?card=c%202) http://other.test/board?card=c3 http://web.test/board?card=c1", "web.test"));
    }

    [Fact]
    public void Helpers_name_and_slug_as_the_dialogs_expect()
    {
        // The name is trimmed and lowercased, punctuation is dropped, and the space becomes a
        // hyphen.
        Assert.Equal("marketing-team", ChannelSlug.Make("  Marketing Team! "));
        Assert.Equal("", ChannelSlug.Make("!!!"));
        Assert.Equal("Ann, Bo and Cy are typing…", TypingText.For(["Ann", "Bo", "Cy"]));
        // Three names are listed, while four collapse to a generic line.
        Assert.Equal("Several people are typing…", TypingText.For(["A", "B", "C", "D"]));
        var ann = new UserRef { Id = "u1", Name = "Ann Lee", Email = "ann@example.com" };
        // The query matches the display name with the space removed and case ignored, and a
        // leading '@' is ignored.
        Assert.Same(ann, PeopleMatch.Existing("annlee", [ann], u => u.DisplayName, u => u.Email));
        Assert.Same(ann, PeopleMatch.Existing("@ann", [ann], u => u.DisplayName, u => u.Email));
        // "@le" matches the start of the word "Lee", but "nn" in mid-word matches neither the name
        // nor the email.
        Assert.True(PeopleMatch.Matches("@le", "Ann Lee", null));
        Assert.False(PeopleMatch.Matches("nn", "Ann Lee", "x@y"));
        Assert.Equal("👍", EmojiCatalog.Search("thumbs")[0]);
        Assert.Equal("thumbs up", EmojiCatalog.Name("👍"));
    }

    [Fact]
    public void Status_expiry_is_counted_from_the_save_time()
    {
        // Saved at 15:00 local time on a Wednesday.
        var now = new DateTimeOffset(new DateTime(2026, 12, 9, 15, 0, 0, DateTimeKind.Local));   // a Wednesday
        Assert.Equal(now.AddHours(1), StatusExpiry.For("1h", now));
        // "today" lasts until the following midnight, and "week" lasts until midnight at the start
        // of the next Monday.
        Assert.Equal(new DateTimeOffset(new DateTime(2026, 12, 10)), StatusExpiry.For("today", now));
        Assert.Equal(new DateTimeOffset(new DateTime(2026, 12, 14)), StatusExpiry.For("week", now));
        Assert.Null(StatusExpiry.For("never", now));
    }
}

public class DescriptionMarkdownTests
{
    [Fact]
    public void Blocks_and_task_toggling_work_on_source_lines()
    {
        // Task blocks carry their zero-based source line: the blank line is 3, so the tasks are 4
        // and 5. The "2)" item keeps its own number.
        var text = "# Title\npara one\npara two\n\n- [ ] task\n- [x] done\n* bullet\n2) second\n> quote\n---\n```js\ncode\n  indented\n```";
        Assert.Equal(new MarkdownBlock[]
        {
            new MarkdownBlock.Heading(1, "Title"), new MarkdownBlock.Paragraph("para one\npara two"),
            new MarkdownBlock.Task(false, "task", 4), new MarkdownBlock.Task(true, "done", 5), new MarkdownBlock.Bullet("bullet"),
            new MarkdownBlock.Numbered("2", "second"), new MarkdownBlock.Quote("quote"), new MarkdownBlock.Divider(),
            new MarkdownBlock.Code("code\n  indented"),
        }, Markdown.Blocks(text));
        var toggled = Markdown.ToggleTask(text, 4);
        Assert.Contains("- [x] task", toggled);
        Assert.Equal(text, Markdown.ToggleTask(toggled, 4));
        Assert.Equal(text, Markdown.ToggleTask(text, 99));
    }

    [Fact]
    public void Inline_runs_carry_their_style_and_links()
    {
        // The underscores in snake_case sit inside a word, so they stay plain text and do not open
        // italics.
        Assert.Equal(
            [new InlineRun("a "), new InlineRun("b", Bold: true), new InlineRun(" "), new InlineRun("c", Code: true), new InlineRun(" "),
             new InlineRun("i", Italic: true), new InlineRun(" "), new InlineRun("L", Link: "https://x"), new InlineRun(" snake_case")],
            Markdown.Inline("a **b** `c` _i_ [L](https://x) snake_case"));
    }
}
