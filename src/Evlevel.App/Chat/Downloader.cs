using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Evlevel.App.Platform;
using Evlevel.App.ViewModels;
using Evlevel.Core;

namespace Evlevel.App.Chat;

/// <summary>
/// Saves a chat attachment to the user's Downloads folder and reveals it in the
/// file manager. Attachments that point at local files are revealed directly.
/// </summary>
public static class Downloader
{
    /// <summary>
    /// One shared client for every download; the ten-minute timeout bounds the whole request, body
    /// included, so slow large files fail with an error toast.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>
    /// async void: nothing awaits this, so every failure must be caught inside and shown as an
    /// error, or it would escape to the synchronization context.
    /// </summary>
    public static async void Save(AppViewModel app, ChatAttachment a)
    {
        try
        {
            if (Uri.TryCreate(a.Url, UriKind.Absolute, out var u) && u.IsFile)
            {
                Reveal(u.LocalPath);
                return;
            }
            // Headers only, so the body streams straight into the file instead of being buffered
            // in memory first.
            using var resp = await http.GetAsync(a.Url, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
                throw new Exception("This link has expired. Reopen the conversation and try again.");
            Directory.CreateDirectory(Folder);
            // Both files and folders count as taken, so the name never collides with an existing
            // directory.
            var dest = DownloadPath.Unique(Folder, a.Name, p => File.Exists(p) || Directory.Exists(p));
            try
            {
                await using (var file = File.Create(dest))
                    await resp.Content.CopyToAsync(file);
            }
            // A body cut off partway is not left behind looking like a finished download.
            catch { File.Delete(dest); throw; }
            app.ShowToast($"Saved {Path.GetFileName(dest)} to Downloads");
            Reveal(dest);
        }
        catch (Exception ex)
        {
            app.ShowError($"Couldn’t download {a.Name}: {ex.Message}");
        }
    }

    public static void Reveal(string path)
    {
        // When debug hooks are active, the path is logged instead of opening a window.
        if (DebugHooks.Dir != null) { DebugHooks.Log($"reveal {path}"); return; }
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            else
                Process.Start(new ProcessStartInfo(Path.GetDirectoryName(path)!) { UseShellExecute = true });
        }
        catch { }
    }
}
