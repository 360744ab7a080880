/*
 * Turns clicks on trade lists, breakdown grids and analytics bars into Trade Review drilldowns,
 * and handles playback and fullscreen for each trade's matched video. Most breakdown clicks go
 * through ConfirmBreakdownDrilldownClick, which stores a pending scope:key token so only a second
 * click on the same item continues. That second click calls ApplyBreakdownDrilldown, which
 * rewrites every drilldown filter, refilters the trades, switches to the Trade Review tab and can
 * select an anchor trade. Selecting a trade or double-clicking a matched video plays the file in
 * the embedded mpv host, and gestures on that host open fullscreen within a 500 ms throttle. The
 * workbook buttons open a trade's source file through the shell.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Orientation = System.Windows.Controls.Orientation;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace TradeMetricsApp;

public partial class MainWindow : Window
{
    /// <summary>
    /// Days are ordered by the flag, but times within one day always run earliest first. Source
    /// row, sheet and symbol then break ties, so the order is repeatable. With newestDaysFirst
    /// true, trades at day 2 10:00, day 2 9:30 and day 1 15:00 come out as day 2 9:30, day 2 10:00,
    /// day 1 15:00.
    /// </summary>
    private static IEnumerable<TradeRecord> OrderTradesByDayThenTime(
        IEnumerable<TradeRecord> trades,
        bool newestDaysFirst)
    {
        return newestDaysFirst
            ? trades
                .OrderByDescending(x => x.TradeDate.Date)
                .ThenBy(x => x.TradeDate.TimeOfDay)
                .ThenBy(x => x.SourceRowNumber)
                .ThenBy(x => x.SourceSheetName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase)
            : trades
                .OrderBy(x => x.TradeDate.Date)
                .ThenBy(x => x.TradeDate.TimeOfDay)
                .ThenBy(x => x.SourceRowNumber)
                .ThenBy(x => x.SourceSheetName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hold times count whole hours past a day, so an average hold of 26 hours shows as 26:00:00.
    /// </summary>
    private static string FormatHoldTime(TimeSpan hold) => $"{(int)hold.TotalHours:00}:{hold:mm\\:ss}";

    /// <summary>
    /// Returns true only when a video match is selected and its path is non-blank and exists on
    /// disk. A null match gives false.
    /// </summary>
    private bool HasVideoPathForFullscreenGesture()
    {
        var videoPath = SelectedVideoMatch?.VideoPath;
        return !string.IsNullOrWhiteSpace(videoPath) && File.Exists(videoPath);
    }

    private void MainMpvHost_HostDoubleClick(object? sender, EventArgs e)
    {
        // Dispatcher.Invoke runs the gesture on the window's UI thread and blocks the raising
        // thread until it returns, so the handler works from whichever thread raises the host
        // event. A double-click opens fullscreen on a single monitor.
        Dispatcher.Invoke(() => TryOpenFullscreenFromGesture(allMonitors: false, requireActiveWindow: true));
    }

    private void MainMpvHost_HostRightClick(object? sender, EventArgs e)
    {
        // A right-click uses the same path as a double-click, but spans all monitors.
        Dispatcher.Invoke(() => TryOpenFullscreenFromGesture(allMonitors: true, requireActiveWindow: true));
    }

    /// <summary>
    /// Three gates must pass in order: embedded gestures are usable, no suppression window is
    /// active, and at least 500 ms have passed since the last accepted gesture.
    /// </summary>
    private void TryOpenFullscreenFromGesture(bool allMonitors, bool requireActiveWindow)
    {
        if (!CanUseEmbeddedVideoGestures(requireActiveWindow))
        {
            return;
        }

        var now = DateTime.UtcNow;
        // While the current UTC time is before _suppressFullscreenGesturesUntilUtc, gestures are
        // dropped without touching the throttle timestamp.
        if (now < _suppressFullscreenGesturesUntilUtc)
        {
            return;
        }

        // Only accepted gestures move the timestamp. If one is accepted at 0 ms, one at 300 ms is
        // ignored and one at 600 ms opens again.
        if (now - _lastFullscreenGestureUtc < TimeSpan.FromMilliseconds(500))
        {
            return;
        }

        _lastFullscreenGestureUtc = now;
        // The task is discarded, so the gesture returns at once instead of waiting for fullscreen
        // to finish opening.
        _ = OpenFullscreenAsync(allMonitors: allMonitors);
    }

    /// <summary>
    /// Selection changes are ignored while data is loading or when no trade is selected. The
    /// boolean result of the play attempt is not used here.
    /// </summary>
    private async void TradeReviewGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        if (SelectedTrade is null)
        {
            return;
        }

        await TryPlaySelectedVideoAsync();
    }

    /// <summary>
    /// Returns false in three cases: the selected match has no existing video file, mpv is
    /// unavailable, or playback fails. Only the last two set StatusText, so a missing file leaves
    /// the current status unchanged.
    /// </summary>
    private async Task<bool> TryPlaySelectedVideoAsync()
    {
        var videoPath = SelectedVideoMatch?.VideoPath;
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            return false;
        }

        // The preferred mpv path is set to null before HasMpv is read, so the availability check
        // comes after that call.
        _player.SetPreferredMpvPath(null);
        if (!_player.HasMpv)
        {
            StatusText = "mpv.exe not found. App auto-checks %LOCALAPPDATA%\\TradeMetricsApp\\mpv and bundled ./mpv folder.";
            return false;
        }

        // Playback goes to the handle of the embedded host control, so the video renders inside
        // the main window.
        var ok = await _player.PlayAsync(videoPath, MainMpvHost.HostHandle);
        StatusText = ok ? $"Playing: {Path.GetFileName(videoPath)}" : "Could not start mpv playback.";
        return ok;
    }

    private void OpenSelectedTradeWorkbook_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTrade is null)
        {
            StatusText = "Select a trade first.";
            return;
        }

        OpenTradeWorkbook(SelectedTrade);
    }

    private void OpenSelectedJournalWorkbook_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedJournalTrade is null)
        {
            StatusText = "Select a journal trade first.";
            return;
        }

        OpenTradeWorkbook(SelectedJournalTrade);
    }

    /// <summary>
    /// Journal trades and review trades both open through their SourceFile.
    /// </summary>
    private void OpenTradeWorkbook(TradeRecord trade)
    {
        OpenWorkbookPath(trade.SourceFile);
    }
    /// <summary>
    /// A blank or missing path only sets a status message. Errors from Process.Start are caught and
    /// shown in the status bar rather than thrown out of the click handler.
    /// </summary>
    private void OpenWorkbookPath(string? workbookPath)
    {
        if (string.IsNullOrWhiteSpace(workbookPath) || !File.Exists(workbookPath))
        {
            StatusText = "The source workbook could not be found.";
            return;
        }
        try
        {
            // UseShellExecute lets the operating system open the workbook with the application
            // associated with its file type. The working directory is the file's folder, or the
            // app base directory when GetDirectoryName returns null.
            var psi = new ProcessStartInfo
            {
                FileName = workbookPath,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(workbookPath) ?? AppContext.BaseDirectory
            };
            Process.Start(psi);
            StatusText = $"Opened workbook: {Path.GetFileName(workbookPath)}";
        }
        catch (Exception ex)
        {
            StatusText = $"Could not open workbook: {ex.Message}";
        }
    }

    /// <summary>
    /// Does nothing while loading or when no match is selected. Otherwise the event is consumed and
    /// the selected match is played.
    /// </summary>
    private async void MatchedVideosListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_isLoading || SelectedVideoMatch is null)
        {
            return;
        }

        // The event is marked handled before the play attempt awaits, even if playback fails, so
        // the double-click does not bubble further.
        e.Handled = true;
        await TryPlaySelectedVideoAsync();
    }

    /// <summary>
    /// This button applies the ticker drilldown at once, with no confirmation click. The grid and
    /// bar handlers below need two clicks.
    /// </summary>
    private void SymbolLabOpenTradeReview_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSymbolSummary is null || string.IsNullOrWhiteSpace(SelectedSymbolSummary.Symbol))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            symbol: SelectedSymbolSummary.Symbol,
            status: $"Drilldown applied: ticker {SelectedSymbolSummary.Symbol}");
    }

    /// <summary>
    /// The key combines symbol and bucket, so the same time bucket under a different selected
    /// symbol needs its own confirming click.
    /// </summary>
    private void SymbolLabTimeBarItem_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSymbolSummary is null || sender is not FrameworkElement { DataContext: AnalyticsBarItem { Label: var bucket } } ||
            string.IsNullOrWhiteSpace(bucket))
        {
            return;
        }

        var drilldownKey = SelectedSymbolSummary.Symbol + "|" + bucket;
        if (!ConfirmBreakdownDrilldownClick("symbollab-time", drilldownKey, SelectedSymbolSummary.Symbol + " at " + bucket))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            symbol: SelectedSymbolSummary.Symbol,
            timeBucket: bucket,
            status: $"Drilldown applied: {SelectedSymbolSummary.Symbol} at {bucket}");
    }
    private void SymbolLabReasonBarItem_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSymbolSummary is null || sender is not FrameworkElement { DataContext: AnalyticsBarItem { Label: var bucket } } ||
            string.IsNullOrWhiteSpace(bucket))
        {
            return;
        }

        var drilldownKey = SelectedSymbolSummary.Symbol + "|" + bucket;
        if (!ConfirmBreakdownDrilldownClick("symbollab-reason", drilldownKey, SelectedSymbolSummary.Symbol + " setup " + bucket))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            symbol: SelectedSymbolSummary.Symbol,
            reason: bucket,
            status: $"Drilldown applied: {SelectedSymbolSummary.Symbol} setup {bucket}");
    }

    /// <summary>
    /// The clicked row must be a BucketPerformanceRow; clicks elsewhere give null and return.
    /// Unlike the setup leaderboard, the bucket is not checked for blank text.
    /// </summary>
    private void SymbolLabSessionGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (SelectedSymbolSummary is null || GetClickedRowItem<BucketPerformanceRow>(e.OriginalSource) is not { Bucket: var bucket })
        {
            return;
        }

        var drilldownKey = SelectedSymbolSummary.Symbol + "|" + bucket;
        if (!ConfirmBreakdownDrilldownClick("symbollab-session", drilldownKey, SelectedSymbolSummary.Symbol + " session " + bucket))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            symbol: SelectedSymbolSummary.Symbol,
            session: bucket,
            status: $"Drilldown applied: {SelectedSymbolSummary.Symbol} session {bucket}");
    }

    private void SymbolLabSetupLeaderboardGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (SelectedSymbolSummary is null || GetClickedRowItem<SymbolLabSetupLeaderboardRow>(e.OriginalSource) is not { Reason: var reason } ||
            string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        var drilldownKey = SelectedSymbolSummary.Symbol + "|" + reason;
        if (!ConfirmBreakdownDrilldownClick("symbollab-setup-leaderboard", drilldownKey, SelectedSymbolSummary.Symbol + " setup " + reason))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            symbol: SelectedSymbolSummary.Symbol,
            reason: reason,
            status: $"Drilldown applied: {SelectedSymbolSummary.Symbol} setup {reason}");
    }

    /// <summary>
    /// The clicked day is formatted as yyyy-MM-dd for the key and message. It becomes both start
    /// and end date, so Trade Review shows that one day for the symbol.
    /// </summary>
    private void SymbolLabDailyGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (SelectedSymbolSummary is null || GetClickedRowItem<DailyEquityRow>(e.OriginalSource) is not { Date: var date })
        {
            return;
        }

        var dayText = date.ToString("yyyy-MM-dd");
        var drilldownKey = SelectedSymbolSummary.Symbol + "|" + dayText;
        if (!ConfirmBreakdownDrilldownClick("symbollab-day", drilldownKey, SelectedSymbolSummary.Symbol + " on " + dayText))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            symbol: SelectedSymbolSummary.Symbol,
            startDate: date.Date,
            endDate: date.Date,
            status: $"Drilldown applied: {SelectedSymbolSummary.Symbol} on {dayText}");
    }

    /// <summary>
    /// Source file plus row number identifies one trade, so each row needs its own second click.
    /// The symbol comes from the trade itself, so no symbol summary has to be selected. The trade
    /// is passed as the anchor so it is selected after filtering.
    /// </summary>
    private void SymbolLabRecentTradesGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (GetClickedRowItem<TradeRecord>(e.OriginalSource) is not { } trade)
        {
            return;
        }

        var drilldownKey = $"{trade.SourceFile}|{trade.SourceRowNumber}";
        if (!ConfirmBreakdownDrilldownClick("symbollab-trade", drilldownKey, $"{trade.Symbol} trade {trade.TradeDate:yyyy-MM-dd h:mm:ss tt}"))
        {
            return;
        }

        var day = trade.TradeDate.Date;
        ApplyBreakdownDrilldown(
            symbol: trade.Symbol,
            startDate: day,
            endDate: day,
            anchorTrade: trade,
            status: $"Drilldown applied: {trade.Symbol} trade on {day:yyyy-MM-dd}");
    }

    /// <summary>
    /// A click does one of three things. On a trade detail row, it opens that trade in review after
    /// confirmation. On a collapsed ticker that has children, the first click expands it with no
    /// confirmation. Otherwise it goes through the two-click drilldown. So a collapsed ticker takes
    /// three clicks to drill down: expand, arm, confirm.
    /// </summary>
    private void TickerPerformanceGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (GetClickedRowItem<TickerPerformanceRow>(e.OriginalSource) is not { } row)
        {
            return;
        }

        if (row.IsTradeDetailRow && row.SourceTrade is not null)
        {
            var tradeToken = $"{row.SourceTrade.SourceFile}|{row.SourceTrade.SourceRowNumber}";
            if (!ConfirmBreakdownDrilldownClick("ticker-trade", tradeToken, row.SourceTrade.Symbol + " " + row.TradeTimeDisplay))
            {
                return;
            }

            // The trade opens in review without starting its video.
            OpenTradeReviewForTrade(row.SourceTrade, playVideo: false);
            return;
        }

        if (row.HasTradeChildren && !_expandedTickerSymbols.Contains(row.Symbol))
        {
            _expandedTickerSymbols.Add(row.Symbol);
            // The analytics are rebuilt from the date-filtered trades so the newly expanded ticker
            // shows its child trade rows. Expanding does not touch the pending drilldown token.
            RefreshAdvancedAnalytics(_dateFilteredTrades);
            StatusText = $"Expanded ticker {row.Symbol}.";
            return;
        }

        if (!ConfirmBreakdownDrilldownClick("ticker", row.Symbol, "ticker " + row.Symbol))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            symbol: row.Symbol,
            status: $"Drilldown applied: ticker {row.Symbol}");
    }

    private void TimeOfDayGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (GetClickedRowItem<BucketPerformanceRow>(e.OriginalSource) is not { } row)
        {
            return;
        }
        if (!ConfirmBreakdownDrilldownClick("time", row.Bucket, "time bucket " + row.Bucket))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            timeBucket: row.Bucket,
            status: $"Drilldown applied: time bucket {row.Bucket}");
    }

    private void PriceBucketGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (GetClickedRowItem<BucketPerformanceRow>(e.OriginalSource) is not { } row)
        {
            return;
        }
        if (!ConfirmBreakdownDrilldownClick("price", row.Bucket, "entry price bucket " + row.Bucket))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            priceBucket: row.Bucket,
            status: $"Drilldown applied: entry price bucket {row.Bucket}");
    }

    private void ReasonPerformanceGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (GetClickedRowItem<BucketPerformanceRow>(e.OriginalSource) is not { } row)
        {
            return;
        }
        if (!ConfirmBreakdownDrilldownClick("reason", row.Bucket, "setup reason " + row.Bucket))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            reason: row.Bucket,
            status: $"Drilldown applied: setup reason {row.Bucket}");
    }

    /// <summary>
    /// Confirmation runs before the month text is parsed. If parsing fails, the second click has
    /// already cleared the pending token and nothing is applied.
    /// </summary>
    private void MonthPerformanceGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (GetClickedRowItem<MonthPerformanceRow>(e.OriginalSource) is not { } row)
        {
            return;
        }
        if (!ConfirmBreakdownDrilldownClick("month", row.Month, "month " + row.Month))
        {
            return;
        }

        if (!DateTime.TryParseExact(
            row.Month,
            "yyyy-MM",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var monthStart))
        {
            return;
        }

        // A month of 30 days gives start on day 1 and end on day 30. AddMonths(1).AddDays(-1)
        // always lands on the month's last day, including a leap-year February.
        var start = new DateTime(monthStart.Year, monthStart.Month, 1);
        var end = start.AddMonths(1).AddDays(-1);

        ApplyBreakdownDrilldown(
            startDate: start,
            endDate: end,
            status: $"Drilldown applied: month {row.Month}");
    }

    /// <summary>
    /// Works like the recent-trades grid: the key is file and row, and the range is that trade's
    /// day with the trade anchored. The "winner" scope keeps these tokens apart from the loser
    /// grid's.
    /// </summary>
    private void TopWinningTradesGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (GetClickedRowItem<TradeRecord>(e.OriginalSource) is not { } trade)
        {
            return;
        }

        var drilldownKey = $"{trade.SourceFile}|{trade.SourceRowNumber}";
        if (!ConfirmBreakdownDrilldownClick("winner", drilldownKey, $"winner {trade.Symbol} on {trade.TradeDate:yyyy-MM-dd}"))
        {
            return;
        }

        var day = trade.TradeDate.Date;
        ApplyBreakdownDrilldown(
            symbol: trade.Symbol,
            startDate: day,
            endDate: day,
            anchorTrade: trade,
            status: $"Drilldown applied: winner {trade.Symbol} on {day:yyyy-MM-dd}");
    }

    /// <summary>
    /// Works the same as the winners grid, but under the "loser" scope, so a pending token from one
    /// grid never confirms a click in the other.
    /// </summary>
    private void TopLosingTradesGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (GetClickedRowItem<TradeRecord>(e.OriginalSource) is not { } trade)
        {
            return;
        }

        var drilldownKey = $"{trade.SourceFile}|{trade.SourceRowNumber}";
        if (!ConfirmBreakdownDrilldownClick("loser", drilldownKey, $"loser {trade.Symbol} on {trade.TradeDate:yyyy-MM-dd}"))
        {
            return;
        }

        var day = trade.TradeDate.Date;
        ApplyBreakdownDrilldown(
            symbol: trade.Symbol,
            startDate: day,
            endDate: day,
            anchorTrade: trade,
            status: $"Drilldown applied: loser {trade.Symbol} on {day:yyyy-MM-dd}");
    }

    /// <summary>
    /// Every omitted argument clears its filter, so a drilldown replaces earlier drilldown filters
    /// rather than adding to them. Outcome and reason fall back to "All", and the sort is always
    /// reset to newest dates first.
    /// </summary>
    private void ApplyBreakdownDrilldown(
        string? symbol = null,
        string? timeBucket = null,
        string? priceBucket = null,
        string? weekday = null,
        string? side = null,
        string? session = null,
        string? holdBucket = null,
        string? sizeBucket = null,
        string? pnlBucket = null,
        string? outcome = null,
        string? reason = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        TradeRecord? anchorTrade = null,
        string? status = null)
    {
        // The pending token is cleared so the next breakdown click starts a new two-click cycle.
        _pendingBreakdownDrilldownToken = string.Empty;

        _drilldownTimeBucketFilter = timeBucket ?? string.Empty;
        _drilldownPriceBucketFilter = priceBucket ?? string.Empty;
        _drilldownWeekdayFilter = weekday ?? string.Empty;
        _drilldownSideFilter = side ?? string.Empty;
        _drilldownSessionFilter = session ?? string.Empty;
        _drilldownHoldBucketFilter = holdBucket ?? string.Empty;
        _drilldownSizeBucketFilter = sizeBucket ?? string.Empty;
        _drilldownPnlBucketFilter = pnlBucket ?? string.Empty;

        SymbolFilter = symbol ?? string.Empty;
        SelectedOutcomeFilter = string.IsNullOrWhiteSpace(outcome) ? "All" : outcome;
        SelectedTradeSort = "Date (Newest)";
        SelectedReasonFilter = string.IsNullOrWhiteSpace(reason) ? "All" : reason;

        // If only one of the two dates is given, the range is ignored and the current dates stay.
        // The date setters refilter only when a date changes, so the trades are filtered here in
        // every case, with the drilldown filters just set.
        if (startDate.HasValue && endDate.HasValue)
        {
            StartDateFilter = startDate.Value.Date;
            EndDateFilter = endDate.Value.Date;
        }

        ApplyTradeFilters();

        // The tab switches after filtering, so Trade Review opens on the already filtered list.
        MainTabControl.SelectedItem = TradeReviewTab;
        if (anchorTrade is not null)
        {
            // The anchor is found by source file, compared case-insensitively, and row number. If
            // the filters exclude it, SelectedTrade becomes null.
            SelectedTrade = FilteredTrades.FirstOrDefault(t =>
                string.Equals(t.SourceFile, anchorTrade.SourceFile, StringComparison.OrdinalIgnoreCase) &&
                t.SourceRowNumber == anchorTrade.SourceRowNumber);
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            // A hint is added to every non-blank status because the drilldown filters stay in
            // place until they are reset.
            StatusText = status + ". Use Reset Filters to clear drilldown.";
        }
    }

    /// <summary>
    /// The first click on an item stores "scope:key", shows a prompt and returns false. A second
    /// click with the identical token clears it and returns true. Clicking ticker "ABC" arms
    /// "ticker:ABC"; clicking "XYZ" then replaces it; clicking "XYZ" again confirms. The comparison
    /// is ordinal, so case matters. The scope prefix keeps equal keys from different grids apart,
    /// such as "time:X" and "analytics-time:X".
    /// </summary>
    private bool ConfirmBreakdownDrilldownClick(string scope, string key, string description)
    {
        var token = scope + ":" + key;
        if (string.Equals(_pendingBreakdownDrilldownToken, token, StringComparison.Ordinal))
        {
            _pendingBreakdownDrilldownToken = string.Empty;
            return true;
        }

        _pendingBreakdownDrilldownToken = token;
        StatusText = $"Selected {description}. Click the same row again to open Trade Review.";
        return false;
    }

    /// <summary>
    /// The bar's label is used as the ticker. Blank labels and senders without an AnalyticsBarItem
    /// context are ignored.
    /// </summary>
    private void TopTickerBarItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AnalyticsBarItem { Label: var ticker } } || string.IsNullOrWhiteSpace(ticker))
        {
            return;
        }
        if (!ConfirmBreakdownDrilldownClick("analytics-ticker", ticker, "ticker " + ticker))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            symbol: ticker,
            status: $"Drilldown applied: ticker {ticker}");
    }

    /// <summary>
    /// Uses its own "analytics-time" scope, so a bar click cannot confirm a pending click from the
    /// time-of-day grid with the same bucket.
    /// </summary>
    private void TimeOfDayBarItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AnalyticsBarItem { Label: var bucket } } || string.IsNullOrWhiteSpace(bucket))
        {
            return;
        }
        if (!ConfirmBreakdownDrilldownClick("analytics-time", bucket, "time bucket " + bucket))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            timeBucket: bucket,
            status: $"Drilldown applied: time bucket {bucket}");
    }

    /// <summary>
    /// The label must parse as a DayOfWeek, ignoring case. The key and the filter then use the
    /// enum's own name, so "monday" becomes "Monday". Enum.TryParse also accepts numeric text, so
    /// "1" maps to Monday.
    /// </summary>
    private void WeekdayBarItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement
            {
                DataContext: AnalyticsBarItem { Label: var weekdayLabel }
            } ||
            string.IsNullOrWhiteSpace(weekdayLabel) ||
            !Enum.TryParse<DayOfWeek>(weekdayLabel, ignoreCase: true, out var weekday))
        {
            return;
        }

        var weekdayName = weekday.ToString();
        if (!ConfirmBreakdownDrilldownClick("analytics-weekday", weekdayName, "weekday " + weekdayName))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            weekday: weekdayName,
            status: $"Drilldown applied: weekday {weekdayName}");
    }

    /// <summary>
    /// Uses the "analytics-price" scope, which is separate from the price bucket grid's "price"
    /// scope.
    /// </summary>
    private void PriceBucketBarItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AnalyticsBarItem { Label: var bucket } } || string.IsNullOrWhiteSpace(bucket))
        {
            return;
        }
        if (!ConfirmBreakdownDrilldownClick("analytics-price", bucket, "entry price bucket " + bucket))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            priceBucket: bucket,
            status: $"Drilldown applied: entry price bucket {bucket}");
    }

    /// <summary>
    /// Uses the "analytics-reason" scope, which is separate from the reason grid's "reason" scope.
    /// </summary>
    private void ReasonBarItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AnalyticsBarItem { Label: var reason } } || string.IsNullOrWhiteSpace(reason))
        {
            return;
        }
        if (!ConfirmBreakdownDrilldownClick("analytics-reason", reason, "setup reason " + reason))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            reason: reason,
            status: $"Drilldown applied: setup reason {reason}");
    }

    /// <summary>
    /// The side label is passed on unchanged as the side filter, with no parsing or normalizing.
    /// </summary>
    private void SideBarItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AnalyticsBarItem { Label: var side } } || string.IsNullOrWhiteSpace(side))
        {
            return;
        }
        if (!ConfirmBreakdownDrilldownClick("analytics-side", side, "side " + side))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            side: side,
            status: $"Drilldown applied: side {side}");
    }

    /// <summary>
    /// The session label becomes the session filter. No symbol is set, unlike the Symbol Lab
    /// session grid.
    /// </summary>
    private void SessionBarItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AnalyticsBarItem { Label: var session } } || string.IsNullOrWhiteSpace(session))
        {
            return;
        }
        if (!ConfirmBreakdownDrilldownClick("analytics-session", session, "session " + session))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            session: session,
            status: $"Drilldown applied: session {session}");
    }

    /// <summary>
    /// The hold-time label becomes the hold bucket filter as it stands.
    /// </summary>
    private void HoldTimeBarItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AnalyticsBarItem { Label: var bucket } } || string.IsNullOrWhiteSpace(bucket))
        {
            return;
        }
        if (!ConfirmBreakdownDrilldownClick("analytics-hold", bucket, "hold-time bucket " + bucket))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            holdBucket: bucket,
            status: $"Drilldown applied: hold-time bucket {bucket}");
    }

    /// <summary>
    /// The size bucket label becomes the size filter as it stands.
    /// </summary>
    private void SizeBucketBarItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AnalyticsBarItem { Label: var bucket } } || string.IsNullOrWhiteSpace(bucket))
        {
            return;
        }
        if (!ConfirmBreakdownDrilldownClick("analytics-size", bucket, "size bucket " + bucket))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            sizeBucket: bucket,
            status: $"Drilldown applied: size bucket {bucket}");
    }

    /// <summary>
    /// The P&amp;L label becomes the P&amp;L bucket filter, with every other drilldown filter
    /// cleared.
    /// </summary>
    private void PnlBucketBarItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AnalyticsBarItem { Label: var bucket } } || string.IsNullOrWhiteSpace(bucket))
        {
            return;
        }
        if (!ConfirmBreakdownDrilldownClick("analytics-pnlbucket", bucket, "P&L bucket " + bucket))
        {
            return;
        }

        ApplyBreakdownDrilldown(
            pnlBucket: bucket,
            status: $"Drilldown applied: P&L bucket {bucket}");
    }
}
