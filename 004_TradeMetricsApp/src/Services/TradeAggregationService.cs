/*
 * Turns a set of trade records into one report: a newest-first trade list, per-day totals,
 * per-symbol statistics, profit and loss figures, winner and loser summaries, and monthly
 * calendars made of Monday-to-Friday week rows. The daily summaries feed both the average daily
 * gain or loss and, through a date-keyed dictionary, the calendar builder. The calendar builder
 * also receives the distinct source file paths for each day. The averaging helpers return null
 * when no trade carries the optional value they read.
 */
using TradeMetricsApp.Models;

namespace TradeMetricsApp.Services;

public sealed class TradeAggregationService
{
    public AggregationResult Build(IEnumerable<TradeRecord> tradesInput)
    {
        // The list is sorted newest first for the result's Trades, and each later grouping sets
        // its own order.
        var trades = tradesInput
            .OrderByDescending(x => x.TradeDate)
            .ToList();

        // With no trades, only Trades (an empty list) is set here; the other properties are left
        // unset.
        if (trades.Count == 0)
        {
            return new AggregationResult
            {
                Trades = trades
            };
        }

        var daily = trades
            .GroupBy(t => DateOnly.FromDateTime(t.TradeDate.Date))
            .Select(g => new DailyTradeSummary
            {
                Date = g.Key,
                NetPnl = g.Sum(x => x.NetPnl),
                AveragePnlPercent = AveragePnlPercent(g),
                TradeCount = g.Count()
            })
            .OrderBy(x => x.Date)
            .ToList();

        // Trades with a NetPnl of exactly zero fall in neither list, yet they still count in
        // TotalTrades and the success-rate denominator: +10, 0 and -5 give 1 winner, 1 loser and
        // 33.33%.
        var winners = trades.Where(t => t.NetPnl > 0).ToList();
        var losers = trades.Where(t => t.NetPnl < 0).ToList();

        var grossPnl = trades.Sum(t => t.NetPnl);
        // With commissions held at zero, NetPnl equals GrossPnl.
        var commissions = 0m;
        var netPnl = grossPnl - commissions;

        var avgWin = winners.Count > 0 ? winners.Average(t => t.NetPnl) : 0m;
        var avgLoss = losers.Count > 0 ? losers.Average(t => t.NetPnl) : 0m;
        // An average win of 150 against an average loss of -50 gives a ratio of 3; the ratio is 0
        // when there are no losers.
        var pnlRatio = avgLoss == 0 ? 0m : Math.Abs(avgWin / avgLoss);

        // This averages only over days that have trades, not over calendar days.
        var averageDailyGainLoss = daily.Count > 0 ? daily.Average(x => x.NetPnl) : 0m;
        // Multiplying by 100m before dividing keeps the percentage in decimal.
        var successRatePct = trades.Count > 0 ? winners.Count * 100m / trades.Count : 0m;

        var averageWinningHoldTime = AverageHold(winners);
        var averageLosingHoldTime = AverageHold(losers);

        // Symbols are grouped case-insensitively, so each group's key keeps the spelling of its
        // newest trade. Groups are ordered by trade count, most first, then by symbol.
        var symbols = trades
            .GroupBy(t => t.Symbol, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var symbolTrades = g.ToList();
                var winningTrades = symbolTrades.Count(t => t.NetPnl > 0);

                return new SymbolSummary
                {
                    Symbol = g.Key,
                    TradeCount = symbolTrades.Count,
                    DistinctTradeDays = symbolTrades.Select(t => DateOnly.FromDateTime(t.TradeDate)).Distinct().Count(),
                    NetPnl = symbolTrades.Sum(t => t.NetPnl),
                    AveragePnlPerTrade = symbolTrades.Count > 0 ? symbolTrades.Average(t => t.NetPnl) : 0m,
                    AveragePnlPercent = AveragePnlPercent(symbolTrades),
                    WinRatePct = symbolTrades.Count > 0 ? winningTrades * 100m / symbolTrades.Count : 0m
                };
            })
            .OrderByDescending(x => x.TradeCount)
            .ThenBy(x => x.Symbol)
            .ToList();

