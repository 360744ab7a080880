/*
 * Plays a video full screen through an mpv process, with a bottom controls popup, a drawing
 * toolbar and an owned drawing overlay window. The constructor sets the video path, start point
 * and bounds, resolves the video's pixel size, reads the recording layout and wires four
 * dispatcher timers plus keyboard hooks. OnLoaded then starts playback for the current scope and
 * starts the timers. Every 500 ms, RefreshPlaybackStateAsync copies mpv's reported state into the
 * fields that drive the buttons, time text and seek slider. Keyboard shortcuts arrive through
 * several routes, and each ends in HandlePlaybackShortcutKeyAsync. Closing is deferred: OnClosing
 * cancels the first close, ShutdownAndCloseAsync stops playback and captures resume values and
 * drawings, then it closes again with _allowClose set.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TradeMetricsApp.Controls;
using TradeMetricsApp.Services;

namespace TradeMetricsPlayer;

public partial class FullscreenVideoWindow : Window
{
    /// <summary>
    /// The main mpv instance; sparse mirror windows are given its CurrentMpvPath.
    /// </summary>
    private readonly MpvProcessService _player = new();
    private readonly string _videoPath;
    private readonly DrawingOverlayWindow _drawingOverlayWindow = new();
    private Rect _windowBounds;
    /// <summary>
    /// Holds the controlsBounds argument, not the initial window bounds.
    /// </summary>
    private readonly Rect _singleMonitorBounds;
    /// <summary>
    /// The whole virtual screen in DIP, taken once at construction.
    /// </summary>
    private readonly Rect _allMonitorsBounds;
    private Rect _bestFitAllMonitorsBounds;
    private bool _hasBestFitAllMonitorsBounds;
    /// <summary>
    /// Set by the sparse placement search when it rejects a placement; it holds the union of the
    /// screens that placement would have used.
    /// </summary>
    private Rect? _nonSparsePlacementOverrideBounds;
    private readonly double _startSeconds;
    private readonly bool _startPaused;
    private readonly DispatcherTimer _pollTimer;
    private readonly DispatcherTimer _controlsHideTimer;
    private readonly DispatcherTimer _realtimeSeekTimer;
    private readonly DispatcherTimer _drawingFadeTimer;
    private FullscreenDrawingSessionSnapshot? _initialDrawingSessionSnapshot;
    /// <summary>
    /// _shutdownInProgress guards against re-entering the shutdown. _shutdownCompleted and
    /// _allowClose let OnClosing pass the final close through.
    /// </summary>
    private bool _shutdownInProgress;
    private bool _shutdownCompleted;
    private bool _allowClose;
    private bool _isUserDraggingSeek;
    private bool _isRealtimeSeekInFlight;
    private bool _hasPendingRealtimeSeek;
    private double _pendingRealtimeSeekSeconds;
    /// <summary>
    /// Set while RefreshPlaybackStateAsync writes the slider, so SeekSlider_ValueChanged does not
    /// treat that write as a user seek.
    /// </summary>
    private bool _suppressSliderCallback;
    private bool _areControlsVisible = true;
    private bool _isMouseOverControls;
    private bool _isMouseOverDrawingToolbar;
    private DateTime _lastInteractionUtc = DateTime.UtcNow;
    private DateTime _ignoreWindowClicksUntilUtc = DateTime.MinValue;
    private const double ControlsHeight = 94;
    private double _controlsLeft = 8;
    private double _controlsWidth = 680;
    private Rect? _controlsTargetBounds;
    private double _durationSeconds;
    private double _positionSeconds;
    private double _speed = 1.0;
    private bool _isPaused;
    private bool _isAllMonitorsMode;
    private bool _screenEfficiencyModeEnabled = true;
    private readonly List<SparseFullscreenMirrorWindow> _sparseMirrorWindows = new();
    private int _videoPixelWidth;
    private int _videoPixelHeight;
    private bool _disableSparseMultiInstancePlayback;
    private int? _preferredMonitorCount;
    private double? _preferredCanvasAspect;
    private bool _preferredCompactLayout;
    private bool _preferVerticalTwoScreenFallback;
    private RecordingLayoutInfo? _recordingLayout;
    private CropPixels? _activeMainCrop;
    private readonly List<FadingDrawStroke> _drawingStrokes = new();
    private FadingDrawStroke? _activeLeftDrawStroke;
    private FadingDrawStroke? _activeRightDrawStroke;
    private bool _leftDrawPending;
    private bool _rightDrawPending;
    private Point _leftDrawStartPoint;
    private Point _rightDrawStartPoint;
    private DrawingToolSettings? _leftPendingToolSettings;
    private DrawingToolSettings? _rightPendingToolSettings;
    private Color _selectedDrawingColor = Colors.Orange;
    /// <summary>
    /// The default thickness matches DrawStrokeThicknessDip.
    /// </summary>
    private double _selectedDrawingThicknessDip = DrawStrokeThicknessDip;
    private TimeSpan _selectedDrawingFadeLifetime = TimeSpan.FromMinutes(1);
    private DrawingShapeKind _selectedDrawingShape;
    private SparseFullscreenMirrorWindow? _lastDrawingMirrorWindow;
    private DateTime _lastLocalDrawingCreatedUtc = DateTime.MinValue;
    private DateTime _lastDrawingOverlayRefreshUtc = DateTime.MinValue;
    private DateTime _lastDrawingToolbarRefreshUtc = DateTime.MinValue;
    private Rect? _drawingToolbarTargetBounds;
    private DateTime _lastControllerTopEdgeHoverUtc = DateTime.MinValue;
    private DateTime _lastControllerBottomEdgeHoverUtc = DateTime.MinValue;
    private const double DrawStartThresholdDip = 5.0;
    private const double DrawStrokeThicknessDip = 5.0;

    /// <summary>
    /// Used to move keyboard focus to the mpv host's native window after WPF focus has been set.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr SetFocus(IntPtr hWnd);

    /// <summary>
    /// The three public results are written in PrepareForClose, so they are only meaningful after
    /// the window has closed.
    /// </summary>
    public double ResumePositionSeconds { get; private set; }
    public bool ResumePaused { get; private set; }
    public FullscreenDrawingSessionSnapshot? DrawingSessionSnapshot { get; private set; }

    /// <summary>
    /// A null mpvPath leaves the mpv lookup to the service.
    /// </summary>
    public FullscreenVideoWindow(string videoPath, Rect bounds, Rect controlsBounds, double startSeconds = 0, bool startPaused = false, bool startAllMonitors = false, int? initialVideoPixelWidth = null, int? initialVideoPixelHeight = null, string? recordingLayoutMetadataJson = null, FullscreenDrawingSessionSnapshot? initialDrawingSessionSnapshot = null, string? mpvPath = null)
    {
        InitializeComponent();
        // Registered with handledEventsToo set to true, so shortcut keys are still seen after a
        // child control has marked them handled.
        AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(Window_KeyDownHandledToo), true);

        _videoPath = videoPath;
        _windowBounds = bounds;
        _singleMonitorBounds = controlsBounds;
        _allMonitorsBounds = new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);
        _bestFitAllMonitorsBounds = _allMonitorsBounds;
        _isAllMonitorsMode = startAllMonitors;
        // A negative start time is clamped to 0.
        _startSeconds = Math.Max(startSeconds, 0);
        _startPaused = startPaused;
        _videoPixelWidth = Math.Max(initialVideoPixelWidth ?? 0, 0);
        _videoPixelHeight = Math.Max(initialVideoPixelHeight ?? 0, 0);

        // The stream info read from the file supplies any missing width or height, and the codec
        // name used just below.
        var fallbackStreamInfo = MpvProcessService.TryReadPrimaryVideoStreamInfo(videoPath);
        if (_videoPixelWidth <= 0)
        {
            _videoPixelWidth = Math.Max(fallbackStreamInfo?.Width ?? 0, 0);
        }

        if (_videoPixelHeight <= 0)
        {
            _videoPixelHeight = Math.Max(fallbackStreamInfo?.Height ?? 0, 0);
        }

        _initialDrawingSessionSnapshot = initialDrawingSessionSnapshot;
        ApplyRecordingLayoutPreferences(recordingLayoutMetadataJson);
        // Sparse multi-instance playback is disabled when the recording spans more than one
        // display and the codec is AV1, compared case-insensitively.
        _disableSparseMultiInstancePlayback = _recordingLayout is { DisplayCount: > 1 } &&
            string.Equals(fallbackStreamInfo?.CodecName, "av1", StringComparison.OrdinalIgnoreCase);
        // The best-fit bounds are computed after the layout preferences are read, and before the
        // all-monitors target bounds are taken.
        UpdateBestFitAllMonitorsBounds();
        if (_isAllMonitorsMode)
        {
            _windowBounds = GetAllMonitorsTargetBounds();
        }
        ApplyWindowBounds(_windowBounds);

        _player.SetPreferredMpvPath(mpvPath);
        // Intervals: state poll every 500 ms, controls-hide check every 250 ms, realtime seek
        // every 100 ms, drawing fade every 40 ms.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _pollTimer.Tick += PollTimer_Tick;
        _controlsHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _controlsHideTimer.Tick += ControlsHideTimer_Tick;
        _realtimeSeekTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _realtimeSeekTimer.Tick += RealtimeSeekTimer_Tick;
        _drawingFadeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _drawingFadeTimer.Tick += DrawingFadeTimer_Tick;
        FullscreenHost.HostKeyPressed += FullscreenHost_HostKeyPressed;
        ComponentDispatcher.ThreadPreprocessMessage += ComponentDispatcher_ThreadPreprocessMessage;

        Loaded += OnLoaded;
        Closing += OnClosing;
        Closed += OnClosed;
        SizeChanged += Window_SizeChanged;
        LocationChanged += Window_LocationChanged;
    }

    /// <summary>
    /// Without mpv, or when playback fails to start, the window closes before any timer starts.
    /// That close goes through OnClosing and the async shutdown.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _drawingOverlayWindow.Owner = this;
        ConfigureControlsBarLayout();
        InitializeDrawingToolbarUi();

        UpdateMonitorScopeButtonLabel();

        if (!_player.HasMpv)
        {
            Close();
            return;
        }

        var startedSuccessfully = await StartPlaybackForCurrentScopeAsync(_startSeconds, _startPaused, _speed);
        if (!startedSuccessfully)
        {
            Close();
            return;
        }
        _pollTimer.Start();
        _controlsHideTimer.Start();
        _realtimeSeekTimer.Start();
        _drawingFadeTimer.Start();
        UpdateDrawingOverlayPopupPlacement();
        EnsureDrawingOverlayPopupVisible(forceReopen: true);
        ShowControls();
        await RefreshPlaybackStateAsync();
    }

    /// <summary>
    /// The first close request is cancelled and the shutdown starts. Further requests while it runs
    /// are cancelled too. After completion, or once _allowClose is set, the close goes through.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowClose || _shutdownCompleted)
        {
            return;
        }

        e.Cancel = true;
        if (_shutdownInProgress)
        {
            return;
        }

        _ = ShutdownAndCloseAsync();
    }

    /// <summary>
    /// The finally block makes sure cleanup runs and the window closes even if stopping playback
    /// throws.
    /// </summary>
    private async Task ShutdownAndCloseAsync()
    {
        if (_shutdownInProgress)
        {
            return;
        }

        _shutdownInProgress = true;
        try
        {
            // State is captured here, while the mirror windows still exist.
            PrepareForClose();
            StopSparseMirrorPlayback();

            _player.Stop();
            // Let mpv's video/audio output fully release before collapsing mirror windows.
            await Task.Delay(150);
            CloseSparseMirrorWindows();
            // A short pause after the mirrors close, before the final cleanup.
            await Task.Delay(60);
        }
        finally
        {
            FinalizeCloseCleanup();
            _shutdownCompleted = true;
            _allowClose = true;
            // Background priority runs the real Close after the current work, and OnClosing then
            // lets it through because _allowClose is set.
            Dispatcher.BeginInvoke(new Action(Close), DispatcherPriority.Background);
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // This covers closes that skip the async path, which has already captured the resume
        // values and the drawings while the mirrors still existed.
        if (!_shutdownCompleted)
        {
            PrepareForClose();
        }

        // After the async path this runs a second time; by then the mirror list is already empty.
        FinalizeCloseCleanup();
        _shutdownCompleted = true;
    }

    private void PrepareForClose()
    {
        ComponentDispatcher.ThreadPreprocessMessage -= ComponentDispatcher_ThreadPreprocessMessage;
        FullscreenHost.HostKeyPressed -= FullscreenHost_HostKeyPressed;
        _pollTimer.Stop();
        _controlsHideTimer.Stop();
        _realtimeSeekTimer.Stop();
        _drawingFadeTimer.Stop();
        // The resume position is clamped to 0 or more, and the drawing snapshot is captured before
        // any window is torn down.
        ResumePositionSeconds = Math.Max(_positionSeconds, 0);
        ResumePaused = _isPaused;
        DrawingSessionSnapshot = CaptureDrawingSessionSnapshot();

        DrawingToolbarPopup.IsOpen = false;
        ControlsPopup.IsOpen = false;
    }

    private void FinalizeCloseCleanup()
    {
        try
        {
            _drawingOverlayWindow.Close();
        }
        catch
        {
            // Ignore overlay shutdown failures.
        }

        CloseSparseMirrorWindows();
        _player.Dispose();
    }

    private async void PollTimer_Tick(object? sender, EventArgs e)
    {
        await RefreshPlaybackStateAsync();
    }

    /// <summary>
    /// Each field is updated only when mpv reports a usable value: duration above 0, position at 0
    /// or more, a non-null pause flag, speed above 0. A null or partial state keeps the last known
    /// values.
    /// </summary>
    private async Task RefreshPlaybackStateAsync()
    {
        var state = await _player.GetPlaybackStateAsync();
        if (state is null)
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

        var videoDimensionsChanged = false;
        if (state.VideoWidth is { } reportedVideoWidth && reportedVideoWidth > 0 && reportedVideoWidth != _videoPixelWidth)
        {
            _videoPixelWidth = reportedVideoWidth;
            videoDimensionsChanged = true;
        }

        if (state.VideoHeight is { } reportedVideoHeight && reportedVideoHeight > 0 && reportedVideoHeight != _videoPixelHeight)
        {
            _videoPixelHeight = reportedVideoHeight;
            videoDimensionsChanged = true;
        }

        // The window is only resized for new video dimensions in all-monitors mode without a crop;
        // a cropped sparse window keeps its screen bounds.
        if (videoDimensionsChanged)
        {
            UpdateBestFitAllMonitorsBounds();
            if (_isAllMonitorsMode && !_activeMainCrop.HasValue)
            {
                ApplyWindowBounds(GetAllMonitorsTargetBounds());
                ConfigureControlsBarLayout();
            }
        }

        // A paused video at its end shows "Replay" because the next play request seeks to 0 first.
        PlayPauseButton.Content = _isPaused
            ? (ShouldRestartFromBeginningOnPlayRequest() ? "Replay" : "Play")
            : "Pause";
        SpeedTextBlock.Text = $"{_speed:0.##}x";
        TimeTextBlock.Text = BuildPlaybackTimeText(_positionSeconds, _durationSeconds);

        // The slider is left alone while the user drags it, and for unknown durations.
        if (!_isUserDraggingSeek && _durationSeconds > 0)
        {
            _suppressSliderCallback = true;
            SeekSlider.Maximum = _durationSeconds;
            SeekSlider.Value = Math.Min(Math.Max(_positionSeconds, 0), _durationSeconds);
            _suppressSliderCallback = false;
        }
    }

    private async void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        MarkInteraction();
        if (ShouldRestartFromBeginningOnPlayRequest())
        {
            await SeekAbsoluteAllAsync(0);
        }

        await TogglePauseAllAsync();
        await RefreshPlaybackStateAsync();
        RestorePlaybackFocus();
    }

    /// <summary>
    /// True only when the video is paused, the duration is above 0.25 s, and the position is within
    /// 0.35 s of the end. For example, duration 60 and position 59.7 give 59.7 ≥ 59.65, so playback
    /// restarts.
    /// </summary>
    private bool ShouldRestartFromBeginningOnPlayRequest()
    {
        if (!_isPaused || _durationSeconds <= 0.25)
        {
            return false;
        }

        return _positionSeconds >= (_durationSeconds - 0.35);
    }

    private async void SeekBack_Click(object sender, RoutedEventArgs e)
    {
        await PerformSeekRelativeAsync(-10);
        RestorePlaybackFocus();
    }

    private async void FrameBack_Click(object sender, RoutedEventArgs e)
    {
        await PerformFrameStepAsync(false);
        RestorePlaybackFocus();
    }

    private async void SeekForward_Click(object sender, RoutedEventArgs e)
    {
        await PerformSeekRelativeAsync(10);
        RestorePlaybackFocus();
    }

    private async void FrameForward_Click(object sender, RoutedEventArgs e)
    {
        await PerformFrameStepAsync(true);
        RestorePlaybackFocus();
    }

    private void ToggleMonitorScope_Click(object sender, RoutedEventArgs e)
    {
        _ = ToggleMonitorScopeAsync();
        RestorePlaybackFocus();
    }

    private async void SpeedButton_Click(object sender, RoutedEventArgs e)
    {
        // The speed comes from the button's Tag string, parsed with the invariant culture. For
        // example, "1.5" becomes 1.5; zero, negative or unparsable tags are ignored.
        if (sender is not FrameworkElement button || button.Tag is not string speedTag)
        {
            return;
        }

        if (!double.TryParse(speedTag, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed) || speed <= 0)
        {
            return;
        }

        MarkInteraction();
        await SetSpeedAllAsync(speed);
        await RefreshPlaybackStateAsync();
        RestorePlaybackFocus();
    }

    /// <summary>
    /// Subtree capture keeps the drag tracking when the pointer leaves the slider. Marking the
    /// event handled stops the slider's own click handling, and the value jumps straight to the
    /// pointer.
    /// </summary>
    private void SeekSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        MarkInteraction();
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
        // Any queued drag value is dropped before the final absolute seek, so it cannot be applied
        // after that seek.
        _hasPendingRealtimeSeek = false;
        await SeekAbsoluteAllAsync(SeekSlider.Value);
        Mouse.Capture(null);
        _isUserDraggingSeek = false;
        MarkInteraction();
        await RefreshPlaybackStateAsync();
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture ends the drag without a final seek.
    /// </summary>
    private void SeekSlider_LostMouseCapture(object? sender, MouseEventArgs e)
    {
        if (!_isUserDraggingSeek)
        {
            return;
        }

        _isUserDraggingSeek = false;
        _hasPendingRealtimeSeek = false;
    }

    /// <summary>
    /// While dragging, each value change queues a realtime seek and previews the time text without
    /// waiting for mpv.
    /// </summary>
    private void SeekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressSliderCallback || !_isUserDraggingSeek || _durationSeconds <= 0)
        {
            return;
        }

        MarkInteraction();
        QueueRealtimeSeek(SeekSlider.Value);
        TimeTextBlock.Text = BuildPlaybackTimeText(SeekSlider.Value, _durationSeconds);
    }

    /// <summary>
    /// Hour format applies to both halves once the duration reaches one hour, so the two halves
    /// match. For example, position 3725 and duration 4000 give "01:02:05 / 01:06:40".
    /// </summary>
    private static string BuildPlaybackTimeText(double positionSeconds, double durationSeconds)
    {
        var forceHourFormat = durationSeconds >= 3600;

        if (durationSeconds > 0)
        {
            return $"{FormatTime(positionSeconds, forceHourFormat)} / {FormatTime(durationSeconds, forceHourFormat)}";
        }

        return $"{FormatTime(positionSeconds, forceHourFormat)} / {(forceHourFormat ? "--:--:--" : "--:--")}";
    }

    /// <summary>
    /// Hours come from TotalHours, so they do not wrap at a day: 90000 seconds gives "25:00:00".
    /// </summary>
    private static string FormatTime(double seconds, bool forceHourFormat = false)
    {
        if (seconds < 0)
        {
            seconds = 0;
        }

        var time = TimeSpan.FromSeconds(seconds);
        if (!forceHourFormat && time.TotalHours < 1)
        {
            return $"{time.Minutes:00}:{time.Seconds:00}";
        }

        return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
    }

    /// <summary>
    /// Maps the pointer X onto the usable track width, which is the track minus the thumb, measured
    /// from the thumb's centre. For example, a track at X 10 that is 400 wide with a 20-wide thumb
    /// leaves 380 usable; a click at 200 gives (200 − 20) / 380 ≈ 0.474, which is 47.4 on a 0–100
    /// slider.
    /// </summary>
    private void SetSeekSliderValueFromPoint(Point point)
    {
        if (_durationSeconds <= 0 || SeekSlider.ActualWidth <= 0)
        {
            return;
        }

        // Applying the template makes sure PART_Track can be found before the first layout pass.
        SeekSlider.ApplyTemplate();

        var clickX = point.X;
        var trackWidth = SeekSlider.ActualWidth;
        if (SeekSlider.Template.FindName("PART_Track", SeekSlider) is Track track)
        {
            var trackTopLeft = track.TransformToAncestor(SeekSlider).Transform(new Point(0, 0));
            var thumbWidth = track.Thumb?.ActualWidth ?? 0;
            trackWidth = Math.Max(track.ActualWidth - thumbWidth, 1);
            clickX -= trackTopLeft.X + thumbWidth / 2;
        }

        var ratio = clickX / Math.Max(trackWidth, 1);
        ratio = Math.Min(Math.Max(ratio, 0), 1);
        var newValue = SeekSlider.Minimum + ((SeekSlider.Maximum - SeekSlider.Minimum) * ratio);
        SeekSlider.Value = newValue;
    }

    private async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = await HandlePlaybackShortcutKeyAsync(e.Key);
    }

    private async void Window_KeyDownHandledToo(object sender, KeyEventArgs e)
    {
        // Keys already handled elsewhere are only taken over when they are playback shortcuts, and
        // an already-handled key stays handled.
        if (e.Handled && !CanHandlePlaybackShortcutKey(e.Key))
        {
            return;
        }

        e.Handled = await HandlePlaybackShortcutKeyAsync(e.Key) || e.Handled;
    }

    private void FullscreenHost_HostKeyPressed(object? sender, MpvHostKeyPressedEventArgs e)
    {
        if (!CanHandlePlaybackShortcutKey(e.Key))
        {
            return;
        }

        // The key is marked handled right away, before the queued async shortcut work runs.
        e.Handled = true;
        _ = Dispatcher.InvokeAsync(async () => await HandlePlaybackShortcutKeyAsync(e.Key));
    }

    /// <summary>
    /// Every key counts as an interaction. Escape returns true at once without awaiting the
    /// shutdown. Left and Right step one frame, and Down and Up seek 10 s back or forward.
    /// </summary>
    private async Task<bool> HandlePlaybackShortcutKeyAsync(Key key)
    {
        MarkInteraction();
        if (key == Key.Escape)
        {
            _ = ShutdownAndCloseAsync();
            return true;
        }

        if (key == Key.Space)
        {
            if (ShouldRestartFromBeginningOnPlayRequest())
            {
                await SeekAbsoluteAllAsync(0);
            }

            await TogglePauseAllAsync();
            await RefreshPlaybackStateAsync();
            return true;
        }

        if (key == Key.Left)
        {
            await PerformFrameStepAsync(false);
            return true;
        }

        if (key == Key.Right)
        {
            await PerformFrameStepAsync(true);
            return true;
        }

        if (key == Key.Down)
        {
            await PerformSeekRelativeAsync(-10);
            return true;
        }

        if (key == Key.Up)
        {
            await PerformSeekRelativeAsync(10);
            return true;
        }

        return false;
    }

    private static bool CanHandlePlaybackShortcutKey(Key key)
    {
        return key == Key.Escape ||
            key == Key.Space ||
            key == Key.Left ||
            key == Key.Up ||
            key == Key.Right ||
            key == Key.Down;
    }

    private void ComponentDispatcher_ThreadPreprocessMessage(ref MSG msg, ref bool handled)
    {
        // Keys are only intercepted while this window is visible and active, and not already
        // handled by another hook.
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

        // The preprocess hook fires before the key message reaches the window/controls input system.
        // This prevents another WPF control (or the mpv host) from consuming input before our shortcut handling.
        handled = true;
        _ = Dispatcher.InvokeAsync(
            async () => await HandlePlaybackShortcutKeyAsync(key),
            DispatcherPriority.Input);
    }

    /// <summary>
    /// Key-down and system-key-down messages are mapped through the virtual-key code. A character
    /// message only maps when it is a space.
    /// </summary>
    private static bool TryMapThreadShortcutKey(int message, IntPtr wParam, out Key key)
    {
        key = Key.None;

        switch (message)
        {
            case 0x0100: // WM_KEYDOWN
            case 0x0104: // WM_SYSKEYDOWN
            {
                key = KeyInterop.KeyFromVirtualKey(wParam.ToInt32());
                return key != Key.None;
            }
            case 0x0102: // WM_CHAR
            {
                if (wParam.ToInt32() == (int)' ')
                {
                    key = Key.Space;
                    return true;
                }

                break;
            }
        }

        return false;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        MarkInteraction();
        _ = ShutdownAndCloseAsync();
    }

    private void RestorePlaybackFocus()
    {
        // Input priority lets pending input settle first. Focus is then given to the WPF window
        // and after that to the mpv host's native handle, if it exists.
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsLoaded || !IsVisible)
            {
                return;
            }

            Activate();
            Focus();
            Keyboard.Focus(this);

            if (FullscreenHost.HostHandle != IntPtr.Zero)
            {
                SetFocus(FullscreenHost.HostHandle);
            }
        }, DispatcherPriority.Input);
    }
}
