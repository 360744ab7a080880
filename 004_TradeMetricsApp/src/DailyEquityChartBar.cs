/*
 * Precomputed layout for one day in the daily equity chart: sizes and positions for a good bar and
 * a bad bar, an EMA dot and an optional date label, plus the day's key, tooltip and selection
 * flag. Every value is init-only, so a new layout needs a new instance.
 */
using System.Windows.Controls;

namespace TradeMetricsApp;

public sealed class DailyEquityChartBar
{
    public string DateKey { get; init; } = string.Empty;

    public string DateLabel { get; init; } = string.Empty;

    public string Tooltip { get; init; } = string.Empty;

    public bool IsSelected { get; init; }

    public double Left { get; init; }

    public double ItemWidth { get; init; }

    public double CanvasHeight { get; init; }

    public double GoodBarLeft { get; init; }

    public double BadBarLeft { get; init; }

    public double BarWidth { get; init; }

    public double GoodTop { get; init; }

    public double GoodHeight { get; init; }

    public double BadTop { get; init; }

    public double BadHeight { get; init; }

    public double EmaDotLeft { get; init; }

    public double EmaDotTop { get; init; }

    public bool ShowDateLabel { get; init; }

    public double DateLabelTop { get; init; }

    public double DateLabelLeft { get; init; }

    public double DateLabelWidth { get; init; }
}
