namespace Evlevel.Core;

using System.Text.RegularExpressions;

public static partial class InviteEmails
{
    [GeneratedRegex(@"^[^\s@,;<>]+@[^\s@,;<>]+\.[^\s@,;<>]{2,}$")]
    private static partial Regex Email();
    /// <summary>
    /// Text before "&lt;...&gt;" is dropped up to the previous comma, semicolon or newline, and
    /// only the bracketed address is kept.
    /// </summary>
    [GeneratedRegex(@"[^,;\n<>]*<([^<>]+)>")]
    private static partial Regex Named();

    public static (List<string> Valid, List<string> Invalid) Parse(string text)
    {
        // Display-name style ( Jane <jane@x> ) gives up its address, so a pasted
        // contact list reads as emails rather than rejecting the whole thing.
        var all = Named().Replace(text, " $1 ")
            .Split([' ', ',', ';', '\n', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim().ToLowerInvariant()).Where(p => p.Length > 0);
        var valid = new List<string>();
        var invalid = new List<string>();
        foreach (var p in all) { var target = Email().IsMatch(p) ? valid : invalid; if (!target.Contains(p)) target.Add(p); }
        return (valid, invalid);
    }
}
