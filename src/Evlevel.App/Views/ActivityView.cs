/*
 * Shows the app model's notifications as a scrollable column of rows under an "Activity" heading
 * with a "Mark all as read" button, rebuilt each time the DataContext becomes an AppViewModel.
 * Build defines a local Refresh that clears and repopulates the rows from app.Notifications, and
 * subscribes it to that collection's change events so list edits redraw the view. Clicking a row
 * marks an unread item read, redraws, updates the badge and opens the linked card. Deleting asks
 * the API first and removes the item only if that call succeeds.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Views;

public sealed class ActivityView : UserControl
{
    /// <summary>Removes the latest build's handler from the model.</summary>
    private Action? unhook;

    public ActivityView()
    {
        DataContextChanged += (_, _) =>
        {
            // A DataContext that is not an AppViewModel, such as null, leaves the last built
            // content in place.
            if (DataContext is AppViewModel vm) Build(vm);
        };
    }

    private void Build(AppViewModel app)
    {
        var list = new StackPanel { Spacing = 6, Margin = new Thickness(24, 0, 24, 24), MaxWidth = 820 };

        void Refresh()
        {
            // Each call discards every row and builds new ones, so the handlers below always
            // capture the current notification objects.
            list.Children.Clear();
            if (app.Notifications.Count == 0)
            {
                list.Children.Add(UiKit.Text("You’re all caught up.", "muted"));
                return;
            }
            foreach (var n in app.Notifications)
            {
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    ColumnSpacing = 10,
                };
                // The accent dot is visible only for unread items.
                row.Children.Add(ResourceBindings.Res(new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center, IsVisible = !n.IsRead,
                }, Avalonia.Controls.Shapes.Shape.FillProperty, "Accent"));

                var text = new StackPanel { Spacing = 2 };
                text.Children.Add(UiKit.Wrap(n.Message));
                text.Children.Add(UiKit.Text(Format.Relative(n.CreatedAt), "small"));
                Grid.SetColumn(text, 1);
                row.Children.Add(text);

                var del = UiKit.IconButton("trash", "Delete", async () =>
                {
                    try
                    {
                        // The item is removed only after the API call returns; the Remove raises
                        // CollectionChanged, which redraws through the subscription, so no
                        // explicit Refresh is needed here.
                        await app.Api.DeleteNotification(n.Id);
                        app.Notifications.Remove(n);
                        app.UpdateBadge();
                    }
                    catch (Exception e) { app.ShowError(e); }
                }, 14);
                // the row is a button too: the delete click stops here
                del.Click += (_, e) => e.Handled = true;
                Grid.SetColumn(del, 2);
                row.Children.Add(del);

                var wrap = new Button { Content = row, Classes = { "ghost" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12, 10) };
                wrap.Click += async (_, _) =>
                {
                    if (!n.IsRead)
                    {
                        // Set before the await, so a second click during the request sees it as
                        // read and skips this block.
                        n.IsRead = true;
                        // A failed request is ignored, so the item stays read locally.
                        try { await app.Api.MarkNotificationRead(n.Id); } catch { }
                        // Changing IsRead is not a collection change, so the view must be redrawn
                        // by hand.
                        Refresh();
                        app.UpdateBadge();
                    }
                    // Runs on every click, whether or not the item was already read.
                    if (!string.IsNullOrEmpty(n.EntityId)) app.OpenCardId = n.EntityId;
                };
                list.Children.Add(UiKit.Card(wrap, 0));
            }
        }
        // Only the latest build listens, so a DataContext set again leaves no stale handler behind.
        unhook?.Invoke();
        System.Collections.Specialized.NotifyCollectionChangedEventHandler changed = (_, _) => Refresh();
        app.Notifications.CollectionChanged += changed;
        unhook = () => app.Notifications.CollectionChanged -= changed;
        Refresh();

        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(24, 20, 24, 14),
            MaxWidth = 820,
        };
        toolbar.Children.Add(UiKit.Text("Activity", "display"));
        var markAll = UiKit.Button("Mark all as read", () => app.MarkAllNotificationsRead(), "quiet");
        Grid.SetColumn(markAll, 1);
        toolbar.Children.Add(markAll);

        // The toolbar sits inside the scroll area, so it scrolls away with the list.
        var root = new ScrollViewer();
        var body = new StackPanel();
        body.Children.Add(toolbar);
        body.Children.Add(list);
        root.Content = body;
        Content = root;
    }
}
