/*
 * A pie slice's drawn shape and brush, defaulting to empty geometry and gray.
 */
using System.Windows;
using System.Windows.Media;

namespace TradeMetricsApp;

public sealed class AnalyticsPieSlice
{
    public Geometry Geometry { get; init; } = Geometry.Empty;

    public Brush Fill { get; init; } = Brushes.Gray;
}
