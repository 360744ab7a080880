/*
 * Tests the video-cutter core: the Excel export of computed trades, cutting clips through ffmpeg,
 * timeouts and cancellation of external tools, and reading the recording start from file names and
 * metadata. Export turns pasted fills into trade pairs and a one-to-one list of cut segments, then
 * writes a workbook that also has one non-executed MSFT row. MakeVideo encodes a small test clip
 * whose exit code must be zero. ffmpeg and ffprobe are run from fixed /usr/bin paths.
 */
using System.Diagnostics;
using ClosedXML.Excel;
using TradeVideoCutter.Core.Models;
using TradeVideoCutter.Core.Services;
using Xunit;

namespace TradeVideoCutter.Tests;

public sealed class ExportAndCutTests
{
    private const string Ffmpeg = "/usr/bin/ffmpeg";
    private const string Ffprobe = "/usr/bin/ffprobe";

    private static string Export(string raw)
    {
        var computed = new TradeMetricsCalculator().Compute(new PasteParser().Parse(raw).Events);
        var cuts = computed.TradePairs
            .Select(p => new CutSegment(p.TradeNumber, p.Symbol, p.EntryTime, p.ExitTime, 60, 60, p.TotalPnl, p.ResultTag, ""))
            .ToList();
        string path = Path.Combine(TestEnvironment.NewTempFolder(), "Trades.xlsx");
        // One cancelled or rejected row, MSFT 10 at 400 at 09:40, which must show up under its own
        // heading on the Trades sheet.
        new ExcelExporter().Export(path, computed, cuts, new[] { new NonExecutedTradeRow(new TimeSpan(9, 40, 0), "MSFT", 400m, 10) });
        return path;
    }

    [Fact]
    public void Export_writes_the_four_sheets()
    {
        using var wb = new XLWorkbook(Export("Time,Symbol,Side,Qty,Price\n09:31:05,AAPL,B,100,189.50\n09:35:10,AAPL,S,100,190.25\n"));

        Assert.Equal(new[] { "Trades", "Summary", "Daily Totals", "Cuts" }, wb.Worksheets.Select(w => w.Name));
        var trades = wb.Worksheet("Trades");
        // Rows 3 and 4 hold the buy and the sell; the close row shows P&L 100 × (190.25 − 189.50)
        // = 75 and a hold of 09:35:10 − 09:31:05 = 00:04:05.
        Assert.Equal("B", trades.Cell(3, 5).GetString());
        Assert.Equal("S", trades.Cell(4, 5).GetString());
        Assert.Equal(75.0, trades.Cell(4, 8).GetDouble());
        Assert.Equal("00:04:05", trades.Cell(4, 3).GetString());
        // The cancelled-trades heading is on row 6, and its MSFT row is on row 8.
        Assert.Equal("Cancelled / Rejected Trades", trades.Cell(6, 1).GetString());
        Assert.Equal("MSFT", trades.Cell(8, 2).GetString());
        Assert.Equal(75.0, wb.Worksheet("Summary").Cell(2, 4).GetDouble());
        Assert.Equal(75.0, wb.Worksheet("Daily Totals").Cell(8, 2).GetDouble());
        Assert.Equal("AAPL", wb.Worksheet("Cuts").Cell(2, 2).GetString());
        Assert.Equal("09:31:05", wb.Worksheet("Cuts").Cell(2, 3).GetString());
    }

    [Fact]
    public void Trades_sheet_splits_a_close_over_several_lots_first_in_first_out()
    {
        using var wb = new XLWorkbook(Export(
            "Time,Symbol,Side,Qty,Price\n09:30:00,AAPL,B,100,10.00\n09:31:00,AAPL,B,100,11.00\n09:40:00,AAPL,S,200,12.00\n"));
        var trades = wb.Worksheet("Trades");

        // One sell of 200 becomes two S rows, one for each buy lot taken in FIFO order.
        Assert.Equal(new[] { "B", "B", "S", "S" }, Enumerable.Range(3, 4).Select(r => trades.Cell(r, 5).GetString()));
        Assert.Equal(new[] { 100, 100 }, new[] { 5, 6 }.Select(r => (int)trades.Cell(r, 10).GetDouble()));
        // Each row closes 100 shares at 12.00: (12 − 10) × 100 = 200 from the first lot and (12 −
        // 11) × 100 = 100 from the second, held 10 and 9 minutes until 09:40.
        Assert.Equal(new[] { 200.0, 100.0 }, new[] { 5, 6 }.Select(r => trades.Cell(r, 8).GetDouble()));
        Assert.Equal(new[] { "00:10:00", "00:09:00" }, new[] { 5, 6 }.Select(r => trades.Cell(r, 3).GetString()));
    }

