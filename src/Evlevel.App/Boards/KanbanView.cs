/*
 * Builds the board's kanban view as an Avalonia control tree from a BoardContext. Build lays out
 * one column per list, or one swimlane band per group, and each column is made from a header, its
 * cards and, outside lanes, an add-card row. Columns accept two drag payloads: a card id, which
 * becomes a Move at an index worked out from the pointer, and a "list:"-prefixed list id from a
 * header grip, which becomes a MoveList. The board's and each column's scroll offsets, the open
 * add-card row and its draft all live on the context, so a re-render rebuilds the view where the
 * user left it. Menus, keys and drops call the model and mostly do not await it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evlevel.App.Controls;
using Evlevel.App.Ui;
using Evlevel.Core;

namespace Evlevel.App.Boards;

/// <summary>The board view: one column per list, cards dragged between them, swimlanes when grouped.</summary>
public static class KanbanView
{
    /// <summary>The debug drag command finds columns by this width.</summary>
    public const double ColumnWidth = 272;

    /// <summary>A list header dragged onto another column carries this prefix before the list id.</summary>
    private const string ListPayload = "list:";

    /// <summary>
    /// Returns the scrolled board, wrapped in a DockPanel with a presence strip on top when the
    /// model lists other viewers. Without grouping, one row holds every list's column plus the
    /// add-list column. With grouping, each group gets a titled band with a card count and a row of
    /// lane columns, and no add-list column.
    /// </summary>
    public static Control Build(BoardContext ctx)
    {
        var cards = ctx.Visible;
        Control content;
        if (ctx.GroupBy == GroupBy.None)
        {
            var row = BoardUi.H(12);
            // Each column gets only the visible cards whose ListId matches, in ctx.Visible order.
            // A list with no matching cards still gets an empty column, so cards can be dropped
            // into it.
            foreach (var l in ctx.Model.Lists) row.Children.Add(Column(ctx, l, cards.Where(c => c.ListId == l.Id).ToList(), false));
            row.Children.Add(AddListColumn(ctx));
            row.Margin = new Thickness(16);
            content = row;
        }
        else
        {
            // Swimlanes: one band per group, each with the board's columns.
            var lanes = BoardUi.V(18);
            lanes.Margin = new Thickness(16);
            foreach (var g in Grouping.Groups(ctx.GroupBy, cards))
            {
                var row = BoardUi.H(12);
                foreach (var l in ctx.Model.Lists) row.Children.Add(Column(ctx, l, g.Cards.Where(c => c.ListId == l.Id).ToList(), true));
                lanes.Children.Add(BoardUi.V(8,
                    BoardUi.H(8, BoardUi.Section(g.Title.ToUpperInvariant()), UiKit.Chip(g.Cards.Count.ToString(), BoardUi.C("Text3"))),
                    row));
            }
            // When grouping yields no groups, an empty-state message replaces the whole board, so
            // neither scroll restore nor the presence strip is set up.
            if (lanes.Children.Count == 0) return BoardUi.Empty("filter", "No cards match");
            content = lanes;
        }
        // Ungrouped columns scroll their own cards, so the board only scrolls sideways. In lanes,
        // the bands stack and the board scrolls vertically too.
        var scroll = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ctx.GroupBy == GroupBy.None ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto,
        };
        // The board offset is kept on ctx, so the next Build puts the viewer back where it was.
        var board = Restore(scroll, () => ctx.BoardScroll, v => ctx.BoardScroll = v);
        // Who else has the board open, from the presence frames.
        var others = ctx.Model.Viewers;
        if (others.Count == 0) return board;
        // A null display name reads "Someone"; for example, viewers named X and null give "X,
        // Someone are viewing this board", and a single viewer gives "… is viewing this board".
        var names = string.Join(", ", others.Select(v => v.DisplayName ?? "Someone"));
        var strip = BoardUi.H(6, UiKit.Icon("eye", 13, "Accent"),
            BoardUi.Avatars(others.Select(v => (v.DisplayName ?? "Someone", v.AvatarUrl)), 20),
            UiKit.Text(names + (others.Count == 1 ? " is" : " are") + " viewing this board", "small").With(t => t.VerticalAlignment = VerticalAlignment.Center));
        strip.Margin = new Thickness(18, 10, 18, 0);
        DockPanel.SetDock(strip, Dock.Top);
        return new DockPanel { Children = { strip, board } };
    }

    /// <summary>Puts a scroll position back once the viewer is laid out, and records every later change.</summary>
    public static Control Restore(ScrollViewer scroll, Func<Vector> get, Action<Vector> set)
    {
        // Until the saved offset is back, the viewer's own first layout (at 0,0) must not overwrite it.
        bool restored = false;
        // The offset is put back only after attach, at Loaded priority, once layout has run. The
        // flag flips in the same callback, so ScrollChanged events from the first layout at 0,0
        // are not saved. Attaching again repeats the restore from whatever was saved last.
        scroll.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => { scroll.Offset = get(); restored = true; }, DispatcherPriority.Loaded);
        // After the restore, every offset change, including the one the restore itself causes, is
        // written back through set.
        scroll.ScrollChanged += (_, _) => { if (restored) set(scroll.Offset); };
        return scroll;
    }

    /// <summary>
    /// Lane columns skip the add-card row and their own scroll viewer, give the cards a minimum
    /// height so an empty lane cell stays droppable, and align to the top instead of stretching.
    /// </summary>
    private static Control Column(BoardContext ctx, CardList list, List<CardSummary> cards, bool lane)
    {
        var m = ctx.Model;
        var stack = new StackPanel { Spacing = 8 };
        foreach (var c in cards) stack.Children.Add(Card(ctx, c));

        var dock = new DockPanel();
        var header = Header(ctx, list);
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);
        if (!lane)
        {
            var add = AddCardRow(ctx, list);
            DockPanel.SetDock(add, Dock.Bottom);
            dock.Children.Add(add);
            var sv = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(0, 6) };
            // Offsets are keyed by list id; a list with no saved entry starts at the default
            // Vector, 0,0.
            dock.Children.Add(Restore(sv, () => ctx.ColumnScroll.GetValueOrDefault(list.Id), v => ctx.ColumnScroll[list.Id] = v));
        }
        else
        {
            stack.Margin = new Thickness(0, 6, 0, 0);
            stack.MinHeight = 40;
            dock.Children.Add(stack);
        }

        var column = new Border
        {
            Width = ColumnWidth, Padding = new Thickness(8), CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1), BorderBrush = Brushes.Transparent,
            VerticalAlignment = lane ? VerticalAlignment.Top : VerticalAlignment.Stretch,
            Child = dock,
        }.Res(Border.BackgroundProperty, "Surface2");
        AutomationProperties.SetName(column, list.Title);

        // Over highlights the border with the Accent resource; Leave and Drop both reset it to
        // transparent.
        Drag.SetTarget(column, new DropTarget
        {
            Over = (_, _) => column.Res(Border.BorderBrushProperty, "Accent"),
            Leave = () => column.BorderBrush = Brushes.Transparent,
            Drop = (payload, p) =>
            {
                column.BorderBrush = Brushes.Transparent;
                if (payload.StartsWith(ListPayload))
                {
                    // The list id is the text after the prefix, and the target position is this
                    // column's current index in m.Lists; the move is not awaited.
                    _ = m.MoveList(payload[ListPayload.Length..], m.Lists.IndexOf(list));
                    return;
                }
                // The drop lands before the first shown card whose middle is below the pointer; the
                // index is counted in the whole list, hidden (filtered) cards included.
                int shown = 0;
                foreach (var child in stack.Children)
                {
                    // Each card's vertical middle is translated into column coordinates; a card
                    // whose translation fails counts as above the pointer.
                    if (child.TranslatePoint(new Point(0, child.Bounds.Height / 2), column) is { } mid && mid.Y > p.Y) break;
                    shown++;
                }
                // Example: shown cards A,B,C in a list holding A,X,B,C, with X hidden. A pointer
                // above B's middle gives shown=1 and index=FindIndex(B)=2. A pointer past C gives
                // FindIndex(C)+1=4. A column with no shown cards appends at list.Cards.Count.
                int index = shown < cards.Count
                    ? list.Cards.FindIndex(c => c.Id == cards[shown].Id)
                    : cards.Count > 0 ? list.Cards.FindIndex(c => c.Id == cards[^1].Id) + 1 : list.Cards.Count;
                // Math.Max turns a -1 from a FindIndex miss into 0, so the move never gets a
                // negative index.
                _ = m.Move(payload, list.Id, Math.Max(0, index));
            },
        });
        return column;
    }

    /// <summary>
    /// Builds the list header: a colour dot, the title, a card count, an over-limit icon and an
    /// actions menu, wrapped in a grip that drags the list.
    /// </summary>
    private static Control Header(BoardContext ctx, CardList list)
    {
        var m = ctx.Model;
        // With a positive WIP limit the count reads cards over limit, e.g. 5 cards and limit 4
        // give "5/4"; a null or zero limit shows just the card count. OverLimit colours the count
        // with Err.
        var count = list.WipLimit is > 0 ? $"{list.Cards.Count}/{list.WipLimit}" : list.Cards.Count.ToString();
        var countText = UiKit.Text(count, "small").With(t => t.VerticalAlignment = VerticalAlignment.Center);
        if (list.OverLimit) countText.Res(TextBlock.ForegroundProperty, "Err");

        // The button's own action is empty; the actions come from the flyout attached below.
        var more = UiKit.IconButton("more", $"List actions: {list.Title}", () => { }, 14);
        var menu = new MenuFlyout();
        menu.Items.Add(BoardUi.Item("Rename…", () => BoardUi.ShowModal(BoardPanels.Prompt("Rename list", "Title", list.Title, "Rename",
            t => m.UpdateList(list.Id, new ListPatch(Title: t))), more), "pencil"));
        menu.Items.Add(BoardUi.Sub("Colour", ListColors.All.Select(hex => BoardUi.Item(ListColors.Name(hex),
            () => _ = m.UpdateList(list.Id, new ListPatch(Color: hex)), null, true,
            string.Equals(hex, list.Color, StringComparison.OrdinalIgnoreCase)))));
        // Input is saved only if it parses as a non-negative integer, so 0 is stored as given;
        // anything else returns a completed task and leaves the list unchanged.
        menu.Items.Add(BoardUi.Item("WIP limit…", () => BoardUi.ShowModal(BoardPanels.Prompt("WIP limit", "Cards at most (0 for none)",
            (list.WipLimit ?? 0).ToString(), "Save",
            t => int.TryParse(t, out var n) && n >= 0 ? m.UpdateList(list.Id, new ListPatch(WipLimit: n)) : Task.CompletedTask), more), "alert"));
        menu.Items.Add(new Separator());
        menu.Items.Add(BoardUi.Item("Archive all cards", () => _ = m.ArchiveAllCards(list), "archive", list.Cards.Count > 0));
        menu.Items.Add(BoardUi.Item("Delete list…", async () =>
        {
            // DeleteList runs only when the confirm dialog returns true.
            if (await BoardUi.Confirm(more, $"Delete the list “{list.Title}”?", "Its cards are deleted with it.", "Delete", true))
                await m.DeleteList(list);
        }, "trash"));
        more.Flyout = menu;

        var title = UiKit.Text(list.Title).With(t => { t.FontWeight = FontWeight.SemiBold; t.VerticalAlignment = VerticalAlignment.Center; });
        var header = BoardUi.Cols("Auto,*,Auto,Auto", 6,
            new Ellipse { Width = 9, Height = 9, Fill = BoardUi.B(BoardUi.ListColor(list.Color)), VerticalAlignment = VerticalAlignment.Center },
            BoardUi.H(6, title, countText),
            list.OverLimit ? UiKit.Icon("alert", 13, "Err").With(i => ToolTip.SetTip(i, $"Over the WIP limit of {list.WipLimit}")) : null,
            more);
        // The transparent background makes the whole grip, not just its text, hit-testable. The
        // drag source carries "list:" plus the list id, shows a title ghost, and does nothing on a
        // plain click.
        var grip = new Border { Background = Brushes.Transparent, Child = header, Padding = new Thickness(4, 2), Cursor = new Cursor(StandardCursorType.SizeAll) };
        // Dragging the header onto another column moves the whole list there.
        Drag.Source(grip, ListPayload + list.Id, () => new Border
        {
            Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(8),
            Child = UiKit.Text(list.Title).With(t => t.FontWeight = FontWeight.SemiBold),
        }.Res(Border.BackgroundProperty, "Surface3"), () => { });
        return grip;
    }

    /// <summary>
    /// Only the list whose id matches ctx.AddingList shows the text box. Every other list shows a
    /// button that sets AddingList, clears the draft and re-renders, which moves the open row to
    /// that list.
    /// </summary>
    private static Control AddCardRow(BoardContext ctx, CardList list)
    {
        if (ctx.AddingList != list.Id)
        {
            var open = BoardUi.ToolButton("plus", "Add a card", () =>
            {
                ctx.AddingList = list.Id;
                ctx.AddDraft = "";
                ctx.Render();
            }, $"Add a card to {list.Title}", "ghost");
            open.HorizontalAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetName(open, $"Add a card to {list.Title}");
            return open;
        }

        var box = new TextBox { Text = ctx.AddDraft, Watermark = "Card title", AcceptsReturn = false };
        AutomationProperties.SetName(box, $"New card in {list.Title}");
        // The draft is copied to ctx on every change, so a re-render rebuilds the box with the
        // same text.
        box.TextChanged += (_, _) => ctx.AddDraft = box.Text ?? "";
        // Closing clears both context fields and re-renders, which swaps the box back to the
        // button.
        void Close() { ctx.AddingList = null; ctx.AddDraft = ""; ctx.Render(); }
        void Add()
        {
            var text = ctx.AddDraft;
            // Whitespace-only text adds nothing; other text goes to AddCard as typed, untrimmed.
            if (text.Trim().Length == 0) return;
            // The row stays open for the next card; the reload after the create rebuilds it empty.
            ctx.AddDraft = "";
            _ = ctx.Model.AddCard(text, list.Id);
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Add(); e.Handled = true; }
            else if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        };
        // An open row keeps the focus across re-renders (a reload rebuilds it), but never takes it
        // from another text box, such as the filter box.
        box.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            // The check skips focusing only when a different, still attached text box holds focus;
            // otherwise the box takes focus and the caret moves to the end of the kept draft.
            if (TopLevel.GetTopLevel(box)?.FocusManager?.GetFocusedElement() is TextBox other && other != box && other.IsAttachedToVisualTree()) return;
            box.Focus();
            box.CaretIndex = box.Text?.Length ?? 0;
        }, DispatcherPriority.Loaded);
        return BoardUi.V(6, box, BoardUi.H(6, UiKit.Button("Add card", Add, "brand"), UiKit.IconButton("x", "Cancel", Close, 14)));
    }

    /// <summary>
    /// Enter clears the box and passes the text as typed to AddList without awaiting; other keys
    /// pass through.
    /// </summary>
    private static Control AddListColumn(BoardContext ctx)
    {
        var box = new TextBox { Watermark = "Add a list…" };
        AutomationProperties.SetName(box, "Add a list");
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            var t = box.Text ?? "";
            box.Text = "";
            _ = ctx.Model.AddList(t);
        };
        return new Border { Width = ColumnWidth, Padding = new Thickness(8), CornerRadius = new CornerRadius(10), VerticalAlignment = VerticalAlignment.Top, Child = box }
            .Res(Border.BackgroundProperty, "Surface2");
    }

    /// <summary>The card face: type, title, labels, then a footer of what is known about it.</summary>
    private static Control Face(BoardContext ctx, CardSummary c)
    {
        var m = ctx.Model;
        // A card counts as done when CompletedAt is set: its title is struck through and dimmed to
        // Text3.
        bool done = c.CompletedAt is not null;
        var title = UiKit.Wrap(c.Title).With(t =>
        {
            t.FontSize = 13.5; t.FontWeight = FontWeight.Medium;
            t.TextDecorations = done ? TextDecorations.Strikethrough : null;
            t.Res(TextBlock.ForegroundProperty, done ? "Text3" : "Text");
        });
        var face = BoardUi.V(7, BoardUi.Cols("Auto,*", 7,
            UiKit.Icon(CardTypes.Icon(c.Kind), 14).With(i => { i.Foreground = BoardUi.B(BoardUi.TypeColor(c.Kind)); i.VerticalAlignment = VerticalAlignment.Top; i.Margin = new Thickness(0, 2, 0, 0); }),
            title));

        if (c.Labels is { Count: > 0 } labels)
        {
            var flow = BoardUi.Flow();
            // Each label chip uses the label's hex colour, with Text3 as the fallback colour.
            foreach (var l in labels) flow.Children.Add(UiKit.Chip(l.Label.Name, UiKit.Hex(l.Label.Color, BoardUi.C("Text3"))));
            face.Children.Add(flow);
        }

        var foot = BoardUi.Flow();
        if (c.Priority is { } p) foot.Children.Add(UiKit.Chip(Priorities.Label(p), BoardUi.PriorityColor(p), true));
        if (BoardUi.DuePill(c.DueDate, c.CompletedAt) is { } due) foot.Children.Add(due);
        if (c.StoryPoints is { } pts) foot.Children.Add(UiKit.Chip($"{pts} pt", BoardUi.C("Text3")));
        if (m.IsBlocked(c)) foot.Children.Add(UiKit.Icon("hand", 13, "Err").With(i => ToolTip.SetTip(i, "Blocked")));
        // The checklist count shows only for a positive total; a null done count reads 0, and the
        // Ok colour marks a full checklist, e.g. 3/3, while 1/3 stays Text3.
        if (c.ChecklistTotal is > 0 && c.ChecklistDone is var cd)
            foot.Children.Add(Count("checklist", $"{cd ?? 0}/{c.ChecklistTotal}", cd == c.ChecklistTotal ? "Ok" : "Text3"));
        if (c.Count?.Comments is int n and > 0) foot.Children.Add(Count("message-square", n.ToString(), "Text3"));
        if (c.Count?.Attachments is int a and > 0) foot.Children.Add(Count("paperclip", a.ToString(), "Text3"));
        // The epic chip appears only when the model resolves the epic id, with Purple as the
        // fallback colour.
        if (c.EpicEntityId is { } e && m.Epic(e) is { } epic)
            foot.Children.Add(UiKit.Chip(epic.Title, UiKit.Hex(epic.Color, BoardUi.C("Purple")), false, "zap"));

        var viewers = m.ViewersOf(c.Id);
        // An assignee without a display name falls back to the user's Name.
        var people = (c.Assignees ?? []).Select(x => (x.User.DisplayName ?? x.User.Name, x.User.AvatarUrl)).ToList();
        Control? right = null;
        if (viewers.Count > 0 || people.Count > 0)
            right = BoardUi.H(6,
                viewers.Count > 0 ? BoardUi.H(2, UiKit.Icon("eye", 12, "Accent"), BoardUi.Avatars(viewers.Select(v => (v.DisplayName ?? "", v.AvatarUrl)), 16))
                    .With(v => ToolTip.SetTip(v, "Viewing now: " + string.Join(", ", viewers.Select(v => v.DisplayName)))) : null,
                people.Count > 0 ? BoardUi.Avatars(people, 20) : null).With(x => x.VerticalAlignment = VerticalAlignment.Bottom);
        // The footer row is added only when there is a chip or a person to show, so a bare card
        // ends at its title and labels.
        if (foot.Children.Count > 0 || right is not null)
            face.Children.Add(BoardUi.Cols("*,Auto", 6, foot, right));
        return face;
    }

    private static Control Count(string icon, string text, string token) =>
        BoardUi.H(3, UiKit.Icon(icon, 12, token), UiKit.Text(text, "small").With(t => t.VerticalAlignment = VerticalAlignment.Center));

    /// <summary>
    /// Cards are focusable borders: Enter opens the card and Delete asks before deleting. The drag
    /// source carries the card id, builds a fresh face as its ghost, and opens the card on a plain
    /// click.
    /// </summary>
    private static Control Card(BoardContext ctx, CardSummary c)
    {
        var card = new Border
        {
            Classes = { "card" }, Padding = new Thickness(10, 9), Child = Face(ctx, c),
            Cursor = new Cursor(StandardCursorType.Hand), Focusable = true,
        };
        AutomationProperties.SetName(card, c.Title);
        card.ContextMenu = CardMenu(ctx, c, card);
        card.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) ctx.Open(c.Id);
            else if (e.Key == Key.Delete) _ = ConfirmDelete(ctx, c, card);
        };
        Drag.Source(card, c.Id, () => new Border { Classes = { "card" }, Padding = new Thickness(10, 9), Child = Face(ctx, c) }, () => ctx.Open(c.Id));
        return card;
    }

    /// <summary>
    /// Builds a card's context menu. "Move to" appends the card at the end of the chosen list,
    /// using that list's current card count as the index. Most actions discard the model's task.
    /// </summary>
    public static ContextMenu CardMenu(BoardContext ctx, CardSummary c, Control anchor)
    {
        var m = ctx.Model;
        bool done = c.CompletedAt is not null;
        return new ContextMenu
        {
            Items =
            {
                BoardUi.Item("Open", () => ctx.Open(c.Id), "external"),
                BoardUi.Item(done ? "Mark incomplete" : "Mark complete", () => _ = m.SetComplete(c, !done), "check-circle"),
                BoardUi.Sub("Move to", m.Lists.Select(l => BoardUi.Item(l.Title,
                    () => _ = m.Move(c.Id, l.Id, l.Cards.Count), null, l.Id != c.ListId, l.Id == c.ListId))),
                BoardUi.Item("Copy link", () => _ = CardOps.CopyLink(ctx.App, anchor, c.Id), "link"),
                BoardUi.Item("Duplicate", () => _ = m.Duplicate(c), "copy"),
                new Separator(),
                BoardUi.Item("Archive", () => _ = m.Archive(c), "archive"),
                BoardUi.Item("Delete…", () => _ = ConfirmDelete(ctx, c, anchor), "trash"),
            },
        };
    }

    /// <summary>The model deletes without asking; the confirm is the caller's job.</summary>
    public static async Task ConfirmDelete(BoardContext ctx, CardSummary c, Control from)
    {
        // The model's Delete runs only when the confirm dialog returns true.
        if (await BoardUi.Confirm(from, $"Delete “{c.Title}”?", "This can’t be undone.", "Delete", true))
            await ctx.Model.Delete(c);
    }
}
