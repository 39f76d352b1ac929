/*
 * Builds three alternate views of a board's cards as Avalonia control trees: a sortable, groupable
 * table, a month calendar and a day-scaled timeline. Each public method takes a BoardContext and
 * the cards to show, and returns a fresh control. View state such as the sort key and direction,
 * the shown month and scroll offsets lives on the context. Buttons change that state and call
 * ctx.Render, which rebuilds the view from it. Card actions (open, delete, reschedule, due-date
 * drop) go through ctx.Open and ctx.Model, and context menus come from KanbanView.CardMenu.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evlevel.App.Controls;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Boards;

/// Table, Calendar and Timeline.
public static class BoardAltViews
{
	/// <summary>
	/// Star-sized title column plus five fixed widths, used by both the header grid and every row's
	/// BoardUi.Cols so header cells and row cells line up; the six entries match the six headings
	/// and the six row cells.
	/// </summary>
	private const string TableCols = "*,150,110,150,64,110";
	/// <summary>
	/// Timeline geometry in pixels: one day is DayWidth wide, and each label or bar row is
	/// RowHeight tall below a HeaderHeight date strip. The label column and the canvas rely on the
	/// same RowHeight to stay aligned.
	/// </summary>
	private const double DayWidth = 30, RowHeight = 30, LabelWidth = 230, HeaderHeight = 34;

	/// <summary>
	/// Returns an empty-state placeholder when no cards are given. Otherwise it builds a header bar
	/// docked on top and a scrolling stack of rows, optionally split into group sections.
	/// </summary>
	public static Control Table(BoardContext ctx, List<CardSummary> cards)
	{
		var m = ctx.Model;
		if (cards.Count == 0) return BoardUi.Empty("filter", "No cards match");

		var header = new Grid
		{
			ColumnDefinitions = new(TableCols), ColumnSpacing = 10,
			Margin = new(20, 0),
		};
		(string label, CardSortKey? key)[] heads =
		[
			("Title", CardSortKey.Title), ("List", CardSortKey.None),
			("Priority", CardSortKey.Priority), ("Due", CardSortKey.Due),
			("Points", CardSortKey.Points), ("Assignees", null),
		];
		for (var i = 0; i < heads.Length; i++)
		{
			var (label, key) = heads[i];
			Control cell;
			// A heading with a sort key becomes a button. The heading with a null key (Assignees)
			// is a plain label and cannot be clicked.
			if (key is { } k)
			{
				// Marks the active sort column: its label takes the "Text" colour and an up or
				// down chevron shows the direction.
				var on = ctx.Sort == k;
				var btn = new Button
				{
					Classes = { "ghost" }, Padding = new(0, 6), HorizontalAlignment = HorizontalAlignment.Left,
					Content = BoardUi.H(4, BoardUi.With(BoardUi.Section(label), t =>
					{
						if (on) t.Res(TextBlock.ForegroundProperty, "Text");
					}),
						on ? UiKit.Icon(ctx.Ascending ? "chevron-up" : "chevron-down", size: 11, token: "Text2") : null),
				};
				btn.Click += (_, _) =>
				{
					// Clicking the active column flips the direction, and clicking another column
					// switches to it in ascending order. Render then rebuilds the table from the
					// updated context.
					if (ctx.Sort == k) ctx.Ascending = !ctx.Ascending; else { ctx.Sort = k; ctx.Ascending = true; }
					ctx.Render();
				};
				AutomationProperties.SetName(btn, $"Sort by {label}");
				cell = btn;
			}
			else cell = BoardUi.With(BoardUi.Section(label), t => t.VerticalAlignment = VerticalAlignment.Center);
			Grid.SetColumn(cell, i);
			header.Children.Add(cell);
		}

		var rows = new StackPanel { Margin = new(0, 0, 0, 24) };
		// Sorting is applied per call, so with grouping each group's cards are sorted on their own
		// and groups keep the order Grouping.Groups returns.
		void AddSortedRows(IEnumerable<CardSummary> cs)
		{
			foreach (var c in CardSorting.Sort(ctx.Sort, cs, ctx.Ascending, m.ListOrder))
				rows.Children.Add(TableRow(ctx, c));
		}
		if (ctx.GroupBy == GroupBy.None)
			AddSortedRows(cards);
		else
			foreach (var g in Grouping.Groups(ctx.GroupBy, cards))
			{
				// A group section header shows the group title and a chip with its card count,
				// followed by that group's sorted rows.
				rows.Children.Add(new Border
				{
					Padding = new(20, 14, 20, 6),
					Child = BoardUi.H(8, BoardUi.Section(g.Title), UiKit.Chip($"{g.Cards.Count}", BoardUi.C("Text3"))),
				});
				AddSortedRows(g.Cards);
			}

		var full = new DockPanel();
		var bar = BoardUi.Bar(header, "Surface", new(0, 4), true);
		DockPanel.SetDock(bar, Dock.Top);
		full.Children.Add(bar);
		// The row area scrolls. The scroll offset is read from and written to ctx.PageScroll
		// through KanbanView.Restore, the same store the timeline's outer scroller uses.
		full.Children.Add(KanbanView.Restore(new ScrollViewer { Content = rows }, () => ctx.PageScroll, v => ctx.PageScroll = v));
		return full;
	}

	/// <summary>
	/// Builds one clickable, focusable table row whose cells follow TableCols. Cells for a missing
	/// priority or due date are passed as null and leave their column blank.
	/// </summary>
	private static Control TableRow(BoardContext ctx, CardSummary c)
	{
		var m = ctx.Model;
		// A card with a CompletedAt value is shown struck through and in the dimmer "Text3"
		// colour.
		var done = c.CompletedAt is not null;
		// The list can be null, so its title and colour are read with ?. and fall back to whatever
		// UiKit.Text and BoardUi.ListColor do with null.
		var list = m.List(c.ListId);

		var header = BoardUi.H(7,
			BoardUi.With(UiKit.Icon(CardTypes.Icon(c.Kind), size: 14, token: "Text3"),
				i => i.Foreground = BoardUi.B(BoardUi.TypeColor(c.Kind))),
			new TextBlock
			{
				Text = c.Title, TextTrimming = TextTrimming.CharacterEllipsis,
				TextDecorations = done ? TextDecorations.Strikethrough : null,
				VerticalAlignment = VerticalAlignment.Center,
			}.Res(TextBlock.ForegroundProperty, done ? "Text3" : "Text"),
			m.IsBlocked(c) ? UiKit.Icon("hand", size: 11, token: "Err") : null);

		var bar = BoardUi.Cols(TableCols, 10,
			header,
			BoardUi.H(6,
				new Ellipse { Width = 7, Height = 7, Fill = BoardUi.B(BoardUi.ListColor(list?.Color)), VerticalAlignment = VerticalAlignment.Center },
				BoardUi.With(UiKit.Text(list?.Title, "muted"), t => t.VerticalAlignment = VerticalAlignment.Center)),
			c.Priority is { } p ? BoardUi.With(UiKit.Chip(Priorities.Label(p), BoardUi.PriorityColor(p), true), x => x.VerticalAlignment = VerticalAlignment.Center) : null,
			BoardUi.DuePill(c.DueDate, c.CompletedAt) is { } due
				? BoardUi.With(due, x =>
				{
					x.VerticalAlignment = VerticalAlignment.Center;
					x.HorizontalAlignment = HorizontalAlignment.Left;
				})
				: null,
			BoardUi.With(UiKit.Text(c.StoryPoints?.ToString() ?? "—", "muted"), t => t.VerticalAlignment = VerticalAlignment.Center),
			BoardUi.With(BoardUi.Avatars((c.Assignees ?? []).Select(a => (a.User.Name, a.User.AvatarUrl)), 18),
				x => x.HorizontalAlignment = HorizontalAlignment.Left));

		// Focusable is set so the row can receive the Enter and Delete keys handled below.
		var row = BoardUi.With(new Border
		{
			Child = bar, Padding = new(20, 8), Background = Brushes.Transparent,
			BorderThickness = new(0, 0, 0, 1), Cursor = new Cursor(StandardCursorType.Hand), Focusable = true,
		}, b => b.Res(Border.BorderBrushProperty, "Border"));
		row.PointerEntered += delegate { row.Res(Border.BackgroundProperty, "Hover"); };
		// The background is reset to a Transparent brush rather than cleared, so the whole row
		// area, not just its text, stays hit-testable for hover and clicks.
		row.PointerExited += delegate { row.Background = Brushes.Transparent; };
		row.PointerReleased += (_, e) =>
		{
			// Only a left-button release opens the card, leaving right-click to the context menu.
			if (e.InitialPressMouseButton != MouseButton.Left) return;
			ctx.Open(c.Id);
		};
		// The handler is async so the delete confirmation can be awaited. Enter opens the card the
		// same way a click does.
		row.KeyDown += async (_, e) =>
		{
			if (e.Key == Key.Enter) ctx.Open(c.Id);
			else if (e.Key == Key.Delete) await KanbanView.ConfirmDelete(ctx, c, row);
		};
		row.ContextMenu = KanbanView.CardMenu(ctx, c, row);
		AutomationProperties.SetName(row, c.Title);
		return row;
	}

	// ------------------------------------------------------------------
	// CALENDAR
	// ------------------------------------------------------------------
	public static Control Calendar(BoardContext ctx, List<CardSummary> cards)
	{
		var m = ctx.Model;
		// The context month is reduced to its first day, so any date in the month (such as
		// DateTime.Today from the Today button) selects that month.
		var month = new DateTime(ctx.Month.Year, ctx.Month.Month, 1);
		var grid = CalendarMath.MonthGrid(month);
		// Cards are bucketed by the local calendar date of their due time. A UTC value is
		// therefore filed under the day it falls on locally, and each bucket key is a midnight
		// date.
		var byDay = cards.Where(c => c.DueDate is not null)
			.GroupBy(c => c.DueDate!.Value.ToLocalTime().Date).ToDictionary(g => g.Key, g => g.ToList());
		// Cards without a due date cannot be placed in the grid, so only their count is shown in
		// the header.
		var undated = cards.Count(c => c.DueDate is null);

		var nav = BoardUi.H(4,
			UiKit.IconButton("chevron-left", "Previous month", () => ShiftMonth(-1), 16),
			UiKit.Button("Today", () => { ctx.Month = DateTime.Today; ctx.Render(); }, "quiet"),
			UiKit.IconButton("chevron-right", "Next month", () => ShiftMonth(1), 16));
		// Moves relative to the normalized month, for example from March 1 with n = -1 to February
		// 1, then re-renders.
		void ShiftMonth(int n) { ctx.Month = month.AddMonths(n); ctx.Render(); }

		var head = BoardUi.Cols("Auto,*,Auto,Auto", 10,
			BoardUi.With(UiKit.Text(month.ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture), "display"), t => t.FontSize = 20),
			null,
			undated > 0 ? BoardUi.With(UiKit.Text($"{undated} without a due date", "small"), t => t.VerticalAlignment = VerticalAlignment.Center) : null,
			nav);

		var weekdays = new UniformGrid { Columns = 7 };
		var names = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
		// Weekday names are taken from the DayOfWeek of the first seven grid dates, so the header
		// follows whatever weekday CalendarMath.MonthGrid starts its rows on.
		foreach (var d in grid.Take(7))
			weekdays.Children.Add(BoardUi.With(BoardUi.Section(names[(int)d.DayOfWeek]),
				t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.Margin = new(0, 4); }));

		// The grid has six rows of seven equal columns. A minimum height of 576 px keeps the cells
		// from collapsing, and the surrounding ScrollViewer scrolls vertically only.
		var gridRows = new Grid
		{
			RowDefinitions = new("*,*,*,*,*,*"), ColumnDefinitions = new("*,*,*,*,*,*,*"),
			RowSpacing = 6, ColumnSpacing = 6, MinHeight = 24 * 24,
		};
		for (var i = 0; i < grid.Count; i++)
		{
			// The lookup finds a day's cards only when the grid date matches a bucket's midnight
			// date exactly; days without cards get an empty list.
			var cell = DayCell(ctx, grid[i], month, byDay.GetValueOrDefault(grid[i])??[]);
			// Cells are filled row by row: index 9 goes to row 1, column 2.
			Grid.SetRow(cell, i / 7); Grid.SetColumn(cell, i % 7);
			gridRows.Children.Add(cell);
		}

		var pane = new DockPanel { Margin = new(16) };
		var chrome = BoardUi.V(10, head, weekdays);
		DockPanel.SetDock(chrome, Dock.Top);
		pane.Children.Add(chrome);
		pane.Children.Add(new ScrollViewer { Content = gridRows, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
		return pane;
	}

	private static Control DayCell(BoardContext ctx, DateTime day, DateTime month, List<CardSummary> cards)
	{
		// Only the month number is compared, which is enough to dim the leading and trailing days
		// from neighbouring months inside a six-week grid.
		var inMonth = day.Month == month.Month;
		var today = day == DateTime.Today;

		var num = new Border
		{
			CornerRadius = new(99), Padding = new(6, 1), HorizontalAlignment = HorizontalAlignment.Left,
			Background = today ? BoardUi.B(BoardUi.C("Accent")) : Brushes.Transparent,
			Child = BoardUi.With(new TextBlock { Text = $"{day.Day}", FontSize = 11.5, FontWeight = today ? FontWeight.Bold : FontWeight.Medium },
				t => { if (today) t.Foreground = Brushes.White; else t.Res(TextBlock.ForegroundProperty, inMonth ? "Text2" : "Text4"); }),
		};
		var stack = new StackPanel { Spacing = 3 };
		stack.Children.Add(num);
		// A cell holds at most three lines below the day number. With three or fewer cards all are
		// shown as chips; with more, two chips and a "+N more" button are shown. For example, five
		// cards give two chips and "+3 more".
		var shown = cards.Count > 3 ? 2 : 3;
		foreach (var c in cards.Take(shown)) stack.Children.Add(CalendarChip(ctx, c));
		if (cards.Count > shown)
		{
			var more = new Button { Content = UiKit.Text($"+{cards.Count - shown} more", "small"), Classes = { "ghost" }, Padding = new(4, 1) };
			var flyout = new MenuFlyout();
			// The overflow flyout lists the cards that were not shown as chips, each opening its
			// card.
			foreach (var c in cards.Skip(shown)) flyout.Items.Add(BoardUi.Item(c.Title, () => ctx.Open(c.Id)));
			more.Flyout = flyout;
			stack.Children.Add(more);
		}

		var cell = new Border
		{
			Child = stack, Padding = new(5), CornerRadius = new(6), BorderThickness = new(1),
			Background = inMonth ? BoardUi.B(BoardUi.C("Surface")) : BoardUi.B(BoardUi.C("Surface"), 0.4),
			ClipToBounds = true,
		}.Res(Border.BorderBrushProperty, "Border");
		AutomationProperties.SetName(cell, day.ToLongDateString());

		// Dropping a dragged card on the cell sets its due date to this day. Over and Leave
		// thicken and recolour the border while a drag hovers.
		Drag.SetTarget(cell, new DropTarget
		{
			Over = (_, _) => { cell.Res(Border.BorderBrushProperty, "Accent"); cell.BorderThickness = new(1.5); },
			Leave = () => { cell.Res(Border.BorderBrushProperty, "Border"); cell.BorderThickness = new(1); },
			Drop = (id, _) => ctx.Model.SetDue(id, day),
		});
		return cell;
	}

	private static Control CalendarChip(BoardContext ctx, CardSummary c)
	{
		var done = c.CompletedAt is not null;
		// The dot colour comes from the priority when there is one, otherwise from the card's list
		// colour.
		var color = c.Priority is { } p ? BoardUi.PriorityColor(p) : BoardUi.ListColor(ctx.Model.List(c.ListId)?.Color);
		// Overdue cards get a faint "Err" tint behind the chip.
		var chip = new Border
		{
			CornerRadius = new(4), Padding = new(5, 2), Cursor = new Cursor(StandardCursorType.Hand),
			Background = c.IsOverdue() ? BoardUi.B(BoardUi.C("Err"), 0.12) : BoardUi.B(BoardUi.C("Surface2")),
			Child = BoardUi.Cols("Auto,*", 4,
				new Ellipse { Width = 6, Height = 6, Fill = BoardUi.B(color), VerticalAlignment = VerticalAlignment.Center },
				new TextBlock { Text = c.Title, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, TextDecorations = done ? TextDecorations.Strikethrough : null }
					.Res(TextBlock.ForegroundProperty, done ? "Text3" : "Text")),
		};
		ToolTip.SetTip(chip, c.Title);
		chip.ContextMenu = KanbanView.CardMenu(ctx, c, chip);
		// Makes the chip a drag source carrying the card id. It is given a builder for the small
		// dragged preview and an action that opens the card.
		Drag.Source(chip, c.Id, () => new Border
		{
			Child = new TextBlock { Text = c.Title, FontSize = 11 }, Padding = new(6, 3), CornerRadius = new(4),
		}.Res(Border.BackgroundProperty, "Surface3"),
		() => ctx.Open(c.Id));
		return chip;
	}

	// ------------------------------------------------------------------
	// TIMELINE
	// ------------------------------------------------------------------
	public static Control Timeline(BoardContext ctx, List<CardSummary> cards)
	{
		var m = ctx.Model;
		// A card is scheduled if it has either a start or a due date. The rest are listed below
		// the chart as plain buttons.
		var scheduled = cards.Where(c => c.DueDate is not null || c.StartDate is not null).ToList();
		var unscheduled = cards.Where(c => c.DueDate is null && c.StartDate is null).ToList();
		// Both lists come from the same cards, so this is the empty-input case.
		if (scheduled.Count == 0 && unscheduled.Count == 0)
			return BoardUi.Empty("timeline", "No cards match");

		// The visible date window is computed from the scheduled cards only, as a first day and a
		// number of days.
		var (origin, days) = CalendarMath.TimelineRange(scheduled);

		// Rows are a list heading (with a null card) followed by that list's scheduled cards, in
		// m.Lists order; lists without such cards are skipped. The same row index positions both
		// the left label and the canvas bar.
		var rows = new List<(CardList list, CardSummary? card)>();
		foreach (var l in m.Lists)
		{
			var here = scheduled.Where(c => c.ListId == l.Id).ToList();
			if (here.Count == 0) continue;
			rows.Add((l, null));
			// Card rows carry a null list, which is how the label loop below tells card rows from
			// heading rows.
			rows.AddRange(here.Select(c => ((CardList)null!, (CardSummary?)c)));
		}

		// Left column
		var label = new StackPanel { Width = LabelWidth };
		// A blank spacer as tall as the date strip, so the first label row lines up with the first
		// canvas row.
		label.Children.Add(new Border { Height = HeaderHeight, BorderThickness = new(0, 0, 0, 1) }.Res(Border.BorderBrushProperty, "Border"));
		foreach (var (list, card) in rows)
		{
			Control content = list is not null
				? BoardUi.With(BoardUi.H(6,
					new Ellipse { Width = 8, Height = 8, Fill = BoardUi.B(BoardUi.ListColor(list.Color)), VerticalAlignment = VerticalAlignment.Center },
					BoardUi.With(UiKit.Text(list.Title), t =>
					{
						t.FontSize = 12; t.FontWeight = FontWeight.SemiBold;
						t.Res(TextBlock.ForegroundProperty, "Text2");
						t.VerticalAlignment = VerticalAlignment.Center;
					})),
					r => r.Margin = new(12, 0))!
				: BoardUi.With(new Button
				{
					Content = BoardUi.With(UiKit.Text(card!.Title), t => t.FontSize = 12.5), Classes = { "ghost" },
					Padding = new(26, 0, 8, 0), HorizontalAlignment = HorizontalAlignment.Stretch,
					HorizontalContentAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Stretch,
					VerticalContentAlignment = VerticalAlignment.Center,
				}, b =>
				{
					b.Click += (_, _) => ctx.Open(card.Id);
					b.ContextMenu = KanbanView.CardMenu(ctx, card, b);
				});
			// Every label row is exactly RowHeight tall to match the bar positions on the canvas.
			label.Children.Add(new Border { Height = RowHeight, Child = content });
		}
		var labelColumn = new Border { Child = label, BorderThickness = new(0, 0, 1, 0) }
			.Res(Border.BackgroundProperty, "Surface")
			.Res(Border.BorderBrushProperty, "Border");

		// Canvas
		double width = days * DayWidth, height = HeaderHeight + rows.Count * RowHeight;
		// The canvas is sized to the whole range. For example, 60 days and 8 rows give 1800 × (34
		// + 240) = 1800 × 274 px.
		var canvas = new Canvas { Width = width, Height = height, Margin = new(0, 0, 0, 14) };
		var today = DateTime.Today;

		// Each day column gets optional weekend shading, a left grid line, and a header. The
		// header shows the month abbreviation on the first of a month or in the first column,
		// otherwise a blank placeholder.
		for (var i = 0; i < days; i++)
		{
			var d = origin.AddDays(i);
			var x = i * DayWidth;

			// Weekends
			if (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
				Place(canvas, new Rectangle { Width = DayWidth, Height = height - HeaderHeight, Fill = BoardUi.B(BoardUi.C("Surface2"), 0.5) }, x, HeaderHeight);
			Place(canvas, new Rectangle { Width = 1, Height = height - HeaderHeight, Fill = BoardUi.B(BoardUi.C("Border"), 0.5) }, x, HeaderHeight);
			var isToday = d == today;
			var header = BoardUi.V(1,
				new TextBlock { Text = d.Day == 1 || i == 0 ? d.ToString("MMM", System.Globalization.CultureInfo.CurrentCulture) : " ", FontSize = 9.5, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center }.Res(TextBlock.ForegroundProperty, "Text3"),
				new TextBlock { Text = $"{d.Day}", FontSize = 11, FontWeight = isToday ? FontWeight.Bold : FontWeight.Normal, HorizontalAlignment = HorizontalAlignment.Center }.Res(TextBlock.ForegroundProperty, isToday ? "Accent" : "Text3"));
			header.Width = DayWidth;
			Place(canvas, header, x, 2);
		}
		// Rule under the date strip, spanning the full canvas width.
		Place(canvas, new Rectangle { Width = width, Height = 1, Fill = BoardUi.B(BoardUi.C("Border")) }, 0, HeaderHeight - 1);

		// Bars
		var todayX = CalendarMath.Days(origin, today) * DayWidth + DayWidth / 2;
		for (var i = 0; i < rows.Count; i++)
		{
			var c = rows[i].card;
			// Heading rows have no card, and cards for which CalendarMath.Bar returns null get no
			// bar but keep their label row.
			if (c is null) continue;
			if (CalendarMath.Bar(c, origin) is not { } bar) continue;
			// A card's bar top follows its row index, for example row 3 at 34 + 3 × 30 = 124 px.
			AddBar(ctx, canvas, c, bar, HeaderHeight + i * RowHeight);
		}
		// The today marker is added after the bars so it draws over them. It is not hit-testable
		// so it never blocks a bar drag.
		Place(canvas, new Rectangle { Width = 2, Height = height - HeaderHeight, Fill = BoardUi.B(BoardUi.C("Accent")), IsHitTestVisible = false },
			todayX - 1, HeaderHeight);

		var hscroll = new ScrollViewer { Content = canvas, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
		// The offset is saved on every scroll, so a re-render comes back to the same place. The
		// offset saved before this render is read here, as the first layout saves one too.
		var saved = ctx.TimelineScroll;
		hscroll.ScrollChanged += (_, _) => ctx.TimelineScroll = hscroll.Offset.X;
		hscroll.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() =>
			hscroll.Offset = new(saved ?? Math.Max(0, todayX - hscroll.Viewport.Width / 2), 0),
			DispatcherPriority.Loaded);
		var chart = BoardUi.Cols("Auto,*", 0, labelColumn, hscroll);
		// The chart is added only when at least one list has scheduled cards.
		var pane = BoardUi.V(0, rows.Count > 0 ? chart : null);

		if (unscheduled.Count > 0)
		{
			var chips = BoardUi.Flow();
			foreach (var c in unscheduled)
			{
				var chip = UiKit.Button(c.Title, () => ctx.Open(c.Id), "quiet");
				chip.ContextMenu = KanbanView.CardMenu(ctx, c, chip);
				chips.Children.Add(chip);
			}
			pane.Children.Add(BoardUi.With(BoardUi.V(6, BoardUi.Section($"Unscheduled · {unscheduled.Count}"), chips), s => s.Margin = new(16)));
		}
		// The outer scroller's vertical offset is kept in ctx.PageScroll through
		// KanbanView.Restore.
		var outer = new ScrollViewer { Content = pane, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
		return KanbanView.Restore(outer, () => ctx.PageScroll, v => ctx.PageScroll = v);
	}

	private static void Place(Canvas c, Control child, double x, double y)
	{
		Canvas.SetLeft(child, x);
		Canvas.SetTop(child, y);
		c.Children.Add(child);
	}

	/// <summary>
	/// Draws one card's bar on the canvas and wires its click, context menu and drag-to-reschedule
	/// behaviour.
	/// </summary>
	private static void AddBar(BoardContext ctx, Canvas canvas, CardSummary c, (int From, int Span) bar, double top)
	{
		// The bar colour comes from the priority, otherwise from the list's hex colour with
		// "Accent" as the fallback.
		var color = c.Priority is { } p ? BoardUi.PriorityColor(p) : UiKit.Hex(ctx.Model.List(c.ListId)?.Color, BoardUi.C("Accent"));
		// A bar is Span days wide less 4 px, with a minimum of one day. A 1-day span gives 26,
		// raised to 30; a 4-day span gives 116.
		var width = Math.Max(DayWidth, bar.Span * DayWidth - 4);
		// The title goes inside the bar only from 110 px, which is four or more days; shorter bars
		// get the title beside them.
		var showText = width >= 110;

		var barBox = new Border
		{
			Width = width, Height = 20, CornerRadius = new(5), Cursor = new Cursor(StandardCursorType.SizeWestEast),
			Background = BoardUi.B(color, c.CompletedAt is not null ? 0.45 : 0.9),
			BorderThickness = new(1), BorderBrush = Brushes.Transparent,
			Child = showText ? new TextBlock
			{
				Text = c.Title, FontSize = 11, FontWeight = FontWeight.Medium, Foreground = Brushes.White,
				TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new(6, 0),
			} : null,
		};
		// Every charted card has at least one date, so a missing end borrows the other date and
		// the tooltip shows the same day twice.
		var s = c.StartDate ?? c.DueDate!.Value;
		var e = c.DueDate ?? c.StartDate!.Value;
		ToolTip.SetTip(barBox, $"{c.Title}\n{Format.DueLabel(s)} → {Format.DueLabel(e)}\nDrag to reschedule");
		AutomationProperties.SetName(barBox, c.Title);

		var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { barBox } };
		if (!showText) label.Children.Add(new TextBlock { Text = c.Title, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center }.Res(TextBlock.ForegroundProperty, "Text2"));

		// During a drag the bar is moved visually through this transform, not through its canvas
		// position, so the preview can be reset without relayout.
		var shift = new TranslateTransform();
		label.RenderTransform = shift;
		// The bar is inset 2 px from its day column and placed 5 px down, centring the 20 px bar
		// in the 30 px row.
		Place(canvas, label, bar.From * DayWidth + 2, top + 5);
		barBox.ContextMenu = KanbanView.CardMenu(ctx, c, barBox);

		// Drag to shift by whole days.
		double? startX = null;
		var days = 0;
		var moved = false;
		// Only a left press starts a drag. Capturing the pointer keeps move and release events
		// coming when it leaves the bar, and Handled stops the press from reaching parent
		// controls.
		barBox.PointerPressed += (_, e) =>
		{
			if (!e.GetCurrentPoint(barBox).Properties.IsLeftButtonPressed) return;
			startX = e.GetPosition(canvas).X; days = 0; moved = false;
			e.Pointer.Capture(barBox);
			e.Handled = true;
		};
		barBox.PointerMoved += (_, e) =>
		{
			if (startX is not { } sx) return;
			var dx = e.GetPosition(canvas).X - sx;
			// The moved flag latches after 4 px, so a drag that returns to its start is still not
			// treated as a click.
			if (Math.Abs(dx) > 4) moved = true;
			// The offset snaps to whole days. For example, dx = 47 px gives 47 / 30 ≈ 1.57, which
			// rounds to 2 days and a 60 px preview shift.
			days = (int)Math.Round(dx / DayWidth);
			shift.X = days * DayWidth;
			barBox.BorderBrush = moved ? Brushes.White : Brushes.Transparent;
		};
		barBox.PointerReleased += (_, e) =>
		{
			if (startX is null) return;
			startX = null;
			e.Pointer.Capture(null);
			// A release without movement opens the card. After a drag the preview is cleared and
			// the model shifts the card by the snapped day count, which can be 0; the returned
			// value is discarded.
			if (!moved) { ctx.Open(c.Id); return; }
			shift.X = 0;
			_ = ctx.Model.Shift(c.Id, days);
		};
		// Losing capture mid-drag cancels it: the preview snaps back and nothing is saved.
		barBox.PointerCaptureLost += (_, _) => { if (startX is not null) { startX = null; shift.X = 0; } };
	}
}
