/*
 * Finds when a video recording started, and how long it runs, by running ffprobe as a child
 * process and reading its output. For the start time, the tags of the container and of each stream
 * are flattened into scoped pairs such as "format.creation_time". Preferred keys are tried in
 * priority order before any key containing a time-related hint, and the first value that parses as
 * a time of day wins. Duration is read as a bare seconds value. Any failure returns false instead
 * of throwing: a missing or empty binary, a missing video, a timeout after 10 seconds, a non-zero
 * exit, unparsable output or an exception.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TradeVideoCutter.Core.Services;

public static class VideoMetadataUtil
{
    /// <summary>
    /// List order is priority, because the outer loop of TryExtractRecordingStartTimeFromTags walks
    /// these keys first to last. A "recordingstarttime" tag therefore beats "creationtime" wherever
    /// ffprobe lists it. Entries are compared with NormalizeTagKey output, so they must stay
    /// lower-case letters and digits.
    /// </summary>
    private static readonly string[] PreferredStartTimeKeys =
    {
        "recordingstarttime",
        "recordingstart",
        "starttime",
        "start",
        "creationtime",
        "creationdate",
        "encodeddate"
    };

    /// <summary>
    /// Substrings checked against the normalized key in the fallback pass, e.g. "creationdate"
    /// qualifies through "date".
    /// </summary>
    private static readonly string[] TimeRelatedKeyHints =
    {
        "time",
        "date",
        "record",
        "capture",
        "start",
        "create",
        "encode"
    };

    /// <summary>
    /// Shared by both exact parses in TryParseMetadataTime. The 'K' patterns and "O"/"o" accept a
    /// zone suffix, and only the time of day of a match is kept.
    /// </summary>
    private static readonly string[] DateTimeFormats =
    {
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd HH:mm:ss.fff",
        "yyyy-MM-dd HH-mm-ss",
        "yyyy-MM-dd HH-mm-ss.fff",
        "yyyy/MM/dd HH:mm:ss",
        "yyyy/MM/dd HH:mm:ss.fff",
        "yyyyMMdd HHmmss",
        "yyyyMMdd'T'HHmmss",
        "yyyy-MM-dd'T'HH:mm:ss",
        "yyyy-MM-dd'T'HH:mm:ssK",
        "yyyy-MM-dd'T'HH:mm:ss.fffK",
        "O",
        "o",
        "s"
    };

    /// <summary>
    /// Matches a one- or two-digit hour, then minutes and seconds, joined by '-' or '_' and not
    /// touching other digits, so "16-18-00" and "9_05_30" match. The hour group allows up to 29, so
    /// callers reject hours above 23.
    /// </summary>
    private static readonly Regex DashedTimeRegex = new(
        @"(?<!\d)(?<h>[0-2]?\d)[-_](?<m>[0-5]\d)[-_](?<s>[0-5]\d)(?!\d)",
        RegexOptions.Compiled);

    /// <summary>
    /// Needs exactly six digits standing alone, so "161800" matches but a longer run such as a date
    /// stamp, or the fraction digits after a seconds point ("14:31:05.000000Z"), does not.
    /// </summary>
    private static readonly Regex CompactTimeRegex = new(
        @"(?<![\d.])(?<h>[0-2]\d)(?<m>[0-5]\d)(?<s>[0-5]\d)(?!\d)",
        RegexOptions.Compiled);

    /// <summary>
    /// The gate checks come first, so ffprobe is never started for a missing or zero-length binary
    /// or an absent video. matchedTag receives the scoped key that produced the time, e.g.
    /// "format.creation_time".
    /// </summary>
    public static bool TryExtractRecordingStartTimeFromMetadata(
        string ffprobePath,
        string videoPath,
        out TimeSpan recordingStart,
        out string? matchedTag)
    {
        recordingStart = default;
        matchedTag = null;

        if (!HasUsableBinary(ffprobePath) ||
            string.IsNullOrWhiteSpace(videoPath) ||
            !File.Exists(videoPath))
        {
            return false;
        }

        if (!TryReadMetadataTags(ffprobePath, videoPath, out var metadataTags))
        {
            return false;
        }

        return TryExtractRecordingStartTimeFromTags(metadataTags, out recordingStart, out matchedTag);
    }

    /// <summary>
    /// Asks ffprobe for format=duration with wrappers and keys suppressed, so stdout is a bare
    /// number. For example, "125.400000" is parsed with the invariant culture to 2 minutes 5.4
    /// seconds.
    /// </summary>
    public static bool TryExtractDurationFromMetadata(
        string ffprobePath,
        string videoPath,
        out TimeSpan duration)
    {
        duration = default;

        if (!HasUsableBinary(ffprobePath) ||
            string.IsNullOrWhiteSpace(videoPath) ||
            !File.Exists(videoPath))
        {
            return false;
        }

        var psi = new ProcessStartInfo
        {
            FileName = ffprobePath,
            ArgumentList = { "-v", "error", "-show_entries", "format=duration", "-of", "default=noprint_wrappers=1:nokey=1", videoPath },
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        try
        {
            using var process = Process.Start(psi);
            if (process == null)
            {
                return false;
            }

            // Both pipes are drained in the background while the wait runs, so a full stderr buffer
            // cannot block ffprobe and a stalled ffprobe still meets the 10 second timeout.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(10000))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return false;
            }

            // The process has exited by this point, so the stdout read has reached end of stream
            // and Result returns the whole output.
            var output = outputTask.Result;
            if (process.ExitCode != 0)
            {
                return false;
            }

            if (!double.TryParse(output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            {
                return false;
            }

            // The Float style lets "NaN" and "Infinity" parse, and these are rejected here along
            // with negatives. A value too large for TimeSpan throws, and the catch below turns
            // that into false.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
            {
                return false;
            }

            duration = TimeSpan.FromSeconds(seconds);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Public so that tags can be supplied without running ffprobe. In the first pass, every tag is
    /// scanned for each preferred key in turn. A matching tag whose value fails to parse does not
    /// stop the search; it moves on to the next tag or key. Empty input returns false.
    /// </summary>
    public static bool TryExtractRecordingStartTimeFromTags(
        IEnumerable<KeyValuePair<string, string>> metadataTags,
        out TimeSpan recordingStart,
        out string? matchedTag)
    {
        recordingStart = default;
        matchedTag = null;

        // Blank keys and values are dropped and the rest trimmed before either pass, so
        // whitespace-only tags never reach the parser.
        var normalizedTags = metadataTags
            .Where(t => !string.IsNullOrWhiteSpace(t.Key) && !string.IsNullOrWhiteSpace(t.Value))
            .Select(t => new KeyValuePair<string, string>(t.Key.Trim(), t.Value.Trim()))
            .ToList();

        foreach (var preferredKey in PreferredStartTimeKeys)
        {
            foreach (var tag in normalizedTags)
            {
                if (!string.Equals(NormalizeTagKey(tag.Key), preferredKey, StringComparison.Ordinal))
                {
                    continue;
                }

                if (TryParseMetadataTime(tag.Value, out recordingStart))
                {
                    matchedTag = tag.Key;
                    return true;
                }
            }
        }

        // The fallback pass takes the first hint-bearing key whose value parses, in input order.
        // For ffprobe output, that order puts format tags before stream tags.
        foreach (var tag in normalizedTags)
        {
            if (!IsTimeRelatedKey(tag.Key))
            {
                continue;
            }

            if (TryParseMetadataTime(tag.Value, out recordingStart))
            {
                matchedTag = tag.Key;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs ffprobe with JSON output for the container and every stream, then collects each node's
    /// tags. It returns false when no tag at all was found, so the caller skips parsing.
    /// </summary>
    private static bool TryReadMetadataTags(
        string ffprobePath,
        string videoPath,
        out List<KeyValuePair<string, string>> tags)
    {
        tags = new List<KeyValuePair<string, string>>();

        var psi = new ProcessStartInfo
        {
            FileName = ffprobePath,
            ArgumentList = { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", videoPath },
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        try
        {
            using var process = Process.Start(psi);
            if (process == null)
            {
                return false;
            }

            var outputTask = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(10000))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return false;
            }

            var output = outputTask.Result;
            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
            {
                return false;
            }

            // Malformed JSON makes Parse throw, and the catch below turns that into false.
            using var doc = JsonDocument.Parse(output);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (doc.RootElement.TryGetProperty("format", out var formatNode))
            {
                ReadTagsFromNode(formatNode, "format", tags);
            }

            if (doc.RootElement.TryGetProperty("streams", out var streamsNode) &&
                streamsNode.ValueKind == JsonValueKind.Array)
            {
                // The index follows array position, giving "stream[0]", "stream[1]" and so on. A
                // stream without tags still advances it.
                var streamIndex = 0;
                foreach (var streamNode in streamsNode.EnumerateArray())
                {
                    ReadTagsFromNode(streamNode, $"stream[{streamIndex}]", tags);
                    streamIndex++;
                }
            }

            return tags.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A missing or non-object "tags" property leaves the list unchanged. Non-string values are
    /// stored as their JSON text, and blank values are skipped.
    /// </summary>
    private static void ReadTagsFromNode(
        JsonElement node,
        string scope,
        List<KeyValuePair<string, string>> tags)
    {
        if (!node.TryGetProperty("tags", out var tagsNode) ||
            tagsNode.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var property in tagsNode.EnumerateObject())
        {
            var value = property.Value.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            tags.Add(new KeyValuePair<string, string>($"{scope}.{property.Name}", value));
        }
    }

    /// <summary>
    /// Goes from most specific to most general pattern and returns only the time of day of the
    /// first match, dropping any date. The order is: dashed time, then six-digit compact time, then
    /// exact formats with and without offset, then a general parse of text containing ':', then
    /// TimeParsing.TryParseTimeToken.
    /// </summary>
    private static bool TryParseMetadataTime(string value, out TimeSpan time)
    {
        value = value.Trim();

        // ffmpeg metadata can be "16-18-00.?????" for wall-clock stream start.
        var dashedMatch = DashedTimeRegex.Match(value);
        // The pattern already bounds minutes and seconds to 0-59, and NumberStyles.None accepts
        // digits only. The hour check rejects values like "25-10-00".
        if (dashedMatch.Success &&
            int.TryParse(dashedMatch.Groups["h"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var dashedH) &&
            int.TryParse(dashedMatch.Groups["m"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var dashedM) &&
            int.TryParse(dashedMatch.Groups["s"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var dashedS) &&
            dashedH <= 23)
        {
            time = new TimeSpan(dashedH, dashedM, dashedS);
            return true;
        }

        var compactMatch = CompactTimeRegex.Match(value);
        if (compactMatch.Success &&
            int.TryParse(compactMatch.Groups["h"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var compactH) &&
            int.TryParse(compactMatch.Groups["m"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var compactM) &&
            int.TryParse(compactMatch.Groups["s"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var compactS) &&
            compactH <= 23)
        {
            time = new TimeSpan(compactH, compactM, compactS);
            return true;
        }

        // Try explicit known date-time formats.
        if (DateTimeOffset.TryParseExact(
                value,
                DateTimeFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var exactOffset))
        {
            // A value without a zone is taken as local, so its time is kept as written. A value
            // with an offset or 'Z' is shifted to the machine's local zone before the time is
            // taken.
            time = exactOffset.LocalDateTime.TimeOfDay;
            return true;
        }

        if (DateTime.TryParseExact(
                value,
                DateTimeFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var exact))
        {
            time = exact.TimeOfDay;
            return true;
        }

        // Fall back to generic parser but only accept values that include a time component.
        if (value.Contains(':', StringComparison.Ordinal) &&
            DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite |
                DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite |
                DateTimeStyles.AssumeLocal,
                out var parsedOffset))
        {
            // AssumeLocal keeps the written time for values without a zone. Values that carry a
            // zone are converted to local time.
            time = parsedOffset.LocalDateTime.TimeOfDay;
            return true;
        }

        // A time of day alone, or in longer text, is read last: on a value carrying a date it
        // would take minutes and seconds for the hour ("...T10:15:30Z" as 15:30).
        if (TimeParsing.TryParseTimeToken(value, out time))
        {
            return true;
        }

        time = default;
        return false;
    }

    /// <summary>
    /// Only checks that the path names an existing, non-empty file; it never runs it. An I/O
    /// exception while reading the length counts as unusable.
    /// </summary>
    private static bool HasUsableBinary(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            return new FileInfo(path).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Scoped ffprobe keys keep only their last segment, lower-cased, letters and digits only:
    /// "format.creation_time" becomes "creationtime".
    /// </summary>
    private static string NormalizeTagKey(string key)
    {
        string lastSegment = (key ?? string.Empty).Trim();
        // For a key without '.', LastIndexOf returns -1, so Substring(0) keeps the whole key.
        lastSegment = lastSegment.Substring(lastSegment.LastIndexOf('.') + 1);
        return new string(lastSegment.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// A key that is empty after normalizing, such as one ending in '.', never counts as
    /// time-related.
    /// </summary>
    private static bool IsTimeRelatedKey(string key)
    {
        var normalized = NormalizeTagKey(key);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        foreach (var hint in TimeRelatedKeyHints)
        {
            if (normalized.Contains(hint, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
