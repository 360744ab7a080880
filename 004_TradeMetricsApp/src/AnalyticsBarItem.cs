/*
 * Immutable, init-only data for one bar in an analytics chart: its label, trade count, win rate,
 * net P&L, detail text, fill brush and horizontal placement.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;

namespace TradeMetricsApp;

public sealed class AnalyticsBarItem
{
    public string Label { get; init; } = string.Empty;

    public int Trades { get; init; }

    public decimal WinRatePct { get; init; }

    public decimal NetPnl { get; init; }

    public string DetailText { get; init; } = string.Empty;

    /// <summary>
    /// Falls back to gray when no brush is given.
    /// </summary>
    public Brush Fill { get; init; } = Brushes.Gray;

    public double BarWidth { get; init; }

    public double BarLeft { get; init; }
}
