/*
 * Handles the dashboard calendar's click-to-filter and workbook shortcuts, the quick date filter
 * dialog, and the handoff of video playback from the mini player to a fullscreen window and back.
 * It also keeps the excluded-folders text and the entry-reason catalog normalized, and saves
 * DataGrid column widths and order. Calendar clicks work in two steps: the first click highlights
 * an item and stores a pending token, and a second click on the same item sets StartDateFilter and
 * EndDateFilter. Grid layout persistence needs RegisterPersistedGridColumnTargets to run before
 * the attach and apply methods, because they all iterate _persistedGridWidthTargets. Width and
 * order changes restart a debounce timer that eventually calls SaveSettings, and
 * _suppressColumnWidthEvents keeps programmatic layout changes from queueing saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using WinFormsApp = System.Windows.Forms.Application;
using WinFormsColorDialog = System.Windows.Forms.ColorDialog;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WinDrawing = System.Drawing;
using WinWindowsFormsScreen = System.Windows.Forms.Screen;

namespace TradeMetricsApp;

public partial class MainWindow
{
    /// <summary>
    /// Styles an Excel P&amp;L cell: the number format shows negatives in red with a leading minus,
    /// and font and fill are green for zero or more and red below zero, so 0 counts as a gain.
    /// </summary>
    private static void ApplyPnlCellStyle(IXLCell cell, decimal value)
    {
        cell.Style.NumberFormat.Format = "$#,##0.00;[Red]-$#,##0.00";
        cell.Style.Font.FontColor = value >= 0 ? XLColor.FromHtml("#166534") : XLColor.FromHtml("#B91C1C");
        cell.Style.Fill.BackgroundColor = value >= 0 ? XLColor.FromHtml("#DCFCE7") : XLColor.FromHtml("#FEE2E2");
    }

    /// <summary>
    /// Bands table rows: only even row indexes (0, 2, 4, …) get the light fill, and odd rows keep
    /// whatever fill they already had.
    /// </summary>
    private static void ApplyRowFill(IXLRange range, int rowIndex)
    {
        if (rowIndex % 2 == 0)
        {
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFC");
        }
    }

    /// <summary>
    /// A month header click filters the whole dashboard to MonthStart..MonthEnd, but only on the
    /// second consecutive click of the same month.
    /// </summary>
    private void DashboardMonthFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MonthlyCalendarSummary monthlyCalendar })
        {
            return;
        }

        // The highlight is set before confirmation so the first click already shows the month as
        // selected; passing only monthKey clears any week or day highlight.
        SetDashboardCalendarSelection(monthKey: monthlyCalendar.MonthKey);
        if (!ConfirmDashboardCalendarFilterClick("month", monthlyCalendar.MonthKey, $"month {monthlyCalendar.MonthStart:MMMM yyyy}"))
        {
            return;
        }

        ApplyDashboardCalendarFilter(
            monthlyCalendar.MonthStart.ToDateTime(TimeOnly.MinValue),
            monthlyCalendar.MonthEnd.ToDateTime(TimeOnly.MinValue),
            $"Global filter set: {monthlyCalendar.MonthStart:MMMM yyyy}",
            monthKey: monthlyCalendar.MonthKey);
    }

    private void DashboardDayFilter_Click(object sender, RoutedEventArgs e)
    {
        // Cells padding the grid from neighbouring months are not clickable as filters.
        if (sender is not FrameworkElement { DataContext: CalendarDayCell day } || !day.IsInCurrentMonth)
        {
            return;
        }

        SetDashboardCalendarSelection(dayKey: day.DayKey);
        if (!ConfirmDashboardCalendarFilterClick("day", day.DayKey, $"day {day.Date:yyyy-MM-dd}"))
        {
            return;
        }

        // A single day becomes a one-day range with equal start and end dates.
        var value = day.Date.ToDateTime(TimeOnly.MinValue);
        ApplyDashboardCalendarFilter(value, value, $"Global filter set: {value:yyyy-MM-dd}", dayKey: day.DayKey);
    }

    private void DashboardDayWorkbook_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled first so ancestor click handlers that ignore handled events (such as the
        // day-filter click on the surrounding cell) don't also react to this button.
        e.Handled = true;
        if (sender is not Button { DataContext: CalendarDayCell day })
        {
            return;
        }

        // Removes blank paths and merges paths that differ only by case, then sorts by file name;
        // for example "C:\Logs\a.xlsx" and "c:\logs\A.XLSX" count as one workbook.
        var uniquePaths = day.SourceWorkbookPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (uniquePaths.Count == 0)
        {
            StatusText = $"No source workbook was recorded for {day.Date:yyyy-MM-dd}.";
            return;
        }

        if (uniquePaths.Count == 1)
        {
            OpenWorkbookPath(uniquePaths[0]);
            return;
        }

        // With two or more workbooks a popup menu is built under the button; each item keeps the
        // full path in Tag, which OpenCalendarWorkbookMenuItem_Click reads back.
        var menu = new ContextMenu { Placement = PlacementMode.Bottom, PlacementTarget = (UIElement)sender };
        foreach (var path in uniquePaths)
        {
            var item = new MenuItem
            {
                Header = Path.GetFileName(path),
                ToolTip = path,
                Tag = path
            };
            item.Click += OpenCalendarWorkbookMenuItem_Click;
            menu.Items.Add(item);
        }

        ((Button)sender).ContextMenu = menu;
        // The menu is attached to the button and opened in code, replacing any menu built by an
        // earlier click.
        menu.IsOpen = true;
        StatusText = $"Choose one of {uniquePaths.Count} source workbooks for {day.Date:yyyy-MM-dd}.";
    }

    private void OpenCalendarWorkbookMenuItem_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Items without a string Tag are ignored.
        if (sender is MenuItem { Tag: string path })
        {
            OpenWorkbookPath(path);
        }
    }

    private void DashboardWeekFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: WeeklyCalendarRow week })
        {
            return;
        }

        // Same two-click pattern as the month handler, scoped to the clicked week row's start and
        // end dates.
        SetDashboardCalendarSelection(weekKey: week.WeekKey);
        if (!ConfirmDashboardCalendarFilterClick("week", week.WeekKey, $"week {week.WeekLabel}"))
        {
            return;
        }

        ApplyDashboardCalendarFilter(
            week.WeekStartDate.ToDateTime(TimeOnly.MinValue),
            week.WeekEndDate.ToDateTime(TimeOnly.MinValue),
            $"Global filter set: week {week.WeekLabel}",
            weekKey: week.WeekKey);
    }

    /// <summary>
    /// Two-click confirmation: the token is "scope:key", so a month and a week with the same key
    /// string stay distinct. Example: clicking week "W1" stores "week:W1" and returns false;
    /// clicking it again matches, clears the token and returns true. Clicking any other item in
    /// between replaces the token, so W1 then needs two clicks again.
    /// </summary>
    private bool ConfirmDashboardCalendarFilterClick(string scope, string key, string description)
    {
        var token = $"{scope}:{key}";
        if (string.Equals(_pendingDashboardCalendarFilterToken, token, StringComparison.Ordinal))
        {
            _pendingDashboardCalendarFilterToken = string.Empty;
            return true;
        }

        _pendingDashboardCalendarFilterToken = token;
        StatusText = $"Selected {description}. Click it again to apply global date filter.";
        return false;
    }

    private void ApplyDashboardCalendarFilter(DateTime startDate, DateTime endDate, string status, string? monthKey = null, string? weekKey = null, string? dayKey = null)
    {
        // Clears the pending token so a filter applied through this path never counts as the first
        // click of a later confirmation.
        _pendingDashboardCalendarFilterToken = string.Empty;
        // Only the date part is kept, so the filter range runs from whole day to whole day.
        StartDateFilter = startDate.Date;
        EndDateFilter = endDate.Date;
        SetDashboardCalendarSelection(monthKey, weekKey, dayKey);
        StatusText = status;
    }

    /// <summary>
    /// Sets at most one selected month, week and day by ordinal key match; a null or blank key
    /// clears that level, so callers passing a single key deselect the other two levels.
    /// </summary>
    private void SetDashboardCalendarSelection(string? monthKey = null, string? weekKey = null, string? dayKey = null)
    {
        foreach (var month in MonthlyCalendars)
        {
            month.IsDashboardSelected = !string.IsNullOrWhiteSpace(monthKey)
                && string.Equals(month.MonthKey, monthKey, StringComparison.Ordinal);

            foreach (var week in month.Weeks)
            {
                week.IsDashboardSelected = !string.IsNullOrWhiteSpace(weekKey)
                    && string.Equals(week.WeekKey, weekKey, StringComparison.Ordinal);

                foreach (var day in week.Days)
                {
                    day.IsDashboardSelected = !string.IsNullOrWhiteSpace(dayKey)
                        && string.Equals(day.DayKey, dayKey, StringComparison.Ordinal);
                }
            }
        }

        RefreshDashboardCalendarSelectionVisuals();
    }

    /// <summary>
    /// Forces the default collection view of every level to re-run, so the displayed calendar items
    /// pick up the IsDashboardSelected flags just written.
    /// </summary>
    private void RefreshDashboardCalendarSelectionVisuals()
    {
        System.Windows.Data.CollectionViewSource.GetDefaultView(MonthlyCalendars)?.Refresh();
        foreach (var month in MonthlyCalendars)
        {
            System.Windows.Data.CollectionViewSource.GetDefaultView(month.Weeks)?.Refresh();
            foreach (var week in month.Weeks)
            {
                System.Windows.Data.CollectionViewSource.GetDefaultView(week.Days)?.Refresh();
            }
        }
    }

    private void AdvancedQuickFilter_Click(object sender, RoutedEventArgs e)
    {
        // Without loaded trades the dialog would have no dates to offer, so it is not opened.
        if (_allTrades.Count == 0)
        {
            StatusText = "Load trade data first, then use quick date filters.";
            return;
        }

        // The dialog gets each distinct calendar day that has at least one trade.
        var dates = _allTrades
            .Select(x => x.TradeDate.Date)
            .Distinct()
            .ToList();

        var selectorWindow = new QuickDateFilterWindow(dates)
        {
            Owner = this
        };

        if (selectorWindow.ShowDialog() == true)
        {
            // Only a complete range is applied; a dialog closed with only one end set changes
            // nothing.
            if (selectorWindow.SelectedStartDate.HasValue && selectorWindow.SelectedEndDate.HasValue)
            {
                StartDateFilter = selectorWindow.SelectedStartDate.Value.Date;
                EndDateFilter = selectorWindow.SelectedEndDate.Value.Date;
                StatusText = $"Global filter set: {StartDateFilter:yyyy-MM-dd} to {EndDateFilter:yyyy-MM-dd}";
            }
        }
    }

    /// <summary>
    /// Both fullscreen buttons share OpenFullscreenAsync and differ only in whether the video spans
    /// every monitor.
    /// </summary>
    private async void FullscreenCurrent_Click(object sender, RoutedEventArgs e)
    {
        await OpenFullscreenAsync(false);
    }

    private async void FullscreenAllMonitors_Click(object sender, RoutedEventArgs e)
    {
        await OpenFullscreenAsync(true);
    }

    /// <summary>
    /// Moves playback of the selected video into a modal fullscreen window and back again. When the
    /// mini player is running, its position, pause state, video size and layout metadata are
    /// captured, the player is stopped, and playback resumes in the main host afterwards from
    /// wherever fullscreen left off. When it isn't running, fullscreen starts at 0 seconds unpaused
    /// and nothing is resumed afterwards.
    /// </summary>
    private async Task OpenFullscreenAsync(bool allMonitors)
    {
        var path = SelectedVideoMatch?.VideoPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            StatusText = "Select a video to open fullscreen.";
            return;
        }

        var shouldResumeMiniPlayer = _player.IsRunning;
        var startPos = 0.0;
        var startPaused = false;
        int? initialVideoWidth = null;
        int? initialVideoHeight = null;
        string? metadataLayoutBase64 = null;
        if (shouldResumeMiniPlayer)
        {
            var mpvState = await _player.GetPlaybackStateAsync();
            // A missing state reads as 0 seconds and not paused; a negative position is clamped to
            // 0.
            startPos = Math.Max(mpvState?.PositionSeconds ?? 0, 0);
            startPaused = mpvState?.IsPaused ?? false;
            initialVideoWidth = mpvState?.VideoWidth;
            initialVideoHeight = mpvState?.VideoHeight;
            // The layout tag is read from the running player first, with the video file's own
            // metadata as the fallback when the player returns null.
            metadataLayoutBase64 = await _player.GetMetadataTagValueAsync("trade_recorder_display_layout_v1");
            metadataLayoutBase64 ??= MpvProcessService.TryReadMetadataTagFromFile(path, "trade_recorder_display_layout_v1");
            // The mini player is stopped before the fullscreen window opens its own playback of
            // the same file.
            _player.Stop();
        }

        var currentMonitorBounds = GetCurrentMonitorBounds();
        // Controls always stay on the monitor holding the main window, while the video area covers
        // the virtual desktop only in all-monitors mode.
        var allMonitorsBounds = allMonitors ? GetAllMonitorBounds() : currentMonitorBounds;
        // A drawing snapshot is carried over only when this is the same video (compared ignoring
        // case) as the last fullscreen session.
        var fullscreen = new FullscreenVideoWindow(
            path,
            bounds: allMonitorsBounds,
            controlsBounds: currentMonitorBounds,
            startSeconds: startPos,
            startPaused: startPaused,
            startAllMonitors: allMonitors,
            initialVideoPixelWidth: initialVideoWidth,
            initialVideoPixelHeight: initialVideoHeight,
            recordingLayoutMetadataJson: metadataLayoutBase64,
            initialDrawingSessionSnapshot: string.Equals(_fullscreenDrawingSnapshotVideoPath, path, StringComparison.OrdinalIgnoreCase)
                ? _fullscreenDrawingSnapshot
                : null)

        {
            Owner = this
        };

        // The embedded video host is hidden and its gesture popup closed while the modal window is
        // up; the finally block restores the saved visibility and popup even if ShowDialog throws.
        var previousMainVideoHostVisibility = MainVideoHostBorder.Visibility;
        MainVideoGesturePopup.IsOpen = false;
        MainVideoHostBorder.Visibility = Visibility.Collapsed;
        try
        {
            fullscreen.ShowDialog();
        }
        finally
        {
            MainVideoHostBorder.Visibility = previousMainVideoHostVisibility;
            UpdateMainVideoGesturePopup();
        }

        // Gestures are ignored for FullscreenReentryCooldown after closing, so the input that
        // closed fullscreen can't immediately reopen it.
        _suppressFullscreenGesturesUntilUtc = DateTime.UtcNow.Add(FullscreenReentryCooldown);
        // The drawing state is remembered per video path for the next fullscreen session of that
        // video.
        _fullscreenDrawingSnapshotVideoPath = path;
        _fullscreenDrawingSnapshot = fullscreen.DrawingSessionSnapshot;

        if (!shouldResumeMiniPlayer)
        {
            return;
        }

        _player.SetPreferredMpvPath(null);
        // Resumes at the position and pause state reported by the fullscreen window when it
        // closed, not the values captured before it opened.
        var resumed = await _player.PlayAsync(
            path,
            MainMpvHost.HostHandle,
            fullscreen.ResumePositionSeconds,
            fullscreen.ResumePaused);
        UpdateMainVideoGesturePopup();
        StatusText = resumed ? $"Playing: {Path.GetFileName(path)}" : "Could not resume mini player after fullscreen.";
    }

    /// <summary>
    /// Finds the monitor containing this window and converts its pixel bounds to WPF
    /// device-independent units.
    /// </summary>
    private Rect GetCurrentMonitorBounds()
    {
        var helper = new WindowInteropHelper(this);
        var handle = helper.Handle;
        var currentScreen = WinWindowsFormsScreen.FromHandle(handle);

        return ConvertPixelsToDip(currentScreen.Bounds);
    }

    /// <summary>
    /// SystemParameters already reports the virtual screen in device-independent units, so no
    /// conversion is applied here.
    /// </summary>
    private Rect GetAllMonitorBounds()
    {
        return new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);
    }

    /// <summary>
    /// Maps a pixel rectangle to device-independent units through the window's device transform; at
    /// 150% scaling a 1920×1080 screen at (1920, 0) becomes 1280×720 at (1280, 0).
    /// </summary>
    private Rect ConvertPixelsToDip(WinDrawing.Rectangle rectPixels)
    {
        var source = PresentationSource.FromVisual(this);
        // Without a composition target (for example before the window has a presentation source)
        // the pixel values are returned unchanged.
        if (source?.CompositionTarget == null)
        {
            return new Rect(rectPixels.X, rectPixels.Y, rectPixels.Width, rectPixels.Height);
        }

        var transform = source.CompositionTarget.TransformFromDevice;
        var topLeft = transform.Transform(new Point(rectPixels.Left, rectPixels.Top));
        var bottomRight = transform.Transform(new Point(rectPixels.Right, rectPixels.Bottom));
        return new Rect(topLeft, bottomRight);
    }

    /// <summary>
    /// Splits the text on commas and line breaks, trims entries, drops blanks and keeps the first
    /// of any case-insensitive duplicates. For example "bin, obj\nBIN" yields ["bin", "obj"] and
    /// rewrites the text as "bin, obj".
    /// </summary>
    private List<string> ParseExcludedFolders()
    {
        var exclusions = (ExcludedFoldersText ?? string.Empty)
            .Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var normalized = string.Join(", ", exclusions);
        // The property is written back only when the normalized text differs, which avoids a
        // change notification when nothing changed.
        if (!string.Equals(normalized, ExcludedFoldersText, StringComparison.Ordinal))
        {
            ExcludedFoldersText = normalized;
        }

        return exclusions;
    }

    /// <summary>
    /// Applies the same splitting and de-duplication as ParseExcludedFolders but only returns the
    /// text; null or blank input gives an empty string.
    /// </summary>
    private static string NormalizeExcludedFoldersText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var exclusions = text
            .Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return string.Join(", ", exclusions);
    }

    /// <summary>
    /// Tidies the text box contents when the user leaves it, writing back only on change.
    /// </summary>
    private void ExcludedFoldersTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var normalized = NormalizeExcludedFoldersText(ExcludedFoldersText);
        if (!string.Equals(normalized, ExcludedFoldersText, StringComparison.Ordinal))
        {
            ExcludedFoldersText = normalized;
        }
    }

    /// <summary>
    /// Replaces the whole catalog with the trimmed, non-blank reasons given; a null sequence leaves
    /// the catalog empty.
    /// </summary>
    private void LoadReasonCatalog(IEnumerable<string>? reasons)
    {
        _reasonCatalog.Clear();
        if (reasons is not null)
        {
            foreach (var reason in reasons)
            {
                if (string.IsNullOrWhiteSpace(reason))
                {
                    continue;
                }

                _reasonCatalog.Add(reason.Trim());
            }
        }

        SyncReasonCollections();
    }

    /// <summary>
    /// Adds trade entry reasons to the existing catalog without clearing it, so reasons loaded
    /// earlier stay listed.
    /// </summary>
    private void RefreshReasonCatalogFromTrades()
    {
        foreach (var reason in _allTrades
            .Select(x => x.EntryReason)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim()))
        {
            _reasonCatalog.Add(reason);
        }

        SyncReasonCollections();
    }

    /// <summary>
    /// Add reports whether the reason was new, so the bound lists are rebuilt only when the catalog
    /// actually grew.
    /// </summary>
    private void EnsureReasonInCatalog(string reason)
    {
        var normalized = reason.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        if (_reasonCatalog.Add(normalized))
        {
            SyncReasonCollections();
        }
    }

    /// <summary>
    /// Rebuilds both bound lists from the catalog, sorted case-insensitively, with "All" always
    /// first in the filter list. The current filter is kept if it is still offered and falls back
    /// to "All" otherwise.
    /// </summary>
    private void SyncReasonCollections()
    {
        var ordered = _reasonCatalog
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        TradeReasonOptions.Clear();
        foreach (var reason in ordered)
        {
            TradeReasonOptions.Add(reason);
        }

        ReasonFilterOptions.Clear();
        ReasonFilterOptions.Add("All");
        foreach (var reason in ordered)
        {
            ReasonFilterOptions.Add(reason);
        }

        var desired = string.IsNullOrWhiteSpace(SelectedReasonFilter) ? "All" : SelectedReasonFilter!;
        if (!ReasonFilterOptions.Contains(desired))
        {
            desired = "All";
        }

        // The backing field is compared and written directly, and the notification and
        // ApplyTradeFilters run only when the effective filter changes; for example, a selected
        // reason that disappears from the catalog switches the filter to "All" and filters the
        // trades again.
        if (!string.Equals(_selectedReasonFilter, desired, StringComparison.Ordinal))
        {
            _selectedReasonFilter = desired;
            OnPropertyChanged(nameof(SelectedReasonFilter));
            ApplyTradeFilters();
        }
    }

    /// <summary>
    /// Each key names one grid's entry in the saved width and order dictionaries, so changing a key
    /// leaves that grid's saved layout unmatched.
    /// </summary>
    private void RegisterPersistedGridColumnTargets()
    {
        _persistedGridWidthTargets.Clear();
        _persistedGridWidthTargets["trade-review"] = TradeReviewGrid;
        _persistedGridWidthTargets["symbols-summary"] = SymbolSummaryGrid;
        _persistedGridWidthTargets["breakdown-ticker"] = TickerPerformanceGrid;
        _persistedGridWidthTargets["breakdown-time"] = TimeOfDayGrid;
        _persistedGridWidthTargets["breakdown-price"] = PriceBucketGrid;
        _persistedGridWidthTargets["breakdown-month"] = MonthPerformanceGrid;
        _persistedGridWidthTargets["breakdown-top-winners"] = TopWinningTradesGrid;
        _persistedGridWidthTargets["breakdown-top-losers"] = TopLosingTradesGrid;
        _persistedGridWidthTargets["breakdown-reason"] = ReasonPerformanceGrid;
        _persistedGridWidthTargets["analytics-daily-equity"] = DailyEquityGrid;
        _persistedGridWidthTargets["symbol-lab-daily"] = SymbolLabDailyGrid;
        _persistedGridWidthTargets["symbol-lab-recent-trades"] = SymbolLabRecentTradesGrid;
        _persistedGridWidthTargets["symbol-lab-session"] = SymbolLabSessionGrid;
        _persistedGridWidthTargets["symbol-lab-setup-leaderboard"] = SymbolLabSetupLeaderboardGrid;
    }

    /// <summary>
    /// Subscribes each registered grid to reorder and resize-drag events. When the width descriptor
    /// is available, each existing column is also mapped to its grid key and watched for width
    /// changes. Only columns present at this point are tracked.
    /// </summary>
    private void AttachPersistedGridColumnWidthHandlers()
    {
        foreach (var (gridKey, grid) in _persistedGridWidthTargets)
        {
            grid.ColumnReordered += PersistedGrid_ColumnReordered;
            // handledEventsToo is set so drag completions already marked handled inside the grid
            // still reach the handler.
            grid.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(PersistedGridThumb_DragCompleted), handledEventsToo: true);

            // Without the descriptor, reorders and header drags still queue saves but direct width
            // changes do not.
            if (DataGridColumnWidthDescriptor is null)
            {
                continue;
            }

            foreach (var column in grid.Columns)
            {
                _columnToGridWidthKey[column] = gridKey;
                DataGridColumnWidthDescriptor.AddValueChanged(column, PersistedGridColumnWidthChanged);
            }
        }
    }

    /// <summary>
    /// Reverses AttachPersistedGridColumnWidthHandlers; removing a newly created delegate works
    /// because delegates compare equal by target and method.
    /// </summary>
    private void DetachPersistedGridColumnWidthHandlers()
    {
        if (DataGridColumnWidthDescriptor is not null)
        {
            foreach (var (column, _) in _columnToGridWidthKey)
            {
                DataGridColumnWidthDescriptor.RemoveValueChanged(column, PersistedGridColumnWidthChanged);
            }
        }

        _columnToGridWidthKey.Clear();
        foreach (var (_, grid) in _persistedGridWidthTargets)
        {
            grid.ColumnReordered -= PersistedGrid_ColumnReordered;
            grid.RemoveHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(PersistedGridThumb_DragCompleted));
        }
    }

    private void PersistedGridColumnWidthChanged(object? sender, EventArgs e)
    {
        // Skips changes made while layouts are being applied and columns that were never
        // registered.
        if (_suppressColumnWidthEvents || sender is not DataGridColumn column || !_columnToGridWidthKey.ContainsKey(column))
        {
            return;
        }

        QueuePersistedGridWidthSave();
    }

    private void PersistedGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e)
    {
        if (_suppressColumnWidthEvents)
        {
            return;
        }

        QueuePersistedGridWidthSave();
    }

    private void PersistedGridThumb_DragCompleted(object? sender, DragCompletedEventArgs e)
    {
        if (_suppressColumnWidthEvents)
        {
            return;
        }

        QueuePersistedGridWidthSave();
    }

    /// <summary>
    /// Debounces saving: every event restarts the timer, so a run of resize events leads to one
    /// SaveSettings call after ColumnWidthSaveDebounce of quiet. Events before the window has
    /// loaded are ignored.
    /// </summary>
    private void QueuePersistedGridWidthSave()
    {
        if (!IsLoaded)
        {
            return;
        }

        _columnWidthSaveTimer ??= new System.Windows.Threading.DispatcherTimer
        {
            Interval = ColumnWidthSaveDebounce
        };

        // Removing the handler before adding it keeps a single Tick subscription however often
        // this method runs.
        _columnWidthSaveTimer.Tick -= ColumnWidthSaveTimer_Tick;
        _columnWidthSaveTimer.Tick += ColumnWidthSaveTimer_Tick;
        _columnWidthSaveTimer.Stop();
        _columnWidthSaveTimer.Start();
    }

    private void ColumnWidthSaveTimer_Tick(object? sender, EventArgs e)
    {
        if (_columnWidthSaveTimer is null)
        {
            return;
        }

        // Stopping makes the timer one-shot until the next queued change.
        _columnWidthSaveTimer.Stop();
        SaveSettings();
    }

    /// <summary>
    /// Loads saved widths rounded to two decimals (87.3333 becomes 87.33), skipping blank grid keys
    /// and empty lists.
    /// </summary>
    private void LoadPersistedGridColumnWidths(Dictionary<string, List<double>>? persisted)
    {
        _gridColumnWidths.Clear();
        if (persisted is null)
        {
            return;
        }

        foreach (var (gridKey, widths) in persisted)
        {
            if (string.IsNullOrWhiteSpace(gridKey) || widths is null || widths.Count == 0)
            {
                continue;
            }

            _gridColumnWidths[gridKey] = widths
                .Select(width => Math.Round(width, 2))
                .ToList();
        }
    }

    /// <summary>
    /// Loads saved column positions per grid, keyed by trimmed header text compared ignoring case;
    /// blank headers and negative indexes are dropped, and a grid left with no entries is skipped.
    /// </summary>
    private void LoadPersistedGridColumnDisplayOrder(Dictionary<string, Dictionary<string, int>>? persisted)
    {
        _gridColumnDisplayOrder.Clear();
        if (persisted is null)
        {
            return;
        }

        foreach (var (gridKey, persistedOrder) in persisted)
        {
            if (string.IsNullOrWhiteSpace(gridKey) || persistedOrder is null || persistedOrder.Count == 0)
            {
                continue;
            }

            var normalizedOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var (headerKey, displayIndex) in persistedOrder)
            {
                if (string.IsNullOrWhiteSpace(headerKey) || displayIndex < 0)
                {
                    continue;
                }

                normalizedOrder[headerKey.Trim()] = displayIndex;
            }

            if (normalizedOrder.Count > 0)
            {
                _gridColumnDisplayOrder[gridKey] = normalizedOrder;
            }
        }
    }

    /// <summary>
    /// Widths are applied before display order.
    /// </summary>
    private void ApplyPersistedGridColumnLayouts()
    {
        ApplyPersistedGridColumnWidths();
        ApplyPersistedGridColumnDisplayOrder();
    }

    /// <summary>
    /// Applies saved widths by column position, not by header; for a grid with 5 columns and 3
    /// saved widths only the first three are set. Widths of 16 or less are skipped and leave the
    /// column's current width.
    /// </summary>
    private void ApplyPersistedGridColumnWidths()
    {
        if (_gridColumnWidths.Count == 0)
        {
            return;
        }

        // Suppression stops these programmatic changes from queueing a save, and the finally block
        // makes sure it is lifted even on failure.
        _suppressColumnWidthEvents = true;
        try
        {
            foreach (var (gridKey, grid) in _persistedGridWidthTargets)
            {
                if (!_gridColumnWidths.TryGetValue(gridKey, out var widths) || widths.Count == 0)
                {
                    continue;
                }

                var columnCount = Math.Min(grid.Columns.Count, widths.Count);
                for (var i = 0; i < columnCount; i++)
                {
                    var width = widths[i];
                    if (width <= 16d)
                    {
                        continue;
                    }

                    grid.Columns[i].Width = new DataGridLength(width, DataGridLengthUnitType.Pixel);
                }
            }
        }
        finally
        {
            _suppressColumnWidthEvents = false;
        }
    }

    private void ApplyPersistedGridColumnDisplayOrder()
    {
        if (_gridColumnDisplayOrder.Count == 0)
        {
            return;
        }

        _suppressColumnWidthEvents = true;
        try
        {
            foreach (var (gridKey, grid) in _persistedGridWidthTargets)
            {
                if (!_gridColumnDisplayOrder.TryGetValue(gridKey, out var persistedOrder) || persistedOrder.Count == 0)
                {
                    continue;
                }

                // Saved indexes are clamped to the grid's range; in a 4-column grid a saved index
                // of 9 becomes 3. Columns whose header has no saved entry keep their current
                // position.
                var maxDisplayIndex = Math.Max(grid.Columns.Count - 1, 0);
                foreach (var column in grid.Columns)
                {
                    var headerKey = GetGridColumnHeaderKey(column);
                    if (!persistedOrder.TryGetValue(headerKey, out var desiredIndex))
                    {
                        continue;
                    }

                    var normalizedIndex = Math.Clamp(desiredIndex, 0, maxDisplayIndex);
                    if (column.DisplayIndex != normalizedIndex)
                    {
                        column.DisplayIndex = normalizedIndex;
                    }
                }
            }
        }
        finally
        {
            _suppressColumnWidthEvents = false;
        }
    }

    /// <summary>
    /// Snapshots current widths of every registered grid that has columns, overwriting loaded
    /// values; grids with no columns keep their earlier entry.
    /// </summary>
    private void CapturePersistedGridColumnWidths()
    {
        foreach (var (gridKey, grid) in _persistedGridWidthTargets)
        {
            if (grid.Columns.Count == 0)
            {
                continue;
            }

                _gridColumnWidths[gridKey] = [.. grid.Columns.Select(GetPersistableGridColumnWidth)];
        }
    }
}
