/*
 * Init-only row of performance statistics for one bucket: trade count, net and average P&L, and
 * win rate.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;

namespace TradeMetricsApp;

public sealed class BucketPerformanceRow
{
    public string Bucket { get; init; } = string.Empty;

    /// <summary>
    /// Ordering key kept apart from the Bucket label text.
    /// </summary>
    public int SortOrder { get; init; }

    public int Trades { get; init; }

    public decimal NetPnl { get; init; }

    public decimal AvgPnlPerTrade { get; init; }

    /// <summary>
    /// Nullable, so a row can carry no percentage figure.
    /// </summary>
    public decimal? AvgPnlPercent { get; init; }

    public decimal WinRatePct { get; init; }
}
