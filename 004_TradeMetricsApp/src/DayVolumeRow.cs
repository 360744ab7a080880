/*
 * Init-only volume and P&L summary for one date. It holds a day type label, total shares, trade
 * count, per-trade averages, GrossWin, GrossLossAbs and net P&L.
 */
using System;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using System.Windows;
using System.Windows.Controls;

namespace TradeMetricsApp;

public sealed class DayVolumeRow
{
    public DateTime Date { get; init; }

    public string DayType { get; init; } = string.Empty;

    public int TotalShares { get; init; }

    public int Trades { get; init; }

    public decimal AvgSharesPerTrade { get; init; }

    public decimal AvgPnlPerTrade { get; init; }

    public decimal GrossWin { get; init; }

    public decimal GrossLossAbs { get; init; }

    public decimal NetPnl { get; init; }
}
