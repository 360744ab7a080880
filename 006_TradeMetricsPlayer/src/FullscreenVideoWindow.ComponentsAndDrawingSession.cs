/*
 * Builds the fullscreen player's whole view in code and manages its on-screen drawings.
 * InitializeComponent stacks the video host and three popups (drawing overlay, drawing toolbar,
 * playback controls) in one grid and wires every handler. Drawn shapes live as FadingDrawStroke
 * entries in _drawingStrokes, with their elements on _drawingOverlayWindow's canvas. The fade
 * timer ages and removes those strokes and polls the cursor to feed strokes in progress. A session
 * is captured as one controller snapshot plus one per mirror window, and is restored once: local
 * shapes first, then mirrors by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using TradeMetricsApp.Controls;

namespace TradeMetricsPlayer
{
    public partial class FullscreenVideoWindow : Window
    {
        private static readonly TimeSpan ControlsHideDelay = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan OrangeDrawLifetime = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan GreenDrawLifetime = TimeSpan.FromMinutes(5);
        /// <summary>
        /// An alpha of 0xE6 out of 0xFF makes the toolbar and controls bars about 90% opaque, so
        /// video shows faintly behind them.
        /// </summary>
        private static readonly Brush BarBackground = new SolidColorBrush(Color.FromArgb(0xE6, 0x11, 0x18, 0x27));

        // The view below is built in code; these are its elements.
        private bool _contentLoaded;
        /// <summary>
        /// Children are added in this order: video host, overlay popup, toolbar popup, controls
        /// popup. Each popup opens in its own WPF popup window above the host.
        /// </summary>
        private Grid RootGrid = null!;
        private MpvHostControl FullscreenHost = null!;
        private Canvas DrawingOverlayCanvas = null!;
        private Border DrawingOverlayRoot = null!;
        private Popup DrawingOverlayPopup = null!;
        private Button DrawColorOrangeButton = null!;
        private Button DrawColorGreenButton = null!;
        private Button DrawColorBlueButton = null!;
        private Button DrawColorPinkButton = null!;
        private Button DrawColorWhiteButton = null!;
        private Button DrawColorBlackButton = null!;
        private Button DrawColorRedButton = null!;
        private Button DrawToolFreehandButton = null!;
        private Button DrawToolLineButton = null!;
        private Button DrawToolArrowButton = null!;
        private Button DrawToolRectButton = null!;
        private Button DrawToolEllipseButton = null!;
        private Button DrawThickness2Button = null!;
        private Button DrawThickness4Button = null!;
        private Button DrawThickness6Button = null!;
        private Button DrawThickness10Button = null!;
        private Button DrawFade30Button = null!;
        private Button DrawFade60Button = null!;
        private Button DrawFade300Button = null!;
        private Button DrawUndoButton = null!;
        private Border DrawingToolbarBorder = null!;
        private Popup DrawingToolbarPopup = null!;
        private Button PlayPauseButton = null!;
        private Button ToggleMonitorScopeButton = null!;
        private TextBlock SpeedTextBlock = null!;
        private TextBlock TimeTextBlock = null!;
        private CheckBox ScreenEfficiencyCheckBox = null!;
        private Slider SeekSlider = null!;
        private Border ControlsAreaBorder = null!;
        private Popup ControlsPopup = null!;

        /// <summary>
        /// Builds and wires the view once. The _contentLoaded guard makes repeated calls no-ops, so
        /// handlers are never attached twice. Window-level Preview handlers see mouse and key input
        /// before any child element. The check box reads _screenEfficiencyModeEnabled for its
        /// initial state, so that field must be set before this runs.
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }

            _contentLoaded = true;

            // A borderless, black, topmost window; the caller sizes it over the monitors.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Background = Brushes.Black;
            Topmost = true;

            MouseMove += Window_MouseMove;
            PreviewMouseLeftButtonDown += Window_PreviewMouseLeftButtonDown;
            PreviewMouseLeftButtonUp += Window_PreviewMouseLeftButtonUp;
            PreviewMouseRightButtonDown += Window_PreviewMouseRightButtonDown;
            PreviewMouseRightButtonUp += Window_PreviewMouseRightButtonUp;
            PreviewKeyDown += Window_KeyDown;

            RootGrid = new Grid();

            FullscreenHost = new MpvHostControl();
            RootGrid.Children.Add(FullscreenHost);

            DrawingOverlayCanvas = new Canvas();
            DrawingOverlayRoot = new Border { Child = DrawingOverlayCanvas };
            DrawingOverlayPopup = new Popup { Child = DrawingOverlayRoot };
            RootGrid.Children.Add(DrawingOverlayPopup);

            DrawColorOrangeButton = CreateColorButton("Orange");
            DrawColorGreenButton = CreateColorButton("LimeGreen");
            DrawColorBlueButton = CreateColorButton("#38BDF8");
            DrawColorPinkButton = CreateColorButton("#F472B6");
            DrawColorWhiteButton = CreateColorButton("White");
            DrawColorBlackButton = CreateColorButton("Black");
            DrawColorRedButton = CreateColorButton("#EF4444");
            DrawToolFreehandButton = CreateLayoutButton(DrawToolButton_Click, "Pen", "Freehand");
            DrawToolLineButton = CreateLayoutButton(DrawToolButton_Click, "Line", "Line");
            DrawToolArrowButton = CreateLayoutButton(DrawToolButton_Click, "Arrow", "Arrow");
            DrawToolRectButton = CreateLayoutButton(DrawToolButton_Click, "Rect", "Rectangle");
            DrawToolEllipseButton = CreateLayoutButton(DrawToolButton_Click, "Ellipse", "Ellipse");
            DrawThickness2Button = CreateLayoutButton(DrawThicknessButton_Click, "2", "2");
            DrawThickness4Button = CreateLayoutButton(DrawThicknessButton_Click, "4", "4");
            DrawThickness6Button = CreateLayoutButton(DrawThicknessButton_Click, "6", "6");
            DrawThickness10Button = CreateLayoutButton(DrawThicknessButton_Click, "10", "10");
            DrawFade30Button = CreateLayoutButton(DrawFadeButton_Click, "30s", "30");
            DrawFade60Button = CreateLayoutButton(DrawFadeButton_Click, "1m", "60");
            DrawFade300Button = CreateLayoutButton(DrawFadeButton_Click, "5m", "300");
            DrawUndoButton = CreateLayoutButton(DrawUndoButton_Click, "Undo");

            var toolbarPanel = new StackPanel { Orientation = Orientation.Horizontal };
            toolbarPanel.Children.Add(DrawColorOrangeButton);
            toolbarPanel.Children.Add(DrawColorGreenButton);
            toolbarPanel.Children.Add(DrawColorBlueButton);
            toolbarPanel.Children.Add(DrawColorPinkButton);
            toolbarPanel.Children.Add(DrawColorWhiteButton);
            toolbarPanel.Children.Add(DrawColorBlackButton);
            toolbarPanel.Children.Add(DrawColorRedButton);
            toolbarPanel.Children.Add(DrawToolFreehandButton);
            toolbarPanel.Children.Add(DrawToolLineButton);
            toolbarPanel.Children.Add(DrawToolArrowButton);
            toolbarPanel.Children.Add(DrawToolRectButton);
            toolbarPanel.Children.Add(DrawToolEllipseButton);
            toolbarPanel.Children.Add(DrawThickness2Button);
            toolbarPanel.Children.Add(DrawThickness4Button);
            toolbarPanel.Children.Add(DrawThickness6Button);
            toolbarPanel.Children.Add(DrawThickness10Button);
            toolbarPanel.Children.Add(DrawFade30Button);
            toolbarPanel.Children.Add(DrawFade60Button);
            toolbarPanel.Children.Add(DrawFade300Button);
            toolbarPanel.Children.Add(DrawUndoButton);

            DrawingToolbarBorder = new Border { Child = toolbarPanel, Background = BarBackground, Padding = new Thickness(6), CornerRadius = new CornerRadius(6) };
            DrawingToolbarBorder.MouseEnter += DrawingToolbarBorder_MouseEnter;
            DrawingToolbarBorder.MouseLeave += DrawingToolbarBorder_MouseLeave;
            DrawingToolbarBorder.PreviewMouseLeftButtonDown += DrawingToolbarBorder_PreviewMouseLeftButtonDown;
            DrawingToolbarBorder.PreviewMouseRightButtonDown += DrawingToolbarBorder_PreviewMouseRightButtonDown;
            DrawingToolbarBorder.PreviewMouseLeftButtonUp += DrawingToolbarBorder_PreviewMouseLeftButtonUp;
            DrawingToolbarPopup = new Popup { Child = DrawingToolbarBorder };
            RootGrid.Children.Add(DrawingToolbarPopup);

            PlayPauseButton = CreateLayoutButton(PlayPause_Click, "Pause");
            var seekBackButton = CreateLayoutButton(SeekBack_Click, "-10s");
            var frameBackButton = CreateLayoutButton(FrameBack_Click, "< Frame");
            ToggleMonitorScopeButton = CreateLayoutButton(ToggleMonitorScope_Click, "To Needed Screens");
            SpeedTextBlock = new TextBlock { Text = "1x", Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
            ScreenEfficiencyCheckBox = new CheckBox
            {
                Content = "Screen efficiency",
                IsChecked = _screenEfficiencyModeEnabled,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            ScreenEfficiencyCheckBox.Click += ScreenEfficiencyCheckBox_Click;
            var frameForwardButton = CreateLayoutButton(FrameForward_Click, "Frame >");
            var seekForwardButton = CreateLayoutButton(SeekForward_Click, "+10s");

            var buttonRow = new StackPanel { Orientation = Orientation.Horizontal };
            buttonRow.Children.Add(PlayPauseButton);
            buttonRow.Children.Add(seekBackButton);
            buttonRow.Children.Add(frameBackButton);
            buttonRow.Children.Add(ToggleMonitorScopeButton);
            buttonRow.Children.Add(SpeedTextBlock);
            buttonRow.Children.Add(ScreenEfficiencyCheckBox);
            buttonRow.Children.Add(frameForwardButton);
            buttonRow.Children.Add(seekForwardButton);
            foreach (var speed in new[] { "0.25", "0.5", "1", "1.5", "2", "4" })
            {
                buttonRow.Children.Add(CreateLayoutButton(SpeedButton_Click, speed + "x", speed));
            }

            SeekSlider = new Slider { Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true, Margin = new Thickness(0, 6, 0, 0) };
            SeekSlider.PreviewMouseLeftButtonDown += SeekSlider_PreviewMouseLeftButtonDown;
            SeekSlider.PreviewMouseMove += SeekSlider_PreviewMouseMove;
            SeekSlider.PreviewMouseLeftButtonUp += SeekSlider_PreviewMouseLeftButtonUp;
            SeekSlider.LostMouseCapture += SeekSlider_LostMouseCapture;
            SeekSlider.ValueChanged += SeekSlider_ValueChanged;
            TimeTextBlock = new TextBlock { Text = "00:00 / --:--", Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 4) };
            var closeButton = CreateLayoutButton(Close_Click, "Close (Esc)");
            closeButton.HorizontalAlignment = HorizontalAlignment.Right;

            var controlsPanel = new StackPanel();
            controlsPanel.Children.Add(buttonRow);
            controlsPanel.Children.Add(SeekSlider);
            controlsPanel.Children.Add(TimeTextBlock);
            controlsPanel.Children.Add(closeButton);

            ControlsAreaBorder = new Border { Child = controlsPanel, Background = BarBackground, Padding = new Thickness(8), CornerRadius = new CornerRadius(6) };
            ControlsAreaBorder.PreviewMouseLeftButtonDown += ControlsAreaBorder_PreviewMouseLeftButtonDown;
            ControlsAreaBorder.PreviewMouseRightButtonDown += ControlsAreaBorder_PreviewMouseRightButtonDown;
            ControlsAreaBorder.PreviewMouseLeftButtonUp += ControlsAreaBorder_PreviewMouseLeftButtonUp;
            ControlsAreaBorder.MouseEnter += ControlsAreaBorder_MouseEnter;
            ControlsAreaBorder.MouseLeave += ControlsAreaBorder_MouseLeave;
            ControlsPopup = new Popup { Child = ControlsAreaBorder };
            RootGrid.Children.Add(ControlsPopup);

            Content = RootGrid;
        }

        /// <summary>The Tag is what the click handler reads (a tool name, a number or a colour).</summary>
        private static Button CreateLayoutButton(RoutedEventHandler clickHandler, object? content = null, string? tag = null)
        {
            // MinWidth 34 keeps one-character labels such as "2" from making very narrow buttons.
            // Tag stays null when none is given, as for Undo and the transport buttons.
            var button = new Button { Content = content, Tag = tag, MinWidth = 34, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(2) };
            button.Click += clickHandler;
            return button;
        }

        /// <summary>
        /// colorTag must be a form WPF's ColorConverter accepts, a named colour or #RRGGBB. The
        /// same string becomes the Tag that DrawColorButton_Click reads, so the swatch and the
        /// chosen colour agree.
        /// </summary>
        private Button CreateColorButton(string colorTag)
        {
            var swatch = new Rectangle { Width = 16, Height = 16, Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorTag)) };
            return CreateLayoutButton(DrawColorButton_Click, swatch, colorTag);
        }

        /// <summary>
        /// Rebuilds one saved shape onto the local canvas. Returns false when the snapshot lacks
        /// the geometry its kind needs.
        /// </summary>
        private bool TryRestoreShapeSnapshot(FullscreenDrawingShapeSnapshot snapshot, DateTime now, out FadingDrawStroke? stroke)
        {
            stroke = null;
            var settings = new DrawingToolSettings(
                snapshot.ShapeKind,
                snapshot.StrokeColor,
                snapshot.ThicknessDip,
                snapshot.Lifetime,
                snapshot.FadeEnabled,
                snapshot.FillSolid);
            // Falls back to the first point, then to the origin, when no explicit start point was
            // saved.
            var startPoint = snapshot.StartPoint ?? snapshot.Points?.FirstOrDefault() ?? new Point(0, 0);
            // The element type comes from CreateShapeElement for the saved kind. The Freehand,
            // Arrow and Line cases check that type before writing geometry and return false on a
            // mismatch.
            var shape = CreateShapeElement(settings);
            // A kind with no case here reaches the canvas as created, with no geometry applied.
            switch (snapshot.ShapeKind)
            {
                case DrawingShapeKind.Freehand:
                case DrawingShapeKind.Arrow:
                    // Freehand and arrow both rebuild as polylines. A snapshot without points is
                    // dropped.
                    if (shape is not Polyline polyline || snapshot.Points == null || snapshot.Points.Count == 0)
                    {
                        return false;
                    }

                    // Points are copied in saved order, so a freehand path or an arrow keeps its
                    // point sequence.
                    foreach (var point in snapshot.Points)
                    {
                        polyline.Points.Add(point);
                    }

                    break;
                case DrawingShapeKind.Line:
                    // A line is rebuilt only from StartPoint and EndPoint; any saved Points are
                    // ignored.
                    if (shape is not Line line
                        || !snapshot.StartPoint.HasValue
                        || !snapshot.EndPoint.HasValue)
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
                    if (!snapshot.BoundsRect.HasValue)
                    {
                        return false;
                    }

                    // Rectangles and ellipses are placed by Canvas.Left/Top and sized by
                    // Width/Height, so their geometry is the bounding box alone.
                    var bounds = snapshot.BoundsRect.Value;
                    Canvas.SetLeft(shape, bounds.Left);
                    Canvas.SetTop(shape, bounds.Top);
                    if (shape is FrameworkElement frameworkElement)
                    {
                        frameworkElement.Width = bounds.Width;
                        frameworkElement.Height = bounds.Height;
                    }
                    break;
            }

            // The shape is added to the canvas only after its geometry is valid. A false return
            // never touches the canvas.
            _drawingOverlayWindow.DrawingCanvas.Children.Add(shape);
            // Age is carried across the rebuild, so fading resumes where it left off. For example,
            // a 300 s stroke captured at 90 s old gets createdUtc = now - 90 s and reappears at
            // opacity 0.7.
            var createdUtc = now - snapshot.ElapsedAge;
            // A negative ElapsedAge would put creation in the future, so it is clamped to now.
            if (createdUtc > now)
            {
                createdUtc = now;
            }
            // Lifetime, FadeEnabled and FillSolid come straight from the snapshot, so the fade
            // timer treats a restored stroke like one drawn live.
            stroke = new FadingDrawStroke(
                shape,
                createdUtc,
                snapshot.Lifetime,
                startPoint,
                snapshot.ShapeKind,
                snapshot.FadeEnabled,
                snapshot.FillSolid);
            return true;
        }

        /// <summary>
        /// Ends only the given button's stroke. A stroke on the other button carries on.
        /// </summary>
        private void EndDrawStroke(bool isRightButton)
        {
            if (isRightButton)
            {
                _rightDrawPending = false;
                _activeRightDrawStroke = null;
            }
            else
            {
                _leftDrawPending = false;
                _activeLeftDrawStroke = null;
            }
        }

        /// <summary>
        /// Only forgets the pending flags and active stroke references for both buttons. Shapes
        /// already on the canvas stay.
        /// </summary>
        private void CancelPendingAndActiveDrawStrokes()
        {
            _leftDrawPending = false;
            _rightDrawPending = false;
            _activeLeftDrawStroke = null;
            _activeRightDrawStroke = null;
        }

        private void ClearAllDrawings()
        {
            // Cancelled first, so no in-progress stroke keeps pointing at a shape that is about to
            // leave the canvas.
            CancelPendingAndActiveDrawStrokes();

            foreach (var stroke in _drawingStrokes)
            {
                _drawingOverlayWindow.DrawingCanvas.Children.Remove(stroke.Shape);
            }

            _drawingStrokes.Clear();
            // Also drops canvas children that are not tracked in _drawingStrokes.
            _drawingOverlayWindow.DrawingCanvas.Children.Clear();

            // Each mirror window clears its own overlay, so one call here wipes drawings on every
            // monitor.
            foreach (var mirror in _sparseMirrorWindows)
            {
                mirror.ClearDrawingOverlay();
            }

            // Resets the record of the latest local drawing and of the last mirror drawn on, so
            // tracking starts fresh with the next stroke.
            _lastLocalDrawingCreatedUtc = DateTime.MinValue;
            _lastDrawingMirrorWindow = null;
        }

        private FullscreenDrawingSessionSnapshot? CaptureDrawingSessionSnapshot()
        {
            var controller = ExportLocalDrawingSnapshot();
            // Mirror snapshots keep the order of _sparseMirrorWindows, and restore pairs them back
            // by that index.
            var mirrors = _sparseMirrorWindows.Select(m => m.ExportDrawingSnapshot()).ToList();
            // Null means nothing is drawn on any window, so there is nothing to carry over.
            if (controller.Shapes.Count == 0 && mirrors.All(m => m.Shapes.Count == 0))
            {
                return null;
            }

            return new FullscreenDrawingSessionSnapshot(controller, mirrors);
        }

        private void RestoreDrawingSessionSnapshotIfAny()
        {
            if (_initialDrawingSessionSnapshot == null)
            {
                return;
            }

            // The controller goes first because RestoreLocalDrawingSnapshot calls
            // ClearAllDrawings, which also clears every mirror. Restoring the mirrors earlier
            // would wipe them again.
            RestoreLocalDrawingSnapshot(_initialDrawingSessionSnapshot.Controller);
            // Mirrors are paired with snapshots by index. If the monitor count changed, extra
            // snapshots or extra mirrors are skipped.
            var mirrorCount = Math.Min(_sparseMirrorWindows.Count, _initialDrawingSessionSnapshot.Mirrors.Count);
            for (var i = 0; i < mirrorCount; i++)
            {
                _sparseMirrorWindows[i].RestoreDrawingSnapshot(_initialDrawingSessionSnapshot.Mirrors[i]);
            }

            // Restored once: a later restart of playback (scope or efficiency toggle) clears the
            // drawings first and restores none.
            _initialDrawingSessionSnapshot = null;
        }

        private FullscreenDrawingWindowSnapshot ExportLocalDrawingSnapshot()
        {
            // One timestamp for all shapes keeps their exported ages consistent with each other.
            var now = DateTime.UtcNow;
            // Strokes for which CreateShapeSnapshot returns null are dropped, so the export can
            // hold fewer shapes than _drawingStrokes.
            return new FullscreenDrawingWindowSnapshot(
                _drawingStrokes
                    .Select(stroke => CreateShapeSnapshot(stroke, now))
                    .Where(snapshot => snapshot != null)
                    .Cast<FullscreenDrawingShapeSnapshot>()
                    .ToList());
        }

        private void RestoreLocalDrawingSnapshot(FullscreenDrawingWindowSnapshot? snapshot)
        {
            // Clears first, so restoring a null or empty snapshot still wipes every existing
            // drawing.
            ClearAllDrawings();
            if (snapshot is null || snapshot.Shapes.Count == 0)
            {
                return;
            }

            var now = DateTime.UtcNow;
            foreach (var shapeSnapshot in snapshot.Shapes)
            {
                // A shape that fails to restore is skipped and the rest still come back. Its false
                // return left the canvas untouched.
                if (TryRestoreShapeSnapshot(shapeSnapshot, now, out var stroke) && stroke != null)
                {
                    _drawingStrokes.Add(stroke);
                }
            }

            if (_drawingStrokes.Count > 0)
            {
                // The overlay is shown only when at least one shape came back.
                EnsureDrawingOverlayPopupVisible(true);
                _drawingOverlayWindow.DrawingCanvas.InvalidateVisual();
            }
        }

        /// <summary>
        /// Each tick first feeds cursor input, then updates fades. The timer interval therefore
        /// sets both how often strokes are sampled and how smoothly shapes fade.
        /// </summary>
        private void DrawingFadeTimer_Tick(object? sender, EventArgs e)
        {
            // Polls before the empty check, so edge hover and new strokes still work when no
            // drawings exist.
            PollDrawingInputFromCursor();

            if (_drawingStrokes.Count == 0)
            {
                return;
            }

            var now = DateTime.UtcNow;
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (var i = _drawingStrokes.Count - 1; i >= 0; i--)
            {
                var stroke = _drawingStrokes[i];
                // Every stroke in a tick is measured against the same now. A restored stroke's
                // CreatedUtc was backdated, so its age continues from the snapshot.
                var age = now - stroke.CreatedUtc;
                // Strokes with fading disabled are never removed here. Only ClearAllDrawings or a
                // restore drops them.
                if (stroke.FadeEnabled && age >= stroke.Lifetime)
                {
                    // For example, a 60 s fading stroke at age 60 s leaves the canvas and the list
                    // together, so no invisible element is left behind.
                    _drawingOverlayWindow.DrawingCanvas.Children.Remove(stroke.Shape);
                    _drawingStrokes.RemoveAt(i);
                    continue;
                }

                if (!stroke.FadeEnabled)
                {
                    stroke.Shape.Opacity = 1;
                    continue;
                }

                // Guards the division below against a zero or negative lifetime.
                if (stroke.Lifetime.TotalMilliseconds <= 0)
                {
                    stroke.Shape.Opacity = 1;
                    continue;
                }

                // Linear fade from 1 to 0 over the lifetime. For example, 15 s into 60 s gives
                // 0.75. The clamp keeps a negative age from pushing opacity above 1.
                var opacity = 1 - (age.TotalMilliseconds / stroke.Lifetime.TotalMilliseconds);
                stroke.Shape.Opacity = Math.Clamp(opacity, 0, 1);
            }

            // One invalidate after all opacity changes rather than one per stroke.
            _drawingOverlayWindow.DrawingCanvas.InvalidateVisual();
        }

        private void PollDrawingInputFromCursor()
        {
            // Skipped while the window has no size yet or is hidden.
            if (ActualWidth <= 0 || ActualHeight <= 0 || !IsVisible)
            {
                return;
            }

            // Reads the global cursor in screen coordinates, whichever window receives mouse
            // events, then maps it into overlay DIPs.
            var cursorScreen = System.Windows.Forms.Control.MousePosition;
            if (!_drawingOverlayWindow.TryMapScreenPoint(cursorScreen, out var cursorDip))
            {
                return;
            }

            // Edge hovers are checked on every tick, even with no stroke in progress.
            TryHandleControllerTopEdgeHover(cursorDip);
            TryHandleControllerBottomEdgeHover(cursorDip);

            // Drawing updates are only fed while a stroke on either button is pending or active.
            if (!_leftDrawPending
                && !_rightDrawPending
                && _activeLeftDrawStroke == null
                && _activeRightDrawStroke == null)
            {
                return;
            }

            // Button states are read from the Mouse class at poll time, next to the cursor
            // position, rather than taken from mouse events.
            UpdateDrawingFromMouse(
                cursorDip,
                Mouse.LeftButton == MouseButtonState.Pressed,
                Mouse.RightButton == MouseButtonState.Pressed);
        }

        /// <summary>
        /// A readonly record struct, so cells compare by value: same screen index, row, column and
        /// bounds.
        /// </summary>
        private readonly record struct LocalMonitorGridCell(int ScreenIndex, int Row, int Col, Rect BoundsDip);
    }
}
