/*
 * Builds the analytics breakdown tables and bar charts from a list of trades. Each method groups
 * the trades by one dimension: ticker, 15-minute time bucket, side, session, hold time, size, P&L,
 * entry price or entry reason. It turns each group into a row, appends the rows to that
 * breakdown's collection, then passes label, net P&L, trade count and win rate to BuildBars along
 * with that breakdown's sort setting. The methods only add rows and never clear the collections,
 * so each collection shows a single run only if it is empty before the call. Several breakdowns
 * first drop trades that lack their field and report the count used through a status property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TradeMetricsApp.Models;

namespace TradeMetricsApp
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private void BuildTickerAnalytics(IReadOnlyList<TradeRecord> ordered)
        {
            // Symbols are grouped case-insensitively, so "aapl" and "AAPL" form one row. Its label
            // is the casing of the first trade seen in the group.
            var rows = ordered
                .GroupBy(t => t.Symbol, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var list = g.ToList();
                    var pnl = list.Sum(x => x.NetPnl);
                    // Trades with NetPnl exactly zero count toward Trades but are neither wins nor
                    // losses, so they pull the win rate down. For example, 2 wins, 1 loss and 1
                    // flat trade give 50%.
                    var wins = list.Where(x => x.NetPnl > 0).ToList();
                    var losses = list.Where(x => x.NetPnl < 0).ToList();
                    var grossWin = wins.Sum(x => x.NetPnl);
                    // Losses are summed as a positive magnitude, so the profit factor is gross
                    // wins over gross losses. If a ticker has no losing trades, ProfitFactor is 0
                    // rather than infinite.
                    var grossLossAbs = Math.Abs(losses.Sum(x => x.NetPnl));
                    // Only trades that carry a hold time feed the average, so AvgHold can rest on
                    // fewer trades than Trades. It shows "N/A" when none have one.
                    var holds = list.Where(x => x.HoldTime.HasValue).Select(x => x.HoldTime!.Value.TotalSeconds).ToList();

                    return new TickerPerformanceRow
                    {
                        Symbol = g.Key,
                        Trades = list.Count,
                        DistinctDays = list.Select(x => x.TradeDate.Date).Distinct().Count(),
                        NetPnl = pnl,
                        AvgPnlPerTrade = list.Count > 0 ? pnl / list.Count : 0m,
                        AvgPnlPercent = CalculateAveragePnlPercent(list),
                        WinRatePct = list.Count > 0 ? ((decimal)wins.Count * 100m / list.Count) : 0m,
                        ProfitFactor = grossLossAbs > 0 ? grossWin / grossLossAbs : 0m,
                        BestTrade = list.Max(x => x.NetPnl),
                        WorstTrade = list.Min(x => x.NetPnl),
                        AvgHold = holds.Count > 0 ? FormatHoldTime(TimeSpan.FromSeconds(holds.Average())) : "N/A",
                        TradeRows = list.OrderBy(x => x.TradeDate).ToList()
                    };
                })
                .OrderByDescending(x => x.NetPnl)
                .ToList();

            // The filter is applied after every ticker's metrics are computed, so it hides rows
            // without changing their numbers. It is a trimmed, case-insensitive substring match,
            // so "AP" keeps both AAPL and SNAP.
            if (!string.IsNullOrWhiteSpace(TickerPerformanceFilter))
            {
                var filter = TickerPerformanceFilter.Trim();
                rows = rows.Where(x => x.Symbol.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            foreach (var row in rows)
            {
                // Only allow drilldown when a ticker has multiple trades.
                row.HasTradeChildren = row.TradeRows.Count > 1;
                // A row is expanded only if it has drilldown children and its symbol is in the
                // remembered expanded set, so a ticker that has dropped to one trade collapses.
                row.IsExpanded = row.HasTradeChildren && _expandedTickerSymbols.Contains(row.Symbol);
                TickerPerformanceRows.Add(row);

                // Detail rows are inserted directly after their parent row, which keeps each
                // ticker's trades grouped beneath it in the flat collection.
                if (!row.IsExpanded)
                {
                    continue;
                }

                foreach (var tradeRow in row.TradeRows)
                {
                    TickerPerformanceRows.Add(TickerPerformanceRow.CreateTradeDetail(tradeRow));
                }
            }

            // The rows are already ordered by descending net P&L, so the chart takes the 15
            // highest-P&L tickers from the filtered list.
            BuildBars(rows.Take(15).Select(x => (x.Symbol, x.NetPnl, x.Trades, x.WinRatePct)), TopTickerBarItems, TopTickerBarSort);
        }

        private void BuildTimeOfDayAnalytics(IReadOnlyList<TradeRecord> ordered)
        {
            // Each group key is a tuple: the first item becomes the row label and the second is
            // passed on to ToBucketRow. Rows are then put in bucket order by SortOrder rather than
            // by P&L.
            var rows = ordered
                .GroupBy(t => ToTimeBucket15m(t.TradeDate.TimeOfDay))
                .Select(g => ToBucketRow(g.Key.Item1, g.ToList(), g.Key.Item2))
                .OrderBy(x => x.SortOrder)
                .ToList();

            foreach (var row in rows)
            {
                TimeOfDayRows.Add(row);
            }

            BuildBars(rows.Select(x => (x.Bucket, x.NetPnl, x.Trades, x.WinRatePct)), TimeOfDayBarItems, TimeOfDayBarSort);
        }

        private void BuildSideAnalytics(IReadOnlyList<TradeRecord> ordered)
        {
            // Side values are normalized before grouping, so different spellings of a direction
            // share one row.
            var rows = ordered
                .GroupBy(t => NormalizeTradeDirection(t.Side))
                .Select(g => ToBucketRow(g.Key.Item1, g.ToList(), g.Key.Item2))
                .OrderBy(x => x.SortOrder)
                .ToList();

            foreach (var row in rows)
            {
                SidePerformanceRows.Add(row);
            }

            BuildBars(rows.Select(x => (x.Bucket, x.NetPnl, x.Trades, x.WinRatePct)), SideBarItems, SideBarSort);
        }

        private void BuildSessionAnalytics(IReadOnlyList<TradeRecord> ordered)
        {
            // Sessions are derived from the trade's time of day only, so the calendar date has no
            // effect on the bucket.
            var rows = ordered
                .GroupBy(t => ToSessionBucket(t.TradeDate.TimeOfDay))
                .Select(g => ToBucketRow(g.Key.Item1, g.ToList(), g.Key.Item2))
                .OrderBy(x => x.SortOrder)
                .ToList();

            foreach (var row in rows)
            {
                SessionPerformanceRows.Add(row);
            }

            BuildBars(rows.Select(x => (x.Bucket, x.NetPnl, x.Trades, x.WinRatePct)), SessionBarItems, SessionBarSort);
        }

        private void BuildHoldTimeAnalytics(IReadOnlyList<TradeRecord> ordered)
        {
            // Trades with no hold time or a negative one are left out, and the status message
            // reports only the trades that remain.
            var holdTradeList = ordered.Where(x => x.HoldTime.HasValue && x.HoldTime.Value >= TimeSpan.Zero).ToList();
            if (holdTradeList.Count == 0)
            {
                HoldTimeAnalyticsStatus = "No hold-time column found yet.";
                return;
            }

            // The N0 format prints the count with group separators and no decimals, for example
            // 1234 as "1,234" in an en-US culture.
            HoldTimeAnalyticsStatus = $"Using {holdTradeList.Count:N0} trades with hold-time data.";

            var rows = holdTradeList
                .GroupBy(t => ToHoldTimeBucket(t.HoldTime!.Value))
                .Select(g => ToBucketRow(g.Key.Item1, g.ToList(), g.Key.Item2))
                .OrderBy(x => x.SortOrder)
                .ToList();

            foreach (var row in rows)
            {
                HoldTimeRows.Add(row);
            }

            BuildBars(rows.Select(x => (x.Bucket, x.NetPnl, x.Trades, x.WinRatePct)), HoldTimeBarItems, HoldTimeBarSort);
        }

        private void BuildSizeBucketAnalytics(IReadOnlyList<TradeRecord> ordered)
        {
            // Zero-quantity trades are excluded. Negative quantities are kept and bucketed by
            // magnitude, so a short of -200 lands in the same bucket as a buy of 200.
            var sizedTradeList = ordered.Where(x => Math.Abs(x.Quantity) > 0).ToList();
            if (sizedTradeList.Count == 0)
            {
                SizeAnalyticsStatus = "No quantity column found yet.";
                return;
            }

            SizeAnalyticsStatus = $"Using {sizedTradeList.Count:N0} trades with quantity data.";

            var rows = sizedTradeList
                .GroupBy(t => ToQuantityBucket(Math.Abs(t.Quantity)))
                .Select(g => ToBucketRow(g.Key.Item1, g.ToList(), g.Key.Item2))
                .OrderBy(x => x.SortOrder)
                .ToList();

            foreach (var row in rows)
            {
                SizeBucketRows.Add(row);
            }

            BuildBars(rows.Select(x => (x.Bucket, x.NetPnl, x.Trades, x.WinRatePct)), SizeBucketBarItems, SizeBucketBarSort);
        }

        private void BuildPnlBucketAnalytics(IReadOnlyList<TradeRecord> ordered)
        {
            // Every trade is bucketed by its own net P&L, with no filtering, so the bucket counts
            // always add up to the full trade count.
            var rows = ordered
                .GroupBy(t => ToPnlBucket(t.NetPnl))
                .Select(g => ToBucketRow(g.Key.Item1, g.ToList(), g.Key.Item2))
                .OrderBy(x => x.SortOrder)
                .ToList();

            foreach (var row in rows)
            {
                PnlBucketRows.Add(row);
            }

            BuildBars(rows.Select(x => (x.Bucket, x.NetPnl, x.Trades, x.WinRatePct)), PnlBucketBarItems, PnlBucketBarSort);
        }

        private void BuildPriceBucketAnalytics(IReadOnlyList<TradeRecord> ordered)
        {
            // Only analyze trades that have an actual entry price. Trades without one
            // are skipped silently — a file that only carries P&L data doesn't
            // disable the feature for the rest of the dataset.
            var pricedTradeList = ordered.Where(x => x.EntryPrice.HasValue && x.EntryPrice.Value > 0m).ToList();

            if (pricedTradeList.Count == 0)
            {
                PriceAnalyticsStatus = "No entry price column detected in your files yet. Add Entry Price / Avg Entry to unlock price analytics.";
                return;
            }

            // Unlike the hold-time and size messages, this one shows how many priced trades there
            // are out of the full input.
            PriceAnalyticsStatus = $"Using {pricedTradeList.Count:N0} priced trades (of {ordered.Count:N0} total).";

            var rows = pricedTradeList
                .GroupBy(t => ToPriceBucket(t.EntryPrice!.Value))
                .Select(g => ToBucketRow(g.Key.Item1, g.ToList(), g.Key.Item2))
                .OrderBy(x => x.SortOrder)
                .ToList();

            foreach (var row in rows)
            {
                PriceBucketRows.Add(row);
            }

            BuildBars(rows.Select(x => (x.Bucket, x.NetPnl, x.Trades, x.WinRatePct)), PriceBucketBarItems, PriceBucketBarSort);
        }

        private void BuildReasonAnalytics(IReadOnlyList<TradeRecord> ordered)
        {
            // Blank or whitespace-only reasons count as untagged and are excluded before grouping.
            var reasonTradeList = ordered.Where(x => !string.IsNullOrWhiteSpace(x.EntryReason)).ToList();
            if (reasonTradeList.Count == 0)
            {
                ReasonAnalyticsStatus = "No setup reasons tagged yet. Use Add Reason + Assign on Trade Review.";
                return;
            }

            ReasonAnalyticsStatus = $"Using {reasonTradeList.Count:N0} reason-tagged trades (of {ordered.Count:N0} total).";

            var rows = reasonTradeList
                .GroupBy(t => t.EntryReason.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => ToBucketRow(g.First().EntryReason.Trim(), g.ToList(), null))
                .OrderByDescending(x => x.NetPnl)
                .ThenByDescending(x => x.Trades)
                .ToList();

            foreach (var row in rows)
            {
                ReasonPerformanceRows.Add(row);
            }

            BuildBars(rows.Select(x => (x.Bucket, x.NetPnl, x.Trades, x.WinRatePct)), ReasonBarItems, ReasonBarSort);
        }
    }
}
