/*
 * Takes three arguments (trades file, video, output folder) and runs them through parse, metrics,
 * segments, validation, workbook export, cut planning and ffmpeg clipping, in that order. Each
 * step feeds the next: parsed events give the computed trade pairs, the pairs give the segments,
 * and the segments are both exported and planned against the single video source. Exit code 2
 * means wrong usage, 1 means a missing input, no trades, no recording start or at least one failed
 * clip, and 0 means every assigned clip was cut.
 */
using TradeVideoCutter.Core.Models;
using TradeVideoCutter.Core.Services;

namespace TradeVideoCutter.Core.Example;

/// <summary>
/// The shortest run of the cutter's job on Core: a trades file, a video and an output folder give
/// the session workbook and one clip per trade, in the calls and order of the cutter's Run. The
/// video is kept where it is; ffmpeg and ffprobe come from PATH.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("Usage: TradeVideoCutter.Core.Example <trades file> <video> <output folder>");
            return 2;
        }

        string tradesPath = args[0], videoPath = args[1], outputDirectory = args[2];
        foreach (var path in new[] { tradesPath, videoPath })
        {
            if (!File.Exists(path))
            {
                Console.Error.WriteLine("File not found: " + path);
                return 1;
            }
        }

        // Warnings print before the empty check, so a file that yields no trades still shows why.
        var parsed = new PasteParser().ParseFile(tradesPath);
        foreach (var warning in parsed.Warnings)
            Console.WriteLine("Warning: " + warning);
        if (parsed.Events.Count == 0)
        {
            Console.Error.WriteLine($"No trades parsed from {Path.GetFileName(tradesPath)}. Check format.");
            return 1;
        }

        var computed = new TradeMetricsCalculator().Compute(parsed.Events);
        // Computed trade pairs are preferred, with the same 60 and 60 arguments as the
        // SegmentBuilder fallback; a null ResultTag becomes empty so the Contains check below
        // never sees null.
        IReadOnlyList<CutSegment> segments = computed.TradePairs.Count > 0
            ? computed.TradePairs
                .Select(p => new CutSegment(p.TradeNumber, p.Symbol, p.EntryTime, p.ExitTime, 60, 60, p.TotalPnl, p.ResultTag ?? "", ""))
                .ToList()
            : new SegmentBuilder().BuildSegments(parsed.Events, 60, 60);

        // Validation issues are only printed; none of them stops the run.
        foreach (var issue in new Validator().Validate(segments))
            Console.WriteLine($"{issue.Severity}: trade {issue.TradeNumber}: {issue.Message}");

        string ffprobe = FindOnPath("ffprobe"), ffmpeg = FindOnPath("ffmpeg");
        TimeSpan recordingStart;
        // The file name is tried first and container metadata second; if both fail the run ends
        // before anything is written.
        var startFromName = VideoNameUtil.TryExtractRecordingStartTimeFromFileName(videoPath);
        if (startFromName.HasValue)
            recordingStart = startFromName.Value;
        else if (!VideoMetadataUtil.TryExtractRecordingStartTimeFromMetadata(ffprobe, videoPath, out recordingStart, out _))
        {
            Console.Error.WriteLine("Recording start time could not be determined from the file name or the metadata.");
            return 1;
        }

        // With no date in the video name, today's date names the session folder.
        var sessionDate = VideoNameUtil.TryExtractSessionDateFromFileName(videoPath) ?? DateTime.Today;
        string sessionFolder = Path.Combine(outputDirectory, VideoNameUtil.BuildSessionFolderName(sessionDate));
        Directory.CreateDirectory(sessionFolder);
        string excelPath = Path.Combine(sessionFolder, "Trades " + Path.GetFileName(sessionFolder) + ".xlsx");
        new ExcelExporter().Export(excelPath, computed, segments);
        Console.WriteLine("Wrote: " + excelPath);

        // An unknown duration goes to the planner as null.
        TimeSpan? duration = VideoMetadataUtil.TryExtractDurationFromMetadata(ffprobe, videoPath, out var mediaDuration) ? mediaDuration : null;
        var plan = MultiVideoPlanner.Plan(segments, new[] { new VideoCutSource(videoPath, recordingStart, duration) });
        // Segments the planner could not place are only reported, never cut.
        foreach (var s in plan.Unassigned)
            Console.WriteLine($"Outside the video's range: Trade {s.TradeNumber:00} {s.Symbol} {s.EntryTime}-{s.ExitTime}");

        var runner = new FfmpegRunner();
        int fail = 0;
        foreach (var planned in plan.Assigned.OrderBy(s => s.Segment.TradeNumber))
        {
            var seg = planned.Segment;
            // A null TotalPnl fails the pattern, so such a trade counts as a winner only through
            // its tag.
            bool isWinner = seg.TotalPnl is >= 0 || seg.ResultTag.Contains("Winner", StringComparison.OrdinalIgnoreCase);
            string folder = Path.Combine(sessionFolder, isWinner ? "Winning Trades" : "Failed Attempts");
            Directory.CreateDirectory(folder);
            string sym = string.IsNullOrWhiteSpace(seg.Symbol) ? "TRADE" : seg.Symbol;
            // Trade 3 on symbol XYZ with a winning result becomes "Trade 03 XYZ Winner.mkv"; a
            // blank symbol becomes TRADE.
            string clipPath = Path.Combine(folder, $"Trade {seg.TradeNumber:00} {sym} {(isWinner ? "Winner" : "Failed Attempt")}.mkv");

            // Both attempts append to one log, so the last five lines shown on failure may come
            // from either.
            var log = new List<string>();
            // As in the cutter, a failed stream copy is retried once with re-encoding.
            int code = await runner.RunAsync(ffmpeg, ClipCutter.BuildFfmpegArgs(videoPath, clipPath, planned.RelativeStart, planned.RelativeEnd, preferStreamCopy: true), log.Add);
            if (code != 0)
                code = await runner.RunAsync(ffmpeg, ClipCutter.BuildFfmpegArgs(videoPath, clipPath, planned.RelativeStart, planned.RelativeEnd, preferStreamCopy: false), log.Add);
            if (code == 0)
                Console.WriteLine("Clip: " + clipPath);
            else
            {
                fail++;
                Console.Error.WriteLine($"Clip failed: {clipPath}{Environment.NewLine}{string.Join(Environment.NewLine, log.TakeLast(5))}");
            }
        }

        return fail == 0 ? 0 : 1;
    }

    private static string FindOnPath(string name)
    {
        // Returns the first PATH directory holding the tool, with .exe added on Windows, or else
        // the bare name unchanged.
        string file = OperatingSystem.IsWindows() ? name + ".exe" : name;
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, file))
            .FirstOrDefault(File.Exists) ?? file;
    }
}
