/*
 * Implements the chat message box: a text box with a toolbar, an attachment tray, an optional
 * rendered preview and an @-mention suggestion popup, stacked in one bordered card. Every edit
 * passes through TextChanged, which refreshes the send button, saves the draft keyed by channel
 * and thread, signals typing, and schedules the suggestion and preview refresh. Toolbar actions
 * and accepted suggestions rewrite Input.Text by splicing around the selection or caret and then
 * set the caret by index. Attachments live in an UploadQueue whose Changed event rebuilds the
 * tray. Submit clears the text, draft and queue, then passes the text and the ready uploads to
 * Chat.Send.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Evlevel.App.Controls;
using Evlevel.App.Platform;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Chat;

/// <summary>
/// The message box: textarea, attachment tray, formatting, emoji, @-autocomplete and upload gating.
///
/// <see cref="TextBox.Text"/> is assigned directly and the caret is restored by index afterwards.
/// </summary>
public sealed class Composer : UserControl
{
    AppViewModel app;
    Channel channel;

    ChatModel Chat => app.Chat;
    /// <summary>
    /// Thread id for a reply composer, or null for the channel itself; drafts, typing signals and
    /// sends are all keyed by channel id plus this value.
    /// </summary>
    string? thread;
    UploadQueue uploads;
    /// <summary>
    /// True for the primary composer; only that one subscribes to the debug hooks that type text
    /// and attach files.
    /// </summary>
    bool main;
    /// <summary>
    /// Public so the owner can reach the text box directly; every rewrite in this class assigns
    /// Text and then restores CaretIndex.
    /// </summary>
    public readonly TextBox Input = new()
    {
        Watermark = "",
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MaxHeight = 220,
        MinHeight = 22,
        FontSize = 14,
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Padding = new Thickness(12, 10, 12, 6),
        // the Formatting menu takes the focus and wraps the selection made before it
        ClearSelectionOnLostFocus = false,
    };

    readonly Border box;
    readonly StackPanel strip = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    readonly ScrollViewer stripScroll;
    readonly TextBlock uploadError;
    readonly Button send;

    /// <summary>
    /// Hosts the @-suggestion list; placed against the card border rather than the text box.
    /// </summary>
    readonly Popup popup;
    readonly StackPanel suggestionList = new() { Spacing = 1 };
    readonly Border previewBox;
    readonly ScrollViewer previewScroll;
    readonly Button previewButton;
    /// <summary>
    /// Whether the rendered preview is switched on; the box still stays hidden while the text is
    /// blank.
    /// </summary>
    bool preview;
    /// <summary>
    /// Set only after the saved draft has been put into Input, so the TextChanged that this
    /// assignment raises neither saves nor signals typing.
    /// </summary>
    bool loaded;

    public Composer(AppViewModel app, Channel channel, string? thread, UploadQueue uploads, string placeholder, bool main)
    {
        this.app = app; this.channel = channel; this.thread = thread; this.uploads = uploads;
        this.main = main;
        Input.Watermark = placeholder;
        // Overriding these resource keys locally keeps the theme from painting a background on
        // hover or focus.
        Input.Resources["TextControlBackgroundFocused"] = Brushes.Transparent;
        Input.Resources["TextControlBackgroundPointerOver"] = Brushes.Transparent;

        // Clear the theme's own input chrome — focus in particular recolours the ground.
        foreach (var state in new[] { "", ":focus", ":pointerover" })
            Input.Styles.Add(new Style(x => x.OfType<TextBox>().Class(state.Length == 0 ? "composer" : state).Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                },
            });

        Input.Classes.Add("composer");
        // Tunnel routing lets OnKey see keys before the TextBox does, so Enter, Tab, arrows and
        // paste can be swallowed.
        Input.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        Input.TextChanged += (_, _) => TextChanged();
        // The card border turns accent on focus and is rebound to the "Border" resource on blur,
        // so a theme change still applies afterwards.
        Input.GotFocus += (_, _) => box.BorderBrush = ChatUi.Tint("Accent", 0.55);
        Input.LostFocus += (_, _) => ResourceBindings.Res(box, Border.BorderBrushProperty, "Border");

        stripScroll = new ScrollViewer { Content = strip, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                         VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                         Margin = new Thickness(8, 8, 8, 0), IsVisible = false };

        uploadError = ResourceBindings.Res(new TextBlock { FontSize = 11.5, Margin = new Thickness(12, 6, 12, 0), IsVisible = false, TextWrapping = TextWrapping.Wrap }, TextBlock.ForegroundProperty, "Err");

        send = new Button { Content = new Icon { Kind = "send", Size = 15, Foreground = Brushes.White }, Classes = { "brand" }, Padding = new Thickness(10, 6) };
        AutomationProperties.SetName(send, "Send");
        send.Click += (_, _) => Submit();

        var attach = UiKit.IconButton("paperclip", "Attach files", () => _ = PickFiles());
        // The click action is empty because the attached flyout does the work; a picked emoji is
        // spliced in at the caret and focus returns to the text.
        var emoji = UiKit.IconButton("smile", "Emoji", () => { });
        emoji.Flyout = EmojiPicker.Flyout(e => { Insert(e); Input.Focus(); });
        var mention = UiKit.IconButton("at", "Mention someone", () =>
        {
            // Start an autocomplete by typing the `@` the TextChanged watch then sees.
            var before = Input.Text?[..Input.CaretIndex] ?? "";
            // Inserts " @" when the character before the caret is not whitespace, so "hi|" becomes
            // "hi @" rather than "hi@", which the mention detection might not treat as a mention.
            Insert(before.Length == 0 || char.IsWhiteSpace(before[^1]) ? "@" : " @");
            Input.Focus();
        });
        var format = UiKit.IconButton("format", "Formatting", () => { });
        var formatMenu = new MenuFlyout();
        formatMenu.Items.Add(ChatUi.Item("Bold   **text**", () => WrapSelection("**"), "bold"));
        formatMenu.Items.Add(ChatUi.Item("Italic   _text_", () => WrapSelection("_")));
        formatMenu.Items.Add(ChatUi.Item("Strikethrough   ~~text~~", () => WrapSelection("~~")));
        formatMenu.Items.Add(ChatUi.Item("Inline code   `text`", () => WrapSelection("`"), "code"));
        formatMenu.Items.Add(ChatUi.Item("Link   [text](url)", InsertLink, "link"));
        formatMenu.Items.Add(new Separator());
        formatMenu.Items.Add(ChatUi.Item("Heading   ## ", () => InsertBlock("## ")));
        formatMenu.Items.Add(ChatUi.Item("Bulleted list   - ", () => InsertBlock("- "), "list"));
        formatMenu.Items.Add(ChatUi.Item("Numbered list   1. ", () => InsertBlock("1. ")));
        formatMenu.Items.Add(ChatUi.Item("Checklist   - [ ] ", () => InsertBlock("- [ ] "), "square-check"));
        formatMenu.Items.Add(ChatUi.Item("Quote   > ", () => InsertBlock("> ")));
        formatMenu.Items.Add(ChatUi.Item("Table", () => InsertBlock("| Column | Column |\n|---|---|\n| | |"), "table"));
        formatMenu.Items.Add(ChatUi.Item("Divider   ---", () => InsertBlock("---\n")));
        format.Flyout = formatMenu;
        var code = UiKit.IconButton("code", "Code block — pick a language", () => { });
        // Builds the language list each time it opens and marks the user's last choice with a check.
        var codeMenu = new MenuFlyout();
        // The item list is rebuilt on every open, so the check mark follows the codeLang setting
        // saved by the last pick.
        codeMenu.Opening += (_, _) =>
        {
            var preferred = app.Settings.Get("codeLang") ?? "";
            codeMenu.Items.Clear();
            foreach (var (value, label) in CodeLanguages.All)
                codeMenu.Items.Add(ChatUi.Item(label + (value == preferred ? "  ✓" : ""), () =>
                {
                    app.Settings.Set("codeLang", value);
                    // The caret ends four characters before the end, on the empty line: for "py"
                    // the snippet "```py\n\n```" is 10 long, so the caret goes to 6, between the
                    // two newlines.
                    InsertBlock("```" + value + "\n\n```", 4);
                }));
        };
        // Only a placeholder so the flyout starts with an item; the Opening handler clears it and
        // adds the real list.
        codeMenu.Items.Add(new MenuItem { Header = "Plain text" });
        code.Flyout = codeMenu;
        previewButton = UiKit.IconButton("eye", "Preview how it will look", TogglePreview);
        var hint = ResourceBindings.Res(new TextBlock
        { Text = thread is null ? "Enter to send · Shift+Enter for a new line · Markdown works" : "", FontSize = 10.5,
          VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
          TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0) }, TextBlock.ForegroundProperty, "Text4");

        // The star column lets the hint take the spare width and trim, which pushes the send
        // button to the right edge.
        var tools = ChatUi.Columns("Auto,Auto,Auto,Auto,Auto,Auto,*,Auto",
            attach, emoji, mention, format, code, previewButton, hint, send);
        tools.ColumnSpacing = 2;
        tools.Margin = new Thickness(6, 0, 6, 6);

        previewScroll = new ScrollViewer { MaxHeight = 260, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                           VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(10,10,10,8) };
        var previewLabel = ResourceBindings.Res(new TextBlock
        { Text = "PREVIEW", FontSize = 9.5, FontWeight = FontWeight.Bold,
          HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
          Margin = new Thickness(6), IsHitTestVisible = false }, TextBlock.ForegroundProperty, "Text4");
        previewBox = ResourceBindings.Res(new Border { CornerRadius = new CornerRadius(6), Margin = new Thickness(8, 8, 8, 0), IsVisible = false,
            Child = new Panel { Children = { previewScroll, previewLabel } } }, Border.BackgroundProperty, "Surface");

        // A card with a border and a faintly lifted background; the accent shows on focus.
        box = ResourceBindings.Res(ResourceBindings.Res(new Border
        {
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Child = new StackPanel { Children = { previewBox, stripScroll, uploadError, Input, tools } },
        }, Border.BackgroundProperty, "Surface2"), Border.BorderBrushProperty, "Border");

        // Suggestions belong to the box and open above it, lining up with its left edge.
        popup = new Popup
        {
            PlacementTarget = box, Placement = PlacementMode.TopEdgeAlignedLeft,
            IsLightDismissEnabled = true, VerticalOffset = -6,
            Child = ResourceBindings.Res(ResourceBindings.Res(new Border
            {
                Padding = new Thickness(4), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                MinWidth = 320, BoxShadow = BoxShadows.Parse("0 4 14 0 #40000000"),
                Child = suggestionList,
            }, Border.BackgroundProperty, "Surface"), Border.BorderBrushProperty, "BorderHi"),
        };

        Content = new Panel
        {
            Margin = new Thickness(16, 0, 16, 0),
            Children = { box, popup },
        };

        // Unsubscribed in DetachedFromVisualTree; the queue outlives this control.
        uploads.Changed += SyncUploads;

        Input.Text = Chat.Draft(channel.Id, thread);
        // The caret starts at the end of a restored draft.
        Input.CaretIndex = Input.Text?.Length ?? 0;
        loaded = true;
        // Runs once here to draw any uploads already in the queue and to set the send button's
        // initial state.
        SyncUploads();
        SyncSend();

        if (main)
        {
            ChatUi.DebugType += DebugType;
            ChatUi.DebugAttach += DebugAttach;
        }

        // Posted at Background priority so focus is requested after the control is laid out.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => Input.Focus(), DispatcherPriority.Background);
        // The debug events are reached through the type, so they are dropped here along with the
        // queue subscription; removing a handler that was never added does nothing.
        DetachedFromVisualTree += (_, _) =>
        {
            uploads.Changed -= SyncUploads;
            ChatUi.DebugType -= DebugType;
            ChatUi.DebugAttach -= DebugAttach;
        };
    }

    // Lets the debug hooks put text into this composer without anyone typing. The caret goes to the end.
    void DebugType(string text)
    {
        // The debug hook passes a literal backslash-n, which becomes a real newline here.
        text = text.Replace("\\n", "\n");
        // Assigning Text raises TextChanged, so the draft is saved and suggestions update as if
        // typed.
        Input.Text = text;
        Input.CaretIndex = text.Length;
        Input.Focus();
    }

    // Same shape as DebugType, for testing the upload path.
    void DebugAttach(string path) => uploads.Add([path], Chat.WorkspaceId, app.Api);

    public void AddFiles(IEnumerable<string> paths) => uploads.Add(paths, Chat.WorkspaceId, app.Api);

    /// <summary>
    /// Sending waits for any upload in progress; otherwise it needs non-blank text or at least one
    /// ready upload, so "   " with one finished file can be sent.
    /// </summary>
    bool CanSend => !uploads.Busy && (!string.IsNullOrWhiteSpace(Input.Text) || uploads.Ready.Count > 0);

    void SyncSend()
    {
        send.IsEnabled = CanSend;
        // The tooltip explains why the button is disabled while uploads are busy.
        ToolTip.SetTip(send, uploads.Busy ? "Waiting for uploads…" : "Send (Enter)");
    }

    void TextChanged()
    {
        // Kept above the guard so the send button follows the text even while the draft is
        // loading.
        SyncSend();
        if (!loaded) return; // Input.Text is set in the constructor, before anything can be saved
        Chat.SaveDraft(Input.Text ?? "", channel.Id, thread);
        // Clearing the box does not signal typing, only a non-empty text does.
        if (!string.IsNullOrEmpty(Input.Text)) Chat.TypingNow(channel.Id, thread);
        // Posted so the suggestion update reads the text and caret after this change has been
        // fully handled.
        Dispatcher.UIThread.Post(UpdateSuggestions);
        // Preview is rebuilt at Background priority, after input handling, and only while it is
        // switched on.
        if (preview) Dispatcher.UIThread.Post(RenderPreview, DispatcherPriority.Background);
    }

    // Toggling focus back should land on the text, or the next keystroke goes nowhere.
    public void TogglePreview()
    {
        preview = !preview;
        previewButton.Background = preview ? ChatUi.Tint("Accent", 0.16) : null;
        ToolTip.SetTip(previewButton, preview ? "Hide preview" : "Preview how it will look");
        RenderPreview();
        Input.Focus();
    }

    // Rendered through the same builder as a real message, so the preview is what gets posted.
    void RenderPreview()
    {
        var text = Input.Text ?? "";
        // An empty or whitespace-only text hides the preview instead of rendering an empty
        // message.
        previewBox.IsVisible = preview && !string.IsNullOrWhiteSpace(text);
        // The content is set to null when hidden, dropping the rendered controls.
        previewScroll.Content = previewBox.IsVisible ? MessageText.Build(app, Chat.Encode(text), 14, false) : null;
    }

    // This runs in the tunnel phase, which happens before the TextBox — so swallowing it here
    // is what keeps the newline out.
    void OnKey(object? sender, KeyEventArgs e)
    {
        // A popup with an empty list counts as not showing, so the keys fall through to their
        // normal behaviour.
        var showing = popup.IsOpen && suggestions.Count > 0;
        switch (e.Key, e.KeyModifiers)
        {
            // Plain Enter and Ctrl+Enter submit or accept; Shift+Enter and Alt+Enter are left to
            // the TextBox, which inserts the newline.
            case (Key.Enter, var m) when !m.HasFlag(KeyModifiers.Shift) && !m.HasFlag(KeyModifiers.Alt):
                e.Handled = true;
                if (showing) Accept(suggestions[pick]); else Submit();
                return;
            case (Key.Tab, _) when showing:
                e.Handled = true;
                Accept(suggestions[pick]);
                return;
            case (Key.Escape, _) when showing:
                e.Handled = true;
                Hide();
                return;
            case (Key.Up, _) when showing:
                e.Handled = true;
                pick = Math.Max(0, pick - 1);
                RenderSuggestions();
                return;
            case (Key.Down, _) when showing:
                e.Handled = true;
                // Up and Down stop at the first and last rows rather than wrapping.
                pick = Math.Min(suggestions.Count - 1, pick + 1);
                RenderSuggestions();
                return;
            // Up in an empty box asks to edit the user's last message; when there is none the key
            // is not handled and reaches the TextBox.
            case (Key.Up, _) when string.IsNullOrEmpty(Input.Text):
                if (Chat.LastOwn(channel.Id, thread) is { } mine)
                {
                    e.Handled = true;
                    ChatUi.RequestEdit(mine.Id);
                }
                return;
            default:
                // Only an explicit paste brings the clipboard in.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
                    switch (e.Key)
                    {
                        // Ctrl+V and Cmd+V are taken over so files and images can be attached;
                        // Paste inserts any text itself.
                        case Key.V: e.Handled = true; _ = Paste(); return;
                    }
                return;
        }
    }

    // ── @-autocomplete: names, groups and the channel broadcasts ──────────────────

    sealed record Suggestion(string Id, string Insert, string Title, string Subtitle, string? UserId, string Icon);
    /// <summary>
    /// Current rows in the popup; empty whenever the popup is hidden.
    /// </summary>
    List<Suggestion> suggestions = [];
    /// <summary>
    /// Index of the highlighted row, kept within the list bounds by the arrow handling and reset
    /// when the list changes.
    /// </summary>
    int pick;

    void UpdateSuggestions()
    {
        var text = Input.Text ?? "";
        // The caret is clamped because it may lag behind a shorter text.
        var caret = Math.Clamp(Input.CaretIndex, 0, text.Length);
        // Only the text before the caret is searched, so the mention being typed is the one just
        // behind the caret.
        if (MentionQuery.Find(text[..caret]) is not { } hit) { Hide(); return; }
        var (start, q) = hit;

        var list = new List<Suggestion>();
        // Only people who could post here may be named — and in a DM or group, only people in it.
        IEnumerable<string> reachable = channel.Kind == "public"
            ? Chat.People.Keys
            : (Chat.Channel(channel.Id) ?? channel).MemberIds;
        // People: the signed-in user and ids missing from the directory are skipped; a name
        // matches when the whole name or any space-separated word starts with the query; sorted by
        // name ignoring case and capped at six.
        foreach (var (id, u) in reachable
                     .Where(id => id != Chat.MeId && Chat.People.ContainsKey(id))
                     .Select(id => (id, Chat.People[id]))
                     .Where(p => q.Length == 0 || p.Item2.Name.ToLowerInvariant().Split(' ').Any(w => w.StartsWith(q)) || p.Item2.Name.ToLowerInvariant().StartsWith(q))
                     .OrderBy(p => p.Item2.Name, StringComparer.OrdinalIgnoreCase).Take(6))
            list.Add(new Suggestion("u" + id, "@" + u.Name + " ", u.Name, u.Email ?? "", id, "user"));
        // Groups match on handle or lowercase name, capped at four, so with up to two broadcasts
        // the list has at most twelve rows.
        foreach (var g in Chat.Groups.Where(g => q.Length == 0 || g.Handle.StartsWith(q) || g.Name.ToLowerInvariant().StartsWith(q)).Take(4))
            list.Add(new Suggestion("g" + g.Id, "@" + g.Handle + " ", "@" + g.Handle, g.Name + " · " + g.MemberIds.Count + " people", null, "users"));
        // @channel and @here are offered only outside direct messages.
        if (!channel.IsDm)
            foreach (var (handle, blurb) in new[] { ("channel", "Notify everyone in this channel"), ("here", "Notify everyone active right now") })
                if (q.Length == 0 || handle.StartsWith(q))
                    list.Add(new Suggestion("b" + handle, "@" + handle + " ", "@" + handle, blurb, null, "megaphone"));

        // No match closes the popup, which also clears the old list.
        if (list.Count == 0) { Hide(); return; }
        // The highlight stays put while typing keeps the same rows in the same order and goes back
        // to the first row as soon as the set changes.
        if (!list.Select(s => s.Id).SequenceEqual(suggestions.Select(s => s.Id))) pick = 0;
        suggestions = list;
        RenderSuggestions();
        // The popup is sized to the card's current width so the two line up.
        popup.Width = box.Bounds.Width;
        popup.IsOpen = true;
    }

    /// <summary>
    /// Rebuilds every row from scratch; called after each highlight move as well as after each list
    /// change.
    /// </summary>
    void RenderSuggestions()
    {
        suggestionList.Children.Clear();
        for (int n = 0; n < suggestions.Count; n++)
        {
            var s = suggestions[n];
            // People get their avatar; groups and broadcasts get their icon.
            Control leading = s.UserId is { } uid
                ? ChatUi.Avatar(app, uid, 22, true)
                : ChatUi.With(UiKit.Icon(s.Icon, 16, "Text3"), x => x.Margin = new Thickness(3, 0));
            var grid = ChatUi.Columns("Auto,Auto,*", leading,
                ChatUi.With(UiKit.Text(s.Title), t => { t.FontWeight = FontWeight.Medium; t.VerticalAlignment = VerticalAlignment.Center; }),
                ChatUi.With(UiKit.Text(s.Subtitle, "small"), t => t.VerticalAlignment = VerticalAlignment.Center));
            // Rows are not focusable, so clicking one leaves keyboard focus in the text box.
            var row = new Button
            {
                Content = grid, Classes = { "ghost" }, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8, 5), Focusable = false,
            };
            if (n == pick) row.Background = ChatUi.Tint("Accent", 0.14);
            // Captures this row's suggestion, not the loop index.
            row.Click += (_, _) => Accept(s);
            suggestionList.Children.Add(row);
        }
    }

    void Hide()
    {
        suggestions = []; // explicit, or the next keystroke "sees" the old list and skips straight to picking
        popup.IsOpen = false;
    }

    void Accept(Suggestion s)
    {
        var text = Input.Text ?? "";
        var caret = Math.Clamp(Input.CaretIndex, 0, text.Length);
        // The mention is looked up again from the current text, so a mention that has disappeared
        // since the list was built leaves the text untouched.
        if (MentionQuery.Find(text[..caret]) is not { } hit) return;

        // The span from the mention's start to the caret is replaced; text after the caret is
        // kept, and the inserted form ends with a space.
        Input.Text = text[..hit.start] + s.Insert + text[caret..];
        // The caret lands just after that space, ready for the next word.
        Input.CaretIndex = hit.start + s.Insert.Length;
        Hide();
        Input.Focus();
    }

    // ── Toolbar actions: insert without ever rewriting the user's text ────────

    void Insert(string s)
    {
        var text = Input.Text ?? "";
        var a = Math.Min(Input.SelectionStart, Input.SelectionEnd);
        var b = Math.Max(Input.SelectionStart, Input.SelectionEnd);
        // Both ends are clamped, since the selection can point past a text that has shrunk.
        a = Math.Clamp(a, 0, text.Length); b = Math.Clamp(b, 0, text.Length);
        // With no selection the caret is used, as the selection indices may not have moved with
        // it.
        if (a == b) a = b = Math.Clamp(Input.CaretIndex, 0, text.Length);
        Input.Text = text[..a] + s + text[b..];
        Input.CaretIndex = a + s.Length;
    }

    void WrapSelection(string marker)
    {
        var text = Input.Text ?? "";
        var a = Math.Min(Input.SelectionStart, Input.SelectionEnd);
        var b = Math.Max(Input.SelectionStart, Input.SelectionEnd);
        // A selection that fits in the text is wrapped; anything else inserts a "text" placeholder
        // wrapped in the marker.
        if (a != b && b <= text.Length)
        {
            Input.Text = text[..a] + marker + text[a..b] + marker + text[b..];
            // For "hello world" with "hello" selected and "**", the text becomes "**hello** world"
            // and the caret goes to 5 + 4 = 9, after the closing marker.
            Input.CaretIndex = b + 2 * marker.Length;
        }
        else Insert(marker + "text" + marker);
        Input.Focus();
    }

    /// <summary>
    /// Inserts a block snippet starting on its own line; back moves the caret left from the end of
    /// the inserted text.
    /// </summary>
    void InsertBlock(string snippet, int back = 0)
    {
        var text = Input.Text ?? "";
        var a = Math.Clamp(Math.Min(Input.SelectionStart, Input.SelectionEnd), 0, text.Length);
        // With no selection the insert point is the caret.
        if (Input.SelectionStart == Input.SelectionEnd) a = Math.Clamp(Input.CaretIndex, 0, text.Length);
        var sel1 = Math.Min(Input.SelectionStart, Input.SelectionEnd);
        var sel2 = Math.Max(Input.SelectionStart, Input.SelectionEnd);
        // A block starts on its own line. A selected text is kept after a line marker, so the
        // marker ends up in front of it.
        if (sel1 != sel2 && sel2 <= text.Length && back == 0 && snippet.EndsWith(' '))
            snippet += text[sel1..sel2];
        // Any other block goes in after the selection, which stays as it is.
        else if (sel1 != sel2) Input.SelectionStart = Input.SelectionEnd = Input.CaretIndex = a = Math.Clamp(sel2, 0, text.Length);
        // A newline is prefixed only when the insert point is not already at the start of a line.
        var inserted = (a > 0 && text[a - 1] != '\n' ? "\n" : "") + snippet;
        Insert(inserted);
        Input.CaretIndex -= back;
        Input.Focus();
    }

    void InsertLink()
    {
        var text = Input.Text ?? "";
        var a = Math.Min(Input.SelectionStart, Input.SelectionEnd);
        var b = Math.Max(Input.SelectionStart, Input.SelectionEnd);
        // The selected text becomes the link label; otherwise a placeholder label is used.
        var label = a != b && b <= text.Length ? text[a..b] : "link text";
        Insert($"[{label}](https://)");
        Input.CaretIndex -= 1; // straight into the URL
        Input.Focus();
    }

    public void Submit()
    {
        // While suggestions are showing, both Enter and the send button accept the highlighted one
        // instead of sending.
        if (suggestions.Count > 0 && popup.IsOpen) { Accept(suggestions[pick]); return; }
        if (!CanSend) return;

        var body = Input.Text ?? "";
        // Ready uploads are read before the queue is cleared so they go out with this message.
        var ready = uploads.Ready;
        // Clearing the text raises TextChanged, which also hides suggestions and the preview.
        Input.Text = "";
        Chat.SaveDraft("", channel.Id, thread);
        uploads.Clear();
        Chat.Send(body, channel.Id, thread, ready);
    }

    async Task PickFiles()
    {
        // Returns quietly when the control is not in a window or the platform has no storage
        // provider.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = true, Title = "Choose files to share" });
        // Only files with a local path can be uploaded.
        AddFiles(files.Select(f => f.TryGetLocalPath()!).OfType<string>());
        Input.Focus();
    }

    async Task Paste()
    {
        // No clipboard means nothing happens; the key was already marked handled.
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } cb) return;
        try
        {
            // Files first, so a pasted file is attached rather than its name inserted as text.
            var formats = await cb.GetFormatsAsync();
            // Only items that resolve to local paths are attached; if none do, the image and text
            // checks still run.
            if (formats.Contains(DataFormats.Files) && await cb.GetDataAsync(DataFormats.Files) is IEnumerable<IStorageItem> items)
            {
                var paths = items.Select(i => i.TryGetLocalPath()).OfType<string>().ToList();
                if (paths.Count > 0) { AddFiles(paths); return; }
            }

            // Any format that decodes as a bitmap is attached as an image, as long as the
            // clipboard holds no text alongside it.
            if (await ImageFrom(cb, formats) is { } bmp && string.IsNullOrEmpty(await cb.GetTextAsync()))
            {
                uploads.AddImage(bmp, Chat.WorkspaceId, app.Api);
                return;
            }

            // Empty or missing text inserts nothing.
            if (await cb.GetTextAsync() is { Length: > 0 } text) Insert(text);
        }
        catch (Exception ex) { DebugLog("paste failed: " + ex.Message); }
    }

    // ── Clipboard bitmap → Bitmap ─────────────────────────────────────────────

    /// <summary>
    /// The clipboard's first format that will decode as an image. The PNG formats are tried first;
    /// any bitmap or DIB format after them is given a file header and decoded as stored, bit count
    /// and palette and all. Returns null when none of them is one.
    /// </summary>
    static async Task<Bitmap?> ImageFrom(IClipboard cb, string[] formats)
    {
        // The known PNG format names are tried in this order and the first one that returns bytes
        // is decoded directly.
        foreach (var f in new[] { "PNG", "image/png", "public.png" })
        {
            byte[]? data = formats.Contains(f) && await cb.GetDataAsync(f) is byte[] a ? a : null;
            if (data != null) return new Bitmap(new MemoryStream(data));
        }

        // Then every format whose name mentions Bitmap or DIB, in the clipboard's order, is tried
        // as raw DIB data.
        foreach (var f in formats.Where(f => f.Contains("Bitmap", StringComparison.OrdinalIgnoreCase) ||
                                             f.Contains("DIB", StringComparison.OrdinalIgnoreCase)))
        {
            // A DIB begins with its info header; under 40 bytes the fields read below would not
            // all be there.
            if (await cb.GetDataAsync(f) is not byte[] dib || dib.Length < 40) continue;
            // These read the standard info header: its size at offset 0, bits per pixel at 14,
            // compression at 16 and palette colours used at 32.
            var headerSize = BitConverter.ToInt32(dib, 0);
            var bits     = BitConverter.ToInt16(dib, 14);
            var used     = BitConverter.ToInt32(dib, 32);
            // Palette or mask bytes between header and pixels: at 8 bits with used 0 that is 256
            // entries of 4 bytes, 1024 bytes; a 40-byte header with compression 3 is followed by
            // three 4-byte masks, 12 bytes.
            var palette  = bits <= 8 ? (used == 0 ? 1 << bits : used) * 4
                         : headerSize == 40 && BitConverter.ToInt32(dib, 16) == 3 ? 12 : 0; // BITFIELDS masks
            using var ms = new MemoryStream();
            // A 14-byte BMP file header is prepended: signature, total file size, four reserved
            // zero bytes, then the pixel data offset.
            ms.Write("BM"u8);
            ms.Write(BitConverter.GetBytes(14 + dib.Length));
            ms.Write(new byte[4]);
            // For a 24-bit image with a 40-byte header and no masks the offset is 14 + 40 + 0 =
            // 54; for the 8-bit case above it is 14 + 40 + 1024 = 1078.
            ms.Write(BitConverter.GetBytes(14 + headerSize + palette));
            ms.Write(dib);
            ms.Position = 0;
            // A failed decode moves on to the next candidate format.
            try { return new Bitmap(ms); } catch { /* a format the decoder declines */ }
        }
        return null;
    }

    static void DebugLog(string s) => DebugHooks.Log(s);

    // ── Attachment tray ───────────────────────────────────────────────────────

    void SyncUploads() => Dispatcher.UIThread.Post(() =>
    {
        strip.Children.Clear();
        foreach (var item in uploads.Items) strip.Children.Add(Chip(item));
        // The tray row is hidden when the queue is empty, so it takes no space.
        stripScroll.IsVisible = uploads.Items.Count > 0;
        uploadError.Text = uploads.Error;
        // The error line shows only while the queue reports an error.
        uploadError.IsVisible = uploads.Error != null;
        // Upload state changes can enable or disable sending, so the button is refreshed here too.
        SyncSend();
    });

    /// <summary>
    /// Builds one tray card: thumbnail or file icon, name, a state line and a remove button.
    /// </summary>
    Control Chip(UploadItem item)
    {
        Control thumb = item.Preview is { } bmp
            ? new Image { Source = bmp, Width = 34, Height = 34, Stretch = Stretch.UniformToFill }
            : ChatUi.With(UiKit.Icon("file", 16, "Text3"), i => i.HorizontalAlignment = HorizontalAlignment.Center);
        var thumbBox = ResourceBindings.Res(new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(5), ClipToBounds = true,
            Child = thumb,
        }, Border.BackgroundProperty, "Surface2");

        var detail = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, Width = 140 };
        detail.Children.Add(ChatUi.With(UiKit.Text(item.Name), t => { t.FontSize = 12; t.FontWeight = FontWeight.Medium; }));
        // Uploading shows progress on a 0 to 1 scale, Done shows the size, Failed shows the error
        // as a tooltip with a Retry link; any other state shows only the name.
        switch (item.State)
        {
            case UploadState.Uploading:
                detail.Children.Add(ResourceBindings.Res(new ProgressBar { Minimum = 0, Maximum = 1, Value = item.Progress, Height = 4, MinHeight = 4, Width = 120, HorizontalAlignment = HorizontalAlignment.Left },
                    TemplatedControl.ForegroundProperty, "Accent"));
                break;
            case UploadState.Done:
                detail.Children.Add(ChatUi.With(UiKit.Text(Format.Bytes(item.Size), "small"), t => t.FontSize = 10.5));
                break;
            case UploadState.Failed:
                var fail = ChatUi.With(UiKit.Text("Failed"), t => { t.FontSize = 10.5; ResourceBindings.Res(t, TextBlock.ForegroundProperty, "Err"); });
                ToolTip.SetTip(fail, item.Error);
                var retry = UiKit.Button("Retry", () => uploads.Retry(item), "link");
                retry.FontSize = 10.5;
                detail.Children.Add(ChatUi.Row(6, fail, retry));
                break;
        }

        // Removing goes through the queue, whose Changed event then rebuilds the tray without this
        // card.
        var remove = UiKit.IconButton("x", "Remove " + item.Name, () => uploads.Remove(item), 12);
        remove.VerticalAlignment = VerticalAlignment.Center;

        var card = new Border
        {
            Padding = new Thickness(6), CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1),
            Child = ChatUi.Row(8, thumbBox, detail, remove),
        };
        return ResourceBindings.Res(ResourceBindings.Res(card, Border.BackgroundProperty, "Surface"), Border.BorderBrushProperty, "Border");
    }
}
