/*
 * Reads a session date and a recording start time of day from a video file name, and formats a
 * date as a folder name. Time extraction removes the date run first. It then tries, in order, the
 * last dashed HH-mm-ss, then the first standalone six-digit HHmmss, then an HH-mm pair. Both
 * extractors return null rather than throw when nothing valid is found.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace TradeVideoCutter.Core.Services;

/// <summary>
/// Extracts session info from video file names.
/// </summary>
public static class VideoNameUtil
{
    private static readonly Regex DateRegex = new(
        @"(?<y>20\d{2})[-_\.](?<m>\d{2})[-_\.](?<d>\d{2})",
        RegexOptions.Compiled);

    private static readonly Regex CompactTimeRegex = new(
        @"(?<!\d)(?<h>[0-2]\d)(?<m>[0-5]\d)(?<s>[0-5]\d)(?!\d)",
        RegexOptions.Compiled);

    /// <summary>
    /// Separators may be '-', '_' or '.', and may be mixed. An impossible date such as 2024-02-30
    /// makes the DateTime constructor throw, which returns null.
    /// </summary>
    public static DateTime? TryExtractSessionDateFromFileName(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var m = DateRegex.Match(name);
        if (!m.Success) return null;

        if (int.TryParse(m.Groups["y"].Value, out var y) &&
            int.TryParse(m.Groups["m"].Value, out var mo) &&
            int.TryParse(m.Groups["d"].Value, out var d))
        {
            try { return new DateTime(y, mo, d); }
            catch { return null; }
        }

        return null;
    }

    public static TimeSpan? TryExtractRecordingStartTimeFromFileName(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);

        // Remove date portion so it isn't matched as a time
        var dateMatch = DateRegex.Match(name);
        if (dateMatch.Success)
        {
            // Without this, the HH-mm step could read "03-05" from "2024-03-05" as 03:05.
            name = name.Remove(dateMatch.Index, dateMatch.Length).Trim();
        }

        // Support trailing timestamps like HH-mm-ss, HH_mm_ss, or HHmmss.
        var dashedRegex = new Regex(@"(?<!\d)(?<h>[0-2]?\d)[-_](?<m>[0-5]\d)[-_](?<s>[0-5]\d)(?!\d)", RegexOptions.Compiled);
        var dashedMatches = dashedRegex.Matches(name);
        if (dashedMatches.Count > 0)
        {
            // The last dashed match is used, so "rec_09-00-00_14-31-05" yields 14:31:05.
            var tailMatch = dashedMatches[dashedMatches.Count - 1];
            var h = int.Parse(tailMatch.Groups["h"].Value);
            var min = int.Parse(tailMatch.Groups["m"].Value);
            var s = int.Parse(tailMatch.Groups["s"].Value);
            // The regex lets the hour reach 29, so this check is what rejects values like
            // 25:10:00.
            if (h <= 23 && min <= 59 && s <= 59)
            {
                return new TimeSpan(h, min, s);
            }
        }

        // An unseparated date such as "20240305" survives the removal above, but cannot match here
        // because no six-digit window in it stands alone.
        var tMatch = CompactTimeRegex.Match(name);
        if (tMatch.Success)
        {
            var h = int.Parse(tMatch.Groups["h"].Value);
            var min = int.Parse(tMatch.Groups["m"].Value);
            var s = int.Parse(tMatch.Groups["s"].Value);
            if (h <= 23 && min <= 59 && s <= 59) return new TimeSpan(h, min, s);
        }

        // Try HH-mm without seconds
        var hhmmRegex = new Regex(@"(?<!\d)(?<h>[0-2]?\d)[-_](?<m>[0-5]\d)(?!\d)", RegexOptions.Compiled);
        var hhmmMatch = hhmmRegex.Match(name);
        if (hhmmMatch.Success)
        {
            var h = int.Parse(hhmmMatch.Groups["h"].Value);
            var min = int.Parse(hhmmMatch.Groups["m"].Value);
            if (h <= 23 && min <= 59) return new TimeSpan(h, min, 0);
        }

        return null;
    }

    /// <summary>
    /// Builds a "MM-dd-yyyy dddd" folder name for a given date (e.g. "02-24-2026 Tuesday").
    /// </summary>
    public static string BuildSessionFolderName(DateTime date)
    {
        // No format provider is passed, so the month and day names follow the current culture.
        return $"{date:MM-dd-yyyy} {date:dddd}";
    }
}
