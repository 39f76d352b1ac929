/*
 * Builds a popover for choosing an emoji and hands the chosen string to a callback supplied by the
 * caller. A search box sits above a scrollable panel, and every text change rebuilds that panel
 * with either the catalog's search hits or every catalog group under an uppercase heading. Each
 * emoji becomes a clickable cell from Grid. A click, or Enter in the search box, goes through
 * Choose, which hides the flyout before calling the callback. The search box takes focus whenever
 * the flyout opens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Evlevel.App.Ui;
using Evlevel.Core;

namespace Evlevel.App.Chat;

/// <summary>
/// Emoji picker as a popover: category sections, and a search field that filters as you type and picks the top hit on
/// Enter. Names from <see cref="EmojiCatalog"/> power tooltips and search.
/// </summary>
public static class EmojiPicker
{
    /// <summary>
    /// Each call builds a new flyout with its own search box and panel, so no state is shared
    /// between pickers.
    /// </summary>
    public static Flyout Flyout(Action<string> pick)
    {
        var flyout = new Flyout { Placement = PlacementMode.TopEdgeAlignedRight };

        // Hiding comes first, so the popover is already closed when the caller acts on the emoji.
        void Choose(string e)
        {
            flyout.Hide();
            pick(e);
        }

        var body = new StackPanel { Spacing = 6 };
        var search = new TextBox { Watermark = "Search emoji", Padding = new(8, 6) };

        void Refill()
        {
            body.Children.Clear();
            // Whitespace-only text trims to empty and shows the full category listing.
            var q = search.Text?.Trim() ?? "";
            if (q.Length > 0)
            {
                var hits = EmojiCatalog.Search(q);
                if (hits.Count == 0) body.Children.Add(UiKit.Text("No emoji found", "small"));
                else body.Children.Add(Grid(hits, Choose));
                // Search results replace the category listing rather than appearing above it.
                return;
            }
            foreach (var (title, emoji) in EmojiCatalog.Groups)
            {
                body.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), Classes = { "section" }, Margin = new Thickness(2, 4, 0, 0) });
                body.Children.Add(Grid(emoji, Choose));
            }
        }

        search.TextChanged += (_, _) => Refill();
        search.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                var hits = EmojiCatalog.Search(search.Text ?? "");
                // Enter is marked handled only when there is a first hit to pick; otherwise the
                // key passes on.
                if (hits != null && hits.Count > 0) { Choose(hits[0]); e.Handled = true; }
            }
        };
        // The panel is filled once up front, so the flyout opens on the full category list.
        Refill();

        var panel = new DockPanel { Width = 318, Height = 340 };
        DockPanel.SetDock(search, Dock.Top);
        search.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(search);
        // Turning off horizontal scrolling limits the WrapPanel to the panel's width, so cells
        // wrap into rows instead of forming one long line.
        panel.Children.Add(new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });

        flyout.Content = panel;
        flyout.Opened += (_, _) => search.Focus();
        return flyout;
    }

    static WrapPanel Grid(IEnumerable<string> emoji, Action<string> pick)
    {
        var grid = new WrapPanel();
        foreach (var e in emoji)
        {
            // A transparent background, rather than none, lets the pointer hit anywhere in the
            // 32×32 cell and not only the glyph.
            var cell = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(6),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = e,
                    FontSize = 20,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            if (EmojiCatalog.Name(e) is { } name) ToolTip.SetTip(cell, name);
            cell.PointerEntered += (_, _) => cell.Background = UiKit.Brush("Surface3");
            cell.PointerExited += (_, _) => cell.Background = Brushes.Transparent;
            cell.PointerReleased += (_, ev) =>
            {
                // Only a release of a press that began with the left button picks; other buttons
                // are ignored.
                if (ev.InitialPressMouseButton == MouseButton.Left) pick(e);
            };
            grid.Children.Add(cell);
        }
        return grid;
    }
}
