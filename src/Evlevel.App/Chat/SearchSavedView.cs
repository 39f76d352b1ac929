/*
 * Provides workspace message search and the saved-items page. In SearchView, each text change runs
 * Schedule, which cancels the previous token source and waits 250 ms before showing a progress bar
 * and calling the search API. It then renders the results, unless a newer keystroke has cancelled
 * it in the meantime. A search requested through the chat model's PendingSearch is copied into the
 * box when the view attaches, or later whenever that property changes. Result and ResultButton
 * build the row for one message, with highlighted matches, and SavedView reuses them. SavedView
 * requests saved messages and reminders together, then lists the reminders by time followed by the
 * saved messages, each with its own remove action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Evlevel.App.Controls;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;
using static Evlevel.App.Ui.UiKit;
using static Evlevel.App.Chat.ChatUi;

namespace Evlevel.App.Chat;

/// <summary>Workspace-wide message search (250ms debounce, supersede past 2 chars).</summary>
public sealed class SearchView : UserControl
{
    private readonly AppViewModel app;
    private readonly TextBox query;
    /// <summary>
    /// Holds whichever is current: the empty or error panel, the progress bar, or the scrolling
    /// result list.
    /// </summary>
    private readonly ContentControl results = new();
    /// <summary>
    /// The token source of the most recent Schedule call; the next call cancels it so that older
    /// delays and responses are abandoned.
    /// </summary>
    private CancellationTokenSource? pending;

    public SearchView(AppViewModel app)
    {
        this.app = app;

        query = new TextBox
        {
            Watermark = "Search messages in " + (app.Workspace?.Name ?? "this workspace"),
            FontSize = 15,
            Padding = new Thickness(36, 9, 12, 9)
        };
        // The icon is layered over the left edge of the box, and the box's 36 px left padding
        // keeps typed text clear of it. IsHitTestVisible false lets clicks pass through to the
        // box.
        var field = new Panel
        {
            Children =
            {
                query,
                With(Icon("search", 16, "Text3"), icon =>
                {
                    icon.Margin = new Thickness(12, 0);
                    icon.HorizontalAlignment = HorizontalAlignment.Left;
                    icon.IsHitTestVisible = false;
                })
            }
        };
        // This also fires when TakePending sets the text, so a handed-over search runs through the
        // same debounce.
        query.TextChanged += (_, _) => Schedule();

        var header = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(24, 20, 24, 12),
            MaxWidth = 860,
            Children = { Text("Search", "display"), field }
        };
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(results);
        Content = root;
        // The starting state matches what Schedule shows for a query that is too short.
        Empty("search", "Search your conversations",
            "Find messages in every channel and direct message you’re part of.");

        // Subscribing only while attached stops the chat model from calling into a detached view.
        // Calling TakePending on attach picks up a search requested before the view was shown.
        // Focus is posted so it runs after this handler returns.
        AttachedToVisualTree += (_, _) =>
        {
            app.Chat.PropertyChanged += OnChat;
            TakePending();
            Dispatcher.UIThread.Post(() => query.Focus());
        };
        DetachedFromVisualTree += (_, _) => app.Chat.PropertyChanged -= OnChat;
    }

    private void OnChat(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ChatModel.PendingSearch))
            TakePending();
    }

    /// <summary>
    /// PendingSearch is cleared before the text is set, so the request is used once and any further
    /// notification finds null and returns. The caret is moved to the end so that typing continues
    /// the query.
    /// </summary>
    private void TakePending()
    {
        if (app.Chat.PendingSearch is not { } text)
            return;
        app.Chat.PendingSearch = null;
        query.Text = text;
        query.CaretIndex = text.Length;
    }

    private void Empty(string icon, string title, string body)
    {
        results.Content = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 380,
            Margin = new Thickness(0, 0, 0, 80),
            Children =
            {
                With(Icon(icon, 30, "Text3"), i => i.HorizontalAlignment = HorizontalAlignment.Center),
                With(Text(title, "h2"), t => t.HorizontalAlignment = HorizontalAlignment.Center),
                With(Wrap(body, "muted"), t => t.TextAlignment = TextAlignment.Center)
            }
        };
    }

    /// <summary>
    /// The method is async void because it is driven by the TextChanged event. cts is a local copy,
    /// so every later check refers to this call's source even after pending is replaced. For
    /// example, typing "ab" and then "abc" within 250 ms cancels the first delay, and only "abc" is
    /// searched.
    /// </summary>
    private async void Schedule()
    {
        pending?.Cancel();
        var cts = pending = new CancellationTokenSource();
        var q = query.Text?.Trim() ?? "";
        // A short query still replaced pending above, so an in-flight search for a longer query
        // gets cancelled and its results are never shown.
        if (q.Length < 2 || app.Chat.WorkspaceId is not { } ws)
        {
            Empty("search", "Search your conversations",
                "Find messages in every channel and direct message you’re part of.");
            return;
        }
        try
        {
            // Cancellation during the delay lands in the catch, which returns silently.
            await Task.Delay(250, cts.Token);
        }
        catch
        {
            return;
        }

        results.Content = new ProgressBar
        {
            IsIndeterminate = true,
            Width = 160,
            Height = 3,
            MinHeight = 3,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 30)
        }.Res(TemplatedControl.ForegroundProperty, "Accent");
        List<Message> found;
        try
        {
            // The search call gets no token, so a superseded request still completes; the
            // IsCancellationRequested checks below discard its outcome.
            found = await app.Api.Search(ws, q);
        }
        catch (Exception ex)
        {
            // An error is shown only if this search is still the latest, so a stale failure cannot
            // overwrite newer results.
            if (!cts.IsCancellationRequested)
                Empty("alert", "Search failed", ex.Message);
            return;
        }

        if (cts.IsCancellationRequested)
            return;
        if (found.Count == 0)
        {
            Empty("search", "No messages found", "Try different words.");
            return;
        }

        var list = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(24, 0, 24, 24),
            MaxWidth = 860,
            Children =
            {
                With(Text($"{found.Count} result{(found.Count == 1 ? "" : "s")}", "section"), t => t.Margin = new Thickness(4, 0, 0, 4))
            }
        };
        foreach (var m in found)
            list.Children.Add(ResultButton(app, m, q, () => app.Chat.Jump(m)));
        results.Content = new ScrollViewer { Content = list };
    }

    /// <summary>One search/saved result row: who, where, when, body preview.</summary>
    public static Control Result(AppViewModel app, Message m, string query = "")
    {
        var chat = app.Chat;
        var top = Row(6, With(Text(chat.Name(m.AuthorId)), t => t.FontWeight = FontWeight.SemiBold));
        if (chat.Channel(m.ChannelId) is { } where)
            top.Children.Add(With(Text(ChatUi.ConversationTitle(chat, where), "small"), t => t.VerticalAlignment = VerticalAlignment.Center));
        if (m.ThreadRootId != null)
            top.Children.Add(With(Text("in a thread", "small"), t =>
            {
                t.VerticalAlignment = VerticalAlignment.Center;
                t.Res(TextBlock.ForegroundProperty, "Text4");
            }));
        // The author, conversation and thread marker fill the stretching column, and the short
        // timestamp sits at the right.
        var meta = Columns("*,Auto", top, Text(Format.DateTimeShort(m.CreatedAt), "small"));

        var preview = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 13,
            Inlines = new InlineCollection()
        }.Res(TextBlock.ForegroundProperty, "Text2");
        var text = ChatUi.Preview(chat, m);
        var pos = 0;
        // The ranges are walked in order: the gap before each one becomes a plain run, the match
        // itself gets a tinted run, and pos moves past it. For example, with "hello world" and a
        // range of (6, 5), the runs are "hello " plain and "world" tinted, and pos ends at 11.
        // This relies on ascending, non-overlapping ranges.
        foreach (var (start, length) in SearchHighlight.Ranges(text, query))
        {
            if (start > pos)
                preview.Inlines.Add(new Run(text[pos..start]));
            preview.Inlines.Add(new Run(text.Substring(start, length))
            {
                Background = Tint("Warn", 0.3),
                Foreground = Brush("Text")
            });
            pos = start + length;
        }
        // The tail after the last match is added here; when there are no ranges, the whole text
        // goes in as one plain run.
        if (pos < text.Length)
            preview.Inlines.Add(new Run(text[pos..]));

        var body = Columns("Auto,*",
            Avatar(app, m.AuthorId, 28, false),
            Column(3, meta, preview));
        body.ColumnSpacing = 10;
        return body;
    }

    /// <summary>A clickable result row taking the whole width.</summary>
    public static Button ResultButton(AppViewModel app, Message m, string query, Action open)
    {
        // The row fills the full width, and the caller chooses what a click does.
        var b = new Button
        {
            Content = Result(app, m, query),
            Classes = { "ghost" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 8)
        };
        b.Click += (_, _) => open();
        return b;
    }
}

/// <summary>The current user's bookmarks.</summary>
public sealed class SavedView : UserControl
{
    private readonly AppViewModel app;
    /// <summary>
    /// At first this holds only the progress bar; Load clears it and refills it with the section
    /// headings and rows.
    /// </summary>
    private readonly StackPanel body = new() { Spacing = 4, Margin = new Thickness(24, 0, 24, 24), MaxWidth = 860 };

    public SavedView(AppViewModel app)
    {
        this.app = app;
        // Refresh runs Load again; the old rows stay visible until the new data arrives and the
        // body is cleared.
        var header = Columns("*,Auto", Text("Saved items", "display"),
            IconButton("refresh", "Refresh", () => _ = Load()));
        header.Margin = new Thickness(24, 20, 24, 14);
        header.MaxWidth = 860;
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(new ScrollViewer { Content = body });
        Content = root;
        body.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Height = 3,
            MinHeight = 3,
            Width = 160
        }.Res(TemplatedControl.ForegroundProperty, "Accent"));
        _ = Load();
    }

    private async Task Load()
    {
        if (app.Chat.WorkspaceId is not { } workspaceId)
            return;
        // Both requests start before either is awaited, so they run at the same time.
        var messages = app.Api.Saved(workspaceId);
        var reminders = app.Api.Reminders(workspaceId);
        List<Message> saved;
        List<Reminder> upcoming;
        try
        {
            saved = await messages;
        }
        catch (Exception e)
        {
            // Failing to load saved messages replaces the whole page with the error text.
            body.Children.Clear();
            body.Children.Add(Wrap(e.Message, "error"));
            return;
        }
        // A failure to load reminders only leaves that section out; the reminders that do load are
        // shown soonest first.
        try { upcoming = (await reminders).OrderBy(x => x.RemindAt).ToList(); }
        catch { upcoming = new(); }
        var chat = app.Chat;

        body.Children.Clear();
        if (upcoming.Count > 0)
        {
            body.Children.Add(With(Text("UPCOMING REMINDERS", "section"), t => t.Margin = new Thickness(4, 4, 0, 4)));
            foreach (var rem in upcoming)
            {
                // row is declared first so that Cancel can remove the card it belongs to; the card
                // is assigned before any click can happen.
                Control? row = null;
                var time = Column(
                    2,
                    With(Text(Format.DateTimeShort(rem.RemindAt)), t =>
                    {
                        t.FontWeight = FontWeight.SemiBold;
                        t.FontSize = 12.5;
                    }),
                    With(Text(chat.Name(rem.AuthorId) + ": " + MessageFormat.Plain(rem.Preview ?? "", chat.Name), "small"), t => t.FontSize = 12.5));
                row = Card(Columns("Auto,*,Auto,Auto",
                    Icon("alarm", 18, "Warn"),
                    time,
                    With(Button("View", () => chat.Jump(new Message { Id = rem.MessageId, ChannelId = rem.ChannelId, AuthorId = rem.AuthorId, CreatedAt = rem.RemindAt }), "quiet"), b => b.VerticalAlignment = VerticalAlignment.Center),
                    With(Button("Cancel", async () =>
                    {
                        // The card is removed only after the delete succeeds; on failure the error
                        // is shown and the card stays.
                        try { await app.Api.DeleteReminder(rem.Id); body.Children.Remove(row!); }
                        catch (Exception e) { app.ShowError(e); }
                    }, "quiet"), b => b.VerticalAlignment = VerticalAlignment.Center)), 10);
                body.Children.Add(row);
            }
        }
        body.Children.Add(With(Text("SAVED MESSAGES", "section"), t => t.Margin = new Thickness(4, 14, 0, 4)));
        if (saved.Count == 0)
        {
            // When nothing is saved, this hint appears under the heading.
            body.Children.Add(With(Wrap("Save messages with the bookmark button to find them here later.", "muted"),
                t => t.Margin = new Thickness(4, 0)));
        }
        foreach (var m in saved)
        {
            Control? row = null;
            // An empty query gives the preview no highlighted ranges.
            var open = SearchView.ResultButton(app, m, "", () => chat.Jump(m));
            var remove = With(Button("Remove", () =>
            {
                // The row is removed at once, right after ToggleSaved, without waiting for
                // anything from it.
                chat.ToggleSaved(m);
                body.Children.Remove(row!);
            }, "link"), b => { b.VerticalAlignment = VerticalAlignment.Top; b.Margin = new Thickness(0, 10, 8, 0); });
            row = Columns("*,Auto", open, remove);
            body.Children.Add(row);
        }
    }
}
