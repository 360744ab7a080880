/*
 * One pie legend entry: label, raw value, percent share and a fill brush that defaults to gray.
 */
using Microsoft.Win32;
using ClosedXML.Excel;
using System.Windows.Media;

namespace TradeMetricsApp;

public sealed class AnalyticsPieLegendItem
{
    public string Label { get; init; } = string.Empty;

    public double Value { get; init; }

    public double Percent { get; init; }

    public Brush Fill { get; init; } = Brushes.Gray;
}
