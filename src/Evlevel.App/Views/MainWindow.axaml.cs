using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Evlevel.App.Platform;
using Evlevel.App.ViewModels;

namespace Evlevel.App.Views;

public partial class MainWindow : Window
{
    private Window? cardSheet;

    private AppViewModel App => (AppViewModel)DataContext!;

    public MainWindow()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            App.PropertyChanged += OnModel;
            App.ShowDialog += OnShowDialog;
            ShowContent();
        };

        Activated += (_, _) =>
        {
            App.IsActive = true;
            App.Updater.Activated();
            App.Realtime?.Nudge();
        };
        Deactivated += (_, _) => App.IsActive = false;

        // The window title carries the unread count.
        Notifier.BadgeChanged += OnBadge;

        KeyDown += OnKey;
    }

    private void ShowContent()
    {
        Host.Content = App.Phase == Phase.SignedIn
            ? new ShellView { DataContext = App }
            : new SignInView { DataContext = App };
    }

    private void OnModel(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Phase")
        {
            // Rebuild only when the view type no longer matches, so a repeated Phase notice keeps
            // the current view.
            if ((App.Phase == Phase.SignedIn) != (Host.Content is ShellView))
                ShowContent();
        }
        else if (e.PropertyName == "OpenCardId")
        {
            // Posted, so the sync runs after the change finishes and reads the id current then.
            Dispatcher.UIThread.Post(SyncCardSheet);
        }
    }

    // Keeps the card detail window in step with the model.
    private void SyncCardSheet()
    {
        var id = App.OpenCardId;
        if (id is not null && Pages.CardSheet is { } build)
        {
            var old = cardSheet;
            var sheet = build(App, id);
            cardSheet = sheet;
            old?.Close();
            sheet.Closed += (_, _) =>
            {
                // A replaced sheet closes after the field already holds the new one; this check
                // keeps the old sheet's Closed from clearing the new card.
                if (ReferenceEquals(cardSheet, sheet))
                {
                    cardSheet = null;
                    App.OpenCardId = null;
                }
            };
            sheet.ShowDialog(this);
        }
        else if (App.OpenCardId is null && cardSheet is not null)
        {
            // The field is cleared before Close so the Closed handler sees another sheet and
            // leaves OpenCardId alone.
            var sheet = cardSheet;
            cardSheet = null;
            sheet.Close();
        }
    }

    private void OnShowDialog(string name) => OpenDialog(name);

    public void OpenDialog(string name)
    {
        var dialog = Pages.CreateDialog(name, App);
        if (dialog is not null)
            dialog.ShowDialog(this);
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || App.Phase != Phase.SignedIn)
            return;
        switch (e.Key)
        {
            case Key.G:
                App.Selection = new SidebarItem.Home();
                e.Handled = true;
                break;
            case Key.H:
                App.Selection = new SidebarItem.Activity();
                e.Handled = true;
                break;
            case Key.K:
                OpenDialog("jump");
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// 5 gives "(5) Evlevel", 150 gives "(99+) Evlevel", zero or less gives the bare name.
    /// </summary>
    private void OnBadge(int n) =>
        Title = n > 0 ? $"({(n > 99 ? "99+" : n.ToString())}) Evlevel" : "Evlevel";
}
