namespace TradeMetricsApp.Models;

/// <summary>Everything the dashboard shows for a set of trades; empty input gives empty parts, never null.</summary>
public sealed class AggregationResult
{
    /// <summary>Newest first.</summary>
    public IReadOnlyList<TradeRecord> Trades { get; init; } = Array.Empty<TradeRecord>();

    /// <summary>Oldest first.</summary>
    public IReadOnlyList<DailyTradeSummary> Daily { get; init; } = Array.Empty<DailyTradeSummary>();

    public IReadOnlyList<MonthlyCalendarSummary> MonthlyCalendars { get; init; } = Array.Empty<MonthlyCalendarSummary>();

    public IReadOnlyList<SymbolSummary> Symbols { get; init; } = Array.Empty<SymbolSummary>();

    public ProfitLossSummary ProfitLoss { get; init; } = new();

    public WinnerSummary Winners { get; init; } = new();

    public LoserSummary Losers { get; init; } = new();
}

public sealed class ProfitLossSummary
{
    public decimal GrossPnl { get; init; }
    public decimal NetPnl { get; init; }
    public decimal Commissions { get; init; }
    public decimal AverageDailyGainLoss { get; init; }
    public decimal? AveragePnlPercent { get; init; }

    /// <summary>A percent number: 62.5 means 62.5 %.</summary>
    public decimal SuccessRatePct { get; init; }

    public decimal PnlRatio { get; init; }
    public int TotalTrades { get; init; }
    public int WinningTrades { get; init; }
    public int LosingTrades { get; init; }
}

public sealed class WinnerSummary
{
    public decimal AverageWinningTrade { get; init; }
    public decimal? AverageWinningPnlPercent { get; init; }
    public TimeSpan? AverageWinningHoldTime { get; init; }
    public decimal LargestGain { get; init; }
}

public sealed class LoserSummary
{
    /// <summary>Negative.</summary>
    public decimal AverageLosingTrade { get; init; }
    public decimal? AverageLosingPnlPercent { get; init; }
    public TimeSpan? AverageLosingHoldTime { get; init; }
    public decimal LargestLoss { get; init; }
}

public sealed class DailyTradeSummary
{
    public DateOnly Date { get; init; }
    public decimal NetPnl { get; init; }
    public decimal? AveragePnlPercent { get; init; }
    public int TradeCount { get; init; }
}

public sealed class SymbolSummary
{
    public string Symbol { get; init; } = string.Empty;
    public int TradeCount { get; init; }
    public int DistinctTradeDays { get; init; }
    public decimal NetPnl { get; init; }
    public decimal AveragePnlPerTrade { get; init; }
    public decimal? AveragePnlPercent { get; init; }

    /// <summary>A percent number.</summary>
    public decimal WinRatePct { get; init; }
}
