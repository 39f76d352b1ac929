using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Evlevel.App.ViewModels;

[assembly: AvaloniaTestApplication(typeof(Evlevel.Tests.HeadlessApp))]

namespace Evlevel.Tests;

/// The App's own Application (its resources and styles) on the headless platform, for the tests
/// that need the UI thread ([AvaloniaFact]). The debug folder is set first, so settings.json,
/// signin-url.txt and log.txt go to a temporary folder and no browser or popup is opened.
public static class HeadlessApp
{
    public static readonly string DebugDir = Path.Combine(Path.GetTempPath(), $"evlevel-tests-{Environment.ProcessId}");

    public static AppBuilder BuildAvaloniaApp()
    {
        Directory.CreateDirectory(DebugDir);
        Environment.SetEnvironmentVariable("EVLEVEL_DEBUG_DIR", DebugDir);
        return AppBuilder.Configure<Evlevel.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// An app on the stand-in with no stored session or pending sign-in.
    public static AppViewModel NewApp(StandInServer server)
    {
        var app = new AppViewModel(server.Config);
        foreach (var key in new[] { "auth.token", "auth.user", "signin.verifier", "signin.state", "workspaceId" })
            app.Settings.Set(key, null);
        return app;
    }

    /// An app started with a stored session of a seeded user, as after an earlier sign-in.
    public static async Task<AppViewModel> SignedIn(StandInServer server, string userId = "u1")
    {
        var app = NewApp(server);
        app.Settings.Set("auth.token", server.Store.IssueToken(userId));
        await app.Start();
        return app;
    }

    /// Waits, letting the UI thread run, until the condition holds; fails after ten seconds.
    public static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()));

    /// The same for a condition that asks the server.
    public static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 500 && !await done(); i++) await Task.Delay(20);
        Assert.True(await done(), "timed out");
    }

    /// The control in a shown window, laid out as on screen.
    public static Window Shown(Control content)
    {
        var window = new Window { Width = 1100, Height = 900, Content = content };
        window.Show();
        return window;
    }

    /// Every text shown under the control, in visual order.
    public static List<string> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    /// The first button under the control that shows this text or has this automation name.
    public static Button ButtonFor(Visual root, string text) => root.GetVisualDescendants().OfType<Button>().First(b =>
        Avalonia.Automation.AutomationProperties.GetName(b) == text || b.Content as string == text || Texts(b).Contains(text));

    public static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
