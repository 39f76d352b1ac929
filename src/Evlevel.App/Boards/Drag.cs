using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.VisualTree;
using System.Runtime.CompilerServices;

namespace Evlevel.App.Boards;

/// <summary>
/// A drag-and-drop target.  Everything dragged onto the surface is one opaque string payload.
/// </summary>
public sealed class DropTarget
{
    /// <summary>Pointer over the surface; the point is in the target's own space.</summary>
    public Action<string, Point>? Over { get; init; }
    public Action?                Leave { get; init; }
    /// <summary>Released over the surface; the point is in the target's own space.</summary>
    public required Action<string, Point> Drop { get; init; }
}

/// <summary>
/// Drag-and-drop by pointer capture.  Moving with the button held stands a ghost copy of the
/// card on the window's overlay layer and dims the original to 35%.
/// </summary>
public static class Drag
{
    /// <summary>
    /// Weak keys let a registered control be collected without unregistering it.
    /// </summary>
    static readonly ConditionalWeakTable<Control, DropTarget> Targets = [];

    public static void SetTarget(Control c, DropTarget t) => Targets.AddOrUpdate(c, t);

    public static void Source(Control c, string payload, Func<Control> ghost, Action click)
    {
        Point? start = null; Point grab = default;
        IPointer? pointer = null;
        // This window's drag layer and the ghost on it.  Null until the first move clears
        // the threshold.
        Control?        shown = null;
        OverlayLayer?   layer = null;
        // What the pointer is over right now.
        (Control, DropTarget)? current = null;

        void Reset()
        {
            if (shown != null) layer?.Children.Remove(shown);
            shown = null;
            if (current is { } c0) c0.Item2.Leave?.Invoke();
            current = null;
            c.Opacity = 1;
            start = null;
        }

        c.PointerPressed += (_, e) =>
        {
            // Only a left press arms the drag; capture keeps moves and the release coming here
            // even off the card.
            if (!e.GetCurrentPoint(c).Properties.IsLeftButtonPressed) return;
            var top = TopLevel.GetTopLevel(c);
            if (top == null) return;
            start = e.GetPosition(top);
            grab  = e.GetPosition(c);
            pointer = e.Pointer;
            if (c.Focusable) c.Focus();
            e.Pointer.Capture(c);
            e.Handled = true;
        };
        c.PointerMoved += (_, e) =>
        {
            if (start is not { } p0) return;
            // A press whose release was lost with the capture is over once the button is up.
            if (!e.GetCurrentPoint(c).Properties.IsLeftButtonPressed) { Reset(); return; }
            var top = TopLevel.GetTopLevel(c);
            if (top == null) return;
            var p = e.GetPosition(top);
            if (shown == null)
            {
                // Manhattan distance from the press: moving 4 px right and 2 px down reaches 6 and
                // starts the drag, so smaller jitter still counts as a click.
                if (Math.Abs(p.X - p0.X) + Math.Abs(p.Y - p0.Y) < 6) return;
                layer = OverlayLayer.GetOverlayLayer(top);
                if (layer == null) return;
                shown = ghost();
                // The ghost sits under the pointer, so it must not be hit-tested or Find would
                // never see the target beneath it.
                shown.IsHitTestVisible = false;
                shown.Opacity = .9;
                // The ghost takes the card's current width so it matches the original on the
                // overlay.
                shown.Width = c.Bounds.Width;
                layer.Children.Add(shown);
                c.Opacity = .35;
            }
            // Keeps the grab point under the pointer: pressing 20 px into the card at window x 100
            // puts the ghost's left edge at 80.
            Canvas.SetLeft(shown, p.X - grab.X);
            Canvas.SetTop(shown, p.Y - grab.Y);
            var hit = Find(top, p);
            // Leave fires only when the pointer quits one target for another or for none, never
            // between moves over the same target.
            if (current is { } prev && (hit == null || hit.Value.Item1 != prev.Item1))
                prev.Item2.Leave?.Invoke();
            current = hit;
            if (hit is { } h && top.TranslatePoint(p, h.Item1) is { } q)
                h.Item2.Over?.Invoke(payload, q);
        };
        c.PointerReleased += (_, e) =>
        {
            if (start is not { } p0) return;
            var top     = TopLevel.GetTopLevel(c);
            var dragged = shown != null;
            // Hit-test and translate before Reset, which removes the ghost and clears the hover
            // state; the drop point is in the target's own space.
            var hit     = dragged && top != null ? Find(top, e.GetPosition(top)) : null;
            var dropPoint = hit is { } h0 && top != null ? top.TranslatePoint(e.GetPosition(top), h0.Item1) : (Point?)null;
            Reset();
            pointer?.Capture(null);
            // A press that never moved was a click.
            if (!dragged)
            {
                if (e.InitialPressMouseButton == MouseButton.Left) click();
                return;
            }
            if (hit is { } h && dropPoint is { } q)
                h.Item2.Drop(payload, q);
        };
        // Losing capture mid-drag cancels it without a drop; a lost capture before the threshold
        // leaves start set, so the release still counts as a click.
        c.PointerCaptureLost += (_, _) => { if (start != null && shown != null) Reset(); };
    }

    /// <summary>Topmost registered target under a window point, with the control it hangs off.</summary>
    static (Control, DropTarget)? Find(TopLevel top, Point p)
    {
        if (top.InputHitTest(p) is not Visual v) return null;
        foreach (var a in v.GetSelfAndVisualAncestors())
            if (a is Control c && Targets.TryGetValue(c, out var t)) return (c, t);
        return null;
    }
}
