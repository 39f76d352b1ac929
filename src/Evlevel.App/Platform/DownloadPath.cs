namespace Evlevel.App.Platform;

/// <summary>Where a download lands without overwriting anything: "a.pdf", then "a (1).pdf", "a (2).pdf", ….</summary>
public static class DownloadPath
{
    public static string Unique(string folder, string name, Func<string, bool> exists)
    {
        // Only the file name counts, so a name from the server cannot point outside the folder.
        name = Path.GetFileName(name);
        if (name.Length == 0) name = "download";
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var path = Path.Combine(folder, name);
        for (var n = 1; exists(path); n++) path = Path.Combine(folder, $"{stem} ({n}){ext}");
        return path;
    }
}