    private static string MakeVideo(string dir, string name, params string[] extraArgs)
    {
        string path = Path.Combine(dir, name);
        var psi = new ProcessStartInfo(Ffmpeg) { RedirectStandardError = true, RedirectStandardOutput = true };
        // 4 s of 160x120 frames at 10 fps with a keyframe every 10 frames, one per second; the
        // extra arguments go before the output path so they apply to that output.
        foreach (var a in new[] { "-y", "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=4:size=160x120:rate=10", "-c:v", "libx264", "-g", "10" }
                     .Concat(extraArgs).Append(path))
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return path;
    }

    [Fact]
    public async Task Cut_a_clip_with_ffmpeg_and_report_a_failing_run()
    {
        string dir = TestEnvironment.NewTempFolder();
        string video = MakeVideo(dir, "session.mkv");
        string clip = Path.Combine(dir, "Trade 01 AAPL Winner.mkv");
        var segment = new CutSegment(1, "AAPL", new TimeSpan(9, 30, 2), new TimeSpan(9, 30, 3), 1, 0, 5m, "Winner", "");
        // The session recording starts at 09:30:00; the duration probe expects a clip of about 2 s
        // from this segment.
        var (start, end) = ClipCutter.ToVideoRelative(segment, new TimeSpan(9, 30, 0));
        var log = new List<string>();

        // preferStreamCopy false asks for a re-encode; each output line goes into log.
        int exit = await new FfmpegRunner().RunAsync(Ffmpeg, ClipCutter.BuildFfmpegArgs(video, clip, start, end, preferStreamCopy: false), log.Add);

        Assert.Equal(0, exit);
        Assert.True(VideoMetadataUtil.TryExtractDurationFromMetadata(Ffprobe, clip, out var duration));
        Assert.InRange(duration.TotalSeconds, 1.8, 2.3);

        var failLog = new List<string>();
        // With the input missing, the run must exit non-zero and the log must contain a line
        // naming the missing file.
        int failed = await new FfmpegRunner().RunAsync(Ffmpeg, ClipCutter.BuildFfmpegArgs(Path.Combine(dir, "missing.mkv"), clip, start, end, true), failLog.Add);
        Assert.NotEqual(0, failed);
        Assert.Contains(failLog, l => l.Contains("missing.mkv"));
    }

    [Fact]
    public async Task A_stalled_ffprobe_times_out_and_a_cancelled_ffmpeg_is_killed()
    {
        string dir = TestEnvironment.NewTempFolder();
        string video = Path.Combine(dir, "session.mkv");
        File.WriteAllText(video, "x");
        string stalled = Path.Combine(dir, "ffprobe");
        string late = Path.Combine(dir, "late.txt");
        // A fake ffprobe that sleeps 2 s, writes a marker file and then sleeps 30 s; it serves
        // both as the stalled probe and as the cancelled ffmpeg.
        File.WriteAllText(stalled, $"#!/bin/sh\nsleep 2\necho late > '{late}'\nsleep 30\n");
        File.SetUnixFileMode(stalled, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var watch = Stopwatch.StartNew();
        Assert.False(VideoMetadataUtil.TryExtractDurationFromMetadata(stalled, video, out _));
        // The metadata probe must give up within 9 to 20 s instead of waiting the script's full 32
        // s.
        Assert.InRange(watch.Elapsed.TotalSeconds, 9, 20);

        // The probe run above left the marker after 2 s, so it is removed before the cancellation
        // check.
        File.Delete(late);
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        // Cancellation comes at 300 ms, before the script's 2 s marker write, and must surface as
        // an OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new FfmpegRunner().RunAsync(stalled, "", _ => { }, cts.Token));
        await Task.Delay(TimeSpan.FromSeconds(3));
        // After another 3 s the marker is still missing, which shows the process was killed and
        // not just abandoned.
        Assert.False(File.Exists(late));
    }

    [Fact]
    public void Recording_start_from_file_name_and_from_metadata()
    {
        // A "yyyy-MM-dd HH-mm-ss" file name gives both the session day and the recording start
        // time; the folder name is MM-dd-yyyy followed by the weekday.
        Assert.Equal(new DateTime(2024, 3, 4), VideoNameUtil.TryExtractSessionDateFromFileName(@"2024-03-04 09-31-05.mkv"));
        Assert.Equal(new TimeSpan(9, 31, 5), VideoNameUtil.TryExtractRecordingStartTimeFromFileName(@"2024-03-04 09-31-05.mkv"));
        Assert.Equal("03-04-2024 Monday", VideoNameUtil.BuildSessionFolderName(new DateTime(2024, 3, 4)));

        string video = MakeVideo(TestEnvironment.NewTempFolder(), "capture.mp4", "-metadata", "creation_time=2024-03-04T10:15:30Z");
        Assert.True(VideoMetadataUtil.TryExtractRecordingStartTimeFromMetadata(Ffprobe, video, out var start, out var tag));
        // The creation_time written with a UTC suffix must read back as the same time of day, and
        // the source must be reported as "format.creation_time".
        Assert.Equal(new TimeSpan(10, 15, 30), start);
        Assert.Equal("format.creation_time", tag);
    }
}
