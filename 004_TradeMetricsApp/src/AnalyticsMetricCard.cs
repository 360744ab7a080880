/*
 * Immutable metric card whose title, value and detail strings are set once in the constructor.
 */
using Microsoft.Win32;
using ClosedXML.Excel;

namespace TradeMetricsApp;

public sealed class AnalyticsMetricCard
{
    public AnalyticsMetricCard(string title, string value, string detail)
    {
        Title = title;
        Value = value;
        Detail = detail;
    }

    public string Title { get; }

    public string Value { get; }

    public string Detail { get; }
}
