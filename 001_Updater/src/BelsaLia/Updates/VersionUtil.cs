using System.Text.RegularExpressions;

namespace BelsaLia.Updates;

public static class VersionUtil
{
    private static readonly Regex LeadingVersionRegex = new(@"^\d+(\.\d+){0,3}", RegexOptions.Compiled);

    /// <summary>
    /// "1.2.3+abc" and "1.2.3-beta" become "1.2.3.0": build and pre-release parts are dropped and the
    /// leading dotted numbers are padded to four parts. Null when no number leads the text.
    /// </summary>
    public static string? NormalizeVersionText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var core = text!.Trim();
        var suffix = core.IndexOfAny(new[] { '+', '-' });
        if (suffix >= 0)
        {
            core = core.Substring(0, suffix);
        }

        var match = LeadingVersionRegex.Match(core);
        if (!match.Success)
        {
            return null;
        }

        var parts = match.Value.Split('.').ToList();
        while (parts.Count < 4)
        {
            parts.Add("0");
        }

        return Version.TryParse(string.Join(".", parts), out var version) ? version.ToString(4) : null;
    }

    /// <summary>
    /// An unreadable remote version is never higher; an unreadable local version counts as 0.0.0.0.
    /// </summary>
    public static bool IsRemoteVersionHigher(string remoteVersion, string localVersion)
    {
        var remote = NormalizeVersionText(remoteVersion);
        if (remote == null)
        {
            return false;
        }

        var local = NormalizeVersionText(localVersion) ?? "0.0.0.0";
        return Version.Parse(remote) > Version.Parse(local);
    }
}
