/*
 * Records that capture a fullscreen drawing session: the shapes of one controller window plus
 * those of each mirror window.
 */
using System.Collections.Generic;

namespace TradeMetricsApp;

public sealed record FullscreenDrawingSessionSnapshot(
    FullscreenDrawingWindowSnapshot Controller,
    IReadOnlyList<FullscreenDrawingWindowSnapshot> Mirrors);

public sealed record FullscreenDrawingWindowSnapshot(
    IReadOnlyList<FullscreenDrawingShapeSnapshot> Shapes);
