/*
 * Turns DateTimeOffset values into local-time labels and byte counts into short size strings for
 * display. Every date method goes through Local, so calendar comparisons and formats follow the
 * machine's time zone, and all formatting uses the current culture. Day and DueLabel compare the
 * local calendar date with DateTime.Today to pick named days, while Relative measures the distance
 * from the current instant instead.
 */
using System.Globalization;

namespace Evlevel.App.ViewModels;

/// <summary>Human-readable dates and sizes.</summary>
public static class Format
{
    /// <summary>
    /// Converts to local time and then drops the offset, so the result is a plain local DateTime
    /// that can be compared with DateTime.Today.
    /// </summary>
    private static DateTime Local(DateTimeOffset d) => d.ToLocalTime().DateTime;

    public static string Time(DateTimeOffset d) => Local(d).ToString("t", CultureInfo.CurrentCulture);

    /// <summary>"Today", "Yesterday", … or a long date.</summary>
    public static string Day(DateTimeOffset d)
    {
        var day = Local(d).Date;
        var today = DateTime.Today;
        if (day == today) return "Today";
        if (day == today.AddDays(-1)) return "Yesterday";
        if (day == today.AddDays(1)) return "Tomorrow";
        return day.ToString("dddd, d MMMM", CultureInfo.CurrentCulture);
    }

    /// <summary>Short label for a task's due date.</summary>
    public static string DueLabel(DateTimeOffset d)
    {
        var day = Local(d).Date;
        var today = DateTime.Today;
        if (day == today) return "Today";
        if (day == today.AddDays(1)) return "Tomorrow";
        if (day == today.AddDays(-1)) return "Yesterday";
        // The year is shown only for dates outside the current year, e.g. "4 Mar" this year, with
        // the year appended otherwise.
        return day.ToString(day.Year == today.Year ? "d MMM" : "d MMM yyyy", CultureInfo.CurrentCulture);
    }

    public static string Full(DateTimeOffset d) =>
        Local(d).ToString("dddd, d MMMM yyyy 'at' t", CultureInfo.CurrentCulture);
    public static string DateTimeShort(DateTimeOffset d) => Local(d).ToString("d MMM yyyy", CultureInfo.CurrentCulture) + ", " + Time(d);

    public static string Relative(DateTimeOffset d)
    {
        // A positive span is in the future and a negative one in the past; Duration gives the
        // magnitude that the thresholds below test.
        var span = d - DateTimeOffset.Now;
        var past = span < TimeSpan.Zero;
        var abs = span.Duration();
        var standalone = false;
        string label;
        // Counts are rounded, so 59.6 minutes reads "60 minutes" and 1.4 days reads "yesterday" or
        // "tomorrow"; standalone labels get no "ago" or "in" wrapping.
        if (abs.TotalSeconds < 45) { label = past ? "just now" : "in a moment"; standalone = true; }
        else if (abs.TotalMinutes < 60) { label = Unit((int)Math.Round(abs.TotalMinutes), "minute"); }
        else if (abs.TotalHours < 24) { label = Unit((int)Math.Round(abs.TotalHours), "hour"); }
        else if (abs.TotalDays < 7) { label = Math.Round(abs.TotalDays) == 1 ? (past ? "yesterday" : "tomorrow") : Unit((int)Math.Round(abs.TotalDays), "day"); standalone = label is "yesterday" or "tomorrow"; }
        else return Local(d).ToString("d MMM", CultureInfo.CurrentCulture);
        if (standalone || abs.TotalDays >= 7) return label;
        return past ? label + " ago" : "in " + label;
    }

    /// <summary>
    /// Adds "s" unless n is 1, e.g. 3 gives "3 hours" and 1 gives "1 hour".
    /// </summary>
    private static string Unit(int n, string unit) => $"{n} {unit}{(n == 1 ? "" : "s")}";

    public static string Bytes(long? n)
    {
        if (n is not { } b) return "";
        string[] units = ["bytes", "KB", "MB", "GB"];
        double v = b;
        var i = 0;
        // Scales by 1000 (decimal units) and stops at GB, so 1,500,000 becomes 1.5 MB and terabyte
        // sizes stay in GB, e.g. "2500 GB".
        while (v >= 1000 && i < units.Length - 1) { v /= 1000; i++; }
        // Unscaled counts print as the raw integer, and scaled ones keep at most one decimal, so
        // 1000 reads "1 KB".
        return i == 0 ? $"{b} bytes" : $"{v:0.#} {units[i]}";
    }
}
