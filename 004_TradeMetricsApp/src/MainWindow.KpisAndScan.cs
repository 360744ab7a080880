/*
 * Exposes the window's trade KPIs as bindable properties and drives loading, scanning and the
 * trade and symbol list refreshes. Each raw KPI setter calls SetField and, only when it reports a
 * change, also raises the matching read-only display string, which formats currency, percentages
 * or ratios. Window_Loaded restores settings and theme, applies grid layouts and then runs
 * ScanAsync if a base folder is set. ScanAsync discovers files, parses Excel trades and aggregates
 * them on worker threads, then refreshes the trade and video lists and the filters. The shared
 * _isLoading flag blocks a second scan and makes ApplyTradeFilters return early until the new data
 * is in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Microsoft.Win32;
using TradeMetricsApp.Controls;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using System.Windows.Media;
using System.Windows.Threading;
using WinFormsScreen = System.Windows.Forms.Screen;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfTab = System.Windows.Controls.TabControl;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace TradeMetricsApp;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    public string SelectedTradeSummary
    {
        get => _selectedTradeSummary;
        set => SetField(ref _selectedTradeSummary, value);
    }

    public string VideoMatchSummary
    {
        get => _videoMatchSummary;
        set => SetField(ref _videoMatchSummary, value);
    }

    public string SelectedJournalTradeSummary
    {
        get => _selectedJournalTradeSummary;
        set => SetField(ref _selectedJournalTradeSummary, value);
    }

    /// <summary>
    /// Net of nothing here: the display string has no backing field of its own, so a change must be
    /// pushed to GrossPnlDisplay explicitly or the bound text would stay stale.
    /// </summary>
    public decimal GrossPnl
    {
        get => _grossPnl;
        set
        {
            if (SetField(ref _grossPnl, value))
            {
                OnPropertyChanged(nameof(GrossPnlDisplay));
            }
        }
    }

    public decimal NetPnl
    {
        get => _netPnl;
        set
        {
            if (SetField(ref _netPnl, value))
            {
                OnPropertyChanged(nameof(NetPnlDisplay));
            }
        }
    }

    public decimal Commissions
    {
        get => _commissions;
        set
        {
            if (SetField(ref _commissions, value))
            {
                OnPropertyChanged(nameof(CommissionsDisplay));
            }
        }
    }

    public decimal AverageDaily
    {
        get => _averageDaily;
        set
        {
            if (SetField(ref _averageDaily, value))
            {
                OnPropertyChanged(nameof(AverageDailyDisplay));
            }
        }
    }

    /// <summary>
    /// Null means no percentage could be computed; the display then shows "N/A" instead of a
    /// formatted number.
    /// </summary>
    public decimal? AveragePnlPercent
    {
        get => _averagePnlPercent;
        set
        {
            if (SetField(ref _averagePnlPercent, value))
            {
                OnPropertyChanged(nameof(AveragePnlPercentDisplay));
            }
        }
    }

    public decimal SuccessRate
    {
        get => _successRate;
        set
        {
            if (SetField(ref _successRate, value))
            {
                OnPropertyChanged(nameof(SuccessRateDisplay));
            }
        }
    }

    public decimal PnlRatio
    {
        get => _pnlRatio;
        set
        {
            if (SetField(ref _pnlRatio, value))
            {
                OnPropertyChanged(nameof(PnlRatioDisplay));
            }
        }
    }

    public decimal AvgWinningTrade
    {
        get => _avgWinningTrade;
        set
        {
            if (SetField(ref _avgWinningTrade, value))
            {
                OnPropertyChanged(nameof(AvgWinningTradeDisplay));
            }
        }
    }

    public decimal? AvgWinningPnlPercent
    {
        get => _avgWinningPnlPercent;
        set
        {
            if (SetField(ref _avgWinningPnlPercent, value))
            {
                OnPropertyChanged(nameof(AvgWinningPnlPercentDisplay));
            }
        }
    }

    /// <summary>
    /// Unlike the other KPIs there is no companion display property here, so only this property's
    /// own change is raised.
    /// </summary>
    public TimeSpan? AverageWinningHoldTime
    {
        get => _averageWinningHoldTime;
        set => SetField(ref _averageWinningHoldTime, value);
    }

    public decimal LargestGain
    {
        get => _largestGain;
        set
        {
            if (SetField(ref _largestGain, value))
            {
                OnPropertyChanged(nameof(LargestGainDisplay));
            }
        }
    }

    public decimal AvgLosingTrade
    {
        get => _avgLosingTrade;
        set
        {
            if (SetField(ref _avgLosingTrade, value))
            {
                OnPropertyChanged(nameof(AvgLosingTradeDisplay));
            }
        }
    }

    public decimal? AvgLosingPnlPercent
    {
        get => _avgLosingPnlPercent;
        set
        {
            if (SetField(ref _avgLosingPnlPercent, value))
            {
                OnPropertyChanged(nameof(AvgLosingPnlPercentDisplay));
            }
        }
    }

    public TimeSpan? AverageLosingHoldTime
    {
        get => _averageLosingHoldTime;
        set => SetField(ref _averageLosingHoldTime, value);
    }

    public decimal LargestLoss
    {
        get => _largestLoss;
        set
        {
            if (SetField(ref _largestLoss, value))
            {
                OnPropertyChanged(nameof(LargestLossDisplay));
            }
        }
    }

    /// <summary>
    /// Each currency display uses the same two-argument CurrencyDisplay.Format call with 2, keeping
    /// all money KPIs consistent.
    /// </summary>
    public string GrossPnlDisplay => CurrencyDisplay.Format(GrossPnl, 2);

    public string NetPnlDisplay => CurrencyDisplay.Format(NetPnl, 2);

    public string CommissionsDisplay => CurrencyDisplay.Format(Commissions, 2);

    public string AverageDailyDisplay => CurrencyDisplay.Format(AverageDaily, 2);

    /// <summary>
    /// "P2" multiplies by 100, so the value is stored as a fraction: 0.0125 shows as 1.25 with a
    /// percent sign, in the current culture's layout.
    /// </summary>
    public string AveragePnlPercentDisplay =>
        AveragePnlPercent.HasValue ? AveragePnlPercent.Value.ToString("P2") : "N/A";

    /// <summary>
    /// Formatted with N2 and a literal percent sign, so unlike the P2 properties this value is
    /// already in percent units: 62.5 shows as "62.50%".
    /// </summary>
    public string SuccessRateDisplay => $"{SuccessRate:N2}%";

    /// <summary>
    /// Zero or a negative ratio shows "N/A"; 1.8 shows as "1.80:1".
    /// </summary>
    public string PnlRatioDisplay => PnlRatio > 0 ? $"{PnlRatio:N2}:1" : "N/A";

    public string AvgWinningTradeDisplay => CurrencyDisplay.Format(AvgWinningTrade, 2);

    public string AvgWinningPnlPercentDisplay =>
        AvgWinningPnlPercent.HasValue ? AvgWinningPnlPercent.Value.ToString("P2") : "N/A";

    public string LargestGainDisplay => CurrencyDisplay.Format(LargestGain, 2);

    public string AvgLosingTradeDisplay => CurrencyDisplay.Format(AvgLosingTrade, 2);

    public string AvgLosingPnlPercentDisplay =>
        AvgLosingPnlPercent.HasValue ? AvgLosingPnlPercent.Value.ToString("P2") : "N/A";

    public string LargestLossDisplay => CurrencyDisplay.Format(LargestLoss, 2);

    /// <summary>
    /// Runs the startup sequence in order: settings values, fonts, persisted grid widths and order,
    /// theme, reason catalog, grid layouts, then an optional scan. Because it is async void, an
    /// exception thrown after an await is not returned to any caller.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var settings = _settingsService.Load();
        BaseFolder = settings.BaseFolder;
        ExcludedFoldersText = NormalizeExcludedFoldersText(settings.ExcludedFolders);
        // A blank or whitespace template falls back to DefaultJournalTemplate.
        JournalTemplate = string.IsNullOrWhiteSpace(settings.JournalTemplate) ? DefaultJournalTemplate : settings.JournalTemplate;
        // A missing custom theme or font section in the saved settings falls back to default
        // settings objects.
        _customThemeSettings = settings.CustomTheme == null
            ? new CustomThemeSettings()
            : CloneCustomThemeSettings(settings.CustomTheme);
        _uiFontSettings = settings.UiFont == null
            ? new UiFontSettings()
            : CloneUiFontSettings(settings.UiFont);
        ApplyUiFontSettings(_uiFontSettings);
        LoadPersistedGridColumnWidths(settings.GridColumnWidths);
        LoadPersistedGridColumnDisplayOrder(settings.GridColumnDisplayOrder);
        // A blank theme name, any of the five listed names, or any name not in ThemeOptions all
        // end up as "Retro Green"; a saved "Rose Quartz", for example, becomes "Retro Green".
        var themeName = string.IsNullOrWhiteSpace(settings.ThemeName) ? "Retro Green" : settings.ThemeName;
        if (string.Equals(themeName, "Pink", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(themeName, "Rose Quartz", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(themeName, "Strawberry Milk", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(themeName, "Cherry Blossom", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(themeName, "Peony Garden", StringComparison.OrdinalIgnoreCase))
        {
            themeName = "Retro Green";
        }

        if (!ThemeOptions.Contains(themeName))
        {
            themeName = "Retro Green";
        }

        // The flag is raised only around this assignment, so code that reads it while
        // SelectedTheme changes can tell a startup restore from a user's choice.
        _suppressCustomThemePrompt = true;
        SelectedTheme = themeName;
        _suppressCustomThemePrompt = false;
        LoadReasonCatalog(settings.TradeReasons);
        _player.SetPreferredMpvPath(null);
        ApplyPersistedGridColumnLayouts();
        // Set only after the persisted layouts have been applied.
        _persistedGridLayoutsReady = true;
        if (!string.IsNullOrWhiteSpace(BaseFolder))
        {
            // Yielding on the UI thread queues the rest of this method, letting pending dispatcher
            // work such as layout run before the scan starts.
            await Task.Yield();
            await ScanAsync();
        }

        // Runs after the awaited scan finishes, or straight away when no base folder is set.
        UpdateMainVideoGesturePopup();
        ApplyAllCapsMode(_uiFontSettings.AllCaps);
    }

    /// <summary>
    /// Settings are saved first, then the window's event handlers are detached and the popup
    /// closed. The player is disposed last.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        SaveSettings();
        MainMpvHost.HostDoubleClick -= MainMpvHost_HostDoubleClick;
        MainMpvHost.HostRightClick -= MainMpvHost_HostRightClick;
        SizeChanged -= MainWindow_SizeChanged;
        LocationChanged -= MainWindow_LocationChanged;
        StateChanged -= MainWindow_StateChanged;
        Activated -= MainWindow_Activated;
        Deactivated -= MainWindow_Deactivated;
        MainVideoGesturePopup.IsOpen = false;
        DetachPersistedGridColumnWidthHandlers();
        // The timer may never have been created, hence the null check; it is stopped and unhooked
        // so no tick fires after closing.
        if (_columnWidthSaveTimer is not null)
        {
            _columnWidthSaveTimer.Stop();
            _columnWidthSaveTimer.Tick -= ColumnWidthSaveTimer_Tick;
            _columnWidthSaveTimer = null;
        }

        _player.Dispose();
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        await ScanAsync();
    }

    /// <summary>
    /// The three heavy steps run through Task.Run; each await resumes on the UI thread, so the
    /// collections and StatusText that follow are updated there.
    /// </summary>
    private async Task ScanAsync()
    {
        // A scan already in progress makes this call return with no effect, for example a Scan
        // click during the startup scan.
        if (_isLoading)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(BaseFolder) || !Directory.Exists(BaseFolder))
        {
            StatusText = "Pick a valid base folder before scanning.";
            return;
        }

        _isLoading = true;
        try
        {
            // Exclusions are parsed and settings saved before scanning, so the base folder and
            // exclusions used are persisted even if a later step throws.
            var excluded = ParseExcludedFolders();
            SaveSettings();

            StatusText = "Scanning folders for .xlsx and video files...";
            var discovery = await Task.Run(() => _discoveryService.Discover(BaseFolder, excluded));
            StatusText = $"Found {discovery.ExcelFiles.Count} Excel files. Parsing trades...";
            var parse = await Task.Run(() => _excelParser.ParseFiles(discovery.ExcelFiles));

            StatusText = "Aggregating metrics...";
            var aggregate = await Task.Run(() => _aggregationService.Build(parse.Trades));

            // The aggregated trades replace all earlier ones; the trifecta and reason catalog are
            // rebuilt from this new list.
            _allTrades.Clear();
            _allTrades.AddRange(aggregate.Trades);
            RefreshProfitTrifecta();
            RefreshReasonCatalogFromTrades();

            _allVideos.Clear();
            _allVideos.AddRange(discovery.VideoFiles);
            // Still inside the loading window, so any ApplyTradeFilters call made during this
            // stretch returns early.
            ApplyGlobalDateFilter();

            // Cleared before the list refreshes so ApplyTradeFilters runs on the new data; the
            // finally block clears it again if an earlier step throws.
            _isLoading = false;
            ApplySymbolSort();
            ApplyTradeFilters();

            var messages = new List<string>
            {
                $"Trades: {aggregate.Trades.Count}",
                $"Excel files: {discovery.ExcelFiles.Count}",
                $"Videos: {discovery.VideoFiles.Count}"
            };

            // Only discovery and parse errors count as warnings.
            var warnings = discovery.Errors.Concat(parse.Errors).ToList();
            var warningCount = warnings.Count;
            if (warningCount > 0)
            {
                messages.Add($"Warnings: {warningCount}");
            }

            // With 120 trades, 4 Excel files, 9 videos and 2 warnings this reads "Trades: 120 |
            // Excel files: 4 | Videos: 9 | Warnings: 2".
            StatusText = string.Join(" | ", messages);

            if (warningCount > 0)
            {
                // The log path goes on its own line after the summary.
                var warningsPath = WriteWarningsLog(warnings);
                StatusText += $"\nWarnings log: {warningsPath}";
            }
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Builds one lazy LINQ chain over _dateFilteredTrades; no filter runs until the ToList call
    /// below.
    /// </summary>
    private void ApplyTradeFilters()
    {
        if (_isLoading)
        {
            return;
        }

        IEnumerable<TradeRecord> filtered = _dateFilteredTrades;

        if (!string.IsNullOrWhiteSpace(SymbolFilter))
        {
            // Case-insensitive substring match on the trimmed text, so "aap" matches "AAPL".
            filtered = filtered.Where(t => t.Symbol.Contains(SymbolFilter.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // Outcome uses the sign of NetPnl; only exactly zero counts as breakeven. Any other
        // selection keeps all trades.
        filtered = SelectedOutcomeFilter switch
        {
            "Winners" => filtered.Where(t => t.NetPnl > 0m),
            "Losers" => filtered.Where(t => t.NetPnl < 0m),
            "Breakeven" => filtered.Where(t => t.NetPnl == 0m),
            _ => filtered
        };

        // A blank reason selection is treated as "All", which applies no reason filter.
        var activeReasonFilter = string.IsNullOrWhiteSpace(SelectedReasonFilter) ? "All" : SelectedReasonFilter;
        if (!string.Equals(activeReasonFilter, "All", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(t =>
                string.Equals(t.EntryReason, activeReasonFilter, StringComparison.OrdinalIgnoreCase));
        }

        // Each drilldown filter compares the trade's bucket label with the stored label using the
        // same bucket helper, so labels must match exactly.
        if (!string.IsNullOrWhiteSpace(_drilldownTimeBucketFilter))
        {
            filtered = filtered.Where(t => string.Equals(
                ToTimeBucket15m(t.TradeDate.TimeOfDay).Label,
                _drilldownTimeBucketFilter,
                StringComparison.Ordinal));
        }

        if (!string.IsNullOrWhiteSpace(_drilldownPriceBucketFilter))
        {
            // Trades without an entry price are excluded while a price bucket is active.
            filtered = filtered.Where(t => t.EntryPrice.HasValue &&
                                           string.Equals(
                                               ToPriceBucket(t.EntryPrice.Value).Bucket,
                                               _drilldownPriceBucketFilter,
                                               StringComparison.Ordinal));
        }

        if (!string.IsNullOrWhiteSpace(_drilldownWeekdayFilter))
        {
            // Compares the DayOfWeek enum name, such as "Monday", ignoring case.
            filtered = filtered.Where(t =>
                string.Equals(t.TradeDate.DayOfWeek.ToString(), _drilldownWeekdayFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(_drilldownSideFilter))
        {
            filtered = filtered.Where(t => string.Equals(
                NormalizeTradeDirection(t.Side).Label,
                _drilldownSideFilter,
                StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(_drilldownSessionFilter))
        {
            filtered = filtered.Where(t => string.Equals(
                ToSessionBucket(t.TradeDate.TimeOfDay).Bucket,
                _drilldownSessionFilter,
                StringComparison.Ordinal));
        }

        if (!string.IsNullOrWhiteSpace(_drilldownHoldBucketFilter))
        {
            // Trades without a hold time are excluded while a hold bucket is active.
            filtered = filtered.Where(t => t.HoldTime.HasValue &&
                                           string.Equals(
                                               ToHoldTimeBucket(t.HoldTime.Value).Bucket,
                                               _drilldownHoldBucketFilter,
                                               StringComparison.Ordinal));
        }

        if (!string.IsNullOrWhiteSpace(_drilldownSizeBucketFilter))
        {
            // Size uses the absolute quantity, so short and long trades of the same size share a
            // bucket; zero-quantity trades are excluded.
            filtered = filtered.Where(t => Math.Abs(t.Quantity) > 0 &&
                                           string.Equals(
                                               ToQuantityBucket(Math.Abs(t.Quantity)).Bucket,
                                               _drilldownSizeBucketFilter,
                                               StringComparison.Ordinal));
        }

        if (!string.IsNullOrWhiteSpace(_drilldownPnlBucketFilter))
        {
            filtered = filtered.Where(t =>
                string.Equals(ToPnlBucket(t.NetPnl).Bucket, _drilldownPnlBucketFilter, StringComparison.Ordinal));
        }

        // Both bounds compare whole dates, so the range includes every trade on the start and end
        // days at any time of day.
        if (StartDateFilter.HasValue)
        {
            var start = StartDateFilter.Value.Date;
            filtered = filtered.Where(t => t.TradeDate.Date >= start);
        }

        if (EndDateFilter.HasValue)
        {
            var end = EndDateFilter.Value.Date;
            filtered = filtered.Where(t => t.TradeDate.Date <= end);
        }

        // The default sort lists the newest days first; the other sorts break ties with the newest
        // trade first.
        filtered = SelectedTradeSort switch
        {
            "Date (Oldest)" => OrderTradesByDayThenTime(filtered, newestDaysFirst: false),
            "P&L (Highest)" => filtered.OrderByDescending(t => t.NetPnl).ThenByDescending(t => t.TradeDate),
            "P&L (Lowest)" => filtered.OrderBy(t => t.NetPnl).ThenByDescending(t => t.TradeDate),
            "Symbol (A-Z)" => filtered.OrderBy(t => t.Symbol).ThenByDescending(t => t.TradeDate),
            "Reason (A-Z)" => filtered.OrderBy(t => t.EntryReason).ThenByDescending(t => t.TradeDate),
            _ => OrderTradesByDayThenTime(filtered, newestDaysFirst: true)
        };

        // Materialised once before FilteredTrades is cleared and refilled.
        var filteredList = filtered.ToList();

        FilteredTrades.Clear();
        foreach (var trade in filteredList)
        {
            FilteredTrades.Add(trade);
        }

        // A selected trade that no longer passes the filters is deselected rather than left
        // pointing at a hidden row.
        if (SelectedTrade is not null && !FilteredTrades.Contains(SelectedTrade))
        {
            SelectedTrade = null;
        }

        // The journal list is refreshed after FilteredTrades has been rebuilt.
        RefreshJournalTrades();
    }

    /// <summary>
    /// Filters _allSymbols by SymbolLabFilter, sorts by the chosen option (by default trade count
    /// descending, then symbol), rebuilds SymbolSummaries and keeps the selection where it can.
    /// </summary>
    private void ApplySymbolSort()
    {
        // The symbol is captured before the list is cleared so the same row can be reselected
        // afterwards.
        var previouslySelectedSymbol = SelectedSymbolSummary?.Symbol;
        IEnumerable<SymbolSummary> filtered = _allSymbols;
        if (!string.IsNullOrWhiteSpace(SymbolLabFilter))
        {
            filtered = filtered.Where(x => x.Symbol.Contains(SymbolLabFilter.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        IOrderedEnumerable<SymbolSummary> sorted = SelectedSymbolSort switch
        {
            "Trade Count (Asc)" => filtered.OrderBy(x => x.TradeCount).ThenBy(x => x.Symbol),
            "Net P&L (Highest)" => filtered.OrderByDescending(x => x.NetPnl).ThenBy(x => x.Symbol),
            "Net P&L (Lowest)" => filtered.OrderBy(x => x.NetPnl).ThenBy(x => x.Symbol),
            "Symbol (A-Z)" => filtered.OrderBy(x => x.Symbol),
            _ => filtered.OrderByDescending(x => x.TradeCount).ThenBy(x => x.Symbol)
        };

        SymbolSummaries.Clear();
        foreach (var item in sorted)
        {
            SymbolSummaries.Add(item);
        }

        // An empty result clears the selection.
        if (SymbolSummaries.Count == 0)
        {
            SelectedSymbolSummary = null;
            return;
        }

        // A previously selected symbol is reselected by case-insensitive name; if it was filtered
        // out, the first row is selected instead.
        if (!string.IsNullOrWhiteSpace(previouslySelectedSymbol))
        {
            var matching = SymbolSummaries.FirstOrDefault(x =>
                string.Equals(x.Symbol, previouslySelectedSymbol, StringComparison.OrdinalIgnoreCase));
            SelectedSymbolSummary = matching ?? SymbolSummaries[0];
            return;
        }

        // With no earlier selection, the first row becomes selected.
        SelectedSymbolSummary ??= SymbolSummaries[0];
    }
}
