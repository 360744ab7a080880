/*
 * Plays one local video file in an embedded player host and keeps the transport controls, seek
 * slider and time text in step with the player. A 500 ms poll timer calls
 * RefreshPlaybackStateAsync to pull position, duration, pause and speed into fields that the
 * buttons, shortcut keys and slider read. While the user drags the slider, a separate 100 ms timer
 * sends the latest queued position so that at most one seek is outstanding at a time. Fullscreen
 * stops the embedded player, shows a modal fullscreen window from the same position, then restarts
 * the embedded player where that window left off. Paths from other launches arrive as raw text,
 * and ResolveExternalLaunchPath searches that text for a playable video path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using TradeMetricsApp.Controls;
using TradeMetricsApp.Services;

namespace TradeMetricsPlayer;

public partial class MainWindow : Window
{
    private readonly MpvProcessService _player = new();
    private readonly DispatcherTimer _pollTimer;
    private readonly DispatcherTimer _realtimeSeekTimer;
    private readonly string? _initialVideoPath;
    private string? _currentVideoPath;
    /// <summary>
    /// True from a left press on the slider until release or lost capture; while set, polling
    /// leaves the slider alone and value changes become queued seeks.
    /// </summary>
    private bool _isUserDraggingSeek;
    /// <summary>
    /// Set only while RealtimeSeekTimer_Tick awaits a seek, so ticks never overlap seeks.
    /// </summary>
    private bool _isRealtimeSeekInFlight;
    /// <summary>
    /// Latest slider position waiting to be sent; each new queue overwrites the previous value, so
    /// only the newest drag position is sent.
    /// </summary>
    private bool _hasPendingRealtimeSeek;
    private double _pendingRealtimeSeekSeconds;
    /// <summary>
    /// Raised around programmatic slider updates in RefreshPlaybackStateAsync so
    /// SeekSlider_ValueChanged does not treat them as user seeks.
    /// </summary>
    private bool _suppressSliderCallback;

    private double _durationSeconds;
    private double _positionSeconds;
    private double _speed = 1.0;
    private bool _isPaused;
    private static readonly TimeSpan FullscreenGestureDebounce = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan FullscreenReentryCooldown = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Time of the last accepted fullscreen gesture; gestures within FullscreenGestureDebounce of
    /// it are dropped.
    /// </summary>
    private DateTime _lastFullscreenGestureUtc = DateTime.MinValue;
    /// <summary>
    /// Tick of a first single left click on the hit area; long.MinValue means no click is waiting
    /// for its pair.
    /// </summary>
    private long _lastEmbeddedGestureLeftTick = long.MinValue;
    /// <summary>
    /// Set after returning from fullscreen; gestures before this time are ignored for
    /// FullscreenReentryCooldown.
    /// </summary>
    private DateTime _suppressFullscreenGesturesUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Drawings from the last fullscreen session, handed back only when the same video path
    /// (case-insensitive) is reopened in fullscreen.
    /// </summary>
    private FullscreenDrawingSessionSnapshot? _fullscreenDrawingSnapshot;
    private string? _fullscreenDrawingSnapshotVideoPath;
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".mov", ".avi", ".wmv", ".webm", ".m4v", ".ts", ".m2ts"
    };
    /// <summary>
    /// Finds a drive-letter path ending in a listed video extension inside free text, with no
    /// quotes or line breaks in it; for example "open C:\v\a.mkv" yields C:\v\a.mkv.
    /// </summary>
    private static readonly Regex EmbeddedWindowsPathRegex = new(@"(?<path>[A-Za-z]:\\[^""\r\n]+\.(mp4|mkv|mov|avi|wmv|webm|m4v|ts|m2ts))", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    [DllImport("user32.dll")]
    private static extern nint SetFocus(nint hWnd);

    public MainWindow(string? initialVideoPath)
    {
        InitializeComponent();
        _initialVideoPath = initialVideoPath;
        // Registered with handledEventsToo, so shortcut keys still run after a child control has
        // already marked the key event handled.
        AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(Window_KeyDownHandledToo), true);
        // A thread-wide hook that sees raw key messages before they are dispatched; it is removed
        // in Window_Closing because the static event would otherwise keep this window referenced.
        ComponentDispatcher.ThreadPreprocessMessage += ComponentDispatcher_ThreadPreprocessMessage;

        _player.SetPreferredMpvPath(null);
        MainMpvHost.HostDoubleClick += MainMpvHost_HostDoubleClick;
        MainMpvHost.HostRightClick += MainMpvHost_HostRightClick;
        MainMpvHost.HostKeyPressed += MainMpvHost_HostKeyPressed;

        _pollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _pollTimer.Tick += PollTimer_Tick;

        _realtimeSeekTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _realtimeSeekTimer.Tick += RealtimeSeekTimer_Tick;
    }

    /// <summary>
    /// If no player executable is found, the timers never start and no video is loaded; only the
    /// status text explains why.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_player.HasMpv)
        {
            StatusTextBlock.Text = "mpv.exe not found. This app checks %LOCALAPPDATA%\\TradeMetricsApp\\mpv and bundled ./mpv folder.";
            UpdateMainVideoGesturePopup();
            return;
        }

        _pollTimer.Start();
        _realtimeSeekTimer.Start();

        if (!string.IsNullOrWhiteSpace(_initialVideoPath))
        {
            await LoadAndPlayVideoAsync(_initialVideoPath);
        }

        UpdateMainVideoGesturePopup();
        RestorePlaybackFocus();
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _pollTimer.Stop();
        _realtimeSeekTimer.Stop();
        ComponentDispatcher.ThreadPreprocessMessage -= ComponentDispatcher_ThreadPreprocessMessage;
        MainMpvHost.HostDoubleClick -= MainMpvHost_HostDoubleClick;
        MainMpvHost.HostRightClick -= MainMpvHost_HostRightClick;
        MainMpvHost.HostKeyPressed -= MainMpvHost_HostKeyPressed;
        MainVideoGestureHitArea.Visibility = Visibility.Collapsed;
        // Handlers and timers are detached first so no tick or gesture reaches the player after it
        // is disposed.
        _player.Dispose();
    }

    private async void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Video files|*.mp4;*.mkv;*.mov;*.avi;*.wmv;*.webm;*.m4v;*.ts;*.m2ts|All files|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        await LoadAndPlayVideoAsync(dialog.FileName);
    }

    /// <summary>
    /// Strips spaces and wrapping quotes, so "\"C:\v\a.mp4\"" becomes C:\v\a.mp4; the file must
    /// exist, but its extension is not checked here. Playback always starts at zero and unpaused.
    /// </summary>
    private async Task LoadAndPlayVideoAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var normalized = path.Trim().Trim('"');
        if (!File.Exists(normalized))
        {
            StatusTextBlock.Text = "File not found: " + normalized;
            return;
        }

        _currentVideoPath = normalized;
        CurrentFileTextBlock.Text = _currentVideoPath;
        await StartPlaybackAsync(0, startPaused: false, useSafeVideoPipeline: false);
    }

    /// <summary>
    /// Does nothing without a current path; a failed start only sets the status text and leaves the
    /// earlier playback fields as they were.
    /// </summary>
    private async Task StartPlaybackAsync(double startSeconds, bool startPaused, bool useSafeVideoPipeline = false)
    {
        if (string.IsNullOrWhiteSpace(_currentVideoPath))
        {
            return;
        }

        if (!_player.HasMpv)
        {
            StatusTextBlock.Text = "mpv.exe not found.";
            return;
        }

        var started = await _player.PlayAsync(_currentVideoPath, MainMpvHost.HostHandle, startSeconds, startPaused);
        StatusTextBlock.Text = started
            ? "Playing: " + Path.GetFileName(_currentVideoPath)
            : "Could not start playback.";

        if (started)
        {
            await RefreshPlaybackStateAsync();
        }
    }

    private async void PollTimer_Tick(object? sender, EventArgs e)
    {
        await RefreshPlaybackStateAsync();
    }

    /// <summary>
    /// Merges one player snapshot into the fields: a missing or non-positive duration or speed, or
    /// a negative position, keeps the last good value. A null snapshot leaves fields and UI
    /// unchanged.
    /// </summary>
    private async Task RefreshPlaybackStateAsync()
    {
        var state = await _player.GetPlaybackStateAsync();
        if (state == null)
        {
            return;
        }

        if (state.DurationSeconds is > 0)
        {
            _durationSeconds = state.DurationSeconds.Value;
        }

        if (state.PositionSeconds is >= 0)
        {
            _positionSeconds = state.PositionSeconds.Value;
        }

        if (state.IsPaused is not null)
        {
            _isPaused = state.IsPaused.Value;
        }

        if (state.Speed is > 0)
        {
            _speed = state.Speed.Value;
        }

        // When paused near the end, the button reads Replay, because a play request from there
        // jumps to zero first.
        PlayPauseButton.Content = _isPaused
            ? (ShouldRestartFromBeginningOnPlayRequest() ? "Replay" : "Play")
            : "Pause";
        SpeedTextBlock.Text = $"{_speed:0.##}x";

        TimeTextBlock.Text = BuildPlaybackTimeText(_positionSeconds, _durationSeconds);

        // The slider is not moved while the user drags it, and the maximum is only set once a real
        // duration is known.
        if (!_isUserDraggingSeek && _durationSeconds > 0)
        {
            _suppressSliderCallback = true;
            SeekSlider.Maximum = _durationSeconds;
            SeekSlider.Value = Math.Min(Math.Max(_positionSeconds, 0), _durationSeconds);
            _suppressSliderCallback = false;
        }
    }

    /// <summary>
    /// If the player process is not running, playback restarts from the last known position instead
    /// of toggling, or from zero when the replay rule applies.
    /// </summary>
    private async void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (!_player.IsRunning)
        {
            var restartFromStart = ShouldRestartFromBeginningOnPlayRequest();
            var positionToResume = restartFromStart ? 0d : Math.Max(_positionSeconds, 0);
            await StartPlaybackAsync(positionToResume, startPaused: false, useSafeVideoPipeline: false);
            RestorePlaybackFocus();
            return;
        }

        if (ShouldRestartFromBeginningOnPlayRequest())
        {
            await _player.SeekAbsoluteAsync(0);
        }

        await _player.TogglePauseAsync();
        await RefreshPlaybackStateAsync();
        RestorePlaybackFocus();
    }

    /// <summary>
    /// Example: duration 60 s, paused at 59.7 s; 59.7 &gt;= 60 - 0.35 = 59.65, so play restarts.
    /// Durations of 0.25 s or less never trigger it.
    /// </summary>
    private bool ShouldRestartFromBeginningOnPlayRequest()
    {
        if (!_isPaused || _durationSeconds <= 0.25)
        {
            return false;
        }

        // Treat "at/near end" as a restart request when user presses play/replay.
        return _positionSeconds >= _durationSeconds - 0.35;
    }

    private async void SeekBack_Click(object sender, RoutedEventArgs e)
    {
        await PerformSeekRelativeAsync(-10);
        RestorePlaybackFocus();
    }

    private async void FrameBack_Click(object sender, RoutedEventArgs e)
    {
        await PerformFrameStepAsync(forward: false);
        RestorePlaybackFocus();
    }

    private async void SeekForward_Click(object sender, RoutedEventArgs e)
    {
        await PerformSeekRelativeAsync(10);
        RestorePlaybackFocus();
    }

    private async void FrameForward_Click(object sender, RoutedEventArgs e)
    {
        await PerformFrameStepAsync(forward: true);
        RestorePlaybackFocus();
    }

    /// <summary>
    /// The button's Tag holds the rate as invariant-culture text, for example "1.5"; a missing,
    /// unparsable, zero or negative tag is ignored.
    /// </summary>
    private async void SpeedButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag || !double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed) || speed <= 0)
        {
            return;
        }

        await _player.SetSpeedAsync(speed);
        await RefreshPlaybackStateAsync();
        RestorePlaybackFocus();
    }

    /// <summary>
    /// Takes over the slider's own click handling: the value jumps to the pointer, subtree capture
    /// keeps move events coming when the pointer leaves the slider, and Handled stops the default
    /// slider behaviour.
    /// </summary>
    private void SeekSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_durationSeconds <= 0)
        {
            return;
        }

        _isUserDraggingSeek = true;
        Mouse.Capture(SeekSlider, CaptureMode.SubTree);
        SetSeekSliderValueFromPoint(Mouse.GetPosition(SeekSlider));
        QueueRealtimeSeek(SeekSlider.Value);
        e.Handled = true;
    }

    private void SeekSlider_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isUserDraggingSeek || e.LeftButton != MouseButtonState.Pressed || _durationSeconds <= 0)
        {
            return;
        }

        SetSeekSliderValueFromPoint(Mouse.GetPosition(SeekSlider));
    }

    /// <summary>
    /// On release, any queued real-time seek is discarded and the final position is sent directly,
    /// so a stale queued value cannot land after it.
    /// </summary>
    private async void SeekSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isUserDraggingSeek)
        {
            return;
        }

        if (_durationSeconds <= 0)
        {
            _isUserDraggingSeek = false;
            Mouse.Capture(null);
            return;
        }

        SetSeekSliderValueFromPoint(Mouse.GetPosition(SeekSlider));
        _hasPendingRealtimeSeek = false;
        await _player.SeekAbsoluteAsync(SeekSlider.Value);

        Mouse.Capture(null);
        _isUserDraggingSeek = false;
        await RefreshPlaybackStateAsync();
        e.Handled = true;
    }

    /// <summary>
    /// Capture lost without a button release ends the drag and drops the pending seek, with no
    /// final seek sent.
    /// </summary>
    private void SeekSlider_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (!_isUserDraggingSeek)
        {
            return;
        }

        _isUserDraggingSeek = false;
        _hasPendingRealtimeSeek = false;
    }

    private void SeekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only user drags queue seeks; the time text then follows the slider rather than the
        // player's reported position.
        if (_suppressSliderCallback || !_isUserDraggingSeek || _durationSeconds <= 0)
        {
            return;
        }

        QueueRealtimeSeek(SeekSlider.Value);
        TimeTextBlock.Text = BuildPlaybackTimeText(SeekSlider.Value, _durationSeconds);
    }

    /// <summary>
    /// Sends at most one seek per 100 ms tick and skips ticks while one is still awaited; the value
    /// is read and the flag cleared before awaiting, so positions queued during the seek are sent
    /// on a later tick.
    /// </summary>
    private async void RealtimeSeekTimer_Tick(object? sender, EventArgs e)
    {
        if (!_isUserDraggingSeek || !_hasPendingRealtimeSeek || _isRealtimeSeekInFlight)
        {
            return;
        }

        _isRealtimeSeekInFlight = true;
        var seconds = _pendingRealtimeSeekSeconds;
        _hasPendingRealtimeSeek = false;

        try
        {
            await _player.SeekAbsoluteAsync(seconds);
        }
        finally
        {
            _isRealtimeSeekInFlight = false;
        }
    }

    private void QueueRealtimeSeek(double seconds)
    {
        if (_durationSeconds <= 0)
        {
            return;
        }

        // Clamped to 0..duration; for example -3 becomes 0 and 130 with a 120 s duration becomes
        // 120.
        _pendingRealtimeSeekSeconds = Math.Min(Math.Max(seconds, 0), _durationSeconds);
        _hasPendingRealtimeSeek = true;
    }

    private async Task PerformSeekRelativeAsync(double seconds)
    {
        await _player.SeekRelativeAsync(seconds);
        await RefreshPlaybackStateAsync();
    }

    private async Task PerformFrameStepAsync(bool forward)
    {
        if (forward)
        {
            await _player.FrameStepForwardAsync();
        }
        else
        {
            await _player.FrameStepBackwardAsync();
        }
        await RefreshPlaybackStateAsync();
    }

    private async void FullscreenCurrent_Click(object sender, RoutedEventArgs e)
    {
        await OpenFullscreenAsync(allMonitors: false);
    }

    private async void FullscreenAll_Click(object sender, RoutedEventArgs e)
    {
        await OpenFullscreenAsync(allMonitors: true);
    }

    private void MainMpvHost_HostDoubleClick(object? sender, EventArgs e)
    {
        // Runs synchronously on the window's dispatcher because the checks read IsActive and other
        // UI state.
        Dispatcher.Invoke(() => TryOpenFullscreenFromGesture(allMonitors: false, requireActiveWindow: true));
    }

    private void MainMpvHost_HostRightClick(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(() => TryOpenFullscreenFromGesture(allMonitors: true, requireActiveWindow: true));
    }

    /// <summary>
    /// Gesture entry point shared by host clicks and the hit area; cooldown and debounce are
    /// checked in that order, then fullscreen opens without awaiting.
    /// </summary>
    private void TryOpenFullscreenFromGesture(bool allMonitors, bool requireActiveWindow)
    {
        if (!CanUseEmbeddedVideoGestures(requireActiveWindow))
        {
            return;
        }

        var now = DateTime.UtcNow;
        if (now < _suppressFullscreenGesturesUntilUtc)
        {
            return;
        }

        if (now - _lastFullscreenGestureUtc < FullscreenGestureDebounce)
        {
            return;
        }

        _lastFullscreenGestureUtc = now;
        _ = OpenFullscreenAsync(allMonitors);
    }

    private bool CanUseEmbeddedVideoGestures(bool requireActiveWindow = true)
    {
        if (requireActiveWindow && !IsActive)
        {
            return false;
        }

        // Gestures work while the player runs or while the current path still exists on disk.
        return _player.IsRunning || HasVideoPathForFullscreenGesture();
    }

    private bool HasVideoPathForFullscreenGesture()
    {
        return !string.IsNullOrWhiteSpace(_currentVideoPath) && File.Exists(_currentVideoPath);
    }

    private void MainVideoGestureHitArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!CanUseEmbeddedVideoGestures(requireActiveWindow: false))
        {
            return;
        }

        // A double click counts either from ClickCount or from two single clicks within the system
        // double-click time, measured with TickCount64; a negative delta is treated as a new first
        // click.
        var isDoubleClick = e.ClickCount >= 2;
        if (!isDoubleClick)
        {
            var now = Environment.TickCount64;
            var delta = now - _lastEmbeddedGestureLeftTick;
            if (_lastEmbeddedGestureLeftTick != long.MinValue &&
                delta >= 0 &&
                delta <= WinForms.SystemInformation.DoubleClickTime)
            {
                isDoubleClick = true;
            }
            else
            {
                _lastEmbeddedGestureLeftTick = now;
            }
        }

        if (isDoubleClick)
        {
            // Resetting the sentinel means a third quick click starts a new pair instead of
            // counting as another double click.
            _lastEmbeddedGestureLeftTick = long.MinValue;
            e.Handled = true;
            TryOpenFullscreenFromGesture(allMonitors: false, requireActiveWindow: false);
        }
    }

    private void MainVideoGestureHitArea_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Down and up both reach the same handler; the 500 ms debounce in
        // TryOpenFullscreenFromGesture drops the second call of one right click.
        MainVideoGestureHitArea_MouseRightButtonUp(sender, e);
    }

    private void MainVideoGestureHitArea_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!CanUseEmbeddedVideoGestures(requireActiveWindow: false))
        {
            return;
        }

        e.Handled = true;
        TryOpenFullscreenFromGesture(allMonitors: true, requireActiveWindow: false);
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateMainVideoGesturePopup();
    }

    private void Window_LocationChanged(object? sender, EventArgs e)
    {
        UpdateMainVideoGesturePopup();
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        UpdateMainVideoGesturePopup();
    }

    private void MainVideoHostBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateMainVideoGesturePopup();
    }

    private void UpdateMainVideoGesturePopup()
    {
        if (!IsLoaded)
        {
            return;
        }

        // The hit area is shown only when the video border is visible, larger than 4 px in each
        // dimension and the window is not minimized.
        var shouldAttachToVideo =
            WindowState != WindowState.Minimized &&
            MainVideoHostBorder.IsVisible &&
            MainVideoHostBorder.ActualWidth > 4 &&
            MainVideoHostBorder.ActualHeight > 4;

        if (!shouldAttachToVideo)
        {
            MainVideoGestureHitArea.Visibility = Visibility.Collapsed;
            return;
        }

        MainVideoGestureHitArea.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Needs a current path that exists. When the embedded player runs, its position, pause state,
    /// pixel size and layout tag (from the player, else read from the file) are captured before it
    /// is stopped, so the fullscreen window starts from the same point.
    /// </summary>
    private async Task OpenFullscreenAsync(bool allMonitors)
    {
        if (string.IsNullOrWhiteSpace(_currentVideoPath) || !File.Exists(_currentVideoPath))
        {
            StatusTextBlock.Text = "Open a video first.";
            return;
        }

        var shouldResumeMiniPlayer = _player.IsRunning;
        var startSeconds = 0d;
        var startPaused = false;
        int? initialVideoWidth = null;
        int? initialVideoHeight = null;
        string? initialDisplayLayoutJson = null;
        if (shouldResumeMiniPlayer)
        {
            var state = await _player.GetPlaybackStateAsync();
            startSeconds = Math.Max(state?.PositionSeconds ?? 0, 0);
            startPaused = state?.IsPaused ?? false;
            initialVideoWidth = state?.VideoWidth;
            initialVideoHeight = state?.VideoHeight;
            initialDisplayLayoutJson = await _player.GetMetadataTagValueAsync("trade_recorder_display_layout_v1");
            if (initialDisplayLayoutJson is null)
            {
                initialDisplayLayoutJson = MpvProcessService.TryReadMetadataTagFromFile(
                    _currentVideoPath,
                    "trade_recorder_display_layout_v1");
            }
            _player.Stop();
        }

        var currentBounds = GetCurrentMonitorBounds();
        // With allMonitors the window spans the virtual screen, but its controls always stay on
        // the monitor holding this window.
        var allBounds = allMonitors ? GetAllMonitorBounds() : currentBounds;
        var targetBounds = currentBounds;

        var window = new FullscreenVideoWindow(
            _currentVideoPath,
            bounds: allBounds,
            controlsBounds: targetBounds,
            startSeconds: startSeconds,
            startPaused: startPaused,
            startAllMonitors: allMonitors,
            initialVideoPixelWidth: initialVideoWidth,
            initialVideoPixelHeight: initialVideoHeight,
            recordingLayoutMetadataJson: initialDisplayLayoutJson,
            initialDrawingSessionSnapshot: string.Equals(_fullscreenDrawingSnapshotVideoPath, _currentVideoPath, StringComparison.OrdinalIgnoreCase)
                ? _fullscreenDrawingSnapshot
                : null)
        {
            Owner = this
        };

        var originalWindowState = WindowState;
        if (WindowState != WindowState.Minimized)
        {
            WindowState = WindowState.Minimized;
        }

        try
        {
            // ShowDialog blocks until the fullscreen window closes; the finally block restores
            // this window even if showing it throws.
            window.ShowDialog();
        }
        finally
        {
            if (WindowState == WindowState.Minimized)
            {
                // A window that was already minimized before fullscreen is brought back as Normal
                // rather than left minimized.
                WindowState = originalWindowState == WindowState.Minimized
                    ? WindowState.Normal
                    : originalWindowState;
            }

            Activate();
            UpdateMainVideoGesturePopup();
        }

        _suppressFullscreenGesturesUntilUtc = DateTime.UtcNow.Add(FullscreenReentryCooldown);
        _fullscreenDrawingSnapshotVideoPath = _currentVideoPath;
        _fullscreenDrawingSnapshot = window.DrawingSessionSnapshot;

        // If nothing was playing before fullscreen, the embedded player stays stopped afterwards.
        if (!shouldResumeMiniPlayer)
        {
            return;
        }

        // Waits 650 ms after an all-monitor session and 180 ms otherwise before resuming at the
        // position and pause state reported by the fullscreen window.
        await Task.Delay(allMonitors ? 650 : 180);
        await StartPlaybackAsync(window.ResumePositionSeconds, window.ResumePaused, useSafeVideoPipeline: true);
    }

    private Rect GetCurrentMonitorBounds()
    {
        var handle = new WindowInteropHelper(this).Handle;
        var screen = WinForms.Screen.FromHandle(handle);
        // Screen bounds are in physical pixels and are converted to WPF units to match
        // GetAllMonitorBounds, whose SystemParameters values are already device-independent.
        return ConvertPixelsToDip(screen.Bounds);
    }

    private static Rect GetAllMonitorBounds()
    {
        return new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);
    }

    /// <summary>
    /// Example at 150% scaling: a 1920x1080 pixel screen maps to 1280x720. Without a composition
    /// target the pixel values are used unchanged.
    /// </summary>
    private Rect ConvertPixelsToDip(System.Drawing.Rectangle rectPixels)
    {
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget == null)
        {
            return new Rect(rectPixels.X, rectPixels.Y, rectPixels.Width, rectPixels.Height);
        }

        var matrix = source.CompositionTarget.TransformFromDevice;
        var topLeft = matrix.Transform(new Point(rectPixels.Left, rectPixels.Top));
        var bottomRight = matrix.Transform(new Point(rectPixels.Right, rectPixels.Bottom));
        return new Rect(topLeft, bottomRight);
    }

    private async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = await HandlePlaybackShortcutKeyAsync(e.Key);
    }

    private async void Window_KeyDownHandledToo(object sender, KeyEventArgs e)
    {
        if (e.Handled && !CanHandlePlaybackShortcutKey(e.Key))
        {
            return;
        }

        // Keeps Handled true if another control already set it, and adds it when a shortcut ran.
        e.Handled = await HandlePlaybackShortcutKeyAsync(e.Key) || e.Handled;
    }

    private void MainMpvHost_HostKeyPressed(object? sender, MpvHostKeyPressedEventArgs e)
    {
        if (!CanHandlePlaybackShortcutKey(e.Key))
        {
            return;
        }

        // Handled is set before the shortcut runs, since the action is queued on the dispatcher
        // and finishes later.
        e.Handled = true;
        _ = Dispatcher.InvokeAsync(async () => await HandlePlaybackShortcutKeyAsync(e.Key));
    }

    /// <summary>
    /// Up seeks back 10 s and Down forward 10 s; Left and Right step one frame. Returns false for
    /// other keys so they keep their normal routing.
    /// </summary>
    private async Task<bool> HandlePlaybackShortcutKeyAsync(Key key)
    {
        switch (key)
        {
            case Key.Space:
                if (ShouldRestartFromBeginningOnPlayRequest())
                {
                    await _player.SeekAbsoluteAsync(0);
                }

                await _player.TogglePauseAsync();
                await RefreshPlaybackStateAsync();
                return true;
            case Key.Left:
                await PerformFrameStepAsync(forward: false);
                return true;
            case Key.Right:
                await PerformFrameStepAsync(forward: true);
                return true;
            case Key.Up:
                await PerformSeekRelativeAsync(-10);
                return true;
            case Key.Down:
                await PerformSeekRelativeAsync(10);
                return true;
            case Key.F11:
                await OpenFullscreenAsync(allMonitors: false);
                return true;
            default:
                return false;
        }
    }

    private static bool CanHandlePlaybackShortcutKey(Key key)
    {
        // Must list the same keys as HandlePlaybackShortcutKeyAsync, since callers mark keys
        // handled from this check before running the action.
        return key is Key.Space or Key.Left or Key.Right or Key.Up or Key.Down or Key.F11;
    }

    /// <summary>
    /// Marking the message handled stops normal dispatch, so while this window is active and
    /// visible these keys never reach focused controls; the action runs at Input priority.
    /// </summary>
    private void ComponentDispatcher_ThreadPreprocessMessage(ref MSG msg, ref bool handled)
    {
        if (handled || !IsVisible || !IsActive)
        {
            return;
        }

        if (!TryMapThreadShortcutKey(msg.message, msg.wParam, out var key))
        {
            return;
        }

        if (!CanHandlePlaybackShortcutKey(key))
        {
            return;
        }

        handled = true;
        _ = Dispatcher.InvokeAsync(
            async () => await HandlePlaybackShortcutKeyAsync(key),
            DispatcherPriority.Input);
    }

    /// <summary>
    /// Key-down messages are mapped from their virtual key; a character message maps only for the
    /// space character, so a space arriving as text still toggles playback.
    /// </summary>
    private static bool TryMapThreadShortcutKey(int message, nint wParam, out Key key)
    {
        key = Key.None;

        switch (message)
        {
            case 0x0100: // WM_KEYDOWN
            case 0x0104: // WM_SYSKEYDOWN
                key = KeyInterop.KeyFromVirtualKey(wParam.ToInt32());
                return key != Key.None;
            case 0x0102: // WM_CHAR
                if (wParam.ToInt32() == 32) // VK_SPACE
                {
                    key = Key.Space;
                    return true;
                }
                break;
        }

        return false;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (files == null || files.Length == 0)
        {
            return;
        }

        // Only the first dropped file is tried.
        await LoadAndPlayVideoAsync(files[0]);
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// One format is used for both parts: a duration of an hour or more forces hours on the
    /// position too, for example 125 s of 3725 s gives "00:02:05 / 01:02:05". With no duration yet,
    /// "02:05 / --:--" is shown.
    /// </summary>
    private static string BuildPlaybackTimeText(double positionSeconds, double durationSeconds)
    {
        var useHourFormat = durationSeconds >= 3600;
        var positionText = FormatTime(positionSeconds, forceHourFormat: useHourFormat);
        if (durationSeconds > 0)
        {
            var durationText = FormatTime(durationSeconds, forceHourFormat: useHourFormat);
            return $"{positionText} / {durationText}";
        }

        return $"{positionText} / {(useHourFormat ? "--:--:--" : "--:--")}";
    }

    /// <summary>
    /// Negative input shows as zero; hours come from TotalHours, so a 25-hour span reads "25:00:00"
    /// rather than wrapping.
    /// </summary>
    private static string FormatTime(double seconds, bool forceHourFormat = false)
    {
        if (seconds < 0)
        {
            seconds = 0;
        }

        var ts = TimeSpan.FromSeconds(seconds);
        if (!forceHourFormat && ts.TotalHours < 1)
        {
            return $"{ts.Minutes:00}:{ts.Seconds:00}";
        }

        return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
    }

    /// <summary>
    /// Maps the pointer to a value over the usable track, which is the track width minus the thumb,
    /// with x measured from the thumb centre at the start. Example: track at 0, width 300, thumb
    /// 10, x 150: x = 145, width 290, ratio 0.5, so a 0..120 slider gets 60.
    /// </summary>
    private void SetSeekSliderValueFromPoint(Point point)
    {
        if (_durationSeconds <= 0 || SeekSlider.ActualWidth <= 0)
        {
            return;
        }

        // Ensures the template exists so PART_Track can be found; without it the full slider width
        // is used.
        SeekSlider.ApplyTemplate();

        var x = point.X;
        var trackWidth = SeekSlider.ActualWidth;
        if (SeekSlider.Template.FindName("PART_Track", SeekSlider) is System.Windows.Controls.Primitives.Track track)
        {
            var trackOrigin = track.TransformToAncestor(SeekSlider).Transform(new Point(0, 0));
            var thumbWidth = track.Thumb?.ActualWidth ?? 0;
            trackWidth = Math.Max(track.ActualWidth - thumbWidth, 1);
            x -= trackOrigin.X + (thumbWidth / 2);
        }

        var ratio = x / Math.Max(trackWidth, 1);
        ratio = Math.Min(Math.Max(ratio, 0), 1);

        var newValue = SeekSlider.Minimum + ((SeekSlider.Maximum - SeekSlider.Minimum) * ratio);
        SeekSlider.Value = newValue;
    }

    /// <summary>
    /// Returns at once; the lookup and loading run without being awaited by the caller.
    /// </summary>
    public void HandleExternalLaunch(string? requestedPath)
    {
        _ = HandleExternalLaunchAsync(requestedPath);
    }

    private async Task HandleExternalLaunchAsync(string? requestedPath)
    {
        BringWindowToFront();

        var launchPath = ResolveExternalLaunchPath(requestedPath);
        if (string.IsNullOrWhiteSpace(launchPath))
        {
            return;
        }

        await LoadAndPlayVideoAsync(launchPath);
    }

    private void BringWindowToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Show();
        Activate();
        // Setting Topmost and clearing it again lifts the window above other windows without
        // leaving it pinned on top.
        Topmost = true;
        Topmost = false;
        RestorePlaybackFocus();
    }

    /// <summary>
    /// Deferred with BeginInvoke so focus is set after the current input and layout work. Focus
    /// goes to the native host handle when one exists, so keys typed over the video reach the
    /// host's key event.
    /// </summary>
    private void RestorePlaybackFocus()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsLoaded || !IsVisible)
            {
                return;
            }

            Activate();
            Focus();
            Keyboard.Focus(this);
            if (MainMpvHost.HostHandle != IntPtr.Zero)
            {
                SetFocus(MainMpvHost.HostHandle);
            }
        }));
    }

    /// <summary>
    /// Tries candidates in a fixed order and returns the first that passes TryNormalizeMediaPath.
    /// For a prefixed JSON payload: LaunchPath, whole RawArgs, whole CommandLine, tab-separated
    /// RawArgs tokens, then quoted CommandLine strings. For any payload: whole text, tab tokens,
    /// quoted strings, then the embedded drive-path pattern. Returns null when nothing matches.
    /// </summary>
    private static string? ResolveExternalLaunchPath(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        var raw = payload.Trim();
        if (TryParseJsonLaunchPayload(raw, out var jsonPayload))
        {
            if (TryNormalizeMediaPath(jsonPayload.LaunchPath, out var normalizedJsonLaunchPath))
            {
                return normalizedJsonLaunchPath;
            }

            if (TryNormalizeMediaPath(jsonPayload.RawArgs, out var normalizedRawArgsPath))
            {
                return normalizedRawArgsPath;
            }

            if (TryNormalizeMediaPath(jsonPayload.CommandLine, out var normalizedCommandLinePath))
            {
                return normalizedCommandLinePath;
            }

            foreach (var token in jsonPayload.RawArgs.Split('\t', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (TryNormalizeMediaPath(token, out var normalizedTokenPath))
                {
                    return normalizedTokenPath;
                }
            }

            foreach (var token in ExtractQuotedStrings(jsonPayload.CommandLine))
            {
                if (TryNormalizeMediaPath(token, out var normalizedQuotedPath))
                {
                    return normalizedQuotedPath;
                }
            }
        }

        if (TryNormalizeMediaPath(raw, out var normalizedRawPath))
        {
            return normalizedRawPath;
        }

        foreach (var token in raw.Split('\t', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (TryNormalizeMediaPath(token, out var normalizedTabPath))
            {
                return normalizedTabPath;
            }
        }

        // Example: for "\"C:\v\a.mp4\" --x" the whole text fails because its extension runs on to
        // " --x", but the quoted value C:\v\a.mp4 is accepted.
        var pathMatches = Regex.Matches(raw, "\"(?<value>[^\"]+)\"");
        foreach (Match match in pathMatches)
        {
            if (TryNormalizeMediaPath(match.Groups["value"].Value, out var normalized))
            {
                return normalized;
            }
        }

        var embeddedWindowsPath = EmbeddedWindowsPathRegex.Match(raw);
        if (embeddedWindowsPath.Success && TryNormalizeMediaPath(embeddedWindowsPath.Groups["path"].Value, out var normalizedEmbeddedWindowsPath))
        {
            return normalizedEmbeddedWindowsPath;
        }

        return null;
    }

    /// <summary>
    /// Accepts only listed video extensions. A path that exists, or a rooted path that does not, is
    /// returned; a relative path that does not exist is rejected.
    /// </summary>
    private static bool TryNormalizeMediaPath(string? raw, out string normalizedPath)
    {
        normalizedPath = string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var value = raw.Trim().Trim('"');

        // Some callers may already pass extended-length paths.
        if (value.StartsWith("\\\\?\\", StringComparison.Ordinal))
        {
            value = value[4..];
        }

        // Accept simple file URIs even if they are not strongly normalized.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            value = uri.LocalPath;
        }

        var extension = Path.GetExtension(value);
        if (!VideoExtensions.Contains(extension))
        {
            return false;
        }

        if (File.Exists(value))
        {
            normalizedPath = value;
            return true;
        }

        // Return the rooted path even if missing; upstream file-existence checks will still fail cleanly.
        if (Path.IsPathRooted(value))
        {
            normalizedPath = value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Needs the exact ordinal prefix and non-blank JSON after it; any deserialization error
    /// returns false, and a JSON null still returns true with an empty payload.
    /// </summary>
    private static bool TryParseJsonLaunchPayload(string rawPayload, out ExternalLaunchPayload payload)
    {
        payload = new ExternalLaunchPayload();

        const string prefix = "TMOPEN:";
        if (!rawPayload.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        var jsonText = rawPayload[prefix.Length..];
        if (string.IsNullOrWhiteSpace(jsonText))
        {
            return false;
        }

        try
        {
            payload = JsonSerializer.Deserialize<ExternalLaunchPayload>(jsonText) ?? new ExternalLaunchPayload();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Property names are matched exactly by the default serializer settings; keys absent from the
    /// JSON leave the empty-string defaults, which later checks reject.
    /// </summary>
    private sealed class ExternalLaunchPayload
    {
        public string LaunchPath { get; set; } = string.Empty;
        public string RawArgs { get; set; } = string.Empty;
        public string CommandLine { get; set; } = string.Empty;
    }

    /// <summary>
    /// Yields each non-empty text between a pair of double quotes, in order; blank input yields
    /// nothing.
    /// </summary>
    private static IEnumerable<string> ExtractQuotedStrings(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            yield break;
        }

        var matches = Regex.Matches(raw, "\"(?<value>[^\"]+)\"");
        foreach (Match match in matches)
        {
            if (match.Success)
            {
                yield return match.Groups["value"].Value;
            }
        }
    }
}
