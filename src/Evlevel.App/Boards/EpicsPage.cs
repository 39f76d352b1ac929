/*
 * Shows the current workspace's epics as cards and lets the user create, edit, change the status
 * of and delete them. The constructor builds a fixed header over a host control, and Load fetches
 * the list whenever the page is attached to the visual tree. Load stores either the list or an
 * error message and then calls Render, which sets the host to a spinner, an error or empty
 * placeholder, or a column of cards. After each successful change through app.Api, the page calls
 * Load again, so the view is rebuilt from a fresh list rather than patched in place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Boards;

/// <summary>Epics — create, rename, recolour, track progress of and remove epics in the current
/// workspace.</summary>
public sealed class EpicsPage : UserControl
{
    /// <summary>
    /// Swatch palette for the edit dialog; the first entry is the default colour for a new epic,
    /// and the stored colour is matched against these case-insensitively.
    /// </summary>
    private static readonly string[] Colors = ["#7C3AED", "#3B82F6", "#10B981", "#F59E0B", "#EF4444", "#EC4899", "#06B6D4", "#64748B"];
    private readonly AppViewModel app;
    private readonly ContentControl host = new();
    /// <summary>
    /// Null means either not loaded yet or failed; Render tells these apart by whether error is
    /// set.
    /// </summary>
    private List<Epic>? epics;
    private string? error;

    public EpicsPage(AppViewModel app)
    {
        this.app = app;
        var header = Planning.PageHeader("Epics",
            BoardUi.ToolButton("plus", "New epic", () => Edit(null), "New epic", "brand"),
            UiKit.IconButton("refresh", "Refresh", () => _ = Load()));
        var d = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        d.Children.Add(header);
        d.Children.Add(host);
        Content = d;
        // The first render runs with both fields null, so the spinner shows until Load finishes.
        Render();
        // The fetch is fire-and-forget and repeats on every attach, so re-showing the page
        // refreshes it.
        AttachedToVisualTree += delegate { _ = Load(); };
    }

    private async Task Load()
    {
        var ws = app.WorkspaceId;
        // With no workspace nothing is fetched and the current content stays as it is.
        if (ws is null) return;
        try { epics = await app.Api.Epics(ws); error = null; }
        catch (Exception ex) { error = Planning.LoadError(ex, "Epics"); epics = null; }
        Render();
    }

    private void Render()
    {
        if (epics is null)
        {
            host.Content = error != null
                ? BoardUi.Empty("alert", "Couldn’t load epics", error)
                : new ProgressBar { IsIndeterminate = true, Width = 120 };
            return;
        }
        if (epics.Count == 0)
        {
            host.Content = BoardUi.Empty("zap", "No epics yet", "Epics group related cards across boards and track their progress.");
            return;
        }
        var col = BoardUi.V(10);
        col.MaxWidth = 820;
        col.Margin = new Thickness(24);
        foreach (var e in epics) col.Children.Add(Row(e));
        host.Content = new ScrollViewer { Content = col };
    }

    private Control Row(Epic e)
    {
        // BoardUi.C("Purple") is passed as the fallback colour for the stripe and progress bar.
        var color = UiKit.Hex(e.Color, BoardUi.C("Purple"));
        // Four columns: title with status chip, an optional due-date chip in local time (for
        // example "5 Mar"), an empty slot, and the card count, which shows 0 when the count is
        // missing.
        var head = BoardUi.Cols("*,Auto,Auto,Auto", 8,
            BoardUi.H(8,
                BoardUi.With(UiKit.Text(e.Title), t => { t.FontSize = 14; t.FontWeight = FontWeight.SemiBold; }),
                UiKit.Chip(Epic.StatusLabel(e.Status), Planning.EpicColor(e.Status), false, null)),
            e.TargetDate is { } due ? UiKit.Chip(due.ToLocalTime().ToString("d MMM"), BoardUi.C("Text3"), false, "flag") : null,
            null,
            BoardUi.With(UiKit.Text($"{e.Count?.Cards ?? 0} cards", "small"), t => t.VerticalAlignment = VerticalAlignment.Center));
        var body = BoardUi.V(6, head);
        if (!string.IsNullOrWhiteSpace(e.Description))
            body.Children.Add(BoardUi.With(UiKit.Wrap(e.Description, "muted"), t =>
            {
                t.MaxLines = 2;
                t.TextTrimming = TextTrimming.CharacterEllipsis;
            }));
        // Progress is drawn out of 100, and a missing value shows as an empty bar and "0%".
        body.Children.Add(BoardUi.Cols("*,Auto", 8,
            BoardUi.With(BoardUi.Progress(e.Progress ?? 0, 100, "Accent", double.NaN), p =>
            {
                p.Foreground = BoardUi.B(color);
                p.VerticalAlignment = VerticalAlignment.Center;
            }),
            BoardUi.With(UiKit.Text($"{e.Progress ?? 0}%", "small"), t =>
            {
                t.Width = 36;
                t.TextAlignment = TextAlignment.Right;
            })));
        var card = new Border
        {
            Classes = { "card" },
            Child = BoardUi.Cols("Auto,*", 12,
                new Border { Width = 4, CornerRadius = new CornerRadius(2), Background = BoardUi.B(color) },
                body),
            Padding = new Thickness(12),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Only a left-button release opens the editor, which leaves right-click free for the
        // context menu.
        card.PointerReleased += (_, ev) =>
        {
            if (ev.InitialPressMouseButton == MouseButton.Left) Edit(e);
        };
        // The Status submenu sends a draft with only the status set, and the epic's current status
        // is shown checked.
        card.ContextMenu = new ContextMenu
        {
            Items =
            {
                BoardUi.Item("Edit…", () => Edit(e), "pencil"),
                BoardUi.Sub("Status", Epic.Statuses.Select(s => BoardUi.Item(Epic.StatusLabel(s),
                    () => Save(e.Id, new EpicDraft(null, null, null, s, null)), null, true, s == e.Status))),
                BoardUi.Item("Delete…", () => Delete(e), "trash"),
            },
        };
        Avalonia.Automation.AutomationProperties.SetName(card, e.Title);
        return card;
    }

    /// <summary>
    /// Being async void, it must catch everything itself, so failures are routed to app.ShowError
    /// instead of escaping.
    /// </summary>
    private async void Save(string id, EpicDraft d)
    {
        try { await app.Api.UpdateEpic(id, d); await Load(); }
        catch (Exception ex) { app.ShowError(ex); }
    }

    private async void Delete(Epic e)
    {
        // Cancelling the confirmation leaves the epic untouched.
        if (!await BoardUi.Confirm(this, $"Delete the epic “{e.Title}”?", "Its cards are kept; they’re just detached from the epic.", "Delete")) return;
        // The toast is shown only after the delete and the reload have both succeeded.
        try { await app.Api.DeleteEpic(e.Id); await Load(); app.ShowToast($"Deleted “{e.Title}”"); }
        catch (Exception ex) { app.ShowError(ex); }
    }

    private void Edit(Epic? epic)
    {
        // Declared first so the Save and Cancel closures can close the dialog; the assignment
        // happens once the dialog is built below.
        Window? w = null;
        var title = new TextBox { Text = epic?.Title ?? "", Watermark = "Title" };
        var description = new TextBox { Text = epic?.Description ?? "", Watermark = "Description", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 70 };
        var status = BoardPanels.Combo(Epic.Statuses.Select(s => (s, Epic.StatusLabel(s))), epic?.Status ?? "OPEN");
        // Swatch clicks change this captured local, and Save reads it when building the draft.
        var color = epic?.Color ?? Colors[0];
        var swatches = BoardUi.H(6);
        // Rebuilding every swatch on each click keeps the white border on the selected colour
        // only.
        void Paint()
        {
            swatches.Children.Clear();
            foreach (var c in Colors)
            {
                var selected = string.Equals(c, color, StringComparison.OrdinalIgnoreCase);
                var b = new Button { Width = 20, Height = 20, Padding = new Thickness(0),
                    CornerRadius = new CornerRadius(10), Background = BoardUi.B(UiKit.Hex(c, Avalonia.Media.Colors.Gray)),
                    BorderThickness = new Thickness(selected ? 2 : 0), BorderBrush = Brushes.White,
                    [Avalonia.Automation.AutomationProperties.NameProperty] = "Colour " + c };
                b.Click += (_, _) => { color = c; Paint(); };
                swatches.Children.Add(b);
            }
        }
        Paint();
        var hasTarget = new CheckBox { IsChecked = epic?.TargetDate.HasValue == true };
        // With no target date the picker defaults to 30 days from today and stays disabled until
        // the checkbox is ticked.
        var target = BoardUi.With(BoardUi.DatePicker(epic?.TargetDate?.ToLocalTime().Date ?? DateTime.Today.AddDays(30), 150),
            x => x.IsEnabled = epic?.TargetDate.HasValue == true);
        hasTarget.IsCheckedChanged += (_, _) => target.IsEnabled = hasTarget.IsChecked == true;

        async void Save()
        {
            var t = title.Text?.Trim() ?? "";
            var ws = app.WorkspaceId;
            // A blank title or a missing workspace makes Save do nothing, and the dialog stays
            // open.
            if (t.Length == 0 || ws is null) return;
            // A new epic sends no status, and the target date is sent through CalendarMath.Move
            // only when the checkbox is ticked, otherwise null.
            var d = new EpicDraft(t, description.Text ?? "", color, epic is null ? null : BoardPanels.Picked(status),
                hasTarget.IsChecked == true && target.SelectedDate is { } td ? CalendarMath.Move(null, td) : null);
            try
            {
                if (epic is null) await app.Api.CreateEpic(ws, d);
                else await app.Api.UpdateEpic(epic.Id, d);
                // If the create or update call throws, this close is skipped, so the dialog stays
                // open next to the error.
                w.Close();
                await Load();
            }
            catch (Exception ex) { app.ShowError(Planning.LoadError(ex, "Epics")); }
        }

        var rows = new List<(string Label, Control Field)>
        {
            ("Title", title), ("Description", description),
        };
        // The Status field appears only when editing an existing epic.
        if (epic is not null) rows.Add(("Status", status));
        rows.AddRange(new[] { ("Colour", (Control)swatches), ("Target date", BoardUi.H(6, hasTarget, target)) });

        w = UiKit.Dialog(epic is null ? "New epic" : "Edit epic",
            BoardUi.V(14, UiKit.Text(epic is null ? "New epic" : "Edit epic", "display"),
                BoardPanels.Form([.. rows]),
                BoardUi.Buttons(UiKit.Button("Cancel", () => w.Close(), "quiet"),
                    UiKit.Button(epic is null ? "Create" : "Save", Save, "brand"))),
            width: 480);
        // Focus goes to the title once the window is open, so typing can start straight away.
        w.Opened += (_, _) => title.Focus();
        BoardUi.ShowModal(w, this);
    }
}
