/*
 * One bar of a daily activity chart: label, value and detail text, fill brush and bar width, all
 * set at construction and fixed afterwards.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;

namespace TradeMetricsApp;

public sealed class DailyActivityBarItem
{
    public string Label { get; init; } = string.Empty;

    public string ValueText { get; init; } = string.Empty;

    public string DetailText { get; init; } = string.Empty;

    public Brush Fill { get; init; } = Brushes.Gray;

    public double BarWidth { get; init; }
}
