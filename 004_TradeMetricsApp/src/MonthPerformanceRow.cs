/*
 * Init-only monthly summary: trade count, net and average P&L, an optional average percent, win
 * rate, and the best and worst trade.
 */
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace TradeMetricsApp;

public sealed class MonthPerformanceRow
{
    public string Month { get; init; } = string.Empty;

    public int Trades { get; init; }

    public decimal NetPnl { get; init; }

    public decimal AvgPnlPerTrade { get; init; }

    public decimal? AvgPnlPercent { get; init; }

    public decimal WinRatePct { get; init; }

    public decimal BestTrade { get; init; }

    public decimal WorstTrade { get; init; }
}
