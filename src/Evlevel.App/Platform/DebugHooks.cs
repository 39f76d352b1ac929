using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Platform;

/// <summary>
/// Lets the running app's state be checked without anyone watching the screen.
/// Enabled by EVLEVEL_DEBUG_DIR: about every two seconds the app writes state.txt (selection, counters, error)
/// and window.png (a screenshot it renders itself) to that folder, and reads command.txt back as a simple
/// command line to drive navigation.
/// </summary>
public static class DebugHooks
{
    /// <summary>
    /// Read once at startup; changing the variable later has no effect. Null disables every hook.
    /// </summary>
    public static readonly string? Dir = Environment.GetEnvironmentVariable("EVLEVEL_DEBUG_DIR");

    /// <summary>Command name → handler, for commands beyond the built-in ones.</summary>
    public static readonly Dictionary<string, Action<AppViewModel, string>> Commands = new();

    /// <summary>Record a line in the trace, if tracing is enabled.</summary>
    public static void Log(string line)
    {
        if (Dir is null) return;
        // Failures are swallowed so a missing or locked folder never affects the app.
        try { File.AppendAllText(Path.Combine(Dir, "log.txt"), $"{DateTime.Now:HH:mm:ss} {line}\n"); }
        catch { /* tracing never breaks the app */ }
    }

    /// <summary>
    /// When debugging is enabled, write the sign-in URL to the debug folder and return true.
    /// Returns false when debugging is off.
    /// </summary>
    public static bool WriteSignInUrl(Uri url)
    {
        // Unlike Log, write failures here propagate to the caller.
        if (Dir is null) return false;
        File.WriteAllText(Path.Combine(Dir, "signin-url.txt"), url.ToString());
        return true;
    }

    public static void Start(AppViewModel app)
    {
        if (Dir is null) return;
        Directory.CreateDirectory(Dir);

        // Runs on the UI thread, so snapshots and commands can touch controls and the view model
        // directly.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) =>
        {
            // Screenshot, command, then state, so state.txt reflects a command applied in this
            // same tick.
            Snapshot();
            Run(app);
            var state = $"version={app.Updater.CurrentVersion} phase={app.Phase} selection={app.Selection} socket={app.SocketOnline} " +
                        $"unreadChat={app.Chat.UnreadTotal} boards={app.Boards.Count} channels={app.Chat.Channels.Count} " +
                        $"error={app.Error ?? "-"} toast={app.Toast ?? "-"} theme={Application.Current?.RequestedThemeVariant}/{Application.Current?.ActualThemeVariant} choice={app.ThemeChoice} " +
                        $"{app.Calls.Describe()}";
            try { File.WriteAllText(Path.Combine(Dir, "state.txt"), state); } catch { }
        };
        timer.Start();
    }

    private static void Snapshot()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime) return;
        var target = lifetime.Windows.LastOrDefault(w => w.IsVisible) ?? lifetime.MainWindow;
        // Skips windows not yet laid out, which would produce an empty or invalid bitmap.
        if (target is null || target.Bounds.Width < 10) return;
        try
        {
            // Pixel size scales with DPI: a 1000-wide window at 1.5 scaling yields a 1500-pixel
            // image rendered at 144 dpi.
            var scale = target.RenderScaling;
            using var bitmap = new RenderTargetBitmap(
                new PixelSize((int)(target.Bounds.Width * scale), (int)(target.Bounds.Height * scale)),
                new Vector(96 * scale, 96 * scale));
            bitmap.Render(target);
            // Overwritten each tick, so the folder always holds only the latest screenshot.
            bitmap.Save(Path.Combine(Dir!, "window.png"));
        }
        catch { /* a failed screenshot must not bring the app down */ }
    }

    private static void Run(AppViewModel app)
    {
        var path = Path.Combine(Dir!, "command.txt");
        if (!File.Exists(path)) return;
        string command;
        // Deleted before running so a command executes once even if it throws. A file that is
        // locked or still being written is read on a later tick.
        try { command = File.ReadAllText(path).Trim(); File.Delete(path); }
        catch (IOException) { return; }
        if (command.Length == 0) return;

        // At most three parts, so the last argument keeps its spaces, e.g. "select channel general
        // chat" gives the id "general chat".
        var parts = command.Split(' ', 3);
        var arg = parts.Length > 1 ? parts[1] : null;
        var rest = parts.Length > 2 ? parts[2] : null;

        switch (parts[0])
        {
            case "select":
                if (arg == "home") app.Selection = new SidebarItem.Home();
                else if (arg == "activity") app.Selection = new SidebarItem.Activity();
                else if (arg == "search") app.Selection = new SidebarItem.Search();
                else if (arg == "saved") app.Selection = new SidebarItem.Saved();
                else if (arg == "releases") app.Selection = new SidebarItem.Releases();
                else if (arg == "epics") app.Selection = new SidebarItem.Epics();
                else if (arg == "channel" && rest is not null) app.Selection = new SidebarItem.ChannelItem(rest);
                else if (arg == "board" && rest is not null) app.Selection = new SidebarItem.BoardItem(rest);
                else break;
                // Only a recognised target returns; an unknown one falls through to the custom
                // Commands lookup.
                return;
            case "open":
                if (arg == "card" && rest is not null) { app.OpenCardId = rest; return; }
                break;
            case "close":
                if (arg == "card") { app.OpenCardId = null; return; }
                break;
            case "dialog":
                if (arg is not null) { app.Show(arg); return; }
                break;
            case "signin":
                app.BeginSignIn();
                return;
            case "theme":
                if (arg is not null) { app.ThemeChoice = arg; return; }
                break;
            case "url":
                if (Uri.TryCreate(arg, UriKind.Absolute, out var uri)) { app.HandleUrl(uri); return; }
                break;
            case "send":
                // Sends everything after "send " verbatim, spaces included, to the channel
                // currently selected; with no channel selected the command is dropped to custom
                // handlers.
                if (arg is not null && app.Selection is SidebarItem.ChannelItem cc) { app.Chat.Send(command[5..], cc.Id); return; }
                break;
            case "thread":
                if (arg is not null && Find(app, arg) is { } tm) { app.Chat.ThreadRoot = tm; return; }
                break;
            case "react":
                if (arg is not null && rest is not null && Find(app, arg) is { } rm) { app.Chat.React(rm.Model, rest); return; }
                break;
            case "call":
                if (arg is not null) { app.Calls.Debug(arg); return; }
                break;
        }

        // Built-in names win; a custom handler registered under the same name only runs when the
        // built-in case breaks.
        if (Commands.TryGetValue(parts[0], out var handler))
            handler(app, command[parts[0].Length..].Trim());
    }

    /// <summary>
    /// Searches every channel's loaded conversation in channel order and returns the first message
    /// with that id; channels with no loaded conversation are skipped.
    /// </summary>
    private static MessageItem? Find(AppViewModel app, string id) =>
        app.Chat.Channels.Select(c => app.Chat.Conversation(c.Id)).Where(l => l is not null).SelectMany(l => l!).FirstOrDefault(m => m.Id == id);
}
