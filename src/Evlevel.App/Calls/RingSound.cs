using System.Runtime.InteropServices;
using Avalonia.Platform;
using Evlevel.App.Platform;

namespace Evlevel.App.Calls;

/// <summary>The ringtone of an incoming call, looped until stopped. Windows only; silent elsewhere.</summary>
public static class RingSound
{
    private const uint SND_ASYNC = 0x0001, SND_NODEFAULT = 0x0002, SND_MEMORY = 0x0004, SND_LOOP = 0x0008;

    /// <summary>The sound, pinned: PlaySound keeps reading it while it loops.</summary>
    private static GCHandle sound;

    public static void Start()
    {
        DebugHooks.Log("ring start");
        // winmm.dll and PlaySound exist only on Windows, so other systems get no ring.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // The sound is loaded and pinned once and never freed. The same buffer serves every
            // later ring.
            if (!sound.IsAllocated)
            {
                using var s = AssetLoader.Open(new Uri("avares://Evlevel/Assets/ring.wav"));
                using var bytes = new MemoryStream();
                s.CopyTo(bytes);
                sound = GCHandle.Alloc(bytes.ToArray(), GCHandleType.Pinned);
            }
            // SND_MEMORY makes the first argument the WAV bytes. SND_ASYNC returns at once,
            // SND_LOOP repeats until stopped, and SND_NODEFAULT plays nothing rather than the
            // system sound if it fails.
            PlaySound(sound.AddrOfPinnedObject(), IntPtr.Zero, SND_MEMORY | SND_ASYNC | SND_LOOP | SND_NODEFAULT);
        }
        catch { /* no sound is no reason to miss the call */ }
    }

    public static void Stop()
    {
        DebugHooks.Log("ring stop");
        if (!OperatingSystem.IsWindows()) return;
        // A null sound stops whatever this process is playing.
        try { PlaySound(IntPtr.Zero, IntPtr.Zero, 0); }
        catch { }
    }

    [DllImport("winmm.dll")]
    private static extern bool PlaySound(IntPtr sound, IntPtr module, uint flags);
}
