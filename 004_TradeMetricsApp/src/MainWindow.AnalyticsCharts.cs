/*
 * Turns a list of trade records into the analytics tables and chart items the main window binds
 * to. The trades are grouped by weekday, calendar day and month, and each group gets counts, net
 * P&L, averages and win rates. Daily rollups become a running equity curve with drawdown and a
 * canvas chart of win and loss bars with a smoothed flow line. Bar lists are sorted by a
 * selectable mode and scaled against their largest absolute value. Static helpers compute streaks,
 * drawdown and median, and map times and side text into buckets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;
using Point = System.Windows.Point;
using FormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using FormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using FormsToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using FormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;

namespace TradeMetricsApp;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Builds one bar per weekday that has trades, ordered Monday first through ToWeekdaySortOrder.
    /// The list then goes through BuildBars, which may reorder it again by WeekdayBarSort.
    /// </summary>
    private void BuildWeekdayAnalytics(IReadOnlyList<TradeRecord> ordered)
    {
        var weekday = ordered
            .GroupBy(t => t.TradeDate.DayOfWeek)
            .Select(g =>
            {
                var trades = g.ToList();
                // A trade counts as a win only when its net is strictly positive, so break-even
                // trades lower the win rate.
                var wins = trades.Count(x => x.NetPnl > 0m);
                var net = trades.Sum(x => x.NetPnl);
                return new BucketPerformanceRow
                {
                    Bucket = g.Key.ToString(),
                    SortOrder = ToWeekdaySortOrder(g.Key),
                    Trades = trades.Count,
                    NetPnl = net,
                    AvgPnlPerTrade = trades.Count > 0 ? net / trades.Count : 0m,
                    AvgPnlPercent = CalculateAveragePnlPercent(trades),
                    WinRatePct = trades.Count > 0 ? wins * 100m / trades.Count : 0m
                };
            })
            .OrderBy(x => x.SortOrder)
            .ToList();

        // Only label, net, trade count and win rate reach the bar chart; the average columns built
        // above are not passed on.
        BuildBars(weekday.Select(x => (x.Bucket, x.NetPnl, x.Trades, x.WinRatePct)), WeekdayBarItems, WeekdayBarSort);
    }

    /// <summary>
    /// Groups trades by calendar date and appends one row per day to DayVolumeRows. The rows are
    /// ordered by share volume, then by absolute net, then newest date first. Two bar charts then
    /// show the 14 busiest days, one by shares and one by trade count.
    /// </summary>
    private void BuildDayVolumeAnalytics(IReadOnlyList<TradeRecord> ordered)
    {
        var dayRows = ordered
            .GroupBy(t => t.TradeDate.Date)
            .Select(g =>
            {
                var day = g.ToList();
                // Shares are summed as absolute quantities, so negative quantities add to volume
                // instead of cancelling it.
                var totalShares = day.Sum(x => Math.Abs(x.Quantity));
                var trades = day.Count;
                var net = day.Sum(x => x.NetPnl);
                var grossWin = day.Where(x => x.NetPnl > 0m).Sum(x => x.NetPnl);
                // Losses are summed as negative values and then made positive, e.g. trades of -40
                // and -60 give GrossLossAbs 100.
                var grossLossAbs = Math.Abs(day.Where(x => x.NetPnl < 0m).Sum(x => x.NetPnl));
                return new DayVolumeRow
                {
                    Date = g.Key,
                    DayType = net > 0m ? "Green Day" : net < 0m ? "Red Day" : "Flat Day",
                    TotalShares = totalShares,
                    Trades = trades,
                    AvgSharesPerTrade = trades > 0 ? (decimal)totalShares / trades : 0m,
                    AvgPnlPerTrade = trades > 0 ? net / trades : 0m,
                    GrossWin = grossWin,
                    GrossLossAbs = grossLossAbs,
                    NetPnl = net
                };
            })
            .OrderByDescending(x => x.TotalShares)
            .ThenByDescending(x => Math.Abs(x.NetPnl))
            .ThenByDescending(x => x.Date)
            .ToList();

        foreach (var row in dayRows)
        {
            DayVolumeRows.Add(row);
        }

        // Each chart re-sorts the full day list by its own measure before taking 14, so the two
        // charts can show different days.
        BuildDailyActivityBars(
            dayRows.OrderByDescending(x => x.TotalShares).ThenByDescending(x => Math.Abs(x.NetPnl)).Take(14).ToList(),
            DaysBySharesBarItems,
            row => row.TotalShares,
            row => $"{row.TotalShares:N0} sh",
            row => $"{row.DayType} | {row.Trades:N0} trades | {CurrencyDisplay.Format(row.NetPnl, 2)}");

        BuildDailyActivityBars(
            dayRows.OrderByDescending(x => x.Trades).ThenByDescending(x => Math.Abs(x.NetPnl)).Take(14).ToList(),
            DaysByTradeCountBarItems,
            row => row.Trades,
            row => $"{row.Trades:N0} trades",
            row => $"{row.DayType} | {row.TotalShares:N0} sh | {CurrencyDisplay.Format(row.NetPnl, 2)}");
    }

    /// <summary>
    /// Groups trades by the first day of their month and appends one row per month to
    /// MonthPerformanceRows.
    /// </summary>
    private void BuildMonthlyAnalytics(IReadOnlyList<TradeRecord> ordered)
    {
        var monthly = ordered
            .GroupBy(t => new DateTime(t.TradeDate.Year, t.TradeDate.Month, 1))
            .Select(g =>
            {
                var trades = g.ToList();
                var wins = trades.Count(x => x.NetPnl > 0m);
                var net = trades.Sum(x => x.NetPnl);
                return new MonthPerformanceRow
                {
                    Month = g.Key.ToString("yyyy-MM"),
                    Trades = trades.Count,
                    NetPnl = net,
                    AvgPnlPerTrade = trades.Count > 0 ? net / trades.Count : 0m,
                    AvgPnlPercent = CalculateAveragePnlPercent(trades),
                    WinRatePct = trades.Count > 0 ? wins * 100m / trades.Count : 0m,
                    BestTrade = trades.Max(x => x.NetPnl),
                    WorstTrade = trades.Min(x => x.NetPnl)
                };
            })
            .OrderBy(x => x.Month)
            .ToList();

        foreach (var row in monthly)
        {
            MonthPerformanceRows.Add(row);
        }
    }

    /// <summary>
    /// Walks the daily rollups in the order given and appends a row with the running total and its
    /// distance below the best total so far. The peak starts at 0, so a losing first day already
    /// shows drawdown: -50 gives cumulative -50 and drawdown 50.
    /// </summary>
    private void BuildDailyEquityAnalytics(IReadOnlyList<DailyRollup> daily)
    {
        decimal cumulative = 0m;
        decimal peak = 0m;
        foreach (var day in daily)
        {
            cumulative += day.Net;
            if (cumulative > peak)
            {
                peak = cumulative;
            }

            var drawdown = peak - cumulative;
            DailyEquityRows.Add(new DailyEquityRow
            {
                Date = day.Date,
                TradeCount = day.Trades,
                DayNet = day.Net,
                CumulativeNet = cumulative,
                Drawdown = drawdown
            });
        }

        BuildDailyEquityChart(daily);
    }

    /// <summary>
    /// Rebuilds the daily chart from scratch: clears bars and the flow line, then lays out one 22px
    /// slot per day. Each slot has a win bar and a loss bar rising from a zero line at y=228, plus
    /// a dot on an exponential moving average of daily net. With no days it resets the width to 860
    /// and draws nothing.
    /// </summary>
    private void BuildDailyEquityChart(IReadOnlyList<DailyRollup> daily)
    {
        DailyEquityChartBars.Clear();
        DailyEquityEmaLinePoints = [];
        if (daily.Count == 0)
        {
            DailyEquityChartWidth = 860;
            return;
        }

        // Each day's larger side, win or loss, is collected and sorted, so its 95th percentile can
        // set the bar scale.
        var sessionValues = daily
            .Select(x => Math.Max(x.GrossWin, x.GrossLossAbs))
            .Where(x => x > 0m)
            .OrderBy(x => x)
            .ToList();
        if (sessionValues.Count == 0)
        {
            // When every day has zero gross win and loss, a value of 1 keeps the scale finite.
            sessionValues.Add(1m);
        }

        // With 21 values the index is floor(20 * 0.95) = 19, the second largest, so a single
        // outlier day is clipped at full height instead of flattening every other bar.
        var ninetyFifthIndex = (int)Math.Floor((sessionValues.Count - 1) * 0.95d);
        if (ninetyFifthIndex < 0)
        {
            ninetyFifthIndex = 0;
        }

        var heightDenominator = sessionValues[ninetyFifthIndex];
        if (heightDenominator <= 0m)
        {
            heightDenominator = 1m;
        }

        const double maxDailyChartBarHeight = 198d;
        const double dailyBarsZeroLineY = 228d;
        var chartHeightScale = maxDailyChartBarHeight / (double)heightDenominator;
        const double itemWidth = 22d;
        const double startLeft = 16d;
        var minLabelGapPx = 2 * (ChartLabelTextFontSize + 8d);
        // Labels are thinned to every labelEvery-th day, enough to keep them minLabelGapPx apart
        // and under MaxChartDateLabelsThirdLevel in total. For example, 90 days with a cap of 15
        // gives every 6th day unless the gap term is larger.
        var labelEvery = Math.Max(1, Math.Max((int)Math.Ceiling(minLabelGapPx / itemWidth), (int)Math.Ceiling(daily.Count / (double)Math.Max(1, MaxChartDateLabelsThirdLevel))));
        var smoothedDailyNet = new List<decimal>(daily.Count);
        const decimal emaAlpha = 0.06m;
        decimal emaValue = 0m;
        for (var i = 0; i < daily.Count; i++)
        {
            var net = daily[i].Net;
            // The average is seeded with the first day's net and each later day moves it 6% of the
            // way. A start of 100 followed by 200 gives 100 + 0.06 * 100 = 106.
            emaValue = i == 0 ? net : emaValue + emaAlpha * (net - emaValue);
            smoothedDailyNet.Add(emaValue);
        }

        // Smoothed values below 1 in magnitude are floored to 1, so a flat series does not blow up
        // the pixels-per-dollar scale.
        var maxAbsSmoothedNet = smoothedDailyNet.Max(x => Math.Abs(x));
        if (maxAbsSmoothedNet < 1m)
        {
            maxAbsSmoothedNet = 1m;
        }

        // The largest absolute smoothed value reaches halfway from FlowLineViewportTopY to the
        // zero line.
        const double flowLineHalfHeightPx = (dailyBarsZeroLineY - FlowLineViewportTopY) / 2d;
        var flowLineScalePxPerDollar = flowLineHalfHeightPx / (double)maxAbsSmoothedNet;
        var emaPoints = new PointCollection();

        for (var index = 0; index < daily.Count; index++)
        {
            var row = daily[index];
            var left = startLeft + index * itemWidth;
            var goodHeight = Math.Min(maxDailyChartBarHeight, (double)row.GrossWin * chartHeightScale);
            var badHeight = Math.Min(maxDailyChartBarHeight, (double)row.GrossLossAbs * chartHeightScale);
            const double barWidthQuarter = 7d;
            var flowOffset = (double)smoothedDailyNet[index] * flowLineScalePxPerDollar;
            var emaDotY = dailyBarsZeroLineY - flowOffset;
            // Dots are clamped into the flow-line viewport so large negative or positive values
            // stay on the canvas.
            if (emaDotY < FlowLineViewportTopY)
            {
                emaDotY = FlowLineViewportTopY;
            }
            else if (emaDotY > FlowLineViewportBottomY)
            {
                emaDotY = FlowLineViewportBottomY;
            }

            const double emaDotDiameter = 4d;
            // The 4px dot is centered in the 22px slot: it starts 9px in, and its center at 11px
            // is the point the line passes through.
            var emaDotLeft = left + 0.5d * (itemWidth - emaDotDiameter);
            var emaDotCenterX = emaDotLeft + emaDotDiameter / 2d;
            var emaDotTop = emaDotY - emaDotDiameter / 2d;
            emaPoints.Add(new Point(emaDotCenterX, emaDotY));
            DailyEquityChartBars.Add(new DailyEquityChartBar
            {
                DateKey = row.Date.ToString("yyyy-MM-dd"),
                IsSelected = string.Equals(row.Date.ToString("yyyy-MM-dd"), _selectedDailyEquityChartDateKey, StringComparison.Ordinal),
                Left = left,
                ItemWidth = itemWidth,
                CanvasHeight = 360,
                GoodBarLeft = 3d,
                BadBarLeft = 12d,
                BarWidth = barWidthQuarter,
                GoodTop = dailyBarsZeroLineY - goodHeight,
                GoodHeight = goodHeight > 0 ? Math.Max(2d, goodHeight) : 0d,
                BadTop = dailyBarsZeroLineY - badHeight,
                BadHeight = badHeight > 0 ? Math.Max(2d, badHeight) : 0d,
                EmaDotLeft = emaDotLeft - left,
                EmaDotTop = emaDotTop,
                DateLabel = row.Date.ToString("MM/dd"),
                ShowDateLabel =
                    string.Equals(row.Date.ToString("yyyy-MM-dd"), _selectedDailyEquityChartDateKey, StringComparison.Ordinal) ||
                    index == 0 ||
                    index == daily.Count - 1 ||
                    index % labelEvery == 0,
                DateLabelTop = dailyBarsZeroLineY + ChartLabelPadding,
                DateLabelLeft = -13d,
                DateLabelWidth = itemWidth * 0.5d,
                Tooltip = $"{row.Date:yyyy-MM-dd}\nGross Win: {CurrencyDisplay.Format(row.GrossWin, 2)}\nGross Loss: {CurrencyDisplay.Format(-row.GrossLossAbs, 2)}\nNet: {CurrencyDisplay.Format(row.Net, 2)}\nFlow Line: {CurrencyDisplay.Format(smoothedDailyNet[index], 2)}"
            });
        }

        DailyEquityEmaLinePoints = emaPoints;
        // Width grows with the day count past the 860 minimum: 50 days gives 16 + 50 * 22 + 40 =
        // 1156.
        DailyEquityChartWidth = Math.Max(860d, startLeft + daily.Count * itemWidth + 40d);
    }

    /// <summary>
    /// Appends one bar per source item to target after sorting by sortMode. Bars are scaled against
    /// the largest absolute value, so with values 200 and -50 the loss bar is a quarter of
    /// AnalyticsBarMaxHalfWidth. Positive bars grow right from the center at AnalyticsBarHalfWidth,
    /// and negative bars end at it, growing left.
    /// </summary>
    private void BuildBars(IEnumerable<(string Label, decimal Value, int Trades, decimal WinRate)> source, ObservableCollection<AnalyticsBarItem> target, string sortMode)
    {
        var list = SortBarSource(source, sortMode).ToList();
        var max = list.Count > 0 ? list.Max(x => Math.Abs(x.Value)) : 0m;
        if (max <= 0m)
        {
            // When every value is zero, or the list is empty, a divisor of 1 avoids division by
            // zero.
            max = 1m;
        }

        foreach (var item in list)
        {
            var abs = Math.Abs(item.Value);
            var ratio = (double)(abs / max);
            // Any non-zero value gets at least 4px so small results stay visible, while an exact
            // zero draws no bar.
            var visualBarWidth = abs <= 0m ? 0d : Math.Max(4d, AnalyticsBarMaxHalfWidth * ratio);
            var visualBarLeft = item.Value >= 0m
                ? AnalyticsBarHalfWidth
                : AnalyticsBarHalfWidth - visualBarWidth;
            target.Add(new AnalyticsBarItem
            {
                Label = item.Label,
                Trades = item.Trades,
                WinRatePct = item.WinRate,
                NetPnl = item.Value,
                BarWidth = visualBarWidth,
                BarLeft = visualBarLeft,
                DetailText = $"T:{item.Trades}  W:{item.WinRate:N1}%",
                Fill = item.Value > 0
                    ? CreateFrozenBrush("#22C55E")
                    : item.Value < 0 ? CreateFrozenBrush("#EF4444") : CreateFrozenBrush("#64748B")
            });
        }
    }

    /// <summary>
    /// "Default" keeps the caller's order, which for weekdays is Monday first. An unrecognized mode
    /// falls to net P&amp;L descending. Every sorted mode ends with a case-insensitive label
    /// tie-break, so ties come out in a stable order.
    /// </summary>
    private static IEnumerable<(string Label, decimal Value, int Trades, decimal WinRate)> SortBarSource(
        IEnumerable<(string Label, decimal Value, int Trades, decimal WinRate)> source,
        string sortMode)
    {
        var list = source.ToList();
        return sortMode switch
        {
            "Default" => list,
            "Biggest Win/Loss" => list
                .OrderByDescending(x => Math.Abs(x.Value))
                .ThenByDescending(x => x.Value)
                .ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase),
            "Most Trades" => list
                .OrderByDescending(x => x.Trades)
                .ThenByDescending(x => Math.Abs(x.Value))
                .ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase),
            _ => list
                .OrderByDescending(x => x.Value)
                .ThenByDescending(x => x.Trades)
                .ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Skipped during loading, when analytics are being rebuilt anyway; otherwise it reruns the
    /// full analytics on the current date-filtered trades.
    /// </summary>
    private void RefreshAdvancedAnalyticsForSortChange()
    {
        if (_isLoading)
        {
            return;
        }

        RefreshAdvancedAnalytics(_dateFilteredTrades);
    }

    /// <summary>
    /// Counts the longest runs of winning and losing trades in the order given; each trade is one
    /// step, not each day. A zero-net trade ends both runs, so win, zero, win gives a longest win
    /// run of 1.
    /// </summary>
    private static (int maxConsecutiveWinDays, int maxConsecutiveLossDays) ComputeStreaks(IReadOnlyList<TradeRecord> ordered)
    {
        int maxWin = 0, maxLoss = 0;
        int currentWin = 0, currentLoss = 0;

        foreach (var t in ordered)
        {
            if (t.NetPnl > 0m)
            {
                currentWin++;
                currentLoss = 0;
            }
            else if (t.NetPnl < 0m)
            {
                currentLoss++;
                currentWin = 0;
            }
            else
            {
                currentWin = 0;
                currentLoss = 0;
            }

            if (currentWin > maxWin) maxWin = currentWin;
            if (currentLoss > maxLoss) maxLoss = currentLoss;
        }

        return (maxWin, maxLoss);
    }

    /// <summary>
    /// Returns the largest fall of the running total below its highest point, with the peak
    /// starting at 0. Days +100, -150, +30 give totals 100, -50, -20 and a maximum drawdown of 150.
    /// </summary>
    private static decimal ComputeMaxDrawdown(IEnumerable<decimal> dailyNetSeries)
    {
        decimal cumulative = 0m;
        decimal peak = 0m;
        decimal maxDrawdown = 0m;

        foreach (var value in dailyNetSeries)
        {
            cumulative += value;
            if (cumulative > peak)
            {
                peak = cumulative;
            }

            var drawdown = peak - cumulative;
            if (drawdown > maxDrawdown)
            {
                maxDrawdown = drawdown;
            }
        }

        return maxDrawdown;
    }

    /// <summary>
    /// The input must already be sorted. An even count averages the two middle values, e.g. [1, 3,
    /// 5, 7] gives (3 + 5) / 2 = 4. An empty list gives 0.
    /// </summary>
    private static decimal Median(IReadOnlyList<decimal> orderedValues)
    {
        if (orderedValues.Count == 0)
        {
            return 0m;
        }

        var mid = orderedValues.Count / 2;
        return orderedValues.Count % 2 == 1
            ? orderedValues[mid]
            : (orderedValues[mid - 1] + orderedValues[mid]) / 2m;
    }

    /// <summary>15-minute window (by time of day) for pattern grids, clamped to the last slot of the day.</summary>
    private static (string Label, int Order) ToTimeBucket15m(TimeSpan time)
    {
        // Negative times are floored to 0; 9:47 becomes minute 587 and falls in the window
        // starting at 585, labeled 9:45 AM in the current culture.
        var total = (int)Math.Floor(time.TotalMinutes);
        if (total < 0)
        {
            total = 0;
        }

        var windowStart = (total / 15) * 15;
        // 1425 minutes is 23:45, so times of a day or more land in the last slot.
        if (windowStart > 1425)
        {
            windowStart = 1425;
        }

        var label = DateTime.Today.AddMinutes(windowStart).ToString("h:mm tt", CultureInfo.CurrentCulture);
        return (label, windowStart);
    }

    private static (string Label, int Order) NormalizeTradeDirection(string? side)
    {
        // Null, empty or blank side text classifies as Unknown with order 2, placed after Long (0)
        // and Short (1).
        var normalized = (side ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return ("Unknown", 2);
        }

        // Collapse operator text so "BUY TO COVER", "BUY_TO_COVER" (NT), and "ShortExit" all classify as cover/short.
        var alnum = new string(normalized.Where(char.IsLetterOrDigit).ToArray());

        // The short checks run before the long ones, so text containing both SHORT and LONG
        // classifies as Short.
        if (alnum.Contains("SHORT", StringComparison.Ordinal) ||
            alnum.Contains("BUYTOCOVER", StringComparison.Ordinal) ||
            alnum.Contains("COVER", StringComparison.Ordinal) ||
            alnum == "SS" ||
            alnum == "BTC")
        {
            return ("Short", 1);
        }

        if (alnum.Contains("LONG", StringComparison.Ordinal) ||
            alnum.Contains("BUYTOOPEN", StringComparison.Ordinal) ||
            alnum.Contains("SELLTOCLOSE", StringComparison.Ordinal) ||
            alnum == "BTO" ||
            alnum == "STC")
        {
            return ("Long", 0);
        }

        // Other side text is classified by first letter: one starting with S counts as Long and
        // one starting with B as Short.
        if (alnum.StartsWith('S'))
        {
            return ("Long", 0);
        }

        if (alnum.StartsWith('B'))
        {
            return ("Short", 1);
        }

        return ("Unknown", 2);
    }

    /// <summary>
    /// Minute-of-day boundaries are 390 (6:30), 540 (9:00), 690 (11:30), 840 (14:00) and 960
    /// (16:00). The order value matches the chronological order of the buckets, and negative times
    /// fall into Pre-Market.
    /// </summary>
    private static (string Bucket, int Order) ToSessionBucket(TimeSpan time)
    {
        var minute = (int)Math.Floor(time.TotalMinutes);
        if (minute < 6 * 60 + 30)
        {
            return ("Pre-Market", 0);
        }

        if (minute < 9 * 60)
        {
            return ("Opening Drive", 1);
        }

        if (minute < 11 * 60 + 30)
        {
            return ("Mid-Morning", 2);
        }

        if (minute < 14 * 60)
        {
            return ("Midday / Lunch", 3);
        }

        return minute < 16 * 60
            ? ("Power Hour", 4)
            : ("After Hours", 5);
    }

    /// <summary>
    /// Puts Monday first, unlike DayOfWeek, where Sunday is 0; Sunday and any other value sort last
    /// at 6.
    /// </summary>
    private static int ToWeekdaySortOrder(DayOfWeek dayOfWeek)
    {
        return dayOfWeek switch
        {
            DayOfWeek.Monday => 0,
            DayOfWeek.Tuesday => 1,
            DayOfWeek.Wednesday => 2,
            DayOfWeek.Thursday => 3,
            DayOfWeek.Friday => 4,
            DayOfWeek.Saturday => 5,
            _ => 6
        };
    }
}
