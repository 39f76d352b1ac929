/*
 * Shows a workspace's releases as a selectable list on the left and the selected release's details
 * on the right, with actions to create, delete, change status and remove cards. Load fetches
 * releases through the app's API, stores them and any error in fields, repairs the selection, then
 * calls Render, which rebuilds both panes from that state. Every mutating action awaits its API
 * call and then reloads, so the UI always redraws from fresh server data rather than editing the
 * local list. Failures in actions go to the app's error display, while load failures are shown in
 * the list pane.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Evlevel.App.Controls;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Boards;

/// <summary>Releases — group cards into a release with a target date.</summary>
public sealed class ReleasesPage : UserControl
{
    private readonly AppViewModel app;
    /// <summary>
    /// Left pane; Render replaces its content wholesale with a spinner, an error, an empty state or
    /// the scrolling list.
    /// </summary>
    private readonly ContentControl listHost = new();
    /// <summary>
    /// Right pane; cleared while loading or on error, otherwise the empty hint or the selected
    /// release's detail view.
    /// </summary>
    private readonly ContentControl detailHost = new();
    /// <summary>
    /// Null means not loaded yet or the last load failed; Render tells these apart through error.
    /// </summary>
    private List<Release>? releases;
    private string? error;
    /// <summary>
    /// Id of the highlighted release, kept across reloads so the same release stays open after an
    /// action.
    /// </summary>
    private string? selected;

    public ReleasesPage(AppViewModel app)
    {
        this.app = app;
        var header = Planning.PageHeader("Releases", BoardUi.ToolButton("plus", "New release", NewRelease, "New release", "brand"),
            UiKit.IconButton("refresh", "Refresh", () => _ = Load(), 16));
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("340,1,*") };
        split.Children.Add(new Border { Child = listHost }.Res(Border.BackgroundProperty, "Surface"));
        var divider = UiKit.Divider(true);
        Grid.SetColumn(divider, 1);
        split.Children.Add(divider);
        Grid.SetColumn(detailHost, 2);
        split.Children.Add(detailHost);
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(split);
        Content = root;
        Render();
        // Loads on every attach to the visual tree, so navigating back to the page refetches; the
        // Render call above shows the spinner until then.
        AttachedToVisualTree += (_, _) => _ = Load();
    }

    private async Task Load()
    {
        var ws = app.WorkspaceId;
        // Without a workspace nothing is fetched and the page keeps whatever state it already has.
        if (ws is null) return;
        try { releases = await app.Api.Releases(ws); error = null; }
        catch (Exception e) { error = Planning.LoadError(e, "Releases"); releases = null; }
        // Keeps the current selection if it still exists, otherwise falls back to the first
        // release, or null when the list is empty or failed to load.
        if (selected is null || releases?.All(r => r.Id != selected) == true) selected = releases?.FirstOrDefault()?.Id;
        Render();
    }

    private void Render()
    {
        // With releases null, error decides between the failure message and the loading spinner.
        if (releases is null)
        {
            listHost.Content = error is not null
                ? BoardUi.Empty("alert", "Couldn’t load releases", error)
                : new ProgressBar { IsIndeterminate = true, Width = 120, Margin = new Thickness(0, 40) };
            detailHost.Content = null;
            return;
        }
        if (releases.Count == 0)
        {
            listHost.Content = BoardUi.Empty("package", "No releases yet", "Group cards into a release to track what ships when.");
            detailHost.Content = BoardUi.Empty("package", "Select a release");
            return;
        }
        var list = new StackPanel { Spacing = 2, Margin = new Thickness(8) };
        foreach (var r in releases) list.Children.Add(Row(r));
        listHost.Content = new ScrollViewer { Content = list };
        var sel = releases.FirstOrDefault(r => r.Id == selected);
        detailHost.Content = sel is null ? BoardUi.Empty("package", "Select a release") : Detail(sel);
    }

    private Control Row(Release r)
    {
        // Null parts are dropped before joining, so a release without a target date shows only its
        // card count, such as "3 cards".
        var sub = string.Join(" · ", new[]
        {
            r.TargetDate is { } d ? "Target " + d.ToLocalTime().ToString("d MMM yyyy") : null,
            $"{r.Cards?.Count ?? 0} cards",
        }.Where(s => s is not null));
        var content = BoardUi.Cols("Auto,*,Auto", 10,
            BoardUi.With(UiKit.Icon("package", 16, "Text3"), i => i.Foreground = BoardUi.B(Planning.ReleaseColor(r.Status))),
            BoardUi.V(2,
                BoardUi.H(6, BoardUi.With(UiKit.Text(r.Name), t => t.FontWeight = FontWeight.SemiBold),
                    string.IsNullOrEmpty(r.Version) ? null : BoardUi.With(UiKit.Text(r.Version, "small"), t => t.VerticalAlignment = VerticalAlignment.Center)),
                UiKit.Text(sub, "small")),
            BoardUi.With(UiKit.Chip(Release.StatusLabel(r.Status), Planning.ReleaseColor(r.Status)), c => c.VerticalAlignment = VerticalAlignment.Center));
        var btn = new Button { Content = content, Classes = { "ghost" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10, 8) };
        // Highlights only the row whose id matches the current selection.
        if (r.Id == selected) btn.Res(Button.BackgroundProperty, "Surface3");
        // Selection is a local change, so it re-renders without another fetch.
        btn.Click += (_, _) => { selected = r.Id; Render(); };
        var menu = new ContextMenu();
        // The status submenu marks the release's current status as checked.
        menu.Items.Add(BoardUi.Sub("Status", Release.Statuses.Select(s => BoardUi.Item(Release.StatusLabel(s), () => SetStatus(r, s), null, true, s == r.Status)).ToArray()));
        menu.Items.Add(BoardUi.Item("Delete…", () => Delete(r), "trash", true, false));
        btn.ContextMenu = menu;
        return btn;
    }

    private Control Detail(Release r)
    {
        // The callback skips SetStatus when the chosen value equals the current status, avoiding a
        // redundant update and reload.
        var status = BoardPanels.Combo(Release.Statuses.Select(s => (s, Release.StatusLabel(s))), r.Status,
            s => { if (s != r.Status) SetStatus(r, s); });
        var header = BoardUi.Cols("*,Auto", 10,
            BoardUi.H(10, BoardUi.With(UiKit.Text(r.Name, "display"), t => t.FontSize = 24),
                string.IsNullOrEmpty(r.Version) ? null : BoardUi.With(UiKit.Text(r.Version, "muted"), t => t.VerticalAlignment = VerticalAlignment.Bottom)),
            status);
        var body = BoardUi.V(16, header);
        if (r.TargetDate is { } t) body.Children.Add(BoardUi.H(6, UiKit.Icon("calendar", 14, "Text3"), UiKit.Text("Target " + t.ToLocalTime().ToString("d MMMM yyyy"), "muted")));
        if (!string.IsNullOrWhiteSpace(r.Description))
            body.Children.Add(MarkdownView.Render(r.Description));
        // A null card collection is treated as empty so the count and the empty hint still render.
        var cards = r.Cards ?? new List<Release.ReleaseCard>();
        body.Children.Add(BoardUi.Section($"Cards · {cards.Count}"));
        if (cards.Count == 0)
        {
            body.Children.Add(UiKit.Text("Add cards from a card’s Release field.", "muted"));
        }
        else
        {
            var list = new StackPanel();
            for (var i = 0; i < cards.Count; i++)
            {
                var rc = cards[i];
                var type = CardTypes.Parse(rc.Card?.Type);
                var open = new Button { Content = BoardUi.With(UiKit.Text(rc.Card?.Title ?? "Card"), x => x.FontWeight = FontWeight.Medium), Classes = { "ghost" }, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left };
                // Opening a card only sets the app's open card id; showing it is left to whatever
                // observes that property.
                open.Click += (_, _) => app.OpenCardId = rc.CardId;
                var listName = rc.Card?.List?.Title;
                var remove = UiKit.IconButton("x", "Remove from release", () => Remove(r, rc.CardId), 12);
                var row = BoardUi.Cols("Auto,*,Auto,Auto,Auto", 8,
                    BoardUi.With(UiKit.Icon(CardTypes.Icon(type), 14, "Text3"), x => x.Foreground = BoardUi.B(BoardUi.TypeColor(type))),
                    open,
                    listName is null ? null : UiKit.Chip(listName, BoardUi.C(ListKind.IsDone(listName) ? "Ok" : "Text3")),
                    Priorities.Parse(rc.Card?.Priority) is { } p ? UiKit.Chip(Priorities.Label(p), BoardUi.PriorityColor(p), true) : null,
                    remove);
                row.Margin = new Thickness(12, 8);
                list.Children.Add(row);
                // Dividers go only between rows: three cards give two dividers.
                if (i < cards.Count - 1) list.Children.Add(UiKit.Divider());
            }
            body.Children.Add(new Border { Classes = { "card" }, Child = list });
        }
        body.Margin = new Thickness(24);
        return new ScrollViewer { Content = body };
    }

    /// <summary>
    /// Exceptions from the update or the reload are caught here and shown, since an async void
    /// method has no caller to observe them.
    /// </summary>
    private async void SetStatus(Release r, string s)
    {
        try
        {
            await app.Api.UpdateRelease(r.Id, s);
            await Load();
        }
        catch (Exception e) { app.ShowError(e); }
    }

    private async void Remove(Release r, string card)
    {
        try
        {
            await app.Api.RemoveFromRelease(r.Id, card);
            await Load();
        }
        catch (Exception e) { app.ShowError(e); }
    }

    private async void Delete(Release r)
    {
        // Nothing is deleted unless the confirmation dialog returns true.
        if (!await BoardUi.Confirm(this, "Delete " + r.Name + "?", "Cards stay on their boards.", "Delete", true)) return;
        try
        {
            await app.Api.DeleteRelease(r.Id);
            await Load();
            // The toast follows the reload, so it appears only when both the delete and the
            // refresh succeed.
            app.ShowToast("Deleted " + r.Name, null);
        }
        catch (Exception e) { app.ShowError(e); }
    }

    private void NewRelease()
    {
        // Declared before the dialog exists so the Create and Cancel handlers can close it; it is
        // assigned below before either button can be clicked.
        Window? w = null;
        var name = new TextBox { Watermark = "Name" };
        var version = new TextBox { Watermark = "e.g. 2.1.0" };
        var hasDate = new CheckBox { IsChecked = true };
        var date = BoardUi.DatePicker(DateTime.Today.AddDays(14), 150);
        // Unticking the checkbox disables the date picker, and creation then sends no target date.
        hasDate.IsCheckedChanged += (_, _) => date.IsEnabled = hasDate.IsChecked == true;
        var create = UiKit.Button("Create", async () =>
        {
            var ws = app.WorkspaceId;
            // Create silently does nothing without a workspace or a non-blank name, leaving the
            // dialog open.
            if (ws is null || string.IsNullOrWhiteSpace(name.Text)) return;
            try
            {
                // A target is sent only when the box is ticked and a date is actually selected.
                DateTimeOffset? target = hasDate.IsChecked == true && date.SelectedDate is { } d
                    ? CalendarMath.Move(null, d)
                    : null;
                // The name is trimmed and a missing version is sent as an empty string.
                await app.Api.CreateRelease(ws, name.Text.Trim(), version.Text ?? "", target);
                // The dialog closes only after a successful create, so on failure it stays open
                // with its inputs intact.
                w?.Close();
                await Load();
            }
            catch (Exception e) { app.ShowError(Planning.LoadError(e, "Releases")); }
        }, "brand");
        w = UiKit.Dialog("New release", BoardUi.V(14,
            UiKit.Text("New release", "display"),
            BoardPanels.Form(("Name", name), ("Version", version), ("Target date", BoardUi.H(6, hasDate, date))),
            BoardUi.Buttons(UiKit.Button("Cancel", () => w?.Close(), "quiet"), create)), 420);
        // Focus is set once the window has opened, as the text box is not focusable before that.
        w.Opened += (_, _) => name.Focus();
        BoardUi.ShowModal(w, this);
    }
}
