/*
 * Immutable metric card whose title, value and detail strings are assigned once in the constructor
 * and exposed through get-only properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.Json;

namespace TradeMetricsApp;

public sealed class SymbolLabMetricCard
{
    public SymbolLabMetricCard(string title, string value, string detail)
    {
        Title = title;
        Value = value;
        Detail = detail;
    }

    public string Title { get; }

    public string Value { get; }

    public string Detail { get; }
}
