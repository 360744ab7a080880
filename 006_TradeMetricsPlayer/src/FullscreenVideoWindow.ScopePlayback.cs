/*
 * Starts mpv playback for the current monitor scope. The window either covers one monitor or the
 * whole virtual screen, or uses a sparse layout: the main window plays a crop on one screen and
 * extra mirror windows each play their own crop on other screens. TryCreateSparsePlaybackPlacement
 * maps the recorded display layout onto the local monitor grid. It returns a controller item for
 * this window plus mirror items, or null to fall back to a single window. Mirror windows live in
 * _sparseMirrorWindows, and the *AllAsync methods send each command to the main player first, then
 * to each mirror in list order. CloseSparseMirrorWindows runs before a new placement is built
 * because it unhooks the mirrors and empties that list.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TradeMetricsApp.Controls;
using TradeMetricsApp.Services;

namespace TradeMetricsPlayer;

public partial class FullscreenVideoWindow : Window
{
    /// <summary>
    /// Returns false when the main player or any mirror fails to start. On a mirror failure, every
    /// mirror started so far is closed, but the main player is not stopped here.
    /// </summary>
    private async Task<bool> StartPlaybackForCurrentScopeAsync(double startSeconds, bool startPaused, double speed)
    {
        // The previous scope's mirrors, crop and override bounds are reset first, so a null sparse
        // result below starts from a clean state. TryCreateSparsePlaybackPlacement may set
        // _nonSparsePlacementOverrideBounds again.
        CloseSparseMirrorWindows();
        _activeMainCrop = null;
        _nonSparsePlacementOverrideBounds = null;

        _player.Stop();
        ControlsPopup.IsOpen = false;
        _drawingOverlayWindow.HideOverlay();
        SparsePlaybackPlacement? sparsePlacement = null;
        if (_isAllMonitorsMode)
        {
            // Sparse placement is only attempted in all-monitors mode; single-monitor mode always
            // uses _singleMonitorBounds.
            sparsePlacement = TryCreateSparsePlaybackPlacement();
        }

        if (sparsePlacement is SparsePlaybackPlacement placement)
        {
            // The crop is stored before the bounds and controls are laid out, because
            // GetDefaultControlsTargetBounds checks it to keep the controls on this window.
            _activeMainCrop = placement.Controller.Crop;
            ApplyWindowBounds(placement.Controller.BoundsDip);
        }
        else
        {
            var targetBounds = _isAllMonitorsMode
                ? GetAllMonitorsTargetBounds()
                : _singleMonitorBounds;

            ApplyWindowBounds(targetBounds);
        }

        // The drawing toolbar starts out targeting the same bounds as the controls bar.
        _controlsTargetBounds = GetDefaultControlsTargetBounds();
        _drawingToolbarTargetBounds = _controlsTargetBounds;
        ConfigureControlsBarLayout();
        UpdateControlsPopupPlacement();
        EnsureDrawingOverlayPopupVisible(true);

        var mainOptions = new MpvPlayOptions
        {
            CropPixels = _activeMainCrop,
            ShowOsc = true,
            EnableInputBindings = false,
            MuteAudio = false
        };

        // The crop in the options limits the main instance to the controller's region of the
        // video; a null crop plays the whole frame.
        if (!await _player.PlayAsync(_videoPath, FullscreenHost.HostHandle, startSeconds, startPaused, mainOptions))
        {
            return false;
        }

        // Speed is only sent when it differs from 1 by more than 0.0001. For example, 1.00005
        // counts as normal speed and no call is made.
        if (Math.Abs(speed - 1.0) > 0.0001)
        {
            await _player.SetSpeedAsync(speed);
        }

        if (sparsePlacement is SparsePlaybackPlacement selectedPlacement)
        {
            foreach (var item in selectedPlacement.Mirrors)
            {
                // Each mirror is given the main player's mpv path and a delegate that reads the
                // current drawing tool settings on demand.
                var window = new SparseFullscreenMirrorWindow(_videoPath, item.BoundsDip, item.Crop, _player.CurrentMpvPath, GetCurrentDrawingToolSettings);
                window.ExitRequested += MirrorWindow_ExitRequested;
                window.DrawingCreated += MirrorWindow_DrawingCreated;
                window.TopEdgeHoverRequested += MirrorWindow_TopEdgeHoverRequested;
                window.BottomEdgeHoverRequested += MirrorWindow_BottomEdgeHoverRequested;
                // Mirrors are started one at a time with the same start time, paused state and
                // speed as the main player.
                if (!await window.ShowAndStartAsync(startSeconds, startPaused, speed))
                {
                    // CloseSparseMirrorWindows only unhooks windows already added to the list, and
                    // this one never was, so all its handlers are removed here.
                    window.ExitRequested -= MirrorWindow_ExitRequested;
                    window.DrawingCreated -= MirrorWindow_DrawingCreated;
                    window.TopEdgeHoverRequested -= MirrorWindow_TopEdgeHoverRequested;
                    window.BottomEdgeHoverRequested -= MirrorWindow_BottomEdgeHoverRequested;
                    window.Close();
                    CloseSparseMirrorWindows();
                    return false;
                }

                // A mirror is added to the list only after it has started successfully.
                _sparseMirrorWindows.Add(window);
            }
        }

        // Saved drawings are restored only after every window of the scope exists.
        RestoreDrawingSessionSnapshotIfAny();

        return true;
    }

    /// <summary>
    /// The controls cover the whole window when it is cropped to one screen. Otherwise, in
    /// all-monitors mode they use the single-monitor bounds if those have positive size. In every
    /// other case they use the window's current position and size, clamped to at least 1×1.
    /// </summary>
    private Rect GetDefaultControlsTargetBounds()
    {
        if (_activeMainCrop is not null)
        {
            return _windowBounds;
        }

        if (_isAllMonitorsMode && _singleMonitorBounds.Width > 0 && _singleMonitorBounds.Height > 0)
        {
            return _singleMonitorBounds;
        }

        return new Rect(Left, Top, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));
    }

    private void StopSparseMirrorPlayback()
    {
        // The loop runs over a copy of the list, and a failure in one mirror is swallowed so the
        // remaining mirrors still get stopped.
        foreach (var mirror in _sparseMirrorWindows.ToArray())
        {
            try
            {
                mirror.StopPlayback();
            }
            catch
            {
            }
        }
    }

    private void CloseSparseMirrorWindows()
    {
        // Handlers are detached before stopping and closing, so events raised while a mirror shuts
        // down no longer reach this window.
        foreach (var mirror in _sparseMirrorWindows.ToArray())
        {
            try
            {
                mirror.ExitRequested -= MirrorWindow_ExitRequested;
                mirror.DrawingCreated -= MirrorWindow_DrawingCreated;
                mirror.TopEdgeHoverRequested -= MirrorWindow_TopEdgeHoverRequested;
                mirror.BottomEdgeHoverRequested -= MirrorWindow_BottomEdgeHoverRequested;
                mirror.StopPlayback();
                mirror.Close();
            }
            catch
            {
            }
        }

        // The list is cleared even when closing some mirror threw.
        _sparseMirrorWindows.Clear();
    }

    private void MirrorWindow_ExitRequested()
    {
        // The shutdown is queued instead of run inline, so the mirror's event call returns before
        // the shutdown closes that same mirror.
        Dispatcher.BeginInvoke(new Func<Task>(() => ShutdownAndCloseAsync()));
    }

    private void MirrorWindow_DrawingCreated(SparseFullscreenMirrorWindow mirror, DateTime createdUtc)
    {
        // Resetting the local timestamp to MinValue means no local drawing time stays recorded
        // once a mirror has drawn.
        _lastDrawingMirrorWindow = mirror;
        _lastLocalDrawingCreatedUtc = DateTime.MinValue;
    }

    private void MirrorWindow_TopEdgeHoverRequested(Rect bounds)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            RefreshDrawingToolbarFromTopHover(bounds);
        }));
    }

    private void MirrorWindow_BottomEdgeHoverRequested(Rect bounds)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Bottom-edge hovers from a mirror are ignored while a draw gesture is in progress.
            if (IsDrawGestureInProgress())
            {
                return;
            }

            EnsureBottomControlsVisible(forceReopen: true, targetBounds: bounds);
        }));
    }

    /// <summary>
    /// Each instance toggles its own pause state: the main player goes first, then each mirror in
    /// list order, awaited one by one.
    /// </summary>
    private async Task TogglePauseAllAsync()
    {
        await _player.TogglePauseAsync();
        foreach (var mirror in _sparseMirrorWindows)
        {
            await mirror.TogglePauseAsync();
        }
    }

    private async Task SeekRelativeAllAsync(double seconds)
    {
        await _player.SeekRelativeAsync(seconds);
        foreach (var mirror in _sparseMirrorWindows)
        {
            await mirror.SeekRelativeAsync(seconds);
        }
    }

    private async Task SeekAbsoluteAllAsync(double seconds)
    {
        await _player.SeekAbsoluteAsync(seconds);
        foreach (var mirror in _sparseMirrorWindows)
        {
            await mirror.SeekAbsoluteAsync(seconds);
        }
    }

    private async Task SetSpeedAllAsync(double speed)
    {
        await _player.SetSpeedAsync(speed);
        foreach (var mirror in _sparseMirrorWindows)
        {
            await mirror.SetSpeedAsync(speed);
        }
    }

    /// <summary>
    /// Frame steps follow the same order as the other commands: main player first, then each
    /// mirror.
    /// </summary>
    private async Task FrameStepAllAsync(bool forward)
    {
        if (forward)
        {
            await _player.FrameStepForwardAsync();
            foreach (var mirror in _sparseMirrorWindows)
            {
                await mirror.FrameStepForwardAsync();
            }
        }
        else
        {
            await _player.FrameStepBackwardAsync();
            foreach (var mirror in _sparseMirrorWindows)
            {
                await mirror.FrameStepBackwardAsync();
            }
        }
    }

    /// <summary>
    /// Returns null, which means single-window playback, in these cases: the recording has at most
    /// one display, sparse playback is disabled, there are fewer than two local screens, no local
    /// grid cells exist, there are fewer than two template cells, or the template grid is larger
    /// than the local grid.
    /// </summary>
    private SparsePlaybackPlacement? TryCreateSparsePlaybackPlacement()
    {
        var recordingLayout = _recordingLayout;
        if (recordingLayout is not RecordingLayoutInfo layout || layout.Displays.Count <= 1 || _disableSparseMultiInstancePlayback)
        {
            return null;
        }

        var screens = Screen.AllScreens.ToArray();
        if (screens.Length <= 1)
        {
            return null;
        }

        var localCells = BuildLocalMonitorGridCells(screens);
        if (localCells.Count == 0)
        {
            return null;
        }

        // Gaps are kept only when screen efficiency mode is off and the layout has empty cells, so
        // the template keeps the empty positions of the recording.
        var templateCells = BuildTemplateCells(layout, preserveGaps: !_screenEfficiencyModeEnabled && layout.EmptyCount > 0);
        if (templateCells.Count <= 1)
        {
            return null;
        }

        // Grid sizes come from the highest index plus one. For example, cells in rows 0–1 and
        // columns 0–2 give a 2×3 grid.
        var maxVideoRows = localCells.Max(x => x.Row) + 1;
        var maxVideoCols = localCells.Max(x => x.Col) + 1;
        var maxTemplateRows = templateCells.Max(x => x.Row) + 1;
        var maxTemplateCols = templateCells.Max(x => x.Col) + 1;

        if (maxTemplateRows > maxVideoRows || maxTemplateCols > maxVideoCols)
        {
            return null;
        }

        var anchorScreenIndex = FindAnchorScreenIndex(screens);
        var anchorCell = localCells.FirstOrDefault(x => x.ScreenIndex == anchorScreenIndex);
        var localCellsByGrid = localCells.ToDictionary(x => (x.Row, x.Col));

        // A two-display recording with empty cells in efficiency mode first tries a placement
        // aligned to the hole. If that attempt yields nothing, the general offset search below
        // runs.
        if (_screenEfficiencyModeEnabled && !layout.Compact && layout.DisplayCount == 2 && layout.EmptyCount > 0)
        {
            var holeAlignedPlacement = TryCreateTwoDisplaySparseHolePlacement(layout, localCells, anchorScreenIndex);
            if (holeAlignedPlacement is not null)
            {
                if (ShouldAvoidSparsePlacement(holeAlignedPlacement.Value))
                {
                    // When sparse playback is avoided, the screens it would have used are recorded
                    // as pixel-based union bounds for the single-window path.
                    _nonSparsePlacementOverrideBounds = GetPlacementUnionBoundsFromScreenIndices(holeAlignedPlacement.Value);
                    return null;
                }

                return holeAlignedPlacement;
            }
        }

        var candidates = new List<(SparsePlaybackPlacement Placement, double Score, bool IncludesAnchor)>();

        // Every offset that keeps the template inside the local grid is tried. A 2×3 local grid
        // and a 1×2 template give row offsets 0–1 and column offsets 0–1, which makes four
        // candidates.
        for (var rowOffset = 0; rowOffset <= maxVideoRows - maxTemplateRows; rowOffset++)
        {
            for (var colOffset = 0; colOffset <= maxVideoCols - maxTemplateCols; colOffset++)
            {
                var placedItems = new List<SparsePlaybackPlacedItem>();
                var includesAnchor = false;
                double rowSum = 0;
                double colSum = 0;

                foreach (var template in templateCells)
                {
                    var gridKey = (template.Row + rowOffset, template.Col + colOffset);
                    // A template cell with no local screen at its shifted position discards the
                    // whole candidate. Clearing placedItems makes the count check below skip it.
                    if (!localCellsByGrid.TryGetValue(gridKey, out var localCell))
                    {
                        placedItems.Clear();
                        break;
                    }

                    if (localCell.ScreenIndex == anchorScreenIndex)
                    {
                        includesAnchor = true;
                    }

                    rowSum += localCell.Row;
                    colSum += localCell.Col;

                    // A display whose crop cannot be built also discards the candidate.
                    if (!TryCreateCropPixels(layout, template.Display, out var crop))
                    {
                        placedItems.Clear();
                        break;
                    }

                    placedItems.Add(new SparsePlaybackPlacedItem(
                        localCell.ScreenIndex,
                        localCell.Row,
                        localCell.Col,
                        localCell.BoundsDip,
                        crop));
                }

                if (placedItems.Count != templateCells.Count)
                {
                    continue;
                }

                // The anchor screen's item becomes the controller when the candidate covers it;
                // otherwise the first placed item does.
                var controller = includesAnchor
                    ? placedItems.First(x => x.ScreenIndex == anchorScreenIndex)
                    : placedItems[0];

                // The score is the Manhattan distance from the anchor cell to the candidate's
                // centroid, plus 1000 when the anchor is not covered. For example, with the anchor
                // at (0,0) and cells (0,0) and (0,1), the centroid is (0, 0.5) and the score is
                // 0.5.
                var centroidRow = rowSum / placedItems.Count;
                var centroidCol = colSum / placedItems.Count;
                var anchorDistance = Math.Abs(anchorCell.Row - centroidRow) + Math.Abs(anchorCell.Col - centroidCol);
                var score = anchorDistance + (includesAnchor ? 0 : 1000);

                candidates.Add((
                    new SparsePlaybackPlacement(
                        controller,
                        placedItems.Where(x => x.ScreenIndex != controller.ScreenIndex).ToList()),
                    score,
                    includesAnchor));
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // The lowest-scoring candidate that covers the anchor wins. Only when no candidate covers
        // the anchor does the lowest score overall apply.
        var chosenPlacement = candidates
            .Where(x => x.IncludesAnchor)
            .OrderBy(x => x.Score)
            .Select(x => (SparsePlaybackPlacement?)x.Placement)
            .FirstOrDefault();

        if (chosenPlacement is not SparsePlaybackPlacement fallback)
        {
            fallback = candidates
                .OrderBy(x => x.Score)
                .First()
                .Placement;
        }

        if (ShouldAvoidSparsePlacement(fallback))
        {
            _nonSparsePlacementOverrideBounds = GetPlacementUnionBoundsFromScreenIndices(fallback);
            return null;
        }

        return fallback;
    }

    /// <summary>
    /// Counts the controller plus the mirrors. It returns true for exactly 2 items or for 6 or
    /// more, and false for 1 and for 3 to 5.
    /// </summary>
    private static bool ShouldAvoidSparsePlacement(SparsePlaybackPlacement placement)
    {
        var allItems = new List<SparsePlaybackPlacedItem>(1 + placement.Mirrors.Count)
        {
            placement.Controller
        };
        allItems.AddRange(placement.Mirrors);

        if (allItems.Count >= 6)
        {
            return true;
        }

        if (allItems.Count != 2)
        {
            return false;
        }

        return true;
    }

    private static Rect GetPlacementUnionBounds(SparsePlaybackPlacement placement)
    {
        var union = placement.Controller.BoundsDip;
        foreach (var item in placement.Mirrors)
        {
            union = Rect.Union(union, item.BoundsDip);
        }

        return union;
    }

    /// <summary>
    /// Unions the physical pixel bounds of the screens named by each item, skipping indices outside
    /// the current screen list, and converts the result to DIP once. If no index matched, it falls
    /// back to the union of the items' stored DIP bounds.
    /// </summary>
    private Rect GetPlacementUnionBoundsFromScreenIndices(SparsePlaybackPlacement placement)
    {
        var screens = Screen.AllScreens;
        System.Drawing.Rectangle? unionPixels = null;

        foreach (var item in new[] { placement.Controller }.Concat(placement.Mirrors))
        {
            if (item.ScreenIndex < 0 || item.ScreenIndex >= screens.Length)
            {
                continue;
            }

            var bounds = screens[item.ScreenIndex].Bounds;
            unionPixels = unionPixels is System.Drawing.Rectangle rect
                ? System.Drawing.Rectangle.Union(rect, bounds)
                : bounds;
        }

        return unionPixels is System.Drawing.Rectangle unionRect
            ? ConvertPixelsToDip(unionRect)
            : GetPlacementUnionBounds(placement);
    }
}
