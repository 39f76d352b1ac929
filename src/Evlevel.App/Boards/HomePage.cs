using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Evlevel.App.Dialogs;
using Evlevel.App.ViewModels;
using Evlevel.App.Ui;
using Avalonia.VisualTree;
using Evlevel.Core;
using static Evlevel.App.Boards.BoardUi;
using static Evlevel.App.Ui.UiKit;
using static Evlevel.App.Ui.ResourceBindings;

namespace Evlevel.App.Boards;

// Assigned cards rolled up by due date, so the question "what do I do next" is always answered
// without opening a board.
public sealed class HomePage : UserControl
{
    /// <summary>
    /// Shared app state; the page reads workspace, user and open card from it and writes OpenCardId
    /// to navigate.
    /// </summary>
    private readonly AppViewModel app;
    private readonly StackPanel sections = new() { Spacing = 22 };
    /// <summary>
    /// Last payload loaded; stays null until the first successful load, and Render shows a spinner
    /// or nothing while it is null.
    /// </summary>
    private MyWork? work;
    /// <summary>The workspace <see cref="work"/> was loaded for.</summary>
    private string? workFor;
    private bool loading = true;

    public HomePage(AppViewModel app)
    {
        this.app = app;

        // Chosen once at construction from local time, so a page left open keeps its greeting:
        // 11:59 gives "Good morning", 12:00 gives "Good afternoon", 17:00 gives "Good evening".
        string greeting = DateTime.Now.Hour switch { < 12 => "Good morning", < 17 => "Good afternoon", _ => "Good evening" };

        Control header = Cols("*,Auto", 8, 
            V(4,
                With(Text(greeting), t => { t.FontSize = 15; Res(t, TextBlock.ForegroundProperty, "Text3"); }),
                With(Text(app.Me?.DisplayName, "display"), t => t.FontSize = 30)),
            With(IconButton("refresh", "Refresh", () => Load(), 16), b => b.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top));

        Content = new ScrollViewer
        {
            Content = new StackPanel { Spacing = 22, MaxWidth = 820, Margin = new Thickness(28), Children = { header, sections } },
        };
        // First render happens before any load, so the spinner appears at once because loading
        // starts true.
        Render();

        // Picking a card elsewhere and closing it would otherwise leave this stale.
        AttachedToVisualTree += (_, _) =>
        {
            app.PropertyChanged += OnApp;
            Load();
        };
        // Pairs with the subscription made on attach, so a detached page stops reloading on app
        // changes.
        DetachedFromVisualTree += (_, _) => app.PropertyChanged -= OnApp;  // idempotent -- no-op if never subscribed
    }

    private void OnApp(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the close of a card (OpenCardId going to null) reloads; opening one does not.
        if (e.PropertyName == nameof(AppViewModel.OpenCardId) && app.OpenCardId == null) Load();   // card closed -> someone may have moved it out
        // A workspace switch while this page is on screen must not leave the previous
        // workspace's cards rendered under the new name.
        else if (e.PropertyName == nameof(AppViewModel.Workspace)) Load();
    }

    private async Task Load()
    {
        string? wid = app.WorkspaceId;
        // With no workspace selected nothing is fetched and the current render stays.
        if (wid == null) return;
        loading = true;
        // On failure `work` keeps the previous good payload of the same workspace -- blanking it
        // would turn a transient network blip into an apparently-empty home page. Another
        // workspace's cards are dropped and the error shown.
        try { work = await app.Api.MyWork(wid); workFor = wid; }
        catch (Exception e) { if (work == null || workFor != wid) { work = null; app.ShowError(e); } }
        // Reset even after a failure, so a failed first load leaves an empty area rather than a
        // spinner forever.
        loading = false;
        Render();
    }

