/*
 * Shows the signed-out screen for an AppViewModel: a logo, a sign-in button, a waiting panel with
 * retry and cancel, a note and an error line. The controls are built once per DataContext change;
 * after that only their visibility and the error text change, driven by the view model's Phase and
 * Error properties through a PropertyChanged handler. Each rebuild detaches the previous handler
 * before attaching its own, so an older build stops reacting. Starting and cancelling sign-in is
 * left to BeginSignIn and CancelSignIn on the view model.
 */
using Avalonia.Layout;
using Avalonia.Media;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Evlevel.App.Ui;
using Evlevel.App.ViewModels;
using static Evlevel.App.Ui.ResourceBindings;
using static Evlevel.App.Ui.UiKit;

namespace Evlevel.App.Views;

/// <summary>Shown while signed out: sign-in happens in the browser.</summary>
public sealed class SignInView : UserControl
{
    /// <summary>Removes the latest build's handler from the view model.</summary>
    private Action? unhook;

    public SignInView()
    {
        // The view is rebuilt from scratch on every DataContext change; each build replaces the
        // previous one's PropertyChanged handler.
        DataContextChanged += (_, _) => Build();
    }

    private void Build()
    {
        // A DataContext that is null or of another type returns early, leaving the previous
        // content and its handler in place.
        if (DataContext is not AppViewModel app) return;

        var panel = new StackPanel { Width = 380, Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        panel.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Evlevel/Assets/evlevel-256.png"))),
            Width = 72,
            Height = 72,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        panel.Children.Add(new TextBlock { Text = "Welcome to Evlevel", Classes = { "display" }, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = "Projects and team chat in one place.", Classes = { "muted" }, HorizontalAlignment = HorizontalAlignment.Center });

        // This button and the "Open the browser again" link both call BeginSignIn; only one of
        // them is visible at a time, depending on the phase.
        var signIn = UiKit.Button("Sign in with your browser", app.BeginSignIn, "brand", "large");
        signIn.HorizontalAlignment = HorizontalAlignment.Stretch;
        signIn.HorizontalContentAlignment = HorizontalAlignment.Center;

        var waiting = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        waiting.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 200 });
        waiting.Children.Add(new TextBlock { Text = "Finish signing in in your browser…", Classes = { "muted" }, HorizontalAlignment = HorizontalAlignment.Center });
        var again = UiKit.Button("Open the browser again", app.BeginSignIn, "link");
        again.HorizontalAlignment = HorizontalAlignment.Center;
        var cancel = UiKit.Button("Cancel", app.CancelSignIn, "quiet");
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        waiting.Children.Add(again);
        waiting.Children.Add(cancel);

        var note = new TextBlock { Text = "You’ll sign in on evlevel.com, then come straight back here. Don’t have an account? Create one there — it’s free.", Classes = { "small" }, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        var error = new TextBlock { Classes = { "error" }, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };

        panel.Children.Add(signIn);
        panel.Children.Add(waiting);
        panel.Children.Add(note);
        panel.Children.Add(error);

        void Sync()
        {
            // Visibility by phase: SignedOut shows the button and note, WaitingForBrowser shows
            // only the waiting panel, Restoring hides all three, and any other phase shows only
            // the note; the error line is independent and shown whenever Error is non-empty.
            var pending = app.Phase == Phase.WaitingForBrowser;
            signIn.IsVisible = app.Phase == Phase.SignedOut;
            waiting.IsVisible = pending;
            note.IsVisible = !pending && app.Phase != Phase.Restoring;
            error.Text = app.Error;
            error.IsVisible = !string.IsNullOrEmpty(app.Error);
        }

        // Without this the view model would keep calling the old build's Sync on controls no
        // longer displayed, and would keep them alive.
        unhook?.Invoke();
        System.ComponentModel.PropertyChangedEventHandler changed = (_, e) => { if (e.PropertyName is nameof(AppViewModel.Phase) or nameof(AppViewModel.Error)) Sync(); };
        app.PropertyChanged += changed;
        unhook = () => app.PropertyChanged -= changed;
        // Runs once now because the handler only fires on later changes.
        Sync();
        // The background is bound to the Bg resource, so it follows theme switches without a
        // rebuild.
        Content = new Border { Child = panel }.Res(Border.BackgroundProperty, "Bg");
    }
}
