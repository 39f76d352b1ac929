using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Evlevel.App.Ui;

namespace Evlevel.App.Dialogs;

/// <summary>The yes/no question behind ChatUi.Confirm and BoardUi.Confirm, and the owner modals are shown over.</summary>
public static class ConfirmDialog
{
    /// <summary>True only when the OK button was pressed; Cancel, Escape or closing answer false.</summary>
    public static Task<bool> Ask(Window? owner, string title, string body, string okLabel, bool danger = false)
    {
        Window? w = null;
        var ok = UiKit.Button(okLabel, () => w!.Close(true), "brand");
        if (danger) ok.Res(Button.BackgroundProperty, "Err");
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0),
            Children = { UiKit.Button("Cancel", () => w!.Close(false), "quiet"), ok }
        };
        w = UiKit.Dialog(title, new StackPanel { Spacing = 12, Children = { UiKit.Wrap(title, "h2"), UiKit.Wrap(body, "muted"), buttons } }, 400);
        owner ??= DefaultOwner();
        if (owner is null) { w.Show(); return Task.FromResult(false); }
        return w.ShowDialog<bool>(owner);
    }

    /// <summary>The window a modal belongs to: the active one, else the main window.</summary>
    public static Window? DefaultOwner() =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime l
            ? l.Windows.FirstOrDefault(x => x.IsActive) ?? l.MainWindow
            : null;
}
