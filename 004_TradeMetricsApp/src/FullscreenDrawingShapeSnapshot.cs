using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace TradeMetricsApp
{
    /// <summary>
    /// Record equality compares Points by list reference, not contents, so two snapshots with equal
    /// coordinates in separate lists are unequal. The optional Start, End and Bounds members may
    /// each be null, and Points is null for shapes drawn from two points.
    /// </summary>
    public sealed record FullscreenDrawingShapeSnapshot(
        DrawingShapeKind ShapeKind,
        Color StrokeColor,
        double ThicknessDip,
        bool FillSolid,
        bool FadeEnabled,
        TimeSpan Lifetime,
        TimeSpan ElapsedAge,
        IReadOnlyList<Point>? Points,
        Point? StartPoint,
        Point? EndPoint,
        Rect? BoundsRect);
}
