/*
 * Defines the nested value types that the fullscreen player window uses: recording layout data,
 * placements of a controller tile and its mirror tiles, and drawn shapes that may fade. It also
 * handles the screen efficiency checkbox. Display rectangles measured on the recording canvas are
 * scaled into crop rectangles in the target video's pixels. The checkbox handler restarts playback
 * only in all-monitors mode, keeping the current position, pause state and speed, and closes the
 * window if the restart fails.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfControls = System.Windows.Controls;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Screen = System.Windows.Forms.Screen;
using TradeMetricsApp.Services;

namespace TradeMetricsPlayer;

public partial class FullscreenVideoWindow : Window
{
    private readonly record struct TemplateGridCell(int Row, int Col, RecordingLayoutDisplayRect Display);

    private readonly record struct SparsePlaybackPlacedItem(
        int ScreenIndex,
        int Row,
        int Col,
        Rect BoundsDip,
        CropPixels Crop);

    private readonly record struct SparsePlaybackPlacement(
        SparsePlaybackPlacedItem Controller,
        IReadOnlyList<SparsePlaybackPlacedItem> Mirrors);

    private readonly record struct RecordingLayoutInfo(
        int CanvasWidth,
        int CanvasHeight,
        int DisplayCount,
        double UsedAspectRatio,
        bool Compact,
        int EmptyCount,
        IReadOnlyList<RecordingLayoutDisplayRect> Displays);

    private readonly record struct RecordingLayoutDisplayRect(
        int X,
        int Y,
        int Width,
        int Height,
        string Name)
    {
        public System.Drawing.Rectangle ToRectangle() => new(X, Y, Width, Height);

        /// <summary>
        /// Maps this canvas rectangle into video pixels, using separate x and y scales. Example:
        /// with a 3840x1080 canvas, a 1920x540 video and the rectangle X=1920, Y=0, W=1920, H=1080,
        /// both scales are 0.5, so the crop is 960,0,960,540. Returns false with a default crop
        /// when any dimension is zero or negative.
        /// </summary>
        public bool TryCreateScaledCropPixels(
            int canvasWidth,
            int canvasHeight,
            int targetVideoWidth,
            int targetVideoHeight,
            out CropPixels crop)
        {
            crop = default;
            if (canvasWidth <= 0 || canvasHeight <= 0 || targetVideoWidth <= 0 || targetVideoHeight <= 0)
            {
                return false;
            }

            var xScale = (double)targetVideoWidth / canvasWidth;
            var yScale = (double)targetVideoHeight / canvasHeight;
            // Left and top are clamped into the range 0 to size-1, so a start point always lies
            // inside the video.
            var cropX = Math.Clamp((int)Math.Round(X * xScale), 0, Math.Max(0, targetVideoWidth - 1));
            var cropY = Math.Clamp((int)Math.Round(Y * yScale), 0, Math.Max(0, targetVideoHeight - 1));
            // Right and bottom are kept at least one pixel past the start and no further than the
            // video edge. A rectangle lying outside the video therefore still yields a one-pixel
            // crop at the edge.
            var cropRight = Math.Clamp((int)Math.Round((X + Width) * xScale), cropX + 1, targetVideoWidth);
            var cropBottom = Math.Clamp((int)Math.Round((Y + Height) * yScale), cropY + 1, targetVideoHeight);
            var cropWidth = cropRight - cropX;
            var cropHeight = cropBottom - cropY;
            if (cropWidth <= 0 || cropHeight <= 0)
            {
                return false;
            }

            crop = new CropPixels(cropX, cropY, cropWidth, cropHeight);
            return true;
        }
    }

    /// <summary>
    /// Pairs a drawn shape with its creation time, lifetime, start point, kind and fill and fade
    /// flags. Every value is fixed when the object is built.
    /// </summary>
    private sealed class FadingDrawStroke
    {
        public FadingDrawStroke(
            System.Windows.Shapes.Shape shape,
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

        public System.Windows.Shapes.Shape Shape { get; }

        public DateTime CreatedUtc { get; }

        public TimeSpan Lifetime { get; }

        public Point StartPoint { get; }

        public DrawingShapeKind ShapeKind { get; }

        public bool FadeEnabled { get; }

        public bool FillSolid { get; }
    }

    private async void ScreenEfficiencyCheckBox_Click(object sender, RoutedEventArgs e)
    {
        MarkInteraction();
        // An indeterminate (null) checkbox state counts as enabled.
        var requestedEnabled = ScreenEfficiencyCheckBox.IsChecked != false;
        // If the mode did not change, only focus is restored.
        if (_screenEfficiencyModeEnabled == requestedEnabled)
        {
            RestorePlaybackFocus();
            return;
        }

        _screenEfficiencyModeEnabled = requestedEnabled;
        // Outside all-monitors mode the new flag is only stored, and playback is not restarted.
        if (!_isAllMonitorsMode)
        {
            RestorePlaybackFocus();
            return;
        }

        ClearAllDrawings();
        var currentState = await _player.GetPlaybackStateAsync();
        // The live player state is preferred. When the player returns no state, the cached fields
        // are used, and the position is clamped to zero or more.
        var anchorSeconds = Math.Max(currentState?.PositionSeconds ?? _positionSeconds, 0);
        var paused = currentState?.IsPaused ?? _isPaused;
        var speed = currentState?.Speed ?? _speed;
        var switched = await StartPlaybackForCurrentScopeAsync(
            anchorSeconds,
            paused,
            speed);

        // If playback cannot restart in the new scope, the window closes.
        if (!switched)
        {
            Close();
            return;
        }

        await RefreshPlaybackStateAsync();
        RestorePlaybackFocus();
    }
}