        var dailyLookup = daily.ToDictionary(x => x.Date);
        // For each day, blank paths are dropped, paths differing only by case are merged, and the
        // rest are sorted.
        var sourceFilesByDay = trades
            .GroupBy(t => DateOnly.FromDateTime(t.TradeDate.Date))
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<string>)g
                    .Select(t => t.SourceFile)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToList());
        var calendars = BuildCalendars(dailyLookup, sourceFilesByDay);

        return new AggregationResult
        {
            Trades = trades,
            Daily = daily,
            MonthlyCalendars = calendars,
            Symbols = symbols,
            ProfitLoss = new ProfitLossSummary
            {
                GrossPnl = grossPnl,
                NetPnl = netPnl,
                Commissions = commissions,
                AverageDailyGainLoss = averageDailyGainLoss,
                AveragePnlPercent = AveragePnlPercent(trades),
                SuccessRatePct = successRatePct,
                PnlRatio = pnlRatio,
                TotalTrades = trades.Count,
                WinningTrades = winners.Count,
                LosingTrades = losers.Count
            },
            Winners = new WinnerSummary
            {
                AverageWinningTrade = avgWin,
                AverageWinningPnlPercent = AveragePnlPercent(winners),
                AverageWinningHoldTime = averageWinningHoldTime,
                LargestGain = winners.Count > 0 ? winners.Max(x => x.NetPnl) : 0m
            },
            Losers = new LoserSummary
            {
                AverageLosingTrade = avgLoss,
                AverageLosingPnlPercent = AveragePnlPercent(losers),
                AverageLosingHoldTime = averageLosingHoldTime,
                LargestLoss = losers.Count > 0 ? losers.Min(x => x.NetPnl) : 0m
            }
        };
    }

    /// <summary>
    /// The mean is taken only over trades that have a hold time, in seconds as double; the result
    /// is null when none have one.
    /// </summary>
    private static TimeSpan? AverageHold(IReadOnlyCollection<TradeRecord> trades)
    {
        var holdSeconds = trades
            .Where(t => t.HoldTime.HasValue)
            .Select(t => t.HoldTime!.Value.TotalSeconds)
            .ToList();

        return holdSeconds.Count == 0
            ? null
            : TimeSpan.FromSeconds(holdSeconds.Average());
    }

    /// <summary>
    /// This is an unweighted mean of the trades that have a percentage, or null if none do.
    /// </summary>
    private static decimal? AveragePnlPercent(IEnumerable<TradeRecord> trades)
    {
        var percentages = trades
            .Where(x => x.PnlPercent.HasValue)
            .Select(x => x.PnlPercent!.Value)
            .ToList();

        return percentages.Count > 0 ? percentages.Average() : null;
    }

    private static IReadOnlyList<MonthlyCalendarSummary> BuildCalendars(
        IReadOnlyDictionary<DateOnly, DailyTradeSummary> dailyLookup,
        IReadOnlyDictionary<DateOnly, IReadOnlyList<string>> sourceFilesByDay)
    {
        // Without this guard, Min and Max on the empty key set would throw.
        if (dailyLookup.Count == 0)
        {
            return Array.Empty<MonthlyCalendarSummary>();
        }

        var minDate = dailyLookup.Keys.Min();
        var maxDate = dailyLookup.Keys.Max();
        // Every month from the first trade month to the last is emitted, so a month with no trades
        // in between still gets a calendar with zero totals.
        var currentMonth = new DateOnly(minDate.Year, minDate.Month, 1);
        var lastMonth = new DateOnly(maxDate.Year, maxDate.Month, 1);
        var calendars = new List<MonthlyCalendarSummary>();

        while (currentMonth <= lastMonth)
        {
            var monthStart = currentMonth;
            var monthEnd = new DateOnly(
                currentMonth.Year,
                currentMonth.Month,
                DateTime.DaysInMonth(currentMonth.Year, currentMonth.Month));

            // The month total sums every trading day in the month, weekends included, while week
            // rows show only weekdays. Weekend trades can therefore make the week totals fall
            // short of MonthNet.
            var monthNet = dailyLookup
                .Where(x => x.Key.Year == currentMonth.Year && x.Key.Month == currentMonth.Month)
                .Sum(x => x.Value.NetPnl);

            var weeks = new List<WeeklyCalendarRow>();
            // The first row starts on the Monday on or before the 1st.
            var weekStart = StartOfWeek(currentMonth);

            // Since weekStart is always a Monday, rows continue while a row starts on or before
            // the month's last day. A month ending on Sunday the 31st therefore gets a final row
            // starting Monday the 25th.
            while (weekStart <= monthEnd || weekStart.DayOfWeek != DayOfWeek.Monday)
            {
                var days = new List<CalendarDayCell>(5);
                var weekNet = 0m;
                var weekTradeCount = 0;

                // Each row holds five cells, Monday through Friday.
                for (var offset = 0; offset < 5; offset++)
                {
                    var day = weekStart.AddDays(offset);
                    dailyLookup.TryGetValue(day, out var daily);
                    sourceFilesByDay.TryGetValue(day, out var sourcePaths);

                    // Cells from the neighbouring month are still shown, but they stay out of the
                    // week totals.
                    var isInCurrentMonth = day.Month == currentMonth.Month;
                    var netPnl = daily?.NetPnl ?? 0m;
                    var tradeCount = daily?.TradeCount ?? 0;

                    if (isInCurrentMonth)
                    {
                        weekNet += netPnl;
                        weekTradeCount += tradeCount;
                    }

                    days.Add(new CalendarDayCell
                    {
                        Date = day,
                        IsInCurrentMonth = isInCurrentMonth,
                        NetPnl = netPnl,
                        TradeCount = tradeCount,
                        SourceWorkbookPaths = sourcePaths ?? Array.Empty<string>()
                    });
                }

                // The label spans the row's Monday to its Friday, for example "03/25 - 03/29".
                weeks.Add(new WeeklyCalendarRow
                {
                    Days = days,
                    WeekNet = weekNet,
                    WeekTradeCount = weekTradeCount,
                    WeekLabel = $"{days[0].Date:MM/dd} - {days[^1].Date:MM/dd}",
                    WeekStartDate = days[0].Date,
                    WeekEndDate = days[^1].Date
                });

                weekStart = weekStart.AddDays(7);
            }

            var monthTitlePrefix = monthNet >= 0m ? "Net Profit" : "Net Loss";
            // The month name and the currency format follow the current culture, and a zero total
            // is titled as a profit.
            var monthTitle = $"{currentMonth:MMMM} - {monthTitlePrefix}: {monthNet:C2}";

            calendars.Add(new MonthlyCalendarSummary
            {
                MonthStart = monthStart,
                MonthEnd = monthEnd,
                MonthTitle = monthTitle,
                MonthNet = monthNet,
                Weeks = weeks
            });

            currentMonth = currentMonth.AddMonths(1);
        }

        return calendars;
    }

    private static DateOnly StartOfWeek(DateOnly day)
    {
        // Sunday (0) gives (7 + 0 - 1) % 7 = 6 and steps back to the previous Monday; Wednesday
        // (3) gives 2.
        var dayOffset = (7 + ((int)day.DayOfWeek - (int)DayOfWeek.Monday)) % 7;
        return day.AddDays(-dayOffset);
    }
}
