/*
 * Works out how a recorded multi-display video maps onto the local monitors. Local screen and
 * recorded display positions are snapped into row and column grids by grouping nearby coordinates,
 * or, for recorded displays, by rounding offsets against the average display size.
 * ApplyRecordingLayoutPreferences turns recording metadata into preference fields.
 * UpdateBestFitAllMonitorsBounds reads those fields and passes them to an exhaustive search over
 * connected screen subsets, so the preferences must be applied first for them to count. The
 * winning rectangle, stored in DIPs, is what GetAllMonitorsTargetBounds returns unless an override
 * is set. A separate path for two-display recordings picks an adjacent pair of local cells and
 * returns a controller item and opener items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using TradeMetricsApp.Services;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Screen = System.Windows.Forms.Screen;

namespace TradeMetricsPlayer
{
    public partial class FullscreenVideoWindow : Window
    {
        /// <summary>
        /// Returns null unless it can pair each of the two recorded displays with one of two
        /// orthogonally adjacent local cells, preferring pairs that contain the anchor screen and
        /// pairs stacked in one column. The anchor's item becomes the controller when the chosen
        /// pair contains it.
        /// </summary>
        private SparsePlaybackPlacement? TryCreateTwoDisplaySparseHolePlacement(
            RecordingLayoutInfo layout,
            IReadOnlyList<LocalMonitorGridCell> localCells,
            int anchorScreenIndex)
        {
            if (layout.Displays.Count != 2 || localCells.Count < 2)
                return null;

            // The anchor cell serves only as the reference point for the distance term of each
            // pair's score.
            var anchorCell = localCells.FirstOrDefault(x => x.ScreenIndex == anchorScreenIndex);
            var adjacentPairs = new List<(
                LocalMonitorGridCell First,
                LocalMonitorGridCell Second,
                bool SameColumn,
                bool IncludesAnchor,
                double Score)>();

            for (var i = 0; i < localCells.Count - 1; i++)
            {
                for (var j = i + 1; j < localCells.Count; j++)
                {
                    var first = localCells[i];
                    var second = localCells[j];
                    var rowDelta = Math.Abs(first.Row - second.Row);
                    var colDelta = Math.Abs(first.Col - second.Col);
                    // Keeps only neighbours at grid distance exactly 1, so diagonal cells and
                    // cells with a gap between them are never paired.
                    if (rowDelta + colDelta != 1)
                        continue;

                    var sameColumn = first.Col == second.Col && rowDelta == 1;
                    var includesAnchor = first.ScreenIndex == anchorScreenIndex
                                         || second.ScreenIndex == anchorScreenIndex;
                    var centerRow = (first.Row + second.Row) / 2.0;
                    var centerCol = (first.Col + second.Col) / 2.0;
                    var anchorDistance = Math.Abs(anchorCell.Row - centerRow)
                                         + Math.Abs(anchorCell.Col - centerCol);
                    var orientationPenalty = sameColumn ? 0.0 : 50.0;
                    // Worked example with the anchor at (0,0). A stacked pair (0,0)-(1,0) has its
                    // centre at (0.5,0) and scores 0.5. A side-by-side pair (0,0)-(0,1) scores
                    // 50.5. Any pair without the anchor scores at least 1000.
                    var score = (includesAnchor ? 0.0 : 1000.0) + orientationPenalty + anchorDistance;

                    adjacentPairs.Add((first, second, sameColumn, includesAnchor, score));
                }
            }

            if (adjacentPairs.Count == 0)
                return null;

            IEnumerable<(
                LocalMonitorGridCell First,
                LocalMonitorGridCell Second,
                bool SameColumn,
                bool IncludesAnchor,
                double Score)> candidates = adjacentPairs;
            // Filters by tier before ordering: anchor plus same column first, then any pair with
            // the anchor, then any same-column pair, and otherwise every pair. The score only
            // ranks pairs within the chosen tier.
            if (adjacentPairs.Any(x => x.IncludesAnchor && x.SameColumn))
            {
                candidates = adjacentPairs.Where(x => x.IncludesAnchor && x.SameColumn);
            }
            else if (adjacentPairs.Any(x => x.IncludesAnchor))
            {
                candidates = adjacentPairs.Where(x => x.IncludesAnchor);
            }
            else if (adjacentPairs.Any(x => x.SameColumn))
            {
                candidates = adjacentPairs.Where(x => x.SameColumn);
            }

            var chosen = candidates.OrderBy(x => x.Score).First();
            // Cells and recorded displays are sorted the same way, top to bottom for a stacked
            // pair and left to right otherwise, so index i of each array refers to the same
            // position.
            var orderedCells = chosen.SameColumn
                ? new[] { chosen.First, chosen.Second }
                    .OrderBy(x => x.Row)
                    .ThenBy(x => x.Col)
                    .ToArray()
                : new[] { chosen.First, chosen.Second }
                    .OrderBy(x => x.Col)
                    .ThenBy(x => x.Row)
                    .ToArray();
            var orderedTemplateDisplays = chosen.SameColumn
                ? layout.Displays
                    .OrderBy(x => x.Y)
                    .ThenBy(x => x.X)
                    .ToArray()
                : layout.Displays
                    .OrderBy(x => x.X)
                    .ThenBy(x => x.Y)
                    .ToArray();

            var items = new List<SparsePlaybackPlacedItem>(2);
            for (var i = 0; i < 2; i++)
            {
                // If either recorded display cannot yield a crop, no partial placement is
                // returned.
                if (!TryCreateCropPixels(layout, orderedTemplateDisplays[i], out var crop))
                    return null;

                items.Add(new SparsePlaybackPlacedItem(
                    orderedCells[i].ScreenIndex,
                    orderedCells[i].Row,
                    orderedCells[i].Col,
                    orderedCells[i].BoundsDip,
                    crop));
            }

            // If the pair lacks the anchor, the first cell in reading order controls. Every other
            // item becomes an opener.
            var controller = chosen.IncludesAnchor
                ? items.First(x => x.ScreenIndex == anchorScreenIndex)
                : items[0];
            var openers = items.Where(x => x.ScreenIndex != controller.ScreenIndex).ToList();
            return new SparsePlaybackPlacement(controller, openers);
        }
        /// <summary>
        /// Gives each screen a row and column by grouping its left and top edges within 64 pixels.
        /// ScreenIndex is the position in the passed array, and the bounds are converted to DIPs.
        /// </summary>
        private List<LocalMonitorGridCell> BuildLocalMonitorGridCells(Screen[] screens)
        {
            var xBuckets = BuildCoordinateBuckets(screens.Select(s => s.Bounds.Left), 64);
            var yBuckets = BuildCoordinateBuckets(screens.Select(s => s.Bounds.Top), 64);
            var cells = new List<LocalMonitorGridCell>();

            for (var i = 0; i < screens.Length; i++)
            {
                var screen = screens[i];
                var col = FindBucketIndex(xBuckets, screen.Bounds.Left);
                var row = FindBucketIndex(yBuckets, screen.Bounds.Top);
                cells.Add(new LocalMonitorGridCell(i, row, col, ConvertPixelsToDip(screen.Bounds)));
            }

            return cells;
        }


        /// <summary>
        /// Uses gap-preserving placement when asked and when it succeeds. Otherwise each display
        /// gets compact indices from 64-pixel coordinate grouping, so empty grid positions between
        /// displays collapse.
        /// </summary>
        private static List<TemplateGridCell> BuildTemplateCells(RecordingLayoutInfo layout, bool preserveGaps = false)
        {
            if (preserveGaps &&
                TryBuildTemplateCellsPreservingGaps(layout, out var preservedCells))
            {
                return preservedCells;
            }

            var xBuckets = BuildCoordinateBuckets(layout.Displays.Select(d => d.X), 64);
            var yBuckets = BuildCoordinateBuckets(layout.Displays.Select(d => d.Y), 64);

            return layout.Displays
                .Select(display => new TemplateGridCell(
                    FindBucketIndex(yBuckets, display.Y),
                    FindBucketIndex(xBuckets, display.X),
                    display))
                .ToList();
        }

        /// <summary>
        /// Example: displays 1920 wide at X 0 and 3840 get columns 0 and 2, which keeps the empty
        /// column 1. Grouping would give columns 0 and 1.
        /// </summary>
        private static bool TryBuildTemplateCellsPreservingGaps(
            RecordingLayoutInfo layout,
            out List<TemplateGridCell> cells)
        {
            cells = new List<TemplateGridCell>();
            if (layout.Displays.Count == 0)
                return false;

            var minLeft = layout.Displays.Min(d => d.X);
            var minTop = layout.Displays.Min(d => d.Y);
            // Averages are clamped to at least 1 so the divisions below cannot divide by zero.
            var cellWidth = Math.Max(1, (int)Math.Round(layout.Displays.Average(d => d.Width)));
            var cellHeight = Math.Max(1, (int)Math.Round(layout.Displays.Average(d => d.Height)));

            var candidate = new List<TemplateGridCell>(layout.Displays.Count);
            var occupied = new HashSet<(int Row, int Col)>();
            foreach (var display in layout.Displays)
            {
                var col = Math.Max(0, (int)Math.Round((display.X - minLeft) / (double)cellWidth));
                var row = Math.Max(0, (int)Math.Round((display.Y - minTop) / (double)cellHeight));
                // Two displays rounding to the same cell make the result ambiguous, so false is
                // returned and the caller falls back to grouping.
                if (!occupied.Add((row, col)))
                    return false;

                candidate.Add(new TemplateGridCell(row, col, display));
            }

            cells = candidate;
            return true;
        }

        /// <summary>
        /// Walks the sorted values and starts a new bucket when a value is more than tolerance away
        /// from the current bucket's first value. Example with tolerance 64: 0, 50, 100, 1920 gives
        /// [0, 100, 1920].
        /// </summary>
        private static List<int> BuildCoordinateBuckets(IEnumerable<int> values, int tolerance)
        {
            var ordered = values.OrderBy(x => x).ToList();
            var buckets = new List<int>();

            foreach (var value in ordered)
            {
                if (buckets.Count == 0 || Math.Abs(value - buckets[^1]) > tolerance)
                    buckets.Add(value);
            }

            return buckets;
        }

        /// <summary>
        /// Returns the index of the nearest bucket. On a tie, the lower index wins because the
        /// comparison is strict. It returns 0 when the list is empty.
        /// </summary>
        private static int FindBucketIndex(IReadOnlyList<int> buckets, int value)
        {
            var bestIndex = 0;
            var bestDistance = int.MaxValue;

            for (var i = 0; i < buckets.Count; i++)
            {
                var distance = Math.Abs(value - buckets[i]);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        private void ApplyRecordingLayoutPreferences(string? recordingLayoutMetadataJson)
        {
            // Unparseable or absent metadata clears every preference, so a previous recording's
            // layout does not carry over.
            if (!TryParseRecordingLayoutInfo(recordingLayoutMetadataJson, out var layout))
            {
                _recordingLayout = null;
                _preferredMonitorCount = null;
                _preferredCanvasAspect = null;
                _preferredCompactLayout = false;
                _preferVerticalTwoScreenFallback = false;
                return;
            }

            _recordingLayout = layout;
            _preferredMonitorCount = layout.DisplayCount > 0 ? layout.DisplayCount : null;
            _preferredCanvasAspect = layout.UsedAspectRatio > 0 ? layout.UsedAspectRatio : null;
            _preferredCompactLayout = layout.Compact;
            // The vertical two-screen fallback is only enabled for a non-compact two-display
            // recording that had empty grid cells.
            _preferVerticalTwoScreenFallback = !layout.Compact && layout.EmptyCount > 0 && layout.DisplayCount == 2;
        }

        /// <summary>
        /// Precedence: explicit override first, then the computed best fit, then the union of all
        /// monitors.
        /// </summary>
        private Rect GetAllMonitorsTargetBounds()
        {
            if (_nonSparsePlacementOverrideBounds.HasValue)
                return _nonSparsePlacementOverrideBounds.Value;

            return _hasBestFitAllMonitorsBounds
                ? _bestFitAllMonitorsBounds
                : _allMonitorsBounds;
        }

        private void UpdateBestFitAllMonitorsBounds()
        {
            // Without known video dimensions or with a single screen, nothing is fitted and the
            // all-monitors bounds are used.
            if (_videoPixelWidth <= 0 || _videoPixelHeight <= 0)
            {
                _bestFitAllMonitorsBounds = _allMonitorsBounds;
                _hasBestFitAllMonitorsBounds = false;
                return;
            }

            var screens = Screen.AllScreens;
            if (screens.Length <= 1)
            {
                _bestFitAllMonitorsBounds = _allMonitorsBounds;
                _hasBestFitAllMonitorsBounds = false;
                return;
            }

            var anchorScreenIndex = FindAnchorScreenIndex(screens);
            var bestPixelRect =
                FindBestMonitorUnionPixels(
                    screens,
                    anchorScreenIndex,
                    _videoPixelWidth,
                    _videoPixelHeight,
                    _preferredMonitorCount,
                    _preferredCanvasAspect,
                    _preferredCompactLayout,
                    _preferVerticalTwoScreenFallback);

            // The second pass drops the requirement to include the anchor screen. It only runs
            // when a preferred count or aspect could have excluded every anchored subset.
            if (!bestPixelRect.HasValue && (_preferredMonitorCount.HasValue || _preferredCanvasAspect.HasValue))
            {
                bestPixelRect = FindBestMonitorUnionPixels(
                    screens,
                    null,
                    _videoPixelWidth,
                    _videoPixelHeight,
                    _preferredMonitorCount,
                    _preferredCanvasAspect,
                    _preferredCompactLayout,
                    _preferVerticalTwoScreenFallback);
            }

            if (!bestPixelRect.HasValue)
            {
                _bestFitAllMonitorsBounds = _allMonitorsBounds;
                _hasBestFitAllMonitorsBounds = false;
                return;
            }

            _bestFitAllMonitorsBounds = ConvertPixelsToDip(bestPixelRect.Value);
            _hasBestFitAllMonitorsBounds = true;
        }

        /// <summary>
        /// Picks the screen containing the centre of the single-monitor bounds. If none does, it
        /// picks the primary screen, and otherwise index 0.
        /// </summary>
        private int FindAnchorScreenIndex(Screen[] screens)
        {
            var anchorPointDip = new Point(
                _singleMonitorBounds.Left + (_singleMonitorBounds.Width / 2.0),
                _singleMonitorBounds.Top + (_singleMonitorBounds.Height / 2.0));

            var anchorPointPixels = ConvertDipToPixels(anchorPointDip);
            for (var i = 0; i < screens.Length; i++)
            {
                if (screens[i].Bounds.Contains((int)Math.Round(anchorPointPixels.X), (int)Math.Round(anchorPointPixels.Y)))
                    return i;
            }

            for (var i = 0; i < screens.Length; i++)
            {
                if (screens[i].Primary)
                    return i;
            }

            return 0;
        }

        /// <summary>
        /// Tries every subset of screens as a bit mask, where bit i selects screens[i]. Subsets
        /// that omit the required anchor or are not connected are skipped, and the union rectangle
        /// with the lowest penalty score wins. Returns null when nothing qualifies.
        /// </summary>
        private static Rectangle? FindBestMonitorUnionPixels(
            Screen[] screens,
            int? requiredAnchorIndex,
            int videoPixelWidth,
            int videoPixelHeight,
            int? preferredMonitorCount,
            double? preferredCanvasAspect,
            bool preferCompactLayout,
            bool preferVerticalTwoScreenFallback)
        {
            if (screens.Length == 0 || videoPixelWidth <= 0 || videoPixelHeight <= 0)
                return null;

            if (requiredAnchorIndex.HasValue &&
                (requiredAnchorIndex.Value < 0 || requiredAnchorIndex.Value >= screens.Length))
            {
                return null;
            }

            var desiredAspect = preferredCanvasAspect.HasValue && preferredCanvasAspect.Value > 0
                ? preferredCanvasAspect.Value
                : (double)videoPixelWidth / videoPixelHeight;
            // There are 2^n subsets. Mask 0, the empty set, is skipped by starting the loop at 1.
            var subsetCount = 1 << screens.Length;
            var anchorMask = requiredAnchorIndex.HasValue
                ? 1 << requiredAnchorIndex.Value
                : 0;
            // An exact monitor count is enforced only when a connected subset of that size exists.
            // Otherwise the count only adds a penalty.
            var preferExactMonitorCount = preferredMonitorCount.HasValue &&
                                          preferredMonitorCount.Value > 0 &&
                                          HasConnectedSubsetOfSize(screens, preferredMonitorCount.Value, requiredAnchorIndex);
            var bestScore = double.MaxValue;
            Rectangle? bestRect = null;

            for (var mask = 1; mask < subsetCount; mask++)
            {
                if (requiredAnchorIndex.HasValue && (mask & anchorMask) == 0)
                    continue;

                if (!IsScreenSubsetConnected(screens, mask))
                    continue;

                var rect = GetUnionRect(screens, mask);
                if (rect.Width <= 0 || rect.Height <= 0)
                    continue;

                // The log of the ratio is symmetric. A union twice too wide and one twice too tall
                // both score ln 2 ≈ 0.693.
                var aspectError = Math.Abs(Math.Log((double)rect.Width / rect.Height / desiredAspect));
                var scale = Math.Min((double)rect.Width / videoPixelWidth, (double)rect.Height / videoPixelHeight);
                if (scale <= 0)
                    continue;

                var fittedWidth = videoPixelWidth * scale;
                var fittedHeight = videoPixelHeight * scale;
                // Example: a 3840x1080 union with a 1920x1080 video gives scale min(2,1)=1 and
                // fills 0.5 of the rectangle. That makes areaLoss 0.5, or 50 points.
                var areaUsed = (fittedWidth * fittedHeight) / ((double)rect.Width * rect.Height);
                var monitorCount = CountBits(mask);
                if (preferExactMonitorCount &&
                    preferredMonitorCount.HasValue &&
                    monitorCount != preferredMonitorCount.Value)
                {
                    continue;
                }

                var areaLoss = 1.0 - Math.Clamp(areaUsed, 0.0, 1.0);
                var originalArea = (double)rect.Width * rect.Height;
                var selectedArea = GetSelectedArea(screens, mask);
                // Waste is the share of the bounding rectangle not covered by the selected
                // screens, such as the empty corner of an L shape.
                var wasteRatio = originalArea <= 0
                    ? 0.0
                    : Math.Clamp((originalArea - selectedArea) / originalArea, 0.0, 1.0);
                var monitorCountPenalty = preferredMonitorCount.HasValue
                    ? Math.Abs(monitorCount - preferredMonitorCount.Value) * 75.0
                    : 0.0;
                var wastePenalty = wasteRatio * (preferCompactLayout ? 300.0 : 60.0);
                var verticalPairPenalty = preferVerticalTwoScreenFallback &&
                                          monitorCount == 2 &&
                                          rect.Width > rect.Height
                    ? 20.0
                    : 0.0;
                // Aspect error dominates. Example: three monitors with a preference of two and a
                // good aspect still pay 75. The 0.1 per monitor term breaks ties in favour of
                // fewer screens.
                var score = aspectError * 1000.0 + areaLoss * 100.0 + wastePenalty + verticalPairPenalty +
                            monitorCountPenalty + monitorCount * 0.1;

                // The comparison is strict, so on equal scores the lower mask, found first, is
                // kept.
                if (score < bestScore)
                {
                    bestScore = score;
                    bestRect = rect;
                }
            }

            return bestRect;
        }

        /// <summary>
        /// Reports whether any connected subset of exactly size screens exists that includes the
        /// anchor when one is given. This lets the caller tell whether enforcing an exact count
        /// could succeed at all.
        /// </summary>
        private static bool HasConnectedSubsetOfSize(
            Screen[] screens,
            int size,
            int? requiredAnchorIndex)
        {
            if (size <= 0 || size > screens.Length)
                return false;

            var subsetCount = 1 << screens.Length;
            var anchorMask = requiredAnchorIndex.HasValue
                ? 1 << requiredAnchorIndex.Value
                : 0;
            for (var mask = 1; mask < subsetCount; mask++)
            {
                if (CountBits(mask) != size)
                    continue;

                if (requiredAnchorIndex.HasValue && (mask & anchorMask) == 0)
                    continue;

                if (IsScreenSubsetConnected(screens, mask))
                    return true;
            }

            return false;
        }
    }
}
