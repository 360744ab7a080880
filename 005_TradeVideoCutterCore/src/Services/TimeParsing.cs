/*
 * Reads loose time and date text from trade data. Time parsing first tries exact 24-hour and AM/PM
 * formats, then falls back to finding the first time-like token anywhere in the string.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TradeVideoCutter.Core.Services;

public static class TimeParsing
{
    private static readonly string[] TimeFormats =
    {
        "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss",
        "h:mm tt", "hh:mm tt", "h:mm:ss tt", "hh:mm:ss tt",
        "H:mm:ss.fff", "HH:mm:ss.fff", "H:mm:ss.FFFFFFF", "HH:mm:ss.FFFFFFF"
    };

    private static readonly Regex TimeTokenRegex =
        new(@"\b(?<h>[01]?\d|2[0-3]):(?<m>[0-5]\d)(:(?<s>[0-5]\d))?(\s*(?<ap>AM|PM))?\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool TryParseTimeToken(string input, out TimeSpan time)
    {
        input = input.Trim();

        // Only the time of day is kept, so the date part of the parsed value does not matter.
        if (DateTime.TryParseExact(input, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var dt))
        {
            time = dt.TimeOfDay;
            return true;
        }

        // The regex is not anchored, so "Filled 9:31 pm" still yields 21:31, and any fraction
        // after the seconds is dropped.
        var match = TimeTokenRegex.Match(input);
        if (match.Success)
        {
            // The hour group allows 0 to 23 only, so "25:10" is no time of day.
            int h = int.Parse(match.Groups["h"].Value, CultureInfo.InvariantCulture);
            int m = int.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture);
            int s = match.Groups["s"].Success ? int.Parse(match.Groups["s"].Value, CultureInfo.InvariantCulture) : 0;
            string ap = match.Groups["ap"].Success ? match.Groups["ap"].Value.ToUpperInvariant() : "";

            // Example: 1 PM becomes 13, 12 PM stays 12, and 12 AM becomes 0.
            if (ap == "PM" && h < 12) h += 12;
            if (ap == "AM" && h == 12) h = 0;

            time = new TimeSpan(h, m, s);
            return true;
        }

        time = default;
        return false;
    }

    public static bool TryParseDateToken(string input, out DateTime date)
    {
        input = input.Trim();

        string[] dateFormats =
        {
            "yyyy-MM-dd", "MM-dd-yyyy", "M/d/yyyy", "MM/d/yyyy",
            "M/d/yy", "MM/dd/yyyy", "yyyyMMdd"
        };

        // Exact formats are tried first; the general invariant-culture parse then accepts other
        // layouts and reads slash dates month first.
        if (DateTime.TryParseExact(input, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            return true;

        return DateTime.TryParse(input, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out date);
    }
}
