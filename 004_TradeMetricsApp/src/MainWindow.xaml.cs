/*
 * Holds the main window's state and the properties its bindings read. Constants fix the layout of
 * the analytics bars, the daily equity chart and its date labels. Private fields keep boolean
 * flags, date filter bounds, current selections and summary trade figures. The public properties
 * store their values through SetField. Each sort property and the ticker filter set up the
 * advanced analytics to be recomputed, but only when SetField reports that the value changed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TradeMetricsApp.Controls;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;

namespace TradeMetricsApp;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// AnalyticsBarHalfWidth is exactly half of the 320-wide canvas. AnalyticsBarMaxHalfWidth of
    /// 152 leaves 8 units of each half unused, so a full-length bar stops short of the canvas edge.
    /// </summary>
    private const double AnalyticsBarCanvasWidth = 320;
    private const double AnalyticsBarHalfWidth = 160;
    private const double AnalyticsBarMaxHalfWidth = 152;

    /// <summary>
    /// The daily equity chart is 360 high with its zero line at 228 and bars up to 198 tall, so
    /// the flow line uses the band from the bars' top (30) to as far below the zero line (327).
    /// </summary>
    private const double FlowLineViewportTopY = 30;
    /// <summary>
    /// The band runs from 30 down to 327, which makes it 297 units tall inside the 360-high chart.
    /// </summary>
    private const double FlowLineViewportBottomY = 327;
    /// <summary>
    /// Date labels under the zero line: their font size, their gap below it, and at most this many
    /// labels across the chart.
    /// </summary>
    private const double ChartLabelTextFontSize = 11;
    private const double ChartLabelPadding = 4;
    private const int MaxChartDateLabelsThirdLevel = 36;

    /// <summary>
    /// Seven headings, each ending in a colon and separated by CRLF breaks. The last heading, "Next
    /// time:", has no trailing line break.
    /// </summary>
    private const string DefaultJournalTemplate =
        "Setup:\r\n" +
        "Catalyst:\r\n" +
        "Entry trigger:\r\n" +
        "Risk plan:\r\n" +
        "What went well:\r\n" +
        "What to improve:\r\n" +
        "Next time:";

    private bool _isLoading;
    private bool _suppressJournalEditorEvents;
    private bool _persistingJournalSelection;
    private bool _journalEditorDirty;
    private bool _suppressMainTabSelectionHandling;
    private bool _isApplyingClearDateFilterStep;
    private bool _suppressCustomThemePrompt;
    private bool _journalOnlyTagged;
    /// <summary>
    /// These are nullable, so either bound of the date filter can be left without a value.
    /// </summary>
    private DateTime? _startDateFilter;
    private DateTime? _endDateFilter;
    private SymbolSummary? _selectedSymbolSummary;
    private TradeRecord? _selectedTrade;
    private TradeRecord? _selectedJournalTrade;
    private VideoMatch? _selectedVideoMatch;

    /// <summary>
    /// The figures that can legitimately be absent are nullable: percentages and hold times. The
    /// plain decimal totals and ratios start at zero instead.
    /// </summary>
    private decimal _grossPnl;
    private decimal _netPnl;
    private decimal _commissions;
    private decimal _averageDaily;
    private decimal? _averagePnlPercent;
    private decimal _successRate;
    private decimal _pnlRatio;
    private decimal _avgWinningTrade;
    private decimal? _avgWinningPnlPercent;
    private TimeSpan? _averageWinningHoldTime;
    private decimal _largestGain;
    private decimal _avgLosingTrade;
    private decimal? _avgLosingPnlPercent;
    private TimeSpan? _averageLosingHoldTime;
    private decimal _largestLoss;
    /// <summary>
    /// Null until the first main tab is recorded.
    /// </summary>
    private TabItem? _lastMainTab;
    /// <summary>
    /// A DispatcherTimer raises its ticks on the UI thread's dispatcher, so a tick handler can
    /// touch window state directly. The field stays null until a timer is assigned.
    /// </summary>
    private DispatcherTimer? _columnWidthSaveTimer;
    private bool _suppressColumnWidthEvents;
    private bool _persistedGridLayoutsReady;
    private string? _fullscreenDrawingSnapshotVideoPath;
    /// <summary>
    /// Kept together with _fullscreenDrawingSnapshotVideoPath, so a snapshot can be tied to the
    /// video path it was taken for.
    /// </summary>
    private FullscreenDrawingSessionSnapshot? _fullscreenDrawingSnapshot;

    /// <summary>
    /// Assigning a different status string through SetField is what lets a bound label pick up the
    /// new text.
    /// </summary>
    public string PriceAnalyticsStatus
    {
        get => _priceAnalyticsStatus;
        set => SetField(ref _priceAnalyticsStatus, value);
    }

    public string ReasonAnalyticsStatus
    {
        get => _reasonAnalyticsStatus;
        set => SetField(ref _reasonAnalyticsStatus, value);
    }

    public string HoldTimeAnalyticsStatus
    {
        get => _holdTimeAnalyticsStatus;
        set => SetField(ref _holdTimeAnalyticsStatus, value);
    }

    public string SizeAnalyticsStatus
    {
        get => _sizeAnalyticsStatus;
        set => SetField(ref _sizeAnalyticsStatus, value);
    }

    /// <summary>
    /// A binding reads this value, so changing it takes effect only through the setter.
    /// </summary>
    public double DailyEquityChartWidth
    {
        get => _dailyEquityChartWidth;
        set => SetField(ref _dailyEquityChartWidth, value);
    }

    /// <summary>
    /// Change notification comes from replacing the whole PointCollection through this setter.
    /// Editing the points of the collection already stored does not pass through SetField.
    /// </summary>
    public PointCollection DailyEquityEmaLinePoints
    {
        get => _dailyEquityEmaLinePoints;
        set => SetField(ref _dailyEquityEmaLinePoints, value);
    }

    /// <summary>
    /// The refresh runs only when SetField returns true. Assigning the sort key it already holds
    /// therefore leaves the analytics as they are. The sort properties below use the same guarded
    /// pattern.
    /// </summary>
    public string TopTickerBarSort
    {
        get => _topTickerBarSort;
        set
        {
            if (SetField(ref _topTickerBarSort, value))
            {
                RefreshAdvancedAnalyticsForSortChange();
            }
        }
    }

    public string TimeOfDayBarSort
    {
        get => _timeOfDayBarSort;
        set
        {
            if (SetField(ref _timeOfDayBarSort, value))
            {
                RefreshAdvancedAnalyticsForSortChange();
            }
        }
    }

    public string WeekdayBarSort
    {
        get => _weekdayBarSort;
        set
        {
            if (SetField(ref _weekdayBarSort, value))
            {
                RefreshAdvancedAnalyticsForSortChange();
            }
        }
    }

    public string PriceBucketBarSort
    {
        get => _priceBucketBarSort;
        set
        {
            if (SetField(ref _priceBucketBarSort, value))
            {
                RefreshAdvancedAnalyticsForSortChange();
            }
        }
    }

    public string ReasonBarSort
    {
        get => _reasonBarSort;
        set
        {
            if (SetField(ref _reasonBarSort, value))
            {
                RefreshAdvancedAnalyticsForSortChange();
            }
        }
    }

    public string SideBarSort
    {
        get => _sideBarSort;
        set
        {
            if (SetField(ref _sideBarSort, value))
            {
                RefreshAdvancedAnalyticsForSortChange();
            }
        }
    }

    public string SessionBarSort
    {
        get => _sessionBarSort;
        set
        {
            if (SetField(ref _sessionBarSort, value))
            {
                RefreshAdvancedAnalyticsForSortChange();
            }
        }
    }

    public string HoldTimeBarSort
    {
        get => _holdTimeBarSort;
        set
        {
            if (SetField(ref _holdTimeBarSort, value))
            {
                RefreshAdvancedAnalyticsForSortChange();
            }
        }
    }

    public string SizeBucketBarSort
    {
        get => _sizeBucketBarSort;
        set
        {
            if (SetField(ref _sizeBucketBarSort, value))
            {
                RefreshAdvancedAnalyticsForSortChange();
            }
        }
    }

    public string PnlBucketBarSort
    {
        get => _pnlBucketBarSort;
        set
        {
            if (SetField(ref _pnlBucketBarSort, value))
            {
                RefreshAdvancedAnalyticsForSortChange();
            }
        }
    }

    /// <summary>
    /// The ticker performance filter goes through the same refresh as the sort keys, so changing it
    /// recomputes the advanced analytics the same way.
    /// </summary>
    public string TickerPerformanceFilter
    {
        get => _tickerPerformanceFilter;
        set
        {
            if (SetField(ref _tickerPerformanceFilter, value))
            {
                RefreshAdvancedAnalyticsForSortChange();
            }
        }
    }
}
