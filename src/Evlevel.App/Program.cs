using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Evlevel.App.Platform;
using Velopack;

namespace Evlevel.App;

internal sealed class Program
{
    // Velopack's hooks must see argv before anything else touches it.
    [STAThread]
    public static void Main(string[] args)
    {
        // Run() handles installer and update hook arguments, so a hook launch can end here, before
        // the single-instance check.
        VelopackApp.Build()
            .OnFirstRun(_ => SingleInstance.RegisterUrlScheme())
            // Repair an interrupted update: a first run of a new build may
            // land while the previous version still holds the pipe. Claim()
            // hands the args off to the live instance and exits, so the
            // handler must run BEFORE it.
            .OnAfterUpdateFastCallback(_ => SingleInstance.RegisterUrlScheme())
            .OnBeforeUninstallFastCallback(_ =>
            {
                SingleInstance.UnregisterUrlScheme();
                Notifier.Uninstall();
            })
            .Run();

        // A second instance hands its args off and exits here.
        if (!SingleInstance.Claim(args))
            return;

        // Normally done by the OnFirstRun hook above; this covers the
        // files-swapped-but-hook-cancelled update path.
        SingleInstance.RegisterUrlScheme();

        // Blocks until the desktop lifetime shuts down; only the copy that won Claim() gets this
        // far.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia needs this for the previewer and design tooling.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
