/*
 * Turns clicks on the analytics daily equity grid, daily chart bars and outcome pie legends into
 * date or outcome drilldowns. Each one passes ConfirmBreakdownDrilldownClick before
 * ApplyBreakdownDrilldown runs. Clicked rows are found by walking up from the event's original
 * source to the enclosing DataGridRow and casting its item. Wheel events over analytics grids are
 * swallowed and re-raised on the first ScrollViewer that is not a DataGrid's own, so the outer
 * page scrolls instead.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace TradeMetricsApp
{
    public partial class MainWindow : Window
    {
        private static readonly TimeSpan FullscreenReentryCooldown = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan ColumnWidthSaveDebounce = TimeSpan.FromMilliseconds(600);
        /// <summary>
        /// Needs a non-alphanumeric character or the string start before TRADE, allows one
        /// separator and drops leading zeros. For example, "clip_trade-007.mp4" captures "7", while
        /// "MYTRADE5" and five significant digits do not match.
        /// </summary>
        private static readonly Regex VideoTradeNumberRegex = new(@"(?:^|[^A-Z0-9])TRADE\s*[-_#:]?\s*0*(\d{1,4})(?:[^0-9]|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Same shape as the TRADE pattern, but keyed on ROW and accepting up to five digits.
        /// </summary>
        private static readonly Regex VideoRowNumberRegex = new(@"(?:^|[^A-Z0-9])ROW\s*[-_#:]?\s*0*(\d{1,5})(?:[^0-9]|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly DependencyPropertyDescriptor DataGridColumnWidthDescriptor =
            DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn));

        /// <summary>
        /// Every property is init-only, so a rollup cannot change once it has been built.
        /// </summary>
        private sealed class DailyRollup
        {
            public DateTime Date { get; init; }
            public decimal Net { get; init; }
            public int Trades { get; init; }
            public int Wins { get; init; }
            public int Losses { get; init; }
            public decimal GrossWin { get; init; }
            public decimal GrossLossAbs { get; init; }
        }

        private void DailyEquityGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks on headers or empty space have no enclosing row and are ignored.
            if (GetClickedRowItem<DailyEquityRow>(e.OriginalSource) is not { } clicked)
                return;
            var dateKey = clicked.Date.ToString("yyyy-MM-dd");
            if (!ConfirmBreakdownDrilldownClick("analytics-day", dateKey, $"day {dateKey}"))
                return;

            // A single-day range: the start and end are the same date with its time part stripped.
            ApplyBreakdownDrilldown(
                startDate: clicked.Date.Date,
                endDate: clicked.Date.Date,
                status: $"Drilldown applied: day {dateKey}");
        }

        private void DailyEquityChartBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement { DataContext: DailyEquityChartBar bar } ||
                string.IsNullOrWhiteSpace(bar.DateKey))
            {
                return;
            }

            // The bar's selection and the analytics refresh happen before confirmation, so the bar
            // stays selected even if the drilldown is declined.
            e.Handled = true;
            _selectedDailyEquityChartDateKey = bar.DateKey;
            RefreshAdvancedAnalytics(_dateFilteredTrades);
            if (!ConfirmBreakdownDrilldownClick("analytics-chart-day", bar.DateKey, $"day {bar.DateKey}"))
                return;

            // Parsed with the invariant culture in the exact key format; a key that fails to parse
            // ends here, after the selection has already been applied.
            if (!DateTime.TryParseExact(bar.DateKey, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return;

            ApplyBreakdownDrilldown(
                startDate: date.Date,
                endDate: date.Date,
                status: $"Drilldown applied: day {bar.DateKey}");
        }

        private void OutcomeCountLegendGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (GetClickedRowItem<AnalyticsPieLegendItem>(e.OriginalSource) is not { Label: { Length: > 0 } } legendItem)
                return;

            // Maps the count legend's labels to outcome filter names. Any other label maps to
            // empty and is dropped by the check below.
            var outcome = legendItem.Label switch
            {
                "Winning Trades" => "Winners",
                "Losing Trades" => "Losers",
                "Breakeven" => "Breakeven",
                _ => string.Empty
            };
            if (string.IsNullOrWhiteSpace(outcome))
                return;
            if (!ConfirmBreakdownDrilldownClick("analytics-outcome", outcome, outcome.ToLowerInvariant()))
                return;

            ApplyBreakdownDrilldown(
                outcome: outcome,
                status: $"Drilldown applied: {outcome.ToLowerInvariant()}");
        }

        private void OutcomePnlLegendGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (GetClickedRowItem<AnalyticsPieLegendItem>(e.OriginalSource) is not { Label: { Length: > 0 } } legendItem)
                return;

            // This legend maps only profit and loss labels; any other label falls through to empty
            // and is ignored.
            var outcome = legendItem.Label switch
            {
                "Gross Profit" => "Winners",
                "Total Loss (absolute)" => "Losers",
                _ => string.Empty
            };
            if (string.IsNullOrWhiteSpace(outcome))
                return;
            // Uses its own confirmation key, distinct from the count legend's, even though the
            // resulting filter is the same.
            if (!ConfirmBreakdownDrilldownClick("analytics-gross", outcome, $"{outcome.ToLowerInvariant()} by gross composition"))
                return;

            ApplyBreakdownDrilldown(
                outcome: outcome,
                status: $"Drilldown applied: {outcome.ToLowerInvariant()}");
        }

        private void AnalyticsDataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marked handled first, so the grid never scrolls itself, even on the early return
            // below. The copy carries the same delta for the outer viewer.
            e.Handled = true;
            var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent
            };

            if (sender is not DependencyObject dependencyObject)
                return;

            ScrollViewer? scrollViewer = FindVisualParent<ScrollViewer>(dependencyObject);

            // Skip internal DataGrid ScrollViewer templated parts so the wheel routes to Analytics outer scrolling.
            while (scrollViewer?.TemplatedParent is DataGrid)
            {
                scrollViewer = FindVisualParent<ScrollViewer>(scrollViewer);
            }

            // With no outer viewer found, the wheel movement is consumed and nothing scrolls.
            scrollViewer?.RaiseEvent(forwarded);
        }

        /// <summary>
        /// The nearest ancestor of type T, starting from the parent, so a caller can walk on from
        /// a result. Text elements inside a cell are followed through their logical parent.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // VisualTreeHelper.GetParent accepts only visuals, so non-visual nodes such as text
            // runs go through the logical tree instead.
            static DependencyObject? ParentOf(DependencyObject node) =>
                node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                    : LogicalTreeHelper.GetParent(node);

            var current = ParentOf(child);
            // Stops at the first ancestor of type T, or at null once the root is passed.
            while (current is not null and not T)
            {
                current = ParentOf(current);
            }

            return current as T;
        }

        private static T? GetClickedRowItem<T>(object originalSource) where T : class
        {
            if (originalSource is not DependencyObject dependencyObject)
                return null;
            // The item is cast with as, so a row bound to some other type gives null rather than
            // an exception.
            return FindVisualParent<DataGridRow>(dependencyObject)?.Item as T;
        }
    }
}
