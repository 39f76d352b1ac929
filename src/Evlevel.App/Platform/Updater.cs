using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using Velopack;

namespace Evlevel.App.Platform;

/// <summary>
/// Updates through Velopack from the given release feed. A run that was not installed by Velopack
/// (a development build) has no updates.
/// </summary>
public sealed partial class Updater : ObservableObject
{
    private readonly Lazy<UpdateManager?> manager;
    private readonly Lazy<string> version;
    private VelopackAsset? pending;
    private DateTime lastCheck = DateTime.MinValue;

    public Updater(Uri feed)
    {
        manager = new(() =>
        {
            try { return new UpdateManager(feed.ToString()); }
            catch { return null; }
        });
        version = new(() =>
            (manager.Value is { IsInstalled: true } m ? m.CurrentVersion?.ToString() : null)
            ?? typeof(Updater).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
            ?? "dev");
    }

    public string CurrentVersion => version.Value;

    /// <summary>Set, possibly off the UI thread, once an update is downloaded and ready to apply.</summary>
    [ObservableProperty] private string? readyVersion;

    /// <summary>Called on every window activation; checks quietly at most every four hours.</summary>
    public void Activated()
    {
        if (DateTime.UtcNow - lastCheck < TimeSpan.FromHours(4)) return;
        lastCheck = DateTime.UtcNow;
        _ = Check(false);
    }

    /// <summary>Checks and downloads; returns the toast text for a manual check, else null. Never throws.</summary>
    public async Task<string?> Check(bool manual)
    {
        if (manager.Value is not { IsInstalled: true } mgr) return manual ? "Updates aren’t available in this build." : null;
        try
        {
            var info = await mgr.CheckForUpdatesAsync();
            if (info is null) return manual ? $"You’re on the latest version ({CurrentVersion})." : null;
            await mgr.DownloadUpdatesAsync(info);
            pending = info.TargetFullRelease;
            ReadyVersion = pending.Version.ToString();
            return manual ? $"Evlevel {ReadyVersion} is ready — restart to update." : null;
        }
        catch (Exception e) { return manual ? e.Message : null; }
    }

    public void RestartToUpdate()
    {
        if (manager.Value is { } mgr && pending is not null) mgr.ApplyUpdatesAndRestart(pending);
    }
}
