/*
 * Rebuilds the main window's analytics summary from a list of trades. It first clears every bound
 * collection, then works out the headline metric cards from the trades sorted by date and from one
 * rollup per calendar day. Each chart or table section is then filled by its own builder. The two
 * outcome pies share one helper, which turns labelled values into slice geometries and legend
 * entries. That helper only adds items, so the clearing at the start of the refresh must run
 * before any section is rebuilt.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using MessageBox = System.Windows.MessageBox;
using Forms = System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Win32;
using WpfApp = System.Windows.Application;

namespace TradeMetricsApp;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged {
    /// <summary>
    /// Clears every collection first, so a reload never stacks new rows on old ones, even when the
    /// new list is empty.
    /// </summary>
    private void RefreshAdvancedAnalytics(IReadOnlyList<TradeRecord> trades) {
        AnalyticsMetricCards.Clear();
        OutcomeCountPieSlices.Clear(); OutcomeCountPieLegend.Clear();
        OutcomePnlPieSlices.Clear(); OutcomePnlPieLegend.Clear();
        TopTickerBarItems.Clear(); TimeOfDayBarItems.Clear(); PriceBucketBarItems.Clear(); ReasonBarItems.Clear();
        WeekdayBarItems.Clear(); SideBarItems.Clear(); SessionBarItems.Clear(); HoldTimeBarItems.Clear();
        SizeBucketBarItems.Clear(); PnlBucketBarItems.Clear(); TickerPerformanceRows.Clear(); TimeOfDayRows.Clear();
        PriceBucketRows.Clear(); ReasonPerformanceRows.Clear(); SidePerformanceRows.Clear(); SessionPerformanceRows.Clear();
        HoldTimeRows.Clear(); SizeBucketRows.Clear(); PnlBucketRows.Clear(); MonthPerformanceRows.Clear();
        DailyEquityRows.Clear(); DailyEquityChartBars.Clear(); DayVolumeRows.Clear();
        DaysBySharesBarItems.Clear(); DaysByTradeCountBarItems.Clear();
        DailyEquityEmaLinePoints = new System.Windows.Media.PointCollection();
        DailyEquityChartWidth = 860;
        TopWinningTrades.Clear(); TopLosingTrades.Clear();
        // Returning here after the clear keeps the later First() calls on the daily list from
        // running against an empty sequence.
        if (trades.Count == 0) { PriceAnalyticsStatus = "No trades loaded yet."; ReasonAnalyticsStatus = "No trades loaded yet."; HoldTimeAnalyticsStatus = "No trades loaded yet."; SizeAnalyticsStatus = "No trades loaded yet."; return; }
        var ordered = trades.OrderBy(t => t.TradeDate).ToList();
        // Trades are grouped by calendar date, ignoring the time of day. For example, a day with
        // trades of +50, -20 and 0 gives Net 30, Trades 3, Wins 1, Losses 1, GrossWin 50 and
        // GrossLossAbs 20. The zero trade counts toward Trades but toward neither Wins nor Losses.
        var daily = ordered.GroupBy(t => t.TradeDate.Date).Select(g => new DailyRollup { Date = g.Key, Net = g.Sum(x => x.NetPnl), Trades = g.Count(), Wins = g.Count(x => x.NetPnl > 0m), Losses = g.Count(x => x.NetPnl < 0m), GrossWin = g.Where(x => x.NetPnl > 0m).Sum(x => x.NetPnl), GrossLossAbs = Math.Abs(g.Where(x => x.NetPnl < 0m).Sum(x => x.NetPnl)) }).OrderBy(x=>x.Date).ToList();
        var wins = ordered.Where(x => x.NetPnl > 0m).ToList();
        var losses = ordered.Where(x => x.NetPnl < 0m).ToList();
        // Breakeven is whatever is neither a win nor a loss, meaning trades whose net is exactly
        // zero. For example, 10 trades with 6 wins and 3 losses leave 1.
        var breakeven = ordered.Count - wins.Count - losses.Count;
        var grossWin = wins.Sum(x=>x.NetPnl);
        var grossLossAbs = Math.Abs(losses.Sum(x=>x.NetPnl));
        // With no losing trades the ratio stays at 0 rather than dividing by zero, and the card then
        // shows N/A; losses with no wins show 0.00. For example, 300 won against 150 lost gives 2.00.
        var profitFactor = grossLossAbs > 0m ? grossWin / grossLossAbs : 0m;
        // The net values are sorted ascending here because the median helper is given them already
        // in order.
        var netValues = ordered.Select(x=>x.NetPnl).OrderBy(x=>x).ToList();
        var median = Median(netValues);
        // Trades without a hold time are left out, so the average hold only reflects trades that
        // record one.
        var holdMinutes = ordered.Where(x=>x.HoldTime.HasValue).Select(x=>x.HoldTime!.Value.TotalMinutes).ToList();
        var avgWin = wins.Count>0?wins.Average(x=>x.NetPnl):0m; var avgLossAbs = losses.Count>0?Math.Abs(losses.Average(x=>x.NetPnl)):0m;
        // With an average win of 120 and an average loss of 80, this gives 1.50. When there are no
        // losses, or no wins, the ratio is 0 and the card shows N/A.
        var winLossSizeRatio = avgLossAbs>0m?avgWin/avgLossAbs:0m;
        var expectancy = ordered.Count>0?ordered.Average(x=>x.NetPnl):0m;
        // This is a percentage of days rather than of trades. For example, 7 days with a net above
        // zero out of 10 gives 70.0.
        var greenDayRate = daily.Count>0?(decimal)daily.Count(x=>x.Net>0m)*100m/daily.Count:0m;
        var maxRedStreak = ComputeMaxConsecutiveLossDays(daily.Select(x=>x.Net));
        var maxGreenStreak = ComputeMaxConsecutiveGreenDays(daily.Select(x=>x.Net));
        // These streaks run over individual trades in date order. The red and green streaks above
        // run over daily net totals instead.
        var (maxWinStreak,maxLossStreak) = ComputeStreaks(ordered);
        var maxDrawdown = ComputeMaxDrawdown(daily.Select(x=>x.Net));
        // This cannot fail, because daily has at least one entry once trades is non-empty. OrderBy
        // is stable, so when days tie, the earliest date is picked.
        var bestDay = daily.OrderByDescending(x=>x.Net).First(); var worstDay = daily.OrderBy(x=>x.Net).First();
        var avgTradesPerDay = daily.Count>0?daily.Average(x=>x.Trades):0;
        // Only entry reasons that are not blank count toward coverage. A reason made only of
        // whitespace counts as untagged.
        var setupCoverage = ordered.Count(x=>!string.IsNullOrWhiteSpace(x.EntryReason)); var winRate = ordered.Count>0?(decimal)wins.Count*100m/ordered.Count:0m;
        var breakevenRate = ordered.Count>0?(decimal)breakeven*100m/ordered.Count:0m;
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Total Trades", $"{ordered.Count:N0}", $"{daily.Count:N0} distinct trade days"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Trade Accuracy", $"{winRate:N1}%", $"{wins.Count:N0} winners out of {ordered.Count:N0} trades"));
        // The N/A test uses grossLossAbs directly, so a profit factor that is legitimately 0 still
        // prints as 0.00.
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Profit Factor", grossLossAbs>0m?$"{profitFactor:N2}":"N/A", $"Gross wins {CurrencyDisplay.Format(grossWin,0)} / gross losses {CurrencyDisplay.Format(grossLossAbs,0)}"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Median Trade P&L", CurrencyDisplay.Format(median,2), $"Average trade {CurrencyDisplay.Format(ordered.Count>0?ordered.Average(x=>x.NetPnl):0m,2)}"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Best Day", CurrencyDisplay.Format(bestDay.Net,2), $"{bestDay.Date:yyyy-MM-dd} ({bestDay.Trades} trades)"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Worst Day", CurrencyDisplay.Format(worstDay.Net,2), $"{worstDay.Date:yyyy-MM-dd} ({worstDay.Trades} trades)"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Avg Trades / Day", $"{avgTradesPerDay:N2}", $"Win streak {maxWinStreak} | Loss streak {maxLossStreak}"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Max Drawdown", CurrencyDisplay.Format(maxDrawdown,2), "Based on cumulative daily net"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Avg Hold Time", holdMinutes.Count>0?FormatHoldTime(TimeSpan.FromMinutes(holdMinutes.Average())):"N/A", "Across trades with hold-time data"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Setup Tag Coverage", $"{setupCoverage:N0}", $"{(ordered.Count>0?(decimal)setupCoverage*100m/ordered.Count:0m):N1}% of total"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Expectancy / Trade", CurrencyDisplay.Format(expectancy,2), $"Average win {CurrencyDisplay.Format(avgWin,2)} | Average loss {CurrencyDisplay.Format(-avgLossAbs,2)}"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Avg Win:Loss Size", winLossSizeRatio>0m?$"{winLossSizeRatio:N2} : 1":"N/A", "How large your average winner is vs average loser"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Breakeven Rate", $"{breakevenRate:N1}%", $"{breakeven:N0} flat trades"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Green-Day Accuracy", $"{greenDayRate:N1}%", $"{daily.Count(x=>x.Net>0m):N0} green days out of {daily.Count:N0}"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Max Red-Day Streak", $"{maxRedStreak:N0}", "Consecutive losing days (daily net < 0)"));
        AnalyticsMetricCards.Add(new AnalyticsMetricCard("Max Green-Day Streak", $"{maxGreenStreak:N0}", "Consecutive winning days (daily net > 0)"));
        // The count pie takes trade counts, while the P&L pie takes money totals. A pie whose
        // values are all zero ends up with no slices.
        BuildOutcomeCountPie(wins.Count, losses.Count, breakeven); BuildOutcomePnlPie(grossWin, grossLossAbs);
        BuildTickerAnalytics(ordered); BuildTimeOfDayAnalytics(ordered); BuildSideAnalytics(ordered); BuildSessionAnalytics(ordered);
        BuildHoldTimeAnalytics(ordered); BuildSizeBucketAnalytics(ordered); BuildPnlBucketAnalytics(ordered); BuildPriceBucketAnalytics(ordered);
        BuildReasonAnalytics(ordered); BuildWeekdayAnalytics(ordered); BuildMonthlyAnalytics(ordered); BuildDailyEquityAnalytics(daily); BuildDayVolumeAnalytics(ordered);
        // Winners are listed largest first, and losers most negative first, each capped at 15
        // entries.
        foreach (var t in wins.OrderByDescending(x=>x.NetPnl).Take(15)) TopWinningTrades.Add(t);
        foreach (var t in losses.OrderBy(x=>x.NetPnl).Take(15)) TopLosingTrades.Add(t);
    }
    /// <summary>
    /// Outcome counts go in as doubles. A category with a zero count gets neither a slice nor a
    /// legend entry.
    /// </summary>
    private void BuildOutcomeCountPie(int wins,int losses,int breakeven){var values=new List<(string,double,Brush)>{("Winning Trades",wins,CreateFrozenBrush("#16A34A")),("Losing Trades",losses,CreateFrozenBrush("#DC2626")),("Breakeven",breakeven,CreateFrozenBrush("#64748B"))};BuildPie(values,OutcomeCountPieSlices,OutcomeCountPieLegend);}
    /// <summary>
    /// Both amounts are clamped at zero, so a negative amount can never become a negative sweep
    /// angle in BuildPie.
    /// </summary>
    private void BuildOutcomePnlPie(decimal grossWin,decimal grossLossAbs){var values=new List<(string,double,Brush)>{("Gross Profit",(double)Math.Max(grossWin,0m),CreateFrozenBrush("#0EA5E9")),("Total Loss (absolute)",(double)Math.Max(grossLossAbs,0m),CreateFrozenBrush("#F97316"))};BuildPie(values,OutcomePnlPieSlices,OutcomePnlPieLegend);}
    /// <summary>
    /// Does nothing when the total is zero or less, and skips entries with a value of zero or less.
    /// Each slice's sweep is value/total*360, starting where the previous slice ended. For counts
    /// of 6, 3 and 1, the sweeps are 216, 108 and 36 degrees, and the legend shows 60, 30 and 10
    /// percent. Every slice is drawn with radius 100 around the point (110,110).
    /// </summary>
    private void BuildPie(IReadOnlyList<(string Label,double Value,Brush Fill)> values,ObservableCollection<AnalyticsPieSlice> targetSlices,ObservableCollection<AnalyticsPieLegendItem> targetLegend){var total=values.Sum(x=>x.Value);if(total<=0)return;double start=0;foreach(var item in values.Where(x=>x.Value>0)){var sweep=item.Value/total*360.0;var geo=CreatePieSliceGeometry(start,sweep,100,new Point(110,110));start+=sweep;targetSlices.Add(new AnalyticsPieSlice{Fill=item.Fill,Geometry=geo});targetLegend.Add(new AnalyticsPieLegendItem{Label=item.Label,Value=item.Value,Percent=item.Value/total*100.0,Fill=item.Fill});}}
}
