/*
 * Static helpers for the main window's analytics. Four of them sort trades into labelled buckets
 * by hold time, quantity, net P&L and price, each with a sort order so rows can be ordered.
 * Another folds one bucket's trades into a summary row. Others find the longest run of losing or
 * green days in a daily net series, build frozen WPF pie-slice geometry, and turn daily volume
 * rows into bar items scaled against the largest value. None of them keeps state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using TradeMetricsApp.Models;
using Path = System.IO.Path;
using DrawingSize = System.Drawing.Size;
using DrawingImageFormat = System.Drawing.Imaging.ImageFormat;
using WinFormsScreen = System.Windows.Forms.Screen;
using SysDrawing = System.Drawing;
using SysDrawingImaging = System.Drawing.Imaging;

namespace TradeMetricsApp
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private static (string Bucket, int SortOrder) ToHoldTimeBucket(TimeSpan hold)
        {
            // Fractions are truncated and negative durations clamp to zero, so 29.9 seconds and
            // any negative hold both land in the first bucket.
            var seconds = Math.Max((int)Math.Floor(hold.TotalSeconds), 0);
            if (seconds < 30) return ("< 00:00:30", 0);
            if (seconds < 120) return ("00:00:30 - 00:01:59", 1);
            if (seconds < 300) return ("00:02:00 - 00:04:59", 2);
            if (seconds < 600) return ("00:05:00 - 00:09:59", 3);
            if (seconds < 1800) return ("00:10:00 - 00:29:59", 4);
            return ("00:30:00+", 5);
        }

        private static (string Bucket, int SortOrder) ToQuantityBucket(int quantity)
        {
            // The absolute value puts short quantities in the same buckets as long ones. Zero
            // falls into "1 - 99" because only upper bounds are checked.
            var qty = Math.Abs(quantity);
            if (qty < 100) return ("1 - 99", 0);
            if (qty < 250) return ("100 - 249", 1);
            if (qty < 500) return ("250 - 499", 2);
            if (qty < 1000) return ("500 - 999", 3);
            if (qty < 2500) return ("1,000 - 2,499", 4);
            return ("2,500+", 5);
        }

        private static (string Bucket, int SortOrder) ToPnlBucket(decimal pnl)
        {
            // Negative boundaries are inclusive and positive ones exclusive, so -200 lands in
            // "-$499 to -$200", -499.50 at index 1 and 49.99 at index 6.
            if (pnl <= -500m) return ("<= -$500", 0);
            if (pnl <= -200m) return ("-$499 to -$200", 1);
            if (pnl <= -100m) return ("-$199 to -$100", 2);
            if (pnl <= -50m) return ("-$99 to -$50", 3);
            if (pnl < 0m) return ("-$49 to -$0.01", 4);
            if (pnl == 0m) return ("$0 (Breakeven)", 5);
            if (pnl < 50m) return ("$0.01 to $49", 6);
            if (pnl < 100m) return ("$50 to $99", 7);
            if (pnl < 200m) return ("$100 to $199", 8);
            if (pnl < 500m) return ("$200 to $499", 9);
            return (">= $500", 10);
        }

        private static (string Bucket, int SortOrder) ToPriceBucket(decimal price)
        {
            // Negative prices get sort order -1, so they come before every other bucket, whose
            // sort order is its non-negative start.
            if (price < 0m) return ("< $0", -1);
            decimal width;
            if (price < 10m) width = 1m;
            else if (price < 20m) width = 5m;
            else if (price < 100m) width = 10m;
            else if (price < 1000m) width = 100m;
            else width = 1000m;

            // Example: price 37.5 uses width 10, giving start 30, end 39.99, label "$30 - $39.99"
            // and sort order 30.
            var start = Math.Floor(price / width) * width;
            var end = start + width - 0.01m;
            var name = $"${start:#,0.##} - ${end:#,0.##}";
            // The bucket start doubles as the sort key and is capped at int.MaxValue before the
            // cast.
            var sort = start <= int.MaxValue ? (int)start : int.MaxValue;
            return (name, sort);
        }

        /// <summary>
        /// SortOrder is 0 unless an override is passed, so callers that need ordering must supply
        /// it. Only NetPnl above zero counts as a win; breakeven trades count in Trades but not
        /// wins. An empty list gives zero averages and a null percent.
        /// </summary>
        private static BucketPerformanceRow ToBucketRow(string bucket, IReadOnlyList<TradeRecord> list, int? sortOrderOverride = null)
        {
            var count = list.Count;
            var wins = list.Count(x => x.NetPnl > 0m);
            var pnl = list.Sum(x => x.NetPnl);

            return new BucketPerformanceRow
            {
                Bucket = bucket,
                SortOrder = sortOrderOverride ?? 0,
                Trades = count,
                NetPnl = pnl,
                AvgPnlPerTrade = count > 0 ? pnl / count : 0m,
                AvgPnlPercent = CalculateAveragePnlPercent(list),
                WinRatePct = count > 0 ? (decimal)wins * 100m / count : 0m
            };
        }

        private static decimal? CalculateAveragePnlPercent(IEnumerable<TradeRecord> trades)
        {
            var values = trades
                .Where(x => x.PnlPercent.HasValue)
                .Select(x => x.PnlPercent!.Value)
                .ToList();

            // Null rather than zero marks that no trade had a percentage. Trades without one are
            // left out of the average entirely.
            return values.Count == 0 ? null : values.Average();
        }

        /// <summary>
        /// The streak counts adjacent entries, so the series must be in date order. Zero breaks a
        /// loss streak; [-5, -1, 0, -2] gives 2.
        /// </summary>
        private static int ComputeMaxConsecutiveLossDays(IEnumerable<decimal> dailyNetSeries)
        {
            var maxStreak = 0;
            var currentStreak = 0;

            foreach (var value in dailyNetSeries)
            {
                if (value < 0m)
                {
                    currentStreak++;
                    if (currentStreak > maxStreak)
                        maxStreak = currentStreak;
                }
                else
                {
                    currentStreak = 0;
                }
            }

            return maxStreak;
        }

        /// <summary>
        /// Zero and negative days reset the streak; [3, 0, 1, 2] gives 2.
        /// </summary>
        private static int ComputeMaxConsecutiveGreenDays(IEnumerable<decimal> dailyNetSeries)
        {
            var maxStreak = 0;
            var currentStreak = 0;

            foreach (var value in dailyNetSeries)
            {
                if (value > 0m)
                {
                    currentStreak++;
                    if (currentStreak > maxStreak)
                        maxStreak = currentStreak;
                }
                else
                {
                    currentStreak = 0;
                }
            }

            return maxStreak;
        }

        private static Geometry CreatePieSliceGeometry(double startAngle, double sweepAngle, double radius, Point center)
        {
            if (sweepAngle <= 0.0)
                return Geometry.Empty;

            // A near-full sweep would put the arc's start and end on the same point, so a full
            // circle is returned instead.
            if (sweepAngle >= 359.999)
                return new EllipseGeometry(center, radius, radius);

            var startPoint = DegreesToPoint(startAngle, radius, center);
            var endPoint = DegreesToPoint(startAngle + sweepAngle, radius, center);
            // ArcSegment needs this flag to pick the longer of the two arcs between the same
            // endpoints.
            var isLargeArc = sweepAngle > 180.0;

            var figure = new PathFigure { StartPoint = center, IsClosed = true };
            figure.Segments.Add(new LineSegment(startPoint, true));
            figure.Segments.Add(new ArcSegment(endPoint, new System.Windows.Size(radius, radius), 0.0, isLargeArc, SweepDirection.Clockwise, true));
            figure.Segments.Add(new LineSegment(center, true));

            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            // Freezing makes the geometry immutable, so it can be shared and used across threads.
            geometry.Freeze();
            return geometry;
        }

        private static Point DegreesToPoint(double angleDegrees, double radius, Point center)
        {
            // Subtracting 90 puts 0 degrees at the top. WPF's y axis points down, so growing
            // angles turn clockwise, matching the arc's sweep. Example: 90 degrees gives 0
            // radians, a point directly right of center.
            var radians = (Math.PI / 180.0) * (angleDegrees - 90.0);
            return new Point(center.X + (radius * Math.Cos(radians)), center.Y + (radius * Math.Sin(radians)));
        }

        private static SolidColorBrush CreateFrozenBrush(string hex)
        {
            // ConvertFromString throws on text it cannot parse. Each call creates a new brush.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        private static void BuildDailyActivityBars(
            IReadOnlyList<DayVolumeRow> source,
            ObservableCollection<DailyActivityBarItem> target,
            Func<DayVolumeRow, decimal> valueSelector,
            Func<DayVolumeRow, string> valueTextSelector,
            Func<DayVolumeRow, string> detailTextSelector)
        {
            // With an empty source or no positive value, the divisor becomes 1, avoiding division
            // by zero.
            var maxValue = source.Count > 0 ? source.Max(valueSelector) : 0m;
            if (maxValue <= 0m)
                maxValue = 1m;

            foreach (var day in source)
            {
                var rawValue = valueSelector(day);
                var ratio = (double)(rawValue / maxValue);
                // Bars scale to at most 240 units with a 6-unit floor, so zero or negative values
                // stay visible. Example: 50 against a max of 200 gives 60.
                var width = Math.Max(6d, 240d * ratio);

                // The fill follows the day's NetPnl sign, not the selected value: green for
                // profit, red for loss, gray for flat.
                target.Add(new DailyActivityBarItem
                {
                    Label = day.Date.ToString("MM/dd"),
                    ValueText = valueTextSelector(day),
                    DetailText = detailTextSelector(day),
                    BarWidth = width,
                    Fill = day.NetPnl > 0m
                        ? CreateFrozenBrush("#22C55E")
                        : day.NetPnl < 0m
                            ? CreateFrozenBrush("#EF4444")
                            : CreateFrozenBrush("#64748B")
                });
            }
        }
    }
}
