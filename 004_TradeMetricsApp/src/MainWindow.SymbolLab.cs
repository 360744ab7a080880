/*
 * Rebuilds the per-symbol analysis panel from the date-filtered trades whenever it is called. It
 * reads `SelectedSymbolSummary`, `_dateFilteredTrades` and the window-wide `NetPnl`, then refills
 * the bound collections behind the headline cards, long/short cards, two bar charts, session and
 * setup grids, the daily equity table and the recent-trades list. Grouping helpers return tuples
 * whose `Item1` is the display label and `Item2` a sort key. Status strings tell the user why a
 * section is empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ClosedXML.Excel;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using Forms = System.Windows.Forms;

namespace TradeMetricsApp;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Every call starts from empty collections, so the panel never mixes rows from a previously
    /// selected symbol or an older date filter.
    /// </summary>
    private void RefreshSymbolLab()
    {
        SymbolLabMetricCards.Clear();
        SymbolLabDirectionCards.Clear();
        SymbolLabTimeBarItems.Clear();
        SymbolLabReasonBarItems.Clear();
        SymbolLabSessionRows.Clear();
        SymbolLabSetupLeaderboardRows.Clear();
        SymbolLabDailyRows.Clear();
        SymbolLabRecentTrades.Clear();

        // Both early exits set only the four status texts; the cards, bars and grids stay empty
        // because they were cleared above.
        if (SelectedSymbolSummary is null || string.IsNullOrWhiteSpace(SelectedSymbolSummary.Symbol))
        {
            SymbolLabTimeStatus = "Select a symbol to view time-of-day edge.";
            SymbolLabSessionStatus = "Select a symbol to view session segmentation.";
            SymbolLabReasonStatus = "Select a symbol to view setup-reason edge.";
            SymbolLabSetupStatus = "Select a symbol to view setup leaderboard.";
            return;
        }

        // The symbol is trimmed and compared case-insensitively, so a trade stored as " aapl"
        // still matches "AAPL". The list is sorted oldest first, which decides which trade
        // supplies the reason label in the groupings below.
        var symbol = SelectedSymbolSummary.Symbol.Trim();
        var symbolTrades = _dateFilteredTrades
            .Where(t => string.Equals(t.Symbol?.Trim(), symbol, StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => t.TradeDate)
            .ToList();

        if (symbolTrades.Count == 0)
        {
            SymbolLabTimeStatus = "No trades for selected symbol in current date filter.";
            SymbolLabSessionStatus = "No session data for selected symbol in current date filter.";
            SymbolLabReasonStatus = "No setup reasons for selected symbol in current date filter.";
            SymbolLabSetupStatus = "No setup leaderboard data for selected symbol in current date filter.";
            return;
        }

        // Trades with `NetPnl` of exactly zero fall in neither list. They still count in the
        // win-rate denominator: 10 trades with 4 wins, 3 losses and 3 flat give 40.0 %.
        var wins = symbolTrades.Where(t => t.NetPnl > 0).ToList();
        var losses = symbolTrades.Where(t => t.NetPnl < 0).ToList();
        var grossProfit = wins.Sum(t => t.NetPnl);
        var totalAbsLoss = Math.Abs(losses.Sum(t => t.NetPnl));
        // With wins of 300 and losses of -150 the factor is 2.00. With no losses it stays 0, and
        // the card shows "N/A" by checking `totalAbsLoss` again.
        var profitFactor = totalAbsLoss > 0 ? (grossProfit / totalAbsLoss) : 0m;
        var holdTimes = symbolTrades.Where(t => t.HoldTime != null).Select(t => t.HoldTime!.Value.TotalSeconds).ToList();
        var distinctDays = symbolTrades.Select(t => t.TradeDate.Date).Distinct().Count();
        var symbolNet = symbolTrades.Sum(t => t.NetPnl);
        // Because the divisor is the window-wide net, the sign can flip: a symbol net of 50
        // against a total of -200 shows -25.0 %.
        var netSharePct = NetPnl != 0 ? symbolNet * 100m / NetPnl : 0m;
        // For example, 12 of 48 filtered trades gives 25.0 %.
        var tradeSharePct = _dateFilteredTrades.Count > 0 ? (decimal)symbolTrades.Count * 100m / _dateFilteredTrades.Count : 0m;
        // The average is over days that had at least one trade for this symbol, not over the
        // calendar span of the filter.
        var avgDailyNet = distinctDays > 0 ? symbolNet / distinctDays : 0m;

        SymbolLabMetricCards.Add(new SymbolLabMetricCard("Symbol", symbol, $"{symbolTrades.Count:N0} trades"));
        SymbolLabMetricCards.Add(new SymbolLabMetricCard("Net P&L", Services.CurrencyDisplay.Format(symbolNet, 2), $"{netSharePct:N1}% of total net"));
        SymbolLabMetricCards.Add(new SymbolLabMetricCard("Win Rate", $"{((symbolTrades.Count > 0 ? ((decimal)wins.Count * 100m / symbolTrades.Count) : 0m)):N1}%", $"{wins.Count:N0} wins / {losses.Count:N0} losses"));
        SymbolLabMetricCards.Add(new SymbolLabMetricCard("Avg P&L / Trade", Services.CurrencyDisplay.Format(symbolTrades.Count > 0 ? (symbolNet / symbolTrades.Count) : 0m, 2), "Profit factor " + (totalAbsLoss > 0 ? profitFactor.ToString("N2") : "N/A")));
        
        // Avg P&L % calculation
        var avgPnlPercent = CalculateAveragePnlPercent(symbolTrades);
        // The "P2" format multiplies by 100, so a returned value of 0.0123 is shown as 1.23 %. A
        // null result shows "N/A".
        SymbolLabMetricCards.Add(new SymbolLabMetricCard("Avg P&L %", avgPnlPercent.HasValue ? avgPnlPercent.Value.ToString("P2") : "N/A", "Average return per trade with percentage data"));
        
        // `Max` and `Min` cannot throw here because the empty case returned earlier. `Median`
        // receives the P&L values already sorted ascending.
        SymbolLabMetricCards.Add(new SymbolLabMetricCard("Best / Worst", CurrencyDisplay.Format(symbolTrades.Max(t => t.NetPnl), 2) + " / " + CurrencyDisplay.Format(symbolTrades.Min(t => t.NetPnl), 2), "Median " + CurrencyDisplay.Format(Median(symbolTrades.Select(t => t.NetPnl).OrderBy(x => x).ToList()), 2)));
        SymbolLabMetricCards.Add(new SymbolLabMetricCard("Distinct Days", $"{distinctDays:N0}", "Avg daily net " + CurrencyDisplay.Format(avgDailyNet, 2)));
        SymbolLabMetricCards.Add(new SymbolLabMetricCard("Share of Activity", $"{tradeSharePct:N1}%", "Of all currently filtered trades"));
        // Hold times are averaged as seconds and turned back into a `TimeSpan` for display. Trades
        // without a hold time are left out of both the sum and the count.
        SymbolLabMetricCards.Add(new SymbolLabMetricCard("Avg Hold", holdTimes.Count > 0 ? FormatHoldTime(TimeSpan.FromSeconds(holdTimes.Average())) : "N/A", "Across trades with hold-time data"));

        // Buckets are keyed by the normalized label, ignoring case. Only the "Long", "Short" and
        // "Unknown" labels are read from the dictionary afterwards.
        var directionBuckets = symbolTrades.GroupBy(t => NormalizeTradeDirection(t.Side)).ToDictionary(g => g.Key.Item1, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var longTrades = directionBuckets.TryGetValue("Long", out var lt) ? lt : new List<TradeRecord>();
        var shortTrades = directionBuckets.TryGetValue("Short", out var st) ? st : new List<TradeRecord>();
        var unknownTrades = directionBuckets.TryGetValue("Unknown", out var ut) ? ut : new List<TradeRecord>();
        // The long and short cards are always added, even for an empty list. The unknown card
        // appears only when such trades exist.
        AddSymbolLabDirectionCard("Long Side", longTrades);
        AddSymbolLabDirectionCard("Short Side", shortTrades);
        if (unknownTrades.Count > 0)
        {
            AddSymbolLabDirectionCard("Unknown Side", unknownTrades);
        }

        // Each group holds at least one trade, so `Average` is safe. Rows are ordered by the
        // helper's sort key rather than by label text, keeping bars in time order.
        var timeBuckets = symbolTrades
            .GroupBy(t => ToTimeBucket15m(t.TradeDate.TimeOfDay))
            .Select(g => new BucketPerformanceRow
            {
                Bucket = g.Key.Item1,
                SortOrder = g.Key.Item2,
                Trades = g.Count(),
                NetPnl = g.Sum(x => x.NetPnl),
                AvgPnlPerTrade = g.Average(x => x.NetPnl),
                AvgPnlPercent = CalculateAveragePnlPercent(g),
                WinRatePct = g.Count() > 0 ? ((decimal)g.Count(x => x.NetPnl > 0m) * 100m / g.Count()) : 0m
            })
            .OrderBy(x => x.SortOrder)
            .ToList();
        if (timeBuckets.Count == 0)
        {
            SymbolLabTimeStatus = "No intraday data buckets available.";
        }
        else
        {
            SymbolLabTimeStatus = $"{timeBuckets.Count:N0} time buckets loaded.";
            // The tuples are passed in the order already set here; the bar builder keeps that
            // sequence.
            BuildBarsInCurrentOrder(timeBuckets.Select(x => (x.Bucket, x.NetPnl, x.Trades, x.WinRatePct)), SymbolLabTimeBarItems);
        }

        // Same row shape as the time buckets, but grouped by session and shown as grid rows
        // instead of bars.
        var sessionRowsAll = symbolTrades
            .GroupBy(t => ToSessionBucket(t.TradeDate.TimeOfDay))
            .Select(g => new BucketPerformanceRow
            {
                Bucket = g.Key.Item1,
                SortOrder = g.Key.Item2,
                Trades = g.Count(),
                NetPnl = g.Sum(x => x.NetPnl),
                AvgPnlPerTrade = g.Average(x => x.NetPnl),
                AvgPnlPercent = CalculateAveragePnlPercent(g),
                WinRatePct = g.Count() > 0 ? ((decimal)g.Count(x => x.NetPnl > 0m) * 100m / g.Count()) : 0m
            })
            .OrderBy(x => x.SortOrder)
            .ToList();
        if (sessionRowsAll.Count == 0)
        {
            SymbolLabSessionStatus = "No session segmentation rows available.";
        }
        else
        {
            SymbolLabSessionStatus = $"{sessionRowsAll.Count:N0} session segments loaded.";
            foreach (var row in sessionRowsAll)
            {
                SymbolLabSessionRows.Add(row);
            }
        }

        // Trades with a blank reason are dropped. Reasons are trimmed and grouped ignoring case,
        // so "Breakout" and "breakout " merge. The label comes from the group's earliest trade
        // because of the date sort above.
        var reasonRowsAll = symbolTrades
            .Where(t => !string.IsNullOrWhiteSpace(t.EntryReason))
            .GroupBy(t => t.EntryReason!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new BucketPerformanceRow
            {
                Bucket = g.First().EntryReason!.Trim(),
                Trades = g.Count(),
                NetPnl = g.Sum(x => x.NetPnl),
                AvgPnlPerTrade = g.Average(x => x.NetPnl),
                AvgPnlPercent = CalculateAveragePnlPercent(g),
                WinRatePct = g.Count() > 0 ? ((decimal)g.Count(x => x.NetPnl > 0m) * 100m / g.Count()) : 0m
            })
            .OrderByDescending(x => x.NetPnl)
            .ThenByDescending(x => x.Trades)
            .ToList();
        // Only the 15 reasons with the highest net P&L (ties broken by trade count) become bars.
        var reasonRows = reasonRowsAll.Take(15).ToList();
        if (reasonRows.Count == 0)
        {
            SymbolLabReasonStatus = "No setup reasons tagged for this symbol yet.";
        }
        else
        {
            SymbolLabReasonStatus = $"{reasonRows.Count:N0} setup reasons loaded.";
            BuildBarsInCurrentOrder(reasonRows.Select(x => (x.Bucket, x.NetPnl, x.Trades, x.WinRatePct)), SymbolLabReasonBarItems);
        }

        // Uses the same reason grouping but ranks by expectancy. Three trades netting 90
        // (expectancy 30) rank above ten trades netting 200 (expectancy 20). The top 20 are kept.
        var setupLeaderboardAll = symbolTrades
            .Where(t => !string.IsNullOrWhiteSpace(t.EntryReason))
            .GroupBy(t => t.EntryReason!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var setupTrades = g.ToList();
                var net = setupTrades.Sum(x => x.NetPnl);
                return new SymbolLabSetupLeaderboardRow
                {
                    Reason = g.First().EntryReason!.Trim(),
                    Trades = setupTrades.Count,
                    Expectancy = setupTrades.Count > 0 ? net / setupTrades.Count : 0m,
                    NetPnl = net,
                    WinRatePct = setupTrades.Count > 0 ? ((decimal)setupTrades.Count(x => x.NetPnl > 0m) * 100m / setupTrades.Count) : 0m
                };
            })
            .OrderByDescending(x => x.Expectancy)
            .ThenByDescending(x => x.NetPnl)
            .ThenByDescending(x => x.Trades)
            .ToList();
        var setupLeaderboard = setupLeaderboardAll.Take(20).ToList();
        if (setupLeaderboard.Count == 0)
        {
            SymbolLabSetupStatus = "No setup reasons tagged for this symbol yet.";
        }
        else
        {
            SymbolLabSetupStatus = "Ranked by expectancy (average P&L per trade).";
            foreach (var row in setupLeaderboard)
            {
                SymbolLabSetupLeaderboardRows.Add(row);
            }
        }

        // Peak starts at zero, so early losses count as drawdown. Daily nets of +100, -40 and +20
        // give cumulative values 100, 60 and 80, with drawdowns 0, 40 and 20. A first day of -50
        // shows a drawdown of 50.
        var cumulative = 0m;
        var peak = 0m;
        foreach (var day in symbolTrades.GroupBy(t => t.TradeDate.Date).OrderBy(g => g.Key).Select(g => new { Date = g.Key, Trades = g.Count(), Net = g.Sum(x => x.NetPnl) }).ToList())
        {
            cumulative += day.Net;
            if (cumulative > peak) peak = cumulative;
            SymbolLabDailyRows.Add(new DailyEquityRow { Date = day.Date, TradeCount = day.Trades, DayNet = day.Net, CumulativeNet = cumulative, Drawdown = peak - cumulative });
        }

        // Newest trades come first, capped at 250 rows.
        foreach (var t in symbolTrades.OrderByDescending(x => x.TradeDate).Take(250))
        {
            SymbolLabRecentTrades.Add(t);
        }
    }
}
