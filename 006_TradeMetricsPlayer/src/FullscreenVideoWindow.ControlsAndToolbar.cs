using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TradeMetricsApp.Services;
using Forms = System.Windows.Forms;

namespace TradeMetricsPlayer;

public partial class FullscreenVideoWindow : Window
{
    /// <summary>
    /// Recomputes the playback-control popup layout whenever the container
    /// window's placement changes.
    /// </summary>
    private void ConfigureControlsBarLayout()
    {
        // Use the container's DIP bounds (the union of monitors when fullscreen is
        // expanded over both) so the button bar spans all of them.
        Rect bounds = _controlsTargetBounds
            ?? (_activeMainCrop is not null ? _windowBounds : _singleMonitorBounds);

        // The bar never shrinks below 680 DIP even on a narrow bound, and leaves an 8 DIP margin
        // each side; a 1920-wide bound gives 1904.
        double controlsWidth = Math.Max(680, bounds.Width - 16);
        const double controlsLeft = 8;
        _controlsWidth = controlsWidth;
        _controlsLeft = controlsLeft;
        ControlsAreaBorder.Width = controlsWidth;
        UpdateControlsPopupPlacement();
    }

    /// <summary>
    /// Applies a caller-specified DIP rectangle to this window's Left/Top/Width/Height.
    /// </summary>
    private void ApplyWindowBounds(Rect bounds)
    {
        _windowBounds = bounds;
        Left = _windowBounds.Left;
        Top = _windowBounds.Top;
        Width = _windowBounds.Width;
        Height = _windowBounds.Height;
    }

    /// <summary>
    /// Label for the in-controls toggle button.  Reads the current
    /// <c>_isAllMonitorsMode</c> state and offers the OPPOSITE action,
    /// so the button label names what will happen when the user clicks it.
    /// </summary>
    private void UpdateMonitorScopeButtonLabel()
    {
        ToggleMonitorScopeButton.Content = _isAllMonitorsMode ? "To This Monitor" : "To Needed Screens";
    }

