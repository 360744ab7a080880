/*
 * Shows a borderless, topmost window that covers a given screen rectangle and hosts an mpv player
 * playing a cropped, muted video with no on-screen controls, and forwards playback commands to
 * that player. A separate overlay window keeps its bounds in line with this window and holds a
 * canvas for shapes drawn with either mouse button. Two input paths feed the same per-button
 * pending and active stroke state: WPF mouse events on this window, and a 40 ms timer that polls
 * the global cursor and buttons. The same timer fades and removes expiring strokes. Pressing both
 * buttons raises ExitRequested. Call ShowAndStartAsync after construction; closing stops the
 * timer, closes the overlay and disposes the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TradeMetricsApp.Controls;
using TradeMetricsApp.Services;
using Forms = System.Windows.Forms;

namespace TradeMetricsApp;

internal sealed class SparseFullscreenMirrorWindow : Window
{
    /// <summary>
    /// Fade lifetime for the fallback settings used when no settings provider was passed to the
    /// constructor.
    /// </summary>
    private static readonly TimeSpan OrangeDrawLifetime = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan GreenDrawLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Constructor inputs kept until ShowAndStartAsync hands them to the player and positions the
    /// window.
    /// </summary>
    private readonly string _videoPath;
    private readonly Rect _bounds;
    private readonly CropPixels _crop;
    private readonly string _mpvPath;
    private readonly MpvProcessService _player = new();
    /// <summary>
    /// Supplies the native handle that mpv renders into. The handle can still be zero right after
    /// Show, which is why WaitForHostReadyAsync polls it.
    /// </summary>
    private readonly MpvHostControl _host = new();
    private readonly Grid _rootGrid;
    /// <summary>
    /// Strokes are added only to this window's canvas and never to _rootGrid. Its bounds follow
    /// this window through UpdateBounds and EnsureVisible.
    /// </summary>
    private readonly DrawingOverlayWindow _drawingOverlayWindow = new();
    /// <summary>
    /// Kept in creation order, then restore order. UndoLastDrawing removes the last entry, and the
    /// timer walks the list to fade strokes.
    /// </summary>
    private readonly List<FadingDrawStroke> _drawingStrokes = new();
    private readonly DispatcherTimer _drawingTimer;
    /// <summary>
    /// Non-null while a drag with that button has passed the start threshold and is still reshaping
    /// its shape. EndDrawStroke and CancelPendingAndActiveDrawStrokes reset it to null.
    /// </summary>
    private FadingDrawStroke? _activeLeftDrawStroke;
    private FadingDrawStroke? _activeRightDrawStroke;
    /// <summary>
    /// True between a button press and either the drag reaching DrawStartThresholdDip or the button
    /// being released.
    /// </summary>
    private bool _leftDrawPending;
    private bool _rightDrawPending;
    private Point _leftDrawStartPoint;
    private Point _rightDrawStartPoint;
    /// <summary>
    /// Captured at press time, so a settings change during the drag does not affect the stroke
    /// being drawn.
    /// </summary>
    private DrawingToolSettings? _leftPendingToolSettings;
    private DrawingToolSettings? _rightPendingToolSettings;
    private readonly Func<DrawingToolSettings>? _drawingSettingsProvider;
    /// <summary>
    /// Button states seen on the previous timer poll. Only a change from released to pressed starts
    /// a pending stroke, so a held button does not start one again on every tick.
    /// </summary>
    private bool _lastPolledLeftPressed;
    private bool _lastPolledRightPressed;
    /// <summary>
    /// MinValue makes the first throttle check pass at once.
    /// </summary>
    private DateTime _lastDrawingOverlayRefreshUtc = DateTime.MinValue;
    private DateTime _lastTopEdgeHoverNotifiedUtc = DateTime.MinValue;
    private DateTime _lastBottomEdgeHoverNotifiedUtc = DateTime.MinValue;
    /// <summary>
    /// Minimum distance in DIP from the press point before a shape is created. A plain click, or
    /// the two-button exit chord, therefore leaves nothing on the canvas.
    /// </summary>
    private const double DrawStartThresholdDip = 5;
    private const double DrawStrokeThicknessDip = 5;

    public event Action? ExitRequested;
    /// <summary>
    /// Raised with the creation time only when a new stroke is created from mouse input. Strokes
    /// rebuilt from a snapshot do not raise it.
    /// </summary>
    public event Action<SparseFullscreenMirrorWindow, DateTime>? DrawingCreated;
    /// <summary>
    /// Both hover events carry this window's Left, Top and actual size, with width and height
    /// raised to at least 1.
    /// </summary>
    public event Action<Rect>? TopEdgeHoverRequested;
    public event Action<Rect>? BottomEdgeHoverRequested;

    /// <summary>
    /// Sets up the window and wires its events but does not show it. Overlay calls made before the
    /// window is visible and sized return early, so the Loaded handler and ShowAndStartAsync open
    /// the overlay later.
    /// </summary>
    public SparseFullscreenMirrorWindow(string videoPath, Rect bounds, CropPixels crop, string mpvPath, Func<DrawingToolSettings>? drawingSettingsProvider = null)
    {
        _videoPath = videoPath;
        _bounds = bounds;
        _crop = crop;
        _mpvPath = mpvPath;
        _drawingSettingsProvider = drawingSettingsProvider;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowInTaskbar = false;
        Topmost = true;
        Background = System.Windows.Media.Brushes.Black;
        _rootGrid = new Grid();
        _rootGrid.Children.Add(_host);
        Content = _rootGrid;

        // Position and size come straight from bounds. SizeChanged and LocationChanged then keep
        // the overlay's bounds in step with this window.
        Left = _bounds.Left;
        Top = _bounds.Top;
        Width = _bounds.Width;
        Height = _bounds.Height;
        PreviewMouseLeftButtonDown += MirrorWindow_PreviewMouseLeftButtonDown;
        PreviewMouseRightButtonDown += MirrorWindow_PreviewMouseRightButtonDown;
        PreviewMouseLeftButtonUp += MirrorWindow_PreviewMouseLeftButtonUp;
        PreviewMouseRightButtonUp += MirrorWindow_PreviewMouseRightButtonUp;
        MouseMove += MirrorWindow_MouseMove;
        Loaded += MirrorWindow_Loaded;
        SizeChanged += MirrorWindow_SizeChanged;
        LocationChanged += MirrorWindow_LocationChanged;

        // A 40 ms interval gives about 25 ticks per second for cursor polling and opacity updates.
        _drawingTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(40)
        };
        _drawingTimer.Tick += DrawingTimer_Tick;

        Closed += MirrorWindow_Closed;
    }

    /// <summary>
    /// Shows the window first so the host can get a native handle and the overlay can open, then
    /// starts mpv at startSeconds. Returns false, and closes the window, when the player reports
    /// that it did not start.
    /// </summary>
    public async Task<bool> ShowAndStartAsync(double startSeconds, bool startPaused, double speed = 1.0)
    {
        _player.SetPreferredMpvPath(_mpvPath);
        Show();
        Activate();
        EnsureDrawingOverlayPopupVisible(forceReopen: true);
        _drawingTimer.Start();

        // Waits at most about one second. If the handle is still zero after that, playback is
        // attempted with the zero handle anyway.
        await WaitForHostReadyAsync();
        var started = await _player.PlayAsync(
            _videoPath,
            _host.HostHandle,
            startSeconds,
            startPaused,
            new MpvPlayOptions
            {
                CropPixels = _crop,
                MuteAudio = true,
                ShowOsc = false,
                EnableInputBindings = false
            });

        // Close runs MirrorWindow_Closed, which stops the timer, closes the overlay and disposes
        // the player.
        if (!started)
        {
            Close();
            return false;
        }

        // The speed is set only when it differs from 1.0 by more than 0.0001. For example, 1.5 is
        // sent to the player, while 1.00005 is left at the default.
        if (Math.Abs(speed - 1.0) > 0.0001)
        {
            await _player.SetSpeedAsync(speed);
        }

        return true;
    }

    public Task<bool> TogglePauseAsync() => _player.TogglePauseAsync();

    public Task<bool> SeekRelativeAsync(double seconds) => _player.SeekRelativeAsync(seconds);

    public Task<bool> SeekAbsoluteAsync(double seconds) => _player.SeekAbsoluteAsync(seconds);

    public Task<bool> SetSpeedAsync(double speed) => _player.SetSpeedAsync(speed);

    public Task<bool> FrameStepForwardAsync() => _player.FrameStepForwardAsync();

    public Task<bool> FrameStepBackwardAsync() => _player.FrameStepBackwardAsync();

    public Task<MpvPlaybackState?> GetPlaybackStateAsync() => _player.GetPlaybackStateAsync();

    /// <summary>
    /// Stops the player only. The window, the overlay and any drawings stay as they are.
    /// </summary>
    public void StopPlayback() => _player.Stop();

    /// <summary>
    /// Cancels in-progress strokes before emptying the canvas and the list, so later mouse moves do
    /// not keep reshaping a shape that is no longer shown. The overlay is reopened only if it was
    /// already visible.
    /// </summary>
    public void ClearDrawingOverlay()
    {
        CancelPendingAndActiveDrawStrokes();
        _drawingOverlayWindow.DrawingCanvas.Children.Clear();
        _drawingStrokes.Clear();

        if (_drawingOverlayWindow.IsVisible)
        {
            EnsureDrawingOverlayPopupVisible(forceReopen: true);
        }
    }

    /// <summary>
    /// Takes every stroke's age against one shared timestamp so all ages are consistent. A stroke
    /// whose shape element does not match its kind yields null and is left out.
    /// </summary>
    public FullscreenDrawingWindowSnapshot ExportDrawingSnapshot()
    {
        var now = DateTime.UtcNow;
        var shapes = _drawingStrokes
            .Select(stroke => CreateShapeSnapshot(stroke, now))
            .Where(snapshot => snapshot != null)
            .Cast<FullscreenDrawingShapeSnapshot>()
            .ToList();

        return new FullscreenDrawingWindowSnapshot(shapes);
    }

    /// <summary>
    /// Replaces all drawings. The canvas is cleared even for a null or empty snapshot, so passing
    /// null simply clears everything. Restored strokes keep their age: a one-minute fading stroke
    /// exported at 40 s of age fades out about 20 s after it is restored. Shapes that fail
    /// validation are skipped.
    /// </summary>
    public void RestoreDrawingSnapshot(FullscreenDrawingWindowSnapshot? snapshot)
    {
        ClearDrawingOverlay();

        if (snapshot == null || snapshot.Shapes.Count == 0)
        {
            return;
        }

        var now = DateTime.UtcNow;
        foreach (var shapeSnapshot in snapshot.Shapes)
        {
            if (TryRestoreShapeSnapshot(shapeSnapshot, now, out var restored))
            {
                _drawingStrokes.Add(restored);
            }
        }

        if (_drawingStrokes.Count > 0)
        {
            EnsureDrawingOverlayPopupVisible(forceReopen: true);
            _drawingOverlayWindow.DrawingCanvas.InvalidateVisual();
        }
    }

    /// <summary>
    /// Stops the timer before tearing down the overlay, so no tick polls or fades against a closed
    /// overlay, then disposes the player.
    /// </summary>
    private void MirrorWindow_Closed(object? sender, EventArgs e)
    {
        _drawingTimer.Stop();
        _drawingOverlayWindow.Close();
        _drawingOverlayWindow.DrawingCanvas.Children.Clear();
        _drawingStrokes.Clear();
        _player.Dispose();
    }

    private void MirrorWindow_Loaded(object sender, RoutedEventArgs e)
    {
        EnsureDrawingOverlayPopupVisible(forceReopen: true);
    }

    private void MirrorWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateDrawingOverlayPopupPlacement();
    }

    private void MirrorWindow_LocationChanged(object? sender, EventArgs e)
    {
        UpdateDrawingOverlayPopupPlacement();
    }

    /// <summary>
    /// Polls up to 50 times at 20 ms intervals, returning as soon as the host has a non-zero
    /// handle.
    /// </summary>
    private async Task WaitForHostReadyAsync()
    {
        for (var i = 0; i < 50; i++)
        {
            if (_host.HostHandle != IntPtr.Zero)
            {
                return;
            }

            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Every press starts a pending stroke. If the other button is already held,
    /// TryRequestExitOnMouseChord cancels that stroke again and requests exit.
    /// </summary>
    private void MirrorWindow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        BeginPendingDrawStroke(isRightButton: false, e.GetPosition(this));
        if (_drawingStrokes.Count > 0)
        {
            EnsureDrawingOverlayPopupVisible(forceReopen: true);
        }
        TryRequestExitOnMouseChord(e);
    }

    private void MirrorWindow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        BeginPendingDrawStroke(isRightButton: true, e.GetPosition(this));
        if (_drawingStrokes.Count > 0)
        {
            EnsureDrawingOverlayPopupVisible(forceReopen: true);
        }
        TryRequestExitOnMouseChord(e);
    }

    /// <summary>
    /// Releasing a button only ends tracking for that button. The finished shape stays on the
    /// canvas and in _drawingStrokes.
    /// </summary>
    private void MirrorWindow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        EndDrawStroke(isRightButton: false);
    }

    private void MirrorWindow_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        EndDrawStroke(isRightButton: true);
    }

    /// <summary>
    /// Positions are relative to this window. While any stroke exists or is being drawn, the
    /// overlay is reopened at most once every 180 ms, measured from the last
    /// EnsureDrawingOverlayPopupVisible call.
    /// </summary>
    private void MirrorWindow_MouseMove(object sender, MouseEventArgs e)
    {
        var point = e.GetPosition(this);
        UpdateDrawingFromMouse(point, e.LeftButton == MouseButtonState.Pressed, e.RightButton == MouseButtonState.Pressed);
        TryNotifyTopEdgeHover(point);
        TryNotifyBottomEdgeHover(point);

        if ((_drawingStrokes.Count > 0 || _activeLeftDrawStroke != null || _activeRightDrawStroke != null) &&
            DateTime.UtcNow - _lastDrawingOverlayRefreshUtc > TimeSpan.FromMilliseconds(180))
        {
            EnsureDrawingOverlayPopupVisible(forceReopen: true);
        }
    }

    /// <summary>
    /// Reads the global Mouse state rather than the event's button, so pressing the second button
    /// while the first is held is enough. Handled stops the press from being routed further.
    /// </summary>
    private void TryRequestExitOnMouseChord(MouseButtonEventArgs e)
    {
        if (Mouse.LeftButton == MouseButtonState.Pressed && Mouse.RightButton == MouseButtonState.Pressed)
        {
            CancelPendingAndActiveDrawStrokes();
            e.Handled = true;
            ExitRequested?.Invoke();
        }
    }

    /// <summary>
    /// Polls input first, then fades. The list is walked backwards so RemoveAt does not skip the
    /// next entry. Opacity falls linearly: with a 60 s lifetime and 15 s elapsed it is 0.75.
    /// Strokes that do not fade, or have a zero lifetime, stay at full opacity. A fading stroke
    /// with a zero lifetime is removed on the next tick.
    /// </summary>
    private void DrawingTimer_Tick(object? sender, EventArgs e)
    {
        PollDrawingInputFromCursor();

        if (_drawingStrokes.Count == 0)
        {
            return;
        }

        var now = DateTime.UtcNow;

        for (var i = _drawingStrokes.Count - 1; i >= 0; i--)
        {
            var stroke = _drawingStrokes[i];
            var elapsed = now - stroke.CreatedUtc;

            if (stroke.FadeEnabled && elapsed >= stroke.Lifetime)
            {
                _drawingOverlayWindow.DrawingCanvas.Children.Remove(stroke.Shape);
                _drawingStrokes.RemoveAt(i);
                continue;
            }

            if (stroke.FadeEnabled && stroke.Lifetime.TotalMilliseconds > 0)
            {
                var opacity = 1.0 - (elapsed.TotalMilliseconds / stroke.Lifetime.TotalMilliseconds);
                stroke.Shape.Opacity = Math.Clamp(opacity, 0, 1);
            }
            else
            {
                stroke.Shape.Opacity = 1;
            }
        }

        _drawingOverlayWindow.DrawingCanvas.InvalidateVisual();
    }

    /// <summary>
    /// Picks up cursor activity that does not arrive as this window's mouse events. It maps the
    /// screen cursor (Forms.Control.MousePosition) through the overlay window. If this tick cannot
    /// use the point, it still records the button state. Otherwise a button held while the overlay
    /// was hidden or off-map would count as a new press later. If the event handler already saw the
    /// same press, a second BeginPendingDrawStroke only overwrites the pending start point and
    /// settings.
    /// </summary>
    private void PollDrawingInputFromCursor()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0 || !IsVisible)
        {
            return;
        }

        var leftPressed = Mouse.LeftButton == MouseButtonState.Pressed;
        var rightPressed = Mouse.RightButton == MouseButtonState.Pressed;

        if (!_drawingOverlayWindow.IsVisible)
        {
            _lastPolledLeftPressed = leftPressed;
            _lastPolledRightPressed = rightPressed;
            return;
        }

        var screenPoint = Forms.Control.MousePosition;
        if (!_drawingOverlayWindow.TryMapScreenPoint(screenPoint, out var localPoint))
        {
            _lastPolledLeftPressed = leftPressed;
            _lastPolledRightPressed = rightPressed;
            return;
        }

        TryNotifyTopEdgeHover(localPoint);
        TryNotifyBottomEdgeHover(localPoint);

        if (leftPressed && !_lastPolledLeftPressed)
        {
            BeginPendingDrawStroke(isRightButton: false, localPoint);
        }

        if (rightPressed && !_lastPolledRightPressed)
        {
            BeginPendingDrawStroke(isRightButton: true, localPoint);
        }

        UpdateDrawingFromMouse(localPoint, leftPressed, rightPressed);

        _lastPolledLeftPressed = leftPressed;
        _lastPolledRightPressed = rightPressed;
    }

    /// <summary>
    /// The top band is Y from 0 to 36 DIP. Notifications are throttled to one per 140 ms while the
    /// cursor stays in the band.
    /// </summary>
    private void TryNotifyTopEdgeHover(Point point)
    {
        if (point.Y < 0 || point.Y > 36)
        {
            return;
        }

        var now = DateTime.UtcNow;
        if (now - _lastTopEdgeHoverNotifiedUtc < TimeSpan.FromMilliseconds(140))
        {
            return;
        }

        _lastTopEdgeHoverNotifiedUtc = now;
        TopEdgeHoverRequested?.Invoke(new Rect(Left, Top, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight)));
    }

    /// <summary>
    /// The bottom band covers the last 110 DIP. For a height of 1080 that is Y 970 to 1080. When
    /// the window is shorter than 110 DIP, the band starts at 0. The same 140 ms throttle applies.
    /// </summary>
    private void TryNotifyBottomEdgeHover(Point point)
    {
        if (point.Y < Math.Max(0, ActualHeight - 110) || point.Y > ActualHeight)
        {
            return;
        }

        var now = DateTime.UtcNow;
        if (now - _lastBottomEdgeHoverNotifiedUtc < TimeSpan.FromMilliseconds(140))
        {
            return;
        }

        _lastBottomEdgeHoverNotifiedUtc = now;
        BottomEdgeHoverRequested?.Invoke(new Rect(Left, Top, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight)));
    }

    /// <summary>
    /// A right-button press keeps the current shape kind, color and thickness but forces a solid
    /// fill and no fading. Left-button settings are used as provided.
    /// </summary>
    private void BeginPendingDrawStroke(bool isRightButton, Point point)
    {
        var settings = GetCurrentDrawingToolSettings();
        if (isRightButton)
        {
            settings = settings with
            {
                FadeEnabled = false,
                FillSolid = true
            };

            _rightDrawPending = true;
            _rightDrawStartPoint = point;
            _rightPendingToolSettings = settings;
            return;
        }

        _leftDrawPending = true;
        _leftDrawStartPoint = point;
        _leftPendingToolSettings = settings;
    }

    /// <summary>
    /// Handles each button on its own. If the button is not pressed, tracking for it ends. If it
    /// has an active stroke, the shape is extended. If it is pending and the cursor has moved at
    /// least 5 DIP, the stroke is created at the press point and stretched to the cursor. For
    /// example, a press at (100,100) and a move to (103,104) is exactly 5 DIP away, so the stroke
    /// is created.
    /// </summary>
    private void UpdateDrawingFromMouse(Point point, bool leftPressed, bool rightPressed)
    {
        if (!leftPressed)
        {
            EndDrawStroke(isRightButton: false);
        }
        else if (_activeLeftDrawStroke != null)
        {
            UpdateActiveDrawShape(_activeLeftDrawStroke, point);
        }
        else if (_leftDrawPending &&
                 (point - _leftDrawStartPoint).Length >= DrawStartThresholdDip)
        {
            _activeLeftDrawStroke = CreateDrawStroke(_leftDrawStartPoint, _leftPendingToolSettings);
            UpdateActiveDrawShape(_activeLeftDrawStroke, point);
            _leftDrawPending = false;
        }

        if (!rightPressed)
        {
            EndDrawStroke(isRightButton: true);
        }
        else if (_activeRightDrawStroke != null)
        {
            UpdateActiveDrawShape(_activeRightDrawStroke, point);
        }
        else if (_rightDrawPending &&
                 (point - _rightDrawStartPoint).Length >= DrawStartThresholdDip)
        {
            _activeRightDrawStroke = CreateDrawStroke(_rightDrawStartPoint, _rightPendingToolSettings);
            UpdateActiveDrawShape(_activeRightDrawStroke, point);
            _rightDrawPending = false;
        }
    }

    private DrawingToolSettings GetCurrentDrawingToolSettings()
    {
        if (_drawingSettingsProvider != null)
        {
            return _drawingSettingsProvider();
        }

        return new DrawingToolSettings(
            DrawingShapeKind.Freehand,
            Colors.Orange,
            DrawStrokeThicknessDip,
            OrangeDrawLifetime,
            true,
            false);
    }

    /// <summary>
    /// Removes the most recent stroke, whether it was drawn or restored. Returns false only when
    /// there is nothing to undo.
    /// </summary>
    public bool UndoLastDrawing()
    {
        if (_drawingStrokes.Count == 0)
        {
            return false;
        }

        var lastIndex = _drawingStrokes.Count - 1;
        var stroke = _drawingStrokes[lastIndex];
        _drawingStrokes.RemoveAt(lastIndex);
        _drawingOverlayWindow.DrawingCanvas.Children.Remove(stroke.Shape);
        _drawingOverlayWindow.DrawingCanvas.InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Puts the shape on the canvas and in the list as soon as the drag passes the threshold, so
    /// its fade time is counted from that moment. Then it raises DrawingCreated and makes sure the
    /// overlay is shown.
    /// </summary>
    private FadingDrawStroke CreateDrawStroke(Point startPoint, DrawingToolSettings toolSettings)
    {
        var shape = CreateShapeElement(toolSettings);
        InitializeShapeGeometry(shape, startPoint, toolSettings.Shape);
        _drawingOverlayWindow.DrawingCanvas.Children.Add(shape);

        var createdUtc = DateTime.UtcNow;

        var stroke = new FadingDrawStroke(
            shape,
            createdUtc,
            toolSettings.FadeLifetime,
            startPoint,
            toolSettings.Shape,
            toolSettings.FadeEnabled,
            toolSettings.FillSolid);

        _drawingStrokes.Add(stroke);
        DrawingCreated?.Invoke(this, createdUtc);
        EnsureDrawingOverlayPopupVisible(forceReopen: true);
        return stroke;
    }

    /// <summary>
    /// One brush serves both the outline and the fill. Only rectangles and ellipses use FillSolid;
    /// lines and polylines ignore it. The default case builds a polyline for Freehand and any other
    /// kind.
    /// </summary>
    private static Shape CreateShapeElement(DrawingToolSettings toolSettings)
    {
        var brush = new SolidColorBrush(toolSettings.Color);

        return toolSettings.Shape switch
        {
            DrawingShapeKind.Rectangle => new Rectangle
            {
                Stroke = brush,
                StrokeThickness = toolSettings.ThicknessDip,
                RadiusX = 2,
                RadiusY = 2,
                Fill = toolSettings.FillSolid ? brush : System.Windows.Media.Brushes.Transparent,
                Opacity = 1
            },
            DrawingShapeKind.Ellipse => new Ellipse
            {
                Stroke = brush,
                StrokeThickness = toolSettings.ThicknessDip,
                Fill = toolSettings.FillSolid ? brush : System.Windows.Media.Brushes.Transparent,
                Opacity = 1
            },
            DrawingShapeKind.Line => new Line
            {
                Stroke = brush,
                StrokeThickness = toolSettings.ThicknessDip,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Opacity = 1
            },
            DrawingShapeKind.Arrow => new Polyline
            {
                Stroke = brush,
                StrokeThickness = toolSettings.ThicknessDip,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Opacity = 1
            },
            _ => new Polyline
            {
                Stroke = brush,
                StrokeThickness = toolSettings.ThicknessDip,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Opacity = 1
            }
        };
    }

    /// <summary>
    /// Each shape starts with no size at the start point: a zero-size box, a zero-length line, or a
    /// one-point polyline. UpdateActiveDrawShape then grows it as the cursor moves.
    /// </summary>
    private static void InitializeShapeGeometry(Shape shape, Point startPoint, DrawingShapeKind kind)
    {
        switch (kind)
        {
            case DrawingShapeKind.Rectangle:
            case DrawingShapeKind.Ellipse:
                Canvas.SetLeft(shape, startPoint.X);
                Canvas.SetTop(shape, startPoint.Y);
                if (shape is FrameworkElement fe)
                {
                    fe.Width = 0;
                    fe.Height = 0;
                }
                break;
            case DrawingShapeKind.Line:
                if (shape is Line line)
                {
                    line.X1 = startPoint.X;
                    line.Y1 = startPoint.Y;
                    line.X2 = startPoint.X;
                    line.Y2 = startPoint.Y;
                }
                break;
            case DrawingShapeKind.Freehand:
            case DrawingShapeKind.Arrow:
                if (shape is Polyline polyline)
                {
                    polyline.Points.Clear();
                    polyline.Points.Add(startPoint);
                }
                break;
        }
    }

    /// <summary>
    /// Freehand adds points. Line moves only its end point. Rectangle and Ellipse recompute their
    /// box from StartPoint. Arrow is rebuilt from StartPoint on every move.
    /// </summary>
    private static void UpdateActiveDrawShape(FadingDrawStroke stroke, Point point)
    {
        switch (stroke.ShapeKind)
        {
            case DrawingShapeKind.Freehand:
                if (stroke.Shape is Polyline freehand)
                {
                    AppendDrawPoint(freehand, point);
                }
                break;
            case DrawingShapeKind.Line:
                if (stroke.Shape is Line line)
                {
                    line.X2 = point.X;
                    line.Y2 = point.Y;
                    line.InvalidateVisual();
                }
                break;
            case DrawingShapeKind.Rectangle:
            case DrawingShapeKind.Ellipse:
                UpdateRectLikeShape(stroke.Shape, stroke.StartPoint, point);
                break;
            case DrawingShapeKind.Arrow:
                if (stroke.Shape is Polyline arrow)
                {
                    UpdateArrowPolyline(arrow, stroke.StartPoint, point);
                }
                break;
        }
    }

    /// <summary>
    /// Normalizes the box so dragging up or left also works. For example, start (200,150) and end
    /// (120,180) give left 120, top 150, width 80 and height 30.
    /// </summary>
    private static void UpdateRectLikeShape(Shape shape, Point start, Point end)
    {
        var left = Math.Min(start.X, end.X);
        var top = Math.Min(start.Y, end.Y);
        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);

        Canvas.SetLeft(shape, left);
        Canvas.SetTop(shape, top);

        if (shape is FrameworkElement element)
        {
            element.Width = width;
            element.Height = height;
            element.InvalidateVisual();
        }
    }

    /// <summary>
    /// Draws the shaft and the head as one polyline: start, end, left barb, end, right barb. With
    /// thickness 5, the head length is max(10,15)=15 and the half-width is max(6,10)=10. From (0,0)
    /// to (100,0) this gives barbs at (85,10) and (85,-10). If the length is 0.001 DIP or less,
    /// only the two shaft points remain.
    /// </summary>
    private static void UpdateArrowPolyline(Polyline polyline, Point start, Point end)
    {
        polyline.Points.Clear();
        polyline.Points.Add(start);
        polyline.Points.Add(end);

        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = Math.Sqrt((dx * dx) + (dy * dy));

        if (length > 0.001)
        {
            var ux = dx / length;
            var uy = dy / length;
            var headLen = Math.Max(10, polyline.StrokeThickness * 3);
            var headWidth = Math.Max(6, polyline.StrokeThickness * 2);

            var baseX = end.X - (ux * headLen);
            var baseY = end.Y - (uy * headLen);
            var perpX = -uy;
            var perpY = ux;

            var left = new Point(baseX + (perpX * headWidth), baseY + (perpY * headWidth));
            var right = new Point(baseX - (perpX * headWidth), baseY - (perpY * headWidth));

            polyline.Points.Add(left);
            polyline.Points.Add(end);
            polyline.Points.Add(right);
        }

        polyline.InvalidateVisual();
    }

    /// <summary>
    /// Skips a point that lies less than 1 DIP from the last one, so small jitter does not grow the
    /// point list.
    /// </summary>
    private static void AppendDrawPoint(Polyline polyline, Point point)
    {
        if (polyline.Points.Count > 0 && (polyline.Points[^1] - point).Length < 1.0)
        {
            return;
        }

        polyline.Points.Add(point);
        polyline.InvalidateVisual();
    }

    /// <summary>
    /// Takes the color from the outline brush and uses orange if it is not a SolidColorBrush. A
    /// negative age, which can happen if the clock moved back, is set to zero. Polylines store
    /// every point, including an arrow's head points. Lines store their real endpoints. Boxes store
    /// their canvas position and size.
    /// </summary>
    private FullscreenDrawingShapeSnapshot? CreateShapeSnapshot(FadingDrawStroke stroke, DateTime now)
    {
        var color = (stroke.Shape.Stroke as SolidColorBrush)?.Color ?? Colors.Orange;
        var thickness = stroke.Shape.StrokeThickness;
        var elapsedAge = now - stroke.CreatedUtc;
        if (elapsedAge < TimeSpan.Zero)
        {
            elapsedAge = TimeSpan.Zero;
        }

        switch (stroke.ShapeKind)
        {
            case DrawingShapeKind.Freehand:
            case DrawingShapeKind.Arrow:
                if (stroke.Shape is Polyline polyline)
                {
                    // Keeps at least one point, because TryRestoreShapeSnapshot rejects a freehand
                    // or arrow snapshot that has no points.
                    var points = polyline.Points.ToList();
                    if (points.Count == 0)
                    {
                        points.Add(stroke.StartPoint);
                    }

                    return new FullscreenDrawingShapeSnapshot(
                        stroke.ShapeKind,
                        color,
                        thickness,
                        stroke.FillSolid,
                        stroke.FadeEnabled,
                        stroke.Lifetime,
                        elapsedAge,
                        points,
                        StartPoint: stroke.StartPoint,
                        EndPoint: points.Count > 0 ? points[^1] : stroke.StartPoint,
                        BoundsRect: null);
                }
                break;
            case DrawingShapeKind.Line:
                if (stroke.Shape is Line line)
                {
                    return new FullscreenDrawingShapeSnapshot(
                        stroke.ShapeKind,
                        color,
                        thickness,
                        stroke.FillSolid,
                        stroke.FadeEnabled,
                        stroke.Lifetime,
                        elapsedAge,
                        Points: null,
                        StartPoint: new Point(line.X1, line.Y1),
                        EndPoint: new Point(line.X2, line.Y2),
                        BoundsRect: null);
                }
                break;
            case DrawingShapeKind.Rectangle:
            case DrawingShapeKind.Ellipse:
                if (stroke.Shape is Shape shape)
                {
                    return new FullscreenDrawingShapeSnapshot(
                        stroke.ShapeKind,
                        color,
                        thickness,
                        stroke.FillSolid,
                        stroke.FadeEnabled,
                        stroke.Lifetime,
                        elapsedAge,
                        Points: null,
                        StartPoint: stroke.StartPoint,
                        EndPoint: null,
                        BoundsRect: new Rect(
                            Canvas.GetLeft(shape),
                            Canvas.GetTop(shape),
                            shape?.Width ?? 0,
                            shape?.Height ?? 0));
                }
                break;
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the shape with the same factory used for live drawing. It returns false before
    /// touching the canvas when the data for that kind is missing. Arrow points are reused exactly
    /// as stored, so the head is not recomputed.
    /// </summary>
    private bool TryRestoreShapeSnapshot(FullscreenDrawingShapeSnapshot snapshot, DateTime now, out FadingDrawStroke stroke)
    {
        stroke = null!;

        var settings = new DrawingToolSettings(
            snapshot.ShapeKind,
            snapshot.StrokeColor,
            snapshot.ThicknessDip,
            snapshot.Lifetime,
            snapshot.FadeEnabled,
            snapshot.FillSolid);

        // Uses the stored start point first, then the first polyline point, then the origin.
        var startPoint = snapshot.StartPoint ?? snapshot.Points?.FirstOrDefault() ?? new Point(0, 0);
        var shape = CreateShapeElement(settings);

        switch (snapshot.ShapeKind)
        {
            case DrawingShapeKind.Freehand:
            case DrawingShapeKind.Arrow:
                if (shape is not Polyline polyline || snapshot.Points == null || snapshot.Points.Count == 0)
                {
                    return false;
                }

                foreach (var point in snapshot.Points)
                {
                    polyline.Points.Add(point);
                }
                break;
            case DrawingShapeKind.Line:
                if (shape is not Line line || snapshot.StartPoint == null || snapshot.EndPoint == null)
                {
                    return false;
                }

                line.X1 = snapshot.StartPoint.Value.X;
                line.Y1 = snapshot.StartPoint.Value.Y;
                line.X2 = snapshot.EndPoint.Value.X;
                line.Y2 = snapshot.EndPoint.Value.Y;
                break;
            case DrawingShapeKind.Rectangle:
            case DrawingShapeKind.Ellipse:
                if (snapshot.BoundsRect is not Rect bounds)
                {
                    return false;
                }

                Canvas.SetLeft(shape, bounds.Left);
                Canvas.SetTop(shape, bounds.Top);
                if (shape is FrameworkElement fe)
                {
                    fe.Width = bounds.Width;
                    fe.Height = bounds.Height;
                }
                break;
        }

        _drawingOverlayWindow.DrawingCanvas.Children.Add(shape);

        // Backdates the creation time by the stored age. An age of 40 s gives a creation time 40 s
        // before now, and the timer continues the fade from there.
        var restoredCreatedUtc = now - snapshot.ElapsedAge;
        if (restoredCreatedUtc > now)
        {
            restoredCreatedUtc = now;
        }

        stroke = new FadingDrawStroke(
            shape,
            restoredCreatedUtc,
            snapshot.Lifetime,
            startPoint,
            snapshot.ShapeKind,
            snapshot.FadeEnabled,
            snapshot.FillSolid);
        return true;
    }

    /// <summary>
    /// Only clears the tracking fields for that button. The shape stays where it was drawn.
    /// </summary>
    private void EndDrawStroke(bool isRightButton)
    {
        if (isRightButton)
        {
            _rightDrawPending = false;
            _activeRightDrawStroke = null;
            return;
        }

        _leftDrawPending = false;
        _activeLeftDrawStroke = null;
    }

    /// <summary>
    /// Clears tracking for both buttons together, for the exit chord and for ClearDrawingOverlay.
    /// </summary>
    private void CancelPendingAndActiveDrawStrokes()
    {
        _leftDrawPending = false;
        _rightDrawPending = false;
        _activeLeftDrawStroke = null;
        _activeRightDrawStroke = null;
    }

    /// <summary>
    /// Holds one drawn shape and the values the timer, the drag updates and the snapshots read. The
    /// Shape element keeps changing while the stroke is active. StartPoint is the press point that
    /// rectangle, ellipse and arrow updates measure from.
    /// </summary>
    private sealed class FadingDrawStroke
    {
        public FadingDrawStroke(
            Shape shape,
            DateTime createdUtc,
            TimeSpan lifetime,
            Point startPoint,
            DrawingShapeKind shapeKind,
            bool fadeEnabled,
            bool fillSolid)
        {
            Shape = shape;
            CreatedUtc = createdUtc;
            Lifetime = lifetime;
            StartPoint = startPoint;
            ShapeKind = shapeKind;
            FadeEnabled = fadeEnabled;
            FillSolid = fillSolid;
        }

        public Shape Shape { get; }
        public DateTime CreatedUtc { get; }
        public TimeSpan Lifetime { get; }
        public Point StartPoint { get; }
        public DrawingShapeKind ShapeKind { get; }
        public bool FadeEnabled { get; }
        public bool FillSolid { get; }
    }

    /// <summary>
    /// Skipped until layout has given the window a size, so the overlay never gets empty bounds.
    /// </summary>
    private void UpdateDrawingOverlayPopupPlacement()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        _drawingOverlayWindow.UpdateBounds(new Rect(Left, Top, ActualWidth, ActualHeight));
    }

    /// <summary>
    /// Records the refresh time that MouseMove's 180 ms throttle compares against. Nothing happens
    /// while the window is hidden or has no size, which is why Loaded and ShowAndStartAsync call it
    /// again.
    /// </summary>
    private void EnsureDrawingOverlayPopupVisible(bool forceReopen = false)
    {
        if (!IsVisible || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        _lastDrawingOverlayRefreshUtc = DateTime.UtcNow;
        _drawingOverlayWindow.EnsureVisible(new Rect(Left, Top, ActualWidth, ActualHeight), forceReopen);
    }
}
