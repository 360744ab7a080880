using System;
using System.Text.RegularExpressions;
using TradeVideoCutter.Core.Models;

namespace TradeVideoCutter.Core.Services;

public sealed class ClipCutter
{
    /// <summary>Exact raw overlap footage for one trade: [entry - pre, exit + post], no alignment/padding.</summary>
    public static (TimeSpan RelStart, TimeSpan RelEnd) ToVideoRelativeRaw(CutSegment seg, TimeSpan recordingStart)
    {
        // T = trade entry time, P = seg.PreSeconds, O = seg.PostSeconds.
        TimeSpan T = seg.EntryTime;
        TimeSpan exit = seg.ExitTime;
        // The exit is assumed to fall within one day of entry, so one day is added at most;
        // 23:59:50 to 00:00:10 becomes a 20-second trade.
        if (exit < T) exit = exit.Add(TimeSpan.FromDays(1)); // exit before entry = midnight rollover

        // Footage position: (T - recordingStart) - P  and  (exit - recordingStart) + O
        TimeSpan clipStart = T       - recordingStart - TimeSpan.FromSeconds(seg.PreSeconds);
        TimeSpan clipEnd   = exit    - recordingStart + TimeSpan.FromSeconds(seg.PostSeconds);

        // No clamping applied; clipStart may be negative.
        return (clipStart, clipEnd);
    }

    /// <summary>
    /// Clamped version: start is never negative and end never precedes start.
    /// </summary>
    public static (TimeSpan start, TimeSpan end) ToVideoRelative(CutSegment seg, TimeSpan recordingStart)
    {
        (TimeSpan clipStart, TimeSpan clipEnd) = ToVideoRelativeRaw(seg, recordingStart);
        // A trade that begins before the pre-roll window starts is cut from the first frame of the
        // footage.
        if (clipStart < TimeSpan.Zero) clipStart = TimeSpan.Zero;
        // An end that falls before the start can only come from an inverted window, so it is
        // forced to a 1-second clip.
        if (clipEnd < clipStart) clipEnd = clipStart + TimeSpan.FromSeconds(1);
        return (clipStart, clipEnd);
    }

    public static string BuildFfmpegArgs(
        string inputVideo,
        string outputVideo,
        TimeSpan start,
        TimeSpan end,
        bool preferStreamCopy)
    {
        // A zero or negative span falls back to 100 ms, so -t always gets a positive duration.
        TimeSpan duration = end - start;
        if (duration <= TimeSpan.Zero)
            duration = TimeSpan.FromMilliseconds(100);

        string startStr = FormatTime(start);
        string durationStr = FormatTime(duration);

        string metaArgs = "-map_metadata 0 -map_chapters 0";

        string input = EscapeArg(inputVideo);
        string output = EscapeArg(outputVideo);

        // Putting -ss before -i makes FFmpeg seek on the input. With -c copy, the cut can only
        // start on a keyframe, so the clip may begin a little early. Re-encoding cuts at the exact
        // time.
        if (preferStreamCopy)
        {
            return $"-y -ss {startStr} -i \"{input}\" -t {durationStr} {metaArgs} -c copy \"{output}\"";
        }

        return $"-y -ss {startStr} -i \"{input}\" -t {durationStr} {metaArgs} -c:v libx264 -preset veryfast -crf 18 -c:a aac -b:a 192k \"{output}\"";
    }

    public static string FormatTime(TimeSpan t)
    {
        // Hours use TotalHours, so spans over a day are not wrapped. 26h 2m 3.045s is written as
        // "26:02:03.045".
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds:000}";
    }

    /// <summary>
    /// This doubles any backslashes that come before a quote and then escapes the quote. It also
    /// doubles trailing backslashes so they do not escape the closing quote added by the caller.
    /// For example, a\"b becomes a\\\"b, and C:\dir\ becomes C:\dir\\. A null value is treated as
    /// empty.
    /// </summary>
    private static string EscapeArg(string value)
    {
        string escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
        return Regex.Replace(escaped, @"(\\+)$", "$1$1");
    }
}
