/*
 * Holds the Profit Trifecta results for display: one current week plus a history list, each week
 * carrying trade counts, P&L figures, three factor scores, their total and a level label.
 */
namespace TradeMetricsApp.Models;

/// <summary>The latest completed week and the weeks before it (oldest first).</summary>
public sealed class ProfitTrifectaSnapshot
{
    /// <summary>
    /// Defaults to a fresh instance, so a snapshot without data still shows an empty week with zero
    /// counts rather than null.
    /// </summary>
    public ProfitTrifectaWeekResult CurrentWeek { get; init; } = new();

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<ProfitTrifectaWeekResult> History { get; init; } = Array.Empty<ProfitTrifectaWeekResult>();
}

/// <summary>One Monday–Friday week scored on consistency, win rate and P&amp;L ratio.</summary>
public sealed class ProfitTrifectaWeekResult
{
    public DateOnly WeekStart { get; init; }
    public DateOnly WeekEnd { get; init; }
    public int TradeCount { get; init; }
    public int WinningTrades { get; init; }
    public int LosingTrades { get; init; }
    public int BreakevenTrades { get; init; }
    public decimal NetPnl { get; init; }
    public int ConsecutiveGreenWeeks { get; init; }

    /// <summary>A percent number.</summary>
    public decimal WinRatePct { get; init; }

    /// <summary>
    /// Nullable so a week can have no ratio; decimal has no infinity, so that case needs the
    /// separate HasInfinitePnlRatio flag.
    /// </summary>
    public decimal? PnlRatio { get; init; }
    public bool HasInfinitePnlRatio { get; init; }
    public decimal AverageWinningTrade { get; init; }
    public decimal AverageLosingTradeAbs { get; init; }
    public int ConsistencyScore { get; init; }
    public int WinRateScore { get; init; }
    public int PnlRatioScore { get; init; }
    public int TotalScore { get; init; }
    public string TradingLevel { get; init; } = string.Empty;
}