    private void Render()
    {
        sections.Children.Clear();
        if (work == null)
        {
            if (loading) sections.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 160 });
            return;
        }

        // Array order is display order, most urgent first; empty groups are dropped below.
        var groups = new[]
        {
            (Title: "Overdue", Cards: work.Overdue, Tone: "Err"),
            (Title: "Due today", Cards: work.DueToday, Tone: "Warn"),
            (Title: "This week", Cards: work.ThisWeek, Tone: "Accent"),
            (Title: "Later", Cards: work.Upcoming, Tone: "Text3"),
            (Title: "No due date", Cards: work.NoDueDate, Tone: "Text3"),
        };

        // One empty state for the whole page instead of five empty sections.
        if (groups.All(g => g.Cards.Count == 0))
        {
            sections.Children.Add(Empty("check-circle", "Nothing assigned to you", "Cards assigned to you in this workspace show up here."));
            return;
        }

        foreach (var g in groups.Where(g => g.Cards.Count > 0))
        {
            var rows = new StackPanel();
            for (int i = 0; i < g.Cards.Count; i++)
            {
                rows.Children.Add(Row(g.Cards[i]));
                // Dividers go only between rows, never after the last one.
                if (i < g.Cards.Count - 1) rows.Children.Add(Divider(false));
            }

            sections.Children.Add(V(8,
                H(8, With(Section(g.Title), t => t.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center), Chip(g.Cards.Count.ToString(), C(g.Tone))),
                new Border { Classes = { "card" }, Child = rows, ClipToBounds = true }));
        }
    }

    private Control Row(MyWorkCard c)
    {
        // Captured once per render; the check button, menu text and toggle direction all come from
        // this value, so every change must re-render.
        bool done = c.CompletedAt != null;

        var check = new Button { Classes = { "ghost" }, Padding = new Thickness(2), Content = Icon(done ? "check-circle" : "circle", 17, done ? "Ok" : "Text3") };
        string verb = done ? "Mark incomplete" : "Mark complete";
        ToolTip.SetTip(check, verb);
        Avalonia.Automation.AutomationProperties.SetName(check, $"{verb}: {c.Title}");
        check.Click += (_, _) => Toggle(c, !done);

        var pip = new Ellipse { Width = 8, Height = 8, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Fill = B(c.Priority is { } p ? PriorityColor(p) : C("Text4")) };
        if (c.Priority is { } pr) ToolTip.SetTip(pip, $"{Priorities.Label(pr)} priority");

        var copy = V(2, Res(new TextBlock { Text = c.Title, FontSize = 13.5, FontWeight = FontWeight.Medium, TextTrimming = TextTrimming.CharacterEllipsis, TextDecorations = done ? TextDecorations.Strikethrough : null },
                              TextBlock.ForegroundProperty, done ? "Text3" : "Text"),
                       Text($"{c.BoardTitle} · {c.ListTitle}", "small"));

        var row = new Border
        {
            Child = Cols("Auto,Auto,*,Auto", 10, check, pip, copy,
                DuePill(c.DueDate, c.CompletedAt) is { } pill ? With(pill, x => x.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center) : null),
            Padding = new Thickness(12, 9),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        row.PointerEntered += (_, _) => Res(row, Border.BackgroundProperty, "Hover");
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
        // Skip presses that started on the checkbox -- toggling completion is not navigation.
        row.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            // Walking up from the press source lets a click on the icon inside the check button
            // still count as a press on the button.
            if (e.Source is Visual pressTarget && !IsIn(pressTarget, check)) app.OpenCardId = c.Id;
        };
        row.ContextMenu = new ContextMenu { Items = { Item("Open", () => app.OpenCardId = c.Id, "external"), Item(done ? "Mark incomplete" : "Mark complete", () => Toggle(c, !done), "check-circle"), Item("Copy link", () => CardOps.CopyLink(app, row, c.Id), "link") } };
        return row;
    }

    /// <summary>
    /// True when v is parent itself or any visual ancestor of it.
    /// </summary>
    private static bool IsIn(Visual v, Visual parent)
    { for (Visual? x = v; x != null; x = x.GetVisualParent()) if (x == parent) return true; return false; }

    private void Toggle(MyWorkCard c, bool done)
    {
        // Optimistic local change; the list is redrawn before the server answers.
        c.CompletedAt = done ? DateTimeOffset.Now : null;
        // Without this the row keeps its old tint until the trip comes back -- and "Mark incomplete"
        // stays visible until some other event re-renders.
        Render();
        // Fire-and-forget so the click handler returns at once.
        _ = Commit();

        async Task Commit()
        {
            await CardOps.SetComplete(app, c.Id, done);
            // Undo is offered only for completing; the undo path reloads from the server instead
            // of patching locally.
            if (done) app.ShowToast($"Completed “{c.Title}”", async () =>
            {
                await CardOps.SetComplete(app, c.Id, false);
                await Load();
            });
        }
    }
}
