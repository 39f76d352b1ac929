using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Evlevel.App.Ui;
using Evlevel.Core;

namespace Evlevel.App.Boards;

/// <summary>What the release / epics pages share: a colour per phase, and the shell to build a list
/// page with — a uniform header plus a slot the caller fills (epic breakdown for releases, the tree
/// for the epics page).</summary>
internal static class Planning
{
    /// <summary>Release phase → theme colour: SHIPPED ok, RC warn, anything else muted.</summary>
    public static Color ReleaseColor(string s) => BoardUi.C(
        s == "SHIPPED" ? "Ok" : s == "RC" ? "Warn" : "Text3");

    /// <summary>Epic status → theme colour: DONE ok, IN_PROGRESS accent, anything else muted.</summary>
    public static Color EpicColor(string s) => BoardUi.C(s == "DONE" ? "Ok" : s == "IN_PROGRESS" ? "Accent" : "Text3");

    /// <summary>A 403 on these pages is a plan gate, not a crash — say so and keep the page usable.</summary>
    public static string LoadError(Exception e, string what) =>
        e is ApiException { Status: 403 } api ? $"{what} are available on the Pro plan. {api.Message}" : e.Message;

    /// <summary>Page header bar: bold title beside the caller's right-aligned actions.</summary>
    public static Control PageHeader(string title, params Control[] actions) =>
        BoardUi.Bar(BoardUi.Cols("*,Auto", 8,
            BoardUi.With(UiKit.Text(title, "h2"), t => t.VerticalAlignment = VerticalAlignment.Center),
            BoardUi.H(6, actions)), "Surface", new Thickness(20, 10, 14, 10), true);
}
