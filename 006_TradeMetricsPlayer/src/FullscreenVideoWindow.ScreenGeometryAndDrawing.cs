/*
 * Holds the geometry, layout-parsing and drawing helpers of the fullscreen video window. The
 * geometry helpers take a screen array plus a bitmask in which bit i selects screens[i]: they test
 * whether the chosen screens form one connected group, take their bounding union and pixel area,
 * and convert between device pixels and WPF DIP units. The layout parser reads a recording's JSON
 * layout into a RecordingLayoutInfo whose display rects are later scaled to video pixels for
 * cropping. Mouse drawing runs per button: a press records a pending start, a drag of at least 5
 * units creates a shape on the overlay canvas and then reshapes it, and release ends it. Undo and
 * snapshot helpers work on the resulting stroke list and on mirror windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using TradeMetricsApp.Services;

namespace TradeMetricsPlayer
{
    /// <summary>
    /// Окно полноэкранного просмотра видео
    /// </summary>
    public partial class FullscreenVideoWindow : Window
    {
        /// <summary>
        /// Checks whether the screens picked by the bitmask form one connected group. It does a
        /// breadth-first search from the first selected screen, linking any two selected screens
        /// that RectsTouchOrOverlap accepts, and returns true when every selected index is reached.
        /// Unselected screens never act as bridges: with mask 0b101, screens 0 and 2 count as
        /// disconnected unless they touch each other directly, even if screen 1 sits between them.
        /// Bits at or above screens.Length are ignored.
        /// </summary>
        private static bool IsScreenSubsetConnected(System.Windows.Forms.Screen[] screens, int mask)
        {
            var indexes = new List<int>();
            for (var i = 0; i < screens.Length; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    indexes.Add(i);
                }
            }

            // Zero or one selected screen counts as connected, so an empty mask also returns true.
            if (indexes.Count <= 1)
            {
                return true;
            }

            var visited = new HashSet<int>();
            var queue = new Queue<int>();
            queue.Enqueue(indexes[0]);
            visited.Add(indexes[0]);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // Screens are marked visited when they are enqueued, so no screen enters the queue
                // twice.
                foreach (var candidate in indexes)
                {
                    if (visited.Contains(candidate))
                    {
                        continue;
                    }

                    if (RectsTouchOrOverlap(screens[current].Bounds, screens[candidate].Bounds))
                    {
                        visited.Add(candidate);
                        queue.Enqueue(candidate);
                    }
                }
            }

            // Equal counts mean the search reached every selected screen from the first one.
            return visited.Count == indexes.Count;
        }

        /// <summary>
        /// Treats two screen rectangles as neighbours when they share positive area, or when they
        /// sit side by side with more than 80 pixels of shared edge span and a gap of at most 32
        /// pixels. Example: a=(0,0,1920,1080) and b=(1920,0,1920,1080) give overlapX=0,
        /// overlapY=1080 and gapX=0, so the result is true. Two screens that meet only at a corner
        /// give overlapX=0 and overlapY=0, and the result is false.
        /// </summary>
        private static bool RectsTouchOrOverlap(System.Drawing.Rectangle a, System.Drawing.Rectangle b)
        {
            var overlapX = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
            var overlapY = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
            // Both overlaps positive means the rectangles intersect with real area.
            if (overlapX > 0 && overlapY > 0)
            {
                return true;
            }

            // Gaps are clamped at zero, so an axis on which the rectangles overlap reports a gap
            // of 0 rather than a negative number.
            var gapX = Math.Max(0, Math.Max(a.Left, b.Left) - Math.Min(a.Right, b.Right));
            var gapY = Math.Max(0, Math.Max(a.Top, b.Top) - Math.Min(a.Bottom, b.Bottom));
            // The 80-pixel span requirement keeps corner contacts and thin slivers from counting
            // as adjacency.
            var verticalOverlap = overlapY > 80;
            var horizontalOverlap = overlapX > 80;
            return (verticalOverlap && gapX <= 32) || (horizontalOverlap && gapY <= 32);
        }

        /// <summary>
        /// Returns the bounding rectangle of all screens selected by the mask, in the screens'
        /// pixel coordinates, or Rectangle.Empty when no bit selects a screen. The union also
        /// covers any dead space between the chosen screens.
        /// </summary>
        private static System.Drawing.Rectangle GetUnionRect(System.Windows.Forms.Screen[] screens, int mask)
        {
            System.Drawing.Rectangle? result = null;
            for (var i = 0; i < screens.Length; i++)
            {
                if ((mask & (1 << i)) == 0)
                {
                    continue;
                }

                // The first selected screen seeds the result, and each later one widens it through
                // Rectangle.Union.
                result = result == null
                    ? screens[i].Bounds
                    : System.Drawing.Rectangle.Union(result.Value, screens[i].Bounds);
            }

            return result ?? System.Drawing.Rectangle.Empty;
        }

        /// <summary>
        /// Counts set bits by testing the lowest bit and shifting right. Example: 0b1011 yields 3.
        /// </summary>
        private static int CountBits(int value)
        {
            var count = 0;
            while (value != 0)
            {
                count += value & 1;
                value >>= 1;
            }

            return count;
        }

        /// <summary>
        /// Sums the pixel areas of the selected screens one by one, so dead space that GetUnionRect
        /// would include is left out. Using double keeps large width×height products from
        /// overflowing int. Example: two 1920x1080 screens give 4147200.
        /// </summary>
        private static double GetSelectedArea(System.Windows.Forms.Screen[] screens, int mask)
        {
            double result = 0;
            for (var i = 0; i < screens.Length; i++)
            {
                if ((mask & (1 << i)) == 0)
                {
                    continue;
                }

                result += (double)screens[i].Bounds.Width * screens[i].Bounds.Height;
            }

            return result;
        }

        /// <summary>
        /// Converts a rectangle in device pixels to DIP units. With no composition target, it
        /// returns the pixel values unchanged. When the window is loaded, it maps both corners
        /// through PointFromScreen. Otherwise, or if that throws, it scales the corners with the
        /// device-to-DIP matrix.
        /// </summary>
        private System.Windows.Rect ConvertPixelsToDip(System.Drawing.Rectangle rectPixels)
        {
            // `CompositionTarget` доступен только у окна, которое уже построило visual tree.
            var source = PresentationSource.FromVisual(this);
            // Without a composition target there is no DPI transform to apply, so pixels are
            // passed through 1:1.
            if (source?.CompositionTarget == null)
            {
                return new System.Windows.Rect(
                    rectPixels.Left,
                    rectPixels.Top,
                    rectPixels.Width,
                    rectPixels.Height);
            }

            // PointFromScreen needs a loaded window; the Math.Max(1, …) below keeps the width and
            // height of this path at least 1 DIP.
            if (IsLoaded)
            {
                try
                {
                    var topLeft = PointFromScreen(
                        new System.Windows.Point(rectPixels.Left, rectPixels.Top));
                    var bottomRight = PointFromScreen(
                        new System.Windows.Point(rectPixels.Right, rectPixels.Bottom));

                    // The corners come back relative to the window, so Left and Top are added to
                    // place the result in the same coordinate space as the window position.
                    return new System.Windows.Rect(
                        Left + topLeft.X,
                        Top + topLeft.Y,
                        Math.Max(1, bottomRight.X - topLeft.X),
                        Math.Max(1, bottomRight.Y - topLeft.Y));
                }
                catch
                {
                    // Фоллбэк ниже через матрицу преобразования.
                }
            }

            // Fallback scaling by the DPI matrix, with no minimum size. At 150% scaling, the pixel
            // rect (0,0,1920,1080) becomes (0,0,1280,720).
            var transform = source.CompositionTarget.TransformFromDevice;
            var tl = transform.Transform(new System.Windows.Point(rectPixels.Left, rectPixels.Top));
            var br = transform.Transform(new System.Windows.Point(rectPixels.Right, rectPixels.Bottom));
            return new System.Windows.Rect(tl, br);
        }

        /// <summary>
        /// Does the reverse mapping for a single point, from DIP to device pixels through
        /// TransformToDevice. The point is returned unchanged when no composition target exists.
        /// </summary>
        private System.Windows.Point ConvertDipToPixels(System.Windows.Point pointDip)
        {
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget == null)
            {
                return pointDip;
            }

            var transform = source.CompositionTarget.TransformToDevice;
            return transform.Transform(pointDip);
        }

        /// <summary>
        /// Produces a crop rectangle in video pixels for one display of a recorded layout. It fails
        /// early while the video frame size is still zero or negative. Otherwise it hands the
        /// canvas size and the video size to the display rect's own scaling method.
        /// </summary>
        private bool TryCreateCropPixels(
            RecordingLayoutInfo layout,
            RecordingLayoutDisplayRect display,
            out CropPixels crop)
        {
            crop = default;
            if (_videoPixelWidth <= 0 || _videoPixelHeight <= 0)
            {
                return false;
            }

            return display.TryCreateScaledCropPixels(
                layout.CanvasWidth,
                layout.CanvasHeight,
                _videoPixelWidth,
                _videoPixelHeight,
                out crop);
        }

        /// <summary>
        /// Parses a recording's layout JSON. It accepts only an object with schema "tr_layout_v1",
        /// a mode of single, selected or all, a positive canvas size, non-negative counts, and both
        /// array properties. Any failed check or thrown exception returns false and leaves layout
        /// at its default value.
        /// </summary>
        private static bool TryParseRecordingLayoutInfo(string? rawJson, out RecordingLayoutInfo layout)
        {
            layout = default;
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return false;
            }

            try
            {
                using var document = JsonDocument.Parse(rawJson);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                // The comparisons ignore case; a missing property yields null and fails the match.
                var schema = TryGetStringProperty(root, "schema");
                if (!string.Equals(schema, "tr_layout_v1", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var mode = TryGetStringProperty(root, "mode");
                if (!string.Equals(mode, "single", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(mode, "selected", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(mode, "all", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // TryGetIntProperty returns -1 for a missing or non-numeric value, so this check
                // also rejects an absent canvas size.
                var canvasWidth = TryGetIntProperty(root, "canvas_w");
                var canvasHeight = TryGetIntProperty(root, "canvas_h");
                if (canvasWidth <= 0 || canvasHeight <= 0)
                {
                    return false;
                }

                var displayCount = TryGetIntProperty(root, "display_count");
                var emptyCount = TryGetIntProperty(root, "empty_count");
                // Because a missing count reads as -1, both display_count and empty_count must be
                // present.
                if (displayCount < 0 || emptyCount < 0)
                {
                    return false;
                }

                if (!root.TryGetProperty("displays", out var displaysElement)
                    || displaysElement.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }

                if (!root.TryGetProperty("empty_rects", out var emptyRectsElement)
                    || emptyRectsElement.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }

                var displayRects = new List<RecordingLayoutDisplayRect>();
                // Display entries that are not objects, or that do not lie fully inside the
                // canvas, are skipped rather than failing at once. Example: on a 3840x1080 canvas,
                // x=1920 with w=1920 ends exactly at 3840 and is kept, while w=2000 is dropped.
                foreach (var item in displaysElement.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var x = TryGetIntProperty(item, "x");
                    var y = TryGetIntProperty(item, "y");
                    var w = TryGetIntProperty(item, "w");
                    var h = TryGetIntProperty(item, "h");
                    if (x < 0 || y < 0 || w <= 0 || h <= 0 || (x + w) > canvasWidth || (y + h) > canvasHeight)
                    {
                        continue;
                    }

                    var name = TryGetStringProperty(item, "name") ?? string.Empty;
                    displayRects.Add(new RecordingLayoutDisplayRect(x, y, w, h, name));
                }

                // The kept displays must match display_count exactly, so a single skipped entry
                // rejects the whole layout. empty_rects is only counted here, never read.
                if (displayRects.Count == 0 || displayRects.Count != displayCount
                    || emptyRectsElement.GetArrayLength() != emptyCount)
                {
                    return false;
                }

                // The union of the display rects gives the used area's aspect ratio. Example:
                // (0,0,1920,1080) and (1920,0,1920,1080) unite to 3840x1080, so UsedAspectRatio is
                // about 3.556.
                var union = displayRects[0].ToRectangle();
                for (var i = 1; i < displayRects.Count; i++)
                {
                    union = System.Drawing.Rectangle.Union(union, displayRects[i].ToRectangle());
                }

                if (union.Width <= 0 || union.Height <= 0)
                {
                    return false;
                }

                // compact is true only when it is present as the JSON literal true; strings and
                // numbers count as false.
                var compact = root.TryGetProperty("compact", out var compactElement)
                    && (compactElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    && compactElement.GetBoolean();

                // DisplayCount comes from the kept rects, which the check above has already made
                // equal to display_count.
                layout = new RecordingLayoutInfo(
                    canvasWidth,
                    canvasHeight,
                    DisplayCount: displayRects.Count,
                    UsedAspectRatio: union.Width / (double)union.Height,
                    Compact: compact,
                    EmptyCount: Math.Max(0, emptyCount),
                    Displays: displayRects);
                return true;
            }
            catch
            {
                // Malformed JSON and type mismatches thrown while reading both end here as false.
                return false;
            }
        }

        /// <summary>
        /// Returns the property as text, or null when it is absent. A non-string value comes back
        /// as its raw JSON text, so the number 1 becomes "1".
        /// </summary>
        private static string? TryGetStringProperty(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        }

        /// <summary>
        /// Reads an integer and returns -1 when the property is absent or not a JSON number, so
        /// callers that need non-negative values can treat -1 as failure. A fractional number is
        /// rounded with Math.Round's default to-even rule: 12.5 becomes 12 and 12.6 becomes 13.
        /// </summary>
        private static int TryGetIntProperty(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return -1;
            }

            if (value.ValueKind == JsonValueKind.Number)
            {
                if (value.TryGetInt32(out var intValue))
                {
                    return intValue;
                }

                if (value.TryGetDouble(out var doubleValue))
                {
                    return (int)Math.Round(doubleValue);
                }
            }

            return -1;
        }

        /// <summary>
        /// Handles a press by recording where a stroke might start, without creating a shape yet. A
        /// shape appears only once UpdateDrawingFromMouse sees a large enough drag. Presses in the
        /// drawing toolbar zone, or in the controls zone while the controls are shown, are ignored.
        /// The right button draws a solid-filled, non-fading variant of the current tool.
        /// </summary>
        private void BeginPendingDrawStroke(bool isRightButton, System.Windows.Point point)
        {
            if ((_areControlsVisible && IsPointInControlsHotZone(point))
                || IsPointInDrawingToolbarHotZone(point))
            {
                return;
            }

            // A new settings value is built on each call, so the right-button overrides below
            // leave the selected tool fields untouched.
            var settings = GetCurrentDrawingToolSettings();
            if (isRightButton)
            {
                settings.FadeEnabled = false;
                settings.FillSolid = true;
                _rightDrawPending = true;
                _rightDrawStartPoint = point;
                _rightPendingToolSettings = settings;
            }
            else
            {
                _leftDrawPending = true;
                _leftDrawStartPoint = point;
                _leftPendingToolSettings = settings;
            }

            // The controls are hidden as soon as a possible stroke begins.
            if (_areControlsVisible)
            {
                HideControls();
            }
        }

        /// <summary>
        /// Runs on mouse move with the current button states, keeping separate state for each
        /// button. A released button ends its stroke. An active stroke takes the new point. A
        /// pending start turns into a real stroke once the pointer is at least 5 units from the
        /// press point. Left is handled before right, and the hot-zone check returns early, so
        /// moving over the controls neither extends nor ends any stroke.
        /// </summary>
        private void UpdateDrawingFromMouse(System.Windows.Point point, bool leftPressed, bool rightPressed)
        {
            if ((_areControlsVisible && IsPointInControlsHotZone(point))
                || IsPointInDrawingToolbarHotZone(point))
            {
                return;
            }

            // This runs on every move while the left button is up, not only on the move right
            // after release.
            if (!leftPressed)
            {
                EndDrawStroke(isRightButton: false);
            }
            else if (_activeLeftDrawStroke != null)
            {
                UpdateActiveDrawShape(_activeLeftDrawStroke, point);
            }
            else if (_leftDrawPending)
            {
                // Example: a press at (100,100) followed by a move to (103,104) gives a distance
                // of exactly 5.0, so the stroke is created at the press point and stretched to
                // (103,104). Movement under 5 keeps it pending, so a plain click draws nothing.
                var dragDistance = (point - _leftDrawStartPoint).Length;
                if (dragDistance >= 5.0)
                {
                    _activeLeftDrawStroke = CreateDrawStroke(_leftDrawStartPoint, _leftPendingToolSettings);
                    UpdateActiveDrawShape(_activeLeftDrawStroke, point);
                    _leftDrawPending = false;
                }
            }

            // The returns below skip only the rest of the right-button handling, because the left
            // button has already been processed.
            if (!rightPressed)
            {
                EndDrawStroke(isRightButton: true);
                return;
            }

            if (_activeRightDrawStroke != null)
            {
                UpdateActiveDrawShape(_activeRightDrawStroke, point);
                return;
            }

            if (_rightDrawPending)
            {
                var dragDistance = (point - _rightDrawStartPoint).Length;
                if (dragDistance >= 5.0)
                {
                    _activeRightDrawStroke = CreateDrawStroke(_rightDrawStartPoint, _rightPendingToolSettings);
                    UpdateActiveDrawShape(_activeRightDrawStroke, point);
                    _rightDrawPending = false;
                }

                return;
            }
        }

        /// <summary>
        /// Captures the toolbar selections as a new settings value that defaults to an outlined,
        /// fading stroke; the right button overrides both of these defaults.
        /// </summary>
        private DrawingToolSettings GetCurrentDrawingToolSettings()
        {
            return new DrawingToolSettings(
                _selectedDrawingShape,
                _selectedDrawingColor,
                _selectedDrawingThicknessDip,
                _selectedDrawingFadeLifetime,
                fillSolid: false,
                fadeEnabled: true);
        }

        /// <summary>
        /// Removes the newest local stroke from the list and from the overlay canvas. It then sets
        /// the local timestamp to the new last stroke's creation time, or to DateTime.MinValue when
        /// no strokes remain. Returns false when the list is already empty.
        /// </summary>
        private bool UndoLastLocalDrawing()
        {
            if (_drawingStrokes.Count == 0)
            {
                return false;
            }

            var last = _drawingStrokes[^1];
            _drawingStrokes.RemoveAt(_drawingStrokes.Count - 1);
            _drawingOverlayWindow.DrawingCanvas.Children.Remove(last.Shape);
            _drawingOverlayWindow.DrawingCanvas.InvalidateVisual();
            _lastLocalDrawingCreatedUtc = _drawingStrokes.Count > 0 ? _drawingStrokes[^1].CreatedUtc : DateTime.MinValue;
            return true;
        }

        /// <summary>
        /// Tries undo sources in order: first the mirror window recorded as the last drawer, then
        /// local strokes newest first, then each sparse mirror in list order until one removes
        /// something. Clearing _lastDrawingMirrorWindow after a success means the next undo starts
        /// with local strokes.
        /// </summary>
        private bool UndoLastDrawingAcrossFullscreen()
        {
            if (_lastDrawingMirrorWindow != null && _lastDrawingMirrorWindow.UndoLastDrawing())
            {
                _lastDrawingMirrorWindow = null;
                _lastLocalDrawingCreatedUtc = DateTime.MinValue;
                return true;
            }

            if (UndoLastLocalDrawing())
            {
                _lastDrawingMirrorWindow = null;
                return true;
            }

            foreach (var mirror in _sparseMirrorWindows)
            {
                if (mirror.UndoLastDrawing())
                {
                    _lastDrawingMirrorWindow = null;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates the shape, places it at the start point with zero extent, adds it to the overlay
        /// canvas and registers it in _drawingStrokes. Setting the local timestamp and clearing
        /// _lastDrawingMirrorWindow makes local strokes the first target of the next undo. The
        /// overlay popup is then reopened by force so the new shape is shown.
        /// </summary>
        private FadingDrawStroke CreateDrawStroke(System.Windows.Point startPoint, DrawingToolSettings toolSettings)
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
            _lastLocalDrawingCreatedUtc = createdUtc;
            _lastDrawingMirrorWindow = null;
            EnsureDrawingOverlayPopupVisible(forceReopen: true);
            return stroke;
        }

        /// <summary>
        /// Builds an unpositioned shape: a Rectangle with 2-unit rounded corners, an Ellipse, a
        /// Line with round caps, or a Polyline for Arrow and every other kind. Each shape gets its
        /// own brush. FillSolid fills a rectangle or ellipse with the stroke colour; otherwise
        /// their fill is transparent.
        /// </summary>
        private static Shape CreateShapeElement(DrawingToolSettings toolSettings)
        {
            var brush = new SolidColorBrush(toolSettings.Color);
            switch (toolSettings.Shape)
            {
                case DrawingShapeKind.Rectangle:
                    return new System.Windows.Shapes.Rectangle
                    {
                        Stroke = brush,
                        StrokeThickness = toolSettings.ThicknessDip,
                        RadiusX = 2,
                        RadiusY = 2,
                        Fill = toolSettings.FillSolid ? brush : Brushes.Transparent,
                        Opacity = 1
                    };

                case DrawingShapeKind.Ellipse:
                    return new System.Windows.Shapes.Ellipse
                    {
                        Stroke = brush,
                        StrokeThickness = toolSettings.ThicknessDip,
                        Fill = toolSettings.FillSolid ? brush : Brushes.Transparent,
                        Opacity = 1
                    };

                case DrawingShapeKind.Line:
                    return new System.Windows.Shapes.Line
                    {
                        Stroke = brush,
                        StrokeThickness = toolSettings.ThicknessDip,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        Opacity = 1
                    };

                case DrawingShapeKind.Arrow:
                    return new System.Windows.Shapes.Polyline
                    {
                        Stroke = brush,
                        StrokeThickness = toolSettings.ThicknessDip,
                        StrokeLineJoin = PenLineJoin.Round,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        Opacity = 1
                    };

                // Freehand and any other kind share the round-joined Polyline.
                default:
                    return new System.Windows.Shapes.Polyline
                    {
                        Stroke = brush,
                        StrokeThickness = toolSettings.ThicknessDip,
                        StrokeLineJoin = PenLineJoin.Round,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        Opacity = 1
                    };
            }
        }

        /// <summary>
        /// Sets up zero-size starting geometry at the press point. Rectangle and ellipse get zero
        /// size, a line starts and ends at the point, and a polyline holds just that one point.
        /// Other kinds are left untouched.
        /// </summary>
        private static void InitializeShapeGeometry(Shape shape, System.Windows.Point startPoint, DrawingShapeKind kind)
        {
            switch (kind)
            {
                case DrawingShapeKind.Rectangle:
                case DrawingShapeKind.Ellipse:
                    System.Windows.Controls.Canvas.SetLeft(shape, startPoint.X);
                    System.Windows.Controls.Canvas.SetTop(shape, startPoint.Y);
                    if (shape is FrameworkElement element)
                    {
                        element.Width = 0;
                        element.Height = 0;
                    }
                    break;

                case DrawingShapeKind.Line:
                    if (shape is System.Windows.Shapes.Line line)
                    {
                        line.X1 = startPoint.X;
                        line.Y1 = startPoint.Y;
                        line.X2 = startPoint.X;
                        line.Y2 = startPoint.Y;
                    }
                    break;

                case DrawingShapeKind.Freehand:
                case DrawingShapeKind.Arrow:
                    if (shape is System.Windows.Shapes.Polyline polyline)
                    {
                        polyline.Points.Clear();
                        polyline.Points.Add(startPoint);
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies the current pointer position to the active shape. Freehand appends a point, a
        /// line moves its end, a rectangle or ellipse is resized from its fixed start point, and an
        /// arrow is rebuilt. If the shape type does not match the kind, nothing changes.
        /// </summary>
        private static void UpdateActiveDrawShape(FadingDrawStroke stroke, System.Windows.Point point)
        {
            switch (stroke.ShapeKind)
            {
                case DrawingShapeKind.Freehand:
                    if (stroke.Shape is System.Windows.Shapes.Polyline freehand)
                    {
                        AppendDrawPoint(freehand, point);
                    }
                    break;

                case DrawingShapeKind.Line:
                    if (stroke.Shape is System.Windows.Shapes.Line line)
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
                    if (stroke.Shape is System.Windows.Shapes.Polyline arrow)
                    {
                        UpdateArrowPolyline(arrow, stroke.StartPoint, point);
                    }
                    break;
            }
        }

        /// <summary>
        /// Turns a drag in any direction into a top-left corner plus a positive size. Example:
        /// start (200,150) and end (120,190) give left 120, top 150, width 80 and height 40.
        /// </summary>
        private static void UpdateRectLikeShape(Shape shape, System.Windows.Point start, System.Windows.Point end)
        {
            var left = Math.Min(start.X, end.X);
            var top = Math.Min(start.Y, end.Y);
            var width = Math.Abs(end.X - start.X);
            var height = Math.Abs(end.Y - start.Y);
            System.Windows.Controls.Canvas.SetLeft(shape, left);
            System.Windows.Controls.Canvas.SetTop(shape, top);
            if (shape is FrameworkElement element)
            {
                element.Width = width;
                element.Height = height;
                element.InvalidateVisual();
            }
        }

        /// <summary>
        /// Rebuilds the arrow on every update: the shaft from start to end, then the head as wing1,
        /// end, wing2, so one polyline draws both shaft and V-shaped head. The head length is
        /// max(10, 3×thickness) and the half-width is max(6, 2×thickness). Example: start (0,0),
        /// end (100,0) and thickness 2 give unit direction (1,0), base (90,0), perpendicular (0,1),
        /// and wings (90,6) and (90,-6).
        /// </summary>
        private static void UpdateArrowPolyline(
            System.Windows.Shapes.Polyline polyline,
            System.Windows.Point start,
            System.Windows.Point end)
        {
            polyline.Points.Clear();
            polyline.Points.Add(start);
            polyline.Points.Add(end);

            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // At near-zero length the unit vector would divide by almost nothing, so only the
            // shaft points are kept.
            if (length > 1e-3)
            {
                var ux = dx / length;
                var uy = dy / length;
                var headLength = Math.Max(10, polyline.StrokeThickness * 3);
                var headWidth = Math.Max(6, polyline.StrokeThickness * 2);
                var baseX = end.X - ux * headLength;
                var baseY = end.Y - uy * headLength;
                var px = -uy;
                var py = ux;
                var wing1 = new System.Windows.Point(baseX + px * headWidth, baseY + py * headWidth);
                var wing2 = new System.Windows.Point(baseX - px * headWidth, baseY - py * headWidth);
                polyline.Points.Add(wing1);
                polyline.Points.Add(end);
                polyline.Points.Add(wing2);
            }

            polyline.InvalidateVisual();
        }

        /// <summary>
        /// Adds a freehand point only when it lies at least 1 unit from the previous one, which
        /// drops sub-unit jitter.
        /// </summary>
        private static void AppendDrawPoint(System.Windows.Shapes.Polyline polyline, System.Windows.Point point)
        {
            if (polyline.Points.Count > 0)
            {
                var last = polyline.Points[^1];
                if ((last - point).Length < 1.0)
                {
                    return;
                }
            }

            polyline.Points.Add(point);
            polyline.InvalidateVisual();
        }

        /// <summary>
        /// Captures a stroke's current style and geometry as a snapshot. The age is clamped to
        /// non-negative, and the colour falls back to Orange when the stroke brush is not a
        /// SolidColorBrush. Returns null when the shape type does not match the stroke's kind, or
        /// when the kind is not handled.
        /// </summary>
        private FullscreenDrawingShapeSnapshot? CreateShapeSnapshot(FadingDrawStroke stroke, DateTime now)
        {
            var brush = stroke.Shape.Stroke as System.Windows.Media.SolidColorBrush;
            var color = brush?.Color ?? System.Windows.Media.Colors.Orange;
            var thickness = stroke.Shape.StrokeThickness;
            var age = now - stroke.CreatedUtc;
            if (age < TimeSpan.Zero)
            {
                age = TimeSpan.Zero;
            }

            switch (stroke.ShapeKind)
            {
                // Polyline kinds keep a new list holding every point. EndPoint is the polyline's
                // last point, or the start point when the polyline is empty.
                case DrawingShapeKind.Freehand:
                case DrawingShapeKind.Arrow:
                    if (stroke.Shape is System.Windows.Shapes.Polyline polyline)
                    {
                        return new FullscreenDrawingShapeSnapshot(
                            stroke.ShapeKind,
                            color,
                            thickness,
                            stroke.FillSolid,
                            stroke.FadeEnabled,
                            stroke.Lifetime,
                            age,
                            polyline.Points.ToList(),
                            StartPoint: stroke.StartPoint,
                            EndPoint: polyline.Points.Count > 0 ? polyline.Points[^1] : stroke.StartPoint,
                            BoundsRect: null);
                    }

                    break;

                case DrawingShapeKind.Line:
                    if (stroke.Shape is System.Windows.Shapes.Line line)
                    {
                        return new FullscreenDrawingShapeSnapshot(
                            stroke.ShapeKind,
                            color,
                            thickness,
                            stroke.FillSolid,
                            stroke.FadeEnabled,
                            stroke.Lifetime,
                            age,
                            Points: null,
                            StartPoint: new System.Windows.Point(line.X1, line.Y1),
                            EndPoint: new System.Windows.Point(line.X2, line.Y2),
                            BoundsRect: null);
                    }

                    break;

                // The bounds come from the canvas position and size that InitializeShapeGeometry
                // and UpdateRectLikeShape set on the element.
                case DrawingShapeKind.Rectangle:
                case DrawingShapeKind.Ellipse:
                    var shape = stroke.Shape;
                    if (shape != null)
                    {
                        return new FullscreenDrawingShapeSnapshot(
                            stroke.ShapeKind,
                            color,
                            thickness,
                            stroke.FillSolid,
                            stroke.FadeEnabled,
                            stroke.Lifetime,
                            age,
                            Points: null,
                            StartPoint: stroke.StartPoint,
                            EndPoint: null,
                            BoundsRect: new System.Windows.Rect(
                                System.Windows.Controls.Canvas.GetLeft(shape),
                                System.Windows.Controls.Canvas.GetTop(shape),
                                shape.Width,
                                shape.Height));
                    }

                    break;
            }

            return null;
        }
    }
}
