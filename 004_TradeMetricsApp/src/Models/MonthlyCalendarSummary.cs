namespace TradeMetricsApp.Models;

/// <summary>One month of the dashboard calendar: Monday–Friday week rows of day cells.</summary>
public sealed class MonthlyCalendarSummary
{
    public DateOnly MonthStart { get; init; }
    public DateOnly MonthEnd { get; init; }
    public string MonthTitle { get; init; } = string.Empty;
    public decimal MonthNet { get; init; }
    public IReadOnlyList<WeeklyCalendarRow> Weeks { get; init; } = Array.Empty<WeeklyCalendarRow>();

    /// <summary>"yyyy-MM"; unique per month.</summary>
    public string MonthKey => MonthStart.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    public bool IsDashboardSelected { get; set; }
}

public sealed class WeeklyCalendarRow
{
    public IReadOnlyList<CalendarDayCell> Days { get; init; } = Array.Empty<CalendarDayCell>();
    public decimal WeekNet { get; init; }
    public int WeekTradeCount { get; init; }
    public string WeekLabel { get; init; } = string.Empty;
    public DateOnly WeekStartDate { get; init; }
    public DateOnly WeekEndDate { get; init; }

    /// <summary>The week's Monday as "yyyy-MM-dd".</summary>
    public string WeekKey => WeekStartDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public bool IsDashboardSelected { get; set; }
}

public sealed class CalendarDayCell
{
    public DateOnly Date { get; init; }
    public bool IsInCurrentMonth { get; init; }
    public decimal NetPnl { get; init; }
    public int TradeCount { get; init; }

    /// <summary>The workbooks the day's trades came from.</summary>
    public IReadOnlyList<string> SourceWorkbookPaths { get; init; } = Array.Empty<string>();

    /// <summary>"yyyy-MM-dd".</summary>
    public string DayKey => Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public bool IsDashboardSelected { get; set; }
}
