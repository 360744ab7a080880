/*
 * Drives a real mpv binary through MpvProcessService using a four-second clip that ffmpeg
 * generates once and tags with a layout metadata entry. Generating the clip also writes an
 * mpv.conf with null video and audio outputs and points MPV_HOME at it, so every mpv started later
 * in the process runs without a window or sound. The playback test sends commands and then polls
 * the service's state query until a predicate holds. The other tests cover the static file probes,
 * a file mpv cannot play, and a missing mpv path.
 */
using System.Diagnostics;
using TradeMetricsApp.Services;
using Xunit;

namespace TradeMetricsApp.Tests;

/// <summary>Drives Debian's real mpv (no video or audio output) over the service's IPC.</summary>
public sealed class MpvPlaybackTests
{
    /// <summary>
    /// Absolute path passed to SetPreferredMpvPath in every test except the missing-binary one,
    /// which overrides it.
    /// </summary>
    private const string Mpv = "/usr/bin/mpv";
    /// <summary>
    /// The tag name and JSON value that ffmpeg writes into the clip's container metadata; both the
    /// running player and the static file probe must return this exact string.
    /// </summary>
    private const string LayoutTag = "trade_recorder_display_layout_v1";
    private const string LayoutJson = "{\"schema\":\"tr_layout_v1\",\"mode\":\"all\"}";
    /// <summary>
    /// Lazy, so the clip is encoded only on first use and then shared by all tests in the class;
    /// the default Lazy mode runs MakeVideo once even if two tests read it at the same moment.
    /// </summary>
    private static readonly Lazy<string> Video = new(MakeVideo);

    private static string MakeVideo()
    {
        var folder = TestEnvironment.NewFolder("mpv");
        File.WriteAllText(Path.Combine(folder, "mpv.conf"), "vo=null\nao=null\n");
        // This is process-wide and must be set before any mpv starts; each test reads Video.Value
        // inside its PlayAsync arguments, so the read happens before the launch.
        Environment.SetEnvironmentVariable("MPV_HOME", folder);
        var path = Path.Combine(folder, "clip.mkv");
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // testsrc gives 4 s of 320x240 frames at 25 fps, and -g 1 makes every frame a keyframe, so
        // any seek target is within one 40 ms frame of a keyframe.
        foreach (var arg in new[] { "-y", "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=4:size=320x240:rate=25", "-c:v", "libx264", "-g", "1", "-metadata", LayoutTag + "=" + LayoutJson, path })
            psi.ArgumentList.Add(arg);
        using var ffmpeg = Process.Start(psi)!;
        // Stderr is drained before WaitForExit so ffmpeg cannot block on a full redirected pipe;
        // the exit code is not checked here.
        ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        return path;
    }

    /// <summary>
    /// Polls up to 50 times with 100 ms pauses, about five seconds plus the query time, and returns
    /// the first non-null state the predicate accepts; on timeout it fails with the last state as
    /// JSON.
    /// </summary>
    private static async Task<MpvPlaybackState> WaitForStateAsync(MpvProcessService player, Func<MpvPlaybackState, bool> ready)
    {
        MpvPlaybackState? state = null;
        for (var i = 0; i < 50; i++)
        {
            state = await player.GetPlaybackStateAsync();
            if (state != null && ready(state)) return state;
            await Task.Delay(100);
        }

        Assert.Fail("mpv never reached the expected state; last: " + System.Text.Json.JsonSerializer.Serialize(state));
        // Assert.Fail throws, so this line is never reached; it only gives every path a return
        // value.
        return state!;
    }

    [Fact]
    public async Task Play_seek_pause_and_speed_change_what_mpv_reports()
    {
        using var player = new MpvProcessService();
        player.SetPreferredMpvPath(Mpv);

        Assert.True(await player.PlayAsync(Video.Value, IntPtr.Zero, startSeconds: 1, startPaused: true));

        // The lifted comparison DurationSeconds > 0 is false while the duration is still null, so
        // this waits until mpv has loaded the file and knows its size and position.
        var started = await WaitForStateAsync(player, s => s.DurationSeconds > 0 && s.VideoWidth != null && s.PositionSeconds != null);
        Assert.InRange(started.DurationSeconds!.Value, 3.9, 4.1);
        // Playback was asked to start paused at 1 s, so the position must sit at 1 ± 0.1 and stay
        // there.
        Assert.InRange(started.PositionSeconds!.Value, 0.9, 1.1);
        Assert.True(started.IsPaused);
        Assert.Equal(320, started.VideoWidth);
        Assert.Equal(240, started.VideoHeight);

        Assert.True(await player.SeekAbsoluteAsync(2.5));
        await WaitForStateAsync(player, s => Math.Abs(s.PositionSeconds!.Value - 2.5) < 0.1);
        // A relative seek of −1 from 2.5 must land at 1.5, which shows the offset is applied to
        // the current position.
        Assert.True(await player.SeekRelativeAsync(-1));
        await WaitForStateAsync(player, s => Math.Abs(s.PositionSeconds!.Value - 1.5) < 0.1);
        // Speed is set while paused and pause is then toggled; the playing state must still report
        // 2, so a speed change survives unpausing.
        Assert.True(await player.SetSpeedAsync(2));
        Assert.True(await player.TogglePauseAsync());
        var playing = await WaitForStateAsync(player, s => s.IsPaused == false);
        Assert.Equal(2, playing.Speed);
        Assert.Equal(LayoutJson, await player.GetMetadataTagValueAsync(LayoutTag));

        // After Stop, the service must report no process and return null from the state query
        // rather than a stale state.
        player.Stop();

        Assert.False(player.IsRunning);
        Assert.Null(await player.GetPlaybackStateAsync());
    }

    [Fact]
    public void The_file_probes_read_the_tag_and_the_video_stream()
    {
        using var player = new MpvProcessService();
        player.SetPreferredMpvPath(Mpv);

        // The tag is read straight from the file without playing it; an unknown tag must give null
        // rather than an empty string.
        Assert.Equal(LayoutJson, MpvProcessService.TryReadMetadataTagFromFile(Video.Value, LayoutTag));
        Assert.Null(MpvProcessService.TryReadMetadataTagFromFile(Video.Value, "no_such_tag"));
        var info = MpvProcessService.TryReadPrimaryVideoStreamInfo(Video.Value);
        Assert.NotNull(info);
        Assert.Equal(320, info!.Width);
        Assert.Equal(240, info.Height);
        // These values match the libx264 encode at 320x240 in MakeVideo.
        Assert.Equal("h264", info.CodecName);
    }

    [Fact]
    public async Task A_file_mpv_cannot_play_is_not_reported_as_playing()
    {
        using var player = new MpvProcessService();
        player.SetPreferredMpvPath(Mpv);
        var notes = Path.Combine(Path.GetDirectoryName(Video.Value)!, "notes.mp4");
        // A text file with a video extension; PlayAsync must return false and leave no process
        // behind, so the extension alone is not enough.
        File.WriteAllText(notes, "Trade notes, not a video.\n");

        Assert.False(await player.PlayAsync(notes, IntPtr.Zero));
        Assert.False(player.IsRunning);
    }

    [Fact]
    public async Task Without_mpv_nothing_plays()
    {
        using var player = new MpvProcessService();
        // A path under the temporary data root that never exists, so HasMpv is false and PlayAsync
        // fails without launching anything.
        player.SetPreferredMpvPath(Path.Combine(TestEnvironment.DataHome, "missing", "mpv.exe"));

        Assert.False(player.HasMpv);
        Assert.False(await player.PlayAsync(Video.Value, IntPtr.Zero));
        Assert.False(player.IsRunning);
    }
}
