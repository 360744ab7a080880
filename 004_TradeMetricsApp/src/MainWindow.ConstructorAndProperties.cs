/*
 * Sets up the main window's starting state and exposes the properties its XAML binds to. The
 * constructor builds the visual tree and picks a starting tab. It then seeds the date range and
 * option lists and sets DataContext to the window itself. After that it applies the theme and
 * wires up window and player-host events. Many setters store through SetField and refresh only
 * when it reports a change: trade filters re-run ApplyTradeFilters, journal filters
 * RefreshJournalTrades, and symbol filters ApplySymbolSort. The private fields at the end hold the
 * services, the loaded-data caches and the defaults the UI starts from.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TradeMetricsApp.Controls;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using Forms = System.Windows.Forms;

namespace TradeMetricsApp;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    public MainWindow()
    {
        InitializeComponent();

        // If the XAML left no tab selected but tabs exist, the first one is selected, so that
        // _lastMainTab starts from a real tab.
        if (MainTabControl.SelectedIndex < 0 && MainTabControl.Items.Count > 0)
        {
            MainTabControl.SelectedIndex = 0;
        }

        // Falls back to DashboardTab when the selected item is not a TabItem, for example when
        // there are no tabs at all.
        _lastMainTab = MainTabControl.SelectedItem as TabItem ?? DashboardTab;

        // The snapshot is built from an empty trade list and today's date, so ProfitTrifecta is
        // non-null for bindings before any trades are loaded.
        ProfitTrifecta = _profitTrifectaService.Build(Array.Empty<TradeRecord>(), DateOnly.FromDateTime(DateTime.Today));

        // This assigns through the property rather than the field, so if the value changes, the
        // setter runs its clear-cycle sync, ApplyGlobalDateFilter and ApplyTradeFilters against
        // the still-empty trade lists.
        StartDateFilter = GetCurrentYearStartDate();
        // A null end date leaves the range open at the end.
        EndDateFilter = null;

        // "All" is also the default of _selectedOutcomeFilter, so the starting selection is one of
        // these entries.
        OutcomeFilters = new ObservableCollection<string>(new[] { "All", "Winners", "Losers", "Breakeven" });
        // "Date (Newest)" matches the default of _selectedTradeSort, so the sort box opens on a
        // listed entry.
        TradeSortOptions = new ObservableCollection<string>(new[]
        {
            "Date (Newest)",
            "Date (Oldest)",
            "P&L (Highest)",
            "P&L (Lowest)",
            "Symbol (A-Z)",
            "Reason (A-Z)"
        });
        // "Trade Count (Desc)" matches the default of _selectedSymbolSort.
        SymbolSortOptions = new ObservableCollection<string>(new[]
        {
            "Trade Count (Desc)",
            "Trade Count (Asc)",
            "Net P&L (Highest)",
            "Net P&L (Lowest)",
            "Symbol (A-Z)"
        });
        // "Retro Green" is the default of _selectedTheme. Choosing "Custom" sends the
        // SelectedTheme setter down its editor-dialog path.
        ThemeOptions = new ObservableCollection<string>(new[]
        {
            "AMOLED Black",
            "Dark",
            "Light",
            "Retro Green",
            "Cotton Candy",
            "Rosy Dawn",
            "Velvet Petal",
            "Bubblegum Pop",
            "Luxe Blush",
            "Moonlit Magnolia",
            "Custom"
        });
        // Starts with only "All", which matches the default of _selectedReasonFilter.
        ReasonFilterOptions = new ObservableCollection<string>(new[] { "All" });
        TradeReasonOptions = new ObservableCollection<string>();

        // The option lists raise no change notice, so the bindings are resolved only once they
        // exist.
        DataContext = this;

        // Uses the field directly instead of the SelectedTheme setter, so no change test or
        // custom-theme dialog runs at startup.
        ApplyTheme(_selectedTheme);
        UpdateMainTabHeaderButtons();

        // Index 1 selects the second journal font size entry. The null check skips this step when
        // that element is absent.
        if (JournalFontSizeComboBox is not null)
        {
            JournalFontSizeComboBox.SelectedIndex = 1;
        }

        // Double-click and right-click on the embedded player host are routed to the window's own
        // handlers.
        MainMpvHost.HostDoubleClick += MainMpvHost_HostDoubleClick;
        MainMpvHost.HostRightClick += MainMpvHost_HostRightClick;
        // The size, location, state and activation events are all hooked here, after
        // InitializeComponent, once the window exists.
        SizeChanged += MainWindow_SizeChanged;
        LocationChanged += MainWindow_LocationChanged;
        StateChanged += MainWindow_StateChanged;
        Activated += MainWindow_Activated;
        Deactivated += MainWindow_Deactivated;
        // Grids are registered for column-width persistence first, and only then are the
        // width-change handlers attached.
        RegisterPersistedGridColumnTargets();
        AttachPersistedGridColumnWidthHandlers();
    }

    /// <summary>
    /// Raised through SetField and OnPropertyChanged so that the XAML bindings pick up new values.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<string> OutcomeFilters { get; }
    public ObservableCollection<string> TradeSortOptions { get; }
    public ObservableCollection<string> SymbolSortOptions { get; }
    public ObservableCollection<string> ThemeOptions { get; }
    public ObservableCollection<string> ReasonFilterOptions { get; }
    public ObservableCollection<string> TradeReasonOptions { get; }
    /// <summary>
    /// The private setter means only this class replaces the snapshot; the constructor gives it an
    /// empty-data value first.
    /// </summary>
    public ProfitTrifectaSnapshot ProfitTrifecta { get; private set; }

    public string BaseFolder
    {
        get => _baseFolder;
        set => SetField(ref _baseFolder, value);
    }

    public string ExcludedFoldersText
    {
        get => _excludedFoldersText;
        set => SetField(ref _excludedFoldersText, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    public string UiFontFamily
    {
        get => _uiFontFamily;
        set => SetField(ref _uiFontFamily, value);
    }

    public double UiFontSize
    {
        get => _uiFontSize;
        set => SetField(ref _uiFontSize, value);
    }

    public FontWeight UiFontWeight
    {
        get => _uiFontWeight;
        set => SetField(ref _uiFontWeight, value);
    }

    public string SelectedTheme
    {
        get => _selectedTheme;
        set
        {
            // A null or blank theme name is stored as "Dark". For example, setting "" ends with
            // _selectedTheme == "Dark".
            var normalized = string.IsNullOrWhiteSpace(value) ? "Dark" : value;
            var previous = _selectedTheme;
            // When SetField reports no change, none of the theme work below runs, so reselecting
            // the current theme costs nothing.
            if (!SetField(ref _selectedTheme, normalized))
            {
                return;
            }

            // The match ignores case, so "custom" and "CUSTOM" both take the editor path.
            if (string.Equals(normalized, "Custom", StringComparison.OrdinalIgnoreCase))
            {
                // The dialog opens only once the window is loaded and prompting is not suppressed.
                // Otherwise execution falls through to apply "Custom" with the stored settings.
                if (IsLoaded && !_suppressCustomThemePrompt)
                {
                    // A private copy is kept so that cancelling can restore the settings exactly
                    // as they were before any preview.
                    var customThemeBackup = CloneCustomThemeSettings(_customThemeSettings);
                    ApplyTheme("Custom");

                    // The dialog gets its own clone, so its edits reach _customThemeSettings only
                    // through PreviewChanged or on acceptance.
                    var customWindow = new CustomThemeWindow(CloneCustomThemeSettings(_customThemeSettings))
                    {
                        Owner = this
                    };
                    // Each preview replaces the stored settings with a clone and re-applies the
                    // theme live while the dialog is open.
                    customWindow.PreviewChanged += settings =>
                    {
                        _customThemeSettings = CloneCustomThemeSettings(settings);
                        ApplyTheme("Custom");
                    };

                    // ShowDialog returns a nullable bool, so both false and null count as a
                    // cancel.
                    var accepted = customWindow.ShowDialog();
                    if (accepted != true)
                    {
                        // The field is restored directly, which avoids re-entering this setter.
                        // PropertyChanged is then raised by hand so the bound theme selector
                        // reverts to the previous name.
                        _customThemeSettings = customThemeBackup;
                        _selectedTheme = previous;
                        OnPropertyChanged(nameof(SelectedTheme));
                        ApplyTheme(previous);
                        return;
                    }

                    // The accepted settings are cloned from the dialog and saved before the final
                    // apply below.
                    _customThemeSettings = CloneCustomThemeSettings(customWindow.SelectedSettings);
                    SaveSettings();
                }

                // This runs both after an accepted dialog and when no dialog was shown.
                ApplyTheme("Custom");
                return;
            }

            ApplyTheme(normalized);
        }
    }

    public string SymbolFilter
    {
        get => _symbolFilter;
        set
        {
            if (SetField(ref _symbolFilter, value))
            {
                // Each trade-list filter setter re-filters only when its own value actually
                // changed.
                ApplyTradeFilters();
            }
        }
    }

    public string SelectedOutcomeFilter
    {
        get => _selectedOutcomeFilter;
        set
        {
            if (SetField(ref _selectedOutcomeFilter, value))
            {
                ApplyTradeFilters();
            }
        }
    }

    public string SelectedTradeSort
    {
        get => _selectedTradeSort;
        set
        {
            if (SetField(ref _selectedTradeSort, value))
            {
                ApplyTradeFilters();
            }
        }
    }

    public string SelectedReasonFilter
    {
        get => _selectedReasonFilter;
        set
        {
            // A null or blank reason filter becomes "All", which keeps the selection matched to
            // the first entry of ReasonFilterOptions.
            var normalized = string.IsNullOrWhiteSpace(value) ? "All" : value;
            if (SetField(ref _selectedReasonFilter, normalized))
            {
                ApplyTradeFilters();
            }
        }
    }

    public string SelectedTradeReason
    {
        get => _selectedTradeReason;
        set => SetField(ref _selectedTradeReason, value);
    }

    public string JournalTemplate
    {
        get => _journalTemplate;
        set => SetField(ref _journalTemplate, value);
    }

    public string JournalFilterText
    {
        get => _journalFilterText;
        set
        {
            if (SetField(ref _journalFilterText, value))
            {
                // Changing the journal text filter re-runs RefreshJournalTrades; JournalOnlyTagged
                // below does the same.
                RefreshJournalTrades();
            }
        }
    }


    public bool JournalOnlyTagged
    {
        get => _journalOnlyTagged;
        set
        {
            if (SetField(ref _journalOnlyTagged, value))
            {
                RefreshJournalTrades();
            }
        }
    }

    public string SelectedSymbolSort
    {
        get => _selectedSymbolSort;
        set
        {
            if (SetField(ref _selectedSymbolSort, value))
            {
                // Both the symbol sort and the Symbol Lab text filter re-run ApplySymbolSort.
                ApplySymbolSort();
            }
        }
    }

    public string SymbolLabFilter
    {
        get => _symbolLabFilter;
        set
        {
            if (SetField(ref _symbolLabFilter, value))
            {
                ApplySymbolSort();
            }
        }
    }

    public SymbolSummary SelectedSymbolSummary
    {
        get => _selectedSymbolSummary;
        set
        {
            if (SetField(ref _selectedSymbolSummary, value))
            {
                // Choosing a different symbol summary rebuilds the Symbol Lab through
                // RefreshSymbolLab.
                RefreshSymbolLab();
            }
        }
    }

    public string SymbolLabTimeStatus
    {
        get => _symbolLabTimeStatus;
        set => SetField(ref _symbolLabTimeStatus, value);
    }

    public string SymbolLabSessionStatus
    {
        get => _symbolLabSessionStatus;
        set => SetField(ref _symbolLabSessionStatus, value);
    }

    public string SymbolLabReasonStatus
    {
        get => _symbolLabReasonStatus;
        set => SetField(ref _symbolLabReasonStatus, value);
    }

    public string SymbolLabSetupStatus
    {
        get => _symbolLabSetupStatus;
        set => SetField(ref _symbolLabSetupStatus, value);
    }

    public DateTime? StartDateFilter
    {
        get => _startDateFilter;
        set
        {
            if (SetField(ref _startDateFilter, value))
            {
                // While a clear-date step is being applied, the clear cycle is not recomputed, so
                // the step in progress keeps its place in the cycle.
                if (!_isApplyingClearDateFilterStep)
                {
                    UpdateClearDateFilterCycleFromCurrentState();
                }

                // The global date filter runs before the trade filters; EndDateFilter below uses
                // the same order.
                ApplyGlobalDateFilter();
                ApplyTradeFilters();
            }
        }
    }

    public DateTime? EndDateFilter
    {
        get => _endDateFilter;
        set
        {
            if (SetField(ref _endDateFilter, value))
            {
                if (!_isApplyingClearDateFilterStep)
                {
                    UpdateClearDateFilterCycleFromCurrentState();
                }

                ApplyGlobalDateFilter();
                ApplyTradeFilters();
            }
        }
    }

    public TradeRecord? SelectedTrade
    {
        get => _selectedTrade;
        set
        {
            if (SetField(ref _selectedTrade, value))
            {
                // The reason goes through its property so bound editors update. A null trade
                // clears it to an empty string. Video matches are then refreshed for the new
                // trade.
                SelectedTradeReason = value?.EntryReason ?? string.Empty;
                RefreshVideoMatches();
            }
        }
    }

    public VideoMatch? SelectedVideoMatch
    {
        get => _selectedVideoMatch;
        set => SetField(ref _selectedVideoMatch, value);
    }

    public TradeRecord? SelectedJournalTrade
    {
        get => _selectedJournalTrade;
        set
        {
            // Reference equality is used, so only the very same instance counts as no change; an
            // equal but distinct trade goes on.
            if (ReferenceEquals(_selectedJournalTrade, value))
            {
                return;
            }

            // Leaving a trade whose journal has unsaved edits asks ResolvePendingJournalChanges
            // first. A false result cancels the switch, unless a re-selection is already in
            // progress.
            if (!_persistingJournalSelection
                && _selectedJournalTrade is not null
                && _journalEditorDirty
                && !ResolvePendingJournalChanges(_selectedJournalTrade, "switching journal trades", false))
            {
                // The flag makes the posted re-selection pass straight through this setter without
                // prompting again. At Background priority, the grid is put back on the old trade
                // after the current selection change finishes, and the field itself is left
                // unchanged.
                _persistingJournalSelection = true;
                Dispatcher.BeginInvoke(() =>
                {
                    JournalTradesGrid.SelectedItem = _selectedJournalTrade;
                    _persistingJournalSelection = false;
                }, DispatcherPriority.Background);
                return;
            }

            if (SetField(ref _selectedJournalTrade, value))
            {
                // The summary joins date and 12-hour time, symbol, net P&L with two decimals, P&L
                // percent and entry reason, separated by pipes. A null trade shows the placeholder
                // text instead.
                SelectedJournalTradeSummary = value is null
                    ? "No trade selected for journal review."
                    : $"{value.TradeDate:yyyy-MM-dd h:mm:ss tt}  |  {value.Symbol}  |  {CurrencyDisplay.Format(value.NetPnl, 2)}  |  {value.PnlPercentDisplay}  |  {value.EntryReason}";
                UpdateJournalPreview();
            }
        }
    }

    /// <summary>
    /// The analytics collections have no setters, so bindings see the same instances for the whole
    /// life of the window.
    /// </summary>
    public ObservableCollection<AnalyticsMetricCard> AnalyticsMetricCards { get; } = [];
    public ObservableCollection<AnalyticsPieSlice> OutcomeCountPieSlices { get; } = [];
    public ObservableCollection<AnalyticsPieLegendItem> OutcomeCountPieLegend { get; } = [];
    public ObservableCollection<AnalyticsPieSlice> OutcomePnlPieSlices { get; } = [];
    public ObservableCollection<AnalyticsPieLegendItem> OutcomePnlPieLegend { get; } = [];
    public ObservableCollection<AnalyticsBarItem> TopTickerBarItems { get; } = [];
    public ObservableCollection<AnalyticsBarItem> TimeOfDayBarItems { get; } = [];
    public ObservableCollection<AnalyticsBarItem> PriceBucketBarItems { get; } = [];
    public ObservableCollection<AnalyticsBarItem> ReasonBarItems { get; } = [];
    public ObservableCollection<AnalyticsBarItem> WeekdayBarItems { get; } = [];
    public ObservableCollection<AnalyticsBarItem> SideBarItems { get; } = [];
    public ObservableCollection<AnalyticsBarItem> SessionBarItems { get; } = [];
    public ObservableCollection<AnalyticsBarItem> HoldTimeBarItems { get; } = [];
    public ObservableCollection<AnalyticsBarItem> SizeBucketBarItems { get; } = [];
    public ObservableCollection<AnalyticsBarItem> PnlBucketBarItems { get; } = [];
    public ObservableCollection<TickerPerformanceRow> TickerPerformanceRows { get; } = [];
    public ObservableCollection<BucketPerformanceRow> TimeOfDayRows { get; } = [];
    public ObservableCollection<BucketPerformanceRow> PriceBucketRows { get; } = [];
    public ObservableCollection<BucketPerformanceRow> ReasonPerformanceRows { get; } = [];
    public ObservableCollection<BucketPerformanceRow> SidePerformanceRows { get; } = [];
    public ObservableCollection<BucketPerformanceRow> SessionPerformanceRows { get; } = [];
    public ObservableCollection<BucketPerformanceRow> HoldTimeRows { get; } = [];
    public ObservableCollection<BucketPerformanceRow> SizeBucketRows { get; } = [];
    public ObservableCollection<BucketPerformanceRow> PnlBucketRows { get; } = [];
    public ObservableCollection<MonthPerformanceRow> MonthPerformanceRows { get; } = [];
    public ObservableCollection<DailyEquityRow> DailyEquityRows { get; } = [];
    public ObservableCollection<DailyEquityChartBar> DailyEquityChartBars { get; } = [];
    public ObservableCollection<TradeRecord> TopWinningTrades { get; } = [];
    public ObservableCollection<TradeRecord> TopLosingTrades { get; } = [];
    public ObservableCollection<DayVolumeRow> DayVolumeRows { get; } = [];
    public ObservableCollection<DailyActivityBarItem> DaysBySharesBarItems { get; } = [];
    public ObservableCollection<DailyActivityBarItem> DaysByTradeCountBarItems { get; } = [];
    /// <summary>
    /// These texts are the values the _...BarSort fields below start with.
    /// </summary>
    public ObservableCollection<string> AnalyticsBarSortOptions { get; } = new(new[]
    {
        "Default",
        "Net P&L (Highest)",
        "Biggest Win/Loss",
        "Most Trades"
    });

    /// <summary>
    /// FilteredTrades, like the other collections here, is get-only and starts empty.
    /// </summary>
    public ObservableCollection<TradeRecord> FilteredTrades { get; } = [];
    public ObservableCollection<MonthlyCalendarSummary> MonthlyCalendars { get; } = [];
    public ObservableCollection<SymbolSummary> SymbolSummaries { get; } = [];
    public ObservableCollection<SymbolLabMetricCard> SymbolLabMetricCards { get; } = [];
    public ObservableCollection<SymbolLabMetricCard> SymbolLabDirectionCards { get; } = [];
    public ObservableCollection<AnalyticsBarItem> SymbolLabTimeBarItems { get; } = [];
    public ObservableCollection<AnalyticsBarItem> SymbolLabReasonBarItems { get; } = [];
    public ObservableCollection<BucketPerformanceRow> SymbolLabSessionRows { get; } = [];
    public ObservableCollection<SymbolLabSetupLeaderboardRow> SymbolLabSetupLeaderboardRows { get; } = [];
    public ObservableCollection<DailyEquityRow> SymbolLabDailyRows { get; } = [];
    public ObservableCollection<TradeRecord> SymbolLabRecentTrades { get; } = [];
    public ObservableCollection<VideoMatch> VideoMatches { get; } = [];
    public ObservableCollection<TradeRecord> JournalTrades { get; } = [];

    /// <summary>
    /// Each window creates its own service instances, including the mpv process wrapper kept in
    /// _player.
    /// </summary>
    private readonly SettingsService _settingsService = new();
    private readonly FileDiscoveryService _discoveryService = new();
    private readonly ExcelTradeParser _excelParser = new();
    private readonly TradeAggregationService _aggregationService = new();
    private readonly ProfitTrifectaService _profitTrifectaService = new();
    private readonly VideoMatchingService _videoMatcher = new();
    private readonly TradeReasonService _reasonService = new();
    private readonly MpvProcessService _player = new();
    /// <summary>
    /// _allTrades and _dateFilteredTrades are separate lists, so the date-filtered set can be
    /// rebuilt without losing the full set.
    /// </summary>
    private readonly List<TradeRecord> _allTrades = [];
    private readonly List<TradeRecord> _dateFilteredTrades = [];
    private readonly List<SymbolSummary> _allSymbols = [];
    private readonly List<string> _allVideos = [];
    /// <summary>
    /// Reason names compare case-insensitively, so "Breakout" and "breakout" are stored once.
    /// </summary>
    private readonly HashSet<string> _reasonCatalog = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Grid keys ignore case in all three grid dictionaries. _columnToGridWidthKey maps in the
    /// reverse direction, from a column to its grid key.
    /// </summary>
    private readonly Dictionary<string, List<double>> _gridColumnWidths = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, int>> _gridColumnDisplayOrder = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DataGrid> _persistedGridWidthTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<DataGridColumn, string> _columnToGridWidthKey = [];
    /// <summary>
    /// Each of these three maps pairs a control of its kind with a string; they are keyed by
    /// control instance.
    /// </summary>
    private readonly Dictionary<TextBlock, string> _allCapsTextBlockOriginal = [];
    private readonly Dictionary<ContentControl, string> _allCapsContentOriginal = [];
    private readonly Dictionary<HeaderedContentControl, string> _allCapsHeaderOriginal = [];

    private string _baseFolder = string.Empty;
    private string _excludedFoldersText = string.Empty;
    private string _statusText = "Choose a base folder and click Scan + Refresh.";
    /// <summary>
    /// This default is applied by the constructor's direct ApplyTheme call, not through the setter.
    /// </summary>
    private string _selectedTheme = "Retro Green";
    private CustomThemeSettings _customThemeSettings = new();
    private UiFontSettings _uiFontSettings = new();
    private string _uiFontFamily = "Segoe UI";
    private double _uiFontSize = 12;
    private FontWeight _uiFontWeight = FontWeights.Normal;
    private string _symbolFilter = string.Empty;
    private string _selectedOutcomeFilter = "All";
    private string _selectedTradeSort = "Date (Newest)";
    private string _selectedSymbolSort = "Trade Count (Desc)";
    private string _symbolLabFilter = string.Empty;
    private string _selectedReasonFilter = "All";
    private string _selectedTradeReason = string.Empty;
    /// <summary>
    /// The template uses \r\n line breaks, giving seven prompt lines.
    /// </summary>
    private string _journalTemplate = "Setup:\r\nCatalyst:\r\nEntry trigger:\r\nRisk plan:\r\nWhat went well:\r\nWhat to improve:\r\nNext time:";
    private string _journalFilterText = string.Empty;
    private string _selectedTradeSummary = "No trade selected.";
    private string _videoMatchSummary = "No matched videos.";
    private string _selectedJournalTradeSummary = "No trade selected for journal review.";
    private string _symbolLabTimeStatus = "Select a symbol to view time-of-day edge.";
    private string _symbolLabSessionStatus = "Select a symbol to view session segmentation.";
    private string _symbolLabReasonStatus = "Select a symbol to view setup-reason edge.";
    private string _symbolLabSetupStatus = "Select a symbol to view setup leaderboard.";
    private string _drilldownTimeBucketFilter = string.Empty;
    private string _drilldownPriceBucketFilter = string.Empty;
    private string _drilldownWeekdayFilter = string.Empty;
    private string _drilldownSideFilter = string.Empty;
    private string _drilldownSessionFilter = string.Empty;
    private string _drilldownHoldBucketFilter = string.Empty;
    private string _drilldownSizeBucketFilter = string.Empty;
    private string _drilldownPnlBucketFilter = string.Empty;
    /// <summary>
    /// Each bar-sort default is one of the entries in AnalyticsBarSortOptions.
    /// </summary>
    private string _topTickerBarSort = "Net P&L (Highest)";
    private string _timeOfDayBarSort = "Default";
    private string _weekdayBarSort = "Default";
    private string _priceBucketBarSort = "Net P&L (Highest)";
    private string _reasonBarSort = "Net P&L (Highest)";
    private string _sideBarSort = "Net P&L (Highest)";
    private string _sessionBarSort = "Net P&L (Highest)";
    private string _holdTimeBarSort = "Net P&L (Highest)";
    private string _sizeBucketBarSort = "Net P&L (Highest)";
    private string _pnlBucketBarSort = "Net P&L (Highest)";
    private string _tickerPerformanceFilter = string.Empty;
    /// <summary>
    /// Expanded ticker symbols are tracked case-insensitively.
    /// </summary>
    private readonly HashSet<string> _expandedTickerSymbols = new(StringComparer.OrdinalIgnoreCase);
    private string _selectedDailyEquityChartDateKey = string.Empty;
    private string _pendingDashboardCalendarFilterToken = string.Empty;
    private string _pendingBreakdownDrilldownToken = string.Empty;
    /// <summary>
    /// The clear-date cycle starts at FullyClear.
    /// </summary>
    private MainWindow.ClearDateFilterStep _nextClearDateFilterStep = MainWindow.ClearDateFilterStep.FullyClear;
    /// <summary>
    /// DateTime.MinValue and long.MinValue are the starting values of the gesture timing fields.
    /// </summary>
    private DateTime _lastFullscreenGestureUtc = DateTime.MinValue;
    private long _lastEmbeddedGestureLeftTick = long.MinValue;
    private DateTime _suppressFullscreenGesturesUntilUtc = DateTime.MinValue;
    private string _priceAnalyticsStatus = "Entry price analytics require entry price columns in source files.";
    private string _reasonAnalyticsStatus = "No entry setup reasons tagged yet.";
    private string _holdTimeAnalyticsStatus = "No hold-time data loaded yet.";
    private string _sizeAnalyticsStatus = "No size data loaded yet.";
    /// <summary>
    /// The daily equity chart starts at a width of 860, and its EMA line starts with no points.
    /// </summary>
    private double _dailyEquityChartWidth = 860;
    private PointCollection _dailyEquityEmaLinePoints = [];
}
