using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Threading;

namespace Evlevel.App.Platform;

/// <summary>
/// One running app per user: a later launch hands its arguments (an evlevel:// link, or nothing, to
/// raise the window) to the running one over a named pipe and exits.
/// </summary>
public static class SingleInstance
{
    // Kept alive for the life of the process: it is what marks this instance as the primary one.
    private static Mutex? mutex;

    /// <summary>Per user; a debug run (EVLEVEL_DEBUG_DIR) gets its own, so it never meets a normal one.</summary>
    private static string Name => "Evlevel-" + Environment.UserName + (DebugHooks.Dir is { } d
        ? "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(d)))[..8] : "");

    /// <summary>True when this is the primary instance; otherwise hands the arguments over and returns false.</summary>
    public static bool Claim(string[] args)
    {
        // Local means the login session on Windows; elsewhere it would be the process session,
        // which differs between a terminal and a browser, so the per-user name goes global there.
        mutex = new Mutex(true, (OperatingSystem.IsWindows() ? @"Local\" : @"Global\") + Name, out var created);
        if (created) return true;
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            pipe.Connect(2000);
            using var w = new StreamWriter(pipe);
            // One empty line still reaches the running app, which raises its window.
            if (args.Length == 0) w.WriteLine();
            foreach (var a in args) w.WriteLine(a);
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException) { }
        return false;
    }

    /// <summary>Each line another launch sends reaches the callback on the UI thread.</summary>
    public static void Listen(Action<string> onArgument) => _ = Task.Run(async () =>
    {
        while (true)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = new NamedPipeServerStream(Name, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
            }
            catch (IOException) { await Task.Delay(1000); continue; }
            _ = Task.Run(async () =>
            {
                using (pipe)
                using (var r = new StreamReader(pipe))
                {
                    try
                    {
                        while (await r.ReadLineAsync() is { } line)
                            Dispatcher.UIThread.Post(() => onArgument(line));
                    }
                    catch (IOException) { }
                }
            });
        }
    });

    /// <summary>
    /// Makes evlevel:// links open this app: the registry on Windows, a desktop entry for
    /// x-scheme-handler/evlevel on Linux. Idempotent; errors are swallowed.
    /// </summary>
    public static void RegisterUrlScheme()
    {
        if (Environment.ProcessPath is not { } exe) return;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\evlevel");
                key.SetValue("", "URL:Evlevel Protocol");
                key.SetValue("URL Protocol", "");
                using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
                using var command = key.CreateSubKey(@"shell\open\command");
                command.SetValue("", $"\"{exe}\" \"%1\"");
            }
            else if (OperatingSystem.IsLinux())
            {
                var entry = $"[Desktop Entry]\nType=Application\nName=Evlevel\nExec=\"{exe}\" %u\nNoDisplay=true\nMimeType=x-scheme-handler/evlevel;\n";
                var path = DesktopEntry();
                if (File.Exists(path) && File.ReadAllText(path) == entry) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, entry);
                System.Diagnostics.Process.Start("xdg-mime", ["default", Path.GetFileName(path), "x-scheme-handler/evlevel"])?.Dispose();
            }
        }
        catch { /* without the scheme, links just don't open the app */ }
    }

    public static void UnregisterUrlScheme()
    {
        try
        {
            if (OperatingSystem.IsWindows()) Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\evlevel", false);
            else if (OperatingSystem.IsLinux()) File.Delete(DesktopEntry());
        }
        catch { }
    }

    private static string DesktopEntry() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "applications", "evlevel-url.desktop");
}
