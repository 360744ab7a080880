using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using TradeMetricsApp.Models;
using TradeVideoCutter.Core.Services;

namespace TradeMetricsApp.Services;

/// <summary>
/// Ranks the videos that may show a trade, best first. A video is dated by its session folder
/// ("MM-dd-yyyy dddd", as the cutter writes) or a yyyy-MM-dd date in its name or folders; a video
/// of another day is never a match. The same day, the trade's symbol in the name, the result folder
/// that fits the trade, and a recording that started shortly before the trade raise the score.
/// </summary>
public sealed class VideoMatchingService
{
    private static readonly Regex SessionFolderDateRegex = new(@"^(?<date>\d{2}-\d{2}-\d{4})\b", RegexOptions.Compiled);

    public IReadOnlyList<VideoMatch> FindMatches(TradeRecord trade, IReadOnlyList<string> videoPaths, int maxResults)
    {
        var tradeDay = trade.TradeDate.Date;
        var symbolRegex = string.IsNullOrWhiteSpace(trade.Symbol)
            ? null
            : new Regex(@"(?<![A-Za-z0-9])" + Regex.Escape(trade.Symbol) + @"(?![A-Za-z0-9])", RegexOptions.IgnoreCase);

        var matches = new List<VideoMatch>();
        foreach (var path in videoPaths)
        {
            var fileName = Path.GetFileName(path);
            double score = 0;
            var videoDay = TryGetVideoDate(path);
            if (videoDay.HasValue)
            {
                if (videoDay.Value != tradeDay)
                {
                    continue;
                }

                score += 100;
            }

            if (symbolRegex != null && symbolRegex.IsMatch(fileName))
            {
                score += 50;
            }

            var winner = path.IndexOf("Winning Trades", StringComparison.OrdinalIgnoreCase) >= 0 || fileName.IndexOf("Winner", StringComparison.OrdinalIgnoreCase) >= 0;
            var failed = path.IndexOf("Failed Attempt", StringComparison.OrdinalIgnoreCase) >= 0;
            if ((winner && trade.NetPnl >= 0) || (failed && trade.NetPnl < 0))
            {
                score += 10;
            }

            var recordingStart = VideoNameUtil.TryExtractRecordingStartTimeFromFileName(path);
            if (recordingStart.HasValue && recordingStart.Value <= trade.TradeDate.TimeOfDay)
            {
                // The closer the start before the trade, the better: 25 points, less one per hour.
                score += Math.Max(0, 25 - (trade.TradeDate.TimeOfDay - recordingStart.Value).TotalHours);
            }

            if (score > 0)
            {
                matches.Add(new VideoMatch { VideoPath = path, FileName = fileName, Score = score });
            }
        }

        return matches
            .OrderByDescending(m => m.Score)
            .ThenBy(m => m.FileName, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(0, maxResults))
            .ToList();
    }

    private static DateTime? TryGetVideoDate(string path)
    {
        var fromName = VideoNameUtil.TryExtractSessionDateFromFileName(path);
        if (fromName.HasValue)
        {
            return fromName.Value.Date;
        }

        for (var folder = Path.GetDirectoryName(path); !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
        {
            var name = Path.GetFileName(folder);
            var session = SessionFolderDateRegex.Match(name);
            if (session.Success && DateTime.TryParseExact(session.Groups["date"].Value, "MM-dd-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var sessionDate))
            {
                return sessionDate;
            }

            var isoDate = VideoNameUtil.TryExtractSessionDateFromFileName(name + ".x");
            if (isoDate.HasValue)
            {
                return isoDate.Value.Date;
            }
        }

        return null;
    }
}
