/*
 * Sets up the desktop app: on a classic desktop lifetime it creates one view model, publishes it
 * statically, applies its theme and binds it to the main window. Notification clicks,
 * second-launch arguments and evlevel URIs from this launch's arguments all feed into that same
 * model. Start is then called without being awaited.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Evlevel.App.Platform;
using Evlevel.App.ViewModels;
using Evlevel.App.Views;

namespace Evlevel.App;

public class App : Application
{
    /// <summary>
    /// Stays null unless the desktop lifetime branch runs.
    /// </summary>
    public static AppViewModel? Model { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var model = new AppViewModel();
            Model = model;
            model.ApplyTheme();

            var window = new MainWindow { DataContext = model };
            desktop.MainWindow = window;

            model.ActivateWindow = () =>
            {
                if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
                    window.WindowState = Avalonia.Controls.WindowState.Normal;
                window.Activate();
            };

            Notifier.Init();
            Notifier.Activated += info => model.OpenFromNotification(info);

            SingleInstance.Listen(arg =>
            {
                // Only absolute evlevel URIs reach the model, but the window is raised on every
                // second launch.
                if (Uri.TryCreate(arg, UriKind.Absolute, out var uri) && uri.Scheme == "evlevel")
                    model.HandleUrl(uri);
                model.ActivateWindow?.Invoke();
            });

            // These URIs are queued on the UI thread rather than handled inline during setup.
            foreach (var arg in desktop.Args ?? Array.Empty<string>())
            {
                if (Uri.TryCreate(arg, UriKind.Absolute, out var uri) && uri.Scheme == "evlevel")
                    Dispatcher.UIThread.Post(() => model.HandleUrl(uri));
            }

            // The task is discarded, so startup continues while Start runs.
            _ = model.Start();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
