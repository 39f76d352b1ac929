using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Evlevel.App.ViewModels;

namespace Evlevel.App.Chat;

/// <summary>Scrolling windowed list of many MessageItems: only visible ones
/// get controls (the virtualizing panel), so long threads stay flat.
/// HEADERS are extra rows of the same list, placed before the first
/// message.</summary>
public sealed class MessageList : UserControl
{
    private readonly ObservableCollection<object> rows = [];
    private readonly ObservableCollection<MessageItem> source;
    private readonly int heads;
    private readonly ItemsControl items;
    private ScrollViewer scroll;
    // follow the bottom while the view is at the end; a deliberate scroll
    // away releases it, reaching the end again re-engages
    private bool stick = true, initial = true;
    private readonly Func<Task> loadOlder;
    private readonly Func<bool> hasOlder;
    private bool loading;
    /// <summary>Whether a message is the user's own: an appended own message
    /// always brings the view to the bottom.</summary>
    public Func<MessageItem, bool> IsMine { get; set; }

    public MessageList(ObservableCollection<MessageItem> source, IReadOnlyList<object> headers,
        Func<object, Control> build, Func<Task> loadOlder = null, Func<bool> hasOlder = null)
    {
        this.source = source;
        this.loadOlder = loadOlder;
        this.hasOlder = hasOlder;
        heads = headers.Count;
        foreach (var h in headers) rows.Add(h);
        foreach (var m in source) rows.Add(m);
        // Content that is there from the start is shown from the end on attach below.
        initial = source.Count == 0;
        items = new ItemsControl
        {
            ItemsSource = rows,
            ItemTemplate = new FuncDataTemplate<object>((o, _) => o is null ? null : build(o), false),
            ItemsPanel = new FuncTemplate<Panel>(() => new VirtualizingStackPanel()),
            // fold the message-gap padding into the presenter
            Template = new FuncControlTemplate<ItemsControl>((_, ns) =>
            {
                scroll = new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = new ItemsPresenter
                        { Name = "PART_ItemsPresenter", Margin = new Thickness(0, 8) }
                            .RegisterInNameScope(ns)
                };
                scroll.ScrollChanged += OnScroll;
                return scroll;
            })
        };
        Content = items;
        // must detach or the chat list (static) pins every closed thread
        source.CollectionChanged += OnSource;
        // Unsubscribing on detach keeps the source collection from holding this control alive;
        // attaching again subscribes again and catches up on what changed in between.
        DetachedFromVisualTree += (_, _) => source.CollectionChanged -= OnSource;
        // opening a chat = viewing it from the END
        AttachedToVisualTree += (_, _) =>
        {
            source.CollectionChanged -= OnSource;
            source.CollectionChanged += OnSource;
            if (!rows.Skip(heads).SequenceEqual(source)) OnSource(source, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            if (source.Count > 0) ToBottom();
        };
    }
    void OnSource(object sender, NotifyCollectionChangedEventArgs e)
    {
        var grew = false;
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                for (var i = 0; i < e.NewItems.Count; i++)
                    rows.Insert(heads + e.NewStartingIndex + i, e.NewItems[i]);
                // Only an append at the end counts as growth; inserts above (older pages) must not
                // pull the view down.
                grew = e.NewStartingIndex + e.NewItems.Count == source.Count;
                break;
            case NotifyCollectionChangedAction.Remove:
                // Each removal shifts later rows down, so the same index is removed repeatedly.
                for (var i = 0; i < e.OldItems.Count; i++) rows.RemoveAt(heads + e.OldStartingIndex);
                break;
            case NotifyCollectionChangedAction.Move:
                rows.Move(heads + e.OldStartingIndex, heads + e.NewStartingIndex);
                break;
            default:
                while (rows.Count > heads) rows.RemoveAt(rows.Count - 1);
                foreach (var m in source) rows.Add(m);   // reset (bounded)
                grew = true;    // any real content measure: snap to the end
                break;
        }
        // The first content to arrive always opens at the end, whatever kind of change delivered
        // it, and skips the follow check below.
        if (initial && source.Count > 0) { initial = false; ToBottom(); return; }
        // a new message is followed while stuck to the bottom, and always
        // when it is the user's own
        if (grew && (stick || source.Count > 0 && IsMine?.Invoke(source[^1]) == true)) ToBottom();
    }
    /// <summary>Re-attach to the bottom (opening a chat, a new message):
    /// scrolls to the end now and again on a few later passes, as late
    /// container measures can pull the offset back up.</summary>
    public void ToBottom()
    {
        stick = true;
        // Posted at Loaded priority so it runs after layout has measured the new rows.
        Dispatcher.UIThread.Post(() => BringToEnd(3), DispatcherPriority.Loaded);
    }

    void OnScroll(object sender, ScrollChangedEventArgs e)
    {
        if (scroll is null) return;
        // Within 48 px of the bottom counts as at the end, so small measure jitter does not
        // release the stick.
        var atEnd = scroll.Offset.Y >= scroll.Extent.Height - scroll.Viewport.Height - 48;
        // Only an actual offset change is the reader's doing; extent or viewport changes alone
        // leave the stick as it is.
        if (e.OffsetDelta.Y != 0) stick = atEnd;       // a deliberate move
        else if (stick)                                   // extent/bounds only
        {
            // content or viewport changed while stuck: follow the bottom
            if (e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0)
                if (!atEnd) scroll.ScrollToEnd();
        }
        // prefetch before the top while scrolling up
        if (scroll.Offset.Y < 150 && e.OffsetDelta.Y < 0 && !loading && loadOlder is not null
            && hasOlder?.Invoke() == true)
            _ = Older();
    }
    async Task Older()
    {
        loading = true;
        var before = source.Count;
        // hold the first ROW on screen instead of preserving the offset
        var first = source.FirstOrDefault();
        // The flag is cleared even when loading fails, so a later upward scroll can try again.
        try { await loadOlder(); }
        finally { loading = false; }
        if (source.Count > before && first is not null)
        {
            // Index of the previous first message after the older page was inserted above it, e.g.
            // 50 loaded older messages put it at heads + 50.
            var at = rows.IndexOf(first);
            // Clearing stick after the scroll keeps the restored position from being treated as
            // being at the bottom.
            Dispatcher.UIThread.Post(() => { items.ScrollIntoView(at); stick = false; },
                DispatcherPriority.Loaded);
        }
    }

    /// <summary>Scroll a message into view and pulse it. Virtualized rows
    /// only exist near the viewport, so the message is centered via its
    /// container once it is mounted and the model is highlighted for a
    /// moment; false when the message is not in the list.</summary>
    public bool FocusMessage(string id)
    {
        var item = source.FirstOrDefault(m => m.Id == id);
        if (item is null) return false;
        var at = rows.IndexOf(item);
        stick = false;
        // Brings the row's container into existence first; centering needs its measured bounds,
        // which exist only after layout.
        items.ScrollIntoView(at);
        Dispatcher.UIThread.Post(() =>
        {
            if (scroll is not null && items.ContainerFromIndex(at) is { } c)
            {
                // Centers the row, e.g. a row at Y 1000 with height 40 in a 600 px viewport gives
                // an offset of 720, clamped at 0 near the top.
                var y = c.Bounds.Y - scroll.Viewport.Height / 2 + c.Bounds.Height / 2;
                scroll.Offset = new Vector(0, Math.Max(0, y));
            }
            stick = false;     // the jump's own reflow must not re-stick
        }, DispatcherPriority.Loaded);
        item.Highlighted = true;
        // Each call starts its own timer, so a repeated focus within 2.5 s is cleared by the
        // earlier timer.
        DispatcherTimer.RunOnce(() => item.Highlighted = false, TimeSpan.FromSeconds(2.5));
        return true;
    }

    void BringToEnd(int left)
    {   // re-apply on later passes: late container-measure arrivals can
        // pull the offset back up; a jump that released the stick ends them
        if (!stick) return;
        scroll?.ScrollToEnd();
        // Counts down from 3, so the end is re-applied at most four times in total.
        if (left > 0) Dispatcher.UIThread.Post(() => BringToEnd(left - 1),
            DispatcherPriority.Background);
    }
}