    /// <summary>
    /// Recomputes the playback-control popup offsets after the fullscreen container
    /// moves or resizes.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateControlsPopupPlacement();
        UpdateDrawingToolbarPopupPlacement();
    }

    private void Window_LocationChanged(object sender, EventArgs e)
    {
        UpdateControlsPopupPlacement();
        UpdateDrawingToolbarPopupPlacement();
    }

    /// <summary>
    /// Recomputes the playback-control popup offsets from the current target bounds,
    /// or from the container window frame when none are set. The button bar anchors
    /// at the bottom of those bounds.
    /// </summary>
    private void UpdateControlsPopupPlacement()
    {
        // Before the first layout pass ActualHeight is zero, and placing now would put the bar at
        // the bounds' top edge.
        if (ActualHeight <= 0)
        {
            return;
        }

        Rect bounds = _controlsTargetBounds
            ?? new Rect(Left, Top, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));

        ControlsPopup.Placement = PlacementMode.Absolute;
        // Absolute placement takes screen DIP offsets, so the bound's own Left is added to the
        // fixed inner margin rather than using a window-relative value.
        ControlsPopup.HorizontalOffset = bounds.Left + _controlsLeft;
        // Anchors the bar's top edge ControlsHeight above the bottom of the bounds; a bound
        // shorter than ControlsHeight pins it to the top instead of going negative.
        ControlsPopup.VerticalOffset = bounds.Top + Math.Max(0, bounds.Height - ControlsHeight);
        UpdateDrawingOverlayPopupPlacement();
        UpdateDrawingToolbarPopupPlacement();
    }

    private void UpdateDrawingOverlayPopupPlacement()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        _drawingOverlayWindow.UpdateBounds(new Rect(Left, Top, ActualWidth, ActualHeight));
    }

    private void EnsureDrawingOverlayPopupVisible(bool forceReopen = false)
    {
        if (!IsVisible || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        _lastDrawingOverlayRefreshUtc = DateTime.UtcNow;
        _drawingOverlayWindow.EnsureVisible(new Rect(Left, Top, ActualWidth, ActualHeight), forceReopen);
    }

    private void InitializeDrawingToolbarUi()
    {
        _selectedDrawingThicknessDip = 6;
        _selectedDrawingFadeLifetime = TimeSpan.FromMinutes(1);
        _selectedDrawingShape = DrawingShapeKind.Freehand;
        _selectedDrawingColor = Colors.Orange;

        // Seed target bounds so the toolbar and controls start on the fullscreen
        // window's own area.
        _drawingToolbarTargetBounds = new Rect(Left, Top, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));
        _controlsTargetBounds = new Rect(Left, Top, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));

        UpdateDrawingToolbarVisuals();
        UpdateDrawingToolbarPopupPlacement();
        DrawingToolbarPopup.IsOpen = false;
    }

    private void UpdateDrawingToolbarPopupPlacement()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        Rect bounds = _drawingToolbarTargetBounds
            ?? new Rect(Left, Top, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));

        double width = DrawingToolbarBorder.ActualWidth > 0
            ? DrawingToolbarBorder.ActualWidth
            : 760;

        DrawingToolbarPopup.Placement = PlacementMode.Absolute;
        DrawingToolbarPopup.HorizontalOffset = bounds.Left + Math.Max(8, (bounds.Width - width) / 2);
        DrawingToolbarPopup.VerticalOffset = bounds.Top + 6;
    }

    private void EnsureDrawingToolbarVisible(bool forceReopen = false, Rect? targetBounds = null)
    {
        if (!IsVisible || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        if (targetBounds is { Width: > 0, Height: > 0 })
        {
            _drawingToolbarTargetBounds = targetBounds;
        }

        _lastDrawingToolbarRefreshUtc = DateTime.UtcNow;
        if (forceReopen && DrawingToolbarPopup.IsOpen)
        {
            DrawingToolbarPopup.IsOpen = false;
        }

        UpdateDrawingToolbarPopupPlacement();
        DrawingToolbarPopup.IsOpen = true;
    }

    /// <summary>
    /// Opens the bottom controller popup, repositions it over the target bounds,
    /// and leaves auto-hiding to the idle timeout.
    /// </summary>
    private void EnsureBottomControlsVisible(bool forceReopen = false, Rect? targetBounds = null)
    {
        if (!IsVisible || ActualWidth <= 0 || ActualHeight <= 0 || IsDrawGestureInProgress())
        {
            return;
        }

        if (targetBounds is { Width: > 0, Height: > 0 })
        {
            _controlsTargetBounds = targetBounds;
        }

        _areControlsVisible = true;
        if (forceReopen && ControlsPopup.IsOpen)
        {
            ControlsPopup.IsOpen = false;
        }

        ConfigureControlsBarLayout();
        UpdateControlsPopupPlacement();
        ControlsPopup.IsOpen = true;

        if (_drawingStrokes.Count > 0 || _activeLeftDrawStroke is not null || _activeRightDrawStroke is not null)
        {
            EnsureDrawingOverlayPopupVisible(forceReopen: true);
        }

        _lastInteractionUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Hovering within the top sliver of the monitor under the mouse reopens
    /// the top drawing toolbar at the top center of that monitor.
    /// </summary>
    private void TryHandleControllerTopEdgeHover(Point point)
    {
        if (!TryGetHoveredScreenBounds(out Rect hoveredScreenBounds))
        {
            return;
        }

        // The mouse point is window-relative while the screen bounds are absolute, so the
        // monitor's top is shifted into window coordinates before measuring; only the first 36 DIP
        // of that monitor count as the top sensor.
        double yFromHoveredTop = point.Y - (hoveredScreenBounds.Top - Top);
        if (yFromHoveredTop < 0 || yFromHoveredTop > 36)
        {
            return;
        }

        DateTime nowUtc = DateTime.UtcNow;
        // Mouse-move fires many times a second; the 140 ms throttle keeps a forced reopen from
        // closing and reopening the popup on every event.
        if (nowUtc - _lastControllerTopEdgeHoverUtc < TimeSpan.FromMilliseconds(140))
        {
            return;
        }

        _lastControllerTopEdgeHoverUtc = nowUtc;
        RefreshDrawingToolbarFromTopHover(hoveredScreenBounds);
    }

    /// <summary>
    /// Mouse movement/hover in the lower sliver of the monitor under the mouse reopens the
    /// bottom controllers at that monitor. This uses hover plus the existing idle timer
    /// instead of a click-only restore path.
    /// </summary>
    private void TryHandleControllerBottomEdgeHover(Point point)
    {
        // A drag in progress or a pointer already resting on the open bar must not trigger a
        // forced reopen, which would close the popup under the user.
        if (IsDrawGestureInProgress() || ControlsPopup.IsOpen && _isMouseOverControls)
        {
            return;
        }

        if (!TryGetHoveredScreenBounds(out Rect hoveredScreenBounds))
        {
            return;
        }

        double yFromHoveredTop = point.Y - (hoveredScreenBounds.Top - Top);
        // The bottom sensor is the lowest 110 DIP of the hovered monitor; on a 1080-high monitor
        // that is Y 970 to 1080 from its top. A monitor under 110 DIP tall makes the whole monitor
        // the sensor.
        double bottomThreshold = Math.Max(0, hoveredScreenBounds.Height - 110);
        if (yFromHoveredTop < bottomThreshold || yFromHoveredTop > hoveredScreenBounds.Height)
        {
            return;
        }

        DateTime nowUtc = DateTime.UtcNow;
        if (nowUtc - _lastControllerBottomEdgeHoverUtc < TimeSpan.FromMilliseconds(140))
        {
            return;
        }

        _lastControllerBottomEdgeHoverUtc = nowUtc;
        // Passing the hovered monitor's bounds moves the bar to the monitor the user is pointing
        // at.
        EnsureBottomControlsVisible(forceReopen: true, targetBounds: hoveredScreenBounds);
    }

    /// <summary>
    /// Returns the current physical monitor containing the mouse in WPF/DIP coordinates.
    /// While fullscreen is expanded to all monitors, the second monitor therefore
    /// naturally gets the same two hover sensors as the original monitor.
    /// </summary>
    private bool TryGetHoveredScreenBounds(out Rect boundsDip)
    {
        boundsDip = default;
        // Forms.Screen works in physical pixels, hence the conversion to DIP before the bounds are
        // compared with WPF coordinates.
        Forms.Screen? screen = Forms.Screen.FromPoint(Forms.Control.MousePosition);
        if (screen is null)
        {
            return false;
        }

        boundsDip = ConvertPixelsToDip(screen.Bounds);
        // A zero-sized conversion result counts as no monitor found.
        return boundsDip.Width > 0 && boundsDip.Height > 0;
    }

    private bool IsDrawGestureInProgress()
    {
        // A pending or active stroke only counts as a gesture while a button is still held, so a
        // stale pending flag after release does not block the controls.
        return (_leftDrawPending
                || _rightDrawPending
                || _activeLeftDrawStroke is not null
                || _activeRightDrawStroke is not null)
            && (Mouse.LeftButton == MouseButtonState.Pressed
                || Mouse.RightButton == MouseButtonState.Pressed);
    }

    /// <summary>
    /// A top-edge hover reopens the top drawing controller on the screen
    /// currently under the mouse, preserving the one-active-toolbar behavior.
    /// </summary>
    private void RefreshDrawingToolbarFromTopHover(Rect targetBounds)
    {
        // Skips the forced reopen when the toolbar was refreshed within the last 140 ms, in
        // addition to the hover throttle in the caller.
        if (DateTime.UtcNow - _lastDrawingToolbarRefreshUtc > TimeSpan.FromMilliseconds(140))
        {
            EnsureDrawingToolbarVisible(forceReopen: true, targetBounds: targetBounds);
        }
    }

    private void UpdateDrawingToolbarVisuals()
    {
        UpdateToolButtonVisual(DrawToolFreehandButton, _selectedDrawingShape == DrawingShapeKind.Freehand);
        UpdateToolButtonVisual(DrawToolLineButton, _selectedDrawingShape == DrawingShapeKind.Line);
        UpdateToolButtonVisual(DrawToolArrowButton, _selectedDrawingShape == DrawingShapeKind.Arrow);
        UpdateToolButtonVisual(DrawToolRectButton, _selectedDrawingShape == DrawingShapeKind.Rectangle);
        UpdateToolButtonVisual(DrawToolEllipseButton, _selectedDrawingShape == DrawingShapeKind.Ellipse);

        UpdateColorButtonVisual(DrawColorOrangeButton, Colors.Orange);
        UpdateColorButtonVisual(DrawColorGreenButton, Colors.LimeGreen);
        UpdateColorButtonVisual(DrawColorBlueButton, (Color)ColorConverter.ConvertFromString("#38BDF8"));
        UpdateColorButtonVisual(DrawColorPinkButton, (Color)ColorConverter.ConvertFromString("#F472B6"));
        UpdateColorButtonVisual(DrawColorWhiteButton, Colors.White);
        UpdateColorButtonVisual(DrawColorBlackButton, Colors.Black);
        UpdateColorButtonVisual(DrawColorRedButton, (Color)ColorConverter.ConvertFromString("#EF4444"));

        // Thickness is a double parsed from a button tag, so selection is matched with a 0.01
        // tolerance rather than exact equality.
        UpdateToolButtonVisual(DrawThickness2Button, Math.Abs(_selectedDrawingThicknessDip - 2d) < 0.01d);
        UpdateToolButtonVisual(DrawThickness4Button, Math.Abs(_selectedDrawingThicknessDip - 4d) < 0.01d);
        UpdateToolButtonVisual(DrawThickness6Button, Math.Abs(_selectedDrawingThicknessDip - 6d) < 0.01d);
        UpdateToolButtonVisual(DrawThickness10Button, Math.Abs(_selectedDrawingThicknessDip - 10d) < 0.01d);

        UpdateToolButtonVisual(DrawFade30Button, _selectedDrawingFadeLifetime == TimeSpan.FromSeconds(30));
        UpdateToolButtonVisual(DrawFade60Button, _selectedDrawingFadeLifetime == TimeSpan.FromMinutes(1));
        UpdateToolButtonVisual(DrawFade300Button, _selectedDrawingFadeLifetime == TimeSpan.FromMinutes(5));
    }

    private void UpdateToolButtonVisual(Button button, bool selected)
    {
        button.Background = selected
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1D4ED8"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2937"));
        button.Foreground = Brushes.White;
        button.BorderBrush = selected
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#93C5FD"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));
    }

    private void UpdateColorButtonVisual(Button button, Color buttonColor)
    {
        // The selected colour is compared with each swatch's fixed colour, so a tag colour that
        // differs from these swatches highlights none of them.
        bool selected = buttonColor == _selectedDrawingColor;
        button.BorderThickness = selected ? new Thickness(2) : new Thickness(1);
        button.BorderBrush = selected
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));
    }

    private bool IsPointInDrawingToolbarHotZone(Point point)
    {
        if (!DrawingToolbarPopup.IsOpen)
        {
            return false;
        }

        double width = DrawingToolbarBorder.ActualWidth;
        double height = DrawingToolbarBorder.ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        // Offsets are absolute screen DIP; subtracting the window origin turns them into the
        // window-relative coordinates of the mouse point, on whichever monitor the toolbar sits.
        double left = DrawingToolbarPopup.HorizontalOffset - Left;
        double top = DrawingToolbarPopup.VerticalOffset - Top;
        return point.X >= left && point.X <= left + width
            && point.Y >= top && point.Y <= top + height;
    }

    private void DrawColorButton_Click(object sender, RoutedEventArgs e)
    {
        MarkInteraction();
        if (sender is not Button button || button.Tag is not string hex)
        {
            return;
        }

        object? color = ColorConverter.ConvertFromString(hex);
        if (color is Color typed)
        {
            _selectedDrawingColor = typed;
            UpdateDrawingToolbarVisuals();
            EnsureDrawingToolbarVisible(forceReopen: true);
        }
        RestorePlaybackFocus();
    }

    private void DrawToolButton_Click(object sender, RoutedEventArgs e)
    {
        MarkInteraction();
        if (sender is not Button button || button.Tag is not string tag)
        {
            return;
        }

        if (Enum.TryParse<DrawingShapeKind>(tag, true, out DrawingShapeKind parsed))
        {
            _selectedDrawingShape = parsed;
            UpdateDrawingToolbarVisuals();
            EnsureDrawingToolbarVisible(forceReopen: true);
        }
        RestorePlaybackFocus();
    }

    private void DrawThicknessButton_Click(object sender, RoutedEventArgs e)
    {
        // Thickness and fade clicks are ignored before the window has loaded, and MarkInteraction
        // runs only after that check.
        if (!IsLoaded || sender is not Button button || button.Tag is null)
        {
            return;
        }

        MarkInteraction();
        // Non-numeric and non-positive tags are rejected so a stroke never gets zero or negative
        // thickness.
        if (double.TryParse(button.Tag.ToString(), out double thickness) && thickness > 0)
        {
            _selectedDrawingThicknessDip = thickness;
            UpdateDrawingToolbarVisuals();
            EnsureDrawingToolbarVisible(forceReopen: true);
        }
        RestorePlaybackFocus();
    }

    private void DrawFadeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || sender is not Button button || button.Tag is null)
        {
            return;
        }

        MarkInteraction();
        // The tag holds seconds; "300" becomes a five-minute fade.
        if (double.TryParse(button.Tag.ToString(), out double seconds) && seconds > 0)
        {
            _selectedDrawingFadeLifetime = TimeSpan.FromSeconds(seconds);
            UpdateDrawingToolbarVisuals();
            EnsureDrawingToolbarVisible(forceReopen: true);
        }
        RestorePlaybackFocus();
    }

    private void DrawUndoButton_Click(object sender, RoutedEventArgs e)
    {
        MarkInteraction();
        EnsureDrawingToolbarVisible(forceReopen: true);
        UndoLastDrawingAcrossFullscreen();
        RestorePlaybackFocus();
    }

    /// <summary>
    /// Auto-hide timer.
    /// Two concerns: (1) hide the bottom seek/speed bar after the inactivity
    /// delay, and (2) close the top drawing toolbar after the same delay without
    /// using it. Tool changes, color changes, thickness, fade, and undo all
    /// update _lastDrawingToolbarRefreshUtc, so active use keeps the controller open.
    /// </summary>
    private void ControlsHideTimer_Tick(object? sender, EventArgs e)
    {
        DateTime now = DateTime.UtcNow;
        // The bar stays while the seek knob is dragged or the pointer rests on it, even past the
        // delay.
        if (_areControlsVisible
            && !_isUserDraggingSeek
            && !_isMouseOverControls
            && now - _lastInteractionUtc >= ControlsHideDelay)
        {
            HideControls();
        }

        // The toolbar is timed by its own refresh stamp, not by general interaction, so mouse
        // movement elsewhere does not keep it open.
        if (DrawingToolbarPopup.IsOpen
            && !_isMouseOverDrawingToolbar
            && now - _lastDrawingToolbarRefreshUtc >= ControlsHideDelay)
        {
            DrawingToolbarPopup.IsOpen = false;
            _isMouseOverDrawingToolbar = false;
        }
    }

    /// <summary>
    /// Realtime-seek timer — works while the scrub knob is held.
    /// Picks up the latest value that QueueRealtimeSeek stored in
    /// _pendingRealtimeSeekSeconds and issues the seek.  The
    /// _isRealtimeSeekInFlight gate means we don't queue multiple concurrent
    /// seeks — if a previous seek is still running, we skip
    /// this tick and try again on the next.
    /// </summary>
    private async void RealtimeSeekTimer_Tick(object? sender, EventArgs e)
    {
        // Only one seek runs at a time; a tick during an in-flight seek is skipped and the newest
        // pending value is taken on a later tick.
        if (!_isUserDraggingSeek || !_hasPendingRealtimeSeek || _isRealtimeSeekInFlight)
        {
            return;
        }

        _isRealtimeSeekInFlight = true;
        // The value is captured and the flag cleared before awaiting, so a scrub value queued
        // during the seek stays pending for the next tick.
        double seconds = _pendingRealtimeSeekSeconds;
        _hasPendingRealtimeSeek = false;
        try
        {
            await SeekAbsoluteAllAsync(seconds);
        }
        finally
        {
            // Cleared in finally so a failing seek does not block all later realtime seeks.
            _isRealtimeSeekInFlight = false;
        }
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        Point point = e.GetPosition(this);
        // Drawing is updated first, so the hover and auto-hide logic below sees the current stroke
        // state.
        UpdateDrawingFromMouse(point, e.LeftButton == MouseButtonState.Pressed, e.RightButton == MouseButtonState.Pressed);
        _lastInteractionUtc = DateTime.UtcNow;

        // Mouse movement can reopen whichever controller edge is currently under the pointer.
        TryHandleControllerTopEdgeHover(point);

        // If the top controller is visible but the pointer is no
        // longer using either real top chrome zone (top edge or visible toolbar), close it immediately.
        // This prevents a leftover full-width top bar while moving toward the drawing canvas.
        if (DrawingToolbarPopup.IsOpen
            && !_isMouseOverDrawingToolbar
            && point.Y > 36
            && DateTime.UtcNow - _lastDrawingToolbarRefreshUtc > TimeSpan.FromMilliseconds(180))
        {
            DrawingToolbarPopup.IsOpen = false;
            _isMouseOverDrawingToolbar = false;
        }

        TryHandleControllerBottomEdgeHover(point);

        if (_drawingStrokes.Count > 0 || _activeLeftDrawStroke is not null || _activeRightDrawStroke is not null)
        {
            // Re-asserting the overlay is throttled to once per 180 ms while marks exist.
            if (DateTime.UtcNow - _lastDrawingOverlayRefreshUtc > TimeSpan.FromMilliseconds(180))
            {
                EnsureDrawingOverlayPopupVisible();
            }
        }
    }

    /// <summary>
    /// A left-click inside the controls or drawing-toolbar hot zone toggles the
    /// seek/speed bar. Clicks are ignored until _ignoreWindowClicksUntilUtc so the
    /// bar's own buttons don't simultaneously open and close the bar.
    /// </summary>
    private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The chord check runs before a stroke begins, so pressing the second button does not
        // start a new stroke.
        if (TryExitOnMouseChord(e))
        {
            return;
        }

        Point point = e.GetPosition(this);

        BeginPendingDrawStroke(isRightButton: false, point);
        if (_drawingStrokes.Count > 0)
        {
            EnsureDrawingOverlayPopupVisible(forceReopen: true);
        }

        // Clicking on the top hover bar reopens the drawing toolbar again.
        if (point.Y <= 36)
        {
            EnsureDrawingToolbarVisible(forceReopen: true);
        }

        _lastInteractionUtc = DateTime.UtcNow;
        // The cooldown set by the bar and toolbar handlers stops their own button presses from
        // also toggling the bar here.
        if (DateTime.UtcNow <= _ignoreWindowClicksUntilUtc || _isMouseOverControls)
        {
            return;
        }

        // Only clicks on the visible bar or toolbar toggle the controls; a click on the video just
        // starts a drawing stroke.
        if (!IsPointInControlsHotZone(point) && !IsPointInDrawingToolbarHotZone(point))
        {
            return;
        }

        if (_areControlsVisible)
        {
            HideControls();
        }
        else
        {
            ShowControls();
        }
    }

    private void Window_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        Point point = e.GetPosition(this);

        BeginPendingDrawStroke(isRightButton: true, point);
        if (_drawingStrokes.Count > 0)
        {
            EnsureDrawingOverlayPopupVisible(forceReopen: true);
        }

        // Clicking on the top hover bar reopens the drawing toolbar again.
        if (point.Y <= 36)
        {
            EnsureDrawingToolbarVisible(forceReopen: true);
        }

        // Here the chord is checked after the stroke is begun; a triggered exit cancels that
        // pending stroke.
        TryExitOnMouseChord(e);
    }

    private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        EndDrawStroke(isRightButton: false);
    }

    private void Window_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        EndDrawStroke(isRightButton: true);
    }

    /// <summary>
    /// Hover/interaction tracking — while the mouse is over the controls
    /// surface we suppress the auto-hide timer so the user can scrub
    /// without the bar vanishing underneath them.
    /// </summary>
    private void ControlsAreaBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        _isMouseOverControls = true;
        _lastInteractionUtc = DateTime.UtcNow;
    }

    private void ControlsAreaBorder_MouseLeave(object sender, MouseEventArgs e)
    {
        _isMouseOverControls = false;
        _lastInteractionUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Any click inside the controls surface arms the 300 ms click-cooldown —
    /// otherwise the window-level PreviewMouseLeftButtonDown handler would
    /// treat the button-press as a bar toggle and fight with the drag
    /// gesture (e.g. toggling the bar away while the user is mid-drag).
    /// </summary>
    private void ControlsAreaBorder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (TryExitOnMouseChord(e))
        {
            return;
        }

        // Arms a 300 ms cooldown that the window-level handler checks before toggling.
        _ignoreWindowClicksUntilUtc = DateTime.UtcNow.AddMilliseconds(300);
        MarkInteraction();
    }

    private void ControlsAreaBorder_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (TryExitOnMouseChord(e))
        {
            return;
        }

        _ignoreWindowClicksUntilUtc = DateTime.UtcNow.AddMilliseconds(300);
        MarkInteraction();
    }

    private void ControlsAreaBorder_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _ignoreWindowClicksUntilUtc = DateTime.UtcNow.AddMilliseconds(300);
        MarkInteraction();
    }

    private void DrawingToolbarBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        _isMouseOverDrawingToolbar = true;
        _lastDrawingToolbarRefreshUtc = DateTime.UtcNow;
    }

    private void DrawingToolbarBorder_MouseLeave(object sender, MouseEventArgs e)
    {
        _isMouseOverDrawingToolbar = false;
        _lastDrawingToolbarRefreshUtc = DateTime.UtcNow;
    }

    private void DrawingToolbarBorder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (TryExitOnMouseChord(e))
        {
            return;
        }

        _ignoreWindowClicksUntilUtc = DateTime.UtcNow.AddMilliseconds(300);
        _isMouseOverDrawingToolbar = true;
        _lastDrawingToolbarRefreshUtc = DateTime.UtcNow;
    }

    private void DrawingToolbarBorder_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (TryExitOnMouseChord(e))
        {
            return;
        }

        _ignoreWindowClicksUntilUtc = DateTime.UtcNow.AddMilliseconds(300);
        _isMouseOverDrawingToolbar = true;
        _lastDrawingToolbarRefreshUtc = DateTime.UtcNow;
    }

    private void DrawingToolbarBorder_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _ignoreWindowClicksUntilUtc = DateTime.UtcNow.AddMilliseconds(300);
        _lastDrawingToolbarRefreshUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark user interaction so the auto-hide timer knows how long to wait.
    /// </summary>
    private void MarkInteraction()
    {
        _lastInteractionUtc = DateTime.UtcNow;

        // Show the lower controller unless a drawing gesture is in progress.
        if (!_areControlsVisible && !IsDrawGestureInProgress())
        {
            ShowControls();
        }

        // Keeps the toolbar alive while it is open, hovered or a drawing gesture is held, but
        // never opens it from other interaction.
        if (DrawingToolbarPopup.IsOpen || _isMouseOverDrawingToolbar || IsDrawGestureInProgress())
        {
            EnsureDrawingToolbarVisible();
        }
    }

    /// <summary>
    /// Store the latest seek target during scrub; the realtime-seek timer
    /// is what actually issues it.  The target is clamped between zero and
    /// the known duration so the scrub can't walk off either end.
    /// </summary>
    private void QueueRealtimeSeek(double seconds)
    {
        if (_durationSeconds <= 0)
        {
            return;
        }

        // Clamps to [0, duration]; with a 120 s duration a request for 130 becomes 120 and -5
        // becomes 0. Nothing is queued while the duration is unknown or zero.
        _pendingRealtimeSeekSeconds = Math.Min(Math.Max(seconds, 0), _durationSeconds);
        _hasPendingRealtimeSeek = true;
    }

    /// <summary>
    /// Relative seek on all players, then refresh the playback state.
    /// </summary>
    private async Task PerformSeekRelativeAsync(double seconds)
    {
        MarkInteraction();
        await SeekRelativeAllAsync(seconds);
        await RefreshPlaybackStateAsync();
    }

    /// <summary>
    /// Frame-step on all players in the given direction, then refresh the
    /// playback state.
    /// </summary>
    private async Task PerformFrameStepAsync(bool forward)
    {
        MarkInteraction();
        if (forward)
        {
            await FrameStepAllAsync(forward: true);
        }
        else
        {
            await FrameStepAllAsync(forward: false);
        }
        await RefreshPlaybackStateAsync();
    }

    /// <summary>
    /// Hide the control bar immediately.  Called by the auto-hide timer
    /// once the inactivity window expires and no drag is in progress.
    /// </summary>
    private void HideControls()
    {
        if (!_areControlsVisible)
        {
            return;
        }

        _areControlsVisible = false;
        ControlsPopup.IsOpen = false;

        // Hiding the bar reopens the overlay so existing marks are not lost behind the closing
        // popup.
        if (_drawingStrokes.Count > 0)
        {
            EnsureDrawingOverlayPopupVisible(forceReopen: true);
        }
    }

    private void ShowControls()
    {
        if (IsDrawGestureInProgress())
        {
            return;
        }

        // Falls back to the window's own frame when no monitor has been targeted yet.
        EnsureBottomControlsVisible(targetBounds: _controlsTargetBounds
            ?? new Rect(Left, Top, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight)));

        if (_drawingStrokes.Count > 0 || _activeLeftDrawStroke is not null || _activeRightDrawStroke is not null)
        {
            EnsureDrawingOverlayPopupVisible(forceReopen: true);
        }

        _lastInteractionUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns true when the cursor is inside the area of the popup
    /// controls. This deliberately excludes the full-window
    /// drawing sensor: otherwise a click/draw start in the middle of the
    /// image would open the bottom controller even though the visible bar
    /// lives only in the lower strip.
    /// </summary>
    private bool IsPointInControlsHotZone(Point point)
    {
        if (ActualHeight <= 0 || ActualWidth <= 0)
        {
            return false;
        }

        double controlsWidth = ControlsAreaBorder.ActualWidth > 0
            ? ControlsAreaBorder.ActualWidth
            : _controlsWidth;
        double controlsHeight = ControlsAreaBorder.ActualHeight > 0
            ? ControlsAreaBorder.ActualHeight
            : ControlsHeight;

        if (controlsWidth <= 0 || controlsHeight <= 0)
        {
            return false;
        }

        // Offsets are absolute screen DIP; subtracting the window origin turns them into the
        // window-relative coordinates of the mouse point.
        double controlsLeft = ControlsPopup.HorizontalOffset - Left;
        double controlsTop = ControlsPopup.VerticalOffset - Top;
        return point.X >= controlsLeft
            && point.X <= controlsLeft + controlsWidth
            && point.Y >= controlsTop
            && point.Y <= controlsTop + controlsHeight;
    }

    private bool TryExitOnMouseChord(MouseButtonEventArgs e)
    {
        if (Mouse.LeftButton == MouseButtonState.Pressed && Mouse.RightButton == MouseButtonState.Pressed)
        {
            // Strokes are cancelled before shutdown so no half-drawn mark is committed, and the
            // event is marked handled so no further handler acts on the chord.
            CancelPendingAndActiveDrawStrokes();
            e.Handled = true;
            _ = ShutdownAndCloseAsync();
            return true;
        }

        return false;
    }
}
