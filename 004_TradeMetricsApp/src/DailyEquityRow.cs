/*
 * One day of the equity series: the trade count, that day's net, the running cumulative net and
 * the drawdown. All are fixed at construction.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;

namespace TradeMetricsApp;

public sealed class DailyEquityRow
{
    public DateTime Date { get; init; }

    public int TradeCount { get; init; }

    public decimal DayNet { get; init; }

    public decimal CumulativeNet { get; init; }

    public decimal Drawdown { get; init; }
}
