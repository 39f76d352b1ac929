/*
 * Keeps string settings in an in-memory dictionary that is loaded once from a JSON file, and
 * rewrites the whole file on each change that takes effect. Get and Set share one lock, so a read
 * never sees a half-applied Set and file writes never overlap.
 */
using System.Text.Json;
using Evlevel.App.Platform;

namespace Evlevel.App.ViewModels;

/// <summary>
/// Plain key/value settings, persisted as <c>settings.json</c> under
/// <c>%LOCALAPPDATA%\Evlevel\</c> (or the debug data folder when one is set).
/// </summary>
public sealed class Settings
{
    private readonly string path;
    private readonly Dictionary<string, string> values;
    private readonly object gate = new();

    public Settings()
    {
        var dir = DebugHooks.Dir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evlevel");
        Directory.CreateDirectory(dir);
        path = Path.Combine(dir, "settings.json");
        // A missing, unreadable or malformed file, or a file holding JSON null, starts with empty
        // settings instead of failing construction.
        try
        {
            values = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(path)) ?? new();
        }
        catch
        {
            values = new();
        }
    }

    public string? Get(string key) { lock (gate) return values.GetValueOrDefault(key); }

    public void Set(string key, string? value)
    {
        lock (gate)
        {
            // A null value deletes the key; removing an absent key or storing an unchanged value
            // returns without touching the file.
            if (value == null)
            {
                if (!values.Remove(key)) return;
            }
            else
            {
                if (values.TryGetValue(key, out var cur) && cur == value) return;
                values[key] = value;
            }
            // Write failures are swallowed, so the in-memory value stays changed even when it was
            // not saved to disk.
            try { File.WriteAllText(path, JsonSerializer.Serialize(values)); }
            catch { /* Non-critical */ }
        }
    }
}
